using System;
using System.Collections.Generic;
using ALRALOR.Shared.Sky.V5.Contracts;

namespace ALRALOR.Shared.Sky.V5.Generation;

/// <summary>
/// The sky of one sector: the nebula body baked <em>as that sector saw it</em>,
/// with the sector's own stars laid over it.
/// </summary>
public static class SectorSkyBaker
{
    /// <summary>Bakes the sector's sky.</summary>
    public static SectorSkyCube Bake(NebulaRegion region, NebulaSector sector, int size, int maxDegreeOfParallelism = -1)
        => Bake(region, sector, null, size, maxDegreeOfParallelism);

    /// <summary>Bakes the sector's sky with a disk of galaxies behind it.</summary>
    public static SectorSkyCube Bake(NebulaRegion region, NebulaSector sector, IReadOnlyList<GalaxyComponent>? galaxies, int size, int maxDegreeOfParallelism = -1)
    {
        ArgumentNullException.ThrowIfNull(region);
        ArgumentNullException.ThrowIfNull(sector);

        // The first overload passes null here, so galaxies may be null.
        var galaxyField = GalaxyField.Create(galaxies);

        // Each face is baked together with its attenuation and band, which the
        // star catalogue needs whole. They are released once the stars below
        // have been laid over the faces.
        var inputs = new StarCatalogInputs(size);
        // Each face's linear RGB. The stars are added into these arrays in place, so the returned
        // cube holds the same arrays.
        var banded = new float[6][];
        for (int face = 0; face < 6; face++)
        {
            inputs.Attenuation[face] = new float[size * size * 3];
            inputs.Band[face] = new float[size * size];
            banded[face] = NebulaCubeBaker.BakeFace(region, sector, galaxyField, face, size, inputs.Attenuation[face], inputs.Band[face],
                null, maxDegreeOfParallelism);
        }

        // This runs only after all six faces are baked, because the catalogue reads the
        // attenuation and band of every face.
        var catalog = BuildCatalog(region, sector, inputs);

        // The stars are added over the baked faces.
        var starColors = StarBaker.StarColors(catalog);
        for (int face = 0; face < 6; face++)
        {
            var stars = StarBaker.BakeFace(catalog, starColors, face, size);
            var gas = banded[face];
            // The star buffer is summed into the gas element by element, so it must be exactly as
            // long as the face buffer.
            for (int i = 0; i < gas.Length; i++) gas[i] += stars[i];
            // Dropping these references lets each face's attenuation and band be collected once
            // its stars are in. The catalogue was built from them earlier and keeps its own
            // result.
            inputs.Attenuation[face] = null!;
            inputs.Band[face] = null!;
        }

        return new SectorSkyCube(size, banded, catalog);
    }

    /// <summary>
    /// The sector's stars, built by <see cref="StarCatalogBuilder"/>.
    /// </summary>
    internal static StarCatalog BuildCatalog(NebulaRegion region, NebulaSector sector, StarCatalogInputs inputs)
    {
        var view = NebulaCubeBaker.SectorView.For(region, sector);
        var constellations = region.Recipe.Constellations;

        // The constellation stars are generated against the whole region
        // rather than this sector, so the same stars stand in the sky of every
        // sector that contains them.
        var named = constellations is null ? null : ConstellationGenerator.Generate(region, constellations);

        return StarCatalogBuilder.Build(region, sector, inputs, view.WorldToCube, named,
            constellations?.MagnitudeLimit ?? 0);
    }
}
