using ALRALOR.Tools.SkyBake;

namespace ALRALOR.Shared.Tests.Sky.V5.Generation;

using Math = System.Math;

using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using NUnit.Framework;
using ALRALOR.Shared.Sky.V5.Contracts;
using ALRALOR.Shared.Sky.V5.Generation;
using ALRALOR.Shared.Sky.V5.Identity;

/// <summary>
/// Stage 2 of the Sky unification. The sky gets stars, planets and a key
/// light that come from the recipe and stay with it: same recipe, same
/// data. These are the properties that make it true —
///
/// * same recipe → the same object data and input hash on every generate;
/// * the key light has the colour and direction of the visible star that
///   casts it;
/// * the planets are of the agreed kind, inside the camera's view and
///   clear of the star, with the sizes and seeds the operator chose;
/// * every planet comes with shader parameters derived from its recipe,
///   so the same recipe paints the same planet;
/// * no planet carries a map.
/// </summary>
[TestFixture]
public sealed class CelestialObjectsGeneratorTests
{
    private const double PurchasedPlanetAngularRadius = 0.13638;
    private static readonly string RecipeDir = Path.Combine(AppContext.BaseDirectory, "configs", "sky", "nachalo");
    private static readonly string[] Sectors = { "perekrestok", "severny", "tianya", "bridgeport" };

    private static SkySectorRecipeFile Load(string key) =>
        SkyRecipeJson.Load(Path.Combine(RecipeDir, key + ".json"));

    /// <summary>
    /// The dot product is clamped to [-1, 1] because rounding can push it just outside, where Acos
    /// returns NaN.
    /// </summary>
    private static double AngleDegrees(SkyVec3 a, SkyVec3 b) =>
        Math.Acos(Math.Clamp(a.Normalized().Dot(b.Normalized()), -1.0, 1.0)) * 180 / Math.PI;

    /// <summary>
    /// Item2 of AzEl is taken as the elevation in degrees, matching the degree ranges asserted in
    /// the tests.
    /// </summary>
    private static double Elevation(SkyVec3 v) => SkyBakePipeline.AzEl(v).Item2;

    // -----------------------------------------------------------------
    // Determinism: the same recipe generated twice gives the same data,
    // the same input hash and the current generator version.
    // -----------------------------------------------------------------
    [Test]
    public void Generate_SameRecipeTwice_GivesTheSameData()
    {
        foreach (var key in Sectors)
        {
            var recipe = Load(key).Recipe;
            var top = CelestialObjectsGenerator.Generate(recipe);
            var again = CelestialObjectsGenerator.Generate(recipe);

            // The digest, not reference equality, is compared, so two generates with equal rounded
            // data pass.
            Assert.That(Digest(top), Is.EqualTo(Digest(again)), key);
            Assert.That(top.InputHash, Is.EqualTo(again.InputHash), key);
            // The version is compared to the live constant, so a version bump needs no change here
            // but does need a new pin below.
            Assert.That(top.GeneratorVersion, Is.EqualTo(SkyCelestialVersions.Generator));
        }
    }

    // -----------------------------------------------------------------
    // One light. The colour is the blackbody colour of the star's
    // temperature (or the star's authored colour), normalised to its
    // brightest channel, and the visible star has the colour of its
    // light: severny's is blue-white, tianya's orange-red.
    // -----------------------------------------------------------------
    [Test]
    public void KeyLight_ColorIsTheBlackbodyColorOfThePrimaryStarTemperature()
    {
        foreach (var key in Sectors)
        {
            var recipe = Load(key).Recipe;
            var set = CelestialObjectsGenerator.Generate(recipe);
            // Single throws if the lighting names a primary that is absent or appears twice, which
            // fails the test for that sector.
            var primary = recipe.CelestialObjects.Single(o => o.Id == recipe.Lighting.PrimaryCelestialObjectId);

            Span<double> rgb = stackalloc double[3];
            SkySpectral.BlackbodyRgb(primary.Emission.TemperatureKelvin, rgb);
            if (primary.Appearance?.AuthoredColor is { } c)
            {
                // An authored colour replaces the blackbody colour.
                rgb[0] = c.R;
                rgb[1] = c.G;
                rgb[2] = c.B;
            }

            // Dividing by the largest channel puts the brightest channel at exactly 1; for example
            // (0.9, 0.3, 0.1) becomes (1, 0.333, 0.111).
            var max = Math.Max(rgb[0], Math.Max(rgb[1], rgb[2]));
            var color = set.Light.LinearColor;

            Assert.That(new[] { color.R, color.G, color.B },
                Is.EqualTo(new[] { rgb[0] / max, rgb[1] / max, rgb[2] / max }).Within(1e-12), key);
            Assert.That(set.Light.TemperatureKelvin, Is.EqualTo(primary.Emission.TemperatureKelvin), key);

            // The visible star is the light's own star.
            var star = set.Objects.Single(o => o.Id == primary.Id).Star!;
            Assert.That(star.LinearColor, Is.EqualTo(color),
                $"{key}: the visible star has the colour of its light");
        }

        // severny's light must be bluer than red; tianya's red channel must be more than twice its
        // blue.
        Assert.That(Light("severny").B, Is.GreaterThan(Light("severny").R));
        Assert.That(Light("tianya").R, Is.GreaterThan(Light("tianya").B * 2));
    }

    // -----------------------------------------------------------------
    // The light and the visible star carry the same recipe direction, so
    // they agree in the cubemap frame. On severny and tianya the
    // illuminating star also sits in its nebula on the cubemap, and the
    // visible star is near it.
    // -----------------------------------------------------------------
    [Test]
    public void KeyLight_DirectionIsTheVisibleStarDirectionInTheCubemapFrame()
    {
        foreach (var key in Sectors)
        {
            var recipe = Load(key).Recipe;
            var set = CelestialObjectsGenerator.Generate(recipe);
            var star = set.Objects.Single(o => o.Id == set.Light.PrimaryObjectId);

            // The light may differ from the visible star by up to one degree; the norm check below
            // keeps the direction a unit vector.
            Assert.That(AngleDegrees(set.Light.Direction, star.Direction), Is.LessThanOrEqualTo(1.0), key);
            Assert.That(set.Light.Direction.Norm(), Is.EqualTo(1.0).Within(1e-9), key);

            // The visible star keeps the recipe's direction.
            var rec = recipe.CelestialObjects.Single(o => o.Id == star.Id).Direction;
            // The star's generated direction must equal the recipe's to about 1e-6 degrees, so the
            // generator may not re-aim it.
            Assert.That(AngleDegrees(star.Direction, new SkyVec3(rec.X, rec.Y, rec.Z)), Is.LessThan(1e-6), key);

            if (key is "severny" or "tianya")
            {
                var input = NebulaRecipeBinding.ToGeneratorInput(recipe);
                var derived = NebulaRecipeDerivation.DeriveRegion(input.Region);
                var axis = NebulaCubeBaker.CubeDirectionOf(
                    derived,
                    NebulaRecipeBinding.DeriveSector(input, derived),
                    derived.Axis);
                // The nebula axis is rebuilt through the same binding and derivation the baker
                // uses, so this compares the light against the cubemap the player sees.
                Assert.That(AngleDegrees(NebulaRecipeBinding.PrimaryIlluminator(recipe)!.CubeDirection, axis),
                    Is.LessThan(1.0), $"{key}: the illuminating star sits in its nebula on the cubemap");
                // Twenty degrees allows the visible star to sit off the nebula's axis but still
                // beside it.
                Assert.That(AngleDegrees(star.Direction, axis), Is.LessThan(20.0),
                    $"{key}: the visible star is by its nebula");
            }
        }
    }

    // -----------------------------------------------------------------
    // The key light comes from a star 3 to 15 degrees above the horizon.
    // -----------------------------------------------------------------
    [Test]
    public void PrimaryStar_OfEverySector_IsThreeToFifteenDegreesAboveTheHorizon()
    {
        foreach (var key in Sectors)
        {
            var set = CelestialObjectsGenerator.Generate(Load(key).Recipe);
            Assert.That(Elevation(set.Light.Direction), Is.InRange(3.0, 15.0), key);
        }
    }

    // -----------------------------------------------------------------
    // The operator's decisions for the four primary stars: the class,
    // the temperature range, and a procedural surface only on the giants.
    // -----------------------------------------------------------------
    [Test]
    public void Stars_FollowTheOperatorDecisions()
    {
        var cases = new (string Key, CelestialArchetype Type, double Min, double Max)[]
        {
            ("perekrestok", CelestialArchetype.MainSequenceStar, 4500, 5000),
            ("severny", CelestialArchetype.GiantStar, 22000, 25000),
            ("tianya", CelestialArchetype.GiantStar, 3400, 3700),
            ("bridgeport", CelestialArchetype.MainSequenceStar, 5900, 6500),
        };

        foreach (var (key, type, min, max) in cases)
        {
            var set = CelestialObjectsGenerator.Generate(Load(key).Recipe);
            var star = set.Objects.Single(o => o.Id == set.Light.PrimaryObjectId);
            Assert.That(star.Archetype, Is.EqualTo(type), key);
            Assert.That(star.Star!.TemperatureKelvin, Is.InRange(min, max), key);
            // Only giants may have a procedural surface and a positive surface strength;
            // main-sequence stars must have neither.
            Assert.That(star.Star.SurfaceMode == StarSurfaceMode.Procedural, Is.EqualTo(type == CelestialArchetype.GiantStar), key);
            Assert.That(star.Star.SurfaceStrength > 0, Is.EqualTo(type == CelestialArchetype.GiantStar), key);
        }

        // The giant keeps large convective cells.
        var giant = CelestialObjectsGenerator.Generate(Load("tianya").Recipe)
            .Objects.Single(o => o.Star is not null).Star!;
        // tianya's recipe must hold exactly one star, or Single throws.
        Assert.That(giant.CellContrast, Is.GreaterThan(0), "red giant has huge convective cells");
    }

    // -----------------------------------------------------------------
    // Planets. One per sector, of the agreed kind, in the camera's view.
    // -----------------------------------------------------------------
    [Test]
    public void Planets_OnePerSector_OfTheAgreedKind_InTheCameraView()
    {
        var kinds = new Dictionary<string, (PlanetMaterialClass Class, bool Rings)>
        {
            ["perekrestok"] = (PlanetMaterialClass.GasGiant, true),
            ["severny"] = (PlanetMaterialClass.CloudIce, false),
            ["tianya"] = (PlanetMaterialClass.RockyCratered, false),
            ["bridgeport"] = (PlanetMaterialClass.GasGiant, false),
        };
        var palettes = new Dictionary<string, SkyColor[]>();

        foreach (var key in Sectors)
        {
            var set = CelestialObjectsGenerator.Generate(Load(key).Recipe);
            var planet = set.Objects.Single(o => o.Planet is not null);

            Assert.That(planet.Planet!.MaterialClass, Is.EqualTo(kinds[key].Class), key);
            Assert.That(planet.Planet.Rings.Count > 0, Is.EqualTo(kinds[key].Rings), key);
            palettes[key] = planet.Planet.Palette.ToArray();

            // The whole disk is inside ±30° vertically.
            var el = Elevation(planet.Direction);
            var r = planet.AngularRadius * 180 / Math.PI;
            Assert.That(el - r, Is.GreaterThan(-30.0), key);
            Assert.That(el + r, Is.LessThan(30.0), key);

            // At least 35° away from the star.
            Assert.That(AngleDegrees(planet.Direction, set.Light.Direction),
                Is.GreaterThanOrEqualTo(35.0), $"{key}: not on the line of the star");

            // The purchased planet keeps its size.
            if (key == "perekrestok")
            {
                // 0.002 rad is about 0.11 degrees of tolerance on the purchased size.
                Assert.That(planet.AngularRadius, Is.EqualTo(PurchasedPlanetAngularRadius).Within(0.002), "size of the purchased planet");
            }
        }

        // bridgeport's planet is not a copy of perekrestok's.
        Assert.That(palettes["bridgeport"], Is.Not.EqualTo(palettes["perekrestok"]),
            "the second gas giant has another colour");
    }

    // -----------------------------------------------------------------
    // The v4 shader parameters, delivered with the planet. The same seed
    // paints the same planet, a different one paints another.
    //
    //   key         rings   craters  spot
    //   perekrestok yes     no       rust
    //   severny     no      no       none
    //   tianya      no      yes      none
    //   bridgeport  no      no       cream
    // -----------------------------------------------------------------
    [Test]
    public void Planets_CarryTheV4ShaderParametersOfTheirKind()
    {
        var expected = new Dictionary<string, (PlanetShaderClass Class, bool Ring, bool Craters)>
        {
            ["perekrestok"] = (PlanetShaderClass.GasGiant, true, false),
            ["severny"] = (PlanetShaderClass.CloudIce, false, false),
            ["tianya"] = (PlanetShaderClass.RockyDust, false, true),
            ["bridgeport"] = (PlanetShaderClass.GasGiant, false, false),
        };

        foreach (var key in Sectors)
        {
            var recipe = Load(key).Recipe;
            var planet = CelestialObjectsGenerator.Generate(recipe).Objects.Single(o => o.Planet is not null).Planet!;
            var s = planet.Shading;

            Assert.That(s.ShaderClass, Is.EqualTo(expected[key].Class), key);
            Assert.That(s.Ring is not null, Is.EqualTo(expected[key].Ring), key);
            Assert.That(s.Craters.Count > 0, Is.EqualTo(expected[key].Craters), key);
            Assert.That(s.SurfaceColors, Is.EqualTo(planet.Palette),
                $"{key}: v4 material colours of the profile");

            var recSeed = recipe.CelestialObjects.Single(
                o => o.Archetype == CelestialArchetype.Planet).Planet!.SurfaceSeed;

            var rings = planet.Rings.Select(
                r => new PlanetRingInput(CelestialSurfaceCatalog.Ring(r.MaterialProfile), r.Opacity)).ToList();

            // The light the disk is shaded with, in the planet's disk frame.
            var profile = CelestialSurfaceCatalog.Planet(planet.SurfaceProfile);
            // The recipe is generated a second time so the disk-frame light comes from fresh
            // output; determinism makes it match the planet already read.
            var sector = CelestialObjectsGenerator.Generate(recipe);
            var diskPlanetDir = sector.Objects.Single(o => o.Planet is not null).Direction;
            var diskLight = CelestialObjectsGenerator.DiskFrameLight(diskPlanetDir, planet.PoleAxis, sector.Light.Direction);

            // The solver is deterministic: the recipe's seed is the
            // object's own, and another seed paints another pattern.
            Assert.That(
                PlanetShadingSolverTests.Fingerprint(s),
                Is.EqualTo(PlanetShadingSolverTests.Fingerprint(
                    PlanetShadingSolver.Solve(profile, recSeed, rings, diskLight))),
                $"{key}: the recipe seed");
            // Seed plus one must give a different fingerprint, which shows the seed reaches the
            // pattern and is not ignored.
            Assert.That(
                PlanetShadingSolverTests.Fingerprint(s),
                Is.Not.EqualTo(PlanetShadingSolverTests.Fingerprint(
                    PlanetShadingSolver.Solve(profile, recSeed + 1, rings, diskLight))),
                $"{key}: seed changes the pattern");

            // The spot rules: perekrestok's spot is rust, bridgeport's
            // cream; a spot is southern and on the lit side, and moons sit
            // clear of it in height. The others have none.
            Assert.That(s.Spot is not null, Is.EqualTo(key is "perekrestok" or "bridgeport"), $"{key}: great spot");
            // tianya has the lunar look, the others the v4 look.
            Assert.That(s.RockyLook, Is.EqualTo(key == "tianya" ? PlanetRockyLook.Lunar : PlanetRockyLook.V4), $"{key}: rocky look");
            if (s.Spot is { } spot)
            {
                Assert.That(spot.Style, Is.EqualTo(key == "perekrestok" ? PlanetSpotStyle.Rust : PlanetSpotStyle.Cream), key);
                Assert.That(spot.Center.Y, Is.LessThan(0.0), "southern");
                // The spot centre is assumed close to unit length, so a dot product above 0.4 puts
                // it within about 66 degrees of the light.
                Assert.That(spot.Center.Dot(diskLight.Normalized()), Is.GreaterThan(0.4), "on the lit side");
                foreach (var m in s.Moons)
                {
                    // Moons must keep at least 0.24 of vertical offset away from the spot's height
                    // on the disk.
                    Assert.That(Math.Abs(m.OffsetY - spot.Center.Y), Is.GreaterThanOrEqualTo(0.24), "no face");
                }
            }
        }
    }

    // -----------------------------------------------------------------
    // Planets, continued. The seeds and the sizes are the operator's.
    // -----------------------------------------------------------------
    [TestCase("perekrestok", 1UL, 0.13638)]
    [TestCase("severny", 21UL, 0.05)]
    [TestCase("tianya", 5UL, 0.045)]
    [TestCase("bridgeport", 7UL, 0.215)]
    public void Planets_Use_The_Operator_Seeds_And_Sizes(string key, ulong seed, double angularRadius)
    {
        var planet = Load(key).Recipe.CelestialObjects.Single(o => o.Archetype == CelestialArchetype.Planet);
        Assert.That(planet.Planet!.SurfaceSeed, Is.EqualTo(seed));
        Assert.That(planet.AngularRadius, Is.EqualTo(angularRadius).Within(1e-9));
    }

    // -----------------------------------------------------------------
    // "own shader parameters, not textures per planet ... the same recipe
    // says what the planet's shader looks like". And they are reached from
    // the generated data.
    // -----------------------------------------------------------------
    [Test]
    public void Planets_HaveShaderParameters_AndNoMaps()
    {
        foreach (var key in Sectors)
        {
            foreach (var body in CelestialObjectsGenerator.Generate(Load(key).Recipe).Objects
                         .Where(o => o.Planet is not null))
            {
                Assert.That(body.Planet!.Shading, Is.Not.Null, key);
                // A ringed planet must carry ring shading; a planet without rings passes whatever
                // its shading holds.
                Assert.That(body.Planet.Rings.Count == 0 || body.Planet.Shading.Ring is not null, Is.True, $"{key}: ring shading");
            }
        }

        // No planet map object exists at all.
        foreach (var t in new[] { typeof(SectorCelestialSet), typeof(PlanetBodyData), typeof(RingData) })
        {
            // Checks property names only: a property whose name contains "Map" anywhere fails the
            // test.
            Assert.That(t.GetProperties().Select(p => p.Name), Has.None.Contains("Map"), t.Name);
        }

        // The type is looked up by its full name; renaming or moving the namespace would let a map
        // type pass unnoticed.
        Assert.That(typeof(CelestialObjectsGenerator).Assembly.GetType("ALRALOR.Shared.Sky.V5.Generation.CelestialMap"),
            Is.Null, "the generator has no map type");
    }

    // -----------------------------------------------------------------
    // The background is not an input of the objects, and the objects are
    // not an input of the background. Moving the planet changes the
    // objects generator's input and leaves the background input alone.
    // -----------------------------------------------------------------
    [Test]
    public void ObjectsInput_IsSeparateFromTheBackgroundInput()
    {
        var before = Load("perekrestok").Recipe;
        var planet = before.CelestialObjects.Single(o => o.Archetype == CelestialArchetype.Planet);

        // A different direction for the planet, everything else the same.
        var moved = With(before,
            before.CelestialObjects.Select(o => ReferenceEquals(o, planet)
                ? new CelestialObject(o.Id, o.Archetype, new SkyDirection(0, 0.28, 0.96), o.AngularRadius, o.CompositionPriority,
                    o.Emission, o.Animation, o.Planet, null)
                : o));

        var inputBefore = SkyGenerationInput.Create(before);
        var inputAfter = SkyGenerationInput.Create(moved);

        // The objects hash must change and the background hash must not, which shows that
        // celestial objects feed only the objects input.
        Assert.That(inputAfter.CelestialObjectsInputHash, Is.Not.EqualTo(inputBefore.CelestialObjectsInputHash));
        Assert.That(inputAfter.SmoothBackgroundInputHash, Is.EqualTo(inputBefore.SmoothBackgroundInputHash));
        // The hash stamped on the generated set must equal the one the input computes, so the two
        // can be compared to detect stale output.
        Assert.That(CelestialObjectsGenerator.Generate(moved).InputHash, Is.EqualTo(inputAfter.CelestialObjectsInputHash));
    }

    // -----------------------------------------------------------------
    // Unknown schemas and exotics fail closed: a planet with a surface the
    // catalog doesn't hold, or a pulsar, is rejected rather than guessed.
    // -----------------------------------------------------------------
    [Test]
    public void UnsupportedObjects_AreRejected()
    {
        var recipe = Load("perekrestok").Recipe;
        var planet = recipe.CelestialObjects.Single(o => o.Archetype == CelestialArchetype.Planet);
        // The surface profile "lava:unknown" is not one the catalog is expected to hold, so
        // generation must throw rather than fall back to some other surface.
        var unknownSurface = With(recipe, recipe.CelestialObjects.Select(o => ReferenceEquals(o, planet)
            ? new CelestialObject(o.Id, o.Archetype, o.Direction, o.AngularRadius, o.CompositionPriority, o.Emission,
                o.Animation, new PlanetData("lava:unknown", 1, 0, Array.Empty<OrientedRingData>()))
            : o));
        Assert.Throws<ArgumentException>(() => CelestialObjectsGenerator.Generate(unknownSurface));

        // A pulsar is added next to the existing objects; the archetype alone must be enough for
        // generation to throw.
        var pulsar = With(recipe, recipe.CelestialObjects.Append(new CelestialObject("pulsar:x",
            CelestialArchetype.Pulsar, new SkyDirection(0, 1, 0), 0.001, 1, CelestialEmissionProfile.None,
            CelestialAnimation.Static(recipe.AnimationVersion))));
        Assert.Throws<ArgumentException>(() => CelestialObjectsGenerator.Generate(pulsar));
    }

    // -----------------------------------------------------------------
    // The pinned output of the generator on the reference recipe, one
    // digest per declared generator version. A new GeneratorVersion
    // cannot land without its output digest, and the live version's
    // digest must reproduce; older versions' pins stay in the dictionary.
    // -----------------------------------------------------------------
    private static readonly Dictionary<string, string> PinnedOutput = new()
    {
        ["sky-celestial-v2"] = "a8231758f2ca74eef6367eec116da14c37f658e5727f6c40107cc0435e3c51e2",

        ["sky-celestial-v3"] = "cbc916cad6f24aefe172c603d99c6a3fa888f277c044bae7576ebc59be5664a8",
    };

    [Category("LeftOut")]
    [Test]
    public void GeneratorOutput_IsPinnedToTheGeneratorVersion()
    {
        // This runs first so that a bumped generator version fails with a message asking for its
        // pin rather than with a missing-key exception from the dictionary lookup below.
        Assert.That(PinnedOutput.ContainsKey(SkyCelestialVersions.Generator), Is.True,
            $"new generator version {SkyCelestialVersions.Generator}: pin its output digest");
        // The reference recipe, not a sector file, is digested, so editing the sector recipes
        // never moves this pin; only a change in the generator's output does.
        Assert.That(
            Digest(CelestialObjectsGenerator.Generate(ReferenceRecipe())),
            Is.EqualTo(PinnedOutput[SkyCelestialVersions.Generator]),
            "celestial objects output changed without bumping SkyCelestialVersions.Generator");
    }

    private static SkyColor Light(string key) =>
        CelestialObjectsGenerator.Generate(Load(key).Recipe).Light.LinearColor;

    /// <summary>
    /// Rebuilds a recipe with every field copied from r except the object list and, when given, the
    /// lighting. The last constructor argument is always passed as null, whatever r held there.
    /// </summary>
    internal static SectorVisualRecipe With(SectorVisualRecipe r, IEnumerable<CelestialObject> objects,
        SceneLightingMetadata? lighting = null) =>
        new(r.SchemaVersion, r.ComponentVersion, r.PaletteVersion, r.SemanticsVersion, r.AnimationVersion,
            r.ScopeKey, r.RegionSeed, r.SectorSeed, r.RecipeRevision, r.BackgroundProfile, r.SmoothBackground,
            r.FaintStars, r.BrightStars, objects.ToList(), r.BackgroundLandmarks, r.BackgroundModifiers,
            lighting ?? r.Lighting, r.Composition, r.Provenance, r.Nebula, r.Constellations, r.BraraRo,
            r.Galaxies, null);

    // The fully representative fixture: a giant star with an authored
    // appearance, a second star, a ringed gas giant, jade, ice and rocky
    // planets, and the full lighting — so the pinned digest covers every
    // part stage 2 consumes.
    private static SectorVisualRecipe ReferenceRecipe()
    {
        SkyDirection Dir(double x, double y, double z)
        {
            // Dir normalises its arguments, so the hand-typed components need not be unit length;
            // for example (0.70, 0.10, -0.70) has length about 0.995 and is scaled to unit.
            var n = Math.Sqrt(x * x + y * y + z * z);
            return new SkyDirection(x / n, y / n, z / n);
        }

        // The shipped perekrestok recipe supplies every part except the objects and lighting,
        // which With replaces below.
        var baseRecipe = Load("perekrestok").Recipe;
        var version = baseRecipe.AnimationVersion;
        var emission = new CelestialEmissionProfile("radiance-v1", 3400,
            new SkyColor(1, 0.6, 0.35), 1);

        var objects = new[]
        {
            new CelestialObject("star:giant", CelestialArchetype.GiantStar, Dir(0.70, 0.10, -0.70), 0.03,
                100, emission, CelestialAnimation.Static(version), null, null)
            {
                Appearance = new StarAppearance
                {
                    Brightness = 1.1, LimbDarkening = 0.6, MaxRadiance = 1.2, CoronaIrregularity = 0.5,
                    SurfaceStrength = 0.8, SurfaceScale = 9, CellScale = 1.6, CellContrast = 0.2,
                    LaneStrength = 0.3, Seed = 7, AuthoredColor = new SkyColor(0.9, 0.3, 0.1),
                },
            },
            new CelestialObject("star:far", CelestialArchetype.MainSequenceStar, Dir(-0.2, 0.15, 0.97), 0.008, 50,
                new CelestialEmissionProfile("radiance-v1", 9000, new SkyColor(0.8, 0.9, 1), .3),
                CelestialAnimation.Static(version), null, null),
            new CelestialObject("planet:ringed", CelestialArchetype.Planet, Dir(-0.9, -0.15, -0.4), 0.12, 40,
                CelestialEmissionProfile.None, CelestialAnimation.Static(version),
                new PlanetData("gas-giant:amber", 7, 0.01,
                    new[] { new OrientedRingData("dust-ice", 1.7, 3.5,
                        Dir(0.17, 0.97, 0.18), .9) }), null),
            new CelestialObject("planet:jade", CelestialArchetype.Planet, Dir(-0.5, 0.10, 0.86), 0.05, 30,
                CelestialEmissionProfile.None, CelestialAnimation.Static(version),
                new PlanetData("gas-giant:jade", 11, 0.02, Array.Empty<OrientedRingData>()), null),
            new CelestialObject("planet:ice", CelestialArchetype.Planet, Dir(-0.6, 0.12, 0.79), 0.04, 30,
                CelestialEmissionProfile.None, CelestialAnimation.Static(version),
                new PlanetData("ice:azure", 13, 0.04, Array.Empty<OrientedRingData>()), null),
            new CelestialObject("planet:rock", CelestialArchetype.Planet, Dir(0.10, 0.08, 0.99), 0.03, 30,
                CelestialEmissionProfile.None, CelestialAnimation.Static(version),
                new PlanetData("rocky:crimson-ash", 17, 0,
                    Array.Empty<OrientedRingData>()), null),
        };

        // The lighting names "star:giant" as primary, so the key light takes the giant's authored
        // colour rather than its 3400 K blackbody colour.
        return With(baseRecipe, objects, new SceneLightingMetadata("star:giant", 1.5,
            new SkyColor(0.01, 0.005, 0.004), 0.7)
        {
            AmbientTrilight = new AmbientTrilight(new SkyColor(0.05, 0.03, 0.02), new SkyColor(0.03, 0.02, 0.01),
                new SkyColor(0.01, 0.005, 0.003)),
            ColorGrading = "None",
            ShadowFill = new SkyColor(0.07, 0.05, 0.04),
        });
    }

    /// <summary>A SHA-256 digest of the generated data, numbers rounded to 9
    /// decimals, so the last bits of floating point can't matter.</summary>
    internal static string Digest(SectorCelestialSet set)
    {
        var sb = new StringBuilder();
        // Rounding to 9 decimals before "R" formatting means values that differ only past the
        // ninth decimal print the same; invariant culture keeps the decimal separator a dot on
        // every machine, so the digest doesn't depend on the test host's locale.
        void N(double v) => sb.Append(Math.Round(v, 9).ToString("R", CultureInfo.InvariantCulture)).Append(';');
        void V(SkyVec3 v)
        {
            N(v.X);
            N(v.Y);
            N(v.Z);
        }
        void C(SkyColor w)
        {
            N(w.R);
            N(w.G);
            N(w.B);
        }

        var l = set.Light;
        sb.Append(set.GeneratorVersion).Append('|').Append(l.PrimaryObjectId).Append('|')
            .Append(l.NightFamilyId).Append(l.NightFamilyPaletteVersion);
        V(l.Direction);
        C(l.LinearColor);
        N(l.TemperatureKelvin);
        N(l.Intensity);
        N(l.ShadowStrength);
        sb.Append(l.AmbientMode).Append(l.ColorGrading).Append(';');
        C(l.AmbientSky);
        C(l.AmbientEquator);
        C(l.AmbientGround);
        // The presence flag is written before the optional colour, so a missing shadow fill and a
        // present one can't produce the same text.
        sb.Append(l.ShadowFill is not null).Append(';');
        if (l.ShadowFill is { } sf)
        {
            C(sf);
        }

        foreach (var o in set.Objects)
        {
            // Objects are hashed in the order the generator returns them, so reordering the output
            // changes the digest even when the data is the same.
            sb.Append('|').Append(o.Id).Append(o.Archetype).Append(o.Seed).Append(';');
            V(o.Direction);
            N(o.AngularRadius);
            sb.Append(o.CompositionPriority).Append(';');
            if (o.Star is { } s)
            {
                N(s.TemperatureKelvin);
                C(s.LinearColor);
                sb.Append(s.ColorAuthored).Append(s.SurfaceMode).Append(';');
                N(s.RelativeLuminosity);
                foreach (var a in new[] { s.Brightness, s.LimbDarkening, s.CoronaIntensity,
                             s.CoronaOuterRadius, s.CoronaIrregularity, s.HaloIntensity, s.HaloRadius,
                             s.MaxRadiance, s.CoreWhite, s.SurfaceStrength, s.SurfaceScale,
                             s.SurfaceOctaves, s.GranulationContrast, s.LaneStrength, s.CellScale,
                             s.CellContrast, s.SpotAmount, s.SpotScale, s.FaculaeAmount,
                             s.SurfaceSeed }) { N(a); }
            }

            if (o.Planet is { } p)
            {
                sb.Append(p.SurfaceProfile).Append(p.MaterialClass).Append(';');
                foreach (var c in p.Palette)
                {
                    C(c);
                }

                N(p.AtmosphereDepth);
                C(p.AtmosphereColor);
                V(p.PoleAxis);
                foreach (var r in p.Rings)
                {
                    sb.Append(r.MaterialProfile).Append(';');
                    N(r.InnerRadius);
                    N(r.OuterRadius);
                    V(r.Normal);
                    N(r.Opacity);
                }

                // The shader parameters are part of the same recipe, so
                // the same recipe gives the same parameters.
                foreach (var bits in PlanetShadingSolverTests.Fingerprint(p.Shading).Split('|')[0].Split(';'))
                {
                    N(double.Parse(bits, CultureInfo.InvariantCulture));
                }

                // Only the part after the first '|' is appended as text; the numeric part before
                // it went through N above, so its values are rounded like every other number.
                sb.Append(PlanetShadingSolverTests.Fingerprint(p.Shading).Split('|', 2)[1]).Append(';');
            }
        }

        // The digest is lowercase hex so it can be compared as text against the pinned strings;
        // any change to what is appended above changes every pinned value, so the order and format
        // of the appends are part of the pin.
        using var sha = SHA256.Create();
        return Convert.ToHexString(sha.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString()))).ToLowerInvariant();
    }
}
