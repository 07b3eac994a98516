using Entitas;
using ALRALOR.Shared.Math;

namespace ALRALOR.Shared.ECS.Components
{
    /// <summary>Linear (m/s) and angular (rad/s) velocity.</summary>
    public sealed class VelocityComponent : IComponent
    {
        public Vector2 Linear;
        public float Angular;
    }
}
