/*
 * NUnit tests for the restoration catalog, which maps each restoration project to the world object
 * it restores. Most tests build the catalog from the combat-region sector configs through the
 * shared test-data helper. They pin its object count, its known-from-start subset, its resource
 * requirements, positions, world-object keys and the three lookups. A second group builds the
 * catalog with RestorationCatalog.Build from hand-made SectorConfigData and expects
 * InvalidOperationException whenever two objects collide or a key does not match its object. One
 * test loads the galaxy config file and checks that station-bound projects share their station's
 * coordinates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NUnit.Framework;
using ALRALOR.Server.Config;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.Math;
using ALRALOR.Shared.Personal;
using ALRALOR.Shared.Restoration;
using ALRALOR.Shared.Tests.Helpers;
using static ALRALOR.Shared.Tests.Helpers.RestorationTestData;

namespace ALRALOR.Shared.Tests.Config;

/// <summary>
/// Резолв привязки объектов восстановления к диегетическим объектам мира (GD §3, §6.6, AC:40/42).
/// </summary>
[TestFixture]
public class RestorationCatalogTests
{
    /// <summary>Стартовый регион, собранный из разработческого конфига.</summary>
    private static RestorationCatalog CombatCatalog()
        => RestorationTestData.CombatCatalog();

    /// <summary>
    /// Both ids must be unique, because TryGetByProjectId and TryGetByLogicalObjectId can each
    /// return only one entry per id.
    /// </summary>
    [Test]
    public void CombatRegion_CarriesTenObjects_WithUniqueIds()
    {
        var catalog = CombatCatalog();

        Assert.That(
            catalog.All.Count,
            Is.EqualTo(10),
            "стартовый регион несёт ровно десять объектов восстановления (GD §2)");
        Assert.That(catalog.All.Select(e => e.ProjectId), Is.Unique);
        Assert.That(catalog.All.Select(e => e.LogicalObjectId), Is.Unique);
    }

    [Test]
    public void CombatRegion_UsesApprovedNativePlaceNames_AndCarriesAllStationDefinitions()
    {
        // The path is built from the test output directory, so this test needs
        // configs/galaxy/nachalo.json to be deployed beside the test assembly.
        var path = Path.Combine(AppContext.BaseDirectory, "configs", "galaxy", "nachalo.json");
        var galaxy = GalaxyConfigLoader.LoadFromFile(path);

        // Assert.Multiple runs every assertion in the block and reports all failures together
        // instead of stopping at the first.
        Assert.Multiple(() =>
        {
            Assert.That(galaxy.Manifest.NativeLocale, Is.EqualTo("en"));
            Assert.That(
                galaxy.Manifest.NameByLocale[galaxy.Manifest.NativeLocale],
                Is.EqualTo("Frontier One"));
            // Is.EqualTo compares sequences element by element, so this also fixes the order in
            // which the manifest lists its sectors; each name is read in that sector's own native
            // locale.
            Assert.That(
                galaxy.Manifest.Sectors.Select(s => s.NameByLocale[s.NativeLocale]),
                Is.EqualTo(new[]
                {
                    "Crossroads", "Северный", "天涯-Tianya", "Bridgeport",
                }));
        });

        // Stations from all sectors are flattened into "sector:station:name" strings and sorted by
        // sector id, then station id, so the expected list does not depend on the order of sectors
        // or stations in the file.
        var stations = galaxy.Sectors
            .SelectMany(location => location.Sector.Stations.Select(station =>
                (location.Sector.SectorId, station.Id,
                    Name: station.NameByLocale[station.NativeLocale])))
            .OrderBy(station => station.SectorId)
            .ThenBy(station => station.Id)
            .Select(station => $"{station.SectorId}:{station.Id}:{station.Name}")
            .ToList();
        Assert.That(
            stations,
            Is.EqualTo(new[]
            {
                "1:1:Аврора",
                "1:2:天工 · TG-808",
                "1:3:Profit Share",
                "2:1:Вахта",
                "3:1:开物 · KW-1668",
                "3:2:匠心 · JX-668",
                "4:1:The Ledger",
                "4:2:The Manifest",
            }));

        // Single throws on zero or on several matches, so these two lookups also check that sector
        // 3 and its station 2 each occur exactly once.
        var tianya = galaxy.Sectors.Single(l => l.Sector.SectorId == 3).Sector;
        var jiangxin = tianya.Stations.Single(station => station.Id == 2);
        Assert.Multiple(() =>
        {
            Assert.That(jiangxin.Position.X, Is.EqualTo(18_000f));
            Assert.That(jiangxin.Position.Y, Is.EqualTo(22_000f));
            Assert.That(jiangxin.Rotation_deg, Is.EqualTo(5f));
            // No decoration in sector 3 may use the profile "factory_dead_tianya".
            Assert.That(
                tianya.Decorations.Any(decoration =>
                    decoration.VisualProfile == "factory_dead_tianya"),
                Is.False);
        });

        // These restoration objects are bound to station definitions; each one must carry that
        // station's key and sit at that station's coordinates.
        var referencedObjects = new[]
        {
            (SectorId: 2, StationId: 1, LogicalObjectId: "severny_station_vahta"),
            (SectorId: 4, StationId: 2,
                LogicalObjectId: "bridgeport_destroyed_logistics_station"),
        };
        for (var i = 0; i < referencedObjects.Length; i++)
        {
            var (sectorId, stationId, logicalObjectId) = referencedObjects[i];
            var sector = galaxy.Sectors.Single(location => location.Sector.SectorId == sectorId).Sector;
            var station = sector.Stations.Single(candidate => candidate.Id == stationId);
            // Single again fails the test if the logical id is missing from the sector or appears
            // twice.
            var project = sector.RestorationObjects
                .Single(candidate => candidate.LogicalObjectId == logicalObjectId);

            // For example, sector 2 with station 1 gives "station:2:1".
            Assert.That(project.WorldObjectKey, Is.EqualTo($"station:{sectorId}:{stationId}"));
            // Position is nullable here; if it is null, .Value throws and the test fails, so this
            // also checks that the station-bound object has a position.
            Assert.That(
                station.Position.X,
                Is.EqualTo(project.Position!.Value.X),
                $"station:{sectorId}:{stationId}: x определения и restoration object обязаны совпадать");
            Assert.That(
                station.Position.Y,
                Is.EqualTo(project.Position!.Value.Y),
                $"station:{sectorId}:{stationId}: y определения и restoration object обязаны совпадать");
        }
    }

    /// <summary>
    /// EquivalentTo ignores order, so only the set of the three Crossroads ids is fixed.
    /// </summary>
    [Test]
    public void CombatRegion_KnownFromStart_IsExactlyThreeCrossroadsObjects()
    {
        var catalog = CombatCatalog();

        Assert.That(
            catalog.KnownFromStart.Select(e => e.LogicalObjectId).ToList(),
            Is.EquivalentTo(new[]
            {
                "crossroads_gate_tianya",
                "crossroads_gate_bridgeport",
                "crossroads_abandoned_platform",
            }),
            "с начала Personal известны ровно три проекта Перекрёстка (GD §3.1)");
        // All three known-from-start projects must lie in sector 1.
        Assert.That(catalog.KnownFromStart.All(e => e.SectorId == 1), Is.True);
    }

    /// <summary>
    /// Ten objects minus the three known from start leaves seven that must be inspected first.
    /// </summary>
    [Test]
    public void CombatRegion_EveryOtherObject_RequiresInspection()
    {
        var hidden = CombatCatalog().All
            .Where(e => !e.KnownFromStart)
            .Select(e => e.LogicalObjectId)
            .ToList();

        Assert.That(hidden.Count, Is.EqualTo(7));
        Assert.That(hidden, Does.Contain("severny_station_vahta"));
    }

    [Test]
    public void CombatRegion_CreditProjects_AreAvailableInDemo_MaterialOnesAreNot()
    {
        // The requirement amounts are long literals, matching the long values that Required is
        // compared against.
        var catalog = CombatCatalog();

        // GD §4: первые два — Credits, доступны; проект вахты — 100 Credits, тоже доступен.
        var creditProjects = new[]
        {
            (LogicalId: "crossroads_gate_tianya", Cr: 1_000L),
            (LogicalId: "crossroads_gate_bridgeport", Cr: 17_000L),
            (LogicalId: "severny_station_vahta", Cr: 100L),
        };

        foreach (var (logicalId, cr) in creditProjects)
        {
            // Each credit project must have exactly one requirement. That requirement must be
            // "credits", with the listed amount, available in the demo.
            Assert.That(catalog.TryGetByLogicalObjectId(logicalId, out var entry), Is.True, logicalId);
            Assert.That(entry.Requirements.Count, Is.EqualTo(1), logicalId);
            Assert.That(entry.Requirements[0].ResourceId, Is.EqualTo("credits"), logicalId);
            Assert.That(entry.Requirements[0].Required, Is.EqualTo(cr), logicalId);
            Assert.That(entry.Requirements[0].AvailableInDemo, Is.True, logicalId);
        }

        // Все остальные проекты кампании — материальные: в Demo-срезе недоступны.
        var creditIds = creditProjects.Select(p => p.LogicalId).ToHashSet();
        // These are the seven remaining entries. The count check comes first because All on an
        // empty requirement list would return true.
        foreach (var entry in catalog.All.Where(e => !creditIds.Contains(e.LogicalObjectId)))
        {
            Assert.That(entry.Requirements.Count, Is.GreaterThanOrEqualTo(1), entry.LogicalObjectId);
            Assert.That(
                entry.Requirements.All(r => !r.AvailableInDemo),
                Is.True,
                $"{entry.LogicalObjectId}: материалы недоступны в срезе Next Fest (GD §4)");
        }
    }

    /// <summary>
    /// The exact float comparison holds because 5 000 is exactly representable; every entry must
    /// carry this range from data.
    /// </summary>
    [Test]
    public void CombatRegion_InteractionRange_ComesFromData_AndIsFiveKilometres()
    {
        // GD §3.2: радиус приёма осмотра — 5 км.
        Assert.That(
            CombatCatalog().All.All(e => e.InteractionRange_m == 5_000f),
            Is.True,
            "радиус приёма осмотра задан данными (GD §3.2, envelope 5 км), а не числом в C#");
    }

    /// <summary>
    /// Keys follow kind:sector:id, for example "gate:1:2" for jump point 2 of sector 1. A platform
    /// key carries only the sector, as in "platform:1".
    /// </summary>
    [Test]
    public void CombatRegion_WorldObjectKeys_ArePinnedToTheDesignTable()
    {
        var catalog = CombatCatalog();
        var expected = new Dictionary<string, string>
        {
            ["crossroads_gate_tianya"] = "gate:1:2",
            ["crossroads_gate_bridgeport"] = "gate:1:3",
            ["crossroads_abandoned_platform"] = "platform:1",
            ["severny_station_vahta"] = "station:2:1",
            ["severny_destroyed_fuel_station"] = "station:2:2",
            ["severny_destroyed_dock"] = "other:2:1",
            ["severny_destroyed_l_gates"] = "gate:2:2",
            ["tianya_destroyed_l_gates"] = "gate:3:2",
            ["bridgeport_destroyed_logistics_station"] = "station:4:2",
            ["bridgeport_destroyed_xl_gates"] = "gate:4:2",
        };

        // ToDictionary also throws if a logical id repeats, and dictionary equality checks every
        // pair in both directions, so an extra or missing entry fails too.
        Assert.That(
            catalog.All.ToDictionary(e => e.LogicalObjectId, e => e.WorldObjectKey.ToString()),
            Is.EqualTo(expected),
            "привязка logicalObjectId → worldObjectKey обязана совпадать с таблицей ТЗ U2-l37dh §2.5");
    }

    [Test]
    public void CombatRegion_WorldObjectKeys_AreUniqueAndBelongToTheirSector()
    {
        // Every key must be unique, and the sector inside a key must equal the sector that holds
        // the object.
        var catalog = CombatCatalog();

        Assert.That(
            catalog.All.Select(e => e.WorldObjectKey),
            Is.Unique,
            "один ключ на два объекта = один признак в файле открыл бы два проекта");
        Assert.That(
            catalog.All.All(e => e.WorldObjectKey.SectorId == e.SectorId),
            Is.True,
            "сектор в ключе — тот же, в котором стоит объект");
    }

    [Test]
    public void GateAnchor_ResolvesToJumpPointPosition_WithoutDuplicatingCoordinates()
    {
        // A gate object has no coordinates of its own; Build copies them from the jump point it is
        // anchored to.
        Assert.That(
            CombatCatalog().TryGetByLogicalObjectId("crossroads_gate_tianya", out var gate),
            Is.True);

        // Координата ворот живёт в jumpPoints конфига; для Перекрёстка — (–13 000; +22 516.66).
        Assert.That(gate.Position.X, Is.EqualTo(-13_000f), "позиция Ворот берётся из записи jumpPoints своего сектора");
        // Within(0.01f) absorbs the float rounding of 22 516.66.
        Assert.That(gate.Position.Y, Is.EqualTo(22_516.66f).Within(0.01f));
    }

    [Test]
    public void OwnPositionAnchor_IsTakenAsIs()
    {
        // A platform is anchored to its own position, so the value from the data is used
        // unchanged.
        Assert.That(
            CombatCatalog().TryGetByLogicalObjectId("crossroads_abandoned_platform", out var platform),
            Is.True);

        // Заброшенная платформа Crossroads — (+6 447.214; +9 894.427).
        Assert.That(platform.Position.X, Is.EqualTo(6_447.214f).Within(0.01f));
        Assert.That(platform.Position.Y, Is.EqualTo(9_894.427f).Within(0.01f));
    }

    [Test]
    public void LookupByProjectId_FindsTheSameEntry()
    {
        var catalog = CombatCatalog();

        // Project id 1 maps to the Tianya gate of Crossroads.
        Assert.That(catalog.TryGetByProjectId(1, out var byId), Is.True);
        Assert.That(byId.LogicalObjectId, Is.EqualTo("crossroads_gate_tianya"));

        // Unknown ids return false instead of throwing.
        Assert.That(catalog.TryGetByProjectId(999, out _), Is.False);
        Assert.That(catalog.TryGetByLogicalObjectId("нет такого", out _), Is.False);
    }

    [Test]
    public void LookupByWorldObjectKey_FindsEveryEntryUnderItsOwnKey_AndNothingElse()
    {
        var catalog = CombatCatalog();
        // Is.SameAs needs reference equality, so the key index must hold the same instances that
        // All exposes.
        foreach (var entry in catalog.All)
        {
            Assert.That(
                catalog.TryGetByWorldObjectKey(entry.WorldObjectKey, out var byKey),
                Is.True,
                entry.WorldObjectKey.ToString());
            Assert.That(byKey, Is.SameAs(entry), entry.WorldObjectKey.ToString());
        }

        // Sector 2's jump point 2 is a restoration object, found under its parsed key.
        Assert.That(
            catalog.TryGetByWorldObjectKey(
                WorldObjectKey.Parse("gate:2:2"), out var deepGate),
            Is.True);
        Assert.That(deepGate.LogicalObjectId, Is.EqualTo("severny_destroyed_l_gates"));

        // A key that parses correctly but has no restoration object behind it must return false,
        // for example sector 2's jump point 1 or sector 3's station 1.
        Assert.That(
            catalog.TryGetByWorldObjectKey(WorldObjectKey.Parse("gate:2:1"), out _),
            Is.False,
            "рабочие Ворота Crossroads ↔ Северный — не объект восстановления");
        Assert.That(
            catalog.TryGetByWorldObjectKey(WorldObjectKey.Parse("station:3:1"), out _),
            Is.False);
    }

    [Test]
    public void All_IsOrderedByProjectId()
    {
        // All must list entries by ascending ProjectId, whatever the sector order.
        Assert.That(
            CombatCatalog().All.Select(e => e.ProjectId),
            Is.Ordered.Ascending);
    }

    private static SectorConfigData SectorWith(
        int sectorId,
        params RestorationObjectData[] objects)
    {
        // This sector has no jump points, so any gate anchor placed in it cannot be resolved.
        return new SectorConfigData
        {
            SectorId = sectorId,
            Name = "test",
            JumpPoints = Array.Empty<JumpPointData>(),
            RestorationObjects = objects,
        };
    }

    [Test]
    public void Build_Throws_OnDuplicateProjectIdAcrossSectors()
    {
        // Both objects share project id 42 but have different logical ids and keys, so only the
        // project id collides.
        var sectors = new List<SectorConfigData>
        {
            SectorWith(1, ObjectData(
                projectId: 42,
                logicalObjectId: "a_object",
                worldObjectKey: "station:1:1",
                kind: RestorationObjectKind.Station)),
            SectorWith(2, ObjectData(
                projectId: 42,
                logicalObjectId: "b_object",
                worldObjectKey: "station:2:1",
                kind: RestorationObjectKind.Station)),
        };

        // The message must contain the id and both logical ids, so the duplicate can be found in
        // the config.
        var ex = Assert.Throws<InvalidOperationException>(() => RestorationCatalog.Build(sectors));
        Assert.That(ex!.Message, Does.Contain("42"));
        Assert.That(
            ex.Message,
            Does.Contain("a_object").And.Contain("b_object"),
            "текст обязан назвать ОБА столкнувшихся объекта — иначе искать дубль негде");
    }

    [Test]
    public void Build_Throws_OnDuplicateLogicalObjectIdAcrossSectors()
    {
        // Project ids and keys differ, so the only collision is the logical id "same_object".
        var sectors = new List<SectorConfigData>
        {
            SectorWith(1, ObjectData(
                projectId: 1,
                logicalObjectId: "same_object",
                worldObjectKey: "station:1:1",
                kind: RestorationObjectKind.Station)),
            SectorWith(2, ObjectData(
                projectId: 2,
                logicalObjectId: "same_object",
                worldObjectKey: "station:2:1",
                kind: RestorationObjectKind.Station)),
        };

        var ex = Assert.Throws<InvalidOperationException>(() => RestorationCatalog.Build(sectors));
        Assert.That(ex!.Message, Does.Contain("same_object"));
    }

    [Test]
    [TestCase("gate:1:1")]
    [TestCase("station:2:1")]
    [TestCase("platform:1")]
    [TestCase("other:1:3")]
    public void Build_Throws_WhenLogicalObjectIdParsesAsWorldObjectKey(string logicalObjectId)
    {
        // The key "station:1:1" is valid and matches the Station kind, so the only cause of
        // failure is a logical id that parses as a world-object key.
        var sectors = new List<SectorConfigData>
        {
            SectorWith(1, ObjectData(
                projectId: 1,
                logicalObjectId: logicalObjectId,
                worldObjectKey: "station:1:1",
                kind: RestorationObjectKind.Station)),
        };

        // The message must quote the offending id and contain the phrase "ключ объекта мира".
        var ex = Assert.Throws<InvalidOperationException>(() => RestorationCatalog.Build(sectors));
        Assert.That(
            ex!.Message,
            Does.Contain($"'{logicalObjectId}'").And.Contain("ключ объекта мира"));
    }

    /// <summary>Сектор с двумя Вратами, чтобы привязка <c>anchorJumpPointId</c> была проверяемой.</summary>
    private static SectorConfigData SectorWithGates(
        int sectorId,
        int[] jumpPointIds,
        params RestorationObjectData[] objects)
    {
        // Jump point id becomes the X coordinate in thousands, for example id 2 is placed at (2
        // 000, 0).
        var gates = new List<JumpPointData>();
        foreach (var id in jumpPointIds)
        {
            gates.Add(new JumpPointData { JumpPointId = id, Position = new Vector2(id * 1000f, 0f) });
        }

        return new SectorConfigData
        {
            SectorId = sectorId,
            Name = "test",
            JumpPoints = gates.ToArray(),
            RestorationObjects = objects,
        };
    }

    [Test]
    public void Build_Throws_OnDuplicateWorldObjectKeyAcrossSectors()
    {
        // Два объекта под одним ключом противоречат друг другу так же, как два под одним
        // logicalObjectId, поэтому сборка обязана упасть.
        var sectors = new List<SectorConfigData>
        {
            SectorWith(1, ObjectData(
                projectId: 1,
                logicalObjectId: "first_station",
                worldObjectKey: "station:1:1",
                kind: RestorationObjectKind.Station)),
            SectorWith(1, ObjectData(
                projectId: 2,
                logicalObjectId: "second_station",
                worldObjectKey: "station:1:1",
                kind: RestorationObjectKind.Station)),
        };

        // As with project ids, the message must name the key and both colliding objects.
        var ex = Assert.Throws<InvalidOperationException>(() => RestorationCatalog.Build(sectors));

        Assert.That(ex!.Message, Does.Contain("station:1:1"));
        Assert.That(
            ex.Message,
            Does.Contain("first_station").And.Contain("second_station"),
            "текст обязан назвать ОБА столкнувшихся объекта — иначе искать дубль негде");
    }

    [Test]
    [TestCase(
        "station:2:1", RestorationObjectKind.Station, 0, "указывает на сектор 2")]
    [TestCase(
        "gate:1:1", RestorationObjectKind.Station, 0,
        "вид ключа Gate не совпадает с видом объекта Station")]
    [TestCase(
        "gate:1:2", RestorationObjectKind.Gate, 1,
        "называет Ворота 2, а якорь объекта — jumpPointIdOrZero=1")]
    public void Build_Throws_WhenWorldObjectKeyBindingIsBroken(
        string worldObjectKey,
        RestorationObjectKind kind,
        int jumpPointIdOrZero,
        string expectedReason)
    {
        // The sector has jump points 1 and 2, so every anchor in these cases resolves. Each case
        // breaks only one binding: the key's sector, its kind, or its gate id against the anchor.
        var sectors = new List<SectorConfigData>
        {
            SectorWithGates(1, new[] { 1, 2 }, ObjectData(
                projectId: 1,
                logicalObjectId: "misbound_object",
                worldObjectKey: worldObjectKey,
                kind: kind,
                jumpPointIdOrZero: jumpPointIdOrZero)),
        };

        // Запись сектора 1 в Personal.Flags по "station:2:1" открыла бы проект объекта сектора 2.
        var ex = Assert.Throws<InvalidOperationException>(() => RestorationCatalog.Build(sectors));

        // Each case must name the object and give its own reason text.
        Assert.That(
            ex!.Message,
            Does.Contain("misbound_object").And.Contain(expectedReason));
    }

    [Test]
    public void Build_ResolvesWorldObjectKey_ForEveryKind()
    {
        // Gate, Station, Platform и Other — четыре вида ключа протокола.
        var sector = SectorWithGates(
            5,
            new[] { 3 },
            ObjectData(
                projectId: 1,
                logicalObjectId: "a_gate",
                worldObjectKey: "gate:5:3",
                kind: RestorationObjectKind.Gate,
                jumpPointIdOrZero: 3),
            ObjectData(
                projectId: 2,
                logicalObjectId: "a_station",
                worldObjectKey: "station:5:1",
                kind: RestorationObjectKind.Station),
            ObjectData(
                projectId: 3,
                logicalObjectId: "a_platform",
                worldObjectKey: "platform:5",
                kind: RestorationObjectKind.Platform),
            ObjectData(
                projectId: 4,
                logicalObjectId: "an_other",
                worldObjectKey: "other:5:1",
                kind: RestorationObjectKind.Other));

        // Project ids 1 to 4 follow the declaration order, so ordering by ProjectId keeps the
        // expected sequence.
        var entries = RestorationCatalog.Build(new List<SectorConfigData> { sector }).All;

        Assert.That(
            entries.Select(e => e.WorldObjectKey),
            Is.EqualTo(new[]
            {
                WorldObjectKey.Gate(5, 3),
                WorldObjectKey.Station(5, 1),
                WorldObjectKey.Platform(5),
                WorldObjectKey.Other(5, 1),
            }));
    }

    [Test]
    public void Build_Throws_WhenGateAnchorPointsAtMissingJumpPoint()
    {
        // The gate anchor names jump point 77, but the sector has no jump points at all.
        var sectors = new List<SectorConfigData>
        {
            // Секция sectors[].jumpPoints пуста: якорь Ворот 77 некуда резолвить.
            SectorWith(1, ObjectData(
                projectId: 1,
                logicalObjectId: "ghost_gate",
                worldObjectKey: "gate:1:77",
                kind: RestorationObjectKind.Gate,
                jumpPointIdOrZero: 77)),
        };

        var ex = Assert.Throws<InvalidOperationException>(() => RestorationCatalog.Build(sectors));
        // The message must contain 77, so the missing anchor can be found.
        Assert.That(ex!.Message, Does.Contain("77"));
    }

    [Test]
    public void Build_AcceptsSectorWithoutObjects()
    {
        // A sector with no restoration objects is valid and gives an empty catalog and an empty
        // known-from-start list.
        var catalog = RestorationCatalog.Build(new List<SectorConfigData>
        {
            SectorWith(1),
        });

        Assert.That(catalog.All, Is.Empty);
        Assert.That(catalog.KnownFromStart, Is.Empty);
    }

    [Test]
    public void Build_OfSingleSector_CarriesOnlyItsObjects()
    {
        // Only the first loaded combat sector is used. Its catalog must hold just that sector's
        // three objects, with none from other sectors.
        var sector = RestorationTestData.LoadCombatSectors()[0];

        var catalog = RestorationCatalog.Build(new List<SectorConfigData> { sector });

        Assert.That(catalog.All.Count, Is.EqualTo(3));
        Assert.That(
            catalog.TryGetByLogicalObjectId("severny_station_vahta", out _),
            Is.False,
            "объекты Северного живут в его секторе, не здесь");
    }
}
