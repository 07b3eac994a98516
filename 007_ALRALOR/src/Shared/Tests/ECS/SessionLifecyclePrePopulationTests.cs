/*
 * Checks that accepting a player connection fills the player entity's station proximity state with
 * one record per sector station, with zone flags taken from the player's position. Each test
 * starts from a fresh context with the Perekrestok sector loaded and clears all entities
 * afterwards. The second test accepts the same player twice and requires the original dictionary
 * to survive.
 */
using NUnit.Framework;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.ECS.Systems;
using ALRALOR.Shared.Math;
using ALRALOR.Shared.Tests.Helpers;

namespace ALRALOR.Shared.Tests.ECS;

/// <summary>
/// Первое подключение к Перекрёстку обязано получить по записи
/// <see cref="ALRALOR.Shared.ECS.Components.StationProximityState"/> на каждую станцию сектора.
/// </summary>
[TestFixture]
public class SessionLifecyclePrePopulationTests
{
    private static readonly Vector2 Aurora = PerekrestokStations.Aurora;
    private GameContext _context = null!;

    [SetUp]
    public void Setup()
    {
        // A new context per test keeps entities from leaking between tests, and loading the sector
        // first supplies the stations whose records are counted.
        _context = new GameContext();
        SectorInitializationSystem.Initialize(_context, WorldContentTestData.LoadPerekrestok());
    }

    [TearDown]
    public void TearDown()
    {
        _context.DestroyAllEntities();
    }

    [Test]
    public void SessionLifecycle_OnConnectionAccepted_PrePopulatesThreeProximityRecords()
    {
        var lifecycle = new SessionLifecycleSystem(_context);
        var player = _context.CreateEntity();
        // This puts the player 4000 units straight below Aurora, at rotation 0. That distance sets
        // which zone flags each record reports.
        player.AddTransform2D(Aurora + new Vector2(0f, -4000f), 0f);

        lifecycle.OnConnectionAccepted(
            player,
            pilotName: "Test Pilot",
            ship: PlayerSessionTestFixture.CreateStrizhConfig(),
            serverNowMs: 1000.0);

        Assert.That(player.hasStationProximity, Is.True);
        var byId = player.stationProximity.ByStationId;
        Assert.That(byId.Count, Is.EqualTo(3), "по одной записи на каждую станцию сектора");
        // At this position station 1 reports the welcome and communication zones but not the dock
        // zone or a dock-ready signal. Stations 2 and 3 report neither zone.
        Assert.That(byId[1].InsideWelcomeZone, Is.True);
        Assert.That(byId[1].InsideCommunicationZone, Is.True);
        Assert.That(byId[1].InsideDockZone, Is.False);
        Assert.That(byId[1].LastDockReadySignal, Is.False);
        Assert.That(byId[2].InsideWelcomeZone, Is.False);
        Assert.That(byId[2].InsideCommunicationZone, Is.False);
        Assert.That(byId[3].InsideWelcomeZone, Is.False);
        Assert.That(byId[3].InsideCommunicationZone, Is.False);
    }

    [Test]
    public void SessionLifecycle_Reconnect_DoesNotRecreateProximityRecords()
    {
        var lifecycle = new SessionLifecycleSystem(_context);
        var player = _context.CreateEntity();
        player.AddTransform2D(Aurora + new Vector2(0f, -4000f), 0f);

        lifecycle.OnConnectionAccepted(
            player,
            pilotName: "Test Pilot",
            ship: PlayerSessionTestFixture.CreateStrizhConfig(),
            serverNowMs: 1000.0);
        // This keeps the first dictionary instance so the test can compare identity after the
        // second accept.
        var firstDict = player.stationProximity.ByStationId;

        // §4.2: повторный accept не пересоздаёт стейт.
        lifecycle.OnConnectionAccepted(
            player,
            pilotName: "Test Pilot",
            ship: PlayerSessionTestFixture.CreateStrizhConfig(),
            serverNowMs: 2000.0);

        // `Is.SameAs` compares references, so a rebuilt dictionary with equal contents would still
        // fail.
        Assert.That(player.stationProximity.ByStationId, Is.SameAs(firstDict),
            "reconnect не пересоздаёт ByStationId (§4.2 invariant)");
        Assert.That(player.stationProximity.ByStationId.Count, Is.EqualTo(3));
    }
}
