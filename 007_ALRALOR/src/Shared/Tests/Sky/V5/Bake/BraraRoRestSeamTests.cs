/*
 * For each listed sector recipe, the test bakes a spectral sky cube with N×N texels per channel
 * and turns each of its six colour arrays into display values. It takes the rest frame from what
 * the half-float texture would store. For every texel not dominated by early-star light, it shades
 * the texel at Doppler multipliers 1, boost and 1/boost, tonemaps the result and anchors it to
 * that rest frame. It then compares the outcome in 8-bit sRGB steps. Multiplier 1 must reproduce
 * the rest byte exactly, while the other two multipliers feed a mean and a maximum that are
 * checked against SkySpeedSeam tolerances.
 */
using System.IO;
using ALRALOR.Shared.Sky.V5.Contracts;
using ALRALOR.Shared.Sky.V5.Generation;
using ALRALOR.Tools.SkyBake;

namespace ALRALOR.Shared.Tests.Sky.V5.Bake;

using Math = System.Math;

/// <summary>
/// Шов между кадром покоя и адаптированным кадром в начале движения: при малом
/// доплеровском множителе заякоренный кадр обязан остаться на запечённом кадре покоя
/// с точностью до шага 8-битного значения.
/// </summary>
[TestFixture]
public sealed class BraraRoRestSeamTests
{
    /// <summary>
    /// Recipes live under the test output directory, and each test case loads
    /// "&lt;sectorKey&gt;.json" from here.
    /// </summary>
    private static readonly string RecipeDir = Path.Combine(
        AppContext.BaseDirectory, "configs", "sky", "nachalo");

    /// <summary>
    /// N is the texel edge passed to Bake, so each channel holds N·N texels with three screen
    /// floats per texel. C is the per-texel stride in the component arrays, whose slots 8–10 are
    /// read as the early-star RGB.
    /// </summary>
    private const int N = 16;
    private const int C = 12;

    [TestCase("severny")]
    [TestCase("bridgeport")]
    public void StartingToMove_TheAnchoredFrameStaysOnTheRestFrame(string sectorKey)
    {
        // The same tonemap constants go to ToSrgb and Tonemap2Display, so the baked rest frame and
        // the shaded frames pass through one curve.
        const double WhiteLevel = 0.045;
        const double ShoulderReference = 5.0;
        const double TonemapKnee = 0.75;
        // A texel is skipped when its early-star luminance is at least this fraction of the rest
        // luminance. For example, a rest luminance of 2.0 with a star luminance of 1.0 is skipped,
        // while a star luminance of 0.9 is kept.
        const double EarlyHotStarRestThreshold = 0.5;

        var bg = SkyRecipeJson.Load(Path.Combine(RecipeDir, sectorKey + ".json"));
        BraraRoParameters p = bg.Recipe.BraraRo;
        NebulaSectorRecipe root = NebulaRecipeBinding.ToGeneratorInput(bg.Recipe);
        NebulaRegion region = NebulaRecipeDerivation.DeriveRegion(root.Region);
        NebulaSector sector = NebulaRecipeBinding.DeriveSector(root, region);
        SpectralSkyCube cube = SpectralSkyBaker.Bake(region, sector, root.Galaxies, N);
        double saturation = SkyTonemap.DisplaySaturation(region.Family);

        // Доплеровский множитель sqrt((1+β)/(1-β)) при β = 1/3000; проверяется он и обратный ему.
        double beta = 0.0003333333333333333;
        // With β = 1/3000, (1+β)/(1−β) = 3001/2999 ≈ 1.000667, so the boost is ≈ 1.000333 and its
        // inverse is ≈ 0.999667.
        double boost = Math.Sqrt((1d + beta) / (1d - beta));

        // These buffers are reused for every texel and multiplier, and each one is overwritten
        // before it is read. Here adaptedGalaxy first receives the rest colour from RestColor.
        Span<double> restGalaxy = stackalloc double[3];
        Span<double> restStar = stackalloc double[3];
        Span<double> adaptedGalaxy = stackalloc double[3];
        Span<double> adaptedStar = stackalloc double[3];
        Span<double> anchored = stackalloc double[3];
        Span<double> adapted = stackalloc double[3];
        Span<double> rest = stackalloc double[3];

        // exercised counts kept texels, and overAll sums the anchored byte differences for the
        // non-unit multipliers. maxOverAny is their maximum, and overAny is the largest unanchored
        // rest-frame difference, which is only logged.
        long exercised = 0;
        long overAll = 0;
        long overAny = 0;
        int maxOverAny = 0;
        for (int channel = 0; channel < 6; channel++)
        {
            float[] screen = SkyTonemap.ToSrgb(
                cube.Colour[channel], saturation, WhiteLevel, ShoulderReference);
            float[] components = cube.Components[channel];
            for (int texel = 0; texel < N * N; texel++)
            {
                // Each texel owns C consecutive floats starting at texel·C.
                ReadOnlySpan<float> sampleRow = new ReadOnlySpan<float>(components, texel * C, C);
                BraraRoShading.RestColor(sampleRow, adaptedGalaxy);
                double restLuminance = adaptedGalaxy[0] * SkySpectral.Lum[0]
                                       + adaptedGalaxy[1] * SkySpectral.Lum[1]
                                       + adaptedGalaxy[2] * SkySpectral.Lum[2];
                double earlyStarLuminance = sampleRow[8] * SkySpectral.Lum[0]
                                            + sampleRow[9] * SkySpectral.Lum[1]
                                            + sampleRow[10] * SkySpectral.Lum[2];
                // The `> 0` guard keeps texels that have no early-star light. Without it, a texel
                // whose rest luminance is also 0 would satisfy 0 ≥ 0 and be skipped.
                if (earlyStarLuminance > 0 && earlyStarLuminance >= EarlyHotStarRestThreshold * restLuminance)
                {
                    continue;
                }

                // Кадр покоя — значение, которое хранит запечённая half-текстура, в линейном виде скайбокса.
                float[] restScreen = new float[3];
                for (int fragment = 0; fragment < 3; fragment++)
                {
                    // The rest value is quantised through half storage, as the baked texture holds
                    // it, and then scaled by SkyboxMultiplier into linear skybox terms.
                    restScreen[fragment] = (float)ExrFile.Stored(SkyDisplay.TextureValueForDisplay(screen[3 * texel + fragment]), ExrPixelType.Half);
                    rest[fragment] = restScreen[fragment] * SkyDisplay.SkyboxMultiplier;
                }

                // Собственный кадр покоя модели: множитель 1.
                BraraRoShading.Shade(sampleRow, 1, p, restStar);
                // restGalaxy is the model's own display-space rest frame, and AnchorToRest uses it
                // to relate the adapted frame to the baked one.
                BraraRoDisplay.Tonemap2Display(restStar[0], restStar[1], restStar[2], restGalaxy,
                    saturation, WhiteLevel, ShoulderReference, TonemapKnee);

                // Multiplier 1 comes first; it must match exactly, and its differences are left
                // out of the mean.
                foreach (double multiplier in new[] { 1d, boost, 1d / boost })
                {
                    BraraRoShading.Shade(sampleRow, multiplier, p, adaptedStar);
                    BraraRoDisplay.Tonemap2Display(adaptedStar[0], adaptedStar[1], adaptedStar[2], adapted,
                        saturation, WhiteLevel, ShoulderReference, TonemapKnee);

                    BraraRoDisplay.AnchorToRest(rest, adapted, restGalaxy, adaptedStar, restStar, anchored);
                    for (int fragment = 0; fragment < 3; fragment++)
                    {
                        // The difference is measured in 8-bit sRGB steps, so the anchored linear
                        // value is encoded the same way the stored rest value is turned into a
                        // screen byte.
                        int diff = Math.Abs(SkySpeedSeam.ToByte(SkyDisplay.LinearToSrgb(anchored[fragment]))
                                            - SkyDisplay.ScreenByte(restScreen[fragment]));
                        if (multiplier == 1)
                        {
                            Assert.That(diff, Is.EqualTo(0), sectorKey + ": при D = 1 — ровно кадр покоя");
                        }
                        else
                        {
                            // Each kept texel adds 2 multipliers × 3 components, which gives six
                            // samples and explains the 6.0 in the mean.
                            overAll += diff;
                            maxOverAny = Math.Max(maxOverAny, diff);
                        }

                        // Модель без опоры: её собственный кадр покоя против запечённого.
                        overAny = Math.Max(overAny,
                            Math.Abs(SkySpeedSeam.ToByte(SkyDisplay.LinearToSrgb(restGalaxy[fragment]))
                                     - SkyDisplay.ScreenByte(restScreen[fragment])));
                    }
                }
                exercised++;
            }
        }

        // For example, an overAll of 300 over 1000 texels gives 300 / 6000 = 0.05 steps.
        double overMean = overAll / (6.0 * exercised);
        TestContext.Out.WriteLine(FormattableString.Invariant(
            $"{sectorKey}: текселей {exercised}, на 1 м/с среднее {overMean:F4} шага, наибольшее {maxOverAny}; модель без опоры в покое — до {overAny} шагов"));
        // Of the 6·N·N = 1536 texels, more than 512 must survive the early-star filter.
        Assert.That(exercised, Is.GreaterThan(N * N * 2));
        Assert.That(overMean, Is.LessThanOrEqualTo(SkySpeedSeam.MeanTolerance), "среднее");
        Assert.That(maxOverAny, Is.LessThanOrEqualTo(SkySpeedSeam.MaxTolerance), "наибольшее");
    }
}
