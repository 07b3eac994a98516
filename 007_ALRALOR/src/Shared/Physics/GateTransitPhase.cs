using ALRALOR.Shared.Math;

namespace ALRALOR.Shared.Physics;

public enum GateTransitPhase : byte
{
    /// <summary>
    /// Explicit byte values; 0 is Idle, so an unset phase reads as Idle.
    /// </summary>
    Idle = 0,
    Armed = 1
}

/// <summary>
/// Momenta are the state and velocities derive from them, e.g. P=(2000,0) kg·m/s with m=1000 kg
/// gives v=(2,0) m/s.
/// </summary>
public struct ShipKinematicState
{
    public Vector2 Position;
    public float Rotation;
    /// <summary>P [kg·м/s] — единственный источник линейного импульса.</summary>
    public Vector2 LinearMomentum;
    /// <summary>L [Н·м·с] — единственный источник углового импульса.</summary>
    public float AngularMomentum;
    public int TurnDir;
    /// <summary>производная от P/m; не является источником импульса.</summary>
    public Vector2 LinearVelocity;
    /// <summary>производная от L/I; не является источником импульса.</summary>
    public float AngularVelocity;
}
