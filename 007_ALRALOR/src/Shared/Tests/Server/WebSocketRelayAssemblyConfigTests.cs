using System;
using System.Diagnostics;
using System.Linq;
using ALRALOR.Server.Network;
using NUnit.Framework;
using Microsoft.Extensions.Logging.Abstractions;

namespace ALRALOR.Shared.Tests.Server
{
    using Math = System.Math;
    /// <summary>
    /// Конфигурация границ сборки WS-фрагментов — примитивы транспортного аудита §14,
    /// строка «Сборка WS-фрагментов (30)».
    ///
    /// ЕДИНИЦА: фрагмент — порция, принятая одним приёмом WebSocket.
    ///
    /// Тесты закрепляют дефолты, верхние и нижние границы порогов (байты сообщения,
    /// число порций, подряд идущие пустые сообщения, дедлайн сборки, дедлайны висящего
    /// приёма и первого целого сообщения). Каждая подмена значения оператора обязана
    /// оставить предупреждение в логе. Предупреждения проверяются через СОБСТВЕННЫЙ
    /// логгер, внедряемый в relay: с пустым логгером они ушли бы в пустоту.
    ///
    /// Дефолтный лимит числа порций рассчитан на консервативную порцию приёма —
    /// минимальный MSS IPv4 (RFC 1122 §4.2.2.6, RFC 879 — 536 байт), а не на
    /// приёмный буфер.
    /// </summary>
    [TestFixture]
    public class WebSocketRelayAssemblyConfigTests
    {
        #region Константы теста с обоснованием

        /// <summary>
        /// Потолок дедлайна сборки, явно согласованный с контрактом аудита §14:
        /// строка «Сборка WS-фрагментов (30)» — assembly/receive timeout ≤ 5 с.
        /// Источник потолка — текст продуктового ТЗ и гейт аудита, a НЕ значение,
        /// уже записанное в код: тест обязан расходиться с кодом там, где между
        /// ними есть расхождение, иначе он бы подтверждал только собственное
        /// повторение.
        /// </summary>
        private const int VerificationContractTimeoutCeilingMs = 5000;

        /// <summary>
        /// RFC 1122 §4.2.2.6 / RFC 879: консервативный безопасный размер сегмента
        /// IPv4 — 536 байт. Дефолт числа фрагментов обязан вмещать САМОЕ ХУДШЕЕ
        /// распределение, а не типичное, поэтому расчёт идёт по этому числу.
        /// </summary>
        private const int Rfc1122MinimumIPv4MssBytes = 536;

        /// <summary>
        /// Дедлайн висящего приёма, отдельный от дедлайна сборки.
        ///
        /// ПОЧЕМУ ОТДЕЛЬНО. Сборка отвечает за НАЧАТОЕ сообщение (секунды), висящий
        /// приём — за молчание соединения, которое средствами WebSocket не отличить
        /// от брошенного фрейма.
        ///
        /// ЗАЧЕМ НЕ МЕНЬШЕ. Unity-клиент шлёт heartbeat каждые 5 с
        /// (NetworkBootstrap.heartbeatIntervalS): порог вмещает три периода, чтобы два
        /// подряд пропущенных heartbeat из-за сетевого лага не снимали живого игрока.
        ///
        /// ЗАЧЕМ НЕ БОЛЬШЕ. Удержание слота лимитера соединением, не приславшим ни
        /// одной порции, — окно исчерпания слотов набором таких соединений; порог
        /// строго короче grace игрового слоя (60 с).
        /// </summary>
        private const int UnityClientKeepAliveIntervalMs = 5000;
        /// <summary>
        /// Multiplied by the keep-alive interval this gives 3 × 5000 = 15000 ms, which the test at
        /// 163 requires the default stalled-receive deadline to equal exactly.
        /// </summary>
        private const int KeepAlivePeriodsInStallDeadline = 3;
        /// <summary>
        /// Upper bound for the stalled-receive default, and the comparison is strict: 15000 &lt;
        /// 60000 passes, but a default of exactly 60000 would fail.
        /// </summary>
        private const int GameLayerAcceptedClientGraceMs = 60000;
        #endregion

        /// <summary>
        /// Loopback UDP server that each relay is built on; it is recreated per test in Setup and
        /// disposed in TearDown, so no relay outlives its test's server.
        /// </summary>
        private UdpServer _udp;
        /// <summary>
        /// Recreated per test, so Warnings only holds lines from the relay built in the current
        /// test; assertions that expect no warnings depend on this.
        /// </summary>
        private CapturingLogger<WebSocketRelay> _log;

        /// <summary>
        /// Runs before every test, so warnings from one test never leak into the next one's log.
        /// </summary>
        [SetUp]
        public void Setup()
        {
            // null-логгер здесь проглотил бы предупреждения relay — тогда тест
            // оказался бы проверкой-пустышкой. Поэтому relay получает собственный
            // перехватывающий логгер, и все предупреждения складываются в ОДИН
            // проверяемый лог.
            _udp = new UdpServer(0, NullLogger<UdpServer>.Instance, System.Net.IPAddress.Loopback);
            // This logger, not NullLogger, is what CreateRelay passes as the relay's logger, which
            // is what makes its warnings observable.
            _log = new CapturingLogger<WebSocketRelay>();
        }

        /// <summary>
        /// Only the UDP server is disposed here; each test disposes its own relay through a using
        /// declaration.
        /// </summary>
        [TearDown]
        public void TearDown() => _udp.Dispose();

        /// <summary>
        /// Every parameter defaults to the relay's own production default; the timeouts default to
        /// null, and the test at 144 shows that null yields the default deadlines with no warning.
        /// A test therefore changes only the thresholds it names, and any warning in the log is
        /// caused by those thresholds.
        /// </summary>
        private WebSocketRelay CreateRelay(int maxMessageBytes = WebSocketRelay.DefaultMaxMessageBytes,
                                           int maxFragmentsPerMessage = WebSocketRelay.DefaultMaxFragmentsPerMessage,
                                           TimeSpan? assemblyTimeout = null,
                                           int maxConsecutiveEmptyMessages = WebSocketRelay.DefaultMaxConsecutiveEmptyMessages,
                                           TimeSpan? receiveStallTimeout = null,
                                           TimeSpan? firstMessageStallTimeout = null)
        {
            // Every test constructs the relay through this call, so the captured log holds
            // whatever the relay reports while settling these thresholds; the tests read the
            // results back through its Effective* properties.
            return new WebSocketRelay(
                _log, _udp, 8080,
                maxMessageBytes: maxMessageBytes,
                maxFragmentsPerMessage: maxFragmentsPerMessage,
                assemblyTimeout: assemblyTimeout,
                maxConsecutiveEmptyMessages: maxConsecutiveEmptyMessages,
                receiveStallTimeout: receiveStallTimeout,
                firstMessageStallTimeout: firstMessageStallTimeout);
        }

        /// <summary>
        /// ЧИСЛО ПОРЦИЙ, НЕОБХОДИМОЕ ДЛЯ СООБЩЕНИЯ ИЗ <paramref name="messageBytes"/>
        /// БАЙТ на САМОМ ХУДШЕМ распределении: каждая порция не больше
        /// Rfc1122MinimumIPv4MssBytes.
        ///
        /// Минимум, не «типичное» и не среднее: тест утверждает число, при котором
        /// оператор ПЕРЕЖИВЁТ любое реальное распределение — меньшее отклоняет
        /// легитимный трафик, поэтому «типичное» было бы неверным критерием.
        ///
        /// Размер порции — MIN(ReceiveBufferSize, RFC1122 MSS).
        /// </summary>
        private static int ChunksNeededFor(int messageBytes)
        {
            // The chunk is the smaller of the receive buffer and 536, so a buffer smaller than 536
            // would make that buffer the worst-case chunk size instead.
            int chunk = Math.Min(WebSocketRelay.ReceiveBufferSize, Rfc1122MinimumIPv4MssBytes);
            // Integer ceiling division: with a 536-byte chunk, 1000 bytes gives (1000 + 535) / 536
            // = 2, 65536 gives 66071 / 536 = 123, and 1048576 gives 1957; 0 bytes gives 0.
            return (messageBytes + chunk - 1) / chunk;
        }

        /// <summary>
        /// Passes if any single warning line contains the fragment. Two calls with different
        /// fragments may therefore be satisfied by two different lines.
        /// </summary>
        private void AssertWarned(string fragment)
        {
            // On failure the message includes the full captured log, so the actual warning text is
            // visible without a debugger.
            Assert.That(_log.Warnings.Any(l => l.Contains(fragment)), Is.True,
                $"в логе обязано быть предупреждение со словами «{fragment}». " +
                $"Лог: {_log.Dump()}");
        }

        /// <summary>
        /// Stricter than AssertWarned: the variable name and the word «урезан» must appear in the
        /// same line, so a clamp warning for a different variable cannot satisfy it.
        /// </summary>
        private void AssertClampWarned(string envName)
        {
            Assert.That(_log.Warnings.Any(l => l.Contains(envName) && l.Contains("урезан")), Is.True,
                $"в логе обязано быть предупреждение об урезании «{envName}». " +
                $"Лог: {_log.Dump()}");
        }

        /// <summary>
        /// Any warning at all fails this, including ones unrelated to the thresholds under test, so
        /// it is only usable when every other threshold is left at its default.
        /// </summary>
        private void AssertNoWarnings()
        {
            Assert.That(_log.Warnings, Is.Empty,
                $"на согласованной конфигурации в пределах границ предупреждений быть не должно. " +
                $"Лог: {_log.Dump()}");
        }

        #region Защита согласованности дефолтов

        /// <summary>
        /// A relay built with no overrides must report every default unchanged and log nothing;
        /// this is the baseline the other tests' warnings are measured against.
        /// </summary>
        [Test]
        public void DefaultThresholds_AreConsistent_AndProduceNoWarnings()
        {
            // Both timeouts are passed as null here, which is how CreateRelay asks for the default
            // deadlines.
            using var relay = CreateRelay();

            Assert.That(relay.EffectiveMaxMessageBytes, Is.EqualTo(WebSocketRelay.DefaultMaxMessageBytes));
            Assert.That(relay.EffectiveMaxFragmentsPerMessage,
                Is.EqualTo(WebSocketRelay.DefaultMaxFragmentsPerMessage));
            // Timeouts are compared via TotalMilliseconds because the defaults are declared as
            // integer milliseconds, while the effective values are TimeSpans.
            Assert.That(relay.EffectiveAssemblyTimeout.TotalMilliseconds,
                Is.EqualTo(WebSocketRelay.DefaultAssemblyTimeoutMs));
            Assert.That(relay.EffectiveMaxConsecutiveEmptyMessages,
                Is.EqualTo(WebSocketRelay.DefaultMaxConsecutiveEmptyMessages));
            Assert.That(relay.EffectiveReceiveStallTimeout.TotalMilliseconds,
                Is.EqualTo(WebSocketRelay.DefaultReceiveStallTimeoutMs));
            Assert.That(relay.EffectiveFirstMessageStallTimeout.TotalMilliseconds,
                Is.EqualTo(WebSocketRelay.DefaultFirstMessageStallTimeoutMs));
            AssertNoWarnings();
        }

        /// <summary>
        /// Checks the compile-time defaults first, then a live relay, so a mismatch between the
        /// constant and what the constructor applies is caught too.
        /// </summary>
        [Test]
        public void DefaultReceiveStallTimeout_SpansThreeKeepAlivePeriods_BelowGameLayerGrace()
        {
            Assert.That(WebSocketRelay.DefaultReceiveStallTimeoutMs,
                Is.GreaterThan(WebSocketRelay.DefaultAssemblyTimeoutMs),
                "два дедлайна отвечают за разное: сборка — про НАЧАТОЕ сообщение " +
                "(секунды), висящий приём — про молчание, отличить которое от брошенного " +
                "фрейма средствами WebSocket нельзя. Сравнявшись, они снимали бы молчащего " +
                "игрока по дедлайну сборки");
            // The lower bound, 3 × 5000 = 15000 ms, is computed from this fixture's own constants
            // rather than read from the relay.
            Assert.That(WebSocketRelay.DefaultReceiveStallTimeoutMs,
                Is.GreaterThanOrEqualTo(KeepAlivePeriodsInStallDeadline * UnityClientKeepAliveIntervalMs),
                "нижняя граница: порог обязан вмещать три периода keep-alive Unity-клиента " +
                "(NetworkBootstrap.heartbeatIntervalS = 5 с). Иначе два подряд пропущенных " +
                "heartbeat — обычный сетевой лаг — читаются как висящий приём, и транспорт " +
                "снимает живого игрока");
            Assert.That(WebSocketRelay.DefaultReceiveStallTimeoutMs, Is.LessThan(GameLayerAcceptedClientGraceMs),
                "верхняя граница: минута удержания слота лимитера соединением, не приславшим " +
                "ни одной порции, — это окно исчерпания слотов набором таких соединений " +
                "(находка внешнего ревью, итерация 2). Порог обязан быть строго короче " +
                "grace игрового слоя");
            // Pins the exact value inside the range checked by the two assertions above, so moving
            // the default anywhere within that range still fails here.
            Assert.That(WebSocketRelay.DefaultReceiveStallTimeoutMs,
                Is.EqualTo(KeepAlivePeriodsInStallDeadline * UnityClientKeepAliveIntervalMs),
                "внутри границ дефолт закреплён точно: он равен трём периодам keep-alive — " +
                "величине компромисса, а не любому подходящему числу из коридора");

            // Confirms that the constructor really applies the default when the deadline is left
            // null.
            using var relay = CreateRelay();
            Assert.That(relay.EffectiveReceiveStallTimeout,
                Is.EqualTo(TimeSpan.FromMilliseconds(
                    KeepAlivePeriodsInStallDeadline * UnityClientKeepAliveIntervalMs)));
        }

        /// <summary>
        /// The first-message deadline sits between two limits: above zero, at or below the 5000 ms
        /// contract ceiling, and strictly below the working-phase stalled-receive default.
        /// </summary>
        [Test]
        public void DefaultFirstMessageStallTimeout_HonoursVerificationContractCeiling_AndIsStricterThanWorkingPhase()
        {
            Assert.That(WebSocketRelay.DefaultFirstMessageStallTimeoutMs,
                Is.LessThanOrEqualTo(VerificationContractTimeoutCeilingMs),
                "аудит §14 (строка «Сборка WS-фрагментов (30)») требует assembly/receive " +
                "timeout ≤ 5 с. В фазе «ни одного целого сообщения ещё не было» это требование " +
                "исполнимо буквально: живой клиент здесь не молчит, он немедленно шлёт " +
                "рукопожатие");
            Assert.That(WebSocketRelay.DefaultFirstMessageStallTimeoutMs, Is.GreaterThan(0),
                "нулевой дефолт означал бы «снимать всех на первом же приёме»");
            Assert.That(WebSocketRelay.DefaultFirstMessageStallTimeoutMs,
                Is.LessThan(WebSocketRelay.DefaultReceiveStallTimeoutMs),
                "фазы обязаны различаться: уравняв их, мы вернули бы либо снятие молчащих " +
                "живых игроков (если взять строгое число для обеих), либо окно удержания слота " +
                "в фазе, где молчание не оправдано ничем (если взять щадящее)");

            // Rechecks the ceiling on a live relay, catching a constructor that substitutes
            // something other than the declared default.
            using var relay = CreateRelay();
            Assert.That(relay.EffectiveFirstMessageStallTimeout,
                Is.LessThanOrEqualTo(
                    TimeSpan.FromMilliseconds(VerificationContractTimeoutCeilingMs)));
        }

        #endregion

        #region Границы абсурдных значений

        /// <summary>
        /// The largest int value of milliseconds stands in for an attempt to switch the deadline
        /// off; it must be clamped to the ceiling, not accepted.
        /// </summary>
        [Test]
        public void FirstMessageStallTimeoutAboveUpperBound_IsClamped_WithWarning()
        {
            // Byte and fragment caps are passed explicitly at their defaults so that only the
            // first-message deadline deviates.
            const int maxBytes = WebSocketRelay.DefaultMaxMessageBytes;
            const int fragments = WebSocketRelay.DefaultMaxFragmentsPerMessage;
            using var relay = CreateRelay(maxMessageBytes: maxBytes, maxFragmentsPerMessage: fragments,
                firstMessageStallTimeout: TimeSpan.FromMilliseconds(2_147_483_647));

            Assert.That(relay.EffectiveFirstMessageStallTimeout.TotalMilliseconds,
                Is.EqualTo(WebSocketRelay.MaxAllowedFirstMessageStallTimeoutMs),
                "дедлайн первого целого сообщения урезан до верхней границы — «выключить» его " +
                "значением нельзя");
            // The variable name is given as a literal here, unlike tests that use the relay's Env*
            // constants, so a renamed variable fails this test.
            AssertClampWarned("U2_WS_FIRST_MESSAGE_STALL_TIMEOUT_MS");
        }

        /// <summary>
        /// Makes the first-message deadline one second longer than the working-phase deadline. Both
        /// are within range, so the relay must keep the value and only warn about the inverted
        /// phases.
        /// </summary>
        [Test]
        public void FirstMessageStallLongerThanWorkingPhase_WarnsAboutInvertedPhases()
        {
            // The receive deadline is passed explicitly at its default, so the inversion is
            // measured against a known value: default + 1000 ms.
            TimeSpan receive = TimeSpan.FromMilliseconds(WebSocketRelay.DefaultReceiveStallTimeoutMs);
            TimeSpan inverted = receive + TimeSpan.FromSeconds(1);
            const int maxBytes = WebSocketRelay.DefaultMaxMessageBytes;
            const int fragments = WebSocketRelay.DefaultMaxFragmentsPerMessage;
            using var relay = CreateRelay(maxMessageBytes: maxBytes, maxFragmentsPerMessage: fragments,
                receiveStallTimeout: receive, firstMessageStallTimeout: inverted);

            // Значение НЕ правим: молчаливая правка увела бы оператора от фактической
            // конфигурации. Предупреждаем и сохраняем значение.
            Assert.That(relay.EffectiveFirstMessageStallTimeout, Is.EqualTo(inverted),
                "порог оператора НЕ правится молча — только предупреждение");
            // The two AssertWarned calls are independent, so the inversion word and the variable
            // name may appear in separate warning lines.
            AssertWarned("перевёрнуты");
            AssertWarned("U2_WS_FIRST_MESSAGE_STALL_TIMEOUT_MS");
        }

        /// <summary>
        /// Same clamp rule as the first-message deadline: the largest int value must come back as
        /// MaxAllowedReceiveStallTimeoutMs, with a clamp warning naming the variable.
        /// </summary>
        [Test]
        public void ReceiveStallTimeoutAboveUpperBound_IsClamped_WithWarning()
        {
            const int maxBytes = WebSocketRelay.DefaultMaxMessageBytes;
            const int fragments = WebSocketRelay.DefaultMaxFragmentsPerMessage;
            using var relay = CreateRelay(maxMessageBytes: maxBytes, maxFragmentsPerMessage: fragments,
                receiveStallTimeout: TimeSpan.FromMilliseconds(2_147_483_647));

            Assert.That(relay.EffectiveReceiveStallTimeout.TotalMilliseconds,
                Is.EqualTo(WebSocketRelay.MaxAllowedReceiveStallTimeoutMs),
                "дедлайн висящего приёма урезан до верхней границы — «выключить» его значением нельзя");
            AssertClampWarned(WebSocketRelay.EnvReceiveStallTimeoutMs);
        }

        /// <summary>
        /// One tick (100 ns) is positive but below a millisecond, so it must not take the
        /// non-positive fallback. It is raised to exactly 1 ms instead.
        /// </summary>
        [Test]
        public void SubMillisecondReceiveStallTimeout_IsClampedToOneMillisecond_WithItsOwnEnvName()
        {
            const int maxBytes = WebSocketRelay.DefaultMaxMessageBytes;
            const int fragments = WebSocketRelay.DefaultMaxFragmentsPerMessage;
            using var relay = CreateRelay(maxMessageBytes: maxBytes, maxFragmentsPerMessage: fragments,
                receiveStallTimeout: TimeSpan.FromTicks(1));

            Assert.That(relay.EffectiveReceiveStallTimeout.TotalMilliseconds, Is.EqualTo(1));
            // The variable name and «меньше миллисекунды» must share one line, so a
            // sub-millisecond warning that names the assembly-deadline variable does not count.
            Assert.That(_log.Warnings.Any(l => l.Contains(WebSocketRelay.EnvReceiveStallTimeoutMs)
                && l.Contains("меньше миллисекунды")), Is.True,
                "предупреждение обязано называть ИМЕННО эту переменную: общий резолвер с чужим " +
                "именем отправил бы оператора править дедлайн сборки. " +
                $"Лог: {_log.Dump()}");
        }

        /// <summary>
        /// Like the first-message test, this checks the default against the 5000 ms contract
        /// ceiling and zero, and then on a live relay.
        /// </summary>
        [Test]
        public void DefaultAssemblyTimeout_HonoursVerificationContractCeiling()
        {
            Assert.That(WebSocketRelay.DefaultAssemblyTimeoutMs, Is.LessThanOrEqualTo(VerificationContractTimeoutCeilingMs),
                "аудит §14 (строка «Сборка WS-фрагментов (30)») требует assembly-timeout ≤ 5 с — " +
                "дефолт выше потолка сделал бы приёмку невыполненной");
            Assert.That(WebSocketRelay.DefaultAssemblyTimeoutMs, Is.GreaterThan(0),
                "нулевой дефолт означал бы «сборка невозможна в принципе»");

            using var relay = CreateRelay();
            Assert.That(relay.EffectiveAssemblyTimeout,
                Is.LessThanOrEqualTo(TimeSpan.FromMilliseconds(VerificationContractTimeoutCeilingMs)));
        }

        /// <summary>
        /// Uses the worst-case chunk count for a message at the default byte cap. For example, with
        /// a 536-byte chunk and a 65536-byte cap, needed is 123, so the default fragment cap must
        /// be at least 246 to satisfy both assertions.
        /// </summary>
        [Test]
        public void DefaultFragmentCap_CoversConservativeChunking_WithMargin()
        {
            int needed = ChunksNeededFor(WebSocketRelay.DefaultMaxMessageBytes);
            Assert.That(WebSocketRelay.DefaultMaxFragmentsPerMessage,
                Is.GreaterThanOrEqualTo(needed),
                $"сообщение предельного размера приходит минимум {needed} порциями при консервативной " +
                $"порции {Rfc1122MinimumIPv4MssBytes} байт — дефолтный лимит ниже " +
                "этого числа убивает легитимный трафик ложной причиной");

            // The second assertion demands at least twice the worst-case count, not just enough to
            // cover it.
            Assert.That(WebSocketRelay.DefaultMaxFragmentsPerMessage,
                Is.GreaterThanOrEqualTo(needed * 2),
                "запас обязан быть кратным, а не впритык: реальная порция бывает и меньше " +
                "консервативной оценки (потери, малое окно, туннель)");
        }

        /// <summary>
        /// Ties the relay's own chunk constant to the 536 used by this fixture, so ChunksNeededFor
        /// and the relay's warnings compute with the same chunk size.
        /// </summary>
        [Test]
        public void ConservativeChunk_EqualsRfc1122MinimumIPv4Mss()
        {
            Assert.That(WebSocketRelay.ConservativeReceiveChunkBytes, Is.EqualTo(Rfc1122MinimumIPv4MssBytes),
                "консервативная порция приёма обязана равняться минимальному MSS IPv4 из " +
                "RFC 1122 §4.2.2.6 / RFC 879 (536 байт). Планировать по типичному Ethernet-MSS " +
                "(1460) значило бы занижать число порций ровно там, где канал хуже всего — за " +
                "VPN, в туннеле, в IPv6");
            // If the chunk exceeded the receive buffer, the Min in ChunksNeededFor would pick the
            // buffer, and this fixture and the relay would disagree about the chunk size.
            Assert.That(WebSocketRelay.ConservativeReceiveChunkBytes,
                Is.LessThanOrEqualTo(WebSocketRelay.ReceiveBufferSize),
                "порция не бывает больше приёмного буфера — иначе формула гейта считала бы " +
                "недостижимое");
        }

        /// <summary>
        /// Checks that the fragment ceiling is large enough for a message at the byte ceiling.
        /// Otherwise no configuration could use the maximum byte cap without false fragment
        /// rejections.
        /// </summary>
        [Test]
        public void UpperFragmentBound_StaysReachableForMaximumByteCap()
        {
            // Число консервативных порций, нужное при ПРЕДЕЛЬНОМ byte-cap'е. Потолок
            // лимита порций обязан покрывать НЕ меньше этого — иначе предельный
            // byte-cap недостижим.
            int needed = ChunksNeededFor(WebSocketRelay.MaxAllowedMessageBytes);
            Assert.That(WebSocketRelay.MaxAllowedFragmentsPerMessage,
                Is.GreaterThanOrEqualTo(needed),
                $"предельный byte-cap требует {needed} порций — потолок лимита порций " +
                "ниже этого числа делает максимальный byte-cap несогласуемым в принципе");
        }

        /// <summary>
        /// Both comparisons use integer division by 8, so the fragment cap must stay below one
        /// eighth of the byte cap. For example, a 65536-byte cap would need fewer than 8192
        /// fragments.
        /// </summary>
        [Test]
        public void ByteDrippingClient_HitsFragmentCap_LongBeforeByteCap()
        {
            // Капающий по байту клиент обязан упираться в лимит порций раньше, чем
            // в byte-cap. Проверяется отношением двух порогов, потому что именно его
            // оператор выбирает в своём конфиге — и именно оно может незаметно поехать.
            Assert.That(WebSocketRelay.DefaultMaxFragmentsPerMessage,
                Is.LessThan(WebSocketRelay.DefaultMaxMessageBytes / 8),
                "капающий по байту клиент обязан сниматься лимитом порций, а не копить " +
                "байты до byte-cap'а: лимит порций сравнимый с byte-cap'ом означал бы, что " +
                "первый порог перестал работать");
            // Repeats the ratio at the ceilings, since an operator can raise both thresholds to
            // their ceilings at the same time.
            Assert.That(WebSocketRelay.MaxAllowedFragmentsPerMessage,
                Is.LessThan(WebSocketRelay.MaxAllowedMessageBytes / 8),
                "то же соотношение обязано сохраняться и на верхних границах — иначе оператор " +
                "мог бы выключить защиту, задав оба порога по максимуму");
        }

        /// <summary>
        /// The fragment cap is set to its own ceiling, which the test at 328 shows covers the
        /// ceiling byte cap; the clamp warning is then checked by name and «урезан», so other
        /// warnings do not affect the outcome.
        /// </summary>
        [Test]
        public void MessageBytesAboveUpperBound_IsClamped_WithWarning()
        {
            // An oversized byte cap that must come back as MaxAllowedMessageBytes after the clamp.
            using var relay = CreateRelay(maxMessageBytes: 104_857_600,
                maxFragmentsPerMessage: WebSocketRelay.MaxAllowedFragmentsPerMessage);

            Assert.That(relay.EffectiveMaxMessageBytes, Is.EqualTo(WebSocketRelay.MaxAllowedMessageBytes),
                "порог урезан до верхней границы, а не принят как есть");
            AssertClampWarned("U2_WS_MAX_MESSAGE_BYTES");
        }

        /// <summary>
        /// Only the fragment cap is raised; the byte cap stays at its default.
        /// </summary>
        [Test]
        public void FragmentsAboveUpperBound_IsClamped_WithWarning()
        {
            using var relay = CreateRelay(maxFragmentsPerMessage: 409_600);

            Assert.That(relay.EffectiveMaxFragmentsPerMessage,
                Is.EqualTo(WebSocketRelay.MaxAllowedFragmentsPerMessage),
                "лимит порций урезан до верхней границы: гигантское значение вернуло бы вектор " +
                "«бесконечно капающая сборка»");
            AssertClampWarned("U2_WS_MAX_FRAGMENTS");
        }

        /// <summary>
        /// An empty-message limit far above the ceiling must be clamped, and the clamp must be
        /// reported under its variable name.
        /// </summary>
        [Test]
        public void EmptyMessagesAboveUpperBound_IsClamped_WithWarning()
        {
            using var relay = CreateRelay(maxConsecutiveEmptyMessages: 409_600);

            Assert.That(relay.EffectiveMaxConsecutiveEmptyMessages,
                Is.EqualTo(WebSocketRelay.MaxAllowedConsecutiveEmptyMessages),
                "порог пустых урезан до верхней границы");
            AssertClampWarned("U2_WS_MAX_EMPTY_MESSAGES");
        }

        /// <summary>
        /// The largest int value of milliseconds must be clamped to MaxAllowedAssemblyTimeoutMs,
        /// not treated as no deadline.
        /// </summary>
        [Test]
        public void AssemblyTimeoutAboveUpperBound_IsClamped_WithWarning()
        {
            using var relay = CreateRelay(assemblyTimeout: TimeSpan.FromMilliseconds(2_147_483_647));

            Assert.That(relay.EffectiveAssemblyTimeout.TotalMilliseconds,
                Is.EqualTo(WebSocketRelay.MaxAllowedAssemblyTimeoutMs),
                "дедлайн урезан до верхней границы — «выключить» его значением нельзя");
            AssertClampWarned("U2_WS_ASSEMBLY_TIMEOUT_MS");
        }

        #endregion

        #region Непозитивные значения и они же с предупреждением

        /// <summary>
        /// Zero, negative and minus-one-millisecond inputs for all six thresholds must each fall
        /// back to the production default, not to a minimum or to no limit.
        /// </summary>
        [Test]
        public void NonPositiveThresholds_FallBackToDefaults_AndWarn()
        {
            // All six thresholds are bad in one relay, so each warning must be found by its own
            // variable name, not by count or position.
            using var relay = CreateRelay(maxMessageBytes: 0,
                maxFragmentsPerMessage: -5,
                assemblyTimeout: TimeSpan.Zero,
                maxConsecutiveEmptyMessages: 0,
                receiveStallTimeout: TimeSpan.FromMilliseconds(-1),
                firstMessageStallTimeout: TimeSpan.FromMilliseconds(-1));

            Assert.That(relay.EffectiveMaxMessageBytes, Is.EqualTo(WebSocketRelay.DefaultMaxMessageBytes),
                "нулевой byte-cap → продовый дефолт, а НЕ «один байт» и не «без лимита»");
            Assert.That(relay.EffectiveMaxFragmentsPerMessage, Is.EqualTo(WebSocketRelay.DefaultMaxFragmentsPerMessage));
            Assert.That(relay.EffectiveMaxConsecutiveEmptyMessages,
                Is.EqualTo(WebSocketRelay.DefaultMaxConsecutiveEmptyMessages));
            Assert.That(relay.EffectiveAssemblyTimeout.TotalMilliseconds,
                Is.EqualTo(WebSocketRelay.DefaultAssemblyTimeoutMs),
                "нулевой дедлайн означал бы «сборка невозможна в принципе» → продовый дефолт");
            Assert.That(relay.EffectiveReceiveStallTimeout.TotalMilliseconds,
                Is.EqualTo(WebSocketRelay.DefaultReceiveStallTimeoutMs),
                "отрицательный дедлайн висящего приёма означал бы «снимать всех на первом же " +
                "приёме» → продовый дефолт");
            Assert.That(relay.EffectiveFirstMessageStallTimeout.TotalMilliseconds,
                Is.EqualTo(WebSocketRelay.DefaultFirstMessageStallTimeoutMs),
                "отрицательный дедлайн первого целого сообщения означал бы «снимать всех, не дав " +
                "прислать рукопожатие» → продовый дефолт");

            // Подмена конфигурации, применённая молча, — классическое «не сломалось, просто
            // деградировало»: зелёный прогон и неясная продовая причина. Молча
            // проглатывает только тот конец, который НИЧЕГО НЕ ПОДМЕНЯЕТ.
            foreach (string envName in new[]
                     {
                         "U2_WS_MAX_MESSAGE_BYTES",
                         "U2_WS_MAX_FRAGMENTS",
                         "U2_WS_MAX_EMPTY_MESSAGES",
                         WebSocketRelay.EnvAssemblyTimeoutMs,
                         WebSocketRelay.EnvReceiveStallTimeoutMs,
                         "U2_WS_FIRST_MESSAGE_STALL_TIMEOUT_MS"
                     })
            {
                // Each variable name and «непозитивно» must share one line, so one combined
                // warning that names only some of the variables would fail for the rest.
                Assert.That(_log.Warnings.Any(l => l.Contains(envName) && l.Contains("непозитивно")), Is.True,
                    $"подмена непозитивного порога «{envName}» продовым дефолтом обязана быть названа " +
                    $"вслух — молчит только тот конец, который ничего не подменял. Лог: {_log.Dump()}");
            }
        }

        /// <summary>
        /// Assembly-deadline counterpart of the test at 268: one tick is raised to 1 ms, not
        /// replaced by the default.
        /// </summary>
        [Test]
        public void SubMillisecondAssemblyTimeout_IsClampedToOneMillisecond()
        {
            // One tick is positive, so this takes the sub-millisecond path, not the non-positive
            // fallback tested at 407.
            using var relay = CreateRelay(assemblyTimeout: TimeSpan.FromTicks(1));

            Assert.That(relay.EffectiveAssemblyTimeout, Is.GreaterThan(TimeSpan.Zero),
                "нулевой эффективный дедлайн закрывал бы КАЖДОЕ сообщение из нескольких порций");
            Assert.That(relay.EffectiveAssemblyTimeout.TotalMilliseconds, Is.EqualTo(1),
                "нижняя граница симметрична трём соседним порогам — одна миллисекунда");
            // Here the variable name is a literal, while the receive-stall test uses the Env
            // constant.
            Assert.That(_log.Warnings.Any(l => l.Contains("U2_WS_ASSEMBLY_TIMEOUT_MS")
                && l.Contains("меньше миллисекунды")), Is.True,
                "подъём до 1 мс — тоже подмена конфигурации, и она обязана быть названа вслух " +
                "(фикс-раунд №5: оба нижних исхода говорят о себе). " +
                $"Лог: {_log.Dump()}");
        }

        #endregion

        #region Согласование лимита порций и byte-cap

        /// <summary>
        /// Only the byte cap is raised, to 1 MiB. With a 536-byte chunk that needs 1957 fragments,
        /// far beyond the default fragment cap tested at 298, so the mismatch must be reported.
        /// </summary>
        [Test]
        public void MessageBytesRaisedWithoutFragments_WarnsAboutFalseFragmentRejection()
        {
            // Оператор двигает ТОЛЬКО byte-cap. Дефолтный лимит порций рубит
            // легитимное сообщение — и должен сказать об этом, а не молчать.
            using var relay = CreateRelay(maxMessageBytes: 1024 * 1024);

            // Порог оператора НЕ правится молча: остаётся предупреждение, по нему
            // оператор поднимает лимит порций.
            Assert.That(relay.EffectiveMaxFragmentsPerMessage,
                Is.EqualTo(WebSocketRelay.DefaultMaxFragmentsPerMessage),
                "порог оператора НЕ правится молча — только предупреждение");
            // The relay's mismatch warning is matched by this English phrase, so changing that
            // wording in the relay breaks this test.
            AssertWarned("too many fragments");
        }

        /// <summary>
        /// The same 1 MiB byte cap, now with exactly the computed fragment count (1957 for a
        /// 536-byte chunk). Exact equality must count as consistent and produce no warning of any
        /// kind.
        /// </summary>
        [Test]
        public void MessageBytesRaisedWithMatchingFragments_DoesNotWarn()
        {
            // The relay's consistency check must agree with ChunksNeededFor at the boundary. An
            // off-by-one in the relay's rounding would warn here and fail AssertNoWarnings.
            int needed = ChunksNeededFor(1048576);
            // fragments = needed → согласовано: предупреждения быть не должно.
            using var relay = CreateRelay(maxMessageBytes: 1048576, maxFragmentsPerMessage: needed);

            Assert.That(relay.EffectiveMaxFragmentsPerMessage, Is.EqualTo(needed));
            AssertNoWarnings();
        }

        #endregion

        #region Сброс буфера сборки

        /// <summary>
        /// Checks that ResetAssemblyState shrinks the buffer's capacity, not just its length, and
        /// counts each actual shrink on the relay.
        /// </summary>
        [Test]
        public void AssemblyBufferReset_ReturnsCapacity_NotOnlyLength()
        {
            // Проверяем ИМЕННО помощник ResetAssemblyState: обнуление одной длины
            // оставило бы удержание пиковой ёмкости. Счётчик фактических возвратов
            // ёмкости показывает, что вызван именно он.
            using var relay = CreateRelay();
            // The assembly state is disposable and is disposed at the end of the test, separately
            // from the relay.
            using var assembly = new WebSocketMessageAssemblyState();

            // Предпосылка: буфер действительно вырос до предельной ёмкости.
            assembly.Append(new byte[WebSocketRelay.MaxAllowedMessageBytes], true,
                WebSocketRelay.MaxAllowedMessageBytes, 1, Stopwatch.GetTimestamp());
            // Guards the setup: if Append did not grow the buffer to the byte ceiling, the
            // capacity check after the reset would pass trivially.
            Assert.That(assembly.Capacity, Is.GreaterThanOrEqualTo(WebSocketRelay.MaxAllowedMessageBytes),
                "предпосылка: буфер действительно вырос под предельное сообщение");

            // The reset goes through the relay, not the assembly state, so that the relay's shrink
            // counter is incremented.
            relay.ResetAssemblyState(assembly);

            Assert.That(assembly.Length, Is.EqualTo(0), "длина обнулена — следующее сообщение начинается с нуля");
            // After the reset, capacity must be at or below the receive buffer size, not held at
            // the byte-ceiling peak from the previous message.
            Assert.That(assembly.Capacity, Is.LessThanOrEqualTo(WebSocketRelay.ReceiveBufferSize),
                "ёмкость возвращена к размеру приёмного буфера: удержание пика до разрыва соединения не " +
                "ограничено ни одним порогом");
            // The relay is new in this test, so exactly one shrink is expected; a reset that only
            // zeroed the length would leave the counter at 0.
            Assert.That(relay.AssemblyCapacityTrimCount, Is.EqualTo(1),
                "фактический возврат ёмкости учтён счётчиком — по нему характеризационная фикстура проверяет, " +
                "что цикл приёма зовёт ИМЕННО этот помощник, а не SetLength(0)");
        }

        #endregion

        #region Сужение дефолтного лимита числа фрагментов

        /// <summary>
        /// A fragment cap of 8, sized as if each chunk filled the receive buffer, must still draw
        /// the too-many-fragments warning, because the relay counts in the smaller conservative
        /// chunk.
        /// </summary>
        [Test]
        public void FragmentsSizedByReceiveBuffer_AreStillWarned_ConservativeChunkIsSmaller()
        {
            // Доказательство направления. Лимит порций 8 — число, выведенное
            // из ОДНОГО приёмного буфера в 8 КиБ: оно ниже нужного по консервативной порции.
            const int fragments = 8;
            // For 65536 bytes with a 536-byte chunk, needed is (65536 + 535) / 536 = 123, well
            // above 8.
            int needed = ChunksNeededFor(65536);
            // If the receive buffer were 536 bytes or less, both chunk sizes would coincide and
            // the test would prove nothing, hence this precondition.
            Assert.That(needed, Is.GreaterThan(fragments),
                "предпосылка теста: консервативная порция МЕНЬШЕ приёмного буфера, иначе различать " +
                "нечего");
            // 65536 with a cap of 8 fragments: 8 is below the computed need, so the mismatch
            // warning is expected.
            using var relay = CreateRelay(maxMessageBytes: 65536, maxFragmentsPerMessage: fragments);

            // The warning must also contain the needed count as a decimal number, so the operator
            // sees the value computed from the conservative chunk.
            AssertWarned("too many fragments");
            // This is a plain substring match, so the digits may appear anywhere in any warning
            // line.
            AssertWarned(needed.ToString());

            // Число порций оператору советуется относительно консервативной
            // порции, а не приёмного буфера.
            Assert.That(_log.Warnings.Any(l => l.Contains($"{WebSocketRelay.ReceiveBufferSize} байт")), Is.False,
                $"оператору называется размер ПОРЦИИ, а не размер приёмного буфера: советовать " +
                $"число, выведенное из буфера, — это и есть прежняя ошибка. Лог: {_log.Dump()}");
        }

        #endregion
    }
}
