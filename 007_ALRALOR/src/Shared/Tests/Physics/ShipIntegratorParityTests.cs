/*
 * Checks that the standalone ship path (ShipForces and ShipIntegrator.Step driven by ShipParams)
 * gives the same results as the server path (PhysicsGateway and PhysicsSystem on a GameEntity) for
 * one test ship built by MakeConfig. The first test sweeps control inputs, rotations and angular
 * velocities through both force and torque functions. The time-step tests run both sides from the
 * same start and the same ShipControl through the RunServer and RunIntegrator helpers, or inline,
 * and compare velocity, position, rotation and momentum. Other tests cover seeding at high β,
 * degenerate c′ or mass, yaw under larger inertia, the 0.99·c′ speed cap, coasting, and the
 * StrafeY input. Each server run builds its own GameContext and clears it with DestroyAllEntities
 * after its results are read.
 */
using System;
using NUnit.Framework;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.ECS.Systems;
using ALRALOR.Shared.Math;
using ALRALOR.Shared.Physics;
using ALRALOR.Shared.Ships;
using ALRALOR.Shared.Tests.Helpers;

namespace ALRALOR.Shared.Tests.Physics
{
    /// <summary>
    /// Паритет интегратора с сервером. Два прохода ОДНОЙ модели:
    /// сила/момент (<see cref="ShipForces"/> под assert'ом с серверным
    /// <see cref="PhysicsGateway"/>) и time-step (<see cref="ShipIntegrator"/> под assert'ом с
    /// серверным <see cref="PhysicsSystem"/>).
    /// </summary>
    [TestFixture]
    public class ShipIntegratorParityTests
    {
        /// <summary>
        /// Fixed tick of about 0.0333 s, shared by both sides. It also feeds ComputeTorque, so
        /// torque is compared at the same step length.
        /// </summary>
        private const float Dt = 1f / 30f;
        private const float DryMass_t = 10f;   // == ShipConfig.Hull.DryMass_t (dry-only hull)

        /// <summary>
        /// Every test builds its ship from this one config. Cargo capacity is set equal to dry
        /// mass, but only dry mass reaches MassInertia.
        /// </summary>
        private static ShipConfig MakeConfig() => TestShipConfigFactory.CreateTestShip(
            "test_ship", "Test Ship",
            dryMass_t: DryMass_t, forwardAccel_mps2: 90f, reverseAccel_mps2: 67.5f, lateralAccel_mps2: 85f,
            maxCargoMass_t: DryMass_t, yawAccel_dps2: 200f, yawSpeedMax_dps: 80f,
            angularStopTime_s: 0.5f, length_m: 18f, width_m: 13f);

        /// <summary>
        /// Converts dry mass from tonnes to kilograms (10 t becomes 10000 kg) and gets inertia from
        /// hull length 18 m and width 13 m. Cargo mass is never added here, so both sides see an
        /// unloaded hull.
        /// </summary>
        private static (float massKg, float inertiaKgm2) MassInertia(ShipConfig c)
        {
            float m = c.Hull.DryMass_t * 1000f;
            return (m, ShipParamsBuilder.ComputeInertiaKgm2(m, c.Geometry.Length_m, c.Geometry.Width_m));
        }

        // ── Проход 1: силы и момент ──

        [Test]
        public void ShipForces_MatchesPhysicsGateway_ForceAndTorque()
        {
            ShipConfig c = MakeConfig();
            var (mass, inertia) = MassInertia(c);
            ShipParams p = ShipParamsBuilder.Build(c, mass, inertia);

            // 5 thrusts × 4 strafes × 4 yaws × 6 rotations × 5 angular velocities gives 2400
            // combinations. The sets include negative values, zero, full ±1 and rotations past
            // ±π/2.
            float[] thrusts = { -1f, -0.3f, 0f, 0.5f, 1f };
            float[] strafes = { -1f, 0f, 0.7f, 1f };
            float[] yaws   = { -1f, 0f, 0.4f, 1f };
            float[] rots    = { 0f, 0.5f, MathF.PI / 2, MathF.PI, -MathF.PI / 2, 2.7f };
            float[] angVs   = { -2f, -0.5f, 0f, 0.3f, 2f };

            float maxForceDelta = 0f, maxTorqueDelta = 0f;
            foreach (float thrust in thrusts)
                foreach (float strafe in strafes)
                    foreach (float yaw in yaws)
                        foreach (float rot in rots)
                            foreach (float angV in angVs)
                            {
                                // The same input goes into both the server component and
                                // ShipControl, whose field names differ (Strafe_X versus StrafeX).
                                // Vertical strafe is held at 0 here.
                                var ecs = new ControlStateComponent
                                    { Thrust = thrust, Strafe_X = strafe, Strafe_Y = 0f, Yaw_Input = yaw };
                                var shipCtl = new ShipControl
                                    { Thrust = thrust, StrafeX = strafe, StrafeY = 0f, YawInput = yaw };

                                Vector2 gwForce = PhysicsGateway.ComputeForce(ecs, c, rot);
                                Vector2 isForce = ShipForces.ComputeForce(in shipCtl, in p, rot);
                                float gwTorque = PhysicsGateway.ComputeTorque(ecs, c, angV, Dt);
                                float isTorque = ShipForces.ComputeTorque(in shipCtl, in p, angV, Dt);

                                // Only the worst axis of the worst combination is kept. The assert
                                // therefore bounds every component of every case by one absolute
                                // threshold.
                                maxForceDelta = MathF.Max(maxForceDelta,
                                    MathF.Max(MathF.Abs(gwForce.X - isForce.X), MathF.Abs(gwForce.Y - isForce.Y)));
                                maxTorqueDelta = MathF.Max(maxTorqueDelta, MathF.Abs(gwTorque - isTorque));
                            }

            TestContext.Out.WriteLine(
                $"max |ΔForce|={maxForceDelta:F6} Н, max |ΔTorque|={maxTorqueDelta:F6} Н·м");
            // The tolerance is an absolute 1 N and 1 N·m and does not scale with the force's size.
            Assert.That(maxForceDelta, Is.LessThan(1f), "ShipForces.Force разошёлся с PhysicsGateway");
            Assert.That(maxTorqueDelta, Is.LessThan(1f), "ShipForces.Torque разошёлся с PhysicsGateway");
        }

        // ── Проход 2: time-step ──

        private static (Vector2 pos, Vector2 vel, Vector2 mom, float rot, float angV) RunServer(
            float cPrime, ShipConfig config, float rot0, ShipControl c, int ticks)
        {
            // A fresh context per run keeps entities from other runs out of PhysicsSystem.
            var ctx = new GameContext();
            GameEntity e = EntityFactory.CreateShip(ctx, config, Vector2.Zero, rot0);
            // Velocity and momentum are zeroed explicitly so the server starts at rest, like the
            // zero-momentum state built in RunIntegrator.
            e.ReplaceVelocity(Vector2.Zero, 0f);
            e.ReplaceMomentum(Vector2.Zero, 0f);
            // Strafe_Y is not written, so the server uses whatever the factory left there. Only
            // thrust, horizontal strafe and yaw are mirrored from ShipControl.
            e.controlState.Thrust     = c.Thrust;
            e.controlState.Strafe_X   = c.StrafeX;
            e.controlState.Yaw_Input  = c.YawInput;

            var sys = new PhysicsSystem(ctx, cPrime, Dt);
            for (int i = 0; i < ticks; i++) sys.Execute();

            // The tuple is read from the entity's components before DestroyAllEntities. Its
            // element order matches RunIntegrator, so callers can compare the two results by name.
            var res = (
                e.transform2D.Position,
                e.velocity.Linear,
                e.momentum.Linear,
                e.transform2D.Rotation,
                e.velocity.Angular);
            ctx.DestroyAllEntities();
            return res;
        }

        private static (Vector2 pos, Vector2 vel, Vector2 mom, float rot, float angV) RunIntegrator(
            float cPrime, ShipConfig config, float rot0, ShipControl c, int ticks)
        {
            var (mass, inertia) = MassInertia(config);
            ShipParams p = ShipParamsBuilder.Build(config, mass, inertia);
            // The integrator state starts at zero momentum and carries no separate velocity field.
            // RunIntegrator reads velocities back through LinearVelocity and AngularVelocity after
            // stepping.
            var s = new ShipKinematicState
            {
                Position = Vector2.Zero, Rotation = rot0, LinearMomentum = Vector2.Zero, AngularMomentum = 0f
            };

            for (int i = 0; i < ticks; i++)
                ShipIntegrator.Step(ref s, in c, in p, cPrime, Dt);

            return (s.Position, s.LinearVelocity, s.LinearMomentum, s.Rotation, s.AngularVelocity);
        }

        [Test]
        public void Step_MatchesServer_AcrossCPrimeAndDuration()
        {
            // One fixed control (full thrust, half strafe, 0.3 yaw) is run at 3 values of c′ and 5
            // durations, giving 15 paired runs that all start at rotation 0.5.
            ShipConfig cfg = MakeConfig();
            var control = new ShipControl { Thrust = 1f, StrafeX = 0.5f, YawInput = 0.3f };
            float[] speedOfLights = { 3000f, 5000f, 10000f };
            int[] durations = { 1, 10, 30, 60, 120 };

            float maxVelDelta = 0f;
            float maxPosDelta = 0f;
            foreach (float cPrime in speedOfLights)
                foreach (int ticks in durations)
                {
                    var srv = RunServer(cPrime, cfg, rot0: 0.5f, control, ticks);
                    var ig  = RunIntegrator(cPrime, cfg, rot0: 0.5f, control, ticks);
                    // β is only logged. It shows how close each run gets to c′ and is not
                    // asserted.
                    float beta = srv.vel.Magnitude / cPrime;
                    float velDelta = (srv.vel - ig.vel).Magnitude;
                    float posDelta = (srv.pos - ig.pos).Magnitude;
                    // Linear velocity and position differences are collected across all 15 runs
                    // and checked once after the loop. Rotation and angular velocity are asserted
                    // inside each run at 1e-4.
                    maxVelDelta = MathF.Max(maxVelDelta, velDelta);
                    maxPosDelta = MathF.Max(maxPosDelta, posDelta);
                    TestContext.Out.WriteLine(
                        $"c'={cPrime} ticks={ticks} β={beta:F3} " +
                        $"|Δvel|={velDelta:E3} |Δpos|={posDelta:E3} |Δrot|={MathF.Abs(srv.rot - ig.rot):E3}");
                    Assert.That(ig.rot, Is.EqualTo(srv.rot).Within(1e-4f),
                        $"rotation @c'={cPrime} ticks={ticks}");
                    Assert.That(ig.angV, Is.EqualTo(srv.angV).Within(1e-4f),
                        $"angularVelocity @c'={cPrime} ticks={ticks}");
                }

            Assert.That(maxVelDelta, Is.LessThan(1e-2f),
                $"max |Δvel|={maxVelDelta:E3} — ShipIntegrator разошёлся с сервером");
            // Position gets a tenfold looser bound (0.1 m) than velocity (0.01 m/s) because its
            // error builds up over as many as 120 ticks.
            Assert.That(maxPosDelta, Is.LessThan(1e-1f),
                $"max |Δpos|={maxPosDelta:E3} — накопленное расхождение слишком велико");
        }

        /// <summary>|v| → 0.99·c' (Lorentz почти сингулярен). Импульс для обоих засеян через
        /// <see cref="RelativisticMath.VelocityToMomentum"/>; один тик интегратора и сервера обязан
        /// дать ту же скорость.</summary>
        [Test]
        public void Step_HighBeta_MomentumSeeded_MatchesServer()
        {
            ShipConfig c = MakeConfig();
            var (mass, inertia) = MassInertia(c);
            ShipParams p = ShipParamsBuilder.Build(c, mass, inertia);
            var thrustControl = new ShipControl { Thrust = 1f, YawInput = 0.2f };
            var ctlComp = new ControlStateComponent { Thrust = 1f, Yaw_Input = 0.2f };
            float[] cPrimes = { 3000f, 10000f };
            float[] betas = { 0.5f, 0.7f, 0.9f, 0.99f };

            foreach (float cPrime in cPrimes)
                foreach (float beta in betas)
                {
                    // Momentum is computed from a velocity along +X of β·c′. For example, β 0.99
                    // at c′ 3000 gives 2970 m/s. The same momentum seeds both sides, so the
                    // comparison starts at that speed rather than building up to it.
                    Vector2 momentum = RelativisticMath.VelocityToMomentum(
                        Vector2.Right * (beta * cPrime), mass, cPrime);

                    // Only momentum is set. Position, rotation and angular momentum stay at their
                    // defaults.
                    var s = new ShipKinematicState { LinearMomentum = momentum };
                    ShipIntegrator.Step(ref s, in thrustControl, in p, cPrime, Dt);

                    var ctx = new GameContext();
                    // The ship is created without a rotation argument, unlike RunServer.
                    GameEntity e = EntityFactory.CreateShip(ctx, c, Vector2.Zero);
                    e.ReplaceMomentum(momentum, 0f);
                    e.controlState.Thrust    = ctlComp.Thrust;
                    e.controlState.Yaw_Input = ctlComp.Yaw_Input;
                    // Exactly one server tick is compared with the single integrator Step above.
                    new PhysicsSystem(ctx, cPrime, Dt).Execute();

                    float velDelta = (s.LinearVelocity - e.velocity.Linear).Magnitude;
                    TestContext.Out.WriteLine(
                        $"c'={cPrime} β={beta} |v|srv={e.velocity.Linear.Magnitude:F4} |Δvel|={velDelta:E3}");
                    Assert.That(velDelta, Is.LessThan(1e-2f),
                        $"high-β parity разошёлся c'={cPrime} β={beta}");

                    ctx.DestroyAllEntities();
                }
        }

        // ── Degenerate cPrime / mass: защита ShipIntegrator.Step ──

        [Test]
        public void Step_InvalidParams_SafeNoOp_NoNaN()
        {
            ShipConfig cfg = MakeConfig();
            var (mass, inertia) = MassInertia(cfg);
            ShipParams valid = ShipParamsBuilder.Build(cfg, mass, inertia);
            // Same config and inertia as the valid params, but mass 0, to isolate the zero-mass
            // case.
            ShipParams zeroMass = ShipParamsBuilder.Build(cfg, 0f, inertia);
            var control = new ShipControl { Thrust = 1f, YawInput = 1f };

            // Four bad values of c′ (zero, negative, NaN, +∞) with valid params, plus one
            // zero-mass case at a normal c′ of 3000.
            var cases = new (float cPrime, ShipParams p, string label)[]
            {
                (0f,                      valid,    "cPrime=0"),
                (-100f,                   valid,    "cPrime<0"),
                (float.NaN,               valid,    "cPrime=NaN"),
                (float.PositiveInfinity,  valid,    "cPrime=Inf"),
                (3000f,                   zeroMass, "mass=0"),
            };

            foreach (var (cPrime, p, label) in cases)
            {
                // Starting at nonzero position with momentum 1e6 along X means any division by the
                // bad c′ or mass would show up as NaN or infinity in the checks below.
                var s = new ShipKinematicState
                {
                    Position = new Vector2(5f, 5f),
                    LinearMomentum = Vector2.Right * 1e6f,
                };
                ShipIntegrator.Step(ref s, in control, in p, cPrime, Dt);

                // Position is only required to be finite, not unchanged. Linear and angular
                // velocity must be zero within 1e-6.
                Assert.That(float.IsFinite(s.Position.X) && float.IsFinite(s.Position.Y), Is.True,
                    $"{label}: позиция конечна");
                Assert.That(float.IsFinite(s.LinearVelocity.X) && float.IsFinite(s.LinearVelocity.Y), Is.True,
                    $"{label}: скорость конечна");
                Assert.That(s.LinearVelocity.Magnitude, Is.EqualTo(0f).Within(1e-6f),
                    $"{label}: скорость обнулена (no-op)");
                Assert.That(s.AngularVelocity, Is.EqualTo(0f).Within(1e-6f),
                    $"{label}: угловая обнулена");
            }
        }

        // ── ADR-0016: инерция груза замедляет рыскание ──

        /// <summary>Больше инерции ⇒ меньше τ/I ⇒ меньше угловая скорость после тика.</summary>
        [Test]
        public void Step_CargoIncreasesInertia_SlowsYaw_ADR0016()
        {
            ShipConfig c = MakeConfig();
            var (mass, inertia) = MassInertia(c);
            // Yaw only, from a default state at rest, so angular velocity after one tick comes
            // from torque over inertia alone.
            var control = new ShipControl { YawInput = 1f };

            ShipParams sDry = ShipParamsBuilder.Build(c, mass, inertia);
            var outDry = new ShipKinematicState();
            ShipIntegrator.Step(ref outDry, in control, in sDry, 3000f, Dt);

            // Mass is kept and only inertia is doubled, so any change in yaw rate is due to
            // inertia.
            ShipParams sCargo = ShipParamsBuilder.Build(c, mass, inertia * 2f);
            var outCargo = new ShipKinematicState();
            ShipIntegrator.Step(ref outCargo, in control, in sCargo, 3000f, Dt);

            Assert.That(MathF.Abs(outCargo.AngularVelocity), Is.LessThan(MathF.Abs(outDry.AngularVelocity)),
                "ADR-0016: гружёный корабль (больше инерции) обязан поворачивать медленнее сухого");
            // If the dry ship reaches angular velocity ω, the ship with doubled inertia must reach
            // 0.5·ω, within ±0.02·ω.
            Assert.That(MathF.Abs(outCargo.AngularVelocity),
                Is.EqualTo(MathF.Abs(outDry.AngularVelocity) * 0.5f)
                    .Within(MathF.Abs(outDry.AngularVelocity) * 0.02f),
                "при удвоении текущей инерции угловая скорость гружёного ≈ половина сухого");
        }

        // ── Предел скорости 0.99·c′ ──

        /// <summary>Мир с c′ = 5000 без принудительного выравнивания: при удержании полной тяги
        /// сервер доходит до предела 4950 м/с (= 0.99·c′).</summary>
        [Test]
        public void Release0301_DefaultWorld_Reaches4950WithoutFlightAssist()
        {
            ShipConfig config = MakeConfig();
            var thrustControl = new ShipControl { Thrust = 1f };

            // 18000 ticks at 1/30 s is 600 s of full thrust from rest at rotation 0. The speed
            // must settle at 0.99 × 5000 = 4950 m/s, within 1 m/s.
            var result = RunServer(5000f, config, 0, thrustControl, 18000);
            Assert.That(result.vel.Magnitude, Is.EqualTo(4950f).Within(1f));

            // Requires the speed cap factor and the gamma clamp factor to be different constants.
            Assert.That(RelativisticMath.MaxSpeedFactor,
                Is.Not.EqualTo(RelativisticMath.GammaClampFactor));

            TestContext.Out.WriteLine(
                $"default c′={5000f}; " +
                $"speed={result.vel.Magnitude}");
        }

        /// <summary><see cref="ShipIntegrator.Step"/> ограничивает скорость тем же пределом
        /// 0.99·c′, что и сервер — при разных c′.</summary>
        [Test]
        [TestCase(3000f,  2970f)]
        [TestCase(5000f,  4950f)]
        [TestCase(10000f,  9900f)]
        public void Step_SaturatesToWorkingLimit_HugeMomentum(float cPrime, float workingMax)
        {
            ShipConfig c = MakeConfig();
            var (mass, inertia) = MassInertia(c);
            ShipParams p = ShipParamsBuilder.Build(c, mass, inertia);

            // Сервер обязан зажать огромный импульс к тому же 0.99·c′.
            var s = new ShipKinematicState { LinearMomentum = Vector2.Right * 1e12f };
            // With an empty control and momentum 1e12, one Step must bring the reported speed down
            // to the cap, however large the momentum is.
            ShipIntegrator.Step(ref s, new ShipControl(), in p, cPrime, Dt);

            Assert.That(s.LinearVelocity.Magnitude, Is.EqualTo(workingMax).Within(1f),
                "ShipIntegrator не зажал к 0.99 c'");

            var ctx = new GameContext();
            GameEntity e = EntityFactory.CreateShip(ctx, c, Vector2.Zero);
            e.ReplaceMomentum(Vector2.Right * 1e12f, 0f);
            new PhysicsSystem(ctx, cPrime, Dt).Execute();
            Assert.That(e.velocity.Linear.Magnitude, Is.EqualTo(workingMax).Within(1f),
                "сервер не зажал к 0.99 c'");
            // Beyond each side hitting the cap within 1 m/s, the two speeds must agree within 0.01
            // m/s.
            Assert.That(s.LinearVelocity.Magnitude, Is.EqualTo(e.velocity.Linear.Magnitude).Within(1e-2f),
                "saturate расходятся");

            ctx.DestroyAllEntities();
        }

        /// <summary>Coast (<c>force = 0</c>): скорость не дрейфует, позиция растёт линейно, и
        /// интегратор совпадает с сервером по скорости и позиции.</summary>
        [Test]
        public void Step_Coast_NoForce_VelocityConstant_PositionLinear_MatchesServer()
        {
            ShipConfig c = MakeConfig();
            var (mass, inertia) = MassInertia(c);
            ShipParams p = ShipParamsBuilder.Build(c, mass, inertia);
            float cPrime = 3000f;
            float v0Mag = 300f;
            // Momentum for 300 m/s at c′ 3000 (β = 0.1) seeds both the integrator and the server.
            Vector2 momentum = RelativisticMath.VelocityToMomentum(Vector2.Right * v0Mag, mass, cPrime);

            // Первый тик: исходная скорость
            var coastStart = new ShipControl();   // Thrust = 0
            var s = new ShipKinematicState { LinearMomentum = momentum };
            ShipIntegrator.Step(ref s, in coastStart, in p, cPrime, Dt);
            // v0 is taken after the first tick, so it is what the integrator itself reports rather
            // than the seed 300 m/s.
            Vector2 v0 = s.LinearVelocity;

            // Ещё 119 тиков (всего 120)
            Vector2 p0 = s.Position;
            // Starting at 1 makes 120 ticks in total. p0 was recorded after tick one, so the
            // remaining 119 ticks are measured from it.
            for (int i = 1; i < 120; i++)
                ShipIntegrator.Step(ref s, in coastStart, in p, cPrime, Dt);

            // 1. Скорость не дрейфует.
            Assert.That((s.LinearVelocity - v0).Magnitude, Is.LessThan(1e-3f),
                $"coast: скорость дрейфует при force=0 (|Δv|={(s.LinearVelocity - v0).Magnitude:E3})");
            // Позиция линейна: 119 × v0 × Dt.
            Vector2 expectedDisp = v0 * (119 * Dt);
            Assert.That((s.Position - p0 - expectedDisp).Magnitude, Is.LessThan(1e-1f),
                "coast: позиция не линейна (накопленный round-trip-дрейф)");

            // 2. Совпадение с сервером через PhysicsSystem.
            var ctx = new GameContext();
            // Server and integrator both start at position zero, and both run 120 ticks from the
            // same momentum, so their final states are compared directly.
            GameEntity e = EntityFactory.CreateShip(ctx, c, Vector2.Zero);
            e.ReplaceMomentum(momentum, 0f);
            var sys = new PhysicsSystem(ctx, cPrime, Dt);
            for (int i = 0; i < 120; i++) sys.Execute();
            Assert.That((s.LinearVelocity - e.velocity.Linear).Magnitude, Is.LessThan(1e-2f),
                "coast: integrator↔server velocity разошлись");
            Assert.That((s.Position - e.transform2D.Position).Magnitude, Is.LessThan(1e-1f),
                "coast: integrator↔server position разошлись");

            ctx.DestroyAllEntities();
        }

        [Test]
        public void ShipForces_IgnoresStrafeY_ForceUnchanged_MatchesGateway()
        {
            // StrafeY не влияет на силу: ShipForces.ComputeForce его не читает, как и
            // PhysicsGateway.ComputeForce не читает Strafe_Y.
            ShipConfig c = MakeConfig();
            var (mass, inertia) = MassInertia(c);
            ShipParams p = ShipParamsBuilder.Build(c, mass, inertia);

            // 4 rotations × 4 nonzero StrafeY values give 16 cases. All other inputs are held
            // fixed.
            float[] rotations = { 0f, 0.5f, MathF.PI / 2f, -1.2f };
            float[] strafeYs = { -1f, -0.5f, 0.5f, 1f };

            foreach (float rot in rotations)
                foreach (float sy in strafeYs)
                {
                    // scVariedY is the baseline with StrafeY 0, and scWithSy changes only StrafeY.
                    // Any difference between their forces is therefore caused by StrafeY.
                    var scVariedY = new ShipControl { Thrust = 0.7f, StrafeX = 0.4f, StrafeY = 0f,  YawInput = 0.2f };
                    var scWithSy     = new ShipControl { Thrust = 0.7f, StrafeX = 0.4f, StrafeY = sy, YawInput = 0.2f };

                    Vector2 fZero  = ShipForces.ComputeForce(in scVariedY, in p, rot);
                    Vector2 fSy    = ShipForces.ComputeForce(in scWithSy,     in p, rot);

                    // The 1e-6 bound means the two forces must be equal up to float rounding, not
                    // just close.
                    Assert.That((fSy - fZero).Magnitude, Is.LessThan(1e-6f),
                        $"StrafeY={sy} изменил силу (должен игнорироваться) @rot={rot}");

                    // И ShipForces.ComputeForce должен совпадать с PhysicsGateway.
                    Vector2 gwY = PhysicsGateway.ComputeForce(
                        new ControlStateComponent { Thrust = 0.7f, Strafe_X = 0.4f, Strafe_Y = sy, Yaw_Input = 0.2f },
                        c, rot);
                    // Against the gateway, each axis uses the same absolute 1 N tolerance as the
                    // force sweep above.
                    Assert.That(MathF.Abs(gwY.X - fSy.X), Is.LessThan(1f),
                        $"ShipForces↔Gateway X с StrafeY={sy} @rot={rot}");
                    Assert.That(MathF.Abs(gwY.Y - fSy.Y), Is.LessThan(1f),
                        $"ShipForces↔Gateway Y с StrafeY={sy} @rot={rot}");
                }
        }

        /// <summary>On the cap under continuous thrust the stored momentum and velocity stay
        /// consistent: no hidden over-cap momentum is kept, and the server stores the same capped
        /// momentum as the integrator.</summary>
        [Test]
        public void Step_SustainedThrustAtCap_StoredMomentumMatchesVelocity_NoHiddenOverCap()
        {
            ShipConfig c = MakeConfig();
            var (mass, inertia) = MassInertia(c);
            ShipParams p = ShipParamsBuilder.Build(c, mass, inertia);
            // At c′ 3000 the cap is 0.99 × 3000 = 2970 m/s.
            float cPrime = 3000f;
            float maxSpeed = 2970f;        // 0.99 c'

            // Старт с огромного импульса, тяга удерживается.
            var s = new ShipKinematicState { LinearMomentum = Vector2.Right * 1e12f };
            var thrust = new ShipControl { Thrust = 1f };
            // 30 ticks is 1 s of continued full thrust along a momentum already far above the cap.
            for (int i = 0; i < 30; i++)
                ShipIntegrator.Step(ref s, in thrust, in p, cPrime, Dt);
            Assert.That(s.LinearVelocity.Magnitude,
                Is.EqualTo(maxSpeed).Within(1f),
                "должен быть на пределе 0.99c'");

            // Ожидаемый импульс, восстановленный из зажатой скорости.
            Vector2 reconstructed = RelativisticMath.VelocityToMomentum(
                s.LinearVelocity, mass, cPrime);
            Assert.That(s.LinearMomentum.Magnitude,
                Is.EqualTo(reconstructed.Magnitude).Within(reconstructed.Magnitude * 0.01f),
                "на пределе сохранённый импульс должен совпадать с реконструированным из скорости "
                + "(нет скрытого over-cap; с багом `>` было бы ~1e12)");

            // Сервер в том же сценарии.
            var ctx = new GameContext();
            GameEntity e = EntityFactory.CreateShip(ctx, c, Vector2.Zero);
            e.ReplaceMomentum(Vector2.Right * 1e12f, 0f);
            e.controlState.Thrust = 1f;
            var sys = new PhysicsSystem(ctx, cPrime, Dt);
            for (int i = 0; i < 30; i++) sys.Execute();
            // The server gets the same start and the same 30 ticks. Its stored momentum must match
            // the integrator's within 1% plus 1, and the added 1 keeps the tolerance above zero if
            // the momentum were zero.
            Assert.That(e.momentum.Linear.Magnitude,
                Is.EqualTo(s.LinearMomentum.Magnitude).Within(s.LinearMomentum.Magnitude * 0.01f + 1f),
                "сервер и интегратор хранят согласованный capped импульс (parity на пределе)");
            ctx.DestroyAllEntities();
        }
    }
}
