/*
 * Tests the server's gate readiness state machine, which moves each player's per-gate entry from
 * absent (Cold) to Warming to Ready and back, together with the migration gate, the snapshot wire
 * form and the client preview acknowledgement. Each test builds a real stack of UDP server,
 * connection manager, world manager and message processor, connects a client over loopback and
 * moves its ship entity by hand. It then drives time only through explicit TickGateReadiness and
 * TickSectorMigration calls with chosen millisecond timestamps, so every threshold can be checked
 * to the millisecond. Acknowledgements pass through the processor as serialized client messages.
 * Each test also checks the outcome through TryAcknowledgePreview and its reason string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Google.Protobuf;
using Google.Protobuf.Collections;
using NUnit.Framework;
using ALRALOR.Server;
using ALRALOR.Server.Network;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.ECS.Serialization;
using ALRALOR.Shared.ECS.Systems;
using ALRALOR.Shared.Math;
using ALRALOR.Shared.Network;
using ALRALOR.Shared.Physics;
using ALRALOR.Shared.Proto;
using ALRALOR.Shared.Tests.Helpers;

namespace ALRALOR.Shared.Tests.Server
{
    /// <summary>
    /// Серверная FSM готовности ворот: прогрев, гейт миграции и подтверждение
    /// превью в личном и общем профиле.
    /// </summary>
    [TestFixture]
    public class GateReadinessSystemTests
    {
        /// <summary>
        /// Base server time in milliseconds that every test offsets from, so a warming episode
        /// started at T0 reaches 2000 ms of age at T0 + 2000.
        /// </summary>
        private const double T0 = 1000.0;
        /// <summary>
        /// Jump point id of the source gate in sector 1. The acknowledgement tests pair it with
        /// destination sector 2.
        /// </summary>
        private const int GateId = 1;

        // Ворота источника миграции.
        private static readonly Vector2 GatePos =
            WorldContentTestData.LoadPerekrestok().Sector.JumpPoints[0].Position;
        /// <summary>
        /// Version string that AcceptAsync sends when a test passes none. Setup resets it because
        /// RecreatePersonalStackRequiringAck switches it to AckClientVersion for the rest of one
        /// test.
        /// </summary>
        private string _clientVersion = LegacyClientVersion;

        /// <summary>
        /// These four are rebuilt together by CreateStack and torn down together. Tests that change
        /// profile or configs must go through RecreateStack so that no two servers or managers are
        /// left alive.
        /// </summary>
        private UdpServer _udp = null!;
        private ConnectionManager _cm = null!;
        private GameWorldManager _manager = null!;
        private MessageProcessor _processor = null!;

        /// <summary>
        /// Версия клиента, не умеющего подтверждать превью ворот.
        /// </summary>
        private const string LegacyClientVersion = "0.21.0";

        /// <summary>Первая версия клиента, подтверждающая превью ворот.</summary>
        private const string AckClientVersion = "0.27.3-unity-mvp0";

        /// <summary>
        /// Default stack for every test: the twin sector fixtures, gates not all open, shared
        /// profile and the processor's default acknowledgement switch.
        /// </summary>
        [SetUp]
        public void Setup()
        {
            // Runs before CreateStack so that each test starts with the legacy timer-mode client,
            // whatever the previous test left in the field.
            _clientVersion = LegacyClientVersion;
            CreateStack(GalaxyTestFixtures.TwinSectorConfigs(), gatesAllOpen: false);
        }

        /// <summary>
        /// Releases the UDP socket and the world manager of whichever stack is current, including
        /// one replaced by RecreateStack.
        /// </summary>
        [TearDown]
        public void TearDown()
        {
            // Dispose the socket before tearing down the manager, the same order RecreateStack
            // uses.
            _udp.Dispose();
            _manager.TearDown();
        }

        // === Фикстура ===

        private void CreateStack(
            System.Collections.Generic.Dictionary<int, ALRALOR.Shared.Config.LocationConfig> configs,
            bool gatesAllOpen, bool isPersonalProfile = false, bool? requireClientAck = null)
        {
            // Port 0 lets the operating system pick a free port, and binding to loopback keeps the
            // test server off external interfaces.
            _udp = new UdpServer(
                port: 0,
                logger: Microsoft.Extensions.Logging.Abstractions.NullLogger<UdpServer>.Instance,
                listenAddress: IPAddress.Loopback);
            _cm = new ConnectionManager(
                Microsoft.Extensions.Logging.Abstractions.NullLogger<ConnectionManager>.Instance);
            // The manager owns one world per sector config. Tests reach them by sector id through
            // GetWorld.
            _manager = new GameWorldManager(
                GalaxyTestFixtures.TwinManifest(),
                configs,
                0.033333335f);
            // A null requireClientAck selects the shorter constructor, so the processor's own
            // default for the acknowledgement switch applies.
            // ReadinessSwitch_DefaultValue_IsOn_ForNewClients checks that this default is on. A
            // non-null value goes to the named gateReadinessRequiresClientAck argument, with null
            // filling the optional dependencies before it.
            _processor = requireClientAck.HasValue
                ? new MessageProcessor(
                    Microsoft.Extensions.Logging.Abstractions.NullLogger<MessageProcessor>.Instance,
                    _cm,
                    _manager.StartWorld,
                    _udp,
                    false,
                    4096,
                    _manager,
                    gatesAllOpen,
                    isPersonalProfile,
                    null,
                    null,
                    null,
                    null,
                    null,
                    null,
                    gateReadinessRequiresClientAck: requireClientAck.Value)
                : new MessageProcessor(
                    Microsoft.Extensions.Logging.Abstractions.NullLogger<MessageProcessor>.Instance,
                    _cm,
                    _manager.StartWorld,
                    _udp,
                    false,
                    4096,
                    _manager,
                    gatesAllOpen,
                    isPersonalProfile);
        }

        /// <summary>
        /// Replaces the current stack when a test needs other configs, profile or switch than Setup
        /// gave. It disposes first, so any connections and entities obtained earlier belong to a
        /// dead stack and must be fetched again.
        /// </summary>
        private void RecreateStack(
            System.Collections.Generic.Dictionary<int, ALRALOR.Shared.Config.LocationConfig> configs,
            bool gatesAllOpen, bool isPersonalProfile = false, bool? requireClientAck = null)
        {
            _udp.Dispose();
            _manager.TearDown();
            CreateStack(configs, gatesAllOpen, isPersonalProfile, requireClientAck);
        }

        /// <summary>
        /// Личный бекенд с требованием подтверждения: Ready — по сроку прогрева
        /// плюс подтверждение клиента.
        /// </summary>
        private void RecreatePersonalStackRequiringAck()
        {
            // Personal profile with the acknowledgement switch forced on. Under this stack the
            // tests expect Ready only when the personal warmup time (2400 ms) has passed and the
            // client has acknowledged.
            RecreateStack(
                GalaxyTestFixtures.TwinSectorConfigs(),
                gatesAllOpen: false,
                isPersonalProfile: true,
                requireClientAck: true);
            // Set after the rebuild so that later AcceptAsync calls without an explicit version
            // connect as a client whose handshake enables the acknowledgement policy.
            _clientVersion = AckClientVersion;
        }

        /// <summary>
        /// Builds a handshake message. The version string alone decides the connection's
        /// RequiresGatePreviewAck, as Handshake_ComputesConnectionPolicyFromVersion checks; the
        /// other fields stay fixed across tests.
        /// </summary>
        private static ClientMessageProto ConnReq(string version)
        {
            return new ClientMessageProto
            {
                ConnectionRequest = new ConnectionRequestProto
                {
                    PlayerName = "TestPilot",
                    Version = version,
                    ProtocolVersion = 31,
                    TransportType = "websocket",
                },
            };
        }

        /// <summary>
        /// Connects a client at the given endpoint and returns its connection, failing the test if
        /// it is not accepted. Calling it again on the same endpoint performs a second handshake on
        /// the same connection object.
        /// </summary>
        private async Task<ClientConnection> AcceptAsync(IPEndPoint endpoint, string? clientVersion = null)
        {
            // The message is serialized to bytes so it takes the same parsing path as a real
            // datagram.
            await _processor.ProcessMessage(ConnReq(clientVersion ?? _clientVersion).ToByteArray(), endpoint);
            // The asserts below expect the connection to exist and be accepted once UpdateAsync
            // has run after the request.
            await _processor.UpdateAsync();
            var conn = _cm.GetClient(endpoint);
            Assert.That(conn, Is.Not.Null);
            Assert.That(conn!.IsAccepted, Is.True);
            return conn;
        }

        /// <summary>
        /// Resolves the connection's ship entity inside a specific sector's world. It returns null
        /// when the connection has no entity id, and can also return null when the entity lives in
        /// another sector, as after a migration.
        /// </summary>
        private GameEntity? EntityIn(int sectorId, ClientConnection conn)
        {
            if (conn.EntityId == null) return null;
            // Looks the entity up by the connection's EntityId minus one, converted to int. For
            // EntityId 5 this looks up world entity 4.
            return _manager.GetWorld(sectorId).GetEntityById((int)conn.EntityId.Value - 1);
        }

        /// <summary>
        /// Точка на заданном расстоянии от ворот в направлении центра сектора.
        /// </summary>
        private static Vector2 AtDistanceFromGate(Vector2 gatePos, float dist)
        {
            // The unit vector from the gate toward the sector origin. For a gate at (1000, 0) this
            // is (-1, 0).
            Vector2 outward = (gatePos * -1f).Normalized;
            // The result lies exactly dist metres from the gate: with the gate at (1000, 0) and
            // dist 50 the ship ends up at (950, 0). Placing ships toward the centre keeps them
            // inside the sector.
            return gatePos + outward * dist;
        }

        /// <summary>
        /// Returns the live JumpPointComponent of the gate with the given id in the world.
        /// RouteClosed_RejectsAcknowledge_AndCoolsLiveWarming changes IsActive on the returned
        /// component and expects the next readiness tick to see the change.
        /// </summary>
        private static JumpPointComponent GateComponent(GameWorld world, int gateId)
        {
            foreach (var e in world.Context.GetEntities(GameMatcher.JumpPoint))
            {
                if (e.jumpPoint.JumpPointId == gateId) return e.jumpPoint;
            }
            // A missing gate fails loudly instead of giving a default component that would make
            // range calculations meaningless.
            throw new InvalidOperationException($"ворота {gateId} не найдены в мире");
        }

        /// <summary>
        /// Returns the player's readiness entry for one gate, or null when the entity has no
        /// readiness component or no entry for that gate. The tests treat null as Cold, since Cold
        /// is represented by absence.
        /// </summary>
        private static GateReadinessEntry? EntryOf(GameEntity entity, int gateId)
        {
            return entity.hasGateReadiness
                && entity.gateReadiness.ByJumpPointId.TryGetValue(gateId, out var entry)
                ? entry
                : null;
        }

        /// <summary>
        /// Builds a preview acknowledgement naming the gate and the destination sector the client
        /// believes the gate leads to. A wrong destination is rejected with "destination_mismatch".
        /// </summary>
        private static ClientMessageProto AckOf(int jumpPointId, int destinationSectorId)
        {
            return new ClientMessageProto
            {
                GatePreviewAck = new GatePreviewAcknowledgeProto
                {
                    JumpPointId = jumpPointId,
                    DestinationSectorId = destinationSectorId,
                },
            };
        }

        /// <summary>Эхо подтверждения с контекстом управления соединения.</summary>
        private async Task SendAckAsync(IPEndPoint endpoint, int jumpPointId, int destinationSectorId)
        {
            // The acknowledgement is sent as the connection would send it: serialized, then
            // handled through ProcessMessage and UpdateAsync. Its effect on the entry can be
            // asserted right after this method returns.
            var ack = AckOf(jumpPointId, destinationSectorId);
            // Attaches a protobuf deep copy of the connection's current control context, or null
            // if there is no connection or context. The message never shares the connection's own
            // object.
            ack.ControlContext = _cm.GetClient(endpoint)?.ControlContext?.Clone();
            await _processor.ProcessMessage(ack.ToByteArray(), endpoint);
            await _processor.UpdateAsync();
        }

        /// <summary>
        /// Сырое значение wire-enum'а для записи в полном снапшоте именно этого
        /// игрока. `Cold` в снапшоте не существует как сообщение — записи нет.
        /// </summary>
        private static uint WireStateOf(GameEntity entity, int gateId)
        {
            // Builds the full player session snapshot the way emission does and returns the raw
            // state number for this gate. The tests read 1 as Warming and 2 as Ready.
            foreach (var wire in PlayerSessionSerializer.CreatePlayerSessionSnapshot(entity).GateReadiness)
            {
                if (wire.JumpPointId == gateId) return wire.State;
            }
            // Throws when the gate is not in the snapshot, which is how a Cold gate appears on the
            // wire. Use EntryOf instead when absence is the expected result.
            throw new InvalidOperationException($"ворота {gateId} в снапшоте отсутствуют (Cold)");
        }

        /// <summary>
        /// Подключает клиента, ставит его в 50 м от ворот и запускает прогрев
        /// первым тиком.
        /// </summary>
        private async Task<(ClientConnection Conn, GameEntity Entity)> WarmUpAtGateAsync(int port, string? clientVersion = null)
        {
            // Callers pass distinct ports so that each call creates a new connection and ship
            // rather than a second handshake on an existing one.
            var endpoint = new IPEndPoint(IPAddress.Loopback, port);
            var conn = await AcceptAsync(endpoint, clientVersion);
            var entity = EntityIn(1, conn)!;
            // Fifty metres is inside the warmup range of gate 1 in these fixtures. The guard
            // assertion below fails the test if that ever stops being true.
            entity.ReplaceTransform2D(AtDistanceFromGate(GatePos, 50f), 0f);
            // The first readiness tick at T0 records T0 as the warming start. Every later
            // threshold in the calling test (T0 + 2000 shared, T0 + 2400 personal) is measured
            // from here.
            _processor.TickGateReadiness(T0);
            Assert.That(EntryOf(entity, GateId)!.State, Is.EqualTo(GateReadinessState.Warming),
                "guard: прогрев стартовал");
            return (conn, entity);
        }

        /// <summary>Равномерный шаг 100 мс по серверному времени.</summary>
        private void TickReadinessRange(double fromMs, double toMs)
        {
            // Both bounds are inclusive. For fromMs = T0 + 2400 and toMs = T0 + 3400 this makes
            // eleven ticks at T0 + 2400, T0 + 2500, …, T0 + 3400, so the state is held across many
            // ticks rather than checked once.
            for (var elapsed = fromMs; elapsed <= toMs; elapsed += 100.0)
                _processor.TickGateReadiness(elapsed);
        }

        // === Чистый FSM-переход ===

        /// <summary>Старт исключительно внутри `WarmupRange`.</summary>
        [Test]
        public async Task ColdToWarming_StartsOnlyWithinWarmupRange()
        {
            // Uses the default shared stack from Setup, so the start rule is checked without the
            // acknowledgement policy getting involved.
            var endpoint = new IPEndPoint(IPAddress.Loopback, 53001);
            var conn = await AcceptAsync(endpoint);
            var entity = EntityIn(1, conn)!;
            var world = _manager.GetWorld(1);
            // The range is read from the system itself so the test brackets it by one metre on
            // each side instead of hard-coding a distance.
            var range = GateReadinessSystem.WarmupRange_m(GateComponent(world, GateId), world);

            // One metre outside the range: the tick must not create an entry, so the gate stays
            // Cold.
            entity.ReplaceTransform2D(AtDistanceFromGate(GatePos, range + 1f), 0f);
            _processor.TickGateReadiness(T0);
            Assert.That(EntryOf(entity, GateId), Is.Null,
                "за WarmupRange прогрев не стартует");

            // One metre inside the range on the next tick. The entry must appear and record this
            // tick's time (T0 + 100) as its warming start, not the earlier tick's.
            entity.ReplaceTransform2D(AtDistanceFromGate(GatePos, range - 1f), 0f);
            _processor.TickGateReadiness(T0 + 100f);
            var entry = EntryOf(entity, GateId);
            Assert.That(entry, Is.Not.Null, "подлёт ближе WarmupRange стартует прогрев");
            Assert.That(entry!.State, Is.EqualTo(GateReadinessState.Warming));
            Assert.That(entry.WarmingStartedMs, Is.EqualTo(T0 + 100f));
        }

        /// <summary>
        /// Shared profile with the legacy client: the warming-to-Ready edge is inclusive at exactly
        /// WarmupDurationMs after the warming start.
        /// </summary>
        [Test]
        public async Task WarmingToReady_ExactlyAtWarmupDuration()
        {
            var endpoint = new IPEndPoint(IPAddress.Loopback, 53002);
            var conn = await AcceptAsync(endpoint);
            var entity = EntityIn(1, conn)!;
            entity.ReplaceTransform2D(AtDistanceFromGate(GatePos, 50f), 0f);
            _processor.TickGateReadiness(T0);
            Assert.That(EntryOf(entity, GateId)!.State, Is.EqualTo(GateReadinessState.Warming));

            // At T0 + WarmupDurationMs − 1 the entry's age is one millisecond short, so it must
            // still be Warming.
            _processor.TickGateReadiness(T0 + GateReadinessSystem.WarmupDurationMs - 1f);
            Assert.That(EntryOf(entity, GateId)!.State, Is.EqualTo(GateReadinessState.Warming),
                "за 1 мс до порога — ещё Warming");
            // Age equal to WarmupDurationMs must already be Ready, which shows the comparison
            // includes the boundary.
            _processor.TickGateReadiness(T0 + GateReadinessSystem.WarmupDurationMs);
            Assert.That(EntryOf(entity, GateId)!.State, Is.EqualTo(GateReadinessState.Ready),
                "ровно WarmupDurationMs — Ready");
        }

        /// <summary>Гистерезис `1.25 × WarmupRange`: внутри — держится, снаружи — `Cold`.</summary>
        [Test]
        public async Task Hysteresis_HoldsBelow125x_ColdBeyond()
        {
            var endpoint = new IPEndPoint(IPAddress.Loopback, 53003);
            var conn = await AcceptAsync(endpoint);
            var entity = EntityIn(1, conn)!;
            var world = _manager.GetWorld(1);
            var range = GateReadinessSystem.WarmupRange_m(GateComponent(world, GateId), world);
            entity.ReplaceTransform2D(AtDistanceFromGate(GatePos, 50f), 0f);
            _processor.TickGateReadiness(T0);
            _processor.TickGateReadiness(T0 + GateReadinessSystem.WarmupDurationMs);
            Assert.That(EntryOf(entity, GateId)!.State, Is.EqualTo(GateReadinessState.Ready),
                "guard: прогрет до Ready");

            // At 1.25 × range − 1 the ship is beyond the start range but inside the hysteresis
            // band, so an established Ready entry must survive.
            entity.ReplaceTransform2D(
                AtDistanceFromGate(GatePos, 1.25f * range - 1f), 0f);
            // Time keeps moving (T0 + 3000). The state is held by distance alone, not reset by
            // elapsed time.
            _processor.TickGateReadiness(T0 + 3000.0);
            Assert.That(EntryOf(entity, GateId)!.State, Is.EqualTo(GateReadinessState.Ready),
                "внутри 1.25 × WarmupRange состояние держится");

            // At 1.25 × range + 1 the entry must be removed outright (Cold is absence), and
            // IsReady must report false for the gate.
            entity.ReplaceTransform2D(
                AtDistanceFromGate(GatePos, 1.25f * range + 1f), 0f);
            _processor.TickGateReadiness(T0 + 3100.0);
            Assert.That(EntryOf(entity, GateId), Is.Null,
                "за 1.25 × WarmupRange — Cold");
            Assert.That(_processor.GateReadinessForTest!.IsReady(entity, GateId), Is.False);
        }

        /// <summary>Радиус прогрева берёт скорость из клэмпа миграции.</summary>
        [Test]
        public void WarmupRange_UsesMigrationSpeedCapSource()
        {
            // Checks the warmup radius formula against the world's speed of light and the gate's
            // activation range, without running any ticks.
            var world = _manager.GetWorld(1);
            var jp = GateComponent(world, GateId);
            // Expected radius is the larger of twice the activation range and 0.99 × SpeedOfLight
            // × 5. For example, with an activation range of 100 and a speed of light of 300 this
            // gives max(200, 1485) = 1485.
            var expected = MathF.Max(
                2f * jp.ActivationRange_m,
                0.99f * world.SpeedOfLight * 5f);

            Assert.That(GateReadinessSystem.WarmupRange_m(jp, world), Is.EqualTo(expected),
                "WarmupRange = max(2×ActivationRange, v_max×(2 с + 3 с)) — v_max из клэмпа миграции");
        }

        // === Гейтинг по достижимости ===

        /// <summary>Закрытый маршрут (`IsActive == false`) — записи не создаётся.</summary>
        [Test]
        public async Task ClosedRoute_EntryNotCreated()
        {
            // Starts from fresh twin configs and marks gate 1 of sector 1 as wrecked before
            // building the stack. The guard below shows this leaves JumpPoints[1] inactive.
            var configs = GalaxyTestFixtures.TwinSectorConfigs();
            GalaxyTestFixtures.Wreck(configs[1], GateId);
            RecreateStack(configs, gatesAllOpen: false);

            var endpoint = new IPEndPoint(IPAddress.Loopback, 53004);
            var conn = await AcceptAsync(endpoint);
            var entity = EntityIn(1, conn)!;
            // Read back from the running world's config so the assertions use the gate as the
            // stack actually loaded it.
            var jp2 = _manager.GetWorld(1).LocationConfig.Sector.JumpPoints[1];
            // Guard фикстуры: «разорван» = `IsActive == false`.
            Assert.That(jp2.IsActive, Is.False, "guard: ворота неактивны (wrecked)");
            // Fifty metres off the inactive gate is well inside any warmup range, so only the
            // closed route can stop the entry from being created.
            entity.ReplaceTransform2D(jp2.Position + new Vector2(50f, 0f), 0f);

            // Two ticks a full warmup apart: even after enough time for Ready there must be no
            // entry at all, not a stuck Warming one.
            _processor.TickGateReadiness(T0);
            _processor.TickGateReadiness(T0 + GateReadinessSystem.WarmupDurationMs);
            Assert.That(EntryOf(entity, jp2.JumpPointId), Is.Null,
                "закрытый маршрут не греется — записи нет");
            Assert.That(_processor.GateReadinessForTest!.IsReady(entity, jp2.JumpPointId), Is.False);
        }

        /// <summary>
        /// `gatesAllOpen`: ворота с `destination == 0` не греются; греются
        /// только те, чей назначенный сосед загружен (есть ребро графа).
        /// </summary>
        [Test]
        public async Task AllOpen_WarmsOnlyGatesWithLoadedNeighbor()
        {
            // Пары ворот 2 в обоих секторах разорваны, но ведут друг в друга;
            // ворота 3 сектора 1 ведут в никуда.
            var openingConfigs = GalaxyTestFixtures.TwinSectorConfigs();
            // Wrecks the gates at index 1 in both sectors, then points them at each other (sector
            // 2 ↔ sector 1, jump point 2 ↔ 2), so only the all-open mode can make them usable.
            GalaxyTestFixtures.Wreck(openingConfigs[1], 1);
            GalaxyTestFixtures.Wreck(openingConfigs[2], 1);
            openingConfigs[1].Sector.JumpPoints[1].DestinationSectorIdOrNull = 2;
            openingConfigs[1].Sector.JumpPoints[1].DestinationJumpPointIdOrNull = 2;
            openingConfigs[2].Sector.JumpPoints[1].DestinationSectorIdOrNull = 1;
            openingConfigs[2].Sector.JumpPoints[1].DestinationJumpPointIdOrNull = 2;
            // Gate 3 of sector 1 gets destination 0, which the all-open rule must treat as leading
            // nowhere.
            openingConfigs[1].Sector.JumpPoints[2].DestinationSectorIdOrNull = 0;
            openingConfigs[1].Sector.JumpPoints[2].DestinationJumpPointIdOrNull = 0;
            // All-open stack built from the modified configs; the connection and entity below
            // belong to it.
            RecreateStack(openingConfigs, gatesAllOpen: true);

            var endpoint1 = new IPEndPoint(IPAddress.Loopback, 53005);
            var conn1 = await AcceptAsync(endpoint1);
            var entity1 = EntityIn(1, conn1)!;
            var sector = _manager.GetWorld(1).LocationConfig.Sector;

            // gate3 (индекс 2, `destination == 0`) all-open не греет.
            entity1.ReplaceTransform2D(sector.JumpPoints[2].Position + new Vector2(50f, 0f), 0f);
            // Next to gate 3, whose destination is 0: no entry may be created even under all-open.
            _processor.TickGateReadiness(T0);
            Assert.That(EntryOf(entity1, 3), Is.Null,
                "dest==0: all-open не греет");

            // gate2 (индекс 1) all-open пары: назначенный сосед загружен → греет.
            entity1.ReplaceTransform2D(sector.JumpPoints[1].Position + new Vector2(50f, 0f), 0f);
            // Next to gate 2, whose wrecked pair leads to the loaded sector 2: all-open lets it
            // start warming.
            _processor.TickGateReadiness(T0 + 100.0);
            var entry = EntryOf(entity1, 2);
            Assert.That(entry, Is.Not.Null,
                "wrecked-пара с загруженным соседом греется под all-open");
            Assert.That(entry!.State, Is.EqualTo(GateReadinessState.Warming));

            // Исходные конфиги: у ворот 2 нет ребра к загруженному соседу — прогрева нет.
            RecreateStack(GalaxyTestFixtures.TwinSectorConfigs(), gatesAllOpen: true);
            // New endpoint, because the rebuild discarded the previous connection and its entity.
            var endpoint2 = new IPEndPoint(IPAddress.Loopback, 53012);
            var conn2 = await AcceptAsync(endpoint2);
            var entity2 = EntityIn(1, conn2)!;
            var jp2Factory = _manager.GetWorld(1).LocationConfig.Sector.JumpPoints[1];
            entity2.ReplaceTransform2D(jp2Factory.Position + new Vector2(50f, 0f), 0f);
            // Ticks across a full warmup so the assertion rules out both a created entry and a
            // late Ready.
            _processor.TickGateReadiness(T0);
            _processor.TickGateReadiness(T0 + GateReadinessSystem.WarmupDurationMs);
            Assert.That(EntryOf(entity2, jp2Factory.JumpPointId), Is.Null,
                "dest на незагруженный сектор: all-open не греет (нет ребра)");
            Assert.That(_processor.GateReadinessForTest!.IsReady(entity2, jp2Factory.JumpPointId), Is.False);
        }

        // === Многоклиентность ===

        /// <summary>Два клиента в общем мире греют один набор ворот независимо.</summary>
        [Test]
        public async Task TwoClients_IndependentReadiness()
        {
            // Two separate connections in the same shared world, each with its own ship entity and
            // so its own readiness component.
            var connA = await AcceptAsync(new IPEndPoint(IPAddress.Loopback, 53006));
            var connB = await AcceptAsync(new IPEndPoint(IPAddress.Loopback, 53007));
            var entityA = EntityIn(1, connA)!;
            var entityB = EntityIn(1, connB)!;

            entityA.ReplaceTransform2D(AtDistanceFromGate(GatePos, 50f), 0f);
            // B sits at the sector origin, far from gate 1, while A is at 50 m. The same ticks
            // must warm only A.
            entityB.ReplaceTransform2D(Vector2.Zero, 0f);
            _processor.TickGateReadiness(T0);
            _processor.TickGateReadiness(T0 + GateReadinessSystem.WarmupDurationMs);

            var sys = _processor.GateReadinessForTest!;
            Assert.That(sys.IsReady(entityA, GateId), Is.True, "A у ворот — Ready");
            Assert.That(EntryOf(entityB, GateId), Is.Null, "B вдали — Cold (записи нет)");
            Assert.That(sys.IsReady(entityB, GateId), Is.False);
        }

        // === Миграция и реинициализация ===

        /// <summary>После миграции в новой комнате запись Cold — честно через `IsReady`.</summary>
        [Test]
        public async Task AfterMigration_NewEntityIsCold()
        {
            var endpoint = new IPEndPoint(IPAddress.Loopback, 53008);
            var conn = await AcceptAsync(endpoint);
            var entity = EntityIn(1, conn)!;
            // The gate's rotation gives its front normal. The migration steps below move the ship
            // from the front side to behind the gate.
            var gateRot = _manager.GetWorld(1).LocationConfig.Sector.JumpPoints[0].Rotation_deg;
            Vector2 front = GateGeometry.FrontNormal(gateRot);

            // Прогрев из Cold в зоне ворот источника.
            entity.ReplaceTransform2D(GatePos + front * 50f, 0f);
            _processor.TickGateReadiness(T0);
            _processor.TickGateReadiness(T0 + GateReadinessSystem.WarmupDurationMs);

            // Gives the ship a velocity pointing back through the gate. The two migration ticks
            // straddle the gate, first with the ship 50 m in front, then 25 m behind.
            entity.ReplaceVelocity(front * -200f, 0f);
            _processor.TickSectorMigration(T0 + GateReadinessSystem.WarmupDurationMs);
            entity.ReplaceTransform2D(GatePos + front * -25f, 0f);
            _processor.TickSectorMigration(T0 + GateReadinessSystem.WarmupDurationMs);
            // Guard: the connection now belongs to sector 2, so the readiness state checked next
            // belongs to the entity there.
            Assert.That(conn.SectorId, Is.EqualTo(2), "guard: миграция состоялась");

            // Новая entity в комнате назначения — без компонента готовности.
            var migrated = EntityIn(2, conn)!;
            // The destination room gets a new entity without a readiness component. The source
            // entry does not carry over, so crossing back requires warming again.
            Assert.That(migrated.hasGateReadiness, Is.False,
                "новая entity комнаты назначения — честный Cold (компонента нет)");
            Assert.That(_processor.GateReadinessForTest!.IsReady(migrated, GateId), Is.False,
                "обратный проход без повторного прогрева закрыт");
        }

        // === Пометка dirty: меняется только состояние ===

        [Test]
        public async Task SteadyState_DoesNotMarkDirty()
        {
            var endpoint = new IPEndPoint(IPAddress.Loopback, 53009);
            var conn = await AcceptAsync(endpoint);
            var entity = EntityIn(1, conn)!;
            entity.ReplaceTransform2D(AtDistanceFromGate(GatePos, 50f), 0f);
            // The Cold→Warming and Warming→Ready transitions must both mark the session dirty. The
            // flag is then cleared so that only later ticks are observed.
            _processor.TickGateReadiness(T0);
            _processor.TickGateReadiness(T0 + GateReadinessSystem.WarmupDurationMs);
            Assert.That(entity.hasIsPlayerSessionDirty, Is.True,
                "guard: переходы FSM пометили сессию dirty");
            entity.RemoveIsPlayerSessionDirty();

            // Steady state: Ready и ещё тики — без перехода → dirty не ставится.
            _processor.TickGateReadiness(T0 + GateReadinessSystem.WarmupDurationMs + 100.0);
            _processor.TickGateReadiness(T0 + GateReadinessSystem.WarmupDurationMs + 200.0);
            Assert.That(entity.hasIsPlayerSessionDirty, Is.False,
                "steady state (Ready, без переходов) dirty не ставит — эмиссия не спамится");
        }

        // === Связка с эмиссией: change-driven + keepalive ===

        /// <summary>
        /// Переход в зону ворот помечает сессию dirty → следующий `EmitOnDirty`
        /// шлёт полный снапшот, и `GateReadiness` виден «Warming».
        /// </summary>
        [Test]
        public async Task Emission_GateReadinessVisibleAfterTransition()
        {
            // Every frame the cadence system sends is recorded here. collected[^1] is the most
            // recent snapshot sent.
            var collected = new System.Collections.Generic.List<byte[]>();
            var cadence = new PlayerSessionSnapshotCadenceSystem(
                (entityId, bytes) => collected.Add(bytes));

            var endpoint = new IPEndPoint(IPAddress.Loopback, 53010);
            var conn = await AcceptAsync(endpoint);
            var entity = EntityIn(1, conn)!;
            // Первая эмиссия — до проверяемого перехода.
            cadence.EmitForPlayer(entity, T0 - 100.0);
            collected.Clear();

            entity.ReplaceTransform2D(AtDistanceFromGate(GatePos, 50f), 0f);
            _processor.TickGateReadiness(T0);
            // The Cold→Warming tick marked the session dirty, so EmitForPlayer must send at the
            // same timestamp.
            Assert.That(cadence.EmitForPlayer(entity, T0), Is.True,
                "переход FSM пометил dirty — change-driven эмиссия сработала");

            // Parses the last captured frame as a server message and checks that its session
            // snapshot carries exactly one readiness entry, for gate 1, in state Warming.
            var snapshot = ServerMessageProto.Parser.ParseFrom(collected[^1]).PlayerSessionSnapshot;
            Assert.That(snapshot.GateReadiness, Has.Count.EqualTo(1));
            Assert.That(snapshot.GateReadiness[0].JumpPointId, Is.EqualTo(GateId));
            Assert.That(snapshot.GateReadiness[0].State,
                Is.EqualTo((uint)GateReadinessState.Warming));

            // The Warming→Ready transition dirties the session again and the next emission carries
            // the Ready state.
            _processor.TickGateReadiness(T0 + GateReadinessSystem.WarmupDurationMs);
            Assert.That(cadence.EmitForPlayer(entity, T0 + GateReadinessSystem.WarmupDurationMs), Is.True,
                "переход в Ready снова пометил dirty");
            Assert.That(ServerMessageProto.Parser.ParseFrom(collected[^1]).PlayerSessionSnapshot
                .GateReadiness[0].State, Is.EqualTo((uint)GateReadinessState.Ready));

            // Steady state — без перехода → без dirty → снапшота нет.
            _processor.TickGateReadiness(T0 + GateReadinessSystem.WarmupDurationMs + 100.0);
            // With no transition after Ready, the cadence system must decline to send 100 ms
            // later.
            Assert.That(cadence.EmitForPlayer(entity, T0 + GateReadinessSystem.WarmupDurationMs + 100.0), Is.False,
                "steady state не эмитит (нет dirty, keepalive не настал)");
        }

        /// <summary>
        /// Остывание пары удаляет запись: в снапшоте записи нет (`Cold` не
        /// шлётся), а сессия помечена dirty.
        /// </summary>
        [Test]
        public async Task Emission_ColdNotSent()
        {
            var endpoint = new IPEndPoint(IPAddress.Loopback, 53011);
            var conn = await AcceptAsync(endpoint);
            var entity = EntityIn(1, conn)!;

            // Before any readiness tick the entity has no component and the snapshot's readiness
            // list is empty.
            Assert.That(PlayerSessionSerializer.CreatePlayerSessionSnapshot(entity).GateReadiness,
                Is.Empty, "без компонента — пустой repeated");

            var world = _manager.GetWorld(1);
            var range = GateReadinessSystem.WarmupRange_m(GateComponent(world, GateId), world);
            entity.ReplaceTransform2D(AtDistanceFromGate(GatePos, 50f), 0f);
            _processor.TickGateReadiness(T0);
            Assert.That(PlayerSessionSerializer.CreatePlayerSessionSnapshot(entity).GateReadiness,
                Has.Count.EqualTo(1), "guard: Warming в снапшоте");

            // Остывание: записи у этой пары больше нет — Cold = отсутствие.
            entity.ReplaceTransform2D(
                AtDistanceFromGate(GatePos, 1.25f * range + 1f), 0f);
            _processor.TickGateReadiness(T0 + 100.0);
            Assert.That(PlayerSessionSerializer.CreatePlayerSessionSnapshot(entity).GateReadiness,
                Is.Empty, "после остывания записи в снапшоте нет (Cold = отсутствие)");
            Assert.That(entity.hasIsPlayerSessionDirty, Is.True,
                "остывание — переход FSM: сессия dirty (клиент узнаёт об исчезновении)");
        }

        // === Snapshot serializer: порядок и сериализация ===

        /// <summary>Сериализатор сортирует записи по `jump_point_id` — детерминированный wire.</summary>
        [Test]
        public void Serialization_GateReadinessOrderedByJumpPointId()
        {
            // Builds a standalone entity in a fresh context, with no world or server involved, to
            // test the serializer alone.
            var context = new GameContext();
            var entity = context.CreateEntity();
            // Entries are inserted in the order 3, 2, 1, with the Cold entry at id 2, to show that
            // output order comes from sorting rather than insertion and that Cold entries are
            // dropped.
            entity.AddGateReadiness(new Dictionary<int, GateReadinessEntry>
            {
                [3] = new GateReadinessEntry { State = GateReadinessState.Ready },
                [2] = new GateReadinessEntry { State = GateReadinessState.Cold },
                [1] = new GateReadinessEntry { State = GateReadinessState.Warming },
            });

            var wire = PlayerSessionSerializer.CreatePlayerSessionSnapshot(entity).GateReadiness;
            Assert.That(wire.Select(e => e.JumpPointId), Is.EqualTo(new[] { 1, 3 }),
                "порядок по возрастанию jump_point_id, Cold не шлётся");
            // Destroys the entity created in the local context before the test ends.
            context.DestroyAllEntities();
        }

        /// <summary>Round-trip `GateReadinessEntry` через protobuf wire.</summary>
        [Test]
        public void GateReadinessEntryProto_RoundTrip()
        {
            // Raw state 2 is the value the other tests read as Ready.
            var src = new GateReadinessEntryProto { JumpPointId = 3, State = 2 };
            var dst = GateReadinessEntryProto.Parser.ParseFrom(src.ToByteArray());
            Assert.That(dst.JumpPointId, Is.EqualTo(3));
            Assert.That(dst.State, Is.EqualTo(2u));
            // Generated protobuf messages compare by field values, so equality after parsing shows
            // that nothing was lost.
            Assert.That(dst, Is.EqualTo(src), "protobuf value-equality после round-trip");
        }

        /// <summary>Round-trip `gate_readiness` через полный снапшот игрока.</summary>
        [Test]
        public void PlayerSessionSnapshot_WithGateReadiness_RoundTrip()
        {
            // Fills the other snapshot fields with simple values so the readiness list is checked
            // next to them in a full message.
            var wire = new PlayerSessionSnapshotProto
            {
                Wallet = new WalletProto { CreditsBalance = 100 },
                CargoHold = new CargoHoldProto { Bay = new CargoBayProto { CapacityScu = 6f } },
                LocationContext = new LocationContextProto(),
                PilotName = "TestPilot",
                SchemaVersion = 1u,
            };
            // Readiness entries keep their order through a round trip, and raw values 1 and 2
            // compare equal to Warming and Ready cast to uint.
            wire.GateReadiness.Add(new GateReadinessEntryProto { JumpPointId = 1, State = 1 });
            wire.GateReadiness.Add(new GateReadinessEntryProto { JumpPointId = 2, State = 2 });

            var dst = PlayerSessionSnapshotProto.Parser.ParseFrom(wire.ToByteArray());
            Assert.That(dst.GateReadiness, Has.Count.EqualTo(2));
            Assert.That(dst.GateReadiness[0].JumpPointId, Is.EqualTo(1));
            Assert.That(dst.GateReadiness[0].State, Is.EqualTo((uint)GateReadinessState.Warming));
            Assert.That(dst.GateReadiness[1].JumpPointId, Is.EqualTo(2));
            Assert.That(dst.GateReadiness[1].State, Is.EqualTo((uint)GateReadinessState.Ready));
        }

        // === Подтверждение превью ворот ===

        /// <summary>
        /// Личный бекенд с требованием подтверждения: срок прогрева без
        /// подтверждения клиента Ready не даёт.
        /// </summary>
        [Test]
        public async Task WarmupElapsed_WithoutAcknowledge_StaysWarming()
        {
            // Personal stack with the acknowledgement switch on; the default version is now
            // AckClientVersion, so the connection requires an acknowledgement.
            RecreatePersonalStackRequiringAck();
            var (_, entity) = await WarmUpAtGateAsync(53101);
            // A tick at 2400 ms, the personal threshold, then 100 ticks from +2500 to +12400 ms,
            // without any acknowledgement.
            _processor.TickGateReadiness(T0 + 2400.0);
            TickReadinessRange(
                T0 + 2500.0,
                T0 + 12400.0);
            Assert.That(EntryOf(entity, GateId)!.State, Is.EqualTo(GateReadinessState.Warming),
                "без подтверждения клиента срок прогрева Ready не даёт");
            Assert.That(_processor.GateReadinessForTest!.IsReady(entity, GateId), Is.False,
                "миграционный гейт закрыт, пока сосед не подтверждён");
            // The wire shows 1 (Warming) while the time condition is met but the acknowledgement
            // is missing.
            Assert.That(WireStateOf(entity, GateId), Is.EqualTo(1u),
                "клиент видит Warming (жёлтый)");
        }

        /// <summary>
        /// Подтверждение в личном мире вместе со сроком прогрева — единственный
        /// путь в `Ready`; миграционный гейт открывается.
        /// </summary>
        [Test]
        public async Task WarmupElapsed_AfterAcknowledge_BecomesReady()
        {
            RecreatePersonalStackRequiringAck();
            var (conn, entity) = await WarmUpAtGateAsync(53102);
            // Acknowledges gate 1 with destination sector 2, the correct destination in the twin
            // fixtures, while still Warming.
            await SendAckAsync(conn.Endpoint, GateId, 2);

            // At 2400 ms both conditions hold, so this single tick moves the entry to Ready and
            // opens the migration gate.
            _processor.TickGateReadiness(T0 + 2400.0);
            Assert.That(EntryOf(entity, GateId)!.State, Is.EqualTo(GateReadinessState.Ready),
                "оба условия выполнены — Ready");
            Assert.That(_processor.GateReadinessForTest!.IsReady(entity, GateId), Is.True);
            Assert.That(WireStateOf(entity, GateId), Is.EqualTo(2u),
                "клиент видит Ready (зелёный)");
        }

        /// <summary>
        /// Подтверждение до истечения срока прогрева не сокращает время сервера.
        /// </summary>
        [Test]
        public async Task AcknowledgeBeforeWarmupElapsed_DoesNotShortcutTime()
        {
            RecreatePersonalStackRequiringAck();
            var (conn, entity) = await WarmUpAtGateAsync(53105);
            // The acknowledgement arrives at about age 0. It is stored as PreviewAcknowledged but
            // must not shorten the 2400 ms personal warmup.
            await SendAckAsync(conn.Endpoint, GateId, 2);
            Assert.That(EntryOf(entity, GateId)!.PreviewAcknowledged, Is.True,
                "guard: подтверждение засчитано");

            _processor.TickGateReadiness(T0 + 100.0);
            // At 2399 ms the entry is one millisecond short and stays Warming despite the
            // acknowledgement; at 2400 it becomes Ready.
            _processor.TickGateReadiness(T0 + 2399.0);
            Assert.That(EntryOf(entity, GateId)!.State, Is.EqualTo(GateReadinessState.Warming),
                "подтверждено, но срок не вышел — ещё Warming");
            _processor.TickGateReadiness(T0 + 2400.0);
            Assert.That(EntryOf(entity, GateId)!.State, Is.EqualTo(GateReadinessState.Ready),
                "на пороге срока при подтверждении — Ready");
        }

        /// <summary>
        /// Подтверждение чужого пункта назначения не засчитывается; верное
        /// подтверждение засчитывается.
        /// </summary>
        [Test]
        public async Task Acknowledge_WithWrongDestinationSector_IsIgnored()
        {
            RecreatePersonalStackRequiringAck();
            var (conn, entity) = await WarmUpAtGateAsync(53106);

            // Destination sector 1 is the source itself and 3 is not a neighbour. Neither matches
            // gate 1's destination of 2, so neither may set the flag.
            await SendAckAsync(conn.Endpoint, GateId, 1);
            await SendAckAsync(conn.Endpoint, GateId, 3);
            TickReadinessRange(T0 + 2400.0, T0 + 3400.0);

            Assert.That(EntryOf(entity, GateId)!.PreviewAcknowledged, Is.False,
                "эхо чужого сектора не засчитано");
            Assert.That(EntryOf(entity, GateId)!.State, Is.EqualTo(GateReadinessState.Warming));

            // Calling the system directly reveals the rejection reason, which the processor path
            // does not return.
            Assert.That(_processor.GateReadinessForTest!.TryAcknowledgePreview(
                conn, GateId, 3, out var reason), Is.False);
            Assert.That(reason, Is.EqualTo("destination_mismatch"));

            // The correct destination is still accepted after rejected attempts, and the next tick
            // (age 3500 ≥ 2400) gives Ready.
            await SendAckAsync(conn.Endpoint, GateId, 2);
            _processor.TickGateReadiness(T0 + 3500.0);
            Assert.That(EntryOf(entity, GateId)!.State, Is.EqualTo(GateReadinessState.Ready),
                "верное эхо — Ready");
        }

        /// <summary>
        /// Подтверждение неизвестного пункта перехода отвергается явно; ничего
        /// не меняется, и сервер не падает.
        /// </summary>
        [Test]
        public async Task Acknowledge_ForUnknownJumpPoint_IsIgnored()
        {
            RecreatePersonalStackRequiringAck();
            var (conn, entity) = await WarmUpAtGateAsync(53107);

            // Jump point 99 does not exist. The acknowledgement must neither create an entry nor
            // touch the existing entry for gate 1.
            await SendAckAsync(conn.Endpoint, 99, 2);
            TickReadinessRange(
                T0 + 2400.0,
                T0 + 2900.0);

            Assert.That(EntryOf(entity, 99), Is.Null, "чужой jumpPointId записи не порождает");
            Assert.That(entity.gateReadiness.ByJumpPointId, Has.Count.EqualTo(1),
                "прочие записи не тронуты");
            Assert.That(EntryOf(entity, GateId)!.PreviewAcknowledged, Is.False);
            Assert.That(EntryOf(entity, GateId)!.State, Is.EqualTo(GateReadinessState.Warming));
            // An unknown gate yields false with "unknown_jump_point" instead of an exception.
            Assert.That(_processor.GateReadinessForTest!.TryAcknowledgePreview(
                conn, 99, 2, out var reason), Is.False, "отказ, а не исключение");
            Assert.That(reason, Is.EqualTo("unknown_jump_point"));
        }

        /// <summary>
        /// Подтверждение без записи прогрева отвергается явно и не создаёт
        /// запись: прогрев стартует только по дистанции.
        /// </summary>
        [Test]
        public async Task Acknowledge_WithoutWarmingEntry_DoesNotPreArm()
        {
            RecreatePersonalStackRequiringAck();
            var endpoint = new IPEndPoint(IPAddress.Loopback, 53108);
            var conn = await AcceptAsync(endpoint);
            var entity = EntityIn(1, conn)!;
            // The ship sits at the sector origin, out of range, so the tick leaves gate 1 Cold
            // before the acknowledgement is tried.
            entity.ReplaceTransform2D(Vector2.Zero, 0f);
            _processor.TickGateReadiness(T0);
            Assert.That(EntryOf(entity, GateId), Is.Null, "guard: Cold");

            // An acknowledgement while Cold is rejected with "no_warming_entry" and leaves nothing
            // behind that a later episode could use.
            await SendAckAsync(conn.Endpoint, GateId, 2);
            Assert.That(EntryOf(entity, GateId), Is.Null,
                "подтверждение в холодную запись не создаёт");
            Assert.That(_processor.GateReadinessForTest!.TryAcknowledgePreview(
                conn, GateId, 2, out var reason), Is.False);
            Assert.That(reason, Is.EqualTo("no_warming_entry"));

            // Warming now starts at T0 + 100. Ticks up to T0 + 3500 go well past 2400 ms, yet the
            // entry stays Warming because the earlier acknowledgement was not kept.
            entity.ReplaceTransform2D(AtDistanceFromGate(GatePos, 50f), 0f);
            _processor.TickGateReadiness(T0 + 100.0);
            TickReadinessRange(
                T0 + 2500.0,
                T0 + 3500.0);
            Assert.That(EntryOf(entity, GateId)!.State, Is.EqualTo(GateReadinessState.Warming),
                "холодное подтверждение не предвзвело новый эпизод");

            // An acknowledgement sent during the live episode counts; at T0 + 3600 the age is 3500
            // ≥ 2400, so the entry becomes Ready.
            await SendAckAsync(conn.Endpoint, GateId, 2);
            _processor.TickGateReadiness(T0 + 3600.0);
            Assert.That(EntryOf(entity, GateId)!.State, Is.EqualTo(GateReadinessState.Ready),
                "свежее подтверждение — Ready");
        }

        /// <summary>
        /// Общий профиль, старый клиент 0.27.2: Ready по таймеру ровно через
        /// 2.0 с, без ожидания подтверждения.
        /// </summary>
        [Test]
        public async Task SharedProfile_OldClient_ReadyByTimeOnly_UnchangedBehaviour()
        {
            // Shared profile with the switch on. The acknowledgement policy is decided per
            // connection from the version, so a 0.27.2 client still gets Ready from time alone.
            RecreateStack(GalaxyTestFixtures.TwinSectorConfigs(),
                gatesAllOpen: false, isPersonalProfile: false, requireClientAck: true);

            var (_, entity) = await WarmUpAtGateAsync(53103, "0.27.2-unity-mvp0");

            // Shared threshold is WarmupDurationMs: one millisecond short stays Warming, exactly
            // at it becomes Ready, and the wire reads 2.
            _processor.TickGateReadiness(T0 + GateReadinessSystem.WarmupDurationMs - 1.0);
            Assert.That(EntryOf(entity, GateId)!.State, Is.EqualTo(GateReadinessState.Warming),
                "за 1 мс до порога — ещё Warming");
            _processor.TickGateReadiness(T0 + GateReadinessSystem.WarmupDurationMs);
            Assert.That(EntryOf(entity, GateId)!.State, Is.EqualTo(GateReadinessState.Ready),
                "Shared Online, клиент 0.27.2: Ready по времени, подтверждение не требуется");
            Assert.That(WireStateOf(entity, GateId), Is.EqualTo(2u));
        }

        /// <summary>
        /// Общий профиль, новый клиент: без подтверждения остаётся в прогреве,
        /// после подтверждения — Ready.
        /// </summary>
        [Test]
        public async Task SharedProfile_NewClient_WaitsForAcknowledge_ThenReady()
        {
            // Shared profile, switch on, client at the first acknowledging version: the
            // connection's policy requires an acknowledgement even outside the personal world.
            RecreateStack(GalaxyTestFixtures.TwinSectorConfigs(), gatesAllOpen: false,
                isPersonalProfile: false, requireClientAck: true);
            var (conn, entity) = await WarmUpAtGateAsync(53120, AckClientVersion);
            Assert.That(conn.RequiresGatePreviewAck, Is.True,
                "guard: политика соединения — подтверждение");

            // Ticks every 500 ms from +2000 up to +60000 ms. The state is checked at every step,
            // so Ready can never appear without an acknowledgement, however long the wait.
            for (var elapsed = 2000.0; elapsed <= 60000; elapsed += 500.0)
            {
                _processor.TickGateReadiness(T0 + elapsed);
                Assert.That(EntryOf(entity, GateId)!.State, Is.EqualTo(GateReadinessState.Warming),
                    $"t=+{elapsed} мс: Ready без подтверждения в общем мире");
            }

            Assert.That(_processor.GateReadinessForTest!.IsReady(entity, GateId), Is.False);
            // The acknowledgement message is accepted in the shared world too, and the next tick
            // turns the long-warming entry Ready.
            await SendAckAsync(conn.Endpoint, GateId, 2);
            Assert.That(EntryOf(entity, GateId)!.PreviewAcknowledged, Is.True,
                "тег 13 вне личного мира принят обработчиком");

            _processor.TickGateReadiness(T0 + 60500.0);
            Assert.That(EntryOf(entity, GateId)!.State, Is.EqualTo(GateReadinessState.Ready));
        }

        /// <summary>
        /// Старый и новый клиенты в одном общем мире: старый получает Ready по
        /// таймеру, новый ждёт подтверждения.
        /// </summary>
        [Test]
        public async Task SharedProfile_MixedVersions_NewWaits_OldByTimer()
        {
            // Both clients are in the same shared world with the switch on. Only their version
            // strings differ.
            RecreateStack(GalaxyTestFixtures.TwinSectorConfigs(), gatesAllOpen: false,
                isPersonalProfile: false, requireClientAck: true);
            var (_, oldEntity) = await WarmUpAtGateAsync(53121, "0.27.2-unity-mvp0");
            var (_, newEntity) = await WarmUpAtGateAsync(53122, AckClientVersion);

            // One tick at WarmupDurationMs: the old client's entry becomes Ready while the new
            // client's stays Warming.
            _processor.TickGateReadiness(T0 + GateReadinessSystem.WarmupDurationMs);
            Assert.That(EntryOf(oldEntity, GateId)!.State, Is.EqualTo(GateReadinessState.Ready),
                "клиент 0.27.2 — Ready по таймеру");
            Assert.That(EntryOf(newEntity, GateId)!.State, Is.EqualTo(GateReadinessState.Warming),
                "клиент 0.27.3 без подтверждения — остаётся в прогреве");
        }

        /// <summary>
        /// Политика подтверждения включается с версии 0.27.3; более старые,
        /// пустые и некорректные строки версии остаются в режиме таймера.
        /// </summary>
        [TestCase("0.27.2-unity-mvp0", false)]
        [TestCase("0.27.3-unity-mvp0", true)]
        [TestCase("0.28.0", true)]
        [TestCase("1.0.0", true)]
        [TestCase("", false)]
        [TestCase("0.27", false)]
        [TestCase("abc", false)]
        [TestCase("0.27.x-unity", false)]
        public async Task Handshake_ComputesConnectionPolicyFromVersion(string version, bool expectedRequiresAck)
        {
            // All cases reuse one port. Each case runs on a fresh stack from Setup, so every
            // handshake is a first connection.
            var conn = await AcceptAsync(new IPEndPoint(IPAddress.Loopback, 53123), version);
            Assert.That(conn.RequiresGatePreviewAck, Is.EqualTo(expectedRequiresAck),
                $"версия «{version}»");
        }

        /// <summary>
        /// Повторное рукопожатие с новой строкой версии пересчитывает политику на
        /// том же объекте соединения.
        /// </summary>
        [Test]
        public async Task Reconnect_WithDifferentVersion_RecomputesPolicy()
        {
            var endpoint = new IPEndPoint(IPAddress.Loopback, 53124);
            // A second handshake on the same endpoint returns the same connection object and
            // recomputes RequiresGatePreviewAck from the new version: on, off, then on again.
            var conn = await AcceptAsync(endpoint, AckClientVersion);
            Assert.That(conn.RequiresGatePreviewAck, Is.True, "guard: первое рукопожатие");

            var again = await AcceptAsync(endpoint, "0.27.2-unity-mvp0");
            Assert.That(again, Is.SameAs(conn), "guard: то же соединение (повторное рукопожатие)");
            Assert.That(again.RequiresGatePreviewAck, Is.False, "новая строка — старая версия — таймер");

            await AcceptAsync(endpoint, "0.28.0");
            Assert.That(conn.RequiresGatePreviewAck, Is.True, "и обратно: новая строка — подтверждение");
        }

        /// <summary>
        /// Требование подтверждения выключено: новый клиент тоже получает
        /// Ready по таймеру.
        /// </summary>
        [Test]
        public async Task SwitchOff_NewClientIsTimerToo()
        {
            // Personal profile with the switch explicitly off: even an acknowledging client
            // version gets RequiresGatePreviewAck false.
            RecreateStack(GalaxyTestFixtures.TwinSectorConfigs(), gatesAllOpen: false,
                isPersonalProfile: true, requireClientAck: false);

            var (conn, entity) = await WarmUpAtGateAsync(53125, AckClientVersion);
            Assert.That(conn.RequiresGatePreviewAck, Is.False);

            // With the switch off, the personal 2400 ms threshold alone gives Ready.
            _processor.TickGateReadiness(T0 + 2400.0);
            Assert.That(EntryOf(entity, GateId)!.State, Is.EqualTo(GateReadinessState.Ready),
                "выключатель снят — Ready по времени для всех версий");
        }

        /// <summary>
        /// Требование подтверждения по умолчанию включено: новый клиент ждёт
        /// подтверждения, старый получает Ready по таймеру.
        /// </summary>
        [Test]
        public async Task ReadinessSwitch_DefaultValue_IsOn_ForNewClients()
        {
            // A null switch uses the processor's default. The expected results show the default is
            // on for new clients and leaves legacy clients on the timer.
            RecreateStack(GalaxyTestFixtures.TwinSectorConfigs(), gatesAllOpen: false,
                isPersonalProfile: true, requireClientAck: null);
            // Ports differ so that the two calls create two connections and two ships in the same
            // world.
            var (_, newEntity) = await WarmUpAtGateAsync(53104, AckClientVersion);
            var (_, oldEntity) = await WarmUpAtGateAsync(53126, LegacyClientVersion);

            // The same tick at 2400 ms gives different states, because the policy is per
            // connection.
            _processor.TickGateReadiness(T0 + 2400.0);
            Assert.That(EntryOf(newEntity, GateId)!.State, Is.EqualTo(GateReadinessState.Warming),
                "дефолт включён: новый клиент ждёт подтверждения");
            Assert.That(EntryOf(oldEntity, GateId)!.State, Is.EqualTo(GateReadinessState.Ready),
                "старый клиент по-прежнему по таймеру");
            Assert.That(_processor.GateReadinessForTest!.IsReady(oldEntity, GateId), Is.True);
        }

        /// <summary>
        /// Подтверждение от соединения в режиме таймера отвергается и не меняет
        /// запись прогрева.
        /// </summary>
        [Test]
        public async Task Acknowledge_FromTimerConnection_IsRejected_WithoutStateChange()
        {
            // Switch on, but the client version is below 0.27.3, so this connection is in timer
            // mode.
            RecreatePersonalStackRequiringAck();
            var (conn, entity) = await WarmUpAtGateAsync(53127, "0.27.2-unity-mvp0");
            Assert.That(conn.RequiresGatePreviewAck, Is.False, "guard: соединение с таймером");
            // Cleared so that any dirty flag seen later can only come from the acknowledgement
            // attempt.
            entity.RemoveIsPlayerSessionDirty();

            // A timer-mode connection's acknowledgement is rejected with "ack_not_required". It
            // neither sets the flag nor dirties the session, and the timer still gives Ready at
            // 2400 ms.
            await SendAckAsync(conn.Endpoint, GateId, 2);
            Assert.That(_processor.GateReadinessForTest!.TryAcknowledgePreview(
                conn, GateId, 2, out var reason), Is.False);
            Assert.That(reason, Is.EqualTo("ack_not_required"));
            Assert.That(EntryOf(entity, GateId)!.PreviewAcknowledged, Is.False,
                "подтверждение не записано в прогрев");
            Assert.That(EntryOf(entity, GateId)!.State, Is.EqualTo(GateReadinessState.Warming));
            Assert.That(entity.hasIsPlayerSessionDirty, Is.False,
                "состояние не менялось");

            _processor.TickGateReadiness(T0 + 2400.0);
            Assert.That(EntryOf(entity, GateId)!.State, Is.EqualTo(GateReadinessState.Ready),
                "таймерное поведение не затронуто");
        }

        // === Остывание, повторы и миграция ===

        /// <summary>
        /// Остывание сбрасывает подтверждение вместе с записью: новый подлёт
        /// требует нового подтверждения.
        /// </summary>
        [Test]
        public async Task Cooldown_ResetsAcknowledge_NextApproachRequiresNewOne()
        {
            // Tests that a cooled entry loses its acknowledgement. The warmup range is computed
            // from world 1 to place the ship just past the hysteresis band.
            RecreatePersonalStackRequiringAck();
            var world = _manager.GetWorld(1);
            var (conn, entity) = await WarmUpAtGateAsync(53109);
            var range = GateReadinessSystem.WarmupRange_m(GateComponent(world, GateId), world);

            await SendAckAsync(conn.Endpoint, GateId, 2);
            Assert.That(EntryOf(entity, GateId)!.PreviewAcknowledged, Is.True, "guard: подтверждено");

            // Beyond 1.25 × range the entry, with its acknowledgement, is removed.
            entity.ReplaceTransform2D(
                AtDistanceFromGate(GatePos, 1.25f * range + 1f), 0f);
            _processor.TickGateReadiness(T0 + 100.0);
            Assert.That(EntryOf(entity, GateId), Is.Null, "guard: Cold");

            // Coming back starts a new entry at T0 + 200 with PreviewAcknowledged false. Ticks
            // from +2600 to +3600 pass the 2400 ms age but stay Warming.
            entity.ReplaceTransform2D(AtDistanceFromGate(GatePos, 50f), 0f);
            _processor.TickGateReadiness(T0 + 200.0);
            Assert.That(EntryOf(entity, GateId)!.PreviewAcknowledged, Is.False,
                "новый эпизод прогрева — подтверждения нет");
            TickReadinessRange(
                T0 + 2600.0,
                T0 + 3600.0);
            Assert.That(EntryOf(entity, GateId)!.State, Is.EqualTo(GateReadinessState.Warming),
                "прежнее подтверждение не переживает остывание");

            // A new acknowledgement in this episode is needed; at +3700 the age is 3500 ms, so the
            // entry becomes Ready.
            await SendAckAsync(conn.Endpoint, GateId, 2);
            _processor.TickGateReadiness(T0 + 3700.0);
            Assert.That(EntryOf(entity, GateId)!.State, Is.EqualTo(GateReadinessState.Ready));
        }

        [Test]
        public async Task Acknowledge_IsIdempotent()
        {
            RecreatePersonalStackRequiringAck();
            var (conn, entity) = await WarmUpAtGateAsync(53110);
            // Clears the dirty flag left by warmup so the assertions isolate the effect of the
            // acknowledgements.
            entity.RemoveIsPlayerSessionDirty();

            // Two identical acknowledgements while Warming: the wire state stays Warming, so the
            // session is not dirtied.
            await SendAckAsync(conn.Endpoint, GateId, 2);
            await SendAckAsync(conn.Endpoint, GateId, 2);
            _processor.TickGateReadiness(T0 + 100.0);
            Assert.That(EntryOf(entity, GateId)!.State, Is.EqualTo(GateReadinessState.Warming));
            Assert.That(entity.hasIsPlayerSessionDirty, Is.False,
                "подтверждение в Warming dirty не ставит — wire-состояние не изменилось");

            // The Warming→Ready transition at 2400 ms dirties the session; the flag is cleared
            // again before the repeat.
            _processor.TickGateReadiness(T0 + 2400.0);
            Assert.That(EntryOf(entity, GateId)!.State, Is.EqualTo(GateReadinessState.Ready));
            Assert.That(entity.hasIsPlayerSessionDirty, Is.True, "guard: переход в Ready — dirty");
            entity.RemoveIsPlayerSessionDirty();

            // An acknowledgement after Ready changes nothing, does not dirty the session, and
            // TryAcknowledgePreview still returns true rather than reporting a rejection.
            await SendAckAsync(conn.Endpoint, GateId, 2);
            _processor.TickGateReadiness(T0 + 2500.0);
            Assert.That(EntryOf(entity, GateId)!.State, Is.EqualTo(GateReadinessState.Ready));
            Assert.That(entity.hasIsPlayerSessionDirty, Is.False,
                "повтор после Ready — no-op без dirty");
            Assert.That(_processor.GateReadinessForTest!.TryAcknowledgePreview(
                conn, GateId, 2, out _), Is.True,
                "повтор принимается как no-op, а не как отказ");
        }

        /// <summary>
        /// Миграция через ворота источника отвергается, пока прогрев не
        /// подтверждён; после Ready тот же пролёт мигрирует.
        /// </summary>
        [Test]
        public async Task MigrationBlockedWhileWarming_AllowedAfterReady()
        {
            RecreatePersonalStackRequiringAck();
            var endpoint = new IPEndPoint(IPAddress.Loopback, 53111);
            var conn = await AcceptAsync(endpoint);
            var entity = EntityIn(1, conn)!;
            var gateRot = _manager.GetWorld(1).LocationConfig.Sector.JumpPoints[0].Rotation_deg;
            Vector2 front = GateGeometry.FrontNormal(gateRot);

            // Warming starts at T0 on the front side. By T0 + 2400 the time condition is met but
            // there is no acknowledgement, so the entry is still Warming.
            entity.ReplaceTransform2D(GatePos + front * 50f, 0f);
            _processor.TickGateReadiness(T0);
            _processor.TickGateReadiness(T0 + 2400.0);
            Assert.That(EntryOf(entity, GateId)!.State, Is.EqualTo(GateReadinessState.Warming),
                "guard: срок вышел, подтверждения нет");

            // Same crossing as in AfterMigration_NewEntityIsCold: the ship moves backward through
            // the gate between two migration ticks. The Warming entry must block the migration.
            entity.ReplaceVelocity(front * -200f, 0f);
            _processor.TickSectorMigration(T0 + 2400.0);
            entity.ReplaceTransform2D(GatePos + front * -25f, 0f);
            _processor.TickSectorMigration(T0 + 2400.0);
            // The connection stays in sector 1 and still resolves to the same entity, so a blocked
            // crossing leaves the ship where it was.
            Assert.That(conn.SectorId, Is.EqualTo(1), "пролёт без подтверждения не мигрирует");
            Assert.That(EntityIn(1, conn), Is.SameAs(entity), "entity осталась в своей комнате");

            // The acknowledgement makes the entry Ready at +2500. The ship keeps its earlier
            // backward velocity, so repeating the front-then-behind migration ticks now moves the
            // connection to sector 2.
            await SendAckAsync(conn.Endpoint, GateId, 2);
            _processor.TickGateReadiness(T0 + 2500.0);
            Assert.That(_processor.GateReadinessForTest!.IsReady(entity, GateId), Is.True,
                "guard: Ready");
            entity.ReplaceTransform2D(GatePos + front * 50f, 0f);
            _processor.TickSectorMigration(T0 + 2500.0);
            entity.ReplaceTransform2D(GatePos + front * -25f, 0f);
            _processor.TickSectorMigration(T0 + 2500.0);
            Assert.That(conn.SectorId, Is.EqualTo(2), "после подтверждения пролёт мигрирует");
        }

        /// <summary>
        /// После миграции подтверждение относится к entity текущей комнаты
        /// соединения, а не к прежней.
        /// </summary>
        [Test]
        public async Task Acknowledge_AfterMigration_ResolvesEntityInCurrentRoom()
        {
            RecreatePersonalStackRequiringAck();
            var conn = await AcceptAsync(new IPEndPoint(IPAddress.Loopback, 53116));
            var sourceEntity = EntityIn(1, conn)!;
            var sourceWorld = _manager.GetWorld(1);
            var sourceGate = sourceWorld.LocationConfig.Sector.JumpPoints[0];
            Vector2 sourceFront = GateGeometry.FrontNormal(sourceGate.Rotation_deg);

            // Warms, acknowledges and reaches Ready at the source gate, so the crossing below
            // performs a real migration.
            sourceEntity.ReplaceTransform2D(sourceGate.Position + sourceFront * 50f, 0f);
            _processor.TickGateReadiness(T0);
            await SendAckAsync(conn.Endpoint, GateId, 2);
            _processor.TickGateReadiness(T0 + 2400.0);
            Assert.That(EntryOf(sourceEntity, GateId)!.State, Is.EqualTo(GateReadinessState.Ready),
                "guard: Ворота источника готовы к настоящей миграции");

            sourceEntity.ReplaceVelocity(sourceFront * -200f, 0f);
            _processor.TickSectorMigration(T0 + 2400.0);
            sourceEntity.ReplaceTransform2D(sourceGate.Position + sourceFront * -25f, 0f);
            _processor.TickSectorMigration(T0 + 2400.0);
            Assert.That(conn.SectorId, Is.EqualTo(2), "guard: соединение перешло в соседнюю комнату");
            // After migration the old world no longer resolves the connection's entity, so an
            // acknowledgement cannot land there.
            Assert.That(EntityIn(1, conn), Is.Null, "старая комната не должна резолвить новую entity");

            var migratedEntity = EntityIn(2, conn);
            Assert.That(migratedEntity, Is.Not.Null, "новая entity живёт в текущей комнате соединения");
            var destinationGate = _manager.GetWorld(2).LocationConfig.Sector.JumpPoints[0];
            // Places the new entity 50 m from gate 1 of sector 2, toward that sector's centre,
            // starting a new warming episode at T0 + 2500.
            migratedEntity!.ReplaceTransform2D(AtDistanceFromGate(destinationGate.Position, 50f), 0f);
            _processor.TickGateReadiness(T0 + 2500.0);
            Assert.That(EntryOf(migratedEntity, GateId)!.State, Is.EqualTo(GateReadinessState.Warming),
                "guard: в текущей комнате начался новый прогрев");

            // The destination here is sector 1, where sector 2's gate leads back. The
            // acknowledgement must be applied to the entity in the connection's current room.
            await SendAckAsync(conn.Endpoint, GateId, 1);
            // T0 + 4900 is exactly 2400 ms after the new episode started, so acknowledgement plus
            // time give Ready.
            _processor.TickGateReadiness(T0 + 4900.0);
            Assert.That(EntryOf(migratedEntity, GateId)!.PreviewAcknowledged, Is.True,
                "подтверждение принято записью текущей комнаты");
            Assert.That(EntryOf(migratedEntity, GateId)!.State, Is.EqualTo(GateReadinessState.Ready),
                "срок и подтверждение в текущей комнате открывают Ready");
        }

        /// <summary>
        /// При включённом требовании запись живёт в Warming сколь угодно долго,
        /// пока не придёт подтверждение.
        /// </summary>
        [Test]
        public async Task ReadinessSwitch_Enabled_RequiresAcknowledge()
        {
            RecreatePersonalStackRequiringAck();
            var (conn, entity) = await WarmUpAtGateAsync(53112);

            // Ticks every 500 ms from +2400 to +60000 ms and checks Warming at each step. The
            // entry is neither promoted nor dropped while the ship stays in range.
            for (var elapsed = 2400.0; elapsed <= 60000; elapsed += 500.0)
            {
                _processor.TickGateReadiness(T0 + elapsed);
                Assert.That(EntryOf(entity, GateId)!.State, Is.EqualTo(GateReadinessState.Warming),
                    $"t=+{elapsed} мс: Ready без подтверждения при включённом требовании");
            }

            // The acknowledgement after this long wait still finds the live entry, and the next
            // tick gives Ready.
            await SendAckAsync(conn.Endpoint, GateId, 2);
            _processor.TickGateReadiness(T0 + 60500.0);
            Assert.That(EntryOf(entity, GateId)!.State, Is.EqualTo(GateReadinessState.Ready),
                "запись жива: подтверждение открывает Ready");
        }

        /// <summary>
        /// Закрытие маршрута остужает идущий прогрев и отвергает подтверждение;
        /// после открытия прогрев начинается заново без прежнего подтверждения.
        /// </summary>
        [Test]
        public async Task RouteClosed_RejectsAcknowledge_AndCoolsLiveWarming()
        {
            RecreatePersonalStackRequiringAck();
            var (conn, entity) = await WarmUpAtGateAsync(53113);
            // The live component is kept so the test can close and reopen the route in place
            // between ticks.
            var gate = GateComponent(_manager.GetWorld(1), GateId);

            await SendAckAsync(conn.Endpoint, GateId, 2);
            Assert.That(EntryOf(entity, GateId)!.PreviewAcknowledged, Is.True,
                "guard: подтверждение принято");

            // Closing the route removes the entry on the next tick (age 100 ms, long before the
            // warmup ends), acknowledgement included. A direct acknowledgement then fails with
            // "route_closed".
            gate.IsActive = false;
            _processor.TickGateReadiness(T0 + 100.0);
            Assert.That(EntryOf(entity, GateId), Is.Null,
                "закрытый маршрут остужает запись до истечения минимума прогрева");
            Assert.That(_processor.GateReadinessForTest!.IsReady(entity, GateId), Is.False);
            Assert.That(_processor.GateReadinessForTest!.TryAcknowledgePreview(
                conn, GateId, 2, out var reason), Is.False,
                "подтверждение по закрытому маршруту не принимается");
            Assert.That(reason, Is.EqualTo("route_closed"));

            // Reopening starts a new episode at T0 + 200 without the old acknowledgement. Ticks to
            // +3600 exceed 2400 ms and still leave it Warming.
            gate.IsActive = true;
            _processor.TickGateReadiness(T0 + 200.0);
            var entry = EntryOf(entity, GateId);
            Assert.That(entry, Is.Not.Null, "после открытия маршрута прогрев стартует заново");
            Assert.That(entry!.State, Is.EqualTo(GateReadinessState.Warming));
            Assert.That(entry.PreviewAcknowledged, Is.False, "новый эпизод — без подтверждения");

            TickReadinessRange(T0 + 2600.0, T0 + 3600.0);
            Assert.That(EntryOf(entity, GateId)!.State, Is.EqualTo(GateReadinessState.Warming),
                "прежнее подтверждение не пережило закрытие маршрута — по сроку всё ещё Warming");
            Assert.That(_processor.GateReadinessForTest!.IsReady(entity, GateId), Is.False);
        }

        /// <summary>Подтверждение засчитывается только отправившему его игроку.</summary>
        [Test]
        public async Task TwoClients_AcknowledgeIsPerPlayer()
        {
            // Two acknowledging clients warm the same gate at the same time, each with its own
            // entry.
            RecreatePersonalStackRequiringAck();
            var (connA, a) = await WarmUpAtGateAsync(53114);
            var (_, b) = await WarmUpAtGateAsync(53115);
            Assert.That(EntryOf(b, GateId)!.State, Is.EqualTo(GateReadinessState.Warming),
                "guard: B греется");

            // Only A acknowledges. At 2400 ms A is Ready while B's entry stays unacknowledged and
            // Warming, and its migration gate stays closed.
            await SendAckAsync(connA.Endpoint, GateId, 2);
            _processor.TickGateReadiness(T0 + 2400.0);

            var sys = _processor.GateReadinessForTest!;
            Assert.That(EntryOf(a, GateId)!.State, Is.EqualTo(GateReadinessState.Ready),
                "A подтвердил — Ready");
            Assert.That(sys.IsReady(a, GateId), Is.True);
            Assert.That(EntryOf(b, GateId)!.PreviewAcknowledged, Is.False,
                "подтверждение A не засчитано B — признак живёт в записи игрока");
            Assert.That(EntryOf(b, GateId)!.State, Is.EqualTo(GateReadinessState.Warming),
                "B без подтверждения по сроку остаётся Warming");
            Assert.That(sys.IsReady(b, GateId), Is.False, "миграционный гейт B закрыт");
        }

        /// <summary>Личный профиль: Ready не раньше 2.4 с от старта прогрева.</summary>
        [Test]
        public async Task PersonalProfile_ReadyNotBefore2400MsFromWarmupStart()
        {
            // Personal profile with the default switch, connecting as the legacy client, so only
            // the 2400 ms personal threshold applies.
            RecreateStack(GalaxyTestFixtures.TwinSectorConfigs(), gatesAllOpen: false,
                isPersonalProfile: true);
            var (_, entity) = await WarmUpAtGateAsync(53117);
            var sys = _processor.GateReadinessForTest!;

            // At the shared threshold the personal entry is still Warming, which shows the
            // personal threshold is longer.
            _processor.TickGateReadiness(T0 + GateReadinessSystem.WarmupDurationMs);
            Assert.That(EntryOf(entity, GateId)!.State, Is.EqualTo(GateReadinessState.Warming),
                "Personal: прежних 2.0 с уже мало — ещё Warming");
            _processor.TickGateReadiness(T0 + 2399.0);
            Assert.That(EntryOf(entity, GateId)!.State, Is.EqualTo(GateReadinessState.Warming),
                "Personal: за 1 мс до 2.4 с — ещё Warming");
            Assert.That(sys.IsReady(entity, GateId), Is.False, "до срока проход закрыт");
            // Age exactly 2400 ms gives Ready, and the wire reads 2.
            _processor.TickGateReadiness(T0 + 2400.0);
            Assert.That(EntryOf(entity, GateId)!.State, Is.EqualTo(GateReadinessState.Ready),
                "Personal: ровно 2.4 с — Ready");
            Assert.That(sys.IsReady(entity, GateId), Is.True);
            Assert.That(WireStateOf(entity, GateId), Is.EqualTo(2u));
        }

        /// <summary>Общий профиль: Ready ровно через 2.0 с от старта прогрева.</summary>
        [Test]
        public async Task SharedProfile_ReadyExactlyAt2000MsFromWarmupStart()
        {
            // Default Setup stack: shared profile with the legacy client, so Ready follows the
            // timer alone at WarmupDurationMs.
            var (_, entity) = await WarmUpAtGateAsync(53118);
            var sys = _processor.GateReadinessForTest!;

            _processor.TickGateReadiness(T0 + GateReadinessSystem.WarmupDurationMs - 1.0);
            Assert.That(EntryOf(entity, GateId)!.State, Is.EqualTo(GateReadinessState.Warming),
                "Shared Online: за 1 мс до 2.0 с — ещё Warming");
            _processor.TickGateReadiness(T0 + GateReadinessSystem.WarmupDurationMs);
            Assert.That(EntryOf(entity, GateId)!.State, Is.EqualTo(GateReadinessState.Ready),
                "Shared Online: срок прогрева не изменился — 2.0 с");
            Assert.That(sys.IsReady(entity, GateId), Is.True);
        }

        /// <summary>Радиус прогрева одинаков в личном и общем профиле.</summary>
        [Test]
        public async Task WarmupRange_IsSameInPersonalAndShared()
        {
            // The range is measured on the shared stack before it is replaced, then compared with
            // the personal stack's range and used to start warming there.
            var sharedWorld = _manager.GetWorld(1);
            var sharedRange = GateReadinessSystem.WarmupRange_m(GateComponent(sharedWorld, GateId), sharedWorld);

            RecreateStack(GalaxyTestFixtures.TwinSectorConfigs(), gatesAllOpen: false,
                isPersonalProfile: true);
            var personalWorld = _manager.GetWorld(1);
            var conn = await AcceptAsync(new IPEndPoint(IPAddress.Loopback, 53119));
            var entity = EntityIn(1, conn)!;
            // One metre inside the shared range must start warming in the personal profile too,
            // because the radius does not depend on the longer personal warmup.
            entity.ReplaceTransform2D(AtDistanceFromGate(GatePos, sharedRange - 1f), 0f);
            _processor.TickGateReadiness(T0);

            Assert.That(GateReadinessSystem.WarmupRange_m(GateComponent(personalWorld, GateId), personalWorld),
                Is.EqualTo(sharedRange), "радиус считается от прежних 2.0 с плюс запас");
            Assert.That(EntryOf(entity, GateId)?.State, Is.EqualTo(GateReadinessState.Warming),
                "Personal: прогрев стартует на прежней дистанции");
        }

        /// <summary>
        /// Warmup durations of zero, negative, NaN and positive infinity must each be rejected by
        /// the constructor.
        /// </summary>
        [TestCase(0.0)]
        [TestCase(-1.0)]
        [TestCase(double.NaN)]
        [TestCase(double.PositiveInfinity)]
        public void Constructor_RejectsInvalidWarmupDuration(double warmupDurationMs)
        {
            Assert.Throws<ArgumentOutOfRangeException>(() =>
            {
                // The constructor is built from the current stack's manager, connection manager
                // and the processor's Gate, with a no-op callback, so only the duration argument
                // can cause the throw.
                _ = new GateReadinessSystem(
                    Microsoft.Extensions.Logging.Abstractions.NullLogger<GateReadinessSystem>.Instance,
                    _manager,
                    _cm,
                    false,
                    _processor.Gate,
                    (_, _) => { },
                    warmupDurationMs,
                    null);
            });
        }
    }
}
