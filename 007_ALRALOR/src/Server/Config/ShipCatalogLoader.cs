/*
 * Loads ship JSON files into ShipConfig objects in two modes. Runtime mode, used by LoadFromFile,
 * LoadDirectory and LoadCatalogOrFail, resolves assembly-profile ships against F2 profiles and
 * runs full ShipValidator checks; its directory paths also register configs in ShipCatalog.
 * Structure mode, used by ParseStructure and ReadForStartup, skips profile resolution, runs
 * structure checks only and registers nothing. Directory reads load each .json file in ordinal
 * order and reject an empty folder or a repeated meta.id, and both startup paths require a ship
 * with id 'strizh'. Registration comes only after the whole directory has loaded, so one bad file
 * stops it before any config is registered.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.PowerThermal.Flight;
using ALRALOR.Shared.Ships;

namespace ALRALOR.Server.Config;

/// <summary>
/// Загружает файлы конфигурации кораблей (<c>configs/ships/*.json</c>) в
/// <see cref="ShipCatalog"/>. Контентный загрузчик; <c>U2.Server</c> не
/// играет роли инфраструктурной гавани из ADR-0028 (см. C1 Context) —
/// но консьюмит её (<see cref="ConfigJson"/>).
///
/// Семантическая валидация ОБЯЗАТЕЛЬНА (уровень загрузки, ADR-0054 п. 2):
/// синтаксически валидный конфиг, нарушающий рамки
/// (<see cref="ShipValidator"/> — GDD 9.2), отвергается.
/// </summary>
public static class ShipCatalogLoader
{
    /// <summary>
    /// Single-file runtime load with no registration; profilesDirectory is needed only if the file
    /// declares assemblyProfile.
    /// </summary>
    public static ShipConfig LoadFromFile(string path, string? profilesDirectory = null,
        WorldContentRoot? contentRoot = null)
    {
        return Load(path, profilesDirectory, contentRoot, runtime: true);
    }

    /// <summary>
    /// Разбор и структурная проверка: id таблицы, классификация, геометрия, узлы.
    /// Без моста в elevator. Для старта сервера и отдельного клиента.
    /// </summary>
    public static ShipConfig ParseStructure(string path, WorldContentRoot root)
    {
        return Load(path, null, root, runtime: false);
    }

    /// <summary>
    /// When runtime is false, an assembly ship is kept as declared and checked with
    /// ValidateStructure instead of the full validator.
    /// </summary>
    private static ShipConfig Load(string path, string? profilesDirectory,
        WorldContentRoot? contentRoot, bool runtime)
    {
        if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("Ship config path is empty.", nameof(path));
        var fullPath = contentRoot?.Resolve(path) ?? Path.GetFullPath(path);
        // Directory and existence checks go through the content root when one is given, otherwise
        // through the disk.
        if (contentRoot is null
            ? Directory.Exists(fullPath)
            : contentRoot.DirectoryExists(fullPath))
            throw new ArgumentException(
                $"Ship config path is a directory, not a file: '{fullPath}'.", nameof(path));
        if (contentRoot is null
            ? !File.Exists(fullPath)
            : !contentRoot.FileExists(fullPath))
            throw new ArgumentException($"Ship config file not found: '{fullPath}'.", nameof(path));

        ShipConfig? config;
        try
        {
            // Root content is read by the root; disk files are read whole as text.
            var json = contentRoot is null ? File.ReadAllText(fullPath) : contentRoot.ReadText(fullPath);
            var parsed = JsonNode.Parse(json);
            // Строгий opt-in: наличие assemblyProfile выбирает сборочный контракт.
            if (parsed is JsonObject assemblyObject && assemblyObject["assemblyProfile"] is not null)
            {
                // Runs on the raw object because it inspects which keys the author wrote in hull
                // and propulsion.
                ValidateAssemblyDeclaration(assemblyObject, fullPath);
                config = JsonSerializer.Deserialize<ShipConfig>(assemblyObject, ConfigJson.ShipAssemblyOptions);
            }
            else
            {
                // A top-level JSON null leaves config null, which is rejected below.
                config = parsed is null ? null : JsonSerializer.Deserialize<ShipConfig>(parsed, ConfigJson.Options);
            }
        }
        catch (JsonException ex)
        {
            throw new ArgumentException(
                $"Ship config parse error in '{fullPath}': {ex.Message} " +
                $"(JSON path: {ex.Path ?? "?"}, line: {ex.LineNumber?.ToString() ?? "?"}, " +
                $"byte: {ex.BytePositionInLine?.ToString() ?? "?"}).",
                nameof(path), ex);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new ArgumentException($"Ship config read error for '{fullPath}': {ex.Message}", nameof(path), ex);
        }

        if (config is null)
            throw new ArgumentException(
                $"Ship config file '{fullPath}' contains JSON null instead of a config object.",
                nameof(path));
        // Required nodes are checked before meta.id is read, since that read assumes Meta is
        // non-null.
        ValidateRequiredNodes(config, fullPath);
        if (string.IsNullOrWhiteSpace(config.Meta.Id))
            throw new ArgumentException(
                $"Ship config '{fullPath}': meta.id is empty or whitespace — a ship id is required.",
                nameof(path));
        // Resolution replaces config with the result of ApplyTo. It runs before ValidateSemantics,
        // so validation sees the resolved config.
        if (runtime && config.AssemblyProfile is not null)
            config = ResolveAssemblyAggregates(config, fullPath, profilesDirectory, contentRoot);
        ValidateSemantics(config, fullPath, runtime);
        return config;
    }

    /// <summary>
    /// Assembly ships must carry hull and propulsion as JSON objects and must not write dryMass_t,
    /// thrustForce_MN or accelerationAtDryMass_mps2. A key counts as written even when its value is
    /// null.
    /// </summary>
    private static void ValidateAssemblyDeclaration(JsonObject obj, string fullPath)
    {
        if (obj["hull"] is not JsonObject hull || obj["propulsion"] is not JsonObject propulsion)
        {
            throw new ArgumentException(
                $"Ship config '{fullPath}': assembly requires hull and propulsion objects.");
        }

        if (hull.ContainsKey("dryMass_t")
            || propulsion.ContainsKey("thrustForce_MN")
            || propulsion.ContainsKey("accelerationAtDryMass_mps2"))
        {
            throw new ArgumentException(
                $"Ship config '{fullPath}': assemblyProfile conflicts with authored mass/forces/acceleration.");
        }
    }

    /// <summary>
    /// Loads the whole F2 profile directory, takes the profile matching id and revision exactly for
    /// persistence use, and applies its assembly figures. Only F2FlightRefusalException is
    /// rewrapped with the ship path; other failures propagate as they are.
    /// </summary>
    private static ShipConfig ResolveAssemblyAggregates(
        ShipConfig config, string fullPath, string? profilesDirectory, WorldContentRoot? contentRoot)
    {
        var declaration = config.AssemblyProfile!;
        // A blank profiles directory is an error, not a fallback.
        if (string.IsNullOrWhiteSpace(profilesDirectory))
        {
            throw new ArgumentException(
                $"Ship config '{fullPath}': для assemblyProfile укажите каталог профилей F2 явно.",
                nameof(profilesDirectory));
        }

        try
        {
            var aggregate = F2ShipProfileLoader
                .LoadFromDirectory(contentRoot?.Resolve(profilesDirectory) ?? profilesDirectory, contentRoot)
                .ResolveExact(
                    declaration.ProfileId,
                    declaration.ProfileRevision,
                    F2ProfileUse.Persistence);
            return aggregate.Flight.AssemblyTtx.ApplyTo(config);
        }
        catch (F2FlightRefusalException ex)
        {
            throw new ArgumentException($"Ship config '{fullPath}': {ex.Message}", nameof(fullPath), ex);
        }
    }

    /// <summary>
    /// Each parent is checked before its children are read, so the first missing level is reported.
    /// For example, a missing propulsion reports 'propulsion', not 'propulsion.thrustForce_MN'.
    /// </summary>
    private static void ValidateRequiredNodes(ShipConfig config, string fullPath)
    {
        RequireNode(config.Meta, "meta", fullPath);
        RequireNode(config.Classification, "classification", fullPath);
        RequireNode(config.Geometry, "geometry", fullPath);
        RequireNode(config.Hull, "hull", fullPath);

        var propulsion = config.Propulsion;
        RequireNode(propulsion, "propulsion", fullPath);
        RequireNode(propulsion.ThrustForce_MN, "propulsion.thrustForce_MN", fullPath);
        RequireNode(propulsion.AccelerationAtDryMass_mps2, "propulsion.accelerationAtDryMass_mps2", fullPath);
        RequireNode(propulsion.AngularAcceleration_dps2, "propulsion.angularAcceleration_dps2", fullPath);

        var flightAssist = config.FlightAssist;
        RequireNode(flightAssist, "flightAssist", fullPath);
        RequireNode(flightAssist.CrewGLimit, "flightAssist.crewGLimit", fullPath);
        RequireNode(flightAssist.SpeedLimits_mps, "flightAssist.speedLimits_mps", fullPath);
        RequireNode(flightAssist.AngularSpeedLimits_dps, "flightAssist.angularSpeedLimits_dps", fullPath);

        var media = config.Media;
        RequireNode(media, "media", fullPath);
        RequireNode(media.Sprite, "media.sprite", fullPath);

        RequireNode(config.Meta.Name, "meta.name", fullPath);
        RequireNode(config.Meta.Manufacturer, "meta.manufacturer", fullPath);
        RequireNode(config.Meta.Version, "meta.version", fullPath);
        RequireNode(config.Classification.Type, "classification.type", fullPath);

        RequireNode(media.Sprite.Name, "media.sprite.name", fullPath);
    }

    /// <summary>
    /// Accepts any value as object; only null fails.
    /// </summary>
    private static void RequireNode(object? value, string node, string fullPath)
    {
        if (value is null)
            throw new ArgumentException(
                $"Ship config '{fullPath}': required node '{node}' is null.");
    }

    /// <summary>
    /// Старт сервера (ADR-0054 п. 5, Шаг D): грузит ВЕСЬ каталог кораблей и
    /// требует, чтобы П СПАВНИЛСЯ НА КАТАЛОЖНОМ ДЕФОЛТЕ <c>"strizh"</c>:
    /// запуск без configs/ships (или каталог без strizh) — ЯВНЫЙ fail-fast,
    /// не предупреждение и не старт на хардкод. Нечитаемый каталог — уже fail-fast
    /// (<see cref="LoadDirectory(string, string?, WorldContentRoot?)"/>), отсутствующий — тоже.
    /// </summary>
    /// <returns>Число загруженных конфигов (≥ 1).</returns>
    public static int LoadCatalogOrFail(
        string? shipsDir, string sourceLabel, string? profilesDirectory = null,
        WorldContentRoot? contentRoot = null)
    {
        // A null directory means no catalog was located, and this is fatal rather than a warning.
        if (shipsDir is null)
            throw new InvalidOperationException(
                "Ship catalog: директория каталога кораблей не найдена " +
                $"(источник: {sourceLabel}; cwd='{Directory.GetCurrentDirectory()}'). " +
                "Старт без каталога запрещён (ADR-0054 п. 5): игрок обязан спавниться на каталожном " +
                "'strizh', а не на fallback-профиле physics.json. " +
                "Лекарство: укажите --ships-dir=<путь к configs/ships> внутри U2_CONTENT_ROOT " +
                "или разверните configs/ships в выбранном пакете.");

        // Full runtime load of every file; a bad file, an empty folder or a duplicate id throws
        // before the default check.
        var configs = ReadDirectory(shipsDir, profilesDirectory, contentRoot, structureOnly: false);
        var loaded = configs.Count;
        // The default is found by meta.id, not by file name, so a strizh.json whose id is
        // 'strizh2' fails here.
        if (!ContainsDefault(configs))
        {
            throw new InvalidOperationException(
                $"Ship catalog: каталог '{Path.GetFullPath(shipsDir)}' загружен ({loaded} конфигов), но " +
                "дефолтный корабль 'strizh' в нём НЕ РЕЗОЛВИТСЯ " +
                "(файл пропущен/переименован?). Старт запрещён (ADR-0054 п. 5): без дефолта спавн тихо " +
                "ушёл бы на fallback-профиль physics.json. Лекарство: верните configs/ships/" +
                "strizh.json в каталог.");
        }

        // Reached only after the whole directory parsed and the default was found.
        return Register(configs);
    }

    /// <summary>
    /// Разбор каталога кораблей для старта: строгий элеватор по каждому файлу
    /// и требование дефолтного корабля для спавна П.
    /// </summary>
    public static IReadOnlyList<ShipConfig> ReadForStartup(
        string shipsDirectory, WorldContentRoot contentRoot)
    {
        // Structure-only read: no profile resolution and no registration, and duplicate ids raise
        // ConfigConsistencyException.
        var configs = ReadDirectory(shipsDirectory, null, contentRoot, structureOnly: true);
        if (!ContainsDefault(configs))
        {
            throw new ConfigConsistencyException(
                "consistency",
                "Каталог должен содержать корабль 'strizh' для старта.");
        }

        return configs;
    }

    private static bool ContainsDefault(IReadOnlyList<ShipConfig> configs)
    {
        // Exact, case-sensitive comparison of meta.id with 'strizh'.
        return configs.Any(config =>
            config.Meta.Id == "strizh");
    }

    /// <summary>Загрузить весь каталог + дефолтный профиль F2 из корня (ADR-0047 D2).</summary>
    public static int LoadDirectory(WorldContentRoot root)
    {
        // Ships come from the root's ships folder and profiles from the F2 default directory under
        // the same root.
        return LoadDirectory(
            root.Resolve("ships"),
            F2ShipProfileLoader.DefaultDirectory(root),
            root);
    }

    /// <returns>Число загруженных конфигов.</returns>
    public static int LoadDirectory(string dirPath, string? profilesDirectory = null, WorldContentRoot? contentRoot = null)
    {
        // Full runtime load followed by registration; unlike LoadCatalogOrFail, no default ship is
        // required.
        return Register(ReadDirectory(dirPath, profilesDirectory, contentRoot, false));
    }

    private static IReadOnlyList<ShipConfig> ReadDirectory(string dirPath, string? profilesDirectory,
        WorldContentRoot? contentRoot, bool structureOnly)
    {
        if (string.IsNullOrWhiteSpace(dirPath)) throw new ArgumentException("Ships directory path is empty.", nameof(dirPath));
        var fullDir = contentRoot?.Resolve(dirPath) ?? Path.GetFullPath(dirPath);
        if (contentRoot is null ? !Directory.Exists(fullDir) : !contentRoot.DirectoryExists(fullDir))
            throw new ArgumentException(
                $"Ships directory not found: '{fullDir}'.", nameof(dirPath));

        // With a root, the root's listing is filtered by the exact extension .json; on disk only
        // the top-level folder is searched.
        var files = contentRoot?.EnumerateFiles(fullDir)
                        .Where(static file => Path.GetExtension(file) == ".json")
                        .ToArray()
                    ?? Directory.GetFiles(fullDir, "*.json", SearchOption.TopDirectoryOnly);
        // Ordinal sorting fixes the load order. If a.json and b.json both declare id 'x', b.json
        // is the one reported as the duplicate.
        var ordered = files.OrderBy(static f => f, StringComparer.Ordinal).ToArray();
        if (ordered.Length == 0)
            throw new ArgumentException(
                $"Ships directory '{fullDir}' contains no *.json ship configs — --ships-dir must point at a " +
                "directory with at least one ship config (typo?).",
                nameof(dirPath));

        // Ids compare ordinally, so 'Strizh' and 'strizh' count as different ships.
        var seenIds = new HashSet<string>(StringComparer.Ordinal);
        var registered = new List<ShipConfig>(ordered.Length);
        foreach (var file in ordered)
        {
            // Structure-only reads load with runtime false; all other reads load in runtime mode
            // with profiles.
            var config = Load(file, profilesDirectory, contentRoot, !structureOnly);
            var id = config.Meta.Id;
            if (!seenIds.Add(id))
            {
                if (structureOnly)
                    throw new ConfigConsistencyException("consistency", $"Повторный meta.id '{id}' в '{file}'.");
                throw new ArgumentException(
                    $"Ships directory '{fullDir}': duplicate ship Meta.Id='{id}' " +
                    $"(file '{file}') — ship ids must be unique across the directory.",
                    nameof(dirPath));
            }

            registered.Add(config);
        }

        return registered;
    }

    private static int Register(IReadOnlyList<ShipConfig> registered)
    {
        // Registers in sorted order; the returned count is the number of configs passed in.
        foreach (var config in registered)
            ShipCatalog.Register(config);
        return registered.Count;
    }

    /// <summary>
    /// Runtime loads use the full ShipValidator check and structure loads use ValidateStructure;
    /// all errors are joined into one message.
    /// </summary>
    private static void ValidateSemantics(ShipConfig config, string fullPath, bool runtime)
    {
        var result = runtime ? ShipValidator.Validate(config) : ShipValidator.ValidateStructure(config);
        if (!result.IsValid)
            throw new ArgumentException(
                $"Ship config '{fullPath}' (id='{config.Meta?.Id}') failed validation: " +
                $"{string.Join("; ", result.Errors)}.",
                nameof(config));
    }
}
