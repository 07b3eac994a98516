using ALRALOR.Server.Config;
using ALRALOR.Shared.PowerThermal.Flight;

namespace ALRALOR.Shared.Tests.PowerThermal;

/// <summary>The accepted F2 ship profile package in the test output (configs/f2-ship-profiles).</summary>
public static class F2ShipProfilePackageTests
{
    internal static string ProfilesDir => F2Thermal034PortTests.DirectoryPath;

    internal static F2ShipProfileCatalog Catalog() => F2ShipProfileLoader.LoadFromDirectory(ProfilesDir);

    /// <summary>The manifest entries in manifest order: preset, its revision, the hull and the package file.</summary>
    internal static IEnumerable<(string PresetId, int Revision, string Hull, string Path)> Entries()
    {
        var manifest = (IDictionary<string, object?>)F2JsonTree.Parse(
            File.ReadAllText(System.IO.Path.Combine(ProfilesDir, F2ShipProfileLoader.ManifestFileName)))!;
        foreach (IDictionary<string, object?> e in (object[])manifest["entries"]!)
            yield return ((string)e["presetId"]!, (int)(double)e["presetRevision"]!, (string)e["hullId"]!, (string)e["file"]!);
    }
}
