/*
 * Exercises the station docking state machine on a freshly initialised sector, driving it by hand
 * with explicit millisecond timestamps. Each test builds ships through EntityFactory, registers
 * them with SessionLifecycleSystem, refreshes StationProximitySystem so the dock-zone facts exist,
 * then queues dock or undock requests and calls DockingSystem.Tick at chosen times. The sequence
 * is InFlight, Docking, Docked, Undocking and back to InFlight, and the tests assert the state and
 * lock at each step. Other systems (collision, flight assist, physics, soft walls, wrap, death)
 * are run against locked ships to check they stay frozen. Rejections are read back from a
 * recording error sink, and a navigation-resolver variant of DockingSystem checks the heading
 * chosen at undock exit.
 */
using System;
using System.Linq;
using Entitas;
using MathF = System.MathF;
using NUnit.Framework;
using ALRALOR.Server.Config;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.ECS.Systems;
using ALRALOR.Shared.Math;
using ALRALOR.Shared.Physics;
using ALRALOR.Shared.Ships;
using ALRALOR.Shared.Tests.Helpers;

namespace ALRALOR.Shared.Tests.ECS
{
    /// <summary>
    /// Тесты DockingSystem на CX Prod-мире (<see cref="WorldContentTestData.LoadPerekrestok"/>, ADR-0054):
    /// конфиг несущей — Aurora (StationId=1), custom-stations.json удалён.
    /// </summary>
    [TestFixture]
    public class DockingSystemTests
    {
        /// <summary>
        /// Rebuilt in Setup for every test, so all stations and ships come from the same loaded
        /// world, and TearDown destroys every entity in it.
        /// </summary>
        private GameContext _context = null!;
        /// <summary>
        /// Used by CreatePlayerAt to accept the connection, and reused by the reconnect test to
        /// replay the same call on an existing entity.
        /// </summary>
        private SessionLifecycleSystem _session = null!;
        /// <summary>
        /// Run after every ship is placed or moved, because DockingSystem decides dock-zone and
        /// speed rejections from the proximity state this system writes, not from raw position.
        /// </summary>
        private StationProximitySystem _proximity = null!;
        /// <summary>
        /// Collects the rejections DockingSystem emits; tests read them with LastFor, CountFor or
        /// Errors to check reason code and request kind.
        /// </summary>
        private RecordingClientErrorSink _sink = null!;
        /// <summary>
        /// Reassigned by NavigationDocking in some tests; the state that matters lives in entity
        /// components, so a replacement instance can carry on with a ship the previous one docked.
        /// </summary>
        private DockingSystem _docking = null!;

        /// <summary>
        /// Clock value for connection time and the first dock tick, so timer thresholds below are
        /// T0 plus a duration, e.g. Docked at 10000 + 2000 = 12000 ms.
        /// </summary>
        private const double T0 = 10000.0;
        private const int AuroraId = 1;
        /// <summary>
        /// Expected station docking duration; DockPlayer ticks at start + 2000 and asserts Docked,
        /// so a different configured duration makes its precondition fail.
        /// </summary>
        private const double DockingMs = 2000.0;
        /// <summary>
        /// Expected undocking duration; tests tick one millisecond before and exactly at start +
        /// 2000 to pin the boundary.
        /// </summary>
        private const double UndockingMs = 2000.0;

        // ---- §22.1: исходная ориентация для путевого целевого маркера.

        [Test]
        public void NavigationBearing_IsSampledAtExit_WithoutMovingExitPointOrVelocity()
        {
            // Контракт: исходный курс — снимок из той же доменной операции выхода; позже смена цели не
            // меняет ни точку, ни векторы.
            GetStation(AuroraId).stationConfig.UndockExitSpeed_mps = 17f;
            // First pass uses the default DockingSystem without a navigation resolver, with the
            // exit speed set to 17 m/s just above, to record the plain exit position, velocity and
            // momentum as a baseline.
            GameEntity player = CreatePlayerInDockZone(AuroraId);
            double exitAt = DockPlayer(player, AuroraId);
            _docking.EnqueueUndockRequest(1u, player);
            _docking.Tick(exitAt);
            _docking.Tick(exitAt + UndockingMs);

            var expectedPosition = player.transform2D.Position;
            var expectedVelocity = player.velocity.Linear;
            var expectedMomentum = player.momentum.Linear;
            // Removed so the second ship, created with the same client id 1 at the same spot,
            // undocks through identical geometry and the baseline can be compared field by field.
            player.Destroy();

            // The resolver lambda captures both variables, so calls counts every invocation and
            // reassigning target later changes what the resolver returns.
            var calls = 0;
            var target = new Vector2(3000f, -9000f);
            // New system whose resolver counts calls and returns the captured target, letting the
            // test see exactly when the bearing is sampled.
            _docking = NavigationDocking(_ => { calls++; return target; });
            var sampled = CreatePlayerInDockZone(AuroraId);
            exitAt = DockPlayer(sampled, AuroraId);
            // Heading while docked; it must stay unchanged through Undocking until the final exit
            // tick.
            var stationHeading = sampled.transform2D.Rotation;
            _docking.EnqueueUndockRequest(1u, sampled);
            _docking.Tick(exitAt);
            // One millisecond before the undock threshold the ship is still Undocking, so the
            // resolver must not have been consulted yet.
            _docking.Tick(exitAt + UndockingMs - 1d);
            Assert.That(calls, Is.Zero, "Цель не читается до финального выхода.");
            Assert.That(sampled.transform2D.Rotation, Is.EqualTo(stationHeading));

            // Target moved after undocking began; because nothing was sampled so far, the exit
            // tick must read this new point, not the one in place when the request was made.
            target = new Vector2(-7000f, -4000f);
            // Exit tick: the resolver is called once and only the rotation changes; position,
            // velocity and momentum must equal the baseline from the first pass.
            _docking.Tick(exitAt + UndockingMs);

            Assert.That(calls, Is.EqualTo(1));
            Assert.That(sampled.transform2D.Position.X, Is.EqualTo(expectedPosition.X));
            Assert.That(sampled.transform2D.Position.Y, Is.EqualTo(expectedPosition.Y));
            Assert.That(sampled.velocity.Linear.X, Is.EqualTo(expectedVelocity.X));
            Assert.That(sampled.velocity.Linear.Y, Is.EqualTo(expectedVelocity.Y));
            Assert.That(sampled.momentum.Linear.X, Is.EqualTo(expectedMomentum.X));
            Assert.That(sampled.momentum.Linear.Y, Is.EqualTo(expectedMomentum.Y));
            // Heading points from the exit point to the target, e.g. with the exit at the origin
            // and target (-7000, -4000) the angle is atan2(-4000, -7000) ≈ -2.62 rad.
            Assert.That(sampled.transform2D.Rotation,
                Is.EqualTo(MathF.Atan2(target.Y - expectedPosition.Y, target.X - expectedPosition.X))
                    .Within(1e-6));
            // Exit sets rotation directly, so no spin is left to turn the ship further.
            Assert.That(sampled.velocity.Angular, Is.Zero);
            Assert.That(sampled.locationContext.State, Is.EqualTo(LocationState.InFlight));
            Assert.That(sampled.hasDockingLock, Is.False);
            // The successful bearing is recorded on the location context with the target point
            // itself, so later code can see which point was used.
            Assert.That(sampled.locationContext.UndockHeading, Is.Not.Null);
            Assert.That(sampled.locationContext.UndockHeading!.Position.X, Is.EqualTo(target.X));
            Assert.That(sampled.locationContext.UndockHeading.Position.Y, Is.EqualTo(target.Y));
            // Entering InFlight stamps the exit tick time, exactly undocking start + 2000 ms.
            Assert.That(sampled.locationContext.EnteredStateAtMs,
                Is.EqualTo(exitAt + UndockingMs));
        }

        /// <summary>
        /// Each case gives the resolver something that cannot yield a direction: no target, a NaN
        /// component, an infinite component, or the exit point itself, where the direction vector
        /// is zero.
        /// </summary>
        [TestCase("none")]
        [TestCase("nan")]
        [TestCase("infinity")]
        [TestCase("coincident")]
        public void UnusableNavigationBearing_KeepsOutwardHeading(string scenario)
        {
            // Baseline pass with the default system records the outward exit position and heading
            // without any navigation input.
            var player = CreatePlayerInDockZone(AuroraId);
            var exitAt = DockPlayer(player, AuroraId);
            _docking.EnqueueUndockRequest(1u, player);
            _docking.Tick(exitAt);
            _docking.Tick(exitAt + UndockingMs);
            var exit = player.transform2D.Position;
            var heading = player.transform2D.Rotation;
            // Freed so the retry below with the same client id produces the same exit point, which
            // the "coincident" case reuses as its target.
            player.Destroy();

            // "none" falls through to the default arm, a null Vector2?, which makes
            // NavigationDocking's resolver return null as well.
            Vector2? target = scenario switch
            {
                "nan" => new Vector2(float.NaN, 1f),
                "infinity" => new Vector2(0f, float.PositiveInfinity),
                "coincident" => exit,
                _ => default(Vector2?)
            };
            // Resolver returns the scenario's target for every ship; only the second undock sees
            // it.
            _docking = NavigationDocking(_ => target);
            player = CreatePlayerInDockZone(AuroraId);
            exitAt = DockPlayer(player, AuroraId);
            _docking.EnqueueUndockRequest(1u, player);
            _docking.Tick(exitAt);
            _docking.Tick(exitAt + UndockingMs);

            // In all four cases the exit point, outward heading and empty UndockHeading must match
            // the baseline, as if no resolver existed.
            Assert.That(player.transform2D.Position.X, Is.EqualTo(exit.X));
            Assert.That(player.transform2D.Position.Y, Is.EqualTo(exit.Y));
            Assert.That(player.transform2D.Rotation, Is.EqualTo(heading));
            Assert.That(player.locationContext.UndockHeading, Is.Null);
        }

        /// <summary>
        /// Four ways of leaving the previous undock result behind: replacing the context into
        /// Docking or InFlight, removing and re-adding it, or starting a new entity for a new
        /// client.
        /// </summary>
        [TestCase("replace-docking")]
        [TestCase("replace-flight")]
        [TestCase("remove-add")]
        [TestCase("new-player")]
        public void PreviousUndockHeading_DoesNotSurviveLocationReset(string reset)
        {
            // Fixed usable target, so the first undock always stores a heading that the reset must
            // then drop.
            _docking = NavigationDocking(_ => new Vector2(-7000f, -4000f));
            // Новая entity и новый session id — разные ситуации, но сам факт наследования успешного
            // компонента тестируется во всех вариантах.
            var player = CreatePlayerInDockZone(AuroraId);
            var exitAt = DockPlayer(player, AuroraId);
            _docking.EnqueueUndockRequest(1u, player);
            _docking.Tick(exitAt);
            _docking.Tick(exitAt + UndockingMs);
            // Precondition: the heading must exist before the reset, otherwise the final null
            // check would prove nothing.
            Assert.That(player.locationContext.UndockHeading, Is.Not.Null);

            switch (reset)
            {
                case "replace-docking":
                    // Replace calls pass null for the fourth argument explicitly, one millisecond
                    // after the exit time.
                    player.ReplaceLocationContext(LocationState.Docking, AuroraId,
                        exitAt + UndockingMs + 1d, null);
                    break;
                case "replace-flight":
                    player.ReplaceLocationContext(LocationState.InFlight, 0,
                        exitAt + UndockingMs + 1d, null);
                    break;
                case "remove-add":
                    // Remove followed by Add with three arguments, leaving UndockHeading to
                    // whatever the add path sets.
                    player.RemoveLocationContext();
                    player.AddLocationContext(LocationState.InFlight, 0,
                        exitAt + UndockingMs + 1d);
                    break;
                case "new-player":
                    // Новый запрос у новой entity моделирует новый authoritative runtime session.
                    player.Destroy();
                    // Fresh entity with client id 2; it never undocked, so its context must start
                    // without a heading.
                    player = CreatePlayerInDockZone(AuroraId, clientId: 2u);
                    break;
            }

            // Shared check for all four cases that no earlier success is inherited through the
            // component.
            Assert.That(player.locationContext.UndockHeading, Is.Null,
                "Новая локация/сессия не наследует успех прежней отстыковки из компонента Entitas.");
        }

        /// <summary>
        /// Builds a DockingSystem wired like Setup, plus a null fourth argument and a navigation
        /// resolver. The resolver wraps any non-null point from target into a
        /// NavigationTargetResolution with a Project-kind target (project id 7) and the resolver's
        /// sector id; a null point makes it return null. Tests use the target delegate to count
        /// calls and choose bad inputs.
        /// </summary>
        private DockingSystem NavigationDocking(Func<GameEntity, Vector2?> target)
        {
            var cardsResolver = new SectorAddressResolver(_context);
            // The contract catalog and sector address resolver are built new each time, so cards
            // generated on Docked look the same as with the Setup instance.
            return new DockingSystem(
                _context,
                new AvailableContractsLifecycleSystem(
                    new ContractGenerationSystemStub(cardsResolver,
                        ContractOfferCatalogLoader.LoadDefault()),
                    cardsResolver),
                _sink, null,
                player => target(player) is { } point
                    ? new NavigationTargetResolution(
                        new CurrentTargetComponent
                        {
                            Kind = TargetKind.Project,
                            ProjectId = 7
                        },
                        cardsResolver.SectorId,
                        point)
                    : null);
        }

        [SetUp]
        public void Setup()
        {
            // Fresh context per test, so no entities or components leak between cases.
            _context = new GameContext();
            // Must run before the systems are built, because stations are created here and
            // GetStation, proximity and docking all look them up in the context.
            SectorInitializationSystem.Initialize(_context, WorldContentTestData.LoadPerekrestok());
            _session = new SessionLifecycleSystem(_context);
            _proximity = new StationProximitySystem(_context);
            _sink = new RecordingClientErrorSink();
            // One address resolver feeds both the contract generator and the lifecycle system, so
            // generated cards and pool station address agree on sector identity.
            var cardsResolver = new SectorAddressResolver(_context);
            // Карточки приходят из каталога контрактов.
            _docking = new DockingSystem(
                _context,
                new AvailableContractsLifecycleSystem(
                    new ContractGenerationSystemStub(cardsResolver,
                        ContractOfferCatalogLoader.LoadDefault()),
                    cardsResolver),
                _sink);
        }

        [TearDown]
        public void TearDown()
        {
            // Removes every ship and station so the next Setup starts from an empty world.
            _context.DestroyAllEntities();
        }

        /// <summary>
        /// First throws when no station has that id, so a missing station fails the test
        /// immediately instead of producing a null.
        /// </summary>
        private GameEntity GetStation(int stationId)
            => _context.GetEntities(GameMatcher.StationConfig)
                .First(s => s.stationConfig.Id == stationId);

        /// <summary>
        /// Places a ship 100 m east of the station centre, which the tests treat as inside the dock
        /// zone; the outside-zone test uses 1000 m.
        /// </summary>
        private GameEntity CreatePlayerInDockZone(int stationId, uint clientId = 1u)
        {
            var station = GetStation(stationId).stationConfig;
            var zone = new Vector2(station.Position.X + 100f, station.Position.Y);
            return CreatePlayerAt(zone, clientId);
        }

        /// <summary>
        /// Creates a Strizh-config ship with a 6 SCU bay, accepts its connection at T0 and runs
        /// proximity once, so the ship is InFlight with fresh proximity facts before any request.
        /// </summary>
        private GameEntity CreatePlayerAt(Vector2 position, uint clientId = 1u)
        {
            var config = PlayerSessionTestFixture.CreateStrizhConfig(bayCapacityScu: 6f);
            // The factory takes the client id as int, while the docking API and error sink use
            // uint, hence the cast.
            var player = EntityFactory.CreateShip(_context, config, position, 0f, (int)clientId);
            // T0 как «сейчас»: stale-guard дефолта _proximity.Execute() сравнивает SourceAtMs с T0.
            _session.OnConnectionAccepted(player, "Test Pilot", config, T0);
            // Without this pass the dock request would be judged against missing or stale
            // proximity data and rejected.
            _proximity.Execute();
            return player;
        }

        /// <summary>Довести игрока до Docked у указанной станции. Возвращает момент Docked.</summary>
        private double DockPlayer(GameEntity player, int stationId, uint clientId = 1u,
            double startMs = T0)
        {
            // The request is only queued; nothing happens until Tick drains the queue at startMs.
            _docking.EnqueueDockRequest(clientId, player, stationId);
            _docking.Tick(startMs);
            Assert.That(player.locationContext.State, Is.EqualTo(LocationState.Docking),
                "pre-condition: Docking");
            // Docked is expected exactly at start + 2000 ms, e.g. 10000 + 2000 = 12000 for the
            // default start.
            var dockedAt = startMs + DockingMs;
            _docking.Tick(dockedAt);
            Assert.That(player.locationContext.State, Is.EqualTo(LocationState.Docked),
                "pre-condition: Docked");
            // Callers use the returned Docked time as the base for later undock ticks.
            return dockedAt;
        }

        // ---- §4.1 стыковка: success

        [Test]
        public void AcceptedDieselPony_ClearsStationCollisionAndCompletesDocking()
        {
            // Контракт: корпус Diesel Pony не входит в окружность несущей и после шага CollisionSystem,
            // удерживаемый DockingLock, остаётся на месте.
            var station = GetStation(AuroraId);
            // Config named as the pony by the test; its collision radius is what CollisionSystem
            // must use.
            var pony = ShipCatalogTestData.CanonStrizh();
            var stationRadius = station.shipConfig.Config.Geometry.CollisionRadius_m;
            var ponyRadius = pony.Geometry.CollisionRadius_m;
            // One metre of clearance between the two collision circles, so collision has no
            // overlap to resolve before the lock exists.
            var distance = stationRadius + ponyRadius + 1f;
            // Guard that the clear point still lies inside the dock radius; otherwise the dock
            // request below would be rejected for zone reasons.
            Assert.That(distance, Is.LessThan(station.stationConfig.DockRadius_m),
                "Diesel Pony needs a collision-free approach point inside the live docking zone.");

            var position = new Vector2(station.stationConfig.Position.X + distance,
                station.stationConfig.Position.Y);
            var player = EntityFactory.CreateShip(_context, pony, position, 0f, clientId: 1);
            _session.OnConnectionAccepted(player, "Pony Pilot", pony, serverNowMs: T0);
            _proximity.Execute();

            // Collision pass before any request: with a 1 m gap the ship must not be pushed.
            new CollisionSystem(_context, coefficientOfRestitution: 0.5f).Execute();
            Assert.That(player.transform2D.Position.X,
                Is.EqualTo(position.X).Within(0.001f),
                "The station must not repel Diesel Pony before the docking request.");

            _docking.EnqueueDockRequest(1u, player, AuroraId);
            _docking.Tick(T0);
            Assert.That(player.locationContext.State,
                Is.EqualTo(LocationState.Docking));
            // The lock is set on the same tick the request is accepted, before the Docking timer
            // runs.
            Assert.That(player.hasDockingLock, Is.True);
            // Second collision pass with the lock in place; position must still match within 1 mm.
            new CollisionSystem(_context, coefficientOfRestitution: 0.5f).Execute();
            Assert.That(player.transform2D.Position.X,
                Is.EqualTo(position.X).Within(0.001f),
                "DockingLock must keep Diesel Pony from being displaced at the station.");

            // 12000 ms equals T0 + DockingMs, the exact Docked threshold.
            _docking.Tick(12000d);
            Assert.That(player.locationContext.State,
                Is.EqualTo(LocationState.Docked));
        }

        [Test]
        public void AcceptedDieselPony_CollisionSystemUsesConfiguredRadiusAtFormerStrizhBoundary()
        {
            // Контракт: CollisionSystem читает CollisionRadius_m из конфигурации Diesel Pony;
            // корабль снаружи бывшей оболочки Стрижа, но внутри оболочки Pony получает толчок от станции.
            var station = GetStation(AuroraId);
            // Only its collision radius is used, to compare against a smaller reference radius.
            var pony = ShipCatalogTestData.CanonStrizh();
            var stationRadius = station.shipConfig.Config.Geometry.CollisionRadius_m;
            var ponyRadius = pony.Geometry.CollisionRadius_m;
            // Fixed reference radius for the earlier hull; the test only relies on it being
            // smaller than the pony radius.
            var strizhRadius = MathF.Sqrt(785f) * 0.5f;
            Assert.That(ponyRadius, Is.GreaterThan(strizhRadius),
                "Предусловие: принятый корпус Pony шире прежней оболочки Стрижа.");
            // Midpoint between the two radii, so the gap from the station surface is larger than
            // the old radius but smaller than the new one, and only a collision check using the
            // pony radius sees overlap.
            var distance = (strizhRadius + ponyRadius) * 0.5f;
            var position = new Vector2(
                station.stationConfig.Position.X + stationRadius + distance,
                station.stationConfig.Position.Y);
            // No session or proximity setup here, since CollisionSystem alone is under test.
            var player = EntityFactory.CreateShip(_context, pony, position, 0f, clientId: 1);

            new CollisionSystem(_context, coefficientOfRestitution: 0.5f).Execute();

            // Ship sits on the +X side of the station, so being pushed outward shows up as a
            // larger X.
            Assert.That(player.transform2D.Position.X, Is.GreaterThan(position.X),
                "Точка снаружи старого, но внутри нового радиуса должна дать толчок: CollisionSystem обязан читать CollisionRadius_m из конфигурации Pony.");
        }

        [Test]
        public void AcceptedDieselPony_ExactStationTangencyCompletesDockingWithoutDisplacement()
        {
            var station = GetStation(AuroraId);
            var pony = ShipCatalogTestData.CanonStrizh();
            // Radii sum exactly: the circles touch with zero gap.
            var distance = station.shipConfig.Config.Geometry.CollisionRadius_m
                + pony.Geometry.CollisionRadius_m;
            var position = new Vector2(station.stationConfig.Position.X + distance,
                station.stationConfig.Position.Y);
            var player = EntityFactory.CreateShip(_context, pony, position, 0f, clientId: 1);
            _session.OnConnectionAccepted(player, "Tangent Pony Pilot", pony,
                serverNowMs: T0);
            _proximity.Execute();

            // At exact tangency the overlap is zero, so the ship must not move even by rounding.
            new CollisionSystem(
                _context,
                coefficientOfRestitution: 0.5f).Execute();
            Assert.That(player.transform2D.Position.X,
                Is.EqualTo(position.X).Within(0.001f),
                "Нулевой зазор на касании оболочек не должен создавать дрожание или выталкивание.");

            _docking.EnqueueDockRequest(1u, player, AuroraId);
            _docking.Tick(T0);
            // T0 + 2000: the ship must reach Docked despite touching the station hull.
            _docking.Tick(12000d);

            Assert.That(player.locationContext.State, Is.EqualTo(LocationState.Docked),
                "Касание оболочки на границе не должно лишать Pony доступной стыковки.");
        }

        [Test]
        public void Dock_ResetsTypedYawLatch_ToTorqueNeutral()
        {
            var player = CreatePlayerInDockZone(AuroraId);
            // Leaves the yaw latch in the heading kind with a 2.2 rad target, so the test can see
            // the docking tick reset the kind itself and not just the value.
            player.SetLastPilotHeading(0f, 0f, 0f, headingTargetRad: 2.2f);

            _docking.EnqueueDockRequest(1u, player, AuroraId);
            _docking.Tick(T0);

            // After the T0 tick the latch kind must be TorqueFraction with zero input, the neutral
            // yaw command.
            Assert.That(player.flightAssist.LastPilotYawKind, Is.EqualTo(YawCommandKind.TorqueFraction),
                "Докинг обязан сбросить ДИСКРИМИНАТОР латча (единая нейтраль TORQUE_FRACTION(0)).");
            Assert.That(player.flightAssist.LastPilotYaw_Input, Is.EqualTo(0f),
                "Payload-курс не должен пережить докинг.");
        }

        [Test]
        public void DockRequest_Valid_TransitionsToDocking_FreezesAndLocks()
        {
            var player = CreatePlayerInDockZone(AuroraId);
            // Non-zero motion before the request: 3 m/s forward, 0.1 rad/s spin, with momentum
            // kept consistent as 3 × mass.
            player.ReplaceVelocity(new Vector2(3f, 0f), 0.1f);
            player.ReplaceMomentum(new Vector2(3f * player.mass.Mass_kg, 0f), 0.1f);
            player.ReplaceControlState(0.5f, 0f, 0f, 0.2f);
            // Both live controls and the flight-assist copy of pilot input are loaded, so each
            // freeze assertion below has something to clear.
            player.SetLastPilotInput(thrust: 0.5f, strafe_x: 0f, strafe_y: 0f, yaw_input: 0.2f);

            _docking.EnqueueDockRequest(1u, player, AuroraId);
            _docking.Tick(T0);

            Assert.That(player.locationContext.State, Is.EqualTo(LocationState.Docking));
            Assert.That(player.locationContext.StationIdOrZero, Is.EqualTo(AuroraId));
            // The Docking state is stamped with the tick time of acceptance, T0.
            Assert.That(player.locationContext.EnteredStateAtMs, Is.EqualTo(T0));
            Assert.That(player.hasDockingLock, Is.True, "DockingLock ставится на T1");
            Assert.That(player.velocity.Linear.Magnitude, Is.EqualTo(0f), "freeze: velocity = 0");
            Assert.That(player.velocity.Angular, Is.EqualTo(0f));
            Assert.That(player.momentum.Linear.Magnitude, Is.EqualTo(0f), "freeze: momentum = 0");
            Assert.That(player.controlState.Thrust, Is.EqualTo(0f), "freeze: ControlState = 0");
            Assert.That(player.flightAssist.LastPilotThrust, Is.EqualTo(0f), "freeze: LastPilot* = 0 (урок U2-239)");
            // A state change must mark the session dirty so it is sent to the client.
            Assert.That(player.hasIsPlayerSessionDirty, Is.True, "смена State → dirty-флаг");
            Assert.That(_sink.Errors, Is.Empty);
        }

        [Test]
        public void DockRequest_SpoofedStationId_EmitsUnknownStation_WithoutThrowing()
        {
            var player = CreatePlayerInDockZone(AuroraId);

            // Id 9999 belongs to no station in the loaded world.
            _docking.EnqueueDockRequest(1u, player, stationId: 9999);
            // A bad id from a client must become a rejection, not an exception out of Tick.
            Assert.DoesNotThrow(() => _docking.Tick(T0),
                "спуфнутый id не должен ронять игровой цикл");

            Assert.That(player.locationContext.State, Is.EqualTo(LocationState.InFlight),
                "состояние не меняется");
            Assert.That(player.hasDockingLock, Is.False);
            // The rejection carries both the reason and which kind of request it answers.
            var err = _sink.LastFor(player);
            Assert.That(err, Is.Not.Null);
            Assert.That(err!.Reason, Is.EqualTo(DockingReasonCodes.UnknownStation));
            Assert.That(err.RequestKind, Is.EqualTo(DockingReasonCodes.RequestKindDock));
        }

        [Test]
        public void DockRequest_WhenAlreadyDocked_EmitsInvalidState()
        {
            var player = CreatePlayerInDockZone(AuroraId);
            // Docked at T0 + 2000; the second request arrives 100 ms later.
            DockPlayer(player, AuroraId);

            _docking.EnqueueDockRequest(1u, player, stationId: AuroraId);
            _docking.Tick(T0 + DockingMs + 100.0);

            Assert.That(player.locationContext.State, Is.EqualTo(LocationState.Docked),
                "состояние не меняется");
            var err = _sink.LastFor(player);
            Assert.That(err, Is.Not.Null);
            // Docking while already docked is a state error, not a zone or speed error.
            Assert.That(err!.Reason, Is.EqualTo(DockingReasonCodes.InvalidState));
            Assert.That(err.RequestKind, Is.EqualTo(DockingReasonCodes.RequestKindDock));
        }

        [Test]
        public void DockRequest_OutsideDockZone_EmitsNotInDockZone()
        {
            var station = GetStation(AuroraId).stationConfig;
            // Дальше dock-зоны станции.
            var outside = new Vector2(station.Position.X + 1000f, station.Position.Y);
            // 1000 m east of the station, which the test treats as outside the dock zone.
            var player = CreatePlayerAt(outside);

            _docking.EnqueueDockRequest(1u, player, AuroraId);
            _docking.Tick(T0);

            Assert.That(player.locationContext.State, Is.EqualTo(LocationState.InFlight));
            var err = _sink.LastFor(player);
            Assert.That(err, Is.Not.Null);
            Assert.That(err!.Reason, Is.EqualTo(DockingReasonCodes.NotInDockZone));
        }

        [Test]
        public void DockRequest_SpeedAboveThreshold_EmitsSpeedTooHigh()
        {
            var player = CreatePlayerInDockZone(AuroraId);
            // 50 m/s set directly; the following proximity pass records the speed as well as the
            // position.
            player.ReplaceVelocity(new Vector2(50f, 0f), 0f);
            _proximity.Execute(); // сервер-факт о проходе соответствует v > threshold

            _docking.EnqueueDockRequest(1u, player, AuroraId);
            _docking.Tick(T0);

            Assert.That(player.locationContext.State, Is.EqualTo(LocationState.InFlight));
            var err = _sink.LastFor(player);
            Assert.That(err, Is.Not.Null);
            Assert.That(err!.Reason, Is.EqualTo(DockingReasonCodes.SpeedTooHigh));
        }

        [Test]
        public void DockRequest_DoubleSameTick_SecondRejectedWithInvalidState()
        {
            var player = CreatePlayerInDockZone(AuroraId);

            // Two identical requests in the same tick: the first moves the ship to Docking, so the
            // second is checked against Docking and rejected.
            _docking.EnqueueDockRequest(1u, player, AuroraId);
            _docking.EnqueueDockRequest(1u, player, AuroraId);
            _docking.Tick(T0);

            Assert.That(player.locationContext.State, Is.EqualTo(LocationState.Docking));
            // Exactly one error proves the first request was accepted and only the second failed.
            Assert.That(_sink.CountFor(player), Is.EqualTo(1), "ровно один отказ на второй запрос");
            Assert.That(_sink.LastFor(player)!.Reason, Is.EqualTo(DockingReasonCodes.InvalidState));
        }

        // ---- §4.1 стыковка: переходы за тик

        [Test]
        public void Tick_DockingTimer_TransitionsExactlyAtDuration_AndGeneratesPool()
        {
            var player = CreatePlayerInDockZone(AuroraId);
            _docking.EnqueueDockRequest(1u, player, AuroraId);
            _docking.Tick(T0);

            // T0 + 1999 ms: still Docking and no contract pool yet.
            _docking.Tick(T0 + DockingMs - 1.0);
            Assert.That(player.locationContext.State, Is.EqualTo(LocationState.Docking), "за 1 мс до порога — ещё Docking");
            Assert.That(player.hasAvailableContracts, Is.False, "пул не создаётся до Docked");

            // T0 + 2000 ms: the switch happens exactly at the threshold, so the comparison
            // includes equality.
            _docking.Tick(T0 + DockingMs);
            Assert.That(player.locationContext.State, Is.EqualTo(LocationState.Docked), "на пороге — Docked");
            Assert.That(player.locationContext.EnteredStateAtMs, Is.EqualTo(T0 + DockingMs));
            Assert.That(player.hasDockingLock, Is.True, "лок держится в Docked");

            // LocationContextSystem (Docked) → AvailableContractsLifecycleSystem → генератор (§7).
            Assert.That(player.hasAvailableContracts, Is.True, "OnDocked → GenerateForStation (§7)");
            // Pool is tied to this station's sector address.
            Assert.That(player.availableContracts.Station, Is.EqualTo(SectorAddressTestFixture.Perekrestok(AuroraId)));
            // A single card is expected from the default catalog at this station.
            Assert.That(player.availableContracts.Cards, Has.Count.EqualTo(1),
                "FTUE-эксклюзив Авроры (§6.4 ветка 2)");
        }

        // ---- §4.2 отстыковка

        [Test]
        public void UndockRequest_WhenInFlight_EmitsNotDocked()
        {
            var player = CreatePlayerInDockZone(AuroraId);

            // Undock from InFlight has nothing to undo and must be refused.
            _docking.EnqueueUndockRequest(1u, player);
            _docking.Tick(T0);

            Assert.That(player.locationContext.State, Is.EqualTo(LocationState.InFlight));
            var err = _sink.LastFor(player);
            Assert.That(err, Is.Not.Null);
            Assert.That(err!.Reason, Is.EqualTo(DockingReasonCodes.NotDocked));
            // Undock refusals use the undock request kind, unlike the dock refusals above.
            Assert.That(err.RequestKind, Is.EqualTo(DockingReasonCodes.RequestKindUndock));
        }

        [Test]
        public void UndockRequest_Docked_TransitionsToUndocking_RemovesPool()
        {
            var player = CreatePlayerInDockZone(AuroraId);
            var dockedAt = DockPlayer(player, AuroraId);
            Assert.That(player.hasAvailableContracts, Is.True, "pre-condition: пул есть");

            _docking.EnqueueUndockRequest(1u, player);
            // Undock 500 ms after docking: the ship enters Undocking and its pool is removed at
            // once.
            _docking.Tick(dockedAt + 500.0);

            Assert.That(player.locationContext.State, Is.EqualTo(LocationState.Undocking));
            Assert.That(player.hasAvailableContracts, Is.False, "OnUndocking → RemoveAvailableContracts (§7)");
            // The lock stays through Undocking; only the final switch to InFlight releases it.
            Assert.That(player.hasDockingLock, Is.True, "лок снимается только на Undocking→InFlight");
        }

        [Test]
        public void Undock_WithActiveContract_PreservesContractAndCargo_RemovesPool()
        {
            // §2/§5/§7: активный контракт и груз переживают отстыковку —
            // MVP-контракт НЕ фейлится лишь потому, что Стриж отстыковался своей волей.
            var player = CreatePlayerInDockZone(AuroraId);
            // Active contract id 42 from this station to station 2, with cargo matching the 4
            // units placed in the hold just below.
            player.AddActiveContract(42u, "cargo",
                SectorAddressTestFixture.Perekrestok(AuroraId),
                SectorAddressTestFixture.Perekrestok(2),
                "potable_water", 4f, 380L, 0L, 910d, 10d, "E", true);
            player.cargoHold.Bay.Contents["potable_water"] = 4f;

            // Origin differs from destination, so Docked still generates an available pool here.
            var dockedAt = DockPlayer(player, AuroraId);
            Assert.That(player.hasAvailableContracts, Is.True,
                "pre-condition: пул есть (origin ≠ destination)");

            _docking.EnqueueUndockRequest(1u, player);
            _docking.Tick(dockedAt + 100.0);
            // Undock start + 2000 ms completes the exit.
            _docking.Tick(dockedAt + 100.0 + UndockingMs); // → InFlight

            Assert.That(player.locationContext.State, Is.EqualTo(LocationState.InFlight));
            Assert.That(player.hasAvailableContracts, Is.False, "available-пул снят");
            Assert.That(player.hasActiveContract, Is.True, "активный контракт сохранён");
            Assert.That(player.activeContract.ContractId, Is.EqualTo(42u));
            // Cargo and contract survive while the available pool is gone, showing the two are
            // handled separately.
            Assert.That(player.cargoHold.Bay.Contents["potable_water"], Is.EqualTo(4.0f),
                "груз трюма сохранён");
        }

        [Test]
        public void Tick_UndockingTimer_ReleasesLockAndReturnsToInFlight()
        {
            var player = CreatePlayerInDockZone(AuroraId);
            var dockedAt = DockPlayer(player, AuroraId);
            _docking.EnqueueUndockRequest(1u, player);
            _docking.Tick(dockedAt + 100.0);
            // Undocking start is the tick that accepted the request, dockedAt + 100.
            var undockingStart = dockedAt + 100.0;

            // One millisecond before the threshold the ship must still be Undocking.
            _docking.Tick(undockingStart + UndockingMs - 1.0);
            Assert.That(player.locationContext.State, Is.EqualTo(LocationState.Undocking),
                "за 1 мс до порога — ещё Undocking");

            _docking.Tick(undockingStart + UndockingMs);
            Assert.That(player.locationContext.State, Is.EqualTo(LocationState.InFlight));
            // Leaving the station clears the station id to 0.
            Assert.That(player.locationContext.StationIdOrZero, Is.EqualTo(0));
            Assert.That(player.hasDockingLock, Is.False, "лок снят");
            Assert.That(player.hasIsPlayerSessionDirty, Is.True);
        }

        [Test]
        public void Redock_AfterFullUndockCycle_Succeeds()
        {
            var player = CreatePlayerInDockZone(AuroraId);
            var dockedAt = DockPlayer(player, AuroraId);
            _docking.EnqueueUndockRequest(1u, player);
            _docking.Tick(dockedAt + 100.0);
            var undockingStart = dockedAt + 100.0;
            _docking.Tick(undockingStart + UndockingMs);
            Assert.That(player.locationContext.State, Is.EqualTo(LocationState.InFlight), "pre-condition");

            // Обратно к станции: позиция из зоны + snap + сервер-факт прохода (перелёт опущен).
            var station = GetStation(AuroraId).stationConfig;
            // Moves the ship back to the dock-zone point and stops it, since the exit point lies
            // beyond the dock radius.
            player.ReplaceTransform2D(new Vector2(station.Position.X + 100f, station.Position.Y), 0f);
            player.ReplaceVelocity(Vector2.Zero, 0f);
            // Fresh proximity facts for the new position, needed before the dock request is
            // judged.
            _proximity.Execute();

            _docking.EnqueueDockRequest(1u, player, AuroraId);
            // 500 ms after reaching InFlight a new Docking must start normally.
            _docking.Tick(undockingStart + UndockingMs + 500.0);

            Assert.That(player.locationContext.State, Is.EqualTo(LocationState.Docking), "повторная стыковка проходит");
            Assert.That(player.hasDockingLock, Is.True);
        }

        // ---- §4.3 persistence-гейты

        [Test]
        public void Reconnect_WhileDocked_PreservesStateAndPool()
        {
            var player = CreatePlayerInDockZone(AuroraId);
            var dockedAt = DockPlayer(player, AuroraId);
            // Pool generation time is recorded so a regenerated pool would show up as a changed
            // timestamp.
            var poolGeneratedAt = player.availableContracts.GeneratedAtMs;

            // Повтор OnConnectionAccepted = reconnect.
            _session.OnConnectionAccepted(player, "Test Pilot",
                PlayerSessionTestFixture.CreateStrizhConfig(6f), serverNowMs: dockedAt + 5_000.0);

            Assert.That(player.locationContext.State, Is.EqualTo(LocationState.Docked), "состояние сохранено");
            Assert.That(player.locationContext.StationIdOrZero, Is.EqualTo(AuroraId));
            Assert.That(player.hasDockingLock, Is.True, "лок сохранён");
            Assert.That(player.hasAvailableContracts, Is.True, "пул сохранён");
            Assert.That(player.availableContracts.GeneratedAtMs, Is.EqualTo(poolGeneratedAt),
                "пул НЕ перегенерирован");

            // DockingSystem продолжает штатно: игрок остаётся в Docked.
            _docking.Tick(dockedAt + 6_000.0);
            Assert.That(player.locationContext.State, Is.EqualTo(LocationState.Docked));
        }

        // ---- §4.4 proximity-гейт как backstop-инвариант

        [Test]
        public void Proximity_LockedPlayer_EmitsNoEvents()
        {
            var player = CreatePlayerInDockZone(AuroraId);
            var station = GetStation(AuroraId).stationConfig;
            DockPlayer(player, AuroraId);
            // Events from the docking approach are cleared, so only events from the passes below
            // would count.
            player.stationProximity.PendingEvents.Clear();

            // Игрок заморожен в Docked; принудительно переносим его далеко от станции и тикаем
            // дважды: событий быть не может.
            player.ReplaceTransform2D(new Vector2(station.Position.X + 20000f, station.Position.Y), 0f);
            _proximity.Execute();
            _proximity.Execute();

            Assert.That(player.stationProximity.PendingEvents, Is.Empty,
                "DockingLock исключает игрока из StationProximitySystem (NoneOf)");
        }

        // ---- §4.5 интеграция с полётной физикой

        [Test]
        public void Freeze_ThrustInputThroughFaAndPhysics_ShipDoesNotMove()
        {
            var player = CreatePlayerInDockZone(AuroraId);
            DockPlayer(player, AuroraId);
            var posBefore = player.transform2D.Position;

            // Симулируем залипший ввод: замороженный корабль не двигается даже при ненулевом ControlState/LastPilot.
            player.SetLastPilotInput(thrust: 1f, strafe_x: 0f, strafe_y: 0f, yaw_input: 0f);
            player.ReplaceControlState(1f, 0f, 0f, 0f);
            // Speed-of-light limit passed to both systems; 30 steps give stuck input ample time to
            // move an unlocked ship.
            var fa = new FlightAssistSystem(_context, speedOfLight_mps: 5000f);
            var physics = new PhysicsSystem(_context, speedOfLight_mps: 5000f);
            for (var i = 0; i < 30; i++)
            {
                fa.Execute();
                physics.Execute();
            }

            Assert.That(player.transform2D.Position.X, Is.EqualTo(posBefore.X), "позиция не меняется");
            Assert.That(player.transform2D.Position.Y, Is.EqualTo(posBefore.Y));
            Assert.That(player.velocity.Linear.Magnitude, Is.EqualTo(0f), "скорость остаётся нулевой");
        }

        [Test]
        public void Undock_AuroraExitGeometry_DistanceDirectionHeadingSpeed()
        {
            // Client id 7 is used so the exit does not rely on the default id 1.
            var player = CreatePlayerInDockZone(AuroraId, clientId: 7);
            var dockedAt = DockPlayer(player, AuroraId, clientId: 7);

            _docking.EnqueueUndockRequest(7u, player);
            _docking.Tick(dockedAt + 100.0);
            _docking.Tick(dockedAt + 100.0 + UndockingMs);
            Assert.That(player.locationContext.State, Is.EqualTo(LocationState.InFlight), "pre-condition");

            var cfg = GetStation(AuroraId).stationConfig;
            var dx = player.transform2D.Position.X - cfg.Position.X;
            var dy = player.transform2D.Position.Y - cfg.Position.Y;
            // Distance of the exit point from the station centre, compared with the configured
            // exit distance to within 1 cm.
            var dist = MathF.Sqrt(dx * dx + dy * dy);
            Assert.That(dist, Is.EqualTo(cfg.UndockExitDistance_m).Within(0.01f), "дистанция = UndockExitDistance_m");
            Assert.That(dist, Is.GreaterThan(cfg.DockRadius_m),
                "точка выхода за dock-зоной (spec §6: UndockExitDistance_m > DockRadius_m)");

            // Выход в конусе ±15° вокруг направления причала.
            var dotSouth = (dx * (-1f) + dy * 0f) / dist;
            // Dot product with the unit vector (-1, 0) must be at least cos 15° ≈ 0.966, so the
            // exit direction lies within 15° of negative X.
            Assert.That(dotSouth, Is.GreaterThanOrEqualTo(MathF.Cos(15f * MathF.PI / 180f)),
                "выход в конусе ±15° вокруг направления причала (юг для Авроры)");

            // Курс после выхода направлен от станции.
            var heading = player.transform2D.Rotation;
            // Projection of the heading on the outward radial unit vector; within 1e-3 of 1 means
            // at most about 2.6° off outward.
            var dotHeading = (MathF.Cos(heading) * dx + MathF.Sin(heading) * dy) / dist;
            Assert.That(dotHeading, Is.EqualTo(1f).Within(1e-3f),
                "heading — носом прочь от станции");

            // This test expects the configured exit speed to be zero, so velocity, spin and
            // momentum all stay zero.
            Assert.That(player.velocity.Linear.Magnitude, Is.EqualTo(0f), "UndockExitSpeed_mps = 0");
            Assert.That(player.velocity.Angular, Is.EqualTo(0f));
            Assert.That(player.momentum.Linear.Magnitude, Is.EqualTo(0f));

            // Тики после выхода: точка выхода лежит за dock-зоной — свежего DockReady быть не должно.
            player.stationProximity.PendingEvents.Clear();
            // Two passes at the exit point; because it lies beyond the dock radius, no fresh
            // DockReady may appear.
            _proximity.Execute();
            _proximity.Execute();
            Assert.That(
                player.stationProximity.PendingEvents.Select(e => e.EventType),
                Has.None.EqualTo(StationProximityEventType.DockReady),
                "на точке undock-выхода нет свежего DockReady (дребезга)");
        }

        [Test]
        public void Undock_TwoPlayersSameTick_ExitPositionsDiffer()
        {
            // Both ships are created at the same point, so any separation at exit comes from the
            // undock geometry itself.
            var p1 = CreatePlayerInDockZone(AuroraId);
            var p2 = CreatePlayerInDockZone(AuroraId, clientId: 2);
            DockPlayer(p1, AuroraId);
            // The second DockPlayer repeats the same tick times; both ships reach Docked at T0 +
            // 2000.
            var dockedAt = DockPlayer(p2, AuroraId, clientId: 2);

            _docking.EnqueueUndockRequest(1u, p1);
            _docking.EnqueueUndockRequest(2u, p2);
            // Both undocks are accepted and completed in the same ticks.
            _docking.Tick(dockedAt + 100.0);
            _docking.Tick(dockedAt + 100.0 + UndockingMs);

            Assert.That(p1.locationContext.State, Is.EqualTo(LocationState.InFlight));
            Assert.That(p2.locationContext.State, Is.EqualTo(LocationState.InFlight));

            var sepX = p1.transform2D.Position.X - p2.transform2D.Position.X;
            var sepY = p1.transform2D.Position.Y - p2.transform2D.Position.Y;
            var separation = MathF.Sqrt(sepX * sepX + sepY * sepY);
            // More than 1 m apart shows that the two exits do not share one point.
            Assert.That(separation, Is.GreaterThan(1f),
                "две одновременные отстыковки не накладываются (детерминированный дробный офсет ±15° от clientId)");
        }

        // ---- §4.5 интеграция с чужими ECS-системами, читающими transform2D/velocity/momentum
        [Test]
        public void SoftWall_LockedShipInActivationBand_VelocityAndMomentumUnchanged()
        {
            var player = CreatePlayerInDockZone(AuroraId);
            DockPlayer(player, AuroraId);

            // Moved after docking; the lock must keep the wall from giving it any velocity.
            player.ReplaceTransform2D(new Vector2(900f, 0f), 0f);
            // 2000 m half extents, 200 m activation distance, 1/30 s tick and a 5000 m/s overload
            // cap.
            var sys = new SoftWallReturnSystem(_context,
                halfExtentX_m: 2000f, halfExtentY_m: 2000f,
                new SoftWallConfig { ActivationDistance_m = 200f },
                simulationTickSeconds: 1f / 30f, maxSpeedOverload_mps: 5000f);

            for (var i = 0; i < 30; i++) sys.Execute();

            Assert.That(player.velocity.Linear.Magnitude, Is.EqualTo(0f),
                "стена не сообщает скорость замороженному кораблю");
            Assert.That(player.momentum.Linear.Magnitude, Is.EqualTo(0f),
                "momentum замороженного корабля не меняется");
        }

        // ---- §5 снятие SpawnProtection при T1
        [Test]
        public void DockRequest_WithSpawnProtection_T1RemovesProtection()
        {
            var player = CreatePlayerInDockZone(AuroraId);
            // Protection added for 10 units before the request.
            player.AddSpawnProtection(10f);

            _docking.EnqueueDockRequest(1u, player, AuroraId);
            _docking.Tick(T0);

            Assert.That(player.locationContext.State, Is.EqualTo(LocationState.Docking), "pre-condition: T1 прошёл");
            // Accepting the dock request removes spawn protection on the same tick.
            Assert.That(player.hasSpawnProtection, Is.False, "T1 снимает SpawnProtection (spec §5)");
        }

        // ---- §5 DeathSystem: переход + снятие DockingLock
        [Test]
        public void DeathSystem_RespawnOfDockedShip_ReleasesLockAndReturnsInFlight()
        {
            var player = CreatePlayerInDockZone(AuroraId);
            DockPlayer(player, AuroraId);
            Assert.That(player.hasAvailableContracts, Is.True, "pre-condition: пул сгенерирован в Docked");
            // Dirty flag cleared first, so the final assertion proves DeathSystem set it again.
            if (player.hasIsPlayerSessionDirty) player.RemoveIsPlayerSessionDirty();

            // HP исчерпаны, респавн триггерит DeathSystem.
            player.ReplaceHealth(0f, player.health.Max_HP);
            // The test expects respawn to release the lock, return to InFlight with station id 0
            // and drop the pool.
            new DeathSystem(_context).Execute();

            Assert.That(player.hasDockingLock, Is.False, "респавн снимает DockingLock");
            Assert.That(player.locationContext.State, Is.EqualTo(LocationState.InFlight),
                "LocationContext возвращён в InFlight");
            Assert.That(player.locationContext.StationIdOrZero, Is.EqualTo(0));
            Assert.That(player.hasAvailableContracts, Is.False,
                "выход в InFlight снимает available-пул (event_contract_player_session)");
            Assert.That(player.hasIsPlayerSessionDirty, Is.True, "смена State → dirty-флаг");
        }

        // ---- §5 CollisionSystem: замороженный корабль не двигается от импакта
        [Test]
        public void Collision_LockedShipOverlappedByOther_PositionVelocityUnchanged_NoStun()
        {
            // Поведенческий инвариант §5: корабль в Docked (DockingLock) не двигается от чужой
            // CollisionSystem и не получает стан.
            var player = CreatePlayerInDockZone(AuroraId);
            DockPlayer(player, AuroraId);
            var posBefore = player.transform2D.Position;

            // Другой (не залоченный) корабль на пересекающемся радиусе — штатный импакт CollisionSystem.
            var other = CreatePlayerAt(new Vector2(posBefore.X + 1f, posBefore.Y), clientId: 2);
            other.ReplaceVelocity(new Vector2(-10f, 0f), 0f);
            other.ReplaceMomentum(new Vector2(-10f * other.mass.Mass_kg, 0f), 0f);

            // One collision pass; all the response must fall on the unlocked ship.
            new CollisionSystem(_context, coefficientOfRestitution: 0.5f).Execute();

            Assert.That(player.transform2D.Position.X, Is.EqualTo(posBefore.X), "позиция docked не меняется");
            Assert.That(player.transform2D.Position.Y, Is.EqualTo(posBefore.Y));
            Assert.That(player.velocity.Linear.Magnitude, Is.EqualTo(0f), "скорость docked остаётся нулевой");
            // No stun component is added to the locked ship.
            Assert.That(player.hasCollisionStun, Is.False, "стан на docked не навешивается");
        }

        // ---- §4.2 T4: ввод, утёкший во время Undocking, обнуляется при выходе в полёт
        [Test]
        public void Tick_UndockingComplete_ClearsLeakedInput_ShipDoesNotAccelerate()
        {
            var player = CreatePlayerInDockZone(AuroraId);
            var dockedAt = DockPlayer(player, AuroraId);
            _docking.EnqueueUndockRequest(1u, player);
            _docking.Tick(dockedAt + 100.0);
            Assert.That(player.locationContext.State, Is.EqualTo(LocationState.Undocking), "pre-condition");

            // Имитируем «утечку»: bridge снова «записал» ввод во время Undocking, FA-raw заполнен.
            player.ReplaceControlState(1f, 0f, 0f, 0f);
            player.SetLastPilotInput(1f, 0f, 0f, 0f);

            // The switch to InFlight must clear both live controls and the flight-assist copy.
            _docking.Tick(dockedAt + 100.0 + UndockingMs);
            Assert.That(player.locationContext.State, Is.EqualTo(LocationState.InFlight), "pre-condition: T4 прошёл");
            Assert.That(player.controlState.Thrust, Is.EqualTo(0f), "T4 обнуляет ControlState");
            Assert.That(player.flightAssist.LastPilotThrust, Is.EqualTo(0f), "T4 обнуляет LastPilot* (урок U2-239)");

            var posBefore = player.transform2D.Position;
            var fa = new FlightAssistSystem(_context, speedOfLight_mps: 5000f);
            var physics = new PhysicsSystem(_context, speedOfLight_mps: 5000f);
            // 30 flight-assist and physics steps after exit: with input cleared the ship must stay
            // within 1 cm and 1e-3 m/s.
            for (var i = 0; i < 30; i++) { fa.Execute(); physics.Execute(); }

            Assert.That(player.velocity.Linear.Magnitude, Is.EqualTo(0f).Within(1e-3f), "корабль не ускоряется после отстыковки");
            Assert.That(player.transform2D.Position.X, Is.EqualTo(posBefore.X).Within(1e-2f));
            Assert.That(player.transform2D.Position.Y, Is.EqualTo(posBefore.Y).Within(1e-2f));
        }
        /// <summary>
        /// Both locked states go through the same abort path when their station id does not
        /// resolve.
        /// </summary>
        [TestCase(LocationState.Docked)]
        [TestCase(LocationState.Undocking)]
        public void Tick_LockedEntityWithMissingStation_SafeAbortsToInFlight(LocationState state)
        {
            // §5 устойчивость к повреждению данных: broken (locationContext, DockingLock) на живом entity →
            // безопасный возврат в InFlight, без исключений — корабль остаётся в мире (ADR-0047).
            var player = CreatePlayerInDockZone(AuroraId);
            var dockedAt = DockPlayer(player, AuroraId);
            Assert.That(player.hasAvailableContracts, Is.True, "pre-condition: пул есть");

            // Broken-состояние: станция с таким id в мире отсутствует.
            player.ReplaceLocationContext(state, 9999, dockedAt, null);

            var navigationCalls = 0;
            // Navigation resolver is counted, so the test can show that an abort never samples a
            // heading.
            _docking = NavigationDocking(_ =>
            {
                navigationCalls++;
                return new Vector2(-7000f, -4000f);
            });
            var positionAtAbort = player.transform2D.Position;
            var headingAtAbort = player.transform2D.Rotation;

            // Stuck input set before the tick, so its clearing during the abort can be observed.
            player.ReplaceControlState(1f, 0f, 0f, 0f);
            player.SetLastPilotInput(thrust: 1f, strafe_x: 0f, strafe_y: 0f, yaw_input: 0f);
            // Tick 100 ms after docking must abort without throwing.
            Assert.DoesNotThrow(() => _docking.Tick(dockedAt + 100.0),
                "повреждение данных не должно ронять игровой цикл (общий процесс, ADR-0047)");

            Assert.That(player.locationContext.State, Is.EqualTo(LocationState.InFlight),
                "безопасный возврат в полёт");
            Assert.That(player.locationContext.StationIdOrZero, Is.EqualTo(0));
            Assert.That(player.hasDockingLock, Is.False, "замок снят");
            Assert.That(player.controlState.Thrust, Is.EqualTo(0f), "ввод обнулён");
            Assert.That(player.flightAssist.LastPilotThrust, Is.EqualTo(0f));
            // Back to InFlight with the pool removed, the same as a normal exit.
            Assert.That(player.hasAvailableContracts, Is.False, "пул снят (lifecycle-контракт InFlight)");
            Assert.That(player.hasIsPlayerSessionDirty, Is.True, "dirty для снапшота клиенту");
            Assert.That(player.locationContext.UndockHeading, Is.Null);
            // No resolver call, no stored heading, and unchanged position and rotation: the abort
            // does not perform exit geometry.
            Assert.That(navigationCalls, Is.Zero);
            Assert.That(player.transform2D.Position.X, Is.EqualTo(positionAtAbort.X));
            Assert.That(player.transform2D.Position.Y, Is.EqualTo(positionAtAbort.Y));
            Assert.That(player.transform2D.Rotation, Is.EqualTo(headingAtAbort));
        }

        // ---- §5 радиальная мягкая стена: запертый корабль заморожен, как и у квадратной
        [Test]
        public void RadialSoftWall_LockedShipInActivationBand_VelocityAndMomentumUnchanged()
        {
            var player = CreatePlayerInDockZone(AuroraId);
            DockPlayer(player, AuroraId);

            // Снаружи полосы внутриполевого круга (<1000-200=800) — стена активна намеренно.
            player.ReplaceTransform2D(new Vector2(900f, 0f), 0f);
            // Radius 1000 m, activation 200 m, return acceleration cap 200 m/s², curve exponent 2,
            // 1/30 s tick.
            var sys = new RadialSoftWallReturnSystem(_context,
                new RadialSoftWallConfig { Radius_m = 1000f, ActivationDistance_m = 200f, MaxReturnAccel_mps2 = 200f, CurveExponent = 2f },
                maxSpeedOverload_mps: 5000f, simulationTickSeconds: 1f / 30f);

            // 30 wall steps with the ship locked; velocity and momentum must stay zero.
            for (var i = 0; i < 30; i++) sys.Execute();

            Assert.That(player.velocity.Linear.Magnitude, Is.EqualTo(0f),
                "радиальная стена не сообщает скорость замороженному кораблю");
            Assert.That(player.momentum.Linear.Magnitude, Is.EqualTo(0f),
                "momentum замороженного корабля не меняется");
        }

        // ---- §5 тороидальный wrap: запертый корабль не телепортируется за край
        [Test]
        public void ToroidalWrap_LockedShipBeyondHalfExtent_PositionUnchanged()
        {
            var player = CreatePlayerInDockZone(AuroraId);
            DockPlayer(player, AuroraId);

            // Position is set directly after docking; the wrap system must leave it exactly as
            // set.
            player.ReplaceTransform2D(new Vector2(1500f, 0f), 0f);
            // Half extents of 2000 m on both axes.
            var sys = new ToroidalWrapSystem(_context, halfExtentX_m: 2000f, halfExtentY_m: 2000f);

            sys.Execute();

            Assert.That(player.transform2D.Position.X, Is.EqualTo(1500f),
                "wrap не телепортирует замороженный корабль");
            Assert.That(player.transform2D.Position.Y, Is.EqualTo(0f));
        }

        // ---- §5 OnClientDisconnected чистит PendingDockRequest клиента
        [Test]
        public void OnClientDisconnected_ClearsPendingDockRequest_TickDoesNotReplay()
        {
            var player = CreatePlayerInDockZone(AuroraId);
            _docking.EnqueueDockRequest(1u, player, AuroraId);
            // The per-client queue count shows the request is waiting before the disconnect.
            Assert.That(_docking.PerClientQueueCount(1u), Is.EqualTo(1), "pre-condition: запрос в очереди");

            // Disconnect drops the client's queued requests, so the next tick has nothing to run
            // for id 1.
            _docking.OnClientDisconnected(1u);
            Assert.That(_docking.PerClientQueueCount(1u), Is.EqualTo(0),
                "disconnect вычищает per-client запись очереди");

            // Тик обязан прогнать чистую очередь без исключений.
            _docking.Tick(T0);
            Assert.That(player.locationContext.State, Is.EqualTo(LocationState.InFlight),
                "замороженный запрос не воспроизводится после disconnect");
            Assert.That(player.hasDockingLock, Is.False, "стыковка не начата");
            Assert.That(_sink.Errors, Is.Empty);
        }

        // ---- §5 §7.1-бэкстоп: запрос с entity, убитой между постановкой и исполнением, молча дренится
        [Test]
        public void Tick_DockRequestWithDestroyedEntity_DrainedSilently()
        {
            var player = CreatePlayerInDockZone(AuroraId);
            _docking.EnqueueDockRequest(1u, player, AuroraId);
            // Entity destroyed after queuing but before the tick that would run the request.
            player.Destroy();

            // The stale request is taken off the queue without an exception.
            Assert.DoesNotThrow(() => _docking.Tick(T0),
                "запрос с destroyed entity не должен ронять игровой цикл (backstop-гард §5)");
            Assert.That(_docking.PerClientQueueCount(1u), Is.EqualTo(0), "запрос сдренен из очереди");
            // No error is sent for a destroyed entity, since there is no ship left to report to.
            Assert.That(_sink.Errors, Is.Empty,
                "destroyed entity молча отбрасывается, без ClientError");
        }
    }
}
