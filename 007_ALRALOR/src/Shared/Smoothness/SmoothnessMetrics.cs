using System.Numerics;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ALRALOR.Shared.Smoothness
{
	#region ─── Result Types ───────────────────────────────────────────────

	/// <summary>
	/// Reconciliation diagnostics emitted by the soak runner.
	/// Tracks how often the client had to correct its predicted transform
	/// against server’ snapshots, and whether teleports occurred.
	/// </summary>
	public sealed class ReconcileDiagnostics
	{
		/// <summary>
		/// Number of times the client corrected its predicted transform against a server snapshot.
		/// </summary>
		[JsonPropertyName("reconcile_count")]
		public int ReconcileCount { get; set; }

		[JsonPropertyName("teleport_count")] 
		public int TeleportCount { get; set; }

		[JsonPropertyName("anti_reversal_clamp_count")]
		public int AntiReversalClampCount { get; set; }

		/// <summary>Largest divergence seen right before a reconciliation (metres).</summary>
		[JsonPropertyName("max_pre_reconcile_error_m")]
		public double MaxPreReconcileErrorM { get; set; }

		/// <summary>
		/// Pearson correlation between per-frame position error and per-frame
		/// jerk peak, computed over the entire soak.
		/// </summary>
		[JsonPropertyName("pearson_correlation_error_vs_jerk_peak")]
		public double PearsonCorrelationErrorVsJerkPeak { get; set; }
	}

	/// <summary>
	/// Internal smoothness score blend.
	///
	/// `smoothness_0_100` is an **internal metric**, NOT a gameplay telemetry
	/// field.  Its default weights are:
	///
	///   - 40 pts  – intrinsic.
	///   - 50 pts  – reference-relative.
	///   - 10 pts  – reconciliation.
	/// </summary>
	public sealed class SmoothnessScore
	{
		/// <summary>
		/// The blended score on a 0 to 100 scale. It is produced elsewhere and not checked here.
		/// </summary>
		[JsonPropertyName("smoothness_0_100")]
		public double Smoothness0_100 { get; set; }

		[JsonPropertyName("score_breakdown")]
		public ScoreBreakdown ScoreBreakdown { get; set; } = new ScoreBreakdown();
	}

	/// <summary>
	/// The default weights sum to 1.0. They are serialized with the score, so a reader can see
	/// which blend produced it.
	/// </summary>
	public sealed class ScoreBreakdown
	{
		[JsonPropertyName("intrinsic_weight")]            public double IntrinsicWeight          { get; set; } = 0.40;
		[JsonPropertyName("reference_relative_weight")]    public double ReferenceRelativeWeight { get; set; } = 0.50;
		[JsonPropertyName("reconcile_weight")]            public double ReconcileWeight          { get; set; } = 0.10;
	}

	/// <summary>
	/// Per-scenario baseline comparison.
	/// </summary>
	public sealed class BaselineComparison
	{
		/// <summary>
		/// A blocking comparison is one whose violations are meant to fail the run.
		/// </summary>
		[JsonPropertyName("blocking")]              public bool   Blocking           { get; set; }
		/// <summary>
		/// Set when no baseline exists for the scenario. In that case Violations stays empty.
		/// </summary>
		[JsonPropertyName("baseline_unavailable")]  public bool   BaselineUnavailable { get; set; }
		[JsonPropertyName("outcome")]               public string Outcome            { get; set; } = string.Empty;
		[JsonPropertyName("scenario")]              public string Scenario           { get; set; } = string.Empty;
		[JsonPropertyName("violations")]             public List<BaselineComparisonViolation> Violations { get; set; } = new();
	}

	/// <summary>
	/// One metric that crossed its threshold, recorded with its actual value and the threshold for
	/// the report.
	/// </summary>
	public sealed class BaselineComparisonViolation
	{
		[JsonPropertyName("metric")]   public string Metric    { get; set; } = string.Empty;
		[JsonPropertyName("actual")]   public double Actual    { get; set; }
		[JsonPropertyName("threshold")] public double Threshold { get; set; }
		[JsonPropertyName("severity")] public string Severity  { get; set; } = string.Empty;
		[JsonPropertyName("message")]  public string Message   { get; set; } = string.Empty;
	}

	#endregion
}
