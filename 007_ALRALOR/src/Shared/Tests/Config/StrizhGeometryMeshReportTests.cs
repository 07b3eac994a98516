/*
 * Checks that three geometry dimensions in the strizh.json ship config each match a measured value
 * under dimensions_m in a mesh report, within 1e-4. Both paths start at the repository root, so
 * the test reads the source files rather than output copies.
 */
using System.IO;
using System.Text.Json;
using NUnit.Framework;

namespace ALRALOR.Shared.Tests.Config;

[TestFixture]
public class StrizhGeometryMeshReportTests
{
    /// <summary>
    /// Absolute tolerance, in the same metre units as the config values.
    /// </summary>
    private const double ToleranceM = 1e-4;

    private static readonly string[] StrizhConfigSegments = ["configs", "ships", "strizh.json"];

    private static readonly string[] MeshReportSegments =
    [
        "src", "clients", "unity", "Assets", "_Project", "Art", "Ships", "SeverinSputnik", "SeverinSputnik_mesh_report.json",
    ];

    [Category("LeftOut")]
    [TestCase("length_m", "length_z")]
    [TestCase("width_m", "width_x")]
    [TestCase("height_m", "height_full_y")]
    public void StrizhGeometry_MatchesSputnikMeshReport(string configKey, string reportKey)
    {
        var repoRoot = SectorTestPaths.RepoRoot();
        var configPath = Path.Combine(repoRoot, Path.Combine(StrizhConfigSegments));
        var reportPath = Path.Combine(repoRoot, Path.Combine(MeshReportSegments));
        // A missing file fails here with its full path, instead of as an exception from
        // File.ReadAllText.
        Assert.That(File.Exists(configPath), Is.True, $"Нет конфига профиля: {configPath}");
        Assert.That(File.Exists(reportPath), Is.True, $"Нет отчёта замера модели: {reportPath}");

        using var configDoc = JsonDocument.Parse(File.ReadAllText(configPath));
        using var reportDoc = JsonDocument.Parse(File.ReadAllText(reportPath));
        // GetProperty throws if a key is absent, so a renamed key also fails the test.
        var configValue = configDoc.RootElement.GetProperty("geometry").GetProperty(configKey).GetDouble();
        var measuredValue = reportDoc.RootElement.GetProperty("dimensions_m").GetProperty(reportKey).GetDouble();

        Assert.That(
            configValue,
            Is.EqualTo(measuredValue).Within(ToleranceM),
            $"strizh.json geometry.{configKey} расходится с замером модели dimensions_m.{reportKey} " +
            $"({reportPath}): конфиг обязан совпадать с моделью, а не наоборот.");
    }
}
