/*
 * Turns a nebula recipe into deterministic geometry. DeriveRegion draws the region axis, distance,
 * jittered palette, flow axis and one DNA-specific shape. DeriveSector draws per-sector view
 * offsets and densities, and Camera builds a view basis from a region axis and offsets. Each
 * random stream here is a NumpyRandom seeded through HashSeed, so the same recipe and seeds always
 * give the same output. Values on a stream depend on the order of draws, so adding, removing or
 * reordering one draw shifts every later value on that stream.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using ALRALOR.Shared.Sky.V5.Contracts;

namespace ALRALOR.Shared.Sky.V5.Generation;

using Math = System.Math;

/// <summary>
/// Deterministic derivation of region and sector geometry from recipes. Does all <c>np.random</c> drawing
/// (reference derive.py).
/// </summary>
public static class NebulaRecipeDerivation
{
    /// <summary>Derive the region's geometry/palette from a recipe.</summary>
    public static NebulaRegion DeriveRegion(NebulaRegionRecipe recipe)
    {
        ArgumentNullException.ThrowIfNull(recipe);

        // Every draw below comes from this one region stream in source order, so the branch taken
        // and the palette size both change which values later draws receive.
        NumpyRandom R = RngFor(recipe.NebulaSeed, "region");

        // Log-normal jitter per channel from np.random.normal(0, amountSigma, 3).
        SkyVec3 Jitter(string hex, double amountSigma)
        {
            // Each call consumes three normal draws and scales each linear channel by exp of one
            // of them; with sigma 0.10, a draw of 0.10 scales a channel by about 1.105.
            SkyVec3 s = SrgbToLinear(hex);
            double dl = R.Normal(0.0, amountSigma), da = R.Normal(0.0, amountSigma), db = R.Normal(0.0, amountSigma);
            return new SkyVec3(
                Math.Max(s.X * Math.Exp(dl), 0.0),
                Math.Max(s.Y * Math.Exp(da), 0.0),
                Math.Max(s.Z * Math.Exp(db), 0.0));
        }

        NebulaFamily family = recipe.Family;
        // Both angles are drawn even when the shape overrides them below, so the stream position
        // after this point does not depend on the overrides.
        double wAzim = R.Uniform(0.0, 2.0 * Math.PI);
        double wEle = Radians(R.Uniform(-5.0, 5.0));

        NebulaShape? shape = recipe.Shape;
        if (shape?.AzimuthDegrees is { } az) wAzim = Radians(az);
        if (shape?.ElevationDegrees is { } el) wEle = Radians(el);

        // Azimuth turns from +Z toward +X and elevation lifts toward +Y; for example azimuth 0 and
        // elevation 0 give the axis (0, 0, 1).
        SkyVec3 nWorldAxis = new(Math.Sin(wAzim) * Math.Cos(wEle), Math.Sin(wEle), Math.Cos(wAzim) * Math.Cos(wEle));
        (SkyVec3 eX, SkyVec3 eY, _) = BasisFrom(nWorldAxis);

        // The region center lies at this distance along the axis; the default is 1.60 unless the
        // shape supplies a distance.
        double nRcut = 1.60;
        if (shape?.Distance is { } rc) nRcut = rc;

        // The noise seed comes from its own hash, not from the stream, so it stays the same
        // whatever the recipe draws.
        ulong noiseSeed = HashSeed(recipe.NebulaSeed, "noise");

        SkyVec3 center = nWorldAxis * nRcut;
        // The six palette colors are jittered in a fixed order; each uses three draws, so the
        // anchor loop starts 18 normal draws after this line.
        SkyVec3 palHii = Jitter(family.NebulaHalpha, 0.10);
        SkyVec3 palO = Jitter(family.NebulaOxygen, 0.10);
        SkyVec3 palHaze = Jitter(family.NebulaHaze, 0.10);
        SkyVec3 palDust = Jitter(family.Dust, 0.10);
        SkyVec3 palBand = Jitter(family.Band, 0.10);
        SkyVec3 palAmb = Jitter(family.Ambient, 0.10);
        // The anchor colors use a smaller sigma of 0.06, and the family decides how many there
        // are, which in turn decides how many draws the flow axis must wait for.
        var palAnchor = new SkyVec3[family.Anchor.Count];
        for (int ai = 0; ai < palAnchor.Length; ai++)
        {
            palAnchor[ai] = Jitter(family.Anchor[ai], 0.06);
        }

        var palette = new NebulaPalette(palHii, palO, palHaze, palDust, palBand, palAmb, palAnchor);

        // Per-region flow axis: partly remove the component along the region axis.
        SkyVec3 vFlow = new(R.Normal(0.0, 1.0), R.Normal(0.0, 1.0), R.Normal(0.0, 1.0));
        // This removes 60% of the random vector's component along the region axis, so the flow
        // axis leans away from that axis; the division then normalizes it.
        vFlow -= nWorldAxis * vFlow.Dot(nWorldAxis) * 0.6;
        SkyVec3 flowAxis = vFlow / vFlow.Norm();

        var sheets = new List<NebulaSheet>();
        IonizationFrontShape? ifShape = null;
        V4RegionMorphology? morphology = null;
        SerpentShape? serpent = null;
        // Only one DNA branch runs; every other DNA value throws, so callers must not pass DNA
        // kinds beyond these.
        if (recipe.Dna == NebulaDna.ShockVeil)
        {
            // The draw happens even when an edge-angle override replaces it, which keeps the later
            // sheet draws at the same stream positions.
            double edgeAngle = R.Uniform(-0.7, 0.7);
            if (shape?.EdgeAngleDegrees is { } ea) edgeAngle = Radians(ea);

            // Three sheets are built, with amplitudes of 1.0, 0.55 and 0.35 in that order.
            double[] amplitudes = [1.0, 0.55, 0.35];
            for (int k = 0; k < 3; k++)
            {
                // Both in-plane axes are turned about the region axis by the shared edge angle,
                // each with its own small jitter.
                SkyVec3 bAxis = Rot(eX, nWorldAxis, edgeAngle + R.Normal(0.0, 0.12));
                SkyVec3 e1 = Rot(eY, nWorldAxis, edgeAngle + R.Normal(0.0, 0.12));
                double beta = Radians(R.Uniform(58.0, 78.0));
                double nSign = ChooseSign(R);
                // The normal is tilted between 58° and 78° about the long axis, in a random
                // direction, and e2 then completes the sheet frame.
                SkyVec3 nHat = Rot(e1, bAxis, beta * nSign);
                nHat /= nHat.Norm();
                SkyVec3 e2 = nHat.Cross(bAxis);
                e2 /= e2.Norm();
                // Each sheet center is jittered along the axis by up to ±0.25, and across it by
                // ±0.25 along eY and ±0.30 along eX.
                SkyVec3 cCenter = nWorldAxis * (nRcut + R.Uniform(-0.25, 0.25));
                cCenter += eY * R.Uniform(-0.25, 0.25);
                cCenter += eX * R.Uniform(-0.30, 0.30);

                double thickness = R.Uniform(0.10, 0.16);
                double freq = R.Uniform(1.4, 2.0);
                double bend = R.Uniform(-0.05, 0.15);
                var phaseOffset = new SkyVec3(R.Uniform(0.0, 100.0), R.Uniform(0.0, 100.0), R.Uniform(0.0, 100.0));
                sheets.Add(new NebulaSheet(nHat, bAxis, e2, cCenter, thickness, freq, amplitudes[k], bend, phaseOffset));
            }
        }
        else if (recipe.Dna == NebulaDna.IonizationFront)
        {
            // C# evaluates operands left to right, so the uniform magnitude of 0.5–1.1 rad is
            // drawn before the sign.
            double edgeAngle = R.Uniform(0.5, 1.1) * ChooseSign(R);
            if (shape?.EdgeAngleDegrees is { } ea) edgeAngle = Radians(ea);

            SkyVec3 ifN = Rot(eY, nWorldAxis, edgeAngle);
            // This tilts the front normal out of the plane by 1°–3.5° about the axis perpendicular
            // to both the normal and the region axis.
            ifN = Rot(ifN, nWorldAxis.Cross(ifN), Radians(R.Uniform(1.0, 3.5)));
            ifN /= ifN.Norm();
            SkyVec3 ifU = ifN.Cross(nWorldAxis);
            ifU /= ifU.Norm();
            SkyVec3 ifV = ifN.Cross(ifU);
            double ifCurv = R.Uniform(0.28, 0.36);
            var ifPhase = new SkyVec3(R.Uniform(0.0, 100.0), R.Uniform(0.0, 100.0), R.Uniform(0.0, 100.0));
            // The shape center sits 0.42–0.55 along the front normal, plus jitter along ifU and
            // the region axis.
            SkyVec3 sCenter = center + ifN * R.Uniform(0.42, 0.55);
            sCenter += ifU * R.Uniform(-0.35, 0.35);
            sCenter += nWorldAxis * R.Uniform(0.05, 0.30);

            // Illuminating sources: own rng stream so the region stream is undisturbed.
            var sr = RngFor(recipe.NebulaSeed, "region.sources");
            // Three light sources are placed near the center, just in front of the front, each
            // with a brightness and width drawn from sr.
            var sources = new NebulaLightSource[3];
            for (int i = 0; i < 3; i++)
            {
                SkyVec3 spos = center + ifU * sr.Uniform(-0.60, 0.60);
                spos += ifN * sr.Uniform(0.03, 0.10);
                spos += nWorldAxis * sr.Uniform(-0.20, 0.10);
                double sbr = sr.Uniform(0.35, 0.60);
                double sw = sr.Uniform(0.008, 0.020);
                sources[i] = new NebulaLightSource(spos, sbr, sw);
            }

            ifShape = new IonizationFrontShape(ifN, ifU, ifV, ifCurv, ifPhase, sCenter, sources);
        }
        else if (recipe.Dna is NebulaDna.PlanetaryShell or NebulaDna.ReflectionMist or NebulaDna.PeriodicDustShells)
        {
            // NebulaV4Derivation receives the recipe and the axis, not R, so these DNA kinds draw
            // nothing further from the region stream here.
            morphology = NebulaV4Derivation.DeriveRegion(recipe, nWorldAxis);
        }
        else if (recipe.Dna == NebulaDna.SerpentineVeil)
        {
            // The serpent shape draws from its own "region.serpent" stream, which it builds from
            // the recipe's nebula seed.
            serpent = SerpentDerivation.Derive(recipe, nWorldAxis, eX, eY, nRcut);
        }
        else
        {
            throw new ArgumentOutOfRangeException(nameof(recipe), recipe.Dna, "Unknown nebula DNA.");
        }

        // The sheets list is empty unless the DNA is ShockVeil, and ifShape stays null unless it
        // is IonizationFront.
        return new NebulaRegion(
            recipe,
            noiseSeed,
            nWorldAxis,
            eX,
            eY,
            center,
            nRcut,
            wAzim,
            palette,
            flowAxis,
            sheets,
            ifShape) {
                Morphology = morphology,
                Serpent = serpent,
            };
    }

    /// <summary>Derive a sector (the view into a region at a position).</summary>
    public static NebulaSector DeriveSector(NebulaRegion region, ulong sectorSeed)
    {
        ArgumentNullException.ThrowIfNull(region);

        // The key combines the region's noise seed with the sector seed, so two sectors of one
        // region differ while each stays reproducible.
        NumpyRandom rng = RngFor(region.NoiseSeed, "sector", sectorSeed);
        double yawOffset = Radians(rng.Uniform(-11.0, 11.0));
        double pitchOffset = Radians(rng.Uniform(-4.0, 4.0));
        double densityMultiplier = rng.Uniform(0.86, 1.14);
        double microJitter = rng.Uniform(-0.16, 0.16);
        double appearance = rng.Uniform(0.85, 1.15);
        var phaseOffset = new SkyVec3(rng.Uniform(0.0, 50.0), rng.Uniform(0.0, 50.0), rng.Uniform(0.0, 50.0));
        // The star seed uses its own hash key, so it is independent of the draws above.
        ulong starSeedLocal = HashSeed(region.NoiseSeed, "stars", sectorSeed);

        var sector = new NebulaSector(sectorSeed, yawOffset, pitchOffset, densityMultiplier, microJitter, appearance, phaseOffset, starSeedLocal);
        // Only the DNA kinds handled by NebulaV4Derivation set Morphology, so only their sectors
        // get this extra step.
        if (region.Morphology is not null)
        {
            sector = sector with { Morphology = NebulaV4Derivation.DeriveSector(region, sectorSeed, densityMultiplier, microJitter) };
        }

        return sector;
    }

    /// <summary>Camera basis for a sector view: (right, up, view direction) rotated by yaw/pitch around the region axis.</summary>
    public static (SkyVec3 Right, SkyVec3 Up, SkyVec3 Forward) Camera(NebulaRegion region, double yawOffset, double pitchOffset)
    {
        ArgumentNullException.ThrowIfNull(region);

        // Atan2(X, Z) recovers the azimuth used to build the axis; the pitch offset is used
        // directly as elevation, so the axis elevation is not kept.
        double az = Math.Atan2(region.Axis.X, region.Axis.Z) + yawOffset;
        SkyVec3 f = new SkyVec3(Math.Sin(az) * Math.Cos(pitchOffset), Math.Sin(pitchOffset), Math.Cos(az) * Math.Cos(pitchOffset));
        return BasisFrom(f);
    }

    /// <summary>Integer hash of anything: strings, ints, ulongs joined by "|" then SHA-256 low 64 bits (little-endian).
    /// Matches the reference hash_seed; Python's hash() is invalid (salted).</summary>
    public static ulong HashSeed(params object[] parts)
    {
        // Parts are joined with '|', so HashSeed(5UL, "region") hashes the text "5|region"; null
        // or any type other than string, int, long or ulong throws.
        var s = new StringBuilder();
        for (int i = 0; i < parts.Length; i++)
        {
            if (i > 0)
            {
                s.Append('|');
            }

            object p = parts[i];
            s.Append(
                p switch
                {
                    string str => str,
                    ulong u => u.ToString(CultureInfo.InvariantCulture),
                    long l => l.ToString(CultureInfo.InvariantCulture),
                    int n => n.ToString(CultureInfo.InvariantCulture),
                    _ => throw new ArgumentException("Seed parts must be strings or integers.", nameof(parts)),
                });
        }

        using System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create();
        byte[] digest = sha.ComputeHash(Encoding.UTF8.GetBytes(s.ToString()));
        ulong x = 0;
        // Reading bytes 7 down to 0 while shifting left puts digest[0] in the lowest byte, so the
        // result is the first eight digest bytes read as a little-endian integer.
        for (int i = 7; i >= 0; i--)
        {
            x = (x << 8) | digest[i];
        }

        return x;
    }

    internal static NumpyRandom RngFor(params object[] parts) => new(HashSeed(parts));

    internal static SkyVec3 SrgbToLinear(string hex)
    {
        double C(int i)
        {
            // The pairs are read from offsets 1, 3 and 5, so the string must have one leading
            // character before six hex digits; the standard sRGB decoding maps FF to 1.0 and 80 to
            // about 0.216.
            double u = int.Parse(hex.Substring(i, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture) / 255.0;
            return u <= 0.04045 ? u / 12.92 : Math.Pow((u + 0.055) / 1.055, 2.4);
        }

        return new SkyVec3(C(1), C(3), C(5));
    }

    internal static (SkyVec3 Right, SkyVec3 Up, SkyVec3 Forward) BasisFrom(SkyVec3 f)
    {
        // The result needs f to be non-parallel to +Y, since right comes from up × f; for f = (0,
        // 0, 1) this gives right (1, 0, 0) and up (0, 1, 0).
        SkyVec3 up = new(0.0, 1.0, 0.0);
        f /= f.Norm();
        SkyVec3 r = up.Cross(f);
        r /= r.Norm();
        SkyVec3 u = f.Cross(r);
        return (r, u, f);
    }

    internal static SkyVec3 Rot(SkyVec3 v, SkyVec3 axis, double ang)
    {
        axis /= axis.Norm();
        // This is Rodrigues' rotation about the normalized axis; for example, turning (1, 0, 0) by
        // π/2 about (0, 1, 0) gives (0, 0, −1).
        return (v * Math.Cos(ang)) + (axis.Cross(v) * Math.Sin(ang)) + (axis * (axis.Dot(v) * (1.0 - Math.Cos(ang))));
    }

    internal static double Radians(double degrees) => degrees * (Math.PI / 180.0);

    /// <summary>
    /// Index 0 gives −1 and index 1 gives +1, and each call uses one draw.
    /// </summary>
    private static double ChooseSign(NumpyRandom r) => r.ChooseIndex(2) == 0 ? -1.0 : 1.0;
}
