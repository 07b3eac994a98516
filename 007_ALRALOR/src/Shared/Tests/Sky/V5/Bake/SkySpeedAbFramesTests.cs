using System.Text.Json;
using NUnit.Framework;
using ALRALOR.Shared.Sky.V5.Contracts;
using ALRALOR.Shared.Sky.V5.Generation;
using ALRALOR.Tools.SkyBake;

namespace ALRALOR.Shared.Tests.Sky.V5.Bake;

using Math = System.Math;

/// <summary>V5.5: the speed A/B frame set and the downsampled present data it browses.</summary>
[TestFixture]
public sealed class SkySpeedAbFramesTests
{
    // A 16x16 net keeps the synthetic bake fast. The downsample needs an even face, which 16 is.
    private const int N = 16;
    /// <summary>
    /// Channels per texel in the speed data: eight line and dust channels, three star colour
    /// channels and one luminance-weighted log temperature.
    /// </summary>
    private const int C = 12;

    private static readonly string RecipeDir = Path.Combine(AppContext.BaseDirectory, "configs", "sky", "nachalo");

    private string _root = "";
    private string _bake = "";

    [OneTimeSetUp]
    public void BakeSmall()
    {
        // A unique directory per run keeps parallel or repeated runs from reading each other's
        // bake.
        _root = Path.Combine(Path.GetTempPath(), "u2-speedab-" + Guid.NewGuid().ToString("N"));
        _bake = Path.Combine(_root, "bake");
        var recipe = SkyRecipeJson.Load(Path.Combine(RecipeDir, "perekrestok.json"));
        // Baked once for the fixture, because only the frame-set test reads the output and the
        // bake costs more than every other test together.
        SkyBakePipeline.Bake(recipe, new SkyBakeOptions { FaceSize = N, OutputDirectory = _bake }, null);
    }

    [OneTimeTearDown]
    public void Remove()
    {
        // Teardown may run after a failed setup, when the directory might not exist.
        if (Directory.Exists(_root))
            Directory.Delete(_root, recursive: true);
    }

    // ------------------------------------------------------------------ relativistic rest

    [Category("LeftOut")]
    [Test]
    public void V4Table_IsTheV4AssetBytes()
    {
        // The shipped file's hash, and the two texels the specification names.
        Assert.That(V4RelativisticRadianceLutData.TexelSha256, Is.EqualTo(
            "5afe8ba1853c0dd7326ccaf16d7569e40d0316b26da1227a88fac7340f0ec79e"));
        var (x, y, z) = V4RelativisticRadiance.Texel(0, 192);
        Assert.That((x, y, z), Is.EqualTo((28.203125f, 28.484375f, 51.21875f)));
        var (x5, y5, z5) = V4RelativisticRadiance.Texel(5, 192);
        Assert.That((x5, y5, z5), Is.EqualTo((9.0234375f, 9.1171875f, 16.390625f)));
    }

    [Category("LeftOut")]
    [Test]
    public void V4Apply_KeepsTheBasisCornersAtDOne()
    {
        // Each corner written here is recovered to within the LUT's own precision.
        Span<double> o = stackalloc double[3];
        foreach (var corner in new[] { new[] { 1.0, 1, 1 }, new[] { 0.0, 1, 1 }, new[] { 1.0, 0, 1 },
                                       new[] { 1.0, 1, 0 }, new[] { 1.0, 0, 0 }, new[] { 0.0, 1, 0 },
                                       new[] { 0.0, 0, 1 } })
        {
            // D = 1 means no Doppler shift, so the colour should come back unchanged at any onset.
            V4RelativisticRadiance.Apply(corner[0], corner[1], corner[2], 1.0, 0.5, o);
            for (var k = 0; k < 3; k++)
                Assert.That(o[k], Is.EqualTo(corner[k]).Within(0.005), $"corner {string.Join(",", corner)}");
        }
    }

    /// <summary>
    /// Expected values are the table's own outputs; a relative tolerance of 1e-7 lets through only
    /// floating-point noise, not a change of texel or interpolation.
    /// </summary>
    [Category("LeftOut")]
    [TestCase(0.2, 0.5, 0.3, 2.8284271247461903, 7.29082776, 9.33496399, 16.4974948)]
    [TestCase(0.6, 0.3, 0.1, 0.5, 8.24789027e-3, 3.83887046e-3, 1.11989162e-3)]
    public void V4Apply_MatchesTheV4TableNumbers(double r, double g, double b, double d,
        double er, double eg, double eb)
    {
        Span<double> o = stackalloc double[3];
        V4RelativisticRadiance.Apply(r, g, b, d, onsetBeta: 0.5, o);
        Assert.That(o[0], Is.EqualTo(er).Within(er * 1e-7));
        Assert.That(o[1], Is.EqualTo(eg).Within(eg * 1e-7));
        Assert.That(o[2], Is.EqualTo(eb).Within(eb * 1e-7));
    }

    [Category("LeftOut")]
    [Test]
    public void V4Apply_OnsetIsTheV4SmoothStepOfBeta()
    {
        // onset = smoothstep(0, 0.02, beta). Halfway between rest and the full colour is exact.
        Span<double> rest = stackalloc double[3], half = stackalloc double[3], full = stackalloc double[3];
        // Beta 0.01 is the midpoint of the 0..0.02 smoothstep ramp, where the weight is exactly
        // 0.5.
        V4RelativisticRadiance.Apply(0.2, 0.5, 0.3, 2.0, 0.02, full);
        V4RelativisticRadiance.Apply(0.2, 0.5, 0.3, 2.0, 0.01, half);
        V4RelativisticRadiance.Apply(0.2, 0.5, 0.3, 2.0, 0.0, rest);
        var restArr = new[] { 0.2, 0.5, 0.3 };
        for (var k = 0; k < 3; k++)
        {
            // At beta 0 the onset weight is zero, so the rest colour must come back bit for bit.
            Assert.That(rest[k], Is.EqualTo(restArr[k]));
            Assert.That(half[k], Is.EqualTo(restArr[k] + 0.5 * (full[k] - restArr[k])).Within(1e-12));
            // Confirms D = 2 really changes the colour, so the half check is not passing on
            // identical values.
            Assert.That(full[k], Is.Not.EqualTo(restArr[k]).Within(1e-3));
        }
    }

    [Category("LeftOut")]
    [Test]
    public void V4LiftAndBrowserTonemap_ReturnTheRestImage()
    {
        foreach (var channel in new[]
                 {
                     0.0,
                     0.0001, // the near-black noise region stays neutral
                     0.03,   // just above the 0.024 knee
                     0.25,
                     0.5,
                     0.9,
                     0.999,
                 })
        {
            // The lift and the tonemap must be exact inverses across the whole display range,
            // including the region below the knee.
            Assert.That(V4RelativisticRadiance.CompatibilityTonemap(V4RelativisticRadiance.DisplayToRadiance(channel)),
                Is.EqualTo(channel).Within(1e-12));
        }
    }

    [Category("LeftOut")]
    [Test]
    public unsafe void V4WhiteCore_StartsAboveNinetyPercent()
    {
        // Knee 0.9, room 0.1: 0.9 stays, 0.95 -> 0.95, 0.99 -> 0.99.
        double* one = stackalloc double[3] { 0.90, 0.95, 0.99 };
        // At or below the knee, values pass through unchanged.
        V4RelativisticRadiance.PresentLow(new Span<double>(one, 3), 0.9, 1.0);
        Assert.That(new Span<double>(one, 3).ToArray(), Is.EqualTo(new[] { 0.90, 0.95, 0.99 }));
        double* two = stackalloc double[3] { 0.96, 0.97, 0.99 };
        // With the knee at 0.95 and 1.0 as the top, every input above the knee reaches full white.
        V4RelativisticRadiance.PresentLow(new Span<double>(two, 3), 0.95, 1.0);
        Assert.That(new Span<double>(two, 3).ToArray(), Is.EqualTo(new[] { 1.0, 1.0, 1.0 }).Within(1e-12));
    }

    // ------------------------------------------------------------------ down-sampling

    private static float[] Face4()
    {
        // n = 4 over n = 2: each output texel is the exact mean of four net texels.
        var f = new float[4 * 4 * C];
        for (var t = 0; t < 4 * 4; t++)
            for (var k = 0; k < 8; k++)
                f[t * C + k] = 0.01f * (t + 1) * (k + 1);
        var stars = new (int Texel, float Y)[] { (3000, 0.4f), (20000, 0.1f) };
        // Star texels 0 and 5 both fall in the first 2x2 group.
        var tex = new[] { 0, 5 };
        for (var i = 0; i < 2; i++)
        {
            // Each texel holds C = 12 channels; 8..10 carry star luminance per colour and 11
            // carries luminance times ln T.
            var b = tex[i] * C;
            for (var k = 0; k < 3; k++) f[b + 8 + k] = stars[i].Y;
            f[b + 11] = stars[i].Y * (float)Math.Log(stars[i].Texel);
        }

        return f;
    }

    [Test]
    public void BrowserData_AveragesEveryChannelOverTwoByTwo()
    {
        var face = Face4();
        var low = SkySpeedAbFrames.Downsample(face, 4);
        Assert.That(low.Length, Is.EqualTo(4 * C));
        for (var k = 0; k < C; k++)
        {
            // For a 4-wide face, output texel 0 averages input texels 0, 1, 4 and 5, the top-left
            // 2x2 block.
            var expect = 0.25f * (face[k] + face[(4 * C) + k] + face[C + k] + face[(5 * C) + k]);
            Assert.That(low[k], Is.EqualTo(expect), $"channel {k}");
        }
    }

    [Test]
    public void BrowserData_KeepsTheLuminanceWeightedStarTemperature()
    {
        var data = SkySpeedAbFrames.BrowserFace(Face4(), 4);
        const int t = 0;

        // The luminance-weighted expectation of the logarithm, (0.4*ln 3000 + 0.1*ln 20000) / Y,
        // not the naive mean of the two logarithms averaged with empty texels.
        double y = 0;
        for (var k = 0; k < 3; k++) y += data[(t * 12) + 8 + k] * SkySpectral.Lum[k];
        // Dividing by 4 treats the two empty texels of the group as ln T = 0, which is the figure
        // the weighted result must stay away from.
        var naive = (Math.Log(3000) + Math.Log(20000)) / 4;
        // Channel 11 holds Y · ln T summed over the group, so dividing by the group's luminance
        // gives the weighted mean log; empty texels add nothing to either side.
        var weighted = data[(t * 12) + 11] / y;
        var expected = (0.4 * Math.Log(3000) + 0.1 * Math.Log(20000)) / 0.5;

        // The log plane is RGBAHalf, so it carries half-precision rounding; 1/1024/y bounds it
        // without admitting the naive mean.
        Assert.That(weighted, Is.EqualTo(expected).Within(1.0 / 1024 / y), "half precision of the RGBAHalf plane");
        Assert.That(weighted, Is.Not.EqualTo(naive).Within(1.0), "not lnT averaged with empty texels");
        // The first stored value is the downsampled channel 0 rounded through Half16, so the
        // browser face holds half-precision data.
        Assert.That(data[t], Is.EqualTo(BraraRoPacking.Half16(SkySpeedAbFrames.Downsample(Face4(), 4)[0])));
    }

    [Test]
    public void BrowserData_GpuBytesAreThreeRgbaHalfCubesWithMips()
    {
        // 1398101 texels per face at n = 1024 is the full mip chain, 1024² · 4/3 rounded down; 6
        // faces times 8 bytes per RGBAHalf texel, times three cubes.
        Assert.That(SkySpeedAbFrames.BrowserGpuBytes(1024), Is.EqualTo(3L * 6 * 8 * 1398101));
    }

    private static float[] DustTexel(float ff, bool lines, bool stars)
    {
        var s = new float[C];
        if (lines)
        {
            s[0] = 0.30f; s[1] = 0.05f; s[2] = 0.02f;
        }

        s[3] = 0.4f; s[4] = 0.25f; s[5] = 0.03f; s[6] = ff; s[7] = 0.02f;
        if (stars)
        {
            s[8] = 0.2f; s[9] = 0.18f; s[10] = 0.15f; s[11] = 0.18f * (float)Math.Log(6500);
        }

        return s;
    }

    [TestCase(0.0f)]
    [TestCase(0.35f)]
    [TestCase(1.0f)]
    public void ScatteredDust_AtRest_IsTheAcceptedColour(float ff)
    {
        // At rest the scattered dust agrees with the accepted shading, channel by channel.
        var texel = DustTexel(ff, lines: true, stars: true);
        Span<double> acc = stackalloc double[3], br = stackalloc double[3];
        BraraRoShading.Shade(texel, 1, BraraRoParameters.Default, acc);
        // 5200 is the sector temperature passed in; at rest it must not change the shading.
        SkySpeedAbFrames.ShadeScatteredDust(texel, 1, BraraRoParameters.Default, 5200, br);
        for (var c = 0; c < 3; c++)
            Assert.That(br[c], Is.EqualTo(acc[c]).Within(Math.Abs(acc[c]) * 1e-6));
    }

    [Test]
    public void SectorStarTemperature_IsTheLuminanceWeightedMeanOverTheSphere()
    {
        // One warm star and one hot star on different faces: the sector temperature is the
        // luminance-weighted mean of the logarithm.
        var faces = new float[6][];
        void Star(int f, int t, double y, double temperature)
        {
            for (var c = 0; c < 3; c++) faces[f][t * C + 8 + c] = (float)y;
            faces[f][t * C + 11] = (float)(y * Math.Log(temperature));
        }

        for (var f = 0; f < 6; f++) faces[f] = new float[4 * 4 * C];
        const int n = 4;
        Star(0, 5, 0.3, 4000);
        Star(3, 5, 0.1, 16000);
        // Expected temperature is exp of the luminance-weighted mean log: exp((0.3 ln 4000 + 0.1
        // ln 16000) / 0.4).
        var expected = Math.Exp((0.3 * Math.Log(4000) + 0.1 * Math.Log(16000)) / 0.4);
        var k = SkySpeedAbFrames.SectorStarTemperature(faces, n);
        Assert.That(k, Is.EqualTo(expected).Within(expected * 1e-5));
    }

    // ------------------------------------------------------------------ representation proof set

    [Test]
    public void SpeedAbFrames_WritesFourRowsPerDirectionAndTheSheetPlan()
    {
        var outDir = Path.Combine(_root, "ab");
        var stdout = new StringWriter();
        var stderr = new StringWriter();
        var code = SkyBakeCli.Run(
        [
            "speed-ab-frames", "--recipe", Path.Combine(RecipeDir, "perekrestok.json"),
            "--manifest", Path.Combine(_bake, "sky-perekrestok.manifest.json"),
            "--speed", Path.Combine(_bake, "sky-perekrestok.speed12.exr"), "--out", outDir, "--frame", "32x18",
        ], stdout, stderr);
        // Stderr is attached so a failing run shows the tool's own message.
        Assert.That(code, Is.EqualTo(0), stderr.ToString());

        string[] rows = ["pc", "pc-dust", "a", "b"];
        string[] dirs = ["вперёд", "назад"];

        byte[] Px(string name)
        {
            var raw = SkyPng.DecodeRgb8(File.ReadAllBytes(Path.Combine(outDir, "frames", name)), out var w, out var h);
            Assert.That((w, h), Is.EqualTo((32, 18)), name);
            return raw;
        }

        // Forward and backward genuinely produce opposite bands, not the same image twice.
        foreach (var dir in dirs)
        {
            var rest = Px($"1-perekrestok-{dir}-00.png");
            // 1 rest + 4 rows at 30, 60, 90, in that order.
            foreach (var row in rows)
                foreach (var beta in new[] { "30", "60", "90" })
                    _ = Px($"1-perekrestok-{dir}-{row}-{beta}.png");
            // Three bytes per pixel for RGB8 at 32x18.
            Assert.That(rest.Length, Is.EqualTo(32 * 18 * 3));
        }

        // Opposite directions give opposite red-band difference (the genuine pair is present).
        Assert.That(Px("1-perekrestok-вперёд-b-90.png").Average(b => (double)b),
            Is.GreaterThan(Px("1-perekrestok-назад-b-90.png").Average(b => (double)b)));

        // sheets.json: format, sheets, and per-row tile lists with the recorded PNG names.
        using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(outDir, "sheets.json")));
        // The format tag versions the sheet plan; readers key on this exact string.
        Assert.That(doc.RootElement.GetProperty("format").GetString(), Is.EqualTo("u2.brararo-capture.sheets.v1"));
        var sheets = doc.RootElement.GetProperty("sheets").EnumerateArray().ToList();
        // One sheet per direction, forward and backward.
        Assert.That(sheets.Count, Is.EqualTo(2));
        foreach (var s in sheets)
        {
            var rs = s.GetProperty("rows").EnumerateArray().ToList();
            Assert.That(rs.Count, Is.EqualTo(4));
            foreach (var r in rs)
            {
                var tiles = r.GetProperty("tiles").EnumerateArray().ToList();
                // Four tiles per row: the rest frame and beta 30, 60 and 90.
                Assert.That(tiles.Count, Is.EqualTo(4));
                // tiles must name files the table wrote.
                Assert.That(File.Exists(Path.Combine(outDir, tiles[0].GetProperty("file").GetString()!)), Is.True);
            }
        }

        // The index reads in Russian, with a decimal comma and the video-memory figure.
        var index = File.ReadAllText(Path.Combine(outDir, "index-sector.txt"));
        // The Russian locale writes decimals with a comma, so this checks that formatting is
        // culture-specific rather than invariant.
        Assert.That(index, Does.Contain("β 0,001"));
        Assert.That(index, Does.Contain("видеопамять"));
    }
}
