/*
 * Loads sky recipe JSON into a SectorVisualRecipe. Load reads the sector file and then the region
 * file it names beside it. Both are parsed strictly into the DTO classes below, and Build then
 * combines region-wide values with sector values through the DTOs' To methods. The recipe is
 * validated in full or for structure only, and the result carries both paths and both content
 * hashes. Read, parse and build failures are all rethrown as SkyRecipeException prefixed with the
 * file path. The package checks take the same route through a WorldContentRoot, and
 * ValidateRegionDefinition checks a region file on its own.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using ALRALOR.Server.Config;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.Sky.V5.Contracts;
using ALRALOR.Shared.Sky.V5.Identity;

namespace ALRALOR.Tools.SkyBake;

/// <summary>What the package check learns from a sector recipe without building it.</summary>
public sealed record SkySectorDefinition(int SectorId, string SectorKey, string RegionPath);

/// <summary>
/// The sky recipe files: a sector recipe (<c>u2.sky.sector-recipe.v1</c>) names its region recipe
/// (<c>u2.sky.region-recipe.v1</c>), a file beside it. The region holds what every sector of it shares
/// (versions, region seed, background, composition, constellations, provenance); the sector holds its
/// seed, nebula, celestial objects, lighting and galaxies. Reading is strict: an unknown or missing
/// field, a wrong format or an invalid recipe is a <see cref="SkyRecipeException"/>.
/// Directions are written as azimuth/elevation in degrees (azimuth from +Z toward +X).
/// </summary>
public static class SkyRecipeJson
{
    /// <summary>
    /// The format strings are compared exactly, so any other spelling or version is rejected.
    /// </summary>
    public const string SectorFormat = "u2.sky.sector-recipe.v1";
    public const string RegionFormat = "u2.sky.region-recipe.v1";

    /// <summary>
    /// Property names are camelCase and unknown properties are errors. JSON comments are skipped,
    /// and enums must be written as names because numbers are refused.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        ReadCommentHandling = JsonCommentHandling.Skip,
        Converters = { new JsonStringEnumConverter(allowIntegerValues: false) },
    };

    /// <summary>Plain SHA-256 of bytes, lowercase hex.</summary>
    public static string Sha256(byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        // The hex string is lowercase.
        return Convert.ToHexStringLower(SHA256.HashData(bytes));
    }

    public static SkySectorRecipeFile Load(string path)
    {
        string full = Path.GetFullPath(path);
        string dir = Path.GetDirectoryName(full)!;
        // The region file is looked up in the sector file's directory, read from disk and fully
        // validated.
        return Load(full, name => Path.Combine(dir, name), File.ReadAllBytes, structureOnly: false);
    }

    /// <param name="resolve">Maps the region file name to its path.</param>
    /// <param name="structureOnly">Validate identities and references only (the package check).</param>
    internal static SkySectorRecipeFile Load(string path, Func<string, string> resolve, Func<string, byte[]> read, bool structureOnly)
    {
        if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("Sky recipe path required.", nameof(path));
        byte[] sectorBytes = ReadFile(path, read);
        SectorDto sector = Parse<SectorDto>(path, sectorBytes);
        if (sector.Format != SectorFormat) throw new SkyRecipeException(path + ": format must be '" + SectorFormat + "'.");
        string regionName = sector.Region;
        // The region must be a bare file name. "", "." and ".." are rejected, as is anything
        // Path.GetFileName would shorten, such as "../r.json", which becomes "r.json". Backslashes
        // are checked separately because GetFileName treats them as separators only on some
        // platforms.
        if (regionName is "" or "." or ".." || regionName != Path.GetFileName(regionName) || regionName.Contains('\\'))
            throw new SkyRecipeException(path + ": 'region' must name a region recipe file beside the sector recipe.");
        string regionPath = resolve(regionName);
        byte[] regionBytes = ReadFile(regionPath, read);
        RegionDto region = Parse<RegionDto>(regionPath, regionBytes);
        if (region.Format != RegionFormat) throw new SkyRecipeException(regionPath + ": format must be '" + RegionFormat + "'.");

        SectorVisualRecipe recipe;
        // Errors from argument checks and null dereferences while building, for example in
        // constructors fed by optional DTO parts, become SkyRecipeException with the sector path.
        try
        {
            recipe = Build(region, sector);
        }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException or NullReferenceException)
        {
            throw new SkyRecipeException(path + ": " + e.Message, e);
        }
        // The package check runs only the structural validation. The normal load runs the full
        // one.
        SkyValidationResult validation = structureOnly
            ? SectorVisualRecipeValidator.ValidateStructure(recipe)
            : SectorVisualRecipeValidator.Validate(recipe);
        if (!validation.IsValid)
            throw new SkyRecipeException(path + ": the sky recipe is invalid: " + string.Join("; ", validation.Errors.Select(e => e.ToString())));
        // The hashes are taken from the raw bytes as read, before decoding, so any byte change in
        // either file changes them. RouteAzimuthDegrees is optional and stays null when absent.
        return new SkySectorRecipeFile(sector.SectorId, sector.SectorKey, region.RegionId, recipe, path, regionPath,
            SkyTextContentHash.Sha256(sectorBytes), SkyTextContentHash.Sha256(regionBytes))
        {
            RouteAzimuthDegrees = sector.RouteAzimuthDegrees,
        };
    }

    /// <summary>
    /// Resolves a recipe reference of a package file: a file in the parent directory of the file's
    /// own directory (the sky v7 file's recipe, and that recipe's region beside it).
    /// </summary>
    public static string ResolvePackageReference(WorldContentRoot root, string path, string name)
    {
        ArgumentNullException.ThrowIfNull(root);
        // For example, a file at "sky/v7/a.json" has the directory "sky/v7" and the parent "sky",
        // so the name resolves to "sky/name". A file one level deep has an empty parent, and the
        // name resolves at the root.
        string relative = root.ResolveRelative(path);
        string parent = Path.GetDirectoryName(Path.GetDirectoryName(relative) ?? string.Empty) ?? string.Empty;
        // Backslashes become forward slashes so the joined path uses one separator style.
        return root.Resolve(string.IsNullOrEmpty(parent) ? name : parent.Replace('\\', '/') + "/" + name);
    }

    /// <summary>Checks a region recipe of a package on its own; returns its region id.</summary>
    public static string ValidateRegionDefinition(string path, WorldContentRoot root)
    {
        ArgumentNullException.ThrowIfNull(root);
        // Only the region file is parsed, and no sector recipe is built.
        RegionDto region = Parse<RegionDto>(path, root.ReadBytes(path));
        if (region.Format != RegionFormat) throw new SkyRecipeException(path + ": format must be '" + RegionFormat + "'.");
        // The values are built with the same helpers Build uses, so this check sees the region
        // exactly as a sector load would.
        SkyValidationResult validation = SectorVisualRecipeValidator.ValidateRegionStructure(
            region.SchemaVersion, region.ComponentVersion, region.PaletteVersion, region.SemanticsVersion,
            region.AnimationVersion, region.BackgroundProfile, SmoothBackground(region), Composition(region),
            region.Nebula.PaletteCatalogVersion, region.Nebula.GeneratorVersion, Provenance(region),
            region.Constellations?.ToLayout(), region.BraraRo?.ToParameters());
        if (!validation.IsValid)
            throw new SkyRecipeException(path + ": the region recipe is invalid: " + string.Join("; ", validation.Errors.Select(e => e.ToString())));
        // The region id is checked only after structural validation, so the validator's errors are
        // reported first.
        if (string.IsNullOrWhiteSpace(region.RegionId)) throw new SkyRecipeException(path + ": 'regionId' is required.");
        return region.RegionId;
    }

    /// <summary>Checks a sector recipe of a package (structure, with its region); returns its identity.</summary>
    public static SkySectorDefinition ValidateSectorDefinition(string path, WorldContentRoot root)
    {
        ArgumentNullException.ThrowIfNull(root);
        // The region named in the sector is combined with the sector's directory and resolved
        // again through the root, and both files are read through root.ReadBytes.
        string dir = Path.GetDirectoryName(root.Resolve(path))!;
        SkySectorRecipeFile file = Load(root.Resolve(path), name => root.Resolve(Path.Combine(dir, name)), root.ReadBytes, structureOnly: true);
        return new SkySectorDefinition(file.SectorId, file.SectorKey, file.RegionPath);
    }

    /// <summary>
    /// Only IO and access errors are wrapped. Any other exception from read propagates unchanged.
    /// </summary>
    private static byte[] ReadFile(string path, Func<string, byte[]> read)
    {
        try
        {
            return read(path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            throw new SkyRecipeException(path + ": " + e.Message, e);
        }
    }

    private static T Parse<T>(string path, byte[] bytes) where T : class
    {
        try
        {
            // A JSON literal null deserializes to null and is reported as an empty recipe. Missing
            // required properties and unknown properties surface as JsonException and are wrapped
            // with the path.
            return JsonSerializer.Deserialize<T>(ConfigUtf8.Decode(bytes, path), Options)
                ?? throw new SkyRecipeException(path + ": empty sky recipe.");
        }
        catch (JsonException e)
        {
            throw new SkyRecipeException(path + ": " + e.Message, e);
        }
    }

    private static SectorVisualRecipe Build(RegionDto region, SectorDto sector)
    {
        // The scope string is shared by the bright star catalog and its constellation graph.
        string scope = "sector:" + sector.SectorKey;
        string animation = region.AnimationVersion;
        // The palette catalogue and generator versions come from the region, while the DNA, family
        // and shape seed come from the sector.
        var nebula = new NebulaComponent(sector.Nebula.Dna, region.Nebula.PaletteCatalogVersion, sector.Nebula.Family,
            region.Nebula.GeneratorVersion, sector.Nebula.ShapeSeed)
        {
            Shape = sector.Nebula.Shape?.ToShape()!,
            Illuminator = sector.Nebula.Illuminator is { } i
                ? new NebulaIlluminatorSource(i.Direction.ToDirection(), i.TemperatureKelvin)
                : null!,
        };
        // Every celestial object gets the region's animation version.
        var objects = sector.CelestialObjects.Select(o => o.ToObject(animation)).ToList();
        var lighting = new SceneLightingMetadata(sector.Lighting.PrimaryCelestialObjectId, sector.Lighting.PrimaryIntensity,
            sector.Lighting.AmbientColor.ToColor(), sector.Lighting.ShadowStrength)
        {
            AmbientTrilight = sector.Lighting.AmbientTrilight is { } t
                ? new AmbientTrilight(t.Sky.ToColor(), t.Equator.ToColor(), t.Ground.ToColor())
                : null,
            ColorGrading = sector.Lighting.ColorGrading ?? string.Empty,
            ShadowFill = sector.Lighting.ShadowFill?.ToColor(),
        };
        // The catalogue is built with no stars and no edges. Only the source version comes from
        // the file, with the sector's revision and scope.
        var brightStars = new BrightStarCatalog(1, region.BrightStars.SourceVersion, sector.RecipeRevision, scope,
            Array.Empty<BrightStar>(),
            new ConstellationGraph(region.BrightStars.SourceVersion, sector.RecipeRevision, scope, Array.Empty<ConstellationEdge>()));
        var galaxies = (sector.Galaxies ?? Array.Empty<GalaxyDto>()).Select(g => g.ToGalaxy()).ToList();
        // A null knots list stays null, and a null entry inside it becomes a null knot rather than
        // being dropped, so the list keeps its length and positions for the validator.
        var doppler = sector.Doppler is { } d
            ? new DopplerRecipe(d.Id, d.Version, d.Rollback, d.Knots?.Select(k => k is null ? null! : new DopplerKnot(k.Log2D, k.Red, k.Green, k.Blue, k.Gain)))
            : null;
        return new SectorVisualRecipe(
            region.SchemaVersion, region.ComponentVersion, region.PaletteVersion, region.SemanticsVersion,
            animation, scope, region.RegionSeed, sector.SectorSeed, sector.RecipeRevision, region.BackgroundProfile,
            SmoothBackground(region),
            new FaintStarField(region.FaintStars.Seed ^ sector.SectorSeed, region.FaintStars.PopulationCount,
                region.FaintStars.MinimumMagnitude, region.FaintStars.MaximumMagnitude),
            brightStars,
            objects,
            (sector.BackgroundLandmarks ?? Array.Empty<LandmarkDto>()).Select(l =>
                new BackgroundLandmark(l.Id, l.Kind, l.Direction.ToDirection(), l.CompositionPriority, l.ProvenanceSourceId)),
            (sector.BackgroundModifiers ?? Array.Empty<ModifierDto>()).Select(m =>
                new BackgroundModifier(m.Id, m.Kind, m.Direction.ToDirection(), m.AngularRadius, m.Strength)),
            lighting,
            Composition(region),
            Provenance(region),
            nebula,
            region.Constellations?.ToLayout(),
            region.BraraRo?.ToParameters(),
            galaxies,
            doppler);
    }

    /// <summary>
    /// Shared by Build and ValidateRegionDefinition, so both build the background from the same
    /// fields.
    /// </summary>
    private static SmoothBackground SmoothBackground(RegionDto region) =>
        new(region.SmoothBackground.ProfileId, region.SmoothBackground.Seed,
            region.SmoothBackground.Layers.Select(l =>
                new SmoothBackgroundLayer(l.Id, l.Kind, l.Direction.ToDirection(), l.AngularRadius, l.Intensity, l.Color.ToColor())));

    private static SkyCompositionMetadata Composition(RegionDto region) =>
        new(region.Composition.Version, region.Composition.Exposure, region.Composition.BackgroundWeight, region.Composition.AccentLimit);

    /// <summary>
    /// Sources and licences are mapped one to one, in file order.
    /// </summary>
    private static SkyProvenance Provenance(RegionDto region) =>
        new(region.Provenance.Sources.Select(s => new SkySourceProvenance(s.SourceId, s.SourceVersion, s.ContentIdentity, s.OriginLocator, s.LicenseId)),
            region.Provenance.Licenses.Select(l => new SkyLicenseRecord(l.LicenseId, l.NoticePath, l.Usage)));

    // ---- the file shapes ----

    internal sealed class RegionDto
    {
        /// <summary>
        /// Properties marked required must be present in the JSON or deserialization throws.
        /// Nullable ones without required may be left out.
        /// </summary>
        public required string Format { get; init; }
        public required string RegionId { get; init; }
        public string? Notes { get; init; }
        /// <summary>
        /// RegionSeed is passed straight through as the recipe's region seed. The faint star seed
        /// comes from FaintStars.Seed instead.
        /// </summary>
        public required ulong RegionSeed { get; init; }
        public required int SchemaVersion { get; init; }
        public required int ComponentVersion { get; init; }
        public required int PaletteVersion { get; init; }
        public required int SemanticsVersion { get; init; }
        public required string AnimationVersion { get; init; }
        public required string BackgroundProfile { get; init; }
        public required SmoothBackgroundDto SmoothBackground { get; init; }
        public required FaintStarsDto FaintStars { get; init; }
        public required BrightStarsDto BrightStars { get; init; }
        public required CompositionDto Composition { get; init; }
        public required RegionNebulaDto Nebula { get; init; }
        public required ProvenanceDto Provenance { get; init; }
        /// <summary>
        /// Constellations and BraraRo are optional. When absent, a null layout and null parameters
        /// are passed on.
        /// </summary>
        public ConstellationsDto? Constellations { get; init; }
        public BraraRoDto? BraraRo { get; init; }
    }

    internal sealed class SectorDto
    {
        public required string Format { get; init; }
        public required string Region { get; init; }
        public string? Notes { get; init; }
        public required int SectorId { get; init; }
        public required string SectorKey { get; init; }
        public required ulong SectorSeed { get; init; }
        public required string RecipeRevision { get; init; }
        /// <summary>
        /// The route azimuth is copied to the loaded file, not into the recipe.
        /// </summary>
        public double? RouteAzimuthDegrees { get; init; }
        public required SectorNebulaDto Nebula { get; init; }
        public required CelestialDto[] CelestialObjects { get; init; }
        public required LightingDto Lighting { get; init; }
        public GalaxyDto[]? Galaxies { get; init; }
        public DopplerDto? Doppler { get; init; }
        public LandmarkDto[]? BackgroundLandmarks { get; init; }
        public ModifierDto[]? BackgroundModifiers { get; init; }
    }

    internal sealed class DirectionDto
    {
        public required double Azimuth { get; init; }
        public required double Elevation { get; init; }

        public SkyDirection ToDirection()
        {
            // Azimuth is measured from +Z toward +X and elevation from the horizontal plane.
            // Azimuth 0 and elevation 0 give +Z, azimuth 90 gives +X, and elevation 90 gives +Y.
            // The result is always unit length.
            double az = Azimuth * Math.PI / 180.0, el = Elevation * Math.PI / 180.0;
            return new SkyDirection(Math.Sin(az) * Math.Cos(el), Math.Sin(el), Math.Cos(az) * Math.Cos(el));
        }
    }

    internal sealed class ColorDto
    {
        public required double R { get; init; }
        public required double G { get; init; }
        public required double B { get; init; }
        /// <summary>
        /// The channels are copied as written, with no range check here.
        /// </summary>
        public SkyColor ToColor() => new(R, G, B);
    }

    internal sealed class SmoothBackgroundDto
    {
        public required string ProfileId { get; init; }
        public required ulong Seed { get; init; }
        public required LayerDto[] Layers { get; init; }
    }

    internal sealed class LayerDto
    {
        public required string Id { get; init; }
        /// <summary>
        /// Enum kinds must be spelled as names, since the options refuse integer values.
        /// </summary>
        public required SmoothBackgroundLayerKind Kind { get; init; }
        public required DirectionDto Direction { get; init; }
        public required double AngularRadius { get; init; }
        public required double Intensity { get; init; }
        public required ColorDto Color { get; init; }
    }

    internal sealed class FaintStarsDto
    {
        public required ulong Seed { get; init; }
        public required int PopulationCount { get; init; }
        public required double MinimumMagnitude { get; init; }
        public required double MaximumMagnitude { get; init; }
    }

    /// <summary>
    /// Only the source version is read, because Build creates the stars and edges empty.
    /// </summary>
    internal sealed class BrightStarsDto
    {
        public required string SourceVersion { get; init; }
    }

    internal sealed class CompositionDto
    {
        public required string Version { get; init; }
        public required double Exposure { get; init; }
        public required double BackgroundWeight { get; init; }
        public required double AccentLimit { get; init; }
    }

    internal sealed class RegionNebulaDto
    {
        public required int PaletteCatalogVersion { get; init; }
        public required string GeneratorVersion { get; init; }
    }

    internal sealed class ProvenanceDto
    {
        public required SourceDto[] Sources { get; init; }
        public required LicenseDto[] Licenses { get; init; }
    }

    internal sealed class SourceDto
    {
        public required string SourceId { get; init; }
        public required string SourceVersion { get; init; }
        public required string ContentIdentity { get; init; }
        public required string OriginLocator { get; init; }
        public required string LicenseId { get; init; }
    }

    internal sealed class LicenseDto
    {
        public required string LicenseId { get; init; }
        public required string NoticePath { get; init; }
        public required string Usage { get; init; }
    }

    internal sealed class ConstellationsDto
    {
        public required int GroupCount { get; init; }
        public required int MinStars { get; init; }
        public required int MaxStars { get; init; }
        public required double MagnitudeLimit { get; init; }
        public required double MinSpacingDegrees { get; init; }
        public required double MaxSpacingDegrees { get; init; }
        public required double MinGroupSeparationDegrees { get; init; }
        /// <summary>
        /// Figures is deserialized directly as the shared ConstellationFigures type.
        /// </summary>
        public required ConstellationFigures Figures { get; init; }

        public ConstellationLayout ToLayout() => new(GroupCount, MinStars, MaxStars, MagnitudeLimit,
            MinSpacingDegrees, MaxSpacingDegrees, MinGroupSeparationDegrees, Figures);
    }

    internal sealed class BraraRoDto
    {
        public required double ColdDustShare { get; init; }
        public required double FloorGlow { get; init; }
        public required double FloorGlowWarmAddition { get; init; }
        public required double GlowThreshold { get; init; }
        public required double GlowWeight { get; init; }
        public required bool GlowInWebGl { get; init; }
        public required int WebGlComponentDivisor { get; init; }

        /// <summary>
        /// The arguments are positional and follow the property order above.
        /// </summary>
        public BraraRoParameters ToParameters() => new(ColdDustShare, FloorGlow, FloorGlowWarmAddition, GlowThreshold,
            GlowWeight, GlowInWebGl, WebGlComponentDivisor);
    }

    internal sealed class SectorNebulaDto
    {
        public required NebulaDna Dna { get; init; }
        public required string Family { get; init; }
        /// <summary>
        /// ShapeSeed, Shape and Illuminator are optional, and null values are passed to the nebula
        /// as they are.
        /// </summary>
        public ulong? ShapeSeed { get; init; }
        public ShapeDto? Shape { get; init; }
        public IlluminatorDto? Illuminator { get; init; }
    }

    internal sealed class ShapeDto
    {
        public double? AzimuthDegrees { get; init; }
        public double? ElevationDegrees { get; init; }
        public double? Distance { get; init; }
        public double? EdgeAngleDegrees { get; init; }
        public double? BendAmplitude { get; init; }
        public double? BendHalfWaves { get; init; }

        /// <summary>
        /// Each field is copied as a nullable, so absent values stay null for the shape's consumer.
        /// </summary>
        public NebulaShape ToShape() => new()
        {
            AzimuthDegrees = AzimuthDegrees,
            ElevationDegrees = ElevationDegrees,
            Distance = Distance,
            EdgeAngleDegrees = EdgeAngleDegrees,
            BendAmplitude = BendAmplitude,
            BendHalfWaves = BendHalfWaves,
        };
    }

    internal sealed class IlluminatorDto
    {
        public required DirectionDto Direction { get; init; }
        public required double TemperatureKelvin { get; init; }
    }

    internal sealed class CelestialDto
    {
        public required string Id { get; init; }
        public required CelestialArchetype Archetype { get; init; }
        public required DirectionDto Direction { get; init; }
        public required double AngularRadius { get; init; }
        public required int CompositionPriority { get; init; }
        public EmissionDto? Emission { get; init; }
        public AnimationDto? Animation { get; init; }
        public PlanetDto? Planet { get; init; }
        public MoonDto? Moon { get; init; }
        public StarAppearanceDto? Appearance { get; init; }

        public CelestialObject ToObject(string animationVersion)
        {
            // An emission profile built here always uses the fixed profile id "radiance-v1".
            // Without emission, the object gets CelestialEmissionProfile.None.
            CelestialEmissionProfile emission = Emission is { } e
                ? new CelestialEmissionProfile("radiance-v1", e.TemperatureKelvin, e.LinearColor.ToColor(), e.RelativeLuminosity)
                : CelestialEmissionProfile.None;
            // Without an animation block, the object is static under the region's animation
            // version.
            CelestialAnimation animation = Animation is { } a
                ? new CelestialAnimation(animationVersion, a.PhaseOffset01, a.PeriodSeconds)
                : CelestialAnimation.Static(animationVersion);
            PlanetData? planet = Planet is { } p
                ? new PlanetData(p.SurfaceProfile, p.SurfaceSeed, p.AtmosphereDepth,
                    (p.Rings ?? Array.Empty<RingDto>()).Select(r => new OrientedRingData(r.MaterialProfile, r.InnerRadius,
                        r.OuterRadius, r.Normal.ToDirection(), r.Opacity)))
                : null;
            MoonData? moon = Moon is { } m ? new MoonData(m.Parent, m.SurfaceProfile) : null;
            // Planet, moon and appearance are each null when absent.
            return new CelestialObject(Id, Archetype, Direction.ToDirection(), AngularRadius, CompositionPriority,
                emission, animation, planet!, moon!)
            {
                Appearance = Appearance?.ToAppearance()!,
            };
        }
    }

    internal sealed class EmissionDto
    {
        public required double TemperatureKelvin { get; init; }
        public required ColorDto LinearColor { get; init; }
        public required double RelativeLuminosity { get; init; }
    }

    internal sealed class AnimationDto
    {
        public required double PhaseOffset01 { get; init; }
        public required double PeriodSeconds { get; init; }
    }

    internal sealed class PlanetDto
    {
        public required string SurfaceProfile { get; init; }
        public required ulong SurfaceSeed { get; init; }
        public required double AtmosphereDepth { get; init; }
        public RingDto[]? Rings { get; init; }
    }

    internal sealed class RingDto
    {
        public required string MaterialProfile { get; init; }
        public required double InnerRadius { get; init; }
        public required double OuterRadius { get; init; }
        public required DirectionDto Normal { get; init; }
        public required double Opacity { get; init; }
    }

    internal sealed class MoonDto
    {
        public required string Parent { get; init; }
        public required string SurfaceProfile { get; init; }
    }

    internal sealed class StarAppearanceDto
    {
        public double? Brightness { get; init; }
        public double? LimbDarkening { get; init; }
        public double? CoronaIntensity { get; init; }
        public double? CoronaOuterRadius { get; init; }
        public double? CoronaIrregularity { get; init; }
        public double? HaloIntensity { get; init; }
        public double? HaloRadius { get; init; }
        public double? MaxRadiance { get; init; }
        public double? CoreWhite { get; init; }
        public double? SurfaceStrength { get; init; }
        public double? SurfaceScale { get; init; }
        public double? SurfaceOctaves { get; init; }
        public double? GranulationContrast { get; init; }
        public double? LaneStrength { get; init; }
        public double? CellScale { get; init; }
        public double? CellContrast { get; init; }
        public double? SpotAmount { get; init; }
        public double? SpotScale { get; init; }
        public double? FaculaeAmount { get; init; }
        public double? Seed { get; init; }
        public ColorDto? AuthoredColor { get; init; }

        public StarAppearance ToAppearance()
        {
            // Each absent field takes its value from StarAppearance.Default. For example, JSON
            // with only "brightness": 2 gives Brightness 2 and defaults for everything else.
            StarAppearance d = StarAppearance.Default;
            return new StarAppearance
            {
                Brightness = Brightness ?? d.Brightness,
                LimbDarkening = LimbDarkening ?? d.LimbDarkening,
                CoronaIntensity = CoronaIntensity ?? d.CoronaIntensity,
                CoronaOuterRadius = CoronaOuterRadius ?? d.CoronaOuterRadius,
                CoronaIrregularity = CoronaIrregularity ?? d.CoronaIrregularity,
                HaloIntensity = HaloIntensity ?? d.HaloIntensity,
                HaloRadius = HaloRadius ?? d.HaloRadius,
                MaxRadiance = MaxRadiance ?? d.MaxRadiance,
                CoreWhite = CoreWhite ?? d.CoreWhite,
                SurfaceStrength = SurfaceStrength ?? d.SurfaceStrength,
                SurfaceScale = SurfaceScale ?? d.SurfaceScale,
                SurfaceOctaves = SurfaceOctaves ?? d.SurfaceOctaves,
                GranulationContrast = GranulationContrast ?? d.GranulationContrast,
                LaneStrength = LaneStrength ?? d.LaneStrength,
                CellScale = CellScale ?? d.CellScale,
                CellContrast = CellContrast ?? d.CellContrast,
                SpotAmount = SpotAmount ?? d.SpotAmount,
                SpotScale = SpotScale ?? d.SpotScale,
                FaculaeAmount = FaculaeAmount ?? d.FaculaeAmount,
                Seed = Seed ?? d.Seed,
                AuthoredColor = AuthoredColor?.ToColor(),
            };
        }
    }

    internal sealed class LightingDto
    {
        public required string PrimaryCelestialObjectId { get; init; }
        public required double PrimaryIntensity { get; init; }
        public required ColorDto AmbientColor { get; init; }
        public required double ShadowStrength { get; init; }
        /// <summary>
        /// Trilight, grading and shadow fill are optional. Build turns a missing grading into an
        /// empty string and leaves the other two null.
        /// </summary>
        public TrilightDto? AmbientTrilight { get; init; }
        public string? ColorGrading { get; init; }
        public ColorDto? ShadowFill { get; init; }
    }

    internal sealed class TrilightDto
    {
        public required ColorDto Sky { get; init; }
        public required ColorDto Equator { get; init; }
        public required ColorDto Ground { get; init; }
    }

    internal sealed class GalaxyDto
    {
        public required GalaxyKind Kind { get; init; }
        public required DirectionDto Direction { get; init; }
        public required double AngularSizeDegrees { get; init; }
        public required double InclinationDegrees { get; init; }
        public required double PositionAngleDegrees { get; init; }
        public required double Brightness { get; init; }
        /// <summary>
        /// The galaxy seed is used as written and is not combined with the sector seed.
        /// </summary>
        public required ulong Seed { get; init; }

        public GalaxyComponent ToGalaxy() => new(Kind, Direction.ToDirection(), AngularSizeDegrees, InclinationDegrees,
            PositionAngleDegrees, Brightness, Seed);
    }

    internal sealed class DopplerDto
    {
        public required string Id { get; init; }
        public required int Version { get; init; }
        public required bool Rollback { get; init; }
        /// <summary>
        /// Both the list and its entries may be null. Build keeps null entries in place.
        /// </summary>
        public KnotDto?[]? Knots { get; init; }
    }

    internal sealed class KnotDto
    {
        /// <summary>
        /// Pins the JSON name to "log2D", independent of the naming policy.
        /// </summary>
        [JsonPropertyName("log2D")]
        public required double Log2D { get; init; }
        public required double Red { get; init; }
        public required double Green { get; init; }
        public required double Blue { get; init; }
        public required double Gain { get; init; }
    }

    internal sealed class LandmarkDto
    {
        public required string Id { get; init; }
        public required BackgroundLandmarkKind Kind { get; init; }
        public required DirectionDto Direction { get; init; }
        public required int CompositionPriority { get; init; }
        /// <summary>
        /// Each landmark names a provenance source id, which is passed to the recipe as written.
        /// </summary>
        public required string ProvenanceSourceId { get; init; }
    }

    internal sealed class ModifierDto
    {
        public required string Id { get; init; }
        public required BackgroundModifierKind Kind { get; init; }
        public required DirectionDto Direction { get; init; }
        public required double AngularRadius { get; init; }
        /// <summary>
        /// Strength and radius are copied into BackgroundModifier unchanged.
        /// </summary>
        public required double Strength { get; init; }
    }
}
