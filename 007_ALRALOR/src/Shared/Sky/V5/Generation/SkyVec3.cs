/*
 * Immutable 3-D vector of doubles: component-wise arithmetic with scalars, dot and cross products,
 * length and normalization, and exact component equality.
 */
using System;

namespace ALRALOR.Shared.Sky.V5.Generation
{
    using Math = System.Math;
    public readonly struct SkyVec3 : IEquatable<SkyVec3>
    {
        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public SkyVec3(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        /// <summary>
        /// Index 0, 1 or 2 selects X, Y or Z; any other index throws.
        /// </summary>
        public double this[int i] => i switch
        {
            0 => X,
            1 => Y,
            2 => Z,
            _ => throw new ArgumentOutOfRangeException(nameof(i)),
        };

        public static SkyVec3 operator +(SkyVec3 a, SkyVec3 b) => new SkyVec3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static SkyVec3 operator -(SkyVec3 a, SkyVec3 b) => new SkyVec3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static SkyVec3 operator *(SkyVec3 a, double s) => new SkyVec3(a.X * s, a.Y * s, a.Z * s);
        public static SkyVec3 operator /(SkyVec3 a, double s) => new SkyVec3(a.X / s, a.Y / s, a.Z / s);

        public double Dot(SkyVec3 b) => X * b.X + Y * b.Y + Z * b.Z;
        /// <summary>
        /// Right-handed cross product: (1,0,0) x (0,1,0) gives (0,0,1).
        /// </summary>
        public SkyVec3 Cross(SkyVec3 b) => new SkyVec3(
            Y * b.Z - Z * b.Y,
            Z * b.X - X * b.Z,
            X * b.Y - Y * b.X);
        public double Norm() => Math.Sqrt(Dot(this));
        /// <summary>
        /// Divides by the length with no zero check, so a zero vector gives NaN components.
        /// </summary>
        public SkyVec3 Normalized() => this / Norm();

        /// <summary>
        /// Uses double.Equals, so NaN components compare equal to NaN, consistent with GetHashCode.
        /// </summary>
        public bool Equals(SkyVec3 other) => X.Equals(other.X) && Y.Equals(other.Y) && Z.Equals(other.Z);
        public override bool Equals(object? obj) => obj is SkyVec3 other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(X, Y, Z);
        /// <summary>
        /// The R format with invariant culture writes components that parse back to the same
        /// doubles.
        /// </summary>
        public override string ToString() =>
            FormattableString.Invariant($"({X:R}, {Y:R}, {Z:R})");
    }
}
