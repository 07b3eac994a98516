using ALRALOR.Shared.Math;

namespace ALRALOR.Shared.Physics;

/// <summary>
/// Slow-light constants. MaxSpeedFactor is the working speed limit of a body (0.99 c'),
/// GammaClampFactor only guards the γ formula (0.999 c'); they are separate axes.
/// </summary>
public static class SlowLightDefaults
{
    public const float MaxSpeedFactor = 0.99f;
    public const float GammaClampFactor = 0.999f;
}

/// <summary>
/// Relativistic conversions at the world light speed c': p = γ·m·v, and back in closed form
/// v = p / (m·√(1 + (p/(m·c'))²)), capped at MaxSpeedFactor·c'.
/// </summary>
public static class RelativisticMath
{
    public const float MaxSpeedFactor = SlowLightDefaults.MaxSpeedFactor;
    public const float GammaClampFactor = SlowLightDefaults.GammaClampFactor;

    public static float CalculateBeta(float speed, float c)
        => c > 0f && float.IsFinite(c) ? speed / c : 0f;

    /// <summary>γ = 1/√(1 − β²), with |β| held at most GammaClampFactor so γ stays finite.</summary>
    public static float Gamma(float beta)
    {
        float b = MathF.Abs(beta);
        if (!(b < GammaClampFactor)) b = GammaClampFactor;
        return 1f / MathF.Sqrt(1f - b * b);
    }

    public static Vector2 VelocityToMomentum(Vector2 velocity, float mass, float c)
    {
        float gamma = Gamma(CalculateBeta(velocity.Magnitude, c));
        return velocity * (gamma * mass);
    }

    public static Vector2 MomentumToVelocity(Vector2 momentum, float mass, float c)
        => MomentumToVelocity(momentum, mass, c, out _);

    /// <summary>Same as <see cref="MomentumToVelocity(Vector2,float,float)"/>; capped tells whether the speed was cut to the limit.</summary>
    public static Vector2 MomentumToVelocity(Vector2 momentum, float mass, float c, out bool capped)
    {
        capped = false;
        float p = momentum.Magnitude;
        if (!(mass > 0f) || !(c > 0f) || !float.IsFinite(c) || !(p > 0f)) return Vector2.Zero;
        float u = p / (mass * c);                       // β·γ
        float beta = u / MathF.Sqrt(1f + u * u);
        if (!float.IsFinite(beta)) beta = 1f;           // u overflowed: the body is at c'
        float speed = beta * c;
        float limit = MaxSpeedFactor * c;
        if (speed > limit)
        {
            speed = limit;
            capped = true;
        }
        return momentum * (speed / p);
    }
}
