/*
 * These tests pin down how MessageProcessor handles its single inbound queue. ProcessMessage and
 * EnqueueDisconnect, whether called on the processor or on the UdpServer, only add items to the
 * queue, and InboundQueueDepth counts what is waiting. UpdateAsync then drains the queue in
 * enqueue order, raising OnClientAck and OnClientDisconnect as each item is applied. Every test
 * gets a fresh server, connection manager, world and processor from Setup, subscribes handlers
 * that record what they see when an event fires, enqueues a sequence of items and then checks the
 * observed order and state after one or more drains.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using Google.Protobuf;
using Microsoft.Extensions.Logging.Abstractions;
using NUnit.Framework;
using ALRALOR.Server.Network;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.Network;
using ALRALOR.Shared.Proto;

namespace ALRALOR.Shared.Tests.Server
{
    /// <summary>
    /// Характеристика транспортной очереди: после того как сообщение поставлено в очередь,
    /// КОГДА его обработают и что при этом происходит. Очередь одна и общая на всех клиентов;
    /// дренаж идёт в MessageProcessor.UpdateAsync и ничем не ограничен: за один вызов уходит
    /// ВЕСЬ накопленный пакет, сообщение от клиента Б не чередуется с flood'ом клиента А.
    ///
    /// — disconnect, поставленный ПОЗЖЕ handshake'а того же endpoint'а, отрабатывает ПОСЛЕ него
    ///   (<c>HandshakeThenDisconnect_SameEndpoint_HandshakeAppliedFirst</c>);
    /// — disconnect, поставленный РАНЬШЕ handshake'а, применяется ДО него
    ///   (<c>DisconnectThenHandshake_SameEndpoint_DisconnectAppliedFirst</c>);
    /// — при чередовании нескольких endpoint'ов глобальный порядок постановки сохраняется
    ///   (<c>InterleavedEndpoints_GlobalEnqueueOrderPreserved</c>);
    /// — disconnect, поставленный через <c>UdpServer.EnqueueDisconnect</c>, держит тот же
    ///   FIFO-порядок с handshake'ом
    ///   (<c>TransportDisconnect_ViaUdpServerEvent_KeepsFifoOrderWithHandshake</c>);
    /// — пакет, поставленный во время дренажа, уходит в ТОТ ЖЕ UpdateAsync
    ///   (<c>MessageEnqueuedDuringDrain_ProcessedInSameUpdate</c>).
    /// </summary>
    [TestFixture]
    public class TransportQueueCharacterizationTests
    {
        /// <summary>
        /// Rebuilt by Setup before every test and released by TearDown, so no queue contents,
        /// connections or entities carry over between tests.
        /// </summary>
        private UdpServer _udp;
        private ConnectionManager _cm;
        private GameWorld _world;
        private MessageProcessor _processor;

        [SetUp]
        public void Setup()
        {
            _udp = new UdpServer(0, NullLogger<UdpServer>.Instance, IPAddress.Loopback);
            _cm = new ConnectionManager(NullLogger<ConnectionManager>.Instance, null, null);
            _world = new GameWorld(5000f, 1f / 60f, true);
            // The processor is given the same connection manager, world and UdpServer that the
            // tests inspect, so its effects show up in `_cm.GetClient` and `_world.GetEntityById`,
            // and disconnects enqueued through `_udp` reach its queue.
            _processor = new MessageProcessor(
                NullLogger<MessageProcessor>.Instance, _cm, _world, _udp,
                false, 4096, null, false, false,
                null, null, null, null, null, null,
                true, null, null, null, null,
                true, null, null);
        }

        [TearDown]
        public void TearDown()
        {
            // Disposes the server and tears down the world so sockets and entities do not outlive
            // the test.
            _udp.Dispose();
            _world.TearDown();
        }

        private static byte[] ConnReqBytes()
        {
            // Builds a message with only ConnectionRequest set, and every call yields the same
            // handshake payload; the tests tell clients apart by endpoint, not by this content.
            return new ClientMessageProto
            {
                ConnectionRequest = new ConnectionRequestProto
                {
                    PlayerName = "CharPilot",
                    Version = "0.15.0",
                    ProtocolVersion = 31u,
                    TransportType = "websocket",
                },
            }.ToByteArray();
        }

        private static byte[] AckBytes(uint sequenceMarker)
        {
            // The marker is stored as LastReceivedTick and comes back as the second argument of
            // OnClientAck, which lets tests tag each ack and check the order of acks, for example
            // AckBytes(3) shows up as "M3".
            return new ClientMessageProto
            {
                Ack = new ClientAckProto { LastReceivedTick = sequenceMarker },
            }.ToByteArray();
        }

        private byte[] ThrustInputBytes(uint clientId, params (float Thrust, float Torque, ulong Sequence)[] frames)
        {
            var input = new PlayerInputProto { ClientId = clientId };
            // Each tuple becomes one InputFrameProto in argument order, so the last tuple is the
            // last frame of the message; Torque is written to TorqueFraction, which the batch test
            // reads back as Yaw_Input.
            foreach (var frame in frames)
            {
                input.Inputs.Add(new InputFrameProto
                {
                    SequenceNumber = frame.Sequence,
                    ControlState = new ControlStateProto { Thrust = frame.Thrust, TorqueFraction = frame.Torque },
                    FlightAssist = false,
                });
            }

            // ControlContext is cloned from the live connection for this clientId, and is null if
            // the manager has no such client or context.
            return new ClientMessageProto
            {
                ControlContext = _cm.GetClient(clientId)?.ControlContext?.Clone(),
                PlayerInput = input,
            }.ToByteArray();
        }

        /// <summary>
        /// Endpoints differ only by port, and each test uses its own ports, so
        /// `_cm.GetClient(endpoint)` tells the clients of one test apart.
        /// </summary>
        private static IPEndPoint Ep(int port) => new IPEndPoint(IPAddress.Loopback, port);

        private async Task<(ClientConnection Connection, GameEntity Entity)> AcceptAsync(IPEndPoint endpoint)
        {
            // A handshake takes effect only after a drain, so UpdateAsync is needed before the
            // connection can be looked up.
            await _processor.ProcessMessage(ConnReqBytes(), endpoint);
            await _processor.UpdateAsync();

            var connection = _cm.GetClient(endpoint);
            Assert.That(connection, Is.Not.Null, "рукопожатие должно принять соединение");
            Assert.That(connection!.EntityId, Is.Not.Null, "рукопожатие должно создать entity");

            // The entity index is EntityId minus one, for example EntityId 1 is looked up as
            // GetEntityById(0).
            var entity = _world.GetEntityById((int)connection.EntityId!.Value - 1);
            Assert.That(entity, Is.Not.Null, "entity принятого клиента должна быть жива");
            return (connection, entity);
        }

        /// <summary>
        /// Shared by the processor-path and UdpServer-path tests: `enqueueDisconnect` chooses which
        /// API enqueues the disconnect.
        /// </summary>
        private async Task AssertHandshakeAppliedBeforeDisconnectAsync(IPEndPoint endpoint, Action<IPEndPoint> enqueueDisconnect)
        {
            bool? connectionExistedAtDisconnect = null;
            bool? connectionAcceptedAtDisconnect = null;
            // Captures state at the moment the disconnect is applied. If the disconnect ran before
            // the handshake, existed would be false; if the event never fired, both stay null. In
            // either case the Is.True checks below fail.
            _processor.OnClientDisconnect += ep =>
            {
                var connection = _cm.GetClient(ep);
                connectionExistedAtDisconnect = connection != null;
                connectionAcceptedAtDisconnect = connection?.IsAccepted;
            };

            // Handshake and disconnect are both enqueued before a single drain, so only their
            // position in the queue decides the outcome.
            await _processor.ProcessMessage(ConnReqBytes(), endpoint);
            enqueueDisconnect(endpoint);
            await _processor.UpdateAsync();

            Assert.That(connectionExistedAtDisconnect, Is.True,
                "handshake обязан примениться ДО disconnect'а того же endpoint (общая FIFO-очередь)");
            Assert.That(connectionAcceptedAtDisconnect, Is.True,
                "к моменту disconnect'а соединение уже принято рукопожатием");
        }

        [Test]
        public Task HandshakeThenDisconnect_SameEndpoint_HandshakeAppliedFirst()
        {
            // Disconnect enqueued through MessageProcessor.EnqueueDisconnect.
            return AssertHandshakeAppliedBeforeDisconnectAsync(Ep(41101), ep => _processor.EnqueueDisconnect(ep));
        }

        [Test]
        public async Task DisconnectThenHandshake_SameEndpoint_DisconnectAppliedFirst()
        {
            var endpoint = Ep(41102);
            bool? connectionExistedAtDisconnect = null;
            // Records only whether a connection exists when the disconnect is applied; here it
            // must be false because the handshake is still queued.
            _processor.OnClientDisconnect += ep => connectionExistedAtDisconnect = _cm.GetClient(ep) != null;
            // A NetworkGameLoop is built on the shared world, server, manager and processor, and
            // the instance itself is discarded.
            _ = new NetworkGameLoop(NullLogger<NetworkGameLoop>.Instance, _world, _udp, _cm, _processor, 30f, 30f, null);

            _processor.EnqueueDisconnect(endpoint);
            await _processor.ProcessMessage(ConnReqBytes(), endpoint);
            await _processor.UpdateAsync();

            Assert.That(connectionExistedAtDisconnect, Is.False,
                "disconnect обязан отработать ДО поставленного позже рукопожатия (порядок постановки сохраняется)");
            Assert.That(_cm.GetClient(endpoint), Is.Not.Null,
                "рукопожатие, поставленное после disconnect'а, применяется последним и создаёт соединение");
        }

        [Test]
        public async Task InterleavedEndpoints_GlobalEnqueueOrderPreserved()
        {
            var epA = Ep(41111);
            var epB = Ep(41112);
            var epC = Ep(41113);
            // Registers the three endpoints with the manager so their acks find a connection; the
            // ack-after-disconnect test shows that an ack without a connection raises no event.
            _cm.UpdateClient(epA);
            _cm.UpdateClient(epB);
            _cm.UpdateClient(epC);

            var observed = new List<string>();
            _processor.OnClientAck += (_, marker) => observed.Add($"M{marker}");
            _processor.OnClientDisconnect += ep => observed.Add($"D{ep.Port}");

            // Enqueue order is A1, B2, disconnect C, A3, C4, disconnect A, B5. The expected list
            // is exactly this order, so the ack from C after C's disconnect and the ack from B
            // after A's disconnect still run in their queued positions.
            await _processor.ProcessMessage(AckBytes(1), epA);
            await _processor.ProcessMessage(AckBytes(2), epB);
            _processor.EnqueueDisconnect(epC);
            await _processor.ProcessMessage(AckBytes(3), epA);
            await _processor.ProcessMessage(AckBytes(4), epC);
            _processor.EnqueueDisconnect(epA);
            await _processor.ProcessMessage(AckBytes(5), epB);
            await _processor.UpdateAsync();

            Assert.That(observed, Is.EqualTo(new[]
            {
                "M1", "M2", $"D{epC.Port}", "M3", "M4", $"D{epA.Port}", "M5",
            }), "общая FIFO-очередь сохраняет глобальный порядок постановки при чередовании клиентов");
        }

        [Test]
        public Task TransportDisconnect_ViaUdpServerEvent_KeepsFifoOrderWithHandshake()
        {
            // Same check as the processor path, but the disconnect enters through
            // UdpServer.EnqueueDisconnect, which lands in the same queue as the handshake.
            return AssertHandshakeAppliedBeforeDisconnectAsync(Ep(41103), ep => _udp.EnqueueDisconnect(ep));
        }

        [Test]
        public async Task AckAfterDisconnect_SameEndpoint_FindsNoConnection_EmitsNothing()
        {
            _ = new NetworkGameLoop(NullLogger<NetworkGameLoop>.Instance, _world, _udp, _cm, _processor, 30f, 30f, null);
            var endpoint = Ep(41104);
            // Accepting first drains the handshake, so when the ack subscription is added below it
            // sees only events from the second drain.
            var (connection, _) = await AcceptAsync(endpoint);

            var ackingClientIds = new List<uint>();
            _processor.OnClientAck += (clientId, _) => ackingClientIds.Add(clientId);

            // The disconnect is queued before the ack, so by the time the ack is applied the
            // connection is already removed and OnClientAck is not raised.
            _udp.EnqueueDisconnect(endpoint);
            await _processor.ProcessMessage(AckBytes(42), endpoint);
            await _processor.UpdateAsync();

            Assert.That(_cm.GetClient(endpoint), Is.Null, "disconnect снял соединение");
            Assert.That(ackingClientIds, Is.Empty,
                $"Ack, поставленный ПОСЛЕ disconnect'а, обязан не найти соединения и не эмитить событие " +
                $"(в частности — от имени clientId={connection.ClientId}, принятого рукопожатием)");
        }

        [Test]
        public async Task UpdateAsync_DrainsEntireQueueInOneCall_NoPerClientBudget()
        {
            const int messageCount = 64;
            var endpoint = Ep(41121);
            // A single registered endpoint isolates the drain size from any per-client effects.
            _cm.UpdateClient(endpoint);

            int handled = 0;
            _processor.OnClientAck += (_, _) => handled++;

            for (uint i = 0; i < messageCount; i++)
            {
                await _processor.ProcessMessage(AckBytes(i), endpoint);
            }

            // All 64 messages are still waiting, which shows ProcessMessage only enqueues.
            Assert.That(_processor.InboundQueueDepth, Is.EqualTo(messageCount));

            // One call handles all 64, leaving depth 0.
            await _processor.UpdateAsync();

            Assert.That(handled, Is.EqualTo(messageCount),
                "текущий дренаж не ограничен бюджетом на клиента — за один UpdateAsync уходит вся очередь");
            Assert.That(_processor.InboundQueueDepth, Is.Zero, "после дренажа очередь пуста");
        }

        [Test]
        public async Task SingleClientFlood_DrainedWhole_StarvesNothing_ByAbsenceOfBudget()
        {
            var noisy = Ep(41131);
            var quiet = Ep(41132);
            _cm.UpdateClient(noisy);
            _cm.UpdateClient(quiet);
            var noisyConn = _cm.GetClient(noisy);
            var quietConn = _cm.GetClient(quiet);

            var order = new List<uint>();
            _processor.OnClientAck += (clientId, _) => order.Add(clientId);

            // 100 acks from the noisy client are queued before the single quiet ack, so strict
            // FIFO puts the quiet client's ack at position 101, the last index.
            for (uint i = 0; i < 100; i++)
            {
                await _processor.ProcessMessage(AckBytes(i), noisy);
            }
            await _processor.ProcessMessage(AckBytes(999), quiet);
            await _processor.UpdateAsync();

            Assert.That(order.Count, Is.EqualTo(101), "бюджета на клиента нет: весь flood уходит за один тик");
            Assert.That(order[order.Count - 1], Is.EqualTo(quietConn.ClientId),
                "порядок — строго FIFO постановки, тихий клиент обслуживается последним, а не в чередовании");
            Assert.That(order[0], Is.EqualTo(noisyConn.ClientId));
        }

        [Test]
        public async Task MessageEnqueuedDuringDrain_ProcessedInSameUpdate()
        {
            var endpoint = Ep(41133);
            _cm.UpdateClient(endpoint);

            var seen = new List<ulong>();
            bool alreadyReentered = false;
            // The handler enqueues marker 2 while marker 1 is being applied. The call is not
            // awaited because it runs inside a synchronous handler. The flag stops a second
            // enqueue if marker 1 were ever seen again.
            _processor.OnClientAck += (unusedClientId, marker) =>
            {
                seen.Add(marker);
                if (marker == 1 && !alreadyReentered)
                {
                    alreadyReentered = true;
                    _processor.ProcessMessage(AckBytes(2), endpoint);
                }
            };

            await _processor.ProcessMessage(AckBytes(1), endpoint);
            await _processor.UpdateAsync();

            // Expected {1, 2} from one UpdateAsync: the drain keeps going until the queue is
            // empty, including items added during it.
            Assert.That(seen, Is.EqualTo(new uint[] { 1, 2 }),
                "поставленное во время дренажа сообщение уходит в ТОМ ЖЕ UpdateAsync, а не на следующем тике");
            Assert.That(_processor.InboundQueueDepth, Is.Zero);
        }

        [Test]
        public async Task PlayerInputBatch_InOneTick_LatestWins_AppliedFromLastMessage()
        {
            var endpoint = Ep(41134);
            var (connection, entity) = await AcceptAsync(endpoint);

            // Three PlayerInput messages are applied in one drain: sequences 11, 12, and then a
            // two-frame batch 13, 14. Only the final frame (thrust 1, torque 0.75, sequence 14)
            // must be reflected in the entity and the connection.
            await _processor.ProcessMessage(ThrustInputBytes(connection.ClientId, (0.25f, 0.1f, 11UL)), endpoint);
            await _processor.ProcessMessage(ThrustInputBytes(connection.ClientId, (0.5f, -0.2f, 12UL)), endpoint);
            await _processor.ProcessMessage(ThrustInputBytes(connection.ClientId, (0.4f, -0.6f, 13UL), (1f, 0.75f, 14UL)), endpoint);
            await _processor.UpdateAsync();

            Assert.That(entity.controlState.Thrust, Is.EqualTo(1.00f).Within(1e-6f),
                "ControlState.Thrust берётся от последнего кадра последнего PlayerInput тика");
            Assert.That(entity.controlState.Yaw_Input, Is.EqualTo(0.75f).Within(1e-6f),
                "ControlState.Yaw_Input берётся от последнего кадра последнего PlayerInput тика");
            Assert.That(entity.flightAssist.LastPilotThrust, Is.EqualTo(1.00f).Within(1e-6f),
                "латч pilot intent тоже обновлён последним кадром");
            Assert.That(connection.LastProcessedSequence, Is.EqualTo(14u),
                "подтверждается sequence ПОСЛЕДНЕГО КАДРА последнего сообщения (reconciliation), а не первого кадра того же батча (13) и не предыдущего сообщения (12)");
        }

        [Test]
        public void ThrowingAckHandler_DoesNotAbortDrain_DepthReturnsToZero()
        {
            var endpoint = Ep(41191);
            _cm.UpdateClient(endpoint);

            var seen = new List<ulong>();
            // Marker 1 throws after being recorded. Markers 2 and 3 must still reach the handler,
            // and depth must end at 0, not stay at 2.
            _processor.OnClientAck += (_, marker) =>
            {
                seen.Add(marker);
                if (marker == 1)
                {
                    throw new InvalidOperationException("отравленное сообщение");
                }
            };

            // A synchronous test with Assert.DoesNotThrowAsync checks that no exception from the
            // handler escapes ProcessMessage or UpdateAsync.
            Assert.DoesNotThrowAsync(async () =>
            {
                await _processor.ProcessMessage(AckBytes(1), endpoint);
                await _processor.ProcessMessage(AckBytes(2), endpoint);
                await _processor.ProcessMessage(AckBytes(3), endpoint);
                await _processor.UpdateAsync();
            }, "исключение обработчика не должно выходить наружу из дренажа");

            Assert.That(seen, Is.EqualTo(new uint[] { 1, 2, 3 }),
                "сообщения после отравленного обязаны быть обработаны в том же тике");
            Assert.That(_processor.InboundQueueDepth, Is.Zero,
                "depth обязан вернуться к нулю — иначе cap забьётся и входящий тракт умрёт");
        }

        [Test]
        public void ThrowingDisconnectHandler_DoesNotAbortDrain_DepthReturnsToZero()
        {
            var endpoint = Ep(41192);
            _cm.UpdateClient(endpoint);

            var acks = new List<ulong>();
            // Every disconnect handler throws. The ack with marker 7, queued after the disconnect,
            // is still expected to be delivered in the same drain.
            _processor.OnClientDisconnect += _ => throw new InvalidOperationException("плохой обработчик disconnect'а");
            _processor.OnClientAck += (_, marker) => acks.Add(marker);

            Assert.DoesNotThrowAsync(async () =>
            {
                _processor.EnqueueDisconnect(endpoint);
                await _processor.ProcessMessage(AckBytes(7), endpoint);
                await _processor.UpdateAsync();
            }, "исключение обработчика disconnect'а не должно выходить наружу из дренажа");

            Assert.That(acks, Is.EqualTo(new uint[] { 7 }),
                "сообщение после упавшего disconnect-обработчика обязано быть обработано");
            Assert.That(_processor.InboundQueueDepth, Is.Zero);
        }

        [Test]
        public async Task Reconnect_AfterDrainedDisconnect_CreatesFreshEntity_NoGhost()
        {
            _ = new NetworkGameLoop(NullLogger<NetworkGameLoop>.Instance, _world, _udp, _cm, _processor, 30f, 30f, null);
            var endpoint = Ep(41141);

            // First life: handshake and drain create a connection with an entity.
            await _processor.ProcessMessage(ConnReqBytes(), endpoint);
            await _processor.UpdateAsync();

            var first = _cm.GetClient(endpoint);
            Assert.That(first, Is.Not.Null);
            var firstEntityId = first.EntityId;
            Assert.That(firstEntityId, Is.Not.Null);

            // The drained disconnect must remove both the connection and its entity, checked by
            // the lookup with the same EntityId-minus-one index.
            _processor.EnqueueDisconnect(endpoint);
            await _processor.UpdateAsync();

            Assert.That(_cm.GetClient(endpoint), Is.Null, "после дренажа disconnect'а соединение снято");
            Assert.That(_world.GetEntityById((int)firstEntityId!.Value - 1), Is.Null,
                "entity прошлого соединения уничтожена");

            // A second handshake from the same endpoint must produce a new accepted connection
            // with a different ClientId and a live entity, not bring back the removed one.
            await _processor.ProcessMessage(ConnReqBytes(), endpoint);
            await _processor.UpdateAsync();

            var second = _cm.GetClient(endpoint);
            Assert.That(second, Is.Not.Null, "повторное соединение того же клиента принимается");
            Assert.That(second!.IsAccepted, Is.True);
            Assert.That(second.ClientId, Is.Not.EqualTo(first.ClientId),
                "reconnect получает новый clientId, а не воскрешает прежний");
            Assert.That(second.EntityId, Is.Not.Null);
            Assert.That(_world.GetEntityById((int)second.EntityId!.Value - 1), Is.Not.Null,
                "у нового соединения живая entity");
        }
    }
}
