/*
 * Tests how a flight state is compared against its anchor, and how a replay chain advances flight
 * states. SetUp loads the ship catalog and the fixed presets, picks the `diesel_pony/start`
 * fixture and takes its flight profile. TearDown resets both registries after each test. Tolerance
 * tests turn an anchor into a flight state, nudge one field, and check which `F2AnchorMatchKind`
 * `F2AnchorTolerance.Compare` reports. Replay tests run `F2ReplayChain` next to plain
 * `F2FlightStep.Step`, compare the two results bit for bit, and check when a state carries a
 * provisional mark or a verified mark.
 */
using System;
using System.Linq;
using NUnit.Framework;
using ALRALOR.Shared.ECS.Systems;
using ALRALOR.Shared.PowerThermal;
using ALRALOR.Shared.PowerThermal.Flight;
using ALRALOR.Shared.Physics;
using ALRALOR.Shared.Ships;
using ALRALOR.Shared.Tests.Network;

namespace ALRALOR.Shared.Tests.PowerThermal
{
    using Math = System.Math;
    /// <summary>
    /// Два правила, проверенных вместе:
    /// <para>— допуск прощает расхождение только в непрерывных полях;
    ///   дискретные поля должны совпадать точно;</para>
    /// <para>— цепочка проигрывания шагает по промежуточным состояниям
    ///   и выдаёт проверенное состояние только на финише.</para>
    /// </summary>
    [TestFixture]
    public sealed class F2ReplayToleranceTests
    {
        /// <summary>
        /// Both fields are set again in each SetUp, from the fixture named there.
        /// </summary>
        private F2AnchorFixtures.Fixture _f;
        private F2FlightProfile _profile;

        [SetUp]
        public void SetUp()
        {
            // The catalog and presets are loaded before the fixture is looked up. TearDown clears
            // them, so no test sees registry contents left by an earlier one.
            ALRALOR.Server.Config.ShipCatalogLoader.LoadDirectory(WorldContentTestSetup.DiscoveryRoot);
            ALRALOR.Server.Config.FixedShipPresetLoader.LoadFromFile(
                System.IO.Path.Combine(AppContext.BaseDirectory, "configs", "ship-presets", "f1.json"));
            // `First` throws if no fixture has this exact name, and the whole fixture then fails
            // in SetUp.
            _f = F2AnchorFixtures.All().First(x => x.Name == "diesel_pony/start");
            _profile = _f.Store.Profile(_f.Key);
        }
        [TearDown] public void TearDown() { ShipCatalog.Reset(); FixedShipPresets.Reset(); }

        /// <summary>
        /// Every call builds a fresh anchor from the same fixture data, with default kinematics,
        /// mode "Normal" and the current profile. Tests call it twice when they need two
        /// independent starting states.
        /// </summary>
        private F2OwnerAnchor Anchor() => F2OwnerAnchor.Read(
            _f.Key.ShipInstanceId, 1, 1, 1, 1,
            new ShipKinematicState(), _f.Entity.mass.Mass_kg, _f.Entity.mass.Inertia_kgm2,
            CargoMassSystem.DryPlusCargoKg(_f.Entity), _f.World.F2Adapter.Environment,
            "Normal", true, _f.Tree(), _profile);

        /// <summary>
        /// Each input is one step of 1/30 s. Only the thrust fraction varies. Mass and inertia for
        /// `Ttx` come from the given state, so the input follows whatever state is passed in.
        /// </summary>
        private F2FlightStepInput Input(F2FlightState state, float thrust = 1f) => new F2FlightStepInput
        {
            Profile = _profile,
            State = state,
            ExpectedShipInstanceId = _f.Key.ShipInstanceId,
            Pilot = F2FlightInputs.Pilot(thrust, 0f, 0f, YawCommandKind.TorqueFraction, 0.2f, true, false),
            Ttx = F2FlightInputs.Ttx(
                _f.Entity.shipConfig.Config,
                state.MassKg, state.InertiaKgm2, CargoMassSystem.DryPlusCargoKg(_f.Entity)),
            CPrime = _f.World.SpeedOfLight,
            DeltaTime = 1f / 30f,
            Environment = _f.World.F2Adapter.Environment,
            RequestedMode = "Normal",
        };

        /// <summary>Состояние регулятора вместе с битами полей.</summary>
        private static string Bits(F2FlightState s)
        {
            // Uses `PeekGovernor` rather than `Governor`. The tests below show that reading
            // `Governor` counts as handing the state out and strips its marks, so taking a
            // fingerprint must not change the state. Floats enter as raw int32 bits, so any bit
            // difference shows, not only a numeric one.
            return F2ShipCheckpointV1.CanonicalJson(
                GovernorSchemaV03.Encode(s.PeekGovernor))
                + "|" + string.Join(",", new[]
                {
                    s.Kinematics.Position.X, s.Kinematics.Position.Y, s.Kinematics.Rotation,
                    s.Kinematics.LinearMomentum.X, s.Kinematics.LinearMomentum.Y,
                    s.Kinematics.AngularMomentum, s.Kinematics.LinearVelocity.X,
                    s.Kinematics.LinearVelocity.Y, s.Kinematics.AngularVelocity,
                    s.MassKg, s.InertiaKgm2,
                }.Select(BitConverter.SingleToInt32Bits))
                + "|" + s.Adapter.GeneratorLatched
                + "|" + s.Durability.Encode();
        }

        /// <summary>Сдвиг на <paramref name="n"/> ulp float-дроби относительно |<paramref name="a"/>|.</summary>
        private static double Ulps(double a, double n)
            => n * 1.1920928955078125e-07 * 2d * Math.Abs(a);

        // ---------------- допуск на одной паре состояний

        [Test]
        public void EqualStateIsExact()
        {
            // Two conversions of the same anchor should be indistinguishable, so only `Exact` is
            // accepted here, not `WithinTolerance`.
            var a = Anchor();
            // The edited state goes in the second position. A freshly converted, unedited state
            // goes in the third.
            var m = F2AnchorTolerance.Compare(a, a.ToFlightState(), a.ToFlightState());
            Assert.That(m.Kind, Is.EqualTo(F2AnchorMatchKind.Exact));
            Assert.That(m.Matches, Is.True);
        }

        /// <summary>
        /// Граница прощения непрерывного поля — четыре ulp: сдвиг энергии
        /// корабля до неё прощается, за ней — нет.
        /// </summary>
        [TestCase(3.0, F2AnchorMatchKind.WithinTolerance)]
        [TestCase(3.99, F2AnchorMatchKind.WithinTolerance)]
        [TestCase(4.5, F2AnchorMatchKind.OutsideTolerance)]
        [TestCase(8.0, F2AnchorMatchKind.OutsideTolerance)]
        public void ContinuousFieldBoundaryIsFourUlps(double ulps, F2AnchorMatchKind expected)
        {
            var a = Anchor();
            var p = a.ToFlightState();
            var g = p.Governor;
            // The energy must sit well above the floor, so that the ulp shift decides the outcome
            // rather than a floor rule.
            Assert.That(g.shipEnergyJ, Is.GreaterThan(1e3),
                "энергия корабля много выше пола");
            // Worked example: for energy 1000 J and 3 ulps, `Ulps` gives 3 ×
            // 1.1920928955078125e-07 × 2 × 1000 ≈ 7.15e-4 J added.
            g.shipEnergyJ += Ulps(g.shipEnergyJ, ulps);
            var m = F2AnchorTolerance.Compare(a, p, a.ToFlightState());
            // On failure, the message shows which field was compared and its worst ulp distance.
            Assert.That(m.Kind, Is.EqualTo(expected), m.Field + " " + m.WorstUlps);
            // The field name is checked only on the rejecting cases; a within-tolerance result
            // need not name one.
            if (expected == F2AnchorMatchKind.OutsideTolerance)
                Assert.That(m.Field, Is.EqualTo("governor.shipEnergyJ"));
        }

        /// <summary>
        /// Масса сравнивается в масштабе операнда: 3 ulp прощаются, 40 — нет.
        /// </summary>
        [Test]
        public void KinematicsAndMassUseOperandScale()
        {
            var a = Anchor();
            var p = a.ToFlightState();
            // Adding to the int32 bits of a positive finite float moves it up by exactly that many
            // representable values. For mass, this is a precise ulp count, not the scaled `Ulps`
            // helper.
            p.MassKg = BitConverter.Int32BitsToSingle(BitConverter.SingleToInt32Bits(p.MassKg) + 3);
            Assert.That(F2AnchorTolerance.Compare(a, p, a.ToFlightState()).Kind,
                Is.EqualTo(F2AnchorMatchKind.WithinTolerance), "3 ulp массы");
            // Starts again from `a.MassKg` rather than `p.MassKg`, so the offset is 40 ulps, not 3
            // + 40.
            p.MassKg = BitConverter.Int32BitsToSingle(BitConverter.SingleToInt32Bits(a.MassKg) + 40);
            Assert.That(F2AnchorTolerance.Compare(a, p, a.ToFlightState()).Kind,
                Is.EqualTo(F2AnchorMatchKind.OutsideTolerance), "40 ulp массы");
        }

        /// <summary>
        /// Расхождение массы ресурса ниже пола учёта прощается; сдвиг
        /// на десять ulp выше пола — уже нет.
        /// </summary>
        [Test]
        public void BelowAccountingFloorMatches()
        {
            var a = Anchor();
            var p = a.ToFlightState();
            var fuel = p.Governor.resourceMassKg.First();
            // Half the accounting floor is added, so the difference stays below the floor and must
            // still match.
            fuel.massKg += F2AnchorTolerance.MassFloorKg / 2;
            Assert.That(F2AnchorTolerance.Compare(a, p, a.ToFlightState()).Matches, Is.True,
                "ниже пола учёта массы");
            Assert.That(fuel.massKg, Is.GreaterThan(1.0));
            // The second comparison sees the half-floor offset plus a 10-ulp shift. The test
            // expects this to fall outside tolerance.
            fuel.massKg += Ulps(fuel.massKg, 10.0);
            Assert.That(F2AnchorTolerance.Compare(a, p, a.ToFlightState()).Kind,
                Is.EqualTo(F2AnchorMatchKind.OutsideTolerance));
        }

        /// <summary>
        /// Любое расхождение в дискретном поле — такт, ГСЧ, режим, защёлка,
        /// направление поворота, износ — не совпадение.
        /// </summary>
        [TestCase("tickIndex")]
        [TestCase("rng")]
        [TestCase("mode")]
        [TestCase("latch")]
        [TestCase("turnDir")]
        [TestCase("wearDraws")]
        [TestCase("wearStatus")]
        [TestCase("pendingRestart")]
        public void AnyDiscreteDifferenceIsNotAMatch(string what)
        {
            var a = Anchor();
            var p = a.ToFlightState();
            // Each case changes one discrete field by the smallest possible step: one tick, one
            // RNG state, one flag flip or one extra draw.
            switch (what)
            {
                case "tickIndex": p.Governor.tickIndex += 1; break;
                case "rng": p.Governor.rng.state += 1; break;
                case "mode":
                    // Swaps "Normal" and "Quiet". Any other mode becomes "Normal".
                    p.Governor.effectiveMode = p.Governor.effectiveMode == "Normal" ? "Quiet" : "Normal";
                    break;
                case "latch": p.Adapter.GeneratorLatched = !p.Adapter.GeneratorLatched; break;
                case "turnDir":
                    // The edit is made on the local copy `k` and written back to `p.Kinematics`.
                    var k = p.Kinematics;
                    k.TurnDir = -YawControlLaw.NormalizeTurnDir(k.TurnDir);
                    p.Kinematics = k;
                    break;
                case "wearDraws": p.Durability.Modules[0].RngDraws += 1; break;
                case "wearStatus": p.Durability.Modules[0].RestartArmed = !p.Durability.Modules[0].RestartArmed; break;
                case "pendingRestart":
                    // The pending-restart list is replaced by one entry holding the first module's
                    // id.
                    p.Durability.PendingRestart = new[] { p.Durability.Modules[0].ModuleId };
                    break;
            }
            var m = F2AnchorTolerance.Compare(a, p, a.ToFlightState());
            Assert.That(m.Kind, Is.EqualTo(F2AnchorMatchKind.DiscreteDiffers), what);
            Assert.That(m.Matches, Is.False);
        }

        // ---------------- проигрывание

        /// <summary>
        /// Цепочка проигрывания бит в бит повторяет полностью проверенные
        /// шаги; промежуточные состояния не доказаны, итог после финиша — доказан.
        /// </summary>
        [Test]
        public void ReplayChainEqualsFullyCheckedChain()
        {
            // The replay chain and the plain step start from two separately built states, then
            // advance in lockstep with the same inputs.
            var state0 = Anchor().ToFlightState();
            var replay = F2ReplayChain.Begin(_profile, state0);
            var fullState = Anchor().ToFlightState();
            // Thrust is 1 on ticks 0–14 and −0.5 on ticks 15–29 of each 30-tick block. Ninety
            // ticks give three full on/off cycles.
            for (int i = 0; i < 90; i++)
            {
                // Напор то включают, то уступают.
                float thrust = (i % 30) < 15 ? 1f : -0.5f;
                // Each step is fed `replay.Current`. `StepAcceptsOnlyItsCurrentState` shows the
                // chain refuses any other state.
                var stepped = replay.Step(Input(replay.Current, thrust));
                fullState = F2FlightStep.Step(Input(fullState, thrust)).Next;
                // While the chain runs, no intermediate state carries a verified mark for the
                // profile's governor.
                Assert.That(stepped.Next.VerifiedFor(_profile.GovernorUnsafe), Is.Null,
                    "промежуточное — не доказанное");
                Assert.That(Bits(stepped.Next), Is.EqualTo(Bits(fullState)), "такт " + i);
            }
            // Only `Finish` yields a state that carries the verified mark.
            var done = replay.Finish();
            Assert.That(done.VerifiedFor(_profile.GovernorUnsafe), Is.Not.Null,
                "итог проверен и доказан");
            Assert.That(Bits(done), Is.EqualTo(Bits(fullState)));
            // `Steps` counts every accepted step: 90 here.
            Assert.That(replay.Steps, Is.EqualTo(90));
        }

        /// <summary>
        /// Состояние, из которого уже выдан Governor, — не проверенный старт
        /// для цепочки.
        /// </summary>
        [Test]
        public void BeginRequiresVerifiedStart()
        {
            var handedOut = Anchor().ToFlightState();
            // Reading `Governor` alone is enough to make the state an unverified start.
            _ = handedOut.Governor;
            var e = Assert.Throws<F2FlightRefusalException>(() =>
                F2ReplayChain.Begin(_profile, handedOut));
            Assert.That(e.Code, Is.EqualTo("UNVERIFIED_REPLAY_START"));
        }

        [Test]
        public void StepAcceptsOnlyItsCurrentState()
        {
            var replay = F2ReplayChain.Begin(_profile, Anchor().ToFlightState());
            replay.Step(Input(replay.Current));
            // A fork has identical contents but is a different state, so `Step` refuses it with
            // `REPLAY_STATE_MISMATCH`.
            var e = Assert.Throws<F2FlightRefusalException>(() => replay.Step(Input(replay.Current.Fork())));
            Assert.That(e.Code, Is.EqualTo("REPLAY_STATE_MISMATCH"));
            // A fork carries neither the chain's provisional mark nor a verified mark.
            Assert.That(replay.Current.Fork().ProvisionalFor(replay), Is.Null, "Fork не переносит метку");
            Assert.That(replay.Current.Fork().VerifiedFor(_profile.GovernorUnsafe), Is.Null);
        }

        /// <summary>
        /// Вне своей цепочки промежуточное состояние проходит обычную полную
        /// проверку: шаг снимает с него метку, а испорченное состояние
        /// обычный шаг отвергает.
        /// </summary>
        [Test]
        public void ProvisionalStateIsFullyCheckedOutsideItsReplay()
        {
            var replay = F2ReplayChain.Begin(_profile, Anchor().ToFlightState());
            var stepped = replay.Step(Input(replay.Current)).Next;
            // A state produced by the chain is provisional only for this chain.
            Assert.That(stepped.ProvisionalFor(replay), Is.Not.Null);
            // Feeding it to the plain step removes the provisional mark. The assertion below
            // confirms this, showing the plain step did not take a trusted path.
            Assert.That(F2FlightStep.Step(Input(stepped)).Next, Is.Not.Null);
            Assert.That(stepped.ProvisionalFor(replay), Is.Null,
                "обычный шаг прошёл полной проверкой, а не доверенным путём");

            var other = F2ReplayChain.Begin(_profile, Anchor().ToFlightState());
            var bad = other.Step(Input(other.Current)).Next;
            // `ProvisionalFor` gives writable access without stripping the mark. A charge of −1
            // corrupts the state behind the mark.
            bad.ProvisionalFor(other).electricalChargeJ = -1;
            // The plain step checks the state fully and throws on the corruption; any exception
            // type is accepted here.
            Assert.That(() => F2FlightStep.Step(Input(bad)),
                Throws.InstanceOf<Exception>(), "обычный шаг не доверяет промежуточному");
        }

        [Test]
        public void FinishRejectsInvalidResult()
        {
            var replay = F2ReplayChain.Begin(_profile, Anchor().ToFlightState());
            replay.Step(Input(replay.Current));
            replay.Step(Input(replay.Current));
            // After two steps, the current state is corrupted through its provisional handle.
            replay.Current.ProvisionalFor(replay).electricalChargeJ = -1;
            // `Finish` validates the result and refuses it with `INVALID_STATE` instead of marking
            // it verified.
            var e = Assert.Throws<F2FlightRefusalException>(() => replay.Finish());
            Assert.That(e.Code, Is.EqualTo("INVALID_STATE"));
        }

        [Test]
        public void HandedOutProvisionalLosesMarkAndIsChecked()
        {
            var replay = F2ReplayChain.Begin(_profile, Anchor().ToFlightState());
            replay.Step(Input(replay.Current));
            // Writing through `Governor` hands the state out. The next line shows that this drops
            // the provisional mark.
            replay.Current.Governor.electricalChargeJ = -1;
            Assert.That(replay.Current.ProvisionalFor(replay), Is.Null);
            // With the mark gone, `Finish` refuses. Only the exception type is checked, not its
            // code.
            Assert.That(() => replay.Finish(),
                Throws.InstanceOf<F2FlightRefusalException>());
        }
    }
}
