using NUnit.Framework;
using ALRALOR.Server.Config;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.Math;
using ALRALOR.Shared.PowerThermal;
using ALRALOR.Shared.PowerThermal.Flight;
using ALRALOR.Shared.Tests.ECS;
using ALRALOR.Shared.Tests.PowerThermal.F2Fixture;
using ALRALOR.Shared.Tests.PowerThermal.Qualification;

namespace ALRALOR.Shared.Tests.PowerThermal;

// AC-τ10..τ14 обязательства реакции: остановки с задержкой, автозапуски, без фиктивной работы в
// доке, объявленное неизменно между версиями.

[TestFixture(false)]
[TestFixture(true)]
public sealed class F2ResponseScheduleTests
{
    /// <summary>
    /// Chosen by the two TestFixture attributes, so every test runs twice: true takes the catalog
    /// from a profile directory, false builds it in code. It also changes start temperatures, run
    /// lengths and the log tag.
    /// </summary>
    private readonly bool accepted;

    /// <summary>
    /// NUnit creates one instance per TestFixture argument and passes false and then true. The flag
    /// stays fixed for the life of that instance.
    /// </summary>
    public F2ResponseScheduleTests(bool accepted)
    {
        this.accepted = accepted;
    }

    /// <summary>
    /// Runs before every test. Both loaders run first, so the catalog and preset content exist
    /// before a test touches Catalog or starts a run.
    /// </summary>
    [SetUp]
    public void SetUp()
    {
        ShipCatalogLoader.LoadDirectory(WorldContentTestSetup.DiscoveryRoot);
        // Reads the f1.json preset from configs/ship-presets under the test output directory. The
        // second argument is passed as null.
        FixedShipPresetLoader.LoadFromFile(Path.Combine(AppContext.BaseDirectory, "configs", "ship-presets", "f1.json"), null);
    }

    /// <summary>
    /// Cached per instance, so the accepted and the non-accepted fixture each keep their own
    /// catalog for all their tests.
    /// </summary>
    private F2ShipProfileCatalog? _catalog;
    /// <summary>
    /// The first access decides the source and stores it; later reads reuse it. With accepted set,
    /// profiles load from the directory that F2Thermal034PortTests exposes; otherwise
    /// F2ShipProfilePackageTests builds the catalog.
    /// </summary>
    private F2ShipProfileCatalog Catalog => _catalog ??= accepted
        ? F2ShipProfileLoader.LoadFromDirectory(F2Thermal034PortTests.DirectoryPath)
        : F2ShipProfilePackageTests.Catalog();

    /// <summary>
    /// Returns the package id, revision and hull of the one package entry for this hull, plus an
    /// empty display id. Single throws if the hull is missing or appears twice, so every hull used
    /// here must be listed exactly once.
    /// </summary>
    private static (string Package, int Revision, string Hull, string DisplayId) Entry(string hullId)
    {
        var e = F2ShipProfilePackageTests.Entries().Single(x => x.Hull == hullId);
        return (e.PresetId, e.Revision, e.Hull, "");
    }

    /// <summary>
    /// Case source for the per-hull tests, one case per package entry in entry order.
    /// </summary>
    internal static IEnumerable<string> Hulls =>
        F2ShipProfilePackageTests.Entries().Select(e => e.Hull);

    /// <summary>
    /// Resolves the hull's package and revision for qualification use and returns only its flight
    /// profile. Entry runs twice here, once for each tuple field read.
    /// </summary>
    private F2FlightProfile Flight(string hullId) =>
        Catalog.Resolve(Entry(hullId).Package, Entry(hullId).Revision, hullId, F2ProfileUse.Qualification).Flight;

    /// <summary>
    /// One world tick, 1/30 s. ReserveBoundaryPaid multiplies it by the peak fuel flow to step the
    /// starting fuel by one tick of flow.
    /// </summary>
    private const double Dt = 0.033333333333333333;

    /// <summary>
    /// Ship temperature in kelvin, computed from the run's governor and its ship energy plus
    /// remainder. Tests use it for the temperature history and the rate of change per tick.
    /// </summary>
    private static double ShipK(F2QualificationRun run) => GovernorIntegratorV03.ShipTemperature(
        run.Governor, run.State.shipEnergyJ, run.State.shipEnergyRemainderJ);

    /// <summary>
    /// Gives the test direct access to the announcement ring that the store keeps for this run's
    /// key, for reading announced factors, reasons and reserves.
    /// </summary>
    private static F2AnnouncementRing Ring(F2QualificationRun run) => run.Store.RingForTests(run.Key);

    /// <summary>
    /// Collects the module ids behind the forward, reverse, lateral and yaw channels. Null channels
    /// are skipped, and Distinct keeps a module driving several channels only once, so each module
    /// is checked once per tick.
    /// </summary>
    private static string[] ChannelModules(F2FlightProfile p) => new[] { p.Forward, p.Reverse, p.Lateral, p.Yaw }
        .Where(c => c is not null).Select(c => c!.ModuleId).Distinct().ToArray();

    private static double Applied(F2FlightStepResult r, string moduleId)
    {
        // Single throws unless the step result has exactly one limit for the module.
        GovernorPropulsionLimitV03 limit = r.Limits.Single(x => x.moduleId == moduleId);
        // Fraction of the requested energy the limit allows. For example, capacity 500 J against a
        // request of 1000 J gives 0.5. With no request the result is NaN, which fails both the
        // Is.Zero and the EqualTo(1) checks, so the callers also require that the module asked for
        // energy.
        return limit.requestedJ > 0d ? limit.capacityJ / limit.requestedJ : double.NaN;
    }

    /// <summary>
    /// Pilot input with only the first of the four components at 1.
    /// </summary>
    private static void FullThrust(GameEntity e) => e.SetLastPilotInput(1f, 0f, 0f, 0f);

    /// <summary>
    /// Pilot input with the first, second and fourth components at 1, so more channels draw energy
    /// in the same tick than under FullThrust.
    /// </summary>
    private static void Mixed(GameEntity e) => e.SetLastPilotInput(1f, 1f, 0f, 1f);

    /// <summary>
    /// A failure latched before docking has its stop 30 ticks later. The dock loop then runs 40
    /// world ticks while the core is frozen, so by undocking the announced stop tick has passed in
    /// world time.
    /// </summary>
    [Test]
    public void DockAgesAnnouncementsWithoutWork()
    {
        // AC-τ20: при стоянке объявленное окно стареет по тактам мира, ядро не шагает и работы нет.
        F2QualificationRun run = F2QualificationRun.Start(Catalog, Entry("diesel_pony"), 300d, null, "Normal", false,
            20261025u, null, null, (F2FlightProfile p) => p.WithResponseDelay(30), 0d, 0d);
        // Ten ticks at full thrust before damage, so the failure happens after the ring already
        // holds a normal window.
        run.Run(10, FullThrust);
        const string module = "engine-march";
        var durability = run.Store.DurabilityState(run.Key).Module(module);
        // Queues damage of the module's current R plus half its EmergencyDepthFraction. The
        // following tick is expected to latch a failure from it, as CriticalStopExactlyAfterD
        // asserts with EmergencyStopped.
        run.Store.QueueDamage(run.Key, module,
            durability.R + run.Store.Profile(run.Key).Durability.Module(module).EmergencyDepthFraction / 2d);
        run.Tick(FullThrust); // отказ зафиксирован
        // Snapshot of the schedule taken at world tick 100, before docking. Fuel and the core tick
        // index are recorded next as the baseline that docking must not change.
        F2FlightSchedule before = run.Store.FlightSchedule(run.Key, 100ul);
        double fuel = run.FuelKg;
        double coreTick = run.State.tickIndex;

        // While the docking lock is on, the test drives the world directly with Execute, not
        // through run.Tick.
        run.Entity.AddDockingLock();
        for (uint t = 1; t <= 40; t++)
        {
            run.World.Execute();
            // The schedule is requested at world tick 100 + t, so its base moves one tick per
            // world tick even though the core is not stepping.
            F2FlightSchedule after = run.Store.FlightSchedule(run.Key, 100u + t);
            // Compares all 30 offsets of the delay window on channel index 0 against the pre-dock
            // snapshot at the same absolute tick. Offsets beyond the snapshot's coverage must keep
            // its last value.
            for (uint offset = 1; offset <= 30; offset++)
            {
                Assert.That(after.AvailabilityAt(after.BaseTick + offset, 0),
                    Is.EqualTo(before.AvailabilityAt(after.BaseTick + offset, 0)),
                    "в доке окно стареет по тактам мира и держит последнее значение");
            }
            // The core tick index must not move while docked.
            Assert.That(run.State.tickIndex, Is.EqualTo(coreTick), "ядро не шагает в доке");
            // Exact equality: no fuel may be burned by any simulated work during the 40 docked
            // ticks.
            Assert.That(run.FuelKg, Is.EqualTo(fuel), "в доке нет фиктивной работы");
        }

        // Removing the lock and stepping once must apply a zero limit at once, because the stop's
        // tick fell inside the docked interval.
        run.Entity.RemoveDockingLock();
        run.Tick(FullThrust);
        Assert.That(Applied(run.Last, module), Is.Zero, "при вылете уже наступившая остановка действует сразу");
    }

    [Test]
    public void AutomaticThermalRestartWaitsD()
    {
        // The profile is resolved here only to read the external cooling limit and the ship heat
        // capacity for the start state.
        F2FlightProfile profile = Flight("diesel_pony");
        double externalCooling = profile.GovernorUnsafe.numerical.maxExternalCoolingW.value;
        // Starts the ship at 551 K (energy equals temperature times heat capacity, remainder
        // cleared) with a 3 K target and maximum external cooling. The next assertion expects this
        // start to latch the module hot after one tick.
        F2QualificationRun run = F2QualificationRun.Start(Catalog, Entry("diesel_pony"), 3d, (GovernorStateV03 st) =>
        {
            st.shipEnergyJ = 551d * profile.GovernorUnsafe.ship.heatCapacityJPerK.value;
            st.shipEnergyRemainderJ = 0d;
            return st;
        }, "Normal", false, 20261025u, null, null, (F2FlightProfile p) => p.WithResponseDelay(30), 0d, externalCooling);
        run.Tick(FullThrust);
        const string module = "engine-march";
        Assert.That(run.Store.DurabilityState(run.Key).Module(module).ThermalLatch, Is.EqualTo(F2ThermalLatch.Hot));

        // -1 means the module has not yet become available again after the hot latch.
        long horizon = -1L;
        // The 20000-tick guard bounds the cooling run. If it runs out, the test ends in
        // Assert.Fail.
        for (int guard = 0; guard < 20000; guard++)
        {
            // Core tick index read before stepping, so it names the tick being executed.
            long tick = (long)run.State.tickIndex;
            run.Tick(FullThrust);
            // The first step after which durability reports the module available is taken as the
            // autostart tick.
            if (horizon < 0 && F2ModuleDurability.Available(run.Store.DurabilityState(run.Key).Module(module)))
            {
                horizon = tick; // такт автозапуска
            }
            // The autostart tick and the 29 ticks after it must apply zero power. The first tick
            // at horizon + 30 must apply full power, and the test returns there. Example:
            // autostart at 400 gives zero through 429 and 1 at 430.
            if (horizon < 0 || tick < horizon + 30L)
            {
                Assert.That(Applied(run.Last, module), Is.Zero, "до автозапуска + D мощности нет");
            }
            else
            {
                Assert.That(Applied(run.Last, module), Is.EqualTo(1d).Within(1e-12));
                // Logs the autostart tick, the first powered tick and their difference against the
                // delay of 30.
                TestContext.WriteLine($"[{(accepted ? "accepted.5" : "candidate.2")}] autostart {horizon}, power {tick}, delay {tick - horizon}/{30}");
                return;
            }
        }
        Assert.Fail("автозапуск не завершился в замкнутом прогоне");
    }

    /// <summary>
    /// Two start states: 300 K with 0.01 kg of fuel, and 525 K with 400 kg.
    /// </summary>
    [TestCase(300d, 0.01d)]
    [TestCase(525d, 400d)]
    public void InitialFlightEqualsFirstAppliedTick(double temperatureK, double fuelKg)
    {
        // AC-τ13: первый выданный полёту слепок значим на первом такте, включая запас и q8.
        F2FlightProfile profile = Flight("diesel_pony").WithResponseDelay(30);
        // Sets ship energy from the case temperature and writes the case fuel into resource index
        // 0 before the first step.
        F2QualificationRun run = F2QualificationRun.Start(Catalog, Entry("diesel_pony"), 300d, (GovernorStateV03 st) =>
        {
            st.shipEnergyJ = temperatureK * profile.GovernorUnsafe.ship.heatCapacityJPerK.value;
            st.shipEnergyRemainderJ = 0d;
            st.resourceMassKg[0].massKg = fuelKg;
            return st;
        }, "Normal", false, 20261025u, null, null, (F2FlightProfile p) => p.WithResponseDelay(30), 0d, 0d);
        // The schedule at tick 0 is the initial binding issued before any step. It must already
        // cover the full window of 30 offsets.
        F2FlightSchedule initial = run.Store.FlightSchedule(run.Key, 0ul);
        Assert.That(initial.LastCoveredOffset, Is.EqualTo(30u), "начальная привязка содержит объявленное окно τ");
        run.Tick(FullThrust);
        // The first applied fraction must equal the first issued byte divided by 255. For example,
        // a byte of 255 means 1.0 and a byte of 0 means no power.
        Assert.That(Applied(run.Last, "engine-march"),
            Is.EqualTo(initial.AvailabilityQ8[0] / 255d).Within(1e-12),
            "первый шаг равен уже выданному initial_flight, включая запас и q8");
    }

    [TestCaseSource(nameof(Hulls))]
    public void ReserveBoundaryPaid(string hullId)
    {
        // AC-τ9: ни одного такта, где грант ниже полного запроса, когда объявлено 1 — все τ, оба
        // режима генератора, прямой и смешанный ввод, стартовое топливо рядом с границей запаса.
        F2FlightProfile sample = Flight(hullId);
        // Only the first governor resource is exercised. The ring's reserve and the starting fuel
        // are both expressed for it.
        string resource = sample.GovernorUnsafe.resources[0].id;
        // Peak flow of that resource in kg/s for the profile. The expected reserve scales from it.
        double peak = F2WireAdmission.PeakResourceFlowKgPerS(sample, resource);
        double capacity = sample.GovernorUnsafe.electrical.storage.capacityJ.value;
        string[] energized = ChannelModules(sample);

        int runs = 0, pairs = 0, reserved = 0, violations = 0;
        var notes = new List<string>();
        // 3 delays × 2 generator modes × 2 input styles × 45 start points give the 540 runs
        // asserted at the end.
        foreach (int d in Taus)
        foreach (bool generator in new[] { true, false })
        foreach (bool mixed in new[] { false, true })
        {
            for (int i = 0; i < 45; i++)
            {
                // Expected reserve: d/30 × peak, that is d ticks of 1/30 s at peak flow. For
                // example, a peak of 0.3 kg/s gives 0.15 kg at d = 15 and 0.45 kg at d = 45.
                double baseStart = d / 30d * peak;
                // Start fuel walks from 5 ticks of peak flow below the reserve to 39 ticks above
                // it, one tick of flow per step. Max clamps any negative start to an empty tank.
                double start = baseStart + (i - 5) * peak * Dt;
                F2QualificationRun run = F2QualificationRun.Start(Catalog, Entry(hullId), 300d, (GovernorStateV03 st) =>
                {
                    st.resourceMassKg.Single(r => r.id == resource).massKg = System.Math.Max(0d, start);
                    // With the generator the battery starts half full; without it, full.
                    st.electricalChargeJ = generator ? 0.5d * capacity : capacity;
                    return st;
                }, "Normal", generator, 20261025u, null, null, (F2FlightProfile p) => p.WithResponseDelay(d), 0d, 0d);
                // The ring's reserve must equal baseStart for every start point, so it depends on
                // the delay and peak flow, not on the fuel on board.
                F2AnnouncementRing ring = Ring(run);
                Assert.That(ring.ReserveKg(resource), Is.EqualTo(baseStart).Within(1e-12),
                    "R = τ × наибольший суммарный расход");
                runs++;
                // d + 60 ticks per run covers the whole delay window plus a margin after the
                // reserve boundary.
                for (int t = 0; t < d + 60; t++)
                {
                    long tick = (long)run.State.tickIndex;
                    run.Tick(mixed ? Mixed : FullThrust);
                    F2FlightStepResult last = run.Last;
                    foreach (string module in energized)
                    {
                        // Ticks announced below 1 count as reserve ticks and are not checked. Only
                        // ticks announced as full must be paid in full.
                        if (ring.AnnouncedFactor(tick, module) < 1d)
                        {
                            reserved++;
                            continue;
                        }
                        double demand = last.DemandJ.Single(x => x.id == module).energyJ;
                        double grant = last.Grants.Single(g => g.moduleId == module).grantedJ;
                        pairs++;
                        // Relative tolerance of 1e-9 × max(1, demand). A demand of 5e6 J allows
                        // 5e-3 J of difference; any demand under 1 J allows an absolute 1e-9 J.
                        if (System.Math.Abs(grant - demand) > 1e-9 * System.Math.Max(1d, demand))
                        {
                            violations++;
                            // At most 20 mismatches are kept for the log. The counter still counts
                            // all of them.
                            if (notes.Count < 20)
                            {
                                notes.Add(
                                    $"{hullId} τ={d} gen={generator} mixed={mixed} i={i} tick {tick} {module}: grant {grant:G9} < demand {demand:G9}");
                            }
                        }
                    }
                }
                // Any violation recorded by the qualification run fails the case, and its messages
                // form the failure text.
                Assert.That(run.ViolationCount, Is.Zero, string.Join("; ", run.Violations));
                Assert.That(run.FuelKg, Is.GreaterThanOrEqualTo(0d));
            }
        }
        TestContext.WriteLine(
            $"[{(accepted ? "accepted.5" : "candidate.2")}] {hullId}: runs {runs}, paid ticks×channels {pairs}, reserved {reserved}, violations {violations}");
        foreach (string note in notes) TestContext.WriteLine(note);
        Assert.That(runs, Is.EqualTo(540));
        Assert.That(pairs, Is.GreaterThan(0));
        // At least one tick must be announced as reserve, so the start points really cross the
        // reserve boundary.
        Assert.That(reserved, Is.GreaterThan(0), "часть тактов объявлена 0 (запас)");
        Assert.That(violations, Is.Zero, "объявленный 1 такт оплачен полностью");
    }

    [Test]
    public void AnnouncedImmutableAcrossVersions()
    {
        // AC-τ14: объявленное одного такта в разных версиях окна совпадает побайтно; применённое
        // равно объявленному.
        F2FlightProfile d = Flight("diesel_pony").WithResponseDelay(45);
        double heat = d.GovernorUnsafe.ship.heatCapacityJPerK.value;
        // With accepted set, the ship starts 0.1 K below its upper work temperature under maximum
        // external heating. Otherwise it starts at 496 K with no external heating. Either way the
        // announcement is expected to change as the ship heats up.
        double startK = accepted ? d.GovernorUnsafe.ship.temperatures.workHighK.value - 0.1 : 496d;
        F2QualificationRun run = F2QualificationRun.Start(Catalog, Entry("diesel_pony"), 450d, (GovernorStateV03 st) =>
        {
            st.shipEnergyJ = startK * heat;
            st.shipEnergyRemainderJ = 0d;
            return st;
        }, "Normal", false, 20261025u, null, null, (F2FlightProfile p) => p.WithResponseDelay(45),
            accepted ? d.GovernorUnsafe.numerical.maxExternalHeatingW.value : 0d, 0d);
        F2AnnouncementRing ring = Ring(run);
        string[] energized = ChannelModules(d);

        // One entry per step: the core tick, a map from absolute tick to the four availability
        // bytes, and the last covered offset.
        var windows = new List<(long Tick, Dictionary<long, byte[]> By, uint Last)>();
        int changes = 0, compared = 0;
        byte[]? previous = null;
        // 1500 steps for the accepted fixture and 400 otherwise.
        for (int i = 0; i < (accepted ? 1500 : 400); i++)
        {
            long tick = (long)run.State.tickIndex;
            // The window is requested for world tick `tick - 1`, cast to uint, and must already
            // cover the full 45 offsets on every step, the first included.
            F2FlightSchedule w = run.Store.FlightSchedule(run.Key, (uint)(tick - 1));
            Assert.That(w.LastCoveredOffset, Is.EqualTo(45u), "кольцо заполнено — горизонт D, включая начальную привязку");
            // Expand keys offset 1 to the current core tick, so windows from different steps can
            // be matched by absolute tick.
            windows.Add((tick, Expand(w, tick), w.LastCoveredOffset));
            run.Tick(FullThrust);
            F2FlightStepResult last = run.Last;
            foreach (string module in energized)
            {
                // The announced factor for the tick just executed must equal the applied fraction
                // within 1e-9, for each energized module.
                double announced = ring.AnnouncedFactor(tick, module);
                Assert.That(Applied(last, module), Is.EqualTo(announced).Within(1e-9),
                    $"такт {tick} {module}: применённое = объявленному");
            }
            // Counts steps where the first-slot bytes differ from the previous window. At least
            // two changes show the fixture actually derated.
            if (previous is not null && !previous.SequenceEqual(w.AvailabilityQ8)) changes++;
            previous = w.AvailabilityQ8;
        }
        Assert.That(run.ViolationCount, Is.Zero, string.Join("; ", run.Violations));
        Assert.That(changes, Is.GreaterThanOrEqualTo(2), "фикстура: объявленное менялось (горячее снижение)");

        // По парам версий: общий такт обоих окон — и значение совпало.
        foreach (int lag in new[] { 1, 7, 44 })
        {
            for (int i = 0; i + lag < windows.Count; i++)
            {
                (long ta, Dictionary<long, byte[]> wa, _) = windows[i];
                (long tb, Dictionary<long, byte[]> wb, _) = windows[i + lag];
                foreach (KeyValuePair<long, byte[]> entry in wa)
                {
                    (long read, byte[] value) = entry;
                    // Ticks that the later window does not cover are skipped.
                    if (!wb.TryGetValue(read, out byte[]? later)) continue;
                    compared++;
                    // Both byte arrays must match element for element on every shared tick.
                    Assert.That(later, Is.EqualTo(value),
                        $"версии с тактов {ta} и {tb} расходятся на такте {read}");
                }
            }
        }
        TestContext.WriteLine(
            $"[{(accepted ? "accepted.5" : "candidate.2")}] changes {changes}, versions {windows.Count}, compared ticks {compared}, T end {ShipK(run):F1} K");
        Assert.That(compared, Is.GreaterThan(0));
    }

    /// <summary>
    /// Turns a schedule into absolute tick → bytes, with offset 1 at `next`. For example, next =
    /// 100 with 45 covered offsets gives keys 100 to 144. Each slot is a fresh four-byte buffer
    /// filled by AvailabilityAt.
    /// </summary>
    private static Dictionary<long, byte[]> Expand(F2FlightSchedule s, long next)
    {
        // Полное покрытие окна: слот — значение на такте `base + offset` для `0 < offset ≤ last`.
        var map = new Dictionary<long, byte[]>();
        for (uint offset = 1; offset <= s.LastCoveredOffset; offset++)
        {
            var bytes = new byte[4];
            s.AvailabilityAt(s.BaseTick + offset, bytes);
            map[next + offset - 1L] = bytes;
        }
        return map;
    }

    [Test]
    public void CriticalStopExactlyAfterD()
    {
        // AC-τ10/τ19: отказ зафиксирован в такте причины t0; остановка объявлена на t0 + D; работа
        // идёт до t0 + D; после RESTART мощность возвращается не раньше t1 + D.
        F2QualificationRun run = F2QualificationRun.Start(Catalog, Entry("diesel_pony"), 300d, null, "Normal", false,
            20261025u, null, null, (F2FlightProfile p) => p.WithResponseDelay(30), 0d, 0d);
        // Ring captured before the failure so the announced reasons can be read for absolute ticks
        // later.
        F2AnnouncementRing ring = Ring(run);
        const string module = "engine-march";
        run.Run(10, FullThrust);
        // Read before the cause tick, so t0 is the index of the step in which the failure latches.
        long t0 = (long)run.State.tickIndex;
        var durability = run.Store.DurabilityState(run.Key).Module(module);
        run.Store.QueueDamage(run.Key, module,
            durability.R + run.Store.Profile(run.Key).Durability.Module(module).EmergencyDepthFraction / 2d);
        run.Tick(FullThrust); // такт причины: предел ещё полный, отказ зафиксирован

        // Right after the cause tick the module is already unavailable, while the applied limit is
        // still full.
        Assert.That(F2ModuleDurability.Available(run.Store.DurabilityState(run.Key).Module(module)), Is.False,
            "отказ зафиксирован в такте причины");
        Assert.That(run.Store.DurabilityState(run.Key).Module(module).Durability,
            Is.EqualTo(F2DurabilityStatus.EmergencyStopped));
        Assert.That(Applied(run.Last, module), Is.EqualTo(1d).Within(1e-12), "в такте причины предел ещё полный");
        // For t0 + 1 to t0 + 29 the limit stays full and the module still does positive work.
        for (long t = t0 + 1; t < t0 + 30; t++)
        {
            run.Tick(FullThrust);
            Assert.That(Applied(run.Last, module), Is.EqualTo(1d).Within(1e-12),
                $"такт {t}: мощность не меняется до t0 + D");
            Assert.That(run.Last.ActualJ.Single(x => x.id == module).energyJ, Is.GreaterThan(0d), $"такт {t}: работа идёт");
        }
        // The durability-failure reason must first appear at exactly t0 + 30, not one tick
        // earlier.
        Assert.That(ring.AnnouncedReason(t0 + 30 - 1, module), Is.Not.EqualTo("durability-failure"));
        Assert.That(ring.AnnouncedReason(t0 + 30, module), Is.EqualTo("durability-failure"));
        // Step t0 + 30: the limit drops to zero and the module does no work.
        run.Tick(FullThrust);
        Assert.That(Applied(run.Last, module), Is.Zero, "такт t0 + D: предел 0");
        Assert.That(run.Last.ActualJ.Single(x => x.id == module).energyJ, Is.Zero);

        // Restart request for the failed module with control version 1 and sequence 1. The store
        // must accept it as queued; the extra out value is discarded.
        Assert.That(run.Store.SubmitRestart(new F2ModuleRestartIntent
        {
            SessionGeneration = run.Key.SessionGeneration,
            ShipInstanceId = run.Key.ShipInstanceId,
            ControlVersion = 1,
            ModuleId = module,
            Sequence = 1,
        }, run.Key, 1, out _), Is.EqualTo(F2RestartIntentResult.Queued));
        // Up to 3000 steps waiting for revival. Every step before it, the revival step included,
        // must apply zero. t1 is the tick of the first step after which the module is available,
        // and the loop stops once t1 is set.
        long? t1 = null;
        for (int guard = 0; guard < 3000 && t1 is null; guard++)
        {
            long tick = (long)run.State.tickIndex;
            run.Tick(FullThrust);
            Assert.That(Applied(run.Last, module), Is.Zero, $"такт {tick}: до оживления предел 0");
            if (F2ModuleDurability.Available(run.Store.DurabilityState(run.Key).Module(module))) t1 = tick;
        }
        Assert.That(t1, Is.GreaterThan(0), "RESTART оживил модуль");
        // Ticks t1 + 1 to t1 + 29 stay at zero, and the step at t1 + 30 applies full power. The
        // delay applies to a restart just as it does to the stop.
        for (long t = t1!.Value + 1; t < t1.Value + 30; t++)
        {
            run.Tick(FullThrust);
            Assert.That(Applied(run.Last, module), Is.Zero, $"такт {t}: мощность возвращается не раньше t1 + D");
        }
        run.Tick(FullThrust);
        Assert.That(Applied(run.Last, module), Is.EqualTo(1d).Within(1e-12), "такт t1 + D: предел полный");
        Assert.That(run.ViolationCount, Is.Zero, string.Join("; ", run.Violations));
        TestContext.WriteLine($"[{(accepted ? "accepted.5" : "candidate.2")}] t0 {t0}, t1 {t1}, D {30}");
    }

    [TestCase(true)]
    [TestCase(false)]
    public void CriticalLatchAnnouncedAfterDAndOvershootWithinRate(bool hot)
    {
        // AC-τ10: критическая защёлка фиксируется в такте причины s, остановка объявлена ровно на
        // s + D; перегрев/недобор за это время ≤ скорость × D.
        string reason = hot ? "critical-hot-stop" : "critical-cold-stop";
        (long latch, double rate, double overshoot, string? reasonBefore, string? reasonAt) =
            Latch(hot, window: 30, d: 30);
        // A negative latch tick from Latch means the critical latch never fired within its step
        // budget.
        Assert.That(latch, Is.GreaterThanOrEqualTo(0L), "защёлка сработала");
        // The reason read for s + 29 must differ from the stop reason, and the one for s + 30 must
        // equal it.
        Assert.That(reasonBefore, Is.Not.EqualTo(reason), "до s + D объявление без остановки");
        Assert.That(reasonAt, Is.EqualTo(reason), "остановка объявлена ровно на s + D");

        TestContext.WriteLine(
            $"[{(accepted ? "accepted.5" : "candidate.2")}] {(hot ? "hot" : "cold")}: s {latch}, rate {rate:G6} K/tick, overshoot {overshoot:G6} K ≤ bound {rate * 30d:G6} K");
        // The worst overshoot past the critical bound within the 30 delayed ticks may not exceed
        // the steepest pre-latch rate × 30, plus 1e-9. For example, a rate of 0.02 K/tick bounds
        // the overshoot at 0.6 K.
        Assert.That(overshoot, Is.LessThanOrEqualTo(rate * 30d + 1e-9),
            "весь перегрев/недобор ≤ скорость × τ, без вычитания baseline и добавочных тактов");
    }

    // Прогон до тепловой защёлки с задержкой `d`: наибольшая скорость изменения температуры до
    // защёлки, перегрев/недобор за `window` тактов после неё и причины объявления на s + window − 1
    // и s + window.
    private (long S, double Rate, double Overshoot, string? ReasonBefore, string? ReasonAt) Latch(
        bool hot, int window, int d)
    {
        // Always the same hull and module; only the direction and the delay vary.
        const string module = "engine-march";
        F2FlightProfile profile = Flight("diesel_pony");
        double heat = profile.GovernorUnsafe.ship.heatCapacityJPerK.value;
        ThermalBandsV03 temps = profile.GovernorUnsafe.modules.Single(m => m.id == module).temperatures;
        // Starts 549.5 K when hot or 200.5 K when cold, with a 450 K or 3 K target.
        double startK = hot ? 549.5 : 200.5;
        double target = hot ? 450d : 3d;
        // The hot run uses maximum external heating and the cold run maximum external cooling.
        double limit = hot
            ? profile.GovernorUnsafe.numerical.maxExternalHeatingW.value
            : profile.GovernorUnsafe.numerical.maxExternalCoolingW.value;
        // A delay of 0 or less leaves the profile without a response delay. The external heat
        // source goes into the heating or the cooling slot, depending on direction.
        F2QualificationRun run = F2QualificationRun.Start(Catalog, Entry("diesel_pony"), target, (GovernorStateV03 st) =>
        {
            st.shipEnergyJ = startK * heat;
            st.shipEnergyRemainderJ = 0d;
            return st;
        }, "Normal", false, 20261025u, null, null,
            (F2FlightProfile p) => d > 0 ? p.WithResponseDelay(d) : p, hot ? limit : 0d, hot ? 0d : limit);
        // Nullable read of the ring, so reason reads yield null if the store returns none.
        F2AnnouncementRing? ring = run.Store.RingForTests(run.Key);

        F2ThermalLatch latch = hot ? F2ThermalLatch.Hot : F2ThermalLatch.Cold;
        // The module's own critical bound, high or low, which the overshoot is measured from.
        double boundary = hot ? temps.criticalHighK.value : temps.criticalLowK.value;
        long horizon = -1L;
        double rate = 0d;
        double prev = ShipK(run);
        // The extreme starts at the start temperature, so with no further travel the overshoot is
        // the start's distance from the bound.
        double extreme = startK;
        string? before = null, after = null;
        for (int i = 0; i < 1500; i++)
        {
            long tick = (long)run.State.tickIndex;
            // The hot run drives at full thrust to add heat. The cold run passes no input.
            run.Tick(hot ? (Action<GameEntity>)FullThrust : null);
            double now = ShipK(run);
            if (d > 0)
            {
                // Критическая защита фиксируется в такте причины по температуре после шага.
                if (hot ? now >= boundary : now <= boundary)
                {
                    Assert.That(run.Store.DurabilityState(run.Key).Module(module).ThermalLatch,
                        Is.EqualTo(latch),
                        "критическая защита фиксируется в такте причины, по температуре после шага");
                }
            }
            // The rate is the largest per-tick change before the latch, the latch step included,
            // since the horizon is set only after this update.
            if (horizon < 0)
            {
                rate = System.Math.Max(rate, System.Math.Abs(now - prev));
            }
            prev = now;
            // The first step whose durability shows the matching latch becomes s.
            if (horizon < 0 && run.Store.DurabilityState(run.Key).Module(module).ThermalLatch == latch)
            {
                horizon = tick;
            }
            // The extreme is tracked over steps s to s + window − 1, the ticks during which the
            // stop is still pending.
            if (horizon >= 0 && tick < horizon + window)
            {
                extreme = hot ? System.Math.Max(extreme, now) : System.Math.Min(extreme, now);
            }
            // At step s + window the two reasons are read and the loop ends. That step's
            // temperature has already been used for the rate and the extreme.
            if (horizon >= 0 && tick == horizon + window)
            {
                before = ring?.AnnouncedReason(horizon + window - 1, module);
                after = ring?.AnnouncedReason(horizon + window, module);
                break;
            }
        }
        Assert.That(run.ViolationCount, Is.Zero, string.Join("; ", run.Violations));
        // Positive when the temperature went past the bound. Measured as a distance, so hot and
        // cold compare the same way.
        double overshoot = hot ? extreme - boundary : boundary - extreme;
        return (horizon, rate, overshoot, before, after);
    }

    [Test]
    public void RestoreAppliesDeferredConsequencesImmediately()
    {
        // AC-τ10/τ12: отказ зафиксирован, следствие ещё не наступило; после восстановления из
        // снимка предел 0 сразу, работы нет, объявленное вперёд 0.
        F2QualificationRun run = F2QualificationRun.Start(Catalog, Entry("diesel_pony"), 300d, null, "Normal", false,
            20261025u, null, null, (F2FlightProfile p) => p.WithResponseDelay(30), 0d, 0d);
        run.Run(10, FullThrust);
        const string module = "engine-march";
        var durability = run.Store.DurabilityState(run.Key).Module(module);
        run.Store.QueueDamage(run.Key, module,
            durability.R + run.Store.Profile(run.Key).Durability.Module(module).EmergencyDepthFraction / 2d);
        // Three steps after the damage: the failure is latched, but its zero limit is still 27
        // ticks away.
        run.Run(3, FullThrust); // отказ зафиксирован, следствие (предел 0) ещё не наступило
        Assert.That(F2ModuleDurability.Available(run.Store.DurabilityState(run.Key).Module(module)), Is.False);
        Assert.That(Applied(run.Last, module), Is.EqualTo(1d).Within(1e-12),
            "до восстановления следствие ещё не наступило");

        // The checkpoint is seeded into a fresh store with the same profile. A new world is built
        // at 300 K with no external heat, and a ship with the original config is bound to the same
        // key.
        F2ShipCheckpointV1 snapshot = run.Store.Checkpoint(run.Key);
        var store = new F2ShipRuntimeStore();
        store.SeedFromCheckpoint(run.Key, run.Store.Profile(run.Key), snapshot);
        GameWorld world = F2RealProfileIssue.World(store,
            new GovernorEnvironmentV03 { temperatureK = 300d, externalHeatingW = 0d, externalCoolingW = 0d }, "Normal", 5000f);
        GameEntity ship = F2GameAdapterTests.Ship(world, Vector2.Zero, 1, run.Ship.Config);
        store.Bind(world, ship, run.Key);
        // One Execute produces the first step of the restored ship.
        FullThrust(ship);
        world.Execute();
        F2FlightStepResult r = store.LastStepEvidence(run.Key)!;
        // After the restore the deferred zero limit must already apply on the first step, with no
        // work done and a zero forward byte in the tick 0 window.
        Assert.That(Applied(r, module), Is.Zero, "после восстановления предел 0 сразу");
        Assert.That(r.ActualJ.Single(x => x.id == module).energyJ, Is.Zero, "работы нет");
        Assert.That(store.FlightSchedule(run.Key, 0ul).AvailabilityQ8[F2FlightSchedule.Forward], Is.Zero, "объявленное вперёд 0");
    }

    private static F2FlightProfile Electric(bool withGenerator, double dischargeScale = 1d, double capacityJ = 200e6)
    {
        // Synthetic governor with or without generator, with battery capacity overridden by the
        // argument.
        GovernorProfileV03 g = F2SyntheticFlightProfiles.Governor(new F2SyntheticFlightProfiles.Options { WithGenerator = withGenerator });
        g.electrical.storage.capacityJ = F2SyntheticFlightProfiles.S(capacityJ, "J");
        // Rated power of lateral and yaw at 1.25 × each plus avionics. The discharge ceiling is
        // this sum times dischargeScale. For example, lateral and yaw at 1 MW and avionics at 0.1
        // MW give 2.6 MW, and scale 0.9 gives 2.34 MW.
        double driveW = F2SyntheticFlightProfiles.RatedW("prop-lateral") * 1.25 + F2SyntheticFlightProfiles.RatedW("prop-yaw") * 1.25
                      + F2SyntheticFlightProfiles.RatedW("svc-avionics");
        g.electrical.storage.maxDischargeW = F2SyntheticFlightProfiles.S(driveW * dischargeScale, "W");
        // Four propulsion channels, fuel-main as the resource, avionics as a service load, and
        // synthetic durability. A generator dispatch is added only when requested.
        return F2FlightProfile.Create(g, "synthetic:f2-game-adapter/fixture (synthetic electric, AC-τ9)",
            new F2PropulsionChannel("prop-forward", F2SyntheticFlightProfiles.RatedW("prop-forward")),
            new F2PropulsionChannel("prop-reverse", F2SyntheticFlightProfiles.RatedW("prop-reverse")),
            new F2PropulsionChannel("prop-lateral", F2SyntheticFlightProfiles.RatedW("prop-lateral")),
            new F2PropulsionChannel("prop-yaw", F2SyntheticFlightProfiles.RatedW("prop-yaw")),
            new[] { "fuel-main" },
            new[] { new ModuleRequestV03 { id = "svc-avionics", requestedW = F2SyntheticFlightProfiles.RatedW("svc-avionics") } },
            F2SyntheticFlightProfiles.Durability(g, null),
            withGenerator ? new F2GeneratorDispatch("generator", 0.9, 1d, 0.2) : null,
            new F2SyntheticFlightProfiles.Options().Hangar, null, 0);
    }

    [Test]
    public void ChargeReservePaid()
    {
        // Запас заряда при τ 30: (а) заряд выше запаса доходит до R_e — объявлено 0, объявленный 1
        // оплачен из заряда; (б) пустой заряд — 0 с первого такта; (в) источник на защёлке поднимает
        // заряд — объявление возвращается к 1.
        Assert.DoesNotThrow(() => F2WireAdmission.Check(Electric(withGenerator: false, capacityJ: 200e6)),
            "потолок разряда = сумма отборов — допуск");
        F2FlightRefusalException refused = Assert.Throws<F2FlightRefusalException>(() =>
            F2WireAdmission.Check(Electric(withGenerator: false, dischargeScale: 0.9, capacityJ: 200e6)))!;
        Assert.That(refused.Code, Is.EqualTo(F2WireAdmission.Code));
        Assert.That(refused.Message, Does.Contain("разряда"));

        F2FlightProfile a = Electric(withGenerator: false, capacityJ: 200e6).WithResponseDelay(30);
        // Peak electric draw of the profile. Each scenario asserts that the ring's charge reserve
        // equals this figure at a 30-tick delay.
        double reserve = F2WireAdmission.PeakElectricDrawW(a);
        string[] electric = { "prop-lateral", "prop-yaw" };
        var notes = new List<string>();
        // Starts with the reserve plus 40/30 of it, that is 40 more ticks at peak draw if the
        // reserve is 30 ticks' worth. For example, a reserve of 3e6 J gives a start of 7e6 J.
        Scenario(a, reserve + 40d * reserve / 30d, latched: false, ticks: 150, out int aPaid, out int aReserved, out int aViol, out _, notes.Add);
        TestContext.WriteLine($"[{(accepted ? "accepted.5" : "candidate.2")}] (а) paid {aPaid}, reserved {aReserved}, violations {aViol}; {string.Join("; ", notes.Take(5))}");
        Assert.That(aPaid, Is.GreaterThan(0));
        Assert.That(aReserved, Is.GreaterThan(0), "заряд дошёл до R_e — объявлено 0");
        Assert.That(aViol, Is.Zero, "объявленный 1 такт оплачен из заряда");

        // (б) пустой заряд — объявление 0 с первого такта.
        Scenario(a, 0d, latched: false, ticks: 60, out int bPaid, out int bReserved, out int bViol, out _);
        TestContext.WriteLine($"[{(accepted ? "accepted.5" : "candidate.2")}] (б) paid {bPaid}, reserved {bReserved}, violations {bViol}");
        Assert.That(bPaid, Is.Zero, "пустой заряд — 0 с первого такта");
        Assert.That(bViol, Is.Zero);

        // (в) источник на защёлке поднимает заряд выше R_e + τ × наибольшая мощность заряда.
        F2FlightProfile c = Electric(withGenerator: true, dischargeScale: 1d, capacityJ: 200e6).WithResponseDelay(30);
        Scenario(c, 0d, latched: true, ticks: 900, out int cPaid, out int cReserved, out int cViol, out int cRet, notes.Add);
        TestContext.WriteLine($"[{(accepted ? "accepted.5" : "candidate.2")}] (в) paid {cPaid}, reserved {cReserved}, violations {cViol}, returns {cRet}");
        Assert.That(cRet, Is.GreaterThan(0), "источник поднял заряд выше R_e + τ × наибольшая мощность заряда — объявлено 1");
        Assert.That(cPaid, Is.GreaterThan(0));
        Assert.That(cViol, Is.Zero);

        // Local function that captures reserve and the two electric module ids from the enclosing
        // test. Each call builds its own store, world and ship.
        void Scenario(F2FlightProfile p, double chargeJ, bool latched, int ticks,
            out int paid, out int reserved, out int violations, out int returned, Action<string>? note = null)
        {
            // The world steps at 1/30 s. The state is seeded with the given charge and 400 kg of
            // fuel, and the adapter state carries the generator latch before Bind.
            var store = new F2ShipRuntimeStore();
            GameWorld world = F2GameAdapterTests.World(F2GameAdapterTests.Options(store), 1f / 30f);
            GameEntity e = F2GameAdapterTests.Ship(world, Vector2.Zero, 1, null);
            F2RuntimeKey key = F2GameAdapterTests.KeyA;
            GovernorStateV03 state = F2SyntheticFlightProfiles.InitialState(p.GovernorUnsafe,
                new F2SyntheticFlightProfiles.Options { ChargeJ = chargeJ, FuelKg = 400d });
            F2AdapterStateV1 adapterState = F2AdapterStateV1.Initial(p.Revision);
            adapterState.GeneratorLatched = latched;
            store.Seed(key, p, state, adapterState, null);
            store.Bind(world, e, key);
            F2AnnouncementRing ring = store.RingForTests(key);
            Assert.That(ring.ReserveChargeJ, Is.EqualTo(reserve).Within(1e-6));

            paid = 0;
            reserved = 0;
            violations = 0;
            returned = 0;
            // Set on any reserve tick and cleared by the next paid tick, which counts one return.
            // The flag is shared by both modules within a tick.
            bool pin = false;
            for (int i = 0; i < ticks; i++)
            {
                long tick = (long)store.Snapshot(key).tickIndex;
                // Same input every tick: second and fourth components at 1.
                e.SetLastPilotInput(0f, 1f, 0f, 1f);
                world.Execute();
                F2FlightStepResult r = store.LastStepEvidence(key)!;
                // The charge may never drop below zero on any step.
                Assert.That(store.Snapshot(key).electricalChargeJ, Is.GreaterThanOrEqualTo(0d), "заряд ≥ 0");
                foreach (string m in electric)
                {
                    if (ring.AnnouncedFactor(tick, m) < 1d)
                    {
                        reserved++;
                        // Every tick announced below 1 must carry the reserve reason, not a
                        // thermal or durability one.
                        Assert.That(ring.AnnouncedReason(tick, m), Is.EqualTo(F2AnnouncementRing.ReasonReserve));
                        pin = true;
                        continue;
                    }
                    if (pin) { returned++; pin = false; }
                    double demand = r.DemandJ.Single(x => x.id == m).energyJ;
                    double grant = r.Grants.Single(g => g.moduleId == m).grantedJ;
                    paid++;
                    // Same relative 1e-9 tolerance as ReserveBoundaryPaid. The charge is added to
                    // the note to show how close it was to the reserve.
                    if (System.Math.Abs(grant - demand) > 1e-9 * System.Math.Max(1d, demand))
                    {
                        violations++;
                        note?.Invoke($"tick {tick} {m}: grant {grant:G9} < demand {demand:G9}, charge {store.Snapshot(key).electricalChargeJ:G9}");
                    }
                }
            }
        }
    }

    private static (F2FlightProfile, GovernorStateV03, F2ModuleDurabilityStateV1) Synthetic(
        int d, double shipK, bool military = false, bool differentBands = false)
    {
        // Synthetic governor without generator, shared by the ring-level tests below.
        GovernorProfileV03 g = F2SyntheticFlightProfiles.Governor(new F2SyntheticFlightProfiles.Options { WithGenerator = false });
        // Moves prop-yaw to its own bands: 670 to 740 K critical, 690 to 720 K work, restart at
        // 680 and 730 K. At 681 K yaw then derates on the cold side while the other modules keep
        // their own bands.
        if (differentBands)
        {
            ThermalBandsV03 yaw = g.modules.Single(m => m.id == "prop-yaw").temperatures;
            yaw.criticalLowK = F2SyntheticFlightProfiles.S(670d, "K");
            yaw.workLowK = F2SyntheticFlightProfiles.S(690d, "K");
            yaw.workHighK = F2SyntheticFlightProfiles.S(720d, "K");
            yaw.criticalHighK = F2SyntheticFlightProfiles.S(740d, "K");
            yaw.restartColdK = F2SyntheticFlightProfiles.S(680d, "K");
            yaw.restartHotK = F2SyntheticFlightProfiles.S(730d, "K");
        }
        // Military class with Combat allowed, needed by the mode switch test.
        if (military)
        {
            g.ship.@class = "Military";
            g.modes.allowed = new[] { "Normal", "Combat" };
        }
        // Profile with four channels and avionics, and no generator dispatch. The delay d is
        // applied last.
        F2FlightProfile profile = F2FlightProfile.Create(g, "synthetic:f2-game-adapter/fixture (synthetic ring)",
            new F2PropulsionChannel("prop-forward", F2SyntheticFlightProfiles.RatedW("prop-forward")),
            new F2PropulsionChannel("prop-reverse", F2SyntheticFlightProfiles.RatedW("prop-reverse")),
            new F2PropulsionChannel("prop-lateral", F2SyntheticFlightProfiles.RatedW("prop-lateral")),
            new F2PropulsionChannel("prop-yaw", F2SyntheticFlightProfiles.RatedW("prop-yaw")),
            new[] { "fuel-main" },
            new[] { new ModuleRequestV03 { id = "svc-avionics", requestedW = F2SyntheticFlightProfiles.RatedW("svc-avionics") } },
            F2SyntheticFlightProfiles.Durability(g, null),
            null, new F2SyntheticFlightProfiles.Options().Hangar, null, 0).WithResponseDelay(d);
        GovernorStateV03 state = F2SyntheticFlightProfiles.InitialState(g,
            new F2SyntheticFlightProfiles.Options { ShipTemperatureK = shipK, WithGenerator = false });
        // State is passed by ref, so the tuple returns the state as left by Durable together with
        // its durability.
        F2ModuleDurabilityStateV1 durability = F2SyntheticFlightProfiles.Durable(profile, ref state);
        return (profile, state, durability);
    }

    private static GovernorStateV03 At(GovernorStateV03 template, double shipK, long tickIndex)
    {
        // Works on a copy so the template stays untouched. Energy is shipK × 2e8 with the
        // remainder cleared, and the tick index is set to the requested tick.
        GovernorStateV03 state = GovernorSchemaV03.Copy(template);
        state.shipEnergyJ = shipK * 2e8;
        state.shipEnergyRemainderJ = 0d;
        state.tickIndex = (ulong)tickIndex;
        return state;
    }

    [Test]
    public void ZoneEdgeFollowsEachModulesOwnBranch()
    {
        // Край зоны у каждого модуля — по своей ветви: prop-forward по горячей, prop-yaw (свои пояса)
        // по холодной; объявленное не выше канона.
        (F2FlightProfile p0, GovernorStateV03 s0, F2ModuleDurabilityStateV1 d0) = Synthetic(
            30, 681d, differentBands: true);
        // Reset at 681 K on tick 0, then a half-δ step announced on tick 1. With D = 30 that
        // announcement lands on tick 30, where prop-forward takes the upper zone edge and
        // prop-yaw, with its shifted bands, the lower one.
        var ring = new F2AnnouncementRing(p0);
        ring.Reset(At(s0, 681d, 0), d0, "Normal", Env);
        ring.Announce(At(s0, 681 + 0.5 * ring.DeltaK, 1), d0, "Normal", Env);
        Assert.That(ring.ThermalTemperatureK(30, "prop-forward"), Is.EqualTo(681 + ring.ZoneK).Within(1e-9));
        Assert.That(ring.ThermalTemperatureK(30, "prop-yaw"), Is.EqualTo(681 - ring.ZoneK).Within(1e-9));

        // At the stepped temperature, neither module may be announced above its canonical thermal
        // factor.
        foreach (string id in new[] { "prop-forward", "prop-yaw" })
        {
            ModuleProfileV03 module = p0.GovernorUnsafe.modules.Single(x => x.id == id);
            double canon = GovernorModesV03.ThermalFactor(p0.GovernorUnsafe, "Normal", module, 681 + 0.5 * ring.DeltaK).factor;
            Assert.That(ring.AnnouncedFactor(30, id), Is.LessThanOrEqualTo(canon));
        }
    }

    [Test]
    public void EncoderCapsRecordsAndShortensHorizon()
    {
        // Много изменений подряд: не больше 10 записей, горизонт окна укорачивается до такта перед
        // 11-м изменением; кодек круглый.
        (F2FlightProfile p0, GovernorStateV03 s0, F2ModuleDurabilityStateV1 d0) = Synthetic(45, 300d);
        var ring = new F2AnnouncementRing(p0);
        ring.Reset(At(s0, 300, 0), d0, "Normal", Env);
        // Ticks 1 to 5 stay at 300 K, ticks 6 to 17 climb 681 to 692 K one kelvin per tick, then
        // hold at 692 K. That gives a long run of consecutive changes inside one window.
        for (int i = 0; i < 50; i++)
        {
            double k = i < 5 ? 300 : i <= 16 ? 681 + (i - 5) : 692;
            ring.Announce(At(s0, k, i + 1), d0, "Normal", Env);
        }
        // With D = 45, offset 1 of this window is tick 50, announced on tick 6 at 681 K. Under the
        // forward factor (700 − T)/20 asserted in ExactValuesOutsideDeltaDomain, that is (700 −
        // 681)/20 = 0.95.
        F2FlightSchedule window = ring.Window(49, 50);
        TestContext.WriteLine($"[{(accepted ? "accepted.5" : "candidate.2")}] records {window.RecordOffsets.Length} offsets [{string.Join(",", window.RecordOffsets)}], lastCovered {window.LastCoveredOffset}");
        Assert.That(window.AvailabilityQ8[F2FlightSchedule.Forward], Is.EqualTo(F2FlightSchedule.ToQ8(0.95)));
        Assert.That(window.RecordOffsets.Length, Is.EqualTo(F2FlightSchedule.MaxRecords), "не больше 10 записей");
        // Changes at offsets 2 to 11 fill the 10 records. The 11th change at offset 12 cuts
        // coverage back to offset 11.
        byte[] expected = Enumerable.Range(2, F2FlightSchedule.MaxRecords).Select(o => (byte)o).ToArray();
        Assert.That(window.RecordOffsets, Is.EqualTo(expected));
        Assert.That(window.LastCoveredOffset, Is.EqualTo(11u), "последний покрытый такт — перед 11-м изменением");

        // Only the change records are encoded, each record of fixed size.
        byte[] bytes = F2FlightScheduleCodec.EncodeChanges(window);
        Assert.That(bytes.Length, Is.EqualTo(F2FlightSchedule.MaxRecords * F2FlightSchedule.RecordBytes));
        // Decodes the packed first-slot bytes with the change records, the coverage, the base tick
        // and a delay of 45. Each covered offset must read back the ring's factor within 1e-6.
        Assert.That(F2FlightScheduleCodec.TryDecode(F2FlightScheduleCodec.PackQ8(window.AvailabilityQ8),
            bytes, 0, window.LastCoveredOffset, window.BaseTick, 45u, out F2FlightSchedule? decoded), Is.True);
        for (uint offset = 1; offset <= window.LastCoveredOffset; offset++)
        {
            Assert.That(decoded!.AvailabilityAt(window.BaseTick + offset, F2FlightSchedule.Forward),
                Is.EqualTo(ring.AnnouncedFactor(50 + offset - 1, "prop-forward")).Within(1e-6f),
                "окно = кольцу на покрытых тактах");
        }
    }

    [Test]
    public void ExactValuesOutsideDeltaDomain()
    {
        // AC-τ6: шаг больше δ и точки вне области δ объявлены точными температурами; шаг ≤ δ в
        // области — край зоны T_q + ΔT, объявленное — f_T края с q8 внутрь.
        (F2FlightProfile p0, GovernorStateV03 s0, F2ModuleDurabilityStateV1 d0) = Synthetic(45, 300d);
        var ring = new F2AnnouncementRing(p0);
        double delta = ring.DeltaK;
        double zone = ring.ZoneK;
        // δ must match the admission code's per-tick temperature bound for this profile.
        Assert.That(delta, Is.EqualTo(F2WireAdmission.TickDeltaK(p0)).Within(1e-15),
            "δ — граница изменения температуры за такт профиля (общий код)");
        // ΔT = max(1 K, 45δ/3). For example, δ = 0.05 K gives 0.75, raised to 1 K, and δ = 0.1 K
        // gives 1.5 K.
        Assert.That(zone, Is.EqualTo(System.Math.Max(1d, 45d * delta / 3d)).Within(1e-12), "ΔT = max(1 К, D × δ / 3)");
        TestContext.WriteLine($"[{(accepted ? "accepted.5" : "candidate.2")}] δ {delta:G6} K/tick, ΔT {zone} K");

        ring.Reset(At(s0, 300, 0), d0, "Normal", Env);
        // A 381 K jump is larger than δ, so tick 1 is announced at exactly 681 K and lands at
        // offset 45.
        ring.Announce(At(s0, 681, 1), d0, "Normal", Env);
        Assert.That(ring.ThermalTemperatureK(45, "prop-forward"), Is.EqualTo(681).Within(1e-12), "шаг > δ — точно");
        // A half-δ step inside the region is announced at the zone edge 681 + ΔT. Its factor is
        // (700 − edge)/20, rounded down onto the 1/255 grid.
        ring.Announce(At(s0, 681 + 0.5 * delta, 2), d0, "Normal", Env);
        Assert.That(ring.ThermalTemperatureK(46, "prop-forward"), Is.EqualTo(681 + zone).Within(1e-9), "шаг ≤ δ в области — край зоны T_q + ΔT");
        double announced = ring.AnnouncedFactor(46, "prop-forward");
        Assert.That(announced, Is.EqualTo(F2FlightSchedule.ToQ8((700d - (681d + zone)) / 20d) / 255d).Within(1e-12));

        // A further 2δ step exceeds δ, so the exact temperature is used even though it lies inside
        // the zone.
        double stepped = 681 + 0.5 * delta + 2 * delta;
        ring.Announce(At(s0, stepped, 3), d0, "Normal", Env);
        Assert.That(ring.ThermalTemperatureK(47, "prop-forward"), Is.EqualTo(stepped).Within(1e-9), "шаг 2δ > δ — точно, хотя внутри зоны");

        // The test expects 99.95 K to lie outside the δ region, so even a half-δ step there is
        // announced exactly rather than at the zone edge.
        ring.Announce(At(s0, 99.95, 4), d0, "Normal", Env);
        ring.Announce(At(s0, 99.95 - 0.5 * delta, 5), d0, "Normal", Env);
        Assert.That(ring.ThermalTemperatureK(49, "prop-forward"), Is.EqualTo(99.95 - 0.5 * delta).Within(1e-9), "вне области δ — точно, не T_q − ΔT");
    }

    [Test]
    public void Q8RoundsDownAtZoneEdge()
    {
        // Край зоны, объявленный f_T, округляется внутрь (AC-τ6): f_T края × 255 = 127.7, объявлено 127.
        (F2FlightProfile p0, GovernorStateV03 s0, F2ModuleDurabilityStateV1 d0) = Synthetic(45, 300d);
        var ring = new F2AnnouncementRing(p0);
        // The edge temperature is placed one ΔT above the announced base, so the half-δ step lands
        // on exactly this edge at tick 46.
        const double edge = 689.9843137254902;
        double tq = edge - ring.ZoneK;
        ring.Reset(At(s0, 300, 0), d0, "Normal", Env);
        ring.Announce(At(s0, tq, 1), d0, "Normal", Env);
        ring.Announce(At(s0, tq + 0.5 * ring.DeltaK, 2), d0, "Normal", Env);
        Assert.That(ring.ThermalTemperatureK(46, "prop-forward"), Is.EqualTo(edge).Within(1e-9), "край зоны");
        double canon = GovernorModesV03.ThermalFactor(p0.GovernorUnsafe, "Normal",
            p0.GovernorUnsafe.modules.Single(m => m.id == "prop-forward"), edge).factor;
        // The canonical factor × 255 is 127.7 here. Rounding to the nearest value would give 128
        // and announce more than the canonical factor, so the asserted 127 shows rounding down.
        Assert.That(canon * 255d, Is.EqualTo(127.7).Within(1e-6));
        Assert.That(ring.AnnouncedFactor(46, "prop-forward"), Is.LessThanOrEqualTo(canon), "объявленное ≤ f_T края");
        Assert.That(ring.AnnouncedFactor(46, "prop-forward") * 255d, Is.EqualTo(127).Within(1e-9));
    }

    [Test]
    public void ModeSwitchReannounces()
    {
        // AC-τ16: переключение режима Normal ↔ Combat переобъявляет окно с такта команды, история
        // температур прежняя.
        (F2FlightProfile p0, GovernorStateV03 s0, F2ModuleDurabilityStateV1 d0) = Synthetic(30, 690d, military: true);
        var ring = new F2AnnouncementRing(p0);
        GovernorStateV03 state = At(s0, 690d, 0);
        ring.Reset(state, d0, "Normal", Env);
        ring.Announce(At(s0, 690d, 1), d0, "Normal", Env);
        // Indexed 1 to 30 by tick. Index 0 is unused.
        var before = new double[31];
        for (long t = 1; t <= 30; t++)
        {
            before[t] = ring.AnnouncedFactor(t, "prop-forward");
            // At 690 K the Normal announcement derates. With the forward formula, (700 − 690)/20 =
            // 0.5, whether announced exactly or at the zone edge.
            Assert.That(before[t], Is.InRange(0.3, 0.6), "Normal: горячее снижение (690 К, точно или край зоны)");
        }
        // Calling Current with Combat on tick 1 re-announces the whole window. The next loop reads
        // 1 for every tick 1 to 30, and the byte at the window start becomes 255.
        Assert.That(ring.Current(1, At(s0, 690d, 1), d0, "Combat", Env)["prop-forward"].factor, Is.EqualTo(1d).Within(1e-12), "такт команды — уже новый режим");
        for (long t = 1; t <= 30; t++)
        {
            Assert.That(ring.AnnouncedFactor(t, "prop-forward"), Is.EqualTo(1d).Within(1e-12), $"такт {t}: переобъявлено");
        }
        Assert.That(ring.Window(0, 1).AvailabilityQ8[F2FlightSchedule.Forward], Is.EqualTo(255));
        // Switching back to Normal rebuilds the window from the same temperature history, so every
        // tick returns to its earlier value.
        Assert.That(ring.Current(1, At(s0, 690d, 1), d0, "Normal", Env)["prop-forward"].factor, Is.EqualTo(before[1]).Within(1e-12), "обратно — та же история температур, прежний режим");
        for (long t = 1; t <= 30; t++)
        {
            Assert.That(ring.AnnouncedFactor(t, "prop-forward"), Is.EqualTo(before[t]).Within(1e-12), $"такт {t}: прежнее значение");
        }
    }

    // AC-τ9: применённое никогда не выше канонического f_T по задержанной истории температуры,
    // режима, доступности модулей и запаса; отклонение вниз ограничено зоной и шагом q8; в рабочем
    // диапазоне применённое ровно 1.
    [TestCaseSource(nameof(Hulls))]
    public void AppliedNeverAboveFT(string hullId)
    {
        // Both directions are run for every delay in Taus.
        F2FlightProfile p = Flight(hullId);
        GovernorProfileV03 g = p.GovernorUnsafe;
        double heat = g.ship.heatCapacityJPerK.value;
        string[] energized = ChannelModules(p);

        foreach (int d in Taus)
        foreach (bool hot in new[] { true, false })
        {
            // Accepted: 0.1 K inside the ship's work band, under maximum heating when hot.
            // Otherwise 496 K or 246 K with no heating. Targets are 450 K or 3 K.
            double startK = accepted ? (hot ? g.ship.temperatures.workHighK.value - 0.1 : g.ship.temperatures.workLowK.value - 0.1)
                : (hot ? 496 : 246);
            double target = hot ? 450 : 3;
            double externalHeatingW = accepted && hot ? g.numerical.maxExternalHeatingW.value : 0d;
            F2QualificationRun run = F2QualificationRun.Start(Catalog, Entry(hullId), target, (GovernorStateV03 st) =>
            {
                st.shipEnergyJ = startK * heat;
                st.shipEnergyRemainderJ = 0d;
                return st;
            }, "Normal", false, 20261025u, null, null, (F2FlightProfile f) => f.WithResponseDelay(d),
                externalHeatingW, 0d);
            F2AnnouncementRing ring = Ring(run);
            string resource = g.resources[0].id;

            // История по тактам: итоговая температура, режим, доступность модулей и запас ресурса.
            var temps = new Dictionary<long, double>();
            var mode = new Dictionary<long, string>();
            var avail = new Dictionary<long, Dictionary<string, bool>>();
            var reserved = new Dictionary<long, bool>();         // AC-τ17: запас по ресурсу такта

            // The starting tick is recorded too, so the first delayed comparison has history to
            // read.
            temps[(long)run.State.tickIndex] = ShipK(run);
            mode[(long)run.State.tickIndex] = GovernorModesV03.Resolve(g, run.State, "Normal", ShipK(run), target).effectiveMode;
            avail[(long)run.State.tickIndex] = energized.ToDictionary(m => m,
                m => F2ModuleDurability.Available(run.Store.DurabilityState(run.Key).Module(m)));
            reserved[(long)run.State.tickIndex] = run.FuelKg <= ring.ReserveKg(resource);
            double worstSlack = 0d, worstBound = 0d;
            int inWork = 0, derated = 0;
            for (int t = 0; t < (accepted ? 1500 : 400); t++)
            {
                long stepNow = (long)run.State.tickIndex;
                run.Tick(FullThrust);
                long next = (long)run.State.tickIndex;
                temps[next] = ShipK(run);
                mode[next] = GovernorModesV03.Resolve(g, run.State, "Normal", ShipK(run), target).effectiveMode;
                avail[next] = energized.ToDictionary(m => m,
                    m => F2ModuleDurability.Available(run.Store.DurabilityState(run.Key).Module(m)));
                // Sticky: once fuel touches the reserve, every later tick counts as reserved.
                reserved[next] = reserved[stepNow] ||
                    run.FuelKg <= ring.ReserveKg(resource);
                // The tick whose recorded state governs step stepNow under delay d. For example, d
                // = 30 and stepNow = 100 give 71. Steps with no history at that tick are skipped.
                long slant = stepNow - d + 1;
                if (!temps.ContainsKey(slant)) continue;
                double slantK = temps[slant];
                foreach (string module in energized)
                {
                    ModuleProfileV03 m = g.modules.Single(mm => mm.id == module);
                    ThermalBandsV03 b = m.temperatures;
                    // Canonical factor: the thermal factor for that tick's mode and temperature,
                    // zeroed if the module was unavailable or the fuel was at the reserve.
                    double canon = GovernorModesV03.ThermalFactor(g, mode[slant], m, slantK).factor *
                        (avail[slant][module] ? 1 : 0) * (reserved[slant] ? 0 : 1);
                    double applied = Applied(run.Last, module);
                    // Factor lost per kelvin on the side where the temperature lies, zero inside
                    // the work band. For example, work high 680 K and critical high 700 K give
                    // 1/20 per kelvin.
                    double slope = slantK > b.workHighK.value
                        ? 1d / (b.criticalHighK.value - b.workHighK.value)
                        : slantK < b.workLowK.value ? 1d / (b.workLowK.value - b.criticalLowK.value) : 0d;
                    // Allowed shortfall: two zone widths along that slope plus one quantization
                    // step. For example, a slope of 0.05 and ΔT = 1 K give 0.1 + 1/255.
                    double bound = 2d * slope * ring.ZoneK + 1d / 255d;
                    double slack = canon - applied;
                    worstSlack = System.Math.Max(worstSlack, slack);
                    worstBound = System.Math.Max(worstBound, bound);
                    // Applied may exceed canonical only by rounding noise, and may fall short only
                    // by up to the bound.
                    Assert.That(slack, Is.GreaterThanOrEqualTo(-1e-9),
                        $"{hullId} τ={d} {(hot ? "hot" : "cold")} такт {stepNow} {module}: применённое {applied:G9} выше канона {canon:G9} (T {slantK:F3} K)");
                    Assert.That(slack, Is.LessThanOrEqualTo(bound + 1e-9),
                        $"{hullId} τ={d} {(hot ? "hot" : "cold")} такт {stepNow} {module}: отклонение вниз {slack:G6} больше предела {bound:G6}");
                    // Inside the work band, with the module available and no reserve, exactly full
                    // power. Otherwise, ticks with a canonical factor below 1 count as derated.
                    if (slantK >= b.workLowK.value && slantK <= b.workHighK.value && avail[slant][module] && !reserved[slant])
                    {
                        inWork++;
                        Assert.That(applied, Is.EqualTo(1d).Within(1e-12), $"{hullId} τ={d} такт {stepNow} {module}: в рабочем диапазоне ровно 1");
                    }
                    else if (canon < 1d) derated++;
                }
            }
            Assert.That(run.ViolationCount, Is.Zero, string.Join("; ", run.Violations));
            // Each direction and delay must cover both work-band ticks and derated ticks.
            Assert.That(inWork, Is.GreaterThan(0), "фикстура проходит рабочий диапазон");
            Assert.That(derated, Is.GreaterThan(0), "фикстура проходит ветвь снижения");
            TestContext.WriteLine(
                $"[{(accepted ? "accepted.5" : "candidate.2")}] {hullId} τ={d} {(hot ? "hot" : "cold")}: worst f−applied {worstSlack:G6}, bound {worstBound:G6}, in-work ticks {inWork}, derated {derated}, ΔT {ring.ZoneK} K, T end {ShipK(run):F1} K");
        }
    }

    /// <summary>
    /// Delays shared by the reserve and the f_T tests.
    /// </summary>
    private static readonly int[] Taus = { 15, 30, 45 };

    /// <summary>
    /// Environment built once and passed to every direct ring Reset, Announce and Current call in
    /// the synthetic tests.
    /// </summary>
    private static readonly GovernorEnvironmentV03 Env = F2SyntheticFlightProfiles.Environment();
}
