/*
 * Tests drive a real UdpServer and WebSocketRelay through EnqueueOutbound, and replace only the
 * client socket with in-memory WebSocket fakes registered through RegisterEndpointForTest. Each
 * test builds its relay with MakeRelay, which also keeps the server and relay in fields so
 * TearDown can dispose them. Delivery happens on the relay's own sender tasks, so tests poll with
 * WaitUntil instead of asserting at once. CountingOverlapWebSocket records completed sends and the
 * highest number of sends in flight at the same time. GatedWebSocket parks every send until Open
 * or cancellation and records Abort, and any test using one must store it in _toOpenOnTearDown.
 */
using System;
using System.Net;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging.Abstractions;
using NUnit.Framework;
using ALRALOR.Server.Network;

namespace ALRALOR.Shared.Tests.Server
{
    /// <summary>
    /// PR-6 (DESIGN_NETWORK §4): поведенческие тесты байтового пути релея. Симулируется только
    /// внешняя граница <see cref="WebSocket"/> (регистрация через <see cref="WebSocketRelay.RegisterEndpointForTest"/>);
    /// UDP-сервер и очереди релея — РЕАЛЬНЫЕ: проверяется полный enqueue-путь
    /// (EnqueueOutbound→очередь→per-connection sender→per-socket замок).
    /// </summary>
    [TestFixture]
    public class WebSocketRelayOutboundTests
    {
        /// <summary>
        /// Set by MakeRelay so tests can subscribe to ClientDisconnected and so TearDown can
        /// dispose it.
        /// </summary>
        private UdpServer _udp;
        private WebSocketRelay _relay;
        /// <summary>
        /// Gated socket whose parked send TearDown releases; it stays null in tests that use no
        /// gated socket.
        /// </summary>
        private GatedWebSocket _toOpenOnTearDown;

        [TearDown]
        public void TearDown()
        {
            // Opening the gate first lets a send parked in GatedWebSocket.SendAsync return,
            // instead of staying blocked until its token is cancelled.
            _toOpenOnTearDown?.Open();
            // The relay is disposed before the UDP server it was built on, which is the reverse of
            // construction order.
            _relay?.Dispose();
            _udp?.Dispose();
        }

        /// <summary>
        /// Only the snapshot and control queue capacities and the send timeout vary between tests,
        /// and every other constructor argument is fixed. The send timeout defaults to 30 seconds
        /// when the caller passes none.
        /// </summary>
        private WebSocketRelay MakeRelay(int snapshotCap, int controlCap, TimeSpan? sendTimeout = null)
        {
            _udp = new UdpServer(0, NullLogger<UdpServer>.Instance, IPAddress.Loopback);
            _relay = new WebSocketRelay(
                NullLogger<WebSocketRelay>.Instance, _udp, 8080,
                sendTimeout ?? TimeSpan.FromSeconds(30),
                3, 65536, 512,
                (TimeSpan?)null, 32,
                (TimeSpan?)null, (TimeSpan?)null, (TimeSpan?)null,
                snapshotCap, controlCap,
                256, 32, 20,
                (TimeSpan?)null,
                4096, null, null, null, false, null, null);
            return _relay;
        }

        /// <summary>
        /// Polls every 5 ms until cond holds or timeoutMs (5000 by default) has elapsed, then
        /// checks cond once more. A condition that turns true at the last moment still passes, and
        /// a timeout fails with msg rather than hanging the test.
        /// </summary>
        private static async Task WaitUntil(Func<bool> cond, string msg, int timeoutMs = 5000)
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (!cond() && DateTime.UtcNow < deadline) await Task.Delay(5);
            Assert.That(cond(), Is.True, msg);
        }

        /// <summary>Считает вызовы SendAsync и детектит любое перекрытие (concurrent SendAsync = ошибка).</summary>
        private sealed class CountingOverlapWebSocket : WebSocket
        {
            /// <summary>
            /// Number of sends currently inside SendAsync: incremented on entry and decremented
            /// only after the yield.
            /// </summary>
            private int _inFlight;
            /// <summary>
            /// Highest value _inFlight has reached; 1 means no two sends ever overlapped.
            /// </summary>
            public int MaxInFlight;
            /// <summary>
            /// Counts completed sends only, so a send that throws on overlap is not included.
            /// </summary>
            public int SendCount;
            public override async Task SendAsync(ArraySegment<byte> b, WebSocketMessageType t, bool e, CancellationToken c)
            {
                // Example: a second send enters while the first is still awaiting the yield, so
                // now becomes 2, MaxInFlight records 2, and the second send throws.
                int now = Interlocked.Increment(ref _inFlight);
                InterlockedMax(ref MaxInFlight, now);
                if (now > 1) throw new InvalidOperationException("concurrent SendAsync — регрессия сериализации");
                // The yield makes the send finish asynchronously, which leaves a window in which
                // an overlapping caller can be seen.
                await Task.Yield();
                Interlocked.Decrement(ref _inFlight);
                Interlocked.Increment(ref SendCount);
            }
            /// <summary>
            /// Lock-free maximum: it rereads target and retries CompareExchange until value is no
            /// larger than the current value or the swap succeeds, so concurrent callers never
            /// lower it.
            /// </summary>
            private static void InterlockedMax(ref int target, int value)
            {
                int cur;
                do { cur = target; if (value <= cur) return; }
                while (Interlocked.CompareExchange(ref target, value, cur) != cur);
            }
            /// <summary>
            /// Always Open, so the relay keeps treating this socket as live.
            /// </summary>
            public override WebSocketState State { get { return WebSocketState.Open; } }
            public override WebSocketCloseStatus? CloseStatus { get { return null; } }
            public override string CloseStatusDescription { get { return null; } }
            public override string SubProtocol { get { return null; } }
            public override void Abort() { }
            public override Task CloseAsync(WebSocketCloseStatus s, string d, CancellationToken c) { return Task.CompletedTask; }
            public override Task CloseOutputAsync(WebSocketCloseStatus s, string d, CancellationToken c) { return Task.CompletedTask; }
            public override void Dispose() { }
            /// <summary>
            /// ReceiveAsync throws, so this fake supports only the send path.
            /// </summary>
            public override Task<WebSocketReceiveResult> ReceiveAsync(ArraySegment<byte> b, CancellationToken c) { throw new NotSupportedException(); }
        }

        /// <summary>
        /// SendAsync входит и висит до явного Open или отмены — эмулирует завис конкретного клиента: держит его замок сколь
        /// угодно долго, не затрагивая других (per-socket изоляция).
        /// </summary>
        private sealed class GatedWebSocket : WebSocket
        {
            /// <summary>
            /// Number of SendAsync calls that have started; tests wait for 1 to know the sender is
            /// parked inside that socket's send.
            /// </summary>
            public int Entered;
            public override async Task SendAsync(ArraySegment<byte> b, WebSocketMessageType t, bool e, CancellationToken c)
            {
                Interlocked.Increment(ref Entered);
                // Task.Delay(-1, c) completes only on cancellation, so the wait ends when the gate
                // opens or c is cancelled. WhenAny does not throw for a cancelled delay, which is
                // why the check below is needed.
                await Task.WhenAny(_gate.Task, Task.Delay(-1, c)).ConfigureAwait(false);
                // Turns a wait ended by cancellation into OperationCanceledException, so the relay
                // sees a cancelled send rather than a successful one.
                c.ThrowIfCancellationRequested();
            }
            /// <summary>
            /// Эмулирует Abort живого сокета: переводит State в «не открыт» — как реальный WebSocket после обрыва.
            /// </summary>
            public override void Abort() { Aborted = true; }
            /// <summary>
            /// RunContinuationsAsynchronously stops the parked send's continuation from running
            /// inline on the thread that calls Open, such as TearDown.
            /// </summary>
            private readonly TaskCompletionSource _gate = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            public void Open() { _gate.TrySetResult(); }
            public bool Aborted;
            /// <summary>
            /// After Abort, State reports Aborted instead of Open.
            /// </summary>
            public override WebSocketState State { get { return Aborted ? WebSocketState.Aborted : WebSocketState.Open; } }
            public override WebSocketCloseStatus? CloseStatus { get { return null; } }
            public override string CloseStatusDescription { get { return null; } }
            public override string SubProtocol { get { return null; } }
            public override Task CloseAsync(WebSocketCloseStatus s, string d, CancellationToken c) { return Task.CompletedTask; }
            public override Task CloseOutputAsync(WebSocketCloseStatus s, string d, CancellationToken c) { return Task.CompletedTask; }
            public override void Dispose() { }
            public override Task<WebSocketReceiveResult> ReceiveAsync(ArraySegment<byte> b, CancellationToken c) { throw new NotSupportedException(); }
        }

        /// <summary>Поведенческое утверждение require#1: concurrent SendAsync на одном сокете не происходит.</summary>
        [Test]
        public async Task EnqueuePath_SerializesSends_NoConcurrentSendAsync()
        {
            var relay = MakeRelay(snapshotCap: 4, controlCap: 64);
            var ep = new IPEndPoint(IPAddress.Loopback, 50001);
            var fake = new CountingOverlapWebSocket();
            relay.RegisterEndpointForTest(ep, fake, isAuthenticated: true);

            // All 16 messages are enqueued without awaiting delivery, which gives the relay the
            // chance to start overlapping sends if it did not serialize them.
            for (int i = 0; i < 16; i++)
            {
                relay.EnqueueOutbound(new byte[] { (byte)i }, ep, OutboundKind.Control); // controlCap=64 — без overflow
            }
            await WaitUntil(() => fake.SendCount == 16, "все 16 сообщений доставлены через enqueue-путь");
            // MaxInFlight is checked separately because an overlapping send throws and is left out
            // of SendCount.
            Assert.That(fake.MaxInFlight, Is.EqualTo(1), "single-sender per endpoint → нет concurrent SendAsync на сокете (PR-6 by construction)");
        }

        /// <summary>
        /// Поведенческое утверждение require#2 + per-socket изоляция: зависший клиент не блокирует отправку здоровому.
        /// </summary>
        [Test]
        public async Task CrossClient_HealthyKeepsReceiving_WhileOtherHung()
        {
            var relay = MakeRelay(snapshotCap: 64, controlCap: 64);
            var epH = new IPEndPoint(IPAddress.Loopback, 50001);
            var epHung = new IPEndPoint(IPAddress.Loopback, 50002);
            var healthy = new CountingOverlapWebSocket();
            var hung = new GatedWebSocket();
            _toOpenOnTearDown = hung;
            relay.RegisterEndpointForTest(epH, healthy, isAuthenticated: true);
            relay.RegisterEndpointForTest(epHung, hung, isAuthenticated: true);

            // One message to the hung endpoint parks that endpoint's sender inside SendAsync
            // before the healthy client gets any traffic.
            relay.EnqueueOutbound(new byte[1], epHung, OutboundKind.Control);
            await WaitUntil(() => hung.Entered == 1, "sender зависшего клиента вошёл в send и висит");
            for (int i = 0; i < 10; i++) relay.EnqueueOutbound(new byte[] { (byte)i }, epH, OutboundKind.Control);

            await WaitUntil(() => healthy.SendCount == 10, "здоровый клиент получил все сообщения, пока другой висит (per-endpoint изоляция)");
            // Entered staying at 1 shows that the hung client's sender never started a second
            // send.
            Assert.That(hung.Entered, Is.EqualTo(1), "зависший так и держится на одном send (не продвинулся)");
        }

        /// <summary>
        /// PR-HF1: при control-overflow через enqueue-путь ReapEndpoint обязан (а) оборвать сокет (Abort) и
        /// (б) НЕ сигналить disconnect — его ровно один раз поднимет finally задачи соединения.
        /// </summary>
        [Test]
        public async Task ControlOverflow_ViaRelay_ReapsEndpoint_WithoutDirectDisconnectSignal()
        {
            var relay = MakeRelay(snapshotCap: 64, controlCap: 2);
            var endpoint = new IPEndPoint(IPAddress.Loopback, 50001);
            var hung = new GatedWebSocket();
            _toOpenOnTearDown = hung;
            relay.RegisterEndpointForTest(endpoint, hung, isAuthenticated: true);
            int disconnects = 0;
            // Counts ClientDisconnected events raised by the UDP server while the relay reaps the
            // endpoint.
            _udp.ClientDisconnected += _ => Interlocked.Increment(ref disconnects);

            // The sender takes message 1 and parks inside SendAsync, so that message no longer
            // occupies the queue.
            relay.EnqueueOutbound(new byte[] { 1 }, endpoint, OutboundKind.Control);
            await WaitUntil(() => hung.Entered == 1, "sender держит c1");
            // 3-й контрольный при cap=2 → overflow → reap: оборвать сокет, но disconnect НЕ сигналить.
            relay.EnqueueOutbound(new byte[] { 2 }, endpoint, OutboundKind.Control);
            relay.EnqueueOutbound(new byte[] { 3 }, endpoint, OutboundKind.Control);
            // Trace with cap 2: message 1 sits in the parked send, messages 2 and 3 fill the
            // queue, and message 4 is the one that overflows.
            relay.EnqueueOutbound(new byte[] { 4 }, endpoint, OutboundKind.Control);

            // Polled, so the test does not depend on whether the reap runs inside EnqueueOutbound
            // or later.
            await WaitUntil(() => hung.Aborted,
                "control overflow → ReapEndpoint → Abort");
            // Zero at this point means the reap itself raised no ClientDisconnected.
            Assert.That(disconnects, Is.Zero,
                "ReapEndpoint не владеет FIFO-disconnect: его ровно один раз поднимет finally задачи соединения");
        }

        /// <summary>
        /// Control-overflow обрывает сокет, снимает регистрацию вместе с per-socket замком и не дублирует disconnect —
        /// так finally задачи соединения сможет вернуть слот лимитера.
        /// </summary>
        [Test]
        public async Task ControlOverflow_ViaRelay_AbortsSocket_SoFinallyReleasesLimiterSlot()
        {
            // Same overflow setup as the previous test; this one also checks that the send lock
            // bookkeeping is removed.
            var relay = MakeRelay(snapshotCap: 64, controlCap: 2);
            var endpoint = new IPEndPoint(IPAddress.Loopback, 50001);
            var gated = new GatedWebSocket();
            _toOpenOnTearDown = gated;
            relay.RegisterEndpointForTest(endpoint, gated, isAuthenticated: true);
            int disconnects = 0;
            _udp.ClientDisconnected += _ => Interlocked.Increment(ref disconnects);

            relay.EnqueueOutbound(new byte[] { 1 }, endpoint, OutboundKind.Control);
            await WaitUntil(() => gated.Entered == 1, "sender держит c1");
            relay.EnqueueOutbound(new byte[] { 2 }, endpoint, OutboundKind.Control);
            relay.EnqueueOutbound(new byte[] { 3 }, endpoint, OutboundKind.Control);
            relay.EnqueueOutbound(new byte[] { 4 }, endpoint, OutboundKind.Control);

            await WaitUntil(() => gated.Aborted, "ReapEndpoint оборвал сокет (Abort) — предусловие release слота");
            // Assert.Multiple reports every failing condition together instead of stopping at the
            // first.
            Assert.Multiple(() =>
            {
                Assert.That(gated.Aborted, Is.True,
                    "reap оборвал сокет → receive-loop разблокируется → finally отработает Release (слот не течёт)");
                // Only one endpoint was registered, so a count of zero means its lock was removed
                // together with its registration.
                Assert.That(relay.SendLockCountForTest, Is.Zero,
                    "reap снял регистрацию соединения вместе с per-socket замком");
                Assert.That(disconnects, Is.Zero,
                    "disconnect не дублируется: его владельцем остаётся только finally задачи соединения");
            });
        }
    }
}
