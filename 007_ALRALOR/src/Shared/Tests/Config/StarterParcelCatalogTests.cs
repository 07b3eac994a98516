/*
 * Tests the optional starter parcel block of the contract offer catalog. The tests cover its JSON
 * round trip, per-field validation, file loading of non-finite numbers, checks against a world's
 * stations and sectors, and the shipped default values. Most tests start from Read, which loads
 * the shipped contract-offers.json and swaps in a fixed valid parcel, so each case changes one
 * field of a known-good block.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using NUnit.Framework;
using ALRALOR.Server.Config;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.ECS.Components;
using System.IO;
using System;
using System.Linq;

namespace ALRALOR.Shared.Tests.Config;

/// <summary>Project-owned starter parcel validation without a network/session path.</summary>
[TestFixture]
public sealed class StarterParcelCatalogTests
{
    /// <summary>
    /// The callback runs after the fixed parcel is written, so tests edit that baseline and not the
    /// shipped block. With no callback, the parcel is the valid one from sector 5 station 1 to
    /// sector 1 station 1.
    /// </summary>
    private static ContractOfferCatalog Read(Action<JsonObject>? change = null)
    {
        var json = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "configs", "balance", "contract-offers.json")))!.AsObject();
        json["starterParcel"] = JsonNode.Parse("{\"originSectorId\":5,\"originStationId\":1,\"destinationSectorId\":1,\"destinationStationId\":1,\n \"cargoTypeId\":\"iron_ore\",\"scu\":1,\"reward\":180,\"deadlineMinutes\":10}");
        change?.Invoke(json);
        return JsonSerializer.Deserialize<ContractOfferCatalog>(json.ToJsonString(), ConfigJson.Options)!;
    }

    [Test]
    public void OptionalBlock_RoundTripsWithoutBecomingMarketTemplate()
    {
        var catalog = Read();

        catalog.Validate(CargoBayInvariants.AllowedCargoTypeIds);
        var node = JsonSerializer.SerializeToNode(catalog, ConfigJson.Options)!;
        Assert.That(node["starterParcel"], Is.Not.Null);
        Assert.That(node["starterParcel"]!["scu"]!.GetValue<float>(), Is.EqualTo(1));
        // The parcel's origin sector 5 must not show up in Templates, so the parcel stays apart
        // from market offers.
        Assert.That(catalog.Templates.Any(template => template.OriginSectorId == 5), Is.False);
    }

    /// <summary>
    /// Each case sets one field of the valid baseline to a value that must fail: zero or negative
    /// amounts, sector ids of -1, station ids of 0, or an unknown cargo id.
    /// </summary>
    [TestCase("scu", "0")]
    [TestCase("scu", "-1")]
    [TestCase("reward", "0")]
    [TestCase("reward", "-1")]
    [TestCase("deadlineMinutes", "0")]
    [TestCase("deadlineMinutes", "-1")]
    [TestCase("originSectorId", "-1")]
    [TestCase("destinationSectorId", "-1")]
    [TestCase("originStationId", "0")]
    [TestCase("destinationStationId", "0")]
    [TestCase("cargoTypeId", "\"unknown_cargo\"")]
    public void InvalidParcelFields_AreRejected(string field, string value)
    {
        var catalog = Read(json => json["starterParcel"]![field] = JsonNode.Parse(value));

        Assert.Throws<ArgumentException>(() => catalog.Validate(CargoBayInvariants.AllowedCargoTypeIds));
    }

    [Test]
    public void SameOriginAndDestination_IsRejected()
    {
        // Setting the origin sector to 1 makes the origin 1/1 equal to the destination 1/1.
        var catalog = Read(json => json["starterParcel"]!["originSectorId"] = 1);

        Assert.Throws<ArgumentException>(() => catalog.Validate(CargoBayInvariants.AllowedCargoTypeIds));
    }

    [Test]
    public void MissingOptionalBlock_PreservesOlderCatalogs()
    {
        // Validation still passes with the block removed, so the block stays optional.
        var catalog = Read(json => json.Remove("starterParcel"));

        Assert.DoesNotThrow(() => catalog.Validate(CargoBayInvariants.AllowedCargoTypeIds));
    }

    [TestCase(double.NaN)]
    [TestCase(double.PositiveInfinity)]
    [TestCase(double.NegativeInfinity)]
    public void NonFiniteVolumeOrDeadline_IsRejected(double value)
    {
        var catalog = Read();
        // Standard JSON has no literal for NaN or infinity, so the values are set on the object
        // directly.
        catalog.StarterParcel!.Scu = (float)value;
        Assert.Throws<ArgumentException>(() => catalog.Validate(CargoBayInvariants.AllowedCargoTypeIds));
        // Scu is set back to a valid value, so the second throw can only come from
        // DeadlineMinutes.
        catalog.StarterParcel.Scu = 1;
        catalog.StarterParcel.DeadlineMinutes = value;
        Assert.Throws<ArgumentException>(() => catalog.Validate(CargoBayInvariants.AllowedCargoTypeIds));
    }

    /// <summary>
    /// Covers the quoted named literals and 1e400, which is beyond the double range; whichever
    /// stage rejects them, LoadFromFile must surface an ArgumentException.
    /// </summary>
    [TestCase("scu", "\"NaN\"")] [TestCase("scu", "\"Infinity\"")]
    [TestCase("reward", "\"NaN\"")] [TestCase("reward", "\"Infinity\"")]
    [TestCase("deadlineMinutes", "\"NaN\"")] [TestCase("deadlineMinutes", "\"Infinity\"")]
    [TestCase("scu", "1e400")] [TestCase("reward", "1e400")] [TestCase("deadlineMinutes", "1e400")]
    public void LoadFromFile_RejectsNonFiniteParcelNumbers(string field, string value)
    {
        var json = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "configs", "balance", "contract-offers.json")))!;
        json["starterParcel"]![field] = JsonNode.Parse(value);
        // LoadFromFile takes a path, so the edited JSON goes to a temp file with a unique name.
        // The finally block deletes it even when the assertion fails.
        var path = Path.Combine(Path.GetTempPath(), "aurora-catalog-" + Guid.NewGuid().ToString("N") + ".json");
        try
        {
            File.WriteAllText(path, json.ToJsonString());
            Assert.Throws<ArgumentException>(() => ContractOfferCatalogLoader.LoadFromFile(path));
        }
        finally { File.Delete(path); }
    }

    [Test]
    public void WorldValidation_AcceptsActiveAuroraAndAbsentSender()
    {
        // Sectors 1 to 4 leave out the parcel's origin sector 5, and the one station is the
        // destination 1/1, so this world passes.
        ValidateWorld(Read(), new StationAddress(1, 1), 1, 2, 3, 4);
    }

    /// <summary>
    /// Each pair matches the destination 1/1 in one part only; both must fail with a message about
    /// the destination.
    /// </summary>
    [TestCase(2, 1)]
    [TestCase(1, 2)]
    public void WorldValidation_RequiresFullDestinationPair(int sector, int station)
    {
        var ex = Assert.Throws<ArgumentException>(() => ValidateWorld(Read(), new StationAddress(sector, station), 1, 2, 3, 4));
        Assert.That(ex!.Message, Does.Contain("назначение"));
    }

    [Test]
    public void WorldValidation_RejectsSenderEvenInDisabledManifestSector()
    {
        // Adding sector 5 puts the parcel's origin into the world, which must fail with a message
        // about the sender.
        var ex = Assert.Throws<ArgumentException>(() => ValidateWorld(Read(), new StationAddress(1, 1), 1, 2, 3, 4, 5));
        Assert.That(ex!.Message, Does.Contain("отправителя"));
    }

    [Test]
    public void DefaultParcel_UsesPoValues_OutsideEveryGalaxyManifest()
    {
        // Reads the shipped catalog instead of using Read, so these values come from the real
        // config.
        var catalog = ContractOfferCatalogLoader.LoadDefault();
        var parcel = catalog.StarterParcel;
        Assert.That(parcel, Is.Not.Null);
        Assert.That(parcel!.CargoTypeId, Is.EqualTo("black_box"));
        Assert.That(parcel.Scu, Is.EqualTo(1)); Assert.That(parcel.Reward, Is.EqualTo(180)); Assert.That(parcel.DeadlineMinutes, Is.EqualTo(999));
        Assert.That(parcel.Destination, Is.EqualTo(new StationAddress(1, 1)));
        // Every galaxy config in the output directory is loaded, and none may list the parcel's
        // origin sector.
        foreach (var path in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "configs", "galaxy"), "*.json"))
        {
            var galaxy = GalaxyConfigLoader.LoadFromFile(path);
            Assert.That(galaxy.Manifest.Sectors.Any(sector => sector.SectorId == parcel.OriginSectorId), Is.False);
        }
        var rate = catalog.CargoRates.Single(item => item.CargoTypeId == "black_box");
        Assert.That(rate.TonnesPerScu, Is.EqualTo(.25)); Assert.That(rate.Coefficient, Is.EqualTo(1.4));
        Assert.That(catalog.CardScu, Is.EqualTo(4));
        Assert.That(catalog.StationProfiles.Any(profile => profile.SectorId == parcel.OriginSectorId), Is.False);
        Assert.That(catalog.Templates.Any(template => template.CargoTypeId == "black_box"), Is.False);
    }

    /// <summary>
    /// Wraps the single origin station in a collection; the remaining arguments are the world's
    /// sector ids.
    /// </summary>
    private static void ValidateWorld(ContractOfferCatalog catalog, StationAddress origin, params int[] sectors)
        => catalog.ValidateStarterParcelWorld([origin], sectors);
}
