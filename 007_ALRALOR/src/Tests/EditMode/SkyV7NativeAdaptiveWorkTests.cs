/*
 * Edit-mode NUnit tests that pin down how sky rendering work is paced across frames. A work budget
 * learns cost per unit from late receipts and turns a millisecond limit into an allowance and a
 * tile edge. A tile partition hands out square pieces of a region. A packet window caps live
 * packets and keeps each credit until its receipts arrive. A queue and job pair, startup packet
 * batching and cover authorization are also tested. Each test builds fresh instances, and the
 * simulated latency sends GPU completion two frames after issue and the timing receipt three
 * frames after.
 */
using System;
using System.Collections.Generic;
using NUnit.Framework;
using ALRALOR.Game.SkyV7;
using ALRALOR.Shared.Sky.V7.Cells;
using ALRALOR.Shared.Sky.V7.Runtime;

namespace ALRALOR.Tests.EditMode
{
    public sealed class SkyV7NativeAdaptiveWorkTests
    {
        [Test]
        public void StableWorkFillsQuotaWithinSixReceiptsWithoutFiveSamplesPerSize()
        {
            var cost = new SkyV7NativeWorkBudget();
            Assert.That(cost.Measured, Is.False);
            double units = 1d;
            // Each pass feeds a receipt at 0.5 ms per unit and asks for the next allowance under a
            // 12 ms limit. Growth is capped at doubling and the prediction must stay within the
            // limit, so the fastest path is 2, 4, 8, 16 and then at most 24 units (12 ms). That is
            // why six receipts suffice to land between 10 and 12 ms.
            for (var receipt = 0; receipt < 6; receipt++)
            {
                cost.Observe(units, units * 0.5d, false);
                var next = cost.Allowance(12d);
                Assert.That(next, Is.LessThanOrEqualTo(units * 2d));
                Assert.That(cost.Predict(next), Is.LessThanOrEqualTo(12.000001d));
                units = next;
            }
            Assert.That(units * 0.5d, Is.InRange(10d, 12d));
            // Dropping the limit to 4 ms must shrink the allowance at once; the small tolerance
            // absorbs floating-point rounding in Predict.
            Assert.That(cost.Predict(cost.Allowance(4d)), Is.LessThanOrEqualTo(4.000001d));
        }

        [Test]
        public void R4ExpensivePacketSplitsNextRegionAndDoesNotPoisonCheapRegionForever()
        {
            var cost = new SkyV7NativeWorkBudget();
            // One expensive receipt of 2 units costing about 26 ms is roughly 13 ms per unit, so a
            // 12 ms allowance is under one unit and the tile edge must fall between 1 and 16.
            cost.Observe(2d, 26.11629164312035d, false);
            Assert.That(cost.TileEdge(cost.Allowance(12d)), Is.InRange(1, 16));

            // Sixteen cheap receipts at 0.5 ms per unit must pull the estimate back down, proving
            // the expensive sample does not hold the region small forever.
            for (var i = 0; i < 16; i++)
            {
                cost.Observe(1d, 0.5d, false);
            }
            Assert.That(cost.Allowance(12d), Is.GreaterThanOrEqualTo(2d));
            Assert.That(cost.TileEdge(cost.Allowance(4d)), Is.GreaterThanOrEqualTo(32));
        }

        [Test]
        public void ChangingRegionSizeCoversParentExactlyOnceEvenAfterLateSplit()
        {
            var partition = new SkyV7NativeTilePartition();
            // A 128 by 128 region; the writes array counts how often each pixel is covered, and
            // every count must end at exactly one, meaning no gaps and no overlaps.
            partition.Reset(128);
            var writes = new int[128, 128];
            var pieces = 0;
            while (!partition.Empty && pieces < 20000)
            {
                // The first request is 32, the next nineteen are 8, and the rest are 64, so the
                // partition must handle both a late split and a size increase. The 20000 cap only
                // stops the loop if the partition never empties.
                var edge = pieces == 0 ? 32 : (pieces < 20 ? 8 : 64);
                var part = partition.Take(edge);
                // A returned piece may be smaller than requested, for example at a region edge,
                // but never larger and never empty.
                Assert.That(part.Edge, Is.InRange(1, edge));
                for (var y = part.Y; y < part.Y + part.Edge; y++)
                {
                    for (var x = part.X; x < part.X + part.Edge; x++)
                    {
                        writes[x, y]++;
                    }
                }
                pieces++;
            }
            // More than twenty pieces proves the small requests were actually served.
            Assert.That(pieces, Is.GreaterThan(20));
            foreach (var write in writes)
            {
                Assert.That(write, Is.EqualTo(1));
            }
        }

        [Test]
        public void PacketWindowIssuesEveryFrameDespiteTwoFrameGpuAndThreeFrameReceiptLatency()
        {
            var window = new SkyV7NativePacketWindow();
            var packets = new List<SkyV7NativePacketWindow.Packet>();

            // Forty frames where each packet gets its GPU completion two frames after issue and
            // its timing receipt and retirement three frames after. With that latency at most
            // three packets are live after each reservation, under the window's limit of four.
            for (var frame = 0; frame < 40; frame++)
            {
                foreach (var packet in packets)
                {
                    if (packet.Frame + 2 == frame)
                    {
                        window.CompleteGpu(packet.Ticket, false);
                    }
                    if (packet.Frame + 3 == frame)
                    {
                        // A NaN timing is an unpriced receipt; the window must still accept it and
                        // let the packet retire.
                        window.CompleteTiming(packet.Frame, double.NaN);
                        window.Retire(packet.Ticket);
                    }
                }

                var issued = window.Reserve(frame, 1, 12d, true, 8d, 8, 0, false, false);
                Assert.That(issued, Is.Not.Null, "Пустой кадр из-за latency receipt/completion: " + frame);
                packets.Add(issued);
                Assert.That(window.Count, Is.LessThanOrEqualTo(4));
            }

            Assert.That(packets.Count, Is.EqualTo(40));
        }

        [Test]
        public void RealQueuePipelinesThenDrainsHighCreditsOnPhaseChangeAndCancellation()
        {
            // The clock always returns 0, so only BeginFrame drives progress; DelayedGpuCommands
            // completes its packets by frame number.
            var budget = new SkyV7FrameBudget(() => 0d);
            var queue = new SkyV7UnityQueue(budget, 4, 2);
            var commands = new DelayedGpuCommands(budget);
            var job = queue.Start(commands, 0, 1);

            // At 12 ms the job submits once per frame, because packets drain three frames after
            // issue and the window never fills.
            for (var frame = 0; frame < 10; frame++)
            {
                budget.BeginFrame(frame, 12d);
                job.Step();
            }
            Assert.That(commands.Submitted, Is.EqualTo(10));

            // After the limit drops to 4 ms, nothing is submitted until every packet issued under
            // the old 12 ms credit has drained; submission only resumes in frame 13.
            for (var frame = 10; frame <= 12; frame++)
            {
                budget.BeginFrame(frame, 4d);
                job.Step();
            }
            Assert.That(commands.Submitted, Is.EqualTo(10), "Flight ждёт выданные 12 ms credits");

            budget.BeginFrame(13, 4d);
            job.Step();
            Assert.That(commands.Submitted, Is.EqualTo(11));

            // Cancel leaves the frame 13 packet in flight. It gets its GPU completion at frame 15
            // and timing at frame 16, so three Pump calls are needed to drain it without
            // submitting anything new.
            job.Cancel();
            Assert.That(queue.PendingCount, Is.GreaterThan(0));
            for (var frame = 14; frame <= 16; frame++)
            {
                budget.BeginFrame(frame, 4d);
                queue.Pump();
            }
            Assert.That(queue.PendingCount, Is.Zero);
            Assert.That(commands.Window.Count, Is.Zero);
            Assert.That(commands.Submitted, Is.EqualTo(11));
            Assert.That(job.State, Is.EqualTo(SkyJobState.Cancelled));
        }

        [Test]
        public void NewTileSizeMustDrainThenProbeBeforeItCanBePipelined()
        {
            var cost = new SkyV7NativeWorkBudget();
            var window = new SkyV7NativePacketWindow();
            cost.Observe(1d, 1d, false);
            // Only edge 32 is recorded as known, so KnowsTileEdge(16) is false for the checks that
            // follow.
            cost.ObserveTileEdge(32);
            var full = window.Reserve(10, 1, 12d, true, 2d, 2, 32, false, false);

            // While a full-size packet is live, work at an unknown tile edge cannot be issued.
            Assert.That(window.CanIssue(1, 12d, cost.KnowsTileEdge(16), null), Is.False);
            window.CompleteGpu(full.Ticket, false);
            window.CompleteTiming(10, double.NaN);
            window.Retire(full.Ticket);

            // After the window drains, a single small probe of 0.25 units at edge 16 is reserved.
            var probe = window.Reserve(13, 1, 12d, cost.KnowsTileEdge(16), 0.250d, 1, 16, false, false);
            Assert.That(probe, Is.Not.Null);
            Assert.That(window.CanIssue(1, 12d, cost.KnowsTileEdge(16), null), Is.False);
            cost.Observe(0.250d, 3d, false);
            cost.ObserveTileEdge(16);
            // Observing the probe's cost makes edge 16 known, but the live probe still blocks
            // issue until its timing, GPU completion and retirement are all done.
            Assert.That(window.CanIssue(1, 12d, cost.KnowsTileEdge(16), null), Is.False, "probe still owns its credit");
            window.CompleteTiming(13, 3d);
            window.CompleteGpu(probe.Ticket, false);
            window.Retire(probe.Ticket);
            Assert.That(window.CanIssue(1, 12d, cost.KnowsTileEdge(16), null), Is.True);
            // After the 3 ms probe receipt, a full 12 ms allowance must still predict within the
            // limit.
            Assert.That(cost.Predict(cost.Allowance(12d)), Is.LessThanOrEqualTo(12.000001d));
        }

        [Test]
        public void CpuOrFaceCutoffLimitsGrowthEvenIfALargerReceiptArrivesLate()
        {
            var cost = new SkyV7NativeWorkBudget();
            // Receipts report 8 units, but only 1 unit was recorded as issued. The allowance must
            // then stay at 2 or below, twice the issued amount, even though a larger receipt
            // arrives late.
            cost.Observe(8d, 2d, false);
            cost.RecordIssue(1d);
            cost.Observe(8d, 2d, false);
            Assert.That(cost.Allowance(12d), Is.LessThanOrEqualTo(2d));
        }

        [Test]
        public void WindowRefusesDuplicateFrameAndFifthLivePacket()
        {
            var window = new SkyV7NativePacketWindow();
            // Four reservations in frames 0 to 3 fill the window.
            for (var frame = 0; frame < 4; frame++)
            {
                Assert.That(window.Reserve(frame, 1, 12d, true, 1d, 1, 0, false, false), Is.Not.Null);
            }
            // Frame 3 is refused because it already has a packet, and frame 4 is refused because
            // four packets are live.
            Assert.That(window.Reserve(3, 1, 12d, true, 1d, 1, 0, false, false), Is.Null);
            Assert.That(window.Reserve(4, 1, 12d, true, 1d, 1, 0, false, false), Is.Null);
            Assert.That(window.Count, Is.EqualTo(4));
        }

        [Test]
        public void InvalidCostRevokesGrowthAndMinimumPixelCannotReceiveKnownOverBudgetWork()
        {
            var cost = new SkyV7NativeWorkBudget();
            cost.Observe(1d, 0.5d, false);
            // A NaN cost invalidates what was learned, so a single bad receipt clears Measured.
            cost.Observe(1d, double.NaN, false);
            Assert.That(cost.Measured, Is.False);

            // Even 1/1024 of a unit costs 20 ms here, so the smallest piece is known to exceed 12
            // ms and the tile edge must be zero rather than one pixel.
            cost.Observe(1d / 1024d, 20d, false);
            Assert.That(cost.TileEdge(cost.Allowance(12d)), Is.Zero);
        }

        [Test]
        public void ExactStartupStopsAndDrainsBeforeReturningToTheFlightPlanner()
        {
            // Pins the phase for four flag combinations; with the first flag false, only the Stock
            // case is checked.
            Assert.That(SkyV7StartupPacket.Phase(true, true, false), Is.EqualTo(SkyV7StartupPhase.Record));
            Assert.That(SkyV7StartupPacket.Phase(true, false, true), Is.EqualTo(SkyV7StartupPhase.Drain));
            Assert.That(SkyV7StartupPacket.Phase(true, false, false), Is.EqualTo(SkyV7StartupPhase.RestartStock));
            Assert.That(SkyV7StartupPacket.Phase(false, true, false), Is.EqualTo(SkyV7StartupPhase.Stock));
        }

        [Test]
        public void ExactStartupAuthorizationIsBoundToThisFrameAndBuildingCell()
        {
            var budget = new SkyV7FrameBudget(() => 0d);
            var policy = new SkyCellPolicy(4);
            // SectorTopology gets 3 with a single gate, and policy.Current is the cell entered,
            // whose index and generation bind the authorization.
            policy.EnterGame(new SectorTopology(3, new[] { new SkyGate(1, 10f) }));
            var cell = policy.Current;
            var generation = cell.Generation;
            var opaque = false;

            budget.BeginFrame(12, 12d);
            budget.SetCoveredEntry(12, true);
            // A cover flag with no owner list is not enough.
            Assert.That(budget.AllowsStartupRecording(cell.Index, generation), Is.False, "Fleet cover alone");

            budget.SetCoveredEntry(12, true, (policy, new[] { 1, 2, 4, 5 }));
            // The owner list 1, 2, 4, 5 lacks the 3 passed to SectorTopology, so recording is
            // still refused.
            Assert.That(budget.AllowsStartupRecording(cell.Index, generation), Is.False, "Unlisted owner");

            opaque = true;
            // With the listed owner and an opacity callback reporting true, recording is allowed
            // only for the current generation.
            budget.SetCoveredEntry(12, true, (policy, new[] { 1, 2, 3, 4 }), () => opaque);
            Assert.That(budget.AllowsStartupRecording(cell.Index, generation), Is.True);
            Assert.That(budget.AllowsStartupRecording(cell.Index, generation + 1), Is.False);

            // The callback is evaluated on each query, so losing opacity after authorization
            // revokes it immediately.
            opaque = false;
            Assert.That(budget.AllowsStartupRecording(cell.Index, generation), Is.False, "Actual cover revoked after recording");

            // Cover set for one frame expires with the next BeginFrame, and re-entering the same
            // frame at a lower limit also revokes it.
            budget.BeginFrame(13, 12d);
            Assert.That(budget.AllowsStartupRecording(cell.Index, generation), Is.False, "Cover frame expired");
            budget.SetCoveredEntry(13, true, (policy, new[] { 1, 2, 3, 4 }));
            budget.BeginFrame(13, 4d);
            Assert.That(budget.AllowsStartupRecording(cell.Index, generation), Is.False, "Phase downshift");
        }

        [Test]
        public void FixedStartupCanRetireWithoutATimingPriceButRequiresGpuReceipt()
        {
            var window = new SkyV7NativePacketWindow();
            // Reserved with an unknown price; StartupRecord and RequiresTiming are set on the
            // returned packet afterwards.
            var packet = window.Reserve(11, 1, 12d, false, 8d, 8, 0, false, false);
            packet.StartupRecord = true;
            packet.RequiresTiming = false;

            Assert.That(window.Poll(packet.Ticket), Is.EqualTo(SkyV7GpuCompletion.Pending));
            // While the packet is live, neither an unpriced 12 ms issue nor a priced 4 ms issue
            // may proceed.
            Assert.That(window.CanIssue(1, 12d, false, null), Is.False);
            Assert.That(window.CanIssue(1, 4d, true, null), Is.False);
            window.CompleteGpu(packet.Ticket, false);
            Assert.That(window.Poll(packet.Ticket), Is.EqualTo(SkyV7GpuCompletion.Complete));
            // Retirement succeeds here without CompleteTiming because RequiresTiming was cleared;
            // the GPU receipt alone is required.
            window.Retire(packet.Ticket);
            Assert.That(window.CanIssue(1, 4d, true, null), Is.True);
        }

        [Test]
        public void CoveredPacketKeepsAnEntireCanonicalTileRowAcrossCpuSlices()
        {
            // Tiles 8 to 15 with five rectangles each all fit, giving 40 portions. Tile 16 and a
            // different stage are both refused.
            var packet = new SkyV7StartupPacket(1, 8, 8);

            for (var tile = 8; tile < 16; tile++)
            {
                for (var rectangle = 0; rectangle < 5; rectangle++)
                {
                    Assert.That(packet.CanRecord(1, tile), Is.True);
                    packet.Recorded();
                }
            }

            Assert.That(packet.Portions, Is.EqualTo(40));
            Assert.That(packet.CanRecord(1, 16), Is.False);
            Assert.That(packet.CanRecord(2, 15), Is.False);
        }

        [Test]
        public void CoveredPacketBatchesRealVolumeLayersAndIncludesAttWithFirstFaintGroup()
        {
            // A stage 5 packet takes sixteen rectangles on tile 0, then refuses a seventeenth and
            // a different stage.
            var field = new SkyV7StartupPacket(5, 0, 8);
            for (var rectangle = 0; rectangle < 16; rectangle++)
            {
                Assert.That(field.CanRecord(5, 0), Is.True);
                field.Recorded();
            }
            Assert.That(field.CanRecord(5, 0), Is.False);
            Assert.That(field.CanRecord(0, 0), Is.False);

            // A stage 2 record on tile 63 shares its packet with 32 stage 3 records on the same
            // tile, for 33 portions, then refuses more and another tile.
            var stars = new SkyV7StartupPacket(2, 63, 8);
            Assert.That(stars.CanRecord(2, 63), Is.True);
            stars.Recorded();
            for (var faint = 0; faint < 32; faint++)
            {
                Assert.That(stars.CanRecord(3, 63), Is.True);
                stars.Recorded();
            }
            Assert.That(stars.CanRecord(3, 63), Is.False);
            Assert.That(stars.CanRecord(3, 127), Is.False);
            Assert.That(stars.Portions, Is.EqualTo(33));
        }

        [TestCase(96, 160, 1, 213, 107)]
        [TestCase(0, 0, 2, 277, 103)]
        [TestCase(0, 0, 1, 128, 73)]
        [TestCase(0, 0, 1, 181, 85)]
        public void CoveredPacketBoundIncludesAllFourAcceptedWorkloads(int field, int shadow, int galaxies, int faint, int expected)
        {
            // Record opens a new packet whenever the current one is absent or refuses the next
            // rectangle, counting both packets and portions.
            SkyV7StartupPacket? current = null;
            var packets = 0;
            var portions = 0;
            void Record(int stage, int tile, int count)
            {
                for (var rectangle = 0; rectangle < count; rectangle++)
                {
                    if (current is not { } value || !value.CanRecord(stage, tile))
                    {
                        value = new SkyV7StartupPacket(stage, tile, 8);
                        packets++;
                    }
                    value.Recorded();
                    current = value;
                    portions++;
                }
            }

            Record(5, 0, field);
            Record(0, 0, shadow);
            // Six bins of 64 tiles: each tile gets 3 plus the galaxies count of stage 1
            // rectangles, with one extra on the bin's first tile. Each bin's last tile then gets
            // one stage 2 record and the faint count of stage 3 records.
            for (var bin = 0; bin < 6; bin++)
            {
                for (var tile = 0; tile < 64; tile++)
                {
                    Record(1, bin * 64 + tile, 3 + galaxies + (tile == 0 ? 1 : 0));
                }
                Record(2, bin * 64 + 63, 1);
                Record(3, bin * 64 + 63, faint);
            }
            Record(4, 384, 1);

            // The six extra first-tile rectangles and the six stage 2 records are the 2 in 6 * (2
            // + faint). For the third case this gives 384 * 4 + 6 * 130 + 1 = 2317 portions.
            Assert.That(portions, Is.EqualTo(field + shadow + 384 * (3 + galaxies) + 6 * (2 + faint) + 1));
            Assert.That(packets, Is.EqualTo(expected));
        }

        [TestCase(false)]
        [TestCase(true)]
        public void RecordedCoverCommandsAreRejectedBeforeExecuteWhenPhysicalCoverIsLost(bool guardThrows)
        {
            var queue = new SkyV7RenderPacketQueue<int>();
            var opaque = true;
            var draws = 0;
            var rejects = 0;

            // One command for frame 12 with key 1; its execute callback must never run, the error
            // handler counts rejections, and the guard reports physical cover.
            queue.Enqueue(
                12,
                1,
                () => Assert.Fail("Issued after cover loss"),
                error =>
                {
                    Assert.That(error, Is.TypeOf<SkyV7CoveredRenderRevokedException>());
                    rejects++;
                },
                () => !opaque ? (!guardThrows ? false : throw new InvalidOperationException("Presenter destroyed")) : true);
            opaque = false;
            // Flush checks the guard before executing, so there are no draws and one rejection,
            // and the command leaves the queue.
            queue.Flush(12, _ => draws++);

            Assert.That(draws, Is.Zero);
            Assert.That(rejects, Is.EqualTo(1));
            Assert.That(queue.Count, Is.Zero);
        }

        [Test]
        public void WindowKeepsCancelledResourcesAndDownshiftBlockedUntilGpuAndTimingDrain()
        {
            var window = new SkyV7NativePacketWindow();
            var packet = window.Reserve(10, 1, 12d, false, 1d, 1, 0, false, false);
            Assert.That(packet, Is.Not.Null);
            // Until drained, the live packet blocks an unpriced issue, a different stage and a
            // lower 4 ms limit.
            Assert.That(window.CanIssue(1, 12d, false, null), Is.False, "Цена неизвестна");
            Assert.That(window.CanIssue(2, 12d, true, null), Is.False, "Другая стадия");
            Assert.That(window.CanIssue(1, 4d, true, null), Is.False, "Старый 12 ms credit");
            // Retire throws until both receipts exist; the timing receipt alone is not enough.
            Assert.Throws<InvalidOperationException>(() => window.Retire(packet.Ticket));

            window.CompleteTiming(10, double.NaN);
            Assert.Throws<InvalidOperationException>(() => window.Retire(packet.Ticket));
            window.CompleteGpu(packet.Ticket, false);
            window.Retire(packet.Ticket);
            Assert.That(window.Count, Is.Zero);
            Assert.That(window.CanIssue(1, 4d, true, null), Is.True);
        }

        /// <summary>
        /// A job command double that reserves one packet per frame in its own window, using the
        /// budget's current frame and limit. Submitted caps the work at thirty.
        /// </summary>
        private sealed class DelayedGpuCommands : ISkyV7JobCommands
        {
            public readonly SkyV7FrameBudget Budget;
            public int Submitted;
            public readonly SkyV7NativePacketWindow Window = new SkyV7NativePacketWindow();
            public DelayedGpuCommands(SkyV7FrameBudget budget) { Budget = budget; }
            public bool HasNext => Submitted < 30;
            public double Progress => Submitted / 30d;
            public double GpuCostMs => double.NaN;
            public double CpuCostMs => 0.1d;
            public bool TrySubmit(out long ticket)
            {
                // A refused reservation reports ticket 0 and false, and Submitted is not
                // incremented.
                var packet = Window.Reserve(Budget.FrameId, 1, Budget.Limit, true, 2d, 2, 0, false, false);
                ticket = packet?.Ticket ?? 0L;
                if (packet == null)
                {
                    return false;
                }
                Submitted++;
                return true;
            }
            public SkyV7GpuCompletion Poll(long ticket)
            {
                var packet = Window.Find(ticket);
                // Completion is simulated in Poll from the current frame: GPU done two frames
                // after issue, timing three frames after. The queue only sees progress when it
                // polls.
                if (Budget.FrameId >= packet.Frame + 2)
                {
                    Window.CompleteGpu(ticket, false);
                }
                if (Budget.FrameId >= packet.Frame + 3)
                {
                    Window.CompleteTiming(packet.Frame, double.NaN);
                }
                return Window.Poll(ticket);
            }
            public void Retire(long ticket) => Window.Retire(ticket);
        }
    }
}
