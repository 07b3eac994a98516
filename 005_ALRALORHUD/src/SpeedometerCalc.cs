using UnityEngine;

namespace ALRALOR.HUD
{
    /// <summary>
    /// Pure math for the Lorentz speedometer needle. Independent of MonoBehaviour and Unity scene state.
    /// Lives in its own static class so we can unit-test it without instantiating MonoBehaviours.
    /// </summary>
    public static class SpeedometerCalc
    {
        // Default geometry constants — match original HTML reference (gauge_cockpit_final.html).

        /// <summary>Radius of the arc gauge in pixels.</summary>
        public const float ArcRadius = 1537f;

        /// <summary>Half-span of the arc visualization in pixels from the active pivot.</summary>
        public const float ArcHalfSpan = 540f;

        /// <summary>
        /// Threshold above which the red sector of the gamma gauge is active (spec §6.2 zone 2).
        /// </summary>
        public const float GammaRedSectorThreshold = 1.5f;

        // ───── Core format ─────

        /// <summary>
        /// Map β ∈ [0, 1] to the horizontal offset of the needle on the arc.
        /// The HTML reference clamps beta before this mapping, so extreme px/s values cannot
        /// send the needle outside its static arc.
        /// </summary>
        public static float NeedleArcX(float beta)
        {
            // An unknown β parks the needle at the left end of the arc, the same place as β = 0.
            if (float.IsNaN(beta)) return -ArcHalfSpan;
            float clampedBeta = Mathf.Clamp01(beta);
            // Example: β = 0.5 gives 0, the centre; β = 1 gives +540.
            return Mathf.Lerp(-ArcHalfSpan, ArcHalfSpan, clampedBeta);
        }

        /// <summary>
        /// Needle rotation angle in degrees around its anchor pivot:
        /// asin of the needle's arc offset over the arc radius.
        /// </summary>
        public static float NeedleRotationDeg(float beta)
        {
            // asin(x/r) = angle that the needle has rotated around its anchor
            return Mathf.Asin(Mathf.Clamp(NeedleArcX(beta) / ArcRadius, -1f, 1f)) * Mathf.Rad2Deg;
        }

        /// <summary>
        /// Needle tip offset expressed in pixels around an anchor pivot.
        /// </summary>
        public static Vector2 NeedleArcOffset(float beta)
        {
            // The asin result is an angle in radians. Example: β = 1 gives x = 540 and a y of
            // about -1439 below the pivot.
            float halfSpan = Mathf.Asin(Mathf.Clamp(NeedleArcX(beta) / ArcRadius, -1f, 1f));
            return new Vector2(ArcRadius * Mathf.Sin(halfSpan), -ArcRadius * Mathf.Cos(halfSpan));
        }

        /// <summary>
        /// Configurable variant of NeedleArcX with an explicit arc half-span.
        /// </summary>
        public static float NeedleArcX(float beta, float halfSpan)
        {
            // The same NaN rule as the fixed overload: an unknown β reads as the left end of the
            // span.
            if (float.IsNaN(beta)) return -halfSpan;
            float clampedBeta = Mathf.Clamp01(beta);
            return Mathf.Lerp(-halfSpan, halfSpan, clampedBeta);
        }

        /// <summary>
        /// Configurable variant of NeedleRotationDeg accepting arc geometry parameters.
        /// </summary>
        public static float NeedleRotationDeg(float beta, float halfSpan, float radius)
        {
            // The clamp keeps asin defined when the half-span is larger than the radius.
            return Mathf.Asin(Mathf.Clamp(NeedleArcX(beta, halfSpan) / radius, -1f, 1f)) * Mathf.Rad2Deg;
        }

        /// <summary>
        /// Configurable variant of NeedleArcOffset, kept parallel to the static-default
        /// overload for symmetry.
        /// </summary>
        public static Vector2 NeedleArcOffset(float beta, float halfSpan, float radius)
        {
            // Sin of the recovered angle gives back the arc offset from NeedleArcX while it lies
            // within the radius.
            float halfSpanRad = Mathf.Asin(Mathf.Clamp(NeedleArcX(beta, halfSpan) / radius, -1f, 1f));
            return new Vector2(radius * Mathf.Sin(halfSpanRad), -radius * Mathf.Cos(halfSpanRad));
        }

        /// <summary>
        /// Whether the red sector of the gamma gauge is active (γ > 1.5, or γ unknown).
        /// </summary>
        public static bool IsRedSectorActive(float gamma)
        {
            // An unknown γ is treated as dangerous, so the warning sector lights instead of going
            // dark.
            if (float.IsNaN(gamma)) return true;
            return gamma > GammaRedSectorThreshold;
        }
    }
}
