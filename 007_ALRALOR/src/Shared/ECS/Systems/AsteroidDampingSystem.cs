/*
 * Slows each asteroid that has Velocity, Transform2D and Mass, moves and turns it over one fixed
 * tick, and writes back transform, velocity and, when present, momentum. Both constructors reduce
 * their inputs to the same fields, and the speed threshold is squared once so the per-entity check
 * needs no square root. Each Execute call advances one tick of the deltaTime fixed at
 * construction.
 */
using Entitas;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.Math;

namespace ALRALOR.Shared.ECS.Systems
{
    /// <summary>
    /// Applies subtle damping to asteroid linear and angular motion.
    /// Processes all asteroid entities with Velocity, Transform2D, and Mass components.
    ///
    /// Damping model per tick (dt seconds):
    ///   velocity *= (1 - LinearDamping * dt)
    ///   angular *= (1 - AngularDamping * dt)
    ///
    /// Velocity threshold rule:
    ///   if (velocity.sqrMagnitude &lt; MinVelocityThreshold^2)
    ///       velocity = 0
    ///
    /// Asteroids keep existing Velocity, Transform2D, and Mass components.
    /// Mutation goes through entity Replace* helpers, not raw field writes.
    /// </summary>
    public class AsteroidDampingSystem : IExecuteSystem
    {
        private readonly GameContext _context;
        /// <summary>
        /// Seconds per Execute call, fixed at construction; Execute assumes every call covers
        /// exactly this much time.
        /// </summary>
        private readonly float _deltaTime;

        // Damping parameters.
        private readonly float _linearDamping;
        private readonly float _angularDamping;
        /// <summary>
        /// Stored squared so it can be compared directly with X*X + Y*Y; a threshold of 0.05 m/s is
        /// stored as 0.0025.
        /// </summary>
        private readonly float _minVelocityThresholdSq;
        /// <summary>
        /// Unlike the linear threshold, it is kept unsquared and compared with the absolute angular
        /// speed.
        /// </summary>
        private readonly float _minAngularThreshold;

        /// <summary>
        /// Construct with AsteroidFieldConfig.
        /// Damping parameters are read from AsteroidFieldConfig.
        /// </summary>
        public AsteroidDampingSystem(
            GameContext context,
            float deltaTime,
            AsteroidFieldConfig config)
        {
            _context = context;
            _deltaTime = deltaTime;
            _linearDamping = config.LinearDamping;
            _angularDamping = config.AngularDamping;
            _minVelocityThresholdSq = config.MinVelocityThreshold_mps *
                                      config.MinVelocityThreshold_mps;
            _minAngularThreshold = config.MinAngularThreshold_radps;
        }

        /// <summary>
        /// Construct with explicit damping parameters
        /// (for tests / direct control).
        /// </summary>
        public AsteroidDampingSystem(
            GameContext context,
            float deltaTime,
            float linearDamping,
            float angularDamping,
            float minVelocityThreshold_mps,
            float minAngularThreshold_radps)
        {
            _context = context;
            _deltaTime = deltaTime;
            _linearDamping = linearDamping;
            _angularDamping = angularDamping;
            _minVelocityThresholdSq = minVelocityThreshold_mps * minVelocityThreshold_mps;
            _minAngularThreshold = minAngularThreshold_radps;
        }

        public void Execute()
        {
            // The query runs every tick, and an entity missing any one of the four components is
            // not processed.
            var asteroids = _context.GetEntities(
                GameMatcher.AllOf(
                    GameMatcher.Asteroid,
                    GameMatcher.Velocity,
                    GameMatcher.Transform2D,
                    GameMatcher.Mass));

            foreach (var asteroid in asteroids)
            {
                // Everything is copied into locals so that all damping and clamping is complete
                // before any component is replaced.
                var linear = asteroid.velocity.Linear;
                var angular = asteroid.velocity.Angular;
                var position = asteroid.transform2D.Position;
                var rotation = asteroid.transform2D.Rotation;

                bool velocityChanged = false;

                // --- Linear damping ---
                if (_linearDamping > 0f)
                {
                    // With LinearDamping 0.5 and dt 0.02 the factor is 0.99; the factor stays in
                    // [0, 1] only while damping times dt is at most 1.
                    float dampingFactor = 1f - _linearDamping * _deltaTime;
                    linear *= dampingFactor;
                    velocityChanged = true;
                }

                // --- Velocity threshold ---
                float sqrSpeed = linear.X * linear.X +
                                 linear.Y * linear.Y;
                // The sqrSpeed > 0 test stops an asteroid that is already still from being flagged
                // as changed by this step; (0.03, 0.03) gives 0.0018, below 0.0025, and becomes
                // zero.
                if (_minVelocityThresholdSq > 0f && sqrSpeed < _minVelocityThresholdSq && sqrSpeed > 0f)
                {
                    linear = Vector2.Zero;
                    velocityChanged = true;
                }

                // --- Angular damping ---
                if (_angularDamping > 0f)
                {
                    float dampingFactor = 1f - _angularDamping * _deltaTime;
                    // Angular speed is scaled the same way as linear speed, with its own damping
                    // constant.
                    angular *= dampingFactor;
                    velocityChanged = true;
                }

                // --- Angular threshold ---
                if (_minAngularThreshold > 0f &&
                    System.MathF.Abs(angular) < _minAngularThreshold &&
                    angular != 0f)
                {
                    // An angular speed whose magnitude is below the threshold snaps to zero, but
                    // only if it was not already zero.
                    angular = 0f;
                    velocityChanged = true;
                }

                // This test reads the component's values from before this tick's damping, so an
                // asteroid snapped to zero this tick still gets one transform write, while one
                // already at rest gets none.
                if (asteroid.velocity.Linear.SqrMagnitude > 0f || System.MathF.Abs(asteroid.velocity.Angular) > 0f)
                {
                    // Position and rotation advance with the damped, clamped velocity, not the
                    // velocity read at the start of the tick.
                    position += linear * _deltaTime;
                    rotation += angular * _deltaTime;
                    // Rotation is normalized after every step so it cannot keep growing as the
                    // asteroid spins.
                    rotation = HermiteSpline.NormalizeAngleRad(rotation);
                    asteroid.ReplaceTransform2D(position, rotation);
                }

                // velocityChanged is true whenever either damping constant is positive, so with
                // damping on, Velocity is replaced every tick even for an asteroid at rest.
                if (velocityChanged)
                {
                    asteroid.ReplaceVelocity(linear, angular);

                    // Keep momentum coherent if present.
                    if (asteroid.hasMomentum)
                    {
                        // Momentum is rebuilt as velocity times mass and angular speed times
                        // inertia; for example, linear (2, 0) with 1000 kg gives (2000, 0).
                        float mass = asteroid.mass.Mass_kg;
                        float inertia = asteroid.mass.Inertia_kgm2;
                        asteroid.ReplaceMomentum(
                            linear * mass,
                            angular * inertia);
                    }
                }
            }
        }
    }
}
