/*
 * Tests how the server's MessageProcessor delivers sky data to clients: per-sector sky_inputs, the
 * sky binding and c′ inside sector descriptions and gate previews, demo sky grants, and replies to
 * Fleet sky preparation requests. SetUp loads static ship catalogs and presets, the nachalo galaxy
 * and its sky catalog, then CreateProcessor wires a loopback UdpServer, a ConnectionManager and
 * the processor. CreateProcessor also installs a hook that records every sky_inputs message
 * together with the client's control context at send time. Tests handshake through AcceptAsync or
 * ProcessAsync, each pairing ProcessMessage with UpdateAsync, and observe output through that
 * hook, UdpServer.OutboundTap or a fake WebSocket. TearDown disposes the server, tears down the
 * worlds and resets the static ship registries so the next SetUp reloads them.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using Google.Protobuf;
using Microsoft.Extensions.Logging.Abstractions;
using NUnit.Framework;
using Entitas;
using ALRALOR.Server;
using ALRALOR.Server.Config;
using ALRALOR.Server.Network;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.ECS.Serialization;
using ALRALOR.Shared.Network;
using ALRALOR.Shared.Personal;
using ALRALOR.Server.Sky;
using ALRALOR.Shared.Proto;
using ALRALOR.Shared.Tests.Helpers;
using ALRALOR.Shared.Physics;
using ALRALOR.Shared.Sky.V7;
using ALRALOR.Shared.Sky.V7.Contracts;
using ALRALOR.Shared.Sky.V7.Identity;
using ALRALOR.Shared.Sky.V7.Serialization;
using V = ALRALOR.Shared.Sky.V7.Contracts.SkyV7Versions;
using ALRALOR.Shared.PowerThermal.Flight;

namespace ALRALOR.Shared.Tests.Server
{
    [TestFixture]
    public sealed class SkyDeliveryWiringTests
    {
        /// <summary>
        /// Fixed clock value passed as the tick time. Tests add offsets to it: +1000 lets a pending
        /// fleet switch complete, and +JumpPointId gives each gate tick its own timestamp.
        /// </summary>
        private const double NowMs = 1000.0;
        /// <summary>
        /// Each entry is a clone of a sent sky_inputs message and a clone of the sending client's
        /// ControlContext, taken when the hook fires. Context is null if the connection manager no
        /// longer knows the client. CreateProcessor clears the list, so counts restart whenever the
        /// processor is rebuilt.
        /// </summary>
        private readonly List<(ServerMessageProto Message, ControlContextProto? Context)> _skySent = new();
        /// <summary>
        /// Galaxy manifest resolved under the test output directory. Both SetUp and the Tianya test
        /// load it.
        /// </summary>
        private static readonly string GalaxyPath = Path.Combine(
            AppContext.BaseDirectory, "configs", "galaxy", "nachalo.json");
        /// <summary>
        /// Assigned in SetUp through CreateProcessor; the null! initialisers only silence
        /// nullability checks.
        /// </summary>
        private UdpServer _udp = null!;
        private ConnectionManager _cm = null!;
        private GameWorldManager _manager = null!;
        private SkyCatalog _catalog = null!;
        private MessageProcessor _processor = null!;

        [SetUp]
        public void SetUp()
        {
            // Fills static ship registries that TearDown resets with ShipCatalog.Reset and
            // FixedShipPresets.Reset.
            ShipCatalogLoader.LoadDirectory(WorldContentTestSetup.DiscoveryRoot);
            FixedShipPresetLoader.LoadFromFile(
                Path.Combine(AppContext.BaseDirectory, "configs", "ship-presets", "f1.json"));
            // The manager's Manifest and Router are handed to the sky catalog below, so the galaxy
            // must be loaded first.
            _manager = GameWorldManager.LoadFromFile(GalaxyPath);
            // Sky catalog for this galaxy. The trailing lambda discards whatever the loader passes
            // to it.
            _catalog = SkyCatalog.LoadForGalaxy(
                WorldContentRoot.FromEnvironment(),
                _manager.Manifest,
                _manager.Router,
                _ => { });
            // Builds the processor against the loaded catalog. Tests that need no catalog, or a
            // rebuilt manager, call CreateProcessor again.
            CreateProcessor(_catalog);
        }

        [TearDown]
        public void TearDown()
        {
            // Releases the loopback socket before the worlds are torn down. The static registry
            // resets keep later fixtures from seeing this test's ships.
            _udp.Dispose();
            _manager.TearDown();
            ALRALOR.Shared.Ships.ShipCatalog.Reset();
            ALRALOR.Shared.Ships.FixedShipPresets.Reset();
        }

        /// <summary>
        /// Can run more than once per test, for example after the manager is replaced or to drop
        /// the catalog. The previous UdpServer is disposed first; on the first call _udp is still
        /// null, hence the null-conditional.
        /// </summary>
        private void CreateProcessor(SkyCatalog? catalog, bool gatesAllOpen = true)
        {
            _udp?.Dispose();
            // Port 0 lets the OS pick a free loopback port, so fixtures never collide on a fixed
            // port.
            _udp = new UdpServer(0, NullLogger<UdpServer>.Instance, IPAddress.Loopback);
            _cm = new ConnectionManager(NullLogger<ConnectionManager>.Instance);
            // The processor shares _cm and _udp with the tests, which read connections and
            // outbound traffic from them directly.
            _processor = new MessageProcessor(
                NullLogger<MessageProcessor>.Instance,
                _cm,
                _manager.StartWorld,
                _udp,
                gatesAllOpen: gatesAllOpen,
                worldManager: _manager,
                skyCatalog: catalog);
            _skySent.Clear();
            // Clones are stored because the processor may reuse or mutate the message and the
            // connection's context after the hook returns. The context is read from the connection
            // at that moment, which lets tests check that inputs were sent under the accepted or
            // migrated context.
            _processor.SkyInputsHookForTest = (clientId, message) =>
                _skySent.Add((message.Clone(),
                              _cm.GetClient(clientId)?.ControlContext?.Clone()));
        }

        /// <summary>
        /// Endpoints in the 50000+n range carry sky inputs; the ones from Udp do not, although
        /// AcceptAsync sends the same websocket hello to both. Each test uses its own n so
        /// connections never collide.
        /// </summary>
        private static IPEndPoint Ws(int n) => new(IPAddress.Loopback, 50000 + n);
        /// <summary>
        /// UDP-range endpoint. UdpClient_GetsNoSkyInputs and the unreliable demo case rely on it
        /// receiving no sky data.
        /// </summary>
        private static IPEndPoint Udp(int n) => new(IPAddress.Loopback, 23000 + n);

        [Test]
        public async Task SkyInputs_ThroughWebSocketRelay_CarriesTheActualControlEnvelope()
        {
            // Relay attached to the UDP server so that outbound messages for a registered endpoint
            // go through the capture socket.
            using var relay = new WebSocketRelay(
                NullLogger<WebSocketRelay>.Instance, _udp);
            _udp.AttachWebSocketRelay(relay);
            var socket = new SkyCaptureSocket();
            var endpoint = Ws(9);
            // Registers the fake socket under Ws(9) so the relay treats that endpoint as a
            // WebSocket peer.
            relay.RegisterEndpointForTest(endpoint, socket, true);

            var connection = await AcceptAsync(endpoint);
            // The five-second WaitAsync turns a missing sky_inputs send into a TimeoutException
            // instead of a hung test.
            var sent = await socket.Sky.Task.WaitAsync(TimeSpan.FromSeconds(5));
            var parsed = ServerMessageProto.Parser.ParseFrom(sent.Bytes);
            Assert.Multiple(() =>
            {
                // The frame must be sent as one complete binary message, not fragmented or sent as
                // text.
                Assert.That((sent.Complete, sent.Type), Is.EqualTo((true, WebSocketMessageType.Binary)));
                // The envelope must carry the connection's context in its ordinary wire form, the
                // same form PrepareRequest builds.
                Assert.That(parsed.ControlContext, Is.EqualTo(
                    ControlContextWire.Ordinary(connection.ControlContext)));
                Assert.That(parsed.SkyInputs.Inputs.Select(i => i.Binding.SectorId),
                    Is.EqualTo(new[] { 1, 2, 3, 4 }));
                // The size limit applies to the real serialized frame, not to an estimate.
                Assert.That(sent.Bytes.Length, Is.LessThanOrEqualTo(SkyCatalog.MaxInputsMessageBytes));
            });
            // The processor hook fired exactly once, so the relay delivered the same single
            // message the processor produced.
            Assert.That(_skySent, Has.Count.EqualTo(1));
        }

        /// <summary>
        /// Cases: demo requested on the normal manifest; demo not requested; demo requested with an
        /// extra disabled sector 99 in the manifest.
        /// </summary>
        [TestCase(true, false)]
        [TestCase(false, false)]
        [TestCase(true, true)]
        public async Task ColdTianyaLoopback_SeparatesDemoMapFromGateNeighbours(
            bool requestsDemo, bool largerManifest)
        {
            // The manifest is loaded separately so it can be edited, making Tianya the start
            // sector, before a new manager is built from it.
            var loaded = GalaxyConfigLoader.LoadFromFile(GalaxyPath);
            var sector = loaded.Manifest.Sectors.Single(
                entry => Path.GetFileName(entry.File) == "tianya.json").SectorId;
            loaded.Manifest.StartSectorId = sector;
            if (largerManifest)
            {
                // Sector 99 is disabled, so it drops out of map below. The larger manifest alone
                // is what makes the server refuse the demo grant.
                loaded.Manifest.Sectors = loaded.Manifest.Sectors.Append(
                    new GalaxySectorEntry
                    {
                        SectorId = 99,
                        Enabled = false,
                        File = "sectors/future.json",
                        NativeLocale = "en",
                        NameByLocale = new Dictionary<string, string>
                        {
                            ["en"] = "Future sector",
                        },
                    }).ToArray();
            }
            // Tears down the SetUp manager before replacing it. The processor is rebuilt because
            // it holds the old manager and StartWorld.
            _manager.TearDown();
            _manager = new GameWorldManager(
                loaded.Manifest,
                loaded.Sectors.ToDictionary(location => location.Sector.SectorId));
            CreateProcessor(_catalog);

            // Reserves a free TCP port by binding to port 0, reading the assigned port and
            // releasing it, so the relay can listen there.
            using var reserve = new TcpListener(IPAddress.Loopback, 0);
            reserve.Start();
            var loopbackPort = ((IPEndPoint)reserve.LocalEndpoint).Port;
            reserve.Stop();
            // Relay with a real loopback listener, unlike the registered fake socket in the first
            // test.
            using var relay = new WebSocketRelay(
                NullLogger<WebSocketRelay>.Instance, _udp, loopbackPort,
                null, 3, 65536, 512, null, 32, null, null, null, 4);
            _udp.AttachWebSocketRelay(relay);
            // Incoming relay traffic now reaches the processor exactly as it would in production,
            // without ProcessAsync.
            _udp.MessageReceived += _processor.ProcessMessage;
            var emitted = new List<ServerMessageProto>();
            // Taps every server message before it reaches the relay, so the server's intent can be
            // checked apart from what the client receives.
            _udp.OutboundTap = (bytes, _) => emitted.Add(ServerMessageProto.Parser.ParseFrom(bytes));

            // Must succeed before the client connects; ActivePort is then the port the client
            // dials.
            Assert.That(relay.StartLoopbackForTest(loopbackPort), Is.True);
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            using var socket = new ClientWebSocket();
            await socket.ConnectAsync(
                new Uri($"ws://127.0.0.1:{relay.ActivePort}/"), timeout.Token);
            // Hello from a real client socket. Only RequestDemoSkyInputs varies between cases.
            var request = new ConnectionRequestProto
            {
                PlayerName = "DemoWirePilot", Version = "0.31.5", ProtocolVersion = 31,
                TransportType = "websocket", RequestDemoSkyInputs = requestsDemo,
            };
            var bytes = new ClientMessageProto { ConnectionRequest = request }.ToByteArray();
            await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Binary, true, timeout.Token);
            // Pumps the processor until ordinary sky_inputs are emitted. The 8-second token
            // cancels Task.Delay, so a stall ends in a cancellation exception rather than a hang.
            while (!emitted.Any(message => message.SkyInputs != null))
            {
                await _processor.UpdateAsync();
                await Task.Delay(10, timeout.Token);
            }
            // Once the ordinary inputs are out, a demo grant must already have been emitted when
            // requested, and never otherwise.
            Assert.That(emitted.Where(message => message.DemoSkyInputs != null).ToArray(),
                Has.Length.EqualTo(requestsDemo ? 1 : 0),
                "demo map grant is independent of ordinary neighbours");

            // Gate neighbours: distinct destinations of router edges leaving Tianya, in ascending
            // order.
            var topology = _manager.Router.Edges
                .Where(edge => edge.FromSectorId == sector)
                .Select(edge => edge.ToSectorId).Distinct().OrderBy(id => id).ToArray();
            // Demo map: every enabled manifest sector in ascending order, whatever the topology.
            var map = loaded.Manifest.Sectors.Where(entry => entry.Enabled)
                .Select(entry => entry.SectorId).OrderBy(id => id).ToArray();
            // Ordinary inputs list the own sector first, then the neighbours in ascending order.
            var requestedSectors = new[] { sector }.Concat(topology).ToArray();
            // Guards the fixture itself: exactly two enabled sectors lie beyond Tianya and its
            // gates, so the demo map is strictly larger than the ordinary set.
            Assert.That(
                map.Except(requestedSectors),
                Has.Exactly(2).Items);
            var ordinary = emitted.Single(message => message.SkyInputs != null).SkyInputs;
            Assert.That(ordinary!.Inputs.Select(input => input.Binding.SectorId),
                Is.EqualTo(requestedSectors));

            // Reads the client side of the socket. The buffer is the size of the largest allowed
            // message, and the frame is rebuilt from fragments until EndOfMessage.
            var received = new List<ServerMessageProto>();
            var buffer = new byte[SkyCatalog.MaxInputsMessageBytes];
            // With a demo request the loop waits for the grant; the later Single on SkyInputs then
            // expects the ordinary inputs to have arrived before it.
            while (!received.Any(message => requestsDemo
                ? message.DemoSkyInputs != null : message.SkyInputs != null))
            {
                using var frame = new MemoryStream();
                WebSocketReceiveResult part;
                do
                {
                    part = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), timeout.Token);
                    Assert.That(part.MessageType, Is.EqualTo(WebSocketMessageType.Binary));
                    frame.Write(buffer, 0, part.Count);
                    // Checked after every fragment, so an oversized message fails as soon as it
                    // crosses the limit.
                    Assert.That(frame.Length, Is.LessThanOrEqualTo(SkyCatalog.MaxInputsMessageBytes));
                } while (!part.EndOfMessage);
                received.Add(ServerMessageProto.Parser.ParseFrom(frame.ToArray()));
            }
            var accepted = received.Single(message => message.ConnectionAccepted != null);
            // The accepted context is bound to Tianya because the start sector was replaced.
            Assert.That(accepted.ControlContext.SectorId, Is.EqualTo(sector));
            Assert.That(accepted.ConnectionAccepted.DemoSkyInputs, Is.EqualTo(requestsDemo));
            // The hello never asked for Fleet sky preparation, so the accepted message must not
            // advertise it.
            Assert.That(accepted.ConnectionAccepted.FleetSkyPrepare, Is.False);
            var initial = received.Single(message => message.ContextConfig != null)
                .ContextConfig.SectorConfig;
            // Only destinations above zero count as gates, and they must match the router's
            // neighbours exactly.
            Assert.That(initial.JumpPoints.Select(point => point.DestinationSectorId)
                .Where(id => id > 0).Distinct(), Is.EquivalentTo(topology),
                "demo grant cannot turn distant recipes into gates");
            Assert.That(received.Where(message => message.SectorPreview != null)
                .Select(message => message.SectorPreview.SectorId), Is.SubsetOf(topology));
            var regular = received.Single(message => message.SkyInputs != null);
            // Without a demo request nothing more is checked; the earlier count already proved no
            // grant was sent.
            if (!requestsDemo) return;
            var grant = received.Single(message => message.DemoSkyInputs != null);
            Assert.Multiple(() =>
            {
                // The demo grant travels under the same envelope context as the ordinary inputs.
                Assert.That(grant.ControlContext, Is.EqualTo(regular.ControlContext));
                Assert.That(grant.CalculateSize(), Is.LessThanOrEqualTo(SkyCatalog.MaxInputsMessageBytes));
                var demo = grant.DemoSkyInputs;
                Assert.That(demo.SectorId, Is.EqualTo(sector));
                // With the larger manifest the grant keeps the sector id but carries no inputs at
                // all.
                if (largerManifest)
                {
                    Assert.That(demo.Inputs, Is.Empty,
                        "a larger map gets explicit unavailability, never a partial grant");
                    return;
                }
                // Full map in manifest order. Tianya's own binding must equal the one in its
                // initial sector description.
                Assert.That(demo.Inputs.Select(input => input.Binding.SectorId), Is.EqualTo(map));
                Assert.That(demo.Inputs.Single(input => input.Binding.SectorId == sector).Binding,
                    Is.EqualTo(initial.Sky));
                // Each demo input is checked three ways: its binding hash matches the catalog,
                // hashing its raw bytes reproduces that binding hash, and its decoded schema
                // version matches the binding's.
                foreach (var input in demo.Inputs)
                {
                    Assert.That(input.Binding.InputHash.ToByteArray(),
                        Is.EqualTo(CatalogHash(input.Binding.SectorId)));
                    var rawInput = input.Input.ToByteArray();
                    Assert.That(SkyV7InputHash.FromCanonicalBytes(rawInput).ToBytes(),
                        Is.EqualTo(input.Binding.InputHash.ToByteArray()));
                    Assert.That(SkyV7InputCodec.Deserialize(rawInput).SchemaVersion,
                        Is.EqualTo(input.Binding.SchemaVersion));
                }
            });
            TestContext.WriteLine(
                $"Tianya context={sector}, map={string.Join(",", map)}, " +
                $"gates={string.Join(",", topology)}, bytes={grant.CalculateSize()}");
        }

        /// <summary>
        /// Reads the accepted hello as raw protobuf, because a bool set to false is not written on
        /// the wire; finding the field set to true proves the server echoed the opt-in.
        /// </summary>
        [Test]
        public async Task FleetSkyOptIn_IsConfirmedInProtocol31()
        {
            ConnectionAcceptedProto? accepted = null;
            // Keeps the last ConnectionAccepted seen on any endpoint.
            _udp.OutboundTap = (bytes, _) =>
            {
                var message = ServerMessageProto.Parser.ParseFrom(bytes);
                if (message.ConnectionAccepted != null) accepted = message.ConnectionAccepted;
            };

            await AcceptAsync(Ws(19), fleetSkyOptIn: true);

            Assert.That(accepted, Is.Not.Null);
            Assert.That(accepted!.ProtocolVersion, Is.EqualTo(31));
            using var input = new CodedInputStream(accepted.ToByteArray());
            bool advertised = false;
            // ReadTag returns 0 at end of input, which ends the loop.
            for (uint tag = input.ReadTag(); tag != 0; tag = input.ReadTag())
            {
                // Tag 64 is field 8 with wire type 0 (varint). Every other field is skipped
                // unread.
                if (tag == (8U << 3 | 0)) advertised = input.ReadBool();
                else input.SkipLastField();
            }
            Assert.That(advertised, Is.True, "accepted hello must explicitly echo Fleet sky opt-in");
        }

        /// <summary>
        /// Checks Fleet sky preparation for a ship outside the current neighbour set. The reply
        /// must bring that sector's input without switching ships, changing context or changing
        /// location. It then covers a moved target, a corrected request, and a stale context after
        /// a real switch.
        /// </summary>
        [Test]
        public async Task FleetSkyOptIn_NonNeighbourInputsKeepSourceContextAndFleetOperation()
        {
            var endpoint = Ws(20);
            var messages = new List<ServerMessageProto>();
            // Records only traffic addressed to this client's endpoint.
            _udp.OutboundTap = (bytes, to) =>
            {
                if (to.Equals(endpoint)) messages.Add(ServerMessageProto.Parser.ParseFrom(bytes));
            };
            var connection = await AcceptAsync(endpoint, fleetSkyOptIn: true);
            var target = EntityOf(connection).ownedFleet.State.Ships[1];
            // Places the ship in sector 3 (the pose's first value is its sector). The fleet switch
            // below moves the connection there.
            target.Pose = new PersonalShipPose(3, 100, 100, 0, 0, 0, 0, false, 0);
            await ProcessAsync(endpoint, new ClientMessageProto
            {
                ControlContext = connection.ControlContext,
                FleetSwitch = new FleetSwitchRequestProto
                {
                    RequestId = 7,
                    ShipInstanceId = target.ShipInstanceId,
                },
            });
            // One second past the clock lets the pending switch complete.
            _processor.TickFleetSwitches(NowMs + 1000);
            Assert.That(connection.SectorId, Is.EqualTo(3));
            var last = messages.Last(message => message.SkyInputs != null).SkyInputs!;
            // From sector 3 the ordinary inputs cover only 3 and its neighbour 1, so sector 4 is
            // not among them.
            Assert.That(last.Inputs.Select(input => input.Binding.SectorId), Is.EqualTo(new[] { 3, 1 }));

            var entity = EntityOf(connection);
            var location = entity.locationContext.State;
            var target2 = entity.ownedFleet.State.Ships[2];
            // Puts the second target in sector 4, outside the current inputs, which the
            // preparation request must then supply.
            target2.Pose = new PersonalShipPose(4, 15_000, 6_000, 0, 0, 12, 0, false, 0);
            var context = connection.ControlContext.Clone();
            var request = PrepareRequest(context, 14, target2.ShipInstanceId, 4);
            messages.Clear();
            // Request 14 expects sector 4. The only outbound message must be the preparation
            // reply; no fresh sky_inputs are sent.
            await ProcessAsync(endpoint, request);
            var only = messages.Single();
            Assert.Multiple(() =>
            {
                // The reply echoes the request's context, even though the target lives in another
                // sector.
                Assert.That(only.ControlContext, Is.EqualTo(
                    ControlContextWire.Ordinary(context)));
                Assert.That(only.SkyInputs, Is.Null);
                Assert.That(only.FleetSkyPrepare.RequestId, Is.EqualTo(14));
                Assert.That(only.FleetSkyPrepare.ShipInstanceId, Is.EqualTo(target2.ShipInstanceId));
                Assert.That(only.FleetSkyPrepare.Reason, Is.Empty);
                Assert.That(only.FleetSkyPrepare.Input.Binding.SectorId, Is.EqualTo(4));
                Assert.That(only.FleetSkyPrepare.Input.Binding.InputHash.ToByteArray(),
                    Is.EqualTo(CatalogHash(4)));
                Assert.That(only.FleetSkyPrepare.Input.Input.Length, Is.GreaterThan(0));
                // The whole envelope must fit the reliable message limit, not just the input.
                Assert.That(only.CalculateSize(), Is.LessThanOrEqualTo(F2WireLimits.MaxReliableMessageBytes));
                Assert.That(connection.ControlContext, Is.EqualTo(context));
                // Preparation does not record its request id: the last fleet request stays the
                // earlier switch's 7.
                Assert.That(connection.LastFleetRequestId, Is.EqualTo(7));
                // The active ship and the location state stay untouched, so preparation never
                // starts a switch.
                Assert.That(entity.ownedFleet.State.ActiveShipInstanceId, Is.EqualTo(context.ShipInstanceId));
                Assert.That(entity.locationContext.State, Is.EqualTo(location));
            });

            // The target moves to sector 2 while the request still expects 4, so the server
            // reports the mismatch instead of sending input.
            target2.Pose = target2.Pose with { SectorId = 2 };
            await ProcessAsync(endpoint, request);
            Assert.That(messages.Last().FleetSkyPrepare.Reason, Is.EqualTo("target_changed"));
            Assert.That(messages.Last().FleetSkyPrepare.Input, Is.Null);
            // A new request id with the corrected expectation gets sector 2's input.
            await ProcessAsync(endpoint, PrepareRequest(context, 15, target2.ShipInstanceId, 2));
            Assert.That(messages.Last().FleetSkyPrepare.RequestId, Is.EqualTo(15));
            Assert.That(messages.Last().FleetSkyPrepare.Input.Binding.SectorId, Is.EqualTo(2));

            await ProcessAsync(endpoint, new ClientMessageProto
            {
                ControlContext = context,
                FleetSwitch = new FleetSwitchRequestProto
                {
                    RequestId = 8,
                    ShipInstanceId = target2.ShipInstanceId,
                },
            });
            // Real switch to the prepared ship. After it the connection's context differs from the
            // one request 14 carries.
            _processor.TickFleetSwitches(NowMs + 1000);
            Assert.That(connection.SectorId, Is.EqualTo(2));

            // Replaying request 14 under the pre-switch context is refused as stale, and the reply
            // still echoes id 14 so the client can match it.
            await ProcessAsync(endpoint, request);
            Assert.That(messages.Last().FleetSkyPrepare.Reason, Is.EqualTo("stale_context"));
            Assert.That(messages.Last().FleetSkyPrepare.RequestId, Is.EqualTo(14));
            Assert.That(messages.Last().FleetSkyPrepare.Input, Is.Null);
            // Confirms the reply captured earlier as only was tied to a context that is no longer
            // current.
            Assert.That(only.ControlContext, Is.Not.EqualTo(
                ControlContextWire.Ordinary(connection.ControlContext)));
        }

        /// <summary>
        /// Three refusals, each with no input: another client's ship, a context carrying another
        /// session's generation, and a source ship that is docking.
        /// </summary>
        [Test]
        public async Task FleetSkyOptIn_RejectsForeignShipAndSourceInDocking()
        {
            var endpoint = Ws(21);
            var replies = new List<FleetSkyPrepareResponseProto>();
            // Parses every outbound message but keeps only preparation replies for this endpoint.
            _udp.OutboundTap = (bytes, to) =>
            {
                var reply = ServerMessageProto.Parser.ParseFrom(bytes).FleetSkyPrepare;
                if (to.Equals(endpoint) && reply != null) replies.Add(reply);
            };
            var sourceConnection = await AcceptAsync(endpoint, fleetSkyOptIn: true);
            var otherConnection = await AcceptAsync(Ws(22), fleetSkyOptIn: true);
            var source = EntityOf(sourceConnection);
            var other = EntityOf(otherConnection).ownedFleet.State.Ships[1];
            var owned = source.ownedFleet.State.Ships[1];

            await ProcessAsync(endpoint, PrepareRequest(
                sourceConnection.ControlContext, 1, other.ShipInstanceId, 1));
            Assert.That(replies.Last().Reason, Is.EqualTo("target_unavailable"));
            // An unavailable target is not echoed back; the ship id is left empty.
            Assert.That(replies.Last().ShipInstanceId, Is.Empty);
            Assert.That(replies.Last().Input, Is.Null);

            var foreignContext = sourceConnection.ControlContext.Clone();
            // Only the session generation is swapped, so staleness is detected from that field
            // alone.
            foreignContext.SessionGeneration = otherConnection.SessionGeneration;
            await ProcessAsync(endpoint, PrepareRequest(
                foreignContext, 2, owned.ShipInstanceId, 1));
            Assert.That(replies.Last().Reason, Is.EqualTo("stale_context"));
            Assert.That(replies.Last().Input, Is.Null);

            // Putting the source into Docking makes the source unavailable even though the target
            // is its own ship.
            source.ReplaceLocationContext(LocationState.Docking,
                stationId: 1, enteredStateAtMs: NowMs, undockHeading: null);
            await ProcessAsync(endpoint, PrepareRequest(
                sourceConnection.ControlContext, 3, owned.ShipInstanceId, 1));
            Assert.That(replies.Last().Reason, Is.EqualTo("source_unavailable"));
            Assert.That(replies.Last().Input, Is.Null);
            // None of the three refused requests recorded a request id.
            Assert.That(sourceConnection.LastFleetRequestId, Is.Zero);
        }

        /// <summary>
        /// Demo sky capability depends on the transport: only the reliable WebSocket endpoint gets
        /// it. A second hello on the same connection renegotiates it.
        /// </summary>
        [TestCase(true)]
        [TestCase(false)]
        public async Task DemoSkyCapabilityIsRenegotiatedOnTheActualReliableTransport(bool reliable)
        {
            var endpoint = reliable ? Ws(29) : Udp(29);
            var messages = new List<ServerMessageProto>();
            _udp.OutboundTap = (bytes, to) =>
            {
                if (to.Equals(endpoint)) messages.Add(ServerMessageProto.Parser.ParseFrom(bytes));
            };
            // Sent through ProcessAsync rather than AcceptAsync so the demo and Fleet flags can be
            // set through properties.
            var hello = new ConnectionRequestProto
            {
                PlayerName = "DemoCapability", Version = "0.31.5", ProtocolVersion = 31,
                TransportType = "websocket", RequestDemoSkyInputs = true,
                FleetSkyPrepare = true,
            };
            await ProcessAsync(endpoint, new ClientMessageProto { ConnectionRequest = hello });
            var accepted = messages.Single(message => message.ConnectionAccepted != null);
            // The accepted hello grants the demo only on the reliable endpoint, although both
            // requests asked for it.
            Assert.That(accepted.ConnectionAccepted.DemoSkyInputs, Is.EqualTo(reliable));
            Assert.That(messages.Count(message => message.DemoSkyInputs != null),
                Is.EqualTo(reliable ? 1 : 0));
            // The unreliable case ends here; it already proved no grant and no demo message.
            if (!reliable) return;
            messages.Clear();
            hello.RequestDemoSkyInputs = false;
            // Same hello with the demo request turned off, sent again on the same endpoint.
            await ProcessAsync(endpoint, new ClientMessageProto { ConnectionRequest = hello });
            var next = messages.Single(message => message.ConnectionAccepted != null);
            Assert.Multiple(() =>
            {
                // A later hello can withdraw the demo grant, while the Fleet flag keeps its
                // earlier value and ordinary inputs are sent again.
                Assert.That(next.ConnectionAccepted.DemoSkyInputs, Is.False);
                Assert.That(next.ConnectionAccepted.FleetSkyPrepare,
                    Is.EqualTo(accepted.ConnectionAccepted.FleetSkyPrepare));
                Assert.That(messages.Any(message => message.DemoSkyInputs != null), Is.False);
                Assert.That(messages.Any(message => message.SkyInputs != null), Is.True);
            });
        }

        /// <summary>
        /// Without opt-in a client never gets a preparation reply. With rehandshake, the first
        /// hello opts in and the second opts out, so the later hello wins.
        /// </summary>
        [TestCase(false)]
        [TestCase(true)]
        public async Task FleetSkyOptIn_OldAndOffClientsNeverGetExtraExchange(bool rehandshake)
        {
            var endpoint = Ws(23);
            var messages = new List<ServerMessageProto>();
            _udp.OutboundTap = (bytes, to) =>
            {
                if (to.Equals(endpoint)) messages.Add(ServerMessageProto.Parser.ParseFrom(bytes));
            };
            if (rehandshake) await AcceptAsync(endpoint, fleetSkyOptIn: true);
            var connection = await AcceptAsync(endpoint);
            // The most recent accepted hello decides, so after rehandshake the flag is false.
            Assert.That(messages.Last(m => m.ConnectionAccepted != null)
                .ConnectionAccepted.FleetSkyPrepare, Is.False);
            Assert.That(messages.Last(m => m.SkyInputs != null).SkyInputs!
                .Inputs.Select(i => i.Binding.SectorId), Is.EqualTo(new[] { 1, 2, 3, 4 }));
            var target = EntityOf(connection).ownedFleet.State.Ships[1];

            messages.Clear();
            // A preparation request from a client that has not opted in produces no outbound
            // message at all, not even a refusal.
            await ProcessAsync(endpoint, PrepareRequest(
                connection.ControlContext, 1, target.ShipInstanceId, 1));
            Assert.That(messages, Is.Empty);
        }

        /// <summary>
        /// Checks the size guard on a finished envelope: a message exactly at the reliable limit is
        /// left as is, and one byte over is replaced by a small refusal.
        /// </summary>
        [Test]
        public void FleetSkyOptIn_SizeBoundChecksFinalEnvelope()
        {
            var envelope = new ServerMessageProto
            {
                ControlContext = new ControlContextProto
                {
                    SessionGeneration = "current",
                    Version = 4,
                    ShipInstanceId = "source",
                },
                FleetSkyPrepare = new FleetSkyPrepareResponseProto
                {
                    RequestId = 2,
                    ShipInstanceId = "target",
                    Input = new SkySectorInputProto
                    {
                        Binding = new SkyBindingProto { SectorId = 4 },
                    },
                },
            };
            var input = envelope.FleetSkyPrepare.Input;
            // First padding guess: the room left under the limit. Writing the field also adds its
            // tag and length prefix and may enlarge the enclosing length prefixes, so the envelope
            // overshoots.
            input.Input = ByteString.CopyFrom(new byte[(F2WireLimits.MaxReliableMessageBytes)
                - envelope.CalculateSize()]);
            // Trims the payload by the measured overshoot so the final size lands exactly on the
            // limit, as the next assertion checks.
            input.Input = ByteString.CopyFrom(new byte[input.Input.Length
                - (envelope.CalculateSize() - F2WireLimits.MaxReliableMessageBytes)]);
            Assert.That(envelope.CalculateSize(), Is.EqualTo(F2WireLimits.MaxReliableMessageBytes));
            // At the limit the guard returns true and keeps the same input instance.
            Assert.That(MessageProcessor.FitFleetSkyPreparationEnvelope(envelope), Is.True);
            Assert.That(envelope.FleetSkyPrepare.Input, Is.SameAs(input));

            // One extra payload byte pushes the envelope exactly one byte past the limit.
            input.Input = ByteString.CopyFrom(new byte[input.Input.Length + 1]);
            Assert.That(envelope.CalculateSize(),
                Is.EqualTo(F2WireLimits.MaxReliableMessageBytes + 1));
            // Over the limit the guard also returns true, but it drops the input, sets reason
            // response_too_large and keeps the request id, leaving a message under the limit.
            Assert.That(MessageProcessor.FitFleetSkyPreparationEnvelope(envelope), Is.True);
            Assert.That(envelope.FleetSkyPrepare.Input, Is.Null);
            Assert.That(envelope.FleetSkyPrepare.Reason, Is.EqualTo("response_too_large"));
            Assert.That(envelope.FleetSkyPrepare.RequestId, Is.EqualTo(2));
            Assert.That(envelope.CalculateSize(),
                Is.LessThan(F2WireLimits.MaxReliableMessageBytes));
        }

        /// <summary>
        /// Builds a preparation request. ExpectedSectorId is where the client believes the target
        /// ship is; the server answers target_changed when the ship is elsewhere.
        /// </summary>
        private static ClientMessageProto PrepareRequest(
            ControlContextProto context, ulong id, string ship, int sector) =>
            new()
            {
                ControlContext = ControlContextWire.Ordinary(context),
                FleetSkyPrepare = new FleetSkyPrepareRequestProto
                {
                    RequestId = id,
                    ShipInstanceId = ship,
                    ExpectedSectorId = sector,
                },
            };

        /// <summary>
        /// Effects are read only after UpdateAsync, so every message in these tests is processed
        /// and then followed by one update.
        /// </summary>
        private async Task ProcessAsync(IPEndPoint endpoint, ClientMessageProto message)
        {
            await _processor.ProcessMessage(message.ToByteArray(), endpoint);
            await _processor.UpdateAsync();
        }

        /// <summary>
        /// Handshakes on protocol 31 and returns the connection, failing the test if it was not
        /// accepted. Repeating it on an endpoint acts as a retried hello.
        /// </summary>
        private async Task<ClientConnection> AcceptAsync(
            IPEndPoint endpoint, bool fleetSkyOptIn = false)
        {
            var request = new ConnectionRequestProto
            {
                PlayerName = "SkyPilot",
                Version = "0.20.0",
                ProtocolVersion = 31,
                TransportType = "websocket",
            };
            if (fleetSkyOptIn)
            {
                // Appends bytes 0x28 0x01, which in protobuf wire format is field 5 as a varint
                // with value 1, and reparses. The opt-in is therefore set by field number rather
                // than by a generated property.
                request = ConnectionRequestProto.Parser.ParseFrom(
                    request.ToByteArray().Concat(new byte[] { 0x28, 0x01 }).ToArray());
            }
            await _processor.ProcessMessage(
                new ClientMessageProto { ConnectionRequest = request }.ToByteArray(),
                endpoint);
            await _processor.UpdateAsync();
            var connection = _cm.GetClient(endpoint);
            Assert.That(connection?.IsAccepted, Is.True);
            return connection!;
        }

        /// <summary>
        /// Looks the entity up in the connection's current sector world; entity ids there are one
        /// below the connection's EntityId, so EntityId 5 maps to 4. A missing EntityId throws on
        /// Value.
        /// </summary>
        private GameEntity EntityOf(ClientConnection c) =>
            _manager.GetWorld(c.SectorId).GetEntityById((int)c.EntityId!.Value - 1);

        /// <summary>
        /// Expected hash for a sector, read from the test's catalog. Fails the test if the sector
        /// has no binding.
        /// </summary>
        private byte[] CatalogHash(int sectorId)
        {
            Assert.That(_catalog!.TryGetBinding(sectorId, out var binding), Is.True);
            return binding.InputHash.ToBytes();
        }

        // --- watchdog: description build (money case) ---------------------

        [Test]
        public async Task EntryDescription_CarriesOwnBindingAndCPrime()
        {
            // Watchdog money case: context_config must carry the binding and c′
            // of the entered sector. Precondition: nachalo (sector 1) has a
            // catalog recipe; without one there is nothing to carry.
            var connection = await AcceptAsync(Ws(1));
            // Built directly through the processor's gate builder instead of being captured from
            // the wire.
            var world = _manager.GetWorld(connection.SectorId);
            var config = _processor.Gate.BuildSectorConfigSnapshot(world.Context);

            Assert.That(config.Sky, Is.Not.Null,
                "the entry description carries the sky binding");
            Assert.That((config.Sky.SectorId, config.Sky.RecipeKey,
                config.Sky.CatalogRevision, config.Sky.SchemaVersion),
                Is.EqualTo((1, "perekrestok", _catalog!.Revision, V.Schema)));
            Assert.That(config.Sky.InputHash.ToByteArray(), Is.EqualTo(CatalogHash(1)));
            // c′ in the description is the entered world's SpeedOfLight.
            Assert.That(config.CPrimeMps, Is.EqualTo(world.SpeedOfLight));
        }

        [Test]
        public async Task GatePreview_CarriesNeighbourBinding_EqualToItsInputAtEntry()
        {
            // A neighbour's preview must carry its own binding (the input the
            // client will use at entry) and the neighbour's c′, never zero or
            // the local sector's.
            var connection = await AcceptAsync(Ws(2));
            // The single sky_inputs from the accept supplies the reference binding for each
            // neighbour.
            Assert.That(_skySent, Has.Count.EqualTo(1));
            var skyInputs = _skySent[0].Message.SkyInputs;

            var previews = new List<SectorPreviewProto>();
            // A separate readiness system whose preview callback collects parsed previews instead
            // of sending them. Its gate builder is the processor's, so bindings come from the same
            // catalog.
            var gate = new GateReadinessSystem(
                NullLogger<GateReadinessSystem>.Instance,
                _manager,
                _cm,
                gatesAllOpen: true,
                _processor.Gate,
                dispatchPreview: (_, bytes) => previews.Add(
                    ServerMessageProto.Parser.ParseFrom(bytes).SectorPreview!),
                warmupDurationMs: 2000);
            var entity = EntityOf(connection);
            // One neighbour at a time and isolated ticks: the aggregate's
            // first-2nd cadence drops the second preview of a same-tick batch,
            // which is cadence behaviour, not this test's subject.
            foreach (var jump in _manager.GetWorld(1).LocationConfig.Sector.JumpPoints
                         .Where(j => j.DestinationSectorIdOrNull != 0))
            {
                // Places the ship 50 units in front of each gate in turn, keeping its rotation.
                entity.ReplaceTransform2D(
                    jump.Position + GateGeometry.FrontNormal(jump.Rotation_deg) * 50f,
                    entity.transform2D.Rotation);
                // Adding JumpPointId to the clock gives every gate its own tick time.
                gate.Tick(NowMs + jump.JumpPointId);
            }

            Assert.That(previews.Select(p => p.SectorId), Is.EquivalentTo(new[] { 2, 3, 4 }),
                "a preview per neighbour");
            foreach (var preview in previews)
            {
                // Each preview's binding must equal the one its input carried at accept.
                var input = skyInputs!.Inputs.Single(i => i.Binding.SectorId == preview.SectorId);
                Assert.That(preview.Config.Sky, Is.EqualTo(input.Binding),
                    $"sector {preview.SectorId}");
                Assert.That(
                    SkyV7InputHash.FromCanonicalBytes(input.Input.ToByteArray()).ToBytes(),
                    Is.EqualTo(preview.Config.Sky.InputHash.ToByteArray()),
                    "the input hashes to the bound fingerprint");
                // The preview's c′ comes from the neighbour's own world.
                Assert.That(preview.Config.CPrimeMps,
                    Is.EqualTo(_manager.GetWorld(preview.SectorId).SpeedOfLight));
            }
        }

        [Test]
        public void CPrime_PreviewCarriesNeighbourCPrime()
        {
            // Sectors differ in physics; the preview carries the neighbour's
            // c′ and the own description carries the own one.
            _manager.TearDown();
            // Two-sector fixture with sector 2's c′ doubled so a swapped value would be caught.
            var configs = GalaxyTestFixtures.TwinSectorConfigs();
            configs[2].CPrime_mps = configs[1].CPrime_mps * 2f;
            _manager = new GameWorldManager(
                GalaxyTestFixtures.TwinManifest(1), configs);
            // Empty catalog: neither description may carry a sky binding, while c′ still comes
            // from the sector.
            CreateProcessor(SkyCatalog.Empty);
            var own = _processor.Gate.BuildSectorConfigSnapshot(_manager.GetWorld(1).Context);
            var neighbour = _processor.Gate.BuildSectorConfigSnapshot(_manager.GetWorld(2).Context);
            Assert.That(own.CPrimeMps, Is.EqualTo(configs[1].CPrime_mps));
            Assert.That(neighbour.CPrimeMps,
                Is.EqualTo(configs[2].CPrime_mps).And.Not.EqualTo(own.CPrimeMps));
            Assert.That((own.Sky, neighbour.Sky), Is.EqualTo(((SkyBindingProto?)null, (SkyBindingProto?)null)));
            // Reflection check that no SkyV7Input property name mentions CPrime or SpeedOfLight.
            Assert.That(typeof(SkyV7Input).GetProperties().Any(
                p => p.Name.Contains("CPrime") || p.Name.Contains("SpeedOfLight")),
                Is.False, "c′ is sector physics, not a sky input");
        }

        // --- watchdog: sky_inputs delivery and scope ----------------------

        [Test]
        public async Task SkyInputs_OncePerAcceptAndRetry_NotInSnapshots()
        {
            var connection = await AcceptAsync(Ws(3));
            Assert.That(_skySent, Has.Count.EqualTo(1));
            // First and only capture: the message and the context current when it went out.
            var (message, context) = _skySent[0];

            Assert.That(message.SkyInputs.SectorId, Is.EqualTo(1));
            Assert.That(message.SkyInputs.Inputs.Select(i => i.Binding.SectorId),
                Is.EqualTo(new[] { 1, 2, 3, 4 }));
            Assert.That(context, Is.EqualTo(connection.ControlContext),
                "sent once the accepted context is current");
            foreach (var input in message.SkyInputs.Inputs)
                Assert.That(input.Binding.InputHash.ToByteArray(),
                    Is.EqualTo(CatalogHash(input.Binding.SectorId)));

            // 30 Hz snapshots never resend; a retried hello resends once.
            var loop = new NetworkGameLoop(NullLogger<NetworkGameLoop>.Instance,
                _manager.StartWorld, _udp, _cm, _processor, 30f, 30f, _manager);
            var snapshots = new List<ServerMessageProto>();
            loop.SnapshotSendHookForTest = (data, _) =>
            {
                snapshots.Add(ServerMessageProto.Parser.ParseFrom(data));
                return Task.CompletedTask;
            };
            // One flush yields one snapshot for the single client, and the sky hook count must not
            // move.
            await loop.FlushFilteredSnapshotsForTest();
            Assert.That(_skySent, Has.Count.EqualTo(1),  "snapshots never resend the inputs");
            Assert.That(snapshots, Has.Count.EqualTo(1));
            Assert.That(snapshots[0].WorldSnapshot.SectorConfig, Is.Null,
                "F3 B1: sector description never rides in a world snapshot");

            // An ack under the current context, processed before a second flush, to check the
            // later snapshot as well.
            await _processor.ProcessMessage(new ClientMessageProto
            {
                ControlContext = connection.ControlContext.Clone(),
                Ack = new ClientAckProto { LastReceivedTick = 1 },
            }.ToByteArray(), Ws(3));
            await _processor.UpdateAsync();
            snapshots.Clear();
            await loop.FlushFilteredSnapshotsForTest();
            Assert.That(snapshots, Has.Count.EqualTo(1));
            Assert.That(snapshots[0].WorldSnapshot.SectorConfig, Is.Null,
                "no sky description in 30 Hz snapshots");

            // Another hello on the same endpoint sends the inputs exactly once more.
            await AcceptAsync(Ws(3));
            Assert.That(_skySent, Has.Count.EqualTo(2),
                "a repeated handshake re-sends the inputs once");
        }

        [Test]
        public async Task DescriptionBuilder_CarriesBindingWithoutInputs()
        {
            await AcceptAsync(Ws(6));
            var context = _manager.GetWorld(1).Context;
            var first = _processor.Gate.BuildSectorConfigSnapshot(context);
            // Two builds from the same context must be equal.
            Assert.That(_processor.Gate.BuildSectorConfigSnapshot(context), Is.EqualTo(first),
                "единый строитель детерминирован, binding включён");
            // Only the binding travels in the description, so it stays under 200 bytes.
            Assert.That(first.Sky.CalculateSize(), Is.LessThan(200),
                "only the binding travels in the description");
            Assert.That(_skySent, Has.Count.EqualTo(1), "rebuilding a description never resends the inputs");
        }

        [Test]
        public async Task GateMigration_SendsNewSectorInputsUnderNewContext()
        {
            var connection = await AcceptAsync(Ws(4));
            var before = connection.ControlContext.Clone();
            var entity = EntityOf(connection);
            var gate = _manager.GetWorld(1).LocationConfig.Sector.JumpPoints
                .First(j => j.DestinationSectorIdOrNull == 2);
            // Ship starts 50 units in front of the gate to sector 2.
            entity.ReplaceTransform2D(
                gate.Position + GateGeometry.FrontNormal(gate.Rotation_deg) * 50f,
                entity.transform2D.Rotation);
            // Two readiness ticks one warmup apart let the warmup complete by NowMs.
            _processor.TickGateReadiness(NowMs - _processor.GateReadinessForTest.WarmupDurationMsForTest);
            _processor.TickGateReadiness(NowMs);
            // Velocity points back through the gate, against its front normal.
            entity.ReplaceVelocity(
                GateGeometry.FrontNormal(gate.Rotation_deg) * -300f, 0f);
            // First migration tick sees the ship in front of the gate and moving inward.
            _processor.TickSectorMigration(NowMs);
            // Moves the ship 25 units behind the gate plane; after the next tick the connection is
            // in sector 2.
            entity.ReplaceTransform2D(
                gate.Position + GateGeometry.FrontNormal(gate.Rotation_deg) * -25f,
                entity.transform2D.Rotation);
            _processor.TickSectorMigration(NowMs);

            Assert.That(connection.SectorId, Is.EqualTo(2), "migrated");
            Assert.That(_skySent, Has.Count.EqualTo(2));
            var (message, context) = _skySent[1];
            Assert.That(message.SkyInputs.SectorId, Is.EqualTo(2));
            // From sector 2 the inputs list the own sector first, then its neighbour 1.
            Assert.That(message.SkyInputs.Inputs.Select(i => i.Binding.SectorId),
                Is.EqualTo(new[] { 2, 1 }));
            Assert.That(context!.SectorId, Is.EqualTo(2));
            // A higher context version fences messages sent under the old one.
            Assert.That(context.Version, Is.GreaterThan(before.Version),
                "the new context fences the previous one");
            var neighbour = _processor.Gate.BuildSectorConfigSnapshot(
                _manager.GetWorld(2).Context);
            Assert.That(neighbour.Sky.RecipeKey, Is.EqualTo("severny"));
            Assert.That(neighbour.Sky.InputHash.ToByteArray(), Is.EqualTo(CatalogHash(2)));
        }

        [Test]
        public async Task FleetSwitch_ToShipInAnotherSector_SendsThatSectorInputs()
        {
            var connection = await AcceptAsync(Ws(5));
            var entity = EntityOf(connection);
            var target = entity.ownedFleet.State.Ships[1];
            // The second ship sits in sector 3, so switching to it moves the connection there.
            target.Pose = new PersonalShipPose(3, 100, 100, 0, 0, 0, 0, false, 0);
            await _processor.ProcessMessage(new ClientMessageProto
            {
                ControlContext = connection.ControlContext.Clone(),
                FleetSwitch = new FleetSwitchRequestProto
                {
                    RequestId = 1, ShipInstanceId = target.ShipInstanceId,
                },
            }.ToByteArray(), Ws(5));
            await _processor.UpdateAsync();
            // Completes the pending switch one second past the clock.
            _processor.TickFleetSwitches(NowMs + 1000);

            Assert.That(connection.SectorId, Is.EqualTo(3));
            Assert.That(_skySent, Has.Count.EqualTo(2));
            // A switch sends the target sector's inputs, own sector first, under the new context.
            Assert.That(_skySent[1].Message.SkyInputs.Inputs.Select(i => i.Binding.SectorId),
                Is.EqualTo(new[] { 3, 1 }));
            Assert.That(_skySent[1].Context!.SectorId, Is.EqualTo(3));
        }

        // --- scope and compatibility --------------------------------------

        [Test]
        public async Task UdpClient_GetsNoSkyInputs()
        {
            // A UDP endpoint gets no sky_inputs even with a websocket hello.
            await AcceptAsync(Udp(1));
            Assert.That(_skySent, Is.Empty);
        }

        [Test]
        public async Task NoCatalog_DescriptionIsByteIdenticalAndNoInputs()
        {
            // Without a catalog the description serializes byte-identically to
            // one stripped of the sky fields — empty binding, zero c′ — and no
            // sky_inputs are sent.
            var withSky = _processor.Gate.BuildSectorConfigSnapshot(
                _manager.GetWorld(1).Context);
            CreateProcessor(catalog: null);
            await AcceptAsync(Ws(7));
            var legacy = _processor.Gate.BuildSectorConfigSnapshot(
                _manager.GetWorld(1).Context);

            Assert.That((legacy.Sky, legacy.CPrimeMps), Is.EqualTo(((SkyBindingProto?)null, 0f)));
            // The clone is stripped of sky and c′ so it can be compared byte for byte with the
            // catalog-less description.
            var stripped = withSky.Clone();
            stripped.Sky = null;
            stripped.CPrimeMps = 0f;
            Assert.That(legacy.ToByteArray(), Is.EqualTo(stripped.ToByteArray()));
            Assert.That(_skySent, Is.Empty, "no catalog — no sky_inputs");
        }

        // --- watchdog: byte budget, measured -------------------------------

        [Test]
        public async Task ByteBudget_IsMeasured()
        {
            // Measured via CalculateSize() on the initial context_config, a
            // preview and a sky_inputs message.
            var context = (await AcceptAsync(Ws(8))).ControlContext.Clone();
            var config = _processor.Gate.BuildSectorConfigSnapshot(_manager.StartWorld.Context);
            // Builds the initial context_config as sent, then a copy without sky and c′ to measure
            // the difference.
            var initial = ContextEnvironmentWire.Build(context, config,
                EntitySerializer.ToProto(_manager.StartWorld.LocationConfig),
                _manager.StartWorld.TimeBinding, _manager.StartWorld.Environment);
            var without = initial.Clone();
            without.ContextConfig.SectorConfig.Sky = null;
            without.ContextConfig.SectorConfig.CPrimeMps = 0f;
            // Local helper; every size in the log and the assertions is CalculateSize.
            static int size(IMessage m) => m.CalculateSize();
            TestContext.Out.WriteLine(
                $"context_config 21: with sky {size(initial)} B, without sky {size(without)} B");

            foreach (var sectorId in new[] { 1, 2, 3, 4 })
            {
                var world = _manager.GetWorld(sectorId);
                var preview = ContextEnvironmentWire.BuildPreview(sectorId,
                    viaJumpPointId: 1, _processor.Gate.BuildSectorConfigSnapshot(world.Context),
                    world.TimeBinding, world.Environment);
                var previewWithout = preview.Clone();
                previewWithout.Config.Sky = null;
                previewWithout.Config.CPrimeMps = 0f;
                // Previews are wrapped in a full envelope with the context so the measured size
                // matches what is sent.
                var wrapPreview = new ServerMessageProto { ControlContext = context, SectorPreview = preview };
                var wrapPreviewWithout = new ServerMessageProto { ControlContext = context, SectorPreview = previewWithout };
                var inputs = SkyWire.BuildInputsMessage(_catalog!, sectorId);
                inputs.ControlContext = context;
                TestContext.Out.WriteLine(
                    $"sector {sectorId}: preview with sky {size(wrapPreview)} B, without {size(wrapPreviewWithout)} B; " +
                    $"sky_inputs ({inputs.SkyInputs.Inputs.Count} skies) {size(inputs)} B, " +
                    $"catalog estimate {_catalog!.EstimatedInputsMessageBytes(sectorId)} B");
                // The catalog's start-time estimate for each sector must not be smaller than the
                // real message.
                Assert.That(size(inputs),
                    Is.LessThanOrEqualTo(_catalog.EstimatedInputsMessageBytes(sectorId)),
                    "the start-time bound covers the real message");
                Assert.That(size(inputs), Is.LessThanOrEqualTo(SkyCatalog.MaxInputsMessageBytes));
            }
        }

        /// <summary>
        /// Fake WebSocket that parses every sent buffer as a whole ServerMessageProto and keeps the
        /// first one carrying sky_inputs. It always reports Open, closing is a no-op and receiving
        /// throws.
        /// </summary>
        private sealed class SkyCaptureSocket : WebSocket
        {
            /// <summary>
            /// RunContinuationsAsynchronously stops the test's await from resuming inline inside
            /// the relay's SendAsync call.
            /// </summary>
            public readonly TaskCompletionSource<(byte[] Bytes, bool Complete, WebSocketMessageType Type)> Sky =
                new(TaskCreationOptions.RunContinuationsAsynchronously);

            public override Task SendAsync(ArraySegment<byte> buffer, WebSocketMessageType type, bool endOfMessage, CancellationToken token)
            {
                var bytes = buffer.ToArray();
                var message = ServerMessageProto.Parser.ParseFrom(bytes);
                // TrySetResult keeps the first sky_inputs frame; later ones are ignored.
                if (message.SkyInputs != null)
                    Sky.TrySetResult((bytes, endOfMessage, type));
                return Task.CompletedTask;
            }

            public override WebSocketState State => WebSocketState.Open;
            public override WebSocketCloseStatus? CloseStatus => default;
            public override string? CloseStatusDescription => default;
            public override string? SubProtocol => default;
            public override void Abort() { }
            public override void Dispose() { }
            public override Task CloseAsync(WebSocketCloseStatus status, string? description, CancellationToken token) => Task.CompletedTask;
            public override Task CloseOutputAsync(WebSocketCloseStatus status, string? description, CancellationToken token) => Task.CompletedTask;
            /// <summary>
            /// Only sending is captured; any read attempt throws NotSupportedException.
            /// </summary>
            public override Task<WebSocketReceiveResult> ReceiveAsync(ArraySegment<byte> buffer, CancellationToken token) => throw new NotSupportedException();
        }
    }
}
