using System;
using NUnit.Framework;
using ALRALOR.Shared.Sky.V5.Contracts;
using ALRALOR.Shared.Sky.V5.Generation;

namespace ALRALOR.Shared.Tests.Sky.V5.Generation;

using Math = System.Math;

/// <summary>
/// Each test feeds SpectralDecomposition.Decompose one RGB triple of line light and one of
/// continuum, and reads back six coefficients: three line weights in slots 0-2, then three body
/// weights in slots 3-5.
/// </summary>
[TestFixture]
public sealed class SpectralDecompositionTests
{
    /// <summary>
    /// Absolute tolerance on a channel's share of the total, where shares lie in 0..1, so 0.015 is
    /// one and a half percentage points.
    /// </summary>
    private const double ShareTolerance = 0.015;

    /// <summary>
    /// Continuum colours of about 0.001-0.01 per channel, leaning red, blue, purple, grey and pale
    /// blue. Several tests pick entries by index, so reordering this table changes what they check.
    /// </summary>
    private static readonly double[][] Continua =
    [
        [0.006, 0.0031, 0.0012],
        [0.0009, 0.002, 0.0075],
        [0.003, 0.001, 0.006],
        [0.004, 0.004, 0.004],
        [0.0012, 0.0019, 0.0035],
    ];

    /// <summary>
    /// All-zero line or continuum light, used to feed one half of the split on its own.
    /// </summary>
    private static readonly double[] None = new double[3];

    private static float[] Decompose(double[] lines, double[] continuum)
    {
        var coef = new float[6];
        SpectralDecomposition.Decompose(
            (float)lines[0], (float)lines[1], (float)lines[2],
            (float)continuum[0], (float)continuum[1], (float)continuum[2],
            coef);
        return coef;
    }

    /// <summary>
    /// The channel index and the expected ParamName must stay in step with the argument order of
    /// Decompose: lr, lg, lb, cr, cg, cb.
    /// </summary>
    [TestCase(0, "lr", float.NaN)]
    [TestCase(1, "lg", float.PositiveInfinity)]
    [TestCase(2, "lb", float.NegativeInfinity)]
    [TestCase(3, "cr", float.NaN)]
    [TestCase(4, "cg", float.NegativeInfinity)]
    [TestCase(5, "cb", float.PositiveInfinity)]
    public void NonFiniteLight_FailsLoudly_NamingTheChannel(int channel, string name, float value)
    {
        // Finite, non-zero values everywhere, so the only bad input is the channel the case
        // overwrites.
        var input = new float[] { 0.001f, 0.002f, 0.003f, 0.004f, 0.002f, 0.001f };
        input[channel] = value;
        var coef = new float[6];

        var e = Assert.Throws<ArgumentException>(()
            => SpectralDecomposition.Decompose(input[0], input[1], input[2], input[3], input[4], input[5], coef));
        Assert.That(e!.ParamName, Is.EqualTo(name));
        // The message itself says what fell out of the pipeline, so a gate failure names the culprit
        // without anyone having to add a breakpoint.
        Assert.That(e.Message, Does.Contain("non-finite"));
    }

    [Test]
    public void NonNegativeFit_RejectsNonFiniteColour()
    {
        // Row-major 3x3 matrix with gram[j*3+k] taken from rest[(3+k)*3+j], so column k is body
        // k's RGB. Bodies 0-2 sit at rows 3-5 of SkySpectral.Rest, after the three line rows.
        var gram = new double[3 * 3];
        var rest = SkySpectral.Rest;
        for (var j = 0; j < 3; j++)
        for (var k = 0; k < 3; k++)
            gram[j * 3 + k] = rest[(3 + k) * 3 + j];
        var solver = new SpectralDecomposition.Nnls3(gram);
        var weights = new double[3];

        Assert.Throws<ArgumentException>(()
            => solver.Solve(0.1, double.NaN, 0.1, weights));
        Assert.Throws<ArgumentException>(()
            => solver.Solve(double.PositiveInfinity, 0.1, 0.1, weights));
    }

    [Test]
    public void ContinuumAlone_NeverGoesToTheLines()
    {
        // Pure continuum must leave the line weights exactly zero. Checking for zero alone would
        // also pass if nothing came out at all, so the body weights are also required to carry
        // something.
        foreach (var continuum in Continua)
        {
            var coef = Decompose(None, continuum);
            Assert.That(new[] { coef[0], coef[1], coef[2] }, Is.EqualTo(new[] { 0f, 0f, 0f }),
                FormattableString.Invariant($"непрерывный свет ({continuum[0]}, {continuum[1]}, {continuum[2]})"));
            Assert.That(coef[3] + coef[4] + coef[5], Is.GreaterThan(0f));
        }
    }

    [Test]
    public void LineWeights_ComeOnlyFromTheLineLight_AndBodyWeightsOnlyFromTheContinuum()
    {
        // Mixed light and each half alone. A fit where bodies compensate for line weights - or the
        // reverse - cannot pass: the expectations are compared component-wise and the cases are
        // independent, so neither half of the colour may move the other.
        var rng = new Random(7);
        // The seed is fixed so failures can be reproduced. Every channel is drawn in [0, 0.010),
        // the same range as the Continua table.
        for (var i = 0; i < 200; i++)
        {
            var lines = new[] { rng.NextDouble() * 0.010, rng.NextDouble() * 0.010, rng.NextDouble() * 0.010 };
            var continuum = new[] { rng.NextDouble() * 0.010, rng.NextDouble() * 0.010, rng.NextDouble() * 0.010 };
            var both = Decompose(lines, continuum);
            var linesOnly = Decompose(lines, None);
            var continuumOnly = Decompose(None, continuum);

            for (var k = 0; k < 3; k++)
            {
                // Exact float equality: any coupling between the two halves shows up, even as a
                // rounding difference.
                Assert.That(both[k], Is.EqualTo(linesOnly[k]), $"случай {i}, линии {k}");
                Assert.That(both[3 + k], Is.EqualTo(continuumOnly[3 + k]), $"случай {i}, тело {k}");
            }
        }
    }

    [Test]
    public void Bodies_AreTheFullNonNegativeFit_WithoutScalingFromBelow()
    {
        var rest = SkySpectral.Rest;

        // A pure body colour comes back as itself: no per-light scaling is applied before the fit.
        var w = new[] { 0.002, 0.0013, 0.0004 };
        var target = new double[3];
        // Builds target = sum over k of w[k] times body k's RGB, a colour that a non-negative mix
        // reproduces exactly.
        for (var channel = 0; channel < 3; channel++)
            for (var k = 0; k < 3; k++)
                target[channel] += w[k] * rest[(3 + k) * 3 + channel];

        // Without line light the fit is the plain 3x3 NNLS: the body block IS the exact solution.
        var coef = Decompose(None, target);
        for (var k = 0; k < 3; k++)
            Assert.That(coef[3 + k], Is.EqualTo(w[k]).Within(1e-6 * w[k] + 1e-12),
                $"тело {k}");

        // A continuum that no non-negative body mix reproduces exactly.
        var targetMixed = Continua[2];
        coef = Decompose(None, targetMixed);
        var residual = new double[3];
        for (var channel = 0; channel < 3; channel++)
            for (var k = 0; k < 3; k++)
                residual[channel] += coef[3 + k] * rest[(3 + k) * 3 + channel];

        // The nearest mix overshoots the colour in some channel ...
        var above = false;
        for (var channel = 0; channel < 3; channel++)
            above |= residual[channel] > targetMixed[channel] * 1.01;
        Assert.That(above, Is.True, "ближайшая смесь не обязана лежать ниже исходного цвета ни в одном канале");

        // ... and the fit is still the non-negative optimum: a body with weight has a zero gradient, a body
        // without weight one that cannot make it grow.
        for (var body = 0; body < 3; body++)
        {
            double g = 0, scale = 0;
            for (var channel = 0; channel < 3; channel++)
            {
                var b = rest[(3 + body) * 3 + channel];
                // This is body's column dotted with (target - fit), the negative gradient of the
                // squared error. These are the KKT conditions for non-negative least squares.
                g += (targetMixed[channel] - residual[channel]) * b;
                // Scale of the gradient terms, so the 1e-6 tolerance is relative to the size of
                // the colours involved.
                scale += Math.Abs(targetMixed[channel] * b);
            }

            if (coef[3 + body] > 0f)
            {
                Assert.That(g, Is.EqualTo(0.0).Within(1e-6 * scale), $"тело {body} с весом");
            }
            else
            {
                Assert.That(g, Is.LessThanOrEqualTo(1e-6 * scale), $"тело {body} без веса");
            }
        }
    }

    [TestCase(true)]
    [TestCase(false)]
    public void DustyTexel_At100MetresPerSecond_KeepsItsColour(bool forward)
    {
        // The defect the user reported, as a colour invariant: a texel's own light does not change
        // colour just because someone is moving past it.
        var beta = 1.0 / 30.0;
        // The relativistic Doppler factor sqrt((1+β)/(1-β)). With β = 1/30 this is about 1.0339 in
        // front and its inverse, about 0.9672, behind.
        var gamma = Math.Sqrt((1.0 + beta) / (1.0 - beta));
        var factor = forward ? gamma : 1.0 / gamma;
        // Cloud share and knob are set to zero so that only the decomposed continuum reaches the
        // shading.
        var p = BraraRoParameters.Default.With(coldDustShare: 0.0, floorGlow: 0.0);

        foreach (var continuum in new[] { Continua[1], Continua[2], Continua[4] })
        {
            // Shade takes the full 12-channel layout. Only the first six come from the
            // decomposition, and the remaining six stay zero.
            var coef = new float[12];
            Array.Copy(Decompose(None, continuum), coef, 6);
            var rest = new double[3];
            var moving = new double[3];
            BraraRoShading.Shade(coef, 1.0, p, rest);
            BraraRoShading.Shade(coef, factor, p, moving);
            var sr = rest[0] + rest[1] + rest[2];
            var sm = moving[0] + moving[1] + moving[2];
            var label = FormattableString.Invariant($"({continuum[0]}, {continuum[1]}, {continuum[2]}), D {factor:F4}");
            TestContext.Out.WriteLine(FormattableString.Invariant(
                $"{label}: доли покоя ({rest[0] / sr:F4}, {rest[1] / sr:F4}, {rest[2] / sr:F4}), на скорости ({moving[0] / sm:F4}, {moving[1] / sm:F4}, {moving[2] / sm:F4})"));

            // Compares each channel's share of the total rather than its raw value, so overall
            // brightening or dimming from the Doppler factor is allowed.
            for (var ch = 0; ch < 3; ch++)
                Assert.That(moving[ch] / sm, Is.EqualTo(rest[ch] / sr).Within(ShareTolerance),
                    $"доля канала {ch}: {label}");
        }
    }
}
