/*
 * Keeps a mouse-driven aim yaw that is held inside a cone around the ship's heading. The
 * controller stores parameters only through SetParams, which always passes them through Sanitized.
 * Each Step snaps to the heading on first use and adds clamped mouse drift. It blocks drift that
 * would push further past the camera-view edge, advances the aim at a fixed angular rate while
 * that push lasts, and finally limits the aim around the heading. Sample and the properties only
 * read this state.
 */
using System;

namespace ALRALOR.Input
{
    public readonly struct AttitudeControllerParams
    {
        /// <summary>
        /// Step multiplies the half field of view by this; with a 45° half FOV the edge threshold
        /// is 40.5°.
        /// </summary>
        public const float EdgeThresholdFactor = 0.9f;
        public const float DefaultMaxMouseDeltaPx = 500f;
        public const float DefaultMouseYawRadPerPx = 0.0008f;

        public AttitudeControllerParams(
            float mouseYawRadPerPx,
            float mouseSensitivityX,
            float maxMouseDeltaPx = DefaultMaxMouseDeltaPx)
        {
            MouseYawRadPerPx = mouseYawRadPerPx;
            MouseSensitivityX = mouseSensitivityX;
            MaxMouseDeltaPx = maxMouseDeltaPx;
        }

        public float MouseYawRadPerPx { get; }
        public float MouseSensitivityX { get; }
        public float MaxMouseDeltaPx { get; }

        public static AttitudeControllerParams Default => new(DefaultMouseYawRadPerPx, 1f, DefaultMaxMouseDeltaPx);

        /// <summary>
        /// Each field falls back when NaN or infinite and is otherwise clamped; changed reports
        /// whether any field moved. Example: sensitivity -3 becomes 0 and a max delta of 0 becomes
        /// 1, so changed is true.
        /// </summary>
        public AttitudeControllerParams Sanitized(out bool changed)
        {
            float yawGain = Sanitize(MouseYawRadPerPx, DefaultMouseYawRadPerPx, 0f, 0.1f);
            float sensitivity = Sanitize(MouseSensitivityX, 1f, 0f, 100f);
            float maxDelta = Sanitize(MaxMouseDeltaPx, DefaultMaxMouseDeltaPx, 1f, 5000f);
            changed = yawGain != MouseYawRadPerPx
                || sensitivity != MouseSensitivityX
                || maxDelta != MaxMouseDeltaPx;
            return new AttitudeControllerParams(yawGain, sensitivity, maxDelta);
        }

        private static float Sanitize(float value, float fallback, float min, float max)
        {
            // Non-finite input takes the fallback rather than a bound, so a NaN yaw gain becomes
            // 0.0008, not 0.
            if (float.IsNaN(value) || float.IsInfinity(value)) return fallback;
            if (value < min) return min;
            return value > max ? max : value;
        }
    }

    public sealed class AttitudeController
    {
        private AttitudeControllerParams parameters;
        private double aimYaw;
        /// <summary>
        /// False until the first SnapToHeading; Step performs that snap lazily, so the first valid
        /// Step starts from the heading.
        /// </summary>
        private bool initialized;
        private bool edgeActive;

        public AttitudeController(AttitudeControllerParams? parameters = null)
        {
            SetParams(parameters ?? AttitudeControllerParams.Default);
        }

        public float AimYawRad => (float)aimYaw;
        public bool EdgeActive => edgeActive;
        public bool Initialized => initialized;
        public AttitudeControllerParams Params => parameters;

        public void SetParams(AttitudeControllerParams value)
        {
            parameters = value.Sanitized(out _);
        }

        public void SnapToHeading(float headingRad)
        {
            if (float.IsNaN(headingRad) || float.IsInfinity(headingRad)) return;
            aimYaw = WrapPi(headingRad);
            initialized = true;
            edgeActive = false;
        }

        public float Step(
            float mouseDeltaXPx,
            float headingRad,
            float cameraYawRad,
            float halfFovRad,
            float omegaMaxRadPerSec,
            float dt)
        {
            // An invalid heading or a non-positive dt returns the current aim without initializing
            // or changing any state.
            if (!IsFinite(headingRad) || !IsFinite(dt) || dt <= 0f) return (float)aimYaw;
            if (!initialized) SnapToHeading(headingRad);

            // A non-finite camera yaw falls back to the heading, so the edge test then measures
            // against the nose.
            double cameraYaw = IsFinite(cameraYawRad) ? cameraYawRad : headingRad;
            // 0.9 of the half FOV, or 0.9 × 45° (about 0.707 rad) when the FOV is missing or not
            // positive.
            double edgeThreshold = (IsFinite(halfFovRad) && halfFovRad > 0f
                ? halfFovRad
                : 45d * (Math.PI / 180d)) * AttitudeControllerParams.EdgeThresholdFactor;
            double omegaMax = IsFinite(omegaMaxRadPerSec) && omegaMaxRadPerSec > 0f ? omegaMaxRadPerSec : 0d;
            double driftRate = omegaMax > 0d ? omegaMax : 1d;
            double drift = 0d;
            bool wantsPastEdge = false;
            if (IsFinite(mouseDeltaXPx) && mouseDeltaXPx != 0f)
            {
                // Example: 800 px with the default 500 px cap, 0.0008 rad/px and sensitivity 1
                // gives 0.4 rad; 100 px gives 0.08 rad.
                drift = Clamp(
                    mouseDeltaXPx,
                    -parameters.MaxMouseDeltaPx,
                    parameters.MaxMouseDeltaPx)
                    * parameters.MouseYawRadPerPx
                    * parameters.MouseSensitivityX;
                // Uses the aim from before this frame's drift. Input is blocked only when the aim
                // is already at or past the edge and the drift points further out; drift back
                // toward the centre passes.
                double beyond = WrapPi(aimYaw - cameraYaw);
                wantsPastEdge = Math.Abs(beyond) >= edgeThreshold && Math.Sign(drift) == Math.Sign(beyond);
                if (wantsPastEdge)
                    drift = 0d;
            }

            aimYaw += drift;
            double rel = WrapPi(aimYaw - cameraYaw);
            edgeActive = wantsPastEdge && Math.Abs(rel) >= edgeThreshold;
            // In place of mouse drift, the aim moves outward at omegaMax, or at 1 rad/s when that
            // is not positive. Example: 2 rad/s with dt 0.016 s adds 0.032 rad.
            if (edgeActive)
                aimYaw += Math.Sign(rel) * driftRate * dt;

            aimYaw = WrapPi(aimYaw);
            // The final limit is around the heading, not the camera: with heading 0 and the 0.707
            // rad fallback threshold, an aim of 0.8 becomes 0.707.
            double totalOffset = WrapPi(aimYaw - headingRad);
            if (Math.Abs(totalOffset) > edgeThreshold)
                aimYaw = WrapPi(headingRad + Math.Sign(totalOffset) * edgeThreshold);
            return (float)aimYaw;
        }

        public AttitudeControllerSample Sample(
            float headingRad,
            float angularVelocityRadPerSec,
            float yawInput)
        {
            return new AttitudeControllerSample(
                (float)aimYaw,
                (float)WrapPi(aimYaw - headingRad),
                angularVelocityRadPerSec,
                yawInput,
                edgeActive);
        }

        public void ResetImmediate(float headingRad)
        {
            SnapToHeading(headingRad);
        }

        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>
        /// C# % keeps the dividend's sign, leaving (-2π, 2π), and one correction brings it into
        /// [-π, π]. Example: 3.5π → 1.5π → -0.5π.
        /// </summary>
        private static double WrapPi(double angle)
        {
            const double Tau = Math.PI * 2d;
            angle %= Tau;
            if (angle > Math.PI) angle -= Tau;
            else if (angle < -Math.PI) angle += Tau;
            return angle;
        }

        private static double Clamp(double v, double min, double max)
        {
            if (v < min) return min;
            return v > max ? max : v;
        }
    }
}
