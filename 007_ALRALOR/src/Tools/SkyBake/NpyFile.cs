/*
 * Reads numpy .npy float arrays. ReadHeader checks the magic and version and reads the header
 * length field, then pulls descr, fortran_order and shape out of the header text with regular
 * expressions. It refuses anything other than little-endian float32 in C order. Shape returns only
 * the dimensions. ReadSlice uses the data offset that ReadHeader reports to seek directly to one
 * slice of the first axis.
 */
using System.Buffers.Binary;
using System.Text;
using System.Text.RegularExpressions;

namespace ALRALOR.Tools.SkyBake;

/// <summary>
/// Reader of numpy .npy arrays (format 1.0 to 3.0). Only little-endian float32 in C order is accepted:
/// any other layout is an InvalidDataException rather than a mis-read buffer.
/// </summary>
public static class NpyFile
{
    /// <summary>
    /// The six bytes that start every .npy file. The version bytes follow.
    /// </summary>
    private static readonly byte[] Magic = { 0x93, (byte)'N', (byte)'U', (byte)'M', (byte)'P', (byte)'Y' };

    public static int[] Shape(string path)
    {
        using var stream = File.OpenRead(path);
        return ReadHeader(stream, path, out _);
    }

    /// <summary>Slice i of the first axis, as floats in C order.</summary>
    public static float[] ReadSlice(string path, int index)
    {
        using var stream = File.OpenRead(path);
        int[] shape = ReadHeader(stream, path, out long dataStart);
        // A 0-d array has shape "()", which parses to an empty array.
        if (shape.Length == 0) throw new InvalidDataException($"{path}: a 0-d array has no first axis.");
        if (index < 0 || index >= shape[0]) throw new ArgumentOutOfRangeException(nameof(index));
        // per is the number of values in one slice, computed as a long. For example, shape (6,
        // 512, 512, 3) gives 512 × 512 × 3 = 786432 values, or 3145728 bytes.
        long per = 1;
        for (int i = 1; i < shape.Length; i++) per *= shape[i];
        if (per > int.MaxValue / 4) throw new InvalidDataException($"{path}: slice too large.");
        // In C order the slices are contiguous, so slice 2 of that shape starts at dataStart + 2 ×
        // 3145728.
        stream.Position = dataStart + index * per * 4;
        var bytes = new byte[per * 4];
        stream.ReadExactly(bytes);
        var values = new float[per];
        for (int i = 0; i < per; i++) values[i] = BinaryPrimitives.ReadSingleLittleEndian(bytes.AsSpan(4 * i));
        return values;
    }

    private static int[] ReadHeader(Stream stream, string path, out long dataStart)
    {
        var pre = new byte[8];
        stream.ReadExactly(pre);
        if (!pre.AsSpan(0, 6).SequenceEqual(Magic)) throw new InvalidDataException($"{path}: not a .npy file.");
        // Byte 6 is the major version, and the minor version in byte 7 is not read. Version 1
        // stores the header length in 2 bytes, and versions 2 and 3 use 4.
        int major = pre[6];
        int length;
        if (major == 1)
        {
            var len = new byte[2];
            stream.ReadExactly(len);
            length = BinaryPrimitives.ReadUInt16LittleEndian(len);
        }
        else if (major == 2 || major == 3)
        {
            var len = new byte[4];
            stream.ReadExactly(len);
            length = (int)BinaryPrimitives.ReadUInt32LittleEndian(len);
        }
        else throw new InvalidDataException($"{path}: .npy version {major} is not read.");
        var text = new byte[length];
        stream.ReadExactly(text);
        // The data starts right after the header text, padding included, because the length field
        // covers that padding.
        dataStart = stream.Position;
        string header = Encoding.UTF8.GetString(text);
        // Only these three keys are read from the header text, and their order does not matter.
        Match descr = Regex.Match(header, @"'descr'\s*:\s*'([^']*)'");
        Match order = Regex.Match(header, @"'fortran_order'\s*:\s*(True|False)");
        Match shape = Regex.Match(header, @"'shape'\s*:\s*\(([^)]*)\)");
        if (!descr.Success || !order.Success || !shape.Success) throw new InvalidDataException($"{path}: .npy header is malformed.");
        if (descr.Groups[1].Value != "<f4") throw new InvalidDataException($"{path}: only little-endian float32 (<f4) is read, not {descr.Groups[1].Value}.");
        if (order.Groups[1].Value != "False") throw new InvalidDataException($"{path}: only C order is read.");
        // The shape "(5,)" gives [5], because the empty entry after the comma is removed, and "(2,
        // 3)" gives [2, 3].
        return shape.Groups[1].Value
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(s => int.Parse(s, System.Globalization.CultureInfo.InvariantCulture))
            .ToArray();
    }
}
