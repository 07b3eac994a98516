using UnityEngine;

namespace ALRALOR.Network.World
{
    /// <summary>
    /// 0.17.2 / bd U2-9hpe: local scale asteroid view = targetRadiusM / naturalRadiusM
    /// (equal factor on all three axes). Pure math, kept out of GameObject glue so edit-mode
    /// tests can cover edge cases directly.
    /// </summary>
    public static class AsteroidViewScale
    {
        /// <summary>
        /// Lower bound for the scale, so a view never shrinks below 5% of its natural size.
        /// </summary>
        public const float MinScaleFactor = 0.05f;

        public static Vector3 Compute(float naturalRadiusM, float targetRadiusM)
        {
            var factor = ComputeFactor(naturalRadiusM, targetRadiusM);
            return Vector3.one * factor;
        }

        public static float ComputeFactor(float naturalRadiusM, float targetRadiusM)
        {
            // Zero, negative, NaN or infinite natural radius gives the minimum factor and avoids a
            // division by zero.
            if (!(naturalRadiusM > 0f) || float.IsInfinity(naturalRadiusM))
                return MinScaleFactor;
            var factor = targetRadiusM / naturalRadiusM;
            // A NaN, infinite or too-small ratio is clamped; for example 10 / 40 = 0.25 is kept,
            // while 1 / 100 = 0.01 becomes 0.05.
            if (!(factor > MinScaleFactor) || float.IsInfinity(factor))
                factor = MinScaleFactor;
            return factor;
        }
    }
}
