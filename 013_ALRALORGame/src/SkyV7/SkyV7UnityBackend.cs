/*
 * Records GPU work for the sky's Unity backend into one shared CommandBuffer, material and
 * MaterialPropertyBlock. That work covers a quarter-size background cache drawn per cube face, a
 * 128-pixel calibration probe, a timed replay of frozen draw packets, a volume field filled one
 * region at a time, and a cursor that walks the march plan through tiles and regions. Draws change
 * the face, size and origin values in the shared block, so later draws depend on what earlier ones
 * left there. For the background cache, AllocateBackgroundCache must run before
 * PrepareBackgroundFace. For calibration, AllocateCalibrationTargets runs first, then
 * PrepareCalibrationTargets until it returns true, then SubmitCalibrationPortion.
 */
using System;
using System.Collections;
using System.Collections.Generic;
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
        /// <summary>
        /// Both stay null unless the background cache is enabled and allocated; BackgroundCacheLost
        /// and BackgroundTextureBytes test them for null first.
        /// </summary>
        private RenderTexture backgroundEmission, backgroundTransmittance;
        // PHASE0_COMPONENT_BEGIN CALIBRATION_MEMORY
        public const int CalibrationSize = 128;
        /// <summary>
        /// PrepareCalibrationTargets advances this counter one clear at a time, and
        /// SubmitCalibrationPortion refuses to run until it equals exactly 167.
        /// </summary>
        private int calibrationClear;   // 0..159=shadow, 160..165=cells, 166=attenuation, 167=done
        /// <summary>
        /// Set only after AllocateCalibrationTargets has created every calibration target;
        /// PrepareCalibrationTargets and SubmitCalibrationPortion throw while it is false.
        /// </summary>
        private bool calibrationTargets;
        // PHASE0_COMPONENT_END CALIBRATION_MEMORY
        private RenderTexture costMapTarget;
        private SkyV8VolumeMode volumeMode;
        /// <summary>
        /// fieldPass holds the index of the FIELD or DENSITY pass, looked up in OpenField and drawn
        /// by RecordField.
        /// </summary>
        private RenderTexture fieldMacro, fieldPf; private int fieldPass;
        public Action<int, int, SkyV8MarchStep> DiagnosticMarchIssued;
        /// <summary>
        /// marchAt indexes marchPlan, and marchOffset counts how many items of that step were
        /// already issued; NextMarch adds the offset to the step's First value.
        /// </summary>
        private SkyV8MarchStep[] marchPlan, costProbePlan; private int marchAt, marchOffset, marchSide;
        private readonly SkyV7KernelVariant kernelVariant;
        private ShaderVariantCollection nativePrograms;
        private bool nativeComposeWarmed, nativeTouchWarmed;
        private SkyV7UnityBackend nativePriceOwner;
        private NativePacketGpu nativePackets;
        private NativeCommands nativeWork;
        private readonly bool nativeScreenStars;
        private SkyV8CostMap diagnosticWholeMap;
        private SkyV8CostModel diagnosticWholeModel;
        private double diagnosticWholeQuota;
        private int diagnosticWholeEdge;
        /// <summary>
        /// Number of shadow slices cleared during calibration; it is also the boundary between the
        /// shadow range and the cell range of calibrationClear.
        /// </summary>
        private const int ShadowSize = 160;
        private readonly bool enabled;
        private int residentCapacityChosen;
        private RenderTexture small, shadow, attenuation, gasFace;
        private Material material;
        private CommandBuffer commands;
        private MaterialPropertyBlock properties;
        private SkyV7UnityParams.RecipeData recipe;
        private string key;
        private int size, tileSize;
        private int nextJob, activeJob, cell, generation, slice, tileIndex, phase;
        private bool awaitingGpu, releaseRequested, mipsSubmitted, ready, finishRequested;
        private GraphicsFence fence;
        private bool useFence;
        private bool readbackDone, readbackFailed, completionFault;
        private RenderTexture completionTarget;
        private NativeArray<float> completionData;
        private readonly Action<AsyncGPUReadbackRequest> completionCallback;
        private int submissionCount, completionCount, callbackCount, lastSubmitFrame;
        private SkyV7N1FrameTiming frameTiming;
        private double jobBudgetMs;
        private SkyV7N1Stars stars;
        private int starBase, warmStage;
        private long engineTextureBytes;

        /// <summary>
        /// The cache is only active when the low background option was requested and the kernel
        /// variant is Current.
        /// </summary>
        public bool BackgroundCacheEnabled { get { return backgroundLow && kernelVariant == SkyV7KernelVariant.Current; } }
        /// <summary>
        /// Reports true when a background texture was allocated but IsCreated() now returns false.
        /// </summary>
        private bool BackgroundCacheLost { get { return backgroundEmission != null && !backgroundEmission.IsCreated() || backgroundTransmittance != null && !backgroundTransmittance.IsCreated(); } }
        private int BackgroundTextureCount { get { return (backgroundEmission != null ? 1 : 0) + (backgroundTransmittance != null ? 1 : 0); } }

        /// <summary>
        /// Two RGBA half-float textures at 8 bytes per texel; for size 512 the edge is 132, giving
        /// 2 * 132 * 132 * 8 = 278784 bytes.
        /// </summary>
        private long BackgroundTextureBytes { get { return backgroundEmission == null ? 0 : 2L * backgroundEmission.width * backgroundEmission.height * 8L; } }

        /// <summary>
        /// backgroundLow is set after the chained constructor finishes, so BackgroundCacheEnabled
        /// can only be true from then on.
        /// </summary>
        public SkyV7UnityBackend(bool enabled, SkyV7KernelVariant kernel, int marchQuantum, bool bgLow) : this(enabled, kernel, marchQuantum) { backgroundLow = bgLow; }

        private void AllocateBackgroundCache()
        {
            // Repeated calls do nothing once the emission texture exists.
            if (!BackgroundCacheEnabled || backgroundEmission != null) return;
            // If any step fails, the catch calls FreeBackgroundCache on whatever was already
            // created and rethrows.
            try
            {
                // Example: size 512 gives an edge of 132, which is the 128-texel face plus 2
                // texels on each side, matching the -2,-2 origin used when drawing.
                int edge = size / 4 + 4; // плитка face может выходить за края TopLeft grid
                backgroundEmission = Target("SkyV8 BG emission", edge, GraphicsFormat.R16G16B16A16_SFloat, TextureDimension.Tex2D, false);
                backgroundTransmittance = Target("SkyV8 BG transmittance", edge, GraphicsFormat.R16G16B16A16_SFloat, TextureDimension.Tex2D, false);
                backgroundEmission.filterMode = backgroundTransmittance.filterMode = FilterMode.Bilinear;
                properties.SetTexture("uBgLowE", backgroundEmission);
                properties.SetTexture("uBgLowT", backgroundTransmittance);
                // The shader receives the inner size without the border, using integer division.
                properties.SetFloat("uBgLowSize", size / 4);
                material.EnableKeyword("U2_SKY_BG_LOW");
            }
            catch { FreeBackgroundCache(); throw; }
        }

        /// <summary>
        /// Records, without submitting, the emission and transmittance passes for one cube face
        /// into commands. Nothing is recorded when the cache already holds that face.
        /// </summary>
        private void PrepareBackgroundFace(int face)
        {
            // backgroundFace remembers which face was drawn last; FreeBackgroundCache sets it to
            // -1 so the next call redraws.
            if (!BackgroundCacheEnabled || backgroundFace == face) return;
            if (backgroundEmission == null || backgroundTransmittance == null) throw new InvalidOperationException("BG_LOW требует WarmEngine до draw");
            // Только BG1: внешняя grid topLeftPx=[-2,-2] size=size/4; GAL-грид tile остаётся неизменным.
            float size0 = properties.GetFloat(sizeId); Vector4 org0 = properties.GetVector(orgId); int face0 = properties.GetInteger(faceId);
            // The face, size and origin captured above are restored in finally, so tile draws
            // recorded after this, including after an exception, keep their own grid settings.
            try
            {
                properties.SetInteger(faceId, face); properties.SetFloat(sizeId, size / 4);
                properties.SetVector(orgId, new Vector4(-2f, -2f, 0f, 0f));
                // Each pass is drawn as one procedural triangle with three vertices into its
                // paired texture, using the full viewport.
                foreach (var pass in new[] { ("BG_LOW_E", backgroundEmission), ("BG_LOW_T", backgroundTransmittance) })
                {
                    int index = material.FindPass(pass.Item1);
                    // Throwing here leaves backgroundFace unchanged, so a later call tries the
                    // face again.
                    if (index < 0) throw new InvalidOperationException("Generated kernel lacks " + pass.Item1);
                    commands.BeginSample("SkyV8." + pass.Item1); commands.SetRenderTarget(pass.Item2); commands.SetViewport(new Rect(0, 0, pass.Item2.width, pass.Item2.height));
                    commands.DrawProcedural(Matrix4x4.identity, material, index, MeshTopology.Triangles, 3, 1, properties); commands.EndSample("SkyV8." + pass.Item1);
                }
                // Only recorded after both passes were added, so a partial recording is never
                // reported as the cached face.
                backgroundFace = face;
            }
            finally { properties.SetInteger(faceId, face0); properties.SetFloat(sizeId, size0); properties.SetVector(orgId, org0); }
        }

        /// <summary>
        /// Index 0 selects the emission pass and target; any other index selects transmittance.
        /// Size and origin are set the same way as in PrepareBackgroundFace.
        /// </summary>
        private void WarmOneBackgroundPass(int index)
        {
            string pass = index == 0 ? "BG_LOW_E" : "BG_LOW_T";
            RenderTexture target = index == 0 ? backgroundEmission : backgroundTransmittance;
            properties.SetFloat(sizeId, size / 4); properties.SetVector(orgId, new Vector4(-2f, -2f, 0f, 0f));
            Draw(material.FindPass(pass), target, 0, 0, 0, 8, 0, false);
        }

        /// <summary>
        /// Resetting backgroundFace to -1 forces PrepareBackgroundFace to redraw after the textures
        /// are recreated.
        /// </summary>
        private void FreeBackgroundCache() { Free(ref backgroundEmission); Free(ref backgroundTransmittance); backgroundFace = -1; }

        /// <summary>
        /// Coroutine that replays frozen packets. Each packet's draws are recorded between timer
        /// Begin and End, a 1x1 marker is cleared to a known color, the buffer is executed, and a
        /// blocking readback must see that color before the timer is polled. The completed callback
        /// receives the result whether the run finishes, stops early or throws.
        /// </summary>
        public IEnumerator DiagnosticCadence(SkyV8CadencePlan.Packet[] plan, bool paced, int repetition, Action<CadenceResult> completed)
        {
            Pump();
            // Runs only in a debug standalone player with no active job, no pending GPU work, no
            // lost context and a non-empty plan.
            if (Application.isEditor || !UnityEngine.Debug.isDebugBuild || activeJob != 0 || HasPendingGpuWork || ContextLost || plan == null || plan.Length == 0)
                throw new InvalidOperationException("Cadence requires drained finished standalone job");
            frameTiming?.FlushEvidence();
            CadenceResult result = new CadenceResult { mode = paced ? "paced" : "continuous", repetition = repetition };
            var timer = new SkyV7OptionalGpuTimer(SkyV7OwnedGpuTimer.Create);
            RenderTexture marker = null;
            NativeArray<float> data = default(NativeArray<float>);
            Stopwatch clock = Stopwatch.StartNew();
            // The finally waits for all readbacks, clears commands, disposes the timer, the array
            // and the marker, sets wallMs and calls completed, even after an exception.
            try
            {
                // A yield break inside try still runs the finally, so completed receives the
                // UNAVAILABLE status.
                if (!timer.Available) { result.status = "UNAVAILABLE"; result.note = timer.Note; yield break; }
                marker = Target("SkyV8 cadence completion", 1, GraphicsFormat.R32G32B32A32_SFloat, TextureDimension.Tex2D, false);
                data = new NativeArray<float>(4, Allocator.Persistent);
                // Starts recording from the first set of march targets.
                marchSide = 0;
                foreach (SkyV8CadencePlan.Packet packet in plan)
                {
                    // In paced mode the coroutine waits packet.Gap frames before each packet; in
                    // continuous mode packets follow each other directly.
                    if (paced) for (int gap = 0; gap < packet.Gap; gap++) yield return null;
                    // A single repetition is stopped with a TimeoutException after 300 seconds of
                    // wall time.
                    if (clock.Elapsed.TotalSeconds > 300) throw new TimeoutException("Cadence repetition timeout");
                    if (packet.Draws.Length < 1 || packet.Draws.Length > 256) throw new InvalidOperationException("Invalid frozen packet");
                    commands.Clear(); timer.Begin(commands);
                    // Decodes tile = face * per * per + row * per + column. Example: size 512 and
                    // tileSize 128 give per = 4, so tile 37 is face 2 with within = 5, at x = 128
                    // and y = 128.
                    foreach (var item in packet.Draws) { int per = size / tileSize; int face = item.Tile / (per * per), within = item.Tile % (per * per); if (face < 0 || face > 5) throw new InvalidOperationException("Invalid cadence tile"); RecordMarchDraw(item.Step, face, within % per * tileSize, within / per * tileSize, tileSize, cells[cell]); SkyV7DiagnosticBatch.ValidateBytes(commands.sizeInBytes); result.draws++; }
                    // The marker clear is recorded after the timed interval, so reading its color
                    // back shows the GPU has executed everything before it.
                    timer.End(commands); commands.SetRenderTarget(marker); commands.SetViewport(new Rect(0, 0, 1, 1)); commands.ClearRenderTarget(false, true, new Color(17f, 23f, 31f, 1f));
                    SkyV7DiagnosticBatch.ValidateBytes(commands.sizeInBytes); result.maximumBytes = Math.Max(result.maximumBytes, commands.sizeInBytes);
                    Graphics.ExecuteCommandBuffer(commands);
                    // WaitForCompletion blocks the main thread until the marker's four floats
                    // arrive in data.
                    var request = AsyncGPUReadback.RequestIntoNativeArray(ref data, marker, 0, null);
                    request.WaitForCompletion();
                    if (!request.done || request.hasError || data[0] != 17f || data[1] != 23f || data[2] != 31f || data[3] != 1f) throw new InvalidOperationException("Cadence completion failed");
                    // Allows up to one second from this point for the timer result, polling every
                    // millisecond.
                    double read, grace = clock.Elapsed.TotalMilliseconds + 1000; int status;
                    while (!timer.TryRead(out read, out status) && timer.Available && clock.Elapsed.TotalMilliseconds < grace) System.Threading.Thread.Sleep(1);
                    // A status other than 1 or a non-positive reading ends the run as UNAVAILABLE
                    // rather than adding a missing interval.
                    if (!timer.Available || status != 1 || !SkyV7FrameBudget.Positive(read)) { result.status = "UNAVAILABLE"; result.note = timer.Note + "; missing owned interval"; yield break; }
                    // commands is cleared so the next packet starts from an empty buffer.
                    result.ownedGpuMs += read; result.measuredPackets++; result.packets++; commands.Clear();
                }
                result.status = "COMPLETE";
            }
            finally { AsyncGPUReadback.WaitAllRequests(); commands.Clear(); timer.Dispose(); if (data.IsCreated) data.Dispose(); Free(ref marker); result.wallMs = clock.Elapsed.TotalMilliseconds; completed(result); }
        }

        // 128-пиксельный пробник. Подготовка: 167 очисток, не больше 16 за кадр.
        public bool AllocateCalibrationTargets()
        {
            // Returns false without changes when unsupported or when cells[0] already exists, so a
            // second call cannot replace live targets.
            if (!Supported || cells[0] != null) return false;
            // On failure, the catch releases cells and returns the result of Fail with the error
            // message.
            try
            {
                // Формат/режим/мипы — как в игре; 128/16 — только размер.
                size = CalibrationSize;
                // Two 128-pixel cube targets with mips plus a 16-pixel cube, all in the format
                // used by the game.
                cells[0] = Target("SkyV7 calibration", size, GraphicsFormat.R16G16B16A16_SFloat, TextureDimension.Cube, true);
                cells[1] = Target("SkyV7 calibration spare", size, GraphicsFormat.R16G16B16A16_SFloat, TextureDimension.Cube, true);
                small = Target("SkyV7 calibration warm", 16, GraphicsFormat.R16G16B16A16_SFloat, TextureDimension.Cube, true);
                commands = new CommandBuffer { name = "SkyV7 calibration" };
                // When the fence cannot be polled, completion is checked through a 1x1 target read
                // into a four-float array instead.
                useFence = CanPollFence;
                if (!useFence)
                {
                    completionTarget = Target("SkyV7 calibration completion", 1, GraphicsFormat.R32G32B32A32_SFloat, TextureDimension.Tex2D, false);
                    completionData = new NativeArray<float>(4, Allocator.Persistent);
                }
                // Resetting calibrationClear to 0 starts the 167-clear sequence, and
                // calibrationTargets enables the calibration methods.
                completionFault = releaseRequested = false; FailureReason = ""; calibrationClear = 0; calibrationTargets = true;
                return true;
            }
            catch (Exception error) { ReleaseCells(); return Fail(error.Message); }
        }

        // PHASE0_COMPONENT_BEGIN CALIBRATION_CLEAR
        public bool PrepareCalibrationTargets(SkyV7FrameBudget budget)
        {
            // Besides its own targets, the probe needs the material and the attenuation target to
            // exist already.
            if (!calibrationTargets || ContextLost || material == null || attenuation == null) throw new InvalidOperationException("Пробник не подготовлен");
            // Nothing is recorded while a previous submission is still on the GPU.
            if (awaitingGpu) return false;
            if (calibrationClear == 167) return true;
            // Caps each call at 16 clears. Starting from 0 this takes ten calls of 16, then a last
            // call of 7: six cube faces and attenuation.
            int target = Math.Min(167, calibrationClear + 16), first = calibrationClear;
            // The loop also stops early when the CPU budget falls to 0.1 or below, leaving the
            // rest for later calls.
            while (calibrationClear < target && budget.CpuRemaining > 0.1d)
            {
                // Passing face -1 together with a depth slice binds one slice of the shadow
                // texture.
                if (calibrationClear < ShadowSize) commands.SetRenderTarget(shadow, 0, unchecked((CubemapFace)(-1)), calibrationClear);
                else if (calibrationClear < 166) commands.SetRenderTarget(cells[0], 0, (CubemapFace)(calibrationClear - ShadowSize));
                else commands.SetRenderTarget(attenuation);
                commands.ClearRenderTarget(false, true, Color.clear);
                calibrationClear++;
            }
            // Submits only when at least one clear was recorded; reaching 167 still returns false,
            // and true comes from the next call.
            if (calibrationClear > first) Submit("SkyV7.CALIBRATION_CLEAR");
            return false;
        }
        // PHASE0_COMPONENT_END CALIBRATION_CLEAR

        // PHASE0_COMPONENT_BEGIN CALIBRATION_STAGE
        public void SubmitCalibrationPortion(int stage)
        {
            // Requires all 167 clears done and no job or GPU work in flight.
            if (!calibrationTargets || calibrationClear != 167 || ContextLost || awaitingGpu || activeJob != 0) throw new InvalidOperationException("Пробник занят или потерял targets");
            if (stage < 0 || stage > 4) throw new ArgumentOutOfRangeException("stage");
            // Each stage sets the cursor fields before recording: slice 80 for stage 0 and 160
            // otherwise, tile 6 only for stage 4, phase 1 for stages 2 and 3, and starBase 1 only
            // for stage 3.
            cell = 0; slice = stage == 0 ? 80 : ShadowSize; tileIndex = stage == 4 ? 6 : 0; phase = stage == 2 || stage == 3 ? 1 : 0; starBase = stage == 3 ? 1 : 0; mipsSubmitted = false;
            // RecordPortion reads the fields set above, so they must be assigned before it runs,
            // and Submit sends what it recorded.
            RecordPortion(); Submit("SkyV7.CALIBRATION_" + stage);
        }
        // PHASE0_COMPONENT_END CALIBRATION_STAGE

        private bool MappedMarch { get { return AdaptiveMarch && UseCostMap && kernelVariant == SkyV7KernelVariant.Current; } }

        public int CostMapPlanes { get { return nativeWork?.costMap?.PlaneCount ?? 0; } }

        public int CostMapReadyFrame { get { return nativeWork?.mapReadyFrame ?? -1; } }

        public int CostCalibrationReadyFrame { get { return nativeWork?.calibrationReadyFrame ?? -1; } }

        public double CostWorkAllowance { get { return nativeWork?.workRegulator.Allowance ?? 0d; } }

        /// <summary>
        /// Reports 0 when the allowance is not positive, rather than a per-unit figure.
        /// </summary>
        public double CostMsPerWorkUnit { get { return nativeWork == null || nativeWork.workRegulator.Allowance <= 0d ? 0d : nativeWork.workRegulator.MsPerUnit; } }

        public int CostFeedbackCount { get { return nativeWork?.workRegulator.Updates ?? 0; } }

        public int CostGrowthHoldUntil { get { return nativeWork?.workRegulator.GrowthHoldUntil ?? -1; } }

        public string CostMapEvidence { get { return nativeWork?.costMap?.Evidence() ?? ""; } }

        public int CostIndivisibleMinimums { get { return nativeWork?.mappedMinimums ?? 0; } }

        public string CostCalibrationEvidence { get { return nativeWork?.CalibrationEvidence ?? ""; } }

        public string CostAdmissionEvidence { get { return nativeWork?.AdmissionEvidence ?? ""; } }

        /// <summary>
        /// Packets needed for calibration, a minimum or a probe after a minimum are reserved as
        /// non-optional and timed. Others are passed as optional. A null from the window is
        /// returned as is.
        /// </summary>
        internal static SkyV7NativePacketWindow.Packet ReserveMappedPacket(SkyV7NativePacketWindow window, int frame,
            double quota, double units, int portions, bool calibration, bool minimum,
            bool probeAfterMinimum = false, bool hasFrameHeadroom = false)
        {
            bool required = calibration || minimum || probeAfterMinimum;
            SkyV7NativePacketWindow.Packet packet = window.Reserve(frame, 1, quota, !required, units, portions,
                0, minimum, hasFrameHeadroom);
            if (packet == null) return null;
            packet.RequiresTiming = required;
            packet.Reprobe = minimum;
            return packet;
        }

        /// <summary>
        /// Draws a cost probe into a 32x8 band starting at row in costMapTarget. The viewport and
        /// scissor keep the draw inside that band.
        /// </summary>
        private void RecordCostProbe(SkyV8MarchStep step, int face, int row)
        {
            // Galaxy steps bind their galaxy and use COST_GAL; every other step uses COST_GAS.
            if (step.Pass == "KGAL") BindGalaxy(step.Galaxy);
            properties.SetInteger(faceId, face); properties.SetFloat(sizeId, size); properties.SetVector(orgId, Vector4.zero);
            properties.SetFloat("uCostGrid", 32f); properties.SetInteger("uCostPart", step.Part); properties.SetInteger("uCostHalf", step.Half); properties.SetInteger("uCostCount", step.Count);
            int pass = FindMarchPass(step.Pass == "KGAL" ? "COST_GAL" : "COST_GAS"); if (pass < 0) throw new InvalidOperationException("Generated cost probe missing");
            commands.SetRenderTarget(costMapTarget); commands.SetViewport(new Rect(0, row, 32, 8)); commands.EnableScissorRect(new Rect(0, row, 32, 8));
            commands.DrawProcedural(Matrix4x4.identity, material, pass, MeshTopology.Triangles, 3, 1, properties); commands.DisableScissorRect();
        }

        /// <summary>
        /// The mode can only change before a key is set and while no native engines exist; after
        /// that, setting it throws.
        /// </summary>
        public SkyV8VolumeMode VolumeMode { get { return volumeMode; } set { if (key != null || nativeEngines.Count != 0) throw new InvalidOperationException("Volume option is fixed for engine lifetime"); volumeMode = value; } }

        /// <summary>
        /// Reads true for any mode other than Off, including Density128; setting true always
        /// selects Field128.
        /// </summary>
        public bool UseField128 { get { return VolumeMode != SkyV8VolumeMode.Off; } set { VolumeMode = value ? SkyV8VolumeMode.Field128 : SkyV8VolumeMode.Off; } }

        public bool FieldEnabled { get { return ActiveVolumeMode != SkyV8VolumeMode.Off; } }

        public int FieldGrid { get { return SkyV8NativeFieldPlan.GridFor(ActiveVolumeMode); } }

        public bool DensityEnabled { get { return ActiveVolumeMode == SkyV8VolumeMode.Density128; } }

        /// <summary>
        /// RGBA16F macro at 8 bytes per voxel plus R16 pf at 2; a 128 grid gives 16777216 + 4194304
        /// = 20971520 bytes.
        /// </summary>
        private long FieldBytes { get { return fieldMacro == null ? 0L : 8L * fieldMacro.width * fieldMacro.height * fieldMacro.volumeDepth + 2L * fieldPf.width * fieldPf.height * fieldPf.volumeDepth; } }

        public int FieldCompletedSlices { get { return fieldPlan.CompletedSlices; } }

        public int FieldPortions { get; private set; }

        /// <summary>
        /// Selects the active volume mode and creates the field textures. The shader is told the
        /// field is disabled until RecordField finishes the plan.
        /// </summary>
        private void OpenField(string inputHash)
        {
            ActiveVolumeMode = SkyV8NativeFieldPlan.Select(VolumeMode, size, kernelVariant == SkyV7KernelVariant.Current, recipe?.front != null, inputHash);
            properties.SetInteger("uFieldEnabled", 0);
            // Other kernel variants keep the mode chosen above but allocate no field textures.
            if (kernelVariant != SkyV7KernelVariant.Current) return;
            fieldPass = material.FindPass(DensityEnabled ? "DENSITY" : "FIELD");
            if (fieldPass < 0) throw new InvalidOperationException("Generated FIELD pass missing");
            // With the field off the textures are still created at edge 1, so the shader bindings
            // exist.
            int edge = FieldEnabled ? FieldGrid : 1;
            fieldMacro = Target("SkyV8 warp/Hl", edge, GraphicsFormat.R16G16B16A16_SFloat, TextureDimension.Tex3D, false);
            // Density mode writes only the macro texture, so pf is a single voxel.
            fieldPf = Target("SkyV8 pf", DensityEnabled ? 1 : edge, GraphicsFormat.R16_SFloat, TextureDimension.Tex3D, false);
            properties.SetTexture("uFieldDensity", fieldMacro); properties.SetTexture("uFieldMacro", fieldMacro); properties.SetTexture("uFieldPf", fieldPf);
            properties.SetFloat("uFieldGrid", FieldGrid); properties.SetFloat("uFieldRadius", SkyV7KernelProbePlan.VolumeRadius(FieldGrid));
        }

        private void ResetField()
        {
            // Restarts the slice plan and the portion count and disables sampling until the field
            // is rebuilt.
            fieldPlan.Reset(FieldEnabled, FieldGrid);
            FieldPortions = 0;
            properties.SetInteger("uFieldEnabled", 0);
        }

        /// <summary>
        /// Takes the next region of at most maximumEdge from the plan and draws it into one slice.
        /// Density mode writes only the macro texture; other modes write both textures as two color
        /// targets without depth.
        /// </summary>
        private void RecordField(int maximumEdge)
        {
            SkyV8NativeFieldPlan.Region region = fieldPlan.Take(maximumEdge);
            properties.SetFloat("uFieldSlice", region.Slice);
            var targets = new[] { new RenderTargetIdentifier(fieldMacro, 0, unchecked((CubemapFace)(-1)), region.Slice), new RenderTargetIdentifier(fieldPf, 0, unchecked((CubemapFace)(-1)), region.Slice) };
            commands.BeginSample("SkyV8.FIELD");
            if (DensityEnabled) commands.SetRenderTarget(targets[0]);
            else commands.SetRenderTarget(targets, new RenderTargetIdentifier(BuiltinRenderTextureType.None), 0, unchecked((CubemapFace)(-1)), region.Slice);
            commands.SetViewport(new Rect(region.X, region.Y, region.Edge, region.Edge)); commands.EnableScissorRect(new Rect(region.X, region.Y, region.Edge, region.Edge));
            commands.DrawProcedural(Matrix4x4.identity, material, fieldPass, MeshTopology.Triangles, 3, 1, properties);
            commands.DisableScissorRect(); commands.EndSample("SkyV8.FIELD");
            FieldPortions++;
            // Sampling is enabled only after the last region, with 2 for density and 1 for field,
            // so the shader never reads a partly built field.
            if (fieldPlan.Done) properties.SetInteger("uFieldEnabled", DensityEnabled ? 2 : 1);
        }

        private void CloseField()
        {
            // Returns the plan to a disabled state and the mode to Off after freeing both
            // textures.
            Free(ref fieldMacro); Free(ref fieldPf); fieldPlan.Reset(false, CalibrationSize); ActiveVolumeMode = SkyV8VolumeMode.Off;
        }

        public int NativeHybridRegions { get; private set; }

        public int MarchQuantum { get; private set; }

        /// <summary>
        /// A MarchQuantum of -1 selects adaptive marching.
        /// </summary>
        public bool AdaptiveMarch { get { return MarchQuantum == -1; } }

        /// <summary>
        /// Adds two warm stages, one per background pass, when neighbour preparation and the
        /// background cache are both on.
        /// </summary>
        private int NeighbourBackgroundWarmStages { get { return NeighbourPreparation && BackgroundCacheEnabled ? 2 : 0; } }

        /// <summary>
        /// Example: a mapped march with the field enabled and the neighbour background gives 15 + 1
        /// + 2 = 18 stages; without a march plan and with no extras it is 8.
        /// </summary>
        private int WarmStages { get { return (marchPlan == null ? 8 : MappedMarch ? 15 : 12) + (FieldEnabled ? 1 : 0) + NeighbourBackgroundWarmStages; } }

        private void SetupMarch(string dna)
        {
            // Collects each galaxy's step count and marks galaxies whose kind is exactly the
            // string Elliptical.
            int[] steps = new int[recipe.galaxies.Length];
            bool[] elliptical = new bool[steps.Length];
            for (int i = 0; i < steps.Length; i++)
            {
                steps[i] = recipe.galaxies[i].steps;
                elliptical[i] = recipe.galaxies[i].kind == "Elliptical";
            }
            marchPlan = SkyV8MarchPlan.Create(dna, recipe.sheets?.Length ?? 0, steps, elliptical, MarchQuantum);
            // The cost probe plan is the same array as the march plan.
            costProbePlan = marchPlan;
        }

        private void WarmMarch()
        {
            // Runs once per plan; a non-null marchState[0] means the targets already exist.
            if (marchPlan == null || marchState[0] != null) return;
            // The 32-pixel cost map exists only for mapped marching, matching the 32-wide bands
            // drawn by RecordCostProbe.
            if (MappedMarch) costMapTarget = Target("SkyV8 cost map", 32, GraphicsFormat.R32G32B32A32_SFloat, TextureDimension.Tex2D, false);
            for (int side = 0; side < 2; side++)
                for (int plane = 0; plane < 4; plane++)
                {
                    // Two sides of four integer planes, stored both flat at index 4 * side + plane
                    // and per side.
                    RenderTexture target = Target("SkyV8 march " + side + "/" + plane, tileSize, GraphicsFormat.R32G32B32A32_UInt, TextureDimension.Tex2D, false);
                    marchState[4 * side + plane] = target;
                    marchTargets[side][plane] = target;
                }
        }

        private void FreeMarch()
        {
            // Clears the hybrid march, the diagnostic cost data, the targets and the march cursor,
            // and starts empty region partitions.
            hybridMarch.Reset();
            diagnosticWholeMap = null; diagnosticWholeModel = null; diagnosticWholeQuota = 0d; diagnosticWholeEdge = 0;
            Free(ref costMapTarget);
            for (int i = 0; i < 8; i++) Free(ref marchState[i]);
            marchAt = marchOffset = marchSide = 0;
            marchRegions = new SkyV7NativeTilePartition();
            galRegions = new SkyV8GalRegions();
        }

        private bool MarchLost
        {
            get
            {
                // True when any allocated march or cost map target reports IsCreated() as false.
                if (costMapTarget != null && !costMapTarget.IsCreated()) return true;
                foreach (RenderTexture state in marchState) if (state != null && !state.IsCreated()) return true;
                return false;
            }
        }

        /// <summary>
        /// Returns the step at the current cursor without advancing it. An active hybrid march
        /// takes precedence over the plan.
        /// </summary>
        private SkyV8MarchStep NextMarch(int maximum, bool covered = false)
        {
            if (hybridMarch.Active) return hybridMarch.Peek;
            // At the very start of a step sequence, galaxy regions left from before are discarded.
            if (marchAt == 0 && marchOffset == 0 && galRegions.Active) galRegions = new SkyV8GalRegions();
            // For a covered tile at a fresh start, the cursor jumps to the first pass for the
            // tile's face (tileIndex / (per * per)) and the cached background face.
            if (covered && marchAt == 0 && marchOffset == 0 && marchRegions.Empty)
            {
                int per = size / tileSize;
                marchAt = SkyV8MarchPlan.FirstTilePass(marchPlan, covered, BackgroundCacheEnabled, tileIndex / (per * per), backgroundFace);
            }
            SkyV8MarchStep step = marchPlan[marchAt];
            // Later portions continue after the offset, and Reset applies only to the first
            // portion.
            step.First += marchOffset;
            step.Reset &= marchOffset == 0;
            // A negative maximum means no limit, and at least one item is issued. Example: Count
            // 10, offset 4 and maximum 3 give 3; maximum 0 gives 1; maximum -1 gives 6.
            if (step.Count > 0) step.Count = Math.Min(Math.Max(1, maximum < 0 ? int.MaxValue : maximum), step.Count - marchOffset);
            if (SkyV8MarchCosts.Spatial(step.Pass))
            {
                // Spatial passes take their region from the tile partition, which is refilled with
                // the whole tile when empty.
                if (marchRegions.Empty) marchRegions.Reset(tileSize);
                step.RegionEdge = marchRegions.PeekEdge(tileSize);
                step.RegionX = marchRegions.Peek.X;
                step.RegionY = marchRegions.Peek.Y;
            }
            // In adaptive mode, galaxy steps always start a galaxy region partition; gas steps
            // start one only in mapped mode.
            if (AdaptiveMarch && (step.Pass == "KGAL" || MappedMarch && step.Pass == "KGAS")) galRegions.Begin(marchAt, tileSize);
            // An active galaxy partition overrides any region set by the spatial branch.
            if (galRegions.Active)
            {
                SkyV7NativeTilePartition.Region region = galRegions.Peek;
                step.RegionX = region.X; step.RegionY = region.Y; step.RegionEdge = region.Edge;
            }
            return step;
        }
    }
}
