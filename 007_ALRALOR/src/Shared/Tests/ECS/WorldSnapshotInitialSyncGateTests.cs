/*
 * Checks how WorldSnapshotInitialSyncGate turns the sector entities built by
 * SectorInitializationSystem into a SectorConfigProto for the initial world snapshot. The proto
 * carries stations, zones, jump points, decorations, the platform and the per-locale sector,
 * region and destination names. Each test gets a fresh GameContext and fills it from the
 * Perekrestok test content, sometimes with gates 2 and 3 wrecked by the private helpers. It then
 * sets the gate's optional properties (DestinationSectorNamesByLocale, RegionNamesByLocale,
 * ProjectAllRoutesOperational), calls BuildSectorConfigSnapshot once and checks the result.
 * Initialize must run before the build, because an empty context yields null. The all-open tests
 * also check that the projection changes only the wire proto and never the jump point components
 * in ECS.
 */
using System.Collections.Generic;
using System.Linq;
using Entitas;
using NUnit.Framework;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.ECS.Serialization;
using ALRALOR.Shared.ECS.Systems;
using ALRALOR.Shared.Proto;

namespace ALRALOR.Shared.Tests.ECS;

/// <summary>
/// Initial Sync: сервер кладёт текущий конфиг сектора (SectorConfigProto) в снапшот мира.
/// null — у сектора без конфига: GetWorldSnapshotResponse.sector_config пустой.
/// </summary>
[TestFixture]
public class WorldSnapshotInitialSyncGateTests
{
    /// <summary>
    /// Shared by every test in the fixture. Setup replaces it before each test and TearDown
    /// destroys its entities afterwards, so sector entities from one test cannot appear in the next
    /// snapshot.
    /// </summary>
    private GameContext _context;

    [SetUp]
    public void Setup() => _context = new GameContext();

    /// <summary>
    /// Clears entities created by Initialize; without this, a later test on the same context could
    /// find a stale sector config.
    /// </summary>
    [TearDown]
    public void TearDown() => _context.DestroyAllEntities();

    // ── Позитив: сектор Перекрёсток, конфиг собран SectorInitializationSystem.

    [Test]
    public void SectorConfigSnapshot_BuildsFullPerekrestokDescription()
    {
        // Initialize writes the sector entities into the context; BuildSectorConfigSnapshot only
        // reads them, so this call must come first.
        SectorInitializationSystem.Initialize(_context, WorldContentTestData.LoadPerekrestok());

        var gate = new WorldSnapshotInitialSyncGate();
        // A gate with default properties has no manifest names and no all-open projection, so the
        // snapshot shows the config data as loaded.
        SectorConfigProto? first = gate.BuildSectorConfigSnapshot(_context);

        // Null here would mean no sector config was found in the context, the case tested next.
        Assert.That(first, Is.Not.Null);
        Assert.That(first!.SectorId, Is.EqualTo(1), "Перекрёсток sector_id");
        Assert.That(first.Stations.Count, Is.EqualTo(3));
        // Counts are tied to the Perekrestok test content: 3 stations, 1 zone, 3 jump points.
        Assert.That(first.Zones.Count, Is.EqualTo(1), "выпуск 0.28: одна зона — металлическое поле");
        Assert.That(first.JumpPoints.Count, Is.EqualTo(3));
        Assert.That(first.Platform, Is.Not.Null);
    }

    [Test]
    public void SectorConfigSnapshot_NullForMvp0Sandbox()
    {
        // null — у сектора без конфига.
        var gate = new WorldSnapshotInitialSyncGate();

        // The context was never initialized, so there is no sector config to find; the gate
        // returns null rather than an empty proto.
        Assert.That(gate.BuildSectorConfigSnapshot(_context), Is.Null);
    }

    // ── Конфиг сектора найден — SectorConfig несёт обе декорации.
    [Test]
    public void SectorConfig_IncludesTwoDecorations_SchemaVersion2()
    {
        SectorInitializationSystem.Initialize(_context, WorldContentTestData.LoadPerekrestok());
        var gate = new WorldSnapshotInitialSyncGate();

        // Same default gate as the first test; this one checks the decoration list and the schema
        // version.
        SectorConfigProto? cfg = gate.BuildSectorConfigSnapshot(_context);
        Assert.That(cfg, Is.Not.Null);

        // The schema version is a fixed value in the proto; 2 is expected once decorations are
        // part of the config.
        Assert.That(cfg!.SchemaVersion, Is.EqualTo(2),
            "schema_version бампнут до 2 после добавления decorations");
        Assert.That(cfg.Decorations.Count, Is.EqualTo(2), "Перекрёсток несёт 2 грузовика");
        // ToDictionary throws on a duplicate DecorationId, so this line also asserts that the two
        // ids are unique.
        var byId = cfg.Decorations.ToDictionary(d => d.DecorationId, d => d);
        Assert.That(byId.ContainsKey(1) && byId.ContainsKey(2), Is.True, "DecorationId 1 и 2");

        // The message states that ShipConfigRef comes from the preset's ShipConfig and not from
        // DecorationComponent; the expected value pins that lookup.
        Assert.That(byId[1].ShipConfigRef, Is.EqualTo("cargo_transport_preset"),
            "ShipConfigRef берётся из ShipConfig пресета, не из DecorationComponent");
        Assert.That(byId[1].VisualProfile, Is.EqualTo("cargo_massive_transport"));
        // Positions are floats, so the check allows 0.01 of tolerance around the authored X of
        // 27463.
        Assert.That(byId[2].Position.X, Is.EqualTo(+27_463f).Within(1e-2f));
        // Only a positive size is required; the exact value depends on the preset.
        Assert.That(byId[1].SizeM, Is.GreaterThan(0f), "Size_m передан для radar/AOI");
    }

    // ── Dock-конфиг станции едет в SectorConfig: dock 500 м (тег 7),
    // comm-зона 5000 (тег 10), порог скорости 5 (тег 11).

    [Test]
    public void SectorConfig_Stations_CarryDockThresholds()
    {
        SectorInitializationSystem.Initialize(_context, WorldContentTestData.LoadPerekrestok());
        var gate = new WorldSnapshotInitialSyncGate();

        SectorConfigProto? cfg = gate.BuildSectorConfigSnapshot(_context);
        Assert.That(cfg, Is.Not.Null);
        // All three stations must be present before the loop, or the per-station checks could pass
        // on an empty list.
        Assert.That(cfg!.Stations.Count, Is.EqualTo(3));
        // Each station must carry the same baseline values: dock radius 500, communication zone
        // 5000, speed threshold 5.
        foreach (StationConfigProto s in cfg.Stations)
        {
            Assert.That(s.DockRadiusM, Is.EqualTo(500f).Within(1e-3f),
                $"станция {s.Id}: dock-радиус baseline 500 (тег 7, уже слался)");
            Assert.That(s.CommunicationZoneRadiusM, Is.EqualTo(5_000f).Within(1e-3f),
                $"станция {s.Id}: comm-зона baseline 5000 (тег 10)");
            Assert.That(s.DockSpeedThresholdMps, Is.EqualTo(5f).Within(1e-3f),
                $"станция {s.Id}: порог скорости baseline 5 (тег 11)");
        }
    }

    // ── Поля ворот и имя соседа из манифеста едут в SectorConfig; без записи в манифесте
    // карта имён пустая.
    [Test]
    public void SectorConfig_JumpPoints_CarryGateFieldsAndDestinationNames()
    {
        // The wrecked variant turns gates 2 and 3 into wrecked gates while gate 1 stays
        // operational, so the two gates give contrasting results.
        SectorInitializationSystem.Initialize(_context, PerekrestokWithWreckedEastWest());
        // The names map is keyed by destination sector id. Only sector 2 is listed, so only a gate
        // whose destination is sector 2 receives names.
        var gate = new WorldSnapshotInitialSyncGate
        {
            DestinationSectorNamesByLocale = new Dictionary<int, IReadOnlyDictionary<string, string>>
            {
                [2] = new Dictionary<string, string>
                {
                    ["ru"] = "Северный",
                    ["zh"] = "北域",
                    ["en"] = "Severny",
                },
            },
        };

        // ProjectAllRoutesOperational stays false here, so gate 2 keeps its wrecked condition in
        // the wire.
        SectorConfigProto? proto = gate.BuildSectorConfigSnapshot(_context);

        Assert.That(proto, Is.Not.Null);

        // Single throws if the id is missing or duplicated, so each lookup also checks that jump
        // point ids are unique.
        JumpPointProto jp1 = proto!.JumpPoints.Single(j => j.JumpPointId == 1);
        Assert.That(jp1.RotationDeg, Is.EqualTo(180f).Within(1e-3f));
        Assert.That(jp1.Caliber, Is.EqualTo((int)GateCaliber.S));
        Assert.That(jp1.Condition, Is.EqualTo((int)GateCondition.operational));
        // The twin gate id is copied from the config field DestinationJumpPointIdOrNull, here 1
        // for gate 1.
        Assert.That(jp1.DestinationJumpPointId, Is.EqualTo(1),
            "Ворота-2 S2 (протокол 21): id ворот-близнеца едет в wire из конфига (DestinationJumpPointIdOrNull ворот №1 = 1)");
        // Gate 1 points at sector 2, so its ru name comes from the manifest entry for key 2.
        Assert.That(jp1.DestinationNameByLocale["ru"], Is.EqualTo("Северный"),
            "имя соседа обогащено из манифеста (в конфиг ворот имя не входит)");

        JumpPointProto jp2 = proto.JumpPoints.Single(j => j.JumpPointId == 2);
        Assert.That(jp2.Condition, Is.EqualTo((int)GateCondition.wrecked));
        // Gate 2's destination has no entry in the map, so its name map stays empty instead of
        // holding blanks.
        Assert.That(jp2.DestinationNameByLocale.Count, Is.EqualTo(0), "нет записи имени в манифесте — поле пустое");
    }

    // ── Имя текущего сектора и имя региона едут по локалям манифеста;
    // без манифеста карты пустые.
    [Test]
    public void SectorConfig_CarriesSectorAndRegionNamesForEveryManifestLocale()
    {
        // Plain Perekrestok content; only name maps are checked, so gate conditions do not matter
        // here.
        SectorInitializationSystem.Initialize(_context, WorldContentTestData.LoadPerekrestok());
        var dests = new Dictionary<string, string>
        {
            ["ru"] = "Перекрёсток",
            ["zh"] = "十字路口",
            ["en"] = "Crossroads",
        };
        var regions = new Dictionary<string, string>
        {
            ["ru"] = "Начало",
            ["zh"] = "起点",
            ["en"] = "Nachalo",
        };
        // Key 1 is also the current sector id, so the same map feeds NameByLocale for this sector
        // and destination names for any gate pointing at sector 1.
        var gate = new WorldSnapshotInitialSyncGate
        {
            DestinationSectorNamesByLocale = new Dictionary<int, IReadOnlyDictionary<string, string>>
            {
                // Ключ — текущий сектор этого gate.
                [1] = dests,
                [2] = new Dictionary<string, string>
                {
                    ["ru"] = "Северный",
                    ["zh"] = "北域",
                    ["en"] = "Severny",
                },
            },
            RegionNamesByLocale = regions,
        };

        // The gate looks up its own sector id in DestinationSectorNamesByLocale to fill
        // NameByLocale, and copies RegionNamesByLocale into RegionNameByLocale.
        SectorConfigProto? proto = gate.BuildSectorConfigSnapshot(_context);

        Assert.That(proto, Is.Not.Null);
        // If the sector id were not 1, key 1 would not apply and the name checks below would test
        // the wrong entry.
        Assert.That(proto!.SectorId, Is.EqualTo(1), "предусловие кейса: собран Перекрёсток");

        // Every locale in the manifest entry is copied; with three entries the map has exactly
        // three keys.
        Assert.That(proto.NameByLocale.Count, Is.EqualTo(3),
            "все локали манифеста попадают в имя текущего сектора");
        Assert.That(proto.NameByLocale["ru"], Is.EqualTo("Перекрёсток"));
        Assert.That(proto.NameByLocale["zh"], Is.EqualTo("十字路口"));
        Assert.That(proto.NameByLocale["en"], Is.EqualTo("Crossroads"));

        Assert.That(proto.RegionNameByLocale.Count, Is.EqualTo(3),
            "все локали манифеста попадают в имя региона");
        Assert.That(proto.RegionNameByLocale["ru"], Is.EqualTo("Начало"));
        Assert.That(proto.RegionNameByLocale["zh"], Is.EqualTo("起点"));
        Assert.That(proto.RegionNameByLocale["en"], Is.EqualTo("Nachalo"));

        // The locale maps are added alongside the scalar Name, which is still filled.
        Assert.That(proto.Name, Is.Not.Empty,
            "скаляр name продолжает заполняться — карты аддитивны, не замена");
    }

    [Test]
    public void SectorConfig_EmptyLocaleMaps_WithoutManifest_ScalarNameIntact()
    {
        SectorInitializationSystem.Initialize(_context, WorldContentTestData.LoadPerekrestok());
        var gate = new WorldSnapshotInitialSyncGate();

        // With no manifest maps set, both locale maps stay empty while the scalar name is still
        // filled.
        SectorConfigProto? proto = gate.BuildSectorConfigSnapshot(_context);

        Assert.That(proto, Is.Not.Null);
        Assert.That(proto!.NameByLocale.Count, Is.EqualTo(0),
            "без манифеста имя сектора по локалям не заполняется");
        Assert.That(proto.RegionNameByLocale.Count, Is.EqualTo(0),
            "без манифеста имя региона не заполняется");
        Assert.That(proto.Name, Is.Not.Empty,
            "скаляр name в legacy-режиме работает как прежде — карты его не ломают");
    }

    [Test]
    public void SectorConfig_SectorAndRegionNames_ComeFromDistinctSources()
    {
        // Имя сектора и имя региона — разные источники: значения различны.
        SectorInitializationSystem.Initialize(_context, WorldContentTestData.LoadPerekrestok());

        // Distinct marker values make sure that swapping the sector and region sources would fail
        // the asserts below.
        var destsBook = new Dictionary<string, string> { ["ru"] = "ИМЯ-СЕКТОРА" };
        var regions = new Dictionary<string, string> { ["ru"] = "ИМЯ-РЕГИОНА" };
        var gate = new WorldSnapshotInitialSyncGate
        {
            DestinationSectorNamesByLocale = new Dictionary<int, IReadOnlyDictionary<string, string>>
            {
                // Ключ — текущий сектор этого gate.
                [1] = destsBook,
            },
            RegionNamesByLocale = regions,
        };

        SectorConfigProto? proto = gate.BuildSectorConfigSnapshot(_context);

        // No null check precedes this line, so a null proto fails the test with a
        // NullReferenceException.
        Assert.That(proto!.NameByLocale["ru"], Is.EqualTo("ИМЯ-СЕКТОРА"));
        Assert.That(proto.RegionNameByLocale["ru"], Is.EqualTo("ИМЯ-РЕГИОНА"));
    }

    [Test]
    public void SectorConfig_JumpPoints_EmptyDestinationNames_WithoutManifest()
    {
        SectorInitializationSystem.Initialize(_context, WorldContentTestData.LoadPerekrestok());
        var gate = new WorldSnapshotInitialSyncGate();

        // Without a manifest, no gate gets destination names, whatever its destination sector.
        SectorConfigProto? proto = gate.BuildSectorConfigSnapshot(_context);

        foreach (JumpPointProto jp in proto!.JumpPoints)
            Assert.That(jp.DestinationNameByLocale.Count, Is.EqualTo(0),
                $"ворота {jp.JumpPointId}: без манифеста имена соседей не заполняются");
    }

    // ── Состояние ворот едет в SectorConfig: без флага — как в конфиге, под all-open —
    // спроецировано только в wire.

    [Test]
    public void Wire_WithoutFlag_CarriesConfigConditionAndIsActive()
    {
        // Gates 2 and 3 are wrecked and inactive in the config; with the flag off the wire must
        // repeat that.
        SectorInitializationSystem.Initialize(_context, PerekrestokWithWreckedEastWest());
        var gate = new WorldSnapshotInitialSyncGate();

        SectorConfigProto? proto = gate.BuildSectorConfigSnapshot(_context);

        // Ровно как в конфиге сектора — без all-open проекции.
        foreach (int id in new[] { 2, 3 })
        {
            // Both the condition and IsActive are checked, since a projection could change one
            // without the other.
            JumpPointProto jp = proto!.JumpPoints.Single(j => j.JumpPointId == id);
            Assert.That(jp.Condition, Is.EqualTo((int)GateCondition.wrecked),
                $"ворота {id}: wire-condition = конфиг (wrecked), без проекции");
            Assert.That(jp.IsActive, Is.False, $"ворота {id}: wire-isActive = конфиг");
        }

        // Gate 1 is operational in the config and stays so, which shows the wrecked result above
        // comes from the config and not from a default.
        JumpPointProto jp1 = proto!.JumpPoints.Single(j => j.JumpPointId == 1);
        Assert.That(jp1.Condition, Is.EqualTo((int)GateCondition.operational));
        Assert.That(jp1.IsActive, Is.True);
    }

    [Test]
    public void AllOpenProjection_LinkedGatesProjectOperational_EcsUntouched()
    {
        SectorInitializationSystem.Initialize(_context, PerekrestokWithWreckedEastWest());
        // With ProjectAllRoutesOperational set, gates that have a destination are written to the
        // wire as operational and active.
        var gate = new WorldSnapshotInitialSyncGate { ProjectAllRoutesOperational = true };

        SectorConfigProto? proto = gate.BuildSectorConfigSnapshot(_context);

        // Ворота с соседом проецируются в wire как рабочие и активные.
        foreach (int id in new[] { 2, 3 })
        {
            JumpPointProto jp = proto!.JumpPoints.Single(j => j.JumpPointId == id);
            Assert.That(jp.Condition, Is.EqualTo((int)GateCondition.operational),
                $"ворота {id}: wire-condition спроецирован под all-open");
            Assert.That(jp.IsActive, Is.True, $"ворота {id}: wire-isActive спроецирован");
        }

        // ECS не тронут: разрушенные ворота остаются wrecked и неактивными.
        foreach (GameEntity e in _context.GetEntities(GameMatcher.JumpPoint))
        {
            // Gate 1 is skipped because it is operational in the config, so it cannot show whether
            // ECS was changed.
            if (e.jumpPoint.JumpPointId != 1)
            {
                Assert.That(e.jumpPoint.Condition, Is.EqualTo(GateCondition.wrecked),
                    $"ворота {e.jumpPoint.JumpPointId}: ECS-condition не тронут");
                Assert.That(e.jumpPoint.IsActive, Is.False,
                    $"ворота {e.jumpPoint.JumpPointId}: ECS-isActive не тронут");
            }
        }
    }

    // Ворота без соседа проекцию all-open не получают.
    [Test]
    public void AllOpenProjection_GateWithoutNeighbor_NotProjected()
    {
        LocationConfig config = PerekrestokWithWreckedEastWest();
        JumpPointData jp3 = config.Sector.JumpPoints.Single(j => j.JumpPointId == 3);
        // Zero in both destination fields makes gate 3 a gate without a neighbor, so the
        // projection skips it.
        jp3.DestinationSectorIdOrNull = 0;
        jp3.DestinationJumpPointIdOrNull = 0;
        // The config is changed before Initialize, so the entities are built with gate 3 already
        // unlinked.
        SectorInitializationSystem.Initialize(_context, config);
        var gate = new WorldSnapshotInitialSyncGate { ProjectAllRoutesOperational = true };

        SectorConfigProto? proto = gate.BuildSectorConfigSnapshot(_context);

        JumpPointProto wire3 = proto!.JumpPoints.Single(j => j.JumpPointId == 3);
        Assert.That(wire3.Condition, Is.EqualTo((int)GateCondition.wrecked),
            "ворота без соседа: wire как в конфиге, проекции нет");
        Assert.That(wire3.IsActive, Is.False);
        // No projection means no suffix trimming, so the full English sign with the out-of-service
        // suffix fills the ru slot.
        Assert.That(wire3.SignTextByLocale["ru"], Is.EqualTo("→ Bridgeport · out of service"),
            "ворота без соседа: player-facing статус остаётся английским и честным");

        // Соседние ворота остаются спроецированы.
        JumpPointProto wire2 = proto.JumpPoints.Single(j => j.JumpPointId == 2);
        // Gate 2 still has its neighbor, so unlinking gate 3 must not stop gate 2 from being
        // projected.
        Assert.That(wire2.Condition, Is.EqualTo((int)GateCondition.operational));
        Assert.That(wire2.IsActive, Is.True);
    }

    // ── Вывеска спроецированных ворот: под all-open статус-суффикс отсекается,
    // чтобы текст не спорил с condition/is_active.

    [Test]
    public void AllOpenProjection_SignText_DropsStatusSuffix_FromManifestNames()
    {
        LocationConfig config = PerekrestokWithWreckedEastWest();
        SectorInitializationSystem.Initialize(_context, config);
        // Имена назначений — из манифеста.
        var gate = new WorldSnapshotInitialSyncGate
        {
            ProjectAllRoutesOperational = true,
            DestinationSectorNamesByLocale = new Dictionary<int, IReadOnlyDictionary<string, string>>
            {
                [3] = new Dictionary<string, string>
                {
                    ["ru"] = "Тянья", ["zh"] = "天涯", ["en"] = "Tianya",
                },
                [4] = new Dictionary<string, string>
                {
                    ["ru"] = "Bridgeport", ["zh"] = "桥港", ["en"] = "Bridgeport",
                },
            },
        };

        // Gate 2 points at sector 3 and gate 3 at sector 4, so each gets its own manifest names
        // for the rebuilt signs.
        SectorConfigProto? proto = gate.BuildSectorConfigSnapshot(_context);

        JumpPointProto jp2 = proto!.JumpPoints.Single(j => j.JumpPointId == 2);
        // The sign is rebuilt as an arrow plus the destination name with no status suffix, so it
        // agrees with the projected operational condition.
        Assert.That(jp2.SignTextByLocale["ru"], Is.EqualTo("→ Тянья"));
        Assert.That(jp2.SignTextByLocale["zh"], Is.EqualTo("→ 天涯"));
        Assert.That(jp2.SignTextByLocale["en"], Is.EqualTo("→ Tianya"));

        JumpPointProto jp3 = proto.JumpPoints.Single(j => j.JumpPointId == 3);
        Assert.That(jp3.SignTextByLocale["ru"], Is.EqualTo("→ Bridgeport"));
        Assert.That(jp3.SignTextByLocale["zh"], Is.EqualTo("→ 桥港"));
        Assert.That(jp3.SignTextByLocale["en"], Is.EqualTo("→ Bridgeport"));

        // For both projected gates, no locale may be lost and no value may keep the " · "
        // separator.
        foreach (int id in new[] { 2, 3 })
        {
            JumpPointProto jp = proto.JumpPoints.Single(j => j.JumpPointId == id);
            Assert.That(jp.SignTextByLocale.Count, Is.EqualTo(3),
                $"ворота {id}: player-facing native замещает wire-слот ru, локали не потеряны");
            foreach (KeyValuePair<string, string> kv in jp.SignTextByLocale)
                Assert.That(kv.Value, Does.Not.Contain(" · "),
                    $"ворота {id} [{kv.Key}]: статус-суффикс отсечён (вывеска = «рабочая»)");
        }

        // Sector 2 is not in this manifest, so gate 1's ru slot takes the English authored sign,
        // which has no suffix since gate 1 is operational.
        Assert.That(
            proto.JumpPoints.Single(j => j.JumpPointId == 1).SignTextByLocale["ru"],
            Is.EqualTo("→ Severny"));
    }

    [Test]
    public void AllOpenProjection_SignText_DropsStatusSuffix_WithoutManifestNames()
    {
        LocationConfig config = PerekrestokWithWreckedEastWest();
        SectorInitializationSystem.Initialize(_context, config);
        // Имя соседа есть в манифесте только в ru.
        var gate = new WorldSnapshotInitialSyncGate
        {
            ProjectAllRoutesOperational = true,
            DestinationSectorNamesByLocale = new Dictionary<int, IReadOnlyDictionary<string, string>>
            {
                [3] = new Dictionary<string, string> { ["ru"] = "Тянья" },
            },
        };

        // Only sector 3 has a manifest entry and only in ru, so the other locales must come from
        // trimming the config signs.
        SectorConfigProto? proto = gate.BuildSectorConfigSnapshot(_context);

        JumpPointProto jp2 = proto!.JumpPoints.Single(j => j.JumpPointId == 2);
        // The manifest ru name of sector 3 fills the ru slot directly.
        Assert.That(jp2.SignTextByLocale["ru"], Is.EqualTo("→ Тянья"));
        // The config text "→ 天涯 · 停用" is cut at " · ", leaving "→ 天涯".
        Assert.That(jp2.SignTextByLocale["zh"], Is.EqualTo("→ 天涯"),
            "zh: «停用» отсечено по « · »");
        Assert.That(jp2.SignTextByLocale["en"], Is.EqualTo("→ Tianya"),
            "en: «out of service» отсечено");

        // Gate 3 has no manifest entry at all, so every locale comes from the trimmed config
        // signs, and ru takes the English form.
        JumpPointProto jp3 = proto.JumpPoints.Single(j => j.JumpPointId == 3);
        Assert.That(jp3.SignTextByLocale.Count, Is.EqualTo(3),
            "player-facing native замещает wire-слот ru, локали не потеряны");
        // The ru slot is "→ Bridgeport" because it takes the trimmed English sign, not the Russian
        // config sign with its status.
        Assert.That(jp3.SignTextByLocale["ru"], Is.EqualTo("→ Bridgeport"));
        Assert.That(jp3.SignTextByLocale["zh"], Is.EqualTo("→ 桥港"));
        Assert.That(jp3.SignTextByLocale["en"], Is.EqualTo("→ Bridgeport"));
    }

    [Test]
    public void Wire_WithoutFlag_SignText_ByteForByteFromConfig()
    {
        LocationConfig config = PerekrestokWithWreckedEastWest();
        SectorInitializationSystem.Initialize(_context, config);
        var gate = new WorldSnapshotInitialSyncGate();

        // The flag is off, so sign texts pass through untouched apart from the ru slot.
        SectorConfigProto? proto = gate.BuildSectorConfigSnapshot(_context);

        // Walking the config's jump points (not the wire ones) ensures every configured gate
        // appears in the wire.
        foreach (JumpPointData configJp in config.Sector.JumpPoints)
        {
            JumpPointProto wire = proto!.JumpPoints.Single(j => j.JumpPointId == configJp.JumpPointId);
            // The wire map must have the same number of locales as the config: the ru slot is
            // replaced in place, not added.
            Assert.That(wire.SignTextByLocale.Count, Is.EqualTo(configJp.SignTextByLocale.Count),
                $"ворота {configJp.JumpPointId}: player-facing native занимает wire-слот ru");
            // Every locale other than ru must match the config text exactly, suffix included.
            foreach (KeyValuePair<string, string> kv in configJp.SignTextByLocale)
                if (kv.Key != "ru")
                    Assert.That(wire.SignTextByLocale[kv.Key], Is.EqualTo(kv.Value),
                        $"ворота {configJp.JumpPointId} [{kv.Key}]: authored-локаль бит-в-бит из конфига");
            // ru — player-facing native (английская подпись конфига), а не ru-подпись конфига.
            Assert.That(wire.SignTextByLocale["ru"], Is.EqualTo(configJp.SignTextByLocale["en"]));
        }
    }

    [Test]
    public void AllOpenProjection_SignText_OperationalGate_KeepsAuthoredLocales_AndUsesNativeDestination()
    {
        LocationConfig config = PerekrestokWithWreckedEastWest();
        SectorInitializationSystem.Initialize(_context, config);

        // Guard: the all-open projection here touches ONLY origins whose config is already
        // operational-with-destination. If the production config ever stops designing these
        // gates as operational, this test must not pass vacuously — fix or remove the test.
        JumpPointData configJp1 = config.Sector.JumpPoints.Single(j => j.JumpPointId == 1);
        // These guards stop the test from passing vacuously if gate 1 ever stops being operational
        // and active in the content.
        Assert.That(configJp1.Condition, Is.EqualTo(GateCondition.operational),
            "guard: ворота №1 Перекрёстка рабочие в конфиге");
        Assert.That(configJp1.IsActive, Is.True, "guard: ворота №1 активны в конфиге");

        // Sector 2 is gate 1's destination and sector 3 is gate 2's, so both gates get native
        // names from this manifest.
        var gate = new WorldSnapshotInitialSyncGate
        {
            ProjectAllRoutesOperational = true,
            DestinationSectorNamesByLocale = new Dictionary<int, IReadOnlyDictionary<string, string>>
            {
                [2] = new Dictionary<string, string>
                    { ["ru"] = "Полярная Звезда", ["zh"] = "北极星", ["en"] = "Polaris" },
                [3] = new Dictionary<string, string>
                    { ["ru"] = "Тянья", ["zh"] = "天涯", ["en"] = "Tianya" },
            },
        };

        // Gate 1 needs no projection, but its ru slot is still rebuilt from the manifest name of
        // its destination.
        SectorConfigProto? proto = gate.BuildSectorConfigSnapshot(_context);

        JumpPointProto wire1 = proto!.JumpPoints.Single(j => j.JumpPointId == 1);
        // Same locale count as the config, so the rebuilt ru replaces the existing slot.
        Assert.That(wire1.SignTextByLocale.Count, Is.EqualTo(configJp1.SignTextByLocale.Count),
            "ворота №1: player-facing native занимает wire-слот ru");
        // Authored non-ru locales of an operational gate stay unchanged even with the projection
        // on.
        foreach (KeyValuePair<string, string> kv in configJp1.SignTextByLocale)
            if (kv.Key != "ru")
                Assert.That(wire1.SignTextByLocale[kv.Key], Is.EqualTo(kv.Value),
                    $"ворота №1 [{kv.Key}]: authored-локаль рабочих ворот не искажается");
        // With a manifest entry present, ru is an arrow plus the manifest's native name of the
        // destination sector, not the authored English sign.
        Assert.That(wire1.SignTextByLocale["ru"], Is.EqualTo("→ Полярная Звезда"),
            "player-facing имя направления имеет один источник — native имя сектора в манифесте");
        Assert.That(wire1.Condition, Is.EqualTo((int)GateCondition.operational),
            "ворота №1: wire-condition как в конфиге (проекции нечего менять)");
        Assert.That(wire1.IsActive, Is.True);

        // Ворота №2 под all-open проецируются, вывеска пересобрана без статус-суффикса.
        JumpPointProto wire2 = proto.JumpPoints.Single(j => j.JumpPointId == 2);
        // Guard against a vacuous pass: gate 2 must really have been projected to operational.
        Assert.That(wire2.Condition, Is.EqualTo((int)GateCondition.operational),
            "guard: ворота №2 спроецированы (не vacuous pass)");
        // Gate 2's rebuilt ru comes from the manifest name of sector 3, with no status suffix.
        Assert.That(wire2.SignTextByLocale["ru"], Is.EqualTo("→ Тянья"),
            "ворота №2: вывеска спроецированных ворот пересобрана без статус-суффикса");
    }

    /// <summary>
    /// Песочница Перекрёстка (<see cref="WorldContentTestData.LoadPerekrestok"/>)
    /// с двумя разрушенными (wrecked) воротами №2 и №3.
    /// Их подписи во всех локалях несут статус-суффикс.
    /// </summary>
    private static LocationConfig PerekrestokWithWreckedEastWest()
    {
        // Each call loads a fresh copy of the content, so tests can change it without affecting
        // each other.
        LocationConfig config = WorldContentTestData.LoadPerekrestok();
        // Every wrecked sign ends with the " · " separator and a status, which the trimming tests
        // depend on.
        Wreck(config, 2, "→ Тянья · не работают", "→ 天涯 · 停用", "→ Tianya · out of service");
        Wreck(config, 3, "→ Bridgeport · не работают", "→ 桥港 · 停用", "→ Bridgeport · out of service");
        return config;
    }

    /// <summary>
    /// Changes the loaded config, so it must run before SectorInitializationSystem.Initialize
    /// builds entities from it; Single throws if the id is absent.
    /// </summary>
    private static void Wreck(LocationConfig config, int jumpPointId, string ru, string zh, string en)
    {
        JumpPointData jp = config.Sector.JumpPoints.Single(j => j.JumpPointId == jumpPointId);
        // Wrecked and inactive are set together, matching the pair the wire tests check.
        jp.Condition = GateCondition.wrecked;
        jp.IsActive = false;
        // Only the ru, zh and en entries are overwritten; any other locale in the sign map keeps
        // its authored text.
        jp.SignTextByLocale["ru"] = ru;
        jp.SignTextByLocale["zh"] = zh;
        jp.SignTextByLocale["en"] = en;
    }
}
