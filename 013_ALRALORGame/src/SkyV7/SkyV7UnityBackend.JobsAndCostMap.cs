/*
 * Records sky-cell generation as a sequence of small GPU command portions. It tracks when
 * submitted work has completed, warms up passes ahead of a job, releases engine and cell
 * resources, and reports resource counts and byte estimates. RecordPortion moves one cursor
 * through the field plan, then shadow slices, then per-face tiles, then a star phase for each
 * face, and finally mip generation. Pump polls completion and applies finish and release requests
 * only once nothing is awaiting the GPU. The nested NativeCommands runs a cost-map stage: it
 * probes march ranges with asynchronous readbacks, builds a calibration plan from the measured
 * peaks, and issues calibrations one packet at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Texture2DArray = UnityEngine.Texture2DArray;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;
using ALRALOR.Shared.Sky.V7.Runtime;

namespace ALRALOR.Game.SkyV7
{
    // Асинхронный Unity backend генератора.
    // Под-проходы пишут в изолированные RT; CPU никогда не получает GetPixels.
    public sealed partial class SkyV7UnityBackend : ISkyV7CalibrationRetiree,
        ISkyV7NativeDevice, ISkyV7NativeFailureDiagnostics, ISkyV7ResidentNativeDevice,
        ISkyV7NativeProgramDevice, ISkyV7NativeGpuCoverage, ISkyV7NativeCellResources<RenderTexture>,
        ISkyV7NativeStarAttenuation<RenderTexture>, ISkyBuildBackend
    {
        /// <summary>
        /// Each call records exactly one step and returns. The field plan is drawn first until it
        /// reports Done, then one shadow slice per call until slice reaches ShadowSize, and only
        /// then the cube tiles. Because every branch returns, the caller must keep calling until
        /// mipsSubmitted is set.
        /// </summary>
        private void RecordPortion()
        {
            if (!fieldPlan.Done) { RecordField(CalibrationSize); return; }
            if (slice < ShadowSize)
            {
                properties.SetFloat("uSlice", slice);
                commands.BeginSample("SkyV7.SHADOW");
                Draw(0, shadow, 0, 0, 0, ShadowSize, slice++, false);
                commands.EndSample("SkyV7.SHADOW");
                return;
            }
            // Despite its name, tilesPerCell counts the tiles on one face, so dividing tileIndex
            // by it gives the face. For example, size 512 and tileSize 128 give 4 tiles per row
            // and 16 per face, and tileIndex 37 falls on face 2.
            int tilesPerFace = size / tileSize;
            int tilesPerCell = tilesPerFace * tilesPerFace;
            int face = tileIndex / tilesPerCell;
            // A face index of 6 or more means all six faces are done. This branch records mip
            // generation for the cell, and for its star-attenuation copy when screen stars are
            // native. It does not move the cursor.
            if (face >= 6)
            {
                commands.BeginSample("SkyV7.MIPS");
                commands.GenerateMips(cells[cell]);
                commands.EndSample("SkyV7.MIPS");
                if (nativeScreenStars) commands.GenerateMips(starAttenuationCells[cell]);
                mipsSubmitted = true;
                return;
            }
            // Phase 1 is the star pass for the current face. It is entered after the face's last
            // tile and left when stars.Draw returns true. At that point tileIndex finally advances
            // to the first tile of the next face.
            if (phase == 1)
            {
                // A starBase of 0 marks the first star call for this face. The face is resolved
                // once here, and the attenuation face is copied into the star-attenuation cell,
                // before stars.Draw starts advancing starBase.
                if (starBase == 0) {
                    ResolveStarFace(cells[cell], face, false);
                    if (nativeScreenStars) commands.CopyTexture(attenuation, 0, 0, starAttenuationCells[cell], face, 0);
                }
                if (stars.Draw(commands, cells[cell], attenuation, face,
                               cells[cell].width, ref starBase))
                {
                    phase = 0; starBase = 0; tileIndex++;
                }
                return;
            }
            // When a march plan exists, the march recording replaces the fixed tile passes below
            // for this portion.
            if (marchPlan != null)
            {
                RecordMarch(SelectDiagnosticWholeRegion(NextMarch(MarchQuantum, false)));
                return;
            }
            // The tile origin is given in texels within the face. Continuing the example with 4
            // tiles per row and tileSize 128, local index 5 is column 1, row 1, which gives an
            // origin of (128, 128).
            int local = tileIndex % tilesPerCell;
            int tileX = (local % tilesPerFace) * tileSize;
            int tileY = (local / tilesPerFace) * tileSize;
            properties.SetInteger(faceId, face);
            properties.SetFloat(sizeId, size);
            properties.SetVector(orgId, new Vector4(tileX, tileY, 0f, 0f));
            commands.BeginSample("SkyV7.TILE");
            // Passes 1 and 2 write into the shared tile targets tiles[0] and tiles[1], and each
            // galaxy j writes into its own target tiles[2 + j]. Pass 4 then composes at the tile's
            // offset into gasFace when it exists, and otherwise straight into the cell.
            Draw(1, tiles[0], face, 0, 0, tileSize, 0, false);
            Draw(2, tiles[1], face, 0, 0, tileSize, 0, false);
            for (int j = 0; j < recipe.galaxies.Length; j++)
            {
                BindGalaxy(j);
                Draw(3, tiles[2 + j], face, 0, 0, tileSize, 0, false);
            }
            Draw(4, gasFace != null ? gasFace : cells[cell], face, tileX, tileY, tileSize, 0, false);
            Draw(5, attenuation, face, tileX, tileY, tileSize, 0, false);
            commands.EndSample("SkyV7.TILE");
            diagnosticTile = tileIndex;
            // The last tile of a face switches to the star phase instead of advancing. The star
            // phase increments tileIndex itself once that face's stars are finished.
            if (local == tilesPerCell - 1) phase = 1;
            else tileIndex++;
        }

        /// <summary>
        /// Returns -1 for a job that is not the active one or that is not positive. Before ready is
        /// set, progress counts shadow slices plus tiles against all slices plus six faces of tiles
        /// plus one, and is capped at 0.99. For example, ShadowSize 64 with 16 tiles per face gives
        /// a denominator of 161, so slice 64 and tileIndex 20 give about 0.52. Math.Max keeps a
        /// zero tileSize from dividing by zero.
        /// </summary>
        public double JobProgress(int job)
        {
            if (job != activeJob || job <= 0) return -1d;
            if (!ready) return Math.Min(0.99,
                (slice + tileIndex) / (double)(ShadowSize + 6 *
                (size / Math.Max(1, tileSize)) * (size / Math.Max(1, tileSize)) + 1));
            return 1d;
        }

        /// <summary>
        /// Without a fence, completion is the readbackDone flag. With a fence, an
        /// InvalidOperationException is reported through Fail only once, because completionFault
        /// latches. The call then returns false, so awaitingGpu stays set.
        /// </summary>
        private bool PollCompletion()
        {
            if (!useFence) return readbackDone;
            try { return fence.passed; } catch (InvalidOperationException e) {
                if (!completionFault) Fail("Ошибка GPU fence после " + LastSubmission + ": " + e.Message);
                completionFault = true; return false;
            }
        }

        public void Pump()
        {
            // Frame timing is polled only for a running active job. A null nativeWork counts as
            // not using the startup recorder.
            if (activeJob > 0 && state == SkyJobState.Running && nativeWork?.UsingStartupRecorder != true)
                frameTiming?.Poll();
            if (awaitingGpu && PollCompletion())
            {
                awaitingGpu = false; completionCount++;
                // In readback mode, a completed transfer can still carry a failure. That failure
                // is raised here, once the submission is known to be finished.
                if (!useFence && readbackFailed)
                {
                    completionFault = true;
                    Fail("Ошибка GPU completion после " + LastSubmission);
                }
            }
            // Requests that are deferred by CancelJob, FinishJob and ReleaseCells take effect only
            // when no GPU work is pending. If release is requested, it runs in the same call right
            // after finish.
            if (finishRequested && !awaitingGpu) {
                activeJob = 0;
                finishRequested = false;
            }
            if (releaseRequested && !awaitingGpu) FreeAll();
        }

        /// <summary>
        /// Nothing is freed here. Cancelling marks the job, drops ready so GetCompletedCell returns
        /// null, and leaves the clearing of activeJob to Pump.
        /// </summary>
        public void CancelJob(int job)
        {
            if (job != activeJob || job <= 0) return;
            state = SkyJobState.Cancelled;
            ready = false;
            finishRequested = true;
        }

        public void FinishJob(int job)
        {
            // A job that is still Running is not finished by this call, but Pump still runs so
            // that pending completion and release requests are processed.
            if (job == activeJob && state != SkyJobState.Running) finishRequested = true;
            Pump();
        }

        /// <summary>
        /// Records nothing, because the mips are recorded by RecordPortion. This only throws unless
        /// the requested cell is ready and no GPU work is in flight.
        /// </summary>
        public void GenerateMips(int targetCell)
        {
            if (targetCell != cell || !ready || awaitingGpu) throw new InvalidOperationException("Mip-цепочка ещё не завершена");
        }

        public RenderTexture GetCompletedCell(int job, int expectedGeneration)
        {
            // The generation check makes a caller holding a stale generation number get null
            // instead of a cell from a newer run.
            if (job <= 0 || job != activeJob || generation != expectedGeneration || !ready || ContextLost) return null;
            return cells[cell];
        }

        /// <summary>
        /// Records a single pass-4 draw of edge 8 on face 0 of the target cell and submits it. The
        /// call is silently skipped for a different engine key, an active job, pending GPU work, an
        /// engine whose tile targets are gone, or an index out of range.
        /// </summary>
        public void TouchCell(string engineKey, int targetCell)
        {
            Pump();
            if (ContextLost || engineKey != key || activeJob != 0 || awaitingGpu || tiles[0] == null ||
                targetCell < 0 || targetCell >= cells.Length) return;
            properties.SetInteger(faceId, 0);
            properties.SetFloat(sizeId, size);
            properties.SetVector(orgId, Vector4.zero);
            commands.BeginSample("SkyV7.TOUCH");
            Draw(4, cells[targetCell], 0, 0, 0, 8, 0, false);
            commands.EndSample("SkyV7.TOUCH");
            Submit("SkyV7.TOUCH");
        }

        /// <summary>
        /// Returns -1 when prewarming is refused, the number of stages left (at least 1) while work
        /// remains or the GPU is busy, and 0 once warmStage reaches WarmStages. A targetCell of -1
        /// warms into the small target instead of a cell. Each call records and submits at most one
        /// stage.
        /// </summary>
        public int PrewarmStep(string engineKey, int targetCell)
        {
            Pump();
            if (ContextLost || engineKey != key || activeJob != 0 || tiles[0] == null ||
                targetCell < -1 || targetCell >= cells.Length) return -1;
            if (awaitingGpu) return Math.Max(1, WarmStages - warmStage);
            if (warmStage == WarmStages) return 0;

            RenderTexture target = targetCell < 0 ? small : cells[targetCell];
            properties.SetInteger(faceId, 0);
            properties.SetFloat(sizeId, target.width);
            properties.SetVector(orgId, Vector4.zero);
            commands.BeginSample("SkyV7.PREWARM");
            // The first NeighbourBackgroundWarmStages stages warm background passes. Later stages
            // are renumbered from 0, so with three background stages, warmStage 5 becomes
            // instruction stage 2 and warms pass 2.
            int instructionStage = warmStage - NeighbourBackgroundWarmStages;
            if (instructionStage < 0)
                WarmOneBackgroundPass(warmStage);
            else if (FieldEnabled && warmStage == WarmStages - 1)
            {
                // The field is warmed on its grid plan with edge 8. The plan is then reset to the
                // calibration-size plan so that a later job starts its field from the beginning.
                fieldPlan.Reset(true, FieldGrid);
                RecordField(8);
                fieldPlan.Reset(false, CalibrationSize);
            }
            else { switch (instructionStage) {
                case 0:
                    if (recipe.front == null) break;
                    properties.SetFloat("uSlice", 0f);
                    Draw(0, shadow, 0, 0, 0, NeighbourPreparation ? 8 : ShadowSize, 0, false);
                    break;
                case 1: Draw(1, tiles[0], 0, 0, 0, 8, 0, NeighbourPreparation); break;
                case 2: Draw(2, tiles[1], 0, 0, 0, 8, 0, false); break;
                case 3:
                    if (recipe.galaxies.Length == 0) break;
                    BindGalaxy(0);
                    Draw(3, tiles[2], 0, 0, 0, 8, 0, false);
                    break;
                case 4:
                    Draw(4, target, 0, 0, 0, 8, 0, NeighbourPreparation);
                    ResolveStarFace(target, 0, true);
                    break;
                case 5: Draw(5, attenuation, 0, 0, 0, 8, 0, NeighbourPreparation); break;
                // Instruction stages 8 to 14 warm march steps 0 to 6. Every other stage not
                // matched above, such as 6, 7 and anything from 15 up, warms stars with
                // instructionStage - 6, so 6 maps to 0 and 15 maps to 9.
                case 8: case 9: case 10: case 11: case 12: case 13: case 14:
                    PrewarmMarch(instructionStage - 8, target); break;
                default: stars.Prewarm(commands, target, attenuation, instructionStage - 6); break;
            } }
            commands.EndSample("SkyV7.PREWARM");
            // The stage advances and a submission is made even when a case recorded nothing, such
            // as when there is no front recipe or no galaxies.
            warmStage++;
            Submit("SkyV7.PREWARM");
            return Math.Max(1, WarmStages - warmStage);
        }

        public bool RestoreAfterContextLoss() { return false; }

        /// <summary>
        /// A close request is ignored while a job is active or GPU work is pending.
        /// </summary>
        public void CloseEngine(string engineKey)
        { if (engineKey == key && activeJob == 0 && !awaitingGpu) CloseEngineResources(); }

        /// <summary>
        /// Frees only engine-level state: background cache, stars, field, owned textures, material,
        /// recipe and shadow. Cells, tile targets and the command buffer remain. Setting key to
        /// null makes later TouchCell and PrewarmStep calls with a non-null key return early.
        /// </summary>
        private void CloseEngineResources()
        {
            FreeBackgroundCache();
            stars?.Dispose(); stars = null; CloseField();
            foreach (Texture owned in engineTextures) Destroy(owned);
            engineTextures.Clear(); engineTextureBytes = 0; Destroy(material); material = null;
            properties = null; recipe = null; key = null; Free(ref shadow);
        }

        /// <summary>
        /// Release is deferred through releaseRequested. The immediate Pump frees everything at
        /// once if the GPU is idle, and otherwise a later Pump does it.
        /// </summary>
        public void ReleaseCells()
        { releaseRequested = true; ready = false; state = SkyJobState.Cancelled; Pump(); }

        private void FreeAll()
        {
            // frameTiming is detached before teardown, so a Pump during teardown sees null and
            // skips polling. It is disposed only after the command buffer has been released.
            SkyV7N1FrameTiming ownedTiming = frameTiming;
            frameTiming = null;
            CloseEngineResources();
            FreeMarch();
            for (int i = 0; i < cells.Length; i++) Free(ref cells[i]);
            for (int i = 0; i < starAttenuationCells.Length; i++) Free(ref starAttenuationCells[i]);
            for (int i = 0; i < 4; i++) Free(ref tiles[i]);
            Free(ref small); Free(ref attenuation); Free(ref gasFace);
            Free(ref completionTarget);
            if (completionData.IsCreated) completionData.Dispose();
            commands?.Dispose(); commands = null;
            activeJob = 0; releaseRequested = false;
            ownedTiming?.Dispose();
        }

        /// <summary>
        /// Returns a count and a byte estimate for each resource kind. Cell bytes assume 6 faces at
        /// 8 bytes per texel over the full mip chain of OutputSize, for every cell and
        /// star-attenuation cell. A material byte count of -1 means unknown. The shadow texture is
        /// charged a fixed 8192000 bytes.
        /// </summary>
        public SkyResourceTally Tally(SkyResourceKind kind)
        {
            switch (kind)
            {
                case SkyResourceKind.Cell:
                    return new SkyResourceTally(cells[0] == null ? 0 : cells.Length + starAttenuationCells.Length,
                        cells[0] == null ? 0 : (cells.Length + starAttenuationCells.Length) *
                        6L * 8L * MipTexels(OutputSize));
                case SkyResourceKind.Small:
                    return new SkyResourceTally(small == null ? 0 : 1,
                        small == null ? 0 : 6L * 8L * MipTexels(16));
                case SkyResourceKind.Material:
                    return new SkyResourceTally(material == null ? 0 : stars == null ? 1 : 2,
                        material == null ? 0 : -1);
                case SkyResourceKind.Texture:
                    return new SkyResourceTally(engineTextures.Count + BackgroundTextureCount +
                        (fieldMacro == null ? 0 : 2) + (shadow == null ? 0 : 1) +
                        (stars == null ? 0 : stars.ResourceCount),
                        engineTextureBytes + BackgroundTextureBytes + FieldBytes +
                        (shadow == null ? 0 : 8192000L) +
                        (stars == null ? 0 : stars.KnownBytes));
                case SkyResourceKind.Job:
                    return new SkyResourceTally(activeJob == 0 ? 0 : 1, 0L);
                case SkyResourceKind.RenderTarget:
                    // The tile group counts as five targets: four at tileSize squared times 16
                    // bytes, plus one at size squared times 8 bytes. The march state counts as
                    // eight targets. One extra target is reported while a readback-mode transfer
                    // is still pending.
                    int ownedTargets = (costMapTarget == null ? 0 : 1) + (marchState[0] == null ? 0 : 8) +
                        (tiles[0] == null ? 0 : 5) + (gasFace == null ? 0 : 1) + (commands == null ? 0 : 1) +
                        (completionTarget == null ? 0 : 1) + (completionData.IsCreated ? 1 : 0);
                    int transferRelease = awaitingGpu && !useFence ? 1 : 0;
                    return new SkyResourceTally(ownedTargets + transferRelease, (costMapTarget == null ? 0 :
                        16384L) + (marchState[0] == null ? 0 : 8L * tileSize * tileSize * 16L) +
                        (tiles[0] == null ? 0 : 4L * tileSize * tileSize * 16L + (long)size * size * 8L) +
                        (gasFace == null ? 0 : (long)size * size * 8L) +
                        (commands == null ? 0 : commands.sizeInBytes) +
                        (completionTarget == null ? 0 : 16) + (completionData.IsCreated ? 16 : 0));
                default: return default(SkyResourceTally);
            }
        }

        /// <summary>
        /// Sums the texels of every mip level by halving the width until it reaches 0. For example,
        /// 16 gives 256 + 64 + 16 + 4 + 1 = 341, and an odd width such as 6 gives 36 + 9 + 1 = 46.
        /// </summary>
        private static long MipTexels(int width)
        { long sum = 0; for (; width > 0; width >>= 1) sum += (long)width * width; return sum; }

        /// <summary>
        /// A serializable record of one cadence measurement. Its status starts as "INCOMPLETE" and
        /// its note starts empty until it is filled in.
        /// </summary>
        [Serializable] public sealed class CadenceResult
        {
            public string mode; public int repetition; public int packets; public int draws;
            public int measuredPackets; public int maximumBytes;
            public double ownedGpuMs; public double wallMs;
            public string status = "INCOMPLETE"; public string note = "";
        }

        /// <summary>
        /// A blocking diagnostic read of one pixel's trace. It draws the TRACE_READ pass into an
        /// 8x1 readable target and executes and clears the command buffer immediately, which also
        /// runs anything recorded before it. It then waits for the readback, decodes the words and
        /// appends one JSON line to the trace file. It throws if the pass is missing or the
        /// readback fails.
        /// </summary>
        private void MarchProbe(string pass, SkyV8MarchStep step, int node, RenderTexture[] sources, int offset,
            ref TraceDispatch d, ref TraceBuffers buffers)
        {
            for (int i = 0; i < 4; i++) properties.SetTexture("uTrace" + i, sources[offset + i]);
            properties.SetVector("uTracePixel", new Vector4(d.px, d.py, 0, 0));
            commands.DisableScissorRect();
            commands.SetRenderTarget(d.readable);
            commands.SetViewport(new Rect(0, 0, 8, 1));
            int uavPass = material.FindPass("TRACE_READ");
            if (uavPass < 0) throw new InvalidOperationException("Generated kernel lacks TRACE_READ");
            commands.DrawProcedural(Matrix4x4.identity, material, uavPass, MeshTopology.Triangles, 3, 1, properties);
            SkyV7DiagnosticBatch.ValidateBytes(commands.sizeInBytes);
            Graphics.ExecuteCommandBuffer(commands); commands.Clear();
            AsyncGPUReadbackRequest request = AsyncGPUReadback.Request(d.readable, 0, 0, 8, 0, 1, 0, 1,
                UnityEngine.Experimental.Rendering.GraphicsFormat.R32G32B32A32_SFloat);
            request.WaitForCompletion();
            if (request.hasError) throw new IOException("March trace readback failed");
            uint[] got = SkyV8MarchPlan.DecodeTraceWords(request.GetData<float>(0).ToArray());
            buffers.file.WriteLine(JsonUtility.ToJson(new MarchTraceRow { pass = pass, face = d.face, x = d.x, y = d.y,
                k = MarchQuantum, part = step.Part, half = step.Half, galaxy = step.Galaxy, first = step.First,
                count = step.Count, node = node, words = got }));
        }

        /// <summary>
        /// Draws the chosen trace pass into the trace targets, with the scissor limited to the
        /// single pixel (px, py), and then reads that pixel back through MarchProbe. The pass name
        /// depends on whether the step is a galaxy step and whether it continues an earlier step.
        /// </summary>
        private void BoundedProbe(SkyV8MarchStep step, int node, bool continuation, bool gal,
            ref TraceDispatch d, ref TraceBuffers buffers)
        {
            BindMarchStep(step, d.face, d.ox, d.oy, size);
            properties.SetInteger("uTracePart", step.Part);
            properties.SetInteger("uTraceHalf", step.Half);
            properties.SetInteger("uTraceIndex", node);
            commands.SetRenderTarget(d.targets, new RenderTargetIdentifier(BuiltinRenderTextureType.None));
            commands.SetViewport(new Rect(0, 0, tileSize, tileSize));
            commands.EnableScissorRect(new Rect(d.px, d.py, 1, 1));
            string name = gal ? (continuation ? "TRACE_KGAL" : "TRACE_GAL") : (continuation ? "TRACE_KVEIL" : "TRACE_VEIL");
            int pass = material.FindPass(name);
            if (pass < 0) throw new InvalidOperationException("Generated kernel lacks " + name);
            commands.DrawProcedural(Matrix4x4.identity, material, pass, MeshTopology.Triangles, 3, 1, properties);
            MarchProbe(name, step, node, d.trace, 0, ref d, ref buffers);
        }

        private sealed partial class NativeCommands : ISkyV7JobCommands, ISkyV7JobDiagnostics,
            ISkyV7JobProgressDiagnostics, ISkyV7UnsubmittedWork
        {
            /// <summary>
            /// mapRange, mapFace and mapRow form the probing cursor: rows advance by 8 up to 32,
            /// then the face advances to 6, then the range advances. mapReads counts cost readbacks
            /// that are still in flight.
            /// </summary>
            internal SkyV8CostMap costMap; internal int mappedMinimums;
            int mapRange, mapFace, mapRow, mapReads;
            int calibrationIndex;
            int marchPacketOrdinal;
            internal readonly SkyV7UnityBackend engine;
            internal int id;
            readonly string key;
            readonly int cell;
            readonly int generation;
            readonly SkyV7FrameBudget budget;
            int partialPixels;
            bool gpuFailed;
            SkyV8MarchStep[] preStartupMarchPlan;
            bool startupRevoked;
            bool startupRestarted;
            SkyV7StartupPacket? startupRecording;
            double startupCpuMs;
            double startupMaxSliceMs;
            int startupRecordingFrames;
            int startupRejected;
            int startupMaxReceiptFrames;
            int startupPackets;
            int startupCompleted;
            int startupPortions;
            int startupMaxBytes;
            int startupFirstFrame;
            int startupLastFrame;
            /// <summary>
            /// Builds a tab-separated table with a fixed header row followed by one line per
            /// recorded admission row.
            /// </summary>
            internal string AdmissionEvidence { get { return
                "frame\tpass\tworkUnits\tpredictedMs\tgpuMs\tissueAllowance\tpriceSource\tallowance\tmsPerWorkUnit\tgrowthHoldUntil\n" +
                string.Join("\n", admissionRows.ToArray()) + "\n"; } }
            internal string CalibrationEvidence { get { return "frame\tpass\tface\tx\ty\tedge\tpart\thalf\tfirst\tcount\tarea\tmarch\tgpuMs\n" +
                string.Join("\n", calibrationRows.ToArray()) + "\n"; } }
            /// <summary>
            /// The cost map is built only once. Each probe-plan step that is a march pass is kept
            /// only if its range string has not been seen before, so mapRanges holds the first step
            /// for each distinct range.
            /// </summary>
            private void EnsureCostMap()
            {
                if (costMap != null) return;
                costMap = new SkyV8CostMap(engine.size, engine.tileSize, 32);
                HashSet<string> ranges = new HashSet<string>();
                foreach (SkyV8MarchStep s in engine.costProbePlan)
                    if (SkyV8CostMap.MarchPass(s.Pass) && ranges.Add(SkyV8CostMap.Range(s)))
                        mapRanges.Add(s);
            }

            /// <summary>
            /// A staged state machine that is called repeatedly. It returns true with a ticket
            /// token when it submits a packet. It returns false with waitReason set while it waits.
            /// It sets finished once calibration is complete. The stages are: probe all ranges,
            /// wait for readbacks and the packet window to drain, build the calibration plan once,
            /// issue calibrations one at a time, and then mark calibration ready.
            /// </summary>
            private bool CostPreparation(out long token, out bool finished)
            {
                token = 0; finished = false; EnsureCostMap();
                // A failure stored by a readback callback surfaces here on the next call, as an
                // exception.
                if (mapFailure.Length > 0) throw new InvalidOperationException(mapFailure);
                if (calibrationReadyFrame >= 0 && calibrationIndex >= calibrationPlan.Count) { finished = true; return false; }
                if (mapRange < mapRanges.Count)
                {
                    if (!window.CanIssue(1, budget.Limit, !double.IsNaN(mapProbeMs))) { waitReason = "map-probe-credit"; return false; }
                    bool timed = SkyV7FrameBudget.Positive(mapProbeMs);
                    int portions = 0; double units = 0;
                    ReadGroup reads = new ReadGroup();
                    // A timed entry within covered budget may batch up to 256 probes. Otherwise
                    // the limit is 4, but an untimed packet still stops after its first probe,
                    // because of the check that follows.
                    int limit = budget.CoveredEntry && timed ? 256 : 4;
                    while (mapRange < mapRanges.Count && portions < limit && budget.CpuRemaining > .25)
                    {
                        double portion = timed ? mapProbeMs : budget.Limit;
                        if (portions > 0 && (!timed || !SkyV8CostModel.FitsPacket(units, portion, budget.Limit))) break;
                        SkyV8MarchStep step = mapRanges[mapRange]; int face = mapFace;
                        engine.RecordCostProbe(step, face, mapRow);
                        // Each probe covers 8 rows, so four probes (rows 0, 8, 16 and 24) complete
                        // one face of 32 rows. For example, mapRow 24 becomes 32, which requests a
                        // readback, resets the row and advances the face.
                        portions++; units += portion; mapRow += 8;
                        if (mapRow == 32)
                        {
                            mapReads++; reads.Count++;
                            // The callback captures this probe's step and face. The finally block
                            // decrements both the global and the per-packet readback counts even
                            // when decoding fails, so waiting never stalls on a failed read.
                            engine.commands.RequestAsyncReadback(engine.costMapTarget, 0, request => {
                                try {
                                    if (request.hasError) mapFailure = "Cost map GPU readback failed";
                                    else {
                                        NativeArray<float> data = request.GetData<float>(0); uint[] raw = new uint[data.Length];
                                        for (int j = 0; j < data.Length; j++)
                                        {
                                            // Each counter must be a finite whole number from 0 to
                                            // 65535 before it is converted to uint. Anything else
                                            // aborts the whole readback.
                                            float v = data[j]; if (float.IsNaN(v) || float.IsInfinity(v) || v < 0 || v > 65535 || v != Math.Floor(v)) throw new InvalidOperationException("Invalid cost readback counter");
                                            raw[j] = (uint)v;
                                        }
                                        costMap.Add(step, face, SkyV8CostMap.OrderReadback(raw, 32));
                                    }
                                } catch (Exception ex) { mapFailure = "Cost map decode: " + ex.Message; }
                                finally { mapReads--; reads.Packet.PendingReadbacks--; }
                            });
                            mapRow = 0; if (++mapFace == 6) { mapFace = 0; mapRange++; }
                        }
                    }
                    // No probes fit, meaning the CPU budget ran out before the first one, so
                    // nothing is reserved or submitted.
                    if (portions == 0) { waitReason = "map-probe-cpu"; return false; }
                    SkyV7NativePacketWindow.Packet frame = window.Reserve(UnityEngine.Time.frameCount, 1, budget.Limit,
                        timed, units, portions, 0, false, false);
                    if (frame == null) throw new InvalidOperationException("Map probe credit missing");
                    // The packet carries the number of readbacks issued for it, and it asks for
                    // timing when the probe cost is not yet known.
                    reads.Packet = frame; frame.PendingReadbacks = reads.Count; frame.RequiresTiming = !timed;
                    mapProbeReceipts.Add(frame.Frame, portions);
                    SubmitCostPacket(frame, units, "map-probe"); token = frame.Ticket; return true;
                }
                // The plan is built only after every probe readback has returned and the packet
                // window is empty, so the map is complete.
                if (mapReads > 0 || window.Count > 0) { waitReason = "map-readback"; return false; }
                // Runs once. For each peak, entries are added in the order 4, 0, 3, 1, 2. Phase 4
                // is a seed, phase 3 a copy, and phase 2 is skipped for a peak with no visits.
                // Phases 1 and 4 use CalibrationSize regions and the others use 64-texel regions.
                if (mapReadyFrame < 0)
                {
                    mapReadyFrame = UnityEngine.Time.frameCount;
                    foreach (KeyValuePair<string, SkyV8CostMap.Peak> item in costMap.Peaks)
                    {
                        SkyV8CostMap.Peak peak = item.Value;
                        int calibrationEdge = CalibrationSize;
                        int controlEdge = 64;
                        int[] order = new int[] { 4, 0, 3, 1, 2 };
                        foreach (int phase in order)
                        {
                            if (phase == 2 && peak.Visits == 0) continue;
                            SkyV8MarchStep step = peak.Step;
                            step.RegionEdge = phase == 1 || phase == 4 ? calibrationEdge : controlEdge;
                            // The region snaps down to its grid. For example, a peak at x = 200
                            // with edge 64 gives RegionX 192.
                            step.RegionX = (peak.X / step.RegionEdge) * step.RegionEdge;
                            step.RegionY = (peak.Y / step.RegionEdge) * step.RegionEdge;
                            step.First = peak.First;
                            // Only phase 2 marches any steps: up to 8, or 4 when the budget limit
                            // is 4 or less, but never more than remain after First.
                            step.Count = phase == 2
                                ? Math.Min(budget.Limit > 4 ? 8 : 4, peak.Step.Count - step.First)
                                : 0;
                            step.Reset = phase == 4;
                            if (phase == 4 && step.Pass == "KGAL") { step.First = 0; step.Part = step.Half = 0; }
                            SkyV8CostFeature feature = costMap.Feature(step, peak.TileIndex);
                            // The feature is measured before the pass is renamed to KCOPY, so the
                            // copy entry carries the cost feature of the unrenamed step.
                            if (phase == 3) { step.Pass = "KCOPY"; step.Reset = false; }
                            calibrationPlan.Add(new Calibration { Kind = item.Key + (phase == 3 ? "/COPY" : phase == 4 ? "/SEED" : ""),
                                Feature = feature, Step = step, Tile = peak.TileIndex, Control = phase >= 3, Seed = phase == 4 });
                        }
                    }
                }
                if (calibrationIndex < calibrationPlan.Count)
                {
                    // Only one calibration is outstanding at a time. The next one waits until the
                    // receipt for the previous one has been removed from calibrations.
                    if (calibrations.Count > 0) { waitReason = "map-calibration-receipt"; return false; }
                    Calibration calibration = calibrationPlan[calibrationIndex++];
                    // Under a small budget limit, an oversized calibration is shrunk to a 64-texel
                    // region and at most 4 steps, and its feature is recomputed for the smaller
                    // shape.
                    if (budget.Limit <= 4 && (calibration.Step.RegionEdge > 64 || calibration.Step.Count > 4))
                    {
                        SkyV8MarchStep clamped = calibration.Step;
                        clamped.RegionEdge = Math.Min(64, clamped.RegionEdge);
                        clamped.Count = Math.Min(4, clamped.Count);
                        calibration.Step = clamped;
                        calibration.Feature = costMap.Feature(clamped, calibration.Tile);
                    }
                    // Tile indices here are on the CalibrationSize grid, not the engine's tileSize
                    // grid. Face and origin are decoded the same way as in RecordPortion.
                    int tilesPerFace = engine.size / CalibrationSize;
                    int local = calibration.Tile % (tilesPerFace * tilesPerFace);
                    int face = calibration.Tile / (tilesPerFace * tilesPerFace);
                    engine.RecordMarchDraw(calibration.Step, face, (local % tilesPerFace) * CalibrationSize,
                        (local / tilesPerFace) * CalibrationSize, CalibrationSize, engine.cells[cell]);
                    // A seed calibration records the same march draw twice and reserves two
                    // portions, to match.
                    if (calibration.Seed) engine.RecordMarchDraw(calibration.Step, face,
                        (local % tilesPerFace) * CalibrationSize, (local / tilesPerFace) * CalibrationSize,
                        CalibrationSize, engine.cells[cell]);
                    SkyV7NativePacketWindow.Packet frame = window.Reserve(UnityEngine.Time.frameCount, 1, budget.Limit,
                        false, budget.Limit, calibration.Seed ? 2 : 1, calibration.Step.RegionEdge, false, false);
                    if (frame == null) throw new InvalidOperationException("Map calibration credit missing");
                    calibrations.Add(frame.Frame, calibration);
                    SubmitCostPacket(frame, budget.Limit, "map-calibration"); token = frame.Ticket; return true;
                }
                if (calibrations.Count > 0) { waitReason = "map-calibration-receipt"; return false; }
                // This runs once. If whole regions are enabled, the march plan is replaced with
                // the whole-region plan for the recipe's galaxy count.
                if (calibrationReadyFrame < 0)
                {
                    calibrationReadyFrame = UnityEngine.Time.frameCount;
                    if (engine.UseWholeRegions)
                        engine.marchPlan = SkyV8MarchPlan.WholeRegions(engine.recipe.galaxies.Length);
                }
                finished = true; return false;
            }
            private void SubmitCostPacket(SkyV7NativePacketWindow.Packet frame, double predicted, string reason, double units = double.NaN)
            {
                engine.NativeLastPacketFrame = UnityEngine.Time.frameCount;
                engine.LastBatchSize = frame.Portions;
                engine.MaximumBatchSize = Math.Max(engine.MaximumBatchSize, frame.Portions);
                // A packet that still needs timing and has no explicit units records a NaN
                // prediction. When units are omitted, the predicted value is used as the work
                // units.
                double timedPrediction = frame.RequiresTiming && double.IsNaN(units) ? double.NaN : predicted;
                waitReason = reason;
                engine.nativePackets.Submit(frame); engine.frameTiming.Record(UnityEngine.Time.frameCount, 1,
                    frame.Portions, double.IsNaN(units) ? predicted : units, frame.TileEdge, timedPrediction);
            }
            /// <summary>
            /// Starts at the maximum edge and halves it until the largest positive predicted
            /// portion fits the mapped portion limit, or until the edge is 64 or less. It considers
            /// galaxy march steps from galRegions.Start up to the first _PACK step. For example, a
            /// maximum of 256 tries 256, then 128, and returns 64 unconditionally.
            /// </summary>
            private int MapRegionEdge(SkyV8MarchStep step, int maximum)
            {
                int edge = maximum;
                while (true)
                {
                    double measured = 0;
                    for (int i = engine.galRegions.Start; i < engine.marchPlan.Length; i++)
                    {
                        SkyV8MarchStep candidate = engine.marchPlan[i];
                        if (candidate.Pass.EndsWith("_PACK")) break;
                        candidate.RegionX = step.RegionX; candidate.RegionY = step.RegionY; candidate.RegionEdge = edge;
                        SkyV8CostFeature measuredFeature = costMap.Feature(candidate, engine.tileIndex);
                        // The observed feature replaces the march count with the full area
                        // whenever any marching was measured, so the estimate assumes every pixel
                        // in the region marches.
                        SkyV8CostFeature observedFeature = new SkyV8CostFeature(measuredFeature.Area,
                                measuredFeature.March > 0 ? measuredFeature.Area : 0);
                        double portion = costModel.Units(candidate, observedFeature);
                        if (SkyV7FrameBudget.Positive(portion)) measured = Math.Max(measured, portion);
                    }
                    if (measured <= budget.MappedPortionLimit(workRegulator) || edge <= 64) return edge;
                    edge /= 2;
                }
            }
        }

    }
}
