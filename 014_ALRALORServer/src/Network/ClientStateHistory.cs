namespace ALRALOR.Server.Network;

using System;
using System.Collections.Generic;
using System.Linq;
using Google.Protobuf;
using ALRALOR.Shared;

/// <summary>
/// Per-client acknowledged-state ledger. The send path on the sweep thread reserves an immutable
/// candidate basis against the acknowledgement which the receive thread already stored; the sent terminus
/// is consumed only after acceptance+writev. The ledger can therefore produce an empty
/// delta for every lost datagram while retaining the previous candidate for resend.
/// </summary>
internal sealed class ClientStateHistory
{
    private const ulong MaxAcceptedAckTick = 281_474_976_710_654UL;
    private const int MaxDeparturesPerSnapshot = 10;

    private readonly Dictionary<SnapshotObjectKey, SentObjectState> _sent = [];
    private readonly Dictionary<SnapshotObjectKey, DepartureState> _departed = [];

    public ulong LastAckedTick { get; private set; }

    public void HandleAck(ulong ackedTick)
    {
        // Acks above the limit are dropped without changing state, so one out-of-range value
        // cannot push LastAckedTick past every future tick.
        if (ackedTick > MaxAcceptedAckTick)
        {
            return;
        }

        // LastAckedTick only moves forward; a late or duplicated older ack is ignored.
        if (ackedTick > LastAckedTick)
        {
            LastAckedTick = ackedTick;
        }
    }

    internal void ReconcileVisibleSet(IReadOnlyCollection<VisibleSnapshotObject> visible)
    {
        HashSet<SnapshotObjectKey> current
            = visible.Select(item => item.Key).ToHashSet();

        // Keys are copied with ToArray before removal because a dictionary cannot be modified
        // while it is being enumerated.
        foreach (SnapshotObjectKey key in _sent.Keys.Where(key => !current.Contains(key)).ToArray())
        {
            _sent.Remove(key);
            if (!_departed.ContainsKey(key))
            {
                // An existing departure keeps its FirstSentTick, so an object that stays invisible
                // is not rescheduled for a new first attempt.
                _departed[key] = new DepartureState();
            }
        }

        foreach (SnapshotObjectKey key in current)
        {
            // A key that reappears drops its pending departure and its old sent state, so it is
            // sent again as a fresh object.
            if (_departed.Remove(key))
            {
                _sent.Remove(key);
            }
        }
    }

    /// <summary>
    /// Returns bounded removal records for PATH SCRATCH only. Touching a candidate's first tick is not
    /// client delivery: UdpNetworkTransport calls <see cref="MarkSent"/> only after
    /// TryAcceptSend plus WriteOutcome confirmation, preserving ADR-0013's all-or-nothing datagram.
    /// A pending removal does not select a future visibility-change base tick; the scratch cursor may
    /// therefore produce a tick-less visibility change or an empty full update as specified by ADR-0036.
    /// </summary>
    internal IReadOnlyList<SnapshotDeparture> RemovalsFor(ulong tick)
    {
        SimulationTickRange.RequireWorld(tick);

        // A departure is settled once the client acks any tick at or after its first send; for
        // example sent at 100 and acked at 105 means it is dropped.
        foreach (SnapshotObjectKey key in _departed
            .Where(pair => pair.Value.FirstSentTick is { } sentTick && LastAckedTick >= sentTick)
            .Select(pair => pair.Key)
            .ToArray())
        {
            _departed.Remove(key);
        }

        // Departures already in flight count toward the limit of 10, so new first attempts only
        // fill the slots that are left.
        int firstAttemptCount = _departed.Count(pair => pair.Value.FirstSentTick is not null);
        foreach (var pair in _departed
            .Where(pair => pair.Value.FirstSentTick is null)
            .OrderBy(pair => pair.Key.Kind)
            .ThenBy(pair => pair.Key.Id))
        {
            // The ordering by kind then id makes the choice of which waiting departures start
            // first deterministic across calls.
            if (firstAttemptCount >= MaxDeparturesPerSnapshot)
            {
                break;
            }

            pair.Value.FirstSentTick = tick;
            firstAttemptCount++;
        }

        // Every departure in flight is returned again until it is acknowledged, so a lost datagram
        // is covered by the next snapshot.
        return _departed
            .Where(pair => pair.Value.FirstSentTick is not null)
            .OrderBy(pair => pair.Value.FirstSentTick)
            .ThenBy(pair => pair.Key.Kind)
            .ThenBy(pair => pair.Key.Id)
            .Select(pair => new SnapshotDeparture(pair.Key, pair.Value.FirstSentTick!.Value))
            .ToArray();
    }

    internal ulong? LastSentTick(SnapshotObjectKey key)
        => _sent.TryGetValue(key, out SentObjectState? state) ? state.Tick : null;

    internal bool StationaryPayloadChanged(VisibleSnapshotObject item)
        => !item.IsMoving
           && _sent.TryGetValue(item.Key, out SentObjectState? state)
           && !state.Payload.AsSpan().SequenceEqual(item.Payload.ToByteArray());

    internal void MarkSent(VisibleSnapshotObject item, ulong tick)
    {
        SimulationTickRange.RequireWorld(tick);
        // Sending an object cancels its pending departure, so the client never gets a removal for
        // an object it was just sent.
        _departed.Remove(item.Key);
        // The payload is stored as its own byte array so later comparisons do not depend on the
        // current message instance.
        _sent[item.Key] = new SentObjectState(tick, item.Payload.ToByteArray());
    }

    internal int SentObjectCount => _sent.Count;

    private sealed record SentObjectState(ulong Tick, byte[] Payload);

    private sealed class DepartureState
    {
        public ulong? FirstSentTick { get; set; }
    }
}
