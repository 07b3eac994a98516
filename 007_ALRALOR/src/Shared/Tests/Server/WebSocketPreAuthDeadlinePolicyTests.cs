/*
 * Tests pin the deadline that WebSocketRelay applies before a client's handshake is accepted. They
 * check the default values and how those defaults order against the first-message and receive
 * stall timeouts. They check how the environment string is parsed (blank gives the default, zero
 * disables, malformed input throws an error naming the variable) and how the constructor clamps or
 * rejects the TimeSpan it receives. Other tests drive ClientConnection through an injected
 * timestamp provider to show that acceptance and its timestamp appear together and stay fixed
 * after the first success, that IsAcceptedByPreAuthDeadline counts the deadline inclusively in
 * Stopwatch ticks, and that MonotonicDeadline counts from one origin. SetUp builds a fresh
 * UdpServer and logger for each test, and TearDown disposes the server.
 */
using System;
using System.Diagnostics;
using System.Threading;
using NUnit.Framework;
using Microsoft.Extensions.Logging.Abstractions;
using ALRALOR.Server.Network;
using ALRALOR.Shared.Network;

namespace ALRALOR.Shared.Tests.Server
{
    /// <summary>
    /// Регресс B3: политика WebSocket-рукопожатия до ConnectionRequest.
    /// </summary>
    [TestFixture]
    public class WebSocketPreAuthDeadlinePolicyTests
    {
        /// <summary>Абсолютный потолок pre-auth из аудита B3 (10 с).</summary>
        private const int AuditPreAuthCeilingMs = 10000;

        /// <summary>
        /// Exists only because the WebSocketRelay constructor requires a UdpServer; it is created
        /// per test and disposed in TearDown.
        /// </summary>
        private UdpServer _udp;

        /// <summary>
        /// Collects warnings so the clamp tests can search them for the environment variable name
        /// and the expected phrase.
        /// </summary>
        private CapturingLogger<WebSocketRelay> _log;

        [SetUp]
        public void Setup()
        {
            // Port 0 — только для конструктора UdpServer; WebSocket-сервер в тестах не стартуем.
            _udp = new UdpServer(0, NullLogger<UdpServer>.Instance, System.Net.IPAddress.Loopback);
            _log = new CapturingLogger<WebSocketRelay>();
        }

        [TearDown]
        public void TearDown()
        {
            _udp.Dispose();
        }

        [Test]
        public void DefaultPreAuthDeadline_IsTenSeconds_BetweenB2PhaseThresholds()
        {
            // No timeout argument is passed, so EffectivePreAuthHandshakeTimeout shows what the
            // constructor picks by default.
            using var relay = new WebSocketRelay(_log, _udp, 8080);

            Assert.That(
                WebSocketRelay.DefaultPreAuthHandshakeTimeoutMs,
                Is.EqualTo(AuditPreAuthCeilingMs),
                "§14 требует закрыть соединение без валидного ConnectionRequest не позже 10 секунд");

            // Together with the next assertion this fixes the order first-message stall < pre-auth
            // deadline < receive stall. A silent client is dropped by the first-message rule
            // first, and a client that sends messages but never authenticates is dropped by the
            // pre-auth deadline before the receive stall fires.
            Assert.That(
                WebSocketRelay.DefaultFirstMessageStallTimeoutMs,
                Is.LessThan(WebSocketRelay.DefaultPreAuthHandshakeTimeoutMs),
                "на дефолтах B2 строже для молчащего клиента: первое целое сообщение ждут 5 с, а валидное рукопожатие — 10 с");

            Assert.That(
                WebSocketRelay.DefaultPreAuthHandshakeTimeoutMs,
                Is.LessThan(WebSocketRelay.DefaultReceiveStallTimeoutMs),
                "после любого целого сообщения B2 переходит на рабочие 15 с, но pre-auth дедлайн остаётся абсолютным и снимает неаутентифицированного клиента раньше");

            Assert.That(
                relay.EffectivePreAuthHandshakeTimeout,
                Is.EqualTo(TimeSpan.FromMilliseconds(AuditPreAuthCeilingMs)));
        }

        /// <summary>
        /// Null, empty and whitespace-only values all count as unset and fall back to the default.
        /// </summary>
        [TestCase(null)]
        [TestCase("")]
        [TestCase("   ")]
        public void UnsetPreAuthEnv_UsesDefault(string raw)
        {
            Assert.That(
                WebSocketRelay.ParsePreAuthHandshakeTimeoutMs(raw),
                Is.EqualTo(WebSocketRelay.DefaultPreAuthHandshakeTimeoutMs));
        }

        /// <summary>
        /// Values above the ceiling, such as 20000, still parse unchanged; only the constructor
        /// limits them, as the clamp test below shows.
        /// </summary>
        [TestCase("1", 1)]
        [TestCase("750", 750)]
        [TestCase("10000", 10000)]
        [TestCase("20000", 20000)]
        public void PositiveIntegerPreAuthEnv_IsParsed_ForConstructorClamping(string raw, int expected)
        {
            Assert.That(WebSocketRelay.ParsePreAuthHandshakeTimeoutMs(raw), Is.EqualTo(expected));
        }

        [Test]
        public void ZeroPreAuthEnv_DisablesDeadline_ForOperationalRollback()
        {
            // Zero is distinct from unset: it comes back as zero rather than the default.
            Assert.That(
                WebSocketRelay.ParsePreAuthHandshakeTimeoutMs("0"),
                Is.Zero,
                "§14 сохраняет аварийный откат: явный ноль возвращает транспорт к прежнему поведению");
        }

        /// <summary>
        /// Negative, non-numeric and fractional input, and 2147483648 (one past int.MaxValue), all
        /// throw instead of falling back to the default.
        /// </summary>
        [TestCase("-1")]
        [TestCase("abc")]
        [TestCase("1.5")]
        [TestCase("2147483648")]
        public void InvalidConfiguredPreAuthEnv_RefusesStartup(string raw)
        {
            var error = Assert.Throws<InvalidOperationException>(
                () => WebSocketRelay.ParsePreAuthHandshakeTimeoutMs(raw));

            Assert.That(
                error!.Message,
                Does.Contain(WebSocketRelay.EnvPreAuthHandshakeTimeoutMs),
                "отказ старта обязан назвать оператору переменную, которую нужно исправить");
        }

        [Test]
        public void PreAuthDeadlineAboveAuditCeiling_IsClamped_WithWarning()
        {
            // int.MaxValue milliseconds is far above the ceiling, so the effective value must
            // equal MaxAllowedPreAuthHandshakeTimeoutMs and a warning must be logged.
            using var relay = new WebSocketRelay(
                _log, _udp, 8080,
                preAuthHandshakeTimeout: TimeSpan.FromMilliseconds(int.MaxValue));

            Assert.That(
                relay.EffectivePreAuthHandshakeTimeout.TotalMilliseconds,
                Is.EqualTo(WebSocketRelay.MaxAllowedPreAuthHandshakeTimeoutMs));
            Assert.That(
                _log.Warnings,
                Has.Some.Contains(WebSocketRelay.EnvPreAuthHandshakeTimeoutMs)
                    .And.Contains("урезан"));
        }

        [Test]
        public void PositiveSubMillisecondPreAuthDeadline_IsClampedToOneMillisecond_WithWarning()
        {
            // One tick is 100 ns, which is positive but under a millisecond; it is raised to 1 ms
            // rather than truncated to zero, which would switch the deadline off.
            using var relay = new WebSocketRelay(
                _log, _udp, 8080,
                preAuthHandshakeTimeout: TimeSpan.FromTicks(1));

            Assert.That(
                relay.EffectivePreAuthHandshakeTimeout,
                Is.EqualTo(TimeSpan.FromMilliseconds(1)));
            Assert.That(
                _log.Warnings,
                Has.Some.Contains(WebSocketRelay.EnvPreAuthHandshakeTimeoutMs)
                    .And.Contains("меньше миллисекунды"));
        }

        [TestCase(-1)]
        public void NegativePreAuthDeadline_RefusesConstruction(int milliseconds)
        {
            // The using sits inside the lambda, so a relay is disposed if construction
            // unexpectedly succeeds.
            Assert.Throws<ArgumentOutOfRangeException>(
                () =>
                {
                    using var relay = new WebSocketRelay(
                        _log, _udp, 8080,
                        preAuthHandshakeTimeout: TimeSpan.FromMilliseconds(milliseconds));
                });
        }

        [Test]
        public void ZeroPreAuthDeadline_DisablesPolicy_ForOperationalRollback()
        {
            using var relay = new WebSocketRelay(
                _log, _udp, 8080,
                preAuthHandshakeTimeout: TimeSpan.Zero);

            Assert.That(
                relay.EffectivePreAuthHandshakeTimeout,
                Is.EqualTo(TimeSpan.Zero),
                "нулевой sentinel обязан дойти до receive-loop, а не превратиться в дефолт или 1 мс");
        }

        [Test]
        public void AcceptanceSnapshot_PublishesSuccessAndTimestampAsOneFact()
        {
            // The provider returns a fixed 123456, so the published timestamp can be compared
            // exactly.
            var connection = new ClientConnection(
                1u,
                new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, 50001),
                null,
                timestampProvider: () => 123_456L);

            Assert.That(
                connection.AcceptedAtTimestamp,
                Is.Null,
                "до успеха согласованного снимка accepted+timestamp нет");

            // Setting IsAccepted to true is what calls the provider and fills AcceptedAtTimestamp.
            connection.IsAccepted = true;

            Assert.That(
                connection.AcceptedAtTimestamp,
                Is.EqualTo(123_456L),
                "успех и его метка обязаны публиковаться одним наблюдаемым состоянием");
            Assert.That(connection.IsAccepted, Is.True);
        }

        [Test]
        public void AcceptanceSnapshot_DoesNotExposeFalseBetweenTimestampCaptureAndPublication()
        {
            // The first two events hold the setter inside the provider, and the last two track the
            // reader thread's progress.
            using var timestampProviderEntered = new ManualResetEventSlim();
            using var releaseTimestampProvider = new ManualResetEventSlim();
            using var readerStarted = new ManualResetEventSlim();
            using var readerCompleted = new ManualResetEventSlim();

            var connection = new ClientConnection(
                1u,
                new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, 50001),
                null,
                timestampProvider: () =>
                {
                    timestampProviderEntered.Set();
                    // Parks the setter after it has entered the provider but before acceptance is
                    // published, opening the window the test probes.
                    releaseTimestampProvider.Wait();
                    return 123_456L;
                });

            // Background threads keep a hung thread from holding the test process open.
            var setter = new Thread(() => connection.IsAccepted = true)
            {
                IsBackground = true
            };
            // Written by the reader thread and read only after it has been joined.
            var observed = default((bool Accepted, long? Timestamp));
            var reader = new Thread(() =>
            {
                readerStarted.Set();
                observed = (connection.IsAccepted, connection.AcceptedAtTimestamp);
                readerCompleted.Set();
            })
            {
                IsBackground = true
            };

            // The InFlight flags tell finally which threads to join; the Joined flags start true
            // so a thread that never started does not fail the final checks.
            bool setterInProvider = false;
            bool readerInFlight = false;
            bool setterJoined = true;
            bool readerJoined = true;

            try
            {
                setter.Start();
                setterInProvider = true;
                Assert.That(
                    timestampProviderEntered.Wait(TimeSpan.FromSeconds(2)),
                    Is.True,
                    "setter обязан войти в окно между timestamp-provider и публикацией снимка");

                reader.Start();
                readerInFlight = true;
                Assert.That(readerStarted.Wait(TimeSpan.FromSeconds(2)), Is.True);

                // Within 2 s the reader must either have finished or be blocked in a wait state.
                Assert.That(
                    SpinWait.SpinUntil(
                        () => readerCompleted.IsSet
                            || (reader.ThreadState & System.Threading.ThreadState.WaitSleepJoin) != 0,
                        TimeSpan.FromSeconds(2)),
                    Is.True,
                    "reader обязан либо завершить старое lock-free чтение, либо ждать атомарную публикацию");
                // Finishing here would mean the reader read the connection while the setter was
                // still held in the provider, that is, before publication.
                Assert.That(
                    readerCompleted.IsSet,
                    Is.False,
                    "пока setter публикует acceptance, reader не вправе увидеть промежуточное false/null состояние");
            }
            finally
            {
                // The provider is released first so the setter can publish and a blocked reader
                // can continue; otherwise both Joins would time out.
                releaseTimestampProvider.Set();
                if (setterInProvider)
                    setterJoined = setter.Join(TimeSpan.FromSeconds(2));
                if (readerInFlight)
                    readerJoined = reader.Join(TimeSpan.FromSeconds(2));
            }

            // The reader must have seen true and 123456, proving it waited for the full
            // publication instead of reading an intermediate state.
            Assert.Multiple(() =>
            {
                Assert.That(setterJoined, Is.True, "setter обязан завершиться после снятия provider-barrier");
                Assert.That(readerJoined, Is.True, "reader обязан завершиться после атомарной публикации");
                Assert.That(observed.Accepted, Is.True);
                Assert.That(observed.Timestamp, Is.EqualTo(123_456L));
            });
        }

        [Test]
        public void NativeDeadline_AfterPreAuthWin_RemainsAnchoredToOriginalAbsoluteOrigin()
        {
            // Times are Stopwatch ticks. Receive starts 7 s after the origin and acceptance comes
            // at 9 s, so a 10 s deadline leaves 3 s and then 1 s, both measured from the same
            // origin.
            long originTimestamp = 1_000_000L;
            long receiveStartedAt = originTimestamp + 7L * Stopwatch.Frequency;
            long preAuthWonAt = originTimestamp + 9L * Stopwatch.Frequency;
            var deadline = new MonotonicDeadline(originTimestamp, TimeSpan.FromSeconds(10));

            Assert.That(
                deadline.RemainingAt(receiveStartedAt),
                Is.EqualTo(TimeSpan.FromSeconds(3)),
                "задержка до запуска ReceiveAsync уже расходует абсолютный бюджет B2");
            Assert.That(
                deadline.RemainingAt(preAuthWonAt),
                Is.EqualTo(TimeSpan.FromSeconds(1)),
                "после своевременного IsAccepted B2 продолжает тот же абсолютный отсчёт, а не получает новый бюджет");
        }

        [Test]
        public void AcceptedExactlyAtDeadline_IsAuthenticated()
        {
            long startedAt = 1_000_000L;
            TimeSpan timeout = TimeSpan.FromSeconds(10);
            // Acceptance lands exactly at startedAt plus ten seconds of ticks, the inclusive
            // boundary.
            var connection = AcceptedConnectionAt(startedAt + TimeoutTicks(timeout));

            Assert.That(
                WebSocketRelay.IsAcceptedByPreAuthDeadline(connection, startedAt, timeout),
                Is.True,
                "граница включительна: принятие ровно на дедлайне считается успешным рукопожатием");
        }

        [Test]
        public void AcceptedOneStopwatchTickAfterDeadline_IsStillPreAuth()
        {
            long startedAt = 1_000_000L;
            TimeSpan timeout = TimeSpan.FromSeconds(10);
            // One Stopwatch tick past the boundary is enough to count as late.
            var connection = AcceptedConnectionAt(startedAt + TimeoutTicks(timeout) + 1L);

            Assert.That(
                WebSocketRelay.IsAcceptedByPreAuthDeadline(connection, startedAt, timeout),
                Is.False,
                "один монотонный тик за границей — уже опоздание; дедлайн не продлевается планировщиком");
        }

        [Test]
        public void RepeatedAcceptedWrite_DoesNotExtendFirstAcceptanceTimestamp()
        {
            // The lambda captures the local variable now, so changing it changes what the provider
            // returns on its next call.
            long now = 100L;
            var connection = new ClientConnection(
                1u,
                new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, 50001),
                null,
                timestampProvider: () => now) { IsAccepted = true };

            // Повторный успех после продолжительной работы — не новый pre-auth факт.
            now = 200L;
            // A second true write with the provider now returning 200 must leave the first
            // timestamp of 100 in place.
            connection.IsAccepted = true;

            Assert.That(
                connection.AcceptedAtTimestamp,
                Is.EqualTo(100),
                "абсолютный дедлайн опирается на первый успех; повторное рукопожатие не переписывает историю");
        }

        [Test]
        public void AcceptedConnection_CannotBeResetToExtendFirstAcceptanceTimestamp()
        {
            long now = 100L;
            var connection = new ClientConnection(
                1u,
                new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, 50001),
                null,
                timestampProvider: () => now);
            connection.IsAccepted = true;

            // Сброс флага — не «приём снова»: иначе последующий успех мог бы получить новую метку
            // и продлить уже состоявшийся абсолютный дедлайн.
            connection.IsAccepted = false;
            now = 200L;
            connection.IsAccepted = true;

            // Even after a false write followed by a new true write at 200, the connection reads
            // as accepted and keeps the timestamp 100.
            Assert.Multiple(() =>
            {
                Assert.That(connection.IsAccepted, Is.True, "успех рукопожатия необратим в рамках объекта соединения");
                Assert.That(
                    connection.AcceptedAtTimestamp,
                    Is.EqualTo(100),
                    "сброс флага не должен стирать первую метку и давать способ продлить абсолютный дедлайн");
            });
        }

        /// <summary>
        /// Builds a connection already accepted in its initializer, so AcceptedAtTimestamp equals
        /// the given timestamp.
        /// </summary>
        private static ClientConnection AcceptedConnectionAt(long timestamp)
        {
            return new ClientConnection(
                1u,
                new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, 50001),
                null,
                timestampProvider: () => timestamp) { IsAccepted = true };
        }

        private static long TimeoutTicks(TimeSpan timeout)
        {
            // Converts a TimeSpan to Stopwatch ticks (10 s becomes 10 × Frequency); checked throws
            // OverflowException if the result does not fit in a long.
            return checked((long)(timeout.TotalSeconds * Stopwatch.Frequency));
        }
    }
}
