/*
 * Schedules per-cell sky generation jobs against a shared frame budget. SkyV7UnityQueue keeps a
 * fixed set of in-flight packet slots and one owning job per cell. Each SkyV7UnityJob.Step first
 * pumps every slot, which retires finished tickets and returns their budget, and then submits the
 * job's next packets while slots and budget remain. A job becomes Ready only when it has nothing
 * pending and nothing left to send. Its cell is freed only after release is requested and its
 * pending count reaches zero. SkyV7WarmAdmission separately decides whether an over-limit frame
 * may still be reserved during world entry.
 */
using System;
using ALRALOR.Shared.Sky.V5.Generation;
using ALRALOR.Shared.Sky.V7.Runtime;

namespace ALRALOR.Game.SkyV7
{
    /// <summary>
    /// Кадры в пределах лимита резервируются обычным образом. Во время входа в мир кадр сверх лимита допускается,
    /// если он не дольше 50 ms, таких кадров не больше двух и бюджет удалось зарезервировать целиком.
    /// </summary>
    public sealed class SkyV7WarmAdmission
    {
        private readonly SkyV7FrameBudget budget;
        /// <summary>
        /// Counts admitted over-limit frames; nothing in this class resets it, so the two-frame
        /// allowance lasts for the life of the instance.
        /// </summary>
        private int exceptionalFrames;
        public int ExceptionalFrames { get { return exceptionalFrames; } }
        public SkyV7WarmAdmission(SkyV7FrameBudget budget) { this.budget = budget; }
        /// <summary>Кадр сверх лимита требует истинных enteringGame и worldEntryHold и занимает бюджет кадра целиком.</summary>
        public bool TryEnter(double gpuMs, bool enteringGame, bool worldEntryHold)
        {
            // Non-positive or within-limit costs take the ordinary reservation with a fixed .1 CPU
            // cost; for example, with Limit 8 a 6 ms frame goes this way.
            if (!SkyV7FrameBudget.Positive(gpuMs) || gpuMs <= budget.Limit) return budget.Reserve(gpuMs, .1);
            // ReserveExclusive runs last, so the whole budget is claimed only when every other
            // condition passes; a 60 ms frame or a third exceptional frame is refused without
            // touching it.
            if (!enteringGame || !worldEntryHold || gpuMs > 50 || exceptionalFrames >= 2 || !budget.ReserveExclusive()) return false;
            exceptionalFrames++;
            return true;
        }
    }

    /// <summary>Задание генерации одной ячейки в очереди.</summary>
    public sealed class SkyV7UnityJob
    {
        private readonly SkyV7UnityQueue queue;
        internal readonly ISkyV7JobCommands Commands;
        internal readonly int Epoch;
        public int Cell { get; }
        public int Generation { get; }
        public SkyJobState State { get; private set; }
        public double Progress
        {
            get
            {
                // Outside Ready the value is clamped to 0..0.99, so 1 appears only after the queue
                // marks the job Ready.
                if (State == SkyJobState.Failed) return failedProgress;
                if (State == SkyJobState.Ready) return 1;
                return Math.Max(0, Math.Min(.99, Commands.Progress));
            }
        }
        public string FailureReason { get; private set; } = "";
        public int ConfirmedPackets { get; internal set; }
        /// <summary>
        /// Counts this job's tickets held in queue slots; the job can become Ready, and its cell
        /// can be freed, only at zero.
        /// </summary>
        internal int Pending;
        internal bool ReleaseRequested;
        private double failedProgress;
        internal SkyV7UnityJob(SkyV7UnityQueue queue, ISkyV7JobCommands commands, int cell, int generation, int epoch)
        {
            this.queue = queue; Commands = commands; Cell = cell; Generation = generation; Epoch = epoch;
        }
        internal void SetReady() { State = SkyJobState.Ready; }
        internal void SetFailed(string reason)
        {
            // Only the first failure is recorded. If a poll throws and the same ticket then
            // reports Failed, the poll error stays as the reason, and a cancelled job stays
            // cancelled.
            if (State == SkyJobState.Failed || State == SkyJobState.Cancelled) return;
            // Progress is read before State changes, because once the job is Failed the getter
            // would return failedProgress itself; a throwing Progress gives 0.
            try { failedProgress = Progress; } catch { failedProgress = 0; }
            FailureReason = string.IsNullOrWhiteSpace(reason) ? "Native job failed" : reason;
            var diagnostics = Commands as ISkyV7JobDiagnostics;
            try { if (!string.IsNullOrWhiteSpace(diagnostics?.FailureReason)) FailureReason += "; " + diagnostics.FailureReason; } catch { }
            // For example, an empty reason with no diagnostics for cell 1 and generation 4 gives
            // "Native job failed; cell=1; generation=4".
            FailureReason += "; cell=" + Cell + "; generation=" + Generation;
            State = SkyJobState.Failed;
            (Commands as ISkyV7UnsubmittedWork)?.CancelUnsubmitted();
            try { diagnostics?.ReportFailure(FailureReason); } catch { }
        }
        /// <summary>Опрашивает отправленные пакеты и отправляет новые, пока есть место в очереди и кадровый бюджет.</summary>
        public SkyJobState Step() { queue.Step(this); return State; }
        /// <summary>
        /// While tickets are still pending the cell stays occupied; Pump frees it when it retires
        /// the last one.
        /// </summary>
        public void Cancel() { State = SkyJobState.Cancelled; (Commands as ISkyV7UnsubmittedWork)?.CancelUnsubmitted(); queue.Release(this); }
        /// <summary>
        /// Finish does nothing on a Running job.
        /// </summary>
        public void Finish() { if (State != SkyJobState.Running) queue.Release(this); }
    }

    public sealed class SkyV7UnityQueue
    {
        /// <summary>
        /// High keeps what budget.Submitted returned and is passed back to budget.Completed when
        /// the ticket retires.
        /// </summary>
        private struct Pending { public SkyV7UnityJob Job; public long Ticket; public bool High; }
        private readonly SkyV7FrameBudget budget;
        private readonly Pending[] pending;
        private readonly SkyV7UnityJob[] owners;
        private int epoch;
        public int PendingCount { get; private set; }
        public SkyV7UnityQueue(SkyV7FrameBudget budget, int capacity, int cellCapacity = 2)
        {
            // All jobs share 1..4 in-flight slots, and at least two cells are required.
            if (capacity < 1 || capacity > 4) throw new ArgumentOutOfRangeException("capacity");
            if (cellCapacity < 2) throw new ArgumentOutOfRangeException("cellCapacity");
            this.budget = budget ?? throw new ArgumentNullException("budget"); pending = new Pending[capacity]; owners = new SkyV7UnityJob[cellCapacity];
        }
        /// <summary>Один владелец на ячейку. Занятая или недопустимая ячейка дает null.</summary>
        public SkyV7UnityJob Start(ISkyV7JobCommands commands, int cell, int generation)
        {
            if (commands == null) throw new ArgumentNullException("commands");
            // A cell that is out of range or occupied gives null rather than an exception; the new
            // job records the current epoch.
            if (cell < 0 || cell >= owners.Length || owners[cell] != null) return null;
            return owners[cell] = new SkyV7UnityJob(this, commands, cell, generation, epoch);
        }
        internal void Step(SkyV7UnityJob job)
        {
            // Pumping first frees slots and returns budget from completed tickets before this job
            // submits.
            Pump();
            // Cancelled, failed or stale-epoch jobs submit nothing, though the Pump above still
            // retires their tickets.
            if (job.State != SkyJobState.Running || job.Epoch != epoch) return;
            try
            {
                while (job.Commands.HasNext && PendingCount < pending.Length)
                {
                    // The checkpoint is taken before Reserve so that a deferred submit can undo
                    // exactly this reservation.
                    var checkpoint = budget.AdmissionCheckpoint;
                    if (!budget.Reserve(job.Commands.GpuCostMs, job.Commands.CpuCostMs)) break;
                    long ticket; if (!job.Commands.TrySubmit(out ticket))
                    {
                        // Отложенный submit без GPU-работы возвращает резерв кадра; повтор будет на следующем шаге.
                        if (!(job.Commands is ISkyV7DeferredSubmission defer) || !defer.DeferredWithoutGpuWork) break;
                        budget.RestoreDeferredAdmission(checkpoint);
                        break;
                    }
                    // PendingCount is below the slot count here, so an empty slot always exists.
                    for (int i = 0; i < pending.Length; i++) if (pending[i].Job == null) { pending[i] = new Pending { Job=job, Ticket=ticket, High=budget.Submitted() }; job.Pending++; PendingCount++; break; }
                }
                // This runs even when nothing was submitted, so a job with no further packets and
                // nothing pending becomes Ready on this step.
                Complete(job);
            }
            catch (Exception ex) { job.SetFailed("Submit: " + ex.GetType().Name + ": " + ex.Message); }
        }
        public void Pump()
        {
            for (int i = 0; i < pending.Length; i++) { var p = pending[i]; if (p.Job != null)
            {
                SkyV7GpuCompletion state;
                try { state = p.Job.Commands.Poll(p.Ticket); }
                catch (Exception ex) { p.Job.SetFailed("Poll ticket=" + p.Ticket + ": " + ex.GetType().Name + ": " + ex.Message); state = SkyV7GpuCompletion.Failed; }
                if (state != SkyV7GpuCompletion.Pending)
                {
                    if (state == SkyV7GpuCompletion.Failed) p.Job.SetFailed("GPU completion failed, ticket=" + p.Ticket);
                    else if (state == SkyV7GpuCompletion.Complete) p.Job.ConfirmedPackets++;
                    // Every non-pending state retires the ticket, returns its budget share and
                    // clears the slot; only Complete adds a confirmed packet.
                    p.Job.Commands.Retire(p.Ticket); budget.Completed(p.High); pending[i] = default; p.Job.Pending--; PendingCount--; Complete(p.Job);
                }
            } }
        }
        /// <summary>
        /// The cell is cleared only if this job still owns it.
        /// </summary>
        private void Complete(SkyV7UnityJob job) { if (job.Pending != 0) return; if (job.State == SkyJobState.Running && !job.Commands.HasNext && job.Epoch == epoch) job.SetReady(); if (job.ReleaseRequested && owners[job.Cell] == job) owners[job.Cell] = null; }
        internal void Release(SkyV7UnityJob job) { job.ReleaseRequested = true; Complete(job); }
        /// <summary>Сменяет эпоху и отменяет все задания. Ячейка освобождается, когда отправленные пакеты задания опрошены.</summary>
        public void Invalidate() { epoch++; foreach (var job in owners) job?.Cancel(); }
    }
}
