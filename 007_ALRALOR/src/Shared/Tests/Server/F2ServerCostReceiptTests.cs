/*
 * Measures the server cost of F2 flight availability for each fixture and can write the results as
 * a JSON receipt. For every fixture, the test first times 2000 builds of the schedule proto,
 * adding a readout on every fifth build, and checks that building makes no kernel probes. It then
 * runs 300 flight steps and times F2FlightAvailability.Compute after each one, comparing the
 * thread's allocations with the kernel's own byte counter. SetUp loads the ship catalog and
 * presets that the fixtures read, and TearDown resets them. Results collect in flags and rows, and
 * the hard asserts on build time and full-stock share run only after all fixtures.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using NUnit.Framework;
using ALRALOR.Server.Config;
using ALRALOR.Shared.ECS.Systems;
using ALRALOR.Shared.Network;
using ALRALOR.Shared.Physics;
using ALRALOR.Shared.PowerThermal;
using ALRALOR.Shared.PowerThermal.Flight;
using ALRALOR.Shared.Proto;
using ALRALOR.Shared.Ships;
using ALRALOR.Shared.Tests.Network;
using ALRALOR.Shared.Tests.PowerThermal;
using ALRALOR.Shared.Tests.PowerThermal.Qualification;

namespace ALRALOR.Shared.Tests.Server;

using Math = System.Math;

/// <summary>
/// Счёт F2 по цене сервера (AC-E′10):
/// <br/>1) <b>цена сборки пакета доступности</b> — F2FlightSchedule → F2FlightScheduleProto, раз в пять сборок
/// ещё и F2ShipReadoutProto; в среднем ≤ 5 мкс, вызовов ядра при сборке — 0;
/// <br/>2) <b>цена F2FlightAvailability.Compute относительно F2FlightStep.Step</b> — при полных запасах доля
/// ≤ 20 %, при дефиците топлива — только предупреждение;
/// <br/>3) <b>аллокации обёртки вокруг ядра</b> — 0 байт за такт, цена ядра на пробу печатается отдельно.
/// При <c>U2_F2_WRITE_RECEIPT=1</c> квитанция пишется в <c>f2-cost.json</c>.
/// </summary>
[TestFixture]
public sealed class F2ServerCostReceiptTests
{
    [SetUp]
    public void SetUp()
    {
        // Fixtures read the ship catalog and the fixed presets, so both must be loaded before any
        // fixture is built.
        ShipCatalogLoader.LoadDirectory(WorldContentTestSetup.DiscoveryRoot);
        FixedShipPresetLoader.LoadFromFile(Path.Combine(AppContext.BaseDirectory, "configs", "ship-presets", "f1.json"));
    }

    [TearDown]
    public void TearDown()
    {
        // Both catalogs are static, so their content would otherwise carry over into the next
        // test.
        ShipCatalog.Reset();
        FixedShipPresets.Reset();
    }

    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true
    };

    /// <summary>
    /// Converts Stopwatch ticks to microseconds; for example, at a 10 MHz frequency, 25 ticks give
    /// 25·1e6/1e7 = 2.5 µs.
    /// </summary>
    private static double Us(long ticks) => ticks * 1e6 / Stopwatch.Frequency;

    /// <summary>
    /// Returns the upper median: with an even count it takes the element at Count/2, so [1,2,3,9]
    /// gives 3, not 2.5; an empty list throws.
    /// </summary>
    private static double Median(List<double> xs)
    {
        var s = xs.OrderBy(x => x).ToList();
        return s[s.Count / 2];
    }

    /// <summary>Фикстуры: сетевые якоря (<c>/start</c>, <c>/stopped-restart-queued</c>) с полными запасами и
    /// профили каталога, у которых масса каждого ресурса сведена к одному из четырёх уровней дефицита.</summary>
    private static IEnumerable<(string Name, string Mode, Network.F2AnchorFixtures.Fixture F)> Fixtures()
    {
        // Only anchors that have package bytes and end in /start or /stopped-restart-queued are
        // used, and these become the full-stock rows.
        foreach (var f in F2AnchorFixtures.All().Where(x => x.PackageBytes != null && (x.Name.EndsWith("/start") || x.Name.EndsWith("/stopped-restart-queued"))))
            yield return (f.Name, "full", f);
        var catalog = F2ShipProfilePackageTests.Catalog();
        foreach (var (presetId, revision, hullId, file) in F2ShipProfilePackageTests.Entries())
        foreach (var fuel in new[] { 0.1, 0.01, 0.001, 0.0001 })
        {
            // Each catalog entry is started from its profile file's sha256, and the callback sets
            // every resource mass to the current fuel level, so each entry yields four deficit
            // fixtures.
            var run = F2QualificationRun.Start(catalog, (presetId, revision, hullId, F2ShipProfileCatalog.Sha256(File.ReadAllBytes(Path.Combine(F2ShipProfilePackageTests.ProfilesDir, file)))), 300.0, g =>
            {
                foreach (var r in g.resourceMassKg)
                    r.massKg = fuel;
                return g;
            });
            var name = $"{hullId}/fuel-{fuel.ToString(CultureInfo.InvariantCulture)}";
            // Profile comes from the run's store by the run's key, which is the same lookup the
            // test repeats before stepping.
            yield return (name, "deficit", new Network.F2AnchorFixtures.Fixture
            {
                Name = name, Store = run.Store, Key = run.Key, Entity = run.Entity, World = run.World, Profile = run.Store.Profile(run.Key)
            });
        }
    }

    /// <summary>AC-E′10 — сборка доступности ≤ 5 мкс в среднем на клиента за такт, доля доступности от шага
    /// ≤ 20 % при полных запасах, 0 аллокаций обёртки за такт.</summary>
    [Test]
    public void BuildAndAvailabilityCostReceipt()
    {
        // The flags start true and are ANDed per fixture, so one bad fixture makes the final
        // verdict false without stopping the loop.
        var rows = new List<object>();
        var withinBuild = true;
        var withinAvailability = true;
        var softFull = true;
        // Keeps the deficit shares only to list them in the warning text.
        var softShares = new List<double>();
        foreach (var (name, mode, f) in Fixtures())
        {
            var sw = new List<double>();
            // ProbeCount is a static counter, and building the wire schedule and readout must
            // leave it unchanged.
            long probes0 = F2FlightAvailability.ProbeCount;
            for (var i = 0; i < 2000; i++)
            {
                var t0 = Stopwatch.GetTimestamp();
                var sched = F2FlightWire.Schedule(F2FlightSchedule.Flat(1000, f.Store.Availability(f.Key)));
                // The readout is built on iterations 0, 5, 10, and so on, so 400 of the 2000 timed
                // builds include it.
                F2ShipReadoutProto? ro = i % 5 == 0 ? F2FlightWire.Readout(f.Store.Readout(f.Key, 1761500000000L, 1000UL)) : null;
                sw.Add(Us(Stopwatch.GetTimestamp() - t0));
                // A null result aborts the test outright instead of being counted as a fast build.
                if (sched == null || (i % 5 == 0 && ro == null)) throw new InvalidOperationException();
            }
            Assert.That(F2FlightAvailability.ProbeCount, Is.EqualTo(probes0), $"{f.Name}: вызовов ядра при сборке — 0");

            // Цена шага и доступности на такт.
            var profile = f.Store.Profile(f.Key);
            // The state and input are built once and never updated, so all 300 steps measure the
            // same tick from the same starting point.
            var state = new F2FlightState
            {
                ShipInstanceId = f.Key.ShipInstanceId,
                Governor = f.Store.Snapshot(f.Key),
                Kinematics = default(ShipKinematicState),
                MassKg = f.Entity.mass.Mass_kg,
                InertiaKgm2 = f.Entity.mass.Inertia_kgm2,
                Adapter = f.Store.AdapterState(f.Key),
                Durability = f.Store.DurabilityState(f.Key)
            };
            var input = new F2FlightStepInput
            {
                Profile = profile,
                State = state,
                ExpectedShipInstanceId = f.Key.ShipInstanceId,
                Pilot = F2FlightInputs.Pilot(1f, 0.3f, 0f, YawCommandKind.TorqueFraction, 0.2f, true, false),
                Ttx = F2FlightInputs.Ttx(f.Entity.shipConfig.Config, state.MassKg, state.InertiaKgm2, CargoMassSystem.DryPlusCargoKg(f.Entity)),
                CPrime = f.World.SpeedOfLight,
                DeltaTime = 1f / 30f,
                Environment = f.World.F2Adapter!.Environment,
                RequestedMode = "Normal"
            };

            var stepUs = new List<double>();
            var fwdUs = new List<double>();
            var allocBytes = new List<long>();
            var kernelPerProbe = new List<long>();
            var wrapErr = new List<long>();
            // The same four-element array is passed to every Compute call.
            var fwdc = new double[4];
            long probes0_ = F2FlightAvailability.ProbeCount;
            long joint0_ = F2FlightAvailability.JointFastPathCount;
            for (var _i = 0; _i < 300; _i++)
            {
                var t1 = Stopwatch.GetTimestamp();
                var step = F2FlightStep.Step(input);
                stepUs.Add(Us(Stopwatch.GetTimestamp() - t1));
                var demand = step.DemandJ.ToDictionary(d => d.id, d => d.energyJ);
                // A module counts as fuel-starved when its grant falls more than 1e-9 J short of
                // its demand; a grant for a module id missing from DemandJ would throw here.
                var fuelStarved = step.Grants.Any(g => g.grantedJ < demand[g.moduleId] - 1e-9);
                var governor = step.Next.Governor;
                // All baselines are taken right before Compute, so only its probes, kernel bytes,
                // thread allocations and time fall inside the measured window.
                long pc0 = F2FlightAvailability.ProbeCount, jp0 = F2FlightAvailability.KernelAllocatedBytes, jb0 = GC.GetAllocatedBytesForCurrentThread(), jt0 = Stopwatch.GetTimestamp();
                F2FlightAvailability.Compute(profile, governor,
                    true, step.Next.Adapter, input.Environment, "Normal",
                    step.DemandJ, fuelStarved, fwdc);
                var t3 = Stopwatch.GetTimestamp();
                long jAlloc = GC.GetAllocatedBytesForCurrentThread() - jb0, jk = F2FlightAvailability.KernelAllocatedBytes - jp0;
                fwdUs.Add(Us(t3 - jt0));
                // The first 50 iterations are warm-up and stay out of the allocation samples; the
                // timing medians below drop the same 50.
                if (_i >= 50)
                {
                    allocBytes.Add(jAlloc);
                    // Kernel bytes are divided by the probes made in this call, and Math.Max
                    // avoids division by zero when Compute made no probe.
                    kernelPerProbe.Add(jk / Math.Max(1L, F2FlightAvailability.ProbeCount - pc0));
                    // Wrapper bytes are thread bytes minus kernel bytes; for example, 480 against
                    // 480 gives 0, which the assert requires for every sample.
                    wrapErr.Add(jAlloc - jk);
                }
            }

            var kernelMedian = kernelPerProbe.OrderBy(x => x).ElementAt(kernelPerProbe.Count / 2);
            TestContext.WriteLine($"{name}: wrapper bytes max {wrapErr.Max()} nonzero {wrapErr.Count(x => x != 0)}/{wrapErr.Count} at [{string.Join(",", wrapErr.Select((b, j) => (b, j)).Where(x => x.b != 0).Select(x => $"{x.j}:{x.b}"))}]; kernel median {kernelMedian} B/probe (min {kernelPerProbe.Min()}, max {kernelPerProbe.Max()})");
            Assert.That(wrapErr, Is.All.EqualTo(0), $"{name}: 0 аллокаций обёртки за такт (ядро — общий код, его цена отдельно: {kernelMedian} Б/проба)");

            // The counters span 300 steps and 300 Compute calls, so each of those counts as one
            // call; for example, 450 probes give 0.75 per call.
            var probesPerCall = (F2FlightAvailability.ProbeCount - probes0_) / 600.0;
            var jointPerCall = (F2FlightAvailability.JointFastPathCount - joint0_) / 600.0;
            // The build mean skips the first 200 of 2000 samples, while the row's build median
            // uses all of them.
            var build = sw.Skip(200).Average();
            var stepMedian = Median(stepUs.Skip(50).ToList());
            var availabilityMedian = Median(fwdUs.Skip(50).ToList());
            var share = availabilityMedian / stepMedian;
            // Here availability is first subtracted from the step; for example, 10 µs against 40
            // µs gives a share of 0.25 and a share without probes of 10/30 ≈ 0.33, and the 1e-9
            // floor avoids division by zero.
            var shareWithoutProbes = availabilityMedian / Math.Max(1e-9, stepMedian - availabilityMedian);
            withinBuild &= build <= 5.0;
            // Full-stock fixtures feed the hard 20 % limit, while deficit fixtures feed softFull,
            // which only leads to a warning.
            if (mode == "full")
            {
                withinAvailability &= share <= 0.2;
            }
            else
            {
                softFull &= share <= 0.2;
                softShares.Add(share);
            }
            // Full-stock fixtures may average at most one probe per call, and deficit fixtures up
            // to four.
            Assert.That(probesPerCall, Is.LessThanOrEqualTo(mode == "full" ? 1.0 : 4.0).Within(1e-9), $"{name}: проб на вызов [{mode}]");
            var allocPerCall = allocBytes.OrderBy(x => x).ElementAt(allocBytes.Count / 2);
            rows.Add(new
            {
                name,
                mode,
                buildMeanUs = build,
                buildMedianUs = Median(sw),
                stepMedianUs = stepMedian,
                availabilityMedianUs = availabilityMedian,
                availabilityShare = share,
                availabilityShareWithoutProbes = shareWithoutProbes,
                probesPerCall,
                jointPerCall,
                allocPerCallBytes = allocPerCall,
                kernelBytesPerProbe = kernelMedian,
                wrapperMaxBytes = wrapErr.Max()
            });
            TestContext.WriteLine($"{name} [{mode}]: build mean {build:F2} us, step median {stepMedian:F1} us (with probes), availability median {availabilityMedian:F1} us ({share:P0} of step, {shareWithoutProbes:P0} of step without probes), probes/call {probesPerCall:F2}, joint {jointPerCall:F2}, alloc/call {allocPerCall} B (kernel {kernelMedian} B/probe, wrapper max {wrapErr.Max()} B)");
        }

        var bundle = new
        {
            unit = "microseconds",
            w_build_us = 5,
            w_share = 0.2,
            withinBuild,
            withinAvailability,
            softFull,
            rows
        };
        var receipt = Path.Combine(SectorTestPaths.RepoRoot(), "docs/baselines/2026-10-28-f2-protocol-prediction", "f2-cost.json");
        // The receipt is written only when the variable equals exactly "1"; otherwise the test
        // only measures and asserts.
        if (Environment.GetEnvironmentVariable("U2_F2_WRITE_RECEIPT") == "1")
        {
            Directory.CreateDirectory(Path.GetDirectoryName(receipt)!);
            // Line endings are normalized to \n and a trailing newline is added, so the file's
            // bytes do not depend on the host.
            File.WriteAllText(receipt, JsonSerializer.Serialize(bundle, Json).Replace("\r\n", "\n") + "\n");
        }

        // The row count is checked after the loop, so a changed fixture set is reported only once
        // all rows are measured and any receipt is written.
        Assert.That(rows.Count, Is.EqualTo(6 + 12), "три кандидата × два состояния с запасами + три кандидата × четыре уровня дефицита");
        Assert.That(withinBuild, Is.True, "AC-E′10: сборка ≤ 5 мкс в среднем на клиента за такт");
        Assert.That(withinAvailability, Is.True, "AC-E′10: цена доступности при запасах ≤ 20 % цены шага (см. receipt f2-cost.json)");
        if (!softFull) Assert.Warn($"AC-E′10 в дефиците: доля доступности {string.Join(", ", softShares.Select(x => x.ToString("P0")))} при цели ≤ 20 % — см. receipt f2-cost.json, решение PM");
    }
}
