/*
 * Tests the Doppler factor and RGB colour multiplier for world objects seen from a moving
 * observer. They check that the factor matches the longitudinal and transverse formulas, and that
 * the multiplier agrees exactly with the planetary-disk transform and with the blackbody
 * multiplier of the direction's Doppler factor. They also check that the multiplier is exactly one
 * at rest, that a null context is rejected, and that invalid temperatures fall back to a default.
 * Every case builds its view context through the Context helper, which sets a velocity of
 * magnitude β·c' along a chosen axis, so the direction along that axis is ahead. Multipliers are
 * written into caller-supplied three-channel spans.
 */
using System;
using System.Collections.Generic;
using NUnit.Framework;
using ALRALOR.Shared.Math;
using ALRALOR.Shared.Sky.V5.Adapters;
using ALRALOR.Shared.Sky.V5.Contracts;
using ALRALOR.Shared.Sky.V5.Generation;
using ALRALOR.Shared.Sky.V5.Relativity;

namespace ALRALOR.Shared.Tests.Sky.V5.Relativity;

[TestFixture]
public sealed class WorldObjectDopplerTests
{
    /// <summary>
    /// Speed of light given to the view context; Context multiplies β by it, so the tests can be
    /// stated purely in β.
    /// </summary>
    private const double CPrime = 1000.0;
    private const double Sun = 5800.0;

    /// <summary>
    /// Rest-space directions shared by the parameterised tests: both poles of the z axis, a
    /// sideways axis and three oblique directions.
    /// </summary>
    private static readonly double[][] Directions =
    {
        new[] { 0.0, 0.0, 1.0 },
        new[] { 0.0, 0.0, -1.0 },
        new[] { 1.0, 0.0, 0.0 },
        new[] { 0.6, 0.3, 0.74 },
        new[] { 0.2, -0.1, -0.97 },
        new[] { -0.45, 0.8, 0.1 },
    };

    /// <summary>
    /// Pairs five speeds with every direction index, giving 5 × 6 = 30 cases, each named by its β
    /// and index.
    /// </summary>
    public static IEnumerable<TestCaseData> MovingCases()
    {
        foreach (var beta in new[] { 0.03, 0.3, 0.6, 0.9, 0.99 })
        {
            for (var i = 0; i < Directions.Length; i++)
            {
                yield return new TestCaseData(beta, i).SetName($"beta_{beta}_direction_{i}");
            }
        }
    }

    // Продольная формула — контрольная пара значений:
    // ahead = sqrt((1+β)/(1-β)), behind = sqrt((1-β)/(1+β)).
    [TestCase(0.3, 1.3628, 0.7338, 5e-5)]
    [TestCase(0.6, 2.0, 0.5, 1e-12)]
    public void Doppler_AheadAndBehind_AreTheControlValues(double beta, double ahead, double behind, double tolerance)
    {
        // Velocity lies along +z, so (0,0,1) is ahead and (0,0,-1) behind. For β = 0.6 the factor
        // is sqrt(1.6/0.4) = 2 and its reciprocal is 0.5, which allows the 1e-12 tolerance. For β
        // = 0.3 it is sqrt(1.3/0.7) ≈ 1.36277, hence the looser 5e-5.
        var context = Context(beta, 0, 0, 1);

        Assert.Multiple(() =>
        {
            Assert.That(WorldObjectDoppler.Doppler(context, Direction(0, 0, 1)).Value, Is.EqualTo(ahead).Within(tolerance));
            Assert.That(WorldObjectDoppler.Doppler(context, Direction(0, 0, -1)).Value, Is.EqualTo(behind).Within(tolerance));
        });
    }

    // Вдоль оси скорости — продольная формула; в направлении, перпендикулярном скорости, Doppler равен γ.
    [TestCase(0.03)]
    [TestCase(0.3)]
    [TestCase(0.9)]
    public void Doppler_AheadIsTheLongitudinalFormula_SidewaysIsGamma(double beta)
    {
        var context = Context(beta, 0.3f, -0.2f, 0.93f);
        var axis = context.VelocityAxis;

        var ahead = WorldObjectDoppler.Doppler(context, Direction(axis.X, axis.Y, axis.Z)).Value;
        var behind = WorldObjectDoppler.Doppler(context, Direction(-axis.X, -axis.Y, -axis.Z)).Value;
        // (Z, 0, −X) has zero dot product with the axis (X·Z − Z·X = 0), so it is perpendicular to
        // the velocity; for β = 0.3 the expected γ is 1/sqrt(0.91) ≈ 1.0483.
        var side = WorldObjectDoppler.Doppler(context, Direction(axis.Z, 0, -axis.X)).Value;

        Assert.Multiple(() =>
        {
            // The velocity is stored as floats, so the recovered β is only close to the requested
            // one; the formulas below use context.Beta rather than the parameter so they can hold
            // within 1e-9.
            Assert.That(context.Beta, Is.EqualTo(beta).Within(1e-6), "Pre: контекст той скорости");
            Assert.That(ahead, Is.EqualTo(System.Math.Sqrt((1 + context.Beta) / (1 - context.Beta))).Within(1e-9));
            Assert.That(behind, Is.EqualTo(System.Math.Sqrt((1 - context.Beta) / (1 + context.Beta))).Within(1e-9));
            Assert.That(side, Is.EqualTo(context.Gamma).Within(1e-9));
        });
    }

    // Множитель объекта мира совпадает с множителем планетарного диска в том же направлении.
    [TestCaseSource(nameof(MovingCases))]
    public void Multiplier_IsThePlanetModel_ForTheSameDirection(double beta, int index)
    {
        var context = Context(beta, 0.3f, -0.2f, 0.93f);
        var direction = Directions[index];
        var restDirection = Direction(direction[0], direction[1], direction[2]);
        var up = RestUp(restDirection);

        // The up vector is needed only by the disk transform. The colour multipliers are compared
        // without tolerance, so both paths must give identical values.
        var planet = CelestialDiskRelativity.Transform(context, restDirection, up, 0.01, Sun);

        Span<double> world = stackalloc double[3];
        WorldObjectDoppler.Multiplier(context, restDirection, Sun, world);

        // Span contents are copied into arrays because a ref struct cannot be boxed into an NUnit
        // constraint.
        Assert.That(
            new[] { world[0], world[1], world[2] },
            Is.EqualTo(new[] { planet.ColorMultiplierR, planet.ColorMultiplierG, planet.ColorMultiplierB }));
    }

    [TestCaseSource(nameof(MovingCases))]
    public void Multiplier_IsTheBlackbodyMultiplierOfTheDirectionDoppler(double beta, int index)
    {
        var context = Context(beta, -0.5f, 0.1f, 0.4f);
        var direction = Directions[index];
        var restDirection = Direction(direction[0], direction[1], direction[2]);

        Span<double> expected = stackalloc double[3];
        // Builds the expected value by composing the two public steps: the Doppler factor from the
        // rest direction, then the blackbody multiplier at the source temperature.
        StarTemperatureDoppler.BlackbodyMultiplier(
            Sun,
            RelativisticViewTransform.DopplerFromRestDirection(context, restDirection).Value,
            expected);

        Span<double> world = stackalloc double[3];
        WorldObjectDoppler.Multiplier(context, restDirection, Sun, world);

        Assert.That(
            new[] { world[0], world[1], world[2] },
            Is.EqualTo(new[] { expected[0], expected[1], expected[2] }));
    }

    // Впереди спектр сдвигается в синюю сторону и растёт яркость; позади — наоборот.
    [TestCase(0.03)]
    [TestCase(0.3)]
    [TestCase(0.6)]
    public void Ahead_IsBrighterAndBluer_Behind_IsDimmerAndRedder(double beta)
    {
        var context = Context(beta, 0, 0, 1);

        Span<double> ahead = stackalloc double[3];
        Span<double> behind = stackalloc double[3];
        WorldObjectDoppler.Multiplier(context, Direction(0, 0, 1), Sun, ahead);
        WorldObjectDoppler.Multiplier(context, Direction(0, 0, -1), Sun, behind);

        // The scalars are computed outside Assert.Multiple because the stackalloc spans cannot be
        // captured by its lambda. A unit multiplier has luminance 1, since the weights sum to 1,
        // so 1.0 is the rest threshold.
        var aheadY = Luminance(ahead);
        var behindY = Luminance(behind);
        // A blue-to-red channel ratio above 1 means blue is scaled more than red.
        var aheadBlueToRed = ahead[2] / ahead[0];
        var behindBlueToRed = behind[2] / behind[0];

        Assert.Multiple(() =>
        {
            Assert.That(aheadY, Is.GreaterThan(1.0), "впереди ярче");
            Assert.That(behindY, Is.LessThan(1.0), "позади тусклее");
            Assert.That(aheadBlueToRed, Is.GreaterThan(1.0), "впереди голубее");
            Assert.That(behindBlueToRed, Is.LessThan(1.0), "позади краснее");
        });
    }

    [Test]
    public void Rest_ZeroVelocity_IsExactlyOne()
    {
        var context = Context(0, 0, 0, 1);

        // With β = 0, Context uses a factor of 0 and a zero velocity vector, so no rounding enters
        // and every channel is expected to be exactly 1.0.
        Assert.That(context.Beta, Is.EqualTo(0.0), "Pre: покой");

        Span<double> rgb = stackalloc double[3];
        foreach (var direction in Directions)
        {
            WorldObjectDoppler.Multiplier(context, Direction(direction[0], direction[1], direction[2]), Sun, rgb);
            Assert.That(new[] { rgb[0], rgb[1], rgb[2] }, Is.EqualTo(new[] { 1.0, 1.0, 1.0 }));
        }
    }

    [Test]
    public void NullContext_Throws()
    {
        Assert.Throws<ArgumentNullException>(() => WorldObjectDoppler.Doppler(null!, Direction(0, 0, 1)));

        // A block lambda is needed because the span must be declared inside it; a Span local
        // cannot be captured by a lambda.
        Assert.Throws<ArgumentNullException>(() =>
        {
            Span<double> rgb = stackalloc double[3];
            WorldObjectDoppler.Multiplier(null!, Direction(0, 0, 1), Sun, rgb);
        });
    }

    // Невалидная температура даёт логарифм температуры по умолчанию, а не NaN и не Infinity.
    [Test]
    public void LogTemperature_ValidIsLogT_InvalidIsTheDefault()
    {
        // Zero, negative, NaN and +∞ temperatures are all expected to map to the log of 5500.
        var fallback = System.Math.Log(5500.0);

        Assert.Multiple(() =>
        {
            Assert.That(StarTemperatureDoppler.LogTemperature(Sun), Is.EqualTo(System.Math.Log(Sun)));

            Assert.That(StarTemperatureDoppler.LogTemperature(0), Is.EqualTo(fallback));
            Assert.That(StarTemperatureDoppler.LogTemperature(-10), Is.EqualTo(fallback));
            Assert.That(StarTemperatureDoppler.LogTemperature(double.NaN), Is.EqualTo(fallback));
            Assert.That(StarTemperatureDoppler.LogTemperature(double.PositiveInfinity), Is.EqualTo(fallback));
        });

        Span<double> defaults = stackalloc double[3];
        Span<double> nan = stackalloc double[3];
        // The first call passes a NaN temperature and the second a valid 5500. Equal outputs show
        // that the invalid temperature is replaced by the 5500 default before the blackbody step.
        StarTemperatureDoppler.BlackbodyMultiplier(double.NaN, 1.7, defaults);
        StarTemperatureDoppler.BlackbodyMultiplier(5500.0, 1.7, nan);

        Assert.That(
            new[] { defaults[0], defaults[1], defaults[2] },
            Is.EqualTo(new[] { nan[0], nan[1], nan[2] }));
    }

    /// <summary>
    /// Rec. 709 luminance weights.
    /// </summary>
    private static double Luminance(ReadOnlySpan<double> rgb) =>
        0.2126 * rgb[0] + 0.7152 * rgb[1] + 0.0722 * rgb[2];

    private static RestSpaceDirection Direction(double x, double y, double z) =>
        RestSpaceDirection.Create(x, y, z);

    /// <summary>
    /// Uses world Y as up unless the direction's |Y| is at least 0.9, in which case it uses X, so
    /// up does not lie close to the direction.
    /// </summary>
    private static RestSpaceDirection RestUp(RestSpaceDirection direction) =>
        System.Math.Abs(direction.Y) < 0.9
            ? Direction(0.0, 1.0, 0.0)
            : Direction(1.0, 0.0, 0.0);

    // Скорость β·c' направлена вдоль заданной оси.
    private static RelativisticViewContext Context(double beta, float axisX, float axisY, float axisZ)
    {
        // Dividing by the axis length makes the speed β·c' whatever length the axis has. For
        // example, axis (0.3, −0.2, 0.93) has length ≈ 0.9975, so β = 0.3 gives a factor ≈ 300.8
        // and a velocity ≈ (90.2, −60.2, 279.7).
        var axisLength = System.Math.Sqrt((double)(axisX * axisX + axisY * axisY + axisZ * axisZ));
        var factor = beta * CPrime / axisLength;
        return RelativisticViewContext.Create(
            "sector",
            CPrime,
            new Vector3((float)(axisX * factor), (float)(axisY * factor), (float)(axisZ * factor)),
            "relativistic-transform-v1",
            "radiance-v1",
            SkyQualityProfile.StandaloneFull,
            new SkyAnimationTime(new AnimationVersion("sky-animation-v1"), 0),
            1,
            "camera"
        );
    }
}
