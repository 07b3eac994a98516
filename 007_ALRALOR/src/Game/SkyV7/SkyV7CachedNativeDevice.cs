/*
 * Wraps a native sky device with a disk cache of rendered cells. Opening an input derives a cache
 * key, starts disk reads and decides once whether the entry is a hit. Jobs for hits upload cells
 * from disk through an ISkyV7CacheGpu instead of running the inner device's job, while cells
 * finished on a miss are queued for saving and written by Pump. An optional attenuation GPU stores
 * a second entry beside each one, and a hit then needs both. Allocate must run before keys are
 * built, OpenCached must reach Ready before CreateJob, and Release requires that no work is
 * pending.
 */
using System.Globalization;
using ALRALOR.Shared.Sky.V7.Contracts;
using ALRALOR.Shared.Sky.V7.Derivation;
using ALRALOR.Shared.Sky.V7.Runtime;

namespace ALRALOR.Game.SkyV7;

public readonly struct SkyV7CacheIoMetrics
{
    public readonly int ReadOpens, HashChecks;
    public readonly long ReadBytes;
    public readonly double HashWallMs, ReadWallMs, ReadGateWaitWallMs;
    public readonly int ReadGateAttempts, ReadGateAcquires;
    public readonly double? UploadWallMs;
    public readonly string? FirstFailure;

    /// <summary>
    /// The values are copied from the session when the struct is built. upload is null when upload
    /// timing is not reported.
    /// </summary>
    public SkyV7CacheIoMetrics(SkyV7CacheSession session, double? upload)
    {
        ReadOpens = session.ReadAttempts;
        HashChecks = session.HashChecks;
        ReadBytes = session.ReadBytes;
        HashWallMs = session.HashWallMs;
        ReadWallMs = session.ReadWallMs;
        ReadGateAttempts = session.ReadGateAttempts;
        ReadGateAcquires = session.ReadGateAcquires;
        ReadGateWaitWallMs = session.ReadGateWaitWallMs;
        UploadWallMs = upload;
        FirstFailure = session.FirstFailure;
    }
}

public sealed class SkyV7CachedNativeDevice<T> : ISkyV7NativeDevice, ISkyV7NativePersistence, ISkyV7NativeCellResources<T>,
    ISkyV7NativeGpuCoverage, ISkyV7ResidentNativeDevice, ISkyV7NativeStarAttenuation<T>, ISkyV7NativeProgramDevice where T : class
{
    private readonly ISkyV7NativeDevice inner;
    private readonly SkyV7DiskCache disk;
    private readonly ISkyV7CacheGpu gpu;
    private readonly ISkyV7CacheGpu? attenuationGpu;
    private readonly string identity;
    private readonly Action<string>? diagnostic;

    public SkyV7CachedNativeDevice(ISkyV7NativeDevice inner, SkyV7DiskCache disk, ISkyV7CacheGpu gpu,
        string identity, Action<string>? diagnostic = null, ISkyV7CacheGpu? attenuationGpu = null)
    {
        this.inner = inner;
        this.disk = disk;
        this.gpu = gpu;
        this.identity = identity;
        this.diagnostic = diagnostic;
        this.attenuationGpu = attenuationGpu;
        disk.Session.Diagnostic = diagnostic;
    }

    /// <summary>
    /// Falls back to two resident cells when the inner device does not report a capacity.
    /// </summary>
    public int ResidentCellCapacity => inner is ISkyV7ResidentNativeDevice resident
        ? resident.ResidentCellCapacity : 2;
    /// <summary>
    /// Linear scan of the save queue. A cell whose contents are still being copied to disk must not
    /// be replaced or overwritten by a new job.
    /// </summary>
    private bool SavingCell(int cell) { foreach (var item in saves) if (item.Cell == cell) return true; return false; }
    /// <summary>
    /// If the inner device lacks the resident interface, the null result is not false, so only a
    /// pending save blocks replacement.
    /// </summary>
    public bool CanReplaceCell(int cell) => !SavingCell(cell) &&
        (inner as ISkyV7ResidentNativeDevice)?.CanReplaceCell(cell) != false;
    private readonly Dictionary<string, Engine> engines = [];
    private readonly HashSet<ISkyV7JobCommands> loads = [];
    private readonly List<Save> saves = new(2);
    private int size; private SkyCellFormat format; private SkyV7FrameBudget? budget;
    private int StoredSize { get => attenuationGpu == null ? SkyV8StarLayout.OutputSize(size) : size; }
    public SkyV7GpuPriceCoverage GpuPriceCoverage => (inner as ISkyV7NativeGpuCoverage)?.GpuPriceCoverage ?? default;
    public int Hits { get; private set; } public int Misses { get; private set; }
    /// <summary>
    /// The key joins fixed layout tags with the input, recipe, options, look, size, format and
    /// device identity, so changing any of them selects a different entry. Size and format come
    /// from the last Allocate call.
    /// </summary>
    public string CacheKey(string input, SkyV7EngineParams p) => SkyV7DiskCache.Key(
        [attenuationGpu == null ? "rgba-half-mips-v1" : "native-r34-background-att-v1", "single-gas1024-stars2048-field96-v1", "stars-angular-2048-v1",
        "sky-kernel-v8:561477e9cc477aaf6750673409832995d5acdfdc", input, p.RecipeJson, p.OptionsJson, p.LookKey, size.ToString(CultureInfo.InvariantCulture), format.ToString(), identity]);
    public bool DiskCacheAvailable => !disk.Session.Disabled;
    /// <summary>
    /// An upload time is reported only when every present GPU reports one, and the values are then
    /// summed. For example, 3.0 and 1.5 give 4.5, but an attenuation GPU without metrics makes the
    /// whole value null.
    /// </summary>
    public SkyV7CacheIoMetrics CacheIo => new(disk.Session, ((gpu as ISkyV7CacheUploadMetrics)?.UploadWallMs is { } upload &&
        (attenuationGpu is null || (attenuationGpu as ISkyV7CacheUploadMetrics)?.UploadWallMs is { } secondUpload) ?
        upload + (attenuationGpu is null ? 0 : (attenuationGpu as ISkyV7CacheUploadMetrics)!.UploadWallMs!.Value) : null));

    /// <summary>
    /// The attenuation entry's key is derived from the primary disk key, so both halves of a pair
    /// change together.
    /// </summary>
    private static string AttenuationKey(string key) => SkyV7DiskCache.Key(["native-r34-att-v1", key]);

    private bool HasPair(Engine engine) => disk.HasCommitted(engine.DiskKey) &&
        (attenuationGpu == null || disk.HasCommitted(AttenuationKey(engine.DiskKey)));

    public bool HasStored(string key) => engines.TryGetValue(key, out var engine) && HasPair(engine);
    public bool Supported => inner.Supported && !gpu.Faulted && !(attenuationGpu?.Faulted ?? false);
    public bool ResourcesLost => inner.ResourcesLost || gpu.Faulted || (attenuationGpu?.Faulted ?? false);
    public bool HasPendingWork => inner.HasPendingWork || saves.Count != 0 || gpu.UploadPending || (attenuationGpu?.UploadPending ?? false);
    /// <summary>
    /// Unlike HasPendingWork, this counts a queued save only while its GPU part is still pending.
    /// </summary>
    public bool PendingGpuCommands { get { foreach (var item in saves) if (item.Work.GpuPending) return true; return inner.HasPendingWork || gpu.UploadPending || (attenuationGpu?.UploadPending ?? false); } }
    public void BeginFrame(SkyV7FrameBudget value) => budget = value;
    /// <summary>
    /// Only the first queued save advances per call, so saves finish in queue order. When resources
    /// are lost or the disk cache is disabled, every save is told to abort, but the first is still
    /// pumped so it can complete and be removed. Nothing advances before BeginFrame has set a
    /// budget.
    /// </summary>
    public void Pump()
    {
        disk.Session.FlushDiagnostic();
        inner.Pump();
        if (saves.Count == 0 || budget is null) return;
        if (ResourcesLost || disk.Session.Disabled) AbortCacheWork();
        var save = saves[0]; save.Work.Pump(budget);
        if (save.Work.Complete) { save.Work.Dispose(); saves.RemoveAt(0); }
    }

    /// <summary>
    /// The size and format stored here feed CacheKey and StoredSize.
    /// </summary>
    public bool Allocate(int size, SkyCellFormat format) { this.size=size; this.format=format; return inner.Allocate(size,format); }
    /// <summary>
    /// Each sector needs two disk entries when attenuation is cached alongside the background.
    /// </summary>
    public void ConfigureDemoWorkingSet(int sectors) => disk.ConfigureWorkingSet(sectors * (attenuationGpu == null ? 1 : 2), StoredSize);
    /// <summary>
    /// The first call for a key creates its Engine and starts the reads. Formats other than
    /// RgbaHalfMips get an already finished null read, which always resolves as a miss.
    /// AttenuationRead defaults to a finished task, so without an attenuation GPU the result
    /// depends only on Read.
    /// </summary>
    public bool PrimeRead(string key, SkyV7EngineParams parameters)
    {
        if (!engines.TryGetValue(key, out var engine)) {
            var diskKey = CacheKey(key, parameters);
            engines.Add(key, engine = new() { DiskKey = diskKey,
                Read = format == SkyCellFormat.RgbaHalfMips ? disk.ReadAsync(diskKey, StoredSize)
                    : Task.FromResult<SkyV7DiskReader?>(null) });
            if (attenuationGpu != null && format == SkyCellFormat.RgbaHalfMips) engine.AttenuationRead = disk.ReadAsync(AttenuationKey(diskKey), StoredSize);
        }
        return engine.Read.IsCompleted && engine.AttenuationRead.IsCompleted;
    }

    /// <summary>
    /// Returns Compiling until both reads finish. The hit or miss decision is then made exactly
    /// once and counted in Hits or Misses.
    /// </summary>
    public SkyEngineStatus OpenCached(string key, string look, SkyV7EngineParams parameters)
    {
        if (!PrimeRead(key, parameters)) return SkyEngineStatus.Compiling;
        var engine = engines[key];
        if (!engine.Resolved) { engine.Resolved = true; engine.Hit = engine.Read.Status == TaskStatus.RanToCompletion && engine.Read.Result is not null &&
            !disk.Session.Disabled && (attenuationGpu == null || (engine.AttenuationRead.Status == TaskStatus.RanToCompletion && engine.AttenuationRead.Result is not null));
            // On a paired miss, whichever half did open is disposed so its reader is not held.
            if (!engine.Hit && attenuationGpu != null)
            {
                if (engine.Read.Status == TaskStatus.RanToCompletion) engine.Read.Result?.Dispose();
                if (engine.AttenuationRead.Status == TaskStatus.RanToCompletion) engine.AttenuationRead.Result?.Dispose();
            }
            if (engine.Hit) Hits++; else Misses++;
            diagnostic?.Invoke((engine.Hit ? "native-disk-cache hit " :
                "native-disk-cache miss ") + engine.DiskKey + " input=" + key); }
        // Opened is cached, so repeated polls call the inner Open only once.
        if (engine.Opened) return SkyEngineStatus.Ready;
        engine.Opened = inner.Open(key, look, parameters);
        return engine.Opened ? SkyEngineStatus.Ready : SkyEngineStatus.Failed;
    }

    /// <summary>
    /// Plain Open is not supported here, because opening depends on disk reads that may still be
    /// running.
    /// </summary>
    public bool Open(string key, string look, SkyV7EngineParams parameters) => throw new InvalidOperationException("Use async OpenCached");

    public string NativeProgramKey(SkyV7EngineParams parameters) =>
        inner is ISkyV7NativeProgramDevice programs ? programs.NativeProgramKey(parameters) : parameters.LookKey;
    public bool NativeEntryFenceFailed => inner is ISkyV7NativeProgramDevice programs && programs.NativeEntryFenceFailed;
    public bool OpenWarmRecipe(string key, string look, SkyV7EngineParams parameters) =>
        inner.Open(key, look, parameters);
    public int PreparePrograms() => inner.PreparePrograms();
    public double TouchGpuCostMs(string key) => inner.TouchGpuCostMs(key);
    public double PrewarmGpuCostMs(string key) => inner.PrewarmGpuCostMs(key);
    /// <summary>
    /// The cache GPUs are warmed only for keys without the "warm:" prefix and only while the disk
    /// cache is enabled.
    /// </summary>
    public void Warm(string key, int size, int tile) { inner.Warm(key, size, tile); if (!key.StartsWith("warm:", StringComparison.Ordinal) && !disk.Session.Disabled) { gpu.Warm(StoredSize); attenuationGpu?.Warm(StoredSize); } }
    public void Touch(string key, int cell)=>inner.Touch(key,cell);
    public int Prewarm(string key, int cell)=>inner.Prewarm(key,cell);

    /// <summary>
    /// Every load receives its own forked reader from ReaderLease, leaving the engine's reader open
    /// for later jobs. The covered load path is used only when the budget asks for a covered entry
    /// and the GPU supports it.
    /// </summary>
    private ISkyV7JobCommands ReadOrFallback(Engine engine, ISkyV7CacheGpu part, Task<SkyV7DiskReader?> source, int cell, SkyV7FrameBudget? budget) {
        var owned = ReaderLease(source);
        var built = budget?.CoveredEntry == true && part is ISkyV7CoveredCacheGpu covered
            ? covered.LoadCovered(cell, StoredSize, owned, budget) : part.Load(cell, StoredSize, owned);
        return built;
    }

    /// <summary>
    /// Requires an engine created by OpenCached; engines[key] throws otherwise. A miss can still
    /// become a hit here if a save has committed both halves since the open. The job is wrapped
    /// with a cold fallback that rebuilds it from the inner device if storage fails.
    /// </summary>
    public ISkyV7JobCommands CreateJob(string key, int cell, int generation, SkyV7FrameBudget budget)
    {
        var engine = engines[key];
        if (disk.Session.Disabled || !engine.Hit && !HasPair(engine)) return new GatedCommands(this,
            inner.CreateJob(key, cell, generation, budget), cell, null, "-");
        if (!engine.Hit) { engine.Hit = true; Hits++; diagnostic?.Invoke("native-disk-cache hit " + engine.DiskKey + " input=" + key); }
        // A read that failed or whose reader is no longer usable is disposed and reopened before
        // it is forked.
        if (engine.Read.Status != TaskStatus.RanToCompletion || engine.Read.Result?.IsUsable != true)
        {
            if (engine.Read.Status == TaskStatus.RanToCompletion) engine.Read.Result?.Dispose();
            engine.Read = disk.ReadAsync(engine.DiskKey, StoredSize);
        }

        ISkyV7JobCommands source = ReadOrFallback(engine, gpu, engine.Read, cell, budget);
        if (attenuationGpu != null)
        {
            if (engine.AttenuationRead.Status != TaskStatus.RanToCompletion || engine.AttenuationRead.Result?.IsUsable != true)
            {
                if (engine.AttenuationRead.Status == TaskStatus.RanToCompletion) engine.AttenuationRead.Result?.Dispose();
                engine.AttenuationRead = disk.ReadAsync(AttenuationKey(engine.DiskKey), StoredSize);
            }
            // Both cache GPUs must return ISkyV7CacheLoad objects here, since the casts throw
            // otherwise.
            source = new PairedLoad((ISkyV7CacheLoad)source, (ISkyV7CacheLoad)ReadOrFallback(engine, attenuationGpu, engine.AttenuationRead, cell, budget));
        }
        // The loads set marks cache jobs, so EndJob can tell them apart from jobs owned by the
        // inner device.
        loads.Add(source);
        return new GatedCommands(this, source, cell, cold, engine.DiskKey);
        // The fallback marks the engine as a miss again before handing the same cell and
        // generation to the inner device.
        ISkyV7JobCommands cold() { engine.Hit = false; diagnostic?.Invoke("native-disk-cache cold-fallback " + engine.DiskKey + " input=" + key);
            return inner.CreateJob(key, cell, generation, budget); }
    }

    /// <summary>
    /// A null reader stays null; otherwise the lease is a fork of the opened reader.
    /// </summary>
    private static Task<SkyV7DiskReader?> ReaderLease(Task<SkyV7DiskReader?> opening) => Task.Run(async () =>
        (await opening.ConfigureAwait(false))?.Fork());

    /// <summary>
    /// Cache loads are disposed here. Inner jobs, including a cold fallback swapped in by TrySubmit
    /// (which removes the failed load from loads), go back to the inner device. The cast throws for
    /// commands not made by CreateJob.
    /// </summary>
    public void EndJob(ISkyV7JobCommands commands)
    {
        var inner = ((GatedCommands)commands).Source;
        if (loads.Remove(inner)) { (inner as IDisposable)?.Dispose(); return; }
        this.inner.EndJob(inner);
    }

    /// <summary>
    /// Hits only log completion. Otherwise a save is queued unless the cache is disabled, the queue
    /// is full, the engine is unknown or a hit, or the format is not RgbaHalfMips. With capacity 2
    /// and attenuation, the limit is 4 saves, which is two cells of two parts each.
    /// </summary>
    public void Ready(string key, int cell)
    {
        if (engines.TryGetValue(key, out var engine) && engine.Hit)
            { diagnostic?.Invoke("native-disk-cache disk-complete " + engine.DiskKey + " input=" + key); return; }
        if (disk.Session.Disabled || saves.Count >= ResidentCellCapacity * (attenuationGpu == null ? 1 : 2) ||
            !engines.TryGetValue(key, out engine) || engine.Hit || format != SkyCellFormat.RgbaHalfMips) return;
        saves.Add(new() { Cell = cell, Work = gpu.Save(cell, StoredSize, disk.BeginWriteAsync(engine.DiskKey, StoredSize)) });
        if (attenuationGpu != null) saves.Add(new() { Cell = cell, Work = attenuationGpu.Save(cell, StoredSize, disk.BeginWriteAsync(AttenuationKey(engine.DiskKey), StoredSize)) });
    }
    /// <summary>
    /// This only signals abort; Pump removes each save once it reports Complete.
    /// </summary>
    public void AbortCacheWork() { foreach (var item in saves) item.Work.Abort(); }

    /// <summary>
    /// Keys without an engine, such as those opened through OpenWarmRecipe, reach the inner device
    /// only when prefixed "warm:". Readers are disposed when their read tasks finish, even if those
    /// tasks are still running now.
    /// </summary>
    public void Close(string key)
    {
        if (!engines.TryGetValue(key, out var engine)) { if (key.StartsWith("warm:", StringComparison.Ordinal)) inner.Close(key); return; }
        if (engine.Opened) inner.Close(key);
        engine.Read.ContinueWith(t => { if (t.Status == TaskStatus.RanToCompletion) t.Result?.Dispose(); }, TaskScheduler.Default);
        engine.AttenuationRead.ContinueWith(t => { if (t.Status == TaskStatus.RanToCompletion) t.Result?.Dispose(); }, TaskScheduler.Default);
        engines.Remove(key);
    }

    /// <summary>
    /// Keys are copied first because Close removes entries from the dictionary.
    /// </summary>
    public void Release(bool keepPrograms = false)
    {
        disk.Session.FlushDiagnostic();
        if (HasPendingWork) throw new InvalidOperationException("Cache GPU work still owns cells");
        foreach (var key in new List<string>(engines.Keys)) Close(key);
        gpu.Dispose(); attenuationGpu?.Dispose(); inner.Release(keepPrograms);
    }

    public T? ReadCell(int cell) => inner is ISkyV7NativeCellResources<T> resources ? resources.ReadCell(cell) : null;
    public T? ReadStarAttenuation(int cell) => inner is ISkyV7NativeStarAttenuation<T> attenuation ? attenuation.ReadStarAttenuation(cell) : null;
    public bool IsAlive(T resource) => inner is ISkyV7NativeCellResources<T> resources && resources.IsAlive(resource);
    /// <summary>
    /// Only job-target tallies include the cache GPUs' own resources.
    /// </summary>
    public SkyResourceTally Tally(SkyResourceKind kind)
    {
        if (kind != SkyResourceKind.JobTarget) return inner.Tally(kind);
        var tally = inner.Tally(kind);
        tally = tally.Add(gpu.Tally);
        return tally.Add(attenuationGpu?.Tally ?? default);
    }

    /// <summary>
    /// Per-input cache state. Reads start as finished null tasks, so an input never read counts as
    /// a miss.
    /// </summary>
    private sealed class Engine
    {
        public Task<SkyV7DiskReader?> Read = Task.FromResult<SkyV7DiskReader?>(null);
        public Task<SkyV7DiskReader?> AttenuationRead = Task.FromResult<SkyV7DiskReader?>(null);
        public bool Resolved, Hit, Opened;
        public string DiskKey = "";
    }

    private sealed class Save
    {
        internal int Cell;
        internal ISkyV7CacheSave Work = null!;
    }

    /// <summary>
    /// Runs the background load to completion and then the attenuation load; at moves on when the
    /// current part has nothing left after a retire. Progress is the mean of both parts, so 1.0 and
    /// 0.5 give 0.75.
    /// </summary>
    private sealed class PairedLoad(ISkyV7CacheLoad background, ISkyV7CacheLoad attenuation) : ISkyV7CacheLoad, ISkyV7DeferredSubmission
    {
        private readonly ISkyV7CacheLoad[] parts = [background, attenuation];
        private int at;
        public bool StorageFailed => parts[0].StorageFailed || parts[1].StorageFailed;
        public bool Pending => parts[0].Pending || parts[1].Pending;
        public bool HasNext => at < parts.Length && parts[at].HasNext;
        public double Progress => (parts[0].Progress + parts[1].Progress) / 2;
        public double GpuCostMs => at < parts.Length ? parts[at].GpuCostMs : 0;
        public double CpuCostMs => at < parts.Length ? parts[at].CpuCostMs : 0;
        public bool DeferredWithoutGpuWork => at < parts.Length && parts[at] is ISkyV7DeferredSubmission deferred && deferred.DeferredWithoutGpuWork;
        public bool TrySubmit(out long ticket) { ticket = 0; return at < parts.Length && parts[at].TrySubmit(out ticket); }
        /// <summary>
        /// Poll and Retire address parts[at], so a ticket must be retired before the next part's
        /// work is submitted.
        /// </summary>
        public SkyV7GpuCompletion Poll(long ticket) => parts[at].Poll(ticket);
        public void Retire(long ticket) { parts[at].Retire(ticket); if (parts[at].HasNext == false) at++; }
        public void Dispose() { foreach (var part in parts) part.Dispose(); }
    }

    /// <summary>
    /// Wraps every job the device hands out. It blocks submission while the cell is being saved and
    /// swaps a failed cache load for the cold fallback.
    /// </summary>
    private sealed class GatedCommands(SkyV7CachedNativeDevice<T> owner, ISkyV7JobCommands source,
        int cell, Func<ISkyV7JobCommands>? fallback = null, string entryKey = "-")
        : ISkyV7JobCommands, ISkyV7JobProgressDiagnostics, ISkyV7DeferredSubmission, ISkyV7UnsubmittedWork
    {
        internal ISkyV7JobCommands Source = source;
        private Func<ISkyV7JobCommands>? fallback = fallback;
        /// <summary>
        /// Reporting work on storage failure keeps the scheduler calling TrySubmit, which performs
        /// the swap.
        /// </summary>
        public bool HasNext => (Source as ISkyV7CacheLoad)?.StorageFailed == true || Source.HasNext;
        public double Progress => Source.Progress;
        public double GpuCostMs => Source.GpuCostMs;
        public double CpuCostMs => Source.CpuCostMs;
        public bool DeferredWithoutGpuWork { get; private set; }
        public string Diagnostic =>
            "cacheSaves=" + owner.saves.Count + ";cacheLoad=" + (Source is ISkyV7CacheLoad) +
            ";readGateAcquires=" + owner.disk.Session.ReadGateAcquires +
            ";readGateWaitWallMs=" + owner.disk.Session.ReadGateWaitWallMs.ToString("R", CultureInfo.InvariantCulture) +
            ";" + ((Source as ISkyV7JobProgressDiagnostics)?.Diagnostic ?? "nativeDiagnostic=unavailable");
        public bool TrySubmit(out long ticket)
        {
            DeferredWithoutGpuWork = false; ticket = 0;
            if (owner.SavingCell(cell)) return false;
            if (Source is ISkyV7CacheLoad { StorageFailed: true } erroredLoad && fallback != null)
            {
                // The failed load is not disposed while transfers are still pending. Once they
                // finish, the failure is reported to the session and the fallback replaces the
                // source; the fallback is cleared afterward so the swap happens only once.
                if (erroredLoad.Pending) return false;
                owner.disk.Session.Fail(new IOException("Cache transfer failed"), "upload", entryKey);
                owner.loads.Remove(Source);
                erroredLoad.Dispose();
                Source = fallback();
                fallback = null;
            }
            var submitted = Source.TrySubmit(out ticket);
            // Only cache loads can report a deferral without GPU work; inner jobs always leave
            // this false.
            DeferredWithoutGpuWork = !submitted && Source is ISkyV7CacheLoad &&
                Source is ISkyV7DeferredSubmission deferred && deferred.DeferredWithoutGpuWork;
            return submitted;
        }
        public void CancelUnsubmitted() => (Source as ISkyV7UnsubmittedWork)?.CancelUnsubmitted();
        public SkyV7GpuCompletion Poll(long ticket) => Source.Poll(ticket);
        public void Retire(long ticket) => Source.Retire(ticket);
    }
}
