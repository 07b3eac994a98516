/*
 * These tests check GameWorldManager. It builds one GameWorld per sector from a galaxy manifest
 * and per-sector configs, either through its constructor with in-memory twin fixtures or through
 * LoadFromFile and FromLoadedGalaxy over JSON files. The restoration tests list which objects are
 * complete at boot. They then check pending and restored stations and gates in two places: the
 * authored sector config and the live ECS entities. Stations are also checked in the wire snapshot
 * built by WorldSnapshotInitialSyncGate. The negative tests expect ArgumentException with specific
 * message fragments. The U2_MULTI_SECTOR variable is saved and cleared in SetUp and put back in
 * TearDown, so the tests that set it cannot leak state.
 */
using Entitas;
using NUnit.Framework;
using ALRALOR.Server;
using ALRALOR.Server.Config;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.ECS.Serialization;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.ECS.Systems;
using ALRALOR.Shared.Personal;
using ALRALOR.Shared.Proto;
using ALRALOR.Shared.Restoration;
using ALRALOR.Shared.Ships;
using ALRALOR.Shared.Tests.Helpers;
using Vector2 = ALRALOR.Shared.Math.Vector2;
using StationProximityEventType = ALRALOR.Shared.ECS.Components.StationProximityEventType;

namespace ALRALOR.Shared.Tests.Server;

using Math = System.Math;

/// <summary>
/// Многосекторный сервер — Фаза 2 плана, раздел 3.3: <see cref="GameWorldManager"/> как владелец
/// всех секторов галактики (<see cref="GameWorld"/> per sector + <see cref="SectorRouter"/>).
/// Покрывает:
/// <list type="bullet">
///   <item><description>
///     путь <c>LoadFromFile</c> на демо-двойнике <c>Tests/Fixtures/sectors/twin-*.json</c>:
///     менеджер поднимает миры ДВУХ секторов, маршрутизатор знает ребро и графы сходятся
///     (warnings пуст);
///   </description></item>
///   <item><description>
///     path-резолв относительно МАНИФЕСТА (не CWD): загрузка из чужой директории;
///   </description></item>
///   <item><description>
///     fail-fast-конструктор: отсутствующий/не-деfьолт <c>startSectorId</c>, дубликат
///     sectorId, чужая схема — исключение (known-good start, §8 #3);
///   </description></item>
///   <item><description>
///     валидаторные негативы через лоадер: startSectorId ведёт в disabled-сектор;
///   </description></item>
///   <item><description>
///     <see cref="GameWorldManager.LoadStartSectorConfig(string, string)"/> (стартовый сектор
///     + online-path выбор <see cref="GameWorldManager.StartSectorId"/>),
///     broken manifest → loud.
///   </description></item>
/// </list>
/// </summary>
[TestFixture]
public class GameWorldManagerTests
{
    /// <summary>
    /// Fixed tick length passed to every manager built here: 1/30 s, about 0.0333 s per step.
    /// </summary>
    private const float Dt = 1f / 30f;
    /// <summary>
    /// Name of the multi-sector switch variable. SetUp, TearDown and both ResolveMultiSectorEnabled
    /// tests use it, and the failure test expects it inside the exception message.
    /// </summary>
    private const string MultiSectorEnv = "U2_MULTI_SECTOR";

    /// <summary>
    /// Value of the variable before the current test ran, or null when it was unset; TearDown
    /// writes it back.
    /// </summary>
    private string? _originalEnv;

    /// <summary>
    /// Tolerance match of 0.01 on each axis, and a null position never matches. Example: expected
    /// (100, 50) matches (100.005, 50), but (100.02, 50) fails on X.
    /// </summary>
    private static bool IsNearPosition(Vector2Proto? position, Vector2 expected) =>
        position != null
        && Math.Abs(position.X - expected.X) <= 0.01f
        && Math.Abs(position.Y - expected.Y) <= 0.01f;

    [SetUp]
    public void Setup()
    {
        // Снапшот внешнего env U2_MULTI_SECTOR (senior-cleanup): тесты явно управляют им,
        // но чужое окружение (CI/IDE) не должно молча управлять дефолтами соседних тестов.
        _originalEnv = Environment.GetEnvironmentVariable(MultiSectorEnv);
        // Clearing the variable makes every test start from the unset state, so
        // ResolveMultiSectorEnabled sees its default unless a test sets a value itself.
        Environment.SetEnvironmentVariable(MultiSectorEnv, null);
    }

    [TearDown]
    public void TearDown()
    {
        // Writing back a null original removes the variable again rather than leaving an empty
        // value.
        Environment.SetEnvironmentVariable(MultiSectorEnv, _originalEnv);
    }

    /// <summary>Multi-sector менеджер над slice-A fixture (Alpha↔Beta, стартовый 1).</summary>
    private static GameWorldManager CreateTwin() =>
        new(
            GalaxyTestFixtures.TwinManifest(),
            GalaxyTestFixtures.TwinSectorConfigs(),
            Dt,
            enableCollisions: false,
            includeDisabledSectors: false);

    [Test]
    public void Manager_LoadsAllEnabled_DisabledSectorNotLoaded()
    {
        // The twin manifest has sectors 1 and 2 enabled and sector 3 disabled;
        // includeDisabledSectors is false here.
        var manager = CreateTwin();

        // EquivalentTo ignores order, so only the set of loaded sector ids matters.
        Assert.That(manager.Worlds.Keys, Is.EquivalentTo(new[] { 1, 2 }),
            "все enabled-сектора манифеста, disabled 3 отсутствует");
        Assert.That(manager.StartSectorId, Is.EqualTo(1));
        // SameAs checks reference identity: StartWorld must be the very instance GetWorld(1)
        // returns, not an equal copy.
        Assert.That(manager.StartWorld, Is.SameAs(manager.GetWorld(1)));
        Assert.That(manager.GetWorld(2).LocationConfig.Sector!.SectorId, Is.EqualTo(2));
    }

    [Test]
    public void FreshPersonal_ExposesVisibleBackingForEveryRestorationObject()
    {
        // Loads the shipped nachalo.json from the test output directory. The empty completed list
        // means no restoration object counts as finished, which models a fresh Personal run.
        var manager = GameWorldManager.FromLoadedGalaxy(
            GalaxyConfigLoader.LoadFromFile(Path.Combine(
                AppContext.BaseDirectory, "configs", "galaxy", "nachalo.json")),
            Dt, false, false, Array.Empty<WorldObjectKey>(),
            livingPaintContactSink: null, f2Adapter: null);
        // Each catalog entry gets its own new sync gate, and a snapshot of the world of that
        // entry's sector.
        foreach (var entry in RestorationTestData.CombatCatalog().All)
        {
            var sync = new WorldSnapshotInitialSyncGate();
            var config = sync.BuildSectorConfigSnapshot(
                manager.GetWorld(entry.SectorId).Context);
            Assert.That(config, Is.Not.Null,
                $"project {entry.ProjectId}: sector_config обязан прийти");
            // HasVisibleBacking picks the matching rule from the entry's object kind; the message
            // names the project and key that failed.
            Assert.That(HasVisibleBacking(config!, entry), Is.True,
                $"project {entry.ProjectId} '{entry.LogicalObjectId}' "
                + $"({entry.WorldObjectKey}) обязан иметь видимый объект в свежем "
                + "Personal до восстановления");
        }

        // Sector 3 must also expose station id 2 as an ordinary station entity, independent of the
        // catalog loop above.
        Assert.That(StationIds(manager.GetWorld(3)), Does.Contain(2),
            "匠心 · JX-668 — обычная живая станция");
    }

    [Test]
    public void SharedOnlineDefault_MaterializesAllAuthoredStations()
    {
        // Unlike the Personal tests, this one passes null for completed objects instead of an
        // empty list.
        var loaded = GalaxyConfigLoader.LoadFromFile(
            Path.Combine(AppContext.BaseDirectory, "configs", "galaxy", "nachalo.json"));
        var manager = GameWorldManager.FromLoadedGalaxy(
            loaded, Dt, false, false, completedRestorationObjects: null,
            livingPaintContactSink: null, f2Adapter: null);

        // Shared Online never reads a Personal ledger: step 4 is an ordinary
        // Sector 2 station, not a map-only pending backing.
        Assert.Multiple(() =>
        {
            // Assert.Multiple reports both missing stations together instead of stopping at the
            // first.
            Assert.That(StationIds(manager.GetWorld(2)), Does.Contain(1),
                "Shared Online не читает Personal progress: Вахта уже работает");
            Assert.That(StationIds(manager.GetWorld(4)), Does.Contain(2),
                "Shared Online не читает Personal progress: The Manifest уже работает");
        });
    }

    [Test]
    public void CompletedStation_IsMaterializedAtBoot_AndCanBeMaterializedOnceAtRuntime()
    {
        // One completed key: station 1 in sector 2, the first row of the pending-station test
        // cases below.
        var completedProject2 = new[]
        {
            WorldObjectKey.Station(2, 1),
        };
        var resumed = GameWorldManager.FromLoadedGalaxy(
            GalaxyConfigLoader.LoadFromFile(Path.Combine(
                AppContext.BaseDirectory, "configs", "galaxy", "nachalo.json")),
            Dt, false, false, completedProject2, livingPaintContactSink: null, f2Adapter: null);

        // The station completed before boot is present as an entity straight after construction.
        Assert.That(StationIds(resumed.GetWorld(2)), Does.Contain(1),
            "завершение переживает перезапуск");
        // The first runtime materialization of station 2 in sector 4 reports true and the repeat
        // reports false; the count check below shows there is still exactly one entity with that
        // id.
        Assert.That(resumed.MaterializeStation(WorldObjectKey.Station(4, 2)), Is.True);
        Assert.That(resumed.MaterializeStation(WorldObjectKey.Station(4, 2)), Is.False,
            "повторный запуск не создаёт дубль станции");
        Assert.That(StationIds(resumed.GetWorld(4)).Count(id => id == 2), Is.EqualTo(1));
    }

    /// <summary>
    /// Each row gives sector, station, name while pending, name after restoration, logical object
    /// id and restoration project id for one restorable station in nachalo.json.
    /// </summary>
    [TestCase(2, 1, "Вахта", "Вахта", "severny_station_vahta", 4)]
    [TestCase(4, 2, "Destroyed Logistics Station", "The Manifest",
        "bridgeport_destroyed_logistics_station", 9)]
    public void PendingStation_IsVisibleNonDockable_ThenSameEntityBecomesOperational(
        int sectorId, int stationId, string pendingName, string restoredName,
        string logicalObjectId, int projectId)
    {
        // An empty completed list makes both case stations start pending.
        var manager = GameWorldManager.FromLoadedGalaxy(
            GalaxyConfigLoader.LoadFromFile(Path.Combine(
                AppContext.BaseDirectory, "configs", "galaxy", "nachalo.json")),
            Dt, false, false, completedRestorationObjects: Array.Empty<WorldObjectKey>(),
            livingPaintContactSink: null, f2Adapter: null);
        var world = manager.GetWorld(sectorId);
        var syncGate = new WorldSnapshotInitialSyncGate();
        var pendingSnapshot = syncGate.BuildSectorConfigSnapshot(world.Context);
        // Single throws unless exactly one wire station has this id, so this also checks that the
        // snapshot holds no duplicate.
        var pendingWire = pendingSnapshot.Stations.Single(
            station => station.Id == stationId);
        Assert.Multiple(() =>
        {
            // Names are read through the wire locale key of NativeNameMap; the pending name
            // differs from the restored one only in the second case.
            Assert.That(pendingWire.NameByLocale[NativeNameMap.WireLocale], Is.EqualTo(pendingName),
                "до восстановления клиент видит имя/label разрушенного объекта");
            Assert.That(pendingWire.DockRadiusM, Is.GreaterThan(0f),
                "пространственный envelope объекта остаётся доступен клиенту");
            // The pending marker lives inside VisualProfile, and TryGetPendingLogicalObjectId
            // returns it only while the station is pending.
            Assert.That(RestorationStationPresentation.TryGetPendingLogicalObjectId(
                    pendingWire.VisualProfile, out var pendingLogicalObjectId), Is.True,
                "wire-маркер переводит контекстное действие клиента из Dock в INSPECT");
            Assert.That(pendingLogicalObjectId, Is.EqualTo(logicalObjectId));
        });

        var pending = world.Context
            .GetEntities(GameMatcher.StationConfig)
            .Single(entity => entity.stationConfig.Id == stationId);
        // The creation index is kept so the restored entity can later be shown to be the same
        // Entitas entity.
        var pendingCreationIndex = pending.creationIndex;
        var pendingStation = pending.stationConfig;
        Assert.Multiple(() =>
        {
            Assert.That(pendingStation.IsRestorationPending, Is.True);
            Assert.That(pendingStation.RestorationProjectId, Is.EqualTo(projectId));
            Assert.That(pendingStation.RestorationLogicalObjectId,
                Is.EqualTo(logicalObjectId));
        });

        // Even a pilot who happens to be authoritatively inside the authored dock envelope
        // remains outside the dock state while the project is still open.
        var ship = PlayerSessionTestFixture.CreateStrizhConfig(6f);
        // Builds a ship 100 units along X from the pending station's position, with rotation 0 and
        // id 41; 41 is reused as the clientId of the dock requests.
        var player = EntityFactory.CreateShip(
            world.Context,
            ship,
            new Vector2(pendingStation.Position.X + 100f, pendingStation.Position.Y),
            0f,
            41);
        // The session is accepted at time 1000.0, and one proximity pass then fills
        // player.stationProximity with per-station state and events.
        var session = new SessionLifecycleSystem(world.Context);
        session.OnConnectionAccepted(player, "Docking Test", ship, 1000.0);
        new StationProximitySystem(world.Context).Execute();
        Assert.Multiple(() =>
        {
            Assert.That(player.stationProximity.PendingEvents.Any(evt =>
                    evt.StationId == stationId
                    && evt.EventType == StationProximityEventType.DockReady),
                Is.False,
                "разрушенная станция не должна сообщать DockReady даже внутри authored dock-зоны");
            // ByStationId must already hold an entry for this station; a missing key would throw
            // and fail the test instead of reading false.
            Assert.That(player.stationProximity.ByStationId[stationId].InsideDockZone, Is.False,
                "разрушенная станция не должна входить в dock-state до completion");
        });

        // The docking system receives a contract lifecycle over a generation stub and the default
        // offer catalog. Its errors go to a recording sink so the rejection can be read back
        // below.
        var addressResolver = new SectorAddressResolver(world.Context);
        var recordedErrors = new RecordingClientErrorSink();
        var docking = new DockingSystem(world.Context,
            new AvailableContractsLifecycleSystem(
                new ContractGenerationSystemStub(
                    addressResolver,
                    ContractOfferCatalogLoader.LoadDefault()),
                addressResolver),
            recordedErrors);
        docking.EnqueueDockRequest(
            clientId: 41, player, stationId: pendingStation.Id);
        // A single tick at the same timestamp handles the queued request; a pending station must
        // reject it right here.
        docking.Tick(1000.0);
        // LastFor returns the newest error recorded for this player, or null when none was raised.
        var rejection = recordedErrors.LastFor(player);
        Assert.Multiple(() =>
        {
            Assert.That(player.locationContext.State, Is.EqualTo(LocationState.InFlight),
                "разрушенная станция не создает серверный dock-state");
            Assert.That(rejection, Is.Not.Null,
                "разрушенная станция обязана отклонить стыковку");
            Assert.That(rejection!.Reason, Is.EqualTo("restoration_required"));
            // The detail string must carry both project_id and logical_object_id so the client can
            // open the right project.
            Assert.That(rejection.Detail, Does.Contain($"project_id={projectId}"));
            Assert.That(rejection.Detail, Does.Contain($"logical_object_id={logicalObjectId}"),
                "отказ предлагает точный проект, который открывается через INSPECT");
        });

        // A repeated completion event is idempotent and must not spawn a duplicate station.
        Assert.That(manager.MaterializeStation(
            WorldObjectKey.Station(sectorId, stationId)), Is.True);
        Assert.That(manager.MaterializeStation(
            WorldObjectKey.Station(sectorId, stationId)), Is.False,
            "повторный completion идемпотентен");

        var restored = world.Context
            .GetEntities(GameMatcher.StationConfig)
            .Single(entity => entity.stationConfig.Id == stationId);
        // An equal creationIndex proves completion changed the existing entity in place rather
        // than deleting it and creating a new one.
        Assert.That(restored.creationIndex, Is.EqualTo(pendingCreationIndex),
            "completion переводит тот же объект в рабочее состояние, а не создаёт второй");

        // The same gate instance builds the second snapshot, now reflecting the restored station's
        // name, dock zone and lack of a pending marker.
        var restoredSnapshot = syncGate.BuildSectorConfigSnapshot(world.Context);
        var restoredWire = restoredSnapshot.Stations.Single(
            station => station.Id == stationId);
        Assert.Multiple(() =>
        {
            Assert.That(restoredWire.NameByLocale[NativeNameMap.WireLocale],
                Is.EqualTo(restoredName),
                "после обновления разовое описание получает восстановленную станцию с утверждённым именем");
            Assert.That(restoredWire.DockRadiusM, Is.GreaterThan(0f),
                "после восстановления клиент получает штатную dock-зону");
            Assert.That(RestorationStationPresentation.TryGetPendingLogicalObjectId(
                    restoredWire.VisualProfile, out _), Is.False,
                "после восстановления HUD снова получает обычное dock-действие");
        });

        var dockingStation = restored.stationConfig;
        // Proximity is recomputed so the restored station's dock zone state is current before the
        // new request is queued.
        new StationProximitySystem(world.Context).Execute();
        docking.EnqueueDockRequest(
            clientId: 41, player, stationId: dockingStation.Id);
        // The first tick starts docking. The second advances the clock by the docking duration
        // converted from seconds with ×1000; a 5 s duration would give a second tick at 6000.0.
        docking.Tick(1000.0);
        docking.Tick(
            1000.0 + dockingStation.DockingDuration_s * 1000.0);

        Assert.Multiple(() =>
        {
            Assert.That(player.locationContext.State, Is.EqualTo(LocationState.Docked),
                "после completion тот же корабль проходит штатную state-проверку стыковки");
            Assert.That(player.locationContext.StationIdOrZero,
                Is.EqualTo(stationId));
            // Available contracts appear only when the docked flow reached the station services,
            // which is what the lifecycle system supplied above is for.
            Assert.That(player.hasAvailableContracts, Is.True,
                "восстановленная станция обслуживается обычным станционным контуром");
        });
    }

    [Test]
    public void ActivateGatePair_RestoresBothAuthoredAndLiveSides()
    {
        // Null completed objects here, so gates keep their authored state until the test forces
        // both sides down.
        var manager = GameWorldManager.FromLoadedGalaxy(
            GalaxyConfigLoader.LoadFromFile(Path.Combine(
                AppContext.BaseDirectory, "configs", "galaxy", "nachalo.json")),
            Dt, false, false, completedRestorationObjects: null,
            livingPaintContactSink: null, f2Adapter: null);
        // Gate 2 in sector 1 and gate 1 in sector 3 are the two ends of one pair. Both are forced
        // to wrecked and inactive, in the authored config and on the live entity.
        SetGateState(manager.GetWorld(1), 2, GateCondition.wrecked, isActive: false);
        SetGateState(manager.GetWorld(3), 1, GateCondition.wrecked, isActive: false);

        // The pair is addressed by one side's key, sector 1 gate 2; the return value lists the
        // sector ids whose worlds were changed.
        var affected = manager.ActivateGatePair(WorldObjectKey.Gate(1, 2));

        // Both ends must be reported and switched to operational and active, authored and live
        // alike.
        Assert.That(affected, Is.EquivalentTo(new[] { 1, 3 }));
        AssertGateState(manager.GetWorld(1), 2, GateCondition.operational, isActive: true);
        AssertGateState(manager.GetWorld(3), 1, GateCondition.operational, isActive: true);
    }

    /// <summary>
    /// Collects the ids of every StationConfig entity, pending ones included. Duplicates are kept,
    /// which lets the materialization test count copies of one id.
    /// </summary>
    private static int[] StationIds(GameWorld world) =>
        world.Context.GetEntities(GameMatcher.StationConfig)
            .Select(entity => entity.stationConfig.Id)
            .ToArray();

    /// <summary>
    /// A station counts as visible if a wire station has its local id or a decoration sits within
    /// 0.01 of the catalog position. A gate must match a jump point id, a platform the sector
    /// platform's position (a missing platform gives null, so false), and other objects a
    /// decoration by position. Unknown kinds give false.
    /// </summary>
    private static bool HasVisibleBacking(
        SectorConfigProto config,
        Shared.Restoration.RestorationCatalogEntry record) =>
        record.ObjectKind switch
        {
            RestorationObjectKind.Station => config.Stations.Any(station =>
                    station.Id == record.WorldObjectKey.LocalId)
                || config.Decorations.Any(decoration => IsNearPosition(
                    decoration.Position, record.Position)),
            RestorationObjectKind.Gate => config.JumpPoints.Any(gate =>
                gate.JumpPointId == record.WorldObjectKey.LocalId),
            RestorationObjectKind.Platform => IsNearPosition(
                config.Platform?.Position, record.Position),
            RestorationObjectKind.Other => config.Decorations.Any(decoration => IsNearPosition(
                decoration.Position, record.Position)),
            _ => false,
        };

    /// <summary>
    /// Writes the gate state in two places, the authored sector config and the live JumpPoint
    /// component, so the test starts from a state where both agree. Single throws unless exactly
    /// one gate has the id.
    /// </summary>
    private static void SetGateState(
        GameWorld world,
        int jumpPointId,
        GateCondition condition,
        bool isActive)
    {
        var authored = world.LocationConfig.Sector!.JumpPoints.Single(
            gate => gate.JumpPointId == jumpPointId);
        authored.Condition = condition;
        authored.IsActive = isActive;

        var live = world.Context.GetEntities(GameMatcher.JumpPoint)
            .Single(entity => entity.jumpPoint.JumpPointId == jumpPointId)
            .jumpPoint;
        live.Condition = condition;
        live.IsActive = isActive;
    }

    /// <summary>
    /// Reads the same two places as SetGateState and reports all four mismatches together.
    /// </summary>
    private static void AssertGateState(
        GameWorld world,
        int jumpPointId,
        GateCondition condition,
        bool isActive)
    {
        var authored = world.LocationConfig.Sector!.JumpPoints.Single(
            gate => gate.JumpPointId == jumpPointId);
        var live = world.Context.GetEntities(GameMatcher.JumpPoint)
            .Single(entity => entity.jumpPoint.JumpPointId == jumpPointId)
            .jumpPoint;
        Assert.Multiple(() =>
        {
            Assert.That(authored.Condition, Is.EqualTo(condition));
            Assert.That(authored.IsActive, Is.EqualTo(isActive));
            Assert.That(live.Condition, Is.EqualTo(condition));
            Assert.That(live.IsActive, Is.EqualTo(isActive));
        });
    }

    [Test]
    public void GetWorld_UnknownSector_Throws()
    {
        // Sector 3 is disabled in the twin manifest and includeDisabledSectors is false, so no
        // world exists for it.
        var manager = CreateTwin();

        var ex = Assert.Throws<ArgumentException>(() => manager.GetWorld(3));
        // Only the requested id is checked to appear in the message, not the exact wording.
        Assert.That(ex!.Message, Does.Contain("3"), "диагностика несёт запрошенный sectorId");
    }

    [Test]
    public void Manifest_StartSectorMissing_Throws()
    {
        // Start sector 99 is not present in the manifest at all.
        var manifest = GalaxyTestFixtures.TwinManifest(startSectorId: 99);

        var ex = Assert.Throws<ArgumentException>(() => new GameWorldManager(
            manifest,
            GalaxyTestFixtures.TwinSectorConfigs(),
            Dt,
            enableCollisions: false,
            includeDisabledSectors: false));
        Assert.That(ex!.Message, Does.Contain("startSectorId=99"));
    }

    [Test]
    public void Manifest_StartSectorDisabled_Throws()
    {
        // Start sector 3 exists but is disabled, which is a separate failure reported as
        // enabled=false.
        var manifest = GalaxyTestFixtures.TwinManifest(startSectorId: 3);

        var ex = Assert.Throws<ArgumentException>(() => new GameWorldManager(
            manifest,
            GalaxyTestFixtures.TwinSectorConfigs(),
            Dt,
            enableCollisions: false,
            includeDisabledSectors: false));
        Assert.That(ex!.Message, Does.Contain("enabled=false"));
    }

    [Test]
    public void Manifest_DuplicateSectorId_Throws()
    {
        // The constructor is expected to reject the duplicate itself and name sectorId=1 in the
        // message.
        var manifest = GalaxyTestFixtures.TwinManifest();
        // Ключ dict остаётся уникальным, но в записи тот же sectorId — карта инварианта защищает.
        manifest.Sectors[1].SectorId = 1;

        var ex = Assert.Throws<ArgumentException>(() => new GameWorldManager(
            manifest,
            GalaxyTestFixtures.TwinSectorConfigs(),
            Dt,
            enableCollisions: false,
            includeDisabledSectors: false));
        Assert.That(ex!.Message, Does.Contain("дубликат sectorId=1"));
    }

    [Test]
    public void Manifest_UnsupportedSchemaVersion_Throws()
    {
        var manifest = GalaxyTestFixtures.TwinManifest();
        // Any schema version other than the supported one makes the constructor throw; the message
        // must quote the rejected value.
        manifest.SchemaVersion = 2;

        var ex = Assert.Throws<ArgumentException>(() => new GameWorldManager(
            manifest,
            GalaxyTestFixtures.TwinSectorConfigs(),
            Dt,
            enableCollisions: false,
            includeDisabledSectors: false));
        Assert.That(ex!.Message, Does.Contain("schemaVersion=2"));
    }

    [Test]
    public void Manifest_SectorIdMismatchWithConfig_Throws()
    {
        // Config for key 1 now disagrees with its own sector id; the message must name the value 5
        // it found.
        var configs = GalaxyTestFixtures.TwinSectorConfigs();
        // Ключ Alpha = 1, но конфиг несёт sector.sectorId=5 — невозможное состояние (§5.5).
        configs[1]!.Sector!.SectorId = 5;

        var ex = Assert.Throws<ArgumentException>(() => new GameWorldManager(
            GalaxyTestFixtures.TwinManifest(),
            configs,
            Dt,
            enableCollisions: false,
            includeDisabledSectors: false));
        Assert.That(ex!.Message, Does.Contain("sector.sectorId=5"));
    }

    [Test]
    public void LoadFromFile_TwinFixture_LoadsAllEnabledWorlds()
    {
        // Reads the twin manifest from disk; the sector files are located relative to the manifest
        // path.
        var manager = GameWorldManager.LoadFromFile(
            GalaxyTestFixtures.FixtureManifestPath,
            Dt,
            enableCollisions: false,
            includeDisabledSectors: false);

        // По умолчанию (includeDisabled=false) НЕ-lobby: оба enabled-сектора наполнены
        Assert.That(manager.Worlds.Keys, Is.EquivalentTo(new[] { 1, 2 }),
            "миры — только по enabled-секторам; disabled 3 без мира");
        Assert.That(manager.GetWorld(1).LocationConfig.Name, Is.EqualTo("Twin Alpha"));
        Assert.That(manager.GetWorld(2).LocationConfig.Name, Is.EqualTo("Twin Beta"));
        // The router holds the same start sector the manifest declares.
        Assert.That(manager.Router.StartSectorId, Is.EqualTo(1));
        // An empty warnings list means the loader's graph checks found nothing to report for this
        // fixture.
        Assert.That(manager.ManifestWarnings, Is.Empty,
            "двойная галактика взаимна и достижима по активным воротам — warnings §8 нет");
    }

    [Test]
    public void LoadFromFile_IncludeDisabled_LoadsAllManifestWorlds()
    {
        // Positional flags: collisions off and includeDisabledSectors on, so disabled sector 3
        // gets a world as well.
        var manager = GameWorldManager.LoadFromFile(
            GalaxyTestFixtures.FixtureManifestPath,
            Dt,
            false,
            true);

        // Opt-in: все 3 манифест-сектора (disabled 3 тоже загружен — локалка/админ-продвижение)
        Assert.That(manager.Worlds.Keys, Is.EquivalentTo(new[] { 1, 2, 3 }),
            "под флагом подняты все сектора манифеста, включая disabled 3");
        Assert.That(manager.GetWorld(3).LocationConfig.Sector!.SectorId, Is.EqualTo(3),
            "мир disabled-сектора — полноценная комната со своим конфигом");
        // Loading disabled sectors does not move the start away from enabled sector 1.
        Assert.That(manager.StartSectorId, Is.EqualTo(1),
            "стартовый сектор не меняется (enabled-инвариант старта)");
    }

    [Test]
    public void LoadFromFile_ValidatorNegative_StartSectorDisabled_Throws()
    {
        // Копия фикстуры галактики со startSectorId=3 (disabled-сектор): ошибка должна
        // прийти из валидатора через загрузчик.
        var dir = Directory.CreateTempSubdirectory("u2-galaxy-neg-").FullName;
        try
        {
            // The temporary tree mirrors the fixture layout, with galaxy and sectors as sibling
            // folders, because sector files are found relative to the manifest and not the working
            // directory.
            Directory.CreateDirectory(Path.Combine(dir, "galaxy"));
            Directory.CreateDirectory(Path.Combine(dir, "sectors"));

            var fixtureSectorsDir = Path.Combine(
                Path.GetDirectoryName(GalaxyTestFixtures.FixtureManifestPath)!, "..", "sectors");
            // Copies all three sector files, the disabled one included, so the only fault in the
            // copy is the start sector.
            foreach (var file in new[] { "twin-alpha.json", "twin-beta.json", "twin-gamma.json" })
                File.Copy(Path.Combine(fixtureSectorsDir, file), Path.Combine(dir, "sectors", file));

            var manifestPath = Path.Combine(dir, "galaxy", "twin-broken.json");
            // The Replace matches this exact text including the single space; if the fixture JSON
            // were formatted differently nothing would change, no exception would come and the
            // test would fail.
            var json = File.ReadAllText(GalaxyTestFixtures.FixtureManifestPath)
                .Replace("\"startSectorId\": 1", "\"startSectorId\": 3");
            File.WriteAllText(manifestPath, json);

            var ex = Assert.Throws<ArgumentException>(() => GameWorldManager.LoadFromFile(
                manifestPath,
                Dt,
                enableCollisions: false,
                includeDisabledSectors: false));
            // The message must show that validation failed during loading and name the bad start
            // sector.
            Assert.That(ex!.Message, Does.Contain("failed validation"),
                "ошибка приходит из GalaxyValidator через GalaxyConfigLoader");
            Assert.That(ex.Message, Does.Contain("startSectorId=3"),
                "§8 #2: стартовый сектор обязан быть enabled");
        }
        finally
        {
            // Recursive delete in finally removes the temporary tree even when an assertion above
            // fails.
            Directory.Delete(dir, recursive: true);
        }
    }

    [Test]
    public void LoadStartSectorConfig_OffMode_LoadsExactlyStartSector()
    {
        // The off-mode path loads only the start sector's config from the twin manifest, given the
        // Tests/Fixtures folder under the output directory as its second argument.
        var location = GameWorldManager.LoadStartSectorConfig(
            GalaxyTestFixtures.FixtureManifestPath,
            Path.Combine(AppContext.BaseDirectory, "Tests", "Fixtures"));

        Assert.That(location.Sector, Is.Not.Null);
        Assert.That(location.Sector!.SectorId, Is.EqualTo(1),
            "ровно стартовый сектор манифеста");
        Assert.That(location.Name, Is.EqualTo("Twin Alpha"));
    }

    [Test]
    public void LoadStartSectorConfig_MissingManifest_ThrowsWithFullPath()
    {
        // A fresh GUID in N format (32 hex digits, no hyphens) gives a path that is never created,
        // so the manifest is surely missing.
        var missing = Path.Combine(Path.GetTempPath(), $"u2-galaxy-{Guid.NewGuid():N}.json");

        // The missing file must surface as ArgumentException carrying the full path, not a bare
        // file-system exception.
        var ex = Assert.Throws<ArgumentException>(() => GameWorldManager
            .LoadStartSectorConfig(missing, Path.GetTempPath()));
        Assert.That(ex!.Message, Does.Contain(missing),
            "fail-fast с полным путём манифеста");
    }

    [Test]
    public void LoadFromFile_MissingManifest_ThrowsWithFullPath()
    {
        var missing = Path.Combine(Path.GetTempPath(), $"u2-galaxy-{Guid.NewGuid():N}.json");

        var ex = Assert.Throws<ArgumentException>(() => GameWorldManager.LoadFromFile(
            missing,
            Dt,
            enableCollisions: false,
            includeDisabledSectors: false));
        Assert.That(ex!.Message, Does.Contain(missing),
            "fail-fast с полным путём манифеста");
    }

    [Test]
    public void LoadFromFile_BrokenManifestJson_Throws()
    {
        var path = Path.Combine(
            Path.GetTempPath(), $"u2-galaxy-broken-{Guid.NewGuid():N}.json");
        // Deliberately malformed JSON; the loader must report a parse error together with the file
        // path.
        File.WriteAllText(path, "{ this is not valid json");

        try
        {
            var ex = Assert.Throws<ArgumentException>(() => GameWorldManager.LoadFromFile(
                path,
                Dt,
                enableCollisions: false,
                includeDisabledSectors: false));
            Assert.That(ex!.Message, Does.Contain(path));
            Assert.That(ex.Message, Does.Contain("parse error"));
        }
        finally
        {
            // Deleting in finally keeps the temporary file from outliving a failed assertion.
            File.Delete(path);
        }
    }

    /// <summary>
    /// Резолв multi-sector переключателя (locked §8 #1): env <c>U2_MULTI_SECTOR=1|true</c>
    /// (регистр не важен) → on; отсутствующий env → off (дефолт off); чужое значение → fail-fast.
    /// </summary>
    [TestCase("1", true)]
    [TestCase("true", true)]
    [TestCase("TRUE", true)]
    [TestCase("0", false)]
    [TestCase("off", false)]
    [TestCase(null, false)]
    public void ResolveMultiSectorEnabled_ParsesEnv(string? raw, bool expected)
    {
        // Setting null removes the variable, which covers the default-off case. "1" and "true" in
        // any letter case turn the switch on, while "0" and "off" turn it off.
        Environment.SetEnvironmentVariable(MultiSectorEnv, raw);

        Assert.That(
            GameWorldManager.ResolveMultiSectorEnabled(),
            Is.EqualTo(expected),
            $"U2_MULTI_SECTOR='{raw}' должен давать {expected} (дефолт off)");
    }

    /// <summary>
    /// Чужое непустое значение envа → fail-fast ещё в <c>ResolveMultiSectorEnabled</c>
    /// (тот же принцип что <c>MirrorPluginHost.ResolveSingleSync</c>: опечатка не молчит
    /// в single-путь лаунчера).
    /// </summary>
    [TestCase("tru")]
    [TestCase("enabled")]
    [TestCase("2")]
    public void ResolveMultiSectorEnabled_GarbageValue_FailsFast(string raw)
    {
        // Values outside the accepted set, such as "tru", "enabled" or "2", must throw rather than
        // fall back to off.
        Environment.SetEnvironmentVariable(MultiSectorEnv, raw);

        var ex = Assert.Throws<ArgumentException>(() =>
            GameWorldManager.ResolveMultiSectorEnabled());
        // Only the variable name is required in the message, so the error points at which setting
        // is wrong.
        Assert.That(ex!.Message, Does.Contain(MultiSectorEnv));
    }
}
