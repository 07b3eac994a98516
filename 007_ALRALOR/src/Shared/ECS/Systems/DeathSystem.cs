using Entitas;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.Config;
using System;
using ALRALOR.Shared.Math;

namespace ALRALOR.Shared.ECS.Systems
{
    /// <summary>
    /// Respawns player-present ships at zero or negative health inside a random disc around the
    /// origin. The ship is healed in place rather than destroyed.
    /// </summary>
    public class DeathSystem : IExecuteSystem
    {
        private readonly GameContext _context;
        private readonly Random _rnd = new Random();
        private readonly LocationConfig _config;

        public DeathSystem(GameContext context, LocationConfig config = null)
        {
            _context = context;
            _config = config ?? new LocationConfig();
        }

        public void Execute()
        {
            // Respawn player ships whose health has run out.
            var ships = _context.GetEntities(Matcher<GameEntity>.AllOf(GameMatcher.Ship, GameMatcher.Health, GameMatcher.PlayerPresence)
                                                         .NoneOf(GameMatcher.Destroyed));
            foreach (var ship in ships)
            {
                if (ship.health.Current_HP <= 0f)
                {
                    RespawnShip(ship);
                }
            }
        }

        private void RespawnShip(GameEntity ship)
        {
            Console.WriteLine($"[DeathSystem] Ship {ship.creationIndex} died. Respawning.");
            
            // A player who dies while docked/in transition never receives an
            // OnUndocked, and every dock request requires state == InFlight
            // (DockingSystem guard) — the ship would soft-lock at its
            // pre-respawn station for the rest of the session. Returning to
            // flight at the respawn point is the only consistent outcome of
            // dying, so any non-flight state is reset before the respawn pose is
            // applied.
            if (ship.hasDockingLock)
            {
                ship.RemoveDockingLock();
                // Keeps the time the ship entered its previous state rather than a fresh time,
                // because this system has no clock of its own.
                double respawnTime = ship.hasLocationContext
                    ? ship.locationContext.EnteredStateAtMs
                    : 0d;
                ship.ReplaceLocationContext(LocationState.InFlight, 0, respawnTime, null);
                // Remove an offer view that was sent for the ship's pre-death station.
                if (ship.hasAvailableContracts)
                {
                    ship.RemoveAvailableContracts();
                }
                ship.MarkPlayerSessionDirty();
            }

            // 1. Heal
            ship.ReplaceHealth(ship.health.Max_HP, ship.health.Max_HP);

            // 2. Random Position
            double angle = _rnd.NextDouble() * System.Math.PI * 2;
            double zoneRadius = _config.SpawnZoneRadius_m > 0 
                ? (double)_config.SpawnZoneRadius_m 
                : 500.0;
            double distance = _rnd.NextDouble() * zoneRadius;

            float x = (float)(System.Math.Cos(angle) * distance);
            float y = (float)(System.Math.Sin(angle) * distance);

            ship.ReplaceTransform2D(new Vector2(x, y), 0f);
            // Velocity, momentum and input are all zeroed so the ship does not carry its pre-death
            // motion into the respawn.
            ship.ReplaceVelocity(Vector2.Zero, 0f);
            ship.ReplaceMomentum(Vector2.Zero, 0f);
            if (ship.hasControlState) ship.ReplaceControlState(0f, 0f, 0f, 0f);
            ship.SetLastPilotInput(0f, 0f, 0f, 0f);
            
            // 3. Clear stun
            if (ship.hasCollisionStun)
            {
                ship.RemoveCollisionStun();
            }
        }
    }
}
