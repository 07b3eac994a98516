/*
 * Each tick, the system moves a client's ship from one sector world to another when the ship
 * passes through a gate. It checks every accepted client's ship against the cached gates of its
 * current sector and keeps a crossing phase for each (client, sector, gate). A migration needs
 * four things: the crossing predicate reports a pass, the route through that gate is open, the
 * readiness callback agrees, and, for ships with a power/thermal store, the destination world
 * holds that same store. MigrateEntity then builds a new entity in the destination at the twin
 * gate, copies the ship state into it, repoints the connection and destroys the old entity.
 * Finally it sends the migration message, followed by the context config, F2 descriptor and sky
 * inputs.
 */
using Google.Protobuf;
using Microsoft.Extensions.Logging;
using System.Diagnostics;
using ALRALOR.Shared;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.ECS.Serialization;
using ALRALOR.Shared.Math;
using ALRALOR.Shared.Network;
using ALRALOR.Shared.Personal;
using ALRALOR.Shared.Physics;
using ALRALOR.Shared.Fields;
using ALRALOR.Shared.Proto;
using Entitas;

namespace ALRALOR.Server.Network;

/// <summary>
/// Шлюзовая миграция сущности между мирами.
///
/// ЧТО: каждый тик для каждого принятого клиента с сущностью проверяет пересечение его
/// кораблём ворот текущего сектора (<see cref="GateTransitPredicate"/>). При проходе через
/// ворота с открытым маршрутом (GalaxyEdge) сущность переносится в мир-получатель к
/// воротам-близнецу: позиция относительно ворот, вектор скорости и Heading поворачиваются
/// на разницу углов ворот + π, скорость ограничивается 0.99c мира назначения.
/// Корабль в стыковочном захвате не мигрирует.
/// </summary>
internal sealed class SectorMigrationSystem
{
    /// <summary>
    /// This is a multiple of the ship's collision radius, not metres. For a 10 m radius the ship
    /// appears 20 m past the twin gate along its direction of travel.
    /// </summary>
    private const float SpawnOffsetShipRadii = 2f;

    private readonly ILogger _logger;
    private readonly GameWorldManager _manager;
    private readonly ConnectionManager _connectionManager;
    private readonly MessageProcessor _processor;
    private readonly UdpServer _server;
    private readonly WorldSnapshotInitialSyncGate _gate;
    private readonly bool _gatesAllOpen;
    /// <summary>
    /// This callback runs only after a pass on an open route, and gets the ship and the gate id. If
    /// it returns false, migration is skipped for this tick, but the phase recorded for that gate
    /// is kept.
    /// </summary>
    private readonly Func<GameEntity, int, bool> _readinessGate;

    /// <summary>Тестовый seam: вызывается после постановки миграционного сообщения в отправку.</summary>
    internal Action<uint, SectorMigrationProto>? MigrationMessageHookForTest { get; set; }

    /// <summary>Фаза пересечения на пару (клиент, мир-отправитель, ворота).</summary>
    private readonly Dictionary<(uint ClientId, int SectorId, int JumpPointId), GateTransitPhase> _phases = new();

    /// <summary>
    /// Закэшированные ворота каждого мира: сканировать весь мир на каждый принятый корабль
    /// и каждый тик нет нужды.
    /// </summary>
    private readonly Dictionary<int, GameEntity[]> _jumpPointsBySector = new();

    public SectorMigrationSystem(
        ILogger logger,
        GameWorldManager manager,
        ConnectionManager connectionManager,
        MessageProcessor processor,
        UdpServer server,
        WorldSnapshotInitialSyncGate gate,
        bool gatesAllOpen,
        Func<GameEntity, int, bool> readinessGate)
    {
        // Only the readiness callback is checked for null here; the other dependencies are stored
        // as given.
        ArgumentNullException.ThrowIfNull(readinessGate);
        _logger = logger;
        _manager = manager;
        _connectionManager = connectionManager;
        _processor = processor;
        _server = server;
        _gate = gate;
        _gatesAllOpen = gatesAllOpen;
        _readinessGate = readinessGate;
    }

    public void Tick(double serverNowMs)
    {
        foreach (var connection in _connectionManager.GetAllConnections())
        {
            if (!connection.IsAccepted || connection.EntityId == null)
                continue;

            // A SectorId of 0 on the connection means the start sector.
            var fromSector = connection.SectorId != 0 ? (int)connection.SectorId : _manager.StartSectorId;
            var world = _manager.GetWorld(fromSector);
            // EntityId клиента 1-based.
            var entity = world.GetEntityById((int)connection.EntityId.Value - 1);
            // A null result fails this pattern as well, so a missing entity is skipped like one
            // without a transform or ship config.
            if (entity is not { hasTransform2D: true, hasShipConfig: true })
                continue;
            // A docked ship is still checked on every tick, but it never reaches the gate test, so
            // its phases do not advance while docked.
            if (entity.hasDockingLock)
                continue;
            var shipRadius = entity.shipConfig.Config.Geometry.CollisionRadius_m;
            var shipPos = entity.transform2D.Position;
            // The gate list comes from the per-sector cache, which is filled on the first lookup.
            foreach (var sourceEntity in JumpPointsOf(fromSector, world))
            {
                var gate = sourceEntity.jumpPoint;
                var key = (connection.ClientId, fromSector, gate.JumpPointId);
                // A gate with no stored phase starts as Approaching, for example after a
                // disconnect or after a migration cleared the client's keys.
                var prevPhase = _phases.TryGetValue(key, out var p) ? p : GateTransitPhase.Approaching;
                var step = GateTransitPredicate.Step(
                    prevPhase, gate.Position, gate.Rotation_deg, GateGeometry.GapWidth_m(gate.Caliber),
                    shipPos, shipRadius);
                // The phase is written back before the route and readiness checks, so the next
                // tick's Step call sees this tick's result whatever happens below.
                _phases[key] = step.Phase;
                if (!step.Passed || !GateRouteGuard.IsRouteOpen(gate, _gatesAllOpen, _manager.Router,
                        fromSector, out var edge))
                    continue;
                if (!_readinessGate(entity, gate.JumpPointId))
                    continue;
                // Power/thermal store корабля переносится только в мир, работающий с тем же store.
                if (entity.hasPowerThermalRuntime)
                {
                    var toWorld = _manager.GetWorld(edge.ToSectorId);
                    // If the destination has no F2 adapter, the left side is null and cannot match
                    // the ship's store, so the ship stays put.
                    if (!ReferenceEquals(toWorld.F2Adapter?.Store, entity.powerThermalRuntime.Store))
                        continue;
                }
                Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(_logger,
                    "[GateMigrationDiag] stage=registered tickMs={TickMs:R} utc={Utc:O} monoTicks={MonoTicks} monoHz={MonoHz} client={Client} from={From} to={To} gate={Gate} x={X:R} y={Y:R} depthM={Depth:R} speedMps={Speed:R} actualRadiusM={Radius:R}",
                    serverNowMs, DateTimeOffset.UtcNow, Stopwatch.GetTimestamp(), Stopwatch.Frequency,
                    connection.ClientId, fromSector, edge.ToSectorId, gate.JumpPointId,
                    shipPos.X, shipPos.Y, GateTransitPredicate.SignedDepth(gate.Position, gate.Rotation_deg, shipPos),
                    entity.velocity.Linear.Magnitude, shipRadius);
                // The old entity is destroyed inside this call, which is why the loop ends here:
                // each client migrates at most once per tick.
                MigrateEntity(connection, entity, fromSector, gate, edge, serverNowMs);
                break;
            }
        }
    }

    /// <summary>Сброс состояния отключившегося клиента (фазы хранятся по ClientId).</summary>
    public void OnClientDisconnect(uint clientId)
    {
        // Keys are collected into a separate list first, because removing entries from a
        // Dictionary while enumerating it throws.
        var stale = new List<(uint, int, int)>();
        foreach (var k in _phases.Keys)
        {
            if (k.ClientId == clientId)
                stale.Add(k);
        }
        foreach (var k in stale)
            _phases.Remove(k);
    }

    private void MigrateEntity(ClientConnection connection, GameEntity oldEntity,
        int fromSectorId, JumpPointComponent gate, GalaxyEdge edge, double serverNowMs)
    {
        var toWorld = _manager.GetWorld(edge.ToSectorId);
        var toSystems = _processor.SystemsForSector(edge.ToSectorId);
        var fromSystems = _processor.SystemsForSector(fromSectorId);
        // This throws if the destination has no twin gate. Nothing has been created yet at that
        // point, so a missing twin leaves the ship where it is.
        var twin = FindTwin(edge.ToSectorId, toWorld, edge.ToJumpPointId);
        // Позиция относительно ворот, скорость и Heading поворачиваются одним и тем же углом:
        // из базиса исходных ворот в базис ворот-близнеца, развёрнутый на π.
        var gateAngle = gate.Rotation_deg * MathF.PI / 180f;
        var twinAngle = twin.Rotation_deg * MathF.PI / 180f;
        const float π = MathF.PI;
        // This one angle rotates position, velocity and heading alike. Example: source gate at 0°
        // and twin at 90° give 90° + 180° − 0° = 270°, so a velocity of (10, 0) becomes (0, −10).
        var rotationOffset = twinAngle + π - gateAngle;
        var shipRadius = oldEntity.shipConfig.Config.Geometry.CollisionRadius_m;
        var shipPos = oldEntity.transform2D.Position;
        // The depth and the unrotated velocity below are captured before the old entity is
        // destroyed, for the enqueue-send log.
        var sourceDepth = GateTransitPredicate.SignedDepth(gate.Position, gate.Rotation_deg, shipPos);

        var previousVelocity = oldEntity.velocity.Linear;
        var relativePos = Rotate(oldEntity.transform2D.Position - gate.Position, rotationOffset);
        Vector2 vel = Rotate(oldEntity.velocity.Linear, rotationOffset);
        var speed = vel.Magnitude;
        // Направление выноса: по движению, при нулевой скорости — по фронтальной нормали близнеца.
        var direction = speed > 1e-6f ? vel / speed : GateGeometry.FrontNormal(twin.Rotation_deg);
        // FTL-кламп: скорость назначения ≤ 0.99c принимающего мира. Кламп меняет длину
        // вектора, не направление.
        var cap = 0.99f * toWorld.SpeedOfLight;
        // Example: with SpeedOfLight 1000 the cap is 990, so a speed of 1200 is scaled by 0.825 to
        // 990 m/s.
        if (speed > cap && speed > 1e-6f)
            vel = vel * (cap / speed);

        // Корабль выносится за ворота-близнец на SpawnOffsetShipRadii своих радиусов.
        var position = twin.Position + relativePos + direction * (SpawnOffsetShipRadii * shipRadius);
        var heading = oldEntity.transform2D.Rotation + rotationOffset;
        // The entity is created before the preflight, so that its creationIndex + 1 can be passed
        // as the prospective entity id.
        var newEntity = toWorld.CreatePlayerEntity(connection.ClientId, null);
        newEntity.shipConfig.Config = oldEntity.shipConfig.Config;
        // Масса/момент инерции — характеристика корабля, не мира: переносятся
        // из исходного корабля.
        newEntity.mass.Mass_kg = oldEntity.mass.Mass_kg;
        newEntity.mass.Inertia_kgm2 = oldEntity.mass.Inertia_kgm2;
        if (oldEntity.hasOwnedFleet)
        {
            try
            {
                // The ControlVersion increment is checked, so an overflow throws
                // OverflowException; only FieldValidationException is caught below.
                _processor.PreflightContextConfig(
                    connection, toWorld, oldEntity, edge.ToSectorId,
                    (uint)(newEntity.creationIndex + 1),
                    checked(oldEntity.ownedFleet.State.ControlVersion + 1UL));
            }
            catch (FieldValidationException exception)
            {
                // On a validation failure only the new entity is discarded. The old entity, the
                // connection ids and the phases are left unchanged, and the client gets an
                // environment_invalid error.
                newEntity.Destroy();
                _processor.SendClientError(
                    oldEntity, 0u, "environment_invalid", exception.Message);
                return;
            }
        }
        // The pilot identity on the ship wins; otherwise the connection's player name is used, and
        // an empty string if that is null.
        var playerName = oldEntity.hasPilotIdentity
            ? oldEntity.pilotIdentity.PilotName
            : connection.PlayerName ?? string.Empty;
        toSystems.Lifecycle.OnConnectionAccepted(
            newEntity, playerName, newEntity.shipConfig.Config, serverNowMs);
        FleetActivation.CopyPilot(oldEntity, newEntity, ContractProgressSnapshot.Capture(oldEntity), serverNowMs);
        newEntity.ReplaceHealth(oldEntity.health.Current_HP, oldEntity.health.Max_HP);
        newEntity.ReplaceControlState(oldEntity.controlState.Thrust, oldEntity.controlState.Strafe_X,
            oldEntity.controlState.Strafe_Y, oldEntity.controlState.Yaw_Input);
        newEntity.ReplaceFlightAssist(oldEntity.flightAssist.Enabled);
        // The kind of the last yaw command decides whether it is restored as a heading command or
        // as raw input.
        if (oldEntity.flightAssist.LastPilotYawKind == YawCommandKind.Heading)
            newEntity.SetLastPilotHeading(
                oldEntity.flightAssist.LastPilotThrust,
                oldEntity.flightAssist.LastPilotStrafe_X,
                oldEntity.flightAssist.LastPilotStrafe_Y,
                oldEntity.flightAssist.LastPilotYaw_Input);
        else
            newEntity.SetLastPilotInput(
                oldEntity.flightAssist.LastPilotThrust,
                oldEntity.flightAssist.LastPilotStrafe_X,
                oldEntity.flightAssist.LastPilotStrafe_Y,
                oldEntity.flightAssist.LastPilotYaw_Input);
        // A source ship without a turn direction gets 1.
        newEntity.ReplaceTurnDir(oldEntity.hasTurnDir ? oldEntity.turnDir.Value : 1);
        // Collision stun переносится как есть; spawn protection нового корабля снимается.
        if (oldEntity.hasCollisionStun)
            newEntity.AddCollisionStun(oldEntity.collisionStun.TimeLeft_s,
                oldEntity.collisionStun.CollisionEnergy_J);
        // Protection the new entity received at creation is removed, so a ship arriving through a
        // gate is not treated as freshly spawned.
        if (newEntity.hasSpawnProtection)
            newEntity.RemoveSpawnProtection();
        // The store is handed to the new entity while both entities still exist, before the old
        // one is destroyed below.
        if (oldEntity.hasPowerThermalRuntime)
            oldEntity.powerThermalRuntime.Store.Transfer(oldEntity, newEntity, toWorld);
        newEntity.ReplaceTransform2D(position, heading);
        newEntity.ReplaceVelocity(vel, oldEntity.velocity.Angular);
        // Линейный импульс пересчитывается релятивистски из новой скорости и массы.
        var momentum = RelativisticMath.VelocityToMomentum(vel, newEntity.mass.Mass_kg, toWorld.SpeedOfLight);
        newEntity.ReplaceMomentum(momentum, oldEntity.momentum.Angular);

        // The connection now points at the new entity in the destination sector, using the same
        // 1-based scheme Tick subtracts from.
        connection.EntityId = (uint)(newEntity.creationIndex + 1);
        connection.SectorId = edge.ToSectorId;
        if (newEntity.hasOwnedFleet)
        {
            FleetActivation.CaptureActive(newEntity, edge.ToSectorId);
            // The increment is checked, so an overflow throws here instead of wrapping.
            newEntity.ownedFleet.State.ControlVersion = checked(newEntity.ownedFleet.State.ControlVersion + 1);
            _processor.PublishControlContext(connection, newEntity);
        }
        // The source world's docking and cadence systems are notified, using the old
        // creationIndex, before that entity is destroyed.
        fromSystems.Docking.OnClientDisconnected(connection.ClientId);
        fromSystems.Cadence.OnEntityRemoved(oldEntity.creationIndex);
        oldEntity.Destroy();
        // Клиент должен заново получить начальный снапшот мира назначения.
        _gate.RearmForSectorChange(connection.ClientId);
        // This clears the client's phases for every sector, so each gate in the destination starts
        // again as Approaching.
        OnClientDisconnect(connection.ClientId);

        var migrationMessage = new ServerMessageProto
        {
            SectorMigration = new SectorMigrationProto
            {
                FromSectorId = fromSectorId,
                ToSectorId = edge.ToSectorId,
                JumpPointId = gate.JumpPointId,
                NewEntityId = connection.EntityId.Value
            }
        };
        Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(_logger,
            "[GateMigrationDiag] stage=enqueue-send tickMs={TickMs:R} utc={Utc:O} monoTicks={MonoTicks} monoHz={MonoHz} client={Client} from={From} to={To} gate={Gate} sourceX={X:R} sourceY={Y:R} sourceDepthM={Depth:R} sourceSpeedMps={Speed:R} actualRadiusM={Radius:R}",
            serverNowMs, DateTimeOffset.UtcNow, Stopwatch.GetTimestamp(), Stopwatch.Frequency,
            connection.ClientId, fromSectorId, edge.ToSectorId,
            gate.JumpPointId, shipPos.X, shipPos.Y, sourceDepth,
            previousVelocity.Magnitude, shipRadius);
        // The migration message is sent reliably on the control channel, ahead of the context
        // config, F2 descriptor and sky inputs.
        _server.SendAsync(migrationMessage.ToByteArray(), connection.Endpoint, OutboundKind.Control, true);
        _processor.SendContextConfig(connection);
        _processor.SendF2Descriptor(connection);
        MigrationMessageHookForTest?.Invoke(connection.ClientId, migrationMessage.SectorMigration);
        _processor.SendSkyInputs(connection);
        Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(_logger,
            "Sector migration: client {ClientId} через ворота {JumpPointId} сектора {From} → сектор {To} (ворота-близнец {Twin}), |v|={Speed:F1} м/с",
            connection.ClientId, gate.JumpPointId, fromSectorId, edge.ToSectorId,
            edge.ToJumpPointId, vel.Magnitude);
    }

    /// <summary>
    /// Cache entries are filled once and never refreshed, so each array holds the gates present on
    /// the first lookup for that sector.
    /// </summary>
    private GameEntity[] JumpPointsOf(int sectorId, GameWorld world)
    {
        if (!_jumpPointsBySector.TryGetValue(sectorId, out var cached))
        {
            cached = world.Context.GetEntities(GameMatcher.JumpPoint);
            _jumpPointsBySector[sectorId] = cached;
        }

        return cached;
    }

    /// <summary>Ворота-близнец по jumpPointId. В мире назначения ДОЛЖНЫ быть ворота-близнец
    /// (boot-инвариант InProcessGalaxyRouter).</summary>
    private JumpPointComponent FindTwin(int sectorId, GameWorld world, int jumpPointId)
    {
        foreach (var e in JumpPointsOf(sectorId, world))
        {
            if (e.jumpPoint.JumpPointId == jumpPointId)
                return e.jumpPoint;
        }

        // The message names the twin id and the sector, so the failure can be matched to the
        // router's gate data.
        throw new InvalidOperationException($"Ворота-близнец jumpPointId={jumpPointId} не найдены в секторе {sectorId} " +
                                            $"(нарушен boot-инвариант InProcessGalaxyRouter).");
    }

    /// <summary>
    /// This is a counter-clockwise rotation: for an angle of π/2, (1, 0) becomes (0, 1).
    /// </summary>
    private static Vector2 Rotate(Vector2 v, float angleRad)
    {
        var cos = MathF.Cos(angleRad);
        var sin = MathF.Sin(angleRad);
        return new Vector2(v.X * cos - v.Y * sin, v.X * sin + v.Y * cos);
    }
}
