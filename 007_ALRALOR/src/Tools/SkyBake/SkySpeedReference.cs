/*
 * Checks the C# streak renderer against frames saved by a Python reference. Run reads a reference
 * manifest and verifies the coefficient, star and frame files by sha256. It then rebuilds the
 * camera and parameters, renders each listed frame through RenderFrame, and scores it with
 * Compare, which measures 8-bit channel differences on a stride grid. Each render is saved
 * subsampled next to the reference, and the rows are written to reference-compare.json and
 * returned. The pack check also calls Compare, at stride 1.
 */
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Unicode;
using ALRALOR.Shared.Sky.V5.Adapters;
using ALRALOR.Shared.Sky.V5.Contracts;
using ALRALOR.Shared.Sky.V5.Generation;
using ALRALOR.Shared.Sky.V5.Relativity;

namespace ALRALOR.Tools.SkyBake;

/// <summary>One streak frame compared against its Python reference counterpart.</summary>
public sealed record FrameCompare(
    string File,
    double Beta,
    string Velocity,
    long Pixels,
    double Mean,
    int Max,
    double ShareOverOne,
    double ShareOverThree = 0);

/// <summary>
/// Compares streak frames rendered from the speed data against the original Python
/// streak renderings; images are matched in the encoded pixel domain they were saved in.
/// </summary>
public static class SkySpeedReference
{
    /// <summary>
    /// Run rejects any manifest whose format field is not exactly this string.
    /// </summary>
    public const string Format = "u2.sky.speed-reference.v1";

    /// <summary>
    /// Both buffers must be packed RGB of width*height*3 bytes. Only pixels whose x and y are
    /// multiples of stride are scored. Example: 100x50 at stride 4 samples 25*13 = 325 pixels.
    /// </summary>
    public static FrameCompare Compare(byte[] reference, byte[] candidate, int width, int height, int stride,
        string file = "", double beta = 0, string velocity = "")
    {
        if (reference.Length != width * height * 3 || candidate.Length != reference.Length)
        {
            throw new ArgumentException("Frame size mismatch.");
        }

        long n = 0, over1 = 0, over3 = 0;
        double sum = 0;
        var max = 0;
        for (var y = 0; y < height; y += stride)
        {
            for (var x = 0; x < width; x += stride)
            {
                var p = (y * width + x) * 3;
                var worst = 0;
                for (var c = 0; c < 3; c++)
                {
                    // The mean averages all channel differences, while the thresholds and the max
                    // use the worst channel of each pixel.
                    var d = Math.Abs(reference[p + c] - candidate[p + c]);
                    sum += d;
                    worst = Math.Max(worst, d);
                }

                n++;
                // The thresholds are strict: a difference of exactly 3 counts in the over-one
                // share but not in the over-three share.
                if (worst > 1)
                {
                    over1++;
                }
                if (worst > 3)
                {
                    over3++;
                }
                max = Math.Max(max, worst);
            }
        }

        // For positive width and height, pixel (0,0) is always sampled, so n is at least 1. The
        // mean is per channel, hence 3.0*n.
        return new FrameCompare(file, beta, velocity, n, sum / (3.0 * n), max,
            (double)over1 / n, (double)over3 / n);
    }

    /// <summary>
    /// The streak render, decimated on screen. Rendered at <paramref name="stride"/> 1 this
    /// is the whole-screen reference; anywhere else it is the decimated path. Glow needs
    /// the whole frame, so that path is stride 1.
    /// </summary>
    public static byte[] RenderFrame(SpectralSkyCube cube, SkyCamera cam, int width, int height,
        double vfov, double beta, bool backward, BraraRoParameters p, int stride)
    {
        if (stride > 1 && p.GlowWeight > 0)
        {
            throw new ArgumentException("Glow needs the whole frame: stride must be 1.");
        }

        // Backward is expressed by negating the velocity while the camera still looks along its
        // forward axis.
        var context = SkySpeedFrames.Context(backward ? cam.Forward * -1.0 : cam.Forward, beta);
        var linear = SkySpeedFrames.LinearFrame(cube, cam, width, height, vfov, context, p, stride);
        // Quantized to 8 bits with blue-noise dithering, passing the same constant last argument
        // on every call.
        return SkyQuantizer.ToUInt8BlueNoise(
            BraraRoDisplay.RenderFrame(linear, height, width, p, SkyQualityProfile.StandaloneFull),
            width, height, 7UL);
    }

    /// <summary>
    /// Renders the same frames as the Python reference and compares them. The manifest
    /// pins the coefficient, star and frame files by sha256; they are checked before any
    /// image is written.
    /// </summary>
    public static IReadOnlyList<FrameCompare> Run(string referencePath, string outDir, int stride, TextWriter log)
    {
        using var doc = JsonDocument.Parse(File.ReadAllText(referencePath));
        var root = doc.RootElement;
        // The format is checked before any file is hashed.
        if (root.GetProperty("format").GetString() != Format)
        {
            throw new InvalidDataException("Reference format must be " + Format + ".");
        }

        var data = root.GetProperty("data");
        // Checked throws on a hash mismatch. Since frame files are also checked while the list is
        // built, nothing is rendered or written until every file matches.
        var coefficients = Checked(data.GetProperty("coefficients"));
        var stars = Checked(data.GetProperty("stars"));

        var cam = root.GetProperty("camera");
        // Reads a three-element array from the camera object as a vector.
        SkyVec3 V(string name)
        {
            var v = cam.GetProperty(name);
            return new SkyVec3(v[0].GetDouble(), v[1].GetDouble(), v[2].GetDouble());
        }

        var camera = new SkyCamera(V("right"), V("up"), V("forward"));
        var width = cam.GetProperty("width").GetInt32();
        var height = cam.GetProperty("height").GetInt32();
        var vfov = cam.GetProperty("verticalFovDegrees").GetDouble();

        var ps = root.GetProperty("parameters");
        // Starts from the defaults and overrides only these three values.
        var parameters = BraraRoParameters.Default.With(
            coldDustShare: ps.GetProperty("coldDustShare").GetDouble(),
            floorGlow: ps.GetProperty("floorGlow").GetDouble(),
            glowWeight: ps.GetProperty("glowWeight").GetDouble());

        var frames = new List<(string File, double Beta, string Velocity)>();
        foreach (var f in root.GetProperty("frames").EnumerateArray())
        {
            frames.Add((Checked(f), f.GetProperty("beta").GetDouble(), f.GetProperty("velocity").GetString()!));
        }

        log.WriteLine($"[speed-reference] sha256 данных и {frames.Count} кадров эталона совпали");
        var cube = SkySpeedData.FromLookdev(coefficients, stars);
        Directory.CreateDirectory(outDir);
        var rows = new List<FrameCompare>();
        foreach (var (file, beta, velocity) in frames)
        {
            // Velocity is validated inside the render loop. A bad entry throws after earlier
            // frames have already been saved.
            if (velocity != "forward" && velocity != "backward")
            {
                throw new InvalidDataException("Velocity must be forward or backward, not " + velocity + ".");
            }

            var bytes = File.ReadAllBytes(file);
            var reference = SkyPng.DecodeRgb8(bytes, out var refW, out var refH);
            if (refW != width || refH != height)
            {
                throw new InvalidDataException($"{Path.GetFileName(file)} is {refW}x{refH}, the camera is {width}x{height}.");
            }

            var frame = RenderFrame(cube, camera, width, height, vfov, beta, velocity == "backward", parameters, stride);
            // Uses the same stride as the render, so only rendered pixels are scored.
            var row = Compare(reference, frame, width, height, stride, Path.GetFileName(file), beta, velocity);
            rows.Add(row);
            // Example: a.png at stride 2 is saved as a-csharp-stride2.png in outDir.
            SaveSample(Path.Combine(outDir, Path.GetFileNameWithoutExtension(file) +
                $"-csharp-stride{stride}.png"), frame, width, height, stride);
            log.WriteLine(FormattableString.Invariant(
                $"[speed-reference] {row.File}: {row.Pixels} px, среднее {row.Mean:F3}, наибольшее {row.Max}, больше 1 шага — {row.ShareOverOne:P3}"));
        }

        using var output = File.Create(Path.Combine(outDir, "reference-compare.json"));
        using var json = new Utf8JsonWriter(output, new JsonWriterOptions
        {
            Indented = true,
            Encoder = JavaScriptEncoder.Create(UnicodeRanges.All)
        });
        json.WriteStartObject();
        // The JSON rows leave out ShareOverThree, though the returned rows carry it.
        json.WriteString("reference", Path.GetFullPath(referencePath));
        json.WriteNumber("stride", stride);
        json.WriteString("unit", "шаги 8 бит по каналам, пиксели (x, y) кратные шагу");
        json.WriteStartArray("frames");
        foreach (var row in rows)
        {
            json.WriteStartObject();
            json.WriteString("file", row.File);
            json.WriteNumber("beta", row.Beta);
            json.WriteString("velocity", row.Velocity);
            json.WriteNumber("pixels", row.Pixels);
            json.WriteNumber("mean", Math.Round(row.Mean, 4));
            json.WriteNumber("max", row.Max);
            json.WriteNumber("shareOverOne", Math.Round(row.ShareOverOne, 6));
            json.WriteEndObject();
        }
        json.WriteEndArray();
        json.WriteEndObject();
        return rows;
    }

    /// <summary>
    /// Hex digests are compared ignoring case. Returns the verified path.
    /// </summary>
    private static string Checked(JsonElement e)
    {
        var path = e.GetProperty("path").GetString()!;
        var expected = e.GetProperty("sha256").GetString()!;
        var actual = SkySpeedData.Sha256(path);
        if (!string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException($"sha256 of {Path.GetFileName(path)} is {actual}, the reference says {expected}.");
        }

        return path;
    }

    /// <summary>Subsample to the rendered pixels, for placement next to the reference.</summary>
    private static void SaveSample(string path, byte[] rgb, int w, int h, int stride)
    {
        // Ceiling division. Width 100 at stride 3 gives 34 columns, x = 0..99, the same grid
        // Compare samples.
        var ow = (w + stride - 1) / stride;
        var oh = (h + stride - 1) / stride;
        var small = new byte[ow * oh * 3];
        for (var y = 0; y < oh; y++)
        {
            for (var x = 0; x < ow; x++)
            {
                for (var c = 0; c < 3; c++)
                {
                    small[(y * ow + x) * 3 + c] = rgb[(y * stride * w + x * stride) * 3 + c];
                }
            }
        }

        File.WriteAllBytes(path, SkyQuantizer.EncodePngRgb8(small, ow, oh));
    }
}
