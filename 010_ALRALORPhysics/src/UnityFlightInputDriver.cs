using UnityEngine.InputSystem;
using ALRALOR.Input;

namespace ALRALOR.Physics
{
    /// <summary>
    /// New Input System (UnityEngine.InputSystem) драйвер для IFlightInputDriver.
    /// Инжектится уже созданными InputAction, чей enable/disable
    /// жизненный цикл управляется хостом. Сам драйвер этими InputAction не владеет.
    /// Old Input Manager (UnityEngine.Input.*) не используется.
    /// </summary>
    public sealed class UnityFlightInputDriver : IFlightInputDriver
    {
        readonly InputAction thrust;
        readonly InputAction strafe;
        readonly InputAction brake;
        readonly InputAction keyboardYaw;
        readonly InputAction mouseYaw;

        public UnityFlightInputDriver(
            InputAction thrust,
            InputAction strafe,
            InputAction brake,
            InputAction keyboardYaw,
            InputAction mouseYaw)
        {
            this.thrust = thrust;
            this.strafe = strafe;
            this.brake = brake;
            this.keyboardYaw = keyboardYaw;
            this.mouseYaw = mouseYaw;
        }

        /// <summary>
        /// Null actions read as neutral input; the last three sample fields are always 0 or false
        /// from this driver.
        /// </summary>
        public FlightInputSample Read() => new FlightInputSample(
            thrust?.ReadValue<float>() ?? 0f,
            strafe?.ReadValue<float>() ?? 0f,
            brake?.IsPressed() ?? false,
            mouseYaw?.ReadValue<float>() ?? 0f,
            keyboardYaw?.ReadValue<float>() ?? 0f,
            0f,
            false,
            false);
    }
}
