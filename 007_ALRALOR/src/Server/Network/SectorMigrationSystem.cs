/*
 * Moves a player ship into another sector when it crosses a gate. Each Tick advances a crossing
 * phase, kept per client, sector and gate, through GateTransitPredicate. A completed crossing
 * migrates the ship only if the route is open, the injected readiness callback allows that gate,
 * and any power-thermal store is shared with the destination world. MigrateEntity then builds a
 * new entity at the twin gate with rotated position and velocity and copies pilot and ship state
 * onto it. It repoints the connection, destroys the old entity, clears the client's phases, and
 * sends the migration message followed by destination configuration.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Google.Protobuf;
using Microsoft.Extensions.Logging;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.ECS.Serialization;
using ALRALOR.Shared.Fields;
using ALRALOR.Shared.Math;
using ALRALOR.Shared.Network;
using ALRALOR.Shared.Personal;
using ALRALOR.Shared.Physics;
using ALRALOR.Shared.Proto;
using Vector2 = ALRALOR.Shared.Math.Vector2;

namespace ALRALOR.Server.Network;

/// <summary>Перенос корабля между секторами через активные ворота.</summary>
internal sealed class SectorMigrationSystem
{
    /// <summary>
    /// The arrival point is pushed this many collision radii past the mirrored entry point along
    /// the direction of travel, for example 10 m for a 5 m radius.
    /// </summary>
    private const float SpawnOffsetShipRadii = 2f;

    public SectorMigrationSystem(ILogger logger, GameWorldManager manager,
        ConnectionManager connectionManager, MessageProcessor processor, UdpServer server,
        WorldSnapshotInitialSyncGate gate, bool gatesAllOpen,
        Func<GameEntity, int, bool> readinessGate)
    {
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

    /// <summary>Test-only: получает пакет миграции после его отправки.</summary>
    internal Action<uint, SectorMigrationProto>? MigrationMessageHookForTest { get; set; }

    private readonly ILogger _logger;
    private readonly GameWorldManager _manager;
    private readonly ConnectionManager _connectionManager;
    private readonly MessageProcessor _processor;
    private readonly UdpServer _server;
    private readonly WorldSnapshotInitialSyncGate _gate;
    private readonly bool _gatesAllOpen;
    private readonly Func<GameEntity, int, bool> _readinessGate;
    /// <summary>
    /// Crossing phase keyed by (client id, sector id, jump point id); a missing key is read as
    /// Idle.
    /// </summary>
    private readonly Dictionary<(uint, int, int), GateTransitPhase> _phases = new();
    private readonly Dictionary<int, GameEntity[]> _jumpPointsBySector = new();

    public void Tick(double serverNowMs)
    {
        foreach (var connection in _connectionManager.GetAllConnections())
        {
            if (!connection.IsAccepted || !connection.EntityId.HasValue)
                continue;

            var sectorId = connection.SectorId != 0 ? connection.SectorId : _manager.StartSectorId;
            var world = _manager.GetWorld(sectorId);
            var entity = world.GetEntityById((int)connection.EntityId.Value - 1);
            if (entity is not { hasTransform2D: true, hasShipConfig: true })
                continue;
            // Ships under a docking lock are skipped before any phase is read or stored.
            if (entity.hasDockingLock)
                continue;

            var radius = entity.shipConfig.Config.Geometry.CollisionRadius_m;
            var position = entity.transform2D.Position;
            foreach (var gateEntity in JumpPointsOf(sectorId, world))
            {
                var gate = gateEntity.jumpPoint;
                var key = (connection.ClientId, (int)sectorId, gate.JumpPointId);
                var phase = _phases.TryGetValue(key, out var storedPhase)
                    ? storedPhase
                    : GateTransitPhase.Idle;
                var step = GateTransitPredicate.Step(
                    phase, gate.Position, gate.Rotation_deg,
                    GateGeometry.GapWidth_m(gate.Caliber), position, radius);
                // The new phase is stored before the checks below, so a crossing refused for
                // route, readiness or store reasons still leaves the phase advanced.
                _phases[key] = step.Phase;
                if (!step.Passed)
                    continue;
                if (!GateRouteGuard.IsRouteOpen(gate, _gatesAllOpen, _manager.Router, sectorId, out var edge))
                    continue;
                // Проход не готовых ворот не мигрирует корабль.
                if (!_readinessGate(entity, gate.JumpPointId))
                    continue;
                // A ship with power-thermal runtime migrates only when the destination world's F2
                // adapter holds the very same store object, compared by reference. That store
                // later moves the ship's state with Transfer.
                if (entity.hasPowerThermalRuntime)
                {
                    var destinationWorld = _manager.GetWorld(edge.ToSectorId);
                    if (!ReferenceEquals(
                            destinationWorld.F2Adapter?.Store,
                            entity.powerThermalRuntime.Store))
                        continue;
                }
                _logger.LogInformation(
                    "[GateMigrationDiag] stage=registered tickMs={TickMs:R} utc={Utc:O} monoTicks={MonoTicks} monoHz={MonoHz} client={Client} from={From} to={To} gate={Gate} x={X:R} y={Y:R} depthM={Depth:R} speedMps={Speed:R} actualRadiusM={Radius:R}",
                    serverNowMs, DateTimeOffset.UtcNow, Stopwatch.GetTimestamp(), Stopwatch.Frequency,
                    connection.ClientId, sectorId, edge.ToSectorId, gate.JumpPointId,
                    position.X, position.Y,
                    GateTransitPredicate.SignedDepth(gate.Position, gate.Rotation_deg, position),
                    entity.velocity.Linear.Magnitude, radius);
                MigrateEntity(connection, entity, sectorId, gate, edge, serverNowMs);
                break; // сущность уже перенесена
            }
        }
    }

    public void OnClientDisconnect(uint clientId)
    {
        // Keys are collected first because a Dictionary cannot be modified while its keys are
        // being enumerated. Phases in every sector are dropped for this client.
        var stale = new List<(uint, int, int)>();
        foreach (var key in _phases.Keys)
            if (key.Item1 == clientId) stale.Add(key);
        foreach (var key in stale) _phases.Remove(key);
    }

    private void MigrateEntity(
        ClientConnection connection, GameEntity oldEntity, int fromSectorId,
        JumpPointComponent gate, GalaxyEdge edge, double serverNowMs)
    {
        var destinationWorld = _manager.GetWorld(edge.ToSectorId);
        var destinationSystems = _processor.SystemsForSector(edge.ToSectorId);
        var departureSystems = _processor.SystemsForSector(fromSectorId);
        // Throws InvalidOperationException if the router's twin gate id is absent from the
        // destination sector.
        var twinGate = FindTwin(edge.ToSectorId, destinationWorld, edge.ToJumpPointId);

        float gateAngle = gate.Rotation_deg * MathF.PI / 180f;
        // This rotation maps the source gate's frame onto the twin, turned to face the opposite
        // way. Example: with both gates at 0° the delta is π, so an offset of (10, 0) from the
        // source gate becomes (−10, 0) from the twin, and the velocity is reversed in world axes.
        float rotationDelta = twinGate.Rotation_deg * MathF.PI / 180f + MathF.PI - gateAngle;

        var radius = oldEntity.shipConfig.Config.Geometry.CollisionRadius_m;
        var oldPosition = oldEntity.transform2D.Position;
        // Depth and speed are captured while the old entity still exists, for the enqueue-send log
        // written after its destruction.
        float depth = GateTransitPredicate.SignedDepth(gate.Position, gate.Rotation_deg, oldPosition);
        float speedSi = oldEntity.velocity.Linear.Magnitude;
        var localArrival = Rotate(oldEntity.transform2D.Position - gate.Position, rotationDelta);
        var localLinear = Rotate(oldEntity.velocity.Linear, rotationDelta);

        // Скорость прибытия ограничивается 0,99·C сектора назначения.
        float localArrivalSpeed = localLinear.Magnitude;
        float maxArrivalSpeed = 0.99f * destinationWorld.SpeedOfLight;
        // Example: a destination C of 100 m/s gives a cap of 99 m/s, so a rotated speed of 150 m/s
        // is scaled by 99/150 to 99 m/s. The 1e-6 guard avoids dividing by a near-zero speed.
        var arrivalLinear = localArrivalSpeed > maxArrivalSpeed && localArrivalSpeed > 1e-6f
            ? localLinear * (maxArrivalSpeed / localArrivalSpeed)
            : localLinear;
        // The direction comes from the unclamped vector, which has the same heading. A ship at
        // near rest is pushed out along the twin's front normal instead.
        var localArrivalDirection = localArrivalSpeed > 1e-6f
            ? localLinear / localArrivalSpeed
            : GateGeometry.FrontNormal(twinGate.Rotation_deg);
        var entryPosition = twinGate.Position + localArrival
            + localArrivalDirection * (SpawnOffsetShipRadii * radius);
        float speedAfter = arrivalLinear.Magnitude;
        var arrivalRotation = oldEntity.transform2D.Rotation + rotationDelta;

        // Created first so that its creation index plus one can serve as the new entity id in the
        // preflight below.
        var newEntity = destinationWorld.CreatePlayerEntity(connection.ClientId, null);
        newEntity.shipConfig.Config = oldEntity.shipConfig.Config;
        newEntity.mass.Mass_kg = oldEntity.mass.Mass_kg;
        newEntity.mass.Inertia_kgm2 = oldEntity.mass.Inertia_kgm2;
        if (oldEntity.hasOwnedFleet)
        {
            try
            {
                // Validation runs before any state moves. The incremented ControlVersion is
                // checked, so an overflow throws OverflowException instead of wrapping.
                _processor.PreflightContextConfig(
                    connection, destinationWorld, oldEntity, edge.ToSectorId,
                    (uint)(newEntity.creationIndex + 1),
                    checked(oldEntity.ownedFleet.State.ControlVersion + 1UL));
            }
            catch (FieldValidationException exception)
            {
                // On refusal the new entity is destroyed and the error goes to the still-live old
                // entity. The connection, phases and old ship stay as they were, so the ship
                // remains in the source sector.
                newEntity.Destroy();
                _processor.SendClientError(oldEntity, 0u, "environment_invalid", exception.Message);
                return;
            }
        }

        // Без идентичности пилота используется имя подключения.
        var pilotName = oldEntity.hasPilotIdentity
            ? oldEntity.pilotIdentity.PilotName
            : connection.PlayerName ?? string.Empty;
        // Acceptance runs through the destination sector's lifecycle before any pilot data is
        // copied over.
        destinationSystems.Lifecycle.OnConnectionAccepted(
            newEntity, pilotName, newEntity.shipConfig.Config, serverNowMs);
        // Contract progress is captured from the old entity before CopyPilot runs and is handed to
        // it.
        ContractProgressSnapshot contractsBeforeCopy =
            ContractProgressSnapshot.Capture(oldEntity);
        FleetActivation.CopyPilot(
            oldEntity, newEntity, contractsBeforeCopy, serverNowMs);
        newEntity.ReplaceHealth(oldEntity.health.Current_HP, oldEntity.health.Max_HP);
        newEntity.ReplaceControlState(
            oldEntity.controlState.Thrust, oldEntity.controlState.Strafe_X,
            oldEntity.controlState.Strafe_Y, oldEntity.controlState.Yaw_Input);
        newEntity.ReplaceFlightAssist(oldEntity.flightAssist.Enabled);
        // The last pilot command is replayed through the setter matching its kind, so
        // heading-target input stays distinct from plain input.
        if (oldEntity.flightAssist.LastPilotYawKind == YawCommandKind.HeadingTarget)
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
        // A missing turn direction defaults to 1.
        newEntity.ReplaceTurnDir(oldEntity.hasTurnDir ? oldEntity.turnDir.Value : 1);
        // Оглушение от коллизии переносится; защита спавна снимается.
        if (oldEntity.hasCollisionStun)
            newEntity.AddCollisionStun(
                oldEntity.collisionStun.TimeLeft_s,
                oldEntity.collisionStun.CollisionEnergy_J);
        if (newEntity.hasSpawnProtection)
            newEntity.RemoveSpawnProtection();

        // Tick let the ship through only if this store is also the destination world's store, so
        // Transfer moves state within one store.
        if (oldEntity.hasPowerThermalRuntime)
            oldEntity.powerThermalRuntime.Store.Transfer(oldEntity, newEntity, destinationWorld);

        // The kinematics are written after acceptance and the pilot copy, so these later Replace
        // calls decide the arrival transform and velocity.
        newEntity.ReplaceTransform2D(entryPosition, arrivalRotation);
        newEntity.ReplaceVelocity(arrivalLinear, oldEntity.velocity.Angular);
        // Linear momentum is recomputed from the clamped velocity with the destination's C;
        // angular momentum is copied unchanged.
        var newMomentum = RelativisticMath.VelocityToMomentum(
            arrivalLinear, newEntity.mass.Mass_kg, destinationWorld.SpeedOfLight);
        newEntity.ReplaceMomentum(newMomentum, oldEntity.momentum.Angular);

        // This is the inverse of the minus one used when resolving connection.EntityId; from here
        // on, Tick finds the new entity in the destination sector.
        connection.EntityId = (uint)(newEntity.creationIndex + 1);
        connection.SectorId = edge.ToSectorId;
        if (newEntity.hasOwnedFleet)
        {
            FleetActivation.CaptureActive(newEntity, edge.ToSectorId);
            // Bumped after CaptureActive. The preflight above was given the old entity's version
            // plus one.
            newEntity.ownedFleet.State.ControlVersion =
                checked(newEntity.ownedFleet.State.ControlVersion + 1UL);
            _processor.PublishControlContext(connection, newEntity);
        }

        // Departure cleanup happens only once the new entity is fully set up. The old entity
        // leaves docking and cadence tracking before it is destroyed, the initial-sync gate is
        // rearmed for the new sector, and all of the client's crossing phases are cleared.
        departureSystems.Docking.OnClientDisconnected(connection.ClientId);
        departureSystems.Cadence.OnEntityRemoved(oldEntity.creationIndex);
        oldEntity.Destroy();
        _gate.RearmForSectorChange(connection.ClientId);
        OnClientDisconnect(connection.ClientId);

        var message = new ServerMessageProto
        {
            SectorMigration = new SectorMigrationProto
            {
                FromSectorId = fromSectorId,
                ToSectorId = edge.ToSectorId,
                JumpPointId = gate.JumpPointId,
                NewEntityId = connection.EntityId.Value,
            },
        };
        _logger.LogInformation(
            "[GateMigrationDiag] stage=enqueue-send tickMs={TickMs:R} utc={Utc:O} monoTicks={MonoTicks} monoHz={MonoHz} client={Client} from={From} to={To} gate={Gate} sourceX={X:R} sourceY={Y:R} sourceDepthM={Depth:R} sourceSpeedMps={Speed:R} actualRadiusM={Radius:R}",
            serverNowMs, DateTimeOffset.UtcNow, Stopwatch.GetTimestamp(), Stopwatch.Frequency,
            connection.ClientId, fromSectorId, edge.ToSectorId, gate.JumpPointId,
            oldPosition.X, oldPosition.Y, depth, speedSi, radius);
        // The migration message is queued before the destination's context config, F2 descriptor
        // and sky inputs, and the test hook sees it after queuing.
        _server.SendAsync(message.ToByteArray(), connection.Endpoint, OutboundKind.Control,
            true);
        _processor.SendContextConfig(connection);
        _processor.SendF2Descriptor(connection);
        MigrationMessageHookForTest?.Invoke(connection.ClientId, message.SectorMigration);
        _processor.SendSkyInputs(connection);
        _logger.LogInformation(
            "Sector migration: client {ClientId} через ворота {JumpPointId} сектора {From} → сектор {To} (ворота-близнец {Twin}), |v|={Speed:F1} м/с",
            connection.ClientId, gate.JumpPointId, fromSectorId, edge.ToSectorId,
            edge.ToJumpPointId, speedAfter);
    }

    private GameEntity[] JumpPointsOf(int sectorId, GameWorld world)
    {
        if (!_jumpPointsBySector.TryGetValue(sectorId, out var entities))
        {
            entities = world.Context.GetEntities(GameMatcher.JumpPoint);
            _jumpPointsBySector[sectorId] = entities;
        }
        return entities;
    }

    /// <summary>
    /// A linear scan over the cached gate array of the destination sector.
    /// </summary>
    private JumpPointComponent FindTwin(int sectorId, GameWorld world, int jumpPointId)
    {
        foreach (var e in JumpPointsOf(sectorId, world))
            if (e.jumpPoint.JumpPointId == jumpPointId)
                return e.jumpPoint;

        throw new InvalidOperationException(
            $"Ворота-близнец jumpPointId={jumpPointId} не найдены в секторе {sectorId} " +
            "(нарушен boot-инвариант InProcessGalaxyRouter).");
    }

    /// <summary>
    /// Counter-clockwise rotation by angleRad; for example, (1, 0) rotated by π/2 gives (0, 1).
    /// </summary>
    private static Vector2 Rotate(Vector2 v, float angleRad)
    {
        var cos = MathF.Cos(angleRad);
        var sin = MathF.Sin(angleRad);
        return new Vector2(v.X * cos - v.Y * sin, v.X * sin + v.Y * cos);
    }
}
