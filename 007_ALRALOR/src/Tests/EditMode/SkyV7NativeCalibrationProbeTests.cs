/*
 * Drives the native calibration probe through a scripted fake device and a frame budget whose
 * clock reads the test's now field. Each Step opens a new frame with a quota of 4 and then steps
 * the probe. The fake device records warm and measured submissions by stage. It reports Pending
 * after every submit until the test clears it, and it yields a timing sample only once after a
 * measured submit. The tests cover warm-up order, sample publication, failure and disposal paths,
 * and budget use. A second fake exercises the retirement queue, which may only free GPU-owned
 * cells once their pending work completes.
 */
using System;
using System.Collections.Generic;
using NUnit.Framework;
using ALRALOR.Game.SkyV7;

namespace ALRALOR.Tests.EditMode
{
    public sealed class SkyV7NativeCalibrationProbeTests
    {
        sealed class Device : ISkyV7CalibrationDevice, IDisposable
        {
            public bool HasSample;
            public bool Throw, Freed, ThrowDispose;
            public int Disposals, Preparations, Backgrounds;
            public bool Prepared = true, Baseline = true;
            public double Value = 1;
            public readonly List<int> Warm = new(), Work = new();
            public bool Failed { get; set; }
            public bool Pending { get; set; }
            public void Poll() { if (Throw) throw new InvalidOperationException(); }
            public bool Prepare(SkyV7FrameBudget budget) { Preparations++; return Prepared; }
            public bool BaselineReady(int stage) => Baseline;
            public void Background(int frame, int stage) => Backgrounds++;
            /// <summary>
            /// A submit marks GPU work as pending and arms a sample only for measured submissions,
            /// so warm submissions never produce timings.
            /// </summary>
            public void Submit(int frame, int stage, bool measured)
            {
                (measured ? Work : Warm).Add(stage); Pending = true; HasSample = measured;
            }
            public bool ReadSample(out double ms)
            {
                // The sample is consumed on read: a second read returns false until another
                // measured submit. ms is filled with Value even when no sample exists.
                ms = Value; var r = HasSample; HasSample = false; return r;
            }
            public void Dispose()
            {
                Disposals++; if (ThrowDispose) throw new InvalidOperationException();
                // Freed stands for a real release and is true only when no GPU work was pending at
                // disposal time.
                Freed = !Pending;
            }
        }
        Device device;
        SkyV7NativeCalibrationProbe probe;
        SkyV7FrameBudget budget;
        int frame;
        double now;
        [SetUp] public void SetUp()
        {
            device = new(); probe = new(device); now = 0;
            // The budget's clock reads the now field, so tests simulate elapsed CPU time by
            // assigning now.
            budget = new(() => now); frame = 0;
        }
        SkyV7ProbeState Step(out double ms)
        {
            // The frame counter increments on every call, so each Step runs in a distinct frame.
            budget.BeginFrame(frame++, 4);
            return probe.Step(budget, out ms);
        }
        void Warm()
        {
            // Clearing Pending before each step lets the probe see the previous warm submission as
            // complete. The loop stops after five warm stages or eight steps, whichever comes
            // first.
            for (var i = 0; i < 8 && device.Warm.Count < 5; i++) {
                device.Pending = false; Step(out _);
            }
            device.Pending = false;
        }

        [Test] public void WarmAndThreeCompleteRepeatsUseAllProductionStages()
        {
            var values = new List<double>();
            for (var i = 0; i < 60 && values.Count < 3; i++) {
                device.Pending = false;
                if (Step(out var ms) == SkyV7ProbeState.Sample) values.Add(ms);
            }
            Assert.That(device.Warm, Is.EqualTo(new[] { 0, 1, 2, 3, 4 }));
            // These numbers fit one repeat covering all five stages at a Value of 1 each, giving 5
            // per sample. Three repeats then give 15 measured submissions.
            Assert.That(values, Is.EqualTo(new[] { 5d, 5d, 5d }));
            Assert.That(device.Work.Count, Is.EqualTo(15));
        }

        [Test] public void CompletionWithoutGpuTimingCannotPublishSampleOrSubmitNextPortion()
        {
            // After warm-up, one measured portion is submitted and then completes without a timing
            // sample. The next three steps must stay Pending without submitting more work, and
            // only an available sample unblocks the second portion.
            Warm(); Step(out _); device.Pending = false; device.HasSample = false;
            for (var i = 0; i < 3; i++)
                Assert.That(Step(out _), Is.EqualTo(SkyV7ProbeState.Pending));
            Assert.That(device.Work.Count, Is.EqualTo(1));
            device.HasSample = true; Step(out _);
            Assert.That(device.Work.Count, Is.EqualTo(2));
        }

        [Test] public void PendingGpuRetainsTargetsAndDisposeIsIdempotent()
        {
            // Dispose runs while GPU work is still pending. A second call must not dispose again,
            // nothing may be reported freed, and later steps must report Failed.
            Step(out _); device.Pending = true;
            probe.Dispose(); probe.Dispose();
            Assert.That(device.Disposals, Is.EqualTo(1));
            Assert.That(device.Freed, Is.False);
            Assert.That(Step(out _), Is.EqualTo(SkyV7ProbeState.Failed));
        }

        /// <summary>
        /// Covers zero, negative, NaN and infinite timings, plus 4.01, which is just above the
        /// per-frame quota of 4 given to BeginFrame.
        /// </summary>
        [TestCase(0.0)] [TestCase(-1.0)] [TestCase(double.NaN)]
        [TestCase(double.PositiveInfinity)] [TestCase(4.01)]
        public void InvalidOrOverBudgetTimingFailsAndDisposes(double value)
        {
            Warm(); Step(out _); device.Pending = false; device.Value = value;
            Assert.That(Step(out _), Is.EqualTo(SkyV7ProbeState.Failed));
            Assert.That(device.Disposals, Is.EqualTo(1));
        }

        [TestCase(false)] [TestCase(true)]
        public void DeviceErrorOrExceptionFailsAndDisposes(bool exception)
        {
            // The false case reports failure through the Failed flag, and the true case through a
            // throwing Poll. Both must end in exactly one disposal.
            device.Throw = exception; device.Failed = !exception;
            Assert.That(Step(out _), Is.EqualTo(SkyV7ProbeState.Failed));
            Assert.That(device.Disposals, Is.EqualTo(1));
        }

        [Test] public void PartialQuotaAndExpiredCpuDeadlineDoNotSubmitEvenWarm()
        {
            // Reserving part of the quota before the probe runs must stop it from even preparing.
            // Moving now to 5 past frame start must likewise block it as an expired deadline.
            budget.BeginFrame(frame++, 4); budget.Reserve(1, 0.1);
            probe.Step(budget, out _);
            Assert.That(device.Preparations, Is.Zero);
            budget.BeginFrame(frame++, 4); now = 5;
            probe.Step(budget, out _);
            Assert.That(device.Preparations, Is.Zero);
        }

        [Test] public void DuplicateFrameCannotSubmitTwiceAndUnknownPriceUsesWholeQuota()
        {
            // The second Step reuses the same frame without BeginFrame. A sum of 1 shows only one
            // preparation or warm submission happened across both calls, and the whole quota was
            // consumed.
            Step(out _); device.Pending = false; probe.Step(budget, out _);
            Assert.That(budget.Remaining, Is.Zero);
            Assert.That(device.Warm.Count + device.Preparations, Is.EqualTo(1));
        }

        [Test] public void BackgroundCaptureReservesWholeIssueFrame()
        {
            // The baseline is not ready, so the probe issues one background capture instead of
            // measured work and reserves the entire frame.
            Warm(); device.Baseline = false;
            Assert.That(Step(out _), Is.EqualTo(SkyV7ProbeState.Pending));
            Assert.That(device.Work, Is.Empty);
            Assert.That(device.Backgrounds, Is.EqualTo(1));
            Assert.That(budget.Remaining, Is.Zero);
        }

        [Test] public void SimultaneousPollAndDisposeErrorsStillReturnFailed()
        {
            // Poll and Dispose both throw. The probe must still return Failed and attempt disposal
            // once.
            device.Throw = device.ThrowDispose = true;
            {
                Assert.That(Step(out _), Is.EqualTo(SkyV7ProbeState.Failed));
                Assert.That(device.Disposals, Is.EqualTo(1));
            }
        }

        sealed class Retiree : ISkyV7CalibrationRetiree
        {
            public bool HasPendingGpuWork { get; set; } = true;
            public bool Throw, Freed;
            public int Calls;
            /// <summary>
            /// Counts every release attempt and throws when asked to. It reports freed only if no
            /// GPU work is pending at the time of the call.
            /// </summary>
            public void ReleaseCells()
            {
                Calls++; if (Throw) throw new InvalidOperationException(); Freed = !HasPendingGpuWork;
            }
        }
        [Test] public void RetirementKeepsGpuOwnerUntilCompletionThenFreesOnce()
        {
            var r = new Retiree(); var q = new SkyV7CalibrationRetirementQueue();
            // The retiree is tracked twice, but the calls expected below show it is handled once.
            // The first pump finds pending work, the second pump frees it, and the third pump
            // makes no call, giving a total of 2.
            q.Track(r); q.Track(r); q.Pump();
            Assert.That(q.Pending, Is.True);
            Assert.That(r.Freed, Is.False);
            r.HasPendingGpuWork = false; q.Pump(); q.Pump();
            Assert.That(q.Pending, Is.False);
            Assert.That(r.Freed, Is.True);
            Assert.That(r.Calls, Is.EqualTo(2));
        }
        [Test] public void LostCompletionIsTerminalFailureWithoutRetryStormOrUnsafeFree()
        {
            var r = new Retiree { Throw = true }; var q = new SkyV7CalibrationRetirementQueue();
            // A throwing release puts the queue into a fault, keeps it pending, and stops any
            // further calls: the second pump leaves Calls at 1.
            q.Track(r); q.Pump(); q.Pump();
            Assert.That(q.Faulted, Is.True);
            Assert.That(q.Pending, Is.True);
            Assert.That(r.Freed, Is.False);
            Assert.That(r.Calls, Is.EqualTo(1));
        }

        [Test] public void PreparationWaitDoesNotStartWarm()
        {
            // While Prepare keeps returning false, the probe must not start warm submissions.
            device.Prepared = false;
            Step(out _); Step(out _);
            Assert.That(device.Warm, Is.Empty);
        }
    }
}
