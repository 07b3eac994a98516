/*
 * Builds the input for the V7 sky from a decoded sector recipe plus the look, wings and speed set
 * chosen by the caller. It derives region and sector data through the nebula recipe helpers to
 * obtain the star seed, density and hot fraction. It then copies the nebula, galaxy, celestial and
 * Doppler data across and validates the result before returning it.
 */
using System;
using ALRALOR.Shared.Sky.V5.Contracts;
using ALRALOR.Shared.Sky.V5.Generation;
using ALRALOR.Shared.Sky.V5.Identity;
using ALRALOR.Shared.Sky.V7.Contracts;

namespace ALRALOR.Shared.Sky.V7.Adapters
{
    public static class SkyV7InputAdapter
    {
        public static SkyV7Input FromRecipe(
            SectorVisualRecipe recipe,
            SkyV7Look look,
            SkyV7Wings wings,
            string? speedSetId)
        {
            if (recipe is null)
            {
                throw new ArgumentNullException(nameof(recipe));
            }

            var derived = NebulaRecipeBinding.ToGeneratorInput(recipe);
            var nebula = recipe.Nebula;
            // Region derivation sees the region with Constellations set to null rather than the
            // recipe's constellation data.
            var named = NebulaRecipeDerivation.DeriveRegion(derived.Region with { Constellations = null! });
            // Sector derivation combines the named region with the recipe's sector seed. Its
            // StarSeed, together with the family's density and hot fraction, feeds the star field.
            var sector = NebulaRecipeDerivation.DeriveSector(named, recipe.SectorSeed);
            var family = named.Family;
            // A recipe with Doppler data replaces the caller's speed set with the fixed id
            // "recipe". Otherwise the caller's id is used, and a null id becomes an empty string.
            var input = new SkyV7Input
            {
                Dna = nebula.Dna,
                Look = look,
                Wings = wings,
                PaletteCatalogVersion = nebula.PaletteCatalogVersion,
                FamilyId = nebula.FamilyId,
                RegionSeed = recipe.RegionSeed,
                ShapeSeed = nebula.ShapeSeed,
                SectorSeed = recipe.SectorSeed,
                Shape = nebula.Shape,
                Illuminator = Illuminator(recipe),
                Galaxies = recipe.Galaxies,
                Stars = new SkyV7StarField(
                    sector.StarSeed, family.StarDensity, family.HotFraction),
                CelestialObjects = recipe.CelestialObjects,
                PrimaryCelestialObjectId = recipe.Lighting.PrimaryCelestialObjectId,
                SpeedSetId = recipe.Doppler is not null ? "recipe" : speedSetId ?? string.Empty,
                Doppler = recipe.Doppler
            };
            // A validation failure throws with the full validation result instead of returning a
            // partial input.
            var validation = SkyV7InputValidator.Validate(input);
            if (!validation.IsValid)
            {
                throw new SkyContractValidationException(validation);
            }
            return input;
        }

        /// <summary>
        /// Uses the nebula's own illuminator when section 1 provided one. Otherwise it falls back
        /// to the first celestial whose Id matches the primary object by ordinal comparison, but
        /// only when that object has a positive temperature and a nonzero direction. Anything else,
        /// including no match, yields null.
        /// </summary>
        private static NebulaIlluminatorSource? Illuminator(SectorVisualRecipe recipe)
        {
            var source = recipe.Nebula?.Illuminator;
            if (source is not null)
            {
                return source;
            }
            foreach (var celestial in recipe.CelestialObjects)
            {
                if (string.Equals(
                    celestial.Id, recipe.Lighting.PrimaryCelestialObjectId, StringComparison.Ordinal))
                {
                    return celestial.Emission.TemperatureKelvin > 0 &&
                           celestial.Direction.SquaredMagnitude > 0
                        ? new NebulaIlluminatorSource(
                            celestial.Direction, celestial.Emission.TemperatureKelvin)
                        : null;
                }
            }
            return null;
        }
    }
}
