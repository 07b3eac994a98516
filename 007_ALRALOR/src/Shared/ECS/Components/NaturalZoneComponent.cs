/*
 * Data for one natural zone: id and type, a circular area by centre and radius, a visibility
 * range, a seed and a density hint.
 */
using Entitas;
using ALRALOR.Shared.Math;

namespace ALRALOR.Shared.ECS.Components
{
    /// <summary>A natural zone of the sector (ADR-030 FS.5).</summary>
    public sealed class NaturalZoneComponent : IComponent
    {
        public int ZoneId;
        public NaturalZoneType ZoneType;
        public Vector2 Center;
        public float Radius_m;
        public float VisibilityRange_m;
        public int Seed;
        public float DensityHint;
    }
}
