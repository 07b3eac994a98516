/*
 * Tests NavigationTargetResolver.Resolve on a four-sector square. Sector 1 reaches sector 2
 * through gate 10 and sector 3 through gate 20, and sectors 2 and 3 each reach sector 4 through
 * their gate 20, so sector 4 is two jumps away by either side. Setup builds the galaxy, a
 * restoration catalog, a player holding projects 7 and 8 and contract 42 bound for station 2 in
 * sector 4, and a resolver for sector 1. Each test sets the player's current target and edits live
 * jump-point components. It then checks the returned first gate or point, or checks for null with
 * the target left unchanged.
 */
using ALRALOR.Server;
using ALRALOR.Server.Config;
using ALRALOR.Server.Network;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.ECS.Systems;
using ALRALOR.Shared.Math;
using ALRALOR.Shared.Restoration;
using ALRALOR.Shared.Tests.Helpers;

namespace ALRALOR.Shared.Tests.Server;

/// <summary>
/// Спецификация Resolve(player): один и тот же результат наведению и прыжку.
/// </summary>
[TestFixture]
public class NavigationTargetResolverTests
{
    private GameWorldManager _manager;
    private RestorationCatalog _catalog;
    private GameEntity _player;
    private NavigationTargetResolver _resolver;

    [SetUp]
    public void Setup()
    {
        // Each Gate call passes its id, its destination sector and the twin gate id on the far
        // side. Sector 1 gate 20 leads to sector 3, arriving at that sector's gate 10, and that
        // gate leads back through twin 20, so every link is paired in both directions.
        var sectors = new Dictionary<int, LocationConfig> { [1] = Sector(1, Gate(20, 3, 10), Gate(10, 2, 10)), [2] = Sector(2, Gate(10, 1, 10), Gate(20, 4, 10)), [3] = Sector(3, Gate(10, 1, 20), Gate(20, 4, 20)), [4] = Sector(4, Gate(10, 2, 20), Gate(20, 3, 20)) };
        // Project 7 is a gate object in sector 1, tied to gate 20, so its point comes from that
        // gate.
        sectors[1].Sector.RestorationObjects = [RestorationTestData.ObjectData(7, "local_gate", "gate:1:20", RestorationObjectKind.Gate, false, 20)];
        // Project 8 lies in sector 4 at a fixed catalog point, so from sector 1 it can only be
        // reached through a route.
        sectors[4].Sector.RestorationObjects = [RestorationTestData.ObjectData(8, "remote_object", "other:4:8", RestorationObjectKind.Other, false, 0, new Vector2(-1200, 3700))];
        var galaxy = new GalaxyConfig { SchemaVersion = 1, GalaxyId = "navigation-test", StartSectorId = 1, Sectors = sectors.Keys.Select(id => new GalaxySectorEntry { SectorId = id, File = $"sector-{id}.json", Enabled = true }).ToArray() };
        _manager = new(galaxy, sectors, 1f / 30);
        _catalog = RestorationCatalog.Build(sectors.Values.Select(c => c.Sector));
        _player = _manager.StartWorld.CreatePlayerEntity(1U);
        _player.AddRestorationProjects([RestorationTestData.PlayerEntry(7, "test_object", RestorationObjectKind.Station), RestorationTestData.PlayerEntry(8, "test_object", RestorationObjectKind.Station)], 0);
        // Contract 42 runs from address (1,1) to (4,2); the tests read the second address as its
        // destination, station 2 in sector 4.
        _player.AddActiveContract(42, "cargo", new(1, 1), new(4, 2), "potable_water", 4, 380, 0, 0, 0, "E", false);
        // Resolver for sector 1 with the route flag off and project targets allowed. The undock
        // test shares this instance through its delegate.
        _resolver = new(_manager.StartWorld, _manager, _catalog, false, allowProjectTargets: true);
    }

    [TearDown]
    public void TearDown() { _manager.TearDown(); }

    private static LocationConfig Sector(int id, params JumpPointData[] gates)
    {
        // Station positions are shifted by the sector id, e.g. by (1234, -217) in sector 1 and
        // (4936, -868) in sector 4. A station with the same id therefore has a different point in
        // each sector, which exposes a lookup made in the wrong sector.
        var config = GalaxyTestFixtures.TwinSector(id, 0, 1);
        config.Sector.JumpPoints = gates;
        config.Sector.RestorationObjects = [];
        foreach (var station in config.Sector.Stations)
            station.Position = new(station.Position.X + id * 1234, station.Position.Y - id * 217);
        return config;
    }

    /// <summary>
    /// Position is (id * 113, destination * -751), e.g. Gate(20, 3, 10) at (2260, -2253) and
    /// Gate(10, 2, 10) at (1130, -1502), so the two gates of a sector never share a point.
    /// </summary>
    private static JumpPointData Gate(int id, int destination, int twin) => new()
    {
        JumpPointId = id, DestinationSectorIdOrNull = destination, DestinationJumpPointIdOrNull = twin,
        Position = new Vector2(id * 113, destination * -751), Condition = GateCondition.operational,
        IsActive = true, Caliber = GateCaliber.M, ActivationRange_m = 500, BeaconVisibilityRange_m = 5000
    };

    private static void AssertPoint(NavigationTargetResolution? actual, Vector2 expected)
    {
        // Compares coordinates exactly, so the result must be the live gate or station position
        // itself, not a point derived from it.
        Assert.That(actual, Is.Not.Null);
        Assert.That(actual!.Position.X, Is.EqualTo(expected.X));
        Assert.That(actual.Position.Y, Is.EqualTo(expected.Y));
    }

    /// <summary>
    /// Reads the live component from the world's entities, so edits to IsActive, Position or
    /// Caliber change what the resolver sees. Single throws unless exactly one gate has that id.
    /// </summary>
    private JumpPointComponent LiveGate(int sector, int id) =>
        _manager.Worlds[sector].Context.GetEntities(GameMatcher.JumpPoint).Single(e => e.jumpPoint.JumpPointId == id).jumpPoint;

    [TestCase(TargetKind.Project)]
    [TestCase(TargetKind.Contract)]
    public void RemoteTarget_UsesLowestGateIdOnEqualLengthPaths(TargetKind kind)
    {
        // Both project 8 and contract 42 lead to sector 4, so both kinds face the same tie of two
        // two-jump paths. The lower first gate id, 10, must win.
        _player.ReplaceCurrentTarget(kind, 8, 42);
        var result = _resolver.Resolve(_player);
        AssertPoint(result, LiveGate(1, 10).Position);
        Assert.That(result!.ViaJumpPointId, Is.EqualTo(10));
        Assert.That(result.SourceSectorId, Is.EqualTo(1));
        Assert.That(result.Kind, Is.EqualTo(kind));
        Assert.That(result.ProjectId, Is.EqualTo(8));
        Assert.That(result.ContractId, Is.EqualTo(42u));
    }

    [Test]
    public void ShortestPath_WinsOverLowerGateId()
    {
        // From sector 2, gate 20 reaches sector 4 in one jump. Gate 10 would need three, so path
        // length beats the lower id.
        var middle = new NavigationTargetResolver(_manager.Worlds[2], _manager, _catalog, false, allowProjectTargets: true);
        _player.ReplaceCurrentTarget(TargetKind.Project, 8, 0);
        AssertPoint(middle.Resolve(_player), LiveGate(2, 20).Position);
    }

    [Test]
    public void ClosedIntermediateGate_Reroutes_ThenLiveRestorationReopensPath()
    {
        _player.ReplaceCurrentTarget(TargetKind.Project, 8, 0);
        var middleGate20 = LiveGate(2, 20);
        // With sector 2's exit to sector 4 closed, only the path through sector 3 stays open, so
        // the route leaves by gate 20. Reopening it brings back the tie and gate 10.
        middleGate20.IsActive = false;
        AssertPoint(_resolver.Resolve(_player), LiveGate(1, 20).Position);

        middleGate20.IsActive = true;
        AssertPoint(_resolver.Resolve(_player), LiveGate(1, 10).Position);
    }

    [TestCase(false, 10)]
    [TestCase(true, 20)]
    public void RemoteUndock_RecordsTheFirstGateOfTheRouteUsedForHeading(bool closeIntermediate, int firstGate)
    {
        _player.RemoveActiveContract();
        _player.ReplaceCurrentTarget(TargetKind.Project, 8, 0);
        // Docked in sector 1 since time 1000.
        _player.AddLocationContext(LocationState.Docked, 1, 1000);
        _player.AddDockingLock();
        var context = _manager.StartWorld.Context;
        var ids = new SectorAddressResolver(context);
        var lifecycle = new AvailableContractsLifecycleSystem(new ContractGenerationSystemStub(ids, ContractOfferCatalogLoader.LoadDefault()), ids);
        var calls = 0;
        // The delegate counts resolver calls, to show that undock and heading share one
        // resolution.
        var sut = new DockingSystem(context, lifecycle, new RecordingClientErrorSink(), null, p => { ++calls; return _resolver.Resolve(p); });
        sut.EnqueueUndockRequest(1, _player);

        sut.Tick(1000);
        // The gate closes after the first tick. When closing changes the first gate to 20, that
        // proves the only resolution ran during a later tick.
        if (closeIntermediate) LiveGate(2, 20).IsActive = false;
        sut.Tick(3000);
        Assert.That(_player.locationContext.State, Is.EqualTo(LocationState.InFlight));
        var heading = _player.locationContext.UndockHeading;
        var point = LiveGate(1, firstGate).Position;
        AssertPoint(heading, point);
        Assert.That(heading!.ViaJumpPointId, Is.EqualTo(firstGate));
        Assert.That(heading.Kind, Is.EqualTo(TargetKind.Project));
        Assert.That(heading.ProjectId, Is.EqualTo(8));
        var exit = _player.transform2D.Position;
        // The ship leaves facing the heading point, at atan2 of the offset from its exit position.
        Assert.That(_player.transform2D.Rotation, Is.EqualTo(MathF.Atan2(point.Y - exit.Y, point.X - exit.X)).Within(1e-6));
        Assert.That(_player.locationContext.EnteredStateAtMs, Is.EqualTo(3000));
        // A further tick must neither call the resolver again nor replace the stored heading
        // instance.
        sut.Tick(3001);
        Assert.That(calls, Is.EqualTo(1), "Наведение и сохранённый результат используют один расчёт.");
        Assert.That(_player.locationContext.UndockHeading, Is.SameAs(heading));
    }

    [Test]
    public void NoOpenPath_WithCycles_ReturnsNoBearingAndPreservesTarget()
    {
        _player.ReplaceCurrentTarget(TargetKind.Project, 8, 0);
        // Closing both entries into sector 4 leaves only the 1–2 and 1–3 back-and-forth links. The
        // search must end with null and leave the target as it was.
        LiveGate(2, 20).IsActive = false;
        LiveGate(3, 20).IsActive = false;
        Assert.That(_resolver.Resolve(_player), Is.Null);
        Assert.That(_player.currentTarget.ProjectId, Is.EqualTo(8));
    }

    [Test]
    public void AllOpen_UsesSameRouteGuardAsMigration()
    {
        _player.ReplaceCurrentTarget(TargetKind.Project, 8, 0);
        LiveGate(1, 10).IsActive = false;
        LiveGate(1, 20).IsActive = false;
        Assert.That(_resolver.Resolve(_player), Is.Null);
        // The fourth argument set to true lets the route use gates that are inactive, so closing
        // both exits of sector 1 still yields gate 10.
        var allOpen = new NavigationTargetResolver(_manager.StartWorld, _manager, _catalog, true, allowProjectTargets: true);
        AssertPoint(allOpen.Resolve(_player), LiveGate(1, 10).Position);
    }

    [Test]
    public void LocalWreckedGateProject_IsStillAnObjectTarget()
    {
        // Project 7's point is found through the catalog's gate link, so the inactive gate's
        // position is still returned.
        LiveGate(1, 20).IsActive = false;           // container comes from catalog, not entity activity
        _player.ReplaceCurrentTarget(TargetKind.Project, 7, 0);
        AssertPoint(_resolver.Resolve(_player), LiveGate(1, 20).Position);
    }

    [Test]
    public void LocalProject_UsesCatalogCoordinate()
    {
        _player.ReplaceCurrentTarget(TargetKind.Project, 8, 0);
        // A resolver already in sector 4 needs no route and returns the catalog point of project
        // 8.
        var local = new NavigationTargetResolver(_manager.Worlds[4], _manager, _catalog, false, allowProjectTargets: true);
        AssertPoint(local.Resolve(_player), new(-1200, 3700));
    }

    [Test]
    public void LocalContract_ResolvesFullStationAddress_InSingleWorldMode()
    {
        _player.ReplaceCurrentTarget(TargetKind.Contract, 0, 42);
        var world = _manager.Worlds[4];
        var direct = world.Context.GetEntities(GameMatcher.StationConfig).Single(e => e.stationConfig.Id == 2).stationConfig.Position;
        // With no manager and no catalog, only the resolver's own world can be searched. Sector 4
        // holds the destination station, so it resolves, while sector 1 must not fall back to its
        // own station 2.
        var sut = new NavigationTargetResolver(world, null, null, false, allowProjectTargets: true);
        AssertPoint(sut.Resolve(_player), direct);
        Assert.That(new NavigationTargetResolver(_manager.StartWorld, null, null, false, allowProjectTargets: true).Resolve(_player), Is.Null,
            "Без загруженного соседа нельзя подставить местный stationId=2.");
    }

    [TestCase(TargetKind.None, 7, 42u)]
    [TestCase(TargetKind.Unspecified, 7, 42u)]
    [TestCase((TargetKind)99, 7, 42u)]
    [TestCase(TargetKind.Project, 999, 0u)]
    [TestCase(TargetKind.Contract, 0, 999u)]
    public void InvalidOrClearedTarget_DoesNotChooseFallback(TargetKind kind, int project, uint contract)
    {
        // A current project is set so that any fallback to it would produce a bearing; each case
        // must still return null.
        _player.restorationProjects.CurrentProjectId = 7;
        _player.ReplaceCurrentTarget(kind, project, contract);
        Assert.That(_resolver.Resolve(_player), Is.Null);
        Assert.That(_player.currentTarget.Kind, Is.EqualTo(kind));
    }

    [TestCase(8, 0U)]
    [TestCase(7, 0U)]
    public void ProjectTarget_WithoutPersonalProfile_HasNoBearing_ContractStillResolves(int project, uint contract)
    {
        // With project targets turned off, projects 8 and 7 give no bearing, but contract 42 still
        // routes through gate 10.
        var shared = new NavigationTargetResolver(_manager.StartWorld, _manager, _catalog, false, allowProjectTargets: false);
        _player.ReplaceCurrentTarget(TargetKind.Project, project, contract);
        Assert.That(shared.Resolve(_player), Is.Null, "Проект вне личного мира курса не задаёт.");
        Assert.That(_resolver.Resolve(_player), Is.Not.Null,
            "Парный кейс: в личном тот же проект курс задаёт.");

        _player.ReplaceCurrentTarget(TargetKind.Contract, 0, 42);
        AssertPoint(shared.Resolve(_player), LiveGate(1, 10).Position);
    }

    [TestCase(7)]
    [TestCase(8)]
    public void CompletedProject_HasNoBearing_TargetUntouched(int projectId)
    {
        _player.ReplaceCurrentTarget(TargetKind.Project, projectId, 0);
        Assert.That(_resolver.Resolve(_player), Is.Not.Null, "предусловие: незавершённый проект курс задаёт");
        // Marking the player's own entry completed is enough to drop the bearing; the target
        // itself is left as it was.
        _player.restorationProjects.Find(projectId).IsCompleted = true;
        Assert.That(_resolver.Resolve(_player), Is.Null, "завершённый проект курса не задаёт");
        Assert.That(_player.currentTarget.Kind, Is.EqualTo(TargetKind.Project));
        Assert.That(_player.currentTarget.ProjectId, Is.EqualTo(projectId));
    }

    [Test]
    public void CatalogProjectUnknownToPlayer_DoesNotRevealBearing()
    {
        // Project 7 stays in the catalog but is removed from the player's list, and that alone
        // must give null.
        _player.restorationProjects.Projects.RemoveAll(p => p.ProjectId == 7);
        _player.ReplaceCurrentTarget(TargetKind.Project, 7, 0);
        Assert.That(_resolver.Resolve(_player), Is.Null);
    }

    [Test]
    public void MissingPlayerState_AndMissingCatalog_FailClosed()
    {
        // The player has no current target yet at this point.
        Assert.That(_resolver.Resolve(_player), Is.Null);
        _player.ReplaceCurrentTarget(TargetKind.Project, 7, 0);
        Assert.That(new NavigationTargetResolver(_manager.StartWorld, _manager, null, false, allowProjectTargets: true).Resolve(_player), Is.Null);
        _player.RemoveComponent(33);
        Assert.That(_resolver.Resolve(_player), Is.Null);

        _player.ReplaceCurrentTarget(TargetKind.Contract, 0, 42);
        _player.RemoveActiveContract();
        Assert.That(_resolver.Resolve(_player), Is.Null);
    }

    [TestCase(99, 2)]
    [TestCase(4, 99)]
    public void MissingDestinationSectorOrStation_DoesNotInventRoute(int sector, int station)
    {
        // Sector 99 does not exist, and station 99 does not exist in sector 4. Either way, no
        // route may be built.
        _player.activeContract.Destination = new StationAddress(sector, station);
        _player.ReplaceCurrentTarget(TargetKind.Contract, 0, 42);
        Assert.That(_resolver.Resolve(_player), Is.Null);
    }

    [Test]
    public void NonFiniteGateCoordinate_IsNotAValidBearing()
    {
        _player.ReplaceCurrentTarget(TargetKind.Project, 8, 0);
        // A NaN coordinate rules out gate 10, so the other two-jump path through gate 20 is
        // chosen.
        LiveGate(1, 10).Position = new(float.NaN, 0);
        AssertPoint(_resolver.Resolve(_player), LiveGate(1, 20).Position);
    }

    [TestCase(169.5f, true)]
    [TestCase(170f, false)]
    public void PotentialRoute_UsesTheExistingCenteredShipAperture(float radius, bool reachable)
    {
        // With length twice the case radius and zero width, the ship reaches that radius from its
        // center. With every gate at caliber S, 169.5 still passes and 170 does not.
        _player.shipConfig.Config.Geometry.Length_m = radius * 2;
        _player.shipConfig.Config.Geometry.Width_m = 0;
        foreach (var world in _manager.Worlds.Values)
            foreach (var gate in world.Context.GetEntities(GameMatcher.JumpPoint))
                gate.jumpPoint.Caliber = GateCaliber.S;
        _player.ReplaceCurrentTarget(TargetKind.Contract, 0, 42);
        Assert.That(_resolver.Resolve(_player) != null, Is.EqualTo(reachable));
    }

    [Test]
    public void NarrowFirstExit_SelectsTheOtherExistingPath()
    {
        // Length 400 puts the ship's half-length at 200, over the 170 that the case above rejects
        // for caliber S. Only gate 1:10 is narrowed, so the route uses gate 20 instead.
        _player.shipConfig.Config.Geometry.Length_m = 400;
        _player.shipConfig.Config.Geometry.Width_m = 0;
        LiveGate(1, 10).Caliber = GateCaliber.S;
        _player.ReplaceCurrentTarget(TargetKind.Contract, 0, 42);
        AssertPoint(_resolver.Resolve(_player), LiveGate(1, 20).Position);
    }
}
