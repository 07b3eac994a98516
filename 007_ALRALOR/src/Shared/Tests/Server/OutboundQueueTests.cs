/*
 * Exercises a multi-lane outbound queue with one sender: a bounded FIFO Control lane that calls an
 * overflow callback, a world Snapshot lane that drops its oldest entries, a SessionSnapshot lane
 * where the latest wins, and a single FieldCheckpoint slot tied to the control context version.
 * GatedSink records every send and parks it on one shared gate until Open is called. Most tests
 * let the sender take a first payload and park on the gate, fill the lanes behind it, then open
 * the gate and check what arrives and in what order. Waits poll counters instead of sleeping, and
 * each test ends by opening the gate before Complete so the sender can finish.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NUnit.Framework;
using Google.Protobuf;
using ALRALOR.Server.Network;
using ALRALOR.Shared;
using ALRALOR.Shared.Proto;
using ALRALOR.Shared.Tests.Fields;
using ALRALOR.Shared.Tests.Server;

namespace ALRALOR.Shared.Tests.Server
{
    using Math = System.Math;
    // Общий DoD OutboundQueue (пункт 21 коньюнкция). Потоко-безопасный sender
    // (pump был per-connection expect-based) / класс slow-client — контроль
    // над доставкой без UDP blind spot. Детерминированно: synchronisation через
    // Task-гейты, без Thread.Sleep-синхронизации.
    [TestFixture]
    public class OutboundQueueTests
    {
        /// <summary>
        /// Polls every 5 ms until the condition holds or the timeout passes (3000 ms by default).
        /// The final assertion evaluates the condition once more, so a timeout fails the test with
        /// msg instead of hanging it.
        /// </summary>
        private static async Task WaitUntil(Func<bool> cond, string msg, int timeoutMs = 3000)
        {
            // Wall-clock time only bounds the wait; ordering in the tests comes from the sink's
            // counters.
            var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (!cond() && DateTime.UtcNow < deadline)
                await Task.Delay(5);
            Assert.That(cond(), Is.True, msg);
        }

        /// <summary>
        /// Opening the gate first releases any send still parked on it, so Complete can let the
        /// sender finish. Open is idempotent, so tests that already opened the gate can call this
        /// too.
        /// </summary>
        private static async Task DrainAndComplete(OutboundQueue q, GatedSink sink)
        {
            sink.Open();
            q.Complete();
            // WhenAny caps the wait at 2000 ms, so a sender that never finishes fails the
            // assertion below instead of blocking the test run.
            await Task.WhenAny(q.SenderTask, Task.Delay(2000));
            Assert.That(q.SenderTask.IsCompletedSuccessfully, Is.True, "Complete завершает единственный sender");
        }

        /// <summary>
        /// Serialized initial field-sync message for a control context version; tests enqueue it as
        /// Control and read the version back through ContextConfig.ControlContext.Version.
        /// </summary>
        private static byte[] InitialCheckpointContext(ulong version) =>
            DynamicFieldSyncTests.Initial(DynamicFieldFixture.Runtime(), version).ToByteArray();

        /// <summary>
        /// Serialized field checkpoint bound to the given context version and sample tick, using a
        /// clock started at 0; delivered frames are parsed back through FieldCheckpoint.SampleTick
        /// and ControlContext.Version.
        /// </summary>
        private static byte[] Checkpoint(ulong version, ulong tick) =>
            FieldCheckpointWire.Build(
                DynamicFieldSyncTests.Context(version),
                DynamicFieldFixture.Runtime(),
                new SimulationClock(0).Binding,
                tick).ToByteArray();

        /// <summary>
        /// Traces the checkpoint slot across a context change. With A parked in send, version-1
        /// ticks 30, 60 and 90 collapse to 90. Context B then clears the slot, and version-2 ticks
        /// 120, 150 and 180 collapse to 180. Expected delivery is A, B, checkpoint 180 at version
        /// 2, then the session and world markers.
        /// </summary>
        [Test]
        public async Task CheckpointLatestWhileSendBlockedAndContextInvalidatesOldCheckpoint()
        {
            var sink = new GatedSink();
            // The overflow callback fails the test because the control lane is never expected to
            // fill here.
            var queue = new OutboundQueue(sink.Send, snapshotCapacity: 2, controlCapacity: 16, () => Assert.Fail("Control не переполнен"));
            try
            {
                queue.Enqueue(InitialCheckpointContext(1), OutboundKind.Control);
                // Once the sender has taken A and parked, everything enqueued after this stays in
                // the lanes until the gate opens.
                await WaitUntil(() => sink.Entered == 1, "initial A уже отправляется");
                // A checkpoint payload offered under the Control kind must be refused, not queued
                // as an ordinary control message.
                Assert.That(queue.TryEnqueue(Checkpoint(1, 30), OutboundKind.Control), Is.False,
                    "Ошибочно помеченный tag22 не принимается в FIFO Control");

                foreach (var sampleTick in new ulong[] { 30, 60, 90 })
                    Assert.That(queue.TryEnqueue(
                        Checkpoint(1, sampleTick), OutboundKind.FieldCheckpoint), Is.True);
                Assert.That(queue.PendingCheckpointTick, Is.EqualTo(90));

                // A new context (version 2) must drop the pending version-1 checkpoint, as the
                // next assertion checks.
                queue.Enqueue(InitialCheckpointContext(2), OutboundKind.Control);
                Assert.That(queue.PendingCheckpointTick, Is.Null);
                Assert.That(queue.TryEnqueue(Checkpoint(1, 120), OutboundKind.FieldCheckpoint), Is.False,
                    "Поздний producer A не возвращает старый slot");

                foreach (var sampleTick in new ulong[] { 120, 150, 180 })
                    Assert.That(queue.TryEnqueue(
                        Checkpoint(2, sampleTick), OutboundKind.FieldCheckpoint), Is.True);
                // Single-byte markers, not protobuf; they are only checked by their first byte.
                queue.Enqueue(new byte[] { 0xAB }, OutboundKind.SessionSnapshot);
                queue.Enqueue(new byte[] { 0xCD }, OutboundKind.Snapshot);
                Assert.That(queue.PendingCheckpointTick, Is.EqualTo(180));
                Assert.That(queue.CoalescedCheckpoints, Is.EqualTo(4));
                Assert.That(queue.StaleCheckpoints, Is.EqualTo(1));

                sink.Open();
                // No version-1 checkpoint and neither tick 120 nor tick 150 may appear, so exactly
                // five sends complete.
                await WaitUntil(() => sink.Completed == 5,
                    "initial A, initial B, newest B, session и world");
                var delivered = sink.DeliveredCopy();
                // Index 0 is A, which was already in flight, so B is expected at index 1.
                Assert.That(ServerMessageProto.Parser.ParseFrom(delivered[1]).ContextConfig.ControlContext.Version,
                    Is.EqualTo(2));
                var checkpoint = ServerMessageProto.Parser.ParseFrom(delivered[2]);
                Assert.That(checkpoint.FieldCheckpoint.SampleTick, Is.EqualTo(180));
                Assert.That(checkpoint.ControlContext.Version, Is.EqualTo(2));
                Assert.That(delivered[3][0], Is.EqualTo(0xAB));
                Assert.That(delivered[4][0], Is.EqualTo(0xCD));
                // Even with every payload released at once, only one send may ever be active.
                Assert.That(sink.MaxConcurrent, Is.EqualTo(1));
            }
            finally { await DrainAndComplete(queue, sink); }
        }

        /// <summary>
        /// Within one context, ticks 30, 60 and 90 leave only 90 in the slot. A plain Control
        /// message queued after them still goes out before the checkpoint, and offering tick 60
        /// again at the same version is expected to be refused while 90 is held.
        /// </summary>
        [Test]
        public async Task SameContextReplacementAndControlPriorityBeforeNextSend()
        {
            var sink = new GatedSink();
            var queue = new OutboundQueue(sink.Send, snapshotCapacity: 2, controlCapacity: 16, () => Assert.Fail("Control не переполнен"));
            try
            {
                queue.Enqueue(InitialCheckpointContext(1), OutboundKind.Control);
                await WaitUntil(() => sink.Entered == 1, "initial в полёте");
                for (ulong tick = 30; tick <= 90; tick += 30)
                    queue.Enqueue(Checkpoint(1, tick), OutboundKind.FieldCheckpoint);
                queue.Enqueue(new byte[] { 42 }, OutboundKind.Control);
                Assert.That(queue.TryEnqueue(Checkpoint(1, 60), OutboundKind.FieldCheckpoint), Is.False);
                sink.Open();
                // Three sends are expected: the in-flight initial, the control byte 42, and the
                // checkpoint at tick 90.
                await WaitUntil(() => sink.Completed == 3, "initial, Control, newest checkpoint");
                Assert.That(sink.DeliveredCopy()[1], Is.EqualTo(new byte[] { 42 }));
                Assert.That(ServerMessageProto.Parser.ParseFrom(sink.DeliveredCopy()[2]).FieldCheckpoint.SampleTick,
                    Is.EqualTo(90));
            }
            finally { await DrainAndComplete(queue, sink); }
        }

        /// <summary>
        /// No try/finally here: Complete is called while A is still parked, and DrainAndComplete
        /// later opens the gate and calls Complete a second time.
        /// </summary>
        [Test]
        public async Task CompleteClearsCheckpointAndLateProducerCannotRestoreIt()
        {
            var sink = new GatedSink();
            var queue = new OutboundQueue(
                sink.Send, snapshotCapacity: 2, controlCapacity: 16, static () => { });
            queue.Enqueue(InitialCheckpointContext(1), OutboundKind.Control);
            await WaitUntil(() => sink.Entered == 1, "initial в полёте");

            queue.Enqueue(Checkpoint(1, 30), OutboundKind.FieldCheckpoint);
            // Complete must discard the pending checkpoint at tick 30, so only A is ever delivered
            // (Completed stays 1).
            queue.Complete();
            Assert.That(queue.PendingCheckpointTick, Is.Null);
            Assert.That(queue.TryEnqueue(
                Checkpoint(1, 60), OutboundKind.FieldCheckpoint), Is.False);

            await DrainAndComplete(queue, sink);
            Assert.That(sink.Completed, Is.EqualTo(1));
            Assert.That(queue.SenderTask.IsCompletedSuccessfully, Is.True);
        }

        /// <summary>
        /// Opens the gate and enqueues context B concurrently on pool threads. The sender may
        /// therefore be choosing its next item at the very moment the version-1 checkpoint is
        /// invalidated.
        /// </summary>
        [Test]
        public async Task InvalidationAtSendBoundaryCannotSendAnUnstartedOldCheckpoint()
        {
            var sink = new GatedSink();
            var queue = new OutboundQueue(
                sink.Send,
                snapshotCapacity: 2,
                controlCapacity: 16,
                static () => { });
            try
            {
                queue.Enqueue(InitialCheckpointContext(1), OutboundKind.Control);
                await WaitUntil(() => sink.Entered == 1, "initial в полёте");
                queue.Enqueue(Checkpoint(1, 30), OutboundKind.FieldCheckpoint);

                // Both tasks run in parallel, so either order can happen. A version-1 checkpoint
                // sent before B is allowed; one sent after B is not.
                await Task.WhenAll(
                    Task.Run(sink.Open),
                    Task.Run(() => queue.Enqueue(
                        InitialCheckpointContext(2), OutboundKind.Control)));
                // The length check skips one-byte payloads before parsing. The null-conditional
                // makes frames without a ContextConfig compare false instead of throwing.
                await WaitUntil(() => sink.DeliveredCopy().Any(static bytes => bytes.Length > 1 &&
                        ServerMessageProto.Parser.ParseFrom(bytes).ContextConfig?
                            .ControlContext.Version == 2),
                    "Control B доставлен");
                var frames = sink.DeliveredCopy().Select(ServerMessageProto.Parser.ParseFrom).ToArray();
                // The WaitUntil above guarantees the B frame exists, so index is not -1.
                var index = Array.FindIndex(frames, static frame => frame.ContextConfig?
                    .ControlContext.Version == 2);
                // Only frames after B are checked: no version-1 checkpoint may follow the context
                // that invalidated it.
                Assert.That(frames.Skip(index + 1).Any(static frame => frame.FieldCheckpoint is not null &&
                    frame.ControlContext.Version == 1), Is.False);
                Assert.That(sink.MaxConcurrent, Is.EqualTo(1));
            }
            finally { await DrainAndComplete(queue, sink); }
        }

        /// <summary>
        /// With control capacity 1, the first message is taken by the parked sender, the second
        /// fills the lane, and the third must make TryEnqueue return false and fire the callback
        /// exactly once.
        /// </summary>
        [Test]
        public async Task TryEnqueueReportsControlOverflowInsteadOfSuccessfulDelivery()
        {
            var sink = new GatedSink();
            var overflows = 0;
            var queue = new OutboundQueue(
                sink.Send,
                snapshotCapacity: 1,
                controlCapacity: 1,
                onControlOverflow: () => overflows++);
            try
            {
                Assert.That(queue.TryEnqueue(new byte[] { 1 }, OutboundKind.Control), Is.True);
                await WaitUntil(() => sink.Entered == 1, "Первое control забрано sender и заблокировано");
                Assert.That(queue.TryEnqueue(new byte[] { 2 }, OutboundKind.Control), Is.True);

                Assert.That(queue.TryEnqueue(new byte[] { 3 }, OutboundKind.Control), Is.False);
                Assert.That(overflows, Is.EqualTo(1));
            }
            finally
            {
                await DrainAndComplete(queue, sink);
            }

            // Checked after the drain: only 1 and 2 go out, and the refused 3 is never delivered.
            Assert.That(sink.DeliveredCopy().Select(static bytes => bytes[0]),
                Is.EqualTo(new byte[] { 1, 2 }));
        }

        /// <summary>
        /// On a completed queue, TryEnqueue must return false and nothing may reach the sink.
        /// </summary>
        [Test]
        public async Task TryEnqueueReportsCompletedQueueInsteadOfSuccessfulDelivery()
        {
            var sink = new GatedSink();
            var queue = new OutboundQueue(
                sink.Send,
                snapshotCapacity: 1,
                controlCapacity: 1,
                onControlOverflow: static () => { });
            // Opens the gate and completes before anything is enqueued.
            await DrainAndComplete(queue, sink);

            Assert.That(queue.TryEnqueue(new byte[] { 1 }, OutboundKind.Control), Is.False);
            Assert.That(sink.DeliveredCopy(), Is.Empty);
        }

        // Единственный гейт-источник: sink заблокирован каждый send (аналог
        // старого gatedSink/PumpRunner.Open). Entered == число начатых send.
        private sealed class GatedSink
        {
            /// <summary>
            /// Guards _delivered, which the sender adds to while tests take copies.
            /// </summary>
            private readonly object _lock = new object();
            private readonly List<byte[]> _delivered = new List<byte[]>();
            /// <summary>
            /// One gate shared by every send: once opened it stays open, so every later send passes
            /// straight through. RunContinuationsAsynchronously keeps parked sends from resuming
            /// inline on the thread that calls Open.
            /// </summary>
            private readonly TaskCompletionSource _gate =
                new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            private int _entered;
            private int _completed;
            /// <summary>
            /// Number of sends currently between entry and completion; MaxConcurrent records the
            /// highest value it reached.
            /// </summary>
            private int _active;

            public int MaxConcurrent { get; private set; }
            /// <summary>
            /// Counts sends that have started, including those still parked, so Entered == 1 means
            /// the sender holds its first payload at the gate.
            /// </summary>
            public int Entered => Volatile.Read(ref _entered);
            public int Completed => Volatile.Read(ref _completed);

            /// <summary>
            /// Returns a snapshot copy, so callers can enumerate it while the sender keeps adding.
            /// </summary>
            public byte[][] DeliveredCopy()
            {
                lock (_lock) return _delivered.ToArray();
            }

            /// <summary>
            /// The counters are raised before the await, so a parked send is already visible
            /// through Entered. The payload is recorded before Completed rises, so Completed == n
            /// implies at least n entries in the delivered list.
            /// </summary>
            public async Task Send(byte[] data)
            {
                var overlap = Interlocked.Increment(ref _active);
                MaxConcurrent = Math.Max(MaxConcurrent, overlap);
                Interlocked.Increment(ref _entered);
                await _gate.Task.ConfigureAwait(false); // висит до Open
                lock (_lock) _delivered.Add(data);
                Interlocked.Decrement(ref _active);
                Interlocked.Increment(ref _completed);
            }

            /// <summary>
            /// TrySetResult lets a test and DrainAndComplete both open the gate without throwing.
            /// </summary>
            public void Open() => _gate.TrySetResult();
        }

        // ЯДРО лечения блокировки. Sender намертво блокирован на send —
        // enqueue всё равно НЕбоблокирующий (не wall-clock: счётчик
        // синхронозации через Entered, не Thread.Sleep).
        [Test]
        public async Task Enqueue_IsNonBlocking_WhileSenderHung()
        {
            // World lane capacity 4 with 1000 enqueues behind a parked send: most are dropped, but
            // none of them may wait on the sender.
            var sink = new GatedSink();
            var q = new OutboundQueue(sink.Send, snapshotCapacity: 4, controlCapacity: 64, () => { });

            q.Enqueue(new byte[1], OutboundKind.Snapshot);
            await WaitUntil(() => sink.Entered == 1, "sender вошёл в send и висит на gate");

            var sw = Stopwatch.StartNew();
            for (var i = 1; i <= 1000; i++)
            {
                // The byte cast wraps, for example 1000 becomes 232, so payload values repeat;
                // only timing is checked here.
                q.Enqueue(new byte[] { (byte)i }, OutboundKind.Snapshot);
            }
            sw.Stop();

            Assert.That(sw.ElapsedMilliseconds, Is.LessThan(1000),
                "1000 enqueue неблокирующи, пока sender завис (enqueue-seam, не wall-clock)");
            // Zero completions shows the loop ran while the sender was still parked, not after it
            // had drained.
            Assert.That(sink.Completed, Is.Zero,
                "ни один send не завершился — sender висит на gate");

            await DrainAndComplete(q, sink);
        }

        // DoD: latest-wins под заморозкой — delivered todisprove DropOldest:
        // дропнуты ИМЕННО s2,s3; s1 (взят до переполнения) и свежайшие s4,s5.
        [Test]
        public async Task Snapshot_DropOldest_DeliversLatest_DropsMiddle()
        {
            // Capacity 2 trace: s1 is taken by the sender; s2 and s3 fill the lane; s4 drops s2
            // and s5 drops s3. Delivery is therefore 1, 4, 5.
            var sink = new GatedSink();
            var q = new OutboundQueue(sink.Send, snapshotCapacity: 2, controlCapacity: 64, () => { });

            q.Enqueue(new byte[] { 1 }, OutboundKind.Snapshot); // s1 → sender взял, висит
            await WaitUntil(() => sink.Entered == 1, "sender взял s1");

            q.Enqueue(new byte[] { 2 }, OutboundKind.Snapshot);
            q.Enqueue(new byte[] { 3 }, OutboundKind.Snapshot);
            q.Enqueue(new byte[] { 4 }, OutboundKind.Snapshot); // переполнение → DropOldest
            q.Enqueue(new byte[] { 5 }, OutboundKind.Snapshot);

            sink.Open();
            await WaitUntil(() => sink.Completed == 3, "доставлены s1 + 2 свежайших (s4,s5)");

            var d = sink.DeliveredCopy();
            Assert.That(d.Length, Is.EqualTo(3), "часть (s2,s3) дропнута DropOldest");
            Assert.That(d[0][0], Is.EqualTo(1), "s1 был взят до переполнения");
            Assert.That(d[1][0], Is.EqualTo(4), "после s1 — свежайшие s4,s5 (старые s2,s3 дропнуты)");
            Assert.That(d[2][0], Is.EqualTo(5), "latest-wins: последний snapshot доставлен");

            // The gate is already open here, so Complete alone lets the sender finish.
            q.Complete();
            await Task.WhenAny(q.SenderTask, Task.Delay(2000));
        }

        [Test]
        public async Task Control_Overflow_FiresCallback_NotSilentDrop()
        {
            // Incremented with Interlocked so the count is correct whichever thread runs the
            // callback.
            var overflow = 0;
            var sink = new GatedSink();
            var q = new OutboundQueue(sink.Send, snapshotCapacity: 64, controlCapacity: 2,
                () => Interlocked.Increment(ref overflow));

            // Capacity 2 trace: c1 is in flight, c2 and c3 fill the lane, and c4 is the first to
            // overflow. GreaterThanOrEqualTo accepts more than one report.
            q.Enqueue(new byte[] { 1 }, OutboundKind.Control); // → sender взял, висит
            await WaitUntil(() => sink.Entered == 1, "sender взял c1");

            q.Enqueue(new byte[] { 2 }, OutboundKind.Control);
            q.Enqueue(new byte[] { 3 }, OutboundKind.Control);
            Assert.That(overflow, Is.Zero, "в пределах ёмкости — overflow ещё не сработал");
            q.Enqueue(new byte[] { 4 }, OutboundKind.Control);
            Assert.That(overflow, Is.GreaterThanOrEqualTo(1),
                "переполнение control → callback (disconnect), сообщение НЕ молча потеряно");

            await DrainAndComplete(q, sink);
        }

        [Test]
        public async Task Sender_DrainsControl_BeforeSnapshot()
        {
            var sink = new GatedSink();
            var q = new OutboundQueue(sink.Send, snapshotCapacity: 64, controlCapacity: 64, () => { });

            // Payload bytes give the expected delivery order, so the snapshot enqueued first
            // carries 3 and the later control message carries 2.
            q.Enqueue(new byte[] { 1 }, OutboundKind.Snapshot); // s1 в send-in-flight
            await WaitUntil(() => sink.Entered == 1, "sender взял первый snapshot");

            q.Enqueue(new byte[] { 3 }, OutboundKind.Snapshot); // s2 → snapshot-полоса
            q.Enqueue(new byte[] { 2 }, OutboundKind.Control); // c1 → control-полоса (позже!)
            sink.Open();
            await WaitUntil(() => sink.Completed == 3, "доставлены все три");

            var d = sink.DeliveredCopy();
            Assert.That(d[0][0], Is.EqualTo(1), "s1 был в полёте до наполнения");
            Assert.That(d[1][0], Is.EqualTo(2),
                "control (c1) дренирован РАНЬШЕ snapshot (s2)");
            Assert.That(d[2][0], Is.EqualTo(3), "snapshot (s2) после control");

            q.Complete();
            await Task.WhenAny(q.SenderTask, Task.Delay(2000));
        }

        // Типизированный OutboundKind + SessionSnapshot.
        // session-snapshot НЕ вытесняется чужим world-snapshot-флудом
        // (раньше исключался как "control" через ConnectionControlPayload).
        [Test]
        public async Task SessionSnapshot_NotEvicted_ByWorldSnapshotFlood()
        {
            // World capacity 2, so the 100-snapshot flood evicts within the world lane only; the
            // session snapshot in its own lane must survive.
            var sink = new GatedSink();
            var q = new OutboundQueue(sink.Send, snapshotCapacity: 2, controlCapacity: 64, () => { });

            q.Enqueue(new byte[1], OutboundKind.Snapshot); // s1 → sender взял, висит
            await WaitUntil(() => sink.Entered == 1, "sender взял первый world snapshot");

            // session-snapshot + 100 world-snapshot ДО opening sink.
            q.Enqueue(new byte[] { 0xAA, 0xBB }, OutboundKind.SessionSnapshot);
            for (var i = 0; i < 100; i++)
                q.Enqueue(new byte[] { (byte)i }, OutboundKind.Snapshot);

            sink.Open();
            // Two bytes with a leading 0xAA identify the session payload among the single-byte
            // world frames.
            await WaitUntil(
                () => Array.Exists(sink.DeliveredCopy(),
                    d => d.Length == 2 && d[0] == 0xAA),
                "session-snapshot доставлен (своя полоса) несмотря на 100 world-snapshot флуд");

            await DrainAndComplete(q, sink);
        }

        // latest-wins в Step-39-8a (session-полоса ёмкости 1): при наполнении
        // вытесняется старый session-snapshot, последний
        // доставляется. Старые coalesced — реальные снэпы отображают
        // текущее состояние (в отличие от control).
        [Test]
        public async Task SessionSnapshot_LatestWins_InOwnLane()
        {
            // A control message parks the sender, so all three session snapshots queue behind it
            // and only the last may remain.
            var sink = new GatedSink();
            var q = new OutboundQueue(sink.Send, snapshotCapacity: 64, controlCapacity: 64, () => { });

            q.Enqueue(new byte[1], OutboundKind.Control); // c1 → sender взял, висит
            await WaitUntil(() => sink.Entered == 1, "sender взял control");

            q.Enqueue(new byte[] { 1 }, OutboundKind.SessionSnapshot); // ss1 в буфере
            q.Enqueue(new byte[] { 2 }, OutboundKind.SessionSnapshot); // ss2 вытесняет ss1
            q.Enqueue(new byte[] { 3 }, OutboundKind.SessionSnapshot); // ss3 вытесняет ss2

            sink.Open();
            // Two completions: the parked control message and the single surviving session
            // snapshot.
            await WaitUntil(() => sink.Completed == 2, "доставлены control + 1 session (latest)");

            var d = sink.DeliveredCopy();
            Assert.That(d.Length, Is.EqualTo(2),
                "только control + свежайший session (старые coalesced)");
            Assert.That(d[1][0], Is.EqualTo(3),
                "latest-wins в session-полосе: доставлен 3, старые (1,2) вытеснены");

            await DrainAndComplete(q, sink);
        }

        // sender дренирует control > session > world (priority), весь дренаж до
        // snapshot (probe-взаимоисключение v2) сохранён.
        [Test]
        public async Task Sender_Priority_Control_Then_Session_Then_World()
        {
            // Payload bytes number the expected order. The world snapshot w2, the session snapshot
            // and the control message are enqueued in reverse priority, and must come out as
            // control, session, world.
            var sink = new GatedSink();
            var q = new OutboundQueue(sink.Send, snapshotCapacity: 64, controlCapacity: 64, () => { });

            q.Enqueue(new byte[] { 1 }, OutboundKind.Snapshot); // w1 → sender взял, висит
            await WaitUntil(() => sink.Entered == 1, "sender взял первый world snapshot");

            q.Enqueue(new byte[] { 4 }, OutboundKind.Snapshot); // w2 world-буфер
            q.Enqueue(new byte[] { 3 }, OutboundKind.SessionSnapshot); // ss → session-полоса
            q.Enqueue(new byte[] { 2 }, OutboundKind.Control); // c
            sink.Open();
            await WaitUntil(() => sink.Completed == 4, "доставлены все четыре");

            var d = sink.DeliveredCopy();
            Assert.That(d[0][0], Is.EqualTo(1), "s1 был в полёте до наполнения");
            Assert.That(d[1][0], Is.EqualTo(2), "control первым после in-flight");
            Assert.That(d[2][0], Is.EqualTo(3), "session перед world");
            Assert.That(d[3][0], Is.EqualTo(4), "world последним");

            await DrainAndComplete(q, sink);
        }

        [Test]
        public async Task Control_PreservesFifo_WhenNotOverflowing()
        {
            // The gate is opened before the queue exists, so sends pass through as they arrive and
            // the five messages check FIFO order without any overflow.
            var sink = new GatedSink();
            sink.Open();
            var overflow = 0;
            var q = new OutboundQueue(sink.Send, snapshotCapacity: 64, controlCapacity: 64,
                () => Interlocked.Increment(ref overflow));

            for (byte i = 1; i <= 5; i++)
                q.Enqueue(new byte[] { i }, OutboundKind.Control);
            await WaitUntil(() => sink.Completed == 5, "все 5 control доставлены");

            var d = sink.DeliveredCopy();
            Assert.That(overflow, Is.Zero, "в пределах ёмкости — без переполнения");
            for (var i = 0; i < 5; i++)
                Assert.That(d[i][0], Is.EqualTo((byte)(i + 1)), "FIFO-порядок control сохранён");

            q.Complete();
            await Task.WhenAny(q.SenderTask, Task.Delay(2000));
        }

        [Test]
        public async Task Enqueue_AfterTeardown_DropsControlSilently_NoFalseOverflow()
        {
            // Enqueues after the sender has stopped must neither throw nor fire onControlOverflow.
            var overflow = 0;
            var sink = new GatedSink();
            sink.Open();
            var q = new OutboundQueue(sink.Send, snapshotCapacity: 4, controlCapacity: 4,
                () => Interlocked.Increment(ref overflow));

            q.Complete();
            // Waiting for the sender to finish ensures the enqueues below hit a fully completed
            // queue.
            await WaitUntil(() => q.SenderTask.IsCompleted, "sender завершился после Complete");

            Assert.DoesNotThrow(() =>
            {
                q.Enqueue(new byte[] { 1 }, OutboundKind.Control);
                q.Enqueue(new byte[] { 2 }, OutboundKind.Snapshot);
            }, "enqueue после teardown не бросает");
            Assert.That(overflow, Is.Zero,
                "enqueue control после teardown НЕ вызывает ложный onControlOverflow (ложный disconnect)");
        }

        [Test]
        public async Task Teardown_IsIdempotent_AndStopsSender()
        {
            // The gate is open, so the first message is delivered before Complete is called three
            // times in a row.
            var sink = new GatedSink();
            sink.Open();
            var q = new OutboundQueue(sink.Send, snapshotCapacity: 4, controlCapacity: 64, () => { });

            q.Enqueue(new byte[] { 1 }, OutboundKind.Control);
            await WaitUntil(() => sink.Completed >= 1, "первое сообщение доставлено");

            Assert.DoesNotThrow(() =>
            {
                q.Complete();
                q.Complete();
                q.Complete();
            }, "повторный Complete идемпотентен (TryComplete не бросает)");
            // The sender must both stop and finish without an exception after repeated Complete
            // calls.
            await WaitUntil(() => q.SenderTask.IsCompleted, "sender завершился после Complete (нет утечки таска)");
            Assert.That(q.SenderTask.IsCompletedSuccessfully, Is.True, "sender завершился без исключения");
        }

    }
}
