/*
 * Wraps digests in distinct value types so that hashes of different inputs cannot be mixed up by
 * type. Four kinds hash a canonical payload under their own separator through SkyHashing.Compute.
 * SourceContentHash hashes exported bytes plainly through ComputeBytes. Every type compares and
 * hashes its Value ordinally, so two values of one type are equal exactly when their hex strings
 * match. The exception type carries a failed SkyValidationResult and builds its message from that
 * result's errors.
 */
using System;
using ALRALOR.Shared.Sky.V5.Contracts;

namespace ALRALOR.Shared.Sky.V5.Identity;

public readonly struct SectorVisualRecipeHash : IEquatable<SectorVisualRecipeHash>
{
    /// <summary>
    /// The separator ends in a NUL, and no separator here contains another NUL. So no separator is
    /// a prefix of another, and separator-plus-payload inputs from two kinds cannot coincide.
    /// </summary>
    private const string Domain = "ALRALOR.SKY.V5.SECTOR_VISUAL_RECIPE\0";
    public string Value { get; }

    /// <summary>
    /// Private, so a non-null Value comes only from FromCanonicalPayload.
    /// default(SectorVisualRecipeHash) still exists and has a null Value.
    /// </summary>
    private SectorVisualRecipeHash(string value) { Value = value; }

    public static SectorVisualRecipeHash FromCanonicalPayload(byte[] payload)
    {
        // The payload is hashed exactly as given, so the caller must already have made it
        // canonical. A null payload throws when Compute reads its Length.
        return new SectorVisualRecipeHash(SkyHashing.Compute(Domain, payload));
    }

    /// <summary>
    /// Two default values (both null) compare equal, and a default value never equals a computed
    /// one.
    /// </summary>
    public bool Equals(SectorVisualRecipeHash other) => string.Equals(Value, other.Value, StringComparison.Ordinal);
    public override bool Equals(object? obj) => obj is SectorVisualRecipeHash other && Equals(other);
    /// <summary>
    /// A null Value hashes as the empty string, so default values hash without throwing and agree
    /// with Equals treating two nulls as equal.
    /// </summary>
    public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(Value ?? string.Empty);
    public static bool operator ==(SectorVisualRecipeHash left, SectorVisualRecipeHash right) => left.Equals(right);
    public static bool operator !=(SectorVisualRecipeHash left, SectorVisualRecipeHash right) => !left.Equals(right);
    /// <summary>
    /// Returns the 64-character lowercase hex digest, or null for a default value.
    /// </summary>
    public override string ToString() => Value;
}

public readonly struct SmoothBackgroundInputHash : IEquatable<SmoothBackgroundInputHash>
{
    /// <summary>
    /// The separator differs from the other kinds, so identical payload bytes give a different
    /// Value here than as a SectorVisualRecipeHash.
    /// </summary>
    private const string Domain = "ALRALOR.SKY.V5.SMOOTH_BACKGROUND_INPUT\0";
    public string Value { get; }

    private SmoothBackgroundInputHash(string value) { Value = value; }

    public static SmoothBackgroundInputHash FromCanonicalPayload(byte[] payload)
    {
        return new SmoothBackgroundInputHash(SkyHashing.Compute(Domain, payload));
    }

    public bool Equals(SmoothBackgroundInputHash other) => string.Equals(Value, other.Value, StringComparison.Ordinal);
    public override bool Equals(object? obj) => obj is SmoothBackgroundInputHash other && Equals(other);
    public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(Value ?? string.Empty);
    public static bool operator ==(SmoothBackgroundInputHash left, SmoothBackgroundInputHash right) => left.Equals(right);
    public static bool operator !=(SmoothBackgroundInputHash left, SmoothBackgroundInputHash right) => !left.Equals(right);
    public override string ToString() => Value;
}

public readonly struct StarCatalogInputHash : IEquatable<StarCatalogInputHash>
{
    private const string Domain = "ALRALOR.SKY.V5.STAR_CATALOG_INPUT\0";
    public string Value { get; }

    private StarCatalogInputHash(string value) { Value = value; }

    public static StarCatalogInputHash FromCanonicalPayload(byte[] payload)
    {
        // Same rule as the other kinds: canonical bytes in, separator prepended inside Compute.
        return new StarCatalogInputHash(SkyHashing.Compute(Domain, payload));
    }

    public bool Equals(StarCatalogInputHash other) => string.Equals(Value, other.Value, StringComparison.Ordinal);
    public override bool Equals(object? obj) => obj is StarCatalogInputHash other && Equals(other);
    public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(Value ?? string.Empty);
    public static bool operator ==(StarCatalogInputHash left, StarCatalogInputHash right) => left.Equals(right);
    public static bool operator !=(StarCatalogInputHash left, StarCatalogInputHash right) => !left.Equals(right);
    public override string ToString() => Value;
}

public readonly struct CelestialObjectsInputHash : IEquatable<CelestialObjectsInputHash>
{
    private const string Domain = "ALRALOR.SKY.V5.CELESTIAL_OBJECTS_INPUT\0";
    public string Value { get; }

    private CelestialObjectsInputHash(string value) { Value = value; }

    public static CelestialObjectsInputHash FromCanonicalPayload(byte[] payload)
    {
        return new CelestialObjectsInputHash(SkyHashing.Compute(Domain, payload));
    }

    public bool Equals(CelestialObjectsInputHash other) => string.Equals(Value, other.Value, StringComparison.Ordinal);
    public override bool Equals(object? obj) => obj is CelestialObjectsInputHash other && Equals(other);
    public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(Value ?? string.Empty);
    public static bool operator ==(CelestialObjectsInputHash left, CelestialObjectsInputHash right) => left.Equals(right);
    public static bool operator !=(CelestialObjectsInputHash left, CelestialObjectsInputHash right) => !left.Equals(right);
    public override string ToString() => Value;
}

/// <summary>
/// No separator is prepended. Value is the plain SHA-256 hex of the bytes, so it equals any
/// standard SHA-256 hex digest of the same bytes.
/// </summary>
public readonly struct SourceContentHash : IEquatable<SourceContentHash>
{
    public string Value { get; }

    private SourceContentHash(string value) { Value = value; }

    public static SourceContentHash Compute(byte[] exactExportedBytes)
    {
        return new SourceContentHash(SkyHashing.ComputeBytes(exactExportedBytes));
    }

    public bool Equals(SourceContentHash other) => string.Equals(Value, other.Value, StringComparison.Ordinal);
    public override bool Equals(object? obj) => obj is SourceContentHash other && Equals(other);
    public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(Value ?? string.Empty);
    public static bool operator ==(SourceContentHash left, SourceContentHash right) => left.Equals(right);
    public static bool operator !=(SourceContentHash left, SourceContentHash right) => !left.Equals(right);
    public override string ToString() => Value;
}

public sealed class SkyContractValidationException : Exception
{
    public SkyValidationResult Validation { get; }

    /// <summary>
    /// The message joins every entry of validation.Errors with "; ", so errors "a" and "b" give "a;
    /// b". A null validation throws while the base message is built.
    /// </summary>
    public SkyContractValidationException(SkyValidationResult validation) : base(string.Join("; ", validation.Errors))
    {
        Validation = validation;
    }
}
