/*
 * Reads a galaxy manifest, loads every sector file it lists and checks the whole set together.
 * ParseStructure deserializes the manifest and enforces its required nodes. LoadFromFile then
 * resolves each sector path, either against the parent of the manifest's folder or through a
 * content root, and loads the sectors in manifest order before passing them to GalaxyValidator. In
 * snapshot or structure-only mode, sector files must sit in the root's sectors folder, topology is
 * checked as declared and a restoration catalog is built as an extra check. LoadedGalaxy keeps its
 * sectors index-aligned with the manifest entries so SelectSectors can pair them.
 */
using System.Text.Json;
using ALRALOR.Shared.Config;

namespace ALRALOR.Server.Config;

/// <summary>
/// Загружает и семантически валидирует манифест галактики и его секции.
/// </summary>
public static class GalaxyConfigLoader
{
    /// <summary>
    /// Plain file-system load: without a root, sector paths come from the manifest's location and
    /// the general Validate check is used.
    /// </summary>
    public static LoadedGalaxy LoadFromFile(string manifestPath)
    {
        return LoadFromFile(manifestPath, (WorldContentRoot?)null);
    }

    /// <summary>
    /// When structureOnly is true, sectors are only parsed and a ConfigConsistencyException escapes
    /// unwrapped so the caller can read its category. Other failures raised here are
    /// ArgumentException naming the manifest.
    /// </summary>
    public static LoadedGalaxy LoadFromFile(
        string manifestPath,
        WorldContentRoot? root,
        bool structureOnly = false)
    {
        if (string.IsNullOrWhiteSpace(manifestPath))
            throw new ArgumentException("Galaxy manifest path is empty.", nameof(manifestPath));
        // With a root, paths go through root.Resolve; otherwise they are made absolute against the
        // current directory.
        var fullPath = root?.Resolve(manifestPath) ?? Path.GetFullPath(manifestPath);

        var manifest = ParseStructure(fullPath, root);
        // A snapshot root gets the same strict checks as structure-only: contained sector files,
        // declared topology and the restoration catalog. Sectors are still fully loaded when
        // structureOnly is false.
        var exactSnapshot = structureOnly || root?.IsSnapshot == true;

        // Without a root, sector files resolve against the parent of the manifest's folder. For
        // example, a manifest at /cfg/galaxy/galaxy.json gives base /cfg, so entry
        // 'sectors/a.json' becomes /cfg/sectors/a.json. With a root, the base stays null.
        var basePath = root != null
            ? null
            : Directory.GetParent(Path.GetDirectoryName(fullPath)!)?.FullName ??
              throw new ArgumentException(
                  $"Galaxy manifest '{fullPath}': cannot resolve configs root (no parent directory).",
                  nameof(manifestPath));

        // Filled in manifest order, one entry per sector or a throw, so index i matches
        // manifest.Sectors[i]; SelectSectors relies on this.
        var loadedSectors = new List<LocationConfig>(manifest.Sectors.Length);

        for (var i = 0; i < manifest.Sectors.Length; i++)
        {
            var entry = manifest.Sectors[i];
            try
            {
                var sectorPath = root?.Resolve(entry.File)
                                 ?? Path.Combine(basePath!, entry.File);
                // In exact mode a sector must lie directly in the root's sectors folder, have the
                // exact extension .json and exist in the root. A file in a subfolder or with
                // another extension is a consistency error.
                if (exactSnapshot && root != null)
                {
                    var contained = Path.GetDirectoryName(sectorPath)
                                    == root.Resolve("sectors")
                                    && Path.GetExtension(sectorPath) == ".json"
                                    && root.FileExists(sectorPath);
                    if (!contained)
                        throw new ConfigConsistencyException(
                            "consistency",
                            $"Нет файла сектора '{entry.File}' в каталоге sectors/.");
                }

                // Three paths: with no root the plain file loader is used; structure-only parses
                // within the root; otherwise the sector is fully loaded within the root.
                var sector = root is null ? SectorConfigLoader.LoadFromFile(sectorPath)
                    : structureOnly ? SectorConfigLoader.ParseStructure(sectorPath, root)
                    : SectorConfigLoader.LoadFromFile(sectorPath, root);
                loadedSectors.Add(sector);
            }
            catch (Exception ex) when (!structureOnly || ex is not ConfigConsistencyException)
            {
                throw new ArgumentException(
                    $"Galaxy manifest '{fullPath}': sector entry [{i}] (sectorId={entry.SectorId}, " +
                    $"file='{entry.File}') failed to load: {ex.Message}",
                    nameof(manifestPath), ex);
            }
        }

        // Exact mode checks only the topology the manifest declares and skips numeric checks when
        // structure-only; plain loads use the general Validate.
        var result = exactSnapshot
            ? GalaxyValidator.ValidateDeclaredTopology(
                manifest,
                loadedSectors,
                checkNumbers: !structureOnly)
            : GalaxyValidator.Validate(manifest, loadedSectors);
        if (!result.IsValid)
        {
            // The first error's leading '[category]' becomes the category and the text after '] '
            // becomes the reason. For example, '[topology] gate missing' and '[x] y' join to give
            // category 'topology' and reason 'gate missing; [x] y'. Without a leading bracket the
            // category is 'consistency'.
            if (structureOnly)
            {
                var message = string.Join("; ", result.Errors);
                var close = message.IndexOf(']');
                throw close > 0 && message[0] == '['
                    ? new ConfigConsistencyException(message[1..close], message[(close + 2)..])
                    : new ConfigConsistencyException("consistency", message);
            }

            throw new ArgumentException(
                $"Galaxy manifest '{fullPath}' failed validation: " +
                $"{string.Join("; ", result.Errors)}.",
                nameof(manifestPath));
        }

        // Building the restoration catalog from all loaded sectors serves as a cross-sector check;
        // its InvalidOperationException is reported as a consistency error.
        if (exactSnapshot)
        {
            try
            {
                ALRALOR.Shared.Restoration.RestorationCatalog.Build(loadedSectors.Select(sector => sector.Sector));
            }
            catch (InvalidOperationException ex)
            {
                throw new ConfigConsistencyException("consistency", ex.Message);
            }
        }

        // Validator warnings travel with the result instead of failing the load.
        return new LoadedGalaxy(manifest, loadedSectors, result.Warnings);
    }

    /// <summary>
    /// Разбор манифеста (старт сервера и отдельный клиент): до полной загрузки секторов.
    /// </summary>
    public static GalaxyConfig ParseStructure(string manifestPath, WorldContentRoot? root)
    {
        var fullPath = root?.Resolve(manifestPath) ?? Path.GetFullPath(manifestPath);
        // A directory at the path is reported apart from a missing file; with a root, both checks
        // ask the root rather than the disk.
        if (root?.DirectoryExists(fullPath) ?? Directory.Exists(fullPath))
            throw new ArgumentException(
                $"Galaxy manifest path is a directory, not a file: '{fullPath}'.", nameof(manifestPath));
        if (!(root?.FileExists(fullPath) ?? File.Exists(fullPath)))
            throw new ArgumentException($"Galaxy manifest file not found: '{fullPath}'.", nameof(manifestPath));

        GalaxyConfig? manifest;
        try
        {
            // Root content is read as text by the root; disk bytes are decoded by ConfigUtf8,
            // which is given the path for error context.
            var json = root?.ReadText(fullPath) ?? ConfigUtf8.Decode(File.ReadAllBytes(fullPath), fullPath);
            manifest = JsonSerializer.Deserialize<GalaxyConfig>(json, ConfigJson.Options);
        }
        catch (JsonException ex)
        {
            // Keeps the JSON path, line and byte position, printing '?' for any the serializer did
            // not supply.
            throw new ArgumentException(
                $"Galaxy manifest parse error in '{fullPath}': {ex.Message} " +
                $"(JSON path: {ex.Path ?? "?"}, line: {ex.LineNumber?.ToString() ?? "?"}, " +
                $"byte: {ex.BytePositionInLine?.ToString() ?? "?"}).",
                nameof(manifestPath), ex);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new ArgumentException(
                $"Galaxy manifest read error for '{fullPath}': {ex.Message}",
                nameof(manifestPath), ex);
        }

        // A file holding the literal null deserializes to null and is rejected here.
        if (manifest is null)
            throw new ArgumentException(
                $"Galaxy manifest file '{fullPath}' contains JSON null instead of a manifest object.",
                nameof(manifestPath));
        // Runs before any sector loads, so LoadFromFile can index manifest.Sectors and read
        // entry.File without null checks.
        ValidateRequiredNodes(manifest, fullPath);
        return manifest;
    }

    /// <summary>
    /// Applies the same locale rules to the galaxy and to each sector entry, and requires a
    /// non-blank file per entry.
    /// </summary>
    private static void ValidateRequiredNodes(GalaxyConfig manifest, string fullPath)
    {
        RequireLocaleMap(manifest.NameByLocale, "nameByLocale", fullPath);
        // Must follow RequireLocaleMap, because RequireNativeLocale reads the map without a null
        // check.
        RequireNativeLocale(manifest.NativeLocale, manifest.NameByLocale, "nativeLocale", fullPath);

        if (manifest.Sectors is null)
            throw new ArgumentException(
                $"Galaxy manifest '{fullPath}': required node 'sectors' is null.");

        for (var i = 0; i < manifest.Sectors.Length; i++)
        {
            var entry = manifest.Sectors[i];
            if (entry is null)
            {
                throw new ArgumentException(
                    $"Galaxy manifest '{fullPath}': required node 'sectors[{i}]' is null.");
            }

            if (string.IsNullOrWhiteSpace(entry.File))
            {
                throw new ArgumentException(
                    $"Galaxy manifest '{fullPath}': sectors[{i}] " +
                    $"(sectorId={entry.SectorId}) has empty 'file'.");
            }

            RequireLocaleMap(entry.NameByLocale, $"sectors[{i}].nameByLocale", fullPath);
            RequireNativeLocale(entry.NativeLocale, entry.NameByLocale, $"sectors[{i}].nativeLocale", fullPath);
        }
    }

    /// <summary>
    /// The native locale must be non-blank and must be a key whose text is non-blank. For example,
    /// nativeLocale 'ru' with names {'en': 'Core'} fails.
    /// </summary>
    private static void RequireNativeLocale(
        string nativeLocale,
        Dictionary<string, string> names,
        string node,
        string fullPath)
    {
        if (string.IsNullOrWhiteSpace(nativeLocale)
            || !names.TryGetValue(nativeLocale, out var text)
            || string.IsNullOrWhiteSpace(text))
        {
            throw new ArgumentException(
                $"Galaxy manifest '{fullPath}': required node '{node}' must name a non-empty " +
                "entry in the matching nameByLocale map.");
        }
    }

    /// <summary>
    /// The map must be non-null, hold at least one entry and have no blank value; keys are not
    /// checked here.
    /// </summary>
    private static void RequireLocaleMap(
        Dictionary<string, string>? map,
        string node,
        string fullPath)
    {
        if (map is null)
        {
            throw new ArgumentException(
                $"Galaxy manifest '{fullPath}': required node '{node}' is null.");
        }

        if (map.Count == 0)
        {
            throw new ArgumentException(
                $"Galaxy manifest '{fullPath}': required node '{node}' must not be empty " +
                "(at least one locale required).");
        }

        foreach (var entry in map)
        {
            if (string.IsNullOrWhiteSpace(entry.Value))
            {
                throw new ArgumentException(
                    $"Galaxy manifest '{fullPath}': required node '{node}['{entry.Key}']' " +
                    "must be a non-empty string.");
            }
        }
    }
}

/// <summary>
/// Результат загрузки нескольких секторов.
/// </summary>
public sealed class LoadedGalaxy
{
    /// <summary>
    /// The deserialized manifest; its Sectors array is index-aligned with Sectors below.
    /// </summary>
    public GalaxyConfig Manifest { get; }
    public IReadOnlyList<LocationConfig> Sectors { get; }
    public IReadOnlyList<string> Warnings { get; }

    /// <summary>
    /// Пары (sectorId → конфиг) для регистрации в SectorRegistry: все секторы, у
    /// которых enabled == true; при includeDisabled == true — также выключенные.
    /// </summary>
    public Dictionary<int, LocationConfig> SelectSectors(bool includeDisabled)
    {
        var map = new Dictionary<int, LocationConfig>();
        for (var i = 0; i < Manifest.Sectors.Length; i++)
        {
            var entry = Manifest.Sectors[i];
            // Pairs entry i with loaded sector i. With ids 1 (enabled) and 2 (disabled), false
            // gives {1} and true gives {1, 2}. Add throws if two selected entries share a
            // SectorId.
            if (entry.Enabled || includeDisabled)
                map.Add(entry.SectorId, Sectors[i]);
        }

        return map;
    }

    public LoadedGalaxy(
        GalaxyConfig manifest,
        IReadOnlyList<LocationConfig> sectors,
        IReadOnlyList<string> warnings)
    {
        Manifest = manifest;
        Sectors = sectors;
        Warnings = warnings;
    }
}
