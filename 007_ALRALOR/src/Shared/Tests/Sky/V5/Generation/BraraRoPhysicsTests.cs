/*
 * Checks that relativistic shading of the sky matches a reference computed directly from the
 * physics. A cube map that is the same in every direction is shaded along a ray parallel or
 * antiparallel to the observer's velocity. The result is compared with a reference spectrum that
 * is shifted by the ray's Doppler factor D, integrated against the colour-matching functions and
 * converted to linear RGB. Every reference is divided by the luminance of the same spectrum at D =
 * 1, so the shader's output is judged relative to its own rest brightness.
 */
using System;
using System.Collections.Generic;
using NUnit.Framework;
using ALRALOR.Shared.Math;
using ALRALOR.Shared.Sky.V5.Adapters;
using ALRALOR.Shared.Sky.V5.Contracts;
using ALRALOR.Shared.Sky.V5.Generation;
using ALRALOR.Shared.Sky.V5.Relativity;

using static System.FormattableString;

namespace ALRALOR.Shared.Tests.Sky.V5.Generation;

/// <summary>
/// Верность шейдинга при движении наблюдателя: параметры подаются в
/// <see cref="BraraRoShading.ShadeApparent"/> вдоль скорости и против неё. Эталон — планковский
/// спектр в температуре D·T для звёзд и смеси тел, а для линий — сдвиг λ′ = λ/D с интегралом,
/// выросшим в D⁴. Доплер луча берётся из <see cref="RelativisticViewTransform.DopplerFromApparentRay"/>.
/// </summary>
[TestFixture]
public sealed class BraraRoPhysicsTests
{
    /// <summary>
    /// Channels per texel; these tests put line-group weights in 0–2, body weights in 3–5, a star's
    /// RGB in 8–10 and the log of its temperature in 11.
    /// </summary>
    private const int C = 12;
    /// <summary>
    /// A 1% relative bound, used both for the luminance check and for the vector error in
    /// AssertClose.
    /// </summary>
    private const double Tolerance = 0.01;

    public static IEnumerable<TestCaseData> Speeds()
    {
        // Three speeds times two directions give six cases; the name shows beta to one decimal and
        // the direction.
        foreach (double beta in new[] { 0.30, 0.60, 0.90 })
            foreach (bool e in new[] { true, false })
                yield return new TestCaseData(beta, e).SetName(
                    Invariant($"{{m}}({beta:F1}c, {(e ? "вперёд" : "назад")})"));
    }

    private static (RelativisticViewContext Context, ApparentSpaceDirection Direction, double D) View(double beta, bool forward)
    {
        // The velocity is beta·1000 along +z and the ray is ±z, so the ray lies along or against
        // the motion.
        var context = RelativisticViewContext.Create("sector:test", 1000.0,
            new Vector3(0f, 0f, (float)(beta * 1000.0)),
            "relativistic-transform-v1", "radiance-v1", SkyQualityProfile.StandaloneFull,
            new SkyAnimationTime(new AnimationVersion("sky-animation-v1"), 0.0), 0L, "MainCamera");
        var direction = ApparentSpaceDirection.Create(0.0, 0.0, forward ? 1 : -1);
        return (context, direction, RelativisticViewTransform.DopplerFromApparentRay(context, direction).Value);
    }

    /// <summary>
    /// Карта, одинаковая во всех 16 базисах и гранях куба, так что направление в ней значения
    /// не имеет.
    /// </summary>
    private static SpectralSkyCube Uniform(float[] texel)
    {
        var grids = new float[6][];
        var cube = new float[6][];
        for (int face = 0; face < 6; face++)
        {
            // Grids stay zero; each 192-float face holds 16 copies of the 12-channel texel.
            grids[face] = new float[48];
            cube[face] = new float[192];
            for (int basis = 0; basis < 16; basis++)
                Array.Copy(texel, 0, cube[face], basis * C, C);
        }
        return new SpectralSkyCube(4, grids, cube, null);
    }

    private static double[] ShadeView(float[] texel, double beta, bool forward, BraraRoParameters p)
    {
        var (context, direction, _) = View(beta, forward);
        var result = new double[3];
        BraraRoShading.ShadeApparent(Uniform(texel), context, direction, p, result);
        return result;
    }

    /// <summary>Без пыли и линий поверх — чистая карта.</summary>
    private static BraraRoParameters Plain => BraraRoParameters.Default.With(
        coldDustShare: 0.0, floorGlow: 0.0);

    internal static double[] ObservedPlanck(double temperature, double d)
    {
        double x = 0.0, y = 0.0, z = 0.0;
        // Steps of 0.25 nm; the 1e-9 slack keeps 830 nm in the sum despite accumulated rounding in
        // lambda.
        for (double lambda = 360.0; lambda <= 830.000000001; lambda += 0.25)
        {
            // Observed λ maps to rest wavelength D·λ; D⁵/(Dλ)⁵ reduces to 1/λ⁵ and c₂/(Dλ·T)
            // equals c₂/(λ·DT), so the result is the Planck shape at temperature D·T without its
            // constant prefactor.
            double restMeters = d * lambda * 1e-9;
            double radiance = System.Math.Pow(d, 5) / (System.Math.Pow(restMeters, 5) * (System.Math.Exp(0.014388 / (restMeters * temperature)) - 1.0));
            SkySpectral.Cmf(lambda, out double cx, out double cy, out double cz);
            x += radiance * cx; y += radiance * cy; z += radiance * cz;
        }
        var rgb = new double[3];
        SkySpectral.XyzToLinearRgb(x, y, z, rgb);
        return rgb;
    }

    /// <summary>
    /// Rec. 709 luminance weights, applied to linear RGB.
    /// </summary>
    internal static double Luminance(double[] rgb) => rgb[0] * 0.2126 + rgb[1] * 0.7152 + rgb[2] * 0.0722;

    private static double[] InGamut(double[] rgb)
    {
        // Negative channels are clipped to zero and the rest is rescaled to keep the unclipped
        // luminance; for example, (−0.1, 0.5, 0.5) has luminance 0.3724 and the clipped value has
        // 0.3937, so k ≈ 0.946.
        double[] clipped = { System.Math.Max(rgb[0], 0.0), System.Math.Max(rgb[1], 0.0), System.Math.Max(rgb[2], 0.0) };
        double k = Luminance(rgb) / System.Math.Max(Luminance(clipped), 1e-300);
        return new[] { clipped[0] * k, clipped[1] * k, clipped[2] * k };
    }

    private static void AssertClose(double[] actual, double[] expected, string what)
    {
        double diff = 0.0, norm = 0.0;
        for (int i = 0; i < 3; i++)
        {
            diff += (actual[i] - expected[i]) * (actual[i] - expected[i]);
            norm += expected[i] * expected[i];
        }
        // Relative Euclidean error ‖actual − expected‖/‖expected‖; the 1e-9 floor keeps a black
        // reference from dividing by zero.
        double err = System.Math.Sqrt(diff) / System.Math.Max(System.Math.Sqrt(norm), 1e-9);
        TestContext.Out.WriteLine(Invariant(
            $"{what}: модуль ({actual[0]:G5}, {actual[1]:G5}, {actual[2]:G5}), расчёт ({expected[0]:G5}, {expected[1]:G5}, {expected[2]:G5}), ошибка {err:P3}"));
        Assert.That(err, Is.LessThanOrEqualTo(Tolerance), what);
    }

    [TestCaseSource(nameof(Speeds))]
    public void Star5800And30000K_FollowPlanckAtTD(double beta, bool forward)
    {
        double d = View(beta, forward).D;
        foreach (double temperature in new[] { 5800.0, 30000.0 })
        {
            // The texel has only the star channels set: rest RGB from BlackbodyRgb in 8–10 and ln
            // T in 11.
            StarPopulation.BlackbodyRgb(temperature, out double r, out double g, out double b);
            double[] shaded = ShadeView(
                new[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, (float)r, (float)g, (float)b, MathF.Log((float)temperature) }, beta, forward, Plain);
            double[] observed = ObservedPlanck(temperature, d);
            // Dividing by the rest luminance makes the expected value 1 at D = 1, so the test
            // measures how the brightness and colour scale with D.
            double yRef = Luminance(ObservedPlanck(temperature, 1.0));
            double[] expected = { observed[0] / yRef, observed[1] / yRef, observed[2] / yRef };
            var what = Invariant($"звезда {temperature} K, D {d:F4}");
            // Brightness is compared before clipping and colour after gamut clipping, so a
            // negative channel in the reference cannot affect the colour test.
            Assert.That(Luminance(shaded), Is.EqualTo(Luminance(expected)).Within(Tolerance * Luminance(expected)), $"яркость {temperature} K, D {d}");
            AssertClose(shaded, InGamut(expected), what);
        }
    }

    [TestCaseSource(nameof(Speeds))]
    public void DustAndFloorMixture_FollowsPlanckAtTD(double beta, bool forward)
    {
        double d = View(beta, forward).D;
        var modes = new[] { 0.3, 0.5, 0.2 };
        var temperatures = new[] { 2500.0, 6000.0, 40000.0 };
        float[] texel = new float[C];
        var expected = new double[3];
        for (int k = 0; k < 3; k++)
        {
            // Weights 0.3, 0.5 and 0.2 for 2500, 6000 and 40000 K go in channels 3–5, and the
            // reference is the same weighted sum of unit-luminance spectra.
            texel[3 + k] = (float)modes[k];
            double[] term = ObservedPlanck(temperatures[k], d);
            double yRef = Luminance(ObservedPlanck(temperatures[k], 1.0));
            for (int i = 0; i < 3; i++)
                expected[i] += (float)modes[k] * term[i] / yRef;
        }
        AssertClose(ShadeView(texel, beta, forward, Plain), expected, Invariant($"смесь тел, D {d:F4}"));
    }

    public static IEnumerable<TestCaseData> LineCases()
    {
        string[] names = { "Hα+[NII]+[SII]", "[OIII]", "Hβ…Hδ" };
        // Each of the six speed cases is crossed with three groups, giving 18 cases.
        foreach (TestCaseData shape in Speeds())
            for (int group = 0; group < 3; group++)
                yield return new TestCaseData(group, shape.Arguments[0], shape.Arguments[1]).SetName(
                    Invariant($"{{m}}({names[group]}, {(double)shape.Arguments[0]:F1}c, {((bool)shape.Arguments[1] ? "вперёд" : "назад")})"));
    }

    [TestCaseSource(nameof(LineCases))]
    public void LineGroup_ShiftsToLambdaOverD_WithInvariantBrightness(int group, double beta, bool forward)
    {
        double d = View(beta, forward).D;
        float[] texel = new float[C];
        // A weight of 1 in the group's channel isolates that line group.
        texel[group] = 1f;
        double[] lines = SkySpectral.LineGroups[group];
        var (observedEnergy, _) = ObservedLines(lines, 1.0);
        var (observed, energy) = ObservedLines(lines, d);
        double yRef = Luminance(observedEnergy);
        double sumA = 0.0;
        // Odd indices hold the line amplitudes, and even indices hold their wavelengths in nm.
        for (int i = 1; i < lines.Length; i += 2)
            sumA += lines[i];

        // The profile carries D⁵ but is a Gaussian in D·l, so its integral over l is D⁵·a/D =
        // D⁴·a.
        Assert.That(energy, Is.EqualTo(System.Math.Pow(d, 4) * sumA).Within(1e-6 * System.Math.Pow(d, 4) * sumA), "интеграл линии ×D⁴");
        AssertClose(
            ShadeView(texel, beta, forward, Plain),
            new[] { observed[0] / yRef, observed[1] / yRef, observed[2] / yRef },
            Invariant($"линии группы {group}, D {d:F4}"));
    }

    /// <summary>
    /// Линии группы, сдвинутые доплером к λ/D: гауссов профиль шириной 0,02 нм с множителем D⁵
    /// свёрнут с CMF на решётке ±0,16/D нм вокруг сдвинутого центра.
    /// </summary>
    private static (double[] Rgb, double Energy) ObservedLines(double[] lines, double d)
    {
        double x = 0.0, y = 0.0, z = 0.0, spectral = 0.0;
        for (int i = 0; i < lines.Length; i += 2)
        {
            double lambda = lines[i], a = lines[i + 1];
            // The window is ±8 rest widths (0.16/0.02), shrunk by D to match the shifted line, and
            // sampled at 401 points.
            double center = lambda / d, width = 0.16 / d, step = width / 200.0;
            for (double l = center - width; l <= center + width + 1e-12; l += step)
            {
                // u is measured in rest wavelength, so the observed profile is the rest Gaussian
                // evaluated at D·l.
                double u = (d * l - lambda) / 0.02;
                double profile = System.Math.Pow(d, 5) * a / (System.Math.Sqrt(2 * System.Math.PI) * 0.02) * System.Math.Exp(-0.5 * u * u);
                SkySpectral.CieCmf(l, out double cx, out double cy, out double cz);
                x += profile * cx * step; y += profile * cy * step; z += profile * cz * step; spectral += profile * step;
            }
        }
        var rgb = new double[3];
        SkySpectral.XyzToLinearRgb(x, y, z, rgb);
        return (rgb, spectral);
    }
}
