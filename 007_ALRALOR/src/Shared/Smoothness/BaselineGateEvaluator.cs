using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ALRALOR.Shared.Smoothness
{
    /// <summary>
    /// Gate of a smoothness report against a baseline-metrics.json. Per metric (a dotted path of the
    /// report's JSON names): <c>higher_is_violation</c> fires the hard gate above <c>hard_gate_max</c> (and
    /// on a non-finite value) and warns above median + tolerance·σ; <c>lower_is_violation</c> only warns,
    /// below median − tolerance·σ or on a non-finite value; <c>median_plus_one</c> fires above
    /// (int)median + 1. All comparisons are strict. A missing scenario or a placeholder baseline warns and
    /// never blocks.
    /// </summary>
    public static class BaselineGateEvaluator
    {
        public const string HigherIsViolation = "higher_is_violation";
        public const string LowerIsViolation = "lower_is_violation";
        public const string MedianPlusOne = "median_plus_one";
        public const string PlaceholderMarker = "PLACEHOLDER";

        /// <summary>The baseline, or null when the file does not exist. Malformed JSON throws a
        /// JsonException naming the file.</summary>
        public static BaselineMetricsFile? LoadOrNull(string path, TextWriter log)
        {
            log ??= TextWriter.Null;
            // An empty path counts as missing. The gate is then skipped, not failed.
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                log.WriteLine($"[smoothness-gate] baseline не найден: {path} — gate не применяется.");
                return null;
            }
            try
            {
                return JsonSerializer.Deserialize<BaselineMetricsFile>(File.ReadAllText(path))
                    ?? throw new JsonException($"{path}: пустой baseline-metrics.");
            }
            catch (JsonException e)
            {
                // This rethrows with the path in the message while keeping the original line,
                // position and inner exception.
                throw new JsonException($"{path}: baseline-metrics не разбирается: {e.Message}", e.Path, e.LineNumber, e.BytePositionInLine, e);
            }
        }

        public static GateEvaluationResult Evaluate(SmoothnessReport report, BaselineMetricsFile baseline, string scenario)
        {
            if (report is null) throw new ArgumentNullException(nameof(report));
            if (baseline is null) throw new ArgumentNullException(nameof(baseline));
            // An unknown or null scenario warns, never blocks, and marks the baseline unavailable.
            if (scenario is null || !baseline.Scenarios.TryGetValue(scenario, out ScenarioBaseline? entry) || entry is null)
                return new GateEvaluationResult(GateOutcome.WarningFlag, false, Array.Empty<ViolationDetail>(), true);
            // A placeholder note on any single metric disables the gate for the whole scenario.
            if (entry.Metrics.Values.Any(m => m?.Note != null && m.Note.Contains(PlaceholderMarker, StringComparison.Ordinal)))
                return new GateEvaluationResult(GateOutcome.WarningFlag, false, Array.Empty<ViolationDetail>(), true);

            var violations = new List<ViolationDetail>();
            // Ordinal key order keeps the violation list in the same order on every run.
            foreach (var (key, metric) in entry.Metrics.OrderBy(kv => kv.Key, StringComparer.Ordinal))
            {
                if (metric is null) continue;
                double? found = Resolve(report, key);
                // Metrics the report does not hold are skipped silently.
                if (found is not { } value) continue;
                string shown = value.ToString("R", CultureInfo.InvariantCulture);
                double band = metric.Median + metric.ToleranceSigma * metric.Sigma;
                // median_plus_one is tested before gate_direction, so it wins when both are set.
                if (string.Equals(metric.GateRule, MedianPlusOne, StringComparison.Ordinal))
                {
                    // The cast truncates. Example: median 2.7 gives limit 3, so 3 passes and 3.5
                    // fires the hard gate. The tolerance band can still warn below the limit.
                    int limit = (int)metric.Median + 1;
                    if (!double.IsFinite(value) || value > limit)
                        violations.Add(new ViolationDetail(key, ViolationSeverity.Hard, value, limit,
                            $"{key} = {shown} > median + 1 = {limit}"));
                    else if (value > band)
                        violations.Add(new ViolationDetail(key, ViolationSeverity.Warning, value, band,
                            $"{key} = {shown} > median + {metric.ToleranceSigma}σ = {band.ToString("R", CultureInfo.InvariantCulture)}"));
                }
                else if (string.Equals(metric.GateDirection, LowerIsViolation, StringComparison.Ordinal))
                {
                    // This direction only ever warns, even on a non-finite value.
                    double floor = metric.Median - metric.ToleranceSigma * metric.Sigma;
                    if (!double.IsFinite(value))
                        violations.Add(new ViolationDetail(key, ViolationSeverity.Warning, value, floor,
                            $"{key} = {shown}: значение не конечно"));
                    else if (value < floor)
                        violations.Add(new ViolationDetail(key, ViolationSeverity.Warning, value, floor,
                            $"{key} = {shown} < median − {metric.ToleranceSigma}σ = {floor.ToString("R", CultureInfo.InvariantCulture)}"));
                }
                else
                {
                    // This branch serves higher_is_violation and any unrecognised or absent
                    // direction.
                    if (!double.IsFinite(value))
                        violations.Add(new ViolationDetail(key, ViolationSeverity.Hard, value, metric.HardGateMax ?? band,
                            $"{key} = {shown}: значение не конечно, метрика непригодна"));
                    else if (metric.HardGateMax is { } hard && value > hard)
                        violations.Add(new ViolationDetail(key, ViolationSeverity.Hard, value, hard,
                            $"{key} = {shown} > hard_gate_max = {hard.ToString("R", CultureInfo.InvariantCulture)}"));
                    else if (value > band)
                        violations.Add(new ViolationDetail(key, ViolationSeverity.Warning, value, band,
                            $"{key} = {shown} > median + {metric.ToleranceSigma}σ = {band.ToString("R", CultureInfo.InvariantCulture)}"));
                }
            }

            bool hardFired = violations.Any(v => v.Severity == ViolationSeverity.Hard);
            // Hard outranks warning: any hard violation makes the outcome hard and blocking.
            GateOutcome outcome = hardFired ? GateOutcome.HardGateFired
                : violations.Count > 0 ? GateOutcome.WarningFlag : GateOutcome.NoViolations;
            return new GateEvaluationResult(outcome, hardFired, violations, false);
        }

        /// <summary>The report section of a gate result.</summary>
        public static BaselineComparison ToBaselineComparison(GateEvaluationResult gate, string scenario)
        {
            if (gate is null) throw new ArgumentNullException(nameof(gate));
            return new BaselineComparison
            {
                Blocking = gate.Blocking,
                BaselineUnavailable = gate.BaselineUnavailable,
                Outcome = gate.Outcome switch
                {
                    GateOutcome.HardGateFired => "hard_gate_fired",
                    GateOutcome.WarningFlag => "warning_flag",
                    _ => "no_violations",
                },
                Scenario = scenario ?? string.Empty,
                Violations = gate.Violations.Select(v => new BaselineComparisonViolation
                {
                    Metric = v.Metric,
                    Actual = v.ReportValue,
                    Threshold = v.Threshold,
                    Severity = v.Severity == ViolationSeverity.Hard ? "hard" : "warning",
                    Message = v.Message,
                }).ToList(),
            };
        }

        /// <summary>
        /// The value at a dotted path of the report's JSON names (e.g. "reconcile.teleport_count");
        /// null when the path names nothing or holds no value.
        /// </summary>
        public static double? Resolve(SmoothnessReport report, string metricKey)
        {
            object? node = report;
            // Segments are matched to [JsonPropertyName] names by exact ordinal comparison.
            // Properties without that attribute can never be reached.
            foreach (string name in metricKey.Split('.'))
            {
                if (node is null) return null;
                PropertyInfo? property = node.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                    .FirstOrDefault(p => string.Equals(p.GetCustomAttribute<JsonPropertyNameAttribute>()?.Name, name, StringComparison.Ordinal));
                if (property is null) return null;
                node = property.GetValue(node);
            }
            // Only double, float, int and long yield a value; any other type gives null. A
            // nullable number with a value is boxed as its underlying type and so still matches.
            return node switch
            {
                double d => d,
                float f => f,
                int i => i,
                long l => l,
                _ => null,
            };
        }
    }
}
