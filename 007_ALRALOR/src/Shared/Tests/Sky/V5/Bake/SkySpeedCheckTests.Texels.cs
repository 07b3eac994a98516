using ALRALOR.Shared.Sky.V5.Generation;
using ALRALOR.Tools.SkyBake;

namespace ALRALOR.Shared.Tests.Sky.V5.Bake;

public sealed partial class SkySpeedCheckTests
{
    /// <summary>
    /// One 2 x 2 face: twelve components per texel (coloured gas and dust, star light in 8..10 of
    /// texel 0 only) and the stored rest cube made from the same colour with the rest tonemap.
    /// </summary>
    private static (float[] Comp, float[] Rgb) Texels(double restSaturation, float star)
    {
        var comp = new float[4 * C];
        for (int t = 0; t < 4; t++)
        {
            comp[t * C + 0] = 0.30f + 0.10f * t; comp[t * C + 1] = 0.08f; comp[t * C + 2] = 0.04f;
            comp[t * C + 3] = 0.02f; comp[t * C + 4] = 0.05f + 0.05f * t; comp[t * C + 5] = 0.25f;
            comp[t * C + 6] = 0.10f; comp[t * C + 7] = 0.20f; comp[t * C + 11] = 0.5f;
        }
        for (int k = 0; k < 3; k++) comp[8 + k] = star;
        var lin = new float[4 * 3];
        Span<double> rest = stackalloc double[3];
        for (int t = 0; t < 4; t++)
        {
            BraraRoShading.RestColor(comp.AsSpan(t * C, C), rest);
            for (int k = 0; k < 3; k++) lin[3 * t + k] = (float)rest[k];
        }
        var srgb = SkyTonemap.ToSrgb(lin, restSaturation, 0.045, 5.0);
        return (comp, srgb.Select(SkyDisplay.TextureValueForDisplay).ToArray());
    }
}
