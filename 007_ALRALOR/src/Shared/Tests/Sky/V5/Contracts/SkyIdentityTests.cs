/*
 * Tests pin down how sky identity behaves: three domain-separated SHA-256 hashes built from a
 * reference recipe must ignore the order of unordered collections and the sign of zero, yet change
 * only in the domains an edited field belongs to. Bake keys pair the background input hash with
 * generator, output profile and environment, and the consistency validator must flag differing
 * content or non-increasing generations under one key. Manifest tests build valid and broken
 * manifests and expect the InvalidArtifactManifest code. Two private helpers build variants with
 * computed content hashes and recompute domain hashes with the standard library for comparison.
 */
using System.Security.Cryptography;
using System.Text;
using ALRALOR.Shared.Sky.V5.Contracts;
using ALRALOR.Shared.Sky.V5.Identity;
using ALRALOR.Shared.Sky.V5.Serialization;

namespace ALRALOR.Shared.Tests.Sky.V5.Contracts;

[TestFixture]
public sealed class SkyIdentityTests
{
    [Test]
    public void CanonicalHashes_AreStableWhenUnorderedSourceCollectionsAreReordered()
    {
        // Both inputs come from the same factory call; the flag only reverses the collections the
        // recipe treats as unordered, so equal hashes in all three domains show canonicalization
        // sorts before hashing.
        var normal = SkyGenerationInput.Create(
            ReferenceSkyRecipeFactory.Create());
        var reordered = SkyGenerationInput.Create(ReferenceSkyRecipeFactory.Create(reverseUnorderedCollections: true));

        Assert.That(reordered.SectorVisualRecipeHash, Is.EqualTo(normal.SectorVisualRecipeHash));
        Assert.That(reordered.SmoothBackgroundInputHash, Is.EqualTo(normal.SmoothBackgroundInputHash));
        Assert.That(reordered.StarCatalogInputHash, Is.EqualTo(normal.StarCatalogInputHash));
    }

    [Test]
    public void CanonicalRecipeHash_IsStableWhenRingsSharePrimarySortKeys()
    {
        // The two rings share name, the 1.2 value and direction, and differ only in 2.4 versus 3.1
        // and 0.7 versus 0.4, so ordering by the leading fields alone would tie and leak input
        // order into the hash; the assertion requires ties to be broken on the later fields.
        var first = new OrientedRingData("ice", 1.2d, 2.4d, new SkyDirection(0d, 1d, 0d), 0.7d);
        var second = new OrientedRingData("ice", 1.2d, 3.1d, new SkyDirection(0d, 1d, 0d), 0.4d);
        var normal = SkyGenerationInput.Create(
            ReferenceSkyRecipeFactory.Create(planetRings: [first, second]));

        Assert.That(SkyGenerationInput.Create(ReferenceSkyRecipeFactory.Create(
        planetRings:
        [
            second,
            first
        ])).SectorVisualRecipeHash, Is.EqualTo(normal.SectorVisualRecipeHash));
    }

    [Test]
    public void CanonicalBinary_NormalizesSignedZeroAcrossUnorderedDoubleFields()
    {
        // The rings differ only in the sign of zero in the direction's x and z and in the last
        // field; if negative and positive zero were encoded by raw bits, the two orders would sort
        // and serialize differently.
        var first = new OrientedRingData("ice", 1.2d, 2.4d, new SkyDirection(0d, 1d, -0d), 0d);
        var second = new OrientedRingData("ice", 1.2d, 2.4d, new SkyDirection(-0d, 1d, 0d), -0d);
        var normal = ReferenceSkyRecipeFactory.Create(planetRings: [first, second]);
        var reordered = ReferenceSkyRecipeFactory.Create(planetRings: [second, first]);

        // Comparing the serialized bytes before the hashes places a failure in the codec rather
        // than in the hashing step.
        Assert.That(SectorVisualRecipeBinaryCodec.Serialize(reordered), Is.EqualTo(SectorVisualRecipeBinaryCodec.Serialize(normal)));
        Assert.That(
            SkyGenerationInput.Create(reordered).SectorVisualRecipeHash,
            Is.EqualTo(SkyGenerationInput.Create(normal).SectorVisualRecipeHash));
    }

    /// <summary>
    /// A background intensity change must rename the background and the full recipe but keep the star catalog
    /// hash, so star bakes stay reusable.
    /// </summary>
    [Test]
    public void BackgroundOnlyChange_DoesNotRenameBrightStarCatalog()
    {
        var original = SkyGenerationInput.Create(ReferenceSkyRecipeFactory.Create());
        var changed = SkyGenerationInput.Create(
            ReferenceSkyRecipeFactory.Create(backgroundIntensity: 0.80d));

        // The full recipe and background hashes must both move while the star hash stays put,
        // which the summary above relies on for star bake reuse.
        Assert.That(changed.SectorVisualRecipeHash, Is.Not.EqualTo(original.SectorVisualRecipeHash));
        Assert.That(changed.SmoothBackgroundInputHash, Is.Not.EqualTo(original.SmoothBackgroundInputHash));
        Assert.That(changed.StarCatalogInputHash, Is.EqualTo(original.StarCatalogInputHash));
    }

    [Test]
    public void BrightCatalogRevisionChange_AffectsOnlyStarAndFullRecipeDomains()
    {
        var original = SkyGenerationInput.Create(ReferenceSkyRecipeFactory.Create());
        // This mirrors the background test: a catalog revision feeds the star and full recipe
        // domains, so the background hash must not include it.
        var changed = SkyGenerationInput.Create(
            ReferenceSkyRecipeFactory.Create(catalogRevision: "catalog-b"));

        Assert.That(changed.SectorVisualRecipeHash, Is.Not.EqualTo(original.SectorVisualRecipeHash));
        Assert.That(changed.SmoothBackgroundInputHash, Is.EqualTo(original.SmoothBackgroundInputHash));
        Assert.That(changed.StarCatalogInputHash, Is.Not.EqualTo(original.StarCatalogInputHash));
    }

    [Test]
    public void IdenticalCanonicalPayload_HashesDifferAcrossAllThreeFixedDomains()
    {
        // The same four bytes go to all three hash types, so three distinct results can only come
        // from each type mixing in its own domain prefix.
        byte[] payload = [1, 2, 3, 4];
        string recipe = SectorVisualRecipeHash.FromCanonicalPayload(payload).Value;
        string background = SmoothBackgroundInputHash.FromCanonicalPayload(payload).Value;
        string stars = StarCatalogInputHash.FromCanonicalPayload(payload).Value;

        Assert.That(new[]
        {
            recipe,
            background,
            stars
        }.Distinct().Count(), Is.EqualTo(3));
    }

    [Test]
    public void HashTypes_MapToTheirNamedFixedDomainSeparators()
    {
        byte[] payload = [1, 2, 3, 4];

        // Expected values are computed independently from literal separators including the
        // trailing NUL byte, so renaming any separator changes every stored hash of that type and
        // fails here.
        Assert.That(SectorVisualRecipeHash.FromCanonicalPayload(payload).Value, Is.EqualTo(IndependentDomainHash("ALRALOR.SKY.V5.SECTOR_VISUAL_RECIPE\0", payload)));
        Assert.That(SmoothBackgroundInputHash.FromCanonicalPayload(payload).Value, Is.EqualTo(IndependentDomainHash("ALRALOR.SKY.V5.SMOOTH_BACKGROUND_INPUT\0", payload)));
        Assert.That(StarCatalogInputHash.FromCanonicalPayload(payload).Value, Is.EqualTo(IndependentDomainHash("ALRALOR.SKY.V5.STAR_CATALOG_INPUT\0", payload)));
    }

    [Test]
    public void OutputProfileAndEnvironmentChangeBakeKeyButNotInputHash()
    {
        var input = SkyGenerationInput.Create(ReferenceSkyRecipeFactory.Create());
        // Each later key changes one field from this baseline; InputHash must stay the background
        // hash in all three while key equality still tells profiles and environments apart.
        var baseline = new BakeKey(
            input.SmoothBackgroundInputHash,
            "generator-v1",
            SkyOutputProfile.WebGlBaselineLdr,
            "unity-6000.3.17f1-macos-arm64");
        var otherProfile = new BakeKey(
            input.SmoothBackgroundInputHash,
            "generator-v1",
            SkyOutputProfile.StandaloneHdr,
            "unity-6000.3.17f1-macos-arm64");
        var otherEnvironment = new BakeKey(
            input.SmoothBackgroundInputHash,
            "generator-v1",
            SkyOutputProfile.WebGlBaselineLdr,
            "unity-6000.3.17f1-windows-x64");

        Assert.That(baseline.InputHash, Is.EqualTo(input.SmoothBackgroundInputHash));
        Assert.That(otherProfile.InputHash, Is.EqualTo(input.SmoothBackgroundInputHash));
        Assert.That(otherEnvironment.InputHash, Is.EqualTo(input.SmoothBackgroundInputHash));
        Assert.That(otherProfile, Is.Not.EqualTo(baseline));
        Assert.That(otherEnvironment, Is.Not.EqualTo(baseline));
    }

    [Test]
    public void NewArtifactGeneration_CannotLegalizeDifferentContentForSameBakeKey()
    {
        var input = SkyGenerationInput.Create(ReferenceSkyRecipeFactory.Create());
        var key = new BakeKey(
            input.SmoothBackgroundInputHash,
            "generator-v1",
            SkyOutputProfile.WebGlBaselineLdr,
            "unity-6000.3.17f1-macos-arm64");
        // Generation 2 holds bytes 1,2,3 and generation 1 holds 1,2,4 under one key; their content
        // hashes differ, so the validator must report a nondeterministic bake whatever the
        // generation numbers say.
        var first = Variant(key, 2, [1, 2, 3]);
        var divergent = Variant(key, 1, [1, 2, 4]);

        // This check confirms the keys really match, so the error below comes from the content and
        // not from a key difference.
        Assert.That(divergent.BakeKey, Is.EqualTo(first.BakeKey));

        var result = BakeIdentityValidator.ValidateConsistency([first, divergent]);

        Assert.That(result.IsValid, Is.False);
        Assert.That(result.Errors.Select(error => error.Code), Does.Contain(SkyValidationCodes.NondeterministicBake));
    }

    [Test]
    public void ArtifactGeneration_IncreasesStrictlyForRepeatedBakeKeyWithSameContent()
    {
        const string expectedCode = SkyValidationCodes.NonMonotonicArtifactGeneration;
        var input = SkyGenerationInput.Create(ReferenceSkyRecipeFactory.Create());
        var key = new BakeKey(
            input.SmoothBackgroundInputHash,
            "generator-v1",
            SkyOutputProfile.WebGlBaselineLdr,
            "unity-6000.3.17f1-macos-arm64");
        byte[] bytes = [1, 2, 3];

        // With identical bytes the only difference is generation: 1 then 2 passes, while 2 then 1
        // and 1 then 1 must both be flagged, so generations must strictly increase in list order.
        var ascending = BakeIdentityValidator.ValidateConsistency([
            Variant(key, 1, bytes),
            Variant(key, 2, bytes)
        ]);
        var descending = BakeIdentityValidator.ValidateConsistency([
            Variant(key, 2, bytes),
            Variant(key, 1, bytes)
        ]);
        var duplicate = BakeIdentityValidator.ValidateConsistency([
            Variant(key, 1, bytes),
            Variant(key, 1, bytes)
        ]);

        // Errors are joined into the failure message so a failing run shows which codes the
        // validator produced.
        Assert.That(
            ascending.IsValid,
            Is.True, string.Join("; ", ascending.Errors));
        Assert.That(descending.Errors.Select(error => error.Code), Does.Contain(expectedCode));
        Assert.That(duplicate.Errors.Select(error => error.Code), Does.Contain(expectedCode));
    }

    [Test]
    public void ArtifactManifest_WithAllHashesVariantStorageImportFallbackAndProvenance_IsValid()
    {
        var recipe = ReferenceSkyRecipeFactory.Create();
        var generationInput = SkyGenerationInput.Create(recipe);
        var key = new BakeKey(
            generationInput.SmoothBackgroundInputHash,
            "generator-v1",
            SkyOutputProfile.WebGlBaselineLdr,
            "unity-6000.3.17f1-macos-arm64");
        // All three hashes come from one generation input and provenance from the same recipe,
        // giving the combination the validator accepts.
        var manifest = new SkyArtifactManifest(
            1,
            generationInput.SectorVisualRecipeHash,
            generationInput.SmoothBackgroundInputHash,
            generationInput.StarCatalogInputHash,
            [Variant(key, 1, [1, 2, 3])],
            recipe.Provenance);

        var result = SkyArtifactManifestValidator.Validate(manifest);

        Assert.That(
            result.IsValid,
            Is.True, string.Join("; ", result.Errors));
    }

    [Test]
    public void ArtifactManifest_RejectsMissingHashesProvenanceAndBakeIdentityFields()
    {
        var recipe = ReferenceSkyRecipeFactory.Create();
        var generationInput = SkyGenerationInput.Create(recipe);
        // This variant has an empty generator, an out-of-range profile value 99, an empty
        // environment and a default content hash; the manifest adds default recipe and star hashes
        // and empty provenance lists, and only the shared error code is asserted, not one error
        // per field.
        var invalidVariant = new SkyArtifactVariant(
            new BakeKey(
                generationInput.SmoothBackgroundInputHash,
                string.Empty,
                (SkyOutputProfile)99,
                string.Empty),
            new ArtifactGeneration(1),
            default(SourceContentHash),
            "png",
            3L,
            new SkyImportRules("sRGB", true, "platform-default"),
            "Sky/V5/crossroads/webgl-baseline",
            "WebGL",
            "sky-v5-baseline-ldr");
        var manifest = new SkyArtifactManifest(
            1,
            default(SectorVisualRecipeHash),
            generationInput.SmoothBackgroundInputHash,
            default(StarCatalogInputHash),
            [invalidVariant],
            new SkyProvenance([], []));

        var result = SkyArtifactManifestValidator.Validate(manifest);

        Assert.That(result.IsValid, Is.False);
        Assert.That(result.Errors.Select(error => error.Code), Does.Contain(SkyValidationCodes.InvalidArtifactManifest));
    }

    [Test]
    [TestCase("", "Assets/StreamingAssets/ThirdPartyNotices/ALRALOR.txt", "visual-data")]
    [TestCase(" ", "Assets/StreamingAssets/ThirdPartyNotices/ALRALOR.txt", "visual-data")]
    [TestCase("LicenseRef-ALRALOR", "", "visual-data")]
    [TestCase("LicenseRef-ALRALOR", " ", "visual-data")]
    [TestCase("LicenseRef-ALRALOR", "Assets/StreamingAssets/ThirdPartyNotices/ALRALOR.txt", "")]
    [TestCase("LicenseRef-ALRALOR", "Assets/StreamingAssets/ThirdPartyNotices/ALRALOR.txt", " ")]
    public void ArtifactManifest_RejectsIncompleteLicenseFields(string licenseId, string noticePath, string usage)
    {
        var recipe = ReferenceSkyRecipeFactory.Create();
        var generationInput = SkyGenerationInput.Create(recipe);
        var invalidProvenance = ReferenceSkyRecipeFactory.Create(
            licenseId: licenseId,
            licenseNoticePath: noticePath,
            licenseUsage: usage).Provenance;
        var key = new BakeKey(
            generationInput.SmoothBackgroundInputHash,
            "generator-v1",
            SkyOutputProfile.WebGlBaselineLdr,
            "unity-6000.3.17f1-macos-arm64");
        var manifest = new SkyArtifactManifest(
            1,
            generationInput.SectorVisualRecipeHash,
            generationInput.SmoothBackgroundInputHash,
            generationInput.StarCatalogInputHash,
            [Variant(key, 1, [1, 2, 3])],
            invalidProvenance);

        var result = SkyArtifactManifestValidator.Validate(manifest);

        Assert.That(result.Errors.Select(error => error.Code), Does.Contain(SkyValidationCodes.InvalidArtifactManifest));
    }

    [Test]
    public void DefaultIdentityBakeKey_ReturnsStableValidationErrorsInsteadOfThrowing()
    {
        var recipe = ReferenceSkyRecipeFactory.Create();
        var generationInput = SkyGenerationInput.Create(recipe);
        // The bake key is left in its default state; both validators must return the manifest
        // error code, and the test fails if either call throws.
        var defaultKeyVariant = Variant(default, 1, [1, 2, 3]);
        var manifest = new SkyArtifactManifest(
            1,
            generationInput.SectorVisualRecipeHash,
            generationInput.SmoothBackgroundInputHash,
            generationInput.StarCatalogInputHash,
            [defaultKeyVariant],
            recipe.Provenance);

        var consistency = BakeIdentityValidator.ValidateConsistency([defaultKeyVariant]);
        var manifestResult = SkyArtifactManifestValidator.Validate(manifest);

        Assert.That(consistency.Errors.Select(error => error.Code), Does.Contain(SkyValidationCodes.InvalidArtifactManifest));
        Assert.That(manifestResult.Errors.Select(error => error.Code), Does.Contain(SkyValidationCodes.InvalidArtifactManifest));
    }

    [Test]
    public void DefaultIdentityValueStructs_GetHashCodeIsNullSafe()
    {
        // Each identity struct is boxed in its default state; the loop discards the hash codes and
        // only requires that computing them never throws.
        object[] values =
        [
            default(StarId),
            default(BakeKey),
            default(SectorVisualRecipeHash),
            default(SmoothBackgroundInputHash),
            default(StarCatalogInputHash),
            default(SourceContentHash),
            default(AnimationVersion),
            default(SkyAnimationTime)
        ];

        Assert.That(() =>
        {
            foreach (var value in values) _ = value.GetHashCode();
        }, Throws.Nothing);
    }

    /// <summary>
    /// Only key, generation and bytes vary; the content hash and size derive from the bytes, so
    /// equal bytes give equal content hashes and the remaining fields are fixed strings shared by
    /// every variant.
    /// </summary>
    private static SkyArtifactVariant Variant(BakeKey key, long generation, byte[] bytes)
        => new(
            key,
            new ArtifactGeneration(generation),
            SourceContentHash.Compute(bytes),
            "png",
            bytes.Length,
            new SkyImportRules("sRGB", true, "platform-default"),
            "Sky/V5/crossroads/webgl-baseline",
            "WebGL",
            "sky-v5-baseline-ldr");

    private static string IndependentDomainHash(string domain, byte[] payload)
    {
        // The domain's UTF-8 bytes are followed directly by the payload with no length prefix, so
        // the NUL at the end of each separator is the only marker between them.
        byte[] bytes = Encoding.UTF8.GetBytes(domain).Concat(payload).ToArray();
        using var sha256 = SHA256.Create();
        // Each digest byte becomes two lowercase hex characters, giving 64 characters, so the
        // production hashes must use the same lowercase form to compare equal.
        return string.Concat(sha256.ComputeHash(bytes).Select(value => value.ToString("x2")));
    }
}
