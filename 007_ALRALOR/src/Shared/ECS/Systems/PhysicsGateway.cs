using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.Math;
using ALRALOR.Shared.Physics;
using ALRALOR.Shared.Ships;

namespace ALRALOR.Shared.ECS.Systems
{
    /// <summary>
    /// Adapter from the ECS control component and a ship config to the shared flight model
    /// (ShipForces), so the server and the shared integrator compute force and torque one way.
    /// </summary>
    public static class PhysicsGateway
    {
        /// <summary>A copy of the control with every axis held in [−1, 1]; the component itself is not changed.</summary>
        public static ControlStateComponent ClampControl(ControlStateComponent control) => new ControlStateComponent
        {
            Thrust = Clamp(control.Thrust),
            Strafe_X = Clamp(control.Strafe_X),
            Strafe_Y = Clamp(control.Strafe_Y),
            Yaw_Input = Clamp(control.Yaw_Input),
        };

        /// <summary>World force, N, at the config's passport figures.</summary>
        public static Vector2 ComputeForce(ControlStateComponent control, ShipConfig config, float rotation)
        {
            var shipControl = ToShipControl(control);
            var p = ShipParamsBuilder.FromShipConfig(config);
            return ShipForces.ComputeForce(in shipControl, in p, rotation);
        }

        /// <summary>Yaw torque, N·m, in torque-fraction mode at the config's passport figures.</summary>
        public static float ComputeTorque(ControlStateComponent control, ShipConfig config, float angularVelocity, float dt)
        {
            var shipControl = ToShipControl(control);
            var p = ShipParamsBuilder.FromShipConfig(config);
            return ShipForces.ComputeTorque(in shipControl, in p, angularVelocity, dt);
        }

        private static ShipControl ToShipControl(ControlStateComponent control) => new ShipControl
        {
            Thrust = control.Thrust,
            StrafeX = control.Strafe_X,
            StrafeY = control.Strafe_Y,
            YawKind = YawCommandKind.TorqueFraction,
            YawInput = control.Yaw_Input,
        };

        private static float Clamp(float value) => value > 1f ? 1f : (value < -1f ? -1f : value);
    }
}
