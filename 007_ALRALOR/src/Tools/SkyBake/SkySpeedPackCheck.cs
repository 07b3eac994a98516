/*
 * Measures how much each packing variant of the speed data loses. The full 12-channel speed cube
 * is loaded once, and six reference frames are rendered from it: three speeds, forward and
 * backward along the route. Each case then fills the shared decoded buffers, is checked with
 * BraraRoVerification.Check, and is re-rendered from a cube rebuilt with those buffers.
 * Per-variant errors and per-frame pixel differences go into one indented JSON report plus a log
 * line each. Compact runs between heavy steps to keep peak memory down.
 */
using System.Runtime;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Unicode;
using ALRALOR.Shared.Sky.V5.Contracts;
using ALRALOR.Shared.Sky.V5.Generation;

namespace ALRALOR.Tools.SkyBake;

/// <summary>
/// Round trip packing variants against the full speed data: 12 float channels, the
/// aberrated frames of the route.
/// </summary>
public static class SkySpeedPackCheck
{
    /// <summary>
    /// Beta values as fractions of light speed. Two directions times these three give six
    /// comparison frames per variant.
    /// </summary>
    public static readonly double[] Speeds = { 0.3, 0.6, 0.9 };

    /// <summary>
    /// Uses the RGBA plane layout, so the report name gets no layout suffix.
    /// </summary>
    public static void Run(SkySectorRecipeFile file, string manifestPath, string speedPath, string outDir,
        int width, int height, double vfov, double? speedSaturation, TextWriter log) =>
        Run(file, manifestPath, speedPath, outDir, width, height, vfov, speedSaturation,
            BraraRoPlaneLayout.Rgba, log);

    public static void Run(SkySectorRecipeFile file, string manifestPath, string speedPath, string outDir,
        int width, int height, double vfov, double? speedSaturation, BraraRoPlaneLayout layout, TextWriter log)
    {
        // The RGB file keeps its name, the others say how they were packed.
        var suffix = layout == BraraRoPlaneLayout.Rgba ? "" : SkySpeedPack.LayoutName(layout);
        // One case per variant of the layout. Each case round-trips every face through
        // BraraRoPacking and copies the result into the shared decoded face buffer.
        var cases = SkySpeedPack.VariantsFor(layout).Select(v => new SkyPackCheckCase(
            v.ToString(),
            (cube, decoded) =>
            {
                for (var f = 0; f < decoded.Length; f++)
                {
                    var planes = BraraRoPacking.RoundTripFace(cube.Components[f], cube.Colour[f],
                        cube.Size, v, layout);
                    Array.Copy(planes, decoded[f], planes.Length);
                    // Dropping the reference lets the following Compact reclaim this face's planes
                    // before the next face is packed, so only one face's temporary planes live at
                    // a time.
                    planes = null;
                    Compact();
                }
            },
            suffix.Length > 0 ? w => w.WriteString("layout", suffix) : null));
        // Example: sector key s1 with a layout named x gives pack-check-s1-x.json, and with RGBA
        // it gives pack-check-s1.json.
        RunCases(file, manifestPath, speedPath, outDir, "pack-check-" + file.SectorKey +
            (suffix.Length > 0 ? "-" + suffix : "") + ".json", width, height, vfov, speedSaturation, cases, log);
    }

    /// <summary>
    /// Any set of packing cases against the same ground truth.
    /// </summary>
    public static void RunCases(SkySectorRecipeFile file, string manifestPath, string speedPath, string outDir,
        string reportName, int width, int height, double vfov, double? speedSaturation,
        IEnumerable<SkyPackCheckCase> cases, TextWriter log)
    {
        // The manifest supplies the face size and the expected sha256 of the speed file. The file
        // is verified against that hash before the cube is loaded.
        using var manifest = JsonDocument.Parse(File.ReadAllText(manifestPath));
        var faceSize = manifest.RootElement.GetProperty("background").GetProperty("faceSize").GetInt32();
        var sectorKey = file.SectorKey;
        SkySpeedSeam.Verify(speedPath, manifest.RootElement.GetProperty("speedData").GetProperty("sha256").GetString()!, sectorKey);
        // Both the braraRo block and the route azimuth are required. A missing one throws before
        // the large buffers are allocated.
        var region = file.Recipe.BraraRo ?? throw new SkyRecipeException(sectorKey +
            ": the region recipe has no braraRo block.");
        var routeAzimuth = file.RouteAzimuthDegrees ?? throw new SkyRecipeException(sectorKey +
            ": the sector recipe has no playerRoute.");
        // The velocity is fixed by the route and shared by every frame. Backward frames differ
        // only by the camera that RouteCamera returns.
        var velocity = SkySpeedFrames.RouteVelocity(routeAzimuth);

        var decoded = new float[6][];
        for (var f = 0; f < decoded.Length; f++)
        {
            // Twelve floats per texel. A face size of 512 gives 512*512*12 = 3,145,728 floats,
            // about 12 MiB per face and 72 MiB for all six.
            decoded[f] = new float[faceSize * faceSize * 12];
        }

        var cube = SkySpeedData.LoadSpeedCube(speedPath, faceSize);
        Compact();
        // The heap size is logged in GiB, dividing bytes by 1073741824.
        log.WriteLine(FormattableString.Invariant(
            $"[speed-pack-check] {sectorKey}: данные загружены, куча {GC.GetTotalMemory(false) / 1073741824.0:F2} ГиБ"));

        // The same frames for every candidate: built once, against the full cube. The
        // camera is the route camera; the three beta values are used backward and forward.
        var frames = new List<(string Name, SkyCamera Cam, double Beta)>();
        // Order is all forward frames, then all backward, each at 0.3, 0.6 and 0.9. Index i of
        // frames matches index i of references.
        foreach (var backward in new[] { false, true })
        {
            foreach (var beta in Speeds)
            {
                frames.Add(((backward ? "назад" : "вперёд") + " " +
                    beta.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "c",
                    SkySpeedFrames.RouteCamera(routeAzimuth, backward), beta));
            }
        }

        // References and restored cubes both go through this one helper at stride 1. Any
        // difference between them therefore comes from the cube alone.
        byte[] Frame(SpectralSkyCube m, SkyCamera cam, double beta) => SkySpeedFrames.ScreenFrame(
            SkySpeedFrames.LinearFrame(m, cam, width, height, vfov,
                SkySpeedFrames.Context(velocity, beta), region, 1), width, height, region, speedSaturation);

        // Rendered once from the full cube and reused for every case.
        var references = frames.Select(f => Frame(cube, f.Cam, f.Beta)).ToList();
        log.WriteLine("[speed-pack-check] " + sectorKey + ": кадры из полных данных готовы");
        Directory.CreateDirectory(outDir);
        using var output = File.Create(Path.Combine(outDir, reportName));
        using var json = new Utf8JsonWriter(output, new JsonWriterOptions
        {
            Indented = true,
            Encoder = JavaScriptEncoder.Create(UnicodeRanges.All)
        });
        json.WriteStartObject();
        json.WriteString("sectorKey", sectorKey);
        json.WriteString("reference", "полные данные скорости (12 каналов float); цвет покоя — сборка из составляющих (RestColor)");
        json.WriteString("check", "BraraRoVerification.Check с CheckParameters: холодная доля 1, подсветка фона 0,25; допуск 3 %");
        // When speedSaturation is null, the report writes 1.08 in its place.
        json.WriteString("frames",
            $"маршрут {routeAzimuth:F1}°, кадр {width}x{height}, поле {vfov}°, насыщенность вывода {(speedSaturation == null ? "1.08" : speedSaturation.Value.ToString("R", System.Globalization.CultureInfo.InvariantCulture))}");
        json.WriteStartArray("variants");
        foreach (var variant in cases)
        {
            Compact();
            // The fill overwrites the decoded buffers left by the previous case. Every case has to
            // write all six faces before the check.
            variant.Fill(cube, decoded);
            Compact();
            // Compares the original components and colour with the decoded channels.
            var report = BraraRoVerification.Check(cube.Components, cube.Colour, decoded, null);
            // The restored cube keeps the original rest colour with the decoded speed channels.
            // Frame differences thus reflect only the speed channels.
            var restored = new SpectralSkyCube(faceSize, cube.Colour, decoded, null);
            json.WriteStartObject();
            json.WriteString("variant", variant.Name);
            variant.WriteInfo?.Invoke(json);
            json.WriteBoolean("passed", report.Passed);
            json.WriteNumber("restErrorWeighted", Math.Round(report.RestErrorWeighted, 6));
            json.WriteNumber("restErrorMean", Math.Round(report.RestErrorMean, 6));
            json.WriteStartArray("speedErrors");
            foreach (var (d, e) in report.SpeedErrors)
            {
                json.WriteStartObject();
                json.WriteNumber("D", Math.Round(d, 4));
                json.WriteNumber("error", Math.Round(e, 6));
                json.WriteEndObject();
            }
            json.WriteEndArray();
            json.WriteStartArray("channelErrors");
            foreach (var e in report.ChannelErrors)
            {
                json.WriteNumberValue(Math.Round(e, 6));
            }
            json.WriteEndArray();
            json.WriteStartArray("failures");
            foreach (var failure in report.Failures)
            {
                json.WriteStringValue(failure);
            }
            json.WriteEndArray();
            json.WriteStartArray("frames");
            double worstMean = 0, worstOverThree = 0;
            int worstMax = 0;
            for (var f = 0; f < frames.Count; f++)
            {
                // The direction label is chosen from the frame name's prefix, which the frames
                // loop set from the backward flag.
                var cmp = SkySpeedReference.Compare(references[f], Frame(restored,
                    frames[f].Cam, frames[f].Beta), width, height, 1, frames[f].Name, frames[f].Beta,
                    frames[f].Name.StartsWith("назад", StringComparison.Ordinal) ? "backward" : "forward");
                json.WriteStartObject();
                json.WriteString("view", frames[f].Name);
                json.WriteNumber("mean", Math.Round(cmp.Mean, 4));
                json.WriteNumber("max", cmp.Max);
                json.WriteNumber("shareOverThree", Math.Round(cmp.ShareOverThree, 6));
                json.WriteEndObject();
                // Each worst value is a separate maximum over the six frames, so the three may
                // come from different frames.
                worstMean = Math.Max(worstMean, cmp.Mean);
                worstMax = Math.Max(worstMax, cmp.Max);
                worstOverThree = Math.Max(worstOverThree, cmp.ShareOverThree);
            }
            json.WriteEndArray();
            json.WriteEndObject();
            // Flushing after each variant pushes the finished entries to the file before the next,
            // slower case starts.
            json.Flush();
            log.WriteLine(FormattableString.Invariant(
                $"[speed-pack-check] {sectorKey} {variant.Name}: покой {report.RestErrorWeighted:P2}, скорость {MaxSpeed(report):P2}, AC-G12 в {(report.Passed ? "да" : "нет")}; кадры: худшее среднее {worstMean:F3}, наибольшее {worstMax}, доля >3 {worstOverThree:P3}"));
            // Released so the next Compact can reclaim the restored cube before the next fill.
            restored = null;
            Compact();
        }

        json.WriteEndArray();
        json.WriteEndObject();
    }

    /// <summary>Return the garbage to the operating system: every check holds six full cubes.</summary>
    public static void Compact()
    {
        // CompactOnce only applies to the next blocking collection, after which the runtime resets
        // it. It is therefore set on every call.
        GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
        GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, blocking: true, compacting: true);
    }

    /// <summary>
    /// Largest speed error over all D entries. Returns 0 when the list is empty.
    /// </summary>
    private static double MaxSpeed(BraraRoCheckReport r)
    {
        var m = 0.0;
        foreach (var (_, e) in r.SpeedErrors)
        {
            m = Math.Max(m, e);
        }

        return m;
    }
}
