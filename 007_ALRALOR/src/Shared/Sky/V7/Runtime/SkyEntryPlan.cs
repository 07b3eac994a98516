/*
 * Holds the result of SkyRecipeResolver.Enter: the distinct resolved skies, the variant plan for
 * the current sector, and how many sector lookups failed to resolve.
 */
using System.Collections.Generic;
using ALRALOR.Shared.Sky.V7.Cells;

namespace ALRALOR.Shared.Sky.V7.Runtime
{
    /// <summary>Reachable current sector plus destinations of its known gates.</summary>
    public sealed class SkyEntryPlan
    {
        public IReadOnlyList<SkyResolvedSky> Skies { get; }
        public SkyVariantPlan Variants { get; }
        public int Unresolved { get; }

        internal SkyEntryPlan(IReadOnlyList<SkyResolvedSky> skies, SkyVariantPlan variants, int unresolved)
        {
            Skies = skies;
            Variants = variants;
            Unresolved = unresolved;
        }
    }
}
