/*
 * Integration tests that feed serialized client requests into the server's message processor and
 * advance server time by hand with explicit tick calls. They check the ship runtime store, entity
 * mass and motion, persisted pilot data and the outbound messages. Send is the single entry point
 * for client requests. Insure and Buy wrap request-then-tick flows and read back the newest
 * matching reply for the caller's endpoint. SeedCarrier rewrites the in-memory pilot record before
 * a client connects. The tests then chain dock, undock, gate, switch and purchase steps, passing a
 * running timestamp forward so each step happens after the last.
 */
using Google.Protobuf;
using NUnit.Framework;
using ALRALOR.Network.F2;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.Network;
using ALRALOR.Shared.Personal;
using ALRALOR.Shared.Proto;
using ALRALOR.Server;
using ALRALOR.Server.Network;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.Math;
using ALRALOR.Shared.Tests.Services;

namespace ALRALOR.Shared.Tests.Server;

[TestFixture, Category("Integration")]
public sealed partial class F2ShipServiceHandlerTests
{
    /// <summary>
    /// Both ship instance IDs extend the pilot ID with a suffix. SeedCarrier picks one of them as
    /// the active ship and always makes FlyingPony the contract carrier.
    /// </summary>
    private const string Primary = "pilot:primary", DockedMir = "pilot:primary:18", FlyingPony = "pilot:primary:19";
    private const long Credits = 5000;
    /// <summary>
    /// The null! initializers only silence nullable warnings, so each test must build its stack
    /// before any of these fields are read.
    /// </summary>
    private F2ServiceFixture _f = null!;
    private UdpServer _udp = null!;
    private ConnectionManager _cm = null!;
    private GameWorldManager _manager = null!;
    private MessageProcessor _processor = null!;
    private NetworkGameLoop _loop = null!;
    private F2ShipRuntimeStore _store = null!;
    private MemoryPersonal _personal = null!;
    /// <summary>
    /// The connection's control context is cloned into the request only when the request has none.
    /// The request then goes through the byte-level parse path like a real datagram, and
    /// UpdateAsync runs so queued work is handled before the caller inspects state.
    /// </summary>
    private async Task Send(ClientConnection c, ClientMessageProto request)
    {
        request.ControlContext ??= c.ControlContext.Clone();
        await _processor.ProcessMessage(request.ToByteArray(), c.Endpoint);
        await _processor.UpdateAsync();
    }
    /// <summary>
    /// The operation number is formatted as 32 hex digits, so 7 becomes 31 zeros followed by 7.
    /// Last throws if the insurance tick produced no result for this endpoint.
    /// </summary>
    private async Task<FleetInsuranceResultProto> Insure(ClientConnection c, string ship, int operation)
    {
        await Send(c, new ClientMessageProto { FleetInsuranceRequest = new FleetInsuranceRequestProto { RetireShipInstanceId = ship, OperationId = operation.ToString("x32") } });
        _processor.TickFleetInsurance(Now() + 100);
        return _sent.Last(x => x.Endpoint.Equals(c.Endpoint) && x.Message.FleetInsuranceResult != null).Message.FleetInsuranceResult!;
    }
    /// <summary>
    /// Buying takes two steps. The quote must come back with an empty reason, and the confirm
    /// echoes its operation number, digest and kind. Only after the service tick is the result
    /// read.
    /// </summary>
    private async Task<ShipServiceResultProto> Buy(ClientConnection c, F2ServiceKind kind)
    {
        await Send(c, new ClientMessageProto { ShipServiceQuoteRequest = new ShipServiceQuoteRequestProto { RequestId = 1, Kind = (ShipServiceKindProto)kind } });
        var quote = _sent.Last(x => x.Endpoint.Equals(c.Endpoint) && x.Message.ShipServiceQuote != null).Message.ShipServiceQuote!;
        Assert.That(quote.Reason, Is.Empty);
        await Send(c, new ClientMessageProto { ShipServiceConfirm = new ShipServiceConfirmProto { RequestId = 2, OperationNumber = quote.OperationNumber, QuoteDigest = quote.Digest, Kind = quote.Kind } });
        _processor.TickShipServices(Now() + 200);
        return _sent.Last(x => x.Endpoint.Equals(c.Endpoint) && x.Message.ShipServiceResult != null).Message.ShipServiceResult!;
    }
    /// <summary>
    /// When docked is false the pony sits in sector 1 station 0 of sector 2 is not used: it sits in
    /// sector 2 with station 0, and when docked it sits in sector 1 at the given station. When
    /// empty is true, both values passed to the checkpoint are zeroed instead of 12000 and 9e9.
    /// Session cargo copies the pony's 4 units of water only when the pony is active, which matches
    /// the contract's ScuTotal of 4.
    /// </summary>
    private void SeedCarrier(bool active, bool empty, bool docked, long credits, int station)
    {
        SaveFleet();
        _personal.Credits = credits;
        _personal.Fleet.ActiveShipInstanceId = active ? FlyingPony : DockedMir;
        var pony = _personal.Fleet.Ship(FlyingPony);
        pony.Pose = pony.Pose with { SectorId = docked ? 1 : 2, Docked = docked, StationId = docked ? station : 0 };
        pony.F2 = F2ShipCheckpointData.From(F2ServiceFixture.Checkpoint(_f.Pony, pony.ShipInstanceId, empty ? 0 : 12000, empty ? 0 : 9e9));
        pony.Cargo["potable_water"] = 4f;
        _personal.Session = new ContractSessionData {
            LastDock = new PilotLastDock { SectorId = 1, StationId = station },
            Cargo = active ? new(pony.Cargo) : [],
            Slot = new ContractSlotData { CarrierShipInstanceId = FlyingPony, ContractId = 77, Type = "cargo", OriginSectorId = 1, OriginStationId = 1, DestinationSectorId = 1, DestinationStationId = 2, CargoTypeId = "potable_water", ScuTotal = 4, Reward = 380, Level = "E", RemainingGameTimeS = 3600, State = ContractLifecycleState.Accepted } };
        // Every other fleet ship is drained too, so switching away cannot reach a ship that still
        // has resources.
        if (empty)
        {
            foreach (var other in _personal.Fleet.Ships.Where(x => x != pony))
            {
                var cp = other.F2.Read(Source(other).Flight); cp.Governor.resourceMassKg[0].massKg = 0; cp.Governor.electricalChargeJ = 0; other.F2 = F2ShipCheckpointData.From(cp);
            }
        }
    }
    /// <summary>
    /// Returns time + 3000 so that the caller's next step is timed after both undock ticks.
    /// </summary>
    private long Undock(ClientConnection c, GameEntity ship, long time)
    {
        _processor.SystemsForSector(c.SectorId).Docking.EnqueueUndockRequest(c.ClientId, ship); Tick(time); Tick(time + 3000);
        Assert.That(ship.locationContext.State, Is.EqualTo(LocationState.InFlight));
        return time + 3000;
    }

    [Test] public async Task S1_OrderGateSwitchAndServicesPreserveReserves()
    {
        CreateStack(); SaveFleet(); _personal.FtueCompleted = false; _personal.Credits = 100000;
        // The docked ship gets 500 kg in resource slot 0 and no charge, which gives later asserts
        // a known baseline.
        var docked = _personal.Fleet.Ship(DockedMir); var cp = docked.F2.Read(_f.Mir.Flight); cp.Governor.resourceMassKg[0].massKg = 500; cp.Governor.electricalChargeJ = 0; docked.F2 = F2ShipCheckpointData.From(cp);
        var (c, ship) = await Connect(); var t = Dock(c, ship, Now() + 1000, Aurora.Id);
        var card = ship.availableContracts.Cards.First(x => x.IsFtueStarter);
        await Send(c, new ClientMessageProto { AcceptContract = new AcceptContractRequestProto { ContractId = card.ContractId, StationId = (uint)Aurora.Id } });
        _processor.DispatchContractRequests(t + 1); Assert.That(ship.hasActiveContract);
        t = Undock(c, ship, t + 10);
        // A forward heading held for 60 ticks spaced 34 apart, which is 2006 after t, must burn
        // fuel.
        var fuel0 = _store.Snapshot(Key(c)).resourceMassKg[0].massKg; ship.SetLastPilotHeading(1, 0, 0, 0);
        for (int i = 0; i < 60; i++) Tick(t + i * 34);
        ship.SetLastPilotHeading(0, 0, 0, 0);
        Assert.That(_store.Snapshot(Key(c)).resourceMassKg[0].massKg, Is.LessThan(fuel0));
        t = Dock(c, ship, t + 5000, 2);
        Assert.That(ship.activeContract.State, Is.EqualTo(ContractLifecycleState.Delivered));
        await Send(c, new ClientMessageProto { DeliverContract = new DeliverContractRequestProto { ContractId = card.ContractId } });
        _processor.DispatchContractRequests(t + 1); Assert.That(ship.hasActiveContract, Is.False);
        t = Undock(c, ship, t + 100);
        // Fuel is compared before and after the gate to show that a jump does not top up
        // resources.
        var atGate = Node(c); F2ProtocolStack.FlyThroughGate(_processor, ship, t + 60000);
        Assert.That(c.SectorId, Is.EqualTo(2)); Assert.That(Node(c), Is.EqualTo(atGate), "gate does not refill");
        await Send(c, new ClientMessageProto { FleetSwitch = new FleetSwitchRequestProto { RequestId = 10, ShipInstanceId = DockedMir } });
        // The entity is fetched again because the switch swaps which ship the connection controls.
        _processor.TickFleetSwitches(t + 61000); ship = Entity(c);
        // The switched-in ship keeps its stored 500 kg rather than inheriting the pony's state.
        Assert.That(c.ControlContext!.ShipInstanceId, Is.EqualTo(DockedMir)); Assert.That(_store.Snapshot(Key(c)).resourceMassKg[0].massKg, Is.EqualTo(500));
        if (ship.locationContext.State != LocationState.Docked) t = Dock(c, ship, t + 62000, Aurora.Id);
        // The commit count is captured so the fuel purchase can be shown to persist exactly once.
        var mass = ship.mass.Mass_kg; var commits = _personal.Commits;
        Assert.That((await Buy(c, F2ServiceKind.Fuel)).Status, Is.EqualTo(ShipServiceStatusProto.ShipServiceStatusApplied));
        Assert.That(_personal.Commits, Is.EqualTo(commits + 1)); Assert.That(ship.mass.Mass_kg, Is.GreaterThan(mass));
        mass = ship.mass.Mass_kg; Assert.That((await Buy(c, F2ServiceKind.Charge)).Status, Is.EqualTo(ShipServiceStatusProto.ShipServiceStatusApplied));
        // Charge is bought after fuel and must not change mass.
        Assert.That(ship.mass.Mass_kg, Is.EqualTo(mass));
        // Undocking must keep the purchased fuel, leaving more than the 500 kg baseline.
        t = Undock(c, ship, t + 65000); Assert.That(_store.Snapshot(Key(c)).resourceMassKg[0].massKg, Is.GreaterThan(500));
        Dock(c, ship, t + 4000, Aurora.Id);
        var contract = ship.availableContracts.Cards.First(x => !x.IsClassLocked);
        await Send(c, new ClientMessageProto { AcceptContract = new AcceptContractRequestProto { ContractId = contract.ContractId, StationId = (uint)Aurora.Id } });
        _processor.DispatchContractRequests(t + 4001); Assert.That(ship.hasActiveContract);
    }

    [Test] public async Task S2_EmptyPonyCoastsAndOwnerReadoutReportsNoFuel()
    {
        // The pony is active, empty, in flight, and has zero credits.
        CreateStack(protocol: true); SeedCarrier(true, true, false, 0, 2);
        // Flight assist is turned off so that nothing on the server side corrects the drift.
        var (c, ship) = await Connect(); SetFuel(c, 0.01, Now() + 100); ship.ReplaceFlightAssist(false);
        ship.SetLastPilotHeading(1, 0, 0, 0);
        for (int i = 0; i < 300; i++) _manager.Execute();
        Assert.That(_store.Snapshot(Key(c)).resourceMassKg[0].massKg, Is.GreaterThanOrEqualTo(0));
        Assert.That(_store.Readout(Key(c), Now(), 0).LimitReasons, Does.Contain("resource-empty"), "existing B empty-resource rule; no new epsilon");
        // Planar velocity is sampled and then held for 30 more ticks, which shows the ship coasts
        // with zero thrust.
        _manager.Execute(); var velocity = ship.velocity.Linear;
        for (int i = 0; i < 30; i++) _manager.Execute();
        Assert.That((ship.velocity.Linear.X, ship.velocity.Linear.Y), Is.EqualTo((velocity.X, velocity.Y)));
        Assert.That(_store.LastEffort(Key(c)).BodyThrustN, Is.Zero);
        await _loop.FlushFilteredSnapshotsForTest();
        var raw = _sent.Where(x => x.Endpoint.Equals(c.Endpoint)).Select(x => x.Message).ToArray();
        // The descriptor travels as nested bytes and must be parsed a second time.
        var descriptor = F2ShipDescriptorProto.Parser.ParseFrom(raw.First(x => x.F2ShipDescriptor != null).F2ShipDescriptor.Descriptor_);
        // Snapshots and owner companions are replayed in send order, which rebuilds the client's
        // view from the wire alone.
        var ingest = new F2FlightScheduleIngest(); foreach (var message in raw) { if (message.WorldSnapshot is { } snapshot) ingest.OnSnapshot(snapshot); if (!message.F2OwnerCompanion.IsEmpty) ingest.OnCompanion(message.F2OwnerCompanion); }
        var raw2 = ingest.Readout; Assert.That(raw2, Is.Not.Null);
        var model = new F2ShipReadoutModel(); model.Update(true, descriptor, ingest, new F2HudDisplayConfig());
        Assert.That(model.FuelLow); Assert.That(raw2!.FuelKg.Single(), Is.Zero); Assert.That(model.Readout.LimitReasons, Does.Contain("resource-empty"));
        // With no fuel, the brake text reports that braking is unavailable.
        Assert.That(F2BrakeAvailability.Text(ingest.Schedule, ingest.LastSnapshotTick, "resource-empty"), Is.EqualTo("BRAKE UNAVAILABLE"));
    }
}
