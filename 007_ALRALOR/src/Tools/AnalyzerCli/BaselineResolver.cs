namespace ALRALOR.Tools.AnalyzerCli;

/// <summary>What a --baseline path resolved to.</summary>
public sealed class BaselineResolution
{
    public bool IsOk => ErrorMessage is null;
    public string? ErrorMessage { get; init; }
    public string? Warning { get; init; }
    /// <summary>The reference trajectory CSV (visual_pos_x,visual_pos_y), if any.</summary>
    public string? ReferenceTrajectoryCsvPath { get; init; }
    /// <summary>The baseline-metrics.json the gate evaluates against, if any.</summary>
    public string? BaselineMetricsJsonPath { get; init; }
}

/// <summary>
/// Resolves --baseline: a .csv file is a reference trajectory; a .json file is a baseline-metrics file;
/// a directory holds baseline-metrics.json and, optionally, reference-trajectories/&lt;scenario&gt;.csv.
/// No path means no baseline.
/// </summary>
public static class BaselineResolver
{
    public const string MetricsFileName = "baseline-metrics.json";
    public const string TrajectoriesDirectory = "reference-trajectories";

    public static BaselineResolution Resolve(string? path, string scenario)
    {
        if (string.IsNullOrEmpty(path)) return new BaselineResolution();
        if (File.Exists(path))
        {
            string extension = Path.GetExtension(path);
            if (string.Equals(extension, ".csv", StringComparison.OrdinalIgnoreCase))
                return new BaselineResolution { ReferenceTrajectoryCsvPath = path };
            if (string.Equals(extension, ".json", StringComparison.OrdinalIgnoreCase))
                return new BaselineResolution { BaselineMetricsJsonPath = path };
            return new BaselineResolution
            {
                ErrorMessage = $"--baseline '{path}': ожидается .csv (reference-траектория), .json ({MetricsFileName}) или директория с {MetricsFileName}."
            };
        }
        if (Directory.Exists(path))
        {
            string metrics = Path.Combine(path, MetricsFileName);
            if (!File.Exists(metrics))
                return new BaselineResolution { ErrorMessage = $"--baseline '{path}': в директории нет {MetricsFileName}." };
            string csvName = scenario + ".csv";
            string csv = Path.Combine(path, TrajectoriesDirectory, csvName);
            return File.Exists(csv)
                ? new BaselineResolution { BaselineMetricsJsonPath = metrics, ReferenceTrajectoryCsvPath = csv }
                : new BaselineResolution
                {
                    BaselineMetricsJsonPath = metrics,
                    Warning = $"--baseline '{path}': нет {TrajectoriesDirectory}/{csvName} — visual_vs_baseline_trajectory не считается.",
                };
        }
        return new BaselineResolution { ErrorMessage = $"--baseline '{path}' не существует (ни файла, ни директории)." };
    }
}
