using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ALRALOR.Shared.Config;

namespace ALRALOR.Server.Config;

/// <summary>
/// Корень пакета контента мира: каталог, в котором лежат <c>configs/</c> и паспорт
/// <c>world-content.json</c>. Все пути конфигов резолвятся внутри <see cref="ConfigsDirectory"/>.
/// Снимок (<see cref="IsSnapshot"/>) отдаёт файлы из памяти, прочитанные один раз при открытии пакета.
/// </summary>
public sealed class WorldContentRoot
{
    /// <summary>Переменная окружения с каталогом пакета.</summary>
    public const string EnvVar = "U2_CONTENT_ROOT";

    private readonly IReadOnlyDictionary<string, byte[]>? _files;

    /// <summary>Каталог пакета (содержит configs/).</summary>
    public string DirectoryPath { get; }

    /// <summary>Каталог configs/ пакета.</summary>
    public string ConfigsDirectory { get; }

    /// <summary>True — файлы читаются из неизменяемого снимка пакета.</summary>
    public bool IsSnapshot => _files != null;

    public WorldContentRoot(string packageDirectory)
        : this(packageDirectory, null)
    {
    }

    private WorldContentRoot(string packageDirectory, IReadOnlyDictionary<string, byte[]>? files)
    {
        if (string.IsNullOrWhiteSpace(packageDirectory))
            throw new ArgumentException($"{EnvVar}: каталог пакета контента не задан.", nameof(packageDirectory));
        DirectoryPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(packageDirectory));
        ConfigsDirectory = Path.Combine(DirectoryPath, "configs");
        _files = files;
    }

    /// <summary>Корень из <c>U2_CONTENT_ROOT</c>; без переменной или без configs/ — ошибка.</summary>
    public static WorldContentRoot FromEnvironment()
    {
        var value = Environment.GetEnvironmentVariable(EnvVar);
        if (string.IsNullOrWhiteSpace(value))
            throw new ArgumentException($"{EnvVar} не задана: укажите каталог пакета контента (с configs/ и world-content.json).");
        var root = new WorldContentRoot(value);
        if (!Directory.Exists(root.ConfigsDirectory))
            throw new ArgumentException($"{EnvVar}='{value}': нет каталога configs/ пакета контента.");
        return root;
    }

    /// <summary>Снимок пакета: указанные файлы (полные пути внутри configs/) отдаются из памяти.</summary>
    internal static WorldContentRoot Snapshot(string packageDirectory, IReadOnlyDictionary<string, byte[]> files)
        => new(packageDirectory, files);

    /// <summary>
    /// Полный путь внутри configs/: "x", "configs/x" или абсолютный путь внутри configs.
    /// Путь, выходящий за configs/, отвергается.
    /// </summary>
    public string Resolve(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            throw new ArgumentException($"Пустой путь внутри {EnvVar}.", nameof(path));
        var relative = path.Replace('\\', '/');
        string full;
        if (Path.IsPathRooted(path))
            full = Path.GetFullPath(path);
        else
        {
            if (relative.StartsWith("configs/", StringComparison.Ordinal))
                relative = relative["configs/".Length..];
            full = Path.GetFullPath(Path.Combine(ConfigsDirectory, relative));
        }
        full = Path.TrimEndingDirectorySeparator(full);
        if (full != ConfigsDirectory && !full.StartsWith(ConfigsDirectory + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            throw new ArgumentException(
                $"Путь '{path}' выходит за каталог configs пакета {EnvVar} ('{ConfigsDirectory}').", nameof(path));
        return full;
    }

    /// <summary>Путь относительно configs/ с разделителем '/'.</summary>
    public string ResolveRelative(string path)
        => Path.GetRelativePath(ConfigsDirectory, Resolve(path)).Replace(Path.DirectorySeparatorChar, '/');

    public bool FileExists(string path)
    {
        var full = Resolve(path);
        return _files?.ContainsKey(full) ?? File.Exists(full);
    }

    public bool DirectoryExists(string path)
    {
        var full = Resolve(path);
        if (_files == null) return Directory.Exists(full);
        var prefix = full + Path.DirectorySeparatorChar;
        return full == ConfigsDirectory || _files.Keys.Any(key => key.StartsWith(prefix, StringComparison.Ordinal));
    }

    public byte[] ReadBytes(string path)
    {
        var full = Resolve(path);
        if (_files == null) return File.ReadAllBytes(full);
        return _files.TryGetValue(full, out var bytes)
            ? (byte[])bytes.Clone()
            : throw new FileNotFoundException($"Нет файла '{full}' в снимке пакета контента.", full);
    }

    /// <summary>Текст файла в строгом UTF-8.</summary>
    public string ReadText(string path)
    {
        var full = Resolve(path);
        return ConfigUtf8.Decode(ReadBytes(full), full);
    }

    /// <summary>Файлы каталога без подкаталогов (полные пути).</summary>
    public string[] ListFiles(string directory) => EnumerateFiles(directory, recursive: false).ToArray();

    /// <summary>Все файлы configs/ (полные пути), рекурсивно.</summary>
    public IEnumerable<string> EnumerateFiles() => EnumerateFiles(ConfigsDirectory, recursive: true);

    /// <summary>Файлы каталога (полные пути) без подкаталогов.</summary>
    public IEnumerable<string> EnumerateFiles(string directory) => EnumerateFiles(directory, recursive: false);

    public IEnumerable<string> EnumerateFiles(string directory, bool recursive)
    {
        var full = Resolve(directory);
        if (_files == null)
            return Directory.Exists(full)
                ? Directory.EnumerateFiles(full, "*", recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
                    .OrderBy(file => file, StringComparer.Ordinal).ToArray()
                : Array.Empty<string>();
        var prefix = full + Path.DirectorySeparatorChar;
        return _files.Keys
            .Where(key => key.StartsWith(prefix, StringComparison.Ordinal)
                && (recursive || key.IndexOf(Path.DirectorySeparatorChar, prefix.Length) < 0))
            .OrderBy(key => key, StringComparer.Ordinal)
            .ToArray();
    }
}
