/*
 * Builds the inputs and expected values for a golden CSV fixture that checks relativistic sky
 * rendering against a small synthetic cube. Cube fills every texel of each face with constant
 * plane values from FacePlanes, so a sample's result depends only on which face it lands on. Cases
 * enumerates axis, rotation, speed and ray combinations, keeping only those whose rest-frame
 * direction falls well inside a face. Display and DisplayAt turn a case into a display colour:
 * Rest maps the ray to the rest frame, the cube is sampled there, and the shaded result is
 * anchored to the face's RestDisplay colour. Slope measures how sensitive that colour is to the
 * Doppler factor.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using ALRALOR.Shared.Sky.V5.Contracts;
using ALRALOR.Shared.Sky.V5.Generation;
using ALRALOR.Shared.Sky.V5.Relativity;

namespace ALRALOR.Tools.SkyBake;

public static partial class BraraRoRenderGolden
{
    public const string FileName = "brararo-render-golden-v2.csv";
    public const string RepositoryPath = "src/shared/Tests/Fixtures/sky-v5-speed/brararo-render-golden-v2.csv";
    /// <summary>
    /// Regenerates the fixture at RepositoryPath, so the command and the path stay in step through
    /// the string concatenation.
    /// </summary>
    public const string Command = "dotnet run -c Release --project tools/SkyBake -- speed-render-golden --out " + RepositoryPath;
    /// <summary>
    /// Gives Cube 16 × 16 = 256 texels per face.
    /// </summary>
    public const int FaceSize = 16;
    /// <summary>
    /// Cases keeps a case only when 1 − max(|u|, |v|) of its rest direction is at least 0.2, which
    /// keeps samples away from face edges.
    /// </summary>
    public const double FaceMargin = 0.2;

    public static readonly double[] Betas = { 0, 0.0001, 0.001, 0.3, 0.6, 0.9, 0.99 };
    public static readonly double[] Saturations = { 1.08, 1.2 };
    /// <summary>
    /// Axis index 1 is the only one that also gets the 37.5 degree rotation in Cases.
    /// </summary>
    public static readonly SkyVec3[] Axes =
    {
        new SkyVec3(0, 0, 1),
        new SkyVec3(0.3, -0.2, 0.93).Normalized(),
        new SkyVec3(-0.85, 0.3, -0.25).Normalized(),
    };
    /// <summary>
    /// These six rays are appended after the six axis-derived roles, giving 12 candidate rays per
    /// axis, rotation and beta.
    /// </summary>
    private static readonly SkyVec3[] Arbitrary =
    {
        new SkyVec3(0.6, 0.5, 0.62).Normalized(),
        new SkyVec3(-0.45, 0.8, 0.39).Normalized(),
        new SkyVec3(0.1, -0.9, 0.42).Normalized(),
        new SkyVec3(-0.7, -0.3, -0.65).Normalized(),
        new SkyVec3(0.85, 0.2, -0.48).Normalized(),
        new SkyVec3(-0.2, 0.15, 0.97).Normalized(),
    };
    /// <summary>
    /// Sets the length of the raw buffer that DisplayAt hands to cube.Sample.
    /// </summary>
    private const int C = 12;

    /// <summary>
    /// Returns four planes per face with 3, 3, 3 and 4 channels, all varying linearly with the face
    /// index f.
    /// </summary>
    public static float[][] FacePlanes(int f)
    {
        float[] temperatures = { 3000, 4500, 6000, 9000, 15000, 30000 };
        // Cold rises and warm falls with f: for f = 0 these are 1/128 and 6/256 = 0.0234375, and
        // for f = 5 they are 6/128 = 0.046875 and 1/256.
        float cold0 = 0.0078125f * (f + 1);
        float mid0 = 0.015625f;
        float warm0 = 0.00390625f * (6 - f);
        // z weights the three channels by SkySpectral.Lum; the last value of plane 3 is
        // ln(temperature) × z, rounded through Half16.
        double z = cold0 * SkySpectral.Lum[0] + mid0 * SkySpectral.Lum[1] + warm0 * SkySpectral.Lum[2];
        return new[]
        {
            new[] { 0.125f * (0.25f + 0.125f * f), 0.0078125f * (f + 1), 0.125f * (0.5f - 0.0625f * f) },
            new[] { 0.125f * (0.5f - 0.0625f * f), 0.125f * (0.125f + 0.0625f * f), 0.03125f },
            new[] { 0.125f * f, 0.0078125f * (f + 1), 0 },
            new[] { cold0, mid0, warm0, BraraRoPacking.Half16((float)(Math.Log(temperatures[f]) * z)) },
        };
    }

    /// <summary>
    /// Each value is divided by SkyboxMultiplier before Half16 rounding, so RestDisplay's
    /// multiply-back yields the half-rounded colour; face 0 starts from 0.12, 0.35 and 0.08.
    /// </summary>
    public static float[] RestFace(int f) => new[]
        {
            BraraRoPacking.Half16((float)((0.12 + 0.06 * f) / SkyDisplay.SkyboxMultiplier)),
            BraraRoPacking.Half16((float)((0.35 - 0.04 * f) / SkyDisplay.SkyboxMultiplier)),
            BraraRoPacking.Half16((float)((0.08 + 0.05 * f) / SkyDisplay.SkyboxMultiplier)),
        };

    /// <summary>
    /// Writes the first three elements of display, so the span must hold at least three.
    /// </summary>
    public static void RestDisplay(int face, Span<double> display)
    {
        var rgb = RestFace(face);
        for (int i = 0; i < 3; i++) display[i] = rgb[i] * SkyDisplay.SkyboxMultiplier;
    }

    public static SpectralSkyCube Cube()
    {
        const int n = FaceSize;
        const int area = n * n;
        var texels = new float[6][];
        var rgb = new float[6][];
        for (int f = 0; f < 6; f++)
        {
            var planes = FacePlanes(f);
            var streams = new float[4][];
            for (int p = 0; p < 4; p++)
            {
                streams[p] = new float[area * planes[p].Length];
                // Repeats the plane's channel tuple across every texel (t % length); a 3-channel
                // plane gives a 768-float stream.
                for (int t = 0; t < streams[p].Length; t++) streams[p][t] = planes[p][t % planes[p].Length];
            }
            texels[f] = BraraRoPacking.DecodeFace(streams, n, BraraRoPackingVariant.FullChannels,
                BraraRoPlaneLayout.Hybrid);
            // The rgb arrays stay zero-filled; only the decoded texels carry data.
            rgb[f] = new float[area * 3];
        }
        return new SpectralSkyCube(n, rgb, texels, null);
    }

    /// <summary>
    /// Rotates v about the Y axis; at 90 degrees, (1, 0, 0) becomes (0, 0, 1).
    /// </summary>
    public static SkyVec3 RotateY(SkyVec3 v, double degrees)
    {
        double angle = degrees * Math.PI / 180;
        double s = Math.Sin(angle), c = Math.Cos(angle);
        return new SkyVec3(c * v.X - s * v.Z, v.Y, s * v.X + c * v.Z);
    }

    /// <summary>
    /// Uses the same −Rotation applied to the ray in Rest and Display, so the axis and the ray
    /// share one frame.
    /// </summary>
    public static RelativisticViewContext CubeContext(Case c) =>
        SkySpeedFrames.Context(RotateY(c.Axis, -c.Rotation), c.Beta);

    /// <summary>
    /// For example, u = 0.5 and v = −0.85 give a margin of 0.15, which is below FaceMargin and
    /// rejected.
    /// </summary>
    public static double Margin(double x, double y, double z)
    {
        SpectralSkyCube.DirToFace(x, y, z, out var _, out var u, out var v);
        return 1 - Math.Max(Math.Abs(u), Math.Abs(v));
    }

    public static int Face(double x, double y, double z)
    {
        SpectralSkyCube.DirToFace(x, y, z, out int face, out _, out _);
        return face;
    }

    /// <summary>
    /// Examines 4 axis/rotation combinations × 7 betas × 12 rays = 336 candidates before the margin
    /// filter.
    /// </summary>
    public static IReadOnlyList<Case> Cases()
    {
        var parameterSets = BraraRoShadingGolden.ParameterSets(BraraRoParameters.Default).ToArray();
        var cases = new List<Case>();
        int parameterIndex = 0;
        for (int axisIndex = 0; axisIndex < Axes.Length; axisIndex++)
        {
            foreach (double rotation in axisIndex == 1 ? new[] { 0.0, 37.5 } : new[] { 0.0 })
            foreach (double beta in Betas)
            {
                var axis = Axes[axisIndex];
                // Switches to X when the axis is nearly along Y so that the cross product does not
                // degenerate.
                var helper = Math.Abs(axis.Y) > 0.9 ? new SkyVec3(1, 0, 0) : new SkyVec3(0, 1, 0);
                var across1 = helper.Cross(axis).Normalized();
                // Because axis and across1 are perpendicular unit vectors, this product is already
                // unit length.
                var across2 = axis.Cross(across1);
                var directions = new List<(string Role, SkyVec3 Ray)>
                {
                    ("forward", axis),
                    ("backward", axis * -1),
                    ("across1", across1),
                    ("across2", across2),
                    ("across3", across1 * -1),
                    ("across4", across2 * -1),
                };
                for (int i = 0; i < Arbitrary.Length; i++) directions.Add(("arbitrary" + i, Arbitrary[i]));
                foreach (var (role, ray) in directions)
                {
                    var item = new Case(
                        FormattableString.Invariant($"a{axisIndex}-r{rotation:0.#}-b{beta:0.####}-{role}"),
                        beta, axis, rotation, ray,
                        parameterSets[parameterIndex % parameterSets.Length],
                        Saturations[parameterIndex % Saturations.Length]);
                    var rest = Rest(item);
                    // parameterIndex advances only on acceptance, so parameter sets and
                    // saturations cycle over kept cases only.
                    if (Margin(rest.X, rest.Y, rest.Z) >= FaceMargin)
                    {
                        cases.Add(item);
                        parameterIndex++;
                    }
                }
            }
        }

        return cases;
    }

    public sealed record Case(string Name, double Beta, SkyVec3 Axis, double Rotation, SkyVec3 Ray, BraraRoParameters Parameters, double Saturation);

    public static RestSpaceDirection Rest(Case c)
    {
        var ray = RotateY(c.Ray, -c.Rotation);
        return RelativisticViewTransform.ApparentToRest(CubeContext(c), ApparentSpaceDirection.Create(ray.X, ray.Y, ray.Z));
    }

    /// <summary>
    /// The Doppler factor comes from the apparent ray, while the colour comes from the rest
    /// direction computed inside DisplayAt.
    /// </summary>
    public static void Display(SpectralSkyCube cube, Case c, Span<double> display, out double doppler)
    {
        var ray = RotateY(c.Ray, -c.Rotation);
        doppler = RelativisticViewTransform.DopplerFromApparentRay(
            CubeContext(c), ApparentSpaceDirection.Create(ray.X, ray.Y, ray.Z)).Value;
        DisplayAt(cube, c, doppler, display);
    }

    /// <summary>
    /// Shades the same sample twice, once at the real Doppler factor and once at 1, then passes
    /// both results with the face's rest colour to AnchorToRest.
    /// </summary>
    public static void DisplayAt(SpectralSkyCube cube, Case c, double doppler, Span<double> display)
    {
        var rest = Rest(c);
        Span<float> raw = stackalloc float[C];
        cube.Sample(rest.X, rest.Y, rest.Z, raw);
        Span<double> looked = stackalloc double[3];
        Span<double> baselineLinear = stackalloc double[3];
        Span<double> lookedLinear = stackalloc double[3];
        Span<double> baselineLook = stackalloc double[3];
        ModelLight(raw, doppler, c, lookedLinear, looked);
        ModelLight(raw, 1, c, baselineLinear, baselineLook);
        Span<double> baseline = stackalloc double[3];
        RestDisplay(Face(rest.X, rest.Y, rest.Z), baseline);
        BraraRoDisplay.AnchorToRest(baseline, looked, baselineLook, lookedLinear, baselineLinear, display);
    }

    /// <summary>
    /// Keeps only the display output and drops the linear result.
    /// </summary>
    public static void ModelDisplay(ReadOnlySpan<float> texel, double doppler, Case c, Span<double> display)
    {
        Span<double> linear = stackalloc double[3];
        ModelLight(texel, doppler, c, linear, display);
    }

    public static void ModelLight(ReadOnlySpan<float> texel, double doppler, Case c,
        Span<double> linear, Span<double> display)
    {
        BraraRoShading.Shade(texel, doppler, c.Parameters, linear);
        // Saturation is the only per-case tonemap input; 0.045, 5 and 0.75 are fixed for every
        // case.
        BraraRoDisplay.Tonemap2Display(linear[0], linear[1], linear[2],
            display, c.Saturation, 0.045, 5, 0.75);
    }

    public const double SlopeStep = 1e-4;
    /// <summary>
    /// Takes a central difference in ln(doppler): both evaluations sit e^±1e-4 away, so dividing by
    /// 2 × SlopeStep gives |d display / d ln doppler| per channel.
    /// </summary>
    public static void Slope(SpectralSkyCube cube, Case c, double doppler, Span<double> slope)
    {
        Span<double> plus = stackalloc double[3];
        Span<double> minus = stackalloc double[3];
        DisplayAt(cube, c, doppler * Math.Exp(SlopeStep), plus);
        DisplayAt(cube, c, doppler * Math.Exp(-SlopeStep), minus);
        for (int i = 0; i < 3; i++) slope[i] = Math.Abs(plus[i] - minus[i]) / (2 * SlopeStep);
    }

    public const string FaceHeader = "face,index,gasR,gasG,gasB,body2500,body6000,body40000,floorFraction,floorLight,starR,starG,starB,starYLnT,restR,restG,restB";
    public const string CaseHeader = "case,name,beta,gamma,axisX,axisY,axisZ,rotation,rayX,rayY,rayZ,coldDustShare,floorGlow,floorGlowWarmAddition,saturation,displayR,displayG,displayB,doppler,slopeR,slopeG,slopeB,restFace,apparentFace";

    /// <summary>
    /// "R" round-trip formatting with the invariant culture lets values parse back exactly and
    /// keeps commas out of the CSV fields.
    /// </summary>
    private static string Invariant(double v) => v.ToString("R", CultureInfo.InvariantCulture);
}
