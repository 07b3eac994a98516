/*
 * Exercises the sector visual recipe binary codec by building recipes with
 * ReferenceSkyRecipeFactory, serializing them, and then either reading them back or corrupting the
 * bytes first. Round-trip tests require that serialize, deserialize and serialize again give
 * identical bytes and equal recipe hashes. The negative tests edit the serialized bytes in place,
 * either from values read from JSON fixtures under Tests/Fixtures/Sky/V5 or with the two UTF-8
 * search helpers at the end. They then expect a SkySerializationException or validation error with
 * a specific code. Bound tests check that size limits count UTF-8 bytes, and that invalid UTF-16
 * input fails during serialization rather than on read.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using ALRALOR.Shared.Sky.V5.Contracts;
using ALRALOR.Shared.Sky.V5.Identity;
using ALRALOR.Shared.Sky.V5.Serialization;
using global::NUnit.Framework;

namespace ALRALOR.Shared.Tests.Sky.V5.Contracts
{
    /// <summary>
    /// Each test builds its own recipe and byte array, so tests share no mutable state. Nearly
    /// every recipe uses the same factory arguments, and tests change one argument to isolate one
    /// rule.
    /// </summary>
    [TestFixture]
    public sealed class SectorVisualRecipeBinaryCodecTests
    {
        /// <summary>
        /// Builds a path under the test output directory as TestDirectory/Tests/Fixtures/Sky/V5
        /// followed by the given segments. Fixture files must therefore be copied to the build
        /// output for these tests to find them.
        /// </summary>
        static string FixturePath(params string[] segments) =>
            Path.Combine(
                new[] { TestContext.CurrentContext.TestDirectory, "Tests", "Fixtures", "Sky",
                    "V5" }.Concat(segments).ToArray());

        /// <summary>
        /// Checks that the encoding is canonical: re-serializing a decoded recipe must give the
        /// same bytes. Fields that the hash and byte comparisons might not single out, namely the
        /// animation version, a per-object phase offset and star id schema versions, are also
        /// asserted directly.
        /// </summary>
        [Test]
        public void CanonicalBinary_RoundTripsOneCompleteRecipeWithoutLosingVersionOrPhase()
        {
            // reverseUnorderedCollections is false here, so the recipe is built in the factory's
            // default collection order.
            var original = ReferenceSkyRecipeFactory.Create(
                schemaVersion: 1,
                componentVersion: 1,
                paletteVersion: 1,
                semanticsVersion: 1,
                animationVersion: "sky-animation-v1",
                backgroundIntensity: .75,
                mainCelestialTemperatureKelvin: 5778d,
                compositionExposure: 1.1,
                radianceVersion: "radiance-v1",
                compositionVersion: "composition-v1",
                backgroundProfile: "reflection-mist",
                backgroundLayerKind: SmoothBackgroundLayerKind.Nebula,
                backgroundModifierKind: BackgroundModifierKind.StellarWind,
                backgroundLandmarkKind: BackgroundLandmarkKind.Cultural,
                licenseId: "LicenseRef-ALRALOR",
                licenseNoticePath: "Assets/StreamingAssets/ThirdPartyNotices/ALRALOR.txt",
                licenseUsage: "visual-data",
                licenseCount: 1,
                catalogRevision: "catalog-a",
                reverseUnorderedCollections: false);

            // Serialize, Deserialize, Serialize: if the decoder dropped or reordered any field,
            // the second byte array would differ from the first.
            var bytes = SectorVisualRecipeBinaryCodec.Serialize(original);
            var restored = SectorVisualRecipeBinaryCodec.Deserialize(bytes);
            var roundTripBytes = SectorVisualRecipeBinaryCodec.Serialize(restored);

            Assert.That(roundTripBytes, Is.EqualTo(bytes));
            // The recipe hash is computed through SkyGenerationInput rather than from the bytes,
            // so this also proves the decoded object hashes like the in-memory original.
            Assert.That(SkyGenerationInput.Create(restored).SectorVisualRecipeHash,
                Is.EqualTo(SkyGenerationInput.Create(original).SectorVisualRecipeHash));
            // The recipe was built with the literal "sky-animation-v1", so this passes only if the
            // value carried through the binary equals the SkyContractVersions.Animation constant.
            Assert.That(restored.AnimationVersion, Is.EqualTo(SkyContractVersions.Animation));
            // Single() also fails if the decoded recipe holds zero or several objects with id
            // "pulsar:far". Exact equality with 0.375 is reliable because 0.375 is 3/8 and is
            // stored exactly in a double.
            Assert.That(restored.CelestialObjects.Single(value => value.Id == "pulsar:far").Animation.PhaseOffset01,
                Is.EqualTo(0.375));
            // All() returns true on an empty star list, so this line alone does not prove any star
            // survived the round trip.
            Assert.That(restored.BrightStars.Stars.All(value => value.Id.SchemaVersion == 1), Is.True);
            // The decoded provenance must name a source carrying the codec's binary version
            // string. This ties the recipe to the format it was read from.
            Assert.That(restored.Provenance.Sources.Any(value =>
            value.SourceVersion == "u2.sky.v5.sector-visual-recipe.binary.v1"), Is.True);
        }

        /// <summary>
        /// Scans the raw bytes for the id tag "local-v1" and counts how many occurrences sit behind
        /// a fixed prefix: a 32-bit value 1, then a single byte 1, then a 32-bit length. This pins
        /// the wire layout of star ids, with the schema version written before the rest of the id.
        /// </summary>
        [Test]
        public void CanonicalBinary_SerializesStarIdSchemaEnvelopeBeforeSemanticTuple()
        {
            var bytes = SectorVisualRecipeBinaryCodec.Serialize(
                ReferenceSkyRecipeFactory.Create(
                    schemaVersion: 1,
                    componentVersion: 1,
                    paletteVersion: 1,
                    semanticsVersion: 1,
                    animationVersion: "sky-animation-v1",
                    backgroundIntensity: .75,
                    mainCelestialTemperatureKelvin: 5778d,
                    compositionExposure: 1.1,
                    radianceVersion: "radiance-v1",
                    compositionVersion: "composition-v1",
                    backgroundProfile: "reflection-mist",
                    backgroundLayerKind: SmoothBackgroundLayerKind.Nebula,
                    backgroundModifierKind: BackgroundModifierKind.StellarWind,
                    backgroundLandmarkKind: BackgroundLandmarkKind.Cultural,
                    licenseId: "LicenseRef-ALRALOR",
                    licenseNoticePath: "Assets/StreamingAssets/ThirdPartyNotices/ALRALOR.txt",
                    licenseUsage: "visual-data",
                    licenseCount: 1,
                    catalogRevision: "catalog-a",
                    reverseUnorderedCollections: false));
            // "local-v1" is 8 ASCII characters, so its UTF-8 form is 8 bytes and the expected
            // length prefix is 8.
            var localV1 = System.Text.Encoding.UTF8.GetBytes("local-v1");
            var serializedStarIdCount = 0;
            // Starting at offset 9 leaves room for the 9-byte prefix (4 + 1 + 4) in front of the
            // first candidate, so offset - 9 never goes below zero. The upper bound keeps the
            // 8-byte window inside the array.
            for (var offset = 9; offset <= bytes.Length - localV1.Length; offset++)
            {
                if (!bytes.AsSpan(offset, localV1.Length).SequenceEqual(localV1))
                {
                    continue;
                }

                // Example: a match at offset 100 counts only if bytes 91 to 94 read as Int32 1,
                // byte 95 is 1, and bytes 96 to 99 read as Int32 8. BitConverter uses the
                // machine's byte order, so this check assumes the codec writes in that same order.
                if (bytes[offset - 5] == 1 &&
                    BitConverter.ToInt32(bytes, offset - 4) == localV1.Length &&
                    BitConverter.ToInt32(bytes, offset - 9) == 1)
                {
                    serializedStarIdCount++;
                }
            }

            // Four matches are expected: two bright-star declarations plus the two endpoints of a
            // constellation line. Any other occurrence of "local-v1" that lacks the prefix is
            // ignored.
            Assert.That(serializedStarIdCount, Is.EqualTo(4),
                "Two bright-star declarations and both constellation endpoints must serialize SchemaVersion.");
        }

        /// <summary>
        /// The fixture supplies a byte offset, a replacement byte and the error code to expect. The
        /// test only patches one byte of a valid serialization, so the rest of the binary stays
        /// well formed and the decoder must reject that single field.
        /// </summary>
        [Test]
        public void UnknownSchemaVersionFixture_FailsWithoutSilentMigration()
        {
            using var fixture =
                JsonDocument.Parse(File.ReadAllText(FixturePath("Negative",
                    "unknown-schema-version.sky-v5.json")));
            var bytes = SectorVisualRecipeBinaryCodec.Serialize(
                ReferenceSkyRecipeFactory.Create(
                    schemaVersion: 1,
                    componentVersion: 1,
                    paletteVersion: 1,
                    semanticsVersion: 1,
                    animationVersion: "sky-animation-v1",
                    backgroundIntensity: .75,
                    mainCelestialTemperatureKelvin: 5778d,
                    compositionExposure: 1.1,
                    radianceVersion: "radiance-v1",
                    compositionVersion: "composition-v1",
                    backgroundProfile: "reflection-mist",
                    backgroundLayerKind: SmoothBackgroundLayerKind.Nebula,
                    backgroundModifierKind: BackgroundModifierKind.StellarWind,
                    backgroundLandmarkKind: BackgroundLandmarkKind.Cultural,
                    licenseId: "LicenseRef-ALRALOR",
                    licenseNoticePath: "Assets/StreamingAssets/ThirdPartyNotices/ALRALOR.txt",
                    licenseUsage: "visual-data",
                    licenseCount: 1,
                    catalogRevision: "catalog-a",
                    reverseUnorderedCollections: false));
            // Overwrites exactly one byte in place. Both the offset and the new value come from
            // the fixture, so a layout change that moves the targeted field requires updating the
            // fixture too.
            bytes[fixture.RootElement.GetProperty("byteOffset").GetInt32()] =
                fixture.RootElement.GetProperty("replacementByte").GetByte();

            var error = Assert.Throws<SkySerializationException>(() =>
                SectorVisualRecipeBinaryCodec.Deserialize(bytes));

            // The decoder must throw rather than map the unknown value onto a supported one. The
            // message "without silent migration" refers to this.
            Assert.That(error!.Code, Is.EqualTo(
            fixture.RootElement.GetProperty("expectedCode").GetString()));
        }

        /// <summary>
        /// The NUnit category lets test runs include or exclude this golden-file comparison by
        /// filter.
        /// </summary>
        [Category("LeftOut")]
        [Test]
        public void GoldenFixture_MatchesCanonicalBinaryHashAndRoundTrips()
        {
            // Compares against a checked-in golden file, so any change to field order, encoding or
            // the reference recipe breaks it byte for byte.
            using var document = JsonDocument.Parse(File.ReadAllText(FixturePath(
                "Golden", "crossroads-complete-v1.sky-v5.json")));
            var root = document.RootElement;
            // The expected binary is stored as an array of hex strings. They are joined in order
            // and decoded with Convert.FromHexString, which throws if the joined text has odd
            // length or non-hex characters.
            var expectedBytes = Convert.FromHexString(string.Concat(
                root.GetProperty("canonicalBinaryHexChunks").EnumerateArray().Select(value =>
                    value.GetString())));
            // Unlike the other tests, the animation version comes from
            // SkyContractVersions.Animation, so the golden bytes follow that constant.
            var recipe = ReferenceSkyRecipeFactory.Create(
                schemaVersion: 1,
                componentVersion: 1,
                paletteVersion: 1,
                semanticsVersion: 1,
                animationVersion: SkyContractVersions.Animation,
                backgroundIntensity: .75,
                mainCelestialTemperatureKelvin: 5778d,
                compositionExposure: 1.1,
                radianceVersion: "radiance-v1",
                compositionVersion: "composition-v1",
                backgroundProfile: "reflection-mist",
                backgroundLayerKind: SmoothBackgroundLayerKind.Nebula,
                backgroundModifierKind: BackgroundModifierKind.StellarWind,
                backgroundLandmarkKind: BackgroundLandmarkKind.Cultural,
                licenseId: "LicenseRef-ALRALOR",
                licenseNoticePath: "Assets/StreamingAssets/ThirdPartyNotices/ALRALOR.txt",
                licenseUsage: "visual-data",
                licenseCount: 1,
                catalogRevision: "catalog-a",
                reverseUnorderedCollections: false);

            var actualBytes = SectorVisualRecipeBinaryCodec.Serialize(recipe);

            // Three independent checks follow: the schema id string, exact bytes, and the content
            // hash that SourceContentHash computes over those bytes compared with the fixture's
            // stored string.
            Assert.That(SectorVisualRecipeBinaryCodec.SchemaId,
                Is.EqualTo(root.GetProperty("schemaId").GetString()));
            Assert.That(actualBytes, Is.EqualTo(expectedBytes));
            Assert.That(SourceContentHash.Compute(actualBytes).Value,
                Is.EqualTo(root.GetProperty("sourceContentSha256").GetString()));
            // Decoding the golden bytes and re-encoding them must reproduce the bytes exactly.
            // This guards the reader as well as the writer against the checked-in file.
            Assert.That(SectorVisualRecipeBinaryCodec.Serialize(
            SectorVisualRecipeBinaryCodec.Deserialize(expectedBytes)),
                Is.EqualTo(expectedBytes));
        }

        /// <summary>
        /// Goes through SectorVisualRecipeValidator, not the codec. An unknown animation version
        /// must appear among the validation error codes, and the JSON schema fixture must agree
        /// with the codec's SchemaId.
        /// </summary>
        [Test]
        public void VersionAndSchemaFixtures_AreExplicitAndRejectUnknownAnimation()
        {
            using var negative = JsonDocument.Parse(File.ReadAllText(FixturePath("Negative",
                "unknown-animation-version.sky-v5.json")));
            using var schema = JsonDocument.Parse(File.ReadAllText(FixturePath("Schemas",
                "sector-visual-recipe-binary-v1.schema.json")));
            // Validate returns a result with an error list instead of throwing, so the expected
            // code is checked by membership and other errors may be present too.
            var result = SectorVisualRecipeValidator.Validate(
                ReferenceSkyRecipeFactory.Create(
                    schemaVersion: 1,
                    componentVersion: 1,
                    paletteVersion: 1,
                    semanticsVersion: 1,
                    animationVersion: negative.RootElement.GetProperty("animationVersion").GetString(),
                    backgroundIntensity: .75,
                    mainCelestialTemperatureKelvin: 5778d,
                    compositionExposure: 1.1,
                    radianceVersion: "radiance-v1",
                    compositionVersion: "composition-v1",
                    backgroundProfile: "reflection-mist",
                    backgroundLayerKind: SmoothBackgroundLayerKind.Nebula,
                    backgroundModifierKind: BackgroundModifierKind.StellarWind,
                    backgroundLandmarkKind: BackgroundLandmarkKind.Cultural,
                    licenseId: "LicenseRef-ALRALOR",
                    licenseNoticePath: "Assets/StreamingAssets/ThirdPartyNotices/ALRALOR.txt",
                    licenseUsage: "visual-data",
                    licenseCount: 1,
                    catalogRevision: "catalog-a",
                    reverseUnorderedCollections: false));

            Assert.That(result.Errors.Select(value => value.Code),
                Does.Contain(negative.RootElement.GetProperty("expectedCode").GetString()));
            Assert.That(schema.RootElement.GetProperty("schemaId").GetString(),
                Is.EqualTo(SectorVisualRecipeBinaryCodec.SchemaId));
            // The schema file must declare exactly three canonical hash domains. Adding or
            // removing one means updating this count.
            Assert.That(schema.RootElement.GetProperty("canonicalHashDomains").GetArrayLength(),
                Is.EqualTo(3));
        }

        /// <summary>
        /// Each case swaps a supported nested version string for one of the same byte length. For
        /// example, "radiance-v1" and "radiance-v9" are both 11 bytes, so length prefixes and later
        /// offsets stay valid and only the version check can fail.
        /// </summary>
        [TestCase("radiance-v1", "radiance-v9", "UNKNOWN_RADIANCE_VERSION")]
        [TestCase("composition-v1", "composition-v9", "UNKNOWN_COMPOSITION_VERSION")]
        public void UnknownNestedVersionBinary_FailsWithoutSilentMigration(
            string supportedVersion, string unknownVersion, string expectedCode)
        {
            var bytes = SectorVisualRecipeBinaryCodec.Serialize(
                ReferenceSkyRecipeFactory.Create(
                    schemaVersion: 1,
                    componentVersion: 1,
                    paletteVersion: 1,
                    semanticsVersion: 1,
                    animationVersion: "sky-animation-v1",
                    backgroundIntensity: .75,
                    mainCelestialTemperatureKelvin: 5778d,
                    compositionExposure: 1.1,
                    radianceVersion: "radiance-v1",
                    compositionVersion: "composition-v1",
                    backgroundProfile: "reflection-mist",
                    backgroundLayerKind: SmoothBackgroundLayerKind.Nebula,
                    backgroundModifierKind: BackgroundModifierKind.StellarWind,
                    backgroundLandmarkKind: BackgroundLandmarkKind.Cultural,
                    licenseId: "LicenseRef-ALRALOR",
                    licenseNoticePath: "Assets/StreamingAssets/ThirdPartyNotices/ALRALOR.txt",
                    licenseUsage: "visual-data",
                    licenseCount: 1,
                    catalogRevision: "catalog-a",
                    reverseUnorderedCollections: false));
            // Only the first occurrence is replaced, so the test relies on the first place that
            // string appears in the bytes being the version field the decoder checks.
            ReplaceFirstUtf8(bytes, supportedVersion, unknownVersion);

            var error = Assert.Throws<SkySerializationException>(() =>
                SectorVisualRecipeBinaryCodec.Deserialize(bytes));
            Assert.That(error!.Code, Is.EqualTo(expectedCode));
        }

        /// <summary>
        /// Each case finds the first occurrence of a background element's id and overwrites the
        /// byte right after it with 99. The decoder must reject that byte as an out-of-range value
        /// with InvalidBackground rather than accept or default it.
        /// </summary>
        [TestCase("nebula:reflection")]
        [TestCase("landmark:trade-route")]
        [TestCase("modifier:wolf-wind")]
        public void UnknownClosedRecipeEnumBinary_FailsWithoutSilentMigration(string ownerId)
        {
            var bytes = SectorVisualRecipeBinaryCodec.Serialize(
                ReferenceSkyRecipeFactory.Create(
                    schemaVersion: 1,
                    componentVersion: 1,
                    paletteVersion: 1,
                    semanticsVersion: 1,
                    animationVersion: "sky-animation-v1",
                    backgroundIntensity: .75,
                    mainCelestialTemperatureKelvin: 5778d,
                    compositionExposure: 1.1,
                    radianceVersion: "radiance-v1",
                    compositionVersion: "composition-v1",
                    backgroundProfile: "reflection-mist",
                    backgroundLayerKind: SmoothBackgroundLayerKind.Nebula,
                    backgroundModifierKind: BackgroundModifierKind.StellarWind,
                    backgroundLandmarkKind: BackgroundLandmarkKind.Cultural,
                    licenseId: "LicenseRef-ALRALOR",
                    licenseNoticePath: "Assets/StreamingAssets/ThirdPartyNotices/ALRALOR.txt",
                    licenseUsage: "visual-data",
                    licenseCount: 1,
                    catalogRevision: "catalog-a",
                    reverseUnorderedCollections: false));
            // Relies on the byte right after the id's UTF-8 bytes being one the decoder checks
            // against a closed set. If the layout puts anything else there, the failure code could
            // change.
            ReplaceByteAfterUtf8(bytes, ownerId, 99);

            var error = Assert.Throws<SkySerializationException>(() =>
                SectorVisualRecipeBinaryCodec.Deserialize(bytes));
            Assert.That(error!.Code, Is.EqualTo(SkyValidationCodes.InvalidBackground));
        }

        [Test]
        public void CanonicalBounds_UseUtf8BytesAndRejectBoundaryPlusOneDuringSerialization()
        {
            // 'é' is two bytes in UTF-8, so 524288 of them make 1,048,576 bytes from only 524288
            // UTF-16 chars. Adding "a" makes 1,048,577 bytes, so the limit is measured in encoded
            // bytes, and the first string is accepted while the second is rejected.
            var boundaryUsage = new string('é', 524288);
            var overLimitUsage = boundaryUsage + "a";
            var boundaryRecipe = ReferenceSkyRecipeFactory.Create(
                schemaVersion: 1,
                componentVersion: 1,
                paletteVersion: 1,
                semanticsVersion: 1,
                animationVersion: "sky-animation-v1",
                backgroundIntensity: .75,
                mainCelestialTemperatureKelvin: 5778d,
                compositionExposure: 1.1,
                radianceVersion: "radiance-v1",
                compositionVersion: "composition-v1",
                backgroundProfile: "reflection-mist",
                backgroundLayerKind: SmoothBackgroundLayerKind.Nebula,
                backgroundModifierKind: BackgroundModifierKind.StellarWind,
                backgroundLandmarkKind: BackgroundLandmarkKind.Cultural,
                licenseId: "LicenseRef-ALRALOR",
                licenseNoticePath: "Assets/StreamingAssets/ThirdPartyNotices/ALRALOR.txt",
                licenseUsage: boundaryUsage,
                licenseCount: 1,
                catalogRevision: "catalog-a",
                reverseUnorderedCollections: false);
            var overLimitRecipe = ReferenceSkyRecipeFactory.Create(
                schemaVersion: 1,
                componentVersion: 1,
                paletteVersion: 1,
                semanticsVersion: 1,
                animationVersion: "sky-animation-v1",
                backgroundIntensity: .75,
                mainCelestialTemperatureKelvin: 5778d,
                compositionExposure: 1.1,
                radianceVersion: "radiance-v1",
                compositionVersion: "composition-v1",
                backgroundProfile: "reflection-mist",
                backgroundLayerKind: SmoothBackgroundLayerKind.Nebula,
                backgroundModifierKind: BackgroundModifierKind.StellarWind,
                backgroundLandmarkKind: BackgroundLandmarkKind.Cultural,
                licenseId: "LicenseRef-ALRALOR",
                licenseNoticePath: "Assets/StreamingAssets/ThirdPartyNotices/ALRALOR.txt",
                licenseUsage: overLimitUsage,
                licenseCount: 1,
                catalogRevision: "catalog-a",
                reverseUnorderedCollections: false);

            // The boundary recipe must both serialize and read back unchanged. The over-limit
            // recipe must fail already in Serialize, so no out-of-bounds binary is ever produced.
            var boundaryBytes = SectorVisualRecipeBinaryCodec.Serialize(boundaryRecipe);
            var restored = SectorVisualRecipeBinaryCodec.Deserialize(boundaryBytes);
            var error = Assert.Throws<SkySerializationException>(() =>
                SectorVisualRecipeBinaryCodec.Serialize(overLimitRecipe));

            // Single() also asserts that the decoded provenance holds exactly one license.
            Assert.That(restored.Provenance.Licenses.Single().Usage,
                Is.EqualTo(boundaryUsage));
            Assert.That(error!.Code, Is.EqualTo(SkyValidationCodes.InvalidSkyBinary));
        }

        /// <summary>
        /// A licenseCount of 1_000_001 must be refused by Serialize with InvalidSkyBinary. The
        /// writer thus rejects a collection size the reader would not decode, instead of writing
        /// bytes that only fail later.
        /// </summary>
        [Test]
        public void CanonicalBounds_RejectCollectionCountTheReaderCannotDecode()
        {
            var recipe = ReferenceSkyRecipeFactory.Create(
                schemaVersion: 1,
                componentVersion: 1,
                paletteVersion: 1,
                semanticsVersion: 1,
                animationVersion: "sky-animation-v1",
                backgroundIntensity: .75,
                mainCelestialTemperatureKelvin: 5778d,
                compositionExposure: 1.1,
                radianceVersion: "radiance-v1",
                compositionVersion: "composition-v1",
                backgroundProfile: "reflection-mist",
                backgroundLayerKind: SmoothBackgroundLayerKind.Nebula,
                backgroundModifierKind: BackgroundModifierKind.StellarWind,
                backgroundLandmarkKind: BackgroundLandmarkKind.Cultural,
                licenseId: "LicenseRef-ALRALOR",
                licenseNoticePath: "Assets/StreamingAssets/ThirdPartyNotices/ALRALOR.txt",
                licenseUsage: "visual-data",
                licenseCount: 1_000_001,
                catalogRevision: "catalog-a",
                reverseUnorderedCollections: false);

            var error = Assert.Throws<SkySerializationException>(() =>
                SectorVisualRecipeBinaryCodec.Serialize(recipe));
            Assert.That(error!.Code, Is.EqualTo(SkyValidationCodes.InvalidSkyBinary));
        }

        /// <summary>
        /// 0xD800 is a lone high surrogate and 0xDC00 a lone low surrogate. Neither is a valid
        /// scalar value on its own, so neither has a valid UTF-8 encoding.
        /// </summary>
        [TestCase(0xD800)]
        [TestCase(0xDC00)]
        public void CanonicalUtf8_UnpairedSurrogateFailsClosed(int invalidCodeUnit)
        {
            // Casting the int to char puts the unpaired surrogate at the end of the string, so
            // nothing follows it that could complete a pair.
            var backgroundProfile = "profile-" + (char)invalidCodeUnit;
            var recipe = ReferenceSkyRecipeFactory.Create(
                schemaVersion: 1,
                componentVersion: 1,
                paletteVersion: 1,
                semanticsVersion: 1,
                animationVersion: "sky-animation-v1",
                backgroundIntensity: .75,
                mainCelestialTemperatureKelvin: 5778d,
                compositionExposure: 1.1,
                radianceVersion: "radiance-v1",
                compositionVersion: "composition-v1",
                backgroundProfile: backgroundProfile,
                backgroundLayerKind: SmoothBackgroundLayerKind.Nebula,
                backgroundModifierKind: BackgroundModifierKind.StellarWind,
                backgroundLandmarkKind: BackgroundLandmarkKind.Cultural,
                licenseId: "LicenseRef-ALRALOR",
                licenseNoticePath: "Assets/StreamingAssets/ThirdPartyNotices/ALRALOR.txt",
                licenseUsage: "visual-data",
                licenseCount: 1,
                catalogRevision: "catalog-a",
                reverseUnorderedCollections: false);

            // Serialization must throw InvalidSkyBinary instead of writing a replacement
            // character. A replacement would change the string and break the round-trip guarantee.
            var error = Assert.Throws<SkySerializationException>(() =>
                SectorVisualRecipeBinaryCodec.Serialize(recipe));
            Assert.That(error!.Code, Is.EqualTo(SkyValidationCodes.InvalidSkyBinary));
        }

        /// <summary>
        /// Counterpart to the surrogate test above: a correctly paired surrogate must survive the
        /// round trip.
        /// </summary>
        [Test]
        public void CanonicalUtf8_ValidSurrogatePairRoundTrips()
        {
            // U+1F680 lies outside the Basic Multilingual Plane, so it is two UTF-16 chars but one
            // 4-byte UTF-8 sequence. This exercises the pair-to-scalar conversion in both
            // directions.
            var profile = "profile-" + char.ConvertFromUtf32(0x1F680);
            var recipe = ReferenceSkyRecipeFactory.Create(
                schemaVersion: 1,
                componentVersion: 1,
                paletteVersion: 1,
                semanticsVersion: 1,
                animationVersion: "sky-animation-v1",
                backgroundIntensity: .75,
                mainCelestialTemperatureKelvin: 5778d,
                compositionExposure: 1.1,
                radianceVersion: "radiance-v1",
                compositionVersion: "composition-v1",
                backgroundProfile: profile,
                backgroundLayerKind: SmoothBackgroundLayerKind.Nebula,
                backgroundModifierKind: BackgroundModifierKind.StellarWind,
                backgroundLandmarkKind: BackgroundLandmarkKind.Cultural,
                licenseId: "LicenseRef-ALRALOR",
                licenseNoticePath: "Assets/StreamingAssets/ThirdPartyNotices/ALRALOR.txt",
                licenseUsage: "visual-data",
                licenseCount: 1,
                catalogRevision: "catalog-a",
                reverseUnorderedCollections: false);

            var restored = SectorVisualRecipeBinaryCodec.Deserialize(
                SectorVisualRecipeBinaryCodec.Serialize(recipe));

            // The profile id is checked in two places on the decoded recipe, so both must carry
            // the full supplementary character.
            Assert.That(restored.BackgroundProfile, Is.EqualTo(profile));
            Assert.That(restored.SmoothBackground.ProfileId, Is.EqualTo(profile));
        }

        /// <summary>
        /// The decoder must consume exactly the whole buffer: one extra byte at the end and one
        /// missing byte at the end both give InvalidSkyBinary.
        /// </summary>
        [Test]
        public void TrailingOrTruncatedBinary_FailsExplicitly()
        {
            var bytes = SectorVisualRecipeBinaryCodec.Serialize(
                ReferenceSkyRecipeFactory.Create(
                    schemaVersion: 1,
                    componentVersion: 1,
                    paletteVersion: 1,
                    semanticsVersion: 1,
                    animationVersion: "sky-animation-v1",
                    backgroundIntensity: .75,
                    mainCelestialTemperatureKelvin: 5778d,
                    compositionExposure: 1.1,
                    radianceVersion: "radiance-v1",
                    compositionVersion: "composition-v1",
                    backgroundProfile: "reflection-mist",
                    backgroundLayerKind: SmoothBackgroundLayerKind.Nebula,
                    backgroundModifierKind: BackgroundModifierKind.StellarWind,
                    backgroundLandmarkKind: BackgroundLandmarkKind.Cultural,
                    licenseId: "LicenseRef-ALRALOR",
                    licenseNoticePath: "Assets/StreamingAssets/ThirdPartyNotices/ALRALOR.txt",
                    licenseUsage: "visual-data",
                    licenseCount: 1,
                    catalogRevision: "catalog-a",
                    reverseUnorderedCollections: false));
            // The trailing case appends a single byte with value 1 to an otherwise valid binary,
            // and the truncated case drops the final byte.
            var trailing = bytes.Concat(new byte[] { 1 }).ToArray();
            var truncated = bytes.Take(bytes.Length - 1).ToArray();

            Assert.That(Assert.Throws<SkySerializationException>(() =>
            SectorVisualRecipeBinaryCodec.Deserialize(trailing))!.Code,
                Is.EqualTo(SkyValidationCodes.InvalidSkyBinary));
            Assert.That(Assert.Throws<SkySerializationException>(() =>
            SectorVisualRecipeBinaryCodec.Deserialize(truncated))!.Code,
                Is.EqualTo(SkyValidationCodes.InvalidSkyBinary));
        }

        /// <summary>
        /// Patches the first UTF-8 occurrence of expected in place. The two strings must encode to
        /// the same number of bytes, otherwise the length prefixes written by the codec would no
        /// longer match, and the assertion stops the test first.
        /// </summary>
        static void ReplaceFirstUtf8(byte[] bytes, string expected, string replacement)
        {
            var expectedBytes = System.Text.Encoding.UTF8.GetBytes(expected);
            var replacementBytes = System.Text.Encoding.UTF8.GetBytes(replacement);
            Assert.That(replacementBytes, Has.Length.EqualTo(expectedBytes.Length));
            var span = bytes.AsSpan();
            // IndexOf on the span matches the byte sequence exactly and returns -1 when it is
            // absent. The next assertion turns that into a test failure instead of an index error.
            var index = span.IndexOf(expectedBytes);
            Assert.That(index, Is.GreaterThanOrEqualTo(0));
            replacementBytes.CopyTo(bytes, index);
        }

        /// <summary>
        /// Finds the first UTF-8 occurrence of ownerId and overwrites the single byte directly
        /// after it. Unlike ReplaceFirstUtf8, it changes a value rather than a string, so no length
        /// prefix is affected.
        /// </summary>
        static void ReplaceByteAfterUtf8(byte[] bytes, string ownerId, byte replacement)
        {
            var ownerBytes = System.Text.Encoding.UTF8.GetBytes(ownerId);
            var index = bytes.AsSpan().IndexOf(ownerBytes);
            Assert.That(index, Is.GreaterThanOrEqualTo(0));
            bytes[index + ownerBytes.Length] = replacement;
        }
    }
}
