using UnityEngine;

namespace ALRALOR.Network.Docking
{
    /// <summary>
    /// Server-confirmed undock only: a short visual blend with an ease-in-ease-out cubic
    /// Hermite curve. It is presentation only; the client does NOT simulate autodock. The
    /// timer advances by the delta it is given, and non-positive or non-finite deltas are
    /// ignored.
    /// </summary>
    public struct UndockVisualLag
    {
        private float durationS;
        private float elapsedS;

        /// <summary>True while a confirmed-undock reveal blend is in flight.</summary>
        public bool Active => durationS > 0f && elapsedS < durationS;

        /// <summary>
        /// Starts (or restarts) the blend. A new confirmation replaces the running blend
        /// instead of stacking a second one.
        /// </summary>
        public void Begin(float durationSeconds)
        {
            // Non-positive durations leave the struct idle, so EasedProgress01 returns 1 straight
            // away.
            durationS = durationSeconds > 0f ? durationSeconds : 0f;
            elapsedS = 0f;
        }

        /// <summary>Advances the reveal by the delta; no-op when idle.</summary>
        public void Advance(float dtSeconds)
        {
            if (!Active)
            {
                return;
            }
            // The elapsed time may run past the duration. Ease01 clamps the result to 1.
            if (dtSeconds > 0f && !float.IsNaN(dtSeconds) && !float.IsInfinity(dtSeconds))
            {
                elapsedS += dtSeconds;
            }
        }

        /// <summary>Forgets any running blend.</summary>
        public void Cancel()
        {
            durationS = 0f;
            elapsedS = 0f;
        }

        /// <summary>
        /// Eased progress of the blend: 1 while idle, otherwise <c>Ease01(elapsed / duration)</c>.
        /// </summary>
        public float EasedProgress01()
        {
            if (durationS <= 0f)
            {
                return 1f;
            }
            return Ease01(elapsedS / durationS);
        }

        /// <summary>Cubic Hermite ease-in-ease-out: 0 at t=0, 1 at t=1, zero velocity at both ends.</summary>
        public static float Ease01(float t)
        {
            // NaN goes to 0 rather than propagating through the cubic.
            if (float.IsNaN(t) || t <= 0f)
            {
                return 0f;
            }
            if (t >= 1f)
            {
                return 1f;
            }
            // Example: t = 0.25 gives 0.15625, and t = 0.5 gives 0.5.
            return t * t * (3f - 2f * t);
        }
    }
}
