namespace ALRALOR.Shared.Sky.V7.Contracts
{
    /// <summary>
    /// The longitudinal response speed set, V7 side. An input that selects a speed set this
    /// client does not carry is malformed, not clamped (ARCHITECTURE.md §7.14.1).
    /// </summary>
    public static class SkyV7SpeedSets
    {
        /// <summary>No speed response — the longitudinal channel is absent (ARCHITECTURE.md §7.14.2).</summary>
        public const string NotSelected = "none";

        /// <summary>The reference mapping.</summary>
        public const string Recipe = "recipe";

        /// <summary>True only for ids this client carries (ARCHITECTURE.md §7.14.1).</summary>
        public static bool IsKnown(int version, string id)
        {
            // An id is known only under schema version 1. Any other version rejects every id,
            // including NotSelected. Comparison is ordinal and case-sensitive.
            return version == 1 && (id == NotSelected || id == Recipe);
        }
    }
}
