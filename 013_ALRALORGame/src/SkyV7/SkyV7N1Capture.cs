/*
 * Captures floating-point GPU images from a sky cubemap and diagnostic targets to disk, and
 * compares half-float pixel buffers. Every GPU path uses the same pattern: record or draw, request
 * an AsyncGPUReadback, poll it once per frame from a Unity coroutine, then write the floats with
 * WriteLinear. WriteLinear writes to a ".partial" file and renames it at the end, so a finished
 * name always holds a complete payload. TraceTile chains many such readbacks and ends with
 * ComposePair; per-file failures there are logged to text files in the output directory instead of
 * stopping the trace.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using UnityEngine;
using UnityEngine.Rendering;

namespace ALRALOR.Game.SkyV7 {
    public static class SkyV7N1Capture {
        /// <summary>
        /// Treats each 8 bytes as one RGBA half pixel, with four little-endian 2-byte channels, and
        /// counts pixels whose bytes differ anywhere. It also checks shape and finiteness, which is
        /// why the other comparison helpers call it first.
        /// </summary>
        public static long CountChangedHalfPixels(byte[] baseline, byte[] current) {
            if (baseline == null || current == null || baseline.Length != current.Length || baseline.Length % 8 != 0) {
                throw new ArgumentException("RGBAHalf comparison shape mismatch");
            }
            long changedPixels = 0L;
            for (int i = 0; i < baseline.Length; i += 8) {
                bool changed = false;
                for (int c = 0; c < 8; c += 2) {
                    int a = i + c, b = a + 1;
                    // The high byte of each half holds the exponent in bits 0x7C. All five
                    // exponent bits set means Inf or NaN, so the input is rejected instead of
                    // being compared.
                    if ((baseline[b] & 0x7C) == 0x7C || (current[b] & 0x7C) == 0x7C) {
                        throw new InvalidDataException("Nonfinite RGBAHalf pixel " + (i / 8));
                    }
                    // A pixel counts once no matter how many of its channels differ.
                    changed |= baseline[a] != current[a] || baseline[b] != current[b];
                }
                if (changed) changedPixels++;
            }
            return changedPixels;
        }

        /// <summary>
        /// Measures per-channel distance in half-float ULPs, after CountChangedHalfPixels has
        /// already thrown on bad shape or nonfinite input.
        /// </summary>
        public static HalfComparison CompareHalfUlp(byte[] baseline, byte[] current) {
            // Maps half bit patterns onto a monotonic integer line: positive values sit above
            // 0x8000 and negative ones below it, and +0 and -0 both map to 0x8000. For example,
            // 1.0 (0x3C00) against 0x3C01 gives a distance of 1, and 0x0001 against 0x8001 gives
            // 0x8001 - 0x7FFF = 2.
            int Ordered(int bits) { return (bits & 0x8000) == 0 ? 0x8000 + bits : 0x8000 - (bits & 0x7FFF); }
            long changed = CountChangedHalfPixels(baseline, current), beyond = 0L;
            int max = 0;
            for (int p = 0; p < baseline.Length; p += 8) {
                int pixelMax = 0;
                // Assembles each channel little-endian from its two bytes, then keeps the worst
                // channel distance of the pixel.
                for (int c = 0; c < 8; c += 2) pixelMax = Math.Max(pixelMax, Math.Abs(Ordered(baseline[p + c] | (baseline[p + c + 1] << 8)) - Ordered(current[p + c] | (current[p + c + 1] << 8))));
                max = Math.Max(max, pixelMax);
                // A pixel counts as beyond tolerance only when some channel is more than one ULP
                // away.
                if (pixelMax > 1) beyond++;
            }
            return new HalfComparison(baseline.Length / 8, changed, beyond, max);
        }

        /// <summary>
        /// Writes a delta stream: an 8-byte ASCII tag, an int32 pixel count, then one record per
        /// changed pixel holding an int32 index and the 8 bytes from current. No record count is
        /// stored, so it follows from the stream length: (length - 12) / 12.
        /// </summary>
        public static void WriteHalfChanges(byte[] baseline, byte[] current, Stream output) {
            // Called only for its validation. Its count is not needed, but it throws on mismatched
            // shape or nonfinite halves before anything is written.
            CountChangedHalfPixels(baseline, current);
            // leaveOpen keeps the caller's stream usable after the writer is disposed.
            using (var writer = new BinaryWriter(output, System.Text.Encoding.UTF8, leaveOpen: true)) {
                writer.Write(System.Text.Encoding.ASCII.GetBytes("U2KMDEL1"));
                writer.Write(baseline.Length / 8);
                for (int p = 0; p < baseline.Length; p += 8) {
                    bool changed = false;
                    for (int i = 0; i < 8; i++) changed |= baseline[p + i] != current[p + i];
                    if (!changed) continue;
                    writer.Write(p / 8);
                    writer.Write(current, p, 8);
                }
            }
        }

        /// <summary>
        /// Concatenates the layers returned by readLayer, in order, into one width*height*depth
        /// RGBA float array. Layers may differ in length as long as the total matches exactly; for
        /// example, 4x4x2 needs 128 floats, such as two layers of 64.
        /// </summary>
        public static float[] ReadVolumeLayers(int width, int height, int depth, int layerCount, Func<int, float[]> readLayer) {
            // checked makes an oversized volume throw OverflowException instead of allocating a
            // wrapped size.
            var result = new float[checked(width * height * depth * 4)];
            int offset = 0;
            for (int layer = 0; layer < layerCount; layer++) {
                var values = readLayer(layer);
                // Rejects a layer that would run past the end before Array.Copy can fail.
                if (values.Length > result.Length - offset) throw new IOException("Readback объёма больше ожидаемого");
                Array.Copy(values, 0, result, offset, values.Length);
                offset += values.Length;
            }
            // Catches too few layers or short layers after the loop.
            if (offset != result.Length) throw new IOException($"Неполный readback объёма: {offset}/{result.Length} float, layers={layerCount}, size={width}x{height}x{depth}");
            return result;
        }

        /// <summary>
        /// Writes RGBA floats as raw little-endian 32-bit values, gzip-compressed when the path
        /// ends in ".gz". Nonfinite data is still written in full, but under a ".invalid" name, and
        /// the call then throws.
        /// </summary>
        public static void WriteLinear(float[] values, int width, int height, string path) {
            if (width <= 0 || height <= 0 || values.Length != checked(width * height * 4)) throw new IOException("Неверный размер readback: " + path);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            // Refuses to overwrite either a good or an invalid earlier capture. CreateNew below
            // also throws if a ".partial" file is left over.
            if (File.Exists(path) || File.Exists(path + ".invalid")) throw new IOException("Capture уже существует: " + path);
            int firstBad = -1;
            // The nested usings dispose the writer and the gzip stream before the file, so the
            // gzip footer is flushed. The gzip stream leaves the file open for its own using to
            // close.
            using (var file = new FileStream(path + ".partial", FileMode.CreateNew, FileAccess.Write))
            using (var stream = path.EndsWith(".gz", StringComparison.Ordinal) ? new GZipStream(file, CompressionLevel.Fastest, true) : (Stream)file)
            using (var writer = new BinaryWriter(stream)) {
                for (int i = 0; i < values.Length; i++) {
                    // Only the first nonfinite index is kept, for the error message. Writing
                    // continues so the whole payload is preserved.
                    if (firstBad < 0 && (float.IsNaN(values[i]) || float.IsInfinity(values[i]))) firstBad = i;
                    writer.Write(values[i]);
                }
            }
            // Renaming happens only after every stream is closed, so the final name never points
            // at a half-written file.
            File.Move(path + ".partial", path + (firstBad < 0 ? "" : ".invalid"));
            // Turns the flat float index into pixel and channel. For width 1920, index 7683 is
            // pixel 1920, which gives (0,1), channel 3.
            if (firstBad >= 0) throw new IOException($"NaN/Inf: pixel=({(firstBad / 4) % width},{(firstBad / 4) / width}), channel={firstBad % 4}: {path}.invalid");
        }

        /// <summary>
        /// Coroutine that reads one cube face at one mip and writes it with WriteLinear.
        /// </summary>
        public static IEnumerator Face(RenderTexture cube, int face, int mip, string path) {
            // Mip size halves per level and is clamped to 1. For example, a 512 cube at mip 3
            // gives 64.
            int res = Mathf.Max(1, cube.width >> mip);
            // The face is passed as the z/slice origin with depth 1, and the data is converted to
            // 32-bit floats whatever the cube's own format is.
            var request = AsyncGPUReadback.Request(cube, mip, 0, res, 0, res, face, 1, UnityEngine.Experimental.Rendering.GraphicsFormat.R32G32B32A32_SFloat);
            while (!request.done) yield return null;
            // Throws, so a failed readback ends the enclosing coroutine chain.
            if (request.hasError) throw new IOException("Ошибка GPU readback: " + path);
            WriteLinear(request.GetData<float>().ToArray(), res, res, path);
        }

        /// <summary>
        /// Renders eight views of the cube through the N1View shader into a 1920x1080 half-float
        /// target and saves each as RGBA32F. Because this is an iterator, the shader check and
        /// allocations run only when the coroutine first advances.
        /// </summary>
        public static IEnumerator Frames(RenderTexture cube, string directory, string prefix = "frame", bool compress = false) {
            var shader = Shader.Find("Hidden/ALRALOR/SkyV7/N1View");
            if (shader == null || !shader.isSupported) throw new IOException("Шейдер камеры N1 недоступен");
            var mat = new Material(shader);
            var target = new RenderTexture(new RenderTextureDescriptor(1920, 1080) { graphicsFormat = UnityEngine.Experimental.Rendering.GraphicsFormat.R16G16B16A16_SFloat, depthBufferBits = 0, msaaSamples = 1, sRGB = false });
            var buffer = new CommandBuffer { name = "SkyV7 diagnostic frames" };
            // Six axis directions plus two extra diagonal directions. The file index i follows
            // this order.
            var axes = new[] { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back, new Vector3(1f, 1f, 1f).normalized, new Vector3(4000f, 0f, 16000f).normalized };
            try {
                if (!target.Create()) throw new IOException("Не удалось выделить цель камеры N1");
                mat.SetTexture("uCube", cube);
                for (int i = 0; i < axes.Length; i++) {
                    var forward = axes[i];
                    // Switches the reference vector when the view is nearly vertical, so the cross
                    // product below never collapses to zero length.
                    var reference = Math.Abs(Vector3.Dot(forward, Vector3.up)) > 0.99 ? Vector3.forward : Vector3.up;
                    var right = Vector3.Cross(reference, forward).normalized;
                    var up = Vector3.Cross(forward, right).normalized;
                    mat.SetVector("uForward", forward);
                    mat.SetVector("uRight", right);
                    mat.SetVector("uUp", up);
                    buffer.SetRenderTarget(target);
                    buffer.SetViewport(new Rect(0, 0, 1920, 1080));
                    // Draws three procedural vertices, which is enough for one full-screen
                    // triangle generated by the shader.
                    buffer.DrawProcedural(Matrix4x4.identity, mat, 0, MeshTopology.Triangles, 3);
                    Graphics.ExecuteCommandBuffer(buffer);
                    // The buffer is executed immediately and cleared, so it can be reused for the
                    // next direction without replaying earlier draws.
                    buffer.Clear();
                    var request = AsyncGPUReadback.Request(target, 0, UnityEngine.Experimental.Rendering.GraphicsFormat.R32G32B32A32_SFloat);
                    while (!request.done) yield return null;
                    if (request.hasError) throw new IOException("Ошибка чтения кадра " + i);
                    WriteLinear(request.GetData<float>().ToArray(), 1920, 1080, Path.Combine(directory, prefix + "-" + i + ".rgba32f" + (compress ? ".gz" : "")));
                }
            } finally {
                buffer.Dispose();
                target.Release();
                // Object.Destroy may not be called in edit mode, so editor runs use
                // DestroyImmediate instead.
                if (Application.isPlaying) {
                    UnityEngine.Object.Destroy(target);
                    UnityEngine.Object.Destroy(mat);
                } else {
                    UnityEngine.Object.DestroyImmediate(target);
                    UnityEngine.Object.DestroyImmediate(mat);
                }
            }
        }

        /// <summary>
        /// Writes the eight view frames, then every face of every mip. With 10 mips that is 8 + 60
        /// files.
        /// </summary>
        public static IEnumerator Complete(RenderTexture cube, string directory, string label = "full", bool compress = false) {
            // Yielding a nested IEnumerator lets Unity's coroutine runner finish it before
            // continuing. The "full" label keeps the plain "frame" prefix.
            yield return Frames(cube, directory, label == "full" ? "frame" : label + "-frame", compress);
            for (int mip = 0; mip < cube.mipmapCount; mip++) for (int face = 0; face < 6; face++) yield return Face(cube, face, mip, Path.Combine(directory, label + "-m" + mip + "-f" + face + ".rgba32f" + (compress ? ".gz" : "")));
        }

        /// <summary>
        /// Tab-separated event log. CreateNew refuses an existing file, and FileShare.Read lets
        /// other processes read it while it is open.
        /// </summary>
        public sealed class ProgressLog : IDisposable {
            private readonly StreamWriter writer;
            public ProgressLog(string path) {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
                writer = new StreamWriter(new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read));
                writer.WriteLine("event\titeration\tunityFrame\telapsedMs\tsnapshot");
            }
            public void Record(string name, int iteration, int unityFrame, double elapsedMs, string snapshot) {
                // Uses the invariant culture so elapsed times always use a dot decimal separator,
                // whatever the machine locale.
                writer.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0}\t{1}\t{2}\t{3:F2}\t{4}", name, iteration, unityFrame, elapsedMs, snapshot));
            }
            public void Dispose() { writer.Dispose(); }
        }

        /// <summary>
        /// WithinTolerance requires that no pixel is more than one ULP off and that at most one
        /// pixel in a thousand changed. With 1,000,000 pixels, up to 1000 changed pixels pass.
        /// </summary>
        public readonly struct HalfComparison { public readonly long Pixels, ChangedPixels, BeyondOne; public readonly int MaxUlp; public HalfComparison(long pixels, long changed, long beyond, int max) { Pixels = pixels; ChangedPixels = changed; BeyondOne = beyond; MaxUlp = max; } public bool WithinTolerance => BeyondOne == 0L && ChangedPixels * 1000L <= Pixels; }

        /// <summary>
        /// Renders the compose pass twice into fresh half-float targets in one command buffer,
        /// reads the same 128x128 tile from both, and reports any difference, nonfinite value or
        /// uncleared value between the two runs.
        /// </summary>
        public static IEnumerator ComposePair(SkyV7UnityBackend backend, string directory) {
            int size = backend.DiagnosticTarget.width, tile = backend.DiagnosticCompletedTile;
            int tilesPerEdge = size / 128;
            // Drops the face part of the tile index and keeps only the position within a face.
            // With size 512 there are 4 tiles per edge; tile 21 gives x = 128 and y = 128.
            int tileX = (tile % tilesPerEdge) * 128, tileY = ((tile % (tilesPerEdge * tilesPerEdge)) / tilesPerEdge) * 128;
            Directory.CreateDirectory(directory);
            var targets = new RenderTexture[2];
            var buffer = new CommandBuffer { name = "SkyV7 diagnostic COMPOSE pair" };
            var bytes = new byte[2][];
            try {
                for (int r = 0; r < 2; r++) {
                    targets[r] = new RenderTexture(new RenderTextureDescriptor(size, size) { graphicsFormat = UnityEngine.Experimental.Rendering.GraphicsFormat.R16G16B16A16_SFloat, depthBufferBits = 0, msaaSamples = 1 });
                    if (!targets[r].Create()) throw new IOException("Не удалось выделить COMPOSE trace target");
                    buffer.SetRenderTarget(targets[r]);
                    // Clears colour only, to -7, whose half bit pattern is 0xC700. Any channel
                    // still holding it after compose was never written. Alpha is cleared to 1, so
                    // only RGB can count as untouched.
                    buffer.ClearRenderTarget(false, true, new Color(-7f, -7f, -7f, 1f));
                    backend.RecordDiagnosticCompose(buffer, targets[r]);
                }
                // Both renders run in one submission, so the two results come from the same state.
                Graphics.ExecuteCommandBuffer(buffer);
                for (int r = 0; r < 2; r++) {
                    // Reads back in the target's native half format, so the bytes can be compared
                    // bit for bit.
                    var request = AsyncGPUReadback.Request(targets[r], 0, tileX, 128, tileY, 128, 0, 1, UnityEngine.Experimental.Rendering.GraphicsFormat.R16G16B16A16_SFloat);
                    while (!request.done) yield return null;
                    if (request.hasError) throw new IOException("Ошибка COMPOSE pair readback " + r);
                    bytes[r] = request.GetData<byte>().ToArray();
                    // The raw readbacks are saved before the size check, so they survive even if
                    // the check below throws.
                    File.WriteAllBytes(Path.Combine(directory, "compose-repeat-" + (r == 0 ? "a" : "b") + ".rgba16f"), bytes[r]);
                }
                // 128*128 pixels, 4 channels, 2 bytes each: 131072 bytes.
                const int expected = 128 * 128 * 4 * sizeof(ushort);
                int firstDifferent = -1, nonfinite = 0, untouched = 0;
                if (bytes[0].Length != expected || bytes[1].Length != expected) throw new IOException("Неверный размер COMPOSE pair");
                var diff = new byte[expected];
                var channelCounts = new int[4];
                for (int i = 0; i < expected; i++) {
                    diff[i] = (byte)(bytes[0][i] ^ bytes[1][i]);
                    if (firstDifferent < 0 && diff[i] != 0) firstDifferent = i;
                }
                // Counts differing channels by position within the pixel: 0 = R, 1 = G, 2 = B, 3 =
                // A.
                for (int i = 0; i < expected; i += 2) if (diff[i] != 0 || diff[i + 1] != 0) channelCounts[(i / 2) % 4]++;
                File.WriteAllBytes(Path.Combine(directory, "compose-repeat-xor.uint16"), diff);
                foreach (var pixelBytes in bytes)
                    for (int i = 0; i < pixelBytes.Length; i += 2) {
                        ushort value = BitConverter.ToUInt16(pixelBytes, i);
                        if ((value & 0x7C00) == 0x7C00) nonfinite++;
                        // Counts untouched channels across both readbacks, so one missed channel
                        // in each adds 2.
                        if (value == 0xC700) untouched++;
                    }
                File.WriteAllText(Path.Combine(directory, "compose-repeat.txt"), $"tile={tile}; format=RGBA16F; bytes={expected}; firstDifferentByte={firstDifferent}; nonfinite={nonfinite}; untouched={untouched}; differentRGBA={string.Join(",", channelCounts)}\n");
                // Problems are appended to errors.txt instead of thrown, so the trace still
                // completes.
                if (firstDifferent >= 0 || nonfinite > 0 || untouched > 0) File.AppendAllText(Path.Combine(directory, "errors.txt"), "COMPOSE pair: различие/NaN/Inf/незаписанный пиксель; см. compose-repeat.txt\n");
            } finally {
                buffer.Dispose();
                foreach (var target in targets) if (target != null) { target.Release(); UnityEngine.Object.Destroy(target); }
            }
        }

        private static void WriteTrace(float[] values, int width, int height, string path) {
            // Turns a WriteLinear failure into a log line. The message goes to nonfinite.txt when
            // a ".invalid" file exists for the path, otherwise to errors.txt.
            try { WriteLinear(values, width, height, path); }
            catch (IOException error) { File.AppendAllText(Path.Combine(Path.GetDirectoryName(path), File.Exists(path + ".invalid") ? "nonfinite.txt" : "errors.txt"), error.Message + "\n"); }
        }

        /// <summary>
        /// Reads one rectangle of a target slice to a file. A readback error is logged and the
        /// coroutine simply ends, so the caller's trace goes on.
        /// </summary>
        private static IEnumerator TraceRegion(RenderTexture target, int face, int x, int y, int width, int height, string path) {
            var request = AsyncGPUReadback.Request(target, 0, x, width, y, height, face, 1, UnityEngine.Experimental.Rendering.GraphicsFormat.R32G32B32A32_SFloat);
            while (!request.done) yield return null;
            if (request.hasError) { File.AppendAllText(Path.Combine(Path.GetDirectoryName(path), "errors.txt"), "Ошибка trace readback: " + path + "\n"); yield break; }
            WriteTrace(request.GetData<float>().ToArray(), width, height, path);
        }

        /// <summary>
        /// Dumps everything needed to trace one compose tile: the packed source probes, screen
        /// coordinates, compose and attenuation output at both y conventions, the shadow volume,
        /// and a repeat-compose comparison.
        /// </summary>
        public static IEnumerator TraceTile(SkyV7UnityBackend backend, int tile, string directory) {
            int size = backend.DiagnosticTarget.width, tilesPerEdge = size / 128;
            // tile counts whole faces first, then rows of tiles, then columns. With size 512, tile
            // 21 gives face 1, x = 128, y = 128.
            int face = tile / (tilesPerEdge * tilesPerEdge), x = (tile % tilesPerEdge) * 128, y = ((tile % (tilesPerEdge * tilesPerEdge)) / tilesPerEdge) * 128;
            Directory.CreateDirectory(directory);
            File.WriteAllText(Path.Combine(directory, "layout.txt"), $"size={size}; tile={tile}; face={face}; x={x}; y={y}; width={128}\n" + "packed: 256x128 RGBA32F; left half=uint low16, right half=uint high16; reconstruct each uint4 before half decode\n" + "compose/att/coords: 128x128 RGBA32F; expected y and mirrored viewport y; coords=(SV_Position.xy, SV_Position.xy-uOrg)\n" + "shadow: 160x160x160 RGBA32F, slices contiguous; .invalid preserves complete nonfinite payload\n");
            var material = new Material(Shader.Find("Hidden/ALRALOR/SkyV7/N1Bake"));
            var probe = new RenderTexture(new RenderTextureDescriptor(256, 128) { graphicsFormat = UnityEngine.Experimental.Rendering.GraphicsFormat.R32G32B32A32_SFloat, depthBufferBits = 0, msaaSamples = 1 });
            var traceTarget = new RenderTexture(new RenderTextureDescriptor(size, size) { graphicsFormat = UnityEngine.Experimental.Rendering.GraphicsFormat.R32G32B32A32_SFloat, depthBufferBits = 0, msaaSamples = 1 });
            var buffer = new CommandBuffer { name = "SkyV7 diagnostic tile" };
            try {
                if (!probe.Create() || !traceTarget.Create()) throw new IOException("Не удалось выделить trace targets");
                material.SetInteger("uProbeWidth", 128);
                // Two fixed slots plus one per galaxy. Each slot picks its file name from the
                // four-name array by index.
                for (int slot = 0; slot < 2 + backend.DiagnosticGalaxyCount; slot++) {
                    material.SetTexture("uProbeSource", backend.DiagnosticPackedTile(slot));
                    buffer.SetRenderTarget(probe);
                    buffer.SetViewport(new Rect(0, 0, 256, 128));
                    buffer.DrawProcedural(Matrix4x4.identity, material, material.FindPass("PROBE_READBACK"), MeshTopology.Triangles, 3);
                    Graphics.ExecuteCommandBuffer(buffer);
                    buffer.Clear();
                    // Saves the whole 256x128 probe, whose two halves hold the low and high 16
                    // bits as layout.txt describes.
                    yield return TraceRegion(probe, 0, 0, 0, 256, 128, Path.Combine(directory, new[] { "bg", "gas", "gal", "gal2" }[slot] + ".uint16.rgba32f"));
                }
                material.SetVector("uOrg", new Vector4(x, y, 0f, 0f));
                buffer.SetRenderTarget(traceTarget);
                // Clears to -1 so pixels the coords pass never reached stand out in the dump.
                buffer.ClearRenderTarget(false, true, new Color(-1f, -1f, -1f, -1f));
                buffer.SetViewport(new Rect(x, y, 128, 128));
                buffer.DrawProcedural(Matrix4x4.identity, material, material.FindPass("PROBE_COORDS"), MeshTopology.Triangles, 3);
                Graphics.ExecuteCommandBuffer(buffer);
                buffer.Clear();
                // Reads both the expected row and the vertically mirrored one, because either
                // viewport orientation may be in effect. With size 512 and y 128, the rows are 128
                // and 256.
                int[] rows = { y, size - y - 128 };
                foreach (int row in rows) {
                    yield return TraceRegion(traceTarget, 0, x, row, 128, 128, Path.Combine(directory, "coords-y" + row + ".rgba32f"));
                    yield return TraceRegion(backend.DiagnosticTarget, face, x, row, 128, 128, Path.Combine(directory, "compose-y" + row + ".rgba32f"));
                    yield return TraceRegion(backend.DiagnosticAttenuation, 0, x, row, 128, 128, Path.Combine(directory, "att-y" + row + ".rgba32f"));
                }
                var shadow = backend.DiagnosticShadow;
                // Reads the whole volume. Its request dimensions are logged to shadow-layout.txt
                // even when the readback fails.
                var shadowRequest = AsyncGPUReadback.Request(shadow, 0, UnityEngine.Experimental.Rendering.GraphicsFormat.R32G32B32A32_SFloat);
                while (!shadowRequest.done) yield return null;
                File.WriteAllText(Path.Combine(directory, "shadow-layout.txt"), $"request={shadowRequest.width}x{shadowRequest.height}x{shadowRequest.depth}; layers={shadowRequest.layerCount}; layerBytes={shadowRequest.layerDataSize}\n");
                if (shadowRequest.hasError) File.AppendAllText(Path.Combine(directory, "errors.txt"), "Ошибка trace SHADOW readback\n");
                else {
                    // Stacks the depth slices vertically into one width by height*depth image, in
                    // layer order.
                    try { WriteTrace(ReadVolumeLayers(shadow.width, shadow.height, shadow.volumeDepth, shadowRequest.layerCount, layer => shadowRequest.GetData<float>(layer).ToArray()), shadow.width, shadow.height * shadow.volumeDepth, Path.Combine(directory, "shadow.rgba32f")); }
                    catch (IOException error) { File.AppendAllText(Path.Combine(directory, "errors.txt"), error.Message + "\n"); }
                }
                // Runs last, and unlike the steps above it throws on a failed readback or a wrong
                // size.
                yield return ComposePair(backend, directory);
            } finally {
                // Runs when the coroutine finishes or its enumerator is disposed, releasing GPU
                // memory before destroying the objects.
                buffer.Dispose();
                probe.Release();
                traceTarget.Release();
                UnityEngine.Object.Destroy(probe);
                UnityEngine.Object.Destroy(traceTarget);
                UnityEngine.Object.Destroy(material);
            }
        }
    }
}
