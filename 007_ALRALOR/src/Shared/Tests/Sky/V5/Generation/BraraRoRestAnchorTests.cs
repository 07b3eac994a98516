/*
 * Checks how BraraRoDisplay.AnchorToRest combines a displayed rest frame with a model value.
 * Across the tests it behaves as model + (rest − speedAtRest)·g, floored at zero. Here g is the
 * ratio between linear and linearAtRest, folded to be at most 1, and one g is shared by all
 * channels. A further test ties the SkySpectral.Rest table to the basis table at D = 1.
 */
using System;
using NUnit.Framework;
using ALRALOR.Shared.Sky.V5.Generation;

using static System.FormattableString;

namespace ALRALOR.Shared.Tests.Sky.V5.Generation;

/// <summary>
/// Привязка кадра к небу в покое через <see cref="BraraRoDisplay.AnchorToRest"/>: при D = 1
/// кадр равен покою, где покой и модель совпадают — кадр равен модели, а остаток переносится
/// одним множителем по отношению линейного света.
/// </summary>
[TestFixture]
public sealed class BraraRoRestAnchorTests
{
    /// <summary>
    /// The seven lights, including black and white, are crossed pairwise (49 pairs) or three at a
    /// time (343 cases).
    /// </summary>
    private static readonly double[][] Lights =
    {
        new double[] { 0, 0, 0 },
        new[] { 0.02, 0.01, 0.005 },
        new[] { 0.30, 0.50, 0.90 },
        new[] { 0.95, 0.97, 1.0 },
        new[] { 0.60, 0.35, 0.20 },
        new[] { 1.0, 1.0, 1.0 },
        new[] { 0.12, 0.40, 0.07 },
    };

    private static double[] Anchor(double[] rest, double[] speed, double[] speedAtRest, double[] linear, double[] linearAtRest)
    {
        var result = new double[3];
        BraraRoDisplay.AnchorToRest(rest, speed, speedAtRest, linear, linearAtRest, result);
        return result;
    }

    private static double[] Scaled(double[] v, double k) => new[] { v[0] * k, v[1] * k, v[2] * k };

    [Test]
    public void AtDopplerOne_TheFrameIsExactlyTheRest()
    {
        // Passing the model as both speed and speedAtRest, with equal linear values, is the D = 1
        // case; the frame must equal rest exactly, even for black where the linear ratio is 0/0.
        foreach (var rest in Lights)
            foreach (var model in Lights)
                Assert.That(Anchor(rest, model, model, Scaled(model, 3), Scaled(model, 3)), Is.EqualTo(rest),
                    Invariant($"rest {string.Join(' ', rest)}, model {string.Join(' ', model)}"));
    }

    [Test]
    public void WhereRestAndModelAgree_TheFrameIsTheModelAtAnyDoppler()
    {
        foreach (var rest in Lights)
            foreach (var model in Lights)
            {
                // Because speedAtRest equals rest, the residual is zero and the frame is the model
                // whatever the linear ratio.
                var d = Anchor(rest, model, rest, Scaled(model, 2), Scaled(rest, 2));
                for (int k = 0; k < 3; k++)
                    Assert.That(d[k], Is.EqualTo(model[k]).Within(1e-12));
            }
    }

    [Test]
    public void DopplerBoostedStar_IsTheModelStar()
    {
        var rest = new[] { 0.30, 0.30, 0.32 };
        var atRest = new[] { 0.97, 0.97, 0.97 };
        var model = new[] { 0.999, 0.999, 0.999 };
        var speedAtRest = new[] { 4.0, 4.0, 4.2 };
        var linear = Scaled(speedAtRest, 50);
        // Linear light is 50 times its rest value, so g = 1/50; for example, rest 0.30 and atRest
        // 0.97 give a residual of −0.67/50 = −0.0134, within the 0.021·0.67 bound.
        var d = Anchor(rest, model, atRest, linear, speedAtRest);
        for (int k = 0; k < 3; k++)
            Assert.That(d[k], Is.EqualTo(model[k]).Within(0.021 * System.Math.Abs(rest[k] - atRest[k])));

        var full = Anchor(rest, new[] { 1.0, 1.0, 1.0 }, new[] { 1.0, 1.0, 1.0 }, linear, speedAtRest);
        for (int k = 0; k < 3; k++)
            Assert.That(full[k], Is.EqualTo(1 + (rest[k] - 1) / 50).Within(1e-6));
    }

    [TestCase(0.25)]
    [TestCase(4.0)]
    public void Residual_FollowsTheLinearLightRatio(double ratio)
    {
        var rest = new[] { 0.40, 0.20, 0.10 };
        var atRest = new[] { 0.30, 0.30, 0.30 };
        var model = new[] { 0.20, 0.25, 0.30 };
        var linearAtRest = new[] { 0.50, 0.60, 0.70 };
        var d = Anchor(rest, model, atRest, Scaled(linearAtRest, ratio), linearAtRest);
        // The factor is folded so that brightening and dimming by the same ratio scale the
        // residual by the same g.
        double g = ratio <= 1 ? ratio : 1 / ratio;
        for (int k = 0; k < 3; k++)
            Assert.That(d[k], Is.EqualTo(System.Math.Max(model[k] + (rest[k] - atRest[k]) * g, 0)).Within(1e-6));
    }

    [Test]
    public void Residual_IsCarriedWithOneFactorForAllChannels()
    {
        var rest = new[] { 0.50, 0.20, 0.10 };
        var atRest = new[] { 0.30, 0.30, 0.30 };
        var model = new[] { 0.45, 0.40, 0.50 };
        // Per-channel linear ratios of 1.5, 1.4 and 1.82 still yield one common factor, and that
        // factor lies strictly between 0 and 1.
        var d = Anchor(rest, model, atRest, new[] { 0.9, 1.4, 2.0 }, new[] { 0.6, 1.0, 1.1 });
        double g0 = (d[0] - model[0]) / (rest[0] - atRest[0]);
        for (int k = 1; k < 3; k++)
            Assert.That((d[k] - model[k]) / (rest[k] - atRest[k]), Is.EqualTo(g0).Within(1e-12));
        Assert.That(g0, Is.GreaterThan(0.0).And.LessThan(1.0));
        // The floor at zero must hold for every mix of lights with a linear ratio of 0.7/1.3.
        foreach (var rn in Lights)
            foreach (var mo in Lights)
                foreach (var p in Lights)
                    foreach (double v in Anchor(rn, p, mo, Scaled(p, 0.7), Scaled(mo, 1.3)))
                        Assert.That(v, Is.GreaterThanOrEqualTo(0.0));
    }

    [Test]
    public void RestBases_AreTheBasisTableAtDopplerOne()
    {
        // Finds the grid cell and fraction for D = 1; the nine rest RGB triples must match the
        // basis table there.
        SkySpectral.GridPosition(1.0, out int i, out double f);
        Span<double> rgb = stackalloc double[3];
        for (int basis = 0; basis < 9; basis++)
        {
            SkySpectral.BasisAt(basis, i, f, rgb);
            for (int k = 0; k < 3; k++)
                Assert.That(SkySpectral.Rest[basis * 3 + k], Is.EqualTo(rgb[k]).Within(1e-9 * (1 + System.Math.Abs(rgb[k]))),
                    $"basis {basis} channel {k}");
        }
    }

    [Test]
    public void Frame_ConvergesToTheRest_AsTheModelConvergesToDopplerOne()
    {
        var rest = new[] { 0.25, 0.40, 0.60 };
        var atRest = new[] { 0.30, 0.32, 0.50 };
        var linearAtRest = new[] { 0.40, 0.45, 0.90 };
        double previous = double.PositiveInfinity;
        foreach (double gap in new[] { 1e-1, 1e-2, 1e-3, 1e-4, 1e-5 })
        {
            // The model and linear light drift from their rest values by a relative gap; the
            // largest deviation of the frame from rest must shrink with each gap and stay within
            // 2·gap.
            var model = new[] { atRest[0] * (1 + gap), atRest[1] * (1 + gap), atRest[2] * (1 - gap) };
            var linear = Scaled(linearAtRest, 1 + gap);
            var d = Anchor(rest, model, atRest, linear, linearAtRest);
            double measured = 0;
            for (int k = 0; k < 3; k++)
                measured = System.Math.Max(measured, System.Math.Abs(d[k] - rest[k]));
            Assert.That(measured, Is.LessThan(previous));
            Assert.That(measured, Is.LessThanOrEqualTo(2 * gap));
            previous = measured;
        }
    }
}
