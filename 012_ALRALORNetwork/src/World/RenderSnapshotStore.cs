using System;
using System.Collections.Generic;
using ALRALOR.Shared;
using ALRALOR.Shared.Math;
using Vector2 = UnityEngine.Vector2;
using UnityEngine;

namespace ALRALOR.Network.World
{
    /// <summary>
    /// Render-time snapshot cache. Feeds remote entity snapshots to a
    /// <see cref="RemoteEntitySmoother"/>, keeps the most recent asteroid
    /// snapshot per entity, and caches the sector configuration (stations,
    /// platform, decorations, jump gates).
    /// </summary>
    public sealed class RenderSnapshotStore
    {
        public const int CapacityPerEntity = 8;
        public const float DefaultBaseLightDelayMs = 100f;
        public const float DefaultMaxLightDelayMs = 2000f;
        public const float DefaultAsteroidSmoothingSpeed = 8f;

        private readonly Dictionary<uint, TimedAsteroidSnapshot> asteroidSnapshots = new Dictionary<uint, TimedAsteroidSnapshot>();
        private readonly Dictionary<uint, AsteroidVisualState> asteroidVisuals = new Dictionary<uint, AsteroidVisualState>();
        private readonly Dictionary<uint, StationSnapshot> stationSnapshots = new Dictionary<uint, StationSnapshot>();   // ADR 0014: cached on sector_config
        private PlatformSnapshot? platformSnapshot;                                                         // ADR 0011 — server-cpp:953: optional starter platform
        private readonly Dictionary<uint, DecorationSnapshot> decorationSnapshots = new Dictionary<uint, DecorationSnapshot>();// ADR 0014: cached on sector_config
        private readonly Dictionary<uint, JumpGateSnapshot> jumpGateSnapshots = new Dictionary<uint, JumpGateSnapshot>();// ADR 0014: cached on sector_config
        private readonly RemoteEntitySmoother smoother;
        private LocationConfigSnapshot locationConfig;
        private float asteroidSmoothingSpeed = DefaultAsteroidSmoothingSpeed;
        private double lastAsteroidRenderTimeMs;
        private double lastSnapshotServerTimeMs;
        private bool hasSnapshotServerTime;
        private double lastSnapshotReceivedAtMs;
        private double lastWorldSnapshotReceivedAtMs;
        // ADR 0007 — Last admitted server tick for this sector's UPDATE stream.
        // Reset on every session / sector change so the first UPDATE of the new
        // stream always applies. Stale / duplicate ticks (regression or re-emit)
        // are dropped before any entity / asteroid / removal handling sees them,
        // so a delayed packet from the previous instance cannot corrupt the new one.
        private ulong lastAppliedTick;
        private bool hasAppliedTick;
        private int currentSectorId;

        /// <summary>
        /// The server simulation time (ms) from the most recent snapshot, or
        /// <c>null</c> before the first snapshot arrives.
        /// </summary>
        public double? ServerSnapshotTimeMs => hasSnapshotServerTime ? lastSnapshotServerTimeMs : (double?)null;

        /// <summary>
        /// Fires whenever the snapshot server-time stamp changes, and when a
        /// reset drops a previously observed server time.
        /// </summary>
        public event System.Action SnapshotTimeChanged;

        /// <summary>
        /// Fires whenever the cached sector configuration changes. Host scripts
        /// subscribe to diff their owned Unity objects against the cached state.
        /// </summary>
        public event System.Action SectorConfigChanged;

        /// <summary>Update the speed of light and base delay parameters. Called on location snapshot.</summary>
        public void UpdateLocationConfig(in LocationConfigSnapshot config)
        {
            this.locationConfig = config;
            // Keep the predictive extrapolator's accel clamp in lock-step with the
            // server's c' so far-field accounting holds at every speed.
            smoother.SetMotionLimits(config.CPrime, RemoteEntitySmoother.SharedMaxLinearAccelerationMps2);
        }

        /// <summary>Clear all cached snapshots. Called when the session is torn down.</summary>
        public void ResetForSession()
        {
            ClearSectorBoundData();
            currentSectorId = 0;   // ADR 0011 — region-scope is unknown until next sector_config
        }

        /// <summary>Clear all sector-bound caches and switch to <paramref name="newSectorId"/>.</summary>
        public void ResetForSectorChange(int newSectorId)
        {
            ClearSectorBoundData();
            currentSectorId = newSectorId;
        }

        private void ClearSectorBoundData()
        {
            asteroidSnapshots.Clear();
            asteroidVisuals.Clear();
            stationSnapshots.Clear();
            platformSnapshot = null;
            decorationSnapshots.Clear();
            jumpGateSnapshots.Clear();
            gateLaunchObservedAtS.Clear();
            jumpGateSetSectorId = 0;
            currentRegionName = string.Empty;
            currentSectorName = string.Empty;
            lastAsteroidRenderTimeMs = 0;
            bool hadObservedSimTime = hasSnapshotServerTime;
            lastSnapshotServerTimeMs = 0.0;
            hasSnapshotServerTime = false;
            lastSnapshotReceivedAtMs = 0;
            lastWorldSnapshotReceivedAtMs = 0;
            // ADR 0007 — drop the tick high-water mark so the next admitted
            // UPDATE seeds a fresh stream regardless of which server instance
            // is on the other end of the wire.
            lastAppliedTick = 0;
            hasAppliedTick = false;
            lastRemovedRemoteEntityIds.Clear();
            lastRemovedAsteroidIds.Clear();
            // SnapshotTimeChanged fires only when a server time had actually been seen, so
            // resetting an empty store does not raise a spurious time change.
            if (hadObservedSimTime)
            {
                SnapshotTimeChanged?.Invoke();
            }

            SectorConfigChanged?.Invoke();
        }

        internal int AsteroidSnapshotCount => asteroidSnapshots.Count;
        internal int StationSnapshotCount => stationSnapshots.Count;
        // ADR 0011 — platform has its own slot, distinct from the station cache.
        // 1 if a platform has been ingested, 0 otherwise.
        internal int PlatformSnapshotCount => platformSnapshot.HasValue ? 1 : 0;
        internal int DecorationSnapshotCount => decorationSnapshots.Count;
        internal int JumpGateSnapshotCount => jumpGateSnapshots.Count;
        internal int AsteroidVisualCount => asteroidVisuals.Count;
        // ADR 0007 — last admitted server tick, or null before the first ticked UPDATE.
        public ulong? LastAppliedTick => hasAppliedTick ? (ulong?)lastAppliedTick : null;
        // Remote/asteroid ids removed by the last admitted snapshot.
        private readonly List<uint> lastRemovedRemoteEntityIds = new List<uint>();
        private readonly List<uint> lastRemovedAsteroidIds = new List<uint>();
        public IReadOnlyList<uint> LastRemovedRemoteEntityIds => lastRemovedRemoteEntityIds;
        public IReadOnlyList<uint> LastRemovedAsteroidIds => lastRemovedAsteroidIds;

        /// <summary>Read-only access to the currently cached asteroid snapshots.</summary>
        public IEnumerable<AsteroidSnapshot> PeekAsteroidSnapshots()
        {
            foreach (var pair in asteroidSnapshots)
            {
                yield return pair.Value.Snapshot;
            }
        }

        /// <summary>Update station snapshot cache. ADR 0014: origin = sector_config.
        /// Single-arg form keeps the cached <see cref="currentRegionName"/> and
        /// <see cref="currentSectorName"/>.</summary>
        public void IngestSectorConfig(IReadOnlyList<StationSnapshot> stations)
            => IngestSectorConfig(currentRegionName, currentSectorName, stations);

        /// <summary>Per-sector name path (region name preserved from the last call).</summary>
        public void IngestSectorConfig(string sectorName, IReadOnlyList<StationSnapshot> stations)
            => IngestSectorConfig(currentRegionName, sectorName, stations);

        /// <summary>ADR 0014 + ADR 0010 — Full-identity ingest. Caches region + sector names so
        /// they can be read independently. Either may be empty when the wire frame
        /// omitted them.</summary>
        public void IngestSectorConfig(string regionName, string sectorName, IReadOnlyList<StationSnapshot> stations)
        {
            currentRegionName = regionName ?? string.Empty;
            currentSectorName = sectorName ?? string.Empty;
            // Stations are replaced wholesale; a null list leaves the cache empty. Duplicate ids
            // keep the last entry.
            stationSnapshots.Clear();
            if (stations != null)
            {
                for (int i = 0; i < stations.Count; i++) stationSnapshots[stations[i].Id] = stations[i];
            }
            SectorConfigChanged?.Invoke();
        }

        public IEnumerable<StationSnapshot> PeekStationSnapshots() => stationSnapshots.Values;

        // ADR 0011 — Optional server-side starter platform (server-cpp:953),
        // kept in its own store slot.
        public void IngestPlatform(PlatformSnapshot? platform) => platformSnapshot = platform;

        // The ingested platform snapshot, or null if none.
        public PlatformSnapshot? PeekPlatform() => platformSnapshot;

        /// <summary>Update decoration snapshot cache.</summary>
        public void IngestDecorations(IReadOnlyList<DecorationSnapshot> decorations)
        {
            decorationSnapshots.Clear();
            // A null list still clears the previous decorations.
            if (decorations == null) return;
            for (int i = 0; i < decorations.Count; i++) decorationSnapshots[decorations[i].Id] = decorations[i];
        }

        public IEnumerable<DecorationSnapshot> PeekDecorations() => decorationSnapshots.Values;

        /// <summary>Update jump gate snapshot cache.</summary>
        public void IngestJumpGates(IReadOnlyList<JumpGateSnapshot> gates)
        {
            // Observe launch transitions against the *previous* sector-config
            // frame before replacing it.
            ObserveGateLaunches(gates);

            jumpGateSnapshots.Clear();
            // The set is tagged with the sector it arrived in; the next ingest uses this tag to
            // tell whether it belongs to the same stream.
            jumpGateSetSectorId = currentSectorId;
            if (gates == null) return;
            for (int i = 0; i < gates.Count; i++) jumpGateSnapshots[gates[i].Id] = gates[i];
        }

        /// <summary>The <see cref="CurrentSectorId"/> at the last
        /// <see cref="IngestJumpGates"/>; 0 after a reset.</summary>
        public int JumpGateSetSectorId => jumpGateSetSectorId;
        private int jumpGateSetSectorId;

        private void ObserveGateLaunches(IReadOnlyList<JumpGateSnapshot> gates)
        {
            // The first gate set of a sector is only the baseline; launches are
            // only observed against a previous set from the same sector.
            bool sameForwardStream = jumpGateSetSectorId == currentSectorId;
            // Gates of a new sector, or of the first set after a reset, form only a baseline; any
            // launch timers left from the old sector are discarded.
            if (!sameForwardStream)
            {
                gateLaunchObservedAtS.Clear();
            }

            // Drop gates that left the cache or whose semaphore is no longer
            // in its default state.
            if (gateLaunchObservedAtS.Count > 0)
            {
                // Keys are gathered in a list and removed afterwards, because removing from a
                // Dictionary while enumerating its Keys throws.
                gateLaunchDropScratch.Clear();
                foreach (var key in gateLaunchObservedAtS.Keys)
                {
                    JumpGateSnapshot g;
                    bool found = TryFindGate(gates, key, out g);
                    // A pending launch is cancelled if its gate vanished from the incoming set or
                    // the gate's semaphore left its default state.
                    if (!found || GateSemaphoreModel.Evaluate(in g) != default(GateSemaphoreState))
                    {
                        gateLaunchDropScratch.Add(key);
                    }
                }
                for (int i = 0; i < gateLaunchDropScratch.Count; i++)
                {
                    gateLaunchObservedAtS.Remove(gateLaunchDropScratch[i]);
                }
            }

            if (!sameForwardStream) return;
            // With no previous set there is nothing to compare against, so the first set can never
            // trigger a launch.
            if (jumpGateSnapshots.Count == 0) return;
            if (gates == null) return;

            bool observedAtValid = false;
            double observedAt = 0.0;
            for (int i = 0; i < gates.Count; i++)
            {
                var u = gates[i];
                // A gate that already has a timer keeps its original start, so a repeated launch
                // frame does not restart the phase.
                if (gateLaunchObservedAtS.ContainsKey(u.Id)) continue;

                JumpGateSnapshot prev;
                if (!jumpGateSnapshots.TryGetValue(u.Id, out prev)) continue;
                if (!GateLaunchPhaseModel.IsObservedLaunch(in prev, in u)) continue;

                // The clock is read once, so every gate launched in the same frame shares one
                // timestamp.
                if (!observedAtValid)
                {
                    observedAt = launchClockSeconds();
                    observedAtValid = true;
                }
                gateLaunchObservedAtS[u.Id] = observedAt;
            }
        }

        private static bool TryFindGate(IReadOnlyList<JumpGateSnapshot> gates, uint gateId, out JumpGateSnapshot gate)
        {
            if (gates != null)
            {
                for (int i = 0; i < gates.Count; i++)
                {
                    if (gates[i].Id == gateId)
                    {
                        gate = gates[i];
                        return true;
                    }
                }
            }
            gate = default(JumpGateSnapshot);
            return false;
        }

        public GateLaunchPhase ResolveGateLaunchPhase(uint gateId, GateReadinessState readiness)
        {
            GateLaunchPhase launchPhase = PeekGateLaunchPhase(gateId, readiness);
            // A completed launch is cleared here, so the next call returns None. Peek leaves the
            // timer in place.
            if (launchPhase == GateLaunchPhase.Completed)
            {
                gateLaunchObservedAtS.Remove(gateId);
            }
            return launchPhase;
        }

        public GateLaunchPhase PeekGateLaunchPhase(uint gateId, GateReadinessState readiness)
        {
            // No launch observed for this gate: NONE (pure readiness delegate).
            double observedAt;
            if (!gateLaunchObservedAtS.TryGetValue(gateId, out observedAt))
            {
                return GateLaunchPhase.None;
            }
            double elapsedS = launchClockSeconds() - observedAt;
            return GateLaunchPhaseModel.Evaluate(elapsedS, readiness);
        }

        public GateSemaphoreState PeekGateSemaphore(in JumpGateSnapshot gate, GateReadinessState readiness)
        {
            return GateSemaphoreModel.EvaluateWithLaunch(in gate, readiness, PeekGateLaunchPhase(gate.Id, readiness));
        }

        /// <summary>Evaluate gate semaphore and clear the one-shot launch state
        /// once the launch phase has completed.</summary>
        public GateSemaphoreState EvaluateGateSemaphore(in JumpGateSnapshot gate, GateReadinessState readiness)
        {
            return GateSemaphoreModel.EvaluateWithLaunch(in gate, readiness, ResolveGateLaunchPhase(gate.Id, readiness));
        }

        internal int GateLaunchCount => gateLaunchObservedAtS.Count;
        public IEnumerable<JumpGateSnapshot> PeekJumpGates() => jumpGateSnapshots.Values;

        internal LocationConfigSnapshot Internal_LocationConfig => locationConfig;

        /// <summary>
        /// Configure the asteroid smoothing speed. Higher = faster lock.
        /// </summary>
        public void SetAsteroidSmoothingSpeed(float speed)
        {
            // Speeds of 15 or more are clamped to 14.99 with a warning, and negative speeds become
            // 0 (no smoothing movement).
            if (speed >= 15f)
            {
                Debug.LogWarning($"[U2] asteroid smoothingSpeed >= 15 violates Visual Smoothing Doctrine §3 (was {speed}); clamping.");
                speed = 14.99f;
            }
            if (speed < 0.0f)
            {
                speed = 0.0f;
            }

            asteroidSmoothingSpeed = speed;
        }

        /// <summary>
        /// Ingest the latest world snapshot. <paramref name="remoteEntities"/>
        /// lists player entities in the snapshot; the local one
        /// (<paramref name="localEntityId"/>) is skipped. <paramref name="asteroids"/>
        /// updates the per-asteroid snapshot cache.
        /// </summary>
        public bool Ingest(
            IReadOnlyList<(uint id, RemoteEntityState state)> remoteEntities,
            IReadOnlyList<AsteroidSnapshot> asteroids,
            double serverTimeMs,
            double receivedAtMs,
            uint? localEntityId,
            IReadOnlyList<uint> removedEntityIds = null,
            IReadOnlyList<uint> removedAsteroidIds = null,
            ulong? snapshotTick = null)
        {
            // Ticks above this ceiling are refused outright, before any state changes, so a
            // corrupt tick can never become a high-water mark that would then shut out every later
            // UPDATE.
            if (snapshotTick.HasValue && snapshotTick.Value > 0xFFFFFFFFFFFEUL)
            {
                return false;
            }

            // The smoother sees every arrival, even one the tick gate drops below, and the latest
            // world arrival time only moves forward, so an out-of-order packet cannot age the
            // connection backwards.
            smoother.ObserveWorldSnapshot(receivedAtMs);
            if (receivedAtMs > lastWorldSnapshotReceivedAtMs)
            {
                lastWorldSnapshotReceivedAtMs = receivedAtMs;
            }

            // ADR 0007 — Tick gate. Reject stale (<= last admitted) or
            // duplicate ticks before any of the entity / asteroid / removal
            // logic runs so a delayed or re-emitted UPDATE cannot reverse a
            // later state or resurrect a ship removed by the new stream.
            if (snapshotTick.HasValue
                && hasAppliedTick
                && snapshotTick.Value <= lastAppliedTick)
            {
                return false;
            }

            // Admitted tick — reset the per-tick removal lists and
            // commit the new high-water mark before mutating any of the
            // caches below.
            lastRemovedRemoteEntityIds.Clear();
            lastRemovedAsteroidIds.Clear();
            if (snapshotTick.HasValue)
            {
                lastAppliedTick = snapshotTick.Value;
                hasAppliedTick = true;
            }

            bool hadObservedSimTime = hasSnapshotServerTime;
            // This is compared before the overwrite below, so a repacket with the same server time
            // does not raise SnapshotTimeChanged, while the first snapshot after a reset always
            // does.
            bool simTimeChanged = !hadObservedSimTime || lastSnapshotServerTimeMs != serverTimeMs;
            lastSnapshotServerTimeMs = serverTimeMs;
            hasSnapshotServerTime = true;
            lastSnapshotReceivedAtMs = receivedAtMs;

            if (removedEntityIds != null)
            {
                for (int i = 0; i < removedEntityIds.Count; i++)
                {
                    uint entityId = removedEntityIds[i];
                    // An id is reported as removed only if the smoother actually held it, so a
                    // duplicate or unknown removal id never shows up in
                    // LastRemovedRemoteEntityIds.
                    if (smoother.RemoveEntity(entityId))
                    {
                        lastRemovedRemoteEntityIds.Add(entityId);
                    }
                }
            }

            if (removedAsteroidIds != null)
            {
                for (int i = 0; i < removedAsteroidIds.Count; i++)
                {
                    uint asteroidId = removedAsteroidIds[i];
                    // The visual state is dropped together with the snapshot, so an id that later
                    // reappears starts again from its extrapolated pose and does not glide from a
                    // stale one.
                    bool hadSnapshot = asteroidSnapshots.Remove(asteroidId);
                    asteroidVisuals.Remove(asteroidId);
                    if (hadSnapshot)
                    {
                        lastRemovedAsteroidIds.Add(asteroidId);
                    }
                }
            }

            if (remoteEntities != null)
            {
                for (int i = 0; i < remoteEntities.Count; i++)
                {
                    var (entityId, state) = remoteEntities[i];
                    if (localEntityId.HasValue && entityId == localEntityId.Value)
                    {
                        continue;
                    }

                    // The local entity is skipped above, so the smoother only ever tracks remote
                    // ships.
                    smoother.UpdateEntity(entityId, in state, serverTimeMs, receivedAtMs);
                }
            }

            // Ghost expiry runs after this snapshot's updates, so an entity refreshed just now
            // keeps its fresh arrival time and is not pruned by the same call.
            smoother.RemoveEntitiesOlderThan(receivedAtMs, retentionPolicy.RemoteEntityGhostTimeoutMs, lastRemovedRemoteEntityIds);

            if (asteroids != null)
            {
                for (int i = 0; i < asteroids.Count; i++)
                {
                    var snapshot = asteroids[i];
                    // Always overwrite — even duplicate ServerTimeMs repackets.
                    asteroidSnapshots[snapshot.EntityId] = new TimedAsteroidSnapshot
                    {
                        Snapshot = snapshot,
                        ServerTimeMs = serverTimeMs,
                        ReceivedAtMs = receivedAtMs,
                    };
                }
            }

            // Prune ids we haven't seen in too long (server despawn without an
            // explicit removal message).
            if (asteroidSnapshots.Count > 0)
            {
                List<uint> removeIds = null;
                foreach (var pair in asteroidSnapshots)
                {
                    // The gap is measured against this arrival's clock. With a 3000 ms timeout, an
                    // asteroid last seen at 10000 ms is pruned by a snapshot received after 13000
                    // ms.
                    double gap = receivedAtMs - pair.Value.ReceivedAtMs;
                    if (gap > retentionPolicy.AsteroidGhostTimeoutMs)
                    {
                        if (removeIds == null) removeIds = new List<uint>();
                        removeIds.Add(pair.Key);
                    }
                }
                if (removeIds != null)
                {
                    for (int i = 0; i < removeIds.Count; i++)
                    {
                        uint id = removeIds[i];
                        asteroidSnapshots.Remove(id);
                        asteroidVisuals.Remove(id);
                        // Pruned ids join the explicit removals in the same per-tick list, so
                        // hosts handle despawn-by-timeout and despawn-by-message the same way.
                        lastRemovedAsteroidIds.Add(id);
                    }
                }
            }

            if (simTimeChanged)
            {
                SnapshotTimeChanged?.Invoke();
            }

            return true;
        }

        public bool TryGetRenderState(uint entityId, double renderTimeMs, out RemoteEntityState state)
        {
            return smoother.TryGetSmoothedState(entityId, renderTimeMs, out state);
        }

        /// <summary>
        /// Compute per-asteroid visual states for the given render time.
        /// Each asteroid is linearly extrapolated from its latest snapshot
        /// (position by velocity, rotation by angular velocity), optionally
        /// delayed by the light delay to <paramref name="observerPos"/>, and
        /// then exponentially smoothed toward that target.
        /// </summary>
        public IReadOnlyList<AsteroidVisualState> GetAsteroids(double renderTimeMs, Vector2 observerPos, LocationConfigSnapshot? locOverride = null)
        {
            var loc = locOverride ?? locationConfig;
            float deltaSec = (float)((renderTimeMs - lastAsteroidRenderTimeMs) / 1000.0);
            // Zero marks "no previous frame", either at startup or after a reset, so the first
            // frame snaps straight to target and does not smooth across a huge delta.
            if (lastAsteroidRenderTimeMs == 0.0) deltaSec = 0.0f;
            float asteroidSmoothingDeltaSec = deltaSec;

            double currentExtrapolationMs = 0.0;
            if (hasSnapshotServerTime)
            {
                // Extrapolation runs forward from the last snapshot arrival; it is clamped at zero
                // so a render time earlier than that arrival never rewinds.
                currentExtrapolationMs = Math.Max(0.0, renderTimeMs - lastSnapshotReceivedAtMs);
            }

            double currentConnectionAgeMs = hasSnapshotServerTime ? Math.Max(0.0, renderTimeMs - lastWorldSnapshotReceivedAtMs) : 0.0;
            // Once the connection has been silent past the allowance, each extra millisecond takes
            // back one millisecond of extrapolation. With a 500 ms allowance and 700 ms of
            // silence, 200 ms is removed, so asteroids stop drifting ahead of stale data.
            if (currentConnectionAgeMs > retentionPolicy.AsteroidConnectionExtrapolationMs)
            {
                currentExtrapolationMs -= currentConnectionAgeMs - retentionPolicy.AsteroidConnectionExtrapolationMs;
                currentExtrapolationMs = Math.Max(0.0, currentExtrapolationMs);
            }

            double asteroidSimTimeMs = lastSnapshotServerTimeMs + currentExtrapolationMs;
            lastAsteroidRenderTimeMs = renderTimeMs;

            if (asteroidSmoothingDeltaSec < 0.0f) asteroidSmoothingDeltaSec = 0.0f;
            // The smoothing step is capped at 100 ms, so a long hitch does not snap asteroids
            // fully onto target in one frame.
            if (asteroidSmoothingDeltaSec > 0.1f) asteroidSmoothingDeltaSec = 0.1f;

            var results = new List<AsteroidVisualState>(asteroidSnapshots.Count);
            float smoothingSpeed = asteroidSmoothingSpeed;
            // This repeats the setter's clamp to the range [0, 14.99], which keeps the blend
            // factor below 1 even at the step cap.
            if (smoothingSpeed >= 15f) smoothingSpeed = 14.99f;
            if (smoothingSpeed < 0.0f) smoothingSpeed = 0.0f;
            foreach (var pair in asteroidSnapshots)
            {
                TimedAsteroidSnapshot timed = pair.Value;
                AsteroidSnapshot s = timed.Snapshot;
                // Elapsed time is measured from the server time of the snapshot that last carried
                // this asteroid. An asteroid absent from recent snapshots is therefore
                // extrapolated further, until the ghost timeout prunes it.
                float elapsedS = Mathf.Max(0.0f, (float)((asteroidSimTimeMs - timed.ServerTimeMs) / 1000.0));

                if (loc.UseAsteroidLightDelay && loc.CPrime > 0.0f)
                {
                    float distance = Vector2.Distance(observerPos, s.Position);
                    // Light delay is distance over c'. At 600 units and c' = 300, that gives 2000
                    // ms; added to the base delay, the total is then capped at MaxLightDelayMs.
                    float lightDelayMs = (distance / loc.CPrime) * 1000.0f;
                    float displayDelayMs = Mathf.Min(loc.BaseDelayMs + lightDelayMs, loc.MaxLightDelayMs);
                    elapsedS = Mathf.Max(0.0f, elapsedS - (displayDelayMs / 1000.0f));
                }

                // Linear dead-reckoning from snapshot position using snapshot velocity.
                // Velocity is held constant (no acceleration).
                Vector2 extrapolatedPos = new Vector2(
                    s.Position.x + s.Velocity.x * elapsedS,
                    s.Position.y + s.Velocity.y * elapsedS);
                float extrapolatedRotation = HermiteSpline.NormalizeAngleRad(s.Rotation + s.AngularVelocity * elapsedS);

                AsteroidVisualState visual;
                if (!asteroidVisuals.TryGetValue(s.EntityId, out visual))
                {
                    visual = new AsteroidVisualState
                    {
                        EntityId = s.EntityId,
                        Position = extrapolatedPos,
                        Rotation = extrapolatedRotation,
                        Velocity = s.Velocity,
                        AngularVelocity = s.AngularVelocity,
                        Radius = s.Radius,
                    };
                }
                else
                {
                    // This is a frame-rate independent exponential blend. At speed 8 and dt =
                    // 0.016 s, lerpF ≈ 1 − e^−0.128 ≈ 0.12 of the remaining gap per frame.
                    float lerpF = 1.0f - Mathf.Exp(-smoothingSpeed * asteroidSmoothingDeltaSec);
                    if (lerpF < 0.0f) lerpF = 0.0f;
                    if (lerpF > 1.0f) lerpF = 1.0f;

                    Vector2 smoothedPos = new Vector2(
                        visual.Position.x + (extrapolatedPos.x - visual.Position.x) * lerpF,
                        visual.Position.y + (extrapolatedPos.y - visual.Position.y) * lerpF);

                    float smoothedRot = HermiteSpline.NormalizeAngleRad(LerpAngle(visual.Rotation, extrapolatedRotation, lerpF));

                    visual.Position = smoothedPos;
                    visual.Rotation = smoothedRot;
                    visual.Velocity = s.Velocity;
                    visual.AngularVelocity = s.AngularVelocity;
                    visual.Radius = s.Radius;
                }

                asteroidVisuals[s.EntityId] = visual;
                results.Add(visual);
            }

            return results;
        }

        private static float LerpAngle(float a, float b, float t)
        {
            return HermiteSpline.LerpAngleRad(a, b, t);
        }

        private readonly Func<double> launchClockSeconds;
        private readonly WorldSnapshotRetentionPolicy retentionPolicy;
        private readonly Dictionary<uint, double> gateLaunchObservedAtS = new Dictionary<uint, double>();
        // Reused across IngestJumpGates calls — avoids an allocation on every
        // sector_config.
        private readonly List<uint> gateLaunchDropScratch = new List<uint>();

        public RenderSnapshotStore(RemoteEntitySmoother smoother, Func<double> launchClockSeconds = null, WorldSnapshotRetentionPolicy? retentionPolicy = null)
        {
            this.smoother = smoother;
            locationConfig = LocationConfigSnapshot.DefaultSandbox;
            this.launchClockSeconds = launchClockSeconds ?? DefaultLaunchClockSeconds;
            this.retentionPolicy = retentionPolicy ?? WorldSnapshotRetentionPolicy.Default;
        }

        private static double DefaultLaunchClockSeconds() => Time.unscaledTimeAsDouble;

        // Cached from the sector_config wire frame — kept by the shorter
        // IngestSectorConfig overloads and cleared on session / sector reset.
        // Empty when the wire frame omitted them.
        private string currentRegionName = string.Empty;
        private string currentSectorName = string.Empty;
        public string CurrentRegionName => currentRegionName;
        public string CurrentSectorName => currentSectorName;

        /// <summary>Set the current sector id. 0 means "don't know yet".
        /// ADR 0011.</summary>
        public void SetCurrentSectorId(int sectorId)
        {
            this.currentSectorId = sectorId;
        }

        /// <summary>Current sector id. Returns 0 before any sector is known.</summary>
        public int CurrentSectorId => currentSectorId;

        private struct TimedAsteroidSnapshot
        {
            public AsteroidSnapshot Snapshot;
            public double ServerTimeMs;
            public double ReceivedAtMs;
        }
    }
}
