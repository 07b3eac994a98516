/*
 * Drives the server message pipeline over loopback UDP to check that wear stamps from a
 * living-paint contact stay tied to the ship they hit. One pilot logs in, takes a contact,
 * switches to another fleet ship and back, and must see the same cosmetics again. A second pilot's
 * own history must survive the first pilot's cleanup. After the first pilot logs in again, the new
 * session starts with no stamps, and a fleet switch sent with the old session's control context is
 * rejected. Local helpers push messages through the processor, run its update, and read snapshots
 * from the socket.
 */
using System.Net;
using System.Net.Sockets;
using Google.Protobuf;
using Microsoft.Extensions.Logging.Abstractions;
using ALRALOR.Server.Config;
using ALRALOR.Server.Network;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.Network;
using ALRALOR.Shared.Paint;
using ALRALOR.Shared.Proto;
using ALRALOR.Shared.Ships;

namespace ALRALOR.Shared.Tests.Server;

[TestFixture]
public sealed class F1PublicWearPipelineTests
{
    [Test]
    public async Task PublicContact_NonEmptyWearSurvivesHandoverButNotFreshSession()
    {
        // The static catalog and preset loads must come before the world and processor are built.
        // The finally block resets both so other tests see no leftover state.
        ShipCatalogLoader.LoadDirectory(WorldContentTestSetup.DiscoveryRoot);
        FixedShipPresetLoader.LoadFromFile(
            Path.Combine(AppContext.BaseDirectory, "configs", "ship-presets", "f1.json"));
        var world = new GameWorld(5000f, 1f / 60f, false);
        // Port 0 binds an ephemeral loopback port. This socket's address serves as the client
        // endpoint, so snapshots the server sends to that client arrive here.
        using var listener = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        using var server = new UdpServer(0, NullLogger<UdpServer>.Instance, IPAddress.Loopback);
        var endpoint = (IPEndPoint)listener.Client.LocalEndPoint!;
        var connections = new ConnectionManager(NullLogger<ConnectionManager>.Instance);
        var processor = new MessageProcessor(
            NullLogger<MessageProcessor>.Instance, connections, world, server);

        async Task Send(ClientMessageProto message)
        {
            // Running the update right after each message lets the processor act on queued work
            // before the caller asserts anything.
            await processor.ProcessMessage(message.ToByteArray(), endpoint);
            await processor.UpdateAsync();
        }
        async Task<ClientConnection> Login()
        {
            await Send(new ClientMessageProto
            {
                ConnectionRequest = new ConnectionRequestProto
                {
                    PlayerName = "Public pilot", ProtocolVersion = 31, Version = "0.28.0",
                },
            });
            return connections.GetClient(endpoint)!;
        }
        async Task<PlayerSessionSnapshotProto> Snapshot(
            GameEntity entity, double now, UdpClient? receiver = null)
        {
            processor.Cadence.EmitForPlayer(entity, now);
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            // Datagrams that are not session snapshots are skipped. If no snapshot arrives within
            // three seconds, the cancelled receive throws and the test fails.
            while (true)
            {
                var result = await (receiver ?? listener).ReceiveAsync(timeout.Token);
                var message = ServerMessageProto.Parser.ParseFrom(result.Buffer);
                if (message.PlayerSessionSnapshot is { } snapshot) return snapshot;
            }
        }

        try
        {
            var connection = await Login();
            // Reads the captured connection variable on every call, so after fleet switches and
            // after the later relogin it resolves whichever entity is currently controlled.
            GameEntity Active() =>
                world.GetEntityById((int)connection.EntityId!.Value - 1);
            var first = Active();
            var original = first.ownedFleet!.State.ActiveShipInstanceId;
            // The contact targets the first pilot's entity through its creationIndex.
            var contact = new LivingPaintCollisionEvent(
                first.creationIndex, 999,
                new QuantizedWearCoordinate(10_000, 20_000), 50_000,
                20, 4, world.Context);
            (world as ILivingPaintContactSink)?.OnLivingPaintContact(in contact);
            var worn = (await Snapshot(first, 1_000)).ShipCosmetics;
            Assert.That(worn.Stamps.Count, Is.EqualTo(1),
                "Public must publish real contact history, not an empty replacement");
            Assert.That(worn.ShipInstanceId, Is.EqualTo(original));
            // Deep protobuf copies, kept as references. The cosmetics are compared after the
            // round-trip switch, and the control context is replayed after the relogin.
            var expected = worn.Clone();
            var oldContext = connection.ControlContext!.Clone();

            // A second session in the same world.  Cleanup of A later must
            // not reset the published cosmetics of B's entity.
            using var secondListener = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            var secondEndpoint = (IPEndPoint)secondListener.Client.LocalEndPoint!;
            await processor.ProcessMessage(new ClientMessageProto
            {
                ConnectionRequest = new ConnectionRequestProto
                {
                    PlayerName = "Other public pilot", ProtocolVersion = 31, Version = "0.28.0",
                },
            }.ToByteArray(), secondEndpoint);
            await processor.UpdateAsync();
            var secondConnection = connections.GetClient(secondEndpoint)!;
            var second = world.GetEntityById((int)secondConnection.EntityId!.Value - 1);
            var unrelatedContact = new LivingPaintCollisionEvent(
                second.creationIndex, 998,
                new QuantizedWearCoordinate(30_000, 40_000), 90_000, 30, -2,
                world.Context);
            ((ILivingPaintContactSink)world).OnLivingPaintContact(in unrelatedContact);
            var expectedSecond = (await Snapshot(second, 1_000, secondListener))
                .ShipCosmetics.Clone();
            Assert.That(expectedSecond.Stamps.Count, Is.EqualTo(1));
            // Different seeds let the later equality check tell B's history apart from A's.
            Assert.That(expectedSecond.Stamps[0].Seed,
                Is.Not.EqualTo(expected.Stamps[0].Seed));

            await Send(new ClientMessageProto
            {
                ControlContext = connection.ControlContext!.Clone(),
                FleetSwitch = new FleetSwitchRequestProto
                {
                    RequestId = 1, ShipInstanceId = first.ownedFleet.State.Ships[1].ShipInstanceId,
                },
            });
            // The switch takes effect only once fleet switches are ticked. The other ship has no
            // contact history, so its snapshot carries zero stamps.
            processor.TickFleetSwitches(2_000);
            Assert.That((await Snapshot(Active(), 2_000)).ShipCosmetics.Stamps.Count, Is.Zero);
            await Send(new ClientMessageProto
            {
                ControlContext = connection.ControlContext!.Clone(),
                FleetSwitch = new FleetSwitchRequestProto { RequestId = 2, ShipInstanceId = original },
            });
            processor.TickFleetSwitches(3_000);
            // Switching back to the original instance must restore exactly the stamps recorded
            // before the handover.
            Assert.That((await Snapshot(Active(), 3_000)).ShipCosmetics, Is.EqualTo(expected));

            // Cleanup runs twice to check that repeating it still leaves the other session's
            // cosmetics untouched.
            processor.OnConnectionCleanup(connection.ClientId);
            processor.OnConnectionCleanup(connection.ClientId);
            Active().Destroy();
            connections.RemoveConnection(endpoint);
            // Old cleanup must not overwrite or clear B's history.
            Assert.That((await Snapshot(second, 7_000, secondListener)).ShipCosmetics,
                Is.EqualTo(expectedSecond),
                "cleanup A must leave B history intact");

            // Reassigning connection also retargets Active, so the fresh session's entity is
            // checked and must publish no stamps.
            connection = await Login();
            Assert.That((await Snapshot(Active(), 8_000)).ShipCosmetics.Stamps.Count, Is.Zero);
            var replay = new ClientMessageProto
            {
                ControlContext = oldContext,
                FleetSwitch = new FleetSwitchRequestProto { RequestId = 77, ShipInstanceId = original },
            };
            await Send(replay);
            processor.TickFleetSwitches(9_000);
            // A zero request id shows that request 77, carrying the old context, was never
            // accepted. The next check confirms the active ship did not move to the original
            // instance.
            Assert.That(connection.LastFleetRequestId, Is.Zero, "old session semantic commands must not enter the new session");
            Assert.That(Active().ownedFleet!.State.ActiveShipInstanceId, Is.Not.EqualTo(original));
        }
        finally
        {
            // Runs whether or not an assertion failed, clearing entities and static catalogs for
            // the next test.
            world.Context.DestroyAllEntities();
            ShipCatalog.Reset();
            FixedShipPresets.Reset();
        }
    }
}
