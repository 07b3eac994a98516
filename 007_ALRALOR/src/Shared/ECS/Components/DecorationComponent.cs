using Entitas;
using ALRALOR.Shared.Math;

namespace ALRALOR.Shared.ECS.Components
{
    /// <summary>A decoration object (ADR-031 §7).</summary>
    public sealed class DecorationComponent : IComponent
    {
        public int Id;
        public Vector2 Position;
        public float Rotation_deg;
        /// <summary>
        /// Starts as an empty string rather than null.
        /// </summary>
        public string VisualProfile = string.Empty;
        public float Size_m;
    }
}
