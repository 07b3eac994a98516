/*
 * Schedules sky preparation for the confirmed current sector and its gate neighbours into a fixed
 * pool of executor cells, with at most one work item in flight. Synchronize copies the store's
 * context, revision, topology and selection into per-sector targets. Tick, called once per frame,
 * finishes any pending retirement, picks a candidate and a cell, and passes the executor's step to
 * ApplyStep, which marks the cell ready or records a refusal. Two other target lists can take
 * priority over ordinary neighbour order: a single Fleet preparation target tied to an operation
 * id, and a WebGL-only four-sector covered entry set. Ready cells are found by sector plus
 * prepared key, and hold tokens keep them from being reassigned. Retirement takes two steps:
 * BeginRetire only sets a flag, and Tick frees the cell once the executor accepts the retirement.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ALRALOR.Shared.Sky.V7.Cells;
using ALRALOR.Shared.Sky.V7.Contracts;
using ALRALOR.Shared.Sky.V7.Runtime;

namespace ALRALOR.Shared.Sky.V7.Delivery
{
    using Math = System.Math;
    // Main-thread ownership: eligible neighbour ordering, current/selected
    // priority, bounded probe, completion marking and replacement.
    public sealed class SkyNeighbourRuntime
    {
        readonly SkyClientPlatform platform;
        readonly SkyV7RecipeStore source;
        readonly ISkyNeighbourExecutor executor;
        readonly SkyStoreSettings settings;
        readonly Func<double> now;
        readonly Action<string> log;
        readonly SkyRecipeResolver resolver;
        /// <summary>
        /// Outstanding hold tokens. FindAvailable skips any cell with a hold, so a held ready cell
        /// is never reassigned.
        /// </summary>
        readonly List<SkyCellHoldToken> holds = new List<SkyCellHoldToken>();
        /// <summary>
        /// After Synchronize, index 0 is the confirmed current sector and the rest follow
        /// GatesByDistance. Tick and CanBoostCurrentWork read targets[0] as the current sector.
        /// </summary>
        readonly List<Target> targets = new List<Target>();
        /// <summary>
        /// Entry window authorized by ConfigureCoveredEntrySet. It holds four distinct sectors, the
        /// first being the current one, and is honoured only while coveredRevision equals the store
        /// revision.
        /// </summary>
        readonly List<Target> coveredTargets = new List<Target>();
        /// <summary>
        /// One slot per executor cell. Tick only ever grows this array, when CellCapacity rises.
        /// </summary>
        Slot[] slots;
        /// <summary>
        /// -1 means no covered set is authorized.
        /// </summary>
        int coveredRevision = -1;
        /// <summary>
        /// Holds at most one target, and only while fleetOperation is non-zero. Reserve adds it and
        /// End clears both, so code that has matched a non-zero operation may index
        /// fleetTargets[0].
        /// </summary>
        readonly List<Target> fleetTargets = new List<Target>(1);
        long fleetOperation = 0;
        /// <summary>
        /// fleetSourceHold pins the current sector's ready cell taken at reservation; fleetHold
        /// pins the Fleet destination's ready cell once HoldFleetReady succeeds.
        /// </summary>
        SkyCellHoldToken fleetHold, fleetSourceHold;
        /// <summary>
        /// fleetCommitted is set by ConfirmFleetPreparation. fleetPaused blocks CanBoostFleetWork
        /// and so stops Tick from advancing Fleet work.
        /// </summary>
        bool fleetCommitted = false, fleetPaused = false;
        /// <summary>
        /// context, revision and selected are snapshots from the last Synchronize; -1 means no
        /// snapshot.
        /// </summary>
        int context = -1;
        int revision = -1;
        int selected = -1;
        /// <summary>
        /// Incremented for each assignment, so two uses of the same cell carry different
        /// generations and IsReadyCell and ApplyStep can reject the older identity.
        /// </summary>
        int generation = 0;
        long nextHold = 0;
        /// <summary>
        /// Tick ignores any frame id not greater than this.
        /// </summary>
        int lastFrame = -1;
        /// <summary>
        /// The single in-flight work item; its slot has Work set but Ready false.
        /// </summary>
        SkyNeighbourWork? active;
        SectorTopology topology;
        string session;
        /// <summary>
        /// Set by BeginRetire and cleared when the executor accepts Retire in Tick. While it is
        /// set, later BeginRetire calls are ignored and no new work is assigned.
        /// </summary>
        bool retiring;
        /// <summary>
        /// Reset on each assignment; a Ready step that arrives before GpuConfirmed is refused.
        /// </summary>
        bool gpuConfirmed = false;
        /// <summary>
        /// Edge flag, so the context-loss cleanup in Tick runs once per loss.
        /// </summary>
        bool resourcesLost = false;
        bool manualGateSelected = false;

        /// <summary>
        /// Returns null, after logging mode OFF, when enabled lacks the flag this platform maps to;
        /// createExecutor is then never called, so callers must handle a null runtime.
        /// </summary>
        public static SkyNeighbourRuntime CreateForPlatform(SkyClientPlatform platform,
            SkyNeighbourPlatforms enabled, SkyV7RecipeStore source,
            Func<ISkyNeighbourExecutor> createExecutor, SkyStoreSettings settings,
            Func<double> now, Action<string> log)
        {
            SkyNeighbourPlatforms selectedPlatform = platform == SkyClientPlatform.Mac ? SkyNeighbourPlatforms.Mac :
                platform == SkyClientPlatform.Windows ? SkyNeighbourPlatforms.Windows :
                platform == SkyClientPlatform.WebGl ? SkyNeighbourPlatforms.WebGl : SkyNeighbourPlatforms.None;
            if ((enabled & selectedPlatform) == 0)
            {
                log("[SkyV7] platform=" + platform + " mode=OFF event=mode-selected");
                return null;
            }
            return new SkyNeighbourRuntime(platform, source, createExecutor(), settings, now, log);
        }

        SkyNeighbourRuntime(SkyClientPlatform platform, SkyV7RecipeStore source,
            ISkyNeighbourExecutor executor, SkyStoreSettings settings, Func<double> now,
            Action<string> log)
        {
            this.platform = platform; this.source = source; this.executor = executor;
            this.settings = settings; this.now = now; this.log = log;
            resolver = new SkyRecipeResolver(source);
            // With no executor the pool is empty, Tick returns at once, and Resolve refuses
            // targets with executor-unavailable.
            slots = new Slot[executor != null ? executor.CellCapacity : 0];
            for (int cell = 0; cell < slots.Length; cell++) slots[cell] = new Slot();
            Trace("mode-selected", " executor=" + (executor == null ? "unavailable" : "available"));
        }

        /// <summary>
        /// Returns false only when the store has no session or its sector differs from the
        /// confirmed topology. Otherwise it records the new state, rebuilds targets when the
        /// topology or context changes, re-resolves every target and decides whether the active
        /// work must retire.
        /// </summary>
        public bool Synchronize(SectorTopology confirmed, int selectedGate = -1,
            bool manualGate = false)
        {
            if (source.SessionGeneration == null || source.SectorId != confirmed.Sector) return false;
            // A selection is kept only if the confirmed topology has that neighbour; otherwise it
            // becomes -1.
            int confirmedSelection = confirmed.HasNeighbor(selectedGate) ? selectedGate : -1;
            bool newContext = context != source.ContextGeneration;
            bool topologyChanged = newContext || !ReferenceEquals(topology, confirmed);
            // Manual mode counts only when there is a confirmed positive selection.
            manualGate &= confirmedSelection > 0;
            bool selectionChanged = selected != confirmedSelection ||
                manualGateSelected != manualGate;
            // Nothing changed, so the targets keep their current resolution.
            if (!topologyChanged && !selectionChanged && revision == source.Revision) return true;
            int previous = topology != null ? topology.Sector : -1;
            bool sameSession = session == source.SessionGeneration;
            // On a session change every hold is released except AwaitingPass holds, which
            // keepPresentation keeps.
            if (!sameSession) ReleaseHolds(true);
            topology = confirmed; session = source.SessionGeneration; context = source.ContextGeneration;
            revision = source.Revision; selected = confirmedSelection;
            manualGateSelected = manualGate;
            // In a new context, Fleet preparation survives only in the same session, for the same
            // destination sector, and when it is committed or its ready cell is still held.
            // Covered burst work retires and the covered set is dropped, because it was authorized
            // for the old context.
            if (newContext)
            {
                // A confirmed Fleet preparation may cover its own replacement context.
                if (!sameSession || fleetTargets.Count == 0 ||
                    ((!fleetCommitted && !IsHoldActive(fleetHold)) ||
                    fleetTargets[0].Sector != confirmed.Sector))
                    EndFleetPreparation(fleetOperation);
                if (active.HasValue && active.Value.CoveredEntryBurst)
                    BeginRetire(active.Value, "entry-context-changed");
                ClearCoveredEntrySet();
            }
            if (topologyChanged)
            {
                // Snapshot of the old targets, so AddTarget can reuse them by sector and keep
                // their FailedKey, CompletedKey and outcome across a topology change within one
                // context.
                Target[] previousTargets = targets.ToArray();
                targets.Clear();
                AddTarget(confirmed.Sector);
                foreach (SkyGate gate in confirmed.GatesByDistance) AddTarget(gate.DestinationSector);
                Trace("topology", " sector=" + confirmed.Sector + " from=" + previous +
                    " neighbours=" + (targets.Count - 1));
                for (int i = 1; i < targets.Count; i++)
                    Trace("eligible", " sector=" + targets[i].Sector);

                void AddTarget(int sector)
                {
                    // A new context never reuses old targets, so every failure and completion
                    // record starts empty.
                    Target old = newContext ? null : Array.Find(previousTargets, other => other.Sector == sector);
                    targets.Add(old ?? new Target(sector));
                }
            }
            if (selectionChanged)
                Trace("selection", " destination=" + selected + " manual=" + manualGateSelected);
            // Every target is re-resolved on each pass past the early return, so a revision change
            // reaches inputs and keys even when the topology is unchanged.
            foreach (Target target in targets) Resolve(target, confirmed.Sector);
            // The resolver keeps only entries whose engine key is still used by an ordinary,
            // covered or Fleet target.
            resolver.Prune(key => targets.Exists(item => item.Sky?.EngineKey == key) ||
                coveredTargets.Exists(item => item.Sky?.EngineKey == key) ||
                fleetTargets.Exists(item => item.Sky?.EngineKey == key));
            // The owner is looked up covered set first, then Fleet, then ordinary targets. Work
            // retires unless the owner is a Fleet target still waiting for input, its sky key
            // still matches, or its input is AwaitingInputs or Unknown. A missing owner also leads
            // to retirement.
            if (active.HasValue)
            {
                SkyNeighbourWork work = active.Value;
                Target coveredOwner = work.CoveredEntryBurst ?
                    coveredTargets.Find(item => item.Sector == work.Sector) : null;
                Target fleetOwner = fleetTargets.Find(item => item.Sector == work.Sector);
                Target owner = coveredOwner ?? fleetOwner ??
                    targets.Find(item => item.Sector == work.Sector);
                if (!(fleetOwner != null && fleetOwner.Sky == null) &&
                    (owner?.Sky == null || Key(owner.Sky) != work.Key) &&
                    (owner == null || owner.Input.State != SkyV7RecipeState.AwaitingInputs) &&
                    (owner == null || owner.Input.State != SkyV7RecipeState.Unknown))
                    BeginRetire(work, "input-or-context-changed");
                // Only the destination selected under the active manual mode
                // overrides current-sector priority; automatic mode never does.
                else if (coveredOwner == null && fleetTargets.Count == 0 && manualGateSelected &&
                    work.Sector != confirmed.Sector && work.Sector != selected &&
                    !holds.Exists(hold => hold.Cell == work.Cell))
                {
                    Target selectedTarget = targets.Find(item => item.Sector == selected);
                    if (selectedTarget != null && selectedTarget.Sky != null)
                    {
                        SkyPreparedKey selectedKey = Key(selectedTarget.Sky);
                        if (selectedTarget.FailedKey != selectedKey && FindReady(selected, selectedKey) < 0)
                            BeginRetire(work, "manual-gate-selection");
                    }
                }
            }
            return true;
        }

        // Fleet owns one selected-neighbour work claim for one verified
        // commitment. It uses the destination input that the entry came from;
        // never the current or selected sector's context.
        public bool ReserveFleetPreparation(long operation, int sector)
        {
            if (operation <= 0 || sector <= 0 || topology == null ||
                context != source.ContextGeneration || executor == null ||
                executor.ResourcesLost || (active.HasValue && active.Value.CoveredEntryBurst))
                return false;
            if (fleetOperation != 0)
                return fleetOperation == operation && fleetTargets[0].Sector == sector;
            if (!TryGetReadyWork(topology.Sector, out SkyNeighbourWork work)) return false;
            fleetOperation = operation;
            fleetSourceHold = AddHold(work, SkyCellHold.Fleet);
            // The target starts with no input or sky; AcceptFleetInput fills them in.
            fleetTargets.Add(new Target(sector));
            return true;
        }

        /// <summary>
        /// Verifies the wire input and derives its sky. The first accepted sky locks the target;
        /// later calls return true only when they derive the same prepared key.
        /// </summary>
        public bool AcceptFleetInput(long operation, SkyV7WireInput wire)
        {
            if (operation == 0 || operation != fleetOperation ||
                context != source.ContextGeneration) return false;
            Target owner = fleetTargets[0];
            if (wire.SectorId != owner.Sector || !SkyV7RecipeStore.TryVerify(wire, out SkyV7Input input) ||
                input == null || wire.Binding == null ||
                !resolver.TryResolve(input, wire.Binding.InputHash, out SkyResolvedSky sky) || sky == null)
                return false;
            if (owner.Sky != null) return Key(owner.Sky) == Key(sky);
            // The verified wire input is stored as a Confirmed status with an empty reason.
            owner.Input = new SkyV7RecipeStatus(wire.SectorId, SkyV7RecipeState.Confirmed,
                string.Empty, wire.Binding, input);
            owner.Sky = sky;
            return true;
        }

        public bool TryGetFleetReady(long operation, out SkyNeighbourWork work)
        {
            work = default;
            // executor?.ResourcesLost != false is true both for a missing executor and for lost
            // resources.
            if (operation == 0 || operation != fleetOperation ||
                context != source.ContextGeneration || executor?.ResourcesLost != false ||
                fleetTargets[0].Sky == null) return false;
            int cell = FindReady(fleetTargets[0].Sector, Key(fleetTargets[0].Sky));
            if (cell < 0) return false;
            work = slots[cell].Work.Value;
            return true;
        }

        // Fleet's entry is a short look-ahead after pass decline, not a player
        // arrival result. Keep its exact completed neighbour alive until the
        // coordinator promotes Normal; otherwise arrival could wait one frame
        // for ordinary work to rebuild the cover it was already told to keep.
        public SkyCellHoldToken HoldFleetReady(long operation)
        {
            // Returns the default token when the Fleet result is not ready. An existing active
            // hold is returned again rather than duplicated.
            if (!TryGetFleetReady(operation, out SkyNeighbourWork work)) return default;
            if (!IsHoldActive(fleetHold)) fleetHold = AddHold(work, SkyCellHold.Fleet);
            return fleetHold;
        }

        public string FleetPreparationFailure(long operation)
        {
            // Null when the operation does not match. While there is no failure the target's
            // Failure is also null, so callers cannot tell these two cases apart.
            if (operation == 0 || operation != fleetOperation) return null;
            if (executor?.ResourcesLost != false) return "graphics-context-lost";
            return fleetTargets[0].Failure;
        }

        public bool CanBoostFleetWork(long operation)
        {
            // Boosting is allowed only while the operation is current, neither paused nor
            // committed, the store context and revision match the snapshot, resources are intact,
            // and the derived Fleet sky has no failure and is not yet resident.
            return operation != 0 && operation == fleetOperation && !fleetPaused &&
                !fleetCommitted &&
                context == source.ContextGeneration && source.Revision == revision &&
                executor?.ResourcesLost == false &&
                fleetTargets[0] is { Sky: not null, Failure: null } &&
                FindReady(fleetTargets[0].Sector, Key(fleetTargets[0].Sky)) < 0;
        }

        // A newly selected Unknown destination must not wait behind a
        // selection whose geometry will be discarded when the server answers.
        public void PauseFleetPreparation(long operation)
        {
            // Fleet work assigned under a boost carries the CoveredEntryBurst flag (see Tick), so
            // only that boosted work for the Fleet sector retires here.
            if (operation == 0 || operation != fleetOperation) return;
            fleetPaused = true;
            if (active.HasValue && active.Value.CoveredEntryBurst &&
                active.Value.Sector == fleetTargets[0].Sector)
                BeginRetire(active.Value, "fleet-preparation-paused");
        }

        public bool IsFleetWorkDrained(long operation)
        {
            // True once any active work, whatever its sector, has finished or retired, or when the
            // operation no longer matches or the executor is missing or lost.
            return operation != fleetOperation || executor?.ResourcesLost != false ||
                !active.HasValue;
        }

        // A target that Fleet has already locked is climate, not stale entry
        // input. Confirmation leaves its exact neighbour owner in place.
        public void ConfirmFleetPreparation(long operation)
        {
            // After this, Tick stops treating Fleet as active once the current sector becomes the
            // Fleet sector, and a new context in the same session keeps the preparation.
            if (operation != 0 && operation == fleetOperation) fleetCommitted = true;
        }

        public void EndFleetPreparation(long operation)
        {
            // Ignores a zero or stale operation, so Stop and Synchronize may call it freely.
            // Active work for the Fleet sector retires only when a Fleet sky was accepted.
            if (operation == 0 || operation != fleetOperation) return;
            if (active.HasValue && active.Value.Sector == fleetTargets[0].Sector &&
                fleetTargets[0].Sky != null)
                BeginRetire(active.Value, "fleet-preparation-ended");
            ReleaseHold(fleetHold); ReleaseHold(fleetSourceHold);
            fleetSourceHold = fleetHold = default;
            fleetCommitted = false; fleetPaused = false;
            fleetTargets.Clear(); fleetOperation = 0;
        }

        // The owner supplies the confirmed, content-only entry window. Neighbour
        // evaluation and work stay here; the coordinator receives only count.
        public bool ConfigureCoveredEntrySet(IReadOnlyList<int> sectors,
            Func<int, SkyV7RecipeStatus> resolve)
        {
            // Any failed precondition or bad entry clears the whole set and returns false, leaving
            // no partial set. WebGL only, exactly four sectors, the current sector first, and
            // enough cells for all four.
            if (platform != SkyClientPlatform.WebGl || topology == null || executor == null ||
                context != source.ContextGeneration || revision != source.Revision ||
                sectors.Count != 4 || sectors[0] != topology.Sector ||
                executor.CellCapacity < sectors.Count)
            { ClearCoveredEntrySet(); return false; }

            if (coveredRevision == revision && coveredTargets.Count == sectors.Count)
            {
                bool unchanged = true;
                // The comparison is order-sensitive: the same sectors in a different order rebuild
                // the set.
                for (int i = 0; i < sectors.Count; i++) unchanged &= coveredTargets[i].Sector == sectors[i];
                if (unchanged) return true;
            }

            var replacement = new List<Target>(sectors.Count);
            foreach (int sector in sectors)
            {
                if (sector <= 0 || replacement.Exists(item => item.Sector == sector))
                { ClearCoveredEntrySet(); return false; }
                // Each entry must be Confirmed with input and binding. The current sector's
                // binding must also equal the store's own view, and the resolver must derive a
                // sky.
                SkyV7RecipeStatus input = resolve(sector);
                if (input.SectorId != sector || input.State != SkyV7RecipeState.Confirmed ||
                    input.Input == null || input.Binding == null ||
                    (sector == topology.Sector && !Equals(source.Resolve(sector).Binding,
                        input.Binding)) ||
                    !resolver.TryResolve(input.Input, input.Binding.InputHash, out SkyResolvedSky sky) ||
                    sky == null)
                { ClearCoveredEntrySet(); return false; }
                // A previous target with the same sector and binding is reused, which keeps its
                // FailedKey and Failure.
                Target target = coveredTargets.Find(old => old.Sector == sector &&
                    Equals(old.Input.Binding, input.Binding)) ?? new Target(sector);
                target.Input = input; target.Sky = sky;
                replacement.Add(target);
            }
            // Retire only work if its exact content is no longer in the new set.
            if (active.HasValue && active.Value.CoveredEntryBurst &&
                !replacement.Exists(item => item.Sector == active.Value.Sector &&
                Key(item.Sky) == active.Value.Key)) BeginRetire(active.Value, "entry-set-changed");
            coveredTargets.Clear(); coveredTargets.AddRange(replacement); coveredRevision = revision;
            Trace("entry-set-authorized", " count=" + coveredTargets.Count);
            return true;
        }

        public void ClearCoveredEntrySet() { coveredTargets.Clear(); coveredRevision = -1; }
        public int CoveredEntryReadyCount
        {
            get
            {
                // 0 when no valid set exists or resources are lost. Example: four covered sectors
                // with three resident keys gives 3.
                if (!HasCoveredEntrySet || executor.ResourcesLost) return 0;
                int count = 0;
                foreach (Target target in coveredTargets) if (FindReady(target.Sector, Key(target.Sky)) >= 0) count++;
                return count;
            }
        }

        public bool TryGetCoveredReadyWork(int sector, out SkyNeighbourWork work)
        {
            work = default;
            if (!HasCoveredEntrySet || executor.ResourcesLost) return false;
            Target target = coveredTargets.Find(item => item.Sector == sector);
            if (target?.Sky == null) return false;
            int cell = FindReady(sector, Key(target.Sky));
            if (cell < 0) return false;
            work = slots[cell].Work.Value;
            return true;
        }

        /// <summary>
        /// The set counts only for the context and revision it was authorized under, so a store
        /// revision change silently disables it.
        /// </summary>
        bool HasCoveredEntrySet => coveredTargets.Count != 0 &&
            context == source.ContextGeneration && coveredRevision == source.Revision &&
            executor.CellCapacity >= coveredTargets.Count;

        // WebGL browser content is single-threaded. If one destination needed
        // by Entry Burst has no resident cell, spend the caller's enlarged
        // browser slice exclusively on that exact work until its callback has
        // consumed its fence and the ready cell is available. At-pass work is
        // never boosted because frame rate governs ordinary one-neighbour work.
        public bool CanBoostCoveredEntrySet()
        {
            // When work is active, boosting continues only for burst work whose sector and key are
            // still in the set. When idle, it is allowed if any member is neither failed nor
            // resident.
            if (!HasCoveredEntrySet || retiring || executor.ResourcesLost) return false;
            if (active.HasValue)
                return active.Value.CoveredEntryBurst && coveredTargets.Exists(item =>
                    item.Sector == active.Value.Sector && Key(item.Sky) == active.Value.Key);
            return coveredTargets.Exists(item => item.FailedKey != Key(item.Sky) &&
                FindReady(item.Sector, Key(item.Sky)) < 0);
        }

        public int SelectedDestination { get { return selected; } }
        public int ActiveCoveredEntryGeneration
        {
            get { return active.HasValue && active.Value.CoveredEntryBurst ?
                active.Value.Generation : -1; }
        }

        void Resolve(Target target, int current)
        {
            // The current sector is read through Resolve and neighbours through ResolveNeighbour.
            // A change in state, reason or binding is traced before it is stored.
            SkyV7RecipeStatus input = target.Sector == current
                ? source.Resolve(target.Sector) : source.ResolveNeighbour(target.Sector);
            if (target.Input == null || target.Input.State != input.State ||
                target.Input.Reason != input.Reason ||
                !Equals(target.Input.Binding, input.Binding))
                Trace("input", " sector=" + target.Sector + " verdict=" + input.State +
                    " reason=" + input.Reason + " catalog=" + input.Binding?.CatalogRevision +
                    " hash=" + input.Binding?.InputHash);
            target.Input = input;
            // Sky is cleared first, so every state handled in the switch leaves the target without
            // a sky and Tick skips it. Unlisted states, Confirmed among them, go on to derivation.
            target.Sky = null;
            switch (input.State)
            {
                case SkyV7RecipeState.Unknown:
                    SetOutcome(target, "waiting", "sector-description");
                    return;
                case SkyV7RecipeState.AwaitingInputs:
                    SetOutcome(target, "waiting", "sector-input");
                    return;
                case SkyV7RecipeState.NoSky:
                    SetOutcome(target, "refused", "no-sky");
                    return;
                case SkyV7RecipeState.NotConfirmed:
                    SetOutcome(target, "refused", input.Reason);
                    return;
            }
            if (!resolver.TryResolve(target.Sector, out SkyResolvedSky sky) || sky == null)
            { SetOutcome(target, "refused", "recipe-derivation"); return; }
            target.Sky = sky;
            SkyPreparedKey key = Key(sky);
            // A key that failed before stays refused with its recorded failure; only a new key is
            // retried.
            if (target.FailedKey == key)
            { SetOutcome(target, "refused", target.Failure); return; }
            if (FindReady(target.Sector, key) >= 0)
            { target.CompletedKey = key; SetOutcome(target, "ready", "resident"); return; }
            if (executor == null)
            { SetOutcome(target, "refused", "executor-unavailable"); return; }
            SetOutcome(target, "waiting", "queue-turn");
        }

        public bool TryGetReady(int sector, out int cell)
        {
            bool found = TryGetReadyWork(sector, out SkyNeighbourWork work);
            cell = found ? work.Cell : -1;
            return found;
        }

        public bool TryGetReadyWork(int sector, out SkyNeighbourWork work)
        {
            work = default;
            // Looks up a ready cell by the store's current binding rather than by a target's
            // cached sky.
            if (topology == null || executor?.ResourcesLost == true) return false;
            // The render loop can advance source.Resolve before the macro
            // consumer turns that same callback into local topology. Use the
            // already confirmed local sector for that bounded transition.
            if (sector != topology.Sector && !topology.HasNeighbor(sector)) return false;
            bool localTransition = sector == source.SectorId;
            // A context mismatch is tolerated only for the store's own sector in the same session.
            if (source.ContextGeneration != context && (!localTransition || session != source.SessionGeneration)) return false;
            SkyV7RecipeStatus input = localTransition
                ? source.Resolve(sector) : source.ResolveNeighbour(sector);
            if (input.State != SkyV7RecipeState.Confirmed || input.Input == null ||
                input.Binding == null) return false;
            // The key uses the binding's InputHash and the input's GeneratorVersion with the
            // current size and format settings.
            int cell = FindReady(sector, new SkyPreparedKey(input.Binding.InputHash,
                input.Input.GeneratorVersion, settings.Size, settings.Format));
            if (cell < 0) return false;
            work = slots[cell].Work.Value;
            return true;
        }

        // Re-resolve identity immediately before exposing a renderer-owned
        // texture. Do not expose a failed cell under a changed key; replacing
        // its skybox is a separate main-thread step.
        public bool IsReadyCell(int cell, int cellGeneration, SkyPreparedKey key)
        {
            // Rejects a reused cell whose generation or key changed, even if it is ready again.
            return executor?.ResourcesLost != true && cell >= 0 && cell < slots.Length &&
                slots[cell].Ready && slots[cell].Work is { } work &&
                work.Generation == cellGeneration && work.Key == key;
        }

        // A transition holds the neighbour eligibility that supplied this
        // renderer handle. No holder may preempt a resident cell.
        public SkyCellHoldToken HoldReadyCell(int cell, int cellGeneration,
            SkyPreparedKey key, SkyCellHold reason)
        {
            // Besides the cell identity check, the store's present view of that cell's sector must
            // resolve to this same cell before a hold is granted.
            if (!IsReadyCell(cell, cellGeneration, key) ||
                !TryGetReadyWork(slots[cell].Work.Value.Sector, out SkyNeighbourWork work) ||
                work.Cell != cell) return default;
            return AddHold(work, reason);
        }

        public SkyCellHoldToken HoldReady(int sector, SkyCellHold reason)
        {
            if (!TryGetReadyWork(sector, out SkyNeighbourWork work))
                return default;
            return AddHold(work, reason);
        }

        SkyCellHoldToken AddHold(SkyNeighbourWork work, SkyCellHold reason)
        {
            // A None reason yields the default token and registers nothing.
            if (reason == SkyCellHold.None) return default;
            var token = new SkyCellHoldToken(work.Cell, work.Sector, work.Generation,
                reason, ++nextHold, this);
            holds.Add(token);
            TraceWork("cell-held", work, " hold=" + reason);
            return token;
        }

        public bool IsHoldActive(SkyCellHoldToken token)
        {
            // A token from another runtime, or one already released, reads as inactive.
            return ReferenceEquals(token.Owner, this) && holds.Contains(token);
        }

        public void ReleaseHold(SkyCellHoldToken token)
        {
            if (!ReferenceEquals(token.Owner, this)) return;
            // Releasing an unregistered token does nothing; the trace appears only if the cell
            // still has work.
            if (holds.Remove(token) && slots[token.Cell].Work is SkyNeighbourWork work)
                TraceWork("hold-released", work, " hold=" + token.Reason);
        }

        public int ActiveCurrentGeneration
        {
            get
            {
                return active.HasValue && active.Value.Sector == topology?.Sector
                    ? active.Value.Generation : -1;
            }
        }

        // Current sector has highest priority. If it is not ready, the same
        // authorized context may borrow this already measured non-draw
        // execution headroom. At-pass confirmed ticks keep using ordinary
        // non-current work, so frame rate has a hard ceiling.
        public bool CanBoostCurrentWork()
        {
            // When the current sector's key is neither failed nor resident, returns true only if
            // active work is burst work for the current sector, or if nothing is active and
            // FindAvailable finds a cell for it.
            if (topology == null || executor == null || context != source.ContextGeneration ||
                revision != source.Revision || retiring || executor.ResourcesLost) return false;
            if (!(targets[0].Sky is { } sky)) return false;
            SkyPreparedKey key = Key(sky);
            if (targets[0].FailedKey != key && FindReady(topology.Sector, key) < 0)
                return active.HasValue ? active.Value.Sector == topology.Sector &&
                    active.Value.CoveredEntryBurst :
                    FindAvailable(topology.Sector, topology.Sector, -1) >= 0;
            return false;
        }

        // Called by the visible-first scheduler after it selects a current
        // frame ahead of browser idle. A new revision or another session
        // cannot accidentally retire the generation it names.
        public void RetireCoveredEntryWork(int boostedGeneration)
        {
            // Compares against the generation the caller boosted, so burst work assigned later
            // under another generation is not retired.
            if (boostedGeneration >= 0 && ActiveCoveredEntryGeneration == boostedGeneration &&
                active.HasValue)
                BeginRetire(active.Value, "entry-cover-release");
        }

        /// <summary>
        /// Per-frame driver. In order it runs the executor frame, handles context loss, picks the
        /// mode, retires conflicting work, completes a pending retirement, selects and assigns a
        /// candidate, then steps the active work.
        /// </summary>
        public void Tick(int frameId, double budgetMs, bool advanceWork = true,
            bool currentOnly = false, bool coveredEntryBurst = false,
            bool coveredFleetBurst = false)
        {
            // Each frame id is processed at most once; repeated or older ids are no-ops.
            if (executor == null || frameId <= lastFrame) return;
            lastFrame = frameId;
            executor.BeginFrame(frameId, budgetMs);
            if (executor.CellCapacity > slots.Length)
            {
                int old = slots.Length; Array.Resize(ref slots, executor.CellCapacity);
                for (int i = old; i < slots.Length; i++) slots[i] = new Slot();
            }
            // On loss, every hold (AwaitingPass included) is released, active work is flagged to
            // retire, and ready cells are freed. Tick then returns on every frame until
            // restoration, so the retirement completes only afterwards.
            if (executor.ResourcesLost)
            {
                if (!resourcesLost)
                {
                    resourcesLost = true; Trace("graphics-context-lost", "");
                    ReleaseHolds();
                    if (active.HasValue) BeginRetire(active.Value, "graphics-context-lost");
                    foreach (Slot slot in slots)
                    {
                        if (!slot.Ready || !slot.Work.HasValue) continue;
                        ReleaseCell(slot.Work.Value, "graphics-context-lost");
                    }
                    foreach (Target target in targets)
                    {
                        target.CompletedKey = null;
                        if (target.Sky != null && target.FailedKey != Key(target.Sky))
                            SetOutcome(target, "waiting", "graphics-context-restored");
                    }
                }
                return;
            }
            if (resourcesLost) { resourcesLost = false; Trace("graphics-context-restored", ""); }
            // EntryBurst covers neighbours only while their revision is current
            // and the regional boost still conceives all four future contexts.
            // After release or receipt expiry, cover yields to ordinary, current
            // first work.
            bool burst = coveredEntryBurst && HasCoveredEntrySet;
            bool fleetActive = fleetTargets.Count != 0 && !coveredEntryBurst &&
                !currentOnly && (!fleetCommitted || topology?.Sector != fleetTargets[0].Sector);
            bool fleetBurst = fleetActive && coveredFleetBurst &&
                CanBoostFleetWork(fleetOperation);
            var evaluating = fleetActive ? fleetTargets : burst ? coveredTargets : targets;
            // At most one retirement starts here: burst work losing its cover, work yielding to
            // Fleet, or non-current work during a current-only or uncovered burst frame.
            if (active.HasValue && active.Value.CoveredEntryBurst && !coveredEntryBurst &&
                !fleetBurst)
                BeginRetire(active.Value, "entry-burst-cover-lost");
            // While Fleet preparation is active, work for any other sector or
            // key yields to it.
            else if (active.HasValue && fleetActive && (active.Value.Sector != fleetTargets[0].Sector ||
                (fleetTargets[0].Sky is { } fleetSky && Key(fleetSky) != active.Value.Key) ||
                (fleetBurst && !active.Value.CoveredEntryBurst)))
                BeginRetire(active.Value, "fleet-preparation-priority");
            else if (active.HasValue && !fleetActive && (currentOnly || coveredEntryBurst) && !burst &&
                active.Value.Sector != topology?.Sector) BeginRetire(active.Value, "entry-current-only");
            if (retiring && active.HasValue)
            {
                SkyNeighbourWork work = active.Value;
                // Until the executor accepts Retire, Tick returns and no new work is assigned.
                if (!executor.Retire(work)) return;
                ReleaseCell(work, "retired"); active = null; retiring = false;
            }
            // Fleet work advances only while boosted. Non-boosted Fleet frames, a missing
            // topology, or a stale context or revision stop after retirement.
            if (!advanceWork || (fleetActive && !fleetBurst) ||
                topology == null || context != source.ContextGeneration ||
                revision != source.Revision) return;
            Target candidate = null; int candidateCell = -1;
            Target currentTarget = targets[0];
            int currentReadyCell = currentTarget.Sky != null
                ? FindReady(topology.Sector, Key(currentTarget.Sky)) : -1;
            foreach (Target target in evaluating)
            {
                // In current-only or burst frames without a valid covered set, only the current
                // sector is considered.
                if (!burst && (currentOnly || coveredEntryBurst) && target.Sector != topology.Sector) continue;
                if (target.Sky == null) continue;
                SkyPreparedKey key = Key(target.Sky);
                if (target.FailedKey == key) continue;
                if (FindReady(target.Sector, key) >= 0)
                { target.CompletedKey = key; if (target.Outcome != "ready") SetOutcome(target, "ready", "resident"); continue; }
                if (active.HasValue && active.Value.Sector == target.Sector) continue;
                // Outside Fleet, a neighbour that was completed under this key but lost its cell
                // is not rebuilt unless it is current or selected.
                if (!fleetActive && target.CompletedKey == key && target.Sector != selected &&
                    target.Sector != topology.Sector)
                { SetOutcome(target, "waiting", "sector-selected-again"); continue; }
                int cell = FindAvailable(target.Sector, topology.Sector, currentReadyCell,
                    burst, fleetActive);
                if (cell < 0) { SetOutcome(target, "waiting", "cell-release-or-selection-change"); continue; }
                // With a zero or negative budget an existing frame-budget reason is kept rather
                // than overwritten.
                if (budgetMs > 0 || target.Reason != "frame-budget") SetOutcome(target, "waiting", "queue-turn");
                // The first viable target wins; in ordinary mode the selected destination replaces
                // a non-current first pick. Example: targets [5 current and ready, 8, 12 selected]
                // picks 8, then 12. Burst mode takes the first viable covered target and stops.
                if (candidate == null || (!burst && candidate.Sector != topology.Sector && target.Sector == selected))
                { candidate = target; candidateCell = cell; if (burst) break; }
            }
            SkyResolvedSky candidateSky = candidate?.Sky;
            if (!active.HasValue && candidateSky != null)
            {
                if (budgetMs <= 0) { SetOutcome(candidate, "waiting", "frame-budget"); return; }
                // Reassigning a ready cell evicts its work, and an ordinary target that was ready
                // goes back to waiting.
                if (slots[candidateCell].Work is SkyNeighbourWork victim)
                {
                    ReleaseCell(victim, "reassigned");
                    Target old = targets.Find(item => item.Sector == victim.Sector);
                    if (old?.Outcome == "ready") SetOutcome(old, "waiting", "sector-selected-again");
                }
                // Work started in a covered burst or a boosted Fleet frame carries the
                // CoveredEntryBurst flag.
                active = new SkyNeighbourWork(candidate.Sector, candidateCell, ++generation,
                    Key(candidateSky), candidateSky, coveredEntryBurst || fleetBurst);
                slots[candidateCell].Work = active; gpuConfirmed = false;
                TraceWork("cell-assigned", active.Value, "");
            }
            if (!active.HasValue) return;
            SkyNeighbourWork current = active.Value;
            // If the active sector is not in the list being evaluated, or its target has no sky,
            // the work is not stepped this frame.
            Target owner = evaluating.Find(item => item.Sector == current.Sector);
            if (owner?.Sky == null) return;
            ApplyStep(current, owner, executor.Step(current, frameId, budgetMs), frameId, budgetMs);
        }

        void ApplyStep(SkyNeighbourWork work, Target target, SkyNeighbourStep step,
            int frameId, double budgetMs)
        {
            // A step whose identity differs in any field from the active work is traced as stale
            // and ignored.
            if (step.Work.Generation != work.Generation || step.Work.Cell != work.Cell ||
                step.Work.Sector != work.Sector || step.Work.Key != work.Key ||
                step.Work.CoveredEntryBurst != work.CoveredEntryBurst)
            { TraceWork("stale-completion", step.Work, ""); return; }
            switch (step.Kind)
            {
                case SkyNeighbourStepKind.AwaitingBudget:
                    SetOutcome(target, "waiting", step.Reason ?? "frame-budget"); break;
                case SkyNeighbourStepKind.AwaitingProgram:
                    SetOutcome(target, "waiting", step.Reason ?? "program-ready"); break;
                case SkyNeighbourStepKind.ColdProgramReady:
                case SkyNeighbourStepKind.WarmProgramReady:
                    TraceWork("program-admitted", work, step.Kind ==
                        SkyNeighbourStepKind.ColdProgramReady ? " program=cold" : " program=warm");
                    SetOutcome(target, "waiting", "job-start"); break;
                case SkyNeighbourStepKind.EngineOpened:
                    TraceWork("engine-opened", work, ""); SetOutcome(target, "waiting", "gpu-confirmation"); break;
                case SkyNeighbourStepKind.AwaitingGpu:
                    SetOutcome(target, "waiting", step.Reason ?? "gpu-confirmation"); break;
                case SkyNeighbourStepKind.GpuConfirmed:
                    // Traced once per work item, because gpuConfirmed is reset at assignment.
                    if (!gpuConfirmed)
                        TraceWork("first-gpu", work, string.Format(CultureInfo.InvariantCulture,
                            " receiptFrame={0} receiptFrameQuotaMs={1}", frameId, budgetMs));
                    gpuConfirmed = true;
                    SetOutcome(target, "waiting", "full-result");
                    break;
                case SkyNeighbourStepKind.Ready:
                    // Ready without a prior GpuConfirmed step is refused rather than exposed.
                    if (!gpuConfirmed) Refuse(target, work, "missing-gpu-confirmation");
                    else
                    {
                        slots[work.Cell].Ready = true; target.CompletedKey = work.Key;
                        active = null; TraceWork("ready", work, "");
                        SetOutcome(target, "ready", "gpu-completed");
                    }
                    break;
                case SkyNeighbourStepKind.Refused:
                    Refuse(target, work, step.Reason ?? "executor-refused"); break;
            }
        }

        /// <summary>
        /// Recording FailedKey makes Tick, Resolve and the boost checks skip this key until the
        /// sector's key changes.
        /// </summary>
        void Refuse(Target target, SkyNeighbourWork work, string reason)
        {
            target.FailedKey = work.Key; target.Failure = reason; SetOutcome(target, "refused", reason);
            BeginRetire(work, reason);
        }

        /// <summary>
        /// Only sets the flag. Tick later retires whatever work is active then, and the work
        /// argument serves only the trace.
        /// </summary>
        void BeginRetire(SkyNeighbourWork work, string reason)
        {
            if (retiring) return;
            retiring = true; TraceWork("retiring", work, " reason=" + reason);
        }

        /// <summary>
        /// Returns the first empty cell at once. Otherwise returns the last ready, unheld cell that
        /// is not protected; cells with work in progress are never chosen. Example: cell 0 ready
        /// for another sector and cell 1 empty returns 1.
        /// </summary>
        int FindAvailable(int sector, int current, int currentCell, bool coveredSet = false,
            bool fleetOnly = false)
        {
            int candidate = -1;
            int capability = Math.Min(slots.Length, executor.CellCapacity);
            for (int cell = 0; cell < capability; cell++)
            {
                if (!slots[cell].Work.HasValue) return cell;
                if (!slots[cell].Ready) continue;
                if (holds.Exists(hold => hold.Cell == cell)) continue;
                SkyNeighbourWork work = slots[cell].Work.Value;
                // In a covered burst, cells already holding a member of the covered set are kept.
                if (coveredSet && coveredTargets.Exists(item => item.Sector == work.Sector &&
                    Key(item.Sky) == work.Key)) continue;
                // Outside Fleet work, the selected neighbour's cell may only be
                // reused for the current or the selected sector.
                if (!fleetOnly && work.Sector == selected && sector != current && sector != selected) continue;
                // A current-sector cell is reusable only while another cell
                // already holds the current key.
                if (work.Sector == current && (currentCell < 0 || currentCell == cell)) continue;
                candidate = cell;
            }
            return candidate;
        }

        /// <summary>
        /// First ready slot that matches both sector and key.
        /// </summary>
        int FindReady(int sector, SkyPreparedKey key)
        {
            for (int i = 0; i < slots.Length; i++)
                if (slots[i].Ready && slots[i].Work is { } work && work.Sector == sector && work.Key == key)
                    return i;
            return -1;
        }

        void ReleaseHolds(bool keepPresentation = false)
        {
            // Iterates backwards because ReleaseHold removes from the list.
            for (int i = holds.Count - 1; i >= 0; i--)
                if (!keepPresentation || holds[i].Reason != SkyCellHold.AwaitingPass)
                    ReleaseHold(holds[i]);
        }

        void ReleaseCell(SkyNeighbourWork work, string reason)
        {
            slots[work.Cell].Ready = false; slots[work.Cell].Work = null;
            TraceWork("cell-released", work, " reason=" + reason);
        }

        public void Stop()
        {
            // Active work is only flagged; its cell is freed when a later Tick completes the
            // retirement, which still runs with no topology.
            EndFleetPreparation(fleetOperation);
            ReleaseHolds();
            if (active.HasValue) BeginRetire(active.Value, "stopped");
            foreach (Slot slot in slots)
                if (slot.Ready && slot.Work.HasValue) ReleaseCell(slot.Work.Value, "stopped");
            topology = null; targets.Clear(); ClearCoveredEntrySet(); session = null;
            selected = revision = context = -1;
            manualGateSelected = false;
        }

        SkyPreparedKey Key(SkyResolvedSky sky)
        {
            // Size and format come from settings, so a settings change alters every key and no
            // existing cell matches.
            return new SkyPreparedKey(sky.Hash, sky.GeneratorVersion,
                settings.Size, settings.Format);
        }

        void SetOutcome(Target target, string outcome, string reason)
        {
            // Repeating the same outcome and reason neither updates nor traces.
            if (target.Outcome == outcome && target.Reason == reason) return;
            target.Outcome = outcome; target.Reason = reason;
            Trace("outcome", " sector=" + target.Sector + " outcome=" + outcome + " reason=" + reason);
        }

        void TraceWork(string name, SkyNeighbourWork work, string description = "")
        {
            Trace(name, " sector=" + work.Sector + " cell=" + work.Cell +
                " generation=" + work.Generation + description +
                (work.CoveredEntryBurst ? " workMode=entry-burst" : ""));
        }

        void Trace(string name, string description)
        {
            log("[SkyV7] t=" + now().ToString("F3", CultureInfo.InvariantCulture) +
                " platform=" + platform + " mode=ON context=" + context +
                " origin=" + (topology?.Sector ?? -1) + " revision=" + revision +
                " destination=" + selected + " event=" + name + description);
        }

        sealed class Target
        {
            /// <summary>
            /// Per-sector state: CompletedKey is the last key seen resident, FailedKey the last
            /// refused key, and Failure its reason.
            /// </summary>
            internal readonly int Sector;
            internal SkyV7RecipeStatus Input;
            internal SkyResolvedSky Sky;
            internal SkyPreparedKey? CompletedKey, FailedKey;
            internal string Failure, Outcome, Reason;
            internal Target(int sector) { Sector = sector; }
        }

        sealed class Slot
        {
            /// <summary>
            /// Work with Ready false marks an assigned cell still in progress; Ready true marks a
            /// resident result.
            /// </summary>
            internal SkyNeighbourWork? Work;
            internal bool Ready;
        }
    }
}
