/*
 * Builds one client's world snapshot message within a byte budget. Pack starts with the owner's
 * own entity. It then fills the remaining room in priority order: a per-tick quota of asteroids,
 * then every other entity by staleness, then stationary asteroids that are new or changed, then
 * moving asteroids past their preferred gap. AddUntilFull holds the 1083-byte base budget after
 * each insertion. Departures are added afterwards, and F2FlightWire.Place produces the bytes
 * checked against the 1200-byte final limit; history is marked sent only when that check passes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ALRALOR.Shared;
using ALRALOR.Shared.Network;
using ALRALOR.Shared.Proto;

namespace ALRALOR.Server.Network
{
    internal static class WorldSnapshotPacker
    {
        /// <summary>
        /// Age in ticks at which a left-out, previously sent entity counts as frequency pressure;
        /// it does not decide inclusion.
        /// </summary>
        internal const int ShipFloorMaxGapTicks = 8;
        /// <summary>
        /// Longest intended gap between resends of any asteroid; it sets the per-tick asteroid
        /// quota.
        /// </summary>
        internal const int AsteroidFloorMaxGapTicks = 30;
        /// <summary>
        /// Moving asteroids sent more recently than this wait for a later tick.
        /// </summary>
        internal const int MovingAsteroidPreferredGapTicks = 6;

        public static SnapshotPackingResult Pack(
            IReadOnlyList<VisibleSnapshotObject> visible,
            uint ownerId,
            ulong tick,
            ulong timestampMs,
            int sectorId,
            float speedOfLightMps,
            ControlContextProto? controlContext,
            ClientStateHistory history,
            F2OwnerBlocks f2,
            ClientConnection connection)
        {
            SimulationTickRange.RequireWorld(tick);
            // SingleOrDefault throws when more than one visible item matches the owner key.
            var owner = visible.SingleOrDefault(item => item.Key.Kind == SnapshotObjectKind.Entity && item.Key.Id == ownerId);
            if (owner?.Entity == null) return Failed($"owner entity {ownerId} is absent from visible set");
            var nonOwner = visible.Where(item => item.Key != owner.Key).ToArray();
            history.ReconcileVisibleSet(nonOwner);
            var departures = history.RemovalsFor(tick);
            var snapshot = new WorldSnapshotProto
            {
                Tick = tick,
                TimestampMs = timestampMs,
                SectorId = sectorId,
                SpeedOfLightMps = speedOfLightMps
            };
            snapshot.Entities.Add(owner.Entity);
            var message = new ServerMessageProto
            {
                WorldSnapshot = snapshot,
                ControlContext = ControlContextWire.Ordinary(controlContext)
            };
            // Measured without F2 fields or removal lists, so departures never compete with
            // objects for the 1083 bytes; if the owner alone exceeds it, the pack fails.
            var baseSize = BaseSize(message);
            if (baseSize > 1083) return Failed($"owner base is {baseSize} B, budget is 1083 B");
            var included = new List<VisibleSnapshotObject>();
            var asteroidCount = nonOwner.Count(item => item.Key.Kind == SnapshotObjectKind.Asteroid);
            // Asteroids forced in per tick so all of them fit a 30-tick cycle: 95 asteroids give
            // ceil(95/30) = 4.
            var requiredAsteroidGap = (int)Math.Ceiling(asteroidCount / (double)AsteroidFloorMaxGapTicks);
            // With 95 asteroids and a quota of 4, a full cycle takes ceil(95/4) = 24 ticks, so
            // asteroids become eligible at age 30 - 24 + 1 = 7. With no asteroids the quota is 0
            // and this age is never used.
            var asteroidFloorEligibilityAge = requiredAsteroidGap == 0
                ? AsteroidFloorMaxGapTicks
                : AsteroidFloorMaxGapTicks - (int)Math.Ceiling(asteroidCount / (double)requiredAsteroidGap) + 1;
            // Never-sent asteroids sort as tick 0, ahead of all sent ones. Ties favour stationary
            // ones, since false sorts first, and then nearer ones.
            var asteroidFloorCandidates = nonOwner
                .Where(item => item.Key.Kind == SnapshotObjectKind.Asteroid)
                .Where(item =>
                {
                    var lastSent = history.LastSentTick(item.Key);
                    return lastSent == null || tick - lastSent.Value >= (ulong)asteroidFloorEligibilityAge;
                })
                .OrderBy(item => history.LastSentTick(item.Key) ?? 0)
                .ThenBy(item => item.IsMoving)
                .ThenBy(item => item.DistanceSquared)
                .ToArray();
            // Only the quota is tried here; any quota item that does not fit sets
            // FrequencyPressure.
            AddUntilFull(message, asteroidFloorCandidates.Take(requiredAsteroidGap), included);
            var entityFloorCandidates = nonOwner
                .Where(item => item.Key.Kind == SnapshotObjectKind.Entity)
                .OrderBy(item => history.LastSentTick(item.Key) ?? 0)
                .ThenBy(item => item.DistanceSquared)
                .ThenBy(item => item.Key.Id)
                .ToArray();
            // Every other entity is tried, oldest first, so ships get whatever room the asteroid
            // quota left.
            AddUntilFull(message, entityFloorCandidates, included);
            // Stationary asteroids are resent only when new to this client or when their payload
            // changed.
            var stationaryChanges = nonOwner
                .Where(item => item.Key.Kind == SnapshotObjectKind.Asteroid && !item.IsMoving)
                .Where(item => !included.Contains(item))
                .Where(item => history.LastSentTick(item.Key) == null || history.StationaryPayloadChanged(item))
                .OrderBy(item => history.LastSentTick(item.Key) ?? 0)
                .ThenBy(item => item.DistanceSquared)
                .ThenBy(item => item.Key.Id)
                .ToArray();
            AddUntilFull(message, stationaryChanges, included);
            var preferredMovingGap = nonOwner
                .Where(item => item.Key.Kind == SnapshotObjectKind.Asteroid && item.IsMoving)
                .Where(item => !included.Contains(item))
                .Where(item => history.LastSentTick(item.Key) == null || tick - history.LastSentTick(item.Key)!.Value >= MovingAsteroidPreferredGapTicks)
                .OrderBy(item => history.LastSentTick(item.Key) ?? 0)
                .ThenBy(item => item.DistanceSquared)
                .ThenBy(item => item.Key.Id)
                .ToArray();
            AddUntilFull(message, preferredMovingGap, included);
            // Removals skip the base budget and count only toward the final 1200-byte limit.
            foreach (var departure in departures)
            {
                if (departure.Key.Kind == SnapshotObjectKind.Entity) snapshot.RemovedEntityIds.Add(departure.Key.Id);
                else snapshot.RemovedAsteroidIds.Add(departure.Key.Id);
            }
            var placement = F2FlightWire.Place(message, f2, connection, tick);
            if (!FitsFinalLimit(placement.Data.Length)) return Failed($"final snapshot is {placement.Data.Length} B");
            // Reached only on success, so a failed pack leaves sent ticks unchanged.
            foreach (var item in included) history.MarkSent(item, tick);
            // Never-sent entities are excluded by the pattern match, so only entities left out at
            // 8 or more ticks since their last send count.
            var floorPressure = entityFloorCandidates.Any(item => !included.Contains(item) && history.LastSentTick(item.Key) is { } lastSent && tick - lastSent >= ShipFloorMaxGapTicks)
                || asteroidFloorCandidates.Take(requiredAsteroidGap).Any(item => !included.Contains(item));
            return new SnapshotPackingResult
            {
                Success = true,
                Message = message,
                Data = placement.Data,
                Companion = placement.Companion,
                F2Mode = placement.Mode,
                FrequencyPressure = floorPressure
            };
        }

        /// <summary>
        /// Each candidate is added and then measured; one that pushes the base past 1083 bytes is
        /// removed. The loop keeps going, so a smaller later candidate can still fit. Each try
        /// clones and sizes the whole message.
        /// </summary>
        private static void AddUntilFull(ServerMessageProto message, IEnumerable<VisibleSnapshotObject> candidates, ICollection<VisibleSnapshotObject> included)
        {
            foreach (var item in candidates)
            {
                if (included.Contains(item)) continue;
                Add(message.WorldSnapshot, item);
                if (BaseSize(message) <= 1083) included.Add(item);
                else Remove(message.WorldSnapshot, item);
            }
        }

        /// <summary>
        /// Sizes a copy, so the real message keeps its F2 fields and removal lists.
        /// </summary>
        private static int BaseSize(ServerMessageProto message)
        {
            var clone = message.Clone();
            clone.WorldSnapshot.OwnerF2Flight = null;
            clone.WorldSnapshot.OwnerF2Readout = null;
            clone.WorldSnapshot.RemovedEntityIds.Clear();
            clone.WorldSnapshot.RemovedAsteroidIds.Clear();
            return clone.CalculateSize();
        }

        internal static bool FitsFinalLimit(int finalBytes) => finalBytes <= 1200;

        /// <summary>
        /// An item with a null Entity is treated as an asteroid.
        /// </summary>
        private static void Add(WorldSnapshotProto snapshot, VisibleSnapshotObject item)
        {
            if (item.Entity != null) snapshot.Entities.Add(item.Entity);
            else snapshot.Asteroids.Add(item.Asteroid);
        }

        private static void Remove(WorldSnapshotProto snapshot, VisibleSnapshotObject item)
        {
            if (item.Entity != null) snapshot.Entities.Remove(item.Entity);
            else snapshot.Asteroids.Remove(item.Asteroid);
        }

        private static SnapshotPackingResult Failed(string reason) => new() { Success = false, Failure = reason };
    }
}
