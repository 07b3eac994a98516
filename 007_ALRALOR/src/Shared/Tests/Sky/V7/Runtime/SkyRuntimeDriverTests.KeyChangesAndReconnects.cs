/*
 * Tests how the sky runtime driver reacts when recipe keys, sessions or worlds change, when it is
 * stopped or disposed, and when the backend is unsupported. Each test feeds wires, descriptions
 * and inputs through the shared source, calls driver.Synchronize, runs Frames, then checks
 * driver.Prepared and the backend counters. Source changes alone never rebuild anything; work
 * follows only a later Synchronize. Cells whose key is unchanged keep their object, generation and
 * job count, and held cells keep their content while replacements build in other cells.
 */
using System;
using System.Linq;
using NUnit.Framework;
using ALRALOR.Shared.Sky.V7.Cells;
using ALRALOR.Shared.Sky.V7.Delivery;
using ALRALOR.Shared.Sky.V7.Identity;
using ALRALOR.Shared.Sky.V7.Runtime;
using static ALRALOR.Shared.Tests.Sky.V7.Runtime.SkyV7InputSourceTests;

namespace ALRALOR.Shared.Tests.Sky.V7.Runtime;

/// <summary>Drives real recipe, build, and region resources with a deterministic backend.</summary>
public sealed partial class SkyRuntimeDriverTests
{
    /// <summary>
    /// Readiness is checked against the key the source currently confirms, not only against built
    /// state. After new descriptions and inputs confirm different recipes for sectors 1 and 2, both
    /// report not ready while InitialPreparation stays Ready, and both become ready again only
    /// after another Synchronize and frames.
    /// </summary>
    [Category("LeftOut")]
    [Test]
    public void ConfirmedReadinessRejectsPreviousKeyBeforeSynchronize()
    {
        backend.RequestedResidentCells = 4;
        Inputs(1, "s");
        source.AcceptPreviewDescription("s", 2, Wire(2, "severny").Binding, "");
        driver.Synchronize(Hub, selectedGate: -1, holds: SkyCellHold.None, preparationSector: -1);
        Frames(120);
        Assert.That(driver.Prepared.InitialPreparation, Is.EqualTo(SkyInitialPreparationState.Ready));
        Assert.That(driver.IsConfirmedReady(1));
        Assert.That(driver.IsConfirmedReady(2));
        var center = Wire(1, "tianya");
        var neighbor = Wire(2, "bridgeport");
        source.AcceptOwnDescription("s", 1, center.Binding, "");
        source.AcceptPreviewDescription("s", 2, neighbor.Binding, "");
        source.AcceptInputs("s", 1, [center, neighbor, Wire(3, "tianya"), Wire(4, "bridgeport")]);
        // The key change through the source has not touched the prepared state yet, so initial
        // preparation still reads Ready even though both sectors now fail IsConfirmedReady below.
        Assert.That(driver.Prepared.InitialPreparation, Is.EqualTo(SkyInitialPreparationState.Ready));
        Assert.That(source.Resolve(1).State, Is.EqualTo(SkyV7RecipeState.Confirmed));
        Assert.That(source.Resolve(2).State, Is.EqualTo(SkyV7RecipeState.Confirmed));
        Assert.That(driver.IsConfirmedReady(1), Is.False);
        Assert.That(driver.IsConfirmedReady(2), Is.False);
        // This Synchronize is what starts builds against the new keys; without it both sectors
        // would stay not ready.
        driver.Synchronize(Hub, -1, SkyCellHold.None, -1);
        Frames(120);
        Assert.That(driver.IsConfirmedReady(1));
        Assert.That(driver.IsConfirmedReady(2));
    }

    /// <summary>
    /// A reset followed by inputs under the session name "new", with the same sector 1 recipe, must
    /// not restart work: Current stays the same object and generation, no jobs start and only one
    /// cell is ever allocated.
    /// </summary>
    [Category("LeftOut")]
    [Test]
    public void NewSessionSameKey_RebindsWithoutRestart()
    {
        Inputs(1, "s");
        driver.Synchronize(Hub, -1, SkyCellHold.None, -1);
        Frames(120);
        var jobs = backend.JobsStarted;
        var cell = driver.Prepared.Policy!.Current;
        var generation = cell.Generation;
        source.Reset();
        // After the source reset the already built Current cell still counts as ready.
        Assert.That(driver.Prepared.TryGetReady(SkyCellRole.Current, out _));
        Inputs(1, "new");
        driver.Synchronize(Hub, -1, SkyCellHold.None, -1);
        Frames(120);
        Assert.That(driver.Prepared.Policy.Current, Is.SameAs(cell));
        Assert.That(cell.Generation, Is.EqualTo(generation));
        Assert.That(backend.JobsStarted, Is.EqualTo(jobs));
        Assert.That(backend.CellAllocations, Is.EqualTo(1));
    }

    /// <summary>
    /// Runs with 2 and with 4 resident cells, and policy.Cells must match that capacity. After a
    /// reconnect where only sector 2's binding changes, the same Destination cell is reused and
    /// rebuilt with exactly one extra job, while Current keeps its object, generation and
    /// readiness, and allocations stay at 1.
    /// </summary>
    [Category("LeftOut")]
    [TestCase(2)]
    [TestCase(4)]
    public void ReconnectWithChangedNeighborKey_RebuildsOnlyNeighbor(int cellCapacity)
    {
        backend.RequestedResidentCells = cellCapacity;
        var topology = new SectorTopology(1, new SkyGate(2, 10));
        var center = Wire(1, "perekrestok");
        var neighbor = Wire(2, "severny");
        source.AcceptInputs("s", 1, [center, neighbor]);
        source.AcceptOwnDescription("s", 1, center.Binding, "");
        source.AcceptPreviewDescription("s", 2, neighbor.Binding, "");
        // With gate 2 selected the policy has a Destination cell, which is later checked to hold
        // sector 2's input hash.
        Assert.That(driver.Synchronize(topology, selectedGate: 2));
        Frames(120);
        Assert.That(driver.IsConfirmedReady(1));
        Assert.That(driver.IsConfirmedReady(2));
        var policy = driver.Prepared.Policy!;
        Assert.That(policy.Cells, Has.Count.EqualTo(cellCapacity));
        var current = policy.Current;
        var destination = policy.Destination!;
        var currentGeneration = current.Generation;
        var jobs = backend.JobsStarted;

        source.Reset();
        var newNeighbor = Wire(2, "bridgeport");
        source.AcceptInputs("new", 1, [center, newNeighbor]);
        source.AcceptOwnDescription("new", 1, center.Binding, "");
        source.AcceptPreviewDescription("new", 2, newNeighbor.Binding, "");
        // The source already confirms the new neighbor recipe, but the driver reports sector 2 not
        // ready until it rebuilds.
        Assert.That(source.Resolve(2).State, Is.EqualTo(SkyV7RecipeState.Confirmed));
        Assert.That(driver.IsConfirmedReady(2), Is.False);
        Assert.That(driver.Synchronize(topology, selectedGate: 2));
        Assert.That(policy.Destination, Is.SameAs(destination));
        // The reused destination moves to Building straight after Synchronize, before any frame
        // runs.
        Assert.That(destination.State, Is.EqualTo(SkyCellState.Building));
        Frames(120);
        Assert.That(driver.IsConfirmedReady(2));
        Assert.That(driver.Prepared.ContentOf(destination.Index)!.Value.Input,
            Is.EqualTo(newNeighbor.Binding!.InputHash));
        Assert.That(policy.Current, Is.SameAs(current));
        Assert.That(current.Generation, Is.EqualTo(currentGeneration));
        Assert.That(driver.IsConfirmedReady(1));
        // Exactly one new job shows that only the neighbor was rebuilt.
        Assert.That(backend.JobsStarted, Is.EqualTo(jobs + 1));
        Assert.That(backend.CellAllocations, Is.EqualTo(1));
    }

    /// <summary>
    /// After Stop, further frames must leave zero resources, so jobs in flight cannot bring any
    /// back. A later Synchronize rebuilds Current; after Dispose, resources drop to zero again and
    /// Synchronize returns false.
    /// </summary>
    [Category("LeftOut")]
    [Test]
    public void MenuStopAndReenable_ZeroResources_StaleFramesCannotResurrectJobs()
    {
        Inputs(1, "s");
        driver.Synchronize(Hub, -1, SkyCellHold.None, -1);
        Frames(10);
        driver.Stop();
        Frames(120);
        Assert.That(driver.Prepared.TotalResources().Count, Is.Zero);
        driver.Synchronize(Hub, -1, SkyCellHold.None, -1);
        Frames(120);
        Assert.That(driver.Prepared.TryGetReady(SkyCellRole.Current, out _));
        driver.Dispose();
        Frames(120);
        Assert.That(driver.Prepared.TotalResources().Count, Is.Zero);
        Assert.That(driver.Synchronize(Hub, -1, SkyCellHold.None, -1), Is.False);
    }

    /// <summary>
    /// The source is reset 1, 8 or 20 frames into preparation. After 500 frames Current is ready,
    /// no job was cancelled and only one cell was allocated, so work already started carries on
    /// through the reset.
    /// </summary>
    [Category("LeftOut")]
    [TestCase(1)]
    [TestCase(8)]
    [TestCase(20)]
    public void ReconnectDuringPreparation_ContinuesPinnedWork(int frames)
    {
        Inputs(1, "s");
        driver.Synchronize(Hub, selectedGate: 2, holds: SkyCellHold.None, preparationSector: -1);
        Frames(frames);

        source.Reset();
        Frames(500);

        Assert.That(driver.Prepared.TryGetReady(SkyCellRole.Current, out _));
        Assert.That(backend.JobsCancelled, Is.Zero);
        Assert.That(backend.CellAllocations, Is.EqualTo(1));
    }

    /// <summary>
    /// Holds the shown Current cell (AwaitingPass) and the destination (Window), then changes
    /// sector 1's key. With fail true, the job for the new input hash is made to fail. The held
    /// cell keeps its key and generation throughout. A replacement is ready in a different cell
    /// only when the job succeeds, and the policy never grows past 2 cells.
    /// </summary>
    [Category("LeftOut")]
    [TestCase(false)]
    [TestCase(true)]
    public void ChangedCurrentKey_KeepsShownCellUntilReplacement(bool fail)
    {
        Inputs(1, "s");
        driver.Synchronize(Hub, selectedGate: 2, holds: SkyCellHold.None, preparationSector: -1);
        Frames(120);
        var old = driver.Prepared.Policy!.Current;
        var key = driver.Prepared.ContentOf(old.Index);
        var generation = old.Generation;
        var oldHold = driver.Prepared.HoldCell(old.Index, 1, generation, SkyCellHold.AwaitingPass);
        var destination = driver.Prepared.Policy.Destination!;
        var neighborHold = driver.Prepared.HoldCell(
            destination.Index,
            destination.Sector,
            destination.Generation,
            SkyCellHold.Window);
        var changed = Wire(1, "tianya");
        if (fail)
            backend.FailingJobs.Add(changed.Binding.InputHash.Value);
        source.AcceptOwnDescription("s", 1, changed.Binding, "");
        source.AcceptInputs("s", 1, [changed, Wire(2, "severny")]);

        driver.Synchronize(Hub, selectedGate: 2, holds: SkyCellHold.None, preparationSector: 0);
        Frames(100);
        Assert.That(driver.Prepared.ContentOf(old.Index), Is.EqualTo(key));
        Assert.That(old.Generation, Is.EqualTo(generation));

        // Counting from here, the assertion below needs at least one job to start after the
        // neighbor hold is released.
        var jobs = backend.JobsStarted;
        driver.Prepared.ReleaseCellHold(neighborHold);
        Frames(400);
        Assert.That(backend.JobsStarted, Is.GreaterThan(jobs));
        // The old cell still holds the previous key because oldHold has not been released yet.
        Assert.That(driver.Prepared.ContentOf(old.Index), Is.EqualTo(key));
        Assert.That(driver.Prepared.TryGetReady(1, out var replacement), Is.EqualTo(!fail));
        if (!fail)
            Assert.That(replacement, Is.Not.EqualTo(old.Index));
        Assert.That(driver.Prepared.Policy.Cells, Has.Count.EqualTo(2));
        driver.Prepared.ReleaseCellHold(oldHold);
    }

    /// <summary>
    /// Two key changes arrive 5 frames apart while JobSteps is 50. After 60 frames sector 1 has no
    /// ready cell; after 150 more its ready cell carries the second version's hash, and the held
    /// old cell keeps its original content.
    /// </summary>
    [Category("LeftOut")]
    [Test]
    public void RecipeChangesDuringReplacement_LateOldCompletionCannotPublishOrBlockLatestKey()
    {
        // Replaces sector 1 with a single-wire recipe and synchronizes against a sector 1 topology
        // with no gates, passing only the holds argument by name.
        void Accept(string version)
        {
            var changed = Wire(1, version);
            source.AcceptInputs("s", 1, [changed]);
            source.AcceptOwnDescription("s", 1, changed.Binding, "");
            driver.Synchronize(new SectorTopology(1, []), holds: SkyCellHold.None);
        }

        Inputs(1, "s");
        driver.Synchronize(Hub, -1, SkyCellHold.None, -1);
        Frames(120);
        var old = driver.Prepared.Policy!.Current;
        var content = driver.Prepared.ContentOf(old.Index);
        var hold = driver.Prepared.HoldCell(old.Index, 1, old.Generation, SkyCellHold.AwaitingPass);
        backend.JobSteps = 50;
        Accept("tianya");
        Frames(5);
        Accept("bridgeport");
        Frames(60);
        Assert.That(driver.Prepared.TryGetReady(1, out _), Is.False);
        Frames(150);
        Assert.That(driver.Prepared.TryGetReady(1, out var latest));
        Assert.That(driver.Prepared.ContentOf(latest)!.Value.Input,
            Is.EqualTo(Wire(1, "bridgeport").Binding!.InputHash));
        Assert.That(driver.Prepared.ContentOf(old.Index), Is.EqualTo(content));
        driver.Prepared.ReleaseCellHold(hold);
    }

    /// <summary>
    /// Cycles through three versions, returning to "tianya" at the end. After each change,
    /// Current's content input must equal that version's hash, so going back to an earlier key
    /// still publishes the latest one.
    /// </summary>
    [Category("LeftOut")]
    [Test]
    public void RepeatedRecipeChanges_EachReadyReplacementUsesCurrentKey()
    {
        Inputs(1, "s");
        driver.Synchronize(Hub, -1, SkyCellHold.None, -1);
        Frames(120);
        foreach (var version in new[] { "tianya", "perekrestok", "tianya" })
        {
            var changed = Wire(1, version);
            source.AcceptOwnDescription("s", 1, changed.Binding, "");
            source.AcceptInputs("s", 1, [changed]);
            driver.Synchronize(new SectorTopology(1), holds: SkyCellHold.None);
            Frames(120);
            Assert.That(driver.Prepared.ContentOf(driver.Prepared.Policy!.Current.Index)!.Value.Input,
                Is.EqualTo(changed.Binding!.InputHash));
        }
    }

    /// <summary>
    /// A world change needs inputs and a matching own description. Inputs alone, or a description
    /// with a different binding, make Synchronize return false while the old cell stays ready. Only
    /// the matching description lets Synchronize succeed and rebuild Current with the new hash.
    /// </summary>
    [Category("LeftOut")]
    [Test]
    public void NewWorldSameSector_WaitsForMatchingDescriptionAndInputs()
    {
        Inputs(1, "s");
        driver.Synchronize(Hub, -1, SkyCellHold.None, -1);
        Frames(120);
        source.Reset();
        var next = Wire(1, "tianya");
        source.AcceptInputs("another-world", 1, [next]);
        Assert.That(driver.Synchronize(Hub, -1, SkyCellHold.None, -1), Is.False);
        Assert.That(driver.Prepared.TryGetReady(1, out _));
        source.AcceptOwnDescription("another-world", 1, Wire(1, "perekrestok").Binding, "");
        Assert.That(driver.Synchronize(Hub, -1, SkyCellHold.None, -1), Is.False);
        source.AcceptOwnDescription("another-world", 1, next.Binding, "");
        Assert.That(driver.Synchronize(Hub, -1, SkyCellHold.None, -1));
        Frames(120);
        Assert.That(driver.Prepared.ContentOf(driver.Prepared.Policy!.Current.Index)!.Value.Input,
            Is.EqualTo(next.Binding!.InputHash));
    }

    /// <summary>
    /// When the backend is marked unsupported, Synchronize and 120 frames must leave cell
    /// allocations, opened engines and started jobs all at zero.
    /// </summary>
    [Category("LeftOut")]
    [Test]
    public void UnsupportedBackend_EntryCannotAllocateOrCompile()
    {
        backend.Supported = false;
        Inputs(1, "s");
        driver.Synchronize(Hub, 4);
        Frames(120);
        Assert.That((backend.CellAllocations, backend.EnginesOpened, backend.JobsStarted),
            Is.EqualTo((0, 0, 0)));
    }
}
