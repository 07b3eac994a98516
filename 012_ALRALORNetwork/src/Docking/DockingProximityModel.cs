namespace ALRALOR.Network.Docking
{
    public static class DockingProximityModel
    {
        public static DockingProximityLevel Evaluate(float distanceM, float speedMps,
            float commRadiusM, float dockRadiusM, float speedThresholdMps,
            DockingProximityLevel previousLevel = DockingProximityLevel.Far,
            float hysteresisFactor = 1f)
        {
            // Non-finite inputs cannot be ordered against thresholds, so they never
            // admit a zone: a corrupt reading settles to Far, not to a Ready prompt.
            if (!IsFinite(distanceM) || !IsFinite(speedMps))
            {
                return DockingProximityLevel.Far;
            }

            // Exit boundary carries hysteresis: an edge-triggered reader must not re-arm
            // on every residual sample of a player idling at the threshold. Entry keeps
            // the exact configured radius.
            float effectiveCommRadius =
                previousLevel != DockingProximityLevel.Far && IsFinite(hysteresisFactor)
                && hysteresisFactor > 1f
                ? commRadiusM * hysteresisFactor
                : commRadiusM;

            // Example: a comm radius of 1000 m and factor 1.1 keep an already-near ship in range
            // up to 1100 m. A Far ship enters only at 1000 m.
            if (distanceM > effectiveCommRadius)
            {
                return DockingProximityLevel.Far;
            }
            if (!IsFinite(dockRadiusM) || dockRadiusM <= 0f)
            {
                // No usable dock geometry: the player can only be told to approach.
                return DockingProximityLevel.Approach;
            }
            // Only the comm radius gets hysteresis. The dock radius and speed threshold are
            // compared exactly.
            if (distanceM > dockRadiusM)
            {
                return DockingProximityLevel.Approach;
            }
            // Speed equal to the threshold is still Ready. A NaN threshold makes this false and so
            // also gives Ready.
            if (speedMps > speedThresholdMps)
            {
                return DockingProximityLevel.SlowDown;
            }
            return DockingProximityLevel.Ready;
        }

        private static bool IsFinite(float v)
        {
            return !float.IsNaN(v) && !float.IsInfinity(v);
        }
    }
}
