using ALRALOR.Shared.Math;

namespace ALRALOR.Shared.Physics;

/// <summary>
/// Force and torque of the shared flight model. Thrust acts along the nose (cos θ, sin θ), strafe
/// along (−sin θ, +cos θ); StrafeY is not a force axis (below −0.5 it is the brake). Torque is
/// u·α_nom·I_τ, so the angular acceleration at the current inertia I is u·α_eff with
/// α_eff = α_nom·I_τ/I: cargo slows the turn (ADR-0016).
/// </summary>
public static class ShipForces
{
    /// <summary>StrafeY below this is the emergency brake.</summary>
    public const float BrakeThreshold = -0.5f;

    public static bool IsBrake(in ShipControl control) => control.StrafeY < BrakeThreshold;

    public static Vector2 ComputeForce(in ShipControl control, in ShipParams p, float rotation)
    {
        float thrustN = BodyThrustN(in control, in p);
        float strafeN = BodyStrafeN(in control, in p);
        float cos = MathF.Cos(rotation), sin = MathF.Sin(rotation);
        return new Vector2(cos * thrustN - sin * strafeN, sin * thrustN + cos * strafeN);
    }

    internal static float BodyThrustN(in ShipControl control, in ShipParams p)
        => control.Thrust >= 0f ? control.Thrust * p.ThrustForwardN : control.Thrust * p.ThrustReverseN;

    internal static float BodyStrafeN(in ShipControl control, in ShipParams p) => control.StrafeX * p.ThrustLateralN;

    /// <summary>Torque in torque-fraction mode (heading commands need the nose; see ShipIntegrator).</summary>
    public static float ComputeTorque(in ShipControl control, in ShipParams p, float omega, float dt)
        => ComputeYawFraction(in control, in p, omega, dt) * NominalTorqueNm(in p);

    public static float ComputeYawFraction(in ShipControl control, in ShipParams p, float omega, float dt)
        => ComputeYaw(in control, in p, omega, 0f, 1, dt, out _).TorqueFraction;

    /// <summary>α_eff = α_nom·I_τ/I; zero when the current inertia is not positive.</summary>
    public static float ComputeAlphaEff(in ShipParams p)
    {
        if (!(p.InertiaKgm2 > 0f) || !float.IsFinite(p.InertiaKgm2)) return 0f;
        return p.YawAccelRadPerSec2 * TorqueInertiaKgm2(in p) / p.InertiaKgm2;
    }

    /// <summary>Full-stick torque α_nom·I_τ.</summary>
    public static float NominalTorqueNm(in ShipParams p) => p.YawAccelRadPerSec2 * TorqueInertiaKgm2(in p);

    internal static float TorqueInertiaKgm2(in ShipParams p)
        => p.YawTorqueInertiaKgm2 > 0f ? p.YawTorqueInertiaKgm2 : p.InertiaKgm2;

    internal static YawCommand YawCommandOf(in ShipControl control)
        => control.YawKind == YawCommandKind.HeadingTarget
            ? YawCommand.Heading(control.YawHeadingRad)
            : YawCommand.Torque(control.YawInput);

    /// <summary>The yaw law on the ship's figures; I ≤ 0 gives no torque at all.</summary>
    internal static YawLawOutput ComputeYaw(in ShipControl control, in ShipParams p, float omega, float psiNose,
        int turnDir, float dt, out bool terminal)
    {
        terminal = false;
        float alphaEff = ComputeAlphaEff(in p);
        if (!(alphaEff > 0f)) return new YawLawOutput(0f, turnDir);
        var command = YawCommandOf(in control);
        return YawControlLaw.Compute(in command, omega, psiNose, turnDir, alphaEff, p.YawOmegaMaxRadPerSec,
            p.YawStopTimeS, p.YawCourseEpsRad, p.YawAntipodeEpsRad, dt, control.ControlLost, IsBrake(in control),
            out terminal);
    }
}
