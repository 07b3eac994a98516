/*
 * Builds one fully populated sector visual recipe for tests, where any version string, intensity,
 * license field or optional component can be overridden by a named argument. Shared identifiers
 * such as the profile, sector, catalog revision and license id are passed into several
 * sub-objects, so their cross-references agree. A flag can reverse the order of the list-valued
 * parts without changing what they contain. A collection the caller supplies replaces the built-in
 * default, while null keeps the default.
 */
using System.Collections.Generic;
using System.Linq;
using ALRALOR.Shared.Sky.V5.Contracts;

namespace ALRALOR.Shared.Tests.Sky.V5;

internal static class ReferenceSkyRecipeFactory
{
    /// <summary>
    /// Every parameter has a default, so a test names only the fields it varies; nebula,
    /// constellations, braraRo and galaxies are passed straight through and stay null unless given.
    /// </summary>
    internal static SectorVisualRecipe Create(
        int schemaVersion = 1,
        int componentVersion = 1,
        int paletteVersion = 1,
        int semanticsVersion = 1,
        string animationVersion = "sky-animation-v1",
        double backgroundIntensity = 0.75,
        double mainCelestialTemperatureKelvin = 5778.0,
        double compositionExposure = 1.1,
        string radianceVersion = "radiance-v1",
        string compositionVersion = "composition-v1",
        string backgroundProfile = "reflection-mist",
        SmoothBackgroundLayerKind backgroundLayerKind = SmoothBackgroundLayerKind.Nebula,
        BackgroundModifierKind backgroundModifierKind = BackgroundModifierKind.StellarWind,
        BackgroundLandmarkKind backgroundLandmarkKind = BackgroundLandmarkKind.Cultural,
        string licenseId = "LicenseRef-U2",
        string licenseNoticePath = "Assets/StreamingAssets/ThirdPartyNotices/U2.txt",
        string licenseUsage = "visual-data",
        int licenseCount = 1,
        string catalogRevision = "catalog-a",
        bool reverseUnorderedCollections = false,
        IEnumerable<OrientedRingData>? planetRings = null,
        IEnumerable<BackgroundModifier>? backgroundModifiers = null,
        IEnumerable<BackgroundLandmark>? backgroundLandmarks = null,
        NebulaComponent? nebula = null,
        ConstellationLayout? constellations = null,
        BraraRoParameters? braraRo = null,
        IEnumerable<GalaxyComponent>? galaxies = null)
    {
        // The star ids, the catalog, its constellation graph and the recipe all reuse these two
        // ids, so they agree on profile and sector.
        const string profileId = "local-v1";
        const string sectorId = "sector:crossroads";
        // The star ids always use schema version 1; the schemaVersion argument reaches only the
        // recipe, while catalogRevision does flow in here.
        var starA = new StarId(schemaVersion: 1, StarNamespace.Local, profileId, catalogRevision, sectorId, "star:a");
        var starB = new StarId(schemaVersion: 1, StarNamespace.Local, profileId, catalogRevision, sectorId, "star:b");
        // Both directions have length 1: 0.6² + 0.8² = 1.
        var brightStars = new List<BrightStar>
        {
            new BrightStar(starA, new SkyDirection(0.0, 0.0, 1.0), 0.4),
            new BrightStar(starB, new SkyDirection(0.6, 0.0, 0.8), 1.2),
        };
        // Bright stars are reversed here, before the catalog wraps them; the single constellation
        // edge has no order to flip.
        if (reverseUnorderedCollections)
            brightStars.Reverse();
        var constellationEdges = new List<ConstellationEdge> { new ConstellationEdge(starA, starB) };
        // Null yields one default ring, while an empty sequence yields no rings; a supplied
        // sequence is copied into a new list. Rings are never reversed.
        var orientedRings = planetRings is null
            ? new List<OrientedRingData>
            {
                new OrientedRingData(
                    "ice",
                    innerRadius: 1.2,
                    outerRadius: 2.4,
                    normal: new SkyDirection(0.0, 1.0, 0.0),
                    opacity: 0.7),
            }
            : new List<OrientedRingData>(planetRings);
        // The temperature argument is used only in this profile, while radianceVersion also goes
        // to the pulsar below.
        var main = new CelestialEmissionProfile(
            radianceVersion,
            temperatureKelvin: mainCelestialTemperatureKelvin,
            linearColor: new SkyColor(1.0, 0.82, 0.62),
            relativeLuminosity: 1.0);
        // Each z component is computed so its direction has length 1; for the moon this is √(1 −
        // 0.6084 − 0.01) ≈ 0.618. The moon names "planet:gas" as its parent, and the lighting
        // metadata names "sun:main", so renaming either object means updating those references.
        var celestial = new List<CelestialObject>
        {
            new CelestialObject("sun:main", CelestialArchetype.MainSequenceStar, new SkyDirection(0.4, 0.2, System.Math.Sqrt(0.8)), 0.012, 100, main, new CelestialAnimation(animationVersion, 0.125, 120.0)),
            new CelestialObject("planet:gas", CelestialArchetype.Planet, new SkyDirection(-0.8, 0.0, 0.6), 0.35, 70, CelestialEmissionProfile.None, CelestialAnimation.Static(animationVersion), new PlanetData("gas-giant", 0x9CDA27DDUL, 0.08, orientedRings)),
            new CelestialObject("moon:ice", CelestialArchetype.Moon, new SkyDirection(-0.78, 0.1, System.Math.Sqrt(1.0 - 0.78 * 0.78 - 0.1 * 0.1)), 0.06, 71, CelestialEmissionProfile.None, CelestialAnimation.Static(animationVersion), null, new MoonData("planet:gas", "ice")),
            new CelestialObject("pulsar:far", CelestialArchetype.Pulsar, new SkyDirection(0.0, 1.0, 0.0), 0.002, 30, new CelestialEmissionProfile(radianceVersion, 9.0e5, new SkyColor(0.4, 0.7, 1.0), 0.2), new CelestialAnimation(animationVersion, 0.375, 4.0)),
        };
        // Only the first layer takes the kind and intensity arguments; the galactic-plane layer is
        // fixed.
        var backgroundLayers = new List<SmoothBackgroundLayer>
        {
            new SmoothBackgroundLayer("nebula:reflection", backgroundLayerKind, new SkyDirection(1.0, 0.0, 0.0), 0.9, backgroundIntensity, new SkyColor(0.62, 0.16, 0.025)),
            new SmoothBackgroundLayer("galaxy:plane", SmoothBackgroundLayerKind.GalacticPlane, new SkyDirection(0.0, 1.0, 0.0), 1.4, 0.35, new SkyColor(0.1, 0.25, 0.3)),
        };
        // As with rings, null keeps the default entry and an empty sequence gives none; copying
        // into a new list means the reversal below never changes the caller's collection.
        var modifiers = backgroundModifiers is null
            ? new List<BackgroundModifier>
            {
                new BackgroundModifier("modifier:wolf-wind", backgroundModifierKind, new SkyDirection(0.0, 1.0, 0.0), 0.5, 0.2),
            }
            : new List<BackgroundModifier>(backgroundModifiers);
        // The default landmark cites the same source id as the first provenance entry.
        var landmarks = backgroundLandmarks is null
            ? new List<BackgroundLandmark>
            {
                new BackgroundLandmark("landmark:trade-route", backgroundLandmarkKind, new SkyDirection(0.0, -1.0, 0.0), 20, "source:u2-local-crossroads-catalog"),
            }
            : new List<BackgroundLandmark>(backgroundLandmarks);
        var provenance = new List<SkySourceProvenance>
        {
            new SkySourceProvenance("source:u2-local-crossroads-catalog", profileId, "sha256:d3889b30bea77dea64a33003b617cbc20dbe2a1d3a44c90f59b1851847b2cc0e", "repository:Assets/_Project/Scripts/Shared/Tests/Fixtures/Sky/V5/Catalogs/local-crossroads-catalog-v1.json", licenseId),
            new SkySourceProvenance("source:u2-sky-v5-binary-schema", "u2.sky.v5.sector-visual-recipe.binary.v1", "sha256:cb0d40cfcf9dd1224defa04555683bbf8a5950f6e5049210c3dc923f891de2c8", "repository:Assets/_Project/Scripts/Shared/Tests/Fixtures/Sky/V5/Schemas/sector-visual-recipe-binary-v1.schema.json", licenseId),
        };

        // Reversal changes only list order, so a recipe built with the flag holds the same items
        // as one built without it; the repeated license records are not reversed.
        if (reverseUnorderedCollections)
        {
            celestial.Reverse();
            backgroundLayers.Reverse();
            modifiers.Reverse();
            landmarks.Reverse();
            provenance.Reverse();
        }

        var catalog = new BrightStarCatalog(
            schemaVersion: 1,
            profileId,
            catalogRevision,
            sectorId,
            brightStars,
            new ConstellationGraph(profileId, catalogRevision, sectorId, constellationEdges));

        // licenseCount sets how many identical license records are produced: 0 yields none, and a
        // negative count makes Enumerable.Repeat throw ArgumentOutOfRangeException. The seeds and
        // the recipe revision are fixed here and cannot be changed through parameters.
        return new SectorVisualRecipe(
            schemaVersion,
            componentVersion,
            paletteVersion,
            semanticsVersion,
            animationVersion,
            sectorId,
            regionSeed: 0x0000_000C_1055_0AD5UL,
            sectorSeed: 1UL,
            recipeRevision: "recipe-crossroads-v5-1",
            backgroundProfile,
            new SmoothBackground(backgroundProfile, seed: 0x49CA_38AB_3166_D837UL, backgroundLayers),
            new FaintStarField(seed: 0x0000_0000_0000_06C1UL, populationCount: 20_000, minimumMagnitude: -1.5, maximumMagnitude: 8.0),
            catalog,
            celestial,
            landmarks,
            modifiers,
            new SceneLightingMetadata("sun:main", primaryIntensity: 2.3, new SkyColor(0.15, 0.09, 0.05), 0.8),
            new SkyCompositionMetadata(compositionVersion, compositionExposure, 0.50, 0.20),
            new SkyProvenance(provenance, Enumerable.Repeat(new SkyLicenseRecord(licenseId, licenseNoticePath, licenseUsage), licenseCount)),
            nebula,
            constellations,
            braraRo,
            galaxies);
    }
}
