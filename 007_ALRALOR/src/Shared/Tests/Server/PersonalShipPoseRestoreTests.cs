/*
 * Tests that a personal ship's pose is captured on a sector-migration tick, saved on disconnect
 * while the ship entity still exists, and restored when the player connects again. Each test
 * builds a server stack in SetUp: a loopback UDP server, a connection manager, a two-sector world
 * manager, a message processor that holds a recording pose store, and a game loop. It then
 * connects a client by feeding a connection request straight into the processor and reads the
 * spawned ship. The restore rules checked are these: a missing or unusable pose falls back to the
 * start sector's flagged station, and docked states come back in flight beside the station. A gate
 * approach zone stops the ship, an occupied point is shifted, and over-limit speed is clamped. A
 * shared profile ignores the store. Capture only happens through TickSectorMigration or
 * HandleClientDisconnect, so tests call those before they reconnect.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using Google.Protobuf;
using Microsoft.Extensions.Logging.Abstractions;
using NUnit.Framework;
using System.Linq;
using ALRALOR.Server;
using ALRALOR.Server.Network;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.Math;
using ALRALOR.Shared.Network;
using ALRALOR.Shared.Physics;
using ALRALOR.Shared.Personal;
using ALRALOR.Shared.Proto;
using ALRALOR.Shared.Tests.Helpers;

namespace ALRALOR.Shared.Tests.Server;

/// <summary>Восстановление позы личного корабля: захват на тике, запись при отключении, разбор точки появления.</summary>
[TestFixture]
public class PersonalShipPoseRestoreTests
{
    /// <summary>
    /// In-memory pose store. Pose is both what CapturePose writes and what GetRestorePose returns,
    /// so a pose captured during one connection feeds the next ConnectAsync. Tests can also preset
    /// Pose to control what a fresh connect restores.
    /// </summary>
    private sealed class RecordingPoseStore : IPersonalShipPoseStore
    {
        /// <summary>
        /// Null means no saved pose, which is the first case of the fallback test.
        /// </summary>
        public PersonalShipPose Pose;
        /// <summary>
        /// Counts CapturePose calls; the shared-profile test expects this to stay zero.
        /// </summary>
        public int Captures;
        public int Persists;
        /// <summary>
        /// Lets a test inspect world state at the exact moment of persisting, such as whether the
        /// ship entity is still enabled.
        /// </summary>
        public System.Action OnPersist;

        public PersonalShipPose GetRestorePose() => Pose;

        public void CapturePose(PersonalShipPose pose)
        {
            Pose = pose;
            Captures++;
        }

        public void PersistPose()
        {
            Persists++;
            // The counter is bumped before the callback runs, so a callback that reads Persists
            // sees the current call included.
            OnPersist?.Invoke();
        }
    }

    /// <summary>
    /// The capture test shows the argument order: sector, x, y, heading, velocity x, velocity y,
    /// then the value matching ReplaceVelocity's second argument. Tests derive variants of this
    /// pose with `with` expressions.
    /// </summary>
    private static readonly PersonalShipPose PoseInSector2 = new(2, 12000f, 20000f, 1.25f, 140f, -35f, 0.2f);

    /// <summary>
    /// Fixed tick timestamp in milliseconds, so tick-driven logic is deterministic across tests.
    /// </summary>
    private const double NowMs = 1000.0;

    /// <summary>
    /// Assigned in CreateStack; the null-forgiving initialisers only satisfy nullability analysis
    /// until SetUp runs.
    /// </summary>
    private UdpServer _udp = null!;
    private ALRALOR.Shared.Network.ConnectionManager _cm = null!;
    private GameWorldManager _manager = null!;
    private MessageProcessor _processor = null!;
    private NetworkGameLoop _loop = null!;
    private RecordingPoseStore _store = null!;

    [SetUp]
    public void Setup() => CreateStack(isPersonalProfile: true);

    /// <summary>
    /// The shared-profile test calls this directly before rebuilding the stack, so NUnit's own call
    /// afterwards disposes the second stack rather than the first.
    /// </summary>
    [TearDown]
    public void TearDown()
    {
        _udp.Dispose();
        _manager.TearDown();
    }

    /// <summary>
    /// Rebuilds every field, including a fresh store, so counters and pose never leak between tests
    /// or between the two stacks of the shared-profile test. The store is passed even when
    /// isPersonalProfile is false; that test checks it is never used.
    /// </summary>
    private void CreateStack(bool isPersonalProfile)
    {
        _store = new RecordingPoseStore();
        // Port 0 lets the operating system pick a free port, and binding to loopback keeps the
        // socket local.
        _udp = new UdpServer(0, NullLogger<UdpServer>.Instance, IPAddress.Loopback);
        _cm = new ALRALOR.Shared.Network.ConnectionManager(NullLogger<ALRALOR.Shared.Network.ConnectionManager>.Instance);
        _manager = new GameWorldManager(GalaxyTestFixtures.TwinManifest(), GalaxyTestFixtures.TwinSectorConfigs());
        _processor = new MessageProcessor(
            NullLogger<MessageProcessor>.Instance,
            _cm,
            _manager.StartWorld,
            _udp,
            false,
            4096,
            _manager,
            false,
            isPersonalProfile,
            null,
            null,
            null,
            null,
            null,
            null,
            true,
            null,
            null,
            null,
            _store,
            true,
            null,
            null);
        // The loop shares the same processor, connection manager, UDP server and worlds, so
        // disconnects handled here act on the ships the processor spawned.
        _loop = new NetworkGameLoop(
            NullLogger<NetworkGameLoop>.Instance,
            _manager.StartWorld,
            _udp,
            _cm,
            _processor,
            30f,
            30f,
            _manager);
    }

    /// <summary>
    /// Connects one client and returns its connection and ship. Each call uses a distinct port, so
    /// a reconnect after disconnect is a new endpoint and a new ship rather than a reuse of the old
    /// client record.
    /// </summary>
    private async Task<(ALRALOR.Shared.Network.ClientConnection connection, GameEntity ship)> ConnectAsync(
        int port)
    {
        var endpoint = new IPEndPoint(IPAddress.Loopback, port);
        var request = new ClientMessageProto
        {
            ConnectionRequest = new ConnectionRequestProto
            {
                PlayerName = "Pose Pilot",
                Version = "0.27.7",
                ProtocolVersion = 31u,
                TransportType = "websocket",
            },
        };
        await _processor.ProcessMessage(request.ToByteArray(), endpoint);
        // The client is looked up only after UpdateAsync, which the test relies on to finish
        // processing the queued connection request.
        await _processor.UpdateAsync();

        var connection = _cm.GetClient(endpoint);
        // The ship is fetched from the world of the connection's sector, using EntityId.Value
        // minus one as the world entity id; the cast to int assumes the id fits.
        var ship = _manager.GetWorld(connection.SectorId).GetEntityById((int)connection.EntityId.Value - 1);
        return (connection, ship);
    }

    /// <summary>
    /// Fallback spawn reference: the first station in the world's sector config with
    /// SuppressWelcomeDuringFtue set. First throws if the sector has none.
    /// </summary>
    private static Vector2 AuroraOf(GameWorld world) =>
        world.LocationConfig.Sector.Stations.First(station => station.SuppressWelcomeDuringFtue).Position;

    private static void AssertSpawnedAtAurora(GameWorld world, GameEntity ship)
    {
        // A 5 km tolerance checks that the ship spawned near the station without pinning down the
        // exact spawn offset.
        Assert.That((ship.transform2D.Position - AuroraOf(world)).Magnitude, Is.LessThan(5_000f),
            "Прежнее появление у Авроры.");
        Assert.That(ship.velocity.Linear.Magnitude, Is.EqualTo(0f).Within(1e-3f));
    }

    // ==================== cleanup → запись → переподключение ====================

    [Test]
    public async Task ReconnectAfterCleanup_SpawnsAtLastCapturedPose()
    {
        // The ship is moved 3000 m east and 2000 m north of the flagged station, with heading 0.7
        // and velocity (60, 25).
        var (firstConnection, ship) = await ConnectAsync(54001);
        var aurora = AuroraOf(_manager.GetWorld(1));
        var flown = aurora + new Vector2(3000f, 2000f);
        ship.ReplaceTransform2D(flown, 0.7f);
        ship.ReplaceVelocity(new Vector2(60f, 25f), 0f);

        // Only the tick captures here. The record comparison then checks all seven fields, with
        // sector 1 taken from the ship's current world.
        _processor.TickSectorMigration(NowMs);
        Assert.That(_store.Pose, Is.EqualTo(new PersonalShipPose(1, flown.X, flown.Y, 0.7f, 60f, 25f, 0f)),
            "Тик обязан захватить позу — иначе при аварийном выходе её взять неоткуда.");

        // Disconnect destroys the first ship; the reconnect on another port must rebuild it from
        // the stored pose.
        _loop.HandleClientDisconnect(firstConnection.Endpoint);

        var (_, again) = await ConnectAsync(54002);
        Assert.Multiple(() =>
        {
            Assert.That(again.transform2D.Position.X, Is.EqualTo(flown.X).Within(1e-3f));
            Assert.That(again.transform2D.Position.Y, Is.EqualTo(flown.Y).Within(1e-3f));
            Assert.That(again.velocity.Linear.X, Is.EqualTo(60f).Within(1e-3f));
        });
    }

    [Test]
    public async Task Disconnect_PersistsPoseBeforeEntityDestroy()
    {
        var (connection, ship) = await ConnectAsync(54003);

        var enabledAtPersist = new System.Collections.Generic.List<bool>();
        // Records ship.isEnabled at each persist call; expecting exactly one true entry proves a
        // single persist ran while the entity was still alive.
        _store.OnPersist = () => enabledAtPersist.Add(ship.isEnabled);

        ship.ReplaceTransform2D(ship.transform2D.Position + new Vector2(400f, 0f), 0.3f);
        _loop.HandleClientDisconnect(connection.Endpoint);

        Assert.Multiple(() =>
        {
            Assert.That(enabledAtPersist, Is.EqualTo(new[] { true }), "Запись — до уничтожения сущности.");
            Assert.That(_store.Pose!.Heading, Is.EqualTo(0.3f),
                "Записана поза момента отключения.");
            Assert.That(ship.isEnabled, Is.False, "Предусловие: сущность всё же уничтожена.");
        });
    }

    // ==================== fallback: неизвестный сектор или точка вне сектора → Аврора ====================

    [TestCase(false, 99, 12000f)]
    [TestCase(true, 99, 12000f)]
    [TestCase(true, 2, 5000000f)]
    public async Task UnknownSectorOrOutside_FallsBackToAurora(bool hasPose, int sectorId, float x)
    {
        // The cases are: no pose at all; a pose naming sector 99, which the test expects to be
        // unknown; and a sector-2 pose whose x of 5,000,000 m the test expects to lie outside that
        // sector. All three must land at the start sector's flagged station.
        _store.Pose = hasPose ? PoseInSector2 with { SectorId = sectorId, X = x } : null;

        var (connection, ship) = await ConnectAsync(54004);

        Assert.That(connection.SectorId, Is.EqualTo(1),
            "Стартовый сектор манифеста.");
        AssertSpawnedAtAurora(_manager.GetWorld(1), ship);
    }

    // ==================== стыковка: точка вне корпуса, стыковка доступна ====================

    private static GameEntity StationEntityOf(GameWorld world, int stationId) =>
        world.Context.GetEntities(GameMatcher.StationConfig).First(e => e.stationConfig.Id == stationId);

    /// <summary>
    /// Checks that a ship restored from a docked pose stands in flight, fully stopped, and outside
    /// both hulls. The gap between centres must be at least the sum of the two collision radii but
    /// under DockRadius_m, with the nose aimed at the station. A dot product above 0.999 allows
    /// about 2.6 degrees of error. The helper then proves docking works at once.
    /// </summary>
    private async Task AssertStandingAtStation_DockAvailable(
        GameWorld world, GameEntity ship, ALRALOR.Shared.Network.ClientConnection connection, int stationId)
    {
        var stationEntity = StationEntityOf(world, stationId);
        var config = stationEntity.stationConfig;
        var toStation = config.Position - ship.transform2D.Position;
        var distance = toStation.Magnitude;
        var hull = stationEntity.shipConfig.Config.Geometry.CollisionRadius_m
            + ship.shipConfig.Config.Geometry.CollisionRadius_m;
        var nose = new Vector2(MathF.Cos(ship.transform2D.Rotation), MathF.Sin(ship.transform2D.Rotation));

        Assert.Multiple(() =>
        {
            Assert.That(ship.locationContext.State, Is.EqualTo(LocationState.InFlight), "В полёте, не в стыковке.");
            Assert.That(ship.hasDockingLock, Is.False);
            Assert.That(ship.velocity.Linear.Magnitude, Is.EqualTo(0f).Within(1e-4f), "Скорость 0.");
            Assert.That(ship.velocity.Angular, Is.EqualTo(0f).Within(1e-4f));
            Assert.That(ship.momentum.Linear.Magnitude, Is.EqualTo(0f).Within(1e-3f));
            Assert.That(distance, Is.LessThan(config.DockRadius_m), "Внутри зоны стыковки.");
            Assert.That(distance, Is.GreaterThanOrEqualTo(hull), "Вне корпуса станции.");
            Assert.That(Vector2.Dot(nose, toStation / distance), Is.GreaterThan(0.999f),
                "Нос на станцию.");
            // The indexer throws if proximity has no entry for this station, which would itself
            // fail the test.
            Assert.That(ship.stationProximity.ByStationId[stationId].InsideDockZone, Is.True);
        });

        // The dock request reuses a clone of the connection's control context, so the message is
        // attributed to this client.
        var path = new ClientMessageProto
        {
            ControlContext = connection.ControlContext?.Clone(),
            DockRequest = new DockRequestProto { StationId = (uint)stationId },
        };
        await _processor.ProcessMessage(path.ToByteArray(), connection.Endpoint);
        await _processor.UpdateAsync();
        // world.Execute runs the ECS systems so the request takes effect before the docking tick,
        // which is 100 ms after NowMs.
        world.Execute();
        _processor.TickDocking(NowMs + 100.0);

        Assert.That(ship.locationContext.State, Is.EqualTo(LocationState.Docking),
            "Стыковка доступна сразу.");
    }

    /// <summary>
    /// Every docking-related state (Docking, Docked and Undocking) is expected to be captured as
    /// Docked with the station id.
    /// </summary>
    [TestCase(LocationState.Docking)]
    [TestCase(LocationState.Docked)]
    [TestCase(LocationState.Undocking)]
    public async Task ExitWhileDocked_RestoresInFlightNearStation_ZeroSpeed_InsideDockZone(
        LocationState state)
    {
        var (connection, ship) = await ConnectAsync(54010);
        var world = _manager.GetWorld(1);
        var station = world.LocationConfig.Sector.Stations
            .First(s => s.SuppressWelcomeDuringFtue);
        // The ship is placed about 291 m from the station centre (offset 250, 150) with heading 2
        // and non-zero velocity. Restore must discard these and rebuild a standing pose.
        ship.ReplaceTransform2D(station.Position + new Vector2(250f, 150f), 2f);
        ship.ReplaceVelocity(new Vector2(30f, -10f), 0.1f);
        ship.ReplaceLocationContext(state, station.Id, NowMs);
        _processor.TickSectorMigration(NowMs);
        Assert.Multiple(() =>
        {
            Assert.That(_store.Pose!.Docked, Is.True,
                "Признак «стоял на станции» захвачен.");
            Assert.That(_store.Pose.StationId, Is.EqualTo(station.Id));
        });

        _loop.HandleClientDisconnect(connection.Endpoint);
        var (again, restored) = await ConnectAsync(54011);

        Assert.That(again.SectorId, Is.EqualTo(1));
        await AssertStandingAtStation_DockAvailable(world, restored, again, station.Id);
    }

    [Test]
    public async Task ExitWhileDocked_PointInsideHull_RestoredOutsideHull_InsideDockZone()
    {
        // Sector 2's first station with a positive dock radius is used, and the pose is placed
        // exactly at its centre, inside the hull, moving at 80 m/s. The expected restore pushes
        // the ship out to the hull edge, stopped, still inside the dock zone.
        const int SectorId = 2;
        var world = _manager.GetWorld(SectorId);
        var station = world.LocationConfig.Sector.Stations.First(s => s.DockRadius_m > 0f);
        _store.Pose = new PersonalShipPose(
            SectorId, station.Position.X, station.Position.Y, 0.5f,
            80f, 0f, 0f,
            true, station.Id);

        var (connection, ship) = await ConnectAsync(54012);

        Assert.That(connection.SectorId, Is.EqualTo(SectorId));
        await AssertStandingAtStation_DockAvailable(world, ship, connection, station.Id);
    }

    // ==================== у Ворот ====================

    private static PersonalShipPose PoseBeforeGate(GameWorld world, float distance, float speed)
    {
        var gate = world.Context.GetEntities(GameMatcher.JumpPoint)
            .Select(e => e.jumpPoint).OrderBy(jp => jp.JumpPointId).First();
        var normal = GateGeometry.FrontNormal(gate.Rotation_deg);
        var position = gate.Position + normal * distance;
        return new PersonalShipPose(
            2, position.X, position.Y, 0.9f,
            -normal.X * speed, -normal.Y * speed, 0.05f);
    }

    [Test]
    public async Task ExitAtGateApproach_InsideZone_RestoredStopped()
    {
        var world = _manager.GetWorld(2);
        // At 400 m and 100 m/s the ship is expected to be inside the approach zone, so it keeps
        // its point and heading but has all motion zeroed.
        _store.Pose = PoseBeforeGate(world, distance: 400f, speed: 100f);

        var (connection, ship) = await ConnectAsync(54020);

        Assert.That(connection.SectorId, Is.EqualTo(2));
        Assert.Multiple(() =>
        {
            Assert.That(ship.transform2D.Position.X, Is.EqualTo(_store.Pose!.X).Within(1e-2f),
                "Та же точка.");
            Assert.That(ship.transform2D.Position.Y, Is.EqualTo(_store.Pose!.Y).Within(1e-2f));
            Assert.That(ship.transform2D.Rotation, Is.EqualTo(0.9f).Within(1e-4f), "Курс прежний.");
            Assert.That(ship.velocity.Linear.Magnitude, Is.EqualTo(0f).Within(1e-4f), "Остановлен.");
            Assert.That(ship.velocity.Angular, Is.EqualTo(0f).Within(1e-4f));
            Assert.That(ship.momentum.Linear.Magnitude, Is.EqualTo(0f).Within(1e-3f));
        });
    }

    [Test]
    public async Task ExitNearGate_OutsideZone_KeepsVelocity()
    {
        var world = _manager.GetWorld(2);
        // At 3000 m and 100 m/s the ship is expected to be outside the approach zone, so the
        // velocity is restored unchanged.
        _store.Pose = PoseBeforeGate(world, distance: 3000f, speed: 100f);

        var (_, ship) = await ConnectAsync(54021);

        Assert.Multiple(() =>
        {
            Assert.That(ship.velocity.Linear.X, Is.EqualTo(_store.Pose!.VelocityX).Within(1e-3f));
            Assert.That(ship.velocity.Linear.Y, Is.EqualTo(_store.Pose!.VelocityY).Within(1e-3f));
        });
    }

    /// <summary>
    /// These cases bracket the zone edge. At 100 m/s it lies between 530 and 550 m, and at 2000 m/s
    /// between 1950 and 2050 m, so the zone grows with speed.
    /// </summary>
    [TestCase(100f,  530f,  true)]
    [TestCase(100f,  550f,  false)]
    [TestCase(2000f, 1950f, true)]
    [TestCase(2000f, 2050f, false)]
    public async Task ExitNearGate_ZoneBoundary(float speed, float distance, bool stopped)
    {
        var world = _manager.GetWorld(2);
        // This skips a case as inconclusive if the speed would hit the relativistic cap, so
        // clamping cannot mask the zone result.
        Assume.That(speed, Is.LessThan(RelativisticMath.MaxSpeedFactor * world.SpeedOfLight));
        _store.Pose = PoseBeforeGate(world, distance, speed);

        var (_, ship) = await ConnectAsync(54022);
        Assert.That(ship.velocity.Linear.Magnitude, Is.EqualTo(stopped ? 0f : speed).Within(1e-2f));
    }

    [Test]
    public async Task OccupiedPose_ShiftsToNearestFree_KeepsVelocity()
    {
        var world = _manager.GetWorld(2);
        var desired = new Vector2(PoseInSector2.X, PoseInSector2.Y);
        // An asteroid of radius 40 m is placed exactly on the saved point, so restore must move
        // the ship at least ship radius plus 40 m away. It should move it less than 500 m, keeping
        // the velocity and heading.
        AsteroidFactory.CreateAsteroid(world.Context, desired, Vector2.Zero, 40f, 2500f, 0);
        _store.Pose = PoseInSector2;

        var (_, ship) = await ConnectAsync(54005);
        var shipRadius = ship.shipConfig.Config.Geometry.CollisionRadius_m;
        var offset = (ship.transform2D.Position - desired).Magnitude;

        Assert.Multiple(() =>
        {
            Assert.That(offset, Is.GreaterThanOrEqualTo(shipRadius + 40f),
                "Не внутри астероида.");
            Assert.That(offset, Is.LessThan(500f), "Ближайшая свободная, а не далёкая точка.");
            Assert.That(ship.velocity.Linear.X, Is.EqualTo(PoseInSector2.VelocityX).Within(1e-3f));
            Assert.That(ship.velocity.Linear.Y, Is.EqualTo(PoseInSector2.VelocityY).Within(1e-3f));
            Assert.That(ship.transform2D.Rotation, Is.EqualTo(PoseInSector2.Heading).Within(1e-3f));
        });
    }

    [Test]
    public async Task OverLimitVelocity_Clamped_DirectionKept()
    {
        var world = _manager.GetWorld(2);
        var maxSpeed = RelativisticMath.MaxSpeedFactor * world.SpeedOfLight;
        // Velocity (3, -4) times the cap has magnitude 5 times the cap. Clamping back to the cap
        // must keep the direction (0.6, -0.8), the 3-4-5 ratios.
        _store.Pose = PoseInSector2 with
        {
            VelocityX = maxSpeed * 3f,
            VelocityY = -maxSpeed * 4f
        };

        var (_, ship) = await ConnectAsync(54006);
        var velocity = ship.velocity.Linear;

        Assert.Multiple(() =>
        {
            Assert.That(velocity.Magnitude, Is.EqualTo(maxSpeed).Within(maxSpeed * 1e-4f));
            Assert.That(velocity.X / velocity.Magnitude, Is.EqualTo(0.6f).Within(1e-4f));
            Assert.That(velocity.Y / velocity.Magnitude, Is.EqualTo(-0.8f).Within(1e-4f));
        });
    }

    // ==================== общий профиль: поза не читается и не пишется ====================

    [Test]
    public async Task SharedProfile_NoPoseProvider_SpawnsAtAurora()
    {
        // Rebuilds the stack as a shared profile. The store is still wired in, but neither
        // restore, capture nor persist may touch it.
        TearDown();
        CreateStack(isPersonalProfile: false);
        _store.Pose = PoseInSector2;

        var (connection, ship) = await ConnectAsync(54007);

        Assert.That(connection.SectorId, Is.EqualTo(1));
        AssertSpawnedAtAurora(_manager.GetWorld(1), ship);

        // сохранённая поза значима только в персональном профиле — ни захват, ни запись не вызываются.
        _processor.TickSectorMigration(NowMs);
        _loop.HandleClientDisconnect(connection.Endpoint);
        Assert.Multiple(() =>
        {
            Assert.That(_store.Captures, Is.Zero);
            Assert.That(_store.Persists, Is.Zero);
        });
    }

    /// <summary>
    /// The cases are: centred on the gate line; half a ship radius in front; half a radius behind;
    /// and on the line at 98% of the half gap, close to a column. Each must restore stopped on the
    /// front side, within 50 m beyond one ship radius, facing the gate and able to fly straight
    /// through.
    /// </summary>
    [TestCase(0f, 0f)]
    [TestCase(0.5f,  0f)]
    [TestCase(-0.5f, 0f)]
    [TestCase(0f, 0.98f)]
    public async Task ExitInGateAperture_RestoredStoppedOnFrontSide_ForwardFlightTransits(
        float depthShareOfRadius, float lateralShareOfHalfGap)
    {
        const int SectorId = 2;
        // The first connection exists only to read the ship's collision radius. It is then
        // disconnected, so the second connect restores from the preset pose.
        var (first, firstShip) = await ConnectAsync(54030);
        var shipRadius = firstShip.shipConfig.Config.Geometry.CollisionRadius_m;
        _loop.HandleClientDisconnect(first.Endpoint);
        var world = _manager.GetWorld(SectorId);
        var gate = world.Context.GetEntities(GameMatcher.JumpPoint)
            .Select(e => e.jumpPoint).OrderBy(jp => jp.JumpPointId).First();
        var normal = GateGeometry.FrontNormal(gate.Rotation_deg);
        var lineDirection = GateGeometry.LineDirection(gate.Rotation_deg);
        var halfGap = GateGeometry.GapWidth_m(gate.Caliber) * 0.5f;
        // The point is the gate centre plus the depth share of the ship radius along the front
        // normal plus the lateral share of the half gap along the gate line.
        var point = gate.Position + normal * (depthShareOfRadius * shipRadius)
            + lineDirection * (lateralShareOfHalfGap * halfGap);
        _store.Pose = new PersonalShipPose(
            SectorId, point.X, point.Y,
            0.9f,
            -normal.X * 100f,
            -normal.Y * 100f,
            0.05f);

        var (again, ship) = await ConnectAsync(54031);
        var position = ship.transform2D.Position;
        var depth = GateTransitPredicate.SignedDepth(gate.Position, gate.Rotation_deg, position);
        var lateral = GateTransitPredicate.LateralOffset(gate.Position, gate.Rotation_deg, position);
        var nose = new Vector2(MathF.Cos(ship.transform2D.Rotation), MathF.Sin(ship.transform2D.Rotation));

        Assert.That(again.SectorId, Is.EqualTo(SectorId));
        Assert.Multiple(() =>
        {
            Assert.That(depth, Is.GreaterThanOrEqualTo(shipRadius),
                "Целиком на парадной стороне.");
            Assert.That(depth, Is.LessThan(shipRadius + 50f),
                "Минимальное расстояние до проёма, не далеко.");
            Assert.That(GateTransitPredicate.FitsAperture(lateral, shipRadius, halfGap * 2f), Is.True,
                "В створе: полёт прямо вперёд проходит между колоннами.");
            Assert.That(Vector2.Dot(nose, normal * -1f), Is.GreaterThan(0.999f), "Нос на Ворота.");
            Assert.That(ship.velocity.Linear.Magnitude, Is.EqualTo(0f).Within(1e-4f), "Остановлен.");
            Assert.That(ship.velocity.Angular, Is.EqualTo(0f).Within(1e-4f));
            Assert.That(ship.momentum.Linear.Magnitude, Is.EqualTo(0f).Within(1e-3f));
        });

        // The gate is warmed up in steps. A readiness tick at 10,000 ms comes first, then a
        // preview acknowledgement for destination sector 1, then a tick at 12,400 ms that must
        // report the gate ready for this ship.
        _processor.TickGateReadiness(10_000.0);
        await _processor.ProcessMessage(new ClientMessageProto
        {
            ControlContext = again.ControlContext?.Clone(),
            GatePreviewAck = new GatePreviewAcknowledgeProto
            {
                JumpPointId = gate.JumpPointId, DestinationSectorId = 1,
            },
        }.ToByteArray(), again.Endpoint);
        await _processor.UpdateAsync();
        _processor.TickGateReadiness(12_400.0);
        Assert.That(_processor.GateReadinessForTest!.IsReady(ship, gate.JumpPointId), Is.True, "Предусловие: Ворота прогреты.");
        _processor.TickSectorMigration(13_000.0);
        // The ship is moved against the front normal by its restored depth plus its radius plus 10
        // m. That carries it from the front side through the aperture to beyond the gate line, so
        // the next migration tick should switch its sector to 1.
        ship.ReplaceTransform2D(position - normal * (depth + shipRadius + 10f), ship.transform2D.Rotation);
        _processor.TickSectorMigration(13_100.0);
        Assert.That(again.SectorId, Is.EqualTo(1), "Полёт вперёд через проём даёт переход.");
    }
}
