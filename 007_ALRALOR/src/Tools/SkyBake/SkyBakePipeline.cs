/*
 * Turns a sector recipe into a baked sky package. Bake checks its inputs, builds the generator
 * input, bake key, region and sector, and runs the spectral bake. It then tonemaps each face to
 * display-referred values and writes the 4x3 cross EXR and the 12-channel speed EXR. After that it
 * releases the cube and writes the Unity meta, the manifest, optional previews and the stats, in
 * that order, because the manifest hashes the earlier files. The geometry helpers AzEl and
 * DescribePlacement repeat the same region and sector derivation without baking.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

using ALRALOR.Shared.Sky.V5.Contracts;
using ALRALOR.Shared.Sky.V5.Generation;

namespace ALRALOR.Tools.SkyBake;

public static class SkyBakePipeline
{
    /// <summary>
    /// This format string is written into every manifest's "format" field.
    /// </summary>
    public const string ManifestFormat = "u2.sky.bake-manifest.v1";
    /// <summary>
    /// This profile goes into the bake key built in Bake.
    /// </summary>
    public const SkyOutputProfile OutputProfile = SkyOutputProfile.BakeMasterHdr;

    /// <summary>Отпечаток окружения сборки входит в ключ пакета: иначе ключ молча лжёт.</summary>
    public static string EnvironmentFingerprint()
    {
        var os = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "windows"
               : RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? "osx"
               : RuntimeInformation.IsOSPlatform(OSPlatform.Linux) ? "linux"
               : "other";
        // The fingerprint has the form framework|architecture|os and is lowercased, so casing
        // differences in the runtime strings do not change the key.
        return $"{RuntimeInformation.FrameworkDescription}|{RuntimeInformation.ProcessArchitecture}|{os}".ToLowerInvariant();
    }

    public static SkyBakeResult Bake(SkySectorRecipeFile file, SkyBakeOptions options, TextWriter? log = null)
    {
        // The recipe's nebula generator version must match this string exactly, or Bake throws
        // before any file is written.
        const string generatorVersion = "sky-nebula-lookdev-v2-cs-5";
        if (file is null) throw new ArgumentNullException(nameof(file));
        if (options is null) throw new ArgumentNullException(nameof(options));
        var n = options.FaceSize;
        // n & (n - 1) is zero only for powers of two. For example, 2048 & 2047 = 0 passes, while
        // 1000 & 999 = 992 fails, as does anything outside 8..8192.
        if (n < 8 || n > 8192 || (n & (n - 1)) != 0) throw new ArgumentOutOfRangeException(nameof(options), "Face size must be a power of two in 8..8192.");

        var total = Stopwatch.StartNew();
        var recipe = file.Recipe;
        var generatorInput = NebulaRecipeBinding.ToGeneratorInput(recipe);
        if (!string.Equals(recipe.Nebula.GeneratorVersion, generatorVersion, StringComparison.Ordinal))
            throw new SkyRecipeException(
                $"Recipe targets generator '{recipe.Nebula.GeneratorVersion}', this baker is '{generatorVersion}'.");
        var key = NebulaRecipeBinding.BakeKeyFor(recipe, n, OutputProfile, EnvironmentFingerprint(), generatorVersion);
        var region = NebulaRecipeDerivation.DeriveRegion(generatorInput.Region);
        var sector = NebulaRecipeBinding.DeriveSector(generatorInput, region);

        // This creates the folder if needed and does nothing if it already exists.
        Directory.CreateDirectory(options.OutputDirectory);
        var stem = "sky-" + file.SectorKey;
        var cubePath = Path.Combine(options.OutputDirectory, stem + ".cube.exr");
        var speedPath = Path.Combine(options.OutputDirectory, stem + ".speed12.exr");

        log?.WriteLine($"[skybake] {file.SectorKey}: запекание {n}x{n}x6 ...");
        var bakeWatch = Stopwatch.StartNew();
        // The returned cube provides per-face Colour arrays, per-face 12-channel Components and
        // the Stars used for the stats.
        var cube = SpectralSkyBaker.Bake(region, sector, generatorInput.Galaxies, n, options.MaxDegreeOfParallelism);
        bakeWatch.Stop();
        log?.WriteLine($"[skybake] {file.SectorKey}: запекание {bakeWatch.Elapsed.TotalSeconds:F1} с");

        // This saturation is reused by the manifest, so the recorded value matches the bake.
        var saturation = SkyTonemap.DisplaySaturation(region.Family);
        // Текстура = дисплейная сторона: тон-карта и кривая экрана — здесь, прожаром
        // (Q16, юнити-раб). Шейдер дисплея только умножает на skyboxMultiplier.
        var stored = new float[6][];
        // Each face is tonemapped with black 0.045 and white 5.0, then every value is converted to
        // linear and divided by SkyboxMultiplier, then passed through ExrFile.Stored for half
        // precision. SkyboxMultiplier is about 4.595 times 0.604, or about 2.774, so a display
        // value of 1.0 is stored as about 0.36. The face arrays hold three floats per pixel, which
        // is how WriteCross reads them, and the same arrays feed the previews.
        for (var f = 0; f < stored.Length; f++)
        {
            var srgb = SkyTonemap.ToSrgb(cube.Colour[f], saturation, 0.045, 5.0);
            for (var i = 0; i < srgb.Length; i++)
                srgb[i] = ExrFile.Stored(SkyDisplay.TextureValueForDisplay(srgb[i]), ExrPixelType.Half);
            stored[f] = srgb;
        }
        WriteCross(cubePath, stored, n);
        WriteSpeed(speedPath, cube.Components, n);

        // Only the star catalog is kept past this point, for WriteStats.
        var stars = cube.Stars;
        // Уже прожарено: спектры и линейные массивы больше не нужны — держать их до конца
        // сборки незачем.
        cube = null!;
        GC.Collect();

        var metaPath = cubePath + ".meta";
        // The importer GUID is derived from RegionId and SectorKey.
        File.WriteAllText(metaPath, SkyUnityImport.TextureMeta(SkyUnityImport.GuidFor(file.RegionId, file.SectorKey)));

        var files = new List<string> { cubePath, metaPath, speedPath };
        var manifestPath = Path.Combine(options.OutputDirectory, stem + ".manifest.json");
        // The manifest is written after the cube, meta and speed files because it hashes them.
        SkyBakeManifest.Write(manifestPath, file, key, n, saturation, cubePath, metaPath, speedPath, region, sector);
        files.Add(manifestPath);

        var previews = new List<string>();
        // Previews are collected separately and are not part of Files, so the stats file does not
        // list their sizes.
        if (options.PreviewDirectory is not null)
            previews.AddRange(SkyBakePreviews.Write(options, file, region, stored, n, log));

        total.Stop();
        // The peak working set is read after the previews, so it also covers preview memory.
        // TotalSeconds does not include writing the stats file.
        var result = new SkyBakeResult
        {
            ManifestPath = manifestPath,
            Files = files,
            Previews = previews,
            BakeSeconds = bakeWatch.Elapsed.TotalSeconds,
            TotalSeconds = total.Elapsed.TotalSeconds,
            PeakWorkingSetBytes = Process.GetCurrentProcess().PeakWorkingSet64
        };
        // The stats file always has the same name in the output folder, so each bake into that
        // folder overwrites it.
        SkyBakeManifest.WriteStats(Path.Combine(options.OutputDirectory, "bake-stats.json"), file, result, stars, options);
        return result;
    }

    // ----------------------------------------------------------------- геометрия

    /// <summary>Азимут и возвышение направления: 0/0 — прямо по +Z, азимут растёт к +X, возвышение — к +Y.</summary>
    public static (double AzimuthDeg, double ElevationDeg) AzEl(SkyVec3 v)
    {
        // Example: (1,0,0) gives azimuth 90 and elevation 0, and (0,0,-1) gives azimuth 180. The
        // clamp keeps Asin defined when rounding pushes Y slightly past ±1.
        var n = v.Normalized();
        return (Math.Atan2(n.X, n.Z) * 180 / Math.PI, Math.Asin(Math.Clamp(n.Y, -1, 1)) * 180 / Math.PI);
    }

    /// <summary>
    /// Человеческий лог укладки: туманность и каждая галактика — с азимутом и возвышением в градусах,
    /// плюс смещение вида сектора.
    /// </summary>
    public static IReadOnlyList<string> DescribePlacement(SkySectorRecipeFile file)
    {
        // This repeats the derivation from Bake without baking. Each world direction is mapped
        // into cube space with CubeDirectionOf before its angles are taken.
        var generatorInput = NebulaRecipeBinding.ToGeneratorInput(file.Recipe);
        var region = NebulaRecipeDerivation.DeriveRegion(generatorInput.Region);
        var sector = NebulaRecipeBinding.DeriveSector(generatorInput, region);
        string Fmt(string what, SkyVec3 world)
        {
            var (az, el) = AzEl(NebulaCubeBaker.CubeDirectionOf(region, sector, world));
            return FormattableString.Invariant($"{file.SectorKey} {what}: azimuth {az:F1} elevation {el:F1}");
        }

        var lines = new List<string>();
        lines.Add(Fmt("nebula", region.Axis));
        for (var g = 0; g < file.Recipe.Galaxies.Count; g++)
        {
            var d = file.Recipe.Galaxies[g].Direction;
            lines.Add(Fmt($"galaxy{g} {file.Recipe.Galaxies[g].Kind}", new SkyVec3(d.X, d.Y, d.Z)));
        }
        lines.Add(FormattableString.Invariant(
            $"{file.SectorKey} view offset: yaw {sector.YawOffset * 180 / Math.PI:F2} pitch {sector.PitchOffset * 180 / Math.PI:F2}"));
        return lines;
    }

    /// <summary>Развёртка в 4x3 (слепок юнити-раба, Q3): плитка [колонка, ряд] = грань; лишние плитки чёрные.</summary>
    public static void WriteCross(string path, IReadOnlyList<float[]> faces, int n)
    {
        // The three-channel form writes B, G and R only.
        WriteCross(path, faces, n, 3);
    }

    /// <summary>
    /// Развёртка в 4x3 с любым числом каналов: канал 3 — альфа.
    /// channels: 3 — bgr; 4 — abgr.
    /// </summary>
    public static void WriteCross(string path, IReadOnlyList<float[]> faces, int n, int channels)
    {
        if (channels != 3 && channels != 4) throw new ArgumentOutOfRangeException(nameof(channels));
        // При channels == 3 альфа не пишется — только bgr. При channels == 4 — abgr.
        var names = channels == 3 ? new[] { "B", "G", "R" } : new[] { "A", "B", "G", "R" };
        // source[ch] is the offset within a pixel for output channel ch. B reads offset 2 and R
        // reads offset 0, so the input is interleaved RGB, with alpha at offset 3 when there are
        // four channels.
        var source = channels == 3 ? new[] { 2, 1, 0 } : new[] { 3, 2, 1, 0 };
        // The callback fills image row y, 4n pixels wide, for every channel.
        ExrFile.Write(path, 4 * n, 3 * n, names, ExrPixelType.Half, (y, rows) =>
        {
            // Example with n = 2048 and y = 2500: tileRow is 1 and inTile is 452.
            var tileRow = y / n;
            var inTile = y % n;
            for (var tile = 0; tile < 4; tile++)
            {
                // A negative face marks an empty tile in the cross, and every channel there is
                // written as 0.
                var face = SkyCubeLayout.FaceAt(tile, tileRow);
                for (var x = 0; x < n; x++)
                {
                    var src = (inTile * n + x) * channels;
                    for (var ch = 0; ch < names.Length; ch++)
                        rows[ch][tile * n + x] = face < 0 ? 0f : faces[face][src + source[ch]];
                }
            }
        });
    }

    /// <summary>
    /// There are twelve names, matching the stride of 12 values per pixel in WriteSpeed.
    /// </summary>
    public static readonly string[] SpeedChannelNames =
    {
        "00_lines_r", "01_lines_g", "02_lines_b", "03_bb2500", "04_bb6000", "05_bb40000", "06_floor_fraction",
        "07_floor_luminance", "08_star_r", "09_star_g", "10_star_b", "11_star_ylnt"
    };

    public static void WriteSpeed(string path, IReadOnlyList<float[]> components, int n)
    {
        // Row y belongs to face y / n and to row y % n within it. For example, with n = 2048, y =
        // 5000 is row 904 of face 2. Each face array interleaves 12 values per pixel.
        ExrFile.Write(path, n, 6 * n, SpeedChannelNames, ExrPixelType.Float, (y, rows) =>
        {
            var faceComponents = components[y / n];
            var inFace = y % n;
            for (var ch = 0; ch < 12; ch++)
                for (var x = 0; x < n; x++)
                    rows[ch][x] = faceComponents[(inFace * n + x) * 12 + ch];
        });
    }
}
