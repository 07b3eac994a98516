/*
 * Adapts a native sky device to the sky build backend interfaces. It tracks engines by string key,
 * build jobs by integer id, and a small set of resident cells, each with a ready flag and a
 * generation. An engine goes through OpenEngine, then EngineStatus to open it, then repeated
 * PrewarmStep calls (warm, touch, prewarm draw, fence) until it is Prepared. After that, StartJob
 * and StepJob drive queued work into a cell and mark the cell ready only if its generation is
 * still current. Pump is the shared heartbeat: it detects device loss, pumps the device and the
 * queue, ends and forgets finished jobs, completes a pending release and closes idle engines.
 * Per-cell view stamps and pin counts let readers hold a cell's resource; while pinned, the cell
 * cannot be replaced and a release cannot finish.
 */
using System;
using System.Collections.Generic;
using System.Text;
using ALRALOR.Shared.Sky.V7.Cells;
using ALRALOR.Shared.Sky.V7.Derivation;
using ALRALOR.Shared.Sky.V7.Runtime;
namespace ALRALOR.Game.SkyV7
{
    /// <summary>
    /// CanReplaceCell refuses calls from any thread other than the one that constructed the
    /// adapter; the other members do no thread check of their own.
    /// </summary>
    public sealed class SkyV7NativeBackendAdapter : ISkyBuildBackend, ISkyV7HostBackend, ISkyResidentBuildBackend, ISkyBuildFailureDiagnostics, ISkyEntryProgramBackend, ISkyEntryWorkRetirement, ISkyNeighbourBackend
    {
        /// <summary>
        /// WarmEngine clamps the requested tile to this edge, so a request of 256 is stored as 128.
        /// </summary>
        public const int NativeTileEdge = 128;
        /// <summary>
        /// Reported by StartJob, EngineFailureReason and JobFailureReason when LaunchAdmission
        /// returned false.
        /// </summary>
        public const string LaunchGuardNotAdmitted = "launch-guard-not-admitted";
        private readonly ISkyV7NativeDevice device;
        private readonly bool neighbourMode;
        /// <summary>
        /// Engine records keyed by the caller's engine key; an entry stays until Pump closes it, or
        /// until a release or restore clears the whole map.
        /// </summary>
        private readonly Dictionary<string, Engine> engines = new();
        /// <summary>
        /// Job ids come from ++nextJob, so the first id is 1; JobFailureReason treats any id of 0
        /// or below as a failed start.
        /// </summary>
        private readonly Dictionary<int, Job> jobs = new();
        private readonly int ownerThread = System.Threading.Thread.CurrentThread.ManagedThreadId;
        /// <summary>
        /// Scratch lists reused by Pump, so that dictionary entries are removed only after
        /// enumeration has finished.
        /// </summary>
        private readonly List<int> removals = new();
        private readonly List<string> closing = new();
        /// <summary>
        /// Program keys whose prewarm draw completed while warming, in neighbour mode or as the
        /// fleet engine. Later engines with the same key skip their own draw, and
        /// CanOpenEngineInFlight depends on it. The set is cleared on loss and on completed
        /// release.
        /// </summary>
        private readonly HashSet<string> drawnPrograms = new();
        /// <summary>
        /// Rebuilt in AllocateCells with the final cell count; the constructor's instance assumes
        /// two cells.
        /// </summary>
        private SkyV7UnityQueue queue;
        private string startFailure = "";
        private SkyV7WarmAdmission warmAdmission;
        /// <summary>
        /// ready and generations are indexed by cell and always have the same length; both are
        /// replaced together on allocation.
        /// </summary>
        private bool[] ready = new bool[2];
        private int[] generations = new int[2];
        private int nextJob, size;
        private ALRALOR.Shared.Sky.V7.Runtime.SkyCellFormat format;
        private bool allocated, releasing, lost, lossReported;
        private bool entering, hold, drainingHigh, entryManaged, warmingPrograms, entryStopped;
        /// <summary>
        /// A value of -1 means no fleet frame or no loss frame recorded.
        /// </summary>
        private int fleetFrame = -1, lossFrame = -1;
        private string fleetEngine;
        private SkyV7WarmAdmission fleetWarmAdmission;
        /// <summary>
        /// viewPins counts live pins per cell; viewStamps gets a fresh value from viewSerial
        /// whenever a cell's view changes, so a stale stamp never matches again.
        /// </summary>
        private ViewPins viewPins = new(2);
        private long viewSerial;
        private long[] viewStamps = new long[2];
        private string[] viewKeys = new string[2];
        /// <summary>
        /// The queue's second argument is 1 in neighbour mode and 4 otherwise; its third argument
        /// is the cell count, 2 until AllocateCells learns the real count.
        /// </summary>
        public SkyV7NativeBackendAdapter(ISkyV7NativeDevice device, Func<double> now, bool neighbourMode = false)
        { this.device = device; this.neighbourMode = neighbourMode; Budget = new SkyV7FrameBudget(now); queue = new SkyV7UnityQueue(Budget, neighbourMode ? 1 : 4, 2); warmAdmission = new SkyV7WarmAdmission(Budget); }
        /// <summary>Guard immediately before every enqueue or admit.</summary>
        public Func<bool> LaunchAdmission { get; set; }
        /// <summary>
        /// While this returns true, EntryFence stays Pending and DemoGpuRetired stays false.
        /// </summary>
        internal Func<bool> CalibrationPending { get; set; }
        /// <summary>
        /// Consulted by CanReplaceCell; a false result vetoes replacing that cell.
        /// </summary>
        internal Func<int, bool> ReleaseUnusedCellPin;
        /// <summary>
        /// True only when no job record remains, the queue and the device are idle, and no release
        /// is in progress.
        /// </summary>
        public bool LaunchWorkComplete => jobs.Count == 0 && queue.PendingCount == 0 && !device.HasPendingWork && !releasing;
        public bool LaunchCleanupComplete => LaunchWorkComplete;
        /// <summary>
        /// A null guard admits all work.
        /// </summary>
        private bool AdmitLaunchWork() => LaunchAdmission == null || LaunchAdmission();
        /// <summary>Object headroom is paired with the backend's physical small-cube slots.</summary>
        public int ResidentCellCapacity => ready.Length;
        /// <summary>
        /// Refuses if the index is out of range, if a job for this cell still has queued packets,
        /// if the resident device or the pin-release hook vetoes, or if any view pin holds the
        /// cell.
        /// </summary>
        public bool CanReplaceCell(int cell)
        {
            if (System.Threading.Thread.CurrentThread.ManagedThreadId != ownerThread || cell < 0 || cell >= ready.Length)
                return false;
            foreach (var item in jobs.Values)
                if (item.Work.Cell == cell && item.Work.Pending != 0) return false;
            if (device is ISkyV7ResidentNativeDevice resident && !resident.CanReplaceCell(cell)) return false;
            if (ReleaseUnusedCellPin != null && !ReleaseUnusedCellPin(cell)) return false;
            return !HasViewPins(cell);
        }
        /// <summary>Restored disk keys may materialise only during the boot phase, before the active program fence retires.</summary>
        public bool RestrictProgramWork => entryManaged;
        /// <summary>One routine engine's descriptor/code identity matches every component-shader stage; see DESIGN_V7 9.4.</summary>
        public string ProgramKey(SkyV7EngineParams parameters) => device is ISkyV7NativeProgramDevice program ? program.NativeProgramKey(parameters) : parameters.LookKey;
        /// <summary>No new program may share the frame while an earlier engine's native GPU work is outstanding.</summary>
        public bool CanOpenEngineInFlight(SkyV7EngineParams parameters)
        {
            DetectLoss();
            return !lost && !releasing && !entryStopped && drawnPrograms.Contains(ProgramKey(parameters));
        }
        /// <summary>
        /// Once called, entryManaged stays true for the adapter's lifetime. With stopped set, the
        /// frame budget is blocked, StartJob returns -1 and StepJob returns Cancelled.
        /// </summary>
        public void SetProgramEntryPhase(bool warming, bool stopped)
        {
            entryManaged = true; warmingPrograms = warming; entryStopped = stopped;
            if (stopped) Budget.Block();
        }
        public SkyEntryFenceState EntryFence
        {
            get
            {
                // Pumps before reading, so work that finished since the last frame counts toward
                // completion.
                Pump(); if (lost || device is ISkyV7NativeProgramDevice { NativeEntryFenceFailed: true }) return SkyEntryFenceState.Failed;
                return queue.PendingCount == 0 && !device.HasPendingWork && !(CalibrationPending?.Invoke() ?? false) ? SkyEntryFenceState.Completed : SkyEntryFenceState.Pending;
            }
        }
        /// <summary>
        /// True only in the frame passed to SetFleetPreparation, and only when the budget marks
        /// that frame as a covered entry.
        /// </summary>
        private bool IsFleetEngine(string key) => fleetEngine == key && fleetFrame == Budget.FrameId && Budget.CoveredEntry;
        /// <summary>
        /// A stopped entry always refuses. Otherwise work is allowed in neighbour mode, before
        /// entry management starts, while warming, for the fleet engine, or for a program that has
        /// already been drawn.
        /// </summary>
        private bool AllowsPreparation(string key, string program) => !entryStopped && (neighbourMode || !entryManaged || warmingPrograms || IsFleetEngine(key) || drawnPrograms.Contains(program));
        internal void SetFleetPreparation(int frame, string engineKey)
        { if (engineKey != fleetEngine) fleetWarmAdmission = engineKey == null ? null : new SkyV7WarmAdmission(Budget); fleetEngine = engineKey; fleetFrame = engineKey == null ? -1 : frame; }
        internal SkyEntryFenceState FleetPreparationFence
        {
            // Returns Pending until GPU work retires, and only then checks for loss or fence
            // failure, so a failure is not reported while work is still draining.
            get { Pump(); return !DemoGpuRetired ? SkyEntryFenceState.Pending : lost || device is ISkyV7NativeProgramDevice { NativeEntryFenceFailed: true } ? SkyEntryFenceState.Failed : SkyEntryFenceState.Completed; }
        }
        internal void ConfigureDemoWorkingSet(int sectors) => (device as ISkyV7NativePersistence)?.ConfigureDemoWorkingSet(sectors);
        internal bool DemoCacheReadReady(ALRALOR.Shared.Sky.V7.Runtime.SkyResolvedSky sky) => device is ISkyV7NativePersistence p && p.PrimeRead(sky.EngineKey, sky.Params);
        internal bool DemoGpuRetired => queue.PendingCount == 0 && !(device is ISkyV7NativePersistence p ? p.PendingGpuCommands : device.HasPendingWork) && CalibrationPending?.Invoke() != true;
        public bool NeighbourWorkRetired => LaunchWorkComplete && engines.Count == 0;
        public bool NeighbourResourcesLost { get { DetectLoss(); return lost; } }
        public int ConfirmedPackets(int job) => jobs.TryGetValue(job, out var state) ? state.Work.ConfirmedPackets : 0;
        public SkyV7FrameBudget Budget { get; }
        public SkyV7CacheIoMetrics? CacheIo => device is ISkyV7NativePersistence p ? p.CacheIo : null;
        public bool DiskCacheAvailable => device is ISkyV7NativePersistence p && p.DiskCacheAvailable;
        public bool HasStored(string input) => device is ISkyV7NativePersistence p && p.HasStored(input);
        public bool Supported => device.Supported;
        /// <summary>
        /// The first read after a loss returns true and records the frame. Later reads stay true
        /// during that frame, while queue or device work remains, or while the device is
        /// unsupported. Example: loss seen in frame 10 gives true in frame 10, then false in frame
        /// 11 once everything is idle.
        /// </summary>
        public bool ContextLost
        {
            get
            {
                DetectLoss();
                if (!lost) return false;
                if (!lossReported) { lossReported = true; lossFrame = Budget.FrameId; return true; }
                return Budget.FrameId <= lossFrame || queue.PendingCount != 0 || device.HasPendingWork || !Supported;
            }
        }
        /// <summary>
        /// Runs only for allocated, not-yet-lost resources, so the teardown below happens once per
        /// loss.
        /// </summary>
        private void DetectLoss()
        {
            if (!allocated || lost || !device.ResourcesLost)
                return;
            drawnPrograms.Clear();
            lost = true; lossReported = false;
            (device as ISkyV7NativePersistence)?.AbortCacheWork();
            // Pins are discarded as well, since views of lost resources cannot stay valid.
            RevokePreparedViews(true);
            Array.Clear(ready, 0, ready.Length);
            queue.Invalidate();
        }
        /// <summary>
        /// Draining starts when the previous limit was above 4 ms, this frame reported at most 4
        /// ms, and GPU work is pending. While draining or stopped, the budget is blocked; draining
        /// ends after the pump, once neither the device nor the queue has work.
        /// </summary>
        public void BeginFrame(int frameId, double gpuMs)
        { var hasPending = device is ISkyV7NativePersistence p ? p.PendingGpuCommands : device.HasPendingWork; if (Budget.Limit > 4d && gpuMs <= 4d && hasPending) drainingHigh = true; Budget.BeginFrame(frameId, gpuMs); if (fleetFrame == frameId) Budget.SetCoveredEntry(frameId, true); if (drainingHigh || entryStopped) Budget.Block(); (device as ISkyV7NativePersistence)?.BeginFrame(Budget); Pump(); hasPending = device is ISkyV7NativePersistence q ? q.PendingGpuCommands : device.HasPendingWork; if (!hasPending && queue.PendingCount == 0) drainingHigh = false; }
        public void SetEntryPhase(bool enteringGame, bool worldEntryHold) { entering = enteringGame; hold = worldEntryHold; }
        /// <summary>
        /// Returns -1 when refused or unusable, 0 when the 0.1 ms budget reservation fails (so the
        /// caller should retry), and otherwise the device's own result.
        /// </summary>
        public int PreparePrograms()
        {
            if (!AdmitLaunchWork()) return -1;
            if (!Supported || releasing || lost) return -1;
            if (!Budget.Reserve(double.NaN, 0.1)) return 0;
            return device.PreparePrograms();
        }
        public void Pump()
        {
            DetectLoss(); device.Pump(); queue.Pump(); removals.Clear();
            foreach (var item in jobs)
            {
                var job = item.Value;
                // A finished job waits while its work is running, while packets are queued, or
                // while any device work is pending.
                if (job.Work.State == SkyJobState.Running || job.Work.Pending != 0 || device.HasPendingWork)
                    continue;
                // EndJob is called at most once per job; the Ended flag also stops HasJob counting
                // it.
                if (!job.Ended) { device.EndJob(job.Commands); job.Ended = true; }
                // Only jobs marked by CancelJob or FinishJob are dropped; others stay queryable
                // after they end.
                if (job.Forget) { job.Work.Finish(); removals.Add(item.Key); }
            }
            foreach (var del in removals)
                jobs.Remove(del);
            // A release finishes only once all pins are disposed and all work has drained; then
            // device state and every engine and job are reset, and a new allocation becomes
            // possible.
            if (releasing && RetainedViews == 0 && queue.PendingCount == 0 && !device.HasPendingWork)
            { device.Release(false); allocated = releasing = lost = lossReported = false; warmAdmission = new SkyV7WarmAdmission(Budget); drawnPrograms.Clear(); engines.Clear(); jobs.Clear(); }
            closing.Clear();
            // Engines marked Closing are closed only when none of their jobs is still running and
            // the device is idle.
            foreach (var item in engines)
                if (item.Value.Closing && !HasJob(item.Key) && !device.HasPendingWork)
                    closing.Add(item.Key);
            foreach (var key in closing)
            { device.Close(key); engines.Remove(key); }
        }
        /// <summary>
        /// Only sizes 1024 and 2048 are accepted, and only once until a release completes. The cell
        /// count is the resident device's capacity, with a minimum of 2.
        /// </summary>
        public bool AllocateCells(int requestedSize, ALRALOR.Shared.Sky.V7.Runtime.SkyCellFormat requestedFormat)
        {
            if (!AdmitLaunchWork()) return false;
            Pump();
            if (!Supported || allocated || releasing || lost || requestedSize is not (1024 or 2048)) return false;
            size = requestedSize; format = requestedFormat; allocated = device.Allocate(size, format);
            if (allocated) { int restore = device is ISkyV7ResidentNativeDevice resident ? Math.Max(2, resident.ResidentCellCapacity) : 2; queue = new SkyV7UnityQueue(Budget, neighbourMode ? 1 : 4, restore); ready = new bool[restore]; generations = new int[restore]; ResizePreparedViews(restore); RevokePreparedViews(true); }
            return allocated;
        }
        /// <summary>
        /// Needs an unrestored loss, already reported through ContextLost (except in neighbour
        /// mode), plus a drained queue and an idle device.
        /// </summary>
        public bool RestoreAfterContextLoss()
        {
            if (!AdmitLaunchWork()) return false;
            Pump();
            if (!lost || (!lossReported && !neighbourMode) || queue.PendingCount != 0 || device.HasPendingWork || !Supported) return false;
            // A lost Unity graphics context owns no additional native object. B4b keeps this separate from quality planning.
            device.Release(true);
            engines.Clear(); jobs.Clear();
            allocated = false;
            // If reallocation fails, allocated stays false and lost stays true, so a later call
            // can try again.
            if (!device.Allocate(size, format)) return false;
            allocated = true; lost = lossReported = false;
            RevokePreparedViews(true); warmAdmission = new SkyV7WarmAdmission(Budget); Array.Clear(ready, 0, ready.Length);
            return true;
        }
        /// <summary>
        /// Pins are kept here, unlike on loss, so the actual device release waits in Pump until
        /// every reader disposes its pin.
        /// </summary>
        public void ReleaseCells()
        {
            (device as ISkyV7NativePersistence)?.AbortCacheWork();
            RevokePreparedViews(false);
            Array.Clear(ready, 0, ready.Length);
            queue.Invalidate();
            releasing = true;
            Pump();
        }
        /// <summary>
        /// Does nothing if the key already exists; without parameters the look itself serves as the
        /// program key.
        /// </summary>
        public void OpenEngine(string key, string look, SkyV7EngineParams parameters)
        {
            if (!allocated || lost || releasing || engines.ContainsKey(key)) return;
            var program = parameters == null ? look : ProgramKey(parameters);
            if (!AllowsPreparation(key, program)) return;
            engines.Add(key, new Engine { Look = look, Parameters = parameters, ProgramKey = program });
        }
        /// <summary>
        /// Only a Compiling engine is advanced. In neighbour mode it waits for an idle queue and
        /// device, and it needs a 0.1 ms budget reservation each attempt; otherwise the current
        /// status is returned unchanged.
        /// </summary>
        public SkyEngineStatus EngineStatus(string key)
        {
            if (lost || releasing || !engines.TryGetValue(key, out var engine) || engine.Closing || !AllowsPreparation(key, engine.ProgramKey)) return SkyEngineStatus.Failed;
            if (engine.Status != SkyEngineStatus.Compiling || (neighbourMode && (queue.PendingCount != 0 || device.HasPendingWork) || !Budget.Reserve(double.NaN, 0.1))) return engine.Status;
            if (!AdmitLaunchWork()) { engine.GuardRefused = true; return SkyEngineStatus.Failed; }
            engine.GuardRefused = false;
            try
            {
                // Keys prefixed with "warm:" open through the warm-recipe path when the device
                // supports it.
                if (key.StartsWith("warm:", StringComparison.Ordinal) && device is ISkyV7NativeProgramDevice recipe)
                    engine.Status = recipe.OpenWarmRecipe(key, engine.Look, engine.Parameters) ? SkyEngineStatus.Ready : SkyEngineStatus.Failed;
                else
                    engine.Status = device is ISkyV7NativePersistence p ? p.OpenCached(key, engine.Look, engine.Parameters) : device.Open(key, engine.Look, engine.Parameters) ? SkyEngineStatus.Ready : SkyEngineStatus.Failed;
            }
            catch (Exception ex) { engine.Failure = "Open: " + ex; engine.Status = SkyEngineStatus.Failed; }
            return engine.Status;
        }
        /// <summary>
        /// Ended jobs do not count, so an engine can close before its job records are forgotten.
        /// </summary>
        private bool HasJob(string key)
        {
            foreach (var entry in jobs)
                if (entry.Value.Key == key && !entry.Value.Ended)
                    return true;
            return false;
        }
        /// <summary>
        /// Only marks the engine; the native close happens in Pump once the engine has no live
        /// jobs.
        /// </summary>
        public void CloseEngine(string key)
        {
            if (!engines.TryGetValue(key, out var engine))
                return;
            engine.Closing = true;
            Pump();
        }
        public void WarmEngine(string key, int requestedSize, int tile)
        {
            if (!engines.TryGetValue(key, out var engine) || !AllowsPreparation(key, engine.ProgramKey)) return;
            engine.WarmRequested = true; engine.Size = requestedSize; engine.Tile = Math.Min(tile, NativeTileEdge);
        }
        /// <summary>
        /// Sets bit cell in the engine's mask for a cell that is not ready, only outside neighbour
        /// mode and only before entry management starts or while warming.
        /// </summary>
        public void TouchCell(string key, int cell)
        { if (!neighbourMode && (!entryManaged || warmingPrograms) && cell >= 0 && cell < ready.Length && !ready[cell] && engines.TryGetValue(key, out var engine)) engine.TouchMask |= 1 << cell; }
        /// <summary>
        /// Returns -1 on failure, 0 once prepared, and 1 when the caller should call again. Each
        /// call does at most one of these: warm, touch one cell, submit the prewarm draw, or wait
        /// on its fence.
        /// </summary>
        public int PrewarmStep(string key, int cell)
        {
            if (lost || releasing || !engines.TryGetValue(key, out var engine) || engine.Status == SkyEngineStatus.Failed || engine.Closing || !AllowsPreparation(key, engine.ProgramKey))
                return -1;
            if (engine.Prepared) return 0;
            // In neighbour mode the draw never targets a cell.
            if (neighbourMode) cell = -1;
            if (!AdmitLaunchWork()) return -1;
            int target = -1;
            // Picks the lowest touched cell that is not yet ready, clearing on the way the bits of
            // cells that became ready.
            if (engine.TouchMask != 0)
                for (int i = 0; i < ready.Length; i++)
                    if ((engine.TouchMask & (1 << i)) != 0) { if (!ready[i]) { target = i; break; } engine.TouchMask &= ~(1 << i); }
            // A pinned target or draw cell must not be overwritten, so the step waits.
            if (HasViewPins(target) || HasViewPins(cell)) return 1;
            if (queue.PendingCount != 0 || device.HasPendingWork) return 1;
            // After the draw is submitted, the engine is Prepared only once the entry fence
            // completes.
            if (engine.DrawSubmitted)
            {
                var fence = EntryFence;
                if (fence == SkyEntryFenceState.Pending) return 1;
                if (fence == SkyEntryFenceState.Failed) return -1;
                engine.Prepared = true; if (warmingPrograms || neighbourMode || IsFleetEngine(key)) drawnPrograms.Add(engine.ProgramKey); return 0;
            }
            // Predict before native timestamp work or submission.
            double predictedMs = !engine.Warmed ? double.NaN : target >= 0 ? device.TouchGpuCostMs(key) : device.PrewarmGpuCostMs(key);
            bool fleet = IsFleetEngine(key);
            var admission = fleet ? fleetWarmAdmission : warmAdmission;
            // Fails when the predicted cost exceeds the limit and either the call is neither fleet
            // work nor entering while held, or two exceptional frames were already used, or the
            // cost exceeds 50 ms. Example: limit 4, cost 8, not fleet, not entering: the engine
            // fails.
            if (predictedMs > Budget.Limit && (!fleet && !(entering && hold) || admission.ExceptionalFrames >= 2 || predictedMs > 50d)) { engine.Failure = "Prewarm: indivisible draw outside covered budget; costMs=" + predictedMs; engine.Status = SkyEngineStatus.Failed; return -1; }
            // Entering or fleet work may be admitted as exceptional; holding or fleet work adds a
            // further allowance to TryEnter.
            if (!admission.TryEnter(predictedMs, entering || fleet, hold || fleet)) return 1;
            var op = !engine.Warmed ? "Warm" : target >= 0 ? "Touch" : "Prewarm";
            try
            {
                // Warming also waits for WarmEngine to have supplied a size and tile, and takes a
                // whole step by itself.
                if (!engine.Warmed) { if (!engine.WarmRequested) return 1; device.Warm(key, engine.Size, engine.Tile); engine.Warmed = true; return 1; }
                // When the program was already drawn and no cell still needs a touch, the engine
                // is Prepared without drawing again.
                if ((entryManaged || neighbourMode) && engine.TouchMask == 0 && drawnPrograms.Contains(engine.ProgramKey)) { engine.Prepared = true; return 0; }
                if (target >= 0) { device.Touch(key, target); engine.TouchMask &= ~(1 << target); return 1; }
                // A result of 0 means the draw was submitted; a positive result is passed back to
                // the caller as a request to retry.
                var drawResult = device.Prewarm(key, cell);
                if (drawResult == 0)
                {
                    engine.DrawSubmitted = true;
                    var completedFence = EntryFence;
                    if (completedFence == SkyEntryFenceState.Completed) { engine.Prepared = true; if (warmingPrograms || neighbourMode || IsFleetEngine(key)) drawnPrograms.Add(engine.ProgramKey); return 0; }
                    return 1;
                }
                if (drawResult < 0) { engine.Status = SkyEngineStatus.Failed; engine.Failure = "Prewarm returned " + drawResult + ": " + (device as ISkyV7NativeFailureDiagnostics)?.EngineFailureReason(key); }
                return drawResult;
            }
            catch (Exception ex) { engine.Failure = op + ": " + ex; engine.Status = SkyEngineStatus.Failed; return -1; }
        }
        /// <summary>
        /// Needs a prepared, open engine, a valid cell, a budget above 0 and at most 12 ms, and a
        /// finite, non-negative splitAt. Each refusal records a reason for JobFailureReason.
        /// </summary>
        public int StartJob(string key, int cell, int generation, double budgetMs, double splitAt)
        {
            if (entryStopped) return -1;
            if (!AdmitLaunchWork()) { startFailure = LaunchGuardNotAdmitted; return -1; }
            Pump();
            if (!allocated || lost || releasing || cell < 0 || cell >= ready.Length || !SkyV7FrameBudget.Positive(budgetMs) || budgetMs > 12d || double.IsNaN(splitAt) || double.IsInfinity(splitAt) || splitAt < 0d || !engines.TryGetValue(key, out var engine) || !engine.Prepared || engine.Closing || !AllowsPreparation(key, engine.ProgramKey))
            {
                startFailure = StartRefusal(key, cell, budgetMs, splitAt);
                return -1;
            }
            var commands = device.CreateJob(key, cell, generation, Budget);
            var work = queue.Start(commands, cell, generation);
            // The device job exists before the queue accepts it, so a refusal must end its
            // commands here.
            if (work == null) { device.EndJob(commands); startFailure = "StartJob: native queue refused input=" + key + " cell=" + cell; return -1; }
            startFailure = "";
            // Marks the cell not ready and takes the new generation, so an older job for this cell
            // can no longer mark it ready.
            ready[cell] = false; generations[cell] = generation;
            // A new stamp makes retains based on the old view fail.
            ReplacePreparedView(cell, key);
            int id = ++nextJob; jobs.Add(id, new Job { Key = key, Work = work, Commands = commands });
            return id;
        }
        public SkyJobState StepJob(int job)
        {
            if (entryStopped) return SkyJobState.Cancelled;
            if (!AdmitLaunchWork())
            { if (jobs.TryGetValue(job, out var checkedJob)) checkedJob.GuardRefused = true; return SkyJobState.Failed; }
            Pump();
            if (!jobs.TryGetValue(job, out var state)) return SkyJobState.Failed;
            state.GuardRefused = false;
            // While the cell is pinned the job is not stepped; its current state is returned
            // instead.
            if (HasViewPins(state.Work.Cell)) return state.Work.State;
            var result = state.Work.Step();
            // A stale generation, a loss or a release leaves the cell not ready even if the job
            // succeeded.
            if (result == SkyJobState.Ready && !lost && !releasing && generations[state.Work.Cell] == state.Work.Generation)
            {
                // Persistence hears only about the change from not ready to ready; if Ready
                // throws, the cache work is aborted instead of the exception propagating.
                bool materialised = !ready[state.Work.Cell];
                ready[state.Work.Cell] = true;
                if (materialised && device is ISkyV7NativePersistence persistence)
                    try { persistence.Ready(state.Key, state.Work.Cell); } catch { persistence.AbortCacheWork(); }
            }
            return result;
        }
        /// <summary>
        /// Reasons are checked in this order: unknown key, guard refusal, stored failure, device
        /// detail, loss, release, closing, and finally a generic failure. It returns an empty
        /// string when the engine has not failed.
        /// </summary>
        public string EngineFailureReason(string key)
        {
            if (!engines.TryGetValue(key, out var engine))
                return "Unknown native engine: " + key;
            if (engine.GuardRefused)
                return LaunchGuardNotAdmitted;
            if (!string.IsNullOrWhiteSpace(engine.Failure))
                return engine.Failure;
            var native = (device as ISkyV7NativeFailureDiagnostics)?.EngineFailureReason(key);
            if (!string.IsNullOrWhiteSpace(native))
                return native;
            if (lost) return "Native resources lost";
            if (releasing) return "Native release in progress";
            if (engine.Closing) return "Native engine closing";
            return engine.Status == SkyEngineStatus.Failed ? "Native engine failed without device detail: " + key : "";
        }
        public string JobFailureReason(int job)
        {
            if (job <= 0)
                return string.IsNullOrEmpty(startFailure) ? "Unknown native job: " + job : startFailure;
            if (!jobs.TryGetValue(job, out var state))
                return "Unknown native job: " + job;
            return state.GuardRefused ? LaunchGuardNotAdmitted : state.Work.FailureReason;
        }
        private string StartRefusal(string key, int cell, double budgetMs, double splitAt)
        {
            string engine = !engines.TryGetValue(key, out var state) ? "missing" : state.Closing ? "closing" : !state.Prepared ? "unprepared" : "prepared";
            return "StartJob refused: input=" + key + " cell=" + cell + " engine=" + engine + " allocated=" + allocated + " lost=" + lost + " releasing=" + releasing + " budgetMs=" + budgetMs + " splitAt=" + splitAt;
        }
        public double JobProgress(int job) => jobs.TryGetValue(job, out var state) ? state.Work.Progress : -1d;
        /// <summary>
        /// Lists only running jobs, then adds the session's GPU price coverage counters.
        /// </summary>
        public string ProgressDiagnostic
        {
            get
            {
                var text = new StringBuilder();
                foreach (var entry in jobs)
                {
                    var state = entry.Value;
                    if (state.Work.State != SkyJobState.Running) continue;
                    text.Append(" job=").Append(entry.Key).Append(" cell=").Append(state.Work.Cell).Append(" generation=").Append(state.Work.Generation)
                        .Append(" input=").Append(state.Key).Append(" queuePending=").Append(state.Work.Pending).Append(" {")
                        .Append((state.Commands as ISkyV7JobProgressDiagnostics)?.Diagnostic ?? "nativeDiagnostic=unavailable")
                        .Append('}');
                }
                var coverage = GpuPriceCoverage;
                return text + " coverageScope=session epoch=" + coverage.Epoch + " recorded=" + coverage.Recorded + " real=" + coverage.Real + " missing=" + coverage.Missing + " pending=" + coverage.Pending;
            }
        }
        /// <summary>
        /// A cell is cleared only if this job still owns its current generation, so cancelling an
        /// older job leaves a newer job's cell alone.
        /// </summary>
        public void CancelJob(int job)
        {
            if (!jobs.TryGetValue(job, out var state)) return;
            if (generations[state.Work.Cell] == state.Work.Generation) ready[state.Work.Cell] = false;
            state.Work.Cancel();
            state.Forget = true;
            Pump();
        }
        /// <summary>
        /// Running jobs are ignored; the record is dropped by Pump after its commands end.
        /// </summary>
        public void FinishJob(int job)
        {
            if (!jobs.TryGetValue(job, out var state) || state.Work.State == SkyJobState.Running)
                return;
            state.Forget = true;
            state.Work.Finish();
            Pump();
        }
        /// <summary>
        /// Builds nothing itself; it only throws unless the cell is ready for its current
        /// generation.
        /// </summary>
        public void GenerateMips(int cell)
        { if (cell < 0 || cell >= ready.Length || !IsReady(cell, generations[cell])) throw new InvalidOperationException("Mip-цепочка ещё не завершена"); }
        public bool IsReady(int cell, int generation) { DetectLoss(); return cell >= 0 && cell < ready.Length && !lost && !releasing && ready[cell] && generations[cell] == generation; }
        /// <summary>
        /// Job tallies come from this adapter's own job map; all other kinds come from the device.
        /// </summary>
        public ALRALOR.Shared.Sky.V7.Runtime.SkyResourceTally Tally(ALRALOR.Shared.Sky.V7.Runtime.SkyResourceKind kind) => kind == ALRALOR.Shared.Sky.V7.Runtime.SkyResourceKind.Job ? new ALRALOR.Shared.Sky.V7.Runtime.SkyResourceTally(jobs.Count, 0L) : device.Tally(kind);
        public SkyV7GpuPriceCoverage GpuPriceCoverage => (device as ISkyV7NativeGpuCoverage)?.GpuPriceCoverage ?? default;
        public T ReadStarAttenuation<T>(int cell) where T : class => device is ISkyV7NativeStarAttenuation<T> source ? source.ReadStarAttenuation(cell) : null;
        /// <summary>
        /// Counts only the current pin set; pins discarded on loss no longer count.
        /// </summary>
        public int RetainedViews { get { int total = 0; foreach (var count in viewPins.Counts) total += count; return total; } }
        private bool HasViewPins(int cell) => cell >= 0 && cell < viewPins.Counts.Length && viewPins.Counts[cell] != 0;
        private void ResizePreparedViews(int count) { viewStamps = new long[count]; viewKeys = new string[count]; }
        /// <summary>
        /// Every cell gets a fresh stamp and no view key; pin counts are reset only when
        /// discardPins is set.
        /// </summary>
        private void RevokePreparedViews(bool discardPins)
        { for (int i = 0; i < viewStamps.Length; i++) { viewStamps[i] = ++viewSerial; viewKeys[i] = null; } if (discardPins) viewPins = new ViewPins(viewStamps.Length); }
        private void ReplacePreparedView(int cell, string key) { viewStamps[cell] = ++viewSerial; viewKeys[cell] = key; }
        internal bool TryReadPreparedResource<TResource>(int cell, SkyPreparedKey key, out TResource resource, out long stamp) where TResource : class
        {
            resource = null; stamp = -1L; DetectLoss();
            // Succeeds only for a ready cell whose size, format and input key match the current
            // allocation and view, on a device that supplies cells of this resource type.
            if (!allocated || lost || releasing || cell < 0 || cell >= ready.Length || !ready[cell] || key.Size != size || key.Format != format || viewKeys[cell] != key.Input.Value || device is not ISkyV7NativeCellResources<TResource> accessor) return false;
            var candidate = accessor.ReadCell(cell);
            if (candidate == null || !accessor.IsAlive(candidate)) return false;
            resource = candidate; stamp = viewStamps[cell]; return true;
        }
        internal bool TryRetainPreparedResource<TResource>(SkyV7ReadyCell<SkyPreparedKey, TResource> cell, out IDisposable pin) where TResource : class
        {
            pin = null;
            // Retaining also needs the stamp and the exact resource object seen when the ready
            // cell was published; any later replacement or revocation makes this fail.
            if (!TryReadPreparedResource<TResource>(cell.Cell, cell.Key, out var resource, out var stamp) || stamp != cell.GpuGeneration || !ReferenceEquals(resource, cell.Resource)) return false;
            viewPins.Counts[cell.Cell]++; pin = new PreparedPin(this, viewPins, cell.Cell); return true;
        }
        /// <summary>
        /// State per engine key. The flags move in order from WarmRequested through Warmed and
        /// DrawSubmitted to Prepared, unless the engine fails or closes.
        /// </summary>
        private sealed class Engine
        {
            public string Look = "";
            public SkyV7EngineParams Parameters;
            public SkyEngineStatus Status;
            public bool WarmRequested, Warmed, Prepared, DrawSubmitted, Closing, GuardRefused;
            /// <summary>
            /// TouchMask bit i means cell i still needs a touch before the draw.
            /// </summary>
            public int Size, Tile, TouchMask;
            public string Failure = "";
            public string ProgramKey = "";
        }
        /// <summary>
        /// One started job: the queued work, the device commands it must end once, and whether Pump
        /// may drop it.
        /// </summary>
        private sealed class Job
        {
            public SkyV7UnityJob Work;
            public ISkyV7JobCommands Commands;
            public bool Ended, Forget, GuardRefused;
            public string Key = "";
        }
        /// <summary>
        /// Replaced as a whole on loss, so pins taken earlier decrement an array that is no longer
        /// used.
        /// </summary>
        private sealed class ViewPins
        { internal readonly int[] Counts; internal ViewPins(int count) { Counts = new int[count]; } }
        private sealed class PreparedPin : IDisposable
        {
            private SkyV7NativeBackendAdapter owner; private readonly ViewPins pins; private readonly int cell;
            internal PreparedPin(SkyV7NativeBackendAdapter owner, ViewPins pins, int cell) { this.owner = owner; this.pins = pins; this.cell = cell; }
            /// <summary>
            /// A second Dispose does nothing. Pump runs only when this pin belongs to the current
            /// set, which lets a waiting release finish after the last pin goes.
            /// </summary>
            public void Dispose() { var live = owner; if (live == null) return; owner = null; pins.Counts[cell]--; if (ReferenceEquals(live.viewPins, pins)) live.Pump(); }
        }
    }
}
