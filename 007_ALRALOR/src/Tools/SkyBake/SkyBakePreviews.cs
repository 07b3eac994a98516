/*
 * Renders PNG previews from the stored faces that Bake prepared and returns their paths. It
 * writes, in order, a cross unfold, a frame facing the nebula, a frame facing the opposite way,
 * five player views and a 2:1 panorama. All images come from one SkyPreviewCube and share the
 * configured frame size and vertical field of view. Write needs PreviewDirectory to be set, which
 * Bake checks before calling it.
 */
using ALRALOR.Shared.Sky.V5.Generation;

namespace ALRALOR.Tools.SkyBake;

/// <summary>
/// Сборка превью-набора пакета: развёртка, кадры по виду, кадр в обратную сторону, виды игрока по компасу,
/// панорама. Прожарки текстур здесь нет.
/// </summary>
public static class SkyBakePreviews
{
    public static IReadOnlyList<string> Write(SkyBakeOptions options, SkySectorRecipeFile file, NebulaRegion region, IReadOnlyList<float[]> storedFaces, int n, TextWriter? log)
    {
        Directory.CreateDirectory(options.PreviewDirectory!);
        var cube = new SkyPreviewCube(storedFaces, n);
        var files = new List<string>();
        var stem = $"{file.SectorId}-{file.SectorKey}";
        // Клетка развёртки не крупнее грани.
        var cell = Math.Min(options.UnfoldCellSize, n);
        var unfold = cube.Unfold(cell, out var uw, out var uh);
        files.Add(Save(Path.Combine(options.PreviewDirectory!, stem + "-unfold.png"), unfold, uw, uh));

        // Кадр камеры по виду: движковый порядок базиса r,u,f.
        var (_, up, forward) = NebulaRecipeDerivation.Camera(region, 0, 0);
        var fw = options.FrameWidth;
        var fh = options.FrameHeight;
        var fov = options.FrameVerticalFovDegrees;
        var frame = cube.Frame(forward, up, fw, fh, fov);
        files.Add(Save(Path.Combine(options.PreviewDirectory!, stem + "-nebula.png"), frame, fw, fh));
        log?.WriteLine(
            $"[skybake] {file.SectorKey}: кадр на туманность — {Describe(frame)}");

        // Only forward is negated; up stays the same, so this frame looks directly away from the
        // nebula.
        var flipped = cube.Frame(forward * -1.0, up, fw, fh, fov);
        files.Add(Save(Path.Combine(options.PreviewDirectory!, stem + "-opposite.png"), flipped, fw, fh));
        log?.WriteLine(
            $"[skybake] {file.SectorKey}: кадр в обратную сторону — {Describe(flipped)}");

        // Виды игрока по компасу: слегка склонённый взгляд, верх — мировой +Y.
        var playerUp = new SkyVec3(0, 1, 0);
        var regionSector = NebulaRecipeBinding.DeriveSector(NebulaRecipeBinding.ToGeneratorInput(file.Recipe), region);
        // Вид по маршруту: азимут маршрута из файла, иначе — азимут оси туманности.
        var northAz = file.RouteAzimuthDegrees ?? SkyBakePipeline.AzEl(NebulaCubeBaker.CubeDirectionOf(region, regionSector, region.Axis)).AzimuthDeg;
        foreach (var (tag, az) in new[] {
            ("player-north", 0.0), ("player-east", 90.0), ("player-south", 180.0), ("player-west", -90.0), ("player-route", northAz) })
        {
            var look = PlayerLook(az);
            var shot = cube.Frame(look, playerUp, fw, fh, fov);
            files.Add(Save(Path.Combine(options.PreviewDirectory!, stem + "-" + tag + ".png"), shot, fw, fh));
        }

        // The panorama is twice as wide as it is tall. For example, frame width 1920 gives 1920 by
        // 960; the Max calls keep both sizes at least 2 and 1.
        var panoramaWidth = Math.Max(2, fw);
        var panoramaHeight = Math.Max(1, fw / 2);
        var panorama = cube.Panorama(panoramaWidth, panoramaHeight);
        files.Add(Save(Path.Combine(options.PreviewDirectory!, stem + "-panorama.png"), panorama, panoramaWidth, panoramaHeight));
        return files;
    }

    /// <summary>Взгляд игрока: наклон atan(12/60) ниже горизонта.</summary>
    public static SkyVec3 PlayerLook(double azDeg)
    {
        // The pitch is about -11.31 degrees. Azimuth 0 gives about (0, -0.196, 0.981), a unit
        // vector tilted toward -Y.
        var pitch = -Math.Atan2(12, 60);
        var az = azDeg * Math.PI / 180;
        return new SkyVec3(Math.Sin(az) * Math.Cos(pitch), Math.Sin(pitch), Math.Cos(az) * Math.Cos(pitch));
    }

    private static string Save(string path, byte[] rgb, int w, int h)
    {
        File.WriteAllBytes(path, SkyQuantizer.EncodePngRgb8(rgb, w, h));
        return path;
    }

    /// <summary>
    /// The input is read as packed RGB triples. A pixel counts as near black when all three
    /// channels are below 10.
    /// </summary>
    public static string Describe(byte[] rgb)
    {
        long sr = 0, sg = 0, sb = 0;
        long near = 0;
        for (var i = 0; i < rgb.Length; i += 3)
        {
            sr += rgb[i];
            sg += rgb[i + 1];
            sb += rgb[i + 2];
            if (rgb[i] < 10 && rgb[i + 1] < 10 && rgb[i + 2] < 10) near++;
        }
        var pixels = rgb.Length / 3;
        return FormattableString.Invariant(
            $"средний sRGB ({(double)sr / pixels:F1}, {(double)sg / pixels:F1}, {(double)sb / pixels:F1}), почти чёрных {100.0 * near / pixels:F2} %");
    }
}
