/*
 * Builds an in-process server stack over a loopback UDP server whose outbound tap records every
 * sent frame. Tests drive it with protobuf client messages to check ship services, fleet insurance
 * and hull integrity readouts. CreateStack must run before the other helpers, because they read
 * the manager, store and personal services it creates. SaveFleet then seeds the personal fleet,
 * Connect logs a client in, and Dock, SetFuel and Tick advance simulated time. Each Tick runs one
 * simulation step plus the processor's timed passes at a single timestamp.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging.Abstractions;
using NUnit.Framework;
using Google.Protobuf;
using ALRALOR.Server;
using ALRALOR.Server.Network;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.ECS.Serialization;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.Math;
using ALRALOR.Shared.Network;
using ALRALOR.Shared.Personal;
using ALRALOR.Shared.PowerThermal.Flight;
using ALRALOR.Shared.Proto;
using ALRALOR.Shared.Tests.Helpers;
using ALRALOR.Network.F2;
using ALRALOR.Shared.Tests.PowerThermal.F2Fixture;
using ALRALOR.Shared.Tests.Services;
namespace ALRALOR.Shared.Tests.Server
{
    public sealed partial class F2ShipServiceHandlerTests
    {
        /// <summary>
        /// When this variable is exactly "1", the integrity test also writes each case's captured
        /// frames as a JSON trace file; any other value, or no variable, skips the write.
        /// </summary>
        private const string WriteTracesEnvironmentName = "U2_WRITE_F2_INTEGRITY_TRACES";
        // Every server frame the UDP tap sees, in order, with its destination; Connect gives each
        // client its own port, so frames can be told apart by endpoint.
        private readonly List<(ServerMessageProto Message, IPEndPoint Endpoint)> _sent = new();
        /// <summary>
        /// Next local port handed out by Connect; it only grows, so every connection gets a
        /// distinct loopback endpoint.
        /// </summary>
        private int _port = 55200;
        /// <summary>
        /// Creates a new _f before each test; Source and the integrity test resolve profiles, the
        /// catalog and the pony through it.
        /// </summary>
        [SetUp]
        public void SetUp() => _f = new();

        /// <summary>
        /// The null-conditional calls cover a test that ended before CreateStack ran; the static
        /// F2ServiceFixture is reset so it does not carry into the next test.
        /// </summary>
        [TearDown]
        public void TearDown()
        {
            _udp?.Dispose();
            _manager?.TearDown();
            F2ServiceFixture.Reset();
        }

        /// <summary>
        /// Resolves a ship's preset, revision and hull through the profile set for qualification
        /// use; CreateStack passes this as the adapter's source lookup and SaveFleet uses it to
        /// seed checkpoints.
        /// </summary>
        private F2FleetShipSource Source(OwnedShipData ship) => F2FleetShipSource.From(_f.Profiles.Resolve(
            ship.PresetId, ship.PresetRevision, ship.HullId, F2ProfileUse.Qualification));

        /// <summary>
        /// A supplied runtime replaces the whole adapter configuration and its store; otherwise f2
        /// false leaves the adapter null, and protocol true adds a packager that wraps profiles as
        /// F2 ship descriptors.
        /// </summary>
        private void CreateStack(bool personal = true, bool f2 = true, bool protocol = false,
            F2GameAdapterOptions? runtime = null, ulong initialTick = 0)
        {
            _store = new();
            var adapterOptions = runtime ?? (f2 ? new F2GameAdapterOptions(_store,
                F2SyntheticFlightProfiles.Environment(), "Normal", Source,
                protocol ? profile => F2ShipDescriptorWire.Package(
                    profile, F2ProfileUse.Qualification) : null, _f.Catalog) : null);
            // The helpers read _store, so it must be the same store the supplied adapter uses.
            if (runtime != null) _store = runtime.Store;
            // Port 0 lets the system pick a free port; the tap parses every outgoing datagram back
            // into a server message so tests can assert on the wire form.
            _udp = new(0, NullLogger<UdpServer>.Instance, System.Net.IPAddress.Loopback);
            _udp.OutboundTap = (bytes, endpoint) => _sent.Add((
                ServerMessageProto.Parser.ParseFrom(bytes), endpoint));
            _cm = new(NullLogger<ConnectionManager>.Instance);
            // Fixed 1/30 s step with collisions off, and a clock that starts at initialTick.
            _manager = new(GalaxyTestFixtures.TwinManifest(),
                GalaxyTestFixtures.TwinSectorConfigs(), 1f / 30f, enableCollisions: false,
                clock: new SimulationClock(initialTick), f2Adapter: adapterOptions);
            // Personal services exist only when personal is true; SaveFleet and the personal-fleet
            // assertions need them.
            _personal = personal ? new() : null;
            // The seed callback is wired only when personal services exist, and the same _personal
            // instance is passed in several positions.
            _processor = new(NullLogger<MessageProcessor>.Instance, _cm, _manager.StartWorld, _udp, false, 4096,
                _manager, false, personal, null, null, personal ? () =>
                    _personal!.Seed() : null, null, null,
                _personal, false, null, null, null, _personal, true, null, null);
            _loop = new(NullLogger<NetworkGameLoop>.Instance, _manager.StartWorld, _udp, _cm,
                _processor, 30f, 30f, _manager);
        }

        /// <summary>
        /// Shared check driven by caller-supplied adapter options. It docks the pony at Aurora with
        /// 94% fuel and half hull, then runs quote and confirm for Fuel and then Repair, expecting
        /// both to be applied.
        /// </summary>
        public async Task VerifyEnabledPersonalPonyServices(F2GameAdapterOptions options)
        {
            CreateStack(true, runtime: options);
            SaveFleet();
            var pony = _personal.Fleet.Ship(FlyingPony);
            _personal.Fleet.ActiveShipInstanceId = FlyingPony; pony.Pose = new(1,
                Aurora.Position.X, Aurora.Position.Y, 0, 0, 0, 0, true, Aurora.Id);
            // Dock returns the time docking finished (the requested time plus 3000 ms), and later
            // steps continue from it.
            var (c, ship) = await Connect(); long now = Dock(c, ship, Now() + 1000, Aurora.Id);
            // Capacity of governor resource 0, the same slot SetFuel writes and the final
            // assertion checks.
            double capacity = _store.Profile(Key(c)).Governor.resources[0].capacityKg.value;
            // 0.94 leaves room for a fuel service; for example, 1000 kg capacity gives 940 kg.
            SetFuel(c, capacity * .94, now + 33);
            ship.ReplaceHealth(ship.health.Max_HP / 2, ship.health.Max_HP);
            foreach (var kind in new[] { F2ServiceKind.Fuel, F2ServiceKind.Repair })
            {
                var request = new ClientMessageProto { ControlContext = c.ControlContext.Clone(),
                    ShipServiceQuoteRequest = new() { RequestId = (ulong)kind, Kind = (ShipServiceKindProto)kind } };
                await _processor.ProcessMessage(request.ToByteArray(), c.Endpoint);
                await _processor.UpdateAsync();
                // _sent holds every frame sent so far, so the newest quote is the reply to this
                // request.
                var quote = _sent.Last(x => x.Message.ShipServiceQuote != null).Message.ShipServiceQuote;
                Assert.That(quote.Ok, Is.True, quote.Reason);
                // The confirm echoes the quote's request id, operation number, digest and kind
                // back to the server.
                var confirm = new ClientMessageProto { ControlContext = c.ControlContext.Clone(), ShipServiceConfirm =
                    new() { RequestId = quote.RequestId, OperationNumber = quote.OperationNumber,
                        QuoteDigest = quote.Digest, Kind = quote.Kind } };
                await _processor.ProcessMessage(confirm.ToByteArray(), c.Endpoint);
                await _processor.UpdateAsync();
                // The result is read only after this 100 ms tick, which includes the ship-service
                // pass.
                Tick(now += 100);
                var result = _sent.Last(x => x.Message.ShipServiceResult != null).Message.ShipServiceResult;
                Assert.That((int)result.Status, Is.EqualTo((int)ShipServiceStatus.Applied), result.Reason);
                TestContext.WriteLine(
                    $"enabled:true Personal Diesel Pony Aurora {kind}: APPLIED, credits={result.CreditsAfter}");
            }
            // The tank is back at capacity, the hull is full, and the ledger's high water reached
            // 2, one per applied service.
            Assert.That(_store.Checkpoint(Key(c)).Governor.resourceMassKg[0].massKg, Is.EqualTo(capacity));
            Assert.That(ship.health.Current_HP, Is.EqualTo(ship.health.Max_HP));
            Assert.That(_personal.Fleet!.ServiceLedger!.HighWater, Is.EqualTo(2));
            Assert.That(_personal.Fleet.Ship(FlyingPony).Health,
                Is.EqualTo(ship.health.Max_HP));
            // A session snapshot built from the ship entity must carry MaxHealth, which the UI
            // uses as the hull percentage denominator.
            var sessionSnapshot = PlayerSessionSerializer.CreatePlayerSessionSnapshot(
                ship, availableContracts: options);
            var fleetShip = sessionSnapshot.Fleet.Single(x => x.ShipInstanceId == FlyingPony);
            Assert.That(fleetShip.MaxHealth, Is.EqualTo(ship.health.Max_HP),
                "UI получает знаменатель процента корпуса");
        }

        private StationConfigData Station(int id) => _manager.GetWorld(1).LocationConfig.Sector.Stations.Single(s => s.Id == id);
        /// <summary>
        /// Aurora is the first world-1 station flagged to suppress the welcome during the FTUE;
        /// SaveFleet and pose setup place ships there.
        /// </summary>
        private StationConfigData Aurora => _manager.GetWorld(1).LocationConfig.Sector.Stations.First(s => s.SuppressWelcomeDuringFtue);
        /// <summary>
        /// Wall-clock milliseconds, used as the base for docking, tick and checkpoint timestamps.
        /// </summary>
        private static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        private void SaveFleet()
        {
            var f = OwnedFleetData.Starter(Primary); var aurora = Aurora;
            foreach (var ship in f.Ships)
            {
                // Every ship except FlyingPony starts docked at Aurora; the pony sits 3000 along X
                // and 2000 down Y from it, undocked, with station id 0.
                bool docked = ship.ShipInstanceId != FlyingPony;
                ship.Pose = docked ? new(1, aurora.Position.X, aurora.Position.Y, 0,0,0,0, true, aurora.Id)
                    : new PersonalShipPose(1, aurora.Position.X + 3000, aurora.Position.Y - 2000, 0,0,0,0, false, 0);
                // Each ship gets an F2 checkpoint built from its own resolved profile, dated one
                // second in the past.
                var s = Source(ship); ship.F2 = F2ShipCheckpointData.From(
                    F2ShipCheckpointInitializer.Create(s.Flight, s.InitialState, ship.ShipInstanceId, docked, Now()-1000));
            }
            // An empty retired list and a new ledger, so ledger assertions count only this test's
            // operations.
            f.RetiredShips = []; f.ServiceLedger = new(); _personal.Fleet = f;
        }
        private async Task<(ClientConnection, GameEntity)> Connect()
        {
            // Post-increment gives each call its own port, and with it its own endpoint in _sent.
            IPEndPoint endpoint = new(IPAddress.Loopback, _port++);
            await _processor.ProcessMessage(new ClientMessageProto { ConnectionRequest = new()
                { PlayerName = "Pilot", Version = "0.29.0", ProtocolVersion = 31,
                  TransportType = "websocket" } }.ToByteArray(), endpoint);
            // UpdateAsync drains the queued request; only then is the client registered with the
            // connection manager.
            await _processor.UpdateAsync(); var c = _cm.GetClient(endpoint);
            Assert.That(c, Is.Not.Null, "вход принят"); return (c, Entity(c));
        }
        /// <summary>
        /// The connection's EntityId is one above the id used for the world lookup, hence the minus
        /// one; EntityId must be set, or .Value throws.
        /// </summary>
        private GameEntity Entity(ClientConnection c) => _manager.GetWorld(c.SectorId).GetEntityById((int)c.EntityId!.Value - 1);
        /// <summary>
        /// Runtime store key made of the session generation plus the controlled ship instance.
        /// </summary>
        private static F2RuntimeKey Key(ClientConnection c) => new(c.SessionGeneration, c.ControlContext.ShipInstanceId);
        private void Tick(long now)
        {
            // Contract lifecycle runs before the simulation step, and the remaining processor
            // passes run after it, all at the same now.
            _processor.TickContractLifecycle(now); _manager.Execute(); _processor.TickGateReadiness(now);
            _processor.TickSectorMigration(now); _processor.TickDocking(now); _processor.TickFleetSwitches(now);
            _processor.TickF2Lifecycle(now); _processor.TickShipServices(now);
        }
        private long Dock(ClientConnection c, GameEntity ship, long now, int stationId)
        {
            StationConfigData station = Station(stationId);
            // The ship is placed on the station, and both velocity and momentum are zeroed before
            // the dock request is queued.
            ship.ReplaceTransform2D(station.Position, ship.transform2D.Rotation);
            ship.ReplaceVelocity(Vector2.Zero, 0f); ship.ReplaceMomentum(Vector2.Zero, 0f);
            _processor.SystemsForSector(c.SectorId).Docking.EnqueueDockRequest(c.ClientId, ship, stationId);
            // Two ticks 3000 ms apart; the ship must be Docked after the second, or the
            // precondition assertion fails.
            Tick(now); Tick(now + 3000); Assert.That(ship.locationContext.State, Is.EqualTo(LocationState.Docked), "предусловие: в доке"); return now + 3000;
        }
        private void SetFuel(ClientConnection c, double fuelKg, long now)
        {
            // Reads the checkpoint, changes the mass of resource 0 and writes it back under the
            // current state version, then ticks once.
            var key = Key(c); var p = _store.Checkpoint(key); p.Governor.resourceMassKg[0].massKg = fuelKg;
            _store.ReplaceCheckpoint(key, _store.StateVersion(key), p); Tick(now);
        }
        private void SetCharge(ClientConnection c, double chargeJ, long now)
        {
            // Same pattern as SetFuel, for the stored electrical charge in joules.
            var key = Key(c); var p = _store.Checkpoint(key); p.Governor.electricalChargeJ = chargeJ;
            _store.ReplaceCheckpoint(key, _store.StateVersion(key), p); Tick(now);
        }
        /// <summary>
        /// requestId defaults to 1 and context to a clone of the client's control context; passing
        /// a context lets a test send a different one.
        /// </summary>
        private static ShipServiceConfirm Confirm(ClientConnection c, F2ServiceQuote quote,
            ulong requestId = 1, ControlContextProto? context = null) => new()
        { RequestId = requestId, OperationNumber = quote.OperationNumber,
            QuoteDigest = quote.Digest, Kind = quote.Kind, Context = context ?? c.ControlContext.Clone() };
        private string Node(ClientConnection c) => F2ShipCheckpointV1.CanonicalJson(_store.Checkpoint(Key(c)).ToTree());
        /// <summary>
        /// Joins five views into one newline-separated string: wallet credits, the store
        /// checkpoint, the entity fleet's active ship checkpoint, the personal copy plus its ledger
        /// (or "public" without personal services), and the entity fleet's ledger. Equal strings
        /// mean none of them changed.
        /// </summary>
        private string FivePlaces(ClientConnection c, GameEntity ship)
        {
            var fleet = ship.ownedFleet.State; return string.Join("\n", ship.wallet.CreditsBalance, Node(c),
                fleet.Ship(fleet.ActiveShipInstanceId).F2.CanonicalJson(),
                _personal == null ? "public" : _personal.Fleet.Ship(fleet.ActiveShipInstanceId).F2.CanonicalJson()
                  + "|" + System.Text.Json.JsonSerializer.Serialize(_personal.Fleet.ServiceLedger),
                System.Text.Json.JsonSerializer.Serialize(fleet.ServiceLedger));
        }

        [Test]
        public async Task InsuranceSaveFailureKeepsSourceAndStore()
        {
            CreateStack(true, protocol: true); SaveFleet(); _personal.Fleet.ActiveShipInstanceId=FlyingPony;
            var (c, source) = await Connect(); string before = FivePlaces(c, source);
            var context = c.ControlContext.Clone(); var keys = _store.Keys(c.SessionGeneration);
            // Makes the next personal commit fail, so retiring the pony must fail when it saves.
            _personal.FailCommits = 1;
            await _processor.ProcessMessage((new ClientMessageProto {
                ControlContext = context, FleetInsuranceRequest = new() { OperationId = new('b',32), RetireShipInstanceId = FlyingPony }
            }).ToByteArray(), c.Endpoint);
            // The insurance pass runs 10 ms after the current time, once the request has been
            // queued.
            await _processor.UpdateAsync(); _processor.TickFleetInsurance(Now()+10);
            Assert.That(_sent.Last(x=>x.Message.FleetInsuranceResult!=null).Message.FleetInsuranceResult.Reason, Is.EqualTo("save_failed"));
            // After the failed save nothing has moved: the same entity object, the same five
            // views, the same control context and the same store keys.
            Assert.That(Entity(c), Is.SameAs(source)); Assert.That(FivePlaces(c, source), Is.EqualTo(before));
            Assert.That(c.ControlContext, Is.EqualTo(context)); Assert.That(_store.Keys(c.SessionGeneration), Is.EqualTo(keys));
        }

        /// <summary>
        /// Each expected value equals the lower of the hull percentage and moduleR times 100,
        /// rounded to a whole number and not below zero; for example, 100 and .3 give 30, and 99.6
        /// and 1 give 100.
        /// </summary>
        [TestCase(50d,1d,50)]
        [TestCase(100d,.3d,30)]
        [TestCase(100d,.5d,50)]
        [TestCase(100d,.996d,100)]
        [TestCase(100d,0d,0)]
        [TestCase(100d,-.2d,0)]
        [TestCase(99.6d,1d,100)]
        [TestCase(0d,1d,0)]
        public async Task IntegrityFromServerPanelsAndRealWire(double hullPercent,double moduleR,int expected)
        {
            CreateStack(true, protocol: true); SaveFleet(); _personal.Fleet.ActiveShipInstanceId=FlyingPony;
            var pony = _personal.Fleet.Ship(FlyingPony);
            // The hull is set as a percentage of the maximum; for example, 99.6 on a MaxHealth of
            // 200 gives 199.2.
            pony.Health=(float)(pony.MaxHealth*hullPercent/100d);
            // Only the forward module gets the given moduleR.
            pony.F2=F2ShipCheckpointData.From(F2ServiceFixture.Checkpoint(_f.Pony, pony.ShipInstanceId,
                moduleR:new Dictionary<string,double>{{_f.Pony.Flight.Forward.ModuleId,moduleR}}));
            var (c,_)=await Connect();
            // Flushes filtered snapshots and emits session snapshots so their frames are in _sent
            // before inspection.
            await _loop.FlushFilteredSnapshotsForTest(); await _loop.EmitPlayerSessionSnapshotsForTest(Now());
            // Keeps only frames addressed to this client, in send order.
            var grouped=_sent.Where(x=>x.Endpoint.Equals(c.Endpoint)).Select(x=>x.Message).ToArray();
            var descriptor=F2ShipDescriptorProto.Parser.ParseFrom(grouped.First(x=>x.F2ShipDescriptor!=null)
                .F2ShipDescriptor.Descriptor_);
            var ingest=new F2FlightScheduleIngest();
            // Replays world snapshots and non-empty owner companions in the order they were sent.
            foreach(var m in grouped)
            {
                if(m.WorldSnapshot!=null)ingest.OnSnapshot(m.WorldSnapshot);
                if(!m.F2OwnerCompanion.IsEmpty)ingest.OnCompanion(m.F2OwnerCompanion);
            }
            var model=new F2ShipReadoutModel(); model.Update(true,descriptor,ingest,new());
            // The readout must be Ready before its modules are used.
            Assert.That(model.State,Is.EqualTo(F2ReadoutState.Ready));
            var session=grouped.Last(x=>x.PlayerSessionSnapshot!=null).PlayerSessionSnapshot;
            var active=session.Fleet.Single(x=>x.ShipInstanceId==session.ActiveShipInstanceId);
            // Health comes from the wire session snapshot, not from the local fleet record.
            Assert.That(StationIntegrityAggregate.Compute(active.Health,
                pony.MaxHealth,model.Readout.Modules),Is.EqualTo(expected));
            if(Environment.GetEnvironmentVariable(WriteTracesEnvironmentName)=="1")
            {
                // Invariant culture keeps the decimal point as ".", giving names such as
                // integrity-99.6-1.
                var name="integrity-"+hullPercent.ToString(System.Globalization.CultureInfo.InvariantCulture)+
                    "-"+moduleR.ToString(System.Globalization.CultureInfo.InvariantCulture);
                // Each frame is stored as base64, with a synthetic tick of ten times its index.
                var trace=new { seed=name,shipKey="diesel_pony",tick=0,messages=grouped
                    .Select((m,i)=>new{kind="server",tick=i*10,payloadBase64=Convert.ToBase64String(m.ToByteArray())}) };
                System.IO.File.WriteAllText(System.IO.Path.Combine(SectorTestPaths.RepoRoot(),
                    "src/clients/unity/Assets/_Project/Tests/EditMode/F2Traces/"+name+".json"),
                    System.Text.Json.JsonSerializer.Serialize(trace));
            }
        }
    }
}
