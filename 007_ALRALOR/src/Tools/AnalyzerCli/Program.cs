/*
 * Entry point of the analyzer: parses and validates the arguments, then either hands off to
 * AggregateRunner or analyses one session. The single-session path resolves --baseline and
 * analyses a directory or a frames file. It then optionally evaluates the baseline gate, attaches
 * the result to the report, and writes the report JSON to a file or stdout. Errors before the
 * report exists return 2; a blocking gate returns 3, but only after the report is written.
 */
using ALRALOR.Shared.Smoothness;

namespace ALRALOR.Tools.AnalyzerCli;

/// <summary>
/// Smoothness analyzer: one session (frames*.csv, events*.csv) into a report, gated against a
/// baseline; or --aggregate of many runs into baseline-metrics.json.
/// Exit codes: 0 — done (gate passed or only warned); 2 — usage, input or baseline error; 3 — the
/// baseline's hard gate fired (the report is still written).
/// </summary>
public static class Program
{
    public const string Version = "1.0.0";

    public static int Main(string[] args)
    {
        AnalyzerCliOptions o;
        try
        {
            // ParseArgs signals bad arguments with ArgumentException; the message goes to stderr
            // and the exit code is 2.
            o = AnalyzerCliOptions.ParseArgs(args);
        }
        catch (ArgumentException e)
        {
            Console.Error.WriteLine(e.Message);
            return 2;
        }
        string? error = o.Validate();
        if (error != null)
        {
            Console.Error.WriteLine(error);
            return 2;
        }
        // Help and version are checked after Validate, so an invalid combination still exits 2
        // even when --help is given.
        if (o.ShowHelp)
        {
            Console.WriteLine(Usage);
            return 0;
        }
        if (o.ShowVersion)
        {
            Console.WriteLine("ALRALOR.Tools.AnalyzerCli " + Version);
            return 0;
        }

        if (o.Aggregate)
        {
            // Without --output, the baseline is written inside the input root as
            // baseline-metrics.json. The exit code comes from the runner's result.
            var result = AggregateRunner.Run(o.Input!, o.Output ?? Path.Combine(o.Input!, BaselineResolver.MetricsFileName),
                o, o.ExportCanonicalCsvDir, Console.Out);
            if (result.ErrorMessage != null) Console.Error.WriteLine(result.ErrorMessage);
            return result.ExitCode;
        }

        var resolution = BaselineResolver.Resolve(o.BaselinePath, o.Scenario);
        if (!resolution.IsOk)
        {
            Console.Error.WriteLine(resolution.ErrorMessage);
            return 2;
        }
        if (resolution.Warning != null) Console.Error.WriteLine(resolution.Warning);
        // Baseline metrics are chosen by scenario, so a metrics baseline with a defaulted scenario
        // is refused. A trajectory CSV alone needs no explicit scenario.
        if (resolution.BaselineMetricsJsonPath != null && !o.ScenarioExplicit)
        {
            Console.Error.WriteLine("--baseline с baseline-metrics.json требует явного --scenario (метрики выбираются по сценарию).");
            return 2;
        }

        var options = new SmoothnessAnalyzerOptions
        {
            Scenario = o.Scenario,
            Mode = o.Mode,
            ReferenceTrajectoryPath = resolution.ReferenceTrajectoryCsvPath,
            MaxFrameVisualJumpThresholdM = o.MaxJumpThresholdM,
        };
        SmoothnessReport report;
        try
        {
            // A directory is analysed as a session. Otherwise the input is a frames file, and
            // --events defaults to that same path.
            report = Directory.Exists(o.Input)
                ? SmoothnessAnalyzer.AnalyzeDirectory(o.Input!, options)
                : SmoothnessAnalyzer.AnalyzeFiles(o.Input!, o.EventsPath ?? o.Input!, options);
        }
        catch (Exception e) when (e is IOException or FormatException or InvalidDataException or ArgumentException)
        {
            Console.Error.WriteLine($"{o.Input}: {e.Message}");
            return 2;
        }

        bool blocking = false;
        if (resolution.BaselineMetricsJsonPath != null)
        {
            BaselineMetricsFile? baseline;
            try
            {
                // A JsonException while loading counts as an input error (exit 2). A null result
                // skips gating and leaves blocking false.
                baseline = BaselineGateEvaluator.LoadOrNull(resolution.BaselineMetricsJsonPath, Console.Error);
            }
            catch (System.Text.Json.JsonException e)
            {
                Console.Error.WriteLine(e.Message);
                return 2;
            }
            if (baseline != null)
            {
                var gate = BaselineGateEvaluator.Evaluate(report, baseline, o.Scenario);
                // The comparison is attached before ToJson, so the written report carries the gate
                // outcome. Each violation is also printed to stderr.
                report.BaselineComparison = BaselineGateEvaluator.ToBaselineComparison(gate, o.Scenario);
                blocking = gate.Blocking;
                foreach (var v in gate.Violations) Console.Error.WriteLine($"[{v.Severity}] {v.Message}");
            }
        }

        string json = report.ToJson();
        if (o.Output != null)
        {
            // Parent directories of the output path are created first.
            string? dir = Path.GetDirectoryName(Path.GetFullPath(o.Output));
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(o.Output, json);
        }
        else
        {
            Console.WriteLine(json);
        }
        // Exits 3 only when the gate was blocking; warnings alone still exit 0.
        return blocking ? 3 : 0;
    }

    private const string Usage =
        "usage: analyzer --input <session dir | frames.csv> [--events <events.csv>] [--output <report.json>]\n" +
        "                [--scenario <name>] [--mode <mode>] [--baseline <baseline dir | baseline-metrics.json | trajectory.csv>]\n" +
        "                [--max-jump-threshold <m>]\n" +
        "       analyzer --aggregate --input <root with <scenario>-run-NN dirs> [--output <baseline-metrics.json>]\n" +
        "                [--scenario-filter <name>] [--tolerance-sigma 2.0] [--hard-gate-multiplier 5.0]\n" +
        "                [--max-jump-threshold <m>] [--export-canonical-csv <dir>]\n" +
        "exit codes: 0 ok (warnings allowed), 2 usage/input/baseline error, 3 hard gate fired";
}
