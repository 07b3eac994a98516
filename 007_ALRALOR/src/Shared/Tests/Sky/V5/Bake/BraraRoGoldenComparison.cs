/*
 * Compares a freshly produced CSV against a golden reference row by row and field by field,
 * failing on the first mismatch with an AssertionException that names its row, column and label.
 * AssertRender and AssertShading both go through Compare, which takes each row's column count and
 * labels from its record kind. Numeric columns go to Number, which parses both sides through
 * Finite and allows a tiny difference; every other field must match Exact.
 */
using System.Globalization;
using NUnit.Framework;
using ALRALOR.Tools.SkyBake;

namespace ALRALOR.Shared.Tests.Sky.V5.Bake;

using Math = System.Math;

/// <summary> Numeric comparison is confined to test infrastructure. </summary>
internal static class BraraRoGoldenComparison
{
    /// <summary>
    /// Header names for the 24 fields of a "case" row, indexed by column and used only to label
    /// failure messages.
    /// </summary>
    private static readonly string[] RenderColumns =
    "case,name,beta,gamma,axisX,axisY,axisZ,rotation,rayX,rayY,rayZ,coldDustShare,floorGlow,floorGlowWarmAddition,saturation,displayR,displayG,displayB,doppler,slopeR,slopeG,slopeB,restFace,apparentFace".Split(',');

    /// <summary>
    /// Labels for shading columns 18 to 23, the only numeric columns of a shading row.
    /// </summary>
    private static readonly string[] ShadingOutputs =
    ["linearR", "linearG", "linearB", "srgbR", "srgbG", "srgbB"];

    internal static void AssertRender(string reference, string actual)
    {
        // The slope tolerance in Number uses a fixed scale, so a changed step fails here before
        // any row is compared.
        Assert.That(BraraRoRenderGolden.SlopeStep, Is.EqualTo(1e-4), "Изменение шага производной требует пересмотра numerical contract.");
        Compare(reference, actual, render: true);
    }

    internal static void AssertShading(string reference, string actual)
        => Compare(reference, actual, render: false);

    private static void Compare(string reference, string actual, bool render)
    {
        var expectedLines = Normalize(reference).Split('\n');
        var actualLines = Normalize(actual).Split('\n');
        if (expectedLines.Length != actualLines.Length)
            throw new AssertionException($"CSV row count: reference={expectedLines.Length}, actual={actualLines.Length}");
        for (var row = 0; row < expectedLines.Length; row++)
        {
            var expectedLine = expectedLines[row];
            var actualLine = actualLines[row];
            // A trailing newline leaves an empty last element, so both texts must agree on it;
            // comment and empty lines are compared whole and reported with column -1.
            if (expectedLine.Length == 0 || expectedLine[0] == '#')
            {
                Exact(expectedLine, actualLine, row, -1, "metadata/empty");
                continue;
            }
            var referenceFields = expectedLine.Split(',');
            var actualFields = actualLine.Split(',');
            // Render CSVs carry the record kind in field 0; in shading mode every row is treated
            // as a shading row.
            var record = render ? referenceFields[0] : "shading";
            var expectedColumns = record switch
            {
                "encoding" => 4,
                "face" => 17,
                "case" or "shading" => 24,
                _ => 0
            };
            int count = expectedColumns;
            // An unknown record kind maps to 0 columns and always fails here, as does a reference
            // or actual row of the wrong width.
            if (count == 0 || referenceFields.Length != count || actualFields.Length != count)
                throw new AssertionException($"CSV row {row + 1} columns: record={record}, required={count}, reference={referenceFields.Length}, actual={actualFields.Length}");
            for (var column = 0; column < count; column++)
            {
                var label = record == "case" ? RenderColumns[column] :
                    record == "shading" && column >= 18 ? ShadingOutputs[column - 18] :
                    $"{record}[{column}]";
                // For case rows, only beta through axisZ (columns 2 to 6) and saturation through
                // slopeB (14 to 21) are numeric; columns 19 to 21 are the slopes.
                var numeric = record == "case"
                    ? (column >= 2 && column <= 6) || (column >= 15 && column <= 21)
                    : record == "shading" && column >= 18;
                if (numeric)
                    Number(referenceFields[column], actualFields[column], row, column, label, record == "case" && column >= 19);
                else
                    Exact(referenceFields[column], actualFields[column], row, column, label);
            }
        }
    }

    private static string Normalize(string csv)
    {
        var normalized = csv.Replace("\r\n", "\n");
        // Any CR left after replacing CRLF is a lone CR, which would otherwise stay inside a
        // field.
        if (normalized.Contains('\r')) throw new AssertionException("CSV содержит одиночный CR вместо LF/CRLF.");
        return normalized;
    }

    private static void Exact(string reference, string actual, int row, int column, string label)
    {
        // Ordinal equality, so "1" and "1.0" differ.
        if (!string.Equals(reference, actual, StringComparison.Ordinal))
            throw new AssertionException($"CSV row {row + 1}, column {column + 1} ({label}): exact reference={reference}, actual={actual}");
    }

    private static void Number(string referenceText, string actualText, int row, int column, string label, bool derivative)
    {
        var reference = Finite(referenceText, row, column, label, "reference");
        var actual = Finite(actualText, row, column, label, "actual");
        // Slope errors are multiplied by 0.0002 before the check. With a slope reference of 5, the
        // bound is 1e-12 + 1e-13 * 0.001, about 1.0001e-12, so the raw slopes may differ by about
        // 5e-9.
        var scale = derivative ? 0.0002d : 1d;
        var error = Math.Abs(actual - reference) * scale;
        // Absolute floor plus relative term: a reference of 1.0 gives a bound of 1.1e-12.
        var bound = 1e-12 + 1e-13 * Math.Abs(reference * scale);
        if (error > bound)
            throw new AssertionException(FormattableString.Invariant(
                $"CSV row {row + 1}, column {column + 1} ({label}): reference={referenceText}, actual={actualText}, error={error:R}, bound={bound:R}, scale={scale:R}"));
    }

    private static double Finite(string token, int row, int column, string label, string side)
    {
        // Besides NaN and infinities, this rejects NUL characters and leading or trailing
        // whitespace, which NumberStyles.Float alone would accept.
        if (token.IndexOf('\0') >= 0 ||
            !string.Equals(token, token.Trim(), StringComparison.Ordinal) ||
            !double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ||
            double.IsNaN(value) || double.IsInfinity(value))
            throw new AssertionException($"CSV row {row + 1}, column {column + 1} ({label}): {side}={token} должен быть finite invariant double.");
        return value;
    }
}
