/*
 * Holds the data for the smoothness gate: two read-only result records that are filled once
 * through their constructors, and a mutable model of the baseline file that System.Text.Json fills
 * through the JsonPropertyName mappings. The baseline nests as file, then Scenarios under string
 * keys, then Metrics under string keys, then MetricBaseline. When a key is missing from the JSON,
 * the property initializers act as defaults: tolerances fall back to 2.0 and the dictionaries
 * start empty, so a lookup finds nothing instead of hitting null.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ALRALOR.Shared.Smoothness
{
    /// <summary>
    /// Values are set only in the constructor. The constructor does no validation, so a null metric
    /// or message is stored as given.
    /// </summary>
    public sealed class ViolationDetail
    {
        public string Metric { get; }
        public ViolationSeverity Severity { get; }
        public double ReportValue { get; }
        public double Threshold { get; }
        public string Message { get; }

        public ViolationDetail(string metric, ViolationSeverity severity, double reportValue, double threshold, string message)
        {
            Metric = metric;
            Severity = severity;
            ReportValue = reportValue;
            Threshold = threshold;
            Message = message;
        }
    }

    /// <summary>Итог оценки Gate для PR-matrix `smoothness-regress` (required check).</summary>
    public sealed class GateEvaluationResult
    {
        public GateOutcome Outcome { get; }
        public bool Blocking { get; }
        public IReadOnlyList<ViolationDetail> Violations { get; }
        public bool BaselineUnavailable { get; }

        public GateEvaluationResult(
            GateOutcome outcome,
            bool blocking,
            IReadOnlyList<ViolationDetail> violations,
            bool baselineUnavailable)
        {
            Outcome = outcome;
            Blocking = blocking;
            // The list reference is stored as passed, not copied. If the caller later changes that
            // list, this result changes with it.
            Violations = violations;
            BaselineUnavailable = baselineUnavailable;
        }
    }

    /// <summary>
    /// DOP-baseline-файл `benchmarks/smoothness-master-baseline.json` (транзиентный CI-артефакт,
    /// НЕ коммитится — ADR-0031/docs/testing.md §2.4). Схема — `.claude/skills/u2-smoothness-regress/
    /// references/baseline-metrics-schema.md`. JSON-ключи зеркалят имена полей Python JSON
    /// (`median`, `p95`, `sigma`, `tolerance_sigma`, `hard_gate_max`) через [JsonPropertyName].
    /// `hard_gate_max==null` → метрика только в DOP-вердикте (Gate не применяет absolute
    /// check). `tolerance_sigma` задан в КАЖДОЙ метрике: `tick_ms.p95=3` вместо дефолта `2` для
    /// `interest_set_update_ms.p95`/`net_*` — сознательный asymmetric tolerance (скрипт
    /// `build_baseline_for_branch.py`, docstring). Для остальных метрик значение `2` — fallback
    /// паритет с DOP-угадыванием `u2-concurrent-compare/scripts/analyze.py::sigma_tol()`.
    /// </summary>
    public sealed class BaselineMetricsFile
    {
        /// <summary>
        /// The null! only silences nullable warnings. If the file lacks this key, the property
        /// stays null at runtime, and the same holds for the other string properties here.
        /// </summary>
        [JsonPropertyName("$schema_version")] public string SchemaVersion { get; set; } = null!;
        [JsonPropertyName("$ref_commit")] public string RefCommit { get; set; } = null!;
        [JsonPropertyName("$generated_by")] public string GeneratedBy { get; set; } = null!;
        [JsonPropertyName("$collected_at")] public string CollectedAt { get; set; } = null!;
        /// <summary>
        /// This is a plain int, so a missing key leaves it at 0 rather than failing
        /// deserialization.
        /// </summary>
        [JsonPropertyName("$run_count_per_scenario")] public int RunCountPerScenario { get; set; }
        /// <summary>
        /// The initializer applies only when the key is absent. A value in the file overrides it.
        /// </summary>
        [JsonPropertyName("$tolerance_sigma_default")] public double ToleranceSigmaDefault { get; set; } = 2.0;
        [JsonPropertyName("scenarios")] public Dictionary<string, ScenarioBaseline> Scenarios { get; set; } = new();
    }

    public sealed class ScenarioBaseline
    {
        [JsonPropertyName("metrics")] public Dictionary<string, MetricBaseline> Metrics { get; set; } = new();
    }

    public sealed class MetricBaseline
    {
        [JsonPropertyName("median")] public double Median { get; set; }
        [JsonPropertyName("p95")] public double P95 { get; set; }
        [JsonPropertyName("sigma")] public double Sigma { get; set; }
        /// <summary>
        /// It is nullable so that a missing key or a JSON null stays distinct from a real limit of
        /// 0.
        /// </summary>
        [JsonPropertyName("hard_gate_max")] public double? HardGateMax { get; set; }

        [JsonPropertyName("$gate_direction")] public string GateDirection { get; set; } = null!;
        [JsonPropertyName("$gate_rule")] public string GateRule { get; set; } = null!;
        [JsonPropertyName("$note")] public string Note { get; set; } = null!;
        /// <summary>
        /// This per-metric default is independent of ToleranceSigmaDefault. No code here links the
        /// two values, so changing the file-level default does not change this fallback.
        /// </summary>
        [JsonPropertyName("tolerance_sigma")] public double ToleranceSigma { get; set; } = 2.0;
    }
}
