/*
 * Defines the identity and manifest contracts for baked sky artifacts and validates them. A
 * BakeKey names one bake by input hash, generator version, output profile, environment fingerprint
 * and face size. Each SkyArtifactVariant ties a key to its content hash, publication generation,
 * storage and import details, and SkyArtifactManifest groups variants with the sector hashes and
 * provenance. SkyArtifactManifestValidator.Validate first checks manifest-level fields, then each
 * variant's fields, then appends the cross-variant checks from BakeIdentityValidator. Every
 * problem is collected as a SkyValidationError, and nothing is thrown.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using ALRALOR.Shared.Sky.V5.Identity;

namespace ALRALOR.Shared.Sky.V5.Contracts;

/// <summary>
/// Publication counter for one BakeKey; it has no ordering operators, so the validators compare
/// Value directly, requiring it to be positive and strictly increasing per key.
/// </summary>
public readonly struct ArtifactGeneration : IEquatable<ArtifactGeneration>
{
    public long Value { get; }
    public ArtifactGeneration(long value) => Value = value;
    public bool Equals(ArtifactGeneration other) => Value == other.Value;
    public override bool Equals(object? obj) => obj is ArtifactGeneration value && Equals(value);
    public override int GetHashCode() => Value.GetHashCode();
}

/// <summary>
/// Equality is ordinal across all five fields, so two bakes that differ only in FaceSize or in the
/// case of a version string are different keys.
/// </summary>
public readonly struct BakeKey : IEquatable<BakeKey>
{
    public SmoothBackgroundInputHash InputHash { get; }
    public string GeneratorVersion { get; }
    public SkyOutputProfile OutputProfile { get; }
    public string BakeEnvironmentFingerprint { get; }
    public int FaceSize { get; }
    public BakeKey(SmoothBackgroundInputHash inputHash, string generatorVersion,
        SkyOutputProfile outputProfile, string bakeEnvironmentFingerprint, int faceSize = 0)
    {
        InputHash = inputHash;
        // Null strings become empty here, but default(BakeKey) skips the constructor and keeps
        // nulls, which string.Equals and the null-coalescing in GetHashCode both accept.
        GeneratorVersion = generatorVersion ?? string.Empty;
        OutputProfile = outputProfile;
        BakeEnvironmentFingerprint = bakeEnvironmentFingerprint ?? string.Empty;
        FaceSize = faceSize;
    }
    public bool Equals(BakeKey other) =>
        InputHash == other.InputHash && string.Equals(GeneratorVersion, other.GeneratorVersion, StringComparison.Ordinal) &&
        OutputProfile == other.OutputProfile && string.Equals(BakeEnvironmentFingerprint, other.BakeEnvironmentFingerprint, StringComparison.Ordinal) &&
        FaceSize == other.FaceSize;
    public override bool Equals(object? obj) => obj is BakeKey value && Equals(value);
    /// <summary>
    /// Uses the same ordinal comparer as Equals and the same null-to-empty mapping as the
    /// constructor, so keys that compare equal always produce the same hash.
    /// </summary>
    public override int GetHashCode() => (((InputHash.GetHashCode() * 397 ^
        StringComparer.Ordinal.GetHashCode(GeneratorVersion ?? string.Empty)) * 397 ^ (byte)OutputProfile) * 397 ^
        StringComparer.Ordinal.GetHashCode(BakeEnvironmentFingerprint ?? string.Empty)) * 397 ^ FaceSize;
    public static bool operator ==(BakeKey left, BakeKey right) => left.Equals(right);
    public static bool operator !=(BakeKey left, BakeKey right) => !left.Equals(right);
}

/// <summary>
/// Validate requires a non-blank ColorSpace and Compression; Mipmaps is not checked.
/// </summary>
public sealed class SkyImportRules
{
    public string ColorSpace { get; }
    public bool Mipmaps { get; }
    public string Compression { get; }
    public SkyImportRules(string colorSpace, bool mipmaps, string compression)
    {
        ColorSpace = colorSpace ?? string.Empty;
        Mipmaps = mipmaps;
        Compression = compression ?? string.Empty;
    }
}

public sealed class SkyArtifactVariant
{
    public BakeKey BakeKey { get; }
    public ArtifactGeneration ArtifactGeneration { get; }
    public SourceContentHash SourceContentHash { get; }
    public string ContainerFormat { get; }
    public long ByteLength { get; }
    public SkyImportRules ImportRules { get; }
    public string BuildAddress { get; }
    public string BuildTarget { get; }
    public string FallbackId { get; }
    /// <summary>
    /// String arguments are coalesced to empty, but ImportRules is stored as given and may be null;
    /// Validate reports that case rather than throwing.
    /// </summary>
    public SkyArtifactVariant(BakeKey bakeKey, ArtifactGeneration artifactGeneration,
        SourceContentHash sourceContentHash, string containerFormat, long byteLength,
        SkyImportRules importRules, string buildAddress, string buildTarget, string fallbackId)
    {
        BakeKey = bakeKey;
        ArtifactGeneration = artifactGeneration;
        SourceContentHash = sourceContentHash;
        ContainerFormat = containerFormat ?? string.Empty;
        ByteLength = byteLength;
        ImportRules = importRules;
        BuildAddress = buildAddress ?? string.Empty;
        BuildTarget = buildTarget ?? string.Empty;
        FallbackId = fallbackId ?? string.Empty;
    }
}

public sealed class SkyArtifactManifest
{
    public int ManifestVersion { get; }
    public SectorVisualRecipeHash SectorVisualRecipeHash { get; }
    public SmoothBackgroundInputHash SmoothBackgroundInputHash { get; }
    public StarCatalogInputHash StarCatalogInputHash { get; }
    public IReadOnlyList<SkyArtifactVariant> Variants { get; }
    public SkyProvenance Provenance { get; }
    public SkyArtifactManifest(int manifestVersion, SectorVisualRecipeHash sectorVisualRecipeHash,
        SmoothBackgroundInputHash smoothBackgroundInputHash, StarCatalogInputHash starCatalogInputHash,
        IEnumerable<SkyArtifactVariant> variants, SkyProvenance provenance)
    {
        ManifestVersion = manifestVersion;
        SectorVisualRecipeHash = sectorVisualRecipeHash;
        SmoothBackgroundInputHash = smoothBackgroundInputHash;
        StarCatalogInputHash = starCatalogInputHash;
        // Copies the sequence into a private list, so later changes to the caller's collection
        // don't show here; a null sequence becomes empty, which Validate then rejects.
        Variants = new ReadOnlyCollection<SkyArtifactVariant>(new List<SkyArtifactVariant>(variants ?? Array.Empty<SkyArtifactVariant>()));
        Provenance = provenance;
    }
}

public static class BakeIdentityValidator
{
    /// <summary>
    /// Walks variants in enumeration order, keeping the first content hash and the latest
    /// generation seen per key, so results depend on the order of publication.
    /// </summary>
    public static SkyValidationResult ValidateConsistency(IEnumerable<SkyArtifactVariant> variants)
    {
        var errors = new List<SkyValidationError>();
        var hashes = new Dictionary<BakeKey, SourceContentHash>();
        var generations = new Dictionary<BakeKey, ArtifactGeneration>();
        // Counts every variant, including rejected ones, so each error path matches the variant's
        // position in the input.
        int index = 0;
        foreach (SkyArtifactVariant variant in variants)
        {
            if (string.IsNullOrWhiteSpace(variant.BakeKey.InputHash.Value) ||
                string.IsNullOrWhiteSpace(variant.BakeKey.GeneratorVersion) ||
                !Enum.IsDefined(typeof(SkyOutputProfile), variant.BakeKey.OutputProfile) ||
                string.IsNullOrWhiteSpace(variant.BakeKey.BakeEnvironmentFingerprint))
            {
                errors.Add(new SkyValidationError("INVALID_ARTIFACT_MANIFEST", $"variants[{index}].bakeKey",
                    "BakeKey input hash, generator, output profile and environment are required."));
                // A variant with an incomplete key is left out of both dictionaries and so never
                // takes part in the hash or generation checks.
                ++index;
                continue;
            }
            // On a mismatch the first recorded hash stays, so every later differing variant is
            // compared against that first one.
            if (hashes.TryGetValue(variant.BakeKey, out SourceContentHash existing) && existing != variant.SourceContentHash)
            {
                errors.Add(new SkyValidationError("NONDETERMINISTIC_BAKE", $"variants[{index}]",
                    "One BakeKey resolved to more than one SourceContentHash; generation cannot legalize it."));
            }
            else hashes[variant.BakeKey] = variant.SourceContentHash;
            // Example: generations 3 then 3 for one key fail because 3 <= 3; the sequence 3, 5, 4
            // fails at 4.
            if (generations.TryGetValue(variant.BakeKey, out ArtifactGeneration previous) && variant.ArtifactGeneration.Value <= previous.Value)
            {
                errors.Add(new SkyValidationError("NON_MONOTONIC_ARTIFACT_GENERATION", $"variants[{index}]",
                    "ArtifactGeneration must increase strictly for repeated publications of one BakeKey."));
            }
            // Updated even when the check failed, so in 3, 5, 4 the value 4 is compared with 5,
            // and a following 6 would pass.
            generations[variant.BakeKey] = variant.ArtifactGeneration;
            ++index;
        }
        return new SkyValidationResult(errors);
    }
}

public static class SkyArtifactManifestValidator
{
    /// <summary>
    /// Checks happen in three stages, manifest fields, then per-variant fields, then the key
    /// consistency checks, and all errors are returned together.
    /// </summary>
    public static SkyValidationResult Validate(SkyArtifactManifest manifest)
    {
        var errors = new List<SkyValidationError>();
        // However many manifest-level fields are wrong, they add up to one combined error at path
        // "manifest".
        if (manifest.ManifestVersion != 1 || manifest.Variants.Count == 0 ||
            !HasHash(manifest.SectorVisualRecipeHash.Value) || !HasHash(manifest.SmoothBackgroundInputHash.Value) ||
            !HasHash(manifest.StarCatalogInputHash.Value) || !HasValidProvenance(manifest.Provenance))
        {
            errors.Add(new SkyValidationError("INVALID_ARTIFACT_MANIFEST", "manifest",
                "Manifest version, all semantic hashes, variants and licensed provenance are required."));
        }
        for (int i = 0; i < manifest.Variants.Count; i++)
        {
            SkyArtifactVariant variant = manifest.Variants[i];
            // Each variant's key must carry the manifest's own smooth background hash, which ties
            // every variant to this manifest's input.
            if (variant.BakeKey.InputHash != manifest.SmoothBackgroundInputHash ||
                string.IsNullOrWhiteSpace(variant.BakeKey.GeneratorVersion) ||
                !Enum.IsDefined(typeof(SkyOutputProfile), variant.BakeKey.OutputProfile) ||
                string.IsNullOrWhiteSpace(variant.BakeKey.BakeEnvironmentFingerprint) ||
                variant.ArtifactGeneration.Value <= 0 || !HasHash(variant.SourceContentHash.Value) ||
                variant.ByteLength <= 0 || string.IsNullOrWhiteSpace(variant.ContainerFormat) ||
                string.IsNullOrWhiteSpace(variant.BuildAddress) || string.IsNullOrWhiteSpace(variant.BuildTarget) ||
                string.IsNullOrWhiteSpace(variant.FallbackId) || variant.ImportRules is null ||
                string.IsNullOrWhiteSpace(variant.ImportRules.ColorSpace) ||
                string.IsNullOrWhiteSpace(variant.ImportRules.Compression))
            {
                errors.Add(new SkyValidationError("INVALID_ARTIFACT_MANIFEST", $"variants[{i}]",
                    "Variant identity, storage, import or fallback fields are incomplete."));
            }
        }
        // A variant with a blank generator or environment is reported twice: once at variants[i]
        // and once at variants[i].bakeKey.
        errors.AddRange(BakeIdentityValidator.ValidateConsistency(manifest.Variants).Errors);
        return new SkyValidationResult(errors);
    }
    /// <summary>
    /// Accepts exactly 64 lowercase hexadecimal characters; uppercase digits and null both fail.
    /// </summary>
    static bool HasHash(string value) => value is { Length: 64 } && Array.TrueForAll(value.ToCharArray(),
        character => character is >= '0' and <= '9' or >= 'a' and <= 'f');
    static bool HasValidProvenance(SkyProvenance? provenance)
    {
        if (provenance is null || provenance.Sources.Count == 0 || provenance.Licenses.Count == 0) return false;
        // Set of declared license ids, compared ordinally, used below to check that each source
        // points at a declared license.
        var licenses = new HashSet<string>(Array.ConvertAll(new List<SkyLicenseRecord>(provenance.Licenses).ToArray(),
            value => value.LicenseId), StringComparer.Ordinal);
        return Array.TrueForAll(new List<SkyLicenseRecord>(provenance.Licenses).ToArray(), value =>
                !string.IsNullOrWhiteSpace(value.LicenseId) && !string.IsNullOrWhiteSpace(value.NoticePath) &&
                !string.IsNullOrWhiteSpace(value.Usage)) &&
            Array.TrueForAll(new List<SkySourceProvenance>(provenance.Sources).ToArray(), value =>
                !string.IsNullOrWhiteSpace(value.SourceId) && !string.IsNullOrWhiteSpace(value.SourceVersion) &&
                !string.IsNullOrWhiteSpace(value.ContentIdentity) && !string.IsNullOrWhiteSpace(value.OriginLocator) &&
                !string.IsNullOrWhiteSpace(value.LicenseId) && licenses.Contains(value.LicenseId));
    }
}
