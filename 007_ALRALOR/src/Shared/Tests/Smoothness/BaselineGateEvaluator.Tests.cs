using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using NUnit.Framework;
using ALRALOR.Shared.Smoothness;

namespace ALRALOR.Shared.Tests.Smoothness
{
    using Math = System.Math;
    /// <summary>
    /// Baseline-Gate evaluator и его JSON-loader. Loader-контракт: отсутствующий файл → null без исключения;
    /// битый JSON → JsonException с именем файла в сообщении. Evaluator-контракт:
    /// - hard_gate_max: severity Hard + blocking commit, строго `&gt;`;
    /// - median+tolerance·σ: severity Warning → WarningFlag, не блокирует, строго `&gt;`;
    /// - score — только warning-инверсия (lower-is-violation, без hard-gate): нарушение строго `&lt;`
    ///   median − tolerance·σ;
    /// - gate_rule median_plus_one (teleport_count): строго `&gt;` hard gate на (int)Median + 1;
    /// - direction_stability_score — gate_direction="lower_is_violation" БЕЗ hard_gate_max:
    ///   warning-инверсия симметрична score, никогда не блокирует;
    /// - NaN/Infinity в hard-gated метрике → Hard + blocking; в lower_is_violation метрике → Warning.
    ///
    /// baseline_unavailable: placeholder-baseline или отсутствующий в baseline сценарий →
    /// WarningFlag + GateEvaluationResult.BaselineUnavailable=true, без блокировки.
    /// </summary>
    [TestFixture]
    public class BaselineGateEvaluator_Tests
    {
        /// <summary>
        /// Collects every temp file a test asks for, so TearDown can remove them even when an
        /// assertion fails partway through.
        /// </summary>
        private readonly List<string> _tempPaths = new List<string>();

        // ------------------------------------------------------------------ infra

        [TearDown]
        public void TearDown()
        {
            // Delete failures are swallowed, so a locked file cannot mask the test's real result.
            // Files in use may be left behind in the temp directory.
            foreach (var path in _tempPaths)
            {
                try
                {
                    if (File.Exists(path)) File.Delete(path);
                }
                catch (IOException)
                {
                    // Best-effort cleanup.
                }
            }
            // Cleared after every test, because NUnit reuses one fixture instance for all tests in
            // the class.
            _tempPaths.Clear();
        }

        // ============================================================ LOADER TESTS

        [Test]
        public void LoadOrNull_OnMissingFile_ReturnsNullWithoutException()
        {
            // The random name makes it practically certain no file exists at this path, which is
            // the precondition for the null result.
            var missingPath = Path.Combine(Path.GetTempPath(),
                                           "u2-no-baseline-" + Path.GetRandomFileName() + ".json");
            // Assigned inside the lambda so that DoesNotThrow and the null check can be asserted
            // separately.
            BaselineMetricsFile? loaded = null;

            Assert.DoesNotThrow(() =>
            {
                loaded = BaselineGateEvaluator.LoadOrNull(missingPath, TextWriter.Null);
            });
            Assert.That(loaded, Is.Null);
        }

        [Test]
        public void LoadOrNull_OnMalformedJson_ThrowsJsonExceptionWithPath()
        {
            var badPath = NewTempJson("u2-baseline-malformed-");
            // The content is truncated JSON, so the parser fails and not the schema mapping. The
            // message must name the file so callers can find it.
            File.WriteAllText(badPath, "{not valid json");

            var ex = Assert.Throws<JsonException>(() =>
                BaselineGateEvaluator.LoadOrNull(badPath, TextWriter.Null));
            // Имя проблемного файла должно быть в сообщении для вызывающего кода.
            Assert.That(ex!.Message, Does.Contain(Path.GetFileName(badPath)),
                "Сообщение об ошибке называет проблемный файл.");
        }

        [Test]
        public void LoadOrNull_OnValidJson_RoundTripsScenariosAndMetrics()
        {
            var path = NewTempJson("u2-baseline-valid-");
            File.WriteAllText(path, BuildRealisticBaselineJson());

            // TextWriter.Null discards any log output the loader writes.
            var loaded = BaselineGateEvaluator.LoadOrNull(path, TextWriter.Null);

            Assert.That(loaded, Is.Not.Null);
            Assert.That(loaded!.Scenarios.ContainsKey("idle-cruise"), Is.True);
            var jump = loaded.Scenarios["idle-cruise"].Metrics["implementation.max_frame_visual_jump_m"];
            Assert.That(jump.HardGateMax, Is.EqualTo(0.5));
            Assert.That(jump.GateDirection, Is.EqualTo("higher_is_violation"));
        }

        // ============================================================ EVALUATOR TESTS

        /// <summary>
        /// Hard gate: implementation.max_frame_visual_jump_m = 2.0 м при
        /// hard_gate_max = 0.5 — hard violation, Blocking = true.
        /// </summary>
        [Test]
        public void Evaluate_OnMetricAboveHardGateMax_FiresBlockingHardGate()
        {
            // 2.0 is far above both the warning ceiling (0.14) and the hard limit (0.5). When both
            // apply, Hard wins and is reported first.
            var baseline = MakeJumpBaseline(hardGateMax: 0.5, median: 0.1, sigma: 0.02);
            var report = MakeReport(maxFrameVisualJumpM: 2.0);

            var result = BaselineGateEvaluator.Evaluate(report, baseline, scenario: "idle-cruise");

            Assert.That(result.Outcome, Is.EqualTo(GateOutcome.HardGateFired));
            Assert.That(result.Blocking, Is.True);
            Assert.That(result.Violations[0].Severity, Is.EqualTo(ViolationSeverity.Hard));
        }

        /// <summary>
        /// Меньше всех порогов (jump=0.1, median=0.1, sigma=0.02, hard=0.5, warn=0.14) — метрика
        /// не попадает ни в hard gate, ни в warning, список нарушений пуст.
        /// </summary>
        [Test]
        public void Evaluate_OnMetricBelowAllThresholds_ReportsNoViolations()
        {
            var baseline = MakeJumpBaseline(hardGateMax: 0.5, median: 0.1, sigma: 0.02);
            // The value equals the median, below the 0.14 warning ceiling and the 0.5 hard limit.
            var report = MakeReport(maxFrameVisualJumpM: 0.1);

            var result = BaselineGateEvaluator.Evaluate(report, baseline, scenario: "idle-cruise");

            Assert.That(result.Outcome, Is.EqualTo(GateOutcome.NoViolations));
            Assert.That(result.Blocking, Is.False);
            Assert.That(result.Violations, Is.Empty);
        }

        /// <summary>
        /// Warning: значение на медиана + 2.5·σ (0.15 = 0.1 + 2.5·0.02) — выше
        /// median + tolerance_sigma·σ = 0.14, ниже hard_gate_max=0.5 — warning без blocking.
        /// </summary>
        [Test]
        public void Evaluate_OnMetricAtMedianPlus2_5Sigma_FlagsWarningWithoutBlocking()
        {
            // 0.15 = 0.1 + 2.5·0.02 — 2.5σ над медианой; tolerance_sigma остаётся 2.0.
            var baseline = MakeJumpBaseline(hardGateMax: 0.5, median: 0.1, sigma: 0.02);
            // 0.15 lies between the warning ceiling 0.14 and the hard limit 0.5, so only the
            // warning band applies.
            var report = MakeReport(maxFrameVisualJumpM: 0.15);

            var result = BaselineGateEvaluator.Evaluate(report, baseline, scenario: "idle-cruise");

            Assert.That(result.Outcome, Is.EqualTo(GateOutcome.WarningFlag));
            Assert.That(result.Blocking, Is.False);
            Assert.That(result.Violations[0].Severity, Is.EqualTo(ViolationSeverity.Warning));
        }

        /// <summary>
        /// Граничный hard gate: значение РОВНО на hard_gate_max=0.14 (= median 0.1 +
        /// tolerance_sigma 2·σ 0.02, то же значение — warning-порог), строгое `&gt;` не
        /// срабатывает — ни hard gate, ни warning, список нарушений пуст.
        /// </summary>
        [Test]
        public void Evaluate_OnMetricExactlyAtHardGateMax_DoesNotFireHardGate()
        {
            // hard_gate_max = 0.14 (= median 0.1 + tolerance_sigma 2·0.02) is also the warning
            // threshold — both strict-`>` comparisons read this metric against 0.14.
            var baseline = MakeJumpBaseline(hardGateMax: 0.14, median: 0.1, sigma: 0.02);
            // Because 0.14 is both the hard limit and the warning ceiling here, a change of either
            // comparison from `>` to `>=` makes this test fail. The two thresholds are not told
            // apart, so an extra test is needed to tell which comparison changed.
            var report = MakeReport(maxFrameVisualJumpM: 0.14);

            var result = BaselineGateEvaluator.Evaluate(report, baseline, scenario: "idle-cruise");

            Assert.That(result.Outcome, Is.EqualTo(GateOutcome.NoViolations),
                "Метрика ровно на hard_gate_max (и на warning ceil) — НЕ нарушение, оба сравнения строгие `>`.");
            Assert.That(result.Blocking, Is.False,
                "Равенство hard_gate_max — commit НЕ блокируется.");
            Assert.That(result.Violations, Is.Empty);
        }

        /// <summary>
        /// Строго выше hard_gate_max=0.5 — hard gate срабатывает (Blocking=true).
        /// </summary>
        [Test]
        public void Evaluate_OnMetricJustAboveHardGateMax_FiresHardGate()
        {
            var baseline = MakeJumpBaseline(hardGateMax: 0.5, median: 0.1, sigma: 0.02);
            // 0.5000001 is the smallest step above the limit this test checks. Any positive excess
            // over hard_gate_max must block, with no epsilon or rounding in the comparison.
            var report = MakeReport(maxFrameVisualJumpM: 0.5000001);

            var result = BaselineGateEvaluator.Evaluate(report, baseline, scenario: "idle-cruise");

            Assert.That(result.Outcome, Is.EqualTo(GateOutcome.HardGateFired),
                "Метрика строго выше hard_gate_max — hard gate срабатывает.");
            Assert.That(result.Blocking, Is.True);
        }

        /// <summary>
        /// Warning ceil строгий: значение ровно на median + tolerance·σ = 0.14
        /// — hard gate не срабатывает (0.14 ниже hard_gate_max=0.5), warning не флагует
        /// (`&gt;`, не `&gt;=`), список нарушений пуст.
        /// </summary>
        [Test]
        public void Evaluate_OnMetricExactlyAtWarningCeiling_DoesNotFlagWarning()
        {
            var baseline = MakeJumpBaseline(hardGateMax: 0.5, median: 0.1, sigma: 0.02);
            // With hard_gate_max at 0.5, only the warning comparison is at its boundary here.
            // Paired with the test above, this isolates the warning `>` from the hard-gate `>`.
            var report = MakeReport(maxFrameVisualJumpM: 0.14);

            var result = BaselineGateEvaluator.Evaluate(report, baseline, scenario: "idle-cruise");

            Assert.That(result.Outcome, Is.EqualTo(GateOutcome.NoViolations),
                "Метрика ровно на median+tolerance·σ — НЕ warning (сравнение строгое `>`).");
            Assert.That(result.Blocking, Is.False);
            Assert.That(result.Violations, Is.Empty);
        }

        /// <summary>
        /// teleport_count hard gate (gate_rule median_plus_one — hard gate int(median)+1):
        /// median 0 → порог 1, teleport 3 блокирует.
        /// </summary>
        [Test]
        public void Evaluate_TeleportCount_AboveMedianPlusOne_FiresBlockingHardGate()
        {
            // Median 0 gives hard threshold (int)0 + 1 = 1. Teleport 3 exceeds it, so the commit
            // blocks even with zero sigma.
            var baseline = MakeTeleportBaseline(median: 0.0, sigma: 0.0);
            var report = MakeReport(teleportCount: 3);

            var result = BaselineGateEvaluator.Evaluate(report, baseline, scenario: "idle-cruise");

            Assert.That(result.Outcome, Is.EqualTo(GateOutcome.HardGateFired));
            Assert.That(result.Blocking, Is.True);
        }

        /// <summary>
        /// teleport_count 3 при median 2 (hard threshold 3): 3 не &gt; 3 — hard gate не срабатывает,
        /// warning тоже не выходит.
        /// </summary>
        [Test]
        public void Evaluate_TeleportCount_AtMedianPlusOne_DoesNotBlock()
        {
            // Median 2 gives hard threshold (int)2 + 1 = 3, and the warning ceiling is 2 + 2·1 =
            // 4. Teleport 3 sits on the hard threshold and below the warning ceiling, so neither
            // fires.
            var baseline = MakeTeleportBaseline(median: 2.0, sigma: 1.0);
            var report = MakeReport(teleportCount: 3);

            var result = BaselineGateEvaluator.Evaluate(report, baseline, scenario: "idle-cruise");

            Assert.That(result.Outcome, Is.EqualTo(GateOutcome.NoViolations),
                "teleport на median+1 — не пробивает hard gate, не превышает warning ceil.");
            Assert.That(result.Blocking, Is.False);
        }

        /// <summary>
        /// Граничная пара целочисленного hard gate teleport_count: median+1 не блокирует,
        /// median+2 блокирует.
        /// </summary>
        [Test]
        public void Evaluate_TeleportCount_ExactlyMedianPlusOne_DoesNotBlock_MedianPlusTwo_Blocks()
        {
            // Sigma 0 makes the warning ceiling equal the median (5 + 2·0 = 5). This test only
            // asserts Blocking for the +1 case, not NoViolations, so a warning at 6 is allowed.
            var baseline = MakeTeleportBaseline(median: 5.0, sigma: 0.0);

            var atPlusOne = BaselineGateEvaluator.Evaluate(MakeReport(teleportCount: 6), baseline, "idle-cruise");
            Assert.That(atPlusOne.Blocking, Is.False,
                "teleport = median+1 (6) — ровно на hard threshold, НЕ > → не блокирует.");

            // 7 > 6 is an integer comparison, so there is no floating-point ambiguity at the
            // boundary.
            var atPlusTwo = BaselineGateEvaluator.Evaluate(MakeReport(teleportCount: 7), baseline, "idle-cruise");
            Assert.That(atPlusTwo.Outcome, Is.EqualTo(GateOutcome.HardGateFired));
            Assert.That(atPlusTwo.Blocking, Is.True,
                "teleport = median+2 (7) — пробивает hard threshold (7 > 6).");
        }

        /// <summary>
        /// Дробная медиана усекается: hard threshold = (int)median + 1, т.е. (int)2.9 + 1 = 3.
        /// </summary>
        [Test]
        public void Evaluate_TeleportCount_FractionalMedianTruncatesViaIntCast()
        {
            // (int) truncates toward zero, so a median of 2.9 gives threshold 3, not 4. If the
            // threshold switched to rounding (Math.Round gives 3 → threshold 4) or to ceiling,
            // teleport 4 would stop blocking and this test would fail.
            var baseline = MakeTeleportBaseline(median: 2.9, sigma: 0.0);

            var atThreeFloor = BaselineGateEvaluator.Evaluate(MakeReport(teleportCount: 3), baseline, "idle-cruise");
            Assert.That(atThreeFloor.Blocking, Is.False,
                "(int)2.9 + 1 = 3; teleport 3 не > 3 → не блокирует (truncation).");

            var atFour = BaselineGateEvaluator.Evaluate(MakeReport(teleportCount: 4), baseline, "idle-cruise");
            Assert.That(atFour.Blocking, Is.True,
                "teleport 4 > 3 → блокирует. Integer-сравнение без FP-неоднозначности.");
        }

        /// <summary>
        /// Warning-only direction: score is lower_is_violation — violation is BELOW
        /// the floor (median − tolerance·σ), NOT hard gate (no hard_gate_max on score).
        /// </summary>
        [Test]
        public void Evaluate_Score_BelowMedianMinusTolerance_FlagsWarningNeverBlocks()
        {
            // Floor = 80 − 2·4 = 72. Score 50 is below it, so the gate warns. With no
            // hard_gate_max on score, it never blocks.
            var baseline = MakeScoreBaseline(median: 80.0, sigma: 4.0);
            // warning if score < 80 - 2·4 = 72. score=50 — below floor.
            var report = MakeReport(smoothnessScore: 50.0);

            var result = BaselineGateEvaluator.Evaluate(report, baseline, scenario: "idle-cruise");

            Assert.That(result.Outcome, Is.EqualTo(GateOutcome.WarningFlag),
                "Score regression — только warning, никогда hard gate.");
            Assert.That(result.Blocking, Is.False);
            Assert.That(result.Violations[0].Severity, Is.EqualTo(ViolationSeverity.Warning));
        }

        /// <summary>
        /// Score на граничном пороге: строгое `&lt;` — ровно на floor (72) не срабатывает.
        /// </summary>
        [Test]
        public void Evaluate_Score_ExactlyAtWarningFloor_DoesNotFlagWarning()
        {
            // 72 is exactly 80 − 2·4; with the strict `<` it is not a violation.
            var baseline = MakeScoreBaseline(median: 80.0, sigma: 4.0);
            var report = MakeReport(smoothnessScore: 72.0);

            var result = BaselineGateEvaluator.Evaluate(report, baseline, scenario: "idle-cruise");

            Assert.That(result.Outcome, Is.EqualTo(GateOutcome.NoViolations),
                "Score ровно на median-tolerance·σ — НЕ warning (сравнение строгое `<`).");
            Assert.That(result.Violations, Is.Empty);
        }

        /// <summary>
        /// score hard gate defense in depth: score далеко ниже warning floor →
        /// Warning severity, never HardGateFired, Blocking=false.
        /// </summary>
        [Test]
        public void Evaluate_Score_NoMetricKeyEverProducesHardOutcome()
        {
            // Даже абсолютный коллапс score не даёт Hard — hard_gate_max на score не задан.
            var baseline = MakeScoreBaseline(median: 90.0, sigma: 1.0);
            // Score 0 is far below the 90 − 2·1 = 88 floor. The result must still only warn,
            // because score has no hard_gate_max and lower_is_violation never escalates.
            var report = MakeReport(smoothnessScore: 0.0); // score=0 — абсолютный коллапс

            var result = BaselineGateEvaluator.Evaluate(report, baseline, scenario: "idle-cruise");

            Assert.That(result.Outcome, Is.Not.EqualTo(GateOutcome.HardGateFired),
                "score — только warning inversion, hard gate на score отсутствует по контракту.");
            Assert.That(result.Blocking, Is.False);
            Assert.That(result.Violations[0].Severity, Is.EqualTo(ViolationSeverity.Warning),
                "Нарушение score — всегда Warning severity, никогда Hard.");
        }

        /// <summary>
        /// Warning-only direction: perceptual.intrinsic.direction_stability_score —
        /// gate_direction="lower_is_violation" без hard_gate_max, симметрично score.
        /// Improvement (рост выше медианы) → без violations.
        /// </summary>
        [Test]
        public void Evaluate_DirectionStability_Improvement_DoesNotBlock()
        {
            // Floor = 0.8 − 2·0.05 = 0.7. Values above the median only move further from it, so a
            // lower_is_violation metric must not be checked against a ceiling.
            var baseline = MakeDirectionStabilityBaseline(median: 0.8, sigma: 0.05);

            // 0.95 > median 0.8 — стабильнее, никакого нарушения.
            var report = MakeReport(directionStabilityScore: 0.95);

            var result = BaselineGateEvaluator.Evaluate(report, baseline, scenario: "idle-cruise");

            Assert.That(result.Outcome, Is.EqualTo(GateOutcome.NoViolations),
                "Рост direction_stability_score — улучшение, не нарушение.");
            Assert.That(result.Blocking, Is.False);
            Assert.That(result.Violations, Is.Empty);
        }

        /// <summary>
        /// Warning-only direction: стабильность упала ниже warning floor → warning,
        /// НИКОГДА hard gate и НИКОГДА blocking (нет hard_gate_max).
        /// </summary>
        [Test]
        public void Evaluate_DirectionStability_DropBelowWarningFloor_FlagsWarningNeverBlocks()
        {
            // Floor = 0.8 − 2·0.05 = 0.7, and 0.5 is below it. The metric name is asserted too, so
            // the violation must name this metric and not another one from the report.
            var baseline = MakeDirectionStabilityBaseline(median: 0.8, sigma: 0.05);
            // warning, если стабильность < median - tolerance·σ = 0.8 - 2·0.05 = 0.7.
            // report 0.5 < 0.7 → warning.
            var report = MakeReport(directionStabilityScore: 0.5);

            var result = BaselineGateEvaluator.Evaluate(report, baseline, scenario: "idle-cruise");

            Assert.That(result.Outcome, Is.EqualTo(GateOutcome.WarningFlag),
                "Падение direction_stability_score ниже warning floor → warning.");
            Assert.That(result.Blocking, Is.False,
                "lower_is_violation без hard_gate_max — commit НЕ блокируется.");
            Assert.That(result.Violations[0].Severity, Is.EqualTo(ViolationSeverity.Warning),
                "Деградация стабильности — Warning severity, никогда Hard.");
            Assert.That(result.Violations[0].Metric, Is.EqualTo("perceptual.intrinsic.direction_stability_score"));
        }

        /// <summary>
        /// Warning-only direction: граничная пара — сравнение СТРОГО `&lt;`.
        /// Fixture sigma=0.0625 (= 2^-4), toleranceSigma=2: floor = 0.875 - 2·0.0625 = 0.75.
        /// report=0.75 ровно на floor — не warning (наивное `&lt;=` этот тест провалит).
        /// </summary>
        [Test]
        public void Evaluate_DirectionStability_ExactlyAtWarningFloor_DoesNotFlagWarning()
        {
            // Median 0.875 and sigma 0.0625 are exact binary fractions, so 0.875 − 2·0.0625 lands
            // on exactly 0.75 with no rounding. The test therefore probes the strict `<` itself
            // and not floating-point noise. Decimal inputs like 0.8 and 0.05 could put the
            // computed floor a hair above or below 0.75.
            var baseline = MakeDirectionStabilityBaseline(median: 0.875, sigma: 0.0625);
            var report = MakeReport(directionStabilityScore: 0.75);

            var result = BaselineGateEvaluator.Evaluate(report, baseline, scenario: "idle-cruise");

            Assert.That(result.Outcome, Is.EqualTo(GateOutcome.NoViolations),
                "Score ровно на warning floor — НЕ warning (сравнение строгое `<`).");
            Assert.That(result.Violations, Is.Empty);
        }

        // ============================================================ NaN / Infinitys

        [Test]
        public void Evaluate_HardGatedMetric_NaN_FiresBlockingHardGate()
        {
            var baseline = MakeJumpBaseline(hardGateMax: 0.5, median: 0.1, sigma: 0.02);
            // NaN fails every ordered comparison, so a plain `value > hard_gate_max` would let it
            // through. The hard-gated path must treat NaN as a hard violation, and its message
            // must contain "NaN".
            var report = MakeReport(maxFrameVisualJumpM: double.NaN);

            var result = BaselineGateEvaluator.Evaluate(report, baseline, scenario: "idle-cruise");

            Assert.That(result.Outcome, Is.EqualTo(GateOutcome.HardGateFired),
                "NaN в hard-gated метрике — метрика непригодна, hard gate срабатывает.");
            Assert.That(result.Blocking, Is.True);
            Assert.That(result.Violations[0].Severity, Is.EqualTo(ViolationSeverity.Hard));
            Assert.That(result.Violations[0].Message, Does.Contain("NaN"));
        }

        [Test]
        public void Evaluate_HardGatedMetric_PositiveInfinity_FiresBlockingHardGate()
        {
            var baseline = MakeJumpBaseline(hardGateMax: 0.5, median: 0.1, sigma: 0.02);
            // +Infinity would exceed 0.5 through a plain comparison anyway. The message check
            // additionally requires the non-finite value to be named as "Infinity".
            var report = MakeReport(maxFrameVisualJumpM: double.PositiveInfinity);

            var result = BaselineGateEvaluator.Evaluate(report, baseline, scenario: "idle-cruise");

            Assert.That(result.Outcome, Is.EqualTo(GateOutcome.HardGateFired),
                "Infinity в hard-gated метрике — corrupted telemetry, hard gate срабатывает.");
            Assert.That(result.Blocking, Is.True);
            Assert.That(result.Violations[0].Severity, Is.EqualTo(ViolationSeverity.Hard));
            Assert.That(result.Violations[0].Message, Does.Contain("Infinity"));
        }

        [Test]
        public void Evaluate_LowerIsViolationMetric_NaN_FlagsWarningNeverBlocks()
        {
            var baseline = MakeScoreBaseline(median: 80.0, sigma: 4.0);
            // NaN is never `<` the floor, so the plain lower_is_violation comparison would miss
            // it. The metric must still warn, but never block, because it has no hard gate.
            var report = MakeReport(smoothnessScore: double.NaN);

            var result = BaselineGateEvaluator.Evaluate(report, baseline, scenario: "idle-cruise");

            Assert.That(result.Outcome, Is.EqualTo(GateOutcome.WarningFlag),
                "NaN в lower_is_violation метрике — warning (нет hard gate).");
            Assert.That(result.Blocking, Is.False);
            Assert.That(result.Violations[0].Severity, Is.EqualTo(ViolationSeverity.Warning));
            Assert.That(result.Violations[0].Message, Does.Contain("NaN"));
        }

        [Test]
        public void Evaluate_LowerIsViolationMetric_NegativeInfinity_FlagsWarningNeverBlocks()
        {
            var baseline = MakeDirectionStabilityBaseline(median: 0.8, sigma: 0.05);
            // −Infinity on a lower_is_violation metric warns and never blocks. The message must
            // contain "Infinity".
            var report = MakeReport(directionStabilityScore: double.NegativeInfinity);

            var result = BaselineGateEvaluator.Evaluate(report, baseline, scenario: "idle-cruise");

            Assert.That(result.Outcome, Is.EqualTo(GateOutcome.WarningFlag),
                "Infinity в direction_stability_score — warning, никогда hard gate.");
            Assert.That(result.Blocking, Is.False);
            Assert.That(result.Violations[0].Severity, Is.EqualTo(ViolationSeverity.Warning));
            Assert.That(result.Violations[0].Message, Does.Contain("Infinity"));
        }

        // ============================================================ baseline_unavailable / partial baseline

        /// <summary>
        /// Placeholder baseline (median/hard gate max = 0.0 с '$note' «PLACEHOLDER») → Outcome =
        /// WarningFlag вместо ложного HardGateFired, Blocking остаётся false, BaselineUnavailable=true.
        /// </summary>
        [Test]
        public void Evaluate_OnPlaceholderBaseline_WarnsNotBlocks()
        {
            var path = NewTempJson("u2-baseline-placeholder-");
            // The placeholder is loaded from JSON and not built in code, because the $note string
            // must reach the evaluator through the loader's mapping.
            File.WriteAllText(path, BuildPlaceholderBaselineJson());

            var loaded = BaselineGateEvaluator.LoadOrNull(path, TextWriter.Null);
            Assert.That(loaded, Is.Not.Null);

            // jump = 9.0 при hard_gate_max=0.0 на реальном baseline был бы hard gate;
            // placeholder-baseline должен дать только предупреждение.
            var report = MakeReport(maxFrameVisualJumpM: 9.0);

            // On a real baseline, hard_gate_max 0.0 with jump 9.0 would block. The placeholder
            // $note has to override the numbers and set BaselineUnavailable without blocking.
            var result = BaselineGateEvaluator.Evaluate(report, loaded!, scenario: "idle-cruise");

            Assert.That(result.Outcome, Is.EqualTo(GateOutcome.WarningFlag),
                "Placeholder $note → WarningFlag, не spurious hard gate.");
            Assert.That(result.Blocking, Is.False);
            Assert.That(result.BaselineUnavailable, Is.True);
        }

        /// <summary>
        /// baseline_unavailable: целевой сценарий отсутствует в baseline (partial baseline) —
        /// метрика не имеет baseline entry, вместо проверки выдаётся WarningFlag и флаг
        /// baseline_unavailable; spurious hard gate от отсутствующего baseline исключён.
        /// </summary>
        [Test]
        public void Evaluate_OnPartialBaseline_MissingScenario_DoesNotBlock()
        {
            var baseline = MakeJumpBaseline(hardGateMax: 0.5, median: 0.1, sigma: 0.02);
            // 99.0 would break the 0.5 hard gate if the evaluator fell back to some other
            // scenario's entry. The result must not block, which shows the unknown scenario gets
            // no metric checks at all.
            var report = MakeReport(maxFrameVisualJumpM: 99.0);

            // Сценарий "yaw-thrust-combo" НЕ является ключом baseline.Scenarios (только idle-cruise).
            var result = BaselineGateEvaluator.Evaluate(report, baseline, scenario: "yaw-thrust-combo");

            Assert.That(result.Outcome, Is.EqualTo(GateOutcome.WarningFlag));
            Assert.That(result.Blocking, Is.False, "Отсутствующий сценарий не блокирует.");
            Assert.That(result.BaselineUnavailable, Is.True);
        }

        // ------------------------------------------------------------------ shared helpers

        /// <summary>
        /// Baseline с одной метрикой пространственного скачка в сценарии "idle-cruise".
        /// P95 = median + 2·σ.
        /// </summary>
        private static BaselineMetricsFile MakeJumpBaseline(double hardGateMax, double median, double sigma)
        {
            return new BaselineMetricsFile
            {
                ToleranceSigmaDefault = 2.0,
                Scenarios = new Dictionary<string, ScenarioBaseline>
                {
                    ["idle-cruise"] = new ScenarioBaseline
                    {
                        Metrics = new Dictionary<string, MetricBaseline>
                        {
                            ["implementation.max_frame_visual_jump_m"] = new MetricBaseline
                            {
                                Median = median,
                                P95 = median + (2.0 * sigma),
                                Sigma = sigma,
                                ToleranceSigma = 2.0,
                                HardGateMax = hardGateMax,
                                GateDirection = "higher_is_violation",
                                Note = "synthetic test baseline",
                            },
                        },
                    },
                },
            };
        }

        /// <summary>
        /// teleport_count baseline (gate_rule median_plus_one — hard gate int(median)+1).
        /// Один Entry в сценарии "idle-cruise", ключ "reconcile.teleport_count".
        /// </summary>
        private static BaselineMetricsFile MakeTeleportBaseline(double median, double sigma)
        {
            return new BaselineMetricsFile
            {
                ToleranceSigmaDefault = 2.0,
                Scenarios = new Dictionary<string, ScenarioBaseline>
                {
                    ["idle-cruise"] = new ScenarioBaseline
                    {
                        Metrics = new Dictionary<string, MetricBaseline>
                        {
                            ["reconcile.teleport_count"] = new MetricBaseline
                            {
                                Median = median,
                                P95 = median,
                                Sigma = sigma,
                                ToleranceSigma = 2.0,
                                GateRule = "median_plus_one",
                                Note = "teleport hard gate = median + 1 (integer)",
                            },
                        },
                    },
                },
            };
        }

        /// <summary>
        /// score baseline (gate_direction "lower_is_violation", без hard_gate_max —
        /// только warning inversion). Одна метрика "score.smoothness_0_100" в сценарии "idle-cruise".
        /// </summary>
        private static BaselineMetricsFile MakeScoreBaseline(double median, double sigma)
        {
            return new BaselineMetricsFile
            {
                ToleranceSigmaDefault = 2.0,
                Scenarios = new Dictionary<string, ScenarioBaseline>
                {
                    ["idle-cruise"] = new ScenarioBaseline
                    {
                        Metrics = new Dictionary<string, MetricBaseline>
                        {
                            ["score.smoothness_0_100"] = new MetricBaseline
                            {
                                Median = median,
                                P95 = median,
                                Sigma = sigma,
                                ToleranceSigma = 2.0,
                                GateDirection = "lower_is_violation",
                                Note = "score — только warning inversion",
                            },
                        },
                    },
                },
            };
        }

        /// <summary>
        /// Симметричная baseline для perceptual.intrinsic.direction_stability_score
        /// (gate_direction="lower_is_violation", БЕЗ hard_gate_max). В сценарии "idle-cruise".
        /// </summary>
        private static BaselineMetricsFile MakeDirectionStabilityBaseline(double median, double sigma)
        {
            return new BaselineMetricsFile
            {
                ToleranceSigmaDefault = 2.0,
                Scenarios = new Dictionary<string, ScenarioBaseline>
                {
                    ["idle-cruise"] = new ScenarioBaseline
                    {
                        Metrics = new Dictionary<string, MetricBaseline>
                        {
                            ["perceptual.intrinsic.direction_stability_score"] = new MetricBaseline
                            {
                                Median = median,
                                P95 = median,
                                Sigma = sigma,
                                ToleranceSigma = 2.0,
                                GateDirection = "lower_is_violation",
                                Note = "higher-is-better — нарушение при падении",
                            },
                        },
                    },
                },
            };
        }

        /// <summary>
        /// Минимальный SmoothnessReport с переопределяемыми проверяемыми метриками
        /// (скачок, число телепортов, score, direction stability); остальные блоки дефолтные.
        /// </summary>
        private static SmoothnessReport MakeReport(double maxFrameVisualJumpM = 0.0, int teleportCount = 0,
                                                   double smoothnessScore = 0.0,
                                                   double directionStabilityScore = 1.0)
        {
            return new SmoothnessReport
            {
                Scenario = "idle-cruise",
                Mode = "engine-synthetic",
                FrameCount = 240,
                SampleRateHz = 120.0,
                Implementation = new ImplementationResidual
                {
                    MaxFrameVisualJumpM = maxFrameVisualJumpM,
                },
                // Reconcile.TeleportCount — метрика с gate_rule median_plus_one (MakeTeleportBaseline).
                Reconcile = new ReconcileDiagnostics
                {
                    TeleportCount = teleportCount,
                },
                Score = new SmoothnessScore
                {
                    Smoothness0_100 = smoothnessScore,
                },
                Perceptual =
                {
                    Intrinsic =
                    {
                        DirectionStabilityScore = directionStabilityScore,
                    },
                },
            };
        }

        /// <summary>
        /// Реалистичная мини-схема с одним сценарием и одной метрикой — проверка round-trip
        /// через JsonPropertyName аннотации.
        /// </summary>
        private static string BuildRealisticBaselineJson()
        {
            return "{\n" +
                   "  \"$schema_version\": \"1.0.0\",\n" +
                   "  \"$tolerance_sigma_default\": 2.0,\n" +
                   "  \"scenarios\": {\n" +
                   "    \"idle-cruise\": {\n" +
                   "      \"metrics\": {\n" +
                   "        \"implementation.max_frame_visual_jump_m\": {\n" +
                   "          \"median\": 0.1, \"p95\": 0.14, \"sigma\": 0.02,\n" +
                   "          \"tolerance_sigma\": 2.0, \"hard_gate_max\": 0.5,\n" +
                   "          \"$gate_direction\": \"higher_is_violation\",\n" +
                   "          \"$note\": \"operator-collected\"\n" +
                   "        }\n" +
                   "      }\n" +
                   "    }\n" +
                   "  }\n" +
                   "}\n";
        }

        /// <summary>
        /// Placeholder baseline: <c>$note</c> начинается со слова «PLACEHOLDER», все значения нулевые.
        /// </summary>
        private static string BuildPlaceholderBaselineJson()
        {
            return "{\n" +
                   "  \"$schema_version\": \"1.0.0\",\n" +
                   "  \"$tolerance_sigma_default\": 2.0,\n" +
                   "  \"scenarios\": {\n" +
                   "    \"idle-cruise\": {\n" +
                   "      \"metrics\": {\n" +
                   "        \"implementation.max_frame_visual_jump_m\": {\n" +
                   "          \"median\": 0.0, \"p95\": 0.0, \"sigma\": 0.0,\n" +
                   "          \"tolerance_sigma\": 2.0, \"hard_gate_max\": 0.0,\n" +
                   "          \"$gate_direction\": \"higher_is_violation\",\n" +
                   "          \"$note\": \"PLACEHOLDER — operator overwrites in pipeline Step 9\"\n" +
                   "        }\n" +
                   "      }\n" +
                   "    }\n" +
                   "  }\n" +
                   "}\n";
        }

        private string NewTempJson(string prefix)
        {
            // GetRandomFileName keeps parallel or repeated runs from colliding. The path is
            // recorded before the file exists, so TearDown deletes whatever a test actually wrote.
            var path = Path.Combine(Path.GetTempPath(), prefix + Path.GetRandomFileName() + ".json");
            _tempPaths.Add(path);
            return path;
        }
    }
}
