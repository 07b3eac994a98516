using ALRALOR.Shared.Math;

namespace ALRALOR.Shared.Physics;

/// <summary>Result of one sample of the transit predicate.</summary>
public readonly struct GateTransitStep
{
    public GateTransitPhase Phase { get; }
    public bool Passed { get; }

    public GateTransitStep(GateTransitPhase phase, bool passed)
    {
        Phase = phase;
        Passed = passed;
    }
}

/// <summary>
/// Transit of a ship circle through a gate line (U2.Design.md §13.3). The circle arms the phase
/// when it is wholly in front of the line; a pass is the first sample that finds it wholly behind
/// while armed and wholly inside the gap (touching the gap edge counts). Wholly behind always
/// disarms; a straddling sample keeps the phase. Depth is measured along the front normal.
/// </summary>
public static class GateTransitPredicate
{
    public static float SignedDepth(Vector2 gatePosition, float rotDeg, Vector2 point)
        => Vector2.Dot(point - gatePosition, GateGeometry.FrontNormal(rotDeg));

    public static float LateralOffset(Vector2 gatePosition, float rotDeg, Vector2 point)
        => Vector2.Dot(point - gatePosition, GateGeometry.LineDirection(rotDeg));

    /// <summary>A circle of this radius at this lateral offset lies wholly within the gap.</summary>
    public static bool FitsAperture(float lateral, float radius, float gapWidth)
        => MathF.Abs(lateral) <= gapWidth * 0.5f - radius;

    public static GateTransitStep Step(GateTransitPhase phase, Vector2 gatePosition, float rotDeg, float gapWidth,
        Vector2 center, float radius)
    {
        float depth = SignedDepth(gatePosition, rotDeg, center);
        if (depth >= radius)
            return new GateTransitStep(GateTransitPhase.Armed, false);
        if (depth <= -radius)
        {
            bool passed = phase == GateTransitPhase.Armed
                && FitsAperture(LateralOffset(gatePosition, rotDeg, center), radius, gapWidth);
            return new GateTransitStep(GateTransitPhase.Idle, passed);
        }
        return new GateTransitStep(phase, false);
    }
}
