/*
 * Loads the F2 ship profile catalogue from a directory whose manifest.json lists the profile
 * files. A missing manifest is refused as UNKNOWN_PROFILE. F2ShipProfileCatalog.Load then pulls
 * each listed file through Read, which accepts only a bare file name, optionally prefixed with
 * history/, and returns null for a file that is not there.
 */
using System;
using System.IO;
using System.Text.Json;
using ALRALOR.Shared.PowerThermal.Flight;

namespace ALRALOR.Server.Config;

internal static class F2ShipProfileLoader
{
    public const string ManifestFileName = "manifest.json";

    public static string DefaultDirectory(WorldContentRoot? root = null)
        => (root ?? WorldContentRoot.FromEnvironment()).Resolve("f2-ship-profiles");

    public static F2ShipProfileCatalog LoadFromDirectory(string directory, WorldContentRoot? root = null,
        bool structureOnly = false, Action<string>? readProfile = null)
    {
        string manifest = Path.Combine(directory, ManifestFileName);
        if (!(root?.FileExists(manifest) ?? File.Exists(manifest)))
            throw new F2FlightRefusalException("UNKNOWN_PROFILE", "manifest профилей F2 не найден: " + manifest);
        return F2ShipProfileCatalog.Load(F2JsonTree.Parse(root?.ReadText(manifest) ??
            File.ReadAllText(manifest)), file => Read(directory, file, root, readProfile), structureOnly);
    }

    private static byte[]? Read(string directory, string file, WorldContentRoot? root, Action<string>? readProfile)
    {
        // The history/ prefix is stripped only for the name check: history/a.json is checked as
        // a.json, while the path below still combines the full entry.
        string name = file?.StartsWith("history/", StringComparison.Ordinal) == true ? file[8..] : file ?? "";
        if (string.IsNullOrWhiteSpace(name) ||
            name.IndexOfAny(new[] { '/', '\\', ':' }) >= 0 || name is "." or "..")
            throw new F2FlightRefusalException("INVALID_PROFILE",
                "file записи manifest обязан быть именем файла в каталоге: " + file);
        string path = Path.Combine(directory, file!);
        if (!(root?.FileExists(path) ?? File.Exists(path))) return null;
        // The callback sees the absolute path of each profile actually read, before its bytes are
        // loaded.
        if (readProfile is not null) readProfile(Path.GetFullPath(path));
        return root?.ReadBytes(path) ?? File.ReadAllBytes(path);
    }
}
