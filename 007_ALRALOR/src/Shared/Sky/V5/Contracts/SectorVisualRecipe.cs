/*
 * Immutable bundle of what one sector's sky is built from: version numbers, scope key and seeds,
 * background, stars, objects, lighting and provenance, plus optional nebula, constellation,
 * BraraRo, galaxy and Doppler parts. All properties are get-only, so the constructor is the only
 * place values are set. It normalises null strings to empty, snapshots each sequence into a
 * read-only list through Copy, and stores every other component reference as given.
 */
using System;
using System.Collections.Generic;

namespace ALRALOR.Shared.Sky.V5.Contracts;

public sealed class SectorVisualRecipe
{
    public SectorVisualRecipe(
        int schemaVersion, int componentVersion, int paletteVersion, int semanticsVersion,
        string animationVersion, string scopeKey, ulong regionSeed, ulong sectorSeed,
        string recipeRevision, string backgroundProfile, SmoothBackground smoothBackground, FaintStarField faintStars,
        BrightStarCatalog brightStars,
        IEnumerable<CelestialObject>? celestialObjects,
        IEnumerable<BackgroundLandmark>? backgroundLandmarks,
        IEnumerable<BackgroundModifier>? backgroundModifiers,
        SceneLightingMetadata lighting, SkyCompositionMetadata composition, SkyProvenance provenance,
        NebulaComponent? nebula = null, ConstellationLayout? constellations = null,
        BraraRoParameters? braraRo = null,
        IEnumerable<GalaxyComponent>? galaxies = null,
        DopplerRecipe? doppler = null)
    {
        SchemaVersion = schemaVersion;
        ComponentVersion = componentVersion;
        PaletteVersion = paletteVersion;
        SemanticsVersion = semanticsVersion;
        // Null strings for the animation version, scope key, recipe revision and background
        // profile become empty, so readers never see null for these four.
        AnimationVersion = animationVersion ?? string.Empty;
        ScopeKey = scopeKey ?? string.Empty;
        RegionSeed = regionSeed;
        SectorSeed = sectorSeed;
        RecipeRevision = recipeRevision ?? string.Empty;
        BackgroundProfile = backgroundProfile ?? string.Empty;
        // Single components here and below, including lighting, composition and provenance, are
        // stored without a null check, so a null argument stays null.
        SmoothBackground = smoothBackground;
        FaintStars = faintStars;
        BrightStars = brightStars;
        CelestialObjects = Copy(celestialObjects);
        BackgroundLandmarks = Copy(backgroundLandmarks);
        BackgroundModifiers = Copy(backgroundModifiers);
        Lighting = lighting;
        Composition = composition;
        Provenance = provenance;
        // Optional parts stay null when omitted; a missing Doppler stays null rather than becoming
        // DopplerRecipe.Default.
        Nebula = nebula;
        Constellations = constellations;
        BraraRo = braraRo;
        Galaxies = Copy(galaxies);
        Doppler = doppler;
    }

    public int SchemaVersion { get; }
    public int ComponentVersion { get; }
    public int PaletteVersion { get; }
    public int SemanticsVersion { get; }
    public string AnimationVersion { get; }
    public string ScopeKey { get; }
    public ulong RegionSeed { get; }
    public ulong SectorSeed { get; }
    public string RecipeRevision { get; }
    public DopplerRecipe? Doppler { get; }
    public string BackgroundProfile { get; }
    public SmoothBackground SmoothBackground { get; }
    public FaintStarField FaintStars { get; }
    public BrightStarCatalog BrightStars { get; }
    public IReadOnlyList<CelestialObject> CelestialObjects { get; }
    public IReadOnlyList<BackgroundLandmark> BackgroundLandmarks { get; }
    public IReadOnlyList<BackgroundModifier> BackgroundModifiers { get; }
    public SceneLightingMetadata Lighting { get; }
    public SkyCompositionMetadata Composition { get; }
    public SkyProvenance Provenance { get; }
    public NebulaComponent? Nebula { get; }
    public ConstellationLayout? Constellations { get; }
    public BraraRoParameters? BraraRo { get; }
    public IReadOnlyList<GalaxyComponent> Galaxies { get; }

    /// <summary>
    /// Copies into a new list, so later changes to the caller's sequence don't show through. A null
    /// sequence yields an empty list, so the four collection properties are never null.
    /// </summary>
    private static IReadOnlyList<T> Copy<T>(IEnumerable<T>? values) =>
        new List<T>(values ?? Array.Empty<T>()).AsReadOnly();
}
