/*
 * Checks the relay's health answer both by calling BuildHealthResponse directly and over HTTP
 * against a listener on a free loopback port. Status and body follow state set through hooks: a
 * staleness provider, a stop-reason provider, and a next connection id pushed up to
 * ConnectionIdCapacityForTest. A stale tick and exhausted ids each give 503 with distinct bodies.
 * A stop reason with a fresh tick gives 200 with the reason as body, and a stale tick takes
 * precedence over a stop reason. SetUp builds a shared relay with only the required arguments; the
 * HTTP test builds its own with health HTTP and content headers enabled.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using NUnit.Framework;
using ALRALOR.Server.Network;

namespace ALRALOR.Shared.Tests.Server
{
    /// <summary>
    /// Provider-driven HTTP health over the raw listener.
    /// <see cref="WebSocketRelay.BuildHealthResponse"/> must answer 200 OK when no staleness
    /// provider is wired (back-compat), and 503 + "STALE" when the provider reports a
    /// non-advancing tick (external monitoring / LB signal). The listener is started on a
    /// loopback port, fetched with a real <see cref="HttpClient"/>, then disposed.
    /// </summary>
    [TestFixture]
    public class WebSocketRelayHealthTests
    {
        private UdpServer _udp;
        /// <summary>
        /// This shared relay has no providers wired, so it starts in the default healthy state.
        /// </summary>
        private WebSocketRelay _relay;

        [SetUp]
        public void Setup()
        {
            _udp = new UdpServer(0, Microsoft.Extensions.Logging.Abstractions.NullLogger<UdpServer>.Instance, IPAddress.Loopback);
            _relay = new WebSocketRelay(
                Microsoft.Extensions.Logging.Abstractions.NullLogger<WebSocketRelay>.Instance,
                _udp,
                8080);
        }

        [TearDown]
        public void TearDown()
        {
            _relay.Dispose();
            _udp.Dispose();
        }

        /// <summary>
        /// Each case gives the expected body and status. The same string also chooses which hook
        /// the test sets, so it is both the scenario and the expected response.
        /// </summary>
        [TestCase("OK", 200)]
        [TestCase("STALE", 503)]
        [TestCase("NO_CONNECTION_IDS", 503)]
        [TestCase("ClockRangeExhausted last_tick=281474976710654", 200)]
        public async Task HttpHealthIncludesPassportWithOriginalResponse(string body, int status)
        {
            // A fixed 40-character revision and 64-character digest are passed in, and every
            // response must echo them back as headers.
            string revision = new string('a', 40);
            string sha256 = new string('b', 64);
            WebSocketRelay relay = new WebSocketRelay(
                Microsoft.Extensions.Logging.Abstractions.NullLogger<WebSocketRelay>.Instance,
                _udp,
                8080,
                healthHttpEnabled: true,
                contentRevision: revision,
                contentSha256: sha256);

            try
            {
                // The provider returns true only in the STALE case, so every other case runs with
                // a fresh tick.
                relay.SetSimulationStaleProvider(() => body == "STALE");
                // Setting the next id to the capacity leaves no ids to hand out, which health
                // reports as NO_CONNECTION_IDS with 503.
                if (body == "NO_CONNECTION_IDS")
                    relay.SetNextConnectionIdForTest(relay.ConnectionIdCapacityForTest);
                if (body.StartsWith("ClockRangeExhausted", StringComparison.Ordinal))
                    relay.SetSimulationStopReasonProvider(() => body);

                // Binds a TcpListener to port 0, reads the assigned port, stops the listener, then
                // starts the relay on exactly that port. Something else may take the port in
                // between, so up to 10 attempts are made. Port is reset to 0 after each failure so
                // the assertion below catches the case where all attempts failed.
                int port = 0;
                for (int attempt = 0; attempt < 10; attempt++)
                {
                    TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
                    probe.Start();
                    port = ((IPEndPoint)probe.LocalEndpoint).Port;
                    probe.Stop();
                    if (relay.TryStartOnExactPort(port))
                        break;
                    port = 0;
                }
                Assert.That(port, Is.Not.Zero);

                using HttpClient client = new HttpClient
                {
                    Timeout = TimeSpan.FromSeconds(5)
                };

                using HttpResponseMessage response = await client.GetAsync($"http://127.0.0.1:{port}/health");

                Assert.That((int)response.StatusCode, Is.EqualTo(status));
                Assert.That(response.Content.Headers.ContentType?.ToString(), Is.EqualTo("text/plain"));
                // Comparing raw bytes requires the body to be exactly the UTF-8 case string, with
                // no trailing newline or extra text.
                Assert.That(await response.Content.ReadAsByteArrayAsync(), Is.EqualTo(System.Text.Encoding.UTF8.GetBytes(body)));
                // Each header must appear exactly once with the constructor's value, whatever the
                // status code, including the 503 cases.
                Assert.That(response.Headers.GetValues("X-U2-Content-Revision"), Is.EqualTo(new[] { revision }));
                Assert.That(response.Headers.GetValues("X-U2-Content-Sha256"), Is.EqualTo(new[] { sha256 }));
            }
            finally
            {
                // Disposed in finally because this relay is separate from the one TearDown
                // disposes, so a failed assertion does not leave its listener open.
                relay.Dispose();
            }
        }

        [Test]
        public void Health_NoProvider_Returns200Ok()
        {
            // explicit: keep the default (no staleness wired) determinate — must be healthy.
            var (code, body) = _relay.BuildHealthResponse();

            Assert.That(code, Is.EqualTo(200), "без провайдера staleness — всегда healthy (back-compat)");
            Assert.That(body, Is.EqualTo("OK"));
        }

        [Test]
        public void Health_StaleTick_Returns503()
        {
            // A provider that always reports stale stands in for a tick that has stopped
            // advancing.
            _relay.SetSimulationStaleProvider(() => true);

            var (code, body) = _relay.BuildHealthResponse();

            Assert.That(code, Is.EqualTo(503), "stale tick → 503 для внешнего мониторинга");
            Assert.That(body, Is.EqualTo("STALE"));
        }

        [Test]
        public void Health_FreshTick_Returns200Ok()
        {
            // Провайдер wired, но тик свежий (false) — здоровье не пострадало.
            _relay.SetSimulationStaleProvider(() => false);

            var (code, body) = _relay.BuildHealthResponse();

            Assert.That(code, Is.EqualTo(200), "продвигающийся tick → 200 OK");
            Assert.That(body, Is.EqualTo("OK"));
        }

        [Test]
        public void Health_ConnectionIdsExhausted_Returns503_WithBodyDistinctFromStale()
        {
            _relay.SetSimulationStaleProvider(() => false);
            // Ids are exhausted while the tick is fresh. The body must name this cause so an
            // operator can tell it apart from both OK and STALE.
            _relay.SetNextConnectionIdForTest(_relay.ConnectionIdCapacityForTest);

            var (code, body) = _relay.BuildHealthResponse();

            Assert.That(code, Is.EqualTo(503),
                "идентичностей нет, каждому подключающемуся отвечают отказом, а здоровье говорит «здоров» — " +
                "внешний мониторинг и балансировщик считают узел рабочим");
            Assert.That(body, Is.Not.EqualTo("OK"), "тело обязано отличаться от здорового");
            Assert.That(body, Is.Not.EqualTo("STALE"),
                "тело совпало с сигналом остановившегося tick'а — две разные причины отказа стали неразличимы для оператора");
            Assert.That(body, Is.EqualTo("NO_CONNECTION_IDS"));
        }

        [Test]
        public void Health_ConnectionIdsExhausted_ThenReplenished_ReturnsBackTo200Ok()
        {
            _relay.SetNextConnectionIdForTest(_relay.ConnectionIdCapacityForTest);
            Assert.That(_relay.BuildHealthResponse().StatusCode, Is.EqualTo(503), "предпосылка сценария: состояние «выдавать нечем» действительно наступило");

            // Resetting the next id to 0 makes the whole range available again, and health returns
            // to 200 OK. This shows the state is read on each call rather than latched.
            _relay.SetNextConnectionIdForTest(0L);

            var (code, body) = _relay.BuildHealthResponse();

            Assert.That(code, Is.EqualTo(200), "идентичности снова есть → 200 OK");
            Assert.That(body, Is.EqualTo("OK"));
        }

        [Test]
        public void TerminalClockIsDistinctFromHangAndKeepsHealthLive()
        {
            // A fresh tick plus a stop reason yields 200 with the reason verbatim as body.
            // Switching the same relay's provider to stale then yields 503 STALE, so staleness
            // wins over the stop reason.
            _relay.SetSimulationStaleProvider(() => false);
            _relay.SetSimulationStopReasonProvider(() =>
                "ClockRangeExhausted last_tick=281474976710654");

            Assert.That(_relay.BuildHealthResponse(), Is.EqualTo(
                (200, "ClockRangeExhausted last_tick=281474976710654")));

            _relay.SetSimulationStaleProvider(() => true);
            Assert.That(_relay.BuildHealthResponse(), Is.EqualTo((503, "STALE")));
        }
    }
}
