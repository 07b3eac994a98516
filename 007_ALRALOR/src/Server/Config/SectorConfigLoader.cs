/*
 * Loads one sector file into a LocationConfig and rejects it in stages, each throwing with the
 * resolved path in the message. Load checks the path, reads and deserializes the text, then
 * ValidateRequiredNodes turns explicit JSON nulls into errors. Runtime loads go on to
 * ValidateSanity and ValidateSemantics, while ParseStructure uses structural JSON options and
 * SectorConfigValidator.ValidateStructure. The order matters: the sanity checks read stations and
 * boundary settings without null checks, relying on the required-node pass.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using ALRALOR.Shared.Config;

namespace ALRALOR.Server.Config;

/// <summary>
/// Runtime sector loader. It decodes a sector JSON file, checks its required nodes, then runs
/// sanity and semantic validation at runtime or structural validation otherwise.
/// </summary>
public static class SectorConfigLoader
{
    /// <summary>
    /// Both public load paths run the full runtime checks; only ParseStructure stays structural.
    /// </summary>
    public static LocationConfig LoadFromFile(string path, WorldContentRoot root)
        => Load(path, root, runtime: true);

    /// <summary>
    /// Without a content root, Path.GetFullPath resolves the path against the process's current
    /// directory.
    /// </summary>
    public static LocationConfig LoadFromFile(string path)
        => Load(path, root: null, runtime: true);

    /// <summary>
    /// Structural failures raise ConfigConsistencyException rather than ArgumentException.
    /// </summary>
    public static LocationConfig ParseStructure(string path, WorldContentRoot root)
        => Load(path, root, runtime: false);

    private static LocationConfig Load(string path, WorldContentRoot? root, bool runtime)
    {
        if (string.IsNullOrWhiteSpace(path))
            throw new ArgumentException("Sector config path is empty.", nameof(path));

        string fullPath = root?.Resolve(path) ?? Path.GetFullPath(path);
        // A directory path is reported separately so it is not mistaken for a missing file.
        if (root?.DirectoryExists(fullPath) ?? Directory.Exists(fullPath))
            throw new ArgumentException($"Sector config path is a directory, not a file: '{fullPath}'.", nameof(path));
        if (!(root?.FileExists(fullPath) ?? File.Exists(fullPath)))
            throw new ArgumentException($"Sector config file not found: '{fullPath}'.", nameof(path));

        LocationConfig? config;
        try
        {
            // Existence was checked above, but the read can still fail; IO and access errors are
            // wrapped by the second catch.
            string text = root?.ReadText(fullPath) ?? ConfigUtf8.Decode(File.ReadAllBytes(fullPath), fullPath);
            config = JsonSerializer.Deserialize<LocationConfig>(text, runtime ? ConfigJson.Options : ConfigJson.StructuralOptions);
        }
        catch (JsonException ex)
        {
            // Path, line and byte position fall back to ? when the reader could not supply them.
            throw new ArgumentException($"Sector config parse error in '{fullPath}': {ex.Message} " +
                $"(JSON path: {ex.Path ?? "?"}, line: {ex.LineNumber?.ToString() ?? "?"}, " +
                $"byte: {ex.BytePositionInLine?.ToString() ?? "?"}).",
                nameof(path), ex);
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            throw new ArgumentException($"Sector config read error for '{fullPath}': {ex.Message}",
                nameof(path), ex);
        }

        // A file holding only null deserializes to null without a JsonException, so it needs its
        // own check.
        if (config is null)
            throw new ArgumentException($"Sector config file '{fullPath}' contains JSON null " +
                "instead of a config object.", nameof(path));

        ValidateRequiredNodes(config, fullPath);
        if (runtime)
        {
            ValidateSanity(config, fullPath);
            ValidateSemantics(config, fullPath);
        }
        else
        {
            // All structural errors are joined with "; " into one exception.
            var result = SectorConfigValidator.ValidateStructure(config);
            if (!result.IsValid) throw new ConfigConsistencyException("consistency",
                string.Join("; ", result.Errors));
        }
        return config;
    }

    /// <summary>
    /// Non-null contract for the sector node and every object array element. An explicit JSON
    /// null must be rejected here rather than turning into an empty object.
    /// </summary>
    private static void ValidateRequiredNodes(LocationConfig config, string fullPath)
    {
        SectorConfigData sector = config.Sector
            ?? throw new ArgumentException($"Sector config '{fullPath}': required node 'sector' is null " +
                "— a sector file must carry the sector section.");
        // Only the two soft-wall modes need a boundary node, and ValidateSanity reads that node's
        // fields relying on this check.
        switch (config.BoundaryMode)
        {
            case BoundaryMode.SoftWall:
                RequireBoundaryNode(config.SoftWall, "softWall", config.BoundaryMode, fullPath);
                break;
            case BoundaryMode.RadialSoft:
                RequireBoundaryNode(config.RadialSoftWall, "radialSoftWall", config.BoundaryMode, fullPath);
                break;
        }
        // The collections and their elements are checked before the loops below iterate them.
        RequireCollection(sector.Stations, "sector.stations", fullPath);
        RequireCollection(sector.Zones, "sector.zones", fullPath);
        RequireCollection(sector.JumpPoints, "sector.jumpPoints", fullPath);
        RequireCollection(sector.Decorations, "sector.decorations", fullPath);
        foreach (var station in sector.Stations)
        {
            // The node name embeds the station ID rather than an index; duplicate IDs are only
            // rejected later, by ValidateSanity.
            RequireLocaleMap(station.NameByLocale, $"sector.stations(Id={station.Id}).nameByLocale", fullPath);
            // RequireLocaleMap runs first, so the map handed to RequireNativeLocale is known to be
            // non-null.
            RequireNativeLocale(station.NativeLocale, station.NameByLocale,
                $"sector.stations(Id={station.Id}).nativeLocale", fullPath);
            RequireCollection(station.ProducedCargoIds, $"sector.stations(Id={station.Id}).producedCargoIds",
                fullPath);
        }
        foreach (var jumpPoint in sector.JumpPoints)
            RequireLocaleMap(jumpPoint.SignTextByLocale,
                $"sector.jumpPoints(JumpPointId={jumpPoint.JumpPointId}).signTextByLocale", fullPath);
        // The asteroid field is optional; only the clusters of a present field are checked.
        var clusters = config.AsteroidField?.Clusters;
        if (clusters is not null)
            for (int index = 0; index < clusters.Count; index++)
                RequireNode(clusters[index],
                    $"asteroidField.clusters[{index}]", fullPath);
    }

    /// <summary>
    /// Checks the list itself, then every element, naming the failing index, for example
    /// sector.zones[2].
    /// </summary>
    private static void RequireCollection<T>(IReadOnlyList<T> items, string node, string fullPath) where T : class
    {
        RequireNode(items, node, fullPath);
        for (int index = 0; index < items.Count; index++)
            RequireNode(items[index], $"{node}[{index}]", fullPath);
    }

    private static void RequireLocaleMap(Dictionary<string, string> map, string node, string fullPath)
    {
        RequireNode(map, node, fullPath);
        // Only the values are checked, since a Dictionary never holds null keys.
        foreach (var entry in map) RequireNode(entry.Value, node + "[" + entry.Key + "]", fullPath);
    }
    private static void RequireNativeLocale(string nativeLocale, Dictionary<string, string> names,
        string node, string fullPath)
    {
        // The native locale must be a key whose label is non-blank: nativeLocale en with a map
        // holding only ru fails.
        if (string.IsNullOrWhiteSpace(nativeLocale) ||
            !names.TryGetValue(nativeLocale, out var label) || string.IsNullOrWhiteSpace(label))
            throw new ArgumentException($"Sector config '{fullPath}': required node '{node}' must name a non-empty " +
                "entry in the station nameByLocale map.");
    }

    /// <summary>
    /// Shared null check; callers build the node path so the message points at the exact JSON
    /// location.
    /// </summary>
    private static void RequireNode(object? value, string node, string fullPath)
    {
        if (value is null)
            throw new ArgumentException($"Sector config '{fullPath}': required node '{node}' is null.");
    }

    private static void RequireBoundaryNode(object? node, string nodeName, BoundaryMode mode, string fullPath)
    {
        if (node is null)
            throw new ArgumentException($"Sector config '{fullPath}': required node '{nodeName}' is null — " +
                $"boundaryMode={mode} requires it.");
    }

    /// <summary>
    /// Small local runtime sanity checks: rejects non-finite or non-positive magnitudes,
    /// degenerate dock ranges and duplicate station IDs that would otherwise leak into simulation.
    /// </summary>
    private static void ValidateSanity(LocationConfig config, string fullPath)
    {
        // Written as !(x > 0f) so that NaN fails the comparison, while IsFinite catches positive
        // infinity; 0 and negative values fail the comparison too.
        if (!(config.CPrime_mps > 0f) || !float.IsFinite(config.CPrime_mps))
            throw new ArgumentException($"Sector config '{fullPath}': CPrime_mps must be > 0 and finite, got {config.CPrime_mps}.");

        var sectorStationIds = new HashSet<int>();
        foreach (var station in config.Sector.Stations)
        {
            if (!(station.DockRadius_m > 0f) || !float.IsFinite(station.DockRadius_m))
                throw new ArgumentException($"Sector config '{fullPath}': station Id={station.Id} has " +
                    $"DockRadius_m={station.DockRadius_m}, must be > 0 and finite.");
            // Add returns false for an ID already seen, so station IDs 1, 2, 1 fail on the third
            // station.
            if (!sectorStationIds.Add(station.Id))
                throw new ArgumentException($"Sector config '{fullPath}': duplicate station Id={station.Id} " +
                    $"— station Ids must be unique.");
        }

        // The boundary nodes are non-null here because ValidateRequiredNodes required them for the
        // same modes.
        switch (config.BoundaryMode)
        {
            case BoundaryMode.SoftWall:
            {
                var sw = config.SoftWall;
                RequirePositiveFinite(sw.ActivationDistance_m, "softWall.ActivationDistance_m", fullPath);
                RequirePositiveFinite(sw.MaxReturnAccel_mps2, "softWall.MaxReturnAccel_mps2", fullPath);
                RequirePositiveFinite(sw.CurveExponent, "softWall.CurveExponent", fullPath);
                break;
            }
            case BoundaryMode.RadialSoft:
            {
                var rw = config.RadialSoftWall;
                RequirePositiveFinite(rw.Radius_m, "radialSoftWall.Radius_m", fullPath);
                RequirePositiveFinite(rw.ActivationDistance_m, "radialSoftWall.ActivationDistance_m", fullPath);
                RequirePositiveFinite(rw.MaxReturnAccel_mps2, "radialSoftWall.MaxReturnAccel_mps2", fullPath);
                RequirePositiveFinite(rw.CurveExponent, "radialSoftWall.CurveExponent", fullPath);
                break;
            }
        }
    }

    /// <summary>Semantic cross-reference validation. Runs after JSON parse and sanity
    /// checks so <see cref="SectorConfigValidator"/> can assume positive finite ranges and unique
    /// IDs. Failure aggregates all errors into one <see cref="ArgumentException"/>.</summary>
    private static void ValidateSemantics(LocationConfig config, string fullPath)
    {
        SectorConfigValidator.ValidationResult result = SectorConfigValidator.Validate(config);
        if (!result.IsValid)
            throw new ArgumentException($"Sector config '{fullPath}' failed validation: " +
                string.Join("; ", result.Errors) + ".", nameof(config));
    }

    private static void RequirePositiveFinite(float value, string field, string fullPath)
    {
        // Same NaN-aware form as the CPrime_mps check: NaN, infinities, 0 and negative values are
        // all rejected.
        if (!(value > 0f) || !float.IsFinite(value))
            throw new ArgumentException($"Sector config '{fullPath}': {field} must be > 0 and finite, got {value}.");
    }
}
