/*
 * Unit tests for FlightAssistLaw.Apply, which turns a raw ShipControl plus world velocity,
 * rotation, ship and flight-assist parameters and a time step into a LinearControl. One test
 * replays every golden-master case and compares Thrust and StrafeX bit for bit; the rest check
 * single behaviours: braking with FA on and off, passthrough, lateral damping, speed ceilings,
 * coast versus settle around the deadzone, and finite output for degenerate inputs. Most tests go
 * through the private Apply helper, which rebuilds both parameter sets from a ShipConfig and uses
 * the fixed Dt. Braking is requested by passing -1 as the third Ctrl argument, StrafeY.
 */
using System.Collections.Generic;
using NUnit.Framework;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.Math;
using ALRALOR.Shared.Physics;
using ALRALOR.Shared.Ships;

namespace ALRALOR.Shared.Tests.Physics
{
    [TestFixture]
    public class FlightAssistLawTests
    {
        /// <summary>
        /// Fixed step of one sixtieth of a second. The golden-master test and the Apply helper both
        /// pass it, so expected bits hold only for this step.
        /// </summary>
        private const float Dt = 1f / 60f;

        [Test]
        public void Law_Reproduces_GoldenMaster_BitExact()
        {
            // Тот же оракул golden-master, но подан напрямую закону:
            // LinearControl из FlightAssistLaw.Apply должен совпасть с эталоном бит-в-бит.
            var failures = new List<string>();
            // Indexes expected results by case name. A duplicate name in the data keeps the last
            // entry; a matrix case with no entry makes the indexer throw KeyNotFoundException.
            var expectedByName = new Dictionary<string, FlightAssistGoldenMaster.GoldenExpected>();
            foreach (var e in FlightAssistGoldenData.Cases)
                expectedByName[e.Name] = e;

            // Failures are collected instead of asserted one by one, so a single run reports every
            // diverging case.
            foreach (var c in FlightAssistGoldenMaster.BuildMatrix())
            {
                var expected = expectedByName[c.Name];
                // Axis inputs pass through Clamp01, keeping them in [-1, 1]. Unlike Ctrl,
                // YawHeadingRad always gets c.Yaw, even in torque mode.
                var raw = new ShipControl
                {
                    Thrust = Clamp01(c.Thrust),
                    StrafeX = Clamp01(c.StrafeX),
                    StrafeY = Clamp01(c.StrafeY),
                    YawKind = c.YawIsHeading ? YawCommandKind.HeadingTarget : YawCommandKind.TorqueFraction,
                    YawInput = c.YawIsHeading ? 0f : Clamp01(c.Yaw),
                    YawHeadingRad = c.Yaw
                };
                var shipParams = ShipParamsBuilder.FromShipConfig(c.Config);
                var faParams = ShipParamsBuilder.BuildFlightAssist(c.Config);
                // A missing case name throws here, one line earlier, at the dictionary lookup,
                // before Apply is reached.
                var command = FlightAssistLaw.Apply(in raw, c.WorldVelocity, c.Rotation, in shipParams, in faParams, Dt, c.FaEnabled);

                // Floats are compared as raw bit patterns, so -0 and +0, or values differing in
                // the last ulp, count as mismatches. Only Thrust and StrafeX are checked.
                int tBits = System.BitConverter.SingleToInt32Bits(command.Thrust);
                int xBits = System.BitConverter.SingleToInt32Bits(command.StrafeX);
                if (tBits != expected.ThrustBits || xBits != expected.StrafeBits)
                    failures.Add($"{c.Name}: thrust bits {tBits} vs {expected.ThrustBits}, strafeX bits {xBits} vs {expected.StrafeBits}");
            }

            Assert.That(failures, Is.Empty,
                "Закон, вызванный напрямую, разошёлся с golden-master боевой системы:\n" + string.Join("\n", failures));
        }

        [Test]
        public void Law_Brake_FAon_DeceleratesForward()
        {
            // Тормоз при FA:ON: ход вперёд гасится реверс-командой.
            var cmd = Apply(SharedPhysics.ToShipConfig(), worldVel: new Vector2(150f, 0f), rotation: 0f,
                raw: Ctrl(0f, 0f, -1f), faEnabled: true);
            // At rotation 0 these tests treat world +X as the forward axis, so 150 m/s along X is
            // forward motion.
            Assert.That(cmd.Thrust, Is.LessThan(0f),
                "тормоз обязан выдать реверс-команду для гашения хода");
        }

        [Test]
        public void Law_Brake_FAoff_StillActive_NotPassthrough()
        {
            // FA выключен, но тормоз всё ещё работает: это отдельный модуль, а не фича FA.
            var cmd = Apply(SharedPhysics.ToShipConfig(), worldVel: new Vector2(150f, 0f), rotation: 0f,
                raw: Ctrl(0f, 0f, -1f), faEnabled: false);
            // Same input as the previous test with faEnabled false. Thrust must still be negative.
            Assert.That(cmd.Thrust, Is.LessThan(0f),
                "тормоз работает и в FA:OFF — это отдельный модуль, а не фича ассистента");
        }

        [Test]
        public void Law_FAoff_NoBrake_Passthrough_BitExact()
        {
            var config = SharedPhysics.ToShipConfig();
            // No brake (StrafeY is 0) and FA off, so Thrust 0.73 and StrafeX -0.41 must come back
            // unchanged despite the nonzero velocity and rotation.
            var raw = Ctrl(0.73f, -0.41f, 0f, yaw: 0.2f);
            var cmd = Apply(config, worldVel: new Vector2(120f, 35f), rotation: 0.3f, raw: raw, faEnabled: false);
            Assert.That(System.BitConverter.SingleToInt32Bits(cmd.Thrust),
                Is.EqualTo(System.BitConverter.SingleToInt32Bits(0.73f)), "passthrough обязан вернуть Thrust бит-в-бит");
            Assert.That(System.BitConverter.SingleToInt32Bits(cmd.StrafeX),
                Is.EqualTo(System.BitConverter.SingleToInt32Bits(-0.41f)), "passthrough обязан вернуть StrafeX бит-в-бит");
        }

        [TestCase(1)]
        [TestCase(-1)]
        public void Law_LateralDamping_WhenIdle_OpposesDrift(int sign)
        {
            // Pure drift along world Y at rotation 0 with all inputs idle. For sign 1 the velocity
            // is (0, 40) and StrafeX must be negative.
            var cmd = Apply(SharedPhysics.ToShipConfig(), worldVel: new Vector2(0f, sign * 40f), rotation: 0f,
                raw: Ctrl(0f, 0f, 0f), faEnabled: true);
            Assert.That(System.MathF.Sign(cmd.StrafeX), Is.EqualTo(-sign),
                "команда гашения обязана быть направлена против сноса");
            // Exact zero is required, not just a small value.
            Assert.That(cmd.Thrust, Is.EqualTo(0f),
                "продольная ось при чистом боковом сносе не трогается");
        }

        [Test]
        public void Law_SpeedCeiling_BlocksForwardThrust_AtLimit()
        {
            var config = SharedPhysics.ToShipConfig();
            // The ship moves exactly at the forward ceiling while full forward thrust is
            // requested.
            float ceiling = config.FlightAssist.SpeedLimits_mps.Forward;
            var cmd = Apply(config, worldVel: new Vector2(ceiling, 0f), rotation: 0f,
                raw: Ctrl(1f, 0f, 0f), faEnabled: true);
            // Zero or a reverse command both pass; only a positive command fails.
            Assert.That(cmd.Thrust, Is.LessThanOrEqualTo(0f),
                "на потолке скорости тяга вперёд блокируется");
        }

        [Test]
        public void Law_Coast_AboveDeadzone_NoForwardCommand()
        {
            var config = SharedPhysics.ToShipConfig();
            // Three times the coast deadzone puts forward speed clearly above it, so with the
            // throttle released no longitudinal command is expected.
            float vFwd = config.FlightAssist.CoastDeadzone_mps * 3f;
            var cmd = Apply(config, worldVel: new Vector2(vFwd, 0f), rotation: 0f,
                raw: Ctrl(0f, 0f, 0f), faEnabled: true);
            Assert.That(cmd.Thrust, Is.EqualTo(0f),
                "выше деодзоны при отпущенном газе FA не гасит продольную (накат)");
        }

        [Test]
        public void Law_Settle_BelowDeadzone_EmitsForwardCommand()
        {
            var config = SharedPhysics.ToShipConfig();
            // Half the deadzone puts speed below it; the remainder must be killed with a negative
            // (retro) command.
            float vFwd = config.FlightAssist.CoastDeadzone_mps * 0.5f;
            var cmd = Apply(config, worldVel: new Vector2(vFwd, 0f), rotation: 0f,
                raw: Ctrl(0f, 0f, 0f), faEnabled: true);
            Assert.That(cmd.Thrust, Is.LessThan(0f),
                "ниже деодзоны остаток добивается ретро-командой");
        }

        [Test]
        public void Law_DeadLateralThrusters_NoNaN_CommandZero()
        {
            // F_лат = 0: гасить нечем, command.StrafeX = 0,
            // NaN/Inf недостижим (ε-гард знаменателя).
            var config = SharedPhysics.ToShipConfig();
            // The config is changed before the helper builds ShipParams, so the zero lateral
            // thrust reaches the law.
            config.Propulsion.ThrustForce_MN.Lateral = 0f;
            var cmd = Apply(config, worldVel: new Vector2(0f, 30f), rotation: 0f,
                raw: Ctrl(0f, 0f, 0f), faEnabled: true);
            Assert.That(float.IsFinite(cmd.StrafeX), Is.True, "ε-гард знаменателя обязан исключить NaN при F_лат=0");
            // Within(0f) demands exact equality; -0f still equals 0f under float comparison.
            Assert.That(cmd.StrafeX, Is.EqualTo(0f).Within(0f), "гасить нечем — команда обязана быть нулём");
        }

        [Test]
        public void Law_ReverseMotion_Brake_DeceleratesBackwardMotion()
        {
            // Moving backward at 100 m/s with the brake held. The corrective command must point
            // forward and stay within 1.
            var cmd = Apply(SharedPhysics.ToShipConfig(), worldVel: new Vector2(-100f, 0f), rotation: 0f,
                raw: Ctrl(0f, 0f, -1f), faEnabled: true);
            Assert.That(cmd.Thrust, Is.GreaterThan(0f),
                "обратный ход под тормозом гасится тягой ВПЕРЁД (положительная команда)");
            Assert.That(cmd.Thrust, Is.LessThanOrEqualTo(1f), "команда остаётся в пределах [−1, 1]");
        }

        [Test]
        public void Law_ReverseCeiling_BlocksReverseThrust_AtLimit()
        {
            var config = SharedPhysics.ToShipConfig();
            float reverseCeiling = config.FlightAssist.SpeedLimits_mps.Reverse;
            // The ship moves backward exactly at the reverse ceiling while full reverse thrust is
            // requested; zero or forward output both pass.
            var cmd = Apply(config, worldVel: new Vector2(-reverseCeiling, 0f), rotation: 0f,
                raw: Ctrl(-1f, 0f, 0f), faEnabled: true);
            Assert.That(cmd.Thrust, Is.GreaterThanOrEqualTo(0f),
                "на реверс-потолке тяга назад блокируется");
        }

        [Test]
        public void Law_ZeroDt_LateralDamping_NoNaNInf()
        {
            var config = SharedPhysics.ToShipConfig();
            var shipParams = ShipParamsBuilder.FromShipConfig(config);
            var faParams = ShipParamsBuilder.BuildFlightAssist(config);
            var raw = Ctrl(0f, 0f, 0f);

            // Calls the law directly, bypassing the helper, so dt can be 0 instead of Dt.
            var command = FlightAssistLaw.Apply(in raw, new Vector2(0f, 40f), 0f,
                in shipParams, in faParams, 0f, true);

            Assert.That(float.IsFinite(command.Thrust), Is.True, "dt=0 не должен давать NaN/Inf в Thrust");
            Assert.That(float.IsFinite(command.StrafeX), Is.True, "dt=0 не должен давать NaN/Inf в StrafeX");
        }

        [Test]
        public void Law_NegativeDt_LateralDamping_NoNaNInf()
        {
            var config = SharedPhysics.ToShipConfig();
            var shipParams = ShipParamsBuilder.FromShipConfig(config);
            var faParams = ShipParamsBuilder.BuildFlightAssist(config);
            var raw = Ctrl(0f, 0f, 0f);

            // Negative step, -Dt. Only finiteness is checked, not sign or size.
            var command = FlightAssistLaw.Apply(in raw, new Vector2(0f, 40f), 0f,
                in shipParams, in faParams, -Dt, true);

            Assert.That(float.IsFinite(command.StrafeX), Is.True, "dt<0 не должен давать NaN/Inf");
            Assert.That(float.IsFinite(command.Thrust), Is.True, "dt<0 не должен давать NaN/Inf");
        }

        [Test]
        public void Law_EmergencySettleZero_Brake_ClampedFinite()
        {
            var config = SharedPhysics.ToShipConfig();
            var shipParams = ShipParamsBuilder.FromShipConfig(config);
            var faParams = ShipParamsBuilder.BuildFlightAssist(config);
            // Set on the built parameter struct, not on the config, so it tests the law itself
            // rather than BuildFlightAssist.
            faParams.EmergencyBrakingTimeS = 0f;
            var raw = Ctrl(0f, 0f, -1f);  // тормоз

            var command = FlightAssistLaw.Apply(in raw, new Vector2(150f, 0f), 0f,
                in shipParams, in faParams, Dt, true);

            Assert.That(float.IsFinite(command.Thrust), Is.True,
                "settle=0 не должен давать Inf/NaN");
            // A brake at 150 m/s forward must give a command that is negative and at least -1.
            Assert.That(command.Thrust, Is.LessThan(0f).And.GreaterThanOrEqualTo(-1f),
                "тормоз при settle=0 остаётся валидной реверс-командой в [−1, 0)");
        }

        [Test]
        public void BuildFlightAssist_EmergencyBrakingTime_FromConfig_ChangesBrakeTrajectory()
        {
            // Unlike the previous test, the braking time is set on the config, so this checks that
            // BuildFlightAssist reads EmergencyBrakingTime_s.
            var configFast = ConfigWithEmergency(0.2f);
            var configSlow = ConfigWithEmergency(2.0f);
            // Speed is kept low on purpose. If both commands hit the same bound they would be
            // equal and the first assertion would fail.
            var worldVel = new Vector2(3f, 0f);
            var raw = Ctrl(0f, 0f, -1f);  // тормоз

            var cmdFast = Apply(configFast, worldVel, 0f, raw, faEnabled: true);
            var cmdSlow = Apply(configSlow, worldVel, 0f, raw, faEnabled: true);

            Assert.That(cmdFast.Thrust, Is.Not.EqualTo(cmdSlow.Thrust),
                "разный emergencyBrakingTime_s обязан дать разную тормозную команду (конфиг читается, не литерал)");
            Assert.That(System.MathF.Abs(cmdSlow.Thrust), Is.LessThan(System.MathF.Abs(cmdFast.Thrust)),
                "большее время торможения → мягче тормоз → меньшая по модулю команда");
        }

        private static ShipConfig ConfigWithEmergency(float emergencyS)
        {
            // Each call builds a fresh config, so the two configs in the test do not share the
            // change.
            var config = SharedPhysics.ToShipConfig();
            config.FlightAssist.EmergencyBrakingTime_s = emergencyS;
            return config;
        }

        // ---------------------------------------------------------------------
        // Вспомогательные методы
        // ---------------------------------------------------------------------

        private static LinearControl Apply(ShipConfig config, Vector2 worldVel, float rotation, ShipControl raw, bool faEnabled)
        {
            // Both parameter sets are rebuilt on every call, so any config change made before the
            // call is seen.
            var shipParams = ShipParamsBuilder.FromShipConfig(config);
            var faParams = ShipParamsBuilder.BuildFlightAssist(config);
            return FlightAssistLaw.Apply(in raw, worldVel, rotation, in shipParams, in faParams, Dt, faEnabled);
        }

        /// <summary>
        /// When heading is false, yaw goes to YawInput as a torque fraction and the heading is 0.
        /// When heading is true, YawInput is 0 and yaw is the heading in radians.
        /// </summary>
        private static ShipControl Ctrl(float thrust, float strafeX, float strafeY, float yaw = 0f, bool heading = false)
            => new ShipControl
            {
                Thrust = thrust,
                StrafeX = strafeX,
                StrafeY = strafeY,
                YawKind = heading ? YawCommandKind.HeadingTarget : YawCommandKind.TorqueFraction,
                YawInput = heading ? 0f : yaw,
                YawHeadingRad = heading ? yaw : 0f
            };

        /// <summary>
        /// Limits value to [-1, 1]; for example 1.4 becomes 1 and -2 becomes -1. NaN fails both
        /// comparisons and is returned unchanged.
        /// </summary>
        private static float Clamp01(float value)
        {
            if (value > 1f) return 1f;
            if (value < -1f) return -1f;
            return value;
        }
    }
}
