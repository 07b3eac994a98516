/*
 * Defines the data that identifies and reports a sector's sky recipe. SkyV7Binding holds its
 * identity, and SkyV7WireInput pairs a binding with its canonical bytes, or an error when no
 * binding exists. SkyV7RecipeStatus carries a sector's state, binding and input, and decides
 * whether a prepared key matches the confirmed recipe.
 */
using ALRALOR.Shared.Sky.V7.Identity;
using ALRALOR.Shared.Sky.V7.Runtime;
using ALRALOR.Shared.Sky.V7.Contracts;
using System;

namespace ALRALOR.Shared.Sky.V7.Delivery
{
    /// <summary>Server-owned identity for visual content that may be prepared before flight.</summary>
    public sealed class SkyV7Binding : IEquatable<SkyV7Binding>
    {
        /// <summary>
        /// Default BindingError for a wire input that has no binding and no error text.
        /// </summary>
        public const string InvalidBinding = "SKY_V7_INVALID_BINDING";

        public int SectorId { get; }
        public string RecipeKey { get; }
        public string CatalogRevision { get; }
        public int SchemaVersion { get; }
        public SkyV7InputHash InputHash { get; }

        public SkyV7Binding(
            int sectorId,
            string recipeKey,
            string catalogRevision,
            int schemaVersion,
            SkyV7InputHash inputHash)
        {
            SectorId = sectorId;
            // Null strings become empty, so the ordinal comparisons in Equals never see null.
            RecipeKey = recipeKey ?? string.Empty;
            CatalogRevision = catalogRevision ?? string.Empty;
            SchemaVersion = schemaVersion;
            InputHash = inputHash;
        }

        public static bool TryFromWire(
            int sectorId,
            string recipeKey,
            string catalogRevision,
            int schemaVersion,
            byte[] inputHash,
            out SkyV7Binding binding)
        {
            binding = null;
            // Bytes that do not parse as a hash give false and leave binding null.
            if (!SkyV7InputHash.TryFromBytes(inputHash, out var hash)) return false;
            binding = new SkyV7Binding(sectorId, recipeKey, catalogRevision, schemaVersion, hash);
            return true;
        }

        /// <summary>
        /// All five fields must match, and both strings are compared ordinally.
        /// </summary>
        public bool Equals(SkyV7Binding other) => other is not null &&
            SectorId == other.SectorId && SchemaVersion == other.SchemaVersion &&
            InputHash == other.InputHash && string.Equals(RecipeKey, other.RecipeKey, StringComparison.Ordinal) &&
            string.Equals(CatalogRevision, other.CatalogRevision, StringComparison.Ordinal);
        public override bool Equals(object obj) => obj is SkyV7Binding other && Equals(other);
        /// <summary>
        /// Uses only SectorId and InputHash, which equal bindings always share, so it stays
        /// consistent with Equals.
        /// </summary>
        public override int GetHashCode() => unchecked(SectorId * 397 ^ InputHash.GetHashCode());
        public override string ToString() => $"sky v7 sector {SectorId} '{RecipeKey}' {InputHash}";
    }

    /// <summary>Immutable projection sent before sector entry.</summary>
    public sealed class SkyV7WireInput
    {
        public int SectorId { get; }
        public SkyV7Binding Binding { get; }
        public byte[] CanonicalBytes { get; }
        public string BindingError { get; }

        public SkyV7WireInput(int sectorId, SkyV7Binding binding, byte[] canonicalBytes, string bindingError = "")
        {
            SectorId = sectorId;
            Binding = binding;
            // A null payload becomes an empty array.
            CanonicalBytes = canonicalBytes ?? Array.Empty<byte>();
            // Example: a null binding with an empty error yields InvalidBinding, while a null
            // binding with "x" keeps "x". With a binding present, a null error becomes empty.
            BindingError = binding is null && string.IsNullOrEmpty(bindingError)
                ? SkyV7Binding.InvalidBinding
                : bindingError ?? string.Empty;
        }
    }

    /// <summary>
    /// Resolved state of one sector's recipe, with the optional binding and input that Confirms
    /// checks prepared content against.
    /// </summary>
    public sealed class SkyV7RecipeStatus
    {
        public int SectorId { get; }
        public SkyV7RecipeState State { get; }
        public string Reason { get; }
        public SkyV7Binding Binding { get; }
        public SkyV7Input Input { get; }

        public SkyV7RecipeStatus(
            int sectorId,
            SkyV7RecipeState state,
            string reason = "",
            SkyV7Binding binding = null,
            SkyV7Input input = null)
        {
            SectorId = sectorId;
            State = state;
            Reason = reason ?? string.Empty;
            Binding = binding;
            Input = input;
        }

        /// <summary>
        /// A key matches only a Confirmed status whose binding hash equals key.Input and whose
        /// input generator version equals key.GeneratorVersion.
        /// </summary>
        public bool Confirms(SkyPreparedKey key) => State == SkyV7RecipeState.Confirmed &&
            Binding is not null && Binding.InputHash == key.Input && Input?.GeneratorVersion == key.GeneratorVersion;

        /// <summary>
        /// The reason is shown in parentheses only when it is not empty.
        /// </summary>
        public override string ToString() => $"sky v7 sector {SectorId}: {State}{(Reason.Length > 0 ? " (" + Reason + ")" : "")}";
    }
}
