/*
 * Renders side-by-side speed-sky frames that compare the full 12-channel speed cube with a reduced
 * browser copy, each under two shadings. Run verifies the cube and speed files against the
 * manifest hashes and loads the full cube. It builds the browser cube by passing every face
 * through BrowserFace (Downsample, then half-precision rounding). It then renders, per direction
 * and row, one rest frame plus one frame per speed. The tile names gathered while rendering feed
 * sheets.json, and a ru-RU formatted index text closes the run.
 */
using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Unicode;
using ALRALOR.Shared.Sky.V5.Contracts;
using ALRALOR.Shared.Sky.V5.Generation;
using ALRALOR.Shared.Sky.V5.Relativity;

namespace ALRALOR.Tools.SkyBake;

/// <summary>
/// A/B capture of the speed sky in two representations along the sector route, forward and backward, at
/// 0.3 / 0.6 / 0.9 c. Rows: "pc" — the full 12-channel data through <see cref="BraraRoShading.Shade"/>;
/// "pc-dust" — the same data with the dust shaded as scattered light of the sector's stars; "a" and "b" —
/// the browser data (half the resolution, half precision) through the same two shadings. Each row
/// starts with the rest frame of the cubemap. Writes the PNG frames, <c>sheets.json</c> and an index.
/// </summary>
public static class SkySpeedAbFrames
{
    public const string SheetsFormat = "u2.brararo-capture.sheets.v1";
    /// <summary>
    /// Channels per texel; faces are texel-major, C floats per texel, and the channel numbers used
    /// below (3–5, 8–10, 11) index into each block.
    /// </summary>
    private const int C = 12;
    public static readonly double[] Speeds = [0.3d, 0.6d, 0.9d];
    /// <summary>
    /// Run picks the full cube for rows starting with "pc" and dust shading for "pc-dust" and "b",
    /// so renaming a row changes its rendering.
    /// </summary>
    private static readonly string[] Rows = ["pc", "pc-dust", "a", "b"];

    /// <summary>Halves a face: every channel averaged over 2 × 2 texels.</summary>
    public static float[] Downsample(float[] face, int n)
    {
        ArgumentNullException.ThrowIfNull(face);
        // Each output texel averages a 2 × 2 block, so n must be even; for n = 4 the face must
        // hold 4 × 4 × 12 = 192 floats.
        if (n < 2 || n % 2 != 0 || face.Length != n * n * C) throw new ArgumentException("Face must be n × n × 12 with an even n.", nameof(face));
        int m = n / 2;
        var low = new float[m * m * C];
        for (int y = 0; y < m; y++)
            for (int x = 0; x < m; x++)
            {
                // Example n = 4, y = 1, x = 1: t00 = 120, t10 = 168, t01 = 132, t11 = 180, output
                // offset o = 36.
                int t00 = ((2 * y) * n + 2 * x) * C, t10 = ((2 * y + 1) * n + 2 * x) * C;
                int t01 = t00 + C, t11 = t10 + C, o = (y * m + x) * C;
                for (int k = 0; k < C; k++)
                    low[o + k] = 0.25f * (face[t00 + k] + face[t10 + k] + face[t01 + k] + face[t11 + k]);
            }
        return low;
    }

    /// <summary>The browser's face: downsampled and stored at half precision (RGBAHalf planes).</summary>
    public static float[] BrowserFace(float[] face, int n)
    {
        float[] low = Downsample(face, n);
        // Values stay in a float array but are rounded through Half16, so shading sees the same
        // loss of precision as the browser's half-float planes.
        for (int i = 0; i < low.Length; i++) low[i] = BraraRoPacking.Half16(low[i]);
        return low;
    }

    /// <summary>GPU bytes of the browser data at face size n: three RGBAHalf cubes with full mip chains.</summary>
    public static long BrowserGpuBytes(int size)
    {
        if (size < 1) throw new ArgumentOutOfRangeException(nameof(size));
        long texels = 0;
        // Sums every mip level, halving with integer division down to 1; size 4 gives 16 + 4 + 1 =
        // 21 texels.
        for (long s = size; s >= 1; s /= 2) texels += s * s;
        // Three cubes × six faces × eight bytes per RGBAHalf texel; size 4 gives 3 × 6 × 8 × 21 =
        // 3024 bytes.
        return 3L * 6 * 8 * texels;
    }

    /// <summary>
    /// Shading with the dust (body mixture) taken as starlight scattered by dust: its rest colour carries
    /// the Doppler multiplier of a blackbody at the sector's star temperature; gas lines and stars as
    /// <see cref="BraraRoShading.Shade"/>.
    /// </summary>
    public static void ShadeScatteredDust(ReadOnlySpan<float> texel, double doppler, BraraRoParameters p, double starTemperature, Span<double> rgb)
    {
        Span<float> gas = stackalloc float[C];
        texel.CopyTo(gas);
        // Channels 3–7 are cleared so Shade renders everything but them; only channels 3–5 are
        // added back below as dust.
        for (int k = 3; k < 8; k++) gas[k] = 0f;
        BraraRoShading.Shade(gas, doppler, p, rgb);
        double[] rest = SkySpectral.Rest;
        Span<double> multiplier = stackalloc double[3];
        StarTemperatureDoppler.BlackbodyMultiplier(starTemperature, doppler, multiplier);
        for (int c = 0; c < 3; c++)
        {
            double dust = 0;
            // The rest matrix is read as row (3 + j), column c, three entries per row, mixing dust
            // channel 3 + j into colour component c.
            for (int j = 0; j < 3; j++) dust += texel[3 + j] * rest[(3 + j) * 3 + c];
            // The dust colour is shifted by the blackbody multiplier for the sector temperature
            // instead of by Shade's own Doppler handling.
            rgb[c] += dust * multiplier[c];
        }
    }

    /// <summary>The sector's star temperature: exp of the luminance-weighted mean ln T over the sphere.</summary>
    public static double SectorStarTemperature(IReadOnlyList<float[]> faces, int n)
    {
        ArgumentNullException.ThrowIfNull(faces);
        double y = 0, ylnt = 0;
        foreach (float[] face in faces)
            for (int t = 0; t < n * n; t++)
            {
                // Channels 8–10 weighted by the luminance coefficients give each texel's
                // luminance; n is not checked, so every face must hold at least n × n × 12 floats.
                y += face[t * C + 8] * SkySpectral.Lum[0] + face[t * C + 9] * SkySpectral.Lum[1] + face[t * C + 10] * SkySpectral.Lum[2];
                // Channel 11 is summed as is, so it must already carry luminance times ln T for
                // the ratio below to be a weighted mean.
                ylnt += face[t * C + 11];
            }
        // With no faces or zero total luminance the temperature falls back to 5500 K.
        return y > 0 ? Math.Exp(ylnt / y) : 5500.0;
    }

    public static IEnumerable<string> Run(SkySectorRecipeFile file, string manifestPath, string? cubePath, string speedPath,
        string outDir, int width, int height, double vfov, TextWriter log)
    {
        using var doc = JsonDocument.Parse(File.ReadAllText(manifestPath));
        var background = doc.RootElement.GetProperty("background");
        int faceSize = background.GetProperty("faceSize").GetInt32();
        string key = file.SectorKey;
        // Without an explicit cube path, the manifest's background file name is resolved against
        // the manifest's own directory.
        cubePath ??= Path.Combine(Path.GetDirectoryName(Path.GetFullPath(manifestPath))!, background.GetProperty("file").GetString()!);
        // Both files are checked against the manifest's SHA-256 values before anything is loaded
        // from them.
        SkySpeedSeam.Verify(cubePath, background.GetProperty("sha256").GetString(), key);
        SkySpeedSeam.Verify(speedPath, doc.RootElement.GetProperty("speedData").GetProperty("sha256").GetString(), key);

        BraraRoParameters p = file.Recipe.BraraRo ?? throw new SkyRecipeException(key + ": the region recipe has no braraRo block.");
        double az = file.RouteAzimuthDegrees ?? throw new SkyRecipeException(key + ": the sector recipe has no route azimuth.");
        var rest = new SkyPreviewCube(SkySpeedData.ReadCrossFaces(cubePath, faceSize), faceSize);
        SpectralSkyCube pc = SkySpeedData.LoadSpeedCube(speedPath, faceSize);
        var browserFaces = pc.Components.Select(f => BrowserFace(f, faceSize)).ToArray();
        // Downsample already rejects odd face sizes, so half is exact here.
        int half = faceSize / 2;
        // Each browser face gets a zero-filled half × half × 3 array next to its 12-channel data,
        // and null as the last argument.
        var browser = new SpectralSkyCube(half, browserFaces.Select(_ => new float[half * half * 3]).ToArray(), browserFaces, null);
        // Computed once from the full-precision faces and shared by both dust rows, so "pc-dust"
        // and "b" use the same temperature.
        double starTemperature = SectorStarTemperature(pc.Components, faceSize);
        var velocity = SkySpeedFrames.RouteVelocity(az);
        var up = new SkyVec3(0, 1, 0);

        string framesDir = Path.Combine(outDir, "frames");
        Directory.CreateDirectory(framesDir);
        string stem = $"{file.SectorId}-{key}";
        var produced = new List<string>();
        var sheets = new List<(string Dir, List<(string Row, List<string> Tiles)> Rows)>();
        // These direction labels appear in file names and sheets.json; index 1 renders the
        // backward camera.
        string[] dirs = ["вперёд", "назад"];
        for (int d = 0; d < 2; d++)
        {
            var cam = SkySpeedFrames.RouteCamera(az, back: d == 1);
            string restName = $"{stem}-{dirs[d]}-00.png";
            // The rest frame is rendered once per direction and reused as the first tile of every
            // row.
            produced.Add(Save(Path.Combine(framesDir, restName), rest.Frame(cam.Forward, up, width, height, vfov), width, height));
            var rows = new List<(string Row, List<string> Tiles)>();
            foreach (string row in Rows)
            {
                SpectralSkyCube cube = row.StartsWith("pc", StringComparison.Ordinal) ? pc : browser;
                bool dust = row is "pc-dust" or "b";
                // Tile 0 is the rest frame, so tile i ≥ 1 belongs to Speeds[i − 1]; the JSON
                // writer relies on this order.
                var tiles = new List<string> { "frames/" + restName };
                foreach (double beta in Speeds)
                {
                    // The relativistic context is built once per speed, outside the per-ray
                    // callback.
                    RelativisticViewContext ctx = SkySpeedFrames.Context(velocity, beta);
                    float[] linear = SkySpeedFrames.LinearFrame(cam, width, height, vfov, (ApparentSpaceDirection ray, Span<double> rgb) =>
                    {
                        // The cube is sampled along the rest-frame direction, while the Doppler
                        // factor comes from the apparent ray.
                        RestSpaceDirection r = RelativisticViewTransform.ApparentToRest(ctx, ray);
                        double doppler = RelativisticViewTransform.DopplerFromApparentRay(ctx, ray).Value;
                        Span<float> texel = stackalloc float[C];
                        cube.Sample(r.X, r.Y, r.Z, texel);
                        if (dust) ShadeScatteredDust(texel, doppler, p, starTemperature, rgb);
                        else BraraRoShading.Shade(texel, doppler, p, rgb);
                    });
                    byte[] screen = SkySpeedFrames.ScreenFrame(linear, width, height, p);
                    // The speed is written as two digits, e.g. 0.3 → "30", 0.9 → "90", with
                    // invariant formatting.
                    string name = FormattableString.Invariant($"{stem}-{dirs[d]}-{row}-{beta * 100:00}.png");
                    produced.Add(Save(Path.Combine(framesDir, name), screen, width, height));
                    tiles.Add("frames/" + name);
                    log.WriteLine(FormattableString.Invariant($"[speed-ab-frames] {key} {dirs[d]} {row} {beta:F1}c: {SkyBakePreviews.Describe(screen)}"));
                }
                rows.Add((row, tiles));
            }
            sheets.Add((dirs[d], rows));
        }

        string sheetsPath = Path.Combine(outDir, "sheets.json");
        using (var stream = File.Create(sheetsPath))
        using (var json = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true, Encoder = JavaScriptEncoder.Create(UnicodeRanges.All) }))
        {
            json.WriteStartObject();
            json.WriteString("format", SheetsFormat);
            json.WriteString("sectorKey", key);
            json.WriteNumber("sectorId", file.SectorId);
            json.WriteStartArray("sheets");
            foreach (var (dir, rows) in sheets)
            {
                json.WriteStartObject();
                json.WriteString("direction", dir);
                json.WriteStartArray("rows");
                foreach (var (row, tiles) in rows)
                {
                    json.WriteStartObject();
                    json.WriteString("row", row);
                    json.WriteStartArray("tiles");
                    for (int i = 0; i < tiles.Count; i++)
                    {
                        json.WriteStartObject();
                        // The rest tile is recorded with beta 0; later tiles map back to Speeds by
                        // index.
                        json.WriteNumber("beta", i == 0 ? 0 : Speeds[i - 1]);
                        json.WriteString("file", tiles[i]);
                        json.WriteEndObject();
                    }
                    json.WriteEndArray();
                    json.WriteEndObject();
                }
                json.WriteEndArray();
                json.WriteEndObject();
            }
            json.WriteEndArray();
            json.WriteEndObject();
        }
        produced.Add(sheetsPath);

        // The index uses ru-RU formatting, so decimals use a comma, e.g. an azimuth of 12.5 prints
        // as "12,5".
        var ru = CultureInfo.GetCultureInfo("ru-RU");
        var index = new StringBuilder();
        index.AppendLine(string.Format(ru, "{0}: маршрут — азимут {1:F1}°, кадр {2}x{3}, поле {4}°.", stem, az, width, height, vfov));
        index.AppendLine("строки: pc — полные данные скорости (12 каналов float); pc-dust — пыль как рассеянный свет звёзд сектора;");
        index.AppendLine("a — данные браузера (вдвое меньше, половинная точность); b — данные браузера, пыль как рассеянный свет.");
        index.AppendLine(string.Format(ru, "температура звёзд сектора {0:F0} K; сдвиг заметен с β {1}.", starTemperature, 0.001));
        // Memory is reported for the browser face size (half), e.g. faceSize 512 is reported at
        // face 256.
        index.AppendLine(string.Format(ru, "видеопамять данных браузера: {0:F1} МиБ ({1} Б) при грани {2}.",
            BrowserGpuBytes(half) / 1048576.0, BrowserGpuBytes(half), half));
        string indexPath = Path.Combine(outDir, "index-sector.txt");
        // Written as UTF-8 without a byte-order mark.
        File.WriteAllText(indexPath, index.ToString(), new UTF8Encoding(false));
        produced.Add(indexPath);
        return produced;
    }

    private static string Save(string path, byte[] rgb, int w, int h)
    {
        // Returns the path so each call can feed the produced list directly.
        File.WriteAllBytes(path, SkyQuantizer.EncodePngRgb8(rgb, w, h));
        return path;
    }
}
