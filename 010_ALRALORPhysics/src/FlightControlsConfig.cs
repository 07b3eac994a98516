/*
 * Keeps steering and mouse tuning in an editable asset and turns it into the two parameter sets
 * the controllers take. Each field starts at a default constant of AttitudeControllerParams or
 * SteeringWheelParams. The static methods copy the fields into those constructors, and a null
 * asset yields each type's own Default instead.
 */
using ALRALOR.Input;
using UnityEngine;

namespace ALRALOR.Physics
{
    /// <summary>
    /// Steering tuning of PilotInputController (attitude controller and steering wheel) and the
    /// mouse defaults the keybindings screen offers. Defaults are the canonical measured values.
    /// </summary>
    [CreateAssetMenu(fileName = "FlightControlsConfig", menuName = "U2/Input/Flight Controls Config")]
    public sealed class FlightControlsConfig : ScriptableObject
    {
        /// <summary>
        /// MouseSensitivityX and MaxMouseDeltaPx go into both parameter sets, so changing either
        /// one affects the attitude controller and the steering wheel together.
        /// </summary>
        [Header("Mouse")]
        [SerializeField] private float mouseSensitivityX = SteeringWheelParams.DefaultMouseSensitivityX;
        /// <summary>
        /// Neither mapping method copies this flag; it is read only through MouseInvertY.
        /// </summary>
        [SerializeField] private bool mouseInvertY;
        /// <summary>
        /// Only ToAttitudeParams uses this value.
        /// </summary>
        [SerializeField] private float mouseYawRadPerPx = AttitudeControllerParams.DefaultMouseYawRadPerPx;
        [SerializeField] private float maxMouseDeltaPx = SteeringWheelParams.DefaultMaxMouseDeltaPx;
        /// <summary>
        /// Deadzone and max distance go only into ToSteeringWheelParams.
        /// </summary>
        [SerializeField] private float mouseDeadzonePx = SteeringWheelParams.DefaultMouseDeadzonePx;
        [SerializeField] private float mouseMaxDistPx = SteeringWheelParams.DefaultMouseMaxDistPx;

        [Header("Steering wheel")]
        [SerializeField] private float wheelReturnRate = SteeringWheelParams.DefaultWheelReturnRate;
        [SerializeField] private float wheelSafetyReturnRate = SteeringWheelParams.DefaultWheelSafetyReturnRate;
        [SerializeField] private float keyboardYawRate = SteeringWheelParams.DefaultKeyboardYawRate;

        public float MouseSensitivityX => mouseSensitivityX;
        public bool MouseInvertY => mouseInvertY;
        public float MouseYawRadPerPx => mouseYawRadPerPx;
        public float MaxMouseDeltaPx => maxMouseDeltaPx;
        public float MouseDeadzonePx => mouseDeadzonePx;
        public float MouseMaxDistPx => mouseMaxDistPx;
        public float WheelReturnRate => wheelReturnRate;
        public float WheelSafetyReturnRate => wheelSafetyReturnRate;
        public float KeyboardYawRate => keyboardYawRate;
    }

    /// <summary>
    /// The methods take the config as a plain argument and are called as static methods. Unity's
    /// overloaded null check also treats a destroyed asset as missing.
    /// </summary>
    public static class FlightControlsConfigExtensions
    {
        /// <summary>A missing config gives the controller's defaults.</summary>
        public static AttitudeControllerParams ToAttitudeParams(FlightControlsConfig config)
            => config == null
                ? AttitudeControllerParams.Default
                : new AttitudeControllerParams(config.MouseYawRadPerPx, config.MouseSensitivityX, config.MaxMouseDeltaPx);

        /// <summary>
        /// The arguments are all floats and positional, so they must follow the constructor's
        /// order: return rate, safety rate, keyboard yaw, deadzone, max distance, sensitivity, max
        /// delta. A swapped pair still compiles.
        /// </summary>
        public static SteeringWheelParams ToSteeringWheelParams(FlightControlsConfig config)
            => config == null
                ? SteeringWheelParams.Default
                : new SteeringWheelParams(config.WheelReturnRate, config.WheelSafetyReturnRate, config.KeyboardYawRate,
                    config.MouseDeadzonePx, config.MouseMaxDistPx, config.MouseSensitivityX, config.MaxMouseDeltaPx);
    }
}
