/*
 * Pushes entities back toward the origin when they move outward through a soft band just inside a
 * circular boundary. The band starts at Radius_m minus ActivationDistance_m. The return
 * acceleration grows with depth along a power curve, is capped at MaxReturnAccel_mps2, and applies
 * only while velocity points outward. Entities with mass and momentum get an impulse followed by
 * relativistic velocity recomputation; others get a plain velocity change.
 */
using System;
using Entitas;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.Math;

namespace ALRALOR.Shared.ECS.Systems
{
    public class RadialSoftWallReturnSystem : IExecuteSystem
    {
        private readonly GameContext _context;
        private readonly RadialSoftWallConfig _config;
        private readonly float _speedOfLight_mps;
        private readonly float _deltaTime;

        public RadialSoftWallReturnSystem(
            GameContext context,
            RadialSoftWallConfig config,
            float maxSpeedOverload_mps,
            float simulationTickSeconds)
        {
            if (context == null)
            {
                throw new ArgumentNullException(nameof(context));
            }

            if (config == null)
            {
                throw new ArgumentNullException(nameof(config), "RadialSoftWallConfig обязателен для BoundaryMode.RadialSoft");
            }
            if (config.Radius_m <= 0f)
            {
                throw new ArgumentOutOfRangeException(nameof(config), "RadialSoftWallConfig.Radius_m должен быть > 0.");
            }
            if (config.ActivationDistance_m <= 0f)
            {
                throw new ArgumentOutOfRangeException(nameof(config), "RadialSoftWallConfig.ActivationDistance_m должен быть > 0 (защита от деления на ноль).");
            }

            _context = context;
            _config = config;
            // The maxSpeedOverload_mps argument serves as the speed-of-light value when momentum
            // is converted back to velocity.
            _speedOfLight_mps = maxSpeedOverload_mps;
            _deltaTime = simulationTickSeconds;
        }

        public void Execute()
        {
            var matcher = Entitas.Matcher<GameEntity>.AllOf(
                Components.ComponentIds.Transform2D,
                Components.ComponentIds.Velocity)
                .NoneOf(Components.ComponentIds.IsDestructed,
                    Components.ComponentIds.RideTop);

            var entities = _context.GetEntities(matcher);

            float softZoneInner = _config.Radius_m - _config.ActivationDistance_m;

            foreach (var e in entities)
            {
                Vector2 pos = e.transform2D.Position;
                Vector2 vel = e.velocity.Linear;

                float dist = pos.Magnitude;
                float penetration = dist - softZoneInner;

                if (penetration <= 0f) continue;

                // Guards the division below; it matters when ActivationDistance_m exceeds
                // Radius_m, because the inner edge is then negative and even the origin counts as
                // penetrating.
                if (dist < 1e-6f) continue;
                Vector2 outward = pos / dist;
                if (Vector2.Dot(outward, vel) <= 0f) continue;

                // Depth is normalized to the band: with radius 10000 m and activation 1000 m, a
                // ship at 9500 m has t = 0.5, and with exponent 2 the acceleration is a quarter of
                // the maximum. Beyond the radius t exceeds 1, and for a positive exponent the cap
                // applies.
                float t = penetration / _config.ActivationDistance_m;
                float accel = _config.MaxReturnAccel_mps2 * MathF.Pow(t, _config.CurveExponent);
                if (accel > _config.MaxReturnAccel_mps2)
                {
                    accel = _config.MaxReturnAccel_mps2;
                }

                Vector2 inward = outward * -1f;

                if (e.hasMass && e.hasMomentum)
                {
                    float mass = e.mass.Mass_kg;
                    // The impulse m·a·dt along the inward direction is added to stored momentum
                    // before velocity is derived from it.
                    Vector2 addedMomentum = inward * (mass * accel * _deltaTime);
                    Vector2 newMomentum = e.momentum.Linear + addedMomentum;
                    Vector2 newVelocity = Physics.RelativisticMath.MomentumToVelocity(newMomentum, mass, _speedOfLight_mps);
                    e.ReplaceMomentum(newMomentum, e.momentum.Angular);
                    e.ReplaceVelocity(newVelocity, e.velocity.Angular);
                }
                else
                {
                    Vector2 deltaVelocity = inward * (accel * _deltaTime);
                    e.ReplaceVelocity(vel + deltaVelocity, e.velocity.Angular);
                }
            }
        }
    }
}
