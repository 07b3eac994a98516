/*
 * Keeps a small set of GPU cells filled with prepared sky content for the current sector, the
 * selected destination and nearby or demo sectors, and drives a build backend one frame at a time.
 * A cell policy decides which sector each cell should hold and hands out commands. Drain moves
 * those commands into per-cell slots, and Tick advances engine compilation (open, warm, touch,
 * prewarm) and then build jobs on those slots within a per-frame budget. Engines are keyed by
 * engine key and queued from the resolver's plan in ApplyPlan; EnforceLimit evicts them
 * least-recently-wanted first. A fleet preparation mode, opened by ReserveFleetPreparation and
 * closed by EndFleetPreparation, gives one operation's sector priority over the normal schedule.
 * Enable must come before EnterSector, and a lost context drops jobs and engines until the backend
 * restores, after which the policy is asked to rebuild all cells.
 */
using System;
using System.Collections.Generic;
using System.Text;
using ALRALOR.Shared.Sky.V7.Cells;
using ALRALOR.Shared.Sky.V7.Derivation;
using ALRALOR.Shared.Sky.V7.Identity;

namespace ALRALOR.Shared.Sky.V7.Runtime
{
    using Math = System.Math;
    public sealed class SkyPreparedStore
    {
        /// <summary>
        /// Upper bound on open engines plus queued skies. EnforceLimit closes idle, unwanted
        /// engines until the sum fits, but it stops when every open engine is protected, so the sum
        /// can stay above this value.
        /// </summary>
        public const int MaxOpenEngines = 8;
        /// <summary>
        /// A demo configuration must name exactly this many distinct sectors, and CanFillDemo also
        /// requires the policy to have at least this many cells.
        /// </summary>
        public const int DemoSectorCount = 4;
        /// <summary>
        /// Reason text used when the backend offers no diagnostics or returns blank text.
        /// </summary>
        private const string ReasonUnavailable = "unavailable";
        private readonly ISkyBuildBackend _backend;
        private readonly SkyRecipeResolver _resolver;
        private readonly SkyStoreSettings _settings;
        /// <summary>
        /// Sky accepted for the fleet operation's sector. While it is set, Apply uses it instead of
        /// the resolver for that sector, and ApplyPlan always wants its engine.
        /// </summary>
        private SkyResolvedSky _fleetSky;
        /// <summary>
        /// The source hold pins the current cell when fleet preparation is reserved, and the target
        /// hold pins the prepared fleet cell once it is ready. EndFleetPreparation releases both.
        /// </summary>
        private SkyCellHoldToken _fleetSourceHold, _fleetTargetHold;
        /// <summary>
        /// Together with _frameBudgetMs, tracks the smallest budget given for the latest frame id.
        /// StepSlot sizes each job's time slice from that budget.
        /// </summary>
        private int _budgetFrame = -1;
        private double _frameBudgetMs;
        private readonly Func<double> _now;
        private SkyCellPolicy _policy;
        private SectorTopology _topology;
        /// <summary>
        /// Parallel per-cell arrays indexed by policy cell index: the build slot, the key of the
        /// content last finished in the cell, and whether that key still describes the cell. Enable
        /// resizes all three together to the backend capacity.
        /// </summary>
        private Slot[] _slots = new Slot[2];
        private SkyPreparedKey[] _content = new SkyPreparedKey[2];
        private bool[] _contentValid = new bool[2];
        /// <summary>
        /// Open engines by engine key, whether still compiling or ready.
        /// </summary>
        private readonly Dictionary<string, EngineEntry> _engines = new(StringComparer.Ordinal);
        /// <summary>
        /// Skies whose engines are waiting to be opened, in order. NextOpenableEngine picks from
        /// this list.
        /// </summary>
        private readonly List<SkyResolvedSky> _queue = new();
        /// <summary>
        /// Engine keys needed by the latest plan plus the fleet sky. The set is rebuilt on every
        /// ApplyPlan.
        /// </summary>
        private readonly HashSet<string> _want = new(StringComparer.Ordinal);
        /// <summary>
        /// _compiling is the engine being warmed and prewarmed. _compileAhead is the next engine,
        /// already opened so that its compilation overlaps.
        /// </summary>
        private EngineEntry _compiling, _compileAhead;
        /// <summary>
        /// Engine keys that have started at least one job, so the first job of each engine can be
        /// flagged in build records.
        /// </summary>
        private readonly HashSet<string> _builtOnce = new(StringComparer.Ordinal);
        /// <summary>
        /// Engines that failed while not being the current sector's engine. ApplyPlan never queues
        /// them again until Disable or ResetSession clears the set.
        /// </summary>
        private readonly HashSet<string> _failedOptionalEngines = new(StringComparer.Ordinal);
        private readonly List<string> _closing = new();
        /// <summary>
        /// _prewarmLeft is -1 before the compiling engine is warmed, int.MaxValue once warmed with
        /// no prewarm step yet, and 0 when prewarm is done. _enterN counts ApplyPlan runs and
        /// stamps LastWanted.
        /// </summary>
        private int _prewarmLeft = -1, _enterN;
        /// <summary>
        /// _firstPrewarmDone limits touching and focused prewarm to the time before the first
        /// engine completes. _currentTouched makes TouchCell happen at most once in that period.
        /// </summary>
        private bool _firstPrewarmDone, _currentTouched, _initialPreparationFailed;
        /// <summary>
        /// Content key already requested as a replacement for the current cell, so one input change
        /// triggers one refresh rather than one per frame.
        /// </summary>
        private SkyPreparedKey? _replacementKey;
        /// <summary>
        /// _unresolved is the plan's count of sectors the resolver could not resolve. _lastDesired
        /// and _desiredSince time how long the desired destination has been chosen, which feeds
        /// CellWait.
        /// </summary>
        private int _unresolved, _lastDesired = -1;
        private double _desiredSince;
        private long _fleetOperation;
        private bool _fleetCommitted, _fleetPriority, _fleetPaused;
        private int _fleetSector;
        /// <summary>
        /// Generation of the fleet sector's cell at the moment fleet work claimed, refreshed or
        /// restarted it; zero if fleet work never touched it.
        /// </summary>
        private int _fleetOwnedGeneration;
        public SkyBuildStats Stats { get; } = new();
        public IReadOnlyList<int> DemoSectors { get; private set; } = Array.Empty<int>();
        /// <summary>
        /// The clock is read in seconds. The frame budget starts from settings until Tick supplies
        /// one.
        /// </summary>
        public SkyPreparedStore(ISkyBuildBackend backend, SkyRecipeResolver resolver, SkyStoreSettings settings, Func<double> nowSeconds)
        {
            _backend=backend??throw new ArgumentNullException(nameof(backend));
            _resolver=resolver??throw new ArgumentNullException(nameof(resolver));
            _settings=settings??throw new ArgumentNullException(nameof(settings));
            _frameBudgetMs=settings.FrameBudgetMs;
            _now=nowSeconds??throw new ArgumentNullException(nameof(nowSeconds));
        }
        public SkyStoreState State { get; private set; }

        public SkyCellPolicy Policy => _policy;
        public int OpenEngines => _engines.Count;
        /// <summary>
        /// True once any cell holds valid content while enabled, whichever sector that content
        /// belongs to.
        /// </summary>
        public bool HasClientResult => State == SkyStoreState.Enabled && Array.IndexOf(_contentValid, true) >= 0;
        public bool HasActiveBuild
        {
            // A positive job id marks a running backend job. Pending slots without a job do not
            // count.
            get { foreach (var s in _slots) if (s.Job > 0) return true; return false; }
        }
        public bool AllWantedEnginesReady
        {
            get
            {
                // False while the plan has unresolved sectors or any engine is queued or in the
                // compile pipeline. A wanted engine that failed is gone from _engines, so it keeps
                // this false.
                if (_policy == null || _unresolved != 0 || _queue.Count != 0 || _compiling != null || _compileAhead != null) return false;
                foreach (var key in _want) if (!_engines.TryGetValue(key, out var value) || !value.Ready) return false;
                return true;
            }
        }
        /// <summary>
        /// Accepts the list only if it has DemoSectorCount distinct, positive, resolvable sectors
        /// and the adjacent ones are exactly the current sector plus one per gate. Example: with
        /// three gates, a list holding the current sector and its three neighbours gives adjacent 4
        /// = 3 + 1; swapping one neighbour for a far sector leaves 3 and fails.
        /// </summary>
        public bool CanFillDemo(IReadOnlyList<int> sectors)
        {
            if (sectors.Count != DemoSectorCount || _topology == null || _policy == null || _policy.Cells.Count < DemoSectorCount) return false;
            var adjacent = 0;
            for (var i = 0; i < sectors.Count; i++)
            {
                var sector = sectors[i];
                if (sector <= 0 || !_resolver.TryResolve(sector, out _)) return false;
                if (sector == _topology.Sector || _topology.HasNeighbor(sector)) adjacent++;
                // Rejects a sector already listed earlier.
                for (var j = 0; j < i; j++) if (sectors[j] == sector) return false;
            }
            return adjacent == _topology.GatesByDistance.Count + 1;
        }
        /// <summary>
        /// An empty or invalid list becomes no demo sectors. The reference check only
        /// short-circuits when the same list instance, or the shared empty array, is passed again.
        /// Otherwise sectors dropped from the old list have their preparation aborted before the
        /// new ones reserve cells. Returns true when the list was replaced.
        /// </summary>
        internal bool ConfigureDemo(IReadOnlyList<int> sectors)
        {
            var next = sectors.Count == 0 || !CanFillDemo(sectors) ? Array.Empty<int>() : sectors;
            if (ReferenceEquals(next, DemoSectors)) return false;
            foreach (var old in DemoSectors) if (!ContainsSector(next, old)) _policy.AbortPreparation(old);
            DemoSectors = next; _policy.ReservePreparationCells(next); Drain(); return true;
        }
        /// <summary>
        /// Starts a fleet operation only while enabled with a ready current cell. A repeat call
        /// with the same operation and sector returns true again, and any other call while an
        /// operation is active fails. The current cell is held against replacement, and the policy
        /// gets -1 until StepFleet passes the real sector.
        /// </summary>
        public bool ReserveFleetPreparation(long operation, int sector)
        {
            if (operation <= 0 || sector <= 0 || State != SkyStoreState.Enabled || _policy == null || !TryGetReady(SkyCellRole.Current, out var cell)) return false;
            if (_fleetOperation != 0) return _fleetOperation == operation && _fleetSector == sector;
            _fleetOperation = operation; _fleetSector = sector; _fleetPriority = true;
            _fleetSourceHold = HoldCell(cell, _policy.Current.Sector, _policy.Current.Generation, SkyCellHold.Fleet);
            _policy.SetFleetPreparation(-1);
            return true;
        }
        /// <summary>
        /// Verifies the wire input, checks that its sector matches the reserved one, and resolves
        /// it with the binding's input hash. Once a sky is accepted, later calls return true only
        /// if they resolve to the same prepared key, so repeated delivery is harmless. Accepting a
        /// sky replans, which queues the fleet engine.
        /// </summary>
        public bool AcceptFleetInput(long operation, Delivery.SkyV7WireInput wire)
        {
            if (operation == 0 || operation != _fleetOperation || wire.SectorId != _fleetSector || !Delivery.SkyV7RecipeStore.TryVerify(wire, out var input) || input == null || wire.Binding == null || !_resolver.TryResolve(input, wire.Binding.InputHash, out var sky) || sky == null) return false;
            if (_fleetSky != null) return KeyOf(_fleetSky) == KeyOf(sky);
            _fleetSky = sky; ApplyPlan(); return true;
        }
        /// <summary>
        /// Returns a hold on the fleet sector's cell only when that cell is Ready and its content
        /// key matches the fleet sky; otherwise returns the default token. An existing active hold
        /// is returned instead of taking a second one.
        /// </summary>
        public SkyCellHoldToken HoldFleetReady(long operation)
        {
            if (operation == 0 || operation != _fleetOperation || State != SkyStoreState.Enabled || _fleetSky == null || _policy?.Resident(_fleetSector) is not { State: SkyCellState.Ready } cell || ContentOf(cell.Index) != KeyOf(_fleetSky)) return default;
            if (!_policy.IsHoldActive(_fleetTargetHold)) _fleetTargetHold = HoldCell(cell.Index, cell.Sector, cell.Generation, SkyCellHold.Fleet);
            return _fleetTargetHold;
        }
        /// <summary>
        /// Null means there is nothing to report, which includes an unknown operation or no sky
        /// yet. Leaving the enabled state reports context loss. A failed resident cell, or a failed
        /// non-current engine for the fleet sky, reports a build failure.
        /// </summary>
        public string FleetPreparationFailure(long operation)
        {
            if (operation == 0 || operation != _fleetOperation) return null;
            if (State != SkyStoreState.Enabled) return "graphics-context-lost";
            if (_fleetSky == null) return null;
            return _policy?.Resident(_fleetSector)?.State == SkyCellState.Failed || _failedOptionalEngines.Contains(_fleetSky.EngineKey) ? "sky-build-failed" : null;
        }
        /// <summary>
        /// Names the fleet sky's engine while fleet work is active and unfinished. Returns null
        /// when paused, deprioritised, failed, or once the fleet cell is ready with matching
        /// content.
        /// </summary>
        public string FleetEngineForCover(long operation)
        {
            if (operation == 0 || operation != _fleetOperation || !_fleetPriority || _fleetPaused || _fleetSky == null || FleetPreparationFailure(operation) != null) return null;
            if (_policy?.Resident(_fleetSector) is { State: SkyCellState.Ready } cell && ContentOf(cell.Index) == KeyOf(_fleetSky)) return null;
            return _fleetSky.EngineKey;
        }
        /// <summary>
        /// Pausing stops StepFleet in Tick while priority stays on, so normal slot stepping stays
        /// off as well.
        /// </summary>
        public void PauseFleetPreparation(long operation) { if (operation != 0 && operation == _fleetOperation) _fleetPaused = true; }
        /// <summary>
        /// Once the operation is confirmed, Tick drops fleet priority after arrival in the fleet
        /// sector.
        /// </summary>
        public void ConfirmFleetPreparation(long operation) { if (operation != 0 && operation == _fleetOperation) _fleetCommitted = true; }
        /// <summary>
        /// Copies the fleet state before ClearFleetPreparation wipes it. It then informs the
        /// policy, releases both holds, and replans so the fleet engine is no longer wanted.
        /// </summary>
        public void EndFleetPreparation(long operation)
        {
            if (operation == 0 || operation != _fleetOperation) return;
            var owned = _fleetOwnedGeneration;
            var source = _fleetSourceHold;
            var target = _fleetTargetHold;
            var sector = _fleetSector;
            ClearFleetPreparation();
            if (_policy == null) return;
            // Passes true only if fleet work claimed a cell and that same generation is still
            // resident in the sector.
            _policy.EndFleetPreparation(owned != 0 && _policy.Resident(sector)?.Generation == owned);
            _policy.ReleaseCellHold(source);
            _policy.ReleaseCellHold(target);
            ApplyPlan();
            Drain();
        }
        private void ClearFleetPreparation()
        {
            _fleetOperation = 0;
            _fleetPriority = false;
            _fleetPaused = false;
            _fleetCommitted = false;
            _fleetSector = 0;
            _fleetOwnedGeneration = 0;
            _fleetSky = null;
            _fleetSourceHold = default;
            _fleetTargetHold = default;
        }
        /// <summary>
        /// One fleet step per frame. It points the policy at the fleet sector, then makes that
        /// sector's cell hold the fleet sky, either by refreshing a ready cell with stale content
        /// or by restarting a pending cell meant for another sky. Other engines in the compile
        /// pipeline are closed and requeued so that only the fleet engine compiles. Finally one
        /// compile step and one slot step run.
        /// </summary>
        private void StepFleet(bool restricted)
        {
            var sky = _fleetSky;
            if (sky == null || _policy == null) return;
            // Remembers whether the sector already had a cell before fleet preparation assigned
            // one.
            var oldResident = _policy.Resident(_fleetSector);
            _policy.SetFleetPreparation(_fleetSector);
            Drain();
            var cell = _policy.Resident(_fleetSector);
            // Nothing to do if the sector has no cell, maps to the current cell's index, or has
            // failed.
            if (cell == null || cell.Index == _policy.Current.Index || cell.State == SkyCellState.Failed) return;
            // Already finished: the cell is ready and holds the fleet sky's key.
            if (cell.State == SkyCellState.Ready && ContentOf(cell.Index) == KeyOf(sky)) return;
            // A cell first assigned during this step counts as owned by fleet preparation.
            if (oldResident == null) _fleetOwnedGeneration = cell.Generation;
            if (cell.State == SkyCellState.Ready)
            {
                if (!_policy.RefreshResident(cell.Index)) return;
                _fleetOwnedGeneration = cell.Generation;
                Drain();
            }
            else if (_slots[cell.Index].Sky?.Hash != sky.Hash)
            {
                // A held cell, or one the backend cannot replace now, is left for a later frame.
                if (_policy.HoldsFor(cell.Index) != 0 || _policy.CanReplaceCell?.Invoke(cell.Index) == false) return;
                _policy.RestartPreparation(cell.Sector);
                _fleetOwnedGeneration = cell.Generation;
                Drain();
            }
            var key = sky.EngineKey;
            DeferFleetOtherEngine(ref _compileAhead, key);
            // Dropping the compiling engine resets prewarm progress for whatever compiles next.
            if (DeferFleetOtherEngine(ref _compiling, key)) _prewarmLeft = -1;
            // Under restriction, no new engine may open unless the backend allows opening it in
            // flight.
            StepCompile(!restricted, restricted);
            // requireWritable makes the slot wait until the backend can replace the cell.
            StepSlot(cell.Index, false, true);
        }
        /// <summary>
        /// Closes and requeues the engine at this pipeline position when it is not the fleet
        /// engine. Returns true if it did so.
        /// </summary>
        private bool DeferFleetOtherEngine(ref EngineEntry engine, string key)
        {
            if (engine == null || engine.Sky.EngineKey == key) return false;
            _backend.CloseEngine(engine.Sky.EngineKey);
            _engines.Remove(engine.Sky.EngineKey);
            _queue.Add(engine.Sky);
            engine = null;
            return true;
        }
        private static bool ContainsSector(IReadOnlyList<int> sectors, int sector)
        {
            foreach (var value in sectors) if (value == sector) return true;
            return false;
        }
        /// <summary>
        /// Passes each demo sector's resolved sky to the caller's check. Any unresolved sector
        /// returns false at once, while a false from the check still lets the rest be read. With no
        /// demo sectors the result is true once a policy exists.
        /// </summary>
        public bool DemoCacheInventoryReady(Func<SkyResolvedSky, bool> read)
        {
            if (_policy == null) return false;
            var ready = true;
            foreach (var sector in DemoSectors)
            {
                if (!_resolver.TryResolve(sector, out var sky) || sky == null) return false;
                if (!read(sky)) ready = false;
            }
            return ready;
        }
        /// <summary>
        /// Bumped when a serial demo job confirms more packets or finishes ready, so watchers can
        /// detect progress by comparing versions.
        /// </summary>
        public long DemoProgressVersion { get; private set; }
        /// <summary>
        /// Counts demo sectors that have valid, matching ready content, and reports the first one
        /// that is not ready, or 0 if all are ready.
        /// </summary>
        public int DemoReadyCount(out int pendingSector)
        {
            pendingSector = 0;
            if (_policy == null) return 0;
            var ready = 0;
            foreach (var sector in DemoSectors)
            {
                if (TryGetReady(sector, out _)) ready++;
                else if (pendingSector == 0) pendingSector = sector;
            }
            return ready;
        }
        /// <summary>
        /// Failed takes precedence over Pending. Unlike AllWantedEnginesReady, failed non-current
        /// engines are skipped, so a broken neighbour engine does not block entry. The final answer
        /// depends on the current cell holding matching content.
        /// </summary>
        public SkyInitialPreparationState InitialPreparation
        {
            get
            {
                if (_initialPreparationFailed || _policy?.Current.State == SkyCellState.Failed || CurrentEngineFailed() || _resolver.Rejected != 0 || State is SkyStoreState.NotSupported or SkyStoreState.ContextLost) return SkyInitialPreparationState.Failed;
                if (_policy == null || _unresolved != 0 || _queue.Count != 0 || _compiling != null || _compileAhead != null) return SkyInitialPreparationState.Pending;
                foreach (var key in _want)
                    if (!_failedOptionalEngines.Contains(key) && (!_engines.TryGetValue(key, out var value) || !value.Ready)) return SkyInitialPreparationState.Pending;
                return TryGetReady(SkyCellRole.Current, out _) ? SkyInitialPreparationState.Ready : SkyInitialPreparationState.Pending;
            }
        }
        public event Action<string> Trace;
        /// <summary>
        /// Walks the gates nearest first and returns the first destination sector still being
        /// prepared, or 0. Failed cells and failed engines are skipped, and an unresolvable sector
        /// counts as pending only while the plan still has unresolved sectors. A sector also counts
        /// as pending when a disk-copy check is installed and reports no copy.
        /// </summary>
        public int PendingNeighborPreparationSector
        {
            get
            {
                if (_policy == null || _topology == null) return 0;
                foreach (var gate in _topology.GatesByDistance)
                {
                    var sector = gate.DestinationSector;
                    if (_policy.Resident(sector)?.State == SkyCellState.Failed) continue;
                    if (!_resolver.TryResolve(sector, out var sky) || sky == null) { if (_unresolved != 0) return sector; continue; }
                    if (_failedOptionalEngines.Contains(sky.EngineKey)) continue;
                    if (Queued(sky.EngineKey) || _engines.TryGetValue(sky.EngineKey, out var entry) && !entry.Ready) return sector;
                    foreach (var slot in _slots) if (slot.Sector == sector && (slot.Pending || slot.Job > 0)) return sector;
                    if (_policy.HasDiskCopy != null && !_policy.HasDiskCopy(sector)) return sector;
                }
                return 0;
            }
        }
        /// <summary>
        /// A lost context still counts as active, so EnterSector can set up a policy that
        /// RestoreContext later rebuilds.
        /// </summary>
        private bool Active => State is SkyStoreState.Enabled or SkyStoreState.ContextLost;
        /// <summary>
        /// Acts only from Disabled; in any other state it returns the state unchanged. Resident
        /// backends may provide more cells but never fewer than two, and the per-cell arrays are
        /// reallocated only when the count changes.
        /// </summary>
        public SkyStoreState Enable()
        {
            if (State != SkyStoreState.Disabled) return State;
            if (!_backend.Supported || !_backend.AllocateCells(_settings.Size, _settings.Format)) return State = SkyStoreState.NotSupported;
            var capacity = _backend is ISkyResidentBuildBackend resident ? Math.Max(2, resident.ResidentCellCapacity) : 2;
            if (_slots.Length != capacity)
            {
                _slots=new Slot[capacity];_content=new SkyPreparedKey[capacity];_contentValid=new bool[capacity];
            }
            return State=SkyStoreState.Enabled;
        }
        /// <summary>
        /// Tears down jobs, engines, fleet work, the session and content validity. Cells are
        /// released only from an active state, so leaving NotSupported makes no release call.
        /// </summary>
        public void Disable()
        {
            if (State == SkyStoreState.Disabled) return;
            var active=Active;
            DropJobs(); CloseAllEngines(); ClearFleetPreparation(); _policy=null; _topology=null;
            DemoSectors=Array.Empty<int>();
            _resolver.Reset(); _builtOnce.Clear(); InvalidateCells();
            _firstPrewarmDone=false; _currentTouched=false; _lastDesired=-1;
            _initialPreparationFailed=false; _replacementKey=null; _failedOptionalEngines.Clear(); _unresolved=0;
            if (active) _backend.ReleaseCells();
            State=SkyStoreState.Disabled;
        }
        /// <summary>
        /// Maps the role to the policy's current or destination sector, then uses the sector
        /// overload.
        /// </summary>
        public bool TryGetReady(SkyCellRole role,out int cell)
        {
            cell=-1;
            if (State != SkyStoreState.Enabled || _policy == null) return false;
            var resident=role==SkyCellRole.Current ? _policy.Current : _policy.Destination;
            return TryGetReady(resident.Sector, out cell);
        }
        /// <summary>
        /// Ready needs three things: the policy says Ready, the cell's content is valid, and its
        /// key matches the sector's freshly resolved sky. A sky whose inputs changed after its
        /// build therefore reads as not ready until it is rebuilt.
        /// </summary>
        public bool TryGetReady(int sector, out int cell)
        {
            cell=-1;
            if (State != SkyStoreState.Enabled || _policy == null) return false;
            var resident=_policy.Resident(sector);
            if (resident == null || resident.State != SkyCellState.Ready || !_contentValid[resident.Index]) return false;
            if(!_resolver.TryResolve(sector,out var sky) || sky == null || _content[resident.Index]!=KeyOf(sky)) return false;
            cell=resident.Index; return true;
        }
        /// <summary>
        /// Null in a non-enabled state, for out-of-range cells, or for invalid content. Callers
        /// compare the result with KeyOf to check freshness.
        /// </summary>
        public SkyPreparedKey? ContentOf(int cell)
        {
            if(State!=SkyStoreState.Enabled || cell<0 || cell>=_content.Length || !_contentValid[cell]) return null;
            return _content[cell];
        }
        /// <summary>
        /// Returns 1 when ready with valid content, the job's progress with negatives clamped to 0
        /// while building, and 0 otherwise.
        /// </summary>
        public double CurrentProgress
        {
            get{
                if(State!=SkyStoreState.Enabled || _policy==null) return 0;
                var resident=_policy.Current;
                if(resident.State==SkyCellState.Ready && _contentValid[resident.Index]) return 1;
                var job=_slots[resident.Index].Job; if(job<=0) return 0;
                return Math.Max(0,_backend.JobProgress(job));
            }
        }
        /// <summary>
        /// Same rule as CurrentProgress, applied to the destination cell.
        /// </summary>
        public double DestinationProgress
        {
            get{
                if(State!=SkyStoreState.Enabled || _policy==null) return 0;
                var resident=_policy.Destination;
                if(resident.State==SkyCellState.Ready && _contentValid[resident.Index]) return 1;
                var job=_slots[resident.Index].Job; if(job<=0) return 0;
                return Math.Max(0,_backend.JobProgress(job));
            }
        }

        /// <summary>
        /// Adds the backend's tally of each resource kind into one total.
        /// </summary>
        public SkyResourceTally TotalResources()
        {
            var sum=new SkyResourceTally();
            // Relies on the resource-kind values being contiguous from Cell to JobTarget.
            for(var kind=SkyResourceKind.Cell;kind<=SkyResourceKind.JobTarget;kind++) sum=sum.Add(_backend.Tally(kind));
            return sum;
        }

        /// <summary>
        /// Ignored unless enabled or context-lost. Any previous session is reset first. A fresh
        /// policy sized to the slot count is created, given the backend's replace check when the
        /// backend is resident, and entered at the topology; then the plan and commands run.
        /// </summary>
        public void EnterSector(SectorTopology topology)
        {
            if(topology==null) throw new ArgumentNullException(nameof(topology));
            if(!Active) return;
            if(_policy!=null) ResetSession();
            _policy = new SkyCellPolicy(_slots.Length);
            if (_backend is ISkyResidentBuildBackend resident) _policy.CanReplaceCell = resident.CanReplaceCell;
            _topology=topology; _policy.EnterGame(topology); ApplyPlan(); Drain();
        }
        /// <summary>
        /// Each policy change is followed by Drain, so resulting commands reach the slots at once.
        /// </summary>
        public void SelectGate(int destinationSector)
        {
            if(_policy==null) return;
            _policy.SelectGate(destinationSector);
            Drain();
        }
        public void ClearSelection()
        {
            if(_policy==null) return;
            _policy.ClearSelection(); Drain();
        }
        /// <summary>
        /// Counts a window hold only on the change from not held to held, and separately counts
        /// whether the destination was ready at that moment.
        /// </summary>
        public void Hold(SkyCellHold reason)
        {
            if(_policy==null) return;
            if((reason&SkyCellHold.Window)!=0 && (_policy.Hold&SkyCellHold.Window)==0)
            {
                Stats.WindowHolds++;
                if(TryGetReady(SkyCellRole.Destination,out _)) Stats.WindowHoldsReady++;
            }
            _policy.HoldDestination(reason);
            Drain();
        }
        /// <summary>
        /// Uses the same window accounting per cell, but readiness counts only when the held cell
        /// is the destination cell. Returns the default token when there is no policy.
        /// </summary>
        public SkyCellHoldToken HoldCell(int cell, int sector, int generation, SkyCellHold reason)
        {
            if(_policy==null) return default;
            if((reason&SkyCellHold.Window)!=0 && (_policy.HoldsFor(cell)&SkyCellHold.Window)==0)
            {
                Stats.WindowHolds++; if(cell==_policy.Destination.Index && TryGetReady(SkyCellRole.Destination,out _)) Stats.WindowHoldsReady++;
            }
            return _policy.HoldCell(cell,sector,generation,reason);
        }
        public void ReleaseCellHold(SkyCellHoldToken token)
        {
            if(_policy==null) return;
            _policy.ReleaseCellHold(token); Drain();
        }
        public void Release(SkyCellHold reason)
        {
            if(_policy==null) return;
            _policy.ReleaseDestination(reason); Drain();
        }
        /// <summary>
        /// Arriving in a different sector clears the initial-failure flag and the replacement key,
        /// since both refer to the old current sector.
        /// </summary>
        public void Arrive(SectorTopology arrived)
        {
            if(arrived==null) throw new ArgumentNullException(nameof(arrived));
            if(_policy==null) return;
            if(_policy.Current.Sector!=arrived.Sector) { _initialPreparationFailed=false; _replacementKey=null; }
            _policy.Migrate(arrived);
            _topology=arrived; ApplyPlan(); Drain();
        }
        /// <summary>
        /// Ends the session but keeps open engines, the built-engine history and content validity.
        /// A later EnterSector can then reuse ready engines, and reuse cells whose content key
        /// still matches.
        /// </summary>
        public void ResetSession()
        {
            DropJobs(); ClearFleetPreparation(); _policy=null; _topology=null; DemoSectors=Array.Empty<int>(); _resolver.Reset(); _lastDesired=-1;
            _initialPreparationFailed=false; _failedOptionalEngines.Clear(); _unresolved=0;
        }
        /// <summary>
        /// Replans, then restarts demo cells whose assigned sky hash no longer matches the
        /// resolver, and refreshes stale resident cells. Finally, pending slots that had no sky
        /// receive their newly resolved one and finish at once if the cell already holds matching
        /// content.
        /// </summary>
        public void InputsChanged()
        {
            if(_policy==null) return;
            _initialPreparationFailed=false;
            ApplyPlan();
            foreach(var sector in DemoSectors) if(_policy.Resident(sector) is { } cell && _slots[cell.Index].Sky is { } old && _resolver.TryResolve(sector,out var current) && current!=null && old.Hash!=current.Hash) _policy.RestartPreparation(sector);
            Drain(); RefreshResidentInputs();
            for(var i=0;i<_slots.Length;i++){ref var slot=ref _slots[i]; if(slot.Pending && slot.Sky==null && _resolver.TryResolve(slot.Sector,out var sky)){slot.Sky=sky;TryFinishFromContent(i);}}
        }
        /// <summary>
        /// Asks the resolver for the skies the topology and demo list need and rebuilds _want. Open
        /// engines that are still wanted get the new plan count. Queued skies no longer wanted are
        /// dropped, new ones are queued, engines are trimmed, and the resolver prunes parameters
        /// that no key keeps.
        /// </summary>
        private void ApplyPlan()
        {
            if(_topology==null) return;
            var plan=_resolver.Enter(_topology,DemoSectors); _unresolved=plan.Unresolved; _enterN++;
            _want.Clear();
            if(_fleetSky is { } fleet)
            {
                _want.Add(fleet.EngineKey);
                // The fleet sky is queued before this plan's new skies.
                if(!_engines.ContainsKey(fleet.EngineKey) && !Queued(fleet.EngineKey)) _queue.Add(fleet);
            }
            foreach(var sky in plan.Skies)
            {
                _want.Add(sky.EngineKey);
                if(_engines.TryGetValue(sky.EngineKey,out var entry)) entry.LastWanted=_enterN;
            }
            for(var i=_queue.Count-1;i>=0;i--) if(!_want.Contains(_queue[i].EngineKey)) _queue.RemoveAt(i);
            // Failed optional engines are never requeued.
            foreach(var sky in plan.Skies) if(!_failedOptionalEngines.Contains(sky.EngineKey) && !_engines.ContainsKey(sky.EngineKey) && !Queued(sky.EngineKey)) _queue.Add(sky);
            EnforceLimit();
            _resolver.Prune(KeepParams);
        }
        private bool Queued(string key)
        {
            foreach(var sky in _queue) if(sky.EngineKey==key) return true;
            return false;
        }
        /// <summary>
        /// Keeps a key's parameters if it is wanted, open, used by a slot, or matches the Input
        /// value of any valid cell content.
        /// </summary>
        private bool KeepParams(string key)
        {
            if(_want.Contains(key) || _engines.ContainsKey(key) || SlotUses(key)) return true;
            for(var i=0;i<_content.Length;i++) if(_contentValid[i] && _content[i].Input.Value==key) return true;
            return false;
        }
        /// <summary>
        /// First handles the current cell. When its valid content no longer matches the resolved
        /// sky and no replacement for that key is under way, the key is recorded and an in-place
        /// refresh is requested, falling back to a full replacement of the current cell. A waiting
        /// replacement is then pushed forward. Other ready cells, except the fleet and current
        /// sectors, are refreshed when their content is stale.
        /// </summary>
        private void RefreshResidentInputs()
        {
            if(_policy==null) return;
            var current=_policy.Current;
            if(current.State==SkyCellState.Ready && _contentValid[current.Index]
                && _resolver.TryResolve(current.Sector,out var sky) && sky!=null && _content[current.Index]!=KeyOf(sky)
                && _replacementKey!=KeyOf(sky) && !_policy.CurrentReplacementActive)
            {
                _replacementKey=KeyOf(sky);
                if(!_policy.RefreshResident(current.Index)) _policy.ReplaceCurrent();
                Drain();
            }
            if(_policy.CurrentReplacementWaiting){_policy.ReplaceCurrent();Drain();}
            var changed=false;
            for(var i=0;i<_policy.Cells.Count;i++)
            {
                var cell=_policy.Cells[i];
                if(cell.Sector == _fleetSector || cell.Sector == _policy.Current.Sector) continue;
                if(cell.State==SkyCellState.Ready && _contentValid[cell.Index]
                    && _resolver.TryResolve(cell.Sector,out var cellSky) && cellSky!=null
                    && _content[cell.Index]!=KeyOf(cellSky))
                {
                    changed|=_policy.RefreshResident(cell.Index);
                }
            }
            if(changed) Drain();
        }
        /// <summary>
        /// Notes when the policy's desired destination changes, so the wait until its cell gets a
        /// command can be measured. Then it applies every command the policy hands out, in order.
        /// </summary>
        private void Drain()
        {
            var policy = _policy;
            var desired = policy.DesiredDestination;
            if (desired != _lastDesired) { _lastDesired = desired; _desiredSince = _now(); }
            foreach(var command in policy.TakeCommands()) Apply(command);
        }
        /// <summary>
        /// A command for the sector a slot is already pending or building only adopts the new
        /// generation, which keeps the work. Any other command cancels the slot and starts a fresh
        /// pending entry with the resolved sky, using the fleet sky for the fleet sector. The entry
        /// finishes at once if the cell already holds matching content.
        /// </summary>
        private void Apply(SkyCellCommand cmd)
        {
            if(cmd.Kind==SkyCellCommandKind.Cancel) { CancelSlot(cmd.Cell); return; }
            ref var slot=ref _slots[cmd.Cell];
            if(slot.Job>0 || slot.Pending)
            {
                if(slot.Sector==cmd.Sector) { slot.Generation=cmd.Generation; Stats.Reused++; return; }
            }
            CancelSlot(cmd.Cell);
            var now=_now();
            var sky=cmd.Sector==_fleetSector ? _fleetSky : null;
            if (sky == null) _resolver.TryResolve(cmd.Sector, out sky);
            slot=new Slot{Sky=sky,Sector=cmd.Sector,Generation=cmd.Generation,
                Pending=true,CommandAt=now,CellWait=cmd.Cell==_policy.Destination.Index ? now-_desiredSince : 0};
            TryFinishFromContent(cmd.Cell);
        }
        /// <summary>
        /// Skips building when the cell's valid content already has this sky's key. The slot is
        /// recorded as reused and cleared, and the policy is told that the build succeeded for the
        /// slot's generation.
        /// </summary>
        private void TryFinishFromContent(int cell)
        {
            ref var slot=ref _slots[cell];
            if(!slot.Pending || slot.Sky==null || !_contentValid[cell] || _content[cell]!=KeyOf(slot.Sky)) return;
            var generation=slot.Generation; Stats.Reused++;
            Record(cell,in slot,SkyBuildOutcome.Reused,slot.CommandAt);
            slot=default;
            _policy?.BuildFinished(cell,generation,true);
        }
        /// <summary>
        /// Runs once per frame. It detects or recovers from context loss, fixes the frame budget
        /// and begins the backend frame. Then it runs either fleet work alone or one compile step
        /// plus slot steps. Slots step current cell first, then destination, then the rest, while
        /// serial demo entry steps exactly one slot per frame.
        /// </summary>
        public void Tick(int frameId, float frameMs, double? gpuBudgetMs = null, bool initialWorldEntryHeld = false, bool serialDemoEntry = false, bool fleetCovered = false)
        {
            if(State==SkyStoreState.Enabled && _backend.ContextLost) LoseContext();
            if(State==SkyStoreState.ContextLost)
            {
                if(!_backend.ContextLost && _backend.RestoreAfterContextLoss()) RestoreContext();
                return;
            }
            if(State!=SkyStoreState.Enabled) return;
            var budget=gpuBudgetMs ?? _settings.FrameBudgetMs;
            // The budget must be finite and within (0, 12] ms; any other value throws.
            if (double.IsNaN(budget) || double.IsInfinity(budget) || budget <= 0 || budget > 12.0) throw new ArgumentOutOfRangeException(nameof(gpuBudgetMs));
            // Several ticks for one frame keep the smallest budget, a newer frame id starts over,
            // and an older one is ignored. Example: budgets 8 then 5 for frame 10 leave 5, and
            // frame 11 with 8 resets it to 8.
            if (frameId > _budgetFrame) { _budgetFrame = frameId; _frameBudgetMs = budget; }
            else if (frameId == _budgetFrame) _frameBudgetMs = Math.Min(_frameBudgetMs, budget);
            var entryBurst=_backend as ISkyInitialEntryBurstBackend;
            // During held initial entry, a backend with entry-burst support starts an entry frame
            // instead of a budgeted one.
            if(initialWorldEntryHeld && entryBurst!=null && (entryBurst.InitialEntryBurstEnabled || entryBurst is ISkyEntryProgramBackend)) entryBurst.BeginInitialEntryFrame(frameId);
            else _backend.BeginFrame(frameId, budget);
            var program=_backend as ISkyEntryProgramBackend;
            var restricted=program!=null && program.RestrictProgramWork;
            if(_fleetPriority)
            {
                // Fleet priority ends once the operation is confirmed and the topology is in the
                // fleet sector. Until then the frame belongs to fleet work alone.
                if(_fleetCommitted && _topology?.Sector==_fleetSector){_fleetPriority=false;_policy.EndFleetPreparation(false);Drain();}
                else
                {
                    // Under restriction, fleet work runs only when covered, and then it runs
                    // without the restriction on opening engines.
                    if(!_fleetPaused && (!restricted || fleetCovered)) StepFleet(restricted && !fleetCovered);
                    return;
                }
            }
            // New engines may open only when not restricted, and only during held entry, without a
            // burst backend, or when the burst backend does not confine program work to initial
            // entry.
            StepCompile(!restricted && (initialWorldEntryHeld || entryBurst==null || !entryBurst.RestrictProgramWorkToInitialEntry), restricted);
            if(_policy==null) return;
            RefreshResidentInputs();
            var currentCell=_policy.Current.Index;
            // Reserves the demo cells, then steps one slot: a running job first, otherwise the
            // current cell if it is not ready, otherwise the first pending policy cell.
            if(serialDemoEntry)
            {
                _policy.ReservePreparationCells(DemoSectors);
                Drain();
                for(var i=0;i<_slots.Length;i++) if(_slots[i].Job>0) { StepSlot(i,true,false); return; }
                if(!TryGetReady(_policy.Current.Sector,out _)) { StepSlot(currentCell,true,false); return; }
                foreach(var cell in _policy.Cells) if(_slots[cell.Index].Pending) { StepSlot(cell.Index,true,false); return; }
                return;
            }
            StepSlot(currentCell);
            var destinationCell=_policy.Destination.Index;
            if(destinationCell!=currentCell) StepSlot(destinationCell);
            for(var i=0;i<_slots.Length;i++) if(i!=currentCell && i!=destinationCell) StepSlot(i);
        }
        /// <summary>
        /// Drops all backend-side work and marks every cell invalid. The policy and session
        /// survive, so a restore can rebuild.
        /// </summary>
        private void LoseContext()
        {
            Stats.ContextLosses++;
            DropJobs();
            CloseAllEngines();
            InvalidateCells();
            _firstPrewarmDone=false;
            _currentTouched=false;
            State=SkyStoreState.ContextLost;
        }
        /// <summary>
        /// Re-enables the store, has the policy rebuild all cells, and replans to reopen engines.
        /// </summary>
        private void RestoreContext()
        {
            State=SkyStoreState.Enabled;
            if(_policy==null) return;
            _policy.RebuildAll();
            ApplyPlan(); Drain();
        }
        /// <summary>
        /// Advances engine compilation by one stage per call and returns whether it did work. The
        /// stages are: promote the look-ahead engine or open the next queued one; open a look-ahead
        /// engine; wait while the backend compiles; warm; touch the current cell once; run prewarm
        /// steps until zero; then mark the engine ready and free its place in the pipeline.
        /// </summary>
        private bool StepCompile(bool allowNewEngine, bool restricted)
        {
            if (restricted)
            {
                // Restricted frames send back engines that cannot be opened in flight.
                DeferColdEngine(ref _compiling);
                DeferColdEngine(ref _compileAhead);
            }
            if(_compiling==null)
            {
                if(_compileAhead!=null) { _compiling=_compileAhead; _compileAhead=null; }
                else
                {
                    var next=NextOpenableEngine(allowNewEngine);
                    if(next<0) return false;
                    _compiling=OpenNextEngine(next); _prewarmLeft=-1;
                    return true;
                }
                // A promoted engine starts its warm-up from the beginning.
                _prewarmLeft=-1;
            }
            if(_compileAhead==null)
            {
                var next=NextOpenableEngine(allowNewEngine);
                if(next>=0) { _compileAhead=OpenNextEngine(next); return true; }
            }
            var key=_compiling.Sky.EngineKey;
            if(_prewarmLeft<0)
            {
                var status=_backend.EngineStatus(key);
                // Still compiling, so the status is checked again next frame.
                if(status==SkyEngineStatus.Compiling) return false;
                if(status==SkyEngineStatus.Failed){FailEngine(_compiling);return true;}
                _backend.WarmEngine(key,_settings.Size,_settings.Tile);
                // int.MaxValue marks the engine as warmed with prewarm not yet begun.
                _prewarmLeft=int.MaxValue;return true;
            }
            // Before the first engine ever finishes, the current cell is touched once if it has
            // neither content nor a job.
            if((allowNewEngine || _backend is not ISkyEntryProgramBackend) && !_firstPrewarmDone && !_currentTouched && _policy!=null)
            {
                _currentTouched=true;
                var cell=_policy.Current.Index;
                if(!_contentValid[cell] && _slots[cell].Job<=0){_backend.TouchCell(key,cell);return true;}
            }
            if(_prewarmLeft!=0)
            {
                var focus=-1;
                // Prewarm may focus on the destination cell while it lacks both content and a job,
                // again only before the first engine finishes.
                if((allowNewEngine || _backend is not ISkyEntryProgramBackend) && !_firstPrewarmDone && _policy!=null)
                {
                    var cell=_policy.Destination.Index;
                    if(!_contentValid[cell] && _slots[cell].Job<=0) focus=cell;
                }
                _prewarmLeft=_backend.PrewarmStep(key,focus);
                // A negative remaining count from the backend marks the engine as failed.
                if(_prewarmLeft<0) FailEngine(_compiling);
                return true;
            }
            _firstPrewarmDone=true; _compiling.Ready=true;
            Trace?.Invoke("variant-prewarm-end look="+_compiling.Sky.LookKey+" sector="+_topology?.Sector);
            // A finished engine no longer counts as compiling, so EnforceLimit may now close older
            // unwanted engines.
            _compiling=null; EnforceLimit();
            return false;
        }
        /// <summary>
        /// Returns the queue index to open next, or -1. Without fleet priority, permission for new
        /// engines takes the head of the queue. Under fleet priority only the fleet engine
        /// qualifies, and without permission for new engines the backend must allow opening it in
        /// flight.
        /// </summary>
        private int NextOpenableEngine(bool allowNewEngine)
        {
            if(_queue.Count==0) return -1;
            if(allowNewEngine && !_fleetPriority) return 0;
            for(var i=0;i<_queue.Count;i++)
            {
                if(_fleetPriority && _queue[i].EngineKey!=_fleetSky?.EngineKey) continue;
                if(allowNewEngine || CanOpenInFlight(_queue[i].Params)) return i;
            }
            return -1;
        }
        /// <summary>
        /// Entry program backends are asked first and burst backends second. Any other backend
        /// never allows opening an engine in flight.
        /// </summary>
        private bool CanOpenInFlight(SkyV7EngineParams parameters)
        {
            if (_backend is ISkyEntryProgramBackend program) return program.CanOpenEngineInFlight(parameters);
            return _backend is ISkyInitialEntryBurstBackend burst && burst.CanOpenEngineInFlight(parameters);
        }
        /// <summary>
        /// Closes and requeues an engine the backend will not open in flight, leaving its pipeline
        /// position empty.
        /// </summary>
        private void DeferColdEngine(ref EngineEntry engine)
        {
            if (engine == null || CanOpenInFlight(engine.Sky.Params)) return;
            var sky = engine.Sky;
            _backend.CloseEngine(sky.EngineKey);
            _engines.Remove(sky.EngineKey);
            _queue.Add(sky);
            Trace?.Invoke("engine-deferred reason=program-key-not-prewarmed input=" + sky.EngineKey);
            engine = null;
        }
        /// <summary>
        /// Moves the sky from the queue into _engines, stamped as wanted by the current plan, then
        /// asks the backend to open it.
        /// </summary>
        private EngineEntry OpenNextEngine(int index)
        {
            var sky=_queue[index]; _queue.RemoveAt(index);
            var entry=new EngineEntry(sky){LastWanted=_enterN};
            _engines[sky.EngineKey]=entry;
            _backend.OpenEngine(sky.EngineKey,sky.LookKey,sky.Params);
            return entry;
        }
        /// <summary>
        /// A failed current-sector engine fails initial preparation, and any other failed engine
        /// joins the optional failure set, which keeps it out of the queue. The failure reason is
        /// read before the engine is closed. Pending slots waiting on the engine are recorded as
        /// start failures and reported to the policy as failed.
        /// </summary>
        private void FailEngine(EngineEntry engine)
        {
            if(IsCurrentEngine(engine.Sky.EngineKey)) _initialPreparationFailed=true;
            else _failedOptionalEngines.Add(engine.Sky.EngineKey);
            Stats.EngineFailures++;
            var key=engine.Sky.EngineKey;
            var reason=EngineFailureReason(key);
            _backend.CloseEngine(key);
            _engines.Remove(key);
            _compiling=null; _prewarmLeft=-1;
            var now=_now();
            for(var i=0;i<_slots.Length;i++)
            {
                ref var slot=ref _slots[i];
                if(slot.Pending && slot.Sky!=null && slot.Sky.EngineKey==key)
                {
                    var generation=slot.Generation;
                    Record(i,in slot,SkyBuildOutcome.StartFailed,now,reason);
                    slot=default;
                    _policy?.BuildFinished(i,generation,false);
                }
            }
            Trace?.Invoke("engine-failed look="+engine.Sky.LookKey+" reason="+reason);
        }
        private bool IsCurrentEngine(string key)
        {
            // Compares the key with the engine of the sky resolved for the current sector.
            return _policy!=null && _resolver.TryResolve(_policy.Current.Sector,out var sky) && sky!=null && sky.EngineKey==key;
        }
        private bool CurrentEngineFailed()
        {
            // True only when the current sector's engine is in the optional failure set, which can
            // happen when it failed while another sector was current.
            if(_failedOptionalEngines.Count==0 || _policy==null || !_resolver.TryResolve(_policy.Current.Sector,out var sky) || sky==null) return false;
            return _failedOptionalEngines.Contains(sky.EngineKey);
        }
        /// <summary>
        /// Starts a pending slot's job once its engine is ready, then advances the job one step per
        /// call, returning true while a job runs or has just ended. The time slice is 75% of the
        /// frame budget for sizes up to 1024 and 90% otherwise; for example, 8 ms gives 6 ms or 7.2
        /// ms.
        /// </summary>
        private bool StepSlot(int cell, bool serialDemoEntry = false, bool requireWritable = false)
        {
            ref var slot=ref _slots[cell];
            if(slot.Pending)
            {
                if(slot.Sky==null || !_engines.TryGetValue(slot.Sky.EngineKey,out var entry) || !entry.Ready) return false;
                // Both flags make the slot wait until the backend allows the cell to be replaced.
                if(serialDemoEntry && _backend is ISkyResidentBuildBackend resident && !resident.CanReplaceCell(cell)) return false;
                if (requireWritable && _backend is ISkyResidentBuildBackend writableResident && !writableResident.CanReplaceCell(cell)) return false;
                var compact=_settings.Size<=1024;
                var now=_now();
                slot.Job=_backend.StartJob(slot.Sky.EngineKey,cell,slot.Generation,
                    (compact ? 0.75 : 0.9)*_frameBudgetMs,compact ? 0.75 : 0);
                slot.Pending=false; slot.Started=true; slot.StartedAt=now;
                slot.FirstOfEngine=_builtOnce.Add(slot.Sky.EngineKey);
                // A non-positive job id means the start failed, so the slot is recorded, cleared
                // and reported to the policy.
                if(slot.Job<=0)
                {
                    if(_policy?.Current.Sector==slot.Sector) _initialPreparationFailed=true;
                    var failedGeneration=slot.Generation;
                    Record(cell,in slot,SkyBuildOutcome.StartFailed,now,JobFailureReason(slot.Job));
                    slot=default;
                    _policy?.BuildFinished(cell,failedGeneration,false);
                    return false;
                }
                Stats.JobsStarted++;
                Trace?.Invoke("build-start sector="+slot.Sector+" cell="+cell+" generation="+slot.Generation);
                // Content is invalidated only once a job really starts, so a failed start leaves
                // the old content usable.
                _contentValid[cell]=false;
            }
            if(slot.Job<=0) return false;
            var state=_backend.StepJob(slot.Job);
            // With serial demo entry, newly confirmed packets bump the progress version.
            if(serialDemoEntry && _backend is ISkyNeighbourBackend neighbour)
            {
                var packets=neighbour.ConfirmedPackets(slot.Job);
                if(packets>slot.ConfirmedPackets) { DemoProgressVersion++; slot.ConfirmedPackets = packets; }
            }
            if(state==SkyJobState.Running) return true;
            var ready=state==SkyJobState.Ready;
            // A failed job for the current sector fails initial preparation.
            if(!ready && _policy?.Current.Sector==slot.Sector) _initialPreparationFailed=true;
            var end=_now();
            if(ready)
            {
                if (serialDemoEntry) DemoProgressVersion++;
                _backend.GenerateMips(cell);
                // The key is stored only for a ready job. A failed job leaves the cell invalid,
                // because validity was cleared when the job started.
                _content[cell]=KeyOf(slot.Sky);
                _contentValid[cell]=true;
            }
            var reason=ready ? null : JobFailureReason(slot.Job);
            _backend.FinishJob(slot.Job);
            var generation=slot.Generation;
            Record(cell,in slot,ready ? SkyBuildOutcome.Ready : SkyBuildOutcome.Failed,end,reason);
            slot=default;
            _policy?.BuildFinished(cell,generation,ready);
            return true;
        }
        /// <summary>
        /// Closes the least recently wanted open engine until open plus queued engines fit
        /// MaxOpenEngines or no candidate is left, skipping wanted, compiling, look-ahead and
        /// slot-used engines. Example: 7 open and 3 queued makes 10, so up to two idle engines are
        /// closed.
        /// </summary>
        private void EnforceLimit()
        {
            while(_engines.Count+_queue.Count>MaxOpenEngines)
            {
                string victim=null;
                var oldest=int.MaxValue;
                foreach(var pair in _engines)
                {
                    if(_want.Contains(pair.Key) || pair.Value==_compiling || pair.Value==_compileAhead || SlotUses(pair.Key)) continue;
                    if(pair.Value.LastWanted<oldest){victim=pair.Key;oldest=pair.Value.LastWanted;}
                }
                if(victim==null) break;
                _backend.CloseEngine(victim);
                _engines.Remove(victim);
            }
        }
        private bool SlotUses(string key)
        {
            // A slot uses a key only while it is pending or running.
            for(var i=0;i<_slots.Length;i++)
            {
                var slot=_slots[i];
                if((slot.Pending || slot.Job>0) && slot.Sky!=null && slot.Sky.EngineKey==key) return true;
            }
            return false;
        }
        /// <summary>
        /// Only running jobs are cancelled at the backend and recorded. A slot that is merely
        /// pending is cleared without a record.
        /// </summary>
        private void CancelSlot(int cell)
        {
            ref var slot=ref _slots[cell];
            if(slot.Job>0)
            {
                _backend.CancelJob(slot.Job);
                Record(cell,in slot,SkyBuildOutcome.Cancelled,_now());
            }
            slot=default;
        }
        private void DropJobs()
        {
            for(var i=0;i<_slots.Length;i++) CancelSlot(i);
        }
        /// <summary>
        /// Closes every open engine from a copied list of keys, then empties the queue and the
        /// compile pipeline.
        /// </summary>
        private void CloseAllEngines()
        {
            _closing.Clear();
            foreach(var key in _engines.Keys) _closing.Add(key);
            foreach(var key in _closing) _backend.CloseEngine(key);
            _closing.Clear();
            _engines.Clear(); _queue.Clear(); _compiling=null; _compileAhead=null; _prewarmLeft=-1;
        }
        private void InvalidateCells()
        {
            Array.Clear(_contentValid,0,_contentValid.Length);
        }
        /// <summary>
        /// Content identity is the sky hash, the generator version, and the store's cell size and
        /// format. A change in any of them means the cell must be rebuilt.
        /// </summary>
        private SkyPreparedKey KeyOf(SkyResolvedSky sky)
        {
            return new SkyPreparedKey(sky.Hash,sky.GeneratorVersion,_settings.Size,_settings.Format);
        }
        /// <summary>
        /// Returns null when nothing listens to Trace, which skips the backend diagnostics. An
        /// exception from diagnostics becomes a reason naming the exception type.
        /// </summary>
        private string JobFailureReason(int job)
        {
            if(Trace==null) return null;
            if(_backend is not ISkyBuildFailureDiagnostics diagnostics) return ReasonUnavailable;
            try { return OneLineReason(diagnostics.JobFailureReason(job)); }
            catch(Exception ex) { return "diagnostics-failed:"+ex.GetType().Name; }
        }
        private string EngineFailureReason(string engineKey)
        {
            if(Trace==null) return null;
            if(_backend is not ISkyBuildFailureDiagnostics diagnostics) return ReasonUnavailable;
            try { return OneLineReason(diagnostics.EngineFailureReason(engineKey)); }
            catch(Exception ex) { return "diagnostics-failed:"+ex.GetType().Name; }
        }
        /// <summary>
        /// Collapses each run of control characters into one space, then trims. Example: "bad\r\n
        /// input" becomes "bad   input". A blank result becomes the unavailable reason.
        /// </summary>
        private static string OneLineReason(string reason)
        {
            if(string.IsNullOrWhiteSpace(reason)) return ReasonUnavailable;
            var builder=new StringBuilder(reason.Length);
            var inControl=false;
            foreach(var ch in reason)
            {
                if(!char.IsControl(ch)) { builder.Append(ch); inControl=false; }
                else if(!inControl) { builder.Append(' '); inControl=true; }
            }
            var line=builder.ToString().Trim();
            return line.Length!=0 ? line : ReasonUnavailable;
        }
        /// <summary>
        /// Engine wait runs from the command to the job start, or to the end if the job never
        /// started; build time is zero when nothing started. Example: command at 10.0, start at
        /// 10.4 and end at 11.0 give an engine wait of 0.4 and a build of 0.6.
        /// </summary>
        private void Record(int cell,in Slot s,SkyBuildOutcome outcome,double end,string reason=null)
        {
            var failed=outcome==SkyBuildOutcome.Failed || outcome==SkyBuildOutcome.StartFailed;
            Trace?.Invoke("build-end sector="+s.Sector+" cell="+cell+" outcome="+outcome+" cellWait="+s.CellWait
                +" engineWait="+((s.Started?s.StartedAt:end)-s.CommandAt)+" build="+(s.Started?end-s.StartedAt:0d)
                +(failed?" reason="+(reason??ReasonUnavailable):""));
            Stats.Add(new SkyBuildRecord{Cell=cell,Sector=s.Sector,Generation=s.Generation,Outcome=outcome,
                FirstOfEngine=s.FirstOfEngine,CellWaitSec=s.CellWait,
                EngineWaitSec=(s.Started?s.StartedAt:end)-s.CommandAt,BuildSec=s.Started?end-s.StartedAt:0d});
        }
        /// <summary>
        /// Ready turns true once prewarm finishes. LastWanted holds the ApplyPlan count from when
        /// the engine was last needed, and EnforceLimit uses it for eviction.
        /// </summary>
        private sealed class EngineEntry
        {
            public readonly SkyResolvedSky Sky;
            public bool Ready;
            public int LastWanted;
            public EngineEntry(SkyResolvedSky sky){Sky=sky;}
        }
        /// <summary>
        /// Per-cell build state: Pending waits for an engine, Job &gt; 0 is running, and the
        /// default value means idle. Times are in the clock's seconds.
        /// </summary>
        private struct Slot
        {
            public SkyResolvedSky Sky;
            public int Sector,Generation,Job;
            public int ConfirmedPackets;
            public bool Pending,Started,FirstOfEngine;
            public double CommandAt,StartedAt,CellWait;
        }
    }
}
