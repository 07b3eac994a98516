/*
 * Tests for a per-module durability model. Wear and damage lower a value r, and the first drop
 * below zero stops a module. Below zero a failure clock triggers random checks, restart intents
 * arm attempts, and r at or below −e is terminal. The private Rig drives one tick at a time:
 * F2ModuleDurability.PreTick, then only the work of modules still available, then PostTick, then
 * Validate, then its own tick counter. Make and Exact build starting states from the synthetic
 * production fixture. Random outcomes are checked exactly by replaying a copy of a module's RNG
 * state through F2DurabilityRng.Draw, so every draw assertion is deterministic rather than
 * statistical.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NUnit.Framework;
using ALRALOR.Shared.PowerThermal;
using ALRALOR.Shared.PowerThermal.Flight;
using ALRALOR.Shared.Tests.PowerThermal.F2Fixture;
using static ALRALOR.Shared.PowerThermal.Flight.F2DurabilityCause;
using static ALRALOR.Shared.PowerThermal.Flight.F2DurabilityStatus;
using static ALRALOR.Shared.Tests.PowerThermal.F2Fixture.F2SyntheticFlightProfiles;

namespace ALRALOR.Shared.Tests.PowerThermal;

using Math = System.Math;

/// <summary>
/// Модель износа, отказа и перезапуска корпуса — исполняемая спецификация §5.6 каталога. Каждый метод
/// фиксирует одно правило нормы: точные числа r и Δr, накопленный FailureAccumulatorS,
/// точный исход проверки по вектору из 20 000 бросков RNG и число таких бросков
/// (m.RngDraws), автомат запуска (RestartArmed, NextAttemptTick, LastAttemptResult, очередь намерений).
///
/// Валидация отказывает закрыто, с фиксированным кодом: INVALID_DURABILITY_STATE для ошибки состояния и
/// DURABILITY_REVISION_MISMATCH для чужой ревизии профиля или политики — ни усечения, ни нормализации.
/// </summary>
public class F2DurabilityTests
{
    /// <summary>
    /// Module id that carries almost every wear, failure and restart scenario; its rated power
    /// RatedFwd converts per-tick joules into equivalent seconds.
    /// </summary>
    private const string Fwd = "prop-forward";
    /// <summary>
    /// Module id used for the vital rules: it must stay Running whatever r is.
    /// </summary>
    private const string Vital = "svc-avionics";
    /// <summary>
    /// Rated power of prop-forward in watts. One second at this power is one equivalent second of
    /// exposure, e.g. RatedFwd / 30 J at 30 Hz is 1/30 equivalent s.
    /// </summary>
    private const double RatedFwd = 4_000_000;
    /// <summary>
    /// Ship seed for Initial; every module's RNG stream is derived from it with ModuleSeed, so the
    /// same seed gives the same draw sequence in every run.
    /// </summary>
    private const uint Seed = 20_261_026;

    /// <summary>
    /// Mutable harness holding the current durability state, the flight profile it must validate
    /// against, and a tick counter that the model itself never stores.
    /// </summary>
    private sealed class Rig
    {
        /// <summary>
        /// Flight profile used by Validate; its Durability part supplies every per-tick constant
        /// passed to the model.
        /// </summary>
        public F2FlightProfile Profile = null!;
        public F2DurabilityProfile D => Profile.Durability;
        /// <summary>
        /// Current state; each model call returns a state that is stored back here, so the rig
        /// always holds the latest result.
        /// </summary>
        public F2ModuleDurabilityStateV1 S = null!;
        /// <summary>
        /// Tick number passed to PreTick and PostTick; Step increments it after validation, so
        /// after a step it equals the number of steps taken.
        /// </summary>
        public long Tick;
        /// <summary>
        /// Tick rate passed to the model; Dt and the work helpers depend on it, so changing Hz
        /// changes how many joules one tick carries.
        /// </summary>
        public int Hz = 30;
        public double Dt => 1.0 / Hz;
        /// <summary>
        /// Returns the module record from the current state; tests read it and also edit it in
        /// place through Set.
        /// </summary>
        public F2ModuleWearStateV1 M(string id) => S.Module(id);

        /// <summary>Один такт: PreTick → PostTick → Validate. work — джоули этого такта;
        /// работа недоступных модулей в PostTick не входит.</summary>
        public void Step(double t0, IDictionary<string, double>? work = null)
        {
            // PreTick runs first because it decides availability for this tick, including thermal
            // latches, stops and restart attempts. The filter below depends on that result.
            S = F2ModuleDurability.PreTick(S, D, t0, Tick, Hz);
            // Work of modules that are stopped or latched is dropped here, so a stopped module
            // neither wears nor advances its failure clock. An absent dictionary means no module
            // worked.
            var applied = (work ?? new Dictionary<string, double>())
                .Where(x => F2ModuleDurability.Available(S.Module(x.Key)))
                .ToDictionary(x => x.Key, x => x.Value);
            // PostTick applies wear from the filtered joules, the failure clock, random checks and
            // zero crossings, and it returns the next state.
            S = F2ModuleDurability.PostTick(S, D, t0, Tick, applied, Hz);
            // Any state a tick produces must pass Validate; a refusal here fails the calling test
            // at the tick that broke an invariant.
            S.Validate(Profile);
            // Increment only after validation, so NextAttemptTick values compare against the tick
            // that was just processed.
            Tick++;
        }

        /// <summary>Работа prop-forward за один такт при доле f номинальной мощности.</summary>
        public Dictionary<string, double> Fwd(double f) => new() { [F2DurabilityTests.Fwd] = f * RatedFwd * Dt };

        /// <summary>
        /// Hand edit of one module followed by validation. Edits must keep the state legal: for
        /// example EmergencyStopped needs a non-None Cause, and RestartArmed is refused on a
        /// Running module.
        /// </summary>
        public void Set(string id, Action<F2ModuleWearStateV1> edit)
        {
            // The edit changes the record inside S directly, so no new state is built.
            edit(S.Module(id));
            S.Validate(Profile);
        }
    }

    /// <summary>
    /// Builds a rig from the production flight fixture with the cooler off. Only the starting r of
    /// prop-forward and svc-avionics is overridden; all other modules keep the fixture's values.
    /// </summary>
    private static Rig Make(DurabilityOptions? d = null, double fwdR = 1.0, double vitalR = 1.0,
        int hz = 30)
    {
        // Default durability options give a wear of 1 r per equivalent second, so a full-power
        // second takes r from 1 to 0.
        var flight = ProductionFlight(new ProductionOptions { WithCooler = false }, onSoc: 0.9, offSoc: 1d,
            coolerW: 0, durability: d ?? new DurabilityOptions { WearPerEquivalentS = 1.0 });
        var st = ProductionState(flight.Governor, new ProductionOptions { WithCooler = false });
        // Starting r is written into the governor state before Initial copies it into the
        // durability state; Single throws if the id is missing or repeated.
        st.moduleStateById.Single(x => x.id == Fwd).durabilityR = fwdR;
        st.moduleStateById.Single(x => x.id == Vital).durabilityR = vitalR;
        // Initial derives each module's RNG stream from Seed, so two rigs made with the same
        // arguments draw identically.
        return new Rig { Profile = flight, S = F2ModuleDurabilityStateV1.Initial(flight, st, Seed), Hz = hz };
    }

    /// <summary>
    /// Options shortcut with defaults: tau_fail 60 s, tau_restart 10 s, exposure on the
    /// equivalent-full-load basis, overrun multiplier k = 2 and emergency depth e = 1. Here w is
    /// the r lost per equivalent second.
    /// </summary>
    private static DurabilityOptions Wear(double w, double tauFail = 60.0, double tauRestart = 10.0,
        F2ExposureBasis basis = F2ExposureBasis.EquivalentFullLoad, double k = 2.0, double e = 1.0) =>
        new()
        {
            WearPerEquivalentS = w,
            TauFailS = tauFail,
            TauRestartS = tauRestart,
            Basis = basis,
            OverrunMultiplier = k,
            EmergencyDepth = e,
        };

    // ---------------------------------------------------------------- износ ровно до r = 0 — без остановки

    [Test]
    public void ZeroIsGuaranteed()
    {
        // r starts at exactly 1 and wear is 1 per equivalent second, so exactly one equivalent
        // second must land on 0 without crossing it.
        var rig = Make(Wear(1.0), 1.0, 1.0);
        // 125 000 J is RatedFwd / 32. A power-of-two fraction keeps each subtraction exact in
        // binary floating point, so 32 ticks reach 0.0 precisely.
        var fwd = new Dictionary<string, double> { [Fwd] = 125_000.0 };
        for (int i = 0; i < 32; i++) // 32 такта по 125 кДж — одна эквивалентная секунда износа
        {
            rig.Step(300.0, fwd);
        }

        // r is exactly 0, which is not below zero, so no stop, no draw and no failure-clock time
        // are expected.
        var m = rig.M(Fwd);
        Assert.That(m.R, Is.EqualTo(0.0), "r = 0 ровно");
        Assert.That(m.Durability, Is.EqualTo(F2DurabilityStatus.Running), "r = 0 гарантирован: остановки нет");
        Assert.That(m.RngDraws, Is.EqualTo(0), "при r ≥ 0 бросков нет");
        Assert.That(m.FailureAccumulatorS, Is.EqualTo(0.0), "отсчёт к проверке при r ≥ 0 не идёт");
        Assert.That(m.OperationEquivalentS, Is.EqualTo(1.0), "наработка 32·2⁻⁵ = 1 с");
    }

    // ------------------------------------------- первое пересечение: повреждение и износ одинаковы

    /// <summary>Износ и повреждение дают первый переход в r &lt; 0 без броска: модуль останавливается сразу,
    /// попытка запуска — не раньше первого недоступного такта + C_tau.</summary>
    [Test]
    public void FirstCrossingIsDeterministic()
    {
        // Runs the same assertions for both sources of the first crossing: pure wear and pure
        // damage.
        foreach (var damage in new[] { false, true })
        {
            // Wear case: r = 0.01 and one full-power tick costs 1/30 ≈ 0.033, so the first tick
            // crosses. Damage case: wear 0, r = 0.25, and a queued 0.3 takes r to −0.05.
            var rig = Make(Wear(damage ? 0 : 1), fwdR: damage ? 0.25 : 0.01);
            // Tick on which r first went below zero; −1 means no crossing in 10 ticks.
            long crossing = -1;
            for (int i = 0; i < 10 && crossing < 0; i++)
            {
                if (damage)
                {
                    // Damage is queued before each step and applied inside the tick. The loop
                    // stops after the crossing, so only the crossing tick's damage matters for r.
                    rig.S = F2ModuleDurability.QueueDamage(rig.S, rig.D, Fwd, 0.3);
                }

                // Tick number before Step, because Step increments Tick after processing.
                var beforeTick = rig.Tick;
                rig.Step(300.0, rig.Fwd(1.0));
                if (rig.M(Fwd).R < 0)
                {
                    crossing = beforeTick;
                }
            }

            var m = rig.M(Fwd);
            var label = damage ? "повреждение" : "износ";
            Assert.That(crossing, Is.GreaterThanOrEqualTo(0), label);
            Assert.That(m.Durability, Is.EqualTo(F2DurabilityStatus.EmergencyStopped),
                $"{label}: первый переход останавливает");
            Assert.That(m.Cause, Is.EqualTo(damage ? F2DurabilityCause.Damage : F2DurabilityCause.Wear), label);
            Assert.That(m.RngDraws, Is.EqualTo(0), $"{label}: первый переход — не бросок");
            // Restart attempts begin one tick after the crossing plus the cooldown, e.g. a
            // crossing at tick 0 with cooldown c gives 1 + c.
            Assert.That(m.NextAttemptTick, Is.EqualTo(crossing + 1 + rig.D.RestartCooldownTicks),
                $"{label}: попытка не раньше первого недоступного такта + C_tau");
            Assert.That(m.OperationEquivalentS, Is.GreaterThan(0), label);
            // Encode must accept the stopped state; the result is not compared here, only that
            // encoding succeeds.
            rig.S.Encode();

            // Full work is offered again, but Step filters it out because the module is
            // unavailable after PreTick.
            rig.Step(300.0, rig.Fwd(1.0));
            Assert.That(F2ModuleDurability.Available(rig.M(Fwd)), Is.False,
                $"{label}: со следующего такта модуль недоступен");
            // m still refers to the record from before this step, so equal r shows that the extra
            // tick caused no wear.
            Assert.That(rig.M(Fwd).R, Is.EqualTo(m.R), $"{label}: остановленный модуль не изнашивается");
        }
    }

    // ---------------------------------------------------------------- ремонт вверх: новое первое пересечение

    [Test]
    public void RepairRearmsFirstCrossing()
    {
        // r = 0.005 is below one tick's wear of 1/30, so the first tick crosses; the next two
        // ticks are filtered out as unavailable.
        var rig = Make(Wear(1.0), fwdR: 0.005);
        for (int i = 0; i < 3; i++) // первый же такт полной работы уводит r ниже нуля
        {
            rig.Step(300.0, rig.Fwd(1.0));
        }

        Assert.That(rig.M(Fwd).Durability, Is.EqualTo(F2DurabilityStatus.EmergencyStopped));

        // ApplyRepair's last argument is the target r; raising r to 0.005, which is at least zero,
        // clears the emergency and its cause.
        rig.S = F2ModuleDurability.ApplyRepair(rig.S, rig.D, Fwd, 0.005);
        Assert.That(rig.M(Fwd).Durability, Is.EqualTo(F2DurabilityStatus.Running),
            "ремонт в r ≥ 0 снимает аварию");
        Assert.That(rig.M(Fwd).Cause, Is.EqualTo(F2DurabilityCause.None));

        // After the repair, the first full-power tick wears r from 0.005 past zero again; this
        // must count as a new first crossing, not a random check.
        for (int i = 0; i < 3; i++)
        {
            rig.Step(300.0, rig.Fwd(1.0));
        }

        Assert.That(rig.M(Fwd).Durability, Is.EqualTo(F2DurabilityStatus.EmergencyStopped),
            "следующий переход снова первый");
        Assert.That(rig.M(Fwd).RngDraws, Is.EqualTo(0), "и снова без броска");

        // тяжёлое повреждение ниже −e — окончательный отказ:
        rig.S = F2ModuleDurability.QueueDamage(rig.S, rig.D, Fwd, 5.0); // r ≤ −e
        // No work this tick; the queued damage alone takes r to −e or below, which is terminal.
        rig.Step(300.0);
        Assert.That(rig.M(Fwd).Durability, Is.EqualTo(F2DurabilityStatus.Inoperable));

        // Target −0.5 lies above −e = −1 but below zero, so an Inoperable module becomes
        // EmergencyStopped instead of Running.
        var partial = F2ModuleDurability.ApplyRepair(rig.S, rig.D, Fwd, -0.5);
        Assert.That(partial.Module(Fwd).Durability, Is.EqualTo(F2DurabilityStatus.EmergencyStopped));
        partial.Validate(rig.Profile); // частичный ремонт выше −e: остановка остаётся, состояние валидно
        // Repair to 1.0 from the Inoperable state restores Running. The next call tries to lower r
        // from 1.0 to 0.5 and must be refused.
        var full = F2ModuleDurability.ApplyRepair(rig.S, rig.D, Fwd, 1.0);
        Assert.That(full.Module(Fwd).Durability, Is.EqualTo(F2DurabilityStatus.Running));
        Assert.Throws<F2FlightRefusalException>(() => F2ModuleDurability.ApplyRepair(full, rig.D, Fwd, 0.5),
            "ремонт не понижает r");
    }

    // ------------------------------------- отсчёт проверки отказа в двух основах экспозиции

    /// <summary>Такт первой проверки отказа при доле работы fraction; −1, если за limit тактов
    /// (в масштабе 30 Hz) проверки не было.</summary>
    private static long FirstCheckTick(F2ExposureBasis basis, double fraction, int hz = 30, long limit = 8000)
    {
        // Wear 0 keeps r fixed just below zero at −1e-12, so only the failure clock moves. x =
        // −r/e is then about 1e-12, and the first check almost surely does not stop the module.
        var rig = Make(Wear(0.0, basis: basis), fwdR: -1e-12, hz: hz);
        // limit is counted in 30 Hz ticks and scaled to the rig's rate, so the same wall time is
        // covered at 120 Hz.
        for (long i = 0; i < limit * hz / 30; i++)
        {
            rig.Step(300.0, fraction > 0 ? rig.Fwd(fraction) : null);
            // The first draw marks the first failure check; the value returned is Tick after Step,
            // which is the count of ticks run.
            if (rig.M(Fwd).RngDraws > 0)
            {
                // Full load at 30 Hz adds 1/30 s per tick, so 60 s needs 1800 ticks; the
                // assertions allow ±1 tick for accumulation rounding.
                return rig.Tick;
            }
        }

        return -1;
    }

    [Test]
    public void FailureClockBothBases()
    {
        // Ends r after 600 half-load ticks, which is 10 equivalent s, with wear 1/1000: r goes
        // from −0.2 to −0.21. tau_fail 60 is not reached in either basis, so no check interferes.
        double R(F2ExposureBasis basis)
        {
            var rig = Make(Wear(1.0 / 1000.0, basis: basis), fwdR: -0.2);
            for (int i = 0; i < 600; i++)
            {
                rig.Step(300.0, rig.Fwd(0.5));
            }

            return rig.M(Fwd).R;
        }

        // EquivalentFullLoad counts work-weighted time: half load adds 1/60 s per tick and needs
        // 3600 ticks for 60 s.
        Assert.That(FirstCheckTick(F2ExposureBasis.EquivalentFullLoad, 1), Is.InRange(1799L, 1801L),
            "полная работа: проверка через 60 с");
        Assert.That(FirstCheckTick(F2ExposureBasis.EquivalentFullLoad, 0.5), Is.InRange(3599L, 3601L),
            "половинная работа: через 120 с");
        // ActiveWorkTime counts every tick with work as a full tick, so half load also reaches 60
        // s after 1800 ticks.
        Assert.That(FirstCheckTick(F2ExposureBasis.ActiveWorkTime, 1), Is.InRange(1799L, 1801L),
            "active-work-time, полная: 60 с");
        Assert.That(FirstCheckTick(F2ExposureBasis.ActiveWorkTime, 0.5), Is.InRange(1799L, 1801L),
            "active-work-time, половинная: тоже 60 с");
        // With no work neither clock moves, so no check happens within 4000 ticks.
        Assert.That(FirstCheckTick(F2ExposureBasis.EquivalentFullLoad, 0, limit: 4000), Is.EqualTo(-1),
            "без работы проверки нет");
        Assert.That(FirstCheckTick(F2ExposureBasis.ActiveWorkTime, 0, limit: 4000), Is.EqualTo(-1),
            "без работы проверки нет");
        // The basis only drives the failure clock; wear is charged from energy in both, so r must
        // be identical.
        Assert.That(R(F2ExposureBasis.ActiveWorkTime), Is.EqualTo(R(F2ExposureBasis.EquivalentFullLoad)));

        // 900 full-load ticks at 1/30 s each give a failure clock of exactly 30 s, below the 60 s
        // tau_fail, so no check has run yet.
        var p = Make(Wear(0.0), fwdR: -1e-12);
        for (int i = 0; i < 900; i++)
        {
            p.Step(300.0, p.Fwd(1.0));
        }

        var acc = p.M(Fwd).FailureAccumulatorS;
        Assert.That(acc, Is.EqualTo(30).Within(1e-9));

        // Forces a stop. Setting NextAttemptTick keeps the state valid, and RestartArmed stays
        // false, so no restart attempt runs during the 300 ticks.
        p.Set(Fwd, m =>
        {
            m.Durability = F2DurabilityStatus.EmergencyStopped;
            m.Cause = F2DurabilityCause.Wear;
            m.NextAttemptTick = p.Tick;
        });
        for (int i = 0; i < 300; i++)
        {
            p.Step(300.0, p.Fwd(1.0));
        }

        Assert.That(p.M(Fwd).FailureAccumulatorS, Is.EqualTo(acc), "остановленный модуль не накапливает");

        // Returning to Running by hand; the next full-load tick must add 1/30 s to the preserved
        // clock instead of resetting it.
        p.Set(Fwd, m =>
        {
            m.Durability = F2DurabilityStatus.Running;
            m.Cause = F2DurabilityCause.None;
        });
        p.Step(300.0, p.Fwd(1.0));
        Assert.That(p.M(Fwd).FailureAccumulatorS, Is.EqualTo(acc + 1d / 30).Within(1e-12),
            "после запуска отсчёт продолжается");
    }

    /// <summary>При r ∈ (−e; 0) каждая проверка отказа останавливает модуль с вероятностью x = −r/e,
    /// каждая попытка запуска удаётся с вероятностью 1 − x; исход каждого броска совпадает с зеркальным
    /// потоком RNG модуля.</summary>
    [Test]
    public void EmergencyLawFrequencies()
    {
        const int n = 20_000;
        foreach (var r in new[] { -0.1, -0.5, -0.9 })
        {
            // With e = 1 the failure probability x = −r / e is simply −r: 0.1, 0.5 and 0.9.
            var x = -r;
            // tau_fail of 1/30 s equals one full-load tick at 30 Hz, so every tick is a failure
            // check with exactly one draw.
            var fail = Make(Wear(0.0, tauFail: 1.0 / 30), fwdR: r);
            int fails = 0;
            // Copy of the module's RNG state; drawing from it in step with the model predicts
            // every outcome exactly.
            var mirror = fail.M(Fwd).RngState;
            for (int i = 0; i < n; i++)
            {
                fail.Step(300.0, fail.Fwd(1.0));
                var stopped = fail.M(Fwd).Durability == F2DurabilityStatus.EmergencyStopped;
                // A check stops the module when the draw is below x. The mirror advances once per
                // check, just like the model's stream.
                Assert.That(stopped, Is.EqualTo(F2DurabilityRng.Draw(ref mirror) < x),
                    $"точный исход шага {i} по вектору RNG, r={r}");
                if (stopped)
                {
                    fails++;
                    // Each stop is undone by hand so the next tick is again a check. Otherwise the
                    // stopped module would stop working and the clock would freeze.
                    fail.Set(Fwd, m =>
                    {
                        m.Durability = F2DurabilityStatus.Running;
                        m.Cause = F2DurabilityCause.None;
                    });
                }
            }

            Assert.That(fail.M(Fwd).RngDraws, Is.EqualTo(n), "ровно один бросок на проверку");
            Assert.That(fail.M(Fwd).R, Is.EqualTo(r), "отказ не меняет r");
            // Binomial standard deviation. For x = 0.5 and n = 20 000 it is √5000 ≈ 70.7, so the
            // accepted band is 10 000 ± 283. The same sigma serves the restart test because x(1 −
            // x) is symmetric.
            var sigma = Math.Sqrt(n * x * (1 - x));
            Assert.That(fails, Is.InRange(n * x - 4 * sigma, n * x + 4 * sigma), $"P_fail = x, r={r}");

            // tau_restart of 1/30 s makes the restart cooldown short enough for an attempt on each
            // tick once armed, with one draw per attempt.
            var restart = Make(Wear(0.0, tauRestart: 1.0 / 30), fwdR: r);
            // A stopped and armed module with r in (−e; 0). Each step makes one attempt that
            // succeeds when the draw is below 1 − x.
            restart.Set(Fwd, m =>
            {
                m.Durability = F2DurabilityStatus.EmergencyStopped;
                m.Cause = F2DurabilityCause.Wear;
                m.RestartArmed = true;
            });
            int starts = 0;
            mirror = restart.M(Fwd).RngState;
            for (int i = 0; i < n; i++)
            {
                restart.Step(300.0);
                var started = restart.M(Fwd).Durability == F2DurabilityStatus.Running;
                Assert.That(started, Is.EqualTo(F2DurabilityRng.Draw(ref mirror) < 1 - x),
                    $"точный исход попытки {i}, r={r}");
                if (started)
                {
                    starts++;
                    // After a success the module is stopped and armed again with NextAttemptTick
                    // at the current tick, so the very next step attempts again.
                    restart.Set(Fwd, m =>
                    {
                        m.Durability = F2DurabilityStatus.EmergencyStopped;
                        m.Cause = F2DurabilityCause.Wear;
                        m.RestartArmed = true;
                        m.NextAttemptTick = restart.Tick;
                    });
                }
            }

            Assert.That(restart.M(Fwd).RngDraws, Is.EqualTo(n), "ровно один бросок на попытку");
            Assert.That(restart.M(Fwd).R, Is.EqualTo(r), "неудача не меняет r");
            Assert.That(starts, Is.InRange(n * (1 - x) - 4 * sigma, n * (1 - x) + 4 * sigma),
                $"P_restart = 1 − x, r={r}");
        }
    }

    // ---------------------------------------------------------------- окончательный отказ

    /// <summary>Износ или повреждение до r ≤ −e — окончательный отказ без проверки и без броска;
    /// перезапуск закрыт.</summary>
    [Test]
    public void TerminalFloor()
    {
        // Wear 30 per equivalent second times 1/30 s of full load is 1 r per tick. From −0.5 the
        // result would be −1.5, which is clamped to −e = −1 and goes straight to Inoperable.
        var wear = Make(Wear(30, tauFail: 60.0), fwdR: -0.5);
        wear.Step(300.0, wear.Fwd(1.0)); // износ 1 за такт: r упирается в −e
        Assert.That(wear.M(Fwd).Durability, Is.EqualTo(F2DurabilityStatus.Inoperable));
        Assert.That(wear.M(Fwd).R, Is.EqualTo(-1.0));
        Assert.That(wear.M(Fwd).RngDraws, Is.EqualTo(0));

        // Here e = 0.5 and r = 0.5. Damage 2 would give −1.5, so r is clamped to −0.5 and the
        // cause is Damage.
        var damage = Make(Wear(0, tauFail: 60.0, e: 0.5), fwdR: 0.5);
        damage.S = F2ModuleDurability.QueueDamage(damage.S, damage.D, Fwd, 2.0); // 0,5 − 2 ниже −e = −0,5
        damage.Step(300.0);
        var m = damage.M(Fwd);
        Assert.That(m.Durability, Is.EqualTo(F2DurabilityStatus.Inoperable),
            "повреждение через −e — terminal сразу");
        Assert.That(m.Cause, Is.EqualTo(F2DurabilityCause.Damage));
        Assert.That(m.R, Is.EqualTo(-0.5));
        // Restart intents for a terminal module are refused, and the out reason names the
        // Inoperable state.
        Assert.That(F2ModuleDurability.SubmitRestart(damage.S, damage.D, Fwd, 1, out _, out var reason),
            Is.EqualTo(F2RestartIntentResult.NotRestartable));
        Assert.That(reason, Is.EqualTo(F2NotRestartableReason.Inoperable));
        // 400 ticks with work offered: the Inoperable module is unavailable, and no check or
        // attempt draws.
        for (int i = 0; i < 400; i++)
        {
            damage.Step(300.0, damage.Fwd(1.0));
        }

        Assert.That(damage.M(Fwd).RngDraws, Is.EqualTo(0), "у terminal попыток нет");
    }

    // ---------------------------------------------------------------- множитель сверхнагрузки

    /// <summary>k = 3: внутри рабочей полосы m = 1, к краям допустимого диапазона m растёт линейно до k;
    /// износ за такт пропорционален m.</summary>
    [Test]
    public void OverrunWearMultiplier()
    {
        // Wear lost in one half-load tick at temperature t from r = 0.5: (1/1000) × (1/60
        // equivalent s) × m(t). The ratio of two calls cancels everything except m.
        double Delta(double t)
        {
            var rig = Make(Wear(1.0 / 1000.0, k: 3.0), 0.5);
            rig.Step(t, rig.Fwd(0.5));
            return 0.5 - rig.M(Fwd).R;
        }

        // Per-module durability parameters with k = 3, which set the multiplier at the edges of
        // the allowed temperature range.
        var p = Make(Wear(1.0, k: 3.0)).D.Module(Fwd);
        Assert.That(p.WearMultiplier(300), Is.EqualTo(1), "рабочая полоса: m = 1");
        Assert.That(p.WearMultiplier(680), Is.EqualTo(1), "край рабочей полосы");
        // 690 is halfway between the band edge 680 and the critical 700, so m = 1 + (3 − 1) × 0.5
        // = 2.
        Assert.That(p.WearMultiplier(690), Is.EqualTo(2).Within(1e-12), "середина горячей: 1 + (k − 1)·0,5");
        Assert.That(p.WearMultiplier(700), Is.EqualTo(3), "критический край: m = k");
        Assert.That(p.WearMultiplier(220), Is.EqualTo(2).Within(1e-12), "холодная сторона зеркальна");
        Assert.That(p.WearMultiplier(200), Is.EqualTo(3));

        // Delta(690) / Delta(300) = m(690) / m(300) = 2 / 1, confirming that wear scales linearly
        // with the multiplier.
        Assert.That(Delta(690) / Delta(300), Is.EqualTo(2).Within(1e-9));
    }

    // --------------------------- Combat снимает тепловое снижение мощности, но не износ

    [Test]
    public void CombatKeepsPowerAndWear()
    {
        // Two governors from the same fixture, one with the ship class changed to Military, to
        // compare power derating and wear.
        var military = ProductionGovernor(new ProductionOptions { WithCooler = false });
        military.ship.@class = "Military";
        var civilian = ProductionGovernor(new ProductionOptions { WithCooler = false });
        var c = military.modules.Single(m => m.id == Fwd);

        // ThermalFactor is the power factor; in Combat mode the Military ship keeps full power at
        // 690 K, while the civilian ship in Normal mode is derated to 0.5.
        Assert.That(GovernorModesV03.ThermalFactor(military, "Combat", c, 690).factor, Is.EqualTo(1),
            "Combat Military: полная мощность");
        Assert.That(GovernorModesV03.ThermalFactor(civilian, "Normal", civilian.modules.Single(m => m.id == Fwd), 690).factor,
            Is.EqualTo(0.5).Within(1e-12), "Civilian: снижение");

        // износ не зависит от класса корабля и режима
        var drMil = Durability(military, Wear(0.001)).Module(Fwd);
        // Durability profiles are built from each governor; the wear multiplier must not depend on
        // ship class or mode.
        var drCiv = Durability(civilian, Wear(0.001)).Module(Fwd);
        Assert.That(drMil.WearMultiplier(690), Is.EqualTo(drCiv.WearMultiplier(690)),
            "износ остаётся и при Combat override");
        Assert.That(drMil.WearMultiplier(690), Is.GreaterThan(1));
    }

    // ----------------------------------------------------- частота такта: 30 Hz и 120 Hz

    /// <summary>Износ и наработка зависят от энергии, не от длины такта: 30 Hz и 120 Hz дают то же r и ту же
    /// наработку, первая проверка отказа — в той же точке наработки ± 1 такт.</summary>
    [Test]
    public void CadenceThirtyVsOneTwenty()
    {
        // Runs 20 s at 0.7 load with tau_fail 5 s and returns final r, equivalent operation
        // seconds and the wall time of the first draw. The clock reaches 5 s after about 5 / 0.7 ≈
        // 7.14 s.
        static (double r, double op, double checkS) edp(int hz)
        {
            // r just below zero makes every tick count toward the failure clock, and wear 0.0001
            // keeps r far from −e.
            var rig = Make(Wear(0.0001, tauFail: 5.0), fwdR: -1e-9, hz: hz);
            double firstDrawS = -1;
            for (int i = 0; i < 20 * hz; i++)
            {
                rig.Step(300.0, rig.Fwd(0.7));
                if (firstDrawS < 0 && rig.M(Fwd).RngDraws > 0)
                {
                    // Tick / hz converts the tick count into seconds, so 30 Hz and 120 Hz results
                    // are comparable.
                    firstDrawS = (double)rig.Tick / hz;
                }
            }

            return (rig.M(Fwd).R, rig.M(Fwd).OperationEquivalentS, firstDrawS);
        }

        var a = edp(30);
        var b = edp(120);
        // 20 s at 0.7 load is 14 equivalent s at either rate, so r ends at about −1e-9 − 0.0014 in
        // both runs.
        Assert.That(b.r, Is.EqualTo(a.r).Within(1e-12), "r от энергии, не от длины такта");
        Assert.That(b.op, Is.EqualTo(a.op).Within(1e-9));
        Assert.That(a.checkS, Is.GreaterThan(0));
        // The check tick can land on either side of the exact crossing point, so the tolerance is
        // one 30 Hz tick.
        Assert.That(b.checkS, Is.EqualTo(a.checkS).Within(1.0 / 30 + 1e-9),
            "проверка в той же точке наработки ± 1 такт");
    }

    // ---------------------------------------------------------------- перезапуск: намерения и попытки

    private static F2RestartIntentResult Submit(Rig rig, long sequence, string module = Fwd)
    {
        // The returned state is stored even for refusals or duplicates, because IntentHighWater
        // can still change.
        var r = F2ModuleDurability.SubmitRestart(rig.S, rig.D, module, sequence, out var next, out _);
        rig.S = next;
        rig.S.Validate(rig.Profile); // каждое принятое состояние проходит валидацию
        return r;
    }

    [Test]
    public void RestartSequenceOneIntent()
    {
        // Wear 0 isolates restart logic: r only changes by damage and repair.
        var rig = Make(Wear(0), fwdR: 0.5);
        // Damage 1.499 from r = 0.5 gives −0.999, so x = 0.999 and each attempt succeeds with
        // probability 0.001.
        rig.S = F2ModuleDurability.QueueDamage(rig.S, rig.D, Fwd, 1.499); // r = −0,999 > −e: остановка на первом такте
        var failedAt = rig.Tick;
        rig.Step(300.0, rig.Fwd(1.0));
        var c = rig.D.RestartCooldownTicks;
        // The first crossing sets the first attempt one tick after the failure plus cooldown c.
        Assert.That(rig.M(Fwd).NextAttemptTick, Is.EqualTo(failedAt + 1 + c));

        Assert.That(Submit(rig, 5, Fwd), Is.EqualTo(F2RestartIntentResult.Queued),
            "намерение до первого такта после отказа принимается");
        // Sequence numbers must strictly increase; equal or lower numbers are duplicates and do
        // not re-arm.
        Assert.That(Submit(rig, 5, Fwd), Is.EqualTo(F2RestartIntentResult.Duplicate), "тот же номер — дубль");
        Assert.That(Submit(rig, 4, Fwd), Is.EqualTo(F2RestartIntentResult.Duplicate), "меньший номер — дубль");
        // A higher number while already armed is reported AlreadyArmed, but it still raises
        // IntentHighWater to 6.
        Assert.That(Submit(rig, 6, Fwd), Is.EqualTo(F2RestartIntentResult.AlreadyArmed),
            "второе намерение в очереди — без второго расписания");
        Assert.That(rig.S.IntentHighWater, Is.EqualTo(6));
        // Only one pending entry exists even though two intents were accepted or counted.
        Assert.That(rig.S.PendingRestart, Is.EqualTo(new[] { Fwd }));

        var attempts = new List<long>();
        long draws = 0;
        // Runs four cooldowns plus two ticks and records each tick whose step added a draw.
        for (long t = 0; t < 4 * c + 2; t++)
        {
            var wasTick = rig.Tick;
            rig.Step(300.0);
            if (rig.M(Fwd).RngDraws > draws)
            {
                attempts.Add(wasTick);
                draws = rig.M(Fwd).RngDraws;
            }

            // Halfway through the first cooldown, a new higher intent must neither add a second
            // schedule nor move NextAttemptTick.
            if (t == c / 2)
            {
                // во время cooldown повтор ничего не меняет и не сдвигает попытку
                var next = rig.M(Fwd).NextAttemptTick;
                Assert.That(Submit(rig, 7 + t, Fwd), Is.EqualTo(F2RestartIntentResult.AlreadyArmed),
                    "повтор во время cooldown");
                Assert.That(rig.M(Fwd).NextAttemptTick, Is.EqualTo(next), "повтор не сдвигает попытку");
            }
        }

        Assert.That(attempts.First(), Is.EqualTo(failedAt + 1 + c), "первая попытка — первый недоступный такт + C_tau");
        // Differences between consecutive attempt ticks: every gap must equal c, showing that one
        // intent keeps retrying after each failure.
        Assert.That(attempts.Zip(attempts.Skip(1), (a, b) => b - a), Is.All.EqualTo(c),
            "повторы через C_tau без нового намерения");
        Assert.That(draws, Is.EqualTo(attempts.Count), "ровно один бросок на попытку");
        Assert.That(rig.M(Fwd).R, Is.EqualTo(-999.0 / 1000.0).Within(1e-12), "неудачные попытки r не меняют");

        // 695 K lies above the working band. The test expects PreTick's thermal gate to drop the
        // armed restart.
        rig.Step(695.0); // горячий такт: тепловая защёлка снимает взвод
        Assert.That(rig.M(Fwd).RestartArmed, Is.False, "gate снял взвод");
        var drawsAfterGate = rig.M(Fwd).RngDraws;
        // Two full cooldowns pass with the module disarmed; no attempt means no draw.
        for (int i = 0; i < 2 * c; i++)
        {
            rig.Step(300.0);
        }

        Assert.That(rig.M(Fwd).RngDraws, Is.EqualTo(drawsAfterGate), "без нового намерения попыток нет");

        // ремонт почти до нуля и новое намерение: попытка почти наверняка удаётся
        rig.S = F2ModuleDurability.ApplyRepair(rig.S, rig.D, Fwd, -1e-9);
        Assert.That(Submit(rig, 1000, Fwd), Is.EqualTo(F2RestartIntentResult.Queued));

        // Waits at most c + 1 ticks, which covers one full cooldown, and stops as soon as the
        // module runs.
        for (int i = 0; i < c + 1 && rig.M(Fwd).Durability != F2DurabilityStatus.Running; i++)
        {
            rig.Step(300.0);
        }

        Assert.That(rig.M(Fwd).Durability, Is.EqualTo(F2DurabilityStatus.Running));
        Assert.That(rig.M(Fwd).LastAttemptResult, Is.EqualTo(F2AttemptResult.Started));
        // A successful start consumes the arming, so a later stop needs a new intent.
        Assert.That(rig.M(Fwd).RestartArmed, Is.False);

        Assert.That(Submit(rig, 1001, Fwd), Is.EqualTo(F2RestartIntentResult.NotRestartable),
            "работающий модуль не перезапускается");
        Assert.That(Submit(rig, 1002, "ghost"), Is.EqualTo(F2RestartIntentResult.NotRestartable),
            "неизвестный модуль");
    }

    // ---------------------------------------------------------------- детерминированные потоки RNG

    [Test]
    public void RngStreamsPerModuleAreOrderInvariant()
    {
        // контрольные значения 32-битного FNV-1a
        Assert.That(F2DurabilityRng.Fnv1a32(""), Is.EqualTo(0x811C9DC5u));
        Assert.That(F2DurabilityRng.Fnv1a32("a"), Is.EqualTo(0xE40C292Cu));
        Assert.That(F2DurabilityRng.Fnv1a32("foobar"), Is.EqualTo(0xBF9CF968u));
        Assert.That(F2DurabilityRng.ModuleSeed(0xE40C292Cu, "a"), Is.EqualTo(1u), "ноль → 1");

        // один шаг xorshift32 (13/17/5) от 1: 270369 / 2³²
        uint state = 1;
        Assert.That(F2DurabilityRng.Draw(ref state), Is.EqualTo(270369 / 4294967296d), "один шаг xorshift32 от 1");

        // Default rig; only the seeded RNG states of its modules are inspected.
        var node = Make().S;
        foreach (var m in node.Modules)
        {
            Assert.That(m.RngState, Is.EqualTo(F2DurabilityRng.ModuleSeed(Seed, m.ModuleId)),
                $"сид потока {m.ModuleId}");
        }

        // Distinct states prove each module has its own stream rather than one shared ship-wide
        // generator.
        Assert.That(
            node.Modules.Select(m => m.RngState).Distinct().Count(), Is.EqualTo(node.Modules.Length),
            "не один RNG на корабль");

        // порядок обхода модулей не меняет ни одного байта канонического состояния
        var options = new ProductionOptions { WithCooler = false };
        // Runs 50 ticks in which every non-vital module starts at r = −0.5 and prop-forward works
        // at full load with tau_fail of one tick, so its random check fires each tick. Returns the
        // encoded state.
        string Run(GovernorProfileV03 gov)
        {
            var profile = Durability(gov, Wear(0.0, tauFail: 1.0 / 30));
            // Builds a flight profile around the given governor, so module order comes from that
            // governor.
            var flight = F2FlightProfile.Create(gov, "test", new F2PropulsionChannel(Fwd, RatedFwd), null, null, null,
                new[] { "fuel-main" }, Array.Empty<ModuleRequestV03>(), profile, null, null, null, 0);
            var st = ProductionState(flight.Governor, options);
            foreach (var m in st.moduleStateById)
            {
                // Vital stays at 1.0, so the vital rules do not mix into the draw comparison.
                m.durabilityR = m.id == Vital ? 1.0 : -0.5;
            }

            var rig = new Rig { Profile = flight, S = F2ModuleDurabilityStateV1.Initial(flight, st, Seed) };
            for (int i = 0; i < 50; i++)
            {
                rig.Step(300.0, work: new Dictionary<string, double>
                {
                    [Fwd] = RatedFwd / 30,
                    ["prop-lateral"] = 2_000_000.0 / 30,
                });
            }

            return rig.S.Encode();
        }

        var normal = ProductionGovernor(options);
        var flipped = ProductionGovernor(options);
        // Same governor with its module list reversed. Identical encodings show that draws and
        // canonical encoding do not depend on iteration order.
        flipped.modules = flipped.modules.Reverse().ToArray();
        Assert.That(Run(flipped), Is.EqualTo(Run(normal)));
    }

    // ----------------------------------------------------- тепловой gate отделён от durability-gate

    [Test]
    public void ThermalGateIndependent()
    {
        // Cooldown length from a default rig, used as the length of the thermal latch.
        var cooldownTicks = Make().D.RestartCooldownTicks;
        // r = 0.5 keeps the durability side at or above zero, so only the thermal latch can make
        // the module unavailable.
        var cooler = Make(Wear(0.0), fwdR: 0.5);

        // горячий такт при r ≥ 0: тепловая защёлка, прочность не тронута
        var startS = cooler.Tick;
        // 700 K is the hot trip temperature; the latch engages while durability stays Running.
        cooler.Step(700.0, cooler.Fwd(1.0));
        Assert.That(cooler.M(Fwd).ThermalLatch, Is.EqualTo(F2ThermalLatch.Hot));
        Assert.That(cooler.M(Fwd).Durability, Is.EqualTo(F2DurabilityStatus.Running), "прочность не тронута");
        // Each tick before start + cooldown must stay latched even at 300 K inside the band.
        while (cooler.Tick < startS + cooldownTicks)
        {
            cooler.Step(300.0, cooler.Fwd(1.0));
            Assert.That(F2ModuleDurability.Available(cooler.M(Fwd)), Is.False, "до конца C_tau — защёлка");
        }

        // This tick reaches the latch's ready tick at an in-band temperature, so the module
        // becomes available without any intent.
        cooler.Step(300.0, cooler.Fwd(1.0));
        Assert.That(F2ModuleDurability.Available(cooler.M(Fwd)), Is.True, "зелёный вернулся сам");
        Assert.That(cooler.M(Fwd).RngDraws, Is.EqualTo(0));

        // при r < 0 перегрев — аварийная остановка: модуль ждёт решения игрока
        var red = Make(Wear(0.0), fwdR: -1e-9);
        var redHot = red.Tick;
        red.Step(700.0, red.Fwd(1.0));
        Assert.That(red.M(Fwd).Durability, Is.EqualTo(F2DurabilityStatus.EmergencyStopped));
        Assert.That(red.M(Fwd).Cause, Is.EqualTo(F2DurabilityCause.Overheat));
        // The overheat stop schedules its attempt at the hot tick plus cooldown, without the extra
        // +1 used by wear and damage crossings.
        Assert.That(red.M(Fwd).NextAttemptTick, Is.EqualTo(redHot + cooldownTicks));
        for (int i = 0; i < 2 * cooldownTicks; i++)
        {
            red.Step(300.0);
        }

        Assert.That(red.M(Fwd).ThermalLatch, Is.EqualTo(F2ThermalLatch.None));
        Assert.That(red.M(Fwd).Durability, Is.EqualTo(F2DurabilityStatus.EmergencyStopped),
            "красный ждёт решения игрока");
        Assert.That(red.M(Fwd).RngDraws, Is.EqualTo(0));
        Assert.That(Submit(red, 1, Fwd), Is.EqualTo(F2RestartIntentResult.Queued));

        // NextAttemptTick has already passed, so the first tick after the intent makes an attempt.
        red.Step(300.0);
        Assert.That(red.M(Fwd).RngDraws, Is.EqualTo(1), "намерение → попытка");

        // защёлка в такт попытки: броска нет, взвод снят
        var both = Make(Wear(0.0), fwdR: 0.5);
        // Same −0.999 setup as the restart sequence test, so the module stops on its first tick.
        both.S = F2ModuleDurability.QueueDamage(both.S, both.D, Fwd, 1.499);
        both.Step(300.0, both.Fwd(1.0));
        Submit(both, 1, Fwd);
        // Steps until the scheduled attempt tick, so the next step is exactly the attempt tick.
        while (both.Tick < both.M(Fwd).NextAttemptTick)
        {
            both.Step(300.0);
        }

        // The attempt tick is hot; the thermal gate takes priority, skips the draw and drops the
        // arming.
        both.Step(700.0);
        Assert.That(both.M(Fwd).RngDraws, Is.EqualTo(0), "защёлка в такт попытки — броска нет");
        Assert.That(both.M(Fwd).RestartArmed, Is.False, "gate снял взвод");

        // колебания у верхнего порога не дребезжат защёлкой
        var zigzag = Make(Wear(0.0), fwdR: 0.5);
        int changes = 0;
        var last = F2ThermalLatch.None;
        // Alternates 700 and 699.9 for three cooldowns. 699.9 is still above the working band, so
        // it must not clear the latch.
        foreach (var t0 in Enumerable.Range(0, 3 * (int)cooldownTicks).Select(i => i % 2 == 0 ? 700.0 : 699.9))
        {
            zigzag.Step(t0);
            if (zigzag.M(Fwd).ThermalLatch != last)
            {
                changes++;
                last = zigzag.M(Fwd).ThermalLatch;
            }
        }

        // The only change is the first trip from None to latched; the latch never clears in
        // between.
        Assert.That(changes, Is.EqualTo(1), "у верхнего порога — одна смена состояния");
    }

    [Test]
    public void ThermalBothOrders()
    {
        foreach (var hot in new[] { true, false })
        {
            // Hot trip at 700 K or cold trip at 200 K; outside is a temperature between the trip
            // point and the working band on the same side.
            double trip = hot ? 700 : 200;
            double outside = hot ? 695 : 225;
            var inside = 300.0;

            // сразу в полосу: защёлка снимается в такт окончания cooldown
            var early = Make(Wear(0.0), fwdR: 0.5);
            // Trip tick; ThermalReadyTick then marks the earliest tick on which the latch may
            // clear.
            early.Step(trip);
            var readyTick = early.M(Fwd).ThermalReadyTick;
            while (early.Tick < readyTick)
            {
                early.Step(inside);
                Assert.That(early.M(Fwd).ThermalLatch, Is.Not.EqualTo(F2ThermalLatch.None));
            }

            // Step at Tick == readyTick while in band clears the latch exactly when the cooldown
            // ends.
            early.Step(inside);
            Assert.That(early.M(Fwd).ThermalLatch, Is.EqualTo(F2ThermalLatch.None),
                $"{(hot ? "hot" : "cold")}: снятие в такт окончания cooldown");

            // вне полосы после cooldown: защёлка держится до первого такта в полосе
            var late = Make(Wear(0.0), fwdR: 0.5);
            late.Step(trip);
            // Stays 15 ticks past the ready tick at an out-of-band temperature to show that the
            // cooldown alone does not clear the latch.
            while (late.Tick < late.M(Fwd).ThermalReadyTick + 15)
            {
                late.Step(outside);
                Assert.That(late.M(Fwd).ThermalLatch, Is.Not.EqualTo(F2ThermalLatch.None), "вне полосы — защёлка держится");
            }

            late.Step(inside);
            Assert.That(late.M(Fwd).ThermalLatch, Is.EqualTo(F2ThermalLatch.None),
                $"{(hot ? "hot" : "cold")}: снятие в первый такт в полосе");

            // r = 0.5 in both rigs, so no thermal path may draw from the RNG.
            Assert.That(late.M(Fwd).RngDraws + early.M(Fwd).RngDraws, Is.EqualTo(0));
        }
    }

    // ------------------------------------------------------- Vital: без аварийной остановки

    private Dictionary<string, double> VitalWork(Rig rig) =>
        new() { [Vital] = RatedW(Vital) * rig.Dt };

    [Test]
    public void VitalNeverStops()
    {
        // Only the vital module wears, at 3 r per equivalent second. Thirty full ticks are 1
        // equivalent s, so r would fall from 0.05 to −2.95 and is clamped at −e = −1.
        var rig = Make(new DurabilityOptions { WearPerEquivalentS = 0, WearById = { [Vital] = 3 } }, vitalR: 0.05);
        for (int i = 0; i < 30; i++)
        {
            rig.Step(300.0, VitalWork(rig));
            var m = rig.M(Vital);
            Assert.That(m.Durability, Is.EqualTo(F2DurabilityStatus.Running), $"vital всегда Running, такт {i}");
            Assert.That(F2ModuleDurability.Available(m), Is.True);
        }

        Assert.That(rig.M(Vital).R, Is.EqualTo(-1.0), "износ упирается в −e");

        // Damage 10 at the floor must neither push r below −e nor leave Running.
        rig.S = F2ModuleDurability.QueueDamage(rig.S, rig.D, Vital, 10);
        rig.Step(300.0, VitalWork(rig));
        Assert.That(rig.M(Vital).R, Is.EqualTo(-1.0), "повреждение не ниже −e");
        Assert.That(rig.M(Vital).Durability, Is.EqualTo(F2DurabilityStatus.Running),
            "повреждение не выводит vital из Running");
        Assert.That(rig.M(Vital).RngDraws, Is.EqualTo(0));

        // Vital modules never stop, so restart intents are refused with the reason Vital.
        Assert.That(F2ModuleDurability.SubmitRestart(rig.S, rig.D, Vital, 1, out _, out var reason),
            Is.EqualTo(F2RestartIntentResult.NotRestartable));
        Assert.That(reason, Is.EqualTo(F2NotRestartableReason.Vital));

        // Repair to 0.3 raises r from −1 and keeps Running.
        var repaired = F2ModuleDurability.ApplyRepair(rig.S, rig.D, Vital, 0.3);
        Assert.That(repaired.Module(Vital).R, Is.EqualTo(0.3), "ремонт только поднимает r");
        Assert.That(repaired.Module(Vital).Durability, Is.EqualTo(F2DurabilityStatus.Running));
    }

    [Test]
    public void VitalThermalStopReturnsWithoutIntent()
    {
        foreach (var t in new[] { 700.0, 200.0 })
        {
            // Vital starts below zero at −0.6; a non-vital module would turn an overheat into an
            // emergency stop here.
            var rig = Make(Wear(0.0), vitalR: -0.6);
            rig.Step(t, VitalWork(rig));
            var m = rig.M(Vital);
            Assert.That(m.ThermalLatch, Is.Not.EqualTo(F2ThermalLatch.None), "тепловая защита vital — как у всех");
            Assert.That(m.Durability, Is.EqualTo(F2DurabilityStatus.Running), "без аварийного перехода");

            var ready = m.ThermalReadyTick;
            // Runs through the ready tick itself; at every step durability must stay Running while
            // the latch alone blocks availability.
            while (rig.Tick <= ready)
            {
                rig.Step(300.0, VitalWork(rig));
                Assert.That(rig.M(Vital).Durability, Is.EqualTo(F2DurabilityStatus.Running));
            }

            Assert.That(F2ModuleDurability.Available(rig.M(Vital)), Is.True,
                $"{t} K: vital с r < 0 вернулся сам, без намерения");
            Assert.That(rig.M(Vital).RngDraws, Is.EqualTo(0), "без броска");
        }
    }

    // ------------------------------------------------------- кодек и валидация

    [Test]
    public void CodecRoundTripContinues()
    {
        // Deterministic script: damage 0.6 at step 3, which takes r from about 0.1 below zero and
        // stops the module, a restart intent at step 5, and a 700 K tick every 50th step, so
        // stops, attempts and latches all occur.
        void Drive(Rig rig, int from, int to)
        {
            for (int i = from; i < to; i++)
            {
                if (i == 3)
                {
                    rig.S = F2ModuleDurability.QueueDamage(rig.S, rig.D, Fwd, 0.6);
                }

                if (i == 5)
                {
                    Submit(rig, 1);
                }

                rig.Step(i % 50 == 49 ? 700 : 300, rig.Fwd(0.8));
            }
        }

        // Short tau_fail and tau_restart of 1 s, so checks and attempts happen many times within
        // 400 ticks.
        var a = Make(Wear(0.001, tauFail: 1.0, tauRestart: 1.0), fwdR: 0.1);
        Drive(a, 0, 400);

        var b = Make(Wear(0.001, tauFail: 1.0, tauRestart: 1.0), fwdR: 0.1);
        // Same script split at 150. The rig keeps its own Tick, so only the durability state
        // passes through the codec.
        Drive(b, 0, 150);
        var text = b.S.Encode();
        // Decode must rebuild a state that validates and encodes to the same text, including RNG
        // states and clocks.
        b.S = F2ModuleDurabilityStateV1.Decode(text);
        b.S.Validate(b.Profile);
        Assert.That(b.S.Encode(), Is.EqualTo(text), "кодек канонический");
        Drive(b, 150, 400);

        // Identical final encodings show that nothing the model needs is lost between Encode and
        // Decode.
        Assert.That(b.S.Encode(), Is.EqualTo(a.S.Encode()), "продолжение после кодека = непрерывный прогон");
        Assert.That(a.M(Fwd).RngDraws, Is.GreaterThan(0), "фикстура: броски были");
    }

    [Test]
    public void ValidateRejects()
    {
        // r = −0.5 with e = 1 is a legal below-zero running state, so each edit below breaks
        // exactly one rule.
        var rig = Make(Wear(0.0), fwdR: -0.5);
        Assert.DoesNotThrow(() => rig.S.Validate(rig.Profile));

        // Copies the state, applies one illegal edit and expects Validate to refuse it with the
        // given code. The default code is INVALID_DURABILITY_STATE.
        void Reject(string label, Action<F2ModuleDurabilityStateV1> edit, string code = "INVALID_DURABILITY_STATE")
        {
            var s = rig.S.Copy();
            edit(s);
            var refusal = Assert.Throws<F2FlightRefusalException>(() => s.Validate(rig.Profile), label);
            Assert.That(refusal!.Code, Is.EqualTo(code), label);
        }

        Reject("взвод у Running", s => s.Module(Fwd).RestartArmed = true);
        Reject("Inoperable при r > −e", s =>
        {
            s.Module(Fwd).Durability = F2DurabilityStatus.Inoperable;
            s.Module(Fwd).Cause = F2DurabilityCause.Wear;
        });
        // r = −1 equals −e, which must be Inoperable; leaving it Running is invalid.
        Reject("r ≤ −e без Inoperable", s => s.Module(Fwd).R = -1.0);
        Reject("vital остановлен", s =>
        {
            s.Module(Vital).Durability = F2DurabilityStatus.EmergencyStopped;
            s.Module(Vital).Cause = F2DurabilityCause.Wear;
            s.Module(Vital).R = -0.1;
        });
        Reject("RNG ноль", s => s.Module(Fwd).RngState = 0u);
        Reject("r > 1", s => s.Module(Fwd).R = 1.5);
        Reject("NaN наработка", s => s.Module(Fwd).OperationEquivalentS = double.NaN);
        // The failure clock must stay below tau_fail = 60 between ticks, because a check consumes
        // it on the tick it reaches tau_fail.
        Reject("отсчёт ≥ tau_fail", s => s.Module(Fwd).FailureAccumulatorS = 60.0);
        Reject("модуль пропущен", s => s.Modules = s.Modules.Skip(1).ToArray());
        Reject("очередь неизвестного модуля", s => s.PendingRestart = new[] { "ghost" });
        Reject("повреждение ΔR ≤ 0",
            s => s.PendingDamage = new[] { new F2PendingDamageV1 { ModuleId = Fwd, DeltaR = 0.0 } });
        Reject("чужая revision", s => s.ProfileRevision = "other", "DURABILITY_REVISION_MISMATCH");
        Reject("чужая политика", s => s.PolicyVersion = "other", "DURABILITY_REVISION_MISMATCH");

        // Decode is strict: an extra JSON field, an unknown enum name or truncated JSON must be
        // refused, not skipped or repaired.
        var text = rig.S.Encode();
        Assert.Throws<F2FlightRefusalException>(
            () => F2ModuleDurabilityStateV1.Decode(text.Replace("\"version\":", "\"extra\":1,\"version\":")),
            "неизвестное поле");
        Assert.Throws<F2FlightRefusalException>(
            () => F2ModuleDurabilityStateV1.Decode(text.Replace("\"Running\"", "\"Flying\"")),
            "значение вне перечисления");
        Assert.Throws<F2FlightRefusalException>(() => F2ModuleDurabilityStateV1.Decode("{"), "не JSON");
    }

    // ------------------------------------------------------- точные границы одного такта

    /// <summary>Профиль с износом только у prop-forward и начальное состояние с заданным r.</summary>
    private static System.ValueTuple<F2DurabilityProfile, F2ModuleDurabilityStateV1> Exact(double r,
        double wear, double e = 1.0, double tauFail = 60.0)
    {
        // Wear is set by id for prop-forward only; emergency depth and tau_fail come from the
        // arguments.
        var flight = ProductionFlight(new ProductionOptions { WithCooler = false }, onSoc: 0.9, offSoc: 1d,
            coolerW: 0, durability: new DurabilityOptions { WearById = { [Fwd] = wear }, EmergencyDepth = e,
                TauFailS = tauFail });
        var st = ProductionState(flight.Governor, new ProductionOptions { WithCooler = false });
        st.moduleStateById.Single(x => x.id == Fwd).durabilityR = r;
        return (flight.Durability, F2ModuleDurabilityStateV1.Initial(flight, st, Seed));
    }

    /// <summary>Работа prop-forward за dt секунд на номинальной мощности.</summary>
    private static Dictionary<string, double> FwdWork(F2DurabilityProfile d, double dt) =>
        new() { [Fwd] = d.Module(Fwd).RatedW * dt };

    [Test]
    public void ExactZeroThenWorkIsFirstFailureWithoutDraw()
    {
        // r = 0 with wear 0.3: one tick of 1/30 s at rated power costs 0.01, so PostTick crosses
        // zero to −0.01.
        var (d, s) = Exact(r: 0, wear: 0.3, e: 1.0, tauFail: 60.0);
        Assert.That(s.Module(Fwd).R, Is.EqualTo(0));

        // PostTick is called directly at tick 40 without PreTick. With deferredStops false, the
        // test expects the stop on this result.
        var m = F2ModuleDurability.PostTick(s, d, 300.0, 40, FwdWork(d, 1.0 / 30), 30,
            deferredStops: false).Module(Fwd);
        Assert.That((m.Durability, m.Cause, m.RngDraws),
            Is.EqualTo((F2DurabilityStatus.EmergencyStopped, F2DurabilityCause.Wear, 0L)),
            "r = 0 → работа: первый отказ без броска");
        // The first attempt follows the crossing tick 40 by one tick plus cooldown: 41 + c.
        Assert.That(m.NextAttemptTick, Is.EqualTo(41 + d.RestartCooldownTicks));
        Assert.That(m.R, Is.LessThan(0));
    }

    /// <summary>Износ и повреждение, доводящие r ровно до −e, дают Inoperable с соответствующей причиной.</summary>
    [Test]
    public void ExactFloorFromWearAndDamageIsTerminal()
    {
        // Wear 8 per equivalent s over 1/32 s is exactly 0.25, taking r from −0.25 to exactly −0.5
        // = −e.
        var (d, s) = Exact(r: -0.25, wear: 8.0, e: 0.5);
        var wear = F2ModuleDurability.PostTick(s, d, 300.0, 7, FwdWork(d, 1.0 / 32), 30,
            deferredStops: false).Module(Fwd);
        Assert.That((wear.R, wear.Durability, wear.Cause),
            Is.EqualTo((-0.5, F2DurabilityStatus.Inoperable, F2DurabilityCause.Wear)),
            "износ ровно до −e → Inoperable");

        var (d2, s2) = Exact(r: -0.25, wear: 0, e: 0.5);
        // Damage 0.25 with no work reaches the same exact floor, so the cause must be Damage.
        var dmg = F2ModuleDurability.PostTick(F2ModuleDurability.QueueDamage(s2, d2, Fwd, 0.25), d2, 300.0, 7,
            new Dictionary<string, double>(), 30, deferredStops: false).Module(Fwd);
        Assert.That((dmg.R, dmg.Durability, dmg.Cause),
            Is.EqualTo((-0.5, F2DurabilityStatus.Inoperable, F2DurabilityCause.Damage)),
            "повреждение ровно до −e → Inoperable");
    }

    /// <summary>Проверка отказа на такте, где отсчёт достигает tau_fail, берёт вероятность по r после износа
    /// этого такта: r₁ = −(u − 0,01) − 0,02, x(r₁) = u + 0,01 &gt; u — ровно один бросок и остановка.</summary>
    [Test]
    public void FailureCheckUsesPostWearFraction()
    {
        // r = −0.1, wear 0.6 per equivalent s, e = 1 and tau_fail 60; one tick of 1/30 s then
        // costs 0.02.
        var (d, s) = Exact(-0.1, 0.6, 1.0, 60.0);

        // The first value this module's stream will produce, read from a copy so the model's own
        // state is untouched.
        var state = s.Module(Fwd).RngState;
        var u = F2DurabilityRng.Draw(ref state);
        // u is kept in (0.05; 0.95), so r before and after wear stays inside (−1; 0) and no zero
        // crossing or floor interferes.
        Assume.That(u > 0.05 && u < 0.95, "поток модуля фикстуры даёт u внутри (0,05; 0,95)");

        var m = s.Module(Fwd);
        // m is the record inside s, so this edit and the next reach PostTick. Before wear x = u −
        // 0.01 < u, which would pass the check.
        m.R = -(u - 0.01);
        // The clock is one tick short of tau_fail, so this tick's 1/30 s reaches it and triggers
        // exactly one check.
        m.FailureAccumulatorS = d.TauFailS - 1.0 / 30;
        var next = F2ModuleDurability.PostTick(s, d, 300.0, 11, FwdWork(d, 1.0 / 30), 30,
            deferredStops: false).Module(Fwd);

        // After wear r₁ = −(u − 0.01) − 0.02, so x = u + 0.01 > u and the draw stops the module.
        Assert.That(next.R, Is.EqualTo(-(u - 0.01) - 0.02).Within(1e-12), "Δr = q·w = 0,02");
        Assert.That(next.RngDraws, Is.EqualTo(1), "ровно один бросок на проверке");
        Assert.That(next.Durability, Is.EqualTo(F2DurabilityStatus.EmergencyStopped),
            "u < x(r₁): отказ по прочности после износа такта");
    }
}
