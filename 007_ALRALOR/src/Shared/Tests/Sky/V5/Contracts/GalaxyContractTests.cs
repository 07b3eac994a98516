/*
 * Tests how galaxy components in a sector visual recipe behave in the binary codec, the validator
 * and the generation-input hashes. The Galaxy helper builds a valid default component whose
 * parameters can be overridden one at a time, and With wraps the components in a fixed reference
 * recipe. Each test builds a recipe through these helpers, then passes it to the codec, the
 * validator or SkyGenerationInput. The checks cover lossless round trips, rejection of a tampered
 * kind byte, range and count limits, gating by component version, and that galaxies change the
 * smooth-background hash but leave the star-catalog hash alone.
 */
using System;
using System.Linq;
using NUnit.Framework;
using ALRALOR.Shared.Sky.V5.Contracts;
using ALRALOR.Shared.Sky.V5.Identity;
using ALRALOR.Shared.Sky.V5.Serialization;

namespace ALRALOR.Shared.Tests.Sky.V5.Contracts
{
    using Math = System.Math;
    [TestFixture]
    public sealed class GalaxyContractTests
    {
        /// <summary>
        /// The defaults form a valid galaxy: (0.6, 0, 0.8) has length 1 because 0.36 + 0.64 = 1.
        /// Named parameters let a test change a single field and leave the rest at these values.
        /// </summary>
        internal static GalaxyComponent Galaxy(GalaxyKind kind = GalaxyKind.Spiral,
            double x = 0.6, double y = 0.0, double z = 0.8, double size = 8.0,
            double inclination = 40.0, double pa = 30.0, double brightness = 1.0, ulong seed = 77)
        {
            return new GalaxyComponent(kind, new SkyDirection(x, y, z),
                size, inclination, pa, brightness, seed);
        }

        /// <summary>
        /// (S, S, -S) is a unit direction with every component nonzero, since 3 × (1/3) = 1.
        /// </summary>
        static readonly double S = 1.0 / Math.Sqrt(3.0);

        /// <summary>
        /// Every recipe field except the component version and the galaxies is fixed. A nebula is
        /// supplied only when the component version is at least SkyContractVersions.Components, so
        /// With(1, ...) yields a version-1 recipe with no nebula.
        /// </summary>
        static SectorVisualRecipe With(int component = SkyContractVersions.Components,
            params GalaxyComponent[] galaxies) =>
            ReferenceSkyRecipeFactory.Create(1, component, 1, 1, "sky-animation-v1", 0.75, 5778.0, 1.1,
                "radiance-v1", "composition-v1", "reflection-mist",
                SmoothBackgroundLayerKind.Nebula, BackgroundModifierKind.DustVoid, BackgroundLandmarkKind.DistantStructure,
                "LicenseRef-ALRALOR", "Assets/StreamingAssets/ThirdPartyNotices/ALRALOR.txt", "visual-data", 1, "catalog-a",
                false,
                null, null, null,
                component >= SkyContractVersions.Components
                    ? new NebulaComponent(NebulaDna.IonizationFront, 1, "IndigoDust", "sky-nebula-lookdev-v2-cs-5", null)
                    : null,
                null, null,
                galaxies: galaxies);

        [Test]
        public void Codec_RoundTripsGalaxies_InRecipeOrder()
        {
            // The seed is above 2^32, so the upper bytes of the ulong must survive the round trip.
            var o0 = Galaxy(GalaxyKind.Spiral, 0.6, 0.0, 0.8, 9.0, 87.5, 12.5, 1.1, 244837814094590);
            // A position angle of 359.5 and a direction with a negative component exercise values
            // away from the defaults.
            var o1 = Galaxy(GalaxyKind.Irregular, S, S, -S, 4.5, 35.0, 359.5, 0.9, 5);

            var bytes = SectorVisualRecipeBinaryCodec.Serialize(With(galaxies: new[] { o0, o1 }));
            var restored = SectorVisualRecipeBinaryCodec.Deserialize(bytes).Galaxies;
            Assert.That(restored.Count, Is.EqualTo(2));

            // Each original is paired with the restored galaxy at the same index, so this checks
            // that order is preserved as well as the values.
            foreach (var (original, r) in new[] { (o0, restored[0]), (o1, restored[1]) })
            {
                Assert.That(r.Kind, Is.EqualTo(original.Kind));
                Assert.That(r.Direction, Is.EqualTo(original.Direction));
                // The tuple compares the doubles exactly, so the codec must be lossless for every
                // numeric field.
                Assert.That((r.AngularSizeDegrees, r.InclinationDegrees, r.PositionAngleDegrees, r.Brightness, r.Seed),
                    Is.EqualTo((original.AngularSizeDegrees, original.InclinationDegrees, original.PositionAngleDegrees,
                        original.Brightness, original.Seed)));
            }

            // Serializing the deserialized recipe again must give identical bytes, so the encoding
            // is deterministic.
            Assert.That(SectorVisualRecipeBinaryCodec.Serialize(SectorVisualRecipeBinaryCodec.Deserialize(bytes)), Is.EqualTo(bytes));
        }

        [Test]
        public void Codec_RejectsUnknownKindByteWithoutSilentMigration()
        {
            var bytes = SectorVisualRecipeBinaryCodec.Serialize(With(galaxies: new[]
            {
                Galaxy(GalaxyKind.Elliptical, 0.6, 0.0, 0.8, 8.0, 40.0, 30.0, 1.0, 77)
            }));

            // The galaxy record ends the payload: kind(1) direction(24)
            // size(8) inclination(8) pa(8) brightness(8) seed(8).
            int kindOffset = bytes.Length - 65;
            // 1 + 24 + 5 × 8 = 65, so the kind byte is 65 bytes from the end. This assert confirms
            // that layout before the byte is changed.
            Assert.That(bytes[kindOffset], Is.EqualTo((byte)GalaxyKind.Elliptical));
            // The deserializer must reject this value with InvalidGalaxies and must not map it to
            // another kind.
            bytes[kindOffset] = 9;

            var error = Assert.Throws<SkySerializationException>(
                () => SectorVisualRecipeBinaryCodec.Deserialize(bytes));
            Assert.That(error!.Code, Is.EqualTo(SkyValidationCodes.InvalidGalaxies));
        }

        [Test]
        public void Validator_AcceptsUpToTwoValidGalaxies()
        {
            // Zero, one and two galaxies pass. The third call uses three galaxies, one more than
            // any accepted here.
            Assert.That(SectorVisualRecipeValidator.Validate(With(galaxies: Array.Empty<GalaxyComponent>())).IsValid, Is.True, "no galaxies");
            Assert.That(SectorVisualRecipeValidator.Validate(With(galaxies: new[] { Galaxy() })).IsValid, Is.True);
            Assert.That(SectorVisualRecipeValidator.Validate(With(galaxies: new[] { Galaxy(), Galaxy(seed: 2) })).IsValid, Is.True);

            var result = SectorVisualRecipeValidator.Validate(With(galaxies: new[] { Galaxy(), Galaxy(), Galaxy() }));
            Assert.That(result.Errors.Select(e => e.Code), Does.Contain(SkyValidationCodes.InvalidGalaxies));
        }

        /// <summary>
        /// Each case changes one value of the valid default. For example, (0.6, 0, 0.7) has length
        /// √0.85 ≈ 0.922, so the direction is not a unit vector. The other cases put size,
        /// inclination, position angle or brightness out of range, and one uses a NaN size.
        /// </summary>
        [TestCase(0.6, 0.0, 0.7, 8.0, 40.0, 30.0, 1.0, TestName = "Validator_RejectsGalaxy_DirectionNotUnit")]
        [TestCase(0.6, 0.0, 0.8, 0.5, 40.0, 30.0, 1.0, TestName = "Validator_RejectsGalaxy_TooSmall")]
        [TestCase(0.6, 0.0, 0.8, 25.0, 40.0, 30.0, 1.0, TestName = "Validator_RejectsGalaxy_TooLarge")]
        [TestCase(0.6, 0.0, 0.8, 8.0, 91.0, 30.0, 1.0, TestName = "Validator_RejectsGalaxy_InclinationOver90")]
        [TestCase(0.6, 0.0, 0.8, 8.0, -1.0, 30.0, 1.0, TestName = "Validator_RejectsGalaxy_NegativeInclination")]
        [TestCase(0.6, 0.0, 0.8, 8.0, 40.0, 360.0, 1.0, TestName = "Validator_RejectsGalaxy_PositionAngle360")]
        [TestCase(0.6, 0.0, 0.8, 8.0, 40.0, 30.0, 0.0, TestName = "Validator_RejectsGalaxy_ZeroBrightness")]
        [TestCase(0.6, 0.0, 0.8, 8.0, 40.0, 30.0, 4.5, TestName = "Validator_RejectsGalaxy_TooBright")]
        [TestCase(0.6, 0.0, 0.8, double.NaN, 40.0, 30.0, 1.0, TestName = "Validator_RejectsGalaxy_NaNSize")]
        public void Validator_RejectsOutOfRangeGalaxy(double x, double y, double z,
            double size, double inc, double pa, double br)
        {
            var result = SectorVisualRecipeValidator.Validate(With(galaxies: new[]
            {
                Galaxy(GalaxyKind.Spiral, x, y, z, size, inc, pa, br, 77)
            }));

            Assert.That(result.Errors.Select(e => e.Code), Does.Contain(SkyValidationCodes.InvalidGalaxies));
        }

        [Test]
        public void Validator_RejectsUnknownKind_AndGalaxiesInVersion1()
        {
            var unknown = SectorVisualRecipeValidator.Validate(With(galaxies: new[]
            {
                Galaxy((GalaxyKind)0)
            }));
            Assert.That(unknown.Errors.Select(e => e.Code), Does.Contain(SkyValidationCodes.InvalidGalaxies));

            // In a component-version-1 recipe, a galaxy that is otherwise valid is still rejected.
            var v1 = SectorVisualRecipeValidator.Validate(With(1, galaxies: new[] { Galaxy() }));
            Assert.That(v1.Errors.Select(e => e.Code), Does.Contain(SkyValidationCodes.InvalidGalaxies));
        }

        [Test]
        public void Galaxies_AreBackgroundInput_EachParameterChangesTheBakeKey()
        {
            // The baseline is the hash of a recipe with one default galaxy, and each check below
            // compares against it.
            SmoothBackgroundInputHash baseline = SkyGenerationInput.Create(With(galaxies: new[] { Galaxy() })).SmoothBackgroundInputHash;

            Assert.That(SkyGenerationInput.Create(With(galaxies: Array.Empty<GalaxyComponent>())).SmoothBackgroundInputHash,
                Is.Not.EqualTo(baseline), "presence");

            // Each variant changes one parameter. x: 0.8 with z: 0.6 keeps the direction a unit
            // vector, so only the direction differs.
            GalaxyComponent[] variants =
            {
                Galaxy(GalaxyKind.Irregular), Galaxy(x: 0.8, z: 0.6),
                Galaxy(size: 8.5), Galaxy(inclination: 41.0), Galaxy(pa: 31.0),
                Galaxy(brightness: 1.01), Galaxy(seed: 78)
            };
            foreach (var variant in variants)
                Assert.That(SkyGenerationInput.Create(With(galaxies: new[] { variant })).SmoothBackgroundInputHash,
                    Is.Not.EqualTo(baseline), $"{variant.Kind} {variant.AngularSizeDegrees} {variant.InclinationDegrees} {variant.PositionAngleDegrees} {variant.Brightness} {variant.Seed}");

            // The same two galaxies in swapped order must give different hashes, so galaxy order
            // is part of the key.
            var orderAB = SkyGenerationInput.Create(With(galaxies: new[] { Galaxy(seed: 77), Galaxy(seed: 2) })).SmoothBackgroundInputHash;
            var orderBA = SkyGenerationInput.Create(With(galaxies: new[] { Galaxy(seed: 2), Galaxy(seed: 77) })).SmoothBackgroundInputHash;
            Assert.That(orderBA, Is.Not.EqualTo(orderAB));

            // A galaxy must not change the star-catalog hash, which is compared with a recipe that
            // has no galaxies.
            Assert.That(
                SkyGenerationInput.Create(With(galaxies: new[] { Galaxy(seed: 77) })).StarCatalogInputHash,
                Is.EqualTo(SkyGenerationInput.Create(With()).StarCatalogInputHash));
        }
    }
}
