/*
 * Defines shared vocabulary for the V5 sky contract: byte-backed kind enums, a bright-star loader
 * interface, version constants and string validation codes. Every enum but ConstellationFigures
 * starts at 1, so a zeroed value is distinguishable from every named choice; ConstellationFigures
 * is a flag set where 0 is None. Every version constant has a like-named Unknown…Version code, and
 * the two component versions share one UnknownComponentVersion code between them.
 */
using System;
using System.Text.Json.Serialization;
using ALRALOR.Shared.Math;

namespace ALRALOR.Shared.Sky.V5.Contracts;

public enum StarNamespace : byte
{
    Local = 1,
    Global = 2
}

public enum BackgroundLandmarkKind : byte
{
    Cultural = 1,
    Navigation = 2,
    DistantStructure = 3
}

/// <summary>
/// Ten kinds are numbered 1 to 10, with Other at 10; a new kind inserted before Other must not
/// renumber it, or any stored 10 changes meaning.
/// </summary>
public enum CelestialArchetype : byte
{
    MainSequenceStar = 1,
    GiantStar = 2,
    Supergiant = 3,
    WolfRayet = 4,
    NeutronStar = 5,
    Pulsar = 6,
    BlackHole = 7,
    Planet = 8,
    Moon = 9,
    Other = 10
}

/// <summary>
/// Bit flags: figures combine, and All is 1|2|4|8 = 15; a value such as Chain|Triangle = 9 selects
/// two.
/// </summary>
[Flags]
public enum ConstellationFigures : byte
{
    None = 0,
    Chain = 1 << 0,
    Arc = 1 << 1,
    Dipper = 1 << 2,
    Triangle = 1 << 3,
    All = Chain | Arc | Dipper | Triangle
}

public enum GalaxyKind : byte
{
    Spiral = 1,
    Irregular = 2,
    Elliptical = 3
}

public enum BackgroundModifierKind : byte
{
    StellarWind = 1,
    DustVoid = 2,
    NebulaInfluence = 3
}

public enum NebulaDna : byte
{
    ShockVeil = 1,
    IonizationFront = 2,
    PlanetaryShell = 3,
    ReflectionMist = 4,
    PeriodicDustShells = 5,
    SerpentineVeil = 6
}

public enum SmoothBackgroundLayerKind : byte
{
    Nebula = 1,
    GalacticPlane = 2,
    DistantGalaxyMass = 3,
    Dust = 4,
    Void = 5
}

public interface IBrightStarSource
{
    BrightStarCatalog Load(BrightStarSourceRequest request);
}

/// <summary>
/// Numeric versions are ints and tagged versions are strings, so each comparison must use the
/// matching type; Components (2) and ComponentsWithoutNebula (1) are distinct values under one
/// component version kind.
/// </summary>
public static class SkyContractVersions
{
    public const int Schema = 1;
    public const int Components = 2;
    public const int ComponentsWithoutNebula = 1;
    public const int Palette = 1;
    public const int Semantics = 1;
    public const string Animation = "sky-animation-v1";
    public const string Radiance = "radiance-v1";
    public const string Composition = "composition-v1";
}

/// <summary>
/// Codes are plain strings that must stay unique, and each here is; most values are uppercase
/// snake_case forms of the member names, but InvalidBraraRo's text is INVALID_BRARARO with no
/// break, so matching must use the string itself.
/// </summary>
public static class SkyValidationCodes
{
    public const string UnknownSchemaVersion = "UNKNOWN_SCHEMA_VERSION";
    public const string UnknownComponentVersion = "UNKNOWN_COMPONENT_VERSION";
    public const string UnknownPaletteVersion = "UNKNOWN_PALETTE_VERSION";
    public const string UnknownSemanticsVersion = "UNKNOWN_SEMANTICS_VERSION";
    public const string UnknownAnimationVersion = "UNKNOWN_ANIMATION_VERSION";
    public const string UnknownRadianceVersion = "UNKNOWN_RADIANCE_VERSION";
    public const string UnknownCompositionVersion = "UNKNOWN_COMPOSITION_VERSION";
    public const string UnsupportedStarNamespace = "UNSUPPORTED_STAR_NAMESPACE";
    public const string ConstellationMissingStar = "CONSTELLATION_MISSING_STAR";
    public const string ConstellationSelfEdge = "CONSTELLATION_SELF_EDGE";
    public const string ConstellationDuplicateEdge = "CONSTELLATION_DUPLICATE_EDGE";
    public const string DuplicateStarId = "DUPLICATE_STAR_ID";
    public const string UndeclaredCatalogRevision = "UNDECLARED_CATALOG_REVISION";
    public const string InvalidStarDirection = "INVALID_STAR_DIRECTION";
    public const string InvalidCatalogIdentity = "INVALID_CATALOG_IDENTITY";
    public const string InvalidApparentMagnitude = "INVALID_APPARENT_MAGNITUDE";
    public const string InvalidRecipeIdentity = "INVALID_RECIPE_IDENTITY";
    public const string InvalidFaintStarField = "INVALID_FAINT_STAR_FIELD";
    public const string InvalidBackground = "INVALID_BACKGROUND";
    public const string DuplicateCelestialObject = "DUPLICATE_CELESTIAL_OBJECT";
    public const string InvalidCelestialObject = "INVALID_CELESTIAL_OBJECT";
    public const string MissingMoonParent = "MISSING_MOON_PARENT";
    public const string InvalidRing = "INVALID_RING";
    public const string InvalidSceneLighting = "INVALID_SCENE_LIGHTING";
    public const string InvalidComposition = "INVALID_COMPOSITION";
    public const string InvalidProvenance = "INVALID_PROVENANCE";
    public const string NondeterministicBake = "NONDETERMINISTIC_BAKE";
    public const string NonMonotonicArtifactGeneration = "NON_MONOTONIC_ARTIFACT_GENERATION";
    public const string InvalidArtifactManifest = "INVALID_ARTIFACT_MANIFEST";
    public const string DuplicateSchemaVersion = "DUPLICATE_SCHEMA_VERSION";
    public const string AmbiguousSchemaVersion = "AMBIGUOUS_SCHEMA_VERSION";
    public const string UnsupportedAuthoringSource = "UNSUPPORTED_AUTHORING_SOURCE";
    public const string UnsupportedQualityProfile = "UNSUPPORTED_QUALITY_PROFILE";
    public const string NonMonotonicClock = "NON_MONOTONIC_CLOCK";
    public const string InvalidSkyBinary = "INVALID_SKY_BINARY";
    public const string UnknownNebulaDna = "UNKNOWN_NEBULA_DNA";
    public const string UnknownNebulaFamily = "UNKNOWN_NEBULA_FAMILY";
    public const string UnknownNebulaPaletteVersion = "UNKNOWN_NEBULA_PALETTE_VERSION";
    public const string InvalidNebula = "INVALID_NEBULA";
    public const string InvalidConstellations = "INVALID_CONSTELLATIONS";
    public const string InvalidGalaxies = "INVALID_GALAXIES";
    public const string InvalidBraraRo = "INVALID_BRARARO";
}

/// <summary>
/// Four output profiles numbered 1 to 4; as with the other byte enums here, 0 is not a profile.
/// </summary>
public enum SkyOutputProfile : byte
{
    BakeMasterHdr = 1,
    WebGlBaselineLdr = 2,
    WebGlHighLdr = 3,
    StandaloneHdr = 4
}
