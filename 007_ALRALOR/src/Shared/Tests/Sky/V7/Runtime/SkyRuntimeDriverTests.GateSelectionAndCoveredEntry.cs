/*
 * Tests for how the sky runtime driver schedules neighbour work. Each test builds a runtime over a
 * controlled executor; the executor's Started list records the jobs it receives, and its flags
 * hold back retirement or readiness. The tests alternate Synchronize calls, which set the sector
 * and target, with ticks that let the runtime advance, then check started jobs, ready work, holds
 * and log lines. Together they pin down when a manual gate selection may reuse a cell, how a
 * covered entry burst starts and ends, and which confirmed set a demo covered entry accepts.
 */
using ALRALOR.Shared.Sky.V7.Delivery;
using ALRALOR.Shared.Sky.V7.Runtime;
using ALRALOR.Shared.Sky.V7.Cells;

namespace ALRALOR.Shared.Tests.Sky.V7.Runtime;

public sealed partial class SkyRuntimeDriverTests
{
    /// <summary>
    /// Sector 2 starts while sector 1's ready result is pinned with an AwaitingPass hold. A manual
    /// gate to sector 3 must retire sector 2, and it must wait while that retirement is pending.
    /// Only then may sector 3 start, in the same cell, with a higher generation and a new key.
    /// </summary>
    [Category("LeftOut")]
    [Test]
    public void ManualGateSelection_RetiresRunningNeighbourBeforeReusingItsCell()
    {
        var gpu = new ControlledNeighbourExecutor();
        var runtime = NeighbourRuntime(gpu);
        Inputs(1, "s");

        Assert.That(runtime.Synchronize(Hub, 2), Is.True);
        TickNeighbour(runtime, 7);
        Assert.That(runtime.TryGetReadyWork(1, out var origin), Is.True);
        var originPin = runtime.HoldReady(1, SkyCellHold.AwaitingPass);
        var previous = gpu.Started[1];
        Assert.That(previous.Sector, Is.EqualTo(2));
        Assert.That(log, Has.Some.Contains("event=first-gpu sector=2"));

        // While retirement is pending, the runtime logs the retirement but starts no replacement:
        // the job count stays at two, the origin hold stays active and sector 3 has no ready work.
        gpu.RetirementPending = true;
        Assert.That(runtime.Synchronize(Hub, 3, manualGate: true), Is.True);
        TickNeighbour(runtime, 2);
        Assert.That(log, Has.Some.Matches<string>(line => line.Contains("event=retiring sector=2")
            && line.Contains("reason=manual-gate-selection")));
        Assert.That(gpu.Started, Has.Count.EqualTo(2));
        Assert.That(runtime.IsHoldActive(originPin), Is.True);
        Assert.That(runtime.TryGetReadyWork(3, out _), Is.False);

        // Once retirement clears, the next synchronize and tick start sector 3 in the freed cell.
        // The higher generation lets results from the old job be told apart.
        gpu.RetirementPending = false;
        Assert.That(runtime.Synchronize(Hub, 3, manualGate: true), Is.True);
        TickNeighbour(runtime, 1);
        var replacement = gpu.Started[2];
        Assert.That((replacement.Sector, replacement.Cell), Is.EqualTo((3, previous.Cell)));
        Assert.That(replacement.Generation, Is.GreaterThan(previous.Generation));
        Assert.That(replacement.Key, Is.Not.EqualTo(previous.Key));

        Assert.That(runtime.Synchronize(Hub, 3, manualGate: true), Is.True);
        // A late Ready step from the retired sector 2 job must be logged as stale. It must not
        // displace sector 3's ready generation or the held sector 1 result, and it must not start
        // an extra job.
        gpu.LateStep = new(previous, SkyNeighbourStepKind.Ready);
        TickNeighbour(runtime, 4);
        Assert.That(runtime.TryGetReadyWork(3, out var ready), Is.True);
        Assert.That(ready.Generation, Is.EqualTo(replacement.Generation));
        Assert.That(runtime.TryGetReadyWork(1, out var retained), Is.True);
        Assert.That((retained.Key, retained.Cell, retained.Generation),
            Is.EqualTo((origin.Key, origin.Cell, origin.Generation)));
        Assert.That(gpu.Started, Has.Count.EqualTo(3));
        Assert.That(log, Has.Some.Contains("event=stale-completion sector=2"));
    }

    /// <summary>
    /// Readiness of sector 2 is held back, so the manual gate must not retire it yet. Once sector 2
    /// is ready, a Window hold on it keeps its cell until released, after which sector 3 lands in
    /// that cell.
    /// </summary>
    [Category("LeftOut")]
    [Test]
    public void ManualGateSelection_WaitsForVerifiedInputAndRespectsTheWindowReader()
    {
        var gpu = new ControlledNeighbourExecutor { WaitBeforeReadySector = 2 };
        var runtime = NeighbourRuntime(gpu);
        var origin = SkyV7InputSourceTests.Wire(1, "perekrestok");
        var newcomer = SkyV7InputSourceTests.Wire(2, "severny");
        var succeeding = SkyV7InputSourceTests.Wire(3, "tianya");
        source.AcceptOwnDescription("s", sectorId: 1, origin.Binding);
        source.AcceptInputs("s", contextSectorId: 1, [origin, newcomer]);

        Assert.That(runtime.Synchronize(Hub, 2), Is.True);
        TickNeighbour(runtime, 8);
        Assert.That(runtime.Synchronize(Hub, 3, manualGate: true), Is.True);
        TickNeighbour(runtime, 1);

        // While sector 2 is still waiting for readiness, no manual-gate retirement is logged.
        Assert.That(log, Has.None.Contains("reason=manual-gate-selection"));
        gpu.WaitBeforeReadySector = 0;
        TickNeighbour(runtime, 1);
        var window = runtime.HoldReady(2, SkyCellHold.Window);
        Assert.That(runtime.IsHoldActive(window), Is.True);
        // The third input arrives only after the window hold is taken. With the hold active,
        // sector 3 gets no ready work and the held cell is kept.
        source.AcceptInputs("s", contextSectorId: 1, [origin, newcomer, succeeding]);
        Assert.That(runtime.Synchronize(Hub, 3, manualGate: true), Is.True);
        TickNeighbour(runtime, 4);
        Assert.That(runtime.IsHoldActive(window), Is.True);
        Assert.That(runtime.TryGetReadyWork(3, out _), Is.False);

        // Releasing the hold frees the cell, and sector 3's ready work then reports the same cell
        // the window held.
        runtime.ReleaseHold(window);
        TickNeighbour(runtime, 4);
        Assert.That(runtime.TryGetReadyWork(3, out var ready), Is.True);
        Assert.That(ready.Cell, Is.EqualTo(window.Cell));
    }

    /// <summary>
    /// Twelve covered-burst ticks with currentOnly start exactly one job: the current sector 1,
    /// flagged as burst. Later plain ticks move on to sector 2 without the burst flag.
    /// </summary>
    [Category("LeftOut")]
    [Test]
    public void CoveredEntryBurst_UsesOneCurrentGenerationThenLeavesAllNeighboursForFlight()
    {
        var gpu = new ControlledNeighbourExecutor();
        var runtime = NeighbourRuntime(gpu);
        Inputs(1, "s");
        Assert.That(runtime.Synchronize(Hub, 2), Is.True);
        for (var i = 0; i < 12; i++) runtime.Tick(++frameId, 4.0, true, currentOnly: true, coveredEntryBurst: true);
        Assert.That(gpu.Started, Has.Count.EqualTo(1));
        var entry = gpu.Started[0];
        Assert.That((entry.Sector, entry.CoveredEntryBurst), Is.EqualTo((1, true)));
        Assert.That(runtime.TryGetReadyWork(1, out var ready), Is.True);
        Assert.That((ready.Key, ready.Cell, ready.Generation), Is.EqualTo((entry.Key, entry.Cell, entry.Generation)));

        TickNeighbour(runtime, 5);
        Assert.That(gpu.Started[1].Sector, Is.EqualTo(2));
        Assert.That(gpu.Started[1].CoveredEntryBurst, Is.False);
    }

    /// <summary>
    /// Retirement is pending from the start, so dropping coveredEntryBurst on the second tick logs
    /// the cover-lost retirement, starts nothing and withholds ready work. When retirement clears,
    /// the same key restarts unflagged with a higher generation.
    /// </summary>
    [Category("LeftOut")]
    [Test]
    public void CoveredEntryBurst_CoverLossRetiresTheExactGenerationBeforeBoundedWorkCanResume()
    {
        var gpu = new ControlledNeighbourExecutor { RetirementPending = true };
        var runtime = NeighbourRuntime(gpu);
        Inputs(1, "s");
        Assert.That(runtime.Synchronize(Hub), Is.True);
        runtime.Tick(++frameId, 4.0, true, currentOnly: true, coveredEntryBurst: true);
        var entry = gpu.Started[0];
        runtime.Tick(++frameId, 4.0, true, currentOnly: true);

        Assert.That(gpu.Started, Has.Count.EqualTo(1));
        Assert.That(log, Has.Some.Contains("reason=entry-burst-cover-lost"));
        Assert.That(runtime.TryGetReadyWork(1, out _), Is.False);

        gpu.RetirementPending = false;
        runtime.Tick(++frameId, 4.0, true, currentOnly: true);
        Assert.That(gpu.Started, Has.Count.EqualTo(2));
        Assert.That(gpu.Started[1].CoveredEntryBurst, Is.False);
        Assert.That(gpu.Started[1].Key, Is.EqualTo(entry.Key));
        Assert.That(gpu.Started[1].Generation, Is.GreaterThan(entry.Generation));
    }

    /// <summary>
    /// With hardware false, WaitForDemoSet returns false even when pending is true and verified is
    /// 4. With hardware true, it waits when pending is true, or when verified reaches 4, but not at
    /// 0 or 3.
    /// </summary>
    [TestCase(false, true, 4, false)]
    [TestCase(true, true, 0, true)]
    [TestCase(true, false, 0, false)]
    [TestCase(true, false, 3, false)]
    [TestCase(true, false, 4, true)]
    public void DemoCoveredEntry_WaitsOnlyForAcknowledgedOrVerifiedSet(
        bool hardware, bool pending, int verified, bool expected)
        => Assert.That(SkyNeighbourEntryBudget.WaitForDemoSet(hardware, pending, verified),
            Is.EqualTo(expected));

    [Category("LeftOut")]
    [Test]
    public void DemoCoveredEntry_UsesOnlyTheConfirmedSetInOrderAndPreservesFlightVisibilityRules()
    {
        // Capacity 4 and a topology whose only gate leads to sector 3 frame the rejected sets
        // below: one has three entries, one has a duplicate, and one has 5 where 3 should be. No
        // rejected call starts a job.
        var gpu = new ControlledNeighbourExecutor { CellCapacity = 4 };
        var runtime = NeighbourRuntime(gpu);
        Inputs(1, "s");
        var compact = new SectorTopology(1,
            [new SkyGate(destinationSector: 3, distance: 10)]);
        Assert.That(runtime.Synchronize(compact, 3, manualGate: true), Is.True);

        Assert.That(runtime.ConfigureCoveredEntrySet([1, 2, 3], source.ResolveNeighbour), Is.False);
        Assert.That(runtime.ConfigureCoveredEntrySet([1, 4, 2, 2], source.ResolveNeighbour), Is.False);
        Assert.That(runtime.ConfigureCoveredEntrySet([1, 4, 2, 5], source.ResolveNeighbour), Is.False);
        Assert.That(gpu.Started, Is.Empty);
        Assert.That(runtime.ConfigureCoveredEntrySet([1, 4, 2, 3], source.ResolveNeighbour), Is.True);
        // Each entry takes four ticks at 12.0. So i / 4 gives ready counts of 0,0,0,0,1,… and
        // boosting stays allowed until all four entries are ready.
        for (var i = 0; i < 16; i++)
        {
            Assert.That(runtime.CanBoostCoveredEntrySet(), Is.True);
            Assert.That(runtime.CoveredEntryReadyCount, Is.EqualTo(i / 4));
            runtime.Tick(++frameId, 12.0, true, currentOnly: true, coveredEntryBurst: true);
        }
        Assert.That(runtime.CoveredEntryReadyCount, Is.EqualTo(4));
        Assert.That(runtime.CanBoostCoveredEntrySet(), Is.False);

        // Jobs start in set order, each in the next cell with the next generation; for example,
        // sector 2 is third, in cell 2 at generation 3.
        Assert.That(gpu.Started.ConvertAll(w => (w.Sector, w.Cell, w.Generation,
            w.CoveredEntryBurst)), Is.EqualTo(new[] {
                (1, 0, 1, true),
                (4, 1, 2, true),
                (2, 2, 3, true),
                (3, 3, 4, true)
            }));
        // Sector 3 is the gate target, so it shows as ordinary ready work. Sector 2 is reachable
        // only through TryGetCoveredReadyWork, which returns its exact cell and generation.
        Assert.That(runtime.TryGetReadyWork(3, out var gate), Is.True);
        Assert.That((gate.Cell, gate.Generation), Is.EqualTo((3, 4)));
        Assert.That(runtime.TryGetReadyWork(2, out _), Is.False);
        Assert.That(runtime.TryGetCoveredReadyWork(2, out var exact), Is.True);
        Assert.That((exact.Cell, exact.Generation), Is.EqualTo((2, 3)));

        // After the set is ready, a non-burst tick that is not currentOnly starts no further job.
        runtime.Tick(++frameId, 4.0, true, currentOnly: false, coveredEntryBurst: false);
        Assert.That(gpu.Started, Has.Count.EqualTo(4));
    }
}
