/*
 * Turns contact directions into compact ship-local sphere coordinates and back.
 * FromCollisionNormal rotates a 2D world normal by the ship's yaw into the ship's X/Z plane.
 * Encode folds any nonzero direction onto an octahedron and quantizes it to two 16-bit values, and
 * Decode reverses that mapping to a unit vector. AngularCoverage decodes a stored coordinate and
 * compares its dot product with a center direction against the cosine of a radius.
 */
using ALRALOR.Shared.Math;

namespace ALRALOR.Shared.Paint;

/// <summary>A non-unit, ship-local collision or projection vector.</summary>
public readonly struct ShipLocalDirection
{
    public ShipLocalDirection(float x, float y, float z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public float X { get; }
    public float Y { get; }
    public float Z { get; }

    public override string ToString()
    {
        return $"({X}, {Y}, {Z})";
    }

    public ShipLocalDirection Normalized()
    {
        // A zero vector, or components large enough to overflow the squared length, throws instead
        // of producing NaN or a division by zero.
        var lengthSquared = X * X + Y * Y + Z * Z;
        if (!float.IsFinite(lengthSquared) || lengthSquared <= 0f)
            throw new ArgumentException("A wear direction must be finite and non-zero.");

        var inverse = 1f / MathF.Sqrt(lengthSquared);
        return new ShipLocalDirection(X * inverse, Y * inverse, Z * inverse);
    }

    public static float Dot(ShipLocalDirection left, ShipLocalDirection right)
    {
        return left.X * right.X + left.Y * right.Y + left.Z * right.Z;
    }
}

/// <summary>Deterministic octahedral coordinate on the full ship-local sphere.</summary>
public readonly struct QuantizedWearCoordinate
{
    public QuantizedWearCoordinate(ushort u, ushort v)
    {
        U = u;
        V = v;
    }

    public ushort U { get; }
    public ushort V { get; }

    public override string ToString()
    {
        return $"({U}, {V})";
    }
}

public static class LivingPaintCoordinates
{
    private const float QuantizedMaximum = ushort.MaxValue;

    /// <summary>
    /// Converts a world-space normal into fixed ship axes. X and Z are ship right and forward at yaw zero.
    /// Rotating the returned ship-local wear center together with the ship preserves world contact direction.
    /// </summary>
    public static ShipLocalDirection FromCollisionNormal(
        Vector2 collisionNormal,
        float shipYawRadians,
        bool invert
    )
    {
        var sourceLengthSquared =
            collisionNormal.X * collisionNormal.X + collisionNormal.Y * collisionNormal.Y;
        if (!float.IsFinite(sourceLengthSquared) || sourceLengthSquared <= 0f)
            throw new ArgumentException(
                "A collision normal must be finite and non-zero.",
                nameof(collisionNormal)
            );

        var sign = invert ? -1f : 1f;
        var inverse = sign / MathF.Sqrt(sourceLengthSquared);
        var x = collisionNormal.X * inverse;
        var y = collisionNormal.Y * inverse;
        var cos = MathF.Cos(shipYawRadians);
        var sin = MathF.Sin(shipYawRadians);
        // At yaw 0, the world normal (1, 0) becomes pure ship forward (right 0, forward 1). At yaw
        // π/2, the world normal (0, 1) becomes ship forward. The ship-local Y is always 0.
        var shipRight = -sin * x + cos * y;
        var shipForward = cos * x + sin * y;
        return new ShipLocalDirection(shipRight, 0f, shipForward);
    }

    public static QuantizedWearCoordinate Encode(ShipLocalDirection direction)
    {
        var d = direction.Normalized();
        // Dividing by the L1 norm puts the point on the octahedron |x| + |y| + |z| = 1. For the
        // upper hemisphere, x and y alone then identify the point.
        var l1 = MathF.Abs(d.X) + MathF.Abs(d.Y) + MathF.Abs(d.Z);
        var x = d.X / l1;
        var y = d.Y / l1;
        // Lower-hemisphere points are folded out into the corner triangles, so the whole sphere
        // fits in [-1, 1]². For example, straight back (0, 0, -1) first gives x = y = 0, then
        // folds to (1, 1), which quantizes to (65535, 65535).
        if (d.Z < 0f)
        {
            var oldX = x;
            var oldY = y;
            x = (1f - MathF.Abs(oldY)) * SignNotZero(oldX);
            y = (1f - MathF.Abs(oldX)) * SignNotZero(oldY);
        }

        // Each axis maps from [-1, 1] to [0, 1] and is rounded to 65535 steps. Straight ahead (0,
        // 0, 1) encodes as (32768, 32768), because 0.5 × 65535 = 32767.5 rounds to even under
        // MathF.Round.
        return new QuantizedWearCoordinate(Quantize(x * 0.5f + 0.5f), Quantize(y * 0.5f + 0.5f));
    }

    public static ShipLocalDirection Decode(QuantizedWearCoordinate coordinate)
    {
        var x = coordinate.U / QuantizedMaximum * 2f - 1f;
        var y = coordinate.V / QuantizedMaximum * 2f - 1f;
        // For upper-hemisphere points z >= 0, so t is 0 and x, y pass through unchanged. For
        // folded points t = -z unfolds them: (65535, 65535) gives x = y = 1, z = -1, t = 1, and
        // decodes back to (0, 0, -1).
        var z = 1f - MathF.Abs(x) - MathF.Abs(y);
        var t = Clamp(-z, 0f, 1f);
        x += x >= 0f ? -t : t;
        y += y >= 0f ? -t : t;
        // Normalizing restores unit length, since the octahedral point has L1 length 1, not
        // Euclidean length 1.
        return new ShipLocalDirection(x, y, z).Normalized();
    }

    /// <summary>Angular adapter: true when the quantized point is within the supplied cosine threshold.</summary>
    public static bool AngularCoverage(
        QuantizedWearCoordinate coordinate,
        ShipLocalDirection center,
        float angularRadiusRadians
    )
    {
        if (!float.IsFinite(angularRadiusRadians) || angularRadiusRadians < 0f)
            throw new ArgumentOutOfRangeException(nameof(angularRadiusRadians));

        var decoded = Decode(coordinate);
        var normalizedCenter = center.Normalized();
        // The test is inclusive. A radius of zero requires the dot product to reach 1.
        return ShipLocalDirection.Dot(decoded, normalizedCenter)
            >= MathF.Cos(angularRadiusRadians);
    }

    private static ushort Quantize(float value)
    {
        // Clamping before rounding keeps the result within 0..65535, so the ushort cast cannot
        // wrap.
        return (ushort)MathF.Round(Clamp(value, 0f, 1f) * QuantizedMaximum);
    }

    private static float SignNotZero(float value)
    {
        // Zero counts as positive, so folding a point that lies on an axis never multiplies by
        // zero.
        return value < 0f ? -1f : 1f;
    }

    private static float Clamp(float value, float minimum, float maximum)
    {
        if (value < minimum)
            return minimum;
        return value > maximum ? maximum : value;
    }
}
