/*
 * Moves a player's active seat from one ship of an owned fleet to another. The live entity's state
 * is captured into an independent ContractProgressSnapshot candidate, and the target ship is
 * marked active in that candidate. An entity for the target is then built in its sector's world,
 * and the candidate is published through ContractProgressCommit, with pilot data copied inside the
 * commit callback. Switch and ReplaceRetired both end in ActivateCandidate. If binding or commit
 * throws, the new entity is unbound and destroyed and the source survives; only after success is
 * the source unbound and destroyed.
 */
using System;
using System.Collections.Generic;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.Math;
using ALRALOR.Shared.Personal;
using ALRALOR.Shared.Physics;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.ECS.Systems;
using ALRALOR.Shared.Ships;

namespace ALRALOR.Shared.ECS
{
    /// <summary>
    /// Общий кандидат из ContractProgressSnapshot → entity целевого борта флота.
    /// Публикация кандидата идёт через ContractProgressCommit.
    /// </summary>
    public sealed class FleetActivation
    {
        /// <summary>
        /// Resolves the world by sector id, which is taken from the target ship's saved pose.
        /// </summary>
        private readonly Func<int, GameWorld> _world;
        private readonly IContractProgressStore _store;
        /// <summary>
        /// Null selects the legacy path: no F2 key is built, LastDock is not rewritten, and any
        /// source that carries a powerThermalRuntime is refused.
        /// </summary>
        private readonly F2FleetBinding _f2;
        /// <summary>
        /// Optional hook, called inside the commit callback after CopyPilot, with the target world
        /// and the new entity.
        /// </summary>
        private readonly Action<GameWorld, GameEntity> _contextAdmission;

        public FleetActivation(Func<int, GameWorld> world, IContractProgressStore store = null, F2FleetBinding f2 = null, Action<GameWorld, GameEntity> contextAdmission = null)
        {
            _world = world;
            _store = store;
            _f2 = f2;
            _contextAdmission = contextAdmission;
        }

        /// <summary>Снимает состояние активного борта (груз, здоровье, flight assist, оглушение, поза)
        /// в данные флота.</summary>
        public static void CaptureActive(GameEntity entity, int sectorId)
        {
            // Entities without an owned fleet are left as they are; nothing is written.
            if (!entity.hasOwnedFleet)
            {
                return;
            }
            // Writes into the record of whichever ship is currently active, so the capture must
            // happen before ActiveShipInstanceId changes. The entity must carry cargoHold, health,
            // flightAssist, transform2D and velocity; missing turnDir defaults to 1 and missing
            // stun to zero.
            var ship = entity.ownedFleet.State.Ship(entity.ownedFleet.State.ActiveShipInstanceId);
            ship.Cargo = new Dictionary<string, float>(entity.cargoHold.Bay.Contents);
            ship.CapacityScu = entity.cargoHold.Bay.CapacityScu;
            ship.Health = entity.health.Current_HP;
            ship.MaxHealth = entity.health.Max_HP;
            ship.FlightAssistEnabled = entity.flightAssist.Enabled;
            ship.TurnDirection = entity.hasTurnDir ? entity.turnDir.Value : 1;
            ship.CollisionStunSeconds = entity.hasCollisionStun ? entity.collisionStun.TimeLeft_s : 0f;
            ship.CollisionEnergyJ = entity.hasCollisionStun ? entity.collisionStun.CollisionEnergy_J : 0f;
            // Any location state other than InFlight counts as docked, and only then is the
            // station id stored; an in-flight ship stores station 0.
            var docked = entity.hasLocationContext && entity.locationContext.State != Components.LocationState.InFlight;
            ship.Pose = new PersonalShipPose(sectorId, entity.transform2D.Position.X, entity.transform2D.Position.Y, entity.transform2D.Rotation, entity.velocity.Linear.X, entity.velocity.Linear.Y, entity.velocity.Angular, docked, docked ? entity.locationContext.StationIdOrZero : 0);
            ship.MapVersion = 2;
            // ControlVersion НЕ оборачивается тут: это флот целиком, а не один борт.
            F2FleetCapture.Fill(entity.ownedFleet.State, entity, true);
        }

        /// <summary>Готовит кандидат: фиксирует целевой борт и слепок активного, билдит entity
        /// целевого борта и переносит в неё пилотский слепок. Исключение — до публикации.</summary>
        public GameEntity Switch(GameEntity source, int sourceSectorId, string instanceId, double serverNowMs)
        {
            // Selecting the ship that is already active is a no-op: the same entity is returned,
            // with no version bump and no commit.
            if (source.ownedFleet.State.ActiveShipInstanceId == instanceId)
            {
                return source;
            }
            // A dead ship, or one mid-docking or mid-undocking, is refused before any state is
            // touched.
            if (source.health.Current_HP <= 0f || (source.hasLocationContext && (source.locationContext.State == Components.LocationState.Docking || source.locationContext.State == Components.LocationState.Undocking)))
            {
                throw new InvalidOperationException("Пересадка ожидает завершения атомарного перехода.");
            }
            if (source.hasPowerThermalRuntime)
            {
                // The source's F2 entry is reconciled at the current server time, with
                // milliseconds truncated to long, before the candidate is captured.
                source.powerThermalRuntime.Store.Reconcile(source.powerThermalRuntime.Key, source, (long)serverNowMs);
            }
            var candidate = CaptureCandidate(source, sourceSectorId);
            var fleet = candidate.Fleet;
            // Only the candidate's fleet is edited; the live fleet on the source stays unchanged
            // until commit.
            fleet.ActiveShipInstanceId = instanceId;
            // Checked arithmetic makes an overflow at ulong max throw instead of wrapping to 0,
            // and this still happens before anything is published. A normal step goes from 5 to 6.
            fleet.ControlVersion = checked(fleet.ControlVersion + 1UL);
            return ActivateCandidate(source, candidate, instanceId, serverNowMs);
        }

        /// <summary>Готовит независимый кандидат без публикации: снимок активного борта пишется
        /// во флот кандидата, живое состояние флота восстанавливается.</summary>
        public static ContractProgressSnapshot CaptureCandidate(GameEntity source, int sourceSectorId)
        {
            // CaptureActive writes into whatever fleet entity.ownedFleet.State points at, so that
            // pointer is swapped to the candidate's fleet for the duration of the capture.
            var candidate = ContractProgressSnapshot.Capture(source);
            var liveFleet = source.ownedFleet.State;
            try
            {
                source.ownedFleet.State = candidate.Fleet;
                CaptureActive(source, sourceSectorId);
            }
            finally
            {
                // The live fleet is restored even if CaptureActive throws.
                source.ownedFleet.State = liveFleet;
            }
            return candidate;
        }

        /// <summary>Замена взорванного борта: кандидат активируется тем же путём, что и пересадка,
        /// затем F2-состояние старого борта снимается из store.</summary>
        public GameEntity ReplaceRetired(GameEntity source, ContractProgressSnapshot candidate, double serverNowMs)
        {
            // The old key is read first because ActivateCandidate destroys the source. This
            // requires the source to have a powerThermalRuntime and _f2 to be non-null.
            var oldKey = source.powerThermalRuntime.Key;
            // The target comes from the candidate's own ActiveShipInstanceId; unlike Switch, no
            // version bump happens here.
            var replacement = ActivateCandidate(source, candidate, candidate.Fleet.ActiveShipInstanceId, serverNowMs);
            // The old store entry is removed only after activation succeeds; a throw above leaves
            // it in place.
            _f2.Store.Remove(oldKey);
            return replacement;
        }

        private GameEntity ActivateCandidate(GameEntity source, ContractProgressSnapshot next, string instanceId, double serverNowMs)
        {
            // A target without a pose throws before the world is looked up.
            var target = next.Fleet.Ship(instanceId);
            var pose = target.Pose ?? throw new InvalidOperationException("Борт не размещён в мире.");
            var world = _world(pose.SectorId);
            var shipConfig = FixedShipPresets.Resolve(target.PresetId, target.PresetRevision, target.HullId);
            // The F2 key pairs the binding's session generation with the target instance id.
            F2RuntimeKey? f2Target = _f2 == null ? (F2RuntimeKey?)null : new F2RuntimeKey(_f2.SessionGeneration, instanceId);
            // If the source belongs to a store other than the one passed in, or no store is
            // passed, the switch is refused before any mutation.
            if (source.hasPowerThermalRuntime && (_f2 == null || !ReferenceEquals(_f2.Store, source.powerThermalRuntime.Store)))
            {
                // Источник привязан к F2 через компонент, но маршрут пересадки не передаёт
                // его store: пересадка отказывает до любой мутации.
                throw new InvalidOperationException("F2: источник связан, а маршрут пересадки не передаёт его store — пересадка отказана.");
            }
            if (f2Target.HasValue)
            {
                // F2-путь: состояние целевого борта обязано быть подготовлено до бинда.
                if (!_f2.Store.Contains(f2Target.Value))
                {
                    throw new InvalidOperationException("F2: состояние борта цели не подготовлено — пересадка отказана (ленивого refill нет).");
                }
                // Bindability is checked in the target world before any entity is created.
                _f2.Store.EnsureBindable(world, f2Target.Value);
            }
            // LastDock is rewritten only on the F2 path and only when the target starts docked.
            if (_f2 != null && pose.Docked)
            {
                // F2-путь: точка последней стыковки берётся из стыковки, с которой стартует новый борт.
                next.Session.LastDock = new PilotLastDock { SectorId = pose.SectorId, StationId = pose.StationId };
            }
            // Session cargo becomes a copy of the target ship's stored cargo, not the source's.
            next.Session.Cargo = new Dictionary<string, float>(target.Cargo);
            var materialized = Materialize(world, source.playerOwned.PlayerId, target, shipConfig, serverNowMs);
            try
            {
                if (f2Target.HasValue)
                {
                    _f2.Store.Bind(world, materialized, f2Target.Value);
                }
                // The callback receives the committed snapshot, so pilot data is applied only from
                // what was actually published.
                ContractProgressCommit.Commit(_store, next, null, committed =>
                {
                    CopyPilot(source, materialized, committed, serverNowMs);
                    _contextAdmission?.Invoke(world, materialized);
                });
            }
            catch
            {
                // Rollback order matters: the new entity is unbound from the store first and then
                // destroyed. The exception is rethrown with its original stack.
                if (materialized.hasPowerThermalRuntime)
                {
                    materialized.powerThermalRuntime.Store.Unbind(materialized);
                }
                materialized.Destroy();
                throw;
            }
            if (f2Target.HasValue)
            {
                // Reconciliation of the new ship happens only after a successful commit.
                _f2.Store.Reconcile(f2Target.Value, materialized, (long)serverNowMs);
            }
            if (source.hasPowerThermalRuntime)
            {
                // The source is unbound from its own store and destroyed only after the
                // replacement is committed.
                source.powerThermalRuntime.Store.Unbind(source);
            }
            source.Destroy();
            return materialized;
        }

        /// <summary>
        /// Rebuilds a ship entity from stored data and throws if the ship has no pose.
        /// </summary>
        public static GameEntity Materialize(GameWorld world, int playerId, OwnedShipData ship, ShipConfig config, double nowMs)
        {
            var pose = ship.Pose ?? throw new InvalidOperationException("Поза борта отсутствует.");
            var entity = EntityFactory.CreateShip(world.Context, config, new Vector2(pose.X, pose.Y), pose.Heading, playerId);
            // Session acceptance runs before the saved values are applied, so the Replace calls
            // below determine the final velocity, health and other state.
            new SessionLifecycleSystem(world.Context, null).OnConnectionAccepted(entity, string.Empty, config, nowMs);
            entity.ReplaceVelocity(new Vector2(pose.VelocityX, pose.VelocityY), pose.AngularVelocity);
            // Linear momentum is computed relativistically from velocity, mass and the world's
            // speed of light. Angular momentum is angular velocity times inertia, for example 0.5
            // rad/s × 1000 kg·m² = 500.
            entity.ReplaceMomentum(RelativisticMath.VelocityToMomentum(entity.velocity.Linear, entity.mass.Mass_kg, world.SpeedOfLight), pose.AngularVelocity * entity.mass.Inertia_kgm2);
            entity.cargoHold.Bay.Contents = new Dictionary<string, float>(ship.Cargo);
            // Cargo mass is refreshed after the contents are replaced.
            CargoMassSystem.Refresh(entity);
            entity.ReplaceHealth(ship.Health, ship.MaxHealth);
            entity.ReplaceFlightAssist(ship.FlightAssistEnabled);
            // Held pilot input is zeroed, so the new ship starts with no carried-over controls.
            entity.SetLastPilotInput(0f, 0f, 0f, 0f);
            entity.ReplaceTurnDir(ship.TurnDirection);
            // Stun is added only when time remains.
            if (ship.CollisionStunSeconds > 0f)
            {
                entity.AddCollisionStun(ship.CollisionStunSeconds, ship.CollisionEnergyJ);
            }
            if (pose.Docked)
            {
                // A docked pose restores the Docked state at its station and also adds a docking
                // lock.
                entity.ReplaceLocationContext(Components.LocationState.Docked, pose.StationId, nowMs, null);
                entity.AddDockingLock();
            }
            return entity;
        }

        public static void CopyPilot(GameEntity source, GameEntity target, ContractProgressSnapshot snapshot, double nowMs)
        {
            // Applies the committed snapshot first; the fields below then overwrite or extend it
            // from the source entity.
            snapshot.Apply(target, nowMs);
            // The contract clock is carried over only when both entities hold a contract.
            if (source.hasActiveContract && target.hasActiveContract)
            {
                target.activeContract.DeadlineGameTimeS = source.activeContract.DeadlineGameTimeS;
                target.activeContract.LastClockTimeMs = source.activeContract.LastClockTimeMs;
            }
            target.pilotIdentity.PilotName = source.pilotIdentity.PilotName;
            target.pilotIdentity.SessionGuid = source.pilotIdentity.SessionGuid;
            // The FTUE flag is mirrored in both directions, whereas FtueAuroraDocked is only ever
            // added, never removed.
            if (!source.hasIsInFtue && target.hasIsInFtue)
            {
                target.RemoveIsInFtue();
            }
            if (source.hasIsInFtue && !target.hasIsInFtue)
            {
                target.AddIsInFtue();
            }
            if (source.hasFtueAuroraDocked && !target.hasFtueAuroraDocked)
            {
                target.AddFtueAuroraDocked();
            }
            // Without a source target, the new entity keeps whatever current target it already
            // has.
            if (source.hasCurrentTarget)
            {
                var currentTarget = source.currentTarget;
                target.ReplaceCurrentTarget(currentTarget.Kind, currentTarget.ProjectId, currentTarget.ContractId);
            }
            if (source.hasRestorationProjects)
            {
                var projects = source.restorationProjects;
                // Projects are deep-copied, so the two entities share no lists or dictionaries.
                var copiedProjects = projects.Projects.ConvertAll(entry => new RestorationProjectEntry(entry.ProjectId, entry.LogicalObjectId, new Dictionary<string, string>(entry.NameByLocale), entry.ObjectKind, entry.SectorId, entry.Requirements.ConvertAll(requirement => new RestorationRequirementEntry(requirement.ResourceId, requirement.Required, requirement.Contributed, requirement.AvailableInDemo)), entry.WorldObjectKey, entry.InteractionRangeM) { IsCompleted = entry.IsCompleted });
                // The current project id is kept only if CanBeTarget accepts it; otherwise 0 is
                // stored.
                target.AddRestorationProjects(copiedProjects, projects.CanBeTarget(projects.CurrentProjectId) ? projects.CurrentProjectId : 0);
            }
        }
    }
}
