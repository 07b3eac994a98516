/*
 * Sets up or refreshes a player's session state when a connection is accepted; the Initialize and
 * Execute hooks do nothing. A player without a wallet is treated as new. For it, wallet, cargo
 * hold, optional contract session restore, location, FTUE flag, pilot identity and per-station
 * zone state are built from an optional seed, and zone snapshot events are queued. A player that
 * already has a wallet is treated as reconnecting, and only its station zone state is recomputed.
 * Both paths end by marking the player session dirty.
 */
using System;
using System.Collections.Generic;
using Entitas;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.Math;
using ALRALOR.Shared.Personal;
using ALRALOR.Shared.Ships;

namespace ALRALOR.Shared.ECS.Systems
{
    public sealed class SessionLifecycleSystem : IInitializeSystem, IExecuteSystem
    {
        private readonly GameContext _context;
        /// <summary>
        /// This is optional. When it is absent or returns null, a new session starts with zero
        /// balances and in FTUE.
        /// </summary>
        private readonly Func<PlayerSessionSeed>? _seedProvider;

        public SessionLifecycleSystem(
            GameContext context,
            Func<PlayerSessionSeed>? seedProvider = null)
        {
            _context = context;
            _seedProvider = seedProvider;
        }

        // No-op: работа системы идёт через OnConnectionAccepted.
        public void Initialize() { }
        public void Execute() { }

        public void OnConnectionAccepted(
            GameEntity playerEntity,
            string pilotName,
            ShipConfig ship,
            double serverNowMs = 0)
        {
            // The wallet component is the marker that a session exists, so a reconnect never
            // re-adds wallet, cargo or identity.
            if (playerEntity.hasWallet)
            {
                // Reconnect: сессия уже есть, пересчитываются только зоны станций.
                if (playerEntity.hasStationProximity)
                {
                    RecomputeProximityOnReconnect(playerEntity, serverNowMs);
                }

                playerEntity.MarkPlayerSessionDirty(); // FtueStatus (after identity)
                return;
            }
            var seed = _seedProvider?.Invoke();
            // Without a seed the wallet holds 0 credits, a 0 reserved deposit and 0 completed
            // contracts.
            playerEntity.AddWallet(
                seed?.CreditsBalance ?? 0,
                seed?.CreditsReservedDeposit ?? 0,
                seed?.ContractsCompletedTotal ?? 0);

            // The hold starts with an empty contents map and capacity taken from the ship hull.
            playerEntity.AddCargoHold(new CargoBay
            {
                CapacityScu = ship.Hull.BayCapacityScu,
                Contents = new System.Collections.Generic.Dictionary<string, float>()
            });

            // Restore контрактной сессии игрока ДО LocationContext.
            if (seed?.ContractSession is { } cs)
                ContractSessionRestore.Restore(cs, playerEntity, serverNowMs);

            playerEntity.AddLocationContext(
                LocationState.InFlight,
                0,
                serverNowMs);

            // FtueCompleted берётся из seed; без seed → FTUE.
            if (seed?.FtueCompleted != true)
                playerEntity.AddIsInFtue();

            // Each new session gets a fresh Guid, so the identity id differs between sessions even
            // for the same pilot name; a reconnect keeps the existing one.
            playerEntity.AddPilotIdentity(pilotName, Guid.NewGuid());
            // LastDock is a clone from the seed's contract session, or null when the seed, the
            // session or its LastDock is missing.
            playerEntity.pilotIdentity.LastDock = seed?.ContractSession?.LastDock?.Clone();

            // An entity without a transform is measured from the origin.
            var currentPos = playerEntity.hasTransform2D
                ? playerEntity.transform2D.Position
                : Vector2.Zero;

            // Начальное состояние зон — по геометрии на момент accept.
            var initialByStationId = new System.Collections.Generic.Dictionary<int, StationProximityState>();
            foreach (var st in _context.GetEntities(GameMatcher.StationConfig))
            {
                var cfg = st.stationConfig;
                float dx = currentPos.X - cfg.Position.X;
                float dy = currentPos.Y - cfg.Position.Y;
                // Squared distances are compared with squared radii, so no square root is needed.
                // Example: with the station at (0,0) and the player at (30,40), distSq = 2500. A
                // welcome radius of 60 (3600) counts as inside, and a dock radius of 40 (1600) as
                // outside. Boundaries are inclusive.
                float distSq = dx * dx + dy * dy;
                bool welcomeEnabled = cfg.WelcomeZoneRadius_m > 0f;
                bool communicationEnabled = cfg.CommunicationZoneRadius_m > 0f;
                // A radius of 0 switches its zone off, and a station still pending restoration
                // never reports a dock zone.
                bool dockable = !cfg.IsRestorationPending && cfg.DockRadius_m > 0f;

                // Indexer assignment means that if two stations share an Id, the later one
                // overwrites the earlier.
                initialByStationId[cfg.Id] = new StationProximityState
                {
                    InsideWelcomeZone = welcomeEnabled
                        && distSq <= cfg.WelcomeZoneRadius_m * cfg.WelcomeZoneRadius_m,
                    InsideCommunicationZone = communicationEnabled
                        && distSq <= cfg.CommunicationZoneRadius_m * cfg.CommunicationZoneRadius_m,
                    InsideDockZone = dockable
                        && distSq <= cfg.DockRadius_m * cfg.DockRadius_m,
                    LastDockReadySignal = false,
                };
            }

            playerEntity.AddStationProximity(initialByStationId);
            // Any events already in the new component's list are dropped, so the queue holds only
            // this accept's snapshots.
            playerEntity.stationProximity.PendingEvents.Clear();
            var eventsList = playerEntity.stationProximity.PendingEvents;
            foreach (var kv in initialByStationId)
            {
                var rec = kv.Value;
                // On first accept a snapshot is queued only where the player is inside at least
                // one zone; on reconnect every known station gets one.
                if (rec.InsideWelcomeZone || rec.InsideCommunicationZone || rec.InsideDockZone)
                {
                    eventsList.Add(new StationProximityEvent
                    {
                        StationId = kv.Key,
                        EventType = StationProximityEventType.StateSnapshot,
                        Zone = StationProximityZone.None,
                        ServerTimeMs = serverNowMs,
                        SnapshotInsideWelcome = rec.InsideWelcomeZone,
                        SnapshotInsideCommunication = rec.InsideCommunicationZone,
                        SnapshotInsideDock = rec.InsideDockZone,
                    });
                }
            }

            playerEntity.MarkPlayerSessionDirty(); // FtueStatus (after identity)
        }

        /// <summary>
        /// Reconnect: состояние зон пересчитывается по текущей позиции, и для каждой
        /// известной станции выдаётся один StateSnapshot с финальным состоянием всех
        /// трёх зон. DockReady сбрасывается в <c>false</c> (нет live-события готовности).
        /// </summary>
        private void RecomputeProximityOnReconnect(GameEntity playerEntity, double serverNowMs)
        {
            var currentPos = playerEntity.hasTransform2D
                ? playerEntity.transform2D.Position
                : Vector2.Zero;

            var existing = playerEntity.stationProximity;
            // Clearing first leaves only the fresh snapshots in the queue after a reconnect.
            existing.PendingEvents.Clear();

            foreach (var st in _context.GetEntities(GameMatcher.StationConfig))
            {
                var cfg = st.stationConfig;
                // Only stations already present in ByStationId are refreshed. A station entity
                // added after the first accept gets no record or event, and records for stations
                // no longer in the context are left as they were.
                if (!existing.ByStationId.TryGetValue(cfg.Id, out var rec))
                    continue;

                float dx = currentPos.X - cfg.Position.X;
                float dy = currentPos.Y - cfg.Position.Y;
                float distSq = dx * dx + dy * dy;

                // Uses the same inclusive squared-distance tests as the first accept, including
                // the rule that a pending station has no dock zone.
                rec.InsideWelcomeZone = cfg.WelcomeZoneRadius_m > 0f
                    && distSq <= cfg.WelcomeZoneRadius_m * cfg.WelcomeZoneRadius_m;
                rec.InsideCommunicationZone = cfg.CommunicationZoneRadius_m > 0f
                    && distSq <= cfg.CommunicationZoneRadius_m * cfg.CommunicationZoneRadius_m;
                rec.InsideDockZone = !cfg.IsRestorationPending
                    && cfg.DockRadius_m > 0f
                    && distSq <= cfg.DockRadius_m * cfg.DockRadius_m;
                rec.LastDockReadySignal = false;

                existing.PendingEvents.Add(MakeSnapshotEvent(cfg.Id, rec, serverNowMs));
            }
        }

        private static StationProximityEvent MakeSnapshotEvent(
            int stationId, StationProximityState rec, double serverNowMs)
        {
            return new StationProximityEvent
            {
                StationId = stationId,
                EventType = StationProximityEventType.StateSnapshot,
                Zone = StationProximityZone.None,
                ServerTimeMs = serverNowMs,
                SnapshotInsideWelcome = rec.InsideWelcomeZone,
                SnapshotInsideCommunication = rec.InsideCommunicationZone,
                SnapshotInsideDock = rec.InsideDockZone,
            };
        }
    }
}
