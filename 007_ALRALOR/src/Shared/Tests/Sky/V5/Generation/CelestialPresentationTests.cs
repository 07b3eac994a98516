/*
 * Checks how the sector sky recipes look once loaded from the JSON files under
 * configs/sky/nachalo. It covers the star's appearance values, the scene light that
 * CelestialObjectsGenerator derives from them, and the azimuth and elevation where rotated skies
 * place the nebula pole, galaxies and star. It also covers how presentation edits move the input
 * hashes, survive the binary codec and are caught by the validator. Each test loads its recipe
 * fresh through Load, so the tests share no mutable state and can run in any order.
 */
using System.IO;
using System.Linq;
using NUnit.Framework;
using ALRALOR.Shared.Sky.V5.Contracts;
using ALRALOR.Shared.Sky.V5.Generation;
using ALRALOR.Shared.Sky.V5.Identity;
using ALRALOR.Shared.Sky.V5.Serialization;
using ALRALOR.Tools.SkyBake;

namespace ALRALOR.Shared.Tests.Sky.V5.Generation;

using Math = System.Math;

/// <summary>
/// What the recipe *looks* like: the star's shader parameters, the scene lighting the star produces,
/// where the rotated sky puts the nebula, the galaxies and the star, and how the presentation travels
/// through the input hashes, the binary codec and the validator.
/// </summary>
[TestFixture]
public sealed class CelestialPresentationTests
{
    /// <summary>
    /// Paths are resolved against the test binary's base directory, so the recipe JSON files have
    /// to be present there when the tests run.
    /// </summary>
    private static readonly string RecipeDir = Path.Combine(
        AppContext.BaseDirectory, "configs", "sky", "nachalo");
    /// <summary>
    /// Each key is a recipe file name without its .json extension; the looping tests expect results
    /// for exactly these four sectors.
    /// </summary>
    private static readonly string[] Sectors = ["perekrestok", "severny", "tianya", "bridgeport"];

    /// <summary>
    /// Only the parsed recipe is kept from the loader's result.
    /// </summary>
    private static SectorVisualRecipe Load(string key) =>
        SkyRecipeJson.Load(Path.Combine(RecipeDir, key + ".json")).Recipe;

    /// <summary>
    /// Single throws unless exactly one object carries the lighting's primary id, so a recipe with
    /// a missing or duplicated primary fails the test here.
    /// </summary>
    private static CelestialObject Primary(SectorVisualRecipe r) =>
        r.CelestialObjects.Single(o => o.Id == r.Lighting.PrimaryCelestialObjectId);

    /// <summary>
    /// Azimuth and elevation come from the bake pipeline's own conversion, so the tests measure
    /// angles the same way the baker does.
    /// </summary>
    private static (double Az, double El) AzEl(SkyDirection d) =>
        SkyBakePipeline.AzEl(new SkyVec3(d.X, d.Y, d.Z));

    /// <summary>
    /// Signed azimuth difference wrapped into [-180, 180). The +540 lifts C#'s possibly negative
    /// remainder above zero and shifts it by 180. For example, a=10 and b=350 give -340, then 200
    /// after +540 and %360, then 20.
    /// </summary>
    private static double AzDiff(double a, double b) => ((a - b) % 360.0 + 540.0) % 360.0 - 180.0;

    // ---- the star itself ------------------------------------------------------------------------

    [Test]
    public void Stars_CarryTheChosenShaderParameters()
    {
        // Tuple comparisons are exact, with no tolerance, so any change to the authored JSON
        // values fails these asserts.
        CelestialObject perekrestok = Primary(Load("perekrestok"));
        Assert.That(perekrestok.Emission.TemperatureKelvin, Is.EqualTo(4500));
        Assert.That(
            (perekrestok.Appearance.Brightness, perekrestok.Appearance.LimbDarkening, perekrestok.Appearance.HaloRadius),
            Is.EqualTo((3.0, 0.6, 5.5)));

        CelestialObject severny = Primary(Load("severny"));
        Assert.That(
            (severny.Archetype, severny.Emission.TemperatureKelvin, severny.AngularRadius),
            Is.EqualTo((CelestialArchetype.GiantStar, 25000.0, 0.0873)));
        var giant = severny.Appearance;
        Assert.That(
            (giant.Brightness, giant.MaxRadiance, giant.CoreWhite, giant.SurfaceStrength, giant.SurfaceScale, giant.Seed),
            Is.EqualTo((0.95, 1.0, 1.2, 0.9, 8.0, 24.0)));
        // With no authored colour, Severny's light colour falls back to its 25000 K temperature,
        // as AuthoredStarColor_LightsTheSector checks.
        Assert.That(giant.AuthoredColor, Is.Null);

        CelestialObject tianya = Primary(Load("tianya"));
        Assert.That(tianya.AngularRadius, Is.EqualTo(0.1309));
        var super = tianya.Appearance;
        Assert.That(
            (super.LimbDarkening, super.SurfaceScale, super.Seed, super.LaneStrength, super.CellScale, super.CellContrast, super.GranulationContrast),
            Is.EqualTo((0.7, 14.0, 52.0, 0.2, 1.7, 0.26, 0.06)));
        // Tianya's authored linear colour is the value later expected on both the star and the key
        // light.
        Assert.That(super.AuthoredColor, Is.EqualTo(new SkyColor(1.0, 0.21, 0.045)));

        Assert.That(Primary(Load("bridgeport")).Emission.TemperatureKelvin, Is.EqualTo(6200));
    }

    // ---- the scene the star is lit in -----------------------------------------------------------

    [Test]
    public void Lighting_TrilightAmbientIntensityAndColorGrading()
    {
        // Each entry holds the key light intensity, the trilight sky colour as R, G, B, and the
        // colour grading profile name.
        var expected = new Dictionary<string, (double Intensity, double[] Sky, string Grading)>
        {
            ["perekrestok"] = (2.0,  [0.052, 0.039, 0.0217], "WarmHorizon"),
            ["severny"]     = (3.0,  [0.0212, 0.0424, 0.0794], "None"),
            ["tianya"]      = (2.5,  [0.11367, 0.037935, 0.047385], "WarmHorizon"),
            ["bridgeport"]  = (1.65, [0.0192, 0.048, 0.0288], "WarmHorizon"),
        };

        foreach (string key in Sectors)
        {
            // Only the light part of the generated set is inspected.
            SectorLightData light = CelestialObjectsGenerator.Generate(Load(key)).Light;
            Assert.That(light.Intensity, Is.EqualTo(expected[key].Intensity), key);
            Assert.That(light.AmbientMode, Is.EqualTo(SectorAmbientMode.Trilight), key);
            // Sky colours are derived rather than copied, so they are compared channel by channel
            // within 2e-4 and not exactly.
            Assert.That(
                new[] { light.AmbientSky.R, light.AmbientSky.G, light.AmbientSky.B },
                Is.EqualTo(expected[key].Sky).Within(2e-4), key);
            // The summed RGB of the sky term must exceed that of the equator term, so the trilight
            // ambient is brightest overhead.
            Assert.That(
                light.AmbientSky.R + light.AmbientSky.G + light.AmbientSky.B,
                Is.GreaterThan(light.AmbientEquator.R + light.AmbientEquator.G + light.AmbientEquator.B),
                key + ": sky above equator");
            Assert.That(light.ColorGrading, Is.EqualTo(expected[key].Grading), key);
        }
    }

    [Test]
    public void AuthoredStarColor_LightsTheSector()
    {
        // Tianya's colour is authored, and it is the scene's: the key light carries the star's own colour.
        SectorCelestialSet tianya = CelestialObjectsGenerator.Generate(Load("tianya"));
        // The primary object is found through the generated light's id, and Single throws if that
        // id does not match exactly one object.
        StarData star = tianya.Objects.Single(o => o.Id == tianya.Light.PrimaryObjectId).Star!;
        Assert.That(star.LinearColor, Is.EqualTo(new SkyColor(1.0, 0.21, 0.045)));
        // The authored colour reaches the key light unchanged.
        Assert.That(tianya.Light.LinearColor, Is.EqualTo(star.LinearColor));
        Assert.That(star.ColorAuthored, Is.True);

        // Severny's colour is derived from its temperature (25000 K), and says so.
        SectorCelestialSet severny = CelestialObjectsGenerator.Generate(Load("severny"));
        // The expected colour comes from the generator's own temperature-to-colour function, so
        // this checks the route the colour takes, not a fixed RGB.
        Assert.That(severny.Light.LinearColor,
            Is.EqualTo(CelestialObjectsGenerator.KeyLightColor(25000)));
        Assert.That(
            severny.Objects.Single(o => o.Star != null).Star!.ColorAuthored, Is.False);
    }

    [Test]
    public void Stars_HaveNoMaps_TheirSurfaceIsProcedural()
    {
        // Main-sequence stars draw no surface; every other primary star's surface is procedural.
        foreach (string key in Sectors)
        {
            SectorCelestialSet set = CelestialObjectsGenerator.Generate(Load(key));
            CelestialObjectData star = set.Objects.Single(o => o.Id == set.Light.PrimaryObjectId);
            // Severny's primary is a GiantStar, so its expected mode is Procedural; only a
            // MainSequenceStar primary expects None.
            Assert.That(star.Star!.SurfaceMode, Is.EqualTo(
                star.Archetype == CelestialArchetype.MainSequenceStar
                    ? StarSurfaceMode.None
                    : StarSurfaceMode.Procedural), key);
        }
    }

    // ---- Severny: the sky turned 180° -----------------------------------------------------------

    [Test]
    public void Severny_SkyTurnedBy180Degrees()
    {
        // The nebula's pole, the galaxies and the star all sit 180° round from their authored azimuths.
        var recipe = Load("severny");
        // The same derivation chain the cube baker uses, from recipe to generator input to region
        // and sector. Cube then maps a world direction into the baked cube frame.
        NebulaSectorRecipe input = NebulaRecipeBinding.ToGeneratorInput(recipe);
        NebulaRegion region = NebulaRecipeDerivation.DeriveRegion(input.Region);
        NebulaSector sector = NebulaRecipeBinding.DeriveSector(input, region);
        SkyVec3 Cube(SkyVec3 w) => NebulaCubeBaker.CubeDirectionOf(region, sector, w);

        SkyVec3 axis = Cube(region.Axis);
        var (azN, elN) = SkyBakePipeline.AzEl(axis);
        // The expected azimuth is 165 + 180 = 345. A reported -15 still passes, because
        // AzDiff(-15, 345) wraps to 0.
        Assert.That(AzDiff(azN, 165.0 + 180), Is.EqualTo(0).Within(0.1));
        Assert.That(elN, Is.EqualTo(5.0).Within(0.1));

        List<(double Az, double El)> axes = recipe.Galaxies
            .Select(g => SkyBakePipeline.AzEl(Cube(new SkyVec3(g.Direction.X, g.Direction.Y, g.Direction.Z))))
            .ToList();
        // The first galaxy is expected at 80 + 180 = 260, and the second at -120 + 180 = 60.
        Assert.That(AzDiff(axes[0].Az, 80.0 + 180), Is.EqualTo(0).Within(0.1));
        Assert.That(axes[0].El, Is.EqualTo(-8.0).Within(0.1));
        Assert.That(AzDiff(axes[1].Az, -120.0 + 180), Is.EqualTo(0).Within(0.1));
        Assert.That(axes[1].El, Is.EqualTo(10.0).Within(0.1));

        // The star is read straight from the recipe, not through Cube, so its stored direction
        // itself must already sit at 345°.
        var (azS, elS) = AzEl(Primary(recipe).Direction);
        Assert.That(AzDiff(azS, 165.0 + 180), Is.EqualTo(0).Within(0.01));
        Assert.That(elS, Is.EqualTo(5.0).Within(0.01));

        // The nebula's illuminator sits on the star, and the turned nebula pole points at it.
        var (azI, elI) = AzEl(recipe.Nebula.Illuminator.Direction);
        // The illuminator and star directions must agree in azimuth and elevation within 1e-6.
        Assert.That((AzDiff(azI, azS), elI - elS), Is.EqualTo((0.0, 0.0)).Within(1e-6));
        var towardStar = new SkyVec3(
            Primary(recipe).Direction.X, Primary(recipe).Direction.Y, Primary(recipe).Direction.Z);
        // Clamping keeps the dot product inside Acos's domain when rounding pushes it just past
        // ±1. The angle in degrees must stay under 1.
        Assert.That(Math.Acos(Math.Clamp(
                axis.Normalized().Dot(towardStar), -1, 1)) * 180 / Math.PI,
            Is.LessThan(1.0));
    }

    // ---- Bridgeport: the sky turned -15° --------------------------------------------------------

    [Test]
    public void Bridgeport_SkyTurnedLikeTheSkyboxRotationPreview()
    {
        // The nebula's pole, the galaxy and the star all sit -15° in azimuth from their authored positions.
        var recipe = Load("bridgeport");
        NebulaSectorRecipe input = NebulaRecipeBinding.ToGeneratorInput(recipe);
        NebulaRegion region = NebulaRecipeDerivation.DeriveRegion(input.Region);
        NebulaSector sector = NebulaRecipeBinding.DeriveSector(input, region);
        SkyVec3 Cube(SkyVec3 w) => NebulaCubeBaker.CubeDirectionOf(region, sector, w);

        var (azN, elN) = SkyBakePipeline.AzEl(Cube(region.Axis));
        // The expected pole azimuth is -110 - 15 = -125.
        Assert.That(AzDiff(azN, -110.0 - 15), Is.EqualTo(0).Within(0.1));
        Assert.That(elN, Is.EqualTo(-2.0).Within(0.1));

        SkyDirection g = recipe.Galaxies[0].Direction;
        var (azG, elG) = SkyBakePipeline.AzEl(Cube(new SkyVec3(g.X, g.Y, g.Z)));
        // The expected galaxy azimuth is 40.1 - 15 = 25.1.
        Assert.That(AzDiff(azG, 40.1 - 15), Is.EqualTo(0).Within(0.1));
        Assert.That(elG, Is.EqualTo(6.0).Within(0.1));

        var (azS, elS) = AzEl(Primary(recipe).Direction);
        // The star, read without Cube, is expected at 150 - 15 = 135° azimuth and 12° elevation.
        Assert.That(AzDiff(azS, 150.0 - 15), Is.EqualTo(0).Within(0.01));
        Assert.That(elS, Is.EqualTo(12.0).Within(0.01));
    }

    // ---- presentation is an objects-input, not a background-input -------------------------------

    [Test]
    public void Presentation_IsObjectsInputNotBackgroundInput()
    {
        SectorVisualRecipe a = Load("tianya");
        CelestialObject star = Primary(a);
        // ReferenceEquals swaps only the primary star instance. The copy keeps its id, direction
        // and emission, and gets a new appearance with only Brightness and CellContrast set beside
        // the original authored colour.
        SectorVisualRecipe b = CelestialObjectsGeneratorTests.With(a, a.CelestialObjects.Select(o => ReferenceEquals(o, star)
            ? new CelestialObject(o.Id, o.Archetype, o.Direction, o.AngularRadius, o.CompositionPriority,
                o.Emission, o.Animation, null, null) { Appearance = new StarAppearance { Brightness = 3, CellContrast = 0.4, AuthoredColor = o.Appearance!.AuthoredColor } }
            : o));
        SkyGenerationInput ga = SkyGenerationInput.Create(a), gb = SkyGenerationInput.Create(b);
        // Changing only the star's appearance must change the celestial-objects hash while leaving
        // the smooth background hash unchanged.
        Assert.That(gb.CelestialObjectsInputHash, Is.Not.EqualTo(ga.CelestialObjectsInputHash));
        Assert.That(gb.SmoothBackgroundInputHash, Is.EqualTo(ga.SmoothBackgroundInputHash));
    }

    [Test]
    public void BinaryCodec_RoundTripsThePresentation()
    {
        foreach (string key in Sectors)
        {
            SectorVisualRecipe r = Load(key);
            byte[] bytes = SectorVisualRecipeBinaryCodec.Serialize(r);
            SectorVisualRecipe back = SectorVisualRecipeBinaryCodec.Deserialize(bytes);
            // Re-serializing the decoded recipe must give identical bytes, so any field the codec
            // drops or alters on the way back shows up here.
            Assert.That(SectorVisualRecipeBinaryCodec.Serialize(back), Is.EqualTo(bytes), key);
            // These spot checks name the appearance seed and the scene lighting fields directly,
            // next to the byte comparison.
            Assert.That(Primary(back).Appearance!.Seed, Is.EqualTo(Primary(r).Appearance!.Seed), key);
            // The scene lighting is carried with it.
            Assert.That(back.Lighting.ColorGrading, Is.EqualTo(r.Lighting.ColorGrading), key);
            Assert.That(back.Lighting.AmbientTrilight!.Ground, Is.EqualTo(r.Lighting.AmbientTrilight!.Ground), key);
        }
    }

    [Test]
    public void Validator_RejectsBadPresentation()
    {
        SectorVisualRecipe r = Load("perekrestok");
        CelestialObject star = Primary(r);
        // Only HaloRadius is set; every other appearance field keeps its default, so the negative
        // radius is the only bad value.
        var appearance = new StarAppearance { HaloRadius = -1 };
        Assert.That(SectorVisualRecipeValidator.Validate(CelestialObjectsGeneratorTests.With(r, r.CelestialObjects.Select(o => ReferenceEquals(o, star)
            ? new CelestialObject(o.Id, o.Archetype, o.Direction, o.AngularRadius, o.CompositionPriority, o.Emission, o.Animation, null, null) { Appearance = appearance }
            : o))).IsValid, Is.False, "negative halo radius");

        // The lighting is copied unchanged except for ColorGrading, set to a profile name the
        // validator does not accept.
        var bad = new SceneLightingMetadata(r.Lighting.PrimaryCelestialObjectId, r.Lighting.PrimaryIntensity,
            r.Lighting.AmbientColor, r.Lighting.ShadowStrength) { ColorGrading = "Sepia" };
        // This With overload takes the replacement lighting next to the unchanged objects.
        Assert.That(SectorVisualRecipeValidator.Validate(CelestialObjectsGeneratorTests.With(r, r.CelestialObjects, bad)).IsValid, Is.False,
            "unknown colour grading profile");
    }
}
