using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ALRALOR.Network.Docking;
using ALRALOR.Network.Personal;
using ALRALOR.Network.Session;
using ALRALOR.Network.World;
using UnixTimeProvider = System.Func<long>;
using UnityEngine;

namespace ALRALOR.Network
{
    /// <summary>
    /// Top-level networking driver — instantiates all layers (Transport+SM+Queue+Resolver+Telemetry)
    /// from a single NetworkConfig, exposes Update-loop pump, and dispatches server snapshots to
    /// per-entity consumers.
    ///
    /// Reconnect scheduling:
    ///   - SM Reconnecting → retry delay (backoff + jitter)
    ///   - delay elapsed → SM.OnRetryAttempt + WebSocketTransport.Connect
    ///   - Budget exhaust → SM.OnRetryBudgetExhausted
    ///
    /// Connect запускается в Start (или отложенно, после отрисовки мира); per-frame Update pumps
    /// transport + health check + heartbeat + reconnect scheduling.
    /// </summary>
    [DefaultExecutionOrder(-100)]
    [DisallowMultipleComponent]
    public sealed class NetworkBootstrap : MonoBehaviour
    {
        /// <summary>
        /// Awake falls back to Resources/NetworkConfig when this is unset; if neither exists the
        /// component disables itself and no layer is built, so every later path sees null layers.
        /// </summary>
        [Header("Config")]
        [SerializeField] private NetworkConfig config;
        [Header("Behavior")]
        [Tooltip("Если включено — Connect() выполняется в Start. Иначе driver должен вызвать ConnectExternally() сам (например, после main menu).")]
        [SerializeField] private bool autoConnectOnStart = true;
        [Tooltip("Период health check в секундах. SM пересматривает Connected/Degraded переходы.")]
        [SerializeField] private float healthCheckIntervalS = 0.5f;
        [Tooltip("Период keepalive heartbeat в секундах. При Connected состоянии отправляется PlayerInputProto с zero-intent чтобы сервер обновил LastSeenUtc и не удалил клиента после 60s grace period (ConnectionManager.RemoveStaleConnections). 5s — 12x margin до server cleanup трешолда.")]
        [SerializeField] private float heartbeatIntervalS = 5f;
        [Tooltip("MVP-0 default FA state для keepalive heartbeat. true = FA:ON соответствует spawn-state. Меняется только когда Sprint 3+ PR подключит user-driven FA toggle.")]
        [SerializeField] private bool currentFlightAssist = true;
        [Tooltip("Verbose periodic diagnostics (Debug.Log per snapshot/input). Первые 5 snapshots всегда логируются для bring-up. Включать только при отладке сети — Console pressure на subjective FPS gate (PR-3 iter 11 M1).")]
        [SerializeField] private bool verboseDiagnostics = false;
        /// <summary>
        /// Passed to the F2 readout model on every read of F2Readout and exposed unchanged as
        /// F2DisplayConfig.
        /// </summary>
        [SerializeField] private ALRALOR.Network.F2.F2HudDisplayConfig f2HudConfig = new ALRALOR.Network.F2.F2HudDisplayConfig();

        /// <summary>
        /// These five layers are created together in Awake; WireEvents subscribes nothing unless
        /// all five exist, and test hooks may replace them individually.
        /// </summary>
        private WebSocketTransport transport;
        private ConnectionStateMachine sm;
        private SnapshotQueue queue;
        private LocalEntityResolver resolver;
        private NetworkTelemetry telemetry;
        /// <summary>
        /// Turns a source tick, the environment step duration and the snapshot age into a presented
        /// tick and fraction; reset whenever the transport is invalidated or the connection or
        /// session generation changes.
        /// </summary>
        private readonly EnvironmentPresentationClock environmentPresentationClock = new EnvironmentPresentationClock();

        /// <summary>
        /// A hold started at monotonic time 1000 ms is cancelled by the first presentation request
        /// after 1250 ms, or at once if the simulation is stopped.
        /// </summary>
        private const double EnvironmentPresentationHoldLimitMs = 250d;
        private readonly ALRALOR.Network.World.SectorPreviewStore sectorPreviews = new ALRALOR.Network.World.SectorPreviewStore();
        private Docking.StationProximityTracker stationProximity;

        private ALRALOR.Network.World.RemoteEntitySmoother remoteSmoother;
        private ALRALOR.Network.World.RenderSnapshotStore renderStore;
        private UnixTimeProvider snapshotNowProviderMs;
        private Func<double> environmentMonotonicNowProviderMs;
        /// <summary>
        /// Monotonic start time and the environment token a sector-change hold was opened for;
        /// while set and no snapshot tick is applied, presentation keeps reusing the last presented
        /// tick.
        /// </summary>
        private (double Started, ALRALOR.Shared.Proto.EnvironmentContextToken Request)? environmentPresentationHold;
        /// <summary>
        /// Last presented tick with the transport generation and session generation it was produced
        /// under; a later mismatch makes PrepareEnvironmentPresentationContext reset the clock.
        /// </summary>
        private (ulong Tick, uint Generation, string Session)? lastEnvironmentPresentation;
        /// <summary>
        /// Set only when an active hold is cancelled; it forces the next clock sample to resume
        /// instead of continuing, and is cleared after that one sample.
        /// </summary>
        private bool environmentPresentationNeedsResume;
        private AdaptiveRenderBuffer adaptiveBuffer;
        private ALRALOR.Network.World.EntityKindRegistry entityKinds;
        private ALRALOR.Shared.Proto.ControlContextProto worldContext;
        private PlayerSessionStore playerSession;
        private World.GateReadinessStore gateReadinessStore;
        /// <summary>
        /// Static so an endpoint chosen before this component's Awake is still picked up; the lock
        /// serialises set, conditional clear and take, and a take empties the slot so each endpoint
        /// is used once.
        /// </summary>
        private static ConnectionEndpoint pendingEndpoint;
        private static readonly object PendingEndpointLock = new object();
        /// <summary>
        /// The transport and state machine instances our handlers are currently attached to, so
        /// rewiring detaches the previous instance first and never subscribes the same instance
        /// twice.
        /// </summary>
        private WebSocketTransport transportWithEvents;
        private ConnectionStateMachine stateMachineWithEvents;
        /// <summary>
        /// Created lazily by the first ShutdownAsync call and reused by later calls.
        /// </summary>
        private NetworkShutdownCore shutdownCore;
        /// <summary>
        /// Clone of the control context for the last applied local snapshot; the root context is
        /// copied from it only after ReportLocalRootPoseApplied confirms a pose for that same tick.
        /// </summary>
        private ALRALOR.Shared.Proto.ControlContextProto appliedLocalSnapshotContext;
        private ALRALOR.Shared.Proto.ControlContextProto appliedLocalRootContext;
        /// <summary>
        /// Cached motion from the renderer, valid only for the snapshot revision and frame number
        /// stored beside it; a frame of -1 can never match Time.frameCount, so it invalidates the
        /// cache.
        /// </summary>
        private RenderedShipMotion renderedShipMotion;
        private long renderedShipMotionRevision;
        private int renderedShipMotionFrame;
        public const string IncompatibleServerMessage = "Protocol mismatch.";
        /// <summary>
        /// Identity last bound by SyncF2Context; f2Synced false forces a full rebind on the next
        /// call even if session, version and ship are unchanged.
        /// </summary>
        private string f2SyncedSession;
        private ulong f2SyncedVersion;
        private string f2SyncedShip;
        private bool f2Synced;
        private bool hasLocalShipState;
        /// <summary>
        /// New entity id from the last migration message; it is applied to the resolver only when a
        /// snapshot's sector id flips, and a zero id from the server is stored as null.
        /// </summary>
        private uint? _pendingSectorEntityId;
        private bool _sectorMigrationInFlight;
        /// <summary>
        /// Source sector, destination sector and gate of a migration decided as seamless; null for
        /// hard cuts and cleared once the flip or a control change lands.
        /// </summary>
        private (int Source, int Destination, uint Gate)? seamlessPreviewInFlight;
        private Func<float> _migrationMarkerNowProviderS;
        private SeamlessEligibilityProvider _seamlessEligibility;
        private Func<bool> _worldEntryHold;
        private SeamlessPortalContext? _pendingSeamlessPortal;
        /// <summary>
        /// Number of WaitForWorldEntryReleaseAsync calls still polling; AwaitingWorldEntryRelease
        /// is true while it is above zero.
        /// </summary>
        private int worldEntryWaiters;
        /// <summary>
        /// Completed at most once, with the first outcome TryRecordLaunchOutcome lets through; it
        /// is never replaced, so later reconnects cannot change the launch result.
        /// </summary>
        private readonly System.Threading.Tasks.TaskCompletionSource<InitialConnectionResult> initialConnectionOutcome
            = new System.Threading.Tasks.TaskCompletionSource<InitialConnectionResult>();
        private readonly ALRALOR.Network.F2.F2ShipDescriptorCache f2Descriptors = new ALRALOR.Network.F2.F2ShipDescriptorCache();
        private readonly ALRALOR.Network.F2.F2FlightScheduleIngest f2Flight = new ALRALOR.Network.F2.F2FlightScheduleIngest();
        private readonly ALRALOR.Network.F2.F2ShipReadoutModel f2Readout = new ALRALOR.Network.F2.F2ShipReadoutModel(null);
        private readonly ALRALOR.Network.F2.F2RestartIntentSequence f2RestartSequence = new ALRALOR.Network.F2.F2RestartIntentSequence();
        /// <summary>
        /// Evaluated on every call rather than cached, so a launch mode set after Awake is seen by
        /// AuthorizeConnect and the log lines.
        /// </summary>
        private Func<GameWorldMode?> launchModeSource = () => GameLaunchCoordinator.ResolveOwner()?.ActiveMode;
        public float LocalMaxHealth { get; private set; }
        public event Action F2PresentationChanged;
        /// <summary>
        /// Values for which F2PresentationChanged was last raised; the event fires only when the
        /// readout revision, power revision or max health differs from these.
        /// </summary>
        private int publishedF2Revision = -1;
        private int publishedF2PowerRevision = -1;
        private float publishedMaxHealth;
        /// <summary>
        /// Per-identity memory for LogF2ReadoutState, so each readout state change is logged once
        /// per session, ship and version.
        /// </summary>
        private string diagnosticF2Session;
        private string diagnosticF2Ship;
        private ulong diagnosticF2Version;
        private ALRALOR.Network.F2.F2ReadoutState? diagnosticF2State;
        private bool diagnosticF2Ready;

        /// <summary>
        /// Returns the fleet entry whose instance id equals both the session's active ship and the
        /// control context's ship; while those two disagree, for example mid-switch, it returns
        /// null.
        /// </summary>
        private ALRALOR.Shared.Proto.FleetShipProto F2ActiveShip
        {
            get
            {
                var store = playerSession;
                return store == null ? null : store.Fleet.FirstOrDefault(ship =>
                    ship.ShipInstanceId == playerSession.ActiveShipInstanceId &&
                    ship.ShipInstanceId == LocalControlContext?.ShipInstanceId);
            }
        }
        /// <summary>
        /// Null unless max health is positive and the active ship is found; with Health 750 and
        /// LocalMaxHealth 1000 the result is 0.75.
        /// </summary>
        public double? F2HullFraction { get { var ship = F2ActiveShip; return LocalMaxHealth > 0f && ship != null ? ship.Health / (double)LocalMaxHealth : null; } }
        /// <summary>
        /// Computed only when the readout is Ready and an active ship exists; reading F2Readout
        /// here also advances the readout model and transition journal.
        /// </summary>
        public int? F2Integrity => F2Readout.State == ALRALOR.Network.F2.F2ReadoutState.Ready && F2ActiveShip != null
            ? ALRALOR.Network.F2.StationIntegrityAggregate.Compute(F2ActiveShip.Health, LocalMaxHealth, F2Readout.ModulePanels)
            : null;

        /// <summary>
        /// Logs a line only when the readout state changes within one control identity, and labels
        /// the reason for a non-Ready state from the model and context.
        /// </summary>
        private void LogF2ReadoutState(ALRALOR.Network.F2.F2ShipReadoutModel model)
        {
            var context = LocalControlContext;
            // A new session, ship or context version wipes the remembered state, so the first
            // state seen under the new identity is logged again.
            if (diagnosticF2Session != context?.SessionGeneration || diagnosticF2Ship != context?.ShipInstanceId ||
                diagnosticF2Version != (context?.Version ?? 0))
            {
                diagnosticF2Session = context?.SessionGeneration;
                diagnosticF2Ship = context?.ShipInstanceId;
                diagnosticF2Version = context?.Version ?? 0;
                diagnosticF2State = null;
                diagnosticF2Ready = false;
            }
            // Repeated calls in the same state return here, which keeps per-snapshot publishing
            // from flooding the log.
            if (diagnosticF2State == model.State) return;
            var previous = diagnosticF2State;
            diagnosticF2State = model.State;
            var identity = $"transport={transport?.GetType().Name ?? "none"} mode={launchModeSource()?.ToString() ?? "unknown"} ship={context?.ShipInstanceId ?? "none"}";
            if (model.State == ALRALOR.Network.F2.F2ReadoutState.Ready)
            {
                // The first Ready for an identity is labelled as coming from Legacy, because the
                // previous state was wiped with the identity; later ones show the real previous
                // state.
                var transition = diagnosticF2Ready ? $"{previous} -> Ready" : "Legacy -> Ready"; diagnosticF2Ready = true;
                Debug.Log(FormattableString.Invariant(
                    $"[NetworkBootstrap] F2 readout {transition}: {identity} descriptor={F2Descriptors.CurrentSha} readoutTick={model.Readout.Tick} temperature={model.Readout.TemperatureK:F1}K"));
            }
            else
            {
                // Legacy without any control context reports no-control-context, Legacy with a
                // context reports context-without-f2; any other non-Ready state reports
                // descriptor-pending when no descriptor is bound, otherwise
                // readout-pending-or-invalid.
                var reason = model.State == ALRALOR.Network.F2.F2ReadoutState.Legacy ? context == null ? "no-control-context" : "context-without-f2" : model.Descriptor == null ? "descriptor-pending" : "readout-pending-or-invalid";
                Debug.Log($"[NetworkBootstrap] F2 readout {model.State}: reason={reason} {identity}");
            }
        }

        /// <summary>
        /// Called after snapshots, descriptors, companions and context rebinds; it reads F2Readout,
        /// which updates the model, then raises F2PresentationChanged only if something visible
        /// changed.
        /// </summary>
        private void PublishF2Presentation()
        {
            var model = F2Readout;
            LogF2ReadoutState(model);
            var maxHealth = LocalMaxHealth;
            // Comparing these three values suppresses the event when a snapshot changed nothing
            // shown, for example a snapshot that leaves the readout revision and max health as
            // they were.
            if (publishedF2Revision == model.Revision && publishedF2PowerRevision == model.PowerRevision && publishedMaxHealth == maxHealth) return;
            publishedF2Revision = model.Revision; publishedF2PowerRevision = model.PowerRevision; publishedMaxHealth = maxHealth;
            F2PresentationChanged?.Invoke();
        }

        public event Action ServicesChanged;
        /// <summary>
        /// Routes a service quote to the client slot for its kind and sends back any confirm that
        /// slot produces.
        /// </summary>
        private void OnServiceQuote(ALRALOR.Shared.Proto.ShipServiceQuoteProto quote)
        {
            // Kind values start at 1: kind 1 maps to slot 0 and kind 3 to slot 2, while kind 0
            // gives -1 and kind 4 gives 3, both outside the three slots and ignored.
            int index = (int)quote.Kind - 1;
            if (index >= 0 && index < F2Services.Length)
            {
                var confirm = F2Services[index].Receive(quote);
                if (confirm != null) transport?.SendShipServiceConfirm(confirm);
            }
            // Raised even for an ignored kind, so listeners refresh on every quote.
            ServicesChanged?.Invoke();
        }

        private readonly System.Collections.Generic.HashSet<string> serviceEvents = new System.Collections.Generic.HashSet<string>();
        /// <summary>
        /// Every service slot sees every result and picks out its own; an Applied result also
        /// publishes a player action event once per operation.
        /// </summary>
        private void OnServiceResult(ALRALOR.Shared.Proto.ShipServiceResultProto result)
        {
        foreach (var client in F2Services)
        {
            client.Receive(result);
        }

        if (result.Status == ALRALOR.Shared.Proto.ShipServiceStatusProto.ShipServiceStatusApplied)
        {
            // The key joins session generation, ship id and operation number, for example
            // "g1:shipA:7", so a repeated Applied result for the same operation publishes nothing.
            var key = LocalControlContext?.SessionGeneration + ":" + LocalControlContext?.ShipInstanceId + ":" + result.OperationNumber;
            if (serviceEvents.Add(key))
            {
                ALRALOR.Network.Signals.PlayerActionEventHub.Shared.Publish(ALRALOR.Network.Signals.PlayerActionEvent.F2(
                    ALRALOR.Network.Signals.PlayerActionKind.F2ServiceApplied, "Service applied", LocalControlContext?.ShipInstanceId ?? "", 0, 0));
            }
        }

        ServicesChanged?.Invoke();
        }

        /// <summary>
        /// Exactly three slots, indexed by quote kind minus one; SyncF2Context and
        /// OnFleetControlChanged reset all of them.
        /// </summary>
        public ALRALOR.Network.F2.F2ServiceClientState[] F2Services { get; } = new[]{new ALRALOR.Network.F2.F2ServiceClientState(),new ALRALOR.Network.F2.F2ServiceClientState(),new ALRALOR.Network.F2.F2ServiceClientState()};
        public string InsurancePendingShip { get; private set; } = "";
        public string InsuranceNotice { get; private set; } = "";
        private string insuranceOperation = "";
        /// <summary>
        /// Handles only the result for the operation this client started; a successful result that
        /// changed control rebinds F2 and adopts the new context before the notice is written.
        /// </summary>
        private void OnInsuranceResult(ALRALOR.Shared.Proto.FleetInsuranceResultProto result)
        {
            // A result with another operation id, or arriving when no request is pending (empty
            // id), is dropped without touching the notice.
            if (result.OperationId != insuranceOperation) return;
            if (result.Success && result.ControlChanged && transport?.ControlContext != null) { SyncF2Context(); FleetPreparation.AdoptCommitted(transport.ControlContext); }
            if (result.Success) ALRALOR.Network.Signals.PlayerActionEventHub.Shared.Publish(ALRALOR.Network.Signals.PlayerActionEvent.F2(
                ALRALOR.Network.Signals.PlayerActionKind.F2InsuranceApplied, "Insurance replacement issued: #" + result.NewShipNumber, result.NewShipInstanceId, 0, 0));
            // Success shows the new ship number, failure shows the mapped reason; either way the
            // pending ship and operation id are cleared so a new request can start.
            InsuranceNotice = result.Success ? "Replacement issued: #" + result.NewShipNumber : ALRALOR.Network.F2.F2ServiceClientState.Reason(result.Reason); InsurancePendingShip = ""; insuranceOperation = "";
            ServicesChanged?.Invoke();
        }
        /// <summary>
        /// Sends an insurance request for a ship and reports whether the send succeeded; the result
        /// arrives later through OnInsuranceResult.
        /// </summary>
        public async Task<bool> RequestInsurance(string ship)
        {
            // Refused without a transport or an F2 control context, or while a request for a
            // different ship is still pending; retrying the same ship passes.
            if (transport == null || LocalControlContext?.F2 == null || (InsurancePendingShip.Length > 0 && InsurancePendingShip != ship)) return false;
            // The operation id is generated only when none is pending, so a retry for the same
            // ship resends the same id; the "N" format gives 32 hex digits without hyphens.
            if (insuranceOperation.Length == 0) { insuranceOperation = System.Guid.NewGuid().ToString("N"); InsurancePendingShip = ship; }
            InsuranceNotice = "Pending — retry sends the same replacement request"; ServicesChanged?.Invoke();
            return await transport.SendFleetInsurance(insuranceOperation, ship);
        }

        /// <summary>
        /// Both brake members derive their answer from the flight schedule and the tick of the last
        /// snapshot it has seen.
        /// </summary>
        public float F2BrakeAcceleration(float nominal)
        { return ALRALOR.Network.F2.F2BrakeAvailability.Acceleration(nominal, F2Flight.Schedule, F2Flight.LastSnapshotTick); }
        public string F2BrakeText => ALRALOR.Network.F2.F2BrakeAvailability.Text(
            F2Flight.Schedule, F2Flight.LastSnapshotTick, F2Readout.LimitReason(1));
        /// <summary>
        /// Publishes transition entries only once a readout exists; it is rebound on context
        /// changes and advanced on every F2Readout read.
        /// </summary>
        private readonly ALRALOR.Network.F2.F2TransitionJournal f2Journal = new ALRALOR.Network.F2.F2TransitionJournal(requireReadout: true);
        private readonly ALRALOR.Network.F2.F2LowReserveTransitions lowReserves = new ALRALOR.Network.F2.F2LowReserveTransitions();
        private bool journalWired;

        /// <summary>
        /// Publishes FUEL LOW and ENERGY LOW events on the edges reported by the low-reserve
        /// tracker; bit 1 marks a fuel edge and bit 2 an energy edge, so a value of 3 publishes
        /// both.
        /// </summary>
        private void ObserveF2Low()
        {
            // Nothing is observed unless the readout is Ready, so edges are evaluated only against
            // valid readouts.
            var m = F2Readout; if (m.State != ALRALOR.Network.F2.F2ReadoutState.Ready) return;
            int edge = lowReserves.Observe(m.FuelLow, m.EnergyLow);
            if ((edge & 1) != 0) ALRALOR.Network.Signals.PlayerActionEventHub.Shared.Publish(ALRALOR.Network.Signals.PlayerActionEvent.F2(
                ALRALOR.Network.Signals.PlayerActionKind.F2FuelLow, "FUEL LOW", LocalControlContext?.ShipInstanceId ?? "", 0, 0));
            if ((edge & 2) != 0) ALRALOR.Network.Signals.PlayerActionEventHub.Shared.Publish(ALRALOR.Network.Signals.PlayerActionEvent.F2(
                ALRALOR.Network.Signals.PlayerActionKind.F2EnergyLow, "ENERGY LOW", LocalControlContext?.ShipInstanceId ?? "", 0, 0));
        }

        /// <summary>
        /// Feeds a batch of F2 transitions into the journal, subscribing the journal's Published
        /// event to the player action hub on first use.
        /// </summary>
        private void OnF2Transitions(ALRALOR.Shared.Proto.ControlContextProto context, ALRALOR.Shared.Proto.F2TransitionEventsProto batch)
        {
            // The journalWired flag makes the subscription happen once, so each journal entry
            // reaches the hub a single time.
            if (!journalWired) { f2Journal.Published += entry => ALRALOR.Network.Signals.PlayerActionEventHub.Shared.Publish(
                ALRALOR.Network.Signals.PlayerActionEvent.F2(ALRALOR.Network.Signals.PlayerActionKind.F2Transition, entry.Text, entry.Ship, entry.Sequence, entry.Kind)); journalWired = true; }
            // Rebinding first makes the journal and descriptors match the current control context
            // before the batch is checked against it.
            SyncF2Context();
            f2Journal.Accept(context, batch, F2Descriptors.Current);
        }

        public WebSocketTransport Transport => transport;
        public bool FleetSkyPreparationEnabled => false;

        /// <summary>
        /// Marks the switch pending before sending and reverts the status if the send fails; the
        /// final status comes from OnFleetSwitchCompleted.
        /// </summary>
        public async Task<bool> SwitchOwnedShip(string instanceId)
        {
            if (transport == null || playerSession == null) return false;
            playerSession.FleetSwitchPending = true;
            playerSession.FleetStatus = "Transferring control…";
            bool sent = await transport.SendFleetSwitch(instanceId);
            if (!sent)
            {
                playerSession.FleetSwitchPending = false;
                playerSession.FleetStatus = "Connection unavailable. Try again.";
            }
            return sent;
        }
        /// <summary>
        /// Sector-targeted switch: the transport hands a ticket to the callback, and only when
        /// authorize accepts it is the switch marked pending.
        /// </summary>
        public async Task<bool> SwitchOwnedShip(
            string instanceId, int targetSector, Func<ulong, bool> authorize)
        {
            var session = playerSession;
            if (transport == null || session == null)
            {
                return false;
            }

            bool admitted = false;
            // Declining the ticket returns false to the transport and leaves the session status
            // untouched.
            bool sent = await transport.SendFleetSwitch(instanceId, targetSector, ticket =>
            {
                if (!authorize(ticket)) return false;
                admitted = true; session.FleetSwitchPending = true;
                session.FleetStatus = "Transferring control…"; return true;
            });

            // Reverts the status only if the switch was admitted, the send failed and the session
            // store is still the same object it was before the await.
            if (admitted && !sent && ReferenceEquals(playerSession, session))
            {
                session.FleetSwitchPending = false;
                session.FleetStatus = "Connection unavailable. Try again.";
            }

            return sent;
        }

        public event Action<ALRALOR.Shared.Proto.FleetSkyPrepareResponseProto> FleetSkyPreparationReceived;

        /// <summary>
        /// Returns false without a transport; otherwise the transport's own send result is passed
        /// through and the response later arrives via FleetSkyPreparationReceived.
        /// </summary>
        public Task<bool> RequestFleetSkyPreparation(
            ulong requestId, string instanceId, int sectorId) =>
            transport == null ? Task.FromResult(false) :
            transport.RequestFleetSkyPreparation(requestId, instanceId, sectorId);

        /// <summary>
        /// Responses are forwarded only while Connected or Degraded; any that arrive in other
        /// states are dropped.
        /// </summary>
        private void OnFleetSkyPreparationReceived(ALRALOR.Shared.Proto.FleetSkyPrepareResponseProto result)
        {
            if (sm?.State == ConnectionState.Connected || sm?.State == ConnectionState.Degraded)
            {
                FleetSkyPreparationReceived?.Invoke(result);
            }
        }

        /// <summary>
        /// A successful switch rebinds F2 and commits the prepared fleet operation against the new
        /// control context; a failure rejects that operation with the server's reason.
        /// </summary>
        private void OnFleetSwitchCompleted(ALRALOR.Shared.Proto.FleetSwitchResultProto result)
        {
            if (result.Success)
            {
                SyncF2Context();
            }
            if (result.Success && transport?.ControlContext != null)
            {
                FleetPreparation.MarkCommitted(FleetPreparation.OperationId, result.RequestId, transport.ControlContext);
            }
            else if (!result.Success)
            {
                FleetPreparation.Reject(FleetPreparation.OperationId, result.RequestId, result.Reason);
            }
            if (playerSession != null)
            {
                playerSession.FleetSwitchPending = false;
                // Success clears the status; "save_failed" gets its own message saying control did
                // not change; any other failure reason shows the generic unavailable text.
                playerSession.FleetStatus = result.Success
                    ? string.Empty
                    : result.Reason == "save_failed"
                        ? "Progress could not be saved. Control has not changed."
                        : "This ship is unavailable.";
            }
        }

        /// <summary>
        /// Both getters return a fresh clone on every read, so callers cannot change the stored
        /// contexts.
        /// </summary>
        public ALRALOR.Shared.Proto.ControlContextProto AppliedLocalSnapshotContext =>
            appliedLocalSnapshotContext?.Clone();
        public ALRALOR.Shared.Proto.ControlContextProto AppliedLocalRootContext =>
            appliedLocalRootContext?.Clone();
        public long LocalRootPoseRevision { get; private set; }
        public Transform AppliedLocalRoot { get; private set; }
        public long LocalSnapshotRevision { get; private set; }
        public ulong AppliedLocalSnapshotTick { get; private set; }
        public event Action<ALRALOR.Shared.Proto.ControlContextProto, ulong>
            LocalSnapshotApplied;
        /// <summary>
        /// Accepted only when the renderer reports a pose for the tick of the applied snapshot and
        /// the applied context still matches the transport's; otherwise the report is ignored.
        /// </summary>
        public void ReportLocalRootPoseApplied(Transform root, ulong snapshotTick)
        {
            if (!HasLocalShipState || appliedLocalSnapshotContext == null ||
                snapshotTick != AppliedLocalSnapshotTick ||
                !FleetPreparationState.SameContext(appliedLocalSnapshotContext, transport?.ControlContext)) return;
            appliedLocalRootContext = appliedLocalSnapshotContext.Clone();
            // Copying the snapshot revision lets later readers check that the rendered root pose
            // belongs to the latest applied snapshot.
            LocalRootPoseRevision = LocalSnapshotRevision; AppliedLocalRoot = root;
        }

        public bool MotionGridRequested { get; private set; }
        /// <summary>
        /// Rendered ship motion in the sector plane, tagged with the sector and hull of the context
        /// it was rendered for.
        /// </summary>
        public readonly struct RenderedShipMotion
        {
            public readonly Transform Root;
            public readonly Transform Anchor;
            public readonly Vector2 SectorPosition;
            public readonly Vector2 Velocity;
            public readonly int SectorId;
            public readonly string HullId;
            internal RenderedShipMotion(Transform root, Transform anchor,
                Vector2 sectorPosition, Vector2 velocity, int sectorId, string hullId)
            {
                Root = root; Anchor = anchor;
                SectorPosition = sectorPosition; Velocity = velocity;
                SectorId = sectorId; HullId = hullId;
            }
        }
        /// <summary>
        /// Turning the request off drops any cached rendered motion, so a stale value cannot be
        /// read when it is turned back on.
        /// </summary>
        public void SetMotionGridRequested(bool requested)
        {
            MotionGridRequested = requested;
            if (requested) return;
            renderedShipMotion = default;
            renderedShipMotionFrame = -1;
        }
        /// <summary>
        /// Caches rendered motion only for the root and tick that match the last confirmed pose,
        /// and stamps it with the current revision and frame.
        /// </summary>
        public void ReportRenderedShipMotion(
            Transform root, Transform anchor, Vector2 sectorPosition,
            Vector2 velocity, ulong snapshotTick)
        {
            var applied = appliedLocalSnapshotContext;
            if (applied == null || AppliedLocalRoot != root ||
                LocalRootPoseRevision != LocalSnapshotRevision ||
                snapshotTick != AppliedLocalSnapshotTick) return;
            renderedShipMotion = new RenderedShipMotion(
                root, anchor, sectorPosition, velocity,
                applied.SectorId, applied.HullId);
            renderedShipMotionRevision = LocalSnapshotRevision;
            renderedShipMotionFrame = UnityEngine.Time.frameCount;
        }
        /// <summary>
        /// Gives the motion grid the ship's current motion; without local prediction it uses the
        /// server plane state, with prediction only motion the renderer reported this same frame.
        /// </summary>
        public bool TryReadRenderedShipMotion(out RenderedShipMotion motion)
        {
            motion = default;
            if (!MotionGridRequested || !HasLocalShipState) return false;
            var configuration = Config;
            var context = appliedLocalSnapshotContext;
            var root = AppliedLocalRoot;
            // Every gate must pass: server authority on, a live transport, an applied context
            // equal to the transport's, a known root and a pose confirmed for the latest snapshot.
            if (configuration == null || !configuration.UseServerAuthority ||
                transport == null || transport.IsConnectionInvalidated ||
                context == null || root == null ||
                !FleetPreparationState.SameContext(context, transport.ControlContext) ||
                LocalRootPoseRevision != LocalSnapshotRevision) return false;
            // Without prediction the root serves as both root and anchor, and the result is
            // offered only while the applied context's sector is the one the render store shows.
            if (!configuration.EnableLocalPrediction)
            {
                if (context.SectorId != CurrentSectorId) return false;
                motion = new RenderedShipMotion(
                    root, root, LocalShipPlanePosition, LocalShipPlaneVelocity,
                    context.SectorId, context.HullId);
                return true;
            }
            // With prediction the cached motion must be from this frame and revision, for the same
            // root, and have its own anchor distinct from the root.
            if (renderedShipMotionRevision != LocalSnapshotRevision ||
                renderedShipMotionFrame != UnityEngine.Time.frameCount ||
                renderedShipMotion.Root != root ||
                renderedShipMotion.Anchor == null || renderedShipMotion.Anchor == root)
                return false;
            motion = renderedShipMotion;
            return true;
        }
        private IFleetPreparationDriver fleetPreparationDriver;
        /// <summary>
        /// Only one driver may be registered; registering the same instance again succeeds, a
        /// different instance is refused until the current one unregisters.
        /// </summary>
        public bool RegisterFleetPreparationDriver(
            IFleetPreparationDriver driver)
        {
            if (fleetPreparationDriver != null &&
                !ReferenceEquals(fleetPreparationDriver, driver)) return false;
            fleetPreparationDriver = driver; return true;
        }
        /// <summary>
        /// Only the driver that is registered can unregister itself; other instances are ignored.
        /// </summary>
        public void UnregisterFleetPreparationDriver(
            IFleetPreparationDriver driver)
        {
            if (ReferenceEquals(fleetPreparationDriver, driver))
                fleetPreparationDriver = null;
        }
        /// <summary>
        /// With no driver registered, PrepareOwnedShip returns false and Retry and Cancel do
        /// nothing.
        /// </summary>
        public bool PrepareOwnedShip(string instanceId) =>
            fleetPreparationDriver?.Begin(instanceId) == true;
        public void RetryFleetPreparation() =>
            fleetPreparationDriver?.Retry();
        public void CancelFleetPreparation() =>
            fleetPreparationDriver?.Cancel();

        public FleetPreparationState FleetPreparation { get; } = new FleetPreparationState();

        public ConnectionStateMachine StateMachine => sm;
        public SnapshotQueue Queue => queue;
        public LocalEntityResolver Resolver => resolver;
        public float CurrentSpeedOfLightMps { get; private set; }

        /// <summary>
        /// True once the server has rejected this client's protocol version with a DISCONNECT. A
        /// rejected client cannot function, and must not reconnect-loop at a server it cannot talk
        /// to — the gate observing Reconnecting as a renewal is what masked version skew as demo
        /// noise. Never cleared: a mismatched client needs an update, not a retry.
        /// </summary>
        public bool ServerVersionIncompatible { get; private set; }

        /// <summary>Invariant Russian line the blocking notice shows; empty until raised.</summary>
        public string ServerVersionIncompatibleMessage { get; private set; } = string.Empty;

        /// <summary>The server rejected this connection's protocol version. Terminal: the connection is closed and parked in Fatal only.</summary>
        public event Action<string> ServerVersionIncompatibleRaised;

        public ALRALOR.Network.F2.F2ShipDescriptorCache F2Descriptors => f2Descriptors;
        public ALRALOR.Network.F2.F2FlightScheduleIngest F2Flight => f2Flight;
        public ALRALOR.Network.F2.F2HudDisplayConfig F2DisplayConfig => f2HudConfig;
        /// <summary>
        /// Reading this property has side effects: it updates the readout model from the current
        /// context, descriptor, flight schedule and display config, then advances the transition
        /// journal.
        /// </summary>
        public ALRALOR.Network.F2.F2ShipReadoutModel F2Readout
        {
            get
            {
                f2Readout.Update(LocalControlContext?.F2 != null, F2Descriptors.Current, F2Flight, f2HudConfig);
                f2Journal.Advance(f2Readout.Readout, f2Readout.State == ALRALOR.Network.F2.F2ReadoutState.Ready, F2Descriptors.Current);
                return f2Readout;
            }
        }
        public ulong LocalSnapshotTick { get; private set; }

        /// <summary>
        /// Sends a restart intent for one F2 module with the next sequence number, tagged with the
        /// descriptor hash from the control context.
        /// </summary>
        public Task<bool> SendF2RestartIntent(int moduleIndex)
        {
            var context = transport?.ControlContext;
            // Module indexes are accepted only in the range 0 to 15; anything else, or a missing
            // F2 context, yields false without sending.
            if (transport == null || context?.F2 == null || moduleIndex < 0 || moduleIndex >= 16)
            {
                return Task.FromResult(false);
            }
            // The sequence tracker may refuse a next number for this context; in that case nothing
            // is sent.
            if (!f2RestartSequence.TryNext(context, out ulong sequence))
            {
                return Task.FromResult(false);
            }
            return transport.SendF2RestartIntent(moduleIndex, sequence, context.F2.DescriptorSha256);
        }

        /// <summary>
        /// Binds the F2 journal, descriptors, flight ingest and service slots to the transport's
        /// current control context, doing nothing when session, version and ship are unchanged.
        /// </summary>
        private void SyncF2Context()
        {
            var context = transport?.ControlContext;
            // The early return needs f2Synced, so after ResetLocalShipSessionState clears it the
            // same context is rebound anyway.
            if (f2Synced && context != null && f2SyncedSession == context.SessionGeneration &&
                f2SyncedVersion == context.Version && f2SyncedShip == context.ShipInstanceId) return;
            // Only a session or ship change counts as a new identity; a version bump alone keeps
            // the low-reserve edge state, so FUEL LOW is not re-announced.
            bool identityChanged = f2SyncedSession != context?.SessionGeneration ||
                f2SyncedShip != context?.ShipInstanceId;
            f2Synced = context != null;
            f2SyncedSession = context?.SessionGeneration;
            f2SyncedVersion = context?.Version ?? 0;
            f2SyncedShip = context?.ShipInstanceId;
            if (identityChanged) lowReserves.Reset();
            f2Journal.Bind(context);
            f2Descriptors.Bind(context?.F2);
            SyncF2MaxOffset();
            f2Flight.ResetContext(context?.F2);
            // Max health goes back to zero until the next snapshot carrying the local entity's
            // health sets it again.
            LocalMaxHealth = 0f;
            foreach (var service in F2Services) service.Reset();
            PublishF2Presentation();
        }

        /// <summary>
        /// Response delay ticks from the bound descriptor, 45 when no descriptor is bound, and
        /// never below 1: a descriptor with 0 gives 1.
        /// </summary>
        private void SyncF2MaxOffset()
        {
            f2Flight.MaxOffset = Math.Max(1u, f2Descriptors.Current?.ResponseDelayTicks ?? 45u);
        }

        public ALRALOR.Shared.Proto.ControlContextProto LocalControlContext => transport?.ControlContext;
        public long ServerTimeOffsetMs { get; private set; }
        public float LocalMassKg { get; private set; }
        public ALRALOR.Shared.Proto.ShipTtxProto LocalMassShipTtx { get; private set; }
        public float LocalInertiaKgm2 { get; private set; }
        public int LocalMassSampleCount { get; private set; }
        public int LocalTurnDir { get; private set; } = 1;
        public NetworkTelemetry Telemetry => telemetry;
        public NetworkConfig Config => config;
        public Vector2 LocalShipPlanePosition { get; private set; }
        public float LocalShipSpeedMps { get; private set; }
        public ulong? DiagnosticLastAcceptedLocalSnapshotAck { get; private set; }
        public SectorTransitionMode? DiagnosticLastTransitionMode { get; private set; }
        public Vector2 LocalShipPlaneVelocity { get; private set; }
        public event Action LocalShipStateAvailabilityChanged;
        /// <summary>
        /// The setter raises LocalShipStateAvailabilityChanged only on an actual change, so
        /// snapshots that keep the state do not notify.
        /// </summary>
        public bool HasLocalShipState
        {
            get => hasLocalShipState;
            private set
            {
                if (hasLocalShipState == value) return;
                hasLocalShipState = value;
                LocalShipStateAvailabilityChanged?.Invoke();
            }
        }
        public ALRALOR.Network.World.RemoteEntitySmoother RemoteSmoother => remoteSmoother;
        public ALRALOR.Network.World.RenderSnapshotStore RenderStore => renderStore;
        public AdaptiveRenderBuffer AdaptiveBuffer => adaptiveBuffer;
        /// <summary>
        /// Zero means no sector is established yet, or no render store exists.
        /// </summary>
        public int CurrentSectorId => renderStore?.CurrentSectorId ?? 0;
        public ALRALOR.Network.World.EntityKindRegistry EntityKinds => entityKinds;
        public PlayerSessionStore PlayerSession => playerSession;
        public World.GateReadinessStore GateReadiness => gateReadinessStore;
        public Docking.StationProximityTracker StationProximity => stationProximity;
        public ALRALOR.Network.World.SectorPreviewStore SectorPreviews => sectorPreviews;
        public ALRALOR.Shared.Proto.PreparedEnvironment ActiveEnvironment => transport?.ActiveEnvironment;
        public bool IsEnvironmentReady => transport?.IsEnvironmentReady ?? false;

        /// <summary>
        /// Produces the tick and fraction at which to present the active environment, or false when
        /// no valid frame can be derived right now.
        /// </summary>
        public bool TryGetEnvironmentPresentationFrame(
            out ALRALOR.Shared.Proto.PreparedEnvironment environment, out ulong tick, out double fraction)
        {
            environment = IsEnvironmentReady ? ActiveEnvironment : null;
            tick = 0;
            fraction = 0d;
            // A missing or invalidated transport drops the whole clock state, so presentation
            // restarts from scratch on the next connection.
            if (transport == null || transport.IsConnectionInvalidated)
            {
                ResetEnvironmentPresentationClock();
                return false;
            }
            // No ready environment cancels any hold; if a hold existed, the next successful sample
            // resumes instead of continuing.
            if (environment == null)
            {
                CancelEnvironmentPresentationHold();
                return false;
            }
            // Resets the clock when the token belongs to another connection or session, and
            // cancels a hold opened for a different token.
            PrepareEnvironmentPresentationContext(environment.Token);
            // A hold ends once the simulation is stopped or it has lasted longer than 250 ms of
            // monotonic time.
            if (environmentPresentationHold is { } hold &&
                (transport.IsSimulationStopped ||
                 EnvironmentMonotonicNowMs() - hold.Started > EnvironmentPresentationHoldLimitMs))
            {
                CancelEnvironmentPresentationHold();
            }

            // Prefers the tick last applied by the render store; only while a hold is active does
            // it fall back to the last presented tick, and with neither there is no frame.
            ulong? appliedTick = renderStore?.LastAppliedTick;
            ulong? presentationTick = appliedTick ??
                (environmentPresentationHold.HasValue ? lastEnvironmentPresentation?.Tick : null);
            if (!presentationTick.HasValue) return false;
            ulong sourceTick = presentationTick.Value;
            // Ticks above 0xFFFF_FFFF_FFFE or before the environment's anchor tick are rejected
            // without touching the clock.
            if (sourceTick > 0xFFFF_FFFF_FFFEul || sourceTick < environment.Binding.AnchorTick) return false;

            // A real applied tick ends the hold, because the render store is delivering ticks
            // again.
            if (appliedTick.HasValue) environmentPresentationHold = null;
            double? serverSnapshotTimeMs = appliedTick.HasValue ? renderStore?.ServerSnapshotTimeMs : null;
            // The clock resumes rather than continues when the simulation is stopped, the tick
            // equals the upper bound, no server snapshot time is known (the hold case) or a hold
            // was just cancelled.
            bool resume = transport.IsSimulationStopped || sourceTick == 0xFFFF_FFFF_FFFEul ||
                !serverSnapshotTimeMs.HasValue || environmentPresentationNeedsResume;
            double nowMs = snapshotNowProviderMs?.Invoke() ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // Age in seconds on the server's clock: with now 10 000 ms, offset 200 ms and snapshot
            // time 9 500 ms the age is 0.3 s; during a hold it is 0.
            double ageSeconds = serverSnapshotTimeMs.HasValue
                ? (nowMs - ServerTimeOffsetMs - serverSnapshotTimeMs.Value) / 1000d
                : 0d;
            // An injected monotonic clock is used first; otherwise Unity's unscaled time, unless a
            // snapshot clock is injected, in which case that clock's reading keeps all inputs on
            // one time base.
            double monotonicSeconds = environmentMonotonicNowProviderMs != null
                ? environmentMonotonicNowProviderMs() / 1000
                : snapshotNowProviderMs == null ? UnityEngine.Time.unscaledTimeAsDouble : nowMs / 1000d;
            environmentPresentationClock.Sample(sourceTick, environment.Binding.StepDurationSeconds,
                ageSeconds, monotonicSeconds, out tick, out fraction, resume);
            environmentPresentationNeedsResume = false;
            // Remembers the presented tick under the current connection and session generation so
            // a later hold can reuse it and a context change can be detected.
            lastEnvironmentPresentation = (tick, transport.Generation, transport.ControlContext.SessionGeneration);
            return true;
        }

        /// <summary>
        /// An injected clock wins; otherwise Stopwatch ticks are converted to milliseconds through
        /// the Stopwatch frequency.
        /// </summary>
        private double EnvironmentMonotonicNowMs() =>
            environmentMonotonicNowProviderMs?.Invoke() ??
            System.Diagnostics.Stopwatch.GetTimestamp() * (1000d / System.Diagnostics.Stopwatch.Frequency);

        private void PrepareEnvironmentPresentationContext(ALRALOR.Shared.Proto.EnvironmentContextToken target)
        {
            if (lastEnvironmentPresentation is { } last &&
                (last.Generation != target.ConnectionGeneration ||
                 last.Session != transport.ControlContext?.SessionGeneration))
            {
                ResetEnvironmentPresentationClock();
            }
            if (environmentPresentationHold is { } hold && !hold.Request.Equals(target))
            {
                CancelEnvironmentPresentationHold();
            }
        }

        /// <summary>
        /// Cancelling sets the resume flag only when a hold actually existed, so repeated cancels
        /// do not force extra resumes.
        /// </summary>
        private void CancelEnvironmentPresentationHold()
        {
            if (!environmentPresentationHold.HasValue) return;
            environmentPresentationHold = null;
            environmentPresentationNeedsResume = true;
        }

        /// <summary>
        /// Clears the hold, the resume flag and the last presentation, and resets the clock itself.
        /// </summary>
        private void ResetEnvironmentPresentationClock()
        {
            environmentPresentationHold = null;
            environmentPresentationNeedsResume = false;
            lastEnvironmentPresentation = null;
            environmentPresentationClock.Reset();
        }

        /// <summary>
        /// Builds a preview token for a gate, destination, twin and episode from the live control
        /// context; returns null without a context or after invalidation.
        /// </summary>
        public ALRALOR.Shared.Proto.EnvironmentContextToken PreviewEnvironmentToken(
            uint gate, int destination, int twin, long episode)
        {
            if (transport?.ControlContext != null && !transport.IsConnectionInvalidated)
            {
                return ALRALOR.Shared.Proto.EnvironmentContextToken.Preview(
                    transport.Generation, transport.ControlContext, gate, destination, twin, episode);
            }
            return null;
        }

        /// <summary>
        /// True only when the connection is live, the token is not null, the sector preview store
        /// can prepare an environment for it and that environment passes the readiness check.
        /// </summary>
        public bool IsPreviewEnvironmentReady(
            ALRALOR.Shared.Proto.EnvironmentContextToken token, bool previousConditions = true) =>
            transport?.IsConnectionInvalidated == false && token != null &&
            sectorPreviews.TryPrepareEnvironment(token, out var prepared) &&
            ALRALOR.Shared.Proto.EnvironmentReadiness.IsReady(token, prepared, previousConditions);

        public event Action<Vector2, Vector2, float, float, ulong, long> LocalSnapshotForReconcile;
        public event Action SessionReset;
        public event Action<int> SectorMigrationStarted;
        public event Action<SectorSkyDescription, string, bool> SectorSkyDescribed;
        public event Action<int, IReadOnlyList<ALRALOR.Shared.Sky.V7.Delivery.SkyV7WireInput>, string> SkyInputsReceived;
        public event Action<int, IReadOnlyList<ALRALOR.Shared.Sky.V7.Delivery.SkyV7WireInput>, string> DemoSkyInputsReceived;
        public bool DemoSkyInputsPending => transport?.DemoSkyInputsPending ?? false;

        /// <summary>
        /// Maps the transport's active demo sky inputs with the current session generation; when
        /// none exist it reports sector 0, an empty list and an empty session.
        /// </summary>
        public bool TryGetDemoSkyInputs(out int contextSectorId,
            out IReadOnlyList<ALRALOR.Shared.Sky.V7.Delivery.SkyV7WireInput> inputs, out string sessionGeneration)
        {
            var active = transport?.ActiveDemoSkyInputs;
            if (active != null)
            {
                contextSectorId = active.SectorId;
                inputs = SectorConfigMapper.MapSkyInputs(active);
                sessionGeneration = CurrentSessionGeneration;
                return true;
            }
            contextSectorId = 0;
            inputs = Array.Empty<ALRALOR.Shared.Sky.V7.Delivery.SkyV7WireInput>();
            sessionGeneration = string.Empty;
            return false;
        }

        public event Action<int> SectorChanged;
        public event Action<int> SectorEstablished;
        public event Action<SectorTransitionMode> SectorMigrationModeDecided;

        private float healthCheckTimer;
        private float heartbeatTimer;
        private float retryDelayTimer;
        private bool retryWaiting;
        private bool serverTimeOffsetWarned;
        private bool nanWarnedRemote;
        private bool nanWarnedLocal;
        private bool nanWarnedAsteroid;
        private bool nanWarnedIngress;
        private bool nanWarnedStation;
        private bool nanWarnedPlatform;
        private bool nanWarnedDecoration;
        private bool nanWarnedJumpGate;
        private int snapshotDiagCounter;
        private ConnectAttemptPhases connectPhases;
        private InitialConnectDeferral initialConnect;
        private bool? initialConnectDecisionOverride;
        /// <summary>
        /// Launch retry progress: Available allows one retry, Window means a retry is armed and
        /// outcomes are being discarded, Retrying means the new attempt is running.
        /// </summary>
        private enum LaunchRetryStage : int { Available, Window, Retrying, Spent }
        private LaunchRetryStage launchRetryStage = LaunchRetryStage.Available;
        /// <summary>
        /// Generation of the attempt abandoned when the retry was armed; outcomes from that
        /// generation or earlier are discarded while Retrying.
        /// </summary>
        private uint launchRetryAbandonedGeneration;
        /// <summary>
        /// Set once a caller awaits the launch outcome; from then on a non-accepted outcome also
        /// withdraws the deferred connect and any pending retry.
        /// </summary>
        private bool launchOutcomeAwaited;

        /// <summary>
        /// Once set, Tick returns at its first line, state changes stop scheduling retries and
        /// ConnectExternally returns without connecting.
        /// </summary>
        private bool shutdownRequested;

        /// <summary>
        /// Builds every layer from the config, then wires events; all later handlers rely on these
        /// layers existing.
        /// </summary>
        private void Awake()
        {
            if (config == null)
            {
                config = Resources.Load<NetworkConfig>("NetworkConfig");
            }
            if (config == null)
            {
                Debug.LogError("[NetworkBootstrap] NetworkConfig не назначен в Inspector и не найден в Resources/NetworkConfig. Component disabled.", this);
                enabled = false;
                return;
            }
            // A pending endpoint set before Awake is consumed here; otherwise the public endpoint
            // derived from the config is used.
            transport = new WebSocketTransport(config, TakePendingEndpoint() ?? ConnectionEndpoint.Public(config), (Func<long>)null);
            sm = new ConnectionStateMachine(null);
            queue = new SnapshotQueue(config.MaxQueueSize);
            resolver = new LocalEntityResolver();
            telemetry = new NetworkTelemetry(null, config.JitterEnvelopeDecay);
            connectPhases = ConnectAttemptPhases.FromConfig(config);
            initialConnect = InitialConnectDeferral.FromConfig(config);
            remoteSmoother = new ALRALOR.Network.World.RemoteEntitySmoother(null);
            renderStore = new ALRALOR.Network.World.RenderSnapshotStore(remoteSmoother, null, null);
            adaptiveBuffer = new AdaptiveRenderBuffer(null);
            entityKinds = new ALRALOR.Network.World.EntityKindRegistry();
            playerSession = new PlayerSessionStore(msg => Debug.LogWarning(msg, this));
            gateReadinessStore = new World.GateReadinessStore(msg => Debug.LogWarning(msg, this));
            stationProximity = new Docking.StationProximityTracker();
            WireEvents();
        }

        public void SetFlightAssist(bool faOn)
        {
            currentFlightAssist = faOn;
        }

        /// <summary>
        /// Runs the shutdown core, which receives the three steps as callbacks: stop retries and
        /// reconnects, close the transport (or complete at once without one), then reset the
        /// session boundary.
        /// </summary>
        public Task ShutdownAsync()
        {
            if (shutdownCore == null)
            {
                shutdownCore = new NetworkShutdownCore(
                    StopRetryAndReconnect,
                    () => transport == null
                        ? Task.CompletedTask
                        : transport.Close(),
                    ResetClientSessionBoundary);
            }
            return shutdownCore.ShutdownAsync();
        }

        /// <summary>
        /// Blocks every future connect path: ConnectExternally, Tick, the deferred connect and
        /// state-change retry scheduling all check the flags set here.
        /// </summary>
        private void StopRetryAndReconnect()
        {
            shutdownRequested = true;
            autoConnectOnStart = false;
            retryWaiting = false;
            retryDelayTimer = 0f;
        }

        /// <summary>
        /// Withdraws the deferred launch connect and stops retries, logging only when this is the
        /// first stop, not during an existing shutdown.
        /// </summary>
        internal void WithdrawLaunchConnect()
        {
            bool wasShuttingDown = shutdownRequested;
            initialConnect?.Withdraw();
            StopRetryAndReconnect();
            if (!wasShuttingDown)
            {
                Debug.Log($"{LaunchLogPrefix()} отложенное подключение и ожидание повтора сняты", this);
            }
        }

        /// <summary>
        /// In Idle or Fatal the session state is cleared directly; in any other state the state
        /// machine is reset instead.
        /// </summary>
        private void ResetClientSessionBoundary()
        {
            if (sm == null || sm.State == ConnectionState.Idle ||
                sm.State == ConnectionState.Fatal)
            {
                ResetSessionBoundaryState();
            }
            else
            {
                sm.Reset();
            }
        }

        /// <summary>
        /// Clears queue, resolver, telemetry, speed of light and every visual and per-session
        /// store, so nothing from one session is seen in the next.
        /// </summary>
        private void ResetSessionBoundaryState()
        {
            serverTimeOffsetWarned = false;
            queue?.ResetForFreshConnection();
            resolver?.ClearForReconnect();
            CurrentSpeedOfLightMps = 0f;
            telemetry?.Reset();
            InvokeVisualLayerSessionReset();
        }

        /// <summary>
        /// Awaits the launch connection's recorded outcome. Completes once, with the first recorded
        /// outcome; decides nothing itself. The await is resilient to thread hops: the retry closes
        /// and reopens the socket from a thread-pool continuation, and
        /// <c>TaskCompletionSource</c> settles its continuations off-context, so this coroutine never
        /// assumes where it resumes. Throws if the bootstrap is destroyed first, and honours
        /// cancellation at every yield point.
        /// </summary>
        internal async Task<InitialConnectionResult> WaitForInitialConnectionOutcomeAsync(
            CancellationToken cancellationToken)
        {
            // From here on, TryRecordLaunchOutcome withdraws the launch connect when it records a
            // failure.
            launchOutcomeAwaited = true;
            // An outcome recorded before this await began means nobody is waiting any more — release
            // a retry that may still be queued (see TryArmLaunchRetry).
            if (initialConnectionOutcome.Task.IsCompleted &&
                initialConnectionOutcome.Task.Result.Outcome != InitialConnectionOutcome.Accepted)
            {
                WithdrawLaunchConnect();
            }
            // Polls once per yield instead of awaiting the task directly, so cancellation and
            // destruction are checked between polls.
            while (!initialConnectionOutcome.Task.IsCompleted)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Unity's overloaded null check becomes true after the component is destroyed,
                // turning a waiter on a dead bootstrap into an exception.
                if (this == null)
                {
                    throw new InvalidOperationException(
                        "NetworkBootstrap was destroyed before the initial connection outcome.");
                }
                await Task.Yield();
            }
            cancellationToken.ThrowIfCancellationRequested();
            return await initialConnectionOutcome.Task;
        }

        /// <summary>
        /// Attaches transport and state-machine handlers only when all five core layers exist.
        /// </summary>
        private void WireEvents()
        {
            if (transport == null || sm == null || queue == null || resolver == null || telemetry == null)
                return;

            WireTransportEvents(transport);
            WireStateMachineEvents();
        }

        /// <summary>
        /// Moves all handlers to the given transport; the same instance is skipped, and a different
        /// one detaches the previous transport first.
        /// </summary>
        private void WireTransportEvents(WebSocketTransport target)
        {
            if (ReferenceEquals(transportWithEvents, target)) return;
            if (transportWithEvents != null)
            {
                UnwireTransportEvents(transportWithEvents);
            }

            target.Opened += OnTransportOpened;
            target.ConnectionRequestSent += OnConnectionRequestSent;
            target.ConnectionRequestFailed += OnConnectionRequestFailed;
            target.ErrorRaised += OnTransportError;
            target.Closed += OnTransportClosed;
            target.Accepted += OnAccepted;
            target.FleetControlChanged += OnFleetControlChanged;
            target.FleetSwitchCompleted += OnFleetSwitchCompleted;
            target.FleetSkyPreparationReceived += OnFleetSkyPreparationReceived;
            target.Snapshot += OnSnapshot;
            target.ContextConfigReceived += OnContextConfig;
            target.DisconnectReceived += OnDisconnect;
            target.PlayerSessionReceived += OnPlayerSessionSnapshot;
            target.ClientErrorReceived += OnClientError;
            target.StationProximityReceived += OnStationProximityEvent;
            target.SectorMigrationReceived += OnSectorMigration;
            target.SectorPreviewReceived += OnSectorPreview;
            target.ShipTtxUpdateReceived += OnShipTtxUpdate;
            target.SkyInputsReceived += OnSkyInputs;
            target.DemoSkyInputsReceived += OnDemoSkyInputs;
            target.F2ShipDescriptorReceived += OnF2ShipDescriptor;
            target.F2OwnerCompanionReceived += OnF2OwnerCompanion;
            target.F2RestartResultReceived += OnF2RestartResult;
            target.F2TransitionsReceived += OnF2Transitions;
            target.ShipServiceQuoteReceived += OnServiceQuote;
            target.ShipServiceResultReceived += OnServiceResult;
            target.FleetInsuranceCompleted += OnInsuranceResult;
            transportWithEvents = target;
        }

        /// <summary>
        /// Must mirror every subscription in WireTransportEvents; a missed line would leave the old
        /// transport calling into this component.
        /// </summary>
        private void UnwireTransportEvents(WebSocketTransport target)
        {
            target.Opened -= OnTransportOpened;
            target.ConnectionRequestSent -= OnConnectionRequestSent;
            target.ConnectionRequestFailed -= OnConnectionRequestFailed;
            target.ErrorRaised -= OnTransportError;
            target.Closed -= OnTransportClosed;
            target.Accepted -= OnAccepted;
            target.FleetControlChanged -= OnFleetControlChanged;
            target.FleetSwitchCompleted -= OnFleetSwitchCompleted;
            target.FleetSkyPreparationReceived -= OnFleetSkyPreparationReceived;
            target.Snapshot -= OnSnapshot;
            target.ContextConfigReceived -= OnContextConfig;
            target.DisconnectReceived -= OnDisconnect;
            target.PlayerSessionReceived -= OnPlayerSessionSnapshot;
            target.ClientErrorReceived -= OnClientError;
            target.StationProximityReceived -= OnStationProximityEvent;
            target.SectorMigrationReceived -= OnSectorMigration;
            target.SectorPreviewReceived -= OnSectorPreview;
            target.ShipTtxUpdateReceived -= OnShipTtxUpdate;
            target.SkyInputsReceived -= OnSkyInputs;
            target.DemoSkyInputsReceived -= OnDemoSkyInputs;
            target.F2ShipDescriptorReceived -= OnF2ShipDescriptor;
            target.F2OwnerCompanionReceived -= OnF2OwnerCompanion;
            target.F2RestartResultReceived -= OnF2RestartResult;
            target.F2TransitionsReceived -= OnF2Transitions;
            target.ShipServiceQuoteReceived -= OnServiceQuote;
            target.ShipServiceResultReceived -= OnServiceResult;
            target.FleetInsuranceCompleted -= OnInsuranceResult;
            if (ReferenceEquals(transportWithEvents, target))
            {
                transportWithEvents = null;
            }
        }

        /// <summary>
        /// Moves the StateChanged handler to the current state machine, detaching any previous one,
        /// and skips an instance that is already wired.
        /// </summary>
        private void WireStateMachineEvents()
        {
            var current = sm;
            if (current == null || ReferenceEquals(stateMachineWithEvents, current)) return;
            if (stateMachineWithEvents != null)
            {
                stateMachineWithEvents.StateChanged -= OnSmStateChanged;
            }
            current.StateChanged += OnSmStateChanged;
            stateMachineWithEvents = current;
        }

        // 2026-06-21 — PR-REF-3: PlayerSessionSnapshotProto wire → PlayerSessionStore observable.
        private void OnPlayerSessionSnapshot(ALRALOR.Shared.Proto.PlayerSessionSnapshotProto snapshot)
        {
            // Snapshots that arrive outside Connected or Degraded are dropped, so a closing
            // connection cannot repopulate a freshly reset session store.
            if (sm == null || (sm.State != ConnectionState.Connected && sm.State != ConnectionState.Degraded))
                return;
            playerSession?.Apply(snapshot);
            gateReadinessStore?.Ingest(ProjectGateReadiness(snapshot));
        }

        /// <summary>
        /// Projects each gate entry to its jump point id and state lazily, as the gate readiness
        /// store enumerates them.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<(int JumpPointId, uint State)> ProjectGateReadiness(
            ALRALOR.Shared.Proto.PlayerSessionSnapshotProto snapshot)
        {
            foreach (var entry in snapshot.GateReadiness)
            {
                yield return (entry.JumpPointId, entry.State);
            }
        }

        public StationCommsPresentation StationComms { get; } =
            new StationCommsPresentation(() => UnityEngine.Time.realtimeSinceStartupAsDouble * 1000.0);

        /// <summary>
        /// Builds a comms context from the current transport generation and control context and
        /// binds it on every call; with no control context it binds null.
        /// </summary>
        private StationCommsContext SyncCommsContext()
        {
            var control = transport?.ControlContext;
            var context = control == null ? null : new StationCommsContext(
                transport.Generation, control.SessionGeneration, control.Version,
                control.ShipInstanceId, control.EntityId, control.SectorId, control.CPrimeMps);
            StationComms.BindContext(context);
            return context;
        }

        /// <summary>
        /// Looks up a station's position among the stations the render store currently holds; null
        /// if it is not there.
        /// </summary>
        private Vector2? CommsStationPosition(uint stationId)
        {
            if (renderStore != null)
            {
                foreach (var station in renderStore.PeekStationSnapshots())
                {
                    if (station.Id == stationId) return station.Position;
                }
            }
            return null;
        }

        /// <summary>
        /// Feeds the local ship's position and snapshot time to station comms, together with the
        /// current station's position, the snapshot gap and the degraded threshold (-1 when
        /// unknown).
        /// </summary>
        private void CaptureCommsPair(
            Vector2 position, ulong serverTimeMs, uint entityId, int sectorId)
        {
            var context = SyncCommsContext();
            // Ignored unless the snapshot's local entity and sector match the bound comms context,
            // so data from before a switch or migration is not paired.
            if (context == null || context.EntityId != entityId || context.SectorId != sectorId) return;
            StationComms.ObservePair(context, position, serverTimeMs,
                CommsStationPosition((uint)(StationComms.Current?.StationId ?? 0)),
                telemetry?.SnapshotGapMs ?? -1,
                config != null ? config.DegradedSnapshotGapMs : -1);
        }


        public event Action<int, uint, StationVoiceSignal> StationVoiceSignalReceived;
        public float LocalStunTimeLeftS { get; private set; }
        public float LocalCollisionEnergyJ { get; private set; }
        public event Action LocalStunStateChanged;
        public event Action<bool, ulong> LocalFlightAssistSnapshot;
        /// <summary>
        /// Maps proximity events to voice cues: a communication approach gives CommsZoneEntered, a
        /// leave with zone 2 gives CommsZoneLeft, DockReady gives DockReady; station id 0 and other
        /// events give none.
        /// </summary>
        private void RaiseStationVoiceSignal(
            ALRALOR.Shared.Proto.StationProximityEventProto evt, int sectorId)
        {
            if (evt.StationId == 0) return;
            if (evt.EventType == ALRALOR.Shared.Proto.StationProximityEventType.CommunicationApproach)
            {
                StationVoiceSignalReceived?.Invoke(
                    sectorId, evt.StationId, StationVoiceSignal.CommsZoneEntered);
            }
            else if (evt.EventType == ALRALOR.Shared.Proto.StationProximityEventType.StationLeave &&
                evt.Zone == 2u)
            {
                StationVoiceSignalReceived?.Invoke(
                    sectorId, evt.StationId, StationVoiceSignal.CommsZoneLeft);
            }
            else if (evt.EventType == ALRALOR.Shared.Proto.StationProximityEventType.DockReady)
            {
                StationVoiceSignalReceived?.Invoke(
                    sectorId, evt.StationId, StationVoiceSignal.DockReady);
            }
        }

        /// <summary>
        /// Ingests proximity only while Connected or Degraded, then raises voice cues and sends
        /// approach and leave signals to station comms for the bound sector.
        /// </summary>
        private void OnStationProximityEvent(ALRALOR.Shared.Proto.StationProximityEventProto evt)
        {
            if (sm == null || (sm.State != ConnectionState.Connected && sm.State != ConnectionState.Degraded))
                return;
            stationProximity?.Ingest(evt);

            // Translate proximity events to comms cues.
            var context = SyncCommsContext();
            if (context == null) return;

            RaiseStationVoiceSignal(evt, context.SectorId);

            if (evt.EventType == ALRALOR.Shared.Proto.StationProximityEventType.CommunicationApproach)
            {
                StationComms.Receive(context, evt.StationId, StationCommsSignal.Approach,
                    evt.ServerTimeMs, CommsStationPosition(evt.StationId));
            }
            else if (evt.EventType == ALRALOR.Shared.Proto.StationProximityEventType.StationLeave &&
                evt.Zone == 2u)
            {
                StationComms.Receive(context, evt.StationId, StationCommsSignal.Leave,
                    evt.ServerTimeMs, null);
            }
        }

        /// <summary>
        /// Server-side sector migration event. Subscribers can listen to SectorMigrationStarted
        /// BEFORE the actual entity transition happens, allowing pre-emptive transition animation.
        ///   1. Resolver re-bind to NewEntityId (handled in DetectSectorChange).
        ///   2. RemoteEntitySmoother reset (handled in DetectSectorChange).
        ///   3. SectorChanged invoked once the actual migration is established
        ///      (DetectSectorChange detects flip in snapshot SectorId).
        /// </summary>
        private void OnSectorMigration(ALRALOR.Shared.Proto.SectorMigrationProto migration)
        {
            if (migration == null)
            {
                return;
            }
            // Logs the actual wire arrival before validation, mode policy, or UI use.
            Debug.Log(string.Format(
                "[GateMigrationDiag] stage=received frame={0} atMs={1:R} utc={2:O} connection={3} from={4} to={5} gate={6}",
                UnityEngine.Time.frameCount, UnityEngine.Time.realtimeSinceStartupAsDouble * 1000.0, System.DateTimeOffset.UtcNow,
                sm?.State, migration.FromSectorId, migration.ToSectorId, migration.JumpPointId), this);
            // The arrival is logged first, so a migration that reaches the client in the wrong
            // state is still visible in the log.
            if (sm == null || (sm.State != ConnectionState.Connected && sm.State != ConnectionState.Degraded))
            {
                return;
            }
            // Rebinding F2 and advancing the committed fleet operation before handling keeps both
            // on the context the migration belongs to.
            SyncF2Context();
            if (transport?.ControlContext != null)
            {
                FleetPreparation.AdvanceCommittedContext(FleetPreparation.OperationId, transport.ControlContext);
            }
            HandleSectorMigration(migration);
        }

        /// <summary>
        /// Decides how the migration will be shown and marks it in flight; the resolver rebind and
        /// visual reset wait for DetectSectorChange.
        /// </summary>
        private void HandleSectorMigration(ALRALOR.Shared.Proto.SectorMigrationProto migration)
        {
                // Cache pending NewEntityId — sync to Resolver in second-snapshot detection
                // (DetectSectorChange). This avoids breaking the current sector snapshot
                // pipeline (first post-switch snapshot still has OldEntityId).
                _pendingSectorEntityId = migration.NewEntityId == 0 ? null : migration.NewEntityId;

                // Режим перехода: сервер уже разрешил to_sector_id/jump_point_id, окно даёт
                // только подтверждённый контекст ворот. Любой отказ остаётся явной жёсткой сменой.
                var mode = SectorTransitionPolicy.Decide(
                    _seamlessEligibility, migration.ToSectorId, migration.JumpPointId);
                // Only the seamless mode has no reason; every hard cut carries an explanation for
                // the log.
                var reason = mode == SectorTransitionMode.Seamless
                    ? null
                    : "окно НЕ строило FullPreview этих ворот — ворота не прогреты, окно закрыто/подавлено или провайдер не зарегистрирован";
                // Cleared first so a portal from an earlier migration cannot leak into this one.
                _pendingSeamlessPortal = null;
                // Seamless needs a resolvable portal context from the current jump gates and
                // sector previews; if none resolves the mode drops to HardCut.
                if (mode == SectorTransitionMode.Seamless)
                {
                    if (renderStore != null &&
                        SeamlessCameraFlip.TryResolveContext(
                            renderStore.PeekJumpGates(),
                            sectorPreviews,
                            migration.JumpPointId,
                            out var portal))
                    {
                        _pendingSeamlessPortal = portal;
                    }
                    else
                    {
                        // Контекст ворот не резолвится — демоция (fail-closed) в мгновенный снап.
                        Debug.LogWarning(
                            "[NetworkBootstrap] Seamless-миграция: портал-контекст ворот " +
                            $"jump_point_id={migration.JumpPointId} не резолвится — " +
                            "демоция (fail-closed): переход мгновенным снапом.",
                            this);
                        mode = SectorTransitionMode.HardCut;
                        reason = "портал-контекст ворот не резолвится (демоция)";
                    }
                }
                // Hard cuts log the eligibility provider's own diagnostics when it offers them,
                // otherwise a line of UNKNOWN facts.
                if (mode == SectorTransitionMode.HardCut)
                {
                    var diagnostic = _seamlessEligibility?.Target as ISeamlessEligibilityDiagnosticSource;
                    var eligibilityFacts = diagnostic?.CaptureSeamlessEligibilityDiagnostic()
                        ?? "windowHasTarget=UNKNOWN windowGateId=UNKNOWN windowDestSectorId=UNKNOWN previewRootExists=UNKNOWN previewRootActiveSelf=UNKNOWN builtGateId=UNKNOWN builtDestSectorId=UNKNOWN windowMode=UNKNOWN opacity=UNKNOWN";
                    Debug.Log(FormattableString.Invariant(
                        $"[GateHardCutDiag] frame={UnityEngine.Time.frameCount} atMs={UnityEngine.Time.realtimeSinceStartupAsDouble * 1000.0:R} from={migration.FromSectorId} to={migration.ToSectorId} gate={migration.JumpPointId} providerRegistered={_seamlessEligibility != null} providerDiagnosticKnown={diagnostic != null} ") + eligibilityFacts, this);
                }

                Debug.Log(
                    $"[NetworkBootstrap] SectorMigration: →sector={migration.ToSectorId} " +
                    $"jump={migration.JumpPointId} mode={mode} " +
                    $"({reason ?? "окно строило FullPreview этих ворот"}) " +
                    $"newEntity={migration.NewEntityId} frame={UnityEngine.Time.frameCount}");

                // The in-flight time stamp starts the 1.75 s window read by
                // SectorMigrationInFlight.
                _sectorMigrationInFlight = true;
                seamlessPreviewInFlight = mode == SectorTransitionMode.Seamless
                    ? ((int Source, int Destination, uint Gate)?)(
                        migration.FromSectorId,
                        migration.ToSectorId,
                        (uint)migration.JumpPointId)
                    : null;
                _sectorMigrationInFlightStampS = MigrationMarkerNowS;
                // SectorMigrationStarted fires before SectorMigrationModeDecided, and the mode is
                // recorded for diagnostics between them.
                SectorMigrationStarted?.Invoke(migration.ToSectorId);
                DiagnosticLastTransitionMode = mode;
                SectorMigrationModeDecided?.Invoke(mode);
        }

        /// <summary>
        /// Stores a sector preview for the current connection and context and, when it carries a
        /// config for a real sector, describes that sector's sky flagged as a preview.
        /// </summary>
        private void OnSectorPreview(ALRALOR.Shared.Proto.SectorPreviewProto preview)
        {
            if (preview == null) return;
            if (sm == null || (sm.State != ConnectionState.Connected && sm.State != ConnectionState.Degraded))
                return;
            // A preview the store refuses, or one arriving without a control context, produces no
            // sky event.
            if (transport?.ControlContext == null ||
                !sectorPreviews.Ingest(preview, transport.Generation, transport.ControlContext))
                return;
            if (preview.Config != null && preview.SectorId > 0)
            {
                SectorSkyDescribed?.Invoke(SectorConfigMapper.MapSky(preview.Config), CurrentSessionGeneration, true);
            }
        }

        /// <summary>
        /// Maps sky inputs and republishes them with the session generation, empty when none was
        /// given; null inputs and inputs outside Connected or Degraded are dropped.
        /// </summary>
        private void OnSkyInputs(ALRALOR.Shared.Proto.SkyInputsProto inputs, string sessionGeneration)
        {
            if (inputs == null) return;
            if (sm == null || (sm.State != ConnectionState.Connected && sm.State != ConnectionState.Degraded))
                return;
            SkyInputsReceived?.Invoke(inputs.SectorId, SectorConfigMapper.MapSkyInputs(inputs), sessionGeneration ?? string.Empty);
        }

        /// <summary>
        /// Like OnSkyInputs but for demo inputs; the session generation is passed through
        /// unchanged.
        /// </summary>
        private void OnDemoSkyInputs(ALRALOR.Shared.Proto.SkyInputsProto inputs, string sessionGeneration)
        {
            if (sm == null || (sm.State != ConnectionState.Connected && sm.State != ConnectionState.Degraded))
                return;
            DemoSkyInputsReceived?.Invoke(inputs.SectorId, SectorConfigMapper.MapSkyInputs(inputs), sessionGeneration);
        }

        private string CurrentSessionGeneration => transport?.ControlContext?.SessionGeneration ?? string.Empty;

        internal void Internal_InvokeOnSkyInputsForTests(ALRALOR.Shared.Proto.SkyInputsProto inputs, string sessionGeneration)
        {
            OnSkyInputs(inputs, sessionGeneration);
        }

        /// <summary>
        /// Ship TTX updates go to the resolver only while Connected or Degraded.
        /// </summary>
        private void OnShipTtxUpdate(ALRALOR.Shared.Proto.ShipTtxUpdateProto update)
        {
            if (update == null) return;
            if (sm == null || (sm.State != ConnectionState.Connected && sm.State != ConnectionState.Degraded))
                return;
            resolver?.ApplyShipTtxUpdate(update);
        }

        /// <summary>
        /// Every client error is logged; only those arriving while Connected or Degraded reach the
        /// player session.
        /// </summary>
        private void OnClientError(ALRALOR.Shared.Proto.ClientErrorProto error)
        {
            Debug.LogWarning($"[NetworkBootstrap] server ClientError: request_kind={error.RequestKind} " +
                             "reason='" + error.Reason + "' detail='" + error.Detail + "'", this);
            if (sm == null || (sm.State != ConnectionState.Connected && sm.State != ConnectionState.Degraded))
                return;
            playerSession?.RaiseError(error);
        }

        /// <summary>
        /// Without a deferral the connect happens immediately; with one, the deferral is armed and
        /// Tick connects once it reports due.
        /// </summary>
        private void Start()
        {
            if (!autoConnectOnStart || !enabled || transport == null || sm == null) return;
            if (initialConnect == null)
            {
                ConnectExternally();
                return;
            }
            // Arming may not leave it armed, depending on the deferral's config; the wait is
            // logged only when it did arm.
            initialConnect.Arm();
            if (initialConnect.IsArmed)
            {
                Debug.Log(LaunchLogPrefix() + " ждём отрисовки мира: подключение не раньше " +
                          $"{config?.InitialConnectMinFrames} кадров, когда {config?.InitialConnectSettledFrames} " +
                          $"последних не длиннее {config?.InitialConnectSettledFrameMs} мс, либо через " +
                          $"{config?.InitialConnectMaxWaitMs} мс", this);
            }
        }

        /// <summary>
        /// Entry point for every first connect and for callers outside this class; async void, so
        /// exceptions from the connect are logged here instead of reaching the caller.
        /// </summary>
        public async void ConnectExternally()
        {
            initialConnect?.Disarm();
            if (shutdownRequested) return;
            // Only before the first connection (generation 0) can a pending endpoint replace the
            // transport.
            ApplyPendingEndpointBeforeFirstConnect();
            if (transport == null || sm == null) return;
            // A version-incompatible client never connects again in this component's lifetime.
            if (ServerVersionIncompatible) return;
            var state = sm.State;
            // Connecting, Connected or Degraded means a connection is already live or in progress,
            // so a second call does nothing.
            if (state == ConnectionState.Connected || state == ConnectionState.Degraded ||
                state == ConnectionState.Connecting) return;
            if (!AuthorizeConnect()) return;
            // The state machine enters its connecting path before the socket work starts, so
            // events raised during Connect find the expected state.
            sm.Begin();
            try
            {
                await transport.Connect();
            }
            catch (Exception ex)
            {
                Debug.LogException(ex, this);
            }
        }

        /// <summary>
        /// Logs the endpoint and mode, and refuses a Public-mode connect to an endpoint
        /// PublicEndpointRefusal rejects; other modes, or a missing config, are allowed.
        /// </summary>
        private bool AuthorizeConnect()
        {
            if (transport == null) return false;
            GameWorldMode? mode = launchModeSource();
            string url = transport.Endpoint.Url;
            Debug.Log(LaunchLogPrefix() + " подключение: адрес " + url + ", режим " +
                      (mode?.ToString() ?? "вне запуска"), this);
            if (mode != GameWorldMode.Public || config == null) return true;
            string refusal = PublicEndpointRefusal(transport.Endpoint, config.ServerUrl);
            if (refusal == null) return true;
            Debug.LogError(LaunchLogPrefix() + " PUBLIC WORLD не подключается к адресу этого компьютера " + url +
                           ": это личный мир, публичный сервер — " + config.ServerUrl + ". Подключение отменено.", this);
            // A refused connect records the outcome with always set, so even an armed retry window
            // cannot discard it, then stops all retries.
            TryRecordLaunchOutcome(InitialConnectionResult.Unavailable(refusal), transport.Generation, true);
            StopRetryAndReconnect();
            return false;
        }

        /// <summary>
        /// Returns a refusal code or null: an endpoint carrying a launch secret is refused; a local
        /// address is refused unless the configured public URL is local as well.
        /// </summary>
        internal static string PublicEndpointRefusal(ConnectionEndpoint endpoint, string configuredPublicUrl)
        {
            if (endpoint == null) throw new ArgumentNullException(nameof(endpoint));
            if (endpoint.CarriesLaunchSecret) return "public_world_local_endpoint";
            if (endpoint.IsLocalAddress && !ConnectionEndpoint.IsLocalUrl(configuredPublicUrl))
                return "public_world_local_endpoint";
            return null;
        }

        /// <summary>
        /// Replaces any endpoint already pending; a null endpoint throws.
        /// </summary>
        public static void SetPendingEndpoint(ConnectionEndpoint endpoint)
        {
            if (endpoint == null) throw new ArgumentNullException(nameof(endpoint));
            lock (PendingEndpointLock)
            {
                pendingEndpoint = endpoint;
            }
        }

        /// <summary>
        /// Clears only when the pending endpoint is the exact instance given, so one caller cannot
        /// remove another caller's endpoint.
        /// </summary>
        public static bool ClearPendingEndpoint(ConnectionEndpoint endpoint)
        {
            if (endpoint == null) throw new ArgumentNullException(nameof(endpoint));
            lock (PendingEndpointLock)
            {
                if (!ReferenceEquals(pendingEndpoint, endpoint)) return false;
                pendingEndpoint = null;
                return true;
            }
        }

        private static ConnectionEndpoint TakePendingEndpoint()
        {
            lock (PendingEndpointLock)
            {
                var endpoint = pendingEndpoint;
                pendingEndpoint = null;
                return endpoint;
            }
        }

        /// <summary>
        /// Swaps in a pending endpoint just before the first connect: the old transport is unwired
        /// and disposed before the replacement is wired.
        /// </summary>
        private void ApplyPendingEndpointBeforeFirstConnect()
        {
            if (transport == null || transport.Generation != 0 || config == null) return;
            var endpoint = TakePendingEndpoint();
            if (endpoint == null) return;
            var previous = transport;
            UnwireTransportEvents(previous);
            previous.Dispose();
            transport = new WebSocketTransport(config, endpoint, (Func<long>)null);
            WireTransportEvents(transport);
        }

        private void OnTransportOpened()
        {
            Debug.Log($"{LaunchLogPrefix()} сокет открыт (поколение {transport?.Generation})", this);
        }

        /// <summary>
        /// Starts the accept-wait phase only when the request's generation is current and the state
        /// machine is still Connecting.
        /// </summary>
        private void OnConnectionRequestSent(uint requestGeneration)
        {
            Debug.Log($"{LaunchLogPrefix()} запрос на вход отправлен (поколение {requestGeneration})", this);
            if (connectPhases == null || transport == null || sm == null) return;
            if (connectPhases.TryBeginAwaitingAccept(requestGeneration, transport.Generation,
                    sm.State == ConnectionState.Connecting))
            {
                Debug.Log($"{LaunchLogPrefix()} ждём подтверждения входа: {config?.HandshakeTimeoutMs} мс", this);
            }
        }

        /// <summary>
        /// A failed send for the current generation while Connecting records an unavailable
        /// outcome, reports a socket error and closes the transport; stale generations are only
        /// logged.
        /// </summary>
        private void OnConnectionRequestFailed(uint requestGeneration, string reason)
        {
            Debug.LogWarning($"{LaunchLogPrefix()} запрос на вход не отправлен (поколение {requestGeneration}): {reason}", this);
            if (transport == null || sm == null) return;
            if (requestGeneration != transport.Generation || sm.State != ConnectionState.Connecting) return;
            TryRecordLaunchOutcome(InitialConnectionResult.Unavailable("request_not_sent"), requestGeneration);
            sm.OnSocketError(reason);
            transport.Close();
        }

        /// <summary>
        /// Records an unavailable outcome for the current generation before telling the state
        /// machine, so the launch outcome is decided before any resulting state change.
        /// </summary>
        private void OnTransportError(string err)
        {
            Debug.LogWarning("[NetworkBootstrap] socket error: " + err, this);
            TryRecordLaunchOutcome(InitialConnectionResult.Unavailable(err), transport?.Generation);
            sm?.OnSocketError(err);
        }

        /// <summary>
        /// Decides the launch outcome for a close, then tells the state machine the socket closed.
        /// </summary>
        private void OnTransportClosed()
        {
            var closeCode = transport?.LastCloseCode ?? NativeWebSocket.WebSocketCloseCode.NotSet;
            uint? generation = transport?.Generation;
            if (sm != null && sm.State == ConnectionState.Connecting)
            {
                Debug.LogWarning($"{LaunchLogPrefix()} соединение закрыто до входа: код {(int)closeCode} (поколение {generation})", this);
                // A PolicyViolation close (1008) before entry first tries the one launch retry;
                // only if no retry can be armed is the handshake recorded as rejected.
                if (closeCode == NativeWebSocket.WebSocketCloseCode.PolicyViolation)
                {
                    if (!TryArmLaunchRetry("closed_1008_before_accepted"))
                    {
                        TryRecordLaunchOutcome(InitialConnectionResult.HandshakeRejected("closed_before_sign_in"), generation);
                    }
                    sm.OnSocketClose();
                    return;
                }
            }
            // Every other close is recorded as unavailable, subject to the retry filters in
            // TryRecordLaunchOutcome.
            TryRecordLaunchOutcome(InitialConnectionResult.Unavailable("socket_closed"), generation);
            sm?.OnSocketClose();
        }

        /// <summary>
        /// An accepted descriptor is refreshed, announced to the journal and used for the response
        /// delay before the presentation is republished; a refused one is only logged with its
        /// refusal.
        /// </summary>
        private void OnF2ShipDescriptor(ALRALOR.Shared.Proto.F2ShipDescriptorMessageProto message, int envelopeBytes)
        {
            if (f2Descriptors.Accept(message, envelopeBytes))
            {
                f2Descriptors.Refresh();
                f2Journal.DescriptorReady(f2Descriptors.Current);
                SyncF2MaxOffset();
                PublishF2Presentation();
                return;
            }
            Debug.LogWarning("[NetworkBootstrap] F2: описание корабля отвергнуто (" + f2Descriptors.LastRefusal + ")");
        }

        /// <summary>
        /// A companion updates the flight schedule, then low-reserve edges and the presentation are
        /// checked against it.
        /// </summary>
        private void OnF2OwnerCompanion(ALRALOR.Shared.Network.F2Companion message)
        {
            f2Flight.OnCompanion(message);
            ObserveF2Low();
            PublishF2Presentation();
        }

        /// <summary>
        /// Passes restart results to the sequence tracker together with the current control
        /// context.
        /// </summary>
        private void OnF2RestartResult(ALRALOR.Shared.Proto.F2RestartResultProto result)
        {
            f2RestartSequence.OnResult(transport?.ControlContext, result);
        }

        /// <summary>
        /// Rebinds the client to the ship it now controls: the resolver gets an accepted message
        /// built from the context, and migration, queue, proximity, gates, kinds and local ship
        /// state are all cleared.
        /// </summary>
        private void OnFleetControlChanged(ALRALOR.Shared.Proto.ControlContextProto context)
        {
            // Service slots are reset before the state check, so even a change that arrives
            // outside Connected or Degraded drops quotes for the previous ship.
            foreach (var service in F2Services) service.Reset();
            if (sm == null || (sm.State != ConnectionState.Connected && sm.State != ConnectionState.Degraded))
                return;
            resolver?.ApplyAccepted(new ALRALOR.Shared.Proto.ConnectionAcceptedProto
            {
                ClientId = context.ClientId,
                EntityId = context.EntityId,
                HullId = context.HullId,
                CPrimeMps = context.CPrimeMps,
                ShipTtx = context.ShipTtx,
            });
            _pendingSectorEntityId = null;
            _sectorMigrationInFlight = false;
            seamlessPreviewInFlight = null;
            queue?.ResetForFreshConnection();
            stationProximity?.Reset();
            gateReadinessStore?.Clear();
            entityKinds?.ResetForSession();
            ResetLocalShipSessionState();
            appliedLocalSnapshotContext = null;
            appliedLocalRootContext = null;
            AppliedLocalRoot = null;
            LocalRootPoseRevision = 0;
            HasLocalShipState = false;
            LocalShipPlanePosition = Vector2.zero;
            LocalShipPlaneVelocity = Vector2.zero;
            LocalShipSpeedMps = 0f;
            // The sector is announced before worldContext is stored and SectorEstablished fires,
            // so listeners of both events see the new sector in order.
            InvokeSectorChanged(context.SectorId);
            worldContext = context.Clone();
            SectorEstablished?.Invoke(context.SectorId);
        }

        /// <summary>
        /// Handled only while Connecting, so a late or repeated acceptance cannot move an
        /// established connection back through the handshake.
        /// </summary>
        private void OnAccepted(ALRALOR.Shared.Proto.ConnectionAcceptedProto accepted)
        {
            if (sm == null || sm.State != ConnectionState.Connecting) return;
            SyncF2Context();
            resolver?.ApplyAccepted(accepted);
            // Only a Public launch where the transport reports a new server session shows the
            // fleet-reset notice.
            if (transport?.StartedNewSession == true &&
                launchModeSource() == GameWorldMode.Public && playerSession != null)
            {
                playerSession.SessionNotice = "A new Public session has started. Your fleet has been reset.";
            }
            sm.OnHandshakeAccepted();
        }

        /// <summary>
        /// Compares the incoming control context with the last one seen; a different session,
        /// version or ship flushes the snapshot queue before the clone is stored.
        /// </summary>
        private void PrepareWorldContext(ALRALOR.Shared.Proto.ControlContextProto context)
        {
            if (context == null) return;
            // The environment presentation is checked against the active token first, so a changed
            // connection or session resets the clock.
            PrepareEnvironmentPresentationContext(
                ALRALOR.Shared.Proto.EnvironmentContextToken.Active(transport.Generation, context));
            if (worldContext != null &&
                (worldContext.SessionGeneration != context.SessionGeneration ||
                 worldContext.Version != context.Version ||
                 worldContext.ShipInstanceId != context.ShipInstanceId))
            {
                queue?.ResetForFreshConnection();
                // The sector is re-announced only when the render store already shows the
                // context's sector (or has no store); a differing sector is left to
                // DetectSectorChange.
                if (renderStore == null || renderStore.CurrentSectorId == context.SectorId)
                {
                    InvokeSectorChanged(context.SectorId);
                    SectorEstablished?.Invoke(context.SectorId);
                }
            }
            worldContext = context.Clone();
        }

        /// <summary>
        /// Applies a context config only once the environment for its control context is ready,
        /// then updates world context, sector and render-store content.
        /// </summary>
        private void OnContextConfig(ALRALOR.Shared.Proto.ContextConfigProto message)
        {
            if (sm == null || (sm.State != ConnectionState.Connected && sm.State != ConnectionState.Degraded))
                return;
            // A config arriving before its environment is ready is dropped rather than queued.
            if (transport?.ControlContext == null ||
                !ALRALOR.Shared.Proto.EnvironmentReadiness.IsReady(
                    ALRALOR.Shared.Proto.EnvironmentContextToken.Active(transport.Generation, message.ControlContext),
                    transport.ActiveEnvironment, true))
                return;
            PrepareWorldContext(message.ControlContext);
            DetectSectorChange(message.ControlContext.SectorId);

            if (message.SectorConfig != null)
            {
                // Each mapper warns at most once per session category (stations, platform,
                // decorations, jump gates) about bad values it skips.
                var stations = SectorConfigMapper.MapStations(message.SectorConfig.Stations, msg =>
                {
                    if (nanWarnedStation) return;
                    nanWarnedStation = true;
                    Debug.LogWarning("[NetworkBootstrap] " + msg, this);
                });
                renderStore?.IngestSectorConfig(
                    SectorConfigMapper.ResolveRegionName(message.SectorConfig),
                    SectorConfigMapper.ResolveSectorName(message.SectorConfig),
                    stations);
                SectorSkyDescribed?.Invoke(SectorConfigMapper.MapSky(message.SectorConfig), CurrentSessionGeneration, false);
            }
            if (message.SectorConfig != null && message.SectorConfig.Platform != null &&
                SectorConfigMapper.TryMapPlatform(message.SectorConfig.Platform, out var platform, msg =>
                {
                    if (nanWarnedPlatform) return;
                    nanWarnedPlatform = true;
                    Debug.LogWarning("[NetworkBootstrap] " + msg, this);
                }))
            {
                renderStore?.IngestPlatform(platform);
            }
            if (message.SectorConfig != null && message.SectorConfig.Decorations.Count > 0)
            {
                var decorations = SectorConfigMapper.MapDecorations(message.SectorConfig.Decorations, msg =>
                {
                    if (nanWarnedDecoration) return;
                    nanWarnedDecoration = true;
                    Debug.LogWarning("[NetworkBootstrap] " + msg, this);
                });
                renderStore?.IngestDecorations(decorations);
            }
            if (message.SectorConfig != null && message.SectorConfig.JumpPoints.Count > 0)
            {
                var gates = SectorConfigMapper.MapJumpGates(message.SectorConfig.JumpPoints, msg =>
                {
                    if (nanWarnedJumpGate) return;
                    nanWarnedJumpGate = true;
                    Debug.LogWarning("[NetworkBootstrap] " + msg, this);
                });
                renderStore?.IngestJumpGates(gates);
            }
            // Location values start from the sandbox defaults and each field overrides only when
            // valid: a NaN or non-positive width keeps the default width.
            if (message.LocationConfig != null)
            {
                var location = message.LocationConfig;
                var snapshot = LocationConfigSnapshot.DefaultSandbox;
                snapshot.IsToroidal = location.IsToroidal;
                if (float.IsFinite(location.WorldWidthM) && location.WorldWidthM > 0f)
                {
                    snapshot.WorldWidthM = location.WorldWidthM;
                }
                if (float.IsFinite(location.WorldHeightM) && location.WorldHeightM > 0f)
                {
                    snapshot.WorldHeightM = location.WorldHeightM;
                }
                // Speed of light is accepted only between 1 and 1 000 000 m/s; outside that range
                // both the snapshot and CurrentSpeedOfLightMps keep their previous value.
                if (float.IsFinite(location.CPrimeMps) && location.CPrimeMps >= 1f && location.CPrimeMps <= 1e6f)
                {
                    snapshot.CPrime = location.CPrimeMps;
                    CurrentSpeedOfLightMps = location.CPrimeMps;
                }
                renderStore?.UpdateLocationConfig(in snapshot);
            }
        }

        /// <summary>
        /// Main snapshot path: validate, queue, detect sector changes, update local ship figures
        /// and F2 data, split remote entities and asteroids into the render store, then publish
        /// local state for reconciliation.
        /// </summary>
        private void OnSnapshot(ALRALOR.Shared.Proto.WorldSnapshotProto snapshot)
        {
            if (queue == null || telemetry == null || transport == null) return;
            snapshotDiagCounter++;
            // Counts 1 to 5 always log; with verbose diagnostics counts 31, 61 and so on also log.
            if (snapshotDiagCounter <= 5 || (verboseDiagnostics && snapshotDiagCounter % 30 == 1))
            {
                Debug.Log($"[NetworkBootstrap] OnSnapshot #{snapshotDiagCounter}: " +
                          $"tick={snapshot.Tick} entities={snapshot.Entities?.Count ?? 0} " +
                          $"asteroids={snapshot.Asteroids?.Count ?? 0} " +
                          $"localEntityId={resolver?.LocalEntityId}");
            }
            if (sm == null || (sm.State != ConnectionState.Connected && sm.State != ConnectionState.Degraded))
                return;
            // A single non-finite entity or asteroid drops the whole snapshot, warning once per
            // session.
            if (!IsSaneSnapshotPayload(snapshot))
            {
                if (!nanWarnedIngress)
                {
                    nanWarnedIngress = true;
                    Debug.LogWarning("[NetworkBootstrap] snapshot ingress: обнаружено non-finite поле (NaN/Inf) у entity или asteroid. Дропаем весь snapshot — corrupted state likely indicates broader corruption. Дальнейшие случаи в этой сессии подавлены (one-shot warning).", this);
                }
                return;
            }
            // Snapshots before the environment is ready are dropped instead of queued.
            if (!IsEnvironmentReady) return;
            PrepareWorldContext(transport.ControlContext);

            long receivedAtMs = snapshotNowProviderMs?.Invoke() ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // The envelope carries the receive time and transport generation; if the queue refuses
            // it, nothing else from this snapshot is applied.
            var envelope = new SnapshotEnvelope(snapshot, receivedAtMs, transport.Generation);
            if (!queue.Enqueue(envelope)) return;
            // Runs the sector detection before the local entity is looked up, so a flip rebinds
            // the resolver's local entity id before it is read.
            DetectSectorChange(snapshot.SectorId);
            if (float.IsFinite(snapshot.SpeedOfLightMps) && snapshot.SpeedOfLightMps >= 1f && snapshot.SpeedOfLightMps <= 1e6f)
            {
                CurrentSpeedOfLightMps = snapshot.SpeedOfLightMps;
            }

            uint? localId = resolver?.LocalEntityId;
            ALRALOR.Shared.Proto.EntitySnapshotProto local = null;
            if (localId.HasValue && snapshot.Entities != null)
            {
                // Only the first entry with the local id is used; mass and inertia are taken only
                // when both are finite and positive, otherwise all three mass values are cleared.
                foreach (var entity in snapshot.Entities)
                {
                    if (entity.EntityId != localId.Value) continue;
                    local = entity;
                    LocalTurnDir = ALRALOR.Shared.Physics.YawControlLaw.NormalizeTurnDir(entity.TurnDir);
                    if (entity.Mass != null && float.IsFinite(entity.Mass.MassKg) && entity.Mass.MassKg > 0f &&
                        float.IsFinite(entity.Mass.InertiaKgm2) && entity.Mass.InertiaKgm2 > 0f)
                    {
                        LocalMassShipTtx = resolver?.ShipTtx;
                        LocalMassKg = entity.Mass.MassKg;
                        LocalInertiaKgm2 = entity.Mass.InertiaKgm2;
                        LocalMassSampleCount++;
                    }
                    else
                    {
                        LocalMassShipTtx = null;
                        LocalMassKg = 0f;
                        LocalInertiaKgm2 = 0f;
                    }
                    break;
                }
            }
            // Rebinding F2 here clears max health when the context changed, and the lines that
            // follow then set it again from this snapshot.
            SyncF2Context();
            LocalSnapshotTick = snapshot.Tick;
            if (local != null)
            {
                // Max health keeps its value when the local entity is missing from this snapshot,
                // and becomes 0 when its health is absent, non-finite or not positive.
                LocalMaxHealth = local.Health != null && float.IsFinite(local.Health.MaxHp) && local.Health.MaxHp > 0f
                    ? local.Health.MaxHp
                    : 0f;
            }
            // The flight schedule sees every accepted snapshot so brake availability and
            // low-reserve checks use the latest tick.
            f2Flight.OnSnapshot(snapshot);
            ObserveF2Low();

            LocalCollisionEnergyJ = local?.ErrState?.CollisionEnergyJ ?? 0f;
            SetLocalStunTimeLeftS(local?.ErrState?.TimeLeftS ?? 0f);
            if (local?.FlightAssist != null)
            {
                LocalFlightAssistSnapshot?.Invoke(local.FlightAssist.Enabled, local.LastProcessedSequence);
            }
            telemetry.OnSnapshot(snapshot, resolver?.LocalEntityId);
            adaptiveBuffer?.OnSnapshotReceived(receivedAtMs);
            if (remoteSmoother != null)
            {
                // Offset is receive time minus server timestamp: received at 1 000 250 ms with a
                // timestamp of 1 000 000 ms gives 250 ms, which the smoother and environment age
                // both use.
                long offset = receivedAtMs - (long)snapshot.TimestampMs;
                remoteSmoother.SetServerTimeOffsetMs(offset);
                ServerTimeOffsetMs = offset;
                // Warns once per session when the offset exceeds 60 000 ms in either direction;
                // the offset is still applied.
                if (!serverTimeOffsetWarned && Math.Abs(offset) > 60000)
                {
                    serverTimeOffsetWarned = true;
                    Debug.LogWarning("[NetworkBootstrap] server-time offset подозрителен: " +
                                     $"{offset} ms (|offset| > 60s). Возможен clock drift " +
                                     "между сервером и клиентом. Smoother продолжит работу, но curve branch может вести себя нестабильно.", this);
                }
            }

            // Remote entities exclude the local ship and any entity without a transform; the rest
            // are classified by kind and checked one by one.
            var remotes = new List<(uint, RemoteEntityState)>(snapshot.Entities.Count);
            foreach (var entity in snapshot.Entities)
            {
                if (localId.HasValue && entity.EntityId == localId.Value)
                {
                    local = entity;
                    continue;
                }
                // Без Transform у сущности нет позы (сектор, зона, ворота — метаданные из ContextConfig).
                if (entity.Transform == null) continue;
                entityKinds?.Set(entity.EntityId, EntityKindClassifier.Classify(entity));
                var position = new Vector2(entity.Transform?.Position?.X ?? 0f, entity.Transform?.Position?.Y ?? 0f);
                var velocity = new Vector2(entity.Velocity?.Linear?.X ?? 0f, entity.Velocity?.Linear?.Y ?? 0f);
                float rotation = entity.Transform?.Rotation ?? 0f;
                float angularVelocity = entity.Velocity?.Angular ?? 0f;
                // Unlike the whole-snapshot check, a bad remote entity here is skipped while the
                // rest of the snapshot is kept.
                if (!SnapshotSanity.IsSaneEntityPayload(position, velocity, rotation, angularVelocity))
                {
                    if (!nanWarnedRemote)
                    {
                        nanWarnedRemote = true;
                        Debug.LogWarning($"[NetworkBootstrap] remote entity {entity.EntityId}: " +
                                         $"non-finite или абсурдный payload (pos={position}, vel={velocity}, rot={rotation}, " +
                                         $"angVel={angularVelocity}). Дропаем entity, остальной snapshot " +
                                         "обрабатывается. Дальнейшие случаи в этой сессии подавлены.", this);
                    }
                    continue;
                }
                remotes.Add((entity.EntityId, new RemoteEntityState
                {
                    HullId = entity.HullId,
                    Position = position,
                    Velocity = velocity,
                    Rotation = rotation,
                    AngularVelocity = angularVelocity,
                }));
            }

            // Asteroids pass the same per-item sanity check, but an unreadable surface throws
            // instead of skipping the asteroid.
            var asteroids = new List<AsteroidSnapshot>(snapshot.Asteroids.Count);
            foreach (var asteroid in snapshot.Asteroids)
            {
                var position = new Vector2(asteroid.Position?.X ?? 0f, asteroid.Position?.Y ?? 0f);
                var velocity = new Vector2(asteroid.Velocity?.X ?? 0f, asteroid.Velocity?.Y ?? 0f);
                float rotation = asteroid.Rotation;
                float angularVelocity = asteroid.AngularVelocity;
                float radius = asteroid.RadiusM;
                if (!SnapshotSanity.IsSaneAsteroidPayload(position, velocity, rotation, angularVelocity, radius))
                {
                    if (!nanWarnedAsteroid)
                    {
                        nanWarnedAsteroid = true;
                        Debug.LogWarning($"[NetworkBootstrap] asteroid {asteroid.EntityId}: " +
                                         $"non-finite или абсурдный payload (pos={position}, vel={velocity}, rot={rotation}, " +
                                         $"angVel={angularVelocity}, radius={radius}). Дропаем asteroid, " +
                                         "остальной snapshot обрабатывается. Дальнейшие случаи в этой сессии подавлены.", this);
                    }
                    continue;
                }
                if (!ALRALOR.Shared.Proto.AsteroidSurfaceWire.TryRead(asteroid, out var surface))
                {
                    throw new ArgumentException("Invalid asteroid surface");
                }
                asteroids.Add(new AsteroidSnapshot
                {
                    EntityId = asteroid.EntityId,
                    Position = position,
                    Velocity = velocity,
                    Rotation = rotation,
                    AngularVelocity = angularVelocity,
                    Radius = radius,
                    Surface = surface,
                });
            }

            // Removed ids from the snapshot and any ids the render store itself dropped are both
            // purged from the kind registry.
            renderStore?.Ingest(remotes, asteroids, snapshot.TimestampMs, receivedAtMs, localId,
                snapshot.RemovedEntityIds, snapshot.RemovedAsteroidIds, snapshot.Tick);
            entityKinds?.RemoveEntities(snapshot.RemovedEntityIds);
            if (renderStore != null)
            {
                entityKinds?.RemoveEntities(renderStore.LastRemovedRemoteEntityIds);
            }

            // A present, sane local ship updates plane state and comms pairing and raises
            // LocalSnapshotForReconcile with the last processed input sequence; otherwise local
            // state becomes unavailable.
            if (local != null && local.Transform != null)
            {
                var position = new Vector2(local.Transform.Position?.X ?? 0f, local.Transform.Position?.Y ?? 0f);
                var velocity = new Vector2(local.Velocity?.Linear?.X ?? 0f, local.Velocity?.Linear?.Y ?? 0f);
                float rotation = local.Transform.Rotation;
                float angularVelocity = local.Velocity?.Angular ?? 0f;
                if (snapshotDiagCounter <= 5 || (verboseDiagnostics && snapshotDiagCounter % 30 == 1))
                {
                    Debug.Log($"[NetworkBootstrap] OnSnapshot #{snapshotDiagCounter} " +
                              $"localEntity id={local.EntityId} " +
                              $"pos=({position.x:F2},{position.y:F2}) " +
                              $"vel=({velocity.x:F2},{velocity.y:F2}) " +
                              $"rot={rotation:F3} " +
                              $"lastProcessedSeq={local.LastProcessedSequence}");
                }
                if (!SnapshotSanity.IsSaneEntityPayload(position, velocity, rotation, angularVelocity))
                {
                    if (!nanWarnedLocal)
                    {
                        nanWarnedLocal = true;
                        Debug.LogWarning($"[NetworkBootstrap] local entity {local.EntityId}: " +
                                         $"non-finite или абсурдный payload (pos={position}, vel={velocity}, rot={rotation}, " +
                                         $"angVel={angularVelocity}). Skip LocalSnapshotForReconcile. " +
                                         "Дальнейшие случаи в этой сессии подавлены.", this);
                    }
                    HasLocalShipState = false;
                }
                else
                {
                    LocalShipPlanePosition = position;
                    LocalShipSpeedMps = velocity.magnitude;
                    LocalShipPlaneVelocity = velocity;
                    HasLocalShipState = true;
                    DiagnosticLastAcceptedLocalSnapshotAck = local.LastProcessedSequence;
                    CaptureCommsPair(position, snapshot.TimestampMs, local.EntityId, snapshot.SectorId);
                    LocalSnapshotForReconcile?.Invoke(position, velocity, rotation, angularVelocity,
                        local.LastProcessedSequence, (long)snapshot.TimestampMs);
                }
            }
            else
            {
                HasLocalShipState = false;
            }

            // Each applied local snapshot stores a context clone, bumps LocalSnapshotRevision and
            // tells fleet preparation; listeners get their own clone so the stored copy stays
            // untouched.
            if (HasLocalShipState && transport.ControlContext != null)
            {
                appliedLocalSnapshotContext = transport.ControlContext.Clone();
                AppliedLocalSnapshotTick = snapshot.Tick;
                LocalSnapshotRevision++;
                FleetPreparation.ObserveSnapshot(FleetPreparation.OperationId, appliedLocalSnapshotContext, snapshot.Tick);
                LocalSnapshotApplied?.Invoke(appliedLocalSnapshotContext.Clone(), snapshot.Tick);
            }
            PublishF2Presentation();
            // The transport is told which tick was applied only after every consumer has run.
            transport.NoteSnapshotApplied(snapshot.Tick);
        }

        /// <summary>
        /// Runs the asteroid surface check over the snapshot and the entity and asteroid sanity
        /// checks; any failure, or a null snapshot, rejects it.
        /// </summary>
        internal static bool IsSaneSnapshotPayload(ALRALOR.Shared.Proto.WorldSnapshotProto snapshot)
        {
            if (snapshot == null || !ALRALOR.Shared.Proto.AsteroidSurfaceWire.IsValid(snapshot)) return false;
            foreach (var entity in snapshot.Entities)
            {
                var position = new Vector2(entity.Transform?.Position?.X ?? 0f, entity.Transform?.Position?.Y ?? 0f);
                var velocity = new Vector2(entity.Velocity?.Linear?.X ?? 0f, entity.Velocity?.Linear?.Y ?? 0f);
                float rotation = entity.Transform?.Rotation ?? 0f;
                float angularVelocity = entity.Velocity?.Angular ?? 0f;
                if (!SnapshotSanity.IsSaneEntityPayload(position, velocity, rotation, angularVelocity)) return false;
            }
            foreach (var asteroid in snapshot.Asteroids)
            {
                var position = new Vector2(asteroid.Position?.X ?? 0f, asteroid.Position?.Y ?? 0f);
                var velocity = new Vector2(asteroid.Velocity?.X ?? 0f, asteroid.Velocity?.Y ?? 0f);
                if (!SnapshotSanity.IsSaneAsteroidPayload(position, velocity, asteroid.Rotation,
                        asteroid.AngularVelocity, asteroid.RadiusM)) return false;
            }
            return true;
        }

        /// <summary>
        /// A version-mismatch reason ends this client for good; any other reason records a rejected
        /// handshake and closes the state machine.
        /// </summary>
        private void OnDisconnect(ALRALOR.Shared.Proto.DisconnectProto d)
        {
            Debug.LogWarning($"[NetworkBootstrap] server disconnect: client_id={d.ClientId}, reason={d.Reason}", this);
            if (ClientProtocol.IsVersionMismatchReason(d.Reason))
            {
                // The expected server version comes from the endpoint, then the config, then 31
                // when both are missing.
                uint serverVersion = transport?.Endpoint.ExpectedProtocolVersion
                    ?? (config?.ServerProtocolVersion ?? 31u);
                // Recorded with always set so a retry window cannot discard it; the later Fatal
                // state change then finds the outcome already completed.
                TryRecordLaunchOutcome(
                    InitialConnectionResult.VersionMismatch(31u, serverVersion, d.Reason),
                    transport?.Generation, true);
                EnterServerVersionIncompatible(d.Reason, serverVersion);
                return;
            }
            TryRecordLaunchOutcome(InitialConnectionResult.HandshakeRejected(d.Reason), transport?.Generation);
            sm?.OnSocketClose();
        }

        /// <summary>
        /// Sets the flag once, builds the user-facing message, moves the state machine to Fatal,
        /// closes the transport and raises the event; repeat calls return early.
        /// </summary>
        private void EnterServerVersionIncompatible(string reason, uint serverProtocolVersion)
        {
            if (ServerVersionIncompatible) return;
            ServerVersionIncompatible = true;
            ServerVersionIncompatibleMessage = GameplayConnectionFailureMessage.Format(
                InitialConnectionResult.VersionMismatch(
                    31u, serverProtocolVersion, reason));
            Debug.LogWarning($"[NetworkBootstrap] несовместимая версия сервера: " +
                             $"client={31u}, server={serverProtocolVersion}, " +
                             $"reason={reason}; терминально, без reconnect.", this);
            sm?.OnFatal();
            transport?.Close();
            ServerVersionIncompatibleRaised?.Invoke(ServerVersionIncompatibleMessage);
        }

        /// <summary>
        /// Entering any of these states clears the visual and per-session stores.
        /// </summary>
        private static bool IsSessionBoundaryState(ConnectionState state) =>
            state == ConnectionState.Reconnecting || state == ConnectionState.Idle ||
            state == ConnectionState.Failed || state == ConnectionState.Fatal;

        /// <summary>
        /// Reacts to each state transition: manages connect phases and the launch retry stage,
        /// records launch outcomes, clears session state at boundaries and schedules reconnect
        /// delays.
        /// </summary>
        private void OnSmStateChanged(ConnectionState prev, ConnectionState next)
        {
            Debug.Log($"[NetworkBootstrap] state {prev} -> {next}", this);
            if (next == ConnectionState.Connecting)
            {
                // The retry's connection begins here — before the socket is actually open, which runs
                // on a thread-pool continuation the launch wait cannot observe synchronously.
                if (launchRetryStage == LaunchRetryStage.Window)
                {
                    // The first Connecting after a retry was armed moves the stage to Retrying,
                    // from which outcomes of the abandoned generation are discarded.
                    launchRetryStage = LaunchRetryStage.Retrying;
                    Debug.Log($"{LaunchLogPrefix()} повтор начат: брошенная попытка — поколение {launchRetryAbandonedGeneration}", this);
                }
                // Entering Connecting starts the socket-open timeout; any other state stops the
                // connect phase timers.
                connectPhases?.BeginSocketOpen();
                Debug.Log(
                    $"{LaunchLogPrefix()} ждём открытия сокета: {config?.SocketOpenTimeoutMs} мс", this);
            }
            else
            {
                connectPhases?.Stop();
            }

            // Connected or Degraded records acceptance; Reconnecting records unavailability
            // subject to the retry filters, while Failed and Fatal bypass them with always.
            switch (next)
            {
                case ConnectionState.Connected:
                case ConnectionState.Degraded:
                    TryRecordLaunchOutcome(InitialConnectionResult.Accepted(), null);
                    break;
                case ConnectionState.Reconnecting:
                    TryRecordLaunchOutcome(InitialConnectionResult.Unavailable("connection_failed"), null);
                    break;
                case ConnectionState.Failed:
                    TryRecordLaunchOutcome(
                        InitialConnectionResult.Unavailable("connection_failed"), null,
                        always: true);
                    break;
                case ConnectionState.Fatal:
                    var serverVersion = transport?.Endpoint.ExpectedProtocolVersion
                        ?? (config?.ServerProtocolVersion ?? 31u);
                    TryRecordLaunchOutcome(
                        InitialConnectionResult.VersionMismatch(
                            31u, serverVersion, "protocol_mismatch"), null,
                        always: true);
                    break;
            }

            // Сброс heartbeat-таймера при выходе из Connected/Degraded: иначе после reconnect
            // heartbeat может уйти раньше, чем сервер зарегистрирует клиента.
            if (next != ConnectionState.Connected && next != ConnectionState.Degraded)
            {
                heartbeatTimer = 0f;
            }

            // Leaving Reconnecting cancels any pending retry delay, so a retry scheduled earlier
            // cannot fire into a new connection.
            if (prev == ConnectionState.Reconnecting && next != ConnectionState.Reconnecting)
            {
                retryWaiting = false;
                retryDelayTimer = 0f;
            }

            if (IsSessionBoundaryState(next))
            {
                ResetSessionBoundaryState();
            }

            // During shutdown nothing is scheduled, even when the new state is Reconnecting.
            if (shutdownRequested)
            {
                retryWaiting = false;
                retryDelayTimer = 0f;
                return;
            }

            // The delay grows with the state machine's retry count; Tick counts it down and then
            // retries or gives up.
            if (next == ConnectionState.Reconnecting)
            {
                // Закрываем старый сокет явно перед retry connect.
                transport?.Close();
                retryWaiting = true;
                retryDelayTimer = ComputeRetryDelaySeconds();
            }
        }

        /// <summary>
        /// Clears visual-layer and per-session state at a session boundary.
        /// </summary>
        private void InvokeVisualLayerSessionReset()
        {
            // The presentation clock is cleared first so no frame is derived from the old session
            // while other stores are still being reset.
            ResetEnvironmentPresentationClock();
            playerSession?.Reset();
            f2Journal.Bind(null);
            f2Descriptors.ResetConnection();
            ResetLocalShipSessionState();
            remoteSmoother?.ResetForSession();
            renderStore?.ResetForSession();
            worldContext = null;
            entityKinds?.ResetForSession();
            gateReadinessStore?.Clear();
            stationProximity?.Reset(); sectorPreviews.Reset();

            HasLocalShipState = false;
            _pendingSectorEntityId = null;
            _sectorMigrationInFlight = false;
            seamlessPreviewInFlight = null;
            _pendingSeamlessPortal = null;
            appliedLocalSnapshotContext = null; appliedLocalRootContext = null; AppliedLocalRoot = null; LocalRootPoseRevision = 0;
            // Fleet preparation is reset and the presentation republished before SessionReset
            // fires, so listeners observe a fully cleared state.
            FleetPreparation.Reset(string.Empty); PublishF2Presentation(); SessionReset?.Invoke();
        }

        /// <summary>
        /// Clears per-ship figures and F2 sync state; clearing f2Synced forces the next
        /// SyncF2Context to rebind even for an unchanged context.
        /// </summary>
        private void ResetLocalShipSessionState()
        {
            DiagnosticLastAcceptedLocalSnapshotAck = null;
            DiagnosticLastTransitionMode = null;
            StationComms.Reset();
            F2Flight.ResetContext(null);
            LocalMaxHealth = 0f;
            f2Synced = false;
            LocalSnapshotTick = 0;
            f2RestartSequence.Reset();
            LocalCollisionEnergyJ = 0f;
            SetLocalStunTimeLeftS(0f);
            LocalTurnDir = 1;
            LocalMassShipTtx = null;
            LocalMassKg = 0f;
            LocalInertiaKgm2 = 0f;
        }

        /// <summary>
        /// Raises LocalStunStateChanged only when the value actually changes.
        /// </summary>
        private void SetLocalStunTimeLeftS(float value)
        {
            if (LocalStunTimeLeftS.Equals(value)) return;
            LocalStunTimeLeftS = value;
            LocalStunStateChanged?.Invoke();
        }

        /// <summary>
        /// Unity test hook. Вызывает тот же обработчик сброса сессии, что использует MonoBehaviour.
        /// </summary>
        internal void Internal_SimulateVisualLayerSessionReset()
        {
            ResetSessionBoundaryState();
        }

        private float MigrationMarkerNowS =>
            _migrationMarkerNowProviderS?.Invoke() ?? UnityEngine.Time.time;

        /// <summary>
        /// Есть ли незавершённая миграция сектора (между OnSectorMigration и
        /// DetectSectorChange). Флаг самоочищается по времени
        /// (SectorMigrationInFlightTimeoutS), если первый пакет нового сектора не пришёл.
        /// </summary>
        private const float SectorMigrationInFlightTimeoutS = 1.75f;
        private float _sectorMigrationInFlightStampS;
        /// <summary>
        /// True only while the flag is set and less than 1.75 s have passed since the stamp:
        /// stamped at 10.0 s it reads true at 11.5 s and false at 11.8 s even though the flag stays
        /// set.
        /// </summary>
        public bool SectorMigrationInFlight =>
            _sectorMigrationInFlight &&
            (MigrationMarkerNowS - _sectorMigrationInFlightStampS) <
                SectorMigrationInFlightTimeoutS;

        /// <summary>
        /// Lets the renderer keep a gate preview across a seamless migration while control has
        /// already moved to the destination but the render store still shows the source sector.
        /// </summary>
        public bool CanKeepRenderedGatePreview(
            uint gate,
            int destination,
            ALRALOR.Shared.Proto.PreparedEnvironment candidate)
        {
            // All gates must pass: a seamless migration for this gate and destination, a render
            // store still on the source, a live, running transport whose control is in the
            // destination, and a preview candidate for the same gate and destination sharing the
            // preserved token's source.
            if (SectorMigrationInFlight &&
                seamlessPreviewInFlight is (var window, var destinationWindow, var gateWindow) &&
                gateWindow == gate && destinationWindow == destination &&
                CurrentSectorId == window &&
                transport != null && !transport.IsConnectionInvalidated &&
                !transport.IsSimulationStopped &&
                transport.ControlContext is { } sourceControl &&
                sourceControl.SectorId == destination &&
                transport.ActiveEnvironment is { } preserved &&
                preserved.Token.DestinationSectorId == window &&
                candidate != null &&
                candidate.Token.IsPreview &&
                candidate.Token.GateId == gate &&
                candidate.Token.DestinationSectorId == destination &&
                candidate.Token.SameSource(preserved.Token))
            {
                // The preserved token must belong to this connection and to the same session and
                // ship as the current control, whose version must be newer than the preserved
                // source's.
                var source = preserved.Token.SourceContext;
                return preserved.Token.ConnectionGeneration == transport.Generation &&
                    source.SectorId == window &&
                    sourceControl.SessionGeneration == source.SessionGeneration &&
                    sourceControl.ShipInstanceId == source.ShipInstanceId &&
                    sourceControl.Version > source.Version;
            }
            return false;
        }

        /// <summary>
        /// Детекция смены сектора по SectorId снапшота: первичная установка сектора либо
        /// flip — перепривязка resolver'а к ожидаемому NewEntityId и сброс визуального слоя.
        /// </summary>
        private void DetectSectorChange(int snapshotSectorId)
        {
            // Sector id 0 in a snapshot never starts or completes a change.
            if (renderStore == null) return;
            if (snapshotSectorId == 0) return;

            var oldSectorId = renderStore.CurrentSectorId;
            // With no current sector the first non-zero id is simply established, with no flip
            // reset.
            if (oldSectorId == 0)
            {
                Debug.Log($"[NetworkBootstrap] Sector set (первичная установка): " +
                          $"sector={snapshotSectorId} frame={UnityEngine.Time.frameCount}");
                renderStore.SetCurrentSectorId(snapshotSectorId);
                SectorEstablished?.Invoke(snapshotSectorId);
                return;
            }
            if (snapshotSectorId == oldSectorId) return;

            Debug.Log($"[NetworkBootstrap] Sector flip detected: {oldSectorId} → {snapshotSectorId} " +
                      $"frame={UnityEngine.Time.frameCount}");

            // The migration's new entity id is applied only now, on the first snapshot from the
            // new sector, so the previous snapshot could still resolve the old local id.
            if (_pendingSectorEntityId.HasValue)
            {
                resolver?.ApplySectorMigration(_pendingSectorEntityId.Value);
                _pendingSectorEntityId = null;
            }

            InvokeSectorChanged(snapshotSectorId);

            // The flip ends the in-flight migration before SectorEstablished fires.
            _sectorMigrationInFlight = false;
            seamlessPreviewInFlight = null;
            SectorEstablished?.Invoke(snapshotSectorId);
        }

        /// <summary>
        /// Resets every sector-scoped visual store and raises SectorChanged; when the active
        /// environment already targets the new sector, it first opens a presentation hold so the
        /// previous tick keeps being shown.
        /// </summary>
        private void InvokeSectorChanged(int newSectorId)
        {
            CancelEnvironmentPresentationHold();
            if (IsEnvironmentReady && !transport.IsConnectionInvalidated &&
                !transport.IsSimulationStopped)
            {
                PrepareEnvironmentPresentationContext(ActiveEnvironment.Token);
                // A hold is opened only when a different sector was current, the active
                // environment's destination is the new sector and something has already been
                // presented.
                if (renderStore?.CurrentSectorId > 0 && renderStore.CurrentSectorId != newSectorId &&
                    ActiveEnvironment.Token.DestinationSectorId == newSectorId &&
                    lastEnvironmentPresentation != null)
                {
                    environmentPresentationHold = (
                        EnvironmentMonotonicNowMs(), ActiveEnvironment.Token);
                }
            }
            Debug.Log($"[NetworkBootstrap] InvokeSectorChanged sector={newSectorId} " +
                      $"portal=" + (_pendingSeamlessPortal != null ? "seamless" : "none") +
                      $" frame={UnityEngine.Time.frameCount}");
            remoteSmoother?.ResetForSession();
            StationComms.Reset();
            renderStore?.ResetForSectorChange(newSectorId);
            entityKinds?.ResetForSession();
            sectorPreviews.Reset();
            SectorChanged?.Invoke(newSectorId);
            // The pending portal is cleared after SectorChanged, so listeners can still read
            // PendingSeamlessPortal during the event.
            _pendingSeamlessPortal = null;
        }

        public void RegisterSeamlessEligibilityProvider(SeamlessEligibilityProvider provider)
        {
            _seamlessEligibility = provider;
        }

        /// <summary>
        /// Контекст ожидаемого seamless-перехода (null, если ожидания нет) — мост флипа мира
        /// к камере (SeamlessCameraFlip).
        /// </summary>
        public SeamlessPortalContext? PendingSeamlessPortal => _pendingSeamlessPortal;

        internal void Internal_SetPendingSeamlessPortalForTests(SeamlessPortalContext? portal)
        {
            _pendingSeamlessPortal = portal;
        }

        internal void Internal_SetLocalShipStateForTests(Vector2 planePos)
        {
            Internal_SetLocalShipStateForTests(planePos, Vector2.zero);
        }

        internal void Internal_SetLocalShipStateForTests(Vector2 planePos, Vector2 velocityPlane)
        {
            LocalShipPlanePosition = planePos;
            LocalShipSpeedMps = velocityPlane.magnitude;
            LocalShipPlaneVelocity = velocityPlane;
            HasLocalShipState = true;
        }

        internal void Internal_ClearLocalShipStateForTests()
        {
            HasLocalShipState = false;
        }

        /// <summary>
        /// Only the provider currently registered can unregister, so a late unregister from a
        /// replaced provider does nothing.
        /// </summary>
        public void UnregisterSeamlessEligibilityProvider(SeamlessEligibilityProvider provider)
        {
            if (Equals(_seamlessEligibility, provider))
            {
                _seamlessEligibility = null;
            }
        }

        public void RegisterWorldEntryHoldProvider(Func<bool> provider)
            => _worldEntryHold = provider;

        public void UnregisterWorldEntryHoldProvider(Func<bool> provider)
        { if (Equals(_worldEntryHold, provider)) _worldEntryHold = null; }

        /// <summary>
        /// False when no provider is registered; otherwise the provider is queried on every read.
        /// </summary>
        public bool IsWorldEntryHeld => _worldEntryHold != null && _worldEntryHold();
        public bool AwaitingWorldEntryRelease => worldEntryWaiters > 0;

        /// <summary>
        /// Polls the hold once per yield and throws on cancellation; a destroyed bootstrap ends the
        /// wait without throwing, and the waiter count is restored in every case.
        /// </summary>
        internal async Task WaitForWorldEntryReleaseAsync(CancellationToken cancellationToken)
        {
            worldEntryWaiters++;
            try
            {
                while (IsWorldEntryHeld)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (this == null) return;
                    await Task.Yield();
                }
            }
            finally { worldEntryWaiters--; }
        }

        internal void Internal_SimulateSectorChanged(int newSectorId)
        {
            InvokeSectorChanged(newSectorId);
        }

        /// <summary>
        /// Sets the pending entity id before detection, reproducing the state a migration message
        /// would leave.
        /// </summary>
        internal void Internal_SimulateSectorDetection(int snapshotSectorId, uint? pendingEntityId = null)
        {
            _pendingSectorEntityId = pendingEntityId;
            DetectSectorChange(snapshotSectorId);
        }

        internal void Internal_SimulateSectorMigration(ALRALOR.Shared.Proto.SectorMigrationProto migration)
        {
            HandleSectorMigration(migration);
        }

        internal void Internal_SetMigrationMarkerClockForTests(Func<float> nowProviderS)
        {
            _migrationMarkerNowProviderS = nowProviderS;
        }

        internal void Internal_DetectSectorChangeForTests(int snapshotSectorId)
        {
            DetectSectorChange(snapshotSectorId);
        }

        internal void Internal_SetResolverForTests(LocalEntityResolver injected)
        {
            resolver = injected;
        }

        internal void Internal_SetVisualLayerForTests(RemoteEntitySmoother smoother, RenderSnapshotStore store)
        {
            remoteSmoother = smoother;
            renderStore = store;
        }

        internal void Internal_SetNetworkLayerForTests(
            WebSocketTransport transport,
            ConnectionStateMachine sm,
            SnapshotQueue queue,
            NetworkTelemetry telemetry)
        {
            this.transport = transport;
            this.sm = sm;
            this.queue = queue;
            this.telemetry = telemetry;
        }

        internal void Internal_SetPlayerSessionForTests(PlayerSessionStore store)
        {
            playerSession = store;
        }

        internal void Internal_SetStationProximityForTests(StationProximityTracker tracker)
        {
            stationProximity = tracker;
        }

        internal void Internal_InvokeOnPlayerSessionSnapshotForTests(
            ALRALOR.Shared.Proto.PlayerSessionSnapshotProto snapshot)
        {
            OnPlayerSessionSnapshot(snapshot);
        }

        internal void Internal_InvokeOnSectorPreviewForTests(
            ALRALOR.Shared.Proto.SectorPreviewProto preview)
        {
            OnSectorPreview(preview);
        }

        internal void Internal_WireEventsForTests()
        {
            if (resolver == null) resolver = new LocalEntityResolver();
            WireEvents();
        }

        internal void Internal_InvokeOnSnapshotForTests(ALRALOR.Shared.Proto.WorldSnapshotProto snapshot)
        {
            OnSnapshot(snapshot);
        }

        internal void Internal_SetSnapshotClockForTests(Func<long> nowProviderMs)
        {
            snapshotNowProviderMs = nowProviderMs;
        }

        internal void Internal_SetEnvironmentMonotonicClockForTests(Func<double> nowProviderMs)
        {
            environmentMonotonicNowProviderMs = nowProviderMs;
        }

        internal void Internal_InvokeSmStateChangedForTests(ConnectionState prev, ConnectionState next)
        {
            OnSmStateChanged(prev, next);
        }

        internal void Internal_InvokeOnDisconnectForTests(ALRALOR.Shared.Proto.DisconnectProto d)
        {
            OnDisconnect(d);
        }

        internal void Internal_InvokeOnTransportErrorForTests(string error) { OnTransportError(error); }

        /// <summary>
        /// Unity Play Mode exact launch-outcome waiter for the first connection attempt.
        /// </summary>
        internal Task<InitialConnectionResult> Internal_InitialConnectionOutcomeForTests
            => initialConnectionOutcome.Task;

        /// <summary>
        /// The connect phases and launch deferral are rebuilt from the injected config, since both
        /// are derived from it.
        /// </summary>
        internal void Internal_SetConfigForTests(NetworkConfig injected)
        {
            config = injected;
            connectPhases = ConnectAttemptPhases.FromConfig(injected);
            initialConnect = InitialConnectDeferral.FromConfig(injected);
        }

        internal void Internal_TickForTests(float frameSeconds)
        {
            Tick(frameSeconds);
        }

        /// <summary>
        /// Moving the stage off Available makes TryArmLaunchRetry refuse, so tests see outcomes
        /// without the one launch retry.
        /// </summary>
        internal void Internal_DisableLaunchRetryForTests() { launchRetryStage = LaunchRetryStage.Spent; }

        internal void Internal_InvokeOnConnectionRequestSentForTests(uint requestGeneration)
        { OnConnectionRequestSent(requestGeneration); }

        internal ConnectWaitPhase Internal_ConnectPhaseForTests =>
            connectPhases?.Phase ?? ConnectWaitPhase.Idle;

        /// <summary>
        /// Unity Play Mode: overrides the launch-gate decision (<c>true</c> / <c>false</c>), so a
        /// test can drive the transition without synthesising load signals it has not meaningfully
        /// observed. It replaces only that one read; arming, the settled clock, the max-wait bound
        /// and the firing transition run exactly as in production.
        /// </summary>
        internal void Internal_OverrideInitialConnectDecisionForTests(bool? due)
        {
            initialConnectDecisionOverride = due;
        }

        internal void Internal_SetLaunchModeSourceForTests(Func<GameWorldMode?> source)
        {
            launchModeSource = source ?? throw new ArgumentNullException(nameof(source));
        }

        /// <summary>
        /// Closes the transport, resets the state machine, points a copy of the config at a new URL
        /// and connects through the normal path.
        /// </summary>
        internal async Task Internal_ForceReconnectForTests(string newServerUrl)
        {
            Debug.Log($"[Internal_ForceReconnect] start; current config.ServerUrl='{config?.ServerUrl}', target='{newServerUrl}', sm.State={sm?.State}");
            if (transport != null)
            {
                try
                {
                    await transport.Close();
                }
                catch (Exception ex)
                {
                    Debug.LogWarning("[Internal_ForceReconnect] Close error: " + ex.Message);
                }
            }
            sm?.Reset();
            Debug.Log($"[Internal_ForceReconnect] after Close+Reset; sm.State={sm?.State}");
            if (config != null)
            {
                // The config is cloned and its private serverUrl field set by reflection, so the
                // config asset stays unchanged; if the field is not found the old config and
                // transport stay.
                var clone = Instantiate(config);
                var field = typeof(NetworkConfig).GetField("serverUrl",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                if (field == null)
                {
                    Debug.LogError("[Internal_ForceReconnect] reflection: NetworkConfig.serverUrl field NOT FOUND");
                }
                else
                {
                    field.SetValue(clone, newServerUrl);
                    config = clone;
                    if (transport != null)
                    {
                        // WireEvents then moves the handlers to this new transport, because it
                        // differs from the one recorded as wired.
                        transport = new WebSocketTransport(clone, (Func<long>)null);
                        WireEvents();
                    }
                    Debug.Log("[Internal_ForceReconnect] cloned config + new transport; config.ServerUrl='" + config.ServerUrl + "' (original asset не модифицирован)");
                }
            }
            ConnectExternally();
        }

        /// <summary>
        /// A max of zero or less means retries never run out; with max 3, retry count 2 may retry
        /// (3 &gt; 3 is false) and retry count 3 exhausts the budget.
        /// </summary>
        internal static bool IsRetryBudgetExhausted(int retryCount, int maxRetries)
        {
            if (maxRetries <= 0) return false;
            return retryCount + 1 > maxRetries;
        }

        /// <summary>
        /// Exponential backoff with jitter: a 500 ms first delay, factor 2 and retry count 3 gives
        /// 4000 ms before the cap, then jitter is added and the result is clamped at zero.
        /// </summary>
        private float ComputeRetryDelaySeconds()
        {
            if (config == null || sm == null) return 1f;
            int retryCount = sm.RetryCount;
            double delayMs = Math.Min(config.FirstRetryDelayMs * Math.Pow(config.BackoffFactor, retryCount),
                config.MaxRetryDelayMs);
            // Unity's integer Range excludes the upper bound, so adding one makes the jitter span
            // −JitterMs to +JitterMs inclusive.
            int jitterMs = UnityEngine.Random.Range(-config.JitterMs, config.JitterMs + 1);
            return (float)(Math.Max(0d, delayMs + jitterMs) / 1000d);
        }

        /// <summary>
        /// Unscaled time keeps network timers running at real speed when the game's time scale is
        /// changed or paused.
        /// </summary>
        private void Update()
        {
            Tick(UnityEngine.Time.unscaledDeltaTime);
        }

        /// <summary>
        /// Per-frame pump; the transport is drained first so this frame's messages are handled
        /// before health, heartbeat, timeouts, retries and the deferred connect run.
        /// </summary>
        private void Tick(float frameSeconds)
        {
            if (shutdownRequested) return;
            transport?.Pump();
            SyncCommsContext();
            StationComms.UpdateHealth(telemetry?.SnapshotGapMs ?? -1,
                config != null ? config.DegradedSnapshotGapMs : -1);

            if (sm != null && config != null && telemetry != null)
            {
                healthCheckTimer += frameSeconds;
                if (healthCheckTimer >= healthCheckIntervalS)
                {
                    healthCheckTimer = 0f;
                    int rttMs = telemetry.RttMs;
                    long gapMs = telemetry.SnapshotGapMs;
                    // A negative snapshot gap while Connected or Degraded is treated as just over
                    // the degraded threshold (300 becomes 301), so it counts against health; in
                    // other states it counts as 0.
                    int effectiveGapMs = gapMs < 0
                        ? (sm.State == ConnectionState.Connected || sm.State == ConnectionState.Degraded
                            ? config.DegradedSnapshotGapMs + 1
                            : 0)
                        : (int)gapMs;
                    var sample = new NetworkHealthSample(rttMs, effectiveGapMs, telemetry.SnapshotJitterMs, telemetry.RttBaselineMs);
                    var thresholds = new NetworkHealthThresholds(0, config.DegradedSnapshotGapMs, config.DegradedJitterMs,
                        config.DegradedRttRelFactor, config.DegradedRttAbsDeltaMs);
                    sm.OnHealthCheck(in sample, in thresholds);
                }
            }

            if (sm != null && (sm.State == ConnectionState.Connected || sm.State == ConnectionState.Degraded) &&
                config != null && transport != null && resolver != null)
            {
                heartbeatTimer += frameSeconds;
                if (heartbeatTimer >= heartbeatIntervalS)
                {
                    heartbeatTimer = 0f;
                    SendKeepaliveHeartbeat();
                }
            }

            if (connectPhases != null)
            {
                // Expired connect phases are handled in the same frame they are detected.
                var expiry = connectPhases.Tick(frameSeconds);
                if (expiry != ConnectWaitExpiry.None)
                {
                    HandleConnectPhaseExpiry(expiry);
                }
            }

            if (retryWaiting && sm != null && config != null && transport != null)
            {
                retryDelayTimer -= frameSeconds;
                // When the delay runs out the retry is either spent, moving the state machine on,
                // or attempted through ConnectAfterRetry.
                if (retryDelayTimer <= 0f)
                {
                    retryWaiting = false;
                    if (IsRetryBudgetExhausted(sm.RetryCount, config.MaxRetries))
                    {
                        sm.OnRetryBudgetExhausted();
                    }
                    else
                    {
                        sm.OnRetryAttempt();
                        ConnectAfterRetry();
                    }
                }
            }

            if (initialConnect != null && initialConnect.IsArmed)
            {
                // A test override replaces only the due decision; the deferral's own Tick is not
                // called while it is set.
                bool due = initialConnectDecisionOverride ?? initialConnect.Tick(frameSeconds);
                if (due)
                {
                    ConnectAfterWorldDrawn();
                }
            }
        }

        /// <summary>
        /// Captures the frame count and elapsed time before disarming, then connects only if
        /// launch, component and transport are still in place.
        /// </summary>
        private void ConnectAfterWorldDrawn()
        {
            int frames = initialConnect?.FramesSinceArm ?? 0;
            double elapsedMs = initialConnect?.ElapsedMs ?? 0d;
            initialConnect?.Disarm();
            if (!autoConnectOnStart || !enabled || shutdownRequested ||
                initialConnect?.IsWithdrawn == true || transport == null || sm == null)
            {
                Debug.Log(LaunchLogPrefix() + " отложенное подключение не выполнено: запуск снят или бутстрап остановлен", this);
                return;
            }
            Debug.Log($"{LaunchLogPrefix()} мир дорисован, подключаемся: кадров {frames}, прошло {elapsedMs:F0} мс", this);
            ConnectExternally();
        }

        /// <summary>
        /// A socket-open timeout records unavailability; an accept timeout first tries the one
        /// launch retry and otherwise records a rejected handshake; both then time out the state
        /// machine and close the socket.
        /// </summary>
        private void HandleConnectPhaseExpiry(ConnectWaitExpiry expiry)
        {
            uint? generation = transport?.Generation;
            if (expiry == ConnectWaitExpiry.SocketOpenTimeout)
            {
                Debug.LogWarning($"{LaunchLogPrefix()} истекла фаза открытия сокета (поколение {generation}): сервер не ответил", this);
                TryRecordLaunchOutcome(InitialConnectionResult.Unavailable("socket_open_timeout"), generation);
            }
            else
            {
                Debug.LogWarning($"{LaunchLogPrefix()} истекла фаза подтверждения (поколение {generation}): сервер не подтвердил вход", this);
                if (!TryArmLaunchRetry("accept_phase_expired"))
                {
                    TryRecordLaunchOutcome(InitialConnectionResult.HandshakeRejected("handshake_timeout"), generation);
                }
            }
            sm?.OnHandshakeTimeout();
            transport?.Close();
        }

        /// <summary>
        /// Arms the single launch retry only while none has been used, no outcome is recorded,
        /// shutdown has not started and a transport exists; it remembers the generation being
        /// abandoned.
        /// </summary>
        private bool TryArmLaunchRetry(string cause)
        {
            if (launchRetryStage != LaunchRetryStage.Available || initialConnectionOutcome.Task.IsCompleted ||
                shutdownRequested || transport == null) return false;
            launchRetryStage = LaunchRetryStage.Window;
            launchRetryAbandonedGeneration = transport.Generation;
            Debug.LogWarning($"{LaunchLogPrefix()} повтор взведён ({cause}): брошена попытка поколения {launchRetryAbandonedGeneration}", this);
            return true;
        }

        /// <summary>
        /// Records the launch outcome once; unless always is set, outcomes are discarded while a
        /// retry is armed or when they come from the abandoned generation or earlier during the
        /// retry.
        /// </summary>
        private void TryRecordLaunchOutcome(InitialConnectionResult result, uint? generation, bool always = false)
        {
            if (initialConnectionOutcome.Task.IsCompleted) return;
            if (!always)
            {
                if (launchRetryStage == LaunchRetryStage.Window)
                {
                    Debug.Log($"{LaunchLogPrefix()} окно повтора: исход брошенной попытки отброшен ({result.Outcome}, {result.Reason})", this);
                    return;
                }
                // A null generation is not filtered here, so state-driven outcomes during the
                // retry are recorded.
                if (launchRetryStage == LaunchRetryStage.Retrying && generation.HasValue &&
                    generation.Value <= launchRetryAbandonedGeneration)
                {
                    Debug.Log($"{LaunchLogPrefix()} повтор идёт: исход поколения {generation} отброшен ({result.Outcome}, {result.Reason})", this);
                    return;
                }
            }
            initialConnectionOutcome.TrySetResult(result);
            Debug.Log($"{LaunchLogPrefix()} итоговый исход: {result.Outcome} ({result.Reason})", this);
            // A failure recorded while someone awaits the outcome also withdraws the deferred
            // connect and stops retries.
            if (result.Outcome != InitialConnectionOutcome.Accepted && launchOutcomeAwaited)
            {
                WithdrawLaunchConnect();
            }
        }

        /// <summary>
        /// The prefix carries the UTC time to the millisecond, so the launch log lines can be
        /// ordered across threads.
        /// </summary>
        private static string LaunchLogPrefix() =>
            string.Format("[NetworkBootstrap] [launch {0:HH:mm:ss.fff}]", DateTime.UtcNow);

        /// <summary>
        /// Retry connect: authorized the same way as a first connect, with exceptions logged rather
        /// than raised from this async void.
        /// </summary>
        private async void ConnectAfterRetry()
        {
            if (shutdownRequested || transport == null) return;
            if (!AuthorizeConnect()) return;
            try
            {
                await transport.Connect();
            }
            catch (Exception ex)
            {
                Debug.LogException(ex, this);
            }
        }

        /// <summary>
        /// Sends a zero-control input frame so the server keeps seeing this client; it is skipped
        /// until the resolver knows the local client id.
        /// </summary>
        private void SendKeepaliveHeartbeat()
        {
            if (transport == null || resolver == null) return;
            uint? clientId = resolver.LocalClientId;
            if (!clientId.HasValue) return;
            // Uses the transport's next input sequence, so the heartbeat takes its place in the
            // same ordering as real input, and telemetry records the sequence for round-trip
            // measurement.
            ulong sequence = transport.NextInputSequence();
            ulong timestampMs = (ulong)DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var frame = new ALRALOR.Shared.Proto.InputFrameProto
            {
                SequenceNumber = sequence,
                TimestampMs = timestampMs,
                ControlState = new ALRALOR.Shared.Proto.ControlStateProto
                {
                    Thrust = 0f,
                    StrafeX = 0f,
                    StrafeY = 0f,
                    TorqueFraction = 0f,
                },
                FlightAssist = currentFlightAssist,
            };
            var input = new ALRALOR.Shared.Proto.PlayerInputProto { ClientId = clientId.Value };
            input.Inputs.Add(frame);
            transport.SendInput(input);
            telemetry?.OnInputSent(sequence);
        }

        /// <summary>
        /// Shutdown is started and not awaited here, so destruction is not blocked by closing the
        /// socket.
        /// </summary>
        private void OnDestroy()
        {
            _ = ShutdownAsync();
        }
    }
}
