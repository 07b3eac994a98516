/*
 * Field-only assist tuning with no behaviour or validation; every limit, time and deadzone
 * defaults to zero until a caller sets it.
 */
namespace ALRALOR.Shared.Physics;

public struct FlightAssistParams
{
    public float SpeedLimitForwardMps;
    public float SpeedLimitReverseMps;
    public float SpeedLimitLateralMps;
    public float CrewGLimitLinearG;
    public float ComfortableBrakingTimeS;
    public float EmergencyBrakingTimeS;
    public float ComfortableLateralDampingAccelMps2;
    public float CoastDeadzoneMps;
}
