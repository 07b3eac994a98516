using Entitas;
using ALRALOR.Shared.Math;

namespace ALRALOR.Shared.ECS.Components
{
    /// <summary>An abandoned platform (ADR-030 FS.5).</summary>
    public sealed class AbandonedPlatformComponent : IComponent
    {
        /// <summary>
        /// Units follow the field suffixes: degrees for rotation, metres for size.
        /// </summary>
        public Vector2 Position;
        public float Rotation_deg;
        public float Size_m;
    }
}
