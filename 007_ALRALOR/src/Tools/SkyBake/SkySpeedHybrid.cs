/*
 * Assembles one of four hybrid packing designs from previously decoded cases and measures it,
 * either as byte counts alone or as a full run through SkySpeedPackCheck. Run picks the design and
 * loads its nebula case; for the star-sharing designs it also loads the PackedRgba case. It then
 * checks these against the recipe's sector and the manifest face size. The PostProcess callback it
 * gives SkyPackCheckCase first decodes the nebula faces into the decoded arrays. OverwriteStars
 * then replaces components 8 to 11 of each face with a round trip of the star data through the
 * design's packing. GpuBytes and StarPlaneBytes supply the memory and download figures written to
 * the JSON outputs.
 */
using System.Text.Json;
using ALRALOR.Shared.Sky.V5.Generation;

namespace ALRALOR.Tools.SkyBake;

/// <summary>
/// Hybrid packing designs H1-H4, built whole and run through <see cref="SkySpeedPackCheck"/>: the nebula, dust and
/// floor come from a decoded case, while the star component planes are replaced by the ones the design stores.
/// </summary>
public static class SkySpeedHybrid
{
    /// <summary>
    /// Floats per pixel in a component strip; OverwriteStars addresses components 8 to 11 inside
    /// each pixel's block of C.
    /// </summary>
    private const int C = 12;

    /// <summary>
    /// NebulaCase names a decoded-case folder under decodedRoot; SharesStars selects the PackedRgba
    /// star packing and loads the extra rest case.
    /// </summary>
    private sealed record Hybrid(string Name, string NebulaCase, bool SharesStars);

    /// <summary>H1-H4 by name.</summary>
    private static readonly Dictionary<string, Hybrid> Hybrids = new(StringComparer.Ordinal)
    {
        ["H1"] = new("H1", NebulaCase: "FullChannels-rgb4-bc", SharesStars: false),
        ["H2"] = new("H2", "HalfResolutionComponents-rgb4-bc", SharesStars: false),
        ["H3"] = new("H3", "FullChannels-rgb4-bc", SharesStars: true),
        ["H4"] = new("H4", "HalfResolutionComponents-rgb4-bc", SharesStars: true),
    };

    /// <summary>
    /// Decoded case whose plane 0 supplies the rest colour rows for the star-sharing designs.
    /// </summary>
    private const string RestCase = "PackedRgba-bc";

    /// <summary>
    /// Builds a hybrid and measures it. <paramref name="orientation"/> is the face transform, given once for every
    /// face; without it each face takes the orientation <see cref="SkySpeedDecoded.DetectOrientation"/> finds.
    /// </summary>
    public static void Run(SkySectorRecipeFile file, string manifestPath, string speedPath, string decodedRoot,
        string outDir, string hybridName, int width, int height, double vfov, double? speedSaturation, int? orientation,
        bool bytesOnly, TextWriter log)
    {
        if (!Hybrids.TryGetValue(hybridName, out var hy)) throw new ArgumentException("Unknown hybrid '" + hybridName + "' (H1, H2, H3, H4).");
        var nebula = SkySpeedDecoded.Load(Path.Combine(decodedRoot, hy.NebulaCase));
        var rest = hy.SharesStars ? SkySpeedDecoded.Load(Path.Combine(decodedRoot, RestCase)) : null;
        // The rest case, when loaded, must come from the recipe's sector, the same as the nebula
        // case.
        foreach (var c in rest is null ? new[] { nebula } : new[] { nebula, rest })
            if (c.SectorKey != file.SectorKey) throw new InvalidDataException($"{c.CaseId}: decoded sector {c.SectorKey}, recipe {file.SectorKey}.");

        using var doc = JsonDocument.Parse(File.ReadAllText(manifestPath));
        int faceSize = doc.RootElement.GetProperty("background").GetProperty("faceSize").GetInt32();
        // Only the nebula face size is compared here; the size of the rest case's plane 0 is
        // checked later inside PostProcess.
        if (nebula.FaceSize != faceSize) throw new InvalidDataException($"{nebula.CaseId}: face {nebula.FaceSize}, speed data {faceSize}.");

        long gpu = GpuBytes(nebula, hy.SharesStars);
        // bytesOnly writes the byte figures and returns before any decoding or rendering.
        if (bytesOnly)
        {
            var (raw, packed) = StarPlaneBytes(speedPath, faceSize, hy.SharesStars);
            Directory.CreateDirectory(outDir);
            using var meta = File.Create(Path.Combine(outDir, $"hybrid-bytes-{file.SectorKey}-{hy.Name}.json"));
            // An encoder over all Unicode ranges writes the Cyrillic note as it is instead of
            // escaping it.
            using var j = new Utf8JsonWriter(meta, new JsonWriterOptions { Indented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.Create(System.Text.Unicode.UnicodeRanges.All) });
            j.WriteStartObject();
            j.WriteString("hybrid", hy.Name);
            j.WriteNumber("gpuBytes", gpu);
            j.WriteNumber("starPlaneRawBytes", raw);
            j.WriteNumber("starPlaneZlib1Bytes", packed);
            j.WriteString("starPlaneDownloadNote", "zlib уровня «быстро» по блокам 128 КиБ с мипами — приближение LZ4 ChunkBasedCompression");
            j.WriteEndObject();
            log.WriteLine(FormattableString.Invariant($"[speed-hybrid-check] {hy.Name}: звёздная плоскость {raw} Б, zlib-1 {packed} Б; видеокарта {gpu} Б"));
            return;
        }
        // PostProcess fills these. The JSON writer below reads mapsN, so its faceOrientation array
        // stays empty unless PostProcess has run first.
        var mapsN = Array.Empty<SkyFaceMap>();
        var mapsR = Array.Empty<SkyFaceMap>();
        // A given orientation maps each Unity face to the sky face of the same index with that one
        // transform and leaves the two numeric fields NaN; otherwise detection decides per face.
        SkyFaceMap[] Orientation(SkyDecodedCase c, SpectralSkyCube cube) => orientation is { } given
            ? Array.ConvertAll(new[] { 0, 1, 2, 3, 4, 5 }, u => new SkyFaceMap(u, u, given, double.NaN, double.NaN))
            : SkySpeedDecoded.DetectOrientation(c, cube);

        void PostProcess(SpectralSkyCube cube, float[][] decoded)
        {
            int n = cube.Size;
            mapsN = Orientation(nebula, cube);
            foreach (var m in mapsN)
            {
                // Decodes each nebula face straight into its sky-face slot, calling Compact after
                // every face.
                SkySpeedDecoded.DecodeUnityFace(nebula, m.UnityFace, m.Transform, n, decoded[m.SkyFace]);
                SkySpeedPackCheck.Compact();
            }
            if (rest is not null) mapsR = Orientation(rest, cube);
            for (int k = 0; k < decoded.Length; k++)
            {
                Func<int, int, float[]>? restRows = null;
                if (rest is not null)
                {
                    // Every sky face needs a rest mapping, and the star overwrite reads plane 0 of
                    // the rest case for the Unity face mapped onto that sky face.
                    var m = Array.Find(mapsR, x => x.SkyFace == k)!;
                    if (rest.Planes[0].DecodedFaceSize != n) throw new InvalidDataException($"{rest.CaseId}: rest colour plane must be {n}.");
                    string restPath = Path.Combine(rest.Dir, rest.Planes[0].Faces[m.UnityFace]);
                    int channels = rest.Planes[0].Channels;
                    // Transforms with the low bit clear are read from the file one row range at a
                    // time; the others load the whole oriented face once and slice strips out of
                    // it.
                    if ((m.Transform & 1) == 0)
                        restRows = (y0, h) => SkySpeedDecoded.ReadRowsOriented(restPath, n, channels, m.Transform, y0, y0 + h - 1);
                    else { var whole = SkySpeedDecoded.ReadPlaneFace(rest, 0, m.UnityFace, m.Transform); restRows = (y0, h) => whole.AsSpan(y0 * n * channels, h * n * channels).ToArray(); }
                }
                // Runs after all nebula faces are decoded, so only components 8 to 11 of that
                // decoded data are replaced.
                OverwriteStars(cube.Components[k], cube.Colour[k], n, restRows, decoded[k]);
                SkySpeedPackCheck.Compact();
            }
            log.WriteLine("[speed-hybrid-check] " + hy.Name + ": газ, пыль и пол — " + nebula.CaseId + (rest is not null ? ", Y долей звёзд — " + rest.CaseId : ""));
        }

        // Bundles the post-processing step and the extra JSON fields under the hybrid's name,
        // passed as the single case to RunCases.
        var pc = new SkyPackCheckCase(hy.Name, PostProcess, w =>
        {
            w.WriteString("hybrid", hy.Name);
            w.WriteString("nebulaSource", nebula.CaseId + " (газ p0, пыль p1, пол — G и B плоскости p3, делившей место с lnT)");
            w.WriteString("stars", hy.SharesStars ? "доли PackedRgba (доля, r/Y, b/Y, lnT) RGBA8 без сжатия, модель; Y — цвет покоя PackedRgba-bc после BC6H" : "RGBAHalf без сжатия (цвет RGB + Σ Y·lnT, как Rgba FullChannels), модель");
            w.WriteNumber("gpuBytes", gpu);
            w.WriteStartArray("faceOrientation");
            foreach (var m in mapsN) w.WriteStringValue($"{m.UnityFace}→{m.SkyFace} {SkySpeedDecoded.TransformName(m.Transform)}");
            w.WriteEndArray();
        });
        SkySpeedPackCheck.RunCases(file, manifestPath, speedPath, outDir, $"hybrid-check-{file.SectorKey}-{hy.Name}.json", width, height, vfov, speedSaturation, [pc], log);
    }

    /// <summary>
    /// Replaces the star components (8 to 11) of one face, strip by strip, with the ones a round trip through the
    /// packing gives back. <paramref name="restRows"/>, when given, supplies the rest-state colour rows that replace
    /// plane 0 of the PackedRgba encoding before decoding; without it the FullChannels round trip is used.
    /// </summary>
    internal static void OverwriteStars(float[] comp, float[] colour, int n, Func<int, int, float[]>? restRows, float[] dst)
    {
        // The face is handled in strips of StripRows(n) rows. Each strip's rest colour is packed
        // as a square of side round(sqrt(rows * n)), with the same pixel count as the strip: 64
        // rows of width 1024 give 256.
        int rows = SkySpeedDecoded.StripRows(n);
        int restSize = (int)Math.Round(Math.Sqrt((double)rows * n));
        // Scratch buffers reused for every strip: C floats per pixel for components and three for
        // rest colour.
        var strip = new float[rows * n * C];
        var rest = new float[rows * n * 3];
        for (int y0 = 0; y0 < n; y0 += rows)
        {
            Array.Copy(comp, y0 * n * C, strip, 0, strip.Length);
            Array.Copy(colour, y0 * n * 3, rest, 0, rest.Length);
            float[] got;
            if (restRows is null)
            {
                // FullChannels design: the strip is encoded and decoded in a single call.
                got = BraraRoPacking.RoundTripFace(strip, rest, restSize, BraraRoPackingVariant.FullChannels);
            }
            else
            {
                // PackedRgba design: encode, replace plane 0 with the supplied rest rows, then
                // decode, so the star data is rebuilt against the rest colour taken from the other
                // case.
                var planes = BraraRoPacking.EncodeFace(strip, rest, restSize, BraraRoPackingVariant.PackedRgba);
                var supplied = restRows(y0, rows);
                // Plane 0 must have exactly the supplied length, and the message assumes three
                // channels per pixel.
                if (supplied.Length != planes[0].Length) throw new InvalidDataException("Rest colour rows must be RGB.");
                Array.Copy(supplied, planes[0], supplied.Length);
                got = BraraRoPacking.DecodeFace(planes, restSize, BraraRoPackingVariant.PackedRgba);
                // Dropping these references before Compact lets the arrays be reclaimed within the
                // strip loop.
                planes = null!;
                supplied = null!;
                SkySpeedPackCheck.Compact();
            }
            // Only components 8 to 11 are copied into dst; every other entry keeps what the nebula
            // decode wrote.
            for (int t = 0; t < rows * n; t++)
                for (int k = 8; k <= 11; k++) dst[(y0 * n + t) * C + k] = got[t * C + k];
        }
    }

    /// <summary>
    /// Six faces of three BC6H planes: nebula planes 0 and 1 at their decoded sizes, plus one at
    /// full face size. Star storage comes on top: RGBA8 and BC6H at full size when stars are
    /// shared, one RGBA16F otherwise. The 6L keeps the sum in long.
    /// </summary>
    private static long GpuBytes(SkyDecodedCase nebula, bool shares)
    {
        int n = nebula.FaceSize;
        return 6L * (SkySpeedPack.FaceBytes(nebula.Planes[0].DecodedFaceSize, SkyGpuFormat.Bc6h) + SkySpeedPack.FaceBytes(nebula.Planes[1].DecodedFaceSize, SkyGpuFormat.Bc6h) + SkySpeedPack.FaceBytes(n, SkyGpuFormat.Bc6h))
            + 6L * (shares ? SkySpeedPack.FaceBytes(n, SkyGpuFormat.Rgba8) + SkySpeedPack.FaceBytes(n, SkyGpuFormat.Bc6h) : SkySpeedPack.FaceBytes(n, SkyGpuFormat.Rgba16F));
    }

    /// <summary>
    /// Size of each zlib block in StarPlaneBytes.
    /// </summary>
    private const int ChunkBytes = 128 * 1024;

    /// <summary>
    /// The star component planes of one design reduced to what needs downloading: each face streamed 128 KiB at a
    /// time through a fastest-level zlib, with every step of the plane's mip chain packed alongside, to set against
    /// the same volume raw.
    /// </summary>
    private static (long Raw, long Packed) StarPlaneBytes(string speedPath, int n, bool shares)
    {
        long raw = 0, packed = 0;
        var chunk = new MemoryStream(ChunkBytes);
        void Flush()
        {
            if (chunk.Length == 0) return;
            using var o = new MemoryStream();
            // leaveOpen keeps o usable after the zlib stream is disposed, which is when its last
            // compressed bytes reach o.
            using (var z = new System.IO.Compression.ZLibStream(o, System.IO.Compression.CompressionLevel.Fastest, true))
                z.Write(chunk.GetBuffer(), 0, (int)chunk.Length);
            // A block that grows under compression counts at its raw size, as if stored
            // uncompressed.
            packed += Math.Min(o.Length, chunk.Length);
            chunk.SetLength(0);
        }
        void Put(byte[] bytes)
        {
            raw += bytes.Length;
            for (int q = 0; q < bytes.Length; )
            {
                // Splits input across block boundaries: with 100 KiB already buffered, a 60 KiB
                // write fills the block with 28 KiB, flushes, then starts the next block with 32
                // KiB.
                int take = (int)Math.Min(bytes.Length - q, ChunkBytes - chunk.Length);
                chunk.Write(bytes, q, take);
                q += take;
                if (chunk.Length == ChunkBytes) Flush();
            }
        }
        for (int faceIndex = 0; faceIndex < 6; faceIndex++)
        {
            var comp = SkySpeedData.ReadSpeedFace(speedPath, faceIndex, n);
            var colour = SkySpeedData.RestColourFace(comp, n);
            // Keeps only the star plane of the encoding: index 1 for PackedRgba, index 2 for
            // FullChannels.
            var planes = shares ? BraraRoPacking.EncodeFace(comp, colour, n, BraraRoPackingVariant.PackedRgba)[1] : BraraRoPacking.EncodeFace(comp, colour, n, BraraRoPackingVariant.FullChannels)[2];
            comp = null!; colour = null!;
            // Counts every mip level from n down to 1 (n 4 gives levels 4, 2 and 1), each derived
            // from the previous, already quantised level.
            for (int size = n; ; size /= 2)
            {
                Put(shares ? Unorm8Bytes(planes) : HalfBytes(planes));
                if (size == 1) break;
                planes = Half2x2(planes, size, shares);
            }
        }
        // The final flush compresses the partly filled last block.
        Flush();
        return (raw, packed);
    }

    /// <summary>
    /// Builds the next mip of a 4-channel plane by averaging each 2x2 block, then rounds each value
    /// through Unorm8 or Half16 so the level carries stored precision.
    /// </summary>
    private static float[] Half2x2(float[] p, int s, bool unorm8)
    {
        int h = s / 2;
        var o = new float[h * h * 4];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < h; x++)
                for (int k = 0; k < 4; k++)
                {
                    float m = 0.25f * (p[(2 * y * s + 2 * x) * 4 + k] + p[(2 * y * s + 2 * x + 1) * 4 + k] + p[((2 * y + 1) * s + 2 * x) * 4 + k] + p[((2 * y + 1) * s + 2 * x + 1) * 4 + k]);
                    o[(y * h + x) * 4 + k] = unorm8 ? BraraRoPacking.Unorm8(m) : BraraRoPacking.Half16(m);
                }
        return o;
    }

    private static byte[] HalfBytes(float[] p)
    {
        var b = new byte[p.Length * 2];
        // Half bits are written little-endian, low byte first.
        for (int i = 0; i < p.Length; i++) { ushort h = BitConverter.HalfToUInt16Bits((Half)p[i]); b[2 * i] = (byte)h; b[2 * i + 1] = (byte)(h >> 8); }
        return b;
    }

    private static byte[] Unorm8Bytes(float[] p)
    {
        var b = new byte[p.Length];
        // Clamps to [0, 1] and rounds the value scaled by 255 with Math.Round's default to-even
        // rule: 0.5 gives 127.5, stored as 128.
        for (int i = 0; i < p.Length; i++) b[i] = (byte)Math.Round(Math.Clamp(p[i], 0f, 1f) * 255d);
        return b;
    }
}
