using System;
using NUnit.Framework;
using ALRALOR.Shared.Physics;
using ALRALOR.Shared.Ships;
using ALRALOR.Shared.Tests.Helpers;

namespace ALRALOR.Shared.Tests.Physics
{
    /// <summary>
    /// Доказательство контура угловой динамики v1.2: двигатели рулят, демпфер гасит, потолок защищает.
    /// </summary>
    [TestFixture]
    public class AngularDynamicsTests
    {
        const float Dt = 1f / 30f;
        const float Deg2Rad = MathF.PI / 180f;

        // Параметры Стрижа: α_ном = 48 °/с², Jτ = 1 ⇒ τ_stop = 1 с ⇒ ω_max = 48 °/с.
        const float StrizhYawAccelDps2 = 48f;
        const float StrizhYawMaxDps = 48f;
        const float StrizhStopTimeS = 1f;

        static ShipConfig Strizh(float yawAccel_dps2 = StrizhYawAccelDps2) =>
            TestShipConfigFactory.CreateTestShip("test_ship", "Test Ship",
                dryMass_t: 50f, forwardAccel_mps2: 80f, reverseAccel_mps2: 40f, lateralAccel_mps2: 60f,
                maxCargoMass_t: 10f, yawAccel_dps2: yawAccel_dps2,
                yawSpeedMax_dps: StrizhYawMaxDps, angularStopTime_s: StrizhStopTimeS,
                length_m: 23f, width_m: 16f);

        /// <summary>Инерция и номинальный момент — как их строит завод (ADR-0016 v1.2): Iτ = I, Jτ = 1.</summary>
        static ShipParams Params(ShipConfig c, float inertiaScale = 1f)
        {
            // Dry mass is in tonnes and is converted to kilograms before inertia is computed.
            float mass = c.Hull.DryMass_t * 1000f;
            float baseI = ShipParamsBuilder.ComputeInertiaKgm2(
                mass, c.Geometry.Length_m, c.Geometry.Width_m);
            return ShipParamsBuilder.Build(c, mass, baseI * inertiaScale);
        }

        static ShipControl Yaw(float w, float strafeY = 0f) => new ShipControl { YawInput = w, StrafeY = strafeY };

        /// <summary>Стриж: ω_max = 48 °/с ≈ 0,8378 рад/с (τ_stop = 1, α_ном ≈ 0,8378 рад/с²).</summary>
        static float OmegaMaxRad => StrizhYawMaxDps * StrizhStopTimeS * MathF.PI / 180f;

        /// <summary>Дискретная интеграция контура без цикла отдачи — только демпфер и кламп потолка.</summary>
        static float SpinFor(ShipParams p, ShipControl c, int ticks, float omega0 = 0f)
        {
            float omega = omega0;
            for (int i = 0; i < ticks; i++)
            {
                float torque = ShipForces.ComputeTorque(in c, in p, omega, Dt);
                // Explicit Euler step, ω += τ/I·Dt; it matches the integration the tests expect
                // the clamp to predict.
                omega += torque / p.InertiaKgm2 * Dt;
            }
            return omega;
        }

        /// <summary>Сколько тиков контура до потолка при полном руле. -1 — не достигнут вообще (регрессия: «вечный выход к нулю за τ_stop»).</summary>
        static int TicksToReach(ShipParams p, ShipControl c, float targetOmega, int maxTicks = 2000)
        {
            float omega = 0f;
            for (int i = 1; i <= maxTicks; i++)
            {
                float torque = ShipForces.ComputeTorque(in c, in p, omega, Dt);
                omega += torque / p.InertiaKgm2 * Dt;
                // Returns the 1-based tick on which |ω| first reaches the target, so ticks·Dt is
                // elapsed time.
                if (MathF.Abs(omega) >= targetOmega) return i;
            }
            // −1 means the target was never reached within maxTicks.
            return -1;
        }

        [Test]
        public void FullStick_FromRest_GivesFullTorqueFraction()
        {
            var p = Params(Strizh());
            ShipControl yaw;
            // ADR-0016 v1.2: при ω=0 полный руль обязан отдавать 100 % момента.
            yaw = Yaw(1f);
            float frac = ShipForces.ComputeYawFraction(in yaw, in p, omega: 0f, Dt);
            Assert.That(frac, Is.EqualTo(1.0f).Within(1e-5f),
                "При полном руле из покоя двигатели обязаны отдавать 100 % момента.");
        }

        [Test]
        public void FullStick_AtHalfAndNearCap_StillGivesFullTorque()
        {
            var p = Params(Strizh());
            // atNinety is declared apart from its assignment only to hold the second reading; both
            // probes below 0.9·ω_max must stay at full torque, so any early throttling before the
            // cap fails here.
            float atNinety;
            var yaw = Yaw(1f);
            float atHalf = ShipForces.ComputeYawFraction(in yaw, in p, 0.5f * OmegaMaxRad, Dt);
            yaw = Yaw(1f);
            atNinety = ShipForces.ComputeYawFraction(in yaw, in p, 0.9f * OmegaMaxRad, Dt);

            Assert.That(atHalf, Is.EqualTo(1.0f).Within(1e-5f),
                "На половине потолка момент душиться не должен.");
            Assert.That(atNinety, Is.EqualTo(1.0f).Within(1e-5f),
                "У потолка момент душиться не должен.");
        }

        [TestCase( 1f)]
        [TestCase(-1f)]
        public void SpinUpTime_EqualsOmegaMaxOverAlpha(float w)
        {
            var p = Params(Strizh());
            float expectedS = 1f; // ω_max / α_ном = 1 с.

            // 0.99·ω_max is used because the clamp approaches the cap and an exact equality target
            // could be missed by rounding.
            int ticks = TicksToReach(p, Yaw(w), targetOmega: 0.99f * OmegaMaxRad);

            // Потолок обязан быть ДОСТИГНУТ: иначе это выход к нулю за τ_stop, не потолок.
            Assert.That(ticks, Is.GreaterThan(0),
                $"Потолок не достигнут вообще при w={w} — момент задушен.");
            // И достигнут В СРОК: за ω_max/α_ном, симметрично по знаку.
            float actualS = ticks * Dt;
            // Two ticks of tolerance cover the integer tick count and the predictive clamp's final
            // partial tick; a different time for w = −1 would show sign asymmetry.
            Assert.That(actualS, Is.EqualTo(expectedS).Within(2 * Dt),
                $"Выход на потолок при w={w} обязан занимать ω_max/α_ном = {expectedS:F2} с (получено {actualS:F2} с). " +
                $"Асимметрия по знаку = вес демпфера считается не от |w|.");
        }

        [Test]
        public void DoubleEnginePower_HalvesSpinUpTime()
        {
            var slow = Params(Strizh(48f));
            var fast = Params(Strizh(96f));

            // Потолок у обоих один (48 °/с): вдвое более сильные двигатели обязаны выйти на него вдвое быстрее.
            int baseTicks = TicksToReach(slow, Yaw(1f), 0.99f * OmegaMaxRad);
            // With α doubled and the same 48 °/s cap, spin-up time should halve, about 30 to 15
            // ticks; 0.15 tolerance absorbs the clamp ticks.
            int upgradedTicks = TicksToReach(fast, Yaw(1f), 0.99f * OmegaMaxRad);
            Assert.That(baseTicks, Is.GreaterThan(0));
            Assert.That(upgradedTicks, Is.GreaterThan(0));

            float ratio = (float)baseTicks / upgradedTicks;
            Assert.That(ratio, Is.EqualTo(2.0f).Within(0.15f),
                $"Апгрейд двигателей ×2 обязан вдвое ускорить выход на потолок (получено ×{ratio:F2}). " +
                $"Если ratio≈1 — мощность двигателей снова сокращается из уравнения.");
        }

        [Test]
        public void LoadedShip_TurnsSlower_ThanDry()
        {
            var dry = Params(Strizh(), inertiaScale: 1f);
            var loaded = Params(Strizh(), inertiaScale: 2f);

            float dryOmega = SpinFor(dry, Yaw(1f), 10);
            float loadedOmega = SpinFor(loaded, Yaw(1f), ticks: 10);

            // Doubling inertia halves effective acceleration, so after 10 ticks the loaded ω is
            // near half of dry; 0.75 leaves margin for damping.
            Assert.That(loadedOmega, Is.LessThan(dryOmega * 0.75f),
                "Гружёный корабль обязан поворачиваться медленнее сухого (вдвое большая инерция → вдвое меньшее α_эф).");
        }

        /// <summary>
        /// Даже огромный шаг дискретизации не переворачивает знак: демпфер гасит вращение,
        /// не перебрасывая ω через ноль и не увеличивая |ω|.
        /// </summary>
        [Test]
        public void Damper_NeverFlipsSign_AndNeverIncreasesMagnitude()
        {
            var p = Params(Strizh());
            float[] spins = { -3f, -0.84f, -0.1f, -0.0001f, 0.0001f, 0.05f, 0.3f, 0.84f, 3f };
            // Time steps up to 2 s are far larger than the stop time, so a naive damper step would
            // overshoot zero; the damper must still never flip sign or grow |ω|.
            float[] dts = { 1f/60f, Dt, 0.1f, 0.5f, 2.0f };

            foreach (float start in spins)
            foreach (float dt in dts)
            {
                var input = Yaw(0f);                                // нейтральный: только автогашение
                float torque = ShipForces.ComputeTorque(in input, in p, start, dt);
                float omega1 = start + torque / p.InertiaKgm2 * dt;

                Assert.That(MathF.Abs(omega1), Is.LessThanOrEqualTo(MathF.Abs(start) + 1e-6f),
                    $"Демпфер УВЕЛИЧИЛ |ω| (ω0={start}, dt={dt}).");
                // The tolerance of −1e-9 only allows rounding at zero; any real sign change fails.
                Assert.That(omega1 * start, Is.GreaterThanOrEqualTo(-1e-9f),
                    $"Демпфер перебросил ω через ноль за тик (ω0={start} → ω1={omega1}, dt={dt}).");
            }
        }

        [Test]
        public void ReleasedStick_DampsToZero_WithTauStopTimeConstant()
        {
            var p = Params(Strizh());
            float omega0 = OmegaMaxRad;

            // За 3·τ_stop = 3 с обязано остаться ≤ 5 % начального ω.
            float after3Tau = SpinFor(p, Yaw(0f), 89, omega0);
            Assert.That(MathF.Abs(after3Tau), Is.LessThan(0.05f * omega0),
                "За 3·τ_stop остаточное вращение обязано упасть ниже 5 %.");
        }

        /// <summary>
        /// |ω(t)| ≤ ω_max НА КАЖДОМ ТИКЕ, а не только в установившемся значении — включая разгон из покоя.
        /// </summary>
        [Test]
        public void Cap_IsNeverExceeded_OnAnyTick_IncludingSpinUpTransient()
        {
            float[] yaws = { 0.2f, 0.5f, 0.75f, 1f, -0.5f, -1f };
            // 48 °/с² — ровно Стриж; 72 и 144 °/с² — более сильные двигатели при том же потолке.
            float[] alphas = { 48f, 72f, 144f };
            float omegaMaxDeg = 48f;                                       // ω_max Стрижа

            foreach (float alpha in alphas)
            {
                var p = Params(Strizh(alpha));
                foreach (float w in yaws)
                {
                    float omega = 0f;      // корабль в покое — весь разгон под проверкой
                    var input = Yaw(w);
                    // 600 ticks is 20 s, covering both the spin-up transient and steady state, and
                    // the cap is checked on every tick.
                    for (int t = 0; t < 600; t++)
                    {
                        float torque = ShipForces.ComputeTorque(in input, in p, omega, Dt);
                        omega += torque / p.InertiaKgm2 * Dt;

                        // Stronger engines at 72 and 144 °/s² reach the cap in fewer ticks and are
                        // the most likely to overshoot it.
                        Assert.That(MathF.Abs(omega), Is.LessThanOrEqualTo(OmegaMaxRad + 1e-4f),
                            $"Потолок ПРОБИТ на тике {t} (w={w}, α={alpha} °/с²): " +
                            $"ω={omega * 180f / MathF.PI:F2} °/с > ω_max={omegaMaxDeg} °/с.");
                    }
                }
            }
        }

        /// <summary>
        /// Упреждающий кламп: за один тик до потолка полный руль отдаёт полный момент и сажает ω ровно на потолок;
        /// при половине запаса момент урезается вдвое.
        /// </summary>
        [Test]
        public void Cap_PredictiveClamp_LandsExactlyOnCap_FromOneTickBelow()
        {
            var p = Params(Strizh());                   // ω_max ≈ 0,8378 рад/с, α_ном ≈ 0,8378 рад/с²
            var input = Yaw(1f);

            // ω чуть ниже потолка так, чтобы момент туда достал ровно за один тик — компонентный кламп
            // обязан взять момент ВПОЛНУ и посадить ω НА потолок.
            float aEff = p.YawAccelRadPerSec2 * p.YawTorqueInertiaKgm2 / p.InertiaKgm2;
            // Starting exactly one tick of effective acceleration below the cap makes the
            // predictive clamp's margin equal one full tick, so the fraction must be 1 and ω must
            // land on the cap; with aEff ≈ 0.8378 rad/s² and Dt = 1/30 s the start is about 0.8099
            // rad/s.
            float omegaPrev = OmegaMaxRad - aEff * Dt;

            float frac = ShipForces.ComputeYawFraction(in input, in p, omegaPrev, Dt);
            Assert.That(frac, Is.EqualTo(1f).Within(1e-4f),
                "За тик до потолка полный руль обязан отдавать 100 % момента (запас ровно на один тик).");

            float torque = ShipForces.ComputeTorque(in input, in p, omegaPrev, Dt);
            float omega = omegaPrev + torque / p.InertiaKgm2 * Dt;

            Assert.That(omega, Is.EqualTo(OmegaMaxRad).Within(1e-4f),
                "Упреждающий кламп обязан посадить ω ТОЧНО на потолок, а не пробить и не недобрать.");

            // И половина запаса — половина момента.
            float omegaHalf = OmegaMaxRad - 0.5f * aEff * Dt;
            float fracHalf = ShipForces.ComputeYawFraction(in input, in p, omegaHalf, Dt);
            Assert.That(fracHalf, Is.EqualTo(0.5f).Within(1e-3f),
                "На половине тика до потолка момент обязан урезаться вдвое (запас = половина тика).");
        }

        [Test]
        public void AboveCap_ReturnsToCap_WithinTauCap()
        {
            var p = Params(Strizh());

            // Корабль крутится выше потолка при руле в упоре: возврат обязан гасить ТОЛЬКО избыток, а не всё вращение.
            float omega0 = 1.5f * OmegaMaxRad;                                // 72 °/с — строго выше 48 °/с.

            // τ_cap = τ_stop = 1 с: за 3·τ_cap обязано остаться ≤5 % превышения над потолком.
            float after3Tau = SpinFor(p, Yaw(1f), 89, omega0);
            Assert.That(after3Tau, Is.LessThanOrEqualTo(OmegaMaxRad * 1.05f),
                "За 3·τ_cap превышение потолка обязано рассосаться (осталось >5 %).");
            // Мягкость возврата: ω приходит к потолку, а не гасится в ноль.
            Assert.That(after3Tau, Is.GreaterThan(OmegaMaxRad * 0.9f),
                "Возврат обязан быть МЯГКИМ к потолку, а не гашением в ноль: руль-то в упоре.");
        }

        /// <summary>
        /// На потолке полный ОБРАТНЫЙ руль — полный контр-момент, СРАЗУ, без затухания.
        /// </summary>
        [Test]
        public void ReverseAtCap_IsInstant_FullCounterTorque()
        {
            var p = Params(Strizh());
            var input = Yaw(-1f);                               // реверс по отношению к ω=+ω_max

            float frac = ShipForces.ComputeYawFraction(in input, in p, OmegaMaxRad, Dt);
            Assert.That(frac, Is.EqualTo(-1f).Within(1e-5f),
                "На потолке полный реверс обязан давать полный контр-момент, а не быть срезанным потолком.");
        }

        [TestCase( 1f)]
        [TestCase(-1f)]
        public void PartialStick_SettlesAtEquilibriumOmega(float sign)
        {
            var p = Params(Strizh());
            // Доли руля: |w|=0,5 обязан выводить ровно на потолок, 0,25 — на ω_max/3.
            float atHalf    = SpinFor(p, Yaw(sign * 0.5f), ticks: 900);
            float atQuarter = SpinFor(p, Yaw(sign * 0.25f), ticks: 900);

            // Equilibrium follows from stick fraction w against damping fraction ω/ω_max: at w =
            // 0.5 the expected ω is ω_max·0.5/0.5 = ω_max, at w = 0.25 it is ω_max·0.25/0.75 =
            // ω_max/3, per the assertion messages.
            Assert.That(MathF.Abs(atHalf), Is.EqualTo(OmegaMaxRad).Within(0.02f * OmegaMaxRad),
                $"|w| = 0.5 (знак {sign}) обязан выводить ровно на потолок (ω_max·0.5/0.5).");
            Assert.That(MathF.Abs(atQuarter), Is.EqualTo(OmegaMaxRad / 3f).Within(0.03f * OmegaMaxRad),
                $"|w| = 0.25 (знак {sign}) обязан давать равновесную ω = ω_max/3 (ω_max·0.25/0.75).");

            Assert.That(MathF.Sign(atHalf), Is.EqualTo(MathF.Sign(sign)),
                "Направление вращения обязано совпадать со знаком руля.");
        }

        /// <summary>
        /// ADR-0016 v1.2 §6.4: FA:ERR игнорирует РУЛЬ И ТОРМОЗ (пилотский ввод целиком), но
        /// АВТОГАШЕНИЕ ОСТАЁТСЯ: сигнал значит потерю рулевого управления, не инерциальность.
        /// </summary>
        [TestCase( 1f)]
        [TestCase(-1f)]
        public void ControlLost_IsFailSafe_InputIgnored_RotationAutoDamped(float sign)
        {
            var p = Params(Strizh());
            float bounce = sign * OmegaMaxRad;                 // вращение на потолке

            // 1. Ввод деактивирован: руль и тормоз дают тот же результат, что и нейтраль.
            var neutral = new ShipControl { YawInput = 0f, ControlLost = true };
            float fracNeutral = ShipForces.ComputeYawFraction(in neutral, in p, bounce, Dt);
            var stick = new ShipControl { YawInput = sign, ControlLost = true };
            float fracStick = ShipForces.ComputeYawFraction(in stick, in p, bounce, Dt);
            var brake = new ShipControl { StrafeY = -1f, ControlLost = true };
            float fracBrake = ShipForces.ComputeYawFraction(in brake, in p, bounce, Dt);
            Assert.That(fracStick, Is.EqualTo(fracNeutral).Within(1e-6f), "FA:ERR: руль обязан игнорироваться.");
            Assert.That(fracBrake, Is.EqualTo(fracNeutral).Within(1e-6f), "FA:ERR: тормоз обязан игнорироваться (ввод целиком).");

            // 2. Автогашение ОСТАЁТСЯ: на потолке оно даёт ровно −sign(ω).
            Assert.That(fracNeutral, Is.EqualTo(-sign).Within(1e-5f),
                "FA:ERR: автогашение u = −ω/(τ_stop·α_эф); на Стриже τ_stop·α_эф = ω_max ⇒ при |ω| = ω_max ровно −sign(ω).");

            // 3. Сквозное доказательство: fail-safe обязан РЕАЛЬНО погасить вращение (~τ_stop),
            //    а не оставить корабль кувыркаться по инерции.
            float omega = SpinFor(p, new ShipControl { YawInput = sign, ControlLost = true }, ticks: 120, omega0: bounce);
            Assert.That(MathF.Abs(omega), Is.LessThan(0.02f * OmegaMaxRad),
                "FA:ERR: fail-safe обязан ПОГАСИТЬ вращение (~τ_stop), а не оставить кувыркание по инерции.");

            // 4. Контроль: без FA:ERR корабль с тем же входом УДЕРЖИВАЕТ вращение у потолка (тест не тривиален).
            float omegaNoErr = SpinFor(p, Yaw(sign), ticks: 120, omega0: bounce);
            Assert.That(MathF.Abs(omegaNoErr), Is.GreaterThan(0.90f * OmegaMaxRad),
                "Контроль: без FA:ERR руль в упор удерживает вращение у потолка.");

            // 5. Гашение работает и ВЫШЕ потолка: вдвое превышенное вращение обязано затухнуть.
            float omegaOverCap = SpinFor(p, new ShipControl { ControlLost = true }, ticks: 240, omega0: sign * 2 * OmegaMaxRad);
            Assert.That(MathF.Abs(omegaOverCap), Is.LessThan(0.02f * OmegaMaxRad),
                "FA:ERR: гашение обязано работать и при |ω| > ω_max (превышение после тарана).");
        }

        [Test]
        public void WithoutControlLost_ShipDoesDampRotation()
        {
            // Обратная сторона предыдущего теста: если гашения без FA:ERR нет, тот доказывает ничего.
            var p = Params(Strizh());

            float omega = SpinFor(p, Yaw(0f), ticks: 120, omega0: OmegaMaxRad);
            Assert.That(MathF.Abs(omega), Is.LessThan(0.3f * OmegaMaxRad),
                "Без FA:ERR вращение обязано гаснуть — иначе ControlLost-тест не различает два состояния.");
        }

        /// <summary>
        /// Защита ShipForces.cs при I ≤ 0: доля момента и сам момент обязаны быть НУЛЕВЫМИ.
        /// </summary>
        [Test]
        public void DegenerateCurrentInertia_ProducesNoTorqueAtAll()
        {
            var p = Params(Strizh());
            // Zero inertia is set after Build so only the current inertia is degenerate while
            // torque inertia and acceleration stay valid.
            p.InertiaKgm2 = 0f;

            var input = Yaw(1f);
            float torque = ShipForces.ComputeTorque(in input, in p, omega: 0.5f, Dt);
            input = Yaw(1f);
            float fr = ShipForces.ComputeYawFraction(in input, in p, omega: 0.5f, Dt);

            Assert.That(fr, Is.EqualTo(0f).Within(1e-6f),
                "При I ≤ 0 доля момента обязана быть нулевой.");
            Assert.That(torque, Is.EqualTo(0f).Within(1e-6f),
                "При вырожденной инерции момент обязан быть НУЛЕВЫМ. Возврат пилотской доли `w` " +
                "накачал бы угловой импульс, который интегратор не сможет обратить в скорость (ω = L/I при I ≤ 0).");
        }

        /// <summary>
        /// Мёртвые рулевые двигатели (α_ном = 0): нечем ни рулить, ни гасить —
        /// корабль продолжает вращаться по инерции.
        /// </summary>
        [Test]
        public void DeadYawEngines_NeitherSteerNorDamp_ShipCoastsInRotation()
        {
            // With α_nom = 0 there is no torque to steer or damp, so ω must stay at its starting
            // value exactly.
            var p = Params(Strizh(yawAccel_dps2: 0f));            // все рулевые двигатели выбиты
            float omega0 = 0.5f;

            float steered = SpinFor(p, Yaw(1f), ticks: 60, omega0: omega0);
            float damped = SpinFor(p, Yaw(0f), ticks: 60, omega0: omega0);

            Assert.That(steered, Is.EqualTo(omega0).Within(1e-6f), "Выбитые двигатели не могут рулить.");
            Assert.That(damped, Is.EqualTo(omega0).Within(1e-6f), "Выбитые двигатели не могут и гасить вращение.");
        }

        /// <summary>
        /// ω_max = 0 — буквальный нулевой потолок: валидатор конфигурации его отвергает,
        /// а динамическое ядро блокирует разгон целиком.
        /// </summary>
        [Test]
        public void ZeroOmegaMax_IsLiteralZeroCeiling_AndConfigGateRejectsIt()
        {
            // ω_max = 0 — БУКВАЛЬНО, без подмены на вычисленную величину (ADR-0016 v1.2 §5.8.1).
            var c = Strizh();
            // Setting the configured yaw limit to zero after building the config exercises both
            // the validator and the dynamics core with the same literal zero ceiling.
            c.FlightAssist.AngularSpeedLimits_dps.Yaw = 0f;
            Assert.That(ShipValidator.Validate(c).IsValid, Is.False,
                "ω_max = 0 обязан быть ОТВЕРГНУТ валидатором (RequirePositive).");

            // Динамическое ядро (на случай, если конфиг обойдён) держит тот же контракт: ω_max = 0 блокирует разгон.
            var p = Params(c);
            var input = Yaw(1f);
            float fracAtZeroOmega = ShipForces.ComputeYawFraction(in input, in p, omega: 0f, Dt);
            float omega = SpinFor(p, Yaw(1f), ticks: 60);
            Assert.That(fracAtZeroOmega, Is.EqualTo(0f).Within(1e-5f),
                "Потолок 0: момент «в разгон» блокируется целиком.");
            Assert.That(MathF.Abs(omega), Is.LessThan(1e-4f),
                "Потолок 0: корабль не раскручивается (буквальная семантика).");
        }

        /// <summary>
        /// Параметры, собранные в обход завода (потолок и τ_stop не заданы): разгон блокирован,
        /// демпфер молчит. Защита от такого вызова — на входе конфигурации.
        /// </summary>
        [Test]
        public void UninitializedShipParams_BlockRotation_ProtectionMovedToConfigGate()
        {
            // Built directly, not through Params, so the yaw cap and stop time keep their default
            // zero; the numbers match the test ship's mass, inertia and 48 °/s² in rad/s².
            var p = new ShipParams
            {
                MassKg = 50000f,
                InertiaKgm2 = 3.270833e+06f,
                YawTorqueInertiaKgm2 = 3.270833e+06f,
                YawAccelRadPerSec2 = 0.83775806f,   // 48 °/с²
            };

            var input = Yaw(1f);
            float steer = ShipForces.ComputeYawFraction(in input, in p, 0f, Dt);
            input = Yaw(0f);
            float coast = ShipForces.ComputeYawFraction(in input, in p, 0.5f, Dt);

            Assert.That(steer, Is.EqualTo(0f).Within(1e-6f),
                "ω_max = 0 буквален: момент «в разгон» блокирован (потолок есть всегда, ADR-0016 v1.2).");
            Assert.That(coast, Is.EqualTo(0f).Within(1e-6f),
                "Без τ_stop демпфер обязан молчать (fail-open демпфера сохранён), потолок вниз не тянет.");
        }

        /// <summary>
        /// Аварийная остановка не переворачивает ω через ноль за один тик и не увеличивает |ω|.
        /// </summary>
        [Test]
        public void Brake_NeverOvershoots_TerminalClampLandsOnZero()
        {
            var p = Params(Strizh());
            // Includes a spin three times the cap and values near zero on both sides, where one
            // full-power braking tick could otherwise overshoot past zero.
            float[] spins = { -OmegaMaxRad, -0.3f, -0.001f, 0.001f, 0.05f, 0.3f, OmegaMaxRad, 3f * OmegaMaxRad };

            var input = Yaw(0f, strafeY: -1f);  // Space — аварийная остановка

            foreach (float start in spins)
            {
                float torque = ShipForces.ComputeTorque(in input, in p, start, Dt);
                float omega1 = start + torque / p.InertiaKgm2 * Dt;

                // Product of old and new ω below zero would mean the sign flipped within one tick;
                // the small negative tolerance absorbs float rounding at exactly zero.
                Assert.That(omega1 * start, Is.GreaterThanOrEqualTo(-1e-9f),
                    $"Аварийная остановка перебросила ω через ноль (ω0={start} → ω1={omega1}).");
                Assert.That(MathF.Abs(omega1), Is.LessThanOrEqualTo(MathF.Abs(start) + 1e-6f),
                    $"Аварийная остановка УВЕЛИЧИЛА |ω| (ω0={start}).");
            }
        }

        /// <summary>
        /// Аварийная остановка даёт ПОЛНЫЙ гасящий момент на любой ω — это не пропорциональный регулятор.
        /// </summary>
        [Test]
        public void Brake_GivesFullCounterTorque_NotProportionalRegulator()
        {
            var p = Params(Strizh());
            var input = Yaw(0f, strafeY: -1f);

            float fracAtCap = ShipForces.ComputeYawFraction(in input, in p, omega: OmegaMaxRad, Dt);
            Assert.That(fracAtCap, Is.EqualTo(-1f).Within(1e-5f),
                "Space на потолке обязан дать 100 % гасящего момента.");

            float fracAtHalf = ShipForces.ComputeYawFraction(in input, in p, omega: 0.5f * OmegaMaxRad, Dt);
            Assert.That(fracAtHalf, Is.EqualTo(-1f).Within(1e-5f),
                "Space на половине потолка — тоже 100 %.");

            // Малая ω — где пропорциональный делитель ω/ω_max опасно слаб.
            float fracAtLow = ShipForces.ComputeYawFraction(in input, in p, omega: 0.1f * OmegaMaxRad, Dt);
            Assert.That(fracAtLow, Is.EqualTo(-1f).Within(1e-5f),
                "Space на малой ω обязан дать 100 % — иначе это пропорциональный регулятор, а не аварийный тормоз.");
        }

        /// <summary>
        /// Сквозной вид: аварийный тормоз перекрывает руль в упоре и останавливает вращение.
        /// </summary>
        [Test]
        public void Brake_OverridesStick_StopsRotation_EvenAtFullYaw()
        {
            var p = Params(Strizh());

            // Полный +yaw (руль в упоре) + Space (полный тормоз) одновременно — fail-safe тормоз должен
            // остановить вращение ВСЁ РАВНО, не «удержаться у потолка». Это проверка самой аварийности.
            float omega = SpinFor(p, Yaw(1f, strafeY: -1f), ticks: 90, omega0: OmegaMaxRad);
            Assert.That(MathF.Abs(omega), Is.LessThan(0.01f * OmegaMaxRad),
                "Space обязан остановить вращение ДАЖЕ при зажатом руле — иначе он не аварийный.");
        }

        /// <summary>
        /// Полное погашение ω = ω_max с полной мощностью занимает ω_max/α_ном = τ_stop.
        /// </summary>
        [Test]
        public void Brake_StopsFromCap_InOmegaMaxOverAlpha()
        {
            var p = Params(Strizh());                         // τ_stop = 1 с, ω_max = 48 °/с

            float expectedS = 1f;                             // ω_max/α_ном
            int ticks = 0;
            float omega = OmegaMaxRad;
            var input = Yaw(0f, strafeY: -1f);               // только ТОРМОЗ, без руля
            // The 2000-tick guard ends the loop if ω never reaches the threshold, so a regression
            // fails the timing assertion instead of hanging.
            while (MathF.Abs(omega) > 1e-4f && ticks < 2000)
            {
                float torque = ShipForces.ComputeTorque(in input, in p, omega, Dt);
                omega += torque / p.InertiaKgm2 * Dt;
                ticks++;
            }

            // Full-power braking from ω_max at α_nom takes ω_max/α_nom = 1 s, about 30 ticks; 2·Dt
            // tolerance allows the terminal clamp tick.
            Assert.That(ticks * Dt, Is.EqualTo(expectedS).Within(2 * Dt),
                $"Остановка вращения на полной мощности обязана занимать ω_max/α_ном = {expectedS:F2} с.");
        }

        [Test]
        public void Brake_AtZeroOmega_CommandsNothing()
        {
            var p = Params(Strizh());
            var input = Yaw(0f, strafeY: -1f);

            // At ω = 0 there is nothing to brake, so the fraction must be zero rather than a full
            // torque in some sign.
            float frac = ShipForces.ComputeYawFraction(in input, in p, 0f, Dt);
            Assert.That(frac, Is.EqualTo(0f).Within(1e-6f));
        }

    }
}
