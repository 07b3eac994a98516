/*
 * Drives UdpServer's outbound path through an attached WebSocketRelay into a fake WebSocket whose
 * sends block on a gate, so later messages queue up behind one held send. The first test queues
 * control contexts, field checkpoints and snapshots behind that blocked send, then opens the gate
 * and checks which messages arrive and in what order. The second test checks that snapshot kinds
 * hand their exact byte array to the outbound tap and the socket. Both tests use a bounded poll
 * and read back what the fake socket received.
 */
using System.Net;
using System.Net.WebSockets;
using System.Linq;
using ALRALOR.Server.Network;
using ALRALOR.Shared.Fields;
using ALRALOR.Shared.Proto;
using ALRALOR.Shared.Tests.Fields;
using Google.Protobuf;
using Microsoft.Extensions.Logging.Abstractions;
using NUnit.Framework;

namespace ALRALOR.Shared.Tests.Server;

using Math = System.Math;

[TestFixture]
public sealed class DynamicFieldFunnelTests
{

    /// <summary>
    /// Once released, the socket must receive exactly five messages: the initial context, the
    /// version 2 context, one checkpoint, and the two snapshots.
    /// </summary>
    [Test]
    public async Task ProductionFunnelUsesCheckpointLane()
    {
        using var udp = new UdpServer(0, NullLogger<UdpServer>.Instance, IPAddress.Loopback);
        using var relay = new WebSocketRelay(
            NullLogger<WebSocketRelay>.Instance, udp, 8080);
        var endpoint = new IPEndPoint(IPAddress.Loopback, 50097);
        using var socket = new GatedSocket();
        udp.AttachWebSocketRelay(relay);
        relay.RegisterEndpointForTest(endpoint, socket);
        var runtime = DynamicFieldFixture.Runtime();
        var binding = new SimulationClock(0).Binding;
        Assert.That(udp.TrySendPreparedControl(
            DynamicFieldSyncTests.Initial(runtime).ToByteArray(), endpoint), Is.True);
        try
        {
            // The first control message is now blocked inside the socket's send, so everything
            // sent after it stays queued on the server side.
            await Wait(() => Volatile.Read(in socket.Entered) == 1);
            foreach (ulong tick in new ulong[] { 30UL, 60UL, 90UL })
                await udp.SendAsync(FieldCheckpointWire.Build(
                    DynamicFieldSyncTests.Context(1), runtime, binding, tick).ToByteArray(),
                    endpoint, OutboundKind.FieldCheckpoint, false);
            Assert.That(udp.TrySendPreparedControl(
                DynamicFieldSyncTests.Initial(runtime, 2).ToByteArray(), endpoint), Is.True);
            // This checkpoint uses context 1 after version 2 has already been sent.
            await udp.SendAsync(FieldCheckpointWire.Build(
                DynamicFieldSyncTests.Context(1), runtime, binding, 120).ToByteArray(),
                endpoint, OutboundKind.FieldCheckpoint, false);
            foreach (ulong tick in new ulong[] { 120UL, 150UL, 180UL })
                await udp.SendAsync(FieldCheckpointWire.Build(
                    DynamicFieldSyncTests.Context(2), runtime, binding, tick).ToByteArray(),
                    endpoint, OutboundKind.FieldCheckpoint, false);
            await udp.SendAsync(new ServerMessageProto
                { PlayerSessionSnapshot = new PlayerSessionSnapshotProto() }.ToByteArray(),
                endpoint, OutboundKind.SessionSnapshot, false);
            await udp.SendAsync(new ServerMessageProto
                { WorldSnapshot = new WorldSnapshotProto() }.ToByteArray(),
                endpoint, OutboundKind.Snapshot, false);
            // Opening the gate lets the held send finish and the queued messages drain.
            socket.Gate.TrySetResult();

            await Wait(() => socket.Copy().Length == 5);
            var sent = socket.Copy();
            Assert.That(sent[1].ContextConfig.ControlContext.Version, Is.EqualTo(2));
            // Of all the queued checkpoints, only the tick 180 one under context 2 may reach the
            // socket, and it must sit between the new context and the snapshots.
            Assert.That(sent[2].FieldCheckpoint.SampleTick, Is.EqualTo(180));
            Assert.That(sent[2].ControlContext,
                Is.EqualTo(FieldCheckpointWire.Ordinary(
                    DynamicFieldSyncTests.Context(2))));
            Assert.That(sent[3].PlayerSessionSnapshot, Is.Not.Null);
            Assert.That(sent[4].WorldSnapshot, Is.Not.Null);
            // A value of 1 shows the relay never started a second send while one was still
            // awaiting the gate.
            Assert.That(socket.MaxConcurrent, Is.EqualTo(1));
        }
        finally
        {
            // Releases the gate even when an assertion fails, so no send stays blocked past the
            // test.
            socket.Gate.TrySetResult();
        }
    }

    [TestCase(OutboundKind.Snapshot)]
    [TestCase(OutboundKind.SessionSnapshot)]
    public async Task SnapshotLanesForwardOpaqueBytesWithoutReclassification(
        OutboundKind kind)
    {
        using var udp = new UdpServer(0, NullLogger<UdpServer>.Instance, IPAddress.Loopback);
        using var relay = new WebSocketRelay(
            NullLogger<WebSocketRelay>.Instance, udp, 8080);
        var endpoint = new IPEndPoint(IPAddress.Loopback, 50098);
        using var socket = new GatedSocket();
        udp.AttachWebSocketRelay(relay);
        relay.RegisterEndpointForTest(endpoint, socket);
        // A single byte that is never parsed, so the test needs no valid message to check
        // pass-through.
        byte[] payload = { 255 };
        byte[]? tapped = null;
        udp.OutboundTap = (bytes, _) => tapped = bytes;

        socket.Gate.TrySetResult();
        await udp.SendAsync(payload, endpoint, kind, false);
        await Wait(() => socket.CopyBytes().Length == 1);
        // SameAs requires the tap to get the caller's array itself, not a copy.
        Assert.That(tapped, Is.SameAs(payload));
        Assert.That(socket.CopyBytes().Single(), Is.EqualTo(payload));
    }

    private static async Task Wait(Func<bool> condition)
    {
        // Polls up to 600 times with a 5 ms delay, so it waits at least about 3 seconds, then
        // asserts once more so a timeout fails with a message.
        for (int n = 0; n < 600 && !condition(); n++) await Task.Delay(5);
        Assert.That(condition(), Is.True, "Ограниченное ожидание настоящего sender");
    }

    /// <summary>
    /// Stands in for a client WebSocket: it reports itself open, holds every send until Gate
    /// completes, and records each delivered payload.
    /// </summary>
    private sealed class GatedSocket : WebSocket
    {
        private readonly List<byte[]> delivered = [];
        /// <summary>
        /// RunContinuationsAsynchronously keeps TrySetResult from running the waiting senders'
        /// continuations on the caller's thread.
        /// </summary>
        internal readonly TaskCompletionSource Gate = new(
            TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Entered counts started sends, Active counts sends now in progress, and MaxConcurrent
        /// keeps the highest Active seen.
        /// </summary>
        internal int Entered, Active, MaxConcurrent;
        public override WebSocketState State => WebSocketState.Open;
        public override WebSocketCloseStatus? CloseStatus => null;
        public override string? CloseStatusDescription => null;
        public override string? SubProtocol => null;
        /// <summary>
        /// Abort and Dispose complete the gate so a pending send can finish when the socket is torn
        /// down.
        /// </summary>
        public override void Abort() => Gate.TrySetResult();
        public override void Dispose() => Gate.TrySetResult();
        public override Task CloseAsync(WebSocketCloseStatus status,
            string? reason, CancellationToken ct) => Task.CompletedTask;
        public override Task CloseOutputAsync(WebSocketCloseStatus status,
            string? reason, CancellationToken ct) => Task.CompletedTask;
        public override Task<WebSocketReceiveResult> ReceiveAsync(
            ArraySegment<byte> buffer, CancellationToken ct) =>
            throw new NotSupportedException();
        public override async Task SendAsync(ArraySegment<byte> bytes,
            WebSocketMessageType type, bool end, CancellationToken ct)
        {
            int active = Interlocked.Increment(ref Active);
            MaxConcurrent = Math.Max(MaxConcurrent, active);
            Interlocked.Increment(ref Entered);
            try
            {
                await Gate.Task.WaitAsync(ct);
                // The segment is copied because the sender may reuse its buffer. The lock guards
                // against CopyBytes reading the list at the same time.
                lock (delivered) delivered.Add(bytes.ToArray());
            }
            finally { Interlocked.Decrement(ref Active); }
        }
        internal byte[][] CopyBytes() { lock (delivered) return delivered.ToArray(); }
        /// <summary>
        /// Parses each delivered payload as a ServerMessageProto. Use CopyBytes for payloads that
        /// are not valid messages.
        /// </summary>
        internal ServerMessageProto[] Copy() => CopyBytes()
            .Select(bytes => ServerMessageProto.Parser.ParseFrom(bytes)).ToArray();
    }
}
