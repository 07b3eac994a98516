/*
 * Tests contract progress for a pilot who owns two ships: the active ship B and the carrier ship
 * A, which holds the contract cargo. Each test builds a fresh pilot through CreatePilot in a new
 * GameContext. It then drives ContractLifecycleSystem (Tick, OnDocked, CanUndock) or
 * ContractProgressSnapshot.Capture. The checks confirm that delivery, confiscation and undocking
 * follow carrier A's pose, not the active ship's location, and that a failing progress store
 * leaves state unchanged.
 */
using System;
using NUnit.Framework;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.ECS.Systems;
using ALRALOR.Shared.Math;
using ALRALOR.Shared.Personal;
using ALRALOR.Shared.Tests.Helpers;

namespace ALRALOR.Shared.Tests.ECS;

[TestFixture]
public sealed class F1FleetStateTests
{
    private GameContext _context = null!;
    /// <summary>
    /// Each test gets its own context, so entities never leak between tests; TearDown destroys them
    /// afterwards.
    /// </summary>
    [SetUp] public void SetUp() => _context = new GameContext();
    [TearDown] public void TearDown() => _context.DestroyAllEntities();

    [Test]
    public void Capture_OwnsIndependentShipCargoAndPreservesCarrier()
    {
        var player = CreatePilot();
        // The snapshot is taken before the live pilot is changed, so the later asserts show that
        // it holds its own copies of the bay and ship cargo.
        var snapshot = ContractProgressSnapshot.Capture(player);
        player.cargoHold.Bay.Contents["potable_water"] = 5f;
        // Ships[1] is A, because CreatePilot lists B first.
        player.ownedFleet.State.Ships[1].Cargo["iron_ore"] = 4f;
        Assert.Multiple(() =>
        {
            Assert.That(snapshot.Fleet!.ActiveShipInstanceId, Is.EqualTo("B"));
            Assert.That(snapshot.Fleet.Ship("B").Cargo["potable_water"], Is.EqualTo(1));
            Assert.That(snapshot.Fleet.Ship("A").Cargo["iron_ore"], Is.EqualTo(2));
            Assert.That(snapshot.Session.Slot!.CarrierShipInstanceId, Is.EqualTo("A"));
        });
    }

    [Test]
    public void ActiveBAtDestination_DoesNotUnloadCarrierAInFlight()
    {
        var player = CreatePilot();
        // Only the active ship is docked at the destination; carrier A stays in flight with its
        // docked flag false, so docking must not deliver.
        player.ReplaceLocationContext(LocationState.Docked, 2, 0.0);
        var lifecycle = new ContractLifecycleSystem(_context, new SectorAddressResolver(_context), new Errors());
        lifecycle.OnDocked(player, 1000.0);
        Assert.That(player.activeContract.State, Is.EqualTo(ContractLifecycleState.Accepted));
        Assert.That(player.ownedFleet.State.Ship("A").Cargo["iron_ore"], Is.EqualTo(2));
    }

    [Test]
    public void CarrierAAtStation_UnloadsWhileActiveBInFlight()
    {
        var player = CreatePilot();
        // Puts carrier A docked at the destination while the pilot entity itself remains in
        // flight.
        player.ownedFleet.State.Ship("A").Pose = new PersonalShipPose(1, 0, 0, 0, 0, 0, 0, true, 2);
        var lifecycle = new ContractLifecycleSystem(_context, new SectorAddressResolver(_context), new Errors());
        lifecycle.Tick(1000.0);
        Assert.Multiple(() =>
        {
            Assert.That(player.activeContract.State, Is.EqualTo(ContractLifecycleState.Delivered));
            // The contract cargo leaves A, while the active bay's single water unit is untouched,
            // so unloading touches only the carrier.
            Assert.That(player.ownedFleet.State.Ship("A").Cargo.ContainsKey("iron_ore"), Is.False);
            Assert.That(player.cargoHold.Bay.Contents["potable_water"], Is.EqualTo(1));
        });
    }

    [Test]
    public void OldConfiscation_ResolvesItsOwnCarrierAfterNewOrder()
    {
        var player = CreatePilot();
        // The current contract now names B, but the queued confiscation names A, so resolution
        // must use the entry's own carrier.
        player.activeContract.CarrierShipInstanceId = "B";
        player.ownedFleet.State.Ship("A").Pose = new PersonalShipPose(1, 0, 0, 0, 0, 0, 0, true, 1);
        player.cargoHold.Bay.ForConfiscation.Add(new ContractCargoForConfiscation
        {
            ContractId = 99, CargoTypeId = "iron_ore", ScuTotal = 2,
            CarrierShipInstanceId = "A", Reason = ContractConfiscationReason.Expired
        });
        new ContractLifecycleSystem(_context, new SectorAddressResolver(_context), new Errors()).Tick(1000.0);
        Assert.Multiple(() =>
        {
            Assert.That(player.cargoHold.Bay.ForConfiscation, Is.Empty);
            Assert.That(player.ownedFleet.State.Ship("A").Cargo, Is.Empty);
            Assert.That(player.cargoHold.Bay.Contents["potable_water"], Is.EqualTo(1));
            // Clearing the old contract 99 entry must not disturb contract 42.
            Assert.That(player.activeContract.ContractId, Is.EqualTo(42u));
        });
    }

    [Test]
    public void CarrierAInFlight_DoesNotBlockActiveBUndockingAtDestination()
    {
        var player = CreatePilot();
        player.ReplaceLocationContext(LocationState.Docked, 2, 0.0);
        player.cargoHold.Bay.ForConfiscation.Add(new ContractCargoForConfiscation
        {
            ContractId = 99, CarrierShipInstanceId = "A", CargoTypeId = "iron_ore", ScuTotal = 1
        });
        var lifecycle = new ContractLifecycleSystem(_context, new SectorAddressResolver(_context), new Errors());
        // A is in flight, so its pending confiscation does not block B, and the entry stays
        // queued.
        Assert.That(lifecycle.CanUndock(player, 1000.0), Is.True);
        Assert.That(player.cargoHold.Bay.ForConfiscation.Count, Is.EqualTo(1));
    }

    [Test]
    public void StoreFailure_PreservesBothCargosAndQueue()
    {
        var player = CreatePilot();
        player.ownedFleet.State.Ship("A").Pose = new PersonalShipPose(1, 0, 0, 0, 0, 0, 0, true, 2);
        // The store throws on commit, and the asserts require that no partial change survives: the
        // state stays Accepted, A keeps 2 ore and the bay keeps its water.
        new ContractLifecycleSystem(_context, new SectorAddressResolver(_context), new Errors(), new FailingStore()).Tick(1000.0);
        Assert.That(player.activeContract.State, Is.EqualTo(ContractLifecycleState.Accepted));
        Assert.That(player.ownedFleet.State.Ship("A").Cargo["iron_ore"], Is.EqualTo(2));
        Assert.That(player.cargoHold.Bay.Contents["potable_water"], Is.EqualTo(1));
    }

    private GameEntity CreatePilot()
    {
        // Builds a pilot whose 6 SCU bay holds 1 water and which is in flight, with contract 42
        // carrying 2 iron_ore from station (1, 1) to (1, 2) on carrier A. The fleet has B active
        // and listed first; A is listed second, in flight, undocked and loaded with 2 ore.
        var player = EntityFactory.CreateShip(_context, PlayerSessionTestFixture.CreateStrizhConfig(6), new Vector2(0, 0), 0, 1);
        player.AddWallet(12, 0, 0);
        player.AddCargoHold(new CargoBay { CapacityScu = 6, Contents = new() { ["potable_water"] = 1 } });
        player.AddLocationContext(LocationState.InFlight, 0, 0);
        player.AddPilotIdentity("Pilot", Guid.NewGuid());
        player.AddActiveContract(42, "cargo", new StationAddress(1, 1), new StationAddress(1, 2), "iron_ore", 2, 20, 0, 1000, 0, "E", false);
        player.activeContract.RemainingGameTimeS = 1000;
        player.activeContract.CarrierShipInstanceId = "A";
        player.AddOwnedFleet(new OwnedFleetData
        {
            ActiveShipInstanceId = "B",
            Ships = new()
            {
                new OwnedShipData { ShipInstanceId = "B", HullId = "strizh", Number = 18 },
                new OwnedShipData { ShipInstanceId = "A", HullId = "strizh", Number = 17, Pose = new PersonalShipPose(1, 0, 0, 0, 0, 0, 0, false, 0), Cargo = new() { ["iron_ore"] = 2 } }
            }
        });
        return player;
    }

    /// <summary>
    /// A progress store whose every commit fails with an IOException.
    /// </summary>
    private sealed class FailingStore : IContractProgressStore
    {
        public void CommitContractProgress(ContractProgressSnapshot snapshot) => throw new System.IO.IOException("disk full");
    }

    /// <summary>
    /// An error sink that discards all client errors, so the tests assert only on state.
    /// </summary>
    private sealed class Errors : IClientErrorSink
    {
        public void SendClientError(GameEntity player, uint requestKind, string reasonCode, string detail) { }
    }
}
