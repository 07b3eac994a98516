using ALRALOR.Shared.Math;

namespace ALRALOR.Shared.Physics;

/// <summary>
/// TorqueFraction is 0, so an unset control reads as a torque fraction.
/// </summary>
public enum YawCommandKind : byte
{
    TorqueFraction = 0,   // YawInput бывшего [-1,1] — старые replay/тесты
    HeadingTarget = 1     // YawInput float [-π,π) — текущий поток управления
}

public struct ShipControl
{
    public float Thrust;
    public float StrafeX;
    public float StrafeY;
    public YawCommandKind YawKind;
    /// <summary>
    /// Read according to YawKind: either a fraction in [-1,1] or a heading in [-π,π).
    /// </summary>
    public float YawInput;
    public float YawHeadingRad;
    public bool ControlLost;
}
