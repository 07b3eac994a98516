using Entitas;
using ALRALOR.Shared.Math;

namespace ALRALOR.Shared.ECS.Components
{
    /// <summary>Linear and angular momentum, the state the relativistic integrator advances.</summary>
    public sealed class MomentumComponent : IComponent
    {
        public Vector2 Linear;
        public float Angular;
    }
}
