/*
 * Holds the state fields, capability checks and diagnostic probes for a GPU sky backend that
 * renders into a small ring of resident cube-face cells. Every overhead and cost-map probe first
 * calls OverheadIdle, which pumps pending work and then refuses to run unless the engine is
 * drained and running as a debug player. The overhead probe runs in three steps:
 * DiagnosticOverheadPlan builds march steps, RecordDiagnosticOverhead appends them to the shared
 * `commands` buffer while counting draws and bytes, and SubmitDiagnosticOverhead submits that
 * buffer. Cost probes record into `costMapTarget` and are read back synchronously by
 * ReadDiagnosticCostPlane. Supported gates creation on device features, and ContextLost reports
 * when any allocated texture has gone away.
 */
using System;
using System.Collections.Generic;
using Unity.Collections;
using ALRALOR.Shared.Sky.V7.Contracts;
using ALRALOR.Shared.Sky.V7.Derivation;
using ALRALOR.Shared.Sky.V7.Runtime;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace ALRALOR.Game.SkyV7
{
    public sealed partial class SkyV7UnityBackend : ISkyV7CalibrationRetiree, ISkyV7NativeDevice, ISkyV7NativeFailureDiagnostics, ISkyV7ResidentNativeDevice, ISkyV7NativeProgramDevice, ISkyV7NativeGpuCoverage, ISkyV7NativeCellResources<RenderTexture>, ISkyV7NativeStarAttenuation<RenderTexture>, ISkyBuildBackend
    {
        public bool UseCostMap { get; set; } = true;
        public bool UseWholeRegions { get; set; } = true;
        public SkyV8VolumeMode ActiveVolumeMode { get; private set; } = SkyV8VolumeMode.Off;
        private readonly SkyV8NativeFieldPlan fieldPlan = new SkyV8NativeFieldPlan();
        /// <summary>
        /// OverheadIdle treats a null first entry as the march targets not being allocated and
        /// refuses to run.
        /// </summary>
        private readonly RenderTexture[] marchState = new RenderTexture[8];
        /// <summary>
        /// Two sets of four target identifiers used ping-pong style: recording binds the set
        /// opposite `marchSide` and then flips `marchSide`.
        /// </summary>
        private readonly RenderTargetIdentifier[][] marchTargets = { new RenderTargetIdentifier[4], new RenderTargetIdentifier[4] };
        private readonly SkyV8HybridMarch hybridMarch = new SkyV8HybridMarch();
        private SkyV8GalRegions galRegions = new SkyV8GalRegions();
        private SkyV7NativeTilePartition marchRegions = new SkyV7NativeTilePartition();
        private bool backgroundLow = true;
        private int backgroundFace = -1;
        /// <summary>
        /// Falls back to this backend's own FailureReason when no engine is registered under the
        /// key.
        /// </summary>
        public string EngineFailureReason(string key) => nativeEngines.TryGetValue(key, out var engine) ? engine.FailureReason : FailureReason;
        public SkyV7UnityBackend DiagnosticNativeEngine(string key) => nativeEngines.TryGetValue(key, out var engine) ? engine : null;
        /// <summary>
        /// Returns null for an out-of-range index or after device resources are lost, so callers
        /// never receive a texture from a lost device.
        /// </summary>
        public RenderTexture NativeCell(int index) => index < 0 || index >= cells.Length || ((ISkyV7NativeDevice)this).ResourcesLost ? null : cells[index];
        /// <summary>
        /// A cell can be replaced only if no registered engine has an active job on it that is
        /// still waiting on the GPU or still holds queued native packets. For example, an engine
        /// with activeJob 3, cell 1, no GPU wait and 2 packets blocks replacement of cell 1.
        /// </summary>
        public bool CanReplaceCell(int index)
        {
            if (index < 0 || index >= cells.Length) return false;
            foreach (var engine in nativeEngines.Values)
                if (engine.activeJob > 0 && engine.cell == index && (engine.awaitingGpu || (engine.nativePackets?.Count ?? 0) > 0)) return false;
            return true;
        }
        public int NativeLastPacketFrame { get; private set; } = -1;
        /// <summary>
        /// When `nativePriceOwner` is set, records and snapshots go to the owner's counters, so
        /// engines that share an owner share one set of counts.
        /// </summary>
        private SkyV7GpuPriceCounters NativePriceCounters => (nativePriceOwner ?? this).nativePriceCounters;
        public SkyV7GpuPriceCoverage GpuPriceCoverage => NativePriceCounters.Snapshot;
        private void RecordNativePricePacket() => NativePriceCounters.Record();
        private void ResolveNativePricePacket(bool genuine) => NativePriceCounters.Resolve(genuine);
        /// <summary>
        /// Reports "packet-price" when frame timing prices by packet, otherwise the timing object's
        /// own source, and the portable label when there is no timing object or it gives no source.
        /// </summary>
        public string NativePriceTimingSource => frameTiming?.PacketPrices == true ? "packet-price"
            : frameTiming?.PriceTimingSource ?? "portable-frame-delta";
        public double SelectedPriceMs => frameTiming?.SelectedPriceMs ?? 0;
        public string RenderSubmissionPath => SkyV7RenderSubmission.LastPath;
        public int InvalidPortableSamples => frameTiming?.InvalidWorkSamples ?? 0;
        public double PortableDeltaMs => frameTiming?.PortableDeltaMs ?? 0;
        public string NativeGpuTelemetryNote => frameTiming?.TelemetryNote ?? "disabled";
        public string NativeGpuTimerProvider => nativePackets?.TimerProvider ?? "";
        public double OwnedGpuMs => frameTiming?.OwnedGpuMs ?? 0;
        public string NativeQueueStatus => nativeWork != null ? nativeWork.Diagnostic : "";
        /// <summary>
        /// Pumps first so finished GPU work can drain, then throws unless this is a non-editor
        /// debug build with no active job, no pending GPU work, no frame-timing probe, allocated
        /// march targets, an intact context and the current kernel variant.
        /// </summary>
        private void OverheadIdle()
        {
            Pump();
            if (Application.isEditor || !Debug.isDebugBuild || activeJob != 0 || HasPendingGpuWork || frameTiming != null || marchState[0] == null || ContextLost || kernelVariant != SkyV7KernelVariant.Current)
                throw new InvalidOperationException("Overhead probe requires drained standalone current-kernel engine with K targets");
        }
        public SkyV8MarchStep[] DiagnosticOverheadPlan(int quantum)
        {
            OverheadIdle();
            // Quantum 0 returns the direct plan sized by galaxy count and skips the keyword and
            // quantum checks.
            if (quantum == 0) return SkyV8OverheadPlan.Direct(recipe.galaxies.Length);
            if (quantum != 8 && quantum != 16 && quantum != int.MaxValue) throw new ArgumentOutOfRangeException(nameof(quantum));
            string dnaKeyword = null;
            // If several DNA_ keywords are enabled, the last one enumerated wins.
            foreach (var keyword in material.shaderKeywords)
                if (keyword.StartsWith("DNA_")) dnaKeyword = keyword;
            if (dnaKeyword == null) throw new InvalidOperationException("Missing DNA keyword");
            // Per-galaxy step counts and elliptical flags are filled by index, with the flag
            // matched by exact kind string.
            var steps = new int[recipe.galaxies.Length]; var elliptical = new bool[steps.Length];
            for (int i = 0; i < steps.Length; i++)
            {
                steps[i] = recipe.galaxies[i].steps;
                elliptical[i] = recipe.galaxies[i].kind == "Elliptical";
            }
            return SkyV8MarchPlan.Create(dnaKeyword, recipe.sheets?.Length ?? 0, steps, elliptical, quantum);
        }
        public OverheadCommands RecordDiagnosticOverhead(SkyV8OverheadPlan.Command[] plan, int face, int x, int y, int edge = CalibrationSize)
        {
            OverheadIdle();
            // Allows 1 to 256 commands, a face from 0 to 5, and a square region with edge from 1
            // to CalibrationSize lying wholly inside the size×size face. For example, with size
            // 512, x 500 and edge 16, x + edge = 516 > 512, so the case is rejected.
            if (plan == null || plan.Length < 1 || plan.Length > 256 || face < 0 || face > 5 || edge < 1 || edge > CalibrationSize || x < 0 || y < 0 || x + edge > size || y + edge > size)
                throw new ArgumentException("Invalid bounded overhead case");
            var result = new OverheadCommands(); var passCounts = new Dictionary<string, int>();
            try
            {
                foreach (var command in plan)
                {
                    SkyV8MarchStep step = command.Step;
                    // Only these three passes count toward stateDraws and stateReads.
                    bool stateful = step.Pass == "KGAS" || step.Pass == "KGAL" || step.Pass == "KCOPY";
                    // Resets the ping-pong side so this command starts from a known target set.
                    if (command.FixedTargets) marchSide = 0;
                    // Binding-only commands bind the step, target the opposite set with no depth
                    // buffer, set the viewport and flip sides without drawing, but they still
                    // count as a binding.
                    if (command.BindingOnly)
                    {
                        BindMarchStep(step, face, x, y, size);
                        commands.SetRenderTarget(marchTargets[1 - marchSide], new RenderTargetIdentifier(BuiltinRenderTextureType.None));
                        commands.SetViewport(new Rect(0, 0, edge, edge));
                        marchSide = 1 - marchSide;
                    }
                    else
                    {
                        // Draw commands use cells[0] as the cell argument.
                        RecordMarchDraw(step, face, x, y, edge, cells[0]);
                        result.draws++;
                        if (stateful)
                        {
                            result.stateDraws++;
                            // A stateful step that does not reset also counts as reading the
                            // previous state.
                            if (!step.Reset) result.stateReads++;
                        }
                    }
                    result.bindings++;
                    // TryGetValue leaves count at 0 for a pass seen for the first time.
                    passCounts.TryGetValue(step.Pass, out int count);
                    passCounts[step.Pass] = count + 1;
                    // Checks the buffer size after each command, so an oversized recording throws
                    // partway through and the catch below clears it.
                    SkyV7DiagnosticBatch.ValidateBytes(commands.sizeInBytes);
                }
                // Computed in long to avoid int overflow: (stateDraws + stateReads) × 4 × 16 ×
                // edge². For example, 3 state draws, 2 reads and edge 8 give 5 × 64 × 64 = 20480.
                result.logicalStateBytes = ((long)result.stateDraws + result.stateReads) * 4L * 16L * edge * edge;
                result.bytes = commands.sizeInBytes;
                // `passes` and `counts` are parallel arrays filled in the dictionary's enumeration
                // order.
                result.passes = new string[passCounts.Count]; result.counts = new int[passCounts.Count];
                int index = 0;
                foreach (var pair in passCounts)
                {
                    result.passes[index] = pair.Key;
                    result.counts[index++] = pair.Value;
                }
                return result;
            }
            catch
            {
                // Clearing keeps a partly recorded buffer from being submitted later; the
                // exception is then rethrown unchanged.
                commands.Clear();
                throw;
            }
        }
        public void SubmitDiagnosticOverhead()
        {
            OverheadIdle();
            // Validates the size again because other recording may have added to `commands` since
            // RecordDiagnosticOverhead returned.
            SkyV7DiagnosticBatch.ValidateBytes(commands.sizeInBytes);
            Submit("SkyV8.OVERHEAD");
        }
        public void FlushFrameTimingEvidence() => frameTiming?.FlushEvidence();
        RenderTexture ISkyV7NativeCellResources<RenderTexture>.ReadCell(int cell) => NativeCell(cell);
        RenderTexture ISkyV7NativeStarAttenuation<RenderTexture>.ReadStarAttenuation(int cell) => NativeStarAttenuation(cell);
        /// <summary>
        /// A null or uncreated texture is dead. Without screen stars any created texture is alive.
        /// With screen stars the texture must be one of `cells` and its matching star-attenuation
        /// texture must also be created, and any texture outside `cells` counts as dead.
        /// </summary>
        bool ISkyV7NativeCellResources<RenderTexture>.IsAlive(RenderTexture resource)
        {
            if (resource == null || !resource.IsCreated()) return false;
            if (!nativeScreenStars) return true;
            for (int i = 0; i < cells.Length; i++)
                if (ReferenceEquals(cells[i], resource)) return starAttenuationCells[i] != null && starAttenuationCells[i].IsCreated();
            return false;
        }
        public bool EnableGpuTelemetry { get; set; } = true;
        public int RequestedResidentCells { get; set; } = 2;
        private readonly Dictionary<string, SkyV7UnityBackend> nativeEngines = new Dictionary<string, SkyV7UnityBackend>();
        /// <summary>
        /// Weak keys let parameter objects be collected while their program keys are cached.
        /// </summary>
        private readonly System.Runtime.CompilerServices.ConditionalWeakTable<SkyV7EngineParams, string> nativeProgramKeys = new System.Runtime.CompilerServices.ConditionalWeakTable<SkyV7EngineParams, string>();
        private readonly SkyV7GpuPriceCounters nativePriceCounters = new SkyV7GpuPriceCounters();
        private RenderTexture[] starAttenuationCells = Array.Empty<RenderTexture>();
        public RenderTexture NativeStarAttenuation(int cell) => cell < 0 || cell >= starAttenuationCells.Length ? null : starAttenuationCells[cell];
        public bool ScreenStars => nativeScreenStars;
        public bool DiagnosticLegacyStarGrid { get; set; }
        public bool DiagnosticFrozenStarShader { get; set; }
        public bool RecordDiagnosticStars(CommandBuffer buffer, RenderTexture target, RenderTexture white, int face, ref int cursor) => stars.Draw(buffer, target, white, face, target.width, ref cursor);
        /// <summary>
        /// Output equals the cell size for screen stars, non-current kernels or the legacy star
        /// grid; otherwise the star layout derives it from size.
        /// </summary>
        private int OutputSize => nativeScreenStars || kernelVariant != SkyV7KernelVariant.Current || DiagnosticLegacyStarGrid ? size : ALRALOR.Shared.Sky.V7.Contracts.SkyV8StarLayout.OutputSize(size);
        /// <summary>
        /// Allocates the gas face only when output size differs from cell size; until it exists,
        /// ResolveStarFace does nothing.
        /// </summary>
        private void WarmStarResolve()
        {
            if (OutputSize != size && gasFace == null)
                gasFace = Target("SkyV8 gas face", size, GraphicsFormat.R16G16B16A16_SFloat, TextureDimension.Tex2D, false);
        }
        private void ResolveStarFace(RenderTexture target, int face, bool warming = false)
        {
            if (gasFace == null) return;
            properties.SetTexture("uGasFace", gasFace);
            properties.SetFloat("uGasFaceSize", size);
            properties.SetFloat(sizeId, target.width);
            // When warming, passes 8 in place of the target width.
            Draw(material.FindPass("RESOLVE"), target, face, 0, 0, warming ? 8 : target.width, 0, false);
        }
        public void ConfigureDiagnosticWholeRegions(SkyV8CostMap map, SkyV8CostModel model, double quota, int fixedEdge = 0)
        {
            OverheadIdle();
            // Because && binds tighter than ||, map and model are required only when fixedEdge is
            // 0; quota must be in (0, 12] and fixedEdge in 0..CalibrationSize. The march plan is
            // then replaced with the whole-regions plan.
            if (fixedEdge == 0 && (map == null || model == null) || quota <= 0 || quota > 12 || fixedEdge < 0 || fixedEdge > CalibrationSize)
                throw new ArgumentException("Invalid whole-region diagnostic");
            diagnosticWholeMap = map; diagnosticWholeModel = model; diagnosticWholeQuota = quota; diagnosticWholeEdge = fixedEdge;
            marchPlan = SkyV8MarchPlan.WholeRegions(recipe.galaxies.Length);
        }
        /// <summary>
        /// A quota of 0 means unconfigured and leaves the step unchanged. A fixed edge only caps
        /// RegionEdge. With hybrid march active, the model fits a slice. Otherwise the model must
        /// know this step's kind and feature, or the method throws before choosing a hybrid region.
        /// </summary>
        private SkyV8MarchStep SelectDiagnosticWholeRegion(SkyV8MarchStep step)
        {
            if (diagnosticWholeQuota == 0) return step;
            if (diagnosticWholeEdge > 0)
            {
                step.RegionEdge = Math.Min(step.RegionEdge, diagnosticWholeEdge);
                return step;
            }
            if (hybridMarch.Active) return diagnosticWholeModel.FitHybridSlice(diagnosticWholeMap, step, tileIndex, diagnosticWholeQuota, 0);
            SkyV8CostFeature feature = diagnosticWholeMap.Feature(step, tileIndex);
            if (!diagnosticWholeModel.Knows(SkyV8CostMap.Kind(step), feature))
                throw new InvalidOperationException("Diagnostic whole-region calibration missing: " + step.Pass);
            return SelectHybridRegion(step, diagnosticWholeMap, diagnosticWholeModel, diagnosticWholeQuota, 0);
        }
        public void RecordDiagnosticCostProbe(SkyV8MarchStep step, int face, int row)
        {
            OverheadIdle();
            // Row must be 0, 8, 16 or 24, the face 0 to 5, and the pass a march pass, and a
            // cost-map target must already exist.
            if (costMapTarget == null || !SkyV8CostMap.MarchPass(step.Pass) || face < 0 || face > 5 || row < 0 || row > 24 || row % 8 != 0)
                throw new ArgumentException("Invalid diagnostic cost plane");
            RecordCostProbe(step, face, row);
        }
        public uint[] ReadDiagnosticCostPlane()
        {
            OverheadIdle();
            // WaitForCompletion blocks the calling thread until the readback finishes.
            AsyncGPUReadbackRequest request = AsyncGPUReadback.Request(costMapTarget, 0);
            request.WaitForCompletion();
            if (request.hasError) throw new InvalidOperationException("Diagnostic cost readback failed");
            NativeArray<float> data = request.GetData<float>(0);
            var counters = new uint[data.Length];
            for (int i = 0; i < data.Length; i++)
            {
                float value = data[i];
                // Every value must be a finite whole number from 0 to 65535, so the cast to uint
                // below is exact.
                if (float.IsNaN(value) || float.IsInfinity(value) || value < 0 || value > 65535 || value != (float)Math.Floor(value))
                    throw new InvalidOperationException("Invalid cost probe counter");
                counters[i] = (uint)value;
            }
            // Counters are reordered by OrderReadback with 32 before being returned.
            return SkyV8CostMap.OrderReadback(counters, 32);
        }
        /// <summary>
        /// Calling BeginFrame directly on this backend always throws.
        /// </summary>
        void ISkyBuildBackend.BeginFrame(int frameId, double gpuBudgetMs) => throw new NotSupportedException("Shared frame admission requires SkyV7NativeBackendAdapter.");
        public int ResidentCellCapacity => cells.Length;
        public string CompletionMethod => useFence ? "GraphicsFence" : "AsyncGPUReadback";
        public bool FrameTimingUnavailable => frameTiming != null && frameTiming.Unavailable;
        public int FrameTimingSamples => frameTiming != null ? frameTiming.ValidWorkSamples : 0;
        public int FrameTimingOverruns => frameTiming != null ? frameTiming.OverBudgetSamples : 0;
        /// <summary>
        /// False when there is no timing object; otherwise the required stages depend on whether
        /// the recipe has a front and whether the field is enabled.
        /// </summary>
        public bool FrameTimingAllStagesMeasured => frameTiming != null && frameTiming.RequiredStagesMeasured(recipe?.front != null, FieldEnabled);
        public void EnableFrameTiming(string outputPath)
        {
            // Frame timing can be enabled only once, before any job starts and while no GPU work
            // is pending.
            if (activeJob != 0 || awaitingGpu || frameTiming != null) throw new InvalidOperationException("Пробник включается до job");
            // The delay passed to frame timing is chosen from the current graphics API.
            frameTiming = new SkyV7N1FrameTiming(outputPath, SkyV7N1FrameTiming.DelayFor(SystemInfo.graphicsDeviceType));
        }
        public string DiagnosticStatus
        {
            get
            {
                // Both the divisor and the result are clamped to at least 1, so the status string
                // never divides by zero. For example, size 512 with tileSize 128 gives 4 tiles per
                // side, or 96 tiles over six faces.
                int tilesPerSide = Math.Max(1, size / Math.Max(1, tileSize));
                // Picks the next stage in priority order: Ready, Field, AwaitMips, Shadow, Mips
                // once all six faces' tiles are issued, Stars in phase 1, and otherwise Tile.
                string next = ready ? "Ready" : !fieldPlan.Done ? "Field" : mipsSubmitted ? "AwaitMips" : slice < ShadowSize ? "Shadow" : tileIndex >= 6 * tilesPerSide * tilesPerSide ? "Mips" : phase == 1 ? "Stars" : "Tile";
                return $"job={activeJob};cell={cell};generation={generation};state={state};next={next};"
                    + $"nextSlice={slice};nextFace={tileIndex / (tilesPerSide * tilesPerSide)};nextTile={tileIndex};tileIssued={diagnosticTile};"
                    + $"phase={phase};starCursor={starBase};mipsSubmitted={mipsSubmitted};mipsCompleted={CompletedMipCount};"
                    + $"pending={awaitingGpu};readbackDone={readbackDone};readbackFailed={readbackFailed};"
                    + $"submitted={submissionCount};completed={completionCount};callbacks={callbackCount};"
                    + $"lastSubmitFrame={lastSubmitFrame};submittedStage={submittedStage};batch={LastBatchSize};maxBatch={MaximumBatchSize};"
                    + $"timingSamples={FrameTimingSamples};timingOverruns={FrameTimingOverruns};timingUnavailable={FrameTimingUnavailable};failure={FailureReason}";
            }
        }
        public int CompletedMipCount { get; private set; }
        public bool HasPendingGpuWork => awaitingGpu;
        /// <summary>
        /// Returns -1 while there is no job, GPU work is pending or a timing sample is awaited.
        /// </summary>
        public int DiagnosticCompletedTile => activeJob <= 0 || awaitingGpu || frameTiming?.AwaitingSample == true ? -1 : diagnosticTile;
        public int DiagnosticGalaxyCount => recipe.galaxies.Length;
        public RenderTexture DiagnosticPackedTile(int index) => tiles[index];
        public RenderTexture DiagnosticShadow => shadow;
        public RenderTexture DiagnosticAttenuation => attenuation;
        public RenderTexture DiagnosticTarget => activeJob <= 0 ? null : cells[cell];
        /// <summary>
        /// The background copy is the next cell in the ring; with 2 cells, cell 1 maps to cell 0.
        /// </summary>
        public RenderTexture DiagnosticBackgroundCopy => activeJob <= 0 ? null : cells[(cell + 1) % cells.Length];
        /// <summary>
        /// Gives the face from tileIndex divided by tiles per face, and -1 unless the engine is in
        /// phase 1 at star cursor 0 with nothing pending.
        /// </summary>
        public int DiagnosticBackgroundFace => phase != 1 || starBase != 0 || awaitingGpu || frameTiming?.AwaitingSample == true ? -1 : tileIndex / (size / tileSize * (size / tileSize));
        public void RecordDiagnosticCompose(CommandBuffer destination, RenderTexture target)
        {
            if (DiagnosticCompletedTile < 0 || target.width != size || target.height != size)
                throw new InvalidOperationException("COMPOSE trace требует завершённый tile и цель размера ячейки");
            // The viewport is set to the tile's square within its face. For example, size 512,
            // tileSize 128 and diagnosticTile 21 give faceTile 5, column 1 and row 1, so the
            // viewport is (128, 128, 128, 128).
            int tilesPerSide = size / tileSize;
            int faceTile = diagnosticTile % (tilesPerSide * tilesPerSide);
            destination.SetRenderTarget(target);
            destination.SetViewport(new Rect(faceTile % tilesPerSide * tileSize, faceTile / tilesPerSide * tileSize, tileSize, tileSize));
            // Draws pass 4 procedurally as one triangle, 3 vertices and 1 instance, with the
            // shared property block.
            destination.DrawProcedural(Matrix4x4.identity, material, 4, MeshTopology.Triangles, 3, 1, properties);
        }
        private RenderTexture[] cells = new RenderTexture[2];        private readonly RenderTexture[] tiles = new RenderTexture[4]; private readonly List<Texture> engineTextures = new List<Texture>();
        public string FailureReason { get; private set; } = "";
        public string LastSubmission { get; private set; } = "";        private string submittedStage = "None";
        public int LastBatchSize { get; private set; } = 1;   public int MaximumBatchSize { get; private set; } = 1;        private SkyJobState state = SkyJobState.Cancelled;        private int diagnosticTile = -1;
        private readonly List<(int, float)>[] galaxyFloats = { new List<(int, float)>(), new List<(int, float)>() }; private readonly List<(int, int)>[] galaxyInts = { new List<(int, int)>(), new List<(int, int)>() };
        /// <summary>
        /// Shader property IDs are looked up once per instance instead of on every draw.
        /// </summary>
        private readonly int orgId = Shader.PropertyToID("uOrg"), faceId = Shader.PropertyToID("uFace"), sizeId = Shader.PropertyToID("uSize");
        /// <summary>
        /// Non-current kernels force MarchQuantum to 0. The completion callback delegate is created
        /// once, and an enabled but unsupported device records a FailureReason right away.
        /// </summary>
        public SkyV7UnityBackend(bool enabled = false, SkyV7KernelVariant kernel = SkyV7KernelVariant.Current, int marchQuantum = 4) { SkyV7KernelSelection.Source(kernel); kernelVariant = kernel; MarchQuantum = kernel != SkyV7KernelVariant.Current ? 0 : marchQuantum; this.enabled = enabled; completionCallback = OnReadbackCompleted; if (enabled && !Supported) FailureReason = "N1 требует Metal, GPU completion, 3D RT и поддерживаемые форматы Sample/Render/Linear/Blend"; }
        /// <summary>
        /// Screen stars are set only after the chained constructor has finished.
        /// </summary>
        public SkyV7UnityBackend(bool enabled, SkyV7KernelVariant kernel, int marchQuantum, bool bgLow, bool screenStars) : this(enabled, kernel, marchQuantum, bgLow) => nativeScreenStars = screenStars;
        /// <summary>
        /// Requires the backend to be enabled, copies between texture types when screen stars are
        /// on, Metal, Direct3D 11 or 12, some way to detect completion, 3D textures and render
        /// textures, and every listed format and usage.
        /// </summary>
        public bool Supported => enabled && (!nativeScreenStars || ((SystemInfo.copyTextureSupport & CopyTextureSupport.DifferentTypes) != 0)) && (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Metal || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Direct3D11 || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Direct3D12) && (CanPollFence || CanReadCompletion) && SystemInfo.supports3DTextures && SystemInfo.supports3DRenderTextures && SystemInfo.IsFormatSupported(GraphicsFormat.R8_UNorm, GraphicsFormatUsage.Sample) && SystemInfo.IsFormatSupported(GraphicsFormat.R8G8_UNorm, GraphicsFormatUsage.Sample) && SystemInfo.IsFormatSupported(GraphicsFormat.R8G8B8A8_UNorm, GraphicsFormatUsage.Sample) && SystemInfo.IsFormatSupported(GraphicsFormat.R32G32B32A32_UInt, GraphicsFormatUsage.Render) && SystemInfo.IsFormatSupported(GraphicsFormat.R16G16B16A16_SFloat, GraphicsFormatUsage.Render) && SystemInfo.IsFormatSupported(GraphicsFormat.R16_SFloat, GraphicsFormatUsage.Render) && SystemInfo.IsFormatSupported(GraphicsFormat.R16_SFloat, GraphicsFormatUsage.Sample | GraphicsFormatUsage.Linear) && SystemInfo.IsFormatSupported(GraphicsFormat.R16G16B16A16_SFloat, GraphicsFormatUsage.Sample | GraphicsFormatUsage.Linear | GraphicsFormatUsage.Blend) && SystemInfo.IsFormatSupported(GraphicsFormat.R32G32B32A32_SFloat, GraphicsFormatUsage.Sample);
        /// <summary>
        /// Polling fences needs both graphics fences and async compute.
        /// </summary>
        private static bool CanPollFence => SystemInfo.supportsGraphicsFence && SystemInfo.supportsAsyncCompute;
        private static bool CanReadCompletion => SystemInfo.supportsAsyncGPUReadback && SystemInfo.IsFormatSupported(GraphicsFormat.R32G32B32A32_SFloat, GraphicsFormatUsage.Render | GraphicsFormatUsage.ReadPixels);
        /// <summary>
        /// Lost when completion faulted, the march or background cache is lost, or once cells exist
        /// (cells[0] non-null) any required texture is missing or uncreated. Optional textures
        /// count only once allocated, and readback resources are checked only when fences are not
        /// used.
        /// </summary>
        public bool ContextLost =>
            completionFault || MarchLost || BackgroundCacheLost ||
            (cells[0] != null && (Array.Exists(cells, c => c == null || !c.IsCreated()) ||
            Array.Exists(starAttenuationCells, c => c == null || !c.IsCreated()) ||
            small == null || !small.IsCreated() || (fieldMacro != null && !fieldMacro.IsCreated()) || (fieldPf != null && !fieldPf.IsCreated()) || (gasFace != null && !gasFace.IsCreated()) || (shadow != null && !shadow.IsCreated()) || (attenuation != null && !attenuation.IsCreated()) ||
            (!useFence && (completionTarget == null || !completionTarget.IsCreated() || !completionData.IsCreated)) ||
            Array.Exists(tiles, t => t != null && !t.IsCreated())));
    }
}
