/*
 * Bakes one small spectral sky cubemap, swaps its rest colour for one computed from its own
 * components, then sends those components through BraraRoPacking and judges the result with
 * BraraRoVerification.Check against the reference components and rest colour. A round trip of each
 * listed packing variant must pass, and zeroing or swapping channels must make it fail. Other
 * tests compare the half-float conversion with System.Half and check the byte size per 2048² face.
 * An explicit measurement test repeats the check at larger face sizes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NUnit.Framework;
using ALRALOR.Shared.Sky.V5.Contracts;
using ALRALOR.Shared.Sky.V5.Generation;
using ALRALOR.Tools.SkyBake;

namespace ALRALOR.Shared.Tests.Sky.V5.Generation;

using Math = System.Math;

/// <summary>
/// Проверки упаковки скоростного разложения кубокарты: цвет покоя и свет при
/// движении должны восстанавливаться из упакованных данных, а испорченные
/// каналы — обнаруживаться проверкой (см. <see cref="BraraRoVerification"/>).
/// </summary>
[TestFixture]
public sealed class BraraRoPackingTests
{
    /// <summary>
    /// Channels per texel in the interleaved face arrays, so channel k of texel t is at index
    /// t*C+k. The weight test's 24 bytes per texel (12 × 2 bytes) agrees with this.
    /// </summary>
    private const int C = 12;

    /// <summary>
    /// Lazy, so the 64² bake runs at most once per test run and every test that reads Baked or Cube
    /// shares it.
    /// </summary>
    private static readonly Lazy<SpectralSkyCube> Baked = new Lazy<SpectralSkyCube>(() =>
    {
        NebulaRegion region = NebulaRecipeDerivation.DeriveRegion(new NebulaRegionRecipe(202, NebulaDna.PlanetaryShell, NebulaPaletteCatalog.IndigoDust, null, null, null));
        NebulaSector sector = NebulaRecipeDerivation.DeriveSector(region, 0);
        return SpectralSkyBaker.Bake(region, sector, 64, -1);
    });

    /// <summary>
    /// Shares Components and Stars with Baked but holds a new per-face Colour. Comparing against
    /// Cube.Colour therefore measures packing error alone, while Baked.Value.Colour keeps the
    /// generator's own colour.
    /// </summary>
    private static readonly Lazy<SpectralSkyCube> Cube = new Lazy<SpectralSkyCube>(() => WithOwnRestColour(Baked.Value));

    // Копия кубокарты, в которой цвет покоя взят из самого разложения.
    private static SpectralSkyCube WithOwnRestColour(SpectralSkyCube cube)
    {
        // Six cube faces, each getting a rest colour that SkySpeedData.RestColourFace computes
        // from that face's components and the cube size.
        var faces = new float[6][];
        for (int f = 0; f < faces.Length; f++)
            faces[f] = SkySpeedData.RestColourFace(cube.Components[f], cube.Size);
        return new SpectralSkyCube(cube.Size, faces, cube.Components, cube.Stars);
    }

    /// <summary>
    /// Builds one line from the report: the weighted and mean rest errors, each speed sample's D
    /// with its error, then per-channel errors. The failure list is added only when the check did
    /// not pass. Invariant formatting keeps the decimal separator the same on any machine.
    /// </summary>
    private static string Describe(BraraRoCheckReport r) =>
        FormattableString.Invariant($"покой {r.RestErrorWeighted:P2} (взвешено), {r.RestErrorMean:P2} (среднее); скорость ") +
        string.Join(", ", r.SpeedErrors.Select(s => FormattableString.Invariant($"D {s.Item1:F3}: {s.Item2:P2}"))) + "; каналы " +
        string.Join(" ", r.ChannelErrors.Select(e => FormattableString.Invariant($"{e:P1}"))) + (r.Passed ? "" : "; не прошло: " + string.Join("; ", r.Failures));

    /// <summary>
    /// Преобразование в полуточность совпадает с System.Half на выборке чисел
    /// и в особых точках.
    /// </summary>
    [Test]
    public void Half16_MatchesSystemHalf()
    {
        // A fixed seed makes the random sample the same on every run.
        var rng = new Random(7);
        // Edge cases: signed zeros; 65504, the largest finite half; values on either side of
        // 65520, where rounding goes to infinity; values around 2^-25 = 2.9802322e-8 and the
        // smallest normal 2^-14 = 6.1035156e-5. 1 + 0.5/1024 is an exact tie that must round to
        // even (1), and 1 + 0.75/1024 must round up.
        var samples = new List<float>
        {
            0f, -0f, 1f, -1f, 65504f, 65519.99f, 65520f, 1e-8f, 2.98e-8f, 2.9802322e-8f, 6.1e-5f, 6.1035156e-5f,
            1f + 0.5f / 1024, 1f + 0.75f / 1024,
        };
        // Magnitudes e^(x−25) for x in [0,40), about 1.4e-11 to 3.3e6, with random sign. This
        // covers flushing to zero, subnormals, normals and overflow to infinity.
        for (int i = 0; i < 20000; i++)
            samples.Add((float)(Math.Exp(rng.NextDouble() * 40 - 25) * (rng.Next(2) == 0 ? -1 : 1)));
        foreach (float v in samples)
            Assert.That(BraraRoPacking.Half16(v), Is.EqualTo((float)(Half)v), $"{v:R}");
    }

    /// <summary>
    /// Без упаковки ошибки нет; расхождение разложения с цветом генератора
    /// выводится в отчёт.
    /// </summary>
    [Test]
    public void Unpacked_HasNoError_AndTheDecompositionErrorIsReported()
    {
        SpectralSkyCube cube = Cube.Value;
        // Passes the components as both reference and candidate, so any error seen here would come
        // from the check itself.
        BraraRoCheckReport unpacked = BraraRoVerification.Check(cube.Components, cube.Colour, cube.Components);
        // The generator's colour is compared only to print how far the decomposition drifts from
        // it; nothing is asserted on this report.
        BraraRoCheckReport generator = BraraRoVerification.Check(cube.Components, Baked.Value.Colour, cube.Components);

        TestContext.Out.WriteLine($"без упаковки: {Describe(unpacked)}");
        TestContext.Out.WriteLine(FormattableString.Invariant($"разложение против цвета генератора: {generator.RestErrorWeighted:P2} (взвешено), {generator.RestErrorMean:P2} (среднее)"));

        Assert.That(unpacked.RestErrorWeighted, Is.EqualTo(0.0).Within(1e-6));
        Assert.That(unpacked.SpeedErrors.All(s => s.Item2 == 0), Is.True);
        Assert.That(unpacked.Passed, Is.True);
    }

    /// <summary>
    /// Names each case after the method and variant. Only these two variants are listed here, while
    /// the weight and measurement tests loop over every enum value.
    /// </summary>
    public static IEnumerable<TestCaseData> Variants() =>
        new[] { BraraRoPackingVariant.FullChannels, BraraRoPackingVariant.PackedRgba }
            .Select(v => new TestCaseData(v).SetName("{m}(" + v + ")"));

    /// <summary>
    /// Каждый вариант упаковки восстанавливает цвет покоя и свет при движении.
    /// </summary>
    [TestCaseSource(nameof(Variants))]
    public void Packed_RestoresRestColourAndSpeedLight(BraraRoPackingVariant v)
    {
        SpectralSkyCube cube = Cube.Value;
        // Packs the cube with the given variant and decodes it again into per-face channel arrays,
        // which are checked like unpacked components.
        float[][] packed = BraraRoPacking.RoundTrip(cube, v);
        BraraRoCheckReport report = BraraRoVerification.Check(cube.Components, cube.Colour, packed);
        TestContext.Out.WriteLine($"{v}: {Describe(report)}");
        Assert.That(report.Passed, Is.True, Describe(report));
    }

    /// <summary>
    /// One case per channel index, 0 to C−1.
    /// </summary>
    public static IEnumerable<TestCaseData> Channels() =>
        Enumerable.Range(0, C).Select(k => new TestCaseData(k).SetName("{m}(канал " + k + ")"));

    /// <summary>
    /// Обнулённый после упаковки канал делает проверку непрошедшей.
    /// </summary>
    [TestCaseSource(nameof(Channels))]
    public void ZeroedChannel_FailsTheCheck(int channel)
    {
        SpectralSkyCube cube = Cube.Value;
        float[][] packed = BraraRoPacking.RoundTrip(cube, BraraRoPackingVariant.FullChannels);
        // Starting at the channel index and stepping by C hits that channel in every texel of
        // every face; for channel 3 the indices are 3, 15, 27 and so on.
        foreach (float[] face in packed)
            for (int i = channel; i < face.Length; i += C)
                face[i] = 0f;
        BraraRoCheckReport report = BraraRoVerification.Check(cube.Components, cube.Colour, packed);
        TestContext.Out.WriteLine($"канал {channel} обнулён: {Describe(report)}");
        Assert.That(report.Passed, Is.False);
    }

    /// <summary>
    /// Переставленные местами каналы делают проверку непрошедшей.
    /// </summary>
    [TestCase(0, 3)]
    [TestCase(1, 2)]
    [TestCase(4, 5)]
    [TestCase(2, 5)]
    [TestCase(6, 7)]
    [TestCase(8, 10)]
    [TestCase(11, 7)]
    public void SwappedComponents_FailTheCheck(int a, int b)
    {
        SpectralSkyCube cube = Cube.Value;
        float[][] packed = BraraRoPacking.RoundTrip(cube, BraraRoPackingVariant.FullChannels);
        // Both indices are below C, so i+a and i+b stay inside the same texel; the pairs include
        // neighbouring and distant channels.
        foreach (float[] face in packed)
            for (int i = 0; i < face.Length; i += C)
            {
                (face[i + a], face[i + b]) = (face[i + b], face[i + a]);
            }

        BraraRoCheckReport report = BraraRoVerification.Check(cube.Components, cube.Colour, packed);
        TestContext.Out.WriteLine($"каналы {a} и {b} переставлены: {Describe(report)}");
        Assert.That(report.Passed, Is.False);
    }

    /// <summary>
    /// Размер одной грани 2048² для каждого варианта упаковки, без сжатия и со сжатием.
    /// </summary>
    [Test]
    public void WeightTable_Face2048()
    {
        // For a 2048² face the rest-colour plane takes 2048²×8 = 33,554,432 bytes raw (four 16-bit
        // channels) and 2048²×1 = 4,194,304 bytes compressed, matching BC6H's 16 bytes per 4×4
        // block.
        long raw = BraraRoPacking.BytesPerFace(new[] { BraraRoPacking.RestColourPlane }, 2048, false);
        long bc = BraraRoPacking.BytesPerFace(new[] { BraraRoPacking.RestColourPlane }, 2048, true);
        Assert.That(bc, Is.EqualTo(4194304L));
        Assert.That(raw, Is.EqualTo(33554432L));
        TestContext.Out.WriteLine(FormattableString.Invariant($"одна цветная кубкарта: {raw:N0} Б (RGBA16F), {bc:N0} Б (BC6H)"));

        foreach (BraraRoPackingVariant v in Enum.GetValues(typeof(BraraRoPackingVariant)))
        {
            IReadOnlyList<BraraRoPlane> planes = BraraRoPacking.Describe(v);
            long u = BraraRoPacking.BytesPerFace(planes, 2048, false);
            long compressed = BraraRoPacking.BytesPerFace(planes, 2048, true);
            bool c = planes.Contains(BraraRoPacking.RestColourPlane);
            // A variant without the rest-colour plane needs a separate compressed rest cubemap
            // face, so bc is added. The printed ratio is the total against that single face.
            long total = compressed + (c ? 0L : bc);

            TestContext.Out.WriteLine(FormattableString.Invariant($"{v}: {u:N0} Б без сжатия; {compressed:N0} Б сжато (оценка); с кубкартой покоя {total:N0} Б = ×{(double)total / bc:F2}"));
            Assert.That(u, Is.GreaterThan(0));
            // Every variant must shrink under compression.
            Assert.That(compressed, Is.LessThan(u));
        }

        Assert.That(BraraRoPacking.BytesPerFace(BraraRoPacking.Describe(BraraRoPackingVariant.FullChannels), 2048, false), Is.EqualTo(24L * 2048 * 2048), "12 каналов × 2 байта");
    }

    /// <summary>
    /// Замер точности всех вариантов упаковки на нескольких размерах грани.
    /// </summary>
    [Explicit("замер для отчёта G2a")]
    [Category("Measurement")]
    [TestCase(256)]
    [TestCase(512)]
    [TestCase(1024)]
    public void Measure_Packings(int size)
    {
        // Same recipe as Baked but at the requested face size; it is baked fresh and not cached.
        NebulaRegion region = NebulaRecipeDerivation.DeriveRegion(new NebulaRegionRecipe(202, NebulaDna.PlanetaryShell, NebulaPaletteCatalog.IndigoDust, null, null, null));
        SpectralSkyCube cube = WithOwnRestColour(SpectralSkyBaker.Bake(region, NebulaRecipeDerivation.DeriveSector(region, 0), size, -1));
        TestContext.Out.WriteLine($"{size}², без упаковки: " + Describe(BraraRoVerification.Check(cube.Components, cube.Colour, cube.Components)));

        foreach (BraraRoPackingVariant v in Enum.GetValues(typeof(BraraRoPackingVariant)))
        {
            BraraRoCheckReport report = BraraRoVerification.Check(cube.Components, cube.Colour, BraraRoPacking.RoundTrip(cube, v));
            TestContext.Out.WriteLine($"{size}², {v}: " + Describe(report));
            // Pass is asserted only from 1024² up; smaller sizes are just printed for the
            // measurement report.
            if (size >= 1024)
                Assert.That(report.Passed, Is.True, v + ": " + Describe(report));
        }
    }
}
