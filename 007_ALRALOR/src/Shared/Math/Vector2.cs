/*
 * Mutable 2-D float value type with component arithmetic, dot product, distance and normalization.
 * Operators build new vectors and never change their operands. The two kinds of equality differ on
 * NaN: == compares the fields with float ==, so a vector holding NaN is unequal even to itself,
 * while Equals uses float.Equals, where NaN equals NaN.
 */
namespace ALRALOR.Shared.Math;

/// <summary>
/// 2-D float vector of the shared simulation (metres, m/s, kg·m/s). Engine-independent: client code converts it
/// to and from UnityEngine.Vector2.
/// </summary>
public struct Vector2 : System.IEquatable<Vector2>
{
    public float X;
    public float Y;

    public Vector2(float x, float y)
    {
        X = x;
        Y = y;
    }

    public static Vector2 Zero => new Vector2(0f, 0f);
    public static Vector2 One => new Vector2(1f, 1f);
    public static Vector2 Right => new Vector2(1f, 0f);

    /// <summary>
    /// Squared length without the square root; comparing it against a squared threshold gives the
    /// same ordering as Magnitude.
    /// </summary>
    public readonly float SqrMagnitude => X * X + Y * Y;
    public readonly float Magnitude => System.MathF.Sqrt(X * X + Y * Y);

    /// <summary>Unit vector in the same direction; zero for a (near-)zero vector.</summary>
    public readonly Vector2 Normalized
    {
        get
        {
            float m = Magnitude;
            // For (3, 4) the magnitude is 5 and the result is (0.6, 0.8); at a magnitude of 1e-6
            // or less Zero is returned instead of dividing by a near-zero length.
            return m > 1e-6f ? new Vector2(X / m, Y / m) : Zero;
        }
    }

    public static float Dot(Vector2 a, Vector2 b) => a.X * b.X + a.Y * b.Y;
    public static float Distance(Vector2 a, Vector2 b) => (a - b).Magnitude;

    public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.X + b.X, a.Y + b.Y);
    public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.X - b.X, a.Y - b.Y);
    public static Vector2 operator -(Vector2 v) => new Vector2(-v.X, -v.Y);
    public static Vector2 operator *(Vector2 v, float s) => new Vector2(v.X * s, v.Y * s);
    public static Vector2 operator *(float s, Vector2 v) => new Vector2(v.X * s, v.Y * s);
    public static Vector2 operator /(Vector2 v, float s) => new Vector2(v.X / s, v.Y / s);
    /// <summary>
    /// Exact comparison with no tolerance, so results of different float rounding paths may compare
    /// unequal.
    /// </summary>
    public static bool operator ==(Vector2 a, Vector2 b) => a.X == b.X && a.Y == b.Y;
    public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);

    public readonly bool Equals(Vector2 other) => X.Equals(other.X) && Y.Equals(other.Y);
    public override readonly bool Equals(object? obj) => obj is Vector2 other && Equals(other);
    public override readonly int GetHashCode() => System.HashCode.Combine(X, Y);
    /// <summary>
    /// InvariantCulture keeps the decimal separator a period whatever the thread culture is, so
    /// (1.5, 2) reads the same everywhere.
    /// </summary>
    public override readonly string ToString() =>
        string.Format(System.Globalization.CultureInfo.InvariantCulture, "({0}, {1})", X, Y);
}
