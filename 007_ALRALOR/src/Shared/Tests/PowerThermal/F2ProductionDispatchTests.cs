/*
 * Exercises a single flight step, F2FlightStep.Step, against production-style synthetic profiles,
 * and checks how electrical dispatch, grants and shortage handling shape the final ship effort.
 * Input expands a small Case description into a full F2FlightStepInput with matching mass, inertia
 * and momenta, and every test steps from such an input. CanonicalFinal rebuilds the expected final
 * effort from a result's limits, grants and probe, separately from the step's own code path.
 * CheckInvariants compares each result with that rebuild and with per-channel energy bounds over a
 * large control matrix. Further tests follow fuel carry through adapter state, store seeding and
 * commit, and check generator latch hysteresis, refusals that leave state untouched, and
 * durability exposure taken from actual work.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NUnit.Framework;
using System.Text.Json;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.Math;
using ALRALOR.Shared.PowerThermal;
using ALRALOR.Shared.Physics;
using ALRALOR.Shared.PowerThermal.Flight;
using ALRALOR.Shared.Tests.ECS;
using ALRALOR.Shared.Tests.Helpers;
using ALRALOR.Shared.Tests.PowerThermal.F2Fixture;

namespace ALRALOR.Shared.Tests.PowerThermal
{
    using Ships = ALRALOR.Shared.Ships;
    /// <summary>
    /// Every test builds its input through Input, so each step starts from freshly built state
    /// rather than from another test's result.
    /// </summary>
    public class F2ProductionDispatchTests
    {
        /// <summary>
        /// Test hull whose dry mass and geometry feed Ttx; all tests share it.
        /// </summary>
        private static readonly Ships.ShipConfig Config =
            TestShipConfigFactory.CreateTestShip("test_ship");

        /// <summary>
        /// Tick length of one thirtieth of a second. Helpers that divide a rated power by 30 get
        /// the energy that power delivers in one tick, e.g. 3000 W / 30 = 100 J.
        /// </summary>
        private const float Dt = 1f / 30f;
        private const float CPrime = 5000f;
        /// <summary>
        /// Written both into the state and as ExpectedShipInstanceId, so the step receives a
        /// matching pair.
        /// </summary>
        private const string Instance = "session-b:ship-1";

        /// <summary>
        /// Builds flight characteristics: nominal parameters at dry mass (tonnes times 1000 gives
        /// kilograms), flight assist parameters, and the hull length and width that later feed mass
        /// and inertia.
        /// </summary>
        private static F2FlightTtx Ttx()
        {
            var baseMassKg = Config.Hull.DryMass_t * 1000f;
            return new F2FlightTtx
            {
                Nominal = ShipParamsBuilder.Build(Config, baseMassKg, 1f),
                Assist = ShipParamsBuilder.BuildFlightAssist(Config),
                BaseMassKg = baseMassKg,
                LengthM = Config.Geometry.Length_m,
                WidthM = Config.Geometry.Width_m,
            };
        }

        /// <summary>
        /// Compact test scenario. Fields left unset take the defaults shown, and Input expands the
        /// scenario into a full step input.
        /// </summary>
        private sealed class Case
        {
            /// <summary>
            /// Production options default to no cooler; tests that replace O set WithCooler = false
            /// again themselves.
            /// </summary>
            public F2SyntheticFlightProfiles.ProductionOptions O =
                new F2SyntheticFlightProfiles.ProductionOptions { WithCooler = false };
            /// <summary>
            /// Pilot command as given, before Clamp; left unset it is the default value, with no
            /// input on any axis.
            /// </summary>
            public ShipControl Raw;
            public float Rotation = 0.4f;
            public bool Fa;
            public bool Lost;
            /// <summary>
            /// Generator switch-on and switch-off thresholds as fractions of battery capacity.
            /// GeneratorLatchHysteresis shows the latch turning on at 0.90 of capacity or less and
            /// off at exactly 1.00.
            /// </summary>
            public double OnSoc = 0.9d;
            public double OffSoc = 1.0d;
            public Vector2 Velocity;
            public float Omega;
            /// <summary>
            /// Initial generator latch written into adapter state.
            /// </summary>
            public bool Latched;
            /// <summary>
            /// Optional transform applied to a freshly built Ttx, e.g. to force yaw acceleration to
            /// 1.
            /// </summary>
            public Func<F2FlightTtx, F2FlightTtx> Edit;
            /// <summary>
            /// Durability options passed through to ProductionFlight.
            /// </summary>
            public F2SyntheticFlightProfiles.DurabilityOptions D;
        }

        /// <summary>
        /// Expands a Case into a step input whose mass, inertia and momenta agree with each other.
        /// </summary>
        private static F2FlightStepInput Input(Case c)
        {
            var profile = F2SyntheticFlightProfiles.ProductionFlight(c.O, c.OnSoc, c.OffSoc, 0.0, c.D);
            var ttx = c.Edit == null ? Ttx() : c.Edit(Ttx());
            // Durable takes the governor by ref, so it has to run after ProductionState and before
            // the mass is computed. ResourceMassKg then reads the governor as Durable left it.
            var governor = F2SyntheticFlightProfiles.ProductionState(profile.Governor, c.O);
            var durability = F2SyntheticFlightProfiles.Durable(profile, ref governor);
            // Start mass sm and inertia si come from base mass plus resource mass. Both are reused
            // below: linear momentum is derived relativistically from velocity with CPrime, and
            // angular momentum is omega times si, so momenta match the velocities at this mass.
            F2FlightMass.Compute(ttx.BaseMassKg, profile.ResourceMassKg(governor), ttx.LengthM, ttx.WidthM, out var sm, out var si);
            return new F2FlightStepInput
            {
                Profile = profile,
                State = new F2FlightState
                {
                    ShipInstanceId = Instance,
                    Governor = governor,
                    Adapter = new F2AdapterStateV1
                    {
                        Version = "f2-adapter-state/1",
                        ProfileRevision = profile.Revision,
                        GeneratorLatched = c.Latched,
                    },
                    Durability = durability,
                    MassKg = sm,
                    InertiaKgm2 = si,
                    Kinematics = new ShipKinematicState
                    {
                        Position = new Vector2(10f, 20f),
                        Rotation = c.Rotation,
                        TurnDir = 1,
                        LinearMomentum = RelativisticMath.VelocityToMomentum(c.Velocity, sm, CPrime),
                        AngularMomentum = c.Omega * si,
                        LinearVelocity = c.Velocity,
                        AngularVelocity = c.Omega,
                    },
                },
                ExpectedShipInstanceId = Instance,
                Pilot = new F2PilotInput { Raw = c.Raw, FlightAssistEnabled = c.Fa, ControlLost = c.Lost },
                Ttx = ttx,
                CPrime = CPrime,
                DeltaTime = Dt,
                Environment = F2SyntheticFlightProfiles.Environment(),
                RequestedMode = "Normal",
            };
        }

        /// <summary>
        /// Serialises with System.Text.Json defaults; tests compare these strings to show that a
        /// state was left untouched.
        /// </summary>
        private static string Json(object v) => JsonSerializer.Serialize(v);

        /// <summary>
        /// Mass of the fuel-main resource; Single throws if that entry is absent or repeated.
        /// </summary>
        private static double Fuel(GovernorStateV03 s) =>
            s.resourceMassKg.Single(x => x.id == "fuel-main").massKg;

        /// <summary>
        /// Energy for one module id in a per-module list; Single throws unless exactly one entry
        /// has the id.
        /// </summary>
        private static double Of(EnergyAmountV03[] xs, string id) => xs.Single(x => x.id == id).energyJ;

        /// <summary>
        /// Granted energy for one module, with the same exactly-one rule.
        /// </summary>
        private static double Grant(F2FlightStepResult r, string id) =>
            r.Grants.Single(g => g.moduleId == id).grantedJ;

        /// <summary>
        /// Energy generated in the step, found by balance: change in battery charge plus the
        /// electrical energy drawn by dispatched packages. For example, charge going from 1000 J to
        /// 1200 J with 300 J drawn gives 500 J generated.
        /// </summary>
        private static double Generated(F2FlightStepInput input, F2FlightStepResult r)
        {
            return r.Next.Governor.electricalChargeJ
                - input.State.Governor.electricalChargeJ
                + r.Governor.packages.Sum(x => x.electricJ);
        }

        /// <summary>
        /// With no pilot input, every demand and grant must be zero, while the generator still
        /// latches and burns part of the 0.001 kg of fuel.
        /// </summary>
        [Test]
        public void IdleReservesNothingForPropulsion()
        {
            var input = Input(new Case
            {
                O = new F2SyntheticFlightProfiles.ProductionOptions
                {
                    FuelKg = 0.001,
                    ChargeJ = 1_000_000d,
                    WithCooler = false,
                },
            });

            var r = F2FlightStep.Step(input);
            Assert.That(r.DemandJ.All(d => d.energyJ == 0), Is.True, "нулевой ввод — нулевой спрос");
            Assert.That(r.Grants.All(g => g.grantedJ == 0), Is.True);
            Assert.That(r.Next.Adapter.GeneratorLatched, Is.True, "SoC 0,5 ≤ 0,90");
            Assert.That(Generated(input, r), Is.GreaterThan(0), "генератор получил топливо");
            Assert.That(Fuel(input.State.Governor) - Fuel(r.Next.Governor),
                Is.GreaterThan(0));
        }

        /// <summary>
        /// With the default charge and fuel no channel is short, so the control laws are evaluated
        /// once and each grant must equal its demand.
        /// </summary>
        [Test]
        public void FullGrantFinalEqualsProbe()
        {
            var r = F2FlightStep.Step(Input(new Case
            {
                Raw = new ShipControl { Thrust = 1.0f, StrafeX = 0.5f, YawInput = -0.7f },
                Fa = true,
                Velocity = new Vector2(20f, 3f),
                Omega = 0.1f,
            }));

            // Запаса много — каждый канал исполняется полностью, поэтому
            // финальное усилие обязано равняться пробному.
            Assert.That(r.LawEvaluations, Is.EqualTo(1), "полный grant — один расчёт законов");
            Assert.That(r.Effort, Is.EqualTo(r.ProbeEffort), "финал = проба бит-в-бит");
            // The tolerance 1e-9*(1+g) is relative for large grants and about 1e-9 J absolute near
            // zero.
            foreach (var g in r.Grants)
                Assert.That(g.grantedJ, Is.EqualTo(Of(r.DemandJ, g.moduleId))
                    .Within(1e-9 * (1.0 + g.grantedJ)), g.moduleId);
            Assert.That(r.Governor.trace.electricalDispatchCount, Is.EqualTo(1));
        }

        /// <summary>
        /// Heating to 690 K halves the reverse channel's capacity. A small flight-assist braking
        /// demand that fits inside that reduced limit must still be served unchanged, while full
        /// throttle is capped at half of nominal thrust.
        /// </summary>
        [Test]
        public void DeratedCapacityServesSmallDemand()
        {
            // Flight assist on, drifting at 1 along x with rotation 0 and no pilot input, so any
            // thrust comes from flight assist; the asserts require it to be reverse thrust.
            Case Gentle(double t) => new Case
            {
                O = new F2SyntheticFlightProfiles.ProductionOptions { ShipTemperatureK = t, WithCooler = false },
                Fa = true,
                Velocity = new Vector2(1f, 0f),
                Rotation = 0f,
            };

            var cool = F2FlightStep.Step(Input(Gentle(300d)));
            var hot = F2FlightStep.Step(Input(Gentle(690d)));
            // Capacity equals one tick's energy at half rated power: 0.5 * RatedW / 30.
            Assert.That(hot.Limits.Single(l => l.moduleId == "prop-reverse").capacityJ,
                Is.EqualTo(0.5 * F2SyntheticFlightProfiles.RatedW("prop-reverse") / 30d)
                    .Within(1e-6), "предел снижен");
            Assert.That(cool.Effort.BodyThrustN, Is.LessThan(0f));
            Assert.That(System.Math.Abs(hot.Effort.BodyThrustN), Is.LessThan(0.5 * Ttx().Nominal.ThrustReverseN),
                "в сниженном пределе");
            // Comparing with the cool run isolates the derating: the small demand fits under both
            // limits, so the effort must match within 1e-5 relative.
            Assert.That(hot.Effort.BodyThrustN,
                Is.EqualTo(cool.Effort.BodyThrustN).Within(1e-5 * System.Math.Abs(cool.Effort.BodyThrustN)),
                "второго множителя нет");
            Assert.That(Of(hot.ActualJ, "prop-reverse"),
                Is.EqualTo(Of(hot.DemandJ, "prop-reverse")).Within(1e-9), "спрос исполнен полностью");
            // Full forward throttle at 690 K must reach the halved forward limit, checked within 1
            // N.
            var full = F2FlightStep.Step(Input(new Case
            {
                O = new F2SyntheticFlightProfiles.ProductionOptions { ShipTemperatureK = 690d, WithCooler = false },
                Raw = new ShipControl { Thrust = 1f },
            }));
            Assert.That(full.Effort.BodyThrustN,
                Is.EqualTo(0.5f * Ttx().Nominal.ThrustForwardN).Within(1f),
                "полный газ — до предела");
        }

        /// <summary>
        /// Limits each axis to [-1, 1], e.g. 1.7 becomes 1 and -3 becomes -1. YawKind and
        /// YawHeadingRad pass through unchanged, and a NaN fails both comparisons and is kept as
        /// NaN.
        /// </summary>
        private static ShipControl Clamp(ShipControl raw)
        {
            static float C(float x) => x > 1f ? 1f : (x < -1f ? -1f : x);
            raw.Thrust = C(raw.Thrust);
            raw.StrafeX = C(raw.StrafeX);
            raw.StrafeY = C(raw.StrafeY);
            raw.YawInput = C(raw.YawInput);
            return raw;
        }

        /// <summary>
        /// For each channel, gives the force magnitude the effort uses and the capacity it is
        /// compared to. Signed body thrust splits into forward (positive) and reverse (negative)
        /// channels. The yaw channel uses torque, so its capacity is yaw acceleration times yaw
        /// torque inertia.
        /// </summary>
        private static (string Id, double Force, double Cap)[] Forces(ResolvedShipEffort e, ShipParams nominal) =>
            new[]
            {
                ("prop-forward", e.BodyThrustN > 0f ? (double)e.BodyThrustN : 0.0, (double)nominal.ThrustForwardN),
                ("prop-reverse", e.BodyThrustN < 0f ? -(double)e.BodyThrustN : 0.0, (double)nominal.ThrustReverseN),
                ("prop-lateral", (double)System.Math.Abs(e.BodyStrafeN), (double)nominal.ThrustLateralN),
                ("prop-yaw", (double)System.Math.Abs(e.TorqueNm),
                    (double)nominal.YawAccelRadPerSec2 * (double)nominal.YawTorqueInertiaKgm2),
            };

        /// <summary>
        /// Rebuilds the final effort the step should produce from its limits, grants and probe
        /// effort. p returns the parameters used, so the caller can derive alpha_eff from the same
        /// values.
        /// </summary>
        private static ResolvedShipEffort CanonicalFinal(F2FlightStepInput input,
            F2FlightStepResult r, out ShipParams p)
        {
            // Scales a nominal value by capacity over request, clamped to [0, 1]. A capacity of 50
            // J against a 100 J request halves it, and any capacity at or above the request keeps
            // the nominal value.
            float S(float nominal, string id)
            {
                var lim = r.Limits.Single(x => x.moduleId == id);
                return (float)(nominal * System.Math.Max(0.0, System.Math.Min(1.0, lim.capacityJ / lim.requestedJ)));
            }
            var ttx = input.Ttx;
            p = ttx.Nominal;
            // Mass and inertia use the step's start mass rather than Ttx base mass, because
            // resource mass adds to the hull.
            p.MassKg = r.StartMassKg;
            p.InertiaKgm2 = ShipParamsBuilder.ComputeInertiaKgm2(r.StartMassKg, ttx.LengthM, ttx.WidthM);
            p.ThrustForwardN = S(ttx.Nominal.ThrustForwardN, "prop-forward");
            p.ThrustReverseN = S(ttx.Nominal.ThrustReverseN, "prop-reverse");
            p.ThrustLateralN = S(ttx.Nominal.ThrustLateralN, "prop-lateral");
            p.YawAccelRadPerSec2 = S(ttx.Nominal.YawAccelRadPerSec2, "prop-yaw");
            // cp snapshots the capacity-scaled parameters; the loop reads its yaw torque inertia
            // while p is overwritten for short channels.
            var cp = p;
            foreach (var (id, force, _) in Forces(r.ProbeEffort, cp))
            {
                var demand = Of(r.DemandJ, id);
                var granted = Grant(r, id);
                // A channel counts as short only when its grant falls below demand by more than
                // 1e-9 of demand. Such a channel gets the probe force scaled by granted/demand: a
                // 1000 N probe with a quarter of its demand granted becomes a 250 N limit. Yaw
                // torque converts back to acceleration through cp's yaw torque inertia.
                if (demand - granted > 1e-9 * demand)
                {
                    var feasible = force * (granted / demand);
                    if (id == "prop-forward") p.ThrustForwardN = (float)feasible;
                    else if (id == "prop-reverse") p.ThrustReverseN = (float)feasible;
                    else if (id == "prop-lateral") p.ThrustLateralN = (float)feasible;
                    else p.YawAccelRadPerSec2 = (float)(feasible / cp.YawTorqueInertiaKgm2);
                }
            }

            // The clamped pilot input goes through flight assist with the shortage-adjusted
            // parameters, so assist output respects the feasible capacities.
            var raw = Clamp(input.Pilot.Raw);
            var kin = input.State.Kinematics;
            var assisted = FlightAssistLaw.Apply(in raw, kin.LinearVelocity, kin.Rotation, in p,
                in ttx.Assist, Dt, input.Pilot.FlightAssistEnabled);
            // With control lost, every command is zeroed. In heading-target mode the raw yaw input
            // is dropped and only the heading is kept; outside that mode the heading is zeroed.
            var heading = raw.YawKind == YawCommandKind.HeadingTarget;
            var lost = input.Pilot.ControlLost;
            var safe = new ShipControl
            {
                Thrust = lost ? 0f : assisted.Thrust,
                StrafeX = lost ? 0f : assisted.StrafeX,
                StrafeY = lost ? 0f : raw.StrafeY,
                YawKind = raw.YawKind,
                YawInput = lost || heading ? 0f : raw.YawInput,
                YawHeadingRad = heading ? raw.YawHeadingRad : 0f,
                ControlLost = lost,
            };
            // Final effort from the current kinematics, the sanitised control and the adjusted
            // parameters over one tick.
            return ShipIntegrator.ResolveEffort(in kin, in safe, in p, Dt);
        }

        /// <summary>
        /// Appends a labelled message for each broken rule instead of asserting, so one run over
        /// the whole matrix reports every failure.
        /// </summary>
        private static void CheckInvariants(F2FlightStepInput input, F2FlightStepResult r,
            string label, List<string> errors)
        {
            void Expect(bool ok, string what) { if (!ok) errors.Add($"{label}: {what}"); }

            // Exactly one electrical dispatch per step, and one law evaluation without shortage or
            // two with it (probe, then final).
            Expect(r.Governor.trace.electricalDispatchCount == 1, "одна dispatch");
            Expect(r.LawEvaluations is 1 or 2, "не более двух расчётов законов");

            var canonical = CanonicalFinal(input, r, out var cp);
            // Equals requires an exact match with CanonicalFinal, and alpha_eff must equal, under
            // ==, the value computed from the same final parameters.
            Expect(canonical.Equals(r.Effort), "финал = канонический закон бит-в-бит");
            Expect(ShipForces.ComputeAlphaEff(in cp) == r.AlphaEffRadPerSec2, "alpha_eff из финала");

            // Here the third tuple item is the nominal capacity from Ttx, not the scaled one.
            foreach (var (id, force, nominal) in Forces(r.Effort, input.Ttx.Nominal))
            {
                var granted = Grant(r, id);
                var demand = Of(r.DemandJ, id);
                var actual = Of(r.ActualJ, id);
                var cap = r.Limits.Single(l => l.moduleId == id).capacityJ;
                // Per channel: 0 ≤ demand ≤ capacity, 0 ≤ grant ≤ demand, and 0 ≤ actual ≤ grant.
                Expect(0.0 <= demand && demand <= cap, $"{id} спрос ≤ предела");
                Expect(0.0 <= granted && granted <= demand, $"{id} grant ≤ спроса");
                Expect(0.0 <= actual && actual <= granted, $"{id} 0 ≤ actual ≤ grant");
                // Energy of the force actually applied: rated power per unit of nominal capacity,
                // times force, over one tick. Rated 30000 W, nominal 1000 N and 500 N applied give
                // 30 * 500 / 30 = 500 J. Actual must be exactly the smaller of this and the grant.
                var applied = nominal > 0
                    ? F2SyntheticFlightProfiles.RatedW(id) / nominal * force * (1.0 / 30.0)
                    : 0.0;
                Expect(actual == System.Math.Min(granted, applied), $"{id} оплачено фактическое усилие");
                // A channel with zero demand must produce exactly zero force.
                if (demand == 0.0)
                    Expect(force == 0.0, $"{id} канал без спроса даёт ноль");
            }

            // Neither fuel nor battery charge may go negative after the step.
            Expect(Fuel(r.Next.Governor) >= 0d, "запас не отрицателен");
            Expect(r.Next.Governor.electricalChargeJ >= 0d, "заряд не отрицателен");
        }

        /// <summary>
        /// Yields 6 fuel masses × 4 charges × 9 controls × 3 yaw rates × 2 assist settings = 1296
        /// cases, all moving at (30, 5). Fuel and charge both run down to exactly zero, so many
        /// cases run short.
        /// </summary>
        private static IEnumerable<(string Label, Case Value)> Matrix()
        {
            // The largest yaw rate tried is 1.5 times the nominal maximum.
            float omegaMax = Ttx().Nominal.YawOmegaMaxRadPerSec;
            var controls = new[]
            {
                ("full-forward", new ShipControl { Thrust = 1f }, false),
                ("full-reverse", new ShipControl { Thrust = -1f }, false),
                ("analog", new ShipControl { Thrust = 0.3f, StrafeX = -0.4f, YawInput = 0.2f }, false),
                ("strafe-yaw", new ShipControl { StrafeX = 1f, YawInput = -1f }, false),
                ("heading-near", new ShipControl
                {
                    YawKind = YawCommandKind.HeadingTarget, YawHeadingRad = 0.6667f
                }, false),
                ("heading-antipode", new ShipControl
                {
                    YawKind = YawCommandKind.HeadingTarget, YawHeadingRad = 3.541493f
                }, false),
                ("brake", new ShipControl { StrafeY = -1f }, false),
                ("idle", new ShipControl(), false),
                ("lost", new ShipControl { Thrust = 1f, StrafeX = 1f, YawInput = 1f }, true),
            };

            foreach (var massKg in new[] { 120.0, 3e-3, 3e-4, 1e-6, 1e-12, 0.0 })
                foreach (var charge in new[] { 1.5e6, 2000d, 50d, 0d })
                    foreach (var (name, raw, lost) in controls)
                        foreach (var omega in new[] { 0f, 0.5f, omegaMax * 1.5f })
                            foreach (var fa in new[] { true, false })
                                yield return ($"fuel={massKg} charge={charge} {name} ω={omega} fa={fa}", new Case
                                {
                                    O = new F2SyntheticFlightProfiles.ProductionOptions { FuelKg = massKg, ChargeJ = charge, WithCooler = false },
                                    Raw = raw,
                                    Lost = lost,
                                    Fa = fa,
                                    Omega = omega,
                                    Velocity = new Vector2(30f, 5f),
                                });
        }

        /// <summary>
        /// Runs every matrix case through CheckInvariants. The shortage and underused-grant
        /// counters are only logged, except that more than 100 shortage ticks are required, so the
        /// shortage branch really gets covered.
        /// </summary>
        [Test]
        public void ShortageNeverExceedsGrantInAnyBranch()
        {
            var errors = new List<string>();
            int cases = 0, shortage = 0, underGrant = 0;

            foreach (var (label, c) in Matrix())
            {
                var input = Input(c);
                var r = F2FlightStep.Step(input);
                cases++;
                if (r.LawEvaluations == 2) shortage++;
                // A grant counts as underused when actual falls below it by more than 1e-9
                // relative; this is allowed and only reported.
                if (r.Grants.Any(g => Of(r.ActualJ, g.moduleId) < g.grantedJ * (1.0 - 1e-9)))
                    underGrant++;
                CheckInvariants(input, r, label, errors);
            }

            TestContext.WriteLine($"cases={cases} shortage={shortage} underused-grant={underGrant}");
            Assert.That(shortage, Is.GreaterThan(100), "матрица реально проходит такты дефицита");
            // The failure message shows at most the first 20 errors.
            Assert.That(errors, Is.Empty, string.Join("\n", errors.Take(20)));
        }

        /// <summary>
        /// Heading-target scenario with zero fuel, so energy comes only from the given battery
        /// charge. It starts turning at 0.5 with nominal yaw acceleration forced to 1.
        /// </summary>
        private static Case HeadingExample(double chargeJ) => new Case
        {
            O = new F2SyntheticFlightProfiles.ProductionOptions { FuelKg = 0.0, ChargeJ = chargeJ, WithCooler = false },
            Raw = new ShipControl { YawKind = YawCommandKind.HeadingTarget, YawHeadingRad = 0.6667f },
            Omega = 0.5f,
            Edit = ttx => { ttx.Nominal.YawAccelRadPerSec2 = 1f; return ttx; },
        };

        /// <summary>
        /// Sizes the battery so yaw receives exactly half its demand, then checks that the final
        /// heading control uses the halved alpha_eff.
        /// </summary>
        [Test]
        public void ShortageHeadingUsesFinalAlphaEff()
        {
            // d is the yaw demand measured with an ample charge of 1.5e6 J.
            var d = Of(F2FlightStep.Step(Input(HeadingExample(1_500_000d))).DemandJ, "prop-yaw");
            var vital = F2SyntheticFlightProfiles.RatedW("svc-avionics") / 30d;
            const double margin = 10_000d;
            Assert.That(d, Is.GreaterThan(0));

            // Charge covers one tick of avionics plus half of margin + 1.25 d; the assert below
            // confirms this leaves the yaw grant at exactly half of d.
            var input = Input(HeadingExample(vital + 0.5 * (margin + 1.25 * d)));
            var r = F2FlightStep.Step(input);
            var g = Grant(r, "prop-yaw");
            TestContext.WriteLine($"d={d} g={g} probeTorque={r.ProbeEffort.TorqueNm} " +
                $"finalTorque={r.Effort.TorqueNm} alpha={r.AlphaEffRadPerSec2} " +
                $"turnDir={r.Next.Kinematics.TurnDir} actual={Of(r.ActualJ, "prop-yaw")}");

            Assert.That(g / d, Is.EqualTo(0.5).Within(1e-9));
            Assert.That(r.LawEvaluations, Is.EqualTo(2));
            Assert.That(r.Governor.trace.electricalDispatchCount, Is.EqualTo(1), "нет второй dispatch");
            var errors = new List<string>();
            CheckInvariants(input, r, "heading", errors);
            Assert.That(errors, Is.Empty, string.Join("\n", errors));
            // Yaw acceleration 1 times the grant ratio 0.5 gives alpha_eff 0.5.
            Assert.That(r.AlphaEffRadPerSec2, Is.EqualTo(0.5f).Within(1e-6f), "α_эф из финала");
            // With the lower alpha_eff, the final heading torque falls below 1% of the probe
            // torque, so most of the grant goes unspent.
            Assert.That(System.Math.Abs(r.Effort.TorqueNm), Is.LessThan(0.01 * System.Math.Abs(r.ProbeEffort.TorqueNm)));
            Assert.That(Of(r.ActualJ, "prop-yaw"), Is.LessThan(0.01 * g),
                "grant израсходован не полностью — это не требование");
            // TurnDir in the next state must come from the final effort, not from the probe.
            Assert.That(r.Next.Kinematics.TurnDir, Is.EqualTo(r.Effort.NextTurnDir), "TurnDir из финала");
            // With zero fuel, the only change to charge is what the dispatched packages drew.
            var consumed = r.Governor.packages.Sum(x => x.electricJ);
            Assert.That(r.Next.Governor.electricalChargeJ,
                Is.EqualTo(input.State.Governor.electricalChargeJ - consumed).Within(1e-9),
                "неиспользованное осталось в батарее");
        }

        /// <summary>
        /// Full forward from heading 0 at speed 10 with a 0.002 kg tank, checking the partial-grant
        /// path under full throttle.
        /// </summary>
        [Test]
        public void ShortageDigitalForwardSanity()
        {
            var input = Input(new Case
            {
                O = new F2SyntheticFlightProfiles.ProductionOptions { FuelKg = 0.002, WithCooler = false },
                Raw = new ShipControl { Thrust = 1f },
                Velocity = new Vector2(10f, 0f),
                Rotation = 0f,
            });
            var r = F2FlightStep.Step(input);
            var g = Grant(r, "prop-forward");
            var d = Of(r.DemandJ, "prop-forward");
            Assert.That(g, Is.LessThan(d * 0.9).And.GreaterThan(d * 1e-3),
                "дефицит хвоста бака, authority далеко от нуля");
            // Checks that the speed of 10 used above is under 1% of CPrime, that is, under 50.
            Assert.That(10f, Is.LessThan(0.01f * CPrime));
            Assert.That(Of(r.ActualJ, "prop-forward"), Is.EqualTo(g).Within(1e-6 * g),
                "на этой ветви оплаченная authority израсходована");
        }

        /// <summary>
        /// Single-axis commands in shortage must leave the other axes at exactly zero force and
        /// zero actual energy.
        /// </summary>
        [Test]
        public void ZeroDemandAxesStayZero()
        {
            var thrustOnly = F2FlightStep.Step(Input(new Case
            {
                O = new F2SyntheticFlightProfiles.ProductionOptions { FuelKg = 0.001, WithCooler = false },
                Raw = new ShipControl { Thrust = 1f },
            }));
            // Two law evaluations confirm that the shortage branch ran.
            Assert.That(thrustOnly.LawEvaluations, Is.EqualTo(2));
            Assert.That(thrustOnly.Effort.BodyStrafeN, Is.EqualTo(0f));
            Assert.That(thrustOnly.Effort.TorqueNm, Is.EqualTo(0f));
            Assert.That(Of(thrustOnly.ActualJ, "prop-lateral") + Of(thrustOnly.ActualJ, "prop-yaw"),
                Is.EqualTo(0));
            // Yaw-only case with no fuel and 2000 J of charge, also run short.
            var yawOnly = F2FlightStep.Step(Input(new Case
            {
                O = new F2SyntheticFlightProfiles.ProductionOptions { FuelKg = 0, ChargeJ = 2000d, WithCooler = false },
                Raw = new ShipControl { YawInput = 1f },
            }));
            Assert.That(yawOnly.LawEvaluations, Is.EqualTo(2));
            Assert.That(yawOnly.Effort.BodyThrustN, Is.EqualTo(0f));
            Assert.That(yawOnly.Effort.BodyStrafeN, Is.EqualTo(0f));
        }

        /// <summary>
        /// Full forward throttle with the given fuel and 2e6 J of charge; the fuel amount decides
        /// whether the tick is short.
        /// </summary>
        internal static F2FlightStepResult FullForward(double fuelKg) =>
            F2FlightStep.Step(Input(new Case
            {
                O = new F2SyntheticFlightProfiles.ProductionOptions { FuelKg = fuelKg, ChargeJ = 2_000_000d, WithCooler = false },
                Raw = new ShipControl { Thrust = 1f },
            }));

        /// <summary>
        /// Finds how much fuel the step reserves at full thrust, then supplies slightly less and
        /// checks that even tiny shortfalls take the shortage path.
        /// </summary>
        [Test]
        public void ShortageToleranceUpperBound()
        {
            var abundant = FullForward(120d);
            Assert.That(abundant.LawEvaluations, Is.EqualTo(1),
                "фикстура: при полном баке дефицита нет");
            // Total fuel-main mass across all reservations when fuel is ample.
            var total = abundant.Reservations.reservations
                .SelectMany(x => x.resources).Where(x => x.id == "fuel-main").Sum(x => x.massKg);
            foreach (var eps in new[] { 1e-7, 1e-5, 1e-3, 5e-3 })
            {
                // Fuel at (1 - eps) of that total; eps 1e-3 leaves 99.9%. The grant must fall
                // short of demand by more than 1e-9 yet stay above 99% of it, with two law
                // evaluations.
                var r = FullForward(total * (1.0 - eps));
                var demand = Of(r.DemandJ, "prop-forward");
                var granted = Grant(r, "prop-forward");
                Assert.That(granted, Is.LessThan(demand * (1.0 - 1e-9)), $"фикстура: недобор {eps}");
                Assert.That(granted, Is.GreaterThan(demand * (1.0 - 1e-2)), $"фикстура: недобор ниже 1e-2 спроса, {eps}");
                Assert.That(r.LawEvaluations, Is.EqualTo(2), $"недобор {eps} — ветка дефицита");
                Assert.That(Of(r.ActualJ, "prop-forward"), Is.LessThanOrEqualTo(granted), "оплачено не больше grant");
            }
        }

        [Test]
        public void MicroThrustCarryLivesInAdapterState()
        {
            MicroThrustCarry(ticks: 15);
        }

        /// <summary>
        /// Builds a nonzero fuel carry, then checks it survives Fork, seeding a runtime store, and
        /// committing a step into one.
        /// </summary>
        [Test]
        public void CarrySurvivesForkSeedAndCommit()
        {
            // 24000 kg in a 30000 kg tank with a tiny throttle makes each tick's fuel debit minute
            // next to the stored mass; the assert below requires a carry to appear within 15
            // ticks.
            var o = new F2SyntheticFlightProfiles.ProductionOptions { FuelKg = 24_000.0, CapacityKg = 30_000.0, ChargeJ = 2_000_000.0, WithCooler = false };
            var input = Input(new Case
            {
                O = o,
                Raw = new ShipControl { Thrust = 5e-11f },
                Rotation = 0f,
            });
            F2FlightStepResult r = null;
            // Steps up to 15 ticks and stops at the first result that leaves a carry in adapter
            // state.
            for (var t = 0; t < 15 && (r == null || r.Next.Adapter.ResourceCarryKg.Length == 0); t++)
            {
                // After the loop, input.State is the state r was stepped from.
                input.State = r?.Next ?? input.State;
                r = F2FlightStep.Step(input);
            }
            Assert.That(r.Next.Adapter.ResourceCarryKg.Sum(x => x.massKg),
                Is.GreaterThan(0), "фикстура: перенос возник");
            string J(F2AdapterStateV1 s) => JsonSerializer.Serialize(s.ResourceCarryKg);
            Assert.That(J(r.Next.Fork().Adapter), Is.EqualTo(J(r.Next.Adapter)),
                "fork сохраняет перенос");

            var key = new ALRALOR.Shared.ECS.F2RuntimeKey("session-b", "ship-1");
            var store = new ALRALOR.Shared.ECS.F2ShipRuntimeStore();
            store.Seed(key, input.Profile, r.Next.Governor, r.Next.Adapter, null);
            Assert.That(J(store.AdapterState(key)), Is.EqualTo(J(r.Next.Adapter)),
                "seed и выдача сохраняют перенос");

            var committed = new ALRALOR.Shared.ECS.F2ShipRuntimeStore();
            // Seeds the pre-step state, then CommitStep applies r at that tick index, with the
            // store's current version as the expected one.
            committed.Seed(key, input.Profile, input.State.Governor, input.State.Adapter, null);
            committed.CommitStep(key, input.State.Governor.tickIndex,
                committed.StateVersion(key), r);
            Assert.That(J(committed.AdapterState(key)), Is.EqualTo(J(r.Next.Adapter)),
                "CommitStep сохраняет перенос");
        }

        /// <summary>
        /// Feeds tiny forward throttles and checks fuel conservation tick by tick: whatever is
        /// queued but not subtracted from the tank shows up in the adapter's carry, and is later
        /// debited from it.
        /// </summary>
        void MicroThrustCarry(int ticks)
        {
            var o = new F2SyntheticFlightProfiles.ProductionOptions { FuelKg = 24_000.0, CapacityKg = 30_000.0, ChargeJ = 2_000_000.0, WithCooler = false };
            var input = Input(new Case
            {
                O = o,
                Raw = new ShipControl { Thrust = 4e-11f },
                Rotation = 0f,
            });
            int deferred = 0, debitedCarry = 0;
            double totalConsumed = 0d, totalDebit = 0d;
            for (var k = 0; k < ticks; k++)
            {
                // Throttle cycles through 4, 5, 6, 7 and 8 × 1e-11 via k % 5, so successive debits
                // differ.
                var raw = new ShipControl { Thrust = (4f + k % 5) * 1e-11f };
                input.Pilot = new F2PilotInput { Raw = raw };
                var prior = input.State;
                var r = F2FlightStep.Step(input);
                var carry0 = prior.Adapter.ResourceCarryKg.Sum(x => x.massKg);
                var carry1 = r.Next.Adapter.ResourceCarryKg.Sum(x => x.massKg);
                var queued = r.Governor.packages.SelectMany(p => p.resourceKg)
                    .Where(x => x.id == "fuel-main").Sum(x => x.massKg);
                // Fuel actually removed from the tank this tick. With a debit below 1e-11 kg
                // against about 24000 kg, this can come out zero after rounding.
                var consumed = Fuel(prior.Governor) - Fuel(r.Next.Governor);
                Assert.That(queued, Is.GreaterThan(0).And.LessThan(1e-11),
                    $"фикстура: расход порядка ulp остатка, k={k}");
                // Conservation: consumed plus change in carry equals queued. For example, 3e-12 kg
                // queued with nothing subtracted means the carry grows by 3e-12. The 1e-24 term
                // covers the tiny absolute scale.
                Assert.That(consumed + (carry1 - carry0), Is.EqualTo(queued)
                    .Within(1e-10 * queued + 1e-24), $"k={k}");
                // Counts ticks that did work without touching the tank, and ticks that took more
                // than that tick's debit from the tank while a carry existed.
                if (consumed == 0d) deferred++;
                if (carry0 > 0d && consumed > queued) debitedCarry++;
                totalConsumed += consumed;
                totalDebit += queued;
                input.State = r.Next;
            }
            Assert.That(deferred, Is.GreaterThan(0), "серия воспроизводит такт с работой и нулевым списанием");
            Assert.That(debitedCarry, Is.GreaterThan(0), "перенос списан из состояния adapter");
            // Over the whole series, total removed plus remaining carry must equal total queued.
            Assert.That(totalConsumed + input.State.Adapter.ResourceCarryKg.Sum(x => x.massKg),
                Is.EqualTo(totalDebit).Within(1e-10 * totalDebit));
        }

        /// <summary>
        /// A tick the governor refuses must leave durability, governor state and the module's
        /// random draws as they were.
        /// </summary>
        [Test]
        public void RefusedTickKeepsDurabilityAndRng()
        {
            var input = Input(new Case
            {
                D = new F2SyntheticFlightProfiles.DurabilityOptions { TauRestartS = 1d / 30d },
            });
            // Puts prop-forward into an emergency stop from wear, with negative R and a pending
            // restart, then projects durability onto the governor so both views agree before the
            // step.
            var forward = input.State.Durability.Module("prop-forward");
            forward.R = -0.5;
            forward.Durability = F2DurabilityStatus.EmergencyStopped;
            forward.Cause = F2DurabilityCause.Wear;
            input.State.Durability.PendingRestart = new[] { "prop-forward" };
            input.State.Governor = F2ModuleDurability.Project(input.State.Durability, input.State.Governor);
            // A 1e9 kg fuel carry is also placed in adapter state; with these inputs the step must
            // throw GovernorTickRefusalException.
            input.State.Adapter.ResourceCarryKg = new[]
            {
                new ResourceAmountV03 { id = "fuel-main", massKg = 1e9 },
            };
            // Snapshot of encoded durability plus governor JSON, compared again after the throw.
            var before = input.State.Durability.Encode()
                + Json(input.State.Governor);
            Assert.Throws<GovernorTickRefusalException>(() => F2FlightStep.Step(input));
            Assert.That(input.State.Durability.Encode()
                + Json(input.State.Governor), Is.EqualTo(before),
                "бросок не потрачен, намерение в очереди");
            // No random draw may have been consumed for the pending restart.
            Assert.That(input.State.Durability.Module("prop-forward").RngDraws, Is.EqualTo(0));
        }

        /// <summary>
        /// Over six ticks, the governor's module fields must match the durability node's
        /// projection, and apart from those fields the next governor must equal the kernel's own
        /// state.
        /// </summary>
        [Test]
        public void FinalProjectionMatchesNode()
        {
            var input = Input(new Case
            {
                D = new F2SyntheticFlightProfiles.DurabilityOptions { WearById = { ["prop-forward"] = 0.3 } },
                Raw = new ShipControl { Thrust = 1f },
            });
            // R starts at 0.015 in both the governor and the durability node, so the two agree
            // before the first step.
            input.State.Governor.moduleStateById.Single(x => x.id == "prop-forward").durabilityR = 0.015;
            input.State.Durability.Module("prop-forward").R = 0.015;
            var seen = new HashSet<string>();
            for (int tick = 0; tick < 6; tick++)
            {
                // At tick 3, damage 2 is queued on prop-forward; the final check needs Running,
                // EmergencyStopped and Inoperable all to appear.
                if (tick == 3)
                    input.State.Durability = F2ModuleDurability.QueueDamage(
                        input.State.Durability, input.Profile.Durability, "prop-forward", 2d);
                var r = F2FlightStep.Step(input);
                var node = r.Next.Durability.Module("prop-forward");
                seen.Add(node.Durability.ToString());
                Assert.That(F2ModuleDurability.ProjectionMatches(r.Next.Durability, r.Next.Governor),
                    Is.True, $"такт {tick}: проекция = узел");
                // Copies with module state cleared, so the JSON comparison covers every other
                // governor field.
                var kc = GovernorSchemaV03.Copy(r.Governor.state);
                var cn = GovernorSchemaV03.Copy(r.Next.Governor);
                kc.moduleStateById = Array.Empty<GovernorModuleStateV03>();
                cn.moduleStateById = Array.Empty<GovernorModuleStateV03>();
                Assert.That(Json(cn), Is.EqualTo(Json(kc)), $"такт {tick}: кроме полей модулей — состояние ядра");
                input.State = r.Next;
            }
            Assert.That(seen, Is.SupersetOf(new[] { "Running", "EmergencyStopped", "Inoperable" }),
                "фикстура: обычный износ, первый отказ и terminal");
        }

        /// <summary>
        /// Checks the generator latch thresholds, the charging clamp, and that a refused step
        /// leaves the latch alone.
        /// </summary>
        [Test]
        public void GeneratorLatchHysteresis()
        {
            // Battery capacity assumed for the production governor; the charges below are
            // fractions of it.
            const double capacity = 2_000_000d;

            bool Next(double charge, bool latched) =>
                F2FlightStep.Step(Input(new Case
                {
                    O = new F2SyntheticFlightProfiles.ProductionOptions { ChargeJ = charge, WithCooler = false },
                    Latched = latched,
                })).Next.Adapter.GeneratorLatched;

            // Trace: 0.90 of capacity with the latch off turns it on; 1 J above that stays off;
            // 0.95 with the latch on holds; exactly full with the latch on turns it off.
            Assert.That(Next(0.90 * capacity, false), Is.True,
                "ровно 0,90 — включить");
            Assert.That(Next(0.90 * capacity + 1.0, false), Is.False,
                "выше 0,90 и выключен — остаётся выключенным");
            Assert.That(Next(0.95 * capacity, true), Is.True,
                "гистерезис: между порогами держит");
            Assert.That(Next(1.00 * capacity, true), Is.False,
                "ровно 1,00 — выключить");

            // Latched at 1 J below capacity: charge must end exactly at capacity, not above it.
            var full = F2FlightStep.Step(Input(new Case
            {
                O = new F2SyntheticFlightProfiles.ProductionOptions { ChargeJ = 1.999999e6, WithCooler = false },
                Latched = true,
            }));
            Assert.That(full.Next.Governor.electricalChargeJ,
                Is.EqualTo(capacity),
                "зарядка до ёмкости");
            // Raising OnSoc to 0.95 makes 0.93 of capacity low enough to latch from off.
            var alt = F2FlightStep.Step(Input(new Case
            {
                O = new F2SyntheticFlightProfiles.ProductionOptions { ChargeJ = 0.93 * capacity, WithCooler = false },
                OnSoc = 0.95,
            }));
            Assert.That(alt.Next.Adapter.GeneratorLatched, Is.True);

            // NaN thrust makes the step throw F2FlightRefusalException. Adapter state must stay
            // unchanged, including the latch, which half charge sets in a step that is not
            // refused.
            var refused = Input(new Case
            {
                O = new F2SyntheticFlightProfiles.ProductionOptions { ChargeJ = 1_000_000d, WithCooler = false },
                Raw = new ShipControl { Thrust = float.NaN },
            });
            var before = Json(refused.State.Adapter);
            Assert.Throws<F2FlightRefusalException>(() => F2FlightStep.Step(refused));
            Assert.That(Json(refused.State.Adapter), Is.EqualTo(before));
            Assert.That(refused.State.Adapter.GeneratorLatched, Is.False);
        }

        /// <summary>
        /// Compares generated ECS vectors with a JSON oracle row by row and field by field, reading
        /// each F2ParityRow field by reflection.
        /// </summary>
        [Category("LeftOut")]
        [Test]
        public void MatchesSliceAWithoutShortage()
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(
                Path.Combine(SectorTestPaths.RepoRoot(), "src/shared/Tests/ECS/F2SliceAOraclePrefix.json")));
            var rows = doc.RootElement.GetProperty("rows").EnumerateArray().ToArray();
            var vectors = F2GameAdapterTests.GenerateEcsVectors(rows.Length);
            for (int t = 0; t < rows.Length; t++)
            {
                foreach (var p in rows[t].EnumerateObject())
                {
                    var f = typeof(F2ParityRow).GetField(p.Name);
                    // Strings are compared by value and other JSON values by their raw text.
                    // Booleans are lower-cased on both sides because .NET formats them as True and
                    // False.
                    var exp = p.Value.ValueKind == JsonValueKind.String
                        ? p.Value.GetString() : p.Value.ToString();
                    var act = Convert.ToString(f.GetValue(vectors.rows[t]),
                        System.Globalization.CultureInfo.InvariantCulture);
                    if (p.Value.ValueKind is JsonValueKind.True or JsonValueKind.False)
                    { act = act.ToLowerInvariant(); exp = exp.ToLowerInvariant(); }
                    // Fields whose names start with actual are parsed and compared numerically
                    // within a relative 2.3e-16, just above double machine epsilon; every other
                    // field must match as invariant-culture text.
                    if (p.Name.StartsWith("actual", StringComparison.Ordinal))
                    {
                        var e = double.Parse(exp, System.Globalization.CultureInfo.InvariantCulture);
                        var a = double.Parse(act, System.Globalization.CultureInfo.InvariantCulture);
                        Assert.That(System.Math.Abs(e - a), Is.LessThanOrEqualTo(System.Math.Abs(e) * 2.3e-16),
                            $"tick {t} {p.Name}");
                    }
                    else Assert.That(act, Is.EqualTo(exp), $"tick {t} {p.Name}");
                }
            }
        }

        /// <summary>
        /// For each durability module, the operation-equivalent seconds gained in the step must
        /// equal actual work over rated power, capped at one tick. At 36000 W, 600 J gives 1/60 s,
        /// while 2000 J would give about 0.056 s and is capped at 1/30 s.
        /// </summary>
        private static void ExposureMatchesWork(F2FlightStepInput input, F2FlightStepResult r)
        {
            foreach (var m in input.Profile.Durability.Modules)
            {
                var work = System.Math.Min(r.WorkJ.Where(x => x.id == m.ModuleId).Sum(x => x.energyJ)
                    / m.RatedW, Dt);
                Assert.That(r.Next.Durability.Module(m.ModuleId).OperationEquivalentS
                    - input.State.Durability.Module(m.ModuleId).OperationEquivalentS,
                    Is.EqualTo(work).Within(1e-15),
                    $"{m.ModuleId}: наработка = факт работы / rated");
            }
        }

        /// <summary>
        /// Reuses the half-grant heading case with wear enabled: yaw spends far less than its
        /// grant, and exposure must follow the work done, not the grant.
        /// </summary>
        [Test]
        public void StepExposureComesFromActualWorkNotGrant()
        {
            var d = Of(F2FlightStep.Step(Input(HeadingExample(1_500_000d))).DemandJ, "prop-yaw");
            var vital = F2SyntheticFlightProfiles.RatedW("svc-avionics") / 30d;
            const double margin = 10_000d;
            var c = HeadingExample(vital + 0.5 * (margin + 1.25 * d));
            c.D = new F2SyntheticFlightProfiles.DurabilityOptions { WearPerEquivalentS = 0.001 };
            var input = Input(c);
            var r = F2FlightStep.Step(input);
            var actual = r.WorkJ.Where(x => x.id == "prop-yaw").Sum(x => x.energyJ);
            var g = Grant(r, "prop-yaw");
            Assert.That(g, Is.GreaterThan(0));
            Assert.That(actual, Is.LessThan(0.5 * g), "фактическая работа заметно меньше grant");
            var rated = input.Profile.Durability.Module("prop-yaw").RatedW;
            var delta = r.Next.Durability.Module("prop-yaw").OperationEquivalentS
                - input.State.Durability.Module("prop-yaw").OperationEquivalentS;
            Assert.That(delta, Is.EqualTo(actual / rated).Within(1e-15), "рыскание: наработка из факта");
            Assert.That(delta, Is.LessThan(g / rated * 0.5), "не из grant");
            Assert.That(r.Next.Durability.Module("svc-avionics")
                .OperationEquivalentS, Is.GreaterThan(0),
                "vital-нагрузка наработала по своей работе");
            ExposureMatchesWork(input, r);
        }

        /// <summary>
        /// Leaves battery room for only 40% of one tick of full generator output, so a latched
        /// generator runs at partial output, then checks that exposure follows that output.
        /// </summary>
        [Test]
        public void GeneratorPartialOutputExposure()
        {
            var o = new F2SyntheticFlightProfiles.ProductionOptions { WithCooler = false };
            var governor = F2SyntheticFlightProfiles.ProductionGovernor(o);
            double capacityJ = governor.electrical.storage.capacityJ.value;
            double maxOutputW = governor.electrical.sources[0].maxOutputW.value;
            const double aboveFloor = 0.4;
            // Charge = capacity − 0.4 × maxOutput × Dt; a 30000 W source makes 1000 J per tick,
            // leaving 400 J of room.
            o.ChargeJ = capacityJ - aboveFloor * maxOutputW * Dt;
            var input = Input(new Case
            {
                O = o,
                Latched = true,
                D = new F2SyntheticFlightProfiles.DurabilityOptions { WearPerEquivalentS = 0.001 },
            });
            var r = F2FlightStep.Step(input);
            double generatedJ = r.WorkJ.Where(x => x.id == "generator").Sum(x => x.energyJ);
            // Generation must be positive but below a full tick's output.
            Assert.That(generatedJ, Is.GreaterThan(0)
                .And.LessThan(maxOutputW * Dt * (1.0 - 1e-6)),
                "генератор работает не на полную мощность");
            var rated = input.Profile.Durability.Module("generator").RatedW;
            var fromState = r.Next.Durability.Module("generator").OperationEquivalentS
                - input.State.Durability.Module("generator").OperationEquivalentS;
            Assert.That(fromState, Is.EqualTo(generatedJ / rated).Within(1e-15),
                "наработка генератора = выработка / rated");
            Assert.That(fromState, Is.LessThan(Dt * (1.0 - 1e-6)), "не номинал такта");
            ExposureMatchesWork(input, r);
        }
    }
}
