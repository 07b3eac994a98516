/*
 * Turns seeded random streams into shape parameters for a nebula region and for its sectors.
 * DeriveRegion builds a frame perpendicular to the given primary axis and turns it by an edge
 * angle to get the secondary axis. It then draws scale, stretch, symmetry, filament, emission,
 * layer opacities and shell spacing. DeriveSector draws small per-sector offsets from a stream
 * keyed by the region's noise seed and the sector seed. Outputs repeat for the same seeds, so
 * reordering any draw changes every value drawn after it.
 */
using System;
using System.Collections.Generic;
using ALRALOR.Shared.Sky.V5.Contracts;

namespace ALRALOR.Shared.Sky.V5.Generation;

using Math = System.Math;

public sealed record V4RegionMorphology(
    SkyVec3 PrimaryAxis,
    SkyVec3 SecondaryAxis,
    double Scale,
    double Stretch,
    double Symmetry,
    double FilamentStrength,
    double EmissionStrength,
    IReadOnlyList<double> LayerOpacities,
    double ShellSpacing);

public sealed record V4SectorMorphology(
    double Identity,
    double Yaw,
    double DensityDelta,
    double ContrastDelta,
    double DetailScale,
    double Porosity,
    SkyVec3 SeedOffset);

internal static class NebulaV4Derivation
{
    public static V4RegionMorphology DeriveRegion(
        NebulaRegionRecipe recipe,
        SkyVec3 primary)
    {
        NumpyRandom rng = NebulaRecipeDerivation.RngFor(recipe.NebulaSeed, "region.v4");
        // The Y axis is the helper unless the primary axis lies close to it (|Y| of 0.88 or more),
        // which keeps the cross product from shrinking toward zero.
        var helper = Math.Abs(primary.Y) < 0.88
            ? new SkyVec3(0d, 1d, 0d)
            : new SkyVec3(1d, 0d, 0d);
        SkyVec3 side = helper.Cross(primary);
        side /= side.Norm();
        SkyVec3 upTilt = primary.Cross(side);
        upTilt /= upTilt.Norm();
        // This draw always happens, even when a shell tilt or an explicit angle replaces it, so
        // the later draws stay the same.
        double edgeYaw = rng.Uniform(0d, 2d * Math.PI);
        if (recipe.Dna == NebulaDna.PlanetaryShell)
        {
            // Planetary shells tilt the secondary axis by a small random angle to either side,
            // drawn from a separate stream so the main draws are unaffected.
            NumpyRandom polarRng =
                NebulaRecipeDerivation.RngFor(recipe.NebulaSeed, "region.v4.tilt");
            // The tilt is 8 to 22 degrees, and a separate draw picks its sign.
            double tilt =
                NebulaRecipeDerivation.Radians(polarRng.Uniform(8d, 22d));
            edgeYaw = polarRng.ChooseIndex(2) == 0 ? tilt : -tilt;
        }

        // An explicit edge angle overrides both the random yaw and the shell tilt.
        if (recipe.Shape?.EdgeAngleDegrees is { } edgeDegrees)
            edgeYaw = NebulaRecipeDerivation.Radians(edgeDegrees);
        // Turns the side axis toward upTilt by edgeYaw: 0 gives side and π/2 gives upTilt.
        SkyVec3 secondary = side * Math.Cos(edgeYaw) +
                            upTilt * Math.Sin(edgeYaw);
        secondary /= secondary.Norm();

        // A shape distance of 3.2 doubles the range to 1.56–2.64.
        double scale = rng.Uniform(0.78d, 1.32d) *
            (recipe.Shape?.Distance is { } shellDistance
                ? shellDistance / 1.6d
                : 1d);
        double stretch = rng.Uniform(0.72d, 1.85d);
        double symmetry = rng.Uniform(0.35d, 0.95d);
        double filament = rng.Uniform(0.55d, 1.45d);
        double emission = rng.Uniform(0.65d, 1.35d);
        int count = 3 + rng.ChooseIndex(3);
        var layers = new double[count];
        for (int i = 0; i < count; i++)
        {
            // Each layer halves the previous bound. For example, layer 2 falls between 0.10 and
            // 0.225.
            layers[i] = rng.Uniform(0.40d, 0.90d) * Math.Pow(0.5d, i);
        }

        double shell = rng.Uniform(0.12d, 0.32d);
        return new V4RegionMorphology(
            primary,
            secondary,
            scale,
            stretch,
            symmetry,
            filament,
            emission,
            layers,
            shell);
    }

    public static V4SectorMorphology DeriveSector(
        NebulaRegion region,
        ulong sectorSeed,
        double micro,
        double porosity)
    {
        // Keying by the sector seed keeps each sector's draws independent of other sectors.
        NumpyRandom rng = NebulaRecipeDerivation.RngFor(
            region.NoiseSeed,
            "sector.v4",
            sectorSeed);
        // Identity is (seed mod 5 + 0.5) / 5, giving one of 0.1, 0.3, 0.5, 0.7 or 0.9. For
        // example, seed 12 gives 0.5.
        return new V4SectorMorphology(
            (sectorSeed % 5UL + 0.5d) / 5d,
            rng.Uniform(-0.16d, 0.16d),
            rng.Uniform(-0.15d, 0.15d),
            rng.Uniform(-0.18d, 0.18d),
            micro,
            porosity,
            new SkyVec3(
                rng.Uniform(0d, 512d),
                rng.Uniform(0d, 512d),
                rng.Uniform(0d, 512d)));
    }
}
