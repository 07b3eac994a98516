/*
 * Prepares one neighbouring sky cell as a resumable state machine. Each Step call advances at most
 * one phase against the backend and returns progress, a wait or a refusal as a SkyNeighbourStep.
 * The first successful Step only allocates cells. Later Steps open an engine, wait for it, warm
 * and prewarm it, start and poll a GPU job, then build mips, finish the job and close the engine.
 * BeginFrame tracks context loss between frames, Retire abandons the current work and Release
 * frees the cells, with ResetWork clearing per-work state.
 */
using System;
using ALRALOR.Shared.Sky.V7.Delivery;

namespace ALRALOR.Shared.Sky.V7.Runtime
{
    public sealed class SkyNeighbourExecutor : ISkyNeighbourExecutor
    {
        /// <summary>
        /// Phases run in declaration order. Publish returns to Open through ResetWork.
        /// </summary>
        enum Phase
        {
            Open,
            Engine,
            Warm,
            Prepare,
            Start,
            Build,
            Publish,
        }
        readonly ISkyNeighbourBackend backend;
        readonly SkyStoreSettings settings;
        /// <summary>
        /// These five fields describe the work in progress. allocated and lost outlive it and are
        /// cleared only by Release.
        /// </summary>
        Phase phase;
        string engine;
        int job;
        bool allocated;
        bool lost;
        bool wasWarm;
        bool firstReceipt;

        public SkyNeighbourExecutor(ISkyNeighbourBackend backend, SkyStoreSettings settings)
        {
            this.backend = backend;
            this.settings = settings;
        }

        /// <summary>
        /// Uses 2 cells when the backend exposes no resident capacity.
        /// </summary>
        public int CellCapacity => (backend as ISkyResidentBuildBackend)?.ResidentCellCapacity ?? 2;

        /// <summary>
        /// A job value of 0 means no job has started, so the backend is not queried.
        /// </summary>
        public int ConfirmedPackets => job > 0 ? backend.ConfirmedPackets(job) : 0;

        /// <summary>
        /// Combines the latched flag with the backend's live report, and consults the backend only
        /// while cells are allocated.
        /// </summary>
        public bool ResourcesLost => lost || allocated && backend.NeighbourResourcesLost;

        public void BeginFrame(int frameId, double budgetMs)
        {
            if (!backend.Supported || !allocated || budgetMs <= 0d) return;
            backend.BeginFrame(frameId, budgetMs);
            // A newly detected loss is only latched on this frame. Restoring is tried on a later
            // frame, and the flag clears only if the backend reports success.
            if (!lost)
            {
                if (backend.NeighbourResourcesLost) lost = true;
                return;
            }
            if (backend.RestoreAfterContextLoss()) lost = false;
        }

        public SkyNeighbourStep Step(SkyNeighbourWork work, int frameId, double budgetMs)
        {
            if (!backend.Supported) return Refuse(work, "executor-unsupported");
            // A zero or negative budget waits without changing any state.
            if (budgetMs <= 0d) return new SkyNeighbourStep(work, SkyNeighbourStepKind.AwaitingBudget);
            if (!allocated)
            {
                allocated = backend.AllocateCells(settings.Size, settings.Format);
                if (!allocated) return Refuse(work, "cell-allocation-failed");
                // Выделение нативной памяти — собственный шаг, а не потребление бюджета первого GPU-этапа подготовки.
                return new SkyNeighbourStep(work, SkyNeighbourStepKind.AwaitingProgram, "engine-open");
            }
            // A resident backend may still occupy the target cell, so the wait happens before the
            // engine opens.
            if (phase == Phase.Open &&
                backend is ISkyResidentBuildBackend resident &&
                !resident.CanReplaceCell(work.Cell))
            {
                return new SkyNeighbourStep(work, SkyNeighbourStepKind.AwaitingGpu, "physical-cell-release");
            }
            string runtimeKey = work.Sky.EngineKey;
            // Entry-burst admission is checked on every Step of covered work, not only at Open.
            if (work.CoveredEntryBurst)
            {
                if (!(backend is ISkyNeighbourEntryBurstBackend backstage))
                    return Refuse(work, "entry-burst-unsupported");
                if (!backstage.BeginCoveredEntryBurst(frameId, work))
                    return new SkyNeighbourStep(work, SkyNeighbourStepKind.AwaitingGpu, "entry-burst-admission");
            }
            switch (phase)
            {
                case Phase.Open:
                    // Recorded before opening so that Prepare can report a warm or cold program.
                    wasWarm = backend.CanOpenEngineInFlight(work.Sky.Params);
                    backend.OpenEngine(runtimeKey, work.Sky.LookKey, work.Sky.Params);
                    engine = runtimeKey;
                    phase = Phase.Engine;
                    return new SkyNeighbourStep(work, SkyNeighbourStepKind.AwaitingProgram);
                case Phase.Engine:
                    var status = backend.EngineStatus(runtimeKey);
                    if (status == SkyEngineStatus.Failed) return EngineRefusal(work, "engine-open-failed");
                    if (status != SkyEngineStatus.Ready) return new SkyNeighbourStep(work, SkyNeighbourStepKind.AwaitingProgram);
                    phase = Phase.Warm;
                    return new SkyNeighbourStep(work, SkyNeighbourStepKind.EngineOpened);
                case Phase.Warm:
                    backend.WarmEngine(runtimeKey, settings.Size, settings.Tile);
                    phase = Phase.Prepare;
                    return new SkyNeighbourStep(work, SkyNeighbourStepKind.AwaitingProgram, "small-first-draw");
                case Phase.Prepare:
                    // A negative result is failure, a positive one means more prewarm work
                    // remains, and zero means done.
                    int prewarm = backend.PrewarmStep(runtimeKey, -1);
                    if (prewarm < 0) return EngineRefusal(work, "small-first-draw-failed");
                    if (prewarm > 0) return new SkyNeighbourStep(work, SkyNeighbourStepKind.AwaitingProgram, "small-first-draw");
                    phase = Phase.Start;
                    return new SkyNeighbourStep(work, wasWarm ? SkyNeighbourStepKind.WarmProgramReady : SkyNeighbourStepKind.ColdProgramReady);
                case Phase.Start:
                    // Budgets under 12 ms pass 2, others pass 4. For example, the 4 ms default
                    // gives 2 and 16 ms gives 4.
                    job = backend.StartJob(runtimeKey, work.Cell, work.Generation, budgetMs, budgetMs < 12d ? 2 : 4);
                    if (job <= 0) return JobRefusal(work, "job-start-failed");
                    phase = Phase.Build;
                    return new SkyNeighbourStep(work, SkyNeighbourStepKind.AwaitingGpu);
                case Phase.Build:
                    SkyJobState state = backend.StepJob(job);
                    if (state == SkyJobState.Failed || state == SkyJobState.Cancelled) return JobRefusal(work, "job-failed");
                    if (state == SkyJobState.Ready) phase = Phase.Publish;
                    // The first confirmed packet is reported once, even on the Step where the job
                    // turns Ready. Publish then runs on the next Step.
                    if (!firstReceipt && ConfirmedPackets > 0)
                    {
                        firstReceipt = true;
                        return new SkyNeighbourStep(work, SkyNeighbourStepKind.GpuConfirmed);
                    }
                    // A job that finishes without any confirmed packet is refused.
                    if (state == SkyJobState.Ready && !firstReceipt)
                        return Refuse(work, "missing-gpu-confirmation");
                    return new SkyNeighbourStep(work, SkyNeighbourStepKind.AwaitingGpu, firstReceipt ? "full-result" : "gpu-confirmation");
                case Phase.Publish:
                    // Mip-цепочка строится до публикации.
                    backend.GenerateMips(work.Cell);
                    backend.FinishJob(job);
                    backend.CloseEngine(runtimeKey);
                    ResetWork();
                    return new SkyNeighbourStep(work, SkyNeighbourStepKind.Ready);
                default:
                    throw new InvalidOperationException("Неизвестный этап подготовки неба");
            }
        }

        /// <summary>
        /// Cancels the job and closes the engine only if each exists. It reports success when the
        /// backend says work is retired, or when it is unsupported or nothing is allocated.
        /// </summary>
        public bool Retire(SkyNeighbourWork work)
        {
            if (job > 0) backend.CancelJob(job);
            if (engine != null) backend.CloseEngine(engine);
            ResetWork();
            return backend.NeighbourWorkRetired || !backend.Supported || !allocated;
        }

        public bool Release()
        {
            // Returns false when nothing is allocated. Otherwise it also clears the lost flag and
            // any work state.
            if (!allocated) return false;
            backend.ReleaseCells();
            allocated = lost = false;
            ResetWork();
            return true;
        }

        void ResetWork()
        {
            phase = Phase.Open;
            engine = null;
            job = 0;
            firstReceipt = wasWarm = false;
        }

        /// <summary>
        /// Prefers the backend's diagnostic reason when the backend provides one, and otherwise
        /// uses the fallback.
        /// </summary>
        SkyNeighbourStep EngineRefusal(SkyNeighbourWork work, string fallback)
        {
            return Refuse(work, (backend as ISkyBuildFailureDiagnostics)?.EngineFailureReason(work.Sky.EngineKey), fallback);
        }

        SkyNeighbourStep JobRefusal(SkyNeighbourWork work, string fallback)
        {
            return Refuse(work, (backend as ISkyBuildFailureDiagnostics)?.JobFailureReason(job), fallback);
        }

        /// <summary>
        /// A null or blank reason becomes the fallback, and line breaks become spaces so the reason
        /// stays on one line.
        /// </summary>
        static SkyNeighbourStep Refuse(
            SkyNeighbourWork work,
            string reason,
            string fallback = "executor-refused")
        {
            return new SkyNeighbourStep(
                work,
                SkyNeighbourStepKind.Refused,
                string.IsNullOrWhiteSpace(reason) ? fallback : reason.Replace('\r', ' ').Replace('\n', ' '));
        }
    }
}
