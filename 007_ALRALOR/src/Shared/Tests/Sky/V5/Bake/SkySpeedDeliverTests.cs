/*
 * Tests the speed-deliver step end to end. The one-time setup bakes the recipe into a temporary
 * root and packs the result as FullChannels with the Hybrid layout. Each test then builds its own
 * sector folder holding a fresh copy of the baked manifest and calls SkySpeedDeliver.Write with
 * that pack. The tests then check the written file list and its order, the plane bytes, the Unity
 * .meta texts, the data JSON and the updated record. The rejection cases corrupt a private pack
 * copy or the sector record first; the validation cases break a part after a clean delivery and
 * expect ValidateRecord to report it.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using NUnit.Framework;
using ALRALOR.Shared.Sky.V5.Contracts;
using ALRALOR.Shared.Sky.V5.Generation;
using ALRALOR.Shared.Sky.V5.Identity;
using ALRALOR.Tools.SkyBake;

namespace ALRALOR.Shared.Tests.Sky.V5.Bake
{
    /// <summary>
    /// `speed-deliver` ставит в папку сектора планы запечённого пака — не пересчёт, а ИМЕННО те байты,
    /// которые записал пак: те же имена файлов, те же байты, те же sha256. Повторный запуск даёт те же байты.
    /// Сначала проверяется, что пак относится к записи сектора (sha256 исходника скорости, sectorKey,
    /// dataVersion, planeLayout, sha256 планов), и только потом что-либо пишется.
    /// </summary>
    [TestFixture]
    public sealed class SkySpeedDeliverTests
    {
        /// <summary>
        /// Cube face size handed to the single bake in setup; every test reuses that one bake and
        /// its pack.
        /// </summary>
        private const int N = 16;
        /// <summary>
        /// Expected file names in the tests are built from this key, but setup hardcodes the
        /// sky-perekrestok file names, so the key and those literals must change together with the
        /// recipe.
        /// </summary>
        private const string Key = "perekrestok";

        /// <summary>
        /// The root, bake and pack paths and the loaded recipe are set once in setup and only read
        /// afterwards. Tests that need a broken pack work on a copy made by PackCopy, never on
        /// _pack.
        /// </summary>
        private string _root = "";
        private string _bake = "";
        private string _pack = "";
        private SkySectorRecipeFile _file = null!;

        /// <summary>
        /// Resolved against the test output directory, so the recipe configs must be copied next to
        /// the test binaries.
        /// </summary>
        private static readonly string RecipeDir =
            Path.Combine(AppContext.BaseDirectory, "configs", "sky", "nachalo");
        private static string Recipe => Path.Combine(RecipeDir, "perekrestok.json");

        // ---------------------------------------------------------------
        [OneTimeSetUp]
        public void BakeAndPack()
        {
            // The "N" format gives 32 hex digits with no dashes, so each fixture run gets its own
            // root and teardown can delete it whole.
            _root = Path.Combine(Path.GetTempPath(), "u2-speeddeliver-" + Guid.NewGuid().ToString("N"));
            _bake = Path.Combine(_root, "bake");
            _file = SkyRecipeJson.Load(Recipe);
            // The bake writes the manifest and the speed12 EXR into _bake; the pack step below
            // reads both of them.
            SkyBakePipeline.Bake(_file, new SkyBakeOptions { FaceSize = N, OutputDirectory = _bake });
            _pack = Path.Combine(_root, "pack", "FullChannels");
            // Writes the plane files and speed-pack.json into _pack; TextWriter.Null discards the
            // pack log.
            SkySpeedPack.Write(Path.Combine(_bake, "sky-perekrestok.manifest.json"),
                Path.Combine(_bake, "sky-perekrestok.speed12.exr"),
                BraraRoPackingVariant.FullChannels, BraraRoPlaneLayout.Hybrid, _pack, TextWriter.Null);
        }

        [OneTimeTearDown]
        public void Remove()
        {
            // The guard covers a setup that failed before the root existed; the delete is
            // recursive, so every per-test folder goes with it.
            if (Directory.Exists(_root)) Directory.Delete(_root, true);
        }

        /// <summary>Папка сектора с копией записи запекания.</summary>
        private string SectorDir(string name)
        {
            // Callers pass a distinct name per test or case so folders never collide, and the
            // shared bake stays untouched whatever order the tests run in.
            string dir = Path.Combine(_root, name, Key);
            Directory.CreateDirectory(dir);
            // Overwrite is allowed, and each call starts the sector from the unmodified bake
            // record.
            File.Copy(Path.Combine(_bake, "sky-perekrestok.manifest.json"), Path.Combine(dir, "manifest.json"), true);
            return dir;
        }

        /// <summary>
        /// Copies only the top-level files of the pristine pack, because GetFiles is not recursive,
        /// so a rejection case can corrupt its copy without affecting other tests.
        /// </summary>
        private string PackCopy(string name)
        {
            string dir = Path.Combine(_root, name, "pack");
            Directory.CreateDirectory(dir);
            foreach (string src in Directory.GetFiles(_pack))
                File.Copy(src, Path.Combine(dir, Path.GetFileName(src)), true);
            return dir;
        }

        /// <summary>
        /// The manifest is always dir/manifest.json; when no pack is given, the pristine pack is
        /// used.
        /// </summary>
        private SkySpeedDeliverResult Deliver(string dir, string? pack = null, bool verifyOnly = false) =>
            SkySpeedDeliver.Write(_file, Path.Combine(dir, "manifest.json"), pack ?? _pack, verifyOnly);

        // ---------------------------------------------------------------
        [Test]
        public void Deliver_WritesPlanesWithMetas_TheData_AndTheRecordLast()
        {
            string dir = SectorDir("write");
            SkySpeedDeliverResult result = Deliver(dir);

            // With the four planes the data test expects, this yields 11 names: each plane file
            // followed by its .meta, then the data file and its .meta, then manifest.json.
            IEnumerable<string> expected = Enumerable.Range(0, BraraRoDelivery.PlaneCount)
                // план + .meta, затем данные; запись — последней
                .SelectMany(i => new[] { BraraRoDelivery.PlaneFileName(Key, i), BraraRoDelivery.PlaneFileName(Key, i) + ".meta" })
                .Concat(new[] { $"sky-{Key}.speed.json", $"sky-{Key}.speed.json.meta", "manifest.json" });
            // Only the bare file names are compared, but in order, so a change in the write order
            // fails here even when the same set of files is written.
            Assert.That(result.Files.Select(Path.GetFileName), Is.EqualTo(expected));

            // A byte-for-byte comparison with the pack file shows the plane was copied and not
            // re-encoded.
            for (int i = 0; i < BraraRoDelivery.PlaneCount; i++)
            {
                // те же байты, что и в паке
                Assert.That(File.ReadAllBytes(Path.Combine(dir, BraraRoDelivery.PlaneFileName(Key, i))),
                    Is.EqualTo(File.ReadAllBytes(Path.Combine(_pack, BraraRoDelivery.PlaneFileName(Key, i)))),
                    "plane bytes as packed: " + i);
            }

            // ни одного расхождения между записью, набором файлов и их sha256
            Assert.That(SkySpeedDeliver.ValidateRecord(Path.Combine(dir, "manifest.json")), Is.Empty);
        }

        [Test]
        public void PlaneMetas_HaveStableGuids_LinearCubemaps_AndTheChosenFormats()
        {
            string dir = SectorDir("meta");
            Deliver(dir);

            for (int i = 0; i < BraraRoDelivery.PlaneCount; i++)
            {
                string file = BraraRoDelivery.PlaneFileName(Key, i);
                // The meta is read as text, and the Contains checks below include "\n", so they
                // also pin the line endings and indentation.
                string meta = File.ReadAllText(Path.Combine(dir, file + ".meta"));

                // guid — функция от (набор, сектор, файл)
                Assert.That(meta, Does.Contain("guid: " + SkyUnityImport.GuidForSpeedFile(
                    "nachalo", Key, file) + "\n"));

                // ровно HDR-куб: sRGBTexture: 0, generateCubemap: 6, mipmap
                Assert.That(meta, Does.Contain("    sRGBTexture: 0\n")
                    .And.Contain("  generateCubemap: 6\n")
                    .And.Contain("    enableMipMap: 1\n"));
                // No carriage returns are allowed, so the meta bytes do not depend on the platform
                // that runs the delivery.
                Assert.That(meta, Does.Not.Contain("\r"));

                // платформенные настройки — только выбранные форматы:
                // 24 = BC6H, 17 = RGBAHalf, maxTextureSize 2048
                int format = i == 3 ? 17 : 24;
                // Both targets must carry the same override block, and the contained string fixes
                // the field order and the indentation.
                foreach (string target in new[] { "Standalone", "WebGL" })
                {
                    Assert.That(meta, Does.Contain(
                        $"    buildTarget: {target}\n    maxTextureSize: 2048\n    resizeAlgorithm: 0\n    textureFormat: {format}\n")
                        .And.Contain("    overridden: 1\n"),
                        $"{file} {target}");
                }
            }

            // guid-ы зафиксированы: они не должны меняться от запуска к запуску
            Assert.That(SkyUnityImport.GuidForSpeedFile("nachalo", Key, "speed-perekrestok-FullChannels-hybrid-p0.exr"),
                Is.EqualTo("dcb66ee1725899a331b5a873ac72a980"));
            Assert.That(SkyUnityImport.GuidForSpeedFile("nachalo", Key, "sky-perekrestok.speed.json"),
                Is.EqualTo("e5e989abe1613f54393ca158c7809dab"));
            Assert.That(SkyUnityImport.GuidForSpeedFile("nachalo", Key, "speed-perekrestok-FullChannels-hybrid-p3.exr"),
                Is.EqualTo("c9c138c794c3950bc7aecf44f6e8886a"));
        }

        [Test]
        public void Data_CarriesTheRegionBraraRoParameters_AndTheDisplayOfTheBackground()
        {
            string dir = SectorDir("data");
            Deliver(dir);

            using JsonDocument data = JsonDocument.Parse(File.ReadAllBytes(Path.Combine(dir, $"sky-{Key}.speed.json")));
            using JsonDocument record = JsonDocument.Parse(File.ReadAllBytes(Path.Combine(dir, "manifest.json")));
            // The root holds the identity fields, braraRo, display and planes.
            var delivery = data.RootElement;

            Assert.That(delivery.GetProperty("format").GetString(), Is.EqualTo(BraraRoDelivery.DataFormat));
            Assert.That(delivery.GetProperty("sectorId").GetInt32(), Is.EqualTo(_file.SectorId));
            Assert.That(delivery.GetProperty("sectorKey").GetString(), Is.EqualTo(Key));
            Assert.That(delivery.GetProperty("dataVersion").GetString(), Is.EqualTo(SpectralChannels.Version));
            Assert.That(delivery.GetProperty("profile").GetString(), Is.EqualTo("H1"));
            // Ties the data file back to the record's speedData.sha256, one of the values delivery
            // checks against the pack before writing.
            Assert.That(delivery.GetProperty("sourceSpeedSha256").GetString(),
                Is.EqualTo(record.RootElement.GetProperty("speedData").GetProperty("sha256").GetString()));

            // параметры неба скорости — из рецепта региона
            BraraRoParameters p = _file.Recipe.BraraRo;
            JsonElement s = delivery.GetProperty("braraRo");
            Assert.That(s.GetProperty("coldDustShare").GetDouble(), Is.EqualTo(p.ColdDustShare));
            Assert.That(s.GetProperty("floorGlow").GetDouble(), Is.EqualTo(p.FloorGlow));
            Assert.That(s.GetProperty("floorGlowWarmAddition").GetDouble(), Is.EqualTo(p.FloorGlowWarmAddition));
            Assert.That(s.GetProperty("glowThreshold").GetDouble(), Is.EqualTo(p.GlowThreshold));
            Assert.That(s.GetProperty("glowWeight").GetDouble(), Is.EqualTo(p.GlowWeight));
            Assert.That(s.GetProperty("glowInWebGl").GetBoolean(), Is.EqualTo(p.GlowInWebGl));
            Assert.That(s.GetProperty("webGlComponentDivisor").GetInt32(), Is.EqualTo(p.WebGlComponentDivisor));

            // saturation/skyboxMultiplier равны настройкам background.encoding
            JsonElement encoding = record.RootElement.GetProperty("background").GetProperty("encoding");
            Assert.That(delivery.GetProperty("display").GetProperty("saturation").GetDouble(),
                Is.EqualTo(encoding.GetProperty("tonemapSaturation").GetDouble()));
            Assert.That(delivery.GetProperty("display").GetProperty("skyboxMultiplier").GetDouble(),
                Is.EqualTo(encoding.GetProperty("skyboxMultiplier").GetDouble()));

            // порядок планов; три сжаты в BC6H, четвёртый — RGBAHalf
            JsonElement[] planes = delivery.GetProperty("planes").EnumerateArray().ToArray();
            Assert.That(planes.Select(x => x.GetProperty("role").GetString()),
                Is.EqualTo(new[] { "gas", "dust", "floor", "stars" }));
            Assert.That(planes.Select(x => x.GetProperty("format").GetString()),
                Is.EqualTo(new[] { "BC6H", "BC6H", "BC6H", "RGBAHalf" }));
            for (int i = 0; i < planes.Length; i++)
            {
                Assert.That(planes[i].GetProperty("asset").GetString(), Is.EqualTo(BraraRoDelivery.PlaneAssetName(Key, i)));
                // Hashing the pack file is enough here because delivered planes are byte-identical
                // to it, as the first test shows.
                Assert.That(planes[i].GetProperty("sha256").GetString(),
                    Is.EqualTo(SkySpeedData.Sha256(Path.Combine(_pack, BraraRoDelivery.PlaneFileName(Key, i)))));
            }
        }

        [Test]
        public void Record_SaysDelivered_AndKeepsTheBackground()
        {
            string dir = SectorDir("record");
            // The record is snapshotted before delivery so that the untouched sections can be
            // compared afterwards.
            JsonNode before = JsonNode.Parse(File.ReadAllText(Path.Combine(dir, "manifest.json")))!;
            Deliver(dir);
            JsonNode after = JsonNode.Parse(File.ReadAllText(Path.Combine(dir, "manifest.json")))!;

            // остальное — как было: фон и запечённый пак
            foreach (string section in new[] { "format", "recipe", "bakeKey", "background" })
                Assert.That(after[section]!.ToJsonString(), Is.EqualTo(before[section]!.ToJsonString()), section);

            JsonNode speed = after["speedData"]!;
            // ValidateRecord reports an error when this flag is not true, as the not-delivered
            // case shows.
            Assert.That(speed["deliveredToClients"]!.GetValue<bool>(), Is.True);
            // The speed hash stays the same, so delivery only adds fields and does not re-bake
            // anything.
            Assert.That(speed["sha256"]!.GetValue<string>(), Is.EqualTo(before["speedData"]!["sha256"]!.GetValue<string>()));

            JsonNode delivery = speed["delivery"]!;
            Assert.That(delivery["format"]!.GetValue<string>(), Is.EqualTo(BraraRoDelivery.DeliveryFormat));
            Assert.That(delivery["profile"]!.GetValue<string>(), Is.EqualTo("H1"));
            Assert.That(delivery["dataVersion"]!.GetValue<string>(), Is.EqualTo(SpectralChannels.Version));
            // The data file hash goes through SkyTextContentHash on its bytes, whereas plane
            // hashes elsewhere use SkySpeedData.Sha256 on a path.
            Assert.That(delivery["data"]!["sha256"]!.GetValue<string>(),
                Is.EqualTo(SkyTextContentHash.Sha256(File.ReadAllBytes(Path.Combine(dir, $"sky-{Key}.speed.json")))));
            JsonArray planes = delivery["planes"]!.AsArray();
            // Standalone and WebGL carry the same formats, matching the platform blocks in the
            // meta test.
            Assert.That(planes.Select(x => x!["standaloneFormat"]!.GetValue<string>()),
                Is.EqualTo(new[] { "BC6H", "BC6H", "BC6H", "RGBAHalf" }));
            Assert.That(planes.Select(x => x!["webGlFormat"]!.GetValue<string>()),
                Is.EqualTo(new[] { "BC6H", "BC6H", "BC6H", "RGBAHalf" }));
        }

        [Test]
        public void Deliver_Again_GivesTheSameBytes_AndKeepsThePlanes()
        {
            string dir = SectorDir("again");
            SkySpeedDeliverResult first = Deliver(dir);
            // The bytes are captured in the order of first.Files, so the loop below relies on the
            // second run listing the files in the same order.
            List<byte[]> bytes = first.Files.Select(File.ReadAllBytes).ToList();

            SkySpeedDeliverResult second = Deliver(dir);   // ещё раз — тот же пак

            // A fresh folder keeps no planes; a repeat with the same pack reports every plane as
            // kept, and all bytes still match.
            Assert.That(first.PlanesKept, Is.EqualTo(0));
            Assert.That(second.PlanesKept, Is.EqualTo(BraraRoDelivery.PlaneCount));
            for (int i = 0; i < second.Files.Count; i++)
                Assert.That(File.ReadAllBytes(second.Files[i]), Is.EqualTo(bytes[i]), Path.GetFileName(second.Files[i]));
        }

        [Test]
        public void VerifyOnly_ChecksThePack_AndWritesNothing()
        {
            string dir = SectorDir("verify");
            byte[] manifest = File.ReadAllBytes(Path.Combine(dir, "manifest.json"));

            // Verify-only still runs the pack checks but returns an empty file list.
            Assert.That(Deliver(dir, verifyOnly: true).Files, Is.Empty);
            // Afterwards the folder holds only the manifest, and its bytes are unchanged.
            Assert.That(Directory.GetFiles(dir).Select(Path.GetFileName), Is.EqualTo(new[] { "manifest.json" }));
            Assert.That(File.ReadAllBytes(Path.Combine(dir, "manifest.json")), Is.EqualTo(manifest));
        }

        // -----------------------------------------------------------
        // Чужие или повреждённые данные не попадают ни в один файл: запись только ПОСЛЕ
        // проверки всего пака.
        [TestCase("another-speed", "made from another speed data")]
        [TestCase("another-sector", "'sectorKey'")]
        [TestCase("another-version", "'dataVersion'")]
        [TestCase("another-layout", "'planeLayout'")]
        [TestCase("damaged-plane", "sha256 differs from the pack record")]
        [TestCase("record-version", "speed data version")]
        public void Deliver_Rejects_ForeignOrDamagedData_AndLeavesTheSectorAsItWas(string mutation, string fragment)
        {
            // The folder name and the pack copy name both carry the mutation, so each case works
            // on its own data.
            string dir = SectorDir("reject-" + mutation);
            string pack = PackCopy("reject-" + mutation);
            string packRecord = Path.Combine(pack, "speed-pack.json");

            JsonNode record = JsonNode.Parse(File.ReadAllText(packRecord))!;
            switch (mutation)
            {
                case "another-speed":
                    // Replaces the source speed hash in the pack record, which then no longer
                    // matches the sector record's speedData.sha256.
                    record["sourceSpeedSha256"] = new string('0', 64); break;
                case "another-sector":
                    record["sectorKey"] = "severny"; break;
                case "another-version":
                    // The same replacement value is used for the dataVersion mutation here and for
                    // the record's speedData.version in the record-version case below.
                    record["dataVersion"] = "sky-speed-spectral-v5"; break;
                case "another-layout":
                    record["planeLayout"] = "rgb4"; break;
                case "damaged-plane":
                    string plane = Path.Combine(pack, BraraRoDelivery.PlaneFileName(Key, 1));
                    byte[] data = File.ReadAllBytes(plane);
                    // Flipping bits in a middle byte keeps the file size but changes plane 1's
                    // content, while the pack record still holds the old sha256.
                    data[data.Length / 2] ^= 0x5A;
                    File.WriteAllBytes(plane, data);
                    break;
                // This case alters the sector's own record instead of the pack, so the pack copy
                // stays intact.
                case "record-version":
                    // версия данных скорости в записи сектора — чужая
                    JsonNode speed = JsonNode.Parse(File.ReadAllText(Path.Combine(dir, "manifest.json")))!;
                    speed["speedData"]!["version"] = "sky-speed-spectral-v5";
                    File.WriteAllText(Path.Combine(dir, "manifest.json"), speed.ToJsonString());
                    break;
            }
            // Only the four pack-record mutations need speed-pack.json written back; the other two
            // cases edit files directly.
            if (mutation != "damaged-plane" && mutation != "record-version")
                File.WriteAllText(packRecord, record.ToJsonString());

            // The snapshot is taken after the mutations, so it holds any record-version change,
            // and the final check shows that delivery left the record exactly as it found it.
            byte[] manifestBefore = File.ReadAllBytes(Path.Combine(dir, "manifest.json"));

            // Assert.Throws returns the exception, so its message can be matched against the
            // expected fragment.
            string error = Assert.Throws<SkyRecipeException>(
                () => Deliver(dir, pack))!.Message;

            Assert.That(error, Does.Contain(fragment));
            // в папке сектора не записано ничего; запись сектора не перезаписана
            Assert.That(Directory.GetFiles(dir).Select(Path.GetFileName), Is.EqualTo(new[] { "manifest.json" }), "nothing written");
            Assert.That(File.ReadAllBytes(Path.Combine(dir, "manifest.json")), Is.EqualTo(manifestBefore), "record");
        }

        // -----------------------------------------------------------
        [TestCase("plane", "sha256 differs from the record")]
        [TestCase("data", "speed data sky-perekrestok.speed.json sha256 differs")]
        [TestCase("not-delivered", "deliveredToClients is not true")]
        [TestCase("missing-plane", "is missing")]
        public void ValidateRecord_FindsAReplacedOrMissingPart(string mutation, string fragment)
        {
            // Each case starts from a clean delivery, checked valid by the first test, and then
            // breaks exactly one part.
            string dir = SectorDir("validate-" + mutation);
            Deliver(dir);
            string manifest = Path.Combine(dir, "manifest.json");

            switch (mutation)
            {
                case "plane":
                    // Plane 2 still exists but now holds plane 0's bytes, so only a hash check can
                    // catch it.
                    File.Copy(Path.Combine(dir, BraraRoDelivery.PlaneFileName(Key, 0)),
                        Path.Combine(dir, BraraRoDelivery.PlaneFileName(Key, 2)), true);
                    break;
                case "data":
                    // A single appended space is enough to change the data file's hash.
                    File.AppendAllText(Path.Combine(dir, $"sky-{Key}.speed.json"), " ");
                    break;
                case "not-delivered":
                    JsonNode speed = JsonNode.Parse(File.ReadAllText(manifest))!;
                    speed["speedData"]!["deliveredToClients"] = false;
                    File.WriteAllText(manifest, speed.ToJsonString());
                    break;
                case "missing-plane":
                    // Deletes plane 3, the RGBAHalf plane, leaving its .meta in place.
                    File.Delete(Path.Combine(dir, BraraRoDelivery.PlaneFileName(Key, 3)));
                    break;
            }

            IReadOnlyList<string> errors = SkySpeedDeliver.ValidateRecord(manifest);
            // At least one reported error must contain the fragment; all errors are joined into
            // the failure message.
            Assert.That(errors, Has.Some.Contains(fragment), string.Join(" | ", errors));
        }

        // -----------------------------------------------------------
        [Test]
        public void Cli_SpeedDeliver_RunsAndNeedsThePack()
        {
            string dir = SectorDir("cli");
            // Both runs share these writers, so the second run's error text accumulates after the
            // first run's output.
            StringWriter o = new StringWriter(), e = new StringWriter();

            // Exit code 0 means success; on failure the collected stderr becomes the assertion
            // message.
            Assert.That(SkyBakeCli.Run(new[]
            {
                "speed-deliver", "--recipe", Recipe,
                "--manifest", Path.Combine(dir, "manifest.json"), "--pack", _pack
            }, o, e), Is.EqualTo(0), e.ToString());
            // The stdout summary names the sector key and the profile.
            Assert.That(o.ToString(), Does.Contain("[speed-deliver] perekrestok: H1"));

            // Without --pack the command exits with 1 and writes a usage error.
            Assert.That(SkyBakeCli.Run(new[]
            {
                "speed-deliver", "--recipe", Recipe,
                "--manifest", Path.Combine(dir, "manifest.json")   // пак не задан
            }, o, e), Is.EqualTo(1));
            Assert.That(e.ToString(), Does.Contain("speed-deliver needs --manifest and --pack"));
        }

        [Test]
        public void DeliveryNames_MatchWhatSpeedPackWrites()
        {
            // имена и форматы планов в записи пака — ровно те, под которыми их ставит доставка
            using JsonDocument packRecord = JsonDocument.Parse(File.ReadAllBytes(Path.Combine(_pack, "speed-pack.json")));
            JsonElement[] packPlanes = packRecord.RootElement.GetProperty("planes").EnumerateArray().ToArray();
            Assert.That(packPlanes, Has.Length.EqualTo(BraraRoDelivery.PlaneCount));
            for (int i = 0; i < packPlanes.Length; i++)
            {
                Assert.That(packPlanes[i].GetProperty("file").GetString(), Is.EqualTo(BraraRoDelivery.PlaneFileName(Key, i)));
                // The pack's format estimate for each plane must equal the format that delivery
                // assigns to that index.
                Assert.That(packPlanes[i].GetProperty("compressedFormatEstimate").GetString(), Is.EqualTo(BraraRoDelivery.PlaneFormat(i)));
            }

            // имена файла данных и ассета плана
            Assert.That(BraraRoDelivery.DataFileName(Key), Is.EqualTo("sky-perekrestok.speed.json"));
            // The asset name is the plane file name without its .exr extension, as the p3 file
            // name in the guid test shows.
            Assert.That(BraraRoDelivery.PlaneAssetName(Key, 3), Is.EqualTo("speed-perekrestok-FullChannels-hybrid-p3"));
        }
    }
}
