/*
 * Renders offline sky frames along a sector's player route at each speed in Speeds, looking
 * forward and then backward, and tiles them into one contact sheet. Run reads the manifest and
 * checks the cube and speed files. For each look direction it builds one camera; for each speed it
 * either renders the rest cubemap directly or shades every pixel through LinearFrame with a
 * context from Context and converts the result with ScreenFrame. Each frame is saved as a PNG,
 * logged and kept as a tile, and Sheet then halves the tiles and lays them out in two rows. The
 * tile index dir * 4 + c ties Run to Speeds holding four entries and to Sheet's four columns.
 */
using System.Text;
using ALRALOR.Shared.Math;
using ALRALOR.Shared.Sky.V5.Adapters;
using ALRALOR.Shared.Sky.V5.Contracts;
using ALRALOR.Shared.Sky.V5.Generation;
using ALRALOR.Shared.Sky.V5.Relativity;

namespace ALRALOR.Tools.SkyBake;

/// <summary>
/// Оффлайновые кадры неба на скорости: вперёд и назад по маршруту сектора при 0 / 0,3 / 0,6 / 0,9 c, каждый пиксель —
/// <see cref="BraraRoShading.ShadeApparent"/>, и лист из этих кадров.
/// </summary>
public static partial class SkySpeedFrames
{
    /// <summary>
    /// Light-speed value handed to RelativisticViewContext; Context scales beta by it, so beta 0.3
    /// gives a velocity of length 300.
    /// </summary>
    public const double CPrime = 1000.0;

    public static readonly double[] Speeds = [0d, 0.3d, 0.6d, 0.9d];

    /// <summary>
    /// Fills rgb with three linear channels for one view ray; LinearFrame reuses the same span for
    /// a whole row, so a shader must write all three entries every call.
    /// </summary>
    public delegate void RayShader(ApparentSpaceDirection ray, Span<double> rgb);

    public static float[] LinearFrame(SpectralSkyCube cube, SkyCamera cam, int width, int height, double vfovDegrees,
        RelativisticViewContext ctx, BraraRoParameters p, int stride = 1)
    {
        ArgumentNullException.ThrowIfNull(cube);
        // Binds the cube, context and parameters into a RayShader so that the generic overload
        // runs the per-pixel loop.
        return LinearFrame(cam, width, height, vfovDegrees, (ApparentSpaceDirection ray, Span<double> rgb)
            => BraraRoShading.ShadeApparent(cube, ctx, ray, p, rgb), stride);
    }

    /// <summary>Любой затеняющий путь по пикселям. stride — шаг по строкам и столбцам: затеняется каждый stride-й пиксель,
    /// остальные остаются нулевыми.</summary>
    public static float[] LinearFrame(SkyCamera cam, int width, int height, double vfovDegrees, RayShader shade, int stride = 1)
    {
        ArgumentNullException.ThrowIfNull(shade);
        if (stride < 1) throw new ArgumentOutOfRangeException(nameof(stride));
        // Three floats per pixel, row-major; pixels skipped by stride keep the zero the new array
        // starts with.
        var lin = new float[width * height * 3];
        // Iterates only the shaded rows, ceil(height / stride) of them: height 10 with stride 3
        // gives rows 0, 3, 6 and 9. Each iteration writes its own row of lin, so the parallel
        // writes never overlap.
        System.Threading.Tasks.Parallel.For(0, (height + stride - 1) / stride, row =>
        {
            int y = row * stride;
            // One scratch span per row iteration, allocated on the worker thread's stack.
            Span<double> rgb = stackalloc double[3];
            for (int x = 0; x < width; x += stride)
            {
                var ray = cam.Ray(x, y, width, height, vfovDegrees);
                shade(ApparentSpaceDirection.Create(ray.X, ray.Y, ray.Z), rgb);
                int p = (y * width + x) * 3;
                for (int k = 0; k < 3; k++) lin[p + k] = (float)rgb[k];
            }
        });
        return lin;
    }

    public static RelativisticViewContext Context(SkyVec3 velocityDirection, double beta)
    {
        // Beta 0 skips normalising the direction and gives an exact zero velocity; otherwise the
        // unit direction is scaled to beta * CPrime and narrowed to float below.
        var v = beta == 0 ? new SkyVec3(0, 0, 0) : velocityDirection.Normalized() * (beta * CPrime);
        return RelativisticViewContext.Create(
            "sector:offline", CPrime,
            new Vector3((float)v.X, (float)v.Y, (float)v.Z),
            "relativistic-transform-v1", "radiance-v1", SkyQualityProfile.StandaloneFull, new SkyAnimationTime(new AnimationVersion("sky-animation-v1"), 0), 0, "OfflineCamera");
    }

    /// <summary>
    /// Unit horizontal vector for an azimuth measured from +Z towards +X: 0° gives (0, 0, 1) and
    /// 90° gives (1, 0, 0).
    /// </summary>
    public static SkyVec3 RouteVelocity(double azDeg) => new SkyVec3(Math.Sin(azDeg * Math.PI / 180.0), 0, Math.Cos(azDeg * Math.PI / 180.0));

    /// <summary>
    /// The backward camera turns the look by 180° while Run keeps the same route velocity, so that
    /// frame shows the trailing sky.
    /// </summary>
    public static SkyCamera RouteCamera(double azDeg, bool back) =>
        SkyCamera.Look(SkyBakePreviews.PlayerLook(azDeg + (back ? 180 : 0)), new SkyVec3(0, 1, 0));

    /// <summary>Кадры по маршруту сектора и лист: строка 1 — вперёд, строка 2 — назад; столбцы 0 / 30 / 60 / 90 % скорости
    /// света. Кадры на листе уменьшены вдвое.</summary>
    public static IReadOnlyList<string> Run(SkySectorRecipeFile file, string manifestPath, string? cubePath, string speedPath,
        string outDir, int width, int height, double vfov, TextWriter log, double? speedSaturation = null)
    {
        using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(manifestPath));
        var background = doc.RootElement.GetProperty("background");
        int faceSize = background.GetProperty("faceSize").GetInt32();
        string key = file.SectorKey;
        // Without an explicit cube path, the manifest's background file name is resolved against
        // the manifest's own directory.
        cubePath ??= Path.Combine(Path.GetDirectoryName(Path.GetFullPath(manifestPath))!, background.GetProperty("file").GetString()!);
        // Both files go with their manifest sha256 values to SkySpeedSeam.Verify before anything
        // is loaded from them.
        SkySpeedSeam.Verify(cubePath, background.GetProperty("sha256").GetString(), key);
        SkySpeedSeam.Verify(speedPath, doc.RootElement.GetProperty("speedData").GetProperty("sha256").GetString(), key);

        var braraRo = file.Recipe.BraraRo ?? throw new SkyRecipeException(key + ": the region recipe has no braraRo block.");
        double? az = file.RouteAzimuthDegrees;
        if (az is null) throw new SkyRecipeException(key + ": the sector recipe has no playerRoute.");
        var up = new SkyVec3(0, 1, 0);
        var velocity = RouteVelocity(az.Value);
        // The rest cube renders the beta 0 frames from the cross-layout faces, and speedCube feeds
        // every shaded frame.
        var rest = new SkyPreviewCube(SkySpeedData.ReadCrossFaces(cubePath, faceSize), faceSize);
        var speedCube = SkySpeedData.LoadSpeedCube(speedPath, faceSize);

        Directory.CreateDirectory(outDir);
        string stem = $"{file.SectorId}-{key}";
        var produced = new List<string>();
        // Two rows of Speeds.Length tiles, filled at index dir * 4 + c.
        var tiles = new byte[Speeds.Length * 2][];
        var index = new StringBuilder();
        index.AppendLine(FormattableString.Invariant($"{stem}: маршрут — азимут {az:F1}° (playerRoute рецепта неба сектора, по configs/sectors), скорость вдоль маршрута."));
        index.AppendLine("вперёд — камера по курсу; назад — камера развёрнута назад, корабль летит тем же курсом. Наклон камеры atan(12/60) вниз, поле 60°.");
        index.AppendLine("00 — покой: материал Skybox/Cubemap с кубкартой сектора; 30/60/90 — небо на скорости (BraraRoShading + BraraRoDisplay, параметры braraRo рецепта).");
        if (speedSaturation.HasValue) index.AppendLine(FormattableString.Invariant($"ЗАМЕР: вывод скорости с насыщенностью семьи {speedSaturation.Value:R} вместо принятой 1,08."));
        index.AppendLine("лист: строка 1 — вперёд, строка 2 — назад; столбцы 0 / 30 / 60 / 90 % скорости света; кадры уменьшены вдвое.");
        var looks = new[] { "вперёд", "назад" };
        for (int dir = 0; dir < 2; dir++)
        {
            var cam = RouteCamera(az.Value, back: dir == 1);
            var look = cam.Forward;
            for (int c = 0; c < Speeds.Length; c++)
            {
                double beta = Speeds[c];
                // Beta 0 takes the rest cubemap path and yields 8-bit RGB directly; every other
                // speed goes through per-pixel shading and ScreenFrame.
                byte[] rgb = beta == 0
                    ? rest.Frame(look, up, width, height, vfov)
                    : ScreenFrame(LinearFrame(speedCube, cam, width, height, vfov, Context(velocity, beta), braraRo), width, height, braraRo, speedSaturation);
                tiles[dir * 4 + c] = rgb;
                // The file suffix is beta * 100 formatted with two digits, so 0.3 becomes 30 and 0
                // becomes 00.
                produced.Add(Save(Path.Combine(outDir, FormattableString.Invariant($"{stem}-{looks[dir]}-{beta * 100:00}.png")), rgb, width, height));
                log.WriteLine(FormattableString.Invariant($"[speed-frames] {key} {looks[dir]} {beta:F1}c: {SkyBakePreviews.Describe(rgb)}"));
            }
            // An extra zero-speed frame through the shading path, saved under its own name beside
            // the rest frame but kept off the sheet.
            byte[] shift = ScreenFrame(LinearFrame(speedCube, cam, width, height, vfov, Context(velocity, 0), braraRo), width, height, braraRo, speedSaturation);
            produced.Add(Save(Path.Combine(outDir, stem + "-" + looks[dir] + "-00-вывод-скорости.png"), shift, width, height));
            log.WriteLine($"[speed-frames] {key} {looks[dir]} 0c выводом скорости: {SkyBakePreviews.Describe(shift)}");
        }
        int sheetW, sheetH;
        byte[] sheet = Sheet(tiles, width, height, out sheetW, out sheetH);
        produced.Add(Save(Path.Combine(outDir, stem + "-лист.png"), sheet, sheetW, sheetH));
        // The index text is written as UTF-8 without a byte-order mark and is left out of the
        // returned list. That list holds 11 paths: the 8 speed frames, the 2 zero-speed shaded
        // frames and the sheet.
        File.WriteAllText(Path.Combine(outDir, stem + "-index.txt"), index.ToString(), new UTF8Encoding(false));
        return produced;
    }

    /// <summary>Четыре кадра в ряд, две строки. Кадр уменьшен вдвое.</summary>
    public static byte[] Sheet(byte[][] tiles, int width, int height, out int sheetWidth, out int sheetHeight)
    {
        // Tiles are halved with integer division, so an odd width or height drops its last column
        // or row. Tiles sit tw + 8 apart, leaving three 8-pixel gaps across (width 640 gives 4 *
        // 320 + 24 = 1304) and one gap between the two rows.
        int tw = width / 2, th = height / 2;
        sheetWidth = 4 * tw + 24;
        sheetHeight = 2 * th + 8;
        var sheet = new byte[sheetWidth * sheetHeight * 3];
        // Gaps and margins keep the value 24 in all three channels.
        Array.Fill(sheet, (byte)24);
        for (int t = 0; t < tiles.Length; t++)
        {
            // Tile t goes to column t % 4 and row t / 4.
            int x0 = (t % 4) * (tw + 8), y0 = (t / 4) * (th + 8);
            var tile = tiles[t];
            for (int y = 0; y < th; y++)
                for (int x = 0; x < tw; x++)
                    for (int k = 0; k < 3; k++)
                    {
                        int sum = 0;
                        for (int dy = 0; dy < 2; dy++)
                            for (int dx = 0; dx < 2; dx++) sum += tile[((2 * y + dy) * width + 2 * x + dx) * 3 + k];
                        // Box average of the 2x2 block, rounded to nearest: a sum of 5 gives (5 +
                        // 2) / 4 = 1.
                        sheet[((y0 + y) * sheetWidth + x0 + x) * 3 + k] = (byte)((sum + 2) / 4);
                    }
        }
        return sheet;
    }

    private static string Save(string path, byte[] rgb, int w, int h) { File.WriteAllBytes(path, SkyQuantizer.EncodePngRgb8(rgb, w, h)); return path; }
}
