using NUnit.Framework;
using System;
using System.IO;
using System.Linq;
using ALRALOR.Shared.Sky.V5.Contracts;
using ALRALOR.Shared.Sky.V5.Generation;
using ALRALOR.Shared.Sky.V5.Identity;
using ALRALOR.Shared.Sky.V5.Serialization;
using ALRALOR.Shared.Tests.Sky.V5.Generation;
using ALRALOR.Tools.SkyBake;

namespace ALRALOR.Shared.Tests.Sky.V5.Bake
{
    using Math = System.Math;
    // `NebulaComponent.Illuminator` is an optional light source for the nebula.
    // These tests pin its invariants:
    //
    //   with an illuminator, changing the primary visible star's temperature or
    //   direction must NOT change the background generation input, and
    //   changing the illuminator must;
    //   without an illuminator the primary star lights the nebula;
    //   the binary codec round-trips the field, and an absent one writes nothing;
    //   the validator rejects a non-unit direction and a non-positive temperature;
    //   the authored visible stars keep their calibrated values.
    [TestFixture]
    public sealed class NebulaIlluminatorTests
    {
        /// <summary>
        /// Recipes are read from the test output folder, so the JSON files must be copied next to
        /// the test assembly.
        /// </summary>
        private static readonly string RecipeDir = Path.Combine(AppContext.BaseDirectory, "configs", "sky", "nachalo");

        private static SectorVisualRecipe Load(string key)
        {
            return SkyRecipeJson.Load(Path.Combine(RecipeDir, key + ".json")).Recipe;
        }

        private static string Background(SectorVisualRecipe r)
        {
            // Only the smooth-background hash is compared, so these tests detect changes to the
            // generation input rather than to rendered pixels.
            return SkyGenerationInput.Create(r).SmoothBackgroundInputHash.Value;
        }

        /// <summary>The authored primary visible star.</summary>
        private static CelestialObject Primary(SectorVisualRecipe r)
        {
            // Single throws when there is no object, or more than one, with the lighting's primary
            // id, which fails the test on malformed recipes.
            return r.CelestialObjects.Single(o => o.Id == r.Lighting.PrimaryCelestialObjectId);
        }

        /// <summary>The primary visible star with its direction and emission
        /// temperature replaced.</summary>
        private static SectorVisualRecipe WithPrimary(SectorVisualRecipe r, SkyDirection direction, double temperature)
        {
            // Every other celestial object is passed through unchanged, so only the primary's
            // direction and emission temperature differ.
            return CelestialObjectsGeneratorTests.With(r, r.CelestialObjects.Select(o => o.Id == r.Lighting.PrimaryCelestialObjectId
                ? new CelestialObject(o.Id, o.Archetype, direction, o.AngularRadius, o.CompositionPriority,
                    new CelestialEmissionProfile(o.Emission.RadianceVersion, temperature, o.Emission.LinearColor, o.Emission.RelativeLuminosity),
                    o.Animation, o.Planet, o.Moon)
                : o));
        }

        /// <summary>The same recipe with its component's illuminator replaced.</summary>
        private static SectorVisualRecipe WithIlluminator(SectorVisualRecipe r, NebulaIlluminatorSource? illuminator)
        {
            NebulaComponent n = r.Nebula;
            // Shape is copied along with the constructor arguments so the illuminator is the only
            // nebula field that changes.
            NebulaComponent next = new NebulaComponent(
                n.Dna, n.PaletteCatalogVersion, n.FamilyId, n.GeneratorVersion, n.ShapeSeed)
            {
                Shape = n.Shape,
                Illuminator = illuminator
            };
            // Every other recipe field is reused as is, so any difference in hash or bytes comes
            // from the nebula's illuminator.
            return new SectorVisualRecipe(
                r.SchemaVersion, r.ComponentVersion, r.PaletteVersion, r.SemanticsVersion, r.AnimationVersion,
                r.ScopeKey, r.RegionSeed, r.SectorSeed, r.RecipeRevision,
                r.BackgroundProfile, r.SmoothBackground, r.FaintStars, r.BrightStars,
                r.CelestialObjects, r.BackgroundLandmarks, r.BackgroundModifiers, r.Lighting, r.Composition,
                r.Provenance, next, r.Constellations, r.BraraRo, r.Galaxies);
        }

        [Test]
        public void VisibleStarChange_WithAnIlluminator_KeepsTheBackgroundInput()
        {
            // tianya and severny carry one. The cloud's light comes off that
            // field, so moving the primary star does not reach the generation input.
            foreach (string key in new[] { "severny", "tianya" })
            {
                SectorVisualRecipe r = Load(key);
                // The tests below rely on both recipes carrying an illuminator; this assertion
                // fails early if one is removed.
                Assert.That(r.Nebula!.Illuminator, Is.Not.Null, key);
                // Dir(10, 12) and 9000 K differ from the authored star, so an unchanged hash shows
                // the star no longer feeds the background input.
                Assert.That(Background(WithPrimary(r, Dir(10, 12), 9000)), Is.EqualTo(Background(r)), key);
            }
        }

        [Test]
        public void IlluminatorChange_ChangesTheBackgroundInput()
        {
            // Moving the illuminator is a new recipe, and the generation input
            // must say so.
            foreach (string key in new[] { "severny", "tianya" })
            {
                SectorVisualRecipe r = Load(key);
                NebulaIlluminatorSource i = r.Nebula!.Illuminator!;
                // A 100 K step is enough; any change to temperature must alter the hash.
                Assert.That(Background(WithIlluminator(r, new NebulaIlluminatorSource(i.Direction, i.TemperatureKelvin + 100))), Is.Not.EqualTo(Background(r)), key + " temperature");
                Assert.That(Background(WithIlluminator(r, new NebulaIlluminatorSource(Dir(10, 12), i.TemperatureKelvin))), Is.Not.EqualTo(Background(r)), key + " direction");
            }
        }

        [Test]
        public void WithoutAnIlluminator_ThePrimaryStarLightsTheNebulaAsBefore()
        {
            foreach (string key in new[] { "severny", "tianya" })
            {
                SectorVisualRecipe r = Load(key);
                NebulaIlluminatorSource i = r.Nebula!.Illuminator!;

                // Without the field, a primary star placed where the illuminator
                // was gives the same generation input.
                SectorVisualRecipe legacy = WithPrimary(WithIlluminator(r, null), i.Direction, i.TemperatureKelvin);
                Assert.That(Background(legacy), Is.EqualTo(Background(r)), key);

                // ...and then moving the star changes it.
                Assert.That(Background(WithPrimary(legacy, Dir(10, 12), 9000)), Is.Not.EqualTo(Background(r)), key + ": star lights the nebula");

                // The primary illuminator resolves to the field's direction and temperature.
                NebulaIlluminator ill = NebulaRecipeBinding.PrimaryIlluminator(r);
                Assert.That(ill.TemperatureKelvin, Is.EqualTo(i.TemperatureKelvin), key);
                Assert.That(new[] { ill.CubeDirection.X, ill.CubeDirection.Y, ill.CubeDirection.Z },
                    Is.EqualTo(new[] { i.Direction.X, i.Direction.Y, i.Direction.Z }).Within(1e-12), key);
            }
        }

        [Test]
        public void BinaryCodec_RoundTripsTheIlluminator_AndRecipesWithoutItKeepTheirBytes()
        {
            // tianya carries an illuminator.
            SectorVisualRecipe r = Load("tianya");
            SectorVisualRecipe back = SectorVisualRecipeBinaryCodec.Deserialize(SectorVisualRecipeBinaryCodec.Serialize(r));
            Assert.That(back.Nebula!.Illuminator!.TemperatureKelvin, Is.EqualTo(r.Nebula!.Illuminator!.TemperatureKelvin));
            Assert.That(back.Nebula.Illuminator.Direction, Is.EqualTo(r.Nebula.Illuminator.Direction));
            // Re-encoding the decoded recipe must give identical bytes, so no field is lost or
            // reordered on the way back.
            Assert.That(SectorVisualRecipeBinaryCodec.Serialize(back), Is.EqualTo(SectorVisualRecipeBinaryCodec.Serialize(r)));

            // The illuminator is an appended section and an absent one writes nothing.
            SectorVisualRecipe withoutIll = WithIlluminator(r, null);
            byte[] withBytes = SectorVisualRecipeBinaryCodec.Serialize(r);
            byte[] withoutBytes = SectorVisualRecipeBinaryCodec.Serialize(withoutIll);
            // The difference is one byte plus four 8-byte values, so 33 bytes; a reordered or
            // wider field changes this count.
            Assert.That(withBytes.Length - withoutBytes.Length, Is.EqualTo(1 + 4 * 8), "the illuminator is an appended section");
            // An absent section must decode as null rather than as a zeroed illuminator.
            Assert.That(SectorVisualRecipeBinaryCodec.Deserialize(withoutBytes).Nebula!.Illuminator, Is.Null);
        }

        [Test]
        public void Validator_RejectsAnInvalidIlluminator()
        {
            // tianya carries an illuminator; it is replaced for each case.
            SectorVisualRecipe r = Load("tianya");
            NebulaIlluminatorSource i = r.Nebula!.Illuminator!;

            Assert.That(SectorVisualRecipeValidator.Validate(WithIlluminator(r,
                new NebulaIlluminatorSource(new SkyDirection(1, 1, 0), 3600))).IsValid, Is.False, "not a unit direction");
            Assert.That(SectorVisualRecipeValidator.Validate(WithIlluminator(r,
                new NebulaIlluminatorSource(i.Direction, 0))).IsValid, Is.False, "no temperature");
        }

        // ---- the authored visible stars ----

        [Test]
        public void VisibleStars_FollowTheOperatorChoiceByFrames()
        {
            // The variable name says severny, but the recipe loaded and checked here is tianya.
            SectorVisualRecipe severny = Load("tianya");
            CelestialObject star = Primary(severny);
            NebulaIlluminatorSource i = severny.Nebula!.Illuminator!;

            Assert.That(star.Emission.TemperatureKelvin, Is.EqualTo(3400));
            Assert.That(star.AngularRadius, Is.EqualTo(0.1309).Within(1e-9));

            // The illuminator shares the star's azimuth and sits one angular
            // radius below it.
            (double azS, double elS) = SkyBakePipeline.AzEl(new SkyVec3(star.Direction.X, star.Direction.Y, star.Direction.Z));
            (double azI, double elI) = SkyBakePipeline.AzEl(new SkyVec3(i.Direction.X, i.Direction.Y, i.Direction.Z));
            // A tolerance of 0.01 degrees allows for rounding in the authored direction values.
            Assert.That(azS, Is.EqualTo(azI).Within(0.01), "same azimuth");
            // AzEl works in degrees while AngularRadius is in radians, so 0.1309 rad becomes about
            // 7.5 degrees of elevation difference.
            Assert.That(elS - elI, Is.EqualTo(star.AngularRadius * 180 / System.Math.PI).Within(0.01), "raised by its angular radius");

            Assert.That(Primary(Load("severny")).AngularRadius, Is.EqualTo(0.0873).Within(1e-9));
            Assert.That(Primary(Load("perekrestok")).Emission.TemperatureKelvin, Is.EqualTo(4500));
            Assert.That(Primary(Load("bridgeport")).Emission.TemperatureKelvin, Is.EqualTo(6200));
        }

        [Test]
        public void VisibleStars_FollowTheOperatorChoiceS3AndS1()
        {
            {
                // S3: a small, bright core.
                CelestialObject permekrestok = Primary(Load("perekrestok"));
                StarAppearance p = permekrestok.Appearance;
                Assert.That(permekrestok.AngularRadius, Is.EqualTo(0.03).Within(1e-9));
                Assert.That(p.AuthoredColor, Is.EqualTo(new SkyColor(1.00, 0.47, 0.12)));
                Assert.That(new[] { p.Brightness, p.MaxRadiance, p.CoreWhite, p.LimbDarkening,
                                    p.CoronaIntensity, p.CoronaOuterRadius, p.HaloIntensity, p.HaloRadius },
                    Is.EqualTo(new[] { 3.0, 1.0, 0.0, 0.6, 0.45, 2.6, 0.65, 5.5 }));
                // The primary light intensity is pinned together with the star's appearance, so
                // retuning either shows up here.
                Assert.That(Load("perekrestok").Lighting.PrimaryIntensity, Is.EqualTo(2.0));

                // S1: no radiance cap.
                CelestialObject bridgeport = Primary(Load("bridgeport"));
                StarAppearance s = bridgeport.Appearance;
                Assert.That(bridgeport.AngularRadius, Is.EqualTo(0.009).Within(1e-9));
                Assert.That(s.AuthoredColor, Is.EqualTo(new SkyColor(0.94, 0.97, 1.00)));
                Assert.That(new[] { s.Brightness, s.MaxRadiance, s.CoreWhite, s.LimbDarkening,
                                    s.CoronaIntensity, s.CoronaOuterRadius, s.HaloIntensity, s.HaloRadius },
                    Is.EqualTo(new[] { 6.0, StarAppearance.NoRadianceCap, 0.0, 0.5, 0.20, 2.2, 0.35, 7.0 }),
                    "S1: no radiance cap");
                Assert.That(Load("bridgeport").Lighting.PrimaryIntensity, Is.EqualTo(1.65));
            }
        }

        // ---- helpers -------------------------------------------------------

        private static SkyDirection Dir(double az, double el)
        {
            double a = az * Math.PI / 180.0, e = el * Math.PI / 180.0;
            // Azimuth is measured from +Z toward +X and elevation from the horizon toward +Y; for
            // example Dir(0, 0) is (0, 0, 1) and Dir(0, 90) is (0, 1, 0). The result always has
            // unit length.
            return new SkyDirection(Math.Cos(e) * Math.Sin(a), Math.Sin(e), Math.Cos(e) * Math.Cos(a));
        }
    }
}
