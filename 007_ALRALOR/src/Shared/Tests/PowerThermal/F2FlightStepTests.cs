/*
 * Runs the fixed-rate flight step on a synthetic test ship and checks its grants, energy ledger,
 * effort, next kinematics and HUD observations. Case chains Ttx, State and Input, so a test
 * changes only the pilot control, fixture options, starting velocity or spin, flight assist and
 * control-loss flags. Some tests rebuild the expected motion on their own with FlightAssistLaw and
 * ShipIntegrator and compare it with the step. Others break one input field and check that Step
 * refuses it and leaves the caller's governor, kinematics and mass as they were.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using NUnit.Framework;
using ALRALOR.Shared.Math;
using ALRALOR.Shared.PowerThermal;
using ALRALOR.Shared.PowerThermal.Flight;
using ALRALOR.Shared.Physics;
using ALRALOR.Shared.Tests.Helpers;
using ALRALOR.Shared.Tests.PowerThermal.F2Fixture;
using ALRALOR.Shared.Ships;

namespace ALRALOR.Shared.Tests.PowerThermal
{
    /// <summary>
    /// Tests build a new profile, state and input through the helpers on each call; only Config and
    /// the constants below are shared.
    /// </summary>
    public class F2FlightStepTests
    {
        /// <summary>
        /// The single ship configuration behind every helper; its dry mass and geometry feed the
        /// base mass in Ttx and the mass and inertia computed in State.
        /// </summary>
        private static readonly ShipConfig Config = TestShipConfigFactory.CreateTestShip("test_ship", "Test Ship", 20f, 80f, 40f, 60f, 10f, 200f, 80f, 0.5f, 18f, 13f);
        /// <summary>
        /// Exactly one thirtieth of a second, the step length that IsThirtyHz accepts; one refusal
        /// test moves it up by a single float step to show that nearby values are rejected.
        /// </summary>
        private const float Dt = 1f / 30f;
        /// <summary>
        /// The same speed constant seeds the starting momentum in State and goes into every step
        /// input, so the seeded momentum and the step use one value.
        /// </summary>
        private const float CPrime = 5000f;
        /// <summary>
        /// Written into the state and repeated as ExpectedShipInstanceId in Input; one refusal
        /// check passes a different id.
        /// </summary>
        private const string Instance = "session-a:ship-1";

        /// <summary>
        /// Base mass is dry mass in tonnes times 1000 plus cargo in kilograms; for example a 2.5 t
        /// hull with 100 kg of cargo gives 2600 kg. Nominal parameters are built at that mass, and
        /// assist parameters are built from the configuration alone.
        /// </summary>
        private static F2FlightTtx Ttx(float cargoKg = 0f)
        {
            float baseMass = Config.Hull.DryMass_t * 1000f + cargoKg;
            return new F2FlightTtx { Nominal = ShipParamsBuilder.Build(Config, baseMass, 1f), Assist = ShipParamsBuilder.BuildFlightAssist(Config), BaseMassKg = baseMass, LengthM = Config.Geometry.Length_m, WidthM = Config.Geometry.Width_m };
        }

        /// <summary>
        /// Builds a start state from fixture options: governor first, then durability derived from
        /// it, then mass and inertia from base mass plus the governor's resource mass. Momentum
        /// comes from velocity at that same mass and CPrime, and angular momentum is omega times
        /// inertia, so velocity and momentum agree at tick start. Position is fixed and rotation
        /// defaults to 0.4 rad.
        /// </summary>
        private static F2FlightState State(F2FlightProfile profile, F2SyntheticFlightProfiles.Options o, F2FlightTtx ttx, Vector2 velocity = default, float omega = 0.0f, float rotation = 0.4f)
        {
            var governor = F2SyntheticFlightProfiles.InitialState(profile.Governor, o);
            // The governor is passed by reference, so whatever Durable leaves in it is what the
            // state stores and what the resource mass below is read from.
            var durability = F2SyntheticFlightProfiles.Durable(profile, ref governor);
            F2FlightMass.Compute(ttx.BaseMassKg, profile.ResourceMassKg(governor), ttx.LengthM, ttx.WidthM, out var mass, out var inertia);
            return new F2FlightState { ShipInstanceId = Instance, Governor = governor, Adapter = F2AdapterStateV1.Initial(profile.Revision), Durability = durability, MassKg = mass, InertiaKgm2 = inertia, Kinematics = new ShipKinematicState { Position = new Vector2(10.0f, 20.0f), Rotation = rotation, LinearMomentum = RelativisticMath.VelocityToMomentum(velocity, mass, CPrime), AngularMomentum = omega * inertia, TurnDir = 1, LinearVelocity = velocity, AngularVelocity = omega } };
        }

        /// <summary>
        /// Wraps a state into an input for the 30 Hz clock in Normal mode. Without a ttx argument a
        /// new cargo-free one is built; it is computed the same way as the one Case passes.
        /// </summary>
        private static F2FlightStepInput Input(F2FlightProfile profile, F2FlightState state, ShipControl raw, bool flightAssist = true, bool lost = false, F2FlightTtx? ttx = null) => new F2FlightStepInput { Profile = profile, State = state, ExpectedShipInstanceId = Instance, Pilot = new F2PilotInput { Raw = raw, FlightAssistEnabled = flightAssist, ControlLost = lost }, Ttx = ttx ?? Ttx(), CPrime = CPrime, DeltaTime = Dt, Environment = F2SyntheticFlightProfiles.Environment(), RequestedMode = "Normal" };

        /// <summary>
        /// Defaults are fixture options with a yaw channel and a ship at rest without spin. One ttx
        /// instance goes to both State and Input, so the mass in the state and the nominal
        /// parameters come from the same base.
        /// </summary>
        private static (F2FlightProfile profile, F2FlightStepInput input) Case(ShipControl raw, F2SyntheticFlightProfiles.Options o = null, Vector2 velocity = default, float omega = 0f, bool flightAssist = true, bool lost = false, bool withYaw = true)
        {
            var defaults = o ?? new F2SyntheticFlightProfiles.Options();
            var profile = F2SyntheticFlightProfiles.Flight(defaults, withYaw);
            var ttx = Ttx();
            var state = State(profile, defaults, ttx, velocity, omega);
            return (profile, Input(profile, state, raw, flightAssist, lost, ttx));
        }

        /// <summary>
        /// Single throws when an id has no entry or several, so these lookups also check that each
        /// module appears once in the ledger or grant list.
        /// </summary>
        private static double Actual(F2FlightStepResult r, string id) => r.ActualJ.Single(x => x.id == id).energyJ;
        private static GovernorPropulsionGrantV03 Grant(F2FlightStepResult r, string id) => r.Grants.Single(x => x.moduleId == id);
        private static double Fuel(GovernorStateV03 s) => s.resourceMassKg.Single(x => x.id == "fuel-main").massKg;
        /// <summary>
        /// Compares nested governor data by its serialised text rather than by reference.
        /// </summary>
        private static string Json(object v) => JsonSerializer.Serialize(v);

        [Test]
        public void HudRequestPrecedesThermalLimitsAndDoesNotReplacePaidDemand()
        {
            // Hot ship at 694.8 K, full forward thrust, flight assist off.
            var (profile, input) = Case(new ShipControl { Thrust = 1f }, new F2SyntheticFlightProfiles.Options { ShipTemperatureK = 694.8 }, default, 0f, false);
            var result = F2FlightStep.Step(input);
            // Reflection turns a missing HudRequestedJ property into an assertion failure with a
            // message rather than a build error.
            var requestedProperty = typeof(F2FlightStepResult).GetProperty("HudRequestedJ");
            Assert.That(requestedProperty, Is.Not.Null, "HUD требует отдельный исходный запрос, не DemandJ");
            var requested = ((EnergyAmountV03[])requestedProperty.GetValue(result)).Single(x => x.id == "prop-forward").energyJ;
            // The HUD request is rated power over one tick, RatedW / 30 joules; a 300000 W
            // thruster would ask for 10000 J.
            Assert.That(requested, Is.EqualTo(F2SyntheticFlightProfiles.RatedW("prop-forward") / 30d).Within(1e-6));
            // At this temperature only 26 percent of the request is paid, so the HUD request must
            // differ from what was paid.
            Assert.That(Actual(result, "prop-forward") / requested, Is.EqualTo(0.26d).Within(1e-5));
            // DemandJ equals the paid amount, which is why it cannot serve as the HUD's view of
            // the request.
            Assert.That(result.DemandJ.Single(x => x.id == "prop-forward").energyJ, Is.EqualTo(Actual(result, "prop-forward")).Within(1e-6));
            // One electrical dispatch per step; several tests below repeat this check.
            Assert.That(result.Governor.trace.electricalDispatchCount, Is.EqualTo(1));
        }

        [Test]
        public void HudNeutralPilotStillObservesFlightAssistRequest()
        {
            // Neutral stick while moving at 100 m/s with assist on: the assist law makes a
            // request, and the HUD must show it even though the pilot asked for nothing.
            var (profile, input) = Case(new ShipControl(), null, new Vector2(100f, 0f), 0f, true);
            var result = F2FlightStep.Step(input);
            Assert.That(result.HudRequestedJ.Where(x => x.id != F2SyntheticFlightProfiles.Service).Any(x => x.energyJ > 0d), Is.True);
            Assert.That(result.Governor.trace.electricalDispatchCount, Is.EqualTo(1));
        }

        /// <summary>
        /// Military class in Combat mode with full thrust. Each case pins the thermal ratio of
        /// every observation; at 700 K the forward output is zero, and above 680 K it stays at
        /// full.
        /// </summary>
        [TestCase(685.0, 1.0)]
        [TestCase(695.0, 1.0)]
        [TestCase(235.0, 0.875)]
        [TestCase(700.0, 0.0)]
        public void HudMilitaryOverridesOnlyHotDeratingAndStopsAtCritical(double temperature, double expectedThermal)
        {
            var defaults = new F2SyntheticFlightProfiles.Options { ShipTemperatureK = temperature };
            var source = F2SyntheticFlightProfiles.Flight(defaults);
            var governor = source.Governor;
            // The source governor is edited before Create, so the new class and allowed modes go
            // into the rebuilt profile.
            governor.ship.@class = "Military";
            governor.modes.allowed = new[] { F2SyntheticFlightProfiles.Normal, F2SyntheticFlightProfiles.Combat };
            // Reuses the source channels and service requests, with durability derived again from
            // the edited governor.
            var profile = F2FlightProfile.Create(governor, F2SyntheticFlightProfiles.Revision, source.Forward, source.Reverse, source.Lateral, source.Yaw, new[] { F2SyntheticFlightProfiles.Fuel }, source.ServiceRequests, F2SyntheticFlightProfiles.Durability(governor));
            var state = State(profile, defaults, Ttx());
            var input = Input(profile, state, new ShipControl { Thrust = 1f }, false, false, null);
            input.RequestedMode = "Combat";
            var result = F2FlightStep.Step(input);
            var observations = F2HudObservation.Build(profile, result.Next.Durability, result.Next.Governor, temperature, result, out var electric);
            foreach (var observation in observations) Assert.That(observation.ThermalRatio, Is.EqualTo(expectedThermal).Within(.0001));
            // Observations line up with the durability module array, so a module's index there
            // picks its observation.
            int index = Array.FindIndex(result.Next.Durability.Modules, m => m.ModuleId == F2SyntheticFlightProfiles.Forward);
            // The 235 K case has no output-ratio check; only its thermal ratio is asserted above.
            if (temperature == 700d) Assert.That(observations[index].OutputRatio, Is.Zero);
            else if (temperature > 680d) Assert.That(observations[index].OutputRatio, Is.EqualTo(1).Within(.0001));
        }

        [Test]
        public void HudGeneratorCapacityIsNotSmallCurrentLoad()
        {
            // Empty storage, neutral stick and assist off, so the generator barely works this
            // tick; its observation must still show full output.
            var (profile, input) = Case(new ShipControl(), new F2SyntheticFlightProfiles.Options { ChargeJ = 0d }, default, 0f, false);
            var result = F2FlightStep.Step(input);
            var observations = F2HudObservation.Build(profile, result.Next.Durability, result.Next.Governor, 300d, result, out _);
            int index = Array.FindIndex(result.Next.Durability.Modules, m => m.ModuleId == F2SyntheticFlightProfiles.Generator);
            Assert.That(observations[index].OutputRatio, Is.EqualTo(1).Within(.0001));
            // Generator work must stay under ten percent of 3e6 / 30 J, that is below 10000 J for
            // this tick.
            Assert.That(result.WorkJ.Where(x=>x.id==F2SyntheticFlightProfiles.Generator).Sum(x=>x.energyJ), Is.LessThan(3e6/30d*.1));
        }

        [Test]
        public void HudKeepsPowerAndFuelCausesWhenFinalReasonIsFuel()
        {
            // No generator, 100 J in storage and 1e-6 kg of fuel, so the forward thruster runs
            // short of both charge and fuel.
            var options = new F2SyntheticFlightProfiles.Options { WithGenerator = false, ChargeJ = 100, FuelKg = .000001 };
            var governor = F2SyntheticFlightProfiles.Governor(options);
            // Gives the forward module an electric cost per joule, so it draws charge as well as
            // fuel.
            governor.modules.Single(m => m.id == F2SyntheticFlightProfiles.Forward).electricJPerJ = F2SyntheticFlightProfiles.S(1d, "1");
            // Profile with only the forward channel and no service requests, so nothing else
            // competes for the 100 J.
            var profile = F2FlightProfile.Create(governor, F2SyntheticFlightProfiles.Revision, new F2PropulsionChannel(F2SyntheticFlightProfiles.Forward, F2SyntheticFlightProfiles.RatedW(F2SyntheticFlightProfiles.Forward)), null, null, null, new[] { F2SyntheticFlightProfiles.Fuel }, Array.Empty<ModuleRequestV03>(), F2SyntheticFlightProfiles.Durability(governor));
            var ttx = Ttx();
            var state = State(profile, options, ttx);
            var input = Input(profile, state, new ShipControl { Thrust = 1f }, false, false, ttx);
            var result = F2FlightStep.Step(input);
            var observations = F2HudObservation.Build(profile, result.Next.Durability, result.Next.Governor, 300d, result, out var electric);
            int index = Array.FindIndex(result.Next.Durability.Modules, m => m.ModuleId == F2SyntheticFlightProfiles.Forward);
            // The cause bitmask keeps power-limited alongside a fuel cause (empty or reserved),
            // even though fuel is the final reason.
            Assert.That(observations[index].Causes & F2HudCodec.Cause("power-limited"), Is.Not.Zero);
            Assert.That(observations[index].Causes & (F2HudCodec.Cause("resource-empty") | F2HudCodec.Cause("resource-reserved")), Is.Not.Zero);
            // The electric state is read from the bits above the low seven of the packed value.
            Assert.That((F2ElectricState)(electric >> 7), Is.EqualTo(F2ElectricState.PowerLimited));
            Assert.That(result.Governor.trace.electricalDispatchCount, Is.EqualTo(1));
        }

        [Test]
        public void HudObservationCostAndNearDirectionReceipt()
        {
            // Steps at 675 K with full thrust and assist off.
            var (_, input) = Case(new ShipControl { Thrust = 1f }, new F2SyntheticFlightProfiles.Options { ShipTemperatureK = 675d }, default, 0f, false);
            // Steps the same input 200 times and prints the average microseconds spent on HUD
            // observation; the timing is only logged, never asserted.
            long total = 0; for (int i=0;i<200;i++) total += F2FlightStep.Step(input).HudObservationTicks;
            TestContext.WriteLine($"HUD nominal Laws observation: {total * 1_000_000d / Stopwatch.Frequency / 200d:F3} us/step (200 samples)");
            var result = F2FlightStep.Step(input);
            // The same result is observed at 676 K and at 674 K; only the hotter one reports a
            // near-heat distance, of 4 K.
            var hot = F2HudObservation.Build(input.Profile, result.Next.Durability, result.Next.Governor, 676d, result, out _);
            int index = Array.FindIndex(result.Next.Durability.Modules, m => m.ModuleId == F2SyntheticFlightProfiles.Forward);
            Assert.That(hot[index].NearHeatK, Is.EqualTo(4d));
            var away = F2HudObservation.Build(input.Profile, result.Next.Durability, result.Next.Governor, 674d, result, out _);
            Assert.That(away[index].NearHeatK, Is.Null);
        }

        [Test]
        public void FullGrantMatchesLegacyFlightPhysicsAndLedgerMatchesActual()
        {
            // full-grant движение совпадает с прежней force law.
            var raw = new ShipControl { Thrust = .8f, StrafeX = -.6f, YawInput = .7f };
            // Moving and spinning, with assist on and thrust, strafe and yaw all set.
            var (_, input) = Case(raw, null, new Vector2(30f, -5f), .2f);
            var result = F2FlightStep.Step(input);
            // Resources are ample, so each grant equals its request within a relative 1e-9.
            foreach (var g in result.Grants) Assert.That(g.grantedJ, Is.EqualTo(g.requestedJ).Within(1e-9*g.requestedJ), "достаточный ресурс → 100% " + g.moduleId);
            // Reference parameters take the mass and inertia stored in the state.
            var prepared = input.Ttx.Nominal; prepared.MassKg = input.State.MassKg; prepared.InertiaKgm2 = input.State.InertiaKgm2;
            var kin = input.State.Kinematics; var velocity = kin.LinearVelocity; var rotation = kin.Rotation;
            // Applies the assist law to the raw control and passes raw yaw through unchanged, then
            // integrates; the step's kinematics must match exactly, with no tolerance.
            var law = FlightAssistLaw.Apply(raw, velocity, rotation, prepared, input.Ttx.Assist, Dt, true);
            var candidate = new ShipControl { Thrust = law.Thrust, StrafeX = law.StrafeX, YawInput = raw.YawInput };
            ShipIntegrator.Step(ref kin, candidate, prepared, CPrime, Dt);
            var next = result.Next.Kinematics;
            Assert.That(next.Position.X, Is.EqualTo(kin.Position.X)); Assert.That(next.Position.Y, Is.EqualTo(kin.Position.Y));
            Assert.That(next.Rotation, Is.EqualTo(kin.Rotation)); Assert.That(next.LinearVelocity.X, Is.EqualTo(kin.LinearVelocity.X));
            Assert.That(next.AngularVelocity, Is.EqualTo(kin.AngularVelocity)); Assert.That(next.TurnDir, Is.EqualTo(kin.TurnDir));
            // For every paid module, actual is between 0 and granted and granted is at most
            // requested, and the governor package's useful output equals actual. A module with no
            // package counts as zero useful output.
            foreach (var actual in result.ActualJ)
            {
                var grant = Grant(result, actual.id);
                Assert.That(actual.energyJ, Is.InRange(0d, grant.grantedJ), actual.id);
                Assert.That(grant.grantedJ, Is.LessThanOrEqualTo(grant.requestedJ), actual.id);
                var useful = result.Governor.packages.FirstOrDefault(x => x.moduleId == actual.id)?.usefulOutputJ ?? 0d;
                Assert.That(useful, Is.EqualTo(actual.energyJ), actual.id);
            }
            // Forward pays 0.8 of rated power for one tick; 300000 W would give 8000 J.
            Assert.That(Actual(result, F2SyntheticFlightProfiles.Forward), Is.EqualTo(F2SyntheticFlightProfiles.RatedW(F2SyntheticFlightProfiles.Forward)*.8/30).Within(1e-3));
            Assert.That(Actual(result, F2SyntheticFlightProfiles.Reverse), Is.EqualTo(0));
            Assert.That(result.Governor.trace.electricalDispatchCount, Is.EqualTo(1));
            Assert.That(result.Next.Tick, Is.EqualTo(1));
            // Fuel burned may exceed the chemical thrusters' packages, since the generator draws
            // on the same tank, but never falls short of them.
            double burned = Fuel(input.State.Governor) - Fuel(result.Next.Governor);
            double chemical = result.Governor.packages.Where(x => x.moduleId == F2SyntheticFlightProfiles.Forward || x.moduleId == F2SyntheticFlightProfiles.Reverse).Sum(x => x.resourceKg.Sum(k => k.massKg));
            Assert.That(burned, Is.GreaterThanOrEqualTo(chemical - 1e-12), "топливо химии + генератора по факту");
        }

        [Test]
        public void CoastingWithZeroEffortPaysNoPropulsion()
        {
            // Assist off and neutral stick: nothing is paid, the service module is the only
            // package, no fuel burns and velocity holds at 12 m/s.
            var (_, input) = Case(new ShipControl(), null, new Vector2(12f, 3f), 0f, false);
            var result = F2FlightStep.Step(input);
            Assert.That(result.ActualJ.All(x => x.energyJ == 0d), Is.True);
            Assert.That(result.Governor.packages.Select(x => x.moduleId), Is.EqualTo(new[] { F2SyntheticFlightProfiles.Service }));
            Assert.That(Fuel(result.Next.Governor), Is.EqualTo(Fuel(input.State.Governor)), "накат не сжигает топливо");
            Assert.That(result.Next.Kinematics.LinearVelocity.X, Is.EqualTo(12f).Within(1e-4f));
        }

        [Test]
        public void TypedYawAndAssistUseGrantedAuthority()
        {
            // The heading target equals the state's default rotation of 0.4 rad, so no torque is
            // needed and yaw costs nothing.
            var heading = new ShipControl { YawKind = YawCommandKind.HeadingTarget, YawHeadingRad = .4f };
            var h = F2FlightStep.Step(Case(heading, null).input);
            Assert.That(h.Effort.TorqueNm, Is.EqualTo(0f));
            Assert.That(Actual(h, F2SyntheticFlightProfiles.Yaw), Is.EqualTo(0d));
            // Neutral stick with 0.5 rad/s spin and assist on: yaw is paid and the spin drops
            // below 0.5 rad/s.
            var neutral = F2FlightStep.Step(Case(new ShipControl(), null, default, .5f).input);
            Assert.That(Actual(neutral, F2SyntheticFlightProfiles.Yaw), Is.GreaterThan(0d));
            Assert.That(neutral.Next.Kinematics.AngularVelocity, Is.LessThan(.5f));
            // A brake command at rest pays no translation module; the same command at 40 m/s
            // forward pays the reverse thruster.
            var brakeIdle = F2FlightStep.Step(Case(new ShipControl { StrafeY = -1f }, null).input);
            Assert.That(Actual(brakeIdle, F2SyntheticFlightProfiles.Forward) + Actual(brakeIdle, F2SyntheticFlightProfiles.Reverse) + Actual(brakeIdle, F2SyntheticFlightProfiles.Lateral), Is.EqualTo(0d));
            var brake = F2FlightStep.Step(Case(new ShipControl { StrafeY = -1f }, null, new Vector2(40f, 0f)).input);
            Assert.That(Actual(brake, F2SyntheticFlightProfiles.Reverse), Is.GreaterThan(0d), "торможение — реальная работа реверса");
            // With control lost, full thrust and yaw input: forward is not paid, yet yaw work
            // still is.
            var lost = new ShipControl { Thrust = 1f, YawInput = 1f };
            var err = F2FlightStep.Step(Case(lost, null, default, .5f, true, true).input);
            Assert.That(Actual(err, F2SyntheticFlightProfiles.Forward), Is.EqualTo(0d));
            Assert.That(Actual(err, F2SyntheticFlightProfiles.Yaw), Is.GreaterThan(0d));
            // Control lost with no charge and no generator: yaw cannot be paid, so angular
            // acceleration is zero and spin stays at 0.5 rad/s.
            var dead = F2FlightStep.Step(Case(new ShipControl(), new F2SyntheticFlightProfiles.Options { ChargeJ = 0d, WithGenerator = false }, default, .5f, true, true).input);
            Assert.That(dead.AlphaEffRadPerSec2, Is.EqualTo(0f));
            Assert.That(Actual(dead, F2SyntheticFlightProfiles.Yaw), Is.EqualTo(0d));
            Assert.That(dead.Next.Kinematics.AngularVelocity, Is.EqualTo(.5f).Within(1e-6f), "бесплатного yaw нет");
        }

        [Test]
        public void FuelAndElectricFailuresAreDifferent()
        {
            // Full thrust and full strafe with assist off, used to separate fuel failures from
            // electric ones.
            var raw = new ShipControl { Thrust = 1f, StrafeX = 1f };
            // No fuel: the forward grant is zero with reason resource-empty, while the lateral
            // channel still gives strafe force.
            var dry = F2FlightStep.Step(Case(raw, new F2SyntheticFlightProfiles.Options { FuelKg = 0d }, default, 0f, false).input);
            Assert.That(Grant(dry, F2SyntheticFlightProfiles.Forward).grantedJ, Is.EqualTo(0d));
            Assert.That(Grant(dry, F2SyntheticFlightProfiles.Forward).reason, Is.EqualTo("resource-empty"));
            Assert.That(dry.Effort.BodyThrustN, Is.EqualTo(0f));
            Assert.That(dry.Effort.BodyStrafeN, Is.GreaterThan(0f));
            // Empty storage and no generator: chemical forward thrust still works, but the lateral
            // grant is power-limited and gives no force.
            var flat = F2FlightStep.Step(Case(raw, new F2SyntheticFlightProfiles.Options { ChargeJ = 0d, WithGenerator = false }, default, 0f, false).input);
            Assert.That(flat.Effort.BodyThrustN, Is.GreaterThan(0f), "пустой накопитель не выключает химию");
            Assert.That(flat.Effort.BodyStrafeN, Is.EqualTo(0f));
            Assert.That(Grant(flat, F2SyntheticFlightProfiles.Lateral).reason, Is.EqualTo("power-limited"));
            // With a generator and empty storage, fuel burned exceeds the forward thruster's own
            // chemical share.
            var genInput = Case(raw, new F2SyntheticFlightProfiles.Options { ChargeJ = 0d }, default, 0f, false).input;
            var gen = F2FlightStep.Step(genInput);
            Assert.That(gen.Effort.BodyStrafeN, Is.GreaterThan(0f));
            double chemicalKg = gen.Governor.packages.Where(x=>x.moduleId==F2SyntheticFlightProfiles.Forward).Sum(x=>x.resourceKg.Sum(k=>k.massKg));
            Assert.That(Fuel(genInput.State.Governor)-Fuel(gen.Next.Governor), Is.GreaterThan(chemicalKg), "генератор тратит общее топливо");
            // At 705 K every grant is zero with critical-hot-stop, and thrust is zero.
            var hot = F2FlightStep.Step(Case(raw, new F2SyntheticFlightProfiles.Options { ShipTemperatureK = 705f }, default, 0f, false).input);
            Assert.That(hot.Grants.All(g => g.grantedJ == 0d && g.reason == "critical-hot-stop"), Is.True);
            Assert.That(hot.Effort.BodyThrustN, Is.EqualTo(0f));
        }

        [Test]
        public void CriticalStopRestartsOnlyInsideRestartBand()
        {
            // Latches every module hot with the given ready tick, then Project folds the edited
            // durability into the governor that Step receives.
            F2FlightStepResult Run(double temperature, long readyTick)
            {
                var o = new F2SyntheticFlightProfiles.Options { ShipTemperatureK = temperature }; var raw = new ShipControl { Thrust = 1f };
                var input = Case(raw, o, default, 0f, false).input;
                foreach (var module in input.State.Durability.Modules) { module.ThermalLatch = F2ThermalLatch.Hot; module.ThermalReadyTick = readyTick; }
                input.State.Governor = F2ModuleDurability.Project(input.State.Durability, input.State.Governor);
                return F2FlightStep.Step(input);
            }
            // 695 K lies outside the restart band, so the latched forward module stays off and the
            // governor records a named protection decision.
            var outside = Run(695.0, 0L);
            Assert.That(Grant(outside, F2SyntheticFlightProfiles.Forward).grantedJ, Is.EqualTo(0d), "гистерезис рестарта: T₀ вне полосы");
            Assert.That(outside.Governor.decisions.Any(d => d.id == "protection:" + F2SyntheticFlightProfiles.Forward + ":critical-hot-stop"), Is.True, "причина остановки названа");
            // In the band but the ready tick of 300 is still ahead, so the cooldown has not ended;
            // with ready tick 0 the module runs again.
            Assert.That(Grant(Run(300.0, 300L), F2SyntheticFlightProfiles.Forward).grantedJ, Is.EqualTo(0d), "в полосе, но cooldown C_tau ещё идёт");
            Assert.That(Grant(Run(300.0, 0L), F2SyntheticFlightProfiles.Forward).grantedJ, Is.GreaterThan(0d), "в полосе рестарта и после C_tau модуль снова работает");
        }

        [Test]
        public void MassRefreshPreservesVelocity()
        {
            // 0.02 kg of fuel at full thrust runs out during the tick, so the forward grant is
            // partial.
            var o = new F2SyntheticFlightProfiles.Options { FuelKg = .02 };
            var raw = new ShipControl { Thrust = 1f };
            var (profile, input) = Case(raw, o, default, 0f, false);
            var result = F2FlightStep.Step(input);
            double fuelEnd = Fuel(result.Next.Governor);
            Assert.That(Grant(result, F2SyntheticFlightProfiles.Forward).grantedJ, Is.LessThan(Grant(result, F2SyntheticFlightProfiles.Forward).requestedJ), "запас кончился посреди такта");
            Assert.That(result.Effort.BodyThrustN, Is.LessThan(input.Ttx.Nominal.ThrustForwardN));
            Assert.That(fuelEnd, Is.GreaterThanOrEqualTo(0).And.LessThan(1e-4d));
            // Next mass is base mass plus the fuel actually left; fuel is not counted twice.
            Assert.That(result.Next.MassKg, Is.EqualTo(input.Ttx.BaseMassKg + (float)fuelEnd), "масса = база + фактический остаток, без удвоения");
            // Контроль без refresh: те же разгон, вращение и тяга, но масса стартовая.
            var withoutRefresh = input.Ttx.Nominal; withoutRefresh.MassKg = result.StartMassKg; withoutRefresh.InertiaKgm2 = input.State.InertiaKgm2; withoutRefresh.ThrustForwardN = result.Effort.BodyThrustN;
            var kin = input.State.Kinematics; var resolved = result.Effort;
            ShipIntegrator.StepResolved(ref kin, resolved, withoutRefresh, CPrime, Dt);
            Assert.That(result.Next.Kinematics.LinearVelocity.X, Is.EqualTo(kin.LinearVelocity.X));
            Assert.That(result.Next.Kinematics.LinearVelocity.Y, Is.EqualTo(kin.LinearVelocity.Y));
            // Coast: масса дважды не считается.
            var nextState = input.State.Fork();
            // Scales stored mass and inertia by 1.5 on a fork; the step still reports the original
            // start and next mass, so the stored value is not added on top.
            nextState.MassKg *= 1.5f; nextState.InertiaKgm2 *= 1.5f;
            var coast = F2FlightStep.Step(Input(profile, nextState, new ShipControl(), false, false, input.Ttx));
            Assert.That(coast.StartMassKg, Is.EqualTo(input.State.MassKg));
            Assert.That(coast.Next.MassKg, Is.EqualTo(input.State.MassKg), "повтор refresh идемпотентен");
            // Stepping the same input again gives the same next governor, so Step does not spend
            // from the input's state.
            Assert.That(Json(F2FlightStep.Step(input).Next.Governor), Is.EqualTo(Json(result.Next.Governor)), "чистая функция: повтор не расходует второй раз");
        }

        [Test]
        public void RefusalsLeaveStateKinematicsRngAndMassUntouched()
        {
            // Moving, spinning and thrusting with assist on, so a refusal has governor, kinematics
            // and mass it could disturb.
            var (profile, input) = Case(new ShipControl { Thrust = 1f }, null, new Vector2(5f, 0f), .1f, true);
            string governorBefore = Json(input.State.Governor); var kinBefore = input.State.Kinematics; float massBefore = input.State.MassKg;
            // Each check builds a new input over the same state, breaks one field and expects
            // ArgumentException; Assert.Catch also accepts exception types derived from it.
            void Check(Action<F2FlightStepInput> corrupt, string label)
            {
                var raw = input.Pilot.Raw; var copy = Input(profile, input.State, raw, true, false, input.Ttx);
                corrupt(copy);
                Assert.Catch<ArgumentException>(() => F2FlightStep.Step(copy), label);
                // After each refusal the caller's governor (including its RNG), kinematics and
                // mass must be unchanged.
                Assert.That(Json(input.State.Governor), Is.EqualTo(governorBefore), label + " governor/RNG"); Assert.That(input.State.Kinematics, Is.EqualTo(kinBefore), label + " kinematics"); Assert.That(input.State.MassKg, Is.EqualTo(massBefore), label + " mass");
            }
            Check(x=>x.DeltaTime=1f/60f,"dt 1/60"); Check(x=>x.DeltaTime=float.NaN,"dt NaN"); Check(x=>x.ExpectedShipInstanceId="session-a:ship-2","чужой экземпляр"); Check(x=>x.Profile=F2SyntheticFlightProfiles.Flight(new F2SyntheticFlightProfiles.Options { Revision = "synthetic-2" }),"другая revision"); Check(x=>x.Pilot=new F2PilotInput{Raw=new ShipControl{Thrust=float.NaN}},"NaN ввод"); Check(x=>x.Pilot=new F2PilotInput{Raw=new ShipControl{YawKind=YawCommandKind.HeadingTarget,YawHeadingRad=float.PositiveInfinity}},"Inf курс"); Check(x=>x.CPrime=float.PositiveInfinity,"Inf c'");
            Check(x =>
            {
                // A very large tick index on a fork; the shared state is not touched.
                var s = x.State.Fork(); s.Governor.tickIndex = 9007199254740991L; x.State = s;
            }, "исчерпанный tick");
            Check(x =>
            {
                // NaN angular momentum on a fork, left as the only bad value.
                var s = x.State.Fork(); var k = s.Kinematics; k.AngularMomentum = float.NaN; s.Kinematics = k; x.State = s;
            }, "NaN кинематика");
            // Create refuses a bad profile before any step, with a refusal code instead of a
            // generic argument error.
            var durability = F2SyntheticFlightProfiles.Durability(F2SyntheticFlightProfiles.Governor());
            Assert.That(
                Assert.Catch<F2FlightRefusalException>(() =>
                    F2FlightProfile.Create(
                        F2SyntheticFlightProfiles.Governor(),
                        "x",
                        new F2PropulsionChannel("prop-ghost", 1d),
                        null,
                        null,
                        null,
                        null,
                        null,
                        durability))!.Code,
                Is.EqualTo("UNKNOWN_CHANNEL"),
                "неизвестный канал");
            // A rated power far above the module cap gives INVALID_PROFILE.
            Assert.That(
                Assert.Catch<F2FlightRefusalException>(() =>
                    F2FlightProfile.Create(
                        F2SyntheticFlightProfiles.Governor(),
                        "x",
                        new F2PropulsionChannel("prop-forward", 1e12),
                        null,
                        null,
                        null,
                        null,
                        null,
                        durability))!.Code,
                Is.EqualTo("INVALID_PROFILE"),
                "rated выше requestCap");
            // The unbroken input still steps normally after all the refusals.
            Assert.That(F2FlightStep.IsThirtyHz(Dt), Is.True);
            Assert.That(F2FlightStep.Step(input).Next.Tick, Is.EqualTo(1));
        }

        [Test]
        public void OnlyCanonicalStepIsIntegratedAndImpulseMatchesPaidWork()
        {
            var (_, input) = Case(new ShipControl { Thrust = 1f }, null, default, 0f, false);
            // A rounded decimal and the float just above Dt: both fail IsThirtyHz, and Step
            // refuses them with WRONG_CLOCK.
            foreach (float dt in new[]{ 0.033334f, BitConverter.Int32BitsToSingle(BitConverter.SingleToInt32Bits(Dt)+1) })
            {
                Assert.That(F2FlightStep.IsThirtyHz(dt), Is.False, "dt " + dt.ToString("R", CultureInfo.InvariantCulture));
                input.DeltaTime = dt; var refusal = Assert.Throws<F2FlightRefusalException>(() => F2FlightStep.Step(input)); Assert.That(refusal!.Code, Is.EqualTo("WRONG_CLOCK"));
            }
            // The input was changed in the loop, so Dt is restored before the step that must
            // succeed.
            input.DeltaTime = Dt; var result = F2FlightStep.Step(input);
            // Starting at rest, momentum magnitude is scaled by start mass over next mass. Paid
            // impulse is paid energy times thrust per rated watt; at full grant that is
            // ThrustForwardN / 30 newton-seconds.
            double impulse = (double)result.Next.Kinematics.LinearMomentum.Magnitude * result.StartMassKg / result.Next.MassKg;
            double paid = Actual(result, F2SyntheticFlightProfiles.Forward) * input.Ttx.Nominal.ThrustForwardN / F2SyntheticFlightProfiles.RatedW(F2SyntheticFlightProfiles.Forward);
            Assert.That(paid, Is.GreaterThan(0d));
            // A relative tolerance of eight single-precision epsilons.
            Assert.That(System.Math.Abs(impulse - paid) / paid, Is.LessThan(8 * 1.1920929e-7d), "импульс = оплаченная работа");
        }

        [Test]
        public void ForkIsDeepAndProfileIsImmutable()
        {
            var (profile, input) = Case(default, null);
            // Changes fuel and RNG on a fork; the original keeps its 120 kg and its RNG state.
            var branch = input.State.Fork(); branch.Governor.resourceMassKg[0].massKg = 1d; branch.Governor.rng.state = 7;
            Assert.That(Fuel(input.State.Governor), Is.EqualTo(120.0)); Assert.That(input.State.Governor.rng.state, Is.Not.EqualTo(7));
            // Writing through profile.Governor must not change what the profile returns later.
            profile.Governor.modules[0].capW.value = 0d; Assert.That(profile.Governor.modules[0].capW.value, Is.Not.EqualTo(0d));
        }

        [Test]
        public void MissingYawChannelGivesNoFreeYaw()
        {
            // Without a yaw channel, yaw input gives no grant, no torque and no angular
            // acceleration.
            var r = F2FlightStep.Step(Case(new ShipControl { YawInput = 1f }, null, withYaw: false).input);
            Assert.That(r.AlphaEffRadPerSec2, Is.EqualTo(0f));
            Assert.That(r.Effort.TorqueNm, Is.EqualTo(0f));
            Assert.That(r.Grants.Any(g => g.moduleId == F2SyntheticFlightProfiles.Yaw), Is.False);
        }
    }
}
