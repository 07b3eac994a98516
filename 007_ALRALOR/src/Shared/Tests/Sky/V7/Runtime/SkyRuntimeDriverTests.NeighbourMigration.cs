/*
 * Tests how a neighbour runtime schedules per-sector jobs on a scripted executor
 * (ControlledNeighbourExecutor) and publishes ready cells. Each test builds a runtime, delivers
 * wire inputs through the shared source, then calls Synchronize and tick helpers and checks the
 * executor's Started list, TryGetReady results and the shared log. They cover window holds that
 * keep a cell, input verdicts that let the next valid sector run, stale completions from an older
 * generation, executor refusals that block until retirement, and fleet preparation that waits for
 * a hold.
 */
using NUnit.Framework;
using ALRALOR.Shared.Sky.V7.Cells;
using ALRALOR.Shared.Sky.V7.Delivery;

namespace ALRALOR.Shared.Tests.Sky.V7.Runtime;

public sealed partial class SkyRuntimeDriverTests
{
    [Category("LeftOut")]
    [Test]
    public void NeighbourMigration_ReadyReturnStaysHeld_ThenColdNeighbourRunsAndWarmProgramIsReused()
    {
        // Started records each job in start order, so its index and count show the order in which
        // the runtime submitted sectors.
        var gpu = new ControlledNeighbourExecutor();
        SkyNeighbourRuntime runtime = NeighbourRuntime(gpu);
        SkyV7WireInput severny = SkyV7InputSourceTests.Wire(2, "severny");
        SkyV7WireInput bridgeport = SkyV7InputSourceTests.Wire(4, "bridgeport");
        int previousCell = WarmStartAndMigrate(runtime, severny, bridgeport, true);
        // The window hold pins the cell returned by WarmStartAndMigrate to sector 3, so that cell
        // cannot be reassigned while the hold is held.
        SkyCellHoldToken hold = runtime.HoldReady(3, SkyCellHold.Window);
        Assert.That(hold.Cell, Is.EqualTo(previousCell));

        // With the hold held, sector 3 keeps its cell and no third job starts; both waiting
        // sectors log that they need a cell release or a selection change.
        TickNeighbour(runtime, 6);
        Assert.That(runtime.TryGetReady(3, out int resident), Is.True);
        Assert.That(resident, Is.EqualTo(previousCell));
        Assert.That(gpu.Started, Has.Count.EqualTo(2));
        Assert.That(log, Has.Some.Contains("sector=2 outcome=waiting reason=cell-release-or-selection-change"));
        Assert.That(log, Has.Some.Contains("sector=4 outcome=waiting reason=cell-release-or-selection-change"));

        // Releasing the hold is enough for one tick to start the third job, and sector 2 goes
        // before sector 4.
        runtime.ReleaseHold(hold);
        TickNeighbour(runtime, 1);
        Assert.That(gpu.Started, Has.Count.EqualTo(3));
        Assert.That(gpu.Started[2].Sector, Is.EqualTo(2));

        TickNeighbour(runtime, 8);
        Assert.That(runtime.TryGetReady(2, out _), Is.True);
        Assert.That(log, Has.Some.Contains("event=first-gpu sector=2 cell="));
        Assert.That(log, Has.Some.Contains("event=program-admitted sector=2 cell="));
        // Sector 2's first admission logs a cold program, and the warm admission for sector 3
        // checked below depends on this.
        Assert.That(log, Has.Some.Contains("program=cold"));

        Assert.That(runtime.Synchronize(Hub, 3), Is.True);
        TickNeighbour(runtime, 8);
        Assert.That(runtime.TryGetReady(3, out _), Is.True);
        Assert.That(log, Has.Some.Matches<string>(entry => entry.Contains("event=program-admitted sector=3 ") &&
            entry.Contains("program=warm")));
        // MaximumActive of 1 shows the runtime never had two jobs on the executor at once.
        Assert.That(gpu.MaximumActive, Is.EqualTo(1));
    }

    [Category("LeftOut")]
    [TestCase("hash-mismatch")]
    [TestCase("missing")]
    [TestCase("late")]
    public void NeighbourMigration_AddressedInputVerdictLetsTheNextValidNeighbourRun(string delivery)
    {
        var gpu = new ControlledNeighbourExecutor();
        SkyNeighbourRuntime runtime = NeighbourRuntime(gpu);
        SkyV7WireInput perekrestok = SkyV7InputSourceTests.Wire(1, "perekrestok");
        SkyV7WireInput severny = SkyV7InputSourceTests.Wire(2, "severny");
        SkyV7WireInput tianya = SkyV7InputSourceTests.Wire(3, "tianya");
        SkyV7WireInput bridgeport = SkyV7InputSourceTests.Wire(4, "bridgeport");
        // Passing false leaves both migrated sectors waiting for sector input, not for a cell.
        WarmStartAndMigrate(runtime, severny, bridgeport, false);
        Assert.That(log, Has.Some.Contains("sector=2 outcome=waiting reason=sector-input"));
        Assert.That(log, Has.Some.Contains("sector=4 outcome=waiting reason=sector-input"));

        // The hash-mismatch case flips the low bit of the first canonical byte of a fresh sector-2
        // wire, so its bytes no longer match its binding; the missing case leaves sector 2 out of
        // the batch.
        if (delivery == "hash-mismatch")
        {
            SkyV7WireInput corrupt = SkyV7InputSourceTests.Wire(2, "severny");
            corrupt.CanonicalBytes[0] ^= 1;
            source.AcceptInputs("s", 1, [corrupt, perekrestok, tianya, bridgeport]);
        }
        else if (delivery == "missing")
        {
            source.AcceptInputs("s", 1, [perekrestok, tianya, bridgeport]);
        }

        Assert.That(runtime.Synchronize(Hub, 2), Is.True);
        TickNeighbour(runtime, 8);
        // In the late case no inputs exist yet, so after eight ticks only the two earlier jobs
        // have started; the batch that then arrives also lacks sector 2.
        if (delivery == "late")
        {
            Assert.That(gpu.Started, Has.Count.EqualTo(2));
            source.AcceptInputs("s", 1, [perekrestok, tianya, bridgeport]);
            Assert.That(runtime.Synchronize(Hub, 2), Is.True);
            TickNeighbour(runtime, 8);
        }
        else
        {
            string reason = delivery == "hash-mismatch" ? "SKY_V7_HASH_MISMATCH" : "SKY_V7_INPUT_MISSING";
            Assert.That(log, Has.Some.Contains("sector=2 outcome=refused reason=" + reason));
        }

        Assert.That(runtime.TryGetReady(4, out _), Is.True);
        Assert.That(gpu.Started, Has.Count.EqualTo(3));
        Assert.That(gpu.Started[2].Sector, Is.EqualTo(4));
        // Sector 2 must be refused before sector 4 is assigned a cell, and sector 2 must never get
        // a cell, so the verdict frees the queue for the next valid neighbour.
        Assert.That(log.FindIndex(entry => entry.Contains("sector=2 outcome=refused")),
            Is.LessThan(log.FindIndex(entry => entry.Contains("event=cell-assigned sector=4 "))));
        Assert.That(log, Has.None.Contains("event=cell-assigned sector=2 "));

        // A later valid sector-2 input lets sector 2 run as the fourth job.
        source.AcceptInputs("s", 1, [perekrestok, severny, tianya, bridgeport]);
        Assert.That(runtime.Synchronize(Hub, 2), Is.True);
        TickNeighbour(runtime, 8);
        Assert.That(runtime.TryGetReady(2, out _), Is.True);
        Assert.That(gpu.Started, Has.Count.EqualTo(4));
    }

    [Category("LeftOut")]
    [Test]
    public void NeighbourMigration_LateGenerationCannotPublishReplacement()
    {
        var gpu = new ControlledNeighbourExecutor();
        SkyNeighbourRuntime runtime = NeighbourRuntime(gpu);
        WarmStartAndMigrate(runtime, SkyV7InputSourceTests.Wire(2, "severny"), SkyV7InputSourceTests.Wire(4, "bridgeport"), true);
        TickNeighbour(runtime, 2);
        // After two ticks the third started job is sector 2's; it is kept so a late completion can
        // be faked from it.
        SkyNeighbourWork old = gpu.Started[2];

        // Same sector as before but a different name, so the input hash changes and the old job
        // becomes outdated.
        SkyV7WireInput replacement = SkyV7InputSourceTests.Wire(2, "bridgeport");
        source.AcceptInputs("s", 1, [SkyV7InputSourceTests.Wire(1, "perekrestok"), replacement, SkyV7InputSourceTests.Wire(3, "tianya")]);
        Assert.That(runtime.Synchronize(Hub, 2), Is.True);
        // LateStep hands the runtime a Ready completion for the old job after the resync; it is
        // logged as stale and sector 2 is not published.
        gpu.LateStep = new SkyNeighbourStep(old, SkyNeighbourStepKind.Ready, null);
        TickNeighbour(runtime, 2);

        Assert.That(runtime.TryGetReady(2, out _), Is.False);
        Assert.That(log, Has.Some.Contains("event=stale-completion sector=2 "));

        TickNeighbour(runtime, 8);
        Assert.That(runtime.TryGetReady(2, out int cell), Is.True);
        Assert.That(cell, Is.EqualTo(old.Cell));
        // The replacement runs on the same cell with a higher generation and is keyed by the
        // replacement's input hash.
        Assert.That(gpu.Started[3].Generation, Is.GreaterThan(old.Generation));
        Assert.That(gpu.Started[3].Key.Input, Is.EqualTo(replacement.Binding!.InputHash));
    }

    [Category("LeftOut")]
    [Test]
    public void NeighbourMigration_ExecutorRefusalRetiresOneJobAndUnblocksTheNext()
    {
        // The executor refuses sector 2, and RetirementPending keeps that refused job from
        // retiring.
        var gpu = new ControlledNeighbourExecutor { RefuseSector = 2, RetirementPending = true };
        SkyNeighbourRuntime runtime = NeighbourRuntime(gpu);
        SkyV7WireInput severny = SkyV7InputSourceTests.Wire(2, "severny");
        SkyV7WireInput bridgeport = SkyV7InputSourceTests.Wire(4, "bridgeport");
        WarmStartAndMigrate(runtime, severny, bridgeport, true);

        // The refusal is logged, but the count stays at three because the runtime waits for the
        // refused job to retire before starting another.
        TickNeighbour(runtime, 6);
        Assert.That(log, Has.Some.Contains("sector=2 outcome=refused reason=no-safe-work"));
        Assert.That(gpu.Started, Has.Count.EqualTo(3), "Следующее задание ждёт завершения уже отправленной работы.");

        // Once retirement is allowed, sector 4 starts as the fourth job and sector 2's cell is
        // released.
        gpu.RetirementPending = false;
        TickNeighbour(runtime, 8);
        Assert.That(runtime.TryGetReady(4, out _), Is.True);
        Assert.That(gpu.Started, Has.Count.EqualTo(4));
        Assert.That(log, Has.Some.Contains("event=cell-released sector=2 "));

        // Sending the same sector-2 input again does not clear the refusal, so no fifth job
        // starts.
        source.AcceptInputs("s", 1, [SkyV7InputSourceTests.Wire(1, "perekrestok"), severny, SkyV7InputSourceTests.Wire(3, "tianya"), bridgeport]);
        Assert.That(runtime.Synchronize(Hub, 2), Is.True);
        TickNeighbour(runtime, 8);
        Assert.That(gpu.Started, Has.Count.EqualTo(4), "Повтор той же записи не снимает отказ.");
    }

    [Category("LeftOut")]
    [Test]
    public void FleetExplicitInput_WaitsForWindowHoldAndNeverCreatesAFlightNeighbour()
    {
        var gpu = new ControlledNeighbourExecutor();
        SkyNeighbourRuntime runtime = NeighbourRuntime(gpu);
        SkyV7WireInput tianya = SkyV7InputSourceTests.Wire(3, "tianya");
        SkyV7WireInput perekrestok = SkyV7InputSourceTests.Wire(1, "perekrestok");
        SkyV7WireInput fleet = SkyV7InputSourceTests.Wire(4, "bridgeport");
        source.AcceptOwnDescription("s", 3, tianya.Binding!, "");
        source.AcceptInputs("s", 3, [tianya, perekrestok]);
        runtime.Synchronize(Leaf(3), -1);
        TickNeighbour(runtime, 12);
        // origin records sector 3's ready work so its generation can be checked after the fleet
        // run.
        Assert.That(runtime.TryGetReadyWork(3, out var origin), Is.True);

        SkyCellHoldToken hold = runtime.HoldReady(1, SkyCellHold.Window);
        // Fleet id 17 reserves preparation for sector 4 and then takes that sector's input.
        Assert.That(runtime.ReserveFleetPreparation(17, fleet.SectorId), Is.True);
        Assert.That(runtime.AcceptFleetInput(17, fleet), Is.True);
        TickNeighbour(runtime, 4);
        Assert.That(gpu.Started, Has.Count.EqualTo(2), "Fleet cannot start a cold program in flight.");

        // Ticks through the runtime's own Tick overload; while the sector-1 hold is held, no job
        // starts and the fleet input is not ready.
        for (int i = 0; i < 4; i++)
        {
            runtime.Tick(++frameId, 12d, true, false, false, true);
        }
        Assert.That(gpu.Started, Has.Count.EqualTo(2));
        Assert.That(runtime.TryGetFleetReady(17, out _), Is.False);

        runtime.ReleaseHold(hold);
        for (int i = 0; i < 8; i++)
        {
            runtime.Tick(++frameId, 12d, true, false, false, true);
        }
        // After the release, the fleet job runs last, covers the entry burst and is keyed by the
        // fleet input hash; sector 4 gets no ready work, and sector 3 keeps its original
        // generation.
        Assert.That(gpu.Started.Last().CoveredEntryBurst, Is.True);
        Assert.That(runtime.TryGetFleetReady(17, out var prepared), Is.True);
        Assert.That(prepared.Key.Input, Is.EqualTo(fleet.Binding!.InputHash));
        Assert.That(runtime.TryGetReadyWork(4, out _), Is.False);
        Assert.That(runtime.TryGetReadyWork(3, out var retained), Is.True);
        Assert.That(retained.Generation, Is.EqualTo(origin.Generation));
        Assert.That(runtime.HoldFleetReady(17).Cell, Is.EqualTo(prepared.Cell));

        // Ending preparation for id 17 drops its fleet-ready result and still leaves sector 4
        // without ready work.
        runtime.EndFleetPreparation(17);
        Assert.That(runtime.TryGetFleetReady(17, out _), Is.False);
        Assert.That(runtime.TryGetReadyWork(4, out _), Is.False);
    }
}
