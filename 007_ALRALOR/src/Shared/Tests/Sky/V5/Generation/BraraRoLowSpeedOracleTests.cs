/*
 * Checks the Doppler factors at the two poles, and how much each spectral basis's luminance
 * changes there, against a fixed table at low speeds. Front computes sqrt((1+β)/(1−β)), and the
 * back pole uses its reciprocal. Luminance places a factor on the basis grid, reads that basis's
 * RGB there and weights it by SkySpectral.Lum. ChangePercent compares that luminance with the
 * luminance at factor 1.
 */
using System;
using System.Collections.Generic;
using NUnit.Framework;
using ALRALOR.Shared.Sky.V5.Generation;

namespace ALRALOR.Shared.Tests.Sky.V5.Generation;

using Math = System.Math;

/// <summary>
/// The review's explicit pole-Doppler controls: the front pole receives the Doppler factor and the back
/// pole its inverse, and each basis's luminance change there is compared with the review's table at low
/// speeds. This is a coarse tripwire only.
/// </summary>
[TestFixture]
public sealed class BraraRoLowSpeedOracleTests
{
    /// <summary>
    /// Example: β = 0.01 gives sqrt(1.01/0.99) ≈ 1.0100505 at the front, and its reciprocal ≈
    /// 0.9900495 at the back.
    /// </summary>
    [TestCase(0.001, 1.0010005, 0.9990005)]
    [TestCase(0.01, 1.0100505, 0.9900495)]
    [TestCase(1.0 / 12.0, 1.0871146, 0.9198662)]
    public void PoleDopplerFactors_AreTheReviewControls(double beta, double front, double back)
    {
        Assert.That(Front(beta), Is.EqualTo(front).Within(1e-7));
        Assert.That(1.0 / Front(beta), Is.EqualTo(back).Within(1e-7));
    }

    /// <summary>
    /// Each row holds a basis index, a speed, the expected front and back luminance changes in
    /// percent, and an absolute tolerance that is ten times looser at β = 1/12.
    /// </summary>
    private static readonly (int Basis, double Beta, double Front, double Back, double Tolerance)[] Oracles =
    [
        (0, 0.001, 4.27, -4.15, 0.006),
        (0, 0.01, 49.61, -35.57, 0.006),
        (0, 1.0 / 12.0, 1036.5, -98.5, 0.06),
        (1, 0.001, -1.88, 1.92, 0.006),
        (1, 0.01, -16.63, 20.92, 0.006),
        (1, 1.0 / 12.0, -74.1, 118.6, 0.06),
        (2, 0.001, -1.58, 1.65, 0.006),
        (2, 0.01, -14.5, 18.27, 0.006),
        (2, 1.0 / 12.0, -74.8, 247.5, 0.06),
        (6, 0.001, 1.63, -1.61, 0.006),
        (6, 0.01, 17.51, -15.03, 0.006),
        (6, 1.0 / 12.0, 267.9, -75.5, 0.06),
        (7, 0.001, 1.25, -1.23, 0.006),
        (7, 0.01, 13.13, -11.71, 0.006),
        (7, 1.0 / 12.0, 170.7, -65.9, 0.06),
        (3, 0.001, 1.01, -1.00, 0.006),
        (3, 0.01, 10.51, -9.6, 0.006),
        (3, 1.0 / 12.0, 124.0, -58.2, 0.06),
        (8, 0.001, 0.85, -0.84, 0.006),
        (8, 0.01, 8.77, -8.13, 0.006),
        (8, 1.0 / 12.0, 97.0, -52.0, 0.06),
        (4, 0.001, 0.44, -0.44, 0.006),
        (4, 0.01, 4.45, -4.3, 0.006),
        (4, 1.0 / 12.0, 42.2, -31.6, 0.06),
        (5, 0.001, 0.14, -0.14, 0.006),
        (5, 0.01, 1.37, -1.36, 0.006),
        (5, 1.0 / 12.0, 11.9, -10.9, 0.06),
    ];

    [Test]
    public void BasisLuminanceChange_MatchesTheReviewTable_AtLowSpeeds()
    {
        // Mismatches are collected before asserting, so one run reports every failing row, not
        // just the first.
        var failures = new List<string>();

        foreach (var (basis, beta, frontOracle, backOracle, tolerance) in Oracles)
        {
            var front = ChangePercent(basis, Front(beta));
            var back = ChangePercent(basis, 1.0 / Front(beta));
            var status = FormattableString.Invariant(
                $"basis {basis}, β {beta:G4}: front {front:F3} % (review {frontOracle}), back {back:F3} % (review {backOracle})");
            TestContext.Out.WriteLine(status);

            // The allowed error is the row tolerance plus 0.1% of the expected value. For 1036.5
            // with tolerance 0.06, the limit is about 1.097.
            if (Math.Abs(front - frontOracle) > tolerance + 0.001 * Math.Abs(frontOracle)
                || Math.Abs(back - backOracle) > tolerance + 0.001 * Math.Abs(backOracle))
            {
                failures.Add(status);
            }
        }

        Assert.That(failures, Is.Empty);
    }

    private static double Front(double beta) => Math.Sqrt((1.0 + beta) / (1.0 - beta));

    /// <summary>
    /// The change is relative to rest: a luminance ratio of 1.0427 gives 4.27.
    /// </summary>
    private static double ChangePercent(int basis, double d) => (Luminance(basis, d) / Luminance(basis, 1.0) - 1.0) * 100.0;

    private static double Luminance(int basis, double d)
    {
        // GridPosition turns the factor into grid coordinates u, v. BasisAt then writes that
        // basis's colour at those coordinates.
        SkySpectral.GridPosition(d, out var u, out var v);
        Span<double> basisRGB = stackalloc double[3];
        SkySpectral.BasisAt(basis, u, v, basisRGB);
        return basisRGB[0] * SkySpectral.Lum[0] + basisRGB[1] * SkySpectral.Lum[1] + basisRGB[2] * SkySpectral.Lum[2];
    }
}
