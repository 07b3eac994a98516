using System;
using System.Globalization;
using System.IO;
using System.Text;
using ALRALOR.Shared.Sky.V5.Generation;

namespace ALRALOR.Tools.SkyBake;

/// <summary>
/// Таблицы скорости для шейдера звёздного неба (v5). Константы выведены из генераторов
/// SkySpectral (основы и сетка D), StarTemperatureDoppler (звёзды по температуре) и вывода
/// BraraRoDisplay. Генерация выполняется командой
/// `dotnet run -c Release --project tools/SkyBake -- speed-shader-tables --out src/clients/unity/Assets/_Project/Shaders/Sky/V5`.
/// </summary>
public static class BraraRoShaderTables
{
    public const string IncludeFileName = "BraraRoTables.hlsl";
    public const string DataFileName = "BraraRoTables.bytes";
    public const string RepositoryDirectory = "src/clients/unity/Assets/_Project/Shaders/Sky/V5";
    public const string Command = "dotnet run -c Release --project tools/SkyBake -- speed-shader-tables --out src/clients/unity/Assets/_Project/Shaders/Sky/V5";

    /// <summary>Ширина табличной текстуры в текселях (RGBA float32 на узел).</summary>
    public const int TableWidth = 256;

    /// <summary>Текселей с основами: основа k в узле i сетки D лежит в текселе i * 9 + k.</summary>
    public static int BasisTexels => 6001 * 9;

    /// <summary>Текселей с температурной сеткой; узел температуры j лежит после basis-текселей.</summary>
    public static int StarTexels => 1400;

    /// <summary>Высота табличной текстуры: basis- и star-узлы, упакованные построчно.</summary>
    public static int TableHeight => (BasisTexels + StarTexels + TableWidth - 1) / TableWidth;

    public static void Write(string directory)
    {
        Directory.CreateDirectory(directory);
        File.WriteAllBytes(Path.Combine(directory, IncludeFileName), BuildInclude());
        File.WriteAllBytes(Path.Combine(directory, DataFileName), BuildData());
    }

    /// <summary>
    /// Данные табличной текстуры RGBA float32, построчно: basis-узлы (9 на узел сетки D, rgb), затем
    /// star-узлы (rgb и log-яркость).
    /// </summary>
    public static byte[] BuildData()
    {
        var data = new byte[TableWidth * TableHeight * 16];
        var basis = SkySpectral.Table;
        int offset = 0;
        for (int i = 0; i < 6001; i++)
            for (int k = 0; k < 9; k++)
            {
                int o = (i * 9 + k) * 3;
                Put(data, ref offset, basis[o], basis[o + 1], basis[o + 2], 0.0);
            }

        var (_, blackBodies, luminances) = StarTemperatureDoppler.Tables;
        for (int j = 0; j < 1400; j++)
            Put(data, ref offset, blackBodies[3 * j], blackBodies[3 * j + 1], blackBodies[3 * j + 2], luminances[j]);
        return data;
    }

    public static byte[] BuildInclude()
    {
        var logD = SkySpectral.LogDGrid;
        var temperatures = StarTemperatureDoppler.Tables.Item1;
        int grid = 6001;
        int stars = 1400;
        double logDFirst = logD[0];
        double logDLast = logD[grid - 1];
        double logTFirst = temperatures[0];
        double logTLast = temperatures[stars - 1];
        double logDStep = (logDLast - logDFirst) / (grid - 1);
        double logTStep = (logTLast - logTFirst) / (stars - 1);

        // Веса тел 1500/2000 K в покое должны иметь хотя бы один компонент выше порога подмены.
        var w1500 = SkySpectral.RestWeights1500;
        var w2000 = SkySpectral.RestWeights2000;
        RequirePositiveWeight(w1500, "1500 K");
        RequirePositiveWeight(w2000, "2000 K");

        var sb = new StringBuilder();
        sb.Append("// Сгенерировано, не править (GENERATED - DO NOT EDIT). Перегенерация из корня репозитория:\n");
        sb.Append("//   ").Append(Command).Append('\n');
        sb.Append("// Источник — C#-эталон: SkySpectral, StarTemperatureDoppler, BraraRoShading, BraraRoDisplay.\n");
        sb.Append("// Speed data version: ").Append("sky-speed-spectral-v6-cs-2").Append('\n');
        sb.Append("// Большие таблицы — в ").Append(DataFileName).Append(" (RGBA float32, little endian, построчно).\n");
        sb.Append("#ifndef U2_SKY_V5_BRARARO_TABLES_INCLUDED\n");
        sb.Append("#define U2_SKY_V5_BRARARO_TABLES_INCLUDED\n\n");
        sb.Append("// Раскладка текстуры таблиц: тексель i*BASIS_COUNT+k — основа k в узле i сетки D (rgb);\n");
        sb.Append("// тексель STAR_BASE+j — узел j сетки температуры звёзд: цвет чёрного тела (rgb) и log абсолютной яркости (a).\n");
        Define(sb, "U2_BRARARO_TABLE_WIDTH", TableWidth);
        Define(sb, "U2_BRARARO_TABLE_HEIGHT", TableHeight);
        Define(sb, "U2_BRARARO_TABLE_BYTES", TableWidth * TableHeight * 16);
        Define(sb, "U2_BRARARO_BASIS_COUNT", 9);
        Define(sb, "U2_BRARARO_D_GRID_COUNT", grid);
        Define(sb, "U2_BRARARO_STAR_BASE", BasisTexels);
        Define(sb, "U2_BRARARO_STAR_GRID_COUNT", stars);
        sb.Append('\n');

        sb.Append("// Номера основ (SkySpectral).\n");
        Define(sb, "U2_BRARARO_BASIS_LINES_RED", 0);
        Define(sb, "U2_BRARARO_BASIS_LINES_GREEN", 1);
        Define(sb, "U2_BRARARO_BASIS_LINES_BLUE", 2);
        Define(sb, "U2_BRARARO_BASIS_BB2500", 3);
        Define(sb, "U2_BRARARO_BASIS_BB6000", 4);
        Define(sb, "U2_BRARARO_BASIS_BB40000", 5);
        Define(sb, "U2_BRARARO_BASIS_BB1500", 6);
        Define(sb, "U2_BRARARO_BASIS_BB2000", 7);
        Define(sb, "U2_BRARARO_BASIS_BB3000", 8);
        sb.Append('\n');

        sb.Append("// Сетка D: равномерная по log D (SkySpectral.GridPosition).\n");
        Scalar(sb, "U2_BRARARO_LOG_D_FIRST", logDFirst);
        Scalar(sb, "U2_BRARARO_LOG_D_INV_STEP", 1.0 / logDStep);

        sb.Append("// Основы в покое (SkySpectral.Rest, узел сетки, ближайший к D = 1).\n");
        sb.Append("static const float3 U2_BRARARO_REST[").Append(9).Append("] =\n{\n");
        var rest = SkySpectral.Rest;
        for (int k = 0; k < 9; k++)
            sb.Append("    ").Append(Vector(rest[3 * k], rest[3 * k + 1], rest[3 * k + 2]))
                .Append(k < 8 ? ",\n" : "\n");
        sb.Append("};\n");
        sb.Append("// Веса тел 2500/6000/40000 K, дающие цвет покоя тел 1500/2000/3000 K (fon.body).\n");
        Vec(sb, "U2_BRARARO_W1500", w1500);
        Vec(sb, "U2_BRARARO_W2000", w2000);
        Vec(sb, "U2_BRARARO_W3000", SkySpectral.RestWeights3000);
        Scalar(sb, "U2_BRARARO_SWAP_WEIGHT_FLOOR", 1e-12);
        sb.Append('\n');

        sb.Append("// Звёзды по температуре (StarTemperatureDoppler): сетка равномерная по log T.\n");
        Vec(sb, "U2_BRARARO_STAR_LUM",
            StarTemperatureDoppler.LuminanceWeight(0), StarTemperatureDoppler.LuminanceWeight(1), StarTemperatureDoppler.LuminanceWeight(2));
        Scalar(sb, "U2_BRARARO_LOG_T_FIRST", logTFirst);
        Scalar(sb, "U2_BRARARO_LOG_T_LAST", logTLast);
        Scalar(sb, "U2_BRARARO_LOG_T_INV_STEP", 1.0 / logTStep);
        Scalar(sb, "U2_BRARARO_STAR_LUMINANCE_FLOOR", 1e-9);
        Scalar(sb, "U2_BRARARO_LOG_DEFAULT_TEMPERATURE", Math.Log(5500.0));
        Scalar(sb, "U2_BRARARO_TINT_FLOOR", 1e-12);
        Scalar(sb, "U2_BRARARO_TINT_MAX", 8.0);
        sb.Append('\n');

        sb.Append("// Вывод tonemap2 (BraraRoDisplay.Tonemap2).\n");
        Vec(sb, "U2_BRARARO_LUM",
            BraraRoDisplay.LuminanceWeight(0), BraraRoDisplay.LuminanceWeight(1), BraraRoDisplay.LuminanceWeight(2));
        Scalar(sb, "U2_BRARARO_TONEMAP_BLACK", 0.045);
        Scalar(sb, "U2_BRARARO_TONEMAP_ASINH_WHITE", Math.Asinh(111.11111111111111));
        Scalar(sb, "U2_BRARARO_TONEMAP_KNEE", 0.75);
        Scalar(sb, "U2_BRARARO_GAMUT_KNEE", 0.9);
        Scalar(sb, "U2_BRARARO_TONEMAP_LUMINANCE_FLOOR", 1e-7);
        Scalar(sb, "U2_BRARARO_CHROMA_EPSILON", 1e-7);
        Scalar(sb, "U2_BRARARO_EDGE_FLOOR", 1e-9);
        Scalar(sb, "U2_BRARARO_SRGB_LINEAR_LIMIT", 0.0031308);
        Scalar(sb, "U2_BRARARO_SRGB_LINEAR_SLOPE", 12.92);
        Scalar(sb, "U2_BRARARO_SRGB_SCALE", 1.055);
        Scalar(sb, "U2_BRARARO_SRGB_OFFSET", 0.055);
        Scalar(sb, "U2_BRARARO_SRGB_EXPONENT", 0.4166666666666667);
        sb.Append('\n');

        sb.Append("// Опора на кадр покоя (BraraRoDisplay.AnchorToRest): защита деления.\n");
        Scalar(sb, "U2_BRARARO_ANCHOR_EPSILON", 1e-6);
        sb.Append("\n#endif\n");
        return new UTF8Encoding(false).GetBytes(sb.ToString());
    }

    private static void RequirePositiveWeight(double[] w, string body)
    {
        foreach (double c in w)
            if (c > 1e-12)
                return;
        throw new InvalidDataException($"Rest weights of the {body} body have no component above the swap floor.");
    }

    private static void Put(byte[] b, ref int o, double r, double g, double bl, double a)
    {
        foreach (double v in new[] { r, g, bl, a })
        {
            float f = (float)v;
            if (!float.IsFinite(f))
                throw new InvalidDataException("Brararo table value is not finite in float32.");
            BitConverter.TryWriteBytes(new Span<byte>(b, o, 4), f);
            o += 4;
        }
    }

    private static void Define(StringBuilder s, string name, int value) =>
        s.Append("#define ").Append(name).Append(' ').Append(value.ToString(CultureInfo.InvariantCulture)).Append('\n');

    private static void Scalar(StringBuilder s, string name, double value) =>
        s.Append("static const float ").Append(name).Append(" = ").Append(Float(value)).Append(";\n");

    private static void Vec(StringBuilder s, string name, double[] v) =>
        Vec(s, name, v[0], v[1], v[2]);

    private static void Vec(StringBuilder s, string name, double x, double y, double z) =>
        s.Append("static const float3 ").Append(name).Append(" = ").Append(Vector(x, y, z)).Append(";\n");

    private static string Vector(double x, double y, double z) => $"float3({Float(x)}, {Float(y)}, {Float(z)})";

    internal static string Float(double value)
    {
        float f = (float)value;
        if (!float.IsFinite(f))
            throw new InvalidDataException($"Constant {value} is not finite in float32.");
        // HLSL float-литерал: полный round-trip float32, мантисса обязательно с точкой.
        string s = f.ToString("R", CultureInfo.InvariantCulture);
        int e = s.IndexOfAny(new[] { 'E', 'e' });
        string mantissa = e < 0 ? s : s[..e];
        string exponent = e < 0 ? "" : s[e..];
        if (mantissa.IndexOf('.') < 0)
            mantissa += ".0";
        return mantissa + exponent;
    }
}
