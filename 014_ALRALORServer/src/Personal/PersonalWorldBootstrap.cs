/*
 * Builds the personal world before the server starts. The galaxy config is loaded and deep-cloned,
 * the mandatory baseline is read, validated and projected onto it, and then the save file, if one
 * exists, is parsed and laid over the top. Each failure takes one path: abort with the file
 * untouched, move the file to a timestamped backup (only when the player opted in), or rename it
 * to a timestamped corrupt copy. In the last two cases, and when no save exists, the world starts
 * fresh from the baseline. The result bundles the galaxy, a state service whose writer targets the
 * same state path, and whether the save was used.
 */
using System.Globalization;
using System.Text.Json;
using ALRALOR.Server.Config;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.Personal;

namespace ALRALOR.Server.Personal;

/// <summary>Результат подготовки личного мира до старта сервера.</summary>
public sealed record PersonalWorldBootstrapResult(
    LoadedGalaxy Galaxy,
    PersonalWorldStateService State,
    bool LoadedFromSave)
{
    /// <summary>
    /// Builds one log line describing the start. Sectors whose Sector is null are skipped, and
    /// gates are ordered by the ordinal string of their key, so identical worlds always produce
    /// identical text.
    /// </summary>
    public string DescribeStartup()
    {
        var gates = Galaxy.Sectors
            .Where(sector => sector.Sector is not null)
            .SelectMany(sector => sector.Sector!.JumpPoints
                .Select(gate => (Key: WorldObjectKey.Gate(sector.Sector.SectorId, gate.JumpPointId), gate.Condition)))
            .OrderBy(pair => pair.Key.ToString(), StringComparer.Ordinal)
            .Select(pair => $"{pair.Key}={pair.Condition}");
        // Discovered keys are also sorted ordinally, while the count printed beside them comes
        // straight from the state.
        var discovered = State.DiscoveredObjects
            .OrderBy(key => key, StringComparer.Ordinal);

        return $"Personal world: source={(LoadedFromSave ? "save" : "baseline")}; " +
               $"gates [{string.Join(", ", gates)}]; " +
               $"discovered={State.DiscoveredObjects.Count} [{string.Join(", ", discovered)}]; " +
               $"wallet={State.Wallet.CreditsBalance}; ftueCompleted={State.PlayerSeed.FtueCompleted}";
    }
}

/// <summary>
/// The public Load delegates to the path-based overload, which loads the galaxy and delegates in
/// turn to the galaxy-based overload, where all the real work happens.
/// </summary>
public static class PersonalWorldBootstrap
{
    /// <summary>
    /// F2/P2c: узлы сохранения проверяются при разборе считанного файла состояния.
    /// <para>
    /// <paramref name="startNewGameOverUnverifiableSave"/> — ТОЛЬКО выбор игрока: непроверяемое
    /// сохранение переезжает в резервную копию, мир поднимается из baseline. Без этого выбора
    /// старт отменяется, файл не трогается.
    /// </para>
    /// </summary>
    public static PersonalWorldBootstrapResult Load(
        string galaxyPath,
        string baselinePath,
        string statePath,
        Action<string>? warning = null,
        F2PersonalPersistence? f2 = null,
        bool startNewGameOverUnverifiableSave = false)
        => Load(galaxyPath, baselinePath, statePath, warning, MoveToQuarantine, null, f2, startNewGameOverUnverifiableSave, null);

    /// <summary>Внутренняя перегрузка для тестов без побочных эффектов на файловой системе.</summary>
    internal static PersonalWorldBootstrapResult Load(
        string galaxyPath,
        string baselinePath,
        string statePath,
        Action<string>? warning,
        Action<string, string> quarantineMover,
        Func<string, byte[]>? stateFileReader = null,
        F2PersonalPersistence? f2 = null,
        bool startNewGameOverUnverifiableSave = false,
        Action<string, string>? backupMover = null)
    {
        LoadedGalaxy galaxy;
        // Any galaxy loading failure is wrapped in PersonalStartupException so callers handle one
        // exception type; a PersonalStartupException that is already thrown passes through
        // unwrapped.
        try
        {
            galaxy = GalaxyConfigLoader.LoadFromFile(galaxyPath);
        }
        catch (Exception exception) when (exception is not PersonalStartupException)
        {
            throw new PersonalStartupException($"Не удалось загрузить регион Personal: {exception.Message}", exception);
        }

        // The argument order differs from this overload's own, so the movers and the reader are
        // passed by position to the matching parameters.
        return Load(galaxy, baselinePath, statePath, warning, f2, startNewGameOverUnverifiableSave, quarantineMover, stateFileReader, backupMover);
    }

    /// <summary>Внутренняя перегрузка для тестов без побочных эффектов на файловой системе.</summary>
    internal static PersonalWorldBootstrapResult Load(
        LoadedGalaxy galaxy,
        string baselinePath,
        string statePath,
        Action<string>? warning,
        F2PersonalPersistence? f2,
        bool startNewGameOverUnverifiableSave,
        Action<string, string>? quarantineMover = null,
        Func<string, byte[]>? stateFileReader = null,
        Action<string, string>? backupMover = null,
        WorldContentRoot? contentRoot = null)
    {
        // An explicit f2 wins; a content root alone yields a validation-only f2 instance.
        if (f2 is null && contentRoot is not null) f2 = F2PersonalPersistence.ForValidation(contentRoot);
        // Независимое клонирование (не «по ссылкам»): второй старт из того же объекта не должен видеть мутации первого.
        galaxy = new LoadedGalaxy(
            galaxy.Manifest,
            galaxy.Sectors
                .Select(sector => JsonSerializer.Deserialize<LocationConfig>(
                    JsonSerializer.SerializeToUtf8Bytes(sector, ConfigJson.Options),
                    ConfigJson.Options)!)
                .ToArray(),
            galaxy.Warnings);

        // Tests can swap in their own reader; otherwise the whole file is read in one call.
        var readStateFile = stateFileReader ?? File.ReadAllBytes;
        // The baseline is validated and applied before the save is touched, so a bad baseline
        // aborts the start without reading or moving the state file, and the save is always
        // overlaid on baseline values.
        var baseline = LoadBaseline(galaxy, baselinePath, contentRoot);
        PersonalGalaxyState.ApplyBaseline(galaxy, baseline);

        PersonalWorldStateDocument? document = null;
        var loadedFromSave = false;
        // Null here means only that the file or its directory is absent; other read errors have
        // already aborted the start.
        var stateBytes = ReadStateFileOrNullIfAbsent(statePath, readStateFile);
        if (stateBytes is not null)
        {
            try
            {
                document = F2PersonalPersistence.ParseSave(stateBytes, galaxy, warning, f2);
                PersonalGalaxyState.ApplySave(galaxy, document);
                // The flag is set only once both parsing and applying have succeeded; in every
                // recovery branch below it stays false.
                loadedFromSave = true;
            }
            catch (F2SaveUnverifiableException exception)
            {
                // Without the player's explicit choice the start aborts and the file stays exactly
                // where it is.
                if (!startNewGameOverUnverifiableSave)
                    throw PersonalStartupException.F2SaveUnverifiable(exception.Message + " Старт отменён, файл не тронут: игроку предлагается выбор.", exception);
                // Только решение игрока: файл переезжает в резервную копию переименованием
                // no-replace, corrupt-имя не присваивается.
                var backupPath = SetAsideAsBackup(statePath, backupMover ?? MoveToQuarantine, exception);
                warning?.Invoke($"Узлы F2 сохранения не проверяются ({exception.Message}). По выбору игрока файл перенесён в резервную копию '{backupPath}'. Мир поднят из baseline.");
                document = CreateFreshDocument(baseline, f2);
            }
            catch (Exception exception) when (exception is FuturePersonalStateVersionException or PersonalStateMigrationException)
            {
                // A newer schema version or a failed migration always aborts, even when the player
                // opted in, because rebuilding from the baseline would later overwrite that
                // progress.
                throw new PersonalStartupException(exception.Message + " Старт отменён, чтобы не затереть прогресс.", exception);
            }
            catch (Exception exception) when (exception is JsonException or InvalidDataException)
            {
                // Corrupt JSON or data needs no player decision: the file is renamed to a
                // ".corrupt-" copy, and the start aborts only if that rename fails.
                var quarantinePath = Quarantine(statePath, quarantineMover ?? MoveToQuarantine);
                warning?.Invoke($"Файл состояния повреждён и сохранён как '{quarantinePath}'. Причина: {exception.Message}. Мир поднят из baseline.");
                document = CreateFreshDocument(baseline, f2);
            }
        }

        // Reached with a null document only when no save file existed.
        document ??= CreateFreshDocument(baseline, f2);

        // The writer is bound to the same statePath that was read, so later saves replace the
        // original location (backup and corrupt copies keep their own names).
        var service = new PersonalWorldStateService(new PersonalStateWriter(statePath), document, galaxy, f2: f2);
        return new PersonalWorldBootstrapResult(galaxy, service, loadedFromSave);
    }

    /// <summary>Контент-общая выборка стартового узла (один код с <c>GameWorldManager</c>).</summary>
    public static LocationConfig SelectStartSector(LoadedGalaxy galaxy) => GameWorldManager.SelectStartSector(galaxy);

    /// <summary>
    /// The path is passed to validation only so that error messages can name the file.
    /// </summary>
    internal static PersonalBaselineDocument LoadBaseline(LoadedGalaxy galaxy, string path, WorldContentRoot? root)
    {
        var baseline = ReadBaseline(path, root);
        PersonalGalaxyState.ValidateBaseline(galaxy, baseline, path);
        return baseline;
    }

    /// <summary>Только чтение baseline без проекции в регион.</summary>
    internal static PersonalBaselineDocument ReadBaseline(string path, WorldContentRoot? root)
    {
        // With a content root, path resolution, the existence check and reading all go through the
        // root; without one, the plain file system and an absolute path are used.
        var fullPath = root?.Resolve(path) ?? Path.GetFullPath(path);
        var exists = root?.FileExists(fullPath) ?? File.Exists(fullPath);
        if (!exists)
        {
            throw new PersonalStartupException($"Обязательный Personal baseline не найден: '{fullPath}'. Старт отменён.");
        }

        PersonalBaselineDocument? baseline;
        try
        {
            // With a content root the root returns the text; otherwise the raw bytes are decoded
            // by ConfigUtf8.Decode before deserialization.
            var bytes = root?.ReadText(fullPath) ?? ALRALOR.Shared.Config.ConfigUtf8.Decode(File.ReadAllBytes(fullPath), fullPath);
            baseline = JsonSerializer.Deserialize<PersonalBaselineDocument>(
                bytes,
                PersonalBaselineJson.Options);
        }
        catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException)
        {
            throw new PersonalStartupException($"Personal baseline '{fullPath}' не читается: {exception.Message}. Старт отменён.", exception);
        }

        // A file containing the literal null deserializes without an exception, so it has to be
        // rejected explicitly.
        if (baseline is null)
        {
            throw new PersonalStartupException($"Personal baseline '{fullPath}' содержит JSON null. Старт отменён.");
        }
        return baseline;
    }

    /// <summary>F2/P2c: свежий мир без файла сохранения печатает checkpoint's на штатный пакет старта из каталога бандла.</summary>
    private static PersonalWorldStateDocument CreateFreshDocument(
        PersonalBaselineDocument baseline,
        F2PersonalPersistence? f2 = null)
    {
        // Starts from the schema-4 document; without an f2 instance that can initialize, that
        // document is returned unchanged.
        var document = CreateLegacyFreshDocument(baseline);
        if (f2 is null || !f2.CanInitialize)
            return document;
        // A single timestamp is taken and shared by every ship's checkpoint.
        var now = f2.NowUnixMs();
        foreach (var ship in document.Fleet.Ships)
        {
            // The package is resolved by preset id, revision and hull; a ship with no pose is
            // treated as not docked.
            var pkg = f2.Catalog.Resolve(ship.PresetId, ship.PresetRevision, ship.HullId, f2.Use);
            ship.F2 = F2ShipCheckpointData.From(f2.Initialize(pkg, ship.ShipInstanceId, ship.Pose?.Docked ?? false, now));
        }
        // Retired ships and the service ledger start empty, and the version is raised to 5 only on
        // this path.
        document.Fleet.RetiredShips = new List<RetiredShipData>();
        document.Fleet.ServiceLedger = new ALRALOR.Shared.Personal.F2ServiceLedger();
        document.SchemaVersion = 5;
        return document;
    }

    /// <summary>
    /// Gate conditions are copied into new objects and, like the discovered objects, sorted
    /// ordinally, so the same baseline always yields identical content; the fleet is the starter
    /// fleet.
    /// </summary>
    private static PersonalWorldStateDocument CreateLegacyFreshDocument(PersonalBaselineDocument baseline) => new()
    {
        SchemaVersion = 4,
        ContractSession = new ContractSessionData(),
        Fleet = OwnedFleetData.Starter("personal:primary"),
        ShipCosmetics = new List<PersonalShipCosmeticState>(),
        GateConditions = baseline.GateConditions
            .Select(g => new PersonalGateConditionState { Key = g.Key, Condition = g.Condition })
            .OrderBy(g => g.Key, StringComparer.Ordinal)
            .ToList(),
        DiscoveredObjects = baseline.DiscoveredObjects.OrderBy(x => x, StringComparer.Ordinal).ToList()
    };

    /// <summary>
    /// Because overwrite is false, an existing destination raises an IOException instead of being
    /// replaced, and the callers turn that into an aborted start.
    /// </summary>
    internal static void MoveToQuarantine(string source, string destination) => File.Move(source, destination, overwrite: false);

    /// <summary>
    /// Читает файл состояния без TOCTOU и не «карантинит» то, что не смогло даже прочитаться.
    /// </summary>
    private static byte[]? ReadStateFileOrNullIfAbsent(string statePath, Func<string, byte[]> readStateFile)
    {
        try
        {
            // Reading directly instead of checking existence first means the decision rests on a
            // single file-system call.
            return readStateFile(statePath);
        }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
        {
            // Only an absent file or directory counts as "no save".
            return null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Any other I/O or access error aborts the start: the file may exist, and a fresh
            // world must not be written over it.
            throw PersonalStartupException.StateFileUnreadable(
                $"Файл состояния '{statePath}' не удалось прочитать ({exception.GetType().Name}: {exception.Message}). " +
                "Отсутствие файла не подтверждено, поэтому мир не поднимается заново поверх него. Старт отменён, файл не тронут.",
                exception);
        }
    }

    /// <summary>
    /// Имя бэкапа: рядом со штатным состоянием, с отметкой времени UTC без случайных хвостов.
    /// <para>
    /// Если два бэкапа всё-таки получат одно имя — переименование их не перезапишет,
    /// и исключение остановит запуск.
    /// </para>
    /// </summary>
    internal static string BackupPath(string statePath, DateTimeOffset utcNow)
    {
        // The stamp runs from the four-digit year down to seven fractional-second digits (100-ns
        // ticks), with literal T and Z, and the full name becomes
        // "<statePath>.backup-<stamp>.json".
        var stamp = utcNow.ToString("yyyyMMdd'T'HHmmssfffffff'Z'", CultureInfo.InvariantCulture);
        return $"{statePath}.backup-{stamp}.json";
    }

    private static string SetAsideAsBackup(string statePath, Action<string, string> mover, Exception reason)
    {
        // The timestamp is taken at the moment of the move, so each call gets a new name unless
        // two calls land in the same tick.
        var backupPath = BackupPath(statePath, DateTimeOffset.UtcNow);
        try
        {
            mover(statePath, backupPath);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // The message carries both why the save was set aside and why the rename failed, and
            // the file is left in place.
            throw PersonalStartupException.SaveBackupFailed(
                $"Узлы F2 сохранения '{statePath}' не проверяются ({reason.Message}), и резервная копия не создана: " +
                $"не удалось переименовать файл в '{backupPath}' ({exception.Message}). " +
                "Новая игра не начата, файл оставлен на месте.",
                exception);
        }

        return backupPath;
    }

    private static string Quarantine(string statePath, Action<string, string> mover)
    {
        // Uses the same stamp format as BackupPath, but the name is "<statePath>.corrupt-<stamp>"
        // with no ".json" extension.
        var stamp = DateTimeOffset.UtcNow.ToString("yyyyMMdd'T'HHmmssfffffff'Z'", CultureInfo.InvariantCulture);
        var destination = statePath + ".corrupt-" + stamp;
        try
        {
            mover(statePath, destination);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A corrupt file that cannot be moved aside aborts the start instead of being
            // overwritten by a fresh world.
            throw new PersonalStartupException(
                $"Файл состояния '{statePath}' повреждён, и карантин невозможен: " +
                $"не удалось переименовать его в '{destination}' ({exception.Message}). " +
                "Старт отменён, файл оставлен на месте для разбора.",
                exception);
        }

        return destination;
    }
}

/// <summary>Стартовый мир, заданный редактором.</summary>
internal sealed class PersonalBaselineDocument
{
    /// <summary>Версия схемы baseline-документа.</summary>
    public int SchemaVersion { get; set; }
    /// <summary>
    /// Both string and list defaults matter only for objects built in code, because every property
    /// is required when reading from JSON.
    /// </summary>
    public string GalaxyId { get; set; } = string.Empty;
    public List<PersonalGateConditionState> GateConditions { get; set; } = new();
    public List<string> DiscoveredObjects { get; set; } = new();

    internal const int CurrentSchemaVersion = 1;
}

internal static class PersonalBaselineJson
{
    /// <summary>
    /// Built once and made read-only, so every read shares the same configuration.
    /// </summary>
    internal static JsonSerializerOptions Options { get; } = Create();

    private static JsonSerializerOptions Create()
    {
        var options = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            // Опечатка ключа (gaetConditions, discoveredObject) не выбрасывается молча:
            // неизвестному полю — исключение, и старт его называет.
            UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow,
            TypeInfoResolver = new System.Text.Json.Serialization.Metadata.DefaultJsonTypeInfoResolver()
        };

        // The cast always matches, since the resolver was assigned just above; it only serves to
        // reach the Modifiers list.
        if (options.TypeInfoResolver is System.Text.Json.Serialization.Metadata.DefaultJsonTypeInfoResolver resolver)
        {
            resolver.Modifiers.Add(type =>
            {
                // Every property of these two types is marked required, so a missing key raises a
                // JsonException, which ReadBaseline reports as an unreadable baseline.
                if (type.Type == typeof(PersonalBaselineDocument) || type.Type == typeof(PersonalGateConditionState))
                {
                    foreach (var property in type.Properties) property.IsRequired = true;
                }
            });
        }

        // Enums must be written by name; numeric values are rejected.
        options.Converters.Add(new System.Text.Json.Serialization.JsonStringEnumConverter(allowIntegerValues: false));
        // Locks the shared options so later code cannot change them after first use.
        options.MakeReadOnly();

        return options;
    }
}
