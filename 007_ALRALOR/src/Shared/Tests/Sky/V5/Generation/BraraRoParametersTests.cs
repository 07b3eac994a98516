/*
 * Tests for the speed-dependent sky parameters, each built into the same reference recipe so that
 * only the parameter set varies between cases. Some checks cover the binary codec round trip and
 * which hashes the parameters feed. Others cover validator bounds and the version rule. Shading
 * tests run a reference sample set through BraraRoShading at a forward factor and at 1.0, then
 * through BraraRoDisplay, and compare the resulting frames by relative L1 difference. The last
 * tests pin down the glow switch, the bloom pixel scale and Tonemap2's hue-keeping gamut
 * compression.
 */
using System;
using System.Linq;
using NUnit.Framework;
using ALRALOR.Shared.Sky.V5.Adapters;
using ALRALOR.Shared.Sky.V5.Contracts;
using ALRALOR.Shared.Sky.V5.Generation;
using ALRALOR.Shared.Sky.V5.Identity;
using ALRALOR.Shared.Sky.V5.Serialization;

namespace ALRALOR.Shared.Tests.Sky.V5.Generation
{
    using Math = System.Math;
    /// <summary>
    /// Проверки скоростных параметров неба: двоичный кодек и ключи идентичности, проверка диапазонов,
    /// влияние на кадр при 0,9 c вперёд и в покое, сияние по профилям качества, масштаб сияния и
    /// тональное сжатие Tonemap2.
    /// </summary>
    [TestFixture]
    public sealed class BraraRoParametersTests
    {
        /// <summary>
        /// Floats per source sample: Frame cuts the reference buffer into slices of this length and
        /// hands each slice to Shade.
        /// </summary>
        private const int C = 12;
        /// <summary>
        /// Equals sqrt((1 + 0.9) / (1 - 0.9)) = sqrt(19) ≈ 4.36, the relativistic Doppler factor
        /// for 0.9 c head-on; rest frames use 1.0 instead.
        /// </summary>
        private static readonly double Forward09 = Math.Sqrt(1.9 / 0.1);

        /// <summary>Туманность рецепта: облик IndigoDust.</summary>
        private static NebulaComponent Nebula() =>
            new(NebulaDna.PeriodicDustShells, 1, "IndigoDust", "sky-nebula-lookdev-v2-cs-5", null);

        /// <summary>
        /// Every argument except the parameter set is fixed, so any change in hashes, validation or
        /// shading comes from the parameters alone. The second argument is 2 here, while the
        /// version-1 check passes 1 and no nebula.
        /// </summary>
        private static SectorVisualRecipe Recipe(BraraRoParameters parameters) => ReferenceSkyRecipeFactory.Create(
            1, 2, 1, 1, "sky-animation-v1", 0.75, 5778.0, 1.1, "radiance-v1", "composition-v1", "reflection-mist",
            SmoothBackgroundLayerKind.Nebula, BackgroundModifierKind.StellarWind, BackgroundLandmarkKind.Cultural,
            "LicenseRef-ALRALOR", "Assets/StreamingAssets/ThirdPartyNotices/ALRALOR.txt", "visual-data", 1, "catalog-a", false,
            nebula: Nebula(), braraRo: parameters);

        [Test]
        public void Codec_RoundTripsParameters_AndTheyDoNotKeyTheBake()
        {
            // ColdDustShare and FloorGlow differ from Default (1.0 and 0.0), so a decoder that
            // fell back to defaults would fail the tuple check. FloorGlow 0.25 sits on the bound
            // that 0.3 breaks.
            var off = new BraraRoParameters(0.75, 0.25, 0.05, 30.0, 0.1, false, 2);

            var bytes = SectorVisualRecipeBinaryCodec.Serialize(Recipe(off));
            var back = SectorVisualRecipeBinaryCodec.Deserialize(bytes).BraraRo;
            Assert.That(back, Is.Not.Null);
            Assert.That(
                (back!.ColdDustShare, back.FloorGlow, back.FloorGlowWarmAddition, back.GlowThreshold, back.GlowWeight,
                    back.GlowInWebGl, back.WebGlComponentDivisor), Is.EqualTo((0.75, 0.25, 0.05, 30.0, 0.1, false, 2)));
            // Re-encoding the decoded recipe must give the same bytes, so the encoding is
            // deterministic and loses nothing.
            Assert.That(SectorVisualRecipeBinaryCodec.Serialize(SectorVisualRecipeBinaryCodec.Deserialize(bytes)), Is.EqualTo(bytes));

            // Параметры не входят в ключ фонового бака, но входят в идентичность рецепта.
            var rec = SkyGenerationInput.Create(Recipe(BraraRoParameters.Default));
            // Only the parameter set differs between rec and changed. The bake hash must match
            // while the recipe hash must differ.
            var changed = SkyGenerationInput.Create(Recipe(off));
            Assert.That(changed.SmoothBackgroundInputHash, Is.EqualTo(rec.SmoothBackgroundInputHash));
            Assert.That(changed.SectorVisualRecipeHash, Is.Not.EqualTo(rec.SectorVisualRecipeHash));
        }

        /// <summary>
        /// Each case breaks one bound and keeps the other five valid. This shows the validator
        /// reports InvalidBraraRo for that field alone.
        /// </summary>
        [TestCase(1.2, 0.0, 0.0775, 45.0, 0.2, 1, TestName = "Validator_Rejects_ColdShareAboveOne")]
        [TestCase(1.0, 0.3, 0.0775, 45.0, 0.2, 1, TestName = "Validator_Rejects_FloorGlowAboveQuarter")]
        [TestCase(1.0, 0.0, -0.1, 45.0, 0.2, 1, TestName = "Validator_Rejects_NegativeWarmAddition")]
        [TestCase(1.0, 0.0, 0.0775, 0.0, 0.2, 1, TestName = "Validator_Rejects_ZeroGlowThreshold")]
        [TestCase(1.0, 0.0, 0.0775, 45.0, 1.5, 1, TestName = "Validator_Rejects_GlowWeightAboveOne")]
        [TestCase(1.0, 0.0, 0.0775, 45.0, 0.2, 3, TestName = "Validator_Rejects_WebGlDivisorThree")]
        [TestCase(double.NaN, 0.0, 0.0775, 45.0, 0.2, 1, TestName = "Validator_Rejects_NaN")]
        public void Validator_RejectsOutOfRange(double cold, double floor, double add, double thr, double w, int div)
        {
            // glowInWebGl is fixed at true, so only the six numeric fields are probed.
            // Does.Contain lets other error codes appear as well.
            var r = SectorVisualRecipeValidator.Validate(Recipe(new BraraRoParameters(cold, floor, add, thr, w, true, div)));
            Assert.That(r.Errors.Select(e => e.Code), Does.Contain(SkyValidationCodes.InvalidBraraRo));
        }

        [Test]
        public void Validator_AcceptsDefaultsAndRejectsVersion1()
        {
            // Defaults must pass on their own, or every test that starts from Default would be
            // building on an invalid recipe.
            Assert.That(SectorVisualRecipeValidator.Validate(Recipe(BraraRoParameters.Default)).IsValid, Is.True);
            Assert.That(BraraRoParameters.Default.ColdDustShare, Is.EqualTo(1.0));
            Assert.That(BraraRoParameters.Default.FloorGlow, Is.EqualTo(0.0));
            // Рецепт версии 1 скоростных параметров не несёт: заданные параметры отвергаются.
            Assert.That(
                SectorVisualRecipeValidator.Validate(ReferenceSkyRecipeFactory.Create(
                    1, 1, 1, 1, "sky-animation-v1", 0.75, 5778.0, 1.1, "radiance-v1", "composition-v1", "reflection-mist",
                    SmoothBackgroundLayerKind.Nebula, BackgroundModifierKind.StellarWind, BackgroundLandmarkKind.Cultural,
                    "LicenseRef-ALRALOR", "Assets/StreamingAssets/ThirdPartyNotices/ALRALOR.txt", "visual-data", 1, "catalog-a", false,
                    braraRo: BraraRoParameters.Default)).Errors.Select(e => e.Code),
                Does.Contain(SkyValidationCodes.InvalidBraraRo));
        }

        /// <summary>
        /// Output holds three floats per whole sample, so integer division drops any trailing
        /// partial slice. The stackalloc buffer is reused, and each sample's RGB is copied out
        /// right after Shade writes it.
        /// </summary>
        private static float[] Frame(BraraRoParameters parameters, double d)
        {
            var source = BraraRoLookdevParityTests.ReferenceComponents();
            var surface = new float[(source.Length / C) * 3];
            Span<double> rgb = stackalloc double[3];
            for (var s = 0; s < surface.Length / 3; s++)
            {
                BraraRoShading.Shade(new ReadOnlySpan<float>(source, s * C, C), d, parameters, rgb);
                for (var k = 0; k < 3; k++) surface[(3 * s) + k] = (float)rgb[k];
            }

            return surface;
        }

        /// <summary>
        /// Relative L1 change: sum |a−b| over sum |a|. For example a = [1, 2] and b = [1, 3] give 1
        /// / 3. b must be at least as long as a; if a is all zeros the double division gives NaN or
        /// infinity rather than throwing.
        /// </summary>
        private static double Diff(float[] a, float[] b)
        {
            var diff = 0.0;
            var weight = 0.0;
            for (var i = 0; i < a.Length; i++)
            {
                diff += Math.Abs(a[i] - b[i]);
                weight += Math.Abs(a[i]);
            }

            return diff / weight;
        }

        /// <summary>
        /// Печатает относительное изменение кадра при 0,9 c вперёд и в покое.
        /// </summary>
        private static void ReportChange(string what, double speed, double rest) =>
            TestContext.Out.WriteLine(FormattableString.Invariant($"{what}: кадр 0,9c вперёд изменился на {speed:P2}, покой — на {rest:P5}"));

        /// <summary>
        /// Lowering the share from 1.0 to 0.75 must move the forward frame by more than 0.1% and
        /// leave the rest frame within 1e-6.
        /// </summary>
        [Category("LeftOut")]
        [Test]
        public void ColdDustShare_ChangesSpeedFrame_NotRest()
        {
            var off = BraraRoParameters.Default;
            var half = off.With(coldDustShare: 0.75);

            var forward = Diff(Frame(off, Forward09), Frame(half, Forward09));
            var rest = Diff(Frame(off, 1.0), Frame(half, 1.0));
            ReportChange("холодная доля 1,0 → 0,75", forward, rest);
            Assert.That(forward, Is.GreaterThan(1e-3));
            Assert.That(rest, Is.LessThan(1e-6));
        }

        [Category("LeftOut")]
        [Test]
        public void FloorGlow_ChangesSpeedFrame_RestOnlyByTheWarmAddition()
        {
            var off = BraraRoParameters.Default;
            // Подсветка без тёплой добавки: кадр вперёд меняется, покой не меняется.
            var glow = off.With(floorGlow: 0.25, floorGlowWarmAddition: 0.0);
            // With the warm addition zeroed, floor glow alone must leave the rest frame unchanged.
            var forward = Diff(Frame(off, Forward09), Frame(glow, Forward09));
            var rest = Diff(Frame(off, 1.0), Frame(glow, 1.0));
            ReportChange("подсветка фона 0 → 0,25, без добавки 3000 K", forward, rest);
            Assert.That(forward, Is.GreaterThan(1e-3));
            Assert.That(rest, Is.LessThan(1e-6));

            // Та же подсветка с тёплой добавкой по умолчанию: покой тоже меняется, но слабо.
            var fullGlow = off.With(floorGlow: 0.25);
            // Adding the default warm addition on top must increase the forward change and give a
            // nonzero rest change below 1%.
            var forwardFull = Diff(Frame(off, Forward09), Frame(fullGlow, Forward09));
            var restFull = Diff(Frame(off, 1.0), Frame(fullGlow, 1.0));
            ReportChange("подсветка фона 0 → 0,25, с добавкой A = 0,0775", forwardFull, restFull);
            Assert.That(forwardFull, Is.GreaterThan(forward));
            Assert.That(restFull, Is.GreaterThan(0).And.LessThan(1e-2));
        }

        [Category("LeftOut")]
        [Test]
        public void Glow_ChangesSpeedFrame_NotRest()
        {
            var n = LookdevReference.Size;
            var off = BraraRoParameters.Default;
            var noGlow = off.With(glowWeight: 0.0);

            // These frames go through RenderFrame on the full profile, so glow is measured after
            // the display step. The rest-frame pair must match exactly.
            var fa = BraraRoDisplay.RenderFrame(Frame(off, Forward09), n, n, off, SkyQualityProfile.StandaloneFull);
            var fc = BraraRoDisplay.RenderFrame(Frame(noGlow, Forward09), n, n, noGlow, SkyQualityProfile.StandaloneFull);
            var s0 = BraraRoDisplay.RenderFrame(Frame(off, 1.0), n, n, off, SkyQualityProfile.StandaloneFull);
            var sc = BraraRoDisplay.RenderFrame(Frame(noGlow, 1.0), n, n, noGlow, SkyQualityProfile.StandaloneFull);
            var on = Diff(fa, fc);
            var moving = Diff(s0, sc);
            ReportChange("сияние 0,2 → 0 (после вывода)", on, moving);
            Assert.That(on, Is.GreaterThan(1e-3));
            Assert.That(moving, Is.EqualTo(0.0));

            var tight = off.With(glowThreshold: 10.0); // порог выше любой яркости кадра: сияние гаснет
            // Raising the threshold must still change the glowing forward frame by more than 1e-4.
            var ft = BraraRoDisplay.RenderFrame(Frame(tight, Forward09), n, n, tight, SkyQualityProfile.StandaloneFull);
            Assert.That(Diff(fa, ft), Is.GreaterThan(1e-4));
        }

        [Category("LeftOut")]
        [Test]
        public void WebGlProfile_CanDisableGlow_WithoutTouchingStandalone()
        {
            var n = LookdevReference.Size;
            var off = BraraRoParameters.Default;
            var none = off.With(glowInWebGl: false);
            var frame = Frame(none, Forward09);
            // With glowInWebGl false, the WebGL profile must render exactly like the full profile
            // with zero glow weight. The same parameters on the full profile must still differ, so
            // the flag only affects WebGL.
            var web = BraraRoDisplay.RenderFrame(frame, n, n, none, SkyQualityProfile.WebGLLight);
            var webNone = BraraRoDisplay.RenderFrame(frame, n, n, none.With(glowWeight: 0.0), SkyQualityProfile.StandaloneFull);
            var pc = BraraRoDisplay.RenderFrame(frame, n, n, none, SkyQualityProfile.StandaloneFull);
            Assert.That(web, Is.EqualTo(webNone));
            Assert.That(Diff(pc, web), Is.GreaterThan(1e-3));
        }

        [Test]
        public void GlowEnabled_IsTheRecipeRule()
        {
            // The cases fix the rule: zero weight disables glow on both profiles, and on
            // WebGLLight a positive weight also needs the flag.
            Assert.That(BraraRoDisplay.GlowEnabled(0.2, false, SkyQualityProfile.StandaloneFull), Is.True);
            Assert.That(BraraRoDisplay.GlowEnabled(0.2, true, SkyQualityProfile.WebGLLight), Is.True);
            Assert.That(BraraRoDisplay.GlowEnabled(0.2, false, SkyQualityProfile.WebGLLight), Is.False);
            Assert.That(BraraRoDisplay.GlowEnabled(0.0, true, SkyQualityProfile.StandaloneFull), Is.False);
            Assert.That(BraraRoDisplay.GlowEnabled(0.0, true, SkyQualityProfile.WebGLLight), Is.False);
        }

        [Test]
        public void BloomPixelScale_IsTheFocalLengthRatioToTheShotOneFrame()
        {
            // Each value is 1 / tan(fov / 2), the vertical focal term of a perspective projection.
            double m11At60 = 1.0 / Math.Tan(60.0 * (Math.PI / 180.0) * 0.5);
            double m11At30 = 1.0 / Math.Tan(30.0 * (Math.PI / 180.0) * 0.5);
            // Расчётный кадр: высота 720 при поле зрения 60° даёт единицу.
            Assert.That(BraraRoDisplay.BloomPixelScale(720, m11At60), Is.EqualTo(1.0).Within(1e-12));
            // Высота 1080 при том же поле зрения даёт полтора.
            Assert.That(BraraRoDisplay.BloomPixelScale(1080, m11At60), Is.EqualTo(1.5).Within(1e-12));
            // Более узкое поле зрения при той же высоте: масштаб растёт как отношение фокусных расстояний.
            Assert.That(BraraRoDisplay.BloomPixelScale(720, m11At30), Is.EqualTo(m11At30 / m11At60).Within(1e-12));
            // Zero height and zero or NaN focal terms must throw ArgumentOutOfRangeException
            // rather than yield a scale.
            Assert.Throws<ArgumentOutOfRangeException>(() => BraraRoDisplay.BloomPixelScale(0, m11At60));
            Assert.Throws<ArgumentOutOfRangeException>(() => BraraRoDisplay.BloomPixelScale(720, 0.0));
            Assert.Throws<ArgumentOutOfRangeException>(() => BraraRoDisplay.BloomPixelScale(720, double.NaN));
        }

        /// <summary>
        /// Each case has an out-of-range channel, negative or far above 1. For the first case,
        /// input luminance is −0.4·0.2126 + 1.0·0.7152 + 3.0·0.0722 ≈ 0.847, so red's deviation
        /// from neutral is −0.4 / 0.847 − 1 ≈ −1.47.
        /// </summary>
        [TestCase(-0.4, 1.0, 3.0)]
        [TestCase(8.0, 1.0, -0.2)]
        [TestCase(40.0, 2.0, 0.5)]
        public void Tonemap2_CompressesGamutTowardNeutral_KeepingHue(double r, double g, double b)
        {
            var s = new Span<double>(new double[3]);
            // The call passes these as ceiling, floorCode, knee, shoulder, which is not the order
            // they are declared in.
            const double shoulder = 0.75, ceiling = 1.08, floorCode = 0.045, knee = 5;
            BraraRoDisplay.Tonemap2(r, g, b, s, ceiling, floorCode, knee, shoulder);
            // Выход декодируется из sRGB обратно в линейный свет.
            var paper0 = new double[3];
            // Uses the standard piecewise sRGB decode to return to linear light before deviations
            // are compared.
            for (var c = 0; c < 3; c++) paper0[c] = s[c] <= 0.04045 ? s[c] / 12.92 : Math.Pow((s[c] + 0.055) / 1.055, 2.4);
            // Отклонения каналов от нейтрали относительно яркости по коэффициентам Rec. 709.
            var luminanceIn = r * 0.2126 + g * 0.7152 + b * 0.0722;
            var luminanceOut = paper0[0] * 0.2126 + paper0[1] * 0.7152 + paper0[2] * 0.0722;
            var dIn = new[] { r / luminanceIn - 1.0, g / luminanceIn - 1.0, b / luminanceIn - 1.0 };
            var dOut = new[] { paper0[0] / luminanceOut - 1.0, paper0[1] / luminanceOut - 1.0, paper0[2] / luminanceOut - 1.0 };
            // The scale comes from the red channel. Requiring each channel's output deviation to
            // be this one multiple of its input deviation means only saturation changes, not hue.
            var scale = dOut[0] / dIn[0];
            for (var c = 0; c < 3; c++)
            {
                // Output strictly inside (0, 1) shows the channels were compressed rather than
                // clipped at the gamut edge.
                Assert.That(s[c], Is.GreaterThan(0).And.LessThan(1), "канал не упёрся в край охвата");
                Assert.That(dOut[c], Is.EqualTo(scale * dIn[c]).Within(2e-3), "оттенок сохранён");
            }

            // A scale between 0 and the ceiling means deviations shrink toward neutral, or at most
            // grow by the ceiling factor, and never flip sign.
            Assert.That(scale, Is.GreaterThan(0).And.LessThan(ceiling + 1e-9), "сжатие к нейтрали, а не прочь");
        }
    }
}
