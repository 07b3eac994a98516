/*
 * Builds the in-process router from the shared twin fixtures with start sector 1, then checks the
 * directed graph it produces and the constructor's validation. Each failure test corrupts sector
 * 2's first jump point before construction.
 */
namespace ALRALOR.Shared.Tests.Server;

using NUnit.Framework;
using ALRALOR.Server;
using ALRALOR.Shared.Tests.Helpers;

[TestFixture]
public class InProcessGalaxyRouterTests
{
    [Test]
    public void TwinGraph_BuildsDirectedEdgesBothWays_AndStartSector()
    {
        var router = new InProcessGalaxyRouter(
            GalaxyTestFixtures.TwinManifest(startSectorId: 1),
            GalaxyTestFixtures.TwinSectorConfigs());

        Assert.That(router.StartSectorId, Is.EqualTo(1));
        Assert.That(router.SectorIds, Is.EquivalentTo(new[] { 1, 2 }));
        // Lookups take the source sector first: (1,1) gives the edge leaving sector 1 and (2,1)
        // gives the one leaving sector 2, so one twin pair yields two directed edges.
        Assert.That(router.TryGetEdge(1, 1, out var forward), Is.True);
        Assert.That(forward, Is.EqualTo(new GalaxyEdge(1, 1, 2, 1)));
        Assert.That(router.TryGetEdge(2, 1, out var backward), Is.True);
        Assert.That(backward, Is.EqualTo(new GalaxyEdge(2, 1, 1, 1)));
    }

    [Test]
    public void EdgesToUnloadedSectors_AreSkipped()
    {
        var router = new InProcessGalaxyRouter(
            GalaxyTestFixtures.TwinManifest(startSectorId: 1),
            GalaxyTestFixtures.TwinSectorConfigs());

        // Gates of a loaded sector that lead to unloaded sectors are dropped silently rather than
        // rejected.
        Assert.That(router.TryGetEdge(1, 2, out _), Is.False, "ворота в незагруженный сектор 3 — вне рантайм-графа");
        Assert.That(router.TryGetEdge(1, 3, out _), Is.False, "ворота в незагруженный сектор 4 — вне рантайм-графа");
        Assert.That(router.Edges.All(e => e.ToSectorId is 1 or 2), Is.True);
    }

    [Test]
    public void MissingTwinJumpPointInLoadedDestination_Throws()
    {
        var configs = GalaxyTestFixtures.TwinSectorConfigs();
        // Twin id 99 does not resolve inside loaded sector 1, so construction throws and names
        // that id.
        configs[2].Sector.JumpPoints[0].DestinationJumpPointIdOrNull = 99;

        var ex = Assert.Throws<ArgumentException>(() =>
            _ = new InProcessGalaxyRouter(GalaxyTestFixtures.TwinManifest(startSectorId: 1), configs));
        Assert.That(ex!.Message, Does.Contain("jumpPointId=99"));
    }

    [Test]
    public void TwinNotAssignedForLoadedDestination_Throws()
    {
        var configs = GalaxyTestFixtures.TwinSectorConfigs();
        // Zero counts as an unassigned twin, and the message quotes the raw field value.
        configs[2].Sector.JumpPoints[0].DestinationJumpPointIdOrNull = 0;

        var ex = Assert.Throws<ArgumentException>(() =>
            _ = new InProcessGalaxyRouter(GalaxyTestFixtures.TwinManifest(startSectorId: 1), configs));
        Assert.That(ex!.Message, Does.Contain("destinationJumpPointIdOrNull=0"));
    }
}
