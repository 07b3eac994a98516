using System;
using NUnit.Framework;
using ALRALOR.Shared.Sky.V7.Cells;
using ALRALOR.Shared.Sky.V7.Delivery;
using ALRALOR.Shared.Sky.V7.Identity;
using ALRALOR.Shared.Sky.V7.Runtime;

namespace ALRALOR.Shared.Tests.Sky.V7.Runtime
{
    public sealed partial class SkyRuntimeDriverTests
    {
        [Category("LeftOut")]
        [Test]
        public void NeighbourPresentation_PublishesExactFullCellAndRetainsItAcrossRoundTrip()
        {
            var gpu = new ControlledNeighbourExecutor();
            var runtime = NeighbourRuntime(gpu);
            var home = SkyV7InputSourceTests.Wire(3, "tianya");
            var active = SkyV7InputSourceTests.Wire(1, "perekrestok");
            source.AcceptOwnDescription("s", 3, home.Binding, "");
            source.AcceptInputs("s", 3, [home, active]);
            Assert.That(runtime.Synchronize(Leaf(3), 1), Is.True);
            TickNeighbour(runtime, 4);
            TickNeighbour(runtime, 3);
            // Focus arrival already launched one complete neighbour cell.
            Assert.That(log, Has.Some.Contains("event=first-gpu sector=1 "));
            // The launched cell is not yet ready work; one more tick is required before it is
            // published.
            Assert.That(runtime.TryGetReadyWork(1, out _), Is.False);
            TickNeighbour(runtime, 1);
            Assert.That(runtime.TryGetReadyWork(1, out var window), Is.True);
            Assert.That(window.Sector, Is.EqualTo(1));
            Assert.That(window.Key.Input, Is.EqualTo(active.Binding!.InputHash));
            Assert.That(window.Cell, Is.EqualTo(gpu.Started[1].Cell));
            Assert.That(window.Generation, Is.EqualTo(gpu.Started[1].Generation));

            // A pass for some other exact version cannot spend or move the pin.
            Assert.That(runtime.HoldReadyCell(window.Cell, window.Generation - 1, window.Key,
                SkyCellHold.AwaitingPass).Reason, Is.EqualTo(SkyCellHold.None));
            var windowPin = runtime.HoldReadyCell(window.Cell, window.Generation, window.Key,
                SkyCellHold.AwaitingPass);
            Assert.That(runtime.IsHoldActive(windowPin), Is.True);
            Assert.That(runtime.TryGetReadyWork(3, out var home3), Is.True);
            var returnPin = runtime.HoldReadyCell(home3.Cell, home3.Generation, home3.Key,
                SkyCellHold.AwaitingPass);

            // Advancing the neighbour declaration changes its version.  The
            // window must wait; it cannot display descriptors that no longer
            // match the returned certificate.
            source.AcceptOwnDescription("s", 1, active.Binding!, "");
            // The changed own description withholds ready work for sector 1. The cell itself stays
            // ready under its old generation and key.
            Assert.That(runtime.TryGetReadyWork(1, out _), Is.False);
            Assert.That(runtime.IsReadyCell(window.Cell, window.Generation, window.Key), Is.True);
            source.AcceptInputs("s", 1, [home, active, SkyV7InputSourceTests.Wire(2, "severny")]);
            // The new input list restores readiness with the same key, cell and generation, so no
            // new GPU job is needed.
            Assert.That(runtime.TryGetReadyWork(1, out var arrival), Is.True);
            Assert.That((arrival.Key, arrival.Cell, arrival.Generation),
                Is.EqualTo((window.Key, window.Cell, window.Generation)));
            // Focus only moves over an already homed exact adjacency.  Its
            // replacement key waits; it cannot redirect already ready GPU data.
            Assert.That(runtime.Synchronize(Hub, 3), Is.True);
            TickNeighbour(runtime, 6);
            Assert.That(runtime.TryGetReadyWork(1, out var world), Is.True);
            Assert.That((world.Key, world.Cell, world.Generation),
                Is.EqualTo((window.Key, window.Cell, window.Generation)));
            Assert.That(runtime.IsHoldActive(windowPin), Is.True);
            // Moving focus to Hub keeps the pin and starts nothing; there are still two jobs.
            Assert.That(gpu.Started, Has.Count.EqualTo(2));

            // Returning to reveal before release still owns the exact old
            // pass until the cross-sector hand-off is committed.
            runtime.ReleaseHold(returnPin);
            TickNeighbour(runtime, 2);
            // After releasing returnPin, home sector 3 stays ready without a new GPU start.
            Assert.That(runtime.TryGetReadyWork(3, out _), Is.True);
            Assert.That(gpu.Started, Has.Count.EqualTo(2));
            source.AcceptOwnDescription("s", 3, home.Binding, "");
            source.AcceptInputs("s", 3, [home, active]);
            Assert.That(runtime.Synchronize(Leaf(3), 1), Is.True);
            // Returning to Leaf(3) hands back the exact earlier home key, cell and generation.
            Assert.That(runtime.TryGetReadyWork(3, out var returned), Is.True);
            Assert.That((returned.Key, returned.Cell, returned.Generation),
                Is.EqualTo((home3.Key, home3.Cell, home3.Generation)));
            Assert.That(gpu.Started, Has.Count.EqualTo(2));
            runtime.ReleaseHold(windowPin);
            Assert.That(runtime.IsHoldActive(windowPin), Is.False);
            // returnPin was released earlier, so both pins end inactive.
            Assert.That(runtime.IsHoldActive(returnPin), Is.False);
        }

        [Category("LeftOut")]
        [Test]
        public void DemoCoveredEntry_CapabilityAndContextChangesRevokeTheSetAndDrainTheActiveNeighbour()
        {
            var gpu = new ControlledNeighbourExecutor();
            var neighbour = NeighbourRuntime(gpu);
            var entrySet = new[] { 1, 2, 3, 4 };

            Inputs(sector: 1);
            Assert.That(neighbour.Synchronize(Hub), Is.True);
            // Configuring the four-entry covered set fails until the executor reports a cell
            // capacity of 4.
            Assert.That(neighbour.ConfigureCoveredEntrySet(entrySet, source.ResolveNeighbour), Is.False);
            gpu.CellCapacity = 4;
            Assert.That(neighbour.ConfigureCoveredEntrySet(entrySet, source.ResolveNeighbour), Is.True);
            // Focus first; the next rotational submission is the selected
            // neighbour's sector-local publication.
            for (int i = 0; i < 5; i++) neighbour.Tick(++frameId, 12, true, true, true, false);
            var active = gpu.Started[1];
            // The first started job is the focus; the second is sector 2 at generation 2.
            Assert.That((active.Sector, active.Generation), Is.EqualTo((2, 2)));

            gpu.RetirementPending = true;
            Inputs(sector: 1, session: "new-session");
            // Zero covered readiness is legal.  A source transition cannot
            // keep the old adjacency set or spend its argumentless boost.
            Assert.That(neighbour.Synchronize(Hub), Is.True);
            Assert.That(neighbour.CoveredEntryReadyCount, Is.Zero);
            Assert.That(neighbour.CanBoostCoveredEntrySet(), Is.False);
            // Retiring the active generation does not clear it at once. While
            // gpu.RetirementPending is true, the next tick keeps ActiveCoveredEntryGeneration at
            // the old value. Only a tick after the flag clears reports -1.
            neighbour.RetireCoveredEntryWork(active.Generation);
            neighbour.Tick(++frameId, 4, false, true, false, false);
            Assert.That(neighbour.ActiveCoveredEntryGeneration, Is.EqualTo(active.Generation));
            gpu.RetirementPending = false;
            neighbour.Tick(++frameId, 4, false, true, false, false);
            Assert.That(neighbour.ActiveCoveredEntryGeneration, Is.EqualTo(-1));
            // The session change and the drain started no further GPU job.
            Assert.That(gpu.Started, Has.Count.EqualTo(2));
        }

        [Category("LeftOut")]
        [Test]
        public void NeighbourEntryBudget_RequiresCoveredCurrentAndWaitsForRetirementBeforeReveal()
        {
            var budget = new SkyNeighbourEntryBudget();
            var gpu = new ControlledNeighbourExecutor();
            var runtime = NeighbourRuntime(gpu);
            Inputs(sector: 1);
            Assert.That(runtime.Synchronize(Hub), Is.True);

            // No proven current GPU readiness and no active neighbour yet.
            // This frame still gets only its own private cadence.
            Assert.That(budget.ForFrame(1, false, runtime.CanBoostCurrentWork()), Is.EqualTo(4));
            Assert.That(budget.CanReveal(1, false), Is.True);
            // First sector advice keeps the focus descriptor current while a
            // neighbour's rotation takes over its GPU.
            Assert.That(runtime.CanBoostCurrentWork(), Is.True);
            TickNeighbour(runtime, 5);
            // After five ticks the runtime no longer offers the boost, so frame 2 stays at the
            // base budget of 4.
            Assert.That(budget.ForFrame(2, true, runtime.CanBoostCurrentWork()), Is.EqualTo(4));
            // The budget rises to 12 only when the frame flag and the boost flag are both true.
            Assert.That(budget.ForFrame(3, true, true), Is.EqualTo(12));
            budget.Close();
            // Exact committed+ready current work remains but its owner
            // belongs to retiring sector 1, so home must not phase-shift.
            Assert.That(budget.ForFrame(3, true, true), Is.EqualTo(4));
            // After Close, frame 3 drops from 12 to the base 4 even with both flags true, and
            // reveal for that frame is refused.
            Assert.That(budget.CanReveal(3, true), Is.False);

            // Reveal cannot follow until the last locked PBF submission ended.
            Assert.That(budget.CanReveal(4, false), Is.False);
            // Reveal for frame 4 is refused with false as its second argument, and accepted only
            // after this frame-4 budget call with true.
            Assert.That(budget.ForFrame(4, true, true), Is.EqualTo(4));
            Assert.That(budget.CanReveal(4, true), Is.True);
        }

        [Category("LeftOut")]
        [Test]
        public void NeighbourEntryBudget_ProgressNeedsNewVerifiedRecipeOrGpuReceipt()
        {
            var budget = new SkyNeighbourEntryBudget();
            var wire = SkyV7InputSourceTests.Wire(3, "tianya");
            // Progress counts only for a non-null binding that is new, or for a receipt above the
            // last one seen. Repeats, and the fall from 5 back to 0, return false.
            Assert.That(budget.RecordProgress(null, 0), Is.False);
            Assert.That(budget.RecordProgress(wire.Binding, 0), Is.True);
            Assert.That(budget.RecordProgress(wire.Binding, 0), Is.False);
            Assert.That(budget.RecordProgress(wire.Binding, 1), Is.True);
            Assert.That(budget.RecordProgress(wire.Binding, 1), Is.False);
            Assert.That(budget.RecordProgress(wire.Binding, 5), Is.True);
            Assert.That(budget.RecordProgress(wire.Binding, 0), Is.False);
        }

        [Category("LeftOut")]
        [Test]
        public void NeighbourEntryBudget_TimeoutRetiresOnlyTheBoostedWorkAndDoesNotStartAnotherJobUnderCover()
        {
            var gpu = new ControlledNeighbourExecutor { RetirementPending = true };
            var runtime = NeighbourRuntime(gpu);
            Inputs(sector: 1);
            Assert.That(runtime.Synchronize(Hub), Is.True);
            runtime.Tick(++frameId, 4, true, currentOnly: true, true, false);
            var boosted = runtime.ActiveCurrentGeneration;
            // A completion for an older neighbour key cannot expire the active
            // cover or globally stop the distributed neighbour transport.
            runtime.RetireCoveredEntryWork(boosted - 1);
            // The retirement above names boosted - 1, not the active generation. So this tick must
            // not log entry-cover-release, even with covered false.
            runtime.Tick(++frameId, 4, false, currentOnly: false, true, false);
            Assert.That(log, Has.None.Contains("reason=entry-cover-release"));

            runtime.RetireCoveredEntryWork(boosted);
            runtime.Tick(++frameId, 4, false, currentOnly: false, false, false);
            // Retiring the exact boosted generation still leaves it active while the executor
            // reports retirement pending.
            Assert.That(runtime.ActiveCurrentGeneration, Is.EqualTo(boosted));
            gpu.RetirementPending = false;
            runtime.Tick(++frameId, 4, false, currentOnly: false, false, false);
            Assert.That(runtime.ActiveCurrentGeneration, Is.EqualTo(-1));
            // The neighbour focus owns 2 and retained home 1 still supplies
            // the four exact adjacent directions.
            Assert.That(gpu.Started, Has.Count.EqualTo(1));
        }
    }
}
