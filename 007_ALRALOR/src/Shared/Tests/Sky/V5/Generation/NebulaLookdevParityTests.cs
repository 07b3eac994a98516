/*
 * Checks that the C# nebula pipeline reproduces reference data exported from the Python lookdev,
 * taking each case, its parameter JSON and its stored rasters from LookdevReference. The data
 * flows from recipe to DeriveRegion, then DeriveSector (which needs the region), then BakeFace,
 * ToSrgb and the 16 bit and blue-noise 8 bit quantizers, and every test builds its own chain from
 * scratch. The noise, RNG and parameter tests compare against the JSON. FaceStats, AssertVec and
 * AssertScalar hold the shared gates, and every test carries the "LeftOut" category.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using NUnit.Framework;
using ALRALOR.Shared.Sky.V5.Contracts;
using ALRALOR.Shared.Sky.V5.Generation;

namespace ALRALOR.Shared.Tests.Sky.V5.Generation;

using Math = System.Math;

/// <summary>
/// Pins the C# nebula baker to the Python lookdev reference on the
/// parameters exported for the shipped configs.
/// <list type="bullet">
///   <item>params — every scalar and vector the derivation must consume:
///     RNG streams, palette, anchors, sheets or front sources,
///     sector extras, plus the noise samples.</item>
///   <item>linear face — one <c>size²</c> face, linear RGB.</item>
///   <item>16 bit / 8 bit faces — tonemapped and dithered; the 8 bit
///     stream is discrete, hence the relaxed diff bound.</item>
/// </list>
/// </summary>
[TestFixture]
public sealed class NebulaLookdevParityTests
{
    /// <summary>
    /// NormalRelativeTolerance is scaled by the expected value, so a normal of 2.0 may be off by
    /// 2e-12. ParamTolerance is an absolute bound per scalar or vector component. The two face
    /// tolerances bound the MaxAbs and Rms fields that FaceStats returns.
    /// </summary>
    private const double NormalRelativeTolerance = 1e-12,
                         ParamTolerance          = 1e-12,
                         FaceAbsTolerance        =  2e-7,
                         FaceRmsTolerance        =  2e-8;

    /// <summary>
    /// NUnit expands "{m}" to the method name, so each case shows up as, for example,
    /// LinearFace_MatchesPythonCubeWork(&lt;case name&gt;).
    /// </summary>
    public static IEnumerable<TestCaseData> FaceCases() =>
        LookdevReference.Cases().Select(c => new TestCaseData(c).SetName("{m}(" + c.Name + ")"));

    // ------------------------------------------------------------
    // RNG and scalar/vector parity

    [Category("LeftOut")]
    [Test]
    public void NumpyRandom_StreamMatchesNumpyGenerator()
    {
        // Per seed, in the exact call order the derivation makes:
        // uniforms, standard normals, choices, one uniform,
        // one permutation.
        foreach (var p in LookdevReference.Params.GetProperty("rng").EnumerateObject())
        {
            // Each JSON property name is a decimal seed. One generator is drawn from sequentially
            // for all the checks below, so reordering or skipping any draw shifts every later
            // value out of step.
            var rng = new NumpyRandom(ulong.Parse(p.Name));
            var exp = p.Value;

            foreach (double v in LookdevReference.Doubles(exp.GetProperty("random")))
            {
                // Uniforms must match bit for bit, with no tolerance.
                Assert.That(rng.NextDouble(), Is.EqualTo(v),
                    $"random, seed {p.Name}");
            }

            foreach (double v in LookdevReference.Doubles(exp.GetProperty("normal")))
            {
                // The bound is relative to |v|, so an expected value of exactly 0 still demands an
                // exact result.
                Assert.That(rng.Normal(0, 1), Is.EqualTo(v).Within(NormalRelativeTolerance * Math.Abs(v)),
                    $"normal, seed {p.Name}");
            }

            foreach (JsonElement v in exp.GetProperty("choice").EnumerateArray())
            {
                // The reference stores signs, so index 0 maps to -1 and index 1 to +1 before
                // comparing.
                Assert.That(rng.ChooseIndex(2) == 0 ? -1 : 1, Is.EqualTo(v.GetInt32()),
                    $"choice, seed {p.Name}");
            }

            // A single draw from the same stream, compared exactly.
            double u = rng.Uniform(-11, 11);
            Assert.That(u, Is.EqualTo(exp.GetProperty("uniform").GetDouble()),
                $"uniform, seed {p.Name}");

            int[] perm = exp.GetProperty("permutation").EnumerateArray().Select(v => v.GetInt32()).ToArray();
            // The permutation length comes from the expected array, and the result is compared
            // element by element.
            Assert.That(rng.Permutation(perm.Length), Is.EqualTo(perm), $"permutation, seed {p.Name}");
        }
    }

    [Category("LeftOut")]
    [TestCaseSource(nameof(FaceCases))]
    public void RegionAndSectorParameters_MatchSkyParams(LookdevReference.Case c)
    {
        // The sector is derived from the already derived region plus the sector seed, so a
        // difference in the region also shows up in the sector checks.
        var exp    = LookdevReference.Params.GetProperty("params").GetProperty(c.Name);
        var recipe = LookdevReference.Recipe(c);
        NebulaRegion region = NebulaRecipeDerivation.DeriveRegion(recipe.Region);
        NebulaSector sector = NebulaRecipeDerivation.DeriveSector(region, recipe.SectorSeed);

        // The seeds are strings in the JSON so they survive exactly.
        Assert.That(region.NoiseSeed.ToString(), Is.EqualTo(exp.GetProperty("seed").GetString()));
        // The cube face that the derived axis falls on must be the face the case was exported for.
        Assert.That(NebulaCubeBaker.FaceOf(region.Axis), Is.EqualTo(c.Face),
            "face of the region axis (cube.dir_to_face)");
        Assert.That(sector.StarSeed.ToString(),
                    Is.EqualTo(exp.GetProperty("sector").GetProperty("star_seed").GetString()));

        AssertVec(region.Axis,     exp.GetProperty("h"),  "h");
        AssertVec(region.E1,       exp.GetProperty("e1"), "e1");
        AssertVec(region.E2,       exp.GetProperty("e2"), "e2");
        AssertVec(region.Center,   exp.GetProperty("C"),  "C");
        AssertScalar(region.Yaw,   exp.GetProperty("yaw").GetDouble(), "yaw");
        AssertVec(region.BandNormal, exp.GetProperty("band_n"), "band_n");

        JsonElement col = exp.GetProperty("col");
        AssertVec(region.Palette.NebulaHalpha, col.GetProperty("neb_ha"),   "neb_ha");
        AssertVec(region.Palette.NebulaOxygen, col.GetProperty("neb_o3"),   "neb_o3");
        AssertVec(region.Palette.NebulaHaze,   col.GetProperty("neb_haze"), "neb_haze");
        AssertVec(region.Palette.Dust,         col.GetProperty("dust"),     "dust");
        AssertVec(region.Palette.Band,         col.GetProperty("band"),     "band");
        AssertVec(region.Palette.Ambient,      col.GetProperty("ambient"),  "ambient");

        // Anchors are walked in JSON order, and the running index picks the matching palette
        // anchor.
        int i = 0;
        foreach (JsonElement v in exp.GetProperty("anchor").EnumerateArray())
        {
            AssertVec(region.Palette.Anchors[i++], v, "anchor");
        }

        // ShockVeil regions are described by sheets. Every other DNA is checked through its
        // ionization front and light sources.
        if (c.Dna == NebulaDna.ShockVeil)
        {
            // Per sheet, in fold-index order.
            i = 0;
            foreach (JsonElement v in exp.GetProperty("sheets").EnumerateArray())
            {
                NebulaSheet sheet = region.Sheets[i++];
                AssertVec(sheet.Normal,    v.GetProperty("n"),  "sheet.n");
                AssertVec(sheet.LongAxis,  v.GetProperty("u"),  "sheet.u");
                AssertVec(sheet.CrossAxis, v.GetProperty("v"),  "sheet.v");
                AssertVec(sheet.Center,    v.GetProperty("C"),  "sheet.C");
                AssertVec(sheet.Phase,     v.GetProperty("ph"), "sheet.ph");
                AssertScalar(sheet.Amplitude,  v.GetProperty("amp").GetDouble(),    "sheet.amp");
                AssertScalar(sheet.Frequency,  v.GetProperty("freq").GetDouble(),   "sheet.freq");
                AssertScalar(sheet.Brightness, v.GetProperty("bright").GetDouble(), "sheet.bright");
                AssertScalar(sheet.Edge,       v.GetProperty("edge").GetDouble(),   "sheet.edge");
            }
            // The JSON must have supplied exactly three sheets.
            Assert.That(i, Is.EqualTo(3));
        }
        else
        {
            IonizationFrontShape front = region.Front;
            AssertVec(front.Normal,        exp.GetProperty("n"),  "n");
            AssertVec(front.AxisA,         exp.GetProperty("a"),  "a");
            AssertVec(front.AxisB,         exp.GetProperty("b"),  "b");
            AssertVec(front.Phase,         exp.GetProperty("ph"), "ph");
            AssertVec(front.ClusterCenter, exp.GetProperty("Cc"), "Cc");
            AssertScalar(front.Amplitude, exp.GetProperty("amp").GetDouble(), "amp");

            i = 0;
            // Light sources are compared pairwise in order with the JSON list.
            foreach (JsonElement v in exp.GetProperty("sources").EnumerateArray())
            {
                NebulaLightSource source = front.Sources[i++];
                AssertVec(source.Position, v.GetProperty("pos"), "source.pos");
                AssertScalar(source.Weight, v.GetProperty("w").GetDouble(), "source.w");
                AssertScalar(source.Radius, v.GetProperty("r").GetDouble(), "source.r");
            }
        }

        // The sector extras sit under the same "sector" object that supplied star_seed above.
        JsonElement ex = exp.GetProperty("sector");
        AssertScalar(sector.YawOffset,   ex.GetProperty("yaw_off").GetDouble(),   "yaw_off");
        AssertScalar(sector.PitchOffset, ex.GetProperty("pitch_off").GetDouble(), "pitch_off");
        AssertScalar(sector.Micro,       ex.GetProperty("micro").GetDouble(),     "micro");
        AssertScalar(sector.Porosity,    ex.GetProperty("poro").GetDouble(),      "poro");
        AssertScalar(sector.Density,     ex.GetProperty("dens").GetDouble(),      "dens");
        AssertVec(sector.Phase, ex.GetProperty("phase"), "phase");
    }

    // ------------------------------------------------------------
    // Coherent noise — raw lattice kernel against noise3 in all three
    // coordinate modes.

    [Category("LeftOut")]
    [Test]
    public void Noise_MatchesNoise3InEveryCoordinateMode()
    {
        // The noise block holds its own seed plus the sample coordinates in double precision.
        JsonElement e = LookdevReference.Params.GetProperty("noise");
        var nz = new PerlinNoise3(ulong.Parse(e.GetProperty("seed").GetString()));

        double[] x = LookdevReference.Doubles(e.GetProperty("x64"));
        double[] y = LookdevReference.Doubles(e.GetProperty("y64"));
        double[] z = LookdevReference.Doubles(e.GetProperty("z64"));
        // Offset triple passed to the offset and 64 bit variants. The 32 bit fbm and warp calls
        // leave it out, and ridged32 passes 2, 2, 2 instead.
        var off = new[] { 0.7, 1.9, 2.3 };

        // At narrows the sample to float for the F32 modes, while AtD keeps the full double for
        // F64.
        NoisePoint At(int i) => new NoisePoint((float)x[i], (float)y[i], (float)z[i]);
        NoisePoint AtD(int i) => new NoisePoint(x[i], y[i], z[i]);

        var report = new Dictionary<string, double>();
        // Records the worst absolute difference for one key. For vector outputs, component selects
        // the sub-array and is appended to the report key, for example "warp321".
        void Check(string key, Func<int, double> actual, int component = -1)
        {
            double[] exp = LookdevReference.Doubles(component < 0
                ? e.GetProperty(key) : e.GetProperty(key)[component]);
            double worst = 0;
            for (int i = 0; i < exp.Length; i++) worst = Math.Max(worst, Math.Abs(actual(i) - exp[i]));
            report[component < 0 ? key : key + component] = worst;
        }

        Check("perlin32", i => nz.PerlinF((float)x[i], (float)y[i], (float)z[i]));
        Check("perlin64", i => nz.PerlinD(x[i], y[i], z[i]));
        Check("fbm32",    i => nz.Fbm(NoiseCoords.F32, At(i), 1.3, 4, 0.5, 2.03));
        Check("fbm32s",   i => nz.Fbm(NoiseCoords.F32StrongOffset, At(i), 1.3, 4, 0.5, 2.03, off[0], off[1], off[2]));
        Check("fbm64",    i => nz.Fbm(NoiseCoords.F64, AtD(i), 1.3, 4, 0.56, 2.03, off[0], off[1], off[2]));
        Check("ridged32", i => nz.Ridged(NoiseCoords.F32, At(i), 0.9, 4, 0.55, 2.07, 2, 2, 2));
        Check("ridged32s",i => nz.Ridged(NoiseCoords.F32StrongOffset, At(i), 0.9 * 1.07, 4, 0.55, 2.07, off[0], off[1], off[2]));
        Check("ridged64", i => nz.Ridged(NoiseCoords.F64, AtD(i), 0.9, 5, 0.55, 2.25, off[0], off[1], off[2]));

        // Warp returns a vector and is called once per component per sample. comp is a
        // per-iteration copy used by lambdas that Check runs right away.
        for (int c = 0; c < 3; c++)
        {
            int comp = c;
            Check("warp32",  i => nz.Warp(NoiseCoords.F32, At(i), 1.2, 0.35, 2, 4, 1, 6)[comp], c);
            Check("warp32s", i => nz.Warp(NoiseCoords.F32StrongOffset, At(i), 0.9, 0.55, 2, off[0], off[1], off[2])[comp], c);
            Check("warp64",  i => nz.Warp(NoiseCoords.F64, AtD(i), 0.8, 0.5, 2, off[0], off[1], off[2])[comp], c);
        }

        // The report is printed before the assertion, so a failure still shows the worst
        // difference for each mode.
        TestContext.Out.WriteLine(string.Join(", ",
            report.Select(kv => $"{kv.Key}={kv.Value:G3}")));
        // Every mode must be bit-identical to the reference, with a worst difference of exactly 0.
        Assert.That(report.Values.Max(), Is.EqualTo(0.0));
    }

    // ------------------------------------------------------------
    // Baked faces — the canonical linear (f32) cube, the tonemapped
    // 16 bit value master, and the final blue-noised 8 bit display tier.

    [Category("LeftOut")]
    [TestCaseSource(nameof(FaceCases))]
    public void LinearFace_MatchesPythonCubeWork(LookdevReference.Case c)
    {
        int size = LookdevReference.Size;
        float[] expected = LookdevReference.ReadFloats(c.LinearFile);

        NebulaSectorRecipe recipe = LookdevReference.Recipe(c);
        NebulaRegion region = NebulaRecipeDerivation.DeriveRegion(recipe.Region);
        NebulaSector sector = NebulaRecipeDerivation.DeriveSector(region, recipe.SectorSeed);
        // Setting the yaw and pitch offsets to zero matches the reference's identity framing. The
        // with expression yields a modified copy of the sector.
        if (!c.View)
        {
            // Without a view the reference uses identity framing.
            sector = sector with { YawOffset = 0, PitchOffset = 0 };
        }

        float[] actual = NebulaCubeBaker.BakeFace(region, sector, c.Face, size);
        Stats stats = FaceStats(actual, expected);
        TestContext.Out.WriteLine(c.Name + ": " + stats);
        // Guards against a face that holds no nebula, since an empty face would pass the
        // difference gates trivially.
        Assert.That(stats.Peak, Is.GreaterThan(0.01), "reference face must contain the nebula");
        Assert.That(stats.MaxAbs, Is.LessThanOrEqualTo(FaceAbsTolerance), "worst texel");
        Assert.That(stats.Rms,    Is.LessThanOrEqualTo(FaceRmsTolerance), "rms");

        // The display/master tiers are cheap derivatives of that f32 face plus
        // the build seed, so their gates run here rather than in a second
        // full-face recompute (the oracle stores every raster).
        float[] srgb = SkyTonemap.ToSrgb(actual, SkyTonemap.DisplaySaturation(recipe.Region.Family));
        ushort[] u16 = SkyQuantizer.ToUInt16(srgb);
        byte[]   u8  = SkyQuantizer.ToUInt8BlueNoise(srgb, size, size, 7);

        ushort[] e16 = LookdevReference.ReadUInt16(c.Srgb16File);
        byte[]   e8  = LookdevReference.ReadBytes(c.Dither8File);

        // Each of the two quantized tiers may differ by at most one code value per entry.
        Assert.That(MaxDiff(u16, e16), Is.LessThanOrEqualTo(1), "16-bit master");
        Assert.That(MaxDiff(u8,  e8),  Is.LessThanOrEqualTo(1), "8-bit dithered");
    }

    /// <summary>
    /// The ushort values promote to int before subtracting, so a negative difference does not wrap.
    /// The loop runs over a.Length.
    /// </summary>
    private static int MaxDiff(ushort[] a, ushort[] b)
    {
        int d = 0;
        for (int i = 0; i < a.Length; i++) d = Math.Max(d, Math.Abs(a[i] - b[i]));
        return d;
    }

    /// <summary>
    /// Same as the ushort overload. The byte values promote to int, so Math.Abs sees the signed
    /// difference.
    /// </summary>
    private static int MaxDiff(byte[] a, byte[] b)
    {
        int d = 0;
        for (int i = 0; i < a.Length; i++) d = Math.Max(d, Math.Abs(a[i] - b[i]));
        return d;
    }

    [Category("LeftOut")]
    [TestCaseSource(nameof(FaceCases))]
    public void Tonemap16AndBlueNoise8_MatchQuant(LookdevReference.Case c)
    {
        // Starting from the reference linear face, rather than a baked one, isolates the tonemap
        // and quantizers from the baker.
        int size = LookdevReference.Size;
        float[] linear = LookdevReference.ReadFloats(c.LinearFile);
        float[] srgb = SkyTonemap.ToSrgb(linear, SkyTonemap.DisplaySaturation(
            NebulaPaletteCatalog.Get(1, c.Family)));
        ushort[] u16 = SkyQuantizer.ToUInt16(srgb);
        byte[]   u8  = SkyQuantizer.ToUInt8BlueNoise(srgb, size, size, 7);
        ushort[] e16 = LookdevReference.ReadUInt16(c.Srgb16File);
        byte[]   e8  = LookdevReference.ReadBytes(c.Dither8File);

        // Tracks both the largest step and the number of entries that differ at all, for each
        // tier.
        int maxD16 = 0, maxD8 = 0, diff16 = 0, diff8 = 0;
        for (int i = 0; i < u16.Length; i++)
        {
            int d = Math.Abs(u16[i] - e16[i]);
            maxD16 = Math.Max(maxD16, d);
            if (d != 0) diff16++;
        }
        for (int i = 0; i < u8.Length; i++)
        {
            int d = Math.Abs(u8[i] - e8[i]);
            maxD8 = Math.Max(maxD8, d);
            if (d != 0) diff8++;
        }
        TestContext.Out.WriteLine($"{c.Name}: 16 bit max {maxD16} differ {diff16}/{u16.Length}; 8 bit max {maxD8} differ {diff8}/{u8.Length}");
        Assert.That(maxD16, Is.LessThanOrEqualTo(1));
        Assert.That(maxD8, Is.LessThanOrEqualTo(1));
        // At most 1% of the 16 bit values may differ. For 65536 entries that is 655. The 8 bit
        // tier allows length/1000 + 1, which is 66 for 65536 entries, and the +1 keeps a tiny
        // array from demanding zero.
        Assert.That(diff16, Is.LessThanOrEqualTo(u16.Length / 100));
        Assert.That(diff8, Is.LessThanOrEqualTo(u8.Length / 1000 + 1));
    }

    [Category("LeftOut")]
    [Test]
    public void BlueNoise_RanksMatchQuant()
    {
        // The expected file holds the integer rank of each cell of the 128×128 blue-noise mask for
        // seed 7.
        ushort[] expected = LookdevReference.ReadUInt16("bluenoise128-seed7.ranks.u16");
        double[] actual = SkyQuantizer.BlueNoise(128, 7);
        int differ = 0;
        for (int i = 0; i < actual.Length; i++)
        {
            // Maps a value back to its rank. If a value is (r + 0.5)/N, then v·N − 0.5 is r. With
            // N = 16384, a value of 5.5/16384 gives rank 5.
            int rank = (int)Math.Round(actual[i] * actual.Length - 0.5);
            if (rank != expected[i]) differ++;
        }
        // Every rank must match. Even one reordered cell fails the test.
        Assert.That(differ, Is.EqualTo(0));
    }

    // ------------------------------------------------------------
    // Gates. Reference magnitude is the linear maximum of the face.

    internal readonly record struct Stats(
        double Peak, double MaxAbs, double Rms, int Exact, int Count)
    {
        /// <summary>
        /// Invariant formatting keeps the decimal separator culture-independent in the test output.
        /// </summary>
        public override string ToString() => FormattableString.Invariant(
            $"peak {Peak:G4}, max |Δ| {MaxAbs:G3}, rms {Rms:G3}, bit-exact {Exact}/{Count}");
    }

    /// <summary>
    /// Peak is the reference face's maximum, used as the magnitude scale. Differences are taken in
    /// double so they are not rounded in float, and Exact counts texels that match bit for bit.
    /// </summary>
    internal static Stats FaceStats(float[] actual, float[] expected)
    {
        // The length check comes first, because the loop indexes actual with expected's bounds.
        Assert.That(actual.Length, Is.EqualTo(expected.Length));
        double maxAbs = 0, sumSq = 0;
        int exact = 0;
        for (int i = 0; i < expected.Length; i++)
        {
            double d = Math.Abs((double)actual[i] - expected[i]);
            if (d > maxAbs) maxAbs = d;
            sumSq += d * d;
            if (actual[i] == expected[i]) exact++;
        }
        return new Stats(expected.Max(), maxAbs, Math.Sqrt(sumSq / expected.Length),
                         exact, expected.Length);
    }

    /// <summary>
    /// Decodes the JSON triple through LookdevReference.Vec and checks each component with labels
    /// such as "h[0]".
    /// </summary>
    private static void AssertVec(SkyVec3 actual, JsonElement expected, string name)
    {
        SkyVec3 e = LookdevReference.Vec(expected);
        for (int i = 0; i < 3; i++) AssertScalar(actual[i], e[i], name + "[" + i + "]");
    }

    private static void AssertScalar(double actual, double expected, string name)
    {
        // The tolerance here is absolute, not relative, so large-magnitude parameters get the same
        // 1e-12 allowance as small ones.
        Assert.That(actual, Is.EqualTo(expected).Within(ParamTolerance), name);
    }
}
