/*
 * Exercises the sky runtime driver on four fronts: deferred destination rebuilds during a WebGL
 * flight, the once-per-launch first-request log marker, the per-frame budget handed to the
 * backend, and how holds, context changes and source resets affect cell reuse. Each test advances
 * the shared clock `now` and `frameId` by hand and calls Tick. It then checks the backend counters
 * (JobsStarted, CellAllocations, FrameBudgetMs) and the prepared policy. The two flight tests
 * first rebuild the driver with PrepareWebGlFlightWithReadyNeighbor, then advance at a 4 ms budget
 * with TickWebGlFlightUntilReady.
 */
using System;
using NUnit.Framework;
using ALRALOR.Shared.Sky.V7.Cells;
using ALRALOR.Shared.Sky.V7.Contracts;
using ALRALOR.Shared.Sky.V7.Delivery;
using ALRALOR.Shared.Sky.V7.Runtime;

namespace ALRALOR.Shared.Tests.Sky.V7.Runtime {
public sealed partial class SkyRuntimeDriverTests
{
    [Category("LeftOut")]
    [Test]
    public void WebGlFlight_ClosedViewPinReleaseBuildsNewDestinationAtFourMilliseconds()
    {
        PrepareWebGlFlightWithReadyNeighbor();
        SkyCell oldDestination = driver.Prepared!.Policy!.Destination;
        // Pins the live destination cell with an AwaitingPass hold, so the later request for
        // sector 3 has to wait instead of reusing the cell at once.
        SkyCellHoldToken viewPin = driver.Prepared.HoldCell(oldDestination.Index,
            oldDestination.Sector, oldDestination.Generation, SkyCellHold.AwaitingPass);
        // Baseline for the job counter; the test expects exactly one extra build once the pin is
        // released.
        int jobs = backend.JobsStarted;
        // The request for sector 3 is accepted, but the destination stays at sector 2 while the
        // pin is held.
        Assert.That(SectorPreparation(Hub, 3, SkyCellHold.None, 0), Is.True);
        Assert.That(driver.Prepared.Policy!.Destination.Sector, Is.EqualTo(2),
            "До закрытия consumer-а физическая ячейка 2 остаётся его собственностью.");
        driver.Prepared.ReleaseCellHold(viewPin);
        TickWebGlFlightUntilReady(3);
        Assert.That(driver.Prepared.Policy!.Destination.Sector, Is.EqualTo(3));
        Assert.That(driver.Prepared.TryGetReady(3, out _), Is.True,
            "Закрытое окно отпускает AwaitingPass, и сектор 3 доходит до Ready под полётной квотой.");
        // Exactly one new job means sector 3 reused the freed cell rather than starting further
        // builds. FrameBudgetMs is 4 because every flight tick passes 4.0.
        Assert.That(backend.JobsStarted, Is.EqualTo(jobs + 1));
        Assert.That(backend.FrameBudgetMs, Is.EqualTo(4));
    }

    [Category("LeftOut")]
    [Test]
    public void WebGlFlight_VisibleWindowKeepsViewPin_ThenCloseBuildsImmediately()
    {
        PrepareWebGlFlightWithReadyNeighbor();
        SkyCell oldDestination = driver.Prepared.Policy!.Destination;
        SkyCellHoldToken viewPin = driver.Prepared.HoldCell(oldDestination.Index,
            oldDestination.Sector, oldDestination.Generation, SkyCellHold.AwaitingPass);
        int jobs = backend.JobsStarted;

        // Opens a Window hold with argument 2 on top of the pinned destination; both must be
        // cleared before sector 3 can build.
        Assert.That(SectorPreparation(Hub, 3, SkyCellHold.Window, 2), Is.True);
        // Five frames at the 4 ms budget; no job may start while the window is open.
        for (int tick = 0; tick < 5; tick++)
        {
            now += 1.0 / 60.0;
            driver.Tick(++frameId, 16.7f, 4.0, false, false, false);
        }
        Assert.That(driver.Prepared.Policy!.Destination.Sector, Is.EqualTo(2));
        Assert.That(backend.JobsStarted, Is.EqualTo(jobs),
            "Видимое окно не отдаёт ячейку 2.");

        // Clearing the window hold alone is not enough, because the separate view pin still holds
        // cell 2.
        Assert.That(SectorPreparation(Hub, 3, SkyCellHold.None, 0), Is.True);
        Assert.That(driver.Prepared.Policy!.Destination.Sector, Is.EqualTo(2),
            "Ссылка показа снимается display-слоем отдельно от оконного токена.");
        driver.Prepared.ReleaseCellHold(viewPin);
        // No Synchronize call follows the release; the stored sector-3 request is expected to
        // start by ticking alone.
        TickWebGlFlightUntilReady(3);
        Assert.That(driver.Prepared.TryGetReady(3, out _), Is.True,
            "После закрытия окна отложенная смена назначения стартует без новой selection.");
        Assert.That(backend.JobsStarted, Is.EqualTo(jobs + 1));
    }

    /// <summary>
    /// Replaces the fixture driver with one on a fake WebGL backend, synchronizes Hub toward sector
    /// 2, and ticks at a 12 ms budget until all wanted engines and sector 2 are Ready. It then
    /// checks that the policy holds two cells.
    /// </summary>
    void PrepareWebGlFlightWithReadyNeighbor()
    {
        driver.Dispose();
        backend = new FakeWebGlSkyBuildBackend
        {
            RestrictProgramWorkToInitialEntry = true,
            InitialEntryBurstEnabled = true,
        };
        driver = new SkyRuntimeDriver(source, backend, new SkyStoreSettings { Size = 1024 },
            () => now, log.Add);
        Inputs(1, "s");
        Assert.That(driver.Synchronize(Hub, 2), Is.True);
        // Capped at 600 frames (10 s at 60 Hz), so a stuck build fails the asserts below instead
        // of looping forever.
        for (int step = 0; step < 600 &&
            (!driver.Prepared.AllWantedEnginesReady || !driver.Prepared.TryGetReady(2, out _));
            step++)
        {
            now += 1.0 / 60.0;
            driver.Tick(++frameId, 16.7f, 12.0, true, false, false);
        }
        Assert.That(driver.Prepared.AllWantedEnginesReady, Is.True);
        Assert.That(driver.Prepared.TryGetReady(2, out _), Is.True);
        Assert.That(driver.Prepared.Policy!.Cells.Count, Is.EqualTo(2));
    }

    /// <summary>
    /// Runs up to 600 frames at a 4 ms budget and returns silently when the cap is hit; callers
    /// must assert readiness themselves.
    /// </summary>
    void TickWebGlFlightUntilReady(int sector)
    {
        for (int step = 0; step < 600 &&
            !driver.Prepared.TryGetReady(sector, out _); step++)
        {
            now += 1.0 / 60.0;
            driver.Tick(++frameId, 16.7f, 4.0, false, false, false);
        }
    }

    [Category("LeftOut")]
    [Test]
    public void FirstSkyMeasurementMarker_PrecedesCleanupAllocationAndDerivation_OncePerLaunch()
    {
        driver.Dispose();
        log.Clear();
        int allocationsBefore = 0;
        int markers = 0;
        // The logger callback checks state at the moment the marker is emitted: no allocations
        // beyond allocationsBefore and no policy yet, so the marker comes before allocation and
        // sector entry.
        driver = new SkyRuntimeDriver(source, backend,
            new SkyStoreSettings { Size = 1024 }, () => now, message =>
            {
                if (message.Contains("first-sky-request"))
                {
                    markers++;
                    Assert.That(backend.CellAllocations, Is.EqualTo(allocationsBefore),
                        "marker precedes AllocateCells");
                    Assert.That(driver.Prepared.Policy, Is.Null,
                        "marker precedes EnterSector/recipe resolution");
                }
                log.Add(message);
            });

        // With no inputs, Synchronize returns false and logs no marker.
        Assert.That(driver.Synchronize(Hub), Is.False);
        Assert.That(markers, Is.Zero, "invalid input is not a request");
        Inputs(1, "s");
        // With inputs but a Leaf entry, Synchronize still returns false and logs no marker.
        Assert.That(driver.Synchronize(Leaf(2)), Is.False);
        Assert.That(markers, Is.Zero);

        // Clearing the log first means log[0] must be the marker, ahead of any message from the
        // internal stop.
        log.Clear();
        Assert.That(driver.Synchronize(Hub), Is.True);
        Assert.That(log[0], Does.Contain("first-sky-request"),
            "marker precedes internal session Stop");
        driver.Synchronize(Hub);
        Assert.That(markers, Is.EqualTo(1), "repeated synchronization is not a new request");

        driver.Stop();
        // Resets the baseline, because the first launch has already allocated cells and the
        // callback compares against this value.
        allocationsBefore = backend.CellAllocations;
        log.Clear();
        driver.Synchronize(Hub);
        Assert.That(markers, Is.EqualTo(2),
            "explicit Stop starts a new launch on the next real request");
        // After Dispose, Synchronize returns false and the marker count stays at 2.
        driver.Dispose();
        Assert.That(driver.Synchronize(Hub), Is.False);
        Assert.That(markers, Is.EqualTo(2));
    }

    [Category("LeftOut")]
    [Test]
    public void PhaseBudget_ReachesBackend_DefaultStays4_AndSameFrameCanOnlyTighten()
    {
        Inputs(1, "s");
        driver.Synchronize(Hub);
        // Three ticks share frame 100: 12 sets the budget, 4 lowers it, and a second 12 cannot
        // raise it again within that frame.
        driver.Tick(100, 16.7f, 12.0, false, false, false);
        Assert.That(backend.FrameBudgetMs, Is.EqualTo(12));
        driver.Tick(100, 16.7f, 4.0, false, false, false);
        Assert.That(backend.FrameBudgetMs, Is.EqualTo(4));
        driver.Tick(100, 16.7f, 12.0, false, false, false);
        Assert.That(backend.FrameBudgetMs, Is.EqualTo(4));
        // On a new frame a null budget falls back to the default of 4, which shows that the 12
        // passed earlier did not overwrite it.
        driver.Tick(101, 16.7f, null, false, false, false);
        Assert.That(backend.FrameBudgetMs, Is.EqualTo(4), "base profile was not mutated to12");
    }

    [Category("LeftOut")]
    [Test]
    public void DescriptionAndInputsOrdering_WaitsForCompletedConfigTopology()
    {
        // A description with a wire binding but no inputs: Leaf(2) is not an entry, nothing is
        // allocated, and a Hub request over five frames starts no jobs.
        source.AcceptOwnDescription("s", 1,
            SkyV7InputSourceTests.Wire(1, "perekrestok").Binding);
        Assert.That(driver.Synchronize(Leaf(2)), Is.False, "old gate/config set is not an entry");
        Assert.That(backend.CellAllocations, Is.Zero);
        driver.Synchronize(Hub, 4);
        Frames(5);
        Assert.That(backend.JobsStarted, Is.Zero);
        // Once inputs arrive, the same request reaches a Ready destination at sector 4 with a
        // single allocation.
        Inputs(1, "s");
        driver.Synchronize(Hub, 4);
        Frames(120);
        Assert.That(driver.Prepared.TryGetReady(SkyCellRole.Destination, out _), Is.True);
        Assert.That(driver.Prepared.Policy!.Destination.Sector, Is.EqualTo(4));
        Assert.That(backend.CellAllocations, Is.EqualTo(1));
    }

    [Category("LeftOut")]
    [Test]
    public void ArrivalContextChange_ReusesBothCells_AndKeepsReturnReady()
    {
        Inputs(1, "s");
        driver.Synchronize(Hub, 3);
        Frames(120);
        Assert.That(driver.Prepared.TryGetReady(SkyCellRole.Current, out int oldCurrent), Is.True);
        Assert.That(driver.Prepared.TryGetReady(SkyCellRole.Destination, out int oldDestination), Is.True);
        int generation = source.ContextGeneration;
        int jobs = backend.JobsStarted;

        // Inputs for context 3 raise the context generation; arriving at Leaf(3) must swap roles
        // rather than rebuild.
        Inputs(3, "s");
        Assert.That(source.ContextGeneration, Is.GreaterThan(generation));
        driver.Synchronize(Leaf(3));
        Frames(120);
        Assert.That(driver.Prepared.TryGetReady(SkyCellRole.Current, out int current), Is.True);
        Assert.That(driver.Prepared.TryGetReady(SkyCellRole.Destination, out int destination), Is.True);
        // The old destination index becomes current and the old current becomes destination, with
        // no new jobs and still one allocation.
        Assert.That((current, destination), Is.EqualTo((oldDestination, oldCurrent)));
        Assert.That(backend.JobsStarted, Is.EqualTo(jobs));
        Assert.That(backend.CellAllocations, Is.EqualTo(1));
    }

    [Category("LeftOut")]
    [Test]
    public void PreparationAndWindow_OnlyLeaseExistingDestination_SelectionWaitsForRelease()
    {
        Inputs(1, "s");
        driver.Synchronize(Hub, 2);
        Frames(120);
        int jobs = backend.JobsStarted;

        // Window and Confirmation holds lease the existing destination: the desired sector becomes
        // 3, but the destination stays at 2 and no job starts.
        driver.Synchronize(Hub, 3, SkyCellHold.Window | SkyCellHold.Confirmation);
        Frames(120);
        Assert.That(driver.Prepared.Policy!.Destination.Sector, Is.EqualTo(2));
        Assert.That(driver.Prepared.Policy.DesiredDestination, Is.EqualTo(3));
        Assert.That(backend.JobsStarted, Is.EqualTo(jobs));

        // Dropping only Confirmation still leaves the Window hold, so the destination stays at 2.
        driver.Synchronize(Hub, 3, SkyCellHold.Window);
        Frames(120);
        Assert.That(driver.Prepared.Policy.Destination.Sector, Is.EqualTo(2));

        // With no hold left, the deferred selection moves the destination to 3 and builds it to
        // Ready.
        driver.Synchronize(Hub, 3);
        Frames(120);
        Assert.That(driver.Prepared.Policy.Destination.Sector, Is.EqualTo(3));
        Assert.That(driver.Prepared.TryGetReady(SkyCellRole.Destination, out _), Is.True);
    }

    [Category("LeftOut")]
    [Test]
    public void ReconnectDuringBuild_ContinuesWithoutSource()
    {
        // 150 steps per job keep the build running past the first 120 frames, so Reset lands
        // mid-build.
        backend.JobSteps = 150;
        Inputs(1, "s");
        driver.Synchronize(Hub, 2);
        Frames(120);
        Assert.That(backend.RunningJobs, Is.GreaterThan(0));
        source.Reset();
        Assert.That(source.TryGetInput(1, out _), Is.False);
        int jobs = backend.JobsStarted;
        // The build finishes without the source and nothing is cancelled; new inputs then
        // resynchronize with no extra allocation or job.
        Frames(400);
        Assert.That(driver.Prepared.TryGetReady(SkyCellRole.Current, out _), Is.True);
        Assert.That(backend.JobsCancelled, Is.Zero);
        Inputs(1, "new");
        driver.Synchronize(Hub, 2);
        Frames(120);
        Assert.That(backend.CellAllocations, Is.EqualTo(1));
        Assert.That(backend.JobsStarted, Is.EqualTo(jobs));
    }
}

}
