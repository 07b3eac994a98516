/*
 * Sector-wide data with no logic: id, name (empty by default), radius, boundary mode, and the
 * activation distance, maximum return acceleration and curve exponent that shape the boundary.
 */
using Entitas;
using ALRALOR.Shared.Config;

namespace ALRALOR.Shared.ECS.Components
{
    /// <summary>Sector singleton: id, name, radius and boundary (ADR-030).</summary>
    public sealed class SectorConfigComponent : IComponent
    {
        public int SectorId;
        public string Name = string.Empty;
        public float Radius_m;
        public BoundaryMode BoundaryMode;
        public float BoundaryActivationDistance_m;
        public float BoundaryMaxReturnAccel_mps2;
        public float BoundaryCurveExponent;
    }
}
