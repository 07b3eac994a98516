using Entitas;

namespace ALRALOR.Shared.ECS.Components
{
    /// <summary>Control input of this tick, after flight assist.</summary>
    public sealed class ControlStateComponent : IComponent
    {
        public float Thrust;
        public float Strafe_X;
        public float Strafe_Y;
        public float Yaw_Input;
    }
}
