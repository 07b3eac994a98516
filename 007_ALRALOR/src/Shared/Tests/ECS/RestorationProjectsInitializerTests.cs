/*
 * Tests for RestorationProjectsInitializer, which runs when a player connection is accepted and
 * fills the entity's restoration projects from the catalog, the discovery store and an optional
 * progress store. Each test gets a fresh world and combat catalog, runs the initializer, and then
 * checks the entity's component directly or through the session snapshot built by
 * PlayerSessionSerializer. The tests cover which projects a new player sees, objects that were
 * already discovered, saved progress, order by project id, a second call on the same entity, and
 * an empty catalog.
 */
using System.Collections.Generic;
using System.Linq;
using NUnit.Framework;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.ECS.Serialization;
using ALRALOR.Shared.ECS.Systems;
using ALRALOR.Shared.Personal;
using ALRALOR.Shared.Restoration;
using ALRALOR.Shared.Tests.Helpers;

namespace ALRALOR.Shared.Tests.ECS;

[TestFixture]
public class RestorationProjectsInitializerTests
{
    private GameWorld _world = null!;
    private RestorationCatalog _catalog = null!;

    /// <summary>
    /// A new world per test keeps player entities from carrying over between tests, and TearDown
    /// releases it afterwards.
    /// </summary>
    [SetUp]
    public void Setup()
    {
        _world = new GameWorld(5000f, 1f / 60f, true);
        _catalog = RestorationTestData.CombatCatalog();
    }

    [TearDown]
    public void TearDown() => _world.TearDown();

    /// <summary>
    /// Creates player 1 and runs the initializer once, using the two-argument constructor that
    /// takes no progress store.
    /// </summary>
    private GameEntity RunInitializer(IObjectDiscoveryStore store)
    {
        var entity = _world.CreatePlayerEntity(1u);
        var initializer = new RestorationProjectsInitializer(_catalog, store);
        initializer.OnConnectionAccepted(entity);
        return entity;
    }

    [Test]
    public void FreshPersonal_SeesExactlyThreeCrossroadsProjects()
    {
        var entity = RunInitializer(new RecordingObjectDiscoveryStore());
        var snapshot = PlayerSessionSerializer.CreatePlayerSessionSnapshot(entity);

        Assert.That(snapshot.RestorationProjects.Select(p => p.LogicalObjectId), Is.EquivalentTo(new[]
        {
            "crossroads_gate_tianya",
            "crossroads_gate_bridgeport",
            "crossroads_abandoned_platform",
        }));
        // A CurrentProjectId of 0 is what the snapshot reports when no project has been chosen.
        Assert.That(snapshot.CurrentProjectId, Is.EqualTo(0), "текущего проекта у новичка нет");
    }

    [Test]
    public void FreshPersonal_DoesNotSeeUninspectedObjects()
    {
        var entity = RunInitializer(new RecordingObjectDiscoveryStore());
        var snapshot = PlayerSessionSerializer.CreatePlayerSessionSnapshot(entity);

        var ids = snapshot.RestorationProjects.Select(p => p.LogicalObjectId).ToList();
        Assert.That(ids, Does.Not.Contain("severny_station_vahta"), "Вахта требует осмотра — до него её проекта в снапшоте нет");
        // The count check covers every object that needs inspection, not only the Vahta checked by
        // name.
        Assert.That(ids.Count, Is.EqualTo(3), "ни один из семи необнаруженных объектов в снапшот не попал");
    }

    [Test]
    public void FreshPersonal_StartsWithZeroContributedEverywhere()
    {
        var entity = RunInitializer(new RecordingObjectDiscoveryStore());
        var snapshot = PlayerSessionSerializer.CreatePlayerSessionSnapshot(entity);

        Assert.That(snapshot.RestorationProjects.SelectMany(p => p.Requirements).All(r => r.Contributed == 0L), Is.True);
    }

    [Test]
    public void PreviouslyDiscoveredObject_IsInTheListWithoutSecondInspection()
    {
        // The store is seeded as if this object had been inspected in an earlier session.
        var store = new RecordingObjectDiscoveryStore(new[] { "severny_station_vahta" });
        var entity = RunInitializer(store);
        var snapshot = PlayerSessionSerializer.CreatePlayerSessionSnapshot(entity);

        Assert.That(snapshot.RestorationProjects.Select(p => p.LogicalObjectId), Does.Contain("severny_station_vahta"));
        Assert.That(snapshot.RestorationProjects.Count, Is.EqualTo(4), "три известных с начала плюс один обнаруженный ранее");
        // Restoring a known discovery from the store must not record it as a new discovery.
        Assert.That(store.MarkCalls, Is.Empty, "повторного durable-момента при восстановлении сеанса нет");
    }

    [Test]
    public void SavedContributionAndCompletion_HydrateProjectOnNewSession()
    {
        var progressStore = new InMemoryRestorationProgressStore();
        // The saved contribution and completion are written against this gate key before the
        // initializer runs, so they must be read back on connect.
        var objectKey = WorldObjectKey.Gate(1, 2);
        progressStore.CommitCreditContribution(objectKey, 125, 0);
        progressStore.Complete(objectKey, GateCondition.operational);

        var world = _world.CreatePlayerEntity(1u);
        var initializer = new RestorationProjectsInitializer(_catalog, new RecordingObjectDiscoveryStore(), progressStore);
        initializer.OnConnectionAccepted(world);

        // Project 1 is expected to be the one backed by Gate(1, 2), so its single requirement
        // should carry the 125 saved above.
        var restored = world.restorationProjects.Find(1)!;
        Assert.Multiple(() =>
        {
            Assert.That(restored.Requirements.Single().Contributed, Is.EqualTo(125L));
            Assert.That(restored.IsCompleted, Is.True);
            Assert.That(restored.ResolveState(), Is.EqualTo(RestorationProjectState.Completed));
        });
    }

    [Test]
    public void ProjectOrder_FollowsProjectId()
    {
        // Two extra discovered objects make the list longer than the starting three, so the
        // ordering check covers merged entries.
        var store = new RecordingObjectDiscoveryStore(new[] { "bridgeport_destroyed_xl_gates", "severny_station_vahta" });
        var entity = RunInitializer(store);
        var snapshot = PlayerSessionSerializer.CreatePlayerSessionSnapshot(entity);

        Assert.That(snapshot.RestorationProjects.Select(p => p.ProjectId), Is.Ordered.Ascending);
    }

    [Test]
    public void SecondCall_DoesNotRecreateListOrLoseCurrentProject()
    {
        var store = new RecordingObjectDiscoveryStore();
        var initializer = new RestorationProjectsInitializer(_catalog, store);
        var entity = _world.CreatePlayerEntity(1u);

        initializer.OnConnectionAccepted(entity);
        // The current project and a contribution are changed between the two calls so the test can
        // show that reconnecting keeps them.
        entity.restorationProjects.CurrentProjectId = 2;
        entity.restorationProjects.Projects[0].Requirements[0].Contributed = 500;
        // The list reference is kept so Is.SameAs can prove that the second call reuses the same
        // list and does not build a new one.
        var firstList = entity.restorationProjects.Projects;

        initializer.OnConnectionAccepted(entity);

        Assert.That(entity.restorationProjects.Projects, Is.SameAs(firstList), "повторный вызов не пересоздаёт список");
        Assert.That(entity.restorationProjects.CurrentProjectId, Is.EqualTo(2), "текущий проект переживает reconnect");
        Assert.That(entity.restorationProjects.Projects[0].Requirements[0].Contributed, Is.EqualTo(500L), "внесённое переживает reconnect");
    }

    [Test]
    public void EmptyCatalog_LeavesEmptyListButCreatesComponent()
    {
        // A catalog built from no sectors has no projects, yet the component must still be added
        // so later reads of restorationProjects work.
        var emptyCatalog = RestorationCatalog.Build(new List<SectorConfigData>());
        var entity = _world.CreatePlayerEntity(1u);
        new RestorationProjectsInitializer(emptyCatalog, new RecordingObjectDiscoveryStore()).OnConnectionAccepted(entity);

        Assert.That(entity.hasRestorationProjects, Is.True);
        Assert.That(entity.restorationProjects.Projects, Is.Empty);
    }
}
