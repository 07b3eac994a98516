/*
 * Holds small visual helpers: flow direction as a world-space sign, and two ways of deriving an
 * animation clock from validated time.
 */
using System;
using ALRALOR.Network;
using ALRALOR.Shared.Fields;
using ALRALOR.Shared.Math;
using UnityEngine;

namespace ALRALOR.Game.Fields
{
    /// <summary>Pure visual math; Unity classification alone maps directions.</summary>
    public static class PlasmaRiverVisualMath
    {
        /// <summary>
        /// Samples wind at the mid-radius point to the right of the center, maps its direction into
        /// world space and returns +1 when it points toward Vector3.left and -1 when it points
        /// away; a zero dot product also yields +1 under Mathf.Sign.
        /// </summary>
        public static float UnityFlowSign(EnvironmentDataset source, int index, double time)
        {
            FieldGeometry geometry = FieldGeometrySampler.Geometry(source, index, time);
            var probe = new ALRALOR.Shared.Math.Vector2(
                geometry.Center.X + unchecked((float)((geometry.InnerRadiusM + geometry.OuterRadiusM)
                    * 0.5)),
                geometry.Center.Y);
            ALRALOR.Shared.Math.Vector2 direction = FieldGeometrySampler.Sample(
                source, index, new EnvironmentQuery(probe, time)).Wind.Value.Direction;
            UnityEngine.Vector3 worldFlow = PlaneMapping.PlanePositionToWorld(direction.X, direction.Y, 0f);
            return Mathf.Sign(UnityEngine.Vector3.Dot(worldFlow, UnityEngine.Vector3.left));
        }

        public static double BurnTime(double time)
        {
            PlasmaRiverVisualEvents.ValidateTime(time);
            // Uses the same 2560-unit wrap as TransportPhase.
            return time % 2560.0;
        }

        public static double TransportTime(double time, bool locked)
        {
            PlasmaRiverVisualEvents.ValidateTime(time);
            // Locking freezes transport at time zero, not at the current time.
            return locked ? 0.0 : time;
        }
    }
}
