/*
 * Exercises SkyRuntimeDriver over a recipe store and a fake build backend, with a clock and frame
 * counter that the tests advance themselves. Each test feeds wire inputs and own descriptions into
 * the store and calls Synchronize with a sector topology. It then ticks frames and checks what the
 * driver's Prepared set reports and how many jobs the backend started. SetUp rebuilds the store,
 * backend and driver for every test, and TearDown disposes whichever driver is current at the end.
 * The last test checks the neighbour runtime factory across pairs of platform and selection
 * instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NUnit.Framework;
using ALRALOR.Shared.Sky.V7.Cells;
using ALRALOR.Shared.Sky.V7.Delivery;
using ALRALOR.Shared.Sky.V7.Runtime;

namespace ALRALOR.Shared.Tests.Sky.V7.Runtime
{
    [TestFixture]
    public sealed partial class SkyRuntimeDriverTests
    {
        private SkyV7RecipeStore source;
        private FakeSkyBuildBackend backend;
        private SkyRuntimeDriver driver;
        /// <summary>
        /// Clock read by the driver through the lambda given in SetUp; Frames moves it forward.
        /// </summary>
        private double now;
        /// <summary>
        /// Pre-incremented before every Tick, so frame ids passed to the driver rise strictly from
        /// 1.
        /// </summary>
        private int frameId;
        /// <summary>
        /// Sink for the driver's log lines; the list is readonly and reused, so SetUp clears it
        /// rather than replacing it.
        /// </summary>
        private readonly List<string> log = new List<string>();

        /// <summary>
        /// Sector 1 with gates to sectors 2, 3 and 4 at distances 10, 20 and 30; every access
        /// builds a fresh topology.
        /// </summary>
        private static SectorTopology Hub =>
            new SectorTopology(1, new[] { new SkyGate(2, 10f), new SkyGate(3, 20f), new SkyGate(4, 30f) });

        /// <summary>
        /// A leaf has one gate, back to hub sector 1 at distance 10.
        /// </summary>
        private static SectorTopology Leaf(int sector) => new SectorTopology(sector, new[] { new SkyGate(1, 10f) });

        [SetUp]
        public void SetUp()
        {
            source = new SkyV7RecipeStore();
            backend = new FakeSkyBuildBackend(); now = 0; frameId = 0; log.Clear();
            // The lambda captures the field, so later changes to now are seen by the driver
            // without rebuilding it.
            driver = new SkyRuntimeDriver(source, backend, new SkyStoreSettings { Size = 1024 }, () => now, log.Add);
        }

        [TearDown]
        public void TearDown() => driver.Dispose();

        private void Inputs(int sector = 1, string session = "s")
        {
            // Index i holds the wire of sector i + 1, which is why wires[sector - 1] picks the
            // current sector's wire.
            var wires = new[]
            {
                SkyV7InputSourceTests.Wire(1, "perekrestok"), SkyV7InputSourceTests.Wire(2, "severny"),
                SkyV7InputSourceTests.Wire(3, "tianya"), SkyV7InputSourceTests.Wire(4, "bridgeport"),
            };
            source.AcceptInputs(session, sector, wires);
            source.AcceptOwnDescription(session, sector, wires[sector - 1].Binding);
        }

        /// <summary>
        /// With the default of 120 frames at 1/60 s each, now advances by two seconds while every
        /// Tick reports a 16.7 ms delta.
        /// </summary>
        private void Frames(int count = 120)
        {
            for (var i = 0; i < count; i++)
            {
                now += 1.0 / 60.0;
                driver.Tick(++frameId, 16.7f);
            }
        }

        /// <summary>
        /// Passes straight through to the positional Synchronize overload.
        /// </summary>
        private bool SectorPreparation(SectorTopology topology, int selection, SkyCellHold holds, int preparation)
            => driver.Synchronize(topology, selection, holds, preparation);

        private static SkyCellHold CellHolds(SkyCellPolicy policy, int cell) => policy.HoldsFor(cell);

        [Category("LeftOut")]
        [Test, TestCase(1), TestCase(2), TestCase(3), TestCase(4)]
        public void DemoEntryPreparesEveryAuthorizedSectorOnceWithoutAddingGates(int current)
        {
            // Four resident cells are enough to hold all four sectors at once.
            backend.RequestedResidentCells = 4;
            var wires = new[]
            {
                SkyV7InputSourceTests.Wire(1, "perekrestok"), SkyV7InputSourceTests.Wire(2, "severny"),
                SkyV7InputSourceTests.Wire(3, "tianya"), SkyV7InputSourceTests.Wire(4, "bridgeport"),
            };
            // Standing in the hub, the store gets every wire; in a leaf it gets only its own wire
            // and the hub's.
            var topology = current == 1 ? Hub : Leaf(current);
            source.AcceptOwnDescription("s", current, wires[current - 1].Binding);
            source.AcceptInputs("s", current, current == 1 ? wires : new[] { wires[current - 1], wires[0] });
            Assert.That(source.AcceptDemoInputs("s", current, wires), Is.True);
            Assert.That(driver.Synchronize(topology, prepareDemo: true), Is.True);

            var previous = 0;
            // Bounded at 500 frames so a stalled driver fails the count check below instead of
            // hanging.
            for (var frame = 0; frame < 500 && previous < 4; frame++)
            {
                driver.Tick(++frameId, 16.7f, gpuBudgetMs: 12f, initialWorldEntryHeld: true);
                var ready = driver.Prepared.DemoReadyCount(out _);
                // The ready count may rise by at most one per frame, and at most one backend job
                // may run at a time; a passing run reads 0, 1, 2, 3, 4.
                Assert.That(ready, Is.InRange(previous, previous + 1));
                Assert.That(backend.RunningJobs, Is.LessThanOrEqualTo(1));
                // The first cell to become ready must be the current sector.
                if (ready == 1) Assert.That(driver.IsConfirmedReady(current), Is.True);
                previous = ready;
            }
            Assert.That(previous, Is.EqualTo(4));
            Assert.That(backend.JobsStarted, Is.EqualTo(4));
            Assert.That(driver.Prepared.Policy!.TopologyNeighborCount, Is.EqualTo(topology.GatesByDistance.Count));
            foreach (var record in wires)
            {
                Assert.That(driver.Prepared.TryGetReady(record.SectorId, out var cell), Is.True);
                Assert.That(source.ResolveDemo(record.SectorId).Confirms(driver.Prepared.ContentOf(cell)!.Value),
                            Is.True);
                // Gate views are expected only for sectors the topology links to, even though all
                // four cells are ready.
                Assert.That(driver.Prepared.Policy.GateViewReady(record.SectorId),
                            Is.EqualTo(topology.HasNeighbor(record.SectorId)));
                // For example, with current sector 2, sectors 3 and 4 are not neighbours; they get
                // demo cells but no regular input and no confirmed readiness.
                if (record.SectorId != current && !topology.HasNeighbor(record.SectorId))
                {
                    Assert.That(source.TryGetInput(record.SectorId, out _), Is.False);
                    Assert.That(driver.IsConfirmedReady(record.SectorId), Is.False);
                }
            }
            // Resubmitting identical demo inputs and resynchronizing must not start a fifth job.
            source.AcceptDemoInputs("s", current, wires);
            driver.Synchronize(topology, prepareDemo: true);
            driver.Tick(++frameId, 16.7f, gpuBudgetMs: 12f, initialWorldEntryHeld: true);
            Assert.That(backend.JobsStarted, Is.EqualTo(4));
        }

        [Category("LeftOut")]
        [Test]
        public void ChangedRemoteRecipeReusesThreeResidentCellsAndRebuildsOnlyChangedKey()
        {
            backend.RequestedResidentCells = 4;
            var wires = new[]
            {
                SkyV7InputSourceTests.Wire(1, "perekrestok"), SkyV7InputSourceTests.Wire(2, "severny"),
                SkyV7InputSourceTests.Wire(3, "tianya"), SkyV7InputSourceTests.Wire(4, "bridgeport"),
            };
            var topology = Leaf(3);
            source.AcceptOwnDescription("s", 3, wires[2].Binding);
            source.AcceptInputs("s", 3, new[] { wires[0], wires[2] });
            source.AcceptDemoInputs("s", 3, wires);
            driver.Synchronize(topology, prepareDemo: true);
            for (var i = 0; i < 500; i++)
                driver.Tick(++frameId, 16.7f, gpuBudgetMs: 12f, initialWorldEntryHeld: true);
            Assert.That(driver.Prepared.DemoReadyCount(out _), Is.EqualTo(4));
            // Only sector 2's wire changes, so only its recipe key differs from the built one.
            wires[1] = SkyV7InputSourceTests.Wire(2, "bridgeport");
            source.AcceptDemoInputs("s", 3, wires);
            driver.Synchronize(topology, prepareDemo: true);
            // Right after the change, three cells stay ready and the changed one, sector 2, is the
            // first pending sector.
            Assert.That(driver.Prepared.DemoReadyCount(out var pending), Is.EqualTo(3));
            Assert.That(pending, Is.EqualTo(2));
            for (var i = 0; i < 500; i++)
                driver.Tick(++frameId, 16.7f, gpuBudgetMs: 12f, initialWorldEntryHeld: true);
            Assert.That(driver.Prepared.DemoReadyCount(out _), Is.EqualTo(4));
            // Four initial builds plus one rebuild for sector 2 give five jobs.
            Assert.That(backend.JobsStarted, Is.EqualTo(5));
        }

        [Category("LeftOut")]
        [Test, TestCase(2, true), TestCase(4, false)]
        public void IneligibleOrOffDemoRetainsLeafWorkingSet(int cells, bool enabled)
        {
            // Case (2, true) offers too few cells for four demo sectors, and case (4, false) turns
            // the demo off; either way only the leaf's two sectors, 3 and 1, are built.
            backend.RequestedResidentCells = cells;
            var wires = new[]
            {
                SkyV7InputSourceTests.Wire(1, "perekrestok"), SkyV7InputSourceTests.Wire(2, "severny"),
                SkyV7InputSourceTests.Wire(3, "tianya"), SkyV7InputSourceTests.Wire(4, "bridgeport"),
            };
            source.AcceptOwnDescription("s", 3, wires[2].Binding);
            source.AcceptInputs("s", 3, new[] { wires[0], wires[2] });
            source.AcceptDemoInputs("s", 3, wires);
            driver.Synchronize(Leaf(3), prepareDemo: enabled);
            Frames();
            Assert.That(driver.Prepared.DemoSectors, Is.Empty);
            Assert.That(backend.JobsStarted, Is.EqualTo(2));
        }

        [Category("LeftOut")]
        [Test]
        public void OffAfterMigration_ColdNeighbourRetainsLegacyEntryProgramRestriction()
        {
            // Disposes the driver from SetUp before swapping the backend; TearDown then disposes
            // the replacement.
            driver.Dispose();
            backend = new FakeWebGlSkyBuildBackend
            {
                RestrictProgramWorkToInitialEntry = true,
                InitialEntryBurstEnabled = true,
            };
            driver = new SkyRuntimeDriver(source, backend, new SkyStoreSettings { Size = 1024 }, () => now, log.Add);
            var hubWire = SkyV7InputSourceTests.Wire(1, "perekrestok");
            var leafWire = SkyV7InputSourceTests.Wire(3, "tianya");
            source.AcceptOwnDescription("s", 3, leafWire.Binding);
            source.AcceptInputs("s", 3, new[] { leafWire, hubWire });

            // First entry from leaf 3, which makes hub sector 1 ready during the initial world
            // entry.
            Assert.That(driver.Synchronize(Leaf(3)), Is.True);
            for (var i = 0; i < 100; i++)
                driver.Tick(++frameId, 16.7f, gpuBudgetMs: 12f, initialWorldEntryHeld: true);
            Assert.That(driver.Prepared.TryGetReady(1, out _), Is.True);

            // Inputs() places session "s" in sector 1 with all four wires, and sector 2 is passed
            // as the selection.
            Inputs();
            Assert.That(driver.Synchronize(Hub, 2), Is.True);
            TickWebGlFlightUntilReady(2);
            // Sector 2 is a cold neighbour reached after the first entry, and the test expects it
            // to stay not ready under the restricting backend.
            Assert.That(driver.Prepared.TryGetReady(2, out _), Is.False,
                        "OFF сохраняет допуск точной программы только при начальном прогреве.");
        }

        [Test]
        public void NeighbourRoute_SwitchesAreIndependentAndOffDoesNotCreateAnExecutor()
        {
            // Executor handed back by the factory lambda in the pairs expected to turn the runtime
            // on.
            var gpu = new ControlledNeighbourExecutor();

            // With selection None the factory must return null without calling the executor
            // lambda, which throws if it is invoked.
            Assert.That(SkyNeighbourRuntime.CreateForPlatform(SkyClientPlatform.WebGl,
                                                             SkyNeighbourPlatforms.None,
                                                             source, () => throw new InvalidOperationException(
                                                                 "OFF requested the ON executor"),
                                                             new SkyStoreSettings(), () => now, log.Add), Is.Null);
            // A runtime is produced only when the client platform matches the selected platform;
            // every mismatched pair here returns null.
            Assert.That(Create(SkyClientPlatform.Mac, SkyNeighbourPlatforms.Windows), Is.Null);
            Assert.That(Create(SkyClientPlatform.Windows, SkyNeighbourPlatforms.WebGl), Is.Null);
            Assert.That(Create(SkyClientPlatform.WebGl, SkyNeighbourPlatforms.Mac), Is.Null);
            Assert.That(Create(SkyClientPlatform.Mac, SkyNeighbourPlatforms.Mac), Is.Not.Null);
            Assert.That(Create(SkyClientPlatform.Windows, SkyNeighbourPlatforms.Windows), Is.Not.Null);
            Assert.That(Create(SkyClientPlatform.WebGl, SkyNeighbourPlatforms.WebGl), Is.Not.Null);
            // The WebGl ON case must also report itself in the log.
            Assert.That(log, Has.Some.Contains("platform=WebGl mode=ON"));

            // Shares the fixture's store, clock and log across every call.
            SkyNeighbourRuntime Create(SkyClientPlatform platform, SkyNeighbourPlatforms selection)
                => SkyNeighbourRuntime.CreateForPlatform(platform, selection, source, () => gpu,
                                                        new SkyStoreSettings(), () => now, log.Add);
        }
    }
}
