/*
 * Pins the living-paint policy through its public helpers: a planar collision normal and yaw
 * become a ship-local direction, directions round-trip through octahedral atlas coordinates, and
 * the rear pole folds to corners. The contact-episode tracker is driven as BeginTick, any number
 * of ObserveContact calls, then EndTick per tick, and the tests require one mark per contact
 * episode and none below the energy cutoff. The stamp buffer must keep only its newest stamps,
 * oldest first.
 */
using System;

using ALRALOR.Shared.Math;
using ALRALOR.Shared.Paint;

using NUnit.Framework;

namespace ALRALOR.Shared.Tests.Paint;

[TestFixture]
public sealed class LivingPaintPolicyTests
{
    /// <summary>
    /// At yaw 0 the normal (1, 0) must land on +Z, and at yaw π/2 the same normal must land on −X,
    /// so the two cases fix both the axis mapping and the rotation sense.
    /// </summary>
    [TestCase(0f, 1f, 0f, 0f, 1f)]
    [TestCase(MathF.PI / 2f, 1f, 0f, -1f, 0f)]
    public void CollisionDirection_UsesInverseYawAndPlaneToObjectConvention(
        float yaw,
        float normalX,
        float normalY,
        float expectedX,
        float expectedZ)
    {
        var direction = LivingPaintCoordinates.FromCollisionNormal(
            new Vector2(normalX, normalY),
            yaw,
            invert: false);
        Assert.Multiple(() =>
        {
            Assert.That(direction.X, Is.EqualTo(expectedX).Within(0.0001f));
            // Planar collisions must produce no vertical component, so Y is compared exactly
            // rather than within a tolerance.
            Assert.That(direction.Y, Is.EqualTo(0f));
            Assert.That(direction.Z, Is.EqualTo(expectedZ).Within(0.0001f));
        });
    }

    [Test]
    public void OctahedralCoordinate_RoundTripsForwardStarboardAndUpperDirections()
    {
        foreach (var direction in new[]
        {
            new ShipLocalDirection(0f, 0f, 1f),
            new ShipLocalDirection(1f, 0f, 0f),
            new ShipLocalDirection(1f, 1f, 1f).Normalized(),
        })
        {
            var encoded = LivingPaintCoordinates.Encode(direction);
            var decoded = LivingPaintCoordinates.Decode(encoded);
            // A dot product above 0.9999 bounds the round-trip error to about 0.81 degrees, since
            // acos(0.9999) ≈ 0.0141 rad.
            Assert.That(ShipLocalDirection.Dot(direction, decoded), Is.GreaterThan(0.9999f),
                $"Octahedral round-trip drifted for {direction} via {encoded}.");
        }
    }

    [Test]
    public void RearPole_MapsToEquivalentAtlasCornersWithoutAngularGap()
    {
        var rear = new ShipLocalDirection(0f, 0f, -1f);
        var encoded = LivingPaintCoordinates.Encode(rear);
        var decoded = LivingPaintCoordinates.Decode(encoded);

        Assert.Multiple(() =>
        {
            // Any corner is accepted because −Z sits where the octahedral fold maps to the
            // square's corners.
            Assert.That(encoded.U is 0 or ushort.MaxValue);
            Assert.That(encoded.V is 0 or ushort.MaxValue);
            Assert.That(ShipLocalDirection.Dot(rear, decoded), Is.GreaterThan(0.9999f));
            // Opposite corners must both cover the rear direction within 0.02 rad, so a mark at
            // either corner reaches the pole.
            Assert.That(LivingPaintCoordinates.AngularCoverage(
                new QuantizedWearCoordinate(0, 0), rear, angularRadiusRadians: 0.02f), Is.True);
            Assert.That(LivingPaintCoordinates.AngularCoverage(
                new QuantizedWearCoordinate(ushort.MaxValue, ushort.MaxValue), rear,
                angularRadiusRadians: 0.02f), Is.True);
        });
    }

    [Test]
    public void ContactEpisode_ContinuousSixtyTicksEmitsOneMark()
    {
        var tracker = new LivingPaintContactEpisodeTracker();
        var emitted = 0;
        for (var tick = 0; tick < 60; tick++)
        {
            tracker.BeginTick();
            // Sixty ticks of three closing contacts are 180 observations of pair (7, 11), and only
            // the first of them may return true.
            for (var contact = 0; contact < 3; contact++)
                if (tracker.ObserveContact(7, 11, closing: true, collisionEnergyJ: 5_000f))
                    emitted++;
            tracker.EndTick();
        }

        Assert.That(emitted, Is.EqualTo(1));
    }

    [Test]
    public void ContactEpisode_ThreeAbsentTicksRearmSamePair()
    {
        var tracker = new LivingPaintContactEpisodeTracker();
        tracker.BeginTick();
        // The pair is given as (11, 7) here and (7, 11) below, so the tracker must treat the pair
        // as unordered for the later calls to count as the same episode.
        var first = tracker.ObserveContact(11, 7, closing: true, collisionEnergyJ: 5_000f);
        tracker.EndTick();
        for (var tick = 0; tick < 2; tick++) { tracker.BeginTick(); tracker.EndTick(); }
        tracker.BeginTick();
        // Ten times the energy still does not emit, because after only two empty ticks the episode
        // has not ended.
        var tooSoon = tracker.ObserveContact(7, 11, closing: true, collisionEnergyJ: 50_000f);
        tracker.EndTick();
        for (var tick = 0; tick < 3; tick++) { tracker.BeginTick(); tracker.EndTick(); }
        tracker.BeginTick();
        var afterRearm = tracker.ObserveContact(7, 11, closing: true, collisionEnergyJ: 5_000f);
        tracker.EndTick();

        Assert.Multiple(() =>
        {
            Assert.That(first, Is.True);
            Assert.That(tooSoon, Is.False, "A one/two-tick gap must remain the same episode.");
            Assert.That(afterRearm, Is.True, "Three complete absent ticks must rearm the pair.");
        });
    }

    [Test]
    public void ContactEpisode_GentleContactNeverEmits()
    {
        var tracker = new LivingPaintContactEpisodeTracker();
        for (var tick = 0; tick < 20; tick++)
        {
            tracker.BeginTick();
            // 5,000 J emits in the other tests, so this value just below it checks that the cutoff
            // lies between them.
            Assert.That(tracker.ObserveContact(1, 2, closing: true,
                collisionEnergyJ: 4_999.999f), Is.False);
            tracker.EndTick();
        }
    }

    [Test]
    public void StampBuffer_TenThousandMarksKeepsNewestSixtyFourInSequenceOrder()
    {
        var buffer = new LivingPaintStampBuffer();
        for (ulong sequence = 1; sequence <= 10_000; sequence++)
            buffer.Append(new CanonicalWearStamp(sequence,
                new QuantizedWearCoordinate(checked((ushort)sequence),
                                            checked((ushort)(sequence + 1))),
                WearMarkKind.Scratch, 7, 8, 9, seed: unchecked((uint)sequence)));

        Assert.Multiple(() =>
        {
            Assert.That(buffer.Stamps, Has.Count.EqualTo(LivingPaintStampBuffer.Capacity));
            // After 10,000 appends the first kept sequence is 10,000 − 64 + 1 = 9,937, which holds
            // only if Capacity is 64 and the oldest stamps are dropped first.
            Assert.That(buffer.Stamps[0].Sequence, Is.EqualTo(9_937));
            Assert.That(buffer.Stamps[^1].Sequence, Is.EqualTo(10_000));
        });
    }
}
