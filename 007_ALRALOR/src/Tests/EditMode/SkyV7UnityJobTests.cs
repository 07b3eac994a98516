/*
 * Runs scripted scenarios against a per-frame work budget, a GPU submission queue with its jobs, a
 * render packet queue and a warm-up admission gate. Each test opens frames on one shared
 * SkyV7FrameBudget with BeginFrame(frame, quota). It then reserves cost directly or steps jobs,
 * and asserts what was admitted. Scripted command sources count issued, completed and retired
 * tickets. A test moves GPU completion forward by raising Completed and calling Pump, which must
 * come before the next Step can see freed credit. Setup runs before every test, so no budget or
 * clock state carries between tests.
 */
using NUnit.Framework;
using System;
using ALRALOR.Game.SkyV7;
using ALRALOR.Shared.Sky.V7.Runtime;

namespace ALRALOR.Tests.EditMode
{
    public sealed class SkyV7UnityJobTests
    {
        /// <summary>
        /// Clock read by the budget through the lambda built in Setup; a test assigns it to move
        /// CPU time forward between Reserve calls.
        /// </summary>
        private double now;
        private SkyV7FrameBudget budget;

        [Test]
        public void MeasuredPacketGrowsForLoadingAndShrinksForFlight()
        {
            // Five identical observations are recorded before choosing. The test then expects
            // quota 12 to yield a packet of 2 and quota 4 a packet of 1.
            SkyV7N1BatchBudget profile = new SkyV7N1BatchBudget();
            for (int i = 0; i < 5; i++) profile.Observe(1, 1, 3);
            Assert.That(profile.Choose(12, 16), Is.EqualTo(2));
            Assert.That(profile.Choose(4, 16), Is.EqualTo(1));
        }

        [SetUp]
        public void Setup()
        {
            // The lambda reads the field rather than a copied value, so later assignments to now
            // are seen by the budget.
            now = 0;
            budget = new SkyV7FrameBudget(() => now);
        }

        [Test]
        public void CoveredEntryUsesTheMeasuredPacketForAWholeRegionAndCannotRefillTheFrame()
        {
            // Regulator with quota 12 and calibration (100, 10). With no covered entry, the mapped
            // limit is expected to be its PortionUnits.
            SkyV8WorkRegulator regulator = new SkyV8WorkRegulator();
            regulator.SetQuota(12);
            regulator.InitializeCalibration(100, 10);
            budget.BeginFrame(4, 12);
            Assert.That(budget.MappedPortionLimit(regulator), Is.EqualTo(regulator.PortionUnits));

            // Marking frame 4 as a covered entry raises the mapped limit to the whole Allowance,
            // and a reservation of 10 fits.
            budget.SetCoveredEntry(4, true);
            Assert.That(budget.MappedPortionLimit(regulator), Is.EqualTo(regulator.Allowance));
            Assert.That(budget.Reserve(10, 1), Is.True);
            budget.SetCoveredEntry(4, false);
            Assert.That(budget.MappedPortionLimit(regulator), Is.EqualTo(regulator.PortionUnits));
            // Clearing the flag restores PortionUnits but not credit: 12 - 10 leaves 2, so the
            // covered region cannot refill the frame.
            Assert.That(budget.Remaining, Is.EqualTo(2));
            budget.SetCoveredEntry(4, true);

            // A new frame number starts without the covered flag left set for frame 4.
            budget.BeginFrame(5, 12);
            Assert.That(budget.MappedPortionLimit(regulator), Is.EqualTo(regulator.PortionUnits));
            // After a same-frame downgrade to quota 4, setting the flag for frame 5 still leaves
            // the limit at PortionUnits.
            budget.BeginFrame(5, 4);
            budget.SetCoveredEntry(5, true);
            Assert.That(budget.MappedPortionLimit(regulator), Is.EqualTo(regulator.PortionUnits));
        }

        [Test]
        public void BeginFrame_DuplicateOrOlderFrameCannotRefillSharedQuota()
        {
            // Frame 5 opens with 4; reserving 3 leaves 1 unit.
            Assert.That(budget.BeginFrame(5, 4), Is.True);
            Assert.That(budget.Reserve(3, .1), Is.True);
            // Reopening the same frame or an older one returns false and keeps the spent credit.
            // So 2 no longer fits, while the last 1 still does.
            Assert.That(budget.BeginFrame(5, 4), Is.False);
            Assert.That(budget.BeginFrame(4, 4), Is.False);
            Assert.That(budget.Reserve(2, .1), Is.False);
            Assert.That(budget.Reserve(1, .1), Is.True);

            // Only a strictly newer frame number resets Remaining to the full quota.
            Assert.That(budget.BeginFrame(6, 4), Is.True);
            Assert.That(budget.Remaining, Is.EqualTo(4));
        }

        [TestCase(0d)]
        [TestCase(-1d)]
        [TestCase(double.NaN)]
        [TestCase(double.PositiveInfinity)]
        public void InvalidPrice_ReservesFullFrameAndCannotFollowOtherWork(double price)
        {
            // With 0.5 already reserved, a zero, negative, NaN or infinite price is refused.
            budget.BeginFrame(0, 4);
            Assert.That(budget.Reserve(.5, .1), Is.True);
            Assert.That(budget.Reserve(price, .1), Is.False);
            // On a fresh frame the invalid price is admitted, but it takes the whole frame, so
            // even 0.01 afterwards fails.
            budget.BeginFrame(1, 4);
            Assert.That(budget.Reserve(price, .1), Is.True);
            Assert.That(budget.Reserve(.01, .1), Is.False);
        }

        /// <summary>
        /// 12.01 sits just above the 12 quota used for loading frames elsewhere, and the test
        /// expects it rejected like zero, negative and non-finite values.
        /// </summary>
        [TestCase(0d)]
        [TestCase(-1d)]
        [TestCase(12.01d)]
        [TestCase(double.NaN)]
        [TestCase(double.PositiveInfinity)]
        public void InvalidBudget_DoesNotOpenFrame(double value)
        {
            Assert.That(budget.BeginFrame(0, value), Is.False);
            Assert.That(budget.Reserve(1, .1), Is.False);
        }

        [Test]
        public void LoadingQuotaAndSameFrameDowngradeNeverRefillFlightBudget()
        {
            // Loading frame 0 with quota 12 spends 10. Downgrading the same frame to 4 sets Limit
            // to 4, and since 10 already exceeds 4, even 0.1 is refused.
            Assert.That(budget.BeginFrame(0, 12), Is.True);
            Assert.That(budget.Reserve(10, .1), Is.True);
            budget.BeginFrame(0, 4);
            Assert.That(budget.Limit, Is.EqualTo(4));
            Assert.That(budget.Reserve(.1, .1), Is.False);

            // After loading attribution ends, the same aggregate is no longer
            // classified as the larger loading quota. Only the next host frame may
            // expose the flight budget; another downgraded consumer cannot spend the
            // unused remainder of the previous loading frame.
            budget.BeginFrame(1, 4);
            Assert.That(budget.Reserve(.1, .1), Is.False,
                "First flight frame drains high-budget work");
            // The second flight frame after the loading spend gets the full 4 units again.
            budget.BeginFrame(2, 4);
            Assert.That(budget.Reserve(4, .1), Is.True);
        }

        [Test]
        public void PhaseChangeAfterLoadingBeginFrameStillBlocksFirstFlightFrame()
        {
            budget.BeginFrame(0, 12);
            budget.Reserve(10, .1);

            // Frame 1 is opened at 12 and then downgraded to 4 in the same frame. The barrier from
            // frame 0's spend of 10 must still hold whichever call comes first.
            budget.BeginFrame(1, 12);
            budget.BeginFrame(1, 4);

            Assert.That(budget.Reserve(1, .1), Is.False,
                "Порядок host update/смены фазы не снимает барьер");
            budget.BeginFrame(2, 4);
            Assert.That(budget.Reserve(4, .1), Is.True);
        }

        [Test]
        public void FlightWaitsForPendingLoadingPacketEvenAfterCancellation()
        {
            SkyV7UnityQueue queue = new SkyV7UnityQueue(budget, 4, 2);
            // The loading source has one packet priced 10 and the flight source one packet priced
            // 1.
            Commands loading = new Commands(1, 10);
            Commands flight = new Commands(1, 1);
            SkyV7UnityJob old = queue.Start(loading, 0, 1);
            SkyV7UnityJob next = queue.Start(flight, 1, 2);

            // The loading packet is issued under quota 12 and then cancelled. Cancelling does not
            // retire the packet already submitted.
            budget.BeginFrame(0, 12);
            old.Step();
            old.Cancel();
            // Three flight frames pass, and the flight job issues nothing while the loading packet
            // is unretired.
            for (int frame = 1; frame <= 3; frame++)
            {
                budget.BeginFrame(frame, 4);
                next.Step();
            }

            Assert.That(flight.Issued, Is.Zero);
            // Only after the loading ticket completes and Pump retires it does the next frame let
            // the flight packet out.
            loading.Completed = 1;
            queue.Pump();
            budget.BeginFrame(4, 4);
            next.Step();
            Assert.That(flight.Issued, Is.EqualTo(1));
        }

        [Test]
        public void SameRunningJobUsesCurrentQuotaForFourFlightFramesAfterLoadingDrain()
        {
            SkyV7UnityQueue queue = new SkyV7UnityQueue(budget, 4, 2);
            // Eight packets priced 3. Frame 0 at quota 12 admits four (4 × 3 = 12), and the job
            // stays Running.
            Commands source = new Commands(8, 3);
            SkyV7UnityJob job = queue.Start(source, 0, 7);

            budget.BeginFrame(0, 12);
            job.Step();
            Assert.That(source.Issued, Is.EqualTo(4));
            Assert.That(job.State, Is.EqualTo(SkyJobState.Running));

            // The old packet remains in flight. The next flight frame only waits for
            // its retirement and cannot expose a competitor through the drain window.
            budget.BeginFrame(1, 4);
            job.Step();
            Assert.That(source.Issued, Is.EqualTo(4), "Старые GPU-команды ещё не завершены");

            // The loading packets complete and are pumped in frame 2, yet that frame still issues
            // nothing.
            source.Completed = 4;
            budget.BeginFrame(2, 4);
            queue.Pump();
            job.Step();
            Assert.That(source.Issued, Is.EqualTo(4), "Кадр drain не становится новым flight ISSUE");

            // Each of frames 3 to 6 admits exactly one packet of 3 from quota 4, leaving 1. The
            // second Step in a frame issues nothing because 3 does not fit in 1. Four loading plus
            // four flight packets give the eight total.
            for (int frame = 3; frame <= 6; frame++)
            {
                int before = source.Issued;
                budget.BeginFrame(frame, 4);
                job.Step();
                job.Step();
                Assert.That(source.Issued - before, Is.EqualTo(1), "flight frame " + frame);
                Assert.That(budget.Remaining, Is.EqualTo(1));
                Assert.That(job.State, Is.EqualTo(SkyJobState.Running),
                    "Ready ждёт completion последней порции");
                // Complete every packet issued so far.
                source.Completed = source.Issued;
                queue.Pump();
            }

            // Ready appears only after the last flight packet completes and is pumped, with all
            // eight tickets retired.
            Assert.That(job.State, Is.EqualTo(SkyJobState.Ready));
            Assert.That(source.Retired, Is.EqualTo(8));
        }

        [Test]
        public void CpuDeadline_IsAbsoluteAcrossCallsAndReservesSubmissionTail()
        {
            budget.BeginFrame(0, 4);
            // The frame opened at time 0 with quota 4. At 3.95, a CPU cost of 0.1 would end at
            // 4.05, past the limit, so it is refused.
            now = 3.95d;
            Assert.That(budget.Reserve(.1, .1), Is.False);
            // A NaN CPU cost is refused as well.
            Assert.That(budget.Reserve(.1, double.NaN), Is.False);
            // At 4.1 the deadline has already passed, so even a 0.001 CPU cost fails; the limit
            // counts from frame start, not per call.
            now = 4.1d;
            Assert.That(budget.Reserve(.1, .001), Is.False);
        }

        [Test]
        public void Queue_IssuesSeveralMeasuredPortionsAndIncludesMipsBeforeReady()
        {
            SkyV7UnityQueue queue = new SkyV7UnityQueue(budget, 4, 2);
            // Six portions priced 0.8. Frame 0 is expected to issue four of them, with four
            // pending and progress below 1.
            Commands source = new Commands(6, .8d);
            SkyV7UnityJob job = queue.Start(source, 0, 7);
            budget.BeginFrame(0, 4);
            Assert.That(job.Step(), Is.EqualTo(SkyJobState.Running));
            Assert.That(source.Issued, Is.EqualTo(4));
            Assert.That(queue.PendingCount, Is.EqualTo(4));
            Assert.That(job.Progress, Is.LessThan(1d));

            // After the first four complete and are pumped, frame 1 issues the remaining two. The
            // job stays Running until those complete too.
            source.Completed = 4;
            budget.BeginFrame(1, 4);
            queue.Pump();
            job.Step();
            Assert.That(source.Issued, Is.EqualTo(6));
            Assert.That(job.State, Is.EqualTo(SkyJobState.Running));

            // Pump alone, without a new frame, moves the job to Ready with Progress exactly 1.
            source.Completed = 6;
            queue.Pump();
            Assert.That(job.State, Is.EqualTo(SkyJobState.Ready));
            Assert.That(job.Progress, Is.EqualTo(1d));
        }

        [Test]
        public void UnknownWork_UsesOneFrameUntilGpuPriceIsKnown()
        {
            SkyV7UnityQueue queue = new SkyV7UnityQueue(budget, 4, 2);
            // A NaN GPU price is an unknown cost. Two Steps in frame 0 still issue only one
            // packet.
            Commands source = new Commands(5, double.NaN);
            SkyV7UnityJob job = queue.Start(source, 0, 1);
            budget.BeginFrame(0, 4);
            job.Step();
            job.Step();
            Assert.That(source.Issued, Is.EqualTo(1));

            // Once that packet completes and is retired, the next frame issues one more.
            source.Completed = 1;
            queue.Pump();
            budget.BeginFrame(1, 4);
            job.Step();
            Assert.That(source.Issued, Is.EqualTo(2));
        }

        [Test]
        public void PendingPacket_DoesNotBlockIndependentWorkWithFreeCredit()
        {
            SkyV7UnityQueue queue = new SkyV7UnityQueue(budget, 4, 2);
            Commands first = new Commands(1, 1);
            Commands second = new Commands(2, 1);
            SkyV7UnityJob a = queue.Start(first, 0, 1);
            SkyV7UnityJob b = queue.Start(second, 1, 2);

            // Job a's unretired packet does not stop job b from issuing both of its packets in the
            // same frame, for 3 pending in total.
            budget.BeginFrame(0, 4);
            a.Step();
            b.Step();

            Assert.That(queue.PendingCount, Is.EqualTo(3));
            Assert.That(second.Issued, Is.EqualTo(2));
        }

        [Test]
        public void Cancel_HoldsCellAndCreditsUntilCompletion_StaleGenerationCannotPublish()
        {
            SkyV7UnityQueue queue = new SkyV7UnityQueue(budget, 2, 2);
            Commands old = new Commands(2, 1);
            SkyV7UnityJob first = queue.Start(old, 0, 1);
            budget.BeginFrame(0, 4);
            first.Step();
            // A second Cancel is repeated on purpose; the state stays Cancelled and the two issued
            // packets stay pending.
            first.Cancel();
            first.Cancel();
            Assert.That(first.State, Is.EqualTo(SkyJobState.Cancelled));
            Assert.That(queue.PendingCount, Is.EqualTo(2));
            // Starting new work with the same second argument 0 returns null while the cancelled
            // job's packets are unretired.
            Assert.That(queue.Start(new Commands(1, 1), 0, 2), Is.Null);

            // Completing both tickets and pumping twice retires each exactly once (Retired is 2,
            // not 4). That frees the slot but does not revive the cancelled job.
            old.Completed = 2;
            queue.Pump();
            queue.Pump(); // идемпотентный ретайр
            Assert.That(queue.PendingCount, Is.Zero);
            Assert.That(old.Retired, Is.EqualTo(2));
            Assert.That(queue.Start(new Commands(1, 1), 0, 2), Is.Not.Null);
            Assert.That(first.State, Is.EqualTo(SkyJobState.Cancelled));
        }

        [Test]
        public void Failure_DrainsAllSubmittedPacketsBeforeReleasingOwnership()
        {
            SkyV7UnityQueue queue = new SkyV7UnityQueue(budget, 2, 2);
            Commands source = new Commands(3, 1);
            SkyV7UnityJob job = queue.Start(source, 0, 1);
            budget.BeginFrame(0, 4);
            // Step issues packets from the three-packet source. Ticket 1 then completes with an
            // error while a later ticket is still pending.
            job.Step();
            source.Error = true;
            source.Completed = 1;
            queue.Pump();
            // The job reports Failed, but one packet stays pending and Start for the same slot
            // returns null until ticket 2 completes and is pumped.
            job.Finish();
            Assert.That(job.State, Is.EqualTo(SkyJobState.Failed));
            Assert.That(queue.PendingCount, Is.EqualTo(1));
            Assert.That(queue.Start(new Commands(1, 1), 0, 2), Is.Null);
            source.Completed = 2;
            queue.Pump();
            Assert.That(queue.PendingCount, Is.Zero);
            Assert.That(queue.Start(new Commands(1, 1), 0, 2), Is.Not.Null);
        }

        [Test]
        public void PollException_RetiresTicketAndReleasesOwnership()
        {
            SkyV7UnityQueue queue = new SkyV7UnityQueue(budget, 2, 2);
            // Every Poll throws. The test expects the failure reason to name ticket 1 and the
            // exception type, and the ticket still to be retired so the slot is free again.
            Commands source = new Commands(1, 1) { ThrowOnPoll = true };
            SkyV7UnityJob job = queue.Start(source, 0, 1);
            budget.BeginFrame(0, 4);
            job.Step();
            queue.Pump();
            job.Finish();
            // A throwing poll fails the job with its own reason and still retires the ticket.
            Assert.That(job.FailureReason, Does.StartWith("Poll ticket=1: InvalidOperationException"));
            Assert.That(source.Retired, Is.EqualTo(1));
            Assert.That(queue.PendingCount, Is.Zero);
            Assert.That(queue.Start(new Commands(1, 1), 0, 2), Is.Not.Null);
        }

        [Test]
        public void RejectedSubmission_DoesNotAdvanceCursorOrConsumeCredit()
        {
            SkyV7UnityQueue queue = new SkyV7UnityQueue(budget, 2, 2);
            // Every submission is refused. The expected result is no progress, no issued ticket
            // and no pending credit.
            Commands source = new Commands(3, 1) { Reject = true };
            SkyV7UnityJob job = queue.Start(source, 0, 1);
            budget.BeginFrame(0, 4);
            job.Step();
            Assert.That(job.Progress, Is.Zero);
            Assert.That(source.Issued, Is.Zero);
            Assert.That(queue.PendingCount, Is.Zero);
        }

        [TestCase(4.0)]
        [TestCase(12.0)]
        public void PendingUploadPoll_DoesNotConsumeFrameAdmissionForReadyUpload(
            double quota)
        {
            SkyV7UnityQueue queue = new SkyV7UnityQueue(budget, 4, 2);
            // The deferred upload reports no GPU work while Reject is set, and its price is
            // unknown (NaN).
            DeferredUpload upload = new DeferredUpload(1, double.NaN) { Reject = true };
            Commands ready = new Commands(1, 1);
            SkyV7UnityJob waiting = queue.Start(upload, 0, 1);
            SkyV7UnityJob normal = queue.Start(ready, 1, 2);
            budget.BeginFrame(0, quota);

            // The refused deferred poll leaves nothing pending, so the ready job in the same frame
            // still issues under both quota 4 and quota 12.
            waiting.Step();
            Assert.That(upload.Issued, Is.Zero);
            Assert.That(queue.PendingCount, Is.Zero,
                "The poll issued no GPU work and owns no completion credit");

            normal.Step();
            Assert.That(ready.Issued, Is.EqualTo(1),
                "A pending CPU read cannot spend admission needed by another ready upload");
            Assert.That(queue.PendingCount, Is.EqualTo(1));
            Assert.That(waiting.Progress, Is.Zero);

            ready.Completed = 1;
            queue.Pump();
            // On frame 1 at quota 4 the upload is accepted. The earlier empty poll left no
            // cooldown behind, even when frame 0 ran at 12.
            budget.BeginFrame(1, 4);
            upload.Reject = false;
            waiting.Step();
            Assert.That(upload.Issued, Is.EqualTo(1),
                "The empty loading poll must not create a phantom flight cooldown");
        }

        [TestCase(false)]
        [TestCase(true)]
        public void UnclassifiedNoIssue_KeepsExclusiveAdmissionForNativeBaselineOrException(
            bool throws)
        {
            SkyV7UnityQueue queue = new SkyV7UnityQueue(budget, 4, 2);
            // A plain source with unknown price either refuses or throws on submit. Neither case
            // implements the deferred interface, so the other job must not issue in that frame.
            Commands native = new Commands(1, double.NaN)
            {
                Reject = !throws,
                ThrowOnSubmit = throws
            };
            Commands ready = new Commands(1, 1);
            SkyV7UnityJob nativeJob = queue.Start(native, 0, 1);
            SkyV7UnityJob readyJob = queue.Start(ready, 1, 2);
            budget.BeginFrame(0, 4);

            nativeJob.Step();
            readyJob.Step();

            Assert.That(ready.Issued, Is.Zero,
                "No receipt alone is not proof that an exclusive native baseline may be shared");
            Assert.That(queue.PendingCount, Is.Zero);
            // A throwing submit fails the job; a plain refusal leaves it Running.
            Assert.That(nativeJob.State, Is.EqualTo(
                throws ? SkyJobState.Failed : SkyJobState.Running));
        }

        [Test]
        public void DeferredUploadException_KeepsConservativeAdmission()
        {
            SkyV7UnityQueue queue = new SkyV7UnityQueue(budget, 4, 2);
            // The upload implements the deferred interface but throws. The test expects the
            // exception to keep the whole frame, so the ready job issues nothing.
            DeferredUpload upload = new DeferredUpload(1, double.NaN)
            {
                Reject = true,
                ThrowOnSubmit = true
            };
            Commands ready = new Commands(1, 1);
            SkyV7UnityJob failed = queue.Start(upload, 0, 1);
            SkyV7UnityJob readyJob = queue.Start(ready, 1, 2);
            budget.BeginFrame(0, 4);

            failed.Step();
            readyJob.Step();

            Assert.That(failed.State, Is.EqualTo(SkyJobState.Failed));
            Assert.That(ready.Issued, Is.Zero,
                "Even typed opt-in cannot refund an exception or unknown outcome");
        }

        [Test]
        public void RejectedCoveredRenderRetiresWithoutReportingGpuConfirmationOrReady()
        {
            // Two packets priced 12, and this source reports Discarded instead of Complete.
            SkyV7UnityQueue queue = new SkyV7UnityQueue(budget, 1, 2);
            DiscardedCommands source = new DiscardedCommands(2, 12);
            SkyV7UnityJob job = queue.Start(source, 0, 1);
            // Frame 10 at quota 12 leaves one packet pending. Frame 11 at quota 4 then has no
            // Remaining credit.
            budget.BeginFrame(10, 12);

            job.Step();
            Assert.That(job.Pending, Is.EqualTo(1));
            budget.BeginFrame(11, 4);
            Assert.That(budget.Remaining, Is.Zero);

            // A discarded completion retires the ticket and frees the credit, but does not count
            // as confirmed and does not make the job Ready.
            source.Completed = 1;
            queue.Pump();
            Assert.That(job.ConfirmedPackets, Is.Zero);
            Assert.That(job.State, Is.EqualTo(SkyJobState.Running));
            Assert.That(source.Retired, Is.EqualTo(1));
            Assert.That(queue.PendingCount, Is.Zero);
        }

        [Test]
        public void JobCancellationRevokesQueuedCommandsBeforeRenderWithoutReturningItsCreditEarly()
        {
            // The job's commands enqueue into this render queue instead of reaching the GPU
            // directly.
            SkyV7RenderPacketQueue<int> render = new SkyV7RenderPacketQueue<int>();
            SkyV7UnityQueue queue = new SkyV7UnityQueue(budget, 1, 2);
            DeferredCoverCommands source = new DeferredCoverCommands(render);
            SkyV7UnityJob job = queue.Start(source, 0, 1);

            budget.BeginFrame(10, 12);
            job.Step();
            // Cancel must call CancelUnsubmitted, which sets Revoked. The pending credit stays
            // held until the packet's fate is known.
            job.Cancel();
            Assert.That(queue.PendingCount, Is.EqualTo(1));
            Assert.That(source.Revoked, Is.True);

            // Flushing frame 10 must take the discard path, because the enqueue condition now
            // returns false. That sets discarded, and the next Pump can retire the ticket.
            render.Flush(10, _ => Assert.Fail("A cancelled recording cannot execute"));
            queue.Pump();
            Assert.That(queue.PendingCount, Is.Zero);
            Assert.That(job.ConfirmedPackets, Is.Zero);
            Assert.That(job.State, Is.EqualTo(SkyJobState.Cancelled));
        }

        [Test]
        public void ContextInvalidation_RevokesReadyAndCancelsPendingGeneration()
        {
            SkyV7UnityQueue queue = new SkyV7UnityQueue(budget, 2, 2);
            Commands source = new Commands(1, 1);
            SkyV7UnityJob job = queue.Start(source, 0, 1);
            budget.BeginFrame(0, 4);
            // One packet is issued, completed and pumped, so the job reaches Ready before
            // invalidation.
            job.Step();
            source.Completed = 1;
            queue.Pump();
            Assert.That(job.State, Is.EqualTo(SkyJobState.Ready));

            // Invalidate is expected to turn even a Ready job into Cancelled and drop its progress
            // below 1.
            queue.Invalidate();
            Assert.That(job.State, Is.EqualTo(SkyJobState.Cancelled));
            Assert.That(job.Progress, Is.LessThan(1));
        }

        [Test]
        public void IndivisibleWarm_OnlyTwoExclusiveFramesUnderConnectingHold()
        {
            // The warm gate is tried with cost 40 and two flags; only the call with both flags set
            // is admitted.
            SkyV7WarmAdmission warm = new SkyV7WarmAdmission(budget);
            budget.BeginFrame(0, 4);
            Assert.That(warm.TryEnter(40, false, true), Is.False);
            Assert.That(warm.TryEnter(40, true, false), Is.False);
            Assert.That(warm.TryEnter(40, true, true), Is.True);
            // A second entry in the same frame is refused, and the entered warm also blocks
            // ordinary Reserve calls.
            Assert.That(warm.TryEnter(40, true, true), Is.False);
            Assert.That(budget.Reserve(.1, .1), Is.False);
            budget.BeginFrame(1, 4);
            // In frame 1 a cost of 51 is refused while 40 is admitted again. In frame 2 a third
            // warm entry is refused, but an entry of cost 1 with both flags clear is admitted.
            Assert.That(warm.TryEnter(51, true, true), Is.False);
            Assert.That(warm.TryEnter(40, true, true), Is.True);
            budget.BeginFrame(2, 4);
            Assert.That(warm.TryEnter(40, true, true), Is.False);
            Assert.That(warm.TryEnter(1, false, false), Is.True);
        }

        /// <summary>
        /// Reports deferred without GPU work exactly when Reject is set, so one flag drives both
        /// the refusal and the deferred report.
        /// </summary>
        private sealed class DeferredUpload :
            Commands, ISkyV7DeferredSubmission
        {
            public DeferredUpload(int count, double cost) : base(count, cost)
            {
            }

            public bool DeferredWithoutGpuWork { get { return Reject; } }
        }

        /// <summary>
        /// Each submit enqueues a render packet for frame 10 under ticket 1. HasNext is always
        /// true, so only cancellation stops further work.
        /// </summary>
        private sealed class DeferredCoverCommands : ISkyV7JobCommands,
            ISkyV7UnsubmittedWork
        {
            private readonly SkyV7RenderPacketQueue<int> render;
            /// <summary>
            /// Set by the render queue's discard callback. Until then Poll reports Pending, which
            /// keeps the ticket's credit held.
            /// </summary>
            private bool discarded;
            public bool Revoked { get; private set; }

            public DeferredCoverCommands(SkyV7RenderPacketQueue<int> render)
            {
                this.render = render;
            }

            public bool HasNext { get { return true; } }
            public double Progress { get { return 0; } }
            public double GpuCostMs { get { return 12; } }
            public double CpuCostMs { get { return .1; } }

            public bool TrySubmit(out long ticket)
            {
                ticket = 1L;
                // The execute callback fails the test. The discard callback marks the packet, and
                // the condition lets the packet run only while it has not been revoked.
                render.Enqueue(10, 1, () => Assert.Fail("Issued"),
                    _ => discarded = true, () => !Revoked);
                return true;
            }

            public SkyV7GpuCompletion Poll(long ticket)
            {
                return discarded ? SkyV7GpuCompletion.Discarded
                    : SkyV7GpuCompletion.Pending;
            }

            public void Retire(long ticket) { }
            public void CancelUnsubmitted() { Revoked = true; }
        }

        /// <summary>
        /// Uses the same ticket numbering as Commands, but a finished ticket reports Discarded
        /// instead of Complete.
        /// </summary>
        private sealed class DiscardedCommands : Commands
        {
            public DiscardedCommands(int count, double cost) : base(count, cost)
            {
            }

            public override SkyV7GpuCompletion Poll(long ticket)
            {
                return ticket > Completed ? SkyV7GpuCompletion.Pending
                    : SkyV7GpuCompletion.Discarded;
            }
        }

        /// <summary>
        /// Tickets are 1-based submission counts, and a ticket counts as finished once the test
        /// raises Completed to or past it. Progress follows submissions, not completions.
        /// </summary>
        private class Commands : ISkyV7JobCommands
        {
            private readonly int total;
            private readonly double price;
            public int Issued;
            /// <summary>
            /// Highest finished ticket, set by the test. For example, 4 makes tickets 1 to 4
            /// finished and ticket 5 pending.
            /// </summary>
            public int Completed;
            /// <summary>
            /// Counts Retire calls, so any second retirement of the same ticket would show as an
            /// extra count.
            /// </summary>
            public int Retired;
            public bool Error;
            public bool Reject;
            public bool ThrowOnSubmit;
            public bool ThrowOnPoll;

            public Commands(int count, double cost)
            {
                total = count;
                price = cost;
            }

            public bool HasNext { get { return Issued < total; } }
            public double Progress { get { return (double)Issued / total; } }
            public double GpuCostMs { get { return price; } }
            public double CpuCostMs { get { return .1; } }

            public bool TrySubmit(out long ticket)
            {
                // Assigned first so the out parameter already has a value before the throwing and
                // refusing branches; a refused submit leaves Issued unchanged.
                ticket = 0;
                if (ThrowOnSubmit) throw new InvalidOperationException(
                    "Unknown submission outcome");
                if (Reject) return false;
                // Pre-increment makes the first ticket 1, matching the ticket numbers the tests
                // expect.
                ticket = ++Issued;
                return true;
            }

            public virtual SkyV7GpuCompletion Poll(long ticket)
            {
                if (ThrowOnPoll) throw new InvalidOperationException("Poll failed");
                if (ticket > Completed) return SkyV7GpuCompletion.Pending;
                // Error applies to every finished ticket polled after it is set; tickets still
                // above Completed remain Pending.
                return Error ? SkyV7GpuCompletion.Failed
                    : SkyV7GpuCompletion.Complete;
            }

            public void Retire(long ticket) { Retired++; }
        }
    }
}
