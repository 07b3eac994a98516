namespace ALRALOR.Shared.Math;

/// <summary>
/// Cubic Hermite position curve: endpoints P0/P1 with velocities V0/V1 in m/s over Duration
/// seconds, started at StartTimeMs.
/// </summary>
public struct HermiteCurve
{
    public Vector2 P0;
    public Vector2 V0;
    public Vector2 P1;
    public Vector2 V1;
    public float Duration;
    public float T;
    public double StartTimeMs;
}
