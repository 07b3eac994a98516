/*
 * Bakes one small sky into a fresh temporary directory before any test, loads its speed cube, and
 * then checks the bake tool's command-line checks of decoded planes and hybrid candidates.
 * WriteDecoded builds decoded-plane directories from in-memory encodings of that cube under a
 * chosen face permutation, orientation transform and box shrink, so each test knows the face order
 * and orientation the tool should report. The tool's JSON reports are compared with the in-memory
 * round trips scored by BraraRoVerification, and Compose builds the reference for each hybrid
 * candidate. The fields _root, _bake and _cube are set by BakeSmall and shared by all tests, each
 * test writes under its own subdirectory names of _root, and Remove deletes the whole tree at the
 * end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using NUnit.Framework;
using ALRALOR.Shared.Sky.V5.Generation;
using ALRALOR.Tools.SkyBake;

namespace ALRALOR.Shared.Tests.Sky.V5.Bake;

using Math = System.Math;

/// <summary>Checks the decoded-plane commands of the bake tool on a small
/// <c>nachalo</c> bake of 16 texels: the recovered face order and orientation,
/// the whole-cube model error of the decoded planes and the byte counts of the
/// hybrid candidates.</summary>
[TestFixture]
public sealed class SkySpeedDecodedTests
{
    /// <summary>
    /// Face size of the bake and of every encoding; Compose hard-codes 256 texels per face, which
    /// is N * N only while N is 16.
    /// </summary>
    const int N = 16;

    /// <summary>
    /// Resolved against the test binary's directory, so the recipe configs must sit in the build
    /// output for the bake and the CLI runs to find them.
    /// </summary>
    static readonly string RecipeDir = Path.Combine(AppContext.BaseDirectory,
        "configs", "sky", "nachalo");

    /// <summary>
    /// Every directory a test creates lies under _root, so the single recursive delete in Remove
    /// cleans up everything.
    /// </summary>
    string _root = "", _bake = "";
    /// <summary>
    /// Reference cube whose per-face Components and Colour arrays are encoded into decoded planes
    /// and scored as the exact model.
    /// </summary>
    SpectralSkyCube _cube;

    /// <summary>
    /// Speed and manifest files the bake writes for sector perekrestok; every CLI run receives them
    /// as --speed and --manifest.
    /// </summary>
    string Speed => Path.Combine(_bake, "sky-perekrestok.speed12.exr");
    string Manifest => Path.Combine(_bake, "sky-perekrestok.manifest.json");
    static string Recipe => Path.Combine(RecipeDir, "perekrestok.json");

    [OneTimeSetUp]
    public void BakeSmall()
    {
        // The GUID suffix gives each run its own temporary root, so leftover or concurrent runs do
        // not share files.
        _root = Path.Combine(Path.GetTempPath(), "u2-speeddecoded-" + Guid.NewGuid().ToString("N"));
        _bake = Path.Combine(_root, "bake");
        // Bakes at FaceSize N, the size that every plane-size calculation below assumes.
        SkyBakePipeline.Bake(SkyRecipeJson.Load(Recipe),
            new SkyBakeOptions { FaceSize = N, OutputDirectory = _bake });
        // Reads the baked speed file back at the same face size, so the tests use the cube as it
        // was stored on disk rather than as it was generated.
        _cube = SkySpeedData.LoadSpeedCube(Speed, N);
    }

    [OneTimeTearDown]
    public void Remove()
    {
        // The existence check keeps teardown from throwing when setup failed before the directory
        // was made.
        if (Directory.Exists(_root)) Directory.Delete(_root, recursive: true);
    }

    /// <summary>Writes a decoded-planes directory for one case: a <c>decoded.json</c>
    /// listing every plane with its six face files. Face <c>u</c> of each plane is
    /// the encoded face <c>perm[u]</c>, box-averaged by <paramref name="shrink"/> and
    /// stored under the inverse of <paramref name="transform"/>.</summary>
    string WriteDecoded(string root, string caseId, BraraRoPackingVariant v,
        BraraRoPlaneLayout layout, int[] perm, int transform, int shrink = 1)
    {
        // The directory name is the case id, and the reports key their variants by the same
        // string, as the results dictionaries below rely on.
        var dir = Path.Combine(root, caseId);
        Directory.CreateDirectory(dir);
        // Describe supplies each plane's Divisor, Channels and RawBytesPerTexel, which set the
        // sizes and kinds written below.
        var planes = BraraRoPacking.Describe(v, layout);
        // All six faces are encoded before writing, because face u of a plane reads encoded face
        // perm[u], which may be any of the six.
        var enc = new float[6][][];
        for (var f = 0; f < 6; f++)
            enc[f] = BraraRoPacking.EncodeFace(_cube.Components[f], _cube.Colour[f], N, v, layout);
        using (var file = File.Create(Path.Combine(dir, "decoded.json")))
        using (var json = new Utf8JsonWriter(file, new JsonWriterOptions { Indented = true }))
        {
            json.WriteStartObject();
            json.WriteString("format", "u2.sky.speed-pack-decoded.v1");
            json.WriteString("caseId", caseId);
            json.WriteString("sectorKey", "perekrestok");
            json.WriteString("variant", v.ToString());
            // Only the two layouts used here are named; any layout other than Rgb4 is written as
            // rgba.
            json.WriteString("planeLayout", layout == BraraRoPlaneLayout.Rgb4 ? "rgb4" : "rgba");
            json.WriteNumber("faceSize", N);
            json.WriteString("decodedOn", "Standalone");
            json.WriteStartArray("planes");
            for (var p = 0; p < planes.Count; p++)
            {
                // Encoded plane size: N divided by the plane's divisor, e.g. 16 / 2 = 8 for a
                // half-resolution plane.
                var planeSize = N / planes[p].Divisor;
                var channels = planes[p].Channels;
                // Decoded size after the box shrink, e.g. 8 / 2 = 4 with shrink 2; the shrink has
                // to divide the plane size for Shrink's indexing to stay in range.
                var size = planeSize / shrink;
                json.WriteStartObject();
                json.WriteString("file", $"p{p}");
                // The kind is chosen only by raw bytes per texel: 8 bytes gives exr-half and any
                // other count gives png-unorm8-linear.
                json.WriteString("kind", planes[p].RawBytesPerTexel == 8 ? "exr-half" : "png-unorm8-linear");
                json.WriteNumber("channels", channels);
                json.WriteNumber("divisor", planes[p].Divisor);
                json.WriteNumber("decodedFaceSize", size);
                json.WriteString("graphicsFormat", "R32G32B32A32_SFloat");
                json.WriteStartArray("faces");
                for (var u = 0; u < 6; u++)
                {
                    // perm[u] selects which encoded face is stored as output face u, so a
                    // non-identity perm hides the face order the check has to recover.
                    var plane = Shrink(enc[perm[u]][p], planeSize, channels, shrink);
                    // Storing under the inverse transform means applying transform t forward
                    // restores the encoded layout, as Transform_InverseUndoesEveryOfTheEight
                    // verifies.
                    var oriented = SkySpeedDecoded.Transform(plane, size, channels, transform, inverse: true);
                    var name = $"p{p}-f{u}.exr";
                    // Each row index in the callback follows the position of its name in the
                    // array, so R lands in rows[3] and A in rows[0].
                    ExrFile.Write(Path.Combine(dir, name), size, size, new[] { "A", "B", "G", "R" }, ExrPixelType.Float, (y, rows) =>
                    {
                        for (var x = 0; x < size; x++)
                        {
                            var o = (y * size + x) * channels;
                            rows[3][x] = oriented[o];                    // R
                            rows[2][x] = oriented[o + 1];                // G
                            rows[1][x] = oriented[o + 2];                // B
                            // Three-channel planes get a constant alpha of 1 because the file
                            // always has four channels.
                            rows[0][x] = channels == 4 ? oriented[o + 3] : 1;   // A
                        }
                    });
                    // Face names are listed in order u = 0 to 5, so a face's position in the array
                    // is its output face number.
                    json.WriteStringValue(name);
                }
                json.WriteEndArray();
                json.WriteEndObject();
            }
            json.WriteEndArray();
            json.WriteEndObject();
        }

        // Returned so a test can pass one case directory directly to --decoded.
        return dir;
    }

    /// <summary>Averages each k x k texel block down to the plane's decoded size.</summary>
    static float[] Shrink(float[] p, int s, int ch, int k)
    {
        // With k = 1 the input array itself is returned, not a copy.
        if (k == 1) return p;
        var outSize = s / k;
        var o = new float[outSize * outSize * ch];
        for (var y = 0; y < s; y++)
            for (var x = 0; x < s; x++)
                for (var c = 0; c < ch; c++)
                    o[((y / k) * outSize + x / k) * ch + c] += p[(y * s + x) * ch + c] / (k * k);
        return o;
    }

    [Test]
    public void Transform_InverseUndoesEveryOfTheEight()
    {
        // A 4 x 4 plane of 3 channels holding the distinct values 0 to 47, so any texel or channel
        // that ends up in the wrong place breaks equality.
        var p = Enumerable.Range(0, 4 * 3 * 4).Select(i => (float)i).ToArray();
        for (var t = 0; t < 8; t++)
            Assert.That(
                SkySpeedDecoded.Transform(SkySpeedDecoded.Transform(p, 4, 3, t, inverse: true), 4, 3, t,
                    inverse: false), Is.EqualTo(p), $"transform {t}");
    }

    [Test]
    public void UpsampledToFullAndFullDecode_EqualsTheHalfResolutionDecode()
    {
        // The three combinations of variant and layout that contain half-resolution planes.
        foreach (var (v, layout) in new[]
                 {
                     (BraraRoPackingVariant.HalfResolutionComponents, BraraRoPlaneLayout.Rgba),
                     (BraraRoPackingVariant.HalfResolutionComponents, BraraRoPlaneLayout.Rgb4),
                     (BraraRoPackingVariant.PackedRgbaHalfResolution, BraraRoPlaneLayout.Rgba)
                 })
        {
            var planes = BraraRoPacking.Describe(v, layout);
            for (var f = 0; f < 6; f++)
            {
                var enc = BraraRoPacking.EncodeFace(_cube.Components[f], _cube.Colour[f], N, v, layout);
                // Sizes are taken straight from the divisors, so the planes arrive at their
                // encoded resolution and any upsampling happens inside DecodeAtFullResolution,
                // whose result must match DecodeFace exactly.
                var decodedSizes = planes.Select(p => N / p.Divisor).ToArray();
                Assert.That(
                    SkySpeedDecoded.DecodeAtFullResolution(enc, decodedSizes, N, v, layout),
                    Is.EqualTo(BraraRoPacking.DecodeFace(enc, N, v, layout)),
                    $"{v} {layout} face {f}");
            }
        }
    }

    [Test]
    public void DecodedCheck_FindsTheFaceOrientation_AndGivesTheModelQuality()
    {
        var src = Path.Combine(_root, "decoded");
        // Swaps faces 0 and 1 and faces 4 and 5, so the check has to find a face order that is not
        // the identity.
        var perm = new[] { 1, 0, 2, 3, 5, 4 };
        // Two exact cases written under transforms 4 and 3, and two shrunk-by-2 cases written
        // under transforms 4 and 5.
        WriteDecoded(src, "FullChannels-rgb4-bc", BraraRoPackingVariant.FullChannels, BraraRoPlaneLayout.Rgb4, perm, 4);
        WriteDecoded(src, "PackedRgbaHalfResolution-bc", BraraRoPackingVariant.PackedRgbaHalfResolution, BraraRoPlaneLayout.Rgba, perm, 3);
        WriteDecoded(src, "FullChannels-rgbahalf-8", BraraRoPackingVariant.FullChannels, BraraRoPlaneLayout.Rgba, perm, 4, shrink: 2);
        WriteDecoded(src, "FullChannels-rgbahalf-8t", BraraRoPackingVariant.FullChannels, BraraRoPlaneLayout.Rgba, perm, 5, shrink: 2);
        var err = new StringWriter();
        var outDir = Path.Combine(_root, "decoded-check");
        // The exit code must be 0; on failure the captured error text becomes the assertion
        // message.
        Assert.That(SkyBakeCli.Run(new[] { "speed-decoded-check", "--recipe", Recipe, "--manifest", Manifest, "--speed", Speed,
                                            "--decoded", src, "--out", outDir, "--frame", "32x18" },
            new StringWriter(), err), Is.EqualTo(0), err.ToString());
        // The report file name carries the sector key written into each decoded.json.
        using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(outDir, "decoded-check-perekrestok.json")));
        var results = doc.RootElement.GetProperty("variants")
            .EnumerateArray().ToDictionary(x => x.GetProperty("variant").GetString()!);
        Assert.That(results.Keys.OrderBy(k => k, StringComparer.Ordinal),
            Is.EqualTo(new[] { "FullChannels-rgb4-bc", "FullChannels-rgbahalf-8",
                                "FullChannels-rgbahalf-8t", "PackedRgbaHalfResolution-bc" }));
        // Every face reports the sky face it was taken from and the transform it was written under.
        foreach (var (id, t) in new[] { ("FullChannels-rgb4-bc", 4), ("PackedRgbaHalfResolution-bc", 3), ("FullChannels-rgbahalf-8", 4) })
        {
            var faces = results[id].GetProperty("faceOrientation").EnumerateArray().ToArray();
            for (var u = 0; u < 6; u++)
            {
                Assert.That(faces[u].GetProperty("skyFace").GetInt32(), Is.EqualTo(perm[u]), $"{id} unity face {u}");
                Assert.That(faces[u].GetProperty("transform").GetInt32(), Is.EqualTo(t), $"{id} unity face {u}");
            }
        }
        // The whole-cube model error of the exact cases equals that of the in-memory round trip.
        foreach (var (id, v, layout) in new[]
                 {
                     ("FullChannels-rgb4-bc", BraraRoPackingVariant.FullChannels, BraraRoPlaneLayout.Rgb4),
                     ("PackedRgbaHalfResolution-bc", BraraRoPackingVariant.PackedRgbaHalfResolution, BraraRoPlaneLayout.Rgba)
                 })
        {
            // Only the unshrunk cases are compared with the round trip, with the in-memory error
            // rounded to six decimals to match the reported value.
            var report = BraraRoVerification.Check(_cube.Components, _cube.Colour,
                BraraRoPacking.RoundTrip(_cube, v, layout));
            Assert.That(results[id].GetProperty("restErrorWeighted").GetDouble(),
                Is.EqualTo(Math.Round(report.RestErrorWeighted, 6)), id);
            Assert.That(results[id].GetProperty("passed").GetBoolean(), Is.EqualTo(report.Passed), id);
        }
        // The two orientations of the shrunk case report the same six frames and error.
        Assert.That(results["FullChannels-rgbahalf-8"].GetProperty("frames").GetArrayLength(), Is.EqualTo(6));
        // Writing the same shrunk planes under transform 5 instead of 4 must give the same error
        // and the same frames, so the recovered orientation fully cancels either transform.
        Assert.That(results["FullChannels-rgbahalf-8t"].GetProperty("restErrorWeighted").GetDouble(),
            Is.EqualTo(results["FullChannels-rgbahalf-8"].GetProperty("restErrorWeighted").GetDouble()));
        Assert.That(results["FullChannels-rgbahalf-8t"].GetProperty("frames").ToString(),
            Is.EqualTo(results["FullChannels-rgbahalf-8"].GetProperty("frames").ToString()));
        // The graphics format written into decoded.json is reported back for the first plane.
        Assert.That(results["FullChannels-rgb4-bc"].GetProperty("planes")[0]
            .GetProperty("graphicsFormat").GetString(), Is.EqualTo("R32G32B32A32_SFloat"));
    }

    [Test]
    public void DecodedCheck_AcceptsTheDirectoryOfOneCase()
    {
        // Identity face order under transform 6; the returned case directory itself is passed to
        // --decoded, not its parent.
        var dir = WriteDecoded(Path.Combine(_root, "decoded-one"), "HalfResolutionComponents-rgb4-bc",
            BraraRoPackingVariant.HalfResolutionComponents, BraraRoPlaneLayout.Rgb4,
            new[] { 0, 1, 2, 3, 4, 5 }, 6);
        // A second case next to the given one is not looked at.
        WriteDecoded(Path.Combine(_root, "decoded-one"), "FullChannels-rgb4-bc", BraraRoPackingVariant.FullChannels, BraraRoPlaneLayout.Rgb4,
            new[] { 0, 1, 2, 3, 4, 5 }, 0);
        // The same StringWriter collects errors for both successful runs, so a second failure
        // message would also contain the first run's text.
        var err = new StringWriter();
        var outDir = Path.Combine(_root, "decoded-one-out");
        Assert.That(SkyBakeCli.Run(new[] { "speed-decoded-check", "--recipe", Recipe, "--manifest", Manifest, "--speed", Speed,
                                            "--decoded", dir, "--out", outDir, "--frame", "32x18" },
            new StringWriter(), err), Is.EqualTo(0), err.ToString());
        using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(outDir, "decoded-check-perekrestok.json")));
        Assert.That(doc.RootElement.GetProperty("variants").EnumerateArray()
            .Select(x => x.GetProperty("variant").GetString()).ToArray(),
            Is.EqualTo(new[] { "HalfResolutionComponents-rgb4-bc" }));
        // A given orientation is reported under its source and leaves the model error unchanged.
        var givenDir = Path.Combine(_root, "decoded-one-given");
        // The same case with --orientation flipX+flipY; the asserts below require the same error
        // as the run that searched for the orientation and a face source of --orientation.
        Assert.That(SkyBakeCli.Run(new[] { "speed-decoded-check", "--recipe", Recipe, "--manifest", Manifest, "--speed", Speed,
                                            "--decoded", dir, "--out", givenDir, "--frame", "32x18",
                                            "--orientation", "flipX+flipY" },
            new StringWriter(), err), Is.EqualTo(0), err.ToString());
        using var chosen = JsonDocument.Parse(File.ReadAllText(
            Path.Combine(givenDir, "decoded-check-perekrestok.json")));
        var v = chosen.RootElement.GetProperty("variants")[0];
        Assert.That(v.GetProperty("restErrorWeighted").GetDouble(),
            Is.EqualTo(doc.RootElement.GetProperty("variants")[0].GetProperty("restErrorWeighted").GetDouble()));
        Assert.That(v.GetProperty("faceOrientation")[0].GetProperty("source").GetString(),
            Is.EqualTo("--orientation"));
        // An unknown orientation is an invalid input (exit 1).
        Assert.That(SkyBakeCli.Run(new[] { "speed-decoded-check", "--recipe", Recipe, "--manifest", Manifest, "--speed", Speed,
                                            "--decoded", dir, "--out", givenDir, "--orientation", "spin" },
            new StringWriter(), new StringWriter()), Is.EqualTo(1));
    }

    /// <summary>The nebula round trip in the rgb4 layout with channels 8 to 11 of
    /// every texel taken from the star packing's round trip.</summary>
    static float[][] Compose(SpectralSkyCube cube, BraraRoPackingVariant nebula,
        BraraRoPackingVariant stars, BraraRoPlaneLayout starsLayout)
    {
        // The nebula round trip, always in the Rgb4 layout, is the base; its arrays are
        // overwritten in place and returned.
        var q = BraraRoPacking.RoundTrip(cube, nebula, BraraRoPlaneLayout.Rgb4);
        var f16 = BraraRoPacking.RoundTrip(cube, stars, starsLayout);
        for (var f = 0; f < 6; f++)
            for (var i = 0; i < 256; i++)
                for (var c = 8; c < 12; c++)
                    q[f][i * 12 + c] = f16[f][i * 12 + c];
        return q;
    }

    [Test]
    public void HybridCheck_IsTheComposedModel_OnExactDecodedPlanes_AndCountsTheBytes()
    {
        // Each hybrid candidate reports the model error of its composed round
        // trip and its GPU byte count.
        var src = Path.Combine(_root, "decoded-hybrid");
        // Identity face order under transform 4, so only the orientation has to be recovered.
        var perm = new[] { 0, 1, 2, 3, 4, 5 };
        // The three decoded cases the hybrid candidates draw their planes from.
        WriteDecoded(src, "FullChannels-rgb4-bc", BraraRoPackingVariant.FullChannels, BraraRoPlaneLayout.Rgb4, perm, 4);
        WriteDecoded(src, "HalfResolutionComponents-rgb4-bc", BraraRoPackingVariant.HalfResolutionComponents, BraraRoPlaneLayout.Rgb4, perm, 4);
        WriteDecoded(src, "PackedRgba-bc", BraraRoPackingVariant.PackedRgba, BraraRoPlaneLayout.Rgba, perm, 4);
        // H1 and H3 use FullChannels nebulae and H2 and H4 half-resolution ones, while H1 and H2
        // take their stars from FullChannels and H3 and H4 from PackedRgba.
        var composed = new Dictionary<string, float[][]>
        {
            ["H1"] = Compose(_cube, BraraRoPackingVariant.FullChannels, BraraRoPackingVariant.FullChannels, BraraRoPlaneLayout.Rgba),
            ["H2"] = Compose(_cube, BraraRoPackingVariant.HalfResolutionComponents, BraraRoPackingVariant.FullChannels, BraraRoPlaneLayout.Rgba),
            ["H3"] = Compose(_cube, BraraRoPackingVariant.FullChannels, BraraRoPackingVariant.PackedRgba, BraraRoPlaneLayout.Rgba),
            ["H4"] = Compose(_cube, BraraRoPackingVariant.HalfResolutionComponents, BraraRoPackingVariant.PackedRgba, BraraRoPlaneLayout.Rgba)
        };
        var L = N / 2; // the half-resolution planes
        // Bytes of one BC6H plane over six faces at full resolution (rgba) and at half resolution
        // (star).
        var rgba = 6L * SkySpeedPack.FaceBytes(N, SkyGpuFormat.Bc6h);
        var star = 6L * SkySpeedPack.FaceBytes(L, SkyGpuFormat.Bc6h);
        // H1 and H2 add one full-size Rgba16F plane and H3 and H4 one full-size Rgba8 plane; H2
        // and H4 replace full-size BC6H planes with two half-size ones.
        var gpu = new Dictionary<string, long>
        {
            ["H1"] = 3 * rgba + 6L * SkySpeedPack.FaceBytes(N, SkyGpuFormat.Rgba16F),
            ["H2"] = 2 * star + rgba + 6L * SkySpeedPack.FaceBytes(N, SkyGpuFormat.Rgba16F),
            ["H3"] = 4 * rgba + 6L * SkySpeedPack.FaceBytes(N, SkyGpuFormat.Rgba8),
            ["H4"] = 2 * star + 2 * rgba + 6L * SkySpeedPack.FaceBytes(N, SkyGpuFormat.Rgba8)
        };
        foreach (var candidate in new[] { "H1", "H2", "H3", "H4" })
        {
            var err = new StringWriter();
            var outDir = Path.Combine(_root, "hybrid-" + candidate);
            Assert.That(SkyBakeCli.Run(new[] { "speed-hybrid-check", "--recipe", Recipe, "--manifest", Manifest, "--speed", Speed,
                                                "--decoded", src, "--out", outDir, "--frame", "32x18", "--hybrid", candidate },
                new StringWriter(), err), Is.EqualTo(0), candidate + ": " + err);
            using var doc = JsonDocument.Parse(File.ReadAllText(
                Path.Combine(outDir, "hybrid-check-perekrestok-" + candidate + ".json")));
            var v = doc.RootElement.GetProperty("variants")[0];
            // The expected model is the composed reference scored against the cube, not a
            // single-variant round trip.
            var model = BraraRoVerification.Check(_cube.Components, _cube.Colour, composed[candidate]);
            Assert.That(v.GetProperty("restErrorWeighted").GetDouble(),
                Is.EqualTo(Math.Round(model.RestErrorWeighted, 6)), candidate);
            // Entry 3 of the speed errors is compared with the second item of the fourth model
            // speed error, both rounded to six decimals.
            Assert.That(v.GetProperty("speedErrors")[3].GetProperty("error").GetDouble(),
                Is.EqualTo(Math.Round(model.SpeedErrors[3].Item2, 6)), candidate);
            Assert.That(v.GetProperty("gpuBytes").GetInt64(), Is.EqualTo(gpu[candidate]), candidate);
            // The bytes-only run reports the star plane sizes and the same GPU byte count.
            Assert.That(SkyBakeCli.Run(new[] { "speed-hybrid-check", "--recipe", Recipe, "--manifest", Manifest, "--speed", Speed,
                                                "--decoded", src, "--out", outDir, "--hybrid", candidate, "--bytes-only" },
                new StringWriter(), err), Is.EqualTo(0), candidate + ": " + err);
            // The bytes-only run writes its own hybrid-bytes file into the same output directory.
            using var bytes = JsonDocument.Parse(File.ReadAllText(Path.Combine(outDir, "hybrid-bytes-perekrestok-" + candidate + ".json")));
            // Eight raw bytes per star texel for H1 and H2, which use Rgba16F, and four for H3 and
            // H4, which use Rgba8: 6 * 341 * 8 = 16368 or 6 * 341 * 4 = 8184.
            Assert.That(bytes.RootElement.GetProperty("starPlaneRawBytes").GetInt64(),
                Is.EqualTo(6 * 341 * (candidate is "H1" or "H2" ? 8 : 4)), candidate);
            // The compressed size has to be positive and no larger than the raw size.
            Assert.That(bytes.RootElement.GetProperty("starPlaneZlib1Bytes").GetInt64(),
                Is.GreaterThan(0).And.LessThanOrEqualTo(bytes.RootElement.GetProperty("starPlaneRawBytes").GetInt64()), candidate);
            Assert.That(bytes.RootElement.GetProperty("gpuBytes").GetInt64(), Is.EqualTo(gpu[candidate]), candidate);
        }
        // An unknown candidate is an invalid input (exit 1).
        Assert.That(SkyBakeCli.Run(new[] { "speed-hybrid-check", "--recipe", Recipe, "--manifest", Manifest, "--speed", Speed,
                                            "--decoded", src, "--out", Path.Combine(_root, "hybrid-x"), "--hybrid", "H9" },
            new StringWriter(), new StringWriter()), Is.EqualTo(1));
    }

    [Test]
    public void DecodedCheck_RefusesAMissingFaceFile()
    {
        // Removing one of the six faces of a plane makes the case unmeasurable
        // (exit 1) rather than measured from the faces that remain.
        var root = Path.Combine(_root, "decoded-broken");
        // Identity order and transform 0, so the missing file is the only fault in the case.
        var dir = WriteDecoded(root, "FullChannels-rgb4-bc", BraraRoPackingVariant.FullChannels,
            BraraRoPlaneLayout.Rgb4, new[] { 0, 1, 2, 3, 4, 5 }, 0);
        // Removes face 3 of plane 2.
        File.Delete(Path.Combine(dir, "p2-f3.exr"));
        // The parent directory is passed, and one incomplete case is enough to make the whole run
        // exit 1.
        Assert.That(SkyBakeCli.Run(new[] { "speed-decoded-check", "--recipe", Recipe, "--manifest", Manifest, "--speed", Speed,
                                            "--decoded", root, "--out", Path.Combine(_root, "decoded-broken-out"), "--frame", "32x18" },
            new StringWriter(), new StringWriter()), Is.EqualTo(1));
    }
}
