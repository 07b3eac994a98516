using System;

using ALRALOR.Shared.Paint;

using NUnit.Framework;

namespace ALRALOR.Shared.Tests.Paint;

/// <summary>
/// The islands cannot share an implementation, so the shared island is pinned to
/// the frozen personal float policy instead of sharing constants. Deliberate
/// perturbations at every 1/32-log ULP boundary catch a single altered constant
/// on either side.
/// </summary>
public sealed class F1WearPolicyBoundaryTests
{
    [Test]
    public void SharedQuantizer_MatchesFrozenPersonalPolicyAtEverySeverityBoundary()
    {
        // Severity is 32 times log2 of 1 plus energy over 5000. At 5000 J that gives log2(2) times
        // 32, which is 32.
        const float referenceEnergy = 5_000f;
        // The loop starts at 32 because the reference energy lands on severity 32, and it stops
        // before 255, the clamp ceiling.
        for (var index = 32; index < 255; index++)
        {
            // This is the energy whose exact severity is index plus 0.5, where rounding flips. For
            // example, index 32 gives 5000 times (2^(32.5/32) - 1).
            var threshold = referenceEnergy
                * (MathF.Pow(2f, (index + 0.5f) / 32f) - 1f);
            // Testing one ULP on each side of the threshold catches any constant or operation
            // order that moves the rounding edge.
            foreach (var energy in new[]
            {
                MathF.BitDecrement(threshold),
                threshold,
                MathF.BitIncrement(threshold),
                referenceEnergy,
                1e12f,
            })
            {
                // The minimum of 1 means any stamped collision shows at least a faint mark, and
                // 1e12 J checks the 255 ceiling.
                var expected = (byte)System.Math.Clamp(
                    (int)MathF.Round(MathF.Log2(1f + energy / referenceEnergy) * 32f),
                    1,
                    255);

                var actual = LivingPaintStampFactory.Create(
                    1, new LivingPaintCollisionEvent(1, 2, new(123, 456),
                        energy, 20f, -3f));

                Assert.That(actual.Severity, Is.EqualTo(expected),
                    $"energy={energy:R}, boundary={index}");
                // The angular size grows by one step per 16 severity levels, within 8 to 24. For
                // example, severity 255 gives 8 + 15, which is 23.
                Assert.That(actual.AngularSize, Is.EqualTo((byte)System.Math.Clamp(8 + expected / 16, 8, 24)));
            }
        }
    }
}
