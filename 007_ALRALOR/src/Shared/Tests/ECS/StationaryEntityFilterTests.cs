using NUnit.Framework;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.ECS.Serialization;
using ALRALOR.Shared.ECS.Systems;
using ALRALOR.Shared.Tests.Helpers;
using ALRALOR.Shared.Math;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.Ships;

namespace ALRALOR.Shared.Tests.ECS
{
    /// <summary>
    /// Negative assertions for the <see cref="StationaryComponent"/> filter system.
    /// Each test pins a specific system that MUST honour the entity's "stationary" state.
    /// Production filters in this release: <c>PhysicsSystem</c> early-return,
    /// <c>DeathSystem</c> early-return, <c>CollisionSystem.ApplyErrMode</c> guard,
    /// <c>F2GameAdapter.RegenerateWorld</c> guard,
    /// <c>EntitySerializer.CreateWorldSnapshot</c> Tier-2 <c>CanBeSent</c> skip,
    /// <c>EntitySerializer.CreateFilteredSnapshot</c> Tier-5 view-radius skip.
    /// </summary>
    [TestFixture]
    public class StationaryEntityFilterTests
    {
        private GameContext _context = null!;
        private const float TestCPrime = 1000f;
        /// <summary>
        /// At 1/60 s per step, the 1000 physics ticks below cover about 16.7 s of simulated time.
        /// </summary>
        private const float DeltaTime = 0.016666668f; // 1/60 s

        [SetUp]
        public void Setup()
        {
            _context = new GameContext();
        }

        [TearDown]
        public void TearDown()
        {
            _context.DestroyAllEntities();
        }

        // ============================================================
        // PhysicsSystem filter
        // ============================================================

        /// <summary>
        /// PhysicsSystem must skip integration of stationary entities. Position must
        /// remain bit-exact across an arbitrary number of physics ticks.
        /// </summary>
        [Test]
        public void StationaryEntity_NotInPhysicsSystem()
        {
            GameEntity stationary = CreateStationaryShip(new Vector2(10_000f, 60_000f), Vector2.Zero);
            // A nonzero control input is applied so the ship would accelerate if PhysicsSystem
            // integrated it; otherwise an unchanged position would prove nothing.
            stationary.ReplaceControlState(1f, 0f, 0f, 0f);

            Vector2 initialPos = stationary.transform2D.Position;

            PhysicsSystem physics = new PhysicsSystem(_context, TestCPrime, DeltaTime);
            for (int i = 0; i < 1000; i++)
            {
                physics.Execute();
            }

            // At X = 60,000 the gap between adjacent floats is about 0.0039 m, so the 1e-6
            // tolerance only passes if the position has not changed at all.
            Assert.That((stationary.transform2D.Position - initialPos).Magnitude, Is.LessThan(1e-6f),
                "Stationary entity must not move through PhysicsSystem (1000 ticks).");
            Assert.That(stationary.velocity.Linear.Magnitude, Is.EqualTo(0f),
                "Stationary entity velocity must remain zero.");
        }

        // ============================================================
        // DeathSystem filter
        // ============================================================

        /// <summary>
        /// DeathSystem must skip restoration of stationary entities. After many ticks at
        /// zero HP, the position and health values must remain bit-exact.
        /// </summary>
        [Test]
        public void StationaryEntity_NotInDeathSystem()
        {
            Vector2 initialPos = new Vector2(50_000f, -25_000f);
            GameEntity stationary = CreateStationaryShip(initialPos, Vector2.Zero);
            // Zero HP out of 100 is the state DeathSystem acts on for non-stationary entities.
            stationary.ReplaceHealth(0f, 100f);

            DeathSystem death = new DeathSystem(_context, new LocationConfig());
            for (int i = 0; i < 100; i++)
            {
                death.Execute();
            }

            // At 50,000 m float spacing is about 0.0039 m, so this tolerance likewise demands an
            // exact position.
            Assert.That(stationary.transform2D.Position.X, Is.EqualTo(initialPos.X).Within(1e-6f));
            Assert.That(stationary.transform2D.Position.Y, Is.EqualTo(initialPos.Y).Within(1e-6f));
            Assert.That(stationary.health.Current_HP, Is.EqualTo(0f),
                "Stationary entity HP must not be restored by DeathSystem.");
        }

        // ============================================================
        // CollisionSystem filter (ApplyErrMode skip)
        // ============================================================

        /// <summary>
        /// ApplyErrMode must skip stationary entities: a moving ship hits a stationary ship,
        /// the moving ship receives <c>CollisionStunComponent</c>, the stationary one does NOT.
        /// </summary>
        /// <remarks>
        /// CollisionSystem.HandleCollision → ApplyErrMode(attacker=ship, target=stationary)
        /// short-circuits before reaching target.ReplaceVelocity / target.AddCollisionStun.
        /// </remarks>
        [Test]
        public void Collision_ErrMode_TriggeredOnContact_ShipOnly()
        {
            GameEntity ship = CreateMovingShip(Vector2.Zero, new Vector2(200f, 0f));
            // The centers are 20 m apart with the ship closing at 200 m/s, so contact occurs on
            // the first Execute.
            GameEntity stationary = CreateStationaryShip(new Vector2(20f, 0f), Vector2.Zero);

            CollisionSystem collision = new CollisionSystem(_context, coefficientOfRestitution: 0.5f);
            collision.Execute();

            Assert.That(ship.hasCollisionStun, Is.True, "Ship must receive CollisionStun on contact with stationary entity.");
            Assert.That(stationary.hasCollisionStun, Is.False, "Stationary entity must NOT receive CollisionStun (ApplyErrMode guard).");
            float stationaryVelocity = stationary.velocity.Linear.Magnitude;
            TestContext.WriteLine($"PR-1 baseline: stationary Velocity after collision = {stationaryVelocity:F4} m/s (PR-2 target: 0)");
        }

        // ============================================================
        // F2GameAdapter.RegenerateWorld filter (production wiring)
        // ============================================================

        [Test]
        public void StationaryEntity_NotInRegenerateWorld()
        {
            // Construct a real GameWorld wired with F2GameAdapter via the production path:
            // RegenerateWorld is called by the GameWorld ctor; the adapter's regenerate
            // lambda must skip stationary entities. We assert position bit-exact after
            // re-running RegenerateWorld because the ctor call is internal.
            LocationConfig asteroidLocation = new LocationConfig
            {
                Name = "Stationary Regen Test",
                CPrime_mps = TestCPrime,
                WorldWidth_m = 100_000f,
                WorldHeight_m = 100_000f,
                BoundaryMode = BoundaryMode.Toroidal,
                SpawnZoneRadius_m = 500f,
                SpawnInvincibility_s = 0f,
                AsteroidField = new AsteroidFieldConfig
                {
                    Seed = 42,
                    Count = 4,
                    MinRadius_m = 10f,
                    MaxRadius_m = 20f,
                    ExclusionZoneRadius_m = 100f
                }
            };

            // 0.033333335 is 1/30 s per step.
            GameWorld world = new GameWorld(asteroidLocation, 0.033333335f);
            Vector2 initialPos = new Vector2(12_345f, 67_890f);

            // Create a stationary ship after the world was constructed (so the ctor's
            // RegenerateWorld call already fired without this entity).
            GameEntity stationary = CreateStationaryShip(initialPos, Vector2.Zero, world.Context);

            // This explicit second call is needed because the constructor's own call ran before
            // the stationary ship existed.
            world.RegenerateWorld();

            Assert.That(stationary.transform2D.Position.X, Is.EqualTo(initialPos.X).Within(1e-6f),
                "Stationary entity must not be reset to origin by RegenerateWorld.");
            Assert.That(stationary.transform2D.Position.Y, Is.EqualTo(initialPos.Y).Within(1e-6f));
        }

        // ============================================================
        // EntitySerializer.CreateWorldSnapshot filter (production wiring Tier 2)
        // ============================================================

        /// <summary>
        /// CreateWorldSnapshot must skip stationary entities (Tier 2: <c>CanBeSent</c>
        /// false). We assert <c>Snapshot.Entities.Count</c> contains ONLY the player ship,
        /// not the stationary one, while asteroids continue to be serialized.
        /// </summary>
        [Test]
        public void StationaryEntity_NotInDynamicSnapshot()
        {
            GameEntity movingShip = CreateMovingShip(new Vector2(100f, 0f), Vector2.Zero);
            GameEntity stationaryShip = CreateStationaryShip(new Vector2(500f, 0f), Vector2.Zero);

            // Add a few asteroids to verify the existing asteroid path is intact.
            AsteroidFactory.CreateAsteroid(_context, new Vector2(0f, 100f), Vector2.Zero, 10f, 2500f, 0, null);
            AsteroidFactory.CreateAsteroid(_context, new Vector2(0f, 200f), Vector2.Zero, 10f, 2500f, 0, null);
            AsteroidFactory.CreateAsteroid(_context, new Vector2(0f, 300f), Vector2.Zero, 10f, 2500f, 0, null);

            var snapshot = EntitySerializer.CreateWorldSnapshot(_context, 1UL, 0UL, TestCPrime);

            // Entities holds only ships and asteroids are counted separately, so 1 means the
            // moving ship alone.
            Assert.That(snapshot.Entities.Count, Is.EqualTo(1),
                "Snapshot.Entities must contain exactly 1 ship (player), stationary must be filtered out.");
            Assert.That(snapshot.Asteroids.Count, Is.EqualTo(3),
                "Snapshot.Asteroids must contain the 3 created asteroids.");
        }

        // ============================================================
        // EntitySerializer.CreateFilteredSnapshot filter (production wiring Tier 5)
        // ============================================================

        /// <summary>
        /// CreateFilteredSnapshot (used in production broadcast) must skip stationary
        /// entities even though they would pass Tier-3 view-radius and Tier-4 budget caps.
        /// </summary>
        [Test]
        public void StationaryEntity_NotInFilteredDynamicSnapshot()
        {
            GameEntity movingShip = CreateMovingShip(new Vector2(100f, 0f), Vector2.Zero);
            GameEntity stationary = CreateStationaryShip(new Vector2(500f, 0f), Vector2.Zero);

            AsteroidFactory.CreateAsteroid(_context, new Vector2(0f, 100f), Vector2.Zero, 10f, 2500f, 0, null);
            AsteroidFactory.CreateAsteroid(_context, new Vector2(0f, 200f), Vector2.Zero, 10f, 2500f, 0, null);
            AsteroidFactory.CreateAsteroid(_context, new Vector2(0f, 300f), Vector2.Zero, 10f, 2500f, 0, null);

            var location = new LocationConfig
            {
                Name = "Filtered Snapshot Test",
                CPrime_mps = TestCPrime,
                WorldWidth_m = 10_000f,
                WorldHeight_m = 10_000f,
                ViewRadius_m = 5_000f,
                BoundaryMode = BoundaryMode.Hard,
                MaxAsteroidsPerSnapshot = 30
            };
            // The moving ship at (100, 0) is 400 m from the stationary one, well inside the 5,000
            // m ViewRadius, so only the stationary filter can drop it.
            var snapshot = EntitySerializer.CreateFilteredSnapshot(_context, 1UL, 0UL, location, movingShip.transform2D.Position);

            Assert.That(snapshot.Entities.Count, Is.EqualTo(1),
                "FilteredSnapshot.Entities must contain exactly 1 ship (player); stationary must be filtered out in production broadcast path.");
            // The farthest asteroid, at (0, 300), is about 316 m from the viewer, and the cap of
            // 30 exceeds 3, so neither radius nor budget removes any asteroid.
            Assert.That(snapshot.Asteroids.Count, Is.EqualTo(3),
                "FilteredSnapshot.Asteroids must contain the 3 created asteroids (all within ViewRadius).");
        }

        // ============================================================
        // PreventObjectOverlap unstuck filter
        // ============================================================

        /// <summary>
        /// Post-unstuck check: a protected player ship overlapping a stationary asteroid
        /// must be pushed apart by center-distance unstuck, so centerDistance reaches at
        /// least shipRadius + asteroidRadius. This holds only if PreventObjectOverlap
        /// counts stationary entities as obstacles.
        /// </summary>
        [Test]
        public void SpawnProtection_Unstuck_UsesStationaryAsObstacle()
        {
            // Stationary asteroid at world center, radius 70 m, built via the fixture helper.
            GameEntity asteroid = CreateStationaryAsteroid_Pr1FixtureBypassesShapeInvariant(new Vector2(0f, 0f), radius_m: 70f);

            // Ship 50 m from the asteroid center along +x, inside the asteroid radius.
            GameEntity ship = CreateMovingShip(new Vector2(50f, 0f), Vector2.Zero);
            // DeltaTime / 2 is about 0.0083 s, less than one step, and keeps the ship protected
            // when Execute runs.
            ship.AddSpawnProtection(DeltaTime / 2f);

            // useToroidal is false so that separation is a plain straight-line distance, matching
            // the vector difference in the assert. The 100 km world keeps the bounds far from the
            // origin.
            SpawnProtectionSystem spawnProtection = new SpawnProtectionSystem(_context, DeltaTime, worldWidth: 100_000f, worldHeight: 100_000f, useToroidal: false);
            float shipRadius = ship.shipConfig.Config.Geometry.CollisionRadius_m;
            // Worked example: 70 m + ship radius. With the ship starting 50 m out, it must move at
            // least 20 m plus its own radius.
            float minSeparation = asteroid.asteroid.Radius_m + shipRadius;

            spawnProtection.Execute();

            // The 0.001 m slack absorbs float rounding in the push-out distance.
            Assert.That((ship.transform2D.Position - asteroid.transform2D.Position).Magnitude, Is.GreaterThanOrEqualTo(minSeparation - 0.001f),
                $"Protected player must be unstuck outside stationary obstacle (R={asteroid.asteroid.Radius_m}).");
        }

        /// <summary>
        /// Ship-shape stationary obstacle: the minimum separation is the sum of both ships'
        /// <c>shipConfig.Config.Geometry.CollisionRadius_m</c>.
        ///
        /// Stationary ship A at (0,0); moving ship B at (5,0) with SpawnProtection.
        /// minSep = shipB.CollisionRadius + shipA.CollisionRadius >> 5.0, and B must be pushed out.
        /// </summary>
        [Test]
        public void SpawnProtection_Unstuck_UsesShipShapedStationaryAsObstacle()
        {
            // Stationary ship A at world center.
            GameEntity stationaryShipA = CreateStationaryShip(new Vector2(0f, 0f), Vector2.Zero);

            // Moving ship B overlapping A by a wide margin (5 m apart).
            GameEntity movingShipB = CreateMovingShip(new Vector2(5f, 0f), Vector2.Zero);
            // The ships start 5 m apart, far below the sum of two radii from 18 m × 13 m hulls, so
            // push-out is required.
            movingShipB.AddSpawnProtection(DeltaTime / 2f);

            SpawnProtectionSystem spawnProtection = new SpawnProtectionSystem(_context, DeltaTime, worldWidth: 100_000f, worldHeight: 100_000f, useToroidal: false);
            float shipRadius = movingShipB.shipConfig.Config.Geometry.CollisionRadius_m;
            float stationaryShipRadius = stationaryShipA.shipConfig.Config.Geometry.CollisionRadius_m;
            // Both ships use the same test config, so this sum is twice the single collision
            // radius.
            float minSeparation = stationaryShipRadius + shipRadius;

            spawnProtection.Execute();

            Assert.That((movingShipB.transform2D.Position - stationaryShipA.transform2D.Position).Magnitude,
                Is.GreaterThanOrEqualTo(minSeparation - 0.001f),
                $"Protected player must be unstuck outside ship-shape stationary obstacle (R={stationaryShipRadius}).");
        }

        /// <summary>
        /// Empty entity with only <c>StationaryComponent</c> (no <c>TransformComponent</c>,
        /// <c>VelocityComponent</c>, <c>HealthComponent</c>...) must not crash any filter
        /// system. The filters short-circuit before any <c>hasX</c> require is hit.
        /// </summary>
        [Test]
        public void EmptyStationary_NoSystemPicksUp()
        {
            GameEntity empty = _context.CreateEntity();
            // The entity carries only StationaryComponent, so any system that reads transform,
            // velocity or health before checking the marker would throw.
            empty.AddStationary();

            PhysicsSystem physics = new PhysicsSystem(_context, TestCPrime, DeltaTime);
            DeathSystem death = new DeathSystem(_context, new LocationConfig());
            CollisionSystem collision = new CollisionSystem(_context, coefficientOfRestitution: 0.5f);

            // The three systems run interleaved 100 times so that a state left by one system
            // cannot make another pick the entity up.
            Assert.DoesNotThrow(() =>
            {
                for (int i = 0; i < 100; i++)
                {
                    physics.Execute();
                    death.Execute();
                    collision.Execute();
                }
            });

            // These checks confirm that no system attached components to the bare entity.
            Assert.That(empty.hasTransform2D, Is.False);
            Assert.That(empty.hasHealth, Is.False);
            Assert.That(empty.hasShipConfig, Is.False);
        }

        // ============================================================
        // Helpers
        // ============================================================

        private GameEntity CreateStationaryShip(Vector2 position, Vector2 velocity, GameContext? useContext = null)
        {
            // An explicit context lets a caller place the ship in another world's context; without
            // one, the fixture context is used.
            GameContext context = useContext ?? _context;
            var shipConfig = TestShipConfigFactory.CreateTestShip(
                id: "test_ship",
                name: "Test Ship",
                dryMass_t: 55f, forwardAccel_mps2: 80f,
                reverseAccel_mps2: 40f,
                lateralAccel_mps2: 60f, maxCargoMass_t: 10f,
                yawAccel_dps2: 200f, yawSpeedMax_dps: 80f,
                angularStopTime_s: 0.5f,
                length_m: 18f, width_m: 13f);

            var ship = EntityFactory.CreateShip(context, shipConfig, position);
            ship.ReplaceVelocity(velocity, 0f);
            // Momentum is velocity × dry mass × TestCPrime. For example, 200 m/s × 55 t × 1000
            // gives 11,000,000 along x. Zero velocity gives zero momentum.
            ship.ReplaceMomentum(velocity * (shipConfig.Hull.DryMass_t * TestCPrime), 0f);
            // The marker is added last, so a stationary ship carries the same components as a
            // moving one plus StationaryComponent.
            ship.AddStationary();
            return ship;
        }

        private GameEntity CreateMovingShip(Vector2 position, Vector2 velocity)
        {
            var shipConfig = TestShipConfigFactory.CreateTestShip(
                id: "test_ship",
                name: "Test Ship",
                dryMass_t: 55f, forwardAccel_mps2: 80f,
                reverseAccel_mps2: 40f,
                lateralAccel_mps2: 60f, maxCargoMass_t: 10f,
                yawAccel_dps2: 200f, yawSpeedMax_dps: 80f,
                angularStopTime_s: 0.5f,
                length_m: 18f, width_m: 13f);

            var ship = EntityFactory.CreateShip(_context, shipConfig, position);
            ship.ReplaceVelocity(velocity, 0f);
            ship.ReplaceMomentum(velocity * (shipConfig.Hull.DryMass_t * TestCPrime), 0f);
            return ship;
        }

        /// <summary>
        /// Fixture-only helper: builds a stationary asteroid without a surface
        /// configuration and marks it with <c>StationaryComponent</c>.
        /// </summary>
        private GameEntity CreateStationaryAsteroid_Pr1FixtureBypassesShapeInvariant(Vector2 position, float radius_m)
        {
            // surface is null, so the asteroid is built with no surface configuration. Only the
            // radius and position matter to the unstuck test.
            GameEntity asteroid = AsteroidFactory.CreateAsteroid(
                _context,
                position,
                Vector2.Zero,
                radius_m,
                density_kgm3: 2500f,
                asteroidType: 0,
                surface: null);
            asteroid.AddStationary();
            return asteroid;
        }
    }
}
