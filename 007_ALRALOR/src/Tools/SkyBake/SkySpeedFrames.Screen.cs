using ALRALOR.Shared.Sky.V5.Adapters;
using ALRALOR.Shared.Sky.V5.Contracts;
using ALRALOR.Shared.Sky.V5.Generation;

namespace ALRALOR.Tools.SkyBake;

public static partial class SkySpeedFrames
{
    /// <summary>
    /// The display of a linear speed frame: the recipe's glow, then the BraraRo tonemap at the given
    /// output saturation (1.08 when none is given), then sRGB bytes.
    /// </summary>
    public static byte[] ScreenFrame(float[] linear, int width, int height, BraraRoParameters p, double? saturation = null)
    {
        ArgumentNullException.ThrowIfNull(linear);
        ArgumentNullException.ThrowIfNull(p);
        float[] lit = BraraRoDisplay.GlowEnabled(p.GlowWeight, p.GlowInWebGl, SkyQualityProfile.StandaloneFull)
            ? BraraRoDisplay.Bloom(linear, height, width, p.GlowThreshold, p.GlowWeight)
            : linear;
        double sat = saturation ?? BraraRoDisplay.DefaultSaturation;
        var rgb = new byte[width * height * 3];
        Span<double> srgb = stackalloc double[3];
        for (int i = 0; i < width * height; i++)
        {
            BraraRoDisplay.Tonemap2(lit[3 * i], lit[3 * i + 1], lit[3 * i + 2], srgb, sat);
            for (int k = 0; k < 3; k++) rgb[3 * i + k] = (byte)SkySpeedSeam.ToByte(srgb[k]);
        }
        return rgb;
    }
}
