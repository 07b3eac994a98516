/*
 * The checked-in shader table files are compared with freshly generated ones, and the generator's
 * own output is checked for internal consistency. The header and binary tests read the repository
 * copies, normalising the header to LF and comparing the binary byte for byte. The layout test
 * reads the table dimensions through Define from the generated header, then probes the blob as
 * 16-byte texels of four float32 values: spectral basis entries first and the star grid from
 * starBase on. Float formatting is checked for shortest round-trip literals that always keep a
 * point. Two tests cover the golden shading CSV: rerendering it must reproduce its outputs, and it
 * must cover the expected sectors, kinds, Dopplers, parameters and saturations.
 */
using System.Globalization;
using ALRALOR.Shared.Sky.V5.Generation;
using ALRALOR.Tools.SkyBake;

namespace ALRALOR.Shared.Tests.Sky.V5.Bake;

/// <summary>
/// Таблицы <c>BraraRoTables.hlsl</c>/<c>.bytes</c> для шейдера скорости: спектральный базис
/// и звёздная сетка. Файлы в репозитории обязаны совпадать со свежей генерацией
/// <see cref="BraraRoShaderTables"/>; расхождение — поломка.
/// </summary>
[TestFixture]
public sealed class BraraRoShaderTablesTests
{
    /// <summary>
    /// Relative paths use '/' and are converted to the platform separator before being joined to
    /// the repository root.
    /// </summary>
    private static string RepoFile(string relative) => Path.Combine(SectorTestPaths.RepoRoot(), relative.Replace('/', Path.DirectorySeparatorChar));
    private static string IncludePath => RepoFile("src/clients/unity/Assets/_Project/Shaders/Sky/V5/BraraRoTables.hlsl");
    private static string DataPath => RepoFile("src/clients/unity/Assets/_Project/Shaders/Sky/V5/BraraRoTables.bytes");
    private static string GoldenPath => RepoFile("src/shared/Tests/Fixtures/sky-v5-speed/brararo-shading-golden-v1.csv");

    [Category("LeftOut")]
    [Test]
    public void Include_IsTheFreshGenerationFromTheCSharpReference()
    {
        Assert.That(File.Exists(IncludePath), Is.True,
            "Нет файла таблиц; сгенерируй: dotnet run -c Release --project tools/SkyBake -- speed-shader-tables "
            + "--out src/clients/unity/Assets/_Project/Shaders/Sky/V5");
        // The checked-out text is reduced to LF before comparison, so a CRLF working copy does not
        // fail while the generated text itself must contain no CR.
        Assert.That(CheckedOutText(IncludePath), Is.EqualTo(System.Text.Encoding.UTF8.GetString(BraraRoShaderTables.BuildInclude())),
            "BraraRoTables.hlsl разошёлся с C#-эталоном; перегенерируй: dotnet run -c Release --project tools/SkyBake -- "
            + "speed-shader-tables --out src/clients/unity/Assets/_Project/Shaders/Sky/V5");
    }

    [Category("LeftOut")]
    [Test]
    public void Data_IsTheFreshGenerationFromTheCSharpReference()
    {
        Assert.That(File.Exists(DataPath), Is.True,
            "Нет файла таблиц; сгенерируй: dotnet run -c Release --project tools/SkyBake -- speed-shader-tables "
            + "--out src/clients/unity/Assets/_Project/Shaders/Sky/V5");
        // The binary blob is compared byte for byte with no normalisation.
        Assert.That(File.ReadAllBytes(DataPath).SequenceEqual(BraraRoShaderTables.BuildData()), Is.True,
            "BraraRoTables.bytes разошёлся с C#-эталоном; перегенерируй: dotnet run -c Release --project tools/SkyBake -- "
            + "speed-shader-tables --out src/clients/unity/Assets/_Project/Shaders/Sky/V5");
    }

    [Test]
    public void Data_HoldsTheBasisAndStarTablesAsFloat32TexelsAtTheDeclaredLayout()
    {
        byte[] bytes = BraraRoShaderTables.BuildData();

        // Each texel is 16 bytes, or four 4-byte floats, so texel 2, component 3 lies at offset
        // 2·16 + 3·4 = 44. BitConverter reads in the machine's byte order.
        float At(int texel, int i) => BitConverter.ToSingle(bytes, texel * 16 + i * 4);

        string include = System.Text.Encoding.UTF8.GetString(BraraRoShaderTables.BuildInclude());
        // The dimensions come from the generated header, so this test follows whatever layout the
        // header declares.
        int width = Define(include, "U2_BRARARO_TABLE_WIDTH");
        int height = Define(include, "U2_BRARARO_TABLE_HEIGHT");
        int starBase = Define(include, "U2_BRARARO_STAR_BASE");
        int basisCount = Define(include, "U2_BRARARO_BASIS_COUNT");

        // The blob must be exactly width·height texels, and the header's byte count must agree
        // with it.
        Assert.That(bytes.Length, Is.EqualTo(width * height * 16));
        Assert.That(Define(include, "U2_BRARARO_TABLE_BYTES"), Is.EqualTo(bytes.Length));
        // The star grid must fit after starBase within the table.
        Assert.That(width * height, Is.GreaterThanOrEqualTo(starBase + StarTemperatureDoppler.GridCount));

        // Базис: три канала узла, четвёртая компонента обнулена. Края и середина ловят
        // и старшие индексы, и сдвиг канала.
        double[] table = SkySpectral.Table;
        // Basis entry k of a node sits at texel node·basisCount + k, and its source is
        // table[(node·BasisCount + k)·3 + channel]. Using the header count for one index and
        // SkySpectral.BasisCount for the other means both must match for these probes to pass.
        foreach (int node in new[] { 0, 1, 2999, 3000, 6000 })
        {
            for (int k = 0; k < SkySpectral.BasisCount; k++)
            {
                for (int channel = 0; channel < 3; channel++)
                {
                    Assert.That(At(node * basisCount + k, channel),
                        Is.EqualTo((float)table[(node * SkySpectral.BasisCount + k) * 3 + channel]),
                        $"basis {k} node {node} channel {channel}");
                }

                // The fourth component of a basis texel carries no data and must be exactly zero.
                Assert.That(At(node * basisCount + k, 3), Is.EqualTo(0f));
            }
        }

        // Звёздная сетка: RGB и логарифм яркости в четвёртой компоненте.
        (double[], double[], double[]) baked = StarTemperatureDoppler.Tables;
        double[] rgbn = baked.Item2;
        double[] logY = baked.Item3;
        // The first, middle and last grid nodes are sampled.
        foreach (int j in new[] { 0, StarTemperatureDoppler.GridCount / 2, StarTemperatureDoppler.GridCount - 1 })
        {
            for (int channel = 0; channel < 3; channel++)
            {
                Assert.That(At(starBase + j, channel), Is.EqualTo((float)rgbn[3 * j + channel]),
                    $"star node {j} channel {channel}");
            }

            Assert.That(At(starBase + j, 3), Is.EqualTo((float)logY[j]), $"star node {j} log luminance");
        }
    }

    /// <summary>Заголовок объявляет эталонные константы как float32.</summary>
    [Test]
    public void Include_DeclaresTheReferenceConstantsAsFloat32()
    {
        string include = System.Text.Encoding.UTF8.GetString(BraraRoShaderTables.BuildInclude());

        Assert.That(include, Does.Contain("// Speed data version: " + SpectralChannels.Version));
        Assert.That(include, Does.Contain("Сгенерировано, не править"));
        // The first three bytes must not be the UTF-8 byte order mark.
        Assert.That(BraraRoShaderTables.BuildInclude().Take(3), Is.Not.EqualTo(new byte[] { 0xEF, 0xBB, 0xBF }),
            "без BOM");

        // Колено тонмапа, предел оттенка и нижний порог весов.
        Assert.That(include, Does.Contain("static const float U2_BRARARO_TONEMAP_KNEE = 0.75;"));
        // These are exact textual matches, so they depend on the literal format that Float
        // produces.
        Assert.That(include, Does.Contain("static const float U2_BRARARO_TINT_MAX = 8.0;"));
        Assert.That(include, Does.Contain("static const float U2_BRARARO_SWAP_WEIGHT_FLOOR = 1.0E-12;"));

        // Веса яркости и цвет покоя.
        Assert.That(include, Does.Contain("static const float3 U2_BRARARO_LUM = float3(0.2126, 0.7152, 0.0722);"));
        // The W1500 expectation is built with Float itself, which ties the header's rest-colour
        // literal to the same formatter.
        double[] restWeights = SkySpectral.RestWeights1500;
        Assert.That(include, Does.Contain(
            "static const float3 U2_BRARARO_W1500 = float3(" + BraraRoShaderTables.Float(restWeights[0]) + ", "
            + BraraRoShaderTables.Float(restWeights[1]) + ", " + BraraRoShaderTables.Float(restWeights[2]) + ");"));

        // Строки заканчиваются LF.
        Assert.That(include, Does.Not.Contain("\r"));
    }

    /// <summary>
    /// Кратчайший литерал, который снова читается как тот же binary32, и всегда с точкой.
    /// </summary>
    [TestCase(1.0, "1.0")]
    [TestCase(0.0775, "0.0775")]
    [TestCase(1e-12, "1.0E-12")]
    [TestCase(-1.5371385, "-1.5371385")]
    [TestCase(5500.0, "5500.0")]
    public void Float_IsTheShortestRoundTripFloat32LiteralWithAPoint(double value, string expected)
    {
        // The cases show the rules: 1.0 keeps ".0", 1e-12 becomes "1.0E-12" with a point in the
        // mantissa, and 0.0775 stays short.
        string text = BraraRoShaderTables.Float(value);

        Assert.That(text, Is.EqualTo(expected));
        // Parsing back with the invariant culture must give the same binary32 value as the cast.
        Assert.That(float.Parse(text, CultureInfo.InvariantCulture), Is.EqualTo((float)value));
    }

    /// <summary>
    /// Эталон затенения совпадает с тем, что сейчас выдаёт <see cref="BraraRoShadingGolden.Rerender"/>.
    /// </summary>
    [Category("LeftOut")]
    [Test]
    public void Golden_OutputsAreTheCurrentCSharpReference()
    {
        Assert.That(File.Exists(GoldenPath), Is.True,
            "Нет эталона; сгенерируй: dotnet run -c Release --project tools/SkyBake -- speed-shade-golden --repo . "
            + "--data severny=<speed12>,bridgeport=<speed12>,perekrestok=<speed12>,tianya=<speed12> "
            + "--out src/shared/Tests/Fixtures/sky-v5-speed/brararo-shading-golden-v1.csv");

        // Rerender recomputes outputs from the same CSV text, and AssertShading compares them with
        // the stored ones.
        string text = CheckedOutText(GoldenPath);
        BraraRoGoldenComparison.AssertShading(text, BraraRoShadingGolden.Rerender(text));
    }

    /// <summary>
    /// Эталон покрывает четыре сектора, контрольные доплеровские множители, параметры рецепта
    /// и различные насыщенности.
    /// </summary>
    [Category("LeftOut")]
    [Test]
    public void Golden_CoversFourSectorsControlDopplersRecipeParametersAndSaturations()
    {
        Assert.That(File.Exists(GoldenPath), Is.True,
            "Нет эталона; сгенерируй: dotnet run -c Release --project tools/SkyBake -- speed-shade-golden --repo . "
            + "--data severny=<speed12>,bridgeport=<speed12>,perekrestok=<speed12>,tianya=<speed12> "
            + "--out src/shared/Tests/Fixtures/sky-v5-speed/brararo-shading-golden-v1.csv");

        // Lines starting with '#' are skipped, and every remaining line must parse as a Case.
        List<BraraRoShadingGolden.Case> rows = [.. File.ReadAllLines(GoldenPath)
            .Where(l => !l.StartsWith('#'))
            .Select(BraraRoShadingGolden.Parse)];

        // Every pair of four sectors × four kinds needs a row named "sector-kind", except
        // severny-gas, which must be absent.
        foreach (string sector in new[] { "severny", "bridgeport", "perekrestok", "tianya" })
        {
            foreach (string kind in new[] { "gas", "dust", "star-hot", "star-cool" })
            {
                // У Северного туманность отражательная: строки газа нет.
                if (sector == "severny" && kind == "gas")
                {
                    Assert.That(rows.Any(r => r.Name == "severny-gas"), Is.False, "у отражательной туманности нет света линий");
                    continue;
                }
                Assert.That(rows.Any(r => r.Name == sector + "-" + kind), Is.True, $"{sector}-{kind}");
            }
        }

        // At least one row whose name starts with "synthetic-" is required.
        Assert.That(rows.Count(r => r.Name.StartsWith("synthetic-")),
            Is.GreaterThan(0));

        // The set of distinct Dopplers must equal Dopplers exactly, so a missing value and an
        // extra value both fail.
        Assert.That(rows.Select(r => r.Doppler).Distinct().OrderBy(d => d),
            Is.EqualTo(BraraRoShadingGolden.Dopplers.OrderBy(d => d)));

        // One row must have a positive FloorGlow, and another must have FloorGlow 0 with
        // ColdDustShare 1.0.
        Assert.That(rows.Any(r => r.Parameters.FloorGlow > 0), Is.True,
            "нужна ненулевая подсветка фона");
        Assert.That(rows.Any(r => r.Parameters.FloorGlow == 0 && r.Parameters.ColdDustShare == 1.0), Is.True,
            "нужны параметры рецепта");
        // At least four distinct saturation values are required.
        Assert.That(rows.Select(r => r.Saturation).Distinct().Count(), Is.GreaterThanOrEqualTo(4),
            "насыщенности секторов различны");
    }

    /// <summary>
    /// Читает файл, сводя переносы строк к LF: на Windows рабочая копия может получить CRLF.
    /// </summary>
    private static string CheckedOutText(string path) => File.ReadAllText(path, System.Text.Encoding.UTF8).Replace("\r\n", "\n");

    /// <summary>Целое значение <c>#define</c> из заголовка.</summary>
    private static int Define(string include, string name) => int.Parse(
        include.Split('\n').Single(l => l.StartsWith("#define " + name + " ", StringComparison.Ordinal))
               [("#define " + name + " ").Length..],
        CultureInfo.InvariantCulture);
}
