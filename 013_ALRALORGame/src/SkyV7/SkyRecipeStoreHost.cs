/*
 * Keeps one sky recipe store alive for the whole process, attaches it to each NetworkBootstrap
 * that appears in a loaded scene, and drives one of two sky runtimes. If
 * InitializeNeighbourRuntime yields a neighbour runtime, that runtime is used, with a WebGL
 * presentation path. Otherwise a guarded SkyRuntimeActivation is ticked from LateUpdate.
 * Bootstrap, owner, scene and selection events only set dirty or suspended flags, and the
 * per-frame tick acts on them. The host also tells the launch coordinator when the initial world
 * entry may open, and lets a fleet preparation borrow a 12 ms GPU quota in place of the usual 4
 * ms, ending in a drain fence.
 */
using System;
using System.Collections.Generic;
using ALRALOR.Network;
using ALRALOR.Network.Personal;
using ALRALOR.Shared.Proto;
using ALRALOR.Shared.Sky.V5.Contracts;
using ALRALOR.Shared.Sky.V5.Generation;
using ALRALOR.Shared.Sky.V7.Cells;
using ALRALOR.Shared.Sky.V7.Contracts;
using ALRALOR.Shared.Sky.V7.Delivery;
using ALRALOR.Shared.Sky.V7.Identity;
using ALRALOR.Shared.Sky.V7.Runtime;
using ALRALOR.Network.Session;
using ALRALOR.Network.World;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ALRALOR.Game.SkyV7
{
    /// <summary>
    /// One per process. Survives Menu->Sandbox; polls for the
    /// NetworkBootstrap (it spawns in the Sandbox scene) and feeds the store.
    /// </summary>
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(10000)] // validate the worklet only after every producer applied this frame
    public sealed class SkyRecipeStoreHost : MonoBehaviour, IWorldEntryPreparationStatusSource
    {
        /// <summary>
        /// Owned for the process lifetime. TryAttachBootstrap resets it and attaches it to each new
        /// bootstrap, and it is detached only in OnDestroy.
        /// </summary>
        private readonly SkyRecipeStore store = new SkyRecipeStore();
        /// <summary>
        /// Starts at -1 so the first resolve after attach differs from any non-negative context
        /// generation and gets logged.
        /// </summary>
        private int loggedGeneration = -1;
        /// <summary>
        /// The fleet preparation whose operation currently holds the covered quota. ReserveFleetSky
        /// sets it and EndFleetSky clears it.
        /// </summary>
        private FleetPreparationState fleetCoveredOwner;
        /// <summary>
        /// Operation id copied from the owner at reservation. Zero means no fleet cover, and every
        /// fleet method compares its argument against this id.
        /// </summary>
        private long fleetCoveredOperation;
        /// <summary>
        /// fleetBoostedFrame is the last frame a 12 ms fleet quota was granted; fleetClosedFrame is
        /// the frame the cover closed. Both are -1 until that event happens, and FleetSkyFence
        /// reads both.
        /// </summary>
        private int fleetBoostedFrame = -1, fleetClosedFrame = -1;
        /// <summary>
        /// Set when the cover disappears after at least one boosted frame. FleetSkyFailure then
        /// reports "fleet-cover-lost" for that operation instead of asking the runtime.
        /// </summary>
        private bool fleetCoverLost;
        /// <summary>
        /// Makes the drained log line print once per reservation, when the fence first leaves
        /// Pending.
        /// </summary>
        private bool fleetDrainReported;

        /// <summary>
        /// nativeViewStore and nativeViewBackend record which prepared store and backend
        /// nativeViewAccess was built for, so the accessor is rebuilt only when either instance
        /// changes.
        /// </summary>
        private SkyPreparedStore nativeViewStore;
        private SkyV7NativeBackendAdapter nativeViewBackend;
        private SkyV7NativePreparedViewAccess<RenderTexture> nativeViewAccess;
        private SkyV8TrialSession trialSession;
        /// <summary>
        /// Upper bound, in real seconds from nativeNeighborStartedAt, on how long entry waits for
        /// neighbour warmup before it gives up with a deadline result.
        /// </summary>
        private const double NativeNeighborWaitSec = 30d;
        /// <summary>
        /// -1 means warmup has not started for this entry. HoldForNativeNeighbors stamps it on its
        /// first call.
        /// </summary>
        private double nativeNeighborStartedAt = -1d;
        /// <summary>
        /// Set when warmup finishes. ConfigureNativeNeighborWarmup then leaves the disk-copy
        /// predicate off until the policy destination reaches Ready.
        /// </summary>
        private bool nativeNeighborRestoring;
        /// <summary>
        /// nativeDiskCopy and nativeResidentReady cache method-group delegates through ??=, so the
        /// same instance is reused on later frames.
        /// </summary>
        private Func<int, bool> nativeDiskCopy;
        private Func<int, bool> nativeResidentReady;
        /// <summary>
        /// The gate window destination seen on the previous LateUpdate. A change forces a driver
        /// resync for host backends.
        /// </summary>
        private int nativeObservedPreparationTarget;
        /// <summary>
        /// nativeDemoFill means the prepared store exposes exactly four demo sectors and the native
        /// backend runs a demo working set. Draining means a timeout release waits for demo GPU
        /// work to retire.
        /// </summary>
        private bool nativeDemoFill;
        private bool nativeDemoDraining;
        /// <summary>
        /// Becomes true once the demo cache inventory has been read. Until then LateUpdate returns
        /// before ticking the driver.
        /// </summary>
        private bool demoInventoryReady;
        /// <summary>
        /// Set once demo-fill budget configuration has been pushed. After that, entry release waits
        /// for DemoGpuRetired.
        /// </summary>
        private bool nativeDemoSubmitted;
        /// <summary>
        /// Last DemoProgressVersion seen, so ConsumeDemoProgress reports each version change once.
        /// </summary>
        private long observedDemoProgress;
        private IReadOnlyList<int> demoSectors;
        /// <summary>
        /// Passed to CreateForPlatform as the set of platforms on which the neighbour runtime is
        /// enabled.
        /// </summary>
        private const SkyNeighbourPlatforms EnabledNeighbourPlatforms = SkyNeighbourPlatforms.None;
        private SkyNeighbourRuntime neighbourRuntime;
        private ISkyNeighbourBackend neighbourBackend;
        private SkyNeighbourExecutor neighbourExecutor;
        /// <summary>
        /// Hold token that keeps the gate window's destination ready on the non-WebGL neighbour
        /// path. A default token (sector 0) means no hold.
        /// </summary>
        private SkyCellHoldToken neighbourWindowHold;
        /// <summary>
        /// The WebGL gate preparation destination seen on the last tick. A change marks the runtime
        /// dirty.
        /// </summary>
        private int webGlPreparationDestination;
        private ISkyBuildBackend runtimeBackend;
        private SkyV7NativeProfile nativeProfile;
        private SkyRuntimeActivation runtime;
        /// <summary>
        /// Static, so it survives a re-created host. Configure writes it, and the native profile
        /// step writes it from the measured size.
        /// </summary>
        private static SkyStoreSettings runtimeProfile;
        private NetworkBootstrap runtimeBootstrap;
        private RenderSnapshotStore runtimeWorld;
        private PlayerSessionStore runtimeSession;
        private GameLaunchCoordinator runtimeOwner;
        /// <summary>
        /// True while the launch coordinator is entering the game or connected. Many entry gates
        /// below require it.
        /// </summary>
        private bool OwnerInGame => runtimeOwner is { State: GameLaunchState.EnteringGame or GameLaunchState.Connected };
        private WorldObjectSelectionController runtimeSelection;
        private GateWindowManager runtimeWindow;
        private SectorTopology runtimeTopology;
        /// <summary>
        /// Both dirty flags start true so the first tick computes topology and synchronizes the
        /// driver.
        /// </summary>
        private bool runtimeDirty = true;
        private bool topologyDirty = true;
        /// <summary>
        /// Set when the session ends, the owner leaves, or the launch moves to a state other than
        /// EnteringGame, Idle or Connected. RuntimeLaunchIsActive is false while it is set.
        /// </summary>
        private bool runtimeSuspended;
        /// <summary>
        /// Holds applied at the last successful Synchronize. A difference from this frame's holds
        /// forces a resync.
        /// </summary>
        private SkyCellHold runtimeHolds;
        /// <summary>
        /// Unscaled time before which the gate window and selection controller are not searched for
        /// again.
        /// </summary>
        private double runtimeNextSearch;
        /// <summary>
        /// initialEntryOwner, initialEntryBootstrap and initialEntrySession tie one entry attempt
        /// to its coordinator, bootstrap and session generation. A release or abort applies only
        /// when these still match.
        /// </summary>
        private GameLaunchCoordinator initialEntryOwner;
        private NetworkBootstrap initialEntryBootstrap;
        private string initialEntrySession;
        /// <summary>
        /// Released and aborted are exclusive per entry. BeginInitialEntry clears both and bumps
        /// InitialEntryGeneration.
        /// </summary>
        private bool initialEntryReleased;
        private bool initialEntryAborted;
        /// <summary>
        /// Set on the first release and not cleared by BeginInitialEntry. Later entries skip
        /// entry-only warm program holds.
        /// </summary>
        private bool clientEnteredWorld;
        /// <summary>
        /// Warm recipe storage and program warmup for entry. It is created only when no neighbour
        /// runtime exists.
        /// </summary>
        private SkyV7EntryWarmup entryWarmup;
        /// <summary>
        /// Blocks program preparation outside menu or launch states. OnDisable, session end, idle
        /// transitions and preparation failure set it.
        /// </summary>
        private bool programPreparationBlocked;
        private bool programPreparationStarted;
        private bool programPreparationReady;
        /// <summary>
        /// True only inside TryAttachBootstrap, so StopRuntime keeps already prepared programs
        /// across a bootstrap swap.
        /// </summary>
        private bool preserveProgramsForAttach;
        private GameLaunchCoordinator programPreparationOwner;
        private GameLaunchState previousLaunchState;
        private SkyPreparedStore webGlViewStore;
        private SkyV7WebGlBackend webGlViewBackend;
        private SkyV7WebGlPreparedViewAccess webGlViewAccess;
        /// <summary>
        /// webGlPresentationSector is the sector currently shown. webGlReturnSector is the
        /// neighbour just left, offered as the default preview destination.
        /// </summary>
        private int webGlPresentationSector;
        private int webGlReturnSector;
        /// <summary>
        /// Per-entry WebGL quota state. BeginWebGlEntryQuota creates it, CloseWebGlEntryQuota
        /// closes it, and StopRuntime drops it.
        /// </summary>
        private SkyNeighbourEntryBudget webGlEntryBudget;
        private int webGlBoostedWorkGeneration;
        private bool webGlEntryBurstDrained;
        private double webGlLastEntryQuota;
        private int webGlDemoReportedReady;
        /// <summary>
        /// Inputs of the last SetCacheRegion call. An identical topology instance, store revision,
        /// destination and cover flag skip the call.
        /// </summary>
        private SectorTopology webGlCacheTopology;
        private int webGlCacheRevision = -1;
        private int webGlCacheDestination;
        private bool webGlCacheCovered;
        /// <summary>
        /// Shared polling interval for the bootstrap search in Update and the window and selection
        /// search in the ticks.
        /// </summary>
        private const double BootstrapSearchIntervalSec = 0.5;
        /// <summary>
        /// CPU-side star brightness catalog built over the store. It can read prepared catalogs
        /// from the WebGL backend when CanReadWebGlPreparedCatalog allows.
        /// </summary>
        private SkyV7CpuStarCatalog screenStarCatalog;
        private NetworkBootstrap bootstrap;
        private double nextSearchAt;
        private SkyV7RecipeState loggedState;

        // A setting or native-truth fault may bound work, but never consumes
        // Unity startup or remains available to later launch attempts.
        private static readonly string processLaunchId = Guid.NewGuid().ToString("N");
        /// <summary>
        /// Static and created once per process by the first InitializeLaunchGuard that applies.
        /// </summary>
        private static SkyV7LaunchGuard processLaunchGuard;
        /// <summary>
        /// Starts true and is recomputed in InitializeLaunchGuard. When false, launch guard checks
        /// admit everything.
        /// </summary>
        private bool guardApplies = true;
        /// <summary>
        /// Latches so TryCreateGuardedRuntime builds the backend and activation at most once.
        /// </summary>
        private bool guardRuntimeCreated;

        /// <summary>
        /// Cover can boost only while it has not closed and the owner has no pending cancel or
        /// request, still has opaque cover, and matches both the reserved operation and the current
        /// transport context.
        /// </summary>
        private bool CanUseFleetCover =>
            fleetClosedFrame < 0 && fleetCoveredOwner is { FleetCancelPending: false, RequestId: 0L, HasOpaqueFleetCover: true } && fleetCoveredOwner.MatchesSource(fleetCoveredOperation, runtimeBootstrap?.Transport?.ControlContext);

        /// <summary>
        /// Reserves fleet preparation of a sector in whichever runtime is active. On success it
        /// resets the open and close frames, the loss flag and the drain report so this operation
        /// starts a fresh cover cycle.
        /// </summary>
        internal bool ReserveFleetSky(FleetPreparationState owner, int sector)
        {
            // Captured before the call so the same id is stored even if the owner's id changes
            // later.
            var nativeOperation = owner.OperationId;
            if (UsesWebGlNeighbourPresentation
                ? !neighbourRuntime.ReserveFleetPreparation(nativeOperation, sector)
                : runtime?.Driver?.Prepared.ReserveFleetPreparation(nativeOperation, sector) != true)
                return false;
            fleetCoveredOwner = owner;
            fleetCoveredOperation = nativeOperation;
            fleetBoostedFrame = fleetClosedFrame = -1;
            fleetDrainReported = fleetCoverLost = false;
            return true;
        }
        /// <summary>
        /// Returns 12 ms when cover is usable and the driver supplies a fleet engine for the
        /// operation, and registers that engine on the native backend for this frame. Otherwise it
        /// checks for cover loss and returns the caller's budget unchanged.
        /// </summary>
        private double FleetNativeFrameBudget(SkyV7NativeBackendAdapter native, double usualBudget)
        {
            var engine = CanUseFleetCover
                ? runtime?.Driver?.Prepared.FleetEngineForCover(fleetCoveredOperation)
                : null;
            if (engine != null)
            {
                native.SetFleetPreparation(Time.frameCount, engine);
                RecordFleetBoost("Mac");
                return 12d;
            }
            // When no engine is available, a cover that was boosted but is no longer usable is
            // turned into a pause.
            ObserveFleetCoverLoss();
            return usualBudget;
        }
        /// <summary>
        /// WebGL counterpart of FleetNativeFrameBudget. It answers whether this frame may run a 12
        /// ms fleet burst.
        /// </summary>
        private bool UseWebGlFleetBurst(SkyNeighbourRuntime runtime)
        {
            if (CanUseFleetCover && runtime.CanBoostFleetWork(fleetCoveredOperation))
            {
                RecordFleetBoost("WebGl");
                return true;
            }
            ObserveFleetCoverLoss();
            return false;
        }
        /// <summary>
        /// Logs the open event only on the first boost of a reservation, then records every boosted
        /// frame.
        /// </summary>
        private void RecordFleetBoost(string platform)
        {
            if (fleetBoostedFrame < 0)
                Debug.Log($"[SkyV7] fleet-cover-open platform={platform} operation={fleetCoveredOperation} " +
                          $"sector={fleetCoveredOwner?.TargetSectorId} quotaMs={12d} frame={Time.frameCount}");
            fleetBoostedFrame = Time.frameCount;
        }
        /// <summary>
        /// Acts once: only after a boost, before close, and when cover is no longer usable. It
        /// marks the loss and pauses, which sets the close frame.
        /// </summary>
        private void ObserveFleetCoverLoss()
        {
            if (fleetBoostedFrame < 0 || fleetClosedFrame >= 0 || CanUseFleetCover)
                return;
            fleetCoverLost = true;
            PauseFleetSky(fleetCoveredOperation);
        }
        /// <summary>
        /// Pauses the reserved operation in the active runtime. On the first pause after a boost it
        /// records the close frame and returns the backend to the plain 4 ms budget for that same
        /// frame.
        /// </summary>
        internal void PauseFleetSky(long operation)
        {
            // Zero or a different operation does nothing, so stale callers cannot close another
            // reservation.
            if (operation == 0 || operation != fleetCoveredOperation) return;
            if (UsesWebGlNeighbourPresentation) neighbourRuntime.PauseFleetPreparation(operation);
            else runtime?.Driver?.Prepared.PauseFleetPreparation(operation);
            if (fleetBoostedFrame >= 0 && fleetClosedFrame < 0)
            {
                fleetClosedFrame = Time.frameCount;
                if (UsesWebGlNeighbourPresentation)
                    (neighbourBackend as ISkyNeighbourEntryBurstBackend)?.EndCoveredEntryBurst(
                        fleetClosedFrame);
                else if (runtimeBackend is SkyV7NativeBackendAdapter native)
                {
                    // Clears the fleet engine and covered-entry state before BeginFrame, so the 4
                    // ms budget is the one applied on the close frame.
                    native.SetFleetPreparation(fleetClosedFrame, null);
                    native.Budget.SetCoveredEntry(fleetClosedFrame, false, null);
                    native.BeginFrame(fleetClosedFrame, 4d);
                }
                Debug.Log($"[SkyV7] fleet-cover-closed operation={operation} quotaMs=4 " +
                          $"frame={fleetClosedFrame} coverLost={fleetCoverLost}");
            }
        }
        /// <summary>
        /// Completed when this operation never boosted. Pending while cover is open and on the
        /// close frame itself, so at least one frame passes after close. After that the backend
        /// decides: WebGL by lost resources or retired and drained work, native by its own fence,
        /// and anything else counts as failed.
        /// </summary>
        internal SkyEntryFenceState FleetSkyFence(long operation)
        {
            if (operation == 0 || operation != fleetCoveredOperation || fleetBoostedFrame < 0)
                return SkyEntryFenceState.Completed;
            if (fleetClosedFrame < 0 || Time.frameCount <= fleetClosedFrame)
                return SkyEntryFenceState.Pending;
            var state = UsesWebGlNeighbourPresentation
                ? neighbourBackend is { NeighbourResourcesLost: true }
                    ? SkyEntryFenceState.Failed
                    : neighbourBackend?.NeighbourWorkRetired == true &&
                      neighbourRuntime.IsFleetWorkDrained(operation)
                        ? SkyEntryFenceState.Completed
                        : SkyEntryFenceState.Pending
                : runtimeBackend is SkyV7NativeBackendAdapter native
                    ? native.FleetPreparationFence
                    : SkyEntryFenceState.Failed;
            // Reports the drain once, on the first non-Pending result.
            if (state != SkyEntryFenceState.Pending && !fleetDrainReported)
            {
                fleetDrainReported = true;
                Debug.Log($"[SkyV7] fleet-cover-drained operation={operation} fence={state} frame={Time.frameCount}");
            }
            return state;
        }
        /// <summary>
        /// Forwards a fleet wire input to the active runtime. The native path returns false when
        /// there is no driver.
        /// </summary>
        internal bool AcceptFleetSky(long operation, SkyV7WireInput wire) =>
            UsesWebGlNeighbourPresentation
                ? neighbourRuntime.AcceptFleetInput(operation, wire)
                : runtime?.Driver?.Prepared.AcceptFleetInput(operation, wire) == true;
        /// <summary>
        /// True only when the runtime returns a hold whose reason is Fleet. A missing native driver
        /// yields a default token.
        /// </summary>
        internal bool HoldFullFleetSky(long operation)
        {
            var hold = UsesWebGlNeighbourPresentation
                ? neighbourRuntime.HoldFleetReady(operation)
                : runtime?.Driver?.Prepared.HoldFleetReady(operation) ??
                    default(SkyCellHoldToken);
            return hold.Reason == SkyCellHold.Fleet;
        }
        /// <summary>
        /// Reports "fleet-cover-lost" only for the reserved operation after a loss was observed. In
        /// every other case it returns the runtime's failure text, which can be null when no native
        /// driver exists.
        /// </summary>
        internal string FleetSkyFailure(long operation) =>
            operation != fleetCoveredOperation || !fleetCoverLost
                ? (UsesWebGlNeighbourPresentation
                    ? neighbourRuntime.FleetPreparationFailure(operation)
                    : runtime?.Driver?.Prepared.FleetPreparationFailure(operation))
                : "fleet-cover-lost";
        internal void ConfirmFleetSky(long operation)
        {
            if (UsesWebGlNeighbourPresentation)
                neighbourRuntime.ConfirmFleetPreparation(operation);
            else
                runtime?.Driver?.Prepared.ConfirmFleetPreparation(operation);
        }
        /// <summary>
        /// Pauses first while the operation still matches, so the close frame and budget reset
        /// happen. Then it forgets the reservation and ends preparation in the runtime.
        /// </summary>
        internal void EndFleetSky(long operation)
        {
            PauseFleetSky(operation);
            if (operation == fleetCoveredOperation)
            {
                fleetCoveredOwner = null;
                fleetCoveredOperation = 0L;
            }
            if (UsesWebGlNeighbourPresentation)
                neighbourRuntime.EndFleetPreparation(operation);
            else
                runtime?.Driver?.Prepared.EndFleetPreparation(operation);
        }

        /// <summary>
        /// 1 means launch work may run. 0 means the process guard still has cleanup pending. When
        /// the guard does not apply, the result is 1.
        /// </summary>
        private int LaunchGuardStatus
        {
            get
            {
                if (!guardApplies) return 1;
                return processLaunchGuard?.CleanupPending == true ? 0 : 1;
            }
        }
        public bool LaunchGuardMinimalOnly => LaunchGuardStatus < 0;
        public SkyV7LaunchGuardCause LaunchGuardCause =>
            guardApplies ? SkyV7LaunchGuardCause.None : SkyV7LaunchGuardCause.None;
        public double LaunchGuardBlockedUntilUtc => guardApplies ? 0 : 0;

        /// <summary>
        /// Decides whether the guard applies, either because a neighbour runtime exists or because
        /// the factory reports a requested runtime. It then builds the process guard on first use
        /// and hooks quit handling.
        /// </summary>
        private void InitializeLaunchGuard()
        {
            if (!Application.isPlaying)
                return;
            guardApplies = neighbourRuntime != null || SkyV7BackendFactory.RuntimeRequested();
            if (!guardApplies)
                return;
            // Kernel identity passed to the guard and combined with the application version into
            // its stamp.
            var kernel = "2/sky-kernel-v8:561477e9cc477aaf6750673409832995d5acdfdc";
            var stamp = SkyV7LaunchGuard.Stamp(Application.version, kernel);
            // Built once per process. A later host instance reuses the existing guard and does not
            // report a decision again.
            if (processLaunchGuard == null)
            {
                // The same marker object serves two constructor parameters, backed by a file under
                // persistentDataPath.
                var marker = new SkyV7LaunchGuardNativeStore(System.IO.Path.Combine(
                    Application.persistentDataPath, "SkyV7LaunchGuard-v1"));
                processLaunchGuard = new SkyV7LaunchGuard(
                    marker,
                    new SkyV7ProcessOwnerProbe(),
                    stamp,
                    processLaunchId,
                    () => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000d,
                    message => Debug.LogWarning("[SkyV7] " + message),
                    marker,
                    kernel);
                // Reports the guard's decision once, right after construction.
                processLaunchGuard.ReportDecision();
            }
            // Removing before adding keeps a single quit subscription when this method runs again.
            Application.quitting -= OnLaunchGuardQuit;
            Application.quitting += OnLaunchGuardQuit;
        }

        /// <summary>
        /// Static quit handler. It notifies the guard, or logs when no guard was ever created.
        /// </summary>
        private static void OnLaunchGuardQuit()
        {
            if (processLaunchGuard == null)
            {
                Debug.LogWarning("[SkyV7] launch-guard quit guard=absent");
                return;
            }
            processLaunchGuard.Quit();
        }
        /// <summary>
        /// Tells the guard that a full sky was shown, marking this process as capable.
        /// </summary>
        internal void RecordFullSkyShown()
        {
            if (!guardApplies)
                return;
            processLaunchGuard?.MarkCapable();
        }

        /// <summary>
        /// Admission callback handed to the backends. It admits when the guard does not apply,
        /// refuses while cleanup is pending, and otherwise asks the guard to arm, with no guard
        /// counting as admitted.
        /// </summary>
        private bool AdmitLaunchWork()
        {
            if (!guardApplies)
                return true;
            if (LaunchGuardStatus != 1)
                return false;
            return processLaunchGuard?.EnsureArmed() ?? true;
        }

        /// <summary>
        /// Finishes the launch guard only when every wanted engine is ready, initial preparation is
        /// Ready, no neighbour preparation is pending, no captured programs remain, no native
        /// profile is measuring, no calibration retirement is pending, and the native backend
        /// reports launch work complete.
        /// </summary>
        private void FinishLaunchWork()
        {
            var launchRuntime = runtime?.Driver?.Prepared;
            if (launchRuntime == null || !launchRuntime.AllWantedEnginesReady ||
                launchRuntime.InitialPreparation != SkyInitialPreparationState.Ready ||
                launchRuntime.PendingNeighborPreparationSector != 0 ||
                runtimeBackend?.Tally(SkyResourceKind.CapturedProgram).Count != 0 ||
                nativeProfile != null || SkyV7CalibrationRetirement.Pending)
                return;
            if (runtimeBackend is SkyV7NativeBackendAdapter native && native.LaunchWorkComplete)
                processLaunchGuard?.Finish(true, true);
        }

        /// <summary>
        /// Hands the native backend to retirement tracking together with the guard's cleanup wait,
        /// used after an abort or a failed program preparation.
        /// </summary>
        private void FinishLaunchCleanup()
        {
            if (runtimeBackend is SkyV7NativeBackendAdapter native)
                SkyV7NativeRetirement.Track(native,
                    processLaunchGuard?.AwaitCleanup());
        }

        private static bool NativeDemoBuild => true;

        /// <summary>
        /// Switches native demo fill on or off to match the prepared store's demo sectors. It
        /// returns early when the store's demo list instance is unchanged and the fill flag already
        /// agrees.
        /// </summary>
        private void SelectDemoFill(SkyPreparedStore prepared)
        {
            var preparedSectors = prepared.DemoSectors;
            if (ReferenceEquals(demoSectors, store.Core.DemoSectors) &&
                nativeDemoFill == (preparedSectors.Count > 0))
                return;
            demoSectors = store.Core.DemoSectors;
            // Exactly four prepared demo sectors enable fill, matching the four-ready checks used
            // by entry release.
            nativeDemoFill = preparedSectors.Count == 4;
            // A new demo list invalidates any earlier inventory read.
            demoInventoryReady = false;
            // Leaving demo fill clears the covered-entry budget on the native backend.
            if (!nativeDemoFill && runtimeBackend is SkyV7NativeBackendAdapter native)
                native.Budget.SetCoveredEntry(Time.frameCount, false);
            if (nativeDemoFill)
            {
                (runtimeBackend as SkyV7NativeBackendAdapter)?.ConfigureDemoWorkingSet(
                    preparedSectors.Count);
                Debug.Log($"[SkyV7] native-demo-fill sector={prepared.Policy.Current.Sector} count={preparedSectors.Count}");
            }
        }

        /// <summary>
        /// Returns true once per change of the driver's demo progress version, and only while demo
        /// fill is active and the entry is still open and not draining.
        /// </summary>
        internal bool ConsumeDemoProgress()
        {
            if (!nativeDemoFill || initialEntryReleased ||
                initialEntryAborted || nativeDemoDraining ||
                runtime?.Driver is not { } driver)
                return false;
            var version = driver.Prepared.DemoProgressVersion;
            if (version == observedDemoProgress)
                return false;
            observedDemoProgress = version;
            return true;
        }

        /// <summary>
        /// Reports entry progress as ready out of total sectors. In demo fill it counts the demo
        /// set. Otherwise it counts the current sector plus topology neighbours, e.g. 3 neighbours
        /// gives total 4, and a ready current sector plus 2 ready neighbours gives ready 3.
        /// </summary>
        bool IWorldEntryPreparationStatusSource.TryReadEntrySectorCount(
            out int ready, out int total)
        {
            ready = total = 0;
            var prepared = runtime?.Driver?.Prepared;
            if (initialEntryReleased || initialEntryAborted ||
                prepared?.Policy is not { } policy)
                return false;
            if (nativeDemoFill)
            {
                total = prepared.DemoSectors.Count;
                ready = prepared.DemoReadyCount(out _);
                return total > 0;
            }
            // Without neighbour warmup, or while demo inputs are still pending, no count is
            // reported.
            if (!NativeNeighborWarmupEnabled ||
                runtimeBootstrap?.DemoSkyInputsPending == true)
                return false;
            total = 1 + policy.TopologyNeighborCount;
            ready = prepared.TryGetReady(policy.Current.Sector, out _) ? 1 : 0;
            // Neighbours count as ready when resident and built if the policy holds them all.
            // Otherwise they count when a disk copy exists.
            var readyNeighbors = NativeNeighborsResident(prepared)
                ? (nativeResidentReady ??= NativeSectorReady)
                : policy.HasDiskCopy;
            if (readyNeighbors != null)
                ready += policy.CountReadyNeighbors(readyNeighbors);
            return true;
        }

        /// <summary>
        /// Neighbour warmup applies only to the native backend with more than two resident cells or
        /// a disk cache.
        /// </summary>
        private bool NativeNeighborWarmupEnabled =>
            runtimeBackend is SkyV7NativeBackendAdapter native &&
            (native.ResidentCellCapacity > 2 || native.DiskCacheAvailable);

        /// <summary>
        /// Neighbours can be resident when the policy has more than two cells and enough cells for
        /// the current sector plus every topology neighbour, e.g. 4 neighbours need at least 5
        /// cells.
        /// </summary>
        private static bool NativeNeighborsResident(SkyPreparedStore prepared) =>
            prepared.Policy != null && prepared.Policy.Cells.Count > 2 &&
            prepared.Policy.Cells.Count >= 1 + prepared.Policy.TopologyNeighborCount;

        /// <summary>
        /// Fills the entry overlay data. It returns false unless the connection is up, the owner is
        /// in game and the entry has not aborted.
        /// </summary>
        internal bool TryReadEntryPreparation(
            out bool neighboring, out string sectorName, out bool readyToEnter)
        {
            neighboring = false;
            sectorName = "";
            readyToEnter = false;
            var activeBootstrap = runtimeBootstrap ?? bootstrap;
            if (activeBootstrap?.StateMachine?.State is not
                    (ConnectionState.Connected or ConnectionState.Degraded) ||
                !OwnerInGame || initialEntryAborted)
                return false;
            // After release it reports ready only for the same coordinator, bootstrap and session
            // generation that released. A new session therefore shows nothing until its own entry
            // begins.
            if (initialEntryReleased)
            {
                if (!ReferenceEquals(initialEntryOwner, runtimeOwner) ||
                    !ReferenceEquals(initialEntryBootstrap, activeBootstrap) ||
                    initialEntrySession == null ||
                    initialEntrySession != store.Core.SessionGeneration)
                    return false;
                readyToEnter = true;
                return true;
            }
            var prepared = runtime?.Driver?.Prepared;
            var policy = prepared?.Policy;
            if (prepared == null || policy == null)
                return false;
            var sector = policy.Current.Sector;
            // In demo fill the focus sector from the demo count replaces the current one.
            // Neighbouring means the focus is a non-zero sector other than current, and entry is
            // ready at four of four.
            if (nativeDemoFill)
            {
                int demoReady = prepared.DemoReadyCount(out var focus);
                neighboring = focus != 0 && focus != sector;
                sector = focus;
                readyToEnter = demoReady == 4;
            }
            else if (prepared.TryGetReady(sector, out _))
            {
                var pending = prepared.PendingNeighborPreparationSector;
                neighboring = pending > 0;
                readyToEnter = !neighboring;
                if (neighboring)
                    sector = pending;
            }
            // Looks up the display name of the chosen sector. The name stays empty when no
            // directory entry matches.
            var directory = activeBootstrap?.PlayerSession?.WorldDirectory;
            if (directory != null)
                foreach (var identity in directory.Sectors)
                    if ((long)identity.SectorId == sector)
                    {
                        sectorName = GateSignResolver.Resolve(identity.NameByLocale);
                        break;
                    }
            return true;
        }

        bool IWorldEntryPreparationStatusSource.TryReadEntryPreparation(
            out bool neighboring, out string sectorName, out bool readyToEnter) =>
            TryReadEntryPreparation(out neighboring, out sectorName, out readyToEnter);

        /// <summary>
        /// True while native neighbour warmup runs during an unreleased, unaborted in-game launch.
        /// It removes the window hold and sends preparation sector 0 to the driver.
        /// </summary>
        internal bool HideNativeNeighborSets =>
            NativeNeighborWarmupEnabled && RuntimeLaunchIsActive() &&
            OwnerInGame && !initialEntryReleased &&
            !initialEntryAborted;

        /// <summary>
        /// True once warmup has started and initial preparation is Ready, until the entry is
        /// released or aborted.
        /// </summary>
        internal bool IsWaitingNativeNeighbors => NativeNeighborWarmupEnabled &&
            nativeNeighborStartedAt >= 0d && !initialEntryReleased && !initialEntryAborted &&
            runtime?.Driver?.Prepared.InitialPreparation ==
                SkyInitialPreparationState.Ready;

        /// <summary>
        /// Clears all warmup and demo-fill state for a new entry, so the clock restarts and demo
        /// lists are re-read.
        /// </summary>
        private void ResetNativeNeighborWarmup()
        {
            nativeNeighborStartedAt = -1d;
            nativeNeighborRestoring = false;
            nativeObservedPreparationTarget = 0;
            nativeDemoFill = nativeDemoSubmitted = nativeDemoDraining = demoInventoryReady = false;
            demoSectors = null;
            observedDemoProgress = 0;
        }

        /// <summary>
        /// True when the sector has an input hash in the store and the native backend has that hash
        /// stored.
        /// </summary>
        private bool NativeSectorStored(int sector)
        {
            if (store.Core.TryGetInput(sector, out _, out var hash) &&
                runtimeBackend is SkyV7NativeBackendAdapter native)
                return native.HasStored(hash.Value);
            return false;
        }

        private bool NativeSectorReady(int sector) =>
            runtime?.Driver?.Prepared is { } prepared &&
            prepared.TryGetReady(sector, out _);

        /// <summary>
        /// Installs or removes the disk-copy predicate on the policy and calls Release(None) after
        /// each change. Without warmup it removes the predicate; resident neighbours need none;
        /// otherwise it installs NativeSectorStored once initial preparation is Ready and any
        /// restore has finished.
        /// </summary>
        private void ConfigureNativeNeighborWarmup(SkyRuntimeDriver driver)
        {
            var prepared = driver.Prepared;
            var policy = prepared.Policy;
            if (policy == null)
                return;
            if (!NativeNeighborWarmupEnabled)
            {
                if (policy.HasDiskCopy != null)
                {
                    policy.HasDiskCopy = null;
                    prepared.Release(SkyCellHold.None);
                }
                return;
            }
            if (prepared.InitialPreparation != SkyInitialPreparationState.Ready)
                return;
            // After warmup finishes, the predicate stays off until the destination cell is Ready
            // again.
            if (nativeNeighborRestoring)
            {
                if (policy.Destination.State != SkyCellState.Ready)
                    return;
                nativeNeighborRestoring = false;
            }
            if (NativeNeighborsResident(prepared))
            {
                policy.HasDiskCopy = null;
                prepared.Release(SkyCellHold.None);
                return;
            }
            nativeDiskCopy ??= NativeSectorStored;
            policy.HasDiskCopy = nativeDiskCopy;
            prepared.Release(SkyCellHold.None);
        }

        /// <summary>
        /// Drops the disk-copy predicate, starts the restore wait, and reports "complete" or
        /// "deadline" to the trial session.
        /// </summary>
        private void FinishNativeNeighborWarmup(
            SkyPreparedStore prepared, SkyCellPolicy policy, bool complete)
        {
            policy.HasDiskCopy = null;
            prepared.Release(SkyCellHold.None);
            nativeNeighborRestoring = true;
            NativeTrialSession?.NeighborWarmup(
                complete ? "complete" : "deadline", nativeNeighborStartedAt,
                policy.Destination.Sector, complete);
        }

        /// <summary>
        /// On entry timeout, ends a warmup still in progress as a deadline.
        /// </summary>
        private void ReleaseNativeNeighborWarmupOnEntryTimeout()
        {
            if (!IsWaitingNativeNeighbors || runtime?.Driver?.Prepared is not
                    { Policy: { } policy } prepared)
                return;
            FinishNativeNeighborWarmup(prepared, policy, false);
        }

        /// <summary>
        /// Returns true while entry must wait for neighbours. Demo fill waits for four ready demo
        /// sectors. Otherwise, resident neighbours must all be built, or all be on disk, within the
        /// wait limit.
        /// </summary>
        private bool HoldForNativeNeighbors(SkyRuntimeDriver driver)
        {
            var prepared = driver.Prepared;
            var policy = prepared.Policy;
            if (nativeDemoFill)
                return prepared.DemoReadyCount(out _) != 4;
            if (!NativeNeighborWarmupEnabled || policy == null || !policy.HasNeighbors)
                return false;
            // The first call starts the real-time clock used for the deadline.
            if (nativeNeighborStartedAt < 0d)
            {
                nativeNeighborStartedAt = Time.realtimeSinceStartupAsDouble;
                NativeTrialSession?.NeighborWarmup(
                    "warming", nativeNeighborStartedAt, 0, false);
            }
            ConfigureNativeNeighborWarmup(driver);
            var resident = NativeNeighborsResident(prepared);
            nativeResidentReady ??= NativeSectorReady;
            var complete = resident
                ? policy.AllNeighborSectorsReady(nativeResidentReady)
                : policy.AllNeighborsOnDisk;
            var elapsed = Time.realtimeSinceStartupAsDouble - nativeNeighborStartedAt;
            // Resident case: holds while incomplete and under 30 s, e.g. 12 s incomplete holds and
            // 30 s finishes as a deadline. Disk case: the policy decides with the same elapsed
            // time and limit.
            if ((resident
                    ? !complete && elapsed < NativeNeighborWaitSec
                    : policy.HoldInitialNeighborWarmup(elapsed, NativeNeighborWaitSec)))
                return true;
            FinishNativeNeighborWarmup(prepared, policy, complete);
            return false;
        }

        /// <summary>
        /// Created lazily only when the measure policy allows trial diagnostics for the environment
        /// variable. Its entry starts at the current InitialEntryGeneration.
        /// </summary>
        internal SkyV8TrialSession NativeTrialSession
        {
            get
            {
                if (!SkyV7MeasurePolicy.TrialDiagnosticsAllowed(
                        false, false, Environment.GetEnvironmentVariable("U2_SKY_V8_NATIVE_VIEW")))
                    return null;
                if (trialSession == null)
                {
                    trialSession = new SkyV8TrialSession();
                    trialSession.BeginEntry(InitialEntryGeneration);
                }
                return trialSession;
            }
        }

        internal ISkyInputSource NativePreviewInputSource => store.Core;

        /// <summary>
        /// Display saturation of the sector's palette. It defaults to 1 and returns false when the
        /// store has no presentation input.
        /// </summary>
        internal bool TryReadNativeSaturation(int sector, out float saturation)
        {
            saturation = 1f;
            if (!SkyV7CpuStarCatalog.TryReadPresentationInput(
                    store.Core, sector, out var input, out _))
                return false;
            saturation = (float)SkyTonemap.DisplaySaturation(
                NebulaPaletteCatalog.Get(input.PaletteCatalogVersion, input.FamilyId));
            return true;
        }

        internal SkyV7GpuPriceCoverage NativeGpuPriceCoverage =>
            runtimeBackend is SkyV7NativeBackendAdapter native
                ? native.GpuPriceCoverage : default;

        /// <summary>
        /// Feeds the trial session each frame with GPU coverage, cache IO, gate disk-cache counts
        /// and, during live play in the sandbox scene, per-gate residency near the ship.
        /// </summary>
        private void TickNativeTrial()
        {
            if (NativeTrialSession is not { } trial)
                return;
            trial.ObserveCoverage(NativeGpuPriceCoverage);
            trial.ObserveCacheIo((runtimeBackend as SkyV7NativeBackendAdapter)?.CacheIo);
            var nativePlayOpen = SceneManager.GetActiveScene().name == "Sandbox_MVP0" &&
                OwnerInGame && runtimeOwner.ActiveMode is { } &&
                initialEntryReleased && !initialEntryAborted;
            // expected is the number of gates by distance, and gates counts those whose
            // destination input is stored on the native backend.
            int gates = 0, expected = runtimeTopology?.GatesByDistance.Count ?? 0;
            if (runtimeTopology != null)
                foreach (var gate in runtimeTopology.GatesByDistance)
                    if (NativeSectorStored(gate.DestinationSector)) gates++;
            if (runtime?.Driver?.Prepared.Policy is not null)
                trial.ObserveStoredNeighbors(runtimeBackend is
                    SkyV7NativeBackendAdapter { DiskCacheAvailable: true }, gates, expected);
            if (nativePlayOpen && runtimeBootstrap?.RenderStore is { } world)
            {
                if (runtime?.Driver?.Prepared is { } prepared)
                    trial.ObserveBuilds(prepared.Stats, NativePreviewInputSource);
                var local = runtimeBootstrap.LocalShipPlanePosition;
                var velocity = runtimeBootstrap.LocalShipPlaneVelocity;
                foreach (var gate in world.PeekJumpGates())
                {
                    var offset = gate.Position - local;
                    var distance = offset.magnitude;
                    bool? resident = null;
                    int cell = -1, generation = -1;
                    string cache = null;
                    SkyV7ReadyCell<SkyPreparedKey, RenderTexture> preview = null;
                    // Residency is read only for gates within 2000 units. Farther gates report
                    // null.
                    if (distance <= 2000f && nativeViewAccess != null)
                        resident = nativeViewAccess.TryReadReady(
                            gate.DestinationSectorId, out preview) && preview != null;
                    if (resident == true)
                    {
                        cell = preview.Cell; generation = preview.CellGeneration;
                        cache = preview.Key.Input.Value;
                    }
                    // The fifth argument is the ship velocity component along the unit direction
                    // to the gate, or 0 when the ship sits on the gate.
                    trial.ObserveNearGate(
                        world.CurrentSectorId, gate.Id, gate.DestinationSectorId, distance,
                        distance > 0f ? Vector2.Dot(offset / distance, velocity) : 0f,
                        resident, cell, generation, cache);
                }
            }
            trial.Frame(nativePlayOpen, runtimeHolds != 0);
        }

        /// <summary>
        /// Returns true whenever the native runtime is enabled and active for the expected
        /// bootstrap. The accessor is handed out only when the current sector's recipe is Confirmed
        /// with an input, so callers can get true with a null accessor.
        /// </summary>
        internal bool TryReadNativePreview(
            NetworkBootstrap expected, out SkyV7NativePreparedViewAccess<RenderTexture> access,
            out SkyPreparedStore prepared, out int sector, out float saturation,
            out SkyV7GpuPriceCoverage coverage)
        {
            access = null;
            prepared = null;
            sector = 0;
            saturation = 1f;
            coverage = default;
            var cached = runtime?.Driver;
            if (expected == null || expected != runtimeBootstrap ||
                runtimeProfile == null ||
                runtimeBackend is not SkyV7NativeBackendAdapter native ||
                cached == null || cached.Prepared.State != SkyStoreState.Enabled ||
                !RuntimeLaunchIsActive())
                return false;
            prepared = cached.Prepared;
            sector = expected.RenderStore.CurrentSectorId;
            coverage = native.GpuPriceCoverage;
            // The accessor is cached per prepared store and backend pair and rebuilt when either
            // changes.
            if (!ReferenceEquals(nativeViewStore, prepared) || !ReferenceEquals(nativeViewBackend, native))
            {
                nativeViewStore = prepared;
                nativeViewBackend = native;
                nativeViewAccess = new SkyV7NativePreparedViewAccess<RenderTexture>(prepared, native);
            }
            var status = store.Resolve(sector);
            if (status.State == SkyV7RecipeState.Confirmed && status.Input != null)
            {
                saturation = (float)SkyTonemap.DisplaySaturation(
                    NebulaPaletteCatalog.Get(status.Input.PaletteCatalogVersion, status.Input.FamilyId));
                access = nativeViewAccess;
            }
            return true;
        }

        // ---- W3 neighbourhood owner -----------------------------------------

        internal bool UsesWebGlNeighbourPresentation =>
            neighbourRuntime != null && neighbourBackend is SkyV7WebGlBackend;

        /// <summary>
        /// Creates the neighbour runtime with a lazy backend factory. The factory builds the
        /// backend through the guarded admission callback and, if that succeeds, wraps it in an
        /// executor, storing both in fields.
        /// </summary>
        private void InitializeNeighbourRuntime()
        {
            // Falls back to default settings when no profile has been configured yet.
            var profile = runtimeProfile ?? new SkyStoreSettings();
            neighbourRuntime = SkyNeighbourRuntime.CreateForPlatform(
                SkyClientPlatform.Mac,
                EnabledNeighbourPlatforms,
                store.Core,
                () =>
                {
                    neighbourBackend = SkyV7BackendFactory.CreateForRuntime(
                        AdmitLaunchWork, true) as ISkyNeighbourBackend;
                    return neighbourExecutor = neighbourBackend == null
                        ? null
                        : new SkyNeighbourExecutor(neighbourBackend, profile);
                },
                profile,
                () => Time.unscaledTimeAsDouble,
                Debug.Log);
        }

        /// <summary>
        /// Native backends go to retirement tracking only when the executor reports that it
        /// released something.
        /// </summary>
        private void ReleaseNeighbourResources()
        {
            if (neighbourExecutor?.Release() != true)
                return;
            if (neighbourBackend is SkyV7NativeBackendAdapter native)
                SkyV7NativeRetirement.Track(native,
                    processLaunchGuard?.AwaitCleanup());
        }

        /// <summary>
        /// Per-frame step for the neighbour runtime, doing nothing while guard cleanup is pending.
        /// While the launch is active it refreshes topology and selection and synchronizes when
        /// dirty, then ticks WebGL or the runtime and finishes the guard once neighbour work
        /// retires.
        /// </summary>
        private void TickNeighbourRuntime()
        {
            var runtime = neighbourRuntime;
            if (LaunchGuardStatus != 1)
                return;
            if (RuntimeLaunchIsActive() && bootstrap != null)
            {
                // Polls for the gate window and selection controller at the search interval, and
                // subscribes to selection changes when the controller appears.
                if (Time.unscaledTimeAsDouble >= runtimeNextSearch)
                {
                    runtimeNextSearch = Time.unscaledTimeAsDouble + BootstrapSearchIntervalSec;
                    runtimeWindow ??= FindFirstObjectByType<GateWindowManager>();
                    if (runtimeSelection == null)
                    {
                        runtimeSelection = FindFirstObjectByType<WorldObjectSelectionController>();
                        if (runtimeSelection != null)
                            runtimeSelection.Changed += OnRuntimeSelection;
                        runtimeDirty = true;
                    }
                }
                // Topology stays dirty until TryTopology succeeds.
                if (topologyDirty)
                    topologyDirty = !SkyRuntimeGameInputs.TryTopology(
                        runtimeWorld, bootstrap.LocalShipPlanePosition, out runtimeTopology, true);
                // WebGL never uses the Mac stateful restore effect.
                if (UsesWebGlNeighbourPresentation)
                {
                    // A change in the gate preparation destination marks the runtime dirty so the
                    // preview can follow it.
                    int destination = runtimeWindow is { Preparation.IsActive: true }
                        ? runtimeWindow.Preparation.DestSectorId
                        : 0;
                    if (destination != webGlPreparationDestination)
                        runtimeDirty = true;
                    webGlPreparationDestination = destination;
                }
                // Synchronize returning false leaves the flag dirty, so it is retried next frame.
                if (runtimeTopology != null && runtimeDirty)
                {
                    var selected = SkyRuntimeGameInputs.SelectedDestination(
                        runtimeSession, runtimeWorld, bootstrap.LocalShipPlanePosition,
                        runtimeSelection?.Snapshot ?? default, out var selectionDeclared);
                    // WebGL substitutes a return or window destination, but only when the store's
                    // sector matches the topology sector.
                    if (UsesWebGlNeighbourPresentation && store.SectorId == runtimeTopology.Sector)
                        selected = WebGlNeighbourDestination(runtimeTopology, selected);
                    runtimeDirty = !runtime.Synchronize(
                        runtimeTopology, selected,
                        UsesWebGlNeighbourPresentation && selectionDeclared);
                }
                // Keeps one Confirmation hold on the window destination while the window holds the
                // sky destination, and releases it when it stops. A hold the runtime no longer
                // reports as active is forgotten.
                if (!UsesWebGlNeighbourPresentation)
                {
                    if (!runtime.IsHoldActive(neighbourWindowHold))
                        neighbourWindowHold = default;
                    var preparing = runtimeWindow is { HoldsSkyDestination: true };
                    if (!preparing && neighbourWindowHold.Sector > 0)
                    {
                        runtime.ReleaseHold(neighbourWindowHold);
                        neighbourWindowHold = default;
                    }
                    if (preparing && neighbourWindowHold.Sector <= 0)
                        neighbourWindowHold = runtime.HoldReady(
                            runtimeWindow.Preparation.DestSectorId,
                            SkyCellHold.Confirmation);
                }
            }
            else if (runtimeOwner != null && !runtimeOwner.ActiveMode.HasValue)
                StopRuntime();

            // A faster present loop must not multiply Metal throughput or copy a
            // cover-defined burst into every later frame. WebGL installs its own
            // entry policy this frame before it driver-advances resident work.
            if (UsesWebGlNeighbourPresentation)
                TickWebGlNeighbour(runtime);
            else
                runtime.Tick(
                    Time.frameCount,
                    FrameGpuBudgetMs(),
                    true, false, false, false);
            // Finishes the launch guard once the neighbour backend reports its work retired.
            if (neighbourBackend?.NeighbourWorkRetired == true)
                processLaunchGuard?.Finish(false, true);
        }

        // ---- W4 world-entry preparation gate --------------------------------

        private void InitializeEntryWarmup()
        {
            // Edit-mode instances skip warm storage entirely.
            if (!Application.isPlaying)
                return;
            // Warm recipes are persisted in a file under persistentDataPath, and failures are
            // logged as warnings.
            ISkyV7WarmRecipeStorage storage = new SkyV7WarmRecipeNativeStore(
                System.IO.Path.Combine(Application.persistentDataPath,
                    "sky-v7-warm-recipes-v1"),
                reason => Debug.LogWarning("[SkyV7] warm-recipes " + reason));
            entryWarmup = new SkyV7EntryWarmup(storage,
                reason => Debug.LogWarning("[SkyV7] " + reason));
            entryWarmup.Begin("nachalo", false);
            // Each verified input from the store is passed on to the warmup.
            store.Core.VerifiedInputAccepted += OnVerifiedWarmInput;
        }

        private void OnVerifiedWarmInput(
            int sector, SkyV7WireInput wire, SkyV7Input input)
        {
            entryWarmup?.Accept(sector, wire, input);
        }

        /// <summary>
        /// EntryProgramBackend and EntryWorkRetirement are null when the backend lacks those
        /// capabilities, and callers use ?. on them.
        /// </summary>
        private ISkyEntryProgramBackend EntryProgramBackend =>
            runtimeBackend as ISkyEntryProgramBackend;
        private ISkyEntryWorkRetirement EntryWorkRetirement =>
            runtimeBackend as ISkyEntryWorkRetirement;

        /// <summary>
        /// Opens the world once per entry. It ends warmup, drops demo-fill coverage (forcing a
        /// resync if fill was on), marks the client as entered, and leaves the program entry phase.
        /// </summary>
        private void ReleaseEntry()
        {
            if (initialEntryReleased)
                return;
            entryWarmup?.End(runtimeBackend);
            if (nativeDemoFill && runtimeBackend is SkyV7NativeBackendAdapter nativeFace)
                nativeFace.Budget.SetCoveredEntry(Time.frameCount, false);
            if (nativeDemoFill)
                runtimeDirty = true;
            nativeDemoDraining = nativeDemoFill = false;
            initialEntryReleased = true;
            clientEnteredWorld = true;
            EntryProgramBackend?.SetProgramEntryPhase(false,
                initialEntryAborted);
        }

        /// <summary>
        /// Incremented by BeginInitialEntry. The trial session uses it to tag entries.
        /// </summary>
        public int InitialEntryGeneration { get; private set; }
        public string InitialEntryAbortReason { get; private set; }
        /// <summary>
        /// Raised after each begin and abort of an entry.
        /// </summary>
        internal static event Action PlainSkyCauseChanged;

        // Publish only after release/abort publication is complete; a failed
        // native event consumer must not decouple launch from its fallback source.
        private static void RaisePlainSkyCauseChanged()
        {
            // A throwing subscriber is logged and cannot stop the caller's abort or begin
            // sequence.
            try { PlainSkyCauseChanged?.Invoke(); }
            catch (Exception exception) { Debug.LogException(exception); }
        }

        /// <summary>
        /// Builds the render check passed with covered demo state. It stays true only while demo
        /// fill covers an unreleased launch for the same session, demo list, driver and policy it
        /// was built with.
        /// </summary>
        private Func<bool> NativeFaceRowsRenderCheck(
            SkyRuntimeDriver driver, SkyCellPolicy policy, string session) =>
            () => nativeDemoFill && !clientEnteredWorld &&
                !initialEntryReleased && !initialEntryAborted &&
                runtimeBootstrap != null && runtimeBootstrap.AwaitingWorldEntryRelease &&
                runtimeOwner != null && runtimeOwner.HasOpaqueLaunchCover &&
                store?.Core.SessionGeneration == session &&
                ReferenceEquals(demoSectors, store.Core.DemoSectors) &&
                ReferenceEquals(runtime?.Driver, driver) &&
                ReferenceEquals(driver.Prepared.Policy, policy);

        /// <summary>
        /// Coordinator poll: returns true while the first world entry must stay closed. The first
        /// call that finds everything ready releases the entry and returns false. WebGL neighbour
        /// presentation has its own gate, and any other neighbour runtime never holds.
        /// </summary>
        public bool IsInitialWorldEntryHeld(NetworkBootstrap expectedBootstrap)
        {
            if (UsesWebGlNeighbourPresentation)
                return IsWebGlNeighbourEntryHeld(expectedBootstrap);
            if (neighbourRuntime != null)
                return false;
            var guardStatus = LaunchGuardStatus;
            if (guardStatus < 0)
                return false;
            // While guard cleanup is pending, entry is held for an active, unreleased launch
            // without running the readiness checks.
            if (guardStatus == 0)
                return expectedBootstrap != null && RuntimeLaunchIsActive() && !initialEntryReleased;
            // Aborts for durable failures before anything is evaluated.
            CheckInitialWorldEntryFailure(expectedBootstrap);
            if (expectedBootstrap == null || !isActiveAndEnabled || !RuntimeLaunchIsActive() ||
                !OwnerInGame || initialEntryReleased)
                return false;
            // An entry already bound to another bootstrap is not held by this one.
            if (initialEntryBootstrap != null && initialEntryBootstrap != expectedBootstrap)
                return false;
            // Native profile compilation holds entry.
            if (runtimeBackend is SkyV7NativeBackendAdapter &&
                SkyV7BackendFactory.NativeProfileStatus(
                    runtimeBackend, runtimeProfile != null) == SkyEngineStatus.Compiling)
                return true;
            // A launch without a driver cannot produce a sky and is aborted.
            var activeRuntime = runtime?.GetDriver();
            if (activeRuntime == null)
            {
                AbortInitialWorldEntry(expectedBootstrap, "runtime-unavailable");
                return false;
            }
            // The cached profile and backend may span launches. Never route an
            // earlier bootstrap's retirement or key writes to a later sandbox.
            if (runtimeBootstrap != expectedBootstrap)
                return true;
            // A timeout release that is draining demo work completes here once the GPU has retired
            // it.
            if (nativeDemoDraining &&
                runtimeBackend is SkyV7NativeBackendAdapter retiring)
            {
                if (!retiring.DemoGpuRetired)
                    return true;
                ReleaseEntry();
                return false;
            }
            // Binds the entry to this bootstrap from here on.
            initialEntryBootstrap = expectedBootstrap;
            // Session generation must exist first, and it is recorded so later reads can detect a
            // new session.
            if (store.Core.SessionGeneration == null)
                return true;
            initialEntrySession = store.Core.SessionGeneration;
            // Waits while the bootstrap still has pending demo inputs, or has none, and until the
            // demo list seen by SelectDemoFill is the store's current one.
            if (NativeDemoBuild &&
                (runtimeBootstrap?.DemoSkyInputsPending ?? true))
                return true;
            if (NativeDemoBuild &&
                !ReferenceEquals(demoSectors, store.Core.DemoSectors))
                return true;
            // The driver must have the store's sector as current, finished initial preparation,
            // and a confirmed ready sky for that sector.
            if (activeRuntime.Prepared.Policy?.Current.Sector != store.SectorId ||
                activeRuntime.Prepared.InitialPreparation !=
                    SkyInitialPreparationState.Ready ||
                !activeRuntime.IsConfirmedReady(store.SectorId))
                return true;
            // Submitted demo work must retire on the GPU before release.
            if (nativeDemoSubmitted &&
                runtimeBackend is SkyV7NativeBackendAdapter submitted &&
                !submitted.DemoGpuRetired)
                return true;
            // Only the first entry waits for warm programs. Outside demo fill it also waits for
            // the entry work fence to complete.
            if (!clientEnteredWorld && entryWarmup != null)
            {
                var programBackend = EntryProgramBackend;
                if (programBackend != null)
                {
                    if (!entryWarmup.Ready(programBackend))
                        return true;
                    if (!nativeDemoFill &&
                        EntryWorkRetirement is { EntryFence: not SkyEntryFenceState.Completed })
                        return true;
                }
            }
            // Without warmup, WebGL waits for program preparation and all wanted engines.
            if (entryWarmup == null &&
                runtimeBackend is SkyV7WebGlBackend &&
                (!programPreparationReady || !activeRuntime.Prepared.AllWantedEnginesReady))
                return true;
            if (HoldForNativeNeighbors(activeRuntime))
                return true;
            // All gates passed, so the entry is released and the hold ends.
            ReleaseEntry();
            Debug.Log("[SkyV7] initial-entry-ready current+warm-all session=" + initialEntrySession);
            return false;
        }

        /// <summary>
        /// Runs the failure checks first, so a durable failure can turn into an abort during this
        /// poll.
        /// </summary>
        public bool IsInitialWorldEntryAborted(NetworkBootstrap expectedBootstrap)
        {
            CheckInitialWorldEntryFailure(expectedBootstrap);
            return expectedBootstrap != null &&
                (LaunchGuardMinimalOnly ||
                initialEntryAborted && ReferenceEquals(initialEntryBootstrap, expectedBootstrap));
        }
        /// <summary>
        /// After an abort every sector counts as failed, except when the reason was an unsupported
        /// backend. Otherwise a failed warm input or a failed resident cell marks the sector.
        /// </summary>
        public bool IsSectorSkyFailed(int sector)
        {
            if (initialEntryAborted)
                return InitialEntryAbortReason != "backend-unsupported" &&
                    InitialEntryAbortReason != "native-backend-unsupported";
            return WarmInputFailed(sector) ||
                runtime?.Driver?.Prepared.Policy?.Resident(sector)?.State ==
                    SkyCellState.Failed;
        }

        private bool WarmInputFailed(int sector) =>
            entryWarmup != null &&
            store.Core.TryGetInput(sector, out _, out var hash) &&
            entryWarmup.FailedServerInput(hash.Value);

        /// <summary>
        /// Aborts for an unsupported native profile or backend, or for a failed initial preparation
        /// or warm input of the current sector. When a client result already exists it uses a
        /// timeout release instead.
        /// </summary>
        private void CheckInitialWorldEntryFailure(NetworkBootstrap expectedBootstrap)
        {
            if (expectedBootstrap == null || !isActiveAndEnabled || !RuntimeLaunchIsActive() ||
                initialEntryBootstrap != null &&
                    !ReferenceEquals(initialEntryBootstrap, expectedBootstrap))
                return;
            if (runtimeBackend is SkyV7NativeBackendAdapter &&
                SkyV7BackendFactory.NativeProfileStatus(
                    runtimeBackend, runtimeProfile != null) == SkyEngineStatus.Failed)
            {
                AbortInitialWorldEntry(expectedBootstrap, "native-backend-unsupported");
                return;
            }
            if (runtimeBackend != null && !runtimeBackend.Supported)
            {
                AbortInitialWorldEntry(expectedBootstrap, "backend-unsupported");
                return;
            }
            if (runtime?.Driver?.Prepared.InitialPreparation == SkyInitialPreparationState.Failed || WarmInputFailed(store.SectorId))
            {
                // Durable failures remain permanently blocked, but transient
                // native backpressure/capability exhaustion cannot trap the
                // sandbox forever. Use a ready current sky once.
                if (runtime?.Driver?.Prepared.HasClientResult == true)
                {
                    // A current sky already exists, so the entry opens through the timeout path
                    // and the runtime keeps going.
                    ReleaseInitialWorldEntryOnTimeout(expectedBootstrap);
                    return;
                }
                AbortInitialWorldEntry(expectedBootstrap, "backend-or-build-failed");
            }
        }

        /// <summary>
        /// Aborts the current entry once, for the bound bootstrap. It drops demo fill, leaves the
        /// program entry phase, stops the runtime, hands native cleanup to retirement, and raises
        /// the cause event last.
        /// </summary>
        public void AbortInitialWorldEntry(NetworkBootstrap expectedBootstrap, string reason)
        {
            if (expectedBootstrap == null || initialEntryAborted ||
                initialEntryBootstrap != null && !ReferenceEquals(initialEntryBootstrap, expectedBootstrap))
                return;
            // A timeout release enters the retirement drain only on the next
            // driver frame. If that launch aborts first, never leave its byte-
            // cap face-fill mode installed for a later attempt.
            nativeDemoDraining = nativeDemoFill = false;
            initialEntryAborted = true;
            InitialEntryAbortReason = reason;
            initialEntryBootstrap = expectedBootstrap;
            // The second argument tells the program backend that this entry ended aborted.
            EntryProgramBackend?.SetProgramEntryPhase(false, true);
            StopRuntime();
            FinishLaunchCleanup();
            Debug.LogError($"[SkyV7] initial-entry-abort reason={reason}; runtime stopped for this launch/session");
            RaisePlainSkyCauseChanged();
        }

        /// <summary>
        /// Releases the entry without full readiness. WebGL closes its quota as timed out first.
        /// Submitted native demo work must retire, and until then the call sets draining and
        /// returns, so a later IsInitialWorldEntryHeld poll completes it.
        /// </summary>
        public void ReleaseInitialWorldEntryOnTimeout(NetworkBootstrap expectedBootstrap)
        {
            if (expectedBootstrap == null || initialEntryReleased || initialEntryAborted ||
                initialEntryBootstrap != null && !ReferenceEquals(initialEntryBootstrap, expectedBootstrap))
                return;
            initialEntryBootstrap = expectedBootstrap;
            if (UsesWebGlNeighbourPresentation)
                CloseWebGlEntryQuota(true);
            if (nativeDemoSubmitted &&
                runtimeBackend is SkyV7NativeBackendAdapter native)
            {
                nativeDemoDraining = true;
                if (!native.DemoGpuRetired)
                    return;
            }
            // Ends an unfinished neighbour warmup as a deadline before releasing.
            ReleaseNativeNeighborWarmupOnEntryTimeout();
            ReleaseEntry();
            Debug.Log("[SkyV7] initial-entry-timeout; runtime continues");
        }

        /// <summary>
        /// Starts a new entry attempt for the current owner. It bumps the generation, opens a WebGL
        /// quota if used, restarts warmup (its second argument is true until the client has entered
        /// once), and clears all per-entry state.
        /// </summary>
        private void BeginInitialEntry()
        {
            InitialEntryGeneration++;
            if (UsesWebGlNeighbourPresentation)
                BeginWebGlEntryQuota();
            entryWarmup?.Begin("nachalo", !clientEnteredWorld);
            trialSession?.BeginEntry(InitialEntryGeneration);
            ResetNativeNeighborWarmup();
            initialEntryOwner = runtimeOwner;
            initialEntryBootstrap = null;
            initialEntrySession = null;
            initialEntryReleased = initialEntryAborted = false;
            InitialEntryAbortReason = null;
            RaisePlainSkyCauseChanged();
        }

        /// <summary>
        /// While native neighbour sets are hidden, the driver gets preparation sector 0 instead of
        /// the window target.
        /// </summary>
        private static int PreparationSectorForDriver(
            bool hideNativeNeighborSets, int preparationTarget) =>
            hideNativeNeighborSets ? 0 : preparationTarget;

        /// <summary>
        /// Validates settings and applies them to the current host's runtime before storing them
        /// statically. A rejection by the runtime leaves the old profile. Success discards any
        /// native profile measurement and unblocks preparation.
        /// </summary>
        public static bool Configure(SkyStoreSettings settings)
        {
            if (!SkyRuntimeActivation.IsValid(settings))
                return false;
            if (Current?.runtime != null && !Current.runtime.Configure(settings))
                return false;
            runtimeProfile = settings;
            if (Current != null)
            {
                Current.nativeProfile?.Dispose();
                Current.nativeProfile = null;
                Current.programPreparationBlocked = false;
                Current.runtimeDirty = true;
            }
            return runtimeProfile != null;
        }

        /// <summary>
        /// Subscribes to store changes, sets up the guard, and builds the guarded runtime only when
        /// no neighbour runtime exists.
        /// </summary>
        private void InitializeRuntime()
        {
            store.Core.Changed += OnRuntimeInputsChanged;
            InitializeLaunchGuard();
            if (neighbourRuntime == null)
                TryCreateGuardedRuntime();
        }

        /// <summary>
        /// Appends the native progress diagnostic to "progress destination=" lines. E.g. "[SkyV7]
        /// t=3.5 progress destination=12" has its role starting just after the space that follows
        /// "t=3.5", so it gets the suffix, while "[SkyV7] inventory ..." is returned unchanged.
        /// </summary>
        internal static string AppendNativeProgress(
            string message, ISkyBuildBackend backend)
        {
            if (backend is not SkyV7NativeBackendAdapter native)
                return message;
            var roleStart = message.StartsWith("[SkyV7] t=", StringComparison.Ordinal)
                ? message.IndexOf(' ', "[SkyV7] t=".Length) + 1 : 0;
            return message.IndexOf(
                "progress destination=", roleStart, StringComparison.Ordinal) == roleStart
                ? message + native.ProgressDiagnostic : message;
        }

        /// <summary>
        /// Builds the backend and activation once, and only while the guard admits. The native
        /// adapter also gets the admission callback. Any profile configured earlier is applied at
        /// once.
        /// </summary>
        private void TryCreateGuardedRuntime()
        {
            if (guardRuntimeCreated || LaunchGuardStatus != 1)
                return;
            guardRuntimeCreated = true;
            runtimeBackend = SkyV7BackendFactory.CreateForRuntime(AdmitLaunchWork, false);
            if (runtimeBackend is SkyV7NativeBackendAdapter guardedNative)
                guardedNative.LaunchAdmission = AdmitLaunchWork;
            runtime = new SkyRuntimeActivation(store.Core, runtimeBackend,
                () => Time.unscaledTimeAsDouble,
                message =>
                {
                    // Each runtime log line is enriched, copied to the trial session when present,
                    // and written to the console.
                    message = AppendNativeProgress(message, runtimeBackend);
                    NativeTrialSession?.Log(message);
                    Debug.Log(message);
                });
            if (runtimeProfile != null)
                runtime.Configure(runtimeProfile);
        }

        /// <summary>
        /// Re-subscribes to scene and owner changes, adopts the current owner (which may begin an
        /// entry), and forces a full resync.
        /// </summary>
        private void OnEnable()
        {
            runtimeSuspended = false;
            programPreparationBlocked = false;
            SceneManager.activeSceneChanged += OnRuntimeActiveSceneChanged;
            GameLaunchCoordinator.OwnerChanged += OnRuntimeOwnerChanged;
            OnRuntimeOwnerChanged(GameLaunchCoordinator.ResolveOwner());
            runtimeDirty = topologyDirty = true;
        }

        /// <summary>
        /// Blocks preparation, drops the owner subscriptions, and stops the runtime. Neighbour
        /// resources are released only for the neighbour path.
        /// </summary>
        private void OnDisable()
        {
            nativeProfile?.Dispose();
            nativeProfile = null;
            programPreparationBlocked = true;
            SceneManager.activeSceneChanged -= OnRuntimeActiveSceneChanged;
            GameLaunchCoordinator.OwnerChanged -= OnRuntimeOwnerChanged;
            SetRuntimeOwner(null);
            StopRuntime();
            if (neighbourRuntime != null) ReleaseNeighbourResources();
        }

        /// <summary>
        /// Flushes the trial, unhooks inputs and stops the runtime before disposing it.
        /// </summary>
        private void DisposeRuntime()
        {
            trialSession?.Flush();
            store.Core.Changed -= OnRuntimeInputsChanged;
            DetachRuntimeInputs();
            StopRuntime();
            runtime?.Dispose();
        }
        /// <summary>
        /// Records the bootstrap's world and session and subscribes to sector, topology and
        /// selection changes. DetachRuntimeInputs undoes each subscription.
        /// </summary>
        private void AttachRuntimeInputs(NetworkBootstrap value)
        {
            runtimeBootstrap = value;
            runtimeWorld = value.RenderStore;
            runtimeSession = value.PlayerSession;
            value.SectorEstablished += OnRuntimeSector;
            value.SectorChanged += OnRuntimeSector;
            if (runtimeWorld != null) runtimeWorld.SectorConfigChanged += OnRuntimeTopology;
            if (runtimeSession != null) runtimeSession.Changed += OnRuntimeSelection;
            runtimeDirty = topologyDirty = true;
        }
        /// <summary>
        /// Clears the bootstrap binding of the initial entry too, so the next bootstrap can bind.
        /// </summary>
        private void DetachRuntimeInputs()
        {
            if (runtimeBootstrap != null)
            {
                runtimeBootstrap.SectorEstablished -= OnRuntimeSector;
                runtimeBootstrap.SectorChanged -= OnRuntimeSector;
            }
            if (runtimeWorld != null) runtimeWorld.SectorConfigChanged -= OnRuntimeTopology;
            if (runtimeSession != null) runtimeSession.Changed -= OnRuntimeSelection;
            if (runtimeSelection != null) runtimeSelection.Changed -= OnRuntimeSelection;
            runtimeSelection = null;
            runtimeWorld = null;
            runtimeSession = null;
            runtimeBootstrap = null;
            runtimeTopology = null;
            initialEntryBootstrap = null;
            runtimeDirty = topologyDirty = true;
        }
        /// <summary>
        /// The neighbour runtime does not recompute topology on store changes, while the guarded
        /// runtime does.
        /// </summary>
        private void OnRuntimeInputsChanged()
        {
            runtimeDirty = true;
            if (neighbourRuntime == null) topologyDirty = true;
        }
        private void OnRuntimeSector(int _) { OnRuntimeTopology(); }
        private void OnRuntimeTopology()
        {
            topologyDirty = true;
            runtimeDirty = true;
        }
        /// <summary>
        /// Beyond marking dirty, tells the trial session the newly selected neighbour when
        /// diagnostics are on.
        /// </summary>
        private void OnRuntimeSelection()
        {
            runtimeDirty = true;
            if (bootstrap != null && runtimeWorld != null)
            {
                var trial = NativeTrialSession;
                if (trial == null) return;
                var selected = SkyRuntimeGameInputs.SelectedDestination(
                    runtimeSession, runtimeWorld, bootstrap.LocalShipPlanePosition,
                    runtimeSelection?.Snapshot ?? default);
                trial.SelectedNeighbor(selected);
            }
        }

        /// <summary>
        /// Moves entry-source registration and state and session subscriptions from the old
        /// coordinator to the new one.
        /// </summary>
        private void SetRuntimeOwner(GameLaunchCoordinator value)
        {
            if (runtimeOwner != null)
            {
                runtimeOwner.UnregisterEntryPreparationSource(this);
                runtimeOwner.StateChanged -= OnRuntimeLaunchState;
                runtimeOwner.SessionEnding -= OnRuntimeSessionEnding;
            }
            runtimeOwner = value;
            if (value == null) return;
            value.RegisterEntryPreparationSource(this);
            value.StateChanged += OnRuntimeLaunchState;
            value.SessionEnding += OnRuntimeSessionEnding;
        }

        /// <summary>
        /// A different owner resets preparation blocking and the remembered state. Losing the owner
        /// suspends the runtime. A new owner already in game begins an entry, unless it already
        /// owns the current one.
        /// </summary>
        private void OnRuntimeOwnerChanged(GameLaunchCoordinator value)
        {
            if (!ReferenceEquals(runtimeOwner, value))
            {
                programPreparationBlocked = value == null;
                previousLaunchState = value?.State ?? GameLaunchState.Idle;
            }
            if (value == null && runtimeOwner != null) runtimeSuspended = true;
            SetRuntimeOwner(value);
            if (value != null && !ReferenceEquals(initialEntryOwner, value) &&
                value.State is GameLaunchState.EnteringGame or GameLaunchState.Connected)
                BeginInitialEntry();
        }

        /// <summary>
        /// 12 ms while entering or in the game, while launching, or idle while the menu scene is
        /// loaded. 4 ms otherwise. The result never exceeds the scene's usual budget.
        /// </summary>
        private double NativeFrameBudget()
        {
            // Takes the smaller of the scene budget and the state cap, e.g. a 16 ms scene in the
            // idle menu gives 12, and an 8 ms scene in game gives 8.
            var usual = FrameGpuBudgetMs();
            return Math.Min(
                usual, runtimeOwner != null && (runtimeOwner.State is GameLaunchState.EnteringGame
                    or GameLaunchState.Connected or GameLaunchState.StartingPersonal
                    or GameLaunchState.ConnectingPublic ||
                    runtimeOwner.State == GameLaunchState.Idle &&
                        runtimeOwner.ActiveMode == null &&
                        SceneManager.GetSceneByName("MainMenu").isLoaded)
                    ? 12d
                    : 4d);
        }

        /// <summary>
        /// EnteringGame resumes the runtime and starts a new entry. Any state other than that,
        /// Connected or Idle suspends it.
        /// </summary>
        private void OnRuntimeLaunchState(GameLaunchState state)
        {
            bool nativeRuntimeEnabled = false;
            bool developmentRuntimeEnabled = false;
            // The result is discarded. Any profile installation happens inside through Configure.
            _ = ConfigureFixedWebGlProfileIfNeeded(
                nativeRuntimeEnabled, developmentRuntimeEnabled,
                runtimeBackend is SkyV7WebGlBackend { Supported: true }, state,
                Debug.Log);
            // Re-budgets the backend on the state change frame so the new cap applies at once.
            if (runtimeBackend is ISkyV7HostBackend host)
                host.BeginFrame(Time.frameCount, NativeFrameBudget());
            else if (runtimeBackend is SkyV7WebGlBackend webGl)
                webGl.BeginFrame(Time.frameCount, FrameGpuBudgetMs());
            // Launch states unblock preparation. Idle blocks it for WebGL, or when no mode is
            // active.
            if (state == GameLaunchState.StartingPersonal || state == GameLaunchState.ConnectingPublic)
                programPreparationBlocked = false;
            else if (state == GameLaunchState.Idle && (runtimeBackend is SkyV7WebGlBackend ||
                         runtimeOwner?.ActiveMode == null))
                programPreparationBlocked = true;
            previousLaunchState = state;
            // Entering the game resumes and begins a fresh entry. Idle and Connected leave
            // suspension unchanged.
            if (state == GameLaunchState.EnteringGame)
            {
                runtimeSuspended = false;
                BeginInitialEntry();
            }
            else if (state != GameLaunchState.Idle && state != GameLaunchState.Connected)
                runtimeSuspended = true;
            runtimeDirty = topologyDirty = true;
        }
        /// <summary>
        /// Active only with an owner, an active mode, and an entering, connected or idle state, while not
        /// suspended and not aborted.
        /// </summary>
        private bool RuntimeLaunchIsActive() =>
            !runtimeSuspended && !initialEntryAborted && runtimeOwner != null &&
            runtimeOwner.ActiveMode != null && runtimeOwner.State is GameLaunchState.EnteringGame or GameLaunchState.Connected or GameLaunchState.Idle;
        /// <summary>
        /// Ending a session blocks preparation and suspends until a later EnteringGame.
        /// </summary>
        private void OnRuntimeSessionEnding()
        {
            programPreparationBlocked = true;
            runtimeSuspended = true;
            runtimeDirty = topologyDirty = true;
        }

        /// <summary>
        /// WebGL defers to its own policy, with a profile required. Host backends need support, an
        /// owner, no abort, no block, and a launch, in-game or idle-menu state.
        /// </summary>
        private bool CanPreparePrograms()
        {
            if (runtimeBackend is SkyV7WebGlBackend)
                return runtimeProfile != null && runtimeBackend is { Supported: true } &&
                    runtimeOwner != null && !initialEntryAborted &&
                    SkyV7WebGlBackend.CanPreparePrograms(
                        runtimeOwner.State,
                        SceneManager.GetSceneByName("MainMenu").isLoaded,
                        programPreparationBlocked);
            return runtimeBackend is { Supported: true } && runtimeOwner != null &&
                !initialEntryAborted && runtimeBackend is ISkyV7HostBackend &&
                !programPreparationBlocked &&
                (runtimeOwner.State is GameLaunchState.StartingPersonal or GameLaunchState.ConnectingPublic ||
                 OwnerInGame ||
                 (runtimeOwner.State == GameLaunchState.Idle &&
                  runtimeOwner.ActiveMode == null &&
                  SceneManager.GetSceneByName("MainMenu").isLoaded));
        }

        /// <summary>
        /// Per-scene GPU budget as defined by the WebGL backend, also used as the usual budget
        /// elsewhere.
        /// </summary>
        private double FrameGpuBudgetMs() =>
            SkyV7WebGlBackend.FrameGpuBudgetMs(SceneManager.GetActiveScene().name);

        /// <summary>
        /// WebGL program retention policy, fed with whether the current owner started preparation
        /// and whether a non-disabled driver exists.
        /// </summary>
        private bool CanRetainPrograms() =>
            runtimeBackend is SkyV7WebGlBackend &&
            runtimeProfile != null && runtimeBackend is { Supported: true } &&
            runtimeOwner != null && !initialEntryAborted &&
            SkyV7WebGlBackend.CanRetainPrograms(
                runtimeOwner.State,
                SceneManager.GetSceneByName("MainMenu").isLoaded,
                programPreparationBlocked, programPreparationStarted,
                ReferenceEquals(programPreparationOwner, runtimeOwner),
                runtime?.Driver != null && runtime.Driver.Prepared.State != SkyStoreState.Disabled);

        /// <summary>
        /// Re-applies frame budgets for the scene being entered when the WebGL policy allows. Host
        /// backends get the capped native budget, and WebGL gets the budget of the new scene's
        /// name.
        /// </summary>
        private void OnRuntimeActiveSceneChanged(Scene before, Scene after)
        {
            bool nativeCurrentRendered = programPreparationStarted &&
                ReferenceEquals(programPreparationOwner, runtimeOwner) ||
                runtime?.Driver?.Prepared.State == SkyStoreState.Enabled;
            if (isActiveAndEnabled && SkyV7WebGlBackend.CanApplyFrameBudget(
                    runtimeProfile != null, runtimeBackend?.Supported == true,
                    runtimeOwner != null && !programPreparationBlocked && !initialEntryAborted,
                    nativeCurrentRendered))
            {
                (runtimeBackend as ISkyV7HostBackend)?.BeginFrame(
                    Time.frameCount, NativeFrameBudget());
                (runtimeBackend as SkyV7WebGlBackend)?.BeginFrame(
                    Time.frameCount, SkyV7WebGlBackend.FrameGpuBudgetMs(
                        after.name));
            }
        }

        /// <summary>
        /// Stops the active runtime and clears its presentation state. Neighbour runtimes stop
        /// outright. The guarded runtime keeps prepared programs during a bootstrap attach, and
        /// otherwise ends warmup, stops the driver and hands the backend to retirement.
        /// </summary>
        private void StopRuntime()
        {
            // Release/cancel races cannot strand covered-entry scheduler state.
            if (fleetCoveredOperation != 0L) EndFleetSky(fleetCoveredOperation);
            // WebGL closes its quota as cover lost and drops its preview before the runtime stops.
            if (neighbourRuntime != null)
            {
                if (UsesWebGlNeighbourPresentation)
                {
                    CloseWebGlEntryQuota(false, true);
                    DisposeWebGlPreview();
                    webGlPresentationSector = webGlReturnSector = 0;
                    webGlEntryBudget = null;
                }
                neighbourRuntime.Stop();
                neighbourWindowHold = default;
                return;
            }
            // A route to or from Main Menu preserves completed raw compute.
            if (preserveProgramsForAttach)
                return;
            // Warmup and profile measurement are torn down even when no driver was started.
            entryWarmup?.End(runtimeBackend);
            nativeProfile?.Dispose();
            nativeProfile = null;
            // Nothing else to release when no driver ran and no programs were prepared.
            if (runtime?.Driver == null && !programPreparationStarted)
                return;
            DisposeWebGlPreview();
            // Cells are released by the host only when the store was neither Enabled nor
            // ContextLost before stopping.
            var retiredState = runtime?.Driver?.Prepared.State;
            runtime?.Stop();
            if (retiredState != SkyStoreState.Enabled && retiredState != SkyStoreState.ContextLost)
                runtimeBackend?.ReleaseCells();
            if (runtimeBackend != null)
                SkyV7NativeRetirement.Track(runtimeBackend, null);
            // Program preparation must start again for the next launch.
            programPreparationStarted = programPreparationReady = false;
            programPreparationOwner = null;
            Debug.Log("[SkyV7] inventory after-release=" + (runtimeBackend == null
                ? "[]" : SkyV7BackendFactory.Inventory(runtimeBackend)));
            runtimeDirty = topologyDirty = true;
            // Resets the applied holds, so the next synchronize sees a change.
            runtimeHolds = 0;
        }

        /// <summary>
        /// Main tick for the guarded runtime. It handles failure checks, calibration, native
        /// profile measurement, program preflight, warmup, topology and synchronize, demo fill,
        /// driver tick and post-entry WebGL programs, returning early at the first step that must
        /// wait.
        /// </summary>
        private void LateUpdate()
        {
            // With a neighbour runtime, that tick replaces everything below.
            if (neighbourRuntime != null)
            {
                TickNeighbourRuntime();
                return;
            }
            if (initialEntryAborted || LaunchGuardStatus != 1)
                return;
            TryCreateGuardedRuntime();
            // May abort this frame, which is why the flag is re-read next.
            if (bootstrap != null)
                CheckInitialWorldEntryFailure(bootstrap);
            if (initialEntryAborted)
                return;
            // Captured before this frame's release checks, so a WebGL program step later in the
            // frame sees the value at its start.
            bool nativeEntryHold = !clientEnteredWorld &&
                OwnerInGame && !initialEntryReleased;
            // The program phase stays set until the client first enters the world.
            EntryProgramBackend?.SetProgramEntryPhase(!clientEnteredWorld, false);
            TickNativeTrial();
            // Everything below needs a supported backend and an activation.
            if (runtimeBackend == null || !runtimeBackend.Supported || runtime == null)
                return;
            var dependencyBackend = runtimeBackend as ISkyV7HostBackend;
            // Lets the native adapter see pending calibration retirement, wired once.
            if (runtimeBackend is SkyV7NativeBackendAdapter calibrationGuardedNative &&
                calibrationGuardedNative.CalibrationPending == null)
                calibrationGuardedNative.CalibrationPending = () =>
                    SkyV7CalibrationRetirement.Pending;
            // Advances calibration retirement. A fault aborts the entry, and pending retirement
            // pauses the rest of the tick.
            SkyV7CalibrationRetirement.Pump();
            if (SkyV7CalibrationRetirement.Faulted)
            {
                if (bootstrap != null)
                    AbortInitialWorldEntry(
                        bootstrap, "native-calibration-completion-failed");
                return;
            }
            if (SkyV7CalibrationRetirement.Pending)
                return;
            // With no configured profile, an in-game host backend starts measuring a native
            // profile, and only after the guard admits launch work.
            if (dependencyBackend != null && nativeProfile == null && runtimeProfile == null &&
                !programPreparationBlocked &&
                OwnerInGame)
            {
                if (!AdmitLaunchWork())
                    return;
                nativeProfile = SkyV7NativeProfileRuntime.Create(NativeFrameBudget());
            }
            // Draining demo work runs at 4 ms. Otherwise the native budget may be raised to 12 by
            // fleet cover.
            double nativeFrameBudget = nativeDemoDraining ? 4d : NativeFrameBudget();
            if (runtimeBackend is SkyV7NativeBackendAdapter frameFleetCoveredNative &&
                !nativeDemoDraining)
                nativeFrameBudget = FleetNativeFrameBudget(
                    frameFleetCoveredNative, nativeFrameBudget);
            dependencyBackend?.BeginFrame(Time.frameCount, nativeFrameBudget);
            // True only on a frame that fleet cover boosted and that the backend treats as covered
            // entry.
            bool coveredNativeEntry = nativeFrameBudget > 4d &&
                fleetBoostedFrame == Time.frameCount &&
                (dependencyBackend?.Budget.CoveredEntry ?? false);
            // While draining, only the frame budget is applied, and no new work is issued.
            if (nativeDemoDraining)
                return;
            (runtimeBackend as SkyV7WebGlBackend)?.BeginFrame(
                Time.frameCount, FrameGpuBudgetMs());
            // Tells host backends whether this is the client's first entry and whether an entry is
            // still open.
            dependencyBackend?.SetEntryPhase(
                !clientEnteredWorld && OwnerInGame,
                OwnerInGame &&
                    !initialEntryReleased && !initialEntryAborted);
            // While measuring, the tick only advances the profile. Once it is ready and
            // calibration is clear, its size becomes the runtime profile and the measurement is
            // disposed.
            if (nativeProfile is { } profileRuntime && dependencyBackend is { } profileBackend)
            {
                if (!profileRuntime.Ready && OwnerInGame)
                    profileRuntime.Tick(profileBackend.Budget);
                if (profileRuntime.Ready && !SkyV7CalibrationRetirement.Pending)
                {
                    runtimeProfile = new SkyStoreSettings { Size = profileRuntime.Size };
                    runtime.Configure(runtimeProfile);
                    Debug.Log($"[SkyV7] native-profile size={profileRuntime.Size} reason={profileRuntime.Reason}");
                    profileRuntime.Dispose();
                    nativeProfile = null;
                }
                return;
            }

            bool prepare = CanPreparePrograms();
            bool active = bootstrap != null && RuntimeLaunchIsActive();
            // May finish the launch guard even when no launch is active.
            FinishLaunchWork();
            // Preflight runs only while no launch is active and the driver is absent or disabled,
            // and at most until it reports ready.
            if (prepare && !programPreparationReady && !active &&
                (runtime.Driver == null ||
                 runtime.Driver.Prepared.State == SkyStoreState.Disabled))
            {
                // WebGL uses the shared memoised resource binder and its strict
                // two-second deadline. Metal cannot load another naturally
                // compiled publication because its one current-sky GPU program
                // is leased for process lifetime; keep its separate exact gate.
                int ready;
                if (runtimeBackend is SkyV7WebGlBackend webGlPreflight)
                {
                    ready = webGlPreflight.PreparePrograms(
                        Time.frameCount, FrameGpuBudgetMs());
                }
                else
                    ready = ((ISkyV7HostBackend)runtimeBackend).PreparePrograms();
                // A positive result means programs are ready, zero means still preparing, and a
                // negative one is a failure that blocks preparation, aborts the entry and stops
                // the runtime.
                programPreparationStarted = true;
                programPreparationOwner = runtimeOwner;
                programPreparationReady = ready > 0;
                if (ready < 0)
                {
                    programPreparationBlocked = runtimeSuspended = initialEntryAborted = true;
                    StopRuntime();
                    FinishLaunchCleanup();
                    Debug.LogError("[SkyV7] program-preparation-failed; no automatic retry in menu");
                    return;
                }
            }
            // Outside an active launch, the driver only advances retained work at 4 ms.
            if (bootstrap == null || !active)
            {
                TickRetainedWork();
                return;
            }

            // Live play means the sandbox scene with an active mode after a successful entry
            // release.
            bool nativePlayLive = SceneManager.GetActiveScene().name == "Sandbox_MVP0" &&
                OwnerInGame && runtimeOwner.ActiveMode is { } &&
                initialEntryReleased && !initialEntryAborted;
            // Same interval polling as the neighbour path. Unlike there, dirtiness is set only
            // when a controller is found.
            if (Time.unscaledTimeAsDouble >= runtimeNextSearch)
            {
                runtimeNextSearch = Time.unscaledTimeAsDouble + BootstrapSearchIntervalSec;
                runtimeWindow ??= FindFirstObjectByType<GateWindowManager>();
                if (runtimeSelection == null)
                {
                    runtimeSelection = FindFirstObjectByType<WorldObjectSelectionController>();
                    if (runtimeSelection != null)
                    {
                        runtimeSelection.Changed += OnRuntimeSelection;
                        runtimeDirty = true;
                    }
                }
            }
            var driver = runtime.GetDriver();
            if (driver == null)
                return;
            // Warmup runs while the enabled driver exists, and it can consume the frame.
            // neededWarmAtEntry is true when the current sector is not yet confirmed.
            if (active && entryWarmup != null &&
                EntryProgramBackend is { } warmProgramBackend &&
                runtimeProfile != null &&
                driver.Prepared.State == SkyStoreState.Enabled)
            {
                bool neededWarmAtEntry = !driver.IsConfirmedReady(store.SectorId);
                if (runtimeBackend is SkyV7WebGlBackend webGlBudget)
                    webGlBudget.BeginInitialEntryFrame(Time.frameCount);
                // Backends with an initial-entry burst skip warmup while a build is active, so the
                // two do not compete in one frame.
                if (!(runtimeBackend is ISkyInitialEntryBurstBackend &&
                        driver.Prepared.HasActiveBuild) &&
                    entryWarmup.Tick(
                        runtimeBackend, warmProgramBackend,
                        runtimeProfile.Size, runtimeProfile.Tile,
                        neededWarmAtEntry))
                {
                    programPreparationStarted = true;
                    return;
                }
            }
            // Remembered so the inventory is logged only after a topology recompute.
            bool topologyChanged = topologyDirty;
            if (topologyDirty)
            {
                // Until topology resolves, only retained work advances.
                if (!SkyRuntimeGameInputs.TryTopology(
                        runtimeWorld, bootstrap.LocalShipPlanePosition, out runtimeTopology,
                        NativeDemoBuild))
                {
                    TickRetainedWork();
                    return;
                }
                topologyDirty = false;
            }
            if (runtimeTopology == null)
            {
                TickRetainedWork();
                return;
            }

            // The prepared key deliberately excludes the destination (so a
            // neighbour change does not rebuild). But the cone preview must
            // re-resolve -- to the new destination, and back home when the gate
            // leaves the frustum.
            SkyCellHold holds = 0;
            if (runtimeWindow is { isActiveAndEnabled: true })
            {
                if (runtimeWindow.Preparation.IsActive && !HideNativeNeighborSets)
                    holds |= SkyCellHold.Window;
                if (runtimeWindow.HoldsSkyDestination)
                    holds |= SkyCellHold.Confirmation;
            }
            // The gate preparation destination, or 0 without an active preparation.
            int preparationTarget = runtimeWindow is { Preparation.IsActive: true }
                ? runtimeWindow.Preparation.DestSectorId
                : 0;
            bool preparationChanged = nativeObservedPreparationTarget != preparationTarget;
            nativeObservedPreparationTarget = preparationTarget;
            // Resyncs when inputs are dirty, the holds changed, the policy is missing, or, for
            // host backends, the preparation target changed.
            if (runtimeDirty || runtimeHolds != holds ||
                driver.Prepared.Policy == null ||
                dependencyBackend != null && preparationChanged)
            {
                var selected = SkyRuntimeGameInputs.SelectedDestination(
                    runtimeSession, runtimeWorld, bootstrap.LocalShipPlanePosition,
                    runtimeSelection?.Snapshot ?? default);
                // A forced gate destination overrides the player's selection.
                if (SkyV7GateView.TryForcedDestination(
                        runtimeWorld, bootstrap.LocalShipPlanePosition, out var forcedDestination))
                    selected = forcedDestination;
                var preparationSector = PreparationSectorForDriver(
                    HideNativeNeighborSets, preparationTarget);
                // Live play with pending demo inputs skips the tick. The dirty flag stays set, so
                // it retries next frame.
                if (NativeDemoBuild &&
                    nativePlayLive && bootstrap.DemoSkyInputsPending)
                    return;
                // The last argument enables demo sets only during live play with a host backend. A
                // failed sync leaves state dirty for retry.
                if (!driver.Synchronize(
                        runtimeTopology, selected, holds, preparationSector,
                        NativeDemoBuild &&
                        nativePlayLive &&
                        dependencyBackend is { } demoBackend))
                {
                    TickRetainedWork();
                    return;
                }
                // Re-evaluates demo fill against the prepared store after each successful sync.
                if (NativeDemoBuild)
                    SelectDemoFill(driver.Prepared);
                runtimeDirty = false;
                runtimeHolds = holds;
                if (topologyChanged)
                    Debug.Log($"[SkyV7] inventory sector={runtimeTopology.Sector} {SkyV7BackendFactory.Inventory(runtimeBackend)}");
            }
            // Flags covered demo entry for burst-capable backends before the client's first entry.
            bool demoProgramsEntryHold = !clientEnteredWorld &&
                runtimeBackend is ISkyInitialEntryBurstBackend;
            bool webGlEntryGate = demoProgramsEntryHold &&
                OwnerInGame &&
                !initialEntryReleased;
            bool coveredDemoEntry = webGlEntryGate;
            bool gateCoveredDemoEntry = coveredDemoEntry;
            // With a disk cache, demo fill waits until the cache inventory is read. Without a
            // cache it counts as ready at once.
            if (nativeDemoFill && !demoInventoryReady &&
                runtimeBackend is SkyV7NativeBackendAdapter inventoryNative)
            {
                demoInventoryReady = !inventoryNative.DiskCacheAvailable ||
                    driver.Prepared.DemoCacheInventoryReady(
                        inventoryNative.DemoCacheReadReady);
                if (!demoInventoryReady) return;
            }
            // Demo fill pushes covered-entry state to the budget. The policy and face list are
            // included only while launch cover hides an unreleased native launch for the current
            // session and demo list with a disk cache, together with a render check bound to those
            // values.
            if (nativeDemoFill && dependencyBackend != null)
            {
                nativeDemoSubmitted = true;
                bool coveredNativeNeighborSets =
                    NativeDemoBuild && nativeEntryHold &&
                    runtimeBootstrap != null &&
                    runtimeBootstrap.AwaitingWorldEntryRelease &&
                    runtimeOwner != null && runtimeOwner.HasOpaqueLaunchCover;
                (SkyCellPolicy Policy, IReadOnlyList<int> Faces)? coveredState = NativeDemoBuild &&
                    coveredNativeNeighborSets &&
                    !clientEnteredWorld &&
                    store.Core.SessionGeneration != null &&
                    ReferenceEquals(demoSectors, store.Core.DemoSectors) &&
                    runtimeBackend is SkyV7NativeBackendAdapter { DiskCacheAvailable: true } &&
                    driver.Prepared.Policy is { } coveredPolicy
                    ? (coveredPolicy, driver.Prepared.DemoSectors) : null;
                dependencyBackend.Budget.SetCoveredEntry(
                    Time.frameCount, coveredNativeNeighborSets,
                    coveredState, coveredState == null ? null :
                        NativeFaceRowsRenderCheck(driver, coveredState.Value.Policy, store.Core.SessionGeneration));
            }
            // Host backends tick with the native budget, WebGL with the scene budget. Elapsed time
            // is passed in milliseconds.
            driver.Tick(Time.frameCount, Time.unscaledDeltaTime * 1000f,
                dependencyBackend != null ? nativeFrameBudget : FrameGpuBudgetMs(),
                gateCoveredDemoEntry, nativeDemoFill, coveredNativeEntry);
            // After the entry gate lifts, a WebGL backend with a ready current cell keeps
            // preparing programs within the entry frame. A negative result aborts the entry.
            if (!webGlEntryGate && nativeEntryHold &&
                runtimeBackend is SkyV7WebGlBackend entryWebGl &&
                driver.Prepared.TryGetReady(SkyCellRole.Current, out int warmedSector))
            {
                entryWebGl.BeginInitialEntryFrame(Time.frameCount);
                int ready = entryWebGl.PreparePrograms(Time.frameCount, FrameGpuBudgetMs());
                programPreparationStarted = true;
                programPreparationOwner = runtimeOwner;
                programPreparationReady = ready > 0;
                if (ready < 0)
                {
                    AbortInitialWorldEntry(bootstrap, "program-preparation-failed");
                    return;
                }
            }
            // Refreshes the disk-copy predicate, then checks whether the launch guard can finish.
            ConfigureNativeNeighborWarmup(driver);
            FinishLaunchWork();
        }

        /// <summary>
        /// Keeps an existing driver advancing at the 4 ms budget when nothing else runs.
        /// </summary>
        private void TickRetainedWork() =>
            runtime?.Driver?.Tick(Time.frameCount, Time.unscaledDeltaTime * 1000f, 4.0);

        [System.Diagnostics.Conditional("DEVELOPMENT_BUILD")]
        private void ReportDevelopmentStoreState(string failureCheck = null)
        {
        }
        /// <summary>
        /// The WebGL demo set needs the demo entry feature and at least four resident cells.
        /// </summary>
        private bool SupportsWebGlDemoSet =>
            neighbourBackend is SkyV7WebGlBackend { DemoEntryEnabled: true } webGl &&
            webGl.ResidentCellCapacity >= 4;
        private bool HasWebGlDemoRequest =>
            SkyNeighbourEntryBudget.WaitForDemoSet(
                SupportsWebGlDemoSet, runtimeBootstrap?.DemoSkyInputsPending == true,
                store.Core.DemoSectors.Count);
        private bool AwaitingWebGlDemoSet => webGlEntryBudget is { Closed: false } &&
            HasWebGlDemoRequest;
        /// <summary>
        /// -1 when no demo request applies, 0 before a preview accessor exists, otherwise the
        /// number of demo sectors whose covered cells are ready.
        /// </summary>
        internal int WebGlDemoReadyCount
        {
            get
            {
                if (!HasWebGlDemoRequest)
                    return -1;
                if (webGlViewAccess == null)
                    return 0;
                int ready = 0;
                foreach (var sector in store.Core.DemoSectors)
                    if (webGlViewAccess.TryReadCoveredReady(sector))
                        ready++;
                return ready;
            }
        }
        /// <summary>
        /// True only when the count rose. E.g. from 2 to 3 it reports true, at 3 again false, and a
        /// fall to -1 resets the baseline.
        /// </summary>
        internal bool ConsumeWebGlDemoProgress()
        {
            var ready = WebGlDemoReadyCount;
            bool changed = ready > webGlDemoReportedReady;
            webGlDemoReportedReady = ready;
            return changed;
        }
        /// <summary>
        /// Neighbour path: hands out one lazily built accessor over the neighbour runtime for the
        /// expected active bootstrap. Guarded WebGL path: mirrors the native preview, returning
        /// true with a null accessor until the current recipe is Confirmed.
        /// </summary>
        internal bool TryReadWebGlPreview(
            NetworkBootstrap expected, out SkyV7WebGlPreparedViewAccess access,
            out int sector, out float saturation)
        {
            access = null;
            sector = 0;
            saturation = 1f;
            if (UsesWebGlNeighbourPresentation)
            {
                if (expected == null || expected != runtimeBootstrap ||
                    !RuntimeLaunchIsActive() ||
                    neighbourBackend is not SkyV7WebGlBackend { Supported: true })
                    return false;
                sector = expected.RenderStore?.CurrentSectorId ?? 0;
                TryReadNativeSaturation(sector, out saturation);
                return (access = webGlViewAccess ??= new SkyV7WebGlPreparedViewAccess(
                    neighbourRuntime, new SkyV7WebGlTextureBridge())) != null;
            }
            var cached = runtime?.Driver;
            if (expected == null || expected != runtimeBootstrap ||
                runtimeProfile == null ||
                runtimeBackend is not SkyV7WebGlBackend webGl ||
                !webGl.Supported ||
                cached == null || cached.Prepared.State != SkyStoreState.Enabled ||
                !RuntimeLaunchIsActive())
                return false;
            sector = expected.RenderStore.CurrentSectorId;
            // A new prepared store or backend disposes the old accessor before building its
            // replacement.
            if (!ReferenceEquals(webGlViewStore, cached.Prepared) ||
                !ReferenceEquals(webGlViewBackend, webGl))
            {
                DisposeWebGlPreview();
                webGlViewStore = cached.Prepared;
                webGlViewBackend = webGl;
                webGlViewAccess = new SkyV7WebGlPreparedViewAccess(
                    cached.Prepared, new SkyV7WebGlTextureBridge());
            }
            var status = store.Resolve(sector);
            if (status.State != SkyV7RecipeState.Confirmed || status.Input == null)
                return true;
            saturation = (float)SkyTonemap.DisplaySaturation(
                NebulaPaletteCatalog.Get(
                    status.Input.PaletteCatalogVersion, status.Input.FamilyId));
            access = webGlViewAccess;
            return true;
        }

        private void DisposeWebGlPreview()
        {
            webGlViewAccess?.Dispose();
            webGlViewAccess = null;
            webGlViewStore = null;
            webGlViewBackend = null;
        }

        /// <summary>
        /// WebGL neighbour entry gate. It holds until the current sector's covered cell is ready
        /// and, when a demo set is awaited, all four demo sectors are ready. It then closes the
        /// quota and releases, while still holding until the entry burst may reveal.
        /// </summary>
        private bool IsWebGlNeighbourEntryHeld(NetworkBootstrap expected)
        {
            if (expected == null || expected != runtimeBootstrap ||
                !isActiveAndEnabled || !RuntimeLaunchIsActive() ||
                !OwnerInGame)
                return false;
            // After release the hold continues only while the boosted burst has not drained.
            if (initialEntryReleased)
                return !WebGlEntryMayReveal();
            var guardStatus = LaunchGuardStatus;
            if (guardStatus < 0 ||
                (guardStatus == 1 && neighbourBackend is not SkyV7WebGlBackend { Supported: true }))
                return false;
            // Binds the entry to this bootstrap before the readiness reads.
            initialEntryBootstrap = expected;
            if (guardStatus == 0 ||
                !TryReadWebGlPreview(expected, out var access, out var sector, out _) ||
                access == null || sector <= 0 || !access.TryReadReady(sector, out _))
                return true;
            if (AwaitingWebGlDemoSet)
            {
                if (WebGlDemoReadyCount != 4)
                    return true;
                Debug.Log($"[SkyV7] platform=WebGl mode=ON event=demo-set-ready ready={WebGlDemoReadyCount} frame={Time.frameCount}");
            }
            CloseWebGlEntryQuota(false);
            ReleaseEntry();
            return !WebGlEntryMayReveal();
        }

        /// <summary>
        /// Records entry progress for the current sector's confirmed binding. Rendered packets are
        /// counted only while a covered or current generation is active.
        /// </summary>
        internal bool ConsumeWebGlEntryProgress(NetworkBootstrap expected)
        {
            if (expected == null || webGlEntryBudget == null ||
                initialEntryReleased || expected != runtimeBootstrap ||
                !OwnerInGame)
                return false;
            var status = store.Resolve(expected?.RenderStore?.CurrentSectorId ?? 0);
            int rendered = (neighbourRuntime.ActiveCoveredEntryGeneration >= 0 ||
                            neighbourRuntime.ActiveCurrentGeneration >= 0)
                ? neighbourExecutor?.ConfirmedPackets ?? 0 : 0;
            return webGlEntryBudget.RecordProgress(
                status.State == SkyV7RecipeState.Confirmed ? status.Binding : null,
                rendered);
        }

        /// <summary>
        /// Fresh per-entry quota state, starting at the flight quota of 4 ms with no boosted
        /// generation.
        /// </summary>
        private void BeginWebGlEntryQuota()
        {
            webGlEntryBudget = new SkyNeighbourEntryBudget();
            webGlBoostedWorkGeneration = -1;
            webGlEntryBurstDrained = false;
            webGlDemoReportedReady = 0;
            webGlCacheTopology = null;
            webGlCacheRevision = -1;
            webGlLastEntryQuota = 4d;
        }

        /// <summary>
        /// Chooses this frame's WebGL quota from the entry budget, 4 ms when there is none, and
        /// logs changes. It then updates the cache region and restore grant and ticks the runtime,
        /// using 12 ms for a fleet burst when the entry is not open.
        /// </summary>
        private void TickWebGlNeighbour(SkyNeighbourRuntime runtime)
        {
            var budget = webGlEntryBudget;
            bool entryOpen = RuntimeLaunchIsActive() &&
                OwnerInGame;
            bool timedOut = false;
            bool cancelledConfirm = false;
            // Outside an open launch, the covered set is cleared until the entry has been
            // released.
            if (!entryOpen && !initialEntryReleased)
                runtime.ClearCoveredEntrySet();
            bool coveredSet = entryOpen && AwaitingWebGlDemoSet;
            bool demoBurst = coveredSet
                ? cancelledConfirm && runtime.CanBoostCoveredEntrySet()
                : runtime.CanBoostCurrentWork();
            var quota = budget?.ForFrame(Time.frameCount, cancelledConfirm, demoBurst) ??
                4d;
            // Only a 12 ms quota counts as boosted, and boosted frames run in entry-burst work
            // mode.
            bool boosted = quota == 12d;
            if (quota != webGlLastEntryQuota)
            {
                webGlLastEntryQuota = quota;
                Debug.Log($"[SkyV7] platform=WebGl mode=ON event=entry-quota quotaMs={quota} " +
                          $"covered={cancelledConfirm}" +
                          $" gpuCap={(boosted ? "R28" : "4ms")}" +
                          $" workMode={(boosted ? "entry-burst" : "flight")} frame={Time.frameCount}");
            }
            UpdateWebGlCacheRegion(runtime, cancelledConfirm && entryOpen && budget is { Closed: false });
            if (neighbourBackend is SkyV7WebGlBackend grantedWebGl)
                grantedWebGl.SetCoveredRestoreGrant(
                    Time.frameCount, cancelledConfirm && boosted && coveredSet);
            // Fleet bursts are considered only when no entry is open, so they cannot stack on an
            // entry burst.
            bool fleetBurst = !entryOpen && UseWebGlFleetBurst(runtime);
            runtime.Tick(
                Time.frameCount, fleetBurst ? 12d : quota,
                !coveredSet || boosted && !WebGlEntryAwaitingReveal(),
                entryOpen, boosted, fleetBurst);
            if (timedOut)
                (neighbourBackend as SkyV7WebGlBackend)?.ObserveCoveredCache(
                    Time.frameCount, false, true, boosted && coveredSet);
            // Remembers the boosted covered generation so a timeout or cover loss can retire
            // exactly that work.
            if (boosted && runtime.ActiveCoveredEntryGeneration >= 0)
                webGlBoostedWorkGeneration = runtime.ActiveCoveredEntryGeneration;
        }

        /// <summary>
        /// Sends the cache region to the WebGL backend when the topology instance, store revision,
        /// selected destination or cover flag changed. Sectors without a presentation input get an
        /// empty hash.
        /// </summary>
        private void UpdateWebGlCacheRegion(SkyNeighbourRuntime runtime, bool covered)
        {
            if (neighbourBackend is not SkyV7WebGlBackend webGl ||
                !webGl.DemoCacheEnabled || runtimeTopology == null ||
                runtimeTopology.Sector != store.SectorId)
                return;
            int revision = store.Core.Revision;
            int destination = runtime.SelectedDestination;
            if (ReferenceEquals(webGlCacheTopology, runtimeTopology) &&
                webGlCacheRevision == revision &&
                webGlCacheDestination == destination &&
                webGlCacheCovered == covered)
                return;
            webGlCacheTopology = runtimeTopology;
            webGlCacheRevision = revision;
            webGlCacheDestination = destination;
            webGlCacheCovered = covered;
            webGl.SetCacheRegion(
                runtimeTopology, destination, covered,
                sector => SkyV7CpuStarCatalog.TryReadPresentationInput(
                    store.Core, sector, out _, out var sectorHash)
                    ? sectorHash.Value : "");
        }

        /// <summary>
        /// Prepared catalogs are read only while not in minimal mode and the WebGL demo cache is
        /// enabled. Otherwise the star catalog gets null.
        /// </summary>
        private bool CanReadWebGlPreparedCatalog() =>
            !LaunchGuardMinimalOnly &&
            neighbourBackend is SkyV7WebGlBackend { DemoCacheEnabled: true };

        private float[] ReadWebGlPreparedCatalog(SkyV7InputHash hash) =>
            CanReadWebGlPreparedCatalog()
                ? ((SkyV7WebGlBackend)neighbourBackend).ReadPreparedCatalog(hash.Value)
                : null;

        /// <summary>
        /// Closes the entry quota once. If any frame was boosted, it marks the covered cache done
        /// and retires the boosted work on timeout or cover loss. It then returns to 4 ms and ends
        /// the backend's burst.
        /// </summary>
        private void CloseWebGlEntryQuota(bool timedOut, bool coverLost = false)
        {
            var budget = webGlEntryBudget;
            if (budget == null || budget.Closed)
                return;
            budget.Close();
            // With no boosted frame there is no burst to end.
            if (budget.LastBoostedFrame < 0) return;
            (neighbourBackend as SkyV7WebGlBackend)?.ObserveCoveredCache(
                Time.frameCount, true, false, false);
            if (timedOut || coverLost)
                neighbourRuntime.RetireCoveredEntryWork(webGlBoostedWorkGeneration);
            // Deliberately no Mac drainer/prewarm here: on wasm every exclusive
            // quota is a real main-thread stall. Ordinary bounded play/drain owns
            // any remaining same-presentation readiness and retirement.
            webGlLastEntryQuota = 4d;
            (neighbourBackend as ISkyNeighbourEntryBurstBackend)?.EndCoveredEntryBurst(
                Time.frameCount);
            // Logged once per closed quota, after the burst has ended.
            Debug.Log($"[SkyV7] platform=WebGl mode=ON event=entry-quota-closed quotaMs=4 " +
                      $"timedOut={timedOut} coverLost={coverLost} lastBoostedFrame={budget.LastBoostedFrame} frame={Time.frameCount}");
        }

        /// <summary>
        /// Reveal is allowed with no budget or no boosted frame. Otherwise it waits until the
        /// budget allows reveal, with the burst marked drained once it is closed and neighbour work
        /// has retired.
        /// </summary>
        private bool WebGlEntryMayReveal()
        {
            var budget = webGlEntryBudget;
            if (budget == null || budget.LastBoostedFrame < 0)
                return true;
            if (!webGlEntryBurstDrained && budget.Closed &&
                neighbourBackend?.NeighbourWorkRetired == true)
            {
                webGlEntryBurstDrained = true;
                Debug.Log($"[SkyV7] platform=WebGl mode=ON event=entry-burst-drained frame={Time.frameCount}");
            }
            return budget.CanReveal(Time.frameCount, webGlEntryBurstDrained);
        }

        /// <summary>
        /// True while a boosted entry is unreleased and not yet revealable, no demo set is awaited,
        /// and the current sector already has ready work. TickWebGlNeighbour then withholds its
        /// tick-permission flag.
        /// </summary>
        private bool WebGlEntryAwaitingReveal() =>
            webGlEntryBudget is { LastBoostedFrame: >= 0 } budget &&
            OwnerInGame &&
            !initialEntryReleased &&
            (!budget.Closed || !WebGlEntryMayReveal()) &&
            !AwaitingWebGlDemoSet && neighbourRuntime.TryGetReadyWork(
                store.SectorId, out _);

        internal void ReportWebGlOpenWorldFrame(int sector) =>
            Debug.Log($"[SkyV7] platform=WebGl mode=ON event=entry-world-frame sector={sector} quotaMs={webGlLastEntryQuota} frame={Time.frameCount}");

        /// <summary>
        /// Picks the WebGL preview destination. Entering a new sector remembers the previous one as
        /// a return sector if it neighbours the new one. E.g. moving 5→7 with no selection or
        /// window returns 5, and selecting 9 clears the return and yields 9.
        /// </summary>
        private int WebGlNeighbourDestination(SectorTopology topology, int selected)
        {
            if (webGlPresentationSector != topology.Sector)
            {
                webGlReturnSector = topology.HasNeighbor(webGlPresentationSector)
                    ? webGlPresentationSector
                    : 0;
                webGlPresentationSector = topology.Sector;
            }
            if (!topology.HasNeighbor(webGlReturnSector))
                webGlReturnSector = 0;
            // With no selection, an active window toward a neighbour supplies the destination.
            if (selected <= 0 && windowManagerCanLock())
                selected = runtimeWindow.Preparation.DestSectorId;
            if (selected <= 0)
                return webGlReturnSector;
            if (selected != webGlReturnSector)
                webGlReturnSector = 0;
            return selected;

            bool windowManagerCanLock() => runtimeWindow is
                { Preparation.IsActive: true } &&
                topology.HasNeighbor(runtimeWindow.Preparation.DestSectorId);
        }

        /// <summary>
        /// Enters the immutable browser profile before the first WebGL renderer,
        /// topology, or authentication write. Configure cannot switch after
        /// NetworkBootstrap.Awake has created its store.
        /// </summary>
        internal static bool ConfigureFixedWebGlProfileIfNeeded(
            bool webGl, bool development, bool supported, GameLaunchState state,
            Action<string> log)
        {
            // Installs the fixed WebGL profile only when the policy says so and no profile exists
            // yet. Configure can still reject it.
            if (!SkyV7WebGlProfilePolicy.ShouldConfigure(
                    webGl, development, supported, state is GameLaunchState.EnteringGame or GameLaunchState.Connected,
                    runtimeProfile != null))
                return false;
            var profile = SkyV7WebGlProfilePolicy.CreateR29FixedProfile();
            if (!Configure(profile))
                return false;
            log("[SkyV7] webgl-profile size=" + profile.Size + " reason=r29-fixed");
            return true;
        }

        /// <summary>
        /// Set by the most recent Awake and cleared by that instance's OnDestroy. The static
        /// Configure reaches the live host through it.
        /// </summary>
        public static SkyRecipeStoreHost Current { get; private set; }
        public SkyRecipeStore Store => store;

        /// <summary>
        /// Creates the host after the first scene load unless one already exists.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void AutoSpawn()
        {
            // FindFirstObjectByType would include this object's own pre-Awake
            // registration; test the Any search while DontDestroyOnLoad is false.
            if (FindAnyObjectByType<SkyRecipeStoreHost>() != null) return;
            // Awake runs inside AddComponent, so the host is live before this call returns.
            new GameObject("SkyRecipeStoreHost").AddComponent<SkyRecipeStoreHost>();
        }

        private void Awake()
        {
            // Persists across scene loads only in play mode.
            if (Application.isPlaying)
                DontDestroyOnLoad(gameObject);
            Current = this;
            // The star catalog needs the WebGL backend callbacks. The neighbour runtime that
            // creates that backend is built next.
            screenStarCatalog = new SkyV7CpuStarCatalog(
                store.Core, ReadWebGlPreparedCatalog, CanReadWebGlPreparedCatalog);
            // The neighbour runtime decides the path. Entry warmup and runtime setup check it, so
            // their order matters.
            InitializeNeighbourRuntime();
            if (neighbourRuntime == null)
                InitializeEntryWarmup();
            InitializeRuntime();
            SceneManager.sceneLoaded += OnSceneLoaded;
            // Attaches immediately if a bootstrap is already loaded. Otherwise Update polls for
            // one.
            TryAttachBootstrap();
        }

        /// <summary>
        /// Unhooks the scene and warm-input events, disposes the runtime and star catalog, and
        /// detaches the store. Current is cleared only if it still points here.
        /// </summary>
        private void OnDestroy()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
            store.Core.VerifiedInputAccepted -= OnVerifiedWarmInput;
            DisposeRuntime();
            screenStarCatalog?.Dispose();
            screenStarCatalog = null;
            store.Detach();
            if (Current == this) Current = null;
        }

        // Universe-grid brightness source. The store outlives the sandbox
        // bootstrap, and the grid disposes itself with the Main Menu background
        // (R18), so a Sandbox-only lookup meant no MainMenu star data ever loaded.
        internal bool TryReadScreenStarData(int sector, out float[] bright)
        {
            bright = null;
            // False when the catalog is gone or has no data for the sector.
            return screenStarCatalog != null && screenStarCatalog.TryGet(sector, out bright);
        }

        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // Re-bind against the NEW NetworkBootstrap instance -- the old one is
            // being destroyed along with its scene.
            TryAttachBootstrap();
        }

        /// <summary>
        /// Polls for a bootstrap at the search interval until one is found, then logs changes of
        /// the store's own sector state each frame.
        /// </summary>
        private void Update()
        {
            if (bootstrap == null)
            {
                if (Time.unscaledTimeAsDouble < nextSearchAt) return;
                nextSearchAt = Time.unscaledTimeAsDouble + BootstrapSearchIntervalSec;
                TryAttachBootstrap();
                if (bootstrap == null) return;
            }
            LogOwnSectorOnChange();
        }

        /// <summary>
        /// Binds the store and runtime inputs to a newly found bootstrap. The same bootstrap is
        /// ignored.
        /// </summary>
        private void TryAttachBootstrap()
        {
            if (FindFirstObjectByType<NetworkBootstrap>() is not { } found || ReferenceEquals(found, bootstrap))
                return;
            // Programs are preserved only on the first attach, when preparation is allowed and no
            // enabled driver is running.
            preserveProgramsForAttach = bootstrap == null && CanPreparePrograms() &&
                (runtime?.Driver == null ||
                 runtime.Driver.Prepared.State == SkyStoreState.Disabled);
            try
            {
                DetachRuntimeInputs();
                // The store resets its session before switching to the new bootstrap.
                store.OnSessionReset();
                bootstrap = found;
                store.Attach(found);
                AttachRuntimeInputs(found);
            }
            finally
            {
                // The finally clears the flag even if attaching throws, so a later StopRuntime
                // does full teardown.
                preserveProgramsForAttach = false;
            }
        }

        /// <summary>
        /// Logs the resolved status of the store's sector when its context generation or state
        /// changes. Sector 0 or below is skipped.
        /// </summary>
        private void LogOwnSectorOnChange()
        {
            if (store.SectorId <= 0) return;
            var status = store.Resolve(store.SectorId);
            if (loggedGeneration == store.ContextGeneration && loggedState == status.State) return;
            loggedGeneration = store.ContextGeneration;
            loggedState = status.State;
            Debug.Log($"[SkyV7] {status}");
        }
    }
}
