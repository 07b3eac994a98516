/*
 * Writes and reads single-part scanline OpenEXR images whose channels all have one pixel type,
 * half or float, with ZIP or no compression. Write checks its arguments and writes the header. It
 * then reserves the block offset table and pulls rows from a callback, 16 lines per block. Blocks
 * are compressed in parallel batches but written in order, and the offset table is patched at the
 * end. On the read side, ReadLayout parses the header and offset table, and ReadRange decodes only
 * the blocks that cover the rows asked for. Read, ReadRows and ReadDownsampledLuminance are built
 * on those two.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;

namespace ALRALOR.Tools.SkyBake;

/// <summary>A decoded scanline OpenEXR image: one float plane per channel, in file (alphabetical) order.</summary>
public sealed class ExrImage
{
    /// <summary>
    /// Width and Height give the size of the planes. For an image from ReadRows, Height is the
    /// number of rows read, and row 0 is the first row asked for.
    /// </summary>
    public int Width { get; }
    public int Height { get; }
    public ExrPixelType PixelType { get; }
    public IReadOnlyList<string> Channels { get; }
    /// <summary>
    /// Planes[i] belongs to Channels[i] and is row-major, so sample (x, y) is at y * Width + x.
    /// </summary>
    public float[][] Planes { get; }

    /// <summary>
    /// The arrays are kept as passed, without copies or length checks, so they must already match
    /// width × height and the channel count.
    /// </summary>
    public ExrImage(int width, int height, ExrPixelType pixelType, IReadOnlyList<string> channels, float[][] planes)
    {
        Width = width;
        Height = height;
        PixelType = pixelType;
        Channels = channels;
        Planes = planes;
    }

    /// <summary>The plane of a channel by name.</summary>
    public float[] Plane(string name)
    {
        // Names are compared ordinally, so "r" does not match "R". With duplicate names, the first
        // match wins.
        for (int i = 0; i < Channels.Count; i++)
            if (string.Equals(Channels[i], name, StringComparison.Ordinal)) return Planes[i];
        // ReadDownsampledLuminance relies on this throw when R, G or B is absent.
        throw new KeyNotFoundException($"EXR channel '{name}' is not in the file.");
    }
}

/// <summary>
/// Scanline OpenEXR 2.0 with ZIP compression (16-line blocks, the last one partial), every channel
/// of one pixel type (half or float). Blocks that do not shrink are stored raw, as the format allows.
/// </summary>
public static class ExrFile
{
    /// <summary>
    /// The OpenEXR magic number every file starts with. ReadLayout rejects any file that lacks it.
    /// </summary>
    private const int Magic = 20000630;
    /// <summary>
    /// ZIP blocks hold 16 scanlines. Files with no compression hold one scanline per block, and
    /// ReadLayout and ReadRange switch on that.
    /// </summary>
    private const int LinesPerBlock = 16;
    /// <summary>
    /// Compression code 3 is ZIP in the OpenEXR header's compression attribute.
    /// </summary>
    private const byte ZipCompression = 3;

    /// <summary>The value a float becomes in the file: rounded to half (saturating at ±65504) or kept.</summary>
    public static float Stored(float value, ExrPixelType type)
    {
        // Float samples are written unchanged, so no rounding applies.
        if (type == ExrPixelType.Float) return value;
        if (float.IsNaN(value)) return value;
        // Uses the same clamp and Half cast as Write. For example, 70000 becomes 65504 instead of
        // half infinity, so a caller can predict the value read back.
        float clamped = Math.Clamp(value, -65504f, 65504f);
        return (float)(Half)clamped;
    }

    /// <summary>
    /// Writes a width × height image; <paramref name="fill"/> fills one row of every channel per call,
    /// top row first. Channels must be given in ordinal (file) order; NaN values are refused.
    /// </summary>
    public static void Write(string path, int width, int height, string[] channels, ExrPixelType type, Action<int, float[][]> fill)
    {
        ArgumentNullException.ThrowIfNull(path);
        ArgumentNullException.ThrowIfNull(channels);
        ArgumentNullException.ThrowIfNull(fill);
        // An image needs at least one row and one column. The data window max is width − 1 and
        // height − 1, so zero would give an empty or inverted box.
        if (width < 1) throw new ArgumentOutOfRangeException(nameof(width));
        if (height < 1) throw new ArgumentOutOfRangeException(nameof(height));
        if (channels.Length == 0) throw new ArgumentException("At least one channel is required.", nameof(channels));
        if (type != ExrPixelType.Half && type != ExrPixelType.Float) throw new ArgumentOutOfRangeException(nameof(type));
        for (int i = 0; i < channels.Length; i++)
        {
            if (string.IsNullOrEmpty(channels[i])) throw new ArgumentException("Empty channel name.", nameof(channels));
            // The order must be strictly increasing and ordinal, which rejects both misordered and
            // duplicate names. For example, {"B","G","R"} passes, while {"R","G","B"} and
            // {"G","G"} throw.
            if (i > 0 && string.CompareOrdinal(channels[i - 1], channels[i]) >= 0)
                throw new ArgumentException("EXR channels must be sorted and unique: the file stores them alphabetically.", nameof(channels));
        }

        // For example, width 4 with three half channels gives 4 × 3 × 2 = 24 bytes per scanline.
        // Height 40 gives (40 + 15) / 16 = 3 blocks holding 16, 16 and 8 lines.
        int bytesPerSample = type == ExrPixelType.Half ? 2 : 4;
        int lineBytes = width * channels.Length * bytesPerSample;
        int blocks = (height + LinesPerBlock - 1) / LinesPerBlock;
        string? dir = Path.GetDirectoryName(Path.GetFullPath(path));
        // Creates missing parent folders so that a path into a new output directory still opens.
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

        using var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20);
        using var writer = new BinaryWriter(stream);
        WriteHeader(writer, width, height, channels, type);
        // The offset table comes right after the header and holds one 8-byte slot per block. Zeros
        // are written here now and overwritten once every block's position is known.
        long tableAt = stream.Position;
        var offsets = new long[blocks];
        for (int b = 0; b < blocks; b++) writer.Write(0L);

        // One row buffer per channel is reused for every scanline, so fill must write its values
        // into the arrays it is given.
        var rows = new float[channels.Length][];
        for (int c = 0; c < channels.Length; c++) rows[c] = new float[width];
        // Blocks are filled in order and compressed a batch at a time on the thread pool.
        const int Batch = 32;
        // At most 32 blocks are held in memory at a time, in both raw and compressed form.
        var raw = new byte[Batch][];
        var packed = new byte[Batch][];
        for (int first = 0; first < blocks; first += Batch)
        {
            int count = Math.Min(Batch, blocks - first);
            for (int k = 0; k < count; k++)
            {
                int y0 = (first + k) * LinesPerBlock;
                // Only the last block can be short. With height 40, block 2 starts at y0 = 32 and
                // takes 40 − 32 = 8 lines.
                int lines = Math.Min(LinesPerBlock, height - y0);
                var data = new byte[lines * lineBytes];
                for (int l = 0; l < lines; l++)
                {
                    int y = y0 + l;
                    // Clearing first means any sample fill leaves unset is 0, not the value left
                    // over from the previous row.
                    for (int c = 0; c < channels.Length; c++) Array.Clear(rows[c]);
                    fill(y, rows);
                    // Within a scanline, all of channel 0's samples come first, then all of
                    // channel 1's, and so on. ReadRange reads them back in the same order.
                    int o = l * lineBytes;
                    for (int c = 0; c < channels.Length; c++)
                    {
                        float[] row = rows[c];
                        for (int x = 0; x < width; x++)
                        {
                            float v = row[x];
                            if (float.IsNaN(v))
                                throw new ArgumentException($"EXR value is NaN: channel '{channels[c]}', row {y}, column {x}.");
                            if (type == ExrPixelType.Half)
                            {
                                // Values beyond ±65504 saturate, as in Stored, and do not become
                                // half infinity.
                                BinaryPrimitives.WriteHalfLittleEndian(data.AsSpan(o), (Half)Math.Clamp(v, -65504f, 65504f));
                                o += 2;
                            }
                            else
                            {
                                BinaryPrimitives.WriteSingleLittleEndian(data.AsSpan(o), v);
                                o += 4;
                            }
                        }
                    }
                }
                raw[k] = data;
            }
            // Each task writes only its own packed slot, so the tasks share nothing. Compression
            // is the only parallel step, and filling and writing stay sequential.
            Parallel.For(0, count, k => packed[k] = Compress(raw[k]));
            for (int k = 0; k < count; k++)
            {
                // Each chunk is its first scanline's y (the data window starts at 0), its byte
                // count, then its bytes. The chunk's position goes into the offset table.
                offsets[first + k] = stream.Position;
                // Raw bytes are kept unless compression makes the block strictly smaller. A reader
                // tells the two apart by whether the size equals the raw size, which Decompress
                // relies on.
                byte[] chunk = packed[k].Length < raw[k].Length ? packed[k] : raw[k];
                writer.Write((first + k) * LinesPerBlock);
                writer.Write(chunk.Length);
                writer.Write(chunk);
                // Drops references so the batch's buffers can be collected before the next batch
                // is filled.
                raw[k] = null!;
                packed[k] = null!;
            }
        }
        // Goes back to the reserved table and writes the real offsets in block order.
        stream.Position = tableAt;
        foreach (long offset in offsets) writer.Write(offset);
    }

    private static void WriteHeader(BinaryWriter w, int width, int height, string[] channels, ExrPixelType type)
    {
        // Version 2 with no flag bits marks a single-part scanline file, which is what ReadLayout
        // accepts.
        w.Write(Magic);
        w.Write(2);
        // The chlist value has, for each channel: the name and a NUL, the pixel type as an int (1
        // half, 2 float), an int of 0 for pLinear and the reserved bytes, then x and y sampling of
        // 1. A single NUL ends the list.
        var list = new MemoryStream();
        using (var lw = new BinaryWriter(list, Encoding.ASCII, leaveOpen: true))
        {
            foreach (string name in channels)
            {
                lw.Write(Encoding.ASCII.GetBytes(name));
                lw.Write((byte)0);
                lw.Write(type == ExrPixelType.Half ? 1 : 2);
                lw.Write(0);
                lw.Write(1);
                lw.Write(1);
            }
            lw.Write((byte)0);
        }
        // These are OpenEXR's required header attributes, written in alphabetical order.
        Attribute(w, "channels", "chlist", list.ToArray());
        Attribute(w, "compression", "compression", new[] { ZipCompression });
        Attribute(w, "dataWindow", "box2i", Box(0, 0, width - 1, height - 1));
        Attribute(w, "displayWindow", "box2i", Box(0, 0, width - 1, height - 1));
        // Line order 0 means increasing y, which matches top-first filling.
        Attribute(w, "lineOrder", "lineOrder", new byte[] { 0 });
        Attribute(w, "pixelAspectRatio", "float", BitConverter.GetBytes(1f));
        Attribute(w, "screenWindowCenter", "v2f", new byte[8]);
        Attribute(w, "screenWindowWidth", "float", BitConverter.GetBytes(1f));
        // An empty attribute name, a single NUL, ends the header. ReadLayout stops at the same
        // point.
        w.Write((byte)0);
    }

    /// <summary>
    /// Box2i holds xMin, yMin, xMax and yMax as little-endian ints. The max values are inclusive,
    /// which is why callers pass width − 1 and height − 1.
    /// </summary>
    private static byte[] Box(int x0, int y0, int x1, int y1)
    {
        var b = new byte[16];
        BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(0), x0);
        BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(4), y0);
        BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(8), x1);
        BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(12), y1);
        return b;
    }

    /// <summary>
    /// Each attribute is its name and a NUL, its type and a NUL, an int byte count, then the value.
    /// </summary>
    private static void Attribute(BinaryWriter w, string name, string type, byte[] value)
    {
        w.Write(Encoding.ASCII.GetBytes(name));
        w.Write((byte)0);
        w.Write(Encoding.ASCII.GetBytes(type));
        w.Write((byte)0);
        w.Write(value.Length);
        w.Write(value);
    }

    /// <summary>The EXR ZIP transform: bytes split into even and odd halves, delta-coded, then zlib.</summary>
    private static byte[] Compress(byte[] raw)
    {
        // Every byte at an even index goes to the first half and every odd one to the second. For
        // example, [a0,a1,a2,a3,a4] becomes [a0,a2,a4,a1,a3], and t2 starts at (5 + 1) / 2 = 3.
        int n = raw.Length;
        var tmp = new byte[n];
        int t1 = 0, t2 = (n + 1) / 2;
        for (int i = 0; i < n;)
        {
            tmp[t1++] = raw[i++];
            if (i < n) tmp[t2++] = raw[i++];
        }
        int p = tmp.Length > 0 ? tmp[0] : 0;
        // Each byte after the first is replaced by its difference from the previous original byte,
        // plus 128. The +256 keeps d non-negative before the byte cast takes the low 8 bits. For
        // example, 10 followed by 12 gives 12 − 10 + 128 = 130.
        for (int i = 1; i < n; i++)
        {
            int d = tmp[i] - p + (128 + 256);
            p = tmp[i];
            tmp[i] = (byte)d;
        }
        var output = new MemoryStream(n / 2 + 64);
        // The zlib stream must be disposed before ToArray so its last block is flushed. leaveOpen
        // keeps the output stream usable after that.
        using (var z = new ZLibStream(output, CompressionLevel.Optimal, leaveOpen: true)) z.Write(tmp, 0, n);
        return output.ToArray();
    }

    private static byte[] Decompress(byte[] packed, int rawSize)
    {
        // A chunk as long as its raw size was stored uncompressed by Write's rule. It is returned
        // as is, without a copy.
        if (packed.Length == rawSize) return packed;
        var tmp = new byte[rawSize];
        using (var z = new ZLibStream(new MemoryStream(packed), CompressionMode.Decompress))
        {
            int read = 0;
            // Read can return fewer bytes than asked for, so this loops until the block is full. A
            // zero read means the stream ran out too early.
            while (read < rawSize)
            {
                int r = z.Read(tmp, read, rawSize - read);
                if (r == 0) throw new InvalidDataException("EXR block is shorter than its lines.");
                read += r;
            }
        }
        // Undoes the delta as a running sum minus 128. For example, 10 and 130 give back 10 + 130
        // − 128 = 12.
        for (int i = 1; i < rawSize; i++) tmp[i] = (byte)(tmp[i - 1] + tmp[i] - 128);
        var raw = new byte[rawSize];
        // Re-interleaves the two halves in the reverse of Compress's split.
        int t1 = 0, t2 = (rawSize + 1) / 2;
        for (int i = 0; i < rawSize;)
        {
            raw[i++] = tmp[t1++];
            if (i < rawSize) raw[i++] = tmp[t2++];
        }
        return raw;
    }

    private sealed class Layout
    {
        /// <summary>
        /// YMin is the data window's top. Subtracting it from a chunk's stored y gives a row index
        /// starting at 0.
        /// </summary>
        public int Width, Height, YMin;
        public ExrPixelType Type;
        public string[] Channels = Array.Empty<string>();
        public long[] Offsets = Array.Empty<long>();
        /// <summary>
        /// Only 0 (none) and ZipCompression pass ReadLayout.
        /// </summary>
        public byte Compression;
    }

    private static Layout ReadLayout(BinaryReader r, string path)
    {
        if (r.ReadInt32() != Magic) throw new InvalidDataException($"{path}: not an OpenEXR file.");
        int version = r.ReadInt32();
        // The low byte must be 2 and the tiled bit 0x200 must be clear.
        if ((version & 0xFF) != 2 || (version & 0x200) != 0) throw new InvalidDataException($"{path}: only scanline OpenEXR 2 is read.");
        var layout = new Layout();
        var types = new List<int>();
        var names = new List<string>();
        bool window = false;
        while (true)
        {
            string name = ReadString(r);
            // The empty name is the NUL that ends the header.
            if (name.Length == 0) break;
            string type = ReadString(r);
            int size = r.ReadInt32();
            // Every attribute's bytes are consumed, including those not looked at below, so the
            // next name starts in the right place.
            byte[] value = r.ReadBytes(size);
            if (name == "channels")
            {
                int o = 0;
                // Each entry is a NUL-terminated name followed by 16 bytes: the pixel type at o,
                // pLinear and the reserved bytes at o + 4, then x and y sampling at o + 8 and o +
                // 12. A NUL where a name would start ends the list.
                while (o < value.Length && value[o] != 0)
                {
                    int end = Array.IndexOf(value, (byte)0, o);
                    names.Add(Encoding.ASCII.GetString(value, o, end - o));
                    o = end + 1;
                    types.Add(BinaryPrimitives.ReadInt32LittleEndian(value.AsSpan(o)));
                    int xs = BinaryPrimitives.ReadInt32LittleEndian(value.AsSpan(o + 8));
                    int ys = BinaryPrimitives.ReadInt32LittleEndian(value.AsSpan(o + 12));
                    if (xs != 1 || ys != 1) throw new InvalidDataException($"{path}: subsampled channels are not read.");
                    o += 16;
                }
            }
            else if (name == "compression") layout.Compression = value[0];
            else if (name == "dataWindow")
            {
                int x0 = BinaryPrimitives.ReadInt32LittleEndian(value.AsSpan(0));
                int y0 = BinaryPrimitives.ReadInt32LittleEndian(value.AsSpan(4));
                int x1 = BinaryPrimitives.ReadInt32LittleEndian(value.AsSpan(8));
                int y1 = BinaryPrimitives.ReadInt32LittleEndian(value.AsSpan(12));
                // The bounds are inclusive, so x0 = 0 and x1 = 1023 give a width of 1024.
                layout.Width = x1 - x0 + 1;
                layout.Height = y1 - y0 + 1;
                layout.YMin = y0;
                window = true;
            }
        }
        if (!window || names.Count == 0) throw new InvalidDataException($"{path}: header lacks channels or data window.");
        // Only files with one pixel type for every channel are read, because ReadRange decodes
        // every sample at the same width.
        if (types.Any(t => t != types[0]) || (types[0] != 1 && types[0] != 2))
            throw new InvalidDataException($"{path}: every channel must be half or every channel float.");
        if (layout.Compression != ZipCompression && layout.Compression != 0)
            throw new InvalidDataException($"{path}: compression {layout.Compression} is not read (ZIP or none only).");
        layout.Type = types[0] == 1 ? ExrPixelType.Half : ExrPixelType.Float;
        layout.Channels = names.ToArray();
        // For example, height 40 needs 3 offsets with ZIP but 40 without compression, since each
        // uncompressed block holds one line.
        int perBlock = layout.Compression == 0 ? 1 : LinesPerBlock;
        int blocks = (layout.Height + perBlock - 1) / perBlock;
        layout.Offsets = new long[blocks];
        // The offset table comes right after the header's closing NUL, so the reader is already
        // positioned on it.
        for (int b = 0; b < blocks; b++) layout.Offsets[b] = r.ReadInt64();
        return layout;
    }

    /// <summary>
    /// Reads bytes up to a NUL and widens each one to a char. Running out of stream ends the read
    /// with BinaryReader's end-of-stream exception.
    /// </summary>
    private static string ReadString(BinaryReader r)
    {
        var sb = new StringBuilder();
        byte b;
        while ((b = r.ReadByte()) != 0) sb.Append((char)b);
        return sb.ToString();
    }

    public static ExrImage Read(string path)
    {
        using var stream = File.OpenRead(path);
        using var r = new BinaryReader(stream);
        Layout layout = ReadLayout(r, path);
        // Reads every row through the same path as ReadRows.
        return ReadRange(stream, r, layout, path, 0, layout.Height);
    }

    /// <summary>Rows y0 .. y0 + count − 1 of the file, decoding only the blocks that hold them.</summary>
    public static ExrImage ReadRows(string path, int y0, int count)
    {
        using var stream = File.OpenRead(path);
        using var r = new BinaryReader(stream);
        Layout layout = ReadLayout(r, path);
        // For example, on a 100-row image, y0 = 90 with count 10 passes, while count 11 or count 0
        // throws.
        if (y0 < 0 || count < 1 || y0 + count > layout.Height)
            throw new ArgumentOutOfRangeException(nameof(y0), $"Rows {y0}+{count} are outside the {layout.Height}-row image.");
        return ReadRange(stream, r, layout, path, y0, count);
    }

    private static ExrImage ReadRange(Stream stream, BinaryReader r, Layout layout, string path, int y0, int count)
    {
        int w = layout.Width, nc = layout.Channels.Length;
        int bps = layout.Type == ExrPixelType.Half ? 2 : 4;
        int lineBytes = w * nc * bps;
        int perBlock = layout.Compression == 0 ? 1 : LinesPerBlock;
        var planes = new float[nc][];
        for (int c = 0; c < nc; c++) planes[c] = new float[w * count];
        // Decodes only the blocks that hold the rows. With ZIP, y0 = 10 and count 10 gives blocks
        // 10 / 16 = 0 through 19 / 16 = 1.
        for (int b = y0 / perBlock; b <= (y0 + count - 1) / perBlock; b++)
        {
            stream.Position = layout.Offsets[b];
            // The block's first row comes from the y stored in the chunk, not from the block
            // index.
            int first = r.ReadInt32() - layout.YMin;
            int size = r.ReadInt32();
            // The last block can be short. With height 40, a block starting at row 32 has 8 lines.
            int lines = Math.Min(perBlock, layout.Height - first);
            byte[] data = Decompress(r.ReadBytes(size), lines * lineBytes);
            for (int l = 0; l < lines; l++)
            {
                int y = first + l;
                // Rows of a decoded block that fall outside the range are skipped, so blocks at
                // the edges add only their overlap.
                if (y < y0 || y >= y0 + count) continue;
                int o = l * lineBytes;
                // Rows are written relative to y0, so the first row asked for lands at plane row
                // 0.
                int dst = (y - y0) * w;
                for (int c = 0; c < nc; c++)
                {
                    float[] plane = planes[c];
                    for (int x = 0; x < w; x++)
                    {
                        plane[dst + x] = bps == 2
                            ? (float)BinaryPrimitives.ReadHalfLittleEndian(data.AsSpan(o))
                            : BinaryPrimitives.ReadSingleLittleEndian(data.AsSpan(o));
                        o += bps;
                    }
                }
            }
        }
        // The image's height is count, not the file's height.
        return new ExrImage(w, count, layout.Type, layout.Channels, planes);
    }

    /// <summary>
    /// Rec.709 luminance of the R, G, B channels averaged over factor × factor blocks, read a band of
    /// rows at a time; the output is (width / factor) × (height / factor).
    /// </summary>
    public static double[] ReadDownsampledLuminance(string path, int factor, out int width, out int height)
    {
        if (factor < 1) throw new ArgumentOutOfRangeException(nameof(factor));
        using var stream = File.OpenRead(path);
        using var r = new BinaryReader(stream);
        Layout layout = ReadLayout(r, path);
        // Integer division drops leftover rows and columns. For example, 1025 × 513 with factor 4
        // gives 256 × 128, and the last column and row are not read.
        width = layout.Width / factor;
        height = layout.Height / factor;
        var result = new double[width * height];
        for (int by = 0; by < height; by++)
        {
            // Each output row reads a band of factor file rows, so only that band is held in
            // memory.
            ExrImage band = ReadRange(stream, r, layout, path, by * factor, factor);
            float[] red = band.Plane("R"), green = band.Plane("G"), blue = band.Plane("B");
            for (int bx = 0; bx < width; bx++)
            {
                double sum = 0;
                for (int y = 0; y < factor; y++)
                    for (int x = 0; x < factor; x++)
                    {
                        // The band's planes are the file's full width, so row y of the band starts
                        // at y * layout.Width.
                        int i = y * layout.Width + bx * factor + x;
                        // Rec.709 luminance weights applied to the stored linear R, G and B.
                        sum += 0.2126 * red[i] + 0.7152 * green[i] + 0.0722 * blue[i];
                    }
                // The block's mean luminance, so any factor keeps the same scale.
                result[by * width + bx] = sum / (factor * factor);
            }
        }
        return result;
    }
}
