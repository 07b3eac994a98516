/*
 * Decodes a non-interlaced 8-bit RGB or RGBA PNG held in memory into packed bytes, rows top to
 * bottom. Decode8 walks the chunks, takes size and format from IHDR, and joins all IDAT payloads
 * into one zlib stream. It then inflates that stream and undoes each row's filter. DecodeRgb8 also
 * rejects RGBA.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace ALRALOR.Tools.SkyBake;

// PNG 8-bit RGB или RGBA без чересстрочности: минимальный декодер со снятием фильтров строк.
public static class SkyPng {
    public static byte[] DecodeRgb8(byte[] png, out int width, out int height) {
        var bytes = Decode8(png, out width, out height, out var channels);
        if (channels != 3) throw new InvalidDataException("PNG: RGB expected.");
        return bytes;
    }

    public static byte[] Decode8(byte[] png, out int width, out int height, out int channels) {
        if (png == null) throw new ArgumentNullException(nameof(png));
        channels = 0;
        byte[] signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
        if (png.Length < 8 || !png.AsSpan(0, 8).SequenceEqual(signature))
            throw new InvalidDataException("Not a PNG file.");
        width = height = 0;
        using var idat = new MemoryStream();
        var o = 8;
        // Each chunk is a big-endian length, a four-byte type, the data and a four-byte CRC; other
        // chunk types are skipped.
        while (o + 8 <= png.Length) {
            var length = Be(png, o);
            var type = System.Text.Encoding.ASCII.GetString(png, o + 4, 4);
            var d = o + 8;
            if (type == "IHDR") {
                width = Be(png, d);
                height = Be(png, d + 4);
                // IHDR bytes 8, 9 and 12 hold bit depth, colour type (2 for RGB, 6 for RGBA) and
                // interlace method.
                if (png[d + 8] != 8 || (png[d + 9] != 2 && png[d + 9] != 6) || png[d + 12] != 0)
                    throw new InvalidDataException("PNG: only 8-bit RGB or RGBA without interlace.");
                channels = png[d + 9] == 2 ? 3 : 4;
            } else if (type == "IDAT") {
                // IDAT payloads are joined because the compressed stream may be split across
                // several chunks.
                idat.Write(png, d, length);
            } else if (type == "IEND") {
                break;
            }
            o = d + length + 4;   // CRC не проверяется
        }
        if (width < 1 || height < 1) throw new InvalidDataException("PNG: no IHDR.");
        var bpp = channels;
        var rowLength = width * bpp;
        // Each inflated row starts with one filter byte, so a 3-pixel RGB row takes 9 + 1 = 10
        // bytes. ReadExactly throws if the stream holds fewer.
        var raw = new byte[(rowLength + 1) * height];
        idat.Position = 0;
        using (var z = new ZLibStream(idat, CompressionMode.Decompress))
            z.ReadExactly(raw, 0, raw.Length);
        // Снятие фильтров строк PNG.
        var rgb = new byte[rowLength * height];
        for (var y = 0; y < height; y++) {
            var filter = raw[y * (rowLength + 1)];
            var src = y * (rowLength + 1) + 1;
            var dst = y * rowLength;
            for (var x = 0; x < rowLength; x++) {
                // Neighbours come from output already reconstructed; missing ones (first pixel,
                // first row) count as 0. With 8-bit samples, the step back to the left pixel
                // equals the channel count.
                var left = x < bpp ? 0 : rgb[dst + x - bpp];
                var up = y > 0 ? rgb[dst - rowLength + x] : 0;
                var leftUp = x < bpp || y == 0 ? 0 : rgb[dst - rowLength + x - bpp];
                var prediction = filter switch {
                    0 => 0,
                    1 => left,
                    2 => up,
                    3 => (left + up) >> 1,
                    4 => Paeth(left, up, leftUp),
                    _ => throw new InvalidDataException($"PNG: unknown filter {filter}."),
                };
                // The byte cast wraps the sum modulo 256, as PNG filter arithmetic requires.
                rgb[dst + x] = (byte)(raw[src + x] + prediction);
            }
        }
        return rgb;
    }

    private static int Paeth(int a, int b, int c) {
        var p = a + b - c;
        var pa = Math.Abs(p - a);
        var pb = Math.Abs(p - b);
        var pc = Math.Abs(p - c);
        // Ties go to a, then b. Example: a = 10, b = 20, c = 15 gives p = 15 and distances 5, 5,
        // 0, so the result is c.
        return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
    }

    /// <summary>
    /// Reads a big-endian 32-bit integer.
    /// </summary>
    private static int Be(byte[] b, int o) => (b[o] << 24) | (b[o + 1] << 16) | (b[o + 2] << 8) | b[o + 3];
}
