/*
 * Checks that sky V7 inputs, loaded from per-sector recipe files in the build output, derive
 * engine recipe and options JSON matching fixtures kept in the repository. It also checks that the
 * input codec reproduces golden bytes and hashes, and that the recipe adapter picks, falls back on
 * and drops fields as expected. Derived JSON is checked by Compare and CompareObject, which walk
 * both documents together and collect path-tagged mismatches rather than stopping at the first
 * one. A number passes when its NormalizedDifference stays within DerivedNumberTolerance, and
 * every other value must match exactly; the comparer's own tests pin that tolerance from both
 * sides.
 */
using System.Linq;

using System.Text.Json;

using NUnit.Framework;

using ALRALOR.Shared.Sky.V5.Contracts;

using ALRALOR.Shared.Sky.V5.Identity;

using ALRALOR.Shared.Sky.V7.Adapters;

using ALRALOR.Shared.Sky.V7.Contracts;

using ALRALOR.Shared.Sky.V7.Derivation;

using ALRALOR.Shared.Sky.V7.Identity;

using ALRALOR.Shared.Sky.V7.Serialization;

using ALRALOR.Tools.SkyBake;



namespace ALRALOR.Shared.Tests.Sky.V7;

using Math = System.Math;



/// <summary>

/// Bench reference for the Input layer (RV_P15-05). Runtime data is untouched; snapshots live in src/shared/Tests/Fixtures/sky-v7/.

/// </summary>

[TestFixture]

public sealed class SkyV7EngineParamsTests

{

    /// <summary>
    /// Limit on NormalizedDifference for two derived numbers to count as equal. Because the divisor
    /// never drops below 1, this acts as an absolute limit of 1e-5 for values under 1 in magnitude
    /// and a relative one above. For example, 0.5 against 0.50002 gives 2e-5 and fails.
    /// </summary>
    private const double DerivedNumberTolerance = 1e-5;



    /// <summary>
    /// Test-case source for the per-sector tests; each name selects a recipe file and its matching
    /// fixture files.
    /// </summary>
    private static readonly string[] Sectors = { "perekrestok", "bridgeport", "severny", "tianya" };



    /// <summary>
    /// Fixtures are resolved from the source tree rather than the build output, so edited snapshots
    /// are read without a rebuild.
    /// </summary>
    internal static readonly string FixtureDir = Path.Combine(RepositoryRoot(), "src", "shared", "Tests", "Fixtures", "sky-v7");



    /// <summary>
    /// Recipes are read from the build output, so they must be copied there. InputOf reads the v7
    /// subfolder, while the adapter tests read the region recipes at this level.
    /// </summary>
    private static readonly string RecipeDir = Path.Combine(AppContext.BaseDirectory, "configs", "sky", "nachalo");



    /// <summary>
    /// Walks upward from the test output directory until it finds ALRALOR.sln. Fixtures
    /// and source scans are resolved from that point, not from the build output.
    /// </summary>
    private static string RepositoryRoot()

    {

        var directory = new DirectoryInfo(AppContext.BaseDirectory);



        while (directory is not null && !File.Exists(Path.Combine(directory.FullName, "ALRALOR.sln")))

        {

            directory = directory.Parent;

        }



        // If the walk passes the file-system root without finding the solution file, directory
        // becomes null and the throw fires.
        return directory?.FullName ?? throw new DirectoryNotFoundException("ALRALOR repository root not found from the test directory.");

    }



    /// <summary>
    /// Loads the per-sector V7 recipe and keeps only its Input, which is what every derivation and
    /// codec test feeds on.
    /// </summary>
    internal static SkyV7Input InputOf(string sector)

        => SkyV7RecipeLoader.Load(Path.Combine(RecipeDir, "v7", sector + ".json")).Input;



[Category("LeftOut")]
    [TestCaseSource(nameof(Sectors))]

    public void EngineRecipe_MatchesTheBenchReference(string sector)

    {

        var actual = SkyV7EngineParams.Derive(InputOf(sector));



        // The fixture still carries a top-level "key" naming the sector; the derived recipe must
        // not.
        using var expected = JsonDocument.Parse(File.ReadAllText(Path.Combine(FixtureDir, $"recipe_{sector}.json")));

        using var actualDocument = JsonDocument.Parse(actual.RecipeJson);



        Assert.That(actualDocument.RootElement.TryGetProperty("key", out _), Is.False, "the engine recipe carries no sector name");



        var mismatches = new List<string>();

        // ignoreTopLevel drops "key" only from the expected set and only at the root, so a "key"
        // in the derived output would still be reported as unexpected.
        CompareObject(expected.RootElement, actualDocument.RootElement, "$", mismatches, ignoreTopLevel: "key");



        // Only the first 40 mismatches go into the failure message, to keep it readable when a
        // whole branch diverges.
        Assert.That(mismatches, Is.Empty, string.Join("\n", mismatches.Take(40)));

    }



[Category("LeftOut")]
    [TestCaseSource(nameof(Sectors))]

    public void EngineRecipe_NumericValuesMatchTheBenchAcrossRuntimes(string sector)

    {

        // Removes the sector key by exact text, which relies on the fixture writing it as
        // "key":"<sector>", with no spaces. Otherwise the key survives and is reported as missing,
        // because this path passes no ignoreTopLevel.
        var expected = File.ReadAllText(Path.Combine(FixtureDir, $"recipe_{sector}.json")).Replace($"\"key\":\"{sector}\",", "", StringComparison.Ordinal);

        var actual = SkyV7EngineParams.Derive(InputOf(sector)).RecipeJson;

        var mismatches = ComparisonMismatches(expected, actual);



        Assert.That(mismatches, Is.Empty, string.Join("\n", mismatches.Take(40)));

    }



[Category("LeftOut")]
    [TestCaseSource(nameof(Sectors))]

    public void EngineOptions_MatchTheBenchLook(string sector)

    {

        var actual = SkyV7EngineParams.Derive(InputOf(sector));

        // Only severny has an options fixture. Every other sector must derive an empty object,
        // since any property in its OptionsJson would be reported as unexpected.
        using var expected = JsonDocument.Parse(sector == "severny"
            ? File.ReadAllText(Path.Combine(FixtureDir, "opts_severny.json"))
            : "{}");

        using var actualDocument = JsonDocument.Parse(actual.OptionsJson);

        var mismatches = new List<string>();



        CompareObject(expected.RootElement, actualDocument.RootElement, "$", mismatches);



        Assert.That(mismatches, Is.Empty, string.Join("\n", mismatches));

    }



    [TestCase("perekrestok", "IonizationFront")]

    [TestCase("bridgeport", "ShockVeil")]

    [TestCase("severny", "wings")]

    [TestCase("tianya", "SerpentineVeil")]

    public void LookKey_ComesFromInputData(string sector, string look)

    {

        // The look key must come from the loaded input data, with each sector paired to the look
        // named in its test case.
        Assert.That(SkyV7EngineParams.Derive(InputOf(sector)).LookKey, Is.EqualTo(look));

    }



    [TestCaseSource(nameof(Sectors))]

    public void Derivation_IsTheSameAfterTheWireRoundTrip(string sector)

    {

        var input = InputOf(sector);

        // Encodes the input to bytes and decodes it back, giving a second input that derivation
        // must not be able to tell apart from the first.
        var replayed = SkyV7InputCodec.Deserialize(SkyV7InputCodec.Serialize(input));



        var before = SkyV7EngineParams.Derive(input);

        var after = SkyV7EngineParams.Derive(replayed);



        // Exact string equality on all three outputs, not the tolerant comparer: the round trip
        // must reproduce the input, not merely come close to it.
        Assert.That((after.RecipeJson, after.OptionsJson, after.LookKey), Is.EqualTo((before.RecipeJson, before.OptionsJson, before.LookKey)));

    }



[Category("LeftOut")]
    [Test]

    public void ProductionSources_HaveNoSectorKeyConditions()

    {

        // Only the Delivery folder may name sectors; every other V7 source must take its look from data.

        string[] forbidden = { "perekrestok", "bridgeport", "severny", "tianya", "Перекрёст", "Бриджпорт", "Северн", "Тянь", "SectorId", "SectorKey", "sectorKey", "ScopeKey" };

        // The trailing separator makes the prefix test match only files inside the Delivery
        // folder, not a sibling folder whose name merely starts with Delivery.
        var delivery = Path.Combine(RepositoryRoot(), "src", "shared", "Sky", "V7", "Delivery") + Path.DirectorySeparatorChar;



        foreach (var file in Directory.EnumerateFiles(Path.Combine(RepositoryRoot(), "src", "shared", "Sky", "V7"), "*.cs", SearchOption.AllDirectories))

        {

            if (file.StartsWith(delivery, StringComparison.OrdinalIgnoreCase))

            {

                continue;

            }



            var source = File.ReadAllText(file);



            foreach (var word in forbidden)

            {

                // The containment check ignores case, so it also catches lower-case and camel-case
                // spellings of each forbidden word.
                Assert.That(source, Does.Not.Contain(word).IgnoreCase, $"{file} mentions «{word}».");

            }

        }

    }



    [Test]

    public void Adapter_PicksOwnIlluminatorElsePrimaryStar()

    {

        var severny = SkyRecipeJson.Load(Path.Combine(RecipeDir, "severny.json")).Recipe;



        // Severny's recipe declares its own nebula illuminator, and the adapter must take its
        // direction as-is.
        Assert.That(InputOf("severny").Illuminator.Direction, Is.EqualTo(severny.Nebula!.Illuminator!.Direction));



        var perekrestok = SkyRecipeJson.Load(Path.Combine(RecipeDir, "perekrestok.json")).Recipe;

        // Single throws unless exactly one celestial object carries the primary id, so a missing
        // or duplicated primary star fails here rather than later.
        var sun = perekrestok.CelestialObjects.Single(o => o.Id == perekrestok.Lighting.PrimaryCelestialObjectId);

        Assert.That(perekrestok.Nebula!.Illuminator, Is.Null);

        // Perekrestok has no nebula illuminator, so the adapter must fall back to the primary star
        // for both direction and temperature.
        Assert.That(InputOf("perekrestok").Illuminator.Direction, Is.EqualTo(sun.Direction));

        Assert.That(InputOf("perekrestok").Illuminator.TemperatureKelvin, Is.EqualTo(sun.Emission.TemperatureKelvin));

    }



[Category("LeftOut")]
    [Test]

    public void Adapter_TakesStarsFromFamilyAndDerivedSector()

    {

        var input = InputOf("severny");



        var azure = NebulaPaletteCatalog.Azure;



        // Density and hot fraction come from the Azure palette family, not from per-sector data.
        Assert.That((input.Stars.Density, input.Stars.HotFraction), Is.EqualTo((azure.StarDensity, azure.HotFraction)));

        // The expected 64-bit seed is built from two 32-bit halves: the first value fills the low
        // half and the second is shifted into the high half.
        Assert.That(input.Stars.Seed, Is.EqualTo(2423431227UL | (1068572059UL << 32)), "seed of the bench starField");



        // ShapeSeed is nullable, so the tuple casts its expected value to ulong? for the equality
        // to compare like with like.
        Assert.That((input.RegionSeed, input.ShapeSeed, input.SectorSeed), Is.EqualTo((202UL, (ulong?)311UL, 1UL)));

        // EquivalentTo ignores order, so only the set of object ids is pinned.
        Assert.That(input.CelestialObjects.Select(o => o.Id), Is.EquivalentTo(new[] { "sun:main", "planet:main" }));

    }



    [Test]

    public void Adapter_ExcludedRecipeFields_ChangeNeitherHashNorDerivation()

    {

        var source = SkyRecipeJson.Load(Path.Combine(RecipeDir, "tianya.json")).Recipe;

        // Copies the tianya recipe but changes the id string, the revision string, the faint star
        // field and the provenance, and passes null in two positional slots. None of these changes
        // may reach the V7 input.
        var far = new SectorVisualRecipe(

            source.SchemaVersion,

            source.ComponentVersion,

            source.PaletteVersion,

            source.SemanticsVersion,

            source.AnimationVersion,

            "sector:elsewhere/other",

            source.RegionSeed,

            source.SectorSeed,

            "other-revision-r99",

            source.BackgroundProfile,

            source.SmoothBackground,

            new FaintStarField(7, 10, 0, 9),

            source.BrightStars,

            source.CelestialObjects,

            source.BackgroundLandmarks,

            source.BackgroundModifiers,

            source.Lighting,

            source.Composition,

            new SkyProvenance(new[] { new SkySourceProvenance("source:other", "v9", "content", "origin", "LicenseRef-X") }, new[] { new SkyLicenseRecord("LicenseRef-X", "notice.txt", "visual-data") }),

            source.Nebula,

            null,

            source.BraraRo,

            source.Galaxies,

            null);

        // Establishes the premise that the source recipe carries constellations while the copy is
        // built with null slots.
        Assert.That(source.Constellations, Is.Not.Null, "the region recipe declares constellations");



        var near = SkyV7InputAdapter.FromRecipe(source, SkyV7Look.Archetype, wings: null, speedSetId: "none");

        var remote = SkyV7InputAdapter.FromRecipe(far, SkyV7Look.Archetype, wings: null, speedSetId: "none");

        // Equal canonical bytes mean equal input hashes. The derived recipe is then compared as
        // exact text as well.
        Assert.That(SkyV7InputCodec.Serialize(remote), Is.EqualTo(SkyV7InputCodec.Serialize(near)));

        Assert.That(SkyV7EngineParams.Derive(remote).RecipeJson, Is.EqualTo(SkyV7EngineParams.Derive(near).RecipeJson));

    }



    [Test]

    public void Adapter_RejectsInvalidLookWithReason()

    {

        var recipe = SkyRecipeJson.Load(Path.Combine(RecipeDir, "bridgeport.json")).Recipe;

        // Asking bridgeport for the bipolar-wings look must fail validation, and the error list
        // must carry the InvalidLook code so callers can see why.
        var error = Assert.Throws<SkyContractValidationException>(() =>

            SkyV7InputAdapter.FromRecipe(recipe, SkyV7Look.BipolarWings, SevernyWings, "none"));



        Assert.That(error!.Validation.Errors.Select(e => e.Code), Does.Contain(SkyV7InputCodes.InvalidLook));

    }



    /// <summary>
    /// Wings argument for the rejection test; that test only checks that validation fails, not any
    /// of these values.
    /// </summary>
    private static readonly SkyV7Wings SevernyWings = new(0.37, 2, 1, -35);



    [TestCase("perekrestok", "47e7adf1ed4cae6e11388ab5b34f9dca4b91bd401d19681e8d0feb5ca1043c16")]

    [TestCase("bridgeport", "5c259d49dc14f1b23a65171b74e3194db0186fc543e8f7d081b8a52816abc4f1")]

    [TestCase("severny", "f930fc350275e61d1ea24006a4d6da6f26923daab246e37eb00544a7cedd0dc3")]

[Category("LeftOut")]
    [TestCase("tianya", "d0b463c77b9ffbe0fcddf9cc6efd33c7359e19830bc9de0ec1ba85bc53cb6373")]

    public void SectorInput_MatchesGoldenBytesAndHash(string sector, string hash)

    {

        var bytes = SkyV7InputCodec.Serialize(InputOf(sector));

        // Logs the record size and hash to the live progress output, which helps when a golden
        // value must be refreshed after an intended change.
        TestContext.Progress.WriteLine($"SkyV7Input {sector}: {bytes.Length} байт, {SkyV7InputHash.FromCanonicalBytes(bytes)}");



        // The byte-for-byte check against the .bin fixture comes first, so a hash mismatch below
        // can be traced to a concrete byte change.
        Assert.That(bytes, Is.EqualTo(File.ReadAllBytes(Path.Combine(FixtureDir, $"input_{sector}.bin"))));

        Assert.That(SkyV7InputHash.FromCanonicalBytes(bytes).Value, Is.EqualTo(hash));

        // Derive must report the same hash as hashing the canonical bytes directly, so both routes
        // agree on one identity.
        Assert.That(SkyV7EngineParams.Derive(InputOf(sector)).InputHash, Is.EqualTo(hash));

        Assert.That(bytes.Length, Is.LessThanOrEqualTo(SkyV7InputCodec.MaxRecordBytes));

        // Hashing the decoded input with Of must match hashing the raw bytes with
        // FromCanonicalBytes, so the codec loses nothing that the hash covers.
        Assert.That(SkyV7InputHash.Of(SkyV7InputCodec.Deserialize(bytes)).Value, Is.EqualTo(hash));

    }



    /// <summary>
    /// Each pair stays within tolerance. A last-digit change gives about 1e-16, and -0.0 against
    /// 0.0 gives 0. 1e-300 and 5e-324 pass because the divisor is floored at 1, and 0.5 against
    /// 0.500000000001 gives 1e-12.
    /// </summary>
    [TestCase("{\"n\":3.230981766299322}", "{\"n\":3.2309817662993217}")]

    [TestCase("{\"n\":-0.75}", "{\"n\":-0.7500000000000001}")]

    [TestCase("{\"n\":1e-300}", "{\"n\":1.0000000000000002e-300}")]

    [TestCase("{\"n\":0.0}", "{\"n\":-0.0}")]

    [TestCase("{\"n\":0.5}", "{\"n\":0.500000000001}")]

    [TestCase("{\"n\":0.0}", "{\"n\":5e-324}")]

    public void DerivedJsonComparison_AcceptsSubToleranceNoise(string expected, string actual)

        => Assert.That(ComparisonMismatches(expected, actual), Is.Empty);



    /// <summary>
    /// Each pair must produce a mismatch. 0.00002 over 0.0 and 20 over 1000020 both come to about
    /// 2e-5. Anything with 1e309 fails because it cannot be read as a finite double. Booleans,
    /// strings and null are compared as raw text, arrays by position and length, and objects by
    /// their key sets.
    /// </summary>
    [TestCase("{\"n\":0.5}", "{\"n\":0.50002}")]

    [TestCase("{\"n\":0.0}", "{\"n\":0.00002}")]

    [TestCase("{\"n\":1000000.0}", "{\"n\":1000020.0}")]

    [TestCase("{\"n\":0.5}", "{\"n\":1e309}")]

    [TestCase("{\"n\":1e309}", "{\"n\":0.5}")]

    [TestCase("{\"n\":1e309}", "{\"n\":1e309}")]

    [TestCase("{\"tag\":\"sky\"}", "{\"tag\":\"Sky\"}")]

    [TestCase("{\"ok\":true}", "{\"ok\":false}")]

    [TestCase("{\"ok\":true}", "{\"ok\":1}")]

    [TestCase("{\"n\":null}", "{\"n\":0}")]

    [TestCase("{\"noise\":[1,2]}", "{\"noise\":[2,1]}")]

    [TestCase("{\"noise\":[1,2]}", "{\"noise\":[1]}")]

    [TestCase("{\"n\":0.5}", "{}")]

    [TestCase("{}", "{\"extra\":0.5}")]

    public void DerivedJsonComparison_RejectsOutOfContractChange(string expected, string actual)

        => Assert.That(ComparisonMismatches(expected, actual), Is.Not.Empty);



    [Test]

    public void DerivedComparison_RejectsMinimalMeaningfulRecipeStep()

    {

        var baseInput = InputOf("perekrestok");

        var original = baseInput.Shape;

        // A record copy that moves only the nebula azimuth by 0.1 degrees and keeps every other
        // shape field unchanged.
        var candidateInput = baseInput with

        {

            Shape = new NebulaShape

            {

                AzimuthDegrees = original.AzimuthDegrees + 0.1,

                ElevationDegrees = original.ElevationDegrees,

                Distance = original.Distance,

                EdgeAngleDegrees = original.EdgeAngleDegrees,

                BendAmplitude = original.BendAmplitude,

                BendHalfWaves = original.BendHalfWaves,

            }

        };



        var reference = SkyV7EngineParams.Derive(baseInput).RecipeJson;

        var candidate = SkyV7EngineParams.Derive(candidateInput).RecipeJson;



        using var expected = JsonDocument.Parse(reference);

        using var actualDocument = JsonDocument.Parse(candidate);

        // The first component of "center" serves as the probe value for how far the step moved the
        // derived recipe.
        var center = expected.RootElement.GetProperty("center")[0].GetDouble();

        var shiftedCenter = actualDocument.RootElement.GetProperty("center")[0].GetDouble();

        var relativeChange = NormalizedDifference(center, shiftedCenter);



        TestContext.Progress.WriteLine($"Шаг рецепта 0,1°: нормированное изменение {relativeChange:R}");



        Assert.That(ComparisonMismatches(reference, candidate), Is.Not.Empty);

        // The step must land at least 100 times above the tolerance, that is above 1e-3
        // normalised, so the tolerance cannot hide a real recipe change.
        Assert.That(relativeChange, Is.GreaterThan(DerivedNumberTolerance * 100), "осмысленный шаг рецепта должен оставаться минимум в 100 раз выше допуска");

    }



[Category("LeftOut")]
    [Test]

    public void DerivedComparison_AcceptsReorderedFloatOperations()

    {

        using var reference = JsonDocument.Parse(File.ReadAllText(Path.Combine(FixtureDir, "recipe_severny.json")));

        var starUnit = reference.RootElement.GetProperty("v4").GetProperty("starUnit");

        var red = starUnit[0].GetSingle();

        var green = starUnit[1].GetSingle();

        var blue = starUnit[2].GetSingle();



        // Float addition is not associative, so grouping the same three products two ways can
        // differ in the last bits. That difference is the noise the comparer must accept.
        var leftGrouped = red * 0.2126f + green * 0.7152f + blue * 0.0722f;

        var rightGrouped = red * 0.2126f + (green * 0.7152f + blue * 0.0722f);

        var relativeNoise = NormalizedDifference(leftGrouped, rightGrouped);

        var expected = "{\"n\":" + leftGrouped.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + "}";

        var actual = "{\"n\":" + rightGrouped.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + "}";



        // Guards the probe itself: if both groupings came out equal, the test would prove nothing
        // about the tolerance.
        Assert.That(leftGrouped, Is.Not.EqualTo(rightGrouped), "проба должна действительно создавать шум от перестановки float-операций");

        TestContext.Progress.WriteLine($"Перестановка float-операций: нормированное изменение {relativeNoise:R}");

        Assert.That(ComparisonMismatches(expected, actual), Is.Empty);

        // The noise must stay at least 10 times below the tolerance, under 1e-6 normalised, so the
        // tolerance keeps a margin on both sides.
        Assert.That(relativeNoise, Is.LessThan(DerivedNumberTolerance / 10), "шум перестановки float-операций должен оставаться минимум в 10 раз ниже допуска");

    }



    /// <summary>
    /// Parses both texts and compares them from the root path "$". The root may be of any kind, and
    /// nothing is ignored at any level.
    /// </summary>
    private static List<string> ComparisonMismatches(string expected, string actual)

    {

        using var expectedDocument = JsonDocument.Parse(expected);

        using var actualDocument = JsonDocument.Parse(actual);

        var mismatches = new List<string>();



        Compare(expectedDocument.RootElement, actualDocument.RootElement, "$", mismatches);



        return mismatches;

    }



    /// <summary>
    /// Absolute difference divided by the larger magnitude, with the divisor floored at 1 so values
    /// near zero are not blown up. For example, 1000000 against 1000020 gives 20 / 1000020, about
    /// 2e-5.
    /// </summary>
    private static double NormalizedDifference(double x, double y)

        => Math.Abs(x - y) / Math.Max(1, Math.Max(Math.Abs(x), Math.Abs(y)));



    /// <summary>
    /// Compares keys as sets, so property order does not matter. A non-object actual gives one
    /// mismatch and skips its whole subtree.
    /// </summary>
    private static void CompareObject(JsonElement expected, JsonElement actual, string path, List<string> mismatches, string? ignoreTopLevel = null)

    {

        if (actual.ValueKind != JsonValueKind.Object)

        {

            mismatches.Add($"{path}: expected an object, got {actual.ValueKind}");

            return;

        }



        var e = expected.EnumerateObject().Select(p => p.Name).Where(k => k != ignoreTopLevel).ToHashSet();

        var a = actual.EnumerateObject().Select(p => p.Name).ToHashSet();



        // Missing and unexpected keys are reported before recursing, and only shared keys are
        // compared further.
        foreach (var missing in e.Except(a)) mismatches.Add($"{path}.{missing}: missing");

        foreach (var extra in a.Except(e)) mismatches.Add($"{path}.{extra}: unexpected");

        foreach (var key in e.Intersect(a))

        {

            // ignoreTopLevel is not passed down, so a nested property named the same way is
            // compared normally.
            Compare(expected.GetProperty(key), actual.GetProperty(key), $"{path}.{key}", mismatches);

        }

    }



    private static void Compare(JsonElement expected, JsonElement actual, string path, List<string> mismatches)

    {

        // The expected value's kind picks the rule, and each branch checks that the actual value
        // has a matching kind.
        switch (expected.ValueKind)

        {

            case JsonValueKind.Object:

                CompareObject(expected, actual, path, mismatches);

                break;



            case JsonValueKind.Array:

                // A type or length mismatch gives one entry and no per-element detail, because
                // positions could not be paired safely.
                if (actual.ValueKind != JsonValueKind.Array || actual.GetArrayLength() != expected.GetArrayLength())

                {

                    mismatches.Add($"{path}: array length {expected.GetArrayLength()} expected");

                    break;

                }



                var index = 0;

                // Elements are paired by position, so a reordered array such as [1,2] against
                // [2,1] fails at index 0.
                foreach (var (x, y) in expected.EnumerateArray().Zip(actual.EnumerateArray()))

                {

                    Compare(x, y, $"{path}[{index++}]", mismatches);

                }



                break;



            case JsonValueKind.Number:

                if (actual.ValueKind != JsonValueKind.Number)

                {

                    mismatches.Add($"{path}: expected a number, got {actual.ValueKind}");

                    break;

                }



                // A number that does not read as a finite double, such as 1e309, is reported even
                // when both sides hold the same text.
                if (!expected.TryGetDouble(out var x2) || !actual.TryGetDouble(out var y2) || double.IsNaN(x2) || double.IsInfinity(x2) || double.IsNaN(y2) || double.IsInfinity(y2))

                {

                    mismatches.Add($"{path}: finite derived numbers required");

                    break;

                }



                // Only differences above the tolerance are reported, and the message shows both
                // values in round-trip form.
                if (NormalizedDifference(x2, y2) > DerivedNumberTolerance)

                {

                    mismatches.Add($"{path}: {y2.ToString("R", System.Globalization.CultureInfo.InvariantCulture)} != {x2.ToString("R", System.Globalization.CultureInfo.InvariantCulture)}");

                }



                break;



            default:

                // Strings, booleans and null must match as raw JSON text, so true against 1 and
                // null against 0 both fail.
                if (expected.GetRawText() != actual.GetRawText())

                {

                    mismatches.Add($"{path}: {actual.GetRawText()} != {expected.GetRawText()}");

                }



                break;

        }

    }

}
