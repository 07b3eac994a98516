/*
 * Tests the bake tool's faster readers, each against an independent reference. The EXR test writes
 * random channels in both pixel types and checks that every ReadRows slice matches the same span
 * of a whole-file Read. The npy test builds files byte by byte with WriteNpy, so the reader is
 * checked against the format rather than against itself. The PNG tests decode the encoder's own
 * output, and also a stream whose row filters are applied by hand with Paeth and Chunk. NUnit runs
 * SetUp before each test and TearDown after it, so each test gets a fresh temporary directory.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using NUnit.Framework;
using ALRALOR.Shared.Sky.V5.Generation;
using ALRALOR.Tools.SkyBake;

namespace ALRALOR.Shared.Tests.Sky.V5.Bake
{
    using Math = System.Math;
    // The tool's speed work: ReadRows has to return exactly the rows the whole-file read
    // would have, and the sidecar reader and the PNG reader have to read back what was
    // written to disk in matching pixels.
    [TestFixture]
    public sealed class SkySpeedIoTests
    {
        string _root = "";

        [SetUp]
        public void Root()
        {
            // A new GUID per test keeps runs from sharing or colliding on a directory.
            _root = Path.Combine(Path.GetTempPath(), "u2-speedio-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(_root);
        }

        [TearDown]
        public void Remove()
        {
            if (Directory.Exists(_root))
                Directory.Delete(_root, true);
        }

        [Test]
        public void ExrReadRows_EqualsTheWholeFileRead_ForAnyRowRange()
        {
            var rng = new Random(11);
            // Three channels of 13 by 37 values stored row by row, so row y of a channel starts at
            // index y * 13. The fixed seed makes every run produce the same data.
            float[][] data = Enumerable
                .Range(0, 3)
                .Select(_ => Enumerable.Range(0, 13 * 37).Select(_ => (float)(rng.NextDouble() * 100 - 50)).ToArray())
                .ToArray();
            foreach (var type in new[] { ExrPixelType.Half, ExrPixelType.Float })
            {
                string path = Path.Combine(_root, type + ".exr");
                // The callback is handed a row index and fills one 13-wide buffer per channel from
                // that row's span.
                ExrFile.Write(path, 13, 37, new[] { "a", "b", "c" }, type, (y, rows) =>
                {
                    for (int c = 0; c < 3; c++)
                        Array.Copy(data[c], y * 13, rows[c], 0, 13);
                });
                var whole = ExrFile.Read(path);

                // Arbitrary ranges, the edges included, then ranges that fall outside the file.
                foreach (var (y0, count) in new[] { (5, 20), (30, 7), (16, 16), (0, 37) })
                {
                    var part = ExrFile.ReadRows(path, y0, count);
                    // The slice keeps the full width, and its height is the requested count.
                    Assert.That((part.Width, part.Height, part.PixelType), Is.EqualTo((13, count, type)));
                    Assert.That(part.Channels, Is.EqualTo(whole.Channels));
                    for (int c = 0; c < 3; c++)
                        Assert.That(part.Planes[c], Is.EqualTo(whole.Planes[c].Skip(y0 * 13).Take(count * 13).ToArray()),
                            $"{type} rows {y0}+{count} channel {c}");
                }

                // 30 + 8 = 38 rows, one past the 37 in the file.
                Assert.Throws<ArgumentOutOfRangeException>(() => ExrFile.ReadRows(path, 30, 8));
                Assert.Throws<ArgumentOutOfRangeException>(() => ExrFile.ReadRows(path, -1, 2));
            }
        }

        // Writes the files numpy.save writes, header and all, so the reader is told what an
        // .npy actually looks like instead of being agreed with itself. Format version 1.0.
        internal static void WriteNpy(string path, int[] shape, float[] values, string descr = "<f4", bool fortran = false)
        {
            string header = "{'descr': '" + descr + "', 'fortran_order': " +
                (fortran ? "True" : "False") + ", 'shape': (" + string.Join(", ", shape) + ", ), }";
            int pre = 10;
            // The preamble is 10 bytes: magic, version and the two-byte length. Padding the header
            // plus its newline to a multiple of 64 makes the data start aligned. For a
            // 70-character header, (10 + 70 + 1) % 64 = 17, so pad = 47 and the data starts at
            // byte 128. An exact multiple gets 64 spaces, not none.
            int pad = 64 - (pre + header.Length + 1) % 64;
            byte[] h = Encoding.ASCII.GetBytes(header + new string(' ', pad) + "\n");
            using var f = File.Create(path);
            f.Write(new byte[] { 0x93, (byte)'N', (byte)'U', (byte)'M', (byte)'P', (byte)'Y', 1, 0 });
            // BitConverter uses host byte order, so the length and the floats come out
            // little-endian only on little-endian hosts, which is what '<f4' declares.
            f.Write(BitConverter.GetBytes((ushort)h.Length));
            f.Write(h);
            foreach (float v in values)
                f.Write(BitConverter.GetBytes(v));
        }

        [Test]
        public void Npy_ReadsShapeAndOneSliceOfTheFirstAxis()
        {
            int[] shape = { 3, 2, 2, 5 };
            float[] values = Enumerable.Range(0, 60).Select(i => i * 0.5f).ToArray();
            string path = Path.Combine(_root, "a.npy");
            WriteNpy(path, shape, values);

            Assert.That(NpyFile.Shape(path), Is.EqualTo(shape));
            // Slice 1 of the first axis spans 2 * 2 * 5 = 20 values, elements 20 to 39.
            Assert.That(NpyFile.ReadSlice(path, 1), Is.EqualTo(values.Skip(20).Take(20).ToArray()));
            Assert.Throws<ArgumentOutOfRangeException>(() => NpyFile.ReadSlice(path, 3));

            // Only one layout is accepted: a silently mis-read buffer is the one failure
            // that would not be noticed.
            string big = Path.Combine(_root, "b.npy");
            // Only the header changes here; the bytes stay little-endian, so the reader must
            // reject the file from the header alone.
            WriteNpy(big, shape, values, descr: ">f4");
            Assert.Throws<InvalidDataException>(() => NpyFile.Shape(big), "only little-endian float32");
            string fortran = Path.Combine(_root, "f.npy");
            WriteNpy(fortran, shape, values, fortran: true);
            Assert.Throws<InvalidDataException>(() => NpyFile.Shape(fortran), "only C order");
        }

        [Test]
        public void Png_DecodesOwnEncoderOutput()
        {
            byte[] rgb = Enumerable.Range(0, 7 * 5 * 3).Select(i => (byte)(i * 37 % 256)).ToArray();
            // This is a round trip through the encoder and decoder with varied bytes, 7 pixels
            // wide and 5 high.
            byte[] png = SkyQuantizer.EncodePngRgb8(rgb, 7, 5);
            byte[] back = SkyPng.DecodeRgb8(png, out int bw, out int bh);
            Assert.That((bw, bh), Is.EqualTo((7, 5)));
            Assert.That(back, Is.EqualTo(rgb));
        }

        static byte Paeth(int a, int b, int c)
        {
            // The predictor is the neighbour nearest to a + b - c, with ties going to a, then b,
            // then c. For a=10, b=20, c=15: p=15, da=5, db=5, dc=0, so it returns 15.
            int p = a + b - c;
            int da = Math.Abs(p - a), db = Math.Abs(p - b), dc = Math.Abs(p - c);
            return (byte)(da <= db && da <= dc ? a : db <= dc ? b : c);
        }

        [Test]
        public void Png_UndoesAllFiveRowFilters()
        {
            // Each of the five filter types, cycled across rows, is applied by hand, so the
            // decoder has to undo every one of them to get the image back.
            int w = 6, h = 5;
            byte[] img = Enumerable.Range(0, w * h * 3).Select(i => (byte)((i * 91 + 13) % 256)).ToArray();
            using var raw = new MemoryStream();
            for (int y = 0; y < h; y++)
            {
                // With 5 rows, filters 0 to 4 are each used exactly once.
                int f = y % 5;
                raw.WriteByte((byte)f);
                for (int i = 0; i < w * 3; i++)
                {
                    byte raw1 = img[y * w * 3 + i];
                    // At 3 bytes per pixel, the left neighbour is 3 bytes back. Neighbours outside
                    // the image count as 0.
                    int left = i >= 3 ? img[y * w * 3 + i - 3] : 0;
                    int up = y > 0 ? img[(y - 1) * w * 3 + i] : 0;
                    int upLeft = i >= 3 && y > 0 ? img[(y - 1) * w * 3 + i - 3] : 0;
                    int predictor = f switch
                    {
                        0 => 0,
                        1 => left,
                        2 => up,
                        3 => (left + up) / 2,
                        _ => Paeth(left, up, upLeft),
                    };
                    // Masking wraps the difference mod 256. For example, 5 - 200 = -195 becomes
                    // 61.
                    raw.WriteByte((byte)((raw1 - predictor) & 255));
                }
            }
            using var compressed = new MemoryStream();
            // leaveOpen keeps the buffer usable after disposal flushes the zlib stream, and that
            // flush must happen before compressed.ToArray.
            using (var z = new ZLibStream(compressed, CompressionLevel.Optimal, true))
                z.Write(raw.ToArray());

            // A real file's signature and header from the encoder, then the hand-built IDAT.
            byte[] prototype = SkyQuantizer.EncodePngRgb8(new byte[w * h * 3], w, h);
            using var png = new MemoryStream();
            // 33 bytes is the 8-byte PNG signature plus the 25-byte IHDR chunk.
            png.Write(prototype, 0, 33);
            Chunk(png, "IDAT", compressed.ToArray());
            Chunk(png, "IEND", Array.Empty<byte>());
            Assert.That(SkyPng.DecodeRgb8(png.ToArray(), out _, out _), Is.EqualTo(img));
        }

        static void Chunk(Stream s, string type, byte[] data)
        {
            byte[] t = Encoding.ASCII.GetBytes(type);
            byte[] len = BitConverter.GetBytes(data.Length);
            // PNG chunk lengths are big-endian, so the reversal assumes a little-endian host.
            Array.Reverse(len);
            s.Write(len);
            s.Write(t);
            s.Write(data);
            s.Write(new byte[4]); // crc32, left as zeros
        }
    }
}
