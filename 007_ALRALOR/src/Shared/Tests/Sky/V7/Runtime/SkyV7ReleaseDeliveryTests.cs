/*
 * NUnit tests pin down how SkyV7ReleaseDeliveryPolicy is expected to treat build contents: the
 * packed-inventory checks for web and native builds, the on-disk checks for raw output and
 * StreamingAssets, and IsBakedAsset. Packed checks get a list of paths plus an opener delegate,
 * which is a MemoryStream of JSON, a disk file, or a failing stub. Disk checks run on temporary
 * folders that each test deletes in its finally block. Every rejection must throw
 * InvalidOperationException whose message names the offending path, and the guard must leave the
 * file in place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Reflection;
using NUnit.Framework;
using ALRALOR.Shared.Sky.V7.Runtime;

namespace ALRALOR.Shared.Tests.Sky.V7.Runtime;

public sealed class SkyV7ReleaseDeliveryTests
{
    /// <summary>
    /// Each entry must be rejected by the web and native packed checks and by the raw output check.
    /// Upper-case and relocated variants, such as the "copied/" and "app/" prefixes, expect
    /// rejection regardless of folder or letter case.
    /// </summary>
    private static readonly string[] RemovedPayloads =
    {
        "Assets/_Project/Sky/Generated/tianya/speed-tianya-FullChannels-hybrid-p0.exr",
        "Assets/_Project/Sky/Generated/perekrestok/sky-perekrestok.cube.exr",
        "Assets/StreamingAssets/SkyV5/BuildInput/crossroads-reference-v1/webgl-baseline-ldr/smooth-background-webgl-baseline-ldr.png",
        "Assets/StreamingAssets/SkyV5/BuildInput/crossroads-reference-v1/webgl-baseline-ldr/smooth-background-manifest.json",
        "copied/SMOOTH-BACKGROUND-WEBGL-BASELINE-LDR.PNG",
        "copied/smooth-background-manifest.json",
        "copied/smooth-background-webgl-high-ldr-manifest.json",
        "copied/smooth-background-bake-master-hdr-contact-sheet.png",
        "copied/smooth-background-standalone-hdr.exr",
        "copied/speed-tianya-FullChannels-hybrid-p0.exr.br",
        "copied/SectorSkyDeliveryTable_Speed.asset",
        "copied/SectorSkyManifest.asset",
        "app/STREAMINGASSETS/skyv5/BuildInput/ThirdPartyNotices/ALRALOR.txt",
        "app/StreamingAssets/SkyV5.meta",
    };
    /// <summary>
    /// Look-alikes of removed payloads (similar names, SkyV50, objects JSON, server and radio
    /// files). Each must pass the packed and raw checks, so the guards must not over-match on name
    /// fragments.
    /// </summary>
    private static readonly string[] IndependentPayloads =
    {
        "Assets/StreamingAssets/SkyV7/recipes/perekrestok.json",
        "Assets/StreamingAssets/UI/smooth-background.png",
        "Assets/StreamingAssets/UI/smooth-background-manifest-copy.json",
        "Assets/StreamingAssets/SkyV50/settings.json",
        "Assets/StreamingAssets/Planets/planet.png",
        "Assets/StreamingAssets/Celestial/sky-perekrestok.objects.json",
        "Assets/StreamingAssets/U2Server/osx-arm64/ALRALOR.Server.runtimeconfig.json",
        "Assets/StreamingAssets/Radio/stations.json",
    };
    /// <summary>
    /// A bake manifest at the top level; RelocatedJson reuses it under several names and with .gz
    /// and .br suffixes.
    /// </summary>
    private const string BakeManifestJson = "{\"format\":\"u2.sky.bake-manifest.v2\",\"sectorKey\":\"perekrestok\"}";
    private const string SpeedJson = "{\"format\":\"u2.sky.sector-speed.v1\",\"variant\":\"FullChannels\",\"profile\":\"H1\"}";
    /// <summary>
    /// Built by concatenating two literals; the smooth-background manifest is identified by its
    /// content, not by a "format" key.
    /// </summary>
    private const string SmoothManifestJson = "{\"manifestVersion\":1,\"variant\":{\"artifactFile\":\"smooth-background-webgl-baseline-ldr.png\"," +
        "\"containerFormat\":\"PNG_RGBA8_CUBEMAP_CROSS\"}}";
    /// <summary>
    /// Carries the bake-manifest format only inside "nested", with a recipe format at the top
    /// level; AllowedJson expects this to pass.
    /// </summary>
    private const string OrdinaryManifestJson = "{\"format\":\"u2.sky.recipe.v7\",\"nested\":{\"format\":\"u2.sky.bake-manifest.v2\"}," +
        "\"variant\":{\"artifactFile\":\"planet.png\",\"containerFormat\":\"PNG_RGBA8_CUBEMAP_CROSS\"}}";
    private static readonly object[][] RelocatedJson =
    {
        new object[] { "manifest.json", BakeManifestJson },
        new object[] { "renamed.json", "{\"sectorKey\":\"severny\", \"format\" : \"u2.sky.bake-manifest.v1\"}" },
        new object[] { "speed-data.json", SpeedJson },
        new object[] { "smooth.json", SmoothManifestJson },
        new object[] { "manifest.json.gz", BakeManifestJson },
        new object[] { "manifest.json.br", BakeManifestJson },
        new object[] { "encoded.json", "{\"fo\\u0072mat\": \"u2.sky.bake-manifest.v\\u0032\"}" },
    };
    /// <summary>
    /// Pairs that must pass. These include the nested-only format, a different format family, and
    /// version "v20", which shares its prefix with a rejected version. The same content is also
    /// tried gzip- and Brotli-compressed.
    /// </summary>
    private static readonly object[][] AllowedJson =
    {
        new object[] { "manifest.json", OrdinaryManifestJson },
        new object[] { "objects.json", "{\"format\":\"u2.sky.sector-objects.v2\"}" },
        new object[] { "manifest.json", "{\"format\":\"u2.sky.bake-manifest.v20\",\"variant\":7}" },
        new object[] { "manifest.json.gz", OrdinaryManifestJson },
        new object[] { "manifest.json.br", OrdinaryManifestJson },
    };

    /// <summary>
    /// Runs each relocated JSON through both disk validators. The whole-output check must find it
    /// anywhere under root, and the StreamingAssets check must find it under its own folder.
    /// </summary>
    [TestCaseSource(nameof(RelocatedJson))]
    public void Ac6RawGuardsRejectRelocatedJsonByFormat(string name, string json)
    {
        // A GUID makes the temp root unique so concurrent runs do not share files.
        var root = Path.Combine(Path.GetTempPath(), "sky-json-guard-" + Guid.NewGuid());
        var streaming = Path.Combine(root, "StreamingAssets");
        // The file sits in StreamingAssets/Legacy, so it is reachable from both the root and the
        // streaming folder.
        var path = Path.Combine(streaming, "Legacy", name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        try
        {
            WriteJson(path, json);
            Assert.That(
                Assert.Throws<InvalidOperationException>(() =>
                    SkyV7ReleaseDeliveryPolicy.ValidateOutputDirectory(root))!.Message,
                Does.Contain(path));
            Assert.That(
                Assert.Throws<InvalidOperationException>(() =>
                    SkyV7ReleaseDeliveryPolicy.ValidateStreamingAssetsDirectory(streaming))!.Message,
                Does.Contain(path));
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }

    /// <summary>
    /// Both disk validators must return without throwing for allowed JSON placed directly in root.
    /// </summary>
    [TestCaseSource(nameof(AllowedJson))]
    public void Ac6RawGuardsAllowIndependentJson(string name, string json)
    {
        var root = Path.Combine(Path.GetTempPath(), "sky-json-guard-" + Guid.NewGuid());
        Directory.CreateDirectory(root);
        try
        {
            WriteJson(Path.Combine(root, name), json);
            SkyV7ReleaseDeliveryPolicy.ValidateOutputDirectory(root);
            SkyV7ReleaseDeliveryPolicy.ValidateStreamingAssetsDirectory(root);
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }

    /// <summary>
    /// Same rejection cases for the packed checks. The inventory is the required set plus the JSON
    /// entry plus NativePrograms, so the JSON is the only fault in either build type.
    /// </summary>
    [TestCaseSource(nameof(RelocatedJson))]
    public void Ac6PackedGuardsRejectRelocatedJsonByFormat(string name, string json)
    {
        var path = "Assets/StreamingAssets/Legacy/" + name;
        var inventory = new List<string>(Required) { path, };
        inventory.AddRange(NativePrograms);
        Assert.That(
            Assert.Throws<InvalidOperationException>(() =>
                SkyV7ReleaseDeliveryPolicy.ValidatePackedAssets(inventory, Open))!.Message,
            Does.Contain(path));
        Assert.That(
            Assert.Throws<InvalidOperationException>(() =>
                SkyV7ReleaseDeliveryPolicy.ValidateNativePackedAssets(inventory, Open))!.Message,
            Does.Contain(path));
        // Ends the test body before the local function declared below.
        return;

        // Goes through OpenJson, which fails the test if the validator opens any entry other than
        // the JSON path.
        Stream Open(string source)
            => OpenJson(source, path, json);
    }

    [TestCaseSource(nameof(AllowedJson))]
    public void Ac6PackedGuardsAllowIndependentJson(string name, string json)
    {
        // Placed under a package path outside StreamingAssets.
        var path = "Packages/com.u2.fixture/" + name;
        var inventory = new List<string>(Required) { path, };
        inventory.AddRange(NativePrograms);
        SkyV7ReleaseDeliveryPolicy.ValidatePackedAssets(inventory, Open);
        SkyV7ReleaseDeliveryPolicy.ValidateNativePackedAssets(inventory, Open);
        return;

        Stream Open(string source)
            => OpenJson(source, path, json);
    }

    /// <summary>
    /// Asserts the requested path, writes the JSON compressed according to its suffix, and rewinds
    /// to position 0 so the reader starts at the first byte.
    /// </summary>
    private static Stream OpenJson(string source, string expectedPath, string json)
    {
        Assert.That(source, Is.EqualTo(expectedPath));
        var stream = new MemoryStream();
        WriteJson(stream, source, json);
        stream.Position = 0;
        return stream;
    }

    private static void WriteJson(string path, string json)
    {
        using var file = File.Create(path);
        WriteJson(file, path, json);
    }

    /// <summary>
    /// Chooses gzip for ".gz" and Brotli for ".br" by case-sensitive suffix; any other name is
    /// written as plain UTF-8. leaveOpen is true, so disposing the compressor flushes its final
    /// block while the underlying stream stays usable for OpenJson to rewind.
    /// </summary>
    private static void WriteJson(Stream file, string path, string json)
    {
        var compression = path.EndsWith(".gz", StringComparison.Ordinal) ? (Stream?)new System.IO.Compression.GZipStream(file, System.IO.Compression.CompressionMode.Compress, true)
            : path.EndsWith(".br", StringComparison.Ordinal) ? new System.IO.Compression.BrotliStream(file, System.IO.Compression.CompressionMode.Compress, true)
            : null;
        // A using on a null value is allowed, so the uncompressed path writes straight to the
        // file. The compressor is disposed here, before anything reads the data.
        using (compression) (compression ?? file).Write(Encoding.UTF8.GetBytes(json));
    }

    /// <summary>
    /// Opener for inventories that contain no JSON. Any read attempt fails the test with the
    /// requested path.
    /// </summary>
    private static Stream NoJsonExpected(string path)
        => throw new AssertionException("Неожиданное чтение JSON: " + path);

    [TestCaseSource(nameof(RemovedPayloads))]
    public void Ac6PackedReportsRejectEachLegacyPayload(string path)
    {
        // The web list is the required set plus the payload; the native copy also adds
        // NativePrograms so that only the payload can cause the failure.
        var web = new List<string>(Required) { path };
        var native = new List<string>(web);
        native.AddRange(NativePrograms);

        Assert.That(
            Assert.Throws<InvalidOperationException>(() =>
                SkyV7ReleaseDeliveryPolicy.ValidatePackedAssets(web, NoJsonExpected))!.Message,
            Does.Contain(path));
        Assert.That(
            Assert.Throws<InvalidOperationException>(() =>
                SkyV7ReleaseDeliveryPolicy.ValidateNativePackedAssets(native, NoJsonExpected))!.Message,
            Does.Contain(path));
    }

    /// <summary>
    /// Writes the legacy file at its relative path under a temp root. The check must name the full
    /// path and leave the file on disk.
    /// </summary>
    [TestCaseSource(nameof(RemovedPayloads))]
    public void Ac6RawOutputRejectsEachLegacyPayload(string path)
    {
        var root = Path.Combine(Path.GetTempPath(), "sky-raw-guard-" + Guid.NewGuid());
        var leaked = Path.Combine(root, path);
        Directory.CreateDirectory(Path.GetDirectoryName(leaked)!);
        try
        {
            File.WriteAllText(leaked, "legacy");
            Assert.That(
                Assert.Throws<InvalidOperationException>(() =>
                    SkyV7ReleaseDeliveryPolicy.ValidateOutputDirectory(root))!.Message,
                Does.Contain(leaked));
            Assert.That(File.Exists(leaked), Is.True,
                "Guard должен оставить файл для диагностики.");
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }

    [Test]
    public void Ac6IndependentPayloadsPassBothGuards()
    {
        // Required paths are not written to disk, so the disk opener would throw if the validators
        // opened them. Only the independent files exist under root.
        var inventory = new List<string>(Required);
        inventory.AddRange(IndependentPayloads);
        var root = Path.Combine(Path.GetTempPath(), "sky-raw-guard-" + Guid.NewGuid());
        Directory.CreateDirectory(root);
        try
        {
            foreach (var file in IndependentPayloads)
            {
                var path = Path.Combine(root, file);
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllText(path, "independent");
            }

            // Maps each inventory path onto the temp root; the native check runs only after
            // NativePrograms are added.
            SkyV7ReleaseDeliveryPolicy.ValidatePackedAssets(inventory, path => File.OpenRead(Path.Combine(root, path)));
            inventory.AddRange(NativePrograms);
            SkyV7ReleaseDeliveryPolicy.ValidateNativePackedAssets(inventory, path => File.OpenRead(Path.Combine(root, path)));
            SkyV7ReleaseDeliveryPolicy.ValidateOutputDirectory(root);
            // The file count must still equal the number of independent payloads, so the
            // validators neither created nor removed files.
            Assert.That(Directory.GetFiles(root, "*", SearchOption.AllDirectories).Length,
                Is.EqualTo(IndependentPayloads.Length));
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }

    [Test]
    public void Ac6StreamingInputRejectsSkyV5BeforePackaging()
    {
        var root = Path.Combine(Path.GetTempPath(), "sky-input-guard-" + Guid.NewGuid());
        var leaked = Path.Combine(root, "SkyV5/BuildInput/ThirdPartyNotices/ALRALOR.txt");
        Directory.CreateDirectory(Path.GetDirectoryName(leaked)!);
        try
        {
            // An empty folder must pass first; only then is the SkyV5 file written and the same
            // call expected to fail.
            SkyV7ReleaseDeliveryPolicy.ValidateStreamingAssetsDirectory(root);
            File.WriteAllText(leaked, "legacy notice");
            Assert.That(
                Assert.Throws<InvalidOperationException>(() =>
                    SkyV7ReleaseDeliveryPolicy.ValidateStreamingAssetsDirectory(root))!.Message,
                Does.Contain(leaked));
            Assert.That(File.Exists(leaked), Is.True);
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }

    /// <summary>
    /// Cases that IsBakedAsset must flag, including renamed cube maps, speed data, BC6H data,
    /// skybox materials, bundle manifests, a backslash path in upper case, and .br and .gz
    /// wrappers.
    /// </summary>
    [TestCase("StreamingAssets/legacy/sky-perekrestok.cube.exr")]
    [TestCase("backup/renamed.cube.exr")]
    [TestCase("backup/sky-severny.speed.json")]
    [TestCase("raw/speed-tianya-FullChannels-hybrid-p0.exr")]
    [TestCase("raw/speed12.exr")]
    [TestCase("raw/H1_p0.bytes")]
    [TestCase("raw/gas.bc6h")]
    [TestCase("backup/stars.cubemap")]
    [TestCase("backup/Sky_Severny_Skybox.mat")]
    [TestCase("backup/Sky/Generated/unknown.bin")]
    [TestCase("backup/old.skybundle.manifest")]
    [TestCase("backup/sky-severny.stars.exr")]
    [TestCase("backup/stars-rgbaHalf.exr")]
    [TestCase("backup/plane.bc6h.bytes")]
    [TestCase("backup/speed-h1.asset")]
    [TestCase(@"Contents\Resources\Legacy\SKY-PEREKRESTOK.CUBE.EXR")]
    [TestCase("legacy/old.skybundle.br")]
    [TestCase("legacy/sky-severny.cube.exr.gz")]
    public void R5RelocatedBakedFilesAreForbidden(string path)
        => Assert.That(ALRALOR.Shared.Sky.V7.Runtime.SkyV7ReleaseDeliveryPolicy.IsBakedAsset(path), Is.True, path);

    /// <summary>
    /// Cases that must not be flagged even though they share words like "speed" or "perekrestok",
    /// or the .exr extension.
    /// </summary>
    [TestCase("StreamingAssets/Radio/speed-mix.ogg")]
    [TestCase("U2Server/osx-arm64/ALRALOR.Server")]
    [TestCase("configs/sky-perekrestok.objects.json")]
    [TestCase("art/portrait.exr")]
    public void R5IndependentObjectsServerAndRadioRemainAllowed(string path)
        => Assert.That(ALRALOR.Shared.Sky.V7.Runtime.SkyV7ReleaseDeliveryPolicy.IsBakedAsset(path), Is.False, path);

    /// <summary>
    /// Looks up ValidateOutputDirectory by reflection and fails with a message if it is absent. It
    /// rethrows the inner exception so Assert.Throws sees the InvalidOperationException rather than
    /// TargetInvocationException.
    /// </summary>
    private static void ValidateOutput(string output)
    {
        var method = typeof(ALRALOR.Shared.Sky.V7.Runtime.SkyV7ReleaseDeliveryPolicy)
            .GetMethod("ValidateOutputDirectory");
        Assert.That(method, Is.Not.Null, "R5: raw output обязан проходить общий guard всего пакета");
        try { method!.Invoke(null, new object[] { output }); }
        catch (TargetInvocationException error) { throw error.InnerException!; }
    }

    /// <summary>
    /// Output layouts for a web build, a Windows data folder and a macOS app bundle.
    /// </summary>
    [TestCase("WebGL")]
    [TestCase("Windows/U2_Data")]
    [TestCase("ALRALOR.app/Contents/Resources/Data")]
    public void R5DirtyRawOutputRejectsRelocatedMapAndPreservesUnrelatedFiles(string layout)
    {
        var root = Path.Combine(Path.GetTempPath(), "sky-raw-guard-" + Guid.NewGuid());
        var output = Path.Combine(root, layout);
        var radio = Path.Combine(output, "StreamingAssets/Radio/keep.bin");
        var leaked = Path.Combine(output, "StreamingAssets/legacy/sky-perekrestok.cube.exr");
        Directory.CreateDirectory(Path.GetDirectoryName(radio)!);
        Directory.CreateDirectory(Path.GetDirectoryName(leaked)!);
        File.WriteAllText(radio, "radio");
        File.WriteAllText(leaked, "baked");
        try
        {
            // The first run must reject the relocated cube map. After it is deleted, a second run
            // must pass and the radio file must keep its content.
            Assert.That(
                Assert.Throws<InvalidOperationException>(() => ValidateOutput(output))!.Message,
                Does.Contain("sky-perekrestok.cube.exr"));
            File.Delete(leaked);
            ValidateOutput(output);
            Assert.That(File.ReadAllText(radio), Is.EqualTo("radio"));
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }

    private static void ValidateNative(IEnumerable<string> paths)
        => SkyV7ReleaseDeliveryPolicy.ValidateNativePackedAssets(paths, NoJsonExpected);

    /// <summary>
    /// Required plus NativePrograms passes the native check. Dropping the WebGL view shader still
    /// passes. Dropping any single native program fails and names it, and adding a baked cube map
    /// fails.
    /// </summary>
    [Test]
    public void NativeR34InventoryRequiresRenderersAndRejectsBakedPayload()
    {
        var inventory = new List<string>(Required);
        inventory.AddRange(NativePrograms);
        ValidateNative(inventory);

        inventory.Remove("Assets/_Project/Resources/SkyV7WebGlView.shader");
        ValidateNative(inventory);
        foreach (var required in NativePrograms)
        {
            // Each iteration removes one program from a fresh copy, so only that entry is missing.
            var missing = new List<string>(inventory);
            missing.Remove(required);
            Assert.That(
                Assert.Throws<InvalidOperationException>(() => ValidateNative(missing))!.Message,
                Does.Contain(required));
        }

        inventory.Add("Assets/_Project/Sky/Generated/perekrestok/sky-perekrestok.cube.exr");
        Assert.That(Assert.Throws<InvalidOperationException>(() => ValidateNative(inventory))!.Message,
            Does.Contain("sky-perekrestok.cube.exr"));
    }

    private static void Validate(IEnumerable<string> paths)
        => SkyV7ReleaseDeliveryPolicy.ValidatePackedAssets(paths, NoJsonExpected);

    /// <summary>
    /// An empty inventory must throw for both build types rather than pass vacuously.
    /// </summary>
    [Test]
    public void R5_EmptyReportFailsClosed()
    {
        Assert.That(
            Assert.Throws<InvalidOperationException>(() =>
                SkyV7ReleaseDeliveryPolicy.ValidatePackedAssets(Array.Empty<string>(), NoJsonExpected))!.Message,
            Does.Contain("packed inventory"));
        Assert.That(
            Assert.Throws<InvalidOperationException>(() =>
                SkyV7ReleaseDeliveryPolicy.ValidateNativePackedAssets(Array.Empty<string>(), NoJsonExpected))!.Message,
            Does.Contain("packed inventory"));
    }

    [TestCase("Assets/_Project/Sky/Generated/perekrestok/sky-perekrestok.cube.exr")]
    [TestCase("Assets/_Project/Sky/Generated/tianya/speed-h1.asset")]
    [TestCase("Assets/_Project/Materials/Skybox/Sky_Bridgeport_Skybox.mat")]
    [TestCase("Assets/_Project/Sky/Generated/severny/stars.cubemap")]
    [TestCase("Assets/StreamingAssets/Skies/old.skybundle")]
    [TestCase("Assets/_Project/Configs/Sky/SectorSkyDeliveryTable.asset")]
    public void R5_BakedRestSpeedStarsAndBundleAreRejected(string leaked)
    {
        var paths = new List<string>(Required) { leaked };

        Assert.That(
            Assert.Throws<InvalidOperationException>(() => Validate(paths))!.Message,
            Does.Contain(leaked));
    }

    /// <summary>
    /// The indices 0 to 3 cover every entry of Required. Index 3 removes the WebGL view shader,
    /// which the web check requires even though the native check does not.
    /// </summary>
    [TestCase(0)]
    [TestCase(1)]
    [TestCase(2)]
    [TestCase(3)]
    public void R6R8_MissingCatalogOrRendererFailsClosed(int missing)
    {
        var paths = new List<string>(Required);
        paths.RemoveAt(missing);

        Assert.That(
            Assert.Throws<InvalidOperationException>(() => Validate(paths))!.Message,
            Does.Contain(Required[missing]));
    }

    /// <summary>
    /// Required by itself is the minimal inventory the web check accepts.
    /// </summary>
    [Test]
    public void R5R6R8_IndependentCatalogAndRenderersPass()
        => Validate(Required);

    /// <summary>
    /// The order matters because R6R8_MissingCatalogOrRendererFailsClosed removes entries by index.
    /// </summary>
    public static readonly string[] Required =
    {
        "Assets/_Project/Resources/SectorObjectsCatalog.asset",
        "Assets/_Project/Resources/SkyV7MinimalSky.shader",
        "Assets/_Project/Resources/SkyV7ScreenStars.shader",
        "Assets/_Project/Resources/SkyV7WebGlView.shader",
    };

    /// <summary>
    /// Entries the native check requires on top of Required; the web check is never given them,
    /// except in the relocated-JSON and independent-payload tests.
    /// </summary>
    private static readonly string[] NativePrograms =
    {
        "Assets/_Project/Shaders/Sky/V7/SkyV8NativePreview.shader",
        "Assets/_Project/Shaders/Sky/V7/SkyV7Bake.shader",
        "Assets/_Project/Shaders/Sky/V7/SkyV7N1Stars.shader",
        "Assets/_Project/Resources/SkyV7NativePrograms.shadervariants",
    };
}
