/*
 * Keeps a SkyPreparedStore in step with a SkyV7RecipeStore. Each Synchronize call captures the
 * inputs for the current sector and its gate destinations, enables the store, and reports entry,
 * arrival and input revisions. It then reconciles the requested holds and the selected gate. Holds
 * go to the store as SkyCellHold flags, or, when a preparation sector is given, as per-cell tokens
 * this driver owns. Tick forwards frame timing to the store, and a session change in the recipe
 * store revokes the driver's tokens. Stop resets all driver state so the next Synchronize starts
 * as a fresh entry.
 */
using System;
using System.Collections.Generic;
using ALRALOR.Shared.Sky.V7.Identity;
using ALRALOR.Shared.Sky.V7.Runtime;
using ALRALOR.Shared.Sky.V7.Cells;
using ALRALOR.Shared.Sky.V7.Contracts;
using System.Linq;

namespace ALRALOR.Shared.Sky.V7.Delivery
{
    /// <summary>
    /// Game-side sky backend of the V7 cell pipeline.
    /// </summary>
    public sealed class SkyRuntimeDriver : IDisposable
    {
        private readonly SkyV7RecipeStore source;
        /// <summary>
        /// Per-sector inputs that the store's resolver reads; Capture rebuilds them on every
        /// Synchronize.
        /// </summary>
        private readonly ClientInputs inputs = new ClientInputs();
        private readonly Func<double> now;
        private readonly Action<string> log;
        /// <summary>
        /// True when the backend implements ISkyInitialEntryBurstBackend; with such a backend the
        /// confirmation hold is dropped by flag rather than by token.
        /// </summary>
        private readonly bool webGlFlightBackend;
        /// <summary>
        /// Session generation last adopted from the source; a different value revokes the tokens
        /// and resets the revision.
        /// </summary>
        private string session;
        /// <summary>
        /// Compared by reference, so a new topology object for the same sector still counts as a
        /// change.
        /// </summary>
        private SectorTopology observedTopology;
        /// <summary>
        /// -1 guarantees that the first revision comparison differs and InputsChanged fires.
        /// </summary>
        private int revision = -1;
        /// <summary>
        /// Gate currently selected in the store, or -1 for none.
        /// </summary>
        private int selected = -1;
        private bool disposed;
        private bool measurementRequestLogged;
        /// <summary>
        /// now() value at which the next progress trace is due; starting at 0 makes the first Tick
        /// with a logger trace.
        /// </summary>
        private double nextProgress;

        /// <summary>
        /// Tokens for cell holds owned by this driver; default means no hold is held.
        /// </summary>
        private SkyCellHoldToken windowHold;
        private SkyCellHoldToken confirmationHold;
        private SkyCellHoldToken passHold;

        public SkyPreparedStore Prepared { get; }

        public bool IsConfirmedReady(int sector)
        {
            // Ready only when the store has a ready slot for the sector and the source's recipe
            // status confirms that slot's content key.
            if (!Prepared.TryGetReady(sector, out var slot)) return false;
            var key = Prepared.ContentOf(slot);
            return key.HasValue && source.Resolve(sector).Confirms(key.Value);
        }

        public SkyRuntimeDriver(
            SkyV7RecipeStore source,
            ISkyBuildBackend backend,
            SkyStoreSettings settings,
            Func<double> now,
            Action<string> log = null)
        {
            this.source = source ?? throw new ArgumentNullException(nameof(source));
            this.now = now;
            this.log = log;
            webGlFlightBackend = backend is ISkyInitialEntryBurstBackend;
            Prepared = new SkyPreparedStore(backend, new SkyRecipeResolver(inputs), settings, now);
            Prepared.Trace += Trace;
            source.Changed += OnSourceChanged;
        }

        public bool Synchronize(
            SectorTopology topology,
            int selectedGate = -1,
            SkyCellHold holds = SkyCellHold.None,
            int preparationSector = -1,
            bool prepareDemo = false)
        {
            // Returns false without touching the store when disposed, when no session exists, when
            // the topology is for another sector, or when the sector's recipe is not Confirmed.
            if (disposed || source.SessionGeneration == null || source.SectorId != topology.Sector ||
                source.Resolve(topology.Sector).State != SkyV7RecipeState.Confirmed)
                return false;
            if (!measurementRequestLogged)
            {
                measurementRequestLogged = true;
                Trace($"first-sky-request sector={topology.Sector}");
            }
            // A new session invalidates the tokens taken under the old one, and revision -1 forces
            // InputsChanged further down.
            if (session != source.SessionGeneration)
            {
                RevokeNetworkHolds();
                revision = -1;
                session = source.SessionGeneration;
            }

            inputs.Capture(source, topology, prepareDemo);
            // The unsupported trace is written only if the store was Disabled before this Enable.
            // A store reporting ContextLost still goes on.
            bool stoppedBeforePrepare = Prepared.State == SkyStoreState.Disabled;
            var prepared = Prepared.Enable();
            if (prepared != SkyStoreState.Enabled && Prepared.State != SkyStoreState.ContextLost)
            {
                if (stoppedBeforePrepare) Trace("not-supported; no sky job started");
                return false;
            }

            // No policy means no sector has been entered yet, so this call performs the entry.
            bool entry = Prepared.Policy == null;
            int arrivedFrom = -1;
            if (entry)
            {
                session = source.SessionGeneration;
                Prepared.EnterSector(topology);
                Trace($"entry sector={topology.Sector}");
            }
            else
            {
                var currentPolicy = Prepared.Policy;
                // Sector changed: arrivedFrom lets SyncWindowHold keep the window hold on the
                // sector just left, and resetting selected forces the gate to be reselected.
                if (currentPolicy != null && currentPolicy.Current.Sector != topology.Sector)
                {
                    arrivedFrom = currentPolicy.Current.Sector;
                    Prepared.Arrive(topology);
                    selected = -1;
                    Trace($"arrival sector={topology.Sector}");
                }
                else if (!ReferenceEquals(observedTopology, topology))
                {
                    // Same sector but a new topology object: when a window hold is requested, its
                    // token is re-synced before Arrive; arrivedFrom is still -1 on this path.
                    if (preparationSector >= 0 && holds.HasFlag(SkyCellHold.Window))
                        SyncWindowHold(required: true, arrivedFrom);
                    Prepared.Arrive(topology);
                }
            }
            observedTopology = topology;
            // ConfigureDemo reports whether the demo set changed, which also triggers
            // InputsChanged.
            bool configChanged = Prepared.ConfigureDemo(prepareDemo ? source.DemoSectors : Array.Empty<int>());
            if (revision != source.Revision || configChanged)
            {
                revision = source.Revision;
                Prepared.InputsChanged();
                Trace($"inputs sector={source.SectorId} revision={revision}");
            }

            // A preparation sector switches holds to per-cell tokens; otherwise holds are passed
            // as flags.
            if (preparationSector >= 0)
            {
                SynchronizeCellHolds(topology, selectedGate, holds, preparationSector, entry, arrivedFrom);
            }
            else
            {
                var activeHolds = Prepared.Policy.Hold;
                // Example: active Window|Confirmation and requested Window|AwaitingPass gives
                // requested AwaitingPass here and released Confirmation below.
                var requested = holds & ~activeHolds;
                if (requested != SkyCellHold.None)
                {
                    Prepared.Hold(requested);
                    Trace($"gate-preparation/hold={requested} destination={Prepared.Policy.Destination.Sector} ready={Prepared.TryGetReady(SkyCellRole.Destination, out _)}");
                }
                // Only a neighbouring gate can be selected; entry forces the selection to be
                // reapplied even when it is unchanged.
                int wanted = topology.HasNeighbor(selectedGate) ? selectedGate : -1;
                if (selected != wanted || entry)
                {
                    selected = wanted;
                    if (wanted > 0) Prepared.SelectGate(wanted);
                    else Prepared.ClearSelection();
                    Trace($"selection={wanted}");
                }
                // Flags no longer requested are released only after the selection has been
                // applied.
                var released = activeHolds & ~holds;
                if (released != SkyCellHold.None) Prepared.Release(released);
            }

            return true;
        }

        private void SynchronizeCellHolds(
            SectorTopology topology,
            int selectedGate,
            SkyCellHold holds,
            int preparationSector,
            bool entry,
            int arrivedFrom)
        {
            var policy = Prepared.Policy;

            SyncWindowHold(holds.HasFlag(SkyCellHold.Window), arrivedFrom);

            // With more than two cells and an active pass hold, the hold stays on its own sector;
            // otherwise it follows the destination.
            int passSector = policy.Cells.Count > 2 && policy.IsHoldActive(passHold)
                ? passHold.Sector
                : policy.Destination.Sector;
            SyncHold(ref passHold, holds.HasFlag(SkyCellHold.AwaitingPass), passSector,
                SkyCellHold.AwaitingPass);

            int selectedRoute = topology.HasNeighbor(selectedGate) ? selectedGate : -1;
            int preparedRoute = topology.HasNeighbor(preparationSector) ? preparationSector : -1;
            // Example: selectedGate 5 and preparationSector 7, both neighbours, give routeSector
            // 5, so desired is false and the confirmation hold is dropped.
            int routeSector = selectedRoute > 0 ? selectedRoute : preparedRoute;
            bool desired = holds.HasFlag(SkyCellHold.Confirmation) && preparedRoute > 0 && preparedRoute == routeSector;
            // The confirmation token is dropped when it is unwanted, sits on another sector, or is
            // no longer active in the policy.
            if (!desired || confirmationHold.Sector != preparedRoute || !policy.IsHoldActive(confirmationHold))
            {
                if (webGlFlightBackend) Prepared.Release(SkyCellHold.Confirmation);
                else Prepared.ReleaseCellHold(confirmationHold);
                confirmationHold = default;
            }
            // Reselects when the route changes, on entry, or when the policy's desired destination
            // has drifted from the route.
            if (selected != routeSector || entry || (routeSector > 0 && policy.DesiredDestination != routeSector))
            {
                selected = routeSector;
                if (routeSector > 0) Prepared.SelectGate(routeSector);
                else Prepared.ClearSelection();
                Trace($"selection={routeSector}");
            }
            // The confirmation hold is taken again only after the gate selection has been updated.
            SyncHold(ref confirmationHold, desired, preparedRoute, SkyCellHold.Confirmation);
        }

        private void SyncWindowHold(bool required, int arrivedFrom)
        {
            var policy = Prepared.Policy;
            int sector = policy.Destination.Sector;
            // With two or fewer cells the window hold always targets the destination; with more,
            // it prefers the sector arrived from, then the sector of a still-active window hold.
            if (policy.Cells.Count > 2)
            {
                if (arrivedFrom > 0) sector = arrivedFrom;
                else if (policy.IsHoldActive(windowHold)) sector = windowHold.Sector;
            }
            SyncHold(ref windowHold, required, sector, SkyCellHold.Window);
        }

        private void SyncHold(ref SkyCellHoldToken token, bool required, int sector, SkyCellHold reason)
        {
            var policy = Prepared.Policy;
            // An active token already on the right sector is kept, which avoids a release and
            // re-hold on every call.
            if (required && token.Sector == sector && policy.IsHoldActive(token)) return;
            Prepared.ReleaseCellHold(token);
            token = default;
            if (!required) return;
            // The first cell on the sector gets the hold. If no cell matches, the token stays
            // default and nothing is held.
            foreach (var cell in policy.Cells)
                if (cell.Sector == sector)
                {
                    token = Prepared.HoldCell(cell.Index, cell.Sector, cell.Generation, reason);
                    Trace($"gate-preparation/cell-hold={reason} cell={cell.Index} sector={cell.Sector} generation={cell.Generation}");
                    return;
                }
        }

        public void Tick(
            int frameId,
            float frameMs,
            double? gpuBudgetMs = null,
            bool initialWorldEntryHeld = false,
            bool serialDemoEntry = false,
            bool fleetCovered = false)
        {
            // Before the first entry there is no policy, so ticks are ignored.
            if (disposed || Prepared.Policy == null) return;
            Prepared.Tick(frameId, frameMs, gpuBudgetMs, initialWorldEntryHeld, serialDemoEntry, fleetCovered);
            // Progress is traced at most once per second of now() time, and only when a logger is
            // set.
            if (log != null && now() >= nextProgress)
            {
                nextProgress = now() + 1.0;
                Trace($"progress destination={Prepared.Policy.Destination.Sector} fraction={Prepared.DestinationProgress} state={Prepared.State} resources={Prepared.TotalResources().Count}");
            }
        }

        private void OnSourceChanged()
        {
            // Demo sectors that the source has dropped are cleared from the store at once, rather
            // than waiting for the next Synchronize.
            if (Prepared.DemoSectors.Count > 0 && source.DemoSectors.Count == 0)
            {
                Prepared.ConfigureDemo(Array.Empty<int>());
                Prepared.InputsChanged();
            }
            // The tokens are revoked when the session disappears or differs from the one
            // Synchronize adopted.
            if (source.SessionGeneration == null ||
                (session != null && source.SessionGeneration != session))
                RevokeNetworkHolds();
        }

        private void RevokeNetworkHolds()
        {
            Prepared.ReleaseCellHold(windowHold);
            Prepared.ReleaseCellHold(confirmationHold);
            Prepared.ReleaseCellHold(passHold);
            windowHold = confirmationHold = passHold = default;
            // Clearing the topology makes the next Synchronize treat the same topology object as
            // new.
            observedTopology = null;
            selected = -1;
        }

        public void Stop()
        {
            // All fields return to their constructor values, so the next Synchronize performs a
            // fresh entry and repeats the first-request trace.
            Prepared.Disable();
            inputs.Values.Clear();
            session = null;
            observedTopology = null;
            selected = -1;
            windowHold = confirmationHold = passHold = default;
            revision = -1;
            nextProgress = 0;
            measurementRequestLogged = false;
            Trace($"released resources={Prepared.TotalResources().Count}");
        }

        public void Dispose()
        {
            // Repeated calls do nothing; Stop runs before both handlers are detached.
            if (disposed) return;
            Stop();
            source.Changed -= OnSourceChanged;
            Prepared.Trace -= Trace;
            disposed = true;
        }

        /// <summary>
        /// Every line carries now() in seconds with three decimals, formatted with the invariant
        /// culture.
        /// </summary>
        private void Trace(string message) =>
            log?.Invoke($"[SkyV7] t={now().ToString("F3", System.Globalization.CultureInfo.InvariantCulture)} {message}");

        private sealed class ClientInputs : ISkyInputSource
        {
            /// <summary>
            /// Sector to input and its hash, as served to the store's resolver.
            /// </summary>
            internal readonly Dictionary<int, (SkyV7Input Input, SkyV7InputHash Hash)> Values = new();

            public bool TryGetInput(int sector, out SkyV7Input input, out SkyV7InputHash hash)
            {
                var found = Values.TryGetValue(sector, out var value);
                input = found ? value.Input : null;
                // When the sector is not found, hash is the default value.
                hash = value.Hash;
                return found;
            }

            internal void Capture(SkyV7RecipeStore source, SectorTopology topology, bool prepareDemo)
            {
                // Starts empty each time, so sectors that are no longer neighbours drop out.
                Values.Clear();
                Add(source, topology.Sector);
                // Order: current sector, then gate destinations by distance, then demo sectors
                // whose status carries both an input and a binding.
                foreach (var gate in topology.GatesByDistance) Add(source, gate.DestinationSector);
                if (prepareDemo)
                    foreach (int sector in source.DemoSectors)
                    {
                        var status = source.ResolveDemo(sector);
                        if (status.Input is not null && status.Binding is not null)
                            Values[sector] = (status.Input, status.Binding.InputHash);
                    }
            }

            private void Add(SkyV7RecipeStore source, int sector)
            {
                // Sectors without an input, or with a null input, are left out.
                if (source.TryGetInput(sector, out var input, out var hash) && input is not null)
                    Values[sector] = (input, hash);
            }
        }
    }

}
