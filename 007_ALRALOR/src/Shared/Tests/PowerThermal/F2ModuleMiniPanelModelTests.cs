/*
 * Checks the mini-panel model. Each test builds a wear state with M and a module profile with
 * Module. B passes both to F2ModuleMiniPanelModel.Build together with a temperature in kelvin
 * (default 300) and a current tick (default 1000), and the test compares fields of the returned
 * panel state. Positive R shows as a green bar percent. Negative R shows as a red bar with a
 * RESTART percent. Actions, countdowns and thresholds depend on durability status, thermal latch,
 * attempt ticks and temperature. The helpers share no state, and every call builds new objects.
 */
using ALRALOR.Shared.PowerThermal;
using ALRALOR.Shared.PowerThermal.Flight;
using ALRALOR.Shared.Tests.PowerThermal.F2Fixture;
using NUnit.Framework;

namespace ALRALOR.Shared.Tests.PowerThermal
{
    /// <summary>F2-PANEL-01-B: модель мини-панели по MODULE_PANEL_SPEC §3.1. Полоса —
    /// производная состояния; процент — одно целое на слой (G_ui).</summary>
    public class F2ModuleMiniPanelModelTests
    {
        /// <summary>
        /// Builds a production governor without a cooler, derives durability from it with emergency
        /// depth e, and takes the prop-forward module. PercentBoundaries uses e as the divisor of
        /// the red percent.
        /// </summary>
        private static F2ModuleDurabilityProfile Module(double e = 1.0)
        {
            GovernorProfileV03 gov = F2SyntheticFlightProfiles.ProductionGovernor(
                new F2SyntheticFlightProfiles.ProductionOptions { WithCooler = false });
            return F2SyntheticFlightProfiles.Durability(gov,
                new F2SyntheticFlightProfiles.DurabilityOptions { EmergencyDepth = e })
                .Module("prop-forward");
        }

        /// <summary>
        /// Fills every wear field from the arguments. The defaults describe a running, unlatched
        /// module with no attempts, and RngState is fixed at 1.
        /// </summary>
        private static F2ModuleWearStateV1 M(double r,
            F2DurabilityStatus d = F2DurabilityStatus.Running,
            F2DurabilityCause cause = F2DurabilityCause.None,
            F2ThermalLatch latch = F2ThermalLatch.None,
            long ready = 0, bool armed = false, long next = 0, long lastTick = 0,
            F2AttemptResult last = F2AttemptResult.None) => new F2ModuleWearStateV1
            {
                ModuleId = "prop-forward", R = r, Durability = d, Cause = cause,
                ThermalLatch = latch, ThermalReadyTick = ready, RestartArmed = armed,
                NextAttemptTick = next, LastAttemptTick = lastTick, LastAttemptResult = last, RngState = 1
            };

        // MODULE_PANEL_SPEC §3.1: одно целое процентное значение на слой (G_ui).
        private static F2ModuleMiniPanelState B(F2ModuleWearStateV1 m, double t = 300d,
            long tick = 1000) =>
            F2ModuleMiniPanelModel.Build(m, Module(), t, tick);

        [Test]
        public void PercentBoundaries()
        {
            Assert.That(B(M(1.0)).BarPercent, Is.EqualTo(100));
            // 0.004 is 0.4 percent, and rounding up gives 1.
            Assert.That(B(M(0.004)).BarPercent, Is.EqualTo(1), "G_ui = ceil(0,4) = 1");
            var zero = B(M(0.0));
            Assert.That((zero.Bar, zero.BarPercent, zero.Square),
                Is.EqualTo((F2PanelColor.Green, 0, F2PanelColor.Green)), "r = 0 → пустая полоса, функция доступна");
            // With e = 1, R = −0.002 gives x = 0.002, a red 1 percent bar, and RESTART is the rest
            // up to 100.
            var small = B(M(-0.002));
            Assert.That((small.Bar, small.BarPercent, small.RestartPercent),
                Is.EqualTo((F2PanelColor.Red, 1, (int?)99)), "x = 0,002 → красная 1 %, RESTART 99 %");
            Assert.That(small.Square, Is.EqualTo(F2PanelColor.Green), "аварийный работающий: зелёный квадрат + красная полоса");
            // x = 0.992 is 99.2 percent, yet the expected bar is 99 with RESTART 1. So the red
            // percent is not simply rounded up at the top end the way the green one is.
            var deep = B(M(-0.992));
            Assert.That((deep.BarPercent, deep.RestartPercent), Is.EqualTo((99, (int?)1)),
                "r = −0,992 → 99 % / 1 %");
            // With e = 0.5, R = −0.25 gives x = 0.25 / 0.5 = 0.5, which is 50 percent.
            Assert.That(F2ModuleMiniPanelModel.Build(M(-0.25),
                Module(e: 0.5), 300, 0).BarPercent, Is.EqualTo(50), "x = −r/e");
        }

        [Test]
        public void AllStates()
        {
            // An inoperable module at R = −1 shows a full red bar, no RESTART percent, and a
            // repair action that is not a button.
            var terminal = B(M(-1.0, F2DurabilityStatus.Inoperable, F2DurabilityCause.Damage));
            Assert.That((terminal.Bar, terminal.BarPercent, terminal.Action, terminal.IsButton),
                Is.EqualTo((F2PanelColor.Red, 100, F2PanelAction.RequiresRepair, false)));
            Assert.That((terminal.Diagnostic, terminal.Cause),
                Is.EqualTo((F2PanelDiagnostic.Inoperable, F2DurabilityCause.Damage)));
            Assert.That(terminal.RestartPercent, Is.Null);

            // R = −0.38 gives a 38 percent red bar, so RESTART is 62. At tick 1000 with the next
            // attempt at 1240, 240 ticks remain and 8 seconds are expected. The later countdowns
            // in this file match the same 30 ticks per second.
            var cooldown = B(M(-0.38,
                F2DurabilityStatus.EmergencyStopped, F2DurabilityCause.Wear, next: 1240));
            Assert.That((cooldown.Action, cooldown.RestartPercent, cooldown.SecondsLeft, cooldown.IsButton),
                Is.EqualTo((F2PanelAction.RestartCooldown, (int?)62, (int?)8, false)),
                "RESTART 62% · 08s");
            Assert.That((cooldown.Diagnostic, cooldown.Cause, cooldown.Square),
                Is.EqualTo((F2PanelDiagnostic.Failure, F2DurabilityCause.Wear, F2PanelColor.Red)));

            // Once the next attempt tick has passed and restart is not armed, the action is an
            // active button. The Damage cause does not change this.
            var ready = B(M(-0.38,
                F2DurabilityStatus.EmergencyStopped, F2DurabilityCause.Damage, next: 900));
            Assert.That((ready.Action, ready.IsButton, ready.SecondsLeft),
                Is.EqualTo((F2PanelAction.RestartReady, true, (int?)null)), "RESTART 62% — активная кнопка");
            // Restart is armed and the attempt tick equals the current tick, so STARTING is shown.
            Assert.That(B(M(-0.38,
                F2DurabilityStatus.EmergencyStopped, F2DurabilityCause.Wear,
                armed: true, next: 1000)).Action, Is.EqualTo(F2PanelAction.Starting), "STARTING...");

            // A failed attempt 10 ticks ago shows FAILED TO START while the next attempt is still
            // pending.
            Assert.That(B(M(-0.38,
                F2DurabilityStatus.EmergencyStopped, F2DurabilityCause.Wear,
                armed: true, next: 1290, lastTick: 990, last: F2AttemptResult.Failed)).Action,
                Is.EqualTo(F2PanelAction.FailedToStart), "FAILED TO START около 1 с");
            // The same failure 40 ticks ago is past its feedback window, so the 270 remaining
            // ticks show as a 9 second retry wait.
            var retry = B(M(-0.38,
                F2DurabilityStatus.EmergencyStopped, F2DurabilityCause.Wear,
                armed: true, next: 1270, lastTick: 960, last: F2AttemptResult.Failed));
            Assert.That((retry.Action, retry.SecondsLeft, retry.IsButton),
                Is.EqualTo((F2PanelAction.RetryWait, (int?)9, false)), "RETRY 62% · 09s");

            // A started attempt 15 ticks ago on a running module gives RUNNING feedback. At 40
            // ticks, in the next assertion, the panel falls back to the plain bar.
            var started = B(M(-0.38,
                lastTick: 985, last: F2AttemptResult.Started));
            Assert.That((started.Action, started.Square, started.Diagnostic),
                Is.EqualTo((F2PanelAction.RunningFeedback, F2PanelColor.Green, F2PanelDiagnostic.None)),
                "RUNNING около 1 с");
            Assert.That(B(M(-0.38, lastTick: 960, last: F2AttemptResult.Started)).Action,
                Is.EqualTo(F2PanelAction.None), "затем обычная полоса");

            // A hot latch at 695 K, above the 690 K threshold, shows COOL DOWN without a
            // countdown, even though ready tick 1100 is still ahead.
            var hot = B(M(-0.20,
                F2DurabilityStatus.EmergencyStopped, F2DurabilityCause.Overheat,
                F2ThermalLatch.Hot, ready: 1100), 695);
            Assert.That((hot.Action, hot.ThresholdK, hot.SecondsLeft, hot.Cause),
                Is.EqualTo((F2PanelAction.CoolDown, (double?)690, (int?)null, F2DurabilityCause.Overheat)),
                "COOL DOWN < 690 K без отсчёта");

            // The state's own Cause is None, yet a cold latch on a running module at 220 K turns
            // the square red, sets a Failure diagnostic and reports Frozen.
            var cold = B(M(0.5, latch: F2ThermalLatch.Cold, ready: 1100), 220);
            Assert.That((cold.Action, cold.ThresholdK, cold.Square, cold.Diagnostic, cold.Cause),
                Is.EqualTo((F2PanelAction.WarmUp, (double?)230, F2PanelColor.Red,
                    F2PanelDiagnostic.Failure, F2DurabilityCause.Frozen)), "WARM UP > 230 K");
            Assert.That(B(M(0.5)).Diagnostic, Is.EqualTo(F2PanelDiagnostic.None),
                "работающий модуль — процент, без диагностики");
        }

        [Test]
        public void ThermalTwoOrders()
        {
            // ПЕРВЫЙ ПОРЯДОК — у работающего модуля.
            var green = B(M(0.5,
                latch: F2ThermalLatch.Hot, ready: 1120), 600);
            // Below 690 K, a hot latch on a running module counts down to its ready tick: 120
            // ticks, so 4 seconds.
            Assert.That((green.Action, green.SecondsLeft),
                Is.EqualTo((F2PanelAction.StartingCountdown, (int?)4)), "STARTING · 04s");
            // ВТОРОЙ ПОРЯДОК — у отказавшего модуля.
            var red = B(M(-0.38,
                F2DurabilityStatus.EmergencyStopped, F2DurabilityCause.Overheat,
                F2ThermalLatch.Hot, ready: 1120, next: 1060), 600);
            // For a stopped module, the countdown follows the later of ready tick 1120 and next
            // attempt 1060, which gives 4 seconds. The action stays a RESTART cooldown rather than
            // STARTING.
            Assert.That((red.Action, red.SecondsLeft, red.IsButton, red.RestartPercent),
                Is.EqualTo((F2PanelAction.RestartCooldown, (int?)4, false, (int?)62)));
            // Back above the threshold, the countdown disappears.
            var outside = B(M(0.5, latch: F2ThermalLatch.Hot, ready: 1120), 695);
            Assert.That((outside.Action, outside.SecondsLeft),
                Is.EqualTo((F2PanelAction.CoolDown, (int?)null)));
            // An Overheat cause without a latch does not hold back a restart whose attempt tick
            // has passed.
            Assert.That(B(M(-0.38,
                F2DurabilityStatus.EmergencyStopped, F2DurabilityCause.Overheat,
                next: 900), t: 600).Action, Is.EqualTo(F2PanelAction.RestartReady));
        }

        [Test]
        public void ThermalHintFollowsCurrentTemperature()
        {
            // Подсказка оператору выбирается по текущей температуре, а не по защёлке.
            var hotLatchCold = B(M(0.5, latch: F2ThermalLatch.Hot, ready: 1120), 220);
            // The Cause field in the state is None, so the Overheat cause here comes from the Hot
            // latch.
            Assert.That((hotLatchCold.Action, hotLatchCold.ThresholdK),
                Is.EqualTo((F2PanelAction.WarmUp, (double?)230)), "Hot-защёлка при 220 K — WARM UP");
            Assert.That(hotLatchCold.Cause, Is.EqualTo(F2DurabilityCause.Overheat),
                "причина остановки — в диагностике");

            // This is the mirror case: a cold latch at a hot temperature asks to cool down, and
            // the cause still follows the latch.
            var coldLatchHot = B(M(0.5, latch: F2ThermalLatch.Cold, ready: 1120), 695);
            Assert.That((coldLatchHot.Action, coldLatchHot.ThresholdK),
                Is.EqualTo((F2PanelAction.CoolDown, (double?)690)), "Cold-защёлка при 695 K — COOL DOWN");
            Assert.That(coldLatchHot.Cause, Is.EqualTo(F2DurabilityCause.Frozen));

            var redHotLatchCold = B(M(-0.38, F2DurabilityStatus.EmergencyStopped, F2DurabilityCause.Overheat, F2ThermalLatch.Hot,
                ready: 1120, next: 1060), 220);
            // A stopped module picks the same hint by temperature, ahead of its restart cooldown.
            Assert.That((redHotLatchCold.Action, redHotLatchCold.ThresholdK),
                Is.EqualTo((F2PanelAction.WarmUp, (double?)230)), "красный: тот же выбор по T₀");
        }

        [Test]
        public void GreenPercentIsCeiling()
        {
            // G_ui = ceil(r · 100): процент округляется ВВЕРХ.
            Assert.That(B(M(0.421)).BarPercent, Is.EqualTo(43), "ceil(42,1) = 43");
            // 99.5 rounds up to 100, so the green bar reads full before R reaches 1.
            Assert.That(B(M(0.995)).BarPercent, Is.EqualTo(100), "ceil(99,5) = 100");
        }
    }
}
