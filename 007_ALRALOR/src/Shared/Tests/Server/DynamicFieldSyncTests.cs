/*
 * Tests and a measuring harness for dynamic field checkpoints. The tests check that the schedule
 * emits every 30 ticks after its start tick and stays silent for static environments. They check
 * that encoded checkpoints fit a fixed-plus-per-record size envelope, and that malformed,
 * duplicate or stale checkpoints are refused without touching the receiver's reconciliation state.
 * MeasureCadence pushes real traffic through an OutboundQueue into CadenceSink, which parses each
 * message, stamps it with a delivery step and holds it until the loop delivers it to the receiver.
 * The loop also corrupts the receiver's dataset and records recovery, error, delay and byte
 * figures as rows that the trace test prints as JSON.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Text.Json;
using Google.Protobuf;
using NUnit.Framework;
using ALRALOR.Network.F2;
using ALRALOR.Server.Network;
using ALRALOR.Shared.Fields;
using ALRALOR.Shared.Network;
using ALRALOR.Shared.PowerThermal.Flight;
using ALRALOR.Shared.Proto;
using ALRALOR.Shared.Tests.Fields;

namespace ALRALOR.Shared.Tests.Server;

using Math = System.Math;

[TestFixture]
public sealed class DynamicFieldSyncTests
{
    /// <summary>
    /// Every field except Version is fixed, so two contexts built here differ only by version; the
    /// "context" fault case relies on that.
    /// </summary>
    internal static ControlContextProto Context(ulong version = 1)
        => new()
        {
            SessionGeneration = "session",
            Version = version,
            ShipInstanceId = "ship",
            SectorId = 1
        };
    /// <summary>
    /// Builds the initial message from a sector 1 config, an empty location config and a clock
    /// binding at tick 0; staging this message yields the prepared receiver used by the receive
    /// tests.
    /// </summary>
    internal static ServerMessageProto Initial(SectorEnvironmentRuntime runtime, ulong version = 1)
        => ContextEnvironmentWire.Build(
            Context(version),
            new SectorConfigProto { SectorId = 1 },
            new LocationConfigProto(),
            new SimulationClock(0).Binding,
            runtime);
    [Test]
    public void Every30TicksWithoutHashChange()
    {
        var schedule = new DynamicFieldCheckpointSchedule(
            DynamicFieldFixture.Runtime(1, true),
            new SimulationClock(0).Binding);
        // With start 100, the first checkpoint is sampled at 130 and then every 30 ticks. Up to
        // 108100 that gives (108100 - 100) / 30 = 3600 checkpoints, the last at 130 + 30 × 3599 =
        // 108100.
        schedule.Start(100);
        var ticks = new List<ulong>();
        for (ulong tick = 100; tick <= 108_100; tick++)
            if (schedule.TryBuild(Context(), tick, out var message))
            {
                ticks.Add(message.FieldCheckpoint.SampleTick);
                // Each single-record checkpoint must decode to the oracle state at tick / 30
                // seconds, so this binding maps 30 ticks to one second from tick 0.
                DynamicFieldFixture.AssertState(
                    FieldCheckpointWire.Read(message.FieldCheckpoint.Fields.Single()),
                    DynamicFieldFixture.Oracle(0, tick / 30.0));
            }

        Assert.That(ticks.Count, Is.EqualTo(3600));
        Assert.That(ticks.First(), Is.EqualTo(130));
        Assert.That(ticks.Last(), Is.EqualTo(108_100));
        // Pairs each tick with its successor, so every gap must be exactly 30.
        Assert.That(ticks.Zip(ticks.Skip(1), (a, b) => b - a), Is.All.EqualTo(30));
    }

    [TestCase(false)]
    [TestCase(true)]
    public void StaticAndZeroAmplitudeSendNothing(bool harmonic)
    {
        // The config is copied so the edited drift affects only the runtime created from it.
        var config = DynamicFieldFixture.Runtime(1, false).ConfigCopy();
        // The harmonic case swaps in a HarmonicTranslation with the given arguments; in both cases
        // TryBuild must refuse every tick from 0 to 300, which covers ten 30-tick periods.
        if (harmonic)
            config.Instances[0].Drift = new HarmonicTranslation(0, 8, 0, 0, 12, 0);
        var environment = SectorEnvironmentRuntime.Create(config, config.Base, null);
        var schedule = new DynamicFieldCheckpointSchedule(environment, new SimulationClock(0).Binding);
        schedule.Start(0);
        for (ulong tick = 0; tick <= 300; tick++)
            Assert.That(schedule.TryBuild(Context(), tick, out _), Is.False);
    }

    /// <summary>
    /// The counts 0, 1, 127 and 128 cover the empty set, a single record and the two largest sets
    /// tested.
    /// </summary>
    [TestCase(0)]
    [TestCase(1)]
    [TestCase(127)]
    [TestCase(128)]
    public void FullBoundedMovingSetAndWorstCaseFinalEnvelope(int count)
    {
        var environment = DynamicFieldFixture.Runtime(count);
        var message = FieldCheckpointWire.Build(
            Context(), environment, new SimulationClock(0).Binding, SimulationTickRange.Stop);
        // The context cost is measured alone, so the bound is context + 64 bytes of fixed overhead
        // + 103 bytes per record; for 128 records that is context + 13248. The message must also
        // fit in 65536 bytes.
        var context = new ServerMessageProto { ControlContext = message.ControlContext }.CalculateSize();
        Assert.That(message.ToByteArray().Length, Is.LessThanOrEqualTo(
            context + 64 + 103 * count));
        Assert.That(message.ToByteArray().Length, Is.LessThanOrEqualTo(65536));
        Assert.That(message.FieldCheckpoint.Fields, Has.Count.EqualTo(count));
        TestContext.WriteLine($"N={count}, C={context}, B={message.CalculateSize()}");
    }

    [Test]
    public void FullMovingSetIncludesTurningPointAndRejectsStaticIndex()
    {
        var config = DynamicFieldFixture.Runtime(2).ConfigCopy();
        // Field 0 is made static and field 1 harmonic, so only the second instance should appear
        // in a full checkpoint.
        config.Instances[0].Drift = new StaticDrift();
        config.Instances[1].Drift = new HarmonicTranslation(8, 8, 0, 0, 1, 0);
        var environment = SectorEnvironmentRuntime.Create(config, config.Base, null);
        var initial = Initial(environment);
        // The token's first argument is 7 in every staging call in this file.
        var prepared = ContextEnvironmentWire.Stage(
            initial,
            EnvironmentContextToken.Active(7, initial.ControlContext));
        var message = FieldCheckpointWire.Build(
            Context(), environment, prepared.Binding, 60);

        // The static instance is left out and the moving second instance is reported with Index 2.
        Assert.That(message.FieldCheckpoint.Fields, Has.Count.EqualTo(1));
        Assert.That(message.FieldCheckpoint.Fields[0].Index, Is.EqualTo(2));
        // At tick 60 this harmonic is expected to be at a turning point, where its x velocity is
        // zero.
        Assert.That(message.FieldCheckpoint.Fields[0].Vx, Is.EqualTo(0).Within(0.000_001));
        // Receiving at current tick 90 accepts the tick-60 sample.
        Assert.That(FieldCheckpointWire.TryReceive(
            message, prepared, 90, out _), Is.True);
        // A later checkpoint relabelled to index 1, the static field, must be refused.
        var wrong = FieldCheckpointWire.Build(
            Context(), environment, prepared.Binding, 90);
        wrong.FieldCheckpoint.Fields[0].Index = 1;
        Assert.That(FieldCheckpointWire.TryReceive(
            wrong, prepared, 90, out _), Is.False);
        // The refused message leaves the last accepted sample at 60.
        Assert.That(prepared.Reconciliation.LastSampleTick, Is.EqualTo(60UL));
    }

    [TestCase("missing")]
    [TestCase("duplicate")]
    [TestCase("index")]
    [TestCase("nan")]
    [TestCase("hash")]
    [TestCase("sector")]
    [TestCase("context")]
    [TestCase("tick")]
    public void InvalidCheckpointIsAtomic(string fault)
    {
        var environment = DynamicFieldFixture.Runtime(2);
        var initial = Initial(environment);
        var prepared = ContextEnvironmentWire.Stage(
            initial,
            EnvironmentContextToken.Active(7, initial.ControlContext));
        var message = FieldCheckpointWire.Build(
            Context(), environment, prepared.Binding, 30);
        // Each case damages one part of an otherwise valid checkpoint: a missing or duplicated
        // record, index 128, a NaN velocity, an overwritten environment hash, another sector, a
        // bumped context version, or a tick one past Stop.
        switch (fault)
        {
            case "missing": message.FieldCheckpoint.Fields.RemoveAt(0); break;
            case "duplicate":
                message.FieldCheckpoint.Fields[1] = message.FieldCheckpoint.Fields[0].Clone();
                break;
            case "index": message.FieldCheckpoint.Fields[0].Index = 128; break;
            case "nan": message.FieldCheckpoint.Fields[0].Vx = double.NaN; break;
            case "hash": message.FieldCheckpoint.EnvironmentSha256 = ByteString.CopyFrom(new byte[32]); break;
            case "sector": message.FieldCheckpoint.SectorId = 2; break;
            case "context": message.ControlContext.Version++; break;
            case "tick": message.FieldCheckpoint.SampleTick = SimulationTickRange.Stop + 1; break;
        }
        // The receiver is not told which fault was injected, and each one alone must make
        // TryReceive fail.
        Assert.That(FieldCheckpointWire.TryReceive(
            message, prepared, 90, out _), Is.False);
        // Atomicity check: no sample tick recorded and no recompile. Evaluation at tick 91 still
        // matches the oracle at 91/30 seconds, so the dataset is unchanged.
        Assert.That(prepared.Reconciliation.LastSampleTick, Is.Null);
        Assert.That(prepared.Reconciliation.RecompileCount, Is.Zero);
        DynamicFieldFixture.AssertState(
            prepared.Reconciliation.Evaluate(0, 91),
            DynamicFieldFixture.Oracle(0, 91.0 / 30.0));
    }

    [Test]
    public void DuplicateAndStaleSampleRejectedButOlderThanShipSnapshotAccepted()
    {
        var environment = DynamicFieldFixture.Runtime();
        var initial = Initial(environment);
        var prepared = ContextEnvironmentWire.Stage(
            initial,
            EnvironmentContextToken.Active(7, initial.ControlContext));
        // Each sample is accepted once and the identical message is then refused as a duplicate.
        // Current tick 300 is later than both samples, yet they are still accepted.
        foreach (var tick in new[] { 30UL, 60UL })
        {
            var message = FieldCheckpointWire.Build(
                Context(), environment, prepared.Binding, tick);
            Assert.That(FieldCheckpointWire.TryReceive(
                message, prepared, 300, out var reason), Is.True, reason);
            Assert.That(FieldCheckpointWire.TryReceive(
                message, prepared, 300, out _), Is.False);
        }

        // A new message sampled at 30, after 60 has been accepted, is refused because it is older
        // than the last sample.
        var stale = FieldCheckpointWire.Build(
            Context(), environment, prepared.Binding, 30);
        Assert.That(FieldCheckpointWire.TryReceive(
            stale, prepared, 300, out _), Is.False);
    }

    /// <summary>
    /// One row of the size table: record bytes are the sum of record sizes, overhead is the final
    /// size minus them, and emitted bytes per second at 1 Hz is zero when there are no records.
    /// </summary>
    internal sealed record FieldEnvelopeRow(
        int movingFields, int contextBytes, int finalBytes, int analyticalBound,
        int recordBytes, int overheadBytes, int emittedBytesAtOneHz);
    internal static IReadOnlyList<FieldEnvelopeRow> EnvelopeRows()
    {
        var rows = new List<FieldEnvelopeRow>();
        foreach (var count in new[] { 0, 1, 127, 128 })
        {
            // The worst-case context uses maximal version and sector values, a 32-character
            // session generation and a 128-character ship id, so its encoded size is the largest
            // these field values give.
            var maximalContext = Context(ulong.MaxValue);
            maximalContext.SessionGeneration = new string('s', 32);
            maximalContext.ShipInstanceId = new string('i', 128);
            maximalContext.SectorId = int.MaxValue;
            var message = FieldCheckpointWire.Build(
                maximalContext,
                DynamicFieldFixture.Runtime(count), new SimulationClock(0).Binding,
                SimulationTickRange.Stop);
            var final = message.ToByteArray();
            var context = new ServerMessageProto
            {
                ControlContext = message.ControlContext
            }.ToByteArray().Length;
            var records = message.FieldCheckpoint.Fields.Sum(record => record.CalculateSize());
            Assert.That(final.Length, Is.LessThanOrEqualTo(
                context + 64 + 103 * count));
            Assert.That(final.Length, Is.LessThanOrEqualTo(65536));
            // Parsing the bytes back confirms that the Stop sample tick survives encoding.
            Assert.That(ServerMessageProto.Parser.ParseFrom(final)
                .FieldCheckpoint.SampleTick, Is.EqualTo(SimulationTickRange.Stop));
            rows.Add(new(count, context, final.Length,
                context + 64 + 103 * count, records,
                final.Length - records, count == 0 ? 0 : final.Length));
        }
        return rows;
    }

    /// <summary>
    /// One result row of MeasureCadence; seconds are step counts divided by 30, and bytes per
    /// second divide byte totals by 3600.
    /// </summary>
    internal sealed record CadenceRow(
        int periodTicks, double hz, int latencyTicks, bool congestion, int seed,
        int steps, int movingFields, int contextBytes, int generated, int enqueued,
        int sent, int applied, long coalesced, long stale,
        double maxCorrectionAgeSeconds, double maxRecoverySeconds,
        double maxPositionErrorBeforeRecovery, double maxVelocityErrorBeforeRecovery,
        double maxPositionErrorAfterRecovery, double maxVelocityErrorAfterRecovery,
        double maxVisualPositionJump, double maxVisualVelocityJump,
        double controlMaxSeconds, double controlP95Seconds,
        double f2MaxSeconds, double f2P95Seconds,
        long checkpointBytes, long checkpointOverheadBytes, double checkpointBps,
        long f2Bytes, double f2Bps, long networkBytes);
    /// <summary>
    /// State shared between the queue's sender callback, OnBytes, and the measuring loop; the loop
    /// sets these fields directly.
    /// </summary>
    private sealed class CadenceSink
    {
        /// <summary>
        /// blocked and entered simulate a stalled link, and barrier completes when the drain marker
        /// reaches OnBytes.
        /// </summary>
        public TaskCompletionSource? blocked, entered, barrier;
        public bool congestion;
        /// <summary>
        /// Ordered by delivery step, then by arrival order, so messages due on the same step come
        /// out in the order they were sent.
        /// </summary>
        public PriorityQueue<(ServerMessageProto Message, int Tick), (int Delivery, int Order)>? pending;
        public int now, latency, order;
        public long networkBytes, checkpointBytes, overhead, f2Bytes;
        public int sent;
        public OutboundQueue queue = null!;
        /// <summary>
        /// Called by the queue's sender for each byte array it sends; it accounts for the bytes and
        /// schedules the message for later delivery.
        /// </summary>
        internal async Task OnBytes(byte[] bytes)
        {
            // A single zero byte is the marker enqueued by Drain, not a protobuf message.
            if (bytes.Length == 1 && bytes[0] == 0)
            {
                barrier!.TrySetResult();
                return;
            }
            // During a stall the sender waits here, so later enqueues pile up in the queue.
            if (blocked is not null)
            {
                entered!.TrySetResult();
                await blocked.Task;
            }
            var message = ServerMessageProto.Parser.ParseFrom(bytes);
            // The initial context message is only sent, never scheduled for delivery.
            if (message.ContextConfig is not null)
                return;
            // Wire ticks are the base tick plus the loop step, so subtracting the base recovers
            // the step the message was built on. FleetSwitchResult carries the step in RequestId.
            // The checked casts throw if a value does not fit an int.
            var tick = message.FieldCheckpoint is not null
                ? checked((int)(message.FieldCheckpoint.SampleTick - 34_359_737_368UL))
                : message.WorldSnapshot is not null
                    ? checked((int)(message.WorldSnapshot.Tick - 34_359_737_368UL))
                    : !message.F2OwnerCompanion.IsEmpty
                        ? checked((int)(F2CompanionCodec.Decode(message.F2OwnerCompanion).Tick
                            - 34_359_737_368UL))
                        : message.F2TransitionEvents is not null
                            ? checked((int)(message.F2TransitionEvents.Events[0].ServerTick
                                - 34_359_737_368UL))
                            : checked((int)message.FleetSwitchResult.RequestId);
            // Under congestion, jitter is a fixed function of the step in the range 0 to 6; for
            // step 0 it is 731501 % 7 = 1.
            var jitter = congestion ? (int)(((uint)(tick ^ 731_501)) % 7) : 0;
            // Delivery step = current step + latency + jitter; order breaks ties.
            pending!.Enqueue((message, tick), (now + latency + jitter, order++));
            networkBytes += bytes.Length;
            if (message.FieldCheckpoint is not null)
            {
                sent++;
                checkpointBytes += bytes.Length;
                // Overhead is everything in the message except the field records: context, hash,
                // tick and framing.
                overhead += bytes.Length - message.FieldCheckpoint.Fields.Sum(field => field.CalculateSize());
            }
            else if (!message.F2OwnerCompanion.IsEmpty || message.F2TransitionEvents is not null)
            {
                f2Bytes += bytes.Length;
            }
            else if (message.WorldSnapshot is not null)
            {
                // Only the snapshot's F2 flight field (9) and readout field (10) count as F2
                // bytes, each as tag + length prefix + body, which is its embedded protobuf size.
                var flight = message.WorldSnapshot.OwnerF2Flight.CalculateSize();
                f2Bytes += CodedOutputStream.ComputeTagSize(9)
                    + CodedOutputStream.ComputeLengthSize(flight) + flight;
                if (message.WorldSnapshot.OwnerF2Readout is not null)
                {
                    var readout = message.WorldSnapshot.OwnerF2Readout.CalculateSize();
                    f2Bytes += CodedOutputStream.ComputeTagSize(10)
                        + CodedOutputStream.ComputeLengthSize(readout) + readout;
                }
            }
        }
        /// <summary>
        /// Enqueues the one-byte marker and returns a task that ends when OnBytes sees it, or times
        /// out after 10 seconds.
        /// </summary>
        internal Task Drain()
        {
            // Continuations run asynchronously, so completing the barrier does not resume the loop
            // inline on the sender's call.
            barrier = new(TaskCreationOptions.RunContinuationsAsynchronously);
            Assert.That(queue.TryEnqueue([0], OutboundKind.Snapshot), Is.True);
            return barrier.Task.WaitAsync(TimeSpan.FromSeconds(10));
        }
    }
    /// <summary>
    /// Runs 108000 steps of simulated traffic and returns one CadenceRow. When an environment is
    /// passed, a canonical evaluator of it becomes the reference, and count becomes its number of
    /// moving fields.
    /// </summary>
    internal static async Task<CadenceRow> MeasureCadence(
        int period, int latency, bool congestion, int count = 1,
        SectorEnvironmentRuntime? environment = null)
    {
        var sink = new CadenceSink { congestion = congestion, latency = latency };
        var source = environment ?? DynamicFieldFixture.Runtime(count);
        var reference = environment is null ? null : new CanonicalFieldEvaluator(
            source.CanonicalBytes, source.Sha256);
        if (reference is not null)
            count = Enumerable.Range(0, reference.Count).Count(reference.IsMoving);
        var initial = Initial(source);
        var prepared = ContextEnvironmentWire.Stage(
            initial,
            EnvironmentContextToken.Active(7, initial.ControlContext));
        var observer = prepared.Reconciliation;
        var schedule = new DynamicFieldCheckpointSchedule(source, prepared.Binding);
        // The schedule starts at the base tick, so loop step n corresponds to tick base + n.
        schedule.Start(34_359_737_368);
        var ingress = new F2FlightScheduleIngest();
        var snapshotHistory = new ClientStateHistory();
        var snapshotConnection = new ClientConnection(1, new IPEndPoint(IPAddress.Loopback, 18183), null, null);
        // One visible entity with a 960-character hull id gives every snapshot a sizeable payload
        // next to the F2 blocks.
        var visible = new[] { new VisibleSnapshotObject(new EntitySnapshotProto
        {
            EntityId = 1, HullId = new string('h', 960)
        }, 0f) };
        sink.pending = new();
        var controlDelay = new List<int>();
        var f2Delay = new List<int>();
        // 108000 steps at 30 ticks per second is 3600 seconds, the divisor used for the per-second
        // rates.
        const int Steps = 108_000;
        // All sink counters and stall fields are reset before the queue is created.
        sink.now = 0;
        sink.order = 0;
        var generated = 0;
        var enqueued = 0;
        sink.sent = 0;
        var applied = 0;
        int? damagedAt = null;
        var recovered = false;
        var maxAge = 0;
        var maxRecovery = 0;
        double beforeP = 0, beforeV = 0, afterP = 0, afterV = 0, jumpP = 0, jumpV = 0;
        sink.checkpointBytes = 0;
        sink.overhead = 0;
        sink.f2Bytes = 0;
        sink.networkBytes = 0;
        sink.blocked = null;
        sink.entered = null;
        sink.barrier = null;
        // A control overflow fails the test outright.
        sink.queue = new OutboundQueue(sink.OnBytes, 4, 1024,
            () => Assert.Fail("Control overflow"));
        try
        {
            // The initial message is sent and drained first, so all later traffic follows it.
            sink.queue.Enqueue(initial.ToByteArray(), OutboundKind.Control);
            await sink.Drain();
            // The loop runs latency + 200 steps past the measured range, with no new traffic, so
            // delayed messages still get delivered.
            for (sink.now = 1; sink.now <= Steps + sink.latency + 200; sink.now++)
            {
                var tick = 34_359_737_368UL + (ulong)sink.now;
                var measuring = sink.now <= Steps;
                // The position data is corrupted twice, at steps 12345 and 54321, and recovery
                // tracking restarts each time.
                if (measuring && count > 0 && (sink.now == 12345 || sink.now == 54321))
                {
                    DynamicFieldFixture.Corrupt(observer.CompiledDataset, "position");
                    damagedAt = sink.now;
                    recovered = false;
                }
                // With congestion, a stall begins at steps 1, 9001 and so on: a control message is
                // enqueued and the loop waits until the sender holds it in OnBytes. It is released
                // at step 181 of the same cycle, so each stall lasts 180 steps.
                if (measuring && sink.congestion && sink.now % 9000 == 1)
                {
                    sink.blocked = new(TaskCreationOptions.RunContinuationsAsynchronously);
                    sink.entered = new(TaskCreationOptions.RunContinuationsAsynchronously);
                    sink.queue.Enqueue(new ServerMessageProto
                    {
                        ControlContext = Context(),
                        FleetSwitchResult = new FleetSwitchResultProto { RequestId = (ulong)sink.now, Success = true }
                    }.ToByteArray(), OutboundKind.Control);
                    await sink.entered.Task.WaitAsync(TimeSpan.FromSeconds(10));
                }
                var pushed = false;
                if (measuring)
                {
                    // Control messages go out every 900 steps and F2 transition packets every 300.
                    if (sink.now % 900 == 0)
                    {
                        sink.queue.Enqueue(new ServerMessageProto
                        {
                            ControlContext = Context(),
                            FleetSwitchResult = new FleetSwitchResultProto { RequestId = (ulong)sink.now, Success = true }
                        }.ToByteArray(), OutboundKind.Control);
                        pushed = true;
                    }
                    if (sink.now % 300 == 0)
                    {
                        foreach (var packet in F2TransitionWire.Pack(Context(),
                            Context().ShipInstanceId,
                            [new F2TransitionRecord { Tick = tick, Sequence = tick, Kind = F2TransitionKind.OutputChanged, Value = .5f }]))
                            sink.queue.Enqueue(packet.ToByteArray(), OutboundKind.Control);
                        pushed = true;
                    }
                    // A checkpoint is built only when the environment has moving fields;
                    // TryEnqueue may refuse it, which enqueued counts.
                    if (sink.now % period == 0)
                    {
                        var produced = schedule.TryBuild(Context(), tick, out var checkpoint);
                        Assert.That(produced, Is.EqualTo(count > 0));
                        if (produced)
                        {
                            generated++;
                            if (sink.queue.TryEnqueue(checkpoint!.ToByteArray(), OutboundKind.FieldCheckpoint))
                                enqueued++;
                            pushed = true;
                        }
                    }
                    // A snapshot goes out on every measured step, with a readout every fifth step;
                    // snapshot data must stay within 1200 bytes and the companion within 240.
                    var packed = WorldSnapshotPacker.Pack(visible, 1, tick,
                        tick * 33, 1, 300, Context(), snapshotHistory,
                        new F2OwnerBlocks
                        {
                            Flight = ALRALOR.Shared.Tests.Network.F2TrafficBudgetTests.HudFlight(),
                            Readout = sink.now % 5 == 0
                                ? ALRALOR.Shared.Tests.Network.F2TrafficBudgetTests.WorstReadout(16)
                                : null
                        }, snapshotConnection);
                    Assert.That(packed.Success, Is.True, packed.Failure);
                    Assert.That(packed.Data!.Length, Is.LessThanOrEqualTo(1200));
                    sink.queue.Enqueue(packed.Data, OutboundKind.Snapshot);
                    if (packed.Companion is { } companion)
                    {
                        var companionBytes = companion.ToByteArray();
                        Assert.That(companionBytes.Length, Is.LessThanOrEqualTo(240));
                        sink.queue.Enqueue(companionBytes, OutboundKind.Snapshot);
                    }
                    pushed = true;
                }
                // The drain marker is queued before the stalled sender is released, so waiting for
                // it covers the backlog that built up during the stall.
                if (sink.blocked is not null && sink.now % 9000 == 181)
                {
                    var release = sink.blocked;
                    var drain = sink.Drain();
                    sink.blocked = null;
                    release.TrySetResult();
                    await drain;
                }
                else if (sink.blocked is null && pushed)
                    await sink.Drain();
                // Delivers every message due by now. Delays are now minus the step the message was
                // built on, so they include latency, jitter and any stall.
                while (sink.pending.TryPeek(out var due, out var key) && key.Delivery <= sink.now)
                {
                    var entry = sink.pending.Dequeue();
                    var message = entry.Message;
                    if (message.FieldCheckpoint is not null)
                    {
                        if (FieldCheckpointWire.TryReceive(
                            message, prepared, tick, out _))
                            applied++;
                    }
                    else if (message.WorldSnapshot is not null)
                    {
                        ingress.OnSnapshot(message.WorldSnapshot);
                    }
                    else if (!message.F2OwnerCompanion.IsEmpty)
                    {
                        ingress.OnCompanion(message.F2OwnerCompanion);
                        f2Delay.Add(sink.now - entry.Tick);
                    }
                    else if (message.F2TransitionEvents is not null)
                    {
                        f2Delay.Add(sink.now - entry.Tick);
                    }
                    else controlDelay.Add(sink.now - entry.Tick);
                }
                // An empty environment has no field state, so only traffic is measured.
                if (count == 0)
                    continue;
                // Checkpoint age is the current tick minus the last accepted sample tick.
                if (measuring && observer.LastSampleTick is { } sample)
                    maxAge = Math.Max(maxAge, checked((int)(tick - sample)));
                // The presentation sample is taken before and after Evaluate, to measure any
                // position or velocity jump when an update is published.
                var beforeUpdate = observer.Presentation.Sample(0, tick, 0);
                var evaluated = observer.Evaluate(0, tick);
                var afterUpdate = observer.Presentation.Sample(0, tick, 0);
                jumpP = Math.Max(jumpP, Eu(beforeUpdate, afterUpdate));
                jumpV = Math.Max(jumpV, Ev(beforeUpdate, afterUpdate));
                // Both sources are evaluated at the time the receiver's binding gives for this
                // tick.
                var actual = reference is null
                    ? DynamicFieldFixture.Oracle(
                        0, prepared.Binding.GetTime(tick))
                    : reference.Evaluate(
                        0, prepared.Binding.GetTime(tick));
                var positionError = Eu(evaluated, actual);
                var velocityError = Ev(evaluated, actual);
                // After a corruption, the worst errors are tracked until both fall to 1e-6 or
                // less. The steps taken are recorded as recovery time, and later errors count as
                // post-recovery. Before the first corruption neither branch runs.
                if (damagedAt is not null && !recovered)
                {
                    beforeP = Math.Max(beforeP, positionError);
                    beforeV = Math.Max(beforeV, velocityError);
                    if (positionError <= 1e-6 && velocityError <= 1e-6)
                    {
                        maxRecovery = Math.Max(maxRecovery, sink.now - damagedAt.Value);
                        recovered = true;
                    }
                }
                else if (recovered)
                {
                    afterP = Math.Max(afterP, positionError);
                    afterV = Math.Max(afterV, velocityError);
                }
            }
            // For example, period 150 gives 108000 / 150 = 720 checkpoints.
            Assert.That(generated, Is.EqualTo(count == 0 ? 0 : Steps / period));
            Assert.That(enqueued, Is.EqualTo(generated));
            // Every enqueued checkpoint was either sent or coalesced in the queue.
            Assert.That(sink.sent + sink.queue.CoalescedCheckpoints, Is.EqualTo(enqueued));
            Assert.That(applied, Is.EqualTo(sink.sent),
                "вся отправленная трасса дренирована");
            if (count > 0)
            {
                Assert.That(recovered, Is.True);
                // Recovery may take at most one period plus latency plus 187 steps of slack.
                Assert.That(maxRecovery, Is.LessThanOrEqualTo(period + sink.latency + 187));
                if (!sink.congestion)
                    Assert.That(maxAge, Is.EqualTo(period + sink.latency - 1),
                        "возраст до следующей доставки: период + latency");
                Assert.That(afterP, Is.LessThanOrEqualTo(1e-6));
                Assert.That(afterV, Is.LessThanOrEqualTo(1e-6));
                Assert.That(jumpP, Is.LessThanOrEqualTo(1e-6), "C0 на границе публикации");
                Assert.That(jumpV, Is.LessThanOrEqualTo(1e-6), "C1 на границе публикации");
            }
            else
            {
                Assert.That(sink.checkpointBytes, Is.Zero);
            }
            // F2 traffic is measured apart from checkpoints and must average at most 3000 bytes
            // per second.
            Assert.That(sink.f2Bytes / 3600.0, Is.LessThanOrEqualTo(3000),
                "F2 отдельно от checkpoint");
            Assert.That(DynamicFieldCheckpointSchedule.PeriodTicks, Is.EqualTo(30),
                "production остаётся 1 Гц");
            // The reported context size is that of the ordinary context produced by Ordinary, not
            // of the staged initial one.
            var context = new ServerMessageProto
            {
                ControlContext = FieldCheckpointWire.Ordinary(Context())
            }.CalculateSize();
            // For example, period 150 gives 30 / 150 = 0.2 Hz; the seed reported is the jitter
            // constant.
            return new(period, 30.0 / period, sink.latency, sink.congestion,
                731_501, Steps, count,
                context, generated, enqueued, sink.sent, applied,
                sink.queue.CoalescedCheckpoints, sink.queue.StaleCheckpoints,
                maxAge / 30.0, maxRecovery / 30.0, beforeP, beforeV,
                afterP, afterV, jumpP, jumpV,
                Worst(controlDelay), P95(controlDelay), Worst(f2Delay), P95(f2Delay),
                sink.checkpointBytes, sink.overhead, sink.checkpointBytes / 3600.0,
                sink.f2Bytes, sink.f2Bytes / 3600.0, sink.networkBytes);
        }
        finally
        {
            // Releasing any stall before completing the queue lets the sender task end even if an
            // assertion threw mid-stall.
            sink.blocked?.TrySetResult();
            sink.queue.Complete();
            await sink.queue.SenderTask.WaitAsync(TimeSpan.FromSeconds(10));
        }
    }
    /// <summary>
    /// Eighteen runs with one moving field (3 latencies × 2 congestion settings × 3 periods), then
    /// three empty-environment runs at latency 60 with congestion.
    /// </summary>
    internal static async Task<IReadOnlyList<CadenceRow>> CadenceRows()
    {
        var rows = new List<CadenceRow>();
        foreach (var latency in new[] { 0, 30, 60 })
            foreach (var congestion in new[] { false, true })
                foreach (var period in new[] { 30, 150, 300 })
                    rows.Add(await MeasureCadence(period, latency, congestion));
        foreach (var period in new[] { 30, 150, 300 })
            rows.Add(await MeasureCadence(period, 60, true, 0));
        return rows;
    }
    [Test]
    public async Task CadenceComparisonTrace()
    {
        foreach (var row in await CadenceRows())
            TestContext.WriteLine(JsonSerializer.Serialize(row));
    }
    [Test]
    public async Task CadenceComparisonEmptyEnvironmentHasNoTraffic()
    {
        // With no moving fields, no checkpoint is generated, queued, sent, applied or counted as
        // bytes, whatever the period.
        foreach (var period in new[] { 30, 150, 300 })
        {
            var row = await MeasureCadence(period, 60, true, 0);
            Assert.That(row.generated + row.enqueued + row.sent + row.applied, Is.Zero);
            Assert.That(row.checkpointBytes, Is.Zero);
        }
    }
    /// <summary>
    /// Eu and Ev take the larger of the x and y differences, for position and for velocity.
    /// </summary>
    internal static double Eu(FieldState a, FieldState b)
        => Math.Max(Math.Abs(a.X - b.X), Math.Abs(a.Y - b.Y));
    internal static double Ev(FieldState a, FieldState b)
        => Math.Max(Math.Abs(a.Vx - b.Vx), Math.Abs(a.Vy - b.Vy));
    /// <summary>
    /// The largest delay, converted from steps to seconds; an empty list gives 0.
    /// </summary>
    internal static double Worst(List<int> values)
        => values.Count == 0 ? 0 : values.Max() / 30.0;
    /// <summary>
    /// Nearest-rank 95th percentile: for 20 values the index is ceil(19) - 1 = 18, the 19th
    /// smallest, divided by 30 to give seconds.
    /// </summary>
    internal static double P95(List<int> values)
        => values.Count == 0 ? 0
            : values.OrderBy(n => n).ElementAt((int)Math.Ceiling(values.Count * .95) - 1) / 30.0;
}
