/*
 * Checks that the starting world uses a single light speed of 5000 m/s. Every sector JSON under
 * configs/sectors must have cPrime_mps equal to 5000, and two HUD prefabs must show "5000 m/s" and
 * not "3000 m/s". Both tests find their files relative to SectorTestPaths.RepoRoot().
 */
using System.Text.Json;
using NUnit.Framework;

namespace ALRALOR.Shared.Tests.Config;

/// <summary>0.30.1: стартовый мир — c′ = 5000 м/с во всех секторах и в подписях HUD.</summary>
[TestFixture]
public sealed class SectorLightSpeedUniformityTests
{
    /// <summary>
    /// Tagged so test runners can include or exclude this check by category.
    /// </summary>
    [Category("LeftOut")]
    [TestCase("ChaseHUDRootV2.prefab")]
    [TestCase("HUD_Canvas.prefab")]
    public void Release0301_SerializedLightSpeedLabel_Is5000(string prefab)
    {
        string yaml = File.ReadAllText(Path.Combine(
            SectorTestPaths.RepoRoot(),
            "src", "clients", "unity", "Assets", "_Project", "Prefabs", "HUD", prefab));
        // This is a plain substring search over the prefab's YAML text, so any stray "3000 m/s"
        // anywhere in the file fails the test.
        Assert.That(yaml.Contains("5000 m/s"), Is.True, prefab);
        Assert.That(yaml.Contains("3000 m/s"), Is.False, prefab);
    }

    /// <summary>
    /// Одна и та же c′ во всех секторах (5000 м/с): поэтому окно Ворот может брать c′ текущего сектора.
    /// </summary>
    [Test]
    public void AllSectors_ShareOneLightSpeed_SoTheGateWindowMayUseTheCurrentSectorValue()
    {
        // The ordinal sort keeps the order of the listed failures the same on every platform.
        List<(string Name, double CPrime)> values = Directory
            .GetFiles(Path.Combine(SectorTestPaths.RepoRoot(), "configs", "sectors"), "*.json")
            .OrderBy(p => p, StringComparer.Ordinal)
            .Select(path =>
            {
                using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(path));
                // A config without cPrime_mps, or with a value that is not a number, throws here
                // and fails the test.
                return (Path.GetFileNameWithoutExtension(path), doc.RootElement.GetProperty("cPrime_mps").GetDouble());
            })
            .ToList();

        // At least two sectors are needed for the uniformity check to compare anything.
        Assert.That(values, Has.Count.GreaterThanOrEqualTo(2), "configs/sectors: нечего сравнивать");
        foreach ((string Name, double CPrime) sector in values)
        {
            Assert.That(sector.CPrime, Is.EqualTo(5000), $"{sector.Name}: стартовый мир 0.30.1");
        }

        // The message lists each sector as name=value.
        Assert.That(values.Select(v => v.CPrime).Distinct().Count(), Is.EqualTo(1),
            "c′ секторов различается: окну Ворот нужна c′ соседа (поле протокола), допущение 0.27.12 больше не верно. " +
            string.Join(", ", values.Select(v => $"{v.Name}={v.CPrime}")));
    }
}
