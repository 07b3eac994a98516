/*
 * Holds one Hermite curve for a yaw angle: the start and end angles, their rates, the duration, a
 * parameter and the start time. ToShared and FromShared copy it field by field to and from the
 * shared RotationCurve, which HermiteSpline uses for all evaluation.
 */
namespace ALRALOR.Physics.Smoothing
{
    /// <summary>
    /// Эрмитова кривая угла поворота.
    /// </summary>
    public struct RotationCurve
    {
        /// <summary>
        /// R0 and W0 are the start angle and rate, R1 and W1 the end ones, in the argument order of
        /// CreateRotationCurve.
        /// </summary>
        public float R0;
        public float W0;
        public float R1;
        public float W1;
        public float Duration;
        public float T;
        public double StartTimeMs;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        internal Shared.Math.RotationCurve ToShared() => new Shared.Math.RotationCurve
        {
            R0 = R0,
            W0 = W0,
            R1 = R1,
            W1 = W1,
            Duration = Duration,
            T = T,
            StartTimeMs = StartTimeMs
        };

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        internal static RotationCurve FromShared(in Shared.Math.RotationCurve s) => new RotationCurve
        {
            R0 = s.R0,
            W0 = s.W0,
            R1 = s.R1,
            W1 = s.W1,
            Duration = s.Duration,
            T = s.T,
            StartTimeMs = s.StartTimeMs
        };
    }
}
