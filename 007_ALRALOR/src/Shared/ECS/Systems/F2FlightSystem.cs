/*
 * Advances ships bound to a power-thermal runtime by one fixed 1/30 s flight step per tick,
 * handing the physics to F2FlightStep and writing the result back onto the entity. Execute picks
 * live entities with the shared Stepped matcher. Step gathers kinematics, pilot input, ship
 * characteristics and store state into one F2FlightStepInput, commits the result to the store held
 * in F2GameAdapterOptions, then copies kinematics, control and mass onto components. Docked
 * (RideTop) entities are not stepped; their announcements in the same store are elapsed instead.
 */
using System;
using Entitas;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.PowerThermal;
using ALRALOR.Shared.PowerThermal.Flight;

namespace ALRALOR.Shared.ECS.Systems
{
    /// <summary>
    /// F2 adapter of <see cref="F2FlightStep"/> в tick. Шагает только F2-тела (PowerThermalRuntime);
    /// F1-тело адаптер не трогает.
    /// </summary>
    public sealed class F2FlightSystem : IExecuteSystem
    {
        private readonly GameContext _context;
        private readonly F2GameAdapterOptions _options;
        private readonly float _speedOfLight_mps;
        private readonly float _deltaTime;

        /// <summary>
        /// Component set required for stepping; RideTop and IsDestructed entities are excluded, so
        /// docked bindings reach only the second loop in Execute.
        /// </summary>
        static readonly Entitas.IMatcher<GameEntity> Stepped = Entitas.Matcher<GameEntity>.AllOf(
            Components.ComponentIds.Transform2D, Components.ComponentIds.Velocity, Components.ComponentIds.Momentum,
            Components.ComponentIds.Mass, Components.ComponentIds.ShipConfig, Components.ComponentIds.ControlState,
            Components.ComponentIds.FlightAssist, Components.ComponentIds.Health, Components.ComponentIds.PowerThermalRuntime)
            .NoneOf(Components.ComponentIds.IsDestructed, Components.ComponentIds.RideTop);

        /// <summary>
        /// Test snapshot of the exact step input/result (input is taken before CommitStep).
        /// </summary>
        internal static Action<GameEntity, F2FlightStepInput, F2FlightStepResult> StepRecorderForTests;

        public F2FlightSystem(GameContext context, F2GameAdapterOptions options, float speedOfLight_mps, float deltaTime)
        {
            // Construction fails for any other tick length, so this system cannot be built with
            // the 1/60 s step used by the other flight systems.
            if (!F2FlightStep.IsThirtyHz(deltaTime))
                throw new ArgumentException("F2 adapter исполняется только с шагом 1/30 с.", nameof(deltaTime));
            _context = context;
            _options = options ?? throw new ArgumentNullException(nameof(options));
            _speedOfLight_mps = speedOfLight_mps;
            _deltaTime = deltaTime;
        }
        public void Execute()
        {
            foreach (var e in _context.GetEntities(Stepped))
                if (StepsThisTick(e)) Step(e);
            // Second pass: entities docked via RideTop still have their announcements elapsed each
            // tick, but only when their binding points at this adapter's store; a foreign store is
            // skipped here instead of throwing as in Step.
            foreach (var entity in _context.GetEntities(Entitas.Matcher<GameEntity>.AllOf(
                         Components.ComponentIds.PowerThermalRuntime, Components.ComponentIds.RideTop)))
            {
                var runtime = entity.powerThermalRuntime;
                if (ReferenceEquals(runtime.Store, _options.Store))
                    _options.Store.ElapseDockedAnnouncements(runtime.Key);
            }
        }

        /// <summary>
        /// Stepped already requires Health, so the hasHealth test never decides the result;
        /// entities at 0 HP or below are skipped, while a NaN HP still steps because the comparison
        /// is negated.
        /// </summary>
        public static bool StepsThisTick(GameEntity entity)
            => Stepped.Matches(entity) && (!entity.hasHealth || !(entity.health.Current_HP <= 0f));

        void Step(GameEntity entity)
        {
            var runtime = entity.powerThermalRuntime;
            if (!ReferenceEquals(runtime.Store, _options.Store))
                throw new F2FlightRefusalException("FOREIGN_STORE", "binding сущности принадлежит другому store");
            var store = _options.Store;
            var key = runtime.Key;
            // The state version is read before the snapshot and passed to CommitStep together with
            // the snapshot's tickIndex, tying the commit to the state this input was built from.
            long baseVersion = store.StateVersion(key);
            var governor = store.Snapshot(key);
            var stepInput = new F2FlightStepInput
            {
                Profile = store.Profile(key),
                State = new F2FlightState
                {
                    ShipInstanceId = key.ShipInstanceId,
                    Governor = governor,
                    Kinematics = Kinematics(entity),
                    MassKg = entity.mass.Mass_kg,
                    InertiaKgm2 = entity.mass.Inertia_kgm2,
                    Adapter = store.AdapterState(key),
                    Durability = store.DurabilityState(key),
                },
                ExpectedShipInstanceId = key.ShipInstanceId,
                Pilot = Pilot(entity),
                Ttx = Ttx(entity),
                CPrime = _speedOfLight_mps,
                DeltaTime = _deltaTime,
                Environment = _options.Environment,
                RequestedMode = _options.RequestedMode,
                Announced = store.AnnouncedFor(key, _options.RequestedMode, _options.Environment),
            };
            // Verification is set on the input state only when the store reports the governor as
            // verified, paired with the profile's GovernorUnsafe value.
            if (store.GovernorVerified(key))
                stepInput.State.SetVerified(governor, stepInput.Profile.GovernorUnsafe);
            var result = F2FlightStep.Step(stepInput);
            StepRecorderForTests?.Invoke(entity, stepInput, result);
            store.CommitStep(key, governor.tickIndex, baseVersion, result);
            // Announce runs only after CommitStep returns; if the commit throws, neither the
            // announcement nor any entity component is updated.
            store.Announce(key, _options.RequestedMode, _options.Environment);

            var next = result.Next.Kinematics;
            entity.ReplaceControlState(result.CommandThrust, result.CommandStrafeX, result.CommandStrafeY, result.CommandYawInput);
            entity.ReplaceMomentum(next.LinearMomentum, next.AngularMomentum);
            entity.ReplaceVelocity(next.LinearVelocity, next.AngularVelocity);
            entity.ReplaceTransform2D(next.Position, next.Rotation);
            entity.ReplaceTurnDir(next.TurnDir);
            // Mass and inertia are written into the existing Mass component instead of through a
            // Replace call, so no replaced event is raised for them.
            entity.mass.Mass_kg = result.Next.MassKg;
            entity.mass.Inertia_kgm2 = result.Next.InertiaKgm2;
        }

        /// <summary>
        /// An entity without TurnDir is treated as turn direction 1.
        /// </summary>
        Physics.ShipKinematicState Kinematics(GameEntity entity) => F2FlightInputs.Kinematics(
            entity.transform2D.Position, entity.transform2D.Rotation, entity.momentum.Linear,
            entity.momentum.Angular, entity.hasTurnDir ? entity.turnDir.Value : 1, entity.velocity.Linear,
            entity.velocity.Angular, entity.mass.Mass_kg, entity.mass.Inertia_kgm2, _speedOfLight_mps);

        /// <summary>
        /// Reads the last pilot input stored on FlightAssist; CollisionStun is forwarded only as a
        /// flag, and the values are not zeroed here.
        /// </summary>
        internal static F2PilotInput Pilot(GameEntity entity)
        {
            var runtimeFlight = entity.flightAssist;
            return F2FlightInputs.Pilot(runtimeFlight.LastPilotThrust, runtimeFlight.LastPilotStrafe_X,
                runtimeFlight.LastPilotStrafe_Y, runtimeFlight.LastPilotYawKind, runtimeFlight.LastPilotYaw_Input,
                runtimeFlight.Enabled, entity.hasCollisionStun);
        }

        internal static F2FlightTtx Ttx(GameEntity entity)
            => F2FlightInputs.Ttx(entity.shipConfig.Config, entity.mass.Mass_kg, entity.mass.Inertia_kgm2,
                CargoMassSystem.DryPlusCargoKg(entity));
    }
}
