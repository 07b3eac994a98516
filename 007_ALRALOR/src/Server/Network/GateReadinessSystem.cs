/*
 * Keeps a per-ship, per-jump-point warm-up entry that IsReady consults before a gate may be
 * passed. Each Tick visits every accepted connection and every jump point of its sector. Entering
 * the warm-up zone creates a Warming entry and dispatches a destination-sector preview through the
 * injected callback. Staying long enough makes the entry Ready, provided TryAcknowledgePreview has
 * recorded an ack when the connection requires one. Leaving the widened zone, or a closed route,
 * removes the entry. Entries live in the entity's gateReadiness component, and the player-session
 * dirty flag is raised when an entry is created, turns Ready or is removed.
 */
using System;
using System.Collections.Generic;
using Google.Protobuf;
using Microsoft.Extensions.Logging;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.ECS.Serialization;
using ALRALOR.Shared.Math;
using ALRALOR.Shared.Network;
using ALRALOR.Shared.Proto;

namespace ALRALOR.Server.Network;

/// <summary>Автомат readiness Ворот: пока корабль в зоне Ворот, ему отправляется превью-снимок
/// сектора назначения; по истечении прогрева Ворота становятся готовыми, при отлёте — остывание.</summary>
internal sealed class GateReadinessSystem
{
    internal const double WarmupDurationMs = 2000d;
    internal const double PersonalWarmupDurationMs = 2400d;
    internal const float CooldownRangeFactor = 1.25f;
    internal const float WarmupSafetyMarginSec = 3f;
    /// <summary>
    /// Exceeding this budget only logs a warning in DispatchPreview; the oversized preview is still
    /// sent.
    /// </summary>
    internal const int PreviewSizeBudgetBytes = 2048;

    public GateReadinessSystem(
        ILogger logger,
        GameWorldManager manager,
        ConnectionManager connectionManager,
        bool gatesAllOpen,
        WorldSnapshotInitialSyncGate sectorConfigGate,
        Action<uint, byte[]> dispatchPreview,
        double warmupDurationMs,
        Func<uint, ControlContextProto?>? previewContextProvider = null)
    {
        // The negated comparison also rejects NaN, since NaN > 0 is false; zero and negative
        // values fail it too, and positive infinity is caught separately.
        if (!(warmupDurationMs > 0) || double.IsInfinity(warmupDurationMs))
            throw new ArgumentOutOfRangeException(nameof(warmupDurationMs), warmupDurationMs,
                "Срок прогрева Ворот обязан быть конечным положительным числом миллисекунд.");
        _logger = logger;
        _manager = manager;
        _connectionManager = connectionManager;
        _gatesAllOpen = gatesAllOpen;
        _sectorConfigGate = sectorConfigGate;
        _dispatchPreview = dispatchPreview;
        _previewContextProvider = previewContextProvider;
        _warmupDurationMs = warmupDurationMs;
    }

    private readonly ILogger _logger;
    private readonly GameWorldManager _manager;
    private readonly ConnectionManager _connectionManager;
    private readonly bool _gatesAllOpen;
    private readonly WorldSnapshotInitialSyncGate _sectorConfigGate;
    private readonly Action<uint, byte[]> _dispatchPreview;
    /// <summary>
    /// Optional; when it is null, DispatchPreview passes null to ControlContextWire.Ordinary for
    /// the envelope's control context.
    /// </summary>
    private readonly Func<uint, ControlContextProto?>? _previewContextProvider;
    private readonly double _warmupDurationMs;
    /// <summary>
    /// Jump point entities per sector id, queried from the context on the first lookup in
    /// JumpPointsOf and reused on every later lookup for that id.
    /// </summary>
    private readonly Dictionary<int, GameEntity[]> _jumpPointsBySector = new();

    internal double WarmupDurationMsForTest => _warmupDurationMs;

    /// <summary>Зона Ворот: max(2 × ActivationRange_m, 0,99·C·5 с).</summary>
    internal static float WarmupRange_m(JumpPointComponent jp, GameWorld world)
    {
        // Example: with C = 100 m/s and ActivationRange_m = 100, the travel floor is 0.99·100·5 =
        // 495 m, which beats 2·100 = 200 m. The zone is therefore 495 m, and cooldown starts
        // beyond 1.25·495 = 618.75 m.
        var minTravel = 0.99f * world.SpeedOfLight * 5f;
        return MathF.Max(2f * jp.ActivationRange_m, minTravel);
    }

    public void Tick(double serverNowMs)
    {
        foreach (var connection in _connectionManager.GetAllConnections())
        {
            if (!connection.IsAccepted || !connection.EntityId.HasValue)
                continue;

            // Sector id 0 stands for the start sector. The connection stores the entity's creation
            // index plus one, hence the minus one.
            var sectorId = connection.SectorId != 0 ? connection.SectorId : _manager.StartSectorId;
            var world = _manager.GetWorld(sectorId);
            var entity = world.GetEntityById((int)connection.EntityId.Value - 1);
            // A missing entity, or one without a transform, is skipped for this tick and its
            // entries are left untouched.
            if (entity is not { hasTransform2D: true })
                continue;
            var position = entity.transform2D.Position;

            foreach (var gateEntity in JumpPointsOf(sectorId, world))
            {
                var gate = gateEntity.jumpPoint;
                // A closed route removes any existing entry on every tick, so warm-up progress is
                // lost as soon as the route closes.
                if (!GateRouteGuard.IsRouteOpen(
                        gate, _gatesAllOpen, _manager.Router, sectorId, out var edge))
                {
                    CoolDown(entity, gate.JumpPointId, connection.ClientId);
                    continue;
                }
                var rangeM = WarmupRange_m(gate, world);
                var distance = (position - gate.Position).Magnitude;
                GateReadinessEntry? entry = null;
                if (entity.hasGateReadiness)
                    entity.gateReadiness.ByJumpPointId.TryGetValue(gate.JumpPointId, out entry);

                // With no entry yet, only a ship inside the zone starts warming, and its first
                // preview goes out in the same tick.
                if (entry == null)
                {
                    if (distance > rangeM)
                        continue;
                    // Вход в зону: начинается прогрев.
                    if (!entity.hasGateReadiness)
                        entity.AddGateReadiness(new Dictionary<int, GateReadinessEntry>());
                    // The warm-up clock starts at this tick's server time.
                    entry = new GateReadinessEntry
                    {
                        State = GateReadinessState.Warming,
                        WarmingStartedMs = serverNowMs,
                    };
                    entity.gateReadiness.ByJumpPointId[gate.JumpPointId] = entry;
                    entity.MarkPlayerSessionDirty();
                    _logger.LogDebug(
                        "Gate warmup start: client {ClientId}, сектор {SectorId}, ворота {JumpPointId}",
                        connection.ClientId, sectorId, gate.JumpPointId);
                    DispatchPreview(connection.ClientId, gate.JumpPointId, edge, entry);
                    continue;
                }

                // Гистерезис выхода: остывание только за пределами расширенной зоны.
                if (distance > CooldownRangeFactor * rangeM)
                {
                    CoolDown(entity, gate.JumpPointId, connection.ClientId);
                    continue;
                }

                // Reached only while the ship is within 1.25·rangeM, so warming continues in the
                // band between rangeM and 1.25·rangeM. Example: a 2000 ms warm-up started at 10000
                // ms turns Ready on the first tick at or after 12000 ms. It turns Ready later if a
                // required ack has not arrived by then.
                if (entry.State == GateReadinessState.Warming &&
                    serverNowMs - entry.WarmingStartedMs >= _warmupDurationMs &&
                    (!connection.RequiresGatePreviewAck || entry.PreviewAcknowledged))
                {
                    // Ready is final within this loop: later ticks neither re-check timing nor
                    // redispatch, and the entry leaves only through CoolDown.
                    entry.State = GateReadinessState.Ready;
                    entity.MarkPlayerSessionDirty();
                    _logger.LogDebug(
                        "Gate ready: client {ClientId}, сектор {SectorId}, ворота {JumpPointId}",
                        connection.ClientId, sectorId, gate.JumpPointId);
                    // A second preview is sent on the transition to Ready.
                    DispatchPreview(connection.ClientId, gate.JumpPointId, edge, entry);
                    continue;
                }

                // Превью ещё не отправлено — повторяем.
                if (entry.State == GateReadinessState.Warming && !entry.PreviewDispatched)
                    DispatchPreview(connection.ClientId, gate.JumpPointId, edge, entry);
            }
        }
    }

    /// <summary>Проход разрешён только у готовых Ворот.</summary>
    public bool IsReady(GameEntity playerEntity, int jumpPointId)
    {
        // A missing component or a missing entry both count as not ready.
        return playerEntity.hasGateReadiness
            && playerEntity.gateReadiness.ByJumpPointId.TryGetValue(jumpPointId, out var entry)
            && entry.State == GateReadinessState.Ready;
    }

    /// <summary>Проверка ack превью: только у подключения, которому требуется ack, с открытым
    /// маршрутом Ворот в указанный сектор и записью прогрева этих Ворот.
    /// Идемпотентна; при отказе побочных эффектов нет.</summary>
    public bool TryAcknowledgePreview(
        ClientConnection connection, int jumpPointId, int destinationSectorId, out string rejectReason)
    {
        // Each failing check sets its reason and returns before touching any state; only the final
        // step writes to the entry.
        if (!connection.IsAccepted || !connection.EntityId.HasValue)
        {
            rejectReason = "unresolved_client";
            return false;
        }
        if (!connection.RequiresGatePreviewAck)
        {
            rejectReason = "ack_not_required";
            return false;
        }
        var sectorId = connection.SectorId != 0 ? connection.SectorId : _manager.StartSectorId;
        var world = _manager.GetWorld(sectorId);
        // Unlike Tick, only a missing entity is rejected here; a transform is not required.
        var entity = world.GetEntityById((int)connection.EntityId.Value - 1);
        if (entity == null)
        {
            rejectReason = "unresolved_client";
            return false;
        }
        GameEntity? gateEntity = null;
        foreach (var candidate in JumpPointsOf(sectorId, world))
        {
            if (candidate.jumpPoint.JumpPointId == jumpPointId)
            {
                gateEntity = candidate;
                break;
            }
        }
        if (gateEntity == null)
        {
            rejectReason = "unknown_jump_point";
            return false;
        }
        if (!GateRouteGuard.IsRouteOpen(
                gateEntity.jumpPoint, _gatesAllOpen, _manager.Router, sectorId, out var edge))
        {
            rejectReason = "route_closed";
            return false;
        }
        // The destination sector named by the client must match the edge the router holds for this
        // gate.
        if (edge.ToSectorId != destinationSectorId)
        {
            rejectReason = "destination_mismatch";
            return false;
        }
        if (!entity.hasGateReadiness ||
            !entity.gateReadiness.ByJumpPointId.TryGetValue(jumpPointId, out var entry))
        {
            rejectReason = "no_warming_entry";
            return false;
        }
        rejectReason = string.Empty;
        // A Ready entry accepts the ack without setting the flag, because Ready no longer depends
        // on it.
        if (entry.PreviewAcknowledged || entry.State == GateReadinessState.Ready)
        {
            // Повторный ack — идемпотентный no-op.
            return true;
        }
        // The flag only unblocks the Ready transition. The state itself changes on a later Tick,
        // once the warm-up time has also elapsed.
        entry.PreviewAcknowledged = true;
        _logger.LogDebug(
            "Gate preview acknowledged: client {ClientId}, сектор {SectorId}, ворота {JumpPointId}, сосед {DestinationSectorId}",
            connection.ClientId, sectorId, jumpPointId, destinationSectorId);
        return true;
    }

    private void CoolDown(GameEntity entity, int jumpPointId, uint clientId)
    {
        if (!entity.hasGateReadiness)
            return;
        // Remove returns false when there was no entry. Repeated cool-downs of the same gate, such
        // as every tick while a route stays closed, therefore neither mark the session dirty nor
        // log.
        if (entity.gateReadiness.ByJumpPointId.Remove(jumpPointId))
        {
            entity.MarkPlayerSessionDirty();
            _logger.LogDebug(
                "Gate cooldown: client {ClientId}, ворота {JumpPointId}", clientId, jumpPointId);
        }
    }

    private void DispatchPreview(uint clientId, int viaJumpPointId, GalaxyEdge edge,
        GateReadinessEntry entry)
    {
        // The preview describes the edge's destination sector and is built from that sector's
        // world, not the ship's current one.
        var world = _manager.GetWorld(edge.ToSectorId);
        var context = world.Context;
        var snapshot = _sectorConfigGate.BuildSectorConfigSnapshot(context);
        // On every early return PreviewDispatched is left as it was, so a Warming entry is retried
        // on the next Tick.
        if (snapshot == null)
            return;
        ServerMessageProto envelope;
        byte[] bytes;
        try
        {
            envelope = new ServerMessageProto
            {
                SectorPreview = ContextEnvironmentWire.BuildPreview(
                    edge.ToSectorId, viaJumpPointId, snapshot, world.TimeBinding,
                    world.Environment),
            };
        }
        catch (ArgumentException exception)
        {
            _logger.LogWarning(exception,
                "Environment preview refused for sector {SectorId}", edge.ToSectorId);
            return;
        }
        // The control context is attached before validation, so TryValidatePreview checks the
        // complete envelope.
        envelope.ControlContext = ControlContextWire.Ordinary(
            _previewContextProvider?.Invoke(clientId));
        if (!ContextEnvironmentWire.TryValidatePreview(envelope))
        {
            _logger.LogWarning(
                "Environment preview envelope refused for sector {SectorId}", edge.ToSectorId);
            return;
        }
        bytes = envelope.ToByteArray();
        if (bytes.Length > PreviewSizeBudgetBytes)
        {
            _logger.LogWarning(
                "Sector preview over budget: {Size} Б > PreviewSizeBudgetBytes {Budget} (client {ClientId}, ворота {JumpPointId}, сосед {SectorId})",
                bytes.Length, PreviewSizeBudgetBytes, clientId, viaJumpPointId, edge.ToSectorId);
        }
        // Marking the entry dispatched here is what stops the Warming retry in Tick.
        entry.PreviewDispatched = true;
        _dispatchPreview(clientId, bytes);
        _logger.LogDebug(
            "Sector preview sent: client {ClientId}, ворота {JumpPointId}, сосед {SectorId}",
            clientId, viaJumpPointId, edge.ToSectorId);
    }

    /// <summary>
    /// The cache is keyed by sector id alone; the world argument is used only on the first lookup
    /// for that id.
    /// </summary>
    private GameEntity[] JumpPointsOf(int sectorId, GameWorld world)
    {
        if (!_jumpPointsBySector.TryGetValue(sectorId, out var entities))
        {
            entities = world.Context.GetEntities(GameMatcher.JumpPoint);
            _jumpPointsBySector[sectorId] = entities;
        }
        return entities;
    }
}
