/*
 * Turns a validated sector visual recipe into nebula generator input, and bakes either a whole sky
 * cube or a single face from it. Both bake paths follow the same order: they build the input,
 * check the generator version, derive the region from the region recipe, and then derive the
 * sector from that region. The sector derivation may replace the sector's illuminator with one
 * taken from the recipe. The bake key is computed separately from a hash of the recipe's smooth
 * background inputs.
 */
using System;
using ALRALOR.Shared.Sky.V5.Contracts;
using ALRALOR.Shared.Sky.V5.Identity;

namespace ALRALOR.Shared.Sky.V5.Generation;

public static class NebulaRecipeBinding
{
    public static NebulaSectorRecipe ToGeneratorInput(SectorVisualRecipe recipe)
    {
        // RequireNebula validates the whole recipe first, so an invalid recipe throws before the
        // palette catalog is consulted.
        var nebula = RequireNebula(recipe);
        var family = NebulaPaletteCatalog.Get(nebula.PaletteCatalogVersion, nebula.FamilyId);
        return new NebulaSectorRecipe(
            new NebulaRegionRecipe(recipe.RegionSeed, nebula.Dna, family,
                recipe.Constellations, nebula.ShapeSeed, nebula.Shape),
            recipe.SectorSeed,
            recipe.Galaxies)
        {
            Illuminator = PrimaryIlluminator(recipe),
        };
    }

    public static NebulaSector DeriveSector(NebulaSectorRecipe input, NebulaRegion region)
    {
        if (input is null) throw new ArgumentNullException(nameof(input));
        var sector = NebulaRecipeDerivation.DeriveSector(region, input.SectorSeed);
        // The recipe's illuminator overrides the derived one only when present; the `with` copy
        // leaves every other sector field as derived.
        return input.Illuminator is null ? sector : sector with { Illuminator = input.Illuminator };
    }

    public static NebulaIlluminator? PrimaryIlluminator(SectorVisualRecipe recipe)
    {
        // An explicit nebula illuminator wins over the lighting block's primary celestial object.
        var nebula = recipe?.Nebula?.Illuminator;
        if (nebula is not null)
        {
            var direction = new SkyVec3(nebula.Direction.X, nebula.Direction.Y, nebula.Direction.Z);
            // The direction is scaled to unit length; for example (0, 3, 4) has norm 5 and becomes
            // (0, 0.6, 0.8).
            return new NebulaIlluminator(direction / direction.Norm(), nebula.TemperatureKelvin);
        }

        if (recipe?.Lighting is null || recipe.CelestialObjects is null)
            return null;
        foreach (var body in recipe.CelestialObjects)
        {
            // Only the first body whose Id matches the primary id ordinally is used; the method
            // returns on that body either way.
            if (!string.Equals(
                    body.Id, recipe.Lighting.PrimaryCelestialObjectId, StringComparison.Ordinal))
                continue;
            // The negated comparison also rejects a NaN temperature, along with zero and negative
            // values.
            if (!(body.Emission.TemperatureKelvin > 0)) return null;
            var direction = new SkyVec3(
                body.Direction.X, body.Direction.Y, body.Direction.Z);
            var length = direction.Norm();
            // A zero-length direction cannot be normalized, so no illuminator is produced.
            return length > 0
                ? new NebulaIlluminator(direction / length, body.Emission.TemperatureKelvin)
                : null;
        }

        return null;
    }

    /// <summary>Bake every nebula face from the smooth recipe component.</summary>
    public static SectorSkyCube BakeCube(SectorVisualRecipe recipe, int size,
        int maxDegreeOfParallelism = -1)
    {
        var input = ToGeneratorInput(recipe);
        // This check runs after ToGeneratorInput, so validation failures surface first, and Nebula
        // is known to be non-null here.
        if (!string.Equals(recipe.Nebula.GeneratorVersion, "sky-nebula-lookdev-v2-cs-5", StringComparison.Ordinal))
            throw new ArgumentException("Recipe nebula targets another generator version.", nameof(recipe));
        var region = NebulaRecipeDerivation.DeriveRegion(input.Region);
        var sector = DeriveSector(input, region);
        return SectorSkyBaker.Bake(region, sector, input.Galaxies, size, maxDegreeOfParallelism);
    }

    /// <summary>Canonical bake request. Any field changes the projection key.</summary>
    public static BakeKey BakeKeyFor(
        SectorVisualRecipe recipe,
        int faceSize,
        SkyOutputProfile outputProfile,
        string bakeEnvironmentFingerprint,
        string generatorVersion = "sky-nebula-lookdev-v2-cs-5")
    {
        var nebula = RequireNebula(recipe);
        if (faceSize < 1) throw new ArgumentOutOfRangeException(nameof(faceSize));
        if (string.IsNullOrWhiteSpace(generatorVersion))
            throw new ArgumentException("Generator version is required.", nameof(generatorVersion));
        // The recipe's version must match the requested one exactly, with ordinal comparison, so
        // that a key never names a generator the recipe does not target.
        if (!string.Equals(nebula.GeneratorVersion, generatorVersion, StringComparison.Ordinal))
            throw new ArgumentException(
                $"Recipe nebula targets generator '{nebula.GeneratorVersion}', not '{generatorVersion}'.",
                nameof(generatorVersion));
        // The key combines the smooth background input hash with the version, output profile,
        // environment fingerprint and face size, so changing any of these yields a different key.
        return new BakeKey(
            SkyGenerationInput.Create(recipe).SmoothBackgroundInputHash,
            generatorVersion,
            outputProfile,
            bakeEnvironmentFingerprint,
            faceSize);
    }

    /// <summary>
    /// Bake a single ahead-of-time projection from smooth recipe data through the
    /// selected nebula generator's typed boundary.
    /// </summary>
    public static float[] BakeFace(SectorVisualRecipe recipe, int face, int size,
        int maxDegreeOfParallelism = -1)
    {
        var input = ToGeneratorInput(recipe);
        if (!string.Equals(recipe.Nebula.GeneratorVersion, "sky-nebula-lookdev-v2-cs-5", StringComparison.Ordinal))
            throw new ArgumentException("Recipe nebula targets another generator version.", nameof(recipe));
        var region = NebulaRecipeDerivation.DeriveRegion(input.Region);
        var sector = DeriveSector(input, region);
        // This path mirrors BakeCube but asks the face baker for one face's float buffer.
        return NebulaCubeBaker.BakeFace(region, sector, input.Galaxies, face, size,
            maxDegreeOfParallelism);
    }

    private static NebulaComponent RequireNebula(SectorVisualRecipe recipe)
    {
        if (recipe is null) throw new ArgumentNullException(nameof(recipe));
        var validation = SectorVisualRecipeValidator.Validate(recipe);
        if (!validation.IsValid) throw new SkyContractValidationException(validation);
        // Passing validation does not by itself require a nebula component, so a missing one is
        // rejected here.
        return recipe.Nebula ?? throw new ArgumentException("Recipe has no nebula component.", nameof(recipe));
    }
}
