/*
 * Converts ship performance values between the domain structs and the ShipTtxProto wire message.
 * ToProto writes the ShipParams values at the top level and the FlightAssistParams values into a
 * nested FlightAssistTtxProto. ToShipParams reads back only the top-level values and never looks
 * at the nested flight-assist block, so a caller that needs the assist limits must read
 * proto.FlightAssist itself. The yaw fields change suffix between the two sides (RadPerSec2
 * against RadS2), but every value is copied unchanged, with no unit conversion.
 */
using ALRALOR.Shared.Physics;
using ALRALOR.Shared.Proto;

namespace ALRALOR.Shared.Network;

/// <summary>ТТХ корабля на проводе: <see cref="ShipParams"/> и параметры ассиста ↔ <see cref="ShipTtxProto"/>.</summary>
public static class ShipTtxMapper
{
    /// <summary>
    /// Both structs come in by readonly reference so they are not copied; each call builds a new
    /// proto.
    /// </summary>
    public static ShipTtxProto ToProto(in ShipParams shipParams, in FlightAssistParams flightAssist)
        => new()
        {
            MassKg = shipParams.MassKg,
            InertiaKgm2 = shipParams.InertiaKgm2,
            YawTorqueInertiaKgm2 = shipParams.YawTorqueInertiaKgm2,
            ThrustForwardN = shipParams.ThrustForwardN,
            ThrustReverseN = shipParams.ThrustReverseN,
            ThrustLateralN = shipParams.ThrustLateralN,
            YawAccelRadS2 = shipParams.YawAccelRadPerSec2,
            YawOmegaMaxRadS = shipParams.YawOmegaMaxRadPerSec,
            YawStopTimeS = shipParams.YawStopTimeS,
            YawCourseEpsRad = shipParams.YawCourseEpsRad,
            YawAntipodeEpsRad = shipParams.YawAntipodeEpsRad,
            FlightAssist = new FlightAssistTtxProto
            {
                SpeedLimitForwardMps = flightAssist.SpeedLimitForwardMps,
                SpeedLimitReverseMps = flightAssist.SpeedLimitReverseMps,
                SpeedLimitLateralMps = flightAssist.SpeedLimitLateralMps,
                CrewGLimitLinearG = flightAssist.CrewGLimitLinearG,
                ComfortableBrakingTimeS = flightAssist.ComfortableBrakingTimeS,
                EmergencyBrakingTimeS = flightAssist.EmergencyBrakingTimeS,
                ComfortableLateralDampingAccelMps2 = flightAssist.ComfortableLateralDampingAccelMps2,
                CoastDeadzoneMps = flightAssist.CoastDeadzoneMps,
            },
        };

    /// <summary>
    /// A null proto throws when its first property is read. Any ShipParams member not named in this
    /// initializer keeps its default value.
    /// </summary>
    public static ShipParams ToShipParams(ShipTtxProto proto)
        => new()
        {
            MassKg = proto.MassKg,
            InertiaKgm2 = proto.InertiaKgm2,
            YawTorqueInertiaKgm2 = proto.YawTorqueInertiaKgm2,
            ThrustForwardN = proto.ThrustForwardN,
            ThrustReverseN = proto.ThrustReverseN,
            ThrustLateralN = proto.ThrustLateralN,
            YawAccelRadPerSec2 = proto.YawAccelRadS2,
            YawOmegaMaxRadPerSec = proto.YawOmegaMaxRadS,
            YawStopTimeS = proto.YawStopTimeS,
            YawCourseEpsRad = proto.YawCourseEpsRad,
            YawAntipodeEpsRad = proto.YawAntipodeEpsRad,
        };
}
