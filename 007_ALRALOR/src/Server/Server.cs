using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using ALRALOR.Server.Config;
using ALRALOR.Shared;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.Paint;
using ALRALOR.Shared.Personal;

namespace ALRALOR.Server;

/// <summary>
/// Селектор стартового пакета контента. Flag `--galaxy-file=<path>` задаёт
/// путь к manifest-файлу внутри корня configs; env `U2_GALAXY_FILE` удалена,
/// и её наличие отклоняется.
///
/// Флаг не задан → <see cref="DefaultManifest"/> относительно корня
/// <see cref="WorldContentRoot"/>.
/// </summary>
public static class LocationSelector
{
    /// <summary>
    /// Имя удалённой env-переменной пути манифеста. Если она задана, резолв
    /// завершается ошибкой.
    /// </summary>
    public const string GalaxyFileEnvVar = "U2_GALAXY_FILE";

    const string GalaxyFileFlag = "--galaxy-file";
    const string DefaultManifest = "galaxy/nachalo.json";

    /// <summary>
    /// True, если аргумент — опция `--galaxy-file` (с `=` или без; регистр игнорируется).
    /// </summary>
    public static bool IsGalaxyFileArg(string arg) =>
        IsOption(arg, GalaxyFileFlag);

    /// <summary>Резолв manifest-пути по приоритету: flag &gt; configs/galaxy/nachalo.json.</summary>
    /// <param name="args">Список аргументов командной строки.</param>
    /// <param name="root">Корень контента, относительно которого резолвится путь.</param>
    /// <returns>Полный путь к manifest-файлу галактики.</returns>
    public static string ResolveGalaxyFilePath(string[] args, WorldContentRoot root)
    {
        // Удалённые способы выбора мира (env и CLI) нельзя молча проглотить —
        // оператор узнаёт о переходе немедленно.
        if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable(GalaxyFileEnvVar)))
            throw new ArgumentException(
                "U2_GALAXY_FILE удалена. Задайте U2_CONTENT_ROOT и при необходимости --galaxy-file=<путь внутри configs>.");

        // A non-empty U2_LOCATION is rejected like U2_GALAXY_FILE; an empty value counts as unset.
        if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("U2_LOCATION")))
            throw Removed("U2_LOCATION");

        // Any retired sector option, with or without a value, stops startup. Only the part before
        // the first '=' goes into the message, so "--sector=3" reports "--sector".
        if (args.FirstOrDefault(arg =>
                IsOption(arg, "--sector") ||
                IsOption(arg, "--sector-file") ||
                IsOption(arg, "--mvp0")) is { } removedSectorArg)
            throw Removed(removedSectorArg.Split('=')[0]);

        // Явный путь из flag.
        var flag = args.FirstOrDefault(IsGalaxyFileArg);

        if (flag is null)
            return root.Resolve(DefaultManifest);

        // Value starts after the flag plus one separator character, so "--galaxy-file=x" yields
        // "x". A bare "--galaxy-file" or "--galaxy-file=" with only whitespace after it is
        // rejected rather than falling back to the default manifest.
        if (flag.Length <= GalaxyFileFlag.Length + 1 ||
            string.IsNullOrWhiteSpace(flag[(GalaxyFileFlag.Length + 1)..]))
            throw new ArgumentException($"Задайте {GalaxyFileFlag}=<путь внутри configs>.");

        // Only the first matching argument is used; later --galaxy-file options are ignored. The
        // slice keeps the original casing of the path even though the flag match ignores case.
        return root.Resolve(flag[(GalaxyFileFlag.Length + 1)..]);
    }

    static ArgumentException Removed(string option) =>
        new(option + " удалён. Мир задаётся манифестом пакета U2_CONTENT_ROOT.");

    /// <summary>
    /// Matches the exact option or the option followed by '=', so "--galaxy-filex" is not taken as
    /// the flag.
    /// </summary>
    static bool IsOption(string arg, string option) =>
        arg.Equals(option, StringComparison.OrdinalIgnoreCase) ||
        arg.StartsWith(option + "=", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Миры секторов галактики: по одному <see cref="GameWorld"/> на каждый включённый
/// сектор манифеста, ключ — sectorId. <see cref="StartWorld"/> — мир стартового
/// сектора; маршруты между секторами — <see cref="Router"/>.
/// </summary>
public sealed class GameWorldManager
{
    /// <summary>Имя env-переменной, включающей многосекторный режим.</summary>
    public const string MultiSectorEnvVar = "U2_MULTI_SECTOR";

    /// <summary>Шаг тика по умолчанию (30 Гц): единственный шаг, с которым мир принимает адаптер F2.</summary>
    public const float DefaultDeltaTime = ALRALOR.Shared.PowerThermal.Flight.F2FlightStep.CanonicalStep;

    /// <summary>Имя env-переменной, открывающей все ворота.</summary>
    public const string GatesAllOpenEnvVar = "U2_GATES_ALL_OPEN";

    /// <summary>
    /// Sorted by sectorId, so Initialize, Execute, Cleanup and TearDown visit sectors in ascending
    /// key order, whatever order the manifest lists them in.
    /// </summary>
    readonly SortedDictionary<int, GameWorld> _worlds = new();

    /// <summary>Авторитетные часы мировой симуляции. Миры секторов получают их в конструкторах.</summary>
    public SimulationClock Clock { get; }

    /// <summary>Манифест галактики.</summary>
    public GalaxyConfig Manifest { get; }

    /// <summary>Активный сектор (стартовый): <see cref="Manifest"/>.<see cref="GalaxyConfig.StartSectorId"/>.</summary>
    public int StartSectorId { get; }

    /// <summary>Мир стартового сектора (<see cref="StartSectorId"/>).</summary>
    public GameWorld StartWorld { get; }

    /// <summary>Маршруты галактики между загруженными секторами.</summary>
    public IGalaxyRouter Router { get; }

    /// <summary>Все загруженные секторы: ключ — sectorId. Только чтение.</summary>
    public IReadOnlyDictionary<int, GameWorld> Worlds => _worlds;

    /// <summary>Некритичные предупреждения загрузки манифеста.</summary>
    public IReadOnlyList<string> ManifestWarnings { get; private set; } =
        Array.Empty<string>();

    /// <summary>
    /// Создаёт миры включённых секторов манифеста (при <paramref name="includeDisabledSectors"/> — и выключенных).
    /// </summary>
    public GameWorldManager(GalaxyConfig manifest, IReadOnlyDictionary<int, LocationConfig> sectorConfigs, float deltaTime = DefaultDeltaTime, bool enableCollisions = true, bool includeDisabledSectors = false, IReadOnlyCollection<WorldObjectKey>? completedRestorationObjects = null, ILivingPaintContactSink? livingPaintContactSink = null, F2GameAdapterOptions? f2Adapter = null, SimulationClock? clock = null)
    {
        // The clock is set before validation, so one shared instance reaches every sector world
        // even when a caller passes none.
        Clock = clock ?? new SimulationClock();
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentNullException.ThrowIfNull(sectorConfigs);

        // Validation runs before any world is built, so a bad manifest never leaves partly
        // constructed worlds behind.
        ValidateManifest(manifest);
        Manifest = manifest;
        StartSectorId = manifest.StartSectorId;

        // Секторы — в порядке, данном манифестом.
        foreach (var entry in manifest.Sectors)
        {
            // Disabled sectors are skipped unless requested, and then need no config entry at all.
            if (!entry.Enabled && !includeDisabledSectors) continue;

            if (!sectorConfigs.TryGetValue(entry.SectorId, out var location))
                throw new ArgumentException(
                    $"Galaxy manifest '{manifest.GalaxyId}': сектор {entry.SectorId} " +
                    "включён, но его LocationConfig не передан.",
                    nameof(sectorConfigs));

            var sectorFromFile = location.Sector
                ?? throw new ArgumentException(
                    $"Galaxy manifest '{manifest.GalaxyId}': " +
                    $"LocationConfig сектора {entry.SectorId} не несёт секцию sector.",
                    nameof(sectorConfigs));

            // Catches a config file attached to the wrong manifest entry, which would otherwise
            // register the world under a sectorId it does not describe.
            if (sectorFromFile.SectorId != entry.SectorId)
                throw new ArgumentException(
                    $"Galaxy manifest '{manifest.GalaxyId}': sectorId={entry.SectorId} " +
                    $"в манифесте не совпадает с sector.sectorId={sectorFromFile.SectorId} в конфиге сектора.",
                    nameof(sectorConfigs));

            // Indexer assignment is fine here because validation has already rejected duplicate
            // sectorIds.
            _worlds[entry.SectorId] = new GameWorld(location, deltaTime, enableCollisions, completedRestorationObjects, livingPaintContactSink, f2Adapter, Clock);
        }

        // The start sector is always among the built worlds: validation requires it to exist and
        // be enabled, and enabled sectors are never skipped, so this lookup does not throw.
        StartWorld = _worlds[StartSectorId];
        // The router sees only loaded sectors, so edges into skipped disabled sectors depend on
        // how it handles absent configs.
        Router = new InProcessGalaxyRouter(manifest, _worlds.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.LocationConfig));
    }

    /// <summary>
    /// Конфиг стартового сектора из уже загруженной галактики. Если манифест не
    /// содержит стартовый сектор — ошибка.
    /// </summary>
    public static LocationConfig SelectStartSector(LoadedGalaxy galaxy)
    {
        ArgumentNullException.ThrowIfNull(galaxy);
        var index = Array.FindIndex(
            galaxy.Manifest.Sectors,
            entry => entry.SectorId == galaxy.Manifest.StartSectorId);

        if (index < 0)
            throw new ArgumentException(
                $"Манифест не содержит стартовый сектор {galaxy.Manifest.StartSectorId}.");

        // Relies on galaxy.Sectors being index-aligned with Manifest.Sectors; a missing start
        // sector fails above with a clear message instead of an index error.
        return galaxy.Sectors[index];
    }

    /// <summary>
    /// Загружает галактику из manifest-файла и строит миры её секторов.
    /// </summary>
    public static GameWorldManager LoadFromFile(
        string galaxyFilePath,
        float deltaTime = DefaultDeltaTime,
        bool enableCollisions = true,
        bool includeDisabledSectors = false,
        IReadOnlyCollection<WorldObjectKey>? completedRestorationObjects = null,
        ILivingPaintContactSink? livingPaintContactSink = null,
        F2GameAdapterOptions? f2Adapter = null) =>
        FromLoadedGalaxy(
            GalaxyConfigLoader.LoadFromFile(galaxyFilePath),
            deltaTime,
            enableCollisions,
            includeDisabledSectors,
            completedRestorationObjects,
            livingPaintContactSink,
            f2Adapter);

    /// <summary>
    /// Строит менеджер из уже загруженной галактики; предупреждения загрузки
    /// переходят в <see cref="ManifestWarnings"/>.
    /// </summary>
    public static GameWorldManager FromLoadedGalaxy(
        LoadedGalaxy galaxy,
        float deltaTime = DefaultDeltaTime,
        bool enableCollisions = true,
        bool includeDisabledSectors = false,
        IReadOnlyCollection<WorldObjectKey>? completedRestorationObjects = null,
        ILivingPaintContactSink? livingPaintContactSink = null,
        F2GameAdapterOptions? f2Adapter = null)
    {
        ArgumentNullException.ThrowIfNull(galaxy);
        var selected = galaxy.SelectSectors(includeDisabledSectors);
        return new GameWorldManager(
            galaxy.Manifest,
            selected,
            deltaTime,
            enableCollisions,
            includeDisabledSectors,
            completedRestorationObjects,
            livingPaintContactSink,
            f2Adapter)
        { ManifestWarnings = galaxy.Warnings };
    }

    /// <summary>
    /// <see cref="LocationConfig"/> стартового сектора, прочитанный из manifest-файла
    /// и файла сектора относительно <paramref name="configsDirectory"/>.
    /// </summary>
    public static LocationConfig LoadStartSectorConfig(string galaxyFilePath,
        string configsDirectory)
    {
        var fullPath = Path.GetFullPath(galaxyFilePath);
        var manifest = LoadGalaxyManifest(fullPath);
        ValidateManifest(manifest);

        // First cannot throw here, because ValidateManifest has just confirmed the start sector is
        // present.
        var entry = manifest.Sectors.First(s => s.SectorId == manifest.StartSectorId);
        return LoadSectorEntry(fullPath, configsDirectory, entry);
    }

    static LocationConfig LoadSectorEntry(
        string manifestFullPath,
        string configsRoot,
        GalaxySectorEntry entry)
    {
        if (string.IsNullOrWhiteSpace(entry.File))
            throw new ArgumentException(
                $"Galaxy manifest '{manifestFullPath}': у enabled-сектора {entry.SectorId} " +
                "пустое поле file.",
                nameof(entry));

        // The sector file is resolved against configsRoot, not against the manifest's own
        // directory.
        var sectorPath = Path.GetFullPath(Path.Combine(configsRoot, entry.File));
        var location = SectorConfigLoader.LoadFromFile(sectorPath);

        // A missing sector section compares as null and fails too; the message then prints "null".
        if (location.Sector?.SectorId != entry.SectorId)
            throw new ArgumentException(
                $"Galaxy manifest '{manifestFullPath}': sectorId={entry.SectorId} в манифесте " +
                $"не совпадает с sector.sectorId={location.Sector?.SectorId.ToString() ?? "null"} в файле '{sectorPath}'.",
                nameof(entry));

        return location;
    }

    /// <summary>
    /// Значения env-переменной: 1/true/on/yes — включить; 0/false/off/no, пустое — выключить.
    /// Опечатка вроде `U2_GATES_ALL_OPEN=yse` не должна молча оставлять режим выключенным,
    /// поэтому нераспознанное значение отвергается.
    /// </summary>
    static bool ResolveBooleanEnv(string variableName)
    {
        var value = Environment.GetEnvironmentVariable(variableName);
        if (string.IsNullOrWhiteSpace(value)) return false;
        // The value is trimmed and lower-cased, so " YES " is accepted. Anything unrecognised
        // throws, which stops startup.
        return value.Trim().ToLowerInvariant() switch
        {
            "1" or "true" or "on" or "yes" => true,
            "0" or "false" or "off" or "no" => false,
            _ => throw new ArgumentException(
                $"Переменная окружения {variableName}='{value}' не распознана. "
                + "Допустимо: 1/true/on/yes (включено), 0/false/off/no (выключено), пусто (выключено). "
                + "Опечатка не должна молча выключать режим — сервер не стартует."),
        };
    }

    /// <summary>
    /// Включён ли многосекторный режим (<c>U2_MULTI_SECTOR</c>); пустое или
    /// отсутствующее значение — выключен.
    /// </summary>
    public static bool ResolveMultiSectorEnabled() => ResolveBooleanEnv(MultiSectorEnvVar);

    /// <summary>
    /// Открыты ли все ворота (<c>U2_GATES_ALL_OPEN</c>); пустое или отсутствующее
    /// значение — выключено.
    /// </summary>
    public static bool ResolveGatesAllOpenEnabled() => ResolveBooleanEnv(GatesAllOpenEnvVar);

    /// <summary>Мир загруженного сектора; для незагруженного — <see cref="ArgumentException"/>.</summary>
    public GameWorld GetWorld(int sectorId)
    {
        if (!_worlds.TryGetValue(sectorId, out var world))
            throw new ArgumentException(
                $"Sector {sectorId} is not loaded (loaded: {string.Join(", ", _worlds.Keys)}).",
                nameof(sectorId));
        return world;
    }

    /// <summary>Материализует станцию по ключу в мире её сектора; ключ должен быть ключом станции.</summary>
    public bool MaterializeStation(WorldObjectKey key)
    {
        if (key.Kind != WorldObjectKind.Station)
            throw new ArgumentException($"Ключ {key} не является ключом станции.", nameof(key));
        return GetWorld(key.SectorId).MaterializeStation(key.LocalId);
    }

    /// <summary>
    /// Активирует ворота по ключу и, если у них есть ребро маршрута, ворота на другом
    /// конце ребра. Возвращает затронутые секторы.
    /// </summary>
    public IReadOnlyCollection<int> ActivateGatePair(WorldObjectKey key)
    {
        if (key.Kind != WorldObjectKind.Gate)
            throw new ArgumentException($"Ключ {key} не является ключом Ворот.", nameof(key));

        // A HashSet, so a gate edge back into its own sector still reports that sector once.
        var affected = new HashSet<int> { key.SectorId };

        var local = GetWorld(key.SectorId);
        // The local gate is activated before the edge is looked up, so if the far sector is not
        // loaded, GetWorld throws after the local side has already changed.
        local.ActivateGate(key.LocalId);

        if (Router.TryGetEdge(key.SectorId, key.LocalId, out var edge))
        {
            GetWorld(edge.ToSectorId).ActivateGate(edge.ToJumpPointId);
            affected.Add(edge.ToSectorId);
        }

        return affected;
    }

    public void Initialize()
    {
        // Порядок стабилен: секторы по возрастанию ключей.
        foreach (var world in _worlds.Values)
        {
            world.Initialize();
        }
    }

    public void Execute()
    {
        // Each sector runs on the same step; the clock advances only after every world has
        // executed it. An exception leaves the step uncommitted.
        var step = Clock.PrepareNextStep();
        Execute(step);
        Clock.Commit(step);
    }

    public void ValidateStep(SimulationStepContext step)
    {
        foreach (var world in _worlds.Values)
        {
            world.ValidateStep(step);
        }
    }

    public void Execute(SimulationStepContext step)
    {
        // Every world validates the step before any of them executes, so one failing sector stops
        // the tick before the others mutate state.
        ValidateStep(step);
        foreach (var world in _worlds.Values)
        {
            world.Execute(step);
        }
    }

    /// <summary>Очистка после тика — в том же отсортированном порядке секторов, что и <see cref="Execute()"/>.</summary>
    public void Cleanup()
    {
        foreach (var world in _worlds.Values)
        {
            world.Cleanup();
        }
    }

    public void TearDown()
    {
        foreach (var world in _worlds.Values)
        {
            world.TearDown();
        }
    }

    static GalaxyConfig LoadGalaxyManifest(string fullPath)
    {
        // Checking for a directory first gives a clearer error than the generic not-found message.
        if (Directory.Exists(fullPath))
            throw new ArgumentException(
                $"Galaxy manifest path is a directory, not a file: '{fullPath}'.",
                nameof(fullPath));

        if (!File.Exists(fullPath))
            throw new ArgumentException(
                $"Galaxy manifest file not found: '{fullPath}'.",
                nameof(fullPath));

        GalaxyConfig? manifest;
        try
        {
            using var fs = File.OpenRead(fullPath);
            manifest = JsonSerializer.Deserialize<GalaxyConfig>(fs, ConfigJson.Options);
        }
        catch (JsonException ex)
        {
            throw new ArgumentException(
                $"Galaxy manifest parse error in '{fullPath}': {ex.Message} " +
                $"(JSON path: {ex.Path ?? "?"}, line: {ex.LineNumber?.ToString(CultureInfo.InvariantCulture) ?? "?"}).",
                nameof(fullPath), ex);
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            throw new ArgumentException(
                $"Galaxy manifest read error for '{fullPath}': {ex.Message}",
                nameof(fullPath), ex);
        }

        // A file containing a bare JSON null deserializes to null rather than throwing.
        return manifest
            ?? throw new ArgumentException(
                $"Galaxy manifest file '{fullPath}' contains JSON null instead of a manifest object.",
                nameof(fullPath));
    }

    static void ValidateManifest(GalaxyConfig manifest)
    {
        // Only schema version 1 is accepted; any other value, including 0 from an omitted field,
        // is rejected.
        if (manifest.SchemaVersion != 1)
            throw new ArgumentException(
                $"Galaxy manifest '{manifest.GalaxyId}': schemaVersion={manifest.SchemaVersion} " +
                "не поддерживается (ожидается 1).",
                nameof(manifest));

        if (manifest.Sectors is not { Length: > 0 })
            throw new ArgumentException(
                $"Galaxy manifest '{manifest.GalaxyId}': пустой список sectors.",
                nameof(manifest));

        var seen = new HashSet<int>();
        foreach (var entry in manifest.Sectors)
        {
            if (entry is null)
                throw new ArgumentException(
                    $"Galaxy manifest '{manifest.GalaxyId}': null-элемент в sectors.",
                    nameof(manifest));

            // Duplicates are rejected so that the sectorId can safely serve as the world key.
            if (!seen.Add(entry.SectorId))
                throw new ArgumentException(
                    $"Galaxy manifest '{manifest.GalaxyId}': дубликат sectorId={entry.SectorId}.",
                    nameof(manifest));
        }

        var start = manifest.Sectors.FirstOrDefault(s => s.SectorId == manifest.StartSectorId);
        if (start is null)
            throw new ArgumentException(
                $"Galaxy manifest '{manifest.GalaxyId}': startSectorId={manifest.StartSectorId} " +
                "отсутствует в списке sectors.",
                nameof(manifest));

        // A disabled start sector is rejected even though includeDisabledSectors could load it.
        if (!start.Enabled)
            throw new ArgumentException(
                $"Galaxy manifest '{manifest.GalaxyId}': стартовый сектор {manifest.StartSectorId} " +
                "выключен (enabled=false) — спавн нового пилота невозможен.",
                nameof(manifest));
    }
}

/// <summary>
/// Режим запуска: путь к manifest-файлу галактики, многосекторный режим и
/// открытие всех ворот. Формируется <see cref="BootModeResolver.Resolve"/>.
/// </summary>
public sealed record BootMode(
    string GalaxyPath,
    bool MultiSectorEnabled,
    bool GatesAllOpen)
{
    /// <summary>
    /// Мир одного сектора для консольной оболочки.
    /// </summary>
    /// <param name="location">Конфиг сектора.</param>
    /// <param name="deltaTime">Фиксированный шаг тика.</param>
    /// <param name="f2Adapter">Опциональные настройки адаптера мира.</param>
    public static GameWorld CreateConsoleWorld(
        LocationConfig location,
        float deltaTime,
        F2GameAdapterOptions? f2Adapter = null) =>
        new(location, deltaTime, f2Adapter: f2Adapter);

    /// <summary>
    /// Менеджер миров из уже загруженной галактики. Требует многосекторного режима;
    /// при <see cref="GatesAllOpen"/> загружаются и выключенные секторы.
    /// </summary>
    public GameWorldManager CreateWorldManager(
        LoadedGalaxy galaxy,
        float deltaTime = GameWorldManager.DefaultDeltaTime,
        bool enableCollisions = true,
        F2GameAdapterOptions? f2Adapter = null)
    {
        // Fails fast so a single-sector boot cannot build the multi-sector container by accident.
        if (!MultiSectorEnabled)
            throw new InvalidOperationException(
                $"Контейнер комнат требует {GameWorldManager.MultiSectorEnvVar}=on.");

        // GatesAllOpen doubles as the switch for loading disabled sectors, so gates leading into
        // them have worlds to land in.
        return GameWorldManager.FromLoadedGalaxy(
            galaxy,
            deltaTime,
            enableCollisions: enableCollisions,
            includeDisabledSectors: GatesAllOpen,
            f2Adapter: f2Adapter);
    }
}

/// <summary>
/// Резолв <see cref="BootMode"/> из аргументов командной строки и переменных окружения.
/// </summary>
public static class BootModeResolver
{
    /// <summary>
    /// Путь манифеста — <see cref="LocationSelector.ResolveGalaxyFilePath"/>;
    /// многосекторный режим — <see cref="GameWorldManager.ResolveMultiSectorEnabled"/>;
    /// все ворота открыты при флаге `--gates-all-open` или
    /// <see cref="GameWorldManager.ResolveGatesAllOpenEnabled"/>.
    /// </summary>
    public static BootMode Resolve(string[] args, WorldContentRoot root)
    {
        ArgumentNullException.ThrowIfNull(args);
        // Resolves the path first, so retired options and env vars fail before boolean env values
        // are checked.
        var galaxyPath = LocationSelector.ResolveGalaxyFilePath(args, root);
        var multiSector = GameWorldManager.ResolveMultiSectorEnabled();
        var gatesByEnv = GameWorldManager.ResolveGatesAllOpenEnabled();
        // Matched only as the exact bare token; a form like "--gates-all-open=false" is not
        // recognised. The flag or the env var alone enables the mode.
        var gatesByFlag = args.Any(a =>
            a.Equals("--gates-all-open", StringComparison.OrdinalIgnoreCase));

        return new BootMode(
            galaxyPath,
            multiSector,
            gatesByFlag || gatesByEnv);
    }
}
