/*
 * Holds the center, annulus flag and inner and outer radii the river visuals need, copied either
 * from a sampled FieldGeometry or from a FieldState.
 */
using ALRALOR.Shared.Fields;
using ALRALOR.Shared.Math;

namespace ALRALOR.Game.Fields
{
    /// <summary>Actual R9 visual subset of river geometry, independent of presenter state.</summary>
    public readonly struct PlasmaRiverVisualGeometry
    {
        public Vector2 Center { get; }
        public bool IsAnnulus { get; }
        public double InnerRadiusM { get; }
        public double OuterRadiusM { get; }

        public PlasmaRiverVisualGeometry(FieldGeometry geometry)
        {
            Center = geometry.Center;
            IsAnnulus = geometry.IsAnnulus;
            InnerRadiusM = geometry.InnerRadiusM;
            OuterRadiusM = geometry.OuterRadiusM;
        }

        /// <summary>
        /// A FieldState is always treated as an annulus; its coordinates are narrowed to float
        /// without overflow checks.
        /// </summary>
        public PlasmaRiverVisualGeometry(FieldState state)
        {
            Center = new Vector2(
                unchecked((float)state.X),
                unchecked((float)state.Y));
            IsAnnulus = true;
            InnerRadiusM = state.Inner;
            OuterRadiusM = state.Outer;
        }
    }
}
