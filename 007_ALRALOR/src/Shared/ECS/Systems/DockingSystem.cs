/*
 * Handles dock and undock requests through per-client FIFO queues and runs the timed Docking and
 * Undocking transitions; Tick drains the queues before advancing the timers. A dock request is
 * checked against server-side proximity state, then freezes the ship, adds DockingLock and enters
 * Docking. After the station's docking duration the entity becomes Docked and contract docking
 * work runs. Undocking waits for both the undock duration and ContractLifecycleSystem.CanUndock,
 * then places the ship outside the station and returns it to InFlight without the lock. Each state
 * change marks the player session dirty and notifies the offers lifecycle.
 */
using System;
using System.Collections.Generic;
using Entitas;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.ECS.Components;

namespace ALRALOR.Shared.ECS.Systems
{
    public sealed class DockingSystem
    {
        private enum DockingRequestKind
        {
            Dock,
            Undock
        }

        /// <summary>
        /// One queued request. StationId is 0 for an undock request.
        /// </summary>
        private readonly struct DockingRequest
        {
            public readonly DockingRequestKind Kind;
            public readonly GameEntity Entity;
            public readonly int StationId;
            public DockingRequest(DockingRequestKind kind, GameEntity entity, int stationId)
            {
                Kind = kind;
                Entity = entity;
                StationId = stationId;
            }
        }

        /// <summary>
        /// Entities carrying the lock flag plus a location context are the ones in a timed station
        /// state.
        /// </summary>
        private static readonly IMatcher<GameEntity> LockedMatcher = Matcher<GameEntity>.AllOf(
            GameMatcher.DockingLockFlag, GameMatcher.LocationContext);

        private readonly GameContext _context;
        private readonly AvailableContractsLifecycleSystem _lifecycle;
        private readonly IClientErrorSink _errorSink;
        private readonly ContractLifecycleSystem _contracts;
        private readonly Func<GameEntity, NavigationTargetResolution> _navigationTarget;
        /// <summary>
        /// Keyed by client id. A queue stays in the map even when empty, until the client
        /// disconnects.
        /// </summary>
        private readonly Dictionary<uint, Queue<DockingRequest>> _perClientDockingQueue
            = new Dictionary<uint, Queue<DockingRequest>>();

        public DockingSystem(
            GameContext context,
            AvailableContractsLifecycleSystem lifecycle,
            IClientErrorSink errorSink,
            ContractLifecycleSystem contracts = null,
            Func<GameEntity, NavigationTargetResolution> navigationTarget = null)
        {
            _context = context ?? throw new ArgumentNullException(nameof(context));
            _lifecycle = lifecycle ?? throw new ArgumentNullException(nameof(lifecycle));
            _errorSink = errorSink ?? throw new ArgumentNullException(nameof(errorSink));
            // The fallback contract system is built without a progress store, so it never writes
            // periodic checkpoints.
            _contracts = contracts ?? new ContractLifecycleSystem(context, new SectorAddressResolver(context), errorSink);
            _navigationTarget = navigationTarget;
        }

        public void EnqueueDockRequest(uint clientId, GameEntity playerEntity, int stationId)
        {
            Enqueue(clientId, new DockingRequest(DockingRequestKind.Dock, playerEntity, stationId));
        }

        public void EnqueueUndockRequest(uint clientId, GameEntity playerEntity)
        {
            Enqueue(clientId, new DockingRequest(DockingRequestKind.Undock, playerEntity, 0));
        }

        public void OnClientDisconnected(uint clientId)
        {
            // Discards the client's pending requests only; the entity's lock and location state
            // are left unchanged.
            _perClientDockingQueue.Remove(clientId);
        }

        public int PerClientQueueCount(uint clientId)
        {
            return _perClientDockingQueue.TryGetValue(clientId, out var q) ? q.Count : 0;
        }

        internal AvailableContractsLifecycleSystem Lifecycle => _lifecycle;

        private void Enqueue(uint clientId, DockingRequest request)
        {
            if (!_perClientDockingQueue.TryGetValue(clientId, out var queue))
            {
                queue = new Queue<DockingRequest>();
                _perClientDockingQueue[clientId] = queue;
            }
            queue.Enqueue(request);
        }

        public void Tick(double serverNowMs)
        {
            // Requests go first, so a dock accepted this tick starts with elapsed 0. With a
            // DockingDuration_s of 0, it reaches Docked in the same tick.
            DrainRequests(serverNowMs);
            ProcessTimedTransitions(serverNowMs);
        }

        private void DrainRequests(double serverNowMs)
        {
            foreach (var queue in _perClientDockingQueue.Values)
            {
                while (queue.TryDequeue(out var req))
                {
                    // Requests for null or disabled entities are dropped without an error.
                    if (req.Entity == null || !req.Entity.isEnabled) continue;
                    switch (req.Kind)
                    {
                        case DockingRequestKind.Dock:
                            ProcessDockRequest(req.Entity, req.StationId, serverNowMs);
                            break;
                        case DockingRequestKind.Undock:
                            ProcessUndockRequest(req.Entity, serverNowMs);
                            break;
                    }
                }
            }
        }

        private void ProcessDockRequest(GameEntity entity, int stationId, double serverNowMs)
        {
            // With no config for the id, the restoration check is skipped and the proximity lookup
            // below decides.
            var stationConfig = FindStationConfig(stationId);
            if (stationConfig != null && stationConfig.IsRestorationPending)
            {
                _errorSink.SendClientError(
                    entity,
                    8,
                    "restoration_required",
                    "station_id=" + stationId + ";project_id=" + stationConfig.RestorationProjectId
                    + ";logical_object_id=" + stationConfig.RestorationLogicalObjectId);
                return;
            }

            // The dock check reads the server-side station proximity state of the
            // entity; no client-supplied position is involved.
            StationProximityState stationState;
            // Checks run in a fixed order and only the first failure is reported, each with
            // request kind 8.
            if (!entity.hasStationProximity
                || !entity.stationProximity.ByStationId.TryGetValue(stationId, out stationState))
            {
                _errorSink.SendClientError(entity, 8, "unknown_station",
                    "station_id=" + stationId);
                return;
            }
            if (!entity.hasLocationContext || entity.locationContext.State != LocationState.InFlight)
            {
                _errorSink.SendClientError(entity, 8, "invalid_state",
                    "state=" + (entity.hasLocationContext ? entity.locationContext.State.ToString() : "none"));
                return;
            }
            if (!stationState.InsideDockZone)
            {
                _errorSink.SendClientError(entity, 8, "not_in_dock_zone",
                    "station_id=" + stationId);
                return;
            }
            // A false ready signal is reported to the client as speed_too_high.
            if (!stationState.LastDockReadySignal)
            {
                _errorSink.SendClientError(entity, 8, "speed_too_high",
                    "station_id=" + stationId);
                return;
            }

            FreezeShip(entity);
            // Clear the post-(re)spawn protection on docking.
            if (entity.hasSpawnProtection) entity.RemoveSpawnProtection();
            if (!entity.hasDockingLock) entity.AddDockingLock();
            // EnteredStateAtMs = now starts the docking timer read by ProcessTimedTransitions.
            entity.ReplaceLocationContext(LocationState.Docking, stationId, serverNowMs, null);
            entity.MarkPlayerSessionDirty();
            _lifecycle.OnLocationStateChanged(entity, serverNowMs);
        }

        private void ProcessUndockRequest(GameEntity entity, double serverNowMs)
        {
            if (!entity.hasLocationContext || entity.locationContext.State != LocationState.Docked)
            {
                _errorSink.SendClientError(entity, 9, "not_docked",
                    "state=" + (entity.hasLocationContext ? entity.locationContext.State.ToString() : "none"));
                return;
            }
            // CanUndock sends its own error when it blocks.
            if (!_contracts.CanUndock(entity, serverNowMs))
            {
                return;
            }
            // Undocking keeps the station id because the timed step looks up that station's
            // config.
            entity.ReplaceLocationContext(LocationState.Undocking, entity.locationContext.StationIdOrZero, serverNowMs, null);
            entity.MarkPlayerSessionDirty();
            _lifecycle.OnLocationStateChanged(entity, serverNowMs);
        }

        private void ProcessTimedTransitions(double serverNowMs)
        {
            // Iterate a snapshot: removing the DockingLock below changes the
            // group's membership within this same frame.
            var entities = _context.GetEntities(LockedMatcher);
            foreach (var entity in entities)
            {
                var ctx = entity.locationContext;
                var stationConfig = FindStationConfig(ctx.StationIdOrZero);
                if (stationConfig == null)
                {
                    // A locked entity whose station is gone cannot finish its transition, so it is
                    // forced back to InFlight.
                    SafeAbortLockedState(entity, ctx.StationIdOrZero, serverNowMs);
                    continue;
                }

                double elapsedMs = serverNowMs - ctx.EnteredStateAtMs;

                switch (ctx.State)
                {
                    case LocationState.InFlight:
                        // Defensive no-op: DockingLock should never be present in InFlight.
                        break;

                    case LocationState.Docked:
                        // While docked, expired offers are refreshed each tick.
                        _lifecycle.RefreshExpiredOffers(entity, serverNowMs);
                        break;

                    case LocationState.Docking:
                        if (elapsedMs >= stationConfig.DockingDuration_s * 1000.0)
                        {
                            entity.ReplaceLocationContext(
                                LocationState.Docked, ctx.StationIdOrZero, serverNowMs, null);
                            // Runs after the state becomes Docked, so OnDocked's checks for the
                            // Docked state pass.
                            _contracts.OnDocked(entity, serverNowMs);
                            entity.MarkPlayerSessionDirty();
                            _lifecycle.OnLocationStateChanged(entity, serverNowMs);
                        }
                        break;

                    case LocationState.Undocking:
                        // CanUndock is re-evaluated each tick after the duration, and the ship
                        // stays in Undocking until it passes.
                        if (elapsedMs >= stationConfig.UndockingDuration_s * 1000.0
                            && _contracts.CanUndock(entity, serverNowMs))
                        {
                            // Position, velocity and momentum are set before the lock is removed
                            // and the state becomes InFlight.
                            var navigationTarget = RepositionOnUndockExit(entity, stationConfig);
                            ClearPilotInput(entity);

                            entity.RemoveDockingLock();
                            entity.ReplaceLocationContext(
                                LocationState.InFlight, 0, serverNowMs, navigationTarget);
                            entity.MarkPlayerSessionDirty();
                            _lifecycle.OnLocationStateChanged(entity, serverNowMs);
                        }
                        break;
                }
            }
        }

        private void SafeAbortLockedState(GameEntity entity, int stationId, double serverNowMs)
        {
            Console.WriteLine($"[DockingSystem] ERROR: station {stationId} not found for locked entity "
                              + $"{entity.creationIndex} (state={entity.locationContext.State}) — "
                              + "data corruption, safe-abort to InFlight.");
            ClearPilotInput(entity);
            entity.RemoveDockingLock();
            entity.ReplaceLocationContext(LocationState.InFlight, 0, serverNowMs, null);
            entity.MarkPlayerSessionDirty();
            _lifecycle.OnLocationStateChanged(entity, serverNowMs);
        }

        private static void FreezeShip(GameEntity entity)
        {
            entity.ReplaceVelocity(Math.Vector2.Zero, 0f);
            entity.ReplaceMomentum(Math.Vector2.Zero, 0f);
            ClearPilotInput(entity);
        }

        private static void ClearPilotInput(GameEntity entity)
        {
            if (entity.hasControlState)
                entity.ReplaceControlState(0f, 0f, 0f, 0f);
            if (entity.hasFlightAssist)
                entity.SetLastPilotInput(0f, 0f, 0f, 0f);
        }

        /// <summary>
        /// The wobble is a per-player offset in [-15, 15] degrees with 0.01-degree steps, which
        /// gives 3001 possible values.
        /// </summary>
        private const uint OffsetHashMultiplier = 2654435761u;
        private const float OffsetRangeDeg = 15.0f;
        private const float OffsetStepsPerDegree = 100.0f;
        private const uint OffsetSteps = (uint)(2.0f * OffsetRangeDeg * OffsetStepsPerDegree) + 1u; // 3001

        private NavigationTargetResolution RepositionOnUndockExit(GameEntity entity, StationConfigComponent station)
        {
            int playerId = entity.hasPlayerOwned ? entity.playerOwned.PlayerId : 0;
            // Example: playerId 1 hashes to 2654435761, and 2654435761 mod 3001 = 244, giving 2.44
            // - 15 = -12.56 degrees. playerId 0 gives -15 degrees.
            float wobble = ((uint)(playerId * unchecked((int)OffsetHashMultiplier)) % OffsetSteps)
                / OffsetStepsPerDegree - OffsetRangeDeg;
            float angleDeg = station.Rotation_deg + wobble;
            float angleRad = angleDeg * (float)System.Math.PI / 180.0f;
            // The angle is measured from +Y toward +X, so a station rotation of 0 exits along +Y.
            var dir = new ALRALOR.Shared.Math.Vector2(
                System.MathF.Sin(angleRad), System.MathF.Cos(angleRad));

            var exitPos = new ALRALOR.Shared.Math.Vector2(
                station.Position.X + dir.X * station.UndockExitDistance_m,
                station.Position.Y + dir.Y * station.UndockExitDistance_m);

            // Face along the exit direction, or towards the navigation target when
            // one resolves to a distinct, finite position.
            float heading = System.MathF.Atan2(dir.Y, dir.X);
            // Stays null unless the target is used for the heading, and only then does it go into
            // the InFlight location context.
            NavigationTargetResolution resolvedTarget = null;
            var target = _navigationTarget?.Invoke(entity);
            if (target != null)
            {
                double dx = (double)target.Position.X - exitPos.X;
                double dy = (double)target.Position.Y - exitPos.Y;
                // A target that is non-finite or sits exactly on the exit point is ignored, and
                // the exit heading is kept.
                if (double.IsFinite(dx) && double.IsFinite(dy) && (dx != 0d || dy != 0d))
                {
                    heading = (float)System.Math.Atan2(dy, dx);
                    resolvedTarget = target;
                }
            }

            entity.ReplaceTransform2D(exitPos, heading);

            var exitVel = new ALRALOR.Shared.Math.Vector2(
                dir.X * station.UndockExitSpeed_mps,
                dir.Y * station.UndockExitSpeed_mps);
            entity.ReplaceVelocity(exitVel, 0f);
            // Without a Mass component, momentum is set to zero while velocity still carries the
            // exit speed.
            float mass = entity.hasMass ? entity.mass.Mass_kg : 0f;
            entity.ReplaceMomentum(
                new ALRALOR.Shared.Math.Vector2(exitVel.X * mass, exitVel.Y * mass), 0f);
            return resolvedTarget;
        }

        private StationConfigComponent FindStationConfig(int stationId)
        {
            // A linear scan of station entities on each call, returning the first config whose Id
            // matches.
            var stations = _context.GetEntities(GameMatcher.StationConfig);
            foreach (var station in stations)
            {
                if (station.stationConfig.Id == stationId) return station.stationConfig;
            }
            return null;
        }
    }
}
