/*
 * Tracks at most one station call at a time for a bound ship context and decides when that call
 * counts as delivered. BindContext or Reset set the context and clear all history. Receive opens
 * calls or retires them on Leave. ObservePair and UpdateHealth feed in position/time pairs and gap
 * health through Refresh. Complete or a later Leave ends the call. Input whose source differs from
 * the bound context is ignored.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ALRALOR.Network
{
    /// <summary>
    /// Equality compares every field, CPrime included, so changing any one of them makes
    /// BindContext clear state.
    /// </summary>
    public sealed class StationCommsContext : IEquatable<StationCommsContext>
    {
        public readonly uint TransportGeneration;
        public readonly uint EntityId;
        public readonly string SessionGeneration;
        public readonly string ShipInstanceId;
        public readonly ulong Version;
        public readonly int SectorId;
        public readonly float CPrime;

        public StationCommsContext(uint transportGeneration, string sessionGeneration, ulong version,
                                   string shipInstanceId, uint entityId, int sectorId,
                                   float cPrime)
        {
            TransportGeneration = transportGeneration;
            SessionGeneration = sessionGeneration;
            Version = version;
            ShipInstanceId = shipInstanceId;
            EntityId = entityId;
            SectorId = sectorId;
            CPrime = cPrime;
        }

        /// <summary>
        /// BindContext stores a context that fails this check as null, and then every Receive and
        /// ObservePair is ignored.
        /// </summary>
        public bool Valid => !string.IsNullOrEmpty(SessionGeneration) && !string.IsNullOrEmpty(ShipInstanceId) && EntityId != 0;
        public bool Equals(StationCommsContext other)
        {
            return other != null && TransportGeneration == other.TransportGeneration
                && SessionGeneration == other.SessionGeneration && Version == other.Version
                && ShipInstanceId == other.ShipInstanceId && EntityId == other.EntityId
                && SectorId == other.SectorId
                && CPrime.Equals(other.CPrime);
        }
        public override bool Equals(object other) { return Equals(other as StationCommsContext); }
        public override int GetHashCode() { return HashCode.Combine(TransportGeneration, SessionGeneration, Version, ShipInstanceId, EntityId, SectorId, CPrime); }
    }

    public sealed class StationCommsCall
    {
        public readonly StationCommsContext Context;
        public readonly uint StationId;
        public readonly double EmissionTimeMs;
        internal StationCommsCall(StationCommsContext context, uint stationId, double emissionTimeMs)
        {
            Context = context;
            StationId = stationId;
            EmissionTimeMs = emissionTimeMs;
        }
    }

    public sealed class StationCommsPresentation
    {
        private readonly Func<double> nowMs;
        /// <summary>
        /// Holds each accepted (station, signal, emission time) triple so that exact repeats are
        /// dropped; it is cleared only by rebinding or Reset.
        /// </summary>
        private readonly HashSet<(uint Station, StationCommsSignal Signal, double Time)> seen = new HashSet<(uint, StationCommsSignal, double)>();
        /// <summary>
        /// For each station, the latest emission time retired by a Leave or Complete; calls emitted
        /// at or before that time are ignored.
        /// </summary>
        private readonly Dictionary<uint, double> terminalTimes = new Dictionary<uint, double>();
        private StationCommsContext context;
        private bool hasPair;
        private Vector2 pairPosition;
        private Vector2? stationPosition;
        private double pairTime;
        private double pairReceivedAt;
        private double gap = -1.0;
        private double threshold;

        public StationCommsCall Current { get; private set; }
        public bool ClockStale { get; private set; } = true;
        public bool Delivered { get; private set; }
        public event Action Changed;

        public StationCommsPresentation(Func<double> nowMilliseconds) { nowMs = nowMilliseconds; }

        public void BindContext(StationCommsContext value)
        {
            // Binding an equal context keeps the current call and history; any other value clears
            // them.
            if (Equals(context, value)) {
                return;
            }
            context = value != null && value.Valid ? value : null;
            seen.Clear(); terminalTimes.Clear(); hasPair = false; pairTime = 0;
            gap = -1.0d;
            End();
        }

        public void Reset()
        {
            context = null; seen.Clear(); terminalTimes.Clear(); hasPair = false; pairTime = 0; gap = -1.0d;
            End();
        }

        public void Receive(StationCommsContext source, uint stationId, StationCommsSignal signal,
                            double emissionTimeMs, Vector2? knownStationPosition)
        {
            // Input is dropped unless it comes from the bound context with a non-zero station and
            // a finite, positive emission time, is not Prewarm, and is new. seen.Add runs last, so
            // rejected input is never recorded.
            if (!source.Equals(context) || !source.Valid || stationId == 0 || !Finite(emissionTimeMs)
                || emissionTimeMs <= 0 || signal == StationCommsSignal.Prewarm
                || !seen.Add((stationId, signal, emissionTimeMs))) {
                return;
            }
            if (signal == StationCommsSignal.Leave) {
                terminalTimes[stationId] = Math.Max(terminalTimes.TryGetValue(stationId, out double terminal) ? terminal : 0, emissionTimeMs);
                // A Leave only raises the station's retirement time. It ends that station's
                // current call only if emitted no earlier than the call, so a Leave at 4000 leaves
                // a call at 5000 open.
                if (Current != null && Current.StationId == stationId && emissionTimeMs >= Current.EmissionTimeMs) {
                    End();
                }
                return;
            }
            // A call is ignored if its station was retired at or after its emission time, or if
            // the call is older than the current one; a call with an equal time replaces the
            // current one.
            if ((terminalTimes.TryGetValue(stationId, out double retired) && emissionTimeMs <= retired)
                || (Current != null && emissionTimeMs < Current.EmissionTimeMs)) {
                return;
            }
            Current = new StationCommsCall(source, stationId, emissionTimeMs);
            Delivered = false;
            stationPosition = knownStationPosition;
            Refresh();
            Changed?.Invoke();
        }

        public bool ObservePair(StationCommsContext source, Vector2 position, double serverTimeMs,
                                Vector2? knownStationPosition, double snapshotGapMs, double degradedGapMs)
        {
            // A pair must come from the bound context and have finite coordinates and a finite,
            // positive server time strictly later than the last accepted pair.
            if (!source.Equals(context) || !Valid(position) || !Finite(serverTimeMs) || serverTimeMs <= 0
                || (hasPair && serverTimeMs <= pairTime)) {
                return false;
            }
            hasPair = true; pairPosition = position; pairTime = serverTimeMs;
            pairReceivedAt = nowMs();
            stationPosition = knownStationPosition;
            gap = snapshotGapMs; threshold = degradedGapMs;
            Refresh();
            return true;
        }

        public void UpdateHealth(double snapshotGapMs, double degradedGapMs)
        {
            gap = snapshotGapMs; threshold = degradedGapMs;
            Refresh();
        }

        private void Refresh()
        {
            bool wasStale = ClockStale, wasDelivered = Delivered;
            double age = nowMs() - pairReceivedAt;
            // The clock is stale without a pair, or when the gap or threshold is negative or
            // non-finite, or when either the gap or the pair's local age exceeds the threshold.
            // With threshold 500, gap 200 and age 600, it is stale.
            ClockStale = !hasPair || !Finite(gap) || gap < 0 || !Finite(threshold) || threshold < 0
                || gap > threshold || !Finite(age) || age < 0 || age > threshold;
            // Delivery is only evaluated while not yet delivered, so once true it holds until a
            // new call arrives or the call ends.
            if (Current != null && !Delivered && !ClockStale && stationPosition.HasValue
                && Valid(stationPosition.Value) && Finite(Current.Context.CPrime) && Current.Context.CPrime > 0f) {
                double dx = (double)pairPosition.x - stationPosition.Value.x, dy = (double)pairPosition.y - stationPosition.Value.y;
                // With the pair at (300,400), the station at (0,0) and CPrime 250, the subtracted
                // term is 1000 × 500 / 250 = 2000. A pair time of 10000 gives 8000, which is at
                // least an emission time of 7500, so Delivered becomes true.
                Delivered = pairTime - 1000.0 * Math.Sqrt(dx*dx + dy*dy) / Current.Context.CPrime >= Current.EmissionTimeMs;
            }
            if (wasStale != ClockStale || wasDelivered != Delivered) Changed?.Invoke();
        }

        public bool Complete(StationCommsCall call)
        {
            // Reference equality means only the exact current call object completes; a call
            // already replaced by a newer one returns false.
            if (!ReferenceEquals(Current, call)) return false;
            terminalTimes[call.StationId] = Math.Max(terminalTimes.TryGetValue(call.StationId, out double time) ? time : 0, call.EmissionTimeMs);
            End(); return true;
        }

        private void End() { Current = null; Delivered = false; ClockStale = true; stationPosition = null; Changed?.Invoke(); }
        private static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
        private static bool Valid(Vector2 value) => Finite(value.x) && Finite(value.y);
    }
}
