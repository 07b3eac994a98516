/*
 * Validates a sector visual recipe and derives its identity hashes. A failed validation throws
 * SkyContractValidationException carrying the result. Otherwise four hashes are built: one over
 * the full recipe, and one each over the smooth-background, star-catalog and celestial-object
 * projections.
 */
using ALRALOR.Shared.Sky.V5.Contracts;
using ALRALOR.Shared.Sky.V5.Serialization;

namespace ALRALOR.Shared.Sky.V5.Identity;

/// <summary>
/// Identity hashes derived from a validated sector visual recipe.
/// </summary>
public sealed class SkyGenerationInput
{
    public SectorVisualRecipeHash SectorVisualRecipeHash { get; }
    public SmoothBackgroundInputHash SmoothBackgroundInputHash { get; }
    public StarCatalogInputHash StarCatalogInputHash { get; }
    public CelestialObjectsInputHash CelestialObjectsInputHash { get; }

    private SkyGenerationInput(
        SectorVisualRecipeHash sectorVisualRecipeHash,
        SmoothBackgroundInputHash smoothBackgroundInputHash,
        StarCatalogInputHash starCatalogInputHash,
        CelestialObjectsInputHash celestialObjectsInputHash)
    {
        SectorVisualRecipeHash = sectorVisualRecipeHash;
        SmoothBackgroundInputHash = smoothBackgroundInputHash;
        StarCatalogInputHash = starCatalogInputHash;
        CelestialObjectsInputHash = celestialObjectsInputHash;
    }

    /// <summary>
    /// The celestial generator calls this before building any object, so validation gates
    /// generation; each hash is computed from its own canonical binary payload of the recipe.
    /// </summary>
    public static SkyGenerationInput Create(SectorVisualRecipe recipe)
    {
        var result = SectorVisualRecipeValidator.Validate(recipe);
        if (!result.IsValid)
        {
            throw new SkyContractValidationException(result);
        }

        return new SkyGenerationInput(
            SectorVisualRecipeHash.FromCanonicalPayload(SkyCanonicalBinary.FullRecipe(recipe)),
            SmoothBackgroundInputHash.FromCanonicalPayload(SkyCanonicalBinary.SmoothProjection(recipe)),
            StarCatalogInputHash.FromCanonicalPayload(SkyCanonicalBinary.StarProjection(recipe)),
            CelestialObjectsInputHash.FromCanonicalPayload(SkyCanonicalBinary.CelestialProjection(recipe)));
    }
}
