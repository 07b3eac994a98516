/*
 * Checks a world content package as a whole before it is used. It reads the package, compares each
 * deployed JSON schema with the one generated from its DTO and validates every config file against
 * the structural schemas. It then loads galaxies, ships, presets, personal baselines, balance
 * catalogs, f2 services and sky recipes, and cross-checks the references between them. Every file
 * a step claims goes into a shared processed set, and any .json left unclaimed at the end is
 * rejected. Loader failures are rethrown through Get as WorldContentPackageException, tagged with
 * a category and the package-relative path.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using ALRALOR.Server.Config;
using ALRALOR.Server.Personal;
using ALRALOR.Server.Sky;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.Ships;
using ALRALOR.Tools.SkyBake;

namespace ALRALOR.Server.Config;

public static class WorldContentPackageValidator
{
    /// <summary>
    /// With no launch profile, every supported galaxy and baseline combination is derived and
    /// checked, not just one.
    /// </summary>
    public static WorldContentPackage Validate(WorldContentRoot root) => Validate(root, null);

    internal static WorldContentPackage Validate(
        WorldContentRoot root, WorldContentLaunchProfile? launch, string[]? args = null, string? expectedRevision = null)
    {
        var package = WorldContentPackage.Read(root);
        // A caller that pins a revision gets a passport error before any file is read, if the
        // package carries a different one.
        if (expectedRevision is not null && package.Passport.Revision != expectedRevision)
            throw new WorldContentPackageException("passport", "world-content.json",
                $"выбрана ревизия {expectedRevision}, в паспорте {package.Passport.Revision}.");
        var content = package.Snapshot;
        // Paths are relative with forward slashes and sorted ordinally, so files are visited in
        // the same order on every run.
        var paths = content.EnumerateFiles().Select(
            path => Relative(content, path)).OrderBy(path => path, StringComparer.Ordinal)
            .ToArray();
        var processed = new HashSet<string>(StringComparer.Ordinal);
        var galaxies = new Dictionary<string, LoadedGalaxy>(StringComparer.Ordinal);
        var selectedShipsDirectory = launch is null
            ? content.Resolve("ships")
            : content.Resolve(launch.ShipsDirectory);
        // Takes every .json under ships/, nested folders included, plus files lying directly in
        // the selected ships directory.
        var activeShipFiles = paths.Where(path => path.EndsWith(".json", StringComparison.Ordinal)
            && (path.StartsWith("ships/", StringComparison.Ordinal)
                || Path.GetDirectoryName(content.Resolve(path)) == selectedShipsDirectory)).ToArray();

        foreach (var target in ConfigSchemaCatalog.Targets)
        {
            var schemaFile = "schema/" + target.FileName;
            Check("schema", schemaFile, () =>
            {
                var deployed = JsonNode.Parse(content.ReadText(schemaFile));
                var generated = JsonNode.Parse(ConfigSchemaCatalog.Generate(target.Type));
                Require(JsonNode.DeepEquals(deployed, generated),
                    $"Схема расходится с DTO {target.Type.Name}.");
            });
            // The schema file is claimed here because PackageFiles never sees schema/ and the
            // final sweep would otherwise reject it.
            processed.Add(schemaFile);

            // Ship files come from activeShipFiles and are only claimed further down, while
            // PackageFiles claims the other subdirectories as it lists them.
            var files = target.ConfigSubdir == "ships"
                ? activeShipFiles
                : PackageFiles(target.ConfigSubdir);
            foreach (var path in files)
                Check("schema", path, () =>
                {
                    using var document = JsonDocument.Parse(content.ReadText(path));
                    Require(document.RootElement.ValueKind == JsonValueKind.Object, "Ожидается объект.");
                    // The structural schema is looked up by ConfigSubdir, which is the key
                    // StructuralSchemas is built with.
                    var errors = StructuralSchemas.Value[target.ConfigSubdir].Validate(document.RootElement.GetRawText());
                    Require(errors.Count == 0, string.Join("; ", errors));
                });
        }

        // Sectors are parsed only for structure and the result is discarded; the call also claims
        // the files.
        foreach (var path in PackageFiles("sectors"))
            Get("schema", path, () => SectorConfigLoader.ParseStructure(path, content));

        // The key path != "galaxy/nachalo.json" is false only for nachalo, so it sorts first.
        // OrderBy is stable, so the other files keep their ordinal order.
        foreach (var path in PackageFiles("galaxy").OrderBy(path => path != "galaxy/nachalo.json"))
            galaxies.Add(path, Get("schema", path, () => GalaxyConfigLoader.LoadFromFile(path, content)));
        RequireExistingPackageFile("galaxy/nachalo.json");
        // The launch galaxy path goes through Resolve and Relative, so a spelling such as
        // "./galaxy/x.json" still matches the "galaxy/x.json" key.
        if (launch is not null && !galaxies.ContainsKey(Relative(content, content.Resolve(launch.GalaxyPath))))
            throw new WorldContentPackageException("schema", launch.GalaxyPath,
                "Манифест запуска отсутствует в galaxy/ пакета.");
        const string defaultBaseline = "personal/baseline-nachalo.json";
        // Several manifests may share one GalaxyId, so each id maps to all of its variants and
        // checks run against each of them.
        var galaxyIds = galaxies.Values.GroupBy(galaxy => galaxy.Manifest.GalaxyId, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.ToArray(), StringComparer.Ordinal);
        var stationAddresses = galaxies.Values.SelectMany(galaxy => galaxy.Sectors)
            .SelectMany(location => location.Sector.Stations.Select(station =>
                new StationAddress(location.Sector.SectorId, station.Id))).ToHashSet();
        // A duplicate ship id makes ToDictionary throw ArgumentException, which Get reports as a
        // schema error on the ships directory.
        var ships = Get("schema", Relative(content, selectedShipsDirectory), () =>
        ShipCatalogLoader.ReadForStartup(selectedShipsDirectory, content)
            .ToDictionary(ship => ship.Meta.Id, ship => ship.AssemblyProfile, StringComparer.Ordinal));
        // When a custom ships directory is selected, the default hull ids start empty and are
        // filled from the ships/ files in the loop below.
        var defaultHullIds = selectedShipsDirectory == content.Resolve("ships")
            ? ships.Keys.ToHashSet(StringComparer.Ordinal)
            : new HashSet<string>(StringComparer.Ordinal);
        foreach (var path in activeShipFiles)
        {
            // Files outside the selected directory are parsed for structure only. Those lying
            // directly in ships/ also add their hull id.
            var shipsDirectory = Path.GetDirectoryName(content.Resolve(path));
            if (shipsDirectory != selectedShipsDirectory)
            {
                var ship = Get("schema", path, () => ShipCatalogLoader.ParseStructure(path, content));
                if (shipsDirectory == content.Resolve("ships"))
                    defaultHullIds.Add(ship.Meta.Id);
            }
            processed.Add(path);
        }
        var presets = Get("schema", "ship-presets/f1.json", () =>
            FixedShipPresetLoader.Parse("ship-presets/f1.json", content));
        processed.Add("ship-presets/f1.json");
        // f1 presets may only reference ships loaded from the selected directory. Other preset
        // files are checked against defaultHullIds instead.
        Check("consistency", "ship-presets/f1.json", () =>
            FixedShipPresets.ValidateDefinitions(presets, ships.ContainsKey));
        foreach (var path in PackageFiles("ship-presets")
             .Where(path => path != "ship-presets/f1.json"))
        {
            var definitions = Get("schema", path, () => FixedShipPresetLoader.Parse(path, content));
            Check("consistency", path, () =>
                FixedShipPresets.ValidateDefinitions(definitions, defaultHullIds.Contains));
        }
        RequireExistingPackageFile(defaultBaseline);
        var baselines = new Dictionary<string, PersonalBaselineDocument>(StringComparer.Ordinal);
        foreach (var path in PackageFiles("personal"))
        {
            var baseline = Get("schema", path, () =>
                PersonalWorldBootstrap.ReadBaseline(path, content));
            baselines.Add(path, baseline);
            Check("consistency", path, () =>
            {
                // An unknown galaxyId fails at once. Otherwise the baseline must validate against
                // every manifest variant that shares the id.
                if (!galaxyIds.TryGetValue(baseline.GalaxyId, out var semanticVariants))
                    throw new ArgumentException($"Неизвестный galaxyId '{baseline.GalaxyId}'.");
                foreach (var variant in semanticVariants)
                    PersonalGalaxyState.ValidateBaseline(variant, baseline, path);
            });
        }

        // Supported is given each galaxy path with the baselines whose GalaxyId matches it. An
        // explicit launch narrows the list to that single profile.
        var launchProfiles = launch is null
            ? galaxies.SelectMany(entry => WorldContentLaunchProfile.Supported(entry.Key,
                baselines.Where(baseline => baseline.Value.GalaxyId == entry.Value.Manifest.GalaxyId)
                    .Select(baseline => baseline.Key))).ToArray()
            : [launch];
        var defaultBaselinePath = launch?.BaselinePath;
        if (defaultBaselinePath is not null)
        {
            // The launch baseline must be one of the personal/ files already read, and it is
            // validated against the launch galaxy specifically.
            var path = Relative(content, content.Resolve(defaultBaselinePath));
            if (!baselines.TryGetValue(path, out var baseline))
                throw new WorldContentPackageException("schema", path,
                    "Baseline запуска отсутствует в personal/ пакета.");
            var galaxy = galaxies[Relative(content, content.Resolve(launch!.GalaxyPath))];
            Check("consistency", path, () => PersonalGalaxyState.ValidateBaseline(galaxy, baseline, path));
        }

        RequireExistingPackageFile("balance/contract-offers.json");
        foreach (var path in PackageFiles("balance"))
        {
            var catalog = Get("schema", path, () => ContractOfferCatalogLoader.LoadFromFile(path, content));
            // Station references are checked against the stations of every loaded galaxy.
            // Network-mode profiles then also check the catalog against their own galaxy and room
            // selection.
            Check("consistency", path, () =>
                ContractOfferCatalogLoader.ValidateStations(catalog, stationAddresses));
            foreach (var profile in launchProfiles.Where(profile => profile.NetworkMode))
            {
                var galaxy = galaxies[Relative(content, content.Resolve(profile.GalaxyPath))];
                Check("consistency", path, () =>
                    ContractOfferCatalogLoader.ValidateWorld(catalog, galaxy, profile.SelectRooms(galaxy), profile.Personal));
            }
        }

        // The F2 gate receives the processed set together with the loaded ships, presets and
        // stations.
        F2ActivationGate.ValidatePackageDefinitions(content, PackageFiles(
            "f2-services"), processed, ships, presets, stationAddresses, args);
        ValidateSky(content, paths, processed, galaxyIds);

        // The sweep matches the .json extension in any letter case, so a file is accepted only if
        // some step claimed its exact relative path.
        foreach (var path in paths.Where(path => path.EndsWith(".json", StringComparison.OrdinalIgnoreCase)))
        {
            if (!processed.Contains(path))
                throw new WorldContentPackageException("schema", path,
                    "Нет зарегистрированного формата файла пакета.");
        }
        return package;

        string[] PackageFiles(string directory)
        {
            // Only direct children count: "galaxy/a.json" is listed for "galaxy", but
            // "galaxy/old/a.json" is not. Files are marked processed as soon as they are listed.
            var files = paths.Where(path => PathName(path) == directory && path.EndsWith(".json", StringComparison.Ordinal)).ToArray();
            processed.UnionWith(files);
            return files;
        }

        void RequireExistingPackageFile(string path)
        {
            if (!content.FileExists(path))
                throw new WorldContentPackageException("schema", path, "Обязательный файл отсутствует.");
        }
    }

    private static void ValidateSky(WorldContentRoot content, string[] paths,
        HashSet<string> processed, IReadOnlyDictionary<string, LoadedGalaxy[]> galaxies)
    {
        var recipePaths = paths.Where(path => path.StartsWith("sky/", StringComparison.Ordinal)
            && path.EndsWith(".json", StringComparison.Ordinal)).ToArray();
        var regions = new Dictionary<string, string>(StringComparer.Ordinal);
        var sectors = new Dictionary<string, (int Id, string Key, string RegionPath)>(StringComparer.Ordinal);
        foreach (var (id, variants) in galaxies)
        {
            var directory = Get("schema", "sky/" + id, () => SkyCatalog.PackageV7Directory(id));
            // Keeps only the sector ids present in every variant: variants with {1,2,3} and
            // {2,3,4} give {2,3}.
            var ids = variants.Select(variant => variant.Manifest.Sectors.Select(entry => entry.SectorId)).Aggregate(Enumerable.Intersect).ToArray();
            var owned = Get("schema", directory, () => SkyCatalog.ValidateDirectory(content, id, ids));
            // Owned paths come back in another form and are turned into relative paths so they
            // match the entries of paths.
            processed.UnionWith(owned.Select(path => content.ResolveRelative(path)));
        }
        var unclaimed = recipePaths.Where(path => !processed.Contains(path)).ToArray();
        foreach (var path in unclaimed)
        {
            // "sky/north/a.json" has "sky/north" as its directory and "sky" above that, so it
            // passes. A file lying directly under sky/ gives "" and fails.
            if (PathName(PathName(path)) != "sky")
                throw new WorldContentPackageException("schema", path, "Рецепт должен лежать в sky/<регион>/ или sky/<регион>/v7/.");
            var format = Get("schema", path, () =>
            {
                using var document = JsonDocument.Parse(content.ReadText(path));
                // If the format property is missing, GetProperty throws KeyNotFoundException,
                // which Get reports as a schema error.
                return document.RootElement.GetProperty("format").GetString()!;
            });
            switch (format)
            {
            case "u2.sky.region-recipe.v1":
                var region = Get("schema", path, () =>
                    SkyRecipeJson.ValidateRegionDefinition(path, content));
                regions.Add(path, region);
                break;
            case "u2.sky.sector-recipe.v1":
                var sector = Get("schema", path, () =>
                    SkyRecipeJson.ValidateSectorDefinition(content.Resolve(path), content));
                // The region path is made relative so that it can be looked up among the regions
                // keys, which are recipe paths.
                sectors.Add(path, (sector.SectorId, sector.SectorKey, Relative(content, sector.RegionPath)));
                break;
            default:
                throw new WorldContentPackageException("schema", path, $"Каталог рецептов v6 не допускает format '{format}'.");
            }
            processed.Add(path);
        }
        foreach (var (path, id) in regions)
            Check("consistency", path, () =>
            {
                // The regionId must be a known galaxy id, and the recipe must sit directly in
                // sky/<that id>/.
                Require(galaxies.ContainsKey(id) && PathName(path) == "sky/" + id,
                    $"regionId '{id}' не соответствует каталогу или галактике.");
            });

        // Collects (region, sectorId) pairs so that two sector recipes cannot claim the same
        // sector in one region.
        var identifiers = new HashSet<(string Region, int SectorId)>();
        foreach (var (path, value) in sectors)
            Check("consistency", path, () =>
            {
                // If this lookup fails, Require throws before regionId is used. A region id that
                // is not a galaxy id makes the indexer throw KeyNotFoundException, which Get also
                // reports.
                Require(regions.TryGetValue(value.RegionPath, out var regionId), $"Нет региона '{value.RegionPath}'.");
                Require(galaxies[regionId].All(galaxy => galaxy.Manifest.Sectors.Any(entry => entry.SectorId == value.Id)),
                    $"sectorId={value.Id} не входит в регион '{regionId}'.");
                // The && short-circuits, so the pair is recorded only when the file name matches
                // sectorKey.
                Require(Path.GetFileNameWithoutExtension(path) == value.Key
                    && identifiers.Add((regionId, value.Id)),
                    $"sectorKey '{value.Key}' не совпадает с именем файла или sectorId={value.Id} повторяется.");
            });
    }

    internal static string Relative(WorldContentRoot root, string file) =>
        Path.GetRelativePath(root.ConfigsDirectory, file).Replace(Path.DirectorySeparatorChar, '/');
    private static string PathName(string relative) =>
        Path.GetDirectoryName(relative)?.Replace(Path.DirectorySeparatorChar, '/') ?? string.Empty;
    internal static void Require(bool condition, string reason)
    { if (!condition) throw new ArgumentException(reason); }

    internal static void Check(string category, string path, Action check) =>
        Get(category, path, () => { check(); return true; });

    /// <summary>
    /// A ConfigConsistencyException keeps its own category. The listed exception types take the
    /// caller's category, and any other exception propagates unchanged.
    /// </summary>
    internal static T Get<T>(string category, string path, Func<T> read)
    {
        try
        {
            return read();
        }
        catch (ConfigConsistencyException exception)
        {
            throw new WorldContentPackageException(exception.Category, path, exception.Message, exception);
        }
        catch (Exception exception) when (exception is ArgumentException or JsonException or IOException
            or UnauthorizedAccessException or InvalidOperationException or KeyNotFoundException
            or F2ActivationException or PersonalStartupException or SkyCatalogException or SkyRecipeException
            or FormatException)
        {
            throw new WorldContentPackageException(category, path, exception.Message, exception);
        }
    }

    /// <summary>
    /// Built once on first use, blocking on the asynchronous schema build. If two targets shared a
    /// ConfigSubdir, ToDictionary would throw.
    /// </summary>
    private static readonly Lazy<IReadOnlyDictionary<string, NJsonSchema.JsonSchema>> StructuralSchemas
        = new(() => ConfigSchemaCatalog.Targets.ToDictionary(
            target => target.ConfigSubdir,
            target => ConfigSchemaCatalog.BuildStructural(target.Type).GetAwaiter().GetResult(),
            StringComparer.Ordinal));
}
