/*
 * Turns shading cases into golden text. The given comment lines are copied first. Each case is
 * then shaded to a linear colour and tonemapped to sRGB, and one comma-separated row records the
 * case's name, Doppler, parameters, saturation, input channels, three linear values and three sRGB
 * values. The two three-element stack buffers are shared by every case, and each call overwrites
 * them before the row is written.
 */
using System.Globalization;
using System.Text;
using ALRALOR.Shared.Sky.V5.Generation;

namespace ALRALOR.Tools.SkyBake;

public static partial class BraraRoShadingGolden
{
    /// <summary>
    /// The golden text: the comment lines as they are, then one row per case with its inputs, the
    /// linear colour of <c>BraraRoShading.Shade</c> and the sRGB of <c>BraraRoDisplay.Tonemap2</c>.
    /// </summary>
    public static string Render(List<string> comments, List<Case> cases)
    {
        ArgumentNullException.ThrowIfNull(comments);
        ArgumentNullException.ThrowIfNull(cases);
        var text = new StringBuilder();
        foreach (string comment in comments) text.Append(comment).Append('\n');
        // Filled by Shade for each case and then read as the tonemap input, so Shade has to run
        // first.
        Span<double> linear = stackalloc double[3];
        Span<double> srgb = stackalloc double[3];
        foreach (Case c in cases)
        {
            BraraRoShading.Shade(c.Channels, c.Doppler, c.Parameters, linear);
            // Saturation is passed on per case, so cases that differ only in saturation show how
            // it alone changes the sRGB result.
            BraraRoDisplay.Tonemap2(linear[0], linear[1], linear[2], srgb, c.Saturation);
            text.Append(c.Name).Append(',').Append(Invariant(c.Doppler))
                .Append(',').Append(Invariant(c.Parameters.ColdDustShare))
                .Append(',').Append(Invariant(c.Parameters.FloorGlow))
                .Append(',').Append(Invariant(c.Parameters.FloorGlowWarmAddition))
                .Append(',').Append(Invariant(c.Saturation));
            // The "R" format writes each float so that it parses back to the same value.
            foreach (float v in c.Channels) text.Append(',').Append(v.ToString("R", CultureInfo.InvariantCulture));
            for (int k = 0; k < 3; k++) text.Append(',').Append(Invariant(linear[k]));
            for (int k = 0; k < 3; k++) text.Append(',').Append(Invariant(srgb[k]));
            text.Append('\n');
        }
        return text.ToString();
    }
}
