/*
 * Simulates a sky build backend in memory, with counters and a log, so tests can drive engines,
 * jobs and resident cells frame by frame. Callers allocate cells before starting jobs, open an
 * engine and poll EngineStatus until it leaves Compiling, then start jobs and step them once per
 * frame. BeginFrame grants one unit of work per new frame id; opening, warming, touching or
 * prewarming an engine uses it up, so StepJob then only reports Running. A finished job sets its
 * cell's mip flag, which GenerateMips requires, and Tally derives counts and flat byte sizes from
 * the current state.
 */
using System;
using System.Collections.Generic;
using ALRALOR.Shared.Sky.V7.Contracts;
using ALRALOR.Shared.Sky.V7.Derivation;
using ALRALOR.Shared.Sky.V7.Identity;
using ALRALOR.Shared.Sky.V7.Runtime;

namespace ALRALOR.Shared.Tests.Sky.V7.Runtime
{
    using Math = System.Math;
    /// <summary>Детерминированный бэкенд без GPU и графического API.</summary>
    class FakeSkyBuildBackend :
        ISkyBuildBackend, ISkyResidentBuildBackend
    {
        /// <summary>Плоские байты каждого ресурса.</summary>
        public const long EngineBytes = 1048576;
        public const long ProgramBytes = 65536;
        public const long JobBytes = 4096;
        public const long JobTargetBytes = 262144;
        /// <summary>
        /// With no clock set, EngineStatus reports Compiling for CompileFrames calls. PrewarmStep
        /// needs PrewarmStages calls per engine. A job needs JobSteps working frames plus one more
        /// to finalise.
        /// </summary>
        public int CompileFrames = 2, PrewarmStages = 3, JobSteps = 4;
        /// <summary>
        /// When set, compile readiness follows this clock and CompileDelaySec instead of counting
        /// status calls.
        /// </summary>
        public Func<double> CompileClock;
        public double CompileDelaySec;
        /// <summary>
        /// All three failure sets are keyed by engine key. FailingStarts refuses StartJob,
        /// FailingEngines makes the engine end in Failed, and FailingJobs makes every StepJob for
        /// that engine's jobs return Failed.
        /// </summary>
        public readonly HashSet<string> FailingStarts = new HashSet<string>();
        public readonly HashSet<string> FailingEngines = new HashSet<string>();
        public readonly HashSet<string> FailingJobs = new HashSet<string>();
        public readonly HashSet<string> PrewarmedLooks = new HashSet<string>();
        /// <summary>
        /// Called with the stage names open, warm, touch, prewarm, job and mips.
        /// </summary>
        public Action<string> HeavyWork;
        /// <summary>
        /// Every write goes through ?., so setting Log to null turns logging off.
        /// </summary>
        public List<string> Log = new List<string>();
        public bool Supported { get; set; } = true;
        public bool FailNextStart;
        public int CellAllocations, Restores,
            JobsStarted, JobsCancelled, EnginesOpened;
        public int RequestedResidentCells = 2;
        /// <summary>
        /// Before allocation this is 2; after AllocateCells it is the larger of 2 and
        /// RequestedResidentCells.
        /// </summary>
        public int ResidentCellCapacity => _mips.Length;
        public bool CanReplaceCell(int cell) =>
            cell >= 0 && cell < _mips.Length;
        bool _cells;
        int _size;
        SkyCellFormat _format;
        Dictionary<string, Engine> _engines =
            new Dictionary<string, Engine>();
        /// <summary>Реальная дедупликация GPU-программ по виду.</summary>
        Dictionary<string, int> _programs = new Dictionary<string, int>();
        Dictionary<int, Job> _jobs = new Dictionary<int, Job>();
        Dictionary<string, int> _prewarm = new Dictionary<string, int>();
        /// <summary>
        /// Ids start at 1 and only grow, so an id of zero or below never names a job.
        /// </summary>
        int _nextJob = 1;
        /// <summary>
        /// A cell's flag is true only after a job on that cell has finalised.
        /// </summary>
        bool[] _mips = new bool[2];
        public bool RestrictProgramWorkToInitialEntry { get; set; }
        public bool InitialEntryBurstEnabled { get; set; }
        public bool ContextLost { get; set; }
        public int BurstFrames { get; private set; }
        public int LastFrameId { get; private set; } = -1;
        public double FrameBudgetMs { get; private set; }
        /// <summary>
        /// Set by each new frame id and cleared by any heavy call or by a StepJob that does work.
        /// </summary>
        bool _frameWorkAvailable;

        /// <summary>
        /// Older frame ids are ignored. A repeated id keeps the smaller budget (16 then 8 leaves 8)
        /// and does not restore work already used. A newer id resets the budget and reopens work.
        /// </summary>
        public void BeginFrame(int frameId, double gpuBudgetMs)
        {
            if (frameId < LastFrameId) return;
            if (frameId == LastFrameId)
            {
                FrameBudgetMs = Math.Min(FrameBudgetMs, gpuBudgetMs);
                return;
            }
            LastFrameId = frameId;
            FrameBudgetMs = gpuBudgetMs;
            _frameWorkAvailable = true;
        }

        /// <summary>
        /// If this frame id already began with a lower budget, the lower one stays, because
        /// BeginFrame takes the minimum.
        /// </summary>
        public void BeginInitialEntryFrame(int frameId)
        {
            BurstFrames++;
            BeginFrame(frameId, 12.0);
        }

        /// <summary>
        /// An engine may open in flight only once its look has finished prewarming in PrewarmStep.
        /// </summary>
        public bool CanOpenEngineInFlight(SkyV7EngineParams parameters) =>
            PrewarmedLooks.Contains(parameters.LookKey);

        public int OpenEngines => _engines.Count;
        public int RunningJobs => _jobs.Count;
        public IEnumerable<int> JobCells
        {
            get { foreach (var j in _jobs.Values) yield return j.Cell; }
        }

        sealed class Engine
        {
            public string Look = "";
            public int CompileLeft;
            public double ReadyAt;
            public bool Failed;
        }

        sealed class Job
        {
            public string Engine = "";
            public int Cell, Generation, Left;
            public bool Finalized;
        }

        public bool AllocateCells(int size, SkyCellFormat format)
        {
            // A second allocation throws until ReleaseCells runs. Reallocating the array also
            // clears every cell's mip flag.
            if (_cells) throw new InvalidOperationException(
                "ячейки уже выделены");
            _cells = true;
            _mips = new bool[Math.Max(2, RequestedResidentCells)];
            _size = size;
            _format = format;
            CellAllocations++;
            return true;
        }

        public bool RestoreAfterContextLoss()
        {
            if (ContextLost) return false;
            Restores++;
            return true;
        }

        /// <summary>
        /// Only the flag is cleared; size, format and the flag array stay. Cell and PrewarmTarget
        /// tallies still read zero, and StartJob throws.
        /// </summary>
        public void ReleaseCells() { _cells = false; }

        public void OpenEngine(string engineKey, string lookKey,
            SkyV7EngineParams engineParams)
        {
            // The duplicate check comes first, so a duplicate key with null parameters throws
            // InvalidOperationException.
            if (_engines.ContainsKey(engineKey)) throw new InvalidOperationException(
                "движок уже открыт: " + engineKey);
            if (engineParams == null) throw new ArgumentNullException(
                nameof(engineParams));
            _engines[engineKey] = new Engine
            {
                Look = lookKey,
                CompileLeft = CompileFrames,
                ReadyAt = (CompileClock?.Invoke() ?? 0) + CompileDelaySec,
                Failed = FailingEngines.Contains(engineKey),
            };
            _programs[lookKey] = _programs.TryGetValue(lookKey, out var import) ? import + 1 : 1;
            EnginesOpened++;
            Log?.Add("open " + lookKey);
            _frameWorkAvailable = false;
            HeavyWork?.Invoke("open");
        }

        public SkyEngineStatus EngineStatus(string engineKey)
        {
            var e = _engines[engineKey];
            // An unknown key throws from the dictionary indexer. With CompileFrames = 2 and no
            // clock, calls 1 and 2 return Compiling and call 3 returns Ready or Failed, as fixed
            // at open.
            if (CompileClock != null
                ? CompileClock() < e.ReadyAt : e.CompileLeft > 0)
            {
                if (CompileClock == null) e.CompileLeft--;
                return SkyEngineStatus.Compiling;
            }
            return e.Failed ? SkyEngineStatus.Failed : SkyEngineStatus.Ready;
        }

        public void WarmEngine(string engineKey, int size, int tile)
        {
            if (!_engines.ContainsKey(engineKey)) throw new InvalidOperationException(
                "нет движка");
            _frameWorkAvailable = false;
            HeavyWork?.Invoke("warm");
        }

        public void TouchCell(string engineKey, int cell)
        {
            Log?.Add("touch " + cell);
            _frameWorkAvailable = false;
            HeavyWork?.Invoke("touch");
        }

        public int PrewarmStep(string engineKey, int cell)
        {
            if (!_prewarm.TryGetValue(engineKey, out var left))
                left = PrewarmStages;
            left--;
            _prewarm[engineKey] = left;
            // With PrewarmStages = 3, calls return 2, 1, 0, and the look becomes prewarmed at 0.
            // Further calls return negative numbers.
            if (left == 0) PrewarmedLooks.Add(_engines[engineKey].Look);
            Log?.Add("prewarm " + cell);
            _frameWorkAvailable = false;
            HeavyWork?.Invoke("prewarm");
            return left;
        }

        public void CloseEngine(string engineKey)
        {
            // An unknown key is ignored. Jobs on the engine must be cancelled or finished first,
            // or this throws and the engine stays open.
            if (!_engines.TryGetValue(engineKey, out var e)) return;
            foreach (var j in _jobs.Values) if (j.Engine == engineKey)
                    throw new InvalidOperationException(
                        "движок закрыт с идущим заданием");
            _engines.Remove(engineKey);
            _prewarm.Remove(engineKey);
            if (--_programs[e.Look] == 0) _programs.Remove(e.Look);
            Log?.Add("close " + e.Look);
        }

        /// <summary>Проваленные запуски и задания fail-closed — как у PC.</summary>
        public int StartJob(string engineKey, int cell, int generation,
            double budgetMs, double splitAt)
        {
            if (!_cells) throw new InvalidOperationException(
                "задание без ячеек");
            // FailNextStart refuses one start and resets, while FailingStarts refuses every time.
            // A refusal returns -1 without using a job id or touching the cell.
            if (FailNextStart || FailingStarts.Contains(engineKey))
            {
                FailNextStart = false;
                return -1;
            }
            var j = _nextJob++;
            // Clearing the flag makes GenerateMips on this cell throw until this job finalises.
            _mips[cell] = false;
            _jobs[j] = new Job
            {
                Engine = engineKey,
                Cell = cell,
                Generation = generation,
                Left = JobSteps,
            };
            JobsStarted++;
            Log?.Add("start " + cell + " " + _engines[engineKey].Look);
            return j;
        }

        public SkyJobState StepJob(int job)
        {
            // Checks run in order. An unknown id gives Failed, and a failing engine outranks a
            // finalised job. A finalised job reports Ready without using frame work.
            if (!_jobs.TryGetValue(job, out var j))
                return SkyJobState.Failed;
            if (FailingJobs.Contains(j.Engine)) return SkyJobState.Failed;
            if (j.Finalized) return SkyJobState.Ready;
            if (!_frameWorkAvailable) return SkyJobState.Running;
            _frameWorkAvailable = false;
            // With JobSteps = 4, frames 1 to 4 take Left from 4 to 0 and return Running. Frame 5
            // builds mips, sets the cell flag and returns Ready.
            if (j.Left > 0)
            {
                HeavyWork?.Invoke("job");
                j.Left--;
                return SkyJobState.Running;
            }
            // На целевой границе ещё нет mips.
            HeavyWork?.Invoke("mips");
            Log?.Add("mips " + j.Cell);
            _mips[j.Cell] = j.Finalized = true;
            return SkyJobState.Ready;
        }

        public double JobProgress(int job)
        {
            if (!_jobs.TryGetValue(job, out var j)) return -1;
            // Left 3 of 4 gives 0.25. Left 0 but not finalised is capped at 0.999. An unknown id
            // gives -1. Max(1, …) avoids dividing by zero when JobSteps is 0.
            return j.Finalized
                ? 1.0
                : Math.Min(0.999,
                    1.0 - (double)j.Left / Math.Max(1, JobSteps));
        }

        /// <summary>Инвариант Unity-обёртки: дважды не гаснет.</summary>
        public void CancelJob(int job)
        {
            // Counts only real removals, so cancelling the same id twice changes nothing.
            if (_jobs.Remove(job)) JobsCancelled++;
        }
        /// <summary>
        /// Removes without counting and leaves the cell's mip flag as it is.
        /// </summary>
        public void FinishJob(int job) { _jobs.Remove(job); }
        /// <summary>
        /// Let the diagnosed subclass tell live ids and keys from released ones.
        /// </summary>
        protected bool HasJob(int job) => _jobs.ContainsKey(job);
        protected bool HasEngine(string engineKey) =>
            _engines.ContainsKey(engineKey);
        public void GenerateMips(int cell)
        {
            if (!_mips[cell]) throw new InvalidOperationException(
                "Ready до завершения mips");
        }

        public SkyResourceTally Tally(SkyResourceKind kind)
        {
            // Size 256 with R11G11B10F gives 256*256*6*4 = 1572864, then *4/3 = 2097152 bytes;
            // other formats use 8 bytes per texel. The 4/3 factor matches a full mip chain. The
            // Cell tally multiplies by the flag array length, so 2 cells give 4194304.
            var cube = (long)_size * _size * 6
                * (_format == SkyCellFormat.R11G11B10F ? 4 : 8) * 4 / 3;
            switch (kind)
            {
                case SkyResourceKind.Cell:
                    return !_cells ? default(SkyResourceTally)
                        : new SkyResourceTally(_mips.Length,
                            _mips.Length * cube);
                case SkyResourceKind.PrewarmTarget:
                    // One prewarm target of 12288 bytes while cells are allocated.
                    return !_cells ? default(SkyResourceTally)
                        : new SkyResourceTally(1, 4096L * 3);
                case SkyResourceKind.Engine:
                    return new SkyResourceTally(_engines.Count,
                        _engines.Count * EngineBytes);
                case SkyResourceKind.Program:
                    return new SkyResourceTally(_programs.Count,
                        _programs.Count * ProgramBytes);
                case SkyResourceKind.Job:
                    return new SkyResourceTally(_jobs.Count,
                        _jobs.Count * JobBytes);
                case SkyResourceKind.JobTarget:
                    return new SkyResourceTally(_jobs.Count,
                        _jobs.Count * JobTargetBytes);
            }
            // Kinds not listed report an empty tally.
            return default;
        }
    }
}
