namespace ALRALOR.Shared.Tests.Server;

using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Google.Protobuf;
using Microsoft.Extensions.Logging.Abstractions;
using NUnit.Framework;
using ALRALOR.Server.Network;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.ECS.Serialization;
using ALRALOR.Shared.ECS.Systems;
using ALRALOR.Shared.Network;
using ALRALOR.Shared.Network.Transport;
using ALRALOR.Shared.Paint;
using ALRALOR.Shared.Personal;
using WireClientMessage = ALRALOR.Shared.Proto.ClientMessageProto;

/// <summary>
/// PR-5b iter 2 — MessageProcessor wiring tests для PlayerSession emission iteration.
/// Включает structural type-shape validation cadence/gate properties + integration
/// test что OnConnectionAccepted initial fan-out (PR-5a) корректно маркирует
/// player entity, и последующий PlayerSessionOutbox capture + cadence emission
/// приводят к emission через production wiring path (`Cadence.EmitForPlayer`
/// + `EntityLifecycle.BroadcastPresence` через `GameWorld.RegisterPlayerSessionEmitter`).
///
/// Per iter-12 Amendment-6 + ревью AC-5-19: `InMemoryTransportFactory` УДАЛЁН из
/// production. Поэтому reliable/broadcast сообщения теперь требуют транспортного
/// соединения через `TransportListener` (PR-2.5) — для unit-тестов используем
/// production `UdpServer` (не стартует `UdpClient`, но ctor-валиден).
/// </summary>
[TestFixture]
public class MessageProcessor_PlayerSessionEmissionWiringTests
{
    private UdpServer _udpServer = null!;
    private ConnectionManager _connectionManager = null!;
    private GameWorld _gameWorld = null!;
    private MessageProcessor _processor = null!;

    [SetUp]
    public void Setup()
    {
        // UdpServer: ctor не блокирует (registered'ит в listener pool). Не вызываем
        // StartReceiving() — это не нужно для unit-теста.
        this._udpServer = new UdpServer(port: 0, logger: NullLogger<UdpServer>.Instance, IPAddress.Loopback);

        this._connectionManager = new ConnectionManager(NullLogger<ConnectionManager>.Instance);
        // A very long challenge duration keeps the challenge from expiring during a test run.
        this._gameWorld = new GameWorld(speedOfLight_mps: 5000.0f);
        this._processor = new MessageProcessor(
            NullLogger<MessageProcessor>.Instance,
            this._connectionManager,
            this._gameWorld,
            this._udpServer);
    }

    [TearDown]
    public void TearDown()
    {
        // The server is disposed before the world is torn down, mirroring setup order in reverse.
        this._udpServer.Dispose();
        this._gameWorld.TearDown();
    }

    /// <summary>
    /// Structural test: `MessageProcessor` exposes public Cadence/Gate properties
    /// для production wiring path. Verifies AC-5-36/AC-5-39 production wiring
    /// (regression protection от удаления properties).
    /// </summary>
    [Test]
    public void MessageProcessor_Constructor_ExposesCadenceAndGateProperties()
    {
        Assert.That(this._processor.Cadence, Is.Not.Null,
            "PR-5b iter 2 wiring: MessageProcessor.Cadence должен быть instantiated в ctor");
        Assert.That(this._processor.Gate, Is.Not.Null,
            "PR-5b iter 2 wiring: MessageProcessor.Gate должен быть instantiated в ctor");
    }

    /// <summary>
    /// Integration test: после успешного handshake OnConnectionAccepted initial
    /// sync fan-out пометил player entity `IsPlayerSessionDirtyComponent` чтобы
    /// cadence system эмитил первый snapshot на ближайшем tick.
    /// </summary>
    [Test]
    public async Task MessageProcessor_OnConnectionAccepted_InitialPlayerSessionSnapshotEmitted()
    {
        // Each test uses a distinct port so endpoints, which key the client connections, never
        // overlap between tests.
        var endpoint = new IPEndPoint(IPAddress.Parse("127.0.0.1"), 13001);

        // Skip через ConnectionRequest → ConnectionAccepted + relatedConnection registered.
        var connectionRequest = new ALRALOR.Shared.Proto.ConnectionRequestProto
        {
            PlayerName = "TestPilot",
            Version = "0.14.0",
            ProtocolVersion = ProtocolVersion.Current,
            TransportType = ALRALOR.Shared.Network.Transport.Transports.WebSocket
        };
        var clientMessage = new ALRALOR.Shared.Proto.ClientMessageProto { ConnectionRequest = connectionRequest };

        byte[] bytes = clientMessage.ToByteArray();
        await this._processor.ProcessMessage(bytes, endpoint);
        // ConnectionManager queues UDP responses — flush через UpdateAsync.
        await this._processor.UpdateAsync();

        // Find the created ClientConnection + GameEntity.
        ClientConnection? connection = this._connectionManager.GetClient(endpoint);
        Assert.That(connection, Is.Not.Null);
        Assert.That(connection!.EntityId, Is.Not.Null);

        // EntityId is nullable; the assertion above guarantees a value, so Value cannot throw
        // here.
        int? entityId = (int?)connection.EntityId!.Value;
        // EntityId on the connection is one higher than the index GetEntityById expects, so every
        // lookup in this fixture subtracts 1; dropping it fetches a different entity or null.
        GameEntity? entity = this._gameWorld.GetEntityById(entityId.Value - 1);
        Assert.That(entity, Is.Not.Null);

        // Все player entities в SandboxMvp0Tag-only mode имеют dirty pre-emission.
        Assert.That(entity!.hasIsPlayerSessionDirty, Is.True,
            "Pre-condition: SessionLifecycle initial fan-out marked entity dirty");
        Assert.That(entity.hasPlayerOwned, Is.True,
            "Pre-condition: player entity has PlayerOwned (required by cadence dispatch)");
        Assert.That(entity.playerOwned.PlayerId, Is.EqualTo((int)connection.ClientId),
            "Pre-condition: PlayerOwned.PlayerId matches ClientConnection.ClientId");

        // Verify Cadence.EmitForPlayer direct call (production path через dirty marker GameEntity).
        // Per ревью AC-5-19: явный capture была — entity становится dirty через SessionLifecycle;
        // MessageProcessor (через OnConnectionAccepted initial sync) уже вызвал capture.
        // Здесь явный EmitForPlayer — async broadcast через UdpServer.ClientsAny() = false
        // на пустом clientPool, emission accepted.
        bool emitted = this._processor.Cadence.EmitForPlayer(entity, serverNowMs: 1_000_000d);
        // The dirty marker set during the handshake is what makes this first call emit even though
        // no earlier emission exists for the entity.
        Assert.That(emitted, Is.True,
            "AC-5-36 production wiring: первый tick после handshake должен эмитить snapshot");

        // Dirty tag should be removed после emission.
        Assert.That(entity.hasIsPlayerSessionDirty, Is.False,
            "AC-5-36: dirty tag должен быть удалён после emission");
    }

    /// <summary>
    /// V14 runtime bridge contract: handshake binds the processor-owned personal
    /// wear provider to the current entity, and the cadence owner emits an
    /// atomic visual revision without waiting for the five-second keepalive.
    /// </summary>
    [Test]
    public async Task PersonalWearProvider_BindsRuntimeShip_AndRevisionTriggersOwnerSnapshot()
    {
        LivingPaintShipState state = new(
            shipInstanceId: "personal:primary",
            hullId: "strizh",
            revision: 1UL,
            lastSequence: 0UL,
            stamps: Array.Empty<CanonicalWearStamp>());
        GameWorld? boundWorld = null;
        GameEntity? boundEntity = null;
        // A separate processor is built here because the wear provider and binding sink can only
        // be supplied through the constructor; it shares the fixture's connection manager, world
        // and server.
        MessageProcessor processor = new(
            NullLogger<MessageProcessor>.Instance,
            this._connectionManager,
            this._gameWorld,
            this._udpServer,
            shipWearStateProvider: () => state,
            livingPaintShipBinder: (world, entity) =>
            {
                boundWorld = world;
                boundEntity = entity;
            });
        IPEndPoint endpoint = new(IPAddress.Loopback, 13004);
        WireClientMessage request = new()
        {
            ConnectionRequest = new ALRALOR.Shared.Proto.ConnectionRequestProto
            {
                PlayerName = "WearPilot",
                Version = "0.14.0",
                ProtocolVersion = ProtocolVersion.Current,
                TransportType = Transports.WebSocket,
            },
        };

        await processor.ProcessMessage(request.ToByteArray(), endpoint);
        await processor.UpdateAsync();
        ClientConnection connection = this._connectionManager.GetClient(endpoint)!;
        GameEntity player = this._gameWorld.GetEntityById((int)connection.EntityId!.Value - 1)!;

        Assert.Multiple(() =>
        {
            // Both bindings must be reference-identical to the fixture world and the looked-up
            // player entity, not just equal values.
            Assert.That(boundWorld, Is.SameAs(this._gameWorld));
            Assert.That(boundEntity, Is.SameAs(player));
        });
        // The first emission records a timestamp at 10 ms, so the next call at 11 ms would be
        // suppressed by cadence unless something else forces it.
        Assert.That(processor.Cadence.EmitForPlayer(player, serverNowMs: 10.0), Is.True);
        // Reassigning the captured local changes what the provider lambda returns on its next
        // call, simulating a new authoritative wear revision without rebinding.
        state = new(
            shipInstanceId: "personal:primary",
            hullId: "strizh",
            revision: 2UL,
            lastSequence: 1UL,
            stamps:
            [new CanonicalWearStamp(
                sequence: 1UL,
                coordinate: new QuantizedWearCoordinate(10, 20),
                kind: WearMarkKind.Scratch,
                angularSize: 8,
                severity: 9,
                tangent: 10,
                seed: 11U)]);

        // The second call is only 1 ms after the first (10.0 to 11.0), far inside the keepalive
        // interval, so a true result can only come from the changed revisions (hull 1 to 2, wear 0
        // to 1).
        Assert.That(processor.Cadence.EmitForPlayer(player, serverNowMs: 11.0), Is.True,
            "Authoritative wear revision must emit before the five-second keepalive.");
    }

    /// <summary>
    /// MVP0 sandbox mode: ни валидный sector definition, ни instance registry —
    /// `Gate.BuildSectorConfigSnapshot` must return null и пропустить snapshot.
    /// Wire-path consumer-side AC-5-39 verification: PersonalInitialSync игнорируется
    /// при <c>Description == null</c> (см. WebSocketClientConnection.HandlePersonalInitialSync).
    /// </summary>
    [Test]
    public void MessageProcessor_Gate_Mvp0Sandbox_ReturnsNullDescription()
    {
        // The default world built in Setup has no sector definition, so a null snapshot is the
        // expected result here.
        ALRALOR.Shared.Proto.SectorConfigProto? description =
            this._processor.Gate.BuildSectorConfigSnapshot(this._gameWorld.Context);
        Assert.That(description, Is.Null);
    }

    /// <summary>
    /// AC-Sa-58 P3 — per-client cadence isolation. Два independent player entities
    /// (разные `ClientConnection.EntityId`) → `MessageProcessor.Cadence.EmitForPlayer`
    /// для одного NOT drag'ит emission для другого. Verifies `PlayerSessionCadence._lastEmissionMs`
    /// dictionary per-clientEntityId mapping не cross-talks.
    /// </summary>
    [Test]
    public async Task MessageProcessor_PerClient_CadenceIsolation()
    {
        var endpointA = new IPEndPoint(IPAddress.Parse("127.0.0.1"), 13002);
        var endpointB = new IPEndPoint(IPAddress.Parse("127.0.0.1"), 13003);

        var connectionRequest = new ALRALOR.Shared.Proto.ConnectionRequestProto
        {
            PlayerName = "PilotAB",
            Version = "0.14.0",
            ProtocolVersion = ProtocolVersion.Current,
            TransportType = ALRALOR.Shared.Network.Transport.Transports.WebSocket
        };
        var clientMessage = new ALRALOR.Shared.Proto.ClientMessageProto { ConnectionRequest = connectionRequest };
        byte[] bytes = clientMessage.ToByteArray();

        await this._processor.ProcessMessage(bytes, endpointA);
        await this._processor.UpdateAsync();
        // The same request bytes are sent from a second endpoint; connections are keyed by
        // endpoint, so this creates a second independent client.
        await this._processor.ProcessMessage(bytes, endpointB);
        await this._processor.UpdateAsync();

        ClientConnection? connA = this._connectionManager.GetClient(endpointA);
        ClientConnection? connB = this._connectionManager.GetClient(endpointB);
        Assert.That(connA, Is.Not.Null);
        Assert.That(connB, Is.Not.Null);
        Assert.That(connA!.ClientId, Is.Not.EqualTo(connB!.ClientId),
            "Independent clients должны иметь разные ClientId");

        GameEntity? entityA = this._gameWorld.GetEntityById((int)connA.EntityId!.Value - 1);
        GameEntity? entityB = this._gameWorld.GetEntityById((int)connB.EntityId!.Value - 1);
        Assert.That(entityA, Is.Not.Null);
        Assert.That(entityB, Is.Not.Null);

        // Per-client emission через EmitForPlayer не должен aliasing across entities.
        bool emittedA = this._processor.Cadence.EmitForPlayer(entityA!, serverNowMs: 2_000_000d);
        // Both entities emit at the same server time; a shared timer would make the second call
        // see zero elapsed time and refuse, so true for both shows separate timers.
        bool emittedB = this._processor.Cadence.EmitForPlayer(entityB!, serverNowMs: 2_000_000d);
        Assert.That(emittedA, Is.True);
        Assert.That(emittedB, Is.True);

        // Per-entity cadence tracker должен иметь отдельные entries.
        Assert.That(
            this._processor.Cadence.LastEmissionMs(entityA!.creationIndex),
            Is.Not.Null,
            "Per-client isolation: entity A emission timer записан");
        Assert.That(
            this._processor.Cadence.LastEmissionMs(entityB!.creationIndex),
            Is.Not.Null,
            "Per-client isolation: entity B emission timer записан");
    }

    /// <summary>
    /// Retry-handshake must clear cadence timer для existing entity —
    /// `OnEntityRemoved` separately covers stale-cleanup tag transitions, но
    /// retry-path с existing player entity НЕ fires OnEntityRemoved (entity
    /// не destroyed). Defensive cleanup в OnConnectionAccepted retry-path
    /// (per `canRetryEstablishedSession`) resets cadence + capture-suppression
    /// state, аналог KeepAlivePayload.LastSentAt = default.
    /// </summary>
    [Test]
    public async Task MessageProcessor_OnReconnectRetry_CadenceTimerClearedForCurrentEntity()
    {
        var endpoint = new IPEndPoint(IPAddress.Parse("127.0.0.1"), 13011);
        var connectionRequest = new ALRALOR.Shared.Proto.ConnectionRequestProto
        {
            PlayerName = "CadenceRetryPilot",
            Version = "0.14.0",
            ProtocolVersion = ProtocolVersion.Current,
            TransportType = ALRALOR.Shared.Network.Transport.Transports.WebSocket
        };
        var clientMessage = new ALRALOR.Shared.Proto.ClientMessageProto { ConnectionRequest = connectionRequest };
        byte[] bytes = clientMessage.ToByteArray();

        await this._processor.ProcessMessage(bytes, endpoint);
        await this._processor.UpdateAsync();

        ClientConnection? connection = this._connectionManager.GetClient(endpoint);
        Assert.That(connection, Is.Not.Null);
        Assert.That(connection!.EntityId, Is.Not.Null);

        int entityIdRaw = (int)connection.EntityId!.Value;
        GameEntity? entity = this._gameWorld.GetEntityById(entityIdRaw - 1);
        Assert.That(entity, Is.Not.Null);
        // creationIndex is captured before the retry so the check afterwards targets the same
        // entity key the cadence tracker used.
        int creationIndexBefore = entity!.creationIndex;

        // Emit через production path — записывает timer.
        bool emitted = this._processor.Cadence.EmitForPlayer(entity, serverNowMs: 1_500_000d);
        Assert.That(emitted, Is.True);
        Assert.That(this._processor.Cadence.HasEmittedFor(creationIndexBefore), Is.True,
            "Pre-condition: cadence timer записан после первой emission");

        // Re-handshake (canRetryEstablishedSession path) — entity сохраняется
        // (PreservedEntityIdHandler branch), но cadence timer должен быть reset
        // через defensive clear в OnConnectionAccepted retry-path.
        await this._processor.ProcessMessage(bytes, endpoint);
        await this._processor.UpdateAsync();

        Assert.That(
            this._processor.Cadence.HasEmittedFor(creationIndexBefore),
            Is.False,
            "P2 fix #2: retry-handshake обязан очистить cadence timer для existing entity "
                +
                "(defensive reset, аналог OnEntityRemoved при stale-cleanup path)");
    }

    /// <summary>
    /// Production resync-on-reconnect path end-to-end. После retry-handshake
    /// (preserved entity) + BroadcastPresence, originating entity эмиттит
    /// StationProximity.StateSnapshot для КАЖДОЙ станции текущего сектора через mutable
    /// PendingEvents buffer. OnPresenceResynced в PlayerSessionProducer дренирует буфер
    /// → snapshotter capture для этого payload — snapshots в proto[] реального capture-пути,
    /// не null/empty.
    ///
    /// Baseline: без фикса PresenceSystem молчал при StateChanged=false и StationProximity
    /// НИКОГДА не attached для существующих кораблей (игнорировал P0 2b) — resync
    /// недостижим. Этот тест end-to-end по production-пути доказывает, что ОБЕ части фикса
    /// (attach в prewarm + resync emit на BroadcastPresence/RedTag-false) закрывают причину:
    /// на включённой сборке sector prewarm создаёт StationProximity (H4.4 default ON),
    /// reconnect резайнит его обратно в RenderState (как BuildInitialRenderState), затем
    /// следующий PresenceSystem.Update (broadcast /presence) эмиттит snapshots для станций
    /// сектора. Тест СТРОГИЙ — без доказательства capture-цепочка недостижима на реальной
    /// сборке.
    /// </summary>
    [Test]
    public async Task MessageProcessor_OnReconnect_ProximityResyncEmitsStateSnapshot()
    {
        // Sector-capable world: route-default contexts не сидят W13 practice-контейнер,
        // но prewarm создаёт StationProximity только в практик-секторе (как в production —
        // player всегда в одном из известных секторов). Honest modern-сектор-capable setup.
        this._udpServer.Dispose();
        this._gameWorld.TearDown();
        this._udpServer = new UdpServer(port: 0, logger: NullLogger<UdpServer>.Instance, IPAddress.Loopback);
        this._gameWorld = new GameWorld(WorldContentTestData.LoadPerekrestok());
        // The processor must be rebuilt because it holds the world and server passed to its
        // constructor; the old one still refers to the torn-down world.
        this._processor = new MessageProcessor(
            NullLogger<MessageProcessor>.Instance,
            this._connectionManager,
            this._gameWorld,
            this._udpServer);

        IPEndPoint endpoint = new IPEndPoint(IPAddress.Parse("127.0.0.1"), 13020);
        WireClientMessage request = new WireClientMessage
        {
            ConnectionRequest = new ALRALOR.Shared.Proto.ConnectionRequestProto
            {
                PlayerName = "ResyncPilot",
                Version = "0.14.0",
                ProtocolVersion = ProtocolVersion.Current,
                TransportType = Transports.WebSocket,
            },
        };
        byte[] bytes = request.ToByteArray();

        await this._processor.ProcessMessage(bytes, endpoint);
        await this._processor.UpdateAsync();
        ClientConnection? connection = this._connectionManager.GetClient(endpoint);
        Assert.That(connection, Is.Not.Null);
        Assert.That(connection!.EntityId, Is.Not.Null);
        GameEntity? entity = this._gameWorld.GetEntityById((int)connection.EntityId!.Value - 1);
        Assert.That(entity, Is.Not.Null);
        Assert.That(entity!.hasStationProximity, Is.True,
            "Pre-condition: prewarm создал StationProximity на connect (сектор с станциями)");
        // The station count is read before the reconnect so the later snapshot count can be
        // compared for exact equality, one snapshot per station.
        int stationCount = entity.stationProximity.ByStationId.Count;
        Assert.That(stationCount, Is.GreaterThan(0),
            "Pre-condition: сектор Перекрёсток дал >0 станций в prewarm");
        // Очищаем буфер — изолируем события последующего reconnect-цикла.
        entity.stationProximity.PendingEvents.Clear();

        // RESYNC-CAPABLE path: retry-handshake (canRetryEstablishedSession
        // via TransportEstablishedSessionInput → OnEntityRestored) → prewarm ре-эмиттит
        // StationProximity в RenderState (как BuildInitialRenderState) + PresenceSystem
        // broadcast для станций сектора. PresenceSystem UNCONDITIONAL эмиттит StateSnapshot
        // для каждой станции независимо от StateChanged.
        await this._processor.ProcessMessage(bytes, endpoint);
        await this._processor.UpdateAsync();

        // The entity is looked up again through the same connection EntityId to confirm that the
        // reconnect kept the same id rather than allocating a new entity.
        GameEntity? entityAfter = this._gameWorld.GetEntityById((int)connection.EntityId!.Value - 1);
        Assert.That(entityAfter, Is.Not.Null);
        Assert.That(entityAfter!.hasStationProximity, Is.True,
            "finding #1: preserved entity сохранила StationProximity после reconnect");
        int snapshotEvents = entityAfter.stationProximity.PendingEvents.FindAll(
            e => e.EventType == ALRALOR.Shared.ECS.Components.StationProximityEventType.StateSnapshot).Count;
        // Strict equality: по ОДНОМУ StateSnapshot на каждую станцию сектора —
        // равенство доказывает «один снимок на станцию», а не только ненулевой факт.
        Assert.That(snapshotEvents, Is.EqualTo(stationCount),
            "finding #1: reconnect через production-путь эмиттит unconditional StateSnapshot для "
                +
                "каждой станции (resync достижим, не stale docking UI)");
    }
}
