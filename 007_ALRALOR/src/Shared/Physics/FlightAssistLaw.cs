using ALRALOR.Shared.Math;

namespace ALRALOR.Shared.Physics;

/// <summary>Linear command of the flight-assist law: thrust and lateral strafe, each in [−1, 1].</summary>
public struct LinearControl
{
    public float Thrust;
    public float StrafeX;
}

/// <summary>
/// Flight-assist law on the linear axes, in the ship frame (forward = nose, lateral = (−sin θ, cos θ)).
/// <list type="bullet">
/// <item>Brake (StrafeY below −0.5) works with FA on and off: the forward axis decelerates over
/// EmergencyBrakingTimeS, the lateral axis stops within the tick as far as its thrust allows.</item>
/// <item>FA off, no brake: Thrust and StrafeX pass through unchanged.</item>
/// <item>FA on: pilot thrust is cut so one tick lands on the speed ceiling and blocked at or over
/// it. With the throttle idle the ship coasts, except that over the ceiling it decelerates back
/// and at or below the coast dead zone the rest is settled; both use ComfortableBrakingTimeS.
/// With the strafe idle and no yaw activity the lateral drift is damped at the comfortable
/// acceleration, limited by the crew g-limit and the lateral thrust.</item>
/// </list>
/// Only the lateral damping is g-limited; the brake is not.
/// </summary>
public static class FlightAssistLaw
{
    /// <summary>Standard gravity for the crew g-limit, m/s².</summary>
    public const float StandardGravityMps2 = 9.81f;

    /// <summary>Denominator guard for a dead thruster axis.</summary>
    private const float Epsilon = 1e-6f;

    public static LinearControl Apply(in ShipControl raw, Vector2 worldVelocity, float rotation, in ShipParams p,
        in FlightAssistParams fa, float dt, bool faEnabled)
        => Apply(in raw, worldVelocity, rotation, in p, in fa, dt, faEnabled, out _);

    /// <param name="lateralTerminal">True when the lateral damping cancels the whole drift within this tick.</param>
    public static LinearControl Apply(in ShipControl raw, Vector2 worldVelocity, float rotation, in ShipParams p,
        in FlightAssistParams fa, float dt, bool faEnabled, out bool lateralTerminal)
    {
        lateralTerminal = false;
        bool brake = ShipForces.IsBrake(in raw);
        if (!faEnabled && !brake)
            return new LinearControl { Thrust = raw.Thrust, StrafeX = raw.StrafeX };

        float cos = MathF.Cos(rotation), sin = MathF.Sin(rotation);
        float vForward = worldVelocity.X * cos + worldVelocity.Y * sin;
        float vLateral = -worldVelocity.X * sin + worldVelocity.Y * cos;
        float aForward = Accel(p.ThrustForwardN, p.MassKg);
        float aReverse = Accel(p.ThrustReverseN, p.MassKg);
        float aLateral = Accel(p.ThrustLateralN, p.MassKg);

        if (brake)
        {
            float emergency = fa.EmergencyBrakingTimeS > 0f ? fa.EmergencyBrakingTimeS : MathF.Max(dt, Epsilon);
            return new LinearControl
            {
                Thrust = Decelerate(vForward, aForward, aReverse, emergency),
                StrafeX = DampLateral(vLateral, aLateral, aLateral, dt, out lateralTerminal),
            };
        }

        float thrust = raw.Thrust;
        if (thrust > 0f)
            thrust = vForward >= fa.SpeedLimitForwardMps
                ? 0f : MathF.Min(thrust, (fa.SpeedLimitForwardMps - vForward) / MathF.Max(aForward * dt, Epsilon));
        else if (thrust < 0f)
            thrust = -vForward >= fa.SpeedLimitReverseMps
                ? 0f : MathF.Max(thrust, -(fa.SpeedLimitReverseMps + vForward) / MathF.Max(aReverse * dt, Epsilon));
        else
        {
            float comfortable = fa.ComfortableBrakingTimeS > 0f ? fa.ComfortableBrakingTimeS : MathF.Max(dt, Epsilon);
            if (vForward > fa.SpeedLimitForwardMps)
                thrust = Decelerate(vForward - fa.SpeedLimitForwardMps, aForward, aReverse, comfortable);
            else if (-vForward > fa.SpeedLimitReverseMps)
                thrust = Decelerate(vForward + fa.SpeedLimitReverseMps, aForward, aReverse, comfortable);
            else if (MathF.Abs(vForward) <= fa.CoastDeadzoneMps)
                thrust = Decelerate(vForward, aForward, aReverse, comfortable);
        }

        float strafe = raw.StrafeX;
        if (strafe > 0f)
            strafe = vLateral >= fa.SpeedLimitLateralMps
                ? 0f : MathF.Min(strafe, (fa.SpeedLimitLateralMps - vLateral) / MathF.Max(aLateral * dt, Epsilon));
        else if (strafe < 0f)
            strafe = -vLateral >= fa.SpeedLimitLateralMps
                ? 0f : MathF.Max(strafe, -(fa.SpeedLimitLateralMps + vLateral) / MathF.Max(aLateral * dt, Epsilon));
        else
        {
            var yaw = ShipForces.YawCommandOf(in raw);
            if (!YawControlLaw.IsYawActive(in yaw, rotation, p.YawCourseEpsRad))
            {
                float limit = MathF.Min(MathF.Min(fa.ComfortableLateralDampingAccelMps2,
                    fa.CrewGLimitLinearG * StandardGravityMps2), aLateral);
                strafe = DampLateral(vLateral, limit, aLateral, dt, out lateralTerminal);
            }
        }

        return new LinearControl { Thrust = Clamp(thrust), StrafeX = Clamp(strafe) };
    }

    /// <summary>Command against v that removes it over time T: reverse thrust for forward motion, forward thrust for backward.</summary>
    private static float Decelerate(float v, float aForward, float aReverse, float timeS)
    {
        if (v > 0f) return Clamp(-(v / (MathF.Max(aReverse, Epsilon) * timeS)));
        if (v < 0f) return Clamp(-(v / (MathF.Max(aForward, Epsilon) * timeS)));
        return 0f;
    }

    /// <summary>Lateral command against the drift at up to accelLimit; within one tick if the limit allows.</summary>
    private static float DampLateral(float vLateral, float accelLimit, float aLateral, float dt, out bool terminal)
    {
        terminal = false;
        if (vLateral == 0f || !float.IsFinite(vLateral)) return 0f;
        float need = MathF.Abs(vLateral) / dt;
        terminal = need <= accelLimit;
        float accel = MathF.Min(need, accelLimit);
        return Clamp(-(MathF.Sign(vLateral) * accel) / MathF.Max(aLateral, Epsilon));
    }

    private static float Accel(float thrustN, float massKg)
        => massKg > 0f && float.IsFinite(massKg) ? thrustN / massKg : 0f;

    private static float Clamp(float v) => v > 1f ? 1f : (v < -1f ? -1f : v);
}
