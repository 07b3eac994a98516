/*
 * Tests for the sky bake tool. A one-time setup bakes one sector recipe twice into separate temp
 * directories at face size 16, and most tests read those two shared results instead of baking
 * again. The baked cube and spectral EXRs are checked sample by sample against the generator,
 * tonemap and display functions called directly. Manifest and Unity meta text are checked for the
 * expected hashes and settings, and determinism is checked by comparing the two bakes byte for
 * byte. Other tests cover the EXR writer and reader, the cross layout's seams, refusal of a recipe
 * for another generator version, and the command-line entry point.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using NUnit.Framework;
using ALRALOR.Shared.Sky.V5.Contracts;
using ALRALOR.Shared.Sky.V5.Generation;
using ALRALOR.Tools.SkyBake;

namespace ALRALOR.Shared.Tests.Sky.V5.Bake
{
    [TestFixture]
    public sealed class SkyBakeToolTests
    {
        /// <summary>
        /// Random temp root set in BakeTwice; the tests that write files of their own put them
        /// under it, so one recursive delete in teardown removes everything.
        /// </summary>
        private string _root = "";

        // Deliberately small: the shipped resolution is one command line away, not a test.
        private const int N = 16;
        /// <summary>
        /// Recipes are read from the config folder copied beside the test assembly; the
        /// stale-version test copies every JSON from here before editing one.
        /// </summary>
        private static readonly string RecipeDir = Path.Combine(AppContext.BaseDirectory, "configs", "sky", "nachalo");

        /// <summary>
        /// The recipe and both bake results are assigned in the one-time setup, which is why they
        /// start as null-forgiven placeholders.
        /// </summary>
        private SkySectorRecipeFile _recipe = null!;
        private SkyBakeResult _a = null!;
        private SkyBakeResult _b = null!;

        [OneTimeSetUp]
        public void BakeTwice()
        {
            // Both bakes get identical options apart from the subdirectory name d, so the byte
            // comparison tests the pipeline and not differing settings; the 64x36 frames and
            // 8-pixel unfold cells keep the previews cheap.
            SkyBakeOptions Opt(string d) => new SkyBakeOptions
            {
                FaceSize = N,
                OutputDirectory = Path.Combine(_root, d, "bake"),
                PreviewDirectory = Path.Combine(_root, d, "preview"),
                FrameWidth = 64,
                FrameHeight = 36,
                UnfoldCellSize = 8
            };

            // One pair of bakes for every test in the file: rebaking per test would multiply this suite's cost for nothing.
            _root = Path.Combine(Path.GetTempPath(), "u2-skybake-" + Guid.NewGuid().ToString("N"));
            // perekrestok is also the sector name the meta test passes to GuidFor.
            _recipe = SkyRecipeJson.Load(Path.Combine(RecipeDir, "perekrestok.json"));
            _a = SkyBakePipeline.Bake(_recipe, Opt("a"), null);
            _b = SkyBakePipeline.Bake(_recipe, Opt("b"), null);
        }

        [OneTimeTearDown]
        public void Remove()
        {
            // The guard covers a setup that failed before anything was written under the root.
            if (Directory.Exists(_root))
                Directory.Delete(_root, true);
        }

        [Test]
        public void Bake_TwiceAtSmallSize_GivesEqualBytes()
        {
            // Files and previews are joined in the order the pipeline returns them, so the name
            // comparison below also requires the same order in both bakes.
            var a = _a.Files.Concat(_a.Previews).ToList();
            var b = _b.Files.Concat(_b.Previews).ToList();
            Assert.That(a.Select(Path.GetFileName), Is.EqualTo(b.Select(Path.GetFileName)));
            // 13 is four baked files plus nine previews, as the message lists them.
            Assert.That(a.Count, Is.EqualTo(13), "cube, meta, speed, manifest; unfold, nebula, opposite, 5 player views, panorama");
            for (var i = 0; i < a.Count; i++)
                Assert.That(File.ReadAllBytes(a[i]), Is.EqualTo(File.ReadAllBytes(b[i])), Path.GetFileName(a[i]));
        }

        [Test]
        public void CubeExr_IsTheOfficialBakeCubeThroughTheDisplayPath()
        {
            // Single throws unless exactly one output has this suffix.
            var img = ExrFile.Read(_a.Files.Single(f => f.EndsWith(".cube.exr", StringComparison.Ordinal)));

            // A 4N by 3N cross, 64 by 48 at N = 16, stored as half floats.
            Assert.That((img.Width, img.Height, img.PixelType), Is.EqualTo((4 * N, 3 * N, ExrPixelType.Half)));
            // Channel names come back in stored alphabetical order, not RGB order.
            Assert.That(img.Channels, Is.EqualTo(new[] { "B", "G", "R" }));

            // Each face goes through the display tonemap and the texture conversion the skybox shader undoes. An
            // independent formula would pass here too: it is the pipeline, which is what must not drift.
            var cube = NebulaRecipeBinding.BakeCube(_recipe.Recipe, N, -1);
            var saturation = SkyTonemap.DisplaySaturation(NebulaPaletteCatalog.Amber);
            foreach (var (face, cx, cy) in SkyCubeLayout.CrossCells)
            {
                // ToSrgb returns interleaved RGB per pixel, which is why the sample index below is
                // (y * N + x) * 3 + c.
                var sRGB = SkyTonemap.ToSrgb(cube.Faces[face], saturation, 0.045, 5.0);
                for (var y = 0; y < N; y++)
                for (var x = 0; x < N; x++)
                for (var c = 0; c < 3; c++)
                {
                    // Passing the expected value through Stored rounds it to half precision
                    // exactly as the file does, so exact equality is a fair test.
                    var want = ExrFile.Stored(SkyDisplay.TextureValueForDisplay(sRGB[(y * N + x) * 3 + c]), ExrPixelType.Half);
                    // Planes are fetched by name because file order is B, G, R; the pixel sits at
                    // the face's cell offset, e.g. cell (1, 0) pixel (2, 3) with N = 16 reads
                    // index 3 * 64 + 16 + 2 = 210.
                    var got = img.Plane("RGB"[c].ToString())[(cy * N + y) * img.Width + cx * N + x];
                    Assert.That(got, Is.EqualTo(want), $"face {face} ({x},{y}) channel {c}");
                }
            }

            // The very first sample of the cross is expected to be exactly zero.
            Assert.That(img.Plane("R")[0], Is.EqualTo(0f));
        }

        [Test]
        public void SpeedExr_HoldsTheTwelveComponentsLosslessly()
        {
            var img = ExrFile.Read(_a.Files.Single(f => f.EndsWith(".speed12.exr", StringComparison.Ordinal)));

            // The six faces are stacked vertically, N wide and 6N tall, in 32-bit float so no
            // component is rounded.
            Assert.That((img.Width, img.Height, img.PixelType), Is.EqualTo((N, 6 * N, ExrPixelType.Float)));
            Assert.That(img.Channels, Is.EqualTo(SkyBakePipeline.SpeedChannelNames));

            var input = NebulaRecipeBinding.ToGeneratorInput(_recipe.Recipe);
            var region = NebulaRecipeDerivation.DeriveRegion(input.Region);
            // The spectral bake is repeated here from the same derived region and sector, so the
            // comparison is against the generator's own numbers.
            var speed = SpectralSkyBaker.Bake(region, NebulaRecipeBinding.DeriveSector(input, region), input.Galaxies, N, -1);
            for (var face = 0; face < 6; face++)
            for (var p = 0; p < N * N; p++)
            for (var comp = 0; comp < SpectralChannels.Count; comp++)
                Assert.That(img.Planes[comp][face * N * N + p], Is.EqualTo(speed.Components[face][p * SpectralChannels.Count + comp]));
        }

        [Test]
        public void Manifest_CarriesBakeKeyRecipeHashesAndFileHashes()
        {
            var text = File.ReadAllText(_a.ManifestPath);

            // The key is rebuilt from the same inputs the pipeline uses, including the environment
            // fingerprint and generator version, so its input hash must match the one written to
            // the manifest.
            var key = NebulaRecipeBinding.BakeKeyFor(_recipe.Recipe, N, SkyOutputProfile.BakeMasterHdr,
                SkyBakePipeline.EnvironmentFingerprint(), NebulaCubeBaker.GeneratorVersion);
            Assert.That(text, Does.Contain(key.InputHash.Value));
            Assert.That(text, Does.Contain(NebulaCubeBaker.GeneratorVersion));
            Assert.That(text, Does.Contain(_recipe.SectorFileSha256));
            // Matched as literal JSON text, including the space after the colon.
            Assert.That(text, Does.Contain("\"deliveredToClients\": false"));

            // Each EXR's SHA-256 over its bytes as written must appear, tying the manifest to
            // these exact files.
            foreach (var f in _a.Files.Where(f => f.EndsWith(".exr", StringComparison.Ordinal)))
                Assert.That(text, Does.Contain(SkyRecipeJson.Sha256(File.ReadAllBytes(f))), Path.GetFileName(f));
        }

        [Test]
        public void UnityMeta_CubeFromCrossWithMipsAndAStableGuidPerSector()
        {
            // Plain text search over the meta file; each Contain checks one import setting.
            var meta = File.ReadAllText(_a.Files.Single(f => f.EndsWith(".meta", StringComparison.Ordinal)));
            Assert.That(meta, Does.Contain("generateCubemap: 6").And.Contain("textureShape: 2").And.Contain("enableMipMap: 1")
                .And.Contain("maxTextureSize: 2048").And.Contain("textureCompression: 2"));
            // The GUID is derived from the region and sector names, so rebaking a sector keeps its
            // GUID and two sectors get different ones.
            Assert.That(meta, Does.Contain("guid: " + SkyUnityImport.GuidFor("nachalo", "perekrestok")));
            Assert.That(SkyUnityImport.GuidFor("nachalo", "perekrestok"), Is.Not.EqualTo(SkyUnityImport.GuidFor("nachalo", "severny")));
            // The meta text must use LF line endings only.
            Assert.That(meta, Does.Not.Contain("\r"));
        }

        // Two boundaries of the cross: both are aggregation contracts the face tests can pass while the assembled asset is
        // wrong. Things meet at boundaries.

        [Test]
        public void CrossLayout_AdjacentCellsShareEdgeDirections()
        {
            // A seam check independent of the bake size N.
            const int n = 8;

            // Coordinates are in pixel units with half offsets landing on pixel centres along the
            // seam; column n is a's right border and column 0 is b's left border.
            void Same(int fa, double row, double colA, int fb, double rowB, double colB)
            {
                NebulaCubeBaker.FaceDirectionAt(fa, n, row, colA, out var ax, out var ay, out var az);
                NebulaCubeBaker.FaceDirectionAt(fb, n, rowB, colB, out var bx, out var by, out var bz);
                Assert.That(new[] { ax, ay, az }, Is.EqualTo(new[] { bx, by, bz }).Within(1e-6f), $"faces {fa}|{fb}");
            }

            // Same check for a vertical neighbour, with column first and row n of a against row 0
            // of b.
            void SameV(int fa, double col, double rowA, int fb, double colB, double rowB)
            {
                NebulaCubeBaker.FaceDirectionAt(fa, n, rowA, col, out var ax, out var ay, out var az);
                NebulaCubeBaker.FaceDirectionAt(fb, n, rowB, colB, out var bx, out var by, out var bz);
                Assert.That(new[] { ax, ay, az }, Is.EqualTo(new[] { bx, by, bz }).Within(1e-6f), $"faces {fa}/{fb}");
            }

            var cells = SkyCubeLayout.CrossCells;
            var checkedEdges = 0;
            // Every ordered pair of cells is tried, and only pairs adjacent in the cross do any
            // work.
            foreach (var (a, ax, ay) in cells)
            foreach (var (b, bx, by) in cells)
            {
                if (bx == ax + 1 && by == ay) // a is left of b: shared edge co-located where a's last column reaches b's first
                {
                    for (var y = 0; y < n; y++)
                    {
                        Same(a, y + 0.5, n, b, y + 0.5, 0);
                        checkedEdges++;
                    }
                }

                if (bx == ax && by == ay + 1) // a is above b: top edge of b meets the bottom edge of a
                {
                    for (var x = 0; x < n; x++)
                    {
                        SameV(a, x + 0.5, n, b, x + 0.5, 0);
                        checkedEdges++;
                    }
                }
            }

            // With n = 8 this expects 40 point checks; a layout with a seam too many or too few
            // changes the count.
            Assert.That(checkedEdges, Is.EqualTo(5 * n), "three horizontal and two vertical seams");
        }

        [Test]
        public void SkyDisplay_TextureValueReproducesTheAcceptedImageOnScreen()
        {
            // The fixed in-game skybox scale, and every sRGB byte coming back on screen after half storage and the shader.
            Assert.That(SkyDisplay.SkyboxMultiplier, Is.EqualTo(2.7745).Within(1e-4));

            // All 256 byte values are tried, so no rounding band anywhere in the range can slip
            // by.
            for (var v = 0; v < 256; v++)
            {
                var authored = v / 255f;                                       // the stored image byte
                // This is the value a half-precision file would actually hold.
                var stored = ExrFile.Stored(SkyDisplay.TextureValueForDisplay(authored), ExrPixelType.Half);
                Assert.That(SkyDisplay.ScreenByte(stored), Is.EqualTo((byte)v), $"sRGB byte {v} survives half and the shader");
            }
        }

        [Test]
        public void Exr_RoundTripsHalfAndFloat_IncludingAPartialBlockAndIncompressibleData()
        {
            var dir = Path.Combine(_root, "exr");
            Directory.CreateDirectory(dir);
            var rng = new Random(7);
            // Two planes of 13 * 37 = 481 values in [-500, 500), from a fixed seed so a failure
            // repeats.
            var data = Enumerable.Range(0, 2).Select(_ => Enumerable.Range(0, 13 * 37).Select(_ => (float)(rng.NextDouble() * 1000 - 500)).ToArray()).ToArray();

            foreach (var type in new[] { ExrPixelType.Half, ExrPixelType.Float })
            {
                // 37 rows end on a short block (37 % 16 != 0): the header's line offsets and the padding rule both get exercised
                var path = Path.Combine(dir, type + ".exr");
                // The callback gets a row index and one row buffer per channel, and fills each
                // with the 13 samples starting at y * 13.
                ExrFile.Write(path, 13, 37, new[] { "a", "b" }, type, (y, rows) =>
                {
                    for (var k = 0; k < 2; k++)
                        Array.Copy(data[k], y * 13, rows[k], 0, 13);
                });
                var img = ExrFile.Read(path);
                Assert.That((img.Width, img.Height, img.PixelType), Is.EqualTo((13, 37, type)));
                for (var k = 0; k < 2; k++)
                    Assert.That(img.Planes[k], Is.EqualTo(data[k].Select(v => ExrFile.Stored(v, type)).ToArray()), $"{type} {k}");
            }
        }

        [Test]
        public void Exr_RejectsUnsortedChannelsAndNaN()
        {
            // Channels are stored alphabetically, and the reader returns planes in FILE order: accepting an unsorted writer
            // input would hand one consumer another channel's samples with no error. One alphabetical table, one check.
            var path = Path.Combine(_root, "bad.exr");
            // Makes the test independent of whether setup created the root.
            Directory.CreateDirectory(_root);
            // G should come before R, so this order must be refused.
            Assert.Throws<ArgumentException>(() =>
                ExrFile.Write(path, 2, 2, new[] { "R", "G" }, ExrPixelType.Half, (_, _) => { }));

            // A broken baker is an exception, never a quiet pixel.
            Assert.Throws<ArgumentException>(() =>
                ExrFile.Write(path, 2, 2, new[] { "R" }, ExrPixelType.Float, (_, rows) => rows[0][0] = float.NaN));

            // 1e6 is far beyond the half range and must clamp to the largest finite half, 65504.
            Assert.That(ExrFile.Stored(1e6f, ExrPixelType.Half), Is.EqualTo(65504f),
                "beyond half — saturation, not infinity");
        }

        [Test]
        public void Bake_RefusesARecipeForAnotherGeneratorVersion()
        {
            var dir = Path.Combine(_root, "stale");
            Directory.CreateDirectory(dir);
            foreach (var f in Directory.GetFiles(RecipeDir, "*.json"))
                File.Copy(f, Path.Combine(dir, Path.GetFileName(f)));
            // Only the region file's generator version is changed; the sector recipe still loads
            // from the copied set.
            var sodPath = Path.Combine(dir, "region.json");
            File.WriteAllText(sodPath,
                File.ReadAllText(sodPath).Replace("\"generatorVersion\": \"sky-nebula-lookdev-v2-cs-5\"", "\"generatorVersion\": \"sky-nebula-older\"", StringComparison.Ordinal));
            var recipe = SkyRecipeJson.Load(Path.Combine(dir, "perekrestok.json"));

            // The bake must throw before writing, so the output directory is checked next.
            Assert.Throws<SkyRecipeException>(() => SkyBakePipeline.Bake(recipe, new SkyBakeOptions { FaceSize = N, OutputDirectory = Path.Combine(dir, "out") }, null));
            Assert.That(Directory.Exists(Path.Combine(dir, "out")), Is.False, "nothing is written for a stale recipe");
        }

        [Test]
        public void Cli_CheckValidatesAndRejectsUnknownCommands()
        {
            // The same writers are reused across all three runs, so output accumulates; only the
            // first run's stdout is checked, with StartsWith.
            var o = new StringWriter();
            var e = new StringWriter();
            Assert.That(SkyBakeCli.Run(new[] { "check", "--recipe", Path.Combine(RecipeDir, "severny.json") }, o, e), Is.EqualTo(0), e.ToString());
            Assert.That(o.ToString(), Does.StartWith("OK nachalo/severny (sector 2)"));
            // Exit code 2 for an unknown command, 1 for a bake missing its --out option.
            Assert.That(SkyBakeCli.Run(new[] { "frobnicate" }, o, e), Is.EqualTo(2));
            Assert.That(SkyBakeCli.Run(new[] { "bake", "--recipe", Path.Combine(RecipeDir, "severny.json") }, o, e), Is.EqualTo(1), "--out required");
        }
    }
}
