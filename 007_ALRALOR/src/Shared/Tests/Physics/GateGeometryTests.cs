using System;
using NUnit.Framework;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.Math;
using ALRALOR.Shared.Physics;

namespace ALRALOR.Shared.Tests.Physics;

/// <summary>
/// Геометрия ворот и выводимый порог прохода.
/// Инварианты монтажа: столбы симметричны относительно центра ворот, чистый просвет между ними равен D;
/// радиус столба — половина диагонали квадрата.
/// </summary>
[TestFixture]
public class GateGeometryTests
{
    private const float Tol = 1e-4f;

    /// <summary>Щель и сторона столба калибра S закреплены замером: 339 и 60.</summary>
    [Test]
    public void GapAndColumn_S_PinnedToPlacedModelMeasurement()
    {
        // The S gap and column side are fixed numbers here, so changing the S calibre geometry
        // must update this test on purpose.
        Assert.That(GateGeometry.GapWidth_m(GateCaliber.S), Is.EqualTo(339f));
        Assert.That(GateGeometry.ColumnSide_m(GateCaliber.S), Is.EqualTo(60f));
    }

    /// <summary>Щель монотонно возрастает от S к M и L — каждая следующая ступень ворот шире.</summary>
    [Test]
    public void GapWidth_GrowsMonotonicallyWithCaliber()
    {
        float prev = 0f;
        // The order of enum values is taken as S, M, L; adding a calibre out of size order breaks
        // this test even when every gap is valid.
        foreach (GateCaliber c in Enum.GetValues(typeof(GateCaliber)))
        {
            float gap = GateGeometry.GapWidth_m(c);
            Assert.That(gap, Is.GreaterThan(prev), $"щель {c} растёт со ступенью");
            prev = gap;
        }
    }

    /// <summary>Щель S шире диаметра круга корабля — инвариант габаритного минимума ворот.</summary>
    [Test]
    public void GapWidth_S_FitsShipCircle_GateMinInvariant()
    {
        // The ship radius is half the square root of the literal, so the test needs the S gap to
        // exceed twice that value.
        float sputnikRadius = System.MathF.Sqrt(881.51117f) / 2f;
        Assert.That(GateGeometry.GapWidth_m(GateCaliber.S), Is.GreaterThan(2f * sputnikRadius));
    }

    /// <summary>Симметрия столбов S относительно точки заезда: центр пары = gatePos, чистый просвет между столбами = D.</summary>
    [Test]
    public void ColumnCenters_SymmetricAndClearGapExactlyD()
    {
        Vector2 gate = new(9012f, 87537f);
        Vector2 left = GateGeometry.ColumnCenter(gate, entryRotDeg: 270f, GateCaliber.S, -1);
        Vector2 right = GateGeometry.ColumnCenter(gate, entryRotDeg: 270f, GateCaliber.S, +1);
        // The midpoint of the two column centres must fall back on the gate position, so any
        // offset along the line must be mirrored exactly for the side signs -1 and +1.
        Vector2 mid = (left + right) * 0.5f;
        Assert.That(mid.X, Is.EqualTo(gate.X).Within(Tol));
        Assert.That(mid.Y, Is.EqualTo(gate.Y).Within(Tol));
        // Чистый просвет между гранями столбов = D.
        Assert.That((right - left).Magnitude - 2f * GateGeometry.ColumnCollisionRadius_m(GateCaliber.S),
            Is.EqualTo(GateGeometry.GapWidth_m(GateCaliber.S)).Within(1e-2f));
        // Both column centres lie on the transit line itself, at depth zero, so the columns are
        // not pushed forward or back from the gate.
        Assert.That(GateTransitPredicate.SignedDepth(gate, 270f, left), Is.EqualTo(0f).Within(1e-2f));
        Assert.That(GateTransitPredicate.SignedDepth(gate, 270f, right), Is.EqualTo(0f).Within(1e-2f));
    }

    /// <summary>Радиус контура столба = половина диагонали квадрата, не сторона.</summary>
    [Test]
    public void ColumnCollisionRadius_IsHalfDiagonalOfSquareContour()
    {
        float side = GateGeometry.ColumnSide_m(GateCaliber.M);
        // Square contour: for side s the radius is s·√2/2, about 0.707·s, larger than s/2, so the
        // corners are covered.
        float expected = System.MathF.Sqrt(side * side + side * side) / 2f;
        Assert.That(GateGeometry.ColumnCollisionRadius_m(GateCaliber.M), Is.EqualTo(expected).Within(Tol));
    }
}
