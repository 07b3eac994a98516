/*
 * Builds a two-sector galaxy and docks a player with two contract cards and an active contract. It
 * then checks that the session snapshot sent over loopback UDP carries the route gate and
 * remaining distance computed independently with RuntimeRouteQuery. Card 7 and the active contract
 * target StationAddress(2, 1), which the test treats as the cross-sector destination. Card 8
 * targets StationAddress(1, 2) and must carry no route fields. The client endpoint is registered
 * on the ConnectionManager as the player's accepted session before the cadence emitter sends the
 * snapshot.
 */
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Entitas;
using Microsoft.Extensions.Logging.Abstractions;
using NUnit.Framework;
using ALRALOR.Server;
using ALRALOR.Server.Network;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.Math;
using ALRALOR.Shared.Network;
using ALRALOR.Shared.Proto;
using ALRALOR.Shared.Ships;
using ALRALOR.Shared.Tests.Helpers;

namespace ALRALOR.Shared.Tests.Server;

// Нарезка 4: `ContractCardProto.route_gate_jump_point_id`
// (`galaxy_network_skeleton.md`, `SPATIAL_GRADIENT_CONTRACT.md`).
[TestFixture]
public class ContractRouteFieldsSnapshotTests
{
    [Test]
    public async Task ContractCard_CrossSector_FillsRouteFields_EqualToRouteQuery()
    {
        var worlds = new GameWorldManager(GalaxyTestFixtures.TwinManifest(1),
            GalaxyTestFixtures.TwinSectorConfigs());
        // The finally block runs TearDown even when an assertion or the receive timeout throws.
        try
        {
            // Port 0 lets the OS pick a free port, and the resulting local endpoint is what gets
            // registered as the player's connection below.
            using var client = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            using var udp = new UdpServer(0, NullLogger<UdpServer>.Instance, IPAddress.Loopback);
            var connectionManager = new ConnectionManager(NullLogger<ConnectionManager>.Instance);
            var processor = new MessageProcessor(NullLogger<MessageProcessor>.Instance, connectionManager,
                worlds.StartWorld, udp, worldManager: worlds);
            var nearStation = new StationAddress(2, 1);
            var foreignStation = new StationAddress(1, 2);

            var player = PlayerSessionTestFixture.CreateDockedPlayerWithCards(
                worlds.StartWorld.Context,
                new StationAddress(1, 1),
                new List<ContractCard>
                {
                    PlayerSessionTestFixture.MakeFtueStarterCard(7, new StationAddress(1, 1), nearStation),
                    PlayerSessionTestFixture.MakeFtueStarterCard(8, new StationAddress(1, 1), foreignStation),
                });
            player.AddPlayerOwned(1);
            player.AddShipConfig(ShipCatalog.ResolveDefault());
            // Стоим против Ворот start→sector2: маршрут есть.
            player.AddTransform2D(new Vector2(12000, 58000), 0f);
            // The active contract goes to the same station as card 7, so it must get identical
            // route fields.
            player.AddActiveContract(
                42,
                "cargo",
                new StationAddress(1, 1),
                nearStation,
                "potable_water",
                4,
                380,
                0,
                0,
                0,
                "E",
                false);

            // The connection state is keyed by the client's actual endpoint, so the emitted
            // snapshot is addressed to this UdpClient.
            var state = connectionManager.UpdateClient((IPEndPoint)client.Client.LocalEndPoint!);
            state.IsAccepted = true;
            state.SectorId = 1;
            // The session's entity id is the player's creationIndex plus one; the snapshot is
            // expected to resolve the player through this value.
            state.EntityId = (uint)(player.creationIndex + 1);

            var query = new RuntimeRouteQuery(worlds.StartWorld, worlds, new RuntimeStationDirectory(worlds.StartWorld, worlds));
            // The destination is the position of station config id 1 in world 2, the station that
            // StationAddress(2, 1) names.
            var destination = worlds.Worlds[2].Context.GetEntities(GameMatcher.StationConfig)
                .Single(entity => entity.stationConfig.Id == 1).stationConfig.Position;
            // The route is asked from sector 1 at the player's position to sector 2.
            var route = query.Find(player, 1, player.transform2D.Position, 2, destination)!;
            Assert.That(route, Is.Not.Null, "Предусловие: путь через Ворота есть.");
            var gateWorld = route.FirstExit!.Value;
            var expectedGate = route.Edges[0].FromJumpPointId;
            // This is the straight-line distance in the plane from the player to the first gate
            // exit.
            var horizontalDistance = global::System.Math.Sqrt(
                global::System.Math.Pow((double)gateWorld.X - player.transform2D.Position.X, 2) +
                global::System.Math.Pow((double)gateWorld.Y - player.transform2D.Position.Y, 2));
            // The expected remaining distance is the full route minus the leg to the gate. For
            // example, a 50,000 m route with the gate 3,000 m away expects 47,000 m.
            var expectedRemaining = route.DistanceMeters - horizontalDistance;

            var snapshot = await ReceiveSnapshot(processor, player, client);
            var cross = snapshot.AvailableContracts.Single(card => card.ContractId == 7);
            var same = snapshot.AvailableContracts.Single(card => card.ContractId == 8);
            // Field presence is checked through the descriptor, because the generated getters
            // return defaults when a field is unset.
            var gateField = ContractCardProto.Descriptor.FindFieldByName("route_gate_jump_point_id");
            var remainingField = ContractCardProto.Descriptor.FindFieldByName("route_remaining_m");

            Assert.Multiple(() =>
            {
                Assert.That(gateField.Accessor.HasValue(cross) && remainingField.Accessor.HasValue(cross), Is.True);
                Assert.That(cross.RouteGateJumpPointId, Is.EqualTo(expectedGate));
                // A 0.5 m tolerance absorbs floating-point differences between this computation
                // and the server's.
                Assert.That(cross.RouteRemainingM, Is.EqualTo(expectedRemaining).Within(0.5));
                Assert.That(snapshot.ActiveContract.RouteGateJumpPointId, Is.EqualTo(expectedGate));
                Assert.That(snapshot.ActiveContract.RouteRemainingM, Is.EqualTo(expectedRemaining).Within(0.5));
                // Neither route field may be present on the same-sector card.
                Assert.That(gateField.Accessor.HasValue(same) || remainingField.Accessor.HasValue(same), Is.False,
                    "Свой сектор: расстояние клиент считает сам, путь не шлётся.");
            });
        }
        finally
        {
            worlds.TearDown();
        }
    }

    /// <summary>
    /// The helper forces one emission for the player and waits at most three seconds. If the token
    /// expires, ReceiveAsync throws and the test fails instead of hanging.
    /// </summary>
    private static async Task<PlayerSessionSnapshotProto> ReceiveSnapshot(
        MessageProcessor processor, GameEntity player, UdpClient client)
    {
        using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(3));
        // EmitForPlayer must report true, otherwise no datagram is expected.
        Assert.That(processor.SystemsForSector(1).Cadence.EmitForPlayer(player, 1000), Is.True);
        var result = await client.ReceiveAsync(deadline.Token);
        var message = ServerMessageProto.Parser.ParseFrom(result.Buffer);
        Assert.That(message.PlayerSessionSnapshot, Is.Not.Null);
        return message.PlayerSessionSnapshot!;
    }
}
