using System;
using ALRALOR.Shared.Config;

namespace ALRALOR.Shared.Tests.Config;

/// <summary>
/// Контракт карты рабочих данных: рабочие километры в метры с поворотом
/// осей, угол Φ — компасный курс к востоку (Раздел 2.5 спецификации).
/// </summary>
[TestFixture]
public class DesignMapTests
{
    private const float PosTol = 0.001f;
    private const float AngleTol = 0.001f;

    [Test]
    public void Km_SwapsEastNorth_AndConvertsKilometersToMeters()
    {
        // Arguments are (east, north) in km; the result holds north in X and east in Y, in metres:
        // (4, 16) → (16000, 4000).
        var aurora = DesignMap.Km(4.0, 16.0);

        Assert.That(aurora.X, Is.EqualTo(16_000f).Within(PosTol), "+X рабочих данных — север");
        Assert.That(aurora.Y, Is.EqualTo(4_000f).Within(PosTol), "+Y рабочих данных — восток");
    }

    [Test]
    public void Km_KeepsSignsOfBothAxes()
    {
        var gate = DesignMap.Km(-22.51666, -13.0);
        Assert.That(gate.X, Is.EqualTo(-13_000f).Within(PosTol), "юг — отрицательный +X");
        // The looser tolerance allows for float precision at about 22 km.
        Assert.That(gate.Y, Is.EqualTo(-22_516.66f).Within(0.01f), "запад — отрицательный +Y");
    }

    /// <summary>
    /// Working angle = 90 − design angle, taken mod 360: 14 → 76, 205 → −115 → 245, 450 → −360 → 0.
    /// </summary>
    [TestCase(0.0, 90f)]
    [TestCase(90.0, 0f)]
    [TestCase(180.0, 270f)]
    [TestCase(270.0, 180f)]
    [TestCase(14.0, 76f)]
    [TestCase(205.0, 245f)]
    [TestCase(-30.0, 120f)]
    [TestCase(450.0, 0f)]
    public void Deg_IsNinetyMinusAngle_NormalizedToFullTurn(double designDeg, float expected)
    {
        var actual = DesignMap.Deg(designDeg);

        Assert.That(actual, Is.EqualTo(expected).Within(AngleTol));
        Assert.That(actual, Is.GreaterThanOrEqualTo(0f).And.LessThan(360f));
    }

    /// <summary>
    /// Arguments are (east, north); the result is a course with east at 0° and north at 90°.
    /// </summary>
    [TestCase(0.0, 1.0, 0f)]     // восток в спецификации — компасный 0°
    [TestCase(1.0, 0.0, 90f)]    // север — 90°
    [TestCase(0.0, -1.0, 180f)]  // запад — 180°
    [TestCase(-1.0, 0.0, 270f)]  // юг — 270°
    public void DirectionDeg_EqualsCompassCourse(double east, double north,
        float compassCourse)
    {
        Assert.That(DesignMap.DirectionDeg(east, north),
            Is.EqualTo(compassCourse).Within(AngleTol));
    }

    /// <summary>
    /// Спецификация направляет шлюзы векторами комнатного масштаба: в главном
    /// секторе шлюз юг-центр B-2 стоит на (east −500 м; north 0 м), север-запад
    /// B-1 — на 500·(cos120°; sin120°); их перелёты обязаны идти внутрь.
    /// Формулы карты де-факто скопированы именно с этих векторов; здесь
    /// документ и реализация проверяются друг на друге.
    /// </summary>
    [TestCase(0.0, -1.0, 180f)]          // Core_South B-2: внутрь к (0;0)
    [TestCase(-0.866025, 0.5, 300f)]     // Core_NW B-1: внутрь к (0;0)
    [TestCase(0.866025, 0.5, 60f)]       // Nachalo_Prime B-1: внутрь к (0;500)
    public void DirectionDeg_TranslatesSpecInwardVectors(double east, double north,
        float expected)
    {
        Assert.That(DesignMap.DirectionDeg(east, north),
            Is.EqualTo(expected).Within(AngleTol));
    }

    /// <summary>
    /// Поворот точки по рабочей или станционной формуле поворачивает её
    /// на тот же угол и в том же направлении: конвенция углов (−90°) и
    /// перестановка осей взаимно компенсируют друг друга (Раздел 2.5).
    /// </summary>
    [Test]
    public void MathConventionAngle_TurnsWithThePoint()
    {
        for (var deg = 0; deg < 360; deg += 15)
        {
            var design = deg * System.Math.PI / 180.0;
            // Dividing by 1000 returns km, so the mapped unit vector can be compared directly with
            // cos/sin of the working angle.
            var mapped = DesignMap.Km(System.Math.Cos(design), System.Math.Sin(design)) / 1000f;
            var working = DesignMap.Deg(deg) * MathF.PI / 180f;
            Assert.That(mapped.X, Is.EqualTo(MathF.Cos(working)).Within(1e-5f),
                $"θ = {deg}°: X");
            Assert.That(mapped.Y, Is.EqualTo(MathF.Sin(working)).Within(1e-5f),
                $"θ = {deg}°: Y");
        }
    }

    [Test]
    public void StationConventionAngle_TurnsWithThePoint()
    {
        for (var deg = 0; deg < 360; deg += 15)
        {
            var station = deg * System.Math.PI / 180.0;
            // The station convention puts sin in east and cos in north; after the axes swap it
            // must still match sin/cos of the same working angle.
            var mapped = DesignMap.Km(System.Math.Sin(station), System.Math.Cos(station)) / 1000f;
            var working = DesignMap.Deg(deg) * MathF.PI / 180f;
            Assert.That(mapped.X, Is.EqualTo(MathF.Sin(working)).Within(1e-5f),
                $"φ = {deg}°: X");
            Assert.That(mapped.Y, Is.EqualTo(MathF.Cos(working)).Within(1e-5f),
                $"φ = {deg}°: Y");
        }
    }

    [Test]
    public void Translation_IsAnInvolution()
    {
        // Both Km and Deg are their own inverse: a second swap restores the axes, and 90 − (90 −
        // a) = a.
        var point = DesignMap.Km(7.5, -3.25) / 1000f;
        var twice = DesignMap.Km(point.X, point.Y);
        Assert.That(twice.X, Is.EqualTo(7_500f).Within(PosTol));
        Assert.That(twice.Y, Is.EqualTo(-3_250f).Within(PosTol));
        Assert.That(DesignMap.Deg(DesignMap.Deg(37.0)), Is.EqualTo(37f).Within(AngleTol));
    }
}
