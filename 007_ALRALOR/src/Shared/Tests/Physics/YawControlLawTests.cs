/*
 * Drives YawControlLaw.Compute as a pure function and checks its output against reference figures.
 * SimulateTurn feeds each tick's torque fraction back into a simple integrator of yaw rate and
 * heading, starting from rest. The single-call tests probe latch handling near the antipode, the
 * rate-ceiling guard, braking, fail-safe and non-finite input. Law pins the shared constants so
 * that a single-call test states only the inputs it varies. The turn-direction latch is the only
 * state that crosses calls, and the caller must pass back each tick the value the law returned.
 */
using System;
using NUnit.Framework;
using ALRALOR.Shared.Math;
using ALRALOR.Shared.Physics;

namespace ALRALOR.Shared.Tests.Physics
{
    /// <summary>
    /// Тесты регулятора курса ADR-0054: симуляция разворота из стоянки на чистом YawControlLaw, без физики.
    /// Закон интегрируется с осями как у сервера (ω += u·α_эф·dt, ψ += ω·dt).
    /// </summary>
    [TestFixture]
    public class YawControlLawTests
    {
        /// <summary>
        /// One tick at 30 Hz; the ±0.1 s tolerance in the timing tests is therefore three ticks.
        /// </summary>
        private const float Dt = 1f / 30f;
        /// <summary>
        /// Degrees-to-radians factor built from a literal π; every angle and rate constant below is
        /// written in degrees and converted with it.
        /// </summary>
        private const float Deg2Rad = 3.14159265358979f / 180f;

        /// <summary>
        /// Effective angular acceleration: 48°/s² ≈ 0.838 rad/s², so one full-torque tick changes ω
        /// by 1.6°/s ≈ 0.028 rad/s.
        /// </summary>
        private const float AlphaEff = 48f * Deg2Rad;
        /// <summary>
        /// Yaw-rate ceiling the law guards; numerically equal to AlphaEff, so full torque from rest
        /// reaches it in one second.
        /// </summary>
        private const float OmegaMax = 48f * Deg2Rad;
        /// <summary>
        /// Stop time constant of the damper; the fail-safe and neutral tests expect u =
        /// −ω/(TauStop·AlphaEff).
        /// </summary>
        private const float TauStop = 1.0f;
        /// <summary>
        /// Heading dead zone: the settle check and IsYawActive treat errors up to 0.5° as on
        /// target.
        /// </summary>
        private const float EpsCourse = 0.5f * Deg2Rad;
        private const float EpsAntipode = 1.0f * Deg2Rad;

        /// <summary>
        /// Summary of one simulated turn, read only by the assertions.
        /// </summary>
        private readonly struct TurnResult
        {
            /// <summary>
            /// Seconds from rest to the first tick of the final unbroken settled stretch, or
            /// positive infinity if the run ends unsettled.
            /// </summary>
            public readonly float SettleTimeS;
            /// <summary>
            /// Largest signed travel past the target in the turn direction; never negative because
            /// it starts at zero.
            /// </summary>
            public readonly float OvershootRad;
            /// <summary>
            /// target − ψ at the last tick, with ψ unwrapped.
            /// </summary>
            public readonly float FinalDeltaRad;
            public readonly float FinalOmega;
            /// <summary>
            /// Largest |u| over the settled ticks after the entry tick of the final stretch; zero
            /// if that stretch is one tick long.
            /// </summary>
            public readonly float MaxAbsUAfterSettle;

            public TurnResult(float settle, float overshoot, float finalDelta, float finalOmega, float maxU)
            {
                SettleTimeS = settle;
                OvershootRad = overshoot;
                FinalDeltaRad = finalDelta;
                FinalOmega = finalOmega;
                MaxAbsUAfterSettle = maxU;
            }
        }

        /// <summary>
        /// Forwards to Compute with EpsCourse and Deg2Rad fixed and every other parameter defaulted
        /// to the fixture constants; lost and brake default to false.
        /// </summary>
        private static YawLawOutput Law(
            in YawCommand cmd,
            float omega,
            float psiNose = 0f,
            int turnDir = 1,
            float alphaEff = AlphaEff,
            float omegaMax = OmegaMax,
            float tauStop = TauStop,
            float dt = Dt,
            bool lost = false,
            bool brake = false)
        {
            return YawControlLaw.Compute(
                in cmd,
                omega,
                psiNose,
                turnDir,
                alphaEff,
                omegaMax,
                tauStop,
                EpsCourse,
                deg2rad: Deg2Rad,
                dt: dt,
                lost: lost,
                brake: brake);
        }

        /// <summary>
        /// Integrates a turn from ψ = 0, ω = 0 toward targetRad for a fixed number of ticks (900 =
        /// 30 s by default). The loop always runs to the end, so a later exit from the dead zone
        /// resets settle tracking.
        /// </summary>
        private static TurnResult SimulateTurn(float targetRad, float alphaEff = AlphaEff, float omegaMax = OmegaMax, int ticks = 900)
        {
            float psi = 0f;
            float omega = 0f;
            // The latch starts at +1; for a negative target the law itself has to re-latch to −1.
            int turnDir = +1;
            // Sign of the target, used to measure overshoot in the turn direction; for a zero
            // target it is 0 and overshoot stays 0.
            float common = MathF.Sign(targetRad);
            float overshoot = 0f;
            int settleTick = -1;
            float maxU = 0f;

            for (int k = 1; k <= ticks; k++)
            {
                // Each tick rebuilds the command from the normalized target; ψ stays unwrapped
                // below and is normalized only when passed to the law.
                YawCommand cmd = YawCommand.Heading(HermiteSpline.NormalizeAngleRad(targetRad));
                YawLawOutput o = YawControlLaw.Compute(
                    in cmd,
                    omega,
                    HermiteSpline.NormalizeAngleRad(psi),
                    turnDir,
                    alphaEff,
                    omegaMax,
                    TauStop,
                    EpsCourse,
                    deg2rad: Deg2Rad,
                    dt: Dt);

                // Passing the returned latch back in is what carries the turn direction from tick
                // to tick; without it every tick would start again from +1.
                turnDir = o.TurnDir;
                // Semi-implicit Euler: ω is updated first and the new ω advances ψ, the same axis
                // integration the class summary gives for the server.
                omega += o.TorqueFraction * alphaEff * Dt;
                psi += omega * Dt;

                // Example: for a −60° target common = −1, so ψ = −60.2° gives (−60.2 + 60)·(−1) =
                // +0.2° of overshoot, while ψ short of the target gives a negative value that Max
                // discards.
                overshoot = MathF.Max(overshoot, (psi - targetRad) * common);

                // Both heading error and rate must be small; 0.005 rad/s is below one full-torque
                // tick of Δω (≈0.028 rad/s) at the default α.
                bool settled = MathF.Abs(targetRad - psi) <= EpsCourse && MathF.Abs(omega) <= 0.005f;
                if (settled)
                {
                    // Only the entry tick sets the time; settling on tick 87, for instance,
                    // reports 87·Dt = 2.90 s.
                    if (settleTick < 0)
                    {
                        settleTick = k;
                    }
                    else
                    {
                        // The entry tick's torque is left out, since that tick may still carry the
                        // last fractional braking step.
                        maxU = MathF.Max(maxU, MathF.Abs(o.TorqueFraction));
                    }
                }
                else
                {
                    // Leaving the dead zone discards the earlier settle, so the reported time
                    // belongs to the stretch that lasts to the end of the run.
                    settleTick = -1;
                    maxU = 0f;
                }
            }

            // settleTick is 1-based, so > 0 means a settle was recorded.
            return new TurnResult(settleTick > 0 ? settleTick * Dt : float.PositiveInfinity, overshoot, targetRad - psi, omega, maxU);
        }

        // DoD п.4: минимум-время без перелёта. Эталон = симуляция ADR-0054 (α_эф=48°/с,
        // ω_max=48°/с, τ_стоп=1.0 с, ε_курс=0.5°, dt=1/30): 45°→1.97, 60°→2.27, 90°→2.90, 180°→4.77 с.
        [TestCase(45f, 1.97f)]
        [TestCase(60f, 2.27f)]
        [TestCase(90f, 2.90f)]
        [TestCase(180f, 4.77f)]
        [TestCase(-60f, 2.27f)]
        [TestCase(-179f, 4.77f)]
        public void Turn_HasZeroOvershoot_AndTimeMatchesAdr(float targetDeg, float expectedTimeS)
        {
            // Targets are given in degrees; −179° is expected to settle in the same 4.77 s as
            // 180°.
            TurnResult r = SimulateTurn(targetDeg * Deg2Rad);

            Assert.That(
                r.OvershootRad,
                Is.LessThanOrEqualTo(1e-4f),
                $"Перелёт обязан быть НУЛЕВЫМ (ADR-0054: 0.00° на всём диапазоне), получено {r.OvershootRad / Deg2Rad:F4}°.");
            // 0.1 s equals three ticks at Dt.
            Assert.That(r.SettleTimeS, Is.EqualTo(expectedTimeS).Within(0.1f), "Время разворота обязано совпадать с симуляцией ADR-0054 (±3 тика).");
            Assert.That(MathF.Abs(r.FinalDeltaRad), Is.LessThanOrEqualTo(EpsCourse), "Нос обязан припарковаться внутри мёртвой зоны ε_курс.");
            // Checked after all 900 ticks, long after the expected settle.
            Assert.That(MathF.Abs(r.FinalOmega), Is.LessThanOrEqualTo(1e-3f), "ω обязана сесть в ноль (дробная доля терминала) — дребезг ±1 запрещён.");
        }

        // Время масштабируется с ТТХ через α_эф: контроллер — чистая функция ТТХ, а не параметра регулятора.
        [TestCase(2f, 1.77f)]
        [TestCase(0.5f, 3.20f)]
        public void Turn60_TimeScalesWithTtx(float alphaScale, float expectedTimeS)
        {
            // Only α_eff is scaled while OmegaMax stays fixed, and the expected times (1.77 s and
            // 3.20 s against 2.27 s at scale 1) are not a simple ratio of the scale.
            TurnResult r = SimulateTurn(60f * Deg2Rad, AlphaEff * alphaScale);

            Assert.That(r.SettleTimeS, Is.EqualTo(expectedTimeS).Within(0.1f), "Время разворота обязано масштабироваться с ТТХ (α_эф), а не с параметром регулятора.");
            Assert.That(r.OvershootRad, Is.LessThanOrEqualTo(1e-4f), "Перелёт обязан остаться нулевым.");
        }

        // DoD п.4b: после установления команда молчит — нет осцилляции u = ±1 в установившемся режиме.
        // Терминал дробный: на последнем тике ω садится ровно в ноль.
        [Test]
        public void AtTarget_NoDither_OmegaExactlyZero_CommandSilent()
        {
            // 300 ticks = 10 s, which leaves about 7 s of settled ticks after the expected 2.90 s
            // for the silence check.
            TurnResult r = SimulateTurn(90f * Deg2Rad, ticks: 300);

            Assert.That(r.SettleTimeS, Is.LessThan(3.2f), "Разворот 90° обязан установиться (~2.90 с).");
            Assert.That(
                r.MaxAbsUAfterSettle,
                Is.LessThanOrEqualTo(1e-4f),
                "После установления команда обязана МОЛЧАТЬ: осцилляция u = ±1 — регресс релейной формы.");
            // Tighter than the 1e-3 bound in the timing test: ω must be exactly parked, not merely
            // small.
            Assert.That(MathF.Abs(r.FinalOmega), Is.LessThanOrEqualTo(1e-5f), "ω обязана сидеть РОВНО в нуле (дробная доля последнего тика), а не колебаться ±α_эф·dt.");
        }

        // DoD п.4: цель прямо за спиной (Δψ = 180°) при малом рассинхроне ψ_нос между сервером и клиентом:
        // обе стороны удерживают защёлку и крутят в одну сторону.
        [Test]
        public void Antipode180_WithHeadingDesync_BothSidesTurnSameWay()
        {
            float target = MathF.PI;
            // 0.001° in radians; the two calls see noses 0.002° apart, on either side of the exact
            // antipode of target π.
            float desync = 0.001f * Deg2Rad;

            YawCommand cmd = YawCommand.Heading(target);
            // Both calls pass the same prior latch +1 and zero rate, so only the sign of the nose
            // differs.
            YawLawOutput server = Law(in cmd, omega: 0f, psiNose: desync, turnDir: +1);
            // A fresh command is built for the second call, and Compute receives it by in.
            cmd = YawCommand.Heading(target);
            YawLawOutput client = Law(in cmd, omega: 0f, psiNose: -desync, turnDir: +1);

            Assert.That(server.TurnDir, Is.EqualTo(+1), "Зона заморозки: сервер обязан УДЕРЖАТЬ защёлку.");
            Assert.That(client.TurnDir, Is.EqualTo(+1), "Зона заморозки: клиент обязан УДЕРЖАТЬ защёлку.");
            Assert.That(server.TorqueFraction, Is.GreaterThan(0.5f), "Разворот идёт по защёлке (+1).");
            Assert.That(
                MathF.Sign(client.TorqueFraction),
                Is.EqualTo(MathF.Sign(server.TorqueFraction)),
                "Рассинхрон 0.002° у антипода НЕ должен давать противоположный полный момент (исходный дефект).");
        }

        // DoD п.4: внутри кольца знак защёлки пересчитывается каждый тик; у антипода защёлка заморожена,
        // и момент идёт по замороженной стороне.
        [Test]
        public void RingBoundary_RecomputesInside_FreezesOutside()
        {
            // Target just short of π with the nose at 0; the prior latch −1 is opposite to the
            // short way, so a recompute shows up as a flip to +1.
            YawCommand capCmd = YawCommand.Heading(3.1154127f);
            YawLawOutput inRing = Law(in capCmd, omega: 0f, psiNose: 0f, turnDir: -1);
            Assert.That(inRing.TurnDir, Is.EqualTo(+1), "В кольце знак хорошо обусловлен — защёлка пересчитывается.");

            // Target closer to π than the first one; here the law is expected to keep the −1 latch
            // and push torque that way.
            capCmd = YawCommand.Heading(3.132866f);
            YawLawOutput frozen = Law(in capCmd, omega: 0f, psiNose: 0f, turnDir: -1);
            Assert.That(frozen.TurnDir, Is.EqualTo(-1), "У антипода знак разрывен — защёлка ЗАМОРОЖЕНА.");
            Assert.That(
                frozen.TorqueFraction,
                Is.LessThan(-0.5f),
                "Момент обязан идти по ЗАМОРОЖЕННОЙ стороне (−1), а не по разрывному sign(Δψ).");
        }

        // DoD п.4: смена цели сквозь нос (+100° → −100°) пересчитывает защёлку и ведёт коротким путём.
        [Test]
        public void Retarget_AcrossNose_TakesShortPath()
        {
            YawCommand cmd = YawCommand.Heading(100f * Deg2Rad);
            // Defaults apply: ψ = 0, ω = 0, prior latch +1.
            YawLawOutput left = Law(in cmd, omega: 0f);
            Assert.That(left.TurnDir, Is.EqualTo(+1));
            Assert.That(left.TorqueFraction, Is.GreaterThan(0.5f), "Цель +100° — момент влево (+).");

            cmd = YawCommand.Heading(-100f * Deg2Rad);
            // The first call's latch is passed in, as between ticks; holding +1 would mean the
            // 260° long way to −100°.
            YawLawOutput right = Law(in cmd, omega: 0f, psiNose: 0f, turnDir: left.TurnDir);
            Assert.That(right.TurnDir, Is.EqualTo(-1), "Правило «заморозка дальше 90°» дало бы 260° влево — защёлка ОБЯЗАНА пересчитаться.");
            Assert.That(right.TorqueFraction, Is.LessThan(-0.5f), "Короткий путь: момент вправо (−).");
        }

        // Детерминированность: одни и те же входы дают один и тот же выход.
        [Test]
        public void PureFunction_SameInputs_SameOutputs()
        {
            YawCommand cmd = YawCommand.Heading(1.234f);
            // Called twice with identical arguments; the comparison is exact, not within a
            // tolerance.
            YawLawOutput a = Law(in cmd, omega: 0.3f, psiNose: 0.5f, turnDir: -1);
            cmd = YawCommand.Heading(1.234f);
            YawLawOutput b = Law(in cmd, omega: 0.3f, psiNose: 0.5f, turnDir: -1);

            Assert.That(a.TorqueFraction, Is.EqualTo(b.TorqueFraction));
            Assert.That(a.TurnDir, Is.EqualTo(b.TurnDir));
        }

        // Прогноз ω' = ω + u·α_эф·dt зажимается в [−ω_max, +ω_max]: мощный реверс с потолка
        // останавливается ровно на противоположном потолке.
        [TestCase(1f)]
        [TestCase(-1f)]
        public void PowerfulReverse_DoesNotPierceOppositeCap(float sign)
        {
            // Large α_eff literal: one full-torque tick changes ω by 75.4·Dt ≈ 2.51 rad/s, against
            // OmegaMax ≈ 0.84 rad/s.
            float maxAccel = 75.398224f;
            float omega0 = sign * OmegaMax;

            YawCommand cmd = YawCommand.Torque(-sign);
            YawLawOutput outp = Law(in cmd, omega: omega0, alphaEff: maxAccel);
            // The same integration step as SimulateTurn, done by hand for one tick.
            float omega1 = omega0 + outp.TorqueFraction * maxAccel * Dt;

            Assert.That(MathF.Abs(omega1), Is.LessThanOrEqualTo(OmegaMax * (1f + 1e-4f)), "Реверс с потолка за один тик обязан ОСТАНОВИТЬСЯ на противоположном потолке, не за ним.");
            // Example for sign = +1: ω₀ = +0.838 rad/s with Torque(−1); unclamped, ω′ = 0.838 −
            // 2.513 ≈ −1.68 rad/s, so u must be cut to make ω′ = −0.838.
            Assert.That(omega1, Is.EqualTo(-sign * OmegaMax).Within(OmegaMax * 1e-4f), "Гард режет прогноз ω' ровно в −ω_max·sign (двусторонний интервал, не «не разгонять |ω|»).");
        }

        // Внешнее превышение потолка: руль в сторону превышения даёт возврат к потолку,
        // а более сильное гашение (реверс) приоритетом возврата не режется.
        [Test]
        public void ExternalExceedance_ReturnHasPriority_ButStrongerDampingPasses()
        {
            // Rate literal above OmegaMax (≈0.838 rad/s), an exceedance the law did not cause.
            float omega = 0.87126833f;

            YawCommand cmd = YawCommand.Torque(1f);
            YawLawOutput withRudder = Law(in cmd, omega: omega);
            // Full rudder into the exceedance still yields a small negative u, not a positive one.
            Assert.That(withRudder.TorqueFraction, Is.EqualTo(-0.04f).Within(0.005f), "Полный руль в сторону превышения обязан дать ВОЗВРАТ к потолку (−0.04), не разгон.");

            cmd = YawCommand.Torque(-1f);
            YawLawOutput reverse = Law(in cmd, omega: omega);
            // The −1 reverse passes through whole rather than being reduced to the −0.04 return.
            Assert.That(reverse.TorqueFraction, Is.EqualTo(-1f).Within(1e-4f), "Реверс гасит сильнее возврата — приоритет возврата НЕ режет более сильное гашение.");
        }

        // На потолке ω гард режет итоговый момент (пилот + демпфер), а не пилотскую долю.
        [TestCase(0.5f, 0f)]
        [TestCase(0.3f, -0.4f)]
        public void AtCap_PartialRudder_MatchesAdrTable(float w, float expectedU)
        {
            // ω sits exactly at the ceiling with the default α_eff and τ_stop.
            YawCommand cmd = YawCommand.Torque(w);
            YawLawOutput outp = Law(in cmd, omega: OmegaMax);

            Assert.That(outp.TorqueFraction, Is.EqualTo(expectedU).Within(1e-4f), "Гард режет ИТОГОВЫЙ момент, а не пилотскую долю: на потолке пилот компенсирует демпфер.");
        }

        // Fail-safe: наведение и тормоз игнорируются, работает только автогашение.
        [Test]
        public void FailSafe_OverridesGuidanceAndBrake()
        {
            float omega = 24f * Deg2Rad;
            YawCommand wish = YawCommand.Heading(90f * Deg2Rad);
            // lost: true raises the fail-safe; brake is also set to show it has no effect under
            // fail-safe.
            YawLawOutput u = Law(in wish, omega: omega, lost: true, brake: true);

            // Worked: −(24°/s)/(1 s · 48°/s²) = −0.5; the degree factors cancel, so the radian
            // values give the same ratio.
            Assert.That(u.TorqueFraction, Is.EqualTo(-0.5f).Within(1e-4f), "FA:ERR: ввод (наведение И тормоз) игнорируется, работает автогашение −ω/(τ_stop·α_эф).");
        }

        // Тормоз работает в насыщении до последнего дробного тика, не перебрасывает ω через ноль
        // и останавливает за |ω₀|/α_эф.
        [TestCase(1f)]
        [TestCase(-1f)]
        public void Brake_SaturatesUntilFinalFractionalTick_NoZeroCross(float sign)
        {
            // Starting ω equals AlphaEff numerically (48°/s), so a full-torque brake removing
            // AlphaEff·Dt per tick needs exactly 30 ticks, i.e. one second.
            float omega = sign * AlphaEff;
            int stopTick = -1;
            for (int k = 1; k <= 40; k++)
            {
                // The stick pushes in the direction of rotation, so the brake has to override it.
                YawCommand cmd = YawCommand.Torque(sign);
                YawLawOutput outp = Law(in cmd, omega: omega, brake: true);
                // Saturation is required only while more than one full tick of Δω remains; the
                // last tick may be fractional.
                if (MathF.Abs(omega) > AlphaEff * Dt + 1e-6f)
                {
                    Assert.That(MathF.Abs(outp.TorqueFraction), Is.EqualTo(1f).Within(1e-5f), "До последнего тика тормоз обязан работать в НАСЫЩЕНИИ (вся мощность).");
                }

                float next = omega + outp.TorqueFraction * AlphaEff * Dt;
                // next·omega ≥ 0 means ω never changes sign in one step; the small negative bound
                // absorbs float rounding at zero.
                Assert.That(next * omega, Is.GreaterThanOrEqualTo(-1e-9f), "Тормоз НЕ перебрасывает ω через ноль (перескок = предельный цикл).");
                omega = next;
                // Records the first tick at which ω reaches zero; the loop runs on to 40 ticks to
                // show that it stays there.
                if (stopTick < 0 && MathF.Abs(omega) <= 1e-6f)
                {
                    stopTick = k;
                }
            }

            Assert.That(MathF.Abs(omega), Is.LessThanOrEqualTo(1e-6f), "ω обязана сесть в ноль и остаться в нём.");
            Assert.That(stopTick, Is.EqualTo(30).Within(1), "Время остановки = |ω₀|/α_эф (ТТХ, не конфиг).");
        }

        // Терминал и возврат за потолком при очень мощном α_эф вместе не перебрасывают ω через ноль за тик,
        // но всё же гасят её.
        [TestCase(1f)]
        [TestCase(-1f)]
        public void TerminalPlusReturn_DoesNotFlipOmega_UnderPathologicalCeiling(float sign)
        {
            // ω = 1.5·AlphaEff numerically, i.e. 72°/s, above the 48°/s ceiling, with a heading
            // target of 0 equal to the default nose.
            float w = sign * 1.5f * AlphaEff;
            float maxAccel = 75.398224f;

            YawCommand cmd = YawCommand.Heading(0f);
            YawLawOutput u = Law(in cmd, omega: w, alphaEff: maxAccel);
            float omega1 = w + u.TorqueFraction * maxAccel * Dt;

            Assert.That(omega1 * w, Is.GreaterThanOrEqualTo(-1e-9f), "Сумма гасящих (терминал + возврат) не должна перебрасывать ω через ноль за тик.");
            // Strict inequality: a clamp that cancelled the combined damping to zero would fail
            // here.
            Assert.That(MathF.Abs(omega1), Is.LessThan(MathF.Abs(w)), "И при этом обязана гасить (кламп не глушит гашение в ноль).");
        }

        // Неконечный курс даёт нейтраль Torque(0) со штатным демпфером, а не команду «на север» (угол 0).
        [TestCase(float.NaN)]
        [TestCase(float.PositiveInfinity)]
        [TestCase(float.NegativeInfinity)]
        public void NonFiniteHeading_FallsBackToNeutralDamper_NotZeroHeading(float badHeading)
        {
            float w = 24f * Deg2Rad;
            // The reference for this call is a separate Torque(0) call with the same ω and ψ.
            YawCommand cmd = YawCommand.Heading(badHeading);
            YawLawOutput u = Law(in cmd, omega: w, psiNose: 0.7f);

            cmd = YawCommand.Torque(0f);
            YawLawOutput neutral = Law(in cmd, omega: w, psiNose: 0.7f);

            Assert.That(u.TorqueFraction, Is.EqualTo(neutral.TorqueFraction).Within(1e-6f), "Битый курс = нейтраль TORQUE_FRACTION(0): мягкий демпфер, а не команда «на север» и не терминал.");
            // The same −0.5 as the fail-safe test, because ω and the constants match.
            Assert.That(u.TorqueFraction, Is.EqualTo(-0.5f).Within(1e-4f), "Ожидаемая нейтраль — весовой демпфер −ω/(τ_stop·α_эф) при w = 0.");
        }

        // Неконечная доля руля — нейтраль; неконечные ω или ψ_нос — момент не выдаётся, защёлка не меняется.
        [Test]
        public void NonFiniteTorqueOrState_ProducesNoTorque()
        {
            YawCommand cmd = YawCommand.Torque(float.NaN);
            YawLawOutput u = Law(in cmd, omega: 0.4f);
            cmd = YawCommand.Torque(0f);
            YawLawOutput neutral = Law(in cmd, omega: 0.4f);
            Assert.That(u.TorqueFraction, Is.EqualTo(neutral.TorqueFraction).Within(1e-6f), "NaN-доля → 0 (нейтраль): работает только демпфер.");

            cmd = YawCommand.Heading(1f);
            // NaN rate with a finite heading target.
            u = Law(in cmd, omega: float.NaN, psiNose: 0f);
            Assert.That(u.TorqueFraction, Is.EqualTo(0f), "NaN-ω: момент не выдаётся (вырожденное состояние).");

            cmd = YawCommand.Heading(1f);
            // Prior latch −1 with a NaN nose; the output must keep −1.
            YawLawOutput badNose = Law(in cmd, omega: 0.3f, psiNose: float.NaN, turnDir: -1);
            Assert.That(badNose.TorqueFraction, Is.EqualTo(0f), "NaN-ψ_нос: момент не выдаётся.");
            Assert.That(badNose.TurnDir, Is.EqualTo(-1), "Защёлка на мусорном входе не переворачивается.");
        }

        // Нейтральная команда — TorqueFraction с нулевым значением.
        [Test]
        public void NeutralCommand_IsTorqueFractionZero()
        {
            // Neutral's kind and value are asserted directly, without going through Compute.
            Assert.That(YawCommand.Neutral.Kind, Is.EqualTo(YawCommandKind.TorqueFraction));
            Assert.That(YawCommand.Neutral.Value, Is.EqualTo(0f));
        }

        // IsYawActive: стик вне мёртвой зоны или цель дальше ε_курс — активно; битый ввод — нет.
        [Test]
        public void IsYawActive_FollowsNormativeFormula()
        {
            YawCommand cmd = YawCommand.Torque(0.5f);
            Assert.That(YawControlLaw.IsYawActive(in cmd, 0f, EpsCourse), Is.True);
            // 0.005 of full stick counts as inside the stick dead zone, while 0.5 counts as
            // outside it.
            cmd = YawCommand.Torque(0.005f);
            Assert.That(YawControlLaw.IsYawActive(in cmd, 0f, EpsCourse), Is.False, "Дребезг стика внутри мёртвой зоны — не активность.");
            cmd = YawCommand.Torque(float.NaN);
            Assert.That(YawControlLaw.IsYawActive(in cmd, 0f, EpsCourse), Is.False);

            cmd = YawCommand.Heading(1f);
            Assert.That(YawControlLaw.IsYawActive(in cmd, 0f, EpsCourse), Is.True);
            // 0.1° is below the 0.5° EpsCourse.
            cmd = YawCommand.Heading((0.1f) * Deg2Rad);
            Assert.That(YawControlLaw.IsYawActive(in cmd, 0f, EpsCourse), Is.False, "Цель внутри ε_курс — нос на месте, yaw НЕ активен (иначе боковое гашение молчало бы вечно).");
            cmd = YawCommand.Heading(float.NaN);
            Assert.That(YawControlLaw.IsYawActive(in cmd, 0f, EpsCourse), Is.False, "Битый курс = нейтраль (тот же контракт, что санитайз шага −1).");
        }
    }
}
