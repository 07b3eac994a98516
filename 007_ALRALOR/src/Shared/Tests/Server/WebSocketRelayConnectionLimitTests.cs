/*
 * Exercises WebSocketRelay admission and log throttling through its test hooks. Each test builds a
 * relay over a loopback UdpServer bound to port 0. The admission tests call TryAdmitForTest with
 * 10.0.0.x addresses to check that the global cap refuses excess with 503 and that release frees
 * exactly one slot. The throttling tests share one helper, which drives a register callback 2N
 * times and checks which calls ask to log. SetUp creates the UdpServer fresh and TearDown disposes
 * it, so no socket carries over between tests.
 */
using System;
using NUnit.Framework;
using ALRALOR.Server.Network;

namespace ALRALOR.Shared.Tests.Server
{
    /// <summary>
    /// Bounded reconnect churn on the WebSocket relay.
    /// Global + per-IP caps reject excess at the relay (HTTP-style 503 via
    /// <see cref="WebSocketRelay.TryAdmitForTest"/>), acquire/release stay balanced, and a
    /// flood of events is logged only on the first and every Nth occurrence while the running
    /// counter keeps the exact total.
    /// </summary>
    [TestFixture]
    public class WebSocketRelayConnectionLimitTests
    {
        /// <summary>
        /// Recreated for every test and handed to each relay that CreateRelay builds.
        /// </summary>
        private UdpServer _udp;

        [SetUp]
        public void Setup()
        {
            _udp = new UdpServer(0, Microsoft.Extensions.Logging.Abstractions.NullLogger<UdpServer>.Instance, System.Net.IPAddress.Loopback);
        }

        [TearDown]
        public void TearDown()
        {
            _udp.Dispose();
        }

        /// <summary>
        /// Only the global and per-IP caps vary, and every other positional argument is fixed. The
        /// per-IP default of 100 is far above the global caps used here (1 or 2), so the global cap
        /// is the limit that rejects.
        /// </summary>
        private WebSocketRelay CreateRelay(int maxConnections, int maxPerIp = 100)
        {
            return new WebSocketRelay(
                Microsoft.Extensions.Logging.Abstractions.NullLogger<WebSocketRelay>.Instance,
                _udp,
                8080,
                null,
                3,
                65536,
                512,
                null,
                32,
                null,
                null,
                null,
                4,
                64,
                maxConnections,
                maxPerIp,
                1000);
        }

        /// <summary>
        /// Builds 10.0.0.n. The byte cast keeps only the low 8 bits, so 256 would wrap to 10.0.0.0.
        /// </summary>
        private static System.Net.IPAddress Ip(int n)
        {
            return new System.Net.IPAddress(new byte[] { 10, 0, 0, (byte)n });
        }

        // ---------- global + per-IP admission ----------

        [Test]
        public void Relay_RejectsBeyondGlobalCap()
        {
            using (WebSocketRelay relay = CreateRelay(maxConnections: 2))
            {
                Assert.That(relay.TryAdmitForTest(Ip(1)).Admit, Is.True);
                Assert.That(relay.TryAdmitForTest(Ip(2)).Admit, Is.True);

                var (admit, status) = relay.TryAdmitForTest(Ip(3));
                Assert.That(admit, Is.False, "Соединение сверх global cap relay должно быть отклонено.");
                Assert.That(status, Is.EqualTo(503));
            }
        }

        [Test]
        public void AcquireThenRelease_BalancesCounter()
        {
            using (WebSocketRelay relay = CreateRelay(maxConnections: 1))
            {
                System.Net.IPAddress ip = Ip(1);

                Assert.That(relay.TryAdmitForTest(ip).Admit, Is.True);
                // The same address asks again while the only global slot is held, and the refusal
                // shows that the first admit really took the slot.
                Assert.That(relay.TryAdmitForTest(ip).Admit, Is.False, "Слот занят — повторный acquire отклонён до release.");

                relay.ReleaseForTest(ip);

                Assert.That(relay.TryAdmitForTest(ip).Admit, Is.True,
                    "После release слот должен освободиться (release привязан к задаче, не к endpoint'у).");

                // Double release must NOT push the counter negative / over-admit.
                relay.ReleaseForTest(ip);
                // One slot is held but two releases are made. The admit below must succeed once
                // and the next one fail, which proves the extra release added no second slot and
                // left the count non-negative.
                relay.ReleaseForTest(ip);

                Assert.That(relay.TryAdmitForTest(ip).Admit, Is.True);
                Assert.That(relay.TryAdmitForTest(ip).Admit, Is.False,
                    "Лишних слотов от двойного release появиться не должно (global cap = 1).");
            }
        }

        // ---------- rate-limited rejection log ----------

        // Shared contract for every log-storm counter: the counter increments monotonically
        // and only the first and every Nth event after it is logged.
        private delegate bool ThrottledRegistrar(out long count);

        /// <summary>
        /// Calls register 2N times, where N is LogThrottleEveryN. The returned count must equal the
        /// 1-based call index, and shouldLog may be true only on call 1 and call N+1. If N were
        /// 100, calls 1 and 101 log and the other 198 stay silent.
        /// </summary>
        private static void AssertThrottlesFirstAndEveryNth(
            ThrottledRegistrar register,
            string what)
        {
            const int events = 2 * WebSocketRelay.LogThrottleEveryN; // first AND the (N+1)-th event are logged.
            int logged = 0;
            for (long i = 1; i <= events; i++)
            {
                long count;
                bool shouldLog = register(out count);
                Assert.That(count, Is.EqualTo(i), $"счётчик «{what}» монотонен (Interlocked.Increment).");

                if (shouldLog)
                    logged++;

                // These are the only log points within 2N calls; the next one, 2N+1, falls just
                // outside the loop.
                bool isThrottleTick = (i == 1) || (i == WebSocketRelay.LogThrottleEveryN + 1);
                Assert.That(
                    shouldLog,
                    Is.EqualTo(isThrottleTick),
                    $"«{what}» #{i}: логируется 1-е и далее каждое {WebSocketRelay.LogThrottleEveryN}-е.");
            }

            Assert.That(
                logged,
                Is.EqualTo(2),
                $"за {events} событий «{what}» залогировано ровно 2 (1-е и {WebSocketRelay.LogThrottleEveryN + 1}-е).");
        }

        [Test]
        public void RejectionLog_Throttles_FirstAndEveryNth()
        {
            WebSocketRelay relay = CreateRelay(maxConnections: 1);

            AssertThrottlesFirstAndEveryNth(
                relay.RegisterRejectionAndShouldLog,
                "отказ соединения");

            // The counter must hold all 2N registrations, not only the two that logged, so
            // throttling drops log lines but never counts.
            Assert.That(
                relay.RejectedConnectionCount,
                Is.EqualTo(2 * WebSocketRelay.LogThrottleEveryN),
                "RejectedConnectionCount учёл все отказы.");
        }

        [Test]
        public void EmptyMessageLog_Throttles_FirstAndEveryNth()
        {
            // The same contract is applied to the empty-message, violation-close and
            // connection-error counters. Each gets a fresh relay, so its first count is 1 and the
            // helper's count-equals-index check holds.
            AssertThrottlesFirstAndEveryNth(
                CreateRelay(maxConnections: 1).RegisterEmptyMessageAndShouldLog,
                "пустое сообщение");
        }

        [Test]
        public void ViolationCloseLog_Throttles_FirstAndEveryNth()
        {
            AssertThrottlesFirstAndEveryNth(
                CreateRelay(maxConnections: 1).RegisterViolationCloseAndShouldLog,
                "закрытие нарушителя");
        }

        [Test]
        public void ConnectionErrorLog_Throttles_FirstAndEveryNth()
        {
            AssertThrottlesFirstAndEveryNth(
                CreateRelay(maxConnections: 1).RegisterConnectionErrorAndShouldLog,
                "ошибка обработки соединения");
        }

    }
}
