/*
 * Tests the start-up gate of the ship catalog loader. Loading must succeed from an explicit
 * package directory or from the discovery root. It must fail with specific exceptions when the
 * directory is missing, empty, or has no resolvable default ship. `ShipCatalog` is shared static
 * state, so it is reset before and after every test to keep one test's catalog from leaking into
 * the next. Temporary directories come from `MakeTempDir` and are deleted in `TearDown`.
 */
using System;
using System.IO;
using NUnit.Framework;
using ALRALOR.Server.Config;
using ALRALOR.Shared.Ships;

namespace ALRALOR.Shared.Tests.Config;

[TestFixture]
public class CatalogBootGateTests
{
    /// <summary>
    /// Holds only the most recent temp directory, so each test may create at most one.
    /// </summary>
    private string? _tempDir;

    [Test]
    public void ShipCatalogReadsExplicitPackageDirectory()
    {
        // The package is disposed when the test ends.
        using var package = new WorldContentTestPackage();
        var root = new WorldContentRoot(package.DirectoryPath);

        // The second argument is a label for the caller; the tests pass either `"U2_CONTENT_ROOT"`
        // or `"unit-test"`.
        var count = ShipCatalogLoader.LoadCatalogOrFail(
            root.Resolve("ships"), "U2_CONTENT_ROOT",
            root.Resolve("f2-ship-profiles"));

        Assert.That(count, Is.GreaterThan(0));
        Assert.That(ShipCatalog.ResolveDefault().Meta.Id, Is.EqualTo(ShipCatalog.DefaultShipId));
    }

    [SetUp]
    public void Setup()
    {
        ShipCatalog.Reset();
    }

    [TearDown]
    public void TearDown()
    {
        ShipCatalog.Reset();
        if (_tempDir != null && Directory.Exists(_tempDir))
            Directory.Delete(_tempDir, recursive: true);
    }

    private string MakeTempDir()
    {
        // The `N` format gives 32 hex digits without hyphens, so parallel or repeated runs get
        // distinct directories.
        _tempDir = Path.Combine(Path.GetTempPath(), $"u2-catalog-gate-{Guid.NewGuid():N}");
        Directory.CreateDirectory(_tempDir);
        return _tempDir;
    }

    [Test]
    public void MissingCatalogDir_FailsStart_WithRemedy()
    {
        // A null directory must raise `InvalidOperationException`. An empty directory raises
        // `ArgumentException` instead, so the two cases stay distinguishable.
        var ex = Assert.Throws<InvalidOperationException>(
            () => ShipCatalogLoader.LoadCatalogOrFail(
                null, "unit-test", null));
        Assert.That(ex!.Message, Does.Contain("--ships-dir"),
            "Сообщение обязано называть лекарство.");
        Assert.That(ex.Message, Does.Contain(ShipCatalog.DefaultShipId),
            "И причину: игрок обязан спавниться на каталожном дефолте (ADR-0054 п. 5).");
    }

    [Test]
    public void EmptyCatalogDir_FailsStart()
    {
        var dir = MakeTempDir();
        Assert.Throws<ArgumentException>(
            () => ShipCatalogLoader.LoadCatalogOrFail(
                dir, "unit-test", null),
            "Пустая директория без *.json обязана ронять старт.");
    }

    [Test]
    public void NonEmptyCatalog_WithoutDefaultShip_FailsStart()
    {
        var dir = MakeTempDir();
        var strizhJson = File.ReadAllText(Path.Combine(
            AppContext.BaseDirectory, "Tests", "Fixtures", "Ships", "strizh-literal-v0.8.json"));
        // This guard makes sure `Replace` really changes the id. Without it, a formatting change
        // in the fixture would leave the ship as `strizh`, and the test would fail for an
        // unrelated reason.
        Assert.That(strizhJson, Does.Contain("\"id\": \"strizh\""), "guard: якорь id найден");
        File.WriteAllText(Path.Combine(dir, "not-strizh.json"),
            strizhJson.Replace("\"id\": \"strizh\"", "\"id\": \"not_strizh\""));
        var ex = Assert.Throws<InvalidOperationException>(
            () => ShipCatalogLoader.LoadCatalogOrFail(
                dir, "unit-test", null));
        Assert.That(ex!.Message, Does.Contain(ShipCatalog.DefaultShipId),
            "Диагностика обязана называть нерезолвящийся дефолт (резолв-предикат, не список файлов).");
    }

    [Test]
    public void CommittedCatalog_PassesGate_AndResolvesStrizh()
    {
        // Happy path.
        var root = WorldContentTestSetup.DiscoveryRoot;
        var count = ShipCatalogLoader.LoadCatalogOrFail(
            root.Resolve("ships"), "unit-test",
            root.Resolve("f2-ship-profiles"));
        // Only a lower bound is checked, so adding ships to the committed catalog does not break
        // this test.
        Assert.That(count, Is.GreaterThanOrEqualTo(1));
        Assert.That(ShipCatalog.ResolveDefault().Meta.Id, Is.EqualTo(ShipCatalog.DefaultShipId),
            "Спавн-дефолт обязан резолвиться в каталожного Стрижа (п. 5 ADR — без тихих исключений).");
    }
}
