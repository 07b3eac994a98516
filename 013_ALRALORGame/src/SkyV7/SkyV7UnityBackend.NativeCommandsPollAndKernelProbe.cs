/*
 * Records and drives native sky GPU work. TrySubmitRecorded picks the engine's next stage and
 * passes it through frame-timing and packet-window gates. It then batches tiles, field edges or
 * portions into one reserved packet and submits it. Poll and Retire advance packets by ticket and
 * mark the engine ready once mips are submitted and the window has drained. KernelProbeSession is
 * a separate experiment harness: it owns ping-pong state targets and 3D volumes, records probe
 * passes into the owner's command buffer, and refuses new recordings while GPU work is pending or
 * resources are lost. NativePacketGpu lends free command-buffer slots to the engine by swapping
 * engine.commands.
 */
using System;
using System.Diagnostics;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;
using ALRALOR.Shared.Sky.V7.Runtime;

namespace ALRALOR.Game.SkyV7
{
    public sealed partial class SkyV7UnityBackend : ISkyV7CalibrationRetiree, ISkyV7NativeDevice, ISkyV7NativeFailureDiagnostics, ISkyV7ResidentNativeDevice, ISkyV7NativeProgramDevice, ISkyV7NativeGpuCoverage, ISkyV7NativeCellResources<RenderTexture>, ISkyV7NativeStarAttenuation<RenderTexture>, ISkyBuildBackend
    {
        private sealed partial class NativeCommands : ISkyV7JobCommands, ISkyV7JobDiagnostics, ISkyV7JobProgressDiagnostics, ISkyV7UnsubmittedWork
        {
            private sealed class Prediction
            {
                public double Ms;
                public double Allowance;
                public double Units;
                public string Pass;
            }

            private sealed class Calibration
            {
                public SkyV8MarchStep Step;
                public int Tile;
                public SkyV8CostFeature Feature;
                public string Kind;
                public bool Control;
                public bool Seed;
            }

            /// <summary>
            /// Returns false with waitReason set when it must wait, or true with the packet ticket
            /// in token. The gates run in this order: empty-frame request, stage-1 mapped or march
            /// paths, window credit, timing baseline. Only then does batching start, so a rejected
            /// call records nothing.
            /// </summary>
            private bool TrySubmitRecorded(out long token)
            {
                token = 0;
                int stage = engine.NextStage;
                engine.frameTiming.BudgetMs = budget.Limit;
                // An empty frame is taken only with no packets in flight. It is logged as zero
                // work with NaN spend and prediction, so frame timing gets an idle sample.
                if (engine.frameTiming.NeedsEmptyFrame(Time.frameCount, stage))
                {
                    if (window.Count > 0) { waitReason = "portable-baseline-drain"; return false; }
                    engine.frameTiming.Record(Time.frameCount, stage, 0, double.NaN, 0, double.NaN);
                    waitReason = "portable-empty-frame";
                    return false;
                }
                // Stage 1 reaches the generic batching below only when neither mapped march nor a
                // march plan is set.
                if (stage == 1 && engine.MappedMarch)
                {
                    return TryMappedSubmit(out token);
                }
                if (stage == 1 && engine.marchPlan != null)
                {
                    return TryMarchSubmit(out token);
                }
                SkyV7NativeWorkBudget cost = costs[stage];
                if (!window.CanIssue(stage, budget.Limit, cost.Measured))
                {
                    waitReason = "credits-or-stage-drain"; return false;
                }
                engine.frameTiming.BudgetMs = budget.Limit;
                // Until timing has a baseline for this stage, each attempt logs a zero-work frame
                // instead of issuing.
                if (!engine.frameTiming.BaselineReady(stage))
                {
                    waitReason = "baseline";
                    engine.frameTiming.Record(Time.frameCount, stage, 0, double.NaN, 0, double.NaN);
                    return false;
                }
                // The allowance is in cost units. For tile stages 1 and 5 one unit is 1024 pixels;
                // for other stages it is one portion.
                double unit = cost.Allowance(budget.Limit);
                // An unmeasured cost makes this a probe packet: rem becomes NaN and the loop exits
                // after one item.
                bool large = !cost.Measured;
                // Indivisible means even the smallest item exceeds the measured allowance. For
                // tile stages that is one pixel (1/1024 unit); for other stages it is one portion.
                // Example: stage 2 with unit 0.5 is indivisible. It waits for an empty window,
                // then goes out as a single forced-large item.
                bool indivisible = cost.Measured && unit < (stage == 1 || stage == 5 ? 1.0 / 1024 : 1);
                if (indivisible && window.Count != 0) { waitReason = "indivisible-minimum-drain"; return false; }
                if (indivisible) large = true;
                // For tile stages an edge of 0 ends the loop before anything is recorded.
                int edge = indivisible ? 1 : cost.TileEdge(unit);
                bool stopped = false;
                // batchLimit caps items per packet; hitting it exactly is counted in
                // NativePacketsAtPortionLimit.
                var batchLimit = SkyV8MarchCosts.PacketPortionLimit(budget.Limit, 0, 0);
                int count = 0;
                int maxEdge = 0;
                double spent = 0;
                long t = Stopwatch.GetTimestamp();
                SkyV7NativePacketWindow.Packet p;
                while (true)
                {
                    double rem = large ? double.NaN : unit - spent;
                    double width;
                    if (stage == 1 || stage == 5)
                    {
                        if (edge == 0) break;
                        bool field = stage == 5;
                        // Stage 1 refills the tile partition from engine.tileSize whenever it runs
                        // empty, starting the next tile's regions.
                        if (!field && tiles.Empty) tiles.Reset(engine.tileSize);
                        // The peeked edge comes from the field plan for stage 5 or the tile
                        // partition for stage 1, and may differ from the requested edge.
                        var peek = field ? engine.fieldPlan.PeekEdge(edge) : tiles.PeekEdge(edge);
                        // An edge size the cost model has not measured is probed alone. If this
                        // batch or the window already holds work, the loop stops so the probe can
                        // wait for a drain. Otherwise the packet becomes large and holds just this
                        // item.
                        if (!cost.KnowsTileEdge(peek)) { if (count != 0 || window.Count != 0) { stopped = true; break; } large = true; }
                        // The item is skipped when its pixel cost exceeds what is left. Example: a
                        // 64-pixel edge costs 64*64/1024 = 4 units, so with rem 3 the batch ends
                        // here.
                        if (!large && (double)peek * peek / 1024 > rem) break;
                        if (field) engine.RecordField(peek);
                        else RecordTile(tiles.Take(peek));
                        // maxEdge keeps the smallest edge recorded: the first edge, then Math.Min
                        // with each later one.
                        maxEdge = maxEdge == 0 ? peek : Math.Min(maxEdge, peek);
                        width = (double)peek * peek / 1024;
                    }
                    else
                    {
                        // Non-tile stages spend one unit per recorded portion and stop once less
                        // than one unit remains.
                        if (!large && rem < 1) break;
                        engine.RecordPortion();
                        width = 1;
                    }
                    count++;
                    spent += width;
                    double elapsed = (Stopwatch.GetTimestamp() - t) * 1000.0 / Stopwatch.Frequency;
                    // Large packets stop after one item. Others stop when projected per-item CPU
                    // time plus 0.1 ms reaches the remaining CPU budget, at batchLimit, when
                    // recording moved the engine to another stage, or once mips are submitted.
                    // Example: 3 items in 1.5 ms give 0.5 + 0.1 = 0.6, so the loop stops if
                    // CpuRemaining is at most 0.6.
                    if (large || elapsed / count + 0.1 >= budget.CpuRemaining || count >= batchLimit
                        || stage != engine.NextStage || engine.mipsSubmitted) break;
                }
                if (count == 0)
                {
                    // Zero items is only acceptable when an unmeasured edge forced a drain; any
                    // other empty batch throws.
                    if (stopped) { waitReason = "new-size-probe-drain"; return false; }
                    throw new InvalidOperationException("Native admission made no progress after minimum/drain checks");
                }
                // CanIssue already passed, so a null packet here means the window refused credit,
                // and the call throws.
                p = window.Reserve(Time.frameCount, stage, budget.Limit, !large, spent, count, maxEdge, false, false);
                if (p == null) throw new InvalidOperationException("Native packet не получил credit");
                engine.NativeLastPacketFrame = Time.frameCount;
                if (count == batchLimit) engine.NativePacketsAtPortionLimit++;
                // Indivisible packets are flagged Reprobe and report their own waitReason even
                // though they were issued.
                p.Reprobe = indivisible;
                waitReason = indivisible ? "indivisible-minimum" : (large ? "probe" : "issued");
                engine.FailureReason = "";
                engine.LastBatchSize = count;
                engine.MaximumBatchSize = Math.Max(engine.MaximumBatchSize, count);
                // The cost model is told of the issued spend before submission; the timing record
                // then gets a prediction for it. Prediction is NaN only for unmeasured probes that
                // are not indivisible.
                cost.RecordIssue(spent);
                engine.nativePackets.Submit(p);
                engine.frameTiming.Record(Time.frameCount, stage, count, spent, maxEdge, (large && !indivisible) ? double.NaN : cost.Predict(spent));
                token = p.Ticket;
                return true;
            }

            /// <summary>
            /// Tiles are numbered face-major and row-major within a face. Example: size 256 and
            /// tileSize 64 give 4 tiles per edge and 16 per face, so tileIndex 21 is face 1, local
            /// 5, origin (64,64) plus the region offset. Passes 1–3 draw at origin 0,0 into tile
            /// scratch targets. Passes 4 and 5 write into the gas face or cell and the attenuation
            /// target at the face pixel origin.
            /// </summary>
            private void RecordTile(SkyV7NativeTilePartition.Region part)
            {
                int tilesPerEdge = engine.size / engine.tileSize;
                int tilesPerFace = tilesPerEdge * tilesPerEdge;
                int face = engine.tileIndex / tilesPerFace;
                int local = engine.tileIndex % tilesPerFace;
                int x = (local % tilesPerEdge) * engine.tileSize + part.X;
                int y = (local / tilesPerEdge) * engine.tileSize + part.Y;
                engine.properties.SetInteger(engine.faceId, face);
                engine.properties.SetFloat(engine.sizeId, engine.size);
                engine.properties.SetVector(engine.orgId, new Vector4(x, y, 0, 0));
                engine.commands.BeginSample("SkyV7.TILE");
                engine.Draw(1, engine.tiles[0], face, 0, 0, part.Edge, 0, false);
                engine.Draw(2, engine.tiles[1], face, 0, 0, part.Edge, 0, false);
                for (int index = 0; index < engine.recipe.galaxies.Length; index++)
                {
                    engine.BindGalaxy(index);
                    engine.Draw(3, engine.tiles[2 + index], face, 0, 0, part.Edge, 0, false);
                }
                engine.Draw(4,
                    engine.gasFace != null ? engine.gasFace : engine.cells[cell], face, x, y, part.Edge, 0, false);
                engine.Draw(5, engine.attenuation, face, x, y, part.Edge, 0, false);
                engine.commands.EndSample("SkyV7.TILE");
                // partialPixels grows per region until the partition empties; then the tile is
                // finished and the counter resets.
                partialPixels += part.Edge * part.Edge;
                if (!tiles.Empty) return;
                partialPixels = 0;
                engine.diagnosticTile = engine.tileIndex;
                // Finishing the last tile of a face switches phase to 1 and leaves tileIndex
                // unchanged; any other tile advances tileIndex.
                if (local == tilesPerFace - 1) engine.phase = 1;
                else engine.tileIndex++;
            }

            /// <summary>
            /// Pumps work first, so a result can change between calls for the same ticket. An
            /// unknown ticket throws. A faulted packet throws while the GPU is unfinished and
            /// returns Failed once it is done.
            /// </summary>
            public SkyV7GpuCompletion Poll(long token)
            {
                PumpWork();
                SkyV7NativePacketWindow.Packet p = window.Find(token);
                if (p == null) throw new InvalidOperationException("Unknown native GPU ticket=" + token);
                if (p.DiscardedBeforeIssue) return SkyV7GpuCompletion.Discarded;
                if (!p.GpuDone)
                {
                    if (p.Fault) throw new InvalidOperationException(engine.FailureReason);
                    return SkyV7GpuCompletion.Pending;
                }
                // TimingDone is set once no price sample is pending for the packet's frame.
                if (!prices.IsPending(p.Frame)) p.TimingDone = true;
                // Non-startup packets also fail when frame timing became unavailable. The timing
                // failure reason then replaces the engine's, and a generic reason is supplied only
                // if none was set.
                if (p.Fault || (!p.StartupRecord && engine.frameTiming.Unavailable))
                {
                    p.Fault = true;
                    if (!p.StartupRecord && engine.frameTiming.Unavailable) engine.FailureReason = engine.frameTiming.FailureReason;
                    else if (string.IsNullOrEmpty(engine.FailureReason)) engine.FailureReason = "Native GPU completion failed";
                    return SkyV7GpuCompletion.Failed;
                }
                // After mips are submitted, ordinary packets stay Pending until price samples and
                // the frame-timing sample have arrived, so final completion waits for timing.
                if (!p.StartupRecord && engine.mipsSubmitted && (prices.Pending > 0 || engine.frameTiming.AwaitingSample)) return SkyV7GpuCompletion.Pending;
                return window.Poll(token);
            }

            /// <summary>
            /// Beyond pumping the engine and packets, this feeds the work regulator only in
            /// mapped-march mode outside the startup recorder, and only when the budget was set
            /// this frame.
            /// </summary>
            private void PumpWork()
            {
                engine.Pump();
                engine.nativePackets.Pump();
                int frame = Time.frameCount;
                if (UsingStartupRecorder || !engine.MappedMarch || budget.FrameId != frame) return;
                workRegulator.SetQuota(budget.Limit);
                // At budgets of at most 4 ms, frame timing is reported once per frame: recorded
                // work ms, unscaled frame delta in ms and the display refresh rate.
                if (budget.Limit <= 4 && workRegulator.LastFrameTimingFrame != frame)
                    workRegulator.ObserveFrameTiming(frame, engine.frameTiming.FrameWorkMs(frame),
                        Time.unscaledDeltaTime * 1000f,
                        Screen.currentResolution.refreshRateRatio.value);
            }

            /// <summary>
            /// gpuFailed is sticky: one faulted packet blocks readiness for the rest of the job.
            /// The faulted packet's pending price sample is also discarded.
            /// </summary>
            public void Retire(long token)
            {
                SkyV7NativePacketWindow.Packet retired = window.Find(token);
                gpuFailed |= retired != null && retired.Fault;
                if (retired != null && retired.Fault) prices.Discard(retired.Frame);
                window.Retire(token);
                engine.nativePackets.Retire(token);
                // Startup statistics count only cleanly completed startup packets and keep the
                // largest delay in frames between issue and retirement.
                if (retired != null && retired.StartupRecord && retired.GpuDone && !retired.Fault && !retired.DiscardedBeforeIssue)
                {
                    startupCompleted++;
                    startupMaxReceiptFrames = Math.Max(startupMaxReceiptFrames, Time.frameCount - retired.Frame);
                }
                // The job becomes Ready only with an empty window, mips submitted, no GPU failure
                // and, outside the startup recorder, frame timing available. CompletedMipCount is
                // then read from the current cell.
                if (window.Count != 0 || !engine.mipsSubmitted || gpuFailed) return;
                if (!UsingStartupRecorder && engine.frameTiming.Unavailable) return;
                engine.ready = true;
                engine.CompletedMipCount = engine.cells[cell].mipmapCount;
                engine.state = SkyJobState.Ready;
            }

            private sealed class ReadGroup
            {
                public SkyV7NativePacketWindow.Packet Packet;
                public int Count;
            }
        }

        [Serializable]
        private sealed class MarchTraceRow
        {
            public string pass;
            public int face, x, y, k, part, half, galaxy, first, count, node;
            public uint[] words;
        }

        /// <summary>
        /// Recorded passes go into owner.commands and reach the GPU only through Submit or
        /// MeasureCompleted. Each public recording method calls Idle first, so nothing is recorded
        /// while an earlier submission is pending or after a resource was lost.
        /// </summary>
        public sealed class KernelProbeSession : IDisposable
        {
            private readonly SkyV7UnityBackend owner;
            private readonly Material probe;
            private RenderTexture density;
            /// <summary>
            /// Two sets of three targets, used ping-pong: current picks the set read as input and
            /// Slice writes the other.
            /// </summary>
            private readonly RenderTexture[][] state = new RenderTexture[2][] { new RenderTexture[3], new RenderTexture[3] };
            private readonly RenderTargetIdentifier[] outputs = new RenderTargetIdentifier[3];
            private int current;
            private RenderTexture macro, pf;
            private bool macroExperiment, densityExperiment, macroProductionGas;
            private int macroGrid;
            public int TotalSteps { get; private set; }
            public int Grid
            {
                get; private set;
            }
            public RenderTexture Cube
            {
                get { return owner.cells[0]; }
            }
            public bool Pending
            {
                // Reading Pending pumps the owner, so it also advances completions.
                get { owner.Pump(); return owner.HasPendingGpuWork; }
            }
            public string Failure
            {
                get { return owner.FailureReason; }
            }
            public bool ResourcesLost
            {
                get
                {
                    // Null targets are not yet allocated and are ignored; any allocated target
                    // that is no longer created counts as lost, as does a lost context.
                    if (owner.ContextLost || density != null && !density.IsCreated() || macro != null && !macro.IsCreated()
                        || pf != null && !pf.IsCreated()) return true;
                    foreach (RenderTexture[] three in state)
                        foreach (RenderTexture value in three)
                            if (value != null && !value.IsCreated()) return true;
                    return false;
                }
            }

            /// <summary>
            /// Allocates six 2D RGBA32F state targets at CalibrationSize plus density and macro
            /// volumes at grid 4. Any failure disposes what was built before rethrowing.
            /// </summary>
            internal KernelProbeSession(SkyV7UnityBackend owner, int steps)
            {
                this.owner = owner;
                TotalSteps = steps;
                Shader shader = Shader.Find("Hidden/ALRALOR/SkyV7/N1KernelProbe");
                if (shader == null || !shader.isSupported) throw new NotSupportedException("Нет shader KernelProbe");
                probe = new Material(shader);
                try
                {
                    for (int i = 0; i < 2; i++)
                        for (int j = 0; j < 3; j++)
                            state[i][j] = Target("SkyV7 probe state " + i + "/" + j, CalibrationSize,
                                GraphicsFormat.R32G32B32A32_SFloat, TextureDimension.Tex2D, false);
                    AllocateDensity(4);
                    AllocateMacro(4);
                }
                catch
                {
                    Dispose();
                    throw;
                }
            }

            private void Idle()
            {
                if (Pending) throw new InvalidOperationException("Новый опыт до drain");
                if (ResourcesLost) throw new InvalidOperationException("Потерян ресурс опыта: " + Failure);
            }

            /// <summary>
            /// Only grids 4, 64, 128, 256 and 512 are accepted. uProbeGrid and uProbeRadius are
            /// shared with AllocateMacro, so whichever runs last sets them.
            /// </summary>
            public void AllocateDensity(int grid)
            {
                Idle();
                if (grid != 4 && grid != 64 && grid != 128 && grid != 256 && grid != 512)
                    throw new ArgumentOutOfRangeException("grid");
                Free(ref density);
                density = Target("SkyV7 probe density", grid, GraphicsFormat.R16G16B16A16_SFloat,
                    TextureDimension.Tex3D, false);
                Grid = grid;
                owner.properties.SetTexture("uProbeDensity", density);
                owner.properties.SetFloat("uProbeGrid", grid);
                owner.properties.SetFloat("uProbeRadius", SkyV7KernelProbePlan.VolumeRadius(grid));
            }

            /// <summary>
            /// The rectangle must lie inside the face and be at most CalibrationSize wide, since
            /// the probe targets are that size.
            /// </summary>
            private void Region(int face, int x, int y, int edge)
            {
                if (face < 0 || face > 5 || edge < 1 || edge > CalibrationSize || x < 0 || y < 0
                    || x + edge > owner.size || y + edge > owner.size) throw new ArgumentOutOfRangeException("rect");
                owner.properties.SetInteger(owner.faceId, face);
                owner.properties.SetFloat(owner.sizeId, owner.size);
                owner.properties.SetVector(owner.orgId, new Vector4(x, y, 0, 0));
                owner.properties.SetInteger("uProbeTotalSteps", TotalSteps);
            }
            /// <summary>
            /// Draws a procedural triangle into the given mip-0 slice, with the viewport limited to
            /// the edge-by-edge top-left corner.
            /// </summary>
            private void Draw(int pass, RenderTexture target, int edge, int slice = 0)
            {
                owner.commands.SetRenderTarget(target, 0, CubemapFace.Unknown, slice);
                owner.commands.SetViewport(new Rect(0, 0, edge, edge));
                owner.commands.DrawProcedural(Matrix4x4.identity, probe, pass, MeshTopology.Triangles, 3, 1, owner.properties);
            }
            private void StateInputs()
            {
                owner.properties.SetTexture("uProbeLines", state[current][0]);
                owner.properties.SetTexture("uProbeContinuum", state[current][1]);
                owner.properties.SetTexture("uProbeTransmission", state[current][2]);
            }
            /// <summary>
            /// first == 0 restarts the chain from set 0. Each call reads the current set and writes
            /// all three outputs of the other set in one draw, then swaps. Example: quantum 8 over
            /// 16 steps reads set 0 and writes set 1, then reads set 1 and writes set 0.
            /// </summary>
            private void Slice(int first, int count, int edge, bool cached, bool control = false)
            {
                if (first == 0) current = 0;
                StateInputs();
                int next = 1 - current;
                for (int i = 0; i < 3; i++) outputs[i] = state[next][i];
                owner.properties.SetInteger("uProbeStart", first);
                owner.properties.SetInteger("uProbeCount", count);
                owner.properties.SetInteger("uProbeCached", cached ? 1 : 0);
                owner.properties.SetInteger("uProbeControl", control ? 1 : 0);
                owner.commands.SetRenderTarget(outputs, BuiltinRenderTextureType.None);
                owner.commands.SetViewport(new Rect(0, 0, edge, edge));
                owner.commands.DrawProcedural(Matrix4x4.identity, probe, 1, MeshTopology.Triangles, 3, 1, owner.properties);
                current = next;
            }
            private void FullGas(int face, int edge, bool cached)
            {
                // With 112 steps and no cache, the production gas pass is used unless a
                // non-production macro experiment is active. Otherwise probe pass 0 marches all
                // steps at once.
                if ((!macroExperiment || macroProductionGas) && !cached && TotalSteps == 112)
                {
                    owner.Draw(2, owner.tiles[1], face, 0, 0, edge, 0, false);
                    return;
                }
                owner.properties.SetInteger("uProbeStart", 0);
                owner.properties.SetInteger("uProbeCount", TotalSteps);
                owner.properties.SetInteger("uProbeCached", cached ? 1 : 0);
                owner.properties.SetInteger("uProbeControl", 0);
                Draw(0, owner.tiles[1], edge, 0);
            }
            private void Pack(int edge)
            {
                StateInputs();
                Draw(2, owner.tiles[1], edge, 0);
            }
            private void Galaxies(int face, int edge)
            {
                for (int i = 0; i < owner.recipe.galaxies.Length; i++)
                {
                    owner.BindGalaxy(i);
                    owner.Draw(3, owner.tiles[2 + i], face, 0, 0, edge, 0, false);
                }
            }
            private void Compose(int face, int x, int y, int edge)
            {
                owner.Draw(4, owner.cells[0], face, x, y, edge, 0, false);
                owner.Draw(5, owner.attenuation, face, x, y, edge, 0, false);
            }
            /// <summary>
            /// Records the tile chain up to step first and submits it. With first 0 a zero-count
            /// Slice still resets and swaps the state sets.
            /// </summary>
            public void PrepareMicro(int face, int x, int y, int edge, int first, bool cached)
            {
                Idle(); Region(face, x, y, edge);
                if (first < 0 || first > TotalSteps) throw new ArgumentOutOfRangeException("first");
                owner.Draw(1, owner.tiles[0], face, 0, 0, edge, 0, false);
                FullGas(face, edge, cached); Galaxies(face, edge);
                if (first > 0) Slice(0, first, edge, cached);
                else Slice(0, 0, edge, cached);
                Submit();
            }
            public void RecordMicro(string pass, int face, int x, int y, int edge, int first, int count, bool cached)
            {
                Idle(); Region(face, x, y, edge);
                // The step range must fit in TotalSteps. Example: with 112 steps, first 100 and
                // count 12 pass, count 13 throws.
                if (first < 0 || count < 0 || first > TotalSteps || count > TotalSteps - first) throw new ArgumentOutOfRangeException("step range");
                // Passes are only recorded here; the caller submits them.
                switch (pass)
                {
                    case "GAS": FullGas(face, edge, cached); break;
                    case "GAS-CONTROL": Draw(3, owner.tiles[1], edge, 0); break;
                    case "SLICE": Slice(first, count, edge, cached); break;
                    case "SLICE-CONTROL": Slice(first, count, edge, cached, true); break;
                    case "PACK": Pack(edge); break;
                    case "GAL": Galaxies(face, edge); break;
                    case "COMPOSE-ATT": Compose(face, x, y, edge); break;
                    default: throw new ArgumentException("Неизвестный проход опыта: " + pass);
                }
            }
            /// <summary>
            /// Renders the production shadow once per slice, passing the slice index through
            /// uSlice.
            /// </summary>
            public void RecordShadow()
            {
                Idle();
                for (int slice = 0; slice < ShadowSize; slice++)
                {
                    owner.properties.SetFloat("uSlice", slice);
                    owner.Draw(0, owner.shadow, 0, 0, 0, ShadowSize, slice, false);
                }
            }
            public void RecordBakeSlice(int z)
            {
                Idle();
                if (z < 0 || z >= Grid) throw new ArgumentOutOfRangeException("z");
                owner.properties.SetFloat("uProbeSlice", z);
                Draw(4, density, Grid, z);
            }
            public void RecordFace(int face, int quantum, bool cached)
            {
                Idle();
                // Quantum 0 uses the full gas march; 4, 8 or 16 split it into slices, with
                // StepCount sizing the last one.
                if (quantum != 0 && quantum != 4 && quantum != 8
                    && quantum != 16) throw new ArgumentOutOfRangeException("quantum");
                // The face is covered in CalibrationSize blocks, each running the whole tile chain
                // before composing into cell 0.
                for (int y = 0; y < owner.size; y += CalibrationSize)
                for (int x = 0; x < owner.size; x += CalibrationSize)
                {
                    Region(face, x, y, CalibrationSize);
                    owner.Draw(1, owner.tiles[0], face, 0, 0, CalibrationSize, 0, false);
                    if (quantum == 0) FullGas(face, CalibrationSize, cached);
                    else
                    {
                        for (int first = 0; first < TotalSteps; first += quantum)
                            Slice(first, SkyV7KernelProbePlan.StepCount(first, quantum, TotalSteps), CalibrationSize, cached);
                        Pack(CalibrationSize);
                    }
                    Galaxies(face, CalibrationSize); Compose(face, x, y, CalibrationSize);
                }
                int next = 0;
                // Stars are drawn repeatedly, with next as a cursor, until the draw reports it is
                // finished.
                do { } while (!owner.stars.Draw(owner.commands, owner.cells[0], owner.attenuation, face, owner.size, ref next));
            }
            public void RecordMips() { Idle(); owner.commands.GenerateMips(owner.cells[0]); }
            public void Submit()
            {
                Idle();
                owner.Submit("SkyV7.KERNEL_PROBE");
            }
            /// <summary>
            /// Throws instead of freeing textures the GPU may still use. Otherwise it clears
            /// unsubmitted commands before releasing every target and the material.
            /// </summary>
            public void Dispose()
            {
                if (Pending) throw new InvalidOperationException("Освобождение опыта до GPU completion запрещено");
                owner.commands.Clear();
                Free(ref density);
                Free(ref macro);
                Free(ref pf);
                for (int i = 0; i < 2; i++)
                    for (int j = 0; j < 3; j++) Free(ref state[i][j]);
                Destroy(probe);
            }

            /// <summary>
            /// Macro and pf volumes share one grid, and their uProbeGrid and radius override those
            /// set by AllocateDensity.
            /// </summary>
            private void AllocateMacro(int grid)
            {
                Idle();
                Free(ref macro); Free(ref pf);
                macro = Target("SkyV7 probe warp-Hl", grid, GraphicsFormat.R16G16B16A16_SFloat, TextureDimension.Tex3D, false);
                pf = Target("SkyV7 probe pf", grid, GraphicsFormat.R16_SFloat, TextureDimension.Tex3D, false);
                owner.properties.SetTexture("uProbeMacro", macro);
                owner.properties.SetTexture("uProbePf", pf);
                owner.properties.SetFloat("uProbeGrid", grid);
                owner.properties.SetFloat("uProbeRadius", SkyV7KernelProbePlan.VolumeRadius(grid));
                macroGrid = grid;
            }
            /// <summary>
            /// Order matters: density resets to 4, then macro takes the variant grid only for field
            /// variants. A density variant then reallocates density at its grid, so the shared grid
            /// uniforms end on the variant's grid. uProbeField is 1 only for field variants.
            /// </summary>
            public void ConfigureMacro(SkyV7MacroProbePlan.Variant variant)
            {
                Idle();
                if (variant.Size != owner.size) throw new ArgumentException("Размер варианта и RT различается");
                AllocateDensity(4);
                AllocateMacro(variant.Grid > 0 && !variant.Density ? variant.Grid : 4);
                if (variant.Density) AllocateDensity(variant.Grid);
                TotalSteps = variant.Steps;
                macroExperiment = true;
                // Only these two variant names let FullGas use the production gas pass during a
                // macro experiment.
                macroProductionGas = variant.Name == "base" || variant.Name == "base-1024";
                densityExperiment = variant.Density;
                owner.properties.SetInteger("uProbeField", variant.Grid > 0 && !variant.Density ? 1 : 0);
                owner.properties.SetInteger("uProbeHr", variant.Hr);
                owner.properties.SetInteger("uProbeFb", variant.Fb);
                owner.properties.SetFloat("uProbeJitter", variant.Jitter);
            }
            /// <summary>
            /// Writes slice z of both macro volumes at once through two render targets with probe
            /// pass 5.
            /// </summary>
            public void RecordMacroSlice(int z)
            {
                Idle(); if (z < 0 || z >= macroGrid) throw new ArgumentOutOfRangeException("z");
                owner.properties.SetFloat("uProbeSlice", z);
                var targets = new[] { new RenderTargetIdentifier(macro, 0, CubemapFace.Unknown, z),
                    new RenderTargetIdentifier(pf, 0, CubemapFace.Unknown, z) };
                owner.commands.SetRenderTarget(targets, BuiltinRenderTextureType.None, 0, CubemapFace.Unknown, z);
                owner.commands.SetViewport(new Rect(0, 0, macroGrid, macroGrid));
                owner.commands.DrawProcedural(Matrix4x4.identity, probe, 5, MeshTopology.Triangles, 3, 1, owner.properties);
            }
            public void RecordMacroShadow()
            {
                Idle(); if (!macroExperiment) throw new InvalidOperationException("Не выбран macro опыт");
                // Density variants and runs without a field volume reuse the production shadow;
                // field variants use probe pass 6.
                if (densityExperiment || macroGrid == 4) { RecordShadow(); return; }
                for (int slice = 0; slice < ShadowSize; slice++)
                {
                    owner.properties.SetFloat("uSlice", slice);
                    Draw(6, owner.shadow, ShadowSize, slice);
                }
            }
            /// <summary>
            /// Blocks until the GPU finishes. The time covers recording, submission and readback of
            /// cell 0's smallest mip, so CPU recording cost is included. The command buffer is
            /// cleared even on failure.
            /// </summary>
            public double MeasureCompleted(Action record)
            {
                Idle();
                var timer = Stopwatch.StartNew();
                try
                {
                    record();
                    Submit();
                    var request = AsyncGPUReadback.Request(owner.cells[0], owner.cells[0].mipmapCount - 1, GraphicsFormat.R32G32B32A32_SFloat);
                    request.WaitForCompletion();
                    AsyncGPUReadback.WaitAllRequests();
                    var elapsed = timer.Elapsed.TotalMilliseconds;
                    owner.Pump();
                    if (!request.done || request.hasError || ResourcesLost)
                        throw new InvalidOperationException("Macro probe GPU completion failed: " + Failure);
                    return elapsed;
                }
                finally { owner.commands.Clear(); }
            }
            /// <summary>
            /// Records a whole cube without submitting: the density or macro volume if any, then
            /// shadow, six faces with the full gas march, then mips. Faces are cached only for
            /// density runs.
            /// </summary>
            public void RecordMacroWhole()
            {
                Idle();
                if (densityExperiment)
                {
                    for (int z = 0; z < Grid; z++) RecordBakeSlice(z);
                }
                else if (macroGrid > 4)
                {
                    for (int z = 0; z < macroGrid; z++) RecordMacroSlice(z);
                }
                RecordMacroShadow();
                for (int face = 0; face < 6; face++) RecordFace(face, 0, densityExperiment);
                RecordMips();
            }
        }

        private sealed partial class NativePacketGpu : IDisposable
        {
            private readonly SkyV7UnityBackend engine;
            private Slot recording;
            private CommandBuffer scratch;
            private bool renderHook;

            /// <summary>
            /// Four slots bound how many packets can be recording or in flight at once.
            /// </summary>
            private readonly Slot[] slots = new Slot[4];
            /// <summary>
            /// Reports the first slot's timer note, or "disabled" when there is none.
            /// </summary>
            public string TimerProvider { get { return slots[0]?.Timer?.Note ?? "disabled"; } }
            public int Count { get; private set; }

            /// <summary>
            /// Each slot gets its own command buffer and optional timer, created only when
            /// telemetry is enabled. Without fences it also gets a four-float readback array. Its
            /// readback callback marks the slot Done, keeps the error flag and counts callbacks.
            /// The render-submission hook is acquired last; renderHook records that it was taken.
            /// </summary>
            public NativePacketGpu(SkyV7UnityBackend engine)
            {
                this.engine = engine;
                try
                {
                    for (int index = 0; index < slots.Length; index++)
                    {
                        var slot = slots[index] = new Slot { Commands = new CommandBuffer { name = "SkyV7 render packet " + index } };
                        slot.Timer = new SkyV7OptionalGpuTimer(() => engine.EnableGpuTelemetry ? SkyV7OwnedGpuTimer.Create() : null);
                        if (!engine.useFence) slot.Data = new NativeArray<float>(4, Allocator.Persistent);
                        slot.Callback = request =>
                        {
                            slot.Failed = request.hasError;
                            slot.Done = true;
                            engine.callbackCount++;
                        };
                    }
                    SkyV7RenderSubmission.Acquire();
                    renderHook = true;
                }
                catch { Dispose(); throw; }
            }

            /// <summary>
            /// A slot already being recorded is resumed by swapping engine.commands back to it;
            /// resuming while already active throws. Otherwise the first slot without a packet is
            /// cleared and its timer started. False means all four slots are busy.
            /// </summary>
            public bool BeginRecording()
            {
                if (recording != null) { if (scratch != null) throw new InvalidOperationException("Nested native packet"); scratch = engine.commands; engine.commands = recording.Commands; return true; }
                foreach (var slot in slots)
                {
                    if (slot.Packet != null) continue;
                    recording = slot; scratch = engine.commands; engine.commands = slot.Commands;
                    slot.Commands.Clear(); slot.Timer.Begin(slot.Commands);
                    return true;
                }
                return false;
            }
            /// <summary>
            /// Restores the engine's previous buffer while the slot stays reserved for a later
            /// BeginRecording.
            /// </summary>
            public void PauseRecording() { engine.commands = scratch; scratch = null; }
            /// <summary>
            /// Discards the slot's recorded commands, restores the engine buffer if recording was
            /// active, and releases the slot reservation.
            /// </summary>
            public void CancelRecording()
            {
                if (recording == null) return;
                recording.Commands.Clear();
                if (scratch != null) PauseRecording();
                recording = null;
            }
        }
    }
}
