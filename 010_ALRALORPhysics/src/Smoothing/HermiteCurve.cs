/*
 * Holds one Hermite position curve in UnityEngine vectors: the start and end points, their
 * tangents, the duration, a parameter and the start time. ToShared and FromShared copy it field by
 * field to and from the shared curve that HermiteSpline evaluates.
 */
namespace ALRALOR.Physics.Smoothing
{
    /// <summary>
    /// Эрмитова кривая позиции в координатах UnityEngine.
    /// </summary>
    public struct HermiteCurve
    {
        /// <summary>
        /// P0 and V0 are the start position and tangent, P1 and V1 the end ones, in the argument
        /// order of CreateHermiteCurve.
        /// </summary>
        public UnityEngine.Vector2 P0;
        public UnityEngine.Vector2 V0;
        public UnityEngine.Vector2 P1;
        public UnityEngine.Vector2 V1;
        public float Duration;
        /// <summary>
        /// Carried through both conversions unchanged; PredictionEngine evaluates curves with its
        /// own t instead of this field.
        /// </summary>
        public float T;
        public double StartTimeMs;

        /// <summary>
        /// Any field added to either layout must be added here and in FromShared, or it is lost in
        /// the conversion.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        internal Shared.Math.HermiteCurve ToShared() => new Shared.Math.HermiteCurve
        {
            P0 = new Shared.Math.Vector2(P0.x, P0.y),
            V0 = new Shared.Math.Vector2(V0.x, V0.y),
            P1 = new Shared.Math.Vector2(P1.x, P1.y),
            V1 = new Shared.Math.Vector2(V1.x, V1.y),
            Duration = Duration,
            T = T,
            StartTimeMs = StartTimeMs
        };

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        internal static HermiteCurve FromShared(in Shared.Math.HermiteCurve s) => new HermiteCurve
        {
            P0 = new UnityEngine.Vector2(s.P0.X, s.P0.Y),
            V0 = new UnityEngine.Vector2(s.V0.X, s.V0.Y),
            P1 = new UnityEngine.Vector2(s.P1.X, s.P1.Y),
            V1 = new UnityEngine.Vector2(s.V1.X, s.V1.Y),
            Duration = s.Duration,
            T = s.T,
            StartTimeMs = s.StartTimeMs
        };
    }
}
