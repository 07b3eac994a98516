/*
 * Intent records for background modifiers, landmarks and celestial objects, where a
 * CelestialObject bundles an emission profile, an animation and optional planet or moon data.
 * Emission and animation are structs, so an object always carries them; the None and Static
 * helpers supply neutral values. PlanetData and MoonData are classes and default to null when not
 * passed. Each constructor turns null strings into empty strings, and PlanetData snapshots its
 * rings into a read-only list.
 */
namespace ALRALOR.Shared.Sky.V5.Contracts;

// BackgroundModifierKind: the built copy is the byte enum in SkyModels.cs.

/// <summary>Shared intent used by a nebula, slot world object, and edge prop.</summary>
public sealed class BackgroundModifier
{
    public string Id { get; }
    public BackgroundModifierKind Kind { get; }
    public SkyDirection Direction { get; }
    public double AngularRadius { get; }
    public double Strength { get; }

    public BackgroundModifier(
        string id,
        BackgroundModifierKind kind,
        SkyDirection direction,
        double angularRadius,
        double strength)
    {
        // Null ids become empty, as in every record of this file.
        Id = id ?? string.Empty;
        Kind = kind;
        Direction = direction;
        AngularRadius = angularRadius;
        Strength = strength;
    }
}

// BackgroundLandmarkKind: the built copy is the byte enum in SkyModels.cs.

public sealed class BackgroundLandmark
{
    public string Id { get; }
    public BackgroundLandmarkKind Kind { get; }
    public SkyDirection Direction { get; }
    /// <summary>
    /// Stored as given; nothing here orders landmarks by it.
    /// </summary>
    public int CompositionPriority { get; }
    public string ProvenanceSourceId { get; }

    public BackgroundLandmark(
        string id,
        BackgroundLandmarkKind kind,
        SkyDirection direction,
        int compositionPriority,
        string provenanceSourceId)
    {
        Id = id ?? string.Empty;
        Kind = kind;
        Direction = direction;
        CompositionPriority = compositionPriority;
        // Both Id and ProvenanceSourceId are normalized, so neither is null after construction.
        ProvenanceSourceId = provenanceSourceId ?? string.Empty;
    }
}

/// <summary>
/// Blackbody emission intent. Temperature + luminosity, never a name, magnitude or constellation.
/// </summary>
public readonly struct CelestialEmissionProfile
{
    /// <summary>
    /// A default(CelestialEmissionProfile) skips the constructor, so its RadianceVersion is null
    /// rather than empty; only constructed values get the empty-string normalization.
    /// </summary>
    public string RadianceVersion { get; }
    public double TemperatureKelvin { get; }
    public SkyColor LinearColor { get; }
    public double RelativeLuminosity { get; }

    public CelestialEmissionProfile(string radianceVersion, double temperatureKelvin, SkyColor linearColor, double relativeLuminosity)
    {
        RadianceVersion = radianceVersion ?? string.Empty;
        TemperatureKelvin = temperatureKelvin;
        LinearColor = linearColor;
        RelativeLuminosity = relativeLuminosity;
    }

    /// <summary>
    /// Neutral profile: version "none", zero temperature, black linear color and zero luminosity,
    /// so it adds no light wherever luminosity scales output.
    /// </summary>
    public static readonly CelestialEmissionProfile None =
        new CelestialEmissionProfile("none", 0.0, new SkyColor(0.0, 0.0, 0.0), 0.0);
}

public readonly struct CelestialAnimation
{
    /// <summary>
    /// As with the emission profile, default(CelestialAnimation) leaves Version null, while the
    /// constructor maps null to empty.
    /// </summary>
    public string Version { get; }
    public double PhaseOffset01 { get; }
    public double PeriodSeconds { get; }

    public CelestialAnimation(string version, double phaseOffset01, double periodSeconds)
    {
        Version = version ?? string.Empty;
        PhaseOffset01 = phaseOffset01;
        PeriodSeconds = periodSeconds;
    }

    /// <summary>
    /// Zero phase and zero period, for example Static("v1") gives version "v1", phase 0.0 and
    /// period 0.0; the version is still passed through the null-to-empty rule.
    /// </summary>
    public static CelestialAnimation Static(string version) => new CelestialAnimation(version, 0.0, 0.0);
}

public sealed class OrientedRingData
{
    public string MaterialProfile { get; }
    public double InnerRadius { get; }
    public double OuterRadius { get; }
    public SkyDirection Normal { get; }
    public double Opacity { get; }

    public OrientedRingData(string materialProfile, double innerRadius, double outerRadius, SkyDirection normal, double opacity)
    {
        MaterialProfile = materialProfile ?? string.Empty;
        // Inner and outer radius are not checked against each other, so an inner radius larger
        // than the outer one is stored unchanged.
        InnerRadius = innerRadius;
        OuterRadius = outerRadius;
        Normal = normal;
        Opacity = opacity;
    }
}

public sealed class PlanetData
{
    public string SurfaceProfile { get; }
    public ulong SurfaceSeed { get; }
    public double AtmosphereDepth { get; }
    public IReadOnlyList<OrientedRingData> Rings { get; }

    public PlanetData(string surfaceProfile, ulong surfaceSeed, double atmosphereDepth, IEnumerable<OrientedRingData> rings)
    {
        SurfaceProfile = surfaceProfile ?? string.Empty;
        SurfaceSeed = surfaceSeed;
        AtmosphereDepth = atmosphereDepth;
        // Copies into a new list so the caller's collection can change without altering this
        // planet; null rings give an empty list.
        Rings = new System.Collections.ObjectModel.ReadOnlyCollection<OrientedRingData>(
            new List<OrientedRingData>(rings ?? Array.Empty<OrientedRingData>()));
    }
}

public sealed class MoonData
{
    public string ParentCelestialObjectId { get; }
    public string SurfaceProfile { get; }

    public MoonData(string parentCelestialObjectId, string surfaceProfile)
    {
        // The parent is referenced by id string only; nothing here resolves or checks that id.
        ParentCelestialObjectId = parentCelestialObjectId ?? string.Empty;
        SurfaceProfile = surfaceProfile ?? string.Empty;
    }
}

/// <summary>Presentation-sized celestial object intent.</summary>
public sealed class CelestialObject
{
    public string Id { get; }
    public CelestialArchetype Archetype { get; }
    public SkyDirection Direction { get; }
    public double AngularRadius { get; }
    public int CompositionPriority { get; }
    public CelestialEmissionProfile Emission { get; }
    public CelestialAnimation Animation { get; }
    public PlanetData Planet { get; }
    public MoonData Moon { get; }
    /// <summary>
    /// Init-only and not set by the constructor, so it stays at its default unless an object
    /// initializer supplies it.
    /// </summary>
    public StarAppearance Appearance { get; init; }

    public CelestialObject(
        string id, CelestialArchetype archetype, SkyDirection direction, double angularRadius,
        int compositionPriority, CelestialEmissionProfile emission, CelestialAnimation animation,
        PlanetData planet = null, MoonData moon = null)
    {
        Id = id ?? string.Empty;
        Archetype = archetype;
        Direction = direction;
        AngularRadius = angularRadius;
        CompositionPriority = compositionPriority;
        Emission = emission;
        Animation = animation;
        // Planet and Moon stay null when omitted, so readers must null-check them before use.
        Planet = planet;
        Moon = moon;
    }
}
