/*
 * Checks that the simulation loop keeps ticking when sends to one WebSocket client never finish,
 * using a real loopback UDP server, a MessageProcessor, a WebSocketRelay and a NetworkGameLoop
 * that all share one GameWorld. The handshake is run first, through ProcessMessage and then
 * UpdateAsync, so that the connection is accepted and owns an entity. Only then is the hanging
 * socket registered for the same endpoint, the loop started and its tick counter polled. The
 * finally block tears everything down even when an assertion fails.
 */
using Google.Protobuf;
using Microsoft.Extensions.Logging.Abstractions;
using NUnit.Framework;
using ALRALOR.Server.Network;
using ALRALOR.Shared.ECS;

namespace ALRALOR.Shared.Tests.Server;

/// <summary>
/// Регрессия: симуляция не должна замирать, если отправка ОДНОМУ
/// WebSocket-клиенту зависает навсегда. Используется реальный UDP-сервер на loopback,
/// реальный MessageProcessor и WebSocket-заглушка, которая никогда не завершает отправку.
/// </summary>
[TestFixture]
public class SimFreezeIntegrationTests
{
    /// <summary>
    /// Builds the handshake message, which the test serializes with ToByteArray and passes to
    /// ProcessMessage as raw bytes, as though it had arrived from the network.
    /// </summary>
    private static ALRALOR.Shared.Proto.ClientMessageProto ConnReq() => new()
    {
        ConnectionRequest = new ALRALOR.Shared.Proto.ConnectionRequestProto
        {
            PlayerName = "HungPilot",
            Version = "0.15.0",
            ProtocolVersion = 31,
            TransportType = "websocket",
        },
    };

    [Test]
    public async Task SimKeepsTicking_WhenWsClientSendHangs()
    {
        // Тест биндит реальные порты, поэтому запускается только по явному флагу.
        if (System.Environment.GetEnvironmentVariable("U2_RUN_INTEGRATION") != "1")
        {
            Assert.Ignore("Integration tests require U2_RUN_INTEGRATION=1 (default off).");
        }

        var udp = new UdpServer(0, Microsoft.Extensions.Logging.Abstractions.NullLogger<UdpServer>.Instance, System.Net.IPAddress.Loopback);
        var cm = udp.GetConnectionManager();
        var world = new GameWorld(speedOfLight_mps: 5000, deltaTime: 1f/60f, enableCollisions: true);
        var processor = new MessageProcessor(
            NullLogger<MessageProcessor>.Instance,
            cm,
            world,
            server: udp,
            allowRestart: false);
        // Wires received datagrams into the processor, although the handshake below bypasses the
        // socket and calls ProcessMessage directly.
        udp.MessageReceived += processor.ProcessMessage;

        // Короткий таймаут отправки (100 ms), чтобы зависший клиент не блокировал рассылку.
        var relay = new WebSocketRelay(
            NullLogger<WebSocketRelay>.Instance,
            udpServer: udp,
            port: 8080,
            sendTimeout: TimeSpan.FromMilliseconds(100));
        udp.AttachWebSocketRelay(relay);

        var loop = new NetworkGameLoop(
            NullLogger<NetworkGameLoop>.Instance,
            world,
            server: udp,
            connectionManager: cm,
            processor: processor,
            sendRate: 30f,
            physicsRate: 30f);

        // Nothing needs to listen on this endpoint because it only serves as a key, and it must be
        // the same endpoint for the handshake and for RegisterEndpointForTest so that the accepted
        // client and the hanging socket belong to one connection.
        var loopbackEp = new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, 50_001);

        try
        {
            // Прогоняем handshake: плеер принят и EntityId назначен на conn.
            await processor.ProcessMessage(ConnReq().ToByteArray(), loopbackEp);

            // Обрабатываем очередь процессора, чтобы handshake завершился.
            await processor.UpdateAsync();

            // The connection must be accepted and hold an EntityId before the loop starts.
            var conn = cm.GetClient(loopbackEp);
            Assert.That(conn, Is.Not.Null);
            Assert.That(conn!.IsAccepted, Is.True);
            Assert.That(conn.EntityId, Is.Not.Null, "handshake создал player entity");

            // Регистрируем stub-WS, чей SendAsync никогда не завершится.
            relay.RegisterEndpointForTest(loopbackEp, new AlwaysHangingWebSocket(), isAuthenticated: true);

            loop.Start();
            // The baseline is read after Start, so only ticks made while the hanging socket is
            // registered are counted.
            var tick0 = loop.GetCurrentTick();
            // Ждём прогресса тиков, но не дольше 5 секунд.
            var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(5);
            var b = tick0;
            // Polls every 50 ms and stops at 20 ticks past the baseline or at the 5 s deadline; at
            // the 30 Hz rates above, 20 ticks take about 0.67 s.
            while (DateTime.UtcNow < deadline && b < tick0 + 20)
            {
                await Task.Delay(50);
                b = loop.GetCurrentTick();
            }

            // Requiring more than 10 ticks, not 20, leaves margin for a slow start while still
            // failing if the loop freezes.
            Assert.That(b, Is.GreaterThan(tick0 + 10),
                "sim продолжает тикать несмотря на зависший на отправке WS-клиент (до фикса — заморозка)");
        }
        finally
        {
            // The loop is stopped before the relay and the server it uses are disposed.
            loop.Stop();
            relay.Dispose();
            udp.Dispose();
            world.TearDown();
        }
    }

    /// <summary>
    /// Minimal WebSocket stub: every send waits 5 minutes or until cancelled.
    /// Receiving is not supported.
    /// </summary>
    private sealed class AlwaysHangingWebSocket : global::System.Net.WebSockets.WebSocket
    {
        /// <summary>
        /// Completes only after 5 minutes or when the token is cancelled, far beyond the test's 5 s
        /// window.
        /// </summary>
        public override async global::System.Threading.Tasks.Task SendAsync(
            global::System.ArraySegment<byte> buffer,
            global::System.Net.WebSockets.WebSocketMessageType messageType,
            bool endOfMessage,
            global::System.Threading.CancellationToken cancellationToken)
        {
            await global::System.Threading.Tasks.Task.Delay(
                TimeSpan.FromMinutes(5),
                cancellationToken);
        }

        /// <summary>
        /// Always reports Open, and the close calls complete at once, so the hanging send is the
        /// only abnormal behaviour.
        /// </summary>
        public override global::System.Net.WebSockets.WebSocketState State =>
            global::System.Net.WebSockets.WebSocketState.Open;
        public override global::System.Net.WebSockets.WebSocketCloseStatus? CloseStatus => null;
        public override string? CloseStatusDescription => null;
        public override string? SubProtocol => null;
        public override void Abort() {}
        public override global::System.Threading.Tasks.Task CloseAsync(
            global::System.Net.WebSockets.WebSocketCloseStatus closeStatus,
            string? statusDescription,
            global::System.Threading.CancellationToken cancellationToken)
            => global::System.Threading.Tasks.Task.CompletedTask;
        public override global::System.Threading.Tasks.Task CloseOutputAsync(
            global::System.Net.WebSockets.WebSocketCloseStatus closeStatus,
            string? statusDescription,
            global::System.Threading.CancellationToken cancellationToken)
            => global::System.Threading.Tasks.Task.CompletedTask;
        public override void Dispose() {}

        /// <summary>
        /// The test never receives on this socket, so receiving throws.
        /// </summary>
        public override global::System.Threading.Tasks.Task<global::System.Net.WebSockets.WebSocketReceiveResult>
            ReceiveAsync(global::System.ArraySegment<byte> buffer, global::System.Threading.CancellationToken cancellationToken)
            => throw new global::System.NotSupportedException();
    }
}
