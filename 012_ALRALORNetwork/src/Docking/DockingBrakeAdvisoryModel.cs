using UnityEngine;

namespace ALRALOR.Network.Docking
{
    public static class DockingBrakeAdvisoryModel
    {
        // Evaluate decides whether the HUD advises explicit braking. The advice is shown
        // when the path needed to slow down to the speed threshold (plus the reaction
        // distance) reaches the distance left before the dock radius.
        //
        //   remaining <= 0 or no needed path                     -> false
        //   effectiveCurrent <= speedThresholdMps                -> false (no needed path)
        //   neededM >= remaining                                 -> true
        //
        // Hysteresis: once active, the advisory stays while neededM >= remaining * ReleaseRatio
        // (ReleaseRatio is clamped to [0, 1], so a ratio < 1 keeps the prompt from flickering
        // at the boundary). wasActive is the previous frame's visibility.
        //
        // Core is pure (no Unity MonoBehaviour): testable without a frame loop.
        public static bool Evaluate(float distanceM, Vector2 toStation, Vector2 velocityMps,
                                    float dockRadiusM, float speedThresholdMps,
                                    float brakeAccelMps2, float reactionAccelMps2,
                                    float cPrimeMps, DockingBrakeAdvisoryTuning tuning,
                                    bool wasActive)
        {
            if (!IsFinite(distanceM))
            {
                return false;
            }
            if (!IsFinite(dockRadiusM) || !IsFinite(tuning.ReleaseRatio))
            {
                return false;
            }
            if (!TryNeededPath(toStation, velocityMps, speedThresholdMps,
                               brakeAccelMps2, reactionAccelMps2, cPrimeMps, tuning, out float neededM))
            {
                return false;
            }
            // A negative dock radius counts as zero, so remaining is never larger than the
            // distance itself.
            float remainingM = distanceM - Mathf.Max(0f, dockRadiusM);
            if (remainingM <= 0f)
            {
                return false;
            }

            // A release ratio below 1 lowers the bar to stay on. Example: remaining 100 m with
            // ratio 0.8 keeps the advisory while neededM is at least 80 m.
            float releaseRatio = Mathf.Clamp01(tuning.ReleaseRatio);
            if (!wasActive)
            {
                return neededM >= remainingM;
            }
            return neededM >= remainingM * releaseRatio;
        }

        // Needed path = braking path from the speed reached after the reaction interval down
        // to the release speed, scaled by the sigma factor and SafetyMargin, plus the
        // distance covered during the reaction interval.
        //
        // The current speed is evaluated at speedCap = min(current, 0.99 * C') so the
        // 1/sigma factors stay finite. During the reaction interval the ship is assumed to
        // keep accelerating at reactionAccelMps2; speeds are carried as v / (C' * sigma) so
        // the added speed saturates below C'.
        //
        // SafetyMargin and reaction distance stay decoupled: SafetyMargin multiplies the
        // braking path (model-error headroom) and does not scale reaction distance.
        public static bool TryNeededPath(Vector2 toStation, Vector2 velocityMps,
                                         float speedThresholdMps,
                                         float brakeAccelMps2, float reactionAccelMps2,
                                         float cPrimeMps,
                                         DockingBrakeAdvisoryTuning tuning,
                                         out float neededM)
        {
            neededM = 0f;
            if (!IsFinite(toStation.x) || !IsFinite(toStation.y) ||
                !IsFinite(velocityMps.x) || !IsFinite(velocityMps.y) ||
                !IsFinite(speedThresholdMps) ||
                !IsFinite(brakeAccelMps2) || !IsFinite(reactionAccelMps2) ||
                !IsFinite(cPrimeMps) ||
                !IsFinite(tuning.SafetyMargin) || !IsFinite(tuning.ReactionSeconds))
            {
                return false;
            }
            if (brakeAccelMps2 <= 0f || cPrimeMps <= 0f)
            {
                return false;
            }
            float distanceM = toStation.magnitude;
            if (distanceM <= 0f)
            {
                return false;
            }

            // Face-to-face current speed: projection of velocity onto unit(toStation).
            float effectiveCurrent = Vector2.Dot(velocityMps, toStation) / distanceM;
            float thresholdMps = Mathf.Max(0f, speedThresholdMps);
            if (effectiveCurrent <= thresholdMps)
            {
                return false;
            }
            float safetyMargin = Mathf.Max(0f, tuning.SafetyMargin);
            float reactionSeconds = Mathf.Max(0f, tuning.ReactionSeconds);
            float cPrime = cPrimeMps;
            // The 0.99 cap keeps Sigma above zero (about 0.141 at the cap), so the 1/Sigma and
            // sigmaFactor divisions stay finite.
            float speedCap = cPrime * 0.99f;
            // Speeds above 0.99 * C' (including overspeed) are evaluated at the cap.
            float cappedCurrent = Mathf.Min(effectiveCurrent, speedCap);
            // Release speed never exceeds the capped current speed, so the braking path below is
            // never negative.
            float releaseSpeed = Mathf.Min(thresholdMps, cappedCurrent);
            float reactionAccel = Mathf.Max(0f, reactionAccelMps2);

            // Reaction interval: speed keeps rising before braking starts.
            float gammaStart = 1f / Sigma(cappedCurrent, cPrime);
            // Example: C' = 100, v = 60 gives sigma 0.8, gammaStart 1.25 and scaledStart 0.75.
            float scaledStart = gammaStart * cappedCurrent / cPrime;
            // Continuing the example, a reaction acceleration of 10 m/s² held for 1 s adds 0.1, so
            // scaledEnd is 0.85.
            float scaledEnd = scaledStart + reactionAccel * reactionSeconds / cPrime;
            float gammaEnd = Mathf.Sqrt(1f + scaledEnd * scaledEnd);
            // The scaled speed is mapped back below C', giving about 64.8 m/s for scaledEnd 0.85,
            // then capped again at 0.99 * C'.
            float brakeStartSpeed = Mathf.Min(cPrime * scaledEnd / gammaEnd, speedCap);
            float reactionDistanceM =
                cPrime * reactionSeconds * (scaledStart + scaledEnd) / (gammaStart + gammaEnd);

            // Braking path from the brake start speed down to the release speed.
            float sigmaBrakeStart = Sigma(brakeStartSpeed, cPrime);
            float sigmaRelease = Sigma(releaseSpeed, cPrime);
            // When both speeds are near zero the sigmas are near 1 and this factor is near 1,
            // which reduces to the plain v²/2a path.
            float sigmaFactor = 2f / (sigmaBrakeStart * sigmaRelease * (sigmaBrakeStart + sigmaRelease));
            float brakePathM =
                (brakeStartSpeed * brakeStartSpeed - releaseSpeed * releaseSpeed) /
                (2f * brakeAccelMps2) * sigmaFactor;
            // Only the braking path is scaled by SafetyMargin. A margin of 0 leaves just the
            // reaction distance.
            neededM = brakePathM * safetyMargin + reactionDistanceM;
            return true;
        }

        // sigma(v, C) = sqrt(1 - (v / C)^2), floored at zero.
        private static float Sigma(float speedMps, float cPrimeMps)
        {
            float ratio = speedMps / cPrimeMps;
            float inner = 1f - ratio * ratio;
            // Speeds above C' would make the square root NaN, so the term is floored at zero here.
            if (inner < 0f)
            {
                inner = 0f;
            }
            return Mathf.Sqrt(inner);
        }

        private static bool IsFinite(float v)
        {
            return !float.IsNaN(v) && !float.IsInfinity(v);
        }
    }
}
