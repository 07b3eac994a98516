/*
 * Checks decoded 12-float texels against the full ones in three ways. For each face and texel, the
 * decoded texel's rest colour is compared with the baked colour, each channel is compared with the
 * full channel, and both texels are shaded and compared at every Doppler factor. Each measure sums
 * absolute differences and divides by the summed absolute reference values. The rest and speed
 * ratios are tested against their tolerances, and failures are collected as messages in the report
 * instead of thrown.
 */
using System;
using System.Collections.Generic;
using ALRALOR.Shared.Sky.V5.Contracts;

namespace ALRALOR.Shared.Sky.V5.Generation;

using Math = System.Math;

/// <summary>
/// Checks decoded (packed, stored, GPU-read) speed components against the full ones: the rest colour
/// they assemble against the baked colour, the speed light at a set of Doppler factors, and every
/// channel. The speed light is shaded with <see cref="CheckParameters"/>.
/// </summary>
public static class BraraRoVerification
{
    /// <summary>
    /// Floats per texel: a face of n texels holds 12n component floats and 3n baked colour floats.
    /// </summary>
    private const int C = 12;

    /// <summary>Largest weighted relative error of the speed light at any checked Doppler factor.</summary>
    public const double SpeedTolerance = 0.03;

    /// <summary>Largest weighted relative error of the rest colour against the baked colour.</summary>
    public const double RestTolerance = 0.03;

    /// <summary>The Doppler factors checked: 0.3c to 0.9c backward and forward.</summary>
    public static readonly double[] Dopplers = { 0.2294157338705618, 0.5, 0.7337993857053429, 1.3627702877384937, 2.0, 4.358898943540674 };

    /// <summary>Cold dust share 1, floor glow 0.25: every term of the speed light is exercised.</summary>
    public static readonly BraraRoParameters CheckParameters = BraraRoParameters.Default.With(coldDustShare: 1.0, floorGlow: 0.25);

    public static BraraRoCheckReport Check(IReadOnlyList<float[]> components, IReadOnlyList<float[]> colour,
        IReadOnlyList<float[]> decoded, BraraRoParameters? parameters = null)
    {
        if (components == null) throw new ArgumentNullException(nameof(components));
        if (colour == null) throw new ArgumentNullException(nameof(colour));
        if (decoded == null) throw new ArgumentNullException(nameof(decoded));
        // The three lists are parallel by face index, so their counts must match before any face
        // is read.
        if (components.Count != decoded.Count || colour.Count != components.Count)
            throw new ArgumentException("Components, colour and decoded faces differ in count.");
        BraraRoParameters p = parameters ?? CheckParameters;
        var failures = new List<string>();

        double restDiff = 0, restWeight = 0, restMean = 0;
        long texels = 0;
        var speedDiff = new double[Dopplers.Length];
        var speedWeight = new double[Dopplers.Length];
        var channelDiff = new double[C];
        var channelWeight = new double[C];
        Span<double> rest = stackalloc double[3];
        Span<double> a = stackalloc double[3];
        Span<double> b = stackalloc double[3];
        for (int f = 0; f < components.Count; f++)
        {
            float[] full = components[f], dec = decoded[f], col = colour[f];
            // This uses integer division, so a face of 24 component floats needs exactly 6 colour
            // floats.
            if (full.Length != dec.Length || full.Length / C * 3 != col.Length)
                throw new ArgumentException($"Face {f}: component and colour sizes differ.");
            int n = full.Length / C;
            for (int t = 0; t < n; t++)
            {
                var fullTexel = new ReadOnlySpan<float>(full, t * C, C);
                var decTexel = new ReadOnlySpan<float>(dec, t * C, C);
                // Only the decoded texel's rest colour is assembled, because the baked colour
                // already stands for the full components.
                BraraRoShading.RestColor(decTexel, rest);
                double diff = 0, weight = 0;
                for (int k = 0; k < 3; k++)
                {
                    diff += Math.Abs(rest[k] - col[3 * t + k]);
                    weight += Math.Abs(col[3 * t + k]);
                }
                restDiff += diff;
                restWeight += weight;
                // This is a per-texel relative error. The 1e-6 floor keeps a black baked texel
                // from dividing by zero. The mean is only reported; the pooled ratio below is the
                // one tested.
                restMean += diff / Math.Max(weight, 1e-6);
                texels++;
                for (int k = 0; k < C; k++)
                {
                    channelDiff[k] += Math.Abs(decTexel[k] - fullTexel[k]);
                    channelWeight[k] += Math.Abs(fullTexel[k]);
                }
                for (int s = 0; s < Dopplers.Length; s++)
                {
                    // The full texel, shaded with the same parameters and Doppler factor, is the
                    // reference, and its magnitude sets the weight.
                    BraraRoShading.Shade(fullTexel, Dopplers[s], p, a);
                    BraraRoShading.Shade(decTexel, Dopplers[s], p, b);
                    for (int k = 0; k < 3; k++)
                    {
                        speedDiff[s] += Math.Abs(b[k] - a[k]);
                        speedWeight[s] += Math.Abs(a[k]);
                    }
                }
            }
        }

        // This is the pooled ratio: a summed difference of 0.06 over a weight of 2.0 gives 3%,
        // which still passes. With no texels it is 0 / 1e-12 = 0.
        double restWeighted = restDiff / Math.Max(restWeight, 1e-12);
        double restAverage = texels > 0 ? restMean / texels : 0;
        // The comparison is negated, so a NaN error also counts as a failure.
        if (!(restWeighted <= RestTolerance))
            failures.Add(FormattableString.Invariant($"rest colour deviates {restWeighted:P2} from the baked colour (tolerance {RestTolerance:P0})"));
        var speed = new List<(double, double)>();
        for (int s = 0; s < Dopplers.Length; s++)
        {
            double e = speedDiff[s] / Math.Max(speedWeight[s], 1e-12);
            speed.Add((Dopplers[s], e));
            if (!(e <= SpeedTolerance))
                failures.Add(FormattableString.Invariant($"speed light at D {Dopplers[s]:F3} deviates {e:P2} (tolerance {SpeedTolerance:P0})"));
        }
        var channels = new List<double>();
        // Per-channel ratios are reported but never checked against a tolerance.
        for (int k = 0; k < C; k++) channels.Add(channelDiff[k] / Math.Max(channelWeight[k], 1e-12));
        return new BraraRoCheckReport(restWeighted, restAverage, speed, channels, failures);
    }
}
