using System.Linq;
using Entitas;
using NUnit.Framework;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.ECS.Systems;
using ALRALOR.Shared.Tests.Helpers;
using Vector2 = ALRALOR.Shared.Math.Vector2;

namespace ALRALOR.Shared.Tests.ECS;

/// <summary>
/// Proximity tests run against stations loaded from the prototype content, so positions, zone radii
/// and speed thresholds match what the sector initializer actually builds.
/// </summary>
[TestFixture]
public class StationProximitySystemTests
{
    // Hardcoded Perekrestok coords заменены на runtime-загрузку prototype-content для parity
    // real StationStore. Выявила product-bug: hardcoded Tiangong (17700,23950) — вне dock-zone
    // (prefab 17500,24000 r=500); runtime (17500,24000) корректно ⊂ dock-zone.
    private static readonly Vector2 Aurora = PerekrestokStations.Aurora;
    /// <summary>
    /// Station positions come from the loaded content rather than literals; a hardcoded position
    /// can fall outside the dock zone and make the dock tests meaningless.
    /// </summary>
    private static readonly Vector2 Tiangong = PerekrestokStations.Tiangong;

    /// <summary>
    /// Station ids must match the ids assigned by the loaded content; Count filters events by these
    /// ids.
    /// </summary>
    private const int AuroraId = 1;
    private const int TiangongId = 2;

    private GameContext _context = null!;
    private StationProximitySystem _system = null!;

    [SetUp]
    public void Setup()
    {
        _context = new GameContext();
        // The alert service is null here because these tests only inspect pending proximity events
        // on the player entity.
        ALRALOR.Shared.ECS.Systems.SectorInitializationSystem.Initialize(
            _context,
            WorldContentTestData.LoadPerekrestok(),
            completedRestorationObjects: null);
        _system = new StationProximitySystem(_context);
    }

    [TearDown]
    public void TearDown()
    {
        _context.DestroyAllEntities();
    }

    // ---------------- helpers ----------------

    // U2.Shared.Tests.Helpers.PlayerSessionTestFixture.CreateStrizhConfig — ship-security геометрия для
    // integration-style тестов (sensor.Radius / docking.DockingRange).

    private GameEntity CreatePlayer(
        Vector2 pos,
        Vector2 vel,
        bool ftue = false)
    {
        var entity = _context.CreateEntity();
        entity.AddTransform2D(pos, 0f);
        entity.AddVelocity(vel, 0f);
        entity.AddPlayerOwned(1);
        // Lifecycle гарантирует IsInFtueComponent + ShipSecurityGeometry —
        // тестируем через тот же путь что и серверный flow.
        var lifecycle = new ALRALOR.Shared.ECS.Systems.SessionLifecycleSystem(_context);
        // Going through the real connection path gives the player the FTUE flag and the ship
        // security geometry the server flow would give, instead of hand-built components.
        lifecycle.OnConnectionAccepted(entity, "Test Pilot", PlayerSessionTestFixture.CreateStrizhConfig());
        // Тесты настраивают FTUE-состояние напрямую через Add/Remove
        // (реальный переход — только F7-декларация/void dock-first).
        if (!ftue && entity.hasIsInFtue)
            entity.RemoveIsInFtue();
        // Очищаем pending-eventы lifecycle'а — каждый тест проверяет
        // только proximity-edges, спавн-edge из lifecycle шум.
        entity.stationProximity.PendingEvents.Clear();
        // PendingEvents is cleared before returning, so the spawn edge emitted by the lifecycle
        // never counts toward a test's assertions.
        return entity;
    }

    /// <summary>
    /// A negative stationId means any station; pass a station id to count only its events.
    /// </summary>
    private static int Count(GameEntity p, StationProximityEventType type, int stationId = -1) =>
        p.stationProximity.PendingEvents.Count(e =>
            e.EventType == type &&
            (stationId < 0 || e.StationId == stationId));

    /// <summary>
    /// Reason DockNotReady-события для станции. Проверяет ровно одно
    /// DockNotReady-событие с указанным stationId (dedup).
    /// </summary>
    private static string DockNotReadyReason(GameEntity p, int stationId)
    {
        // Exactly one DockNotReady per station is required, so a duplicate emission fails here
        // rather than returning an arbitrary first reason.
        var evts = p.stationProximity.PendingEvents
            .Where(e => e.EventType == StationProximityEventType.DockNotReady && e.StationId == stationId)
            .ToList();
        Assert.That(evts.Count, Is.EqualTo(1),
            $"ожидался ровно один DockNotReady для station {stationId}, было {evts.Count}");
        return evts[0].Reason;
    }


    private static void Clear(GameEntity p) =>
        p.stationProximity.PendingEvents.Clear();

    // ---------------- tests ----------------

    [Test]
    public void StationProximitySystem_Matcher_ExcludesStationAndAsteroid()
    {
        // Matcher НЕ включает станцию/астероид в player-query
        // — у них нет StationProximityComponent → 0 событий независимо.
        //
        // ADR-0022: контейнеры stations/sectors выкинуты из тестового
        // стенда. Аврора создаётся через stationConfigLoader (как в production
        // и в Phase 2 integration), event'ы эмитятся напрямую на player-entity.
        var player = CreatePlayer(Aurora + new Vector2(0, 20000), Vector2.Zero);
        // Moving from 20000 to 8000 crosses the welcome radius, so a working matcher must produce
        // one Welcome for the player.
        player.ReplaceTransform2D(Aurora + new Vector2(0, 8000), 0f);

        // Идентифицируем станцию по наличию stationConfig (создана SectorInitializationSystem'ом).
        var station = _context.GetEntities(GameMatcher.StationConfig).First();
        Assert.That(station.hasStationary, Is.True,
            "station несёт StationaryEntity tag (ADR-0028)");
        Assert.That(station.hasStationProximity, Is.False,
            "station не имеет StationProximityComponent — не должна попасть в " +
            "player-query");

        // Также проверяем что астероид (kind=Asteroid без proximity) не затронут.
        var asteroid = _context.CreateEntity();
        asteroid.AddTransform2D(Aurora + new Vector2(0, 0), 0f);
        asteroid.AddVelocity(Vector2.Zero, 0f);
        asteroid.AddAsteroid(1f, 1);

        _system.Execute();

        Assert.That(
            Count(player, StationProximityEventType.WelcomeApproach, AuroraId), Is.EqualTo(1),
            "живой игрок обрабатывается matcher'ом");
        Assert.That(station.hasStationProximity, Is.False,
            "station не получила proximity-обработку");
        Assert.That(asteroid.hasStationProximity, Is.False,
            "asteroid не получила proximity-обработку");
    }

    [Test]
    public void Welcome_OutsideToInside_SingleApproachEvent()
    {
        var p = CreatePlayer(Aurora + new Vector2(0, 20000), Vector2.Zero);

        p.ReplaceTransform2D(Aurora + new Vector2(0, 8000), 0f);
        _system.Execute();

        Assert.That(Count(p, StationProximityEventType.WelcomeApproach, AuroraId), Is.EqualTo(1));
        Assert.That(Count(p, StationProximityEventType.CommunicationApproach, AuroraId), Is.EqualTo(0));

        // Повторный Execute без движения — переход выполнен, второй Approach
        // не должен эмиттиться.
        Clear(p);
        // A second Execute with no movement must stay silent, which shows events fire on edges and
        // not on level.
        _system.Execute();
        Assert.That(Count(p, StationProximityEventType.WelcomeApproach, AuroraId), Is.EqualTo(0));
    }

    [Test]
    public void Communication_HysteresisBand_NoLeave_ThenLeaveBeyondFactor()
    {
        // Communication inner = 5000, leave@5500. Внутри (4500) — Approach.
        var p = CreatePlayer(Aurora + new Vector2(0, 4500), Vector2.Zero);
        _system.Execute();

        // Двигаем в hysteresis-band (5000..5500): edge 4500 → 5500, ни Leave
        // ни Approach; если система была бы пере-edge каждый тик — был бы
        // Approach каждый раз.
        Clear(p);
        // With inner radius 5000 and leave factor 1.1 the leave threshold is 5500; sitting at 5500
        // stays inside the band, so neither Leave nor a fresh Approach may fire.
        p.ReplaceTransform2D(Aurora + new Vector2(0, 5500), 0f);
        _system.Execute();
        Assert.That(Count(p, StationProximityEventType.StationLeave, AuroraId), Is.EqualTo(0),
            "внутри hysteresis-band Leave не эмиттится");

        // За порог leave=5000*1.1=5500 → уходим до 6500.
        p.ReplaceTransform2D(Aurora + new Vector2(0, 6500), 0f);
        _system.Execute();
        Assert.That(Count(p, StationProximityEventType.StationLeave, AuroraId), Is.EqualTo(1),
            "за пределами band Leave эмиттится один раз");
    }

    [Test]
    public void DockReady_VelocityCrossings_ReentrantEvents()
    {
        // В режиме FTUE Аврора SuppressWelcomeDuringFtue=true. Для DockReady нужен non-FTUE
        // контекст — переключим player IsInFtue=false в этом тесте.
        // Ставим player в зону: pos = station + (0, 400), vel = (10, 0) — за вел-порогом.
        var p = CreatePlayer(Aurora + new Vector2(0, 400), new Vector2(10, 0), ftue: false);
        // The first Execute records the fast in-zone state; clearing afterwards leaves only the
        // later velocity edges under test.
        _system.Execute();
        Clear(p);

        // Замедляемся до vel=3 < порог 5 → Ready.
        p.ReplaceVelocity(new Vector2(3, 0), 0f);
        _system.Execute();
        Assert.That(Count(p, StationProximityEventType.DockReady, AuroraId), Is.EqualTo(1));

        // Ускоряемся до 8 > 5 → NotReady.
        Clear(p);
        p.ReplaceVelocity(new Vector2(8, 0), 0f);
        _system.Execute();
        Assert.That(Count(p, StationProximityEventType.DockNotReady, AuroraId), Is.EqualTo(1));

        // Замедляемся до 2 → Ready (реентр).
        Clear(p);
        p.ReplaceVelocity(new Vector2(2, 0), 0f);
        _system.Execute();
        Assert.That(Count(p, StationProximityEventType.DockReady, AuroraId), Is.EqualTo(1));
    }

    [Test]
    public void FtueSuppress_AuroraWelcomeCrossing_NoEvent()
    {
        // FTUE + Аврора → strict suppress.
        var p = CreatePlayer(Aurora + new Vector2(0, 20000), Vector2.Zero, ftue: true);
        // Aurora suppresses Welcome while IsInFtue is set, so the crossing must emit nothing.
        p.ReplaceTransform2D(Aurora + new Vector2(0, 8000), 0f);
        _system.Execute();
        Assert.That(Count(p, StationProximityEventType.WelcomeApproach, AuroraId), Is.EqualTo(0),
            "Аврора SuppressWelcomeDuringFtue=true + IsInFtue → Welcome подавлен");
    }

    [Test]
    public void FtueSuppress_TiangongWelcomeCrossing_EmitsWelcome()
    {
        // FTUE + Тяньгун (id=2) → Welcome проходит.
        var p = CreatePlayer(Tiangong + new Vector2(0, 18000), Vector2.Zero, ftue: true);
        // Tiangong does not suppress Welcome, so the same FTUE player still gets it.
        p.ReplaceTransform2D(Tiangong + new Vector2(8000, 0), 0f);
        _system.Execute();
        Assert.That(Count(p, StationProximityEventType.WelcomeApproach, TiangongId), Is.EqualTo(1),
            "Тяньгун SuppressWelcomeDuringFtue=false → Welcome эмиттится даже в FTUE");
    }

    [Test]
    public void FtueSuppress_GuardOnlyOverWelcome_CommunicationUnaffected()
    {
        // FTUE-guard глушит ТОЛЬКО Welcome. Communication — не подавляется.
        var p = CreatePlayer(Aurora + new Vector2(0, 20000), Vector2.Zero, ftue: true);
        // At 4000 the ship is inside the 5000 communication radius; FTUE suppression applies only
        // to Welcome.
        p.ReplaceTransform2D(Aurora + new Vector2(0, 4000), 0f); // внутри Communication(5000)
        _system.Execute();
        Assert.That(Count(p, StationProximityEventType.CommunicationApproach, AuroraId), Is.EqualTo(1),
            "Communication не подавляется FTUE-guard'ом");
        Assert.That(Count(p, StationProximityEventType.WelcomeApproach, AuroraId), Is.EqualTo(0),
            "Welcome всё ещё подавлен на Авроре в FTUE");
    }

    [Test]
    public void RuntimeCrossing_OutsideToInside_EmitsApproach()
    {
        var p = CreatePlayer(Tiangong + new Vector2(0, 20000), Vector2.Zero, ftue: false);
        _system.Execute();
        Clear(p);

        p.ReplaceTransform2D(Tiangong + new Vector2(0, 9000), 0f);
        _system.Execute();

        Assert.That(Count(p, StationProximityEventType.WelcomeApproach, TiangongId), Is.EqualTo(1));
        // Only the crossed station gets the event; Aurora must receive nothing while the ship is
        // near Tiangong.
        Assert.That(Count(p, StationProximityEventType.WelcomeApproach, AuroraId), Is.EqualTo(0));
    }

    [Test]
    public void DockZoneEnterFast_ThenExit_EmitsNotReady_WithDistinctReasons()
    {
        // Вход в zone на скорости → DockNotReady(speed_too_high) (раньше молчал);
        // выход из zone → DockNotReady(not_in_dock_zone) — отдельный reason, чтобы dock-hint гасло не речью «снизьте скорость».
        var p = CreatePlayer(Aurora + new Vector2(0, 4000), new Vector2(10, 0), ftue: false);
        _system.Execute();
        Clear(p);

        // Entering the dock zone faster than the threshold must emit NotReady with speed_too_high
        // rather than staying silent.
        p.ReplaceTransform2D(Aurora + new Vector2(0, 400), 0f);
        _system.Execute();
        Assert.That(Count(p, StationProximityEventType.DockReady, AuroraId), Is.EqualTo(0),
            "vel > threshold — DockReady не эмиттится");
        Assert.That(Count(p, StationProximityEventType.DockNotReady, AuroraId), Is.EqualTo(1),
            "U2-z756: вход в Dock на скорости → DockNotReady (раньше молчал)");
        Assert.That(DockNotReadyReason(p, AuroraId), Is.EqualTo(DockingReasonCodes.SpeedTooHigh),
            "вход-на-скорости → reason speed_too_high (клиент: «Снизьте скорость»)");

        Clear(p);
        // Leaving the zone emits NotReady whatever the speed, with not_in_dock_zone, so the client
        // can hide the dock hint instead of asking the pilot to slow down.
        p.ReplaceTransform2D(Aurora + new Vector2(0, 600), 0f);
        _system.Execute();
        Assert.That(Count(p, StationProximityEventType.DockNotReady, AuroraId), Is.EqualTo(1),
            "Dock-zone exit → unconditional DockNotReady (защита yellow-stuck)");
        Assert.That(DockNotReadyReason(p, AuroraId), Is.EqualTo(DockingReasonCodes.NotInDockZone),
            "выход из зоны → reason not_in_dock_zone (клиент: гасит dock-hint), НЕ speed_too_high");
    }

    [Test]
    public void DockZoneEnterSlow_EmitsReady_NoFalseNotReady()
    {
        // Контр-регрессия — вход в zone медленно → DockReady и НИКАКОГО ложного DockNotReady.
        var p = CreatePlayer(Aurora + new Vector2(0, 4000), new Vector2(2, 0), ftue: false);
        _system.Execute();
        Clear(p);

        // A slow entry must give Ready and no NotReady alongside it.
        p.ReplaceTransform2D(Aurora + new Vector2(0, 400), 0f);
        _system.Execute();
        Assert.That(Count(p, StationProximityEventType.DockReady, AuroraId), Is.EqualTo(1),
            "вход медленно → DockReady");
        Assert.That(Count(p, StationProximityEventType.DockNotReady, AuroraId), Is.EqualTo(0),
            "вход медленно → нет ложного DockNotReady");
    }

    [Test]
    public void DockZoneEnter_SpeedExactlyAtThreshold_IsReady()
    {
        // Граничный случай контракта ReadyByVelocity — порог инклюзивный ('<='), проверяем
        // РЕАЛЬНЫЙ порог Авроры (prefab-константа DockSpeedThreshold_mps), не хардкод: vel == threshold → Ready.
        float threshold = AuroraDockSpeedThreshold();
        var p = CreatePlayer(Aurora + new Vector2(0, 4000), new Vector2(threshold, 0), ftue: false);
        _system.Execute();
        Clear(p);

        p.ReplaceTransform2D(Aurora + new Vector2(0, 400), 0f);
        _system.Execute();
        Assert.That(Count(p, StationProximityEventType.DockReady, AuroraId), Is.EqualTo(1),
            "vel == threshold удовлетворяет '≤' → DockReady (граничный случай)");
        Assert.That(Count(p, StationProximityEventType.DockNotReady, AuroraId), Is.EqualTo(0),
            "граница не должна давать speed_too_high");
    }

    [Test]
    public void DockZoneEnter_ZeroSpeed_IsReady()
    {
        // Нулевая скорость на входе → Ready.
        var p = CreatePlayer(Aurora + new Vector2(0, 4000), Vector2.Zero, ftue: false);
        _system.Execute();
        Clear(p);

        // Zero speed is the lowest edge of the inclusive range and must give Ready.
        p.ReplaceTransform2D(Aurora + new Vector2(0, 400), 0f);
        _system.Execute();
        Assert.That(Count(p, StationProximityEventType.DockReady, AuroraId), Is.EqualTo(1),
            "vel 0 → DockReady");
        Assert.That(Count(p, StationProximityEventType.DockNotReady, AuroraId), Is.EqualTo(0),
            "vel 0 → нет DockNotReady");
    }

    [Test]
    public void DockZoneEnterFast_ThenSlowDownInZone_UpgradesToReady()
    {
        // Ключевое: fast → ИНСАЙД → почти-стоп. Level-signal на ВХОДЕ (NotReady) не ломает
        // edge-логику UpdateDockReadyState — торможение внутри зоны даёт DockReady (upgrade), без ложного NotReady.
        var p = CreatePlayer(Aurora + new Vector2(0, 4000), new Vector2(10, 0), ftue: false);
        _system.Execute();
        Clear(p);

        // NotReady on a fast entry must not stop the later slowdown inside the zone from producing
        // the Ready upgrade edge.
        p.ReplaceTransform2D(Aurora + new Vector2(0, 400), 0f);
        _system.Execute();
        Assert.That(DockNotReadyReason(p, AuroraId), Is.EqualTo(DockingReasonCodes.SpeedTooHigh),
            "вход-на-скорости → speed_too_high");

        Clear(p);
        // Slowing to 2 inside the zone must give one Ready and no repeated NotReady.
        p.ReplaceVelocity(new Vector2(2, 0), 0f);
        _system.Execute();
        Assert.That(Count(p, StationProximityEventType.DockReady, AuroraId), Is.EqualTo(1),
            "торможение в зоне → DockReady (upgrade-edge не сломан входным level-signal)");
        Assert.That(Count(p, StationProximityEventType.DockNotReady, AuroraId), Is.EqualTo(0),
            "без ложного повторного NotReady");
    }

    /// <summary>Реальный DockSpeedThreshold_mps Авроры из prefab-загрузки (не хардкод) — граничный тест
    /// проверяет ровно настроенную конструкторскую границу ReadyByVelocity (≤).</summary>
    private float AuroraDockSpeedThreshold()
    {
        // First throws if Aurora's config entity is missing, so a content loading failure shows up
        // as an exception instead of a silent default.
        var aurora = _context.GetEntities(GameMatcher.StationConfig)
            .First(e => e.stationConfig.Id == AuroraId);
        return aurora.stationConfig.DockSpeedThreshold_mps;
    }
}
