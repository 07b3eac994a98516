/*
 * Identifies which control context and destination an environment was prepared for. Active tokens
 * describe the context's own sector. Preview tokens add a gate, a destination sector, a
 * destination jump point and an episode. Equality decides whether a staged environment belongs to
 * the context a caller now expects.
 */
using System;

namespace ALRALOR.Shared.Proto;

public sealed class EnvironmentContextToken : IEquatable<EnvironmentContextToken>
{
    private readonly ControlContextProto source;
    public uint ConnectionGeneration { get; }
    public ControlContextProto SourceContext => source.Clone();
    public int DestinationSectorId { get; }
    public uint GateId { get; }
    public int DestinationJumpPointId { get; }
    public long Episode { get; }
    public bool IsPreview { get; }

    private EnvironmentContextToken(uint generation, ControlContextProto context,
        int destination, uint gateId, int twin, long episode, bool preview)
    {
        ConnectionGeneration = generation;
        // The token keeps its own clone with F2 and ShipTtx cleared, so those fields never affect
        // the comparisons. SourceContext hands out a fresh clone each time.
        source = context.Clone();
        source.F2 = null;
        source.ShipTtx = null;
        DestinationSectorId = destination;
        GateId = gateId;
        DestinationJumpPointId = twin;
        Episode = episode;
        IsPreview = preview;
    }

    public static EnvironmentContextToken Active(uint generation, ControlContextProto context) =>
        new(generation, context, context.SectorId, 0, 0, 0, false);
    public static EnvironmentContextToken Preview(uint generation, ControlContextProto source,
        uint gateId, int destination, int twin, long episode) =>
        new(generation, source, destination, gateId, twin, episode, true);
    /// <summary>
    /// Compares the connection generation and five context fields: session generation, version,
    /// ship instance, entity and sector.
    /// </summary>
    public bool SameSource(EnvironmentContextToken other) => other != null &&
        ConnectionGeneration == other.ConnectionGeneration &&
        source.SessionGeneration == other.source.SessionGeneration &&
        source.Version == other.source.Version && source.ShipInstanceId == other.source.ShipInstanceId &&
        source.EntityId == other.source.EntityId && source.SectorId == other.source.SectorId;
    /// <summary>
    /// Adds the destination, gate, destination jump point, episode and preview flag to SameSource.
    /// </summary>
    public bool Equals(EnvironmentContextToken other) => other != null && SameSource(other) &&
        DestinationSectorId == other.DestinationSectorId && GateId == other.GateId &&
        DestinationJumpPointId == other.DestinationJumpPointId && Episode == other.Episode &&
        IsPreview == other.IsPreview;
    public override bool Equals(object obj) => obj is EnvironmentContextToken token && Equals(token);
    /// <summary>
    /// The hash uses only fields that Equals also compares, so equal tokens always get equal
    /// hashes.
    /// </summary>
    public override int GetHashCode() => source.SessionGeneration.GetHashCode() ^
        source.Version.GetHashCode() ^ ConnectionGeneration.GetHashCode() ^
        DestinationSectorId ^ Episode.GetHashCode();
}
