/*
 * Meters sky rendering work against per-frame GPU and CPU time. SkyV7FrameBudget holds the current
 * frame's GPU limit, the time reserved against it and a CPU deadline. SkyV7WarmAdmission and
 * SkyV7UnityQueue reserve from it before submitting. The queue reports each submitted and retired
 * packet back, so a frame with a limit of 4 ms or less is blocked while higher-limit work is in
 * flight. SkyV7UnityQueue owns one job per cell slot, feeds job commands into a few pending
 * tickets and polls them to completion, with an epoch that stops older jobs. SkyV8WorkRegulator
 * turns measured milliseconds per work unit into an allowance of units per frame aimed at a share
 * of its quota.
 */
namespace ALRALOR.Game.SkyV7
{
/// <summary>
/// Frames whose limit is above 4 ms count as high. highPending and highReservedFrame make a
/// following frame with a limit of 4 ms or less start with its whole limit used, so low frames take
/// no new work while high packets are pending or right after a frame that reserved more than 4 ms.
/// </summary>
public sealed class SkyV7FrameBudget
{
    private readonly System.Func<double> now;
    private int frame = -1;
    /// <summary>
    /// highReservedFrame starts at -2 so frame 0 never matches highReservedFrame + 1; a
    /// coveredFrame of -1 means no covered entry.
    /// </summary>
    private int highPending, highReservedFrame = -2, coveredFrame = -1;
    private double limit, used, deadline;
    /// <summary>
    /// Policy and demand list confirmed for the covered frame; cleared whenever coveredFrame is not
    /// set.
    /// </summary>
    private (ALRALOR.Shared.Sky.V7.Cells.SkyCellPolicy Policy, System.Collections.Generic.IReadOnlyList<int> Demand)? coveredDemo;
    private System.Func<bool> confirmOpaque;

    public SkyV7FrameBudget(System.Func<double> now)
    {
        this.now = now ?? throw new System.ArgumentNullException(nameof(now));
    }

    public int FrameId => frame;
    /// <summary>
    /// True only for the frame named in the last accepted SetCoveredEntry, and only while that
    /// frame's limit stays above 4 ms. A new frame id, or a same-frame BeginFrame that cuts the
    /// limit to 4 ms, ends it.
    /// </summary>
    internal bool CoveredEntry => coveredFrame == frame && frame >= 0 && limit > 4.0;
    /// <summary>
    /// Grants recording only when all of these hold: the covered frame is current, the demand list
    /// has exactly four sectors, the cell index is in range (the uint cast also rejects negatives),
    /// the cell is still Building at the given generation, the opaque check does not return false
    /// (a null callback passes), and the cell's sector appears in the demand list.
    /// </summary>
    internal bool AllowsStartupRecording(int cell, int generation)
    {
        if (!CoveredEntry || !coveredDemo.HasValue || coveredDemo.Value.Demand.Count != 4 ||
            (uint)cell >= (uint)coveredDemo.Value.Policy.Cells.Count)
            return false;
        var current = coveredDemo.Value.Policy.Cells[cell];
        if (current.Generation != generation || current.State !=
            ALRALOR.Shared.Sky.V7.Cells.SkyCellState.Building || confirmOpaque?.Invoke() == false)
            return false;
        for (int i = 0; i < coveredDemo.Value.Demand.Count; i++)
            if (coveredDemo.Value.Demand[i] == current.Sector) return true;
        return false;
    }
    /// <summary>
    /// Marks the current frame as covered only if held is true, frameId is the current frame and
    /// the limit is above 4 ms; otherwise it clears the mark. The demo and the opaque callback are
    /// kept only while the mark is set.
    /// </summary>
    internal void SetCoveredEntry(
        int frameId,
        bool held,
        (ALRALOR.Shared.Sky.V7.Cells.SkyCellPolicy Policy, System.Collections.Generic.IReadOnlyList<int> Demand)? confirmedDemo = null,
        System.Func<bool> confirmOpaque = null)
    {
        coveredFrame = held && frameId == frame && limit > 4 ? frameId : -1;
        coveredDemo = coveredFrame < 0 ? ((ALRALOR.Shared.Sky.V7.Cells
            .SkyCellPolicy Policy, System.Collections.Generic.IReadOnlyList<int> Demand)?)null : confirmedDemo;
        this.confirmOpaque = coveredDemo.HasValue ? confirmOpaque : null;
    }
    /// <summary>
    /// A covered frame may map the regulator's whole Allowance in one portion; any other frame gets
    /// PortionUnits, 40% of it.
    /// </summary>
    internal double MappedPortionLimit(SkyV8WorkRegulator regulator)
    {
        return !CoveredEntry ? regulator.PortionUnits : regulator.Allowance;
    }
    public double Limit => limit;
    /// <summary>
    /// Clamped because a same-frame BeginFrame can lower limit below what is already used.
    /// </summary>
    public double Remaining => System.Math.Max(0.0, limit - used);
    public double CpuRemaining => System.Math.Max(0.0, deadline - now());
    public static bool Positive(double value) => value > 0 && !double.IsNaN(value) && !double.IsInfinity(value);
    /// <summary>
    /// Accepts ids that do not go backwards and a GPU limit in (0, 12] ms. Repeating the current id
    /// only tightens the limit to the smaller value and returns false. A new id resets used, sets
    /// the CPU deadline 4 ms from now and returns true.
    /// </summary>
    public bool BeginFrame(int id, double gpuMs)
    {
        if (id < 0 || id < frame || !Positive(gpuMs) || gpuMs > 12.0) return false;
        if (id == frame)
        {
            limit = System.Math.Min(limit, gpuMs);
            // If the tightened limit makes this a low frame, apply the same block a new low frame
            // would get.
            if (limit <= 4.0 && (highPending > 0 || id == highReservedFrame + 1)) Block();
            return false;
        }
        frame = id;
        limit = gpuMs;
        // Example: frame 7 has a limit of 8 and reserves 5 ms. Frame 8 then begins with 3 ms,
        // starts with used = 3 and gets Remaining 0.
        used = gpuMs <= 4.0 && (highPending > 0 || id == highReservedFrame + 1) ? gpuMs : 0.0;
        deadline = now() + 4.0;
        return true;
    }
    /// <summary>
    /// A non-positive or NaN gpuMs reserves the entire limit, and cpuMs defaults to 0.1 ms. Fails
    /// before the first BeginFrame, when the GPU cost exceeds Remaining, or when the CPU cost would
    /// pass the deadline; the negated comparison also fails if the sum is NaN.
    /// </summary>
    public bool Reserve(double gpuMs, double cpuMs)
    {
        double gpu = Positive(gpuMs) ? gpuMs : limit;
        double cpu = Positive(cpuMs) ? cpuMs : 0.1;
        if (frame < 0 || gpu > Remaining || !(now() + cpu <= deadline)) return false;
        used += gpu;
        // Example: with limit 8, reservations of 3 and then 2 ms set this on the second one, so
        // the next frame starts blocked if it is low.
        if (limit > 4.0 && used > 4.0) highReservedFrame = frame;
        return true;
    }
    /// <summary>
    /// Snapshot taken before a reservation so that a submission deferred without GPU work can be
    /// undone.
    /// </summary>
    internal (int Frame, double Used, int HighReserved) AdmissionCheckpoint => (frame, used, highReservedFrame);
    /// <summary>
    /// Ignored once a new frame has begun. Restoring used could reopen a low frame that was blocked
    /// after the snapshot, so the block check runs again.
    /// </summary>
    internal void RestoreDeferredAdmission((int Frame, double Used, int HighReserved) previous)
    {
        if (frame != previous.Frame) return;
        used = previous.Used;
        highReservedFrame = previous.HighReserved;
        if (limit <= 4.0 && (highPending > 0 || frame == highReservedFrame + 1)) Block();
    }
    /// <summary>
    /// Called once per submitted packet. The returned flag must be passed back to Completed when
    /// the packet retires, so highPending stays balanced.
    /// </summary>
    internal bool Submitted()
    {
        bool high = limit > 4.0;
        if (high) highPending++;
        return high;
    }
    internal void Completed(bool high) { if (high) highPending--; }
    /// <summary>
    /// Makes Remaining zero for the rest of the frame without lowering a larger amount already
    /// used.
    /// </summary>
    internal void Block() { used = System.Math.Max(used, limit); }
    /// <summary>
    /// Succeeds only on a frame with nothing reserved yet, and then takes the whole limit.
    /// </summary>
    internal bool ReserveExclusive() => used == 0.0 && Reserve(double.NaN, 0.1);
}
public sealed class SkyV7WarmAdmission
{
    private readonly SkyV7FrameBudget budget;
    private int exceptionalFrames;
    public int ExceptionalFrames => exceptionalFrames;
    public SkyV7WarmAdmission(SkyV7FrameBudget budget) { this.budget = budget; }
    /// <summary>
    /// A cost that fits under the limit takes the normal path, and so does a non-positive one,
    /// which Reserve turns into the whole limit. A larger cost up to 50 ms passes only while
    /// entering the game under a world-entry hold, on a frame with nothing reserved. It can pass at
    /// most twice per instance, since nothing in this class resets the counter. It then holds the
    /// whole frame limit rather than its real cost.
    /// </summary>
    public bool TryEnter(double gpuMs, bool enteringGame, bool worldEntryHold)
    {
        if (!SkyV7FrameBudget.Positive(gpuMs) || gpuMs <= budget.Limit)
            return budget.Reserve(gpuMs, 0.1);
        if (!enteringGame || !worldEntryHold || gpuMs > 50.0 || exceptionalFrames >= 2 ||
            !budget.ReserveExclusive()) return false;
        exceptionalFrames++;
        return true;
    }
}
/// <summary>
/// Each cell index owns at most one job. pending holds up to four submitted tickets across all
/// jobs, and epoch marks which jobs may still submit.
/// </summary>
public sealed class SkyV7UnityQueue
{
    private readonly SkyV7FrameBudget budget;
    private readonly Pending[] pending;
    private readonly SkyV7UnityJob[] owners;
    private int epoch;
    public int PendingCount { get; private set; }
    /// <summary>
    /// Capacity is the number of ticket slots, 1 through 4; cellCapacity is the number of cell
    /// slots and must be at least 2.
    /// </summary>
    public SkyV7UnityQueue(SkyV7FrameBudget budget, int capacity, int cellCapacity = 2)
    {
        if (capacity < 1 || capacity > 4) throw new System.ArgumentOutOfRangeException(nameof(capacity));
        if (cellCapacity < 2) throw new System.ArgumentOutOfRangeException(nameof(cellCapacity));
        this.budget = budget ?? throw new System.ArgumentNullException(nameof(budget));
        pending = new Pending[capacity]; owners = new SkyV7UnityJob[cellCapacity];
    }
    /// <summary>
    /// Returns null instead of a job when the cell index is out of range or its slot is still
    /// owned. A slot stays owned until its job is released and has no pending tickets. The job
    /// takes the current epoch, so a later Invalidate stops it from submitting.
    /// </summary>
    public SkyV7UnityJob Start(ISkyV7JobCommands commands, int cell, int generation)
    {
        if (commands == null) throw new System.ArgumentNullException(nameof(commands));
        if (cell < 0 || cell >= owners.Length || owners[cell] != null) return null;
        return owners[cell] = new SkyV7UnityJob(this, commands, cell, generation, epoch);
    }
    /// <summary>
    /// Polls first so that retired tickets free slots, then submits only for a Running job of the
    /// current epoch. Each command is reserved against the budget before TrySubmit. The loop stops
    /// at the first refused reservation, full queue or failed submit.
    /// </summary>
    internal void Step(SkyV7UnityJob job)
    {
        Pump();
        if (job.State != ALRALOR.Shared.Sky.V7.Runtime.SkyJobState.Running || job.Epoch != epoch) return;
        // Any exception from cost reads, submission or completion marks the job failed with a
        // Submit prefix instead of propagating.
        try
        {
            while (job.Commands.HasNext && PendingCount < pending.Length)
            {
                var admission = budget.AdmissionCheckpoint;
                if (!budget.Reserve(job.Commands.GpuCostMs, job.Commands.CpuCostMs)) break;
                if (!job.Commands.TrySubmit(out long ticket))
                {
                    // A failed submit keeps its reservation charged to the frame unless the
                    // commands report it was deferred with no GPU work; in that case the budget
                    // goes back to the checkpoint.
                    if (job.Commands is not ISkyV7DeferredSubmission deferred ||
                        !deferred.DeferredWithoutGpuWork) break;
                    budget.RestoreDeferredAdmission(admission);
                    break;
                }
                // A free slot exists because the loop condition compared PendingCount with
                // capacity. High records whether the packet counted toward highPending.
                for (int i = 0; i < pending.Length; i++) if (pending[i].Job == null)
                {
                    pending[i] = new Pending { Job = job, Ticket = ticket, High = budget.Submitted() };
                    job.Pending++; PendingCount++;
                    break;
                }
            }
            // Lets a job that submitted its last command and has nothing pending become Ready in
            // the same step.
            Complete(job);
        }
        catch (System.Exception error) { job.SetFailed("Submit: " + error.GetType().Name + ": " + error.Message); }
    }
    /// <summary>
    /// Polls each occupied slot once, and Pending tickets stay. Any other result retires the
    /// ticket, returns its high flag to the budget, frees the slot and may finish or release the
    /// job. A poll that throws is handled as Failed; SetFailed keeps the first reason, so the
    /// second call adds nothing.
    /// </summary>
    public void Pump()
    {
        for (int i = 0; i < pending.Length; i++)
        {
            var entry = pending[i];
            if (entry.Job == null) continue;
            SkyV7GpuCompletion completion;
            try { completion = entry.Job.Commands.Poll(entry.Ticket); }
            catch (System.Exception error)
            {
                entry.Job.SetFailed("Poll ticket=" + entry.Ticket + ": " + error.GetType().Name + ": " + error.Message);
                completion = SkyV7GpuCompletion.Failed;
            }
            if (completion == SkyV7GpuCompletion.Pending) continue;
            if (completion == SkyV7GpuCompletion.Failed)
                entry.Job.SetFailed("GPU completion failed, ticket=" + entry.Ticket);
            else if (completion == SkyV7GpuCompletion.Complete)
                entry.Job.ConfirmedPackets++;
            entry.Job.Commands.Retire(entry.Ticket);
            budget.Completed(entry.High);
            pending[i] = default;
            entry.Job.Pending--;
            PendingCount--;
            Complete(entry.Job);
        }
    }
    /// <summary>
    /// Does nothing while the job has tickets pending. Marks Ready only a Running, current-epoch
    /// job with no commands left. Frees the cell slot only if release was requested and the slot
    /// still holds this same job.
    /// </summary>
    private void Complete(SkyV7UnityJob job)
    {
        if (job.Pending != 0) return;
        if (job.State == ALRALOR.Shared.Sky.V7.Runtime.SkyJobState.Running &&
            !job.Commands.HasNext && job.Epoch == epoch) job.SetReady();
        if (job.ReleaseRequested && ReferenceEquals(owners[job.Cell], job)) owners[job.Cell] = null;
    }
    /// <summary>
    /// A release requested while tickets are pending is finished later, when Pump retires the last
    /// one.
    /// </summary>
    internal void Release(SkyV7UnityJob job)
    {
        job.ReleaseRequested = true;
        Complete(job);
    }
    /// <summary>
    /// Bumping epoch first means no older job can submit or become Ready again. Each owned job is
    /// cancelled, and its slot frees once its tickets drain.
    /// </summary>
    public void Invalidate()
    {
        epoch++;
        foreach (var job in owners) job?.Cancel();
    }
    /// <summary>
    /// A default value, with a null Job, marks a free slot.
    /// </summary>
    private struct Pending
    {
        public SkyV7UnityJob Job;
        public long Ticket;
        public bool High;
    }
}
/// <summary>
/// Handle for one cell's work. The queue changes its state during Step and Pump, and Cancel or
/// Finish hand the cell slot back.
/// </summary>
public sealed class SkyV7UnityJob
{
    private readonly SkyV7UnityQueue queue;
    private double failedProgress;
    internal readonly ISkyV7JobCommands Commands;
    internal readonly int Epoch;
    internal int Pending;
    internal bool ReleaseRequested;
    public int Cell { get; }
    public int Generation { get; }
    public int ConfirmedPackets { get; internal set; }
    public ALRALOR.Shared.Sky.V7.Runtime.SkyJobState State { get; private set; }
    /// <summary>
    /// A failed job reports the progress snapshot taken at failure and a ready job reports 1. Any
    /// other job reports the commands' progress clamped to 0 through 0.99, so only Ready shows
    /// completion.
    /// </summary>
    public double Progress => State == ALRALOR.Shared.Sky.V7.Runtime.SkyJobState.Failed ? failedProgress :
        State == ALRALOR.Shared.Sky.V7.Runtime.SkyJobState.Ready ? 1.0 :
        System.Math.Max(0.0, System.Math.Min(0.99, Commands.Progress));
    public string FailureReason { get; private set; } = "";
    internal SkyV7UnityJob(
        SkyV7UnityQueue queue,
        ISkyV7JobCommands commands,
        int cell,
        int generation,
        int epoch)
    {
        this.queue = queue;
        Commands = commands;
        Cell = cell;
        Generation = generation;
        Epoch = epoch;
    }
    internal void SetReady() { State = ALRALOR.Shared.Sky.V7.Runtime.SkyJobState.Ready; }
    /// <summary>
    /// The first failure wins, and a cancelled job stays cancelled. Progress is captured before
    /// State changes, because afterwards it would return the snapshot field itself. The reason gets
    /// the commands' own failure text, then the cell and generation, and exceptions from the
    /// diagnostics read and report are swallowed.
    /// </summary>
    internal void SetFailed(string reason)
    {
        if (State == ALRALOR.Shared.Sky.V7.Runtime.SkyJobState.Cancelled ||
            State == ALRALOR.Shared.Sky.V7.Runtime.SkyJobState.Failed) return;
        try { failedProgress = Progress; } catch { failedProgress = 0.0; }
        FailureReason = string.IsNullOrWhiteSpace(reason) ? "Native job failed" : reason;
        var diagnostics = Commands as ISkyV7JobDiagnostics;
        try
        {
            if (!string.IsNullOrWhiteSpace(diagnostics?.FailureReason))
                FailureReason += "; " + diagnostics.FailureReason;
        }
        catch { }
        FailureReason += "; cell=" + Cell + "; generation=" + Generation;
        State = ALRALOR.Shared.Sky.V7.Runtime.SkyJobState.Failed;
        (Commands as ISkyV7UnsubmittedWork)?.CancelUnsubmitted();
        try { diagnostics?.ReportFailure(FailureReason); }
        catch { }
    }
    public ALRALOR.Shared.Sky.V7.Runtime.SkyJobState Step()
    {
        queue.Step(this);
        return State;
    }
    /// <summary>
    /// Sets Cancelled even over Ready or Failed, drops unsubmitted work, and asks the queue to free
    /// the slot once no tickets are pending.
    /// </summary>
    public void Cancel()
    {
        State = ALRALOR.Shared.Sky.V7.Runtime.SkyJobState.Cancelled;
        (Commands as ISkyV7UnsubmittedWork)?.CancelUnsubmitted();
        queue.Release(this);
    }
    /// <summary>
    /// A Running job keeps its slot; on a Ready, Failed or Cancelled job this releases it.
    /// </summary>
    public void Finish()
    {
        if (State != ALRALOR.Shared.Sky.V7.Runtime.SkyJobState.Running) queue.Release(this);
    }
}
/// <summary>
/// Keeps one price record per frame until a GPU time arrives, then raises Ready once with that time
/// and its source. An owned GPU time is preferred: while one is expected, a portable frame delta is
/// only stored.
/// </summary>
public sealed class SkyV7PacketPrice
{
    private sealed class PendingPrice
    {
        public int Stage;
        public double Units, Budget, Portable;
        public bool OwnPending, HasPortable;
    }
    private readonly System.Collections.Generic.Dictionary<int, PendingPrice> pending = new System.Collections.Generic.Dictionary<int, PendingPrice>();
    public int Pending => pending.Count;
    public event System.Action<int, int, double, double, double, string> Ready;
    /// <summary>
    /// Dictionary.Add throws if the frame is already pending; own says whether an owned GPU time is
    /// expected.
    /// </summary>
    public void Register(int frame, int stage, double units, double budget, bool own)
    {
        pending.Add(frame, new PendingPrice { Stage = stage, Units = units, Budget = budget, OwnPending = own });
    }
    public bool IsPending(int frame) => pending.ContainsKey(frame);
    public void Discard(int frame) => pending.Remove(frame);
    public void Clear() => pending.Clear();
    public void Portable(int frame, double ms)
    {
        if (!pending.TryGetValue(frame, out var p)) return;
        p.HasPortable = true; p.Portable = ms;
        if (!p.OwnPending) Emit(frame, p, ms, "portable-frame-delta");
    }
    /// <summary>
    /// Handled once per frame. A positive time emits as owned-gpu. Otherwise a stored portable
    /// delta is used; if none has arrived, the entry stays pending with no owned time expected, so
    /// the next Portable call emits it.
    /// </summary>
    public void Owned(int frame, double ms)
    {
        if (!pending.TryGetValue(frame, out var p) || !p.OwnPending) return;
        p.OwnPending = false;
        if (SkyV7FrameBudget.Positive(ms)) Emit(frame, p, ms, "owned-gpu");
        else if (p.HasPortable) Emit(frame, p, p.Portable, "portable-frame-delta");
    }
    /// <summary>
    /// Removes the entry before raising Ready, so a handler may register the same frame again.
    /// </summary>
    private void Emit(int frame, PendingPrice p, double ms, string source)
    {
        pending.Remove(frame);
        Ready?.Invoke(frame, p.Stage, p.Units, p.Budget, ms, source);
    }
}
public sealed class SkyV7RenderFrameMissedException : System.InvalidOperationException
{
    public SkyV7RenderFrameMissedException(int issued, int rendered)
        : base("Sky render packet missed its budget frame: " + issued + " -> " + rendered)
    {
    }
}
internal sealed class SkyV7CoveredRenderRevokedException : System.InvalidOperationException
{
    public SkyV7CoveredRenderRevokedException(System.Exception inner = null) : base("Covered sky packet lost its owner before execution", inner) { }
}
/// <summary>
/// Holds render packets tagged with the budget frame they were issued for, each with success and
/// failure callbacks and an optional permission check.
/// </summary>
public sealed class SkyV7RenderPacketQueue<T>
{
    private readonly System.Collections.Generic.Queue<(int Frame, T Value, System.Action Issued, System.Action<System.Exception> Failed, System.Func<bool> Allowed)> pending =
        new System.Collections.Generic.Queue<(int, T, System.Action, System.Action<System.Exception>, System.Func<bool>)>();
    public int Count => pending.Count;
    public void Enqueue(int frame, T value, System.Action issued, System.Action<System.Exception> failed,
        System.Func<bool> allowed = null)
    {
        pending.Enqueue((frame, value, issued, failed, allowed));
    }
    /// <summary>
    /// Handles only the items present on entry, so packets enqueued by callbacks wait for the next
    /// flush. Each item is dequeued whatever happens. A frame mismatch, a predicate that throws or
    /// returns false, or an exception from execute or Issued goes to the item's Failed callback. An
    /// exception from Failed itself propagates and leaves the rest queued.
    /// </summary>
    public void Flush(int frame, System.Action<T> execute)
    {
        int count = pending.Count;
        while (count-- > 0)
        {
            var item = pending.Dequeue();
            try
            {
                if (item.Frame != frame) throw new SkyV7RenderFrameMissedException(item.Frame, frame);
                if (item.Allowed != null)
                {
                    bool allowed;
                    try { allowed = item.Allowed(); }
                    catch (System.Exception error) { throw new SkyV7CoveredRenderRevokedException(error); }
                    if (!allowed) throw new SkyV7CoveredRenderRevokedException();
                }
                execute(item.Value);
                item.Issued();
            }
            catch (System.Exception error) { item.Failed(error); }
        }
    }
}
/// <summary>
/// Adapts Allowance, the work units per frame, so that measured GPU milliseconds approach Target.
/// Frames are registered, sealed and completed with timings, and Drain folds finished frames into
/// the allowance in frame order. A quota of 4 ms or less uses flight mode, which adds a smoothed
/// price, a headroom gain from frame timings and emergency halving.
/// </summary>
public sealed class SkyV8WorkRegulator
{
    private const int MaxInvalidRecoveryProbes = 3;
    private const double FlightTargetShare = 0.275;
    /// <summary>
    /// At this maximum the flight target reaches the whole quota, since 0.275 × 40/11 = 1.
    /// </summary>
    private const double MaximumHeadroomGain = 40.0 / 11.0;
    private const double HeadroomGainStep = 0.25;
    private const int HeadroomWindowFrames = 30;
    /// <summary>
    /// Issued and Received count packets, so a frame is finished once it is sealed and both match.
    /// Epoch and Quota are copied at registration.
    /// </summary>
    private sealed class Frame
    {
        public int Issued, Received, Epoch, ReadFrame;
        public bool Sealed, Invalid, EmergencyApplied, ForcedMinimum;
        public double Ms, Quota;
        public double Units;
        public bool OverBudget => Ms > Quota;
    }
    private readonly System.Collections.Generic.SortedDictionary<int, Frame> pending =
        new System.Collections.Generic.SortedDictionary<int, Frame>();
    private readonly double[] recentPrices = new double[HeadroomWindowFrames];
    private int frameWorkCount, frameWorkAt, nextHeadroomGrowthFrame;
    private double frameWorkSum;
    private readonly double[] frameWorkTimes = new double[HeadroomWindowFrames];
    private double refreshIntervalMs;
    private int priceCount, priceAt;
    private int lastIssued = -1, lastGrowthReadFrame = -1, latestReadFrame = -1, epoch;
    private int lastOverBudgetMinimumFrame = -1, invalidRecoveryProbes;
    public double Quota { get; private set; } = 12.0;
    public double Allowance { get; private set; }
    public int Updates { get; private set; }
    public double HeadroomGain { get; private set; } = 1.0;
    public bool HasFrameHeadroom { get; private set; }
    internal int LastFrameTimingFrame { get; private set; } = -1;
    public int GrowthHoldUntil { get; private set; } = -1;
    internal bool RequiresProbeAfterMinimum => lastOverBudgetMinimumFrame >= 0;
    private bool Flight => Quota <= 4.0;
    /// <summary>
    /// Outside flight the target is 5/6 of the quota, so 12 ms gives 10 ms. In flight it is 27.5%
    /// of the quota times the gain, capped at the quota; 4 ms with gain 1 gives 1.1 ms.
    /// </summary>
    public double Target =>
        !Flight ? Quota * 5.0 / 6.0 :
        System.Math.Min(Quota, Quota * FlightTargetShare * HeadroomGain);
    public double MsPerUnit => Allowance > 0.0 ? Target / Allowance : double.NaN;
    public double PortionUnits => Allowance * 0.4;
    /// <summary>
    /// Scales Allowance by the change in Target so that ms per unit is kept: 100 units at quota 12
    /// (target 10) become 11 at quota 4 with gain 1 (target 1.1). Crossing the 4 ms line resets the
    /// gain before the new Target is read. The epoch bump drops frames already registered from
    /// Drain and from halving.
    /// </summary>
    public void SetQuota(double quota)
    {
        if (!Positive(quota)) throw new System.ArgumentOutOfRangeException(nameof(quota));
        if (quota == Quota) return;
        double oldTarget = Target;
        bool oldFlight = Flight;
        Quota = quota;
        if (oldFlight != Flight) { ClearHeadroomWindow(); HeadroomGain = 1d; }
        Allowance *= Target / oldTarget;
        epoch++;
        GrowthHoldUntil = lastGrowthReadFrame = -1;
        priceCount = priceAt = 0;
    }
    /// <summary>
    /// Used only in flight and only for increasing frame numbers. A gap in frame numbers or a new
    /// refresh interval restarts the window; the interval defaults to 60 Hz, 16.67 ms. A missing
    /// time, or one over 1.2 intervals, also drops the gain back to 1.
    /// </summary>
    public void ObserveFrameTiming(int frame, double workMs, double wallMs, double refreshHz)
    {
        if (!Flight || frame <= LastFrameTimingFrame) return;
        double interval = 1000.0 / (Positive(refreshHz) ? refreshHz : 60.0);
        if (frame != LastFrameTimingFrame + 1 || interval != refreshIntervalMs)
        {
            ClearHeadroomWindow();
            SetHeadroomGain(1);
        }
        LastFrameTimingFrame = frame;
        refreshIntervalMs = interval;
        if (!Positive(workMs) || !Positive(wallMs) ||
            System.Math.Max(workMs, wallMs) > interval * 1.2)
        {
            ClearHeadroomWindow();
            SetHeadroomGain(1);
            return;
        }
        // Ring buffer of the last 30 work times, kept with a running sum.
        if (frameWorkCount == HeadroomWindowFrames)
            frameWorkSum -= frameWorkTimes[frameWorkAt];
        else frameWorkCount++;
        frameWorkTimes[frameWorkAt] = workMs;
        frameWorkAt = (frameWorkAt + 1) % HeadroomWindowFrames;
        frameWorkSum += workMs;
        // Headroom needs a full window whose average is at most 90% of the interval, 15 ms at 60
        // Hz.
        HasFrameHeadroom = frameWorkCount == HeadroomWindowFrames &&
            frameWorkSum <= interval * 0.9 * HeadroomWindowFrames;
        if (!HasFrameHeadroom)
        {
            SetHeadroomGain(1);
            return;
        }
        // The gain grows by 0.25 at most once per 30 frames and not during a growth hold, up to
        // 40/11.
        if (frame >= nextHeadroomGrowthFrame && frame > GrowthHoldUntil)
        {
            SetHeadroomGain(System.Math.Min(MaximumHeadroomGain,
                HeadroomGain + HeadroomGainStep));
            nextHeadroomGrowthFrame = frame + HeadroomWindowFrames;
        }
    }
    private void ClearHeadroomWindow() { frameWorkCount = frameWorkAt = 0; frameWorkSum = 0; HasFrameHeadroom = false; }
    /// <summary>
    /// Rescales Allowance with the target so the implied ms per unit stays the same.
    /// </summary>
    private void SetHeadroomGain(double gain)
    {
        if (gain == HeadroomGain) return;
        double oldTarget = Target;
        HeadroomGain = gain;
        Allowance *= Target / oldTarget;
    }
    /// <summary>
    /// Sets the first allowance from one measurement and is ignored once an allowance exists.
    /// Example: a 10 ms target with 500 units in 20 ms gives 250 units.
    /// </summary>
    public void InitializeCalibration(double units, double ms)
    {
        if (!Positive(units) || !Positive(ms)) throw new System.ArgumentException("Invalid work calibration");
        if (Allowance == 0.0) Allowance = Target * units / ms;
    }
    /// <summary>
    /// Needs a calibrated allowance. A frame number is accepted only above every frame registered
    /// before, or again while it is still pending and unsealed. ForcedMinimum holds only while the
    /// frame has a single registration that set it; a later Register on the same frame clears it.
    /// </summary>
    public void Register(int frame, double units, bool forcedMinimum = false)
    {
        if (!Positive(Allowance) || !Positive(units)) throw new System.InvalidOperationException("Work allowance not calibrated");
        if (!pending.TryGetValue(frame, out var entry))
        {
            if (frame <= lastIssued) throw new System.InvalidOperationException("Work frame already closed");
            pending.Add(frame, entry = new Frame { Epoch = epoch, Quota = Quota });
            lastIssued = frame;
        }
        if (entry.Sealed) throw new System.InvalidOperationException("Work frame sealed");
        entry.ForcedMinimum = entry.Issued == 0 && forcedMinimum;
        entry.Issued++;
        entry.Units += units;
        ApplyOverrun(frame, entry);
    }
    /// <summary>
    /// No further packets may join the frame; an unknown frame is ignored.
    /// </summary>
    public void Seal(int frame)
    {
        if (!pending.TryGetValue(frame, out var entry)) return;
        entry.Sealed = true;
        ApplyOverrun(frame, entry);
        Drain();
    }
    /// <summary>
    /// Receipts for unknown or drained frames are ignored, and a receipt beyond the packet count
    /// throws. A non-positive time marks the whole frame invalid but still counts as received.
    /// </summary>
    public void Complete(int frame, double ms, int readFrame)
    {
        if (!pending.TryGetValue(frame, out var entry)) return;
        if (entry.Received >= entry.Issued) throw new System.InvalidOperationException("Duplicate work receipt");
        latestReadFrame = System.Math.Max(latestReadFrame, readFrame);
        entry.Received++;
        entry.ReadFrame = System.Math.Max(entry.ReadFrame, readFrame);
        if (!Positive(ms)) entry.Invalid = true; else { entry.Ms += ms; }
        ApplyOverrun(frame, entry);
        Drain();
    }
    /// <summary>
    /// Runs after every change, so a frame is acted on as soon as its summed time passes the quota
    /// it was registered with. A forced-minimum frame, once sealed, only records that the next
    /// normal frame must be a recovery probe. Otherwise, in flight and in the same epoch, Allowance
    /// halves once per frame and growth is held until 15 frames past the frame's read frame.
    /// </summary>
    private void ApplyOverrun(int frame, Frame f)
    {
        if (!f.OverBudget) return;
        if (f.ForcedMinimum)
        {
            if (f.Sealed && frame > lastOverBudgetMinimumFrame)
            {
                lastOverBudgetMinimumFrame = frame;
                invalidRecoveryProbes = 0;
            }
            return;
        }
        if (Flight && f.Epoch == epoch && !f.EmergencyApplied)
        {
            Allowance *= 0.5;
            f.EmergencyApplied = true;
            GrowthHoldUntil = System.Math.Max(GrowthHoldUntil, f.ReadFrame + 15);
        }
    }
    /// <summary>
    /// Takes frames in ascending order and stops at the first one that is unsealed or still
    /// awaiting receipts, so results apply in frame order. Frames from an older epoch are dropped.
    /// </summary>
    private void Drain()
    {
        while (pending.Count > 0)
        {
            var first = pending.GetEnumerator();
            first.MoveNext();
            var next = first.Current;
            first.Dispose();
            var value = next.Value;
            if (!value.Sealed || value.Received != value.Issued) break;
            pending.Remove(next.Key);
            if (value.Epoch != epoch) continue;
            // A normal frame after a sealed over-budget forced-minimum frame resets the allowance
            // directly from its own price.
            bool recoveryProbe = !value.ForcedMinimum && RequiresProbeAfterMinimum &&
                next.Key > lastOverBudgetMinimumFrame;
            if (value.Invalid)
            {
                GrowthHoldUntil = System.Math.Max(GrowthHoldUntil,
                    value.ReadFrame + (Flight ? 15 : 2));
                // After three invalid probes the probe requirement is dropped.
                if (recoveryProbe && ++invalidRecoveryProbes == MaxInvalidRecoveryProbes)
                    lastOverBudgetMinimumFrame = -1;
                continue;
            }
            if (value.ForcedMinimum && value.OverBudget) continue;
            if (!Flight && value.OverBudget)
                GrowthHoldUntil = System.Math.Max(GrowthHoldUntil, value.ReadFrame + 2);
            if (recoveryProbe)
            {
                // The allowance may jump up or down without the usual growth cap, and the price
                // history restarts from this one sample.
                double recoveredPrice = value.Ms / value.Units;
                double recovered = Target / recoveredPrice;
                if (Positive(recovered))
                {
                    if (recovered > Allowance) lastGrowthReadFrame = latestReadFrame;
                    Allowance = recovered; Updates++;
                    recentPrices[0] = recoveredPrice;
                    priceCount = priceAt = 1;
                    lastOverBudgetMinimumFrame = -1;
                }
                continue;
            }
            // The growth factor is 1.25 outside flight. In flight it is 1.05, or 1.0 when no newer
            // read frame has arrived since the last growth, so flight grows at most once per read
            // frame.
            double delay = Flight ? (latestReadFrame == lastGrowthReadFrame ? 1.0 : 1.05) : 1.25;
            double observedPrice = Flight ?
                ObservePrice(value.Units, value.Ms) : value.Ms / value.Units;
            // Outside flight the frame's own price sets the allowance. With an allowance of 100
            // and target 10, 100 units in 8 ms give min(125, 125) = 125; an over-budget 13 ms at
            // quota 12 gives min(70, 76.9) = 70.
            double price = Flight ? Target / observedPrice : Target * value.Units / value.Ms;
            double allowed = System.Math.Min(Allowance * delay, price);
            if (!Flight && value.OverBudget) allowed = System.Math.Min(Allowance * 0.7, allowed);
            else if (value.ReadFrame <= GrowthHoldUntil) allowed = System.Math.Min(Allowance, allowed);
            if (!Positive(allowed)) continue;
            if (allowed > Allowance) lastGrowthReadFrame = latestReadFrame;
            Allowance = allowed; Updates++;
        }
    }
    /// <summary>
    /// Weighted mean of up to 30 recent ms-per-unit prices, with weight 1 for the oldest up to n
    /// for the newest: prices 0.01 then 0.02 give (0.01 + 0.04) / 3 ≈ 0.0167. The divisor n(n+1)/2
    /// is exact in integer arithmetic.
    /// </summary>
    private double ObservePrice(double units, double ms)
    {
        recentPrices[priceAt] = ms / units;
        priceAt = (priceAt + 1) % recentPrices.Length;
        priceCount = System.Math.Min(priceCount + 1, recentPrices.Length);
        double weighted = 0.0;
        int first = (priceAt - priceCount + recentPrices.Length) % recentPrices.Length;
        for (int i = 0; i < priceCount; i++)
        {
            int index = (first + i) % recentPrices.Length;
            weighted += (i + 1) * recentPrices[index];
        }
        return weighted / (priceCount * (priceCount + 1) / 2);
    }
    private static bool Positive(double value) => value > 0.0 && !double.IsInfinity(value) && !double.IsNaN(value);
}
}
