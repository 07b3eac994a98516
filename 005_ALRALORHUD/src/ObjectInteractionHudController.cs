/*
 * Builds one contact card for the selected world object and routes that card's single primary
 * action to docking, inspection, contribution or launch. Refresh is the hub. A 0.1 s unscaled
 * poll, selection, session, reset and input-mode events, and finished sends call it. It settles
 * pending inspections, rebuilds an ObjectInteractionHudState through BuildState and hands it to
 * the view. BuildState branches by selection kind into gate, station, project or unknown cards,
 * and WithApproach adds distance, closing and ETA rows plus brake or approach advice. Pending
 * project and inspect requests lock the card until a server change, rejection, selection change or
 * failed send clears them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using TMPro;
using ALRALOR.Input;
using ALRALOR.Network;
using ALRALOR.Network.Docking;
using ALRALOR.Network.Project;
using ALRALOR.Network.Session;
using ALRALOR.Network.Signals;
using ALRALOR.Network.World;
using ALRALOR.Physics;
using ALRALOR.Physics.Prediction;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.Proto;
using ALRALOR.Shared.Restoration;
using UnityEngine;

namespace ALRALOR.HUD
{
    /// <summary>
    /// The sole primary-context action owner. Exactly one transport dispatches Enter/mouse/Space:
    /// either an open/future action card or docking. HVAC renders but never routes input.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class ObjectInteractionHudController : MonoBehaviour
    {
        // How long the full keyboard controls stay after the first undock into the sector.
        [SerializeField, Min(0f)]
        private float controlsVisibleSecondsAfterFirstUndock = 300f;

        // GD-objects §3.2: 5 km. Fallback only, used when the server sent no communication-zone radius for a
        // destroyed station. Whether the inspection request is allowed is decided by the server.
        [Tooltip("Запасной радиус осмотра разрушенной станции (GD-объекты §3.2: 5 км). Только если сервер не прислал "
            + "радиус зоны связи станции; дальность осмотра окончательно проверяет сервер.")]
        [SerializeField, Min(0f)]
        private float inspectEnvelopeFallbackM = 5000f;

        /// <summary>
        /// Tracks the one inspection in flight: the request id sent to the server and the selection
        /// key it was sent for. Both empty means none. inspectRejectedKey and projectFoundKey
        /// remember the selection key of the last failed and the last successful inspection.
        /// ReconcileInspectContext drops them as soon as a different object is selected.
        /// </summary>
        private string inspectPendingLogicalObjectId = string.Empty;
        private string inspectPendingKey = string.Empty;
        private string inspectRejectedKey = string.Empty;
        private string projectFoundKey = string.Empty;
        /// <summary>
        /// Holds the names returned by successful inspections, keyed by request id (a station's
        /// logical object id or a gate's world key). A key present here turns the inspect offer
        /// into the Identified card. Entries last until OnReset clears them.
        /// </summary>
        private readonly Dictionary<string, string> identifiedNames = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Holds gate-key requests that were still pending when the selection moved away. While any
        /// remain, a gate success whose project is not yet known is parked in
        /// unattributedGateSuccess instead of being accepted. A failure result for a matching id
        /// removes one entry.
        /// </summary>
        private readonly List<string> abandonedGateKeyInspects = new List<string>();
        /// <summary>
        /// Holds parked gate inspection names keyed by discovered project id.
        /// ResolveUnattributedGateSuccess retries each entry on every Refresh and removes it once
        /// the session lists that project.
        /// </summary>
        private readonly Dictionary<int, string> unattributedGateSuccess = new Dictionary<int, string>();
        /// <summary>
        /// Reused by PlaceControlHints for GetWorldCorners. Unity fills the corners bottom-left,
        /// top-left, top-right, bottom-right, so index 2 is the card's top-right and index 3 the
        /// hints' bottom-right.
        /// </summary>
        private readonly Vector3[] cornerBuffer = new Vector3[4];

        /// <summary>
        /// selectionSource is cast to IWorldObjectSelectionSource; an object that does not
        /// implement it leaves selection null, and BuildState then returns the hidden card. docking
        /// and view may instead be filled at runtime by InitializeScene or Initialize.
        /// </summary>
        [SerializeField] private NetworkBootstrap networkBootstrap;
        [SerializeField] private MonoBehaviour selectionSource;
        [SerializeField] private DockingActionButtonController docking;
        [SerializeField] private ObjectInteractionHudView view;
        [SerializeField] private Camera worldCamera;
        // Canvas размещения. Он всегда активен: видимость корня HUD рендерит только UiToolkitRootSwitcher.
        [Tooltip("Canvas размещения: видимостью корня управляет только UiToolkitRootSwitcher.")]
        [SerializeField] private Canvas layoutCanvas;
        /// <summary>
        /// These are only used when InitializeScene has to create the view itself; if either is
        /// missing, scene wiring logs an error and stops.
        /// </summary>
        [SerializeField] private TMP_FontAsset labelFont;
        [SerializeField] private HudPalette palette;
        /// <summary>
        /// Disabled once InitializeScene completes; nothing in this controller enables it again.
        /// </summary>
        [SerializeField] private GateInteractionPanelController legacyGatePanel;
        /// <summary>
        /// Adopted from the layout canvas only when exactly one exists; Refresh deactivates its
        /// GameObject on every pass.
        /// </summary>
        [SerializeField] private ControlHintsPanel controlHints;
        // Optional: the bound ship's config supplies the live-mass braking acceleration; searched in the scene when empty.
        [Tooltip("Привязка своего корабля — ускорение торможения по живой массе для команды «Тормозите». "
            + "Если пусто — ищется в сцене.")]
        [SerializeField] private ShipConfigBinding shipConfig;

        /// <summary>
        /// selection, session and inspectTransport are the references this component is currently
        /// subscribed to. Wire compares them by reference with what the bootstrap exposes and moves
        /// the handlers when they differ.
        /// </summary>
        private IWorldObjectSelectionSource selection;
        private PlayerSessionStore session;
        private WebSocketTransport inspectTransport;
        /// <summary>
        /// These fields lock the card while a contribute or launch is in flight: the project id,
        /// the request kind matched by OnRequestRejected, and a clone of the project taken before
        /// sending. OnSessionChanged releases the lock once the project no longer equals the clone
        /// or disappears. A pendingProjectId of 0 means no lock.
        /// </summary>
        private RestorationProjectProto pendingBefore;
        private int pendingProjectId;
        private uint pendingRequestKind;
        /// <summary>
        /// Keeps the last seen location so OnSessionChanged can detect the undock-to-flight edge.
        /// firstUndockAt holds the unscaled time of the first such edge and stays null until then.
        /// </summary>
        private LocationState previousLocation;
        private double? firstUndockAt;
        /// <summary>
        /// Vertical gap, in the hints' parent local units, left between the card's top edge and the
        /// hints' bottom edge.
        /// </summary>
        private const float ControlsGapAboveCard = 8f;

        /// <summary>
        /// Last card built by Refresh. TryInvokePrimaryAction, NavigationPinYields and
        /// AwaitingWorldConfirmation read it; AwaitingWorldConfirmation uses it to keep the
        /// previous card on screen.
        /// </summary>
        public ObjectInteractionHudState State { get; private set; } = ObjectInteractionHudState.Hidden;

        /// <summary>
        /// Anchored position captured on the first placement; each placement restarts from it so
        /// offsets do not add up across calls.
        /// </summary>
        private Vector2? controlHintsCorner;

        /// <summary>
        /// pollTimer accumulates unscaled time for the 0.1 s Refresh throttle in Update. sceneWired
        /// makes InitializeScene a no-op after it has once succeeded.
        /// </summary>
        private float pollTimer;
        private bool sceneWired;

        // §9.4 radius: below it the stop is a navigational command with no positional error window.
        internal const float ObjectStopRadiusM = 500f;
        // Communication-zone radius used for the object approach latch.
        internal const float ObjectCommZoneRadiusM = 5000f;
        /// <summary>
        /// Exit radius factor for the object approach latch: entry is at 5000 m and the exit radius
        /// passed to Observe is 5000 × 1.1 = 5500 m, so leaving is judged 500 m beyond entering.
        /// </summary>
        private const float ObjectCommZoneExitFactor = 1.1f;

        /// <summary>
        /// objectBrakeActive is fed back as the previous state while the same objectBrakeKey is
        /// evaluated. objectBrakeComputed marks that this Refresh evaluated the object brake; a
        /// pass without it clears the active flag.
        /// </summary>
        private bool objectBrakeActive;
        private bool objectBrakeComputed;

        /// <summary>
        /// Plane position of the object when the approach latch was armed; TrackObjectApproach
        /// measures the ship's distance from this point rather than from the current selection.
        /// </summary>
        private Vector2 objectApproachPoint;
        private float? retreatCloseDistanceM;

        private string objectBrakeKey = string.Empty;
        /// <summary>
        /// Approach latch for non-station objects. It is armed on the first object brake prompt and
        /// reset in OnReset.
        /// </summary>
        private readonly CommZoneExitTracker objectApproach = new CommZoneExitTracker();

        /// <summary>
        /// DestinationSubtitle also serves as a marker: NavigationPinYields compares the built
        /// subtitle against it to recognise destination cards.
        /// </summary>
        internal const string DestinationSubtitle = "STATION · DESTINATION";
        internal const string DestinationStatus = "DESTINATION";
        internal const string ManualStationSubtitle = "STATION";
        private const string GateKeyPrefix = "gate:";
        internal const string SendRequestFooter = "Enter or Left Alt + click to send";
        internal const string DestinationDistanceLabel = "Distance";
        internal const string DestinationClosingLabel = "Closing";
        internal const string DestinationEtaLabel = "ETA";
        /// <summary>
        /// Placeholder for an ETA that cannot be given. Cards without dock rows also put it into
        /// the card-level closing and ETA fields.
        /// </summary>
        internal const string NoEtaText = "—";
        // Injectable for Edit Mode. The first is an un-initialised predictor / no assist sample; the second lets
        // the lapsed-controls tests advance scene time deterministically instead of waiting in real time.
        internal Func<PilotAdviceState> PilotStateOverrideForTests;
        internal Func<double> AdviceClockOverrideForTests;

        /// <summary>
        /// Pilot inputs that the advice needs. The constructor sets Valid, so only
        /// default(PilotAdviceState) is invalid. ReadPilot returns that default when no pilot is
        /// active, and ApproachAdvice then falls back to the bare brake command.
        /// </summary>
        internal readonly struct PilotAdviceState
        {
            public PilotAdviceState(bool flightAssistOn, float thrust, bool hasHeading, float headingRad)
            {
                Valid = true;
                FlightAssistOn = flightAssistOn;
                Thrust = thrust;
                HasHeading = hasHeading;
                HeadingRad = headingRad;
            }

            public bool Valid { get; }
            public bool FlightAssistOn { get; }
            public float Thrust { get; }
            public bool HasHeading { get; }
            public float HeadingRad { get; }
        }

        /// <summary>
        /// Common input for station and object advice. Stations pass their id, dock radius and dock
        /// speed threshold; other objects pass the view entity id and ObjectStopRadiusM.
        /// </summary>
        private readonly struct AdviceTarget
        {
            public AdviceTarget(uint id, Vector2 position, float stopRadiusM, float speedThresholdMps)
            {
                Id = id;
                Position = position;
                StopRadiusM = stopRadiusM;
                SpeedThresholdMps = speedThresholdMps;
            }

            public uint Id { get; }
            public Vector2 Position { get; }
            public float StopRadiusM { get; }
            public float SpeedThresholdMps { get; }
        }

        /// <summary>
        /// Approach advice state: the tuning, loaded once; the unscaled time since which the pilot
        /// has been pushing at the speed limit, restarted when the target id changes; and whether
        /// this Refresh computed any advice.
        /// </summary>
        private StationApproachAdviceTuning? adviceTuning;
        private double? atLimitSince;
        private uint atLimitStationId;
        private bool adviceComputed;

        /// <summary>
        /// At or above this speed the current-speed value switches from tenths to whole m/s.
        /// </summary>
        private const float SpeedWholeFromMps = 10f;
        internal const string BrakeCommand = "Brake now";
        /// <summary>
        /// Station brake hysteresis: the previous state carries over only for the same station id.
        /// brakeTuning is loaded lazily, and nextShipConfigSearchAt throttles the scene search for
        /// a missing ShipConfigBinding.
        /// </summary>
        private uint brakeAdvisoryStationId;
        private bool brakeAdvisoryActive;
        private DockingBrakeAdvisoryTuning? brakeTuning;
        private double nextShipConfigSearchAt;

        /// <summary>
        /// True only while the component is active and a selection source is present;
        /// TryGetPrimaryScreenRect depends on it.
        /// </summary>
        public bool OwnsContextAction => isActiveAndEnabled && selection != null;
        // HVAC/contact frames/card may render locked targets while F2/AK hides only keyboard hints and primary commands.
        public bool FlightPresentationAllowed => isActiveAndEnabled && selection != null && selection.InteractionPresentationAllowed;

        // Tool-request: left-click an already-visible object selects it as the navigation target. No
        // network, server wake, disposition clear or routability — only the selection store's existing
        // preconditions and monotonic version change what the terminal renderer shows.
        public bool SelectNavigationTarget()
        {
            // Refreshes only when the selection store accepted the change, so a refused click
            // leaves the card as it was.
            if (selection == null || !selection.SelectNavigationTarget()) return false;
            Refresh();
            return true;
        }

        // This controller's own canonical contact — the same world-object key and Physics world as the
        // selection. False while nothing is selectable or before the mesh's first frame.
        public bool TryGetObjectWorldBounds(string worldObjectKey, out Bounds bounds)
        {
            bounds = default;
            return selection != null && selection.TryGetObjectWorldBounds(worldObjectKey, out bounds);
        }

        /// <summary>
        /// The navigation pin gives way to a visible card unless that card is a destination card,
        /// or the selection is distant and is this card's own target. Example: a visible dock card
        /// for a nearby station yields; a destination card does not.
        /// </summary>
        public bool NavigationPinYields =>
            State.Visible
            && !string.Equals(State.Subtitle, DestinationSubtitle, StringComparison.Ordinal)
            && (selection == null || !selection.Snapshot.IsDistant
                || !string.Equals(selection.Snapshot.WorldObjectKey, State.TargetKey, StringComparison.Ordinal));

        public bool TryGetPrimaryScreenRect(out Rect screenRect)
        {
            screenRect = default;
            // Available only while this controller owns the context action and the view reports a
            // primary rect.
            return OwnsContextAction && view != null && view.TryGetPrimaryScreenRect(out screenRect);
        }

        public void Initialize(
            NetworkBootstrap bootstrap,
            MonoBehaviour source,
            DockingActionButtonController actionOwner,
            ObjectInteractionHudView renderer,
            Camera camera)
        {
            // Unwire runs first so handlers attached to the previous bootstrap, selection and view
            // are removed before those references are replaced. Wire then subscribes to the new
            // ones, and Refresh shows the result at once.
            Unwire();
            networkBootstrap = bootstrap;
            selectionSource = source;
            selection = source as IWorldObjectSelectionSource;
            docking = actionOwner;
            view = renderer;
            worldCamera = camera;
            Wire();
            Refresh();
        }

        private void Start()
        {
            // InitializeScene is public and can run earlier; sceneWired then turns this call into
            // a no-op.
            InitializeScene();
        }

        private void OnEnable()
        {
            // The cast is repeated because the serialized source may have changed while disabled.
            // If the session does not exist yet, Update keeps calling Wire until it does.
            selection = selectionSource as IWorldObjectSelectionSource;
            Wire();
        }

        private void OnDisable()
        {
            Unwire();
            // Pushes the hidden state so a disabled controller leaves no stale card on the view.
            if (view != null) view.Apply(ObjectInteractionHudState.Hidden);
        }

        public void InitializeScene()
        {
            // Scene wiring needs the layout canvas. Every early return leaves sceneWired false, so
            // a later call retries.
            if (sceneWired || layoutCanvas == null) return;
            if (docking == null)
            {
                // Searches inactive children as well. Zero or several owners is a wiring error,
                // because the card dispatches docking through exactly one owner.
                DockingActionButtonController[] owners = layoutCanvas.GetComponentsInChildren<DockingActionButtonController>(true);
                if (owners.Length != 1)
                {
                    Debug.LogError("Object Interaction requires one docking action owner.", this);
                    return;
                }

                docking = owners[0];
            }

            if (controlHints == null)
            {
                // «Управление» collapses into the contact card (design: one member, two widths).
                ControlHintsPanel[] panels = layoutCanvas.GetComponentsInChildren<ControlHintsPanel>(true);
                // Adopted only when unambiguous; otherwise controlHints stays null and Refresh
                // skips it.
                if (panels.Length == 1) controlHints = panels[0];
            }

            if (view == null)
            {
                if (labelFont == null || palette == null)
                {
                    Debug.LogError("Object Interaction typography/palette is not wired.", this);
                    return;
                }

                // Creates the view stretched over the whole canvas (full anchors, zero offsets),
                // so its rect covers the canvas space that ProjectToView maps into.
                var host = new GameObject("ObjectInteractionHud", typeof(RectTransform));
                var rect = (RectTransform)host.transform;
                rect.SetParent(layoutCanvas.transform, false);
                rect.anchorMin = Vector2.zero;
                rect.anchorMax = Vector2.one;
                rect.offsetMin = Vector2.zero;
                rect.offsetMax = Vector2.zero;
                view = host.AddComponent<ObjectInteractionHudView>();
                view.Initialize(labelFont, palette);
            }

            if (legacyGatePanel != null) legacyGatePanel.enabled = false;
            sceneWired = true;
            // Initialize repeats Unwire and Wire with the resolved references and performs the
            // first Refresh.
            Initialize(networkBootstrap, selectionSource, docking, view, worldCamera);
        }

        private void Wire()
        {
            // Every handler is removed before it is added, so Wire can run repeatedly, as Update
            // does, without doubling subscriptions.
            Canvas.preWillRenderCanvases -= RefreshContactProjection;
            Canvas.preWillRenderCanvases += RefreshContactProjection;
            if (selection != null) { selection.Changed -= Refresh; selection.Changed += Refresh; }

            // Session handlers move only when the bootstrap hands out a different store.
            // previousLocation is seeded from the new store so its current location is not taken
            // for a transition.
            PlayerSessionStore currentSession = networkBootstrap != null ? networkBootstrap.PlayerSession : null;
            if (!ReferenceEquals(currentSession, session))
            {
                if (session != null)
                {
                    session.Changed -= OnSessionChanged;
                    session.RequestRejected -= OnRequestRejected;
                }

                session = currentSession;
                if (session != null)
                {
                    previousLocation = session.LocationState;
                    session.Changed += OnSessionChanged;
                    session.RequestRejected += OnRequestRejected;
                }
            }

            if (networkBootstrap != null)
            {
                networkBootstrap.SessionReset -= OnReset;
                networkBootstrap.SessionReset += OnReset;
            }

            // The inspect result handler follows the bootstrap's current transport the same way,
            // so results from a replaced transport stop reaching this component.
            WebSocketTransport currentInspectTransport = networkBootstrap != null ? networkBootstrap.Transport : null;
            if (!ReferenceEquals(currentInspectTransport, inspectTransport))
            {
                if (inspectTransport != null) inspectTransport.InspectObjectResultReceived -= OnInspectResult;
                inspectTransport = currentInspectTransport;
                if (inspectTransport != null) inspectTransport.InspectObjectResultReceived += OnInspectResult;
            }

            // Re-registers this controller and bootstrap with the docking owner on every Wire.
            if (docking != null) docking.SetObjectInteraction(this, networkBootstrap);
            if (view != null)
            {
                view.ActionRequested -= OnViewAction;
                view.ActionRequested += OnViewAction;
            }
            // TouchInputHub events are static and outlive this component; DetachIfDestroyed
            // handles callbacks that arrive after destruction.
            TouchInputHub.HintModeChanged -= OnHintModeChanged;
            TouchInputHub.HintModeChanged += OnHintModeChanged;
            TouchInputHub.DeviceModeChanged -= OnDeviceModeChanged;
            TouchInputHub.DeviceModeChanged += OnDeviceModeChanged;
        }

        private void OnHintModeChanged(InputHintMode _)
        {
            if (!DetachIfDestroyed()) Refresh();
        }
        private void OnDeviceModeChanged(InputDeviceMode _)
        {
            if (!DetachIfDestroyed()) Refresh();
        }

        // A pending device/hint notification remains queued after HUD teardown. The destroyed component
        // removes both handlers and runs no refresh through the callback.
        private bool DetachIfDestroyed()
        {
            // Unity's overloaded equality makes a destroyed component compare equal to null. A
            // live component returns false here, and the caller refreshes.
            if (this != null) return false;
            TouchInputHub.HintModeChanged -= OnHintModeChanged;
            TouchInputHub.DeviceModeChanged -= OnDeviceModeChanged;
            return true;
        }

        private void Unwire()
        {
            TouchInputHub.HintModeChanged -= OnHintModeChanged;
            TouchInputHub.DeviceModeChanged -= OnDeviceModeChanged;
            Canvas.preWillRenderCanvases -= RefreshContactProjection;
            if (selection != null) selection.Changed -= Refresh;
            if (session != null)
            {
                session.Changed -= OnSessionChanged;
                session.RequestRejected -= OnRequestRejected;
            }

            if (networkBootstrap != null) networkBootstrap.SessionReset -= OnReset;
            if (inspectTransport != null) inspectTransport.InspectObjectResultReceived -= OnInspectResult;
            if (view != null) view.ActionRequested -= OnViewAction;
            // Clearing the cached references makes the next Wire treat the bootstrap's session and
            // transport as new and subscribe again.
            session = null;
            inspectTransport = null;
        }

        private void Update()
        {
            // Rewires while no session is attached or after the bootstrap replaced its transport,
            // since both can appear after this component was enabled.
            if (session == null || (networkBootstrap != null && networkBootstrap.Transport != inspectTransport)) Wire();

            // Refresh runs at most every 0.1 s of unscaled time, so the card keeps updating when
            // the time scale is zero. At 60 fps that is about every sixth frame.
            pollTimer += Time.unscaledDeltaTime;
            if (pollTimer < 0.1f) return;
            pollTimer = 0f;
            Refresh();
        }

        private void OnSessionChanged()
        {
            // Only snapshot-backed changes count. The first undock-to-flight edge starts the
            // controls window, previousLocation advances on every change, and the pending lock is
            // checked against the project's new copy.
            if (session != null && session.HasReceivedSnapshot)
            {
                if (firstUndockAt == null
                    && DockingSequenceTrigger.ExitsUndockToFlight(previousLocation, session.LocationState))
                    firstUndockAt = Time.unscaledTimeAsDouble;
                previousLocation = session.LocationState;

                if (pendingProjectId != 0)
                {
                    RestorationProjectProto owner = FindOwnerProject(pendingProjectId);
                    // A project that differs from the clone taken before sending, or that has
                    // vanished, releases the lock; so does the server's response to the request
                    // itself.
                    if (owner == null || !owner.Equals(pendingBefore)) ClearPending();
                }
            }

            Refresh();
        }
        private void OnReset()
        {
            // Drops every request, name, latch and brake flag tied to the old session so the next
            // build starts from nothing.
            ClearPending();
            ClearInspectPending();
            inspectRejectedKey = string.Empty;
            projectFoundKey = string.Empty;
            identifiedNames.Clear();
            abandonedGateKeyInspects.Clear();
            unattributedGateSuccess.Clear();
            objectApproach.Reset();
            objectBrakeActive = false; objectBrakeKey = string.Empty;
            Refresh();
        }
        private void OnRequestRejected(uint kind)
        {
            // Only a rejection of the pending request kind releases the lock; rejections of other
            // kinds are ignored.
            if (kind != pendingRequestKind) return;
            ClearPending();
            Refresh();
        }
        /// <summary>
        /// Releases the project lock; the next build re-enables the card's action.
        /// </summary>
        private void ClearPending()
        {
            pendingProjectId = 0;
            pendingRequestKind = 0;
            pendingBefore = null;
        }
        private void ClearInspectPending()
        {
            inspectPendingLogicalObjectId = string.Empty;
            inspectPendingKey = string.Empty;
        }

        private void OnViewAction(ObjectInteractionHudAction _)
        {
            // A clicked button uses the same sole dispatcher as keyboard.
            TryInvokePrimaryAction();
        }
        private void OnInspectResult(InspectObjectResultProto result)
        {
            if (result == null) return;
            // A result for the request in flight settles it. Success records the name and marks
            // this key as found; failure marks the key as rejected for the inspect hint.
            if (inspectPendingLogicalObjectId.Length > 0
                && string.Equals(result.LogicalObjectId, inspectPendingLogicalObjectId, StringComparison.Ordinal))
            {
                string acceptedRequest = inspectPendingLogicalObjectId;
                string acceptedKey = inspectPendingKey;
                ClearInspectPending();
                if (result.Success) AcceptInspectSuccess(acceptedRequest, acceptedKey,
                    NativeOrEnglish(result.NameByLocale));
                else inspectRejectedKey = acceptedKey;
                Refresh();
                return;
            }

            // A result that matches no current request is handled here. A failure only retires one
            // abandoned gate-key entry with that id. Successes matter only for gates, where
            // AttributeGateKeySuccess may still match them.
            if (!result.Success)
            {
                abandonedGateKeyInspects.Remove(result.LogicalObjectId ?? string.Empty);
                return;
            }
            if (result.ObjectKind != RestorationObjectKindProto.RestorationObjectKindGate) return;
            if (AttributeGateKeySuccess(result.DiscoveredProjectId,
                NativeOrEnglish(result.NameByLocale))) Refresh();
        }

        private void AcceptInspectSuccess(string request, string key, string name)
        {
            // Success for the same selection also clears any earlier rejection hint.
            identifiedNames[request] = name;
            projectFoundKey = key;
            inspectRejectedKey = string.Empty;
        }

        private bool AttributeGateKeySuccess(int projectId, string name)
        {
            // Looks up the project the server reports as discovered. Example: a success for
            // project 7 arrives before the session lists project 7, while an abandoned gate
            // request exists. The name is parked under 7 and retried on later Refreshes. A
            // non-positive id cannot be parked and is dropped in that case.
            RestorationProjectProto project = projectId > 0 ? FindOwnerProject(projectId) : null;
            if (project == null && abandonedGateKeyInspects.Count > 0)
            {
                if (projectId > 0) unattributedGateSuccess[projectId] = name;
                return false;
            }

            // With a known project the owner is its world key; otherwise the pending request
            // itself stands as the owner.
            return ResolveGateKeySuccess(project != null ? project.WorldObjectKey
                                                        : inspectPendingLogicalObjectId, name);
        }

        private bool ResolveGateKeySuccess(string owner, string name)
        {
            owner = owner ?? string.Empty;
            // A success is accepted only when a gate-key request is pending and the owner is that
            // request. Otherwise it belongs to a request abandoned earlier, whose entry is
            // retired.
            if (!inspectPendingLogicalObjectId.StartsWith(GateKeyPrefix, StringComparison.Ordinal)
                || !string.Equals(owner, inspectPendingLogicalObjectId, StringComparison.Ordinal))
            {
                abandonedGateKeyInspects.Remove(owner);
                return false;
            }

            string acceptedRequest = inspectPendingLogicalObjectId;
            string acceptedKey = inspectPendingKey;
            ClearInspectPending();
            AcceptInspectSuccess(acceptedRequest, acceptedKey, name);
            return true;
        }

        private void ResolveUnattributedGateSuccess()
        {
            if (unattributedGateSuccess.Count == 0) return;
            // Iterates over a copy of the keys because matched entries are removed inside the
            // loop. Entries whose project is still absent wait for the next pass.
            foreach (int id in new List<int>(unattributedGateSuccess.Keys))
            {
                RestorationProjectProto project = FindOwnerProject(id);
                if (project == null) continue;
                string name = unattributedGateSuccess[id];
                unattributedGateSuccess.Remove(id);
                ResolveGateKeySuccess(project.WorldObjectKey, name);
            }
        }

        private void AbandonInspectPending()
        {
            // Only gate-key requests are remembered; OnInspectResult and AttributeGateKeySuccess
            // consult the list for late gate results.
            if (inspectPendingLogicalObjectId.StartsWith(GateKeyPrefix, StringComparison.Ordinal))
                abandonedGateKeyInspects.Add(inspectPendingLogicalObjectId);
            ClearInspectPending();
        }

        private void ReconcileInspectContext()
        {
            // The rejection and found markers survive only while the same object stays selected.
            // Losing the selection (empty key) clears any non-empty marker.
            WorldObjectSelectionSnapshot selected = selection != null ? selection.Snapshot : default;
            string currentKey = selected.HasSelection ? selected.WorldObjectKey : string.Empty;
            if (!string.Equals(inspectRejectedKey, currentKey, StringComparison.Ordinal)) inspectRejectedKey = string.Empty;
            if (!string.Equals(projectFoundKey, currentKey, StringComparison.Ordinal)) projectFoundKey = string.Empty;

            if (inspectPendingKey.Length == 0) return;
            // A pending inspection is abandoned when the selection changed, the target no longer
            // resolves, it resolves to another request id, or the ship is outside the envelope.
            // Example: sent at 4900 m with a 5000 m envelope, then drifting to 5100 m abandons it.
            if (!string.Equals(inspectPendingKey, currentKey, StringComparison.Ordinal)
                || !TryResolveInspectTarget(selected, out string request, out _, out float distance, out float envelope)
                || !string.Equals(request, inspectPendingLogicalObjectId, StringComparison.Ordinal)
                || distance > envelope) AbandonInspectPending();
        }

        public void Refresh()
        {
            // Parked gate results and the inspection context are settled first so BuildState sees
            // current names and pending flags.
            ResolveUnattributedGateSuccess();
            ReconcileInspectContext();
            // Both flags are cleared before BuildState and set by whichever branch computes
            // advice. A pass that built no advice resets the hysteresis and the at-limit timer, so
            // returning to a target starts afresh.
            adviceComputed = false;
            objectBrakeComputed = false;
            State = BuildState();
            if (!adviceComputed) { brakeAdvisoryActive = false; atLimitSince = null; }
            if (!objectBrakeComputed) objectBrakeActive = false;
            // The approach latch is tracked after the build, so a latch armed by this pass is
            // observed in the same Refresh.
            TrackObjectApproach();
            if (view != null) view.Apply(State);
            // The separate hints panel is kept off; the card itself receives ShowCollapsedControls
            // from CollapsedControlsShown.
            if (controlHints != null) controlHints.gameObject.SetActive(false);
        }

        /// <summary>
        /// True before any undock, and for controlsVisibleSecondsAfterFirstUndock after the first
        /// one. Example: first undock at t = 100 s with 300 s configured gives true until t reaches
        /// 400 s.
        /// </summary>
        private bool ControlsTimeRemaining()
            => !firstUndockAt.HasValue
               || Time.unscaledTimeAsDouble - firstUndockAt.Value < controlsVisibleSecondsAfterFirstUndock;
        /// <summary>
        /// Requires both an undock and an open window, so nothing is shown before the first undock.
        /// </summary>
        private bool CollapsedControlsShown() => firstUndockAt.HasValue && ControlsTimeRemaining();
        private void PlaceControlHints(bool aboveCard)
        {
            // Only hints with a RectTransform can be positioned.
            var hints = controlHints.transform as RectTransform;
            if (hints == null) return;
            // Captures the anchored position on the first call and resets to it every time.
            Vector2 corner = controlHintsCorner ?? (controlHintsCorner = hints.anchoredPosition).Value;
            hints.anchoredPosition = corner;

            RectTransform card = view != null ? view.CardRect : null;
            // Without the above-card request, a RectTransform parent or the card rect, the hints
            // stay at their captured corner.
            if (!aboveCard || !(hints.parent is RectTransform surface) || card == null) return;
            card.GetWorldCorners(cornerBuffer);
            // Both corners are converted into the hints' parent space, and their difference moves
            // the hints so their bottom-right sits ControlsGapAboveCard above the card's
            // top-right. Example: card top-right (400, 120) and hints bottom-right (300, 50) shift
            // the hints by (100, 78).
            Vector3 topRight = surface.InverseTransformPoint(cornerBuffer[2]);
            hints.GetWorldCorners(cornerBuffer);
            Vector3 bottomRight = surface.InverseTransformPoint(cornerBuffer[3]);
            hints.anchoredPosition += new Vector2(topRight.x - bottomRight.x,
                                                  topRight.y + ControlsGapAboveCard - bottomRight.y);
        }
        private ObjectInteractionHudState BuildState()
        {
            // Every precondition must hold, or the card is hidden. They are: a selection that may
            // be presented, local ship state, a session with a first snapshot, and an actual
            // selection.
            if (selection == null || !selection.InteractionPresentationAllowed
                || networkBootstrap == null || !networkBootstrap.HasLocalShipState || session == null || !session.HasReceivedSnapshot ||
                !selection.Snapshot.HasSelection) return ObjectInteractionHudState.Hidden;

            WorldObjectSelectionSnapshot selected = selection.Snapshot;
            // Gates and unresolved objects get approach rows and advice with the 500 m stop
            // radius. Stations build their own dock or destination rows.
            if (selected.Kind == WorldObjectSelectionKind.Gate) return WithApproach(selected, GateState(selected), ObjectStopRadiusM);
            if (selected.Kind == WorldObjectSelectionKind.Station) return StationState(selected);

            // Any other kind shows a project card only when exactly one project in the current
            // sector carries this key; otherwise it shows the unknown card.
            RestorationProjectProto project = FindSelectedProject(selected.WorldObjectKey, null);
            return WithApproach(selected, project != null
                ? KnownProjectState(selected, project, string.Empty,
                    ShownDistance.Between(networkBootstrap.LocalShipPlanePosition, selected.PlanePosition))
                : Unknown(selected), ObjectStopRadiusM); // unresolved object: a distance line is the one permitted claim
        }

        private ObjectInteractionHudState WithApproach(
            WorldObjectSelectionSnapshot selected, ObjectInteractionHudState state, float? stopRadiusM)
        {
            // Hidden cards and cards that already carry dock rows pass through unchanged, so a
            // dock block is kept as built.
            if (!state.Visible || state.DockRows.Count > 0) return state;
            Vector2 local = networkBootstrap.LocalShipPlanePosition;
            Vector2 toObject = selected.PlanePosition - local;
            Vector2 velocity = networkBootstrap.LocalShipPlaneVelocity;
            IReadOnlyList<ObjectInteractionHudDockRow> rows = DestinationRows(
                ShownDistance.Between(local, selected.PlanePosition), toObject, velocity);
            // Advice is computed only when a stop radius is given and the card has no advisory of
            // its own.
            string advisory = state.Advisory;
            if (stopRadiusM.HasValue && advisory.Length == 0)
            {
                // The object brake uses the docking owner's speed threshold resolved with a
                // station value of 0; without a docking owner the threshold is 0.
                float brakingThreshold = docking != null ? docking.ResolveDockSpeedThresholdMps(0f) : 0f;
                bool brake = ObjectBrakeAdvisory(selected, toObject, velocity, stopRadiusM.Value, brakingThreshold);
                // Marks advice as computed so Refresh keeps the at-limit timer. The station brake
                // flag is dropped because this target is not a station.
                adviceComputed = true; brakeAdvisoryActive = false;
                // The comm-zone flag compares the raw plane distance with the 5000 m radius.
                advisory = ApproachAdvice(new AdviceTarget(selected.ViewEntityId, selected.PlanePosition, stopRadiusM.Value, brakingThreshold),
                    toObject.magnitude <= ObjectCommZoneRadiusM, brake);
            }
            // Rebuilds the state with every other field copied. The advisory flag follows whether
            // any text exists, the rows become the destination rows, and the card-level closing
            // and ETA fields get the placeholder because those values now live in the rows.
            return new ObjectInteractionHudState(state.TargetKey, state.Title, state.CompactTitle, state.Subtitle,
                state.Distance, state.Status, state.Rows, state.PrimaryAction, state.Tone, state.Hint, state.Footer,
                state.Pending, state.SecondaryActionLabel, state.SecondaryReason, state.ShowCollapsedControls,
                state.ContactIdentified, state.Visible, state.ContactPosition, advisory, state.HintHighlighted,
                advisory.Length > 0, rows, NoEtaText, NoEtaText, state.FooterIsInformation);
        }

        // Brake advisory for a non-station object: the stop radius takes the place of the dock radius.
        private bool ObjectBrakeAdvisory(WorldObjectSelectionSnapshot selected, Vector2 toObject, Vector2 velocity, float stopRadiusM, float threshold)
        {
            // Hysteresis carries over only while the same object key is evaluated; switching to
            // another object starts from inactive.
            objectBrakeComputed = true;
            string key = selected.WorldObjectKey ?? string.Empty;
            bool wasActive = objectBrakeActive && string.Equals(objectBrakeKey, key, StringComparison.Ordinal);
            // Distance is the raw plane distance. The model also gets the live brake acceleration,
            // the acceleration the pilot still commands toward the object, C′ and the brake
            // tuning.
            bool active = DockingBrakeAdvisoryModel.Evaluate(toObject.magnitude, toObject, velocity, stopRadiusM, threshold,
                BrakeAccelMps2(), ReactionAccelMps2(ReadPilot(), toObject, velocity), CPrimeMps(), BrakeTuning(), wasActive);
            objectBrakeKey = key; objectBrakeActive = active;
            // On the rising edge only, the prompt event is published and the approach latch is
            // armed at the object's current plane position.
            if (active && !wasActive)
            {
                PlayerActionEvent evt = PlayerActionEvent.DockBrakePrompt(
                    selected.ViewEntityId, toObject.magnitude,
                    networkBootstrap.LocalShipSpeedMps, networkBootstrap.CurrentSectorId);
                // Object geometry, not station presence, owns approach-latch production.
                objectApproach.OnAction(evt);
                objectApproachPoint = selected.PlanePosition;
                PlayerActionEventHub.Shared.Publish(evt);
            }
            return active;
        }

        private void TrackObjectApproach()
        {
            // Nothing is tracked until the latch is armed (non-zero id) and the ship state is
            // known.
            if (objectApproach.StationId == 0 || networkBootstrap == null
                || !networkBootstrap.HasLocalShipState) return;
            int sector = objectApproach.SectorId;
            // A latch sector of 0 is treated as matching any current sector.
            bool sameSector = sector == 0 || sector == networkBootstrap.CurrentSectorId;
            float distance = Vector2.Distance(networkBootstrap.LocalShipPlanePosition, objectApproachPoint);
            // Observe receives entry 5000 m, exit 5500 m and the retreat distance. When it reports
            // an exit, CommZoneLeft goes out with the id and sector it returned.
            if (objectApproach.Observe(sameSector, distance, ObjectCommZoneRadiusM,
                    ObjectCommZoneRadiusM * ObjectCommZoneExitFactor,
                    RetreatCloseDistanceM(), out uint stationId))
                PlayerActionEventHub.Shared.Publish(PlayerActionEvent.CommZoneLeft(stationId, sector));
        }

        private float RetreatCloseDistanceM()
        {
            // Loaded once per component. Without a resources asset, a temporary instance supplies
            // the field defaults and is destroyed straight after reading.
            if (retreatCloseDistanceM.HasValue) return retreatCloseDistanceM.Value;
            BrakeApproachConfig loaded = BrakeApproachConfig.LoadFromResources();
            if (loaded != null) retreatCloseDistanceM = loaded.RetreatCloseDistanceM;
            else
            {
                var defaults = ScriptableObject.CreateInstance<BrakeApproachConfig>();
                retreatCloseDistanceM = defaults.RetreatCloseDistanceM;
                DestroyImmediate(defaults);
            }

            return retreatCloseDistanceM.Value;
        }

        private ObjectInteractionHudState GateState(WorldObjectSelectionSnapshot selected)
        {
            RenderSnapshotStore store = networkBootstrap.RenderStore;
            // Without a render store the gate cannot be resolved, so the unknown card is shown.
            if (store == null) return Unknown(selected);

            JumpGateSnapshot? target = null;
            // Exactly one gate in the current sector must map to the selected key. A second match
            // makes the card unknown rather than choosing between them.
            foreach (JumpGateSnapshot candidate in store.PeekJumpGates())
            {
                if (!string.Equals(
                        OnsiteProjectContext.GateWorldObjectKey(store.CurrentSectorId, candidate.Id),
                        selected.WorldObjectKey, StringComparison.Ordinal)) continue;
                if (target.HasValue) return Unknown(selected);
                target = candidate;
            }

            if (!target.HasValue) return Unknown(selected);
            JumpGateSnapshot gate = target.Value;
            float distance = ShownDistance.Between(networkBootstrap.LocalShipPlanePosition, gate.Position);
            // Non-finite distances fall back to the unknown card so no NaN or infinity is
            // formatted.
            if (float.IsNaN(distance) || float.IsInfinity(distance)) return Unknown(selected);

            OnsiteProjectView context = OnsiteProjectContext.Build(
                session, store, selected.WorldObjectKey, networkBootstrap.LocalShipPlanePosition);

            // A gate with no restoration project, unless it is active in the blocked condition, is an
            // ordinary, unidentified object.
            if (!context.HasProject && (!gate.IsActive || gate.Condition != GateCondition.wrecked))
                return UnknownGateState(selected);

            // Confirmed visible restoration has no parallel object authority: its card changes only after
            // the corresponding ordered gate snapshot, and cannot instead ask to inspect the same key.
            if (context.HasProject && context.Project.State == RestorationProjectStateProto.RestorationProjectStateCompleted
                && (!gate.IsActive || gate.Condition != GateCondition.wrecked))
                return AwaitingWorldConfirmation(selected);

            // Prefers the gate's destination name; the project name is used only when the gate has
            // none.
            string title = string.IsNullOrEmpty(gate.DestinationName)
                ? context.Project.Name
                : "Gate to " + gate.DestinationName;
            var rows = new List<ObjectInteractionHudRow>();
            if (context.HasProject)
            {
                foreach (ProjectRequirementRow requirement in context.Project.Requirements)
                    rows.Add(new ObjectInteractionHudRow(requirement.Name, requirement.QuantityText,
                        requirement.Contributed >= requirement.Required ? ObjectInteractionHudTone.Ready
                            : ObjectInteractionHudTone.Work, requirement.Fraction));
            }
            // The card is pending only for a lock on this gate's own project.
            bool pending = context.HasProject && pendingProjectId == context.ProjectId;
            // Readiness is the default value when the bootstrap has no readiness tracker; the gate
            // id is cast to int for the lookup.
            GateReadinessState gateReadiness = networkBootstrap.GateReadiness != null
                ? networkBootstrap.GateReadiness.Get((int)gate.Id)
                : default(GateReadinessState);
            string hint = "";
            string secondaryLabel = "";
            string shortfallReason = "";
            ObjectInteractionHudPrimaryAction action = default;
            ObjectInteractionHudTone tone = ObjectInteractionHudTone.Work;
            // The semaphore decides the card only for an active, wrecked gate. Branch order
            // matters: not lit means warming and lit means open route. After those come a blocked
            // project, a launchable one, and otherwise funding.
            bool semaphoreApplies = gate.IsActive && gate.Condition == GateCondition.wrecked;
            string subtitle;
            string status;
            string footer;
            // PeekGateSemaphore receives the local copy of the gate by reference together with the
            // readiness entry.
            if (semaphoreApplies && store.PeekGateSemaphore(ref gate, gateReadiness) != GateSemaphoreState.Lit)
            {
                // Warming/Unresolved on an actionable restoration: NEVER "READY"/"CONTRIBUTION COMPLETE"/
                // "LAUNCH" — a truthful passage state, and never an ETA (docs/16_map_world_view.md §4.2).
                subtitle = "PROJECT · WARMING";
                status = "WARMING";
                rows.Add(new ObjectInteractionHudRow("Passage", "closed", ObjectInteractionHudTone.Work));
                footer = "opens when the link is ready — no ETA promised";
            }
            else if (semaphoreApplies)
            {
                // Confirmed usable: the same one-line projection as the secondary card / map stamp.
                subtitle = "ROUTE · OPEN";
                status = "OPEN";
                tone = ObjectInteractionHudTone.Ready;
                // An open route replaces the requirement rows with the destination and passage
                // state.
                rows.Clear();
                rows.Add(new ObjectInteractionHudRow("Leads to", gate.DestinationName,
                    ObjectInteractionHudTone.Ready));
                rows.Add(new ObjectInteractionHudRow("Passage", "clear", ObjectInteractionHudTone.Ready));
                footer = "permanent — the route stays open";
            }
            else if (context.HasProject && context.Project.State == RestorationProjectStateProto.RestorationProjectStateBlocked)
            {
                subtitle = "PROJECT · INDUSTRY — SOON";
                status = BlockedStatus;
                footer = "";
            }
            else if (context.CanLaunch)
            {
                subtitle = "PROJECT · READY";
                status = "READY";
                tone = ObjectInteractionHudTone.Ready;
                rows.Add(new ObjectInteractionHudRow("Result", "route to " + gate.DestinationName,
                    ObjectInteractionHudTone.Work));
                rows.Add(new ObjectInteractionHudRow("Launch", "one-shot, irreversible",
                    ObjectInteractionHudTone.Work));
                action = new ObjectInteractionHudPrimaryAction(ObjectInteractionHudAction.Launch, "LAUNCH", "LAUNCH",
                    enabled: !pending);
                footer = "nothing left to pay";
            }
            else
            {
                subtitle = "PROJECT · FUNDING";
                status = "FUNDING";
                rows.Add(new ObjectInteractionHudRow("Wallet", Credits(context.AvailableCredits),
                    ObjectInteractionHudTone.Work));
                rows.Add(new ObjectInteractionHudRow("Result", "route to " + gate.DestinationName,
                    ObjectInteractionHudTone.Work));
                // Funding puts contribution in the primary action. Launch stays a secondary label,
                // and its reason lists what is still short.
                action = FundingAction(context, pending, out hint);
                secondaryLabel = "LAUNCH";
                shortfallReason = LaunchShortfall(context); // SECONDARY-SURFACES.md: a short ask never disables launch
                footer = FundingFooter(context);
            }

            // A freshly inspected project overrides status and footer while this same key stays
            // selected.
            if (context.HasProject && string.Equals(projectFoundKey, selected.WorldObjectKey, StringComparison.Ordinal))
            {
                status = "RESTORATION PROJECT FOUND";
                footer = "added to PROJECTS · job unchanged";
            }
            // MONOCARD: requirement rows ride INSIDE the card when room allows; never a second panel
            // stacked beside the card at the same anchor (docs/design/L-F2-ACCEPTANCE.md §4.4).
            return new ObjectInteractionHudState(selected.WorldObjectKey, title, title, subtitle,
                Metres(distance), status, rows, action, tone, hint, footer, pending, secondaryLabel, shortfallReason,
                CollapsedControlsShown(), true, true, ProjectContactPosition(), "", false, false,
                null, NoEtaText, NoEtaText, true);
        }

        private ObjectInteractionHudState AwaitingWorldConfirmation(WorldObjectSelectionSnapshot selected)
        {
            // The previous card is kept only when it was visible, identified and for this target;
            // otherwise nothing shows. Example: a project completes while its card is open. The
            // card keeps its title, rows and action label, with the action disabled and pending
            // set, until the world snapshot changes the branch.
            if (!State.Visible || !State.ContactIdentified || State.TargetKey != selected.WorldObjectKey)
                return ObjectInteractionHudState.Hidden;
            var action = new ObjectInteractionHudPrimaryAction(
                State.PrimaryAction.Kind, State.PrimaryAction.Label, string.Empty, enabled: false);
            return new ObjectInteractionHudState(selected.WorldObjectKey, State.Title, State.CompactTitle,
                string.Empty, State.Distance, string.Empty,
                State.Rows, action, State.Tone, string.Empty, string.Empty, true, string.Empty, string.Empty,
                CollapsedControlsShown(), true, true, ProjectContactPosition(), "", false, false,
                null, NoEtaText, NoEtaText, false);
        }

        private ObjectInteractionHudState StationState(WorldObjectSelectionSnapshot selected)
        {
            // An unresolved or ambiguous station key hides the card.
            if (!TryFindSelectedStation(selected.WorldObjectKey, out StationSnapshot target)) return ObjectInteractionHudState.Hidden;
            // A pending restoration station is not dockable: it goes through the restoration card instead.
            if (RestorationStationPresentation.TryGetPendingLogicalObjectId(target.VisualProfile, out _))
                return WithApproach(selected, RestorationStationState(selected, target), ObjectStopRadiusM);
            float distance = ShownDistance.Between(networkBootstrap.LocalShipPlanePosition, target.Position);
            DockingUiState dockingState = docking != null ? docking.EvaluateSelectedStation(target.Id) : DockingUiState.Hidden;
            // No station card is shown while docked or undocking.
            if (session.LocationState == LocationState.Docked || session.LocationState == LocationState.Undocking) return ObjectInteractionHudState.Hidden;
            // When docking has nothing to show, only the navigation target or a manually selected,
            // named station gets a destination card, with travel rows and advice outside the comm
            // zone.
            if (dockingState == DockingUiState.Hidden)
            {
                bool navigation = IsNavigationPoint(selected);
                if ((!navigation && !selected.IsManual) || string.IsNullOrEmpty(target.Name)) return ObjectInteractionHudState.Hidden;
                return DestinationState(selected, target.Name, distance, ApproachAdvice(target, false),
                    DestinationRows(distance, target.Position - networkBootstrap.LocalShipPlanePosition,
                        networkBootstrap.LocalShipPlaneVelocity), navigation ? DestinationSubtitle : ManualStationSubtitle,
                    navigation ? DestinationStatus : ManualStationSubtitle);
            }
            // Docking states map to cleared, request pending, parking and not ready (braking).
            // Approach falls through to the generic docking texts.
            bool cleared = dockingState == DockingUiState.Ready;
            bool awaiting = dockingState == DockingUiState.PendingDock;
            bool parked = dockingState == DockingUiState.Parking;
            bool braking = dockingState == DockingUiState.NotReady;

            string subtitle = cleared ? "STATION · CLEARED" : awaiting ? "STATION · REQUEST"
                : parked ? "STATION · PARKING" : "STATION · DOCKING";
            string advisory = dockingState == DockingUiState.Approach ? ApproachAdvice(target, true) : "";

            // MONOCARD: the numeric dock gate rows are shown while in range, braking or cleared.
            IReadOnlyList<ObjectInteractionHudDockRow> dockBlock = (dockingState == DockingUiState.Approach
                    || braking || cleared)
                ? DockBlock(Vector2.Distance(networkBootstrap.LocalShipPlanePosition, target.Position),
                    distance, networkBootstrap.LocalShipSpeedMps, target.DockRadiusM,
                    docking.ResolveDockSpeedThresholdMps(target.DockSpeedThresholdMps))
                : Array.Empty<ObjectInteractionHudDockRow>();

            string footer = cleared ? SendRequestFooter
                : awaiting ? "no timer shown — the nav lights carry the state"
                : parked ? "server parking window"
                : dockingState == DockingUiState.NotReady ? "brake with [SPACE]" : "";
            var sendDetails = new List<ObjectInteractionHudRow>
            {
                new ObjectInteractionHudRow("Specialization", "Civilian", ObjectInteractionHudTone.Work)
            };
            // Parking has no action. Otherwise the dock action is enabled only when cleared, and
            // while awaiting it shows the request in progress with an empty short label.
            ObjectInteractionHudPrimaryAction primary = !parked
                ? new ObjectInteractionHudPrimaryAction(ObjectInteractionHudAction.Dock,
                    awaiting ? "DOCKING REQUEST…" : "DOCK", awaiting ? "" : "DOCK", cleared)
                : default;
            // Destination rows are built here only for their closing and ETA texts (indexes 1 and
            // 2). Those go into the card-level fields, while the row list stays the dock block.
            IReadOnlyList<ObjectInteractionHudDockRow> destinationRows = DestinationRows(
                distance, target.Position - networkBootstrap.LocalShipPlanePosition,
                networkBootstrap.LocalShipPlaneVelocity);
            return new ObjectInteractionHudState(
                selected.WorldObjectKey, target.Name, target.Name, subtitle, Metres(distance),
                cleared ? "CLEARED" : awaiting ? "REQUEST" : parked ? "PARKING" : "DOCKING",
                sendDetails, primary, cleared ? ObjectInteractionHudTone.Ready : ObjectInteractionHudTone.Work,
                "", footer, awaiting, "", "", CollapsedControlsShown(), true, true, ProjectContactPosition(), advisory, false,
                advisory.Length > 0, dockBlock, destinationRows[1].Current, destinationRows[2].Current, false);
        }

        private ObjectInteractionHudState DestinationState(WorldObjectSelectionSnapshot selected, string name, float distance,
            string advisory, IReadOnlyList<ObjectInteractionHudDockRow> rows, string subtitle, string status) =>
            new ObjectInteractionHudState(selected.WorldObjectKey, name, name, subtitle, Metres(distance), status,
                new[] { new ObjectInteractionHudRow("Specialization", "Civilian", ObjectInteractionHudTone.Work) },
                default, ObjectInteractionHudTone.Work, "", "", false, "", "", CollapsedControlsShown(), true, true,
                ProjectContactPosition(), advisory, false, advisory.Length > 0, rows, NoEtaText, NoEtaText, false);

        // Internal placement rows answer the one question a destination would answer: am I getting there,
        // how long does the current speed take? They reuse the dock panel's silhouette but state no limit.
        internal static IReadOnlyList<ObjectInteractionHudDockRow> DestinationRows(
            float shownDistanceM, Vector2 toStation, Vector2 velocity)
        {
            // Closing speed is the velocity projected on the direction to the target; it is NaN
            // when the distance is zero or not finite. Example: toward (300, 400) at velocity (30,
            // 40) the length is 500, the dot product 25000 and closing 50 m/s. A shown distance of
            // 500 m then gives 0:10.
            float length = toStation.magnitude;
            float closing = length > 0 && Finite(length) ? Vector2.Dot(velocity, toStation) / length : float.NaN;
            return new[]
            {
                new ObjectInteractionHudDockRow(DestinationDistanceLabel, Finite(shownDistanceM) ? Metres(shownDistanceM) : "",
                    false, neutral: true),
                new ObjectInteractionHudDockRow(DestinationClosingLabel, ClosingText(closing), false, neutral: true),
                new ObjectInteractionHudDockRow(DestinationEtaLabel, EtaText(shownDistanceM, closing), false, neutral: true)
            };
        }

        /// <summary>
        /// Rounds half away from zero: 0.5 gives 1, −0.5 gives −1, 0.49 gives 0.
        /// </summary>
        private static long ClosingWhole(float closingMps) => (long)Math.Round((double)closingMps, MidpointRounding.AwayFromZero);

        /// <summary>
        /// Receding speeds come out negative; a NaN closing gives an empty value.
        /// </summary>
        internal static string ClosingText(float closingMps) =>
            Finite(closingMps) ? ClosingWhole(closingMps).ToString(CultureInfo.InvariantCulture) + " m/s" : "";
        internal static string EtaText(float distanceM, float closingMps)
        {
            // Round-up whole second derived from the displayed values, guarded against the 1801 m / 2 m/s =
            // 900.5 case rendering 15:00 instead of 15:01. ETA is advisory: approach under 0.5 m/s of closing
            // yields no number, because the displayed 0 m/s is not known to be exact.
            if (!Finite(distanceM) || distanceM < 0 || !Finite(closingMps) || ClosingWhole(closingMps) <= 0) return NoEtaText;
            // The raw closing speed divides the distance. The −1e-6 keeps an exact quotient from
            // rising a second: 1800 m at 2 m/s stays 900 s.
            double eta = Math.Ceiling(distanceM / closingMps - 1e-6);
            if (eta < 0) eta = 0;
            // Values above one billion seconds give the placeholder instead of a number.
            if (eta > 1_000_000_000d) return NoEtaText;
            long seconds = (long)eta;
            // Under an hour, the text is total minutes and seconds; otherwise it is hours, minutes
            // and seconds. Example: 90 s gives 1:30, and 3725 s gives 1:02:05.
            long hours = seconds / 3600L, minutes = seconds / 60L % 60L, remainder = seconds % 60L;
            return hours <= 0
                ? (seconds / 60L).ToString(CultureInfo.InvariantCulture) + ":" + remainder.ToString("00", CultureInfo.InvariantCulture)
                : hours.ToString(CultureInfo.InvariantCulture) + ":" + minutes.ToString("00", CultureInfo.InvariantCulture)
                    + ":" + remainder.ToString("00", CultureInfo.InvariantCulture);
        }

        private string ApproachAdvice(StationSnapshot target, bool inCommZone)
        {
            // Station advice marks advice as computed and runs the station brake hysteresis. It
            // uses the dock radius and dock speed threshold as stop radius and threshold.
            adviceComputed = true;
            bool brake = BrakeAdvisory(target);
            return ApproachAdvice(new AdviceTarget(target.Id, target.Position, target.DockRadiusM,
                docking.ResolveDockSpeedThresholdMps(target.DockSpeedThresholdMps)), inCommZone, brake);
        }

        private string ApproachAdvice(AdviceTarget target, bool inCommZone, bool brake)
        {
            PilotAdviceState pilot = ReadPilot();
            // Without a pilot sample only the brake command can be given, and the at-limit timer
            // is cleared.
            if (!pilot.Valid) { atLimitSince = null; return brake ? BrakeCommand : ""; }

            StationApproachAdviceTuning tuning = AdviceTuning();
            Vector2 local = networkBootstrap.LocalShipPlanePosition;
            Vector2 velocity = networkBootstrap.LocalShipPlaneVelocity;
            Vector2 toStation = target.Position - local;
            float distance = toStation.magnitude;
            // Without valid flight-assist data the speed limit is 0 for the at-limit check.
            float speedLimit = shipConfig != null && shipConfig.HasValidFlightAssistTtx ? shipConfig.SpeedLimitForwardMps : 0f;

            bool atLimit = StationApproachAdviceModel.PushingAtLimit(
                pilot.FlightAssistOn, pilot.Thrust, networkBootstrap.LocalShipSpeedMps, speedLimit, tuning);
            double now = AdviceClockOverrideForTests != null ? AdviceClockOverrideForTests() : Time.unscaledTimeAsDouble;
            // The timer starts when pushing at the limit begins or when the target id changes.
            // Example: pushing since t = 10 s, now t = 13.5 s gives 3.5 s.
            if (!atLimit) atLimitSince = null;
            else if (!atLimitSince.HasValue || atLimitStationId != target.Id)
            { atLimitSince = now; atLimitStationId = target.Id; }
            float atLimitFor = atLimitSince.HasValue ? (float)(now - atLimitSince.Value) : 0f;

            // canCompute reports whether a needed braking path could be derived; the model
            // receives it along with the path length.
            bool canCompute = DockingBrakeAdvisoryModel.TryNeededPath(toStation, velocity,
                target.SpeedThresholdMps, BrakeAccelMps2(), ReactionAccelMps2(pilot, toStation, velocity),
                CPrimeMps(), BrakeTuning(), out float neededPath);
            // Closing, heading error and movement error (angles in degrees from Vector2.Angle) are
            // NaN when the direction, heading or velocity is missing or zero.
            float closing = distance > 0f ? Vector2.Dot(velocity, toStation) / distance : float.NaN;
            float headingError = pilot.HasHeading && distance > 0f
                ? Vector2.Angle(new Vector2(Mathf.Cos(pilot.HeadingRad), Mathf.Sin(pilot.HeadingRad)), toStation) : float.NaN;
            float movementError = velocity.sqrMagnitude > 0f && distance > 0f ? Vector2.Angle(velocity, toStation) : float.NaN;

            string text = StationApproachAdviceModel.Text(StationApproachAdviceModel.Evaluate(
                new StationApproachAdviceInput(brake, pilot.FlightAssistOn, distance, target.StopRadiusM,
                    inCommZone, closing, headingError, movementError, canCompute, neededPath, atLimitFor),
                tuning));
            // With an F2 control context, its total brake text goes in front, joined with " · "
            // when advice text also exists.
            if (networkBootstrap?.LocalControlContext?.F2 != null)
            {
                string totalBrake = networkBootstrap.F2BrakeText;
                if (totalBrake.Length > 0) text = totalBrake + (text.Length > 0 ? " · " + text : "");
            }
            return text;
        }

        private PilotAdviceState ReadPilot()
        {
            // Tests may replace the reading. No active pilot gives the invalid default. A heading
            // is reported only while the predictor is initialized, taken from its authoritative
            // predicted rotation.
            if (PilotStateOverrideForTests != null) return PilotStateOverrideForTests();
            PilotInputController p = PilotInputController.ActivePilot;
            if (p == null) return default;
            PredictionEngine e = p.Predictor;
            bool predictorReady = e != null && e.IsInitialized;
            return new PilotAdviceState(p.CurrentFlightAssist, p.CurrentRawThrust,
                predictorReady, predictorReady ? e.GetAuthoritativePredictedState().Rotation : 0f);
        }

        private StationApproachAdviceTuning AdviceTuning()
        {
            // Loaded once. A missing asset falls back to the defaults of a temporary instance,
            // which is destroyed after reading.
            if (adviceTuning.HasValue) return adviceTuning.Value;
            StationApproachAdviceConfig loaded = StationApproachAdviceConfig.LoadFromResources();
            if (loaded != null) adviceTuning = loaded.Tuning;
            else { var defaults = ScriptableObject.CreateInstance<StationApproachAdviceConfig>(); adviceTuning = defaults.Tuning; DestroyImmediate(defaults); }
            return adviceTuning.Value;
        }

        private bool IsNavigationPoint(WorldObjectSelectionSnapshot selected)
        {
            // True only when the calculated navigation point exists and carries the selected key.
            NavigationTargetPoint point = NavigationTargetCalculator.Resolve(session, networkBootstrap.RenderStore, networkBootstrap.LocalShipPlanePosition);
            return point.HasPoint && string.Equals(point.Key, selected.WorldObjectKey, StringComparison.Ordinal);
        }

        // Rows: distance, then speed. Each read-only (never a mouse target) and reached → Ready, else Work.
        // Every row shows the value against its HARD threshold: distance under "<dock radius>", current speed
        // under "<max m/s>" — never a simultaneous current/required ratio, never a partially lit pair.
        internal static IReadOnlyList<ObjectInteractionHudDockRow> DockBlock(float readinessDistanceM, float shownDistanceM,
            float speedMps, float dockRadiusM, float thresholdMps)
        {
            // MONOCARD: a dock marker without its numeric gate is forbidden (docs/design/L-F2-ACCEPTANCE.md §4.2).
            var rows = new List<ObjectInteractionHudDockRow>(2);
            // The distance row appears only for a finite, positive dock radius. Met uses the
            // readiness distance, and the displayed value rounds toward unmet. Example: radius 200
            // m, readiness 199.8 m (met), shown 200.4 m: the ceiling 201 is clamped to 200. With
            // readiness 200.3 m (unmet) and shown 199.6 m, the ceiling 200 is raised to 201.
            if (dockRadiusM > 0 && !float.IsInfinity(dockRadiusM) && !float.IsNaN(dockRadiusM))
            {
                bool distanceReached = readinessDistanceM <= dockRadiusM;
                rows.Add(new ObjectInteractionHudDockRow(DockRuleWithinPrefix + Metres(dockRadiusM),
                    Finite(shownDistanceM) ? Metres(RoundTowardUnmet(shownDistanceM, 1d, dockRadiusM, distanceReached)) : "",
                    distanceReached, neutral: false));
            }
            // The speed limit is the gate's name: a speedless gate has no gate to show, and an infinite
            // "limit" would render a number compare that lit unconditionally — a dishonest lamp, not a mark.
            if (NameableSpeedLimit(thresholdMps))
            {
                // Met includes equality: 8.0 m/s against an 8 m/s limit is met.
                bool speedReached = speedMps <= thresholdMps;
                rows.Add(new ObjectInteractionHudDockRow(DockRuleSpeedPrefix + Speed(thresholdMps),
                    Finite(speedMps) ? CurrentSpeed(speedMps, thresholdMps, speedReached) : "",
                    speedReached, neutral: false));
            }
            return rows;
        }

        internal static string CurrentSpeed(float speedMps, float thresholdMps, bool met)
        {
            // From 10 m/s whole metres per second are shown (L-F2-ACCEPTANCE.md §6); the value is rounded
            // toward the unmet side so an unmet threshold never reads as met.
            float display = RoundTowardUnmet(speedMps, speedMps >= SpeedWholeFromMps ? 1d : 0.1d, thresholdMps, met);
            // Example: 7.23 m/s under an 8 m/s limit rounds up to 7.3 and reads "7.3 m/s". 12.2
            // m/s over a 12 m/s limit rounds up to 13 and reads "13 m/s".
            return display >= SpeedWholeFromMps ? Math.Round(display).ToString("0", CultureInfo.InvariantCulture) + " m/s" : Speed(display);
        }

        internal static float RoundTowardUnmet(float value, double step, float limit, bool met)
        {
            // Rounds up to the step. The −1e-6 tolerance keeps values a hair above a step multiple
            // from rising to the next step.
            double shown = Math.Ceiling((value / step) - 1e-6) * step;
            // Unmet but displayed at or under the limit: the value jumps to the first step above
            // the limit. Example: limit 10, step 0.1, displayed 10.0 becomes 10.1.
            if (!met && shown <= limit) shown = (Math.Floor(limit / step + 1e-6) + 1) * step;
            // Met but displayed above the limit: the value is clamped to the limit, so a met value
            // does not read as over it.
            if (met && shown > limit) shown = limit;
            return (float)shown;
        }
        private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

        private bool BrakeAdvisory(StationSnapshot target)
        {
            Vector2 toStation = target.Position - networkBootstrap.LocalShipPlanePosition;
            Vector2 velocity = networkBootstrap.LocalShipPlaneVelocity;
            // Hysteresis carries over only for the same station id.
            bool wasActive = brakeAdvisoryActive && brakeAdvisoryStationId == target.Id;
            bool active = DockingBrakeAdvisoryModel.Evaluate(toStation.magnitude, toStation, velocity,
                target.DockRadiusM, docking.ResolveDockSpeedThresholdMps(target.DockSpeedThresholdMps),
                BrakeAccelMps2(), ReactionAccelMps2(ReadPilot(), toStation, velocity), CPrimeMps(), BrakeTuning(), wasActive);
            brakeAdvisoryStationId = target.Id;
            brakeAdvisoryActive = active;
            // Publishes the prompt only on the rising edge; stations do not arm the object
            // approach latch.
            if (active && !wasActive)
                PlayerActionEventHub.Shared.Publish(PlayerActionEvent.DockBrakePrompt(
                    target.Id, toStation.magnitude, networkBootstrap.LocalShipSpeedMps, networkBootstrap.CurrentSectorId));
            return active;
        }

        private float BrakeAccelMps2()
        {
            // While no ShipConfigBinding is bound, the scene is searched at most every 0.5 s of
            // unscaled time.
            if (shipConfig == null && Time.unscaledTimeAsDouble >= nextShipConfigSearchAt)
            {
                nextShipConfigSearchAt = Time.unscaledTimeAsDouble + 0.5;
                shipConfig = FindFirstObjectByType<ShipConfigBinding>();
            }

            // Reverse acceleration counts only with reliable brake data and is 0 otherwise. An F2
            // control context maps the raw value through the bootstrap.
            float rawAccel = shipConfig != null && shipConfig.HasReliableBrakeData ? shipConfig.ReverseAccel : 0;
            if (networkBootstrap?.LocalControlContext?.F2 == null) return rawAccel;
            return networkBootstrap.F2BrakeAcceleration(rawAccel);
        }

        // Forward acceleration the pilot is still commanding toward the target; none once flight assist caps the speed.
        private float ReactionAccelMps2(PilotAdviceState pilot, Vector2 toStation, Vector2 velocity)
        {
            // Commanded acceleration is min(thrust, 1) × forward acceleration × alignment, where
            // alignment is the cosine between heading and target, floored at 0. Example: thrust
            // 0.5, 20 m/s² forward, heading 60° off the target gives 0.5 × 20 × 0.5 = 5 m/s².
            // Without a heading, alignment is 1.
            if (!pilot.Valid || pilot.Thrust <= 0 || shipConfig == null || !shipConfig.HasReliableBrakeData) return 0;
            float length = toStation.magnitude; float alignment = 1;
            if (pilot.HasHeading)
            {
                var heading = new Vector2(Mathf.Cos(pilot.HeadingRad), Mathf.Sin(pilot.HeadingRad));
                // With flight assist on and valid limits, a forward speed at or past the limit
                // means the thrust adds no acceleration.
                if (pilot.FlightAssistOn && shipConfig.HasValidFlightAssistTtx
                    && Vector2.Dot(velocity, heading) >= shipConfig.SpeedLimitForwardMps) return 0;
                alignment = length > 0 ? Mathf.Max(0, Vector2.Dot(heading, toStation) / length) : 0;
            }
            return Mathf.Min(1, pilot.Thrust) * shipConfig.ForwardAccel * alignment;
        }

        /// <summary>
        /// Falls back to the comm-zone radius constant when no ship config is bound.
        /// </summary>
        private float CPrimeMps() => shipConfig != null ? shipConfig.CPrimeMps : ObjectCommZoneRadiusM;

        private DockingBrakeAdvisoryTuning BrakeTuning()
        {
            // Same lazy load and default fallback as AdviceTuning.
            if (brakeTuning.HasValue) return brakeTuning.Value;
            DockingBrakeAdvisoryConfig loaded = DockingBrakeAdvisoryConfig.LoadFromResources();
            if (loaded != null) brakeTuning = loaded.Tuning;
            else { var defaults = ScriptableObject.CreateInstance<DockingBrakeAdvisoryConfig>(); brakeTuning = defaults.Tuning; DestroyImmediate(defaults); }
            return brakeTuning.Value;
        }

        /// <summary>
        /// Card for an object that cannot be named: fixed title, no rows, ContactIdentified false,
        /// and a distance from the selection's plane position. Callers may add an action, status,
        /// hint, footer and pending flag.
        /// </summary>
        private ObjectInteractionHudState Unknown(
            WorldObjectSelectionSnapshot selected,
            ObjectInteractionHudPrimaryAction action = default,
            string status = "UNIDENTIFIED",
            string hint = "",
            string footer = "",
            bool pending = false)
            => new ObjectInteractionHudState(
                selected.WorldObjectKey,
                "Unknown object",
                "Unknown object",
                "UNIDENTIFIED",
                Metres(ShownDistance.Between(networkBootstrap.LocalShipPlanePosition, selected.PlanePosition)),
                status,
                Array.Empty<ObjectInteractionHudRow>(),
                action,
                ObjectInteractionHudTone.Work,
                hint,
                footer,
                pending,
                "",
                "",
                CollapsedControlsShown(),
                false,
                true,
                ProjectContactPosition(),
                "",
                false,
                false,
                null,
                NoEtaText,
                NoEtaText,
                false);

        // §2.3: a destroyed station may offer INSPECT; GD-objects §3.2 forbids destroyed gates outright.
        // A pending station uses the ordinary unknown-object card until world truth confirms.
        private ObjectInteractionHudState RestorationStationState(WorldObjectSelectionSnapshot selected, StationSnapshot target)
        {
            // The station must resolve to an inspect request, or the card is unknown. A completed
            // project linked by key and logical id waits for world confirmation. Any other linked
            // project shows its card under the station name. An identified name shows that card;
            // otherwise inspection is offered.
            if (!TryResolveInspectTarget(selected, out string request, out _, out float distance, out float envelope))
                return Unknown(selected);
            RestorationProjectProto linked = FindSelectedProject(selected.WorldObjectKey, request);
            if (linked != null && linked.State == RestorationProjectStateProto.RestorationProjectStateCompleted)
                return AwaitingWorldConfirmation(selected);
            if (linked != null) return KnownProjectState(selected, linked, target.Name, distance);
            return identifiedNames.ContainsKey(request)
                ? Identified(selected, target.Name, distance)
                : InspectOffer(selected, request, distance, envelope);
        }

        // §2.3: only an already-destroyed gate may offer. The envelope is DockingThresholdResolver's
        // fallback for the gate's activation range.
        private ObjectInteractionHudState UnknownGateState(WorldObjectSelectionSnapshot selected)
        {
            // Gates have no linked-project branch because TryResolveInspectTarget already refuses
            // gates that own a project. An identified but empty name reads as "Unknown object".
            if (!TryResolveInspectTarget(selected, out string request, out _, out float distance, out float envelope))
                return Unknown(selected);
            return identifiedNames.TryGetValue(request, out string name)
                ? Identified(selected, string.IsNullOrEmpty(name) ? "Unknown object" : name, distance)
                : InspectOffer(selected, request, distance, envelope);
        }

        // The advisory name rides the honest UNIDENTIFIED OBJECT card: value + explicit informational
        // source, no canvas, never a created project, never a contribution/launch verb.
        private ObjectInteractionHudState Identified(WorldObjectSelectionSnapshot selected, string name, float distance)
            => new ObjectInteractionHudState(
                selected.WorldObjectKey, name, name, "OBJECT IDENTIFIED", Metres(distance), "OBJECT IDENTIFIED",
                Array.Empty<ObjectInteractionHudRow>(), default, ObjectInteractionHudTone.Work,
                "", "", false, "", "", CollapsedControlsShown(), true, true, ProjectContactPosition(), "", false, false,
                null, NoEtaText, NoEtaText, false);

        // Range truth lives server-side; the envelope only decides whether the offer is enabled here.
        private ObjectInteractionHudState InspectOffer(WorldObjectSelectionSnapshot selected, string request, float distance, float envelope)
        {
            // The card takes one of three offers. In flight, it is disabled and pending with
            // "INSPECTING…". Outside the envelope, it is disabled with a "within" range hint.
            // Otherwise it is enabled with the send footer, plus a rejection hint when the last
            // attempt for this key failed.
            if (string.Equals(inspectPendingLogicalObjectId, request, StringComparison.Ordinal)
                && string.Equals(inspectPendingKey, selected.WorldObjectKey, StringComparison.Ordinal))
                return Unknown(selected, new ObjectInteractionHudPrimaryAction(
                    ObjectInteractionHudAction.Inspect, "INSPECTING…", "", false), "INSPECTING…", "", "", true);
            if (distance > envelope)
                return Unknown(selected, new ObjectInteractionHudPrimaryAction(
                    ObjectInteractionHudAction.Inspect, "INSPECT", "", false), hint: "within " + Metres(envelope));
            bool rejected = string.Equals(inspectRejectedKey, selected.WorldObjectKey, StringComparison.Ordinal);
            return Unknown(selected, new ObjectInteractionHudPrimaryAction(
                    ObjectInteractionHudAction.Inspect, "INSPECT", "INSPECT", true),
                hint: rejected ? "Inspection unavailable" : "", footer: SendRequestFooter);
        }

        private ObjectInteractionHudState KnownProjectState(WorldObjectSelectionSnapshot selected, RestorationProjectProto project, string worldName, float distance)
        {
            // Requirement rows come from a ProjectCardRow built with a ProjectsScreenInput from
            // the session's projects, current project and target.
            var card = new ProjectCardRow(project, new ProjectsScreenInput(
                true, session.RestorationProjects, session.CurrentProjectId, 0, session.CurrentTarget,
                null, null));
            string named = string.IsNullOrEmpty(worldName) ? card.Name : worldName;
            var rows = new List<ObjectInteractionHudRow>();
            foreach (ProjectRequirementRow requirement in card.Requirements)
                rows.Add(new ObjectInteractionHudRow(requirement.Name, requirement.QuantityText,
                    requirement.Contributed >= requirement.Required ? ObjectInteractionHudTone.Ready : ObjectInteractionHudTone.Work,
                    requirement.Fraction));
            // States outside the four named ones give an empty status and a bare "PROJECT"
            // subtitle.
            string status = project.State == RestorationProjectStateProto.RestorationProjectStateBlocked ? BlockedStatus
                : project.State == RestorationProjectStateProto.RestorationProjectStateAvailable ? "FUNDING"
                : project.State == RestorationProjectStateProto.RestorationProjectStateReady ? "READY"
                : project.State == RestorationProjectStateProto.RestorationProjectStateCompleted ? "RESTORED" : string.Empty;
            // Action availability comes from the on-site context rather than the proto alone.
            // Launch takes precedence over funding, and other states get no action.
            OnsiteProjectView context = OnsiteProjectContext.Build(session, networkBootstrap.RenderStore,
                selected.WorldObjectKey, networkBootstrap.LocalShipPlanePosition);
            bool pending = context.HasProject && pendingProjectId == context.ProjectId;
            var action = default(ObjectInteractionHudPrimaryAction);
            var actionTone = ObjectInteractionHudTone.Work;
            string hint = "", secondaryLabel = "", shortfallReason = "", footer = "";
            if (context.HasProject && context.CanLaunch)
            {
                actionTone = ObjectInteractionHudTone.Ready;
                rows.Add(new ObjectInteractionHudRow("Launch", "one-shot, irreversible", ObjectInteractionHudTone.Work));
                action = new ObjectInteractionHudPrimaryAction(ObjectInteractionHudAction.Launch, "LAUNCH", "LAUNCH",
                    enabled: !pending);
                footer = "nothing left to pay";
            }
            else if (context.HasProject && project.State == RestorationProjectStateProto.RestorationProjectStateAvailable)
            {
                rows.Add(new ObjectInteractionHudRow("Wallet", Credits(context.AvailableCredits), ObjectInteractionHudTone.Work));
                action = FundingAction(context, pending, out hint);
                secondaryLabel = "LAUNCH";
                shortfallReason = LaunchShortfall(context); // SECONDARY-SURFACES.md: a short ask never disables launch
                footer = FundingFooter(context);
            }
            bool found = string.Equals(projectFoundKey, selected.WorldObjectKey, StringComparison.Ordinal);
            return new ObjectInteractionHudState(selected.WorldObjectKey, named, named,
                status.Length > 0 ? "PROJECT · " + status : "PROJECT", Metres(distance),
                found ? "RESTORATION PROJECT FOUND" : status, rows, action, actionTone,
                hint, found ? "added to PROJECTS · job unchanged" : footer,
                pending, secondaryLabel, shortfallReason, CollapsedControlsShown(), true, true, ProjectContactPosition(), "", false, false,
                null, NoEtaText, NoEtaText, false);
        }

        // A positive ask reads as "PUT IN <amount>".
        private static ObjectInteractionHudPrimaryAction FundingAction(
            OnsiteProjectView context, bool pending, out string hint)
        {
            // Out of range, the hint names the required range; in range with a zero amount it
            // reports "no credits". Example: an amount of 250 gives the label "PUT IN 250 cr".
            hint = !context.InInteractionRange ? "within " + Metres(context.InteractionRangeM)
                : context.ContributionAmount == 0 ? "no credits" : "";
            return new ObjectInteractionHudPrimaryAction(
                ObjectInteractionHudAction.Contribute,
                context.ContributionAmount > 0 ? "PUT IN " + Credits(context.ContributionAmount) : "PUT IN",
                "PUT IN", context.CanContribute && !pending);
        }

        private static string LaunchShortfall(OnsiteProjectView context)
        {
            // Lists each unmet requirement joined by " · ". Example: credits 1500 required with
            // 500 in, and Ore 10 with 4 in, gives "needs 1 000 cr · Ore 6" with non-breaking
            // spaces.
            string shortfall = "";
            foreach (ProjectRequirementRow requirement in context.Project.Requirements)
            {
                if (requirement.Required <= requirement.Contributed) continue;
                if (shortfall.Length > 0) shortfall += " · ";
                shortfall += requirement.ResourceId == "credits"
                    ? "needs " + Credits(requirement.Required - requirement.Contributed)
                    : requirement.Name + " " + Amount(requirement.Required - requirement.Contributed);
            }
            return shortfall;
        }

        private static string FundingFooter(OnsiteProjectView context)
            => context.ContributionAmount != 0 ? "no overpay — what you put in stays in"
                : "earn on jobs and come back";

        // Native-first inspected name; English is the fallback only when no native one was supplied.
        private static string NativeOrEnglish(IDictionary<string, string> names)
        {
            // "native" wins only when non-empty; a missing or null "en" gives an empty name.
            return names.TryGetValue("native", out string native) && !string.IsNullOrEmpty(native) ? native
                : names.TryGetValue("en", out string english) ? english ?? "" : "";
        }

        // A project matches only when exactly one project in the current sector carries the key, and, when
        // given, the same logical object id.
        private RestorationProjectProto FindSelectedProject(string worldObjectKey, string logicalObjectId)
        {
            // Returns null for no match, a second match with the same key, or a match outside the
            // render store's current sector. With a logical id the single match must also carry
            // it; a null id skips that check.
            if (session == null || string.IsNullOrEmpty(worldObjectKey) || networkBootstrap.RenderStore == null) return null;
            RestorationProjectProto project = null;
            foreach (RestorationProjectProto candidate in session.RestorationProjects)
            {
                if (!string.Equals(candidate.WorldObjectKey, worldObjectKey, StringComparison.Ordinal)) continue;
                if (project != null || candidate.SectorId != networkBootstrap.RenderStore.CurrentSectorId) return null;
                project = candidate;
            }
            return project == null || logicalObjectId == null || string.Equals(
                project.LogicalObjectId, logicalObjectId, StringComparison.Ordinal) ? project : null;
        }

        private bool TryFindSelectedStation(string worldObjectKey, out StationSnapshot target)
        {
            target = default;
            RenderSnapshotStore store = networkBootstrap != null ? networkBootstrap.RenderStore : null;
            if (store == null) return false;
            bool found = false;
            foreach (StationSnapshot station in store.PeekStationSnapshots())
            {
                StationSnapshot candidate = station;
                // Keys take the form "station:<sector>:<id>" with invariant digits; a second
                // station with the same key makes the lookup fail.
                if (worldObjectKey != "station:" + store.CurrentSectorId.ToString(CultureInfo.InvariantCulture)
                        + ":" + candidate.Id.ToString(CultureInfo.InvariantCulture)) continue;
                if (found) return false;
                found = true;
                target = candidate;
            }
            return found;
        }

        // A pending restoration station supplies its logical ID and its communication-zone radius; an inactive
        // destroyed gate supplies its own key and activation range, only while it carries no project of its own.
        // Both envelopes fall back to the serialized inspection radius. The distance must be finite.
        private bool TryResolveInspectTarget(WorldObjectSelectionSnapshot selected, out string request, out bool byWorldKey,
            out float distance, out float envelope)
        {
            // Outputs start at their failure values: empty request, infinite distance, zero
            // envelope.
            request = string.Empty;
            byWorldKey = false;
            distance = float.PositiveInfinity;
            envelope = 0f;
            if (networkBootstrap == null || !networkBootstrap.HasLocalShipState || networkBootstrap.RenderStore == null) return false;

            Vector2 position;
            if (selected.Kind == WorldObjectSelectionKind.Station)
            {
                // A station counts only when its visual profile yields a pending logical object
                // id. Its envelope is the comm-zone radius, resolved against the serialized
                // fallback.
                if (!TryFindSelectedStation(selected.WorldObjectKey, out StationSnapshot station)
                    || !RestorationStationPresentation.TryGetPendingLogicalObjectId(station.VisualProfile, out request)) return false;
                position = station.Position;
                envelope = DockingThresholdResolver.Resolve(station.CommunicationZoneRadiusM, inspectEnvelopeFallbackM);
            }
            else if (selected.Kind == WorldObjectSelectionKind.Gate)
            {
                // A gate counts only when the session has projects, the key maps to exactly one
                // gate, and that gate is inactive and wrecked. It is then requested by its own
                // world key.
                if (session == null || session.RestorationProjects.Count == 0
                    || !TryFindSelectedGate(selected.WorldObjectKey, out JumpGateSnapshot gate)
                    || gate.IsActive || gate.Condition != GateCondition.wrecked) return false;
                if (FindSelectedProject(selected.WorldObjectKey, null) != null) return false; // owned card, not anonymity
                request = selected.WorldObjectKey;
                byWorldKey = true;
                position = gate.Position;
                envelope = DockingThresholdResolver.Resolve(gate.ActivationRangeM, inspectEnvelopeFallbackM);
            }
            else return false;

            distance = ShownDistance.Between(networkBootstrap.LocalShipPlanePosition, position);
            return !float.IsNaN(distance) && !float.IsInfinity(distance);
        }

        private bool TryFindSelectedGate(string worldObjectKey, out JumpGateSnapshot target)
        {
            target = default;
            // Dereferences the render store directly; the callers check it first.
            RenderSnapshotStore store = networkBootstrap.RenderStore;
            bool found = false;
            foreach (JumpGateSnapshot edge in store.PeekJumpGates())
            {
                if (!string.Equals(OnsiteProjectContext.GateWorldObjectKey(store.CurrentSectorId, edge.Id),
                        worldObjectKey, StringComparison.Ordinal)) continue;
                if (found) return false; // same key, two gates: ambiguous
                found = true;
                target = edge;
            }
            return found;
        }

        // SOLE action dispatcher for the on-site object: Enter and mouse clicks all lead here. Requests send
        // only while this selected object's current offer is enabled.
        public bool TryInvokePrimaryAction()
        {
            // Refreshes first so the decision uses the current world rather than the last poll.
            // Hidden, pending or input-disallowed cards do nothing.
            Refresh();
            if (selection == null || !selection.InteractionInputAllowed || !State.Visible || State.Pending) return false;
            // Disabled offers are display-only: Enter/mouse never fall through to dock. Only a dock refusal
            // may be shown.
            if (!State.PrimaryAction.Enabled)
            {
                if (State.PrimaryAction.Kind == ObjectInteractionHudAction.Dock && docking != null) docking.TryRefuseDock();
                return false;
            }
            if (State.PrimaryAction.Kind == ObjectInteractionHudAction.Dock)
            {
                if (docking == null) return false;
                // Docking is delegated entirely to the docking owner.
                return docking.TryRequestSelectedDock();
            }
            if (State.PrimaryAction.Kind == ObjectInteractionHudAction.Inspect) return TryRequestInspect();

            // Contribute and launch are revalidated against a fresh on-site context; any other
            // action kind is refused.
            OnsiteProjectView context = OnsiteProjectContext.Build(session, networkBootstrap.RenderStore,
                selection.Snapshot.WorldObjectKey, networkBootstrap.LocalShipPlanePosition);
            if (!context.HasProject || networkBootstrap.Transport == null) return false;
            ObjectInteractionHudAction kind = State.PrimaryAction.Kind;
            if ((kind == ObjectInteractionHudAction.Contribute && !context.CanContribute)
                || (kind == ObjectInteractionHudAction.Launch && !context.CanLaunch)
                || kind != ObjectInteractionHudAction.Contribute && kind != ObjectInteractionHudAction.Launch) return false;
            // The lock is set and shown before sending, so a second press while the send is in
            // flight meets the pending card.
            pendingProjectId = context.ProjectId;
            // 11 for contribute and 12 for launch; OnRequestRejected compares the rejected kind
            // with this value.
            pendingRequestKind = kind == ObjectInteractionHudAction.Contribute ? 11u : 12u;
            // Stores a clone so later changes to the session's project object show up in the
            // comparison.
            pendingBefore = FindOwnerProject(context.ProjectId)?.Clone();
            Refresh();
            // Not awaited; the send completes in the background and refreshes when done.
            SendProjectAction(kind, context.ProjectId, context.ContributionAmount);
            return true;
        }

        private bool TryRequestInspect()
        {
            WebSocketTransport transport = networkBootstrap.Transport;
            WorldObjectSelectionSnapshot selected = selection.Snapshot;
            // One inspection at a time. At the moment of sending, the request is checked again: it
            // must resolve, be inside the envelope, not be identified yet and have no linked
            // project.
            if (transport == null || inspectPendingKey.Length > 0
                || !TryResolveInspectTarget(selected, out string request, out bool byWorldKey, out float distance, out float envelope)
                || distance > envelope
                || identifiedNames.ContainsKey(request)
                || FindSelectedProject(selected.WorldObjectKey, byWorldKey ? null : request) != null) return false;
            inspectPendingLogicalObjectId = request;
            inspectPendingKey = selected.WorldObjectKey;
            inspectRejectedKey = string.Empty;
            Refresh();
            SendInspect(transport, request);
            return true;
        }

        private async Task SendInspect(WebSocketTransport transport, string logicalObjectId)
        {
            try
            {
                Task send = transport.SendInspectObjectRequest(logicalObjectId);
                await send;
                // A transport returning Task<bool> can report refusal. The pending marker is
                // cleared only while it still belongs to this request.
                if (send is Task<bool> accepted && !accepted.Result
                    && string.Equals(inspectPendingLogicalObjectId, logicalObjectId, StringComparison.Ordinal))
                    ClearInspectPending();
            }
            catch (Exception exception)
            {
                if (string.Equals(inspectPendingLogicalObjectId, logicalObjectId, StringComparison.Ordinal))
                    ClearInspectPending();
                Debug.LogWarning("Object inspection send failed: " + exception.Message, this);
            }
            // Unity's null check skips the refresh if the component was destroyed during the send.
            if (this != null) Refresh();
        }

        // A rejected or failed dispatch clears the pending lock only while it still belongs to the same project.
        private async Task SendProjectAction(ObjectInteractionHudAction kind, int id, long amount)
        {
            try
            {
                bool accepted = kind == ObjectInteractionHudAction.Contribute
                    ? await networkBootstrap.Transport.SendContributeToProject(id, "credits", amount)
                    : await networkBootstrap.Transport.SendLaunchProject(id);
                // A refused send releases the lock only while it still belongs to this project.
                if (!accepted && pendingProjectId == id) ClearPending();
            }
            catch (Exception exception)
            {
                if (pendingProjectId == id) ClearPending();
                Debug.LogWarning("Object interaction send failed: " + exception.Message, this);
            }
            if (this != null) Refresh();
        }
        private RestorationProjectProto FindOwnerProject(int id)
        {
            if (session == null) return null;
            // Searches every project regardless of sector, unlike FindSelectedProject.
            foreach (RestorationProjectProto project in session.RestorationProjects) if (project.ProjectId == id) return project;
            return null;
        }

        private Vector2? ProjectContactPosition()
        {
            // Requires a camera, a view and the selection's world position; without them there is
            // no contact position.
            if (worldCamera == null || view == null || selection == null ||
                !selection.TryGetWorldPosition(
                    out Vector3 world)) return null;
            return ProjectToView(world);
        }

        private Vector2? ProjectToView(Vector3 position, bool allowOutside = false)
        {
            if (worldCamera == null || view == null) return null;
            var rect = view.transform as RectTransform;
            Canvas canvas = layoutCanvas != null ? layoutCanvas : view.GetComponentInParent<Canvas>();
            if (rect == null || canvas == null) return null;

            // Overlay canvases convert screen points without a camera; other render modes use the
            // canvas camera.
            Camera eventCamera = canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
            Vector3 screen = worldCamera.WorldToScreenPoint(position);
            // Points behind the camera (z ≤ 0) or outside the conversion are dropped.
            if (screen.z <= 0 || !RectTransformUtility.ScreenPointToLocalPointInRectangle(rect, screen, eventCamera,
                    out Vector2 local)) return null;
            // Pivot-centered local coordinates become the view's top-left reference space.
            var point = new Vector2(local.x - rect.rect.xMin, rect.rect.yMax - local.y);
            // Example: a 1920 × 1080 rect centred on its pivot maps local (0, 0) to (960, 540).
            // Points outside the rect are dropped unless allowOutside is set.
            return allowOutside || (point.x >= 0 && point.x <= rect.rect.width
                && point.y >= 0 && point.y <= rect.rect.height) ? point : null;
        }

        private void RefreshContactProjection()
        {
            if (view == null) return;
            // Runs before each canvas render, so the contact marker and frame follow camera motion
            // between the 0.1 s refreshes.
            Vector2? point = isActiveAndEnabled && selection != null && selection.InteractionPresentationAllowed
                ? ProjectContactPosition() : null;
            float? side = point.HasValue ? ProjectContactFrameSide(point.Value) : (float?)null;
            view.UpdateContactProjection(point, side);

            // Frame-over-contact rule (docs/15_station_dock.md §4.2): the frame is centered at the contact.
            contactFrameKey = point.HasValue && State.Visible ? State.TargetKey : string.Empty;
            // Same frame in the HUD canvas' screen pixels.
            contactFrameScreenHalfHeight = point.HasValue && side.HasValue
                ? ContactFrameModel.HalfExtent(State.ContactIdentified, side.Value).y * CanvasScale() : 0f;
        }

        public bool TryGetContactFrameScreenHalfHeight(string worldObjectKey, out float halfHeightPx)
        {
            // Answers only for the key whose frame was last projected, and only with a positive
            // height.
            halfHeightPx = contactFrameScreenHalfHeight;
            return halfHeightPx > 0f && !string.IsNullOrEmpty(worldObjectKey)
                && string.Equals(contactFrameKey, worldObjectKey, StringComparison.Ordinal);
        }

        // Screen-space AABB of the selection's Bounds, projected by the SAME function the contact
        // marker uses, fed through the shared HudPointerLayout helper. A corner behind the camera is
        // marked with a negative z, which the helper ignores.
        private float ProjectContactFrameSide(Vector2 point)
        {
            // The fallback sizes apply when no config asset was loaded.
            ContactFrameConfig tuning = ContactFrameNumbers();
            float minSide = tuning != null ? tuning.MinSide : 48f;
            float maxSide = tuning != null ? tuning.MaxSide : 576f;
            float padding = tuning != null ? tuning.Padding : 16f;
            bool projected = false;
            Rect rect = default;
            // Without bounds or a projectable rect, the model receives projected = false and sizes
            // the frame from the point alone.
            if (selection != null && selection.TryGetWorldBounds(out Bounds bounds))
                projected = HudPointerLayout.TryProjectBounds(bounds, ProjectCorner, out rect);

            return ContactFrameModel.Side(State.ContactIdentified, projected, rect, point, padding, minSide, maxSide);
        }

        private ContactFrameConfig ContactFrameNumbers()
        {
            // Loaded once; a missing asset is not looked up again.
            if (!contactFrameConfigLoaded)
            {
                contactFrameConfig = ContactFrameConfig.LoadFromResources();
                contactFrameConfigLoaded = true;
            }

            return contactFrameConfig;
        }

        private float CanvasScale()
        {
            Canvas canvas = layoutCanvas != null ? layoutCanvas
                : view != null ? view.GetComponentInParent<Canvas>() : null;
            // A missing canvas or a non-positive scale factor counts as 1.
            return canvas != null && canvas.scaleFactor > 0f ? canvas.scaleFactor : 1f;
        }

        /// <summary>
        /// Contact frame results written by RefreshContactProjection and read by
        /// TryGetContactFrameScreenHalfHeight, plus the cached frame config.
        /// </summary>
        private float contactFrameScreenHalfHeight;
        private ContactFrameConfig contactFrameConfig;
        private bool contactFrameConfigLoaded;
        private string contactFrameKey = string.Empty;

        private Vector3 ProjectCorner(Vector3 corner)
        {
            Vector2? p = ProjectToView(corner, allowOutside: true);
            // A corner that cannot be projected gets z = −1 so HudPointerLayout ignores it;
            // projected corners get z = 1.
            if (!p.HasValue) return new Vector3(0, 0, -1);
            return new Vector3(p.Value.x, p.Value.y, 1f);
        }

        /// <summary>
        /// Invariant "N0" groups with commas, which then become non-breaking spaces: 1234567 gives
        /// "1 234 567".
        /// </summary>
        private static string Amount(long amount)
            => amount.ToString("N0", CultureInfo.InvariantCulture).Replace(",", "\u00A0"); // NBSP grouping

        private static string Credits(long amount) => Amount(amount) + " cr";

        private static string Metres(float metres)
            => ALRALOR.Network.World.ShownDistance.Format(metres);
        /// <summary>
        /// Shows at most one decimal: 8 gives "8 m/s" and 7.3 gives "7.3 m/s".
        /// </summary>
        private static string Speed(float speed)
            => speed.ToString("0.#", CultureInfo.InvariantCulture) + " m/s";

        private const string BlockedStatus = "INDUSTRY — SOON";

        /// <summary>
        /// A dock row label is the prefix followed by the formatted limit, for example "Speed under
        /// &lt;" plus "8 m/s".
        /// </summary>
        internal const string DockRuleWithinPrefix = "Dock within <";
        internal const string DockRuleSpeedPrefix = "Speed under <";

        // A speed limit only becomes a gate when it names a finite, positive number; otherwise neither
        // row is shown rather than a comparison against infinity.
        private static bool NameableSpeedLimit(float thresholdMps)
            => thresholdMps > 0f && !float.IsInfinity(thresholdMps);
    }
}
