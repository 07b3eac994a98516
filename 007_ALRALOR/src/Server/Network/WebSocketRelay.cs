/*
 * Accepts WebSocket clients on an HttpListener and feeds each complete client message into the
 * UdpServer under a per-connection virtual endpoint, so WebSocket clients and UDP clients reach
 * the same message handler. Start runs an accept loop, and each request is handled on its own
 * task. Plain HTTP requests get /health or 404. A WebSocket request must pass the launch secret,
 * then the per-IP limiter, then the endpoint allocator before the upgrade, and it then runs a
 * receive loop bounded by stall, assembly and pre-auth deadlines. The _registrations map ties each
 * endpoint to its socket and outbound queue for the send path, and the connection task's finally
 * block returns the limiter slot and endpoint and raises the disconnect. Dispose cancels the
 * shared token, closes the listener and aborts every registered socket.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using ALRALOR.Shared.Network;

namespace ALRALOR.Server.Network;

/// <summary>
/// WebSocket-вход сервера поверх <see cref="HttpListener"/>: каждое соединение получает
/// виртуальный endpoint 127.x.y.z:порт (<see cref="ConnectionIdAllocator"/>), целые сообщения
/// уходят в <see cref="UdpServer"/>, исходящие — через очередь соединения
/// (<see cref="OutboundQueue"/>). Рядом отвечает HTTP <c>/health</c>.
/// </summary>
public sealed class WebSocketRelay : IDisposable
{
    /// <summary>
    /// For the message size, this variable is read when the constructor gets no explicit value; for
    /// the other limits these names only label the clamp warnings.
    /// </summary>
    public const string EnvMaxMessageBytes = "U2_WS_MAX_MESSAGE_BYTES";
    public const string EnvMaxFragmentsPerMessage = "U2_WS_MAX_FRAGMENTS";
    public const string EnvMaxConsecutiveEmptyMessages = "U2_WS_MAX_EMPTY_MESSAGES";
    public const string EnvAssemblyTimeoutMs = "U2_WS_ASSEMBLY_TIMEOUT_MS";
    public const string EnvFirstMessageStallTimeoutMs = "U2_WS_FIRST_MESSAGE_STALL_TIMEOUT_MS";
    public const string EnvReceiveStallTimeoutMs = "U2_WS_RECEIVE_STALL_TIMEOUT_MS";
    public const string EnvPreAuthHandshakeTimeoutMs = "U2_WS_PREAUTH_HANDSHAKE_TIMEOUT_MS";

    /// <summary>
    /// Each Default value is used when the input is missing or not positive, and each MaxAllowed
    /// value is the ceiling a larger input is cut to. The pre-auth default equals its maximum, so
    /// any positive handshake deadline above 10 000 ms becomes 10 000 ms.
    /// </summary>
    public const int DefaultMaxMessageBytes = 65_536;
    public const int MaxAllowedMessageBytes = 4 * 1024 * 1024;
    public const int DefaultMaxFragmentsPerMessage = 512;
    public const int MaxAllowedFragmentsPerMessage = 16_384;
    public const int DefaultMaxConsecutiveEmptyMessages = 32;
    public const int MaxAllowedConsecutiveEmptyMessages = 4_096;
    public const int DefaultAssemblyTimeoutMs = 5_000;
    public const int MaxAllowedAssemblyTimeoutMs = 60_000;
    public const int DefaultReceiveStallTimeoutMs = 15_000;
    public const int MaxAllowedReceiveStallTimeoutMs = 55_000;
    public const int DefaultFirstMessageStallTimeoutMs = 5_000;
    public const int MaxAllowedFirstMessageStallTimeoutMs = 55_000;
    public const int DefaultPreAuthHandshakeTimeoutMs = 10_000;
    public const int MaxAllowedPreAuthHandshakeTimeoutMs = 10_000;
    public const int DefaultSendTimeoutMs = 10_000;
    /// <summary>
    /// Number of consecutive failed sends after which a connection is reaped; the constructor
    /// raises any value below 1 to 1.
    /// </summary>
    public const int DefaultReapAfter = 3;
    /// <summary>
    /// Capacities handed to each connection's OutboundQueue; the constructor passes them on
    /// unchecked.
    /// </summary>
    public const int DefaultSnapshotQueueCapacity = 4;
    public const int DefaultControlQueueCapacity = 64;
    /// <summary>
    /// Limits handed to WsConnectionLimiter; its TryAcquire decides admission and supplies the HTTP
    /// status for a refusal.
    /// </summary>
    public const int DefaultMaxConnections = 256;
    public const int DefaultMaxConnectionsPerIp = 32;
    public const int DefaultMaxHandshakesPerWindow = 20;
    public const int DefaultHandshakeWindowMs = 60_000;
    public const int DefaultMaxTrackedIps = 4_096;

    /// <summary>Приёмный буфер одного ReceiveAsync.</summary>
    public const int ReceiveBufferSize = 8_192;

    /// <summary>Консервативная порция приёма: минимальный MSS IPv4 (RFC 1122).</summary>
    public const int ConservativeReceiveChunkBytes = 536;

    /// <summary>Журналируется первое и далее каждое N-е однотипное событие.</summary>
    public const int LogThrottleEveryN = 100;

    /// <summary>Порты виртуальных endpoint'ов WS-клиентов: строго выше этого числа.</summary>
    public const int VirtualEndpointBasePort = 49_151;

    /// <summary>HTTP-статус отказа, когда идентичности соединений исчерпаны.</summary>
    public const int ConnectionIdExhaustedStatus = 503;

    /// <summary>Заголовок рукопожатия с секретом запуска.</summary>
    public const string LaunchSecretHeader = "X-U2-Launch-Secret";

    /// <summary>
    /// Added to the /health response only when the matching constructor argument is non-null.
    /// </summary>
    private const string ContentRevisionHeader = "X-U2-Content-Revision";
    private const string ContentSha256Header = "X-U2-Content-Sha256";

    private readonly ILogger<WebSocketRelay> _logger;
    private readonly UdpServer _udp;
    private readonly int _port;
    private readonly TimeSpan _sendTimeout;
    private readonly int _reapAfter;
    private readonly int _snapshotQueueCapacity;
    private readonly int _controlQueueCapacity;
    private readonly WsConnectionLimiter _limiter;
    /// <summary>
    /// Endpoints handed out here have ports above VirtualEndpointBasePort, which is the property
    /// IsVirtualEndpoint checks.
    /// </summary>
    private readonly ConnectionIdAllocator _allocator = new(VirtualEndpointBasePort);
    /// <summary>
    /// Null means any forwarded-address header is ignored and the limiter is keyed by the socket
    /// peer.
    /// </summary>
    private readonly string? _trustedProxyHeader;
    /// <summary>
    /// Null means no CIDR list was given, and ResolveClientIp falls back to IsPrivateOrLoopbackPeer
    /// to decide whether the peer may supply the forwarded header.
    /// </summary>
    private readonly IPNetwork[]? _trustedProxyPeers;
    /// <summary>
    /// UTF-8 bytes of the launch secret; null turns the handshake check off.
    /// </summary>
    private readonly byte[]? _launchSecret;
    private readonly bool _loopbackOnly;
    private readonly bool _healthHttpEnabled;
    private readonly string? _contentRevision;
    private readonly string? _contentSha256;
    /// <summary>
    /// At most one registration per endpoint. The connection task adds and removes entries, and the
    /// send path reads them and may remove them through Reap.
    /// </summary>
    private readonly ConcurrentDictionary<IPEndPoint, Registration> _registrations = new();
    /// <summary>
    /// Cancelled only by Dispose; the accept loop and every receive loop observe this token.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    private HttpListener? _listener;
    private Task? _acceptLoop;
    private bool _forceLoopback;
    private Func<bool>? _staleProvider;
    private Func<string?>? _stopReasonProvider;
    /// <summary>
    /// These counters are advanced through Throttle, which uses the new count to decide whether to
    /// log; _rejected is also published as RejectedConnectionCount.
    /// </summary>
    private long _rejected;
    private long _emptyMessages;
    private long _violationCloses;
    private long _connectionErrors;
    private long _assemblyCapacityTrims;
    /// <summary>
    /// 0 while live, 1 after Dispose; it is swapped with Interlocked so teardown runs only once.
    /// </summary>
    private int _disposed;

    /// <summary>
    /// The Effective limits are resolved once in the constructor and never change afterwards.
    /// </summary>
    public int EffectiveMaxMessageBytes { get; }
    public int EffectiveMaxFragmentsPerMessage { get; }
    public int EffectiveMaxConsecutiveEmptyMessages { get; }
    public TimeSpan EffectiveAssemblyTimeout { get; }
    public TimeSpan EffectiveReceiveStallTimeout { get; }
    public TimeSpan EffectiveFirstMessageStallTimeout { get; }
    /// <summary>Абсолютный срок принятия рукопожатия; ноль — срок выключен.</summary>
    public TimeSpan EffectivePreAuthHandshakeTimeout { get; }

    /// <summary>Порт поднятого слушателя; 0 — не поднят.</summary>
    public int ActivePort { get; private set; }

    /// <summary>Префиксы поднятого слушателя.</summary>
    public IReadOnlyList<string> ActivePrefixes { get; private set; } = Array.Empty<string>();

    public long RejectedConnectionCount => Interlocked.Read(ref _rejected);
    public long ReleasedConnectionIdCount => _allocator.ReleasedCountForTest;
    public long AssemblyCapacityTrimCount => Interlocked.Read(ref _assemblyCapacityTrims);

    /// <summary>Число зарегистрированных соединений (у каждого свой замок отправки).</summary>
    internal int SendLockCountForTest => _registrations.Count;
    internal long ConnectionIdCapacityForTest => _allocator.CapacityForTest;
    internal long ConnectionIdPortsPerGenerationForTest => _allocator.PortsPerGenerationForTest;

    /// <summary>
    /// Validates the required dependencies, stores the options and resolves every limit into an
    /// Effective property. It then warns about two inconsistent combinations but does not fail on
    /// them.
    /// </summary>
    public WebSocketRelay(
        ILogger<WebSocketRelay> logger,
        UdpServer udpServer,
        int port = 8080,
        TimeSpan? sendTimeout = null,
        int reapAfter = DefaultReapAfter,
        int? maxMessageBytes = null,
        int maxFragmentsPerMessage = DefaultMaxFragmentsPerMessage,
        TimeSpan? assemblyTimeout = null,
        int maxConsecutiveEmptyMessages = DefaultMaxConsecutiveEmptyMessages,
        TimeSpan? receiveStallTimeout = null,
        TimeSpan? firstMessageStallTimeout = null,
        TimeSpan? preAuthHandshakeTimeout = null,
        int snapshotQueueCapacity = DefaultSnapshotQueueCapacity,
        int controlQueueCapacity = DefaultControlQueueCapacity,
        int maxConnections = DefaultMaxConnections,
        int maxConnectionsPerIp = DefaultMaxConnectionsPerIp,
        int maxHandshakesPerWindow = DefaultMaxHandshakesPerWindow,
        TimeSpan? handshakeWindow = null,
        int maxTrackedIps = DefaultMaxTrackedIps,
        string? trustedProxyHeader = null,
        string? trustedProxyPeerCidrList = null,
        string? launchSecret = null,
        bool loopbackOnly = false,
        string? contentRevision = null,
        string? contentSha256 = null,
        bool healthHttpEnabled = true)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _udp = udpServer ?? throw new ArgumentNullException(nameof(udpServer));
        // Null disables the secret check, but an empty or whitespace-only secret is rejected so
        // that a blank value cannot silently act as a real secret.
        if (launchSecret != null && string.IsNullOrWhiteSpace(launchSecret))
            throw new ArgumentException("Секрет запуска задан пустым значением.", nameof(launchSecret));
        _port = port;
        // A missing, zero or negative send timeout becomes DefaultSendTimeoutMs.
        _sendTimeout = sendTimeout is { } send && send > TimeSpan.Zero ? send : TimeSpan.FromMilliseconds(DefaultSendTimeoutMs);
        _reapAfter = Math.Max(1, reapAfter);
        _snapshotQueueCapacity = snapshotQueueCapacity;
        _controlQueueCapacity = controlQueueCapacity;
        _limiter = new WsConnectionLimiter(maxConnections, maxConnectionsPerIp, maxHandshakesPerWindow,
            handshakeWindow ?? TimeSpan.FromMilliseconds(DefaultHandshakeWindowMs), maxTrackedIps);
        _trustedProxyHeader = string.IsNullOrWhiteSpace(trustedProxyHeader) ? null : trustedProxyHeader;
        // Throws on any entry that is not CIDR, so a bad list fails at construction rather than on
        // the first connection.
        _trustedProxyPeers = ParseCidrList(trustedProxyPeerCidrList);
        _launchSecret = launchSecret == null ? null : Encoding.UTF8.GetBytes(launchSecret);
        _loopbackOnly = loopbackOnly;
        _contentRevision = contentRevision;
        _contentSha256 = contentSha256;
        _healthHttpEnabled = healthHttpEnabled;

        // Без явного значения предел сообщения берётся из U2_WS_MAX_MESSAGE_BYTES (или дефолт).
        EffectiveMaxMessageBytes = ClampCount(maxMessageBytes ?? EnvIntPolicy.ResolvePositive(EnvMaxMessageBytes, DefaultMaxMessageBytes),
            DefaultMaxMessageBytes, MaxAllowedMessageBytes, EnvMaxMessageBytes);
        // These counts come only from the arguments; the environment name is passed just to label
        // the warning when a value is clamped.
        EffectiveMaxFragmentsPerMessage = ClampCount(maxFragmentsPerMessage, DefaultMaxFragmentsPerMessage, MaxAllowedFragmentsPerMessage, EnvMaxFragmentsPerMessage);
        EffectiveMaxConsecutiveEmptyMessages = ClampCount(maxConsecutiveEmptyMessages, DefaultMaxConsecutiveEmptyMessages, MaxAllowedConsecutiveEmptyMessages, EnvMaxConsecutiveEmptyMessages);
        EffectiveAssemblyTimeout = ClampTimeout(assemblyTimeout, DefaultAssemblyTimeoutMs, MaxAllowedAssemblyTimeoutMs, EnvAssemblyTimeoutMs);
        EffectiveReceiveStallTimeout = ClampTimeout(receiveStallTimeout, DefaultReceiveStallTimeoutMs, MaxAllowedReceiveStallTimeoutMs, EnvReceiveStallTimeoutMs);
        EffectiveFirstMessageStallTimeout = ClampTimeout(firstMessageStallTimeout, DefaultFirstMessageStallTimeoutMs, MaxAllowedFirstMessageStallTimeoutMs, EnvFirstMessageStallTimeoutMs);
        // Unlike the other timeouts, zero is kept here as "off" and a negative value throws.
        EffectivePreAuthHandshakeTimeout = ClampPreAuthTimeout(preAuthHandshakeTimeout, EnvPreAuthHandshakeTimeoutMs);

        // This is a ceiling division by the minimal chunk size. With the default 65 536 B, (65 536
        // + 535) / 536 = 123 chunks, well under the default 512. With the 4 MiB maximum it needs 7
        // 826 chunks, so the default fragment limit triggers the warning.
        var neededFragments = (EffectiveMaxMessageBytes + ConservativeReceiveChunkBytes - 1) / ConservativeReceiveChunkBytes;
        if (EffectiveMaxFragmentsPerMessage < neededFragments)
            _logger.LogWarning(
                "WS: сообщение предельного размера {MaxBytes} Б приходит минимум {Needed} порциями по {Chunk} Б, а лимит порций {Fragments} — легитимный трафик будет закрыт как too many fragments; поднимите {Env} до {Needed}",
                EffectiveMaxMessageBytes, neededFragments, ConservativeReceiveChunkBytes, EffectiveMaxFragmentsPerMessage, EnvMaxFragmentsPerMessage, neededFragments);
        // Only warns; both deadlines stay as configured.
        if (EffectiveFirstMessageStallTimeout > EffectiveReceiveStallTimeout)
            _logger.LogWarning(
                "WS: фазы приёма перевёрнуты: {Env}={First} мс длиннее рабочего дедлайна {Receive} мс",
                EnvFirstMessageStallTimeoutMs, EffectiveFirstMessageStallTimeout.TotalMilliseconds, EffectiveReceiveStallTimeout.TotalMilliseconds);
    }

    // ------------------------------------------------------------------
    // Пороги
    // ------------------------------------------------------------------

    private int ClampCount(int value, int fallback, int maximum, string envName)
    {
        // Zero and negative values fall back to the default with a warning. For example, a
        // fragment limit of 20 000 is cut to 16 384.
        if (value <= 0)
        {
            _logger.LogWarning("WS: {Env}={Value} непозитивно — взят продовый дефолт {Default}", envName, value, fallback);
            return fallback;
        }
        if (value > maximum)
        {
            _logger.LogWarning("WS: {Env}={Value} урезан до верхней границы {Max}", envName, value, maximum);
            return maximum;
        }
        return value;
    }

    /// <summary>
    /// Null silently takes the default, zero or negative takes the default with a warning, and any
    /// positive value goes through ClampPositive. For example, a 90 s receive stall becomes 55 s.
    /// </summary>
    private TimeSpan ClampTimeout(TimeSpan? value, int fallbackMs, int maximumMs, string envName)
    {
        if (value is not { } timeout) return TimeSpan.FromMilliseconds(fallbackMs);
        if (timeout <= TimeSpan.Zero)
        {
            _logger.LogWarning("WS: {Env}={Value} мс непозитивно — взят продовый дефолт {Default} мс",
                envName, timeout.TotalMilliseconds, fallbackMs);
            return TimeSpan.FromMilliseconds(fallbackMs);
        }
        return ClampPositive(timeout, maximumMs, envName);
    }

    /// <summary>
    /// Null gives the 10 s default, zero disables the deadline, a negative value throws, and a
    /// positive value is clamped to the 10 s ceiling. So 30 s becomes 10 s and 0.2 ms becomes 1 ms.
    /// </summary>
    private TimeSpan ClampPreAuthTimeout(TimeSpan? value, string envName)
    {
        if (value is not { } timeout) return TimeSpan.FromMilliseconds(DefaultPreAuthHandshakeTimeoutMs);
        if (timeout < TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(value), timeout,
                envName + ": срок рукопожатия не может быть отрицательным.");
        // Ноль — аварийный откат: срок выключен.
        return timeout == TimeSpan.Zero ? TimeSpan.Zero : ClampPositive(timeout, MaxAllowedPreAuthHandshakeTimeoutMs, envName);
    }

    /// <summary>
    /// Positive but sub-millisecond values are raised to 1 ms. For example, 0.4 ms becomes 1 ms.
    /// </summary>
    private TimeSpan ClampPositive(TimeSpan timeout, int maximumMs, string envName)
    {
        if (timeout < TimeSpan.FromMilliseconds(1))
        {
            _logger.LogWarning("WS: {Env}={Value} мс меньше миллисекунды — поднят до 1 мс", envName, timeout.TotalMilliseconds);
            return TimeSpan.FromMilliseconds(1);
        }
        if (timeout > TimeSpan.FromMilliseconds(maximumMs))
        {
            _logger.LogWarning("WS: {Env}={Value} мс урезан до верхней границы {Max} мс", envName, timeout.TotalMilliseconds, maximumMs);
            return TimeSpan.FromMilliseconds(maximumMs);
        }
        return timeout;
    }

    /// <summary>
    /// Срок рукопожатия из значения переменной окружения: пусто — дефолт, 0 — выключен, иное
    /// неотрицательное целое — как есть (конструктор урезает); нечисло — отказ старта.
    /// </summary>
    public static int ParsePreAuthHandshakeTimeoutMs(string? raw)
    {
        // Null, empty and blank input all map to the default, never to "off"; only a literal 0
        // disables the deadline.
        if (string.IsNullOrWhiteSpace(raw)) return DefaultPreAuthHandshakeTimeoutMs;
        // NumberStyles.None accepts digits only, so after trimming "-5", "+5" and "1e3" all fail
        // and stop startup, while "0" returns 0.
        if (!int.TryParse(raw.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var value))
            throw new InvalidOperationException(
                $"{EnvPreAuthHandshakeTimeoutMs}='{raw}': ожидается неотрицательное целое число миллисекунд (0 — срок выключен).");
        return value;
    }

    private static IPNetwork[]? ParseCidrList(string? list)
    {
        if (string.IsNullOrWhiteSpace(list)) return null;
        var networks = new List<IPNetwork>();
        // Entries are comma-separated; blanks are trimmed, and empty entries such as a trailing
        // comma are skipped.
        foreach (var raw in list.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            if (!IPNetwork.TryParse(raw, out var network))
                throw new InvalidOperationException($"Доверенный список прокси: запись '{raw}' не является CIDR.");
            networks.Add(network);
        }
        return networks.ToArray();
    }

    // ------------------------------------------------------------------
    // Статические предикаты
    // ------------------------------------------------------------------

    /// <summary>Виртуальный endpoint WS-клиента: IPv4 127.x.y.z и порт выше базового.</summary>
    public static bool IsVirtualEndpoint(IPEndPoint? endpoint)
        => endpoint != null
           && endpoint.AddressFamily == AddressFamily.InterNetwork
           && endpoint.Address.GetAddressBytes()[0] == 127
           && endpoint.Port > VirtualEndpointBasePort;

    /// <summary>Снимки с MTU-ограничением — только у настоящих UDP-адресов.</summary>
    public static bool ShouldApplyMtuCap(IPEndPoint? endpoint) => !IsVirtualEndpoint(endpoint);

    /// <summary>Сверка секрета запуска побайтово; без заданного секрета проверки нет.</summary>
    public static bool LaunchSecretMatches(byte[]? expected, string? presented)
    {
        // With no configured secret every handshake passes, whatever header it carries.
        if (expected == null) return true;
        if (presented == null) return false;
        var bytes = Encoding.UTF8.GetBytes(presented);
        // The lengths are compared first, and equal-length byte arrays are then compared with
        // FixedTimeEquals.
        return bytes.Length == expected.Length && CryptographicOperations.FixedTimeEquals(bytes, expected);
    }

    /// <summary>Коды платформ «адрес занят»: повод взять другой номер.</summary>
    public static bool IsAddressAlreadyInUse(HttpListenerException exception)
        => exception.ErrorCode is (int)SocketError.AddressAlreadyInUse or 48 or 98 or 32 or 183
           || exception.NativeErrorCode is (int)SocketError.AddressAlreadyInUse or 48 or 98 or 32 or 183;

    /// <summary>
    /// Classifies an address as loopback, private or link-local. IPv4-mapped IPv6 addresses are
    /// unwrapped first, so the mapped form of a private IPv4 address gets the same answer as the
    /// plain one.
    /// </summary>
    public static bool IsPrivateOrLoopbackPeer(IPAddress? address)
    {
        if (address == null) return false;
        if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
        if (IPAddress.IsLoopback(address)) return true;
        if (address.AddressFamily == AddressFamily.InterNetwork)
        {
            var b = address.GetAddressBytes();
            // IPv4: 10/8, 172.16/12, 192.168/16 and 169.254/16. For example, a second byte of 31
            // after 172 matches, but 32 does not.
            return b[0] == 10
                   || (b[0] == 172 && b[1] >= 16 && b[1] <= 31)
                   || (b[0] == 192 && b[1] == 168)
                   || (b[0] == 169 && b[1] == 254);
        }
        if (address.AddressFamily == AddressFamily.InterNetworkV6)
            return address.IsIPv6LinkLocal || (address.GetAddressBytes()[0] & 0xFE) == 0xFC;
        return false;
    }

    /// <summary>Принято ли соединение не позже абсолютного срока рукопожатия.</summary>
    public static bool IsAcceptedByPreAuthDeadline(ClientConnection? connection, long startedAt, TimeSpan timeout)
    {
        // Returns false when the client is unknown or has no AcceptedAtTimestamp yet, so an
        // unaccepted connection never passes.
        if (connection?.AcceptedAtTimestamp is not { } acceptedAt) return false;
        // Converts the timeout to Stopwatch ticks. For example, 10 s at a frequency of 10 000 000
        // gives 100 000 000 ticks; checked arithmetic throws rather than wrapping.
        var limit = checked((long)(timeout.TotalSeconds * Stopwatch.Frequency));
        return acceptedAt - startedAt <= limit;
    }

    /// <summary>Ключ лимитера: IP из доверенного заголовка прокси или адрес пира.</summary>
    public IPAddress ResolveClientIp(string? forwardedHeaderValue, IPEndPoint? remoteEndPoint)
    {
        // A missing remote endpoint maps to IPAddress.None, so every such request shares a single
        // limiter key.
        var peer = remoteEndPoint?.Address;
        if (peer == null) return IPAddress.None;
        if (peer.IsIPv4MappedToIPv6) peer = peer.MapToIPv4();
        // The header counts only when a header name is configured and the request carries a
        // non-blank value.
        if (_trustedProxyHeader == null || string.IsNullOrWhiteSpace(forwardedHeaderValue)) return peer;
        var trusted = _trustedProxyPeers != null
            ? _trustedProxyPeers.Any(network => network.Contains(peer))
            : IsPrivateOrLoopbackPeer(peer);
        // A header from a peer outside the allowed networks is ignored, and the peer address is
        // used.
        if (!trusted) return peer;
        // Only the leftmost comma-separated entry is used. If it does not parse as an IP, the key
        // falls back to the peer rather than failing the request.
        var first = forwardedHeaderValue.Split(',')[0].Trim();
        if (!IPAddress.TryParse(first, out var forwarded)) return peer;
        return forwarded.IsIPv4MappedToIPv6 ? forwarded.MapToIPv4() : forwarded;
    }

    // ------------------------------------------------------------------
    // Журнал с троттлингом
    // ------------------------------------------------------------------

    private static bool Throttle(ref long counter, out long count)
    {
        // Returns true for count 1 and then every 100th event after it: counts 1, 101 and 201 log,
        // while counts 2 to 100 do not.
        count = Interlocked.Increment(ref counter);
        return count == 1 || (count - 1) % LogThrottleEveryN == 0;
    }

    /// <summary>
    /// Every call counts the event, even when it is not logged, so the totals in the log lines stay
    /// exact.
    /// </summary>
    internal bool RegisterRejectionAndShouldLog(out long count) => Throttle(ref _rejected, out count);
    internal bool RegisterEmptyMessageAndShouldLog(out long count) => Throttle(ref _emptyMessages, out count);
    internal bool RegisterViolationCloseAndShouldLog(out long count) => Throttle(ref _violationCloses, out count);
    internal bool RegisterConnectionErrorAndShouldLog(out long count) => Throttle(ref _connectionErrors, out count);

    // ------------------------------------------------------------------
    // Здоровье
    // ------------------------------------------------------------------

    public void SetSimulationStaleProvider(Func<bool>? provider) => _staleProvider = provider;

    /// <summary>
    /// Read on each /health request; a non-empty reason is returned as the body of a 200 response.
    /// </summary>
    public void SetSimulationStopReasonProvider(Func<string?>? provider) => _stopReasonProvider = provider;

    /// <summary>Ответ /health: зависший тик — 503 STALE, нет идентичностей — 503 NO_CONNECTION_IDS.</summary>
    public (int StatusCode, string Body) BuildHealthResponse()
    {
        // Checked in priority order: a stale simulation wins over exhausted endpoints, and both
        // win over a stop reason.
        if (_staleProvider?.Invoke() == true) return (503, "STALE");
        if (_allocator.IsExhausted) return (ConnectionIdExhaustedStatus, "NO_CONNECTION_IDS");
        if (_stopReasonProvider?.Invoke() is { Length: > 0 } reason) return (200, reason);
        return (200, "OK");
    }

    // ------------------------------------------------------------------
    // Подъём слушателя
    // ------------------------------------------------------------------

    private static bool IsStartablePort(int port) => port > 0 && port < 65_535;

    /// <summary>Подъём на заданном при создании порте или, если он занят, на ближайших следующих.</summary>
    public bool Start()
    {
        // Tries up to ten consecutive ports from the configured one and stops at the first
        // unstartable number. For example, starting at 65 530 it tries 65 530 to 65 534 and then
        // returns false at 65 535.
        for (var candidate = _port; candidate < _port + 10; candidate++)
        {
            if (!IsStartablePort(candidate)) return false;
            // Here every HttpListenerException is logged and counts as "try the next port".
            if (TryStartOnPort(candidate)) return true;
        }
        return false;
    }

    /// <summary>Подъём ровно на этом номере, без перехода на соседний.</summary>
    public bool TryStartOnExactPort(int port)
    {
        // Refuses when a listener is already running or the port is out of range.
        if (_listener != null || !IsStartablePort(port)) return false;
        // Only "address in use" returns false here; any other listener failure is rethrown to the
        // caller.
        return TryStartOnPort(port, surfacePermanentFailure: true);
    }

    internal bool StartLoopbackForTest(int port)
    {
        // The flag persists for this instance, so any later start also uses the loopback prefix.
        _forceLoopback = true;
        return TryStartOnExactPort(port);
    }

    private bool TryStartOnPort(int port, bool surfacePermanentFailure = false)
    {
        // Only one listener per instance, and none after Dispose.
        if (_listener != null || Volatile.Read(ref _disposed) != 0) return false;
        // "+" binds every host name on the port; the loopback form accepts only local requests.
        var prefix = _loopbackOnly || _forceLoopback ? $"http://127.0.0.1:{port}/" : $"http://+:{port}/";
        var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        try
        {
            listener.Start();
        }
        catch (HttpListenerException ex)
        {
            // The failed listener is closed before a decision is made, so nothing is left bound
            // whether the caller retries or rethrows.
            listener.Close();
            if (surfacePermanentFailure && !IsAddressAlreadyInUse(ex))
                throw;
            _logger.LogWarning("WS: порт {Port} недоступен ({Code}: {Message})", port, ex.ErrorCode, ex.Message);
            return false;
        }
        // The fields are set only after Start succeeds, so ActivePort stays 0 after a failed
        // attempt.
        _listener = listener;
        ActivePort = port;
        ActivePrefixes = new[] { prefix };
        // The loop gets this listener instance directly rather than reading the field.
        _acceptLoop = Task.Run(() => AcceptLoopAsync(listener));
        _logger.LogInformation("WS: слушатель на {Prefix}", prefix);
        return true;
    }

    /// <summary>
    /// Each accepted request is handed to its own task so that a slow WebSocket session does not
    /// block the next GetContextAsync.
    /// </summary>
    private async Task AcceptLoopAsync(HttpListener listener)
    {
        while (!_cts.IsCancellationRequested)
        {
            HttpListenerContext context;
            try
            {
                // Dispose closes the listener, which makes this await fail; the filter below then
                // ends the loop.
                context = await listener.GetContextAsync().ConfigureAwait(false);
            }
            catch (Exception) when (_cts.IsCancellationRequested || !listener.IsListening)
            {
                // Any exception while cancelling or after the listener stops is treated as
                // shutdown, not as an error.
                break;
            }
            catch (HttpListenerException ex)
            {
                // Other HttpListenerExceptions are logged and the loop keeps accepting; other
                // exception types are not caught here.
                _logger.LogWarning(ex, "WS: ошибка приёма HTTP-запроса");
                continue;
            }
            _ = Task.Run(() => HandleContextAsync(context));
        }
    }

    /// <summary>
    /// Runs detached for one request. Every failure is counted, logged only through the throttle,
    /// and ends with an aborted response so the client is not left waiting.
    /// </summary>
    private async Task HandleContextAsync(HttpListenerContext context)
    {
        try
        {
            if (!context.Request.IsWebSocketRequest)
            {
                // Non-WebSocket requests get only /health or 404.
                RespondHttp(context);
                return;
            }
            await HandleWebSocketAsync(context).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            if (RegisterConnectionErrorAndShouldLog(out var count))
                _logger.LogWarning(ex, "WS: ошибка обработки соединения (всего {Count})", count);
            try { context.Response.Abort(); } catch { }
        }
    }

    private void RespondHttp(HttpListenerContext context)
    {
        var response = context.Response;
        // /health answers only when enabled; with it disabled that path gets the same 404 as any
        // other.
        if (_healthHttpEnabled && context.Request.Url?.AbsolutePath == "/health")
        {
            var (status, body) = BuildHealthResponse();
            response.StatusCode = status;
            response.ContentType = "text/plain";
            if (_contentRevision != null) response.Headers[ContentRevisionHeader] = _contentRevision;
            if (_contentSha256 != null) response.Headers[ContentSha256Header] = _contentSha256;
            var bytes = Encoding.UTF8.GetBytes(body);
            // The length is set before writing so that the body is sent with an explicit
            // Content-Length.
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
            return;
        }
        response.StatusCode = 404;
        response.Close();
    }

    /// <summary>
    /// Sends a bodyless status before any upgrade; used for secret, limiter and endpoint refusals.
    /// </summary>
    private static void Refuse(HttpListenerContext context, int status)
    {
        context.Response.StatusCode = status;
        context.Response.ContentLength64 = 0;
        context.Response.Close();
    }

    private async Task HandleWebSocketAsync(HttpListenerContext context)
    {
        // Секрет проверяется до взятия слота: неверное рукопожатие слот не занимает.
        if (!LaunchSecretMatches(_launchSecret, context.Request.Headers[LaunchSecretHeader]))
        {
            if (RegisterRejectionAndShouldLog(out var count))
                _logger.LogWarning("WS: рукопожатие без верного секрета запуска отклонено (всего отказов {Count})", count);
            Refuse(context, 401);
            return;
        }

        // The forwarded header is read only when a header name is configured.
        var ip = ResolveClientIp(
            _trustedProxyHeader == null ? null : context.Request.Headers[_trustedProxyHeader],
            context.Request.RemoteEndPoint);
        // A refused request returns here before the try block, so no limiter slot is released for
        // a slot that was never taken.
        var (admit, status) = _limiter.TryAcquire(ip);
        if (!admit)
        {
            if (RegisterRejectionAndShouldLog(out var count))
                _logger.LogWarning("WS: соединение {Ip} отклонено лимитом ({Status}; всего отказов {Count})", ip, status, count);
            Refuse(context, status);
            return;
        }

        // Tracks how far setup got, so the finally block undoes exactly the steps that happened.
        IPEndPoint? endpoint = null;
        WebSocket? socket = null;
        var registered = false;
        try
        {
            // A failed allocation still leaves the limiter slot, which the finally block returns.
            if (!_allocator.TryAllocate(out endpoint))
            {
                if (RegisterRejectionAndShouldLog(out var count))
                    _logger.LogWarning("WS: диапазон исчерпан — идентичностей соединений больше нет (всего отказов {Count})", count);
                Refuse(context, ConnectionIdExhaustedStatus);
                return;
            }

            // Taken before the upgrade, so the pre-auth and first-message deadlines include the
            // time the upgrade itself takes.
            var startedAt = Stopwatch.GetTimestamp();
            var accepted = await context.AcceptWebSocketAsync(subProtocol: null).ConfigureAwait(false);
            socket = accepted.WebSocket;
            _logger.LogInformation("WebSocket connected: {Ip} → {Endpoint}", ip, endpoint);
            // Registered as unauthenticated; the receive loop later marks it authenticated once
            // the connection manager reports the client accepted.
            var registration = Register(endpoint, socket, isAuthenticated: false);
            registered = true;
            await ReceiveLoopAsync(endpoint, registration, startedAt).ConfigureAwait(false);
        }
        finally
        {
            // Unregister runs before Abort, so the send path stops finding this socket before it
            // is torn down.
            if (endpoint != null && socket != null)
            {
                if (registered) Unregister(endpoint);
                try { socket.Abort(); } catch { }
                socket.Dispose();
            }
            // The limiter slot is returned on every path after admission, including an allocator
            // refusal and an exception during the upgrade.
            _limiter.Release(ip);
            if (endpoint != null)
            {
                // The endpoint goes back to the allocator even when the upgrade failed; the
                // disconnect is raised only when a socket existed, so the UdpServer never sees a
                // disconnect for a client that never connected.
                _allocator.Release(endpoint);
                // Единственный владелец сигнала disconnect соединения.
                if (socket != null) _udp.EnqueueDisconnect(endpoint);
            }
        }
    }

    /// <summary>
    /// Runs until close, cancellation, a receive error or a policy close. Each pass races one
    /// pending receive against the nearest deadline, then either closes for the expired deadline or
    /// feeds the frame into the assembly state and passes a finished message to the UdpServer.
    /// </summary>
    private async Task ReceiveLoopAsync(IPEndPoint endpoint, Registration registration, long startedAt)
    {
        var socket = registration.Socket;
        var buffer = new byte[ReceiveBufferSize];
        using var assembly = new WebSocketMessageAssemblyState();
        // No pre-auth deadline is set when it is disabled or the registration starts out
        // authenticated.
        var preAuth = EffectivePreAuthHandshakeTimeout > TimeSpan.Zero && !registration.Authenticated
            ? new MonotonicDeadline(startedAt, EffectivePreAuthHandshakeTimeout)
            : (MonotonicDeadline?)null;
        // Stays false until the first complete message, so the shorter first-message stall governs
        // the whole first message, fragments included.
        var anyMessage = false;
        var lastReceived = startedAt;
        var consecutiveEmpty = 0;
        Task<WebSocketReceiveResult>? pending = null;
        var token = _cts.Token;

        while (socket.State == WebSocketState.Open && !token.IsCancellationRequested)
        {
            // Checked on every pass so that an accepted client drops the handshake deadline as
            // soon as possible.
            if (preAuth != null && IsAccepted(endpoint, startedAt))
            {
                registration.Authenticated = true;
                preAuth = null;
            }
            // The pending receive is reused after a timed-out wait, so no second ReceiveAsync is
            // ever started while one is outstanding.
            pending ??= socket.ReceiveAsync(new ArraySegment<byte>(buffer), token);
            var now = Stopwatch.GetTimestamp();
            // wait is the smallest remaining time among the stall, assembly and pre-auth
            // deadlines. For example, 2 s into a 5 s first-message stall with 1 s of assembly left
            // and 0.5 s of handshake left gives 0.5 s.
            var stall = anyMessage ? EffectiveReceiveStallTimeout : EffectiveFirstMessageStallTimeout;
            var wait = stall - Stopwatch.GetElapsedTime(lastReceived, now);
            if (assembly.InProgress)
                wait = Min(wait, assembly.Remaining(EffectiveAssemblyTimeout, now));
            if (preAuth is { } deadline)
                wait = Min(wait, deadline.RemainingAt(now));

            // A receive that has already completed is always consumed, even when a deadline has
            // also passed.
            if (wait > TimeSpan.Zero && !pending.IsCompleted)
            {
                var completed = await Task.WhenAny(pending, Task.Delay(wait, token)).ConfigureAwait(false);
                // Only a fired delay with the receive still incomplete leads to the deadline
                // checks; a receive that finished at the same moment falls through and is read.
                if (completed != pending && !pending.IsCompleted)
                {
                    now = Stopwatch.GetTimestamp();
                    if (preAuth is { } expired && expired.RemainingAt(now) <= TimeSpan.Zero)
                    {
                        // Acceptance is checked again at expiry, so a client accepted during the
                        // last wait keeps its connection.
                        if (IsAccepted(endpoint, startedAt))
                        {
                            registration.Authenticated = true;
                            preAuth = null;
                            continue;
                        }
                        await CloseForViolationAsync(socket, endpoint, WebSocketCloseStatus.PolicyViolation, "handshake deadline").ConfigureAwait(false);
                        return;
                    }
                    if (assembly.InProgress && assembly.Remaining(EffectiveAssemblyTimeout, now) <= TimeSpan.Zero)
                    {
                        await CloseForViolationAsync(socket, endpoint, WebSocketCloseStatus.PolicyViolation, "assembly timeout").ConfigureAwait(false);
                        return;
                    }
                    if (Stopwatch.GetElapsedTime(lastReceived, now) >= stall)
                    {
                        await CloseForViolationAsync(socket, endpoint, WebSocketCloseStatus.PolicyViolation, "receive stall").ConfigureAwait(false);
                        return;
                    }
                    // The delay fired for a deadline that has not really expired yet, for example
                    // because a non-expired phase was shortest; loop and recompute.
                    continue;
                }
            }
            else if (!pending.IsCompleted)
            {
                // Reached when some deadline had no time left before waiting and the receive is
                // still pending.
                await CloseForViolationAsync(socket, endpoint, WebSocketCloseStatus.PolicyViolation, "deadline").ConfigureAwait(false);
                return;
            }

            WebSocketReceiveResult result;
            try
            {
                result = await pending.ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or ObjectDisposedException)
            {
                // Receive errors, cancellation and disposal, including an Abort from Reap or
                // Dispose, end the loop quietly; the caller's finally block does the cleanup.
                return;
            }
            pending = null;
            // Every frame resets the stall clock, so a client that keeps sending fragments or
            // empty messages is never closed for stalling.
            lastReceived = Stopwatch.GetTimestamp();

            if (result.MessageType == WebSocketMessageType.Close)
            {
                try
                {
                    // The close reply gets at most one second; any failure is ignored, because the
                    // socket is aborted afterwards anyway.
                    using var closeCts = new CancellationTokenSource(TimeSpan.FromSeconds(1));
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, closeCts.Token).ConfigureAwait(false);
                }
                catch { }
                return;
            }

            // The span covers only the bytes actually received, and the frame timestamp is passed
            // so the assembly timeout can be measured from it.
            var verdict = assembly.Append(buffer.AsSpan(0, result.Count), result.EndOfMessage,
                EffectiveMaxMessageBytes, EffectiveMaxFragmentsPerMessage, lastReceived);
            switch (verdict.Verdict)
            {
                case WebSocketAssemblyVerdict.Continue:
                    // A partial message: keep receiving without touching the empty-message count.
                    continue;
                case WebSocketAssemblyVerdict.MessageTooBig:
                    await CloseForViolationAsync(socket, endpoint, WebSocketCloseStatus.MessageTooBig, "message too big").ConfigureAwait(false);
                    return;
                case WebSocketAssemblyVerdict.TooManyChunks:
                    await CloseForViolationAsync(socket, endpoint, WebSocketCloseStatus.PolicyViolation, "too many fragments").ConfigureAwait(false);
                    return;
            }

            // The assembly state is reset after each completed message, and a trim is counted when
            // its buffer had grown beyond the receive size.
            ResetAssemblyState(assembly);
            anyMessage = true;
            var message = verdict.Message!;
            if (message.Length == 0)
            {
                consecutiveEmpty++;
                if (RegisterEmptyMessageAndShouldLog(out var count))
                    _logger.LogDebug("WS: пустое сообщение от {Endpoint} (всего {Count})", endpoint, count);
                // Closes on the first empty message beyond the limit: with the default 32, the
                // 33rd consecutive empty message closes the connection. Empty messages are never
                // passed to the UdpServer.
                if (consecutiveEmpty > EffectiveMaxConsecutiveEmptyMessages)
                {
                    await CloseForViolationAsync(socket, endpoint, WebSocketCloseStatus.PolicyViolation, "empty messages").ConfigureAwait(false);
                    return;
                }
                continue;
            }
            consecutiveEmpty = 0;
            // Awaited in line, so the next frame is not read until the handler has accepted this
            // message.
            await _udp.RaiseMessageReceivedAsync(message, endpoint).ConfigureAwait(false);
        }
    }

    private static TimeSpan Min(TimeSpan a, TimeSpan b) => a < b ? a : b;

    /// <summary>
    /// Looks the endpoint up in the UdpServer's connection manager and applies the same pre-auth
    /// deadline that started at the upgrade.
    /// </summary>
    private bool IsAccepted(IPEndPoint endpoint, long startedAt)
        => IsAcceptedByPreAuthDeadline(_udp.GetConnectionManager().GetClient(endpoint), startedAt, EffectivePreAuthHandshakeTimeout);

    /// <summary>
    /// Sends a close frame with a status and reason but does not wait for the peer's reply. The
    /// caller returns right away, and its finally block aborts the socket.
    /// </summary>
    private async Task CloseForViolationAsync(WebSocket socket, IPEndPoint endpoint, WebSocketCloseStatus status, string reason)
    {
        if (RegisterViolationCloseAndShouldLog(out var count))
            _logger.LogWarning("WS: соединение {Endpoint} закрыто: {Reason} (всего закрытий {Count})", endpoint, reason, count);
        // Close failures are swallowed, and the one-second limit keeps an unresponsive peer from
        // holding the task.
        try
        {
            using var closeCts = new CancellationTokenSource(TimeSpan.FromSeconds(1));
            await socket.CloseOutputAsync(status, reason, closeCts.Token).ConfigureAwait(false);
        }
        catch { }
    }

    /// <summary>Сброс сборки с возвратом ёмкости буфера к приёмному размеру.</summary>
    internal void ResetAssemblyState(WebSocketMessageAssemblyState assembly)
    {
        if (assembly.Reset(ReceiveBufferSize))
            Interlocked.Increment(ref _assemblyCapacityTrims);
    }

    // ------------------------------------------------------------------
    // Регистрация соединений и отправка
    // ------------------------------------------------------------------

    private sealed class Registration
    {
        /// <summary>
        /// Per-connection state shared by the receive task and the send path; the lock serialises
        /// sends on the socket.
        /// </summary>
        public Registration(WebSocket socket) => Socket = socket;
        public WebSocket Socket { get; }
        public SemaphoreSlim SendLock { get; } = new(1, 1);
        public OutboundQueue Queue { get; set; } = null!;
        /// <summary>
        /// A plain field rather than a property, so it can be updated with Interlocked from
        /// concurrent senders.
        /// </summary>
        public int ConsecutiveFailures;
        public volatile bool Authenticated;
    }

    /// <summary>
    /// Builds the outbound queue, whose sends go through SendCoreAsync and whose control-queue
    /// overflow reaps this exact registration. It then installs the registration, replacing any
    /// earlier one for the same endpoint.
    /// </summary>
    private Registration Register(IPEndPoint endpoint, WebSocket socket, bool isAuthenticated)
    {
        var registration = new Registration(socket) { Authenticated = isAuthenticated };
        registration.Queue = new OutboundQueue(
            bytes => SendCoreAsync(endpoint, registration, bytes),
            _snapshotQueueCapacity,
            _controlQueueCapacity,
            () =>
            {
                _logger.LogWarning("WS: очередь управляющих сообщений {Endpoint} переполнена — соединение снято", endpoint);
                Reap(endpoint, registration);
            });
        // An earlier registration for the same endpoint has its queue completed before the new one
        // takes its place.
        if (_registrations.TryRemove(endpoint, out var previous))
            previous.Queue.Complete();
        _registrations[endpoint] = registration;
        return registration;
    }

    internal void RegisterEndpointForTest(IPEndPoint endpoint, WebSocket socket, bool isAuthenticated = false)
        => Register(endpoint, socket, isAuthenticated);

    internal (bool Admit, int Status) TryAdmitForTest(IPAddress ip) => _limiter.TryAcquire(ip);

    internal void ReleaseForTest(IPAddress ip) => _limiter.Release(ip);

    internal void SetNextConnectionIdForTest(long index) => _allocator.SetNextForTest(index);

    internal bool IsRegistered(IPEndPoint endpoint) => _registrations.ContainsKey(endpoint);

    /// <summary>
    /// Removes whatever registration is current for the endpoint and completes its queue, without
    /// touching the socket.
    /// </summary>
    private void Unregister(IPEndPoint endpoint)
    {
        if (_registrations.TryRemove(endpoint, out var registration))
            registration.Queue.Complete();
    }

    /// <summary>Снимает соединение и обрывает его сокет; disconnect поднимает задача соединения.</summary>
    private void Reap(IPEndPoint endpoint, Registration registration)
    {
        // Removes the entry only if it still maps to this registration, so a late failure from an
        // old connection cannot remove a newer one on the same endpoint.
        if (!_registrations.TryRemove(new KeyValuePair<IPEndPoint, Registration>(endpoint, registration)))
            return;
        registration.Queue.Complete();
        // The abort fails the receive loop's pending receive, which lets the connection task run
        // its cleanup and raise the disconnect.
        try { registration.Socket.Abort(); } catch { }
    }

    /// <summary>Ставит сообщение в очередь соединения; false — соединения нет или очередь отказала.</summary>
    public bool EnqueueOutbound(byte[] data, IPEndPoint endpoint, OutboundKind kind)
        => data.Length <= EffectiveMaxMessageBytes // больше предела сообщения канал не несёт
            && _registrations.TryGetValue(endpoint, out var registration) && registration.Queue.TryEnqueue(data, kind);

    /// <summary>Прямая отправка одного сообщения с ограничением по времени.</summary>
    public Task SendToWebSocketAsync(byte[] data, IPEndPoint endpoint)
        => _registrations.TryGetValue(endpoint, out var registration)
            ? SendCoreAsync(endpoint, registration, data)
            : Task.CompletedTask;

    /// <summary>
    /// Used both by the queue and for direct sends. A send that cannot get the lock within the send
    /// timeout, or whose SendAsync fails or times out, counts as one failure; a successful send
    /// clears the failure streak.
    /// </summary>
    private async Task SendCoreAsync(IPEndPoint endpoint, Registration registration, byte[] data)
    {
        if (registration.Socket.State != WebSocketState.Open)
        {
            // A socket that is already closed or closing is reaped at once rather than counted as
            // a failure.
            Reap(endpoint, registration);
            return;
        }
        if (!await registration.SendLock.WaitAsync(_sendTimeout).ConfigureAwait(false))
        {
            RegisterSendFailure(endpoint, registration);
            return;
        }
        var sent = false;
        try
        {
            // The same timeout bounds the lock wait and the send separately, so one call can take
            // up to twice the send timeout.
            using var timeout = new CancellationTokenSource(_sendTimeout);
            await registration.Socket.SendAsync(new ArraySegment<byte>(data), WebSocketMessageType.Binary, true, timeout.Token)
                .ConfigureAwait(false);
            sent = true;
        }
        catch (Exception ex) when (ex is OperationCanceledException or WebSocketException or ObjectDisposedException or InvalidOperationException)
        {
        }
        finally
        {
            // Released in finally, so a failed send does not block later sends on this connection.
            registration.SendLock.Release();
        }
        if (sent)
            Interlocked.Exchange(ref registration.ConsecutiveFailures, 0);
        else
            RegisterSendFailure(endpoint, registration);
    }

    /// <summary>
    /// Reaps once the failure streak reaches _reapAfter (for example, on the third consecutive
    /// failure with the default 3) or as soon as the socket is no longer open.
    /// </summary>
    private void RegisterSendFailure(IPEndPoint endpoint, Registration registration)
    {
        var failures = Interlocked.Increment(ref registration.ConsecutiveFailures);
        if (failures >= _reapAfter || registration.Socket.State != WebSocketState.Open)
        {
            _logger.LogWarning("WS: отправка {Endpoint} не удаётся ({Failures} подряд) — соединение снято", endpoint, failures);
            Reap(endpoint, registration);
        }
    }

    /// <summary>
    /// Runs once. It cancels the shared token and closes the listener to stop the accept loop, then
    /// reaps every registered connection, so each connection task fails its receive and runs its
    /// own cleanup, disconnect included.
    /// </summary>
    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        _cts.Cancel();
        try { _listener?.Close(); } catch { }
        // Iterates over a snapshot, and TryRemove ensures each registration is completed and
        // aborted only once, even if another thread reaps it at the same moment.
        foreach (var (endpoint, registration) in _registrations.ToArray())
        {
            if (_registrations.TryRemove(endpoint, out _))
            {
                registration.Queue.Complete();
                try { registration.Socket.Abort(); } catch { }
            }
        }
        // Waits at most two seconds for the accept loop; a fault in the loop is swallowed so that
        // Dispose does not throw.
        try { _acceptLoop?.Wait(TimeSpan.FromSeconds(2)); } catch (AggregateException) { }
    }
}
