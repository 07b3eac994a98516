/*
 * Wraps a native sky device behind the build, resident, entry, diagnostics and neighbour backend
 * interfaces, and gates every device call on allocation, context loss, pending release, entry
 * phase, launch admission and the per-frame budget. AllocateCells must succeed before OpenEngine
 * and StartJob do anything. An engine is then negotiated through EngineStatus and driven through
 * warm, touch and prewarm steps by PrewarmStep, after which jobs are started per cell, stepped
 * until ready, and finished or cancelled. Pump advances the device and queue, ends retired jobs,
 * completes a deferred release and closes engines marked for closing. Per-cell view stamps, keys
 * and pin counts let readers hold a prepared resource, and any held pin blocks cell replacement
 * and release.
 */
using System;
using System.Collections.Generic;
using System.Text;
using ALRALOR.Shared.Sky.V7.Derivation;
using ALRALOR.Shared.Sky.V7.Runtime;
using System.Threading;

namespace ALRALOR.Game.SkyV7;

public sealed class SkyV7NativeBackendAdapter :
    ISkyBuildBackend,
    ISkyV7HostBackend,
    ISkyResidentBuildBackend,
    ISkyBuildFailureDiagnostics,
    ISkyEntryProgramBackend,
    ISkyEntryWorkRetirement,
    ISkyNeighbourBackend
{
    /// <summary>
    /// Upper bound on the tile passed to the device by WarmEngine: a requested tile of 256 is
    /// stored as 128, and 64 stays 64.
    /// </summary>
    public const int NativeTileEdge = 128;
    /// <summary>
    /// One pin counter per resident cell. The whole object is replaced when pins are discarded, so
    /// pins taken earlier keep decrementing the old array and cannot disturb the new counts.
    /// </summary>
    private sealed class ViewPins { internal readonly int[] Counts; internal ViewPins(int count) { Counts = new int[count]; } }
    private sealed class PreparedPin : IDisposable { private SkyV7NativeBackendAdapter? owner; private readonly ViewPins pins; private readonly int cell;
        internal PreparedPin(SkyV7NativeBackendAdapter owner, ViewPins pins, int cell) { this.owner = owner; this.pins = pins; this.cell = cell; }
        /// <summary>
        /// Dispose can run any number of times, because clearing owner makes every call after the
        /// first return early. It pumps only while its array is still the adapter's current one, so
        /// that a release waiting on the last pin can finish.
        /// </summary>
        public void Dispose() { var current = owner; if (current is null) { return; } owner = null; pins.Counts[cell]--; if (ReferenceEquals(current.viewPins, pins)) { current.Pump(); } } }
    /// <summary>
    /// Starts with two cells to match the default ready capacity, and is rebuilt with the device
    /// capacity by AllocateCells.
    /// </summary>
    private ViewPins viewPins = new(2);
    /// <summary>
    /// One counter shared by all cells. Every revoke or replace takes a new value from it, and
    /// checked arithmetic throws on overflow instead of reusing a stamp.
    /// </summary>
    private long viewSerial;
    private long[] viewStamps = new long[2];
    private string?[] viewKeys = new string?[2];
    /// <summary>
    /// Per-key state that records how far an engine has come through open, warm, prewarm and the
    /// entry fence, and why it failed.
    /// </summary>
    private sealed class Engine
    {
        public SkyV7EngineParams? Parameters;
        public string Look = "";
        public SkyEngineStatus Status;
        public bool WarmRequested;
        public bool Warmed;
        public bool Prepared;
        public bool DrawSubmitted;
        public bool Closing;
        public string Failure = "";
        public bool GuardRefused;
        public int Size;
        public int Tile;
        /// <summary>
        /// Bit i marks cell i as waiting for a device Touch before the engine's prewarm.
        /// </summary>
        public int TouchMask;
        public string ProgramKey = "";
    }

    /// <summary>
    /// Ties a queue job to the device command object it was created with and to the engine key that
    /// started it.
    /// </summary>
    private sealed class Job
    {
        public SkyV7UnityJob Work = null!;
        public ISkyV7JobCommands Commands = null!;
        public bool Ended;
        /// <summary>
        /// Set by CancelJob or FinishJob. Pump then finishes and removes the job once its work has
        /// retired.
        /// </summary>
        public bool Forget;
        public string Key = "";
        public bool GuardRefused;
    }

    private readonly ISkyV7NativeDevice device;
    private readonly bool neighbourMode;
    private SkyV7UnityQueue queue;
    private SkyV7WarmAdmission warmAdmission;
    /// <summary>
    /// Optional callback asked by CanReplaceCell to drop an outside hold on a cell; a null callback
    /// counts as no hold.
    /// </summary>
    internal Func<int, bool>? ReleaseUnusedCellPin;
    private readonly Dictionary<string, Engine> engines = [];
    private readonly Dictionary<int, Job> jobs = [];
    /// <summary>
    /// Scratch lists reused by Pump so the dictionaries are only changed after enumerating them.
    /// </summary>
    private readonly List<int> removals = [];
    private readonly List<string> closing = [];
    private int nextJob;
    private int size;
    private SkyCellFormat format;
    private bool allocated;
    private bool releasing;
    private string startFailure = "";
    private bool lost;
    private bool[] ready = new bool[2];
    private int[] generations = new int[2];
    /// <summary>
    /// Captured at construction, so CanReplaceCell refuses every call made from another thread.
    /// </summary>
    private readonly int ownerThread = Thread.CurrentThread.ManagedThreadId;
    private int lossFrame = -1;
    private bool lossReported;
    private bool entering;
    private bool hold;
    private bool drainingHigh;
    /// <summary>
    /// Program keys whose prewarm draw passed the entry fence while warming, in neighbour mode or
    /// as the fleet engine. Entry-managed engines and in-flight opens rely on this set, and loss or
    /// release empties it.
    /// </summary>
    private readonly HashSet<string> drawnPrograms = [];
    private bool entryManaged;
    private bool warmingPrograms;
    private int fleetFrame = -1;
    private string? fleetEngine;
    private SkyV7WarmAdmission? fleetWarmAdmission;
    private bool entryStopped;
    /// <summary>
    /// Sums only the current pin array, so pins dropped by a discard no longer count; the release
    /// in Pump waits for this to reach zero.
    /// </summary>
    public int RetainedViews
    {
        get
        {
            var result = 0;
            foreach (var count in viewPins.Counts) { result += count; }
            return result;
        }
    }

    /// <summary>
    /// Out-of-range cells, such as the -1 used for no touch, report no pins.
    /// </summary>
    private bool HasViewPins(int cell) => cell >= 0 && cell < viewPins.Counts.Length && viewPins.Counts[cell] != 0;

    private void ResizePreparedViews(int count)
    {
        viewStamps = new long[count];
        viewKeys = new string?[count];
    }

    /// <summary>
    /// Gives every cell a fresh stamp and clears its key, so stamps read before the call no longer
    /// match. ReleaseCells passes false so that existing pins still hold back the release.
    /// </summary>
    private void RevokePreparedViews(bool discardPins)
    {
        for (var index = 0; index < viewStamps.Length; index++)
        {
            viewStamps[index] = checked(++viewSerial);
            viewKeys[index] = null;
        }
        if (discardPins) { viewPins = new ViewPins(viewStamps.Length); }
    }

    /// <summary>
    /// Called when a job starts on a cell, so an older snapshot of that cell fails the stamp check
    /// in TryRetainPreparedResource.
    /// </summary>
    private void ReplacePreparedView(int cell, string key)
    {
        viewStamps[cell] = checked(++viewSerial);
        viewKeys[cell] = key;
    }

    /// <summary>
    /// Succeeds only for an allocated, live, non-releasing adapter, a ready cell, a matching size
    /// and format, and the input key that last started on that cell. The device must also expose
    /// typed cell residency and report the resource alive.
    /// </summary>
    internal bool TryReadPreparedResource<TResource>(int cell, SkyPreparedKey key, out TResource? resource, out long stamp)
        where TResource : class
    {
        resource = null;
        stamp = -1;
        DetectLoss();
        if (!allocated || lost || releasing || cell < 0 || cell >= ready.Length
            || !ready[cell] || key.Size != size || key.Format != format
            || viewKeys[cell] != key.Input.Value)
        {
            return false;
        }
        if (device is not ISkyV7NativeCellResources<TResource> residency) { return false; }
        var current = residency.ReadCell(cell);
        if (current is null || !residency.IsAlive(current)) { return false; }
        resource = current;
        stamp = viewStamps[cell];
        return true;
    }

    internal bool TryRetainPreparedResource<TResource>(SkyV7ReadyCell<SkyPreparedKey, TResource> cell, out IDisposable? pin)
        where TResource : class
    {
        pin = null;
        // Re-reads the cell and requires both the same stamp and the same resource object as the
        // ready-cell snapshot. A cell restarted or revoked since then is refused rather than
        // pinned.
        if (!TryReadPreparedResource(cell.Cell, cell.Key, out TResource? resource, out var stamp)
            || stamp != cell.GpuGeneration || !ReferenceEquals(resource, cell.Resource)) { return false; }
        viewPins.Counts[cell.Cell] = checked(viewPins.Counts[cell.Cell] + 1);
        pin = new PreparedPin(this, viewPins, cell.Cell);
        return true;
    }

    public T? ReadStarAttenuation<T>(int cell) where T : class =>
        device is ISkyV7NativeStarAttenuation<T> native ? native.ReadStarAttenuation(cell) : null;
    public Func<bool>? LaunchAdmission { get; set; }
    internal Func<bool>? CalibrationPending { get; set; }
    public const string LaunchGuardNotAdmitted = "launch-guard-not-admitted";
    /// <summary>
    /// Both properties use the same test: no tracked jobs, an empty queue, an idle device and no
    /// release in progress.
    /// </summary>
    public bool LaunchWorkComplete => jobs.Count == 0 && queue.PendingCount == 0 && !device.HasPendingWork && !releasing;
    public bool LaunchCleanupComplete => jobs.Count == 0 && queue.PendingCount == 0 && !device.HasPendingWork && !releasing;

    /// <summary>
    /// With no admission callback installed, all launch work is admitted.
    /// </summary>
    private bool AdmitLaunchWork() => LaunchAdmission is null || LaunchAdmission();

    public int ResidentCellCapacity => ready.Length;

    /// <summary>
    /// True only on the owner thread for an in-range cell with no job that still has queued
    /// packets, a device that allows replacement, and no view pins.
    /// </summary>
    public bool CanReplaceCell(int cell)
    {
        if (Thread.CurrentThread.ManagedThreadId != ownerThread || cell < 0 || cell >= ready.Length) { return false; }
        foreach (var running in jobs.Values) { if (running.Work.Cell == cell && running.Work.Pending != 0) { return false; } }
        if (device is ISkyV7ResidentNativeDevice residency && !residency.CanReplaceCell(cell)) { return false; }
        // The release callback is invoked once the earlier checks pass, even when view pins then
        // refuse the replacement.
        return (ReleaseUnusedCellPin is null || ReleaseUnusedCellPin(cell)) && !HasViewPins(cell);
    }

    public bool RestrictProgramWork => entryManaged;

    /// <summary>
    /// Devices without a native program key fall back to the parameters' look key.
    /// </summary>
    public string ProgramKey(SkyV7EngineParams parameters) =>
        device is ISkyV7NativeProgramDevice native ? native.NativeProgramKey(parameters) : parameters.LookKey;

    /// <summary>
    /// An engine may open mid-flight only if its program already drew and passed the entry fence,
    /// and no loss, release or entry stop is active.
    /// </summary>
    public bool CanOpenEngineInFlight(SkyV7EngineParams parameters)
    {
        DetectLoss();
        return !lost && !releasing && !entryStopped && drawnPrograms.Contains(ProgramKey(parameters));
    }

    /// <summary>
    /// Once called, entry management stays on. Stopping blocks the current frame's budget, and
    /// BeginFrame blocks every later frame while stopped.
    /// </summary>
    public void SetProgramEntryPhase(bool warming, bool stopped)
    {
        entryManaged = true;
        warmingPrograms = warming;
        entryStopped = stopped;
        if (stopped) { Budget.Block(); }
    }

    /// <summary>
    /// Pumps first so the state is current. A null calibration callback counts as not pending.
    /// </summary>
    public SkyEntryFenceState EntryFence
    {
        get
        {
            Pump();
            if (lost || device is ISkyV7NativeProgramDevice native && native.NativeEntryFenceFailed) { return SkyEntryFenceState.Failed; }
            return queue.PendingCount == 0 && !device.HasPendingWork && CalibrationPending?.Invoke() != true
                ? SkyEntryFenceState.Completed : SkyEntryFenceState.Pending;
        }
    }

    /// <summary>
    /// The fleet designation holds only during the frame it was set for, and only while the budget
    /// reports covered entry.
    /// </summary>
    private bool IsFleetEngine(string key) => fleetEngine == key && fleetFrame == Budget.FrameId && Budget.CoveredEntry;

    /// <summary>
    /// Neighbour mode, unmanaged entry or program warming allow any engine; otherwise the engine
    /// must be the fleet engine or its program must already be drawn. An entry stop overrides all
    /// of these.
    /// </summary>
    private bool AllowsPreparation(string key, string program) => !entryStopped && (neighbourMode || !entryManaged || warmingPrograms || IsFleetEngine(key) || drawnPrograms.Contains(program));

    internal void SetFleetPreparation(int frame, string? engineKey)
    {
        // A fresh warm admission is made only when the fleet engine key changes, so its
        // exceptional-frame count carries over between frames for the same engine.
        if (engineKey != fleetEngine) { fleetWarmAdmission = engineKey is null ? null : new SkyV7WarmAdmission(Budget); }
        fleetEngine = engineKey;
        fleetFrame = engineKey is null ? -1 : frame;
    }

    internal SkyEntryFenceState FleetPreparationFence
    {
        get
        {
            Pump();
            // Stays pending until queued and GPU work has retired, and only then reports loss or a
            // native fence failure.
            return !DemoGpuRetired ? SkyEntryFenceState.Pending :
                lost || device is ISkyV7NativeProgramDevice native && native.NativeEntryFenceFailed
                    ? SkyEntryFenceState.Failed : SkyEntryFenceState.Completed;
        }
    }

    internal void ConfigureDemoWorkingSet(int sectors) => (device as ISkyV7NativePersistence)?.ConfigureDemoWorkingSet(sectors);

    internal bool DemoCacheReadReady(SkyResolvedSky sky) =>
        device is ISkyV7NativePersistence native && native.PrimeRead(sky.EngineKey, sky.Params);

    internal bool DemoGpuRetired =>
        queue.PendingCount == 0
        && !(device is ISkyV7NativePersistence persistence ? persistence.PendingGpuCommands : device.HasPendingWork)
        && CalibrationPending?.Invoke() != true;
    public bool NeighbourWorkRetired => LaunchWorkComplete && engines.Count == 0;
    public bool NeighbourResourcesLost { get { DetectLoss(); return lost; } }
    public int ConfirmedPackets(int job) => jobs.TryGetValue(job, out var running) ? running.Work.ConfirmedPackets : 0;
    public SkyV7FrameBudget Budget { get; }
    public SkyV7NativeBackendAdapter(
        ISkyV7NativeDevice device,
        Func<double> now,
        bool neighbourMode = false)
    {
        this.device = device;
        this.neighbourMode = neighbourMode;
        Budget = new SkyV7FrameBudget(now);
        queue = new SkyV7UnityQueue(Budget, neighbourMode ? 1 : 4, 2);
        warmAdmission = new SkyV7WarmAdmission(Budget);
    }

    public SkyV7CacheIoMetrics? CacheIo =>
        device is ISkyV7NativePersistence persistence ? persistence.CacheIo : null;

    public bool DiskCacheAvailable => device is ISkyV7NativePersistence persistence && persistence.DiskCacheAvailable;
    public bool HasStored(string input) => device is ISkyV7NativePersistence persistence && persistence.HasStored(input);
    public bool Supported => device.Supported;
    /// <summary>
    /// The first read after a loss returns true and records the frame. Later reads stay true during
    /// that frame and while work is pending or the device is unsupported, then return false even
    /// though the adapter is still lost until restored.
    /// </summary>
    public bool ContextLost
    {
        get
        {
            DetectLoss();
            if (!lost)
            {
                return false;
            }

            if (!lossReported)
            {
                lossReported = true;
                lossFrame = Budget.FrameId;
                return true;
            }

            return Budget.FrameId <= lossFrame || queue.PendingCount != 0 || device.HasPendingWork || !Supported;
        }
    }

    private void DetectLoss()
    {
        // Runs the teardown once per loss, and only while allocated.
        if (!allocated || lost || !device.ResourcesLost)
        {
            return;
        }

        drawnPrograms.Clear();
        lost = true;
        lossReported = false;
        (device as ISkyV7NativePersistence)?.AbortCacheWork();
        RevokePreparedViews(true);
        Array.Clear(ready, 0, ready.Length);
        queue.Invalidate();
    }

    /// <summary>
    /// The drain latch is set from the previous frame's limit: with a limit of 8, a gpuMs of 3 and
    /// pending work, the budget is blocked for this frame and later ones until both the device and
    /// the queue are idle after the pump.
    /// </summary>
    public void BeginFrame(int frameId, double gpuMs)
    {
        var pending = device is ISkyV7NativePersistence cacheSource ? cacheSource.PendingGpuCommands : device.HasPendingWork;
        if (Budget.Limit > 4 && gpuMs <= 4 && pending) { drainingHigh = true; }
        Budget.BeginFrame(frameId, gpuMs);
        // Re-asserts covered entry for the frame named by SetFleetPreparation.
        if (fleetFrame == frameId) { Budget.SetCoveredEntry(frameId, true, null, null); }
        if (drainingHigh || entryStopped) { Budget.Block(); }
        (device as ISkyV7NativePersistence)?.BeginFrame(Budget);
        Pump();
        pending = device is ISkyV7NativePersistence nativeCache ? nativeCache.PendingGpuCommands : device.HasPendingWork;
        if (!pending && queue.PendingCount == 0) { drainingHigh = false; }
    }
    public void SetEntryPhase(bool enteringGame, bool worldEntryHold) { entering = enteringGame; hold = worldEntryHold; }

    /// <summary>
    /// Returns -1 when refused, 0 when this frame's budget has no room, and otherwise the device's
    /// own result.
    /// </summary>
    public int PreparePrograms()
    {
        if (!AdmitLaunchWork()) { return -1; }
        if (!Supported || releasing || lost) { return -1; }
        if (!Budget.Reserve(double.NaN, 0.1)) { return 0; }
        return device.PreparePrograms();
    }

    /// <summary>
    /// Detects loss, advances the device and queue, then ends jobs that are not running, have
    /// nothing queued, and leave the device idle.
    /// </summary>
    public void Pump()
    {
        DetectLoss();
        device.Pump();
        queue.Pump();
        removals.Clear();
        foreach (var item in jobs)
        {
            var job = item.Value;
            if (job.Work.State == SkyV7JobState.Running || job.Work.Pending != 0 || device.HasPendingWork)
            {
                continue;
            }

            if (!job.Ended)
            {
                // EndJob is sent once per job. Jobs that are not forgotten stay tracked after
                // ending so that their state and failure can still be read.
                device.EndJob(job.Commands);
                job.Ended = true;
            }

            if (job.Forget)
            {
                job.Work.Finish();
                removals.Add(item.Key);
            }
        }

        foreach (var remove in removals)
        {
            jobs.Remove(remove);
        }

        // A deferred release completes only when no pins remain and nothing is queued. It then
        // resets the flags and drops all engines and jobs, so AllocateCells can run again.
        if (releasing && RetainedViews == 0 && queue.PendingCount == 0 && !device.HasPendingWork)
        {
            device.Release(false);
            allocated = releasing = lost = lossReported = false;
            warmAdmission = new SkyV7WarmAdmission(Budget);
            drawnPrograms.Clear();
            engines.Clear();
            jobs.Clear();
        }

        closing.Clear();
        foreach (var item in engines)
        {
            // An engine marked closing is closed only once no unended job still uses its key and
            // the device is idle.
            if (item.Value.Closing && !HasJob(item.Key) && !device.HasPendingWork)
            {
                closing.Add(item.Key);
            }
        }

        foreach (var key in closing)
        {
            device.Close(key);
            engines.Remove(key);
        }
    }

    /// <summary>
    /// Accepts only 1024 or 2048 and only when not already allocated. On success the queue and the
    /// per-cell arrays are rebuilt for the device capacity, with a minimum of two cells.
    /// </summary>
    public bool AllocateCells(int requestedSize, SkyCellFormat requestedFormat)
    {
        if (!AdmitLaunchWork()) { return false; }
        Pump();
        if (Supported && !allocated && !releasing && !lost && requestedSize is 1024 or 2048)
        {
            size = requestedSize;
            format = requestedFormat;
            allocated = device.Allocate(size, format);
            if (allocated)
            {
                var capacity = device is ISkyV7ResidentNativeDevice resident
                    ? Math.Max(2, resident.ResidentCellCapacity) : 2;
                queue = new SkyV7UnityQueue(Budget, neighbourMode ? 1 : 4, capacity);
                ready = new bool[capacity];
                generations = new int[capacity];
                ResizePreparedViews(capacity);
                RevokePreparedViews(true);
            }
            return allocated;
        }
        return false;
    }

    /// <summary>
    /// Outside neighbour mode the loss must first have been reported through ContextLost, and all
    /// pending work must have drained.
    /// </summary>
    public bool RestoreAfterContextLoss()
    {
        if (!AdmitLaunchWork()) { return false; }
        Pump();
        if (!lost || !neighbourMode && !lossReported || queue.PendingCount != 0 || device.HasPendingWork || !Supported)
        {
            return false;
        }

        device.Release(true);
        engines.Clear();
        jobs.Clear();
        allocated = false;
        // If reallocation fails, the adapter stays lost and unallocated, so DetectLoss is skipped
        // and a later call can retry.
        if (!device.Allocate(size, format))
        {
            return false;
        }

        allocated = true;
        lost = lossReported = false;
        RevokePreparedViews(true);
        warmAdmission = new SkyV7WarmAdmission(Budget);
        Array.Clear(ready, 0, ready.Length);
        return true;
    }

    /// <summary>
    /// Revokes views but keeps pins, so Pump finishes the release only after every pin is disposed.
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
    /// Duplicate keys are ignored. The program key comes from the parameters when present, and from
    /// the look otherwise.
    /// </summary>
    public void OpenEngine(string key, string look, SkyV7EngineParams? parameters)
    {
        if (!allocated || lost || releasing || engines.ContainsKey(key))
        {
            return;
        }

        var program = parameters is null ? look : ProgramKey(parameters);
        if (!AllowsPreparation(key, program))
        {
            return;
        }

        engines.Add(key, new Engine { Look = look, Parameters = parameters, ProgramKey = program });
    }

    /// <summary>
    /// Returns the stored status unless it is still pending and a small fixed budget reservation
    /// succeeds. In neighbour mode the engine also waits for the queue and device to go idle.
    /// </summary>
    public SkyEngineStatus EngineStatus(string key)
    {
        if (lost || releasing || !engines.TryGetValue(key, out var engine) || engine.Closing || !AllowsPreparation(key, engine.ProgramKey))
        {
            return SkyEngineStatus.Failed;
        }

        // Engine negotiation is graphics-bound and queues no device work. Unlike
        // prewarm and resource starts, it needs the low fixed guard so two
        // optional lost-sector replacements cannot hold a 50 ms GPU frame.
        // This retryable path receives an idle bound and leaves its queued draw
        // subject to the separate authority still applied when work begins.
        if (engine.Status != SkyEngineStatus.Pending || neighbourMode && (queue.PendingCount != 0 || device.HasPendingWork) || !Budget.Reserve(double.NaN, 0.1))
        {
            return engine.Status;
        }
        // The flag makes EngineFailureReason report the launch guard instead of a device reason.
        if (!AdmitLaunchWork()) { engine.GuardRefused = true; return SkyEngineStatus.Failed; }
        engine.GuardRefused = false;

        try
        {
            // Keys prefixed "warm:" open a warm recipe on program-capable devices, persistence
            // devices return their cached status directly, and other devices map the open result
            // to Ready or Failed.
            engine.Status = key.StartsWith("warm:", StringComparison.Ordinal) && device is ISkyV7NativeProgramDevice warm
                ? warm.OpenWarmRecipe(key, engine.Look, engine.Parameters!) ? SkyEngineStatus.Ready : SkyEngineStatus.Failed
                : device is ISkyV7NativePersistence cache
                    ? cache.OpenCached(key, engine.Look, engine.Parameters)
                    : device.Open(key, engine.Look, engine.Parameters!) ? SkyEngineStatus.Ready : SkyEngineStatus.Failed;
        }
        catch (Exception exception)
        {
            // The exception is kept as text on the engine, so the caller sees Failed rather than a
            // throw.
            engine.Failure = "Open: " + exception;
            engine.Status = SkyEngineStatus.Failed;
        }

        return engine.Status;
    }

    /// <summary>
    /// Only jobs not yet ended keep an engine from closing.
    /// </summary>
    private bool HasJob(string key)
    {
        foreach (var job in jobs.Values)
        {
            if (job.Key == key && !job.Ended)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Closing is deferred: the flag is set and Pump closes the engine once its jobs have ended.
    /// </summary>
    public void CloseEngine(string key)
    {
        if (!engines.TryGetValue(key, out var engine))
        {
            return;
        }

        engine.Closing = true;
        Pump();
    }

    /// <summary>
    /// Only records the request; the device warm itself runs on a later PrewarmStep.
    /// </summary>
    public void WarmEngine(string key, int requestedSize, int tile)
    {
        if (!engines.TryGetValue(key, out var engine) || !AllowsPreparation(key, engine.ProgramKey))
        {
            return;
        }

        engine.WarmRequested = true;
        engine.Size = requestedSize;
        engine.Tile = Math.Min(tile, NativeTileEdge);
    }

    public void TouchCell(string key, int cell)
    {
        // Touches are recorded only outside neighbour mode, while entry is unmanaged or warming,
        // and for cells not yet ready.
        if (!neighbourMode && (!entryManaged || warmingPrograms) && cell >= 0 && cell < ready.Length && !ready[cell] && engines.TryGetValue(key, out var engine)) { engine.TouchMask |= 1 << cell; }
    }
    /// <summary>
    /// Returns -1 on failure, 0 once prepared, and 1 to call again. Successive calls warm the
    /// engine, touch marked cells, submit the prewarm draw and then wait on the entry fence.
    /// </summary>
    public int PrewarmStep(string key, int cell)
    {
        if (lost || releasing || !engines.TryGetValue(key, out var engine) || engine.Status == SkyEngineStatus.Failed || engine.Closing || !AllowsPreparation(key, engine.ProgramKey))
        {
            return -1;
        }

        if (engine.Prepared)
        {
            return 0;
        }

        // A neighbour replacement has no live durable target until every
        // command from the previous job has retired. Prevent that
        // pending start for the frame instead of faulting the demand as busy.
        if (neighbourMode) { cell = -1; }
        if (!AdmitLaunchWork()) { return -1; }

        // Picks the first touched cell that is not ready and clears bits for ready cells along the
        // way: a mask of 0b101 with cell 0 ready and cell 2 not ready clears bit 0 and picks cell
        // 2.
        var touch = -1;
        if (engine.TouchMask != 0)
        {
            for (var index = 0; index < ready.Length; index++)
            {
                if ((engine.TouchMask & (1 << index)) == 0) { continue; }
                if (!ready[index]) { touch = index; break; }
                engine.TouchMask &= ~(1 << index);
            }
        }
        if (HasViewPins(touch) || HasViewPins(cell)) { return 1; }
        if (queue.PendingCount != 0 || device.HasPendingWork)
        {
            return 1;
        }

        // After the prewarm draw is submitted, the engine becomes prepared only once the entry
        // fence completes.
        if (engine.DrawSubmitted)
        {
            var fence = EntryFence;
            if (fence == SkyEntryFenceState.Pending) { return 1; }
            if (fence == SkyEntryFenceState.Failed) { return -1; }
            engine.Prepared = true;
            if (warmingPrograms || neighbourMode || IsFleetEngine(key)) { drawnPrograms.Add(engine.ProgramKey); }
            return 0;
        }

        // The first step, the warm, has an unknown cost and passes NaN. Later steps price either
        // the touch or the prewarm.
        var cost = !engine.Warmed ? double.NaN : touch >= 0 ? device.TouchGpuCostMs(key) : device.PrewarmGpuCostMs(key);
        var fleet = IsFleetEngine(key);
        var admission = fleet ? fleetWarmAdmission! : warmAdmission;
        // A draw dearer than the frame limit fails unless this is the fleet engine or entry with
        // hold. Even then it fails after two exceptional frames or above 50 ms: with a limit of 8,
        // cost 30 proceeds to admission, while cost 60 fails.
        if (cost > Budget.Limit &&
            ((!fleet && (!entering || !hold))
             || (admission.ExceptionalFrames >= 2 || cost > 50)))
        {
            engine.Failure = "Prewarm: indivisible draw outside covered budget; costMs=" + cost;
            engine.Status = SkyEngineStatus.Failed;
            return -1;
        }

        if (!admission.TryEnter(cost, entering || fleet, hold || fleet)) { return 1; }
        var step = !engine.Warmed ? "Warm" : touch >= 0 ? "Touch" : "Prewarm";

        try
        {
            if (!engine.Warmed)
            {
                // Warming waits until WarmEngine has supplied a size and tile. The warm step
                // returns 1 so that the next call prices the following step.
                if (!engine.WarmRequested)
                {
                    return 1;
                }

                device.Warm(key, engine.Size, engine.Tile);
                engine.Warmed = true;
                return 1;
            }

            // Under entry management or in neighbour mode, an engine whose program already drew
            // and that has no touches left skips its own draw.
            if (entryManaged || neighbourMode)
            {
                if (engine.TouchMask == 0 && drawnPrograms.Contains(engine.ProgramKey)) { engine.Prepared = true; return 0; }
            }

            if (touch >= 0)
            {
                device.Touch(key, touch);
                engine.TouchMask &= ~(1 << touch);
                return 1;
            }

            // In neighbour mode cell is -1 here. A positive device result is passed through as a
            // retry.
            var result = device.Prewarm(key, cell);
            if (result == 0)
            {
                engine.DrawSubmitted = true;
                if (EntryFence == SkyEntryFenceState.Completed)
                {
                    engine.Prepared = true;
                    if (warmingPrograms || neighbourMode || IsFleetEngine(key)) { drawnPrograms.Add(engine.ProgramKey); }
                    return 0;
                }
                return 1;
            }
            if (result < 0)
            {
                engine.Status = SkyEngineStatus.Failed;
                engine.Failure = "Prewarm returned " + result + ": " + (device as ISkyV7NativeFailureDiagnostics)?.EngineFailureReason(key);
            }
            return result;
        }
        catch (Exception exception)
        {
            engine.Failure = step + ": " + exception;
            engine.Status = SkyEngineStatus.Failed;
            return -1;
        }
    }

    /// <summary>
    /// Returns a positive job id, or -1 with the reason stored for JobFailureReason. The budget
    /// must be in (0, 12] ms and splitAt must be finite and non-negative.
    /// </summary>
    public int StartJob(string key, int cell, int generation, double budgetMs, double splitAt)
    {
        if (entryStopped) { return -1; }
        if (!AdmitLaunchWork()) { startFailure = LaunchGuardNotAdmitted; return -1; }
        Pump();
        if (!allocated
            || lost
            || releasing
            || cell < 0
            || cell >= ready.Length
            || !SkyV7FrameBudget.Positive(budgetMs)
            || budgetMs > 12
            || double.IsNaN(splitAt)
            || double.IsInfinity(splitAt)
            || splitAt < 0
            || !engines.TryGetValue(key, out var engine)
            || !engine.Prepared
            || engine.Closing
            || !AllowsPreparation(key, engine.ProgramKey))
        {
            startFailure = StartRefusal(key, cell, budgetMs, splitAt);
            return -1;
        }

        var commands = device.CreateJob(key, cell, generation, Budget);
        var work = queue.Start(commands, cell, generation);
        // A refused queue start ends the device job at once, so the device keeps no job the
        // adapter does not track.
        if (work is null)
        {
            device.EndJob(commands);
            startFailure = "StartJob: native queue refused input=" + key + " cell=" + cell;
            return -1;
        }

        startFailure = "";
        // Starting a job makes the cell not ready, records the new generation and gives the cell a
        // new view stamp and key.
        ready[cell] = false;
        generations[cell] = generation;
        ReplacePreparedView(cell, key);
        // Ids start at 1, which lets JobFailureReason treat zero or negative ids as start
        // failures.
        var id = checked(++nextJob);
        jobs.Add(id, new Job { Work = work, Commands = commands, Key = key });
        return id;
    }

    public SkyJobState StepJob(int job)
    {
        if (entryStopped) { return SkyJobState.Failed; }
        if (!AdmitLaunchWork())
        {
            if (jobs.TryGetValue(job, out var refused)) { refused.GuardRefused = true; }
            return SkyJobState.Failed;
        }
        Pump();
        if (!jobs.TryGetValue(job, out var running))
        {
            return SkyJobState.Failed;
        }
        running.GuardRefused = false;

        // While the job's cell is pinned, the job is not stepped and its current state is
        // returned.
        if (HasViewPins(running.Work.Cell)) { return running.Work.State; }
        var state = running.Work.Step();
        // A ready result marks the cell only if no later job has taken it: a generation-3 job that
        // finishes after generation 4 started on the same cell leaves the cell not ready.
        if (state == SkyJobState.Ready && !lost && !releasing && generations[running.Work.Cell] == running.Work.Generation)
        {
            var first = !ready[running.Work.Cell];
            ready[running.Work.Cell] = true;
            // The cache is told only on the first ready transition, and a throw there aborts cache
            // work instead of failing the job.
            if (first && device is ISkyV7NativePersistence cache)
            {
                try { cache.Ready(running.Key, running.Work.Cell); }
                catch { cache.AbortCacheWork(); }
            }
        }
        return state;
    }

    /// <summary>
    /// Precedence is guard refusal, stored failure, device reason, loss, release, closing, then a
    /// generic failure; a healthy engine returns an empty string.
    /// </summary>
    public string EngineFailureReason(string key)
    {
        if (!engines.TryGetValue(key, out var engine))
        {
            return "Unknown native engine: " + key;
        }

        if (engine.GuardRefused) { return LaunchGuardNotAdmitted; }
        if (!string.IsNullOrWhiteSpace(engine.Failure))
        {
            return engine.Failure;
        }

        var nativeReason = (device as ISkyV7NativeFailureDiagnostics)?.EngineFailureReason(key);
        if (!string.IsNullOrWhiteSpace(nativeReason))
        {
            return nativeReason;
        }

        if (lost)
        {
            return "Native resources lost";
        }

        if (releasing)
        {
            return "Native release in progress";
        }

        if (engine.Closing)
        {
            return "Native engine closing";
        }

        return engine.Status == SkyEngineStatus.Failed
            ? "Native engine failed without device detail: " + key
            : "";
    }

    public string JobFailureReason(int job)
    {
        if (job <= 0)
        {
            return string.IsNullOrEmpty(startFailure) ? "Unknown native job: " + job : startFailure;
        }

        if (!jobs.TryGetValue(job, out var running))
        {
            return "Unknown native job: " + job;
        }
        // A tracked job refused by the launch guard reports the guard reason instead of the
        // queue's failure text.
        return running.GuardRefused ? LaunchGuardNotAdmitted : running.Work.FailureReason;
    }

    private string StartRefusal(string key, int cell, double budgetMs, double splitAt)
    {
        var engineState = !engines.TryGetValue(key, out var engine)
            ? "missing"
            : engine.Closing
                ? "closing"
                : engine.Prepared ? "prepared" : "unprepared";
        return "StartJob refused: input=" + key + " cell=" + cell +
               " engine=" + engineState + " allocated=" + allocated +
               " lost=" + lost + " releasing=" + releasing +
               " budgetMs=" + budgetMs + " splitAt=" + splitAt;
    }

    public double JobProgress(int job) => jobs.TryGetValue(job, out var running) ? running.Work.Progress : -1;
    public string ProgressDiagnostic
    {
        get
        {
            var text = new StringBuilder();
            foreach (var item in jobs)
            {
                var job = item.Value;
                if (job.Work.State == SkyV7JobState.Running)
                {
                    text.Append(" job=").Append(item.Key)
                        .Append(" cell=").Append(job.Work.Cell)
                        .Append(" generation=").Append(job.Work.Generation)
                        .Append(" input=").Append(job.Key)
                        .Append(" queuePending=").Append(job.Work.Pending)
                        .Append(" {").Append((job.Commands as ISkyV7JobProgressDiagnostics)?.Diagnostic ?? "nativeDiagnostic=unavailable").Append('}');
                }
            }
            // Appends the session GPU price coverage even when no job is running.
            var coverage = GpuPriceCoverage;
            return text + " coverageScope=session epoch=" + coverage.Epoch + " recorded=" + coverage.Recorded +
                   " real=" + coverage.Real + " missing=" + coverage.Missing + " pending=" + coverage.Pending;
        }
    }

    public void CancelJob(int job)
    {
        if (!jobs.TryGetValue(job, out var found))
        {
            return;
        }

        // Clears readiness only if this job still owns the cell's current generation. Pump removes
        // the job once its work retires.
        if (generations[found.Work.Cell] == found.Work.Generation) { ready[found.Work.Cell] = false; }
        found.Work.Cancel();
        found.Forget = true;
        Pump();
    }

    public void FinishJob(int job)
    {
        // A running job cannot be finished; callers must cancel it instead.
        if (!jobs.TryGetValue(job, out var found) || found.Work.State == SkyV7JobState.Running)
        {
            return;
        }

        found.Forget = true;
        found.Work.Finish();
        Pump();
    }

    /// <summary>
    /// Does no work of its own: it only throws unless the cell's current generation is ready.
    /// </summary>
    public void GenerateMips(int cell)
    {
        if (cell < 0 || cell >= ready.Length || !IsReady(cell, generations[cell]))
        {
            throw new InvalidOperationException("Mip-цепочка ещё не завершена");
        }
    }

    public bool IsReady(int cell, int generation)
    {
        DetectLoss();
        return cell >= 0 && cell < ready.Length && !lost && !releasing && ready[cell] && generations[cell] == generation;
    }

    public SkyResourceTally Tally(SkyResourceKind kind) =>
        kind == SkyResourceKind.Job ? new SkyResourceTally(jobs.Count, 0) : device.Tally(kind);

    /// <summary>
    /// Devices without coverage reporting return the default value.
    /// </summary>
    public SkyV7GpuPriceCoverage GpuPriceCoverage => device is ISkyV7NativeGpuCoverage coverage
        ? coverage.GpuPriceCoverage : default;
}
