using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Runtime.CompilerServices;
using NUnit.Framework;
using ALRALOR.Shared.Sky.V5.Generation;
using ALRALOR.Tools.SkyBake;
using Is   = NUnit.Framework.Is;
using File = System.IO.File;
using Path = System.IO.Path;

namespace ALRALOR.Shared.Tests.Sky.V5.Bake
{
    /// <summary>
    /// The plane packing (<see cref="BraraRoPacking"/>, §5.2) and its files — one <c>.exr</c> per plane with
    /// every plane's own dimensions and channel count in its header. The round trip is the contract: what the
    /// file holds is what the shader will unpack, and the decoded planes are the extraction's streams.
    /// </summary>
    [TestFixture]
    public sealed class SkySpeedPackTests
    {
        private static readonly string RecipeDir = Path.Combine(AppContext.BaseDirectory, "configs", "sky", "nachalo");

        private string _root = "";
        private string _bake = "";

        private string Speed    => Path.Combine(_bake, "sky-perekrestok.speed12.exr");
        private string Manifest => Path.Combine(_bake, "sky-perekrestok.manifest.json");
        private static string Recipe => Path.Combine(RecipeDir, "perekrestok.json");

        /// <summary>
        /// The face edge is kept small so the one-time bake stays fast. It must also divide evenly
        /// by the largest plane divisor used here, which is 2.
        /// </summary>
        private const int N = 16;
        /// <summary>
        /// This is the number of component floats per texel in cube.Components. It is used to index
        /// the floor channels.
        /// </summary>
        private const int C = 12;

        [OneTimeSetUp]
        public void BakeSmall()
        {
            // A fresh GUID directory per run stops parallel or leftover runs from sharing bake
            // output.
            _root = Path.Combine(Path.GetTempPath(), "u2-speedpack-" + System.Guid.NewGuid().ToString("N"));
            _bake = Path.Combine(_root, "bake");
            // The bake runs only once for the whole fixture. Every test reads these files, and the
            // pack tests write into their own subdirectories of _root, so no test changes the
            // bake.
            SkyBakePipeline.Bake(SkyRecipeJson.Load(Recipe),
                new SkyBakeOptions { FaceSize = N, OutputDirectory = _bake });
        }

        [OneTimeTearDown]
        public void Remove()
        {
            // The whole temp root is removed recursively. It includes the bake and every pack and
            // check directory the tests wrote.
            if (Directory.Exists(_root)) Directory.Delete(_root, true);
        }

        /// <summary>Every face, every variant: the planes have the divisors <c>Describe</c> says, one over the
        /// other, and the rows hold the exact float count.</summary>
        [Test]
        public void EncodeFace_GivesThePlanesOfDescribe_InSizeAndChannels()
        {
            var cube = SkySpeedData.LoadSpeedCube(Speed, N);
            // This loops over every enum member, so a newly added variant gets checked
            // automatically.
            foreach (BraraRoPackingVariant variant in System.Enum.GetValues(typeof(BraraRoPackingVariant)))
            {
                var planes = BraraRoPacking.EncodeFace(cube.Components[0], cube.Colour[0], N, variant);
                var description = BraraRoPacking.Describe(variant);

                Assert.That(planes.Length, Is.EqualTo(description.Count), variant.ToString());
                for (int i = 0; i < description.Count; i++)
                    Assert.That(planes[i].Length,
                        Is.EqualTo((N / description[i].Divisor) * (N / description[i].Divisor) * description[i].Channels),
                        $"{variant} plane {i}");
            }
        }

        /// <summary><c>--out</c> carries every variant's directory, a <c>.exr</c> per plane the header of which
        /// is the description's, and <c>speed-pack.json</c> holding the hashes <c>SkySpeedData</c> accepts — and
        /// reading a directory back gives exactly the planes of <c>RoundTrip</c> for every variant.</summary>
        [Test]
        public void PackFiles_ReadBackAndDecoded_AreTheRoundTrip_ForEveryVariant()
        {
            var stdout = new StringWriter();
            var stderr = new StringWriter();
            string outDir = Path.Combine(_root, "pack");
            Assert.That(SkyBakeCli.Run(new[]
            {
                "speed-pack", "--recipe", Recipe, "--manifest", Manifest, "--speed", Speed, "--out", outDir,
                "--variant", "all"
            }, stdout, stderr), Is.EqualTo(0), stderr.ToString());

            var cube = SkySpeedData.LoadSpeedCube(Speed, N);
            foreach (BraraRoPackingVariant variant in System.Enum.GetValues(typeof(BraraRoPackingVariant)))
            {
                string directory = Path.Combine(outDir, variant.ToString());
                // RoundTrip is computed in memory from the same cube. The files read back must
                // match it exactly, with no extra loss from the disk format.
                var expected = BraraRoPacking.RoundTrip(cube, variant);

                var pack = SkySpeedPack.Read(directory);
                Assert.That((pack.Variant, pack.FaceSize), Is.EqualTo((variant, N)));
                // A cube map has six faces, so f runs from 0 to 5.
                for (int f = 0; f < 6; f++)
                    Assert.That(BraraRoPacking.DecodeFace(pack.Faces[f], N, variant), Is.EqualTo(expected[f]),
                        $"{variant} face {f}");

                // The manifest: what SkySpeedData refuses without and checks against on load.
                using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(directory, "speed-pack.json")));
                // The dataVersion string must match exactly, because SkySpeedData checks the
                // manifest against it on load.
                Assert.That(doc.RootElement.GetProperty("dataVersion").GetString(), Is.EqualTo("sky-speed-spectral-v6-cs-2"));
                foreach (JsonElement p in doc.RootElement.GetProperty("planes").EnumerateArray())
                {
                    string file = Path.Combine(directory, p.GetProperty("file").GetString()!);
                    // Each plane's file is hashed again and compared with its recorded SHA-256, so
                    // any change to a file after it was written fails the test.
                    Assert.That(SkySpeedData.Sha256(file), Is.EqualTo(p.GetProperty("sha256").GetString()), file);
                    // The file extension has to agree with the recorded kind: half-float EXR
                    // planes are .exr, and everything else is .png.
                    Assert.That(Path.GetExtension(file), Is.EqualTo(p.GetProperty("kind").GetString() == "exr-half" ? ".exr" : ".png"));
                }
            }
        }

        // ----- The Rgba4 layout (BraraRoPlaneLayout.Rgb4): three RGB planes and one R+A plane.

        /// <summary>Rgba4 regroups the <b>same</b> half floats of the Rgba8 planes, never re-quantises them:
        /// two Rgb8 texels of R+A and G+B are exactly the four-plane group of the same set (§5.2).</summary>
        [Test]
        public void Rgb4_RegroupsTheSameValues_HalfDiffersOnlyByTheFullResolutionFloor()
        {
            var cube = SkySpeedData.LoadSpeedCube(Speed, N);
            for (int face = 0; face < 6; face++)
            {
                // The component buffer is N × N texels of C floats each, so texel t starts at t *
                // C.
                float[] comp = cube.Components[face], col = cube.Colour[face];

                // Full channels: 32 floats per texel on both layouts — the value lists are identical.
                var full = BraraRoPacking.RoundTripFace(comp, col, N, BraraRoPackingVariant.FullChannels);
                Assert.That(BraraRoPacking.RoundTripFace(comp, col, N, BraraRoPackingVariant.FullChannels,
                    BraraRoPlaneLayout.Rgb4), Is.EqualTo(full), $"face {face}");

                // Half resolution: the same per-plane half16, except the floor's RGBA Magnitude·hue·0 (§3.3),
                // which the four-plane group stores as already-signed R+G and whose third channel the Rgb8
                // family has no plane for — it is exactly Magnitude·hue, floored at zero.
                var half = BraraRoPacking.RoundTripFace(comp, col, N, BraraRoPackingVariant.HalfResolutionComponents);
                var rgb4 = BraraRoPacking.RoundTripFace(comp, col, N, BraraRoPackingVariant.HalfResolutionComponents, BraraRoPlaneLayout.Rgb4);
                for (int i = 0; i < rgb4.Length; i++)
                {
                    // Each texel holds C = 12 floats, so channels 6 and 7 of every texel are the
                    // floor's R and G. These are the only channels where Rgb4 is compared against
                    // the full-resolution values instead of the half-resolution ones.
                    bool floor = i % C is 6 or 7;
                    Assert.That(rgb4[i], Is.EqualTo(floor ? full[i] : half[i]), $"face {face} texel {i / C} channel {i % C}");
                }
            }
        }

        /// <summary>The Rgba4 planes are four RGB planes: only gas and dust at half resolution, every plane 3
        /// float channels and 8 raw bytes per texel (two <c>rgb16f</c>) on both variants (§5.4).</summary>
        [Test]
        public void Rgb4_FourRgbPlanes_HalfResolutionOnlyForGasAndDust()
        {
            var cube = SkySpeedData.LoadSpeedCube(Speed, N);
            foreach (var variant in new[] { BraraRoPackingVariant.FullChannels, BraraRoPackingVariant.HalfResolutionComponents })
            {
                var planes = BraraRoPacking.Describe(variant, BraraRoPlaneLayout.Rgb4);
                int div = variant == BraraRoPackingVariant.HalfResolutionComponents ? 2 : 1;
                // Rgb4 keeps the same divisor order as Hybrid: the two gas/dust planes are halved
                // on the half-resolution variant, and the last two never are.
                Assert.That(planes.Select(p => p.Divisor), Is.EqualTo(new[] { div, div, 1, 1 }), variant.ToString());
                Assert.That(planes.All(p => p.Channels == 3 && p.RawBytesPerTexel == 8), variant.ToString());

                var encoded = BraraRoPacking.EncodeFace(cube.Components[0], cube.Colour[0], N, variant, BraraRoPlaneLayout.Rgb4);
                for (int i = 0; i < 4; i++)
                    Assert.That(encoded[i].Length, Is.EqualTo((N / planes[i].Divisor) * (N / planes[i].Divisor) * 3),
                        $"{variant} plane {i}");
            }
        }

        /// <summary>The Rgb4 layout is refused for the packed variants (§5.4): both <c>Describe</c> and
        /// <c>EncodeFace</c> throw an argument error.</summary>
        [Test]
        public void Rgb4_RefusedForThePackedVariants()
        {
            var cube = SkySpeedData.LoadSpeedCube(Speed, N);
            foreach (var variant in new[] { BraraRoPackingVariant.PackedRgba, BraraRoPackingVariant.PackedRgbaHalfResolution })
            {
                Assert.Throws<System.ArgumentException>(() =>
                    BraraRoPacking.Describe(variant, BraraRoPlaneLayout.Rgb4));
                Assert.Throws<System.ArgumentException>(() =>
                    BraraRoPacking.EncodeFace(cube.Components[0], cube.Colour[0], N, variant, BraraRoPlaneLayout.Rgb4));
            }
        }

        /// <summary>The four Rgb4 files: one directory per variant, every plane an RGB <c>.exr</c> under the
        /// <c>-rgb4-</c> tag, and reading a directory back gives exactly the planes of the Rgba4
        /// <c>RoundTrip</c> for both variants (§5.2–§5.4).</summary>
        [Test]
        public void PackFilesRgb4_ReadBackAndDecoded_AreTheRgb4RoundTrip()
        {
            var stdout = new StringWriter();
            string outDir = Path.Combine(_root, "pack-rgb4");
            Assert.That(SkyBakeCli.Run(new[]
            {
                "speed-pack", "--recipe", Recipe, "--manifest", Manifest, "--speed", Speed, "--out", outDir,
                "--variant", "all", "--layout", "rgb4"
            }, new StringWriter(), stdout), Is.EqualTo(0), stdout.ToString());
            // The names are sorted by ordinal comparison so the result does not depend on the
            // filesystem's enumeration order. Only the two unpacked variants may produce
            // directories, because the packed ones are refused for this layout.
            Assert.That(Directory.GetDirectories(outDir).Select(Path.GetFileName).OrderBy(s => s, System.StringComparer.Ordinal),
                Is.EqualTo(new[] { "FullChannels", "HalfResolutionComponents" }));

            var cube = SkySpeedData.LoadSpeedCube(Speed, N);
            foreach (BraraRoPackingVariant variant in new[] { BraraRoPackingVariant.FullChannels, BraraRoPackingVariant.HalfResolutionComponents })
            {
                string directory = Path.Combine(outDir, variant.ToString());
                var expected = BraraRoPacking.RoundTrip(cube, variant, BraraRoPlaneLayout.Rgb4);

                var pack = SkySpeedPack.Read(directory);
                Assert.That((pack.Variant, pack.Layout, pack.FaceSize), Is.EqualTo((variant, BraraRoPlaneLayout.Rgb4, N)));
                for (int f = 0; f < 6; f++)
                    Assert.That(BraraRoPacking.DecodeFace(pack.Faces[f], N, variant, BraraRoPlaneLayout.Rgb4),
                        Is.EqualTo(expected[f]), $"{variant} face {f}");

                using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(directory, "speed-pack.json")));
                Assert.That(doc.RootElement.GetProperty("planeLayout").GetString(), Is.EqualTo("rgb4"));
                foreach (JsonElement p in doc.RootElement.GetProperty("planes").EnumerateArray())
                {
                    string file = Path.Combine(directory, p.GetProperty("file").GetString()!);
                    Assert.That(p.GetProperty("channels").GetInt32(), Is.EqualTo(3));
                    Assert.That(file, Does.Contain("-rgb4-"));
                    // BC6H keeps RGB only: no alpha in the file.
                    Assert.That(ExrFile.Read(file).Channels, Is.EqualTo(new[] { "B", "G", "R" }),
                        "BC6H keeps RGB only: no alpha in the file");
                }
            }
        }

        /// <summary>Rgba4 is three RGB planes and one two-channel plane, never four, and the packed variants are
        /// extraction-only (by layout <b>and</b> by variant, §5.4) — each refused with a usage error.</summary>
        [Test]
        public void SpeedPack_Rgb4_RefusesAPackedVariantAndAnUnknownLayout()
        {
            // Exit code 1 is the usage error. A packed variant is refused together with rgb4.
            Assert.That(SkyBakeCli.Run(new[]
            {
                "speed-pack", "--recipe", Recipe, "--manifest", Manifest, "--speed", Speed,
                "--out", Path.Combine(_root, "bad4"), "--variant", "PackedRgba", "--layout", "rgb4"
            }, new StringWriter(), new StringWriter()), Is.EqualTo(1));
            // An unknown layout name is refused even when every variant is requested.
            Assert.That(SkyBakeCli.Run(new[]
            {
                "speed-pack", "--recipe", Recipe, "--manifest", Manifest, "--speed", Speed,
                "--out", Path.Combine(_root, "bad5"), "--variant", "all", "--layout", "rgb3"
            }, new StringWriter(), new StringWriter()), Is.EqualTo(1));
        }

        /// <summary>speed-pack-check names the Rgba4 anomaly: two variant files, both tagged, layout recorded,
        /// in a report of its own (§5.5).</summary>
        [Test]
        public void PackCheckRgb4_ReportsTheTwoVariantsInTheirOwnFile()
        {
            var stdout = new StringWriter();
            string outDir = Path.Combine(_root, "check-rgb4");
            Assert.That(SkyBakeCli.Run(new[]
            {
                "speed-pack-check", "--recipe", Recipe, "--manifest", Manifest, "--speed", Speed,
                "--out", outDir, "--frame", "32x18", "--layout", "rgb4"
            }, new StringWriter(), stdout), Is.EqualTo(0), stdout.ToString());

            // The rgb4 check writes to its own report file under a -rgb4 suffix and must leave the
            // default report name unwritten.
            Assert.That(File.Exists(Path.Combine(outDir, "pack-check-perekrestok.json")), Is.False,
                "the Rgba report is not overwritten");
            using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(outDir, "pack-check-perekrestok-rgb4.json")));
            var variants = doc.RootElement.GetProperty("variants").EnumerateArray().ToArray();
            Assert.That(variants.Select(v => v.GetProperty("variant").GetString()),
                Is.EqualTo(new[] { "FullChannels", "HalfResolutionComponents" }));
            Assert.That(variants.All(v => v.GetProperty("layout").GetString() == "rgb4"));
        }

        // ----- The Hybrid layout (BraraRoPlaneLayout.Hybrid): three BC6H RGB planes and one RGBA half plane.

        /// <summary>Hybrid shares Rgba4's fourth plane and its three gas/dust RGB halves, so regrouping is the
        /// identity: <c>BraraRoPacking.RoundTripFace(cube..., BraraRoPlaneLayout.Hybrid)</c> is the
        /// <c>RoundTripFace(cube..., BraraRoPlaneLayout.Rgb4)</c> of the same faces, on both variants.</summary>
        [Test]
        public void Hybrid_RegroupsTheSameValuesAsRgb4()
        {
            // Hybrid and Rgb4 must decode to identical floats on every face of both unpacked
            // variants.
            var cube = SkySpeedData.LoadSpeedCube(Speed, N);
            foreach (var variant in new[] { BraraRoPackingVariant.FullChannels, BraraRoPackingVariant.HalfResolutionComponents })
                for (int face = 0; face < 6; face++)
                    Assert.That(BraraRoPacking.RoundTripFace(cube.Components[face], cube.Colour[face], N, variant,
                        BraraRoPlaneLayout.Hybrid),
                        Is.EqualTo(BraraRoPacking.RoundTripFace(cube.Components[face], cube.Colour[face], N, variant,
                            BraraRoPlaneLayout.Rgb4)), $"{variant} face {face}");
        }

        /// <summary>The plane set is the one <c>BraraRoPacking.Describe</c> says — three <c>RGB16F</c>, one
        /// <c>RGBA16F</c>, every plane 8 raw bytes per texel — the floor folded into the third RGB plane
        /// (R/G through <c>Half16</c>, B 0), the stars in the RGBA plane as in the full-channel packing.</summary>
        [Test]
        public void Hybrid_GasDustFloorRgbAndStarsRgbaWithLnT()
        {
            var cube = SkySpeedData.LoadSpeedCube(Speed, N);
            float[] comp = cube.Components[0];
            foreach (var variant in new[] { BraraRoPackingVariant.FullChannels, BraraRoPackingVariant.HalfResolutionComponents })
            {
                var planes = BraraRoPacking.Describe(variant, BraraRoPlaneLayout.Hybrid);
                int div = variant == BraraRoPackingVariant.HalfResolutionComponents ? 2 : 1;
                // Only the first two planes, gas and dust, follow the variant's divisor. The floor
                // and star planes stay at full resolution whatever the variant.
                Assert.That(planes.Select(p => p.Divisor), Is.EqualTo(new[] { div, div, 1, 1 }), variant.ToString());
                Assert.That(planes.Select(p => p.Channels), Is.EqualTo(new[] { 3, 3, 3, 4 }), variant.ToString());
                Assert.That(planes.All(p => p.RawBytesPerTexel == 8), variant.ToString());

                var encoded = BraraRoPacking.EncodeFace(comp, cube.Colour[0], N, variant, BraraRoPlaneLayout.Hybrid);
                for (int i = 0; i < 4; i++)
                    Assert.That(encoded[i].Length,
                        Is.EqualTo((N / planes[i].Divisor) * (N / planes[i].Divisor) * planes[i].Channels),
                        $"{variant} plane {i}");

                // This FullChannels encoding is only the reference for the star plane. Its plane 2
                // holds four floats per texel.
                var rgba = BraraRoPacking.EncodeFace(comp, cube.Colour[0], N, BraraRoPackingVariant.FullChannels);
                for (int t = 0; t < N * N;  t++)
                {
                    // The third Hybrid plane is RGB at full resolution, three floats per texel, so
                    // texel t starts at 3 * t. Its R and G must be the floor's channels 6 and 7 of
                    // comp, each passed through Half16.
                    Assert.That(encoded[2][3 * t],     Is.EqualTo(BraraRoPacking.Half16(comp[t * C + 6])),  $"texel {t} floor R");
                    Assert.That(encoded[2][3 * t + 1], Is.EqualTo(BraraRoPacking.Half16(comp[t * C + 7])),  $"texel {t} floor G");
                    // The floor has no third channel, so B is always written as exactly zero.
                    Assert.That(encoded[2][3 * t + 2], Is.EqualTo(0f),                                                     $"texel {t} floor B");
                    // The star plane must match the FullChannels RGBA plane at index 2 float for
                    // float, which shows that Hybrid takes over its stars unchanged.
                    for (int i = 0; i < 4; i++)
                        Assert.That(encoded[3][4 * t + i], Is.EqualTo(rgba[2][4 * t + i]), $"texel {t} star {i}");
                }
            }
        }

        /// <summary>Hybrid is a four-plane group: the packed variants — 4 bytes per texel, no BC4 — are
        /// refused with the arguments' own error (§5.4).</summary>
        [Test]
        public void Hybrid_RefusedForThePackedVariants()
        {
            var cube = SkySpeedData.LoadSpeedCube(Speed, N);
            foreach (var variant in new[] { BraraRoPackingVariant.PackedRgba, BraraRoPackingVariant.PackedRgbaHalfResolution })
            {
                Assert.Throws<System.ArgumentException>(() =>
                    BraraRoPacking.Describe(variant, BraraRoPlaneLayout.Hybrid));
                Assert.Throws<System.ArgumentException>(() =>
                    BraraRoPacking.EncodeFace(cube.Components[0], cube.Colour[0], N, variant, BraraRoPlaneLayout.Hybrid));
            }
        }

        /// <summary>The two Hybrid directory format, end to end: one directory per variant, three RGB planes
        /// and one RGBA plane under the <c>-hybrid-</c> tag, the layout recorded in the manifest, and reading
        /// a directory back gives exactly the planes of the Hybrid <c>RoundTrip</c> (§5.2–§5.4).</summary>
        [Test]
        public void PackFilesHybrid_ReadBackAndDecoded_AreTheHybridRoundTrip()
        {
            var stdout = new StringWriter();
            string outDir = Path.Combine(_root, "pack-hybrid");
            Assert.That(SkyBakeCli.Run(new[]
            {
                "speed-pack", "--recipe", Recipe, "--manifest", Manifest, "--speed", Speed, "--out", outDir,
                "--variant", "all", "--layout", "hybrid"
            }, new StringWriter(), stdout), Is.EqualTo(0), stdout.ToString());
            Assert.That(Directory.GetDirectories(outDir).Select(Path.GetFileName).OrderBy(s => s, System.StringComparer.Ordinal),
                Is.EqualTo(new[] { "FullChannels", "HalfResolutionComponents" }));

            var cube = SkySpeedData.LoadSpeedCube(Speed, N);
            foreach (BraraRoPackingVariant variant in new[] { BraraRoPackingVariant.FullChannels, BraraRoPackingVariant.HalfResolutionComponents })
            {
                string directory = Path.Combine(outDir, variant.ToString());
                var expected = BraraRoPacking.RoundTrip(cube, variant, BraraRoPlaneLayout.Hybrid);

                var pack = SkySpeedPack.Read(directory);
                Assert.That((pack.Variant, pack.Layout, pack.FaceSize),
                    Is.EqualTo((variant, BraraRoPlaneLayout.Hybrid, N)));
                for (int f = 0; f < 6; f++)
                    Assert.That(BraraRoPacking.DecodeFace(pack.Faces[f], N, variant, BraraRoPlaneLayout.Hybrid),
                        Is.EqualTo(expected[f]), $"{variant} face {f}");

                using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(directory, "speed-pack.json")));
                Assert.That(doc.RootElement.GetProperty("planeLayout").GetString(), Is.EqualTo("hybrid"));
                var planes = doc.RootElement.GetProperty("planes").EnumerateArray().ToArray();
                // The manifest lists the planes in plane order: three RGB planes followed by one
                // RGBA plane.
                Assert.That(planes.Select(p => p.GetProperty("channels").GetInt32()), Is.EqualTo(new[] { 3, 3, 3, 4 }));
                // The format estimates follow the channel counts: BC6H holds RGB only, so the
                // four-channel star plane stays as RGBA half.
                Assert.That(planes.Select(p => p.GetProperty("compressedFormatEstimate").GetString()),
                    Is.EqualTo(new[] { "BC6H", "BC6H", "BC6H", "RGBAHalf" }));
                foreach (JsonElement p in planes)
                {
                    string file = Path.Combine(directory, p.GetProperty("file").GetString()!);
                    Assert.That(file, Does.Contain("-hybrid-"));
                    // The expected channel list depends on the plane: three-channel planes must
                    // have no alpha, and the RGBA plane must list A first.
                    Assert.That(ExrFile.Read(file).Channels, Is.EqualTo(
                        p.GetProperty("channels").GetInt32() == 3
                            ? new[] { "B", "G", "R" } : new[] { "A", "B", "G", "R" }), file);
                }
            }
        }

        /// <summary><c>--variant</c> with a name that is not a known variant — the usage error of every other
        /// command in the CLI.</summary>
        [Test]
        public void SpeedPack_RefusesAnUnknownVariant()
        {
            var stderr = new StringWriter();
            Assert.That(SkyBakeCli.Run(new[]
            {
                "speed-pack", "--recipe", Recipe, "--manifest", Manifest, "--speed", Speed,
                "--out", Path.Combine(_root, "bad"), "--variant", "Zip"
            }, new StringWriter(), stderr), Is.EqualTo(1));
        }

        // ----- Sizes.

        /// <summary>GpuBytes of the three family formats, full mip chain included, and RGB half — which only
        /// an <c>rgb16f</c> EXR would store in three — going to the RGBA half the GPU runs it as, eight bytes
        /// per texel like every other 16-bit format (§5.4).</summary>
        [Test]
        public void GpuBytes_BlockAndPlainFormatsWithFullMipChain()
        {
            // A 16×16 face in 4×4 blocks gives a mip chain of 16, 4, 1, 1 and 1 blocks, 23 in all,
            // at 16 bytes per block for both BC7 and BC6H.
            Assert.That(SkySpeedPack.FaceBytes(N, SkyGpuFormat.Bc7), Is.EqualTo(23 * 16));   // 16→8→4→2→1: 16+4+1+1+1 blocks
            Assert.That(SkySpeedPack.FaceBytes(N, SkyGpuFormat.Bc6h), Is.EqualTo(23 * 16));
            // The plain formats count texels over the full chain, 256+64+16+4+1 = 341, at 8 bytes
            // per texel for half floats and 4 for 8-bit RGBA.
            Assert.That(SkySpeedPack.FaceBytes(N, SkyGpuFormat.Rgba16F), Is.EqualTo(341 * 8));
            Assert.That(SkySpeedPack.FaceBytes(N, SkyGpuFormat.Rgba8), Is.EqualTo(341 * 4));
            // RGB half is charged at the RGBA half rate, 341 × 8, and not at 6 bytes per texel,
            // because the GPU stores it with four channels.
            Assert.That(SkySpeedPack.FaceBytes(N, SkyGpuFormat.Rgb16F), Is.EqualTo(341 * 8),
                "RGB half is stored as RGBA half on GPUs");
        }

        // ----- pack-check.

        /// <summary>pack-check runs against the full data: the report holds every variant, each with its
        /// weighted rest error and the direction runs (0.3/0.6/0.9c forward and back).</summary>
        [Test]
        public void PackCheck_ReportsEveryVariantAgainstTheFullData()
        {
            var stdout = new StringWriter();
            var stderr = new StringWriter();
            string outDir = Path.Combine(_root, "check");
            Assert.That(SkyBakeCli.Run(new[]
            {
                "speed-pack-check", "--recipe", Recipe, "--manifest", Manifest, "--speed", Speed,
                "--out", outDir, "--frame", "32x18", "--speed-saturation", "family"
            }, stdout, stderr), Is.EqualTo(0), stderr.ToString());

            using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(outDir, "pack-check-perekrestok.json")));
            JsonElement variants = doc.RootElement.GetProperty("variants");
            // The default layout reports all four variants, packed ones included. This differs
            // from the two-variant rgb4 report.
            Assert.That(variants.GetArrayLength(), Is.EqualTo(4));
            foreach (JsonElement v in variants.EnumerateArray())
            {
                // The weighted rest error is an error measure, so zero is the least it can be.
                Assert.That(v.GetProperty("restErrorWeighted").GetDouble(), Is.GreaterThanOrEqualTo(0));
                // There are three speeds, 0.3, 0.6 and 0.9c, each run forward and back, which
                // gives six frames.
                Assert.That(v.GetProperty("frames").GetArrayLength(), Is.EqualTo(6),
                    "0.3/0.6/0.9c forward and back");
            }
        }
    }
}
