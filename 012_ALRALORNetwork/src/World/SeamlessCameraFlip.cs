using System.Collections.Generic;

using UnityEngine;

namespace ALRALOR.Network.World
{
    /// <summary>
    /// Bridge between the camera transition state machine and the pure
    /// <see cref="PreviewCameraPose"/> math. Given the source gate a
    /// jump-teleport straddled, the destination sector's gate twin (via
    /// <see cref="GateTwinResolver"/>), and the current camera pose, fill in a
    /// <see cref="SeamlessPortalContext"/> and convert the camera in place to
    /// its mirror-image pose on the destination's side of the gate plane.
    /// </summary>
    public static class SeamlessCameraFlip
    {
        public static bool TryResolveContext(
            IEnumerable<JumpGateSnapshot> gates,
            SectorPreviewStore previews,
            int jumpPointId,
            out SeamlessPortalContext context)
        {
            // The resolver finds the partner gate for the gate whose id
            // matches jumpPointId.
            context = default(SeamlessPortalContext);
            // Ids of 0 or below never match a gate and return false right away.
            if (gates == null) return false;
            if (jumpPointId <= 0) return false;

            foreach (var src in gates)
            {
                // Only the first gate with a matching id is tried; if its twin cannot be resolved
                // the method fails and does not go on to later gates.
                if (src.Id != (uint)jumpPointId) continue;

                if (!GateTwinResolver.TryResolve(src, previews, out GateTwinData twin)) return false;

                context = new SeamlessPortalContext
                {
                    SrcGatePlanePos = src.Position,
                    SrcGateRotationDeg = src.RotationDeg,
                    DstGatePlanePos = twin.PlanePosition,
                    DstGateRotationDeg = twin.RotationDeg,
                };
                return true;
            }
            return false;
        }

        /// <summary>
        /// One-shot pose mutation: maps the camera pose across the gate pair and
        /// rotates <paramref name="positionVelocity"/> by the gates' rotation delta.
        /// Returns <c>false</c> if no flip applies; <paramref name="newVelocity"/>
        /// is then zero.
        /// </summary>
        public static bool TryApplyPortal(
            Vector3 cameraPosition,
            Quaternion cameraRotation,
            Vector3 positionVelocity,
            in SeamlessPortalContext context,
            out Vector3 newPosition,
            out Quaternion newRotation,
            out Vector3 newVelocity)
        {
            // The velocity is zeroed up front, so on failure the caller gets a zero velocity and
            // whatever pose TryCompute left in the out values.
            newVelocity = default(Vector3);
            if (!PreviewCameraPose.TryCompute(
                cameraPosition, cameraRotation,
                context.SrcGatePlanePos, context.SrcGateRotationDeg,
                context.DstGatePlanePos, context.DstGateRotationDeg,
                previewWorldOffsetY: 0f,
                out newPosition, out newRotation))
            {
                return false;
            }

            float deltaRad = GatePortalMath.DeltaRad(context.SrcGateRotationDeg, context.DstGateRotationDeg);
            // Velocity turns about world up by the signed angle between the two gates, so a ship
            // moving through the source gate keeps the same heading relative to the destination
            // gate.
            newVelocity = Quaternion.AngleAxis(deltaRad * Mathf.Rad2Deg, Vector3.up) * positionVelocity;
            return true;
        }
    }
}
