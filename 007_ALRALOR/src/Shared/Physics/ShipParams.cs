namespace ALRALOR.Shared.Physics;

public struct ShipParams
{
    public float MassKg;
    public float InertiaKgm2;
    public float ThrustForwardN;
    public float ThrustReverseN;
    public float ThrustLateralN;
    public float YawAccelRadPerSec2;
    /// <summary>Б2: численный знаменатель inertia/torque; пусто → InertiaKgm2.</summary>
    public float YawTorqueInertiaKgm2;
    /// <summary>
    /// Radians per second: 3.14 rad/s is about half a turn each second.
    /// </summary>
    public float YawOmegaMaxRadPerSec;
    /// <summary>Б2: время тормоза разворота без double-integration intent→ω.</summary>
    public float YawStopTimeS;
    /// <summary>
    /// Tolerances are in radians: 0.01 rad is about 0.57 degrees.
    /// </summary>
    public float YawCourseEpsRad;
    /// <summary>Б2: порог почти-180° противоположности для детерминированного +CCW.</summary>
    public float YawAntipodeEpsRad;
}
