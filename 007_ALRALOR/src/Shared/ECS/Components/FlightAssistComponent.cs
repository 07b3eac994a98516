using Entitas;
using ALRALOR.Shared.Physics;

namespace ALRALOR.Shared.ECS.Components
{
    /// <summary>Flight-assist switch and the pilot's last raw input (ADR-044 P-1).</summary>
    public sealed class FlightAssistComponent : IComponent
    {
        public bool Enabled;
        public float LastPilotThrust;
        public float LastPilotStrafe_X;
        public float LastPilotStrafe_Y;
        /// <summary>Torque fraction or heading in radians, as LastPilotYawKind says.</summary>
        public float LastPilotYaw_Input;
        public YawCommandKind LastPilotYawKind;
    }
}
