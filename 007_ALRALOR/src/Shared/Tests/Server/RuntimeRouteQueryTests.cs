/*
 * Tests for RuntimeRouteQuery run over a three-sector galaxy whose gates form a one-way chain from
 * sector 1 through sector 2 to sector 3. Setup rebuilds the worlds, the route query and a player
 * before each test, and TearDown disposes the worlds. The tests check the summed in-sector
 * distance, that edges have a direction, and that a gate changed on the live entities, not in
 * config, blocks the route.
 */
using System.Collections.Generic;
using System.Linq;
using Entitas;
using NUnit.Framework;
using ALRALOR.Server;
using ALRALOR.Server.Network;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.Math;

namespace ALRALOR.Shared.Tests.Server;

[TestFixture]
public class RuntimeRouteQueryTests
{
    private static readonly Vector2 Destination = new(-92000, 15000);
    private GameWorldManager _worlds = null!;
    private RuntimeRouteQuery _routes = null!;
    private GameEntity _player = null!;

    [SetUp]
    public void Setup()
    {
        // Each sector starts from the same twin-sector fixture with its restoration objects
        // emptied; the jump points are replaced below.
        Dictionary<int, LocationConfig> configs = new();
        for (int id = 1; id <= 3; id++)
        {
            configs[id] = Shared.Tests.Helpers.GalaxyTestFixtures.TwinSector(id);
            configs[id].Sector.RestorationObjects = [];
        }
        // The legs measure 5 km to the first gate, 12 km across the middle
        // sector and 17 km to the destination. The jumps themselves add no
        // distance to this total.
        configs[1].Sector.JumpPoints = [Gate(1, 2, 1, new(3000, 4000))];
        // Sector 2 receives travellers at gate 1 at (100000, 100000) and sends them on from gate 2
        // at (112000, 100000), which gives the 12 km middle leg.
        configs[2].Sector.JumpPoints =
        [
            Gate(1, 0, 0, new(100_000, 100_000)),
            Gate(2, 3, 1, new(112_000, 100_000))
        ];
        // Sector 3 has only an arrival gate at (-100000, 0), and it is inactive, so nothing leads
        // back out of it.
        configs[3].Sector.JumpPoints = [Gate(1, 0, 0, new(-100_000, 0))];
        GalaxyConfig galaxy = new()
        {
            SchemaVersion = 1,
            GalaxyId = "physical-route",
            StartSectorId = 1,
            Sectors = configs.Keys.Select(id => new GalaxySectorEntry
            {
                SectorId = id,
                File = $"{id}.json",
                Enabled = true
            }).ToArray()
        };
        _worlds = new GameWorldManager(galaxy, configs);
        // The route query and the station directory are both built on the start world and the full
        // world manager.
        _routes = new RuntimeRouteQuery(
            _worlds.StartWorld,
            _worlds,
            new RuntimeStationDirectory(_worlds.StartWorld, _worlds));
        // The player is created in the start world, sector 1.
        _player = _worlds.StartWorld.CreatePlayerEntity(1);
    }

    [TearDown]
    public void TearDown() => _worlds.TearDown();

    /// <summary>
    /// The twin argument is the gate it connects to in the destination sector, and a destination of
    /// 0 marks the gate inactive.
    /// </summary>
    private static JumpPointData Gate(
        int id,
        int destination,
        int twin,
        Vector2 position) => new()
        {
            JumpPointId = id,
            DestinationSectorIdOrNull = destination,
            DestinationJumpPointIdOrNull = twin,
            Position = position,
            IsActive = destination != 0,
            Condition = GateCondition.operational,
            Caliber = GateCaliber.M,
            ActivationRange_m = 500,
            BeaconVisibilityRange_m = 5_000
        };

    [Test]
    public void PhysicalDistance_SumsFiveTwelveSeventeenKm_WithoutTeleportDistance()
    {
        RuntimeRoute route = _routes.Find(
            _player,
            originSector: 1,
            origin: Vector2.Zero,
            destinationSector: 3,
            destination: Destination);

        Assert.That(route, Is.Not.Null);
        // The legs are 3000-4000-5000 from the origin to the first gate, then 12000, then dx 8000
        // and dy 15000 giving 17000, which adds up to 34000.
        Assert.That(route!.DistanceMeters, Is.EqualTo(34_000).Within(0.001));
        Assert.That(route.Edges.Select(edge => edge.ToSectorId), Is.EqualTo(new[] { 2, 3 }));
        // FirstExit is the first gate the player must reach, at (3000, 4000).
        Assert.That(route.FirstExit!.Value.X, Is.EqualTo(3000));
        Assert.That(route.FirstExit.Value.Y, Is.EqualTo(4000));
    }

    [Test]
    public void DirectedRoute_DoesNotInventAReverseEdge()
    {
        // Sector 3 has no active gate, so the chain cannot be travelled in reverse.
        Assert.That(_routes.Find(
            _player,
            originSector: 3,
            origin: Destination,
            destinationSector: 1,
            destination: Vector2.Zero), Is.Null);
    }

    [Test]
    public void IntermediateLiveClosure_RemovesTheWholeRoute()
    {
        // The ECS entity is changed directly, which shows the query reads runtime gate state
        // instead of the config.
        _worlds.Worlds[2].Context.GetEntities(GameMatcher.JumpPoint)
            .Single(entity => entity.jumpPoint.JumpPointId == 2)
            .jumpPoint.IsActive = false;
        Assert.That(_routes.Find(
            _player,
            originSector: 1,
            origin: Vector2.Zero,
            destinationSector: 3,
            destination: Destination), Is.Null);
    }

    [Test]
    public void InvalidArrivalCoordinate_DoesNotProduceAFiniteLookingShortcut()
    {
        // A NaN arrival position makes the middle leg's distance NaN, and the route must then be
        // null instead of a finite total.
        _worlds.Worlds[2].Context.GetEntities(GameMatcher.JumpPoint)
            .Single(entity => entity.jumpPoint.JumpPointId == 1)
            .jumpPoint.Position = new Vector2(float.NaN, 0);
        Assert.That(_routes.Find(
            _player,
            originSector: 1,
            origin: Vector2.Zero,
            destinationSector: 3,
            destination: Destination), Is.Null);
    }
}
