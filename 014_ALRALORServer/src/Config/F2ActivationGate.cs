/*
 * Reads a JSON activation file and decides whether F2 runs in runtime mode, runs in qualification
 * mode, or stays off. Open reads the config, reads the qualification arguments, checks the
 * protocol number, checks both pinned SHA-256 digests, loads the profile tree with its history,
 * resolves the starter presets and matches the catalog commit. It returns an F2Activation holding
 * the verified catalog bytes, and F2Activation later turns them into world options once sectors
 * are known. ValidatePackageDefinitions repeats these checks without loading the world and records
 * every accepted file in a caller-owned set. Each loader reads through a WorldContentRoot when one
 * is given, and from disk otherwise.
 */
using Microsoft.Extensions.Logging;
using ALRALOR.Server.Personal;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.Network;
using ALRALOR.Shared.PowerThermal;
using ALRALOR.Shared.PowerThermal.Flight;
using ALRALOR.Shared.Ships;

namespace ALRALOR.Server.Config;

/// <summary>Открытый шлюз F2: конфигурация активации, режим профилей, каталог профилей
/// и закреплённые байты каталога станционных услуг.</summary>
public sealed class F2Activation
{
    /// <summary>
    /// Passed as the requested mode to F2GameAdapterOptions.FromCatalog on every CreateWorldOptions
    /// call, whatever Use is.
    /// </summary>
    public const string RequestedMode = "Normal";
    /// <summary>
    /// These are the exact bytes whose digest Open compared with the pin. CreateWorldOptions hands
    /// the same bytes to F2StationServiceCatalog.Load, together with the pin again.
    /// </summary>
    private readonly byte[] _serviceCatalogBytes;
    /// <summary>
    /// Cache of one descriptor package per (ProfileId, Revision) pair. Descriptor fills it on first
    /// request and reuses the entry afterwards.
    /// </summary>
    private readonly Dictionary<(string, string), F2ShipDescriptorPackage> _descriptors = new();

    /// <summary>
    /// Built by F2ActivationGate.Open only after the protocol, digest, preset and authorization
    /// checks have passed.
    /// </summary>
    internal F2Activation(
        F2ActivationConfig config,
        F2ProfileUse use,
        bool qualification,
        F2ShipProfileCatalog profiles,
        byte[] serviceCatalogBytes)
    {
        Config = config;
        Use = use;
        Qualification = qualification;
        Profiles = profiles;
        _serviceCatalogBytes = serviceCatalogBytes;
        // Persistence shares this activation's profile catalog and use. The lambda reads the clock
        // each time it is invoked, returning Unix milliseconds, so no timestamp is fixed at
        // construction.
        Persistence = new F2PersonalPersistence(profiles, use,
            () => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    }

    public F2ActivationConfig Config { get; }

    public F2ProfileUse Use { get; }

    public bool Qualification { get; }

    public F2ShipProfileCatalog Profiles { get; }

    public F2PersonalPersistence Persistence { get; }

    /// <summary>Загружает закреплённый каталог услуг в контексте секторов мира и собирает
    /// параметры игрового адаптера F2.</summary>
    public F2GameAdapterOptions CreateWorldOptions(IEnumerable<LocationConfig> sectors)
    {
        // A null sector list fails before any catalog work starts.
        ArgumentNullException.ThrowIfNull(sectors);
        F2StationServiceCatalog catalog;
        try
        {
            // The validation context depends on the world's sectors, which is why the catalog is
            // loaded here rather than in Open.
            var context = F2StationServiceCatalogLoader.Context(sectors, Profiles, Use);
            catalog = F2StationServiceCatalog.Load(_serviceCatalogBytes, Config.ServiceCatalogSha256, Use, context);
        }
        catch (F2FlightRefusalException error)
        {
            // The flight refusal is rewrapped as an activation exception, so IsStartupFailure
            // still treats it as a startup failure. The message names the mode that was refused.
            throw new F2ActivationException(
                "каталог услуг не допущен для " + Use + ": " + error.Message, error);
        }
        // Each call creates a fresh runtime store. Descriptor is passed as a method group, so
        // descriptor packages stay cached for the lifetime of this activation across calls.
        return F2GameAdapterOptions.FromCatalog(new F2ShipRuntimeStore(), Profiles, Use,
            Config.Environment, RequestedMode, Descriptor, catalog);
    }

    private F2ShipDescriptorPackage Descriptor(F2FlightProfile profile)
    {
        // Example: two requests for profile "a" at revision 3 share the key ("a", 3), so the
        // package is built once. Revision 4 of the same profile gets its own entry.
        var key = (profile.ProfileId, profile.Revision);
        if (!_descriptors.TryGetValue(key, out var package))
            _descriptors[key] = package = F2ShipDescriptorWire.Package(profile, Use, null);
        return package;
    }
}

/// <summary>Шлюз F2: обязательный файл активации f2-activation.json с закреплёнными sha256
/// манифеста профилей кораблей и каталога станционных услуг. enabled=true — рабочий режим F2;
/// enabled=false вместе с аргументом --f2-qualification и подтверждением, равным commit
/// каталога услуг, — квалификационный режим на candidate-данных; enabled=false без флага —
/// F2 не включается.</summary>
public static class F2ActivationGate
{
    /// <summary>
    /// Resolved against the content root by DefaultPath, and also used as the path label for schema
    /// checks in ValidatePackageDefinitions.
    /// </summary>
    public const string FileName = "f2-activation.json";
    public const string QualificationArg = "--f2-qualification";
    /// <summary>
    /// The commit follows the "=" directly, as in "--f2-qualification-ack=&lt;commit&gt;".
    /// ReadQualification slices it off after this prefix.
    /// </summary>
    public const string QualificationAckPrefix = "--f2-qualification-ack=";
    private const string ManifestLabel = "manifest профилей";
    private const string CatalogLabel = "каталога услуг";
    /// <summary>
    /// ReadConfig accepts any whole number from 1 to uint.MaxValue. RequireProtocol then rejects
    /// every value other than this one, but only when F2 would actually run.
    /// </summary>
    private const uint ProtocolBuild = 31;
    /// <summary>
    /// Closed uses this as the exact key set of the top-level object. An extra key, a missing key
    /// or a null value is an error, and the ordinal comparer makes key names case-sensitive.
    /// </summary>
    private static readonly HashSet<string> TopFields = new(new[]
    {
        "schemaVersion", "enabled", "profileManifestSha256",
        "serviceCatalogSha256", "protocol", "environment",
    }, StringComparer.Ordinal);
    /// <summary>
    /// Exact key set of the environment object, enforced by Closed in the same way as TopFields.
    /// </summary>
    private static readonly HashSet<string> EnvironmentFields = new(new[]
    { "temperatureK", "externalHeatingW", "externalCoolingW", "source" }, StringComparer.Ordinal);

    /// <summary>Путь файла активации в корне содержимого мира.</summary>
    public static string DefaultPath(WorldContentRoot root = null)
        => (root ?? WorldContentRoot.FromEnvironment()).Resolve(FileName);

    // Ошибки шлюза, означающие отказ запуска.
    internal static bool IsStartupFailure(Exception error)
        => error is F2ActivationException or F2FlightRefusalException;

    /// <summary>Проверяет структуру, pin-контракты и целостность F2, не загружая мир.
    /// `processed` намеренно не очищается: корневой контракт файлов обязан учесть каждый
    /// отдельно принятый JSON-файл дерева профилей или каталога услуг.</summary>
    internal static void ValidatePackageDefinitions(
        WorldContentRoot content,
        IEnumerable<string> serviceFiles,
        ISet<string> processed,
        System.Collections.Generic.IReadOnlyDictionary<string, ShipAssemblyProfileReference> ships,
        System.Collections.Generic.IReadOnlyList<FixedShipPreset> presets,
        System.Collections.Generic.IReadOnlyCollection<StationAddress> stations,
        string[] args)
    {
        // Сначала схема файла активации и pin-значения, затем аргументы запуска.
        var activation = WorldContentPackageValidator.Get("schema", FileName, () => ReadConfig(
            FileName, content, structureOnly: true));
        // Каждый pin проверяется отдельно: ошибка указывает на файл, чей sha256 не сходится.
        var pinReasons = new[]
        {
            ("f2-ship-profiles/manifest.json", activation.ProfileManifestSha256),
            ("f2-services/station-services.json", activation.ServiceCatalogSha256),
        };
        // Each pin gets its own check, so a mismatch is reported against the file whose bytes
        // differ.
        foreach (var pin in pinReasons)
        {
            var path = pin.Item1;
            var expected = pin.Item2;
            // The label is picked by comparing the path. Any path other than the manifest path
            // gets the catalog label.
            var label = path == "f2-ship-profiles/manifest.json" ? ManifestLabel : CatalogLabel;
            WorldContentPackageValidator.Check("consistency", path, () =>
                RequirePinnedDigest(label, path, content.ReadBytes(path), expected));
        }
        // A null argument array is treated as empty, which gives (false, null) without throwing.
        var qualification = WorldContentPackageValidator.Get("consistency", FileName,
            () => ReadQualification(args ?? Array.Empty<string>()));
        // The protocol is only enforced when F2 would start. A disabled file with no qualification
        // flag may carry any protocol number from 1 upward.
        if (activation.Enabled || qualification.qualification)
            WorldContentPackageValidator.Check("consistency", FileName,
                () => RequireProtocol(activation));
        // The activation file and the active manifest are marked before the tree is loaded. Once
        // marked, the directory scan below skips them.
        processed.Add(FileName);
        processed.Add("f2-ship-profiles/manifest.json");
        // With structureOnly true, the tree is checked for structure only. Every profile file the
        // manifest actually reads is added to processed as a path relative to the content root.
        var profiles = LoadProfileTree(content.Resolve("f2-ship-profiles"), content,
            structureOnly: true, readProfile: file => processed.Add(
                WorldContentPackageValidator.Relative(content, file)));
        processed.Add("f2-ship-profiles/history/manifest.json");
        // Add returns true only for paths not yet seen. Only top-level JSON files that no manifest
        // read get a standalone schema check, so stray files are still validated.
        foreach (var directory in new[] { "f2-ship-profiles", "f2-ship-profiles/history" })
        {
            foreach (var file in content.EnumerateFiles(directory, recursive: false)
                         .Where(file => Path.GetExtension(file) == ".json"))
            {
                var path = WorldContentPackageValidator.Relative(content, file);
                if (processed.Add(path))
                    WorldContentPackageValidator.Check("schema", path,
                        () => F2ShipProfileCatalog.ValidateProfileDefinition(content.ReadText(path)));
            }
        }
        // Каждая ссылка корабля на профиль обязана находиться в активном manifest.
        foreach (var ship in ships)
        {
            var reference = ship.Value;
            // A ship with no profile reference is not expected to appear in the manifest.
            if (reference is null)
                continue;
            // DefinesHull receives the profile id, the revision and the ship key, so the profile
            // must exist at that exact revision and also define the hull.
            WorldContentPackageValidator.Check("consistency", "f2-ship-profiles/manifest.json",
                () => WorldContentPackageValidator.Require(
                    profiles.DefinesHull(reference.ProfileId, reference.ProfileRevision, ship.Key),
                    $"Для {ship.Key} не найден профиль {reference.ProfileId}@{reference.ProfileRevision}."));
        }
        foreach (var path in serviceFiles)
            WorldContentPackageValidator.Check("schema", path, () =>
            {
                var parsed = F2JsonTree.Parse(content.ReadText(path));
                // Каталог станционных услуг в рабочем режиме проверяется как Normal,
                // всё остальное — как Qualification.
                var use = activation.Enabled && path == "f2-services/station-services.json" && !qualification.qualification
                    ? F2ProfileUse.Runtime : F2ProfileUse.Qualification;
                profiles.ValidateServiceDefinitions(parsed, stations, presets, use);
                // Only the station catalog carries the commit that the acknowledgement must match,
                // and it is only checked in qualification mode.
                if (path == "f2-services/station-services.json" && qualification.qualification)
                    RequireAcknowledgement(qualification.ack,
                        F2StationServiceCatalog.RequireAuthorization(parsed, use));
            });
    }

    /// <summary>Загружает активный каталог профилей и архив history и сверяет историю с
    /// активным манифестом. Без корня содержимого рабочая загрузка идёт напрямую из
    /// каталога.</summary>
    private static F2ShipProfileCatalog LoadProfileTree(
        string directory,
        WorldContentRoot root,
        bool structureOnly,
        Action<string> readProfile = null)
    {
        var manifestPath = Path.Combine(directory, F2ShipProfileLoader.ManifestFileName);
        var archiveDirectory = Path.Combine(directory, "history");
        var archiveManifestPath = Path.Combine(
            archiveDirectory, F2ShipProfileLoader.ManifestFileName);
        // A runtime load without a content root loads the active directory directly and returns.
        // The history archive is neither loaded nor compared on this path.
        if (!structureOnly && root is null)
            return F2ShipProfileLoader.LoadFromDirectory(directory, structureOnly: false);
        // The active tree and the history archive load through the same loader. Each is recorded
        // under the relative path of its own manifest.
        var profiles = WorldContentPackageValidator.Get("schema", WorldContentPackageValidator.Relative(root, manifestPath), () =>
            F2ShipProfileLoader.LoadFromDirectory(directory, root, structureOnly, readProfile));
        var archive = WorldContentPackageValidator.Get("schema", WorldContentPackageValidator.Relative(root, archiveManifestPath), () =>
            F2ShipProfileLoader.LoadFromDirectory(
                archiveDirectory, root, structureOnly, readProfile));
        // The active catalog is returned only after its history has been checked against the
        // archive.
        WorldContentPackageValidator.Check("consistency",
            WorldContentPackageValidator.Relative(root, archiveManifestPath), () => profiles.ValidateHistoryAgainst(archive));
        return profiles;
    }

    /// <summary>Открывает шлюз по путям корня содержимого: enabled=false без флага
    /// квалификации — null, enabled=true — рабочий режим F2, enabled=false с
    /// --f2-qualification и подтверждённым commit — квалификационный.</summary>
    public static F2Activation Open(string[] args, WorldContentRoot root, ILogger logger)
        => Open(args, DefaultPath(root), F2ShipProfileLoader.DefaultDirectory(root),
            F2StationServiceCatalogLoader.DefaultPath(root), logger, root);

    /// <summary>
    /// Returns null when F2 is off, and otherwise either a checked activation or an
    /// F2ActivationException. Refusals raised inside the try block are converted into that
    /// exception.
    /// </summary>
    public static F2Activation Open(
        string[] args,
        string configPath,
        string profilesDirectory,
        string serviceCatalogPath,
        ILogger logger,
        WorldContentRoot root = null)
    {
        ArgumentNullException.ThrowIfNull(args);
        // The config is read before anything else, so a missing or malformed activation file fails
        // startup even when F2 would stay off.
        var config = ReadConfig(configPath, root);
        // Throws when only one of the flag and the acknowledgement is present.
        var (qualification, ack) = ReadQualification(args);
        // Файл активации обязателен всегда; без enabled=true и без флага квалификации
        // F2 не включается.
        if (!config.Enabled && !qualification)
            return null;
        // The qualification flag wins over enabled=true: with both set, the mode is Qualification.
        var use = qualification ? F2ProfileUse.Qualification : F2ProfileUse.Runtime;
        RequireProtocol(config);
        var manifestPath = Path.Combine(profilesDirectory, F2ShipProfileLoader.ManifestFileName);
        if (!(root?.FileExists(manifestPath) ?? File.Exists(manifestPath)))
            throw new F2ActivationException("manifest профилей не найден: " + manifestPath);
        // The returned digest is kept only for the startup log line.
        var manifestSha256 = RequirePinnedDigest(
            ManifestLabel, manifestPath, root?.ReadBytes(manifestPath) ?? File.ReadAllBytes(manifestPath),
            config.ProfileManifestSha256);
        if (!(root?.FileExists(serviceCatalogPath) ?? File.Exists(serviceCatalogPath)))
            throw new F2ActivationException("каталог услуг не найден: " + serviceCatalogPath);
        // Байты каталога услуг закреплены отдельно: подмена каталога сообщается как
        // расхождение его sha256.
        var catalogBytes = root?.ReadBytes(serviceCatalogPath) ?? File.ReadAllBytes(serviceCatalogPath);
        var catalogSha256 = RequirePinnedDigest(
            CatalogLabel, serviceCatalogPath, catalogBytes, config.ServiceCatalogSha256);
        F2ShipProfileCatalog profiles;
        try
        {
            profiles = LoadProfileTree(
                profilesDirectory, root, structureOnly: false);
            // Стартовые пресеты обязаны разрешаться в профили выбранного режима.
            foreach (var ship in FixedShipPresets.CreateStarter("activation")
                ?? throw new F2ActivationException(
                    "реестр стартовых пресетов не загружен до шлюза"))
            {
                // The resolved profile is discarded; the call is made only to require that each
                // starter preset resolves in the chosen mode.
                profiles.Resolve(ship.PresetId, ship.PresetRevision, ship.HullId, use);
            }
            // RequireAuthorization checks the catalog's authorization for the chosen use and
            // returns its commit string, which qualification mode compares with the
            // acknowledgement.
            var commit = F2StationServiceCatalog.RequireAuthorization(
                F2JsonTree.Parse(ConfigUtf8.Decode(catalogBytes, serviceCatalogPath)), use);
            if (qualification)
                RequireAcknowledgement(ack, commit);
        }
        catch (F2FlightRefusalException error)
        {
            // The refusal code is put into the message so the failed startup shows which rule
            // refused.
            throw new F2ActivationException(
                "данные F2 не допущены для " + use + ": " + error.Code + " " + error.Message, error);
        }
        // Only the first 12 characters of each 64-character digest are logged. In qualification
        // mode, the acknowledged commit is logged instead.
        if (qualification)
            logger?.LogWarning("F2 КВАЛИФИКАЦИОННЫЙ РЕЖИМ: candidate-данные (commit {Commit}) с разрешением Qualification — evidence помечается candidate data, выпуск этим не подтверждается", ack);
        else
            logger?.LogInformation(
                "F2 включён: профили {Manifest}, каталог услуг {Catalog}, протокол {Protocol}, среда {Temperature} K",
                manifestSha256[..12], catalogSha256[..12], config.Protocol, config.Environment.temperatureK);
        return new F2Activation(config, use, qualification, profiles, catalogBytes);
    }

    private static void RequireProtocol(F2ActivationConfig config)
    {
        // Example: a file with protocol 30 fails with "30 ≠ 31". Protocol 31 passes.
        if (config.Protocol != ProtocolBuild)
            throw new F2ActivationException("протокол файла активации " + config.Protocol +
                                            " ≠ протоколу сборки " + ProtocolBuild);
    }

    private static string RequirePinnedDigest(string label, string path, byte[] bytes, string expected)
    {
        // Общий sha256-хелпер каталога профилей.
        var actual = F2ShipProfileCatalog.Sha256(bytes);
        // Plain string equality is used, so the case of the computed digest must match the
        // lowercase hex that Hex requires in the file.
        if (actual != expected)
            throw new F2ActivationException($"sha256 {label} '{path}' {actual} ≠ закреплённому {expected}");
        return actual;
    }

    /// <summary>Читает аргументы квалификации: флаг и подтверждение commit задаются только
    /// вместе, один без другого — ошибка.</summary>
    private static (bool qualification, string ack) ReadQualification(string[] args)
    {
        // The flag must match exactly; variants such as a different case or a trailing "=" do not
        // count.
        var flag = Array.Exists(args,
            argument => string.Equals(argument, QualificationArg, StringComparison.Ordinal));
        // Only the first argument with the prefix is used. "--f2-qualification-ack=abc" gives
        // "abc", and a bare prefix gives an empty, non-null acknowledgement.
        var raw = Array.Find(args,
            argument => argument.StartsWith(QualificationAckPrefix, StringComparison.Ordinal));
        var ack = raw == null ? null : raw[QualificationAckPrefix.Length..];
        // Throws when exactly one of the two arguments is present. Both present gives (true, ack),
        // and neither gives (false, null).
        if (flag != (ack != null))
            throw new F2ActivationException(
                "квалификационный режим требует оба аргумента: " + QualificationArg +
                " и " + QualificationAckPrefix + "<commit пакета данных>");
        return (flag, ack);
    }

    /// <summary>Подтверждение квалификации обязано побайтно совпадать с commit каталога
    /// станционных услуг.</summary>
    private static void RequireAcknowledgement(string ack, string commit)
    {
        // The comparison is ordinal, so commits differing only in letter case are rejected.
        if (!string.Equals(ack, commit, StringComparison.Ordinal))
            throw new F2ActivationException(
                "подтверждение квалификации " + ack + " ≠ commit пакета данных услуг " + commit);
    }

    public static F2ActivationConfig ReadConfig(
        string path,
        WorldContentRoot contentRoot = null,
        bool structureOnly = false)
    {
        // Файл читается через корень содержимого, если он задан, иначе с диска.
        if (!(contentRoot?.FileExists(path) ?? File.Exists(path)))
            throw new F2ActivationException("файл активации не найден: " + path);
        object document;
        try
        {
            // Parse and read errors of any other type are wrapped, so callers see only
            // F2ActivationException from this method.
            document = F2JsonTree.Parse(contentRoot?.ReadText(path) ?? File.ReadAllText(path));
        }
        catch (Exception ex) when (ex is not F2ActivationException)
        {
            throw new F2ActivationException("файл активации не читается: " + ex.Message, ex);
        }

        // Closed returns the object only when it has exactly the TopFields keys with non-null
        // values, so the lookups below cannot miss a key.
        var o = Closed(document, TopFields, "activation");
        if (o["schemaVersion"] is not string schema || schema != "f2-activation/1")
            throw new F2ActivationException("неподдерживаемая schemaVersion файла активации");
        if (o["enabled"] is not bool enabled)
            throw new F2ActivationException("activation.enabled обязан быть bool");
        // Numbers arrive as double. 31.0 passes, while 31.5, 0 and NaN fail, and infinity fails
        // the upper bound. The uint cast below is therefore exact.
        if (o["protocol"] is not double protocolNumber || protocolNumber != Math.Truncate(protocolNumber) ||
            protocolNumber is < 1 or > uint.MaxValue)
            throw new F2ActivationException("activation.protocol обязан быть целым номером протокола");
        var env = Closed(o["environment"], EnvironmentFields, "activation.environment");
        var temperature = Number(env, "temperatureK");
        var heating = Number(env, "externalHeatingW");
        var cooling = Number(env, "externalCoolingW");
        // Structure-only validation lets a non-positive temperature through. Heating and cooling
        // only need to be finite, so negative values are accepted.
        if (!structureOnly && temperature <= 0)
            throw new F2ActivationException("activation.environment.temperatureK обязан быть > 0");
        // The source value is already known to be non-null, so the throw here only fires for a
        // non-string value such as a number.
        return new F2ActivationConfig
        {
            Enabled = enabled,
            Protocol = (uint)protocolNumber,
            ProfileManifestSha256 = Hex(o, "profileManifestSha256"),
            ServiceCatalogSha256 = Hex(o, "serviceCatalogSha256"),
            Environment = new GovernorEnvironmentV03
            {
                temperatureK = temperature, externalHeatingW = heating, externalCoolingW = cooling,
            },
            EnvironmentSource = env["source"] as string
                ?? throw new F2ActivationException("activation.environment.source обязан быть строкой"),
        };
    }

    /// <summary>
    /// Unknown keys are checked before missing ones. For example, {"enabled": true, "x": 1} fails
    /// on "x" first.
    /// </summary>
    private static IDictionary<string, object> Closed(object raw, HashSet<string> fields, string path)
    {
        if (raw is not IDictionary<string, object> o)
            throw new F2ActivationException(path + " обязан быть объектом");
        foreach (var key in o.Keys)
            if (!fields.Contains(key))
                throw new F2ActivationException("неизвестное поле " + path + "." + key);
        foreach (var field in fields)
            if (!o.ContainsKey(field) || o[field] == null)
                throw new F2ActivationException(path + "." + field + " отсутствует");
        return o;
    }

    private static double Number(IDictionary<string, object> o, string key)
    {
        // Rejects non-numbers and also NaN and infinities.
        if (o[key] is not double d || !double.IsFinite(d))
            throw new F2ActivationException("activation.environment." + key + " обязан быть конечным числом");
        return d;
    }

    private static string Hex(IDictionary<string, object> o, string key)
    {
        // Exactly 64 lowercase hex characters are required; an uppercase digest is rejected.
        if (o[key] is not string s || s.Length != 64 ||
            !s.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f'))
            throw new F2ActivationException("activation." + key + " обязан быть sha256 hex");
        return s;
    }
}

/// <summary>Загрузка каталога профилей кораблей F2 из каталога по его manifest.json.</summary>
internal static class F2ShipProfileLoader
{
    public const string ManifestFileName = "manifest.json";

    /// <summary>Каталог профилей кораблей в корне содержимого мира.</summary>
    public static string DefaultDirectory(WorldContentRoot root = null)
        => (root ?? WorldContentRoot.FromEnvironment()).Resolve("f2-ship-profiles");

    /// <summary>Загружает каталог профилей по manifest.json каталога; отсутствующий
    /// manifest — отказ UNKNOWN_PROFILE.</summary>
    public static F2ShipProfileCatalog LoadFromDirectory(
        string directory, WorldContentRoot root = null, bool structureOnly = false,
        Action<string> readProfile = null)
    {
        var manifestPath = Path.Combine(directory, ManifestFileName);
        // The missing manifest is reported as an UNKNOWN_PROFILE refusal, which Open and
        // CreateWorldOptions rewrap as activation exceptions.
        if (!(root?.FileExists(manifestPath) ?? File.Exists(manifestPath)))
            throw new F2FlightRefusalException(
                "UNKNOWN_PROFILE", "manifest профилей F2 не найден: " + manifestPath);
        // F2ShipProfileCatalog.Load receives the parsed manifest and a reader that fetches each
        // listed file through Read.
        return F2ShipProfileCatalog.Load(
            F2JsonTree.Parse(root?.ReadText(manifestPath) ?? File.ReadAllText(manifestPath)),
            file => Read(directory, file, root, readProfile),
            structureOnly);
    }

    private static byte[] Read(string directory, string file, WorldContentRoot root,
        Action<string> readProfile)
    {
        // One leading "history/" prefix (8 characters) is removed before the name check.
        // "history/a.json" passes as "a.json", while "history/x/a.json" and "../a.json" are
        // rejected.
        var name = file?.StartsWith("history/", StringComparison.Ordinal) == true ? file[8..] : file;
        if (string.IsNullOrWhiteSpace(name) || name.IndexOfAny(new[] { '/', '\\', ':' }) >= 0 ||
            name is "." or "..")
            throw new F2FlightRefusalException(
                "INVALID_PROFILE", "file записи manifest обязан быть именем файла в каталоге: " + file);
        // The path is built from the original entry, so a "history/" entry resolves into the
        // history subdirectory.
        var path = Path.Combine(directory, file);
        // A listed file that does not exist yields null, and Load decides how to treat it.
        // readProfile is not called for it.
        if (!(root?.FileExists(path) ?? File.Exists(path))) return null;
        // The callback receives the absolute path before the read.
        readProfile?.Invoke(Path.GetFullPath(path));
        return root?.ReadBytes(path) ?? File.ReadAllBytes(path);
    }
}

/// <summary>Путь, загрузка и контекст проверки каталога станционных услуг F2.</summary>
internal static class F2StationServiceCatalogLoader
{
    public const string FileName = "station-services.json";

    /// <summary>
    /// Uses the literal relative path rather than FileName.
    /// </summary>
    public static string DefaultPath(WorldContentRoot root = null)
        => (root ?? WorldContentRoot.FromEnvironment()).Resolve("f2-services/station-services.json");

    /// <summary>Читает каталог услуг с диска и проверяет его по закреплённому sha256;
    /// отсутствующий файл — отказ INVALID_SERVICE_CATALOG.</summary>
    public static F2StationServiceCatalog LoadFromFile(
        string path, string expectedSha256, F2ProfileUse use, F2StationServiceCatalogContext context)
    {
        // Reads only from disk, ignoring any content root.
        if (!File.Exists(path))
            throw new F2FlightRefusalException(
                "INVALID_SERVICE_CATALOG", "каталог услуг не найден: " + path);
        return F2StationServiceCatalog.Load(File.ReadAllBytes(path), expectedSha256, use, context);
    }

    /// <summary>Контекст проверки каталога услуг: станции секторов, корпуса и профили
    /// стартовых пресетов, точное разрешение профилей по ревизии и идентификаторы
    /// секторов.</summary>
    public static F2StationServiceCatalogContext Context(
        IEnumerable<LocationConfig> sectors,
        F2ShipProfileCatalog profiles,
        F2ProfileUse use)
    {
        ArgumentNullException.ThrowIfNull(sectors);
        ArgumentNullException.ThrowIfNull(profiles);
        // Locations without a sector are dropped and contribute neither stations nor sector ids.
        var sectorList = sectors.Where(s => s.Sector is not null).ToArray();
        var stations = sectorList.SelectMany(s => s.Sector!.Stations.Select(
            station => new StationAddress(s.Sector.SectorId, station.Id)));
        var ships = FixedShipPresets.CreateStarter("catalog")
            ?? throw new F2FlightRefusalException(
                "INVALID_SERVICE_CATALOG", "реестр стартовых пресетов не загружен");
        // ToArray forces every starter preset to resolve here, so a preset that fails in this mode
        // fails while the context is built.
        var closedProfiles = ships.Select(ship => profiles.Resolve(
            ship.PresetId, ship.PresetRevision, ship.HullId, use)).ToArray();
        return new F2StationServiceCatalogContext(
            stations,
            ships.Select(ship => ship.HullId),
            closedProfiles,
            // Catalog authorization resolves profiles by exact revision.
            (id, revision) => profiles.ResolveExact(
                id, revision, F2ProfileUse.Persistence),
            sectorList.Select(s => s.Sector.SectorId));
    }
}
