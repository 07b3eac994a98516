/*
 * Places a course pointer on the HUD. The float-only helpers answer non-finite input with NaN,
 * false, 0 or Hidden instead of throwing. On the camera path, ProjectWorldAzimuth(Camera) collects
 * and validates the pixel rect and matrices through TryHudGeometry, and the matrix overload then
 * projects a level world direction. Directions at or behind the camera plane are pinned to a side
 * edge at the horizon line from TryHorizon. The caller keeps previousSide between calls so that
 * side choice stays stable.
 */
using System;
using UnityEngine;

namespace ALRALOR.Input
{
    /// <summary>
    /// Screen position of the projected course directive.
    /// </summary>
    public readonly struct CoursePointerScreenX
    {
        public readonly bool Valid;
        public readonly float ScreenX;
        public readonly bool AtEdge;
        public readonly float EdgeFactor; // 0..1 for clamped edge glow; 0 when centred.

        public CoursePointerScreenX(bool valid, float screenX, bool atEdge, float edgeFactor)
        {
            Valid = valid;
            ScreenX = screenX;
            AtEdge = atEdge;
            EdgeFactor = edgeFactor;
        }

        /// <summary>
        /// Valid is false, which callers use to hide the pointer.
        /// </summary>
        public static CoursePointerScreenX Hidden => new CoursePointerScreenX(false, 0f, false, 0f);
    }

    /// <summary>
    /// Float math for the NAV course pointer. Angles are radians, wrapped to (-pi, pi].
    /// </summary>
    public static class CoursePointerMath
    {
        /// <summary>
        /// Shared tolerance for edge tests, divisions by near-zero tangents and clip w, and
        /// perspective-matrix shape checks.
        /// </summary>
        private const float EdgeEpsilon = 1e-06f;
        /// <summary>
        /// Within this many degrees of straight behind, ProjectWorldAzimuth keeps the previous side
        /// instead of following the sign of x.
        /// </summary>
        private const float RearSideHysteresisDeg = 1f;

        /// <summary>
        /// Ballistic heading extrapolation: heading + omega * tau.
        /// Returns NaN if any input is non-finite.
        /// </summary>
        public static float SettleAzimuthRad(float headingRad, float omegaRadPerSec, float tauStopS)
        {
            if (!IsFinite(headingRad) || !IsFinite(omegaRadPerSec) || !IsFinite(tauStopS))
                return float.NaN;
            // Not wrapped: heading 0.5, omega 0.2 and tau 1.5 give 0.8, and larger products can
            // leave (-π, π].
            return headingRad + omegaRadPerSec * tauStopS;
        }

        /// <summary>True when the course azimuth differs from the heading by more than the deadzone.</summary>
        public static bool CourseDivergesFromNose(float courseAzimuthRad, float headingRad, float matchDeadzoneRad)
        {
            if (!IsFinite(courseAzimuthRad) || !IsFinite(headingRad) || !IsFinite(matchDeadzoneRad))
                return false;
            // A negative deadzone acts as 0, so any nonzero wrapped difference counts as
            // diverging.
            float deadzone = matchDeadzoneRad > 0f ? matchDeadzoneRad : 0f;
            // Wrapping makes 350° against 10° a 20° difference, not 340°.
            return Math.Abs(WrapPi(courseAzimuthRad - headingRad)) > deadzone;
        }

        /// <summary>
        /// Ramps the raw edge factor linearly from 0 (at the start fraction) to 1 (at the edge).
        /// Non-finite input yields 0 (hidden).
        /// </summary>
        public static float EdgeVisibilityRamp(float rawFactor, float startFraction)
        {
            if (!IsFinite(rawFactor) || !IsFinite(startFraction)) return 0f;
            float raw = Clamp(rawFactor, 0f, 1f);
            float start = Clamp(startFraction, 0f, 1f);
            // Guards the division below; a start of 1 would divide by zero. Example: raw 0.95 with
            // start 0.8 gives 0.15 / 0.2 = 0.75.
            if (start >= 1f) return 0f;
            return Clamp((raw - start) / (1f - start), 0f, 1f);
        }

        /// <summary>
        /// Projects a world azimuth to a horizontal pixel offset in [0, width], clamped to the
        /// edge fraction of the half FOV.
        /// </summary>
        public static CoursePointerScreenX ProjectAzimuthToScreenX(
            float azimuthRad,
            float cameraYawRad,
            float halfFovRad,
            float halfWidthPx,
            float edgeFraction)
        {
            if (!IsFinite(azimuthRad) || !IsFinite(cameraYawRad) || !IsFinite(halfFovRad) ||
                !IsFinite(halfWidthPx) || !IsFinite(edgeFraction))
                return CoursePointerScreenX.Hidden;

            edgeFraction = Clamp(edgeFraction, 0f, 1f);

            // A zero or negative FOV centres the pointer at halfWidthPx instead of reaching tan
            // and division.
            if (halfFovRad <= 0f)
            {
                // Degenerate FOV: centre the pointer, never crash.
                return new CoursePointerScreenX(true, halfWidthPx, false, 0f);
            }

            float relative = WrapPi(azimuthRad - cameraYawRad);
            float threshold = halfFovRad * edgeFraction;
            // A threshold at or below EdgeEpsilon gives factor 1, treating everything as at the
            // edge and avoiding a tiny divisor.
            float edgeFactor = threshold > EdgeEpsilon
                ? Clamp(Math.Abs(relative) / threshold, 0f, 1f)
                : 1f;

            // Tolerance for float rounding at the edge to still report AtEdge.
            bool atEdge = Math.Abs(relative) >= (threshold - EdgeEpsilon);

            // Clamping before tan keeps angles behind the camera (up to π) away from tan's pole at
            // π/2; the unclamped angle still sets atEdge and edgeFactor.
            float clamped = Clamp(relative, -threshold, threshold);
            // Pinhole projection: x = tan(angle) / tan(halfFov) * halfWidth, clamped to screen.
            float tanHalfFov = (float)Math.Tan(halfFovRad);
            float offsetPx = halfWidthPx;
            // Example: halfWidth 960, halfFov 0.6, fraction 0.9 gives threshold 0.54. A relative
            // angle of 0.3 gives 960 + 0.309/0.684 × 960 ≈ 1394 px. An angle of 1.0 clamps to
            // 0.54, giving about 1801 px.
            if (Math.Abs(tanHalfFov) > EdgeEpsilon)
                offsetPx = halfWidthPx + ((float)Math.Tan(clamped) / tanHalfFov) * halfWidthPx;
            float screenWidth = halfWidthPx * 2f;
            offsetPx = Clamp(offsetPx, 0f, screenWidth);

            return new CoursePointerScreenX(true, offsetPx, atEdge, edgeFactor);
        }

        /// <summary>True when aspect/FOV/forward all look usable for projection.</summary>
        public static bool IsCameraGeometryFinite(float aspect, float verticalFovDeg, float forwardX, float forwardY, float forwardZ)
        {
            // Checks finiteness only, not whether aspect or FOV is positive.
            return IsFinite(aspect) && IsFinite(verticalFovDeg)
                && IsFinite(forwardX) && IsFinite(forwardY) && IsFinite(forwardZ);
        }

        private static bool IsFinite(float v)
        {
            return !float.IsNaN(v) && !float.IsInfinity(v);
        }

        private static float Clamp(float v, float min, float max)
        {
            if (v < min) return min;
            return v > max ? max : v;
        }

        private static float WrapPi(float angleRad)
        {
            const double Tau = Math.PI * 2.0;
            // Computed in double, then cast back; the result lies in [-π, π].
            double wrapped = angleRad % Tau;
            if (wrapped < -Math.PI) wrapped += Tau;
            else if (wrapped > Math.PI) wrapped -= Tau;
            return (float)wrapped;
        }

        /// <summary>Projects a world azimuth through the camera onto the HUD.</summary>
        public static HudDirectionProjection ProjectWorldAzimuth(Camera camera, float azimuthRad, ref int previousSide, float edgeFraction = 0.9f)
        {
            // A null, orthographic or invalid camera returns default, so Valid is false.
            if (!TryHudGeometry(camera, out Rect rect, out Matrix4x4 view, out Matrix4x4 projection))
                return default;
            return ProjectWorldAzimuth(view, projection, rect, azimuthRad, ref previousSide, edgeFraction);
        }

        /// <summary>
        /// Projects a world azimuth with explicit view/projection matrices. Directions behind the camera
        /// are pinned to the side edge and the horizon; the side sticks near straight behind.
        /// </summary>
        public static HudDirectionProjection ProjectWorldAzimuth(Matrix4x4 view, Matrix4x4 projection, Rect rect, float azimuthRad, ref int previousSide, float edgeFraction = 0.9f)
        {
            if (!IsFinite(azimuthRad) || !IsFinite(edgeFraction) || !ValidHudMatrices(rect, view, projection))
                return default;

            // Azimuth runs from +Z toward +X: 0 maps to +Z and π/2 maps to +X, with no vertical
            // component.
            Vector3 worldDirection = new Vector3(Mathf.Sin(azimuthRad), 0f, Mathf.Cos(azimuthRad));
            Vector3 viewDirection = view.MultiplyVector(worldDirection);
            // Unity's worldToCameraMatrix looks down -Z, so positive depth means in front of the
            // camera.
            float depth = -viewDirection.z;
            // w = 0 projects a direction, so the view translation has no effect.
            Vector4 clip = projection * new Vector4(viewDirection.x, viewDirection.y, viewDirection.z, 0f);
            if (!Finite(clip))
                return default;

            // For a perspective matrix, 1/m00 is the tangent of the horizontal half FOV, so this
            // is the NDC x of the edge angle. Example: 45° half FOV (m00 = 1) and fraction 0.9
            // gives tan 40.5° ≈ 0.854; on a 1920 px rect centred at 960 the limits are about 140
            // and 1780.
            float edgeScale = Mathf.Tan(Mathf.Atan(1f / projection.m00) * Mathf.Clamp01(edgeFraction)) * projection.m00;
            float minX = rect.center.x - rect.width * 0.5f * edgeScale;
            float maxX = rect.center.x + rect.width * 0.5f * edgeScale;

            int side = viewDirection.x < 0f ? -1 : 1;
            // Near straight behind, x flips sign with tiny turns; reusing a nonzero previousSide
            // stops the pointer jumping between edges.
            if (Mathf.Abs(Mathf.Atan2(viewDirection.x, depth) * Mathf.Rad2Deg) >= 180f - RearSideHysteresisDeg && previousSide != 0)
                side = previousSide;
            // A direction straight ahead (x near 0, depth positive) does not overwrite the
            // remembered side.
            if (Mathf.Abs(viewDirection.x) > EdgeEpsilon || depth <= 0f)
                previousSide = side;

            // At or behind the camera plane, or with w near zero, division by w is skipped and the
            // point is pinned to the chosen side.
            bool pinned = depth <= EdgeEpsilon || clip.w <= EdgeEpsilon;
            float screenX = pinned
                ? (side < 0 ? minX : maxX)
                : rect.x + (clip.x / clip.w + 1f) * rect.width * 0.5f;
            // Measured before the clamp, so a point beyond either limit still reports AtEdge.
            bool atEdge = pinned || screenX <= minX + EdgeEpsilon || screenX >= maxX - EdgeEpsilon;
            screenX = Mathf.Clamp(screenX, minX, maxX);

            // The horizon is evaluated at the final clamped x; failure there invalidates the whole
            // projection.
            if (!TryHorizon(view, projection, rect, screenX, out float horizonY))
                return default;
            float screenY = pinned ? horizonY : rect.y + (clip.y / clip.w + 1f) * rect.height * 0.5f;
            if (!IsFinite(screenX) || !IsFinite(screenY))
                return default;

            // Vertical overflow also sets AtEdge, tested before y is clamped into the rect.
            atEdge |= screenY < rect.yMin || screenY > rect.yMax;
            return new HudDirectionProjection(
                new Vector2(screenX, Mathf.Clamp(screenY, rect.yMin, rect.yMax)), depth, atEdge);
        }

        /// <summary>Screen y of the world horizon at the given screen x.</summary>
        public static bool TryProjectedHorizon(Camera camera, float screenX, out float screenY)
        {
            screenY = 0f;
            // Short-circuits, so screenY stays 0 whenever an earlier check fails.
            return IsFinite(screenX)
                && TryHudGeometry(camera, out Rect rect, out Matrix4x4 view, out Matrix4x4 projection)
                && TryHorizon(view, projection, rect, screenX, out screenY);
        }

        /// <summary>0..1 edge factor of a screen x relative to 90% of the horizontal half FOV.</summary>
        public static float DisplayEdgeFactor(Camera camera, float screenX)
        {
            if (!IsFinite(screenX) || !TryHudGeometry(camera, out Rect rect, out _, out Matrix4x4 projection))
                return 0f;
            // Inverts the projection: NDC offset divided by m00 is the tangent of the angle from
            // centre. Example: m00 = 1 at the rect edge gives atan 1 = 45°, and 45 / 40.5 clamps
            // to 1.
            float halfFov = Mathf.Atan(1f / projection.m00);
            return Mathf.Clamp01(
                Mathf.Atan(Mathf.Abs((screenX - rect.center.x) / (rect.width * 0.5f)) / projection.m00)
                / (halfFov * 0.9f));
        }

        private static bool TryHudGeometry(Camera camera, out Rect rect, out Matrix4x4 view, out Matrix4x4 projection)
        {
            rect = default;
            view = default;
            projection = default;
            // Orthographic cameras are rejected because the FOV and horizon math here assumes a
            // perspective matrix.
            if (camera == null || camera.orthographic)
                return false;

            rect = camera.pixelRect;
            view = camera.worldToCameraMatrix;
            projection = camera.projectionMatrix;
            Vector3 forward = camera.transform.forward;
            return ValidHudMatrices(rect, view, projection)
                && IsCameraGeometryFinite(camera.aspect, camera.fieldOfView, forward.x, forward.y, forward.z);
        }

        private static bool ValidHudMatrices(Rect rect, Matrix4x4 view, Matrix4x4 projection)
        {
            // Requires a positive-size rect and perspective shape: positive m00 and m11, nonzero
            // m32 (w taken from z) and zero m33.
            if (!IsFinite(rect.x) || !IsFinite(rect.y) || !IsFinite(rect.width) || !IsFinite(rect.height)
                || rect.width <= 0f || rect.height <= 0f
                || projection.m00 <= 0f || projection.m11 <= 0f
                || Mathf.Abs(projection.m32) <= EdgeEpsilon || Mathf.Abs(projection.m33) > EdgeEpsilon)
                return false;

            // Matrix4x4's indexer covers all 16 elements.
            for (int i = 0; i < 16; i++)
            {
                if (!IsFinite(view[i]) || !IsFinite(projection[i]))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Right and forward world directions become clip-space points at infinity (x, y, w); their
        /// cross product is the screen line a·x + b·y + c·w = 0 through both, that is, the
        /// projected horizon.
        /// </summary>
        private static bool TryHorizon(Matrix4x4 view, Matrix4x4 projection, Rect rect, float x, out float y)
        {
            Vector3 right = view.MultiplyVector(Vector3.right);
            Vector3 forward = view.MultiplyVector(Vector3.forward);
            Vector4 rightClip = projection * new Vector4(right.x, right.y, right.z, 0f);
            Vector4 forwardClip = projection * new Vector4(forward.x, forward.y, forward.z, 0f);
            Vector3 horizon = Vector3.Cross(
                new Vector3(rightClip.x, rightClip.y, rightClip.w),
                new Vector3(forwardClip.x, forwardClip.y, forwardClip.w));
            y = 0f;
            // When b is near zero the horizon is nearly vertical on screen (a roll near 90°), so
            // no single y exists for a given x.
            if (Mathf.Abs(horizon.y) <= EdgeEpsilon)
                return false;

            float ndcX = (x - rect.x) * 2f / rect.width - 1f;
            // Solves the line for NDC y = -(a·x + c)/b and maps it to pixels using the same
            // half-height scaling as the projected point.
            y = rect.y + (1f - (horizon.x * ndcX + horizon.z) / horizon.y) * rect.height * 0.5f;
            return IsFinite(y);
        }

        private static bool Finite(Vector4 value)
        {
            return IsFinite(value.x) && IsFinite(value.y) && IsFinite(value.z) && IsFinite(value.w);
        }
    }
}
