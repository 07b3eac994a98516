/*
 * Edit-mode tests for the native prepared-view path, built as a stack in SetUp: a fake device, the
 * native backend adapter over it, a prepared store, the view access over store and backend, and a
 * view source that hands out leases. SetUp ticks the store until both the Current and Destination
 * cells are ready, so each test starts with two live cells. Tests then pin cells through leases,
 * run rewrite jobs directly on the backend, toggle loss flags on the fixture or device, and check
 * the backend's retained-view count and the device's allocation, release and submission counters.
 */
using System;
using NUnit.Framework;
using ALRALOR.Game.SkyV7;
using ALRALOR.Shared.Sky.V7.Cells;
using ALRALOR.Shared.Sky.V7.Contracts;
using ALRALOR.Shared.Sky.V7.Delivery;
using ALRALOR.Shared.Sky.V7.Derivation;
using ALRALOR.Shared.Sky.V7.Runtime;

namespace ALRALOR.Tests.EditMode
{
    [Category("LeftOut")]
    public sealed class SkyV7NativePreparedViewAccessTests
    {
        /// <summary>
        /// Shared fixture: its Backend and DestinationBackend resources are what the fake device
        /// returns for the two cells, and its Alive and Ready flags drive the device's loss and job
        /// completion.
        /// </summary>
        private SkyV7PreparedViewFixture a0;
        private Device device;
        private SkyV7NativeBackendAdapter backend;
        private SkyPreparedStore store;
        private SkyV7NativePreparedViewAccess<object> access;
        private SkyV7PreparedViewSource<SkyPreparedKey, object> source;
        /// <summary>
        /// Frame counter shared by Tick and by tests that call BeginFrame directly, so frame
        /// numbers keep rising across both.
        /// </summary>
        private int frame;

        [SetUp]
        public void SetUp()
        {
            a0 = new SkyV7PreparedViewFixture();
            // Turns on the destination side of the fixture;
            // A0Ready_MainAndPreviewUseTwoExistingResources expects sector 2 to resolve to
            // DestinationBackend.Resource.
            a0.IncludeDestination(true);
            device = new Device(a0);
            backend = new SkyV7NativeBackendAdapter(device, () => 0.0, false);
            backend.SetEntryPhase(true, true);
            // Store size 1024 must match the size in the key Request builds;
            // ForeignPreparedProfileAndUnreadySectorCannotBeAcquired uses 2048 and expects
            // rejection.
            store = new SkyPreparedStore(
                backend,
                new SkyRecipeResolver(a0.Recipes),
                new SkyStoreSettings { Size = 1024 },
                () => 0.0);
            access = new SkyV7NativePreparedViewAccess<object>(store, backend);
            source = new SkyV7PreparedViewSource<SkyPreparedKey, object>(
                a0.Recipes,
                a0.Control,
                access);
            // The store has to be enabled before EnterSector, and the test fails here if Enable
            // reports any other state.
            Assert.That(store.Enable(), Is.EqualTo(SkyStoreState.Enabled));
            // Sector 1 with a gate to sector 2 gives the store a Current and a Destination cell,
            // which TickUntilReady waits for.
            store.EnterSector(new SectorTopology(1, new SkyGate(2, 10f)));
            TickUntilReady();
        }

        [TearDown]
        public void TearDown()
        {
            // Order runs from consumer to store to fixture: the source goes first, then the store
            // is disabled, and only then is the fixture's source disposed.
            source.Dispose();
            store.Disable();
            a0.Source.Dispose();
        }

        private void Tick()
        {
            // Pre-increment means the first frame is 1. The store tick then uses the same frame
            // number, so backend and store stay in step.
            backend.BeginFrame(++frame, 4.0);
            store.Tick(frame, 16f, null, false, false, false);
        }

        private void TickUntilReady()
        {
            // Polls at most 100 frames. It returns once both roles report a ready cell, and fails
            // the test if either is still missing.
            for (var index = 0; index < 100; index++)
            {
                Tick();
                int cell;
                if (store.TryGetReady(SkyCellRole.Current, out cell)
                    && store.TryGetReady(SkyCellRole.Destination, out cell))
                    return;
            }

            Assert.Fail("native fixture не достигла Ready");
        }

        private SkyV7ViewRequest<SkyPreparedKey> Request(int sector = 1)
        {
            var binding = a0.Recipes.Resolve(sector).Binding;
            return new SkyV7ViewRequest<SkyPreparedKey>(
                new SkyPreparedKey(binding.InputHash, 2, 1024, SkyCellFormat.Rgba16F),
                binding,
                "session",
                a0.Recipes.ContextGeneration,
                1,
                "ship-a");
        }

        private SkyV7PreparedViewSource<SkyPreparedKey, object>.Lease Acquire(int sector = 1)
        {
            SkyV7PreparedViewSource<SkyPreparedKey, object>.Lease lease;
            // The test fails here if the source refuses the request. The caller owns the returned
            // lease and must dispose it to drop its pin.
            Assert.That(source.TryAcquire(Request(sector), out lease), Is.True);
            return lease;
        }

        [Test]
        public void A0Ready_MainAndPreviewUseTwoExistingResources()
        {
            using (var main = Acquire())
            using (var preview = Acquire(2))
            {
                SkyV7PreparedView<SkyPreparedKey, object> own;
                Assert.That(main.TryGetView(out own), Is.True);
                SkyV7PreparedView<SkyPreparedKey, object> other;
                Assert.That(preview.TryGetView(out other), Is.True);

                // Sector 1 maps to cell 0 and sector 2 to the other cell, as Device.ReadCell
                // shows, so each lease reaches its own fixture resource.
                Assert.That(own!.Resource, Is.SameAs(a0.Backend.Resource));
                Assert.That(other!.Resource, Is.SameAs(a0.DestinationBackend.Resource));
                Assert.That(own.Cell.Parts, Is.EqualTo(SkyV7ViewParts.Complete));
                Assert.That(own.Input, Is.SameAs(a0.Recipes.Resolve(1).Input));
                // One retained view per lease, yet only the single allocation made during SetUp:
                // acquiring reuses existing resources and never allocates.
                Assert.That(backend.RetainedViews, Is.EqualTo(2));
                Assert.That(device.Allocations, Is.EqualTo(1));
            }
        }

        [Test]
        public void IndependentConsumersReleaseExactlyOnceWithoutDestroyingResource()
        {
            var first = Acquire();
            using (var second = Acquire())
            {
                // The second Dispose must be a no-op: the count drops from 2 to 1, not to 0, and
                // the device resource is never released.
                first.Dispose();
                first.Dispose();

                Assert.That(backend.RetainedViews, Is.EqualTo(1));
                SkyV7PreparedView<SkyPreparedKey, object> view;
                Assert.That(second.TryGetView(out view), Is.True);
                Assert.That(device.Releases, Is.Zero);
            }
        }

        [Test]
        public void RewriteWaitsForLastPinAndRevokesPreviousView()
        {
            // Two pins on the same cell, so the rewrite has to wait until both are gone.
            var old0 = Acquire();
            var old1 = Acquire();
            SkyV7PreparedView<SkyPreparedKey, object> view;
            Assert.That(old0.TryGetView(out view), Is.True);
            // Generation 99 stands apart from the cell's current generation. The test only needs a
            // positive job handle back.
            var commands = backend.StartJob(
                Request().Key.Input.Value,
                view!.Cell.Cell,
                99,
                4.0,
                0.0);
            Assert.That(commands, Is.GreaterThan(0));
            var submissions = device.Submissions;

            backend.BeginFrame(++frame, 4.0);
            // The first step reports Running without submitting. Submission has to wait for the
            // remaining pins, yet old0's view is already revoked below.
            Assert.That(backend.StepJob(commands), Is.EqualTo(SkyJobState.Running));
            Assert.That(device.Submissions, Is.EqualTo(submissions));
            SkyV7PreparedView<SkyPreparedKey, object> terminal;
            Assert.That(old0.TryGetView(out terminal), Is.False);
            backend.BeginFrame(++frame, 4.0);
            backend.StepJob(commands);
            Assert.That(device.Submissions, Is.EqualTo(submissions));
            // Dropping the last pin lets the next step submit exactly once. CancelJob then clears
            // the job so it does not outlive the test.
            old1.Dispose();
            backend.BeginFrame(++frame, 4.0);
            backend.StepJob(commands);
            Assert.That(device.Submissions, Is.EqualTo(submissions + 1));
            backend.CancelJob(commands);
        }

        [Test]
        public void A0CancelAndLateCompletionCannotExposePartialReplacement()
        {
            using (var old = Acquire())
            {
                SkyV7PreparedView<SkyPreparedKey, object> view;
                old.TryGetView(out view);
                // With Ready false the fake Poll keeps answering Pending, so the job stays
                // unfinished until it is cancelled.
                a0.Backend.Ready = false;
                var commands = backend.StartJob(
                    Request().Key.Input.Value,
                    view!.Cell.Cell,
                    99,
                    4.0,
                    0.0);

                old.Dispose();
                backend.BeginFrame(++frame, 4.0);
                backend.StepJob(commands);
                backend.CancelJob(commands);
                // GPU work reports complete only after the cancel. The source must still refuse
                // the cell and hold no views, rather than expose a half-written result.
                a0.Backend.Ready = true;
                backend.BeginFrame(++frame, 4.0);

                SkyV7PreparedViewSource<SkyPreparedKey, object>.Lease replacement;
                Assert.That(source.TryAcquire(Request(), out replacement), Is.False);
                Assert.That(backend.RetainedViews, Is.Zero);
            }
        }

        [Test]
        public void A0LostBetweenReadyAndBindRevokesBeforeStoreTick()
        {
            using (var lease = Acquire())
            {
                // Setting the fixture's Alive to false makes Device.ResourcesLost true. The lease
                // must already refuse its view, with no store tick needed to notice.
                a0.Backend.Alive = false;
                SkyV7PreparedView<SkyPreparedKey, object> view;
                Assert.That(lease.TryGetView(out view), Is.False);
                SkyV7PreparedViewSource<SkyPreparedKey, object>.Lease replacement;
                Assert.That(source.TryAcquire(Request(), out replacement), Is.False);
                Assert.That(backend.RetainedViews, Is.Zero);
            }
        }

        [Test]
        public void ResourceLossWithoutDeviceSignalStillRejectsBind()
        {
            using (var lease = Acquire())
            {
                // Only the per-resource flag is cleared and ResourcesLost stays false, so it is
                // Device.IsAlive that rejects the view here.
                device.ResourceAlive = false;
                SkyV7PreparedView<SkyPreparedKey, object> view;
                Assert.That(lease.TryGetView(out view), Is.False);
                Assert.That(backend.RetainedViews, Is.Zero);
            }
        }

        [Test]
        public void OldReleaseAfterRestoreCannotUnpinNewGpuGeneration()
        {
            var old = Acquire();
            SkyV7PreparedView<SkyPreparedKey, object> before;
            old.TryGetView(out before);

            a0.Backend.Alive = false;
            Assert.That(access.IsResourceAlive(before!.Cell), Is.False);
            // One tick while lost, then restoring Alive and ticking to ready makes the device
            // allocate again. Device.Allocate then swaps in new resource objects, so
            // after.Resource differs from before.Resource.
            Tick();
            a0.Backend.Alive = true;
            TickUntilReady();
            var restored = Acquire();
            try
            {
                SkyV7PreparedView<SkyPreparedKey, object> after;
                restored.TryGetView(out after);
                Assert.That(after!.Cell.GpuGeneration, Is.GreaterThan(before!.Cell.GpuGeneration));
                Assert.That(after.Resource, Is.Not.SameAs(before.Resource));

                // Releasing the lease from the old GPU generation must not remove the new lease's
                // pin, so the count stays at 1 and the restored view still resolves.
                old.Dispose();
                Assert.That(backend.RetainedViews, Is.EqualTo(1));
                SkyV7PreparedView<SkyPreparedKey, object> current;
                Assert.That(restored.TryGetView(out current), Is.True);
            }
            finally { restored.Dispose(); }
        }

        [Test]
        public void TeardownRevokesImmediatelyButDefersPhysicalReleaseUntilUnpin()
        {
            var lease = Acquire();
            // Disabling the store revokes views but must not release device resources while a
            // lease is still pinned.
            store.Disable();
            Assert.That(device.Releases, Is.Zero);
            SkyV7PreparedView<SkyPreparedKey, object> view;
            Assert.That(lease.TryGetView(out view), Is.False);
            // By the time the refused TryGetView returns, the release has happened once. Disposing
            // the lease afterwards must not release a second time.
            Assert.That(device.Releases, Is.EqualTo(1));
            lease.Dispose();
            Assert.That(device.Releases, Is.EqualTo(1));
        }

        [Test]
        public void StaleCellSnapshotCannotBeRetainedAfterRebuild()
        {
            SkyV7ReadyCell<SkyPreparedKey, object> old;
            // Reads a ready snapshot straight from the access layer, without a lease, so nothing
            // pins the cell while the job runs.
            Assert.That(access.TryReadReady(1, out old), Is.True);
            var commands = backend.StartJob(
                Request().Key.Input.Value,
                old!.Cell,
                99,
                4.0,
                0.0);
            // Two stepped frames let the unpinned rewrite go ahead and replace the cell. After
            // that the old snapshot is stale and retaining it must fail with a null pin.
            backend.BeginFrame(++frame, 4.0);
            backend.StepJob(commands);
            backend.BeginFrame(++frame, 4.0);
            backend.StepJob(commands);

            IDisposable pin;
            Assert.That(access.TryRetain(old, out pin), Is.False);
            Assert.That(pin, Is.Null);
            Assert.That(backend.RetainedViews, Is.Zero);
            backend.FinishJob(commands);
        }

        [Test]
        public void CachedSameContentCanUseNewPolicyGenerationWithoutRebuild()
        {
            using (var old = Acquire(2))
            {
                SkyV7PreparedView<SkyPreparedKey, object> before;
                old.TryGetView(out before);
                // Disposes early inside the using block. This leans on the idempotent dispose
                // shown in IndependentConsumersReleaseExactlyOnceWithoutDestroyingResource, since
                // the using block disposes again.
                old.Dispose();
                var submissions = device.Submissions;
                // A policy rebuild plus a reselect of the same gate raises the cell generation.
                // Because the content is unchanged, the same resource is reused and nothing new is
                // submitted.
                store.Policy.RebuildAll();
                store.SelectGate(2);
                using (var current = Acquire(2))
                {
                    SkyV7PreparedView<SkyPreparedKey, object> after;
                    current.TryGetView(out after);

                    Assert.That(after!.Cell.CellGeneration, Is.GreaterThan(before!.Cell.CellGeneration));
                    Assert.That(after.Resource, Is.SameAs(before.Resource));
                    Assert.That(device.Submissions, Is.EqualTo(submissions));
                }
            }
        }

        [Test]
        public void MigrationSwapsRolesWithoutChangingPinnedPhysicalCells()
        {
            using (var old = Acquire())
            using (var destination = Acquire(2))
            {
                SkyV7PreparedView<SkyPreparedKey, object> own;
                old.TryGetView(out own);
                SkyV7PreparedView<SkyPreparedKey, object> moved;
                destination.TryGetView(out moved);

                // Arriving in sector 2, with a gate back to sector 1, swaps the Current and
                // Destination roles. Both existing leases must keep their physical resources and
                // their two pins.
                store.Arrive(new SectorTopology(
                    2,
                    new SkyGate(1, 10f)));

                SkyV7PreparedView<SkyPreparedKey, object> ownAfter;
                Assert.That(old.TryGetView(out ownAfter), Is.True);
                SkyV7PreparedView<SkyPreparedKey, object> destinationAfter;
                Assert.That(destination.TryGetView(out destinationAfter), Is.True);

                Assert.That(ownAfter!.Resource, Is.SameAs(own!.Resource));
                Assert.That(destinationAfter!.Resource, Is.SameAs(moved!.Resource));
                Assert.That(backend.RetainedViews, Is.EqualTo(2));
            }
        }

        [Test]
        public void ForeignPreparedProfileAndUnreadySectorCannotBeAcquired()
        {
            var request = Request();
            // Same input hash but 1 and 2048 in place of 2 and 1024, so the key does not match the
            // store's prepared profile.
            var foreignKey = new SkyPreparedKey(
                request.Key.Input,
                1,
                2048,
                SkyCellFormat.Rgba16F);
            var foreign = new SkyV7ViewRequest<SkyPreparedKey>(
                foreignKey,
                request.Binding,
                "session",
                a0.Recipes.ContextGeneration,
                1,
                "ship-a");
            SkyV7PreparedViewSource<SkyPreparedKey, object>.Lease ignored;

            Assert.That(source.TryAcquire(foreign, out ignored), Is.False);
            SkyV7ReadyCell<SkyPreparedKey, object> cell;
            // Sector 99 has no ready cell, and neither refused lookup may leave a retained view
            // behind.
            Assert.That(access.TryReadReady(99, out cell), Is.False);
            Assert.That(backend.RetainedViews, Is.Zero);
        }

        /// <summary>
        /// Test double for the native device and cell resources. It counts allocations, releases
        /// and submissions, and takes its liveness, readiness and resource objects from the shared
        /// fixture.
        /// </summary>
        private sealed class Device : ISkyV7NativeDevice, ISkyV7NativeCellResources<object>
        {
            private readonly SkyV7PreparedViewFixture a0;
            public int Allocations;
            public int Releases;
            public int Submissions;
            public bool ResourceAlive = true;

            public Device(SkyV7PreparedViewFixture a0)
            {
                this.a0 = a0;
            }

            public bool Supported => true;
            /// <summary>
            /// Lost state comes from the fixture's Alive flag, so tests can simulate device loss
            /// without touching the device.
            /// </summary>
            public bool ResourcesLost => !a0.Backend.Alive;
            public bool HasPendingWork => false;
            public void Pump() { }
            public double PrewarmGpuCostMs(string key) { return double.NaN; }
            public double TouchGpuCostMs(string key) { return double.NaN; }

            public bool Allocate(int size, SkyCellFormat format)
            {
                Allocations++;
                // The first allocation keeps the fixture's resources. Every later one replaces
                // both with fresh objects, so a restored generation can be told apart by
                // reference.
                if (Allocations > 1)
                {
                    a0.Backend.Resource = new object();
                    a0.DestinationBackend.Resource = new object();
                }
                return true;
            }

            public void Release(bool keepPrograms = false) { Releases++; }
            public int PreparePrograms() { return 1; }

            public bool Open(
                string key,
                string look,
                SkyV7EngineParams parameters)
            {
                return true;
            }

            public void Close(string key) { }
            public void Warm(string key, int size, int tile) { }
            public void Touch(string key, int cell) { }
            public int Prewarm(string key, int cell) { return 0; }

            public ISkyV7JobCommands CreateJob(
                string key,
                int cell,
                int generation,
                SkyV7FrameBudget budget)
            {
                return new Commands(this);
            }

            public void EndJob(ISkyV7JobCommands commands) { }
            public SkyResourceTally Tally(SkyResourceKind kind)
            {
                return default(SkyResourceTally);
            }

            public object ReadCell(int cell)
            {
                // Cell 0 maps to the fixture's main resource and every other index to the
                // destination resource.
                return cell == 0
                    ? a0.Backend.Resource
                    : a0.DestinationBackend.Resource;
            }

            public bool IsAlive(object resource)
            {
                // Ignores the argument: a resource counts as alive only while ResourceAlive is set
                // and the fixture is not lost.
                return ResourceAlive && !ResourcesLost;
            }

            private sealed class Commands : ISkyV7JobCommands
            {
                private readonly Device owner;
                /// <summary>
                /// One-shot job. After its single submission HasNext turns false.
                /// </summary>
                private bool submitted;

                public Commands(Device owner)
                {
                    this.owner = owner;
                }

                public bool HasNext => !submitted;
                public double Progress => 0.0;
                public double GpuCostMs => double.NaN;
                public double CpuCostMs => 0.1;
                public bool TrySubmit(out long ticket)
                {
                    submitted = true;
                    owner.Submissions++;
                    // The ticket is the device's running submission count, so each job's ticket is
                    // unique within a test.
                    ticket = owner.Submissions;
                    return true;
                }

                public SkyV7GpuCompletion Poll(long ticket)
                {
                    // Completion follows the fixture's Ready flag at poll time, which lets tests
                    // hold a submitted job in Pending.
                    return owner.a0.Backend.Ready
                        ? SkyV7GpuCompletion.Complete
                        : SkyV7GpuCompletion.Pending;
                }

                public void Retire(long ticket) { }
            }
        }
    }
}
