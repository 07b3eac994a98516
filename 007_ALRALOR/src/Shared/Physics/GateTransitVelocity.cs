using ALRALOR.Shared.Math;

namespace ALRALOR.Shared.Physics;

/// <summary>
/// Velocity of a body carried through a gate pair, as the server's sector migration gives it:
/// rotated from the source gate's frame onto the reversed twin gate's frame, then capped at
/// 0.99 · c' of the destination. The float operations keep the server's order, so both give the
/// same bits.
/// </summary>
public static class GateTransitVelocity
{
    public static Vector2 MapThroughGatePair(Vector2 velocity, float srcRotDeg, float dstRotDeg, float dstCPrime)
    {
        float gateAngle = srcRotDeg * MathF.PI / 180f;
        float rotationDelta = dstRotDeg * MathF.PI / 180f + MathF.PI - gateAngle;
        var cos = MathF.Cos(rotationDelta);
        var sin = MathF.Sin(rotationDelta);
        var local = new Vector2(velocity.X * cos - velocity.Y * sin, velocity.X * sin + velocity.Y * cos);
        float speed = local.Magnitude;
        float max = 0.99f * dstCPrime;
        return speed > max && speed > 1e-6f ? local * (max / speed) : local;
    }
}
