using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Google.Protobuf;
using Microsoft.Extensions.Logging;
using ALRALOR.Shared.Network;
using ALRALOR.Shared.Proto;

namespace ALRALOR.Server.Network;

/// <summary>
/// Транспорт сервера: UDP-сокет и подключённый к нему <see cref="WebSocketRelay"/>. Входящие
/// датаграммы и целые WS-сообщения уходят в <see cref="MessageReceived"/>; исходящие
/// получают управляющий контекст и идут в сокет клиента (UDP или очередь WS-соединения).
/// </summary>
public sealed class UdpServer : IDisposable
{
    private readonly ILogger<UdpServer> _logger;
    private readonly IPAddress _listenAddress;
    private readonly int _port;
    private readonly ConnectionManager _connectionManager;
    private readonly CancellationTokenSource _cts = new();
    private Socket? _socket;
    private Task? _receiveLoop;
    private WebSocketRelay? _relay;
    private int _disposed;

    /// <summary>Целое входящее сообщение клиента.</summary>
    public event Func<byte[], IPEndPoint, Task>? MessageReceived;

    /// <summary>Клиент ушёл (закрытие WS-соединения или явный disconnect).</summary>
    public event Action<IPEndPoint>? ClientDisconnected;

    /// <summary>Управляющий контекст соединения для конверта исходящих сообщений.</summary>
    public Func<IPEndPoint, ControlContextProto?>? ControlContextProvider { get; set; }

    /// <summary>Видит каждое исходящее сообщение в том виде, в каком оно уходит клиенту.</summary>
    internal Action<byte[], IPEndPoint>? OutboundTap { get; set; }

    /// <summary>То же, что <see cref="OutboundTap"/>, с полосой отправки.</summary>
    internal Action<byte[], IPEndPoint, OutboundKind>? OutboundKindTap { get; set; }

    /// <summary>Фактический UDP-порт после <see cref="Start"/> (до старта — заданный).</summary>
    public int Port => (_socket?.LocalEndPoint as IPEndPoint)?.Port ?? _port;

    public UdpServer(int port, ILogger<UdpServer> logger, IPAddress? listenAddress = null)
    {
        _port = port;
        _logger = logger;
        _listenAddress = listenAddress ?? IPAddress.Any;
        _connectionManager = new ConnectionManager(logger);
    }

    /// <summary>Реестр соединений этого транспорта.</summary>
    public ConnectionManager GetConnectionManager() => _connectionManager;

    /// <summary>Связывает UDP-сокет и запускает приём; false — адрес занят.</summary>
    public bool Start()
    {
        if (_socket != null) return true;
        var socket = new Socket(_listenAddress.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
        try
        {
            socket.Bind(new IPEndPoint(_listenAddress, _port));
        }
        catch (SocketException ex) when (ex.SocketErrorCode == SocketError.AddressAlreadyInUse)
        {
            socket.Dispose();
            return false;
        }
        _socket = socket;
        _receiveLoop = Task.Run(ReceiveLoopAsync);
        _logger.LogInformation("UDP: приём на {Endpoint}", socket.LocalEndPoint);
        return true;
    }

    public void AttachWebSocketRelay(WebSocketRelay relay) => _relay = relay;

    /// <summary>Сообщение «продвигает» управляющий контекст и несёт его полностью.</summary>
    public static bool IsAdvancing(ServerMessageProto message)
        => message.ConnectionAccepted != null
           || message.FleetSwitchResult != null
           || message.SectorMigration != null
           || message.FleetInsuranceResult is { Success: true, ControlChanged: true };

    /// <summary>
    /// Отправка клиенту. При <paramref name="reliable"/> сообщение получает контекст соединения:
    /// продвигающее — полный, остальные — тройку (сессия, версия, борт); без него байты идут как есть.
    /// Предел надёжного канала действует на полосы управления и снимков сессии.
    /// </summary>
    public Task SendAsync(byte[] data, IPEndPoint endpoint, OutboundKind kind = OutboundKind.Control, bool reliable = true)
    {
        ArgumentNullException.ThrowIfNull(data);
        if (endpoint == null || Volatile.Read(ref _disposed) != 0) return Task.CompletedTask;
        var bytes = reliable ? AttachContext(data, endpoint) : data;
        // Надёжное сообщение вместе с конвертом контекста не выходит за предел канала.
        if (kind is OutboundKind.Control or OutboundKind.SessionSnapshot && bytes.Length > ALRALOR.Shared.Network.F2ShipDescriptorWire.MaxReliableMessageBytes)
        {
            _logger.LogWarning("Сообщение надёжного канала {Type} {Size} Б с конвертом больше предела — не отправлено {Endpoint}",
                MessageType(bytes), bytes.Length, endpoint);
            return Task.CompletedTask;
        }
        Tap(bytes, endpoint, kind);
        Deliver(bytes, endpoint, kind);
        return Task.CompletedTask;
    }

    /// <summary>Уже собранное управляющее сообщение (с контекстом); false — очередь клиента его не приняла.</summary>
    public bool TrySendPreparedControl(byte[] data, IPEndPoint endpoint)
    {
        ArgumentNullException.ThrowIfNull(data);
        if (endpoint == null || Volatile.Read(ref _disposed) != 0) return false;
        // Отводы видят только то, что очередь клиента приняла.
        if (!Deliver(data, endpoint, OutboundKind.Control)) return false;
        Tap(data, endpoint, OutboundKind.Control);
        return true;
    }

    private void Tap(byte[] bytes, IPEndPoint endpoint, OutboundKind kind)
    {
        OutboundTap?.Invoke(bytes, endpoint);
        OutboundKindTap?.Invoke(bytes, endpoint, kind);
    }

    private static string MessageType(byte[] bytes)
    {
        try { return ServerMessageProto.Parser.ParseFrom(bytes).MessageCase.ToString(); }
        catch (InvalidProtocolBufferException) { return "?"; }
    }

    /// <summary>Ставит disconnect клиента в общую очередь обработки (через <see cref="ClientDisconnected"/>).</summary>
    public void EnqueueDisconnect(IPEndPoint endpoint)
    {
        if (endpoint == null) return;
        try
        {
            ClientDisconnected?.Invoke(endpoint);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка обработчика disconnect для {Endpoint}", endpoint);
        }
    }

    /// <summary>Входящее целое сообщение (UDP или WS) — подписчикам <see cref="MessageReceived"/>.</summary>
    internal async Task RaiseMessageReceivedAsync(byte[] data, IPEndPoint endpoint)
    {
        var handlers = MessageReceived;
        if (handlers == null) return;
        foreach (Func<byte[], IPEndPoint, Task> handler in handlers.GetInvocationList())
        {
            try
            {
                await handler(data, endpoint).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Ошибка обработки входящего сообщения от {Endpoint}", endpoint);
            }
        }
    }

    private byte[] AttachContext(byte[] data, IPEndPoint endpoint)
    {
        var provider = ControlContextProvider;
        if (provider == null) return data;
        ServerMessageProto message;
        try
        {
            message = ServerMessageProto.Parser.ParseFrom(data);
        }
        catch (InvalidProtocolBufferException)
        {
            return data;
        }
        var context = provider(endpoint);
        if (message.ContextConfig != null)
        {
            // Конфиг контекста несёт полный контекст без F2-привязки; свой контекст сохраняется.
            if (message.ControlContext != null || context == null) return data;
            var full = context.Clone();
            full.F2 = null;
            message.ControlContext = full;
        }
        else if (IsAdvancing(message))
            message.ControlContext = context?.Clone() ?? message.ControlContext;
        else
            message.ControlContext = ControlContextWire.Ordinary(context);
        return message.ToByteArray();
    }

    private bool Deliver(byte[] bytes, IPEndPoint endpoint, OutboundKind kind)
    {
        var relay = _relay;
        if (relay != null && (relay.IsRegistered(endpoint) || WebSocketRelay.IsVirtualEndpoint(endpoint)))
            return relay.EnqueueOutbound(bytes, endpoint, kind);
        // Before Start (or without it) datagrams still leave through a send-only socket that the
        // OS binds to an ephemeral port on first use.
        var socket = _socket ?? SendOnlySocket(endpoint.AddressFamily);
        if (socket == null) return true;
        try
        {
            socket.SendTo(bytes, SocketFlags.None, endpoint);
        }
        catch (SocketException ex)
        {
            _logger.LogDebug(ex, "UDP: отправка {Endpoint} не удалась", endpoint);
        }
        catch (ObjectDisposedException)
        {
        }
        return true;
    }

    private Socket? _sendOnly;

    private Socket? SendOnlySocket(AddressFamily family)
    {
        var existing = Volatile.Read(ref _sendOnly);
        if (existing != null && existing.AddressFamily == family) return existing;
        try
        {
            var created = new Socket(family, SocketType.Dgram, ProtocolType.Udp);
            var previous = Interlocked.CompareExchange(ref _sendOnly, created, existing);
            if (previous != existing)
            {
                created.Dispose();
                return previous;
            }
            existing?.Dispose();
            return created;
        }
        catch (SocketException)
        {
            return null;
        }
    }

    private async Task ReceiveLoopAsync()
    {
        var buffer = new byte[65536];
        var any = new IPEndPoint(_listenAddress.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0);
        while (!_cts.IsCancellationRequested && _socket is { } socket)
        {
            SocketReceiveFromResult result;
            try
            {
                result = await socket.ReceiveFromAsync(buffer, SocketFlags.None, any, _cts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }
            catch (SocketException ex)
            {
                // ICMP «порт недоступен» от ушедшего клиента — не повод останавливать приём.
                _logger.LogDebug(ex, "UDP: ошибка приёма");
                continue;
            }
            var data = buffer.AsSpan(0, result.ReceivedBytes).ToArray();
            await RaiseMessageReceivedAsync(data, (IPEndPoint)result.RemoteEndPoint).ConfigureAwait(false);
        }
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        _cts.Cancel();
        _socket?.Dispose();
        Interlocked.Exchange(ref _sendOnly, null)?.Dispose();
        try { _receiveLoop?.Wait(TimeSpan.FromSeconds(2)); } catch (AggregateException) { }
        _cts.Dispose();
    }
}
