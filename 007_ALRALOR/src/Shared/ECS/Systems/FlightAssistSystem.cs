/*
 * Turns each ship's last recorded pilot input into a ControlState by running it through
 * FlightAssistLaw with parameters rebuilt from the ship config, mass and inertia every tick.
 * Entities with a PowerThermalRuntime, RideTop or IsDestructed component are excluded and left
 * untouched.
 */
using Entitas;
using ALRALOR.Shared.ECS.Components;

namespace ALRALOR.Shared.ECS.Systems
{
    /// <summary>
    /// Flight Assist: применяет FlightAssistLaw к последнему вводу пилота и пишет ControlState.
    /// Тяга и страфе X берутся из закона, страфе Y и yaw — из ввода пилота
    /// (при HeadingTarget yaw-ввод обнуляется).
    /// </summary>
    public class FlightAssistSystem : IExecuteSystem
    {
        private readonly GameContext _context;
        private readonly float _deltaTime;

        /// <summary>
        /// The deltaTime default of 1/60 s is the step length handed to FlightAssistLaw.Apply.
        /// </summary>
        public FlightAssistSystem(GameContext context, float speedOfLight_mps = 5000f, float deltaTime = 1f / 60f)
        {
            _context = context;
            _deltaTime = deltaTime;
        }

        public void Execute()
        {
            var entities = _context.GetEntities(Entitas.Matcher<GameEntity>.AllOf(
                Components.ComponentIds.Mass,
                Components.ComponentIds.Momentum,
                Components.ComponentIds.Velocity,
                Components.ComponentIds.Transform2D,
                Components.ComponentIds.ShipConfig,
                Components.ComponentIds.FlightAssist,
                Components.ComponentIds.ControlState)
                .NoneOf(Components.ComponentIds.IsDestructed,
                    Components.ComponentIds.RideTop,
                    Components.ComponentIds.PowerThermalRuntime));

            foreach (var entity in entities)
            {
                var flight = entity.flightAssist;
                // In HeadingTarget mode LastPilotYaw_Input holds a heading rather than a torque
                // fraction, so yaw input is zeroed and the raw, unclamped value is passed as
                // YawHeadingRad.
                bool yawHoldCancel = flight.LastPilotYawKind == Physics.YawCommandKind.HeadingTarget;
                // Clamp01 limits to [-1, 1], not [0, 1]: -1.4 becomes -1 and 0.3 stays 0.3.
                float thrust = Clamp01(flight.LastPilotThrust);
                float strafeX = Clamp01(flight.LastPilotStrafe_X);
                float strafeY = Clamp01(flight.LastPilotStrafe_Y);
                float yawInput = yawHoldCancel ? 0f : Clamp01(flight.LastPilotYaw_Input);
                var linear = new Physics.ShipControl
                {
                    Thrust = thrust,
                    StrafeX = strafeX,
                    StrafeY = strafeY,
                    YawKind = flight.LastPilotYawKind,
                    YawInput = yawInput,
                    YawHeadingRad = flight.LastPilotYaw_Input,
                };
                var physicsParams = Physics.ShipParamsBuilder.Build(entity.shipConfig.Config, entity.mass.Mass_kg, entity.mass.Inertia_kgm2);
                var assistParams = Physics.ShipParamsBuilder.BuildFlightAssist(entity.shipConfig.Config);
                var assisted_control = Physics.FlightAssistLaw.Apply(in linear, entity.velocity.Linear,
                    entity.transform2D.Rotation, in physicsParams, in assistParams,
                    _deltaTime, flight.Enabled);
                // ControlState is replaced as a whole, so values written to it earlier in the same
                // tick are overwritten.
                entity.ReplaceControlState(assisted_control.Thrust, assisted_control.StrafeX, strafeY, yawInput);
            }
        }

        private static float Clamp01(float value)
            => value > 1f ? 1f : (value < -1f ? -1f : value);
    }
}
