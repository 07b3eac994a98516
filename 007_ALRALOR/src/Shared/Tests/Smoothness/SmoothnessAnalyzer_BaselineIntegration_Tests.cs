/*
 * These NUnit tests check the analyzer's command-line options, the baseline resolver, the
 * aggregate runner and the gate evaluator. They use synthetic frame and event CSV files written to
 * unique temp paths. Generator helpers produce an ideal straight-line replay, a zig-zag "jerky"
 * track and continuing shards, and the writers emit them in the column layout the analyzer reads.
 * RunSingleCli and RunSingleAnalysis reproduce the single-run flow: parse and validate, resolve
 * the baseline, analyze, then gate against baseline metrics JSON when one was resolved. Each test
 * deletes its temp files in a finally block, so a failed run leaves nothing behind for a later run
 * to pick up.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using NUnit.Framework;
using ALRALOR.Shared.Smoothness;
using ALRALOR.Tools.AnalyzerCli;

namespace ALRALOR.Shared.Tests.Smoothness
{
    /// <summary>
    /// PR-4 integration-тесты. Покрывают:
    ///   (а) CLI-валидацию новых флагов (--aggregate/--baseline/--tolerance-sigma/
    ///       --hard-gate-multiplier/--export-canonical-csv и обратная совместимость
    ///       роли --scenario как JSON-метки);
    ///   (б) backward compatibility: legacy CSV как --baseline продолжает высчитывать
    ///       `smoothness-report.json :: perceptual.reference_relative.
    ///       visual_vs_baseline_trajectory_p95_m` (контракт до PR-4);
    ///   (в) aggregate-ветка: hard-gate vs warning-flag vs no-gate;
    ///   (г) canonical CSV export: per-scenario reference-trajectory валиден для
    ///       следующего baseline-сравнения;
    ///   (д) устойчивость к malformed / partial / CRLF CSV.
    /// </summary>
    [TestFixture]
    public class SmoothnessAnalyzer_BaselineIntegration_Tests
    {
        /// <summary>
        /// Every number written to or parsed from test files goes through the invariant culture.
        /// "R" output then always uses '.' as the decimal separator, whatever the machine locale
        /// is. A locale that writes ',' as the decimal separator would split one value into two CSV
        /// columns and shift every later field.
        /// </summary>
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
        /// <summary>
        /// Twenty columns in exactly the order WriteFramesCsv formats them: time, seventeen float
        /// columns (visual, expected_hermite, predicted, input_only), then the segment-mode string
        /// and the queue length. WriteRunDirWithNonFiniteFrame builds a row by hand against this
        /// same count, so adding a column here means changing that helper too.
        /// </summary>
        private const string FramesHeader =
            "time_ms,visual_pos_x,visual_pos_y,visual_rot_rad,visual_vel_x,visual_vel_y," +
            "expected_hermite_pos_x,expected_hermite_pos_y,expected_hermite_vel_x,expected_hermite_vel_y," +
            "predicted_pos_x,predicted_pos_y,predicted_vel_x,predicted_vel_y," +
            "input_only_pos_x,input_only_pos_y,input_only_vel_x,input_only_vel_y," +
            "render_segment_mode,input_queue_len";
        /// <summary>
        /// Six event columns matching the format string in WriteEventsCsv. Every call in this file
        /// passes an empty event list, so events.csv only ever holds this header line.
        /// </summary>
        private const string EventsHeader =
            "time_ms,event_kind,pre_reconcile_error_m,anti_reversal_clamped,teleport_snap,correction_debt_m_after_event";

        // ------------------------------------------------------------------
        //  (а) CLI argument validation
        // ------------------------------------------------------------------

        [Test]
        public void ParseArgs_AggregateFlag_SetsAggregateTrue()
        {
            // Value flags take the token that follows them. The test checks that the strings "1.5"
            // and "4.0" come back as the doubles 1.5 and 4.0 and that the bare --aggregate switch
            // sets a boolean. Validate returning null is the success signal used throughout the
            // file; any string means an error.
            var o = AnalyzerCliOptions.ParseArgs(new[]
                { "--input", "raw-root", "--aggregate", "--tolerance-sigma", "1.5", "--hard-gate-multiplier", "4.0" });
            Assert.That(o.Aggregate, Is.True);
            Assert.That(o.Input, Is.EqualTo("raw-root"));
            Assert.That(o.ToleranceSigma, Is.EqualTo(1.5));
            Assert.That(o.HardGateMultiplier, Is.EqualTo(4.0));
            Assert.That(o.Validate(), Is.Null, "Валидная --aggregate-конфигурация.");
        }

        /// <summary>
        /// Pins the defaults that the aggregate tests rely on whenever they omit --tolerance-sigma
        /// or --hard-gate-multiplier.
        /// </summary>
        [Test]
        public void ParseArgs_Defaults_ToleranceSigmaTwoHardGateMultiplierFive()
        {
            // Only --input is given, so all three checked values come from the option defaults
            // rather than from parsing.
            var o = AnalyzerCliOptions.ParseArgs(new[] { "--input", "x" });
            Assert.That(o.ToleranceSigma, Is.EqualTo(2.0),
                "tolerance-sigma default 2.0.");
            Assert.That(o.HardGateMultiplier, Is.EqualTo(5.0),
                "hard-gate-multiplier default 5.0.");
            Assert.That(o.Aggregate, Is.False);
        }

        /// <summary>
        /// ParseArgs stores the baseline path as given and does not touch the file system;
        /// "ref/idle-cruise.csv" does not exist and parsing still succeeds. Classifying the path is
        /// left to BaselineResolver.
        /// </summary>
        [Test]
        public void ParseArgs_BaselinePath_IsParsed()
        {
            var o = AnalyzerCliOptions.ParseArgs(new[] { "--input", "session", "--baseline", "ref/idle-cruise.csv" });
            Assert.That(o.BaselinePath, Is.EqualTo("ref/idle-cruise.csv"));
        }

        [Test]
        public void ParseArgs_ExportCanonicalCsv_IsParsed()
        {
            // The export directory is stored verbatim. It is only valid together with --aggregate,
            // as the conflict test further down shows.
            var o = AnalyzerCliOptions.ParseArgs(new[]
                { "--input", "root", "--aggregate", "--export-canonical-csv", "out/traj" });
            Assert.That(o.ExportCanonicalCsvDir, Is.EqualTo("out/traj"));
            Assert.That(o.Validate(), Is.Null,
                "--export-canonical-csv вместе с --aggregate — валидно.");
        }

        [Test]
        public void ParseArgs_FlagMissingValue_ThrowsActionableException()
        {
            // A value flag at the very end of the arguments has nothing to consume. ParseArgs
            // itself throws ArgumentException here instead of leaving it to Validate. The message
            // must name the flag and contain the wording about a missing value, so the user knows
            // which argument to complete.
            var ex = Assert.Throws<ArgumentException>(() => AnalyzerCliOptions.ParseArgs(
                new[] { "--input", "x", "--tolerance-sigma" }));
            Assert.That(ex!.Message, Does.Contain("--tolerance-sigma"),
                "Сообщение об ошибке называет проблемный флаг.");
            Assert.That(ex.Message, Does.Contain("значение"));
        }

        [Test]
        public void ParseArgs_NonNumericFloatArg_ThrowsActionableException()
        {
            // "abc" cannot be parsed as a number, so parsing fails at once. The message must name
            // the offending flag and use the wording about a numeric value.
            var ex = Assert.Throws<ArgumentException>(() => AnalyzerCliOptions.ParseArgs(
                new[] { "--input", "x", "--hard-gate-multiplier", "abc" }));
            Assert.That(ex!.Message, Does.Contain("--hard-gate-multiplier"));
            Assert.That(ex.Message, Does.Contain("числовое"));
        }

        [Test]
        public void ParseArgs_UnknownArg_ThrowsActionableException()
        {
            // Unknown tokens are rejected while parsing, and the message echoes the unrecognised
            // token back.
            var ex = Assert.Throws<ArgumentException>(() => AnalyzerCliOptions.ParseArgs(
                new[] { "--input", "x", "--bogus" }));
            Assert.That(ex!.Message, Does.Contain("--bogus"));
        }

        [Test]
        public void Validate_ExportCanonicalCsvWithoutAggregate_ReturnsConflictError()
        {
            // Each flag is valid on its own, so parsing succeeds. Only Validate detects the
            // conflicting combination. Malformed tokens fail in ParseArgs, while conflicts between
            // options show up in Validate's return value.
            var o = AnalyzerCliOptions.ParseArgs(new[]
                { "--input", "session", "--export-canonical-csv", "out/traj" });
            string? error = o.Validate();
            Assert.That(error, Is.Not.Null, "Ожидается conflict error.");
            Assert.That(error, Does.Contain("--export-canonical-csv"));
            Assert.That(error, Does.Contain("--aggregate"),
                "Сообщение объясняет, что нужен --aggregate.");
        }

        [Test]
        public void Validate_MissingInput_ReturnsError()
        {
            // An empty argument array parses without throwing; the missing --input is reported
            // only by Validate.
            var o = AnalyzerCliOptions.ParseArgs(Array.Empty<string>());
            Assert.That(o.Validate(), Does.Contain("--input"));
        }

        [Test]
        public void Validate_NoBaselineNoScenario_PassesValidation_SingleRun()
        {
            // ScenarioExplicit records whether --scenario was actually passed, while Scenario
            // falls back to the label "unknown". RunSingleCli decides the exit-2 case from the
            // flag, not from the label's value.
            var o = AnalyzerCliOptions.ParseArgs(new[] { "--input", "session" });
            Assert.That(o.ScenarioExplicit, Is.False);
            Assert.That(o.Scenario, Is.EqualTo("unknown"),
                "Default scenario для JSON-поля.");
            Assert.That(o.Validate(), Is.Null,
                "Single-run без --baseline не требует --scenario.");
        }

        // ------------------------------------------------------------------
        //  (а.2) --baseline без --scenario. Resolver для CSV baseline не требует
        //        --scenario — это сохраняет backwards-compat к PR-3-workflow
        //        (CSV `--baseline`). Для metrics-JSON baseline без --scenario —
        //        exit 2 (см. RunSingle_MetricsJsonBaselineWithoutScenario_ReturnsExitCodeTwo).
        // ------------------------------------------------------------------
        [Test]
        public void Validate_BaselineWithoutScenario_StaticValidatePasses()
        {
            // Статическая Validate() не знает тип baseline до файлового чтения.
            var o = AnalyzerCliOptions.ParseArgs(new[]
                { "--input", "session", "--baseline", "baselines/2026-05-14" });
            // No --scenario token appears, so the explicit flag is false. Validate still accepts
            // the configuration, because it cannot tell a CSV baseline from a metrics JSON
            // baseline without reading the path.
            Assert.That(o.ScenarioExplicit, Is.False, "--scenario не передан явно.");
            Assert.That(o.Validate(), Is.Null,
                "Статический Validate() не отвергает --baseline без --scenario (тип baseline неизвестен без ФС).");
        }

        [Test]
        public void RunSingle_MetricsJsonBaselineWithoutScenario_ReturnsExitCodeTwo()
        {
            // MakeTempCsv only builds a unique path and creates nothing. Swapping the extension
            // gives a unique .json path for the metrics baseline.
            string root = MakeTempDir("u2-gate-json-noscenario-");
            string baselinePath = MakeTempCsv("u2-gate-json-").Replace(".csv", ".json");
            try
            {
                // 60 ideal frames at 120 Hz are half a second of straight-line motion, enough for
                // the analyzer to produce a report.
                WriteSessionDir(root, GenerateIdealReplay(60, 120));
                // A jerk limit of 1e9 cannot be exceeded, so a non-zero exit here can only come
                // from the missing-scenario rule.
                File.WriteAllText(baselinePath, BuildBaselineJson("idle-cruise",
                    isPlaceholder: false, jerkHardGateMax: 1e9));

                // The resolver returns a metrics JSON path and ScenarioExplicit is false, so
                // RunSingleCli returns 2 before any analysis runs.
                int exitCode = RunSingleCli(new[] { "--input", root, "--baseline", baselinePath });
                Assert.That(exitCode, Is.EqualTo(2),
                    "metrics JSON baseline без --scenario → exit code 2.");
            }
            finally
            {
                SafeDelete(root);
                SafeDelete(baselinePath);
            }
        }

        [Test]
        public void RunSingle_SnapshotDirBaselineWithoutScenario_ReturnsExitCodeTwo()
        {
            string root = MakeTempDir("u2-gate-dir-noscenario-");
            string baselineDir = MakeTempDir("u2-gate-baseline-dir-");
            try
            {
                WriteSessionDir(root, GenerateIdealReplay(60, 120));
                // A directory baseline resolves to the baseline-metrics.json inside it, so the
                // same missing-scenario rule applies as for a direct JSON file.
                File.WriteAllText(Path.Combine(baselineDir, "baseline-metrics.json"),
                    BuildBaselineJson("idle-cruise", isPlaceholder: false, jerkHardGateMax: 1e9));
                int exitCode = RunSingleCli(new[] { "--input", root, "--baseline", baselineDir });
                Assert.That(exitCode, Is.EqualTo(2),
                    "snapshot-директория baseline без --scenario → exit code 2.");
            }
            finally
            {
                SafeDelete(root);
                SafeDelete(baselineDir);
            }
        }

        [Test]
        public void RunSingle_CsvBaselineWithoutScenario_Succeeds()
        {
            // CSV `--baseline` без --scenario ведёт как до PR-4 (reference_relative метрика
            // считается; gates не активированы без per-scenario baseline-metrics.json).
            // Это сохраняет backwards-compat для workflow, который не использует
            // metrics-JSON baseline.
            string root = MakeTempDir("u2-csv-noscenario-");
            string csvPath = MakeTempCsv("u2-csv-baseline-");
            try
            {
                var frames = GenerateIdealReplay(50, 120);
                WriteSessionDir(root, frames);
                // The reference trajectory is the same frames shifted 1 m along X. The resolver
                // yields only a CSV path and no metrics JSON, so the scenario check and gate
                // evaluation are both skipped and the run ends with exit 0.
                WriteReferenceTrajectory(csvPath, frames, 1.0f, 0f);
                int exitCode = RunSingleCli(new[] { "--input", root, "--baseline", csvPath });
                Assert.That(exitCode, Is.EqualTo(0),
                    "legacy CSV baseline без --scenario работает (PR-3 workflow).");
            }
            finally
            {
                SafeDelete(root);
                SafeDelete(csvPath);
            }
        }

        [Test]
        public void RunSingle_MetricsJsonBaselineWithScenario_Succeeds()
        {
            string root = MakeTempDir("u2-gate-json-ok-");
            string baselinePath = MakeTempCsv("u2-gate-json-ok-").Replace(".csv", ".json");
            try
            {
                WriteSessionDir(root, GenerateIdealReplay(120, 120));
                File.WriteAllText(baselinePath, BuildBaselineJson("idle-cruise",
                    isPlaceholder: false, jerkHardGateMax: 1e9));
                // The explicit scenario matches the single key in the synthetic JSON, so gates are
                // evaluated. The test expects none of them to block on an ideal replay.
                int exitCode = RunSingleCli(new[]
                    { "--input", root, "--baseline", baselinePath, "--scenario", "idle-cruise" });
                Assert.That(exitCode, Is.EqualTo(0),
                    "metrics JSON baseline + --scenario → ворота активны, exit 0.");
            }
            finally
            {
                SafeDelete(root);
                SafeDelete(baselinePath);
            }
        }

        [Test]
        public void RunSingle_MetricsJsonBaselineWithExplicitUnknownScenario_Succeeds()
        {
            // Явный `--scenario unknown` достаточен (сценарий указан явно),
            // даже если --baseline указывает на per-scenario metrics JSON.
            string root = MakeTempDir("u2-gate-json-unknown-");
            string baselinePath = MakeTempCsv("u2-gate-json-unknown-").Replace(".csv", ".json");
            try
            {
                WriteSessionDir(root, GenerateIdealReplay(120, 120));
                File.WriteAllText(baselinePath, BuildBaselineJson("idle-cruise",
                    isPlaceholder: false, jerkHardGateMax: 1e9));
                // Passing "unknown" explicitly sets ScenarioExplicit, which satisfies the rule
                // even though the JSON only defines idle-cruise. The expected exit 0 means
                // evaluating a scenario that is missing from the file does not block.
                int exitCode = RunSingleCli(new[]
                    { "--input", root, "--baseline", baselinePath, "--scenario", "unknown" });
                Assert.That(exitCode, Is.EqualTo(0),
                    "Явный --scenario (даже 'unknown') снимает требование — не exit 2.");
            }
            finally
            {
                SafeDelete(root);
                SafeDelete(baselinePath);
            }
        }

        [Test]
        public void Aggregate_WithFewerThanThreeRuns_ReturnsExitCodeTwoWithActionableError()
        {
            string root = MakeTempDir("u2-agg-tooFew-");
            try
            {
                // Only two runs exist for the scenario, one fewer than the minimum. Other tests
                // show that output scenario keys come from the directory name part before
                // "-run-NN".
                CreateRunDir(root, "idle-cruise-run-01");
                CreateRunDir(root, "idle-cruise-run-02");
                var o = AnalyzerCliOptions.ParseArgs(new[] { "--input", root, "--aggregate" });
                // Run takes the input root, the output file path, the parsed options, an export
                // directory (null disables canonical CSV export) and a log writer. TextWriter.Null
                // discards the log. The result carries ExitCode and ErrorMessage.
                var result = AggregateRunner.Run(
                    root, Path.Combine(root, "baseline-metrics.json"), o, null, TextWriter.Null);
                Assert.That(result.ExitCode, Is.EqualTo(2), "Должен быть exit code 2.");
                Assert.That(result.ErrorMessage, Is.Not.Null);
                Assert.That(result.ErrorMessage, Does.Contain("idle-cruise"));
                // The error must name the scenario and the required minimum of three runs, so the
                // user knows how many more recordings to add.
                Assert.That(result.ErrorMessage, Does.Contain("3"),
                    "Actionable error называет требуемый минимум прогонов.");
            }
            finally { SafeDelete(root); }
        }

        // ---------------------------------------------------------------
        //  (а.3) Aggregate: frame-данные обязательны (PR-5).
        // ---------------------------------------------------------------

        [Test]
        public void Aggregate_RunDirWithoutFramesFile_ReturnsExitCodeTwoWithActionableError()
        {
            string root = MakeTempDir("u2-agg-noframesfile-");
            string outputPath = Path.Combine(root, "baseline-metrics.json");
            try
            {
                // badDir keeps the first run directory. All three runs lack frames, and the test
                // expects the message to name run-01 specifically.
                string badDir = "";
                for (int i = 1; i <= 3; i++)
                {
                    string dir = Path.Combine(root, $"idle-cruise-run-{i:D2}");
                    Directory.CreateDirectory(dir);
                    // Только events.csv — ни одного frames*.csv.
                    WriteEventsCsv(Path.Combine(dir, "events.csv"), new List<EventSample>());
                    // Each directory gets only a header-only events.csv, so no frames*.csv file
                    // exists anywhere under the root.
                    if (i == 1) badDir = dir;
                }
                var o = AnalyzerCliOptions.ParseArgs(new[] { "--input", root, "--aggregate" });
                var result = AggregateRunner.Run(root, outputPath, o, null, TextWriter.Null);
                Assert.That(result.ExitCode, Is.EqualTo(2),
                    "Run-директория без frames*.csv → exit code 2 уже на агрегации.");
                Assert.That(result.ErrorMessage, Is.Not.Null);
                Assert.That(result.ErrorMessage, Does.Contain(badDir),
                    "Actionable error называет конкретную проблемную директорию.");
                Assert.That(result.ErrorMessage, Does.Contain("frames"),
                    "Сообщение объясняет, что отсутствуют frames-файлы.");
                // Failing validation must not leave a partial baseline-metrics.json that a later
                // comparison could load.
                Assert.That(File.Exists(outputPath), Is.False,
                    "baseline-metrics.json НЕ должен быть записан при actionable error.");
            }
            finally { SafeDelete(root); }
        }

        // ---------------------------------------------------------------
        //  (а.4) Aggregate: non-finite metric — actionable error, exit 2.
        // ---------------------------------------------------------------

        [Test]
        public void Aggregate_RunWithNaNMetric_ReturnsExitCodeTwoWithActionableError()
        {
            string root = MakeTempDir("u2-agg-nanmetric-");
            string outputPath = Path.Combine(root, "baseline-metrics.json");
            try
            {
                CreateRunDir(root, "idle-cruise-run-01");
                CreateRunDir(root, "idle-cruise-run-02");
                string badDir = Path.Combine(root, "idle-cruise-run-03");
                // Runs 01 and 02 are healthy, so the three-run minimum is met. The failure can
                // then only come from the non-finite check on run 03.
                WriteRunDirWithNonFiniteFrame(badDir, "NaN");

                var o = AnalyzerCliOptions.ParseArgs(new[] { "--input", root, "--aggregate" });
                var result = AggregateRunner.Run(root, outputPath, o, null, TextWriter.Null);
                Assert.That(result.ExitCode, Is.EqualTo(2),
                    "Прогон с NaN-метрикой → exit code 2 уже на агрегации.");
                Assert.That(result.ErrorMessage, Is.Not.Null);
                Assert.That(result.ErrorMessage, Does.Contain(badDir),
                    "Actionable error называет конкретный проблемный прогон.");
                Assert.That(result.ErrorMessage, Does.Contain("NaN"),
                    "Сообщение называет вид не-конечного значения (NaN).");
                // Expects the wording that introduces a quoted metric name, so the user can see
                // which metric went non-finite.
                Assert.That(result.ErrorMessage, Does.Contain("метрики '"),
                    "Сообщение называет проблемную метрику.");
                Assert.That(File.Exists(outputPath), Is.False,
                    "baseline-metrics.json НЕ должен быть записан при actionable error.");
            }
            finally { SafeDelete(root); }
        }

        [Test]
        public void Aggregate_RunWithInfinityMetric_ReturnsExitCodeTwoWithActionableError()
        {
            string root = MakeTempDir("u2-agg-infmetric-");
            string outputPath = Path.Combine(root, "baseline-metrics.json");
            try
            {
                CreateRunDir(root, "idle-cruise-run-01");
                CreateRunDir(root, "idle-cruise-run-02");
                string badDir = Path.Combine(root, "idle-cruise-run-03");
                // Same layout as the NaN case, but the appended row carries the positive infinity
                // token instead.
                WriteRunDirWithNonFiniteFrame(badDir, "Infinity");

                var o = AnalyzerCliOptions.ParseArgs(new[] { "--input", root, "--aggregate" });
                var result = AggregateRunner.Run(root, outputPath, o, null, TextWriter.Null);
                Assert.That(result.ExitCode, Is.EqualTo(2),
                    "Прогон с Infinity-метрикой → exit code 2 уже на агрегации.");
                Assert.That(result.ErrorMessage, Is.Not.Null);
                Assert.That(result.ErrorMessage, Does.Contain(badDir),
                    "Actionable error называет конкретный проблемный прогон.");
                Assert.That(result.ErrorMessage, Does.Contain("Infinity"),
                    "Сообщение называет вид не-конечного значения (Infinity).");
                Assert.That(File.Exists(outputPath), Is.False,
                    "baseline-metrics.json НЕ должен быть записан при actionable error.");
            }
            finally { SafeDelete(root); }
        }

        [Test]
        public void Aggregate_AllRunsFinite_StillSucceeds_NonFiniteGuardRegression()
        {
            string root = MakeTempDir("u2-agg-finiteok-");
            string outputPath = Path.Combine(root, "baseline-metrics.json");
            try
            {
                // Control case for the non-finite guard: three identical healthy runs must still
                // aggregate and write the file.
                for (int i = 1; i <= 3; i++)
                {
                    CreateRunDir(root, $"idle-cruise-run-{i:D2}");
                }
                var o = AnalyzerCliOptions.ParseArgs(new[] { "--input", root, "--aggregate" });
                var result = AggregateRunner.Run(root, outputPath, o, null, TextWriter.Null);
                // ErrorMessage doubles as the assertion message, so an unexpected failure prints
                // the runner's own reason; "ok" stands in when it is null.
                Assert.That(result.ExitCode, Is.EqualTo(0), result.ErrorMessage ?? "ok");
                Assert.That(File.Exists(outputPath), Is.True,
                    "Все прогоны конечны → baseline-metrics.json записан.");
            }
            finally { SafeDelete(root); }
        }

        // ---------------------------------------------------------------
        //  (а.5) Aggregate + --export-canonical-csv: frame-данные обязательны (PR-5).
        // ---------------------------------------------------------------

        [Test]
        public void Aggregate_ExportCanonicalCsv_RunDirWithoutFramesCsv_ReturnsActionableError()
        {
            string root = MakeTempDir("u2-agg-noframes-");
            string outputPath = Path.Combine(root, "baseline-metrics.json");
            string refDir = Path.Combine(root, "reference-trajectories");
            try
            {
                // Три прогона, в которых frames.csv содержит только заголовок — без frame-данных.
                for (int i = 1; i <= 3; i++)
                {
                    string dir = Path.Combine(root, $"idle-cruise-run-{i:D2}");
                    Directory.CreateDirectory(dir);
                    // Unlike the missing-file test above, frames.csv exists here but holds only
                    // the header with its newline and no sample rows.
                    File.WriteAllText(Path.Combine(dir, "frames.csv"),
                        "time_ms,visual_pos_x,visual_pos_y,visual_rot_rad,visual_vel_x,visual_vel_y," +
                        "expected_hermite_pos_x,expected_hermite_pos_y,expected_hermite_vel_x,expected_hermite_vel_y," +
                        "predicted_pos_x,predicted_pos_y,predicted_vel_x,predicted_vel_y," +
                        "input_only_pos_x,input_only_pos_y,input_only_vel_x,input_only_vel_y," +
                        "render_segment_mode,input_queue_len\n");
                    WriteEventsCsv(Path.Combine(dir, "events.csv"), new List<EventSample>());
                }
                // The export directory is passed twice: inside the parsed options, where Validate
                // accepts it together with --aggregate, and as Run's explicit export argument.
                var o = AnalyzerCliOptions.ParseArgs(new[] { "--input", root, "--aggregate", "--export-canonical-csv", refDir });
                var result = AggregateRunner.Run(root, outputPath, o, refDir, TextWriter.Null);
                Assert.That(result.ExitCode, Is.EqualTo(2),
                    "Прогоны без frame-данных → exit code 2 на canonical CSV export.");
                Assert.That(result.ErrorMessage, Is.Not.Null);
                Assert.That(result.ErrorMessage, Does.Contain("idle-cruise"),
                    "Actionable error называет проблемный сценарий.");
            }
            finally { SafeDelete(root); }
        }

        [Test]
        public void Analyze_WithBaselinePath_PopulatesVisualVsBaselineP95()
        {
            string framesPath = MakeTempCsv("u2-bi-frames-");
            string eventsPath = MakeTempCsv("u2-bi-events-");
            string baselinePath = MakeTempCsv("u2-bi-baseline-");
            try
            {
                // 50 frames at 120 Hz cover x from 0 to about 0.408 m along a straight line.
                var frames = GenerateIdealReplay(frameCount: 50, sampleRateHz: 120.0);
                WriteFramesCsv(framesPath, frames);
                WriteEventsCsv(eventsPath, new List<EventSample>());
                // Every reference point equals the visual point plus (1.0, 0). The per-sample
                // distance is therefore 1.0 m up to float rounding, and the p95 of fifty values of
                // 1.0 is 1.0, inside the 1e-3 tolerance.
                WriteReferenceTrajectory(baselinePath, frames, offsetX: 1.0f, offsetY: 0f);

                var opts = new SmoothnessAnalyzerOptions
                {
                    Scenario = "idle-cruise",
                    ReferenceTrajectoryPath = baselinePath
                };
                // AnalyzeFiles takes the frames file, the events file and the options. The
                // reference path travels in the options rather than as an argument.
                var report = SmoothnessAnalyzer.AnalyzeFiles(framesPath, eventsPath, opts);
                Assert.That(report.Perceptual.ReferenceRelative.VisualVsBaselineTrajectoryP95M, Is.Not.Null,
                    "При заданном --baseline метрика должна быть посчитана.");
                Assert.That(report.Perceptual.ReferenceRelative.VisualVsBaselineTrajectoryP95M!.Value,
                    Is.EqualTo(1.0).Within(1e-3), "Сдвиг reference на 1.0 м → p95 расхождения ≈ 1.0.");
            }
            finally
            {
                SafeDelete(framesPath);
                SafeDelete(eventsPath);
                SafeDelete(baselinePath);
            }
        }

        [Test]
        public void Analyze_WithMissingBaselinePath_LeavesVisualVsBaselineNull()
        {
            string framesPath = MakeTempCsv("u2-bi-frames-");
            string eventsPath = MakeTempCsv("u2-bi-events-");
            try
            {
                var frames = GenerateIdealReplay(50, 120.0);
                WriteFramesCsv(framesPath, frames);
                WriteEventsCsv(eventsPath, new List<EventSample>());
                var opts = new SmoothnessAnalyzerOptions
                {
                    Scenario = "idle-cruise",
                    ReferenceTrajectoryPath = Path.Combine(
                        Path.GetTempPath(), "u2-nonexistent-" + Guid.NewGuid().ToString("N") + ".csv")
                };
                var report = SmoothnessAnalyzer.AnalyzeFiles(framesPath, eventsPath, opts);
                Assert.That(report.Perceptual.ReferenceRelative.VisualVsBaselineTrajectoryP95M, Is.Null,
                    "Отсутствующий baseline → метрика null, без блокировки.");
            }
            finally
            {
                SafeDelete(framesPath);
                SafeDelete(eventsPath);
            }
        }

        [Test]
        public void Analyze_WithMalformedBaselineCSV_ThrowsActionableException()
        {
            string framesPath = MakeTempCsv("u2-bi-frames-");
            string eventsPath = MakeTempCsv("u2-bi-events-");
            string baselinePath = MakeTempCsv("u2-bi-badbaseline-");
            try
            {
                WriteFramesCsv(framesPath, GenerateIdealReplay(50, 120.0));
                WriteEventsCsv(eventsPath, new List<EventSample>());
                // The header is valid but the second field of the data row is not a number. The
                // FormatException is expected to reach the caller unchanged.
                File.WriteAllText(baselinePath, "visual_pos_x,visual_pos_y\n1.0,not-a-number\n");
                var opts = new SmoothnessAnalyzerOptions
                {
                    Scenario = "idle-cruise",
                    ReferenceTrajectoryPath = baselinePath
                };
                // Невалидное значение в reference CSV бросает FormatException:
                // loader не "молча устойчив", он требует валидный CSV.
                Assert.Throws<FormatException>(() =>
                    SmoothnessAnalyzer.AnalyzeFiles(framesPath, eventsPath, opts),
                    "Malformed reference CSV должен бросать парсинг-исключение.");
            }
            finally
            {
                SafeDelete(framesPath);
                SafeDelete(eventsPath);
                SafeDelete(baselinePath);
            }
        }

        [Test]
        public void Analyze_WithPartialBaselineCSV_TruncatesToMinLength()
        {
            string framesPath = MakeTempCsv("u2-bi-frames-");
            string eventsPath = MakeTempCsv("u2-bi-events-");
            string baselinePath = MakeTempCsv("u2-bi-partial-");
            try
            {
                var frames = GenerateIdealReplay(100, 120.0);
                WriteFramesCsv(framesPath, frames);
                WriteEventsCsv(eventsPath, new List<EventSample>());
                // baseline короче run'а — analyzer обрезает по меньшей длине, не падает.
                var partial = frames.GetRange(0, 30);
                WriteReferenceTrajectory(baselinePath, partial, offsetX: 2.0f, offsetY: 0f);
                var opts = new SmoothnessAnalyzerOptions
                {
                    Scenario = "idle-cruise",
                    ReferenceTrajectoryPath = baselinePath
                };
                var report = SmoothnessAnalyzer.AnalyzeFiles(framesPath, eventsPath, opts);
                Assert.That(report.Perceptual.ReferenceRelative.VisualVsBaselineTrajectoryP95M, Is.Not.Null,
                    "Partial baseline обрабатывается, не падает.");
                Assert.That(report.Perceptual.ReferenceRelative.VisualVsBaselineTrajectoryP95M!.Value,
                    Is.EqualTo(2.0).Within(1e-3), "p95 считается по первым 30 samples (сдвиг 2.0 м).");
            }
            finally
            {
                SafeDelete(framesPath);
                SafeDelete(eventsPath);
                SafeDelete(baselinePath);
            }
        }

        [Test]
        public void Analyze_WithCrlfReferenceCsv_ParsesCorrectly()
        {
            string framesPath = MakeTempCsv("u2-bi-frames-");
            string eventsPath = MakeTempCsv("u2-bi-events-");
            string baselinePath = MakeTempCsv("u2-bi-crlf-");
            try
            {
                var frames = GenerateIdealReplay(50, 120.0);
                WriteFramesCsv(framesPath, frames);
                WriteEventsCsv(eventsPath, new List<EventSample>());
                var sb = new StringBuilder();
                // Header and every row end in an explicit CRLF. This differs from
                // WriteReferenceTrajectory, whose WriteLine uses the platform newline.
                sb.Append("visual_pos_x,visual_pos_y\r\n");
                foreach (var f in frames)
                {
                    // Only X is shifted by +3.0 and Y is copied, so each pair is exactly 3.0 m
                    // apart.
                    sb.Append((f.VisualPosX + 3.0f).ToString("R", Invariant));
                    sb.Append(',');
                    sb.Append(f.VisualPosY.ToString("R", Invariant));
                    sb.Append("\r\n");
                }
                File.WriteAllText(baselinePath, sb.ToString());
                var opts = new SmoothnessAnalyzerOptions
                {
                    Scenario = "idle-cruise",
                    ReferenceTrajectoryPath = baselinePath
                };
                var report = SmoothnessAnalyzer.AnalyzeFiles(framesPath, eventsPath, opts);
                Assert.That(report.Perceptual.ReferenceRelative.VisualVsBaselineTrajectoryP95M, Is.Not.Null,
                    "CRLF reference CSV должен парситься.");
                // Сдвиг baseline на +3.0 м по visual_pos_x даёт p95 ≈ 3.0; если бы \r
                // попадал в числовой токен, сдвиг не распознался бы точно.
                Assert.That(report.Perceptual.ReferenceRelative.VisualVsBaselineTrajectoryP95M!.Value,
                    Is.EqualTo(3.0).Within(1e-3),
                    "\\r\\n не должен попадать в числовое поле — сдвиг 3.0 м распознан точно.");
            }
            finally
            {
                SafeDelete(framesPath);
                SafeDelete(eventsPath);
                SafeDelete(baselinePath);
            }
        }

        [Test]
        public void Aggregate_WithThreeRunsPerScenario_WritesBaselineMetricsJson()
        {
            string root = MakeTempDir("u2-agg-ok-");
            string outputPath = Path.Combine(root, "baseline-metrics.json");
            try
            {
                for (int i = 1; i <= 3; i++)
                {
                    CreateRunDir(root, $"idle-cruise-run-{i:D2}");
                    // Two scenarios with three runs each sit side by side in one root; both must
                    // come out as separate scenario keys.
                    CreateRunDir(root, $"yaw-thrust-combo-run-{i:D2}");
                }
                var o = AnalyzerCliOptions.ParseArgs(new[]
                    { "--input", root, "--aggregate", "--tolerance-sigma", "2.0", "--hard-gate-multiplier", "5.0" });
                var result = AggregateRunner.Run(root, outputPath, o, null, TextWriter.Null);
                Assert.That(result.ExitCode, Is.EqualTo(0), result.ErrorMessage ?? "ok");
                Assert.That(File.Exists(outputPath), Is.True, "baseline-metrics.json создан.");
                string json = File.ReadAllText(outputPath);
                // These are plain substring checks on the JSON text. The
                // "$tolerance_sigma_default" check depends on the serializer writing one space
                // after the colon and printing 2.0 with a decimal point.
                Assert.That(json, Does.Contain("\"idle-cruise\""));
                Assert.That(json, Does.Contain("\"yaw-thrust-combo\""));
                Assert.That(json, Does.Contain("\"hard_gate_max\""));
                Assert.That(json, Does.Contain("higher_is_violation"));
                // PR-4.2 Этап C: несимметричные правила $gate_rule / $gate_direction.
                Assert.That(json, Does.Contain("median_plus_one"));
                Assert.That(json, Does.Contain("lower_is_violation"));
                Assert.That(json, Does.Contain("\"$tolerance_sigma_default\": 2.0"));
            }
            finally
            {
                SafeDelete(root);
            }
        }

        [Test]
        public void Aggregate_TeleportCountAndScore_HaveNoHardGateMax()
        {
            // PR-4.2 Этап C: teleport_count гейтится правилом $gate_rule median_plus_one,
            // score — $gate_direction lower_is_violation; поле hard_gate_max у них
            // отсутствует по построению.
            string root = MakeTempDir("u2-agg-sentinels-");
            string outputPath = Path.Combine(root, "baseline-metrics.json");
            try
            {
                for (int i = 1; i <= 3; i++)
                {
                    CreateRunDir(root, $"idle-cruise-run-{i:D2}");
                }
                var o = AnalyzerCliOptions.ParseArgs(new[] { "--input", root, "--aggregate" });
                var result = AggregateRunner.Run(root, outputPath, o, null, TextWriter.Null);
                Assert.That(result.ExitCode, Is.EqualTo(0), result.ErrorMessage ?? "ok");

                string json = File.ReadAllText(outputPath);
                // ExtractMetricBlock cuts one metric object out of the JSON, so the checks cannot
                // be satisfied by a neighbouring metric.
                string teleportBlock = ExtractMetricBlock(json, "reconcile.teleport_count");
                // The search text is the quoted key followed by a colon, so only an actual
                // hard_gate_max field counts, not the bare word inside a note.
                Assert.That(teleportBlock, Does.Not.Contain("\"hard_gate_max\":"),
                    "teleport_count: поле hard_gate_max намеренно отсутствует ($gate_rule median_plus_one).");
                Assert.That(teleportBlock, Does.Contain("median_plus_one"));

                string scoreBlock = ExtractMetricBlock(json, "score.smoothness_0_100");
                Assert.That(scoreBlock, Does.Not.Contain("\"hard_gate_max\":"),
                    "score: поле hard_gate_max намеренно отсутствует ($gate_direction lower_is_violation).");
                Assert.That(scoreBlock, Does.Contain("lower_is_violation"));
            }
            finally
            {
                SafeDelete(root);
            }
        }

        [Test]
        public void Aggregate_WithExportCanonicalCsv_WritesPerScenarioReferenceTrajectory()
        {
            string root = MakeTempDir("u2-agg-csv-");
            string outputPath = Path.Combine(root, "baseline-metrics.json");
            string refDir = Path.Combine(root, "reference-trajectories");
            try
            {
                for (int i = 1; i <= 3; i++)
                {
                    CreateRunDir(root, $"idle-cruise-run-{i:D2}");
                }
                var o = AnalyzerCliOptions.ParseArgs(new[]
                    { "--input", root, "--aggregate", "--export-canonical-csv", refDir });
                // A null export argument would skip the CSV, so refDir is passed here to make the
                // runner write reference-trajectories/idle-cruise.csv.
                var result = AggregateRunner.Run(root, outputPath, o, refDir, TextWriter.Null);
                Assert.That(result.ExitCode, Is.EqualTo(0), result.ErrorMessage ?? "ok");

                // The exported file is named after the scenario. This is the same name
                // BaselineResolver looks for under reference-trajectories in a baseline directory.
                string csvPath = Path.Combine(refDir, "idle-cruise.csv");
                Assert.That(File.Exists(csvPath), Is.True, "canonical CSV экспортирован.");
                string[] lines = File.ReadAllLines(csvPath);
                // The header must be exactly the two columns that WriteReferenceTrajectory writes,
                // so the export can be fed back as a CSV baseline.
                Assert.That(lines[0], Is.EqualTo("visual_pos_x,visual_pos_y"),
                    "Header совпадает с форматом LoadReferenceTrajectory.");
                Assert.That(lines.Length, Is.GreaterThan(1), "CSV содержит samples.");

                // Round-trip: экспортированный CSV должен парситься как PR-3 --baseline.
                string framesPath = MakeTempCsv("u2-agg-roundtrip-");
                string eventsPath = MakeTempCsv("u2-agg-roundtrip-ev-");
                try
                {
                    var frames = GenerateIdealReplay(50, 120);
                    WriteFramesCsv(framesPath, frames);
                    WriteEventsCsv(eventsPath, new List<EventSample>());
                    // Round trip: no scenario is set, only the reference path. A non-null metric
                    // proves the loader parsed the export, and the lengths need not match because
                    // the loader truncates to the shorter series.
                    var analyzerOpts = new SmoothnessAnalyzerOptions { ReferenceTrajectoryPath = csvPath };
                    var rr = SmoothnessAnalyzer.AnalyzeFiles(framesPath, eventsPath, analyzerOpts);
                    Assert.That(rr.Perceptual.ReferenceRelative.VisualVsBaselineTrajectoryP95M, Is.Not.Null,
                        "Экспортированный canonical CSV корректно читается loader-ом.");
                }
                finally
                {
                    SafeDelete(framesPath);
                    SafeDelete(eventsPath);
                }
            }
            finally { SafeDelete(root); }
        }

        [Test]
        public void Aggregate_DirectionStabilityScore_HasLowerIsViolationWithoutHardGateMax()
        {
            // PR-4.2 Этап C (review-fix): perceptual.intrinsic.direction_stability_score is
            // higher-is-better; деградация — падение. Поэтому $gate_direction —
            // lower_is_violation, а поле hard_gate_max ОТСУТСТВУЕТ.
            // Неверное значение higher_is_violation заблокировало бы УЛУЧШЕНИЕ стабильности
            // и пропустило бы реальную деградацию.
            string root = MakeTempDir("u2-agg-dirstab-");
            string outputPath = Path.Combine(root, "baseline-metrics.json");
            try
            {
                for (int i = 1; i <= 3; i++)
                {
                    CreateRunDir(root, $"idle-cruise-run-{i:D2}");
                }
                var o = AnalyzerCliOptions.ParseArgs(new[] { "--input", root, "--aggregate" });
                var result = AggregateRunner.Run(root, outputPath, o, null, TextWriter.Null);
                Assert.That(result.ExitCode, Is.EqualTo(0), result.ErrorMessage ?? "ok");

                string json = File.ReadAllText(outputPath);
                // The metric's own block must name the lower-is-violation direction, because this
                // score is better when higher.
                string block = ExtractMetricBlock(json, "perceptual.intrinsic.direction_stability_score");
                Assert.That(block, Does.Contain("lower_is_violation"),
                    "direction_stability_score higher-is-better → нарушение при падении → $gate_direction lower_is_violation.");
                Assert.That(block, Does.Not.Contain("higher_is_violation"),
                    "Неверная семантика higher_is_violation заблокировала бы УЛУЧШЕНИЕ стабильности и пропустила бы реальную деградацию.");
                Assert.That(block, Does.Not.Contain("\"hard_gate_max\":"),
                    "direction_stability_score — только warning inversion, hard_gate_max намеренно отсутствует.");
            }
            finally
            {
                SafeDelete(root);
            }
        }

        [Test]
        public void Aggregate_ImplementationSanityMetrics_HaveFixedHardGateMaxIndependentOfP95()
        {
            // PR-4.2 Этап C (review-fix): max_implementation_residual_m и
            // max_frame_visual_jump_m — implementation-sanity инварианты, а не
            // perceptual-метрики с derived p95-порогом. Их hard_gate_max фиксирован:
            //   - residual: 0.01 м;
            //   - jump: значение --max-jump-threshold.
            string root = MakeTempDir("u2-agg-fixedimpl-");
            string outputPath = Path.Combine(root, "baseline-metrics.json");
            try
            {
                for (int i = 1; i <= 3; i++)
                {
                    CreateRunDir(root, $"idle-cruise-run-{i:D2}");
                }
                // A multiplier of 1000 would make any p95-derived gate huge. Residual staying at
                // 0.01 and jump staying at the --max-jump-threshold value of 2.0 shows these two
                // gates ignore the multiplier.
                var o = AnalyzerCliOptions.ParseArgs(new[]
                    { "--input", root, "--aggregate", "--hard-gate-multiplier", "1000.0",
                      "--max-jump-threshold", "2.0" });
                var result = AggregateRunner.Run(root, outputPath, o, null, TextWriter.Null);
                Assert.That(result.ExitCode, Is.EqualTo(0), result.ErrorMessage ?? "ok");

                string json = File.ReadAllText(outputPath);
                // The hard_gate_max value is read out of each block's text; see ExtractHardGateMax
                // for how the number is parsed.
                double residualGate = ExtractHardGateMax(ExtractMetricBlock(json, "implementation.max_implementation_residual_m"));
                double jumpGate = ExtractHardGateMax(ExtractMetricBlock(json, "implementation.max_frame_visual_jump_m"));
                // Фиксированные значения от p95×множитель не зависят: даже с множителем 1000
                // остаются 0.01 и 2.0.
                Assert.That(residualGate, Is.EqualTo(0.01).Within(1e-9),
                    "max_implementation_residual_m: hard_gate_max фиксирован 0.01 (§2.3.D), не p95 × multiplier.");
                Assert.That(jumpGate, Is.EqualTo(2.0).Within(1e-9),
                    "max_frame_visual_jump_m: hard_gate_max = max_frame_visual_jump_threshold_m (--max-jump-threshold), не p95 × multiplier.");
            }
            finally
            {
                SafeDelete(root);
            }
        }

        [Test]
        public void Aggregate_FrameVisualJump_HardGateMaxFollowsMaxJumpThresholdOption()
        {
            // review-fix Этап C: порог max_frame_visual_jump_m однозначно равен
            // --max-jump-threshold.
            string root = MakeTempDir("u2-agg-jumpthr-");
            string outputPath = Path.Combine(root, "baseline-metrics.json");
            try
            {
                for (int i = 1; i <= 3; i++)
                {
                    CreateRunDir(root, $"idle-cruise-run-{i:D2}");
                }
                // Same three healthy runs as above with a different threshold, 3.5, so the test
                // can tell tracking of the option apart from a coincidental constant.
                var o = AnalyzerCliOptions.ParseArgs(new[]
                    { "--input", root, "--aggregate", "--max-jump-threshold", "3.5" });
                var result = AggregateRunner.Run(root, outputPath, o, null, TextWriter.Null);
                Assert.That(result.ExitCode, Is.EqualTo(0), result.ErrorMessage ?? "ok");

                double jumpGate = ExtractHardGateMax(ExtractMetricBlock(
                    File.ReadAllText(outputPath), "implementation.max_frame_visual_jump_m"));
                Assert.That(jumpGate, Is.EqualTo(3.5).Within(1e-9),
                    "hard_gate_max max_frame_visual_jump_m следует за --max-jump-threshold.");
            }
            finally
            {
                SafeDelete(root);
            }
        }

        [Test]
        public void Aggregate_PerceptualHardGateMetric_StillUsesP95TimesMultiplier()
        {
            // Контроль регрессии review-fix: для perceptual-метрик derived-правило
            // hard_gate_max = p95 × multiplier сохраняется (проверяется на jerk_per_speed).
            string root = MakeTempDir("u2-agg-perceptual-");
            // The local function reuses the same run directories for each multiplier and writes a
            // separate output file per value. For example, 5.0.ToString("R") is "5", giving
            // baseline-5.json. The JSON files are not run directories, so the second aggregation
            // reads the same three runs.
            double RunAndGetJerkHardGate(double multiplier)
            {
                string outputPath = Path.Combine(root, "baseline-" + multiplier.ToString("R", Invariant) + ".json");
                var o = AnalyzerCliOptions.ParseArgs(new[]
                    { "--input", root, "--aggregate", "--hard-gate-multiplier", multiplier.ToString("R", Invariant) });
                var result = AggregateRunner.Run(root, outputPath, o, null, TextWriter.Null);
                Assert.That(result.ExitCode, Is.EqualTo(0), result.ErrorMessage ?? "ok");
                string block = ExtractMetricBlock(File.ReadAllText(outputPath), "perceptual.intrinsic.jerk_per_speed");
                Assert.That(block, Does.Contain("higher_is_violation"));
                // The fixed-threshold implementation metrics carry a note with this section
                // marker; a perceptual metric must not.
                Assert.That(block, Does.Not.Contain("§2.3.D"), "perceptual-метрика не помечена fixed-implementation note.");
                return ExtractHardGateMax(block);
            }
            try
            {
                for (int i = 1; i <= 3; i++)
                {
                    CreateRunDir(root, $"idle-cruise-run-{i:D2}");
                }
                // The same inputs are aggregated twice, so p95 is identical. With p95 = p, the
                // gates are 5p and 10p, and the ratio of exactly 2 shows the gate is linear in the
                // multiplier.
                double gate5 = RunAndGetJerkHardGate(5.0);
                double gate10 = RunAndGetJerkHardGate(10.0);
                // Requiring gate5 > 0 stops the ratio check from passing trivially as 0 == 2 × 0.
                Assert.That(gate5, Is.GreaterThan(0.0),
                    "Synthetic replay даёт ненулевой jerk p95 — derived порог > 0.");
                Assert.That(gate10, Is.EqualTo(gate5 * 2.0).Within(1e-6),
                    "jerk_per_speed остаётся derived: hard_gate_max = p95 × multiplier.");
            }
            finally
            {
                SafeDelete(root);
            }
        }

        [Test]
        public void Aggregate_ExportCanonicalCsv_TenPlusShards_PreservesChronologicalOrder()
        {
            // PR-4.2 Этап C: canonical CSV export концатенирует shard'ы одного прогона.
            // При >=10 shard'ах порядок обязан быть хронологическим — иначе при
            // ordinal-сортировке frames-10.csv окажется между frames-1.csv и frames-2.csv.
            string root = MakeTempDir("u2-agg-shardorder-");
            string outputPath = Path.Combine(root, "baseline-metrics.json");
            string refDir = Path.Combine(root, "reference-trajectories");
            try
            {
                // Shard 0 is frames.csv and shards 1–11 are frames-1.csv to frames-11.csv. An
                // ordinal name sort would place frames-10 and frames-11 before frames-2, which
                // would scramble the time order.
                const int shardCount = 12;
                const int samplesPerShard = 20;
                double sampleRateHz = 120.0;
                for (int i = 1; i <= 3; i++)
                {
                    string dir = Path.Combine(root, $"idle-cruise-run-{i:D2}");
                    Directory.CreateDirectory(dir);
                    for (int s = 0; s < shardCount; s++)
                    {
                        string shardName = s == 0 ? "frames.csv" : $"frames-{s}.csv";
                        // Each shard continues the global sample index, so visual_pos_x rises
                        // monotonically across shards only when they are joined in chronological
                        // order.
                        var frames = MakeShardFrames(s, samplesPerShard, sampleRateHz);
                        WriteFramesCsv(Path.Combine(dir, shardName), frames);
                    }
                    WriteEventsCsv(Path.Combine(dir, "events.csv"), new List<EventSample>());
                }
                var o = AnalyzerCliOptions.ParseArgs(new[]
                    { "--input", root, "--aggregate", "--export-canonical-csv", refDir });
                var result = AggregateRunner.Run(root, outputPath, o, refDir, TextWriter.Null);
                Assert.That(result.ExitCode, Is.EqualTo(0), result.ErrorMessage ?? "ok");

                string csvPath = Path.Combine(refDir, "idle-cruise.csv");
                Assert.That(File.Exists(csvPath), Is.True, "canonical CSV экспортирован.");
                string[] lines = File.ReadAllLines(csvPath);
                Assert.That(lines[0], Is.EqualTo("visual_pos_x,visual_pos_y"));
                // Starting at negative infinity lets the first data row pass the ordering check
                // whatever its value is.
                double lastX = double.NegativeInfinity;
                for (int line = 1; line < lines.Length; line++)
                {
                    // Blank lines, such as a trailing empty line, are skipped rather than parsed
                    // as numbers.
                    if (string.IsNullOrWhiteSpace(lines[line]))
                        continue;
                    string[] parts = lines[line].Split(',');
                    double x = double.Parse(parts[0], NumberStyles.Float, Invariant);
                    Assert.That(x, Is.GreaterThanOrEqualTo(lastX),
                        $"Строка {line}: visual_pos_x={x} < предыдущего {lastX} — " +
                        "shard'ы экспортированы НЕ в хронологическом порядке (ordinal-сортировка путает frames-10.csv и frames-2.csv).");
                    lastX = x;
                }
                // Sanity: все shard'ы должны быть включены (12 * 20 = 240 строк + 1 header).
                Assert.That(lines.Length, Is.EqualTo(1 + shardCount * samplesPerShard),
                    "Экспортирован один канонический прогон со всеми 12 shard'ами.");
            }
            finally { SafeDelete(root); }
        }

        [Test]
        public void BaselineResolver_NonexistentPath_ReturnsActionableError()
        {
            // The GUID name guarantees a path that does not exist, as either a file or a
            // directory.
            string missing = Path.Combine(Path.GetTempPath(), "u2-no-baseline-" + Guid.NewGuid().ToString("N"));
            // Resolve classifies a baseline path for a scenario. The resolution exposes IsOk,
            // ErrorMessage, Warning, and the metrics JSON and reference CSV paths, either of which
            // may be null.
            var resolution = BaselineResolver.Resolve(missing, "idle-cruise");
            Assert.That(resolution.IsOk, Is.False, "Несуществующий путь — ошибка.");
            Assert.That(resolution.ErrorMessage, Is.Not.Null);
            Assert.That(resolution.ErrorMessage, Does.Contain(missing),
                "Actionable error называет проблемный путь.");
            Assert.That(resolution.ErrorMessage, Does.Contain("не существует"));
        }

        [Test]
        public void BaselineResolver_DirectoryWithoutMetricsFile_ReturnsActionableError()
        {
            // An existing but empty directory is an error, and the message must name the
            // baseline-metrics.json file that was expected inside it.
            string dir = MakeTempDir("u2-baseline-nometrics-");
            try
            {
                var resolution = BaselineResolver.Resolve(dir, "idle-cruise");
                Assert.That(resolution.IsOk, Is.False);
                Assert.That(resolution.ErrorMessage, Does.Contain("baseline-metrics.json"),
                    "Сообщение объясняет отсутствие baseline-metrics.json.");
            }
            finally { SafeDelete(dir); }
        }

        [Test]
        public void BaselineResolver_CsvFile_ResolvesAsReferenceTrajectory()
        {
            string csv = MakeTempCsv("u2-baseline-csv-");
            try
            {
                // A one-row CSV is enough for the resolver; it returns the path as a reference
                // trajectory and gives no metrics JSON.
                File.WriteAllText(csv, "visual_pos_x,visual_pos_y\n0,0\n");
                var resolution = BaselineResolver.Resolve(csv, "idle-cruise");
                Assert.That(resolution.IsOk, Is.True);
                Assert.That(resolution.ReferenceTrajectoryCsvPath, Is.EqualTo(csv));
                Assert.That(resolution.BaselineMetricsJsonPath, Is.Null,
                    "Чистый CSV не даёт baseline-metrics.json.");
            }
            finally { SafeDelete(csv); }
        }

        [Test]
        public void BaselineResolver_JsonFile_ResolvesAsBaselineMetrics()
        {
            string json = MakeTempCsv("u2-baseline-json-").Replace(".csv", ".json");
            try
            {
                // A metrics JSON file resolves the other way round: the metrics path is set and
                // the reference CSV path is null.
                File.WriteAllText(json, BuildBaselineJson("idle-cruise", isPlaceholder: false, jerkHardGateMax: 100));
                var resolution = BaselineResolver.Resolve(json, "idle-cruise");
                Assert.That(resolution.IsOk, Is.True);
                Assert.That(resolution.BaselineMetricsJsonPath, Is.EqualTo(json));
                Assert.That(resolution.ReferenceTrajectoryCsvPath, Is.Null);
            }
            finally { SafeDelete(json); }
        }

        [Test]
        public void BaselineResolver_DirectoryWithMetricsAndCsv_ResolvesBoth()
        {
            string root = MakeTempDir("u2-baseline-full-");
            try
            {
                // This is the directory layout the aggregate tests produce: baseline-metrics.json
                // at the root and reference-trajectories/<scenario>.csv beside it.
                string metricsPath = Path.Combine(root, "baseline-metrics.json");
                File.WriteAllText(metricsPath, BuildBaselineJson("idle-cruise", isPlaceholder: false, jerkHardGateMax: 100));
                string refDir = Path.Combine(root, "reference-trajectories");
                Directory.CreateDirectory(refDir);
                string csvPath = Path.Combine(refDir, "idle-cruise.csv");
                File.WriteAllText(csvPath, "visual_pos_x,visual_pos_y\n0,0\n");

                var resolution = BaselineResolver.Resolve(root, "idle-cruise");
                Assert.That(resolution.IsOk, Is.True);
                Assert.That(resolution.BaselineMetricsJsonPath, Is.EqualTo(metricsPath));
                Assert.That(resolution.ReferenceTrajectoryCsvPath, Is.EqualTo(Path.Combine(refDir, "idle-cruise.csv")));
                // Both pieces are present, so Warning stays null; compare the next test, where the
                // missing CSV produces one.
                Assert.That(resolution.Warning, Is.Null, "CSV для сценария есть — без warning.");
            }
            finally { SafeDelete(root); }
        }

        [Test]
        public void BaselineResolver_DirectoryWithoutScenarioCsv_ResolvesMetricsWithWarning()
        {
            string root = MakeTempDir("u2-baseline-nocsv-");
            try
            {
                // Without the scenario CSV the metrics still resolve, but a warning names the
                // expected idle-cruise.csv. The trajectory comparison is therefore skipped while
                // gating still works.
                File.WriteAllText(Path.Combine(root, "baseline-metrics.json"), BuildBaselineJson("idle-cruise",
                    isPlaceholder: false, jerkHardGateMax: 100));
                var resolution = BaselineResolver.Resolve(root, "idle-cruise");
                Assert.That(resolution.IsOk, Is.True, "Отсутствие CSV — не ошибка.");
                Assert.That(resolution.BaselineMetricsJsonPath, Is.Not.Null);
                Assert.That(resolution.ReferenceTrajectoryCsvPath, Is.Null);
                Assert.That(resolution.Warning, Is.Not.Null, "Отсутствие CSV для сценария — warning.");
                Assert.That(resolution.Warning, Does.Contain("idle-cruise.csv"));
            }
            finally { SafeDelete(root); }
        }

        // ------------------------------------------------------------------
        //  (b) End-to-end baseline-сравнение и legacy CSV baseline (контракт до PR-4)
        // ------------------------------------------------------------------

        [Test]
        public void EndToEnd_BaselineDir_NoViolations_EmbedsNoViolationsSection()
        {
            // Session and baseline directories are separate temp roots, so the baseline directory
            // contains nothing but the metrics file.
            string sessionDir = MakeTempDir("u2-e2e-clean-");
            string baselineDir = MakeTempDir("u2-e2e-baseline-clean-");
            try
            {
                WriteSessionDir(sessionDir, GenerateIdealReplay(120, 120.0));
                File.WriteAllText(Path.Combine(baselineDir, "baseline-metrics.json"), BuildBaselineJson(
                    "idle-cruise", isPlaceholder: false, jerkHardGateMax: 1e9));

                int exitCode;
                // RunSingleAnalysis attaches the baseline_comparison section and returns 0 here
                // because no gate blocks.
                var report = RunSingleAnalysis(sessionDir, baselineDir, "idle-cruise", out exitCode);
                Assert.That(exitCode, Is.EqualTo(0), "No violations → exit 0.");
                Assert.That(report.BaselineComparison, Is.Not.Null,
                    "Секция baseline_comparison встроена.");
                Assert.That(report.BaselineComparison!.Outcome, Is.EqualTo("no_violations"));
                Assert.That(report.BaselineComparison.Blocking, Is.False);
                Assert.That(report.BaselineComparison.BaselineUnavailable, Is.False);
                Assert.That(report.BaselineComparison.Violations, Is.Empty);

                // JSON-сериализация baseline_comparison попадает в smoothness-report.json.
                string json = report.ToJson();
                Assert.That(json, Does.Contain("\"baseline_comparison\""));
                Assert.That(json, Does.Contain("\"outcome\": \"no_violations\""));
            }
            finally
            {
                SafeDelete(sessionDir);
                SafeDelete(baselineDir);
            }
        }

        [Test]
        public void EndToEnd_BaselineDir_HardGateFires_NonZeroExitButJsonWritten()
        {
            string sessionDir = MakeTempDir("u2-e2e-hard-");
            string baselineDir = MakeTempDir("u2-e2e-baseline-hard-");
            string outputPath = Path.Combine(sessionDir, "result.json");
            try
            {
                // Jerky synthetic: jerk p95 is large, baseline jerkHardGateMax = 0
                // → commit-blocking violation.
                WriteSessionDir(sessionDir, GenerateJerkyTrack(240, 120.0));
                // A jerk limit of 0.0 means any positive jerk value exceeds the hard gate.
                File.WriteAllText(Path.Combine(baselineDir, "baseline-metrics.json"), BuildBaselineJson(
                    "idle-cruise", isPlaceholder: false, jerkHardGateMax: 0.0));

                int exitCode;
                // Passing outputPath makes RunSingleAnalysis write the report before it computes
                // the exit code, so the file exists even though the gate blocks.
                var report = RunSingleAnalysis(sessionDir, baselineDir, "idle-cruise", out exitCode, outputPath);
                Assert.That(exitCode, Is.Not.EqualTo(0),
                    "Hard gate fired → ненулевой exit code.");
                Assert.That(report.BaselineComparison, Is.Not.Null);
                Assert.That(report.BaselineComparison!.Outcome, Is.EqualTo("hard_gate_fired"));
                Assert.That(report.BaselineComparison.Blocking, Is.True);
                // The report-side violation uses a string severity, unlike the evaluator's
                // enum-based ViolationDetail checked later.
                Assert.That(report.BaselineComparison.Violations, Has.Some.Matches<BaselineComparisonViolation>(
                    v => v.Severity == "hard"), "Среди нарушений есть hard.");
                Assert.That(File.Exists(outputPath), Is.True,
                    "JSON записан даже при hard gate (gate блокирует commit, не запись).");
                Assert.That(File.ReadAllText(outputPath), Does.Contain("\"outcome\": \"hard_gate_fired\""));
            }
            finally
            {
                SafeDelete(sessionDir);
                SafeDelete(baselineDir);
            }
        }

        [Test]
        public void EndToEnd_BaselineDir_PlaceholderBaseline_WarningNotBlocking()
        {
            string sessionDir = MakeTempDir("u2-e2e-ph-");
            string baselineDir = MakeTempDir("u2-e2e-baseline-ph-");
            try
            {
                // Same jerky data and the same zero limit as the blocking test. The only
                // difference is the placeholder note on every metric.
                WriteSessionDir(sessionDir, GenerateJerkyTrack(240, 120.0));
                File.WriteAllText(Path.Combine(baselineDir, "baseline-metrics.json"),
                    BuildBaselineJson("idle-cruise", isPlaceholder: true, jerkHardGateMax: 0.0));

                // Placeholder + observable jerk-violation → warning_flag, EXIT ZERO.
                int exitCode;
                // With placeholder data the violation is expected to downgrade to a warning_flag
                // outcome with exit 0 and baseline_unavailable set.
                var report = RunSingleAnalysis(sessionDir, baselineDir, "idle-cruise", out exitCode);
                Assert.That(exitCode, Is.EqualTo(0),
                    "Placeholder baseline не блокирует — exit 0.");
                Assert.That(report.BaselineComparison, Is.Not.Null);
                Assert.That(report.BaselineComparison!.Outcome, Is.EqualTo("warning_flag"));
                Assert.That(report.BaselineComparison.Blocking, Is.False);
                Assert.That(report.BaselineComparison.BaselineUnavailable, Is.True,
                    "Placeholder → baseline_unavailable=true.");
            }
            finally
            {
                SafeDelete(sessionDir);
                SafeDelete(baselineDir);
            }
        }

        [Test]
        public void EndToEnd_NonexistentBaseline_ReturnsExitCodeTwo()
        {
            string sessionDir = MakeTempDir("u2-e2e-nobaseline-");
            string missing = Path.Combine(Path.GetTempPath(), "u2-missing-" + Guid.NewGuid().ToString("N"));
            try
            {
                WriteSessionDir(sessionDir, GenerateIdealReplay(120, 120.0));
                // The resolver already fails on the missing path, so analysis never runs.
                // RunSingleAnalysis maps exactly this case to exit 2.
                var resolution = BaselineResolver.Resolve(missing, "idle-cruise");
                Assert.That(resolution.IsOk, Is.False, "Несуществующий baseline пресекается до анализа (exit code 2).");
            }
            finally { SafeDelete(sessionDir); }
        }

        [Test]
        public void EndToEnd_CsvBaseline_BackwardCompat_PopulatesVisualVsBaseline()
        {
            // PR-3 контракт: --baseline pointing at CSV (файл, не директория) продолжает
            // давать `smoothness-report.json :: perceptual.reference_relative.visual_vs_baseline_trajectory_p95_m`
            // на тех же данных, что и до PR-4.
            string sessionDir = MakeTempDir("u2-e2e-csvcompat-");
            string csvPath = MakeTempCsv("u2-e2e-csv-");
            try
            {
                var frames = GenerateIdealReplay(50, 120.0);
                WriteSessionDir(sessionDir, frames);
                // A 1.5 m X shift gives a p95 of 1.5 for the legacy CSV path.
                WriteReferenceTrajectory(csvPath, frames, offsetX: 1.5f, offsetY: 0f);

                int exitCode;
                var report = RunSingleAnalysis(sessionDir, csvPath, "idle-cruise", out exitCode);
                Assert.That(exitCode, Is.EqualTo(0));
                Assert.That(report.Perceptual.ReferenceRelative.VisualVsBaselineTrajectoryP95M, Is.Not.Null,
                    "CSV baseline → visual_vs_baseline посчитан (legacy).");
                Assert.That(report.Perceptual.ReferenceRelative.VisualVsBaselineTrajectoryP95M!.Value,
                    Is.EqualTo(1.5).Within(1e-3));
                // PR-4 gates are NOT activated by a CSV baseline: CSV даёт только p95-число,
                // gate-сравнение включается лишь per-scenario baseline-metrics.json.
                Assert.That(report.BaselineComparison, Is.Null,
                    "Чистый CSV не даёт baseline_comparison (нет baseline-metrics.json).");
            }
            finally
            {
                SafeDelete(sessionDir);
                SafeDelete(csvPath);
            }
        }

        // ------------------------------------------------------------------
        //  Aggregate + reference-trajectory
        // ------------------------------------------------------------------

        [Test]
        public void Aggregate_WithReferenceTrajectories_EmitsVisualVsBaselineTrajectoryMetric()
        {
            // С reference-trajectory файлами в aggregate-входе должна считаться метрика
            // perceptual.reference_relative.visual_vs_baseline_trajectory_p95_m как
            // hard-ворота: контроль фактической траектории.
            string root = MakeTempDir("u2-agg-baselinetraj-");
            string outputPath = Path.Combine(root, "baseline-metrics.json");
            try
            {
                for (int i = 1; i <= 3; i++)
                {
                    CreateRunDir(root, $"idle-cruise-run-{i:D2}");
                }
                // The reference CSV sits under reference-trajectories in the aggregate root, and
                // no --baseline flag is passed. The runner finds it in the input tree by itself.
                string refDir = Path.Combine(root, "reference-trajectories");
                Directory.CreateDirectory(refDir);
                string refCsvPath = Path.Combine(refDir, "idle-cruise.csv");
                // 60 frames match the 60-frame runs from CreateRunDir, and the 0.1 m X offset
                // gives a non-zero value to derive a gate from.
                WriteReferenceTrajectory(refCsvPath, GenerateIdealReplay(60, 120.0), offsetX: 0.1f, offsetY: 0f);

                var o = AnalyzerCliOptions.ParseArgs(new[] { "--input", root, "--aggregate" });
                var result = AggregateRunner.Run(root, outputPath, o, null, TextWriter.Null);
                Assert.That(result.ExitCode, Is.EqualTo(0), result.ErrorMessage ?? "ok");

                string jsonText = File.ReadAllText(outputPath);
                Assert.That(jsonText, Does.Contain("perceptual.reference_relative.visual_vs_baseline_trajectory_p95_m"),
                    "При наличии reference-trajectory метрика visual_vs_baseline_trajectory должна попасть в baseline-metrics.json.");
                string metricBlock = ExtractMetricBlock(jsonText, "perceptual.reference_relative.visual_vs_baseline_trajectory_p95_m");
                // Derived-правило: hard_gate_max = p95 × multiplier.
                Assert.That(metricBlock, Does.Contain("\"hard_gate_max\":"),
                    "visual_vs_baseline_trajectory — derived hard-gate метрика.");
                Assert.That(metricBlock, Does.Contain("higher_is_violation"));
            }
            finally
            {
                SafeDelete(root);
            }
        }

        [Test]
        public void Aggregate_WithoutReferenceTrajectories_OmitsVisualVsBaselineTrajectoryMetric()
        {
            // Без reference-trajectory метрика не считается ни для одного прогона;
            // нулевой порог был бы фальшивым hard-gate-порогом, поэтому метрика
            // должна быть опущена из эталона.
            string root = MakeTempDir("u2-agg-nobaselinetraj-");
            string outputPath = Path.Combine(root, "baseline-metrics.json");
            try
            {
                for (int i = 1; i <= 3; i++)
                {
                    CreateRunDir(root, $"idle-cruise-run-{i:D2}");
                }
                var o = AnalyzerCliOptions.ParseArgs(new[] { "--input", root, "--aggregate" });
                var result = AggregateRunner.Run(root, outputPath, o, null, TextWriter.Null);
                Assert.That(result.ExitCode, Is.EqualTo(0), result.ErrorMessage ?? "ok");

                string jsonText = File.ReadAllText(outputPath);
                // The key must be absent entirely; a zero-valued entry would also fail this check.
                Assert.That(jsonText, Does.Not.Contain("visual_vs_baseline_trajectory_p95_m"),
                    "Без reference-trajectory optional-метрика пропускается — all-zero порог в эталон не пишется.");
                // Контроль: независимая метрика visual_vs_input_only остаётся.
                Assert.That(jsonText, Does.Contain("visual_vs_input_only_p95_m"));
                Assert.That(jsonText, Does.Contain("score.smoothness_0_100"));
            }
            finally
            {
                SafeDelete(root);
            }
        }

        [Test]
        public void Evaluate_VisualVsBaselineTrajectoryMetric_HardGateFiresOnExceedance()
        {
            // Synthetic-baseline: hard_gate_max = 0.5 м. Измеренное значение 5.0 м
            // должно давать hard-gate-нарушение.
            var baseline = new BaselineMetricsFile();
            // Builds the baseline in memory instead of through JSON. The nested "Metrics = { [key]
            // = ... }" initializer fills the ScenarioBaseline's existing dictionary rather than
            // assigning a new one.
            baseline.Scenarios["idle-cruise"] = new ScenarioBaseline
            {
                Metrics =
                {
                    ["perceptual.reference_relative.visual_vs_baseline_trajectory_p95_m"] = new MetricBaseline
                    {
                        Median = 0.1,
                        P95 = 0.2,
                        Sigma = 0.05,
                        ToleranceSigma = 2.0,
                        HardGateMax = 0.5,
                        GateDirection = "higher_is_violation"
                    }
                }
            };
            var report = new SmoothnessReport();
            // A value of 5.0 against a HardGateMax of 0.5 is ten times the limit in the
            // higher-is-violation direction.
            report.Perceptual.ReferenceRelative.VisualVsBaselineTrajectoryP95M = 5.0; // на порядок хуже порога

            // Evaluate takes the report, the baseline and the scenario key. It returns Outcome,
            // Blocking and a list of ViolationDetail records with an enum Severity.
            var result = BaselineGateEvaluator.Evaluate(report, baseline, "idle-cruise");

            Assert.That(result.Outcome, Is.EqualTo(GateOutcome.HardGateFired),
                "Превышение hard_gate_max по visual_vs_baseline_trajectory → HardGateFired.");
            Assert.That(result.Blocking, Is.True, "Hard gate блокирует commit.");
            Assert.That(result.Violations, Has.Some.Matches<ViolationDetail>(
                v => v.Metric == "perceptual.reference_relative.visual_vs_baseline_trajectory_p95_m"
                     && v.Severity == ViolationSeverity.Hard),
                "Нарушение зафиксировано именно по метрике visual_vs_baseline_trajectory.");
        }

        [Test]
        public void Evaluate_VisualVsBaselineTrajectoryMetric_NullValueDoesNotCrashOrFire()
        {
            // Без reference-trajectory analyzer отдаёт null — gate-evaluation обязан
            // *пропустить* метрику, а не падать или засчитывать violation.
            var baseline = new BaselineMetricsFile();
            baseline.Scenarios["idle-cruise"] = new ScenarioBaseline
            {
                Metrics =
                {
                    ["perceptual.reference_relative.visual_vs_baseline_trajectory_p95_m"] = new MetricBaseline
                    {
                        Median = 0.1,
                        P95 = 0.2,
                        Sigma = 0.05,
                        ToleranceSigma = 2.0,
                        HardGateMax = 0.5,
                        GateDirection = "higher_is_violation"
                    }
                }
            };
            var report = new SmoothnessReport();
            // Null is the analyzer's value for this metric when no reference trajectory was
            // loaded.
            report.Perceptual.ReferenceRelative.VisualVsBaselineTrajectoryP95M = null;

            // The result is captured inside the lambda, so one call both checks that nothing
            // throws and yields the value. The null-forgiving operator below is needed because the
            // compiler cannot see that assignment.
            GateEvaluationResult? result = null;
            Assert.That(() => result = BaselineGateEvaluator.Evaluate(report, baseline, "idle-cruise"),
                Throws.Nothing, "Null-значение метрики не должно ронять evaluator.");
            // The baseline defines only this one metric, so once it is skipped nothing else can
            // fire and the outcome is NoViolations.
            Assert.That(result!.Outcome, Is.EqualTo(GateOutcome.NoViolations),
                "Непосчитанная (null) метрика пропускается — ворота не срабатывают.");
            Assert.That(result.Blocking, Is.False);
        }

        // ------------------------------------------------------------------
        //  Edge cases: не-конечные пороговые опции
        // ------------------------------------------------------------------

        [Test]
        public void Validate_ToleranceSigmaNaN_ReturnsActionableError()
        {
            // "NaN" is accepted as a number when parsing, so ParseArgs does not throw. Rejecting
            // non-finite values is Validate's job.
            var o = AnalyzerCliOptions.ParseArgs(new[] { "--input", "x", "--tolerance-sigma", "NaN" });
            string? error = o.Validate();
            Assert.That(error, Is.Not.Null, "NaN tolerance-sigma должен быть отвергнут.");
            Assert.That(error, Does.Contain("--tolerance-sigma"), "Сообщение называет проблемную опцию.");
        }

        [Test]
        public void Validate_HardGateMultiplierInfinity_ReturnsActionableError()
        {
            // "Infinity" also parses, and Validate must reject it and name the option.
            var o = AnalyzerCliOptions.ParseArgs(new[] { "--input", "x", "--hard-gate-multiplier", "Infinity" });
            string? error = o.Validate();
            Assert.That(error, Is.Not.Null, "Infinity hard-gate-multiplier должен быть отвергнут.");
            Assert.That(error, Does.Contain("--hard-gate-multiplier"), "Сообщение называет проблемную опцию.");
        }

        [Test]
        public void Validate_MaxJumpThresholdNaN_ReturnsActionableError()
        {
            var o = AnalyzerCliOptions.ParseArgs(new[] { "--input", "x", "--max-jump-threshold", "NaN" });
            string? error = o.Validate();
            Assert.That(error, Is.Not.Null, "NaN max-jump-threshold должен быть отвергнут.");
            Assert.That(error, Does.Contain("--max-jump-threshold"), "Сообщение называет проблемную опцию.");
        }

        [Test]
        public void Validate_NegativeInfinityToleranceSigma_ReturnsActionableError()
        {
            // Negative infinity is covered separately, so a check that rejects only the positive
            // infinity would fail here.
            var o = AnalyzerCliOptions.ParseArgs(new[] { "--input", "x", "--tolerance-sigma", "-Infinity" });
            string? error = o.Validate();
            Assert.That(error, Is.Not.Null, "-Infinity tolerance-sigma должен быть отвергнут.");
            Assert.That(error, Does.Contain("--tolerance-sigma"));
        }

        [Test]
        public void Validate_FiniteThresholdOptions_PassValidation()
        {
            // Finite positive values for all three threshold options together with --aggregate
            // must pass, so the non-finite checks above do not reject valid input.
            var o = AnalyzerCliOptions.ParseArgs(new[]
            {
                "--input", "x", "--aggregate", "--tolerance-sigma", "2.5",
                "--hard-gate-multiplier", "4.0", "--max-jump-threshold", "1.5"
            });
            Assert.That(o.Validate(), Is.Null, "Конечные положительные значения порогов — валидная конфигурация.");
        }

        // ------------------------------------------------------------------
        //  Helpers
        // ------------------------------------------------------------------

        /// <summary>CLI-core for single-run BaselineResolver-wiring tests (без ProcessExit). Зеркалит main()-логику.</summary>
        private static int RunSingleCli(string[] args)
        {
            // Same order as the real entry point: parse, validate, resolve, check the scenario
            // rule, analyze, gate. The exit codes are 2 for configuration or baseline errors, 3
            // for a blocking gate and 0 otherwise.
            var o = AnalyzerCliOptions.ParseArgs(args);
            // The validation message is thrown away here; only the exit code matters to these
            // tests.
            if (o.Validate() != null) return 2;
            if (o.Aggregate) throw new InvalidOperationException("RunSingleCli — только single-run режим.");
            var resolution = BaselineResolver.Resolve(o.BaselinePath, o.Scenario);
            if (!resolution.IsOk) return 2;
            // PR-4 contract: metrics-JSON baseline без явного --scenario — runner error
            // (exit 2). CSV baseline работает как до PR-4 (одна trajectory, без gates).
            // baseline-metrics.json выбирается строго по --scenario, без silent fallback
            // к "unknown".
            if (resolution.BaselineMetricsJsonPath != null && !o.ScenarioExplicit) return 2;
            string inputPath = o.Input;
            // A directory input goes to AnalyzeDirectory. Otherwise the single path is passed as
            // both the frames and the events file.
            bool isDir = Directory.Exists(inputPath);
            var options = new SmoothnessAnalyzerOptions
            {
                Scenario = o.Scenario,
                Mode = o.Mode,
                ReferenceTrajectoryPath = resolution.ReferenceTrajectoryCsvPath,
                MaxFrameVisualJumpThresholdM = o.MaxJumpThresholdM
            };
            SmoothnessReport report = isDir
                ? SmoothnessAnalyzer.AnalyzeDirectory(inputPath, options)
                : SmoothnessAnalyzer.AnalyzeFiles(inputPath, inputPath, options);
            bool hardViolations = false;
            if (resolution.BaselineMetricsJsonPath != null)
            {
                // LoadOrNull returning null means no gate evaluation happens and the run ends with
                // exit 0.
                var bm = BaselineGateEvaluator.LoadOrNull(resolution.BaselineMetricsJsonPath, TextWriter.Null);
                if (bm != null)
                {
                    var r = BaselineGateEvaluator.Evaluate(report, bm, o.Scenario);
                    hardViolations = r.Blocking;
                }
            }
            return hardViolations ? 3 : 0;
        }

        /// <summary>
        /// A simpler variant of RunSingleCli without ParseArgs, Validate or the scenario-explicit
        /// rule. It always analyzes a directory, attaches the baseline_comparison section to the
        /// report and can write the report JSON. A resolver failure returns an empty report with
        /// exit 2.
        /// </summary>
        private static SmoothnessReport RunSingleAnalysis(
            string sessionDir,
            string baselinePath,
            string scenario,
            out int exitCode,
            string? outputPath = null)
        {
            var resolution = BaselineResolver.Resolve(baselinePath, scenario);
            if (!resolution.IsOk)
            {
                exitCode = 2;
                return new SmoothnessReport();
            }
            var options = new SmoothnessAnalyzerOptions
            {
                Scenario = scenario,
                ReferenceTrajectoryPath = resolution.ReferenceTrajectoryCsvPath
            };
            var report = SmoothnessAnalyzer.AnalyzeDirectory(sessionDir, options);
            bool hardViolations = false;
            if (resolution.BaselineMetricsJsonPath != null)
            {
                var bm = BaselineGateEvaluator.LoadOrNull(resolution.BaselineMetricsJsonPath, TextWriter.Null);
                if (bm != null)
                {
                    var gate = BaselineGateEvaluator.Evaluate(report, bm, scenario);
                    // The gate result is converted into the report's serializable comparison
                    // section, so it appears in ToJson output.
                    report.BaselineComparison = BaselineGateEvaluator.ToBaselineComparison(gate, scenario);
                    hardViolations = gate.Blocking;
                }
            }
            if (outputPath != null)
            {
                // The report is written before the exit code is derived, so a blocking gate never
                // prevents the file from appearing.
                File.WriteAllText(outputPath, report.ToJson());
            }
            exitCode = hardViolations ? 3 : 0;
            return report;
        }

        /// <summary>
        /// Writes a session as frames.csv plus a header-only events.csv. The aggregate run
        /// directories use the same file names.
        /// </summary>
        private static void WriteSessionDir(string dir, List<FrameSample> frames)
        {
            string framesPath = Path.Combine(dir, "frames.csv");
            string eventsPath = Path.Combine(dir, "events.csv");
            WriteFramesCsv(framesPath, frames);
            WriteEventsCsv(eventsPath, new List<EventSample>());
        }

        /// <summary>
        /// Jerky synthetic (visual_pos_y переключается между +0.5 и −0.5 м каждые 4 кадра) —
        /// даёт ненулевой jerk p95 на любой сессии.
        /// </summary>
        private static List<FrameSample> GenerateJerkyTrack(int frameCount, double sampleRateHz)
        {
            // Builds a track whose X advances at 1 m/s while Y zig-zags. The velocity columns stay
            // at (1, 0), and the input-only Y stays at 0, so only the visual, expected and
            // predicted tracks zig-zag.
            var frames = new List<FrameSample>(frameCount);
            double dt = 1000.0 / sampleRateHz;
            for (int i = 0; i < frameCount; i++)
            {
                double t = i * dt;
                float posX = (float)(i * dt / 1000.0);
                // Integer division groups frames in fours: frames 0–3 sit at +0.5, frames 4–7 at
                // −0.5, frames 8–11 at +0.5 again. At 120 Hz that is a 1 m step every 33.3 ms.
                float posY = ((i / 4) % 2 == 0) ? 0.5f : -0.5f;
                frames.Add(new FrameSample
                {
                    TimeMs = t,
                    VisualPosX = posX, VisualPosY = posY, VisualRotRad = 0f,
                    VisualVelX = 1.0f, VisualVelY = 0.0f,
                    ExpectedHermitePosX = posX, ExpectedHermitePosY = posY,
                    ExpectedHermiteVelX = 1.0f, ExpectedHermiteVelY = 0.0f,
                    PredictedPosX = posX, PredictedPosY = posY,
                    PredictedVelX = 1.0f, PredictedVelY = 0.0f,
                    InputOnlyPosX = posX, InputOnlyPosY = 0f,
                    InputOnlyVelX = 1.0f, InputOnlyVelY = 0.0f,
                    RenderSegmentMode = "ApplyInput", InputQueueLen = 0
                });
            }
            return frames;
        }

        /// <summary>
        /// Synthetic baseline-metrics.json. jerkHardGateMax управляет тем, сработают ли
        /// ворота `perceptual.intrinsic.jerk_per_speed` на свежей сессии.
        /// </summary>
        /// <param name="isPlaceholder">
        /// Добавляет каждой метрике `$note` с пометкой PLACEHOLDER.
        /// </param>
        /// <param name="jerkHardGateMax">
        /// `perceptual.intrinsic.jerk_per_speed.hard_gate_max` — контролирует срабатывание
        /// hard gate.
        /// </param>
        /// <param name="scoreMedian">
        /// median и p95 для `score.smoothness_0_100` (lower_is_violation).
        /// </param>
        /// <param name="scoreSigma">sigma для `score.smoothness_0_100`.</param>
        private static string BuildBaselineJson(
            string scenario,
            bool isPlaceholder,
            double jerkHardGateMax,
            double scoreMedian = 0.0,
            double scoreSigma = 0.0)
        {
            // The note text, when set, is appended to every metric object, including
            // teleport_count and score. The JSON has a schema version and a default tolerance,
            // then scenarios → scenario → metrics with ten metrics. Only the jerk limit and the
            // score statistics vary between calls.
            string note = isPlaceholder ? ", \"$note\": \"PLACEHOLDER — synthetic test baseline\"" : "";

            // Each generic metric gets median 1e9 by default, p95 0, sigma 0, tolerance 2.0 and
            // the given hard_gate_max in the higher-is-violation direction.
            string MetricJson(double max, double median = 1e9)
            {
                // "R" with the invariant culture formats doubles such as 0.0 or 1e9 as plain
                // '.'-decimal numbers, so the generated text stays valid JSON.
                return $"{{ \"median\": {median.ToString("R", Invariant)}, \"p95\": 0.0, " +
                       $"\"sigma\": 0.0, \"tolerance_sigma\": 2.0, " +
                       $"\"hard_gate_max\": {max.ToString("R", Invariant)}, " +
                       $"\"$gate_direction\": \"higher_is_violation\"{note} }}";
            }

            // Минимальный набор метрик, достаточный для evaluator-теста. $schema_version 1.0.0
            // (PR-4.2 Этап C). teleport_count гейтится $gate_rule median_plus_one,
            // score — lower_is_violation; у обоих нет hard_gate_max.
            return "{\n" +
                   "  \"$schema_version\": \"1.0.0\",\n" +
                   "  \"$tolerance_sigma_default\": 2.0,\n" +
                   "  \"scenarios\": {\n" +
                   $"    \"{scenario}\": {{\n" +
                   $"      \"metrics\": {{\n" +
                   $"        \"implementation.max_implementation_residual_m\": {MetricJson(1e9)},\n" +
                   $"        \"implementation.max_frame_visual_jump_m\": {MetricJson(1e9)},\n" +
                   $"        \"perceptual.intrinsic.jerk_per_speed\": {MetricJson(jerkHardGateMax)},\n" +
                   $"        \"perceptual.intrinsic.body_frame_lateral_oscillation_0_5_2hz\": {MetricJson(1e9)},\n" +
                   $"        \"perceptual.intrinsic.body_frame_lateral_oscillation_9_16hz\": {MetricJson(1e9)},\n" +
                   $"        \"perceptual.intrinsic.body_frame_lateral_oscillation_28_32hz\": {MetricJson(1e9)},\n" +
                   $"        \"perceptual.intrinsic.direction_stability_score\": {MetricJson(1e9)},\n" +
                   $"        \"perceptual.reference_relative.visual_vs_input_only_p95_m\": {MetricJson(1e9)},\n" +
                   $"        \"reconcile.teleport_count\": {{ \"median\": 0.0, \"p95\": 0.0, \"sigma\": 0.0, \"tolerance_sigma\": 2.0, \"$gate_rule\": \"median_plus_one\"{note} }},\n" +
                   $"        \"score.smoothness_0_100\": {{ \"median\": {scoreMedian.ToString("R", Invariant)}, \"p95\": {scoreMedian.ToString("R", Invariant)}, \"sigma\": {scoreSigma.ToString("R", Invariant)}, \"tolerance_sigma\": 2.0, \"$gate_direction\": \"lower_is_violation\"{note} }}\n" +
                   "      }\n" +
                   "    }\n" +
                   "  }\n" +
                   "}\n";
        }

        private static List<FrameSample> GenerateIdealReplay(int frameCount, double sampleRateHz)
        {
            // A perfect straight line at 1 m/s along X with Y = 0, where visual, expected,
            // predicted and input-only positions are all identical. With dt = 8.333 ms, frame 60
            // lies at x = 0.5.
            var frames = new List<FrameSample>(frameCount);
            double dt = 1000.0 / sampleRateHz;
            for (int i = 0; i < frameCount; i++)
            {
                double t = i * dt;
                // Position is computed in double and then narrowed to float, matching the float
                // fields of FrameSample.
                float posX = (float)(i * dt / 1000.0);
                frames.Add(new FrameSample
                {
                    TimeMs = t,
                    VisualPosX = posX, VisualPosY = 0f, VisualRotRad = 0f,
                    VisualVelX = 1.0f, VisualVelY = 0.0f,
                    ExpectedHermitePosX = posX, ExpectedHermitePosY = 0f,
                    ExpectedHermiteVelX = 1.0f, ExpectedHermiteVelY = 0.0f,
                    PredictedPosX = posX, PredictedPosY = 0f,
                    PredictedVelX = 1.0f, PredictedVelY = 0.0f,
                    InputOnlyPosX = posX, InputOnlyPosY = 0f,
                    InputOnlyVelX = 1.0f, InputOnlyVelY = 0.0f,
                    RenderSegmentMode = "ApplyInput", InputQueueLen = 0
                });
            }
            return frames;
        }

        /// <summary>
        /// Синтезирует shard из count кадров, продолжающий time_ms и visual_pos_x
        /// предыдущих shard'ов — для проверки порядка 10+ shard'ов.
        /// </summary>
        private static List<FrameSample> MakeShardFrames(int shardIndex, int count, double sampleRateHz)
        {
            // Builds one shard that continues where the previous shard ended, so joined shards
            // form a single monotonic series.
            var frames = new List<FrameSample>(count);
            double dt = 1000.0 / sampleRateHz;
            // For shard 3 with 20 samples, baseIndex is 60: indices 60–79, times 500 ms to 658.3
            // ms, and visual_pos_x from 60 to 79.
            int baseIndex = shardIndex * count;
            for (int i = 0; i < count; i++)
            {
                int idx = baseIndex + i;
                double t = idx * dt;
                // X equals the global index rather than a physical distance, so its only role is
                // to reveal the order of the shards.
                float posX = (float)idx;
                frames.Add(new FrameSample
                {
                    TimeMs = t,
                    VisualPosX = posX, VisualPosY = 0f, VisualRotRad = 0f,
                    VisualVelX = 1.0f, VisualVelY = 0.0f,
                    ExpectedHermitePosX = posX, ExpectedHermitePosY = 0f,
                    ExpectedHermiteVelX = 1.0f, ExpectedHermiteVelY = 0.0f,
                    PredictedPosX = posX, PredictedPosY = 0f,
                    PredictedVelX = 1.0f, PredictedVelY = 0.0f,
                    InputOnlyPosX = posX, InputOnlyPosY = 0f,
                    InputOnlyVelX = 1.0f, InputOnlyVelY = 0.0f,
                    RenderSegmentMode = "ApplyInput", InputQueueLen = 0
                });
            }
            return frames;
        }

        private static void WriteFramesCsv(string path, List<FrameSample> frames)
        {
            // StreamWriter(path) overwrites any existing file, and each WriteLine ends with the
            // platform newline.
            using var sw = new StreamWriter(path);
            sw.WriteLine(FramesHeader);
            foreach (var f in frames)
            {
                // Eighteen numeric fields use "R" to round-trip exactly, while the mode string and
                // the queue length use default formatting. The placeholder count must match
                // FramesHeader.
                sw.WriteLine(string.Format(Invariant,
                    "{0:R},{1:R},{2:R},{3:R},{4:R},{5:R}," +
                    "{6:R},{7:R},{8:R},{9:R}," +
                    "{10:R},{11:R},{12:R},{13:R}," +
                    "{14:R},{15:R},{16:R},{17:R}," +
                    "{18},{19}",
                    f.TimeMs, f.VisualPosX, f.VisualPosY, f.VisualRotRad,
                    f.VisualVelX, f.VisualVelY,
                    f.ExpectedHermitePosX, f.ExpectedHermitePosY, f.ExpectedHermiteVelX, f.ExpectedHermiteVelY,
                    f.PredictedPosX, f.PredictedPosY, f.PredictedVelX, f.PredictedVelY,
                    f.InputOnlyPosX, f.InputOnlyPosY, f.InputOnlyVelX, f.InputOnlyVelY,
                    f.RenderSegmentMode, f.InputQueueLen));
            }
        }

        private static void WriteEventsCsv(string path, List<EventSample> events)
        {
            // Boolean fields would be written as True/False by the default formatting, but with
            // the empty lists used here only the header is written.
            using var sw = new StreamWriter(path);
            sw.WriteLine(EventsHeader);
            foreach (var e in events)
            {
                sw.WriteLine(string.Format(Invariant,
                    "{0:R},{1},{2:R},{3},{4},{5:R}",
                    e.TimeMs, e.EventKind, e.PreReconcileErrorM,
                    e.AntiReversalClamped, e.TeleportSnap, e.CorrectionDebtMAfterEvent));
            }
        }

        /// <summary>
        /// Writes the two-column reference trajectory format the analyzer loads, with each point
        /// shifted by the offsets in float arithmetic.
        /// </summary>
        private static void WriteReferenceTrajectory(string path, List<FrameSample> frames, float offsetX, float offsetY)
        {
            using var sw = new StreamWriter(path);
            sw.WriteLine("visual_pos_x,visual_pos_y");
            foreach (var f in frames)
            {
                sw.WriteLine(string.Format(Invariant, "{0:R},{1:R}",
                    f.VisualPosX + offsetX, f.VisualPosY + offsetY));
            }
        }

        private static void CreateRunDir(string root, string runDirName)
        {
            // Each run is an identical 60-frame ideal replay with no events, so all runs of a
            // scenario produce the same metrics.
            string dir = Path.Combine(root, runDirName);
            Directory.CreateDirectory(dir);
            WriteFramesCsv(Path.Combine(dir, "frames.csv"), GenerateIdealReplay(60, 120.0));
            WriteEventsCsv(Path.Combine(dir, "events.csv"), new List<EventSample>());
        }

        /// <summary>
        /// Run-директория с конечными frame-данными и одной дописанной записью, в которой
        /// visual_pos_x заменено NaN/Infinity-токеном — имитирует битый прогон,
        /// дающий не-конечную метрику.
        /// </summary>
        private static void WriteRunDirWithNonFiniteFrame(string dir, string nonFiniteToken)
        {
            Directory.CreateDirectory(dir);
            // 20 finite frames are written normally first, and then one malformed row is appended.
            var frames = GenerateIdealReplay(20, 120.0);
            WriteFramesCsv(Path.Combine(dir, "frames.csv"), frames);
            // TimeMs — следующий за последним корректным кадром, visual_pos_x = NaN/Infinity.
            int lastIndex = frames.Count;
            double lastTime = lastIndex * (1000.0 / 120.0);
            // Sixteen ",0" fields fill columns 3–18. Together with time, the token, the mode and
            // the queue length, the row has the 20 fields of FramesHeader.
            string zeroTail = string.Concat(System.Linq.Enumerable.Repeat(",0", 16));
            string line = lastTime.ToString("R", Invariant) + "," + nonFiniteToken +
                          zeroTail + ",ApplyInput,0";
            // The earlier WriteLine already ended the last row, so this line starts on a fresh
            // line and gets its own LF.
            File.AppendAllText(Path.Combine(dir, "frames.csv"), line + "\n");
            WriteEventsCsv(Path.Combine(dir, "events.csv"), new List<EventSample>());
        }

        /// <summary>
        /// Извлекает JSON-блок одной метрики (от её ключа до первой закрывающей
        /// фигурной скобки) для целевых assertion-ов по полям без соседних метрик.
        /// </summary>
        private static string ExtractMetricBlock(string json, string metricKey)
        {
            // Ordinal search for the quoted key; only the first occurrence is used, and a missing
            // key fails the test at once.
            int keyIdx = json.IndexOf("\"" + metricKey + "\"", StringComparison.Ordinal);
            Assert.That(keyIdx, Is.GreaterThanOrEqualTo(0),
                $"Метрика '{metricKey}' не найдена в JSON.");
            int start = json.IndexOf('{', keyIdx);
            // Cutting at the first '}' works only because each metric object is flat. A nested
            // object inside a metric would truncate the block.
            int end = json.IndexOf('}', start);
            // The length end − start + 1 keeps both braces in the returned block.
            return json.Substring(start, end - start + 1);
        }

        private static double ExtractHardGateMax(string metricBlock)
        {
            // The search text is the key with its colon and no space. The value after the colon is
            // trimmed later, so a space there is still handled.
            int keyIdx = metricBlock.IndexOf("\"hard_gate_max\":", StringComparison.Ordinal);
            Assert.That(keyIdx, Is.GreaterThanOrEqualTo(0),
                "Блок метрики не содержит поля hard_gate_max.");
            int valueStart = keyIdx + "\"hard_gate_max\":".Length;
            // The value ends at the next comma or, if hard_gate_max is the last field, at the
            // closing brace. For example, `"hard_gate_max": 0.01,` yields " 0.01", which trims to
            // 0.01.
            int valueEnd = metricBlock.IndexOfAny(new[] { ',', '}' }, valueStart);
            string valueText = metricBlock.Substring(valueStart, valueEnd - valueStart).Trim();
            return double.Parse(valueText, NumberStyles.Float, Invariant);
        }

        private static string MakeTempCsv(string prefix)
        {
            // Only a path is built here and no file is created. "N" formats the GUID as 32 hex
            // digits without hyphens, which keeps names unique across runs.
            return Path.Combine(Path.GetTempPath(), prefix + Guid.NewGuid().ToString("N") + ".csv");
        }

        private static string MakeTempDir(string prefix)
        {
            // Unlike MakeTempCsv, the directory is created at once, because tests write files into
            // it straight away.
            string dir = Path.Combine(Path.GetTempPath(), prefix + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        private static void SafeDelete(string path)
        {
            // Directories are removed recursively and files directly. A path that never got
            // created is simply ignored.
            try
            {
                // IOException is swallowed so a cleanup failure, such as a file still held open,
                // does not hide the test's real result. Other exception types still propagate.
                if (Directory.Exists(path))
                {
                    Directory.Delete(path, recursive: true);
                }
                else if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (IOException) { }
        }
    }
}
