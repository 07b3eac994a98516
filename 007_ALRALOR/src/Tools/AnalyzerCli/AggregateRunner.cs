/*
 * Builds a baseline from repeated runs. Directories named <scenario>-run-NN are grouped by
 * scenario, each run is analysed, and per-metric statistics plus a gate rule are written to one
 * JSON file. Validation happens in stages: run counts, frame files, analysis, finite values and
 * canonical frames. Any failure returns an error before a single file is written. Statistics come
 * from Percentile and a population σ, and Number keeps every written value looking like a decimal.
 * An optional export writes one run's visual positions per scenario as a CSV, in shard time order.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using ALRALOR.Shared.Smoothness;

namespace ALRALOR.Tools.AnalyzerCli;

/// <summary>
/// --aggregate: builds baseline-metrics.json from run directories &lt;scenario&gt;-run-NN under the input
/// root (at least 3 runs per scenario, each with frames*.csv). Per metric it records median, p95, σ,
/// the tolerance and the gate: implementation sanity metrics have fixed hard gates, perceptual metrics
/// p95 × --hard-gate-multiplier, teleport_count median + 1, and the higher-is-better scores warn only.
/// Nothing is written when any run fails. With an export directory, one canonical run per scenario is
/// written as &lt;scenario&gt;.csv (visual_pos_x,visual_pos_y) in chronological shard order.
/// </summary>
public static class AggregateRunner
{
    /// <summary>
    /// A scenario with fewer runs than this fails the whole aggregation.
    /// </summary>
    public const int MinimumRuns = 3;
    public const double ResidualHardGateMax = 0.01;
    /// <summary>
    /// The scenario group is greedy: for "a-run-b-run-03" the scenario is "a-run-b" and n is "03".
    /// </summary>
    private static readonly Regex RunName = new(@"^(?<scenario>.+)-run-(?<n>\d+)$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Each gate kind selects one branch in BaselineJson: a fixed hard gate, p95 × multiplier, the
    /// median + 1 rule, or warn-only for higher-is-better scores.
    /// </summary>
    private enum Gate { Fixed, Perceptual, MedianPlusOne, LowerIsViolation }

    private sealed record Metric(string Key, Gate Gate, bool Optional = false);

    /// <summary>
    /// This order fixes the key order in each scenario's metrics object. It is also the set of keys
    /// read from every report.
    /// </summary>
    private static readonly Metric[] Metrics =
    {
        new("implementation.max_implementation_residual_m", Gate.Fixed),
        new("implementation.max_frame_visual_jump_m", Gate.Fixed),
        new("perceptual.intrinsic.jerk_per_speed", Gate.Perceptual),
        new("perceptual.intrinsic.body_frame_lateral_oscillation_0_5_2hz", Gate.Perceptual),
        new("perceptual.intrinsic.body_frame_lateral_oscillation_9_16hz", Gate.Perceptual),
        new("perceptual.intrinsic.body_frame_lateral_oscillation_28_32hz", Gate.Perceptual),
        new("perceptual.intrinsic.direction_stability_score", Gate.LowerIsViolation),
        new("perceptual.reference_relative.visual_vs_input_only_p95_m", Gate.Perceptual),
        new("perceptual.reference_relative.visual_vs_baseline_trajectory_p95_m", Gate.Perceptual, Optional: true),
        new("reconcile.teleport_count", Gate.MedianPlusOne),
        new("score.smoothness_0_100", Gate.LowerIsViolation),
    };

    public static AggregateResult Run(string root, string outputPath, AnalyzerCliOptions options, string? exportDir, TextWriter log)
    {
        ArgumentNullException.ThrowIfNull(options);
        // A null log is replaced by a sink, so the log calls below need no checks.
        log ??= TextWriter.Null;
        if (string.IsNullOrEmpty(root) || !Directory.Exists(root))
            return AggregateResult.Fail($"--input '{root}': директория прогонов не найдена.");

        var scenarios = new SortedDictionary<string, List<string>>(StringComparer.Ordinal);
        // Directories are visited in ordinal order, so each scenario's run list is ordinal-sorted.
        // The SortedDictionary keeps scenarios in ordinal order too, which makes the output order
        // stable.
        foreach (string dir in Directory.GetDirectories(root).OrderBy(d => d, StringComparer.Ordinal))
        {
            Match m = RunName.Match(Path.GetFileName(dir));
            if (!m.Success) continue;
            string scenario = m.Groups["scenario"].Value;
            // With a filter, only the exactly matching (case-sensitive) scenario is kept. A filter
            // that matches nothing ends in the failure for having no run directories.
            if (options.ScenarioFilter is { } filter && !string.Equals(filter, scenario, StringComparison.Ordinal)) continue;
            if (!scenarios.TryGetValue(scenario, out var runs)) scenarios[scenario] = runs = new List<string>();
            runs.Add(dir);
        }
        if (scenarios.Count == 0)
            return AggregateResult.Fail($"--input '{root}': нет директорий прогонов вида <scenario>-run-NN.");
        // These cheap checks cover every scenario before any analysis runs, so a short or
        // frameless scenario fails fast.
        foreach (var (scenario, runs) in scenarios)
        {
            if (runs.Count < MinimumRuns)
                return AggregateResult.Fail($"сценарий '{scenario}': {runs.Count} прогон(а), нужно не меньше {MinimumRuns}.");
            foreach (string run in runs)
                if (Directory.GetFiles(run, "frames*.csv").Length == 0)
                    return AggregateResult.Fail($"{run}: нет frames*.csv — прогон без frames-файлов не агрегируется.");
        }

        // Every run is analysed before anything is written.
        var values = new SortedDictionary<string, Dictionary<string, List<double>>>(StringComparer.Ordinal);
        foreach (var (scenario, runs) in scenarios)
        {
            // The reference trajectory is looked up under the input root. When it is absent, null
            // is passed and the analyzer runs without a reference.
            string reference = Path.Combine(root, BaselineResolver.TrajectoriesDirectory, scenario + ".csv");
            var perMetric = new Dictionary<string, List<double>>(StringComparer.Ordinal);
            foreach (string run in runs)
            {
                SmoothnessReport report;
                try
                {
                    report = SmoothnessAnalyzer.AnalyzeDirectory(run, new SmoothnessAnalyzerOptions
                    {
                        Scenario = scenario,
                        Mode = options.Mode,
                        ReferenceTrajectoryPath = File.Exists(reference) ? reference : null,
                        MaxFrameVisualJumpThresholdM = options.MaxJumpThresholdM,
                    });
                }
                catch (Exception e) when (e is IOException or FormatException or InvalidDataException or ArgumentException)
                {
                    // Only these four exception kinds turn into a failed aggregation; any other
                    // exception propagates out of Run.
                    return AggregateResult.Fail($"{run}: анализ не удался: {e.Message}");
                }
                var bad = new List<string>();
                foreach (Metric metric in Metrics)
                {
                    // Metrics the report gives no value for are skipped, so a metric's list can
                    // hold fewer entries than there are runs, or none at all.
                    double? value = BaselineGateEvaluator.Resolve(report, metric.Key);
                    if (value is not { } v) continue;
                    // A non-finite value is still appended, but the run then fails below, so
                    // nothing is written.
                    if (!double.IsFinite(v)) bad.Add($"метрики '{metric.Key}' = {v.ToString(CultureInfo.InvariantCulture)}");
                    if (!perMetric.TryGetValue(metric.Key, out var list)) perMetric[metric.Key] = list = new List<double>();
                    list.Add(v);
                }
                if (bad.Count > 0)
                    return AggregateResult.Fail($"{run}: не-конечное значение {string.Join("; ", bad)} — прогон непригоден для эталона.");
                log.WriteLine($"[aggregate] {scenario}: {Path.GetFileName(run)} проанализирован.");
            }
            // Stored for the scenario only after every one of its runs has passed.
            values[scenario] = perMetric;
        }

        var canonical = new Dictionary<string, List<FrameSample>>(StringComparer.Ordinal);
        // Canonical frames are loaded before the baseline is written, so an empty canonical run
        // also leaves nothing on disk.
        if (exportDir != null)
        {
            foreach (var (scenario, runs) in scenarios)
            {
                // The canonical run is runs[0], the ordinal-first directory name of the scenario.
                List<FrameSample> frames = ChronologicalFrames(runs[0]);
                if (frames.Count == 0)
                    return AggregateResult.Fail($"сценарий '{scenario}': канонический прогон {runs[0]} не содержит кадров — canonical CSV не экспортируется.");
                canonical[scenario] = frames;
            }
        }

        // Resolving to a full path first means a bare file name still yields a parent directory to
        // create.
        string? outDir = Path.GetDirectoryName(Path.GetFullPath(outputPath));
        if (!string.IsNullOrEmpty(outDir)) Directory.CreateDirectory(outDir);
        // $run_count_per_scenario is the smallest run count across scenarios; for example, 3 and 5
        // runs give 3.
        File.WriteAllText(outputPath, BaselineJson(values, scenarios.Values.Min(r => r.Count), options), new UTF8Encoding(false));
        log.WriteLine($"[aggregate] baseline-metrics записан: {outputPath}");
        if (exportDir != null)
        {
            Directory.CreateDirectory(exportDir);
            foreach (var (scenario, frames) in canonical)
            {
                // Positions use round-trip formatting in the invariant culture, so the CSV reads
                // back to the same doubles on any locale.
                var csv = new StringBuilder("visual_pos_x,visual_pos_y\n");
                foreach (FrameSample f in frames)
                    csv.Append(f.VisualPosX.ToString("R", CultureInfo.InvariantCulture)).Append(',')
                        .Append(f.VisualPosY.ToString("R", CultureInfo.InvariantCulture)).Append('\n');
                string path = Path.Combine(exportDir, scenario + ".csv");
                File.WriteAllText(path, csv.ToString(), new UTF8Encoding(false));
                log.WriteLine($"[aggregate] canonical CSV: {path}");
            }
        }
        return AggregateResult.Ok();
    }

    /// <summary>The frames of a run, its shards ordered by their first time_ms (then by name).</summary>
    private static List<FrameSample> ChronologicalFrames(string run)
    {
        // Each shard is loaded once and sorted by the time of its first frame. Empty shards sort
        // last via +∞, and equal times fall back to ordinal path order. For example, frames-b.csv
        // starting at 0 ms comes before frames-a.csv starting at 500 ms.
        var shards = Directory.GetFiles(run, "frames*.csv")
            .Select(path => (Path: path, Frames: SmoothnessAnalyzer.LoadFrames(path)))
            .OrderBy(s => s.Frames.Count > 0 ? s.Frames[0].TimeMs : double.PositiveInfinity)
            .ThenBy(s => s.Path, StringComparer.Ordinal);
        // Frames within a shard keep their file order.
        return shards.SelectMany(s => s.Frames).ToList();
    }

    private static string BaselineJson(SortedDictionary<string, Dictionary<string, List<double>>> values, int runCount, AnalyzerCliOptions options)
    {
        using var buffer = new MemoryStream();
        using (var w = new Utf8JsonWriter(buffer, new JsonWriterOptions { Indented = true }))
        {
            w.WriteStartObject();
            w.WriteString("$schema_version", "1.0.0");
            w.WriteString("$ref_commit", "");
            w.WriteString("$generated_by", "ALRALOR.Tools.AnalyzerCli --aggregate");
            // UTC timestamp to the second, formatted in the invariant culture.
            w.WriteString("$collected_at", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture));
            w.WriteNumber("$run_count_per_scenario", runCount);
            w.WritePropertyName("$tolerance_sigma_default");
            // WriteRawValue with Number keeps a decimal point, so 2 is written as 2.0.
            w.WriteRawValue(Number(options.ToleranceSigma));
            w.WriteStartObject("scenarios");
            foreach (var (scenario, perMetric) in values)
            {
                w.WriteStartObject(scenario);
                w.WriteStartObject("metrics");
                foreach (Metric metric in Metrics)
                {
                    // Metrics with no collected values get no entry, which also keeps Percentile
                    // from being given an empty array.
                    if (!perMetric.TryGetValue(metric.Key, out var list) || list.Count == 0) continue;
                    var sorted = list.OrderBy(v => v).ToArray();
                    double median = Percentile(sorted, 0.5), p95 = Percentile(sorted, 0.95);
                    double mean = sorted.Average();
                    // Population standard deviation, dividing by n rather than n − 1. For example,
                    // values 1, 2, 3 give a mean of 2 and σ = √(2/3) ≈ 0.816.
                    double sigma = Math.Sqrt(sorted.Sum(v => (v - mean) * (v - mean)) / sorted.Length);
                    w.WriteStartObject(metric.Key);
                    w.WritePropertyName("median"); w.WriteRawValue(Number(median));
                    w.WritePropertyName("p95"); w.WriteRawValue(Number(p95));
                    w.WritePropertyName("sigma"); w.WriteRawValue(Number(sigma));
                    w.WritePropertyName("tolerance_sigma"); w.WriteRawValue(Number(options.ToleranceSigma));
                    switch (metric.Gate)
                    {
                        case Gate.Fixed:
                            // Only the frame-jump metric takes the command-line threshold; the
                            // residual metric gets ResidualHardGateMax (0.01).
                            double fixedGate = metric.Key == "implementation.max_frame_visual_jump_m" ? options.MaxJumpThresholdM : ResidualHardGateMax;
                            w.WritePropertyName("hard_gate_max"); w.WriteRawValue(Number(fixedGate));
                            w.WriteString("$gate_direction", BaselineGateEvaluator.HigherIsViolation);
                            w.WriteString("$note", "implementation sanity: фиксированный hard_gate_max (§2.3.D), не p95 × multiplier");
                            break;
                        case Gate.Perceptual:
                            // For example, a p95 of 0.2 with multiplier 5 writes hard_gate_max
                            // 1.0.
                            w.WritePropertyName("hard_gate_max"); w.WriteRawValue(Number(p95 * options.HardGateMultiplier));
                            w.WriteString("$gate_direction", BaselineGateEvaluator.HigherIsViolation);
                            w.WriteString("$note", "derived: hard_gate_max = p95 × hard-gate-multiplier");
                            break;
                        // No hard_gate_max is written here; the named gate rule takes its place.
                        case Gate.MedianPlusOne:
                            w.WriteString("$gate_direction", BaselineGateEvaluator.HigherIsViolation);
                            w.WriteString("$gate_rule", BaselineGateEvaluator.MedianPlusOne);
                            w.WriteString("$note", "teleport hard gate = median + 1 (integer)");
                            break;
                        // Only LowerIsViolation reaches this branch: it writes no hard gate, only
                        // the lower-is-violation direction.
                        default:
                            w.WriteString("$gate_direction", BaselineGateEvaluator.LowerIsViolation);
                            w.WriteString("$note", "higher is better: warning below median − tolerance·σ, no hard gate");
                            break;
                    }
                    w.WriteEndObject();
                }
                w.WriteEndObject();
                w.WriteEndObject();
            }
            w.WriteEndObject();
            w.WriteEndObject();
        }
        // A trailing newline ends the text. Run writes it with UTF8Encoding(false), so the file
        // has no byte-order mark.
        return Encoding.UTF8.GetString(buffer.ToArray()) + "\n";
    }

    /// <summary>Linear-interpolated percentile of sorted values.</summary>
    private static double Percentile(double[] sorted, double q)
    {
        // Interpolates linearly between neighbours. For [1, 2, 3, 4] and q = 0.95, position =
        // 2.85, lo = 2 and hi = 3, giving 3 + 1 × 0.85 = 3.85. Clamping hi keeps q = 1 and
        // single-value arrays in range.
        double position = q * (sorted.Length - 1);
        int lo = (int)Math.Floor(position), hi = Math.Min(lo + 1, sorted.Length - 1);
        return sorted[lo] + (sorted[hi] - sorted[lo]) * (position - lo);
    }

    /// <summary>A JSON number that always shows a decimal point (2 → 2.0).</summary>
    private static string Number(double value)
    {
        string text = value.ToString("R", CultureInfo.InvariantCulture);
        // Exponent forms such as 1E-05 are left as they are; 2 becomes 2.0.
        return text.Contains('.') || text.Contains('E') || text.Contains('e') ? text : text + ".0";
    }
}
