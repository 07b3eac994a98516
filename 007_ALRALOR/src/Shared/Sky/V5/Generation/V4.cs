/*
 * Shapes a nebula mask from a precomputed local frame and per-sample noise values. The
 * V4MorphologyFrame constructor turns region axes, sector yaw and a star direction into two
 * orthonormal bases and clamped shape parameters held in readonly fields. Evaluate then projects
 * each offset into those bases, picks the shell, dust-shell or mist shape from the DNA, and
 * applies contrast, a density offset, edge erosion and a facing gate. V4 supplies the clamp,
 * interpolation and smoothstep helpers.
 */
using System;

namespace ALRALOR.Shared.Sky.V5.Generation;

using Math = System.Math;

internal sealed class V4MorphologyFrame
{
    public readonly ALRALOR.Shared.Sky.V5.Contracts.NebulaDna Dna;
    public readonly float ShellSpacing, Px, Py, Pz, Xx, Xy, Xz, Yx, Yy, Yz, Scale, Stretch;
    public readonly float FilamentStrength, ShellRadius, EmissionStrength, Identity, Contrast, DensityDelta;
    public readonly float Sx, Sy, Sz, Ix, Iy, Iz, Jx, Jy, Jz;

    public V4MorphologyFrame(ALRALOR.Shared.Sky.V5.Contracts.NebulaDna dna, V4RegionMorphology m, V4SectorMorphology s, SkyVec3 star)
    {
        Dna = dna;
        ShellSpacing = V4.Clamp((float)m.ShellSpacing, .120f, .180f);
        var axis = m.PrimaryAxis / m.PrimaryAxis.Norm();
        // Gram-Schmidt step: the secondary axis loses its component along the unit primary axis.
        var secondary = m.SecondaryAxis - axis * m.SecondaryAxis.Dot(axis);
        var secondaryLength = secondary.Norm();
        // The reference avoids a near-parallel cross product: Y is used unless the axis lies
        // within about 23 degrees of it.
        var reference = Math.Abs(axis.Y) < .92 ? new SkyVec3(0,1,0) : new SkyVec3(1,0,0);
        // A secondary nearly parallel to the primary (length at most 0.0001) is replaced by a
        // perpendicular built from the reference.
        secondary = secondaryLength > .0001 ? secondary / secondaryLength : Normalize(reference.Cross(axis));
        var third = Normalize(axis.Cross(secondary));
        // Yaw rotates the in-plane pair: yaw 0 gives localX=secondary and localY=third, while yaw
        // π/2 gives localX=third and localY=-secondary.
        var cos = Math.Cos(s.Yaw); var sin = Math.Sin(s.Yaw);
        var localX = secondary * cos + third * sin;
        var localY = third * cos - secondary * sin;
        Px = (float)axis.X; Py = (float)axis.Y; Pz = (float)axis.Z;
        Xx = (float)localX.X; Xy = (float)localX.Y; Xz = (float)localX.Z;
        Yx = (float)localY.X; Yy = (float)localY.Y; Yz = (float)localY.Z;
        Scale = (float)Math.Max(m.Scale, .25);
        Stretch = dna == ALRALOR.Shared.Sky.V5.Contracts.NebulaDna.PlanetaryShell ? 1f : (float)Math.Max(m.Stretch, .25);
        FilamentStrength = (float)Math.Max(m.FilamentStrength, .10);
        // Symmetry maps linearly to shell radius: 0 gives .34, 0.5 gives .52 and 1 gives .70.
        ShellRadius = V4.Lerp(.34f, .70f, V4.Sat((float)m.Symmetry));
        EmissionStrength = (float)m.EmissionStrength;
        Identity = (float)s.Identity;
        // A ContrastDelta of .1 gives exponent 1.1, and the clamp bounds the exponent to [.72,
        // 1.32].
        Contrast = V4.Clamp(1f + (float)s.ContrastDelta, .72f, 1.32f);
        DensityDelta = (float)s.DensityDelta;
        var starDirection = Normalize(star); Sx=(float)starDirection.X; Sy=(float)starDirection.Y; Sz=(float)starDirection.Z;
        // Second basis perpendicular to the star direction, built with the same reference rule,
        // for the mist's star-facing lobe.
        var starReference = Math.Abs(starDirection.Y) < .92 ? new SkyVec3(0,1,0) : new SkyVec3(1,0,0);
        var starIx = Normalize(starReference.Cross(starDirection)); var starJy = Normalize(starDirection.Cross(starIx));
        Ix=(float)starIx.X; Iy=(float)starIx.Y; Iz=(float)starIx.Z; Jx=(float)starJy.X; Jy=(float)starJy.Y; Jz=(float)starJy.Z;
    }

    static SkyVec3 Normalize(SkyVec3 v) => v / v.Norm();

    public V4Mask Evaluate(float dx, float dy, float dz, float form, float fil, float field)
    {
        var qx = (dx*Xx + dy*Xy + dz*Xz) * Scale;
        // Dividing by Stretch compresses qy, so a Stretch of 2 doubles a shape's extent along
        // localY.
        var qy = (dx*Yx + dy*Yy + dz*Yz) * Scale / Stretch;
        var projection = dx*Px + dy*Py + dz*Pz;
        var flow = (form-.5f)*.24f + (field-.5f)*.16f;
        var filament = V4.Lerp(.72f, 1.32f, V4.Sat(fil * FilamentStrength));
        // Front-facing gate along the primary axis projection.
        var facing = V4.Smooth(-.08f, .16f, projection);
        var r = default(V4Mask);
        if (Dna == ALRALOR.Shared.Sky.V5.Contracts.NebulaDna.PlanetaryShell) EvaluateShell(ref r, qx, qy, form, fil, field, filament);
        else if (Dna == ALRALOR.Shared.Sky.V5.Contracts.NebulaDna.PeriodicDustShells) EvaluateDustShells(ref r, qx, qy, form, fil, field, flow, filament);
        else EvaluateMist(ref r, dx, dy, dz, qx, qy, form, fil, field, flow, filament);

        var lobe = Dna == ALRALOR.Shared.Sky.V5.Contracts.NebulaDna.ReflectionMist;
        // Contrast acts on density normalized by 1.65: density .825 with Contrast 1.32 gives
        // .5^1.32≈.40, which scales back to ≈.66.
        var brightenedDensity = MathF.Pow(V4.Sat(r.Density / 1.65f), Contrast) * 1.65f;
        r.Density = V4.Clamp(brightenedDensity + DensityDelta, .04f, 1.65f);
        float projectionGate = facing;
        if (lobe)
        {
            var projectedStar = dx*Sx + dy*Sy + dz*Sz;
            // Reflection mist widens the gate: it passes if the primary projection clears a
            // broader ramp or the offset faces the star.
            projectionGate = MathF.Max(V4.Smooth(-.72f, .42f, projection), V4.Smooth(-.08f, .28f, projectedStar));
        }
        // Shells pass a fixed filament value of .5, which zeroes the filament term in the erosion
        // center.
        r.Silhouette = V4.Sat(EdgeErosion(r.Silhouette, form, Dna == ALRALOR.Shared.Sky.V5.Contracts.NebulaDna.PlanetaryShell ? .50f : fil, field) * projectionGate);
        r.Interior *= projectionGate;
        r.Halo *= projectionGate;
        var structure = V4.Lerp(.82f, 1f, V4.Sat(form * .58f + field * .42f));
        r.Broad = V4.Sat(r.Broad * structure * projectionGate);
        r.Emission = V4.Clamp(r.Emission, .45f, 2.60f);
        return r;
    }

    /// <summary>
    /// Thin ring around a slightly jittered center; dividing x by 1.15 stretches the ring 15% along
    /// x.
    /// </summary>
    void EvaluateShell(ref V4Mask r, float x, float y, float form, float fil, float field, float filament)
    {
        // Identity picks a fixed center jitter of at most ±.0275 in x and ±.0225 in y.
        var identity = V4.Frac(V4.Sat(Identity) * 7.13f + .37f);
        var qx = (identity - .5f) * .055f; var qy = (V4.Frac(identity*2.73f + .19f) - .5f) * .045f;
        var ax = (x + qx) / 1.15f; var ay = y + qy;
        var a = MathF.Sqrt(MathF.Max(ax*ax + ay*ay, 0f));
        var radius = ShellRadius * .72f + (field-.5f)*.006f;
        var width = V4.Lerp(.072f, .082f, V4.Sat(field * .64f + form * .36f));
        // Ring profile is 1 while |a-radius| ≤ .36·width and fades to 0 at width; with ShellRadius
        // .52, radius ≈ .374.
        var primary = 1f - V4.Smooth(width * .36f, width, MathF.Abs(a - radius));
        var sparse = V4.Smooth(.22f, .76f, field * .62f + fil * .25f + form * .13f);
        var allDirectionVisibility = V4.Lerp(.62f, 1f, sparse);
        var lowerInner = (1f - V4.Smooth(.026f, .075f, MathF.Abs(a - radius * .74f))) * V4.Smooth(.48f, .82f, field+fil*.18f) * .24f;
        var outerFlow = (1f - V4.Smooth(radius*.42f, radius*.88f, a)) * V4.Smooth(.36f,.78f,form)*.10f;
        r.Silhouette = V4.Sat(primary * allDirectionVisibility);
        r.Broad = 0;
        r.Density = .08f + primary*allDirectionVisibility*filament*1.12f + lowerInner*.42f + outerFlow;
        r.Emission = .62f + primary*allDirectionVisibility*EmissionStrength*1.08f + lowerInner*.30f;
        // Outer, Interior and Halo split space into beyond the ring, inside it, and a band just
        // outside that fades out by 1.75×radius.
        r.Outer = V4.Smooth(radius - .5f*width, radius + .5f*width, a);
        r.Interior = 1f - V4.Smooth(radius*.55f, radius - .5f*width, a);
        r.Halo = V4.Smooth(radius, radius + width, a) * (1f - V4.Smooth(radius + width, radius*1.75f, a));
    }

    /// <summary>
    /// Concentric dust bands on a sheared, squashed ellipse, limited to one side and an annulus;
    /// Interior and Halo stay at their default of zero.
    /// </summary>
    void EvaluateDustShells(ref V4Mask r, float x, float y, float form, float fil, float field, float flow, float filament)
    {
        var px = (x + y*.12f - .06f) * .76f; var py = (y + .04f) * .70f;
        var a = MathF.Sqrt(MathF.Max(px*px + py*py*.84f, 0f));
        var angle = MathF.Atan2(py, px);
        // Bands peak where a is a multiple of ShellSpacing, e.g. .15, .30, .45 for spacing .15;
        // the 7th power narrows each peak, and flow shifts the phase by at most .006.
        var band = MathF.Pow(V4.Sat(.5f + .5f*MathF.Cos((a + flow*.03f) * MathF.Tau / ShellSpacing)), 7f);
        var limb = V4.Smooth(-.62f, .12f, MathF.Cos(angle - .48f));
        var breakup = V4.Smooth(-.48f, .18f, MathF.Sin(angle*3f + a*7f + field*1.4f));
        var disk = V4.Smooth(.08f, .16f, a) * (1f - V4.Smooth(.76f, .96f, a));
        r.Silhouette = band * limb * (.42f + breakup*.58f) * disk;
        r.Broad = 0;
        r.Density = .08f + r.Silhouette * (.76f + filament * .88f);
        r.Emission = .64f + r.Silhouette * EmissionStrength * 1.16f;
        r.Outer = V4.Smooth(.30f, .70f, a);
    }

    /// <summary>
    /// Mist combines an elliptical body, a lobe facing the star and a small offset core; it sets
    /// Outer to 0 and leaves Interior and Halo at zero.
    /// </summary>
    void EvaluateMist(ref V4Mask r, float dx, float dy, float dz, float x, float y, float form, float fil, float field, float flow, float filament)
    {
        // Broad lobe body.
        var elx = x + .06f + flow*.18f;
        var ely = y - x*.14f - flow*.10f;
        var b = MathF.Sqrt(MathF.Max(elx*elx*.42f + ely*ely*1.16f, 0f));
        var core = 1f - V4.Smooth(.34f, 1.22f, b);
        var bodyC = V4.Smooth(.16f, .78f, form*.48f + field*.42f + fil*.16f);
        var bodyA = core * (.30f + bodyC * .70f);
        // Sector lobe in the star's cross-section, facing the star.
        var projectedStar = dx*Sx + dy*Sy + dz*Sz;
        var lateralX = dx*Ix + dy*Iy + dz*Iz + .08f + flow*.16f;
        var lateralY = dx*Jx + dy*Jy + dz*Jz - lateralX*.18f - flow*.08f;
        var sectorBreadth = MathF.Sqrt(MathF.Max(lateralX*lateralX*.52f + lateralY*lateralY*1.18f, 0f));
        var sectorBand = (1f - V4.Smooth(.12f, .84f, sectorBreadth)) * V4.Smooth(-.08f, .28f, projectedStar);
        var sectorBias = V4.Smooth(.18f, .76f, form*.50f + field*.38f + fil*.16f);
        var sectorCore = sectorBand * (.52f + sectorBias * .48f);
        float broadness = V4.Sat(MathF.Max(bodyA*.72f, sectorCore));
        // Offset secondary core.
        var crx = x - .34f; var cry = y + .12f;
        var cr = MathF.Sqrt(MathF.Max(crx*crx*1.62f + cry*cry*2.20f, 0f));
        // The secondary core is centered at (.34, -.12) in frame coordinates and is full within an
        // elliptical radius of .10.
        var core2 = 1f - V4.Smooth(.10f, .34f, cr);
        r.Broad = broadness;
        r.Silhouette = V4.Sat(broadness * (.28f + fil*.42f) + core2*.48f);
        r.Density = .08f + r.Broad*filament*.56f + core2*.22f;
        r.Emission = .58f + core2*EmissionStrength*.34f;
        r.Outer = 0;
    }

    /// <summary>
    /// Shapes the silhouette edge: support is lifted by a .62 power, so .25 becomes ≈.42, then
    /// damped by noise-driven interior and hole factors.
    /// </summary>
    static float EdgeErosion(float support, float form, float fil, float field)
    {
        var center = (form-.5f)*.22f + (fil-.5f)*.10f + (field-.5f)*.18f;
        var contrast = MathF.Pow(V4.Sat(support), .62f);
        var interior = V4.Lerp(.72f, 1f, V4.Sat(form*.46f + fil*.30f + field*.24f));
        // center stays within ±.25, so organicHole ranges from about .64 to 1.
        var organicHole = V4.Sat(.82f + center*.72f);
        return V4.Sat(contrast*interior*organicHole);
    }
}

internal static class V4
{
    public static float Sat(float v) => v < 0f ? 0f : v > 1f ? 1f : v;
    public static float Clamp(float v, float lo, float hi) => v < lo ? lo : v > hi ? hi : v;
    public static float Lerp(float a, float b, float t) => a + (b - a) * t;
    /// <summary>
    /// Floor-based, so negatives wrap: Frac(-0.3) = 0.7.
    /// </summary>
    public static float Frac(float v) => v - MathF.Floor(v);

    /// <summary>
    /// Hermite smoothstep between e0 and e1, e.g. Smooth(0,1,.25) = .15625; inputs outside the
    /// edges clamp to 0 or 1.
    /// </summary>
    public static float Smooth(float e0, float e1, float x)
    {
        var t = Sat((x - e0) / (e1 - e0));
        return t * t * (3f - 2f * t);
    }
}
