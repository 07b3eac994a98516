/*
 * Tests for FleetActivation.Switch, which moves a pilot's control from one ship of an owned fleet
 * to another, possibly into a second GameWorld. SetUp builds two worlds and a connected pilot with
 * a starter fleet. It then changes the pose, health and cargo of fleet ship 1 so each test can
 * tell which ship's state the active entity carries. Each FleetActivation gets a resolver from
 * sector id to world, and most tests send id 1 to _a and any other id to _b. The tests cover round
 * trips, pilot-wide state, rollback when persistence fails, refusal during docking, and
 * reselecting the active ship.
 */
using System.Linq;
using NUnit.Framework;
using ALRALOR.Server;
using ALRALOR.Server.Config;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.ECS.Systems;
using ALRALOR.Shared.Personal;
using ALRALOR.Shared.Ships;

namespace ALRALOR.Shared.Tests.ECS;

[TestFixture]
public sealed class F1FleetActivationTests
{
    /// <summary>
    /// Both worlds are rebuilt in every SetUp, so no entity carries over between tests.
    /// </summary>
    private GameWorld _a = null!;
    private GameWorld _b = null!;
    private GameEntity _pilot = null!;

    [SetUp]
    public void SetUp()
    {
        // Catalogs and presets are static and must be loaded before any world or entity is
        // created; TearDown resets them.
        ShipCatalogLoader.LoadDirectory(WorldContentTestSetup.DiscoveryRoot);
        FixedShipPresetLoader.LoadFromFile(Path.Combine(AppContext.BaseDirectory, "configs", "ship-presets", "f1.json"));
        _a = new GameWorld(Helpers.GalaxyTestFixtures.TwinSector());
        _b = new GameWorld(Helpers.GalaxyTestFixtures.TwinSector(2, 1));
        _pilot = _a.CreatePlayerEntity(1);
        // Starting the session gives the pilot the pilotIdentity whose SessionGuid the tests
        // expect to survive every switch.
        new SessionLifecycleSystem(_a.Context).OnConnectionAccepted(_pilot, "Pilot", _pilot.shipConfig.Config, 1000);
        _pilot.AddOwnedFleet(OwnedFleetData.Starter("session:one"));
        // The tests expect ControlVersion to be 1 after this capture and before any switch.
        FleetActivation.CaptureActive(_pilot, 1);
        // The first pose argument is the ship's sector, so 2 places ship 1 in _b through the
        // resolver; the test also expects linear velocity X of 4 from this pose.
        _pilot.ownedFleet.State.Ships[1].Pose = new PersonalShipPose(2, 20, 30, 1, 4, 5, .2f);
        _pilot.ownedFleet.State.Ships[1].Health = 550;
        _pilot.ownedFleet.State.Ships[1].MaxHealth = _pilot.health.Max_HP;
        _pilot.ownedFleet.State.Ships[1].Cargo["potable_water"] = 1;
    }

    [TearDown]
    public void TearDown()
    {
        _a.Context.DestroyAllEntities();
        _b.Context.DestroyAllEntities();
        ShipCatalog.Reset();
        FixedShipPresets.Reset();
    }

    [Test]
    public void RoundTripAcrossSectors_PreservesEachShipAndPilotIdentity()
    {
        // The live pilot is changed after capture, so the return trip can show that the state
        // saved at the moment of switching is restored, not the state from SetUp.
        _pilot.ReplaceVelocity(new(8, -2), .3f);
        _pilot.ReplaceHealth(777, _pilot.health.Max_HP);
        _pilot.cargoHold.Bay.Contents["iron_ore"] = 2;
        var guid = _pilot.pilotIdentity.SessionGuid;
        string primary = _pilot.ownedFleet.State.ActiveShipInstanceId;

        var svc = new FleetActivation(id => id == 1 ? _a : _b);
        // The first argument to Switch is the sector the controlled entity is in now, not the
        // target's sector.
        var ship = svc.Switch(_pilot, 1, "session:one:18", 2000);
        Assert.Multiple(() =>
        {
            Assert.That(_pilot.isEnabled, Is.False);
            Assert.That(ship.pilotIdentity.SessionGuid, Is.EqualTo(guid));
            Assert.That(ship.health.Current_HP, Is.EqualTo(550));
            Assert.That(ship.velocity.Linear.X, Is.EqualTo(4));
            Assert.That(ship.cargoHold.Bay.Contents.Keys, Is.EqualTo(new[] { "potable_water" }));
            // Each successful switch raises ControlVersion by one, here from 1 to 2.
            Assert.That(ship.ownedFleet.State.ControlVersion, Is.EqualTo(2uL));
        });

        var back = svc.Switch(ship, 2, primary, 3000);
        Assert.Multiple(() =>
        {
            Assert.That(back.pilotIdentity.SessionGuid, Is.EqualTo(guid));
            Assert.That(back.velocity.Linear.X, Is.EqualTo(8));
            Assert.That(back.health.Current_HP, Is.EqualTo(777));
            Assert.That(back.cargoHold.Bay.Contents["iron_ore"], Is.EqualTo(2));
            // After the round trip exactly one player-owned entity remains across both worlds, so
            // the ships left behind leave no player-owned copies.
            Assert.That(_a.Context.GetEntities(GameMatcher.PlayerOwned).Length + _b.Context.GetEntities(GameMatcher.PlayerOwned).Length, Is.EqualTo(1));
        });
    }

    /// <summary>
    /// Each target kind runs both in one sector and across sectors, with FTUE completed for Project
    /// cases and still in progress for Contract cases.
    /// </summary>
    [TestCase(false, TargetKind.Project, true)]
    [TestCase(true, TargetKind.Project, true)]
    [TestCase(false, TargetKind.Contract, false)]
    [TestCase(true, TargetKind.Contract, false)]
    public void NonDefaultPilotContext_RoundTripKeepsPortfolioTargetFtueAndSingleClock(
        bool crossSector,
        TargetKind targetKind,
        bool completedFtue)
    {
        string primary = _pilot.ownedFleet.State.ActiveShipInstanceId;
        _pilot.ownedFleet.State.Ships[1].Pose = new PersonalShipPose(
            crossSector ? 2 : 1, 20, 30, 1, 4, 5, .2f);
        _pilot.ReplaceWallet(321, 17, 8);
        if (completedFtue) _pilot.RemoveIsInFtue();
        _pilot.AddFtueAuroraDocked();
        var guid = Guid.Parse("b16749d9-8e4c-46d7-aa01-c1ca15519673");
        _pilot.pilotIdentity.SessionGuid = guid;
        _pilot.AddRestorationProjects(
            [
                new(7, "gate:1:2", new() { ["en"] = "Bridge" },
                    RestorationObjectKind.Gate, 1,
                    [new("credits", 100, 37, true)]),
                new(8, "station:2:1", new() { ["en"] = "Finished" },
                    RestorationObjectKind.Station, 2,
                    [new("credits", 20, 20, true)]) { IsCompleted = true }
            ], 7);
        _pilot.AddActiveContract(42,
            "cargo",
            new(1, 1),
            new(2, 2),
            "iron_ore",
            2,
            20,
            0,
            101,
            1,
            "E");
        // The contract clock starts at 100 seconds, last advanced at 1000 ms.
        _pilot.activeContract.RemainingGameTimeS = 100;
        _pilot.activeContract.LastClockTimeMs = 1000;
        _pilot.cargoHold.Bay.Contents["iron_ore"] = 2;
        _pilot.ReplaceCurrentTarget(targetKind,
            targetKind == TargetKind.Project ? 7 : 0,
            targetKind == TargetKind.Contract ? 42u : 0);

        var switcher = new FleetActivation(id => id == 1 ? _a : _b);
        GameEntity active = _pilot;
        int current = 1;
        // Step 0 switches to the second ship and step 1 switches back to primary.
        for (int step = 0; step < 2; ++step)
        {
            double now = 2000 + step * 1000d;
            // The contract is ticked in the old world before the switch and in the new world after
            // it, both at the same time, so the clock must advance only once per step.
            new ContractLifecycleSystem(current == 1 ? _a.Context : _b.Context,
                new SectorAddressResolver(current == 1 ? _a.Context : _b.Context), new SilentErrors()).Tick(now);
            active = switcher.Switch(active,
                current,
                step == 0 ? "session:one:18" : primary,
                now);
            // After step 0 the active entity is in sector 2 only for cross-sector cases; after
            // step 1 it is back in sector 1.
            current = step == 0 && crossSector ? 2 : 1;
            new ContractLifecycleSystem(current == 1 ? _a.Context : _b.Context,
                new SectorAddressResolver(current == 1 ? _a.Context : _b.Context), new SilentErrors()).Tick(now);

            Assert.Multiple(() =>
            {
                Assert.That(active.wallet.CreditsBalance, Is.EqualTo(321));
                Assert.That(active.wallet.CreditsReservedDeposit, Is.EqualTo(17));
                Assert.That(active.wallet.ContractsCompletedTotal, Is.EqualTo(8));
                Assert.That(active.pilotIdentity.SessionGuid, Is.EqualTo(guid));
                Assert.That(active.hasIsInFtue, Is.EqualTo(!completedFtue));
                Assert.That(active.hasFtueAuroraDocked, Is.True);
                Assert.That(active.restorationProjects.CurrentProjectId, Is.EqualTo(7));
                Assert.That(active.restorationProjects.Find(7)!.Requirements.Single().Contributed,
                    Is.EqualTo(37));
                Assert.That(active.restorationProjects.Find(8)!.IsCompleted, Is.True);
                Assert.That(active.restorationProjects.Find(8)!.Requirements.Single().Contributed,
                    Is.EqualTo(20));
                Assert.That(active.currentTarget.Kind, Is.EqualTo(targetKind));
                Assert.That(active.currentTarget.ProjectId,
                    Is.EqualTo(targetKind == TargetKind.Project ? 7 : 0));
                Assert.That(active.currentTarget.ContractId,
                    Is.EqualTo(targetKind == TargetKind.Contract ? 42u : 0u));
                // The contract stays bound to the primary ship even while the pilot flies the
                // other one.
                Assert.That(active.activeContract.CarrierShipInstanceId, Is.EqualTo(primary));
                // At step 0 the tick at 2000 ms takes 1000 ms off the clock, giving 99, and the
                // second tick at the same time leaves it there; at 3000 ms step 1 gives 98.
                Assert.That(active.activeContract.RemainingGameTimeS, Is.EqualTo(99 - step));
                Assert.That(active.activeContract.LastClockTimeMs, Is.EqualTo(now));
                Assert.That(_a.Context.GetEntities(GameMatcher.PlayerOwned).Length +
                    _b.Context.GetEntities(GameMatcher.PlayerOwned).Length, Is.EqualTo(1));
            });
        }
    }

    [Test]
    public void PersistenceFailure_DestroysCandidateAndKeepsOriginalControl()
    {
        // The store throws while the switch is committing, which must leave the pilot in control
        // as before.
        var svc = new FleetActivation(id => id == 1 ? _a : _b, new FailingStore());
        Assert.Throws<IOException>(() => svc.Switch(_pilot, 1, "session:one:18", 2000));
        Assert.Multiple(() =>
        {
            Assert.That(_pilot.isEnabled, Is.True);
            Assert.That(_pilot.ownedFleet.State.ActiveShipInstanceId, Is.EqualTo("session:one"));
            Assert.That(_pilot.ownedFleet.State.ControlVersion, Is.EqualTo(1uL));
            // Ship 1 is in sector 2, so a candidate entity would have been made in _b, and it must
            // be gone after the failure.
            Assert.That(_b.Context.GetEntities(GameMatcher.PlayerOwned), Is.Empty);
        });
    }

    [TestCase(LocationState.Docking)]
    [TestCase(LocationState.Undocking)]
    public void AtomicTransition_DefersSwitch(LocationState state)
    {
        // Switching during a docking or undocking transition must throw and leave the pilot
        // enabled.
        _pilot.ReplaceLocationContext(state, 1, 1000, null);
        Assert.Throws<InvalidOperationException>(() =>
            new FleetActivation(id => _a).Switch(_pilot, 1, "session:one:18", 2000));
        Assert.That(_pilot.isEnabled, Is.True);
    }

    [Test]
    public void RepeatedSelection_DoesNotCreateAnotherEntity()
    {
        string current = _pilot.ownedFleet.State.ActiveShipInstanceId;
        // Selecting the ship already flown returns the same entity and does not raise
        // ControlVersion.
        Assert.That(new FleetActivation(id => _a).Switch(_pilot, 1, current, 2000), Is.SameAs(_pilot));
        Assert.That(_pilot.ownedFleet.State.ControlVersion, Is.EqualTo(1uL));
    }

    /// <summary>
    /// Every commit fails with an IOException, which drives the rollback test.
    /// </summary>
    private sealed class FailingStore : IContractProgressStore
    {
        public void CommitContractProgress(ContractProgressSnapshot snapshot) =>
            throw new IOException("full");
    }

    /// <summary>
    /// Discards client errors so ContractLifecycleSystem can tick without a real connection.
    /// </summary>
    private sealed class SilentErrors : IClientErrorSink
    {
        public void SendClientError(
            GameEntity player, uint requestKind, string reasonCode, string detail)
        {
        }
    }
}
