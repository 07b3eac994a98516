/*
 * NUnit tests that follow a per-sector shadow fill colour from the JSON recipes through lighting
 * generation, input hashing, the binary codec, the validator and the objects-data writer. Recipes
 * are read from configs/sky/nachalo under the test binary's directory. WithFill rebuilds a
 * recipe's lighting with only the fill replaced, so each test compares a recipe against itself
 * with that one field changed. Chosen holds the expected fill for each sector key and is shared by
 * the first and last tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NUnit.Framework;
using ALRALOR.Shared.Sky.V5.Contracts;
using ALRALOR.Shared.Sky.V5.Generation;
using ALRALOR.Shared.Sky.V5.Identity;
using ALRALOR.Shared.Sky.V5.Serialization;
using ALRALOR.Shared.Tests.Sky.V5.Generation;
using ALRALOR.Tools.SkyBake;

namespace ALRALOR.Shared.Tests.Sky.V5.Bake
{
[TestFixture]
public sealed class ShadowFillTests
{
    private static readonly string RecipeDir = Path.Combine(
        AppContext.BaseDirectory, "configs", "sky", "nachalo");

    /// <summary>
    /// Expected fill for each sector; each key is also the recipe file name without ".json".
    /// </summary>
    private static readonly Dictionary<string, SkyColor> Chosen = new Dictionary<string, SkyColor>
    {
        ["perekrestok"] = new SkyColor(0.085, 0.060, 0.038),
        ["severny"] = new SkyColor(0.040, 0.065, 0.105),
        ["tianya"] = new SkyColor(0.095, 0.045, 0.035),
        ["bridgeport"] = new SkyColor(0.045, 0.080, 0.060),
    };

    private static SectorVisualRecipe Load(string key) =>
        SkyRecipeJson.Load(Path.Combine(RecipeDir, key + ".json")).Recipe;

    /// <summary>
    /// Copies primary object id, intensity, ambient colour, shadow strength, trilight and grading
    /// unchanged and sets only ShadowFill; passing null models a recipe that lacks the field.
    /// </summary>
    private static SectorVisualRecipe WithFill(SectorVisualRecipe r, SkyColor? fill)
    {
        var lit = r.Lighting;
        return CelestialObjectsGeneratorTests.With(r, r.CelestialObjects, new SceneLightingMetadata(
            lit.PrimaryCelestialObjectId, lit.PrimaryIntensity, lit.AmbientColor, lit.ShadowStrength)
        {
            AmbientTrilight = lit.AmbientTrilight,
            ColorGrading = lit.ColorGrading,
            ShadowFill = fill,
        });
    }

    [Test]
    public void EverySector_CarriesTheChosenShadowFill_IntoTheLight()
    {
        foreach (var (key, fill) in Chosen)
        {
            var recipe = Load(key);

            // Checking both the loaded recipe and the generated light shows whether loading or
            // generation lost the fill, and the key in the message names the failing sector.
            Assert.That(recipe.Lighting.ShadowFill, Is.EqualTo(fill), key);
            Assert.That(
                CelestialObjectsGenerator.Generate(recipe).Light.ShadowFill,
                Is.EqualTo(fill),
                key);
        }

        // A recipe without the field keeps none — not the ambient dimmed.
        Assert.That(
            CelestialObjectsGenerator.Generate(WithFill(Load("tianya"), null)).Light.ShadowFill,
            Is.Null,
            "no field — no fill");
    }

    [Test]
    public void ShadowFill_IsObjectsInputNotBackgroundInput()
    {
        var recipe = Load("perekrestok");
        var original = SkyGenerationInput.Create(recipe);

        // Both a different fill and a removed fill must change the objects hash. The background
        // hash must stay equal, so the fill never feeds the background input.
        foreach (var lit in new[]
                 {
                     WithFill(recipe, new SkyColor(0.10, 0.10, 0.10)),
                     WithFill(recipe, null),
                 })
        {
            var changed = SkyGenerationInput.Create(lit);

            Assert.That(
                changed.CelestialObjectsInputHash,
                Is.Not.EqualTo(original.CelestialObjectsInputHash));
            Assert.That(changed.SmoothBackgroundInputHash, Is.EqualTo(original.SmoothBackgroundInputHash));
        }
    }

    [Test]
    public void BinaryCodec_RoundTripsTheShadowFill_AndRecipesWithoutItKeepTheirLength()
    {
        var recipe = Load("severny");
        var bytes = SectorVisualRecipeBinaryCodec.Serialize(recipe);

        var back = SectorVisualRecipeBinaryCodec.Deserialize(bytes);
        Assert.That(back.Lighting.ShadowFill, Is.EqualTo(recipe.Lighting.ShadowFill));
        Assert.That(back.Lighting.ColorGrading, Is.EqualTo(recipe.Lighting.ColorGrading));
        // Serialising the decoded recipe again must give byte-identical output, not just equal
        // fields.
        Assert.That(SectorVisualRecipeBinaryCodec.Serialize(back), Is.EqualTo(bytes));

        // The fill is an appended section: without it the bytes are the same length as a build
        // that predates the field.
        var without = SectorVisualRecipeBinaryCodec.Serialize(WithFill(recipe, null));
        // The difference is 1 + 3 * 8 = 25 bytes: one extra byte plus three 8-byte channels for R,
        // G and B.
        Assert.That(bytes.Length - without.Length, Is.EqualTo(1 + 3 * 8), "the shadow fill is an appended section");
        Assert.That(SectorVisualRecipeBinaryCodec.Deserialize(without).Lighting.ShadowFill, Is.Null);
    }

    [Test]
    public void Validator_RejectsANegativeOrNonFiniteShadowFill()
    {
        var recipe = Load("bridgeport");
        // The unmodified recipe must pass first, so each rejection below is caused by the fill
        // alone.
        Assert.That(SectorVisualRecipeValidator.Validate(recipe).IsValid);

        // It is multiplied into the shadow, so a negative channel would subtract light — and a
        // non-finite one is not a light at all.
        Assert.That(
            SectorVisualRecipeValidator.Validate(WithFill(recipe, new SkyColor(0.1, -0.01, 0.1))).IsValid,
            Is.False,
            "negative");
        // Only R is NaN here, which is enough to fail validation even though the other two
        // channels are ordinary values.
        Assert.That(
            SectorVisualRecipeValidator.Validate(WithFill(recipe, new SkyColor(double.NaN, 0.1, 0.1))).IsValid,
            Is.False,
            "NaN");
    }

    [Test]
    public void ObjectsData_WritesTheShadowFillOfTheLight()
    {
        // A fresh GUID in the name gives each run its own directory, so leftovers or parallel runs
        // cannot clash.
        var dir = Path.Combine(Path.GetTempPath(), "u2-shadowfill-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        try
        {
            var file = SkyRecipeJson.Load(Path.Combine(RecipeDir, "tianya.json"));
            // Write is given a directory that already holds the background manifest record built
            // from the same recipe file.
            File.WriteAllText(
                Path.Combine(dir, "manifest.json"),
                SkyObjectsBakeTests.BackgroundRecord(file).ToJsonString());
            var write = SkySectorObjects.Write(file, dir);

            using var data = System.Text.Json.JsonDocument.Parse(File.ReadAllBytes(write.DataPath));
            // The light's shadowFill is read as a JSON array of numbers in R, G, B order.
            var fill = data.RootElement
                .GetProperty("light").GetProperty("shadowFill").EnumerateArray()
                .Select(e => e.GetDouble()).ToArray();

            var chosen = Chosen["tianya"];
            Assert.That(fill, Is.EqualTo(new[] { chosen.R, chosen.G, chosen.B }));
            // An empty result from ValidateRecord means no problems are reported for the manifest
            // after the objects write.
            Assert.That(SkySectorObjects.ValidateRecord(Path.Combine(dir, "manifest.json")), Is.Empty);
        }
        finally
        {
            // Runs even when an assertion fails, so the temporary directory is always removed.
            Directory.Delete(dir, recursive: true);
        }
    }
}
}
