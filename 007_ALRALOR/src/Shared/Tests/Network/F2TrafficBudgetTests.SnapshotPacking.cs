/*
 * Tests for world snapshot packing. Some build a full server stack (world, UDP server, connection
 * manager, message processor, WebSocket relay and game loop), run one tick and capture the
 * snapshot bytes. Others call WorldSnapshotPacker directly with visible-object lists made by Ship,
 * Rock, WorstVisible or B0Fixture and a ClientStateHistory seeded by DepartedHistory. Together
 * they check that final bytes stay within F2WireLimits.MaxMessageBytes, that the owner entity and
 * F2 flight block are kept, that removal batches are bounded and acknowledged inclusively, and
 * that input ACK ticks pass without narrowing.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Google.Protobuf;
using Microsoft.Extensions.Logging.Abstractions;
using NUnit.Framework;
using ALRALOR.Server.Network;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.Ships;
using ALRALOR.Shared.Personal;
using ALRALOR.Shared.Proto;
using ALRALOR.Shared.Math;
using ALRALOR.Shared.Network;
using ALRALOR.Shared.Paint;
using ALRALOR.Shared.PowerThermal.Flight;

namespace ALRALOR.Shared.Tests.Network
{
    /// <summary>
    /// Один объектный слой: полный идентификатор мира, ownership истинного корабля,
    /// абсолютные шесть полей, выбор корпуса и единый трафик без строгих скоростей.
    /// </summary>
    public sealed partial class F2TrafficBudgetTests
    {
        /// <summary>
        /// Builds a server stack with one accepted connection whose player entity exists, plus
        /// remoteShips default ships. The WebSocket relay is attached in both modes but registers
        /// the endpoint only when webSocket is true. Snapshot bytes go into Sent through the loop's
        /// test hook, not onto the network. Callers must dispose Relay and Udp and tear down World.
        /// </summary>
        private static (
            ALRALOR.Shared.ECS.GameWorld World,
            ALRALOR.Server.Network.UdpServer Udp,
            ALRALOR.Shared.Network.ConnectionManager Connections,
            ALRALOR.Server.Network.MessageProcessor Processor,
            ALRALOR.Server.Network.NetworkGameLoop Loop,
            ALRALOR.Shared.Network.ClientConnection Connection,
            System.Collections.Generic.List<byte[]> Sent,
            ALRALOR.Server.Network.WebSocketRelay Relay)
            CreateSnapshotPackingStack(bool webSocket, int remoteShips)
        {
            var location = WorldContentTestData.LoadPerekrestok();
            // An int.MaxValue sector id needs the longest int32 varint encoding. The 100 km view
            // radius is far wider than the area around x = 100 m where the remote ships are
            // placed.
            location.Sector.SectorId = int.MaxValue; location.ViewRadius_m = 100_000f;
            var world = new GameWorld(location, 1f / 30f);
            var udp = new UdpServer(0, NullLogger<UdpServer>.Instance, IPAddress.Loopback);
            var connections = new ConnectionManager(NullLogger<ConnectionManager>.Instance, null, null);
            // The port depends on the transport. When webSocket is true, this same endpoint is
            // later registered with the relay.
            var endpoint = new IPEndPoint(IPAddress.Loopback, webSocket ? 50_081 : 18_181);
            var connection = connections.UpdateClient(endpoint);
            var owner = world.CreatePlayerEntity(connection.ClientId);
            connection.IsAccepted = true;
            // The connection's entity id is the owner's creationIndex plus one.
            connection.EntityId = (uint)(owner.creationIndex + 1);
            connection.SectorId = location.Sector.SectorId;
            // Starts from the worst-case full context, then overwrites the session, entity and
            // client fields so they match this connection. F2 is cleared, so the context carries
            // no F2 binding.
            connection.ControlContext = WorstFullContext();
            connection.ControlContext.SessionGeneration = connection.SessionGeneration;
            connection.ControlContext.EntityId = connection.EntityId.Value;
            connection.ControlContext.ClientId = connection.ClientId;
            connection.ControlContext.F2 = null;
            var ship = ShipCatalog.ResolveDefault();
            // Remote ships sit at (100 + i, i), so each has a distinct position.
            for (int i = 0; i < remoteShips; i++)
                EntityFactory.CreateShip(world.Context, ship, new Vector2(100 + i, i));
            var processor = new MessageProcessor(NullLogger<MessageProcessor>.Instance,
                connections, world, udp, false, 4096, null, false, false,
                null, null, null, null, null, null, true, null, null, null, null, true, null, null);
            var relay = new WebSocketRelay(NullLogger<WebSocketRelay>.Instance, udp,
                8080, null, 3, 65536, 512, null, 32, null, null, null,
                4, 64, 256, 32, 20, null, 4096, null, null, null, false, null, null);
            // The relay is attached in both modes. With webSocket true, the endpoint is also bound
            // to an AcceptingSocket from ContextConfigDeliveryTests.
            udp.AttachWebSocketRelay(relay);
            if (webSocket) relay.RegisterEndpointForTest(endpoint, new ALRALOR.Shared.Tests.Server.ContextConfigDeliveryTests.AcceptingSocket(), true);
            // The context config must be accepted and still queued, so the flush that follows runs
            // while a config is pending for this connection.
            Assert.That(processor.SendContextConfig(connection), Is.True);
            Assert.That(processor.HasQueuedContextConfig(connection), Is.True);
            var loop = new NetworkGameLoop(NullLogger<NetworkGameLoop>.Instance,
                world, udp, connections, processor, 30f, 30f);
            var sent = new List<byte[]>();
            // The hook records each payload and completes at once, so nothing is actually sent.
            loop.SnapshotSendHookForTest = (bytes, _) => { sent.Add(bytes); return Task.CompletedTask; };
            return (world, udp, connections, processor, loop, connection, sent, relay);
        }

        [TestCase(false)]
        [TestCase(true)]
        public async Task F3S3Intent_WorldSnapshotUsesSameStrictFinalLimitForEveryTransport(bool webSocket)
        {
            // Thirty remote ships give more visible objects than can fit in one message.
            var stack = CreateSnapshotPackingStack(webSocket, 30);
            try
            {
                // One tick is advanced before the flush, so a snapshot has state to cover.
                stack.Loop.AdvanceTickForTest();
                await stack.Loop.FlushFilteredSnapshotsForTest();
                // Полный worst-case может не поместиться даже Б0; owner обязан остаться частичный полезный снимок.
                Assert.That(stack.Sent, Has.Count.EqualTo(1), "упаковщик обязан отправить частичный снимок, а не пропустить владельца");
                // The limit applies to the final captured bytes, for both UDP and WebSocket.
                Assert.That(stack.Sent.Single().Length, Is.LessThanOrEqualTo(F2WireLimits.MaxMessageBytes),
                    "окончательные байты с конвертом и фактическим контекстом");
            }
            finally { stack.Relay.Dispose(); stack.Udp.Dispose(); stack.World.TearDown(); }
        }

        [Test]
        public async Task F3S3Intent_PlayerInputAckIsMonotonicAcrossUInt32()
        {
            // WebSocket transport with no remote ships; only the ACK path matters here.
            var stack = CreateSnapshotPackingStack(true, 0);
            try
            {
                var received = new List<ulong>();
                // The handler checks that every ACK is attributed to this connection and records
                // the tick as received.
                stack.Processor.OnClientAck += (clientId, tick) =>
                {
                    Assert.That(clientId, Is.EqualTo(stack.Connection.ClientId));
                    received.Add(tick);
                };
                // The sequence goes 100, then an older 99, then uint.MaxValue, then uint.MaxValue
                // + 1. The last value needs 33 bits, so a 32-bit narrowing would wrap it to 0.
                foreach (var tick in new ulong[] { 100, 99, uint.MaxValue, (ulong)uint.MaxValue + 1 })
                {
                    var wire = new ClientMessageProto
                    {
                        ControlContext = stack.Connection.ControlContext.Clone(),
                        PlayerInput = new PlayerInputProto { ClientId = stack.Connection.ClientId, LastAppliedTick = tick }
                    };
                    // Each message is processed and the processor updated before the next tick is
                    // sent, so the ACKs are handled in this order.
                    await stack.Processor.ProcessMessage(wire.ToByteArray(), stack.Connection.Endpoint);
                    await stack.Processor.UpdateAsync();
                }
                // Replaying the received ticks into a fresh history checks monotonicity. After
                // 100, the 99 must not lower LastAckedTick, and the final value must be 2^32.
                var history = new ALRALOR.Server.Network.ClientStateHistory();
                foreach (var tick in received) history.HandleAck(tick);
                Assert.Multiple(() =>
                {
                    Assert.That(received, Is.EqualTo(new ulong[] { 100, 99, uint.MaxValue, (ulong)uint.MaxValue + 1 }),
                        "полный tick проходит в общий ACK-путь без сужения");
                    Assert.That(history.LastAckedTick, Is.EqualTo((ulong)uint.MaxValue + 1),
                        "меньшее переставленное подтверждение не двигает состояние назад");
                });
            }
            finally { stack.Relay.Dispose(); stack.Udp.Dispose(); stack.World.TearDown(); }
        }

        /// <summary>
        /// Builds a moving ship entity. With padding above zero, the hull id becomes that many 'x'
        /// characters to grow the serialized size. Distance sets the X position, and its square is
        /// passed on, e.g. distance 10 gives 100.
        /// </summary>
        private static ALRALOR.Server.Network.VisibleSnapshotObject Ship(uint id, int padding = 0, float distance = 0f)
        {
            var entity = new EntitySnapshotProto
            {
                EntityId = id,
                HullId = padding == 0 ? "ship" : new string('x', padding),
                Transform = new Transform2DProto { Position = new Vector2Proto { X = distance } },
                Velocity = new VelocityProto
                {
                    Linear = new Vector2Proto { X = 1 }, Angular = 1
                }
            };
            return new ALRALOR.Server.Network.VisibleSnapshotObject(entity, distance * distance);
        }

        /// <summary>
        /// Builds an asteroid of radius 10 m that is either moving or static. positionX can move
        /// the rock away from its X position while distance still sets the squared distance.
        /// </summary>
        private static ALRALOR.Server.Network.VisibleSnapshotObject Rock(
            uint id, bool moving, float distance = 0f, float? positionX = null)
        {
            var proto = new AsteroidProto
            {
                EntityId = id,
                Position = new Vector2Proto { X = positionX ?? distance },
                Velocity = new Vector2Proto { X = moving ? 1f : 0f },
                AngularVelocity = moving ? 1f : 0f,
                RadiusM = 10f
            };
            return new ALRALOR.Server.Network.VisibleSnapshotObject(proto, distance * distance);
        }

        /// <summary>
        /// The port is 20000 + clientId. The context is cloned, so later edits to the caller's
        /// proto do not reach the connection.
        /// </summary>
        private static ALRALOR.Shared.Network.ClientConnection PackingConnection(
            ControlContextProto context, uint clientId = 1)
        {
            return new ALRALOR.Shared.Network.ClientConnection(
                clientId, new IPEndPoint(IPAddress.Loopback, 20000 + (int)clientId))
                { ControlContext = context.Clone() };
        }

        private static ALRALOR.Server.Network.SnapshotPackingResult Pack(
            IReadOnlyList<ALRALOR.Server.Network.VisibleSnapshotObject> visible,
            ALRALOR.Server.Network.ClientStateHistory history, ulong tick,
            ControlContextProto context, F2OwnerBlocks? f2 = null,
            ALRALOR.Shared.Network.ClientConnection? connection = null)
        {
            // The owner id is the Id of the first Entity-kind item; First throws if the list has
            // none. The header uses timestamp tick * 33, sector 1 and a value of 300, which
            // B0Fixture mirrors for tick 100.
            return WorldSnapshotPacker.Pack(visible, visible.First(item =>
                    item.Key.Kind == SnapshotObjectKind.Entity).Key.Id,
                tick, tick * 33, 1, 300, context, history, f2,
                connection ?? PackingConnection(context));
        }

        /// <summary>
        /// Seeds a history whose objects have all left view. Ids count down from uint.MaxValue -
        /// 1000, each is marked sent at sentTick, and the history is then reconciled against an
        /// empty visible set. With splitKinds, odd indices are static rocks, so removals span both
        /// entity and asteroid ids.
        /// </summary>
        private static ALRALOR.Server.Network.ClientStateHistory DepartedHistory(
            int count, ulong sentTick = 1, bool splitKinds = false)
        {
            var history = new ALRALOR.Server.Network.ClientStateHistory();
            for (uint i = 0; i < count; i++)
            {
                var id = uint.MaxValue - 1000 - i;
                history.MarkSent(splitKinds && i % 2 != 0
                    ? Rock(id, false) : Ship(id), sentTick);
            }

            history.ReconcileVisibleSet(Array.Empty<ALRALOR.Server.Network.VisibleSnapshotObject>());
            return history;
        }

        /// <summary>
        /// The binding is built with a fixed profile and an all-zero 32-byte digest. The packed
        /// message must carry exactly WorstContextTriple of that context.
        /// </summary>
        [Test]
        public void PackedWorldSnapshotCarriesExactlyContextTriple()
        {
            var context = WorstFullContext();
            context.F2 = new F2ContextBindingProto { ProfileId = "pony-d", ProfileRevision = "fixture",
                DescriptorSha256 = ByteString.CopyFrom(new byte[32]) };
            var result = Pack(WorstVisible(4, false), new ALRALOR.Server.Network.ClientStateHistory(), 1UL, context);

            Assert.That(result.Success, Is.True, result.Failure);
            Assert.That(result.Message!.ControlContext, Is.EqualTo(WorstContextTriple(context)),
                "упаковщик измеряет Б0 с тем же ordinary-конвертом, который уходит по проводу");
        }

        [Test]
        public void P3_RemovalsUseInclusiveAckAndKeepStartedBatchAtTen()
        {
            // Removals cap at ten per message: 9 departures give 9, while 10 and 11 give 10.
            foreach (var count in new[] { 9, 10, 11 })
            {
                Assert.That(DepartedHistory(count).RemovalsFor(100), Has.Count.EqualTo(System.Math.Min(count, 10)),
                    $"граница числа уходов {count}");
            }

            // Removals first go out at tick 100. An ACK of 99 precedes them, so tick 101 repeats
            // the removal. An ACK of 100 or 101 clears it, which shows the acknowledgement is
            // inclusive.
            foreach (var ack in new uint[] { 99, 100, 101 })
            {
                var history = DepartedHistory(1);
                var first = history.RemovalsFor(100);
                history.HandleAck(ack);
                var afterAck = history.RemovalsFor(101);
                Assert.Multiple(() =>
                {
                    Assert.That(first, Has.Count.EqualTo(1));
                    Assert.That(afterAck, Has.Count.EqualTo(ack < 100 ? 1 : 0),
                        $"ACK t0-1/t0/t0+1: {ack}");
                });
            }
        }

        /// <summary>
        /// FitsFinalLimit accepts 1199 and 1200 bytes and rejects 1201.
        /// </summary>
        [TestCase(1199, true)]
        [TestCase(1200, true)]
        [TestCase(1201, false)]
        public void P7_FinalSerializedBoundaryIsInclusive(int finalBytes, bool accepted)
        {
            var context = WorstFullContext();
            // The payload is sized for this context, and its context is replaced with the ordinary
            // wire form before measuring. The size that matches finalBytes is therefore the one
            // that includes the envelope.
            var bytes = LossySnapshotPayloadForFinalSize(finalBytes, context);
            var message = ServerMessageProto.Parser.ParseFrom(bytes);
            message.ControlContext = ControlContextWire.Ordinary(context);

            Assert.Multiple(() =>
            {
                Assert.That(message.CalculateSize(), Is.EqualTo(finalBytes),
                    "измеряются настоящие окончательные protobuf-байты");
                Assert.That(WorldSnapshotPacker.FitsFinalLimit(message.CalculateSize()),
                    Is.EqualTo(accepted));
            });
        }

        /// <summary>
        /// Turns the worst-case world message into visible objects. Entities get squared distances
        /// 0, 1, 2… and asteroids 100 + i, so every entity's value is below every asteroid's. With
        /// alternateStaticRocks, even-index rocks get zero linear and angular velocity.
        /// </summary>
        private static IReadOnlyList<ALRALOR.Server.Network.VisibleSnapshotObject> WorstVisible(
            int shipCount, bool alternateStaticRocks = false)
        {
            var message = WorstWorldMessages(shipCount).Item2.WorldSnapshot;
            var result = new List<ALRALOR.Server.Network.VisibleSnapshotObject>();
            for (int i = 0; i < message.Entities.Count; i++)
                result.Add(new ALRALOR.Server.Network.VisibleSnapshotObject(message.Entities[i].Clone(), i));
            for (int i = 0; i < message.Asteroids.Count; i++)
            {
                var rock = message.Asteroids[i].Clone();
                if (alternateStaticRocks && i % 2 == 0)
                {
                    rock.Velocity = new Vector2Proto();
                    rock.AngularVelocity = 0;
                }
                result.Add(new ALRALOR.Server.Network.VisibleSnapshotObject(rock, 100 + i));
            }
            return result;
        }

        [Test]
        public void P7_WorstPackedSnapshotsAndReceiptStayWithin1200()
        {
            // Six ship counts, two id lengths and F2 on or off give 24 cases, each packed against
            // ten split-kind departures.
            foreach (var ships in new[] { 4, 7, 10, 13, 20, 30 })
            foreach (var longId in new[] { false, true })
            foreach (var f2 in new[] { false, true })
            {
                var context = WorstFullContext();
                // A 128-character ship instance id enlarges the context.
                if (longId) context.ShipInstanceId = new string('s', 128);
                var result = Pack(WorstVisible(ships), DepartedHistory(10, splitKinds: true), 100,
                    context, f2 ? new F2OwnerBlocks { Flight = WorstFlight(), Readout = WorstReadout(16) } : null);
                Assert.Multiple(() =>
                {
                    Assert.That(result.Success, Is.True, result.Failure);
                    Assert.That(result.Data!.Length, Is.LessThanOrEqualTo(F2WireLimits.MaxMessageBytes));
                    // WorstVisible(ships)[0] is the first entity, the same one Pack treats as
                    // owner.
                    Assert.That(result.Message!.WorldSnapshot.Entities.Any(entity =>
                            entity.EntityId == WorstVisible(ships)[0].Key.Id), Is.True,
                        "владелец не уступает месту");
                    // All ten departures must appear, split between entity and asteroid removals.
                    Assert.That(result.Message.WorldSnapshot.RemovedEntityIds.Count
                        + result.Message.WorldSnapshot.RemovedAsteroidIds.Count, Is.EqualTo(10));
                });
                // Logs packed and companion sizes per case to the test output.
                TestContext.WriteLine($"after-s3/{ships:D2}-ships/{(f2 ? "f2" : "base")}/{(longId ? "id128" : "full")}: "
                    + $"{result.Data!.Length} B; companion {result.Companion?.CalculateSize() ?? 0} B");
            }
        }

        /// <summary>
        /// Searches for the remote hull padding at which a message holding the owner, the padded
        /// remote and the context is exactly target bytes long. The header matches what Pack sends
        /// for tick 100.
        /// </summary>
        private static (IReadOnlyList<ALRALOR.Server.Network.VisibleSnapshotObject> visible,
            ControlContextProto context) B0Fixture(int target)
        {
            var context = new ControlContextProto
            { SessionGeneration = "s", Version = 1, ShipInstanceId = "personal:primary:1" };
            var owner = Ship(1);
            // Binary search over padding in [1, target]. Larger padding never makes the message
            // smaller, so the halves can be discarded.
            for (int lo = 1, hi = target; lo <= hi;)
            {
                int pad = lo + (hi - lo) / 2;
                var remote = Ship(2, pad, 10);
                var snapshot = new WorldSnapshotProto
                { Tick = 100, TimestampMs = 3_300, SectorId = 1, SpeedOfLightMps = 300,
                  Entities = { owner.Entity, remote.Entity } };
                int size = new ServerMessageProto { WorldSnapshot = snapshot,
                    ControlContext = context.Clone() }.CalculateSize();
                // Only an exact size ends the search. Varint length prefixes can skip sizes, hence
                // the exception after the loop.
                if (size == target) return ([owner, remote], context);
                if (size < target) lo = pad + 1; else hi = pad - 1;
            }
            throw new System.InvalidOperationException($"Не удалось собрать Б0 fixture {target} B");
        }

        /// <summary>
        /// Base sizes of 1082 and 1083 bytes still fit the remote ship, while 1084 pushes it out.
        /// The owner and its F2 flight block must survive in every case.
        /// </summary>
        [TestCase(1082, true)]
        [TestCase(1083, true)]
        [TestCase(1084, false)]
        public void P9_B0BoundaryNeverDisplacesOwnerOrFlight(
            int attemptedBaseBytes, bool remoteIncluded)
        {
            var fixture = B0Fixture(attemptedBaseBytes);
            var owner = Pack(fixture.visible, new ALRALOR.Server.Network.ClientStateHistory(), 100,
                fixture.context, new F2OwnerBlocks { Flight = WorstFlight(),
                    Readout = WorstReadout(16) },
                PackingConnection(fixture.context));
            Assert.Multiple(() =>
            {
                Assert.That(owner.Success, Is.True, owner.Failure);
                Assert.That(owner.Message!.WorldSnapshot.Entities.Any(entity =>
                    entity.EntityId == 1), Is.True);
                Assert.That(owner.Message.WorldSnapshot.Entities.Any(entity =>
                        entity.EntityId == 2), Is.EqualTo(remoteIncluded),
                    $"попытка базы {attemptedBaseBytes} B");
                Assert.That(owner.Message.WorldSnapshot.OwnerF2Flight, Is.Not.Null,
                    "зарезервированные 63 Б не занимают чужие объекты");
                Assert.That(owner.Data!.Length, Is.LessThanOrEqualTo(F2WireLimits.MaxMessageBytes));
            });
        }

        /// <summary>
        /// The owner id passed is 1, but only ship 2 is visible. Packing must fail with no data and
        /// a message naming owner entity 1.
        /// </summary>
        [Test]
        public void P9_MissingOwnerIsExplicitPackingFailure()
        {
            var context = new ControlContextProto
            { SessionGeneration = "s", Version = 1, ShipInstanceId = "x" };
            var result = WorldSnapshotPacker.Pack([Ship(2)], 1, 1, 1, 1,
                300, context, new ALRALOR.Server.Network.ClientStateHistory(), null, PackingConnection(context));
            Assert.Multiple(() =>
            {
                Assert.That(result.Success, Is.False);
                Assert.That(result.Data, Is.Null);
                Assert.That(result.Failure, Does.Contain("owner entity 1"));
            });
        }

    }
}
