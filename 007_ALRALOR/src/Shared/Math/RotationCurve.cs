/*
 * Field-only mutable struct with no behaviour; every field defaults to zero.
 */
namespace ALRALOR.Shared.Math;

public struct RotationCurve
{
    public float R0;
    public float W0;
    public float R1;
    public float W1;
    public float Duration;
    public float T;
    public double StartTimeMs;
}
