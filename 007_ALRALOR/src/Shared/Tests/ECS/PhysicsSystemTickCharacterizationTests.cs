/*
 * Pins down what one PhysicsSystem tick currently does to a single test ship. It covers the world
 * direction that forward thrust and positive strafe push at rotations 0 and π/2, momentum being
 * rebuilt from velocity as γ·m·v, and a collision stun that ignores pilot input while drift still
 * integrates. It also checks a 30-tick golden state recorded from present output. Each test builds
 * a fresh GameContext, spawns a ship at rest through MakeShip, sets control inputs, calls Execute
 * on a PhysicsSystem built with the same CPrime and Dt, reads components back and destroys all
 * entities. One test instead checks that EntitySerializer.ToSnapshot carries live mass and
 * inertia.
 */
using System;
using Entitas;
using NUnit.Framework;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.ECS.Serialization;
using ALRALOR.Shared.ECS.Systems;
using ALRALOR.Shared.Math;
using ALRALOR.Shared.Physics;
using ALRALOR.Shared.Proto;
using ALRALOR.Shared.Ships;
using ALRALOR.Shared.Tests.Helpers;

namespace ALRALOR.Shared.Tests.ECS
{
    /// <summary>
    /// Характеризационные тесты PhysicsSystem.Execute().
    /// НАБЛЮДАЕМ формат и координатный знак (серверный канон — истина), НЕ выбираем.
    /// Закрывают I1 (направление тяги), I5 (синхронизация velocity↔momentum), I7 (стан-контроль),
    /// золотой снэпшот ТЕКУЩЕГО выхода тика.
    /// </summary>
    [TestFixture]
    public class PhysicsSystemTickCharacterizationTests
    {
        /// <summary>
        /// CPrime is the speed limit handed to both PhysicsSystem and RelativisticMath; with Dt of
        /// 1/30 s, 30 Execute calls span one simulated second.
        /// </summary>
        const float CPrime = 3000f;
        const float Dt = 1f / 30f;

        /// <summary>
        /// These ship parameters feed every tick below, so changing any of them shifts the observed
        /// Golden constants and the golden test must be re-recorded.
        /// </summary>
        const float DryMass_t = 10f;
        const float ForwardAccel = 90f;
        const float ReverseAccel = 67.5f;
        const float LateralAccel = 85f;

        // Фиксированный golden-тик (зафиксирован НАБЛЮДЕНИЕМ текущего выхода).
        const float GoldenPosX = 27.186363f;
        const float GoldenPosY = 43.45359f;
        const float GoldenVelX = 47.458607f;
        const float GoldenVelY = 86.779175f;
        /// <summary>
        /// Rotation and angular velocity are later compared with a 1e-4 tolerance, tighter than the
        /// 1e-3 used for position and velocity.
        /// </summary>
        const float GoldenRot = 0.860087f;
        const float GoldenAngV = 0.56966f;

        /// <summary>
        /// Places the ship at the origin facing the given rotation, then overwrites velocity and
        /// momentum with zero so every test starts from rest whatever CreateShip set; tests that
        /// need motion replace them again afterwards.
        /// </summary>
        static GameEntity MakeShip(GameContext ctx, float rotation)
        {
            ShipConfig cfg = TestShipConfigFactory.CreateTestShip("test_ship", "Test Ship",
                DryMass_t, ForwardAccel, ReverseAccel, LateralAccel,
                DryMass_t, 200f, 80f, 0.5f, 18f, 13f);
            GameEntity e = EntityFactory.CreateShip(ctx, cfg, Vector2.Zero, rotation);
            e.ReplaceVelocity(Vector2.Zero, 0f);
            e.ReplaceMomentum(Vector2.Zero, 0f);
            return e;
        }

        [Test]
        public void I1_ForwardThrust_AtRotationZero_AcceleratesPlusX()
        {
            GameContext ctx = new GameContext();
            GameEntity ship = MakeShip(ctx, 0f);
            ship.controlState.Thrust = 1f; // только тяга вперёд
            // Only one tick runs, so the test checks only the sign of X velocity and that Y stays
            // within 1e-4 of zero, not the magnitude.
            new PhysicsSystem(ctx, CPrime, Dt).Execute();

            Assert.That(ship.velocity.Linear.X, Is.GreaterThan(0f), "thrust@rot0 → +X");
            Assert.That(ship.velocity.Linear.Y, Is.EqualTo(0f).Within(1e-4f), "thrust@rot0 без бокового сноса");

            ctx.DestroyAllEntities();
        }

        // I1 БОКОВОЕ НАПРАВЛЕНИЕ — СЕРВЕРНЫЙ КАНОН: r_hat=(-sin θ, +cos θ),
        // at rot=0 → r_hat=(0,+1). Этот тест ловит случайную смену знака.

        [Test]
        public void I1_PositiveStrafe_AtRotationZero_AcceleratesPlusY_ServerCanonSign()
        {
            GameContext ctx = new GameContext();
            GameEntity ship = MakeShip(ctx, 0f);
            // Strafe_X is the lateral input; at rotation 0 the lateral axis (-sin θ, cos θ) works
            // out to (0, 1).
            ship.controlState.Strafe_X = 1f;
            new PhysicsSystem(ctx, CPrime, Dt).Execute();

            // at rot=0: r_hat=(-sin0,cos0)=(0,+1) → strafe>0 уходит в +Y (серверный канон).
            Assert.That(ship.velocity.Linear.Y, Is.GreaterThan(0f), "Strafe_X>0 @rot0 → +Y (серверный канон (-sin,+cos))");
            Assert.That(ship.velocity.Linear.X, Is.EqualTo(0f).Within(1e-4f), "@rot0 strafe не даёт X");

            ctx.DestroyAllEntities();
        }

        [Test]
        public void I1_PositiveStrafe_AtRotationHalfPi_AcceleratesMinusX_ServerCanonSign()
        {
            GameContext ctx = new GameContext();
            GameEntity ship = MakeShip(ctx, MathF.PI / 2f);
            ship.controlState.Strafe_X = 1f;
            new PhysicsSystem(ctx, CPrime, Dt).Execute();

            // серверный канон: r_hat=(-sin(π/2), cos(π/2))=(-1,~0); strafe>0 уходит в -X.
            Assert.That(ship.velocity.Linear.X, Is.LessThan(0f), "Strafe_X>0 @rot=π/2 → -X (серверный канон)");
            // The looser 1e-3 tolerance on Y allows for cos(π/2) not being exactly zero in float
            // arithmetic.
            Assert.That(ship.velocity.Linear.Y, Is.EqualTo(0f).Within(1e-3f), "@rot=π/2 strafe не даёт Y");

            ctx.DestroyAllEntities();
        }

        [Test]
        public void I5_VelocitySetMomentumZero_SyncsToRelativisticMomentum()
        {
            GameContext ctx = new GameContext();
            GameEntity ship = MakeShip(ctx, 0f);
            // v0 is half of CPrime, so the γ factor matters for the expected momentum rather than
            // being close to 1.
            float v0 = 1500f;
            ship.ReplaceVelocity(Vector2.Right * v0, 0f);
            // Velocity is non-zero while momentum is zero, so the tick must derive momentum from
            // velocity rather than velocity from momentum for the assertion to hold.
            ship.ReplaceMomentum(Vector2.Zero, 0f);
            // With thrust off, the resync is the only thing that changes momentum.
            ship.controlState.Thrust = 0f;
            new PhysicsSystem(ctx, CPrime, Dt).Execute();

            float expected = RelativisticMath.Gamma(RelativisticMath.CalculateBeta(v0, CPrime))
                             * ship.mass.Mass_kg * v0;
            // Only the magnitude is compared, within 0.1 % of the expected value.
            Assert.That(ship.momentum.Linear.Magnitude, Is.EqualTo(expected).Within(expected * 1e-3f),
                "momentum восстановлен из скорости как γ·m·v");

            ctx.DestroyAllEntities();
        }

        [Test]
        public void I7_CollisionStun_IgnoresInput_PureDrift()
        {
            GameContext ctx = new GameContext();
            GameEntity ship = MakeShip(ctx, 0f);
            Vector2 driftV = new Vector2(120f, 0f);
            ship.ReplaceVelocity(driftV, 0f);
            ship.controlState.Thrust = 1f; // пилот жмёт тягу — должен быть проигнорирован
            ship.controlState.Yaw_Input = 1f; // и yaw
            // The stun is added after the inputs are set and the inputs stay in controlState, so
            // any change to velocity or spin would show input getting past the stun.
            ship.AddCollisionStun(1f, 10000f);

            Vector2 startPos = ship.transform2D.Position;
            new PhysicsSystem(ctx, CPrime, Dt).Execute();

            // Expected drift for one tick is 120 × 1/30 = 4 along X, within 0.2; velocity must
            // stay within 1.0 of 120.
            Assert.That(ship.transform2D.Position.X - startPos.X, Is.EqualTo(driftV.X * Dt).Within(0.2f),
                "ERR: дрейф = v·dt по X");
            Assert.That(ship.velocity.Linear.X, Is.EqualTo(driftV.X).Within(1.0f),
                "ERR: скорость не растёт от тяги");
            Assert.That(ship.velocity.Angular, Is.EqualTo(0f).Within(1e-4f),
                "ERR: yaw игнорируется");

            ctx.DestroyAllEntities();
        }

        // Снапшот обязан нести ЖИВУЮ массу/инерцию, потому что клиент (тот же PhysicsSystem)
        // предсказывает с ними.
        [Test]
        public void Snapshot_CarriesLiveMassAndInertia_ForClientPrediction()
        {
            GameContext ctx = new GameContext();
            GameEntity ship = MakeShip(ctx, 0f);
            // Mass and inertia are written straight into the component, so the snapshot can only
            // match if it reads these live values.
            ship.mass.Mass_kg = 77000f;        // живая масса
            ship.mass.Inertia_kgm2 = 4.2e6f;   // живая инерция

            // No system runs before serialization; the snapshot reflects the mass component
            // exactly as set above.
            EntitySnapshotProto snap = EntitySerializer.ToSnapshot(ship);
            Assert.That(snap.Mass, Is.Not.Null, "Снапшот обязан нести массу: без неё клиент предсказывает на паспортной инерции.");
            Assert.That(snap.Mass.MassKg, Is.EqualTo(77000f).Within(1e-3f));
            Assert.That(snap.Mass.InertiaKgm2, Is.EqualTo(4.2e6f).Within(1e-3f),
                "Инерция обязана быть ЖИВОЙ (та, которой интегрирует сервер), а не сухой из конфига.");

            ctx.DestroyAllEntities();
        }

        // I7b — «FA:ERR как fail-safe»: корабль с ненулевым спином под станом.
        // Ввод (Thrust, Yaw_Input, Strafe_Y) не должен протекать в ядро; вращение гасится,
        // линейная скорость сохраняется.
        [Test]
        public void I7b_CollisionStun_WithExistingSpin_FailSafeDampsRotation_KeepsLinearVelocity()
        {
            GameContext ctx = new GameContext();
            GameEntity ship = MakeShip(ctx, 0f);
            Vector2 driftV = new Vector2(80f, 0f);
            float initialSpin = 1.0f; // rad/s
            ship.ReplaceVelocity(driftV, initialSpin);
            float gammaSeed = RelativisticMath.Gamma(RelativisticMath.CalculateBeta(driftV.Magnitude, CPrime));
            // Momentum is seeded consistently with velocity (γ·m·v linear, I·ω angular), so any
            // change over the run comes from stun handling rather than a velocity/momentum resync.
            ship.ReplaceMomentum(driftV * (gammaSeed * ship.mass.Mass_kg), initialSpin * ship.mass.Inertia_kgm2);
            ship.controlState.Thrust = 1f;            // ввод ДОЛЖЕН быть проигнорирован
            ship.controlState.Yaw_Input = 1f;          // и yaw
            ship.controlState.Strafe_Y = -1f;          // и стрейф
            ship.AddCollisionStun(10f, 10000f);

            PhysicsSystem sys = new PhysicsSystem(ctx, CPrime, Dt);
            // 90 тиков = 3 с.
            for (int tick = 0; tick < 90; tick++) sys.Execute();

            Assert.That(MathF.Abs(ship.velocity.Angular), Is.LessThan(0.02f),
                "FA:ERR: fail-safe обязан АВТОМАТИЧЕСКИ погасить вращение (ADR-0054 «FA:ERR как fail-safe»). " +
                "Работающие двигатели ориентации при отказе управления — НЕ баг. " +
                "Если ω держится — живой ввод (Yaw_Input=1) протёк в ядро и выключил демпфер.");
            // After all 90 ticks, X velocity must still be within 1.0 of 80 despite Thrust=1 and
            // Strafe_Y=-1.
            Assert.That(ship.velocity.Linear.X, Is.EqualTo(driftV.X).Within(1.0f),
                "FA:ERR: линейная скорость СОХРАНЯЕТСЯ (гасится только вращение); " +
                "тяга игрока игнорируется — скорость не должна ни расти от Thrust=1, ни гаснуть от тормоза.");

            ctx.DestroyAllEntities();
        }

        [Test]
        public void Golden_CombinedInput_30Ticks_FrozenState()
        {
            GameContext ctx = new GameContext();
            // Rotation 0.5 rad with forward thrust, half strafe and 0.3 yaw exercises every input
            // path at once, so a change in any of them moves the golden values.
            GameEntity ship = MakeShip(ctx, 0.5f);
            ship.controlState.Thrust = 1f;
            ship.controlState.Strafe_X = 0.5f;
            ship.controlState.Yaw_Input = 0.3f;

            PhysicsSystem sys = new PhysicsSystem(ctx, CPrime, Dt);
            for (int t = 0; t < 30; t++) sys.Execute();

            Vector2 p = ship.transform2D.Position;
            Vector2 v = ship.velocity.Linear;
            Vector2 m = ship.momentum.Linear;
            float rot = ship.transform2D.Rotation;
            float angV = ship.velocity.Angular;

            // Печатаем при прогоне; зафиксированные константы взяты у ТЕКУЩЕГО выхода.
            TestContext.Out.WriteLine(
                $"GOLDEN pos=({p.X:F6},{p.Y:F6}) vel=({v.X:F6},{v.Y:F6}) " +
                $"mom=({m.X:F6},{m.Y:F6}) rot={rot:F6} angV={angV:F6}");

            // Sanity checks run before the golden comparison: speed must not exceed 0.99·CPrime
            // plus 1, and momentum magnitude must match γ·m·|v| within 0.2 %.
            Assert.That(v.Magnitude, Is.LessThanOrEqualTo(0.99f * CPrime + 1f), "|v| ≤ 0.99 c'");
            float gamma = RelativisticMath.Gamma(RelativisticMath.CalculateBeta(v.Magnitude, CPrime));
            Assert.That(m.Magnitude, Is.EqualTo(gamma * ship.mass.Mass_kg * v.Magnitude).Within(m.Magnitude * 2e-3f),
                "|momentum| = γ·m·|v|");

            // Each quantity is asserted separately so a failure names which value drifted.
            Assert.That(p.X, Is.EqualTo(GoldenPosX).Within(1e-3f), "golden pos.X дрейфует — поведение сервера изменилось");
            Assert.That(p.Y, Is.EqualTo(GoldenPosY).Within(1e-3f), "golden pos.Y дрейфует");
            Assert.That(v.X, Is.EqualTo(GoldenVelX).Within(1e-3f), "golden vel.X дрейфует");
            Assert.That(v.Y, Is.EqualTo(GoldenVelY).Within(1e-3f), "golden vel.Y дрейфует");
            Assert.That(rot, Is.EqualTo(GoldenRot).Within(1e-4f), "golden rotation дрейфует");
            Assert.That(angV, Is.EqualTo(GoldenAngV).Within(1e-4f), "golden angularVelocity дрейфует");

            ctx.DestroyAllEntities();
        }
    }
}
