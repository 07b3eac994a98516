/*
 * Drives the server at a fixed simulation step on a background task and sends snapshots every few
 * ticks. Each step runs in a set order: inbound messages and contract dispatch, then the world or
 * manager step, then the clock commit. After that come the session ticks, cleanup and the F2
 * flushes. On every _ticksPerSend-th committed tick, each client with an entity gets a world
 * snapshot packed against its own history, followed by its session emissions. Acks, disconnects
 * and control context changes arrive through MessageProcessor events and edit the per-client
 * histories and sectors. Stale connections are swept at most once a second.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Google.Protobuf;
using Microsoft.Extensions.Logging;
using ALRALOR.Shared;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.Network;

namespace ALRALOR.Server.Network;

/// <summary>
/// Цикл сервера: фиксированный шаг симуляции (входящая очередь → системы мира → тики сессий
/// в производственном порядке) и рассылка снимков мира и сессий с частотой отправки.
/// </summary>
public sealed class NetworkGameLoop
{
    /// <summary>Срок, после которого непринятое соединение без пакетов снимается.</summary>
    private static readonly TimeSpan UnacceptedConnectionTimeout = TimeSpan.FromSeconds(10);

    private readonly ILogger<NetworkGameLoop> _logger;
    private readonly GameWorld _world;
    private readonly UdpServer _server;
    private readonly ConnectionManager _connectionManager;
    private readonly MessageProcessor _processor;
    private readonly GameWorldManager? _manager;
    private readonly TimeSpan _physicsStep;
    private readonly int _ticksPerSend;
    private readonly IVisibleSnapshotSource _visible = new CurrentVisibleSnapshotSource();
    /// <summary>
    /// Per-client snapshot history keyed by client id. It is created on the first snapshot and
    /// dropped by ResetClientView.
    /// </summary>
    private readonly Dictionary<uint, ClientStateHistory> _clientHistories = new();
    /// <summary>
    /// Sector each client last got a snapshot for. A change of sector resets that client's view.
    /// </summary>
    private readonly Dictionary<uint, int> _clientSectors = new();
    private CancellationTokenSource? _cts;
    private Task? _loop;
    /// <summary>
    /// Volatile because SetPhysicsPaused may be called from other threads while the loop task reads
    /// the flag.
    /// </summary>
    private volatile bool _paused;
    /// <summary>
    /// Accessed through Interlocked so a watchdog on another thread reads a whole 64-bit value.
    /// </summary>
    private long _lastTickTimestamp = Stopwatch.GetTimestamp();
    /// <summary>
    /// Starts at zero, so the elapsed-time check passes and the first sweep runs on the first loop
    /// iteration.
    /// </summary>
    private long _lastStaleSweep;

    /// <summary>Получает каждый отправленный снимок мира (байты и адресат).</summary>
    internal Func<byte[], IPEndPoint, Task>? SnapshotSendHookForTest { get; set; }

    /// <summary>Причина остановки симуляции; null — симуляция идёт.</summary>
    public string? SimulationStopReason { get; private set; }

    /// <summary>Stopwatch-метка последнего исполненного тика (для watchdog'а).</summary>
    public long LastTickTimestamp => Interlocked.Read(ref _lastTickTimestamp);

    public NetworkGameLoop(
        ILogger<NetworkGameLoop> logger,
        GameWorld world,
        UdpServer server,
        ConnectionManager connectionManager,
        MessageProcessor processor,
        float sendRate = 30f,
        float physicsRate = 30f,
        GameWorldManager? manager = null)
    {
        _logger = logger;
        // With a manager present, its start world replaces the world passed in.
        _world = manager?.StartWorld ?? world;
        _server = server;
        _connectionManager = connectionManager;
        _processor = processor;
        _manager = manager;
        var physicsHz = physicsRate > 0 ? physicsRate : 30f;
        // Non-positive rates fall back to 30 Hz, and the send rate is capped at the physics rate.
        // Example: physics 30 and send 20 give 30/20 = 1.5, which rounds to 2 ticks per send. A
        // send rate of 60 is capped to 30, giving 1.
        var sendHz = sendRate > 0 ? Math.Min(sendRate, physicsHz) : physicsHz;
        _physicsStep = TimeSpan.FromSeconds(1.0 / physicsHz);
        _ticksPerSend = Math.Max(1, (int)Math.Round(physicsHz / sendHz));
        _processor.OnClientAck += HandleClientAck;
        _processor.OnClientDisconnect += HandleClientDisconnect;
        _processor.ControlContextChanged += ResetClientView;
        // The ??= keeps any tick provider that is already set.
        _processor.CurrentTickProvider ??= GetCurrentTick;
    }

    private SimulationClock Clock => _manager?.Clock ?? _world.Clock;

    public ulong GetCurrentTick() => Clock.Tick;

    public void SetPhysicsPaused(bool paused) => _paused = paused;

    public void Start()
    {
        // A second Start while a loop exists is ignored.
        if (_loop != null) return;
        _cts = new CancellationTokenSource();
        var token = _cts.Token;
        _loop = Task.Run(() => RunAsync(token));
        _logger.LogInformation("Цикл сервера запущен: шаг {Step} мс, снимки каждые {Ticks} тик(а)",
            _physicsStep.TotalMilliseconds, _ticksPerSend);
    }

    public void Stop()
    {
        var cts = _cts;
        if (cts == null) return;
        cts.Cancel();
        // Waits up to five seconds for the loop to finish. Even if it does not, the references are
        // cleared and the token source is disposed.
        try { _loop?.Wait(TimeSpan.FromSeconds(5)); } catch (AggregateException) { }
        _loop = null;
        _cts = null;
        cts.Dispose();
    }

    private async Task RunAsync(CancellationToken token)
    {
        var clock = Stopwatch.StartNew();
        var next = TimeSpan.Zero;
        while (!token.IsCancellationRequested)
        {
            // next is the stopwatch time of the following step. Advancing it by exactly one step
            // keeps steps on a fixed grid instead of drifting with how long each step takes.
            var ahead = next - clock.Elapsed;
            if (ahead > TimeSpan.Zero)
            {
                try { await Task.Delay(ahead, token).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
            }
            // A long stall skips missed steps instead of running them back to back.
            if (clock.Elapsed - next > TimeSpan.FromSeconds(1)) next = clock.Elapsed;
            next += _physicsStep;
            try
            {
                // Snapshots are sent only when a step actually ran and the committed tick is a
                // multiple of _ticksPerSend. The sweep runs on every iteration, even while paused.
                if (await ExecutePhysicsStepAsync().ConfigureAwait(false) && GetCurrentTick() % (ulong)_ticksPerSend == 0)
                {
                    await FlushFilteredSnapshotsAsync().ConfigureAwait(false);
                    await EmitPlayerSessionSnapshotsAsync(NowMs()).ConfigureAwait(false);
                }
                SweepStaleConnections();
            }
            catch (Exception ex)
            {
                // Any exception from the step, the sends or the sweep is logged with the tick, and
                // the loop continues with the next step.
                _logger.LogError(ex, "Ошибка тика {Tick}", GetCurrentTick());
            }
        }
    }

    private static long NowMs() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>
    /// Один шаг симуляции. False — шаг не исполнен (пауза или исчерпан диапазон часов); тогда
    /// ни очередь, ни мир не тронуты.
    /// </summary>
    public async Task<bool> ExecutePhysicsStepAsync()
    {
        // Once SimulationStopReason is set, every later call returns false, because this class
        // never clears it.
        if (_paused || SimulationStopReason != null) return false;
        SimulationStepContext step;
        try
        {
            // Preparing and validating come first, so a clock range failure returns before the
            // inbound queue or the world is touched.
            step = Clock.PrepareNextStep();
            if (_manager != null) _manager.ValidateStep(step);
            else _world.ValidateStep(step);
        }
        catch (ClockRangeExhaustedException)
        {
            StopForClockRange();
            return false;
        }

        // Inbound messages and contract requests are handled before the world step, so inputs
        // processed here take effect in this tick.
        await _processor.UpdateAsync().ConfigureAwait(false);
        var now = NowMs();
        _processor.DispatchContractRequests(now);
        _processor.TickContractLifecycle(now);
        if (_manager != null) _manager.Execute(step);
        else _world.Execute(step);
        // The clock is committed only after Execute returns. The session ticks below receive the
        // new tick through SetF2TransitionTick.
        Clock.Commit(step);
        var tick = step.Tick;
        _processor.SetF2TransitionTick(tick);
        _processor.TickGateReadiness(now);
        _processor.TickSectorMigration(now);
        _processor.TickDocking(now);
        _processor.TickFleetSwitches(now);
        _processor.TickF2Lifecycle(now);
        _processor.TickShipServices(now);
        _processor.TickFleetInsurance(now);
        if (_manager != null) _manager.Cleanup();
        else _world.Cleanup();
        await _processor.FlushF2Transitions().ConfigureAwait(false);
        await _processor.SendDynamicFieldCheckpoints(tick).ConfigureAwait(false);
        // The watchdog stamp moves only after a full step, so a paused or stopped loop leaves it
        // ageing.
        Interlocked.Exchange(ref _lastTickTimestamp, Stopwatch.GetTimestamp());
        return true;
    }

    private void StopForClockRange()
    {
        // Runs once; later calls return early.
        if (SimulationStopReason != null) return;
        SimulationStopReason = "ClockRangeExhausted";
        _logger.LogCritical("Диапазон часов симуляции исчерпан на тике {Tick}: симуляция остановлена", GetCurrentTick());
        foreach (var connection in _connectionManager.GetAllConnections())
        {
            // Each client with a resolvable entity gets a ClockRangeExhausted error before
            // gameplay is stopped.
            if (EntityOf(connection) is { } entity)
                _processor.SendClientError(entity, 0, "ClockRangeExhausted", "Simulation clock range is exhausted.");
        }
        _processor.StopGameplayForClockRange();
    }

    /// <summary>Продвигает часы на один шаг без входящей очереди и тиков сессий.</summary>
    internal void AdvanceTickForTest()
    {
        if (_manager != null) _manager.Execute();
        else _world.Execute();
    }

    private GameEntity? EntityOf(ClientConnection connection)
    {
        // Connection entity ids are one-based, so id 1 maps to world index 0. The checked cast
        // throws on an id above int.MaxValue instead of wrapping. An ArgumentException from the
        // lookup means no entity.
        if (!connection.IsAccepted || connection.EntityId is not { } id) return null;
        try
        {
            return _processor.ResolveWorld(connection).GetEntityById(checked((int)id) - 1);
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    // ------------------------------------------------------------------
    // Снимки
    // ------------------------------------------------------------------

    internal Task FlushFilteredSnapshotsForTest() => FlushFilteredSnapshotsAsync();

    internal Task EmitPlayerSessionSnapshotsForTest(double serverNowMs) => EmitPlayerSessionSnapshotsAsync(serverNowMs);

    internal int ClientViewObjectCount(uint clientId)
        => _clientHistories.TryGetValue(clientId, out var history) ? history.SentObjectCount : 0;

    /// <summary>Забывает, что клиент уже видел: следующий снимок строит вид заново.</summary>
    internal void ResetClientView(uint clientId)
    {
        _clientHistories.Remove(clientId);
        _clientSectors.Remove(clientId);
    }

    private async Task FlushFilteredSnapshotsAsync()
    {
        var tick = GetCurrentTick();
        var now = NowMs();
        var connections = _connectionManager.GetAllConnections();
        // Last processed input sequence per entity index, gathered once per flush so the
        // visibility selector can look up any entity. Indices with no accepted connection read as
        // 0.
        var sequences = new Dictionary<int, ulong>();
        foreach (var connection in connections)
            if (connection.IsAccepted && connection.EntityId is { } id)
                sequences[checked((int)id) - 1] = connection.LastProcessedSequence;

        foreach (var connection in connections)
        {
            var entity = EntityOf(connection);
            if (entity == null || !entity.hasTransform2D) continue;
            _processor.SendContextConfigIfRearmed(connection);
            // Снимок без доставленного конфига его контекста клиенту не применить.
            if (connection.ControlContext != null && !_processor.HasQueuedContextConfig(connection)) continue;
            var world = _processor.ResolveWorld(connection);
            var sectorId = world.LocationConfig.Sector?.SectorId ?? connection.SectorId;
            // After a sector change the history is dropped, so the next snapshot is built from
            // scratch for the new sector.
            if (_clientSectors.TryGetValue(connection.ClientId, out var seenSector) && seenSector != sectorId)
                ResetClientView(connection.ClientId);
            _clientSectors[connection.ClientId] = sectorId;
            if (!_clientHistories.TryGetValue(connection.ClientId, out var history))
                _clientHistories[connection.ClientId] = history = new ClientStateHistory();

            SnapshotPackingResult result;
            try
            {
                var visible = _visible.Select(world.Context, entity, tick, world.LocationConfig,
                    index => sequences.TryGetValue(index, out var sequence) ? sequence : 0UL);
                var f2 = F2FlightWire.Build(entity, world, connection, tick, now);
                result = WorldSnapshotPacker.Pack(visible, connection.EntityId!.Value, tick, (ulong)now, sectorId,
                    world.SpeedOfLight, connection.ControlContext, history, f2, connection);
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
            {
                // These two exception types skip only this client for this send. Any other
                // exception ends the whole flush and is logged by RunAsync.
                _logger.LogWarning(ex, "Снимок клиента {ClientId} не собран", connection.ClientId);
                continue;
            }
            if (!result.Success)
            {
                _logger.LogDebug("Снимок клиента {ClientId} не собран: {Reason}", connection.ClientId, result.Failure);
                continue;
            }
            // A test hook takes the snapshot instead of the network.
            if (SnapshotSendHookForTest is { } hook)
                await hook(result.Data!, connection.Endpoint).ConfigureAwait(false);
            else
                await _server.SendAsync(result.Data!, connection.Endpoint, OutboundKind.Snapshot, reliable: false).ConfigureAwait(false);
            // The companion, if present, follows the unreliable snapshot on the default reliable
            // control path.
            if (result.Companion != null)
                await _server.SendAsync(result.Companion.ToByteArray(), connection.Endpoint).ConfigureAwait(false);
        }
    }

    private async Task EmitPlayerSessionSnapshotsAsync(double serverNowMs)
    {
        foreach (var connection in _connectionManager.GetAllConnections())
        {
            var entity = EntityOf(connection);
            if (entity == null) continue;
            var systems = _processor.ResolveSystems(connection);
            // Session emissions skip connections without a resolvable entity but, unlike world
            // snapshots, do not require a transform.
            systems.Cadence.EmitForPlayer(entity, serverNowMs);
            await systems.ProximityEmission.DrainForPlayer(entity, serverNowMs).ConfigureAwait(false);
        }
    }

    // ------------------------------------------------------------------
    // Подтверждения и отключения
    // ------------------------------------------------------------------

    public void HandleClientAck(uint clientId, ulong tick)
    {
        // Acks for a client without history, because it was never sent a snapshot or was reset,
        // are ignored.
        if (_clientHistories.TryGetValue(clientId, out var history))
            history.HandleAck(tick);
    }

    /// <summary>Отключение клиента: соединение снимается, сущность уничтожается.</summary>
    public void HandleClientDisconnect(IPEndPoint endpoint)
    {
        var connection = _connectionManager.RemoveConnection(endpoint);
        // An unknown endpoint has nothing to clean up.
        if (connection == null) return;
        CleanupConnection(connection);
        _logger.LogInformation("Клиент {ClientId} ({Endpoint}) отключён", connection.ClientId, endpoint);
    }

    /// <summary>
    /// Общий путь снятия соединения: поза personal-корабля сохраняется, F2-поколение снимается,
    /// сущность уничтожается, состояние сессии соединения забывается.
    /// </summary>
    internal void CleanupConnection(ClientConnection connection)
    {
        if (connection.EntityId is { } id)
        {
            GameWorld? world = null;
            // If the world cannot be resolved, entity teardown is skipped, but the session state
            // below is still forgotten.
            try { world = _processor.ResolveWorld(connection); }
            catch (ArgumentException) { }
            var entity = world?.GetEntityById(checked((int)id) - 1);
            if (world != null && entity != null)
            {
                // The pose is saved and docking, cadence and F2 generation are released before
                // Destroy, while the entity is still readable.
                _processor.PersistShipPoseBeforeDestroy(connection, entity);
                var systems = _processor.ResolveSystems(connection);
                systems.Docking.OnClientDisconnected(connection.ClientId);
                systems.Cadence.OnEntityRemoved(entity.creationIndex);
                _processor.ReleaseF2Generation(connection, world, entity);
                entity.Destroy();
            }
        }
        // Runs whether or not an entity was found.
        _processor.OnConnectionCleanup(connection.ClientId);
        ResetClientView(connection.ClientId);
    }

    private void SweepStaleConnections()
    {
        var now = Stopwatch.GetTimestamp();
        // Throttled to once per second of stopwatch time. Each connection that the manager returns
        // for the ten-second timeout is torn down through CleanupConnection.
        if (Stopwatch.GetElapsedTime(_lastStaleSweep, now) < TimeSpan.FromSeconds(1)) return;
        _lastStaleSweep = now;
        foreach (var connection in _connectionManager.RemoveStaleConnections(UnacceptedConnectionTimeout))
            CleanupConnection(connection);
    }
}
