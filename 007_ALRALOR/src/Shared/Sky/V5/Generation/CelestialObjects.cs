/*
 * Turns a sector visual recipe into read-only celestial render data. The recipe is validated and
 * hashed first. Each star or planet then becomes StarData or PlanetBodyData, in ordinal Id order,
 * and the primary star supplies the sector's key light. Planets look up surface and ring profiles
 * in a fixed catalog and take their pole from their first sorted ring or from a seeded tilt. The
 * light, expressed in the planet's disk frame, then goes to a shading solver. Star seeds come from
 * a SHA-256 of scope and id, and pole tilts from a small SplitMix64 generator, so both repeat for
 * equal inputs.
 */
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Text;
using System.Security.Cryptography;
using ALRALOR.Shared.Sky.V5.Contracts;
using ALRALOR.Shared.Sky.V5.Identity;
using ALRALOR.Shared.Sky.V5.Serialization;

namespace ALRALOR.Shared.Sky.V5.Generation;

using Math = System.Math;

/// <summary>
/// Star render parameters. The appearance values below are not stored separately: each one is read
/// through from Appearance, so they always match the StarAppearance the instance was built with.
/// </summary>
public sealed class StarData
{
    public double TemperatureKelvin { get; }
    public SkyColor LinearColor { get; }
    /// <summary>
    /// Generate fills this from the out flag of StarColor, alongside the colour it returns.
    /// </summary>
    public bool ColorAuthored { get; }
    public double RelativeLuminosity { get; }
    public double Brightness => Appearance.Brightness;
    public double LimbDarkening => Appearance.LimbDarkening;
    public double CoronaIntensity => Appearance.CoronaIntensity;
    public double CoronaOuterRadius => Appearance.CoronaOuterRadius;
    public double CoronaIrregularity => Appearance.CoronaIrregularity;
    public double HaloIntensity => Appearance.HaloIntensity;
    public double HaloRadius => Appearance.HaloRadius;
    public double MaxRadiance => Appearance.MaxRadiance;
    public double CoreWhite => Appearance.CoreWhite;
    public double SurfaceStrength => Appearance.SurfaceStrength;
    public double SurfaceScale => Appearance.SurfaceScale;
    public double SurfaceOctaves => Appearance.SurfaceOctaves;
    public double GranulationContrast => Appearance.GranulationContrast;
    public double LaneStrength => Appearance.LaneStrength;
    public double CellScale => Appearance.CellScale;
    public double CellContrast => Appearance.CellContrast;
    public double SpotAmount => Appearance.SpotAmount;
    public double SpotScale => Appearance.SpotScale;
    public double FaculaeAmount => Appearance.FaculaeAmount;
    public double SurfaceSeed => Appearance.Seed;
    /// <summary>
    /// The generator sets Procedural only for giant and supergiant stars whose appearance has
    /// SurfaceStrength above zero; main-sequence stars always get None.
    /// </summary>
    public StarSurfaceMode SurfaceMode { get; }
    public StarAppearance Appearance { get; }

    public StarData(
        double temperatureKelvin,
        SkyColor linearColor,
        bool colorAuthored,
        double relativeLuminosity,
        StarSurfaceMode surfaceMode,
        StarAppearance appearance)
    {
        TemperatureKelvin = temperatureKelvin;
        LinearColor = linearColor;
        ColorAuthored = colorAuthored;
        RelativeLuminosity = relativeLuminosity;
        SurfaceMode = surfaceMode;
        // A null appearance is rejected here because every forwarded property above dereferences
        // it.
        Appearance = appearance ?? throw new ArgumentNullException(nameof(appearance));
    }
}

public sealed class RingData
{
    public double InnerRadius { get; }
    public double OuterRadius { get; }
    public SkyVec3 Normal { get; }
    public double Opacity { get; }
    public string MaterialProfile { get; }

    public RingData(double innerRadius, double outerRadius, SkyVec3 normal, double opacity, string materialProfile)
    {
        InnerRadius = innerRadius;
        OuterRadius = outerRadius;
        Normal = normal;
        Opacity = opacity;
        MaterialProfile = materialProfile;
    }
}

public sealed class PlanetBodyData
{
    public string SurfaceProfile { get; }
    public PlanetMaterialClass MaterialClass { get; }
    public IReadOnlyList<SkyColor> Palette { get; }
    public double AtmosphereDepth { get; }
    public SkyColor AtmosphereColor { get; }
    public SkyVec3 PoleAxis { get; }
    public IReadOnlyList<RingData> Rings { get; }
    public PlanetShading Shading { get; }

    public PlanetBodyData(
        string surfaceProfile,
        PlanetMaterialClass materialClass,
        IReadOnlyList<SkyColor> palette,
        double atmosphereDepth,
        SkyColor atmosphereColor,
        SkyVec3 poleAxis,
        IEnumerable<RingData> rings,
        PlanetShading shading)
    {
        SurfaceProfile = surfaceProfile;
        MaterialClass = materialClass;
        Palette = palette;
        AtmosphereDepth = atmosphereDepth;
        AtmosphereColor = atmosphereColor;
        PoleAxis = poleAxis;
        // Rings are copied into a new list behind a read-only wrapper, so later changes to the
        // caller's sequence don't reach this object; a null sequence throws from the List
        // constructor.
        Rings = new ReadOnlyCollection<RingData>(new List<RingData>(rings));
        Shading = shading ?? throw new ArgumentNullException(nameof(shading));
    }
}

/// <summary>
/// Within this generator, star archetypes get Star filled and Planet null, and planets get the
/// reverse.
/// </summary>
public sealed class CelestialObjectData
{
    public string Id { get; }
    public CelestialArchetype Archetype { get; }
    public SkyVec3 Direction { get; }
    public double AngularRadius { get; }
    public int CompositionPriority { get; }
    /// <summary>
    /// For stars this is SeedFor(scope key, id); for planets it is the authored SurfaceSeed.
    /// </summary>
    public ulong Seed { get; }
    public StarData Star { get; }
    public PlanetBodyData Planet { get; }

    public CelestialObjectData(
        string id,
        CelestialArchetype archetype,
        SkyVec3 direction,
        double angularRadius,
        int compositionPriority,
        ulong seed,
        StarData star,
        PlanetBodyData planet)
    {
        Id = id;
        Archetype = archetype;
        Direction = direction;
        AngularRadius = angularRadius;
        CompositionPriority = compositionPriority;
        Seed = seed;
        Star = star;
        Planet = planet;
    }
}

public sealed class SectorLightData
{
    public string PrimaryObjectId { get; }
    public SkyVec3 Direction { get; }
    public SkyColor LinearColor { get; }
    public double TemperatureKelvin { get; }
    public double Intensity { get; }
    public SectorAmbientMode AmbientMode { get; }
    public SkyColor AmbientSky { get; }
    public SkyColor AmbientEquator { get; }
    public SkyColor AmbientGround { get; }
    public double ShadowStrength { get; }
    public string ColorGrading { get; }
    public int NightFamilyPaletteVersion { get; }
    public string NightFamilyId { get; }
    /// <summary>
    /// Init-only, so it is set by an object initializer after the constructor runs; Generate copies
    /// whatever the recipe's lighting holds, null included.
    /// </summary>
    public SkyColor? ShadowFill { get; init; }

    public SectorLightData(
        string primaryObjectId,
        SkyVec3 direction,
        SkyColor linearColor,
        double temperatureKelvin,
        double intensity,
        SectorAmbientMode ambientMode,
        SkyColor ambientSky,
        SkyColor ambientEquator,
        SkyColor ambientGround,
        double shadowStrength,
        string colorGrading,
        int nightFamilyPaletteVersion,
        string nightFamilyId)
    {
        PrimaryObjectId = primaryObjectId;
        Direction = direction;
        LinearColor = linearColor;
        TemperatureKelvin = temperatureKelvin;
        Intensity = intensity;
        AmbientMode = ambientMode;
        AmbientSky = ambientSky;
        AmbientEquator = ambientEquator;
        AmbientGround = ambientGround;
        ShadowStrength = shadowStrength;
        ColorGrading = colorGrading;
        NightFamilyPaletteVersion = nightFamilyPaletteVersion;
        NightFamilyId = nightFamilyId;
    }
}

public sealed class SectorCelestialSet
{
    public CelestialObjectsInputHash InputHash { get; }
    public string GeneratorVersion { get; }
    public SectorLightData Light { get; }
    public IReadOnlyList<CelestialObjectData> Objects { get; }

    public SectorCelestialSet(
        CelestialObjectsInputHash inputHash,
        string generatorVersion,
        SectorLightData light,
        IEnumerable<CelestialObjectData> objects)
    {
        InputHash = inputHash;
        GeneratorVersion = generatorVersion;
        Light = light;
        // Generate passes the objects already sorted by Id; the copy keeps that order.
        Objects = new ReadOnlyCollection<CelestialObjectData>(new List<CelestialObjectData>(objects));
    }
}

public static partial class CelestialObjectsGenerator
{
    public static SectorCelestialSet Generate(SectorVisualRecipe recipe)
    {
        // SkyGenerationInput.Create validates and hashes the recipe before any object is built, so
        // an invalid recipe throws a validation exception first.
        if (recipe is null) throw new ArgumentNullException(nameof(recipe));
        var generationInput = SkyGenerationInput.Create(recipe);

        // The lookup is ordinal and case-sensitive; if two objects shared the primary Id, the
        // first in recipe order would be used.
        var primary = recipe.CelestialObjects.FirstOrDefault(o =>
            string.Equals(o.Id, recipe.Lighting.PrimaryCelestialObjectId, StringComparison.Ordinal));
        // The negated comparison rejects NaN as well as zero and negative temperatures.
        if (primary is null || !IsStar(primary.Archetype) || !(primary.Emission.TemperatureKelvin > 0))
        {
            throw new ArgumentException("The primary celestial object must be a star with a temperature.", nameof(recipe));
        }

        var objects = new List<CelestialObjectData>();
        // Ordinal sorting makes the output order independent of recipe list order and of culture;
        // for example "B" sorts before "a".
        foreach (var o in recipe.CelestialObjects.OrderBy(v => v.Id, StringComparer.Ordinal))
        {
            var direction = Unit(o.Direction);
            if (IsStar(o.Archetype))
            {
                objects.Add(Star(recipe.ScopeKey, o, direction));
            }
            else if (o.Archetype == CelestialArchetype.Planet)
            {
                // Planets are lit only from the primary's normalized direction, whatever other
                // stars exist.
                objects.Add(Planet(o, direction, Unit(primary.Direction)));
            }
            else
            {
                // Any archetype other than the three star kinds and Planet aborts the whole
                // generation.
                throw new ArgumentException(
                    $"Archetype {o.Archetype} of '{o.Id}' is not supported by sky-celestial-v3.",
                    nameof(recipe));
            }
        }

        var temperature = primary.Emission.TemperatureKelvin;
        var lighting = recipe.Lighting;
        // The authored flag is discarded here; the sector light only takes the colour.
        var primaryColor = StarColor(primary, out _);
        var trilight = lighting.AmbientTrilight;
        var light = new SectorLightData(
            primary.Id,
            Unit(primary.Direction),
            primaryColor,
            temperature,
            lighting.PrimaryIntensity,
            trilight is null ? SectorAmbientMode.Flat : SectorAmbientMode.Trilight,
            trilight?.Sky ?? lighting.AmbientColor,
            trilight?.Equator ?? lighting.AmbientColor,
            trilight?.Ground ?? lighting.AmbientColor,
            lighting.ShadowStrength,
            string.IsNullOrEmpty(lighting.ColorGrading) ? "WarmHorizon" : lighting.ColorGrading,
            recipe.Nebula?.PaletteCatalogVersion ?? 0,
            recipe.Nebula?.FamilyId ?? string.Empty)
        { ShadowFill = lighting.ShadowFill };

        // Only the celestial-objects hash is kept from the generation input; the version string
        // matches the one used in error messages.
        return new SectorCelestialSet(generationInput.CelestialObjectsInputHash, "sky-celestial-v3", light, objects);
    }

    /// <summary>
    /// Negative channels are clamped to zero and each channel is divided by the largest one, so the
    /// brightest channel is 1; for example (1.2, 0.9, 0.6) becomes (1, 0.75, 0.5). A non-positive
    /// or NaN temperature throws.
    /// </summary>
    public static SkyColor KeyLightColor(double temperatureKelvin)
    {
        if (!(temperatureKelvin > 0))
        {
            throw new ArgumentOutOfRangeException(nameof(temperatureKelvin));
        }

        Span<double> rgb = stackalloc double[3];
        SkySpectral.BlackbodyRgb(temperatureKelvin, rgb);
        double r = Math.Max(rgb[0], 0);
        double g = Math.Max(rgb[1], 0);
        double b = Math.Max(rgb[2], 0);
        double max = Math.Max(r, Math.Max(g, b));
        return new SkyColor(r / max, g / max, b / max);
    }

    private static bool IsStar(CelestialArchetype a) =>
        a == CelestialArchetype.MainSequenceStar || a == CelestialArchetype.GiantStar || a == CelestialArchetype.Supergiant;

    private static CelestialObjectData Star(string scopeKey, CelestialObject o, SkyVec3 direction)
    {
        double temperature = o.Emission.TemperatureKelvin;
        // Repeats the temperature rule for every star, not just the primary, so any star lacking a
        // positive temperature aborts generation.
        if (!(temperature > 0)) throw new ArgumentException($"Star '{o.Id}' needs a temperature.", nameof(o));
        // A star without an authored appearance falls back to StarAppearance.Default.
        var appearance = o.Appearance ?? StarAppearance.Default;
        var mode = o.Archetype != CelestialArchetype.MainSequenceStar && appearance.SurfaceStrength > 0
            ? StarSurfaceMode.Procedural
            : StarSurfaceMode.None;
        var star = new StarData(
            temperature,
            StarColor(o, out bool authored),
            authored,
            o.Emission.RelativeLuminosity,
            mode,
            appearance);
        return new CelestialObjectData(o.Id, o.Archetype, direction, o.AngularRadius, o.CompositionPriority, SeedFor(scopeKey, o.Id), star, null!);
    }

    private static CelestialObjectData Planet(CelestialObject o, SkyVec3 direction, SkyVec3 light)
    {
        // The resolved data flows in order: surface profile, sorted rings, pole, atmosphere
        // colour, shading solve, then the PlanetBodyData record.
        var data = o.Planet!;
        // A null or unregistered surface profile throws ArgumentException here.
        var profile = CelestialSurfaceCatalog.Planet(data.SurfaceProfile);
        // Sorting by material, then inner and then outer radius makes the ring that decides the
        // pole independent of authored order; rings tying on all three keys keep their relative
        // order because OrderBy is stable.
        var rings = data.Rings
            .OrderBy(r => r.MaterialProfile, StringComparer.Ordinal)
            .ThenBy(r => r.InnerRadius)
            .ThenBy(r => r.OuterRadius)
            .ToList();
        // With rings, the pole is the first sorted ring's normal, flipped into the upper half;
        // without rings, it is a seeded tilt from SurfaceSeed.
        var pole = rings.Count > 0 ? Upward(Unit(rings[0].Normal)) : SeededPole(direction, data.SurfaceSeed);
        // Every ring normal is flipped upward the same way, so the ring normals and the pole lie
        // on the same side of the horizontal plane.
        var body = rings.Select(ring => new RingData(
            ring.InnerRadius,
            ring.OuterRadius,
            Upward(Unit(ring.Normal)),
            ring.Opacity,
            ring.MaterialProfile)).ToList();
        // Uses palette entry 3 when depth is positive and black otherwise; every registered planet
        // profile has four palette entries, so index 3 exists.
        var atmosphere = data.AtmosphereDepth > 0 ? profile.Palette[3] : new SkyColor(0, 0, 0);
        // Each ring material is looked up in the catalog and throws if unknown. The solver
        // receives the light already expressed in the disk frame.
        var shading = PlanetShadingSolver.Solve(
            profile,
            data.SurfaceSeed,
            rings.Select(r => new PlanetRingInput(CelestialSurfaceCatalog.Ring(r.MaterialProfile), r.Opacity)).ToList(),
            DiskFrameLight(direction, pole, light));
        var planet = new PlanetBodyData(
            profile.Id,
            profile.MaterialClass,
            profile.Palette,
            data.AtmosphereDepth,
            atmosphere,
            pole,
            body,
            shading);
        return new CelestialObjectData(o.Id, o.Archetype, direction, o.AngularRadius, o.CompositionPriority, data.SurfaceSeed, null!, planet);
    }

    private static SkyVec3 Unit(SkyDirection d)
    {
        return new SkyVec3(d.X, d.Y, d.Z).Normalized();
    }

    // Expresses light in the planet's disk frame: Y = pole axis projected
    // onto the disk, Z = toward the viewer, X completes the basis.
    public static SkyVec3 DiskFrameLight(SkyVec3 planetDirection, SkyVec3 pole, SkyVec3 light)
    {
        // Removing the pole's component along the view direction leaves its projection onto the
        // disk plane, which becomes the frame's Y axis.
        SkyVec3 n = planetDirection.Normalized();
        var tangent = pole - n * pole.Dot(n);
        // When the pole nearly lines up with the view direction, world Y stands in, or world Z
        // when the view is within about 2.6° of ±Y; for example n = (0,1,0) with pole (0,1,0)
        // gives tangent (0,0,1).
        if (tangent.Norm() <= 1e-6)
        {
            var helper = Math.Abs(n.Y) > 0.999 ? new SkyVec3(0, 0, 1) : new SkyVec3(0, 1, 0);
            tangent = helper - n * helper.Dot(n);
        }

        tangent = tangent.Normalized();
        // X axis = tangent × n; for n = (0,0,1) and tangent (0,1,0) this is (1,0,0).
        var co = tangent.Cross(n).Normalized();
        // With that frame, light (1,0,0) maps to (1,0,0), and light (0,0,-1) maps to (0,0,1),
        // since Z is the negated component along n.
        return new SkyVec3(light.Dot(co), light.Dot(tangent), -light.Dot(n));
    }

    /// <summary>
    /// Only a negative Y flips the vector, so a horizontal vector is kept; for example
    /// (0.2,-0.9,0.1) becomes (-0.2,0.9,-0.1).
    /// </summary>
    private static SkyVec3 Upward(SkyVec3 v) => v.Y < 0 ? v * -1 : v;

    // Without rings, the pole is tilted from +Y by a bounded, seed-stable amount.
    private static SkyVec3 SeededPole(SkyVec3 direction, ulong seed)
    {
        var fixedPole = new SkyVec3(0, 1, 0);
        // Points away from the planet direction within the XZ plane; a straight-up or
        // straight-down direction has no horizontal part, so +Z stands in.
        var horizontal = new SkyVec3(-direction.X, 0, -direction.Z);
        horizontal = horizontal.Norm() > 1e-6 ? horizontal.Normalized() : new SkyVec3(0, 0, 1);
        // The first draw from the XOR-mixed seed is uniform in [-25°, 25°), converted to radians.
        var tilt = new CelestialRandom(seed ^ 0x504F_4C45_4158_4953UL)
            .Range(-25, 25) * Math.PI / 180;
        // horizontal × Y is a horizontal unit vector perpendicular to horizontal, so the pole tips
        // away from +Y along it. For direction (0,0,1), horizontal is (0,0,-1), the cross product
        // is (1,0,0), and a 10° tilt yields about (0.174, 0.985, 0).
        return (fixedPole * Math.Cos(tilt) + horizontal.Cross(fixedPole) * Math.Sin(tilt)).Normalized();
    }

    // Stable per-body randomness: SHA-256 of scope + body id, first eight
    // bytes little-endian.
    public static ulong SeedFor(string scopeKey, string id)
    {
        using var sha = SHA256.Create();
        // The fixed prefix and "|" separators are hashed together with scope and id as UTF-8
        // bytes.
        var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes("u2.sky.celestial-seed|" + scopeKey + "|" + id));
        ulong seed = 0;
        // Building from bytes[7] down leaves bytes[0] in the low byte; hash bytes 01 02 … 08 give
        // 0x0807060504030201.
        for (int i = 7; i >= 0; i--) seed = (seed << 8) | bytes[i];
        return seed;
    }
}

/// <summary>
/// Catalog-only surface description: the internal constructor means instances come from
/// CelestialSurfaceCatalog, and the palette array is exposed through a read-only wrapper.
/// </summary>
public sealed class PlanetSurfaceProfile
{
    public string Id { get; }
    public PlanetMaterialClass MaterialClass { get; }
    public IReadOnlyList<SkyColor> Palette { get; }
    public double BandFrequency { get; }
    public double BandWarp { get; }
    public double BandContrast { get; }
    public int StormCount { get; }
    public int CraterCount { get; }
    public int V4PaletteVariant { get; }
    public PlanetArtDirection ArtDirection { get; }
    public PlanetSpotStyle GreatSpot { get; }
    public PlanetRockyLook RockyLook { get; }

    internal PlanetSurfaceProfile(
        string id,
        PlanetMaterialClass materialClass,
        SkyColor[] palette,
        double bandFrequency,
        double bandWarp,
        double bandContrast,
        int stormCount,
        int craterCount,
        int v4PaletteVariant,
        PlanetArtDirection artDirection = PlanetArtDirection.None,
        PlanetSpotStyle greatSpot = PlanetSpotStyle.None,
        PlanetRockyLook rockyLook = PlanetRockyLook.V4)
    {
        Id = id;
        MaterialClass = materialClass;
        Palette = Array.AsReadOnly(palette);
        BandFrequency = bandFrequency;
        BandWarp = bandWarp;
        BandContrast = bandContrast;
        StormCount = stormCount;
        CraterCount = craterCount;
        V4PaletteVariant = v4PaletteVariant;
        ArtDirection = artDirection;
        GreatSpot = greatSpot;
        RockyLook = rockyLook;
    }
}

/// <summary>
/// Ring material resolved by name from the catalog; the generator passes it, with the ring's
/// opacity, to the planet shading solver.
/// </summary>
public sealed class RingMaterialProfile
{
    public string Id { get; }
    public SkyColor Color { get; }
    public double DensityProfile { get; }
    public double MaterialProfile { get; }
    public PlanetRingStyle Style { get; }

    internal RingMaterialProfile(string id, SkyColor color, double densityProfile, double materialProfile, PlanetRingStyle style)
    {
        Id = id;
        Color = color;
        DensityProfile = densityProfile;
        MaterialProfile = materialProfile;
        Style = style;
    }
}

/// <summary>
/// Fixed name-to-profile tables with ordinal, case-sensitive keys; an unknown name throws rather
/// than falling back to a default.
/// </summary>
public static class CelestialSurfaceCatalog
{
    /// <summary>
    /// Resolves an authored planet profile. Profiles not registered here
    /// are rejected explicitly instead of falling back to a default.
    /// </summary>
    public static PlanetSurfaceProfile Planet(string id)
    {
        // The null check comes first because Dictionary.TryGetValue throws on a null key.
        if (id is null || !Planets.TryGetValue(id, out var profile))
        {
            throw new ArgumentException($"Planet surface profile '{id}' is not known to sky-celestial-v3.", nameof(id));
        }

        return profile;
    }

    public static RingMaterialProfile Ring(string id)
    {
        // Same null-first check as Planet, for the same reason.
        if (id is null || !Rings.TryGetValue(id, out var profile))
        {
            throw new ArgumentException($"Ring material profile '{id}' is not known to sky-celestial-v3.", nameof(id));
        }

        return profile;
    }

    /// <summary>
    /// Each key equals its profile's Id, and each palette yields four colours, either from twelve
    /// Hex bytes or from a four-entry Scaled array.
    /// </summary>
    private static readonly Dictionary<string, PlanetSurfaceProfile> Planets =
        new(StringComparer.Ordinal)
        {
            ["gas-giant:amber"] = new("gas-giant:amber", PlanetMaterialClass.GasGiant,
                Hex(0xA3, 0x71, 0x38, 0xC7, 0x97, 0x4B, 0xE2, 0xBD, 0x68, 0xF5, 0xDF, 0x9B),
                9, 0.32, 0.55, 2, 0, 8,
                PlanetArtDirection.CrossroadsAmberRing, PlanetSpotStyle.Rust),
            ["gas-giant:jade"] = new("gas-giant:jade", PlanetMaterialClass.GasGiant,
                Hex(0x29, 0x3C, 0x35, 0x4C, 0x62, 0x50, 0x6F, 0x86, 0x64, 0xA4, 0xB1, 0x8A),
                7, 0.28, 0.45, 1, 0, 9,
                PlanetArtDirection.None, PlanetSpotStyle.Cream),
            ["ice:azure"] = new("ice:azure", PlanetMaterialClass.CloudIce,
                Scaled(
                    new[]
                    {
                        new SkyColor(0.11, 0.18, 0.22), new SkyColor(0.27, 0.43, 0.49),
                        new SkyColor(0.55, 0.72, 0.75), new SkyColor(0.84, 0.92, 0.88)
                    },
                    0.9, 0.94, 1.0),
                4, 0, 0.5, 0, 0, 1),
            ["rocky:crimson-ash"] = new("rocky:crimson-ash", PlanetMaterialClass.RockyCratered,
                Scaled(
                    new[]
                    {
                        new SkyColor(0.09, 0.055, 0.035), new SkyColor(0.22, 0.13, 0.07),
                        new SkyColor(0.43, 0.27, 0.13), new SkyColor(0.68, 0.46, 0.23)
                    },
                    1.0, 0.84, 0.92),
                5, 0, 0.6, 0, 40, 5,
                PlanetArtDirection.None, PlanetSpotStyle.None, PlanetRockyLook.Lunar)
        };

    /// <summary>
    /// "dust-ice" takes the single colour produced by a three-byte Hex call.
    /// </summary>
    private static readonly Dictionary<string, RingMaterialProfile> Rings =
        new(StringComparer.Ordinal)
        {
            ["dust-ice"] = new("dust-ice", Hex(0xD8, 0xC5, 0xA0)[0], 1.0 / 3.0, 0, PlanetRingStyle.Ice),
            ["ice"] = new("ice", new SkyColor(0.76, 0.81, 0.79), 1, 1.0 / 3.0, PlanetRingStyle.Ice)
        };

    /// <summary>
    /// Multiplies each channel into a new array, leaving the input untouched; for example (0.11,
    /// 0.18, 0.22) scaled by (0.9, 0.94, 1.0) gives (0.099, 0.1692, 0.22).
    /// </summary>
    private static SkyColor[] Scaled(
        SkyColor[] colors, double r, double g, double b)
    {
        var scaled = new SkyColor[colors.Length];
        for (var i = 0; i < colors.Length; i++)
        {
            scaled[i] = new SkyColor(colors[i].R * r, colors[i].G * g, colors[i].B * b);
        }

        return scaled;
    }

    /// <summary>
    /// Reads bytes in groups of three as sRGB and decodes each to linear; integer division drops
    /// any trailing bytes past a multiple of three, and (0xFF, 0xFF, 0xFF) gives (1, 1, 1).
    /// </summary>
    private static SkyColor[] Hex(params int[] bytes)
    {
        var colors = new SkyColor[bytes.Length / 3];
        for (int i = 0; i < colors.Length; i++)
        {
            colors[i] = new SkyColor(
                CelestialColor.SrgbToLinear(bytes[3 * i] / 255.0),
                CelestialColor.SrgbToLinear(bytes[3 * i + 1] / 255.0),
                CelestialColor.SrgbToLinear(bytes[3 * i + 2] / 255.0));
        }

        return colors;
    }
}

/// <summary>
/// sRGB to linear decode (IEC 61966-2-1) for palettes authored as sRGB bytes.
/// </summary>
internal static class CelestialColor
{
    /// <summary>
    /// Linear segment up to 0.04045 and a power curve above it; 0.04 maps to about 0.0031 and 0.5
    /// to about 0.214.
    /// </summary>
    internal static double SrgbToLinear(double c) =>
        c <= 0.04045 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);
}

// SplitMix64: tiny deterministic generator for seeded pole tilts.
internal sealed class CelestialRandom
{
    /// <summary>
    /// Advances on every draw, so the values depend on the order of calls.
    /// </summary>
    private ulong _state;

    internal CelestialRandom(ulong seed)
    {
        _state = seed;
    }

    internal ulong NextULong()
    {
        // The state steps by a fixed increment, and ulong arithmetic wraps in the default
        // unchecked context; the shifts and multiplies then mix that value into the output.
        ulong z = _state += 0x9E3779B97F4A7C15UL;
        z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
        z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
        return z ^ (z >> 31);
    }

    /// <summary>
    /// The top 53 bits are scaled by 2^-53, giving a value in [0, 1) that a double holds exactly.
    /// </summary>
    internal double Next01() => (NextULong() >> 11) * (1.0 / (1UL << 53));

    /// <summary>
    /// A linear map to [min, max); for Range(-25, 25), a Next01 of 0.5 gives 0.
    /// </summary>
    internal double Range(double min, double max) => min + (max - min) * Next01();
}
