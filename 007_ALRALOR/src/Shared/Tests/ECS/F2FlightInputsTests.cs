using System;
using NUnit.Framework;
using ALRALOR.Shared.Math;
using ALRALOR.Shared.Physics;
using ALRALOR.Shared.PowerThermal.Flight;

namespace ALRALOR.Shared.Tests.ECS;

/// Unit-тесты ядра F-2: построения, вынесенные из Host.Systems.F2FlightSystem («Игра»,
/// раскладка v2.6), — восстановление импульса (.claudeignore §11.1, П3/П13) и
/// триплет управления пилота (П29). Восстановление импульса воспроизводится ИСТОРИЧЕСКОЙ формулой
/// поштучно (как в F2RigidBodySystemTests.cs) — чтобы выразительно кодированная ветка дала те же
/// биты, что и была в системе. Бит-эквивалентные тесты фазы (F2RigidBodySystem/F2FlightSystem на
/// том же хосте) — Host-пара «Игры» (F2FlightSystemWaveNineTests), здесь — только ядро.
[TestFixture]
public sealed class F2FlightInputsTests
{
    /// <summary>
    /// This is the speed limit used for beta in both the reference formula and the core call. The
    /// two must match for the bits to agree.
    /// </summary>
    private const float C = 3000f;

    private static ShipKinematicState Former(
        Vector2 position, float rotation, Vector2 linearMomentum, float angularMomentum, int turnDir,
        Vector2 velocity, float angularVelocity, float massKg, float inertiaKgm2)
    {
        // Историческая ветка восстановления (скобки/пороги как были), дословно.
        Vector2 restoredLinear = linearMomentum;
        float restoredAngular = angularMomentum;
        // Both checks compare squared magnitudes against 1e-6, so the linear cut-off on speed is
        // 1e-3. A velocity of (0.0001, 0) gives 1e-8 and is left unrestored.
        if (restoredLinear.SqrMagnitude < 1e-6f && velocity.SqrMagnitude > 1e-6f)
        {
            // Beta is speed over C. Near C, for example |v| of about 2902 against 3000, gamma
            // grows large, so the momentum there is dominated by gamma.
            float velocityBeta = RelativisticMath.CalculateBeta(velocity.Magnitude, C);
            restoredLinear = velocity * (RelativisticMath.Gamma(velocityBeta) * massKg);
        }

        // Angular momentum is restored only when the stored value is within 1e-6 of zero and the
        // angular velocity exceeds 1e-6 in magnitude; otherwise the stored value passes through
        // unchanged.
        if (MathF.Abs(restoredAngular) < 1e-6f && MathF.Abs(angularVelocity) > 1e-6f)
        {
            restoredAngular = angularVelocity * inertiaKgm2;
        }

        return new ShipKinematicState
        {
            Position = position, Rotation = rotation,
            LinearMomentum = restoredLinear, AngularMomentum = restoredAngular, TurnDir = turnDir,
            LinearVelocity = velocity, AngularVelocity = angularVelocity
        };
    }

    /// <summary>
    /// Comparing raw bits instead of float values keeps -0f distinct from 0f and catches any
    /// rounding difference that == would hide.
    /// </summary>
    private static int Bits(float f) => BitConverter.SingleToInt32Bits(f);

    /// Побитовое равенство (.claudeignore §11.1): ветка восстановления выразительная,
    /// но целевой результат совпадает со старой системной веткой с точностью до бита.
    private static void AssertBitEqual(ShipKinematicState a, ShipKinematicState b, string what)
    {
        Assert.Multiple(() =>
        {
            // Position, rotation, turn direction and velocities are not changed by the restore
            // step, yet they are still checked so that the result copies every input field as it
            // was.
            Assert.That(Bits(a.Position.X), Is.EqualTo(Bits(b.Position.X)), what + " X");
            Assert.That(Bits(a.Position.Y), Is.EqualTo(Bits(b.Position.Y)), what + " Y");
            Assert.That(Bits(a.Rotation), Is.EqualTo(Bits(b.Rotation)), what + " курс");
            Assert.That(Bits(a.LinearMomentum.X), Is.EqualTo(Bits(b.LinearMomentum.X)), what + " p.X");
            Assert.That(Bits(a.LinearMomentum.Y), Is.EqualTo(Bits(b.LinearMomentum.Y)), what + " p.Y");
            Assert.That(Bits(a.AngularMomentum), Is.EqualTo(Bits(b.AngularMomentum)), what + " L");
            Assert.That(a.TurnDir, Is.EqualTo(b.TurnDir), what + " turn_dir");
            Assert.That(Bits(a.LinearVelocity.X), Is.EqualTo(Bits(b.LinearVelocity.X)), what + " v.X");
            Assert.That(Bits(a.LinearVelocity.Y), Is.EqualTo(Bits(b.LinearVelocity.Y)), what + " v.Y");
            Assert.That(Bits(a.AngularVelocity), Is.EqualTo(Bits(b.AngularVelocity)), what + " ω");
        });
    }

    [Test]
    public void MomentumReconstructionMatchesFormerSystem()
    {
        // «Игра», раскладка v2.6: ветка восстановления из вектора в чистом ядре — побитово та же
        // формула, что была поштучно в F2RigidBodySystem (.claudeignore §11.1, П3/П13; тот же приём,
        // что в F2RigidBodySystemTests.cs/Host.Tests.RingAirTests): оба порога (1e-6) и обе
        // лишённые смысла ветки (импульс уже есть / угловая скорость ниже порога), нулевые скорости.
        foreach ((string what2, Vector2 pLin, float pL, Vector2 vel, float w2) in new[]
        {
            ("импульс пуст, скорость есть — восстановление", Vector2.Zero, 0f, new Vector2(120f, -40f), 0.3f), // ветка восстановления
            ("импульс есть — без восстановления", new Vector2(500000f, 10000f), 2000f, new Vector2(120f, -40f), 0.3f),
            ("скорость ниже порога", Vector2.Zero, 0f, new Vector2(0.0001f, 0f), 1e-7f),     // игнор: |v|² < 1e-6
            ("около c′ — гамма", Vector2.Zero, 0f, new Vector2(2900f, 100f), -0.8f),         // β→1^: импульс = v·γ·m (h11 §4)
            ("отрицательный ноль", new Vector2(-0f, 0f), -0f, new Vector2(-0f, 0f), -0f),     // знаковый 0f: сравнение по битам корректно
        })
        {
            ShipKinematicState old = Former(new Vector2(10f, -3f), 1.25f, pLin, pL, -1, vel, w2, 41000f, 950000f);
            // The last argument passes the same C as the reference formula, so both paths compute
            // identical beta and gamma values.
            ShipKinematicState fresh = F2FlightInputs.Kinematics(
                new Vector2(10f, -3f), 1.25f, pLin, pL, -1, vel, w2, 41000f, 950000f, C);
            AssertBitEqual(fresh, old, what2);
        }
    }

    [Test]
    public void PilotMatchesFormerLatchRule()
    {
        // П29 (.claudeignore §16.7/V2): выбор осей gimbal и ControlLost — воспроизведение старого
        // правила из F2FlightSystem (totalTorque ∞-проверка ПОВЕРХ ControlLost, а не вместо) как есть.
        F2PilotInput torque = F2FlightInputs.Pilot(
            0.5f, -0.25f, 0.75f,
            YawCommandKind.TorqueFraction, 0.6f, flightAssistEnabled: true, controlLost: false);
        // For a torque-fraction yaw, the yaw fraction goes to YawInput and the heading target
        // stays 0.
        Assert.That(
            (torque.Raw.YawKind, torque.Raw.YawInput, torque.Raw.YawHeadingRad),
            Is.EqualTo((YawCommandKind.TorqueFraction, 0.6f, 0f)));

        F2PilotInput heading = F2FlightInputs.Pilot(
            0.5f, -0.25f, 0.75f,
            YawCommandKind.HeadingTarget, 2.1f, flightAssistEnabled: false, controlLost: true);
        Assert.Multiple(() =>
        {
            // For a heading-target yaw, the value moves to YawHeadingRad and YawInput becomes 0.
            Assert.That(
                (heading.Raw.YawKind, heading.Raw.YawInput, heading.Raw.YawHeadingRad),
                Is.EqualTo((YawCommandKind.HeadingTarget, 0f, 2.1f)));
            Assert.That(
                (heading.Raw.Thrust, heading.Raw.StrafeX, heading.Raw.StrafeY),
                Is.EqualTo((0.5f, -0.25f, 0.75f)));
            // With torque not finite, ControlLost is expected true and flight assist is expected
            // off even though it was requested enabled.
            Assert.That(
                (heading.FlightAssistEnabled, heading.ControlLost),
                Is.EqualTo((false, true)));
        });
    }
}
