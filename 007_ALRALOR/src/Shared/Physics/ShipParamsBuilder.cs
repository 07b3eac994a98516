using ALRALOR.Shared.Ships;

namespace ALRALOR.Shared.Physics;

/// <summary>
/// The one place ship figures are computed from a ShipConfig (they travel to the client as TTX).
/// Thrust comes from the config in MN, angles from degrees. MassKg and InertiaKgm2 are the live
/// values the caller integrates with; YawTorqueInertiaKgm2 is the dry passport inertia, which
/// fixes the yaw torque so that cargo slows the turn (ADR-0016).
/// </summary>
public static class ShipParamsBuilder
{
    private const float Deg2Rad = MathF.PI / 180f;
    private const float NewtonsPerMeganewton = 1_000_000f;

    /// <param name="inertiaKgm2">Live inertia; when omitted it is derived from massKg and the hull footprint.</param>
    /// <param name="speedMultiplier">Scales the linear thrust (1 = the config's own).</param>
    public static ShipParams Build(ShipConfig config, float massKg, float? inertiaKgm2 = null, float speedMultiplier = 1f)
    {
        var geometry = config.Geometry;
        var propulsion = config.Propulsion;
        var assist = config.FlightAssist;
        float dryMassKg = config.Hull.DryMass_t * 1000f;
        return new ShipParams
        {
            MassKg = massKg,
            InertiaKgm2 = inertiaKgm2 ?? ComputeInertiaKgm2(massKg, geometry.Length_m, geometry.Width_m),
            ThrustForwardN = propulsion.ThrustForce_MN.Forward * NewtonsPerMeganewton * speedMultiplier,
            ThrustReverseN = propulsion.ThrustForce_MN.Reverse * NewtonsPerMeganewton * speedMultiplier,
            ThrustLateralN = propulsion.ThrustForce_MN.Lateral * NewtonsPerMeganewton * speedMultiplier,
            YawAccelRadPerSec2 = propulsion.AngularAcceleration_dps2.Yaw * Deg2Rad,
            YawTorqueInertiaKgm2 = ComputeInertiaKgm2(dryMassKg, geometry.Length_m, geometry.Width_m),
            YawOmegaMaxRadPerSec = assist.AngularSpeedLimits_dps.Yaw * Deg2Rad,
            YawStopTimeS = assist.ComfortableAngularStopTime_s,
            YawCourseEpsRad = assist.YawCourseEpsilon_deg * Deg2Rad,
            YawAntipodeEpsRad = assist.YawAntipodeEpsilon_deg * Deg2Rad,
        };
    }

    /// <summary>Passport figures: dry mass and its inertia.</summary>
    public static ShipParams FromShipConfig(ShipConfig config)
    {
        float dryMassKg = config.Hull.DryMass_t * 1000f;
        return Build(config, dryMassKg, ComputeInertiaKgm2(dryMassKg, config.Geometry.Length_m, config.Geometry.Width_m));
    }

    public static FlightAssistParams BuildFlightAssist(ShipConfig config)
    {
        var assist = config.FlightAssist;
        return new FlightAssistParams
        {
            SpeedLimitForwardMps = assist.SpeedLimits_mps.Forward,
            SpeedLimitReverseMps = assist.SpeedLimits_mps.Reverse,
            SpeedLimitLateralMps = assist.SpeedLimits_mps.Lateral,
            CrewGLimitLinearG = assist.CrewGLimit.Linear_g,
            ComfortableBrakingTimeS = assist.ComfortableBrakingTime_s,
            EmergencyBrakingTimeS = assist.EmergencyBrakingTime_s,
            ComfortableLateralDampingAccelMps2 = assist.ComfortableLateralDampingAccel_mps2,
            CoastDeadzoneMps = assist.CoastDeadzone_mps,
        };
    }

    /// <summary>Yaw inertia of a uniform rectangle of the hull footprint: m·(L² + W²)/12.</summary>
    public static float ComputeInertiaKgm2(float massKg, float lengthM, float widthM)
        => massKg * (lengthM * lengthM + widthM * widthM) / 12f;
}
