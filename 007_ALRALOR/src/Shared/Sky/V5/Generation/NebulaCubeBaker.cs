/*
 * Renders one face of a nebula sky cube map on the CPU into a row-major RGB float array. The
 * public overloads all funnel into one internal BakeFace. It validates the arguments and builds
 * the region-wide volumes, background, star glows and sector rotation once. It then splits the
 * rows into bands of BandRows, which BakeBand processes in parallel. For each pixel, BakeBand
 * turns the pixel into a direction and picks a renderer by region DNA. It then adds dust,
 * background, star auras and any nearby galaxy light, and can also fill split, attenuation and
 * band buffers. Each band writes only its own rows and seeds its own random stream from the sector
 * seed, face and first row, so output does not depend on thread scheduling.
 */
using System;
using System.Threading.Tasks;
using ALRALOR.Shared.Sky.V5.Contracts;

namespace ALRALOR.Shared.Sky.V5.Generation {
using Math = System.Math;
/// <summary>Bakes nebula sky cube-map faces on the CPU.</summary>
public static class NebulaCubeBaker
{
    /// <summary>
    /// Face index order used by FaceOf and by the switch in FaceDirection and FaceDirectionAt;
    /// these three must agree.
    /// </summary>
    public const int FaceCount = 6; // pos-x, neg-x, pos-y, neg-y, pos-z, neg-z
    /// <summary>
    /// Rows per parallel work item and per random stream. Band start rows feed the seed, so
    /// changing this value changes the jitter sequence and therefore the baked pixels.
    /// </summary>
    public const int BandRows  = 16;
    public const string GeneratorVersion = "sky-nebula-lookdev-v2-cs-5";
    /// <summary>
    /// RGB tint applied to every star-aura contribution in BakeBand.
    /// </summary>
    private static readonly float[] GlowColor = { 0.62f, 0.78f, 1.0f };

    /// <summary>One cube face as RGB32F rows, top row first.</summary>
    public static float[] BakeFace(NebulaRegion region, NebulaSector sector, int face, int size,
                                   int maxDegreeOfParallelism = -1)
        => BakeFace(region, sector, (GalaxyField)null, face, size, null, null, null, maxDegreeOfParallelism);
    /// <summary>Same as above, with the GalaxyComponents driving the external-galaxy rasterizer.</summary>
    public static float[] BakeFace(NebulaRegion region, NebulaSector sector,
                                   System.Collections.Generic.IReadOnlyList<GalaxyComponent> galaxies,
                                   int face, int size, int maxDegreeOfParallelism = -1)
        => BakeFace(region, sector, GalaxyField.Create(galaxies), face, size, null, null, null,
                    maxDegreeOfParallelism);
    /// <summary>
    /// Overload without galaxies for callers that want the attenuation buffer (size*size*3 floats)
    /// and the band buffer (size*size floats); either may be null.
    /// </summary>
    internal static float[] BakeFace(NebulaRegion region, NebulaSector sector, int face, int size,
                                     float[] attenuation, float[] band, int maxDegreeOfParallelism)
        => BakeFace(region, sector, null, face, size, attenuation, band, null, maxDegreeOfParallelism);
    /// <summary>Also writes the split line, continuum and galaxy outputs.</summary>
    internal static float[] BakeFace(NebulaRegion region, NebulaSector sector, int face, int size,
                                     float[] attenuation, float[] band, SplitOutputs split,
                                     int maxDegreeOfParallelism)
        => BakeFace(region, sector, null, face, size, attenuation, band, split, maxDegreeOfParallelism);
    internal static float[] BakeFace(NebulaRegion region, NebulaSector sector, GalaxyField galaxies,
                                     int face, int size, float[] attenuation, float[] band,
                                     SplitOutputs split, int maxDegreeOfParallelism)
    {
        if (region == null) throw new ArgumentNullException(nameof(region));
        if (sector == null) throw new ArgumentNullException(nameof(sector));
        // The uint cast makes negative faces huge, so one comparison rejects both negative and
        // too-large indices.
        if ((uint)face >= FaceCount) throw new ArgumentOutOfRangeException(nameof(face));
        // The cap keeps every buffer index in int range: 8192*8192*6 for the split galaxy array is
        // 402,653,184.
        if (size < 1 || size > 8192) throw new ArgumentOutOfRangeException(nameof(size));
        // Evaluates the largest per-band seed BakeBand can form (face 5, r0 below size) under
        // checked arithmetic. A sector seed that would overflow ulong therefore throws
        // OverflowException here, before any work starts.
        checked { _ = sector.SectorSeed * 104729UL + 5UL * 7919UL + (uint)size; }
        NebulaVolume volume = new NebulaVolume(region, sector);
        NebulaSkyBackground background = new NebulaSkyBackground(region);
        Glow[] glows = GlowSources(region);
        SectorView view = SectorView.For(region, sector);
        NebulaV4Volume v4 = CreateV4(region, sector, view);
        // The serpent volume exists only when the region defines one. An illuminator direction is
        // rotated from cube to world frame; without an illuminator the temperature defaults to
        // 3600 K.
        NebulaSerpentVolume serpent = region.Serpent == null ? null
            : new NebulaSerpentVolume(region, sector, sector.Illuminator?.CubeDirection is { } d
                ? view.CubeToWorld(d) : (SkyVec3?)null, sector.Illuminator?.TemperatureKelvin ?? 3600);
        float[] output = new float[size * size * 3];
        // Ceiling division: size 40 gives 3 bands covering rows 0-15, 16-31 and 32-39, the last
        // clamped by Math.Min.
        int bands = (size + BandRows - 1) / BandRows;
        // -1 means no limit; ParallelOptions rejects 0 or values below -1 with
        // ArgumentOutOfRangeException.
        ParallelOptions options = new ParallelOptions { MaxDegreeOfParallelism = maxDegreeOfParallelism };
        // Disjoint row ranges per band.
        Parallel.For(0, bands, options, b => BakeBand(region, sector, volume, v4, serpent, background, glows, view, galaxies,
            face, size, b * BandRows, Math.Min(size, (b + 1) * BandRows), output, attenuation, band, split));
        return output;
    }
    /// <summary>World→cube rotation for a sector; identity when the sector has no yaw or pitch offset.</summary>
    public static SkyVec3 CubeDirectionOf(NebulaRegion region, NebulaSector sector, SkyVec3 worldDirection)
        => SectorView.For(region, sector).WorldToCube(worldDirection);
    /// <summary>
    /// Only ionization-front regions get glows: one at the cluster centre and one per light source.
    /// Every other DNA gets an empty array, so the aura loop in BakeBand does nothing. Positions
    /// are normalised to unit directions. Source weights are scaled so that a weight of 0.50
    /// matches the cluster's 1.6.
    /// </summary>
    private static Glow[] GlowSources(NebulaRegion region)
    {
        var glows = new System.Collections.Generic.List<Glow>();
        // Ionization-front star auras.
        if (region.Dna == NebulaDna.IonizationFront) {
            IonizationFrontShape f = region.Front;
            glows.Add(new Glow(f.ClusterCenter / f.ClusterCenter.Norm(),
                      NebulaRecipeDerivation.Radians(2.1), 1.6));
            foreach (NebulaLightSource source in f.Sources)
                glows.Add(new Glow(source.Position / source.Position.Norm(),
                    NebulaRecipeDerivation.Radians(0.6461538461538462), 1.6 * source.Weight / 0.50));
        }
        return glows.ToArray();
    }
    /// <summary>
    /// Returns null when the region has no Morphology, which sends BakeBand to the serpent or
    /// shock-veil path. Otherwise the primary axis comes from the illuminator, rotated into world
    /// frame, or the morphology's own axis, with 6500 K as the default temperature.
    /// </summary>
    internal static NebulaV4Volume CreateV4(NebulaRegion region, NebulaSector sector, SectorView view)
    {
        if (region.Morphology == null) return null;
        SkyVec3 primary = sector.Illuminator is { } i ? view.CubeToWorld(i.CubeDirection)
                                                      : region.Morphology.PrimaryAxis;
        return new NebulaV4Volume(region, sector, primary, sector.Illuminator?.TemperatureKelvin ?? 6500);
    }
    private static void BakeBand(NebulaRegion region, NebulaSector sector, NebulaVolume volume,
        NebulaV4Volume v4, NebulaSerpentVolume serpent, NebulaSkyBackground background, Glow[] glows, SectorView view, GalaxyField galaxies,
        int face, int size, int r0, int r1, float[] output, float[] attenuation, float[] bandOut, SplitOutputs split)
    {
        // Per-band scratch reused for every pixel: segment accumulates six galaxy channels over
        // four subsamples, and sampleFilter receives one subsample.
        Span<double> segment = stackalloc double[6];
        Span<double> sampleFilter = stackalloc double[6];
        Span<double> restColor = stackalloc double[3];
        // Twice the width of one pixel in face coordinates (2/size). It is the proximity radius
        // passed to galaxies.Near.
        double pixel = 4.0 / size;
        NumpyRandom rng = new NumpyRandom(sector.SectorSeed * 104729UL + (uint)face * 7919UL + (uint)r0);
        bool ionizationFront = region.Dna == NebulaDna.IonizationFront;
        // These buffers persist across pixels, so every renderer branch below writes all the
        // channels it later reads.
        float[] dustEmission = new float[3], positiveDust = new float[3], negativeDust = new float[3];
        float[] foreground = new float[3], dustAbsorption = new float[3], skyAbsorption = new float[3];
        float[] background_ = new float[3];
        for (int row = r0; row < r1; row++)
        for (int col = 0; col < size; col++)
        {
            // Drawn for every pixel, even though only the ionization-front renderer uses it. This
            // keeps each pixel's position in the random sequence independent of the branch taken.
            float jitter = (float)rng.NextDouble();
            FaceDirection(face, size, row, col, out float dx, out float dy, out float dz);
            // Rotates the cube-frame direction into the sector's world frame before any sampling.
            view.Apply(ref dx, ref dy, ref dz);
            // Renderer priority is ionization front, then V4 volume, then serpent, then shock veil
            // as the fallback.
            if (ionizationFront)
            {
                volume.RenderIonizationFront(dx, dy, dz, jitter, positiveDust, negativeDust, skyAbsorption);
                for (int c = 0; c < 3; c++) foreground[c] = positiveDust[c] + negativeDust[c];
            }
            else if (v4 != null)
            {
                v4.Render(dx, dy, dz, positiveDust, negativeDust, skyAbsorption);
                if (region.Dna == NebulaDna.ReflectionMist) SpectralDecomposition.FitBodies(negativeDust);
                for (int c = 0; c < 3; c++) foreground[c] = positiveDust[c] + negativeDust[c];
            }
            else if (serpent != null)
            {
                serpent.Render(dx, dy, dz, positiveDust, negativeDust);
                SpectralDecomposition.FitBodies(negativeDust);
                // Serpent and shock veil give no sky absorption, so it is set to 1 and the
                // background passes through undimmed.
                for (int c = 0; c < 3; c++) { skyAbsorption[c] = 1; foreground[c] = positiveDust[c] + negativeDust[c]; }
            }
            else
            {
                volume.RenderShockVeil(dx, dy, dz, out foreground[0], out foreground[1], out foreground[2]);
                // The shock veil's light is counted entirely as line (positive) light, with
                // nothing on the continuum side.
                for (int c = 0; c < 3; c++) { skyAbsorption[c] = 1; positiveDust[c] = foreground[c]; negativeDust[c] = 0; }
            }
            volume.ForegroundDust(dx, dy, dz, dustAbsorption, dustEmission);
            background.Sample(dx, dy, dz, background_, out float backgroundTransmission, out float backgroundBand);
            // Star auras add to the nebula light.
            foreach (Glow glow in glows)
            {
                // The dot product is clamped to [-1,1] so float rounding cannot make Acos return
                // NaN. Dividing by glow.Angle expresses the separation in glow radii.
                double angle = MathF.Acos(MathF.Min(MathF.Max(dx * glow.X + dy * glow.Y + dz * glow.Z, -1f), 1f)) / glow.Angle;
                double angle2 = angle * angle;
                // Profile in x = separation/radius: a 0.06/(1+x²)² core plus a 0.004/(1+x²/25)^1.5
                // halo. At x=0 this gives 0.064*weight; at x=1, about 0.0188*weight.
                double aura = (Math.Pow(1 + angle2, -2) * 0.06 + Math.Pow(1 + angle2 / 25.0, -1.5) * 0.004) * glow.Weight;
                // Aura light goes into both foreground and negativeDust, so the split outputs
                // count it as continuum.
                for (int c = 0; c < 3; c++) { foreground[c] = (float)(foreground[c] + aura * GlowColor[c]); negativeDust[c] = (float)(negativeDust[c] + aura * GlowColor[c]); }
            }
            int pixelIndex = (row * size + col) * 3;
            // Cheap proximity test that skips the 2x2 supersampling for pixels away from any
            // galaxy.
            bool galaxyNear = galaxies != null && galaxies.Near(dx, dy, dz, pixel);
            double galaxyLuminance = 0;
            if (galaxyNear)
            {
                // Cleared because the subsamples below are accumulated with +=.
                segment.Clear();
                for (int sy = 0; sy < 2; sy++)
                for (int sx = 0; sx < 2; sx++)
                {
                    // FaceDirectionAt uses corner-based coordinates, so offsets 0.25 and 0.75
                    // place the four subsamples at quarter positions inside the pixel, each
                    // weighted 0.25.
                    FaceDirectionAt(face, size, row + 0.25 + 0.5 * sy, col + 0.25 + 0.5 * sx,
                                    out float sdx, out float sdy, out float sdz);
                    view.Apply(ref sdx, ref sdy, ref sdz);
                    galaxies.Evaluate(sdx, sdy, sdz, sampleFilter);
                    for (int c = 0; c < 6; c++) segment[c] += 0.25 * sampleFilter[c];
                }
                // Galaxy light is dimmed per channel by the same sky, dust and background
                // transmission as the background.
                GalaxyField.Attenuate(segment, skyAbsorption[0] * dustAbsorption[0] * backgroundTransmission,
                    skyAbsorption[1] * dustAbsorption[1] * backgroundTransmission,
                    skyAbsorption[2] * dustAbsorption[2] * backgroundTransmission);
                GalaxyField.RestColor(segment, restColor);
                // Galaxy luminance is the sum of segment channels 3-5 after attenuation.
                for (int c = 3; c < 6; c++) galaxyLuminance += segment[c];
            }
            for (int c = 0; c < 3; c++)
            {
                // Background passes through sky and dust absorption, foreground through dust only,
                // and dust emission is added unattenuated.
                float color = background_[c] * skyAbsorption[c] * dustAbsorption[c] + foreground[c] * dustAbsorption[c] + dustEmission[c];
                output[pixelIndex + c] = galaxyNear ? (float)(color + restColor[c]) : color;
            }
            if (split != null)
            {
                // Six galaxy floats per pixel, versus three colour floats elsewhere.
                int splitIndex = (row * size + col) * 6;
                for (int c = 0; c < 6; c++)
                    split.Galaxy[splitIndex + c] = galaxyNear ? (float)segment[c] : 0f;
                // skyLuminance holds only the attenuated background, while totalLuminance covers
                // the whole continuum; line light is excluded from both.
                double skyLuminance = 0, totalLuminance = 0;
                for (int c = 0; c < 3; c++)
                {
                    float light = positiveDust[c] * dustAbsorption[c];
                    float sky = background_[c] * skyAbsorption[c] * dustAbsorption[c] +
                                negativeDust[c] * dustAbsorption[c] + dustEmission[c];
                    split.Lines[pixelIndex + c] = light;
                    split.Continuum[pixelIndex + c] = sky;
                    skyLuminance += (double)background_[c] * (double)skyAbsorption[c] * (double)dustAbsorption[c] * SkySpectral.Lum[c];
                    totalLuminance += sky * SkySpectral.Lum[c];
                }
                // Galaxy light counts as floor in both sums.
                if (galaxyNear) { skyLuminance += galaxyLuminance; totalLuminance += galaxyLuminance; }
                // The 1e-12 floor avoids dividing by zero, so a dark pixel gets fraction 0.
                // Example: background 0.2, continuum 0.8 gives fraction 0.25 and floor luminance
                // 0.2.
                double fraction = skyLuminance / Math.Max(totalLuminance, 1e-12);
                fraction = fraction < 0 ? 0 : (fraction > 1 ? 1 : fraction);
                split.FloorFraction[row * size + col] = fraction;
                split.FloorLuminance[row * size + col] = fraction * totalLuminance;
            }
            if (attenuation != null)
                for (int c = 0; c < 3; c++) attenuation[pixelIndex + c] = skyAbsorption[c] * dustAbsorption[c] * backgroundTransmission;
            if (bandOut != null) bandOut[row * size + col] = backgroundBand;
        }
    }
    /// <summary>Cube-map face selection.</summary>
    public static int FaceOf(SkyVec3 d)
    {
        // Ties go to X, then Y. Zero components fail the > 0 test, so (1,1,0) gives face 0 and the
        // zero vector gives face 1.
        double ax = Math.Abs(d.X), ay = Math.Abs(d.Y), az = Math.Abs(d.Z);
        return ax >= ay && ax >= az ? (d.X > 0 ? 0 : 1)
             : ay >= az ? (d.Y > 0 ? 2 : 3)
             : (d.Z > 0 ? 4 : 5);
    }
    internal static void FaceDirection(int face, int size, int row, int col, out float dx, out float dy, out float dz)
    {
        // Pixel centres mapped to [-1,1], with u across columns and v down rows. For size 4,
        // column 0 gives u = -0.75.
        double u = (col + 0.5) / size * 2.0 - 1.0, v = (row + 0.5) / size * 2.0 - 1.0;
        double x, y, z;
        switch (face)
        {
            // Row 0 has negative v, so y = -v is positive and the top row looks upward on the side
            // faces.
            case 0:  x = 1;  y = -v; z = -u; break;
            case 1:  x = -1; y = -v; z =  u; break;
            case 2:  x =  u; y =  1; z =  v; break;
            case 3:  x =  u; y = -1; z = -v; break;
            case 4:  x =  u; y = -v; z =  1; break;
            default: x = -u; y = -v; z = -1; break;
        }
        double r = Math.Sqrt(x * x + y * y + z * z);
        dx = (float)(x / r); dy = (float)(y / r); dz = (float)(z / r);
    }
    /// <summary>Cube face direction at continuous pixel coordinates.</summary>
    internal static void FaceDirectionAt(int face, int size, double row, double col,
                                         out float dx, out float dy, out float dz)
    {
        // Same mapping without the +0.5, so (row+0.5, col+0.5) reproduces FaceDirection(row, col).
        // The switch must stay identical to FaceDirection's.
        double u = col / size * 2.0 - 1.0, v = row / size * 2.0 - 1.0;
        double x, y, z;
        switch (face)
        {
            case 0:  x = 1;  y = -v; z = -u; break;
            case 1:  x = -1; y = -v; z =  u; break;
            case 2:  x =  u; y =  1; z =  v; break;
            case 3:  x =  u; y = -1; z = -v; break;
            case 4:  x =  u; y = -v; z =  1; break;
            default: x = -u; y = -v; z = -1; break;
        }
        double r = Math.Sqrt(x * x + y * y + z * z);
        dx = (float)(x / r); dy = (float)(y / r); dz = (float)(z / r);
    }
    private readonly struct Glow
    {
        /// <summary>
        /// Unit direction stored as floats so it can be dotted directly with the float pixel
        /// direction.
        /// </summary>
        public readonly float X, Y, Z;
        /// <summary>
        /// Angle divides the angular separation; Weight scales the whole aura.
        /// </summary>
        public readonly double Angle, Weight;
        public Glow(SkyVec3 dir, double angle, double weight)
        { X = (float)dir.X; Y = (float)dir.Y; Z = (float)dir.Z; Angle = angle; Weight = weight; }
    }

    /// <summary>Split outputs: line and continuum colors, galaxy samples, and the per-pixel
    /// sky floor fraction and luminance.</summary>
    internal sealed class SplitOutputs
    {
        public readonly float[] Lines, Continuum, Galaxy;
        public readonly double[] FloorFraction, FloorLuminance;
        /// <summary>
        /// The size must equal the bake size, because BakeBand indexes these arrays using the face
        /// size it was given.
        /// </summary>
        public SplitOutputs(int size)
        { Lines = new float[size * size * 3]; Continuum = new float[size * size * 3];
          Galaxy = new float[size * size * 6]; FloorFraction = new double[size * size];
          FloorLuminance = new double[size * size]; }
    }
    /// <summary>Rotation between the base camera frame and a sector's offset camera frame.</summary>
    internal readonly struct SectorView
    {
        /// <summary>
        /// When true, the axis fields are default and every method returns its input unchanged.
        /// </summary>
        public readonly bool Identity;
        /// <summary>
        /// R0, U0 and F0 are the base camera axes; Rs, Us and Fs are the axes at the sector's yaw
        /// and pitch offset.
        /// </summary>
        public readonly SkyVec3 R0, U0, F0, Rs, Us, Fs;
        private SectorView(bool identity, SkyVec3 r0, SkyVec3 u0, SkyVec3 f0, SkyVec3 rs, SkyVec3 us, SkyVec3 fs)
        { Identity = identity; R0 = r0; U0 = u0; F0 = f0; Rs = rs; Us = us; Fs = fs; }
        public static SectorView For(NebulaRegion region, NebulaSector sector)
        {
            // Only exact zero offsets take the identity shortcut.
            if (sector.YawOffset == 0 && sector.PitchOffset == 0)
                return new SectorView(true, default, default, default, default, default, default);
            var (r0, u0, f0) = NebulaRecipeDerivation.Camera(region, 0, 0);
            var (rs, us, fs) = NebulaRecipeDerivation.Camera(region, sector.YawOffset, sector.PitchOffset);
            return new SectorView(false, r0, u0, f0, rs, us, fs);
        }
        public void Apply(ref float dx, ref float dy, ref float dz)
        {
            if (Identity) return;
            // Takes the components along the base axes and rebuilds the vector from the sector
            // axes. This is CubeToWorld computed in float.
            double px = dx * R0.X + dy * R0.Y + dz * R0.Z, py = dx * U0.X + dy * U0.Y + dz * U0.Z,
                   pz = dx * F0.X + dy * F0.Y + dz * F0.Z;
            float ox = (float)(px * Rs.X + py * Us.X + pz * Fs.X), oy = (float)(px * Rs.Y + py * Us.Y + pz * Fs.Y),
                  oz = (float)(px * Rs.Z + py * Us.Z + pz * Fs.Z);
            dx = ox; dy = oy; dz = oz;
        }
        public SkyVec3 CubeToWorld(SkyVec3 d)
        {
            if (Identity) return d;
            double a = d.Dot(R0), b = d.Dot(U0), c = d.Dot(F0);
            return Rs * a + Us * b + Fs * c;
        }
        public SkyVec3 WorldToCube(SkyVec3 w)
        {
            if (Identity) return w;
            // Reverses CubeToWorld by projecting onto the sector axes and rebuilding from the base
            // axes. It is an exact inverse only when both frames are orthonormal.
            double a = w.Dot(Rs), b = w.Dot(Us), c = w.Dot(Fs);
            return R0 * a + U0 * b + F0 * c;
        }
    }
}
}
