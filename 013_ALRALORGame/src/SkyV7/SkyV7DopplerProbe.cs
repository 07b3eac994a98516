/*
 * Records per-frame telemetry of the relativistic sky effect to a tab-separated file named on the
 * command line. In benchmark mode it also writes a second file of render-pass samples and handles
 * keyboard bench controls. Open builds the probe, PollControls reads keys each frame to change the
 * effect mode, and Record appends one sample per frame. At most once a second, and only after the
 * previous write has finished, Record swaps the double buffers and writes the full ones on a
 * background task. Dispose waits for that task, writes the rest and restores the frame settings; a
 * separate static warmup draws each shader variant once before measuring.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using ALRALOR.Shared.Sky.V5.Contracts;
using ALRALOR.Shared.Sky.V5.Relativity;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Profiling;
using UnityEngine.Rendering;

namespace ALRALOR.Game.SkyV7
{
    /// <summary>
    /// Main thread owns the recording and observedPasses lists; the running background task owns
    /// writing, writingPasses and both writers until it completes. Open returns null instead of a
    /// probe when recording is not requested or cannot start.
    /// </summary>
    sealed class SkyV7DopplerProbe : IDisposable
    {
        /// <summary>
        /// Starts at Full. F8 switches between Off and Full, and in benchmark mode F7 switches
        /// between Aberration and StarsOnly; Record stores the current value in every sample.
        /// </summary>
        internal BraraRoEffectMode Mode { get; private set; } = BraraRoEffectMode.Full;
        SkyV7DopplerMetalStars metalStars;
        /// <summary>
        /// Set once a background write throws; from then on Record returns at once and Dispose
        /// skips the final write.
        /// </summary>
        bool writeFailed;

        /// <summary>
        /// One row of the passes file; the field order in Row matches the passes header written by
        /// the constructor.
        /// </summary>
        struct PassSample
        {
            public int Frame, Camera, Sector, Generation, Width, Height;
            public string Pass, Branch, Reason, Profile;
            public GraphicsFormat Color, Depth;
            public int Phase;
            public double FieldTime;
            public float Beta;
            public uint SourceGate;
            public int DestinationGate;
            /// <summary>
            /// Invariant formatting keeps the decimal separator independent of the machine locale,
            /// and "R" writes doubles and floats so they parse back to the same value.
            /// </summary>
            public string Row() => FormattableString.Invariant(
                $"{Frame}\t{Camera}\t{Sector}\t{Generation}\t{Pass}\t{Phase}\t{Branch}\t{Reason}\t{Width}\t{Height}\t{Color}\t{Depth}\t{FieldTime:R}\t{Profile}\t{Beta:R}\t{SourceGate}\t{DestinationGate}");
        }
        /// <summary>
        /// Set from the -u2-doppler-bench flag; it gates the passes file, the pass subscription,
        /// frame-timing capture, graphics memory sampling and the uncapped frame rate.
        /// </summary>
        bool benchmark;
        StreamWriter passes;
        /// <summary>
        /// Filled by OnPass on the main thread and swapped with writingPasses in Record, like the
        /// sample lists.
        /// </summary>
        System.Collections.Generic.List<PassSample> observedPasses = new(1024);
        System.Collections.Generic.List<PassSample> writingPasses = new(1024);
        /// <summary>
        /// Subscribed to DopplerRenderTrace.Recorded only in benchmark mode. When the sample
        /// carries no sky it falls back to the camera's context; if that is null too, sector,
        /// generation, beta and gates are zero and the profile is empty.
        /// </summary>
        void OnPass(DopplerRenderSample pass)
        {
            var sky = pass.Sky ?? BraraRoViewContexts.ForCamera(pass.Camera);
            observedPasses.Add(new PassSample {
                Frame = pass.Frame,
                Camera = pass.Camera.GetInstanceID(),
                Sector = sky?.Set.SectorId ?? 0,
                Generation = sky?.Generation ?? 0,
                Width = pass.Width,
                Height = pass.Height,
                Pass = pass.Pass,
                Phase = (int)pass.Phase,
                Branch = pass.Branch,
                Reason = pass.Reason,
                Color = pass.ColorFormat,
                Depth = pass.DepthFormat,
                FieldTime = pass.FieldTime,
                Profile = sky?.Set.Doppler?.Id ?? string.Empty,
                Beta = (float)(sky?.Context?.Beta ?? 0),
                SourceGate = sky?.SourceGateId ?? 0,
                DestinationGate = sky?.DestinationGateId ?? 0
            });
        }
        /// <summary>
        /// One row of the main file; the column order in Row matches the header written by the
        /// constructor.
        /// </summary>
        struct Sample
        {
            public int Frame, Sector, Sync, FrameCap, RenderFrame, WindowFrame, Segment, Generation;
            public bool Enabled, Full, Held, Closed, Rollback;
            public string Profile;
            public double CPrime;
            public double Time, Speed, Beta;
            public float Dt;
            public BraraRoEffectMode Mode;
            public DopplerBenchComponent Component;
            public FrameTiming Timing;
            public RenderTextureDescriptor MainTarget, WindowTarget;
            public long GraphicsBytes;
            public Vector3 Velocity, Look, Position;

            /// <summary>
            /// Booleans are written as 1 or 0. The timing columns stay zero for frames that took no
            /// newer FrameTimingManager result.
            /// </summary>
            public string Row() => FormattableString.Invariant(
                $"{Frame}\t{Time:R}\t{Dt:R}\t{Sector}\t{(Enabled?1:0)}\t{Speed:R}\t{Beta:R}\t{Velocity.x:R}\t{Velocity.y:R}\t{Velocity.z:R}\t{Look.x:R}\t{Look.y:R}\t{Look.z:R}\t{Position.x:R}\t{Position.y:R}\t{Position.z:R}\t{(Full?1:0)}\t{Mode}\t{Sync}\t{FrameCap}\t{Timing.frameStartTimestamp}\t{Timing.cpuFrameTime:R}\t{Timing.cpuMainThreadFrameTime:R}\t{Timing.cpuRenderThreadFrameTime:R}\t{Timing.gpuFrameTime:R}\t{RenderFrame}\t{MainTarget.width}\t{MainTarget.height}\t{MainTarget.graphicsFormat}\t{WindowFrame}\t{WindowTarget.width}\t{WindowTarget.height}\t{WindowTarget.graphicsFormat}\t{GraphicsBytes}\t{Segment}\t{(Held?1:0)}\t{(Closed?1:0)}\t{Generation}\t{Profile}\t{(Rollback?1:0)}\t{CPrime:R}\t{Component}");
        }
        readonly StreamWriter writer;
        /// <summary>
        /// The output path itself, passed to DopplerCoverageCapture as the prefix for F4 coverage
        /// captures.
        /// </summary>
        readonly string prefix;
        /// <summary>
        /// Realtime value before which Record does not start another write; it is advanced one
        /// second per flush.
        /// </summary>
        double nextFlush;
        System.Collections.Generic.List<Sample> recording = new(512), writing = new(512);
        /// <summary>
        /// Starts completed, so the first flush neither waits nor sees an error.
        /// </summary>
        Task pending = Task.CompletedTask;

        /// <summary>
        /// One-element array reused for every GetLatestTimings call instead of allocating one per
        /// frame.
        /// </summary>
        FrameTiming[] timing = new FrameTiming[1];
        /// <summary>
        /// Vsync count and target frame rate saved before benchmark mode forces them, and restored
        /// by Dispose.
        /// </summary>
        int oldSync, oldCap;
        /// <summary>
        /// frameStartTimestamp of the last timing recorded; a timing is taken only if its timestamp
        /// is strictly greater.
        /// </summary>
        ulong lastTimestamp;

        /// <summary>
        /// Returns null without logging when -u2-doppler-probe is absent. It logs a warning and
        /// returns null when the value after the flag is missing or not absolute, or when a file
        /// cannot be created (CreateNew throws IOException if it already exists).
        /// </summary>
        internal static SkyV7DopplerProbe Open()
        {
            var args = Environment.GetCommandLineArgs();
            int index = Array.IndexOf(args, "-u2-doppler-probe");
            if (index < 0) return null;
            try
            {
                // index + 1 == args.Length means the flag is the last argument and has no path
                // after it.
                if (index + 1 == args.Length || !Path.IsPathRooted(args[index + 1]))
                    throw new ArgumentException("expected an absolute path to a new TSV file");
                var probe = new SkyV7DopplerProbe(args[index + 1],
                    Array.IndexOf(args, "-u2-doppler-bench") >= 0);
                // The GPU trace is attempted only on Metal and with an absolute path. An
                // IOException from it just logs and the probe keeps recording without it.
                int gpu = Array.IndexOf(args, "-u2-doppler-gpu-trace");
                if (gpu >= 0 && gpu + 1 < args.Length && Path.IsPathRooted(args[gpu + 1]) &&
                    SystemInfo.graphicsDeviceType == GraphicsDeviceType.Metal)
                {
                    try { probe.metalStars = new SkyV7DopplerMetalStars(args[gpu + 1]); }
                    catch (IOException e) { Debug.LogWarning("[SkyDoppler/Metal] " + e.Message); }
                }
                return probe;
            }
            catch (Exception e) when (e is ArgumentException || e is IOException ||
                e is UnauthorizedAccessException)
            {
                Debug.LogWarning("[SkyDoppler] " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// FileMode.CreateNew refuses an existing file, so an earlier recording is never
        /// overwritten. FileShare.Read lets other processes read the file while it grows.
        /// </summary>
        SkyV7DopplerProbe(string path, bool bench)
        {
            prefix = path;
            writer = new StreamWriter(new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read));
            writer.WriteLine("frame\tt\tdt\tsector\teffectEnabled\tspeedMps\tbeta\tvelocityX\tvelocityY\tvelocityZ\tlookX\tlookY\tlookZ\tcamX\tcamY\tcamZ\tgeneratedSky\tmode\tvsync\tframeCap\ttimingTimestamp\tcpuMs\tmainThreadMs\trenderThreadMs\tgpuMs\trenderFrame\trenderW\trenderH\tcolorFormat\twindowRenderFrame\twindowW\twindowH\twindowFormat\tgraphicsDriverBytes\tsegment\theld\twindowClosed\tsetGeneration\tprofile\trollback\tcPrime\tcomponent");
            // The header is flushed at once so the file holds a valid header even if no batch is
            // ever written.
            writer.Flush();
            benchmark = bench;
            if (bench)
                try
                {
                    // The passes file is the main path plus ".passes.tsv". If creating it fails,
                    // the main writer is closed before the exception reaches Open's catch.
                    passes = new StreamWriter(
                        new FileStream(path + ".passes.tsv", FileMode.CreateNew, FileAccess.Write,
                            FileShare.Read));
                }
                catch
                {
                    writer.Dispose();
                    throw;
                }
            if (bench)
            {
                passes.WriteLine(
                    "frame\tcameraId\tsector\tsetGeneration\tpass\tphase\tbranch\treason\twidth\theight\tcolorFormat\tdepthFormat\tfieldTime\tprofile\tbeta\tsourceGate\tdestinationGate");
                DopplerRenderTrace.Recorded += OnPass;
                // The current settings are saved before vsync is turned off and the frame rate is
                // uncapped (-1), so Dispose can put them back.
                oldSync = QualitySettings.vSyncCount;
                oldCap = Application.targetFrameRate;
                BraraRoViewContexts.Benchmarking = true;
                QualitySettings.vSyncCount = 0;
                Application.targetFrameRate = -1;
                Debug.Log("[SkyDoppler] uncapped benchmark; FrameTimingManager=" +
                    FrameTimingManager.IsFeatureEnabled() + "; device=" +
                    SystemInfo.graphicsDeviceName);
            }
            Debug.Log("[SkyDoppler] recording " + path + " (F8 toggles the effect)");
        }

        /// <summary>
        /// Called once per frame. Keyboard.current can be null, and then each ?. test yields null,
        /// so "== true" is false and no key acts. The velocity callback is only invoked when F6
        /// starts a hold.
        /// </summary>
        internal void PollControls(Camera camera, int sector, Func<Vector2?> velocity)
        {
            metalStars?.Poll();
            var kb = UnityEngine.InputSystem.Keyboard.current;
            if (benchmark)
            {
                SkyV7DopplerBench.Validate(sector);
                if (kb?.f6Key.wasPressedThisFrame == true)
                {
                    // Never let one control press select a component and start
                    // two overlapping holds.
                    if (SkyV7DopplerBench.Holding) SkyV7DopplerBench.Release();
                    else SkyV7DopplerBench.Begin(camera, sector, velocity());
                }
                // F3 cycles the bench component only while the mode is Full.
                if (Mode == BraraRoEffectMode.Full && kb?.f3Key.wasPressedThisFrame == true)
                    SkyV7DopplerBench.NextComponent();
                if (kb?.f5Key.wasPressedThisFrame == true) SkyV7DopplerBench.ToggleWindow();
                // The camera test uses Unity's object truthiness, so a destroyed camera skips the
                // coverage capture.
                if (kb?.f4Key.wasPressedThisFrame == true && camera)
                {
                    DopplerCoverageCapture.Request(camera, prefix);
                    SkyV7ScreenStars.MeasureCoverage(camera, out _);
                }
            }
            // Because of the else-if, F8 wins when F8 and F7 are pressed in the same frame.
            if (kb?.f8Key.wasPressedThisFrame == true)
                Mode = Mode == BraraRoEffectMode.Off
                    ? BraraRoEffectMode.Full
                    : BraraRoEffectMode.Off;
            else if (benchmark && kb?.f7Key.wasPressedThisFrame == true)
                Mode = Mode == BraraRoEffectMode.Aberration
                    ? BraraRoEffectMode.StarsOnly : BraraRoEffectMode.Aberration;
            // Isolating a single bench component is only kept in Full mode; any other mode resets
            // it to All.
            if (Mode != BraraRoEffectMode.Full &&
                SkyV7DopplerBench.Component != DopplerBenchComponent.All)
                SkyV7DopplerBench.ResetComponent();
            // Re-applied every frame, so vsync or a frame cap set elsewhere during a benchmark
            // does not last.
            if (benchmark && (QualitySettings.vSyncCount != 0 || Application.targetFrameRate != -1))
            {
                QualitySettings.vSyncCount = 0;
                Application.targetFrameRate = -1;
            }
        }
        /// <summary>
        /// Called once per frame after PollControls. It always appends a sample and sometimes
        /// starts a background write. The camera must be non-null, while context and frame may be
        /// null and then give zeros and an empty profile.
        /// </summary>
        internal void Record(Camera camera, RelativisticViewContext context, int sector, bool full, BraraRoFrame frame)
        {
            if (writeFailed) return;
            // FrameTimingManager retains the last timing, so only a newer
            // frame start is taken.
            var t = default(FrameTiming);
            // Outside benchmark mode, or with the feature off, Timing stays default and its
            // columns are zero.
            if (benchmark && FrameTimingManager.IsFeatureEnabled())
            {
                FrameTimingManager.CaptureFrameTimings();
                if (FrameTimingManager.GetLatestTimings(1u, timing) != 0u &&
                    timing[0].frameStartTimestamp > lastTimestamp)
                { t = timing[0]; lastTimestamp = t.frameStartTimestamp; }
            }
            // VelocityAxis is nullable; its double components are narrowed to floats, and an
            // absent axis is stored as Vector3.zero.
            var velocity = context?.VelocityAxis;

            recording.Add(new Sample
            {
                Frame = Time.frameCount,
                Time = Time.realtimeSinceStartupAsDouble,
                Dt = Time.unscaledDeltaTime,
                Sector = sector,
                Enabled = Mode != BraraRoEffectMode.Off,
                Full = full,
                Mode = Mode,
                Sync = QualitySettings.vSyncCount,
                FrameCap = Application.targetFrameRate,
                Timing = t,
                RenderFrame = BraraRoViewContexts.RenderFrame,
                MainTarget = BraraRoViewContexts.MainTarget,
                WindowFrame = BraraRoViewContexts.WindowRenderFrame,
                WindowTarget = BraraRoViewContexts.WindowTarget,
                Component = SkyV7DopplerBench.Component,
                Segment = SkyV7DopplerBench.Segment,
                Held = SkyV7DopplerBench.Holding,
                Closed = SkyV7DopplerBench.WindowClosed,
                Generation = frame?.Generation ?? 0,
                Profile = frame?.Set.Doppler?.Id ?? String.Empty,
                Rollback = frame?.Set.Doppler?.Rollback ?? false,
                CPrime = context?.CPrime ?? 0,
                GraphicsBytes = benchmark ? Profiler.GetAllocatedMemoryForGraphicsDriver() : 0,
                Speed = context?.PhysicalSpeed ?? 0,
                Beta = context?.Beta ?? 0,
                Velocity = velocity.HasValue
                    ? new Vector3((float)velocity.Value.X, (float)velocity.Value.Y, (float)velocity.Value.Z)
                    : Vector3.zero,
                Look = camera.transform.forward,
                Position = camera.transform.position
            });
            // Samples keep piling up in recording while a slow write is still running, so the
            // frame never waits on the disk. Example: a flush at t=10.2 sets nextFlush to 11.2,
            // and frames before then only append.
            if (Time.realtimeSinceStartupAsDouble < nextFlush || !pending.IsCompleted) return;
            // Surface the previous task's first failure on its Task, and publish
            // only this value-type batch to the writer. The caller remains ignorant
            // of filesystem failures: the probe degrades itself to a no-op.
            try { pending.GetAwaiter().GetResult(); }
            catch (Exception e)
            {
                // Unsubscribing stops pass collection too, so both files stop growing after the
                // first failure.
                writeFailed = true; DopplerRenderTrace.Recorded -= OnPass;
                Debug.LogWarning("[SkyDoppler] " + e.Message); return;
            }
            nextFlush = Time.realtimeSinceStartupAsDouble + 1;
            // The filled recording list becomes writing, and the previous writing list, already
            // cleared by Write, becomes the new recording list.
            var buffer = writing; writing = recording; recording = buffer;
            // A running task owns its SOURCE list until its file write completes;
            // do not clear or append to the same instance after starting Task.Run.
            var passBuffer = writingPasses; writingPasses = observedPasses;
            observedPasses = passBuffer;
            // The lambda reads the writing fields when it runs. They do not change under it,
            // because the next swap waits until this task completes.
            pending = Task.Run(() => Write(writing, writingPasses));
        }

        /// <summary>
        /// Runs on the thread pool from Record, and on the calling thread from Dispose. Each list
        /// is cleared after it is written so it can be reused as a recording buffer.
        /// </summary>
        void Write(System.Collections.Generic.List<Sample> buffer,
            System.Collections.Generic.List<PassSample> passBuffer)
        {
            foreach (var s in buffer) writer.WriteLine(s.Row());
            // Flushing each batch keeps the file readable on disk while the game is still running.
            writer.Flush();
            buffer.Clear();
            // passes is null outside benchmark mode; then the pass list is never filled, so it is
            // left as is.
            if (passes != null)
            {
                foreach (var s in passBuffer) passes.WriteLine(s.Row());
                passes.Flush();
                passBuffer.Clear();
            }
        }

        /// <summary>
        /// If the pending or final write throws, the exception leaves Dispose only after the
        /// finally block has closed the files and restored the settings.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (!writeFailed)
                {
                    // Let an in-flight write succeed or fail before exit,
                    // preventing two writes to the same file at once.
                    pending.GetAwaiter().GetResult();
                    Write(recording, observedPasses);
                }
            }
            finally
            {
                // Cleanup order does not depend on whether the final write succeeded.
                metalStars?.Dispose();
                writer.Dispose();
                if (benchmark)
                {
                    DopplerRenderTrace.Recorded -= OnPass;
                    passes?.Dispose();
                    SkyV7DopplerBench.Release();
                    BraraRoViewContexts.Benchmarking = false;
                    // Restores the vsync count and frame cap captured by the constructor.
                    QualitySettings.vSyncCount = oldSync; Application.targetFrameRate = oldCap;
                }
            }
        }
    }

    /// <summary>
    /// Compiles and binds the sky shader variants ahead of time by drawing each into tiny temporary
    /// targets and reading a pixel back.
    /// </summary>
    static class SkyV7DopplerWarmup
    {
        static bool attempted;
        internal static void Prepare()
        {
            // Runs at most once per process and never on the Null graphics device.
            if (attempted || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return;
            // Set before any work, so a warmup that fails is not retried.
            attempted = true;
            var watch = Time.realtimeSinceStartupAsDouble;
            var materials = new System.Collections.Generic.List<Material>();
            var textures = new System.Collections.Generic.List<RenderTexture>();
            var meshes = new System.Collections.Generic.List<Mesh>();
            // The active render target is changed for the readback, so it is saved here and
            // restored in finally.
            var previous = RenderTexture.active;
            Texture2D readTarget = null;
            try
            {
                using var command = new CommandBuffer { name = "SkyGen Doppler: подготовка программ" };
                // Every object created here is added to one of the lists so the finally block can
                // destroy or release it, even after an exception.
                var vertices = SkyV7ScreenStars.BuildMesh(new[] { 0f, 0f, 1f, 1f, 1f, 1f, 1f, 1f });
                meshes.Add(vertices);
                var points = new[] { Vector3.zero, Vector3.right, Vector3.up };
                // Both extra meshes are a single triangle. They differ in vertex channels: normals
                // and UV0 here, and UV0 plus a four-component UV1 in the next one.
                var line = new Mesh { vertices = points,
                    normals = new[] { Vector3.up, Vector3.up, Vector3.up },
                    uv = new Vector2[3], triangles = new[] { 0, 1, 2 } };
                meshes.Add(line);
                var profiled = new Mesh { vertices = points, uv = new Vector2[3], triangles = new[] { 0, 1, 2 } };
                profiled.SetUVs(1, new[] { Vector4.zero, Vector4.zero, Vector4.zero });
                meshes.Add(profiled);
                var assets = Resources.Load<ALRALOR.Game.Fields.F3RingVisualAssets>("F3RingVisualAssets");
                var tintShader = Resources.Load<Shader>("SkyV7WorldTint");
                var starShader = Resources.Load<Shader>("SkyV7ScreenStars");
                var variants = new System.Collections.Generic.List<(Material, Mesh, int)>();
                // Skips shaders that failed to load or are unsupported on this device. The
                // optional blend value is written to _SrcBlend as a float. Each material is
                // tracked for destruction and recorded with its mesh and pass index.
                void Add(Shader shader, Mesh mesh, string keyword = null, int pass = 0,
                    BlendMode? blend = null)
                {
                    if (shader == null || !shader.isSupported) return;
                    var material = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
                    if (keyword != null) material.EnableKeyword(keyword);
                    if (blend.HasValue) material.SetFloat("_SrcBlend", (float)blend);
                    materials.Add(material);
                    variants.Add((material, mesh, pass));
                }
                // The same tint shader is added twice, once per blend factor and keyword, so both
                // states are prepared.
                Add(tintShader, SpeedWorldTint.OverlayMesh(), blend: BlendMode.DstColor);
                Add(tintShader, SpeedWorldTint.OverlayMesh(), "U2_READ_WORLD_COLOR",
                    blend: BlendMode.One);
                Add(starShader, vertices);
                Add(starShader, vertices, "SKY_NATIVE_ATT");
                // The ring assets may fail to load, which leaves only the tint and star variants.
                if (assets)
                {
                    Add(assets.Gas, line);
                    Add(assets.Gas, line, null, 1);
                    Add(assets.Glow, profiled);
                    Add(assets.Glow, profiled, null, 1);
                    Add(assets.Glow, profiled, "RIVER_D_LOW_DEPTH");
                    Add(assets.Glow, profiled, "RIVER_D_LOW_DEPTH", 1);
                    Add(assets.Glow, profiled, "RIVER_D_SCENE_DEPTH");
                    Add(assets.Glow, profiled, "RIVER_D_PORTAL_DEPTH");
                }
                // Cover the RenderTexture source formats for the full-screen passes.
                foreach (var format in new[] { RenderTextureFormat.RGB111110Float,
                    RenderTextureFormat.ARGBHalf, RenderTextureFormat.ARGB32 })
                {
                    if (!SystemInfo.SupportsRenderTextureFormat(format)) continue;
                    // Each target is 4 by 4 with a 24-bit depth buffer and linear read/write.
                    var target = RenderTexture.GetTemporary(4, 4, 24, format,
                        RenderTextureReadWrite.Linear);
                    textures.Add(target);
                    command.SetRenderTarget(target);
                    command.ClearRenderTarget(true, true, Color.clear);
                    foreach (var (material, mesh, pass) in variants)
                        command.DrawMesh(mesh, Matrix4x4.identity, material, 0, pass);
                }
                // Runs the whole recorded buffer at once instead of waiting for a camera.
                Graphics.ExecuteCommandBuffer(command);
                // The read forces the GPU setup required before the first
                // measured camera segment.
                RenderTexture.active = textures[textures.Count - 1];
                readTarget = new Texture2D(1, 1, TextureFormat.RGBA32, false, true);
                readTarget.ReadPixels(new Rect(0, 0, 1, 1), 0, 0, false);
                // Logs the variant and format counts and the elapsed time in milliseconds since
                // the start of Prepare.
                Debug.Log(FormattableString.Invariant(
                    $"[SkyDoppler] prewarm-retired frame={Time.frameCount} api={SystemInfo.graphicsDeviceType} variants={variants.Count} formats={textures.Count} ms={(Time.realtimeSinceStartupAsDouble - watch) * 1000:F2}"));
            }
            catch (Exception e) { Debug.LogWarning("[SkyDoppler] prewarm-unavailable: " + e.Message); }
            finally
            {
                // Runs after success or failure, so no temporary target, material or mesh stays
                // behind.
                RenderTexture.active = previous;
                foreach (var material in materials) UnityEngine.Object.Destroy(material);
                foreach (var mesh in meshes) UnityEngine.Object.Destroy(mesh);
                foreach (var target in textures) RenderTexture.ReleaseTemporary(target);
                if (readTarget) UnityEngine.Object.Destroy(readTarget);
            }
        }
    }
}
