/*
 * Turns the analyzer's command-line arguments into a mutable options object and checks that object
 * before a run. ParseArgs walks the array once. Switches that take a value consume the next token
 * through RequireValue, which advances the loop's shared index. Numeric thresholds are converted
 * by ParseFloatArg with the invariant culture. Validate is meant to be called after parsing and
 * returns the first problem as a message, or null when the options are usable. AggregateResult
 * pairs an exit code with an optional error text.
 */
using System.Globalization;

namespace ALRALOR.Tools.AnalyzerCli;

public sealed class AnalyzerCliOptions
{
    public bool ShowHelp { get; set; }
    public bool ShowVersion { get; set; }

    public string? Input { get; set; }

    public string? Output { get; set; }

    public string? EventsPath { get; set; }

    public string Scenario { get; set; } = "unknown";

    /// <summary>
    /// Set only by --scenario, so a run can tell a user-given "unknown" from the default.
    /// </summary>
    public bool ScenarioExplicit { get; set; }

    public string Mode { get; set; } = "engine-synthetic";

    public string? BaselinePath { get; set; }

    public bool Aggregate { get; set; }

    public string? ScenarioFilter { get; set; }

    /// <summary>
    /// SLO single-shot порог max jump. Default 2 м.
    /// </summary>
    public double MaxJumpThresholdM { get; set; } = 2.0;

    /// <summary>
    /// Validate accepts zero here but rejects negatives, unlike the two thresholds below, which
    /// must be strictly positive.
    /// </summary>
    public double ToleranceSigma { get; set; } = 2.0;

    public double HardGateMultiplier { get; set; } = 5.0;

    public string? ExportCanonicalCsvDir { get; set; }

    public static AnalyzerCliOptions ParseArgs(string[] args)
    {
        if (args is null)
        {
            throw new ArgumentNullException(nameof(args));
        }

        var options = new AnalyzerCliOptions();

        // A repeated flag simply overwrites the earlier value. Any token that is not a known flag
        // throws, including stray positional values.
        for (var i = 0; i < args.Length; i++)
        {
            var arg = args[i];
            switch (arg)
            {
                case "--help" or "-h":
                    options.ShowHelp = true;
                    break;
                case "-v" or "--version":
                    options.ShowVersion = true;
                    break;
                case "-i" or "--input":
                    // For ["-i", "a.csv"], RequireValue moves i from 0 to 1 and returns "a.csv".
                    // The loop's i++ then moves to 2, so the value is never re-read as a flag.
                    options.Input = RequireValue(args, ref i, arg);
                    break;
                case "-o" or "--output":
                    options.Output = RequireValue(args, ref i, arg);
                    break;
                case "--events":
                    options.EventsPath = RequireValue(args, ref i, arg);
                    break;
                case "--scenario":
                    options.Scenario = RequireValue(args, ref i, arg);
                    options.ScenarioExplicit = true;
                    break;
                case "--mode":
                    options.Mode = RequireValue(args, ref i, arg);
                    break;
                case "--baseline":
                    options.BaselinePath = RequireValue(args, ref i, arg);
                    break;
                case "--max-jump-threshold":
                    options.MaxJumpThresholdM = ParseFloatArg(RequireValue(args, ref i, arg), arg);
                    break;
                case "--aggregate":
                    options.Aggregate = true;
                    break;
                case "--scenario-filter":
                    options.ScenarioFilter = RequireValue(args, ref i, arg);
                    break;
                case "--tolerance-sigma":
                    options.ToleranceSigma = ParseFloatArg(RequireValue(args, ref i, arg), arg);
                    break;
                case "--hard-gate-multiplier":
                    options.HardGateMultiplier = ParseFloatArg(RequireValue(args, ref i, arg), arg);
                    break;
                case "--export-canonical-csv":
                    options.ExportCanonicalCsvDir = RequireValue(args, ref i, arg);
                    break;
                default:
                    // Parse errors throw, while semantic errors are returned by Validate as text.
                    throw new ArgumentException($"неизвестный аргумент '{arg}'. Используй --help.");
            }
        }

        return options;
    }

    public string? Validate()
    {
        // Help or version short-circuits every other check, so a missing --input is not reported
        // then.
        if (ShowHelp || ShowVersion)
        {
            return null;
        }

        // This is checked before --input, so a run missing both reports this message first.
        if (ExportCanonicalCsvDir is not null && !Aggregate)
        {
            return "--export-canonical-csv требует --aggregate (canonical CSV выбирается из агрегированных прогонов).";
        }

        if (string.IsNullOrEmpty(Input))
        {
            return "--input обязателен.";
        }

        // NaN/Infinity в порогах недостижимы для сравнения в Sigma-гейте и hard-gate — порог стал бы
        // ненадёжным, а не отвергнутым. double.TryParse(Float) принимает NaN/Infinity как значения,
        // поэтому они отвергаются здесь.
        if (!double.IsFinite(ToleranceSigma))
        {
            return $"--tolerance-sigma требует конечного числа, получено '{ToleranceSigma}' " +
                   "(NaN/Infinity недопустимы — порог стал бы ненадёжным).";
        }

        if (!double.IsFinite(HardGateMultiplier))
        {
            return $"--hard-gate-multiplier требует конечного числа, получено '{HardGateMultiplier}' " +
                   "(NaN/Infinity недопустимы — порог стал бы ненадёжным).";
        }

        if (!double.IsFinite(MaxJumpThresholdM))
        {
            return $"--max-jump-threshold требует конечного числа, получено '{MaxJumpThresholdM}' " +
                   "(NaN/Infinity недопустимы — порог стал бы ненадёжным).";
        }

        // NaN compares false with every number, so without the finite checks above a NaN would
        // slip past these sign tests.
        if (ToleranceSigma < 0.0)
        {
            return $"--tolerance-sigma не может быть отрицательным (получено {ToleranceSigma}).";
        }

        if (HardGateMultiplier <= 0.0)
        {
            return $"--hard-gate-multiplier должен быть положительным (получено {HardGateMultiplier}).";
        }

        if (MaxJumpThresholdM <= 0.0)
        {
            return $"--max-jump-threshold должен быть положительным (получено {MaxJumpThresholdM}).";
        }

        return null;
    }

    private static string RequireValue(string[] args, ref int i, string flag)
    {
        // A flag as the last token has no value and throws. A following token is taken as the
        // value even if it looks like another flag, e.g. "-o --aggregate" sets Output to
        // "--aggregate".
        if (i + 1 >= args.Length)
        {
            throw new ArgumentException($"флагу '{flag}' требуется значение.");
        }

        i++;
        return args[i];
    }

    private static double ParseFloatArg(string raw, string flag)
    {
        // NumberStyles.Float accepts a leading sign, a decimal point and an exponent, so "1e1"
        // yields 10. The invariant culture requires "2.5" rather than "2,5".
        if (!double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
        {
            throw new ArgumentException($"флагу '{flag}' требуется числовое значение, получено '{raw}'.");
        }

        return value;
    }
}

public sealed class AggregateResult
{
    public int ExitCode { get; init; }

    public string? ErrorMessage { get; init; }

    /// <summary>
    /// Exit code 0 means success. Fail always uses exit code 2 and carries the message.
    /// </summary>
    public static AggregateResult Ok() => new() { ExitCode = 0 };

    public static AggregateResult Fail(string message) => new() { ExitCode = 2, ErrorMessage = message };
}
