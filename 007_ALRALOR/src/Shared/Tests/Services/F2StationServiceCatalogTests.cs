/*
 * Exercises the station service catalog from file bytes through parsing, resolution and refusal.
 * SetUp fills the static ship catalog and presets, loads the F2 ship profiles, and builds a
 * qualification context from the galaxy sectors and those profiles. It then reads the catalog file
 * and hashes it. Load passes the bytes, the hash, a use and that context to
 * F2StationServiceCatalog.Load. RefusalMatrix instead edits the JSON text and expects a specific
 * refusal code from Parse. TearDown resets the static catalogs that SetUp fills, so each test
 * starts from a fresh load.
 */
using NUnit.Framework;
using ALRALOR.Server.Config;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.PowerThermal.Flight;
using ALRALOR.Shared.Ships;

namespace ALRALOR.Shared.Tests.Services;

[TestFixture]
public sealed class F2StationServiceCatalogTests
{
    /// <summary>
    /// Must be set before _context, because Context passes these profiles into the catalog loader.
    /// </summary>
    private F2ShipProfileCatalog _profiles = null!;
    /// <summary>
    /// Qualification-use context shared by Load and the text helpers. A test that needs another use
    /// builds its own context through Context.
    /// </summary>
    private F2StationServiceCatalogContext _context = null!;
    /// <summary>
    /// Raw file bytes, kept unparsed so the hash covers exactly what is on disk.
    /// </summary>
    private byte[] _bytes = null!;
    /// <summary>
    /// Digest of _bytes. Load passes it as the expected hash, so the normal path always matches.
    /// </summary>
    private string _sha = null!;

    /// <summary>
    /// Every test reads this same catalog file from the loader's default location.
    /// </summary>
    private static string CatalogPath
        => F2StationServiceCatalogLoader.DefaultPath();

    /// <summary>
    /// Context reads nachalo.json from this directory under the test binaries.
    /// </summary>
    private static string GalaxyDir
        => Path.Combine(AppContext.BaseDirectory, "configs", "galaxy");

    [SetUp]
    public void SetUp()
    {
        // Fills static state that TearDown clears again, so each test reloads it instead of
        // inheriting another test's catalogs.
        ShipCatalogLoader.LoadDirectory(WorldContentTestSetup.DiscoveryRoot);
        FixedShipPresetLoader.LoadFromFile(
            Path.Combine(AppContext.BaseDirectory, "configs", "ship-presets", "f1.json"));
        _profiles = F2ShipProfileLoader.LoadFromDirectory(
            F2ShipProfileLoader.DefaultDirectory());
        // Runs after the profile load, since the context is built from _profiles.
        _context = Context(F2ProfileUse.Qualification);
        _bytes = File.ReadAllBytes(CatalogPath);
        // The digest is taken over the bytes rather than the parsed tree. Any byte change, even
        // whitespace, changes it, which LoaderFailsFast relies on.
        _sha = F2ShipProfileCatalog.Sha256(_bytes);
    }

    [TearDown]
    public void TearDown()
    {
        ShipCatalog.Reset();
        FixedShipPresets.Reset();
    }

    /// <summary>
    /// Reloads the galaxy file on every call and hands its sectors, the loaded profiles and the
    /// given use to the loader.
    /// </summary>
    private F2StationServiceCatalogContext Context(F2ProfileUse use)
    {
        var galaxy = GalaxyConfigLoader.LoadFromFile(
            Path.Combine(GalaxyDir, "nachalo.json"));
        return F2StationServiceCatalogLoader.Context(galaxy.Sectors, _profiles, use);
    }

    /// <summary>
    /// The use defaults to Qualification. The context is always the qualification one from SetUp,
    /// so only the catalog's own use check varies.
    /// </summary>
    private F2StationServiceCatalog Load(
        F2ProfileUse use = F2ProfileUse.Qualification)
        => F2StationServiceCatalog.Load(_bytes, _sha, use, _context);

    /// <summary>
    /// Fails the test unless act throws F2FlightRefusalException, and returns its Code so tests
    /// compare refusal codes rather than messages.
    /// </summary>
    private string Code(Func<F2StationServiceCatalog> act)
        => Assert.Throws<F2FlightRefusalException>(() => act()).Code;

    /// <summary>
    /// Goes through Parse, which takes no hash, so edited text can be tested without recomputing a
    /// digest.
    /// </summary>
    private string CodeOfText(string text)
        => Code(() => F2StationServiceCatalog.Parse(
            F2JsonTree.Parse(text), F2ProfileUse.Qualification, _context));

    private string Text
        => System.Text.Encoding.UTF8.GetString(_bytes);

    /// <summary>
    /// The containment guard makes a stale search string fail loudly instead of parsing unchanged
    /// text. Replace changes every occurrence, so callers include surrounding keys and newlines to
    /// pin a single spot.
    /// </summary>
    private string Mutated(string find, string replace)
    {
        Assert.That(Text, Does.Contain(find), $"фикстура содержит {find}");
        return Text.Replace(find, replace);
    }

    [Category("LeftOut")]
    [Test]
    public void D15DocumentMatchesRatifiedCatalog()
    {
        // Cross-checks repository documents against the loaded catalog. The D15 table row, the D15
        // section and the CSV service map must all give stations 1/1 and 1/2 the tier M/G1.
        var root = SectorTestPaths.RepoRoot();
        var markdown = File.ReadAllText(
            Path.Combine(root, "docs/data/f2-services/decisions.md"));
        var row = markdown.Split('\n').Single(
            line => line.StartsWith("| D15 |", StringComparison.Ordinal));
        Assert.That(row, Does.Contain("Аврора M/G1, Тяньгун M/G1"), "table");
        // Keeps the text between the D15 heading and the D16 heading. If the D15 heading is
        // absent, indexing [1] throws.
        var section = markdown.Split("## D15 — тир СТО станций")[1].Split(
            "## D16")[0];
        Assert.That(section,
            Does.Contain("Принято PO 26.10.2026").And.Contain("обе станции M/G1"),
            "section");
        // The section must not assign S/G1 to the second station.
        Assert.That(section, Does.Not.Contain("Тяньгун — S/G1"), "section");
        var catalog = Load();
        foreach (var id in new[] { 1, 2 })
        {
            var station = catalog.Resolve(new StationAddress(1, id))!;
            Assert.That(
                (station.RepairTier!.Size, station.RepairTier.Generation),
                Is.EqualTo((F2ShipSize.M, F2ShipGeneration.G1)), "tier");
            // A CSV row is matched by its "sector,station," prefix. Single fails on zero or
            // several matches, and column 7 holds the tier text.
            var csvRow = File.ReadAllLines(Path.Combine(
                root, "docs/data/f2-services/f2_station_service_map_v0.1.csv"))
                .Single(line => line.StartsWith(
                    "1," + id + ",", StringComparison.Ordinal));
            Assert.That(csvRow.Split(',')[7], Is.EqualTo("M/G1"), "csv");
        }
    }

    [Test]
    public void ParseResolveCompatibility()
    {
        var catalog = Load();
        Assert.Multiple(() =>
        {
            Assert.That(catalog.Use, Is.EqualTo(F2ProfileUse.Qualification));
            // Besides status, use and hash, the catalog exposes eight stations, ceil-per-operation
            // rounding, max-affordable partial purchase and a fuel floor stored as a 1/4 fraction.
            Assert.That(catalog.Status, Is.EqualTo("approved"));
            Assert.That(catalog.Sha256, Is.EqualTo(_sha));
            Assert.That(catalog.StationCount, Is.EqualTo(8),
                "восемь станций F1");
            Assert.That(catalog.Rounding,
                Is.EqualTo(F2PriceRounding.CeilPerOperation));
            Assert.That(catalog.Partial,
                Is.EqualTo(F2PartialPurchase.MaxAffordable));
            Assert.That((catalog.FuelFloorNum, catalog.FuelFloorDen),
                Is.EqualTo((1L, 4L)),
                "пол топлива страхового Pony 1/4");
        });
        // Station 1/1 offers charging and diesel, while 1/2 offers neither. Both repair at tier
        // M/G1.
        var aurora = catalog.Resolve(new StationAddress(1, 1))!;
        var tiangong = catalog.Resolve(new StationAddress(1, 2))!;

        Assert.Multiple(() =>
        {
            Assert.That(aurora.ChargeElectric, Is.True, "Аврора — заряд");
            Assert.That(aurora.OffersFuel("diesel"), Is.True,
                "Аврора — солярка");
            Assert.That(
                (aurora.RepairTier!.Size, aurora.RepairTier.Generation),
                Is.EqualTo((F2ShipSize.M, F2ShipGeneration.G1)),
                "Аврора — ремонт M/G1");
            Assert.That(tiangong.ChargeElectric, Is.False);
            Assert.That(tiangong.FuelSpecies, Is.Empty, "Тяньгун без солярки");
            Assert.That(
                (tiangong.RepairTier!.Size,
                    tiangong.RepairTier.Generation),
                Is.EqualTo((F2ShipSize.M, F2ShipGeneration.G1)),
                "D15 ратифицирован: Тяньгун M/G1");
            Assert.That(
                catalog.Resolve(new StationAddress(1, 3))!.OffersAnything,
                Is.False,
                "Profit Share — услуг нет");
            // These addresses resolve to non-null entries that offer nothing, unlike 9/9, which
            // lies outside the catalog and resolves to null.
            foreach (var address in new[] { (2, 1), (3, 1), (3, 2), (4, 1), (4, 2) })
                Assert.That(
                    catalog.Resolve(new StationAddress(
                        address.Item1, address.Item2))!.OffersAnything,
                    Is.False, $"{address}: D10 — услуг нет");
            Assert.That(catalog.Resolve(new StationAddress(9, 9)),
                Is.Null, "станции вне каталога — null");
        });

        // No station lists H2 and no H2 tariff exists. RefusalMatrix's fuel-species-without-tariff
        // case shows that listing a species without a tariff is refused.
        foreach (var address in catalog.AllStations())
            Assert.That(address.OffersFuel("H2"), Is.False,
                "водород не предлагается");
        Assert.That(catalog.FuelTariff("H2"), Is.Null);

        Assert.Multiple(() =>
        {
            // With ceil-per-operation rounding, 12,000 kg costing 3,000 means 4 kg per credit, so
            // 30 kg is 7.5 and rounds up to 8. Charging 9,000 for 90 and repairing 398 kg for 199
            // divide exactly, so those two exercise no rounding.
            Assert.That(catalog.FuelTariff("diesel")!.Price(12_000),
                Is.EqualTo(3_000),
                "D12: полный бак Pony");
            Assert.That(catalog.FuelTariff("diesel")!.Price(30),
                Is.EqualTo(8),
                "D12/D14: долив 30 кг — 8 ₵");
            Assert.That(catalog.ChargeTariff.Price(9_000), Is.EqualTo(90),
                "D13: батарея Pony");
            Assert.That(catalog.RepairTariff.Price(398), Is.EqualTo(199),
                "D16: 398 кг материала — 199 ₵");
        });
        Assert.Multiple(() =>
        {
            // Accepts compares a class's size and generation with the tier. The listed hulls pass
            // at M/G1, while L/G1 and S/G2 fail, so exceeding either dimension refuses. ShipClass
            // returns null for an unknown hull instead of throwing.
            foreach (var hull in new[] { "diesel_pony", "strizh", "severin_mir" })
                Assert.That(
                    aurora.RepairTier!.Accepts(catalog.ShipClass(hull)),
                    Is.True,
                    $"{hull} чинится на Авроре");
            Assert.That(
                tiangong.RepairTier!.Accepts(
                    catalog.ShipClass("severin_mir")), Is.True,
                "D15: Мир на Тяньгуне");
            Assert.That(aurora.RepairTier!.Accepts(new F2ShipServiceClass("x",
                    F2ShipSize.L, F2ShipGeneration.G1, "fixture")), Is.False,
                "размер L выше тира");
            Assert.That(aurora.RepairTier!.Accepts(new F2ShipServiceClass("x",
                    F2ShipSize.S, F2ShipGeneration.G2, "fixture")), Is.False,
                "поколение G2 выше тира");
            Assert.That(catalog.ShipClass("unknown-hull"), Is.Null);
        });

        // A repair basis is keyed by profile id and exact revision, and any other revision yields
        // null. Module masses are looked up by module id, and a module with no entry returns null.
        var basis = catalog.RepairBasis(
            "f2-profile:diesel-pony", "q1-candidate.2")!;
        Assert.Multiple(() =>
        {
            Assert.That(basis.ModuleMassKg("engine-march"),
                Is.EqualTo(2_650), "база маршевого Pony — сухая масса экземпляра");
            Assert.That(basis.ModuleMassKg("generator"), Is.EqualTo(400));
            Assert.That(basis.ModuleMassKg("hull-systems"), Is.Null,
                "vital без износа — базы нет");
            Assert.That(basis.HullMassKg, Is.EqualTo(35_000),
                "оболочка корпуса Pony");
            Assert.That(catalog.RepairBasis(
                    "f2-profile:diesel-pony", "other"), Is.Null,
                "чужая revision — null");
        });
    }

    [Test]
    public void UseRuntimeRefusesCandidate()
    {
        // An approved catalog loads under Runtime, but Persistence is refused even for it. A
        // candidate status is refused under Runtime, checked via Parse with the qualification
        // context.
        Assert.DoesNotThrow(() => Load(F2ProfileUse.Runtime),
            "утверждённый каталог читается в Runtime");
        Assert.That(Code(() => Load(F2ProfileUse.Persistence)),
            Is.EqualTo("SERVICE_CATALOG_NOT_AUTHORIZED"),
            "Persistence — не разрешение каталога услуг");
        var candidate = Mutated(
            "\"status\": \"approved\"",
            "\"status\": \"candidate\"");
        Assert.That(
            Code(() => F2StationServiceCatalog.Parse(
                F2JsonTree.Parse(candidate), F2ProfileUse.Runtime, _context)),
            Is.EqualTo("SERVICE_CATALOG_NOT_AUTHORIZED"),
            "candidate по-прежнему запрещён в Runtime");
    }

    [TestCase("unknown-field", "INVALID_SERVICE_CATALOG")]
    [TestCase("unknown-station", "UNKNOWN_STATION")]
    [TestCase("duplicate-address", "DUPLICATE_STATION")]
    [TestCase("price-zero", "INVALID_TARIFF")]
    [TestCase("price-negative", "INVALID_TARIFF")]
    [TestCase("per-units-zero", "INVALID_TARIFF")]
    [TestCase("unknown-size", "UNKNOWN_TIER")]
    [TestCase("unknown-generation", "UNKNOWN_TIER")]
    [TestCase("basis-foreign-revision", "REPAIR_BASIS_MISMATCH")]
    [TestCase("basis-unknown-instance", "REPAIR_BASIS_MISMATCH")]
    [TestCase("basis-missing-wearing-module", "REPAIR_BASIS_MISMATCH")]
    [TestCase("basis-wrong-shell", "REPAIR_BASIS_MISMATCH")]
    [TestCase("class-missing-hull", "INVALID_SERVICE_CATALOG")]
    [TestCase("fuel-species-without-tariff", "INVALID_SERVICE_CATALOG")]
    [TestCase("schema-version", "INVALID_SERVICE_CATALOG")]
    [TestCase("floor-above-one", "INVALID_SERVICE_CATALOG")]
    [TestCase("rounding-enum", "INVALID_SERVICE_CATALOG")]
    [TestCase("sha-mismatch", "SERVICE_CATALOG_HASH_MISMATCH")]
    public void RefusalMatrix(string mutation, string expected)
    {
        // unknown-station turns 4/2 into 4/7, absent from the galaxy, and duplicate-address turns
        // it into 4/1, already listed. The size and generation edits anchor on the text closing
        // entry 1/1 and opening 1/2, so only 1/1's tier changes. basis-missing-wearing-module
        // drops the generator entry from the basis preceding the severin-mir one, and
        // basis-wrong-shell repoints the last basis's hull instance.
        string text = mutation switch
        {
            "unknown-field" => Mutated(
                "\"catalogRevision\": \"q5-candidate.1\",",
                "\"catalogRevision\": \"q5-candidate.1\", \"extra\": 1,"),
            "unknown-station" => Mutated(
                "\"sectorId\": 4,\n      \"stationId\": 2,",
                "\"sectorId\": 4,\n      \"stationId\": 7,"),
            "duplicate-address" => Mutated(
                "\"sectorId\": 4,\n      \"stationId\": 2,",
                "\"sectorId\": 4,\n      \"stationId\": 1,"),
            "price-zero" => Mutated(
                "\"unit\": \"MJ\",\n      \"credits\": 1,",
                "\"unit\": \"MJ\",\n      \"credits\": 0,"),
            "price-negative" => Mutated(
                "\"unit\": \"MJ\",\n      \"credits\": 1,",
                "\"unit\": \"MJ\",\n      \"credits\": -1,"),
            "per-units-zero" => Mutated(
                "\"perUnits\": 100,", "\"perUnits\": 0,"),
            "unknown-size" => Mutated(
                "\"size\": \"M\",\n        \"generation\": \"G1\"\n      }" +
                    "\n    },\n    {\n      \"sectorId\": 1,\n" +
                    "      \"stationId\": 2,",
                "\"size\": \"XXL\",\n        \"generation\": \"G1\"\n      }" +
                    "\n    },\n    {\n      \"sectorId\": 1,\n" +
                    "      \"stationId\": 2,"),
            "unknown-generation" => Mutated(
                "\"size\": \"M\",\n        \"generation\": \"G1\"\n      }" +
                    "\n    },\n    {\n      \"sectorId\": 1,\n" +
                    "      \"stationId\": 2,",
                "\"size\": \"M\",\n        \"generation\": \"G7\"\n      }" +
                    "\n    },\n    {\n      \"sectorId\": 1,\n" +
                    "      \"stationId\": 2,"),
            "basis-foreign-revision" => Mutated(
                "\"profileId\": \"f2-profile:diesel-pony\",\n      " +
                    "\"profileRevision\": \"q1-candidate.2\",",
                "\"profileId\": \"f2-profile:diesel-pony\",\n      " +
                    "\"profileRevision\": \"q1-candidate.1\","),
            "basis-unknown-instance" => Mutated(
                "\"fit:power-2\"", "\"fit:power-9\""),
            "basis-missing-wearing-module" => Mutated(
                "{\n          \"moduleId\": \"engine-turn\",\n" +
                    "          \"instanceIds\": [\n            \"fit:turn\"" +
                    "\n          ]\n        },\n        {\n" +
                    "          \"moduleId\": \"generator\",\n" +
                    "          \"instanceIds\": [\n            " +
                    "\"fit:power-2\"\n          ]\n        }\n      ],\n" +
                    "      \"hullInstanceId\": \"hull:shell\"\n    },\n" +
                    "    {\n      \"profileId\": \"f2-profile:severin-mir\"",
                "{\n          \"moduleId\": \"engine-turn\",\n" +
                    "          \"instanceIds\": [\n            \"fit:turn\"" +
                    "\n          ]\n        }\n      ],\n" +
                    "      \"hullInstanceId\": \"hull:shell\"\n    },\n" +
                    "    {\n      \"profileId\": \"f2-profile:severin-mir\""),
            "basis-wrong-shell" => Mutated(
                "\"hullInstanceId\": \"hull:shell\"\n    }\n  ],",
                "\"hullInstanceId\": \"builtin:cargo\"\n    }\n  ],"),
            "class-missing-hull" => Mutated(
                "\"hullId\": \"strizh\",", "\"hullId\": \"strizh-2\","),
            "fuel-species-without-tariff" => Mutated(
                "\"fuelSpecies\": [\n        \"diesel\"\n      ],",
                "\"fuelSpecies\": [\n        \"H2\"\n      ],"),
            "schema-version" => Mutated(
                "\"schemaVersion\": \"f2-station-services/1\"",
                "\"schemaVersion\": \"f2-station-services/2\""),
            "floor-above-one" => Mutated(
                "\"num\": 1,\n      \"den\": 4",
                "\"num\": 5,\n      \"den\": 4"),
            "rounding-enum" => Mutated(
                "\"rounding\": \"ceil-per-operation\"",
                "\"rounding\": \"floor-per-operation\""),
            "sha-mismatch" => Text,
            _ => throw new ArgumentOutOfRangeException(nameof(mutation)),
        };
        // sha-mismatch keeps the text unchanged and instead calls Load with an expected hash other
        // than _sha, because Parse performs no hash check.
        Assert.That(
            mutation == "sha-mismatch"
                ? Code(() => F2StationServiceCatalog.Load(
                    _bytes,
                    "0000000000000000000000000000000000000000000000000000000000000000",
                    F2ProfileUse.Qualification, _context))
                : CodeOfText(text),
            Is.EqualTo(expected), mutation);
    }

    [Test]
    public void LoaderFailsFast()
    {
        // A unique temporary directory keeps repeated runs apart, and the finally block removes it
        // even when an assertion fails.
        string directory = Path.Combine(
            Path.GetTempPath(), "u2-f2-services-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        try
        {
            string path = Path.Combine(directory, "station-services.json");
            // The path does not exist yet. A missing file surfaces as the refusal code
            // INVALID_SERVICE_CATALOG rather than an IO exception.
            Assert.That(
                Code(() => F2StationServiceCatalogLoader.LoadFromFile(
                    path, _sha, F2ProfileUse.Qualification, _context)),
                Is.EqualTo("INVALID_SERVICE_CATALOG"), "нет файла");
            File.WriteAllBytes(path, _bytes);
            Assert.That(
                F2StationServiceCatalogLoader.LoadFromFile(
                    path, _sha, F2ProfileUse.Qualification, _context).StationCount,
                Is.EqualTo(8));
            // One appended space keeps the JSON valid but changes the bytes, so the refusal comes
            // from the hash check and not from parsing.
            File.AppendAllText(path, " ");
            Assert.That(
                Code(() => F2StationServiceCatalogLoader.LoadFromFile(
                    path, _sha, F2ProfileUse.Qualification, _context)),
                Is.EqualTo("SERVICE_CATALOG_HASH_MISMATCH"), "иной sha256");
        }
        finally
        {
            Directory.Delete(directory, recursive: true);
        }
    }

    [Test]
    public void RuntimeContextUsesApprovedProfilesAndRefusesHistoricalCandidates()
    {
        // Building a runtime context from the same profiles succeeds. Resolving the candidate
        // profile revision exactly under Runtime is still refused with PROFILE_NOT_AUTHORIZED.
        Assert.DoesNotThrow(() => Context(F2ProfileUse.Runtime));
        Assert.That(
            Assert.Throws<F2FlightRefusalException>(() => _profiles.ResolveExact(
                "f2-profile:diesel-pony",
                "q1-candidate.2",
                F2ProfileUse.Runtime))!.Code,
            Is.EqualTo("PROFILE_NOT_AUTHORIZED"));
    }
}
