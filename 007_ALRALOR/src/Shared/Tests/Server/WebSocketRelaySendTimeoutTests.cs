using System;
using System.Diagnostics;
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
    /// P2-1/P2-4: таймаут send в <see cref="WebSocketRelay.SendToWebSocketAsync"/> с реапом зависшего
    /// endpoint. Тест подставляет фейковый сокет, который не завершает send (back-pressure навсегда),
    /// и проверяет, что:
    /// <list type="bullet">
    /// <item><description>send обязан вернуться по таймауту, а не виснуть бесконечно;</description></item>
    /// <item><description>после таймаута endpoint и его замок сняты реапом, сокет оборван;</description></item>
    /// <item><description>BOUND #1: send на занятом замке возвращается по таймауту WaitAsync и не блокирует game-loop;</description></item>
    /// <item><description>BOUND #2: здоровый (но медленный) клиент с задержкой &lt; таймаута не реапится даже при N=1;</description></item>
    /// <item><description>после возврата из SendAsync по таймауту замок освобождается — следующий send на том же
    ///     endpoint проходит, дальше не зависает.</description></item>
    /// </list>
    /// </summary>
    [TestFixture]
    public class WebSocketRelaySendTimeoutTests
    {
        /// <summary>
        /// Фейковый WebSocket: <see cref="SendAsync"/> завершается либо по задержке <see cref="Delay"/>, либо
        /// по отмене, бросая <see cref="OperationCanceledException"/> и (при <see cref="AbortOnCancel"/>)
        /// переводя состояние в <see cref="WebSocketState.Aborted"/>.
        /// </summary>
        private sealed class HangingWebSocket : WebSocket
        {
            public TimeSpan Delay;
            public readonly bool AbortOnCancel;
            public HangingWebSocket(TimeSpan delay, bool abortOnCancel = true)
            {
                Delay = delay;
                AbortOnCancel = abortOnCancel;
            }

            private int _inFlight;
            public int MaxInFlight;
            public int SendCount;

            public int InFlight => _inFlight;
            public bool HonorCancellation = true;

            public override async Task SendAsync(ArraySegment<byte> buffer, WebSocketMessageType messageType,
                bool endOfMessage, CancellationToken cancellationToken)
            {
                // Counts sends inside this method at once; a second entry while one is in flight
                // throws, so any overlap on the socket fails the test instead of passing silently.
                var concurrent = Interlocked.Increment(ref _inFlight);
                InterlockedMax(ref MaxInFlight, concurrent);
                try
                {
                    if (concurrent > 1)
                        throw new InvalidOperationException(
                            "concurrent SendAsync на сокете — регрессия сериализации");
                    // With HonorCancellation false the delay ignores the token, so the relay's
                    // timeout cannot end this send early and the send keeps the socket busy for
                    // the full Delay.
                    if (HonorCancellation)
                        await Task.Delay(Delay, cancellationToken);
                    else
                        await Task.Delay(Delay); // отказывается от отмены — симулирует truly hung socket
                    Interlocked.Increment(ref SendCount);
                }
                catch (OperationCanceledException)
                {
                    // Only the cancellation path marks the socket Aborted; a send that finishes by
                    // delay leaves the state Open.
                    if (AbortOnCancel) _state = WebSocketState.Aborted;
                    // Rethrown so the relay sees the cancellation exactly as a real socket would
                    // report it.
                    throw;
                }
                finally
                {
                    // Runs on success, cancellation and the overlap throw alike, so InFlight
                    // returns to zero after every call.
                    Interlocked.Decrement(ref _inFlight);
                }
            }

            /// <summary>
            /// Lock-free maximum: it retries only when another thread changed target between the
            /// read and the CompareExchange, and it stops as soon as the stored value is already at
            /// least as large.
            /// </summary>
            private static void InterlockedMax(ref int target, int value)
            {
                int current;
                do
                {
                    current = target;
                    if (value <= current) break;
                } while (Interlocked.CompareExchange(ref target, value, current) != current);
            }

            /// <summary>Состояние сокета: Aborted ставится через Abort или при отмене send с AbortOnCancel.</summary>
            private WebSocketState _state = WebSocketState.Open;
            public override WebSocketState State => _state;
            public override WebSocketCloseStatus? CloseStatus => null;
            public override string? CloseStatusDescription => null;
            public override string? SubProtocol => null;
            public override void Abort() => _state = WebSocketState.Aborted;
            public override Task CloseAsync(WebSocketCloseStatus s, string? d, CancellationToken c) => Task.CompletedTask;
            public override Task CloseOutputAsync(WebSocketCloseStatus s, string? d, CancellationToken c) => Task.CompletedTask;
            public override void Dispose() { }
            public override Task<WebSocketReceiveResult> ReceiveAsync(ArraySegment<byte> buffer, CancellationToken c) =>
                throw new NotSupportedException();
        }

        private UdpServer _udp = null!;
        private WebSocketRelay _relay = null!;

        /// <summary>
        /// Фабрика relay с заданными таймаутом и N и очисткой ресурсов в TearDown.
        /// </summary>
        private WebSocketRelay MakeRelay(TimeSpan sendTimeout, int reapAfter)
        {
            // Port 0 lets the OS pick a free port, so test runs don't clash on a fixed UDP port.
            _udp = new UdpServer(0, NullLogger<UdpServer>.Instance, IPAddress.Loopback);
            _relay = new WebSocketRelay(NullLogger<WebSocketRelay>.Instance, _udp, 8080,
                sendTimeout: sendTimeout, reapAfter: reapAfter);
            return _relay;
        }

        [TearDown]
        public void TearDown()
        {
            _relay?.Dispose();
            _udp?.Dispose();
        }

        private static async Task WaitUntil(Func<bool> condition, TimeSpan timeout)
        {
            // Polls every 5 ms until the condition holds or the time runs out; the final check
            // fails the test with a message instead of leaving it hanging.
            var deadline = DateTime.UtcNow + timeout;
            while (!condition() && DateTime.UtcNow < deadline) await Task.Delay(5);
            Assert.That(condition(), Is.True, "ожидаемое условие не наступило за отведённое время");
        }

        [Test]
        public async Task HungSend_ReturnsWithinTimeout_AndReapsEndpoint()
        {
            var relay = MakeRelay(TimeSpan.FromMilliseconds(200), reapAfter: 1);

            var endpoint = new IPEndPoint(IPAddress.Loopback, 50001);
            var fake = new HangingWebSocket(TimeSpan.FromSeconds(30)); // truly hung socket
            relay.RegisterEndpointForTest(endpoint, fake);

            int disconnects = 0;
            _udp.ClientDisconnected += _ => Interlocked.Increment(ref disconnects);

            var sw = Stopwatch.StartNew();
            // The fake socket would hold this send for 30 s, so only the relay's 200 ms timeout
            // can make it return in time.
            await relay.SendToWebSocketAsync(new byte[] { 1 }, endpoint);
            sw.Stop();

            // send вернулся по таймауту (200мс), а не висит на 30с back-pressure.
            Assert.That(sw.Elapsed, Is.LessThan(TimeSpan.FromSeconds(5)),
                "bounded send обязан вернуться по таймауту, а не виснуть на back-pressure 30с");
            Assert.Multiple(() =>
            {
                // reapAfter=1 → первый же промах реапит endpoint; сокет оборван.
                Assert.That(fake.State, Is.EqualTo(WebSocketState.Aborted), "зависший сокет оборван реапом");
                Assert.That(relay.SendLockCountForTest, Is.Zero, "endpoint и его замок сняты реапом");
                // The reap itself never raises ClientDisconnected; tests on the miss threshold
                // rely on this count staying zero.
                Assert.That(disconnects, Is.Zero, "реап не дублирует disconnect; сигнал принадлежит finally задачи соединения");
            });
        }

        /// <summary>
        /// Корректность пути #1: после возврата из SendAsync по таймауту замок освобождается, и
        /// следующий send на том же endpoint работает, а НЕ висит на WaitAsync.
        /// </summary>
        [Test]
        public async Task SemaphoreReleasedAfterTimeout_SubsequentSendProceeds_NoOverlap()
        {
            var relay = MakeRelay(TimeSpan.FromMilliseconds(150), reapAfter: 5);

            var endpoint = new IPEndPoint(IPAddress.Loopback, 50002);
            // abortOnCancel false keeps the socket Open after the timeout, so the first miss does
            // not reap it and the same socket gets the second send.
            var fake = new HangingWebSocket(TimeSpan.FromSeconds(30), abortOnCancel: false);
            relay.RegisterEndpointForTest(endpoint, fake);

            // Первый send: SendAsync виснет. Он уходит по таймауту через 150мс и возвращается.
            await relay.SendToWebSocketAsync(new byte[] { 1 }, endpoint);

            // Delay is read when SendAsync starts, so changing it here affects only the next send.
            fake.Delay = TimeSpan.FromMilliseconds(1); // вторая отправка быстрая
            var sw = Stopwatch.StartNew();
            await relay.SendToWebSocketAsync(new byte[] { 2 }, endpoint);
            sw.Stop();

            // Если замок не освобождён, второй send висел бы на WaitAsync.
            Assert.That(sw.Elapsed, Is.LessThan(TimeSpan.FromSeconds(5)),
                "семафор освобождён после таймаута — следующий send не виснет на WaitAsync");
            // The first send was cancelled before it could count, so a count of 1 shows the second
            // send really reached the socket.
            Assert.That(fake.SendCount, Is.EqualTo(1), "успешно завершился только быстрый send #2");
            Assert.That(fake.MaxInFlight, Is.EqualTo(1), "нет concurrent SendAsync на сокете на timeout-пути (защита PR-6)");
        }

        [Test]
        public async Task HealthySlowClient_DelayBelowTimeout_NotDropped()
        {
            var relay = MakeRelay(TimeSpan.FromMilliseconds(500), reapAfter: 1);

            var endpoint = new IPEndPoint(IPAddress.Loopback, 50003);
            // 60 ms per send stays well under the 500 ms timeout, so even with reapAfter 1 no send
            // may count as a miss.
            var fake = new HangingWebSocket(TimeSpan.FromMilliseconds(60));
            relay.RegisterEndpointForTest(endpoint, fake);

            bool disconnected = false;
            _udp.ClientDisconnected += _ => disconnected = true;

            // 4 малых send'а, каждый хорошо под таймаутом: медленный, но здоровый клиент.
            for (int i = 0; i < 4; i++)
                await relay.SendToWebSocketAsync(new byte[] { (byte)i }, endpoint);

            Assert.That(disconnected, Is.False, "здоровый медленный клиент (delay < timeout) не реапается даже при reapAfter=1");
            Assert.That(fake.SendCount, Is.EqualTo(4), "все 4 send'а успешно завершились");
        }

        [Test]
        public async Task ReapOnlyAfterNConsecutiveFailures_SuccessResetsCounter()
        {
            var relay = MakeRelay(TimeSpan.FromMilliseconds(120), reapAfter: 3);

            var endpoint = new IPEndPoint(IPAddress.Loopback, 50004);
            // abortOnCancel false keeps the socket Open after each timeout, so only the miss
            // counter decides when the endpoint is reaped, not the early reap on an Aborted
            // socket.
            var fake = new HangingWebSocket(TimeSpan.FromSeconds(30), abortOnCancel: false);
            relay.RegisterEndpointForTest(endpoint, fake);

            int disconnects = 0;
            _udp.ClientDisconnected += _ => Interlocked.Increment(ref disconnects);

            await relay.SendToWebSocketAsync(new byte[] { 1 }, endpoint);
            await relay.SendToWebSocketAsync(new byte[] { 2 }, endpoint);
            Assert.That(disconnects, Is.Zero, "2 промаха < порог 3 — не реапим");
            Assert.That(relay.SendLockCountForTest, Is.EqualTo(1), "регистрация ещё жива до порога");

            // успех сбрасывает серию
            fake.Delay = TimeSpan.FromMilliseconds(1);
            await relay.SendToWebSocketAsync(new byte[] { 3 }, endpoint);
            Assert.That(disconnects, Is.Zero, "успех сбросил серию промахов");

            // ещё 2 промаха < порог снова
            fake.Delay = TimeSpan.FromSeconds(30);
            await relay.SendToWebSocketAsync(new byte[] { 4 }, endpoint);
            await relay.SendToWebSocketAsync(new byte[] { 5 }, endpoint);
            Assert.That(disconnects, Is.Zero, "ещё 2 промаха < порог");

            // 3-й промах подряд → реап
            await relay.SendToWebSocketAsync(new byte[] { 6 }, endpoint);

            Assert.Multiple(() =>
            {
                Assert.That(relay.SendLockCountForTest, Is.Zero, "3-й промах подряд → регистрация снята реапом");
                Assert.That(fake.State, Is.EqualTo(WebSocketState.Aborted), "3-й промах подряд → сокет оборван");
                // Each endpoint has its own lock, so a lock count of zero means this only
                // registration was removed.
                Assert.That(disconnects, Is.Zero, "сам реап FIFO-disconnect не поднимает");
            });
        }

        /// <summary>
        /// Реап при Aborted сокете — даже до достижения порога: сокет уже мёртв, capacity-FIFO не должен
        /// ждать N таймаутов, чтобы вытеснить уже-дохлый endpoint.
        /// </summary>
        [Test]
        public async Task ReapImmediatelyWhenSocketAborted_BeforeReachingNStrikes()
        {
            var relay = MakeRelay(TimeSpan.FromMilliseconds(120), reapAfter: 5);

            var endpoint = new IPEndPoint(IPAddress.Loopback, 50005);
            // abortOnCancel true sets the socket to Aborted on the first timeout, and that state
            // alone triggers the reap although the miss count is still 1 of 5.
            var fake = new HangingWebSocket(TimeSpan.FromSeconds(30), abortOnCancel: true);
            relay.RegisterEndpointForTest(endpoint, fake);

            int disconnects = 0;
            _udp.ClientDisconnected += _ => Interlocked.Increment(ref disconnects);

            await relay.SendToWebSocketAsync(new byte[] { 1 }, endpoint);

            Assert.Multiple(() =>
            {
                Assert.That(relay.SendLockCountForTest, Is.Zero, "Aborted-сокет реапится на 1-м промахе несмотря на reapAfter=5");
                Assert.That(disconnects, Is.Zero, "сам реап FIFO-disconnect не поднимает");
            });
        }

        /// <summary>
        /// Если сокет уже не <see cref="WebSocketState.Open"/>, relay не вызывает <see cref="WebSocket.SendAsync"/>,
        /// а сразу реапит endpoint.
        /// </summary>
        [Test]
        public async Task SendToPreAbortedSocket_ReapsWithoutCallingSendAsync()
        {
            var relay = MakeRelay(TimeSpan.FromMilliseconds(200), reapAfter: 3);

            var endpoint = new IPEndPoint(IPAddress.Loopback, 50006);
            var fake = new HangingWebSocket(TimeSpan.FromMilliseconds(1));
            // Aborted before registration, so the relay finds a socket that is not Open on its
            // first send attempt.
            fake.Abort(); // сокет уже Aborted ДО отправки
            relay.RegisterEndpointForTest(endpoint, fake);

            int disconnects = 0;
            _udp.ClientDisconnected += _ => Interlocked.Increment(ref disconnects);

            await relay.SendToWebSocketAsync(new byte[] { 1 }, endpoint);

            Assert.Multiple(() =>
            {
                // SendCount would be 1 if SendAsync had run, since the 1 ms delay finishes well
                // before the 200 ms timeout.
                Assert.That(fake.SendCount, Is.Zero, "SendAsync не вызывается на не-Open сокете (ранний реап)");
                Assert.That(relay.SendLockCountForTest, Is.Zero, "не-Open сокет снят через раннюю ветку реапа");
                Assert.That(disconnects, Is.Zero, "ранний реап FIFO-disconnect не поднимает");
            });
        }

        /// <summary>
        /// Контеншн на замке send: send #2 ждёт <c>WaitAsync</c> до таймаута и возвращается, не блокируя
        /// бесконечно; плюс invariant "нет overlap на сокете" сохраняется: пока send #2 ждёт WaitAsync,
        /// send #1 ещё внутри SendAsync — второй SendAsync не вызывается.
        /// </summary>
        [Test]
        public async Task WaitAsyncContention_SecondSenderReturnsByTimeout_NoOverlap_NoFalseReap()
        {
            const int waitMs = 150;
            var sendTimeout = TimeSpan.FromMilliseconds(waitMs);
            var relay = MakeRelay(sendTimeout, reapAfter: 3);

            var endpoint = new IPEndPoint(IPAddress.Loopback, 50007);
            // holder.Delay > таймаута: send #2 не получит семафор вовремя и вернётся по wall-clock.
            // Сам holder не honor cancellation: эмулирует truly hung socket, чтобы #1 не выходил быстро.
            var holder = new HangingWebSocket(TimeSpan.FromMilliseconds(800), abortOnCancel: false)
            {
                HonorCancellation = false
            };
            relay.RegisterEndpointForTest(endpoint, holder);

            IPEndPoint? disconnected = null;
            _udp.ClientDisconnected += ep => disconnected = ep;

            var send1 = relay.SendToWebSocketAsync(new byte[] { 1 }, endpoint);
            // Waits until the first send is really inside SendAsync and holds the lock; otherwise
            // the second send could take the lock first and the test would measure nothing.
            await WaitUntil(() => holder.InFlight == 1, TimeSpan.FromSeconds(2));

            var sw = Stopwatch.StartNew();
            await relay.SendToWebSocketAsync(new byte[] { 2 }, endpoint);
            sw.Stop();

            // send #2 должен был дождаться истечения WaitAsync (~150мс), а не вернуться сразу
            Assert.That(sw.Elapsed, Is.GreaterThanOrEqualTo(TimeSpan.FromMilliseconds(waitMs - 30)),
                "send #2 ждал семафор до таймаута WaitAsync (не мгновенный возврат)");
            // но НЕ должен висеть навсегда — BOUND #1 на семафоре разблокирует loop-поток
            Assert.That(sw.Elapsed, Is.LessThan(TimeSpan.FromSeconds(5)),
                "send #2 НЕ виснет бесконечно на WaitAsync — BOUND #1 разблокировал loop-поток (путь #3)");

            // и, главное, никогда не вызывается SendAsync concurrent — invariant ONE-socket-ONE-send
            Assert.That(holder.MaxInFlight, Is.EqualTo(1),
                "send #2 не вошёл в SendAsync пока holder в полёте — нет overlap на сокете (PR-6)");
            // A lock-wait timeout is the first miss out of three, so the endpoint must stay
            // registered and no disconnect is raised.
            Assert.That(disconnected, Is.Null, "один WaitAsync-таймаут при reapAfter=3 не реапит живой endpoint (защита initial-sync)");

            // Gives the first send up to 3 s to finish its 800 ms delay before TearDown disposes
            // the relay; the test does not depend on how it ends.
            await Task.WhenAny(send1, Task.Delay(TimeSpan.FromSeconds(3)));
        }
    }
}
