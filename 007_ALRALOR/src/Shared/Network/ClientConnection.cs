/*
 * Holds the per-client state of one network connection: its id and endpoint, when it was last
 * seen, whether it has been accepted, and entity, control-context, descriptor and fleet-switch
 * fields that callers read and set. Time comes from two injectable sources: a UTC clock for
 * LastSeenUtc and a raw timestamp provider for acceptance. Tests can pass fixed functions for
 * either. Acceptance is a one-way latch guarded by a lock, and the other properties have no
 * locking.
 */
using System.Diagnostics;
using System.Net;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.PowerThermal.Flight;
using ALRALOR.Shared.Proto;

namespace ALRALOR.Shared.Network;

public class ClientConnection
{
    public uint ClientId { get; }
    public IPEndPoint Endpoint { get; }
    public DateTime LastSeenUtc { get; private set; }
    public uint? EntityId { get; set; }
    public string PlayerName { get; set; } = "";
    /// <summary>
    /// Setting true the first time records the acceptance timestamp. Later true assignments keep
    /// that first timestamp, and false is ignored, so this setter can never revoke acceptance.
    /// </summary>
    public bool IsAccepted
    {
        get
        {
            lock (_acceptanceGate)
                return _acceptance is not null;
        }
        set
        {
            if (!value)
                return;
            lock (_acceptanceGate)
            {
                if (_acceptance is not null)
                    return;
                _acceptance = new(_timestampProvider());
            }
        }
    }
    /// <summary>
    /// Null until accepted. The value is in the timestamp provider's units, which are Stopwatch
    /// ticks by default, not DateTime ticks or a wall-clock time.
    /// </summary>
    public long? AcceptedAtTimestamp
    {
        get
        {
            lock (_acceptanceGate)
                return _acceptance?.Timestamp;
        }
    }
    public ulong LastProcessedSequence { get; set; }
    public uint ShipTtxVersion { get; set; }
    public int SectorId { get; set; }

    /// <summary>
    /// A new 32-hex-digit GUID per instance, so two connection objects for the same client id
    /// always carry different generations.
    /// </summary>
    public string SessionGeneration { get; } = Guid.NewGuid().ToString("N");
    public ControlContextProto? ControlContext { get; set; }

    public F2ShipDescriptorPackage? F2Descriptor { get; set; }
    /// <summary>
    /// The ordinal comparer makes lookups case-sensitive and culture-independent.
    /// </summary>
    public HashSet<string> F2SentDescriptorShas { get; } = new(StringComparer.Ordinal);
    public long F2LastReadoutTick { get; set; } = -1;
    public long F2LastCompanionFlightTick { get; set; } = -1;
    public bool FleetSkyPrepareNegotiated { get; set; }
    public ulong LastFleetRequestId { get; set; }
    public FleetSwitchResultProto? LastFleetResult { get; set; }
    public bool RequiresGatePreviewAck { get; set; }

    private readonly object _acceptanceGate = new();
    private readonly Func<DateTime> _utcNow;
    private readonly Func<long> _timestampProvider;
    private AcceptanceState? _acceptance;

    public ClientConnection(
        uint clientId,
        IPEndPoint endpoint,
        Func<DateTime>? utcNow = null,
        Func<long>? timestampProvider = null
    )
    {
        ClientId = clientId;
        Endpoint = endpoint;
        // Without injected functions, the clock is DateTime.UtcNow and timestamps come from
        // Stopwatch.GetTimestamp.
        _utcNow = utcNow ?? (static () => DateTime.UtcNow);
        _timestampProvider = timestampProvider ?? Stopwatch.GetTimestamp;
        LastSeenUtc = _utcNow();
    }

    public void UpdateLastSeen()
    {
        LastSeenUtc = _utcNow();
    }

    private sealed class AcceptanceState
    {
        public AcceptanceState(long timestamp)
        {
            Timestamp = timestamp;
        }

        public long Timestamp { get; }
    }
}
