using ALRALOR.Shared.PowerThermal.Flight;

namespace ALRALOR.Shared.Network;

public enum F2PlacementMode
{
    /// <summary>Scrapped ship: the 49-byte F2 snapshot section is omitted.</summary>
    NoF2,
    /// <summary>Routine generator/quiet/cold wire state rides the existing snapshot, unchanged, 1200 B intact.</summary>
    InSnapshot,
    /// <summary>Routine unobserved F2 state rides one space-coalesced companion message.</summary>
    ReadoutCompanion,
    /// <summary>Readout plus durability and hangar, a bounded 20 Hz observer channel.</summary>
    AllCompanion,
    /// <summary>Defined degrade override; nothing emitted and nothing hidden.</summary>
    AllCompanionSkipped
}

/// <summary>
/// Versioned shared volume constants for BinaryWorldSnapshotCodec. The raw budget remains
/// below the 1200-byte transport boundary even when 63 flight bytes and ten removed IDs are reserved.
/// </summary>
public static class WorldSnapshotLimits
{
    /// <summary>
    /// Follows F2WireLimits, so changing that limit shifts BaseBudgetBytes too.
    /// </summary>
    public const int MaxMessageBytes = F2WireLimits.MaxMessageBytes;
    public const int FlightFieldReserveBytes = 63;
    /// <summary>
    /// Sized together with MaxRemovedIds; recheck this reserve whenever that count changes.
    /// </summary>
    public const int RemovedIdsReserveBytes = 54;
    public const int MaxRemovedIds = 10;
    /// <summary>
    /// This is what remains after both reserves: 1200 - 63 - 54 = 1083 bytes.
    /// </summary>
    public const int BaseBudgetBytes = MaxMessageBytes - FlightFieldReserveBytes - RemovedIdsReserveBytes;
}
