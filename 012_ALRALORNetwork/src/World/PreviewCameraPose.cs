/*
 * Places a preview camera at the destination gate. The main camera's position is flattened to the
 * plane, carried by GatePortalMath from the source gate's frame to the destination gate's, and
 * lifted back at the camera's own height plus the preview offset. Its rotation turns by the same
 * angle between the two gates.
 */
using UnityEngine;

namespace ALRALOR.Network.World
{
    public static class PreviewCameraPose
    {
        public static bool TryCompute(Vector3 mainCameraPosition, Quaternion mainCameraRotation, Vector2 srcGatePlanePos, float srcGateRotationDeg, Vector2 dstGatePlanePos, float dstGateRotationDeg, float previewWorldOffsetY, out Vector3 previewPosition, out Quaternion previewRotation)
        {
            previewPosition = default(Vector3);
            previewRotation = Quaternion.identity;
            if (!IsFinite(mainCameraPosition.x) || !IsFinite(mainCameraPosition.y) || !IsFinite(mainCameraPosition.z) || !IsFinite(previewWorldOffsetY)) return false;
            float delta = GatePortalMath.DeltaRad(srcGateRotationDeg, dstGateRotationDeg);
            Vector2 mainPlane = PlaneMapping.WorldPositionToPlane(mainCameraPosition);
            Vector2 twin = GatePortalMath.TransformPoint(mainPlane, srcGatePlanePos, dstGatePlanePos, delta);
            if (!IsFinite(twin.x) || !IsFinite(twin.y)) return false;
            previewPosition = PlaneMapping.PlanePositionToWorld(twin, mainCameraPosition.y + previewWorldOffsetY);
            // Multiplying by 57.29578 converts delta from radians to degrees. The yaw is about
            // world up and is applied before the main camera's own rotation.
            previewRotation = Quaternion.AngleAxis(delta * 57.29578f, Vector3.up) * mainCameraRotation;
            return true;
        }

        private static bool IsFinite(float v)
        {
            return !float.IsNaN(v) && !float.IsInfinity(v);
        }
    }
}
