/*
 * Edit-mode NUnit tests check that the prepared sky view source grants a lease only when the
 * request's confirmed binding, session and context match a complete, live backend resource, and
 * that a lease stops yielding a view as soon as any of these drift. Each test gets a fresh fixture
 * in SetUp, and TearDown disposes its source. Tests drive TryAcquire, then TryGetView on the
 * lease, then Dispose. They inject changes by mutating backend fields or through the OnRetain and
 * OnRead hooks, which fire in the middle of a call. The backend's Pins and Releases counters are
 * the shared state checked: a rejected or revoked lease must leave Pins at zero.
 */
using NUnit.Framework;
using ALRALOR.Game.SkyV7;
using ALRALOR.Shared.Sky.V7.Contracts;
using ALRALOR.Shared.Sky.V7.Delivery;
using ALRALOR.Shared.Sky.V7.Identity;

namespace ALRALOR.Tests.EditMode
{
    [TestFixture]
    [Category("LeftOut")]
    public sealed class SkyV7PreparedViewSource_Tests
    {
        /// <summary>
        /// Replaced before every test, so backend mutations made by one test never leak into the
        /// next.
        /// </summary>
        private SkyV7PreparedViewFixture fixture;

        [SetUp] public void SetUp() => fixture = new SkyV7PreparedViewFixture();
        /// <summary>
        /// The menu test has already disposed the source twice by the time this runs, so Dispose
        /// must tolerate repeated calls.
        /// </summary>
        [TearDown] public void TearDown() => fixture.Source.Dispose();

        [Test]
        public void CompleteSetUsesConfirmedInputAndExistingResource()
        {
            Assert.That(fixture.Source.TryAcquire(fixture.Request(), out var lease), Is.True);
            Assert.That(lease!.TryGetView(out var view), Is.True);

            Assert.That(view!.Resource, Is.SameAs(fixture.Backend.Resource));
            Assert.That(view.Input, Is.SameAs(fixture.Recipes.Resolve(1).Input));
            Assert.That(view.Binding, Is.EqualTo(fixture.Binding));
            Assert.That(view.StarsInBackground, Is.True);
            // One successful acquisition takes exactly one pin on the backend.
            Assert.That(fixture.Backend.Pins, Is.EqualTo(1));
        }

        [Test]
        public void MainAndPreviewUseOnlyTwoExistingCellsWithTheirOwnInputs()
        {
            // The second request targets a resource in cell 1 that has its own input and sector 2,
            // and it is confirmed here because describe is true.
            var destination = fixture.IncludeDestination(describe: true);

            Assert.That(fixture.Source.TryAcquire(fixture.Request(), out var main), Is.True);
            Assert.That(fixture.Source.TryAcquire(destination, out var preview), Is.True);
            main!.TryGetView(out var ownView);
            preview!.TryGetView(out var otherView);

            Assert.That(ownView!.Cell.Cell, Is.Zero);
            Assert.That(otherView!.Cell.Cell, Is.EqualTo(1));
            Assert.That(ownView.Resource, Is.SameAs(fixture.Backend.Resource));
            Assert.That(otherView.Resource, Is.SameAs(fixture.DestinationBackend.Resource));
            Assert.That(otherView.Input, Is.SameAs(fixture.Recipes.Resolve(2).Input));
            Assert.That(otherView.Binding.SectorId, Is.EqualTo(2));

            // Only the preview's backend is cancelled, so revoking one lease must leave the main
            // lease's pin and view intact.
            fixture.DestinationBackend.Ready = false;
            Assert.That(preview.TryGetView(out _), Is.False);
            Assert.That(main.TryGetView(out _), Is.True, "отмена соседа не отнимает собственный полный вид");
        }

        [Test]
        public void UnconfirmedDestinationCannotUseReadyResource()
        {
            // The destination backend is ready, but its description was never confirmed.
            // Acquisition must therefore fail before anything is pinned.
            var request = fixture.IncludeDestination(describe: false);
            Assert.That(fixture.Source.TryAcquire(request, out _), Is.False);
            Assert.That(fixture.DestinationBackend.Pins, Is.Zero);
        }

        [TestCase(SkyV7ViewParts.Background)]
        [TestCase(SkyV7ViewParts.Stars)]
        [TestCase(SkyV7ViewParts.Mips)]
        [TestCase(SkyV7ViewParts.GpuComplete)]
        public void RejectPartial(SkyV7ViewParts missing)
        {
            // Each case clears a single flag from Parts, so any one missing part is enough to
            // reject.
            fixture.Backend.Parts &= ~missing;
            Assert.That(fixture.Source.TryAcquire(fixture.Request(), out _), Is.False);
            Assert.That(fixture.Backend.Pins, Is.Zero);
        }

        [TestCase(2)]
        [TestCase(3)]
        public void AcquireExactLeaseFromAdditionalResidentSlots(int cell)
        {
            // Cells 2 and 3 are accepted here, while cell 4 is rejected in the
            // foreign-or-unavailable cases. Across these tests, valid cells run from 0 to 3.
            fixture.Backend.Cell = cell;

            Assert.That(fixture.Source.TryAcquire(fixture.Request(), out var lease), Is.True);
            Assert.That(fixture.Backend.Pins, Is.EqualTo(1));
            // Disposing the lease returns its pin, taking the count from 1 to 0.
            lease!.Dispose();
            Assert.That(fixture.Backend.Pins, Is.Zero);
        }

        [TestCase("key")] [TestCase("binding")] [TestCase("session")]
        [TestCase("context")] [TestCase("hash")] [TestCase("generator")]
        [TestCase("cell")] [TestCase("cancelled")] [TestCase("lost")]
        [TestCase("resource")]
        public void RejectForeignOrUnavailable(string fault)
        {
            var request = fixture.Request();
            // Each case breaks exactly one thing before acquiring. Some change the request:
            // binding, session or context generation. The others change the backend: key, hash,
            // generator version, cell, readiness, liveness or resource.
            switch (fault)
            {
                case "key": fixture.Backend.Key = "other-size-or-format"; break;
                case "binding":
                    request = fixture.Request(
                        binding: new SkyV7Binding(1, "other", "rev", 1, fixture.Binding.InputHash));
                    break;
                case "session": request = fixture.Request(session: "old"); break;
                case "context": request = fixture.Request(context: fixture.Recipes.ContextGeneration + 1); break;
                case "hash": fixture.Backend.Hash = default(SkyV7InputHash); break;
                case "generator": fixture.Backend.GeneratorVersion++; break;
                case "cell": fixture.Backend.Cell = 4; break;
                case "cancelled": fixture.Backend.Ready = false; break;
                case "lost": fixture.Backend.Alive = false; break;
                case "resource": fixture.Backend.Resource = null; break;
            }

            Assert.That(fixture.Source.TryAcquire(request, out _), Is.False);
            // Zero pins means each mismatch is caught before a pin is kept, or that any pin taken
            // is returned before TryAcquire reports failure.
            Assert.That(fixture.Backend.Pins, Is.Zero);
        }

        [TestCase("cell-generation")] [TestCase("gpu-generation")] [TestCase("resource")]
        [TestCase("key")] [TestCase("lost")] [TestCase("cancel")]
        [TestCase("session")] [TestCase("binding")]
        public void LostBetweenReadyAndBindCannotEscape(string fault)
        {
            // Unlike the previous cases, acquisition succeeds first, and the fault is applied
            // between acquiring and reading the view.
            Assert.That(fixture.Source.TryAcquire(fixture.Request(), out var lease), Is.True);
            switch (fault)
            {
                case "cell-generation": fixture.Backend.CellGeneration++; break;
                case "gpu-generation": fixture.Backend.GpuGeneration++; break;
                case "resource": fixture.Backend.Resource = new object(); break;
                case "key": fixture.Backend.Key = "reoccupied"; break;
                case "lost": fixture.Backend.Alive = false; break;
                case "cancel": fixture.Backend.Ready = false; break;
                // Resetting the recipes drops the confirmed session that the lease was issued
                // under.
                case "session": fixture.Recipes.Reset(); break;
                case "binding":
                    fixture.Recipes.AcceptOwnDescription("session", 1, new SkyV7Binding(1, "other", "rev", 1, fixture.Binding.InputHash), "");
                    break;
            }

            Assert.That(lease!.TryGetView(out var view), Is.False);
            // A failed TryGetView must also leave the out view null, so no stale reference
            // escapes.
            Assert.That(view, Is.Null);
            lease.Dispose();
            // The second Dispose must be a no-op. Releases staying at 1 shows the single pin is
            // returned exactly once.
            lease.Dispose();
            Assert.That(fixture.Backend.Pins, Is.Zero);
            Assert.That(fixture.Backend.Releases, Is.EqualTo(1));
        }

        [Test]
        public void LossDuringRetainReleasesAndDoesNotPublish()
        {
            // The hook runs inside the retain call, so the resource dies after it has been pinned.
            // Releases equal to 1 shows that pin is given back rather than published.
            fixture.Backend.OnRetain = () => fixture.Backend.Alive = false;
            Assert.That(fixture.Source.TryAcquire(fixture.Request(), out _), Is.False);
            Assert.That(fixture.Backend.Pins, Is.Zero);
            Assert.That(fixture.Backend.Releases, Is.EqualTo(1));
        }

        [Test]
        public void InvalidationDuringRetainCannotPublishOldResource()
        {
            // Invalidating from inside retain must stop the just-pinned old resource from becoming
            // a lease.
            fixture.Backend.OnRetain = fixture.Source.Invalidate;
            Assert.That(fixture.Source.TryAcquire(fixture.Request(), out _), Is.False);
            Assert.That(fixture.Backend.Pins, Is.Zero);
        }

        [Test]
        public void InvalidationDuringBindReadCannotReturnRevokedView()
        {
            fixture.Source.TryAcquire(fixture.Request(), out var lease);
            // Invalidate fires while TryGetView reads the backend, so the read that is already in
            // progress must not return a view.
            fixture.Backend.OnRead = fixture.Source.Invalidate;
            Assert.That(lease!.TryGetView(out _), Is.False);
            Assert.That(fixture.Backend.Pins, Is.Zero);
        }

        [Test]
        public void InvalidationDuringSecondAcquireReadCannotPublish()
        {
            int reads = 0;
            // The counter skips the first backend read and invalidates on the second. Acquisition
            // therefore has to recheck its state after that later read before it publishes.
            fixture.Backend.OnRead = () => { if (++reads == 2) fixture.Source.Invalidate(); };

            Assert.That(fixture.Source.TryAcquire(fixture.Request(), out _), Is.False);
            Assert.That(fixture.Backend.Pins, Is.Zero);
        }

        [Test]
        public void RetainFailureDoesNotPublish()
        {
            fixture.Backend.RetainAllowed = false;
            Assert.That(fixture.Source.TryAcquire(fixture.Request(), out _), Is.False);
            Assert.That(fixture.Backend.Pins, Is.Zero);
        }

        [Test]
        public void IndependentLeasesSurviveOneConsumerReleaseUntilRollback()
        {
            Assert.That(fixture.Source.TryAcquire(fixture.Request(), out var window), Is.True);
            // Each lease holds its own pin, giving 2 in total, so disposing the window lease
            // leaves 1 for the confirmation lease.
            Assert.That(fixture.Source.TryAcquire(fixture.Request(), out var confirmation), Is.True);

            window!.Dispose();
            Assert.That(confirmation!.TryGetView(out _), Is.True);
            Assert.That(fixture.Backend.Pins, Is.EqualTo(1));

            confirmation.Dispose();
            Assert.That(fixture.Backend.Pins, Is.Zero);
            // Releasing pins never clears the backend's resource.
            Assert.That(fixture.Backend.Resource, Is.Not.Null, "consumer does not destroy the backend resource");
        }

        [Test]
        public void InvalidationRevokesAllLeasesAndNewGpuCanBeAcquired()
        {
            fixture.Source.TryAcquire(fixture.Request(), out var old);
            fixture.Source.TryAcquire(fixture.Request(), out var second);
            fixture.Source.Invalidate();
            // After invalidation, bumping GpuGeneration stands for a new GPU resource that a fresh
            // request can acquire.
            fixture.Backend.GpuGeneration++;

            Assert.That(old!.TryGetView(out _), Is.False);
            Assert.That(second!.TryGetView(out _), Is.False);
            Assert.That(fixture.Backend.Pins, Is.Zero);
            Assert.That(fixture.Source.TryAcquire(fixture.Request(), out var restored), Is.True);
            // Disposing the revoked old lease after the new acquisition must not take the new
            // lease's pin, so Pins stays at 1.
            old.Dispose();
            Assert.That(restored!.TryGetView(out _), Is.True);
            Assert.That(fixture.Backend.Pins, Is.EqualTo(1));
        }

        [Test]
        public void ControlChangeWithoutNewSessionRevokesOldView()
        {
            fixture.Source.TryAcquire(fixture.Request(), out var lease);
            // The session name is unchanged, but confirming generation 2 with a different ship
            // revokes the existing lease. It also rejects a request built from the previous
            // confirmation.
            fixture.Control.Confirm("session", 2, "ship-b", false);
            Assert.That(lease!.TryGetView(out _), Is.False);
            Assert.That(fixture.Source.TryAcquire(fixture.Request(), out _), Is.False);
        }

        [Test]
        public void MenuDisposesOwnerAndRejectsFurtherAcquisition()
        {
            fixture.Source.TryAcquire(fixture.Request(), out var lease);
            fixture.Source.Dispose();
            // The second Dispose must be harmless, and every lease already handed out must report
            // no view and hold no pin afterward.
            fixture.Source.Dispose();

            Assert.That(lease!.TryGetView(out _), Is.False);
            Assert.That(fixture.Source.TryAcquire(fixture.Request(), out _), Is.False);
            Assert.That(fixture.Backend.Pins, Is.Zero);
        }
    }
}
