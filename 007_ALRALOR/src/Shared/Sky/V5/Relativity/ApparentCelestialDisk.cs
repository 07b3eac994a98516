/*
 * Turns a disk given in rest space (centre, up direction, angular radius) into its apparent form
 * for a moving viewer. TransformCore first builds a unit up vector tangent at the centre. When
 * Beta is zero it returns the centre and radius unchanged with unit colour. Otherwise it aberrates
 * the centre, scales the radius by the inverse Doppler factor, and carries the up vector to the
 * apparent centre. Transform also tints by a blackbody Doppler multiplier, while TransformGeometry
 * leaves all three multipliers at 1.
 */
using System;
using ALRALOR.Shared.Math;
using ALRALOR.Shared.Sky.V5.Contracts;
using ALRALOR.Shared.Sky.V5.Generation;

namespace ALRALOR.Shared.Sky.V5.Relativity;

/// <summary>
/// Result of the disk transform. IsRest marks the Beta-zero path, where Center and AngularRadiusRad
/// equal the inputs and all three multipliers are 1.
/// </summary>
public readonly struct ApparentCelestialDisk
{
    public ApparentSpaceDirection Center { get; }
    public ApparentSpaceDirection Up { get; }
    public DopplerFactor CenterDoppler { get; }
    public double AngularRadiusRad { get; }
    public double ColorMultiplierR { get; }
    public double ColorMultiplierG { get; }
    public double ColorMultiplierB { get; }
    public bool IsRest { get; }

    internal ApparentCelestialDisk(
        ApparentSpaceDirection center,
        ApparentSpaceDirection up,
        DopplerFactor centerDoppler,
        double angularRadiusRad,
        double r,
        double g,
        double b,
        bool isRest)
    {
        Center = center;
        Up = up;
        CenterDoppler = centerDoppler;
        AngularRadiusRad = angularRadiusRad;
        ColorMultiplierR = r;
        ColorMultiplierG = g;
        ColorMultiplierB = b;
        IsRest = isRest;
    }
}

public static class CelestialDiskRelativity
{
    /// <summary>
    /// Limit on the sine of the angle between the rest centre and the velocity axis. Below it, the
    /// plane of aberration is treated as undefined and up is only reprojected.
    /// </summary>
    private const double AxisSineThreshold = 1.0e-6;
    /// <summary>
    /// Smallest tangent length TangentUnit accepts before it throws.
    /// </summary>
    private const double DegenerateUpThreshold = 1.0e-9;

    public static ApparentCelestialDisk Transform(
        RelativisticViewContext context,
        RestSpaceDirection center,
        RestSpaceDirection restUp,
        double angularRadiusRad,
        double lightTemperatureKelvin) =>
        TransformCore(context, center, restUp, angularRadiusRad, lightTemperatureKelvin);

    /// <summary>
    /// Applies the stellar/planetary aberration and Doppler-size transform to
    /// an astronomical disk. Unlike <see cref="Transform"/>, this deliberately
    /// leaves generated object-surface radiance unchanged.
    /// </summary>
    public static ApparentCelestialDisk TransformGeometry(
        RelativisticViewContext context,
        RestSpaceDirection center,
        RestSpaceDirection restUp,
        double angularRadiusRad) =>
        TransformCore(context, center, restUp, angularRadiusRad, null);

    private static ApparentCelestialDisk TransformCore(
        RelativisticViewContext context,
        RestSpaceDirection center,
        RestSpaceDirection restUp,
        double angularRadiusRad,
        double? lightTemperatureKelvin)
    {
        if (context is null) throw new ArgumentNullException(nameof(context));
        if (!double.IsFinite(angularRadiusRad) || angularRadiusRad <= 0.0)
            throw new ArgumentOutOfRangeException(nameof(angularRadiusRad));
        // Computed before the Beta check, so an up direction parallel to the centre throws even
        // for a viewer at rest.
        var rawUp = TangentUnit(restUp.X, restUp.Y, restUp.Z, center.X, center.Y, center.Z);
        // Only an exact zero takes this path; any tiny nonzero Beta goes through the full
        // transform.
        if (context.Beta == 0.0)
            return new ApparentCelestialDisk(
                ApparentSpaceDirection.FromNormalized(center.X, center.Y, center.Z),
                ApparentSpaceDirection.FromNormalized(rawUp.Item1, rawUp.Item2, rawUp.Item3),
                new DopplerFactor(1.0), angularRadiusRad, 1.0, 1.0, 1.0, true);
        // Example: Beta 0.6 (Gamma 1.25) with the centre straight ahead gives Doppler 1.25·1.6 =
        // 2, so the radius is halved.
        var apparent = RelativisticViewTransform.RestToApparent(context, center);
        var doppler = RelativisticViewTransform.DopplerFromRestDirection(context, center);
        var angular = RelativisticViewTransform.AngularScale(doppler);
        // Needs both the rest and apparent centres, because the up vector is rebuilt in the
        // tangent plane of the apparent centre.
        var tangentUp = PushForwardTangent(context.VelocityAxis.X, context.VelocityAxis.Y, context.VelocityAxis.Z, center, apparent, rawUp);
        // The buffer is on the stack, and BlackbodyMultiplier fills the three channels in place.
        Span<double> rgb = stackalloc double[3];
        if (lightTemperatureKelvin.HasValue)
            StarTemperatureDoppler.BlackbodyMultiplier(lightTemperatureKelvin.Value, doppler.Value, rgb);
        else
            rgb.Fill(1.0);
        return new ApparentCelestialDisk(apparent, ApparentSpaceDirection.FromNormalized(tangentUp.Item1, tangentUp.Item2, tangentUp.Item3),
            doppler, angularRadiusRad * angular.Value, rgb[0], rgb[1], rgb[2], false);
    }

    /// <summary>
    /// Carries the rest up vector to the apparent centre. Aberration turns the centre within the
    /// plane of centre and velocity axis. Up is therefore split along g (the axis direction made
    /// tangent at the rest centre) and along c (the unit normal of that plane). The variable normal
    /// holds up·g and cross holds up·c. The g part is re-expressed along d (the axis direction made
    /// tangent at the apparent centre), the c part is kept, and the sum is reprojected and
    /// normalised.
    /// </summary>
    private static (double X, double Y, double Z) PushForwardTangent(
        double ax, double ay, double az, RestSpaceDirection rest, ApparentSpaceDirection apparent, (double X, double Y, double Z) up)
    {
        var cx = rest.Y * az - rest.Z * ay;
        var cy = rest.Z * ax - rest.X * az;
        var cz = rest.X * ay - rest.Y * ax;
        var axisNorm = System.Math.Sqrt(cx * cx + cy * cy + cz * cz);
        // The centre lies nearly along or against the axis, where aberration hardly moves it, so
        // up is only projected onto the apparent centre's tangent plane.
        if (axisNorm < AxisSineThreshold)
            return TangentUnit(up.X, up.Y, up.Z, apparent.X, apparent.Y, apparent.Z);
        cx /= axisNorm; cy /= axisNorm; cz /= axisNorm;
        var g = TangentUnit(ax, ay, az, rest.X, rest.Y, rest.Z);
        var d = TangentUnit(ax, ay, az, apparent.X, apparent.Y, apparent.Z);
        var normal = up.X * g.X + up.Y * g.Y + up.Z * g.Z;
        var cross = up.X * cx + up.Y * cy + up.Z * cz;
        return TangentUnit(
            normal * d.X + cross * cx,
            normal * d.Y + cross * cy,
            normal * d.Z + cross * cz,
            apparent.X, apparent.Y, apparent.Z);
    }

    /// <summary>
    /// Returns the tangent part of <c>(x,y,z)</c> at direction
    /// <c>(nx,ny,nz)</c>, normalised. The input need not be a unit vector;
    /// the result is unit. Throws if the tangent component is degenerate
    /// (<c>|tangent| &lt; 1e-9</c>) or not finite, which happens if the input
    /// vector is parallel to <c>(nx, ny, nz)</c>.
    /// </summary>
    private static (double X, double Y, double Z) TangentUnit(double x, double y, double z, double nx, double ny, double nz)
    {
        var radial = x * nx + y * ny + z * nz;
        var tx = x - radial * nx;
        var ty = y - radial * ny;
        var tz = z - radial * nz;
        var norm = System.Math.Sqrt(tx * tx + ty * ty + tz * tz);
        if (!double.IsFinite(norm) || norm < DegenerateUpThreshold)
            throw new ArgumentException("Disk up must not be parallel to the disk centre.", "restUp");
        return (tx / norm, ty / norm, tz / norm);
    }
}
