/*
 * Tests reading the speed texture and cube of a small bake, the seam check between player rest
 * bytes and the speed light, moving-observer speed frames, and comparison against reference
 * frames. A one-time setup bakes the recipe at face size N into a fresh temporary root, and every
 * test reads the cube, the 12-channel speed file and the manifest from that bake. The command-line
 * tests write their outputs into subdirectories of the same root, and teardown deletes the root.
 * The seam tests rebuild the expected byte differences by hand through RestColor, Tonemap2 and
 * ToByte, then compare them with the report from MeasureFace.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using NUnit.Framework;
using ALRALOR.Shared.Sky.V5.Contracts;
using ALRALOR.Shared.Sky.V5.Generation;
using ALRALOR.Shared.Sky.V5.Relativity;
using ALRALOR.Tools.SkyBake;

namespace ALRALOR.Shared.Tests.Sky.V5.Bake;

using Math = System.Math;

[TestFixture]
public sealed partial class SkySpeedCheckTests
{
    /// <summary>
    /// Resolved from the test binary's directory, so the recipe files must be copied next to the
    /// test assembly.
    /// </summary>
    private static readonly string RecipeDir = Path.Combine(AppContext.BaseDirectory, "configs", "sky", "nachalo");

    /// <summary>
    /// Face size handed to the bake, giving 16 * 16 = 256 texels per face; C is the channel count
    /// of the speed texture.
    /// </summary>
    private const int N = 16;
    private const int C = 12;

    /// <summary>
    /// Stay empty until BakeSmall runs; every test depends on the one-time setup having filled
    /// them.
    /// </summary>
    private string _root = "";
    private string _bake = "";

    // --- the speed texture of a bake read on its own ------------------------

    [OneTimeSetUp]
    public void BakeSmall()
    {
        // The "N" Guid format gives 32 hex digits with no hyphens, so each run gets its own
        // directory.
        _root = Path.Combine(Path.GetTempPath(), "u2-speedcheck-" + Guid.NewGuid().ToString("N"));
        _bake = Path.Combine(_root, "bake");
        SkyBakePipeline.Bake(SkyRecipeJson.Load(Recipe), new SkyBakeOptions { FaceSize = N, OutputDirectory = _bake }, log: null);
    }

    private string Cube => Path.Combine(_bake, "sky-perekrestok.cube.exr");
    private string Speed => Path.Combine(_bake, "sky-perekrestok.speed12.exr");
    private string Manifest => Path.Combine(_bake, "sky-perekrestok.manifest.json");
    private static string Recipe => Path.Combine(RecipeDir, "perekrestok.json");

    [OneTimeTearDown]
    public void Remove()
    {
        // Guarded so teardown does not throw when setup failed before the directory existed.
        if (Directory.Exists(_root))
            Directory.Delete(_root, recursive: true);
    }

    [Test]
    public void SpeedFace_IsOneFaceOfTheStackedTwelveChannelFile()
    {
        // In the whole file, plane c holds all six faces back to back, with face f starting at
        // f*N*N. ReadSpeedFace interleaves texel-major instead, for example face 3, texel 5,
        // channel 2: mine[62] against Planes[2][773].
        var whole = ExrFile.Read(Speed);
        // First, a middle and the last face, so a wrong face offset shows up.
        foreach (int face in new[] { 0, 3, 5 })
        {
            var mine = SkySpeedData.ReadSpeedFace(Speed, face, N);

            Assert.That(mine.Length, Is.EqualTo(N * N * C));
            for (int t = 0; t < N * N; t++)
                for (int c = 0; c < C; c++)
                    Assert.That(mine[t * C + c], Is.EqualTo(whole.Planes[c][face * N * N + t]),
                        $"face {face} texel {t} channel {c}");
        }
    }

    [Test]
    public void CrossFaces_AreTheCellsOfTheCross()
    {
        // The cube file is a cross 4N wide and 3N tall. The face at cell (col, row) is read at
        // (row*N+y)*4N + col*N + x, for example col 1, row 1, x = y = 0 gives 16*64 + 16 = 1040.
        var whole = ExrFile.Read(Cube);
        var faces = SkySpeedData.ReadCrossFaces(Cube, N);
        var rgb = new[] { "R", "G", "B" };

        foreach ((int face, int col, int row) in SkyCubeLayout.CrossCells)
            for (int y = 0; y < N; y++)
                for (int x = 0; x < N; x++)
                    for (int c = 0; c < 3; c++)
                        Assert.That(faces[face][(y * N + x) * 3 + c],
                            Is.EqualTo(whole.Plane(rgb[c])[(row * N + y) * (4 * N) + col * N + x]));
    }

    // --- the seam uses the rest-colour functions of the speed light ---------

    private static int SpeedByte(float[] comp, int t, int c)
    {
        // Scratch spans for the three rest components and the three tonemapped components.
        Span<double> rest = stackalloc double[3];
        Span<double> tm = stackalloc double[3];
        // Slices texel t's C channels out of the flat component array.
        BraraRoShading.RestColor(comp.AsSpan(t * C, C), rest);
        // Saturation 1.08, which the seam assertion below names as the speed output's value; the
        // other constants are the ones also passed to MeasureFace.
        BraraRoDisplay.Tonemap2(rest[0], rest[1], rest[2], tm, 1.08, 0.045, 5.0, 0.75);
        // All three channels are recomputed on every call and only channel c is kept.
        return SkySpeedSeam.ToByte(tm[c]);
    }

    [Test]
    public void Seam_ComparesThePlayerRestBytesWithTheSpeedOutputOfTheRestColour()
    {
        var (comp, rgb) = Texels(0.918, 0f);

        // Face 0 at size 2 gives 2 * 2 = 4 texels, matching the loops below. A null speed
        // saturation leaves the speed output at its own value.
        var report = SkySpeedSeam.MeasureFace(0, rgb, comp, 2, 0.918, BraraRoParameters.Default, 0.045, 5.0, null);

        // Expected figures over 4 texels times 3 channels, so the mean divides the sum by 12.
        int max = 0;
        double sum = 0;
        for (int t = 0; t < 4; t++)
            for (int c = 0; c < 3; c++)
            {
                int d = Math.Abs(SpeedByte(comp, t, c) - SkyDisplay.ScreenByte(rgb[3 * t + c]));
                max = Math.Max(max, d);
                sum += d;
            }
        Assert.That(report.Main.Texels, Is.EqualTo(4));
        Assert.That(report.Main.MaxAll, Is.EqualTo(max));
        Assert.That(report.Main.MeanAll, Is.EqualTo(sum / 12).Within(1e-12));
        // The decomposition is allowed one byte of difference, which is only rounding.
        Assert.That(report.Decomposition.MaxAll, Is.LessThanOrEqualTo(1),
            "rest texture made from the same colour: only half rounding is left");
        // Guards against a check that always reports zero: the two saturations must produce some
        // difference.
        Assert.That(report.Main.MaxAll, Is.GreaterThan(0), "the two outputs differ (saturation 1.08 vs 0.918) — the check sees it");
    }

    [Test]
    public void Seam_WithTheRestSaturationInTheSpeedOutput_HasNoSaturationPart()
    {
        var (comp, rgb) = Texels(0.918, 0f);

        // Passing 0.918 as the speed saturation makes both outputs use the same saturation, so the
        // saturation part must be zero.
        var report = SkySpeedSeam.MeasureFace(0, rgb, comp, 2, 0.918, BraraRoParameters.Default, 0.045, 5.0, 0.918);

        Assert.That(report.Saturation.MaxAll, Is.EqualTo(0));
        Span<double> rest = stackalloc double[3];
        Span<double> tm = stackalloc double[3];
        int max = 0;
        for (int t = 0; t < 4; t++)
        {
            BraraRoShading.RestColor(comp.AsSpan(t * C, C), rest);
            // Expected maximum recomputed with saturation 0.918 in place of 1.08.
            BraraRoDisplay.Tonemap2((float)rest[0], (float)rest[1], (float)rest[2], tm, 0.918, 0.045, 5.0, 0.75);
            for (int c = 0; c < 3; c++)
                max = Math.Max(max, Math.Abs(SkySpeedSeam.ToByte(tm[c]) - SkyDisplay.ScreenByte(rgb[3 * t + c])));
        }
        Assert.That(report.Main.MaxAll, Is.EqualTo(max));
    }

    [Test]
    public void SeamCli_FamilySaturation_RemovesTheSaturationPartAndRejectsOtherValues()
    {
        var o = new StringWriter();
        var e = new StringWriter();
        string outDir = Path.Combine(_root, "seam-family");

        // The "family" value asks the command to take the saturation from the rest side; exit code
        // 0 is required, and stderr is shown on failure.
        int code = SkyBakeCli.Run(new[] { "speed-seam", "--recipe", Recipe, "--manifest", Manifest, "--speed", Speed, "--out", outDir,
            "--speed-saturation", "family" }, o, e);
        Assert.That(code, Is.EqualTo(0), e.ToString());

        using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(outDir, "seam-perekrestok.json")));
        Assert.That(doc.RootElement.GetProperty("sector").GetProperty("saturation").GetProperty("maxAll")
            .GetInt32(), Is.EqualTo(0));
        // The marker string is compared as it stands, by prefix only.
        Assert.That(doc.RootElement.GetProperty("speedAtDto1").GetString(), Does.StartWith("ЗАМЕР"));

        // A numeric value such as 0.5 is refused with exit code 1.
        Assert.That(SkyBakeCli.Run(new[] { "speed-seam", "--recipe", Recipe, "--manifest", Manifest, "--speed", Speed, "--out", outDir,
            "--speed-saturation", "0.5" }, o, e), Is.EqualTo(1));
    }

    [Test]
    public void ScreenFrame_WithTheAcceptedSaturation_IsTheAcceptedOutput()
    {
        // Fixed seed, so 40 * 20 * 3 linear values in [0, 80) are the same on every run.
        var rng = new Random(5);
        float[] lin = Enumerable.Range(0, 40 * 20 * 3).Select(_ => (float)(rng.NextDouble() * 80)).ToArray();
        var parameters = BraraRoParameters.Default;

        // Passing 1.08 explicitly must match the default call byte for byte, while 0.918 must
        // change the frame.
        Assert.That(SkySpeedFrames.ScreenFrame(lin, 40, 20, parameters, saturation: 1.08),
            Is.EqualTo(SkySpeedFrames.ScreenFrame(lin, 40, 20, parameters)),
            "SkySpeedFrames.ScreenFrame(lin, w, h, p, saturation: 1.08)");
        Assert.That(SkySpeedFrames.ScreenFrame(lin, 40, 20, parameters, saturation: 0.918),
            Is.Not.EqualTo(SkySpeedFrames.ScreenFrame(lin, 40, 20, parameters)),
            "SkySpeedFrames.ScreenFrame(lin, w, h, p, saturation: 0.918)");
    }

    [Test]
    public void Seam_StarDominatedTexels_CountInTheTotalButNotOutsideStarDisks()
    {
        // With 50f as the second argument, the first of the four texels is the one the report
        // excludes, per the mask asserted below.
        var (comp, rgb) = Texels(0.918, 50f);

        // Face 2 is used so the position tuple of the excluded texel reads (2, 0, 0).
        var report = SkySpeedSeam.MeasureFace(2, rgb, comp, 2, 0.918, BraraRoParameters.Default, 0.045, 5.0, null);

        Assert.That(report.Main.Excluded, Is.EqualTo(1));
        Assert.That(report.ExcludedMask, Is.EqualTo(new[] { true, false, false, false }));
        int outside = 0;
        // Starts at texel 1 to skip the excluded texel 0, giving the expected maximum outside star
        // disks.
        for (int t = 1; t < 4; t++)
            for (int c = 0; c < 3; c++)
                outside = Math.Max(outside, Math.Abs(SpeedByte(comp, t, c) - SkyDisplay.ScreenByte(rgb[3 * t + c])));
        Assert.That(report.Main.MaxOutside, Is.EqualTo(outside));
        Assert.That(report.Main.MaxAll, Is.GreaterThanOrEqualTo(report.Main.MaxOutside));
        Assert.That(report.Main.MaxOutsideAt, Is.Not.EqualTo((2, 0, 0)), "the maximum outside is never the star texel");
    }

    [Test]
    public void SeamCli_WritesReportAndMap_AndRefusesSpeedDataOfAnotherBake()
    {
        var o = new StringWriter();
        var e = new StringWriter();
        string outDir = Path.Combine(_root, "seam");

        // Full CLI run against the shared bake.
        int code = SkyBakeCli.Run(new[] { "speed-seam", "--recipe", Recipe, "--manifest", Manifest, "--speed", Speed, "--out", outDir }, o, e);
        Assert.That(code, Is.EqualTo(0), e.ToString());

        using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(outDir, "seam-perekrestok.json")));
        var sector = doc.RootElement.GetProperty("sector");
        // Six faces at 16 * 16 give 1536 texels in the sector total.
        Assert.That(sector.GetProperty("texels").GetInt64(), Is.EqualTo(6L * N * N));
        Assert.That(doc.RootElement.GetProperty("faces").GetArrayLength(), Is.EqualTo(6));
        Assert.That(sector.GetProperty("limit").GetProperty("maxAll").GetInt32(), Is.LessThanOrEqualTo(1),
            "speed light at D = 1 is the rest colour (one 8-bit step of rounding at most)");

        // the map is 4*N x 3*N
        var diff = SkyPng.DecodeRgb8(File.ReadAllBytes(Path.Combine(outDir, "seam-perekrestok-diff.png")), out int w, out int h);
        // The diff map keeps the cross shape of the cube, 64 x 48 for N = 16.
        Assert.That((w, h), Is.EqualTo((4 * N, 3 * N)));
        Assert.That(diff.Length, Is.EqualTo(w * h * 3));

        // a foreign speed data: a flipped byte passes the manifest's length check, the sha256 does not
        string foreign = Path.Combine(_root, "foreign.speed12.exr");
        // XOR with 0x5A changes the last byte but not the length, so only the sha256 comparison
        // can catch it.
        byte[] blob = File.ReadAllBytes(Speed);
        blob[^1] ^= 0x5A;
        File.WriteAllBytes(foreign, blob);
        // Refused with exit code 1, and the message on stderr names sha256.
        Assert.That(SkyBakeCli.Run(new[] { "speed-seam", "--recipe", Recipe, "--manifest", Manifest, "--speed", foreign, "--out", outDir }, o, e), Is.EqualTo(1));
        Assert.That(e.ToString(), Does.Contain("sha256"));
    }

    // --- the speed-as-seen-by-a-moving-observer frames ----------------------

    [Test]
    public void Camera_RaysGoThroughPixelCentresLikeTheLookdevCamera()
    {
        // Looking along +z with +y up; Ray takes pixel (0, 0) of a 4 x 2 image with a 90 degree
        // vertical field.
        var camera = SkyCamera.Look(new SkyVec3(0, 0, 1), new SkyVec3(0, 1, 0));
        var ray = camera.Ray(0, 0, 4, 2, 90);
        // tan 45 = 1 gives a half height of 1 and a half width of 2 at aspect 2, so the first
        // pixel centre is (-2 + 0.5, 1 - 0.5, 1).
        var expected = new SkyVec3(-1.5, 0.5, 1).Normalized();

        Assert.That(ray.X, Is.EqualTo(expected.X).Within(1e-7));
        Assert.That(ray.Y, Is.EqualTo(expected.Y).Within(1e-7));
        Assert.That(ray.Z, Is.EqualTo(expected.Z).Within(1e-7));
    }

    /// <summary>The same texel in every cell of all six faces; the coefficients are zero.</summary>
    private static SpectralSkyCube Uniform(float[] texel)
    {
        // Six zeroed coefficient arrays of 48 floats. Each face's star array is N copies of the
        // 12-channel texel, 192 floats, which equals the 4 x 4 cells of the size passed to
        // SpectralSkyCube.
        var coef = Enumerable.Range(0, 6).Select(_ => new float[48]).ToArray();
        var stars = Enumerable.Range(0, 6).Select(_ => Enumerable.Range(0, N)
            .SelectMany(_ => texel).ToArray()).ToArray();
        return new SpectralSkyCube(4, coef, stars, null);
    }

    [Test]
    public void LinearFrame_IsTheSpeedLightOfTheTexelAtTheDopplerOfEachRay()
    {
        var texel = new float[C];
        new float[] { .3f, .10f, .05f, .4f, .20f, .03f, .5f, .02f, .01f, .01f, .01f, .03f }.CopyTo(texel, 0);
        var camera = SkyCamera.Look(new SkyVec3(0.2, 0.1, 1.0), new SkyVec3(0, 1, 0));
        // Observer context built from direction (0, 0, 1) and 0.6.
        var ctx = SkySpeedFrames.Context(new SkyVec3(0, 0, 1), 0.6);
        var p = BraraRoParameters.Default;

        // Renders an 8 x 4 frame with a 60 degree field from the uniform cube.
        var frame = SkySpeedFrames.LinearFrame(Uniform(texel), camera, 8, 4, 60, ctx, p);

        var rgb = new double[3];
        // Two corners and one inner pixel.
        foreach ((int x, int y) in new[] { (0, 0), (3, 1), (7, 3) })
        {
            var dir = camera.Ray(x, y, 8, 4, 60);
            // Recomputes each ray's Doppler factor independently of the renderer, then shades the
            // same texel with it.
            double doppler = RelativisticViewTransform.DopplerFromApparentRay(ctx, ApparentSpaceDirection.Create(dir.X, dir.Y, dir.Z)).Value;
            BraraRoShading.Shade(texel, doppler, p, rgb);
            for (int c = 0; c < 3; c++)
                Assert.That(frame[(y * 8 + x) * 3 + c], Is.EqualTo(rgb[c]).Within(1e-6 * Math.Max(1, Math.Abs(rgb[c]))), $"pixel {x},{y}");
        }
    }

    [Test]
    public void SpeedFramesCli_WritesFourSpeedsBothWaysAndASheet_FrontBrighterThanBack()
    {
        var o = new StringWriter();
        var e = new StringWriter();
        string outDir = Path.Combine(_root, "frames");
        // Frame size 32x18, which Mean checks in every image.
        Assert.That(SkyBakeCli.Run(new[] { "speed-frames", "--recipe", Recipe, "--manifest", Manifest, "--speed", Speed, "--out", outDir, "--frame", "32x18" }, o, e),
            Is.EqualTo(0), e.ToString());

        // These calls only assert that all eight images exist at 32 x 18; their means are
        // discarded.
        foreach (string way in new[] { "вперёд", "назад" })
            foreach (string tag in new[] { "00", "30", "60", "90" })
                Mean($"1-perekrestok-{way}-{tag}.png");
        // At the 90 tag, the mean byte of the forward image must exceed that of the backward one.
        Assert.That(Mean("1-perekrestok-вперёд-90.png"), Is.GreaterThan(Mean("1-perekrestok-назад-90.png")));
        Assert.That(File.Exists(Path.Combine(outDir, "1-perekrestok-лист.png")), Is.True);

        double Mean(string name)
        {
            var rgb = SkyPng.DecodeRgb8(File.ReadAllBytes(Path.Combine(outDir, name)), out int w, out int h);
            Assert.That((w, h), Is.EqualTo((32, 18)), name);
            return rgb.Average(b => (double)b);
        }
    }

    [Test]
    public void ReferenceCompare_CountsSteps_OnStridedPixelsOnly()
    {
        // 4 x 2 pixels x 3 channels, all zero. Index 7 is pixel 2 (x = 2, y = 0), channel 1; index
        // 15 is pixel 5 (x = 1, y = 1).
        var @ref = new byte[4 * 2 * 3];
        var own = (byte[])@ref.Clone();
        own[7] = 3;    // pixel (x=2, y=0), on the stride-2 grid, channel 1
        own[15] = 200; // pixel (x=1, y=1), not on the grid: not counted

        // With width 4, height 2 and stride 2, only (0, 0) and (2, 0) are sampled: 2 pixels and 6
        // channel values. The sum of 3 over 6 gives a mean of 0.5, and one of the two pixels is
        // over one step, giving 0.5.
        var stats = SkySpeedReference.Compare(@ref, own, 4, 2, 2, "", 0, "");
        Assert.That(stats.Pixels, Is.EqualTo(2));
        Assert.That(stats.Max, Is.EqualTo(3));
        Assert.That(stats.Mean, Is.EqualTo(3.0 / 6).Within(1e-12));
        Assert.That(stats.ShareOverOne, Is.EqualTo(0.5));
    }

    [Test]
    public void ReferenceCli_ReproducesFramesOfTheSameModel_AndRefusesAChangedFrame()
    {
        string dir = Path.Combine(_root, "ref");
        Directory.CreateDirectory(dir);
        var rng = new Random(3);
        string coef = Path.Combine(dir, "coef.npy");
        string stars = Path.Combine(dir, "stars.npy");
        // Coefficients of shape 6x4x4x6 drawn in [0, 0.5) with seed 3; the stars of shape 6x4x4x4
        // are all zero.
        SkySpeedIoTests.WriteNpy(coef, new[] { 6, 4, 4, 6 }, Enumerable.Range(0, 6 * 4 * 4 * 6).Select(_ => (float)(rng.NextDouble() * 0.5)).ToArray(), "<f4", false);
        SkySpeedIoTests.WriteNpy(stars, new[] { 6, 4, 4, 4 }, new float[6 * 4 * 4 * 4], "<f4", false);
        var cube = SkySpeedData.FromLookdev(coef, stars);

        // Same right, up and forward vectors as the camera block written into the manifest below.
        var camera = new SkyCamera(new SkyVec3(1, 0, 0), new SkyVec3(0, 1, 0), new SkyVec3(0, 0, 1));
        // Same zeroed values as the parameters block in the manifest.
        var parameters = BraraRoParameters.Default.With(0, 0, null, null, 0);
        // Beta 0 is labelled forward and 0.6 backward; the backward label is passed to RenderFrame
        // as its direction flag.
        var speeds = new[] { (beta: 0.0, name: "forward"), (beta: 0.6, name: "backward") };
        var manifest = new System.Text.StringBuilder();
        // The manifest is built by hand. Paths go through JsonSerializer so backslashes and quotes
        // are escaped, and each file carries its sha256.
        manifest.Append("{\"format\":\"").Append("u2.sky.speed-reference.v1").Append("\",\"data\":{");
        manifest.Append("\"coefficients\":{\"path\":").Append(JsonSerializer.Serialize(coef)).Append(",\"sha256\":\"").Append(SkySpeedData.Sha256(coef)).Append("\"},");
        manifest.Append("\"stars\":{\"path\":").Append(JsonSerializer.Serialize(stars)).Append(",\"sha256\":\"").Append(SkySpeedData.Sha256(stars)).Append("\"}},");
        manifest.Append("\"camera\":{\"right\":[1,0,0],\"up\":[0,1,0],\"forward\":[0,0,1],\"width\":8,\"height\":4,\"verticalFovDegrees\":60},");
        manifest.Append("\"parameters\":{\"coldDustShare\":0,\"floorGlow\":0,\"glowWeight\":0},\"frames\":[");
        for (int i = 0; i < speeds.Length; i++)
        {
            var (beta, name) = speeds[i];
            var frame = SkySpeedReference.RenderFrame(cube, camera, 8, 4, 60, beta, name == "backward", parameters, 1);
            string png = Path.Combine(dir, $"f{i}.png");
            File.WriteAllBytes(png, SkyQuantizer.EncodePngRgb8(frame, 8, 4));
            // Beta is written with the invariant culture so the decimal separator is always a
            // point.
            manifest.Append(i > 0 ? "," : "").Append("{\"path\":").Append(JsonSerializer.Serialize(png)).Append(",\"sha256\":\"").Append(SkySpeedData.Sha256(png)).Append("\",\"beta\":")
                .Append(beta.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(",\"velocity\":\"").Append(name).Append("\"}");
        }
        manifest.Append("]}");
        string manifestPath = Path.Combine(dir, "reference.json");
        File.WriteAllText(manifestPath, manifest.ToString());

        var o = new StringWriter();
        var e = new StringWriter();
        string outDir = Path.Combine(dir, "out");
        // Stride 2 in this run; every frame must then report a maximum of 0.
        Assert.That(SkyBakeCli.Run(new[] { "speed-reference", "--reference", manifestPath, "--out", outDir, "--stride", "2" }, o, e), Is.EqualTo(0), e.ToString());
        using (JsonDocument r = JsonDocument.Parse(File.ReadAllText(Path.Combine(outDir, "reference-compare.json")))) foreach (var f in r.RootElement.GetProperty("frames").EnumerateArray())
            Assert.That(f.GetProperty("max").GetInt32(), Is.EqualTo(0), "same model, same data: byte-exact");

        // an altered reference frame: the sha256 check stops the run before anything is measured
        byte[] frameBytes = File.ReadAllBytes(Path.Combine(dir, "f1.png"));
        // Flips one bit near the end, keeping the length the same.
        frameBytes[^20] ^= 1; // the sha no longer matches
        File.WriteAllBytes(Path.Combine(dir, "f1.png"), frameBytes);
        // Exit code 1 is required, with sha256 named on stderr.
        Assert.That(SkyBakeCli.Run(new[] { "speed-reference", "--reference", manifestPath, "--out", outDir }, o, e), Is.EqualTo(1));
        Assert.That(e.ToString(), Does.Contain("sha256"));
    }
}
