/*
 * Wraps the shared Hermite spline math for UnityEngine types: each method converts its Unity
 * arguments to shared vectors or curves, calls the shared method of the same name and converts the
 * result back. PredictionEngine draws its render segments with CreateHermiteCurve, EvaluateHermite
 * and its derivative, and with the rotation versions of these. The basis polynomials and
 * NormalizeAngleRad pass straight through. Each evaluation converts a local copy of the in curve,
 * so the caller's curve is never modified.
 */
using UnityEngine;
using ALRALOR.Physics.Prediction;

namespace ALRALOR.Physics.Smoothing
{
    /// <summary>
    /// Эрмитов сплайн для плавной интерполяции движения.
    /// Математика вынесена в общий код: <see cref="U2.Shared.Math.HermiteSpline"/>.
    /// Этот класс — обёртка над ней в координатах UnityEngine.
    /// </summary>
    public static class HermiteSpline
    {
        /// <summary>
        /// Конвертирует Unity.Vector2 → Shared.Vector2.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        private static Shared.Math.Vector2 ToShared(UnityEngine.Vector2 v) => new Shared.Math.Vector2(v.x, v.y);

        /// <summary>
        /// Counterpart of ToShared; all vector returns from the shared math go through it.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        private static UnityEngine.Vector2 ToUnity(Shared.Math.Vector2 v) => new UnityEngine.Vector2(v.X, v.Y);

        // ---- полиномы Гермита (делегация) ----
        public static float H00(float t) => Shared.Math.HermiteSpline.H00(t);
        /// <summary>
        /// Like H00, each basis function and derivative forwards t unchanged, with no clamping
        /// here.
        /// </summary>
        public static float H10(float t) => Shared.Math.HermiteSpline.H10(t);
        public static float H01(float t) => Shared.Math.HermiteSpline.H01(t);
        public static float H11(float t) => Shared.Math.HermiteSpline.H11(t);
        public static float H00d(float t) => Shared.Math.HermiteSpline.H00d(t);
        public static float H10d(float t) => Shared.Math.HermiteSpline.H10d(t);
        public static float H01d(float t) => Shared.Math.HermiteSpline.H01d(t);
        public static float H11d(float t) => Shared.Math.HermiteSpline.H11d(t);

        // ---- Эрмитов сплайн: позиция и скорость (делегация) ----
        public static Vector2 EvaluateHermite(in HermiteCurve curve, float t)
        {
            // The empty shared curve created here is overwritten at once by the converted copy.
            var c = new Shared.Math.HermiteCurve();
            var cc = curve;
            c = cc.ToShared();
            return ToUnity(Shared.Math.HermiteSpline.EvaluateHermite(in c, t));
        }

        public static Vector2 EvaluateHermiteDerivative(in HermiteCurve curve, float t)
        {
            var cc = curve;
            var c = cc.ToShared();
            return ToUnity(Shared.Math.HermiteSpline.EvaluateHermiteDerivative(in c, t));
        }

        public static HermiteCurve CreateHermiteCurve(
            Vector2 p0, Vector2 v0, Vector2 p1, Vector2 v1,
            float duration, double startTimeMs)
        {
            // The curve is built entirely by the shared code, including how duration and
            // startTimeMs are stored; this method only converts the four vectors in and the curve
            // out.
            var sc = Shared.Math.HermiteSpline.CreateHermiteCurve(
                ToShared(p0), ToShared(v0), ToShared(p1), ToShared(v1), duration, startTimeMs);
            return HermiteCurve.FromShared(in sc);
        }

        /// <summary>
        /// catchUpFactor defaults to 1 and is passed through unchanged, together with the converted
        /// curve.
        /// </summary>
        public static float UpdateCurveParameter(in HermiteCurve curve, double currentTimeMs, float catchUpFactor = 1.0f)
        {
            var cc = curve;
            var c = cc.ToShared();
            return Shared.Math.HermiteSpline.UpdateCurveParameter(in c, currentTimeMs, catchUpFactor);
        }

        /// <summary>
        /// Completion is judged by the shared code from the converted curve and the given time.
        /// </summary>
        public static bool IsCurveComplete(in HermiteCurve curve, double currentTimeMs)
        {
            var cc = curve;
            var c = cc.ToShared();
            return Shared.Math.HermiteSpline.IsCurveComplete(in c, currentTimeMs);
        }

        /// <summary>
        /// Only the two vectors are converted; the timing arguments pass through as given.
        /// </summary>
        public static Vector2 PredictTargetPosition(
            Vector2 lastPos, Vector2 velocity,
            double lastSnapshotTimeMs, double currentTimeMs, float lookAheadMs)
        {
            return ToUnity(Shared.Math.HermiteSpline.PredictTargetPosition(
                ToShared(lastPos), ToShared(velocity),
                lastSnapshotTimeMs, currentTimeMs, lookAheadMs));
        }

        // ---- угол: кратчайший путь ----
        public static float NormalizeAngleRad(float angle) => Shared.Math.HermiteSpline.NormalizeAngleRad(angle);

        // ---- поворот по эрмиту (делегация) ----
        public static RotationCurve CreateRotationCurve(
            float r0, float w0, float r1, float w1,
            float duration, double startTimeMs)
        {
            // Rotation curves use scalar angles and angular rates, so only the curve struct itself
            // needs converting.
            var sc = Shared.Math.HermiteSpline.CreateRotationCurve(r0, w0, r1, w1, duration, startTimeMs);
            return RotationCurve.FromShared(in sc);
        }

        /// <summary>
        /// Evaluates a converted local copy, so the caller's RotationCurve stays unchanged.
        /// </summary>
        public static float EvaluateRotationHermite(in RotationCurve curve, float t)
        {
            var cc = curve;
            var c = cc.ToShared();
            return Shared.Math.HermiteSpline.EvaluateRotationHermite(in c, t);
        }

        public static float EvaluateRotationHermiteDerivative(in RotationCurve curve, float t)
        {
            var cc = curve;
            var c = cc.ToShared();
            return Shared.Math.HermiteSpline.EvaluateRotationHermiteDerivative(in c, t);
        }

        /// <summary>
        /// catchUpFactor defaults to 1 and is passed through unchanged, as for position curves.
        /// </summary>
        public static float UpdateRotationCurveParameter(in RotationCurve curve, double currentTimeMs, float catchUpFactor = 1.0f)
        {
            var cc = curve;
            var c = cc.ToShared();
            return Shared.Math.HermiteSpline.UpdateRotationCurveParameter(in c, currentTimeMs, catchUpFactor);
        }

        public static bool IsRotationCurveComplete(in RotationCurve curve, double currentTimeMs)
        {
            var cc = curve;
            var c = cc.ToShared();
            return Shared.Math.HermiteSpline.IsRotationCurveComplete(in c, currentTimeMs);
        }

        /// <summary>
        /// Takes only scalars, so it forwards the arguments unchanged.
        /// </summary>
        public static float PredictTargetRotation(
            float lastRot, float angularVelocity,
            double lastSnapshotTimeMs, double currentTimeMs, float lookAheadMs)
        {
            return Shared.Math.HermiteSpline.PredictTargetRotation(
                lastRot, angularVelocity, lastSnapshotTimeMs, currentTimeMs, lookAheadMs);
        }
    }
}
