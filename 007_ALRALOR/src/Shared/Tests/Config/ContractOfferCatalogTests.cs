/*
 * Checks that the contract offer catalog rejects broken data and that offer ids do not repeat.
 * Each validation test loads the default catalog, changes one thing, and expects an
 * ArgumentException from Validate or ValidateStationCoverage. The file tests give LoadFromFile a
 * missing file and a truncated file. They require the full path in the message and the original
 * cause kept as the inner exception. The last two tests use PersonalContractOfferPolicy and
 * ContractOfferIdAllocator to show that restored ids are skipped and that the counter stops at
 * uint.MaxValue instead of wrapping.
 */
using System;
using System.IO;
using System.Linq;
using ALRALOR.Server.Config;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.ECS.Systems;
using ALRALOR.Shared.Personal;

namespace ALRALOR.Shared.Tests.Config;

[TestFixture]
public class ContractOfferCatalogTests
{
    [TestCase(2, 1)]
    [TestCase(3, 2)]
    [TestCase(4, 2)]
    public void MissingApprovedStationProfile_FailsActualRegionCoverage(int sector, int station)
    {
        var catalog = ContractOfferCatalogLoader.LoadDefault();
        var galaxy = GalaxyConfigLoader.LoadFromFile(
            Path.Combine(AppContext.BaseDirectory, "configs", "galaxy", "nachalo.json"));
        // Removes only the profile at the given sector and station and keeps all others, so
        // coverage is missing for exactly one address.
        catalog.StationProfiles = catalog.StationProfiles
            .Where(profile => profile.Address != new StationAddress(sector, station))
            .ToArray();
        // The required addresses are every station of every sector in the galaxy file, each paired
        // as sector id and station id.
        Assert.Throws<ArgumentException>(() => catalog.ValidateStationCoverage(galaxy.Sectors
            .SelectMany(world => world.Sector.Stations.Select(
                entry => new StationAddress(world.Sector.SectorId, entry.Id)))));
    }

    [TestCase("unknown_cargo")]
    [TestCase("duplicate_profile")]
    [TestCase("missing_rate")]
    [TestCase("zero_speed")]
    [TestCase("nan_coefficient")]
    [TestCase("unknown_destination")]
    public void InvalidCatalogData_FailsBeforeGeneration(string fault)
    {
        var catalog = ContractOfferCatalogLoader.LoadDefault();
        // Each case changes a single field or array, so the expected error can be tied to that one
        // fault.
        switch (fault)
        {
            case "unknown_cargo":
                catalog.StationProfiles[0].CargoTypeId = "ship_modules";
                break;
            case "duplicate_profile":
                catalog.StationProfiles[1].StationId = 1;
                break;
            case "missing_rate":
                // Skip(1) removes the first cargo rate entry and leaves its cargo type without a
                // rate.
                catalog.CargoRates = catalog.CargoRates.Skip(1).ToArray();
                break;
            case "zero_speed":
                catalog.CruiseSpeedMetersPerSecond = 0.0;
                break;
            case "nan_coefficient":
                catalog.CargoRates[0].Coefficient = double.NaN;
                break;
            case "unknown_destination":
                catalog.Templates[0].DestinationStationId = 999;
                break;
        }
        Assert.Throws<ArgumentException>(() =>
            catalog.Validate(CargoBayInvariants.AllowedCargoTypeIds));
    }


    // ────────── Чтение файла каталога (PX-7C-DATA-2) ──────────

    [Test]
    public void LoadFromFile_MissingFile_FailsWithPathInMessage()
    {
        // A fresh GUID in the name makes it unlikely that another run has used this path, and the
        // precondition below confirms the file is absent.
        var path = Path.Combine(
            TestContext.CurrentContext.WorkDirectory,
            "contract-offers-missing-" + Guid.NewGuid().ToString("N") + ".json");
        Assert.That(File.Exists(path), Is.False, "Предусловие: файла нет.");

        var error = Assert.Throws<ArgumentException>(() =>
            ContractOfferCatalogLoader.LoadFromFile(path, root: null));
        Assert.Multiple(() =>
        {
            Assert.That(error!.Message, Does.Contain(Path.GetFullPath(path)),
                "Оператор обязан увидеть, какой именно файл каталога не найден.");
            Assert.That(error.InnerException, Is.InstanceOf<IOException>(),
                "Исходная причина чтения сохранена во вложенной ошибке.");
        });
    }

    [Test]
    public void LoadFromFile_UnparsableContent_FailsWithPathInMessage()
    {
        var path = Path.Combine(
            TestContext.CurrentContext.WorkDirectory,
            "contract-offers-broken-" + Guid.NewGuid().ToString("N") + ".json");
        try
        {
            // The JSON ends right after a property name, so parsing fails in the middle of an
            // object rather than on empty input.
            File.WriteAllText(path, "{ \"schemaVersion\": 1, \"cardScu\": ");

            var error = Assert.Throws<ArgumentException>(() =>
                ContractOfferCatalogLoader.LoadFromFile(path, root: null));
            Assert.Multiple(() =>
            {
                Assert.That(error!.Message, Does.Contain(Path.GetFullPath(path)),
                    "Оператор обязан увидеть, какой именно файл каталога не разобран.");
                Assert.That(error.InnerException, Is.InstanceOf<System.Text.Json.JsonException>(),
                    "Исходная причина разбора сохранена во вложенной ошибке.");
            });
        }
        finally
        {
            // Runs even when an assertion fails, so broken files do not build up in the work
            // directory.
            if (File.Exists(path))
                File.Delete(path);
        }
    }


    // ────────── Безопасность восстановленных предложений ──────────

    [Test]
    public void OfferPolicy_AfterRestart_DoesNotReusePendingConfiscationId()
    {
        var state = new GameContext();
        try
        {
            var player = state.CreateEntity();
            player.AddCargoHold(new CargoBay());
            player.cargoHold.Bay.ForConfiscation.Add(new ContractCargoForConfiscation
            {
                ContractId = 1,
                CargoTypeId = "iron_ore",
                ScuTotal = 2,
                CarrierShipInstanceId = "old-carrier"
            });
            // The station source is empty and the lookup delegate returns null, so only the
            // pending confiscation and the allocator affect the id.
            var policy = new PersonalContractOfferPolicy(
                ContractOfferCatalogLoader.LoadDefault(),
                () => Array.Empty<RuntimeStationEntry>(),
                (_, _, _) => null,
                new ContractOfferIdAllocator(0));

            // The allocator starts at 0 and id 1 is held by the pending confiscation, so the next
            // id must be 2.
            Assert.That(policy.NextId(player), Is.EqualTo(2));
            // Taking an id must leave the confiscation entry in place and unchanged.
            Assert.That(player.cargoHold.Bay.ForConfiscation.Single().CarrierShipInstanceId,
                Is.EqualTo("old-carrier"));
        }
        finally
        {
            // Clears the context's entities even when an assertion fails.
            state.DestroyAllEntities();
        }
    }

    [Test]
    public void OfferAllocator_ReservesRestoredActiveId_AndNeverWraps()
    {
        var ids = new ContractOfferIdAllocator(0);

        // Next(1) reserves the restored id 1 and returns 2, and the following plain Next continues
        // at 3.
        Assert.That(ids.Next(1), Is.EqualTo(2));
        Assert.That(ids.Next(), Is.EqualTo(3));

        // Starting one below uint.MaxValue leaves room for exactly one more id, and the next call
        // throws instead of wrapping to 0.
        var end = new ContractOfferIdAllocator(uint.MaxValue - 1);
        Assert.That(end.Next(), Is.EqualTo(uint.MaxValue));
        Assert.Throws<InvalidOperationException>(() => end.Next());
    }
}
