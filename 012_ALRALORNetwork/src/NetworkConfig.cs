using UnityEngine;

namespace ALRALOR.Network
{
    /// <summary>
    /// Конфигурация сети клиента. URL сервера, backoff retry, queue size, version.
    /// </summary>
    [CreateAssetMenu(fileName = "NetworkConfig", menuName = "U2/Network/Network Config", order = 100)]
    public sealed class NetworkConfig : ScriptableObject
    {
        /// <summary>
        /// OnValidate replaces a blank URL with the loopback default, and ValidateServerUrlScheme
        /// then inspects the result.
        /// </summary>
        [Header("Connection")]
        [Tooltip("WebSocket URL сервера. Default: локальный U2.Server на 8080.")]
        [SerializeField] private string serverUrl = "ws://127.0.0.1:8080";

        /// <summary>
        /// Defaults to 31, the same number as ClientProtocol.Version; OnValidate resets a zero here
        /// to 31.
        /// </summary>
        [Tooltip("Версия протокола выбранного серверного окружения. Сборщик выставляет её вместе с URL: local = текущая, production = фактически развёрнутая версия.")]
        [SerializeField] private uint serverProtocolVersion = 31;

        [Tooltip("Player name отправляемый в ConnectionRequestProto (server пока не использует, но протокол обязывает).")]
        [SerializeField] private string playerName = "UnityPlayer";

        [Tooltip("Версия клиента (string) для ConnectionRequestProto.")]
        [SerializeField] private string clientVersion = "0.31.7-unity-mvp0";

        /// <summary>
        /// OnValidate keeps the first delay and the jitter non-negative, the ceiling at or above
        /// the first delay, and the factor at 1 or more.
        /// </summary>
        [Header("Reconnect (план §PR-1 шаг 3)")]
        [Tooltip("Задержка перед первым retry, мс.")]
        [SerializeField] private int firstRetryDelayMs = 500;

        [Tooltip("Верхняя граница retry delay при exponential backoff, мс.")]
        [SerializeField] private int maxRetryDelayMs = 5000;

        [Tooltip("Множитель backoff (next = current * factor).")]
        [SerializeField] private float backoffFactor = 1.5f;

        [Tooltip("Количество попыток до перехода в Failed. 0 = бесконечно (U2-vesu: клиент не залипает в Failed после длительного пропадания сети — критично для demo без кнопки Reconnect). Backoff остаётся ограничен потолком MaxRetryDelayMs.")]
        [SerializeField] private int maxRetries = 0;

        [Tooltip("Случайный jitter добавляется к каждому retry delay, мс. Защита от thundering herd при массовом disconnect.")]
        [SerializeField] private int jitterMs = 200;

        /// <summary>
        /// ConnectAttemptPhases.FromConfig uses this as the AwaitingAccept budget; OnValidate
        /// raises anything below 1000.
        /// </summary>
        [Tooltip("Запас фазы «ожидание подтверждения» внутри Connecting, мс (U2-v6x27, 0.26.2): считается с фактической отправки запроса на вход, а не с Begin; вклад кадра ограничен connectTimerFrameCapMs. Если сервер не прислал ConnectionAcceptedProto за этот запас — driver вызывает SM.OnHandshakeTimeout() и SM переключается в Reconnecting (без этого SM завис бы в Connecting).")]
        [SerializeField] private int handshakeTimeoutMs = 5000;

        /// <summary>
        /// FromConfig uses this as the SocketOpen budget; it is also floored at 1000.
        /// </summary>
        [Tooltip("U2-v6x27 (0.26.2): запас фазы «открытие сокета» внутри Connecting, мс — от входа в Connecting до отправки запроса на вход. Истечение — «The server did not respond.».")]
        [SerializeField] private int socketOpenTimeoutMs = 5000;

        /// <summary>
        /// FromConfig's per-frame charge cap; it is at least 1 after OnValidate.
        /// </summary>
        [Tooltip("U2-v6x27 (0.26.2): потолок вклада одного кадра в запас фаз подключения, мс. Долгий кадр (загрузка мира, программная отрисовка) не исчерпывает запас: 5000 мс не исчерпать быстрее чем за 20 кадров; при 60 кадрах/с сроки равны реальному времени.")]
        [SerializeField] private int connectTimerFrameCapMs = 250;

        /// <summary>
        /// OnValidate raises this to at least the larger of the two phase budgets.
        /// </summary>
        [Tooltip("U2-v6x27 (0.26.2): потолок реального времени одной фазы подключения, мс. Пересечение отмечается, а фаза истекает следующим кадром — между кадрами браузер успевает доставить пришедший ответ.")]
        [SerializeField] private int connectTimerWallCeilingMs = 15000;

        /// <summary>
        /// OnValidate floors the three initial-connect frame settings at 1 and the maximum wait at
        /// 0.
        /// </summary>
        [Tooltip("U2-v6x27 (0.26.2): первое подключение ждёт, пока мир дорисуется, — не раньше этого числа кадров от Start.")]
        [SerializeField] private int initialConnectMinFrames = 3;

        [Tooltip("U2-v6x27 (0.26.2): сколько последних кадров подряд должны быть короткими (не длиннее initialConnectSettledFrameMs), чтобы подключаться.")]
        [SerializeField] private int initialConnectSettledFrames = 2;

        [Tooltip("U2-v6x27 (0.26.2): порог «короткого» кадра, мс. Запрос на вход обязан уйти за 5 с от открытия сокета: кадры не длиннее 1 с дают двукратный запас.")]
        [SerializeField] private int initialConnectSettledFrameMs = 1000;

        [Tooltip("U2-v6x27 (0.26.2): если кадры так и не устоялись — подключаться через это время после Start, мс, но не раньше initialConnectMinFrames кадров; кадр активации мира (первый Update после Start) не засчитывается.")]
        [SerializeField] private int initialConnectMaxWaitMs = 10000;

        /// <summary>
        /// At least 1 after OnValidate.
        /// </summary>
        [Header("Snapshot queue")]
        [Tooltip("Размер ring buffer snapshots. 4 секунды @ 30Hz = 120, с headroom для Degraded.")]
        [SerializeField] private int maxQueueSize = 120;

        [Header("Degraded thresholds")]
        [Tooltip("Legacy абсолютный RTT-порог. U2-2ck2: в v2 health-пути НЕ участвует (Bootstrap передаёт 0) — заменён на относительный RTT к базлайну сессии. Сохранён для legacy-адаптера OnHealthCheck.")]
        [SerializeField] private int degradedRttMs = 200;

        [Tooltip("Зазор между snapshots выше этого порога переводит в Degraded (snapshot starvation).")]
        [SerializeField] private int degradedSnapshotGapMs = 200;

        [Tooltip("U2-2ck2: jitter (отклонение огибающей inter-arrival от идеала, мс) выше этого порога → Degraded. Рваная доставка под VPN.")]
        [SerializeField] private int degradedJitterMs = 60;

        [Tooltip("U2-2ck2: относительный RTT-фактор. Degraded при RTT > базлайн·фактор (И RTT > базлайн + delta). Decouple от абсолютной латентности — стабильный высокий VPN-ping = Connected.")]
        [SerializeField] private float degradedRttRelFactor = 1.8f;

        [Tooltip("U2-2ck2: абсолютная добавка к базлайну, мс. Гасит ложный триггер относительного фактора на низком базлайне.")]
        [SerializeField] private int degradedRttAbsDeltaMs = 80;

        [Tooltip("U2-2ck2: зазор снапшотов выше этого (мс) → индикатор 🔴 (snapshot-stall) поверх состояния, без вмешательства в реконнект. Строго больше degradedSnapshotGapMs.")]
        [SerializeField] private int snapshotStallGapMs = 1500;

        [Tooltip("U2-2ck2: коэффициент затухания peak-hold огибающей jitter (на снапшот). Меньше = быстрее спад (меньше залипание 🟡), больше = плавнее. Диапазон [0.90, 0.999]. Дефолт 0.98.")]
        [SerializeField] private float jitterEnvelopeDecay = 0.98f;

        /// <summary>
        /// OnValidate raises values below 1024 to 1024.
        /// </summary>
        [Header("Security limits (review pass 1)")]
        [Tooltip("Максимальный размер входящего WebSocket-сообщения, байт. Frames > этого порога дропаются до парсинга (DoS защита). Default 262144 (256 KiB) — сейчас наш самый большой WorldSnapshotProto на 30 Hz покрывается с запасом, серверная сторона в обозримом будущем не должна его превысить.")]
        [SerializeField] private int maxIncomingMessageBytes = 262144;

        [Header("PR-3 fallback toggles (см. план §PR-3)")]
        [Tooltip("L2 fallback: отключить client-side prediction. PR-1 эффект отсутствует (prediction приходит в PR-2). Default true.")]
        [SerializeField] private bool enableLocalPrediction = true;

        [Tooltip("L3 fallback: отключить Hermite smoothing. PR-1 эффект отсутствует (smoothing приходит в PR-2). Default true.")]
        [SerializeField] private bool enableSmoothing = true;

        [Tooltip("L4 fallback: при false PilotInputController возвращается к Sprint 2 baseline (AddForce, без сети). PR-1: при true AddForce отключён, ввод только эмитится в intent (но в PR-1 сам intent ещё не отправляется — это PR-2). Default true.")]
        [SerializeField] private bool useServerAuthority = true;

        /// <summary>
        /// The properties have no setters, so runtime code cannot change the asset through them.
        /// </summary>
        public string ServerUrl => serverUrl;
        public uint ServerProtocolVersion => serverProtocolVersion;
        public string PlayerName => playerName;
        /// <summary>
        /// Built from the application version with a fixed suffix on each read.
        /// </summary>
        public string ClientVersion => $"{UnityEngine.Application.version}-unity-mvp0";
        public int FirstRetryDelayMs => firstRetryDelayMs;
        public int MaxRetryDelayMs => maxRetryDelayMs;
        public float BackoffFactor => backoffFactor;
        public int MaxRetries => maxRetries;
        public int JitterMs => jitterMs;
        public int HandshakeTimeoutMs => handshakeTimeoutMs;
        /// <summary>
        /// The same value in seconds, e.g. 5000 gives 5.
        /// </summary>
        public float HandshakeTimeoutS => handshakeTimeoutMs / 1000f;
        public int SocketOpenTimeoutMs => socketOpenTimeoutMs;
        public int ConnectTimerFrameCapMs => connectTimerFrameCapMs;
        public int ConnectTimerWallCeilingMs => connectTimerWallCeilingMs;
        public int InitialConnectMinFrames => initialConnectMinFrames;
        public int InitialConnectSettledFrames => initialConnectSettledFrames;
        public int InitialConnectSettledFrameMs => initialConnectSettledFrameMs;
        public int InitialConnectMaxWaitMs => initialConnectMaxWaitMs;
        public int MaxQueueSize => maxQueueSize;
        public int DegradedRttMs => degradedRttMs;
        public int DegradedSnapshotGapMs => degradedSnapshotGapMs;
        public int DegradedJitterMs => degradedJitterMs;
        public float DegradedRttRelFactor => degradedRttRelFactor;
        public int DegradedRttAbsDeltaMs => degradedRttAbsDeltaMs;
        public int SnapshotStallGapMs => snapshotStallGapMs;
        public float JitterEnvelopeDecay => jitterEnvelopeDecay;
        public int MaxIncomingMessageBytes => maxIncomingMessageBytes;
        public bool EnableLocalPrediction => enableLocalPrediction;
        public bool EnableSmoothing => enableSmoothing;
        public bool UseServerAuthority => useServerAuthority;

        /// <summary>
        /// Restores every serialized field directly; OnValidate is not called from here.
        /// </summary>
        public void ResetToDefaults()
        {
            serverUrl = "ws://127.0.0.1:8080";
            serverProtocolVersion = 31;
            playerName = "UnityPlayer";
            clientVersion = "0.31.7-unity-mvp0";
            firstRetryDelayMs = 500;
            maxRetryDelayMs = 5000;
            backoffFactor = 1.5f;
            maxRetries = 0;
            jitterMs = 200;
            handshakeTimeoutMs = 5000;
            socketOpenTimeoutMs = 5000;
            connectTimerFrameCapMs = 250;
            connectTimerWallCeilingMs = 15000;
            initialConnectMinFrames = 3;
            initialConnectSettledFrames = 2;
            initialConnectSettledFrameMs = 1000;
            initialConnectMaxWaitMs = 10000;
            maxQueueSize = 120;
            degradedRttMs = 200;
            degradedSnapshotGapMs = 200;
            degradedJitterMs = 60;
            degradedRttRelFactor = 1.8f;
            degradedRttAbsDeltaMs = 80;
            snapshotStallGapMs = 1500;
            jitterEnvelopeDecay = 0.98f;
            maxIncomingMessageBytes = 262144;
            enableLocalPrediction = true;
            enableSmoothing = true;
            useServerAuthority = true;
        }

        /// <summary>
        /// Unity calls this when the asset is loaded or edited in the editor. Each rule below
        /// clamps a field in place rather than rejecting it, and later rules read values already
        /// fixed by earlier ones.
        /// </summary>
        private void OnValidate()
        {
            // Пустой URL или нулевая версия протокола возвращаются к значениям по умолчанию.
            if (string.IsNullOrWhiteSpace(serverUrl))
            {
                serverUrl = "ws://127.0.0.1:8080";
            }
            if (serverProtocolVersion == 0)
            {
                serverProtocolVersion = 31;
            }

            // Invariants for reconnect/backoff, handshake renewal, and queue eviction.
            // Out-of-range values turn into zero/negative delays and a tight hot loop instead of a safe fallback.
            if (firstRetryDelayMs < 0) firstRetryDelayMs = 0;
            // Runs after the first delay is floored, so a first delay of 800 and a maximum of 500
            // become 800 and 800.
            if (maxRetryDelayMs < firstRetryDelayMs) maxRetryDelayMs = firstRetryDelayMs;
            if (backoffFactor < 1f) backoffFactor = 1f;
            if (maxRetries < 0) maxRetries = 0;
            if (jitterMs < 0) jitterMs = 0;
            // Floors of 1000 keep both phase budgets positive, as the ConnectAttemptPhases
            // constructor requires.
            if (handshakeTimeoutMs < 1000) handshakeTimeoutMs = 1000;
            if (socketOpenTimeoutMs < 1000) socketOpenTimeoutMs = 1000;
            if (connectTimerFrameCapMs < 1) connectTimerFrameCapMs = 1;
            // Example: socket 5000, handshake 8000 and ceiling 6000 give a ceiling of 8000, so
            // either phase can spend its whole budget in real time before the ceiling is crossed.
            int openCeiling = Mathf.Max(socketOpenTimeoutMs, handshakeTimeoutMs);
            if (connectTimerWallCeilingMs < openCeiling) connectTimerWallCeilingMs = openCeiling;
            if (initialConnectMinFrames < 1) initialConnectMinFrames = 1;
            if (initialConnectSettledFrames < 1) initialConnectSettledFrames = 1;
            if (initialConnectSettledFrameMs < 1) initialConnectSettledFrameMs = 1;
            if (initialConnectMaxWaitMs < 0) initialConnectMaxWaitMs = 0;
            if (maxQueueSize < 1) maxQueueSize = 1;

            // U2-2ck2 degraded-thresholds invariants.
            if (degradedRttMs < 0) degradedRttMs = 0;
            // The stall threshold is then lifted to one above this gap when it is not already
            // greater, e.g. gap 200 with stall 150 becomes 201.
            if (degradedSnapshotGapMs < 0) degradedSnapshotGapMs = 0;
            if (degradedJitterMs < 0) degradedJitterMs = 0;
            // Floored at 1, so the relative threshold is never below the baseline itself.
            if (degradedRttRelFactor < 1f) degradedRttRelFactor = 1f;
            if (degradedRttAbsDeltaMs < 0) degradedRttAbsDeltaMs = 0;
            // snapshot-stall строже snapshot-gap порога.
            if (snapshotStallGapMs <= degradedSnapshotGapMs) snapshotStallGapMs = degradedSnapshotGapMs + 1;
            // Clamped to the range given in the tooltip, both ends inclusive.
            if (jitterEnvelopeDecay < 0.90f) jitterEnvelopeDecay = 0.90f;
            if (jitterEnvelopeDecay > 0.999f) jitterEnvelopeDecay = 0.999f;

            // Response-envelope byte ceiling (< 1024 rejects legitimate snapshots).
            if (maxIncomingMessageBytes < 1024) maxIncomingMessageBytes = 1024;

            // Runs last, so it sees the URL after the blank-URL repair.
            ValidateServerUrlScheme();
        }

        /// <summary>
        /// Test-only мутатор версии протокола: тесты задают значение без reflection.
        /// </summary>
        internal void Internal_SetServerProtocolVersionForTests(uint value) => serverProtocolVersion = value;

        /// <summary>
        /// Warns only for an absolute ws URL whose host is not one of the listed loopback names;
        /// unparsable URLs, other schemes and loopback hosts return silently.
        /// </summary>
        private void ValidateServerUrlScheme()
        {
            if (string.IsNullOrWhiteSpace(serverUrl)) return;
            if (!System.Uri.TryCreate(serverUrl, System.UriKind.Absolute, out System.Uri uri)) return;
            if (!string.Equals(uri.Scheme, "ws", System.StringComparison.OrdinalIgnoreCase)) return;

            string host = uri.Host ?? string.Empty;
            if (string.Equals(host, "localhost", System.StringComparison.OrdinalIgnoreCase)
                || host == "127.0.0.1"
                || host == "::1")
            {
                return;
            }

            // Logs a warning only; the URL is kept as it is.
            Debug.LogWarning($"[NetworkConfig] Plain ws:// URL для non-loopback host '{host}' — credentials/state в clear-text + MITM payload injection (CVE-2024-7254 при plain-text). Используй wss:// для production.");
        }
    }
}
