/*
 * Tests how F2FlightAvailability turns a governor snapshot into per-tick availability fractions
 * for the forward, reverse, lateral and yaw propulsion channels, and how F2WireAdmission accepts
 * or refuses flight profiles. Most tests build a fresh synthetic rig: a world and ship made
 * through F2GameAdapterTests helpers, with a runtime store that is seeded and then bound. The rig
 * reads flight states back from that store and feeds them to F2FlightStep.Step or to the
 * availability functions. Other tests reuse the anchor fixtures or the catalog. Expected values
 * come from a channel's rated useful power, times a per-joule fuel-mass or electric coefficient,
 * over one 1/30 s tick. SetUp fills the shared ship catalog and preset registries and TearDown
 * clears them, so every test runs with those registries loaded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using NUnit.Framework;

using ALRALOR.Server.Config;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.ECS.Systems;
using ALRALOR.Shared.Math;
using ALRALOR.Shared.Physics;
using ALRALOR.Shared.PowerThermal;
using ALRALOR.Shared.PowerThermal.Flight;
using ALRALOR.Shared.Ships;
using ALRALOR.Shared.Tests.ECS;
using ALRALOR.Shared.Tests.Network;
using ALRALOR.Shared.Tests.PowerThermal.F2Fixture;

namespace ALRALOR.Shared.Tests.PowerThermal
{
    /// <summary>
    /// Доступность каналов: согласие с выдачей ядра, совпадение совместного пути
    /// с четырьмя пробами, электропитание, перегрев, асимптотический хвост,
    /// предсказание доли и допуск профиля для проводной передачи.
    /// </summary>
    [TestFixture]
    public sealed class F2AvailabilityTests
    {
        /// <summary>
        /// Length of one tick in seconds, as a double. The steps and the world use the float 1f /
        /// 30f. Every expected per-tick energy or fuel mass in these tests is a rated quantity
        /// multiplied by this value.
        /// </summary>
        private const double Dt = 1.0 / 30;

        /// <summary>
        /// Fills the static ship catalog from the test discovery root and then loads the fixed
        /// presets from f1.json in the build output's configs folder. Fixtures and rigs built later
        /// in a test resolve ships against these registries.
        /// </summary>
        [SetUp]
        public void SetUp()
        {
            ShipCatalogLoader.LoadDirectory(WorldContentTestSetup.DiscoveryRoot);
            FixedShipPresetLoader.LoadFromFile(
                Path.Combine(AppContext.BaseDirectory, "configs", "ship-presets", "f1.json"));
        }

        /// <summary>
        /// Clears both static registries after each test, so entries loaded by SetUp do not pile up
        /// across tests.
        /// </summary>
        [TearDown]
        public void TearDown()
        {
            ShipCatalog.Reset();
            FixedShipPresets.Reset();
        }

        /// <summary>
        /// Builds a rig in a fixed order. First the world is created with options tied to the rig's
        /// own store. Next the ship is spawned at (100, -50). Then the store is seeded under
        /// rig.Key with the given synthetic options, and only after that is it bound to the world
        /// and ship. The returned rig can then produce states and steps.
        /// </summary>
        private static Rig Synthetic(F2SyntheticFlightProfiles.Options options)
        {
            var rig = new Rig();
            rig.World = F2GameAdapterTests.World(F2GameAdapterTests.Options(rig.Store), 1f / 30f);
            rig.Ship = F2GameAdapterTests.Ship(rig.World, new Vector2(100f, -50f), 1, null);
            F2GameAdapterTests.Seed(rig.Store, rig.Key, options, false);
            rig.Store.Bind(rig.World, rig.Ship, rig.Key);
            return rig;
        }

        /// <summary>
        /// Fuel mass that one full tick of a channel burns: rated useful watts × kg per joule × Dt.
        /// For example, 3e6 W × 1e-7 kg/J × 1/30 s gives 0.01 kg. Both Single calls throw if the
        /// module id is missing or appears twice.
        /// </summary>
        private static double NominalKgPerTick(F2FlightProfile profile, string moduleId)
            => profile.Channels.Single(c => c.ModuleId == moduleId).RatedUsefulW
                * profile.GovernorUnsafe.modules.Single(m => m.id == moduleId).massKgPerJ.value * Dt;

        /// <summary>
        /// Пробные выдачи, посчитанные из снимка и спроса такта, совпадают с выдачами
        /// тактовой функции с точностью 1 × 10⁻¹² на стартовых, частично заряженных
        /// и пустых по топливу точках.
        /// </summary>
        [Test]
        public void EqualsKernelDispatch()
        {
            // Counts the grant comparisons that were actually made. The final check therefore
            // fails if the fixture filter or the grant list yields too little to compare.
            var checks = 0;
            // Keeps only the anchor fixtures whose names end in /start, /partial-charge or
            // /empty-fuel, which cover full, partly charged and empty-tank starting points.
            var states = F2AnchorFixtures.All()
                .Where(x => x.Name.EndsWith("/start") || x.Name.EndsWith("/partial-charge")
                    || x.Name.EndsWith("/empty-fuel"));
            foreach (var start in states)
            {
                var profile = start.Store.Profile(start.Key);
                // Builds the step's input state from the fixture's store and entity. Kinematics is
                // zeroed because availability depends on governor and adapter state, not on
                // motion.
                var state = new F2FlightState
                {
                    ShipInstanceId = start.Key.ShipInstanceId,
                    Governor = start.Store.Snapshot(start.Key),
                    Kinematics = default,
                    MassKg = start.Entity.mass.Mass_kg,
                    InertiaKgm2 = start.Entity.mass.Inertia_kgm2,
                    Adapter = start.Store.AdapterState(start.Key),
                    Durability = start.Store.DurabilityState(start.Key),
                };
                // Three pilot commands: full forward with light yaw, full reverse with half
                // strafe, and partial thrust with full strafe and full yaw. Each channel therefore
                // sees requests of different sizes.
                foreach (var pilot in new[]
                {
                    (Thrust: 1f, Strafe: 0f, Yaw: 0.2f),
                    (Thrust: -1f, Strafe: 0.5f, Yaw: -0.3f),
                    (Thrust: 0.3f, Strafe: -1f, Yaw: 1f),
                })
                {
                    // The probe gets a snapshot from the store together with the demand this tick
                    // produced, so it reproduces the grants from the same inputs the step used.
                    var snapshot = start.Store.Snapshot(start.Key);
                    var step = F2FlightStep.Step(new F2FlightStepInput
                    {
                        Profile = profile,
                        State = state,
                        ExpectedShipInstanceId = start.Key.ShipInstanceId,
                        Pilot = F2FlightInputs.Pilot(pilot.Thrust, pilot.Strafe, 0f,
                            YawCommandKind.TorqueFraction, pilot.Yaw, true, false),
                        Ttx = F2FlightInputs.Ttx(start.Entity.shipConfig.Config,
                            state.MassKg, state.InertiaKgm2, CargoMassSystem.DryPlusCargoKg(start.Entity)),
                        CPrime = start.World.SpeedOfLight,
                        DeltaTime = 1f / 30f,
                        Environment = start.World.F2Adapter.Environment,
                        RequestedMode = "Normal",
                    });
                    // Converts the step's per-module demand into a lookup by id. A duplicate
                    // module id would make ToDictionary throw.
                    var demand = step.DemandJ.ToDictionary(d => d.id, d => d.energyJ);
                    // Runs the probe grant computation with the tick's demand. The per-module
                    // limits it also returns are discarded here.
                    var grants = F2FlightAvailability.ProbeGrants(profile, snapshot, false,
                        start.Store.AdapterState(start.Key), start.World.F2Adapter.Environment,
                        "Normal", demand, null, out _);
                    // Every grant the kernel issued must have exactly one probe grant with the
                    // same module id, or Single throws. Grants for channels with no matching entry
                    // cannot pass silently.
                    foreach (var kernelGrant in step.Grants)
                    {
                        var own = grants.Single(x => x.moduleId == kernelGrant.moduleId);
                        Assert.That(own.grantedJ,
                            Is.EqualTo(kernelGrant.grantedJ).Within(1e-12),
                            $"{start.Name} {kernelGrant.moduleId} при " +
                            $"({pilot.Thrust},{pilot.Strafe},{pilot.Yaw})");
                        checks++;
                    }
                }
            }
            // With three pilot commands per selected fixture, more than 40 comparisons shows that
            // the filter matched enough fixtures and modules.
            Assert.That(checks, Is.GreaterThan(40));
        }

        /// <summary>
        /// Совместный быстрый путь и путь с признаком дефицита дают те же доли,
        /// что и четыре отдельные пробы; быстрый путь срабатывает при запасах,
        /// а при дефиците используются четыре пробы.
        /// </summary>
        [Test]
        public void JointFastPathEqualsFourProbes()
        {
            // Each case holds everything Compute needs. Demand is null for the synthetic cases, so
            // availability is computed without a tick's demand.
            var cases = new List<(
                string Name,
                F2FlightProfile Profile,
                GovernorStateV03 Snapshot,
                F2AdapterStateV1 Adapter,
                GovernorEnvironmentV03 Environment,
                IReadOnlyDictionary<string, double>? Demand)>();

            foreach (var start in F2AnchorFixtures.All())
            {
                var profile = start.Store.Profile(start.Key);
                var state = new F2FlightState
                {
                    ShipInstanceId = start.Key.ShipInstanceId,
                    Governor = start.Store.Snapshot(start.Key),
                    Kinematics = default,
                    MassKg = start.Entity.mass.Mass_kg,
                    InertiaKgm2 = start.Entity.mass.Inertia_kgm2,
                    Adapter = start.Store.AdapterState(start.Key),
                    Durability = start.Store.DurabilityState(start.Key),
                };

                foreach (var p in new[]
                {
                    (Thrust: 1f, Strafe: 0f, Yaw: 0.2f),
                    (Thrust: 0f, Strafe: 0f, Yaw: 0f),
                    (Thrust: -1f, Strafe: 1f, Yaw: -1f),
                })
                {
                    // One step is run per fixture and pilot command. Its Next governor and adapter
                    // become the case, so the cases cover post-tick states, including ones where
                    // consumption has drawn a resource down.
                    var step1 = F2FlightStep.Step(new F2FlightStepInput
                    {
                        Profile = profile,
                        State = state,
                        ExpectedShipInstanceId = start.Key.ShipInstanceId,
                        Pilot = F2FlightInputs.Pilot(p.Thrust, p.Strafe, 0f,
                            YawCommandKind.TorqueFraction, p.Yaw, true, false),
                        Ttx = F2FlightInputs.Ttx(start.Entity.shipConfig.Config,
                            state.MassKg, state.InertiaKgm2, CargoMassSystem.DryPlusCargoKg(start.Entity)),
                        CPrime = start.World.SpeedOfLight,
                        DeltaTime = 1f / 30f,
                        Environment = start.World.F2Adapter.Environment,
                        RequestedMode = "Normal",
                    });
                    // The label records the fixture and command, so a failing channel can be
                    // traced back to its source.
                    cases.Add(($"{start.Name} ({p.Thrust},{p.Strafe},{p.Yaw})", profile,
                        step1.Next.Governor, step1.Next.Adapter, start.World.F2Adapter.Environment,
                        step1.DemandJ.ToDictionary(d => d.id, d => d.energyJ)));
                }
            }

            // This profile is used only to derive the fuel and charge amounts for the synthetic
            // cases below.
            var probe = F2SyntheticFlightProfiles.Flight();
            // Electric energy that one full tick of the lateral channel draws: rated useful watts
            // × electric joules per useful joule × Dt.
            var lateralJ = probe.Lateral.RatedUsefulW * probe.GovernorUnsafe.modules
                .Single(m => m.id == "prop-lateral").electricJPerJ.value * Dt;
            // Synthetic points around the resource boundaries: forward fuel for half a tick and
            // for one and a half ticks, no charge, charge for exactly one lateral tick, 1.2
            // lateral ticks with a generator, and a nearly empty tank of 1e-9 kg. Together they
            // should trigger both the fast path and the fallback.
            foreach (var synthetic in new[]
            {
                new F2SyntheticFlightProfiles.Options { FuelKg = NominalKgPerTick(probe, "prop-forward") / 2.0, WithGenerator = false },
                new F2SyntheticFlightProfiles.Options { FuelKg = NominalKgPerTick(probe, "prop-forward") * 1.5, WithGenerator = false },
                new F2SyntheticFlightProfiles.Options { ChargeJ = 0, WithGenerator = false },
                new F2SyntheticFlightProfiles.Options { ChargeJ = lateralJ, WithGenerator = false },
                new F2SyntheticFlightProfiles.Options { ChargeJ = lateralJ * 1.2, WithGenerator = true },
                new F2SyntheticFlightProfiles.Options { FuelKg = 1e-9 },
            })
            {
                var rig = Synthetic(synthetic);
                var state = rig.State();
                cases.Add(($"synthetic fuel={synthetic.FuelKg} charge={synthetic.ChargeJ} gen={synthetic.WithGenerator}",
                    rig.Profile, state.Governor, state.Adapter,
                    rig.World.F2Adapter.Environment, null));
            }

            // JointFastPathCount is a static counter shared by every caller. Only differences from
            // values read here are used, so earlier increments do not matter.
            var fastBefore = F2FlightAvailability.JointFastPathCount;
            var deficits = 0;
            foreach (var c in cases)
            {
                // The counter is sampled per case. If none of the three calls below increments it,
                // the case used the four-probe fallback and is counted as a deficit.
                var beforeCase = F2FlightAvailability.JointFastPathCount;
                var plain = F2FlightAvailability.Compute(c.Profile, c.Snapshot, false,
                    c.Adapter, c.Environment, "Normal", c.Demand);
                // Same inputs plus the flag that the summary calls the deficit hint. Both variants
                // must agree with the probe results to within 1e-12.
                var hinted = F2FlightAvailability.Compute(c.Profile, c.Snapshot, false,
                    c.Adapter, c.Environment, "Normal", c.Demand, true);
                var probes = F2FlightAvailability.ComputeByProbes(c.Profile, c.Snapshot, false,
                    c.Adapter, c.Environment, "Normal", c.Demand);
                if (F2FlightAvailability.JointFastPathCount == beforeCase)
                {
                    deficits++;
                }
                // Checks all four channel fractions. OverheatDerates treats indices 0–3 as
                // forward, reverse, lateral and yaw, so this loop relies on the same order.
                for (var i = 0; i < 4; i++)
                {
                    // Only the failure message uses this, to say whether this case went through
                    // the joint path.
                    var path = F2FlightAvailability.JointFastPathCount > beforeCase
                        ? "совместный путь да" : "совместный путь нет";
                    Assert.That(plain[i], Is.EqualTo(probes[i]).Within(1e-12),
                        $"{c.Name} канал {i} ({path})");
                    Assert.That(hinted[i], Is.EqualTo(probes[i]).Within(1e-12),
                        $"{c.Name} канал {i} (с признаком дефицита)");
                }
            }
            // Logs how many cases ran and how they split between the fast path and the fallback,
            // which helps diagnose a failure in either count below.
            TestContext.WriteLine(
                $"cases {cases.Count}, joint fast path {F2FlightAvailability.JointFastPathCount - fastBefore}, four-probe fallbacks {deficits}");
            // Both branches must have been exercised at least once. Otherwise the equality checks
            // above prove nothing about one of them.
            Assert.That(F2FlightAvailability.JointFastPathCount - fastBefore,
                Is.GreaterThan(0), "совместный путь срабатывает при запасах");
            Assert.That(deficits, Is.GreaterThan(0), "при дефиците — четыре пробы");
        }

        /// <summary>
        /// Половина номинального такта топлива: химические каналы получают долю
        /// остаток / номинальный расход, электрические при достаточном заряде — 1;
        /// после такта без спроса доступность остаётся по остатку.
        /// </summary>
        [Test]
        public void ReviewCounterexample()
        {
            // Fuel for one nominal forward tick, halved. Forward availability should then be 0.5
            // in the first block of checks.
            var nominalFwd = NominalKgPerTick(
                F2SyntheticFlightProfiles.Flight(), "prop-forward");
            var half = nominalFwd / 2;
            // Charge of 1.5e6 J and no generator, so the electric channels are limited only by
            // stored charge, which is enough here.
            var rig = Synthetic(new F2SyntheticFlightProfiles.Options
            {
                FuelKg = half, ChargeJ = 1.5e6, WithGenerator = false,
            });
            var availability = rig.Availability(rig.State());
            TestContext.WriteLine("availability: " +
                string.Join(", ", availability.Select(x => x.ToString("R"))));
            Assert.Multiple(() =>
            {
                Assert.That(availability[F2FlightSchedule.Forward],
                    Is.EqualTo(0.5).Within(1e-9), "вперёд: остаток / номинальный расход");
                // Reverse draws from the same tank but has its own nominal tick, so its expected
                // value is half / reverse nominal. If the two nominals are equal, this is also
                // 0.5.
                Assert.That(availability[F2FlightSchedule.Reverse],
                    Is.EqualTo(half
                        / NominalKgPerTick(rig.Profile, "prop-reverse")).Within(1e-9),
                    "назад (незадействован): тот же множитель ресурса");
                Assert.That(availability[F2FlightSchedule.Lateral],
                    Is.EqualTo(1.0).Within(1e-9), "электрический канал — по заряду");
                Assert.That(availability[F2FlightSchedule.Yaw],
                    Is.EqualTo(1.0).Within(1e-9));
            });

            // A tick with zero thrust, strafe and yaw burns no fuel. The next-tick forward
            // availability must stay at 0.5, the share the remaining fuel covers, not the zero
            // share that was used.
            var afterIdle = rig.Step(rig.State(), 0f, 0f, 0f);
            Assert.That(afterIdle.AvailabilityNext[F2FlightSchedule.Forward],
                Is.EqualTo(0.5).Within(1e-9),
                "после такта без спроса — по остатку, не по использованной доле");
        }

        /// <summary>
        /// Электрические каналы: пустой заряд, пустой заряд с генератором, заряд
        /// ровно на канал и службу и половина такого заряда.
        /// </summary>
        [Test]
        public void ElectricEmptyAndBoundaryCharge()
        {
            // No stored charge and no generator: the electric channels must drop to 0 while the
            // chemical ones stay at 1.
            var empty = Synthetic(new F2SyntheticFlightProfiles.Options
            {
                ChargeJ = 0, WithGenerator = false,
            });
            var a0 = empty.Availability(empty.State());
            // Same empty charge but with a generator, which alone has to carry the lateral
            // channel.
            var withSource = Synthetic(new F2SyntheticFlightProfiles.Options
            {
                ChargeJ = 0, WithGenerator = true,
            });
            var aS = withSource.Availability(withSource.State());
            var profile = F2SyntheticFlightProfiles.Flight();
            var lateralJ = profile.Lateral.RatedUsefulW * profile.GovernorUnsafe.modules
                .Single(m => m.id == "prop-lateral").electricJPerJ.value * Dt;
            // Energy the avionics service module takes in one tick at its rated power.
            var serviceJ = F2SyntheticFlightProfiles.RatedW("svc-avionics") * Dt;
            // Charge that covers exactly one lateral tick plus one avionics tick. Availability
            // should reach 1 with nothing to spare.
            var boundary = Synthetic(new F2SyntheticFlightProfiles.Options
            {
                ChargeJ = lateralJ + serviceJ, WithGenerator = false,
            });
            var a1 = boundary.Availability(boundary.State());
            TestContext.WriteLine($"empty: {string.Join(", ", a0)}; "
                + $"with source: {string.Join(", ", aS)}; "
                + $"boundary: {string.Join(", ", a1)}");
            Assert.Multiple(() =>
            {
                Assert.That(a0[F2FlightSchedule.Lateral], Is.Zero, "пустой заряд — вбок 0");
                Assert.That(a0[F2FlightSchedule.Yaw], Is.Zero, "пустой заряд — поворот 0");
                Assert.That(a0[F2FlightSchedule.Forward], Is.EqualTo(1).Within(1e-9),
                    "химия не зависит от заряда");
                Assert.That(aS[F2FlightSchedule.Lateral], Is.GreaterThan(0),
                    "источник заряда работает — канал питается от него");
                Assert.That(aS[F2FlightSchedule.Lateral],
                    Is.EqualTo(1).Within(1e-9),
                    "ток генератора (3 МВт) покрывает канал (2,5 МВт)");
                Assert.That(a1[F2FlightSchedule.Lateral],
                    Is.EqualTo(1).Within(1e-6),
                    "пограничный заряд: ровно на канал и службу → 1");
                Assert.That(a1[F2FlightSchedule.Yaw],
                    Is.EqualTo(1).Within(1e-6));
            });

            // Half of the boundary charge. Two accounting models are accepted. In one, the service
            // is paid first: with L = 9e4 J and S = 1e4 J, 5e4 − 1e4 = 4e4, and 4e4 / 9e4 ≈ 0.444.
            // The other is a plain 0.5. Either way the value has to fall strictly between 0 and 1.
            var half = Synthetic(new F2SyntheticFlightProfiles.Options
            {
                ChargeJ = (lateralJ + serviceJ) / 2, WithGenerator = false,
            });
            var ah = half.Availability(half.State());
            Assert.That(ah[F2FlightSchedule.Lateral],
                Is.EqualTo((lateralJ + serviceJ) / 2 / lateralJ
                    - serviceJ / lateralJ).Within(1e-6)
                .Or.EqualTo(0.5).Within(1e-6),
                "половина пограничного заряда: доля за вычетом службы");
            Assert.That(ah[F2FlightSchedule.Lateral],
                Is.LessThan(1).And.GreaterThan(0));
        }

        /// <summary>
        /// Перегрев: при 300 K все каналы доступны полностью; при 692 K доступность
        /// каждого канала лежит между 0 и 1 и равна пределу ядра / номинал.
        /// </summary>
        [Test]
        public void OverheatDerates()
        {
            // At 300 K every channel must be fully available.
            var cool = Synthetic(new F2SyntheticFlightProfiles.Options { ShipTemperatureK = 300.0 });
            Assert.That(cool.Availability(cool.State()), Is.All.EqualTo(1.0).Within(1e-9),
                "рабочий диапазон — 1");
            // At 692 K the probe is run with no demand only to read the kernel's per-module
            // capacity limits and their reasons. Each channel's availability is then checked
            // against them.
            var hot = Synthetic(new F2SyntheticFlightProfiles.Options { ShipTemperatureK = 692.0 });
            var hs = hot.State();
            var availability = hot.Availability(hs);
            F2FlightAvailability.ProbeGrants(hot.Profile, hs.Governor, false, hs.Adapter,
                hot.World.F2Adapter.Environment, "Normal", null, null, out var limits);
            TestContext.WriteLine("hot: " + string.Join(", ", availability.Select(x => x.ToString("R")))
                + "; limits: " + string.Join(", ", limits.Select(
                    l => $"{l.moduleId}={l.capacityJ:R} {l.reason}")));
            // Names in the same order as the availability indices, so availability[i] is paired
            // with the limit for channels[i].
            var channels = new[] { "prop-forward", "prop-reverse", "prop-lateral", "prop-yaw" };
            Assert.Multiple(() =>
            {
                for (var i = 0; i < channels.Length; i++)
                {
                    // Nominal here is useful energy per tick (rated watts × Dt), in the same units
                    // as capacityJ. For example, a capacity of 6e4 J against a nominal of 1e5 J
                    // expects 0.6.
                    var nominal = hot.Profile.Channels.Single(c => c.ModuleId == channels[i])
                        .RatedUsefulW * Dt;
                    var capacity = limits.Single(l => l.moduleId == channels[i]).capacityJ;
                    Assert.That(availability[i], Is.LessThan(1),
                        $"{channels[i]}: перегрев снижает доступность");
                    Assert.That(availability[i], Is.GreaterThan(0),
                        $"{channels[i]}: до критической границы канал жив");
                    Assert.That(availability[i], Is.EqualTo(
                        System.Math.Min(1.0, capacity / nominal)).Within(1e-12),
                        $"{channels[i]}: доступность = предел f_T ядра / номинал");
                }
            });
        }

        /// <summary>
        /// Асимптотический хвост: при fuelKg = 1 × 10⁻⁹ доступность ниже 1 / 255
        /// и в восьми битах равна нулю; электрический канал от бака не зависит.
        /// </summary>
        [Test]
        public void AsymptoticTailIsZero()
        {
            // A tank of 1e-9 kg leaves forward availability just above zero. The test requires it
            // to be under 1/255 and to encode to zero through ToQ8, while the lateral channel,
            // which does not burn fuel, stays at 1.
            var rig = Synthetic(new F2SyntheticFlightProfiles.Options { FuelKg = 1e-9 });
            var availability = rig.Availability(rig.State());
            Assert.That(availability[F2FlightSchedule.Forward],
                Is.GreaterThanOrEqualTo(0).And.LessThan(1.0 / 255),
                "хвост бака — ниже q8");
            Assert.That(F2FlightSchedule.ToQ8(availability[F2FlightSchedule.Forward]),
                Is.Zero);
            Assert.That(availability[F2FlightSchedule.Lateral],
                Is.EqualTo(1).Within(1e-9), "электрический канал не зависит от бака");
        }

        /// <summary>
        /// Предсказание доли: доступность после такта, умноженная на номинал канала,
        /// сравнивается с долей, выданной следующим тактом; с запасами совпадение
        /// точное, расхождения больше 1 / 255 — не более трёх тактов, наибольшая
        /// разница не превышает 0,27.
        /// </summary>
        [Test]
        public void PredictionWithinTarget()
        {
            // The tank holds fuel for 12.5 nominal forward ticks, far less than 40 ticks of full
            // forward thrust at nominal draw, so the tank runs out during the loop.
            var nominalFwd = NominalKgPerTick(
                F2SyntheticFlightProfiles.Flight(), "prop-forward");
            var rig = Synthetic(new F2SyntheticFlightProfiles.Options
            {
                // 12,5 номинальных тактов топлива.
                FuelKg = nominalFwd * 12.5, ChargeJ = 1.5e6,
            });
            var state = rig.State();
            // A first step primes the loop. Each iteration then compares the previous step's
            // AvailabilityNext with what the current step actually grants.
            var step1 = rig.Step(state, 1f, 0f, 0.2f);
            var channels = new[] { "prop-forward", "prop-reverse", "prop-lateral", "prop-yaw" };
            var mismatches = 0;
            var withReserves = 0;
            var maxDiff = 0.0;
            var diffs = new List<string>();
            var current = step1;
            for (var tick = 1; tick <= 40; tick++)
            {
                var step = rig.Step(current.Next, 1f, 0f, 0.2f);
                for (var c = 0; c < channels.Length; c++)
                {
                    var grant = step.Grants.Single(x => x.moduleId == channels[c]);
                    // Channels that requested nothing this tick are skipped, which avoids dividing
                    // by zero.
                    if (grant.requestedJ <= 0)
                    {
                        continue;
                    }
                    // Actual share: granted over requested, capped at 1.
                    var jointFitFrac = System.Math.Min(1.0, grant.grantedJ / grant.requestedJ);
                    var q8 = current.AvailabilityNext[c];
                    var rated = rig.Profile.Channels.Single(x => x.ModuleId == channels[c])
                        .RatedUsefulW * Dt;
                    // Predicted share: predicted availability × one rated tick ÷ requested, capped
                    // at 1. For example, 0.4 × 1e5 J ÷ 8e4 J = 0.5.
                    var exactFrac = System.Math.Min(1.0, q8 * rated / grant.requestedJ);
                    var diff = System.Math.Abs(exactFrac - jointFitFrac);
                    maxDiff = System.Math.Max(maxDiff, diff);
                    if (diff > 1.0 / 255)
                    {
                        mismatches++;
                    }
                    // While more than 0.1 kg of fuel remains, any nonzero difference counts
                    // against the exact-prediction rule. Single requires the governor to track
                    // exactly one resource.
                    if (current.Next.Governor.resourceMassKg.Single().massKg > 0.1)
                    {
                        withReserves += diff > 0 ? 1 : 0;
                    }
                    if (diff > 1e-9)
                    {
                        // Differences above 1e-9 are recorded only for the log line below.
                        diffs.Add($"tick {tick} {channels[c]}: predicted {exactFrac:F4} actual {jointFitFrac:F4}");
                    }
                }
                current = step;
            }
            TestContext.WriteLine($"mismatches {mismatches}, max diff {maxDiff:R}; "
                + string.Join("; ", diffs));
            Assert.Multiple(() =>
            {
                Assert.That(withReserves, Is.Zero, "с запасами — предсказание точное");
                Assert.That(mismatches, Is.LessThanOrEqualTo(3),
                    "несовпадений > 1/255 — не больше 3 тактов на событие исчерпания");
                Assert.That(maxDiff, Is.LessThanOrEqualTo(0.27),
                    $"цель AC-E′5: разница ≤ 0,27 " +
                    $"(receipt без округления: {maxDiff:R})");
            });
        }

        /// <summary>
        /// Платный насос панелей учитывается в пиковом электрическом расходе для
        /// проводного допуска (200 кВт + 300 кВт), профиль отказывает по потолку
        /// разряда, а начальное состояние пакета строится без ошибок.
        /// </summary>
        [Category("LeftOut")]
        [Test]
        public void PaidPanelPumpCountsInWireAdmissionWithoutChangingOfflineFit()
        {
            // The raw package is edited before parsing. Its governor profile revision is changed
            // in place, so the parsed package carries "bench-paid.1".
            var raw = (Dictionary<string, object?>)F2PaidPanelTests.RawPackage();
            ((Dictionary<string, object?>)raw["governorProfile"]!)["revision"] =
                "bench-paid.1";

            var package = F2ShipProfilePackage.Parse(raw, F2ProfileUse.Qualification);
            // The storage discharge ceiling stays at 200 kW, below the 500 kW peak draw, so the
            // admission check below has to refuse.
            Assert.That(package.Flight.Governor.electrical.storage.maxDischargeW.value,
                Is.EqualTo(200000));
            Assert.That(F2WireAdmission.PeakElectricDrawW(package.Flight),
                Is.EqualTo(500000).Within(1e-6),
                "ordinary200kW plus paid pump300kW");

            var refusal = Assert.Throws<F2FlightRefusalException>(() =>
                F2WireAdmission.Check(package.Flight));
            Assert.That(refusal!.Code, Is.EqualTo(F2WireAdmission.Code));
            Assert.That(refusal.Message, Does.Contain("потолок разряда"));

            // The package must still build an initial state even though wire admission refused its
            // profile.
            Assert.DoesNotThrow(() => package.InitialState(7));
        }

        /// <summary>
        /// Допуск профиля: записи каталога и синтетический профиль проходят; отказ
        /// по потолку потока, потолку разряда, длине идентификатора, числу модулей
        /// и короткому cooldown RESTART; потолок разряда, равный сумме, проходит.
        /// </summary>
        [Test]
        public void ProfileAdmission()
        {
            // Every catalog entry resolved for qualification must pass admission. The hull id
            // labels any entry that throws.
            var catalog = F2ShipProfilePackageTests.Catalog();
            foreach (var (presetId, revision, hullId, _) in
                F2ShipProfilePackageTests.Entries())
            {
                Assert.DoesNotThrow(() => F2WireAdmission.Check(
                    catalog.Resolve(presetId, revision, hullId,
                        F2ProfileUse.Qualification)!.Flight),
                    hullId);
            }
            Assert.DoesNotThrow(() => F2WireAdmission.Check(F2SyntheticFlightProfiles.Flight()));

            // Peak fuel flow and peak electric draw of the unmodified synthetic profile. Each
            // refusal below sets a ceiling to 99 % of one of these values, just under what the
            // profile needs.
            var peakFlow = F2WireAdmission.PeakResourceFlowKgPerS(
                F2SyntheticFlightProfiles.Flight(), "fuel-main");
            var draw = F2WireAdmission.PeakElectricDrawW(
                F2SyntheticFlightProfiles.Flight());
            Assert.Multiple(() =>
            {
                Assert.That(Refusal(g => g.resources[0].maxFlowKgPerS =
                    F2SyntheticFlightProfiles.S(peakFlow * 0.99, "kg/s"), "поток"),
                    Does.Contain("потолок потока"));
                Assert.That(Refusal(g => g.electrical.storage.maxDischargeW =
                    F2SyntheticFlightProfiles.S(draw * 0.99, "W"), "разряд"),
                    Does.Contain("потолок разряда"));
                // Profile id one byte longer than the limit. Each ASCII 'x' is one byte in UTF-8,
                // so the length in characters equals the length in bytes.
                Assert.That(Refusal(g => g.id =
                    new string('x', F2WireLimits.MaxProfileIdBytes + 1), "id"),
                    Does.Contain("длиннее"));
                // Twelve extra modules named extra-0 to extra-11, each taken from module 4 of a
                // re-read of the encoded profile and renamed. The total module count then goes
                // over the admitted maximum.
                Assert.That(Refusal(g => g.modules = g.modules.Concat(
                        System.Linq.Enumerable.Range(0, 12).Select(i =>
                        {
                            var m = GovernorSchemaV03.ReadProfile(
                                GovernorSchemaV03.Encode(g)).value!.modules[4];
                            m.id = "extra-" + i;
                            return m;
                        })).ToArray(), "модули"),
                    Does.Contain("модулей"));
            });
            // A discharge ceiling exactly equal to peak draw must pass, so the limit includes its
            // boundary value.
            var exact = F2SyntheticFlightProfiles.Governor();
            exact.electrical.storage.maxDischargeW =
                F2SyntheticFlightProfiles.S(draw, "W");
            Assert.DoesNotThrow(() => F2WireAdmission.Check(F2FlightProfile.Create(exact,
                    "synthetic",
                    new F2PropulsionChannel("prop-forward", F2SyntheticFlightProfiles.RatedW("prop-forward")),
                    new F2PropulsionChannel("prop-reverse", F2SyntheticFlightProfiles.RatedW("prop-reverse")),
                    new F2PropulsionChannel("prop-lateral", F2SyntheticFlightProfiles.RatedW("prop-lateral")),
                    new F2PropulsionChannel("prop-yaw", F2SyntheticFlightProfiles.RatedW("prop-yaw")),
                    new[] { "fuel-main" },
                    new[]
                    {
                        new ModuleRequestV03
                        {
                            id = "svc-avionics",
                            requestedW = F2SyntheticFlightProfiles.RatedW("svc-avionics"),
                        },
                    },
                    F2SyntheticFlightProfiles.Durability(exact, null),
                    null, null, null, 0)),
                "потолок = сумме");
            // A synthetic profile whose RESTART cooldown is 1 s must be refused, with a message
            // that names that cooldown.
            var shortRestart = F2SyntheticFlightProfiles.Flight(null, true,
                new F2SyntheticFlightProfiles.DurabilityOptions
                {
                    TauRestartS = 1.0,
                });
            Assert.That(Assert.Throws<F2FlightRefusalException>(() =>
                F2WireAdmission.Check(shortRestart))!.Message,
                Does.Contain("cooldown RESTART"));
        }

        /// <summary>
        /// Применяет правку к синтетическому профилю регулятора, проверяет отказ
        /// проводного допуска с его кодом и возвращает сообщение отказа.
        /// </summary>
        internal static string Refusal(Action<GovernorProfileV03> edit, string hint)
        {
            // Builds the same synthetic flight profile as the equal-ceiling case in
            // ProfileAdmission, but with the caller's edit applied to a fresh governor profile.
            // Edits therefore never leak between calls.
            var g = F2SyntheticFlightProfiles.Governor();
            edit(g);
            var flight = F2FlightProfile.Create(g, "synthetic",
                new F2PropulsionChannel("prop-forward", F2SyntheticFlightProfiles.RatedW("prop-forward")),
                new F2PropulsionChannel("prop-reverse", F2SyntheticFlightProfiles.RatedW("prop-reverse")),
                new F2PropulsionChannel("prop-lateral", F2SyntheticFlightProfiles.RatedW("prop-lateral")),
                new F2PropulsionChannel("prop-yaw", F2SyntheticFlightProfiles.RatedW("prop-yaw")),
                new[] { "fuel-main" },
                new[]
                {
                    new ModuleRequestV03
                    {
                        id = "svc-avionics",
                        requestedW = F2SyntheticFlightProfiles.RatedW("svc-avionics"),
                    },
                },
                F2SyntheticFlightProfiles.Durability(g, null),
                null, null, null, 0);
            // Assert.Throws fails the test if Check accepts the profile. The hint names which edit
            // was expected to be refused, and the refusal must carry the admission code.
            var ex = Assert.Throws<F2FlightRefusalException>(() => F2WireAdmission.Check(flight), hint);
            Assert.That(ex!.Code, Is.EqualTo(F2WireAdmission.Code));
            return ex.Message;
        }

        /// <summary>Свежий синтетический рейс: мир, корабль, профиль, привязка.</summary>
        private sealed class Rig
        {
            /// <summary>
            /// Left null until Synthetic assigns the world and ship. Calling State, Step or
            /// Availability before that would dereference null.
            /// </summary>
            public GameWorld World = null!;
            public GameEntity Ship = null!;
            /// <summary>
            /// Each rig owns a new store, so seeded governor, adapter and durability state is never
            /// shared between rigs.
            /// </summary>
            public F2ShipRuntimeStore Store = new();
            /// <summary>
            /// Every rig uses the same KeyA key. Isolation comes from the separate stores, not from
            /// the key.
            /// </summary>
            public F2RuntimeKey Key = F2GameAdapterTests.KeyA;

            /// <summary>
            /// Read from the store on every access, so it always reflects the profile seeded under
            /// Key.
            /// </summary>
            public F2FlightProfile Profile => Store.Profile(Key);

            /// <summary>
            /// Snapshots the store's current governor, adapter and durability state with zeroed
            /// kinematics. Mass and inertia are taken from the ship entity.
            /// </summary>
            public F2FlightState State() => new()
            {
                ShipInstanceId = Key.ShipInstanceId,
                Governor = Store.Snapshot(Key),
                Kinematics = default,
                MassKg = Ship.mass.Mass_kg,
                InertiaKgm2 = Ship.mass.Inertia_kgm2,
                Adapter = Store.AdapterState(Key),
                Durability = Store.DurabilityState(Key),
            };

            /// <summary>
            /// Runs one 1/30 s tick in Normal mode with yaw given as a torque fraction. Only
            /// thrust, lateral strafe and yaw can vary, and the second strafe axis stays at 0.
            /// </summary>
            public F2FlightStepResult Step(F2FlightState state, float thrust, float strafeX, float yaw)
                => F2FlightStep.Step(new F2FlightStepInput
                {
                    Profile = Profile,
                    State = state,
                    ExpectedShipInstanceId = Key.ShipInstanceId,
                    Pilot = F2FlightInputs.Pilot(thrust, strafeX, 0f,
                        YawCommandKind.TorqueFraction, yaw, true, false),
                    Ttx = F2FlightInputs.Ttx(Ship.shipConfig.Config,
                        state.MassKg, state.InertiaKgm2, CargoMassSystem.DryPlusCargoKg(Ship)),
                    CPrime = World.SpeedOfLight,
                    DeltaTime = 1f / 30f,
                    Environment = World.F2Adapter.Environment,
                    RequestedMode = "Normal",
                });

            /// <summary>
            /// Availability in Normal mode for a given state. With no demand given, the result
            /// depends only on the state's reserves, adapter and environment.
            /// </summary>
            public double[] Availability(F2FlightState s,
                IReadOnlyDictionary<string, double>? demand = null)
                => F2FlightAvailability.Compute(Profile, s.Governor, false, s.Adapter,
                    World.F2Adapter.Environment, "Normal", demand);
        }
    }
}
