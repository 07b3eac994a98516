/*
 * Builds a camera-space clipping plane at a gate's twin so that only geometry on the kept side of
 * the portal remains. ComputePortalPlaneWorld supplies the plane's world point and normal, and
 * TryCompute turns them into camera-space coefficients.
 */
using UnityEngine;

namespace ALRALOR.Network.World
{
    public static class PortalClipPlane
    {
        public const float MinCameraDistanceM = 0.01f;

        public static void ComputePortalPlaneWorld(Vector2 twinPlanePos, float twinRotationDeg, float previewWorldOffsetY, out Vector3 planePointWorld, out Vector3 keepNormalWorld)
        {
            ALRALOR.Shared.Math.Vector2 f = ALRALOR.Shared.Physics.GateGeometry.FrontNormal(twinRotationDeg);
            // Plane X maps to world Z and plane Y maps to world X, with no vertical component.
            keepNormalWorld = new Vector3(f.Y, 0.0f, f.X);
            planePointWorld = PlaneMapping.PlanePositionToWorld(twinPlanePos, previewWorldOffsetY);
        }

        public static bool TryCompute(Matrix4x4 worldToCamera, Vector3 planePointWorld, Vector3 keepSideNormalWorld, out Vector4 clipPlaneCameraSpace)
        {
            clipPlaneCameraSpace = default(Vector4);
            float mag = keepSideNormalWorld.magnitude;
            if (!IsFinite(mag) || mag < 1E-06f) return false;
            Vector3 n = keepSideNormalWorld / mag;
            Vector3 nCam = worldToCamera.MultiplyVector(n);
            Vector3 pCam = worldToCamera.MultiplyPoint3x4(planePointWorld);
            float d = -Vector3.Dot(nCam, pCam);
            if (!IsFinite(nCam.x) || !IsFinite(nCam.y) || !IsFinite(nCam.z) || !IsFinite(d)) return false;
            // At the camera origin the plane evaluates to d, so the camera must sit at least
            // MinCameraDistanceM on the side opposite the keep normal. For example, normal (0,0,1)
            // and point (0,0,5) give d = -5, which is accepted.
            if (d > -MinCameraDistanceM) return false;
            clipPlaneCameraSpace = new Vector4(nCam.x, nCam.y, nCam.z, d);
            return true;
        }

        private static bool IsFinite(float v)
        {
            return !float.IsNaN(v) && !float.IsInfinity(v);
        }
    }
}
