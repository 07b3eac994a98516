/*
 * Hold the derived region and sector parameters that the bakers consume. The region keeps its
 * source recipe and exposes its Dna and Family through it. The morphology, serpent and illuminator
 * members are init-only and are set when building a record or through a `with` copy.
 */
using System.Collections.Generic;
using ALRALOR.Shared.Sky.V5.Contracts;

namespace ALRALOR.Shared.Sky.V5.Generation;

public sealed record NebulaRegion(
    NebulaRegionRecipe Recipe,
    ulong NoiseSeed,
    SkyVec3 Axis,
    SkyVec3 E1,
    SkyVec3 E2,
    SkyVec3 Center,
    double Distance,
    double Yaw,
    NebulaPalette Palette,
    SkyVec3 BandNormal,
    IReadOnlyList<NebulaSheet> Sheets,
    IonizationFrontShape Front)
{
    /// <summary>
    /// Reading through Recipe keeps these values from diverging from the recipe the region was
    /// derived from.
    /// </summary>
    public NebulaDna Dna => Recipe.Dna;
    public NebulaFamily Family => Recipe.Family;

    public V4RegionMorphology Morphology { get; init; }

    public SerpentShape Serpent { get; init; }
}

public sealed record NebulaSector(
    ulong SectorSeed,
    double YawOffset,
    double PitchOffset,
    double Micro,
    double Porosity,
    double Density,
    SkyVec3 Phase,
    ulong StarSeed)
{
    public V4SectorMorphology Morphology { get; init; }

    /// <summary>
    /// When null, the sector carries no illuminator.
    /// </summary>
    public NebulaIlluminator? Illuminator { get; init; }
}
