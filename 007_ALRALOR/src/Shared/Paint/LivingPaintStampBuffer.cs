/*
 * Builds and keeps the canonical wear stamps a ship accumulates. LivingPaintStampFactory derives a
 * scratch stamp's severity, angular size, tangent and seed from a sequence number and a collision
 * event. LivingPaintStampBuffer holds a sliding window of the newest 64 stamps in append order.
 * LivingPaintShipState packages a list of retained stamps with a ship's identifiers, revision and
 * last sequence.
 */
namespace ALRALOR.Shared.Paint;

/// <summary>One committed mutation, unit-free in authored canvas space.</summary>
public readonly struct CanonicalWearStamp
{
    public CanonicalWearStamp(
        ulong sequence,
        QuantizedWearCoordinate coordinate,
        WearMarkKind kind,
        byte angularSize,
        byte severity,
        ushort tangent,
        uint seed
    )
    {
        Sequence = sequence;
        Coordinate = coordinate;
        Kind = kind;
        AngularSize = angularSize;
        Severity = severity;
        Tangent = tangent;
        Seed = seed;
    }

    public ulong Sequence { get; }
    public QuantizedWearCoordinate Coordinate { get; }
    public WearMarkKind Kind { get; }
    public byte AngularSize { get; }
    public byte Severity { get; }
    public ushort Tangent { get; }
    public uint Seed { get; }
}

/// <summary>Retains the most recent stamps; appending beyond capacity evicts the oldest one.</summary>
public sealed class LivingPaintStampBuffer
{
    public const int Capacity = 64;

    private readonly List<CanonicalWearStamp> _stamps = new(Capacity);

    public IReadOnlyList<CanonicalWearStamp> Stamps => _stamps;

    public void Append(CanonicalWearStamp stamp)
    {
        // The stamp is added first and the list trimmed afterwards. It briefly holds 65 entries,
        // then drops index 0, the oldest, so Count is never above 64 after Append returns.
        _stamps.Add(stamp);
        if (_stamps.Count <= Capacity)
            return;

        _stamps.RemoveAt(0);
    }
}

/// <summary>A ship's retained stamps together with its revision and last sequence.</summary>
public sealed class LivingPaintShipState
{
    public LivingPaintShipState(
        string shipInstanceId,
        string hullId,
        ulong revision,
        ulong lastSequence,
        IReadOnlyList<CanonicalWearStamp> stamps
    )
    {
        // Both identifiers and the stamp list are required; null throws at construction.
        ShipInstanceId = shipInstanceId ?? throw new ArgumentNullException(nameof(shipInstanceId));
        HullId = hullId ?? throw new ArgumentNullException(nameof(hullId));
        Revision = revision;
        LastSequence = lastSequence;
        Stamps = stamps ?? throw new ArgumentNullException(nameof(stamps));
    }

    public string ShipInstanceId { get; }
    public string HullId { get; }
    public ulong Revision { get; }
    public ulong LastSequence { get; }
    public IReadOnlyList<CanonicalWearStamp> Stamps { get; }
}

public static class LivingPaintStampFactory
{
    public static CanonicalWearStamp Create(
        ulong sequence,
        in LivingPaintCollisionEvent contact
    )
    {
        // Energy is counted in multiples of 5000 J on a log2 scale. 5000 J gives log2(2) = 1,
        // severity 32 and angular size 8 + 32/16 = 10. 15000 J gives 2, severity 64 and size 12.
        // Zero energy gives 0, which clamps to severity 1 and size 8.
        var energyScalar = (float)System.Math.Log(1f + contact.CollisionEnergyJ / 5000f, 2d);
        var severityRaw = System.Math.Clamp(
            (int)MathF.Round(energyScalar * 32f),
            1,
            byte.MaxValue
        );
        // Computes the angle of tangential against closing speed, with negative closing speed
        // treated as zero, and maps it from [-π, π] onto 0..65535. A purely closing contact gives
        // angle 0 and tangent 32768.
        var similarity = MathF.Atan2(
            contact.TangentialSpeedMetersPerSecond,
            MathF.Max(0f, contact.ClosingSpeedMetersPerSecond)
        );
        var tangent = (ushort)
            MathF.Round(((similarity + MathF.PI) / (MathF.PI * 2f)) * ushort.MaxValue);

        // Applies FNV-1a constants word-wise over the low and high halves of the sequence and both
        // coordinate values, so the same inputs always give the same seed.
        var seed = 2166136261u;
        seed = (seed ^ (uint)sequence) * 16777619u;
        seed = (seed ^ (uint)(sequence >> 32)) * 16777619u;
        seed = (seed ^ contact.Coordinate.U) * 16777619u;
        seed = (seed ^ contact.Coordinate.V) * 16777619u;
        return new CanonicalWearStamp(
            sequence,
            contact.Coordinate,
            WearMarkKind.Scratch,
            (byte)System.Math.Clamp(8 + (severityRaw / 16), 8, 24),
            (byte)severityRaw,
            tangent,
            seed
        );
    }
}
