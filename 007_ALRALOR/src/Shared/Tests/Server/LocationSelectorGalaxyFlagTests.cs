/*
 * Checks how the galaxy-file flag is turned into an absolute manifest path under the content root
 * taken from the environment.
 */
namespace ALRALOR.Shared.Tests.Server;

using NUnit.Framework;
using ALRALOR.Server;
using ALRALOR.Server.Config;

/// <summary>
/// A1: <see cref="LocationSelector"/> — опциональный флаг {@code --galaxy-file=&lt;путь&gt;} выбирает
/// JSON-манифест галактики; отсутствие флага (или пустое/невалидное значение)
/// означает «одиночный сектор без переходов» (см. {@code SectorRuntime}).
/// </summary>
[TestFixture]
[NonParallelizable]
public sealed class LocationSelectorGalaxyFlagTests
{
    [TestCase("galaxy/nachalo.json")]
    [TestCase("configs/galaxy/nachalo.json")]
    public void RelativeManifestPathsResolveInsidePackage(string path)
    {
        // Both relative spellings, with or without the configs segment, must resolve to the same
        // file under ConfigsDirectory. Feeding that absolute path back in must return it
        // unchanged.
        var root = WorldContentRoot.FromEnvironment();
        var expected = Path.Combine(root.ConfigsDirectory, "galaxy", "nachalo.json");
        Assert.That(
            LocationSelector.ResolveGalaxyFilePath(new[] { "--galaxy-file=" + path }, root),
            Is.EqualTo(expected));
        Assert.That(
            LocationSelector.ResolveGalaxyFilePath(new[] { "--galaxy-file=" + expected }, root),
            Is.EqualTo(expected));
    }

    [TestCase("--galaxy-file")]
    [TestCase("--galaxy-file=")]
    [TestCase("--galaxy-file= ")]
    [TestCase("--galaxy-file=../world.json")]
    public void InvalidManifestSelectorFails(string flag)
    {
        var root = WorldContentRoot.FromEnvironment();

        // A bare flag, an empty or blank value and a path escaping with .. all throw rather than
        // fall back to a default.
        Assert.Throws<ArgumentException>(() =>
            LocationSelector.ResolveGalaxyFilePath(new[] { flag }, root));
    }

    [Test]
    public void FlagWithDifferentNameDoesNotSelectManifest()
    {
        var root = WorldContentRoot.FromEnvironment();
        const string arg = "--galaxy-filee=other.json";

        // A merely similar name is not the flag, so no selector is present and the default
        // galaxy/nachalo.json under the root is returned.
        Assert.That(LocationSelector.IsGalaxyFileArg(arg), Is.False);
        Assert.That(
            LocationSelector.ResolveGalaxyFilePath(new[] { arg }, root),
            Is.EqualTo(root.Resolve("galaxy/nachalo.json")));
    }
}
