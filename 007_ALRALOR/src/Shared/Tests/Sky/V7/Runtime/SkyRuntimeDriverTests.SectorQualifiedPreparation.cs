/*
 * NUnit tests that check sector-qualified preparation in the sky runtime: how the prepared
 * destination sector, the cell holds and the physical cells respond to changes of selection,
 * confirmation and window, and how fleet preparation is cancelled on a WebGL neighbour runtime.
 * Each test feeds inputs, requests a sector, then advances simulated frames and asserts on the
 * policy, the ready state and the backend counters. The tests share fixture state (source, driver,
 * backend, now, frameId, log), so a test that replaces driver or backend must dispose the old
 * driver first. Every frame helper moves the now clock forward before it ticks, so time-based work
 * can progress.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NUnit.Framework;
using ALRALOR.Shared.Sky.V7.Cells;
using ALRALOR.Shared.Sky.V7.Delivery;
using ALRALOR.Shared.Sky.V7.Runtime;

namespace ALRALOR.Shared.Tests.Sky.V7.Runtime;

public sealed partial class SkyRuntimeDriverTests
{
    [Category("LeftOut")]
    [Test]
    public void FleetWebGlCoverCancellation_WaitsForRetirementAndNeverPublishesTheAddress()
    {
        // The controlled executor lets the test hold back retirement and count every started job
        // in Started.
        var gpu = new ControlledNeighbourExecutor();
        var runtime = NeighbourRuntime(gpu);
        var local = SkyV7InputSourceTests.Wire(3, "tianya");
        source.AcceptOwnDescription("s", 3, local.Binding);
        source.AcceptInputs("s", 3, [local, SkyV7InputSourceTests.Wire(1, "perekrestok")]);
        runtime.Synchronize(Leaf(3));
        TickNeighbour(runtime, 12);

        // Id 55 names the fleet operation in every later fleet call, and sector 4 is the sector it
        // prepares.
        Assert.That(runtime.ReserveFleetPreparation(55, 4), Is.True);
        Assert.That(runtime.AcceptFleetInput(55, SkyV7InputSourceTests.Wire(4, "bridgeport")), Is.True);
        // This tick differs from TickNeighbour in its budget of 12 and its final flag of true, and
        // the next assertion expects it to start the sector 4 job.
        runtime.Tick(++frameId, 12, true, false, false, true);
        Assert.That(gpu.Started.Last().Sector, Is.EqualTo(4));

        // With retirement held back, pausing cannot finish at once: after 4 frames the work is
        // still not drained and no fleet result is published.
        gpu.RetirementPending = true;
        runtime.PauseFleetPreparation(55);
        TickNeighbour(runtime, 4);
        Assert.That(runtime.IsFleetWorkDrained(55), Is.False);
        Assert.That(runtime.TryGetFleetReady(55, out _), Is.False);

        // Once retirement is allowed, a single frame is enough to drain the paused fleet work.
        gpu.RetirementPending = false;
        TickNeighbour(runtime, 1);
        Assert.That(runtime.IsFleetWorkDrained(55), Is.True);
        runtime.EndFleetPreparation(55);
        // After the fleet operation ends, sector 3 stays ready and sector 4 never became ready.
        // The total of three starts also shows that the paused job was not started again.
        Assert.That(runtime.TryGetReadyWork(3, out _), Is.True);
        Assert.That(runtime.TryGetReadyWork(4, out _), Is.False);
        Assert.That(gpu.Started, Has.Count.EqualTo(3));
    }

    /// <summary>
    /// The executor factory returns the same gpu on every call, so Started sees all work. The clock
    /// reads the shared now field, and log lines go to the shared log.
    /// </summary>
    private SkyNeighbourRuntime NeighbourRuntime(ControlledNeighbourExecutor gpu) =>
        SkyNeighbourRuntime.CreateForPlatform(SkyClientPlatform.WebGl, SkyNeighbourPlatforms.WebGl,
            source, () => gpu, new SkyStoreSettings { Size = 1024 }, () => now, log.Add);

    /// <summary>
    /// This helper warms sectors 3 and 1 over 12 frames, then makes sector 1 its own description
    /// and synchronizes Hub with 2. It returns the ready cell of sector 3 so callers can compare
    /// against it. Passing acceptHubInputs as false skips the hub input list, in the order start,
    /// north, current, west, so that synchronization can be tested without it.
    /// </summary>
    private int WarmStartAndMigrate(SkyNeighbourRuntime runtime,
        SkyV7WireInput north, SkyV7WireInput west, bool acceptHubInputs = true)
    {
        var start = SkyV7InputSourceTests.Wire(1, "perekrestok");
        var current = SkyV7InputSourceTests.Wire(3, "tianya");
        source.AcceptOwnDescription("s", 3, current.Binding);
        source.AcceptInputs("s", 3, [current, start]);
        Assert.That(runtime.Synchronize(Leaf(3)), Is.True);
        TickNeighbour(runtime, 12);
        Assert.That(runtime.TryGetReady(3, out var previousCell), Is.True);
        Assert.That(runtime.TryGetReady(1, out _), Is.True);

        source.AcceptOwnDescription("s", 1, start.Binding);
        if (acceptHubInputs) source.AcceptInputs("s", 1, [start, north, current, west]);
        Assert.That(runtime.Synchronize(Hub, 2), Is.True);
        return previousCell;
    }

    private void TickNeighbour(SkyNeighbourRuntime runtime, int frames)
    {
        for (var i = 0; i < frames; i++)
        {
            // One 60 Hz frame in seconds; for example, 12 frames move now by 0.2.
            now += 16.666666666666668 / 1000d;
            // The pre-increment gives each tick a new frame id. The budget of 4 matches the flight
            // budget used elsewhere.
            runtime.Tick(++frameId, 4, true, false, false, false);
        }
    }

    [Category("LeftOut")]
    [Test]
    public void ResidentCells_ContinuousWindowKeepsPhysicalOwnerAcrossSelectionAliases_ThenRearOnArrival()
    {
        // With four resident cells, Resident(4) and Resident(3) can refer to distinct indices, one
        // per candidate sector.
        backend.RequestedResidentCells = 4;
        Inputs(1, "s"); SectorPreparation(Hub, 4, SkyCellHold.None, 4); Frames(120);
        var policy = driver.Prepared.Policy!;
        var oldCurrent = policy.Current.Index;
        var futureWindow = policy.Resident(4).Index;
        var deniedAlias = policy.Resident(3).Index;
        SectorPreparation(Hub, 4, SkyCellHold.Window, 4);
        // The same authoritative frame keeps the old select and leaves the bookkeeping alias
        // uncommitted; a second frame cannot create a second physical window for one operation.
        SectorPreparation(Hub, 3, SkyCellHold.Window, 3);
        // Repeating the sector 3 request checks that a second frame still does not give the alias
        // its own window hold.
        SectorPreparation(Hub, 3, SkyCellHold.Window, 3);
        Assert.That(policy.Destination.Sector, Is.EqualTo(3));
        Assert.That(policy.HoldsFor(futureWindow), Is.EqualTo(SkyCellHold.Window));
        Assert.That(policy.HoldsFor(deniedAlias), Is.EqualTo(SkyCellHold.None),
            "Selection alias is not a new physical window owner.");

        // Arrival at sector 4 makes the window cell Current. The window hold then moves to the old
        // Current, now the rear cell, and leaves the new Current.
        Inputs(4, "s"); SectorPreparation(Leaf(4), -1, SkyCellHold.Window, 1);
        Frames(120);
        Assert.That(policy.Current.Index, Is.EqualTo(futureWindow));
        Assert.That(policy.HoldsFor(oldCurrent), Is.EqualTo(SkyCellHold.Window));
        Assert.That(policy.HoldsFor(futureWindow), Is.EqualTo(SkyCellHold.None));
    }

    [Category("LeftOut")]
    [TestCase(false)]
    [TestCase(true)]
    public void SectorQualifiedPreparation_AllNeighborsReturnsAndRepeatBridge_ProgressWithoutForeignConfirmation(
        bool cacheAvailable)
    {
        Inputs(1, "s"); driver.Synchronize(Hub, 3, SkyCellHold.None); Frames(120);
        // A disk copy reported for every sector must not change the outcome, so the same sequence
        // runs with and without it.
        if (cacheAvailable)
            driver.Prepared.Policy!.HasDiskCopy = sector => true;
        SectorPreparation(Hub, -1, SkyCellHold.Confirmation, 3);
        SectorPreparation(Hub, 4, SkyCellHold.Confirmation, 4);
        Frames(120);
        Assert.That(driver.Prepared.Policy!.Destination.Sector, Is.EqualTo(4),
            "Confirmation прежнего соседа не блокирует новое назначение.");
        Assert.That(driver.Prepared.TryGetReady(SkyCellRole.Destination, out _), Is.True);

        // Sector 4 is visited first and last, so a return to the destination already held is
        // covered as well as the new sectors 2 and 3.
        foreach (var sector in new[] { 4, 2, 3, 4 })
        {
            SectorPreparation(Hub, -1, SkyCellHold.Confirmation, sector);
            Frames(120);
            Assert.That(driver.Prepared.Policy.Destination.Sector, Is.EqualTo(sector));
            Assert.That(driver.Prepared.TryGetReady(SkyCellRole.Destination, out _), Is.True);

            Inputs(sector, "s");
            SectorPreparation(Leaf(sector), -1, SkyCellHold.Window, 1);
            Frames(120);
            Assert.That(driver.Prepared.Policy!.Destination.Sector, Is.EqualTo(1));
            Assert.That(driver.Prepared.TryGetReady(SkyCellRole.Destination, out _), Is.True);

            Inputs(1, "s");
            SectorPreparation(Hub, -1, SkyCellHold.Window, sector);
            Frames(120);
            Assert.That(driver.Prepared.Policy.Destination.Sector, Is.EqualTo(sector));
            // Sector 0 with no hold resets the request before the next round.
            SectorPreparation(Hub, -1, SkyCellHold.None, 0);
        }
        // Every round trip reuses the cells: one allocation and two cells in total.
        Assert.That(backend.CellAllocations, Is.EqualTo(1));
        Assert.That(driver.Prepared.Policy!.Cells.Count, Is.EqualTo(2));
    }

    [Category("LeftOut")]
    [Test]
    public void SectorQualifiedPreparation_ExplicitSelectionPreemptsForeignConfirmation_ButNotWindow()
    {
        Inputs(1, "s"); driver.Synchronize(Hub, 3, SkyCellHold.None); Frames(120);
        SectorPreparation(Hub, 4, SkyCellHold.Confirmation, 3);
        Frames(120);
        Assert.That(driver.Prepared.Policy!.Destination.Sector, Is.EqualTo(4));

        // The combined flags include a live Window, so the destination stays at 4 even though
        // sector 2 is selected explicitly.
        SectorPreparation(Hub, 2, SkyCellHold.Window | SkyCellHold.Confirmation, 2);
        Frames(120);
        Assert.That(driver.Prepared.Policy!.Destination.Sector, Is.EqualTo(4),
            "Живое окно удерживает свой сектор до закрытия.");

        // Once the same request carries only Confirmation, the explicit selection of 2 takes
        // effect.
        SectorPreparation(Hub, 2, SkyCellHold.Confirmation, 2);
        Frames(120);
        Assert.That(driver.Prepared.Policy!.Destination.Sector, Is.EqualTo(2));
        Assert.That(driver.Prepared.TryGetReady(SkyCellRole.Destination, out _), Is.True);
    }

    [Category("LeftOut")]
    [Test]
    public void SectorQualifiedPreparation_WindowAcquisitionDoesNotReconcileBeforeReadyLease()
    {
        Inputs(1, "s"); driver.Synchronize(Hub, -1, SkyCellHold.None); Frames(120);
        var policy = driver.Prepared.Policy!;
        // Snapshots taken before the window opens; neither the generation nor the job count may
        // change.
        var generation = policy.Destination.Generation;
        var jobs = backend.JobsStarted;
        // Одновременная регрессия: боковое присутствие на диске больше не вращает
        // открывающееся боевое окно к retiring generation еще до захвата Ready.
        var committedOnDisk = new HashSet<int>();
        // Binding HasDiskCopy to a set lets the test mark sector 2 as present on disk before the
        // window opens.
        policy.HasDiskCopy = committedOnDisk.Contains;
        committedOnDisk.Add(2);
        SectorPreparation(Hub, 2, SkyCellHold.Window, 2);
        Frames(120);
        Assert.That(policy.Destination.Sector, Is.EqualTo(2));
        Assert.That(policy.Destination.Generation, Is.EqualTo(generation),
            "Открывающееся окно сначала берёт Ready lease, а не запускает фоновую перезапись.");
        Assert.That(backend.JobsStarted, Is.EqualTo(jobs));
    }

    [Category("LeftOut")]
    [Test]
    public void SectorQualifiedPreparation_ContinuousWindowAcrossSwap_RebindsRearPhysicalCell()
    {
        Inputs(1, "s"); driver.Synchronize(Hub, 4, SkyCellHold.None); Frames(120);
        var oldCurrent = driver.Prepared.Policy!.Current.Index;
        var oldDestination = driver.Prepared.Policy.Destination.Index;
        SectorPreparation(Hub, 4, SkyCellHold.Window, 4);
        // Selection committed first, so the actual window travel arrives in a later authority
        // frame. The aliases still remain one continuous operation across that uncommitted tail.
        Inputs(4, "s"); SectorPreparation(Leaf(4), -1, SkyCellHold.Window, 1);
        Frames(120);
        var policy = driver.Prepared.Policy!;
        // The tuple comparison checks that Current and Destination swapped their physical indices.
        Assert.That((policy.Current.Index, policy.Destination.Index), Is.EqualTo((oldDestination, oldCurrent)));
        Assert.That(CellHolds(policy, oldCurrent), Is.EqualTo(SkyCellHold.Window));
        Assert.That(CellHolds(policy, oldDestination), Is.EqualTo(SkyCellHold.None),
            "Переднее окно стало задним: старый токен не остаётся на новом Current.");
        Assert.That(driver.Prepared.TryGetReady(SkyCellRole.Destination, out _), Is.True);
    }

    [Category("LeftOut")]
    [Test]
    public void EntryAndEarlyRoute_StartBeforeAnyPreparation_CompileEveryNeighbour()
    {
        Inputs(1, "s");
        Assert.That(driver.Synchronize(Hub, 3, SkyCellHold.None), Is.True);
        Frames(120);
        Assert.That(driver.Prepared.Policy!.Destination.Sector, Is.EqualTo(3));
        Assert.That(driver.Prepared.TryGetReady(SkyCellRole.Destination, out _), Is.True);
        // Entry with no earlier preparation still opens four engines while allocating only one
        // cell, and it leaves no hold.
        Assert.That(driver.Prepared.OpenEngines, Is.EqualTo(4));
        Assert.That(backend.CellAllocations, Is.EqualTo(1));
        Assert.That(driver.Prepared.Policy!.Hold, Is.EqualTo(SkyCellHold.None));
    }

    [Category("LeftOut")]
    [Test]
    public void WebGlFlight_QualifiedSelectionReleasesLegacyConfirmationAndBuildsPrewarmedNeighbor()
    {
        // The default driver is disposed before being replaced by one built on a WebGL backend
        // that allows only initial-entry program work and enables the entry burst.
        driver.Dispose();
        backend = new FakeWebGlSkyBuildBackend
        {
            RestrictProgramWorkToInitialEntry = true,
            InitialEntryBurstEnabled = true
        };
        driver = new SkyRuntimeDriver(source, backend, new SkyStoreSettings { Size = 1024 }, () => now, log.Add);

        Inputs(1, "s");
        Assert.That(driver.Synchronize(Hub, 2, SkyCellHold.Confirmation), Is.True,
            "вход воспроизводит прежнее глобальное удержание, которое уже могло жить в сессии до адресного вызова");
        // The guard stops after 600 frames, or 10 simulated seconds, if readiness never comes, so
        // a regression fails the assertions instead of hanging.
        for (var guard = 0; guard < 600 && (!driver.Prepared.AllWantedEnginesReady ||
                                           !driver.Prepared.TryGetReady(SkyCellRole.Destination, out _)); guard++)
        {
            now += 16.666666666666668 / 1000d;
            driver.Tick(++frameId, 16.7f, 12, initialWorldEntryHeld: true, serialDemoEntry: false, fleetCovered: false);
        }
        Assert.That(driver.Prepared.AllWantedEnginesReady, Is.True);
        Assert.That(driver.Prepared.Policy!.Destination.Sector, Is.EqualTo(2));
        Assert.That(driver.Prepared.Policy.Cells.Count, Is.EqualTo(2));
        Assert.That(backend.EnginesOpened, Is.EqualTo(4));

        // Because the engines are already warm, moving to sector 3 must start exactly one new job,
        // checked against this count.
        var jobs = backend.JobsStarted;
        Assert.That(SectorPreparation(Hub, 3, SkyCellHold.Confirmation, 2), Is.True);
        for (var guard = 0; guard < 600 && (driver.Prepared.Policy!.Destination.Sector != 3 ||
                                           !driver.Prepared.TryGetReady(SkyCellRole.Destination, out _)); guard++)
        {
            now += 16.666666666666668 / 1000d;
            // This loop runs under the flight budget of 4 with the entry hold released, and the
            // final assertion checks that the backend saw that budget.
            driver.Tick(++frameId, 16.7f, 4, initialWorldEntryHeld: false, serialDemoEntry: false, fleetCovered: false);
        }
        Assert.That(driver.Prepared.Policy.Destination.Sector, Is.EqualTo(3));
        Assert.That(driver.Prepared.TryGetReady(SkyCellRole.Destination, out _), Is.True,
            "сектор 3 с прогретым движком должен дойти до Ready под полётной квотой");
        Assert.That(backend.JobsStarted, Is.EqualTo(jobs + 1));
        Assert.That(backend.FrameBudgetMs, Is.EqualTo(4));
    }
}
