/*
 * Integration tests that build a real server stack (a UDP server, a connection manager, a
 * multi-sector world manager, a message processor and a network game loop) and drive ships through
 * jump gates by setting positions directly and calling the processor's tick methods. A test
 * connects a client through the normal connection-request path, finds the player's entity through
 * the connection's entity id, warms the gate up, and then moves the ship across the gate plane in
 * two migration ticks. Assertions then check which sector the connection belongs to, and what the
 * ship carries into the destination room: velocity, heading, wallet, cargo, contracts, targets,
 * restoration projects and messages sent to the client. Several tests rebuild the stack with other
 * configs or flags, and TearDown resets the static ship catalogs that Setup loads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Entitas;
using Google.Protobuf;
using Microsoft.Extensions.Logging.Abstractions;
using NUnit.Framework;
using ALRALOR.Server;
using ALRALOR.Server.Config;
using ALRALOR.Server.Network;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.ECS.Serialization;
using ALRALOR.Shared.ECS.Systems;
using ALRALOR.Shared.Math;
using ALRALOR.Shared.Network;
using ALRALOR.Shared.Personal;
using ALRALOR.Shared.Physics;
using ALRALOR.Shared.Proto;
using ALRALOR.Shared.Restoration;
using ALRALOR.Shared.Ships;
using ALRALOR.Shared.Tests.Helpers;

namespace ALRALOR.Shared.Tests.Server;

[TestFixture]
public class SectorMigrationSystemTests
{
    /// <summary>
    /// Fixed clock value, in milliseconds, passed to every readiness, migration and fleet-switch
    /// tick, so all ticks in a test see the same "now".
    /// </summary>
    private const double NowMs = 1000d;
    /// <summary>
    /// Absolute tolerance for float comparisons of speeds and velocity components, which pass
    /// through rotations and so are not bit-exact.
    /// </summary>
    private const float Tol = 0.001f;
    /// <summary>
    /// Multiplier from radians to degrees (180/π), used to compare entity rotations in radians with
    /// AngleGapDeg, which works in degrees.
    /// </summary>
    private const float RadToDeg = 57.295776f;

    /// <summary>
    /// Position and rotation of the first jump point in the Perekrestok content. Tests that fly
    /// through "the gate" in both twin sectors reuse these two values on either side.
    /// </summary>
    private static readonly Vector2 GatePos = WorldContentTestData.LoadPerekrestok().Sector.JumpPoints[0].Position;
    private static readonly float GateRotDeg = WorldContentTestData.LoadPerekrestok().Sector.JumpPoints[0].Rotation_deg;

    /// <summary>
    /// Filled in by CreateStack and replaced by each rebuild, so the null-forgiving initial value
    /// is never read by a test.
    /// </summary>
    private UdpServer _udp = null!;
    private ConnectionManager _cm = null!;
    private GameWorldManager _manager = null!;
    private MessageProcessor _processor = null!;
    private NetworkGameLoop _loop = null!;

    /// <summary>
    /// Ship catalog and the f1 preset are loaded before the stack is built, because the entity
    /// created on connect reads ship geometry from them; TearDown resets both statics so one test's
    /// catalog never leaks into the next.
    /// </summary>
    [SetUp]
    public void Setup()
    {
        ShipCatalogLoader.LoadDirectory(WorldContentTestSetup.DiscoveryRoot);
        FixedShipPresetLoader.LoadFromFile(
            Path.Combine(AppContext.BaseDirectory, "configs", "ship-presets", "f1.json"), null);
        CreateStack(GalaxyTestFixtures.TwinSectorConfigs(), false);
    }

    /// <summary>
    /// Disposes and tears down whichever stack is current, including one a test rebuilt, so a
    /// rebuilt stack is cleaned up the same way as the default one.
    /// </summary>
    [TearDown]
    public void TearDown()
    {
        _udp.Dispose();
        _manager.TearDown();
        ShipCatalog.Reset();
        FixedShipPresets.Reset();
    }

    /// <summary>
    /// Builds the whole server stack from the given sector configs; the seventh processor argument
    /// is the world manager, which puts the processor in multi-sector mode. The boolean after
    /// gatesAllOpen is true whenever either a session seed provider or a restoration catalog is
    /// supplied, and both are then passed through to the processor.
    /// </summary>
    private void CreateStack(
        Dictionary<int, LocationConfig> configs,
        bool gatesAllOpen,
        Func<PlayerSessionSeed>? seedProvider = null,
        RestorationCatalog? catalog = null)
    {
        _udp = new UdpServer(0, NullLogger<UdpServer>.Instance, IPAddress.Loopback);
        _cm = new ConnectionManager(NullLogger<ConnectionManager>.Instance, null, null);
        // Twin manifest with one start sector plus the given configs, stepped at a fixed 1/30 s.
        _manager = new GameWorldManager(
            GalaxyTestFixtures.TwinManifest(1), configs, 1f / 30f, false, false, null, null, null, null);
        _processor = new MessageProcessor(
            NullLogger<MessageProcessor>.Instance, _cm, _manager.StartWorld, _udp, false, 4096, _manager,
            gatesAllOpen, seedProvider != null || catalog != null, catalog, null, seedProvider,
            null, null, null, true, null, null, null, null, true, null, null);
        _loop = new NetworkGameLoop(
            NullLogger<NetworkGameLoop>.Instance, _manager.StartWorld, _udp, _cm, _processor, 30f, 30f, _manager);
    }

    /// <summary>
    /// Disposes the current stack before building a new one, so only one UDP socket and one set of
    /// worlds are alive at a time.
    /// </summary>
    private void RecreateStack(
        Dictionary<int, LocationConfig> configs,
        bool gatesAllOpen,
        Func<PlayerSessionSeed>? seedProvider = null,
        RestorationCatalog? catalog = null)
    {
        _udp.Dispose();
        _manager.TearDown();
        CreateStack(configs, gatesAllOpen, seedProvider, catalog);
    }

    /// <summary>
    /// Strips the session a fresh connection starts with so a test can install its own: it first
    /// checks the default start state holds a "black_box" contract with exactly one black_box in
    /// the bay, then removes the contract, empties the bay and the active ship's cargo, and drops
    /// component 32.
    /// </summary>
    private static void PrepareCustomSession(GameEntity entity)
    {
        Assert.That(entity.activeContract.CargoTypeId, Is.EqualTo("black_box"));
        Assert.That(entity.cargoHold.Bay.Contents["black_box"], Is.EqualTo(1));
        entity.RemoveActiveContract();
        entity.cargoHold.Bay.Contents.Clear();
        entity.ownedFleet.State.Ship(entity.ownedFleet.State.ActiveShipInstanceId).Cargo.Clear();
        entity.RemoveComponent(32);
    }

    /// <summary>
    /// Connection request sent for every accept and reconnect; the same player name is checked
    /// after migration in SessionState_SurvivesMigration_SnapshotDiff.
    /// </summary>
    private static ClientMessageProto ConnReq() => new()
    {
        ConnectionRequest = new ConnectionRequestProto
        {
            PlayerName = "TestPilot",
            Version = "0.20.0",
            ProtocolVersion = 31,
            TransportType = "websocket",
        }
    };

    /// <summary>
    /// Sends the request and runs one processor update, which is where the connection becomes
    /// accepted and gets its entity; the asserts stop a test early if acceptance did not happen.
    /// </summary>
    private async Task<ClientConnection> AcceptAsync(IPEndPoint endpoint)
    {
        await _processor.ProcessMessage(ConnReq().ToByteArray(), endpoint);
        await _processor.UpdateAsync();
        var conn = _cm.GetClient(endpoint);
        Assert.That(conn, Is.Not.Null);
        Assert.That(conn!.IsAccepted, Is.True);
        return conn;
    }

    /// <summary>
    /// Wire entity ids are creationIndex + 1 (MigrationMessage_CarriesNewEntityId checks this), so
    /// the lookup subtracts one: an EntityId of 5 reads entity index 4 in the given sector's world.
    /// Returns null when the connection has no entity yet.
    /// </summary>
    private GameEntity? EntityIn(int sectorId, ClientConnection conn)
    {
        if (!conn.EntityId.HasValue) return null;
        return _manager.GetWorld(sectorId).GetEntityById((int)conn.EntityId.Value - 1);
    }

    /// <summary>
    /// Point in gate coordinates: depth along the gate's front normal (positive is the front side)
    /// plus an offset along the gate line. For example depth 50, lateral 0 is 50 m straight out in
    /// front of the gate centre, and depth -25 is 25 m behind it.
    /// </summary>
    private static Vector2 AtGateDepth(Vector2 gatePos, float rotDeg, float depth, float lateral = 0f)
        => gatePos + GateGeometry.FrontNormal(rotDeg) * depth + GateGeometry.LineDirection(rotDeg) * lateral;

    /// <summary>
    /// Parks the ship 50 m in front of the gate and runs two readiness ticks spaced exactly one
    /// warm-up duration apart, ending at NowMs, so the gate counts the full warm-up as elapsed for
    /// this ship by the time migration ticks run at NowMs.
    /// </summary>
    private void WarmUpGate(GameEntity entity, Vector2 gatePos, float rotDeg)
    {
        entity.ReplaceTransform2D(AtGateDepth(gatePos, rotDeg, 50f), entity.transform2D.Rotation);
        _processor.TickGateReadiness(NowMs - _processor.GateReadinessForTest!.WarmupDurationMsForTest);
        _processor.TickGateReadiness(NowMs);
    }

    /// <summary>
    /// Two-tick crossing: the first migration tick records the ship 50 m in front with the given
    /// velocity, the second sees it 25 m behind. The transit is detected from that pair of
    /// positions, and velocity is only what gets mapped into the destination; tests pass a velocity
    /// pointing through the gate (negative front normal) so the mapped motion is realistic.
    /// </summary>
    private void FlyThroughGate(GameEntity entity, Vector2 gatePos, float rotDeg, Vector2 velocity)
    {
        entity.ReplaceTransform2D(AtGateDepth(gatePos, rotDeg, 50f), entity.transform2D.Rotation);
        entity.ReplaceVelocity(velocity, 0f);
        _processor.TickSectorMigration(NowMs);
        entity.ReplaceTransform2D(AtGateDepth(gatePos, rotDeg, -25f), entity.transform2D.Rotation);
        _processor.TickSectorMigration(NowMs);
    }

    /// <summary>
    /// Orders a fleet switch before the transit and checks the two steps happen in sequence: the
    /// gate move first, then the queued switch back to a ship left in sector 1.
    /// </summary>
    [Test]
    public async Task FleetQueuedBeforeGate_ActualTransitCompletesBeforeSafeHandover()
    {
        var endpoint = new IPEndPoint(IPAddress.Loopback, 23188);
        var connection = await AcceptAsync(endpoint);
        var source = EntityIn(1, connection)!;
        var primary = source.ownedFleet.State.ActiveShipInstanceId;
        // Second fleet ship, given a stored pose so the switch has a place to put control.
        var target = source.ownedFleet.State.Ships[1];
        target.Pose = new PersonalShipPose(1, 100f, 100f, 0f, 2f, 0f, 0f, false, 0);
        // Control context captured before any move; the switch request is stamped with it, and
        // later version checks count increments from it.
        var before = connection.ControlContext!.Clone();
        WarmUpGate(source, GatePos, GateRotDeg);

        await _processor.ProcessMessage(new ClientMessageProto
        {
            ControlContext = before,
            FleetSwitch = new FleetSwitchRequestProto { RequestId = 1, ShipInstanceId = target.ShipInstanceId },
        }.ToByteArray(), endpoint);
        await _processor.UpdateAsync();

        // Crossing happens after the request was queued but before TickFleetSwitches, so the gate
        // move is applied first and bumps the control context version once.
        FlyThroughGate(source, GatePos, GateRotDeg, GateGeometry.FrontNormal(GateRotDeg) * -5f);
        Assert.That(connection.SectorId, Is.EqualTo(2), "actual gate atomic move precedes loop handover phase");
        Assert.That(connection.ControlContext!.Version, Is.EqualTo(before.Version + 1));

        // Processing the switch now moves control to the parked ship in sector 1 (a second version
        // bump), records the primary ship's pose as being in sector 2, and leaves exactly one
        // player-owned entity across both worlds.
        _processor.TickFleetSwitches(NowMs);
        var active = EntityIn(1, connection)!;
        Assert.That(connection.SectorId, Is.EqualTo(1));
        Assert.That(active.ownedFleet.State.ActiveShipInstanceId, Is.EqualTo(target.ShipInstanceId));
        Assert.That(active.ownedFleet.State.Ship(primary).Pose!.SectorId, Is.EqualTo(2));
        Assert.That(connection.ControlContext.Version, Is.EqualTo(before.Version + 2));
        Assert.That(_manager.GetWorld(1).Context.GetEntities(GameMatcher.PlayerOwned).Length
            + _manager.GetWorld(2).Context.GetEntities(GameMatcher.PlayerOwned).Length, Is.EqualTo(1));
    }

    /// <summary>
    /// Basic transit through an active, warmed-up gate: the connection moves to sector 2, a new
    /// player entity exists there, and the old entity is already disabled in the same tick.
    /// </summary>
    [Test]
    public async Task Transit_ActiveGate_MigratesToDestinationSector()
    {
        var conn = await AcceptAsync(new IPEndPoint(IPAddress.Loopback, 52001));
        var entity = EntityIn(1, conn)!;
        var v = GateGeometry.FrontNormal(GateRotDeg) * -300f;

        WarmUpGate(entity, GatePos, GateRotDeg);
        FlyThroughGate(entity, GatePos, GateRotDeg, v);

        Assert.That(conn.SectorId, Is.EqualTo(2), "SectorId переключён на сектор-назначение");
        var migrated = EntityIn(2, conn);
        Assert.That(migrated, Is.Not.Null, "entity живёт в комнате 2");
        Assert.That(migrated!.hasPlayerOwned, Is.True);
        Assert.That(entity.isEnabled, Is.False, "старая entity уничтожена — не в лимбе (destroy в том же тике)");
    }

    /// <summary>
    /// Velocity through a gate pair with identical rotation on both sides. With v = -250·n + 40·t
    /// the test expects the arriving ship to have v′·n = 250 and v′·t = -40: the outward motion
    /// through the source becomes inward motion out of the twin's front, and the sideways part is
    /// flipped by the same rigid turn.
    /// </summary>
    [Test]
    public async Task Transit_PreservesVelocity_InTwinGateFrame()
    {
        var conn = await AcceptAsync(new IPEndPoint(IPAddress.Loopback, 52002));
        var entity = EntityIn(1, conn)!;
        var v = GateGeometry.FrontNormal(GateRotDeg) * -250f + GateGeometry.LineDirection(GateRotDeg) * 40f;

        WarmUpGate(entity, GatePos, GateRotDeg);
        FlyThroughGate(entity, GatePos, GateRotDeg, v);

        var migrated = EntityIn(2, conn)!;
        var vAfter = migrated.velocity.Linear;
        // Speed is checked first on its own; both twin sectors use the same speed ceiling, so this
        // speed is expected to pass unclamped.
        Assert.That(vAfter.Magnitude, Is.EqualTo(v.Magnitude).Within(Tol),
            "модуль скорости сохранён (клэмп пассивен: c' секторов равны)");

        // Both bases use GateRotDeg because the twin gates share one rotation here; the names keep
        // source and destination apart for reading.
        var nSrc = GateGeometry.FrontNormal(GateRotDeg);
        var tSrc = GateGeometry.LineDirection(GateRotDeg);
        var nDst = GateGeometry.FrontNormal(GateRotDeg);
        var tDst = GateGeometry.LineDirection(GateRotDeg);
        Assert.That(Vector2.Dot(vAfter, nDst), Is.EqualTo(-Vector2.Dot(v, nSrc)).Within(Tol),
            "нормальная компонента: движение наружу источника = движение внутрь близнеца");
        Assert.That(Vector2.Dot(vAfter, tDst), Is.EqualTo(-Vector2.Dot(v, tSrc)).Within(Tol),
            "боковая компонента отражена тем же жёстким поворотом R(Δ)");

        // Positive signed depth means the ship is placed on the twin gate's front side, not behind
        // it.
        var depth = GateTransitPredicate.SignedDepth(GatePos, GateRotDeg, migrated.transform2D.Position);
        Assert.That(depth, Is.GreaterThan(0f), "появление с парадной стороны ворот-близнеца");
    }

    /// <summary>
    /// Flies out and straight back through the twin gate; the speed of 300 is expected to survive
    /// both mappings.
    /// </summary>
    [Test]
    public async Task RoundTrip_ForthAndBack_ReturnsToSourceWithSameSpeed()
    {
        var conn = await AcceptAsync(new IPEndPoint(IPAddress.Loopback, 52003));
        var entity = EntityIn(1, conn)!;
        var v = GateGeometry.FrontNormal(GateRotDeg) * -300f;

        WarmUpGate(entity, GatePos, GateRotDeg);
        FlyThroughGate(entity, GatePos, GateRotDeg, v);
        Assert.That(conn.SectorId, Is.EqualTo(2), "guard: первый переход состоялся");

        var there = EntityIn(2, conn)!;
        var back = GateGeometry.FrontNormal(GateRotDeg) * -300f;
        WarmUpGate(there, GatePos, GateRotDeg);
        FlyThroughGate(there, GatePos, GateRotDeg, back);

        Assert.That(conn.SectorId, Is.EqualTo(1), "обратный переход вернул в сектор-источник");
        var returned = EntityIn(1, conn)!;
        Assert.That(returned.velocity.Linear.Magnitude, Is.EqualTo(300f).Within(Tol),
            "|v| сохранён после пролёта туда-обратно");
    }

    /// <summary>
    /// Moves the ship centre only half its collision radius behind the gate plane; for a 10 m
    /// radius that is 5 m behind. The test expects no migration, so a crossing requires more than
    /// the centre passing the plane.
    /// </summary>
    [Test]
    public async Task PartialEntry_NoseInGap_NoMigration()
    {
        var conn = await AcceptAsync(new IPEndPoint(IPAddress.Loopback, 52004));
        var entity = EntityIn(1, conn)!;
        var shipRadius = entity.shipConfig.Config.Geometry.CollisionRadius_m;

        WarmUpGate(entity, GatePos, GateRotDeg);
        entity.ReplaceTransform2D(AtGateDepth(GatePos, GateRotDeg, 50f), 0f);
        _processor.TickSectorMigration(NowMs);
        entity.ReplaceTransform2D(AtGateDepth(GatePos, GateRotDeg, -0.5f * shipRadius), 0f);
        _processor.TickSectorMigration(NowMs);

        Assert.That(conn.SectorId, Is.EqualTo(1), "частичный заход миграции не даёт");
        Assert.That(EntityIn(1, conn), Is.Not.Null, "entity осталась в комнате 1");
    }

    /// <summary>
    /// Enters from behind (-50 to 0 to 50), passing the plane in the reverse direction; the test
    /// expects no migration for a rear approach.
    /// </summary>
    [Test]
    public async Task RearApproach_NoMigration()
    {
        var conn = await AcceptAsync(new IPEndPoint(IPAddress.Loopback, 52005));
        var entity = EntityIn(1, conn)!;

        WarmUpGate(entity, GatePos, GateRotDeg);
        entity.ReplaceTransform2D(AtGateDepth(GatePos, GateRotDeg, -50f), 0f);
        _processor.TickSectorMigration(NowMs);
        entity.ReplaceTransform2D(AtGateDepth(GatePos, GateRotDeg, 0f), 0f);
        _processor.TickSectorMigration(NowMs);
        entity.ReplaceTransform2D(AtGateDepth(GatePos, GateRotDeg, 50f), 0f);
        _processor.TickSectorMigration(NowMs);

        Assert.That(conn.SectorId, Is.EqualTo(1), "тыловой заход — прохода нет");
        Assert.That(EntityIn(1, conn), Is.Not.Null);
    }

    /// <summary>
    /// Checks the SectorMigration message sent during the transfer tick carries the id of the new
    /// entity in the destination room.
    /// </summary>
    [Test]
    public async Task MigrationMessage_CarriesNewEntityId()
    {
        var conn = await AcceptAsync(new IPEndPoint(IPAddress.Loopback, 52014));
        var oldEntityId = conn.EntityId!.Value;
        // An extra player entity in sector 2 shifts the destination's creation indices, so the new
        // entity's id cannot coincidentally equal the old one and an echoed old id would fail the
        // check.
        _manager.GetWorld(2).CreatePlayerEntity(999u, null);

        SectorMigrationProto? captured = null;
        // The hook receives each migration message with its client id; the assert inside it checks
        // the message goes to this connection.
        _processor.MigrationForTest.MigrationMessageHookForTest = (clientId, msg) =>
        {
            Assert.That(clientId, Is.EqualTo(conn.ClientId));
            captured = msg;
        };

        WarmUpGate(EntityIn(1, conn)!, GatePos, GateRotDeg);
        FlyThroughGate(EntityIn(1, conn)!, GatePos, GateRotDeg, GateGeometry.FrontNormal(GateRotDeg) * -200f);

        Assert.That(captured, Is.Not.Null, "SectorMigration отправлен в тик переноса");
        Assert.That(captured!.FromSectorId, Is.EqualTo(1));
        Assert.That(captured.ToSectorId, Is.EqualTo(2));
        Assert.That(captured.JumpPointId, Is.EqualTo(1));
        Assert.That(captured.NewEntityId, Is.Not.EqualTo(oldEntityId),
            "нумерация назначения сдвинута — эхо СТАРОГО id в new_entity_id недопустимо");
        Assert.That(captured.NewEntityId, Is.EqualTo(conn.EntityId!.Value),
            "new_entity_id == connection.EntityId после миграции");

        var migrated = EntityIn(2, conn);
        Assert.That(migrated, Is.Not.Null);
        // Ties the wire id to the real destination entity using the same creationIndex + 1 rule
        // EntityIn reverses.
        Assert.That((uint)migrated!.creationIndex + 1, Is.EqualTo(captured.NewEntityId),
            "new_entity_id указывает на фактическую entity комнаты назначения (creationIndex+1)");
    }

    /// <summary>
    /// Rebuilds the stack from the nachalo galaxy file with the combat restoration catalog, an
    /// empty discovery store, a fixed session seed and the given progress store. Passing the same
    /// store again later lets a rebuilt stack start from what the previous one recorded.
    /// </summary>
    private void RecreatePersonalProjectStack(RecordingRestorationProgressStore progress)
    {
        _udp.Dispose();
        _manager.TearDown();
        _udp = new UdpServer(0, NullLogger<UdpServer>.Instance, IPAddress.Loopback);
        _cm = new ConnectionManager(NullLogger<ConnectionManager>.Instance, null, null);
        _manager = GameWorldManager.LoadFromFile(
            Path.Combine(AppContext.BaseDirectory, "configs", "galaxy", "nachalo.json"),
            1f / 30f, false, false, null, null, null);
        _processor = new MessageProcessor(
            NullLogger<MessageProcessor>.Instance, _cm, _manager.StartWorld, _udp, false, 4096, _manager,
            false, true, RestorationTestData.CombatCatalog(),
            new RecordingObjectDiscoveryStore(Array.Empty<string>()),
            () => new PlayerSessionSeed(2000L, 0L, 0, true, null, null, null),
            null, progress, null, true, null, null, null, null, true, null, null);
        _loop = new NetworkGameLoop(
            NullLogger<NetworkGameLoop>.Instance, _manager.StartWorld, _udp, _cm, _processor, 30f, 30f, _manager);
    }

    /// <summary>
    /// Same nachalo galaxy as the project stack, but with no catalog, seed or progress store, so
    /// only gate geometry and migration are exercised.
    /// </summary>
    private void RecreateCombatRegionStack()
    {
        _udp.Dispose();
        _manager.TearDown();
        _udp = new UdpServer(0, NullLogger<UdpServer>.Instance, IPAddress.Loopback);
        _cm = new ConnectionManager(NullLogger<ConnectionManager>.Instance, null, null);
        _manager = GameWorldManager.LoadFromFile(
            Path.Combine(AppContext.BaseDirectory, "configs", "galaxy", "nachalo.json"),
            1f / 30f, false, false, null, null, null);
        _processor = new MessageProcessor(
            NullLogger<MessageProcessor>.Instance, _cm, _manager.StartWorld, _udp, false, 4096, _manager,
            false, false, null, null, null, null, null, null, true, null, null, null, null, true, null, null);
        _loop = new NetworkGameLoop(
            NullLogger<NetworkGameLoop>.Instance, _manager.StartWorld, _udp, _cm, _processor, 30f, 30f, _manager);
    }

    /// <summary>
    /// Course of a vector in degrees, normalised into [0, 360). For (0, -1): Atan2 gives -90°, (-90
    /// % 360 + 360) % 360 = 270.
    /// </summary>
    private static float CompassCourseDeg(Vector2 v)
        => (MathF.Atan2(v.Y, v.X) * 180f / MathF.PI % 360f + 360f) % 360f;

    /// <summary>
    /// Shortest unsigned angle between two courses, in [0, 180]. For 359 and 1: (358 % 360 + 540) %
    /// 360 = 178, minus 180 is -2, so the gap is 2.
    /// </summary>
    private static float AngleGapDeg(float a, float b)
        => MathF.Abs(((a - b) % 360f + 540f) % 360f - 180f);

    /// <summary>
    /// Each case is a gate of the start sector and the course expected when leaving through its
    /// rear; for these pairs the test expects a transit to keep the world velocity and heading
    /// unchanged in both directions.
    /// </summary>
    [TestCase(1, 0f)]
    [TestCase(2, 120f)]
    [TestCase(3, 240f)]
    public async Task CombatRegion_GatePair_BothWays_PreservesVelocityAndHeading(int gateId, float exitCourseDeg)
    {
        RecreateCombatRegionStack();
        var conn = await AcceptAsync(new IPEndPoint(IPAddress.Loopback, 52100 + gateId));
        var entity = EntityIn(1, conn)!;
        // Single throws unless exactly one jump point has this id, which also checks the galaxy
        // file has one gate per case.
        var gate = _manager.GetWorld(1).LocationConfig.Sector.JumpPoints.Single(g => g.JumpPointId == gateId);

        // Leaving through the rear means moving along the negative front normal; this confirms the
        // gate's orientation matches the case before anything moves.
        Assert.That(AngleGapDeg(CompassCourseDeg(GateGeometry.FrontNormal(gate.Rotation_deg) * -1f), exitCourseDeg),
            Is.LessThan(0.01f), "курс выхода сквозь тыл Ворот Перекрёстка");

        var v = GateGeometry.FrontNormal(gate.Rotation_deg) * -300f
            + GateGeometry.LineDirection(gate.Rotation_deg) * 40f;
        // Nose rotation in radians, set separately from the velocity so the test can tell heading
        // preservation apart from velocity mapping.
        const float heading = 1.1f;
        entity.ReplaceTransform2D(entity.transform2D.Position, heading);

        WarmUpGate(entity, gate.Position, gate.Rotation_deg);
        FlyThroughGate(entity, gate.Position, gate.Rotation_deg, v);

        var destination = gate.DestinationSectorIdOrNull;
        Assert.That(conn.SectorId, Is.EqualTo(destination), "переход в соседний сектор состоялся");

        var there = EntityIn(destination, conn)!;
        // Twin gate in the destination, found through the source gate's destination jump point id;
        // the return flight uses it.
        var twin = _manager.GetWorld(destination).LocationConfig.Sector.JumpPoints
            .Single(g => g.JumpPointId == gate.DestinationJumpPointIdOrNull);
        Assert.Multiple(() =>
        {
            Assert.That(there.velocity.Linear.X, Is.EqualTo(v.X).Within(Tol), "скорость сохранена (X)");
            Assert.That(there.velocity.Linear.Y, Is.EqualTo(v.Y).Within(Tol), "скорость сохранена (Y)");
            Assert.That(AngleGapDeg(there.transform2D.Rotation * RadToDeg, heading * RadToDeg), Is.LessThan(0.01f),
                "курс носа сохранён (по модулю полного оборота)");
            // The twin's front normal points along the same course as the exit, which is why world
            // X and Y of the velocity come out unchanged.
            Assert.That(AngleGapDeg(CompassCourseDeg(GateGeometry.FrontNormal(twin.Rotation_deg)), exitCourseDeg),
                Is.LessThan(0.01f), "вход в соседа — тем же курсом, что выход из Перекрёстка");
        });

        // Return trip with a different lateral component (-25), so the check does not depend only
        // on the forward motion.
        var back = GateGeometry.FrontNormal(twin.Rotation_deg) * -300f
            + GateGeometry.LineDirection(twin.Rotation_deg) * -25f;
        WarmUpGate(there, twin.Position, twin.Rotation_deg);
        FlyThroughGate(there, twin.Position, twin.Rotation_deg, back);

        Assert.That(conn.SectorId, Is.EqualTo(1), "обратный переход в Перекрёсток состоялся");
        var home = EntityIn(1, conn)!;
        Assert.Multiple(() =>
        {
            Assert.That(home.velocity.Linear.X, Is.EqualTo(back.X).Within(Tol), "скорость обратно (X)");
            Assert.That(home.velocity.Linear.Y, Is.EqualTo(back.Y).Within(Tol), "скорость обратно (Y)");
            Assert.That(AngleGapDeg(home.transform2D.Rotation * RadToDeg, heading * RadToDeg), Is.LessThan(0.01f),
                "курс носа обратно");
        });
    }

    /// <summary>
    /// Twin configs with both first gates rotated as given and the destination's speed ceiling
    /// replaced, so the velocity-mapping test can vary gate angles and ceilings.
    /// </summary>
    private static Dictionary<int, LocationConfig> GatePairConfigs(float srcRotDeg, float dstRotDeg, float dstCPrime)
    {
        var configs = GalaxyTestFixtures.TwinSectorConfigs();
        configs[1].Sector.JumpPoints[0].Rotation_deg = srcRotDeg;
        configs[2].Sector.JumpPoints[0].Rotation_deg = dstRotDeg;
        configs[2].CPrime_mps = dstCPrime;
        return configs;
    }

    /// <summary>
    /// Cases mix gate angles with outward speeds above and below 0.99 of the destination ceiling
    /// (4995 against a 5000 ceiling exceeds 4950, while 4500 does not), a zero outward speed, an
    /// outward speed of -300, and lateral speeds. The guard expects a migration in every case,
    /// because the crossing is driven by position rather than velocity.
    /// </summary>
    [TestCase(180f, 0f, 5000f, 4500f, 0f)]
    [TestCase(120f, 300f, 5000f, 4950f, 0f)]
    [TestCase(180f, 0f, 5000f, 4995f, 300f)]
    [TestCase(180f, 0f, 3000f, 0f, 0f)]
    [TestCase(180f, 0f, 3000f, 300f, 0f)]
    [TestCase(180f, 0f, 3000f, -300f, 0f)]
    [TestCase(180f, 0f, 3000f, 250f, 40f)]
    [TestCase(180f, 0f, 3000f, 2990f, 0f)]
    [TestCase(180f, 0f, 3000f, 2950f, 500f)]
    [TestCase(120f, 300f, 3000f, 300f, 40f)]
    [TestCase(300f, 120f, 3000f, 300f, -25f)]
    [TestCase(240f, 60f, 3000f, 300f, -25f)]
    [TestCase(60f, 240f, 3000f, 280f, 35f)]
    [TestCase(180f, 0f, 1000f, 2500f, 300f)]
    [TestCase(120f, 300f, 8000f, 2500f, 300f)]
    [TestCase(180f, 180f, 3000f, 250f, 40f)]
    [TestCase(0f, 90f, 2000f, 2100f, 50f)]
    [TestCase(37.5f, 211.25f, 3000f, 140f, -70f)]
    public async Task GatePairVelocity_SharedMappingMatchesServerMigration(
        float srcRotDeg, float dstRotDeg, float dstCPrime, float outward, float lateral)
    {
        // The crossing uses GatePos for both sectors; only rotation and ceiling change between
        // cases.
        RecreateStack(GatePairConfigs(srcRotDeg, dstRotDeg, dstCPrime), false);
        var conn = await AcceptAsync(new IPEndPoint(IPAddress.Loopback, 52200));
        var entity = EntityIn(1, conn)!;
        var v = GateGeometry.FrontNormal(srcRotDeg) * -outward + GateGeometry.LineDirection(srcRotDeg) * lateral;

        WarmUpGate(entity, GatePos, srcRotDeg);
        FlyThroughGate(entity, GatePos, srcRotDeg, v);
        Assert.That(conn.SectorId, Is.EqualTo(2), "guard: миграция состоялась");

        // The server's migrated velocity must equal the shared mapping function's result bit for
        // bit, so client-side prediction that calls the same function sees identical floats;
        // comparing the Int32 bit patterns also tells -0 and +0 apart.
        var server = EntityIn(2, conn)!.velocity.Linear;
        var shared = GateTransitVelocity.MapThroughGatePair(v, srcRotDeg, dstRotDeg, dstCPrime);
        Assert.Multiple(() =>
        {
            Assert.That(BitConverter.SingleToInt32Bits(shared.X), Is.EqualTo(BitConverter.SingleToInt32Bits(server.X)),
                $"X побитно: функция {shared.X:R}, сервер {server.X:R}");
            Assert.That(BitConverter.SingleToInt32Bits(shared.Y), Is.EqualTo(BitConverter.SingleToInt32Bits(server.Y)),
                $"Y побитно: функция {shared.Y:R}, сервер {server.Y:R}");
            // The ceiling is 0.99 of the destination speed limit with a relative slack of 1e-6;
            // for a ceiling of 1000 the migrated speed must stay at or below about 990.001.
            Assert.That(server.Magnitude, Is.LessThanOrEqualTo(0.99f * dstCPrime * (1f + 1e-6f)),
                "guard эталона: сервер не выпускает скорость выше потолка назначения");
        });
    }

    /// <summary>
    /// Serialises a player session snapshot and parses it back, so assertions compare what a client
    /// would actually receive; protobuf messages compare by value.
    /// </summary>
    private static PlayerSessionSnapshotProto ProjectWire(GameEntity entity)
        => PlayerSessionSnapshotProto.Parser.ParseFrom(
            PlayerSessionSerializer.CreatePlayerSessionSnapshot(entity, null, null, null, null, 0L, null).ToByteArray());

    /// <summary>
    /// Works restoration projects through real client messages, then checks that the whole
    /// portfolio survives a transit, a reconnect, a return trip and a rebuilt server. The flag
    /// chooses between a partial contribution of 500 and a full 1000 followed by a launch.
    /// </summary>
    [TestCase(false)]
    [TestCase(true)]
    public async Task ProjectPortfolio_AfterContributionOrCompletion_SurvivesTransitReturnAndReentry(bool completeTianya)
    {
        var progress = new RecordingRestorationProgressStore();
        RecreatePersonalProjectStack(progress);
        var endpoint = new IPEndPoint(IPAddress.Loopback, 52031);
        var connection = await AcceptAsync(endpoint);
        var source = EntityIn(1, connection)!;

        // Stamps each message with a clone of the connection's current control context, read fresh
        // each time because transits bump its version, and runs one update so the command takes
        // effect before the next line.
        async Task SendAsync(ClientMessageProto message)
        {
            message.ControlContext = _cm.GetClient(endpoint)?.ControlContext?.Clone();
            await _processor.ProcessMessage(message.ToByteArray(), endpoint);
            await _processor.UpdateAsync();
        }

        // Contributions are made while the ship sits on jump point 2.
        var tianyaGate = _manager.StartWorld.LocationConfig.Sector.JumpPoints.Single(g => g.JumpPointId == 2);
        source.ReplaceTransform2D(tianyaGate.Position, source.transform2D.Rotation);

        await SendAsync(new ClientMessageProto
        {
            SetCurrentProject = new SetCurrentProjectRequestProto { ProjectId = 1 }
        });
        await SendAsync(new ClientMessageProto
        {
            ContributeToProject = new ContributeToProjectRequestProto
            {
                ProjectId = 1,
                ResourceId = "credits",
                Amount = completeTianya ? 1_000L : 500L,
            }
        });
        if (completeTianya)
        {
            await SendAsync(new ClientMessageProto
            {
                LaunchProject = new LaunchProjectRequestProto { ProjectId = 1 }
            });
        }

        // Baseline portfolio: three projects, the first available or completed depending on the
        // case, plus the gate and platform projects. Later checks compare against this wire copy.
        var before = ProjectWire(source);
        Assert.Multiple(() =>
        {
            Assert.That(before.RestorationProjects.Select(p => p.ProjectId), Is.EqualTo(new[] { 1, 2, 3 }));
            Assert.That(before.RestorationProjects[0].State, Is.EqualTo(completeTianya
                ? RestorationProjectStateProto.RestorationProjectStateCompleted
                : RestorationProjectStateProto.RestorationProjectStateAvailable));
            Assert.That(before.RestorationProjects[0].Requirements.Single().Contributed,
                Is.EqualTo(completeTianya ? 1_000L : 500L));
            Assert.That(before.RestorationProjects[1].LogicalObjectId, Is.EqualTo("crossroads_gate_bridgeport"));
            Assert.That(before.RestorationProjects[2].LogicalObjectId, Is.EqualTo("crossroads_abandoned_platform"));
        });

        // Source-side project objects are kept so the test can later show the migrated entity
        // holds separate copies and not shared references.
        var sourceProjects = source.restorationProjects;
        // The completed case leaves through jump point 2 and the partial case through jump point
        // 1; each is then expected to lead to a neighbouring sector.
        var transitGate = _manager.StartWorld.LocationConfig.Sector.JumpPoints
            .Single(g => g.JumpPointId == (completeTianya ? 2 : 1));
        WarmUpGate(source, transitGate.Position, transitGate.Rotation_deg);
        FlyThroughGate(source, transitGate.Position, transitGate.Rotation_deg,
            GateGeometry.FrontNormal(transitGate.Rotation_deg) * -200f);

        var destinationSector = transitGate.DestinationSectorIdOrNull;
        Assert.That(connection.SectorId, Is.EqualTo(destinationSector), "Настоящий переход зарегистрирован сервером.");

        var migrated = EntityIn(destinationSector, connection)!;
        var after = ProjectWire(migrated);
        Assert.That(after.RestorationProjects, Is.EqualTo(before.RestorationProjects),
            "Смена сектора не удаляет ни завершённый, ни второй, ни материальный проект.");
        Assert.That(after.CurrentProjectId, Is.EqualTo(before.CurrentProjectId));
        Assert.That(after.CurrentTarget, Is.EqualTo(before.CurrentTarget));
        // Every level is checked for a fresh object (list, entry, requirement list and each
        // requirement), so a change on one body cannot show through on the other.
        Assert.That(migrated.restorationProjects.Projects, Is.Not.SameAs(sourceProjects.Projects));
        foreach (var entry in migrated.restorationProjects.Projects)
        {
            var oldEntry = sourceProjects.Find(entry.ProjectId)!;
            Assert.That(entry, Is.Not.SameAs(oldEntry));
            Assert.That(entry.Requirements, Is.Not.SameAs(oldEntry.Requirements));
            for (var i = 0; i < entry.Requirements.Count; i++)
                Assert.That(entry.Requirements[i], Is.Not.SameAs(oldEntry.Requirements[i]));
        }

        await SendAsync(new ClientMessageProto
        {
            SetCurrentProject = new SetCurrentProjectRequestProto { ProjectId = 2 }
        });
        Assert.That(ProjectWire(migrated).CurrentProjectId, Is.EqualTo(2),
            "Следующий проект остаётся доступен через реальную команду.");

        // Zeroing a contribution on the disabled source entity must leave the migrated wire
        // portfolio unchanged, which only holds if it was deep-copied.
        sourceProjects.Find(1)!.Requirements[0].Contributed = 0L;
        Assert.That(ProjectWire(migrated).RestorationProjects, Is.EqualTo(before.RestorationProjects));

        // Reconnect from the same endpoint: the entity in the destination sector is expected to
        // keep the portfolio and the current project set after migration.
        await _processor.ProcessMessage(ConnReq().ToByteArray(), endpoint);
        await _processor.UpdateAsync();
        Assert.That(ProjectWire(EntityIn(destinationSector, connection)!).RestorationProjects,
            Is.EqualTo(before.RestorationProjects));
        Assert.That(ProjectWire(EntityIn(destinationSector, connection)!).CurrentProjectId, Is.EqualTo(2));

        // Return gate found through the transit gate's destination jump point id in the
        // destination sector.
        var returnGate = _manager.GetWorld(destinationSector).LocationConfig.Sector.JumpPoints
            .Single(g => g.JumpPointId == transitGate.DestinationJumpPointIdOrNull);
        WarmUpGate(migrated, returnGate.Position, returnGate.Rotation_deg);
        FlyThroughGate(migrated, returnGate.Position, returnGate.Rotation_deg,
            GateGeometry.FrontNormal(returnGate.Rotation_deg) * -200f);
        Assert.That(connection.SectorId, Is.EqualTo(1));
        Assert.That(ProjectWire(EntityIn(1, connection)!).RestorationProjects, Is.EqualTo(before.RestorationProjects));
        Assert.That(ProjectWire(EntityIn(1, connection)!).CurrentProjectId, Is.EqualTo(2));

        // Same progress store, new stack: re-entering sector 1 is expected to restore the
        // portfolio the first stack recorded.
        RecreatePersonalProjectStack(progress);
        var reentered = await AcceptAsync(endpoint);
        Assert.That(ProjectWire(EntityIn(1, reentered)!).RestorationProjects, Is.EqualTo(before.RestorationProjects));
    }

    /// <summary>
    /// A player with no projects migrates while another player in the same sector has a portfolio;
    /// nothing may be copied across players.
    /// </summary>
    [Test]
    public async Task ProjectPortfolio_AbsentOnMigratingPlayer_DoesNotCopyOtherPlayersProjects()
    {
        var conn = await AcceptAsync(new IPEndPoint(IPAddress.Loopback, 52032));
        var source = EntityIn(1, conn)!;
        // Second player gets projects from a real initializer and a non-default current project
        // (2), so any copy to the migrating player would show.
        var other = _manager.StartWorld.CreatePlayerEntity(999u, null);
        new RestorationProjectsInitializer(
                RestorationTestData.CombatCatalog(),
                new RecordingObjectDiscoveryStore(Array.Empty<string>()),
                null)
            .OnConnectionAccepted(other);
        other.restorationProjects.CurrentProjectId = 2;
        var otherBefore = ProjectWire(other);
        Assert.That(source.hasRestorationProjects, Is.False);

        WarmUpGate(source, GatePos, GateRotDeg);
        FlyThroughGate(source, GatePos, GateRotDeg, GateGeometry.FrontNormal(GateRotDeg) * -200f);

        var migrated = EntityIn(2, conn)!;
        Assert.That(migrated.hasRestorationProjects, Is.False);
        Assert.That(ProjectWire(migrated).RestorationProjects, Is.Empty);
        Assert.That(ProjectWire(migrated).CurrentProjectId, Is.Zero);
        Assert.That(ProjectWire(other).RestorationProjects, Is.EqualTo(otherBefore.RestorationProjects));
        Assert.That(ProjectWire(other).CurrentProjectId, Is.EqualTo(2));
    }

    /// <summary>
    /// Session seed carrying one cargo contract in the given state. Cargo is 4.5 iron_ore except
    /// for Delivered, which has empty cargo; the seed's wallet values (12 345 credits, 7 completed)
    /// are checked after migration.
    /// </summary>
    private static PlayerSessionSeed PersonalContractSeed(ContractLifecycleState state)
    {
        var contract = new ContractSessionData
        {
            Slot = new ContractSlotData
            {
                ContractId = 42u,
                Type = "cargo",
                OriginSectorId = 1,
                OriginStationId = 1,
                DestinationSectorId = 2,
                DestinationStationId = 2,
                CargoTypeId = "iron_ore",
                ScuTotal = 4.5f,
                Reward = 900L,
                Deposit = 0L,
                AcceptedAtGameTimeS = 100d,
                Level = "E",
                State = state,
                RemainingGameTimeS = 5000d,
            },
            Cargo = state != ContractLifecycleState.Delivered
                ? new Dictionary<string, float> { ["iron_ore"] = 4.5f }
                : new Dictionary<string, float>(),
        };
        return new PlayerSessionSeed(12_345L, 0L, 7, true, contract, null, null);
    }

    /// <summary>
    /// Runs for each contract state a seeded slot can hold, because with a seed provider the
    /// destination could rebuild the contract from the seed on top of the carried one.
    /// </summary>
    [TestCase(ContractLifecycleState.Accepted)]
    [TestCase(ContractLifecycleState.Delivered)]
    [TestCase(ContractLifecycleState.Failed)]
    public async Task PersonalSeed_OccupiedContractSlot_MigratesWithoutDuplicateComponent(ContractLifecycleState state)
    {
        var configs = GalaxyTestFixtures.TwinSectorConfigs();
        // A catalog built from sector 1 enables the project path, so a project contribution can
        // travel with the seeded contract.
        var catalog = RestorationCatalog.Build(new[] { configs[1].Sector });
        var project = catalog.All.First();
        RecreateStack(configs, false, () => PersonalContractSeed(state), catalog);

        var conn = await AcceptAsync(new IPEndPoint(IPAddress.Loopback, 52021));
        var source = EntityIn(1, conn)!;
        Assert.That(source.hasActiveContract, Is.True, "контракт восстановлен из Personal seed");

        // Live values are set to differ from the seed (its remaining time is 5000), so the
        // assertions can show migration carries current session state and not the seed checkpoint.
        source.activeContract.RemainingGameTimeS = 42.25;
        source.activeContract.DeadlineGameTimeS = 1234.5;
        source.activeContract.LastClockTimeMs = NowMs;
        source.AddCurrentTarget(TargetKind.Contract, 0, 42u);
        source.restorationProjects.CurrentProjectId = project.ProjectId;
        var sourceProject = source.restorationProjects.Find(project.ProjectId)!;
        // A contribution of 37 on the source; after migration, zeroing the source value must not
        // change the carried 37.
        sourceProject.Requirements[0].Contributed = 37L;
        var cargo = new Dictionary<string, float>(source.cargoHold.Bay.Contents);
        var sessionGuid = source.pilotIdentity.SessionGuid;

        WarmUpGate(source, GatePos, GateRotDeg);
        // The transit must not throw; the message names adding ActiveContract a second time as the
        // failure this guards against.
        Assert.DoesNotThrow(
            () => FlyThroughGate(source, GatePos, GateRotDeg, GateGeometry.FrontNormal(GateRotDeg) * -200f),
            "fan-out назначения с Personal seed не должен повторно добавлять ActiveContract");

        Assert.That(conn.SectorId, Is.EqualTo(2));
        Assert.That(source.isEnabled, Is.False, "источник уничтожен после успешного переноса");

        var migrated = EntityIn(2, conn)!;
        Assert.That(migrated.activeContract.ContractId, Is.EqualTo(42u));
        Assert.That(migrated.activeContract.State, Is.EqualTo(state));
        Assert.That(migrated.activeContract.RemainingGameTimeS, Is.EqualTo(42.25),
            "миграция переносит текущее время сессии, а не старый checkpoint");
        Assert.That(migrated.activeContract.DeadlineGameTimeS, Is.EqualTo(1234.5));
        Assert.That(migrated.activeContract.LastClockTimeMs, Is.EqualTo(NowMs));
        Assert.That(migrated.activeContract.Destination, Is.EqualTo(new StationAddress(2, 2)));
        Assert.That(migrated.wallet.CreditsBalance, Is.EqualTo(12_345L));
        Assert.That(migrated.wallet.ContractsCompletedTotal, Is.EqualTo(7));
        Assert.That(migrated.cargoHold.Bay.Contents, Is.EquivalentTo(cargo));
        Assert.That(migrated.currentTarget.ContractId, Is.EqualTo(42u));
        Assert.That(migrated.pilotIdentity.SessionGuid, Is.EqualTo(sessionGuid));
        Assert.That(migrated.restorationProjects.CurrentProjectId, Is.EqualTo(project.ProjectId));

        var movedProject = migrated.restorationProjects.Find(project.ProjectId)!;
        Assert.That(movedProject.Requirements[0].Contributed, Is.EqualTo(37));
        sourceProject.Requirements[0].Contributed = 0L;
        Assert.That(movedProject.Requirements[0].Contributed, Is.EqualTo(37),
            "Проект E4 не разделяет изменяемый вклад с entity старого сектора даже при контрактном seed.");
    }

    /// <summary>
    /// The seed has a contract but the live session has dropped it; migration is expected to carry
    /// the absence and the updated wallet (13 245 credits, 8 completed) instead of restoring the
    /// seed.
    /// </summary>
    [Test]
    public async Task PersonalSeed_SourceHasNoContractSlot_MigrationDoesNotResurrectCheckpoint()
    {
        RecreateStack(GalaxyTestFixtures.TwinSectorConfigs(), false,
            () => PersonalContractSeed(ContractLifecycleState.Delivered));
        var conn = await AcceptAsync(new IPEndPoint(IPAddress.Loopback, 52022));
        var source = EntityIn(1, conn)!;
        Assert.That(source.hasActiveContract, Is.True, "предусловие: seed содержит слот");

        source.RemoveActiveContract();
        source.ReplaceWallet(13_245L, 0L, 8);

        WarmUpGate(source, GatePos, GateRotDeg);
        FlyThroughGate(source, GatePos, GateRotDeg, GateGeometry.FrontNormal(GateRotDeg) * -200f);

        Assert.That(conn.SectorId, Is.EqualTo(2));
        var migrated = EntityIn(2, conn)!;
        Assert.That(migrated.hasActiveContract, Is.False,
            "отсутствие слота в текущей сессии переносится поверх Personal checkpoint");
        Assert.That(migrated.wallet.CreditsBalance, Is.EqualTo(13_245L));
        Assert.That(migrated.wallet.ContractsCompletedTotal, Is.EqualTo(8));
        Assert.That(migrated.cargoHold.Bay.Contents, Is.Empty);
    }

    /// <summary>
    /// Sets many independent pieces of session state, then checks each one on the migrated entity.
    /// </summary>
    [Test]
    public async Task SessionState_SurvivesMigration_SnapshotDiff()
    {
        var conn = await AcceptAsync(new IPEndPoint(IPAddress.Loopback, 52006));
        var entity = EntityIn(1, conn)!;
        PrepareCustomSession(entity);

        entity.ReplaceWallet(12_345L, 0L, 7);
        entity.cargoHold.Bay.Contents["iron_ore"] = 4.5f;
        // Destination is station 2 of sector 1, while sector 2 also has a station 2; the later
        // assert tells the two addresses apart.
        entity.AddActiveContract(42u, "cargo", new StationAddress(1, 1), new StationAddress(1, 2),
            "iron_ore", 4.5f, 900L, 0L, 5000d, 100d, "E", false);
        // Clearing the tutorial marker checks a finished tutorial does not come back on the new
        // body.
        entity.RemoveIsInFtue();
        entity.ReplaceControlState(0.8f, 0.1f, 0f, -0.3f);
        entity.ReplaceFlightAssist(false);
        entity.SetLastPilotInput(0.8f, 0.1f, 0f, -0.3f);
        var sessionGuid = entity.pilotIdentity.SessionGuid;
        var capacityScu = entity.cargoHold.Bay.CapacityScu;

        WarmUpGate(entity, GatePos, GateRotDeg);
        FlyThroughGate(entity, GatePos, GateRotDeg, GateGeometry.FrontNormal(GateRotDeg) * -200f);
        Assert.That(conn.SectorId, Is.EqualTo(2), "guard: переход состоялся");

        var m = EntityIn(2, conn)!;
        Assert.That(m.wallet.CreditsBalance, Is.EqualTo(12_345L));
        Assert.That(m.wallet.CreditsReservedDeposit, Is.EqualTo(0L));
        Assert.That(m.wallet.ContractsCompletedTotal, Is.EqualTo(7));
        Assert.That(m.cargoHold.Bay.Contents["iron_ore"], Is.EqualTo(4.5f).Within(1e-6f));
        Assert.That(m.cargoHold.Bay.CapacityScu, Is.EqualTo(capacityScu));
        Assert.That(m.hasActiveContract, Is.True);
        Assert.That(m.activeContract.ContractId, Is.EqualTo(42u));
        Assert.That(m.activeContract.Origin, Is.EqualTo(new StationAddress(1, 1)),
            "origin остаётся станцией №1 сектора 1");
        Assert.That(m.activeContract.Destination, Is.EqualTo(new StationAddress(1, 2)),
            "destination остаётся станцией №2 сектора 1, а не станцией №2 сектора 2");
        Assert.That(m.activeContract.CargoTypeId, Is.EqualTo("iron_ore"));
        Assert.That(m.activeContract.Reward, Is.EqualTo(900L));
        Assert.That(m.activeContract.DeadlineGameTimeS, Is.EqualTo(5000.0));
        Assert.That(m.pilotIdentity.PilotName, Is.EqualTo("TestPilot"));
        Assert.That(m.pilotIdentity.SessionGuid, Is.EqualTo(sessionGuid));
        Assert.That(m.hasIsInFtue, Is.False, "пройденный FTUE не воскресает при миграции");
        Assert.That(m.controlState.Thrust, Is.EqualTo(0.8f).Within(1e-6f));
        Assert.That(m.flightAssist.Enabled, Is.False);
        Assert.That(m.flightAssist.LastPilotYaw_Input, Is.EqualTo(-0.3f).Within(1e-6f));
        // Migration puts the ship in flight, away from any station, with station proximity already
        // computed for the new sector, the session marked dirty for saving, and no spawn
        // protection.
        Assert.That(m.locationContext.State, Is.EqualTo(LocationState.InFlight));
        Assert.That(m.locationContext.StationIdOrZero, Is.EqualTo(0));
        Assert.That(m.hasStationProximity, Is.True, "prewarm StationProximity нового сектора");
        Assert.That(m.hasIsPlayerSessionDirty, Is.True, "MarkPlayerSessionDirty после миграции");
        Assert.That(m.hasSpawnProtection, Is.False, "миграция — не спавн: без защиты новичка");
    }

    /// <summary>
    /// A tutorial starter contract (last argument true) with no deadline; after migration and two
    /// lifecycle ticks an hour apart, it must still have no deadline, keep 900 s remaining, and
    /// leave nothing for confiscation.
    /// </summary>
    [Test]
    public async Task TutorialContract_MigrationDoesNotBringBackDeadline()
    {
        var conn = await AcceptAsync(new IPEndPoint(IPAddress.Loopback, 52026));
        var entity = EntityIn(1, conn)!;
        PrepareCustomSession(entity);
        entity.cargoHold.Bay.Contents["potable_water"] = 4f;
        entity.AddActiveContract(42u, "cargo", new StationAddress(1, 1), new StationAddress(1, 2),
            "potable_water", 4f, 380L, 0L, 0d, 100d, "E", true);
        entity.activeContract.RemainingGameTimeS = 900d;

        WarmUpGate(entity, GatePos, GateRotDeg);
        FlyThroughGate(entity, GatePos, GateRotDeg, GateGeometry.FrontNormal(GateRotDeg) * -200f);
        Assert.That(conn.SectorId, Is.EqualTo(2), "guard: переход состоялся");

        var m = EntityIn(2, conn)!;
        // Ticks at 3 600 000 and 7 200 000 ms, one and two hours, far past the 900 s of remaining
        // time.
        _processor.TickContractLifecycle(3_600_000d);
        _processor.TickContractLifecycle(7_200_000d);
        var wire = PlayerSessionSerializer.CreatePlayerSessionSnapshot(m, null, null, null, null, 0L, null).ActiveContract;

        Assert.Multiple(() =>
        {
            Assert.That(m.activeContract.IsFtueStarter, Is.True);
            Assert.That(m.activeContract.State, Is.EqualTo(ContractLifecycleState.Accepted));
            Assert.That(m.activeContract.DeadlineGameTimeS, Is.EqualTo(0d));
            Assert.That(wire.DeadlineGameTimeS, Is.EqualTo(0d), "Срок не вернулся на провод.");
            Assert.That(m.activeContract.RemainingGameTimeS, Is.EqualTo(900d));
            Assert.That(m.cargoHold.Bay.ForConfiscation, Is.Empty);
        });
    }

    /// <summary>
    /// A contract target set in sector 1 must arrive in sector 2, while the navigation resolution
    /// stored in the location context does not leave an undock heading behind.
    /// </summary>
    [Test]
    public async Task CurrentTarget_SurvivesMigration()
    {
        var conn = await AcceptAsync(new IPEndPoint(IPAddress.Loopback, 52016));
        var entity = EntityIn(1, conn)!;
        PrepareCustomSession(entity);
        entity.AddActiveContract(42u, "cargo", new StationAddress(1, 1), new StationAddress(1, 2),
            "iron_ore", 4.5f, 900L, 0L, 5000d, 100d, "E", false);
        entity.AddCurrentTarget(TargetKind.Contract, 0, 42u);

        WarmUpGate(entity, GatePos, GateRotDeg);
        // Location context set after warm-up and right before the crossing, so it is the state the
        // migration reads.
        entity.ReplaceLocationContext(LocationState.InFlight, 0, 8000d,
            new NavigationTargetResolution(entity.currentTarget, 1, GatePos, 1));
        FlyThroughGate(entity, GatePos, GateRotDeg, GateGeometry.FrontNormal(GateRotDeg) * -200f);
        Assert.That(conn.SectorId, Is.EqualTo(2), "guard: переход состоялся");

        var m = EntityIn(2, conn)!;
        Assert.That(m.hasCurrentTarget, Is.True, "цель обязана приехать в новый сектор");
        Assert.That(m.currentTarget.Kind, Is.EqualTo(TargetKind.Contract));
        Assert.That(m.currentTarget.ContractId, Is.EqualTo(42u));
        Assert.That(m.currentTarget.ProjectId, Is.EqualTo(0));
        Assert.That(m.locationContext.UndockHeading, Is.Null,
            "Миграция переносит выбранную цель, но не подсказку прежней отстыковки.");
    }

    [Test]
    public async Task CurrentTarget_AbsentBeforeMigration_StaysAbsentAfter()
    {
        var conn = await AcceptAsync(new IPEndPoint(IPAddress.Loopback, 52017));
        var entity = EntityIn(1, conn)!;
        PrepareCustomSession(entity);
        Assert.That(entity.hasCurrentTarget, Is.False, "предусловие кейса: цели не было");

        WarmUpGate(entity, GatePos, GateRotDeg);
        FlyThroughGate(entity, GatePos, GateRotDeg, GateGeometry.FrontNormal(GateRotDeg) * -200f);
        Assert.That(conn.SectorId, Is.EqualTo(2), "guard: переход состоялся");

        Assert.That(EntityIn(2, conn)!.hasCurrentTarget, Is.False);
    }

    /// <summary>
    /// The docked marker, present or absent, must travel both ways unchanged.
    /// </summary>
    [TestCase(true)]
    [TestCase(false)]
    public async Task FtueAuroraDocked_SurvivesTransitAndReturn(bool docked)
    {
        var conn = await AcceptAsync(new IPEndPoint(IPAddress.Loopback, 52018));
        var entity = EntityIn(1, conn)!;
        Assert.That(entity.hasIsInFtue, Is.True, "предусловие: новый игрок с меткой обучения");
        if (docked) entity.AddFtueAuroraDocked();

        WarmUpGate(entity, GatePos, GateRotDeg);
        FlyThroughGate(entity, GatePos, GateRotDeg, GateGeometry.FrontNormal(GateRotDeg) * -200f);
        Assert.That(conn.SectorId, Is.EqualTo(2), "guard: переход состоялся");

        var there = EntityIn(2, conn)!;
        Assert.That(there.hasFtueAuroraDocked, Is.EqualTo(docked), "переход");

        // Sector 2's jump point 1 is the gate back to sector 1 in the twin configs.
        var returnGate = _manager.GetWorld(2).LocationConfig.Sector.JumpPoints.Single(g => g.JumpPointId == 1);
        WarmUpGate(there, returnGate.Position, returnGate.Rotation_deg);
        FlyThroughGate(there, returnGate.Position, returnGate.Rotation_deg,
            GateGeometry.FrontNormal(returnGate.Rotation_deg) * -200f);
        Assert.That(conn.SectorId, Is.EqualTo(1), "guard: возврат состоялся");
        Assert.That(EntityIn(1, conn)!.hasFtueAuroraDocked, Is.EqualTo(docked), "возврат");
    }

    /// <summary>
    /// After migrating with a project target, docking and undocking in sector 2 must point the ship
    /// at jump point 1. With acceptAfter, accepting a contract at the station must not replace the
    /// project as current target.
    /// </summary>
    [TestCase(false)]
    [TestCase(true)]
    public async Task ProjectNavigation_AfterMigration_PreservesHeadingAndAcceptPriority(bool acceptAfter)
    {
        // Stack rebuilt by hand rather than with RecreateStack, because the catalog must be built
        // from the same config dictionary that is passed in.
        _udp.Dispose();
        _manager.TearDown();
        var configs = GalaxyTestFixtures.TwinSectorConfigs();
        var catalog = RestorationCatalog.Build(new[] { configs[1].Sector });
        CreateStack(configs, false, null, catalog);
        var record = catalog.All.First();

        var conn = await AcceptAsync(new IPEndPoint(IPAddress.Loopback, 52100));
        var entity = EntityIn(1, conn)!;
        // Project entry with a requirement of 100 credits of which 37 is contributed; it replaces
        // whatever the catalog seeded.
        var entry = RestorationTestData.PlayerEntry(record.ProjectId, record.LogicalObjectId, record.ObjectKind,
            record.SectorId, new[] { RestorationTestData.Credits(100L, 37L) });
        entity.restorationProjects.Projects.Clear();
        entity.restorationProjects.Projects.Add(entry);
        entity.restorationProjects.CurrentProjectId = record.ProjectId;
        entity.ReplaceCurrentTarget(TargetKind.Project, record.ProjectId, 0u);

        WarmUpGate(entity, GatePos, GateRotDeg);
        FlyThroughGate(entity, GatePos, GateRotDeg, GateGeometry.FrontNormal(GateRotDeg) * -200f);
        Assert.That(conn.SectorId, Is.EqualTo(2), "Переход обязан состояться.");

        var migrated = EntityIn(2, conn)!;
        var systems = _processor.SystemsForSector(2);
        // Docked at station 1 with a docking lock, so the undock request goes through the normal
        // undock path.
        migrated.ReplaceLocationContext(LocationState.Docked, 1, 0d, null);
        migrated.AddDockingLock();
        if (acceptAfter)
        {
            migrated.AddAvailableContracts(
                new StationAddress(2, 1),
                new List<ContractCard>
                {
                    PlayerSessionTestFixture.MakeFtueStarterCard(
                        42u, new StationAddress(2, 1), new StationAddress(2, 2), 901d)
                },
                0d,
                0d);
            // Accepting through the sector's own accept system, then executing it at once, so the
            // contract exists before the undock.
            systems.Accept.EnqueueRequest(migrated, 42u, 1, NowMs);
            systems.Accept.Execute();
            Assert.That(migrated.hasActiveContract, Is.True);
        }

        systems.Docking.EnqueueUndockRequest(conn.ClientId, migrated);
        // Two docking ticks 2 s apart let the queued undock finish.
        _processor.TickDocking(10_000d);
        _processor.TickDocking(12_000d);

        var gate = _manager.GetWorld(2).Context.GetEntities(GameMatcher.JumpPoint)
            .Single(e => e.jumpPoint.JumpPointId == 1).jumpPoint.Position;
        var exit = migrated.transform2D.Position;
        // Expected rotation is the angle from the exit point to the gate: atan2 of their Y and X
        // differences.
        Assert.That(migrated.transform2D.Rotation,
            Is.EqualTo(MathF.Atan2(gate.Y - exit.Y, gate.X - exit.X)).Within(1e-6));

        var snapshot = PlayerSessionSerializer.CreatePlayerSessionSnapshot(migrated, null, null, null, null, 0L, null);
        Assert.That(snapshot.CurrentTarget.Kind, Is.EqualTo(TargetKindProto.TargetKindProject));
        Assert.That(snapshot.CurrentTarget.ProjectId, Is.EqualTo(record.ProjectId));
        Assert.That(migrated.restorationProjects.CurrentProjectId, Is.EqualTo(record.ProjectId));

        var carried = migrated.restorationProjects.Find(record.ProjectId)!;
        Assert.That(carried.IsCompleted, Is.False);
        Assert.That(carried.Requirements[0].Contributed, Is.EqualTo(37));
        // Mutating the original entry, which was added to the source, must not reach the carried
        // copy.
        entry.Requirements[0].Contributed = 0L;
        entry.IsCompleted = true;
        Assert.That(carried.Requirements[0].Contributed, Is.EqualTo(37));
        Assert.That(carried.IsCompleted, Is.False);
    }

    /// <summary>
    /// A completed project that was current is kept in the portfolio but cleared as current on the
    /// new body, both in the component and on the wire.
    /// </summary>
    [Test]
    public async Task CompletedCurrentProject_MigratesInPortfolio_ButNotAsCurrent()
    {
        _udp.Dispose();
        _manager.TearDown();
        var configs = GalaxyTestFixtures.TwinSectorConfigs();
        var catalog = RestorationCatalog.Build(new[] { configs[1].Sector });
        CreateStack(configs, false, null, catalog);
        var record = catalog.All.First();

        var conn = await AcceptAsync(new IPEndPoint(IPAddress.Loopback, 52101));
        var entity = EntityIn(1, conn)!;
        var entry = RestorationTestData.PlayerEntry(record.ProjectId, record.LogicalObjectId, record.ObjectKind,
            record.SectorId, new[] { RestorationTestData.Credits(100L, 100L) });
        entry.IsCompleted = true;
        entity.restorationProjects.Projects.Clear();
        entity.restorationProjects.Projects.Add(entry);
        entity.restorationProjects.CurrentProjectId = record.ProjectId;

        WarmUpGate(entity, GatePos, GateRotDeg);
        FlyThroughGate(entity, GatePos, GateRotDeg, GateGeometry.FrontNormal(GateRotDeg) * -200f);
        Assert.That(conn.SectorId, Is.EqualTo(2), "Переход обязан состояться.");

        var migrated = EntityIn(2, conn)!;
        Assert.Multiple(() =>
        {
            Assert.That(migrated.restorationProjects.Find(record.ProjectId)!.IsCompleted, Is.True,
                "завершённый проект остаётся в портфеле");
            Assert.That(migrated.restorationProjects.CurrentProjectId, Is.Zero,
                "завершённый проект текущим у нового тела не становится");
            Assert.That(ProjectWire(migrated).CurrentProjectId, Is.Zero);
        });
    }

    /// <summary>
    /// Completes and launches a project through real messages, then crosses the gate next to it;
    /// the new body must have neither a current project nor a project target.
    /// </summary>
    [Test]
    public async Task LaunchedCurrentProject_ThenGateTransit_NewBodyHasNoCurrentProject()
    {
        RecreatePersonalProjectStack(new RecordingRestorationProgressStore());
        var endpoint = new IPEndPoint(IPAddress.Loopback, 52033);
        var connection = await AcceptAsync(endpoint);
        var source = EntityIn(1, connection)!;

        async Task SendAsync(ClientMessageProto message)
        {
            message.ControlContext = _cm.GetClient(endpoint)?.ControlContext?.Clone();
            await _processor.ProcessMessage(message.ToByteArray(), endpoint);
            await _processor.UpdateAsync();
        }

        var tianyaGate = _manager.StartWorld.LocationConfig.Sector.JumpPoints.Single(g => g.JumpPointId == 2);
        source.ReplaceTransform2D(tianyaGate.Position, source.transform2D.Rotation);

        await SendAsync(new ClientMessageProto
        {
            SetCurrentProject = new SetCurrentProjectRequestProto { ProjectId = 1 }
        });
        await SendAsync(new ClientMessageProto
        {
            ContributeToProject = new ContributeToProjectRequestProto
            {
                ProjectId = 1,
                ResourceId = "credits",
                Amount = 1_000L,
            }
        });
        await SendAsync(new ClientMessageProto
        {
            LaunchProject = new LaunchProjectRequestProto { ProjectId = 1 }
        });
        // Launch accepted is a precondition; without it the transit checks below would test
        // nothing.
        Assert.That(source.restorationProjects.Find(1)!.IsCompleted, Is.True, "предусловие: запуск принят");

        WarmUpGate(source, tianyaGate.Position, tianyaGate.Rotation_deg);
        FlyThroughGate(source, tianyaGate.Position, tianyaGate.Rotation_deg,
            GateGeometry.FrontNormal(tianyaGate.Rotation_deg) * -200f);
        Assert.That(connection.SectorId, Is.EqualTo(tianyaGate.DestinationSectorIdOrNull),
            "Переход через восстановленные Ворота зарегистрирован сервером.");

        var migrated = EntityIn(connection.SectorId, connection)!;
        Assert.Multiple(() =>
        {
            Assert.That(migrated.restorationProjects.CurrentProjectId, Is.Zero);
            Assert.That(ProjectWire(migrated).CurrentProjectId, Is.Zero);
            Assert.That(migrated.hasCurrentTarget && migrated.currentTarget.Kind == TargetKind.Project, Is.False,
                "цели «проект» у нового тела нет");
        });
    }

    /// <summary>
    /// Snapshots never carry static sector or location configs, before or after an ack, and the
    /// snapshot after migration names sector 2.
    /// </summary>
    [Test]
    public async Task Migration_WorldSnapshotsOmitStaticConfigs_AndCarryNewSectorId()
    {
        var ep = new IPEndPoint(IPAddress.Loopback, 52007);
        var conn = await AcceptAsync(ep);
        var snapshots = new List<WorldSnapshotProto>();
        // The hook collects each world snapshot the loop would send; the latest one is read with
        // [^1].
        _loop.SnapshotSendHookForTest = (bytes, endpoint) =>
        {
            snapshots.Add(ServerMessageProto.Parser.ParseFrom(bytes).WorldSnapshot);
            return Task.CompletedTask;
        };

        await _loop.FlushFilteredSnapshotsForTest();
        Assert.That(snapshots[^1].SectorConfig, Is.Null);
        Assert.That(snapshots[^1].LocationConfig, Is.Null);
        Assert.That(snapshots[^1].SectorId, Is.EqualTo(1), "WorldSnapshot.sector_id (протокол 20)");

        // Acking the first snapshot's tick makes the next flush a follow-up snapshot, which also
        // must not include configs.
        _loop.HandleClientAck(conn.ClientId, snapshots[^1].Tick);
        await _loop.FlushFilteredSnapshotsForTest();
        Assert.That(snapshots[^1].SectorConfig, Is.Null);
        Assert.That(snapshots[^1].LocationConfig, Is.Null);

        var entity = EntityIn(1, conn)!;
        WarmUpGate(entity, GatePos, GateRotDeg);
        FlyThroughGate(entity, GatePos, GateRotDeg, GateGeometry.FrontNormal(GateRotDeg) * -200f);
        Assert.That(conn.SectorId, Is.EqualTo(2), "guard: переход состоялся");

        await _loop.FlushFilteredSnapshotsForTest();
        Assert.That(snapshots[^1].SectorConfig, Is.Null);
        Assert.That(snapshots[^1].LocationConfig, Is.Null);
        Assert.That(snapshots[^1].SectorId, Is.EqualTo(2), "sector_id снапшота = новая комната");
    }

    /// <summary>
    /// After a transit the client must receive, in order: the migration message, exactly one
    /// context config for sector 2, then the first sector-2 snapshot.
    /// </summary>
    [Test]
    public async Task P26_Migration_SendsNewContextConfigBeforeFirstSnapshot()
    {
        var ep = new IPEndPoint(IPAddress.Loopback, 50073);
        var conn = await AcceptAsync(ep);
        var sent = new List<ServerMessageProto>();
        // Tap on every outbound datagram; only messages to this test's endpoint are parsed and
        // kept.
        _udp.OutboundTap = (bytes, endpoint) =>
        {
            if (endpoint.Equals(ep)) sent.Add(ServerMessageProto.Parser.ParseFrom(bytes));
        };
        var before = conn.ControlContext!.Clone();

        var entity = EntityIn(1, conn)!;
        WarmUpGate(entity, GatePos, GateRotDeg);
        FlyThroughGate(entity, GatePos, GateRotDeg, GateGeometry.FrontNormal(GateRotDeg) * -200f);
        Assert.That(conn.SectorId, Is.EqualTo(2), "guard: Ворота действительно пройдены");

        await _loop.FlushFilteredSnapshotsForTest();
        var config = sent.Single(m => m.ContextConfig != null);
        ContextConfigDeliveryTests.AssertEnvironment(config, _manager.GetWorld(2));

        var migrationIndex = sent.FindIndex(m => m.SectorMigration != null);
        var configIndex = sent.IndexOf(config);
        var snapshotIndex = sent.FindIndex(m => m.WorldSnapshot != null);
        Assert.That(migrationIndex, Is.GreaterThanOrEqualTo(0));
        Assert.That(configIndex, Is.GreaterThan(migrationIndex).And.LessThan(snapshotIndex));

        // Expected context is the connection's current one with F2 cleared, and its version must
        // have moved past the pre-transit value.
        var expected = conn.ControlContext!.Clone();
        expected.F2 = null;
        Assert.That(expected.Version, Is.GreaterThan(before.Version));
        Assert.That(config.ControlContext, Is.EqualTo(expected));
        Assert.That(config.ContextConfig.ControlContext, Is.EqualTo(expected));
        Assert.That(config.ContextConfig.SectorConfig,
            Is.EqualTo(_processor.Gate.BuildSectorConfigSnapshot(_manager.GetWorld(2).Context)));
        Assert.That(config.ContextConfig.LocationConfig,
            Is.EqualTo(EntitySerializer.ToProto(_manager.GetWorld(2).LocationConfig)));

        var snapshot = sent[snapshotIndex];
        Assert.That(snapshot.ControlContext.Version, Is.EqualTo(expected.Version));
        Assert.That(snapshot.WorldSnapshot.SectorId, Is.EqualTo(2));
        Assert.That(snapshot.WorldSnapshot.SectorConfig, Is.Null);
        Assert.That(snapshot.WorldSnapshot.LocationConfig, Is.Null);

        // A second flush must not resend the context config.
        await _loop.FlushFilteredSnapshotsForTest();
        Assert.That(sent.Count(m => m.ContextConfig != null), Is.EqualTo(1));
    }

    /// <summary>
    /// Sector 2's context config is made oversized, so admission must refuse the transit:
    /// connection, control context and source entity stay as they were, and the client gets an
    /// environment_invalid error naming sector[2].
    /// </summary>
    [Test]
    public async Task OversizedGateDestinationDoesNotActivate()
    {
        var ep = new IPEndPoint(IPAddress.Loopback, 50074);
        var conn = await AcceptAsync(ep);
        var before = conn.ControlContext!.Clone();
        var entity = EntityIn(1, conn)!;
        ContextConfigDeliveryTests.MakeContextConfigOversized(_processor, _manager.GetWorld(2), 2);
        var sent = new List<ServerMessageProto>();
        _udp.OutboundTap = (bytes, endpoint) =>
        {
            if (endpoint.Equals(ep)) sent.Add(ServerMessageProto.Parser.ParseFrom(bytes));
        };

        WarmUpGate(entity, GatePos, GateRotDeg);
        FlyThroughGate(entity, GatePos, GateRotDeg, GateGeometry.FrontNormal(GateRotDeg) * -200f);

        Assert.That(conn.SectorId, Is.EqualTo(1));
        Assert.That(conn.ControlContext, Is.EqualTo(before));
        Assert.That(entity.isEnabled, Is.True);
        Assert.That(_manager.GetWorld(2).Context.GetEntities(GameMatcher.PlayerOwned), Is.Empty);
        Assert.That(sent.Any(m => m.ClientError?.Reason == "environment_invalid"
            && m.ClientError.Detail.Contains("sector[2]")), Is.True,
            "Отказала именно admission, а не геометрия Ворот");
    }

    /// <summary>
    /// After migrating and disconnecting, no player entity may remain in either room.
    /// </summary>
    [Test]
    public async Task Disconnect_AfterMigration_NoLimboEntities()
    {
        var ep = new IPEndPoint(IPAddress.Loopback, 52008);
        var conn = await AcceptAsync(ep);
        var entity = EntityIn(1, conn)!;
        WarmUpGate(entity, GatePos, GateRotDeg);
        FlyThroughGate(entity, GatePos, GateRotDeg, GateGeometry.FrontNormal(GateRotDeg) * -200f);
        Assert.That(conn.SectorId, Is.EqualTo(2), "guard: переход состоялся");
        var entityId = conn.EntityId!.Value;

        // The disconnect is only queued; UpdateAsync is what removes the connection and its
        // entity.
        _udp.EnqueueDisconnect(ep);
        await _processor.UpdateAsync();

        Assert.That(_cm.GetClient(ep), Is.Null, "соединение снято");
        Assert.That(_manager.GetWorld(2).GetEntityById((int)entityId - 1), Is.Null,
            "entity уничтожена в комнате 2 (единственное место, где она жила)");
        foreach (var ghost in _manager.GetWorld(1).GetAllEntities())
        {
            Assert.That(ghost.hasPlayerOwned, Is.False,
                "в комнате-источнике не осталось player-entity (не в лимбе)");
        }
    }

    /// <summary>
    /// A second connection request from the same endpoint after migration keeps the player in
    /// sector 2.
    /// </summary>
    [Test]
    public async Task Reconnect_AfterMigration_ReturnsToNewSector()
    {
        var ep = new IPEndPoint(IPAddress.Loopback, 52009);
        var conn = await AcceptAsync(ep);
        var entity = EntityIn(1, conn)!;
        WarmUpGate(entity, GatePos, GateRotDeg);
        FlyThroughGate(entity, GatePos, GateRotDeg, GateGeometry.FrontNormal(GateRotDeg) * -200f);
        Assert.That(conn.SectorId, Is.EqualTo(2), "guard: переход состоялся");

        await _processor.ProcessMessage(ConnReq().ToByteArray(), ep);
        await _processor.UpdateAsync();

        Assert.That(conn.SectorId, Is.EqualTo(2), "reconnect возвращает в сектор миграции");
        Assert.That(EntityIn(2, conn), Is.Not.Null, "entity в комнате нового сектора");
    }

    /// <summary>
    /// Without warm-up the same crossing is blocked; after warm-up it succeeds. FlyThroughGate puts
    /// the ship back 50 m in front first, so the second attempt is a fresh crossing.
    /// </summary>
    [Test]
    public async Task Migration_GatedByReadiness_NotReadyBlocked_ReadyPasses()
    {
        var conn = await AcceptAsync(new IPEndPoint(IPAddress.Loopback, 52015));
        var entity = EntityIn(1, conn)!;
        var v = GateGeometry.FrontNormal(GateRotDeg) * -300f;

        FlyThroughGate(entity, GatePos, GateRotDeg, v);
        Assert.That(conn.SectorId, Is.EqualTo(1),
            "не-Ready: гейт готовности блокирует миграцию через активные ворота");
        Assert.That(EntityIn(1, conn), Is.Not.Null, "entity осталась в комнате 1");

        WarmUpGate(entity, GatePos, GateRotDeg);
        FlyThroughGate(entity, GatePos, GateRotDeg, v);
        Assert.That(conn.SectorId, Is.EqualTo(2), "Ready: миграция происходит");
        Assert.That(EntityIn(2, conn), Is.Not.Null, "entity живёт в комнате 2");
    }

    /// <summary>
    /// A wrecked gate pair linked to each other can be crossed only when the stack is built with
    /// gatesAllOpen, and the flag leaves the gate config itself unchanged.
    /// </summary>
    [Test]
    public async Task GatesAllOpen_WreckedGateWithNeighbor_PassableOnlyWithFlag()
    {
        // Configs are built fresh for each stack because the second stack must start from its own
        // unmodified copy.
        var configs = WiredWreckedPairConfigs();
        var jp2 = configs[1].Sector.JumpPoints[1];
        Assert.That(jp2.IsActive, Is.False, "guard: ворота неактивны (wrecked)");

        RecreateStack(configs, false);
        var connA = await AcceptAsync(new IPEndPoint(IPAddress.Loopback, 52010));
        WarmUpGate(EntityIn(1, connA)!, jp2.Position, jp2.Rotation_deg);
        FlyThroughGate(EntityIn(1, connA)!, jp2.Position, jp2.Rotation_deg,
            GateGeometry.FrontNormal(jp2.Rotation_deg) * -200f);
        Assert.That(connA.SectorId, Is.EqualTo(1), "wrecked без all-open непроходимы");

        RecreateStack(WiredWreckedPairConfigs(), true);
        var connB = await AcceptAsync(new IPEndPoint(IPAddress.Loopback, 52011));
        var jp2b = _manager.GetWorld(1).LocationConfig.Sector.JumpPoints[1];
        Assert.That(jp2b.IsActive, Is.False, "конфиг НЕ мутирован рантайм-флагом");
        WarmUpGate(EntityIn(1, connB)!, jp2b.Position, jp2b.Rotation_deg);
        FlyThroughGate(EntityIn(1, connB)!, jp2b.Position, jp2b.Rotation_deg,
            GateGeometry.FrontNormal(jp2b.Rotation_deg) * -200f);
        Assert.That(connB.SectorId, Is.EqualTo(2), "wrecked с all-open проходимы");
    }

    /// <summary>
    /// With gatesAllOpen set, the second gate of the plain twin configs is still expected to stay
    /// impassable.
    /// </summary>
    [Test]
    public async Task GatesAllOpen_GateWithoutLoadedNeighbor_NotPassable()
    {
        RecreateStack(GalaxyTestFixtures.TwinSectorConfigs(), true);
        var conn = await AcceptAsync(new IPEndPoint(IPAddress.Loopback, 52012));
        var jp2 = _manager.GetWorld(1).LocationConfig.Sector.JumpPoints[1];
        WarmUpGate(EntityIn(1, conn)!, jp2.Position, jp2.Rotation_deg);
        FlyThroughGate(EntityIn(1, conn)!, jp2.Position, jp2.Rotation_deg,
            GateGeometry.FrontNormal(jp2.Rotation_deg) * -200f);
        Assert.That(conn.SectorId, Is.EqualTo(1),
            "all-open действует только на ворота со связанным ЗАГРУЖЕННЫМ соседом");
    }

    /// <summary>
    /// The projection that shows all routes as operational is on only with both a world manager
    /// (multi-sector mode) and the flag.
    /// </summary>
    [Test]
    public void GatesAllOpen_WireProjection_WiredOnlyInGalaxyModeWithFlag()
    {
        Assert.That(_processor.Gate.ProjectAllRoutesOperational, Is.False,
            "без --gates-all-open проекции нет (прод: wrecked честно мертвы)");

        RecreateStack(GalaxyTestFixtures.TwinSectorConfigs(), true);
        Assert.That(_processor.Gate.ProjectAllRoutesOperational, Is.True,
            "galaxy-режим + флаг → wire-проекция активна");

        // Built with a null world manager and the flag set to true; the test expects the
        // projection to stay off for this processor.
        var legacy = new MessageProcessor(
            NullLogger<MessageProcessor>.Instance, _cm, _manager.StartWorld, _udp, false, 4096, null,
            true, false, null, null, null, null, null, null, true, null, null, null, null, true, null, null);
        Assert.That(legacy.Gate.ProjectAllRoutesOperational, Is.False,
            "legacy-путь: флаг не действует (warning Program.cs — правда)");
    }

    /// <summary>
    /// Under the flag the wire snapshot reports the wrecked gate 2 as operational and active, while
    /// the loaded config still says wrecked.
    /// </summary>
    [Test]
    public void GatesAllOpen_WireProjectsWreckedPairOperational_EndToEnd()
    {
        RecreateStack(WiredWreckedPairConfigs(), true);
        var wire2 = _processor.Gate.BuildSectorConfigSnapshot(_manager.GetWorld(1).Context).JumpPoints
            .Single(j => j.JumpPointId == 2);
        Assert.That(wire2.Condition, Is.EqualTo((int)GateCondition.operational),
            "под --gates-all-open wire-condition спроецирован operational (v0.3)");
        Assert.That(wire2.IsActive, Is.True, "под --gates-all-open wire-isActive спроецирован true (v0.3)");

        var configJp2 = _manager.GetWorld(1).LocationConfig.Sector.JumpPoints[1];
        Assert.That(configJp2.Condition, Is.EqualTo(GateCondition.wrecked),
            "конфиг ворот не мутирован (рантайм-переключатель, спека §9)");
    }

    /// <summary>
    /// Wrecks both twin sectors and links their second jump points to each other: sector 1's goes
    /// to sector 2's jump point 2, and sector 2's back to sector 1's jump point 2.
    /// </summary>
    private static Dictionary<int, LocationConfig> WiredWreckedPairConfigs()
    {
        var configs = GalaxyTestFixtures.TwinSectorConfigs();
        GalaxyTestFixtures.Wreck(configs[1], 1);
        GalaxyTestFixtures.Wreck(configs[2], 1);
        configs[1].Sector.JumpPoints[1].DestinationSectorIdOrNull = 2;
        configs[1].Sector.JumpPoints[1].DestinationJumpPointIdOrNull = 2;
        configs[2].Sector.JumpPoints[1].DestinationSectorIdOrNull = 1;
        configs[2].Sector.JumpPoints[1].DestinationJumpPointIdOrNull = 2;
        return configs;
    }

    /// <summary>
    /// A single-world processor with no world manager: no readiness system is created, readiness
    /// ticks can still be called, and a full crossing leaves the connection in sector 1 with its
    /// entity alive.
    /// </summary>
    [Test]
    public async Task LegacyMode_TickSectorMigration_IsNoOp()
    {
        using var udp = new UdpServer(0, NullLogger<UdpServer>.Instance, IPAddress.Loopback);
        var cm = new ConnectionManager(NullLogger<ConnectionManager>.Instance, null, null);
        var world = new GameWorld(WorldContentTestData.LoadPerekrestok(), 1f / 30f, true, null, null, null, null);
        var processor = new MessageProcessor(
            NullLogger<MessageProcessor>.Instance, cm, world, udp, false, 4096, null,
            false, false, null, null, null, null, null, null, true, null, null, null, null, true, null, null);
        // The world is built outside the stack fields, so it is torn down here rather than in
        // TearDown.
        try
        {
            var ep = new IPEndPoint(IPAddress.Loopback, 52013);
            await processor.ProcessMessage(ConnReq().ToByteArray(), ep);
            await processor.UpdateAsync();
            var conn = cm.GetClient(ep)!;
            var entity = world.GetEntityById((int)conn.EntityId!.Value - 1);

            Assert.That(processor.GateReadinessForTest, Is.Null, "legacy-путь: GateReadinessSystem не создаётся");
            processor.TickGateReadiness(NowMs);

            entity.ReplaceTransform2D(AtGateDepth(GatePos, GateRotDeg, 50f), 0f);
            processor.TickSectorMigration(NowMs);
            entity.ReplaceTransform2D(AtGateDepth(GatePos, GateRotDeg, -25f), 0f);
            processor.TickSectorMigration(NowMs);

            Assert.That(conn.SectorId, Is.EqualTo(1), "SectorId не тронут (parity v0.19)");
            Assert.That(world.GetEntityById((int)conn.EntityId!.Value - 1), Is.Not.Null,
                "entity живёт в единственном мире");
        }
        finally
        {
            world.TearDown();
        }
    }

    /// <summary>
    /// Places a ship overlapping a gate column by half the combined radii and runs one world step;
    /// the collision pass must push it out to within 0.5 m of the touching distance. With a 10 m
    /// column and a 6 m ship the centre starts 8 m away and must end at least 15.5 m away.
    /// </summary>
    [Test]
    public void GateColumn_OrdinaryCollision_PushesShipOut()
    {
        var config = GalaxyTestFixtures.TwinSector(1, 2, 1);
        var world = new GameWorld(config, 1f / 30f, true, null, null, null, null);
        try
        {
            var entity = world.CreatePlayerEntity(1u, null);
            // Spawn protection is removed so it cannot stop the collision response from being
            // applied.
            if (entity.hasSpawnProtection) entity.RemoveSpawnProtection();

            var jp = config.Sector.JumpPoints[0];
            var column = GateGeometry.ColumnCenter(jp.Position, jp.Rotation_deg, jp.Caliber, 1);
            var columnRadius = GateGeometry.ColumnCollisionRadius_m(jp.Caliber);
            var shipRadius = entity.shipConfig.Config.Geometry.CollisionRadius_m;

            entity.ReplaceTransform2D(column + new Vector2((columnRadius + shipRadius) * 0.5f, 0f), 0f);
            // Velocity and momentum are zeroed, so any separation after the step comes from the
            // collision response alone.
            entity.ReplaceVelocity(Vector2.Zero, 0f);
            entity.ReplaceMomentum(Vector2.Zero, 0f);

            world.Execute();

            var dist = (entity.transform2D.Position - column).Magnitude;
            Assert.That(dist, Is.GreaterThanOrEqualTo(columnRadius + shipRadius - 0.5f),
                "конвейер столкновений вытолкнул корабль из контура колонны");
        }
        finally
        {
            world.TearDown();
        }
    }
}
