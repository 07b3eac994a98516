/*
 * Tests the sky sector loaders against committed configuration files and against JSON built from a
 * template. V6 sector files are checked through the V5 generation input fingerprints, and V7 files
 * through the bytes of their serialized input compared with golden fixtures. Rejection tests
 * change one template argument, place the V7 file in a fresh temporary tree next to copied V6
 * files, and assert on the message of the thrown SkyRecipeException. The Doppler test edits the
 * copied V6 file between loads to see how the recipe feeds the V7 input.
 */
using System;
using System.IO;
using System.Text.Json.Nodes;
using NUnit.Framework;
using ALRALOR.Shared.Sky.V7.Serialization;
using ALRALOR.Tools.SkyBake;

namespace ALRALOR.Shared.Tests.Sky.V7;

/// <summary>
/// The committed v7 description files reproduce the golden V6 inputs bit for
/// bit, wings on a wingless archetype are rejected, and
/// the strict reader rejects every drift of the file contract. Each rejection
/// test feeds its own copy of the directory so a broken file can never poison
/// another test of the fixture.
/// </summary>
[TestFixture]
public sealed class SkyV7RecipeLoaderTests
{
    /// <summary>
    /// Resolved from the build output: V6 sector files and region.json sit directly here, V7 files
    /// in its v7 subdirectory.
    /// </summary>
    static readonly string RecipeDir = Path.Combine(AppContext.BaseDirectory, "configs", "sky", "nachalo");

    // The fields every rejection test keeps valid so that one, and only one,
    // violation decides its fate.
    const string GoodWings = """
        "wings": { "lobeSeparation": 0.37, "gain": 2, "formScale": 1.0, "tiltDegrees": -35 }
        """;

    /// <summary>
    /// Each case loads a V6 sector file, derives the V5 generation input from its recipe and
    /// compares four input hashes plus the SHA-256 of the sector and region files; the region SHA
    /// is the same in all four cases, so every sector resolves to a region file with identical
    /// bytes.
    /// </summary>
    [Category("LeftOut")]
    [TestCase("perekrestok",
        "f30e2e94d28ccdcd05c6bc723019369fb85a8d2538683e781fae8edff117282d",
        "c5151006ddafaa9c54395573e8191baca2b4311183b99025b95edd31b8af8db2",
        "6d7e03c65d391d6879b513a4bf7b41aed28d026e5b40576c7e2d22960b382a1a",
        "ffdf8840b1db93b36510729506e678a452988eb8f636c27444224cb3711505d1",
        "bd2846586d7aea5428ea374e424d6e0f1a513be2aad7ead9205aece2e1b8a9a4",
        "03bc875fb2ae488341ad6c683532095f6536b80109650e7b6ec0e435cce74b53")]
    [TestCase("bridgeport",
        "18e99cc2427b9d8d301c00ce1162d09f123f80ae32abe8ae796f8d6ebee04859",
        "ed6c0b20d60e010aa1e663750fecdd143a51d35a02703723ea0a2e230dce028c",
        "88b7898e9ed07c1293f1dffa1501daaa1ca35b2370b548360c8df92ede040066",
        "55a6bbd9969e37abeeff2977db70755d7e8eace152c79e56a3d4747cf195eaa5",
        "44cf8229f13c8a8f5d3422d39cc05fc9133dcd66f174cce8266dcc2c47eb0574",
        "03bc875fb2ae488341ad6c683532095f6536b80109650e7b6ec0e435cce74b53")]
    [TestCase("severny",
        "ed83c1d16c1ac8770b622ca33c9ed5925e3d4a689b8c61901b0886fae55f2777",
        "bfe2f2b9a540f6eaa9d3e737d4372e5bd575ba7fb4168e290792fb1918724718",
        "281b13e20d7df446a7fff872305cdc4b31843b30be92734b88b46bbda4b49e80",
        "ac691c9dc0738bc12b30831c98dc86c3b68b84a1aaf81a0fd9225ad2348bff71",
        "af95450c1e7dfd0f60b273eef18b602a565f0ec15becc6744eaa37142ba931ea",
        "03bc875fb2ae488341ad6c683532095f6536b80109650e7b6ec0e435cce74b53")]
    [TestCase("tianya",
        "aa57c4be89bcf1117db9ac9a199a368dec213472e23f54fb55cdf7354f729cf7",
        "5214d156c1c1f83ce65e35191834c20fe2cebb0a3d76022fa9f6d6e5cba1fb94",
        "ec535c3e4085a71b832136aa0a44fa84b1416b6e07ca69fe17133a5c953e95f6",
        "928969bbf3a09d69508148256b0a6ea45476c15076009abeb3bdd41963222c2c",
        "817b00fdfef7e79cdf06a294bb0ed56fc95be433b82dd50ffb9af3b11b3a65d9",
        "03bc875fb2ae488341ad6c683532095f6536b80109650e7b6ec0e435cce74b53")]
    public void V6Recipe_FingerprintsAreUnchangedByTheParserMove(
        string sector, string recipeHash, string backgroundHash, string starHash, string objectsHash,
        string sectorFileSha, string regionFileSha)
    {
        var file = SkyRecipeJson.Load(Path.Combine(RecipeDir, sector + ".json"));
        var input = ALRALOR.Shared.Sky.V5.Identity.SkyGenerationInput.Create(file.Recipe);
        Assert.That(input.SectorVisualRecipeHash.Value, Is.EqualTo(recipeHash));
        Assert.That(input.SmoothBackgroundInputHash.Value, Is.EqualTo(backgroundHash));
        Assert.That(input.StarCatalogInputHash.Value, Is.EqualTo(starHash));
        Assert.That(input.CelestialObjectsInputHash.Value, Is.EqualTo(objectsHash));
        Assert.That(file.SectorFileSha256, Is.EqualTo(sectorFileSha));
        Assert.That(file.RegionFileSha256, Is.EqualTo(regionFileSha));
    }

    /// <summary>The v7 sector file loads into exactly the golden serialized
    /// input of each browser sector, and carries a 64-character textual
    /// fingerprint.</summary>
    [Category("LeftOut")]
    [TestCase("perekrestok")]
    [TestCase("bridgeport")]
    [TestCase("severny")]
    [TestCase("tianya")]
    public void V7File_LoadsIntoTheGoldenInput(string sector)
    {
        var file = SkyV7RecipeLoader.Load(Path.Combine(RecipeDir, "v7", sector + ".json"));
        // The golden bytes come from the fixture directory of SkyV7EngineParamsTests, so any
        // change in file format, loader or codec that alters a single byte fails here; 64
        // characters is the hex length of a 32-byte SHA-256 digest.
        byte[] golden = File.ReadAllBytes(Path.Combine(SkyV7EngineParamsTests.FixtureDir, "input_" + sector + ".bin"));
        Assert.That(SkyV7InputCodec.Serialize(file.Input), Is.EqualTo(golden));
        Assert.That(file.Recipe.SectorKey, Is.EqualTo(sector));
        Assert.That(file.FileSha256, Has.Length.EqualTo(64));
    }

    /// <summary>The description keeps the authored wing geometry of Frame 2.</summary>
    [Test]
    public void V7File_Severny_CarriesTheWingsOfFrame2()
    {
        // These values equal the ones in GoodWings, so the sandbox template mirrors the committed
        // severny description.
        var input = SkyV7RecipeLoader.Load(Path.Combine(RecipeDir, "v7", "severny.json")).Input;
        Assert.That(input.Look, Is.EqualTo(ALRALOR.Shared.Sky.V7.Contracts.SkyV7Look.BipolarWings));
        Assert.That(input.Wings, Is.EqualTo(new ALRALOR.Shared.Sky.V7.Contracts.SkyV7Wings(
            .37, 2.0, 1.0, -35.0)));
        Assert.That(input.SpeedSetId, Is.EqualTo("none"));
    }

    // ---- strict reading, one rejection per violation ---------------

    static string V7Json(
        string recipe = "../severny.json",
        string format = "u2.sky.sector-v7.v1",
        string look = "BipolarWings",
        string? wings = GoodWings,
        string extra = "") => $$"""
        { "format": "{{format}}", "recipe": "{{recipe}}", "notes": "тест", "look": "{{look}}", {{(wings == null ? "" : wings + ", ")}}"speedSet": "none"{{extra}} }
        """;

    /// <summary>
    /// A random GUID per call keeps repeated or parallel tests from sharing files. The V7 file is
    /// written to root/v7/sector.json so a reference of ../severny.json reaches the copied sibling;
    /// only region.json, severny.json and bridgeport.json are copied, so any other name such as
    /// ../nowhere.json points at a missing file. The caller must delete the tree.
    /// </summary>
    static string Sandbox(string v7Json)
    {
        string root = Path.Combine(AppContext.BaseDirectory, "sky-v7-loader-tmp", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(root, "v7"));
        foreach (string fileName in new[] { "region.json", "severny.json", "bridgeport.json" })
            File.Copy(Path.Combine(RecipeDir, fileName), Path.Combine(root, fileName));
        string path = Path.Combine(root, "v7", "sector.json");
        File.WriteAllText(path, v7Json);
        return path;
    }

    static string LoadError(string v7Json)
    {
        string path = Sandbox(v7Json);
        try
        {
            // Assert.Throws demands exactly SkyRecipeException, not a subclass or another error,
            // and returns it so callers can check which field the message names.
            return Assert.Throws<SkyRecipeException>(
                () => SkyV7RecipeLoader.Load(path))!.Message;
        }
        finally
        {
            // Two GetDirectoryName calls strip sector.json and v7 to reach the sandbox root; being
            // in finally, the delete runs even when the assertion fails.
            Directory.Delete(Path.GetDirectoryName(Path.GetDirectoryName(path))!, recursive: true);
        }
    }

    [Test]
    public void Sandbox_ValidFileLoads()
    {
        string path = Sandbox(V7Json());
        try
        {
            Assert.That(SkyV7RecipeLoader.Load(path).Input.Look,
                Is.EqualTo(ALRALOR.Shared.Sky.V7.Contracts.SkyV7Look.BipolarWings));
        }
        finally
        {
            Directory.Delete(Path.GetDirectoryName(Path.GetDirectoryName(path))!, recursive: true);
        }
    }

    [Test]
    public void DopplerRecipe_RollbackChangesCanonicalInputAndSurvivesWire()
    {
        // The V7 file stays fixed while the copied severny.json is rewritten, and each later Load
        // must see the new content for the comparisons below to differ.
        string path = Sandbox(V7Json());
        string root = Path.GetDirectoryName(Path.GetDirectoryName(path))!;
        string v6Path = Path.Combine(root, "severny.json");
        try
        {
            var document = JsonNode.Parse(File.ReadAllText(v6Path))!;
            byte[] baseline = SkyV7InputCodec.Serialize(SkyV7RecipeLoader.Load(path).Input);
            document["doppler"] = JsonNode.Parse("""{"id":"default","version":1,"rollback":false}""");
            File.WriteAllText(v6Path, document.ToJsonString());
            byte[] neutral = SkyV7InputCodec.Serialize(SkyV7RecipeLoader.Load(path).Input);
            document["doppler"]!["rollback"] = true;
            File.WriteAllText(v6Path, document.ToJsonString());
            byte[] enabled = SkyV7InputCodec.Serialize(SkyV7RecipeLoader.Load(path).Input);
            // A Doppler block with rollback off already changes the serialized input, so its
            // presence is encoded and not only the flag; rollback on changes it again, and the
            // enabled input must survive a serialize, deserialize, serialize round trip unchanged.
            Assert.That(neutral, Is.Not.EqualTo(baseline));
            Assert.That(enabled, Is.Not.EqualTo(neutral));
            Assert.That(SkyV7InputCodec.Serialize(
                SkyV7InputCodec.Deserialize(enabled)), Is.EqualTo(enabled));
            // An explicit three-knot profile must round trip through the full V5 recipe codec with
            // the third knot's gain of 3 intact, and its id must survive the V7 input codec.
            document["doppler"] = JsonNode.Parse("""
                {"id":"cold-front","version":2,"rollback":false,"knots":[
                {"log2D":-6,"red":1.3,"green":1,"blue":0.8,"gain":0.5},
                {"log2D":0,"red":1,"green":1,"blue":1,"gain":1},
                {"log2D":6,"red":0.8,"green":1,"blue":1.6,"gain":3}]}
                """);
            File.WriteAllText(v6Path, document.ToJsonString());
            var explicitProfile = SkyV7RecipeLoader.Load(path);
            var full = ALRALOR.Shared.Sky.V5.Serialization.SectorVisualRecipeBinaryCodec.Serialize(
                explicitProfile.Recipe.Recipe);
            var decoded = ALRALOR.Shared.Sky.V5.Serialization.SectorVisualRecipeBinaryCodec.Deserialize(full);
            Assert.That(decoded.Doppler!.Knots[2].Gain, Is.EqualTo(3));
            Assert.That(ALRALOR.Shared.Sky.V5.Serialization.SectorVisualRecipeBinaryCodec.Serialize(
                decoded), Is.EqualTo(full));
            Assert.That(SkyV7InputCodec.Deserialize(SkyV7InputCodec.Serialize(
                explicitProfile.Input)).Doppler!.Id, Is.EqualTo("cold-front"));
            // A null knot must be refused; then, with no knots, the id missing-profile is refused
            // although the knotless id default loaded earlier, so a knotless profile must name one
            // the loader knows.
            document["doppler"]!["knots"]![0] = null;
            File.WriteAllText(v6Path, document.ToJsonString());
            Assert.Throws<SkyRecipeException>(() => SkyV7RecipeLoader.Load(path));
            document["doppler"]!.AsObject().Remove("knots");
            document["doppler"]!["id"] = "missing-profile";
            File.WriteAllText(v6Path, document.ToJsonString());
            Assert.Throws<SkyRecipeException>(() => SkyV7RecipeLoader.Load(path));
        }
        finally
        {
            Directory.Delete(root, recursive: true);
        }
    }

    [Test]
    public void UnknownField_IsRejected()
    {
        Assert.That(LoadError(V7Json(extra: ", \"constellations\": true")), Does.Contain("constellations"));
    }

    [Test]
    public void UnknownFormat_IsRejected()
    {
        Assert.That(LoadError(V7Json(format: "u2.sky.sector-v7.v2")), Does.Contain("format"));
    }

    [Test]
    public void MissingRecipe_IsRejected()
    {
        Assert.That(LoadError(V7Json(recipe: "../nowhere.json")), Does.Contain("nowhere.json"));
    }

    /// <summary>
    /// Only a plain name directly under ../ is accepted: a name without the parent prefix, one two
    /// levels up, or one in a subdirectory of the parent are all refused, and the message names the
    /// recipe field.
    /// </summary>
    [TestCase("severny.json")]
    [TestCase("../../severny.json")]
    [TestCase("../sub/severny.json")]
    public void RecipeReference_MustBeAFileInTheParentDirectory(string reference)
    {
        Assert.That(LoadError(V7Json(recipe: reference)), Does.Contain("recipe"));
    }

    /// <summary>
    /// The template's BipolarWings look and GoodWings are otherwise valid, so only switching the
    /// recipe to bridgeport can raise the InvalidLook code here.
    /// </summary>
    [Test]
    public void WingsOnArchetypeWithoutV4Frame_AreRejected()
    {
        Assert.That(LoadError(V7Json(recipe: "../bridgeport.json")),
            Does.Contain(ALRALOR.Shared.Sky.V7.Contracts.SkyV7InputCodes.InvalidLook));
    }

    /// <summary>
    /// Dropping the wings block while keeping BipolarWings fails with the same InvalidLook code,
    /// not with a missing-field message.
    /// </summary>
    [Test]
    public void WingsLookWithoutParameters_IsRejected()
    {
        Assert.That(LoadError(V7Json(wings: null)),
            Does.Contain(ALRALOR.Shared.Sky.V7.Contracts.SkyV7InputCodes.InvalidLook));
    }

    /// <summary>
    /// Each wing parameter is required on its own: dropping only tiltDegrees must fail, and the
    /// message names that field.
    /// </summary>
    [Test]
    public void WingsWithAMissingParameter_AreRejected()
    {
        Assert.That(LoadError(V7Json(wings: "\"wings\": { \"lobeSeparation\": 0.37, \"gain\": 2, \"formScale\": 1.0 }")),
            Does.Contain("tiltDegrees"));
    }

    /// <summary>
    /// IgnoreCase lets the message spell the field as look or Look.
    /// </summary>
    [Test]
    public void UnknownLook_IsRejected()
    {
        Assert.That(LoadError(V7Json(look: "Butterfly")), Does.Contain("look").IgnoreCase);
    }
}
