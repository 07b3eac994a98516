using System;
using Entitas;
using ALRALOR.Shared;
using ALRALOR.Shared.Configs;
using ALRALOR.Shared.Math;
using ALRALOR.Shared.Paint;
using ALRALOR.Shared.Physics;

namespace ALRALOR.Shared.ECS.Systems
{
    /// <summary>
    /// Detects and responds to collisions between ships and asteroids.
    /// Ships take damage on collision with asteroids.
    /// All collision responses use special relativity to prevent faster-than-light movement.
    /// Handles toroidal world wrap-around when enabled.
    /// </summary>
    public class CollisionSystem : IExecuteSystem
    {
        private const float DefaultWorldSize = 0f; // No world boundary by default
        private const bool DefaultToroidalMode = false;
        private const float MinDistanceThreshold = 0.0001f;
        private const float MinClosingSpeed = 0f; // Minimum closing speed to handle (allow very slow approaches)
        private const float SeparationSlop = 0.05f; // Extra separation to prevent immediate re-collision (5%)
        private const float DefaultGridCellSize = 100f; // Default spatial grid cell size in meters (should match largest asteroid radius * 2)
        private const float DamagePerJoule = 0.00001f; // Damage per joule of collision kinetic energy
        private const float DefaultDeltaTime = 1.0f / 30f; // Fallback tick duration (30 ticks per second)

        private readonly GameContext _context;
        // Restitution coefficients for ship contacts and asteroid-asteroid contacts.
        private readonly float _coefficientOfRestitution = 0.5f;
        private readonly float _asteroidRestitution = 0.8f;
        private readonly float _halfWidth;
        private readonly float _halfHeight;
        private readonly bool _useToroidal;
        private readonly float _gridCellSize;
        private readonly bool _godMode;
        private readonly float _errMinEnergy;
        private readonly float _errCapEnergy;
        private readonly float _errMinTime;
        private readonly float _errMaxTime;
        private readonly float _deltaTime;
        private readonly float _speedOfLight_mps = 5000f;
        private readonly ILivingPaintContactSink? _livingPaintContactSink;
        private readonly object? _livingPaintAuthorityScope;
        private readonly LivingPaintContactEpisodeTracker _livingPaintContactEpisodes = new();

        // Grid dimensions calculated from world size and cell size
        private readonly int _gridCellsX;
        private readonly int _gridCellsY;

        // Maximum number of resolution passes per tick.
        private const int MaxCollisionIterations = 3;

        // Reusable spatial grid for neighbor lookups (cleared each frame)
        private readonly System.Collections.Generic.Dictionary<(int x, int y), System.Collections.Generic.List<GameEntity>> _spatialGrid = new();

        /// <summary>
        /// Creates a system without world bounds; asteroids use the ship restitution.
        /// </summary>
        public CollisionSystem(GameContext context, float coefficientOfRestitution = 0.5f)
            : this(context, coefficientOfRestitution, coefficientOfRestitution, DefaultWorldSize, DefaultWorldSize, DefaultToroidalMode, DefaultGridCellSize, DefaultDeltaTime)
        {
        }

        /// <summary>
        /// Creates a system with world bounds; asteroids use the ship restitution.
        /// </summary>
        public CollisionSystem(GameContext context, float coefficientOfRestitution, float worldWidth, float worldHeight, bool useToroidal)
            : this(context, coefficientOfRestitution, coefficientOfRestitution, worldWidth, worldHeight, useToroidal, DefaultGridCellSize, DefaultDeltaTime)
        {
        }

        /// <summary>
        /// Creates a system with world bounds and separate asteroid restitution.
        /// </summary>
        public CollisionSystem(GameContext context, float coefficientOfRestitution, float asteroidRestitution, float worldWidth, float worldHeight, bool useToroidal)
            : this(context, coefficientOfRestitution, asteroidRestitution, worldWidth, worldHeight, useToroidal, DefaultGridCellSize, DefaultDeltaTime)
        {
        }

        /// <summary>
        /// Creates a system with an explicit grid cell size, using the default tick duration
        /// and forwarding every other value verbatim to the primary constructor.
        /// </summary>
        public CollisionSystem(GameContext context, float coefficientOfRestitution, float asteroidRestitution, float worldWidth, float worldHeight, bool useToroidal, float gridCellSize)
            : this(context, coefficientOfRestitution, asteroidRestitution, worldWidth, worldHeight, useToroidal, gridCellSize, DefaultDeltaTime)
        {
        }

        /// <summary>
        /// Primary constructor. A non-positive <paramref name="deltaTime"/> falls back to the default
        /// tick duration. Relativistic and stun tuning are optional parameters so a supplied profile
        /// can shape collisions without changing the default behavior.
        /// </summary>
        public CollisionSystem(GameContext context, float coefficientOfRestitution, float asteroidRestitution, float worldWidth, float worldHeight, bool useToroidal, float gridCellSize, float deltaTime, bool godMode = false, float errMinEnergy = 5000f, float errCapEnergy = 500000f, float errMinTime = 0.5f, float errMaxTime = 2.0f, float speedOfLight_mps = 5000f, ILivingPaintContactSink? contactSink = null, object? livingPaintAuthorityScope = null)
        {
            _context = context;
            _coefficientOfRestitution = coefficientOfRestitution;
            _asteroidRestitution = asteroidRestitution;
            // A zero world size gives zero half extents, which are only used when toroidal mode is
            // on.
            _halfWidth = worldWidth / 2f;
            _halfHeight = worldHeight / 2f;
            _useToroidal = useToroidal;
            // A non-positive cell size would break the Floor division, so the default is used
            // instead.
            _gridCellSize = gridCellSize > 0 ? gridCellSize : DefaultGridCellSize;
            // Swept tests scale velocity by this value, so it must be positive.
            _deltaTime = deltaTime > 0 ? deltaTime : DefaultDeltaTime;
            _godMode = godMode;
            _errMinEnergy = errMinEnergy;
            _errCapEnergy = errCapEnergy;
            _errMinTime = errMinTime;
            _errMaxTime = errMaxTime;
            // A positive c is required for the β and γ maths. Non-positive input falls back to
            // 5000 m/s.
            _speedOfLight_mps = speedOfLight_mps > 0f ? speedOfLight_mps : 5000f;
            _livingPaintContactSink = contactSink;
            _livingPaintAuthorityScope = livingPaintAuthorityScope;

            // Calculate grid dimensions from world size and cell size (ceil to ensure world fits)
            _gridCellsX = (int)System.MathF.Ceiling(worldWidth / _gridCellSize);
            _gridCellsY = (int)System.MathF.Ceiling(worldHeight / _gridCellSize);
        }

        /// <summary>
        /// Returns the spatial grid key for a cell, wrapping the indices into the grid
        /// when toroidal mode is enabled.
        /// </summary>
        private (int x, int y) GetWrappedCellKey(int cellX, int cellY)
        {
            if (_useToroidal)
            {
                // Wrap into [0, gridCellsX) x [0, gridCellsY); an axis without grid cells
                // is returned unwrapped to avoid a division by zero.
                cellX = _gridCellsX > 0 ? ((cellX % _gridCellsX) + _gridCellsX) % _gridCellsX : cellX;
                cellY = _gridCellsY > 0 ? ((cellY % _gridCellsY) + _gridCellsY) % _gridCellsY : cellY;
            }
            return (cellX, cellY);
        }

        public void Execute()
        {
            // BeginTick and EndTick bracket every contact seen this tick for the paint tracker.
            _livingPaintContactEpisodes.BeginTick();
            // Query ships that can collide; docked ships are excluded.
            var ships = _context.GetEntities(GameMatcher
                .AllOf(GameMatcher.Ship, GameMatcher.Transform2D, GameMatcher.Velocity,
                       GameMatcher.Mass, GameMatcher.ShipConfig)
                .NoneOf(GameMatcher.Docked));

            // Query asteroids separately for asteroid-asteroid collisions
            var asteroids = _context.GetEntities(GameMatcher.AllOf(
                GameMatcher.Transform2D, GameMatcher.Velocity, GameMatcher.Mass,
                GameMatcher.Asteroid, GameMatcher.Health));

            // Process collision resolution iteratively to handle chain collisions
            // This stabilizes cases involving 3+ overlapping objects
            for (int iteration = 0; iteration < MaxCollisionIterations; iteration++)
            {
                // Build spatial grid for asteroids (rebuild each iteration to account for movement)
                BuildAsteroidSpatialGrid(asteroids);
                
                int resolvedThisIteration = 0;

                // Process ship-to-ship and ship-to-asteroid collisions.
                // Destroyed ships and ships with spawn protection take part on neither side.
                for (int i = 0; i < ships.Length; i++)
                {
                    var shipA = ships[i];
                    // Destroyed or spawn-protected ships are skipped as A here and as B below, so
                    // they touch nothing.
                    if (shipA.health.Current_HP <= 0 || shipA.hasSpawnProtection)
                        continue;

                    var posA = shipA.transform2D.Position;
                    var radiusA = shipA.shipConfig.Config.Geometry.CollisionRadius_m;

                    for (int j = i + 1; j < ships.Length; j++)
                    {
                        var shipB = ships[j];
                        if (shipB.health.Current_HP <= 0 || shipB.hasSpawnProtection)
                            continue;

                        var posB = shipB.transform2D.Position;
                        var radiusB = shipB.shipConfig.Config.Geometry.CollisionRadius_m;
                        var minDistance = radiusA + radiusB;
                        
                        // Extract velocities for swept collision detection
                        var velA = shipA.velocity.Linear;
                        var velB = shipB.velocity.Linear;

                        // Try swept collision detection first (for fast-moving objects)
                        if (CheckSweptCollision(posA, posB, velA, velB, radiusA, radiusB, 
                                                out var sweptTime, out var sweptDelta, out var sweptDistance))
                        {
                            ResolveCollisionWithDamage(shipA, shipB, sweptDelta, sweptDistance, minDistance, _coefficientOfRestitution);
                            resolvedThisIteration++;
                        }
                        else
                        {
                            // Fall back to discrete collision detection (for slow objects)
                            if (CheckCollision(posA, posB, minDistance, out var discreteDelta, out var discreteDistance))
                            {
                                ResolveCollisionWithDamage(shipA, shipB, discreteDelta, discreteDistance, minDistance, _coefficientOfRestitution);
                                resolvedThisIteration++;
                            }
                        }
                    }

                    // Check only nearby asteroids using spatial grid
                    resolvedThisIteration += ProcessShipAsteroidCollisionsFromGrid(shipA, posA, radiusA);
                }

                // Process asteroid-asteroid collisions using spatial grid
                // Optimization: Process pairs within same cell first (most common), then neighboring cells
                // Track processed pairs to avoid double-processing (A-B and B-A)
                resolvedThisIteration += ProcessAsteroidCollisionsFromGrid(asteroids);
                
                // Break early if no collisions were resolved in this iteration
                if (resolvedThisIteration == 0)
                    break;
            }
            
            // Note: We rely on velocity damping (low restitution) to help stabilize simultaneous collisions,
            // rather than using full position correction which can create synthetic energy bursts.

            _livingPaintContactEpisodes.EndTick();
        }

        /// <summary>
        /// Builds spatial grid for asteroids to enable efficient neighbor lookups.
        /// Grid is rebuilt each frame as asteroids move.
        /// </summary>
        private void BuildAsteroidSpatialGrid(GameEntity[] asteroids)
        {
            _spatialGrid.Clear();

            foreach (var asteroid in asteroids)
            {
                // Destroyed asteroids never enter the grid, so they collide with nothing.
                if (asteroid.health.Current_HP <= 0)
                    continue;

                var pos = asteroid.transform2D.Position;
                var cellX = (int)System.MathF.Floor(pos.X / _gridCellSize);
                var cellY = (int)System.MathF.Floor(pos.Y / _gridCellSize);
                var key = GetWrappedCellKey(cellX, cellY);

                if (!_spatialGrid.TryGetValue(key, out var cellAsteroids))
                {
                    cellAsteroids = new System.Collections.Generic.List<GameEntity>(8);
                    _spatialGrid[key] = cellAsteroids;
                }

                cellAsteroids.Add(asteroid);
            }
        }

        /// <summary>
        /// Processes ship-to-asteroid collisions using spatial grid to only check nearby asteroids.
        /// </summary>
        private int ProcessShipAsteroidCollisionsFromGrid(GameEntity ship, Vector2 shipPos, float shipRadius)
        {
            var shipCellX = (int)System.MathF.Floor(shipPos.X / _gridCellSize);
            var shipCellY = (int)System.MathF.Floor(shipPos.Y / _gridCellSize);
            var shipVel = ship.velocity.Linear;
            var resolved = 0;

            // Check 9 cells (current + 8 neighbors) for nearby asteroids
            for (int dy = -1; dy <= 1; dy++)
            {
                for (int dx = -1; dx <= 1; dx++)
                {
                    var key = GetWrappedCellKey(shipCellX + dx, shipCellY + dy);

                    // The 3×3 neighbourhood only finds asteroids whose centres lie in adjacent
                    // cells, so the cell size must cover the largest contact reach.
                    if (_spatialGrid.TryGetValue(key, out var nearbyAsteroids))
                    {
                        foreach (var asteroid in nearbyAsteroids)
                        {
                            var posB = asteroid.transform2D.Position;
                            var radiusB = asteroid.asteroid.Radius_m;
                            var minDistance = shipRadius + radiusB;
                            var velB = asteroid.velocity.Linear;

                            // Try swept collision detection first (for fast-moving objects)
                            if (CheckSweptCollision(shipPos, posB, shipVel, velB, shipRadius, radiusB,
                                                    out var sweptTime, out var sweptDelta, out var sweptDistance))
                            {
                                ResolveShipAsteroidCollision(ship, asteroid, sweptDelta, sweptDistance, minDistance, _coefficientOfRestitution);
                                resolved++;
                            }
                            else
                            {
                                // Fall back to discrete collision detection (for slow objects)
                                if (CheckCollision(shipPos, posB, minDistance, out var discreteDelta, out var discreteDistance))
                                {
                                    ResolveShipAsteroidCollision(ship, asteroid, discreteDelta, discreteDistance, minDistance, _coefficientOfRestitution);
                                    resolved++;
                                }
                            }
                        }
                    }
                }
            }
            
            return resolved;
        }

        /// <summary>
        /// Processes asteroid-to-asteroid collisions using spatial grid.
        /// Checks pairs within same cell and neighboring cells, avoiding double-processing.
        /// </summary>
        private int ProcessAsteroidCollisionsFromGrid(GameEntity[] asteroids)
        {
            if (asteroids.Length == 0)
                return 0;

            int resolved = 0;

            // Track processed pairs to avoid checking (A,B) and (B,A) separately
            // Use creationIndex pairs as key (smaller index first)
            var processedPairs = new System.Collections.Generic.HashSet<(int, int)>();

            // Process each cell and its neighbors
            foreach (var cellEntry in _spatialGrid)
            {
                var cellKey = cellEntry.Key;
                var cellAsteroids = cellEntry.Value;
                var (cellX, cellY) = cellKey;

                // Process pairs within this cell
                for (int i = 0; i < cellAsteroids.Count; i++)
                {
                    var entityA = cellAsteroids[i];
                    var posA = entityA.transform2D.Position;
                    var radiusA = entityA.asteroid.Radius_m;

                    // Check against other asteroids in same cell
                    for (int j = i + 1; j < cellAsteroids.Count; j++)
                    {
                        var entityB = cellAsteroids[j];
                        if (TryResolveAsteroidPair(entityA, entityB, posA, radiusA, processedPairs))
                            resolved++;
                    }

                    // Check against half of the neighboring cells to avoid double-checking
                    resolved += CheckNeighborCell(entityA, posA, radiusA, cellX + 1, cellY - 1, processedPairs); // Bottom-right
                    resolved += CheckNeighborCell(entityA, posA, radiusA, cellX + 1, cellY, processedPairs);     // Right
                    resolved += CheckNeighborCell(entityA, posA, radiusA, cellX + 1, cellY + 1, processedPairs); // Top-right
                    resolved += CheckNeighborCell(entityA, posA, radiusA, cellX, cellY + 1, processedPairs);     // Top
                }
            }

            return resolved;
        }

        /// <summary>
        /// Checks collision between an entity and asteroids in a neighboring cell.
        /// </summary>
        private int CheckNeighborCell(GameEntity entityA, Vector2 posA, float radiusA, 
            int neighborX, int neighborY, System.Collections.Generic.HashSet<(int, int)> processedPairs)
        {
            var neighborKey = GetWrappedCellKey(neighborX, neighborY);

            if (!_spatialGrid.TryGetValue(neighborKey, out var neighborAsteroids))
                return 0;

            int resolved = 0;
            foreach (var entityB in neighborAsteroids)
            {
                if (TryResolveAsteroidPair(entityA, entityB, posA, radiusA, processedPairs))
                    resolved++;
            }
            return resolved;
        }

        private bool TryResolveAsteroidPair(GameEntity entityA, GameEntity entityB, Vector2 posA, float radiusA,
            System.Collections.Generic.HashSet<(int, int)> processedPairs)
        {
            var indexA = entityA.creationIndex;
            var indexB = entityB.creationIndex;
            var pairKey = indexA < indexB ? (indexA, indexB) : (indexB, indexA);
            // HashSet.Add returns false for a pair already seen in this pass. This stops a pair
            // from being resolved twice when wrapping makes two neighbour offsets land on the same
            // cell. The set is rebuilt on every iteration, so a pair can be resolved again in the
            // next pass.
            if (!processedPairs.Add(pairKey))
                return false;

            var posB = entityB.transform2D.Position;
            var radiusB = entityB.asteroid.Radius_m;
            var minDistance = radiusA + radiusB;
            var velA = entityA.velocity.Linear;
            var velB = entityB.velocity.Linear;

            // Use swept detection only for moving asteroids
            float speedA = velA.Magnitude;
            float speedB = velB.Magnitude;
            // An asteroid counts as fast when it travels more than its own radius in one tick.
            // With radius 10 m and the default tick of 1/30 s, that means a speed above 300 m/s.
            // Slower pairs use the cheaper overlap test only.
            bool isMovingFast = speedA * _deltaTime > radiusA || speedB * _deltaTime > radiusB;

            if (isMovingFast)
            {
                if (CheckSweptCollision(posA, posB, velA, velB, radiusA, radiusB,
                                        out var sweptTime, out var sweptDelta, out var sweptDistance))
                {
                    ResolveCollisionNoDamage(entityA, entityB, sweptDelta, sweptDistance, minDistance, _asteroidRestitution);
                    return true;
                }
            }
            else
            {
                if (CheckCollision(posA, posB, minDistance, out var discreteDelta, out var discreteDistance))
                {
                    ResolveCollisionNoDamage(entityA, entityB, discreteDelta, discreteDistance, minDistance, _asteroidRestitution);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Performs swept (continuous) collision detection over the entire frame.
        /// Returns true if collision occurs during the frame, along with time and collision state.
        /// </summary>
        /// <param name="posA">Position of object A at start of frame</param>
        /// <param name="posB">Position of object B at start of frame</param>
        /// <param name="velA">Velocity of object A (m/s)</param>
        /// <param name="velB">Velocity of object B (m/s)</param>
        /// <param name="radiusA">Collision radius of object A</param>
        /// <param name="radiusB">Collision radius of object B</param>
        /// <param name="tHit">Normalized time of first collision (0 to 1 of the frame)</param>
        /// <param name="hitDelta">Delta vector where objects first collided</param>
        /// <param name="hitDistance">Distance between objects at collision time</param>
        /// <returns>True if collision detected during frame</returns>
        private bool CheckSweptCollision(
            Vector2 posA, Vector2 posB,
            Vector2 velA, Vector2 velB,
            float radiusA, float radiusB,
            out float tHit, out Vector2 hitDelta, out float hitDistance)
        {
            // tHit is normalized to the frame (0 to 1)
            tHit = 0f;
            hitDelta = Vector2.Zero;
            hitDistance = 0f;

            // Relative displacement of B with respect to A over one frame (m)
            var relVel = (velB - velA) * _deltaTime;

            // Calculate toroidal-aware position difference at frame start
            float dx, dy;
            if (_useToroidal)
            {
                var delta = ToroidalWrapSystem.GetToroidalDelta(posA, posB, _halfWidth, _halfHeight);
                dx = delta.X;
                dy = delta.Y;
            }
            else
            {
                dx = posB.X - posA.X;
                dy = posB.Y - posA.Y;
            }
            
            var relPos = new Vector2(dx, dy);

            // Collision radius is sum of individual radii
            var minDistance = radiusA + radiusB;

            // First check if objects are already overlapping
            var a = Vector2.Dot(relVel, relVel);
            // These are the coefficients of |relPos - relVel·t|² = minDistance², expanded as a·t²
            // + b·t + c = 0 with t normalized to the tick.
            var b = -2.0f * Vector2.Dot(relPos, relVel);
            var c = Vector2.Dot(relPos, relPos) - minDistance * minDistance;

            // If c < 0, objects are already overlapping at t=0
            if (c < 0)
            {
                // Already touching at the start of the tick, so the current offset serves as the
                // contact normal.
                tHit = 0f; // Collision occurs at start of frame (t = 0)
                
                // Handle coincident/near-coincident positions by using a default push direction
                if (relPos.SqrMagnitude < MinDistanceThreshold)
                {
                    // Positions are nearly identical - use a default diagonal push direction
                    // This prevents "zero-length normal" weirdness in collision resolution
                    hitDelta = new Vector2(0.7071f, 0.7071f); // Normalized diagonal
                    // Must stay positive and below minDistance so that SeparateEntities sees an
                    // overlap.
                    hitDistance = 0.01f; // Small distance to trigger separation
                }
                else
                {
                    hitDelta = relPos;
                    hitDistance = relPos.Magnitude;
                }
                return true;
            }

            // If a is near zero, there is no relative motion
            // No collision possible except at t=0 (already checked above)
            if (a < MinDistanceThreshold)
            {
                return false; // No collision
            }

            // Solve quadratic: at^2 + bt + c = 0
            var discriminant = b * b - 4.0f * a * c;
            if (discriminant < 0)
            {
                // No real solution, objects don't collide during this frame
                return false;
            }

            // Find earliest hit time in [0, 1]
            var sqrtD = System.MathF.Sqrt(discriminant);
            // The smaller root is the moment the circles first touch while approaching. The larger
            // root is when they would separate again, so it is ignored.
            var t1 = (-b - sqrtD) / (2.0f * a);

            // Check if valid collision exists within this frame
            // Accept any collision within [0, 1]
            if (t1 >= 0f && t1 <= 1f)
            {
                tHit = t1; // IMPORTANT: tHit is normalized (0 to 1)
                
                // Calculate delta at collision time (normalized time)
                // At normalized time t1, positions are: posA - velA*t1, posB - velB*t1
                var posAAtHit = posA - velA * _deltaTime * t1;
                var posBAtHit = posB - velB * _deltaTime * t1;
                
                // Calculate toroidal-aware delta at collision time
                if (_useToroidal)
                {
                    hitDelta = ToroidalWrapSystem.GetToroidalDelta(posAAtHit, posBAtHit, _halfWidth, _halfHeight);
                }
                else
                {
                    hitDelta = posBAtHit - posAAtHit;
                }
                hitDistance = hitDelta.Magnitude;
                return true;
            }

            // No collision found within frame
            return false;
        }

        private bool CheckCollision(Vector2 posA, Vector2 posB, float minDistance,
                                   out Vector2 delta, out float distance)
        {
            // Calculate toroidal-aware delta if enabled
            float deltaX, deltaY;
            if (_useToroidal)
            {
                var toroidalDelta = ToroidalWrapSystem.GetToroidalDelta(posA, posB, _halfWidth, _halfHeight);
                deltaX = toroidalDelta.X;
                deltaY = toroidalDelta.Y;
            }
            else
            {
                // Standard euclidean delta
                deltaX = posB.X - posA.X;
                deltaY = posB.Y - posA.Y;
            }

            // Squared distance to avoid sqrt when possible
            var distanceSquared = deltaX * deltaX + deltaY * deltaY;
            var minDistanceSquared = minDistance * minDistance;

            if (distanceSquared < minDistanceSquared)
            {
                // Handle coincident/near-coincident positions by using a default push direction
                if (distanceSquared <= MinDistanceThreshold)
                {
                    // Positions are nearly identical - use a default diagonal push direction
                    // This prevents "zero-length delta" weirdness in collision resolution
                    delta = new Vector2(0.7071f, 0.7071f); // Normalized diagonal
                    distance = 0.01f; // Small distance to trigger separation
                    return true;
                }
                
                distance = System.MathF.Sqrt(distanceSquared);
                delta = new Vector2(deltaX, deltaY);
                return true;
            }

            delta = Vector2.Zero;
            distance = 0f;
            return false;
        }

        private void ResolveCollisionWithDamage(GameEntity entityA, GameEntity entityB,
                                                Vector2 delta, float distance, float minDistance,
                                                float restitution)
        {
            var normal = delta.Normalized;
            var velA = entityA.velocity.Linear;
            var velB = entityB.velocity.Linear;
            var massA = entityA.mass.Mass_kg;
            var massB = entityB.mass.Mass_kg;

            // Check if objects are approaching (relativistic velocity addition is symmetric)
            var relativeVelocity = velB - velA;
            var closingSpeed = Vector2.Dot(relativeVelocity, normal);
            // The normal points from A to B, so a non-positive projection means the gap is
            // shrinking. Exactly 0 counts as closing but gives zero impulse and zero energy.
            var isClosing = closingSpeed <= 0f;
            var absClosingSpeed = isClosing ? MathF.Abs(closingSpeed) : 0f;

            // Clamp speeds to slightly less than c before any relativistic math
            const float SpeedLimitFactor = 0.999f;
            // Capping at 0.999c keeps γ finite. At that cap γ is about 22.4, so effective mass can
            // grow by up to that factor.
            var speedA = System.MathF.Min(velA.Magnitude, SpeedLimitFactor * _speedOfLight_mps);
            var speedB = System.MathF.Min(velB.Magnitude, SpeedLimitFactor * _speedOfLight_mps);
            var betaA = RelativisticMath.CalculateBeta(speedA, _speedOfLight_mps);
            var betaB = RelativisticMath.CalculateBeta(speedB, _speedOfLight_mps);
            var gammaA = RelativisticMath.Gamma(betaA);
            var gammaB = RelativisticMath.Gamma(betaB);

            // Effective masses for collision response (accounting for relativistic mass increase)
            var massEffA = gammaA * massA;
            var massEffB = gammaB * massB;

            // Separate objects with attempted position correction
            // Correction is based on EFFECTIVE MASS (lighter objects move more)
            // Note: Since velocities < c, this will be physically correct (no FTL separation)
            SeparateEntities(entityA, entityB, normal, minDistance, distance, massEffA, massEffB);

            // Calculate reduced rest mass for impact energy
            // μ = (m_A * m_B) / (m_A + m_B)
            var reducedMass = (massA * massB) / (massA + massB);
            // Example: two 1000 kg bodies give a reduced mass of 500 kg. At a closing speed of 20
            // m/s the energy is 0.5·500·20² = 100000 J. In the asteroid path that is 1 HP of
            // damage at DamagePerJoule.
            var collisionEnergy = 0.5f * reducedMass * absClosingSpeed * absClosingSpeed;
            ObserveLivingPaintContact(
                entityA,
                entityB,
                normal,
                relativeVelocity,
                isClosing,
                absClosingSpeed,
                collisionEnergy,
                emitForSecondShip: true);

            // Only resolve collision if objects are approaching
            if (!isClosing)
            {
                // No closing velocity, skip velocity exchange
                return;
            }

            // Calculate collision impulse magnitude
            // NOTE: We use only the scalar magnitude j (not vector impulse) because we apply
            // it correctly along different normals when computing velocity projections
            var j = -(1.0f + restitution) * closingSpeed;
            j /= (1.0f / massEffA + 1.0f / massEffB);

            // Impulse vector for momentum calculation
            var impulse = normal * j;

            // --- Relativistic velocity update via momentum ---

            // Current relativistic momenta (p = γ * m₀ * v)
            var momentumA = RelativisticMath.VelocityToMomentum(velA, massA, _speedOfLight_mps);
            var momentumB = RelativisticMath.VelocityToMomentum(velB, massB, _speedOfLight_mps);

            // Apply impulse with Newton's Third Law (equal and opposite)
            momentumA -= impulse;
            var momentumBNew = momentumB + impulse;

            // Convert back to velocities
            var newVelA = ClampVelocityVector(
                RelativisticMath.MomentumToVelocity(momentumA, massA, _speedOfLight_mps),
                maxSpeed: 0.99f * _speedOfLight_mps);
            var newVelB = ClampVelocityVector(
                RelativisticMath.MomentumToVelocity(momentumBNew, massB, _speedOfLight_mps),
                maxSpeed: 0.99f * _speedOfLight_mps);


            // Apply new velocities (position separation already done earlier)
            entityA.ReplaceVelocity(newVelA, entityA.velocity.Angular);
            entityB.ReplaceVelocity(newVelB, entityB.velocity.Angular);

            // Update momentum alongside velocity to maintain physics authority
            entityA.ReplaceMomentum(RelativisticMath.VelocityToMomentum(newVelA, massA, _speedOfLight_mps), entityA.momentum.Angular);
            entityB.ReplaceMomentum(RelativisticMath.VelocityToMomentum(newVelB, massB, _speedOfLight_mps), entityB.momentum.Angular);

            // ERR (Emergency Rotation Recovery): both ships are stunned when the impact
            // energy reaches the configured minimum. Ship-to-ship contact deals no hull damage.
            _ = _godMode;
            // Ship-to-ship stun is gated by the same minimum energy as the asteroid path.
            var gated = _errMinEnergy;
            if (collisionEnergy >= gated)
            {
                ApplyErrMode(entityA, collisionEnergy);
                ApplyErrMode(entityB, collisionEnergy);
            }
        }

        private void ResolveShipAsteroidCollision(GameEntity ship, GameEntity asteroid,
                                                 Vector2 delta, float distance, float minDistance,
                                                 float restitution)
        {
            var normal = delta.Normalized;
            // _deltaTime is a constructor field — not passed as a parameter
            
            var velA = ship.velocity.Linear;
            var velB = asteroid.velocity.Linear;
            var massA = ship.mass.Mass_kg;
            var massB = asteroid.mass.Mass_kg;

            // Check if objects are approaching (relativistic velocity addition is symmetric)
            var relativeVelocity = velB - velA;
            var closingSpeed = Vector2.Dot(relativeVelocity, normal);
            var isClosing = closingSpeed <= 0f;
            var absClosingSpeed = isClosing ? MathF.Abs(closingSpeed) : 0f;

            // Clamp speeds to slightly less than c before any relativistic math
            const float SpeedLimitFactor = 0.999f;
            var speedA = System.MathF.Min(velA.Magnitude, SpeedLimitFactor * _speedOfLight_mps);
            var speedB = System.MathF.Min(velB.Magnitude, SpeedLimitFactor * _speedOfLight_mps);
            var betaA = RelativisticMath.CalculateBeta(speedA, _speedOfLight_mps);
            var betaB = RelativisticMath.CalculateBeta(speedB, _speedOfLight_mps);
            var gammaA = RelativisticMath.Gamma(betaA);
            var gammaB = RelativisticMath.Gamma(betaB);

            // Effective masses for collision response (accounting for relativistic mass increase)
            var massEffA = gammaA * massA;
            var massEffB = gammaB * massB;

            // Separate objects with attempted position correction
            float actualDistance;
            // The distance is measured again from the current positions, because earlier pairs in
            // this pass may already have moved either body.
            if (_useToroidal)
            {
                var toroidalDelta = ToroidalWrapSystem.GetToroidalDelta(ship.transform2D.Position, asteroid.transform2D.Position,
                                                                        _halfWidth, _halfHeight);
                actualDistance = toroidalDelta.Magnitude;
            }
            else
            {
                actualDistance = (asteroid.transform2D.Position - ship.transform2D.Position).Magnitude;
            }

            SeparateEntities(ship, asteroid, normal, minDistance, actualDistance, massEffA, massEffB);

            // Calculate reduced rest mass for impact energy
            // μ = (m_A * m_B) / (m_A + m_B)
            var reducedMass = (massA * massB) / (massA + massB);
            var collisionEnergy = 0.5f * reducedMass * absClosingSpeed * absClosingSpeed;
            ObserveLivingPaintContact(
                ship,
                asteroid,
                normal,
                relativeVelocity,
                isClosing,
                absClosingSpeed,
                collisionEnergy,
                emitForSecondShip: false);

            // Only resolve collision if objects are approaching
            if (!isClosing)
            {
                return;
            }

            // Calculate collision impulse magnitude
            var j = -(1.0f + restitution) * closingSpeed;
            j /= (1.0f / massEffA + 1.0f / massEffB);

            // Impulse vector for momentum calculation
            var impulse = normal * j;

            // --- Relativistic velocity update via momentum ---

            // Current relativistic momenta (p = γ * m₀ * v)
            var momentumA = RelativisticMath.VelocityToMomentum(velA, massA, _speedOfLight_mps);
            var momentumB = RelativisticMath.VelocityToMomentum(velB, massB, _speedOfLight_mps);

            // Apply impulse with Newton's Third Law (equal and opposite)
            momentumA -= impulse;
            var momentumBNew = momentumB + impulse;

            // Convert back to velocities
            var newVelA = ClampVelocityVector(
                RelativisticMath.MomentumToVelocity(momentumA, massA, _speedOfLight_mps),
                maxSpeed: 0.99f * _speedOfLight_mps);
            var newVelB = ClampVelocityVector(
                RelativisticMath.MomentumToVelocity(momentumBNew, massB, _speedOfLight_mps),
                maxSpeed: 0.99f * _speedOfLight_mps);


            // Apply new velocities (position separation already done earlier)
            ship.ReplaceVelocity(newVelA, ship.velocity.Angular);
            asteroid.ReplaceVelocity(newVelB, asteroid.velocity.Angular);

            // Update momentum alongside velocity to maintain physics authority
            ship.ReplaceMomentum(RelativisticMath.VelocityToMomentum(newVelA, massA, _speedOfLight_mps), ship.momentum.Angular);
            asteroid.ReplaceMomentum(RelativisticMath.VelocityToMomentum(newVelB, massB, _speedOfLight_mps), asteroid.momentum.Angular);

            // Damage comes after the velocity exchange and floors at 0 HP. A ship brought to 0 is
            // skipped by the ship loop in later iterations.
            if (!_godMode)
            {
                var damage = collisionEnergy * DamagePerJoule;
                var newHealth = System.MathF.Max(0f, ship.health.Current_HP - damage);
                ship.ReplaceHealth(newHealth, ship.health.Max_HP);
            }

            // ERR (Emergency Rotation Recovery) — same energy-gated stun as the ship-vs-ship path.
            if (collisionEnergy >= _errMinEnergy)
            {
                ApplyErrMode(ship, collisionEnergy);
            }
        }

        private void ObserveLivingPaintContact(
            GameEntity firstShip,
            GameEntity counterpart,
            Vector2 normalFromFirstToSecond,
            Vector2 relativeVelocity,
            bool closing,
            float closingSpeed,
            float collisionEnergy,
            bool emitForSecondShip)
        {
            // The tracker decides whether this contact is worth reporting. It is fed even when no
            // sink is attached, so its per-tick state stays consistent.
            if (!_livingPaintContactEpisodes.ObserveContact(
                    firstShip.creationIndex,
                    counterpart.creationIndex,
                    closing,
                    collisionEnergy))
            {
                return;
            }

            if (_livingPaintContactSink is null)
            {
                return;
            }

            EmitLivingPaintContact(
                firstShip,
                counterpart,
                normalFromFirstToSecond,
                relativeVelocity,
                invertNormal: false,
                closingSpeed,
                collisionEnergy);

            // In ship-asteroid contacts only the ship receives a paint event, because the asteroid
            // has no hull to paint.
            if (emitForSecondShip)
            {
                EmitLivingPaintContact(
                    counterpart,
                    firstShip,
                    normalFromFirstToSecond,
                    relativeVelocity,
                    invertNormal: true,
                    closingSpeed,
                    collisionEnergy);
            }
        }

        private void EmitLivingPaintContact(
            GameEntity ship,
            GameEntity counterpart,
            Vector2 normalFromFirstToSecond,
            Vector2 relativeVelocity,
            bool invertNormal,
            float closingSpeed,
            float collisionEnergy)
        {
            // The second ship sees the contact from the opposite side, so its normal is flipped.
            var normalFromShipToCounterpart = invertNormal
                ? new Vector2(-normalFromFirstToSecond.X, -normalFromFirstToSecond.Y)
                : normalFromFirstToSecond;
            // The tangent is the normal rotated 90° counter-clockwise. The sign of the tangential
            // speed reported below depends on this choice.
            var tangent = new Vector2(-normalFromShipToCounterpart.Y, normalFromShipToCounterpart.X);
            var local = LivingPaintCoordinates.FromCollisionNormal(
                normalFromFirstToSecond,
                ship.transform2D.Rotation,
                invertNormal);
            var @event = new LivingPaintCollisionEvent(
                ship.creationIndex,
                counterpart.creationIndex,
                LivingPaintCoordinates.Encode(local),
                collisionEnergy,
                closingSpeed,
                Vector2.Dot(relativeVelocity, tangent),
                _livingPaintAuthorityScope);
            // ObserveLivingPaintContact returns early when the sink is null, which is what the
            // null-forgiving operator relies on.
            _livingPaintContactSink!.OnLivingPaintContact(in @event);
        }

        /// <summary>
        /// Activates ERR (Emergency Rotation Recovery) on a ship that took a perceivable
        /// collision. The energy is mapped to t∈[0,1] over [0, capEnergy], then the duration
        /// is lerped into [minTime, maxTime]. An existing stun is EXTENDED to the longer
        /// of remaining-vs-new so a fresh hit re-arms rather than being overwritten.
        /// </summary>
        private void ApplyErrMode(GameEntity ship, float collisionEnergy)
        {
            // STATIONARY locks rigid-body state — never fling it through ERR.
            if (ship.hasStationary) return;

            // Clamp t to at most 1 over [0, _errCapEnergy], then lerp duration.
            // The clamp below keeps the duration within [_errMinTime, _errMaxTime].
            var t = MathF.Min(1f, collisionEnergy / _errCapEnergy);
            var timeSeconds = _errMinTime + t * (_errMaxTime - _errMinTime);
            // This clamp keeps the duration inside [min, max] even when t falls outside [0, 1].
            timeSeconds = MathF.Max(_errMinTime, MathF.Min(_errMaxTime, timeSeconds));

            // Example: 1.2 s left and a new hit worth 0.7 s keeps 1.2 s. The stored energy is
            // always the latest hit's.
            if (ship.hasCollisionStun)
            {
                // Extend to the LONGER of remaining-vs-new so a subsequent hit refreshes
                // rather than overwriting a longer in-flight stun.
                var prev = ship.collisionStun.TimeLeft_s;
                ship.ReplaceCollisionStun(MathF.Max(prev, timeSeconds), collisionEnergy);
            }
            else
            {
                ship.AddCollisionStun(timeSeconds, collisionEnergy);
            }
        }

        /// <summary>
        /// Resolves collision with position separation and velocity exchange but NO damage.
        /// Used for asteroid-asteroid collisions.
        /// </summary>
        private void ResolveCollisionNoDamage(GameEntity entityA, GameEntity entityB,
                                              Vector2 delta, float distance, float minDistance,
                                              float restitution)
        {
            var normal = delta.Normalized;
            var velA = entityA.velocity.Linear;
            var velB = entityB.velocity.Linear;
            var massA = entityA.mass.Mass_kg;
            var massB = entityB.mass.Mass_kg;

            // Check if objects are approaching (relativistic velocity addition is symmetric)
            var relativeVelocity = velB - velA;
            var closingSpeed = Vector2.Dot(relativeVelocity, normal);

            // Clamp speeds to slightly less than c before any relativistic math
            const float SpeedLimitFactor = 0.999f;
            var speedA = System.MathF.Min(velA.Magnitude, SpeedLimitFactor * _speedOfLight_mps);
            var speedB = System.MathF.Min(velB.Magnitude, SpeedLimitFactor * _speedOfLight_mps);
            var betaA = RelativisticMath.CalculateBeta(speedA, _speedOfLight_mps);
            var betaB = RelativisticMath.CalculateBeta(speedB, _speedOfLight_mps);
            var gammaA = RelativisticMath.Gamma(betaA);
            var gammaB = RelativisticMath.Gamma(betaB);

            var massEffA = gammaA * massA;
            var massEffB = gammaB * massB;

            // Position separation must happen regardless of closing speed
            SeparateEntities(entityA, entityB, normal, minDistance, distance, massEffA, massEffB);

            // Skip velocity exchange if not closing — no extra energy added to the system
            if (closingSpeed > 0f)
            {
                return;
            }

            var j = -(1.0f + restitution) * closingSpeed;
            j /= (1.0f / massEffA + 1.0f / massEffB);

            var impulse = normal * j;

            var momentumA = RelativisticMath.VelocityToMomentum(velA, massA, _speedOfLight_mps);
            var momentumB = RelativisticMath.VelocityToMomentum(velB, massB, _speedOfLight_mps);

            momentumA -= impulse;
            var momentumBNew = momentumB + impulse;

            var newVelA = ClampVelocityVector(
                RelativisticMath.MomentumToVelocity(momentumA, massA, _speedOfLight_mps),
                maxSpeed: 0.99f * _speedOfLight_mps);
            var newVelB = ClampVelocityVector(
                RelativisticMath.MomentumToVelocity(momentumBNew, massB, _speedOfLight_mps),
                maxSpeed: 0.99f * _speedOfLight_mps);

            entityA.ReplaceVelocity(newVelA, entityA.velocity.Angular);
            entityB.ReplaceVelocity(newVelB, entityB.velocity.Angular);

            entityA.ReplaceMomentum(RelativisticMath.VelocityToMomentum(newVelA, massA, _speedOfLight_mps), entityA.momentum.Angular);
            entityB.ReplaceMomentum(RelativisticMath.VelocityToMomentum(newVelB, massB, _speedOfLight_mps), entityB.momentum.Angular);
        }

        /// <summary>
        /// Separates two entities by directly adjusting positions to resolve overlap.
        /// Positions updated immediately, not just velocities.
        /// Uses EFFECTIVE MASS for push ratio - lighter objects (especially at high velocities) push away more.
        /// </summary>
        private static void SeparateEntities(GameEntity entityA, GameEntity entityB,
                                     Vector2 normal, float minDistance, float distance,
                                     float massA, float massB)
        {
            // Example: minDistance 20 and distance 15 give an overlap of 5, and a target of 5.25
            // with the 5% slop. With masses 1000 and 3000, A moves 5.25·0.75 = 3.9375 and B moves
            // 5.25·0.25 = 1.3125.
            var overlap = minDistance - distance;
            if (overlap <= 0)
                return;

            // Add slop to prevent immediate re-collision and ensure strong separation
            var targetOverlap = overlap * (1f + SeparationSlop);

            // Avoid division by zero when both masses are extremely small (defensive)
            var totalMass = massA + massB;
            // Below this total mass the push is split evenly rather than dividing by a near-zero
            // sum.
            if (totalMass < 0.001f)
            {
                // Fallback: symmetric push instead of dividing by near-zero
                var pushEachDirect = normal * (targetOverlap * 0.5f);
                entityA.ReplaceTransform2D(entityA.transform2D.Position - pushEachDirect, entityA.transform2D.Rotation);
                entityB.ReplaceTransform2D(entityB.transform2D.Position + pushEachDirect, entityB.transform2D.Rotation);
                return;
            }

            // Calculate push fractions based on mass
            // Formula: each object gets pushed by (other's fraction)
            var pushFractionA = massB / totalMass;
            var pushFractionB = (massA / totalMass);

            // Calculate the push amount for each entity, then scale each by its allocated fraction
            var pushAmount = targetOverlap;

            var pushA = normal * (pushAmount * pushFractionA);
            var pushB = normal * (pushAmount * pushFractionB);

            // Apply push - immediately separates without waiting for velocity propagation
            var newPosA = entityA.transform2D.Position - pushA;
            var newPosB = entityB.transform2D.Position + pushB;

            entityA.ReplaceTransform2D(newPosA, entityA.transform2D.Rotation);
            entityB.ReplaceTransform2D(newPosB, entityB.transform2D.Rotation);
        }

        /// <summary>
        /// Clamps velocity vector to maximum speed while preserving direction.
        /// Returns zero velocity if magnitude is zero or invalid.
        /// Used to enforce speed limits after collision response.
        /// </summary>
        private static Vector2 ClampVelocityVector(Vector2 velocity, float maxSpeed)
        {
            // Guard against NaN/Infinity inputs - reset to zero velocity
            if (!System.Single.IsFinite(velocity.X) || !System.Single.IsFinite(velocity.Y))
                return Vector2.Zero;

            var magnitude = velocity.Magnitude;

            // Handle zero or negative magnitudes (shouldn't happen with Magnitude property, but be safe)
            if (!System.Single.IsFinite(magnitude) || magnitude <= 0f)
                return Vector2.Zero;

            if (magnitude <= maxSpeed)
                return velocity;

            // Direction is kept and only the length is cut to maxSpeed.
            return velocity.Normalized * maxSpeed;
        }
    }
}
