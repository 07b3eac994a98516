/*
 * Tracks, per player and per station, whether the player is inside the welcome, communication and
 * dock zones, and queues an event on each change into StationProximity.PendingEvents for
 * StationProximityEmissionSystem to send. Execute measures the straight-line distance from each
 * eligible player to each station already present in that player's ByStationId map. It then runs
 * ProcessHysteresisZone for the two outer zones and ProcessDock for docking. Zone flags and the
 * last dock-ready signal live on the per-station state, so events fire on transitions rather than
 * every tick.
 */
using System;
using Entitas;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.Math;

namespace ALRALOR.Shared.ECS.Systems
{
    /// <summary>
    /// Per-player vs per-station radius evaluation with hysteresis. Events
    /// are buffered into per-player StationProximity.PendingEvents (drained
    /// by StationProximityEmissionSystem).
    /// </summary>
    public sealed class StationProximitySystem : IExecuteSystem
    {
        /// <summary>
        /// Only player-owned entities with a position and velocity, and not projectile, expired or
        /// dead, are evaluated.
        /// </summary>
        private static readonly IMatcher<GameEntity> PlayerMatcher =
            Matcher<GameEntity>.AllOf(GameMatcher.PlayerOwned, GameMatcher.Transform2D, GameMatcher.Velocity)
                                .NoneOf(GameMatcher.Projectile, GameMatcher.Expired, GameMatcher.Dead);

        private readonly GameContext _context;

        public StationProximitySystem(GameContext context)
        {
            _context = context;
        }

        public void Execute()
        {
            var stations = _context.GetEntities(GameMatcher.StationConfig);
            if (stations.Length == 0) return;

            var players = _context.GetEntities(PlayerMatcher);
            foreach (var player in players)
            {
                // Stations missing from ByStationId are never evaluated for this player; entries
                // are not created here.
                if (!player.hasStationProximity) continue;

                var prox = player.stationProximity;
                var pos = player.transform2D.Position;
                // Only the speed magnitude is used, and only for the dock threshold.
                float speed = player.velocity.Linear.Magnitude;
                // Players in FTUE still change welcome-zone state, but their approach event is
                // dropped when the station also sets SuppressWelcomeDuringFtue.
                bool suppressWelcomeByFtue = player.hasIsInFtue;

                foreach (var station in stations)
                {
                    var cfg = station.stationConfig;
                    if (!prox.ByStationId.TryGetValue(cfg.Id, out var s))
                        continue;

                    // Plain Euclidean distance, with no toroidal wrapping.
                    float dx = pos.X - cfg.Position.X;
                    float dy = pos.Y - cfg.Position.Y;
                    float mag = MathF.Sqrt(dx * dx + dy * dy);

                    ProcessHysteresisZone(prox, ref s.InsideWelcomeZone, mag, cfg.WelcomeZoneRadius_m,
                        cfg.LeaveHysteresisFactor, cfg.Id,
                        StationProximityEventType.WelcomeApproach,
                        StationProximityZone.Welcome,
                        suppressWelcomeByFtue && cfg.SuppressWelcomeDuringFtue);
                    ProcessHysteresisZone(prox, ref s.InsideCommunicationZone, mag, cfg.CommunicationZoneRadius_m,
                        cfg.LeaveHysteresisFactor, cfg.Id,
                        StationProximityEventType.CommunicationApproach,
                        StationProximityZone.Communication,
                        false);

                    ProcessDock(prox, s, cfg, mag, speed);
                }
            }
        }

        /// <summary>
        /// Entry is at distance &lt;= radius and exit only beyond radius * hysteresisFactor, so a
        /// player hovering at the edge does not flap. Example: radius 500 and factor 1.2 give entry
        /// at 500 or less and exit above 600, and between the two the flag holds. A radius of 0
        /// blocks entry.
        /// </summary>
        private static void ProcessHysteresisZone(
            StationProximityComponent prox,
            ref bool inside,
            float distance,
            float radius,
            float hysteresisFactor,
            int stationId,
            StationProximityEventType approachType,
            StationProximityZone leaveZone,
            bool suppressApproach)
        {
            if (!inside && radius > 0f && distance <= radius)
            {
                inside = true;
                // Suppression drops only the approach event; the flag is still set, so a leave
                // event is still queued later.
                if (!suppressApproach)
                {
                    prox.PendingEvents.Add(MakeEvent(stationId, approachType));
                }
            }
            else if (inside && distance > radius * hysteresisFactor)
            {
                inside = false;
                prox.PendingEvents.Add(MakeLeave(stationId, leaveZone));
            }
        }

        private static void ProcessDock(
            StationProximityComponent prox,
            StationProximityState s,
            StationConfigComponent cfg,
            float distance,
            float speed)
        {
            // While restoration is pending both dock flags are cleared, and one
            // restoration_required event is queued only if either flag was set, so repeat ticks
            // stay silent.
            if (cfg.IsRestorationPending)
            {
                if (s.InsideDockZone || s.LastDockReadySignal)
                {
                    s.InsideDockZone = false;
                    s.LastDockReadySignal = false;
                    prox.PendingEvents.Add(MakeDockNotReady(cfg.Id, "restoration_required"));
                }
                return;
            }

            bool entered = false;
            // The dock zone has no hysteresis: it is left as soon as the distance exceeds
            // DockRadius_m.
            if (!s.InsideDockZone && cfg.DockRadius_m > 0f && distance <= cfg.DockRadius_m)
            {
                s.InsideDockZone = true;
                entered = true;
            }
            else if (s.InsideDockZone && distance > cfg.DockRadius_m)
            {
                s.InsideDockZone = false;
                s.LastDockReadySignal = false;
                prox.PendingEvents.Add(MakeDockNotReady(cfg.Id, "not_in_dock_zone"));
                // Returns early so no speed-based event follows the leave event in the same tick.
                return;
            }

            // Ready needs the player inside the zone and at or under the speed threshold; the
            // branches below fire only when this value changes, plus once on entry while too fast.
            bool speedOk = s.InsideDockZone && speed <= cfg.DockSpeedThreshold_mps;
            if (!s.LastDockReadySignal && speedOk)
            {
                s.LastDockReadySignal = true;
                prox.PendingEvents.Add(MakeEvent(cfg.Id, StationProximityEventType.DockReady));
            }
            else if (s.LastDockReadySignal && !speedOk)
            {
                s.LastDockReadySignal = false;
                prox.PendingEvents.Add(MakeDockNotReady(cfg.Id, "speed_too_high"));
            }
            else if (entered && !speedOk)
            {
                // Entered dock zone but already moving too fast — emit explanatory not-ready so client does not false-positive on approach.
                prox.PendingEvents.Add(MakeDockNotReady(cfg.Id, "speed_too_high"));
            }
        }

        /// <summary>
        /// Approach and dock-ready events carry Zone None. ServerTimeMs is not set here; the
        /// emission system fills it when it is 0.
        /// </summary>
        private static StationProximityEvent MakeEvent(int stationId, StationProximityEventType type)
            => new StationProximityEvent
            {
                StationId = stationId,
                EventType = type,
                Zone = StationProximityZone.None,
            };

        /// <summary>
        /// Reason is one of restoration_required, not_in_dock_zone or speed_too_high, as passed by
        /// ProcessDock.
        /// </summary>
        private static StationProximityEvent MakeDockNotReady(int stationId, string reason)
            => new StationProximityEvent
            {
                StationId = stationId,
                EventType = StationProximityEventType.DockNotReady,
                Zone = StationProximityZone.None,
                Reason = reason,
            };

        /// <summary>
        /// Only leave events name a zone, Welcome or Communication.
        /// </summary>
        private static StationProximityEvent MakeLeave(int stationId, StationProximityZone zone)
            => new StationProximityEvent
            {
                StationId = stationId,
                EventType = StationProximityEventType.StationLeave,
                Zone = zone,
            };
    }
}
