namespace ALRALOR.Shared.Math;

/// <summary>
/// Cubic Hermite interpolation and angle helpers shared by the client smoothers and prediction.
/// Curve tangents are velocities (units per second); they are scaled by the duration inside, so
/// the derivative comes back in the same units.
/// </summary>
public static class HermiteSpline
{
    private const float TwoPi = 2f * System.MathF.PI;

    /// <summary>Shortest allowed curve duration, seconds.</summary>
    public const float MinDurationSeconds = 0.001f;

    // ---- basis ----
    public static float H00(float t) => 2f * t * t * t - 3f * t * t + 1f;
    public static float H10(float t) => t * t * t - 2f * t * t + t;
    public static float H01(float t) => -2f * t * t * t + 3f * t * t;
    public static float H11(float t) => t * t * t - t * t;
    public static float H00d(float t) => 6f * t * t - 6f * t;
    public static float H10d(float t) => 3f * t * t - 4f * t + 1f;
    public static float H01d(float t) => -6f * t * t + 6f * t;
    public static float H11d(float t) => 3f * t * t - 2f * t;

    // ---- angles ----

    /// <summary>Wraps to [−π, π]; NaN and ±∞ give 0. The remainder first keeps huge inputs fast.</summary>
    public static float NormalizeAngleRad(float angle)
    {
        if (!float.IsFinite(angle)) return 0f;
        angle %= TwoPi;
        while (angle > System.MathF.PI) angle -= TwoPi;
        while (angle < -System.MathF.PI) angle += TwoPi;
        return angle;
    }

    /// <summary>From a toward b along the shortest arc; the result is not wrapped.</summary>
    public static float LerpAngleRad(float a, float b, float t) => a + NormalizeAngleRad(b - a) * t;

    // ---- position curve ----

    public static HermiteCurve CreateHermiteCurve(Vector2 p0, Vector2 v0, Vector2 p1, Vector2 v1,
        float durationSeconds, double currentTimeMs) => new HermiteCurve
    {
        P0 = p0, V0 = v0, P1 = p1, V1 = v1,
        Duration = ClampDuration(durationSeconds), T = 0f, StartTimeMs = currentTimeMs
    };

    public static Vector2 EvaluateHermite(in HermiteCurve curve, float t)
    {
        t = Clamp01(t);
        float d = curve.Duration;
        return curve.P0 * H00(t) + curve.V0 * (H10(t) * d) + curve.P1 * H01(t) + curve.V1 * (H11(t) * d);
    }

    /// <summary>Velocity along the curve, per second.</summary>
    public static Vector2 EvaluateHermiteDerivative(in HermiteCurve curve, float t)
    {
        t = Clamp01(t);
        float d = ClampDuration(curve.Duration);
        return (curve.P0 * H00d(t) + curve.P1 * H01d(t)) / d + curve.V0 * H10d(t) + curve.V1 * H11d(t);
    }

    /// <summary>Curve parameter at a time: elapsed over duration, sped up by delta (1 = none), clamped to [0, 1].</summary>
    public static float UpdateCurveParameter(in HermiteCurve curve, double currentTimeMs, float delta = 1f)
        => Parameter(curve.StartTimeMs, curve.Duration, currentTimeMs, delta);

    public static bool IsCurveComplete(in HermiteCurve curve, double currentTimeMs)
        => Parameter(curve.StartTimeMs, curve.Duration, currentTimeMs, 1f) >= 1f;

    /// <summary>Linear extrapolation over the snapshot age plus deltaMs.</summary>
    public static Vector2 PredictTargetPosition(Vector2 position, Vector2 velocity,
        double lastTimeMs, double currentTimeMs, float deltaMs)
        => position + velocity * AheadSeconds(lastTimeMs, currentTimeMs, deltaMs);

    // ---- rotation curve ----

    /// <summary>R1 is moved next to r0 along the shortest arc, so it may lie outside [−π, π].</summary>
    public static RotationCurve CreateRotationCurve(float r0, float w0, float r1, float w1,
        float durationSeconds, double currentTimeMs) => new RotationCurve
    {
        R0 = r0, W0 = w0, R1 = r0 + NormalizeAngleRad(r1 - r0), W1 = w1,
        Duration = ClampDuration(durationSeconds), T = 0f, StartTimeMs = currentTimeMs
    };

    public static float EvaluateRotationHermite(in RotationCurve curve, float t)
    {
        t = Clamp01(t);
        float d = curve.Duration;
        return curve.R0 * H00(t) + curve.W0 * H10(t) * d + curve.R1 * H01(t) + curve.W1 * H11(t) * d;
    }

    public static float EvaluateRotationHermiteDerivative(in RotationCurve curve, float t)
    {
        t = Clamp01(t);
        float d = ClampDuration(curve.Duration);
        return (curve.R0 * H00d(t) + curve.R1 * H01d(t)) / d + curve.W0 * H10d(t) + curve.W1 * H11d(t);
    }

    public static float UpdateRotationCurveParameter(in RotationCurve curve, double currentTimeMs, float delta = 1f)
        => Parameter(curve.StartTimeMs, curve.Duration, currentTimeMs, delta);

    public static bool IsRotationCurveComplete(in RotationCurve curve, double currentTimeMs)
        => Parameter(curve.StartTimeMs, curve.Duration, currentTimeMs, 1f) >= 1f;

    public static float PredictTargetRotation(float rotation, float angularVelocity,
        double lastTimeMs, double currentTimeMs, float deltaMs)
        => NormalizeAngleRad(rotation + angularVelocity * AheadSeconds(lastTimeMs, currentTimeMs, deltaMs));

    // ---- helpers ----

    private static float Parameter(double startTimeMs, float duration, double currentTimeMs, float delta)
    {
        float elapsedMs = (float)(currentTimeMs - startTimeMs);
        float durationMs = ClampDuration(duration) * 1000f;
        return Clamp01(elapsedMs / durationMs * delta);
    }

    private static float AheadSeconds(double lastTimeMs, double currentTimeMs, float deltaMs)
        => (float)((currentTimeMs - lastTimeMs + deltaMs) / 1000d);

    private static float ClampDuration(float seconds)
        => seconds >= MinDurationSeconds ? seconds : MinDurationSeconds;

    private static float Clamp01(float t) => t > 1f ? 1f : (t >= 0f ? t : 0f);
}
