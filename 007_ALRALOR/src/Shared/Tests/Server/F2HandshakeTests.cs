/*
 * Integration tests drive the connection handshake through a real loopback UdpServer, a
 * ConnectionManager, a GameWorldManager built from twin galaxy fixtures and a MessageProcessor
 * wired to all three. Each test feeds one ConnectionRequest through ProcessMessage and then
 * UpdateAsync. It then checks the messages captured by the UDP outbound tap and the client the
 * connection manager holds. The refusal tests share HandshakeAsync. The F2 tests first replace the
 * server, world and processor with ones built from an F2 adapter. SetUp fills the static ship
 * catalog and preset stores, and TearDown resets them.
 */
using System.Net;
using System.Net.Sockets;
using Google.Protobuf;
using Microsoft.Extensions.Logging.Abstractions;
using NUnit.Framework;
using ALRALOR.Server;
using ALRALOR.Server.Network;
using ALRALOR.Shared.Ships;
using ALRALOR.Server.Config;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.Network;
using ALRALOR.Shared.PowerThermal.Flight;
using ALRALOR.Shared.Proto;
using ALRALOR.Shared.Tests.Helpers;
using ALRALOR.Shared.Tests.PowerThermal.F2Fixture;

namespace ALRALOR.Shared.Tests.Server;

[TestFixture]
[Category("Integration")]
public sealed class F2HandshakeTests
{
    /// <summary>
    /// Collects every outbound message with its target endpoint for the whole test. Assertions
    /// filter it by endpoint, so each test case uses its own port to keep its replies apart.
    /// </summary>
    private readonly List<(ServerMessageProto Message, IPEndPoint? Endpoint)> _sent = new();
    private UdpServer _udp = null!;
    private ConnectionManager _cm = null!;
    private GameWorldManager _manager = null!;
    private MessageProcessor _processor = null!;

    [SetUp]
    public void SetUp()
    {
        // The catalog and presets are static stores, so they are loaded before the world is built;
        // TearDown resets them so one test's content does not carry into the next.
        ShipCatalogLoader.LoadDirectory(WorldContentTestSetup.DiscoveryRoot);
        FixedShipPresetLoader.LoadFromFile(
            Path.Combine(AppContext.BaseDirectory, "configs", "ship-presets", "f1.json"));
        // Эфемерный порт; исходящие сообщения перехватываются outbound tap.
        _udp = new UdpServer(
            0,
            NullLogger<UdpServer>.Instance,
            IPAddress.Loopback);
        // Decodes each outgoing payload back into a ServerMessageProto, so assertions work on
        // message cases and fields rather than raw bytes.
        _udp.OutboundTap = (bytes, endpoint) => _sent.Add((ServerMessageProto.Parser.ParseFrom(bytes), endpoint));
        _cm = new ConnectionManager(NullLogger<ConnectionManager>.Instance);
        _manager = new GameWorldManager(
            GalaxyTestFixtures.TwinManifest(),
            GalaxyTestFixtures.TwinSectorConfigs());
        // The processor gets the start world directly and the manager as worldManager;
        // allowRestart is off in every test.
        _processor = new MessageProcessor(
            NullLogger<MessageProcessor>.Instance,
            _cm,
            _manager.StartWorld,
            _udp,
            allowRestart: false,
            worldManager: _manager);
    }

    [TearDown]
    public void TearDown()
    {
        // Disposes the socket before the world is torn down, then clears the static stores that
        // SetUp loaded.
        _udp.Dispose();
        _manager.TearDown();
        ShipCatalog.Reset();
        FixedShipPresets.Reset();
    }

    /// <summary>Отказ приходит единственным Disconnect-ом; соединение и сущность
    /// не создаются.</summary>
    private async Task<string> HandshakeAsync(uint protocol, int port, string transport = "websocket")
    {
        // The endpoint is handed straight to ProcessMessage, so the port only names the client; no
        // datagram is received on it.
        var endpoint = new IPEndPoint(IPAddress.Loopback, port);
        // Takes the entity count before the request so the check below can show that the refusal
        // spawned nothing.
        var spawned = _manager.StartWorld.Context.GetEntities().Length;
        var request = new ClientMessageProto
        {
            ConnectionRequest = new ConnectionRequestProto
            {
                PlayerName = "TestPilot",
                Version = "0.31.0",
                ProtocolVersion = protocol,
                TransportType = transport
            }
        };
        await _processor.ProcessMessage(request.ToByteArray(), endpoint);
        // Both steps run so that anything the processor defers to its update pass has also
        // happened before the assertions.
        await _processor.UpdateAsync();
        Assert.That(_cm.GetClient(endpoint), Is.Null, "соединение не создано");
        Assert.That(_manager.StartWorld.Context.GetEntities().Length, Is.EqualTo(spawned), "сущность не создана");
        // Only replies to this endpoint count; the array must hold exactly one Disconnect, which
        // makes replies[0] below valid.
        var replies = _sent.Where(s => s.Endpoint!.Equals(endpoint)).Select(s => s.Message).ToArray();
        Assert.That(replies.Select(m => m.MessageCase), Is.EqualTo(
            new[] { ServerMessageProto.MessageOneofCase.Disconnect }), "ровно один отказ, ничего больше");
        return replies[0].Disconnect.Reason;
    }

    [Test]
    public async Task PreviousProtocolRejectedTooOld()
    {
        // One below the current version must be refused as too old.
        var reason = await HandshakeAsync(ProtocolVersion.Current - 1, 53201);
        Assert.That(reason, Is.EqualTo("protocol_too_old"));
    }

    [TestCase("websocket", 53206)]
    [TestCase("udp", 43206)]
    public async Task Protocol30ClientRejectedByUnreleased31Candidate(string transport, int port)
    {
        // Pins the current version to 31, so this case fails loudly if the constant moves, before
        // it checks that 30 is refused over both transports.
        Assert.That(ProtocolVersion.Current, Is.EqualTo(31));
        var reason = await HandshakeAsync(30, port, transport);
        Assert.That(reason, Is.EqualTo("protocol_too_old"));
    }

    [Test]
    public async Task NextProtocolRejectedTooNew()
    {
        var reason = await HandshakeAsync(ProtocolVersion.Current + 1, 53202);   // 32: первый пока не принятый
        Assert.That(reason, Is.EqualTo("protocol_too_new"));
    }

    [Test]
    public async Task UdpOwnerInF2WorldRefusedBeforeEntity()
    {
        // Drops the objects SetUp built and rebuilds them with F2 adapter options; _cm is reused.
        // With this setup, a udp transport at the current protocol must be refused before any
        // connection or entity exists.
        _udp.Dispose();
        _manager.TearDown();
        _udp = new UdpServer(0, NullLogger<UdpServer>.Instance, IPAddress.Loopback);
        _udp.OutboundTap = (bytes, endpoint) => _sent.Add((ServerMessageProto.Parser.ParseFrom(bytes), endpoint));
        var options = new F2GameAdapterOptions(
            new F2ShipRuntimeStore(), F2SyntheticFlightProfiles.Environment(), "Normal", null,
            profile => null, null, F2ProfileUse.Qualification);
        _manager = new GameWorldManager(
            GalaxyTestFixtures.TwinManifest(),
            GalaxyTestFixtures.TwinSectorConfigs(),
            f2Adapter: options);
        _processor = new MessageProcessor(
            NullLogger<MessageProcessor>.Instance, _cm, _manager.StartWorld, _udp,
            allowRestart: false, worldManager: _manager);
        var reason = await HandshakeAsync(ProtocolVersion.Current, 53204, "udp");
        Assert.That(reason, Is.EqualTo("f2_transport_unsupported"));
    }

    // Клиент на фактическом UDP-адресе, объявивший WebSocket, получает тот же отказ.
    [Test]
    public async Task ActualUdpEndpointDeclaringWebSocketRefusedBeforeEntity()
    {
        _udp.Dispose();
        _manager.TearDown();
        _udp = new UdpServer(0, NullLogger<UdpServer>.Instance, IPAddress.Loopback);
        _udp.OutboundTap = (bytes, endpoint) => _sent.Add((ServerMessageProto.Parser.ParseFrom(bytes), endpoint));
        var options = new F2GameAdapterOptions(
            new F2ShipRuntimeStore(), F2SyntheticFlightProfiles.Environment(), "Normal", null,
            profile => null, null, F2ProfileUse.Qualification);
        _manager = new GameWorldManager(
            GalaxyTestFixtures.TwinManifest(),
            GalaxyTestFixtures.TwinSectorConfigs(),
            f2Adapter: options);
        _processor = new MessageProcessor(
            NullLogger<MessageProcessor>.Instance, _cm, _manager.StartWorld, _udp,
            allowRestart: false, worldManager: _manager);
        // Checks first that this loopback port counts as an actual UDP address. The refusal below
        // then comes although the request keeps the default websocket transport.
        Assert.That(WebSocketRelay.ShouldApplyMtuCap(new IPEndPoint(IPAddress.Loopback, 43205)), Is.True,
            "адрес — фактический UDP (MTU-ограничение снимков)");
        var reason = await HandshakeAsync(31, 43205);
        Assert.That(reason, Is.EqualTo("f2_transport_unsupported"));
    }

    [TestCase("websocket", 53203)]
    [TestCase("udp", 43203)]
    public async Task CurrentProtocolAccepted(string transport, int port)
    {
        // Clears earlier captures so that First below picks the first reply to this endpoint.
        _sent.Clear();
        _udp.ControlContextProvider = null;
        var endpoint = new IPEndPoint(IPAddress.Loopback, port);
        var request = new ClientMessageProto
        {
            ConnectionRequest = new ConnectionRequestProto
            {
                PlayerName = "TestPilot",
                Version = $"0.{ProtocolVersion.Current}.0",
                ProtocolVersion = ProtocolVersion.Current,
                TransportType = transport
            }
        };
        await _processor.ProcessMessage(request.ToByteArray(), endpoint);
        await _processor.UpdateAsync();
        Assert.That(_cm.GetClient(endpoint)?.IsAccepted, Is.True);
        Assert.That(_sent.Where(s => s.Endpoint!.Equals(endpoint)).Select(s => s.Message.MessageCase),
            Does.Contain(ServerMessageProto.MessageOneofCase.ConnectionAccepted));
        // У мира без F2-пакетов отдельного F2-блока в ControlContext нет.
        var accepted = _sent.First(s => s.Endpoint!.Equals(endpoint)).Message;
        Assert.That(accepted.ConnectionAccepted, Is.Not.Null);
        Assert.That(accepted.ControlContext, Is.EqualTo(_cm.GetClient(endpoint)!.ControlContext));
        Assert.That(accepted.ControlContext, Is.Not.Null);
        Assert.That(accepted.ControlContext.F2, Is.Null, "мир без F2 сохраняет прежнюю привязку F1");
    }
}
