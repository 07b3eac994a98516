/*
 * Turns float sRGB buffers in 0..1 into integer samples and writes them as PNG bytes. Values go
 * either to a 16-bit grid by rounding, or to an 8-bit grid dithered with a tileable blue-noise
 * tile. BlueNoise builds that tile from a seeded generator by repeated frequency-domain filtering
 * and rank remapping, and the default-seed tile is built once and cached. The PNG writers lay out
 * unfiltered scanlines, wrap them in a zlib stream with a deflate body and Adler-32 trailer, and
 * frame IHDR, IDAT and IEND chunks, each with its length and CRC.
 */
using System;
using System.IO;

namespace ALRALOR.Shared.Sky.V5.Generation
{
    using Math = System.Math;
    public static class SkyQuantizer
    {
        /// <summary>
        /// The tile size must stay a power of two, since BlueNoise rejects other sizes and the
        /// radix-2 FFT depends on it.
        /// </summary>
        public const int BlueNoiseSize = 128;
        public const ulong DefaultBlueNoiseSeed = 7UL;

        /// <summary>16-bit grid: x * 65535, round-half-to-even, saturate.</summary>
        public static ushort[] ToUInt16(float[] srgb)
        {
            if (srgb == null) throw new ArgumentNullException(nameof(srgb));
            var dst = new ushort[srgb.Length];
            for (int i = 0; i < srgb.Length; i++)
            {
                // Round-half-to-even: 0.5 scales to 32767.5, which rounds to 32768. The clamp then
                // maps anything below 0 to 0 and above 1 to 65535, so out-of-range input saturates
                // rather than wrapping.
                float r = MathF.Round(srgb[i] * 65535f, MidpointRounding.ToEven);
                dst[i] = (ushort)(r < 0f ? 0f : r > 65535f ? 65535f : r);
            }
            return dst;
        }

        /// <summary>
        /// Per-channel offsets into the blue-noise tile, so red, green and blue read different
        /// noise values at the same pixel; channel 0 is unshifted.
        /// </summary>
        static readonly int[,] ChannelShift = new int[,] { { 0, 0 }, { 37, 71 }, { 93, 19 } };
        static readonly object BlueNoiseLock = new object();
        /// <summary>
        /// Default-seed tile, built on first use under BlueNoiseLock and then shared by every call
        /// with the default seed; it is only read afterwards.
        /// </summary>
        static double[] _defaultBlueNoise;

        /// <summary>
        /// 8-bit grid: per-channel shifted 128x128 blue-noise tile, tileable,
        /// dither d over [0,1); out = clamp(floor(x*255+d)).
        /// </summary>
        public static byte[] ToUInt8BlueNoise(float[] srgb, int width, int height, ulong seed = DefaultBlueNoiseSeed)
        {
            if (srgb == null) throw new ArgumentNullException(nameof(srgb));
            if (srgb.Length != width * height * 3)
                throw new ArgumentException("Buffer size mismatch.", nameof(srgb));
            // Only the default seed is cached; any other seed rebuilds a 128x128 tile on every
            // call.
            var bn = seed == DefaultBlueNoiseSeed ? DefaultBlueNoise()
                : BlueNoise(BlueNoiseSize, seed);
            var dst = new byte[srgb.Length];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    for (int c = 0; c < 3; c++)
                    {
                        // Pixel coordinates wrap modulo the tile, then the channel shift is
                        // subtracted and wrapped again with Mod, which keeps the index
                        // non-negative: for coordinate 0 and shift 37, Mod(-37, 128) = 91.
                        int tx = Mod(y % BlueNoiseSize - ChannelShift[c, 0], BlueNoiseSize);
                        int ty = Mod(x % BlueNoiseSize - ChannelShift[c, 1], BlueNoiseSize);
                        int i = (y * width + x) * 3 + c;
                        double d = bn[tx * BlueNoiseSize + ty];
                        // Adding d before the floor spreads the rounding error: 0.5 scales to
                        // 127.5 and becomes 127 where d < 0.5 and 128 where d >= 0.5, so the local
                        // average stays near 127.5.
                        double q = Math.Floor(srgb[i] * 255f + d);
                        dst[i] = q < 0.0 ? (byte)0 : q > 255.0 ? (byte)255 : (byte)q;
                    }
            return dst;
        }

        /// <summary>
        /// Mathematical modulo for positive m; C# % keeps the dividend's sign, so the added m and
        /// second % fold negatives into [0, m).
        /// </summary>
        static int Mod(int a, int m) => (a % m + m) % m;

        static double[] DefaultBlueNoise()
        {
            lock (BlueNoiseLock)
                return _defaultBlueNoise ??= BlueNoise(BlueNoiseSize, DefaultBlueNoiseSeed);
        }

        /// <summary>
        /// Blue-noise tile, size*size values in (0,1) (mean 0.5), tileable:
        /// white noise filtered in the frequency domain with a clamped
        /// (radius/0.42)^3 mask and thresholded by rank, six passes.
        /// </summary>
        public static double[] BlueNoise(int size, ulong seed)
        {
            // The size must be a power of two of at least 2 because Fft1 is radix-2.
            if (size < 2 || (size & (size - 1)) != 0)
                throw new ArgumentOutOfRangeException(nameof(size), "Power of two expected.");
            var rs = new NumpyRandom(seed);
            int n = size * size;
            var x = new double[n];
            // Starts from white noise drawn in order from the seeded generator, so the same seed
            // and size give the same tile.
            for (int i = 0; i < n; i++) x[i] = rs.NextDouble();
            var freqMask = new double[n];
            for (int fx = 0; fx < size; fx++)
            {
                // FftFreq gives signed frequencies in cycles per sample: for size 128, index 64
                // maps to -0.5 and 127 to -1/128. The mask is (radius / 0.42)^3 clamped to 1, so
                // DC is removed, low frequencies are damped (radius 0.21 keeps 0.125) and radius
                // 0.42 or more passes whole.
                double fy = FftFreq(fx, size);
                for (int fz = 0; fz < size; fz++)
                {
                    double fzv = FftFreq(fz, size);
                    double v = Math.Sqrt(fzv * fzv + fy * fy) / 0.42;
                    v = v < 0 ? 0 : v > 1 ? 1 : v;
                    freqMask[fx * size + fz] = Math.Pow(v, 3);
                }
            }
            var spectrum = new double[n];
            var imag = new double[n];
            var order = new int[n];
            var keys = new double[n];
            for (int pass = 0; pass < 6; pass++)
            {
                double mean = 0.0;
                for (int i = 0; i < n; i++) mean += x[i];
                mean /= n;
                // Each pass high-pass filters the mean-free values, then replaces them by their
                // ranks, which restores the uniform distribution the filter distorted.
                for (int i = 0; i < n; i++) { spectrum[i] = x[i] - mean; imag[i] = 0.0; }
                Fft2(spectrum, imag, size, false);
                for (int i = 0; i < n; i++)
                {
                    spectrum[i] *= freqMask[i];
                    imag[i] *= freqMask[i];
                }
                Fft2(spectrum, imag, size, true);
                for (int i = 0; i < n; i++) { order[i] = i; keys[i] = spectrum[i]; }
                // Ties fall back to the index so the order is deterministic, since Array.Sort is
                // not stable.
                Array.Sort(order, (p, q) =>
                {
                    return keys[p] != keys[q] ? keys[p].CompareTo(keys[q]) : p.CompareTo(q);
                });
                for (int rank = 0; rank < n; rank++)
                    x[order[rank]] = (rank + 0.5) / n;
            }
            return x;
        }

        /// <summary>NumPy fftfreq for normalized (true 1/size) frequencies.</summary>
        static double FftFreq(int k, int n)
            => (k < (n - 1) / 2 + 1 ? k : k - n) * (1.0 / n);

        /// <summary>In-place 2-D FFT over a power-of-two square; inverse divides by N^2.</summary>
        static void Fft2(double[] re, double[] im, int size, bool inverse)
        {
            var lr = new double[size];
            var li = new double[size];
            for (int axis = 0; axis < 2; axis++)
                for (int a = 0; a < size; a++)
                {
                    for (int b = 0; b < size; b++)
                    {
                        // Axis 0 transforms each row and axis 1 each column, through the lr/li
                        // scratch line; the 2-D transform needs both passes.
                        int idx = axis == 0 ? a * size + b : b * size + a;
                        lr[b] = re[idx];
                        li[b] = im[idx];
                    }
                    Fft1(lr, li, inverse);
                    for (int b = 0; b < size; b++)
                    {
                        int idx = axis == 0 ? a * size + b : b * size + a;
                        re[idx] = lr[b];
                        im[idx] = li[b];
                    }
                }
            if (inverse)
            {
                // Only the inverse is scaled, by 1/size^2, so a forward then inverse transform
                // returns the input.
                double s = 1.0 / ((double)size * size);
                for (int i = 0; i < re.Length; i++) { re[i] *= s; im[i] *= s; }
            }
        }

        /// <summary>Radix-2 DIT FFT over a power-of-two in-place array pair.</summary>
        static void Fft1(double[] re, double[] im, bool inverse)
        {
            int n = re.Length;
            // Bit-reversal permutation: j tracks the bit-reversed value of i by a reversed
            // increment, and each pair is swapped once (only when i < j) to put inputs in
            // butterfly order.
            int j = 0;
            for (int i = 1; i < n; i++)
            {
                int bit = n >> 1;
                while ((j & bit) != 0) { j ^= bit; bit >>= 1; }
                j ^= bit;
                if (i < j) { (re[i], re[j]) = (re[j], re[i]); (im[i], im[j]) = (im[j], im[i]); }
            }
            for (int len = 2; len <= n; len <<= 1)
            {
                // Butterfly stages of doubling length; the twiddle angle is negative for the
                // forward transform and positive for the inverse, which is left unscaled here and
                // scaled in Fft2.
                double ang = (2 * Math.PI / len) * (inverse ? 1 : -1);
                for (int i = 0; i < n; i += len)
                {
                    for (int k = 0; k < len / 2; k++)
                    {
                        double wr = Math.Cos(ang * k), wi = Math.Sin(ang * k);
                        int ui = i + k, vi = i + k + len / 2;
                        double tr = re[vi] * wr - im[vi] * wi;
                        double ti = re[vi] * wi + im[vi] * wr;
                        re[vi] = re[ui] - tr; im[vi] = im[ui] - ti;
                        re[ui] += tr; im[ui] += ti;
                    }
                }
            }
        }
        /// <summary>16-bit RGB PNG.</summary>
        public static byte[] EncodePngRgb16(ushort[] rgb, int width, int height)
        {
            if (rgb == null || rgb.Length != width * height * 3)
                throw new ArgumentException("Buffer size mismatch.", nameof(rgb));
            // Each scanline is one filter byte then width*3 samples of two bytes: width 4 gives 1
            // + 24 = 25 bytes per row.
            int stride = 1 + width * 6;
            var raw = new byte[height * stride];
            int o = 0;
            for (int y = 0; y < height; y++)
            {
                raw[o++] = 0; // filter: none
                for (int i = 0; i < width * 3; i++)
                {
                    ushort v = rgb[y * width * 3 + i];
                    raw[o++] = (byte)(v >> 8); // PNG samples are big-endian
                    raw[o++] = (byte)(v & 0xFF);
                }
            }
            return EncodePng(raw, width, height, 16);
        }

        public static byte[] EncodePngRgb8(byte[] rgb, int width, int height)
        {
            if (rgb == null || rgb.Length != width * height * 3)
                throw new ArgumentException("Buffer size mismatch.", nameof(rgb));
            // Each scanline is a zero filter byte followed by the row's 3*width bytes copied
            // unchanged.
            int stride = 1 + width * 3;
            var raw = new byte[height * stride];
            for (int y = 0; y < height; y++)
            {
                raw[y * stride] = 0;
                Buffer.BlockCopy(rgb, y * width * 3, raw, y * stride + 1, width * 3);
            }
            return EncodePng(raw, width, height, 8);
        }

        /// <summary>8-bit RGBA PNG (colour type 6).</summary>
        public static byte[] EncodePngRgba8(byte[] rgba, int width, int height)
        {
            if (rgba == null || rgba.Length != width * height * 4)
                throw new ArgumentException("Buffer size mismatch.", nameof(rgba));
            int stride = 1 + width * 4;
            var raw = new byte[height * stride];
            for (int y = 0; y < height; y++)
            {
                raw[y * stride] = 0;
                Buffer.BlockCopy(rgba, y * width * 4, raw, y * stride + 1, width * 4);
            }
            return EncodePng(raw, width, height, 8, colorType: 6);
        }

        /// <summary>
        /// Minimal PNG writer. 16-bit samples are big-endian per PNG; 8-bit
        /// samples are byte-exact and take the same container.
        /// </summary>
        static byte[] EncodePng(byte[] raw, int width, int height, byte bitDepth, byte colorType = 2)
        {
            using var ms = new MemoryStream();
            // PNG signature, then the header chunk: width, height, bit depth and colour type, with
            // compression, filter and interlace bytes left 0.
            ms.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
            var ihdr = new byte[13];
            WriteBE(ihdr, 0, (uint)width);
            WriteBE(ihdr, 4, (uint)height);
            ihdr[8] = bitDepth; ihdr[9] = colorType; // colorType: 2 = RGB, 6 = RGBA
            WriteChunk(ms, "IHDR", ihdr);
            WriteChunk(ms, "IDAT", Zlib(raw));
            WriteChunk(ms, "IEND", Array.Empty<byte>());
            return ms.ToArray();
        }

        /// <summary>zlib stream wrapping the raw (filter-byte) scanlines.</summary>
        static byte[] Zlib(byte[] data)
        {
            using var ms = new MemoryStream();
            ms.WriteByte(0x78); ms.WriteByte(0x9C);
            // leaveOpen keeps ms usable after the deflate stream is disposed; that disposal, at
            // the end of the using block, flushes the final deflate block before the trailer is
            // appended.
            using (var ds = new System.IO.Compression.DeflateStream(ms,
                System.IO.Compression.CompressionLevel.Optimal, leaveOpen: true))
                ds.Write(data, 0, data.Length);
            // Adler-32 of the uncompressed scanlines, written big-endian after the deflate data as
            // zlib requires; a starts at 1 and both sums are kept modulo 65521.
            uint a = 1, b = 0;
            foreach (byte d in data) { a = (a + d) % 65521; b = (b + a) % 65521; }
            var ad = new byte[4];
            WriteBE(ad, 0, (b << 16) | a);
            ms.Write(ad, 0, 4);
            return ms.ToArray();
        }

        static void WriteChunk(Stream s, string type, byte[] data)
        {
            var len = new byte[4]; WriteBE(len, 0, (uint)data.Length);
            s.Write(len, 0, 4);
            // The CRC covers the chunk type and data but not the length, so both are assembled in
            // one buffer before hashing.
            var td = new byte[4 + data.Length];
            for (int i = 0; i < 4; i++) td[i] = (byte)type[i];
            Buffer.BlockCopy(data, 0, td, 4, data.Length);
            s.Write(td, 0, td.Length);
            var crc = new byte[4]; WriteBE(crc, 0, Crc32(td));
            s.Write(crc, 0, 4);
        }

        static void WriteBE(byte[] b, int o, uint v)
        {
            // Big-endian order: 0x12345678 becomes bytes 12 34 56 78.
            b[o] = (byte)(v >> 24); b[o + 1] = (byte)(v >> 16);
            b[o + 2] = (byte)(v >> 8); b[o + 3] = (byte)v;
        }

        static uint Crc32(byte[] data)
        {
            // Bitwise CRC-32 starting from all ones with a final inversion, taking each byte low
            // bit first.
            uint crc = 0xFFFFFFFF;
            foreach (byte b in data)
            {
                crc ^= b;
                for (int i = 0; i < 8; i++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
            }
            return ~crc;
        }
    }
}
