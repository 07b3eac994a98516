/*
 * Measures, per cube face, how far the stored rest cube, read through ScreenByte, sits from
 * tonemaps recomputed from the speed components, in 8-bit sRGB steps per channel. Run reads the
 * JSON manifest and checks the skybox multiplier, the speed data version and the SHA-256 of both
 * input files. It then measures one face at a time with MeasureFace and merges each face's main
 * statistics into a sector total. Last, it writes a PNG difference map and a JSON report. Inside a
 * face, rows run in parallel, and each row's private SeamStats merge into shared totals under a
 * lock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Unicode;
using System.Threading.Tasks;
using ALRALOR.Shared.Sky.V5.Contracts;
using ALRALOR.Shared.Sky.V5.Generation;

namespace ALRALOR.Tools.SkyBake
{
    /// <summary>
    /// Statistics of per-channel distances, in 8-bit sRGB steps, between two estimates of the
    /// same face texel. Texels inside the star disk are counted but kept out of the "outside"
    /// figures.
    /// </summary>
    public sealed class SeamStats
    {
        /// <summary>
        /// Counts every Add call, star disk texels included.
        /// </summary>
        public long Texels { get; private set; }
        public long Excluded { get; private set; }
        public int MaxAll { get; private set; }
        public int MaxOutside { get; private set; }

        /// <summary>Where the greatest distance beyond the star disk is: face, x, y.</summary>
        public (int Face, int X, int Y) MaxOutsideAt { get; private set; } = (-1, -1, -1);

        /// <summary>Texels outside the star disk whose distance exceeds three steps.</summary>
        public long OverThreeOutside { get; private set; }

        /// <summary>
        /// Each sum holds whole-number sums of three channel distances. Double addition of integers
        /// is exact below 2^53, so merge order does not change these totals.
        /// </summary>
        private double _sumAll;
        private double _sumOutside;

        /// <summary>
        /// Mean per channel, not per texel: one texel with distances (1, 2, 3) adds 6 and gives 6 /
        /// (3·1) = 2.
        /// </summary>
        public double MeanAll => Texels == 0 ? 0 : _sumAll / (3.0 * Texels);
        /// <summary>
        /// Gives 0 when there are no texels or when every texel is excluded, so an all-star face
        /// never divides by zero.
        /// </summary>
        public double MeanOutside => Texels == Excluded
            ? 0 : _sumOutside / (3.0 * (Texels - Excluded));

        /// <summary>
        /// An excluded texel still raises Texels, the overall sum and MaxAll, then returns before
        /// any figure that is meant to lie outside the star disk.
        /// </summary>
        public void Add(int face, int x, int y, int d0, int d1, int d2, bool excluded)
        {
            int sum = d0 + d1 + d2;
            int max = Math.Max(d0, Math.Max(d1, d2));
            Texels++;
            _sumAll += sum;
            if (max > MaxAll) MaxAll = max;
            if (excluded) { Excluded++; return; }
            _sumOutside += sum;
            // Judged by the largest channel, so distances (4, 0, 0) count as one texel over three.
            if (max > 3) OverThreeOutside++;
            // The lexicographically smallest (face, y, x) among the greatest. The order of
            // workers must not decide which texel the report names.
            if (max > MaxOutside ||
                (max == MaxOutside && Before((face, x, y), MaxOutsideAt)))
            {
                MaxOutside = max;
                MaxOutsideAt = (face, x, y);
            }
        }

        /// <summary>
        /// Counts and sums simply add up. The worst-position rule is the same tie-break Add uses,
        /// so the merged result does not depend on merge order. The Face &gt;= 0 guard skips a part
        /// that never saw an outside texel and still holds (-1, -1, -1).
        /// </summary>
        public void Merge(SeamStats o)
        {
            Texels += o.Texels;
            Excluded += o.Excluded;
            _sumAll += o._sumAll;
            _sumOutside += o._sumOutside;
            OverThreeOutside += o.OverThreeOutside;
            if (o.MaxAll > MaxAll) MaxAll = o.MaxAll;
            if (o.MaxOutsideAt.Face >= 0 &&
                (o.MaxOutside > MaxOutside ||
                 (o.MaxOutside == MaxOutside && Before(o.MaxOutsideAt, MaxOutsideAt))))
            {
                MaxOutside = o.MaxOutside;
                MaxOutsideAt = o.MaxOutsideAt;
            }
        }

        /// <summary>
        /// A negative face in b means no position has been recorded yet, so any a wins. Otherwise
        /// the tuples compare as (face, y, x); the parameters are (face, x, y), so Item3 is y. For
        /// example, (0, x 5, y 1) comes before (0, x 2, y 3) because row 1 precedes row 3.
        /// </summary>
        private static bool Before((int, int, int) a, (int, int, int) b)
        {
            if (b.Item1 < 0) return true;
            return (a.Item1, a.Item3, a.Item2).CompareTo((b.Item1, b.Item3, b.Item2)) < 0;
        }
    }

    /// <summary>Measurements of one cube face: statistics by layer and per-texel maps.</summary>
    public sealed class SeamFace
    {
        public required int Face { get; init; }
        /// <summary>
        /// Main is the distance from the speed-path tonemap of the rest colour to the stored cube
        /// byte. The four layers below split that path into steps: cube to SkyTonemap, SkyTonemap
        /// to Tonemap2 at rest saturation, then to the speed saturation, then to the shaded colour.
        /// By the triangle inequality, Main per channel is at most the sum of the first three.
        /// </summary>
        public required SeamStats Main { get; init; }
        public required SeamStats Decomposition { get; init; }
        public required SeamStats Curve { get; init; }
        public required SeamStats Saturation { get; init; }
        public required SeamStats Limit { get; init; }

        /// <summary>Greatest channel difference of the main layer per texel, clamped to
        /// 255.</summary>
        public required byte[] DiffMax { get; init; }

        /// <summary>
        /// Indexed y * n + x, like DiffMax. True where star light reaches StarDiskShare of the rest
        /// luminance.
        /// </summary>
        public required bool[] ExcludedMask { get; init; }
    }

    public static class SkySpeedSeam
    {
        /// <summary>
        /// Floats per texel in a speed face. MeasureFace reads offsets 8 to 10 as star light.
        /// </summary>
        private const int ComponentCount = 12;

        /// <summary>
        /// A texel is star disk when the luminance of its star light is at least this share of its
        /// rest luminance.
        /// </summary>
        public const double StarDiskShare = 0.5;

        /// <summary>Greatest allowed mean distance over the sector.</summary>
        public const double MeanTolerance = 1.0;

        /// <summary>Greatest allowed distance outside the star disk.</summary>
        public const int MaxTolerance = 3;

        /// <summary>
        /// Written as the report's "format" field.
        /// </summary>
        public const string ReportFormat = "u2.sky.speed-seam.v1";

        /// <summary>
        /// Clamps to [0, 1], scales to 255 and rounds halves away from zero: 0.5 gives 127.5, then
        /// 128; −0.2 gives 0; 1.3 gives 255.
        /// </summary>
        public static int ToByte(double srgb)
            => (int)Math.Round((srgb < 0 ? 0 : srgb > 1 ? 1 : srgb) * 255.0,
                MidpointRounding.AwayFromZero);

        /// <summary>
        /// restStored holds n·n·3 cube values and components holds n·n·12 floats, both row-major.
        /// Any other length throws before any work starts.
        /// </summary>
        public static SeamFace MeasureFace(int face, float[] restStored, float[] components, int n,
            double restSaturation, BraraRoParameters p, double black = 0.045, double white = 5.0,
            double? speedSaturation = null)
        {
            if (restStored.Length != n * n * 3 || components.Length != n * n * ComponentCount)
                throw new ArgumentException("Face size mismatch.");
            // lin holds RestColor per texel as floats. Both the SkyTonemap and the per-texel
            // tonemaps below start from it.
            var lin = new float[n * n * 3];
            var excluded = new bool[n * n];
            Span<double> rc = stackalloc double[3];
            for (int i = 0; i < n * n; i++)
            {
                BraraRoShading.RestColor(new ReadOnlySpan<float>(components, i * ComponentCount, ComponentCount), rc);
                double starL = 0, restL = 0;
                for (int k = 0; k < 3; k++)
                {
                    lin[3 * i + k] = (float)rc[k];
                    restL += rc[k] * SkySpectral.Lum[k];
                    starL += components[i * ComponentCount + 8 + k] * SkySpectral.Lum[k];
                }
                // The starL > 0 test keeps dark texels out of the mask: with zero star light and
                // zero rest light, 0 >= 0.5·0 would otherwise mark them.
                excluded[i] = starL > 0 && starL >= StarDiskShare * restL;
            }
            // Tonemaps the whole face at once with the manifest's saturation, black and white. It
            // gives the Decomposition reference.
            var restTone = SkyTonemap.ToSrgb(lin, restSaturation, black, white);
            // The speed-side tonemap uses fixed black 0.045 and white 5.0 rather than the manifest
            // values. Its saturation is speedSaturation when given, else 1.08.
            void Speed(double r, double g, double b, Span<double> o)
            {
                if (speedSaturation is double ss)
                    BraraRoDisplay.Tonemap2(r, g, b, o, ss, 0.045, 5.0, 0.75);
                else
                    BraraRoDisplay.Tonemap2(r, g, b, o, 1.08, 0.045, 5.0, 0.75);
            }

            var diff = new byte[n * n];
            // Index order is Main, Decomposition, Curve, Saturation, Limit. The same order fills
            // the SeamFace and the report.
            var all = new SeamStats[5];
            for (int i = 0; i < 5; i++) all[i] = new SeamStats();
            var gate = new object();
            // One task per row. Each row writes only its own slots of diff, so diff needs no lock;
            // only the shared totals do.
            Parallel.For(0, n, y =>
            {
                // Private statistics per row avoid contention; they are merged once, at the end of
                // the row.
                var local = new SeamStats[5];
                for (int i = 0; i < 5; i++) local[i] = new SeamStats();
                Span<double> paperDouble = stackalloc double[3];
                Span<double> pipeDouble = stackalloc double[3];
                Span<double> limitedDouble = stackalloc double[3];
                Span<double> speedSrgb = stackalloc double[3];
                Span<int> restCube = stackalloc int[3];
                Span<int> paperByte = stackalloc int[3];
                Span<int> pipeByte = stackalloc int[3];
                Span<int> restByte = stackalloc int[3];
                Span<int> limitedByte = stackalloc int[3];
                for (int x = 0; x < n; x++)
                {
                    int i = y * n + x;
                    int o = 3 * i;
                    Speed(lin[o], lin[o + 1], lin[o + 2], paperDouble);
                    // Same Tonemap2 curve as the speed path, but with the manifest's saturation,
                    // black and white. It isolates the curve from the saturation change.
                    BraraRoDisplay.Tonemap2(lin[o], lin[o + 1], lin[o + 2], pipeDouble, restSaturation, black, white, 0.75);
                    BraraRoShading.Shade(new ReadOnlySpan<float>(components, i * ComponentCount, ComponentCount), 1.0, p, limitedDouble);
                    // Casts each shaded channel to float precision, as the lin values are, before
                    // the speed tonemap.
                    Speed((float)limitedDouble[0], (float)limitedDouble[1], (float)limitedDouble[2], speedSrgb);
                    for (int k = 0; k < 3; k++)
                    {
                        restCube[k] = SkyDisplay.ScreenByte(restStored[o + k]);
                        paperByte[k] = ToByte(paperDouble[k]);
                        pipeByte[k] = ToByte(pipeDouble[k]);
                        restByte[k] = ToByte(restTone[o + k]);
                        limitedByte[k] = ToByte(speedSrgb[k]);
                    }

                    bool ex = excluded[i];
                    // e is paper vs cube (Main), d is SkyTonemap vs cube, c is pipe vs SkyTonemap,
                    // s is paper vs pipe, and l is shaded vs paper.
                    int e0 = Math.Abs(paperByte[0] - restCube[0]), e1 = Math.Abs(paperByte[1] - restCube[1]), e2 = Math.Abs(paperByte[2] - restCube[2]);
                    int d0 = Math.Abs(restByte[0] - restCube[0]), d1 = Math.Abs(restByte[1] - restCube[1]), d2 = Math.Abs(restByte[2] - restCube[2]);
                    int c0 = Math.Abs(pipeByte[0] - restByte[0]), c1 = Math.Abs(pipeByte[1] - restByte[1]), c2 = Math.Abs(pipeByte[2] - restByte[2]);
                    int s0 = Math.Abs(paperByte[0] - pipeByte[0]), s1 = Math.Abs(paperByte[1] - pipeByte[1]), s2 = Math.Abs(paperByte[2] - pipeByte[2]);
                    int l0 = Math.Abs(limitedByte[0] - paperByte[0]), l1 = Math.Abs(limitedByte[1] - paperByte[1]), l2 = Math.Abs(limitedByte[2] - paperByte[2]);
                    local[0].Add(face, x, y, e0, e1, e2, ex);
                    local[1].Add(face, x, y, d0, d1, d2, ex);
                    local[2].Add(face, x, y, c0, c1, c2, ex);
                    local[3].Add(face, x, y, s0, s1, s2, ex);
                    local[4].Add(face, x, y, l0, l1, l2, ex);
                    diff[i] = (byte)Math.Min(255, Math.Max(e0, Math.Max(e1, e2)));
                }
                // Merge tie-breaks on position, so the order in which rows reach the lock does not
                // change the result.
                lock (gate)
                    for (int i = 0; i < 5; i++) all[i].Merge(local[i]);
            });

            return new SeamFace
            {
                Face = face,
                Main = all[0],
                Decomposition = all[1],
                Curve = all[2],
                Saturation = all[3],
                Limit = all[4],
                DiffMax = diff,
                ExcludedMask = excluded
            };
        }

        public static (SeamStats Sector, IReadOnlyList<SeamFace> Faces) Run(string manifestPath, string? cubePath,
            string speedPath, BraraRoParameters p, string outDir, TextWriter log,
            double? speedSaturation = null)
        {
            // The manifest must carry sectorKey, the background and its encoding, and speedData. A
            // missing property throws.
            using var doc = JsonDocument.Parse(File.ReadAllText(manifestPath));
            var root = doc.RootElement;
            string key = root.GetProperty("sectorKey").GetString()!;
            var background = root.GetProperty("background");
            var e = background.GetProperty("encoding");
            var speed = root.GetProperty("speedData");
            int n = background.GetProperty("faceSize").GetInt32();
            // Without an explicit cube path, the background's file name is resolved beside the
            // manifest.
            if (cubePath == null)
            {
                string dir = Path.GetDirectoryName(Path.GetFullPath(manifestPath))!;
                cubePath = Path.Combine(dir, background.GetProperty("file").GetString()!);
            }
            double sat = e.GetProperty("tonemapSaturation").GetDouble();
            double black = e.GetProperty("tonemapBlack").GetDouble();
            double white = e.GetProperty("tonemapWhite").GetDouble();
            double mult = e.GetProperty("skyboxMultiplier").GetDouble();
            // The manifest's multiplier must match SkyDisplay.SkyboxMultiplier to within 1e-9, or
            // the run stops.
            if (Math.Abs(mult - SkyDisplay.SkyboxMultiplier) > 1e-9)
                throw new InvalidDataException(
                    $"{key}: skybox multiplier {mult} differs from the display path {SkyDisplay.SkyboxMultiplier}.");
            // The speed data version must match this exact string.
            if (speed.GetProperty("version").GetString() != "sky-speed-spectral-v6-cs-2")
                throw new InvalidDataException(
                    $"{key}: speed data version {speed.GetProperty("version").GetString()} is not {"sky-speed-spectral-v6-cs-2"}.");

            // Both hashes are checked before either file is read for measuring.
            Verify(cubePath, background.GetProperty("sha256").GetString()!, key);
            Verify(speedPath, speed.GetProperty("sha256").GetString()!, key);
            log.WriteLine($"[speed-seam] {key}: sha256 фона и данных скорости совпали с манифестом");

            // The whole cube is loaded once. Speed faces are read one at a time inside the loop.
            var rest = SkySpeedData.ReadCrossFaces(cubePath!, n);
            var faces = new List<SeamFace>();
            var sector = new SeamStats();
            for (int f = 0; f < 6; f++)
            {
                // One face at a time: a face is n*n*12 components and the cube stays in memory.
                var components = SkySpeedData.ReadSpeedFace(speedPath, f, n);
                var sf = MeasureFace(f, rest[f], components, n, sat, p, black, white, speedSaturation);
                // Drops this face's rest array once it is measured, so it can be reclaimed before
                // the next face.
                rest[f] = null!;
                faces.Add(sf);
                // The sector total here holds only the main layer. WriteJson rebuilds all layers
                // from the faces.
                sector.Merge(sf.Main);
                // Invariant formatting keeps the decimal point the same on any host culture.
                log.WriteLine(FormattableString.Invariant(
                    $"[speed-seam] {key} {FaceNames[f]}: среднее {sf.Main.MeanAll:F3} / вне звёзд {sf.Main.MeanOutside:F3}, наибольшее {sf.Main.MaxAll} / вне звёзд {sf.Main.MaxOutside}"));
            }

            Directory.CreateDirectory(outDir);
            // For example, n = 1024 gives cell 512: each image cell covers 2×2 texels, and the map
            // is 2048×1536.
            int cell = Math.Min(n, 512);
            var image = DiffMap(faces, n, cell, out int w, out int h);
            File.WriteAllBytes(Path.Combine(outDir, "seam-" + key + "-diff.png"),
                SkyQuantizer.EncodePngRgb8(image, w, h));
            WriteJson(Path.Combine(outDir, "seam-" + key + ".json"), key, cubePath!, speedPath, sat,
                speedSaturation, faces);
            return (sector, faces);
        }

        /// <summary>
        /// Indexed by face number 0 to 5, in the same order as the Run loop.
        /// </summary>
        static readonly string[] FaceNames = { "+X", "-X", "+Y", "-Y", "+Z", "-Z" };

        /// <summary>The sibling files must be the ones the manifest describes.</summary>
        internal static void Verify(string path, string expected, string key)
        {
            string actual = SkySpeedData.Sha256(path);
            if (!string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException(
                    $"{key}: sha256 of {Path.GetFileName(path)} is {actual}, the manifest says {expected}.");
        }

        /// <summary>
        /// Image of the greatest channel difference per cell, star disk texels left out: grey up
        /// to three steps, red to yellow beyond, dark blue where the whole cell is star disk.
        /// </summary>
        public static byte[] DiffMap(IReadOnlyList<SeamFace> faces, int n, int cell,
            out int width, out int height)
        {
            // per is how many texels along each side fall into one image cell.
            int per = n / cell;
            width = 4 * cell;
            height = 3 * cell;
            var rgb = new byte[width * height * 3];
            foreach (var face in faces)
            {
                // Finds the face's column and row in the 4×3 cross layout.
                var (_, cx, cy) = Array.Find(SkyCubeLayout.CrossCells, c => c.Item1 == face.Face);
                for (int j = 0; j < cell; j++)
                    for (int i = 0; i < cell; i++)
                    {
                        // Stays −1 only when every texel in the cell is star disk, which selects
                        // dark blue.
                        int worst = -1;
                        for (int y = j * per; y < (j + 1) * per; y++)
                            for (int x = i * per; x < (i + 1) * per; x++)
                            {
                                int q = y * n + x;
                                if (!face.ExcludedMask[q]) worst = Math.Max(worst, face.DiffMax[q]);
                            }
                        byte r, g, b;
                        // Greys are 70, 140 and 210 for one to three steps. From four up: 4 is
                        // pure red, 5 is (255, 32, 0), and 12 or more saturates to yellow.
                        if (worst < 0) { r = 0; g = 0; b = 110; }
                        else if (worst == 0) { r = 0; g = 0; b = 0; }
                        else if (worst <= 3) { int v = worst * 70; r = (byte)v; g = (byte)v; b = (byte)v; }
                        else { int v = Math.Min(255, (worst - 4) * 32); r = 255; g = (byte)v; b = 0; }
                        // Row-major pixel index: rows start at cy·cell and columns at cx·cell.
                        int ox = (cy * cell + j) * width + cx * cell + i;
                        rgb[ox * 3] = r; rgb[ox * 3 + 1] = g; rgb[ox * 3 + 2] = b;
                    }
            }
            return rgb;
        }

        static void WriteJson(string path, string key, string cubePath, string speedPath, double sat,
            double? speedSaturation, IReadOnlyList<SeamFace> faces)
        {
            // sector and parts[0] both merge only Main, so they end up equal. Stats writes only
            // parts[1..4] as nested layers.
            var sector = new SeamStats();
            var parts = new SeamStats[5];
            for (int i = 0; i < 5; i++) parts[i] = new SeamStats();
            foreach (var f in faces)
            {
                sector.Merge(f.Main);
                parts[0].Merge(f.Main); parts[1].Merge(f.Decomposition); parts[2].Merge(f.Curve);
                parts[3].Merge(f.Saturation); parts[4].Merge(f.Limit);
            }
            using var fs = File.Create(path);
            using var w = new Utf8JsonWriter(fs, new JsonWriterOptions
            {
                Indented = true,
                Encoder = JavaScriptEncoder.Create(UnicodeRanges.All)
            });
            w.WriteStartObject();
            w.WriteString("format", ReportFormat);
            w.WriteString("sectorKey", key);
            w.WriteString("cube", Path.GetFullPath(cubePath));
            w.WriteString("speed", Path.GetFullPath(speedPath));
            w.WriteString("rest", "Skybox/Cubemap: ScreenByte(cube texel) — тонмап покоя SkyTonemap, насыщенность " +
                sat.ToString("R", CultureInfo.InvariantCulture));
            w.WriteString("speedAtDto1", speedSaturation is double ss
                ? "ЗАМЕР: BraraRoDisplay.Tonemap2(RestColor(составляющие)) с насыщенностью семьи " +
                  ss.ToString("R", CultureInfo.InvariantCulture) + " вместо 1.08, без сияния"
                : "BraraRoDisplay.Tonemap2(RestColor(составляющие)), насыщенность 1.08, без сияния — как кадры 16.10");
            w.WriteString("starDisk", "свет звезды ≥ 0.5 яркости покоя текселя");
            w.WriteString("unit", "шаги 8 бит sRGB по каналам; среднее — по всем каналам текселей");
            w.WriteNumber("toleranceMean", MeanTolerance);
            w.WriteNumber("toleranceMaxOutsideStars", MaxTolerance);
            // The mean test covers every texel, star disk included, while the max test looks only
            // outside the star disk.
            w.WriteBoolean("withinTolerance", sector.MeanAll <= MeanTolerance && sector.MaxOutside <= MaxTolerance);
            w.WritePropertyName("sector");
            Stats(w, sector, parts);
            w.WriteStartArray("faces");
            foreach (var f in faces)
            {
                w.WriteStartObject();
                w.WriteNumber("face", f.Face);
                w.WriteString("name", FaceNames[f.Face]);
                w.WritePropertyName("main");
                // Passes this face's layers in the same order, so the nested names line up with
                // Decomposition to Limit.
                Stats(w, f.Main, new[] { f.Main, f.Decomposition, f.Curve, f.Saturation, f.Limit });
                w.WriteEndObject();
            }
            w.WriteEndArray();
            w.WriteEndObject();
        }

        /// <summary>
        /// Means are rounded to four places. Passing null for parts stops the recursion after one
        /// level.
        /// </summary>
        static void Stats(Utf8JsonWriter w, SeamStats s, SeamStats[]? parts)
        {
            w.WriteStartObject();
            w.WriteNumber("texels", s.Texels);
            w.WriteNumber("excludedStarDiskTexels", s.Excluded);
            w.WriteNumber("meanAll", Math.Round(s.MeanAll, 4));
            w.WriteNumber("maxAll", s.MaxAll);
            w.WriteNumber("meanOutside", Math.Round(s.MeanOutside, 4));
            w.WriteNumber("maxOutside", s.MaxOutside);
            // Share over outside texels: 1000 texels with 100 excluded and 9 over three give 9 /
            // 900 = 0.01.
            w.WriteNumber("overThreeOutsideShare",
                Math.Round(s.Texels == s.Excluded ? 0 : (double)s.OverThreeOutside / (s.Texels - s.Excluded), 6));
            w.WriteStartObject("maxOutsideAt");
            w.WriteNumber("face", s.MaxOutsideAt.Face);
            w.WriteNumber("x", s.MaxOutsideAt.X);
            w.WriteNumber("y", s.MaxOutsideAt.Y);
            w.WriteEndObject();
            if (parts != null)
            {
                string[] names = { "decomposition", "curve", "saturation", "limit" };
                for (int i = 0; i < 4; i++)
                {
                    w.WritePropertyName(names[i]);
                    Stats(w, parts[i + 1], null);
                }
            }
            w.WriteEndObject();
        }
    }
}
