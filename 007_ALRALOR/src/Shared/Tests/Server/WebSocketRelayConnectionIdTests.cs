/*
 * Starts a WebSocketRelay on a loopback port wired to a UdpServer, then drives it with raw TCP
 * handshakes and ClientWebSocket clients to check how connection identities are handed out,
 * refused when the range is exhausted, returned when a connection ends and kept apart across
 * generations. Setup creates a fresh logger, a UdpServer and two queues that the UDP server's
 * events fill, and the tests poll those queues and the relay's test hooks. StartRelay and
 * ConnectAsync record every relay and client so TearDown can close them, wait for relay send locks
 * to drain and dispose everything under one deadline. Hooks such as SetNextConnectionIdForTest
 * move the allocator to edge positions before a client connects.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using NUnit.Framework;

using ALRALOR.Server.Network;

namespace ALRALOR.Shared.Tests.Server
{
    /// <summary>
    /// Проверки выдачи, исчерпания и возврата идентичностей WebSocket-соединений relay'я.
    /// </summary>
    [TestFixture]
    public class WebSocketRelayConnectionIdTests
    {
        /// <summary>
        /// Sizes the refusal loops only: MaxConnections + 1 gives three sequential handshake
        /// attempts per exhaustion test.
        /// </summary>
        private const int MaxConnections = 2;

        /// <summary>
        /// Each attempt in StartRelay picks a new free port, so a port taken between probing and
        /// binding costs one attempt, not the test.
        /// </summary>
        private const int RelayStartAttempts = 5;

        /// <summary>
        /// Shared upper bound for connect, send, close, handshake write and WaitUntilAsync polling,
        /// so a hung relay fails the test instead of blocking it.
        /// </summary>
        private static readonly TimeSpan OperationTimeout = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Filled before a relay is started and before a client connects, so TearDown also disposes
        /// relays that failed to start and sockets that failed to connect.
        /// </summary>
        private readonly List<WebSocketRelay> _relays = new();
        private readonly List<(WebSocketRelay Relay, ClientWebSocket Socket)> _clients = new();
        /// <summary>
        /// Replaced in Setup, so log counts and dumps in assertions reflect only the current test.
        /// </summary>
        private CapturingLogger<WebSocketRelay> _relayLog = new();
        /// <summary>
        /// Only length and source endpoint of each UDP-side message are kept; the endpoint is the
        /// identity the relay gave the WebSocket connection.
        /// </summary>
        private ConcurrentQueue<(int Length, IPEndPoint Endpoint)> _received = new();
        private ConcurrentQueue<IPEndPoint> _disconnected = new();
        /// <summary>
        /// Assigned in Setup before every test, so the null-forgiving initializer is never observed
        /// by a test.
        /// </summary>
        private UdpServer _udp = null!;
        /// <summary>
        /// Reset to null in Setup, so the ??= in TearDown builds a plan from the current test's
        /// relays and clients.
        /// </summary>
        private WebSocketRelayLaunchSecretCleanup? _cleanup;

        [SetUp]
        public void Setup()
        {
            _relayLog = new CapturingLogger<WebSocketRelay>();
            _cleanup = null;

            // Port 0 lets the OS choose, and binding to loopback keeps the server off other
            // interfaces.
            _udp = new UdpServer(0, NullLogger<UdpServer>.Instance, IPAddress.Loopback);
            // The handlers capture these locals rather than the fields, so they enqueue into the
            // queues created for this test.
            var received = new ConcurrentQueue<(int Length, IPEndPoint Endpoint)>();
            var disconnected = new ConcurrentQueue<IPEndPoint>();
            _received = received;
            _disconnected = disconnected;

            // Completes synchronously; only the payload length is recorded, which is what the size
            // checks compare.
            _udp.MessageReceived += (data, endpoint) =>
            {
                received.Enqueue((data.Length, endpoint));
                return Task.CompletedTask;
            };
            _udp.ClientDisconnected += endpoint =>
            {
                disconnected.Enqueue(endpoint);
                return;
            };
        }

        [TearDown]
        public async Task TearDown()
        {
            // One cleanup entry per relay, named by index, holding the clients that connected
            // through it; each client supplies close, abort and dispose actions, and close is
            // skipped for sockets that never connected or have already ended.
            _cleanup ??= new WebSocketRelayLaunchSecretCleanup(
                _relays
                    .Select((relay, relayIndex) => new WebSocketRelayLaunchSecretCleanup.Relay(
                        $"relay-{relayIndex}",
                        _clients
                            .Where(owned => owned.Relay == relay)
                            .Select((owned, clientIndex) => new WebSocketRelayLaunchSecretCleanup.Client(
                                $"client-{clientIndex}",
                                token => owned.Socket.State is WebSocketState.None or WebSocketState.Closed or WebSocketState.Aborted
                                    ? Task.CompletedTask
                                    : owned.Socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "fixture completed", token),
                                owned.Socket.Abort,
                                owned.Socket.Dispose))
                            .ToArray(),
                        async token =>
                        {
                            // Polls every 10 ms until the relay holds no send locks before it is
                            // disposed; the cleanup token ends the wait.
                            while (relay.SendLockCountForTest != 0)
                                await Task.Delay(10, token);
                        },
                        relay.Dispose))
                    .ToArray(),
                _udp.Dispose);
            // One 15-second budget covers the whole cleanup run.
            using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            try
            {
                await _cleanup.RunAsync(deadline.Token);
            }
            finally
            {
                // Cleared even when cleanup throws, so the next test on this fixture instance does
                // not inherit stale relays or sockets.
                _clients.Clear();
                _relays.Clear();
            }
        }

        // ---------------------------------------------------------------
        // Стенд. Каждый тест поднимает relay на своём свободном loopback-порту.
        // ---------------------------------------------------------------

        private static int PickFreePort()
        {
            // Binding to port 0 and stopping again yields a port that was free at that moment;
            // nothing holds it afterwards, which is why StartRelay retries.
            using var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private WebSocketRelay StartRelay()
        {
            for (int attempt = 0; attempt < RelayStartAttempts; attempt++)
            {
                int port = PickFreePort();
                // Registered in _relays before starting, so a relay whose start fails is still
                // disposed in TearDown.
                var relay = new WebSocketRelay(_relayLog, _udp, port,
                    TimeSpan.FromSeconds(10), int.MaxValue, 65536, 512, null, 32, null, null, null,
                    4, 64, 2, 2, 10000, TimeSpan.FromMinutes(5), 4096, null, null, null, false, null, null);
                _relays.Add(relay);
                // A false result means this port could not be used; the loop moves on to a newly
                // picked port.
                if (relay.StartLoopbackForTest(port))
                {
                    // Attached only after a successful start, so the UDP server never points at a
                    // relay that is not listening.
                    _udp.AttachWebSocketRelay(relay);
                    return relay;
                }
            }

            // Assert.Fail throws, so the following return only satisfies the method's return type.
            Assert.Fail(
                "не удалось поднять тестовый relay ни на одном из пяти " +
                $"свободных loopback-портов. Лог relay'я: {_relayLog.Dump()}");
            return null!;
        }

        /// <summary>
        /// Малая верхняя граница ожидания ответа: иначе сервер, оставивший соединение
        /// открытым, заставил бы чтение строки ждать до закрытия с его стороны.
        /// </summary>
        private static readonly TimeSpan HandshakeResponseTimeout = TimeSpan.FromSeconds(10);

        /// <summary>
        /// Writes a hand-built WebSocket upgrade request over plain TCP and returns only the first
        /// response line, so a refusal can be read as an HTTP status line instead of surfacing as a
        /// ClientWebSocket exception.
        /// </summary>
        private static async Task<string?> RawHandshakeStatusLineAsync(int port)
        {
            using var tcp = new TcpClient();
            await tcp.ConnectAsync(IPAddress.Loopback, port);

            // Fixed key; the accept header is never checked because only the status line is read.
            const string keyBase64 = "dGhlIHNhbXBsZSBub25jZQ==";
            string request =
                "GET / HTTP/1.1\r\n" +
                $"Host: 127.0.0.1:{port}\r\n" +
                "Upgrade: websocket\r\nConnection: Upgrade\r\n" +
                $"Sec-WebSocket-Key: {keyBase64}\r\nSec-WebSocket-Version: 13\r\n\r\n";

            byte[] bytes = Encoding.ASCII.GetBytes(request);
            var stream = tcp.GetStream();
            // Bounds only the request write; the read has its own shorter bound.
            using var cts = new CancellationTokenSource(OperationTimeout);
            await stream.WriteAsync(bytes, 0, bytes.Length, cts.Token);

            using var reader = new StreamReader(stream, Encoding.ASCII);
            try
            {
                // A null line means the server closed without answering; it and the timeout case
                // become readable text that ends up in assertion messages.
                return await reader.ReadLineAsync().WaitAsync(HandshakeResponseTimeout)
                    ?? "(соединение закрыто без ответа)";
            }
            catch (TimeoutException)
            {
                // WaitAsync throws TimeoutException when no line arrives within
                // HandshakeResponseTimeout.
                return "(ответа нет: сервер принял TCP-соединение и молчит)";
            }
        }

        /// <summary>
        /// The client is recorded before connecting, so a socket whose connect throws is still
        /// aborted and disposed in TearDown.
        /// </summary>
        private async Task<ClientWebSocket> ConnectAsync(WebSocketRelay relay)
        {
            var client = new ClientWebSocket();
            _clients.Add((relay, client));
            using var cts = new CancellationTokenSource(OperationTimeout);
            // Uses ActivePort, the port the relay actually listens on.
            await client.ConnectAsync(new Uri($"ws://127.0.0.1:{relay.ActivePort}/"), cts.Token);
            return client;
        }

        /// <summary>
        /// Sends one complete binary message of zero bytes with the given length; the tests then
        /// compare that length on the UDP side.
        /// </summary>
        private static async Task SendFrameAsync(ClientWebSocket client, int payloadSize)
        {
            using var cts = new CancellationTokenSource(OperationTimeout);
            await client.SendAsync(new ArraySegment<byte>(new byte[payloadSize]),
                WebSocketMessageType.Binary, true, cts.Token);
        }

        private static async Task CloseAsync(ClientWebSocket client)
        {
            using var cts = new CancellationTokenSource(OperationTimeout);
            await client.CloseAsync(WebSocketCloseStatus.NormalClosure, "test", cts.Token);
        }

        /// <summary>
        /// Checks the condition before each 20 ms pause, so an already true condition returns at
        /// once; after OperationTimeout the test fails with the expectation text.
        /// </summary>
        private static async Task WaitUntilAsync(Func<bool> condition, string expectation)
        {
            var deadline = Stopwatch.StartNew();
            while (deadline.Elapsed < OperationTimeout)
            {
                if (condition()) return;
                await Task.Delay(20);
            }

            Assert.Fail($"не дождались: {expectation} (предел {OperationTimeout.TotalSeconds:F0} с)");
        }

        // ---------------------------------------------------------------
        // Дефект 1 --------------------------------------------------------
        // ---------------------------------------------------------------

        [Test]
        public async Task ExhaustedConnectionIds_AreRefusedBeforeHandshake_AndReturnLimiterSlot()
        {
            var relay = StartRelay();
            // Moving the next id to the capacity leaves the allocator with no identity to hand
            // out.
            relay.SetNextConnectionIdForTest(relay.ConnectionIdCapacityForTest);

            const int attempts = MaxConnections + 1;
            var statusLines = new List<string?>();
            // Three attempts, one past MaxConnections, show that refusals do not use up admission.
            for (int i = 0; i < attempts; i++)
            {
                // Последовательно: параллельные отказы оставили бы реальных претендентов
                // без слота, и проверка слота не отделилась бы от лимита соединений.
                statusLines.Add(await RawHandshakeStatusLineAsync(relay.ActivePort));
            }

            foreach (var line in statusLines)
            {
                // Every response must carry the exhausted status code rather than a switch to
                // WebSocket.
                Assert.That(line, Does.Contain(WebSocketRelay.ConnectionIdExhaustedStatus.ToString()),
                    $"ожидался отказ статусом {WebSocketRelay.ConnectionIdExhaustedStatus}, " +
                    $"а пришло «{line}». Лог relay'я: {_relayLog.Dump()}");
                Assert.That(line, Does.Not.Contain("101"),
                    "рукопожатие ПРИНЯТО при отсутствии идентичности — это ровно прежний " +
                    "дефект: клиент получает HTTP 101 и тишину, а отказать ему уже нечем");
            }

            // Сервер не обслужил ни одного соединения: проверка стоит ДО рукопожатия.
            Assert.That(_relayLog.CountLinesContaining("WebSocket connected"), Is.Zero,
                $"обработчик соединения не должен запускаться вовсе. Лог: {_relayLog.Dump()}");

            // The rejection counter can lag behind the response, so it is awaited before its exact
            // value is checked.
            await WaitUntilAsync(() => relay.RejectedConnectionCount >= attempts,
                "сервер учёл все отказы после исчерпания идентичностей");

            // Exact equality: one count per attempt, none missed and none counted twice.
            Assert.That(relay.RejectedConnectionCount, Is.EqualTo(attempts),
                "каждый отказ прошёл через регистратор троттлинга — иначе путь отказа " +
                "под флудом сам становится амплификацией лога");

            // Причину сервер ведёт ОДНОЙ записью.
            Assert.That(_relayLog.Warnings.Count(w => w.Contains("диапазон исчерпан")), Is.EqualTo(1),
                $"{attempts} отказов обязаны дать ОДНУ запись с причиной. Лог: {_relayLog.Dump()}");

            // И слот лимитера не утёк.
            var probe = relay.TryAdmitForTest(IPAddress.Loopback);
            // Taking a slot directly proves the refused attempts left none held.
            Assert.That(probe.Admit, Is.True,
                $"после {attempts} отказов свободного слота нет (статус пробы {probe.Status}) — путь " +
                $"отказа не вернул слот лимитера, то есть отказ сам стал вторым отказом в обслуживании");
            // Returns the probe's slot so the test does not end with a held slot.
            relay.ReleaseForTest(IPAddress.Loopback);
        }

        [Test]
        public async Task AfterExhaustion_WhenIdentitiesAreAvailableAgain_RelayServesNextClient()
        {
            var relay = StartRelay();
            // Same exhausted start as the previous test, followed by three refused handshakes.
            relay.SetNextConnectionIdForTest(relay.ConnectionIdCapacityForTest);
            for (int i = 0; i < MaxConnections + 1; i++)
                await RawHandshakeStatusLineAsync(relay.ActivePort);

            // Идентичность вернулась — например, ушло закрывшееся соединение.
            relay.SetNextConnectionIdForTest(0);
            // Resetting the next id to 0 makes identities available again before a real client
            // connects.
            await SendFrameAsync(await ConnectAsync(relay), payloadSize: 7);

            await WaitUntilAsync(() => !_received.IsEmpty,
                "приход сообщения легитимного клиента после исчерпания и освобождения идентичностей. " +
                $"Лог relay'я: {_relayLog.Dump()}");

            // Single throws if more than one message arrived, so this also checks that only the
            // new client's frame got through.
            var (length, endpoint) = _received.Single();
            Assert.That(length, Is.EqualTo(7), "сообщение доехало целиком");
            Assert.That(WebSocketRelay.IsVirtualEndpoint(endpoint), Is.True,
                "идентичность нового соединения распознаётся как WS-клиент");
            Assert.That(_relayLog.CountLinesContaining("WebSocket connected"), Is.EqualTo(1),
                $"обслужено ровно одно соединение — то, для которого идентичность нашлась. Лог: {_relayLog.Dump()}");
        }

        // ---------------------------------------------------------------
        // Дефект 2 --------------------------------------------------------
        // ---------------------------------------------------------------

        [Test]
        public async Task ConnectionId_IsReturnedToAllocator_WhenConnectionEnds()
        {
            // Starts from a zero release count, so the later count belongs to this single
            // connection.
            var relay = StartRelay();
            Assert.That(relay.ReleasedConnectionIdCount, Is.Zero,
                "предпосылка: возвратов ещё не было");

            var client = await ConnectAsync(relay);
            await SendFrameAsync(client, payloadSize: 3);
            await WaitUntilAsync(() => !_received.IsEmpty, "приход сообщения соединения");

            await CloseAsync(client);
            await WaitUntilAsync(() => !_disconnected.IsEmpty, "сигнал disconnect соединения");
            // The release can follow the disconnect event, so it is awaited separately.
            await WaitUntilAsync(() => relay.ReleasedConnectionIdCount >= 1,
                "возврат идентичности аллокатору на завершении соединения. Возврат обязан жить в том " +
                "же finally, что и возврат слота лимитера. Лог relay'я: " + _relayLog.Dump());

            // Exactly one: a second release for the same connection would return one identity
            // twice.
            Assert.That(relay.ReleasedConnectionIdCount, Is.EqualTo(1),
                "возврат ровно один на соединение: второй означал бы, что одну идентичность вернут " +
                "дважды и будущая схема выдаст её двум живым соединениям сразу");
        }

        // ---------------------------------------------------------------
        // Дефект 3 --------------------------------------------------------
        // ---------------------------------------------------------------

        [Test]
        public async Task NextGenerationSamePortNumber_DoesNotInheritClosedIdentity_NorItsOutbound()
        {
            var relay = StartRelay();
            // Starting at 0 gives connection A the first identity of the first generation.
            relay.SetNextConnectionIdForTest(0);

            var first = await ConnectAsync(relay);
            await SendFrameAsync(first, payloadSize: 1);
            await WaitUntilAsync(() => !_received.IsEmpty, "приход сообщения соединения A");
            // The endpoint of A's first message is A's identity.
            var identityA = _received.Single().Endpoint;

            await CloseAsync(first);
            await WaitUntilAsync(() => !_disconnected.IsEmpty, "сигнал disconnect соединения A");

            // Новое ПОКОЛЕНИЕ, тот же порт.
            relay.SetNextConnectionIdForTest(relay.ConnectionIdPortsPerGenerationForTest);
            // The next id is one generation's worth of ports past A, so B should land on the same
            // port number in the next generation.
            var second = await ConnectAsync(relay);
            await SendFrameAsync(second, payloadSize: 2);
            await WaitUntilAsync(() => _received.Count >= 2, "приход сообщения соединения B");

            // The queue keeps arrival order, so the last entry is B's message.
            var identityB = _received.Last().Endpoint;
            // Equal port numbers show the test really sits on the generation boundary; otherwise
            // the later checks prove nothing.
            Assert.That(identityB.Port, Is.EqualTo(identityA.Port),
                $"номера портов не совпали — тест стои́т не на границе поколения и ничего не доказывает " +
                $"(A={identityA}, B={identityB})");

            // Идентичность B отличается от A.
            Assert.That(identityB, Is.Not.EqualTo(identityA),
                $"соединение B получило идентичность закрывшегося A ({identityA}) — ключ маршрутизации " +
                $"повторился, и два соединения стали неразличимы");
            // With equal ports, only a different address can keep the two identities apart.
            Assert.That(identityB.Address, Is.Not.EqualTo(identityA.Address),
                "адреса совпали при совпавшем порте — метки поколения в ключе нет");

            Assert.That(WebSocketRelay.IsVirtualEndpoint(identityB), Is.True,
                $"идентичность второго поколения {identityB} не распознаётся как WS-клиент: предикат " +
                $"сузился до одного адреса и относит собственного клиента к UDP-транспорту");

            // Single also checks that exactly one disconnect was signalled, for A only.
            Assert.That(_disconnected.Single(), Is.EqualTo(identityA),
                "сигнал disconnect адресован идентичности именно закрывшегося соединения");

            // Exactly one message carries A's identity, A's own, so none of B's traffic was routed
            // under it.
            Assert.That(_received.Count(r => Equals(r.Endpoint, identityA)), Is.EqualTo(1),
                "на идентичность закрывшегося A пришло входящее от B — ghost-маршрут пережил смену " +
                "поколения");

            // Адресат устаревшего исходящего — идентичность A: доставить его означало бы
            // отдать чужой трафик закрывшемуся клиенту.
            var staleMarker = new byte[] { 0xAA, 0xAA, 0xAA, 0xAA };
            var freshMarker = new byte[] { 0xBB, 0xBB };
            // The stale frame is queued first, so if it reached B it would be the first frame
            // received and fail the equality check below.
            relay.EnqueueOutbound(staleMarker, identityA, OutboundKind.Control);
            relay.EnqueueOutbound(freshMarker, identityB, OutboundKind.Control);

            using var receiveCts = new CancellationTokenSource(OperationTimeout);
            var buffer = new byte[64];
            // 64 bytes hold either marker; the frame's result.Count gives the body length.
            var result = await second.ReceiveAsync(new ArraySegment<byte>(buffer), receiveCts.Token);
            var body = buffer.Take(result.Count).ToArray();
            Assert.That(body, Is.EqualTo(freshMarker),
                "соединение B получило сообщение, адресованное закрывшемуся A — повтор номера порта между " +
                "поколениями обернулся кросс-доставкой чужого трафика");

            // A 500 ms idle window: any second frame fails the test, and the expected cancellation
            // also aborts the socket, which TearDown then skips closing.
            using var idleCts = new CancellationTokenSource(TimeSpan.FromMilliseconds(500));
            Assert.CatchAsync<OperationCanceledException>(
                async () => await second.ReceiveAsync(new ArraySegment<byte>(buffer), idleCts.Token),
                "второго кадра быть не должно — протухшее исходящее не доставляется вообще");
        }
    }
}
