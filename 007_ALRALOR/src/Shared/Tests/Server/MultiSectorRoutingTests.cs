/*
 * Checks how the server routes each client to its own sector world. Every test builds a two-sector
 * world manager, a message processor and a network loop over a loopback UDP server. It feeds
 * serialized client messages through ProcessMessage and then UpdateAsync, and checks which sector
 * world received the entity, input, dock request, contract or disconnect. AcceptInSector2Async
 * moves a connection into sector 2. Because both sector worlds are built alike, that connection
 * gets the same EntityId as a sector 1 client, so each assertion can tell the worlds apart.
 * Snapshot and config traffic is captured through hooks, and Setup and TearDown give every test
 * fresh state.
 */
using Google.Protobuf;
using Microsoft.Extensions.Logging.Abstractions;
using NUnit.Framework;
using ALRALOR.Server;
using ALRALOR.Server.Network;
using ALRALOR.Shared;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.ECS.Systems;
using ALRALOR.Shared.Network;
using ALRALOR.Shared.Proto;
using ALRALOR.Shared.Tests.Helpers;
using System.Net;

namespace ALRALOR.Shared.Tests.Server;

/// <summary>
/// Серверная маршрутизация по секторам (ADR-0008 / ADR-0009):
/// вход/резолв EntityId идут через ConnectionControlContext.SectorId, спавн — в StartSectorId
/// (Q4), входящие запросы приземляются в мир сектора соединения, снапшот-поток изолирован
/// по комнатам (ADR-0009 Q2), отключение чистит entity в своём мире.
/// Все тесты идут через <c>_processor.UpdateAsync()</c> — путь обработки сообщений под
/// <c>_worldLock</c>.
/// </summary>
[TestFixture]
public class MultiSectorRoutingTests
{
    /// <summary>
    /// Fixed clock value shared by the location context, the contract availability window and
    /// DispatchContractRequests, so the accept path sees one consistent time.
    /// </summary>
    private const double NowMs = 1000.0;

    /// <summary>
    /// These fields are rebuilt in Setup before every test, so no connection, entity or queue
    /// carries over between tests; the null! initializers rely on that ordering.
    /// </summary>
    private UdpServer _udp = null!;
    private ConnectionManager _cm = null!;
    private GameWorldManager _manager = null!;
    private MessageProcessor _processor = null!;
    private NetworkGameLoop _loop = null!;

    [SetUp]
    public void Setup()
    {
        // Порт 0 + Loopback: сокет ни разу не открывается — только для обеспечения внутренней
        // outbound-очереди и отправки в неё при проверке snapshot-filter через hook.
        _udp = new UdpServer(0, NullLogger<UdpServer>.Instance, IPAddress.Loopback);
        _cm = new ConnectionManager(NullLogger<ConnectionManager>.Instance);
        // The manager is built from the twin-sector fixtures with a 1/30 s step, no collisions and
        // no disabled sectors. The tests expect sectors 1 and 2 to exist and expect a new pilot to
        // land in world 1 as StartSectorId.
        _manager = new GameWorldManager(
            GalaxyTestFixtures.TwinManifest(),
            GalaxyTestFixtures.TwinSectorConfigs(),
            1f / 30f,
            enableCollisions: false,
            includeDisabledSectors: false);
        // The processor receives both the start world and the manager. Per-sector resolution of
        // entities, docking and contracts in these tests goes through the manager; the
        // single-world path is covered separately by LegacyMode_NoManager_SingleWorldResolution.
        _processor = new MessageProcessor(
            NullLogger<MessageProcessor>.Instance,
            _cm,
            _manager.StartWorld,
            _udp,
            allowRestart: false,
            inboundQueueCapacity: 4096,
            worldManager: _manager,
            gatesAllOpen: false);
        // The loop shares the same UDP server, connection manager, processor and world manager, so
        // snapshot flushing sees exactly the connections the processor accepted.
        _loop = new NetworkGameLoop(
            NullLogger<NetworkGameLoop>.Instance,
            _manager.StartWorld,
            _udp,
            _cm,
            _processor,
            sendRate: 30f,
            physicsRate: 30f,
            manager: _manager);
    }

    [TearDown]
    public void TearDown()
    {
        // The UDP server is disposed first, then the manager tears down its sector worlds so
        // entities do not leak into the next test.
        _udp.Dispose();
        _manager.TearDown();
    }

    /// <summary>
    /// Builds a fresh handshake message on every call; the same payload serves both the first
    /// accept and the recreate request in AcceptInSector2Async.
    /// </summary>
    private static ClientMessageProto ConnReq() => new()
    {
        ConnectionRequest = new ConnectionRequestProto
        {
            PlayerName = "TestPilot",
            Version = "0.19.0",
            ProtocolVersion = 31,
            TransportType = "websocket",
        },
    };

    /// <summary>Принимает рукопожатие для нового endpoint'а через обработчик входящих сообщений.</summary>
    private async Task<ClientConnection> AcceptAsync(IPEndPoint endpoint)
    {
        // The handshake takes effect only after UpdateAsync runs the processing path, so the
        // connection is looked up after both calls.
        await _processor.ProcessMessage(ConnReq().ToByteArray(), endpoint);
        await _processor.UpdateAsync();
        var conn = _cm.GetClient(endpoint);
        Assert.That(conn, Is.Not.Null, "handshake должен принять соединение");
        Assert.That(conn!.IsAccepted, Is.True);
        Assert.That(conn.EntityId, Is.Not.Null);
        return conn;
    }

    /// <summary>
    /// Доводит соединение до "на объекте сектора 2, ФТУ закрыт": уничтожает entity стартового
    /// спавна, переносит SectorId (материализовавшееся состояние после фактического входа в
    /// старт-зону сектора 2), повторяет ConnectionRequest так же, как клиент
    /// (PlayerSession.cs), — идемпотентный recreate-путь спавнит entity в уже известном
    /// SectorId и переносит телеметрию ФТУ.
    /// </summary>
    private async Task<ClientConnection> AcceptInSector2Async(IPEndPoint endpoint)
    {
        var conn = await AcceptAsync(endpoint);
        // The wire EntityId is one above the world index (EntityId 1 maps to GetEntityById(0)).
        // Destroying the start-sector entity and clearing EntityId makes the next request take the
        // recreate path instead of finding an existing entity.
        _manager.GetWorld(1).GetEntityById((int)conn.EntityId!.Value - 1)!.Destroy();
        conn.EntityId = null;
        // Both the connection and its ControlContext get sector 2, since routing reads
        // ControlContext.SectorId; setting only one would leave the two out of step.
        conn.SectorId = 2;
        conn.ControlContext.SectorId = 2;
        // The repeated request from the same endpoint spawns the new entity in the sector already
        // stored on the connection, not in StartSectorId.
        await _processor.ProcessMessage(ConnReq().ToByteArray(), endpoint);
        await _processor.UpdateAsync();
        Assert.That(conn.EntityId, Is.Not.Null, "recreate-путь должен пересоздать entity");
        return conn;
    }

    /// <summary>
    /// Returns null when the connection has no EntityId; otherwise it applies the same minus-one
    /// index mapping in the named sector's world, which returns null when that world has no entity
    /// there.
    /// </summary>
    private GameEntity? EntityIn(int sectorId, ClientConnection conn)
    {
        if (!conn.EntityId.HasValue)
        {
            return null;
        }
        return _manager.GetWorld(sectorId).GetEntityById((int)conn.EntityId.Value - 1);
    }

    [Test]
    public async Task NewPilot_SpawnsInStartSector()
    {
        var conn = await AcceptAsync(new IPEndPoint(IPAddress.Loopback, 51001));
        // A new pilot's entity must exist in world 1 only and carry player ownership.
        Assert.That(conn.SectorId, Is.EqualTo(_manager.StartSectorId),
            "SectorId нового пилота = StartSectorId манифеста");
        var entity = EntityIn(1, conn);
        Assert.That(entity, Is.Not.Null, "entity живёт в стартовой комнате");
        Assert.That(entity!.hasPlayerOwned, Is.True);
        Assert.That(EntityIn(2, conn), Is.Null, "в комнате 2 entity нет");
    }

    [Test]
    public async Task Reconnect_SameEndpoint_GraceRecreate_SameSector()
    {
        // After the relocation and recreate, the entity must exist only in world 2, showing the
        // stored sector survives a repeated request from the same endpoint.
        var conn = await AcceptInSector2Async(new IPEndPoint(IPAddress.Loopback, 51002));
        Assert.That(conn.SectorId, Is.EqualTo(2), "SectorId переживает grace-период (same endpoint)");
        Assert.That(EntityIn(2, conn), Is.Not.Null, "entity пересоздана в комнате СВОЕГО сектора");
        Assert.That(EntityIn(1, conn), Is.Null, "в комнате 1 entity не воскресла");
    }

    /// <summary>
    /// Граница Phase 3-B (см. KNOWN NON-BEHAVIORS в subphase3b-progress.md, DoD "НЕ включает"):
    /// при смене endpoint по grace server-side identity НЕ привязывается к conn — ConnectionManager
    /// грейс не хранит; сервер отвечает валидным full-state через ConnectionAccepted (Q5 из плана).
    /// Сохранить сектор "для нового endpoint" можно только при приёме SectorId с identity-сигналом
    /// (PlayerProfile.Id над TCP — отложено).
    /// </summary>
    [Test]
    public async Task Reconnect_NewEndpoint_IsNewConnection_SpawnsInStartSector()
    {
        // The old connection stays registered in sector 2 while a second endpoint performs its own
        // handshake.
        var epOld = new IPEndPoint(IPAddress.Loopback, 51014);
        var connOld = await AcceptInSector2Async(epOld);
        Assert.That(connOld.SectorId, Is.EqualTo(2), "guard: клиент установлен в секторе 2");

        var epNew = new IPEndPoint(IPAddress.Loopback, 51015);
        var connNew = await AcceptAsync(epNew);

        // A different ClientId shows the new endpoint was not matched to the old connection, so it
        // falls back to the start sector.
        Assert.That(connNew.ClientId, Is.Not.EqualTo(connOld.ClientId),
            "новый endpoint = новое соединение, не восстановление старого");
        Assert.That(connNew.SectorId, Is.EqualTo(_manager.StartSectorId),
            "граница 3a: без identity-привязки новый клиент спавнится в StartSectorId");
        Assert.That(EntityIn(1, connNew), Is.Not.Null, "entity нового клиента — в стартовой комнате");
        Assert.That(EntityIn(2, connOld), Is.Not.Null, "старое соединение (grace) со своей entity в секторе 2 не затронуто");
    }

    [Test]
    public async Task PlayerInput_RoutedToOwnWorld_UnderEntityIdCollision()
    {
        // A stays in sector 1 and B moves to sector 2. Because the worlds are symmetric, both
        // receive the same EntityId; without that collision the test could not prove routing by
        // sector.
        var connA = await AcceptAsync(new IPEndPoint(IPAddress.Loopback, 51003));
        var connB = await AcceptInSector2Async(new IPEndPoint(IPAddress.Loopback, 51004));
        Assert.That(connB.EntityId, Is.EqualTo(connA.EntityId),
            "guard сценария: миры симметричны — EntityId обязаны коллидировать");

        // Ввод B — полный снимок управления (как у прошедшего pre-validate клиента).
        var inputMsg = new ClientMessageProto
        {
            PlayerInput = new PlayerInputProto { ClientId = connB.ClientId },
            ControlContext = _cm.GetClient(new IPEndPoint(IPAddress.Loopback, 51004))?.ControlContext?.Clone(),
        };
        // One input frame with sequence 7 and thrust 0.8, sent under a clone of B's control
        // context so the message carries sector 2.
        inputMsg.PlayerInput.Inputs.Add(new InputFrameProto
        {
            SequenceNumber = 7,
            ControlState = new ControlStateProto { Thrust = 0.8f },
        });
        await _processor.ProcessMessage(inputMsg.ToByteArray(), new IPEndPoint(IPAddress.Loopback, 51004));
        await _processor.UpdateAsync();

        // Thrust 0.8 must land on B's entity in world 2, while A's entity at the same index in
        // world 1 stays at 0, with a tolerance of 1e-6.
        Assert.That(EntityIn(2, connB)!.controlState.Thrust, Is.EqualTo(0.8f).Within(1e-6f),
            "ввод B применён к entity комнаты 2");
        Assert.That(EntityIn(1, connA)!.controlState.Thrust, Is.EqualTo(0f).Within(1e-6f),
            "entity A (тот же EntityId, комната 1) не тронута");
    }

    [Test]
    public async Task DockRequest_EnqueuedInOwnWorldDockingQueue()
    {
        var connB = await AcceptInSector2Async(new IPEndPoint(IPAddress.Loopback, 51005));

        // Dock request for station 1 under B's sector 2 context.
        var dockMsg = new ClientMessageProto
        {
            ControlContext = _cm.GetClient(new IPEndPoint(IPAddress.Loopback, 51005))?.ControlContext?.Clone(),
            DockRequest = new DockRequestProto { StationId = 1 },
        };
        await _processor.ProcessMessage(dockMsg.ToByteArray(), new IPEndPoint(IPAddress.Loopback, 51005));
        await _processor.UpdateAsync();

        // SystemsForSector returns each sector's system bundle; B's request must appear once in
        // sector 2's docking queue and not at all in sector 1's.
        Assert.That(_processor.SystemsForSector(2).Docking.PerClientQueueCount(connB.ClientId), Is.EqualTo(1),
            "запрос в очереди докинг-FSM комнаты 2");
        Assert.That(_processor.SystemsForSector(1).Docking.PerClientQueueCount(connB.ClientId), Is.EqualTo(0),
            "очередь комнаты 1 (стартовый бандл) пуста");
    }

    [Test]
    public async Task AcceptContract_AppliedInOwnWorld_NotVisibleToOtherWorld()
    {
        // A's start-sector spawn carries a fixture contract with one unit of cargo in its bay; the
        // test checks this before clearing it.
        var connA = await AcceptAsync(new IPEndPoint(IPAddress.Loopback, 51006));
        var connB = await AcceptInSector2Async(new IPEndPoint(IPAddress.Loopback, 51007));
        Assert.That(connB.EntityId, Is.EqualTo(connA.EntityId), "guard: коллизия EntityId");

        var entityA = EntityIn(1, connA)!;
        Assert.That(entityA.activeContract.CargoTypeId, Is.EqualTo("black_box"));
        Assert.That(entityA.cargoHold.Bay.Contents["black_box"], Is.EqualTo(1f));

        // Очистка контрактного контекста entity A до accept по тому же contractId в комнате 2 —
        // иначе AcceptContractSystem отклонил бы accept как "слот занят" и черный-бокс-фикстура
        // остаётся в A, сравнение мира B перестаёт быть дискриминирующим.
        entityA.RemoveActiveContract();
        entityA.cargoHold.Bay.Contents.Clear();
        entityA.ownedFleet.State.Ship(entityA.ownedFleet.State.ActiveShipInstanceId).Cargo.Clear();
        entityA.RemoveComponent(32);
        CargoMassSystem.Refresh(entityA);
        Assert.That(entityA.hasActiveContract, Is.False);
        Assert.That(entityA.cargoHold.Bay.Contents, Is.Empty);

        // Каркас accept в комнате 2: контракт в аддресованной stationCache и помещен в
        // кэш активной станции entity B — тот же приём, что в SingleSectorRoutingTests.
        var entityB = EntityIn(2, connB)!;
        // B is docked at station 1, and contract 42 is offered at address (2, 1) with destination
        // (2, 2) and deadline 901.0. This makes the accept request valid only in sector 2.
        entityB.ReplaceLocationContext(LocationState.Docked, stationId: 1, NowMs);
        var stationB = new StationAddress(2, 1);
        entityB.AddAvailableContracts(stationB, new List<ContractCard>
        {
            PlayerSessionTestFixture.MakeFtueStarterCard(
                contractId: 42u,
                origin: stationB,
                destination: new StationAddress(2, 2),
                deadlineGameTimeS: 901.0),
        }, NowMs, NowMs);

        var acceptMsg = new ClientMessageProto
        {
            ControlContext = _cm.GetClient(new IPEndPoint(IPAddress.Loopback, 51007))?.ControlContext?.Clone(),
            AcceptContract = new AcceptContractRequestProto { ContractId = 42, StationId = 1 },
        };
        // The accept is queued and processed by UpdateAsync, then DispatchContractRequests(NowMs)
        // runs the contract request handling; the assertions depend on both steps having run.
        await _processor.ProcessMessage(acceptMsg.ToByteArray(), new IPEndPoint(IPAddress.Loopback, 51007));
        await _processor.UpdateAsync();
        _processor.DispatchContractRequests(NowMs);

        Assert.That(entityB.hasActiveContract, Is.True, "Accept обработан системами комнаты 2 на entity B");
        Assert.That(entityB.activeContract.ContractId, Is.EqualTo(42));
        // A shares B's EntityId, so a contract on A would mean the accept was resolved in the
        // wrong world.
        Assert.That(EntityIn(1, connA)!.hasActiveContract, Is.False,
            "entity A (тот же EntityId, комната 1) контракт не получила");
    }

    [Test]
    public async Task SnapshotStreams_TwoSectors_ZeroMutualEntities()
    {
        var epA = new IPEndPoint(IPAddress.Loopback, 51008);
        var epB = new IPEndPoint(IPAddress.Loopback, 51009);
        var epC = new IPEndPoint(IPAddress.Loopback, 51010);

        var contextConfigs = new Dictionary<IPEndPoint, List<SectorConfigProto>>();
        // The tap parses every outbound message and records only those carrying
        // ContextConfig.SectorConfig, keyed by endpoint; all other messages are ignored.
        _udp.OutboundTap = (bytes, endpoint) =>
        {
            var parsed = ServerMessageProto.Parser.ParseFrom(bytes);
            if (parsed.ContextConfig?.SectorConfig != null)
            {
                if (!contextConfigs.TryGetValue(endpoint, out var list))
                {
                    list = new List<SectorConfigProto>();
                    contextConfigs[endpoint] = list;
                }
                list.Add(parsed.ContextConfig.SectorConfig);
            }
        };

        // A and C stay in sector 1 and B moves to sector 2. The tap is installed before the
        // handshakes so configs sent from then on are captured.
        var connA = await AcceptAsync(epA);
        var connB = await AcceptInSector2Async(epB);
        var connC = await AcceptAsync(epC);

        // Захват снапшотов через hook вместо udp.Recv() — последнее требует прослушивания сокета
        // (port=0 нужен для покрытия _remote/outbound-очереди через OutboundTap). hook записывает
        // SendSnapshotAsync-серии перед сокетом — точно те же данные, что ушли бы реальному клиенту.
        var streams = new Dictionary<IPEndPoint, List<WorldSnapshotProto>>();
        // The hook parses each snapshot send and appends its WorldSnapshot per endpoint. It
        // returns a completed task because nothing is sent on a socket here.
        _loop.SnapshotSendHookForTest = (bytes, endpoint) =>
        {
            var parsed = ServerMessageProto.Parser.ParseFrom(bytes);
            if (!streams.TryGetValue(endpoint, out var list))
            {
                list = new List<WorldSnapshotProto>();
                streams[endpoint] = list;
            }
            list.Add(parsed.WorldSnapshot);
            return Task.CompletedTask;
        };

        // One filtered flush; each endpoint's first captured snapshot is compared below.
        await _loop.FlushFilteredSnapshotsForTest();
        Assert.That(streams.ContainsKey(epA) && streams.ContainsKey(epB) && streams.ContainsKey(epC),
            Is.True, "все три клиента получили снапшоты");

        var snapA = streams[epA][0];
        var snapB = streams[epB][0];

        // Конфиг сектора — в contextConfigs по каждому endpoint (отфильтрован и per-client дедуплицирован).
        // A и C должны получить SectorConfig(комната 1), B — SectorConfig(комната 2).
        var aConfig = contextConfigs[epA];
        // [^1] takes the last config recorded for the endpoint, since the list can hold more than
        // one.
        Assert.That(aConfig[^1].SectorId, Is.EqualTo(1), "A получает конфиг сектора 1");
        var bConfig = contextConfigs[epB];
        Assert.That(bConfig[^1].SectorId, Is.EqualTo(2), "B получает конфиг сектора 2");
        // N.B.: WorldSnapshotSerializer.SerializeFor НЕ заполняет SectorConfig в конверте —
        // конфиг доставляется только через ContextConfig-снимок (выше).
        Assert.That(snapA.SectorConfig, Is.Null);
        Assert.That(snapB.SectorConfig, Is.Null);

        // Мутуальная изоляция entity-множеств: A и C — комната 1 (общее множество),
        // B — комната 2 (отдельное множество, без пересечения с A/C).
        var idsA = new HashSet<uint>();
        // The EntityId sets of A's and B's snapshots are collected for the overlap checks.
        foreach (var e in snapA.Entities)
        {
            idsA.Add(e.EntityId);
        }
        var idsB = new HashSet<uint>();
        foreach (var e in snapB.Entities)
        {
            idsB.Add(e.EntityId);
        }

        Assert.That(idsA, Does.Contain(connA.EntityId!.Value), "A видит свой корабль");
        Assert.That(idsA, Does.Contain(connC.EntityId!.Value), "A видит соседа C по комнате 1");
        Assert.That(idsB, Does.Contain(connB.EntityId!.Value), "B видит свой корабль");
        // C's id is the discriminating check: A and B share an EntityId, so finding that id in B's
        // stream would not reveal a leak.
        Assert.That(idsB, Does.Not.Contain(connC.EntityId!.Value), "утечка между комнатами: entity C из комнаты 1 не должна попасть в поток B");
        // Room 1 holds two player ships (A and C) and room 2 holds one (B), with otherwise
        // symmetric worlds. If A's snapshot lists 10 entities, B's must list 9.
        Assert.That(idsB.Count, Is.EqualTo(idsA.Count - 1), "комната 2 несёт на один корабль меньше — чужие entity не подмешаны");
    }

    [Test]
    public async Task Disconnect_DestroysEntityInOwnWorldOnly()
    {
        var epB = new IPEndPoint(IPAddress.Loopback, 51012);
        var connA = await AcceptAsync(new IPEndPoint(IPAddress.Loopback, 51011));
        var connB = await AcceptInSector2Async(epB);
        Assert.That(connB.EntityId, Is.EqualTo(connA.EntityId), "guard: коллизия EntityId");

        // The queued disconnect is applied only when UpdateAsync runs.
        _udp.EnqueueDisconnect(epB);
        await _processor.UpdateAsync();

        Assert.That(_cm.GetClient(epB), Is.Null, "соединение B снято");
        // The ids collide, so A's EntityId also locates B's slot: it must be empty in world 2 and
        // still occupied in world 1.
        Assert.That(_manager.GetWorld(2).GetEntityById((int)connA.EntityId!.Value - 1), Is.Null,
            "entity B уничтожена в комнате 2");
        Assert.That(EntityIn(1, connA), Is.Not.Null, "entity A (тот же EntityId, комната 1) жива");
    }

    [Test]
    public async Task LegacyMode_NoManager_SingleWorldResolution()
    {
        // Legacy setup: the processor gets one GameWorld and no manager. The local UDP server is
        // disposed by using, and the world is torn down in finally even if an assertion fails.
        using var udp = new UdpServer(0, NullLogger<UdpServer>.Instance, IPAddress.Loopback);
        var cm = new ConnectionManager(NullLogger<ConnectionManager>.Instance);
        var world = new GameWorld(5000f, 1f / 60f, enableCollisions: true);
        var processor = new MessageProcessor(
            NullLogger<MessageProcessor>.Instance,
            cm,
            world,
            udp,
            allowRestart: false,
            inboundQueueCapacity: 4096,
            fleetSwitchEnabled: false);  // legacy single-world path, без фильтра интерсекции
        try
        {
            var ep = new IPEndPoint(IPAddress.Loopback, 51013);
            await processor.ProcessMessage(ConnReq().ToByteArray(), ep);
            await processor.UpdateAsync();

            var conn = cm.GetClient(ep)!;
            Assert.That(conn.IsAccepted, Is.True);
            // Without a sector manager, SectorId keeps its default of 0.
            Assert.That(conn.SectorId, Is.EqualTo(0), "legacy-мир без sector-секции: SectorId остаётся 0");

            // The entity resolves through the same minus-one mapping from the single world.
            Assert.That(world.GetEntityById((int)conn.EntityId!.Value - 1), Is.Not.Null,
                "entity резолвится из единственного мира");
        }
        finally
        {
            world.TearDown();
        }
    }
}
