using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ALRALOR.Shared.Config;

namespace ALRALOR.Server.Config;

/// <summary>
/// Contract of launchable configuration package. Revision and hash are part of the artifact;
/// their location, the ambient revision and the presence of the Git are not.
/// </summary>
internal sealed record WorldContentLaunchProfile(
    string GalaxyPath,
    string ShipsDirectory,
    string? BaselinePath,
    bool NetworkMode,
    bool MultiSector,
    bool IncludeDisabled)
{
    public bool Personal => BaselinePath != null;

    /// <summary>
    /// Common room set for both Host implementations of a profile. Although the loader reads directly to
    /// snapshot, everything it gives out becomes immutable for the duration of the session and the paths are cut out.
    /// In K1, multi-sector delivers all active rooms; in K2 - the same registry, but along an open connection.
    /// </summary>
    public IEnumerable<LocationConfig> SelectRooms(LoadedGalaxy galaxy) =>
        MultiSector ? galaxy.SelectSectors(IncludeDisabled).Values : [GameWorldManager.SelectStartSector(galaxy)];

    /// <summary>Canonical set of profiles; personal comes only in pairs with a shared one.</summary>
    public static IEnumerable<WorldContentLaunchProfile> Supported(string galaxyPath, IEnumerable<string> baselinePaths)
    {
        yield return new(galaxyPath, "ships", null, false, false, false);
        yield return new(galaxyPath, "ships", null, true, false, false);
        yield return new(galaxyPath, "ships", null, true, true, false);
        yield return new(galaxyPath, "ships", null, true, true, true);

        // Profiles with a baseline are always network mode and never include disabled rooms.
        foreach (string baselinePath in baselinePaths)
        {
            yield return new(galaxyPath, "ships", baselinePath, true, false, false);
            yield return new(galaxyPath, "ships", baselinePath, true, true, false);
        }
    }
}

/// <param name="Revision">Exactly 40-character hexadecimal Git commit SHA-1.</param>
/// <param name="Sha256">Lowercase SHA-256 hexadecimal digest of all configs, including JSON Schema.</param>
public sealed record WorldContentPassport(string Revision, string Sha256);

/// <summary>Passport, scheme or/and domain validation reject the artifact as a whole.</summary>
public sealed class WorldContentPackageException : ArgumentException
{
    internal WorldContentPackageException(string category, string path, string reason, Exception? inner = null)
        : base($"[{category}] {path}: {reason}", inner)
    {
    }
}

/// <summary>
/// Immutable launchable configuration package. All inputs from the catalog and all mandatory domain are ready at construction;
/// an individual config is not read at load: an explicit path of the session reaches only the closed snapshot.
/// </summary>
public sealed class WorldContentPackage
{
    public const string PassportFileName = "world-content.json";

    public WorldContentPassport Passport { get; }
    internal WorldContentRoot Snapshot { get; }

    private WorldContentPackage(WorldContentPassport passport, WorldContentRoot snapshot)
    {
        Passport = passport;
        Snapshot = snapshot;
    }

    /// <summary>
    /// Explicit path only to the snapshot. <paramref name="path"/> is strictly in <see cref="Passport"/> revision;
    /// the source catalog session may already not exist or already be updated.
    /// </summary>
    public LoadedGalaxy LoadGalaxy(string path) =>
        GalaxyConfigLoader.LoadFromFile(path, Snapshot, false);

    /// <summary>
    /// Only the content of the document in the staging directory (the entire <c>configs/</c> tree) is copied;
    /// discovery, passport with revision and hash are created ONLY from this ready set together after it
    /// passes the contract of launchable domain.
    /// </summary>
    public static WorldContentPassport WriteStaging(WorldContentRoot export, string revision, string stagingDirectory)
    {
        // Only a full 40-character lowercase SHA is accepted. A short or uppercase revision is
        // rejected.
        if (!IsLowerHex(revision, 40))
        {
            throw new ArgumentException("revision должна быть полным 40-символьным lowercase Git SHA.", nameof(revision));
        }

        // Everything is read into memory first. The digest and the written files then come from
        // the same bytes, so a later change in the source tree cannot split them apart.
        var files = CaptureConfigs(export);
        var passport = new WorldContentPassport(revision, ComputeDigest(files));

        Directory.CreateDirectory(Path.Combine(stagingDirectory, "configs"));
        foreach (var (relativePath, bytes) in files)
        {
            var target = Path.Combine(stagingDirectory, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // CreateNew throws if the file already exists, so a staging directory that already
            // holds this content fails instead of being overwritten.
            using var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            output.Write(bytes);
        }

        // The passport is written only after every config file. It also uses CreateNew, so a
        // second run into the same directory fails here.
        using var passportStream = new FileStream(Path.Combine(stagingDirectory, PassportFileName),
            FileMode.CreateNew, FileAccess.Write, FileShare.None);
        JsonSerializer.Serialize(passportStream, new
        {
            revision,
            sha256 = passport.Sha256
        });

        return passport;
    }

    /// <summary>
    /// Opens the package at <paramref name="root"/>: reads the passport, captures every file of
    /// <c>configs/</c> once and checks the captured bytes against the passport digest. The result
    /// serves the captured bytes only.
    /// </summary>
    public static WorldContentPackage Read(WorldContentRoot root)
    {
        ArgumentNullException.ThrowIfNull(root);
        var passportPath = Path.Combine(root.DirectoryPath, PassportFileName);
        if (!File.Exists(passportPath))
            throw new WorldContentPackageException("passport", PassportFileName, "паспорт пакета отсутствует.");
        string revision, sha256;
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllBytes(passportPath));
            var passportRoot = document.RootElement;
            if (passportRoot.ValueKind != JsonValueKind.Object
                || passportRoot.EnumerateObject().Count() != 2
                || !passportRoot.TryGetProperty("revision", out var revisionNode)
                || !passportRoot.TryGetProperty("sha256", out var shaNode)
                || revisionNode.ValueKind != JsonValueKind.String
                || shaNode.ValueKind != JsonValueKind.String)
                throw new WorldContentPackageException("passport", PassportFileName, "ожидается объект {revision, sha256}.");
            revision = revisionNode.GetString()!;
            sha256 = shaNode.GetString()!;
        }
        catch (Exception exception) when (exception is JsonException or IOException)
        {
            throw new WorldContentPackageException("passport", PassportFileName, exception.Message, exception);
        }
        if (!IsLowerHex(revision, 40))
            throw new WorldContentPackageException("passport", PassportFileName, "revision должна быть полным 40-символьным lowercase Git SHA.");
        if (!IsLowerHex(sha256, 64))
            throw new WorldContentPackageException("passport", PassportFileName, "sha256 должен быть 64 lowercase hex.");

        var files = CaptureConfigs(root);
        var digest = ComputeDigest(files);
        if (digest != sha256)
            throw new WorldContentPackageException("passport", PassportFileName,
                $"sha256 паспорта {sha256} не совпадает с содержимым configs/ ({digest}).");
        var snapshot = WorldContentRoot.Snapshot(root.DirectoryPath, files.ToDictionary(
            file => Path.GetFullPath(Path.Combine(root.DirectoryPath, file.Key.Replace('/', Path.DirectorySeparatorChar))),
            file => file.Value,
            StringComparer.Ordinal));
        return new WorldContentPackage(new WorldContentPassport(revision, sha256), snapshot);
    }

    private static bool IsLowerHex(string value, int length) =>
        value.Length == length && value.All(c => c is (>= '0' and <= '9') or (>= 'a' and <= 'f'));

    /// <summary>
    /// Closed and rejected before any reads, any lost bytes instead of material (symbolic link/reparse point) or non-regular filenames.
    /// Relative paths are ordered in ordinal, regardless of the case and locale of the file system.
    /// </summary>
    private static SortedDictionary<string, byte[]> CaptureConfigs(WorldContentRoot root)
    {
        var configs = new DirectoryInfo(root.DirectoryPath);
        RequireRegular(configs);

        var files = new SortedDictionary<string, byte[]>(StringComparer.Ordinal);
        void Capture(DirectoryInfo directory)
        {
            RequireRegular(directory);
            foreach (var entry in directory.EnumerateFileSystemInfos())
            {
                RequireRegular(entry);
                if (entry is DirectoryInfo nested)
                {
                    Capture(nested);
                    continue;
                }

                // Paths are relative to DirectoryPath, while the walk starts at ConfigsDirectory.
                // Backslashes become '/', so the same tree hashes the same on every OS.
                string relative = Path.GetRelativePath(root.DirectoryPath, entry.FullName)
                    .Replace(Path.DirectorySeparatorChar, '/');
                // Add throws on a duplicate key. With the ordinal comparer, names that differ only
                // in case are separate entries.
                files.Add(relative, File.ReadAllBytes(entry.FullName));

                // The file could be replaced with a link while it was being read. A repeated
                // check closes that gap: the captured entry is rejected if it is no longer a regular file.
                RequireRegular(entry);
            }

            // The directory is checked again after its entries are listed, so a swap during the
            // walk is rejected.
            RequireRegular(directory);
        }

        Capture(new DirectoryInfo(root.ConfigsDirectory));
        return files;
    }

    /// <summary>SHA-256 of all normalized names and their constants; the byte hash that JSON Schema cannot be ignored.</summary>
    private static string ComputeDigest(SortedDictionary<string, byte[]> files)
    {
        using var incremental = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        foreach (var (path, bytes) in files)
        {
            // Each file adds one line made of its own hex SHA-256, two spaces, its relative path
            // and a newline. The ordinal order of the dictionary fixes the line order, so the
            // combined digest does not depend on enumeration order or platform.
            incremental.AppendData(Encoding.UTF8.GetBytes($"{Hex(SHA256.HashData(bytes))}  {path}\n"));
        }

        return Hex(incremental.GetHashAndReset());
    }

    /// <summary>
    /// Convert.ToHexString gives uppercase, and the passport contract is lowercase.
    /// </summary>
    private static string Hex(byte[] data) => Convert.ToHexString(data).ToLowerInvariant();

    private static void RequireRegular(FileSystemInfo entry)
    {
        // FileSystemInfo caches its state. Without Refresh, the second check after a read would
        // see the old attributes and pass a swapped entry.
        entry.Refresh();
        // LinkTarget covers symbolic links. The reparse-point flag also covers other redirections,
        // and it is tested only when the entry exists.
        if (entry.LinkTarget != null || (entry.Exists && (entry.Attributes & FileAttributes.ReparsePoint) != 0))
        {
            throw new WorldContentPackageException("passport", entry.FullName, "символическая ссылка в пакете.");
        }
    }
}
