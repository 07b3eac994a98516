using Entitas;
using ALRALOR.Shared.Math;

namespace ALRALOR.Shared.ECS.Components
{
    /// <summary>Position and heading in the sector plane.</summary>
    public sealed class Transform2DComponent : IComponent
    {
        public Vector2 Position;
        /// <summary>Heading in radians.</summary>
        public float Rotation;
    }
}
