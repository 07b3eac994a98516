using System.Collections.Generic;
using ALRALOR.Shared.Sky.V5.Contracts;

namespace ALRALOR.Shared.Sky.V5.Generation {
/// <summary>Region recipe: seed, DNA, family and optional constellation layout, shape seed and shape.</summary>
public sealed record NebulaRegionRecipe(ulong RegionSeed, NebulaDna Dna, NebulaFamily Family,
    ConstellationLayout Constellations = null, ulong? ShapeSeed = null,
    NebulaShape Shape = null)
{
    /// <summary>
    /// An explicit shape seed overrides the region seed for nebula generation.
    /// </summary>
    public ulong NebulaSeed => ShapeSeed ?? RegionSeed;
}
/// <summary>Region plus the sector seed and optional galaxies.</summary>
public sealed record NebulaSectorRecipe(NebulaRegionRecipe Region, ulong SectorSeed,
    System.Collections.Generic.IReadOnlyList<GalaxyComponent> Galaxies = null)
{
    public NebulaIlluminator Illuminator { get; init; }
}
}
