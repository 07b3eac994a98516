using System.Collections.ObjectModel;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using ALRALOR.Server.Config;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.Sky.V7.Contracts;
using ALRALOR.Shared.Sky.V7.Identity;
using ALRALOR.Shared.Sky.V7.Serialization;
using ALRALOR.Tools.SkyBake;

namespace ALRALOR.Server.Sky;

/// <summary>Ошибка загрузки sky-каталога. Сервер стартует только на уже ПРОВЕРЕННОМ каталоге: плохие v7-данные — это ошибка деплоя, а не runtime-состояние.</summary>
public sealed class SkyCatalogException : Exception
{
    public SkyCatalogException(string message, Exception? inner = null) : base(message, inner) { }
}

/// <summary>Sky-биндинг сектора: ключ рецепта, ревизия каталога, версия схемы и хэш каноничных байт входа.</summary>
public readonly record struct SkyBinding(
    int SectorId,
    string RecipeKey,
    string CatalogRevision,
    int SchemaVersion,
    SkyV7InputHash InputHash);

/// <summary>Один загруженный v7-сектор: рецепт плюс каноничные байты входа (те самые, чей хэш уезжает в биндинге).</summary>
public sealed class SkyCatalogEntry
{
    private readonly byte[] _bytes;

    public int SectorId { get; }
    public string RecipeKey { get; }
    public SkyV7Input Input { get; }
    /// <summary>Каноничные байты входа — единственный формат, что едет по проводу и попадает в хэш.</summary>
    public ReadOnlyMemory<byte> CanonicalBytes => _bytes;
    public SkyV7InputHash InputHash { get; }

    internal SkyCatalogEntry(int sectorId, string recipeKey, SkyV7Input input, byte[] bytes, SkyV7InputHash hash)
    {
        SectorId = sectorId;
        RecipeKey = recipeKey;
        Input = input;
        _bytes = bytes;
        InputHash = hash;
    }
}

/// <summary>
/// Серверный sky-каталог: ОДИН канонический v7-формат на всех.
/// Catalog-revision — детерминированный хэш набора (sectorId, recipeKey, inputHash); добавление,
/// удаление или перепечатка любого сектора даёт новую ревизию.
/// </summary>
public sealed class SkyCatalog
{
    /// <summary>Упор SkyInputs-сообщения (65 536 байт). Каталог не грузится, если входы сектора с его гейт-соседями в него не влезают.</summary>
    public const int MaxInputsMessageBytes = 65_536;
    /// <summary>Грубая оценка оверхеда записи SkyInputs: SkySectorInputProto-тег + длина + биндинг.</summary>
    public const int EntryOverheadBytes = 64;
    /// <summary>Грубая оценка оверхеда самого SkyInputs-сообщения.</summary>
    public const int MessageOverheadBytes = 512;
    /// <summary>Верхняя оценка размера хэша входа.</summary>
    public const int HashBytesUpperBound = 64;
    /// <summary>Доменный префикс материала ревизии.</summary>
    private const string RevisionDomain = "U2.SKY.V7.CATALOG\0";

    private readonly SortedDictionary<int, SkyCatalogEntry> _entries;
    /// <summary>Исходящие гейт-соседи сектора (без петель), без повторов, по возрастанию.</summary>
    private readonly Dictionary<int, int[]> _neighbours;

    /// <summary>Детерминированный хэш набора sky-каталога (домен + per-entry (sectorId, recipeKey, inputHash)), упорядоченный по sectorId.</summary>
    public string Revision { get; }
    /// <summary>Все v7-секторы каталога, по возрастанию.</summary>
    public IReadOnlyList<int> SectorIds { get; }

    private SkyCatalog(SortedDictionary<int, SkyCatalogEntry> entries,
        Dictionary<int, int[]> neighbours)
    {
        _entries = entries;
        _neighbours = neighbours;
        // SectorIds is a snapshot in ascending key order, and the constructor relies on entries
        // not being changed afterwards.
        SectorIds = new ReadOnlyCollection<int>(entries.Keys.ToList());
        Revision = ComputeRevision(entries.Values);
    }

    /// <summary>Запись сектора с его рецептом и каноничными байтами; false — у сектора нет каталожной записи.</summary>
    public bool TryGetEntry(int sectorId, out SkyCatalogEntry entry)
        => _entries.TryGetValue(sectorId, out entry!);

    /// <summary>Биндинг сектора (ключ рецепта + ревизия + версия схемы + хэш входа). false — у сектора нет sky.</summary>
    public bool TryGetBinding(int sectorId, out SkyBinding binding)
    {
        if (!_entries.TryGetValue(sectorId, out var entry))
        {
            binding = default;
            return false;
        }
        // Every binding carries the revision of the whole catalog, so changing any one sector
        // changes the binding of all sectors.
        binding = new SkyBinding(entry.SectorId, entry.RecipeKey, Revision, entry.Input.SchemaVersion, entry.InputHash);
        return true;
    }

    /// <summary>Входы сектора (первым) и его гейт-соседей, у которых есть запись. [] — у сектора нет записи.</summary>
    public IReadOnlyList<SkyCatalogEntry> InputsForSectorAndNeighbours(int sectorId)
    {
        if (!_entries.TryGetValue(sectorId, out var centre))
        {
            return Array.Empty<SkyCatalogEntry>();
        }
        // The centre sector always comes first; Load's error message skips one item to list only
        // the neighbours.
        var list = new List<SkyCatalogEntry> { centre };
        if (_neighbours.TryGetValue(sectorId, out var nids))
        {
            foreach (var nid in nids)
            {
                // A gate neighbour without a catalog entry is left out silently rather than
                // raising an error.
                if (_entries.TryGetValue(nid, out var neighbour))
                {
                    list.Add(neighbour);
                }
            }
        }
        return list.AsReadOnly();
    }

    /// <summary>Грубая оценка размера SkyInputs-сообщения сектора + гейт-соседей: сумма каноничных байт + запаса на хэш + строки ключа рецепта + оверхеда.</summary>
    public int EstimatedInputsMessageBytes(int sectorId)
        => MessageOverheadBytes + InputsForSectorAndNeighbours(sectorId).Sum(e =>
            e.CanonicalBytes.Length + Encoding.UTF8.GetByteCount(e.RecipeKey) +
            HashBytesUpperBound + EntryOverheadBytes);

    /// <summary>Строка для лога: число секторов, их id, ревизия.</summary>
    public string Describe()
        => $"sky v7 catalog: sectors={_entries.Count} [{string.Join(", ", _entries.Keys)}], " +
           $"revision={Revision}";

    private static string ComputeRevision(IEnumerable<SkyCatalogEntry> entries)
    {
        var material = new StringBuilder(RevisionDomain);
        // Entries are sorted by SectorId here even though a SortedDictionary already supplies them
        // in order, so the revision does not depend on the order of the argument.
        foreach (var entry in entries.OrderBy(e => e.SectorId))
        {
            // Newline separators and the NUL-terminated domain prefix keep the fields from running
            // together, for example sector 1 with key "23" versus sector 12 with key "3".
            material.Append(entry.SectorId.ToString(CultureInfo.InvariantCulture)).Append('\n')
                .Append(entry.RecipeKey).Append('\n')
                .Append(entry.InputHash.Value).Append('\n');
        }
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(material.ToString()));
        // SHA-256 gives 32 bytes, so the revision is always 64 lowercase hex characters; an empty
        // catalog still hashes the domain prefix alone.
        return Convert.ToHexString(digest).ToLowerInvariant();
    }

    /// <summary>Загружает sky-каталог галактики из её v7-директории в контент-корне мира.</summary>
    /// <param name="root">Контент-корень мира: через него резолвятся и читаются все sky-файлы.</param>
    /// <param name="manifest">Манифест галактики (id и секторы).</param>
    /// <param name="router">Роутер галактики — его гейт-рёбра задают соседей.</param>
    /// <param name="log">Лог-хук; null — не логировать.</param>
    /// <returns>Проверенный sky-каталог.</returns>
    public static SkyCatalog LoadForGalaxy(
        WorldContentRoot root, GalaxyConfig manifest, IGalaxyRouter router, Action<string>? log)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentNullException.ThrowIfNull(router);
        return Load(
            root.Resolve(PackageV7Directory(manifest.GalaxyId)),
            manifest.Sectors.Select(s => s.SectorId).ToArray(),
            router.Edges,
            log,
            path => SkyV7RecipeLoader.Load(
                root.Resolve(path),
                name => SkyRecipeJson.ResolvePackageReference(root, path, name),
                root.ReadBytes,
                root.FileExists),
            root);
    }

    /// <summary>Относительная v7-директория sky-файлов галактики: sky/{galaxyId}/v7; galaxyId — только строчная латиница, цифры и '-'.</summary>
    public static string PackageV7Directory(string galaxyId)
    {
        // Only lowercase ASCII letters, digits and '-' are allowed, so a galaxyId cannot contain
        // '/' or '.' and the path cannot leave sky/.
        if (string.IsNullOrEmpty(galaxyId)
            || galaxyId.Any(c => !char.IsAsciiLetterLower(c) && !char.IsAsciiDigit(c) && c != '-'))
        {
            throw new SkyCatalogException(
                $"sky v7 catalog: galaxyId '{galaxyId}' is not a directory name (lowercase latin, digits, '-').");
        }
        return "sky/" + galaxyId + "/v7";
    }

    /// <summary>Загружает и валидирует sky-каталог v7 из директории файловой системы.</summary>
    /// <param name="skyV7Directory">Путь к v7 sky-файлам галактики.</param>
    /// <param name="galaxySectorIds">Секторы галактики — файлы других секторов пропускаются.</param>
    /// <param name="edges">Гейт-рёбра — соседи строятся из них (исключая from==to).</param>
    /// <param name="log">Лог-хук; null — не логировать.</param>
    public static SkyCatalog Load(
        string skyV7Directory, IReadOnlyCollection<int> galaxySectorIds,
        IReadOnlyList<GalaxyEdge> edges, Action<string>? log)
        => Load(skyV7Directory, galaxySectorIds, edges, log, SkyV7RecipeLoader.Load, null);

    /// <summary>Проверяет v7-директорию галактики без сборки каталога: читает рецепты секторов и возвращает пути их файлов.</summary>
    public static IReadOnlyList<string> ValidateDirectory(
        WorldContentRoot root, string galaxyId, IReadOnlyCollection<int> sectorIds)
        => ReadRecipes(
            root.Resolve(PackageV7Directory(galaxyId)),
            sectorIds,
            root,
            path => SkyV7RecipeLoader.ReadPackageDefinition(path, root),
            recipe => recipe)
           .Select(t => t.Path)
           .ToArray();

    private static SkyCatalog Load(
        string skyV7Directory, IReadOnlyCollection<int> galaxySectorIds,
        IReadOnlyList<GalaxyEdge> edges, Action<string>? log,
        Func<string, SkyV7SectorFile> loadRecipe, WorldContentRoot? root)
    {
        ArgumentNullException.ThrowIfNull(galaxySectorIds);
        ArgumentNullException.ThrowIfNull(edges);
        log ??= static _ => { };
        // Neighbour lists are deduplicated and sorted so that the order of inputs, and therefore
        // message contents, does not depend on the order of the edges.
        var neighbours = edges
            .Where(e => e.FromSectorId != e.ToSectorId)  // петля — не сосед
            .GroupBy(e => e.FromSectorId)
            .ToDictionary(g => g.Key, g => g.Select(e => e.ToSectorId).Distinct().OrderBy(id => id).ToArray());

        var entries = new SortedDictionary<int, SkyCatalogEntry>();
        foreach (var (path, file) in ReadRecipes(skyV7Directory, galaxySectorIds, root, loadRecipe, f => f.Recipe))
        {
            var entry = LoadEntry(path, file);
            // Add throws on a duplicate key, but ReadRecipes has already rejected a second file
            // for the same sector, so this is not reached for that case.
            entries.Add(entry.SectorId, entry);
        }

        foreach (var sectorId in galaxySectorIds.Distinct().OrderBy(id => id))
        {
            // A galaxy sector without a file is only logged; the load still succeeds and that
            // sector has no binding.
            if (!entries.ContainsKey(sectorId))
            {
                // A sector without a v7 file simply has no binding and
                // the client keeps the current sky.
                log($"sky v7 catalog: sector {sectorId} has no v7 sky file — " +
                    $"no binding, the client keeps the current sky.");
            }
        }

        var catalog = new SkyCatalog(entries, neighbours);
        // Каталог не грузится, если входы какого-либо сектора с его гейт-соседями
        // не влезают в упор SkyInputs-сообщения.
        foreach (var sectorId in catalog.SectorIds)
        {
            var estimate = catalog.EstimatedInputsMessageBytes(sectorId);
            if (estimate > MaxInputsMessageBytes)
            {
                throw new SkyCatalogException(
                    $"sky v7 catalog: inputs of sector {sectorId} with its gate neighbours " +
                    $"[{string.Join(", ", catalog.InputsForSectorAndNeighbours(sectorId).Skip(1).Select(e => e.SectorId))}] " +
                    $"take up to {estimate} bytes, the message limit is {MaxInputsMessageBytes}.");
            }
        }
        return catalog;
    }

    private static IEnumerable<(string Path, T File)> ReadRecipes<T>(
        string directory, IReadOnlyCollection<int> galaxySectorIds, WorldContentRoot? root,
        Func<string, T> read, Func<T, SkySectorRecipeFile> sectorRecipe)
    {
        var ids = new HashSet<int>(galaxySectorIds);
        string[] files;
        try
        {
            files = root?.ListFiles(directory) ?? Directory.GetFiles(directory);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Нет каталога или он не читается — ошибка деплоя, как и плохой файл.
            throw new SkyCatalogException($"sky v7 catalog: cannot read {directory}: {ex.Message}", ex);
        }
        // Files are sorted with an ordinal comparison so that the pair named in a duplicate-sector
        // error is always the same, whatever order the file system lists them in.
        var paths = files
            .Where(file => Path.GetExtension(file) == ".json")
            .Select(root is null ? (Func<string, string>)(path => path) : root.ResolveRelative)
            .OrderBy(path => path, StringComparer.Ordinal);
        var claimed = new Dictionary<int, string>();
        foreach (var path in paths)
        {
            // Each file is fully read before its sector is checked, so an unreadable file from
            // another galaxy still makes the load fail.
            T file;
            try
            {
                file = read(path);
            }
            catch (Exception ex) when (ex is SkyRecipeException or IOException or UnauthorizedAccessException)
            {
                // Сообщение рецепта уже называет файл и код ошибки.
                throw new SkyCatalogException($"sky v7 catalog: {ex.Message}", ex);
            }
            var sectorId = sectorRecipe(file).SectorId;
            // Files belonging to sectors outside this galaxy are skipped and cannot cause a
            // duplicate error.
            if (!ids.Contains(sectorId)) continue;  // не сектор этой галактики
            // Имя v7-файла — ключ рецепта сектора (sky/<galaxy>/v7/<sectorKey>.json).
            var recipeKey = sectorRecipe(file).SectorKey;
            if (Path.GetFileNameWithoutExtension(path) != recipeKey)
            {
                throw new SkyCatalogException(
                    $"sky v7 catalog: {path} holds the recipe of '{recipeKey}', the file must be named {recipeKey}.json");
            }
            if (!claimed.TryAdd(sectorId, path))
            {
                throw new SkyCatalogException(
                    $"sky v7 catalog: sector {sectorId} claimed by both {claimed[sectorId]} and " +
                    $"{path}");
            }
            yield return (path, file);
        }
    }

    private static SkyCatalogEntry LoadEntry(string path, SkyV7SectorFile file)
    {
        var recipeKey = file.Recipe.SectorKey;
        byte[] bytes;
        try
        {
            // The hash is taken over these serialized bytes, not the file contents, so two files
            // that serialize the same way give the same hash.
            bytes = SkyV7InputCodec.Serialize(file.Input);
        }
        catch (Shared.Sky.V5.Serialization.SkySerializationException ex)
        {
            throw new SkyCatalogException($"sky v7 catalog: {path}: {ex.Code}: {ex.Message}", ex);
        }
        return new SkyCatalogEntry(
            file.Recipe.SectorId,
            recipeKey,
            file.Input,
            bytes,
            SkyV7InputHash.FromCanonicalBytes(bytes));
    }

    /// <summary>Пустой каталог (мир без sky): биндингов нет ни у какого сектора.</summary>
    public static SkyCatalog Empty { get; } =
        new(new SortedDictionary<int, SkyCatalogEntry>(), new Dictionary<int, int[]>());
}
