using System.Text;
using ALRALOR.Shared.Sky.V5.Generation;

namespace ALRALOR.Tools.SkyBake;

public static partial class BraraRoRenderGolden
{
    /// <summary>
    /// The render golden CSV: an encoding row, one row per cube face (its uniform texel and rest
    /// colour), then one row per case with the anchored display, the ray's Doppler factor and the
    /// display's slope against ln Doppler.
    /// </summary>
    public static string Generate()
    {
        var text = new StringBuilder();
        text.Append("# Sky v5 brararo render golden v2. GENERATED - DO NOT EDIT.\n");
        text.Append("# Reference: BraraRoShading.Shade -> BraraRoDisplay.Tonemap2Display, anchored to the rest face (AnchorToRest).\n");
        text.Append("# Regenerate: ").Append(Command).Append('\n');
        text.Append("# encoding,skyboxMultiplier,faceSize,speedData\n");
        text.Append("encoding,").Append(Invariant(SkyDisplay.SkyboxMultiplier)).Append(',')
            .Append(FaceSize.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(",sky-speed-spectral-v6-cs-2\n");

        SpectralSkyCube cube = Cube();
        text.Append("# ").Append(FaceHeader).Append('\n');
        for (int f = 0; f < 6; f++)
        {
            text.Append("face,").Append(f.ToString(System.Globalization.CultureInfo.InvariantCulture));
            float[] texel = cube.Components[f];
            for (int k = 0; k < C; k++) text.Append(',').Append(Invariant(texel[k]));
            foreach (float v in RestFace(f)) text.Append(',').Append(Invariant(v));
            text.Append('\n');
        }

        text.Append("# ").Append(CaseHeader).Append('\n');
        Span<double> display = stackalloc double[3];
        Span<double> slope = stackalloc double[3];
        foreach (Case c in Cases())
        {
            Display(cube, c, display, out double doppler);
            Slope(cube, c, doppler, slope);
            var rest = Rest(c);
            var ray = RotateY(c.Ray, -c.Rotation);
            double gamma = 1.0 / Math.Sqrt(1.0 - c.Beta * c.Beta);
            text.Append("case,").Append(c.Name)
                .Append(',').Append(Invariant(c.Beta)).Append(',').Append(Invariant(gamma))
                .Append(',').Append(Invariant(c.Axis.X)).Append(',').Append(Invariant(c.Axis.Y)).Append(',').Append(Invariant(c.Axis.Z))
                .Append(',').Append(Invariant(c.Rotation))
                .Append(',').Append(Invariant(c.Ray.X)).Append(',').Append(Invariant(c.Ray.Y)).Append(',').Append(Invariant(c.Ray.Z))
                .Append(',').Append(Invariant(c.Parameters.ColdDustShare)).Append(',').Append(Invariant(c.Parameters.FloorGlow))
                .Append(',').Append(Invariant(c.Parameters.FloorGlowWarmAddition)).Append(',').Append(Invariant(c.Saturation));
            for (int k = 0; k < 3; k++) text.Append(',').Append(Invariant(display[k]));
            text.Append(',').Append(Invariant(doppler));
            for (int k = 0; k < 3; k++) text.Append(',').Append(Invariant(slope[k]));
            text.Append(',').Append(Face(rest.X, rest.Y, rest.Z).ToString(System.Globalization.CultureInfo.InvariantCulture))
                .Append(',').Append(Face(ray.X, ray.Y, ray.Z).ToString(System.Globalization.CultureInfo.InvariantCulture))
                .Append('\n');
        }
        return text.ToString();
    }
}
