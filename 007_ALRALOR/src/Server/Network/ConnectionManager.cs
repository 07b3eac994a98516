/*
 * Keeps the server's connections in two concurrent maps, one by endpoint and one by ClientId, that
 * always hold the same entries. UpdateClient creates a connection on an endpoint's first packet,
 * giving it the next id from an interlocked counter, and refreshes its last-seen time on every
 * call. RemoveConnection and the timeout sweep in RemoveStaleConnections take entries out of both
 * maps. The endpoint map decides which caller wins a removal.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using Microsoft.Extensions.Logging;

namespace ALRALOR.Shared.Network;

/// <summary>
/// Реестр соединений сервера: endpoint → <see cref="ClientConnection"/> с выдачей ClientId
/// (с 1, без повторов). Принятые соединения живут 60 с без пакетов, непринятые — переданный timeout.
/// </summary>
public sealed class ConnectionManager
{
    /// <summary>Срок жизни принятого соединения без входящих пакетов.</summary>
    public static readonly TimeSpan AcceptedGrace = TimeSpan.FromSeconds(60);

    private readonly ILogger _logger;
    /// <summary>
    /// The injected clock feeds both the new connections and the stale sweep, so a test clock
    /// controls all age checks.
    /// </summary>
    private readonly Func<DateTime> _utcNow;
    private readonly ConcurrentDictionary<IPEndPoint, ClientConnection> _byEndpoint = new();
    /// <summary>
    /// UpdateClient writes this map before the endpoint map, so a connection found by endpoint can
    /// already be found by id.
    /// </summary>
    private readonly ConcurrentDictionary<uint, ClientConnection> _byId = new();
    /// <summary>
    /// The lock only serializes creation; lookups and removals run without it.
    /// </summary>
    private readonly object _createGate = new();
    /// <summary>
    /// The counter is incremented before use, so the first ClientId handed out is 1.
    /// </summary>
    private int _nextClientId;

    /// <param name="networkStats">Сборщик сетевой статистики; не используется.</param>
    public ConnectionManager(ILogger logger, Func<DateTime>? utcNow = null, object? networkStats = null)
    {
        _logger = logger;
        _utcNow = utcNow ?? (static () => DateTime.UtcNow);
    }

    public ClientConnection? GetClient(IPEndPoint endpoint)
        => endpoint != null && _byEndpoint.TryGetValue(endpoint, out var connection) ? connection : null;

    public ClientConnection? GetClient(uint clientId)
        => _byId.TryGetValue(clientId, out var connection) ? connection : null;

    /// <summary>Снимок всех соединений (по возрастанию ClientId).</summary>
    public IReadOnlyList<ClientConnection> GetAllConnections()
        => _byId.Values.OrderBy(connection => connection.ClientId).ToArray();

    public int Count => _byId.Count;

    /// <summary>Соединение endpoint'а (новое при первом пакете); отмечает его активность.</summary>
    public ClientConnection UpdateClient(IPEndPoint endpoint)
    {
        ArgumentNullException.ThrowIfNull(endpoint);
        // Known endpoints take this path without the lock.
        if (!_byEndpoint.TryGetValue(endpoint, out var connection))
        {
            lock (_createGate)
            {
                // The check is repeated inside the lock so that two first packets from one
                // endpoint do not create two connections and use up two ids.
                if (!_byEndpoint.TryGetValue(endpoint, out connection))
                {
                    var id = unchecked((uint)Interlocked.Increment(ref _nextClientId));
                    connection = new ClientConnection(id, endpoint, _utcNow);
                    _byId[id] = connection;
                    _byEndpoint[endpoint] = connection;
                    _logger.LogDebug("Новое соединение {Endpoint}: ClientId={ClientId}", endpoint, id);
                }
            }
        }
        // Both new and existing connections are refreshed here, and RemoveStaleConnections
        // measures age from this time.
        connection.UpdateLastSeen();
        return connection;
    }

    /// <summary>Снимает соединение endpoint'а; повторный вызов — null.</summary>
    public ClientConnection? RemoveConnection(IPEndPoint endpoint)
    {
        // Only the caller whose TryRemove succeeds gets the connection back; any concurrent or
        // later caller gets null.
        if (endpoint == null || !_byEndpoint.TryRemove(endpoint, out var connection)) return null;
        _byId.TryRemove(connection.ClientId, out _);
        return connection;
    }

    /// <summary>Снимает устаревшие соединения и возвращает их.</summary>
    public IReadOnlyList<ClientConnection> RemoveStaleConnections(TimeSpan timeout)
    {
        var now = _utcNow();
        var removed = new List<ClientConnection>();
        // The sweep enumerates the concurrent map while entries are removed from it, which
        // ConcurrentDictionary allows.
        foreach (var connection in _byId.Values)
        {
            var limit = connection.IsAccepted ? AcceptedGrace : timeout;
            // Age equal to the limit is kept. With a 10 s timeout, an unaccepted connection last
            // seen 12 s ago is removed, while an accepted one last seen 45 s ago stays because its
            // limit is 60 s.
            if (now - connection.LastSeenUtc <= limit) continue;
            // A null result means another thread removed the connection first, so it is not
            // reported twice.
            if (RemoveConnection(connection.Endpoint) is { } gone)
            {
                removed.Add(gone);
                _logger.LogInformation("Соединение {Endpoint} (ClientId={ClientId}) снято по таймауту",
                    gone.Endpoint, gone.ClientId);
            }
        }
        return removed;
    }
}
