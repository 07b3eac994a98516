/*
 * Maps view directions between rest space and the apparent space of a viewer moving along
 * context.VelocityAxis at speed Beta. From the same context it derives the Doppler factor, the
 * angular size scale and the transformed spectral radiance. The two direction structs keep the
 * frames apart by type: Create normalises any finite non-zero vector, while FromNormalized takes
 * the values as given. Each method that takes a direction checks unit length, splits the direction
 * into an axial cosine and a tangent part, and rescales each. WorldObjectDoppler wraps the
 * rest-direction Doppler factor and turns it into RGB multipliers.
 */
using System;
using ALRALOR.Shared.Sky.V5.Contracts;
using ALRALOR.Shared.Sky.V5.Generation;

namespace ALRALOR.Shared.Sky.V5.Relativity;

public readonly struct RestSpaceDirection : IEquatable<RestSpaceDirection>
{
    public double X { get; }
    public double Y { get; }
    public double Z { get; }
    public bool IsFinite => double.IsFinite(X) && double.IsFinite(Y) && double.IsFinite(Z);
    public double SquaredMagnitude => X * X + Y * Y + Z * Z;

    private RestSpaceDirection(double x, double y, double z) { X = x; Y = y; Z = z; }

    public static RestSpaceDirection Create(double x, double y, double z)
    {
        var normalized = Normalize(x, y, z, "REST_SPACE direction");
        return new RestSpaceDirection(normalized.X, normalized.Y, normalized.Z);
    }

    /// <summary>
    /// Skips normalisation. Values that are not unit length are later rejected by Validate in any
    /// transform they reach.
    /// </summary>
    internal static RestSpaceDirection FromNormalized(double x, double y, double z) =>
        new(x, y, z);

    /// <summary>
    /// Exact component equality, so directions that differ only by rounding are unequal.
    /// double.Equals treats NaN as equal to NaN.
    /// </summary>
    public bool Equals(RestSpaceDirection other) =>
        X.Equals(other.X) && Y.Equals(other.Y) && Z.Equals(other.Z);

    public override bool Equals(object? obj) => obj is RestSpaceDirection other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(X, Y, Z);

    /// <summary>
    /// Example: (3, 0, 4) has square 25 and inverse length 0.2, giving (0.6, 0, 0.8). Zero, NaN,
    /// infinite components, or squares that overflow to infinity throw with name as the parameter.
    /// </summary>
    internal static (double X, double Y, double Z) Normalize(double x, double y, double z, string name)
    {
        var square = x * x + y * y + z * z;
        if (!double.IsFinite(square) || square <= 0.0) throw new ArgumentOutOfRangeException(name, $"{name} must be finite and non-zero.");
        var inverseLength = 1.0 / System.Math.Sqrt(square);
        return (x * inverseLength, y * inverseLength, z * inverseLength);
    }
}

public readonly struct ApparentSpaceDirection : IEquatable<ApparentSpaceDirection>
{
    public double X { get; }
    public double Y { get; }
    public double Z { get; }
    public bool IsFinite => double.IsFinite(X) && double.IsFinite(Y) && double.IsFinite(Z);
    public double SquaredMagnitude => X * X + Y * Y + Z * Z;

    private ApparentSpaceDirection(double x, double y, double z) { X = x; Y = y; Z = z; }

    public static ApparentSpaceDirection Create(double x, double y, double z)
    {
        var normalized = RestSpaceDirection.Normalize(x, y, z, "APPARENT_SPACE direction");
        return new ApparentSpaceDirection(normalized.X, normalized.Y, normalized.Z);
    }

    internal static ApparentSpaceDirection FromNormalized(double x, double y, double z) =>
        new(x, y, z);

    public bool Equals(ApparentSpaceDirection other) =>
        X.Equals(other.X) && Y.Equals(other.Y) && Z.Equals(other.Z);

    public override bool Equals(object? obj) => obj is ApparentSpaceDirection other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(X, Y, Z);
}

/// <summary>
/// The constructor is internal, so factors come from this assembly. default(DopplerFactor) has
/// Value 0, which AngularScale and SpectralRadianceTransform reject.
/// </summary>
public readonly struct DopplerFactor
{
    public double Value { get; }
    internal DopplerFactor(double value) { Value = value; }
}

public readonly struct AngularScaleFactor
{
    public double Value { get; }
    internal AngularScaleFactor(double value) { Value = value; }
}

public readonly struct RestSpectralRadiance
{
    public double FrequencyHz { get; }
    public double RadiancePerHz { get; }

    private RestSpectralRadiance(double frequencyHz, double radiancePerHz)
    {
        FrequencyHz = frequencyHz;
        RadiancePerHz = radiancePerHz;
    }

    /// <summary>
    /// Zero radiance is allowed but zero frequency is not.
    /// </summary>
    public static RestSpectralRadiance Create(double frequencyHz, double radiancePerHz)
    {
        if (!double.IsFinite(frequencyHz) || frequencyHz <= 0.0)
            throw new ArgumentOutOfRangeException(nameof(frequencyHz));
        if (!double.IsFinite(radiancePerHz) || radiancePerHz < 0.0)
            throw new ArgumentOutOfRangeException(nameof(radiancePerHz));
        return new RestSpectralRadiance(frequencyHz, radiancePerHz);
    }
}

public readonly struct ApparentSpectralRadiance
{
    public double FrequencyHz { get; }
    public double RadiancePerHz { get; }
    public bool IsFinite => double.IsFinite(FrequencyHz) && double.IsFinite(RadiancePerHz);

    internal ApparentSpectralRadiance(double frequencyHz, double radiancePerHz)
    {
        FrequencyHz = frequencyHz;
        RadiancePerHz = radiancePerHz;
    }
}

public static class RelativisticViewTransform
{
    /// <summary>
    /// Inverse aberration: the axial cosine maps to (cos − β)/(1 − β cos), and the tangent part
    /// scales by 1/(γ(1 − β cos)). Example with β 0.6 and γ 1.25: an apparent ray at right angles
    /// (cos 0) gives rest cosine −0.6 and tangent 0.8, so the rest direction leans back against the
    /// motion.
    /// </summary>
    public static RestSpaceDirection ApparentToRest(RelativisticViewContext context, ApparentSpaceDirection apparentRay)
    {
        if (context is null) throw new ArgumentNullException(nameof(context));
        Validate(apparentRay);
        var axis = context.VelocityAxis;
        var cosine = Dot(apparentRay.X, apparentRay.Y, apparentRay.Z, axis.X, axis.Y, axis.Z);
        var denominator = 1.0 - context.Beta * cosine;
        var restCosine = (cosine - context.Beta) / denominator;
        var tangentScale = 1.0 / (context.Gamma * denominator);
        var x = (apparentRay.X - cosine * axis.X) * tangentScale + restCosine * axis.X;
        var y = (apparentRay.Y - cosine * axis.Y) * tangentScale + restCosine * axis.Y;
        var z = (apparentRay.Z - cosine * axis.Z) * tangentScale + restCosine * axis.Z;
        // Analytically already unit length; renormalising absorbs rounding before FromNormalized
        // wraps the result.
        var normalized = RestSpaceDirection.Normalize(x, y, z, "REST_SPACE result");
        return RestSpaceDirection.FromNormalized(normalized.X, normalized.Y, normalized.Z);
    }

    /// <summary>
    /// Forward aberration, the inverse of ApparentToRest. Example with β 0.6: a rest direction at
    /// right angles gives apparent cosine 0.6 and tangent 0.8, so sources crowd toward the
    /// direction of motion.
    /// </summary>
    public static ApparentSpaceDirection RestToApparent(RelativisticViewContext context, RestSpaceDirection restDirection)
    {
        if (context is null) throw new ArgumentNullException(nameof(context));
        Validate(restDirection);
        var axis = context.VelocityAxis;
        var cosine = Dot(restDirection.X, restDirection.Y, restDirection.Z, axis.X, axis.Y, axis.Z);
        // Create caps Beta at 0.999, which keeps this denominator at 0.001 or more, so the
        // divisions stay finite.
        var denominator = 1.0 + context.Beta * cosine;
        var apparentCosine = (cosine + context.Beta) / denominator;
        var tangentScale = 1.0 / (context.Gamma * denominator);
        var x = (restDirection.X - cosine * axis.X) * tangentScale + apparentCosine * axis.X;
        var y = (restDirection.Y - cosine * axis.Y) * tangentScale + apparentCosine * axis.Y;
        var z = (restDirection.Z - cosine * axis.Z) * tangentScale + apparentCosine * axis.Z;
        var normalized = RestSpaceDirection.Normalize(x, y, z, "APPARENT_SPACE result");
        return ApparentSpaceDirection.FromNormalized(normalized.X, normalized.Y, normalized.Z);
    }

    /// <summary>
    /// D = γ(1 + β cos) with the rest-direction cosine. With β 0.6: straight ahead gives 1.25·1.6 =
    /// 2, straight behind gives 1.25·0.4 = 0.5, and at right angles gives 1.25.
    /// </summary>
    public static DopplerFactor DopplerFromRestDirection(RelativisticViewContext context, RestSpaceDirection restDirection)
    {
        if (context is null) throw new ArgumentNullException(nameof(context));
        Validate(restDirection);
        var cosine = Dot(restDirection.X, restDirection.Y, restDirection.Z, context.VelocityAxis.X, context.VelocityAxis.Y, context.VelocityAxis.Z);
        return new DopplerFactor(context.Gamma * (1.0 + context.Beta * cosine));
    }

    /// <summary>
    /// The same factor expressed with the apparent-ray cosine. A pair of directions linked by
    /// RestToApparent gives equal values: straight ahead with β 0.6 gives 1/(1.25·0.4) = 2.
    /// </summary>
    public static DopplerFactor DopplerFromApparentRay(RelativisticViewContext context, ApparentSpaceDirection apparentRay)
    {
        if (context is null) throw new ArgumentNullException(nameof(context));
        Validate(apparentRay);
        var cosine = Dot(apparentRay.X, apparentRay.Y, apparentRay.Z, context.VelocityAxis.X, context.VelocityAxis.Y, context.VelocityAxis.Z);
        return new DopplerFactor(1.0 / (context.Gamma * (1.0 - context.Beta * cosine)));
    }

    /// <summary>
    /// Apparent angular size scales by 1/D, so D = 2 halves a disk's radius and D = 0.5 doubles it.
    /// </summary>
    public static AngularScaleFactor AngularScale(DopplerFactor doppler)
    {
        if (!double.IsFinite(doppler.Value) || doppler.Value <= 0.0) throw new ArgumentOutOfRangeException(nameof(doppler));
        return new AngularScaleFactor(1.0 / doppler.Value);
    }

    /// <summary>
    /// Frequency scales by D and radiance per Hz by D³, which keeps radiance/frequency³ unchanged.
    /// Example: D = 2 turns 5e14 Hz into 1e15 Hz and multiplies radiance by 8.
    /// </summary>
    public static ApparentSpectralRadiance SpectralRadianceTransform(RestSpectralRadiance restRadiance, DopplerFactor doppler)
    {
        if (!double.IsFinite(doppler.Value) || doppler.Value <= 0.0)
            throw new ArgumentOutOfRangeException(nameof(doppler));
        // Checked again because default(RestSpectralRadiance) bypasses Create and holds zero
        // frequency.
        if (!double.IsFinite(restRadiance.FrequencyHz) || restRadiance.FrequencyHz <= 0.0 ||
            !double.IsFinite(restRadiance.RadiancePerHz) || restRadiance.RadiancePerHz < 0.0)
            throw new ArgumentOutOfRangeException(nameof(restRadiance));
        var dopplerCubed = doppler.Value * doppler.Value * doppler.Value;
        return new ApparentSpectralRadiance(
            restRadiance.FrequencyHz * doppler.Value,
            restRadiance.RadiancePerHz * dopplerCubed);
    }

    private static void Validate(RestSpaceDirection direction)
    {
        // The tolerance applies to squared magnitude, which is roughly 5e-13 in length. Directions
        // from FromNormalized that are off by more than rounding throw here.
        if (!direction.IsFinite || System.Math.Abs(direction.SquaredMagnitude - 1.0) > 1.0e-12)
            throw new ArgumentOutOfRangeException(nameof(direction));
    }

    private static void Validate(ApparentSpaceDirection direction)
    {
        if (!direction.IsFinite || System.Math.Abs(direction.SquaredMagnitude - 1.0) > 1.0e-12)
            throw new ArgumentOutOfRangeException(nameof(direction));
    }

    private static double Dot(double firstX, double firstY, double firstZ, double secondX, double secondY, double secondZ) =>
        firstX * secondX + firstY * secondY + firstZ * secondZ;
}

public static class WorldObjectDoppler
{
    public static DopplerFactor Doppler(RelativisticViewContext context, RestSpaceDirection direction)
    {
        if (context is null) throw new ArgumentNullException(nameof(context));
        return RelativisticViewTransform.DopplerFromRestDirection(context, direction);
    }

    /// <summary>
    /// Writes rgb[0] to rgb[2], so rgb must hold at least three elements. At zero Beta it writes
    /// unit multipliers without reading the direction at all, matching the rest path of the disk
    /// transform.
    /// </summary>
    public static void Multiplier(RelativisticViewContext context, RestSpaceDirection direction, double lightTemperatureKelvin, Span<double> rgb)
    {
        if (context is null) throw new ArgumentNullException(nameof(context));
        if (context.Beta == 0.0)
        {
            rgb[0] = 1.0;
            rgb[1] = 1.0;
            rgb[2] = 1.0;
            return;
        }
        StarTemperatureDoppler.BlackbodyMultiplier(
            lightTemperatureKelvin, Doppler(context, direction).Value, rgb);
    }
}
