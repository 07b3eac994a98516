/*
 * Drives SkyPreparedStore through whole scenarios using fake build backends, a fake input source
 * and a synthetic clock that the store reads through a lambda. Make wires each store to its
 * backend, a SkyRecipeResolver over the source and fixed size and format settings, and returns
 * them together as a Rig. Tick and TickUntil add one sixtieth of a second to _now and pass a new
 * host frame id on every step, so build progress, compile delays and waits are all counted in
 * synthetic frames. Assertions read the store's public state (readiness by role or sector,
 * InitialPreparation, Stats, Trace lines) and the backend's counters for engines, jobs, cells and
 * resource tallies. Helpers such as Entered, ResidentRig and FailDestination prepare the shared
 * starting states.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using NUnit.Framework;
using ALRALOR.Shared.Sky.V7.Cells;
using ALRALOR.Shared.Sky.V7.Contracts;
using ALRALOR.Shared.Sky.V7.Delivery;
using ALRALOR.Shared.Sky.V7.Derivation;
using ALRALOR.Shared.Sky.V7.Identity;
using ALRALOR.Shared.Sky.V7.Runtime;
using ALRALOR.Shared.Tests.Sky.V7.Cells;

namespace ALRALOR.Shared.Tests.Sky.V7.Runtime;

using Math = System.Math;

/// <summary>
/// SkyPreparedStore — владелец подготовленных небес. Построение идёт через фейковый backend,
/// входы — через фейковый источник, время — синтетическое.
/// Проверяем то, что берёт на себя хозяин: его машину состояний, учёт ресурсов, запас ячеек,
/// представление показа и диагностику.
/// </summary>
[TestFixture]
public sealed class SkyPreparedStoreTests
{
    /// <summary>
    /// Synthetic seconds per frame, about 0.01667. So 60 ticks make one synthetic second and the
    /// default 600-frame TickUntil bound makes ten. The millisecond duration handed to Tick is the
    /// separate literal 16.7f.
    /// </summary>
    const double FrameStep = 1.0 / 60;

    /// <summary>
    /// Every SkyResourceKind value, used to sweep the backend's per-kind tallies when checking that
    /// nothing is allocated or that everything was released.
    /// </summary>
    static readonly SkyResourceKind[] Kinds = Enum.GetValues<SkyResourceKind>();
    /// <summary>
    /// Input hash of the "severny" fixture. The neighbor-failure tests expect a failure keyed by it
    /// to be recorded against sector 2, so it is the destination that Crossroads picks first. It
    /// feeds the fake's FailingEngines, FailingStarts and FailingJobs sets.
    /// </summary>
    static readonly string Severny = FakeSkyInputSource.Load("severny").Hash.Value;

    /// <summary>
    /// Synthetic clock that every store reads through the lambda passed in Make. It moves only when
    /// a helper or a loop adds FrameStep. No FixtureLifeCycle attribute is applied, so under
    /// NUnit's default single fixture instance this value keeps growing from test to test. The
    /// tests rely only on differences between readings.
    /// </summary>
    double _now;
    /// <summary>
    /// Host frame id, incremented before each store Tick so that every frame reaches the store with
    /// a new number. RepeatedHostFrame_DoesNotAdvanceDestinationJobTwice reuses the current value
    /// on purpose.
    /// </summary>
    int _frameId;

    /// <summary>
    /// Builds a fresh store with the given or default fake backend and source. Size defaults to
    /// 1024 and the format is always Rgba16F, so prepared keys carry those values unless a test
    /// passes another size.
    /// </summary>
    Rig Make(FakeSkyInputSource? source = null, int size = 1024, FakeSkyBuildBackend? backend = null)
    {
        // Backend and Source are set before the store is created because the store constructor
        // takes them directly, the source through the resolver.
        var rig = new Rig
        {
            Backend = backend ?? new FakeSkyBuildBackend(),
            Source = source ?? FakeSkyInputSource.WithNachalo(),
        };
        // The clock lambda captures the fixture rather than a copied value, so the store sees each
        // later change to _now.
        rig.Store = new SkyPreparedStore(
            rig.Backend, new SkyRecipeResolver(rig.Source),
            new SkyStoreSettings { Size = size, Format = SkyCellFormat.Rgba16F },
            () => _now);
        return rig;
    }

    /// <summary>Один кадр: синтетическое время растёт на реальные 16,7 мс.</summary>
    void Tick(SkyPreparedStore s, int frames = 1)
    {
        // Each pass moves time by FrameStep and uses a new frame id. Two calls with the same frame
        // count therefore always advance the same synthetic time.
        for (var i = 0; i < frames; i++)
        {
            _now += FrameStep;
            // Pre-increment makes the first id 1 higher than the last one used, and never equal to
            // it.
            s.Tick(++_frameId, 16.7f);
        }
    }

    /// <summary>Идёт кадрами, пока не наступит условие; false — не наступило.</summary>
    bool TickUntil(SkyPreparedStore s, System.Func<bool> done, int max = 600)
    {
        // The condition is checked before every tick, so a condition that already holds costs no
        // frames. The loop stops after at most max frames, 600 by default, which is ten synthetic
        // seconds.
        for (var i = 0; i < max && !done(); i++)
            Tick(s);
        // Evaluated again after the loop so that the result reflects the state after the last
        // tick, including a condition met on the final frame.
        return done();
    }

    /// <summary>
    /// Resident demo fill on Crossroads. CanFillDemo must reject a set that names sector 5 or
    /// repeats sector 3, and must accept sectors 1 to 4 in any order. Filling then runs with at
    /// most one backend job at a time, and the own sector comes first.
    /// </summary>
    [Test]
    public void NativeDemoFill_UsesFourAuthorizedResidentSectors_OneJobAtATime()
    {
        // Four resident cells, and twelve job steps per build so that every build spans several
        // frames.
        var backend = new FakeSkyBuildBackend { RequestedResidentCells = 4, JobSteps = 12 };
        var rig = Make(backend: backend);
        rig.Store.Enable();
        rig.Store.EnterSector(SkyCellPolicyTests.Crossroads);

        Assert.That(rig.Store.CanFillDemo(new[] { 1, 2, 3, 5 }), Is.False);
        Assert.That(rig.Store.CanFillDemo(new[] { 1, 2, 3, 3 }), Is.False);
        Assert.That(rig.Store.CanFillDemo(new[] { 4, 3, 2, 1 }), Is.True);

        // 180 frames, three synthetic seconds, of the extended Tick overload with the second flag
        // set. Until Crossroads' own sector is ready, every running job must target the policy's
        // current cell. This shows that the own sky is built before any neighbor.
        for (var frame = 0; frame < 180; frame++)
        {
            rig.Store.Tick(++_frameId, 16.7f, 12, false, true, false);
            Assert.That(rig.Backend.RunningJobs, Is.LessThanOrEqualTo(1));
            if (!rig.Store.TryGetReady(SkyCellPolicyTests.Crossroads.Sector, out _))
                Assert.That(rig.Backend.JobCells, Is.All.EqualTo(rig.Store.Policy!.Current.Index));
        }

        // After the loop all four sectors are ready from exactly four jobs, one per sector, and
        // DemoProgressVersion has advanced once per completed build.
        foreach (var sector in new[] { 1, 2, 3, 4 })
            Assert.That(rig.Store.TryGetReady(sector, out _), Is.True);
        Assert.That(rig.Backend.JobsStarted, Is.EqualTo(4));
        Assert.That(rig.Store.DemoProgressVersion, Is.EqualTo(4));

        // Taking sector 3's input away makes the same four-sector set unfillable. Disable must
        // stop any job still running.
        rig.Source.Remove(3);
        Assert.That(rig.Store.CanFillDemo(new[] { 1, 2, 3, 4 }), Is.False);

        rig.Store.Disable();
        Assert.That(rig.Backend.RunningJobs, Is.Zero);
    }

    [Category("LeftOut")]
    [Test]
    public void FleetPreparation_ValidatesOffTopologyTargetAndPreservesSourceAcrossArrival()
    {
        // Fleet preparation toward sector 4, whose input is removed from the source, so an
        // ordinary lookup can never build it. The target input comes only through
        // AcceptFleetInput.
        var backend = new FakeSkyBuildBackend { JobSteps = 12 };
        var rig = Make(backend: backend);
        rig.Source.Remove(4);
        var store = rig.Store;

        store.Enable();
        store.EnterSector(SkyCellPolicyTests.Leaf(3));
        Assert.That(TickUntil(store, () => store.TryGetReady(1, out _) && store.TryGetReady(3, out _)),
            Is.True);
        var source = store.Policy!.Current;
        var sourceGeneration = source.Generation;
        var old = store.Policy.Destination;
        // A Window hold is taken on the destination cell, using its index, sector and generation.
        // The fleet build must wait while this hold stands.
        var sourceHold = store.HoldCell(old.Index, old.Sector, old.Generation, SkyCellHold.Window);
        var selected = SkyV7InputSourceTests.Wire(4, "bridgeport");

        // The reservation is keyed by 21. Input offered under key 20 is refused, and the same
        // input under 21 is accepted.
        Assert.That(store.ReserveFleetPreparation(21, 4), Is.True);
        Assert.That(store.AcceptFleetInput(20, selected), Is.False);
        Assert.That(store.AcceptFleetInput(21, selected), Is.True);

        // Twenty frames with the hold in place. The fleet target reports no hold, gate 4 is not
        // view-ready, and only the two jobs for sectors 3 and 1 have started.
        Tick(store, 20);
        Assert.That(store.HoldFleetReady(21).Reason, Is.EqualTo(SkyCellHold.None));
        Assert.That(store.Policy.GateViewReady(4), Is.False);
        Assert.That(backend.JobsStarted, Is.EqualTo(2));

        // After the hold is released, the fleet build runs until HoldFleetReady reports the Fleet
        // reason. Its cell holds the wired binding's input hash, yet sector 4 is still not ready
        // through ordinary lookup.
        store.ReleaseCellHold(sourceHold);
        Assert.That(TickUntil(store, () =>
            store.HoldFleetReady(21).Reason == SkyCellHold.Fleet), Is.True);
        var target = store.HoldFleetReady(21);
        Assert.That(store.ContentOf(target.Cell)!.Value.Input, Is.EqualTo(selected.Binding!.InputHash));
        Assert.That(store.TryGetReady(4, out _), Is.False);

        // Once the source gains a matching input for sector 4, arriving there must promote the
        // fleet cell to current. The old current cell then stays under a Fleet hold with its
        // generation unchanged, until EndFleetPreparation clears both holds.
        rig.Source.Set(4, "bridgeport");
        store.Arrive(SkyCellPolicyTests.Leaf(4));
        Assert.That(store.Policy.Current.Index, Is.EqualTo(target.Cell));
        Assert.That(store.TryGetReady(4, out var cell) && cell == target.Cell, Is.True);
        Assert.That(store.Policy.HoldsFor(source.Index), Is.EqualTo(SkyCellHold.Fleet));
        Assert.That(source.Generation, Is.EqualTo(sourceGeneration));
        store.EndFleetPreparation(21);
        Assert.That(store.Policy.HoldsFor(source.Index), Is.EqualTo(SkyCellHold.None));
        Assert.That(store.Policy.HoldsFor(target.Cell), Is.EqualTo(SkyCellHold.None));
    }

    [Category("LeftOut")]
    [Test]
    public void FleetColdProgram_StartsOnlyWhileCoveredAndPreservesTheSource()
    {
        // Same fleet setup, on a backend that also implements ISkyEntryProgramBackend.
        // RestrictProgramWork is switched on only after entry, so the initial builds for sectors 3
        // and 1 are not affected by it.
        var backend = new RestrictedFleetBackend();
        var rig = Make(backend: backend);
        rig.Source.Remove(4);
        var store = rig.Store;
        store.Enable();
        store.EnterSector(SkyCellPolicyTests.Leaf(3));
        Assert.That(TickUntil(store, () =>
            store.TryGetReady(3, out _) && store.TryGetReady(1, out _)), Is.True);
        var generation = store.Policy!.Current.Generation;

        backend.RestrictProgramWork = true;
        var selected = SkyV7InputSourceTests.Wire(4, "bridgeport");
        Assert.That(store.ReserveFleetPreparation(41, 4), Is.True);
        Assert.That(store.AcceptFleetInput(41, selected), Is.True);
        // Twelve ordinary frames add no job beyond the two initial ones.
        Tick(store, 12);
        Assert.That(backend.JobsStarted, Is.EqualTo(2));

        // Eighty frames through the extended Tick with its last flag set must bring the fleet
        // target to the Fleet hold. The current generation must stay the same and gate 4 must stay
        // not view-ready.
        for (var frame = 0; frame < 80; frame++)
            store.Tick(++_frameId, 16.7f, 12, false, false, true);
        Assert.That(store.HoldFleetReady(41).Reason, Is.EqualTo(SkyCellHold.Fleet));
        Assert.That(store.Policy.Current.Generation, Is.EqualTo(generation));
        Assert.That(store.Policy.GateViewReady(4), Is.False);
    }

    /// <summary>
    /// Readiness by role only, discarding the cell index. It is the most common condition passed to
    /// TickUntil.
    /// </summary>
    static bool Ready(SkyPreparedStore s, SkyCellRole role) => s.TryGetReady(role, out _);

    /// <summary>
    /// The entry burst needs backend support. A regular backend gets no burst frames and opens one
    /// engine on the first flagged frame. The WebGL fake, with both restriction flags on, gets
    /// exactly one burst frame and opens its own variant first.
    /// </summary>
    [Test]
    public void InitialEntryBurst_RequiresBackendCapability_AndWebGlStopsNewVariantsInFlight()
    {
        var regular = Make();
        regular.Store.Enable();
        regular.Store.EnterSector(SkyCellPolicyTests.Crossroads);
        regular.Store.Tick(++_frameId, 16.7f, 12, true, false, false);
        Assert.That(regular.Backend.BurstFrames, Is.Zero);
        // Non-restricted native backend must preserve its ordinary one StepCompile frame.
        Assert.That(regular.Backend.EnginesOpened, Is.EqualTo(1), "native/обычный backend сохраняет прежний StepCompile");

        var webgl = Make(backend: new FakeWebGlSkyBuildBackend());
        webgl.Backend.RestrictProgramWorkToInitialEntry = true;
        webgl.Backend.InitialEntryBurstEnabled = true;
        webgl.Store.Enable();
        webgl.Store.EnterSector(new SectorTopology(1, System.Array.Empty<SkyGate>()));
        webgl.Store.Tick(++_frameId, 16.7f, 12, true, false, false);
        Assert.That(webgl.Backend.BurstFrames, Is.EqualTo(1));
        Assert.That(webgl.Backend.Log![0], Does.StartWith("open "), "свой вариант открывается первым");
        var opened = webgl.Backend.EnginesOpened;

        // After arriving in sector 2, a frame without the burst flag must neither start a second
        // burst nor open an engine for the new variant.
        webgl.Store.Arrive(new SectorTopology(2, System.Array.Empty<SkyGate>()));
        webgl.Store.Tick(++_frameId, 16.7f, 4, false, false, false);
        Assert.That(webgl.Backend.BurstFrames, Is.EqualTo(1));
        Assert.That(webgl.Backend.EnginesOpened, Is.EqualTo(opened),
            "в полёте новый вариант не компилируется");
    }

    [Test]
    public void WebGlEntryRelease_PromotesAlreadyOpenedNeighborAndFinishesAllWantedEngines()
    {
        // Sector 5 is given sector 1's input with the seed bumped by one. Its hash, and so its
        // prepared key, differs, while the rest of the input stays identical.
        var source = FakeSkyInputSource.WithNachalo();
        var perekrestok = FakeSkyInputSource.Load("perekrestok").Input;
        var other = perekrestok with { SectorSeed = perekrestok.SectorSeed + 1 };
        source.SetRaw(5, other, SkyV7InputHash.Of(other));
        var rig = Make(source, backend: new FakeWebGlSkyBuildBackend());
        rig.Backend.RestrictProgramWorkToInitialEntry = true;
        rig.Backend.InitialEntryBurstEnabled = true;
        rig.Backend.CompileClock = () => _now;
        // A compile delay of 0.1 s, about six synthetic frames, measured on the test clock. Jobs
        // finish in four steps.
        rig.Backend.CompileDelaySec = 0.1;
        rig.Backend.JobSteps = 4;

        rig.Store.Enable();
        // Current sector 1 with a single gate to sector 5 at distance 100. The one flagged entry
        // frame opens only one engine, and AllWantedEnginesReady stays false because sector 5's
        // engine is also wanted.
        rig.Store.EnterSector(SkyCellPolicyTests.T(1, (5, 100f)));
        rig.Store.Tick(++_frameId, 16.7f, 12, true, false, false);
        Assert.That(rig.Backend.EnginesOpened, Is.EqualTo(1));
        Assert.That(rig.Store.AllWantedEnginesReady, Is.False,
            "entry release gate must include every current-topology engine, not only the current cell");

        // Up to 120 unflagged frames, two synthetic seconds, to let the own sky finish after the
        // entry burst has ended.
        for (var i = 0; i < 120 && !Ready(rig.Store, SkyCellRole.Current); i++)
        {
            _now += FrameStep;
            rig.Store.Tick(++_frameId, 16.7f, 4, false, false, false);
        }
        Assert.That(Ready(rig.Store, SkyCellRole.Current), Is.True,
            "позднее своё небо завершается после release");

        // The neighbor engine opened during entry must still be completed after release, so that
        // InitialPreparation reaches Ready. At least two engines are open by then, and there is
        // still only the single burst frame.
        Assert.That(TickUntil(rig.Store, () =>
            rig.Store.InitialPreparation == SkyInitialPreparationState.Ready, max: 600), Is.True,
            "уже открытый сосед не должен застревать в _compileAhead после release");
        Assert.That(rig.Backend.EnginesOpened, Is.GreaterThanOrEqualTo(2));
        Assert.That(rig.Store.AllWantedEnginesReady, Is.True);
        Assert.That(rig.Backend.BurstFrames, Is.EqualTo(1));
    }

    [Test]
    public void WebGlEntryReadiness_WaitsForEveryCrossroadsNeighborEngine()
    {
        // On Crossroads with the WebGL fake, every frame carries the burst flag until the current
        // sky is ready. The loop then continues until all wanted engines are ready. Four engines
        // are expected in the end, one each for sectors 1 to 4.
        var rig = Make(backend: new FakeWebGlSkyBuildBackend());
        rig.Backend.RestrictProgramWorkToInitialEntry = true;
        rig.Backend.InitialEntryBurstEnabled = true;
        rig.Store.Enable();
        rig.Store.EnterSector(SkyCellPolicyTests.Crossroads);
        for (var i = 0; i < 600 && !Ready(rig.Store, SkyCellRole.Current); i++)
        {
            _now += FrameStep;
            rig.Store.Tick(++_frameId, 16.7f, 12, true, false, false);
        }
        Assert.That(Ready(rig.Store, SkyCellRole.Current), Is.True);
        Assert.That(rig.Store.AllWantedEnginesReady, Is.False,
            "своё Ready ещё не разрешает отпускать вход с непрогретыми соседями");
        for (var i = 0; i < 600 && !rig.Store.AllWantedEnginesReady; i++)
        {
            _now += FrameStep;
            rig.Store.Tick(++_frameId, 16.7f, 12, true, false, false);
        }
        Assert.That(rig.Store.AllWantedEnginesReady, Is.True);
        Assert.That(rig.Backend.EnginesOpened, Is.EqualTo(4));
    }

    [Test]
    public void WebGlFlight_OpensNewEngineOnlyForPrewarmedArchetype()
    {
        // Sector 5 again gets sector 1's input with a new seed. Entry happens on a gateless sector
        // 1, so only that sector's variant is prepared, and the IonizationFront look is prewarmed
        // with it.
        var source = FakeSkyInputSource.WithNachalo();
        var perekrestok = FakeSkyInputSource.Load("perekrestok").Input;
        var other = perekrestok with { SectorSeed = perekrestok.SectorSeed + 1 };
        source.SetRaw(5, other, SkyV7InputHash.Of(other));
        var rig = Make(source, backend: new FakeWebGlSkyBuildBackend());
        rig.Backend.RestrictProgramWorkToInitialEntry = true;
        rig.Backend.InitialEntryBurstEnabled = true;

        rig.Store.Enable();
        rig.Store.EnterSector(new SectorTopology(1, System.Array.Empty<SkyGate>()));
        for (var i = 0; i < 600 && rig.Store.InitialPreparation != SkyInitialPreparationState.Ready; i++)
        {
            _now += FrameStep;
            rig.Store.Tick(++_frameId, 16.7f, 12, true, false, false);
        }
        Assert.That(rig.Store.InitialPreparation, Is.EqualTo(SkyInitialPreparationState.Ready));
        Assert.That(rig.Backend.PrewarmedLooks, Does.Contain("IonizationFront"));

        // Flying to sector 5, which shares the prewarmed look, must build in flight by opening
        // exactly one more engine within 180 frames.
        var opened = rig.Backend.EnginesOpened;
        rig.Store.Arrive(new SectorTopology(5, System.Array.Empty<SkyGate>()));
        for (var i = 0; i < 180 && !Ready(rig.Store, SkyCellRole.Current); i++)
        {
            _now += FrameStep;
            rig.Store.Tick(++_frameId, 16.7f, 4, false, false, false);
        }
        Assert.That(Ready(rig.Store, SkyCellRole.Current), Is.True,
            "новый сектор того же прогретого архетипа должен собраться в полёте");
        Assert.That(rig.Backend.EnginesOpened, Is.EqualTo(opened + 1));

        // Wings is not part of this prewarm set; after the release it waits for the next shell.
        opened = rig.Backend.EnginesOpened;
        // Sector 2's variant was not prewarmed. Sixty frames later no engine has been opened, no
        // engine failure is counted, and InitialPreparation has gone back to Pending.
        rig.Store.Arrive(new SectorTopology(2, System.Array.Empty<SkyGate>()));
        for (var i = 0; i < 60; i++)
        {
            _now += FrameStep;
            rig.Store.Tick(++_frameId, 16.7f, 4, false, false, false);
        }
        Assert.That(rig.Backend.EnginesOpened, Is.EqualTo(opened),
            "непрогретый wings остаётся в очереди до следующей заставки");
        Assert.That(rig.Store.Stats.EngineFailures, Is.Zero, "deferred — не отказ движка");
        Assert.That(rig.Store.InitialPreparation, Is.EqualTo(SkyInitialPreparationState.Pending));
    }

    /// <summary>
    /// NoInlining keeps the measuring loop in its own method. AggressiveOptimization has the JIT
    /// compile optimized code at once instead of stepping through tiers, so the measured frames are
    /// not mixed with tiering work.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.NoInlining
        | System.Runtime.CompilerServices.MethodImplOptions.AggressiveOptimization)]
    long AllocatedOverFrames(SkyPreparedStore s, int frames)
    {
        // GetAllocatedBytesForCurrentThread is read before and after the loop. The difference
        // counts only the managed bytes this thread allocated over the given frames, including the
        // store's Tick and the closure-free loop itself.
        var b = GC.GetAllocatedBytesForCurrentThread();
        for (var i = 0; i < frames; i++)
        {
            _now += FrameStep;
            s.Tick(++_frameId, 16.7f);
        }
        return GC.GetAllocatedBytesForCurrentThread() - b;
    }

    /// <summary>
    /// Topology to arrive in after passing a gate: sector 1 maps to the Crossroads topology and
    /// every other sector to a leaf with that number.
    /// </summary>
    static SectorTopology Nachalo(int sector) => sector == 1
        ? SkyCellPolicyTests.Crossroads
        : SkyCellPolicyTests.Leaf(sector);

    /// <summary>
    /// Crossroads store with four resident cells. The setting is made before Enable and
    /// EnterSector, as in every resident test here.
    /// </summary>
    Rig ResidentRig()
    {
        var rig = Make(backend: new FakeSkyBuildBackend());
        rig.Backend.RequestedResidentCells = 4;
        rig.Store.Enable();
        rig.Store.EnterSector(SkyCellPolicyTests.Crossroads);
        return rig;
    }

    /// <summary>
    /// Sector-keyed readiness that also returns the cell index, so callers can compare cells and
    /// their keys.
    /// </summary>
    static bool ResidentReady(SkyPreparedStore store, int sector, out int cell) =>
        store.TryGetReady(sector, out cell);

    /// <summary>
    /// Covers all four combinations of whether the own sky is ready when the neighbor fails and
    /// whether the neighbor fails at its engine or at job start. Both failure kinds must end as a
    /// StartFailed record for sector 2. Entry must still reach Ready and must never be marked
    /// Failed.
    /// </summary>
    [TestCase(false, false)]
    [TestCase(false, true)]
    [TestCase(true, false)]
    [TestCase(true, true)]
    public void OptionalNeighborFailure_DoesNotAbortOwnSky_AndEntryWaitTerminates(
        bool ownReady, bool engineFailure)
    {
        var rig = Make(backend: new FakeSkyBuildBackend());
        var s = rig.Store;
        rig.Backend.RequestedResidentCells = 4;
        s.Enable();
        // When the own sky should already be ready, sector 1 is first entered alone and built to
        // completion. Otherwise JobSteps of 1000 keeps the own build running while sector 2 fails.
        if (ownReady)
        {
            s.EnterSector(new SectorTopology(1, System.Array.Empty<SkyGate>()));
            Assert.That(TickUntil(s, () => Ready(s, SkyCellRole.Current)), Is.True);
        }
        else
        {
            rig.Backend.JobSteps = 1000;
        }

        var failed = FakeSkyInputSource.Load("severny").Hash.Value;
        if (engineFailure)
            rig.Backend.FailingEngines.Add(failed);
        else
            rig.Backend.FailingStarts.Add(failed);

        // Re-entering Crossroads brings neighbor 2 into the wanted set. The loop waits until the
        // Stats records contain a StartFailed outcome for sector 2.
        s.EnterSector(SkyCellPolicyTests.Crossroads);
        Assert.That(TickUntil(s, () => Enumerable.Range(0, s.Stats.RecordCount)
            .Select(i => s.Stats.Record(i))
            .Any(r => r.Sector == 2 && r.Outcome is SkyBuildOutcome.StartFailed)), Is.True,
            "SETUP: the optional neighbor actually failed");
        Assert.That(Ready(s, SkyCellRole.Current), Is.EqualTo(ownReady),
            "SETUP: own Ready/pending state at neighbor failure");

        Assert.That(s.InitialPreparation, Is.Not.EqualTo(SkyInitialPreparationState.Failed));
        // A bound of 1400 frames leaves room for the 1000-step own build in the pending cases. A
        // terminal neighbor failure must not keep warm-all pending once the own sky finishes.
        Assert.That(TickUntil(s, () => s.InitialPreparation == SkyInitialPreparationState.Ready,
            max: 1400), Is.True,
            "A terminal optional failure cannot leave warm-all pending forever");
        Assert.That(Ready(s, SkyCellRole.Current), Is.True);
        Assert.That(s.TryGetReady(2, out _), Is.False);
        s.Disable();
        Assert.That(s.TotalResources().Count, Is.Zero);
    }

    [TestCase(false)]
    [TestCase(true)]
    public void OwnSkyFailure_RemainsEntryFailure(bool engineFailure)
    {
        // The own sky's input, the "perekrestok" fixture for sector 1, is made to fail at its
        // engine or at job start. Either way entry must end as Failed, with no current cell ready,
        // and Disable must leave no resources.
        var rig = Make(backend: new FakeSkyBuildBackend());
        var s = rig.Store;
        rig.Backend.RequestedResidentCells = 4;
        var failed = FakeSkyInputSource.Load("perekrestok").Hash.Value;
        if (engineFailure)
            rig.Backend.FailingEngines.Add(failed);
        else
            rig.Backend.FailingStarts.Add(failed);

        s.Enable();
        s.EnterSector(SkyCellPolicyTests.Crossroads);
        Assert.That(TickUntil(s, () => s.InitialPreparation == SkyInitialPreparationState.Failed), Is.True);
        Assert.That(Ready(s, SkyCellRole.Current), Is.False);
        s.Disable();
        Assert.That(s.TotalResources().Count, Is.Zero);
    }

    /// <summary>
    /// All four residents are built once. The walk then visits hub to leaf 4, 3 and 2 and back,
    /// three frames per stop. Every resident must keep its cell index and its exact prepared key,
    /// no job may start, and the policy must keep its four cells.
    /// </summary>
    [Test]
    public void ResidentStore_AllNeighborsReady_HubLeafHubKeepsPhysicalKeysWithoutNewJobs()
    {
        var rig = ResidentRig();
        var s = rig.Store;
        Assert.That(s.Policy!.Cells.Count, Is.EqualTo(4));
        Assert.That(TickUntil(s, () => new[] { 1, 2, 3, 4 }.All(sector => ResidentReady(s, sector, out _))),
            Is.True);

        // Snapshot of sector to cell index and SkyPreparedKey, taken before any travel, for the
        // exact comparison below.
        var before = new Dictionary<int, (int Cell, SkyPreparedKey Key)>();
        foreach (var resident in new[] { 1, 2, 3, 4 })
        {
            ResidentReady(s, resident, out var cell);
            before[resident] = (cell, s.ContentOf(cell)!.Value);
        }
        var jobs = rig.Backend.JobsStarted;

        foreach (var gate in new[] { 4, 3, 2 })
        {
            s.SelectGate(gate);
            s.Arrive(SkyCellPolicyTests.Leaf(gate));
            Tick(s, 3);
            s.Arrive(SkyCellPolicyTests.Crossroads);
            Tick(s, 3);
            foreach (var resident in new[] { 1, 2, 3, 4 })
            {
                Assert.That(ResidentReady(s, resident, out var cell), Is.True);
                Assert.That((cell, s.ContentOf(cell)!.Value), Is.EqualTo(before[resident]));
            }
        }

        Assert.That(rig.Backend.JobsStarted, Is.EqualTo(jobs));
        Assert.That(s.Policy.Cells.Count, Is.EqualTo(4));
    }

    [Test]
    public void ResidentStore_ChangedAuthoritativeHashDoesNotPublishOldResidentReady()
    {
        var rig = ResidentRig();
        var s = rig.Store;
        Assert.That(s.Policy!.Cells.Count, Is.EqualTo(4));
        Assert.That(TickUntil(s, () => ResidentReady(s, 3, out _)), Is.True);

        // Sector 3's input is replaced by "tianya" with its seed bumped by one, which gives a new
        // hash. After InputsChanged the resident cell must stop reporting ready at once, and it
        // reports ready again only when it holds the new hash.
        var source = FakeSkyInputSource.Load("tianya").Input;
        var changed = source with { SectorSeed = source.SectorSeed + 1UL };
        var hash = SkyV7InputHash.Of(changed);
        rig.Source.SetRaw(3, changed, hash);
        s.InputsChanged();
        Assert.That(ResidentReady(s, 3, out _), Is.False,
            "A resident sector id cannot hide a changed input key.");
        Assert.That(TickUntil(s, () => ResidentReady(s, 3, out _)), Is.True);
        ResidentReady(s, 3, out var cell);
        Assert.That(s.ContentOf(cell)!.Value.Input, Is.EqualTo(hash));
    }

    /// <summary>
    /// Arriving in leaf 4 and then resetting the session must keep the ready keys. Re-entering
    /// Crossroads and ticking 200 frames leaves all four residents ready with no new jobs.
    /// </summary>
    [Test]
    public void ResidentStore_ResetAndReentryRetainExactReadyKeys()
    {
        var rig = ResidentRig();
        var s = rig.Store;
        Assert.That(s.Policy!.Cells.Count, Is.EqualTo(4));
        Assert.That(TickUntil(s, () => new[] { 1, 2, 3, 4 }.All(sector => ResidentReady(s, sector, out _))),
            Is.True);
        var jobs = rig.Backend.JobsStarted;
        s.Arrive(SkyCellPolicyTests.Leaf(4));
        s.ResetSession();
        s.EnterSector(SkyCellPolicyTests.Crossroads);
        Tick(s, 200);
        Assert.That(new[] { 1, 2, 3, 4 }.All(sector => ResidentReady(s, sector, out _)), Is.True);
        Assert.That(rig.Backend.JobsStarted, Is.EqualTo(jobs));
    }

    // ====================================================================================
    // Прогресс задания привязан к номеру кадра хозяина.
    // ====================================================================================

    [Test]
    public void RepeatedHostFrame_DoesNotAdvanceDestinationJobTwice()
    {
        // Job progress is tied to the host frame id.
        var rig = Make();
        var s = rig.Store;
        Assert.That(s.Enable(), Is.EqualTo(SkyStoreState.Enabled));
        s.EnterSector(SkyCellPolicyTests.Crossroads);
        Assert.That(TickUntil(s, () => s.InitialPreparation == SkyInitialPreparationState.Ready),
            Is.True);

        // Picks the gate that is not the current destination: sector 3 when the destination is 2,
        // otherwise 2. A new build then starts, and one frame moves its progress strictly between
        // 0 and 1.
        var next = s.Policy!.Destination.Sector == 2 ? 3 : 2;
        s.SelectGate(next);
        Tick(s);
        var before = s.DestinationProgress;
        Assert.That(before, Is.GreaterThan(0).And.LessThan(1));

        // Тот же frame-id — ничего не считает и квоту не пополняет.
        s.Tick(_frameId, 16.7f);
        Assert.That(s.DestinationProgress, Is.EqualTo(before),
            "тот же frame-id не пополняет квоту");
        // The backend still receives the repeated id, but progress stays the same. A later new id
        // advances it again.
        Assert.That(rig.Backend.LastFrameId, Is.EqualTo(_frameId));

        Tick(s);
        Assert.That(s.DestinationProgress, Is.GreaterThan(before));
    }

    /// <summary>
    /// Packs the backend's tally for one kind into a (Count, Bytes) tuple, so that it can be
    /// compared with tuple literals such as (0, 0L).
    /// </summary>
    static (int Count, long Bytes) Total(FakeSkyBuildBackend b, SkyResourceKind kind)
    {
        var tally = b.Tally(kind);
        return (tally.Count, tally.Bytes);
    }

    /// <summary>
    /// Enables a default store on Crossroads and waits until both the current cell and the
    /// destination cell are ready. Most flight and reset tests start from here.
    /// </summary>
    Rig Entered()
    {
        var rig = Make();
        Assert.That(rig.Store.Enable(), Is.EqualTo(SkyStoreState.Enabled));
        rig.Store.EnterSector(SkyCellPolicyTests.Crossroads);
        Assert.That(TickUntil(rig.Store,
            () => Ready(rig.Store, SkyCellRole.Current) && Ready(rig.Store, SkyCellRole.Destination)),
            Is.True);
        return rig;
    }

    // ====================================================================================
    // Disabled: ничего не выделяется и ничего не считается.
    // ====================================================================================

    [Test]
    public void Disabled_EventsAndFrames_AllocateNothing()
    {
        // Without Enable, entering, selecting a gate, holding and 100 frames must leave the store
        // Disabled. No cell, engine or job may exist, and every resource tally must be zero.
        var rig = Make();
        rig.Store.EnterSector(SkyCellPolicyTests.Crossroads);
        rig.Store.SelectGate(3);
        rig.Store.Hold(SkyCellHold.Window);
        Tick(rig.Store, 100);
        Assert.That(rig.Store.State, Is.EqualTo(SkyStoreState.Disabled));
        Assert.That((rig.Backend.CellAllocations, rig.Backend.EnginesOpened, rig.Backend.JobsStarted),
                    Is.EqualTo((0, 0, 0)));
        foreach (var k in Kinds)
            Assert.That(Total(rig.Backend, k), Is.EqualTo((0, 0L)), k.ToString());
        Assert.That(Ready(rig.Store, SkyCellRole.Current), Is.False);
    }

    [Test]
    public void NotSupported_EnableAllocatesNothing()
    {
        // With Supported false, Enable returns NotSupported. Later events and 50 frames allocate
        // no cell and open no engine.
        var rig = Make();
        rig.Backend.Supported = false;
        Assert.That(rig.Store.Enable(), Is.EqualTo(SkyStoreState.NotSupported));
        rig.Store.EnterSector(SkyCellPolicyTests.Crossroads);
        Tick(rig.Store, 50);
        Assert.That((rig.Backend.CellAllocations, rig.Backend.EnginesOpened), Is.EqualTo((0, 0)));
        Assert.That(Ready(rig.Store, SkyCellRole.Current), Is.False);
    }

    [Test]
    public void Entry_CurrentFirst_ThenDestination()
    {
        // Backend log order on entry: the first line opens IonizationFront, and the first start is
        // cell 0 with that look. "touch 0" precedes "prewarm 1", and the distinct prewarm lines
        // are exactly "prewarm 1" then "prewarm -1". One cell allocation is made, and the
        // destination is sector 2.
        var rig = Entered();
        var log = rig.Backend.Log!;
        Assert.That(log[0], Is.EqualTo("open IonizationFront"));
        Assert.That(log.First(l => l.StartsWith("start", StringComparison.Ordinal)),
                    Is.EqualTo("start 0 IonizationFront"));
        Assert.That(log.IndexOf("touch 0"), Is.LessThan(log.IndexOf("prewarm 1")));
        Assert.That(log.Where(l => l.StartsWith("prewarm", StringComparison.Ordinal)).Distinct(),
                    Is.EqualTo(new[] { "prewarm 1", "prewarm -1" }));
        Assert.That(rig.Backend.CellAllocations, Is.EqualTo(1));
        Assert.That(rig.Store.Policy!.Destination.Sector, Is.EqualTo(2));
    }

    [Test]
    public void ColdEntry_OverlapsAsyncCompilation_AndPreparesAllWithinTenSeconds()
    {
        // Cold entry with a 2048 size, a 2.5 s compile delay (150 frames) and 120-step jobs. The
        // HeavyWork hook counts expensive backend operations per frame.
        var rig = Make(size: 2048);
        rig.Backend.CompileClock = () => _now;
        rig.Backend.CompileDelaySec = 2.5;
        rig.Backend.JobSteps = 120;
        var heavy = 0;
        rig.Backend.HeavyWork = _ => heavy++;
        var s = rig.Store;
        s.Enable();
        s.EnterSector(SkyCellPolicyTests.Crossroads);
        var enteredAt = _now;
        var firstOpen = -1.0;
        var secondOpen = -1.0;
        var currentReadyWhilePending = false;
        // The counter is reset every frame, and at most one heavy operation may happen per frame.
        // The first and second engine-open times are taken from the synthetic clock.
        for (var i = 0; i < 600 && s.InitialPreparation == SkyInitialPreparationState.Pending; i++)
        {
            heavy = 0;
            Tick(s);
            Assert.That(heavy, Is.LessThanOrEqualTo(1),
                        "запуск, прогрев и шаг задания не складываются в одном кадре");
            if (firstOpen < 0 && rig.Backend.EnginesOpened >= 1)
                firstOpen = _now;
            if (secondOpen < 0 && rig.Backend.EnginesOpened >= 2)
                secondOpen = _now;
            // Records whether the current cell was ever ready while InitialPreparation was still
            // Pending. This shows that own readiness alone does not end the wait.
            currentReadyWhilePending |= Ready(s, SkyCellRole.Current)
                                        && s.InitialPreparation == SkyInitialPreparationState.Pending;
        }
        Assert.Multiple(() =>
        {
            Assert.That(s.InitialPreparation, Is.EqualTo(SkyInitialPreparationState.Ready),
                        "current + warm-all до исходного срока 10 с");
            Assert.That(_now - enteredAt, Is.LessThan(10));
            // The second open must fall within 2.5 s of the first, so it happens while the first
            // engine is still compiling. Exactly four engines are opened, one per Crossroads
            // input, and everything is ready within ten synthetic seconds.
            Assert.That(secondOpen, Is.GreaterThan(firstOpen).And.LessThan(firstOpen + 2.5),
                        "следующий запуск не ждёт окончания первой компиляции");
            Assert.That(rig.Backend.EnginesOpened, Is.EqualTo(4),
                        "каждый из четырёх входов открыт ровно один раз");
            Assert.That(Ready(s, SkyCellRole.Current), Is.True);
            Assert.That(currentReadyWhilePending, Is.True,
                        "готовность текущей ячейки не снимает ожидание остальных вариантов");
        });
        // Prints the measured ready and open offsets for inspection. No assertion depends on the
        // printed line.
        TestContext.Progress.WriteLine(
            $"Cold entry: ready={_now - enteredAt:F3}s, first-open={firstOpen - enteredAt:F3}s, second-open={secondOpen - enteredAt:F3}s");
        Assert.That(rig.Backend.Log!.First(l => l.StartsWith("start", StringComparison.Ordinal)),
                    Is.EqualTo("start 0 IonizationFront"));
        s.Disable();
        Assert.That(s.TotalResources().Count, Is.Zero);
    }

    [Test]
    public void ColdEntry_OpensOnlyOneAhead_WhileFirstEngineIsCompiling()
    {
        // Thirty frames, half a second, are far short of the 2.5 s compile. Exactly two engines
        // must be open by then (the one being compiled and a single one ahead), and no job may
        // have started.
        var rig = Make();
        rig.Backend.CompileClock = () => _now;
        rig.Backend.CompileDelaySec = 2.5;
        rig.Store.Enable();
        rig.Store.EnterSector(SkyCellPolicyTests.Crossroads);
        Tick(rig.Store, 30);
        Assert.That(rig.Backend.EnginesOpened, Is.EqualTo(2),
                    "один владелец прогрева и только один следующий движок");
        Assert.That(rig.Backend.JobsStarted, Is.Zero);
        Assert.That(rig.Store.InitialPreparation, Is.EqualTo(SkyInitialPreparationState.Pending));
        rig.Store.Disable();
        Assert.That(rig.Store.TotalResources().Count, Is.Zero);
    }

    [TestCase(false)]
    [TestCase(true)]
    public void ColdEntry_ClosesAhead_OnDisableOrContextLoss(bool loseContext)
    {
        // Two frames open the compiling engine and the one ahead. Context loss must close both.
        // Disable, followed by 200 frames, must release everything and open nothing more, so the
        // total of engines ever opened stays at 2.
        var rig = Make();
        rig.Backend.CompileClock = () => _now;
        rig.Backend.CompileDelaySec = 2.5;
        var s = rig.Store;
        s.Enable();
        s.EnterSector(SkyCellPolicyTests.Crossroads);
        Tick(s, 2);
        Assert.That(rig.Backend.OpenEngines, Is.EqualTo(2));
        if (loseContext)
        {
            rig.Backend.ContextLost = true;
            Tick(s);
            Assert.That(s.State, Is.EqualTo(SkyStoreState.ContextLost));
            Assert.That(rig.Backend.OpenEngines, Is.Zero, "потеря контекста закрывает и движок впереди");
        }
        s.Disable();
        Tick(s, 200);
        Assert.That(s.TotalResources().Count, Is.Zero);
        Assert.That(Ready(s, SkyCellRole.Current), Is.False);
        Assert.That(rig.Backend.EnginesOpened, Is.EqualTo(2), "после отмены новые движки не запускаются");
    }

    [Test]
    public void ColdEntry_ResetAndReenter_ReusesAheadWithoutStaleReadyOrDuplicateOpen()
    {
        // A session reset while two engines are open drops readiness and returns entry to Pending.
        // Re-entry must reach Ready with four engines opened in total, so the engine opened ahead
        // before the reset is reused rather than opened a second time.
        var rig = Make();
        rig.Backend.CompileClock = () => _now;
        rig.Backend.CompileDelaySec = 2.5;
        var s = rig.Store;
        s.Enable();
        s.EnterSector(SkyCellPolicyTests.Crossroads);
        Tick(s, 2);
        Assert.That(rig.Backend.OpenEngines, Is.EqualTo(2));
        s.ResetSession();
        Assert.That(Ready(s, SkyCellRole.Current), Is.False);
        Assert.That(s.InitialPreparation, Is.EqualTo(SkyInitialPreparationState.Pending));
        s.EnterSector(SkyCellPolicyTests.Crossroads);
        Assert.That(s.InitialPreparation, Is.EqualTo(SkyInitialPreparationState.Pending));
        Assert.That(TickUntil(s, () => s.InitialPreparation == SkyInitialPreparationState.Ready), Is.True);
        Assert.That(rig.Backend.EnginesOpened, Is.EqualTo(4));
        s.Disable();
        Assert.That(s.TotalResources().Count, Is.Zero);
    }

    [Test]
    public void ColdEntry_AheadFailure_IsLocalAndFullyReleased()
    {
        // Sector 2's engine, the one opened ahead, is set to fail. Entry still reaches Ready with
        // the current cell ready, the destination not ready, exactly one engine failure counted,
        // and all resources freed on Disable.
        var rig = Make();
        rig.Backend.CompileClock = () => _now;
        rig.Backend.CompileDelaySec = 2.5;
        rig.Backend.FailingEngines.Add(Severny);
        var s = rig.Store;
        s.Enable();
        s.EnterSector(SkyCellPolicyTests.Crossroads);
        Tick(s, 2);
        Assert.That(rig.Backend.OpenEngines, Is.EqualTo(2));
        Assert.That(TickUntil(s, () => s.InitialPreparation == SkyInitialPreparationState.Ready), Is.True);
        Assert.That(Ready(s, SkyCellRole.Current), Is.True);
        Assert.That(Ready(s, SkyCellRole.Destination), Is.False);
        Assert.That(s.Stats.EngineFailures, Is.EqualTo(1));
        s.Disable();
        Assert.That(s.TotalResources().Count, Is.Zero);
    }

    [Test]
    public void TwentyFlights_NoNewAllocations_BoundedResources_ReadyBeforeWarming()
    {
        // Twenty seeded flights from the entered state. The seed 2510 fixes the gate sequence.
        // Resource counts and bytes per kind must never exceed their values after entry, and only
        // the single entry cell allocation may ever exist.
        var rig = Entered();
        var s = rig.Store;
        Tick(s, 200);
        var afterEntry = Kinds.ToDictionary(k => k, k => Total(rig.Backend, k));
        var random = new Random(2510);
        var topology = SkyCellPolicyTests.Crossroads;
        var notReady = 0;
        for (var flight = 0; flight < 20; flight++)
        {
            // Picks a random gate of the current topology. After 60 frames, one second, the
            // destination must be ready and must be that gate's sector, or the flight counts as
            // not ready.
            var gate = topology.GatesByDistance[random.Next(topology.GatesByDistance.Count)].DestinationSector;
            s.SelectGate(gate);
            Tick(s, 60);
            if (!Ready(s, SkyCellRole.Destination) || s.Policy!.Destination.Sector != gate)
                notReady++;
            // Window, Confirmation and AwaitingPass holds are applied in that order, followed by
            // five frames. Each flight therefore adds one Window hold, which the final check
            // expects to have been taken on a ready cell, giving (20, 20).
            s.Hold(SkyCellHold.Window);
            s.Hold(SkyCellHold.Confirmation);
            s.Hold(SkyCellHold.AwaitingPass);
            Tick(s, 5);
            // The topology for the next flight comes from the arrival sector through Nachalo, and
            // passing a ready gate must make the current sky ready immediately.
            topology = Nachalo(gate);
            s.Arrive(topology);
            Assert.That(Ready(s, SkyCellRole.Current), Is.True,
                        "пролёт через готовые Ворота — текущее небо готово сразу");
        }
        Tick(s, 200);
        Assert.That(notReady, Is.EqualTo(0));
        Assert.That(rig.Backend.CellAllocations, Is.EqualTo(1), "в полёте новых выделений нет");
        foreach (var k in Kinds)
        {
            var now = Total(rig.Backend, k);
            Assert.That(now.Count, Is.LessThanOrEqualTo(afterEntry[k].Count), k.ToString());
            Assert.That(now.Bytes, Is.LessThanOrEqualTo(afterEntry[k].Bytes), k.ToString());
        }
        Assert.That((s.Stats.WindowHolds, s.Stats.WindowHoldsReady), Is.EqualTo((20, 20)));
        // Disable must bring every tally, running job and store resource to zero.
        s.Disable();
        foreach (var k in Kinds)
            Assert.That(Total(rig.Backend, k), Is.EqualTo((0, 0L)), k.ToString());
        Assert.That(rig.Backend.RunningJobs, Is.EqualTo(0));
        Assert.That(s.TotalResources().Count, Is.EqualTo(0));
    }

    [Test]
    public void Disable_DuringBuilds_ReleasesEverything_AndNoCellIsHandedOut()
    {
        // Disabling as soon as a job is running must free everything at once and leave neither
        // role ready. Twenty more frames must start no job.
        var rig = Make();
        rig.Store.Enable();
        rig.Store.EnterSector(SkyCellPolicyTests.Crossroads);
        TickUntil(rig.Store, () => rig.Backend.RunningJobs > 0);
        rig.Store.Disable();
        Assert.That(rig.Store.State, Is.EqualTo(SkyStoreState.Disabled));
        foreach (var k in Kinds)
            Assert.That(Total(rig.Backend, k), Is.EqualTo((0, 0L)), k.ToString());
        Assert.That(Ready(rig.Store, SkyCellRole.Current) || Ready(rig.Store, SkyCellRole.Destination),
                    Is.False);
        Tick(rig.Store, 20);
        Assert.That(rig.Backend.RunningJobs, Is.EqualTo(0));
    }

    [Test]
    public void SameInputAgain_DoesNotStartASecondJob()
    {
        // Sector 5 gets the "severny" input, the same one as sector 2. Switching the destination
        // from 2 to 5 is therefore ready immediately from the same cell, starts no job and counts
        // at least one Reused outcome.
        var rig = Make(FakeSkyInputSource.WithNachalo().Set(5, "severny"));
        var s = rig.Store;
        s.Enable();
        s.EnterSector(SkyCellPolicyTests.T(1, (2, 100f), (5, 200f)));
        Assert.That(TickUntil(s, () => Ready(s, SkyCellRole.Destination)), Is.True);
        var jobs = rig.Backend.JobsStarted;
        s.SelectGate(5);
        Assert.That(Ready(s, SkyCellRole.Destination), Is.True, "тот же вход уже в ячейке");
        Assert.That(s.Policy!.Destination.Sector, Is.EqualTo(5));
        Tick(s, 30);
        Assert.That(rig.Backend.JobsStarted, Is.EqualTo(jobs));
        Assert.That(s.Stats.Reused, Is.GreaterThanOrEqualTo(1));
    }

    [Test]
    public void SwitchDuringABuild_CancelsIt_AndNeverHandsOutPartialSky()
    {
        // Switching from gate 3 to gate 4 mid-build cancels exactly one job and leaves the
        // destination cell with no content. Over the next 100 frames, any ready destination must
        // hold sector 4's "bridgeport" hash.
        var rig = Entered();
        var s = rig.Store;
        Tick(s, 200);
        s.SelectGate(3);
        Assert.That(TickUntil(s, () => rig.Backend.RunningJobs > 0), Is.True);
        Assert.That(Ready(s, SkyCellRole.Destination), Is.False);
        s.SelectGate(4);
        Assert.That(rig.Backend.JobsCancelled, Is.EqualTo(1));
        Assert.That(s.ContentOf(s.Policy!.Destination.Index), Is.Null, "недостроенное небо не выдаётся");
        var bridgeport = FakeSkyInputSource.Load("bridgeport").Hash;
        for (var i = 0; i < 100; i++)
        {
            Tick(s);
            if (s.TryGetReady(SkyCellRole.Destination, out var cell))
                Assert.That(s.ContentOf(cell)!.Value.Input, Is.EqualTo(bridgeport));
        }
        Assert.That(Ready(s, SkyCellRole.Destination), Is.True);
        Assert.That(s.Stats.Count(SkyBuildOutcome.Cancelled), Is.EqualTo(1));
    }

    [Test]
    public void ResetSession_ThenEnterAgain_ReusesCells_WithoutNewJobs()
    {
        // After a reset, nothing is handed out until the next entry. Re-entering Crossroads makes
        // both roles ready with no tick, because the cells kept their keys. Repeating the entry
        // does not throw, and 30 frames start no job and allocate no cell.
        var rig = Entered();
        var s = rig.Store;
        var jobs = rig.Backend.JobsStarted;
        s.ResetSession();
        Assert.That(Ready(s, SkyCellRole.Current), Is.False, "до входа новой сессии ячейка не выдаётся");
        s.EnterSector(SkyCellPolicyTests.Crossroads);
        Assert.That(Ready(s, SkyCellRole.Current) && Ready(s, SkyCellRole.Destination), Is.True);
        Assert.That(() => s.EnterSector(SkyCellPolicyTests.Crossroads), Throws.Nothing,
                    "повторный вход — новая сессия, а не исключение");
        Assert.That(Ready(s, SkyCellRole.Current), Is.True);
        Tick(s, 30);
        Assert.That(rig.Backend.JobsStarted, Is.EqualTo(jobs));
        Assert.That(rig.Backend.CellAllocations, Is.EqualTo(1));
    }

    [Test]
    public void ResetSession_DuringABuild_DropsTheJob()
    {
        // A session reset drops the running job. With no new entry, 50 frames must start none.
        var rig = Make();
        var s = rig.Store;
        s.Enable();
        s.EnterSector(SkyCellPolicyTests.Crossroads);
        Assert.That(TickUntil(s, () => rig.Backend.RunningJobs > 0), Is.True);
        s.ResetSession();
        Assert.That(rig.Backend.RunningJobs, Is.EqualTo(0));
        Tick(s, 50);
        Assert.That(rig.Backend.RunningJobs, Is.EqualTo(0), "без входа новой сессии заданий нет");
    }

    // ====================================================================================
    // Представление показывает ГОТОВУЮ ячейку, а не текущий ВЫБОР.
    // ====================================================================================

    [Test]
    public void Arrive_BeforeTheGateIsReady_MakesTheNewSectorCurrent()
    {
        // Gate 4 is selected but not built yet when the arrival happens. Sector 4 becomes current
        // at once, and the previous current sky, ready for a return through sector 1's gate at
        // distance 800, serves as the destination. The new current cell is later ready with the
        // "bridgeport" hash.
        var rig = Entered();
        var s = rig.Store;
        Tick(s, 200);
        s.SelectGate(4);
        Assert.That(rig.Store.TryGetReady(SkyCellRole.Destination, out _), Is.False);

        s.Arrive(SkyCellPolicyTests.T(4, (1, 800f)));

        Assert.That(s.Policy!.Current.Sector, Is.EqualTo(4));
        Assert.That(Ready(s, SkyCellRole.Destination), Is.True,
                    "прежнее текущее небо — для немедленного возврата");
        Assert.That(TickUntil(s, () => Ready(s, SkyCellRole.Current)), Is.True);
        Assert.That(s.ContentOf(s.Policy.Current.Index)!.Value.Input,
                    Is.EqualTo(FakeSkyInputSource.Load("bridgeport").Hash));
    }

    [Test]
    public void Arrive_ToASectorWithoutAGateBack_Works()
    {
        // Arriving in sector 3, whose only gate leads to 4, must not throw, and both roles become
        // ready with current 3 and destination 4.
        var rig = Entered();
        var s = rig.Store;
        Assert.DoesNotThrow(() => s.Arrive(SkyCellPolicyTests.T(3, (4, 10f))));
        Assert.That(TickUntil(s, () => Ready(s, SkyCellRole.Current) &&
                                       Ready(s, SkyCellRole.Destination)), Is.True);
        Assert.That((s.Policy!.Current.Sector, s.Policy.Destination.Sector), Is.EqualTo((3, 4)));
    }

    [Test]
    public void ContextLoss_InvalidatesCells_ThenRebuildsFromPinnedInputs()
    {
        // Context loss must switch the store to ContextLost and drop readiness, open engines and
        // running jobs. A gate chosen while the context is lost starts no job, and it is kept
        // until the context returns.
        var rig = Entered();
        var s = rig.Store;
        var startedBefore = rig.Backend.JobsStarted;

        rig.Backend.ContextLost = true;
        Tick(s);
        Assert.That(s.State, Is.EqualTo(SkyStoreState.ContextLost));
        Assert.That(Ready(s, SkyCellRole.Current) ||
                    Ready(s, SkyCellRole.Destination), Is.False);
        Assert.That((rig.Backend.OpenEngines, rig.Backend.RunningJobs), Is.EqualTo((0, 0)));

        s.SelectGate(3);
        Tick(s, 20);
        Assert.That(rig.Backend.JobsStarted, Is.EqualTo(startedBefore), "без контекста заданий нет");

        // After restore the store is Enabled again, with one Restores call and still one cell
        // allocation. Exactly two new jobs rebuild the current sky and destination 3, and one
        // context loss is counted.
        rig.Backend.ContextLost = false;
        Assert.That(TickUntil(s, () => Ready(s, SkyCellRole.Current) &&
                                       Ready(s, SkyCellRole.Destination)), Is.True);
        Assert.That(s.State, Is.EqualTo(SkyStoreState.Enabled));
        Assert.That(s.Policy!.Destination.Sector, Is.EqualTo(3),
                    "выбор во время потери не потерян");
        Assert.That((rig.Backend.Restores, rig.Backend.CellAllocations),
                    Is.EqualTo((1, 1)));
        Assert.That(rig.Backend.JobsStarted, Is.EqualTo(startedBefore + 2));
        Assert.That(s.Stats.ContextLosses, Is.EqualTo(1));
    }

    [Test]
    public void LocalFailure_DoesNotStopOtherKeyAfterMigration()
    {
        // Sector 1's cell is kept under an AwaitingPass hold, using its own generation, while
        // sector 3's job is set to fail. Arriving in leaf 3 marks entry Failed, and moving on to
        // leaf 4 makes it Ready again. The held cell's key must stay unchanged until the hold is
        // released.
        var rig = Make();
        var s = rig.Store;
        s.Enable();
        s.EnterSector(SkyCellPolicyTests.Crossroads);
        Tick(s, 100);
        Assert.That(s.TryGetReady(1, out var a), Is.True);
        var saved = s.ContentOf(a);
        var hold = s.HoldCell(a, 1, s.Policy!.Cells[a].Generation, SkyCellHold.AwaitingPass);

        rig.Backend.FailingJobs.Add(FakeSkyInputSource.Load("tianya").Hash.Value);
        s.SelectGate(3);
        Tick(s, 100);
        s.Arrive(SkyCellPolicyTests.Leaf(3));
        Tick(s, 100);
        Assert.That(s.InitialPreparation, Is.EqualTo(SkyInitialPreparationState.Failed));

        s.Arrive(SkyCellPolicyTests.Leaf(4));
        Tick(s, 100);
        Assert.That(s.InitialPreparation, Is.EqualTo(SkyInitialPreparationState.Ready));
        Assert.That(s.TryGetReady(4, out _), Is.True);
        Assert.That(s.ContentOf(a), Is.EqualTo(saved));
        s.ReleaseCellHold(hold);
    }

    [TestCase("hash")]
    [TestCase("generator")]
    [TestCase("size")]
    [TestCase("format")]
    public void IncompatibleContent_NeverBecomesReady(string part)
    {
        // Each case corrupts exactly one part of the ready sector 1 key: the hash becomes sector
        // 3's, the generator version goes up by one, the size doubles from 1024 to 2048, or the
        // format becomes R11G11B10F. Any one mismatch must stop sector 1 from reporting ready.
        var s = Make().Store;
        s.Enable();
        s.EnterSector(SkyCellPolicyTests.Crossroads);
        Tick(s, 100);
        Assert.That(s.TryGetReady(1, out var cell), Is.True);
        var key = s.ContentOf(cell)!.Value;
        var wrong = new SkyPreparedKey(
            part == "hash"      ? FakeSkyInputSource.Load("tianya").Hash : key.Input,
            part == "generator" ? key.GeneratorVersion + 1               : key.GeneratorVersion,
            part == "size"      ? key.Size * 2                           : key.Size,
            part == "format"    ? SkyCellFormat.R11G11B10F               : key.Format);
        // Reads the store's private _content array of SkyPreparedKey, indexed by cell, through
        // reflection. A change of that field's name or type makes the null-forgiving lookup or the
        // cast fail before the assertion runs.
        var content = (SkyPreparedKey[])typeof(SkyPreparedStore).GetField("_content",
            BindingFlags.Instance | BindingFlags.NonPublic)!
            .GetValue(s)!;
        content[cell] = wrong;
        Assert.That(s.TryGetReady(1, out _), Is.False);
    }

    [Test]
    public void InputArrivingLate_IsBuiltWhenItComes()
    {
        // Sector 2 has no input at entry, so its destination cell stays in Building rather than
        // Failed. When "severny" arrives and InputsChanged is called, the cell builds and becomes
        // ready.
        var source = FakeSkyInputSource.WithNachalo();
        source.Remove(2);
        var rig = Make(source);
        var s = rig.Store;
        s.Enable();
        s.EnterSector(SkyCellPolicyTests.Crossroads);
        Assert.That(TickUntil(s, () => Ready(s, SkyCellRole.Current)), Is.True);
        Tick(s, 100);
        Assert.That(Ready(s, SkyCellRole.Destination), Is.False);
        Assert.That(s.Policy!.Destination.State, Is.EqualTo(SkyCellState.Building),
                    "ждёт вход, а не ошибка");

        source.Set(2, "severny");
        s.InputsChanged();
        Assert.That(TickUntil(s, () => Ready(s, SkyCellRole.Destination)), Is.True);
    }

    [Test]
    public void EngineFailure_LeavesTheGateYellow()
    {
        // Sector 2's engine fails. The destination ends Failed and not ready, one engine failure
        // is counted, and three engines stay open, because the failed fourth one was closed.
        var rig = Make();
        rig.Backend.FailingEngines.Add(FakeSkyInputSource.Load("severny").Hash.Value);
        var s = rig.Store;
        s.Enable();
        s.EnterSector(SkyCellPolicyTests.Crossroads);
        Assert.That(TickUntil(s, () => Ready(s, SkyCellRole.Current)), Is.True);
        Tick(s, 200);

        Assert.That(s.Policy!.Destination.State, Is.EqualTo(SkyCellState.Failed));
        Assert.That(Ready(s, SkyCellRole.Destination), Is.False);
        Assert.That(s.Stats.EngineFailures, Is.EqualTo(1));
        Assert.That(rig.Backend.OpenEngines, Is.EqualTo(3), "неудачный движок закрыт");
    }

    // ====================================================================================
    // Статистика — записи, без строк; и шаг кадра не аллоцирует ничего.
    // ====================================================================================

    [Test]
    public void Stats_AreRecordsWithoutStrings_AndTheFrameStepDoesNotAllocate()
    {
        // Log is dropped before the zero-allocation check. JobSteps of 600 keeps the sector 3
        // build running through the measured window, so exactly one job is running.
        var rig = Entered();
        var s = rig.Store;
        rig.Backend.Log = null;
        rig.Backend.JobSteps = 600;
        Tick(s, 200);
        s.SelectGate(3);
        Tick(s, 3);
        Assert.That(rig.Backend.RunningJobs, Is.EqualTo(1));
        Tick(s, 200);

        // One warm-up frame runs before the measured 100 frames, which must allocate zero bytes
        // while the build is in progress.
        AllocatedOverFrames(s, 1); // разогрев
        var allocated = AllocatedOverFrames(s, 100);
        Assert.That(allocated, Is.EqualTo(0), "шаг кадра в окне сборки — 0 байт");

        // Mid-build progress lies strictly between 0 and 1 and becomes exactly 1 once the
        // destination is ready, within 800 frames.
        Assert.That(s.DestinationProgress, Is.GreaterThan(0.0).And.LessThan(1.0));
        Assert.That(TickUntil(s, () => Ready(s, SkyCellRole.Destination), max: 800), Is.True);
        Assert.That(s.DestinationProgress, Is.EqualTo(1.0));

        // Takes the last Stats record for sector 3, reading records by index rather than as
        // strings. Its outcome is Ready, with a non-negative cell wait, a positive engine wait and
        // more than one second of build time for the 600-step job.
        var rec = Enumerable.Range(0, s.Stats.RecordCount).Select(i => s.Stats.Record(i))
                            .Last(r => r.Sector == 3);
        Assert.That(rec.Outcome, Is.EqualTo(SkyBuildOutcome.Ready));
        Assert.That(rec.CellWaitSec, Is.GreaterThanOrEqualTo(0));
        Assert.That(rec.EngineWaitSec, Is.GreaterThan(0));
        Assert.That(rec.BuildSec, Is.GreaterThan(1.0));
    }

    // ====================================================================================
    // Вытеснение не строит заново и не держит движки выше предела.
    // ====================================================================================

    [Test]
    public void Eviction_DoesNotCloseAhead_WhenTopologyChangesDuringCompilation()
    {
        // Twelve sectors share sector 1's input and differ only in seed, 1000 plus the sector
        // number, so each has its own hash.
        var inputs = FakeSkyInputSource.Load("perekrestok").Input;
        var source = new FakeSkyInputSource();
        for (var i = 1; i <= 12; i++)
        {
            var input = inputs with { SectorSeed = 1000 + (ulong)i };
            source.SetRaw(i, input, SkyV7InputHash.Of(input));
        }
        var rig = Make(source);
        var s = rig.Store;
        s.Enable();
        var crossroads = SkyCellPolicyTests.T(1, (2, 10f), (3, 20f), (4, 30f));
        var right = SkyCellPolicyTests.T(3, (4, 10f), (5, 20f), (6, 30f));
        s.EnterSector(crossroads);
        Assert.That(TickUntil(s, () => s.InitialPreparation == SkyInitialPreparationState.Ready), Is.True);
        s.Arrive(right);
        Assert.That(TickUntil(s, () => s.InitialPreparation == SkyInitialPreparationState.Ready), Is.True);

        rig.Backend.CompileClock = () => _now;
        rig.Backend.CompileDelaySec = 2.5;
        // With compilation slowed to 2.5 s, arriving in sector 7 opens engines for 7 and 8 within
        // two frames. Sectors 1 to 6 already have engines, which makes eight open.
        s.Arrive(SkyCellPolicyTests.T(7, (8, 10f)));
        Tick(s, 2);
        Assert.That(rig.Backend.OpenEngines, Is.EqualTo(8));

        // Three arrivals without any tick pass through the earlier hubs to sector 9 and its
        // neighbors 10 to 12. Four engines are left open, which leaves room for four new requests.
        s.Arrive(crossroads);
        s.Arrive(right);
        s.Arrive(SkyCellPolicyTests.T(9, (10, 10f), (11, 20f), (12, 30f)));
        Assert.That(rig.Backend.OpenEngines, Is.EqualTo(4),
                    "кэш освободил место четырём новым заявкам");

        // Going back to sector 8 must finish with eight engines opened in total: six for sectors 1
        // to 6, then 7 and 8 once each. So neither 7 nor the engine opened ahead for 8 is opened
        // again after eviction.
        s.Arrive(SkyCellPolicyTests.T(8, (7, 10f)));
        Assert.That(TickUntil(s, () => s.InitialPreparation == SkyInitialPreparationState.Ready),
            Is.True);
        Assert.That(rig.Backend.EnginesOpened, Is.EqualTo(8),
                    "вытеснение не заставляет заново открывать движок впереди");
        s.Disable();
        Assert.That(s.TotalResources().Count, Is.Zero);
    }

    // ====================================================================================
    // Соседи ПЕРЕПОЛНИЛИ бы максимум — открытых движков не больше восьми.
    // ====================================================================================

    [Test]
    public void LongChain_KeepsOpenEnginesWithinTheLimit()
    {
        // Chain(k) links sector k to k-1 and k+1 within 1..14, each at distance 1. For example
        // Chain(1) has only a gate to 2, and Chain(5) has gates to 4 and 6.
        SectorTopology Chain(int k) => SkyCellPolicyTests.T(k,
            Enumerable.Range(k - 1, 3).Where(j => j >= 1 && j <= 14 && j != k)
                      .Select(j => (j, (float)Math.Abs(j - k))).ToArray());
        var inputs = FakeSkyInputSource.Load("perekrestok").Input;
        var source = new FakeSkyInputSource();
        for (var i = 1; i <= 14; i++)
        {
            var input = inputs with { SectorSeed = 1000 + (ulong)i };
            source.SetRaw(i, input, SkyV7InputHash.Of(input));
        }
        var rig = Make(source);
        var s = rig.Store;
        s.Enable();
        s.EnterSector(Chain(1));

        var peak = 0;
        // Walks from sector 1 to 14 one gate at a time. Each destination gets 120 frames to become
        // ready, and the peak number of open engines is tracked on every frame.
        for (var sector = 1; sector < 14; sector++)
        {
            s.SelectGate(sector + 1);
            for (var i = 0; i < 120; i++)
            {
                Tick(s);
                peak = Math.Max(peak, rig.Backend.OpenEngines);
            }
            Assert.That(Ready(s, SkyCellRole.Destination), Is.True, $"сектор {sector + 1}");
            s.Arrive(Chain(sector + 1));
        }
        // The peak never exceeds MaxOpenEngines, while more engines than that are opened over the
        // walk, so eviction must have happened. Disable closes every engine.
        Assert.That(peak, Is.LessThanOrEqualTo(SkyPreparedStore.MaxOpenEngines));
        Assert.That(rig.Backend.EnginesOpened, Is.GreaterThan(SkyPreparedStore.MaxOpenEngines),
                    "вытеснение действительно было");
        s.Disable();
        Assert.That(rig.Backend.OpenEngines, Is.EqualTo(0));
    }

    // ====================================================================================
    // Причина — на отказавшей сборке, до FinishJob и CloseEngine.
    // ====================================================================================

    (Rig Rig, List<string> Lines) FailDestination(string kind, FakeSkyBuildBackend backend)
    {
        // Chooses how sector 2 ("severny"), Crossroads' first destination, fails: at its job, at
        // job start, or at its engine. Trace is subscribed before Enable so that entry lines are
        // captured too. The rig then gets 200 frames after the current sky is ready for the
        // destination to fail.
        if (kind == "job") backend.FailingJobs.Add(Severny);
        else if (kind == "start") backend.FailingStarts.Add(Severny);
        else backend.FailingEngines.Add(Severny);
        var rig = Make(backend: backend);
        var lines = new List<string>();
        rig.Store.Trace += lines.Add;
        rig.Store.Enable();
        rig.Store.EnterSector(SkyCellPolicyTests.Crossroads);
        Assert.That(TickUntil(rig.Store, () => Ready(rig.Store, SkyCellRole.Current)), Is.True,
                    "SETUP: текущее небо готово");
        Tick(rig.Store, 200);
        return (rig, lines);
    }

    /// <summary>
    /// Keeps "build-end " lines whose outcome is Failed or StartFailed. The spaces on both sides
    /// require the outcome to be a whole field followed by more fields.
    /// </summary>
    static List<string> FailedBuildEnds(List<string> lines) => lines.Where(l =>
        l.StartsWith("build-end ")
        && (l.Contains($" outcome={SkyBuildOutcome.Failed} ")
            || l.Contains($" outcome={SkyBuildOutcome.StartFailed} "))).ToList();

    /// <summary>
    /// Returns the text after the single " reason=" field. It asserts that the field appears once
    /// and that the line has no CR or LF. For example "build-end ... reason=start-refused" yields
    /// "start-refused".
    /// </summary>
    static string ReasonOf(string line)
    {
        var at = line.IndexOf(" reason=", StringComparison.Ordinal);
        Assert.That(at, Is.GreaterThanOrEqualTo(0), "нет reason= в строке: " + line);
        Assert.That(line.IndexOf(" reason=", at + 1, StringComparison.Ordinal), Is.LessThan(0),
                    "reason= дважды: " + line);
        Assert.That(line.IndexOfAny(new[] { '\r', '\n' }), Is.LessThan(0),
                    "строка журнала однострочная: " + line);
        return line.Substring(at + " reason=".Length);
    }

    /// <summary>
    /// Each failure kind must give its expected outcome and the diagnosed fake's reason on every
    /// failed build-end line. An engine failure also reports StartFailed, and it emits exactly one
    /// "engine-failed look=... reason=" line with the same reason. The other kinds emit none.
    /// </summary>
    [TestCase("job", SkyBuildOutcome.Failed, "job-failed second line")]
    [TestCase("start", SkyBuildOutcome.StartFailed, "start-refused")]
    [TestCase("engine", SkyBuildOutcome.StartFailed, "engine-failed at Stack")]
    public void FailureTrace_CarriesOneLineReason_ReadBeforeRelease(
        string kind, SkyBuildOutcome outcome, string reason)
    {
        var (rig, lines) = FailDestination(kind, new FakeDiagnosedSkyBuildBackend());
        Assert.That(rig.Store.Policy!.Destination.State, Is.EqualTo(SkyCellState.Failed),
                    "SETUP: назначение отказало");
        var ends = FailedBuildEnds(lines);
        Assert.That(ends, Is.Not.Empty, "SETUP: есть отказавший build-end");
        foreach (var line in ends)
        {
            Assert.That(line, Does.Contain($" outcome={outcome} "));
            Assert.That(ReasonOf(line), Is.EqualTo(reason),
                        "причина прочитана до FinishJob / CloseEngine");
        }
        var engineFailed = lines.Where(l => l.StartsWith("engine-failed ")).ToList();
        if (kind == "engine")
        {
            Assert.That(engineFailed, Has.Count.EqualTo(1));
            Assert.That(engineFailed[0],
                        Does.Match(@"^engine-failed look=\S+ reason="));
            Assert.That(ReasonOf(engineFailed[0]), Is.EqualTo(reason));
        }
        else Assert.That(engineFailed, Is.Empty, "движок не отказывал");
    }

    [TestCase("job")]
    [TestCase("start")]
    [TestCase("engine")]
    public void FailureTrace_WithoutCapability_SaysUnavailable(string kind)
    {
        // The plain fake offers no reason provider, so every failed build-end line and any
        // engine-failed line must say "unavailable". Exactly one engine-failed line is expected,
        // and only in the engine case.
        var (_, lines) = FailDestination(kind, new FakeSkyBuildBackend());
        var ends = FailedBuildEnds(lines);
        Assert.That(ends, Is.Not.Empty, "SETUP: есть отказавший build-end");
        foreach (var line in ends)
            Assert.That(ReasonOf(line), Is.EqualTo("unavailable"));
        foreach (var line in lines.Where(l => l.StartsWith("engine-failed ")))
            Assert.That(ReasonOf(line), Is.EqualTo("unavailable"));
        Assert.That(lines.Count(l => l.StartsWith("engine-failed ")), Is.EqualTo(kind == "engine" ? 1 : 0));
    }

    [TestCase("job")]
    [TestCase("start")]
    [TestCase("engine")]
    public void FailureTrace_ThrowingReasonProvider_DoesNotChangeOutcome(string kind)
    {
        // A plain run serves as the baseline. A provider that throws must turn the reason into
        // "diagnostics-failed:" followed by the exception type name. The destination state,
        // InitialPreparation, running jobs, open engines, engine failures and per-outcome counts
        // must all match the baseline.
        var (plain, _) = FailDestination(kind, new FakeSkyBuildBackend());
        var raising = new FakeDiagnosedSkyBuildBackend { ReasonError = new InvalidOperationException("diagnostics broke") };

        var (rig, lines) = FailDestination(kind, raising);
        Assert.That(raising.JobReasonCalls + raising.EngineReasonCalls, Is.GreaterThan(0),
                    "SETUP: поставщик причины вызван");
        foreach (var line in FailedBuildEnds(lines))
            Assert.That(ReasonOf(line), Is.EqualTo("diagnostics-failed:InvalidOperationException"));
        Assert.That(rig.Store.Policy!.Destination.State, Is.EqualTo(plain.Store.Policy!.Destination.State));
        Assert.That(rig.Store.InitialPreparation, Is.EqualTo(plain.Store.InitialPreparation));
        Assert.That(rig.Backend.RunningJobs, Is.EqualTo(plain.Backend.RunningJobs));
        Assert.That(rig.Backend.OpenEngines, Is.EqualTo(plain.Backend.OpenEngines));
        Assert.That(rig.Store.Stats.EngineFailures, Is.EqualTo(plain.Store.Stats.EngineFailures));
        Assert.That(rig.Store.Stats.Count(SkyBuildOutcome.Failed),
                    Is.EqualTo(plain.Store.Stats.Count(SkyBuildOutcome.Failed)));
        Assert.That(rig.Store.Stats.Count(SkyBuildOutcome.StartFailed),
                    Is.EqualTo(plain.Store.Stats.Count(SkyBuildOutcome.StartFailed)));
        rig.Store.Disable();
        Assert.That(rig.Store.TotalResources().Count, Is.Zero);
    }

    [TestCase("job")]
    [TestCase("start")]
    [TestCase("engine")]
    public void FailureTrace_ReasonEmptyAfterNormalization_SaysUnavailable(string kind)
    {
        // Reasons made only of NUL, or of NUL with CR and LF, are empty once normalized. The
        // provider is called, yet every reason field must read "unavailable".
        var backend = new FakeDiagnosedSkyBuildBackend
        {
            JobReason = "\0",
            StartReason = "\0\r\n",
            EngineReason = "\0",
        };
        var (_, lines) = FailDestination(kind, backend);
        var ends = FailedBuildEnds(lines);
        Assert.That(ends, Is.Not.Empty, "SETUP: есть отказавший build-end");
        Assert.That(backend.JobReasonCalls + backend.EngineReasonCalls, Is.GreaterThan(0),
                    "SETUP: поставщик причины вызван");
        foreach (var line in ends)
            Assert.That(ReasonOf(line), Is.EqualTo("unavailable"));
        foreach (var line in lines.Where(l => l.StartsWith("engine-failed ")))
            Assert.That(ReasonOf(line), Is.EqualTo("unavailable"));
    }

    [Test]
    public void FailureTrace_ThrowingSubscriberOnEngineFailed_DoesNotChangeOutcome()
    {
        // The baseline comes from a plain engine failure. Here a Trace subscriber throws on every
        // engine-failed line. SafeTick counts those exceptions so that ticking continues, and the
        // final state must match the baseline.
        var (plain, _) = FailDestination("engine", new FakeSkyBuildBackend());
        var backend = new FakeDiagnosedSkyBuildBackend();
        backend.FailingEngines.Add(Severny);
        var rig = Make(backend: backend);
        var s = rig.Store;
        var thrown = 0;
        s.Trace += line =>
        {
            if (line.StartsWith("engine-failed "))
                throw new InvalidOperationException("subscriber broke");
        };
        void SafeTick()
        {
            try { Tick(s); }
            catch (InvalidOperationException) { thrown++; }
        }
        s.Enable();
        s.EnterSector(SkyCellPolicyTests.Crossroads);
        // Up to 2000 frames are allowed for the current sky, then 200 more for the destination's
        // engine to fail.
        for (var i = 0; i < 2000 && !Ready(s, SkyCellRole.Current); i++) SafeTick();
        Assert.That(Ready(s, SkyCellRole.Current), Is.True, "SETUP: текущее небо готово");
        for (var i = 0; i < 200; i++) SafeTick();
        Assert.That(thrown, Is.GreaterThan(0), "SETUP: подписчик бросил на engine-failed");
        // Destination state, StartFailed count, engine failures, PendingNeighborPreparationSector,
        // InitialPreparation and open engines must all equal the baseline's. So the subscriber's
        // exception does not cut off the store's own failure handling.
        Assert.That(s.Policy!.Destination.State, Is.EqualTo(plain.Store.Policy!.Destination.State),
                    "BuildFinished(false) вызван");
        Assert.That(s.Policy.Destination.State, Is.EqualTo(SkyCellState.Failed));
        Assert.That(s.Stats.Count(SkyBuildOutcome.StartFailed),
                    Is.EqualTo(plain.Store.Stats.Count(SkyBuildOutcome.StartFailed)),
                    "Record(StartFailed)");
        Assert.That(s.Stats.EngineFailures, Is.EqualTo(plain.Store.Stats.EngineFailures));
        Assert.That(s.PendingNeighborPreparationSector,
                    Is.EqualTo(plain.Store.PendingNeighborPreparationSector), "ячейки очищены");
        Assert.That(s.InitialPreparation, Is.EqualTo(plain.Store.InitialPreparation));
        Assert.That(rig.Backend.OpenEngines, Is.EqualTo(plain.Backend.OpenEngines));
        s.Disable();
        Assert.That(s.TotalResources().Count, Is.Zero);
    }

    [Test]
    public void SuccessTrace_HasNoReason_AndDoesNotAskForIt()
    {
        // Successful outcomes carry no reason and never call the reason providers. Selecting gate
        // 3 then gate 4 mid-build produces both a Cancelled line and a Ready line.
        var backend = new FakeDiagnosedSkyBuildBackend();
        var rig = Make(backend: backend);
        var lines = new List<string>();
        rig.Store.Trace += lines.Add;
        var s = rig.Store;
        s.Enable();
        s.EnterSector(SkyCellPolicyTests.Crossroads);
        Tick(s, 200);
        s.SelectGate(3);
        Assert.That(TickUntil(s, () => backend.RunningJobs > 0), Is.True, "SETUP: сборка идёт");
        s.SelectGate(4);
        Assert.That(TickUntil(s, () => Ready(s, SkyCellRole.Destination)), Is.True,
                    "SETUP: новое назначение готово");

        var ends = lines.Where(l => l.StartsWith("build-end ")).ToList();
        Assert.That(ends.Any(l => l.Contains($" outcome={SkyBuildOutcome.Ready} ")), Is.True,
                    "SETUP: есть Ready");
        Assert.That(ends.Any(l => l.Contains($" outcome={SkyBuildOutcome.Cancelled} ")), Is.True,
                    "SETUP: есть Cancelled");
        Assert.That(ends.Where(l => l.Contains("reason=")), Is.Empty);
        Assert.That(backend.JobReasonCalls + backend.EngineReasonCalls, Is.Zero);

        // A second rig covers the Reused outcome. Sector 5 gets the same "severny" input as sector
        // 2, so switching to it reuses the ready cell, again with no reason and no provider call.
        var twinBackend = new FakeDiagnosedSkyBuildBackend();
        var twin = Make(FakeSkyInputSource.WithNachalo().Set(5, "severny"), backend: twinBackend);
        var twinLines = new List<string>();
        twin.Store.Trace += twinLines.Add;
        twin.Store.Enable();
        twin.Store.EnterSector(SkyCellPolicyTests.T(1, (2, 100f), (5, 200f)));
        Assert.That(TickUntil(twin.Store, () => Ready(twin.Store, SkyCellRole.Destination)),
                    Is.True, "SETUP: назначение готово");
        twin.Store.SelectGate(5);
        Tick(twin.Store, 30);
        var reused = twinLines.Where(l => l.StartsWith("build-end ")
            && l.Contains($" outcome={SkyBuildOutcome.Reused} ")).ToList();
        Assert.That(reused, Is.Not.Empty, "SETUP: есть Reused");
        Assert.That(reused.Where(l => l.Contains("reason=")), Is.Empty);
        Assert.That(twinBackend.JobReasonCalls + twinBackend.EngineReasonCalls, Is.Zero);
    }

    /// <summary>
    /// Holds one store with the backend and source it was built from, so tests can drive the store
    /// and inspect or change the fakes. Make assigns every field before returning the rig.
    /// </summary>
    sealed class Rig
    {
        public SkyPreparedStore Store = null!;
        public FakeSkyBuildBackend Backend = null!;
        public FakeSkyInputSource Source = null!;
    }

    /// <summary>
    /// Adds the ISkyEntryProgramBackend capability to the plain fake. RestrictProgramWork can be
    /// switched on mid-test, and the fleet cold-program test does this.
    /// </summary>
    sealed class RestrictedFleetBackend : FakeSkyBuildBackend, ISkyEntryProgramBackend
    {
        public bool RestrictProgramWork { get; set; }

        /// <summary>
        /// Uses the look key as the program key, so variants that share a look share a program key.
        /// </summary>
        public string ProgramKey(SkyV7EngineParams parameters) => parameters.LookKey;

        /// <summary>
        /// Takes the entry-phase notification and records nothing, so the fleet test's assertions
        /// rest only on RestrictProgramWork and the Tick flags.
        /// </summary>
        public void SetProgramEntryPhase(bool warming, bool stopped)
        {
        }
    }
}
