/*
 * Checks how the server delivers the context-config message, field 21 of ServerMessageProto, to
 * one loopback client. It is sent once after acceptance and before the first world snapshot, again
 * on reconnect and after a successful fleet switch, and it never carries the F2 binding. Its
 * environment payload, environment ref and clock binding must match the world. SetUp builds a
 * UdpServer whose OutboundTap parses every datagram addressed to the test endpoint into _sent, a
 * two-sector GameWorldManager, and a MessageProcessor. Tests feed serialized ClientMessageProto
 * bytes through ProcessMessage and UpdateAsync, and sometimes use a NetworkGameLoop to flush
 * snapshots and then inspect _sent in send order. Ship catalog and preset state is static, so
 * SetUp loads it and TearDown resets it.
 */
using System.Net;
using System.Net.WebSockets;
using Entitas;
using Google.Protobuf;
using Microsoft.Extensions.Logging.Abstractions;
using NUnit.Framework;
using ALRALOR.Server;
using ALRALOR.Server.Config;
using ALRALOR.Server.Network;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.Network;
using ALRALOR.Shared.Personal;
using ALRALOR.Shared.Proto;
using ALRALOR.Shared.Ships;
using ALRALOR.Shared.Tests.Config;
using ALRALOR.Shared.Tests.Fields;
using ALRALOR.Shared.Tests.Helpers;

namespace ALRALOR.Shared.Tests.Server;

[TestFixture]
public sealed class ContextConfigDeliveryTests
{
    /// <summary>
    /// Field number of context_config in ServerMessageProto. The helpers look the field up through
    /// the descriptor, so if the field is missing, FindFieldByNumber returns null and the
    /// assertions report it instead of throwing on a generated property.
    /// </summary>
    private const int ContextConfigTag = 21;
    /// <summary>
    /// Address of the single simulated client. Both taps filter on it, so _sent and the routed
    /// lists only hold traffic for this client.
    /// </summary>
    private readonly IPEndPoint _endpoint = new IPEndPoint(IPAddress.Loopback, 50041);
    /// <summary>
    /// Every parsed message sent to _endpoint, in send order. Tests compare FindIndex positions to
    /// prove that accept comes before context config, and context config before snapshot.
    /// </summary>
    private readonly List<ServerMessageProto> _sent = new();
    private UdpServer _udp = null!;
    private ConnectionManager _connections = null!;
    private GameWorldManager _manager = null!;
    private MessageProcessor _processor = null!;

    [SetUp]
    public void SetUp()
    {
        _sent.Clear();
        // Loads catalogs into process-wide static state. TearDown calls ShipCatalog.Reset and
        // FixedShipPresets.Reset so the next test starts from a fresh load.
        ShipCatalogLoader.LoadDirectory(WorldContentTestSetup.DiscoveryRoot);
        FixedShipPresetLoader.LoadFromFile(Path.Combine(AppContext.BaseDirectory,
            "configs", "ship-presets", "f1.json"));
        _udp = new UdpServer(0, NullLogger<UdpServer>.Instance, IPAddress.Loopback);
        // The tap receives the raw outbound bytes and their destination for each send. Parsing
        // here means the test sees the message exactly as it would go on the wire, not the object
        // the server built.
        _udp.OutboundTap = (bytes, endpoint) =>
        {
            if (endpoint.Equals(_endpoint))
                _sent.Add(ServerMessageProto.Parser.ParseFrom(bytes));
        };
        _connections = new ConnectionManager(NullLogger<ConnectionManager>.Instance);
        var configs = GalaxyTestFixtures.TwinSectorConfigs();
        // Only the second sector config gets an environment section. AssertEnvironment later
        // compares the delivered payload against that world's Environment.
        configs[1].Sector.Environment = FieldDatasetAdmissionTests.Section();
        _manager = new GameWorldManager(
            GalaxyTestFixtures.TwinManifest(1), configs,
            1f / 30f, false);
        // The processor is built over the same connections, UdpServer and manager, so messages it
        // emits flow through the tap above. Tests that replace _manager must rebuild it too.
        _processor = new MessageProcessor(
            NullLogger<MessageProcessor>.Instance, _connections, _manager.StartWorld,
            _udp, false, 4096, _manager);
    }

    [TearDown]
    public void TearDown()
    {
        // Disposes the server first so no further sends hit the tap, then tears down worlds and
        // clears the static catalogs that SetUp loaded.
        _udp.Dispose();
        _manager.TearDown();
        ShipCatalog.Reset();
        FixedShipPresets.Reset();
    }

    /// <summary>
    /// Sends a websocket ConnectionRequest from _endpoint and runs UpdateAsync, so the accept reply
    /// and any context config are in _sent before the caller asserts. Called a second time, it acts
    /// as a reconnect from the same endpoint. It returns null without throwing when the request is
    /// rejected, which OversizedInitialDoesNotAdmitPlayer relies on.
    /// </summary>
    private async Task<ClientConnection> AcceptAsync()
    {
        await _processor.ProcessMessage(new ClientMessageProto
        {
            ConnectionRequest = new ConnectionRequestProto
            {
                PlayerName = "Context pilot",
                Version = "0.31.0",
                ProtocolVersion = 31u,
                TransportType = "websocket"
            }
        }.ToByteArray(), _endpoint);
        await _processor.UpdateAsync();
        return _connections.GetClient(_endpoint)!;
    }

    [Test]
    public async Task DynamicCheckpointsAreWiredToRealPhysicsLoopAndRearmedAfterReconnect()
    {
        // Second tap that also records the OutboundKind chosen for each send. The test compares it
        // with _sent to prove that only checkpoint messages use the FieldCheckpoint kind.
        var routed = new List<(ServerMessageProto Message, OutboundKind Kind)>();
        _udp.OutboundKindTap = (bytes, endpoint, kind) =>
        {
            if (endpoint.Equals(_endpoint))
                routed.Add((ServerMessageProto.Parser.ParseFrom(bytes), kind));
        };

        // Replaces the SetUp world with one whose sector runs a dynamic field, count 1. The
        // processor holds the manager, so it is rebuilt against the new one before any connection
        // is accepted.
        _manager.TearDown();
        var configs = GalaxyTestFixtures.TwinSectorConfigs();
        configs[1].Sector.Environment = DynamicFieldFixture.Runtime(count: 1).ConfigCopy();
        _manager = new GameWorldManager(
            GalaxyTestFixtures.TwinManifest(1), configs, 1f / 30f, false);
        _processor = new MessageProcessor(
            NullLogger<MessageProcessor>.Instance, _connections, _manager.StartWorld,
            _udp, false, 4096, _manager);
        // This loop drives real physics steps. The checkpoints must come from it rather than from
        // a direct send call.
        var loop = new NetworkGameLoop(
            NullLogger<NetworkGameLoop>.Instance, _manager.StartWorld, _udp, _connections,
            _processor, 30f, 30f, _manager);
        await AcceptAsync();

        // 95 steps cross sample ticks 30, 60 and 90, so exactly three checkpoints are expected,
        // one every 30 ticks, and none yet for the partial interval 91 to 95.
        for (var step = 0; step < 95; step++)
            Assert.That(await loop.ExecutePhysicsStepAsync(), Is.True);
        Assert.That(_sent.Where(m => m.FieldCheckpoint != null)
            .Select(m => m.FieldCheckpoint.SampleTick), Is.EqualTo(new ulong[] { 30, 60, 90 }),
            "Удаление production sender или hash-dedupe ломает cadence");

        // A snapshot flush must not add checkpoints, so the count taken before the flush must be
        // unchanged after it.
        var before = _sent.Count(m => m.FieldCheckpoint != null);
        await loop.FlushFilteredSnapshotsForTest();
        Assert.That(_sent.Count(m => m.FieldCheckpoint != null), Is.EqualTo(before));

        // Reconnect at tick 95 re-arms the cadence. After 30 more steps, 95 + 30 = 125, the last
        // checkpoint is sampled at 125 rather than at the old grid's 120.
        await AcceptAsync();
        for (var step = 0; step < 30; step++)
            Assert.That(await loop.ExecutePhysicsStepAsync(), Is.True);
        Assert.That(_sent.Last(m => m.FieldCheckpoint != null).FieldCheckpoint.SampleTick,
            Is.EqualTo((ulong)125));

        // Splits the traced sends into checkpoints and everything else, so the kind of each group
        // can be checked separately.
        var checkpoints = routed.Where(item => item.Message.FieldCheckpoint != null).ToArray();
        var ordinary = routed.Where(item => item.Message.FieldCheckpoint == null).ToArray();
        Assert.Multiple(() =>
        {
            // Equal counts show both taps saw the same sends, so the kind assertions cover every
            // message that reached _sent.
            Assert.That(routed.Count, Is.EqualTo(_sent.Count),
                "Трасса включает SendAsync и prepared Control");
            Assert.That(checkpoints.Select(item => item.Message.FieldCheckpoint.SampleTick),
                Is.EqualTo(new ulong[] { 30, 60, 90, 125 }));
            Assert.That(checkpoints.Select(item => item.Kind), Is.All.EqualTo(OutboundKind.FieldCheckpoint),
                "Неверный kind отправителя tag22 обязан краснить тест до очереди");
            Assert.That(ordinary.Any(item => item.Message.ConnectionAccepted != null), Is.True);
            Assert.That(ordinary.Any(item => item.Message.ContextConfig != null), Is.True);
            Assert.That(ordinary.Any(item => item.Message.WorldSnapshot != null), Is.True);
            Assert.That(ordinary.Select(item => item.Kind), Has.None.EqualTo(OutboundKind.FieldCheckpoint),
                "Остальные сообщения не занимают checkpoint lane");
        });
    }

    /// <summary>
    /// Filter predicate used with Where, FindIndex and Count. It returns false rather than failing
    /// when the schema lacks field 21.
    /// </summary>
    private static bool IsContextConfig(ServerMessageProto message)
    {
        var field = ServerMessageProto.Descriptor.FindFieldByNumber(ContextConfigTag);
        return field != null && field.Accessor.HasValue(message);
    }

    /// <summary>
    /// Returns the field 21 payload as an untyped IMessage. It fails with a message when the field
    /// is undeclared or unset in this message.
    /// </summary>
    private static IMessage ContextConfig(ServerMessageProto message)
    {
        var field = ServerMessageProto.Descriptor.FindFieldByNumber(ContextConfigTag);
        Assert.That(field, Is.Not.Null, "ServerMessageProto обязан объявлять context_config = 21");
        Assert.That(field!.Accessor.HasValue(message), Is.True);
        return (IMessage)field.Accessor.GetValue(message);
    }

    /// <summary>
    /// Reads a sub-message by field number and casts it to T. It asserts first that the field
    /// exists and is present, naming the message type and field in the failure text. A wrong T
    /// still throws InvalidCastException.
    /// </summary>
    private static T MessageField<T>(IMessage message, int tag) where T : class, IMessage
    {
        var field = message.Descriptor.FindFieldByNumber(tag);
        Assert.That(field, Is.Not.Null,
            FormattableString.Invariant($"{message.Descriptor.Name}: отсутствует поле {tag}"));
        Assert.That(field!.Accessor.HasValue(message), Is.True,
            FormattableString.Invariant($"{message.Descriptor.Name}.{field.Name} обязан присутствовать"));
        return (T)field.Accessor.GetValue(message);
    }

    /// <summary>
    /// Pins the wire schema by field number and name, so renumbering any of these fields breaks the
    /// test even if the generated C# still compiles.
    /// </summary>
    [Test]
    public void WireSchema_DeclaresPartialSnapshotAckAndContextConfig21()
    {
        Assert.Multiple(() =>
        {
            Assert.That(WorldSnapshotProto.Descriptor.FindFieldByNumber(11)?.Name,
                Is.EqualTo("removed_entity_ids"));
            Assert.That(WorldSnapshotProto.Descriptor.FindFieldByNumber(12)?.Name,
                Is.EqualTo("removed_asteroid_ids"));
            Assert.That(PlayerInputProto.Descriptor.FindFieldByNumber(3)?.Name,
                Is.EqualTo("last_applied_tick"));
            var contextConfig = ServerMessageProto.Descriptor.FindFieldByNumber(ContextConfigTag);
            Assert.That(contextConfig?.Name, Is.EqualTo("context_config"));
            // A non-null ContainingOneof means context_config is one case of a oneof, so a message
            // that has it set has no other case of that oneof set.
            Assert.That(contextConfig?.ContainingOneof, Is.Not.Null);
            Assert.That(contextConfig?.MessageType.FindFieldByNumber(1)?.Name,
                Is.EqualTo("control_context"));
            Assert.That(contextConfig?.MessageType.FindFieldByNumber(2)?.Name,
                Is.EqualTo("sector_config"));
            Assert.That(contextConfig?.MessageType.FindFieldByNumber(3)?.Name,
                Is.EqualTo("location_config"));
            Assert.That(contextConfig?.MessageType.FindFieldByNumber(4)?.Name,
                Is.EqualTo("clock_binding"));
            Assert.That(contextConfig?.MessageType.FindFieldByNumber(5)?.Name,
                Is.EqualTo("environment_payload"));
            Assert.That(SectorConfigProto.Descriptor.FindFieldByNumber(15)?.Name,
                Is.EqualTo("environment_ref"));
        });
    }

    /// <summary>
    /// Covers the full delivery rule for a first accept: exactly one context config, placed after
    /// ConnectionAccepted and before the first WorldSnapshot. Its contents are built from the live
    /// world, an ACK does not repeat it, and a reconnect delivers it once more.
    /// </summary>
    [Test]
    public async Task AcceptAndReconnect_SendOneFullContextConfigWithoutF2BeforeSnapshot()
    {
        var connection = await AcceptAsync();
        var loop = new NetworkGameLoop(NullLogger<NetworkGameLoop>.Instance, _manager.StartWorld,
            _udp, _connections, _processor, 30f, 30f, _manager);

        // Flushing produces the first snapshot. Without it FindIndex returns -1 for the snapshot,
        // and the LessThan ordering check would fail.
        await loop.FlushFilteredSnapshotsForTest();

        var contextMessages = _sent.Where(IsContextConfig).ToArray();
        Assert.That(contextMessages, Has.Length.EqualTo(1),
            "одно сообщение на принятие");
        var acceptedIndex = _sent.FindIndex(message =>
            message.ConnectionAccepted is not null);
        var contextIndex = _sent.FindIndex(IsContextConfig);
        var snapshotIndex = _sent.FindIndex(message => message.WorldSnapshot is not null);
        Assert.That(contextIndex, Is.GreaterThan(acceptedIndex).And.LessThan(snapshotIndex));
        AssertEnvironment(contextMessages[0], _manager.StartWorld);

        var contextPayload = ContextConfig(contextMessages[0]);
        var innerContext = MessageField<ControlContextProto>(contextPayload, 1);
        // The expected context is a clone, so clearing F2 does not mutate the connection's own
        // context, which is sent again in the ACK below.
        var expectedContext = connection.ControlContext.Clone();
        expectedContext.F2 = null;
        Assert.Multiple(() =>
        {
            Assert.That(contextMessages[0].ControlContext, Is.EqualTo(expectedContext),
                "внешний контекст сообщения 21 полный, но без F2-привязки");
            Assert.That(innerContext, Is.EqualTo(expectedContext),
                "внутренний контекст сообщения 21 полный, но без F2-привязки");
            Assert.That(contextMessages[0].ControlContext.F2, Is.Null);
            Assert.That(innerContext.F2, Is.Null);
        });
        // Sector and location configs are compared with what the gate and serializer build from
        // the start world at this moment. That ties the payload to live state, not to a copy made
        // elsewhere.
        Assert.That(MessageField<SectorConfigProto>(contextPayload, 2),
            Is.EqualTo(_processor.Gate.BuildSectorConfigSnapshot(_manager.StartWorld.Context)));
        Assert.That(MessageField<LocationConfigProto>(contextPayload, 3),
            Is.EqualTo(ALRALOR.Shared.ECS.Serialization.EntitySerializer.ToProto(
                _manager.StartWorld.LocationConfig)));

        // An ACK with the current context and tick 1. Afterwards the context-config count must
        // still be one.
        await _processor.ProcessMessage(new ClientMessageProto
        {
            ControlContext = connection.ControlContext.Clone(),
            Ack = new ClientAckProto { LastReceivedTick = 1 }
        }.ToByteArray(), _endpoint);
        await _processor.UpdateAsync();
        await loop.FlushFilteredSnapshotsForTest();

        Assert.That(_sent.Count(IsContextConfig), Is.EqualTo(1),
            "ACK и повторные снимки того же контекста не повторяют сообщение 21");

        await AcceptAsync();
        Assert.That(_sent.Count(IsContextConfig), Is.EqualTo(2),
            "переподключение повторно доставляет текущий полный контекст ровно один раз");
        AssertEnvironment(_sent.Last(IsContextConfig), _manager.StartWorld);
    }

    /// <summary>
    /// Gives the connection's live context a newer version and an F2 binding, then sends directly.
    /// This proves SendContextConfig strips F2 from both the outer and inner context while keeping
    /// every other field, including the bumped version.
    /// </summary>
    [Test]
    public async Task ContextConfig_OmitsF2FromOuterAndInnerControlContexts()
    {
        var connection = await AcceptAsync();
        // Cleared so that Single sees only the message produced by the explicit SendContextConfig
        // call.
        _sent.Clear();
        var sourceContext = connection.ControlContext;
        sourceContext.Version += 1;
        // The binding values are arbitrary test data. Only the presence of F2 on the source
        // matters to the assertions.
        sourceContext.F2 = new F2ContextBindingProto
        {
            ProfileId = "fixture-profile",
            ProfileRevision = "fixture-revision",
            DescriptorSha256 = Google.Protobuf.ByteString.CopyFrom(new byte[32])
        };

        Assert.That(_processor.SendContextConfig(connection), Is.True);
        var message = _sent.Single(IsContextConfig);
        var innerContext = MessageField<ControlContextProto>(ContextConfig(message), 1);
        var expectedContext = sourceContext.Clone();
        expectedContext.F2 = null;
        Assert.Multiple(() =>
        {
            Assert.That(sourceContext.F2, Is.Not.Null,
                "fixture обязана подавать F2-привязку на вход message 21");
            Assert.That(message.ControlContext, Is.EqualTo(expectedContext),
                "внешний контекст сообщения 21 полный, но без F2-привязки");
            Assert.That(innerContext, Is.EqualTo(expectedContext),
                "внутренний контекст сообщения 21 полный, но без F2-привязки");
            Assert.That(message.ControlContext.F2, Is.Null);
            Assert.That(innerContext.F2, Is.Null);
        });
    }

    [Test]
    public async Task FleetSwitch_SendsNewContextConfigOnceAfterResultAndBeforeSnapshot()
    {
        // The accept delivers the first context config. A successful switch must add exactly one
        // more, after the FleetSwitchResult and before the next snapshot.
        var connection = await AcceptAsync();
        var source = _manager.GetWorld(connection.SectorId).GetEntityById(
            (int)connection.EntityId!.Value - 1);
        var fleetShip = source.ownedFleet.State.Ships[1];
        // Gives the second fleet ship a pose that the later assertions expect to resolve to sector
        // 2.
        fleetShip.Pose = new PersonalShipPose(2, 100f, 100f, 0f, 0f, 0f, 0f, false);
        var request = new ClientMessageProto
        {
            ControlContext = connection.ControlContext.Clone(),
            FleetSwitch = new FleetSwitchRequestProto
            {
                RequestId = 1,
                ShipInstanceId = fleetShip.ShipInstanceId
            }
        };
        await _processor.ProcessMessage(request.ToByteArray(), _endpoint);
        await _processor.UpdateAsync();
        // Advances pending fleet switches. The result and the new context config are expected in
        // _sent only after this call.
        _processor.TickFleetSwitches(2_000);

        var contextMessages = _sent.Where(IsContextConfig).ToArray();
        Assert.That(contextMessages, Has.Length.EqualTo(2),
            "accept + успешная пересадка");
        var resultIndex = _sent.FindLastIndex(message => message.FleetSwitchResult is not null);
        var contextIndex = _sent.FindLastIndex(IsContextConfig);
        Assert.That(contextIndex, Is.GreaterThan(resultIndex),
            "21 следует за итогом пересадки");
        AssertEnvironment(contextMessages[^1], _manager.GetWorld(2));
        var contextPayload = ContextConfig(contextMessages[^1]);
        // The inner context must equal the connection's context as updated by the switch, not the
        // one sent in the request.
        Assert.That(
            MessageField<ControlContextProto>(contextPayload, 1),
            Is.EqualTo(connection.ControlContext));
        Assert.That(MessageField<SectorConfigProto>(contextPayload, 2).SectorId, Is.EqualTo(2));
        Assert.That(
            MessageField<LocationConfigProto>(contextPayload, 3),
            Is.EqualTo(ALRALOR.Shared.ECS.Serialization.EntitySerializer.ToProto(
                _manager.GetWorld(2).LocationConfig)));

        // The loop is created only after the switch, so the snapshot it flushes is guaranteed to
        // come after the context config being checked.
        var loop = new NetworkGameLoop(NullLogger<NetworkGameLoop>.Instance, _manager.StartWorld,
            _udp, _connections, _processor, 30f, 30f, _manager);
        await loop.FlushFilteredSnapshotsForTest();
        var snapshotIndex = _sent.FindLastIndex(message => message.WorldSnapshot is not null);
        Assert.That(contextIndex, Is.LessThan(snapshotIndex));

        // Replays the identical request, with the same RequestId and the pre-switch context. The
        // count staying at two shows a repeat does not publish field 21 again.
        await _processor.ProcessMessage(request.ToByteArray(), _endpoint);
        await _processor.UpdateAsync();
        _processor.TickFleetSwitches(2_100);
        Assert.That(_sent.Count(IsContextConfig), Is.EqualTo(2),
            "повтор того же запроса и контекста не отправляет 21 снова");
    }

    /// <summary>
    /// Shared check, also usable from other fixtures, that a context-config message matches a
    /// world. TryValidate must pass, with its reason as the failure text. The payload bytes must
    /// equal the environment's canonical bytes, and the sector config's environment_ref must equal
    /// its SHA-256. The materialized dataset size must match, and all three clock-binding fields
    /// must equal the world's TimeBinding.
    /// </summary>
    internal static void AssertEnvironment(ServerMessageProto message, GameWorld world)
    {
        Assert.That(
            ContextEnvironmentWire.TryValidate(message, out var reason),
            Is.True,
            reason);
        Assert.That(
            message.ContextConfig.EnvironmentPayload.ToByteArray(),
            Is.EqualTo(world.Environment.CanonicalBytes));
        Assert.That(
            message.ContextConfig.SectorConfig.EnvironmentRef.ToByteArray(),
            Is.EqualTo(world.Environment.Sha256));
        Assert.That(
            ContextEnvironmentWire.Materialize(message).Dataset.Count,
            Is.EqualTo(world.Environment.Dataset.Count));
        Assert.That(
            message.ContextConfig.ClockBinding.AnchorTick,
            Is.EqualTo(world.TimeBinding.AnchorTick));
        Assert.That(
            message.ContextConfig.ClockBinding.AnchorTimeSeconds,
            Is.EqualTo(world.TimeBinding.AnchorTimeSeconds));
        Assert.That(
            message.ContextConfig.ClockBinding.StepDurationSeconds,
            Is.EqualTo(world.TimeBinding.StepDurationSeconds));
    }

    /// <summary>
    /// Bumps the context version so a new config is due, then attaches a WebSocket relay that has
    /// no socket for this websocket client. The send therefore fails to enqueue, and this test
    /// checks the consequences.
    /// </summary>
    [Test]
    public async Task EnqueueFailureDoesNotStampDeliveryOrSendAffectedSnapshot()
    {
        var connection = await AcceptAsync();
        var previousContext = connection.ControlContext.Clone();
        connection.ControlContext.Version += 1;
        _sent.Clear();
        using var relay = new WebSocketRelay(
            NullLogger<WebSocketRelay>.Instance, _udp, 8080);
        _udp.AttachWebSocketRelay(relay);

        // A failed enqueue returns false and leaves nothing queued. The following flush must then
        // hold back the snapshot as well as the config.
        Assert.That(_processor.SendContextConfig(connection), Is.False);
        Assert.That(
            _processor.HasQueuedContextConfig(connection),
            Is.False);
        var loop = new NetworkGameLoop(NullLogger<NetworkGameLoop>.Instance, _manager.StartWorld,
            _udp, _connections, _processor, 30f, 30f, _manager);
        await loop.FlushFilteredSnapshotsForTest();
        Assert.That(_sent.Any(m => m.WorldSnapshot != null || m.ContextConfig != null), Is.False);

        // Registers a socket that accepts writes. The ACK still carries the previous context,
        // which the processor answers by queueing the initial context config again.
        relay.RegisterEndpointForTest(_endpoint, new AcceptingSocket(), true);
        await _processor.ProcessMessage(new ClientMessageProto
        {
            ControlContext = previousContext,
            Ack = new ClientAckProto { LastReceivedTick = 0 }
        }.ToByteArray(), _endpoint);
        await _processor.UpdateAsync();
        Assert.That(
            _processor.HasQueuedContextConfig(connection),
            Is.True,
            "Control error повторил не принятый initial");
        // Once the config is enqueued, a direct send returns false until it is acknowledged, so
        // the config is not queued twice.
        Assert.That(
            _processor.SendContextConfig(connection),
            Is.False,
            "Успешный WS enqueue не повторяется до ACK");
        // After the retry, the single context config must precede the snapshot and still match the
        // start world.
        await loop.FlushFilteredSnapshotsForTest();
        Assert.That(
            _sent.FindIndex(m => m.ContextConfig is not null),
            Is.LessThan(_sent.FindIndex(m => m.WorldSnapshot is not null)));
        AssertEnvironment(
            _sent.Single(m => m.ContextConfig is not null),
            _manager.StartWorld);
    }

    /// <summary>
    /// Three failed enqueue attempts exhaust the retries. After that, even a working socket does
    /// not allow a fourth send, and nothing stays queued. Only a fresh accept sends the initial
    /// context again, exactly once.
    /// </summary>
    [Test]
    public async Task FailedControlRetriesAreBoundedAndReconnectRearmsWholeInitial()
    {
        var connection = await AcceptAsync();
        connection.ControlContext.Version += 1;
        _sent.Clear();
        using var relay = new WebSocketRelay(
            NullLogger<WebSocketRelay>.Instance, _udp, 8080);
        _udp.AttachWebSocketRelay(relay);

        for (var attempt = 0; attempt < 3; attempt++)
        {
            Assert.That(
                _processor.SendContextConfig(connection),
                Is.False);
        }
        relay.RegisterEndpointForTest(_endpoint, new AcceptingSocket(), true);
        Assert.That(
            _processor.SendContextConfig(connection),
            Is.False,
            "После трёх отказов нужен reconnect");
        Assert.That(
            _processor.HasQueuedContextConfig(connection),
            Is.False);

        await AcceptAsync();
        Assert.That(_sent.Count(m => m.ContextConfig is not null), Is.EqualTo(1));
        AssertEnvironment(
            _sent.Single(m => m.ContextConfig is not null),
            _manager.StartWorld);
    }

    [Test]
    public async Task OversizedInitialDoesNotAdmitPlayer()
    {
        MakeContextConfigOversized(_processor, _manager.StartWorld, sectorId: 1);

        await AcceptAsync();

        // Admission must be refused entirely: no registered client, no player-owned entity, no
        // accept or context config. Only a Disconnect with reason environment_invalid is sent.
        Assert.That(_connections.GetClient(_endpoint), Is.Null);
        Assert.That(
            _manager.StartWorld.Context.GetEntities(GameMatcher.PlayerOwned),
            Is.Empty);
        Assert.That(
            _sent.Any(m => m.ConnectionAccepted != null || m.ContextConfig != null),
            Is.False);
        Assert.That(
            _sent.Any(m => m.Disconnect?.Reason == "environment_invalid"),
            Is.True);
    }

    [Test]
    public async Task OversizedFleetDestinationDoesNotActivateOrPublish()
    {
        var connection = await AcceptAsync();
        var source = _manager.StartWorld.GetEntityById(
            (int)connection.EntityId!.Value - 1);
        var fleetShip = source.ownedFleet.State.Ships[1];
        fleetShip.Pose = new PersonalShipPose(2, 100f, 100f, 0f, 0f, 0f, 0f, false);
        MakeContextConfigOversized(
            _processor,
            _manager.GetWorld(2),
            sectorId: 2);
        var previous = connection.ControlContext.Clone();

        await _processor.ProcessMessage(new ClientMessageProto
        {
            ControlContext = previous,
            FleetSwitch = new FleetSwitchRequestProto
            {
                RequestId = 1,
                ShipInstanceId = fleetShip.ShipInstanceId
            }
        }.ToByteArray(), _endpoint);
        await _processor.UpdateAsync();
        _processor.TickFleetSwitches(2_000);

        // A failed switch keeps the old context, leaves the source ship enabled, and creates no
        // player in sector 2. It reports Success false with reason environment_invalid.
        Assert.That(connection.ControlContext, Is.EqualTo(previous));
        Assert.That(source.isEnabled, Is.True);
        Assert.That(
            _manager.GetWorld(2).Context.GetEntities(GameMatcher.PlayerOwned),
            Is.Empty);
        Assert.That(
            _sent.Last(m => m.FleetSwitchResult != null).FleetSwitchResult.Success,
            Is.False);
        Assert.That(
            _sent.Last(m => m.FleetSwitchResult != null).FleetSwitchResult.Reason,
            Is.EqualTo("environment_invalid"));
    }

    /// <summary>
    /// Inflates the sector config by giving one sector a 65,536-character English name.
    /// ToDictionary makes a new outer map, so the gate's original map is never modified in place.
    /// The new map is then assigned back.
    /// </summary>
    internal static void MakeContextConfigOversized(
        MessageProcessor processor,
        GameWorld world,
        int sectorId)
    {
        var namesBySector = processor.Gate.DestinationSectorNamesByLocale.ToDictionary(
            pair => pair.Key,
            pair => pair.Value);
        namesBySector[sectorId] = new Dictionary<string, string>
        {
            ["en"] = new string('x', 65_536)
        };
        processor.Gate.DestinationSectorNamesByLocale = namesBySector;

        // A name of 65,536 'x' characters is 65,536 UTF-8 bytes before any tag or length prefix.
        // The built sector config therefore exceeds 65,536 bytes if the gate includes this
        // sector's names, and this assertion confirms it does.
        Assert.That(
            processor.Gate.BuildSectorConfigSnapshot(world.Context)!.CalculateSize(),
            Is.GreaterThan(65_536),
            "Сам sector-config уже превышает предел полного initial");
    }

    /// <summary>
    /// One flush before the ACK and one after it give exactly two snapshots. Neither may embed
    /// sector_config or location_config, because those travel only in field 21.
    /// </summary>
    [Test]
    public async Task WorldSnapshots_OmitBothConfigsBeforeAndAfterAck()
    {
        var connection = await AcceptAsync();
        var loop = new NetworkGameLoop(NullLogger<NetworkGameLoop>.Instance, _manager.StartWorld,
            _udp, _connections, _processor, 30f, 30f, _manager);
        await loop.FlushFilteredSnapshotsForTest();
        await _processor.ProcessMessage(new ClientMessageProto
        {
            ControlContext = connection.ControlContext.Clone(),
            Ack = new ClientAckProto { LastReceivedTick = 1 }
        }.ToByteArray(), _endpoint);
        await _processor.UpdateAsync();

        await loop.FlushFilteredSnapshotsForTest();
        var snapshots = _sent
            .Where(message => message.WorldSnapshot != null)
            .Select(message => message.WorldSnapshot)
            .ToArray();
        Assert.That(snapshots, Has.Length.EqualTo(2));
        Assert.Multiple(() =>
        {
            Assert.That(snapshots.All(snapshot => snapshot.SectorConfig == null),
                Is.True, "sector_config отсутствует и до, и после ACK");
            Assert.That(snapshots.All(snapshot => snapshot.LocationConfig == null),
                Is.True, "location_config отсутствует и до, и после ACK");
        });
    }

    internal sealed class AcceptingSocket : WebSocket
    {
        public override WebSocketState State => WebSocketState.Open;
        public override WebSocketCloseStatus? CloseStatus => null;
        public override string? CloseStatusDescription => null;
        public override string? SubProtocol => null;
        public override void Abort()
        {
        }

        public override void Dispose()
        {
        }

        public override Task CloseAsync(WebSocketCloseStatus closeStatus, string? statusDescription,
            CancellationToken cancellationToken)
            => Task.CompletedTask;

        public override Task CloseOutputAsync(WebSocketCloseStatus closeStatus,
            string? statusDescription, CancellationToken cancellationToken)
            => Task.CompletedTask;

        public override Task SendAsync(ArraySegment<byte> bytes, WebSocketMessageType messageType,
            bool endOfMessage, CancellationToken cancellationToken)
            => Task.CompletedTask;

        public override Task<WebSocketReceiveResult> ReceiveAsync(ArraySegment<byte> bytes,
            CancellationToken cancellationToken)
            => throw new NotSupportedException();
    }
}
