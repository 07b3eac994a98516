using System;
using System.Collections.Generic;
using ALRALOR.Network;
using ALRALOR.Network.Input;
using ALRALOR.Network.Personal;
using ALRALOR.Network.Session;
using ALRALOR.Network.Station;
using ALRALOR.Network.World;
using ALRALOR.Physics.Prediction;
using ALRALOR.Input;
using UnityEngine;
using UnityEngine.InputSystem;
using ALRALOR.Shared.Proto;
using PShared = ALRALOR.Shared.Physics;

namespace ALRALOR.Physics
{
    /// <summary>
    /// Pilot flight-input ingress: translates Unity Input System actions
    /// (plus touch input) into the canonical <c>PlayerInputProto</c> wire frames
    /// the server consumes, and advances the local <see cref="PredictionEngine"/>
    /// in lockstep with every emitted frame.
    ///
    /// <para>
    /// Architecture chain: Unity Input System action
    /// (Thrust/Strafe/Yaw/MouseYaw/Break) → aggregate local state
    /// (thrust/strafe/yaw/FA scalars) → emit <see cref="PlayerInputProto"/> via
    /// <c>WebSocketTransport.SendInput</c> once per completed 30 Hz tick in
    /// <c>Update</c> → snapshot brings authoritative state back → reconcile.
    /// </para>
    ///
    /// <para>
    /// Lifecycle: MonoBehaviour attached to the Ship prefab next
    /// to <see cref="ShipConfigBinding"/>. On OnEnable enables
    /// the "Flight" action map; on OnDisable disables it.
    /// </para>
    ///
    /// <para>
    /// Reserved actions: ToggleCamera / TargetLock / Hail / Map are wired as
    /// no-op callbacks; Pause, Tab, Contracts and ContextAction raise public
    /// events (<c>PauseRequested</c>, <c>TargetCycleRequested</c>,
    /// <c>ProjectsRequested</c>, <c>ContextActionPerformed</c>).
    /// </para>
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(ShipConfigBinding))]
    public sealed class PilotInputController : MonoBehaviour
    {
        // ================================================================
        // Internal — pointer-lock platform override
        // ================================================================

        /// <summary>
        /// Platform override for the pointer-lock tests: the editor has no pointer lock, so
        /// the capture-decision tree is asserted through <see
        /// cref="SyncCursorCaptureCore"/> with a forced platform. <c>null</c> ⇒ the real
        /// platform. Test-only; production never writes it.
        /// </summary>
        internal static bool? Internal_PointerLockPlatformOverrideForTests;

        // ================================================================
        // Serialized fields (Inspector-driven configuration)
        // ================================================================

        /// <summary>
        /// Asset declaring the Flight action map (Thrust/Strafe/Yaw/
        /// MouseYaw/Break + reserved actions). If not assigned, Awake loads
        /// <c>Resources/PlayerInputActions</c>; if that fails too, the
        /// controller logs an error and disables itself.
        /// </summary>
        [SerializeField]
        [Tooltip("Asset с действиями полёта (Thrust/Strafe/Yaw/MouseYaw/Break + reserved).")]
        private InputActionAsset inputActions;

        /// <summary>True when Awake uses an InputActionAsset instance it owns.</summary>
        private bool ownsInputActionsInstance;

        /// <summary>
        /// Optional reference to <see cref="NetworkBootstrap"/> for FA toggle + emit gating.
        /// If null, Awake attempts <c>FindFirstObjectByType&lt;NetworkBootstrap&gt;()</c>;
        /// if that fails too, the controller stays inert for emit.
        /// </summary>
        [SerializeField]
        [Tooltip("Опциональная ссылка на NetworkBootstrap. Если присвоена — контроллер уважает NetworkConfig toggle'ы (useServerAuthority/enableLocalPrediction). Если null — Awake попытается найти NetworkBootstrap в сцене; без него intent-emit не выполняется.")]
        private NetworkBootstrap networkBootstrap;

        [SerializeField]
        [Tooltip("Опционально: VisualPivotSmoother на этом корабле. Если присвоен — Awake() подключит к нему PredictionEngine через SetPredictionEngine. Если null — попытаемся найти через GetComponentInChildren.")]
        private VisualPivotSmoother visualPivotSmoother;

        [SerializeField]
        [Tooltip("Verbose periodic diagnostics (Debug.Log per emitted input tick). Включать только при отладке управления — Console pressure на subjective FPS gate (PR-3 iter 11 M1).")]
        private bool verboseDiagnostics;

        /// <summary>
        /// Steering tuning — the attitude controller and steering wheel parameters.
        /// Null ⇒ the controller's defaults.
        /// </summary>
        [SerializeField]
        [Tooltip("Конфиг тюнинга управления: модель руления (fly-by-wire / rate-эталон) и её коэффициенты. Если не назначен — канонные дефолты замера.")]
        private FlightControlsConfig controlsConfig;

        [SerializeField]
        [Tooltip("Замер fly-by-wire: писать в консоль строку t, heading_deg, aim_deg, error_deg, omega_deg_s, yaw_input, edge каждый кадр. Только для развёртки коэффициентов — в обычном билде выключено.")]
        private bool logSteeringTelemetry;

        /// <summary>
        /// Flight input driver. By default a composite driver that bundles the
        /// Unity action reads and the touch hub sample.
        /// </summary>
        private IFlightInputDriver inputDriver;

        // ================================================================
        // Private state — actions + cached scalars
        // ================================================================

        /// <summary>ShipConfigBinding aggregator — read its config during Update.</summary>
        private ShipConfigBinding shipBinding;

        /// <summary>Native Unity prediction engine — advances per emitted input
        /// tick. Initialized on the first reconcile so the snapshot heading is
        /// the starting state. Public read accessor <c>Predictor</c> below.</summary>
        private PredictionEngine predictionEngine;

        /// <summary>Diagnostic exporter shipping telemetry per frame. Cached on Awake
        /// when the GameObject hosts the exporter component.</summary>
        private global::ALRALOR.Physics.Telemetry.SmoothnessTelemetryExporter telemetryExporter;

        /// <summary>Tick interval in seconds (30 Hz).</summary>
        private const float InputTickIntervalS = 1f / 30f;

        /// <summary>
        /// Long-stall recovery cap. <see cref="AdvanceInputAccumulator"/> collapses a
        /// <c>deltaTime</c> &gt; 2 s to a single tick (one PlayerInputProto emit), so an
        /// alt-tab, debugger pause or GC freeze does not flood the wire.
        /// </summary>
        private const float MaxAccumulatorSec = 2f;

        /// <summary>
        /// Accumulator for partial seconds between Update frames. <see cref="AdvanceInputAccumulator"/>
        /// drains full <see cref="InputTickIntervalS"/> intervals per frame.
        /// </summary>
        private float inputAccumulator;

        /// <summary>Latest raw scalar copies (since per-frame ticks
        /// emit possibly multiple times per Update, cache the last
        /// snapshot so each emitted frame uses up-to-date state).</summary>
        private float lastRawThrust;
        private float lastRawStrafeX;
        private float lastRawStrafeY;
        private float lastRawYaw;

        /// <summary>Held torque wheel — held-key fills, keeps its value, releases on key-up.</summary>
        private readonly ALRALOR.Input.SteeringWheelModel steeringWheel =
            new ALRALOR.Input.SteeringWheelModel();
        private readonly ALRALOR.Input.YawSourceArbiter yawArbiter =
            new ALRALOR.Input.YawSourceArbiter();
        private readonly ALRALOR.Input.FaConfirmationTracker faTracker =
            new ALRALOR.Input.FaConfirmationTracker();
        private readonly YawLockRegistry yawLocks = new YawLockRegistry();
        private readonly ALRALOR.Input.AttitudeController attitudeController =
            new ALRALOR.Input.AttitudeController();
        private readonly ALRALOR.Input.VirtualCursor virtualCursor = new ALRALOR.Input.VirtualCursor();
        private ALRALOR.Input.FaDisplayState lastFaDisplay =
            ALRALOR.Input.FaDisplayState.Pending;
        private bool faDisplayPublished;
        /// <summary>The cached prior-frame Q/E state — the true→false Q/E edge releases
        /// the steering wheel to its spring exactly once.</summary>
        private bool qeHeldLastFrame;
        /// <summary>Touch yaw-channel true→false edge latch: resets the wheel exactly
        /// once on pad release.</summary>
        private bool touchYawHeldLastFrame;
        /// <summary>Latest touch brake-channel state.</summary>
        private bool touchBrakeHeld;
        private bool touchModeActive;
        /// <summary>How the controller steered on the last ReadPilotInput tick.</summary>
        private ALRALOR.Shared.Physics.YawCommandKind lastYawKind = ALRALOR.Shared.Physics.YawCommandKind.TorqueFraction;
        private float lastAimYawRad;
        private bool lastMouseYawActive;
        private AttitudeControllerSample lastSteeringSample;
        private SteeringContext lastSteeringContext;
        private bool cursorModeHeld;
        private bool swallowFirstMouseDelta;
        private bool mouseSteeringSuppressedByCapture;
        private bool orbitChordWasHeld;
        private LocationState? locationOverrideForTests;
        private bool resumeAimResyncPending;
        private bool captureWasEngaged;
        private bool virtualCursorWasActive;
        private bool relockAfterCursorModeDue;
        private int _yawBlockedFrames;
        private bool testStunOverride;
        private bool hasPublishedStun;
        private bool lastPublishedStun;
        private bool lastPublishedStunValidity;
        private bool currentFlightAssist = true;

        private InputAction thrustAction;
        private InputAction strafeAction;
        private InputAction yawAction;
        private InputAction mouseYawAction;
        private InputAction breakAction;
        private InputAction toggleFaAction;
        private InputAction toggleCameraAction;
        private InputAction pauseAction;
        private InputAction tabAction;
        private InputAction targetLockAction;
        private InputAction hailAction;
        private InputAction mapAction;
        private InputAction contractsAction;
        private InputAction contextAction;

        private ShipBodyResponse bodyResponse;
        private ShipBodyResponseSelection responseSelectionOverride;
        private long responseModeRevision;
        private PredictionEngine responseEngine;
        private (string, ulong, string, uint?, string, int, int, (uint?, string, uint?))? responseContext;
        private ALRALOR.Network.Session.PlayerSessionStore responseSession;
        private bool responseDockLocked;

        private int f2ScheduleRevision = -1;
        private bool f2ContextInEngine;

        /// <summary>Render frame clock (delta time + now in ms).</summary>
        internal RenderFrameClock FrameClock { get; set; } = RenderFrameClock.UnityClock;

        /// <summary>Clock feeding the body-response filter.</summary>
        internal Func<double> BodyResponseClock { get; set; } =
            () => Time.realtimeSinceStartupAsDouble;

        /// <summary>
        /// Per-frame steering context the controller feeds the attitude path:
        /// the predicted ship heading, its rotation bound, and the render
        /// camera's yaw + horizontal half-FOV.
        /// </summary>
        internal readonly struct SteeringContext
        {
            public readonly float HeadingRad;               // predicted ship heading, plane (rad)
            public readonly float AngularVelocityRadPerSec; // predicted ω (rad/s, signed)
            public readonly float CameraYawRad;             // render camera yaw, plane (rad)
            public readonly float HalfFovRad;               // horizontal half-FOV (rad)
            public readonly bool HasState;                  // false until the predictor is seeded
            public readonly float MaxAngularSpeedRadPerSec; // ship yaw-rate ceiling (rad/s)
            public readonly bool CameraGeometryValid;       // camera aspect/FOV/forward are finite
            public SteeringContext(
                bool hasState,
                float headingRad,
                float angularVelocityRadPerSec,
                float cameraYawRad,
                float halfFovRad,
                float maxAngularSpeedRadPerSec,
                bool cameraGeometryValid = true)
            {
                HasState = hasState;
                HeadingRad = headingRad;
                AngularVelocityRadPerSec = angularVelocityRadPerSec;
                CameraYawRad = cameraYawRad;
                HalfFovRad = halfFovRad;
                MaxAngularSpeedRadPerSec = maxAngularSpeedRadPerSec;
                CameraGeometryValid = cameraGeometryValid;
            }
            public static SteeringContext None =>
                new SteeringContext(false, 0f, 0f, 0f, 0f, 0f);
        }

        /// <summary>Forwards FA toggles to the network bootstrap.</summary>
        private readonly struct BootstrapFlightAssistSink : IFlightAssistSink
        {
            private readonly NetworkBootstrap bootstrap;

            public BootstrapFlightAssistSink(NetworkBootstrap bootstrap)
            {
                this.bootstrap = bootstrap;
            }

            public void SetFlightAssist(bool faOn)
            {
                bootstrap?.SetFlightAssist(faOn);
            }
        }

        // ================================================================
        // Public surface
        // ================================================================

        /// <summary>Read-only access to the native prediction engine.</summary>
        public global::ALRALOR.Physics.Prediction.PredictionEngine Predictor => predictionEngine;

        public bool CurrentFlightAssist => currentFlightAssist;

        public event Action<bool> FlightAssistChanged;

        public event Action<bool> StunChanged;

        /// <summary>True while the brake is held (keyboard action or touch brake).</summary>
        public bool CurrentBreakActive =>
            (breakAction != null && breakAction.IsPressed()) || touchBrakeHeld;

        public ALRALOR.Input.FaDisplayState CurrentFaDisplay => faTracker.Display(IsStunned);

        public event Action<ALRALOR.Input.FaDisplayState> FaDisplayChanged;

        public bool TouchModeActive => touchModeActive;

        public ALRALOR.Shared.Physics.YawCommandKind CurrentYawKind => lastYawKind;

        public bool FlightControlsLocked => flightControlsLocked;

        /// <summary>True while the game menu, the launch sequence or the station screen owns input.</summary>
        public bool OverlayOwnsInput => gameMenuOpen || LaunchOwnsCursor || StationScreenShown;

        private bool StationScreenShown
        {
            get
            {
                LocationState location = locationOverrideForTests
                    ?? (networkBootstrap?.PlayerSession?.LocationState).GetValueOrDefault();
                return UiModeResolver.Resolve(location) == UiMode.Station;
            }
        }

        internal void Internal_SetLocationForTests(LocationState? location)
        {
            locationOverrideForTests = location;
        }

        public PilotIntentSnapshot CurrentIntent =>
            new PilotIntentSnapshot(lastRawThrust, lastRawStrafeX, lastRawStrafeY, lastRawYaw, currentFlightAssist);

        public float CurrentRawThrust => lastRawThrust;

        public bool HasValidStunState =>
            shipBinding == null || shipBinding.HasValidStunTime;

        public bool IsStunned =>
            testStunOverride ||
            (shipBinding != null && (!shipBinding.HasValidStunTime || shipBinding.StunTimeLeftS > 0f));

        /// <summary>Signed yaw activity (-1..1) for visuals: the raw torque command,
        /// or under rate-settle steering the predicted ω over its ceiling.</summary>
        public float VisualYawActivity
        {
            get
            {
                if (lastYawKind != ALRALOR.Shared.Physics.YawCommandKind.HeadingTarget)
                    return lastRawYaw;
                float omega = lastSteeringContext.AngularVelocityRadPerSec;
                float omegaMax = lastSteeringContext.MaxAngularSpeedRadPerSec;
                if (float.IsNaN(omega) || float.IsInfinity(omega) || !(omegaMax > 0f))
                    return 0f;
                return Mathf.Clamp(omega / omegaMax, -1f, 1f);
            }
        }

        internal bool Internal_IsFlightMapEnabledForTests =>
            inputActions != null && (inputActions.FindActionMap("Flight", throwIfNotFound: false)?.enabled ?? false);

        public static PilotInputController ActivePilot { get; private set; }

        public static event Action ActivePilotChanged;

        public InputActionAsset ResolvedInputActionsForSiblingComponents => inputActions;

        public event Action PauseRequested;

        public event Action ProjectsRequested;

        // ================================================================
        // Lifecycle
        // ================================================================

        private void Awake()
        {
            shipBinding = GetComponent<ShipConfigBinding>();
            // Touch flight: the driver publishes the device mode and the touch frames read below.
            if (GetComponent<TouchFlightDriver>() == null) gameObject.AddComponent<TouchFlightDriver>();
            if (networkBootstrap == null)
            {
                networkBootstrap = FindFirstObjectByType<NetworkBootstrap>();
            }
            if (inputActions == null)
            {
                inputActions = Resources.Load<InputActionAsset>("PlayerInputActions");
            }
            if (inputActions == null)
            {
                Debug.LogError(
                    "[PilotInputController] InputActionAsset не назначен в Inspector и не найден в Resources/PlayerInputActions. Компонент disabled.",
                    this);
                enabled = false;
                return;
            }

            // Own a private copy so enabling/disabling maps never touches the shared asset.
            inputActions = Instantiate(inputActions);
            ownsInputActionsInstance = true;

            var flight = inputActions.FindActionMap("Flight", throwIfNotFound: true);
            thrustAction = flight.FindAction("Thrust", throwIfNotFound: true);
            strafeAction = flight.FindAction("Strafe", throwIfNotFound: true);
            yawAction = flight.FindAction("Yaw", throwIfNotFound: true);
            mouseYawAction = flight.FindAction("MouseYaw", throwIfNotFound: false);
            // Without a separate MouseYaw action the old Yaw composite still carries the mouse,
            // so steering is disabled entirely until the asset is updated.
            InputAction keyboardYawAction = mouseYawAction != null ? yawAction : null;
            if (mouseYawAction == null)
            {
                Debug.LogWarning(
                    "[PilotInputController] Action 'MouseYaw' не найден: ассет до ревизии, composite Yaw ещё содержит мышь. Руление отключено целиком (ни мышь, ни Q/E) до обновления PlayerInputActions.",
                    this);
            }
            breakAction = flight.FindAction("Break", throwIfNotFound: true);

            ApplyControlsSettings();
            inputDriver = new ALRALOR.Input.CompositeFlightInputDriver(
                new UnityFlightInputDriver(thrustAction, strafeAction, breakAction, keyboardYawAction, mouseYawAction),
                TouchInputHub.Source);

            toggleFaAction = flight.FindAction("ToggleFA", throwIfNotFound: true);
            toggleCameraAction = flight.FindAction("ToggleCamera", throwIfNotFound: true);
            pauseAction = flight.FindAction("Pause", throwIfNotFound: true);
            tabAction = flight.FindAction("Tab", throwIfNotFound: true);
            targetLockAction = flight.FindAction("TargetLock", throwIfNotFound: true);
            hailAction = flight.FindAction("Hail", throwIfNotFound: true);
            mapAction = flight.FindAction("Map", throwIfNotFound: true);
            contractsAction = flight.FindAction("Contracts", throwIfNotFound: true);
            contextAction = flight.FindAction("ContextAction", throwIfNotFound: true);

            toggleFaAction.performed += OnToggleFaPerformed;
            toggleCameraAction.performed += OnToggleCameraReserved;
            pauseAction.performed += OnPauseReserved;
            tabAction.performed += OnTabReserved;
            targetLockAction.performed += OnTargetLockReserved;
            hailAction.performed += OnHailReserved;
            mapAction.performed += OnMapReserved;
            contractsAction.performed += OnContractsReserved;
            contextAction.performed += OnContextActionReserved;

            // The engine exists only under explicit server authority; otherwise Predictor stays
            // null for the component's whole life.
            if (ShouldCreatePredictionEngine(networkBootstrap?.Config?.UseServerAuthority))
            {
                predictionEngine = CreatePredictionEngine(shipBinding);
                predictionEngine.OnReconcile += OnPredictionReconcileEvent;
                if (visualPivotSmoother == null)
                {
                    visualPivotSmoother = GetComponentInChildren<VisualPivotSmoother>();
                }
                visualPivotSmoother?.SetPredictionEngine(predictionEngine);
                telemetryExporter = GetComponent<global::ALRALOR.Physics.Telemetry.SmoothnessTelemetryExporter>();
                if (telemetryExporter != null)
                {
                    telemetryExporter.Bind(predictionEngine);
                }
            }

            if (networkBootstrap != null)
            {
                // The network subscriptions are made in Awake and removed in OnDestroy, so they
                // persist while the component is disabled.
                networkBootstrap.LocalSnapshotForReconcile += OnLocalSnapshotForReconcile;
                networkBootstrap.LocalStunStateChanged += PublishStunIfChanged;
                networkBootstrap.LocalFlightAssistSnapshot += OnFlightAssistSnapshot;
            }
        }

        private void OnEnable()
        {
            if (inputActions != null)
            {
                var flight = inputActions.FindActionMap("Flight", throwIfNotFound: true);
                // Re-enabling while the menu is open keeps the Flight map disabled.
                if (gameMenuOpen) flight.Disable();
                else flight.Enable();
            }
            ActivePilot = this;
            ActivePilotChanged?.Invoke();
            if (networkBootstrap != null)
            {
                networkBootstrap.SessionReset += OnSessionReset;
                networkBootstrap.SectorChanged += OnSectorChanged;
                if (predictionEngine?.CapturesFlightAcceleration == true)
                    BindBodyResponseSession(networkBootstrap.PlayerSession);
            }
            SyncCursorCapture();
        }

        /// <summary>
        /// The acting steering context for this frame: the native prediction's latest
        /// result. None before the predictor is seeded.
        /// The camera is the shared render camera (<c>Camera.main</c>).
        /// </summary>
        private SteeringContext ResolveSteeringContext()
        {
            if (predictionEngine == null || !predictionEngine.IsInitialized)
                return SteeringContext.None;

            var state = predictionEngine.GetAuthoritativePredictedState();
            float heading = state.Rotation;
            float omega = state.AngularVelocity;
            // The ship's own yaw-rate ceiling from its config.
            float omegaMax = shipBinding.YawOmegaMaxRadPerSec;

            // Camera yaw/FOV are the render camera's current values. The horizontal
            // half-angle is derived from the vertical FOV and the aspect.
            Camera cam = Camera.main;
            if (cam == null)
            {
                // No render camera: the camera yaw follows the ship heading.
                return new SteeringContext(true, heading, omega, heading, 0f, omegaMax);
            }
            Vector3 forward = cam.transform.forward;
            bool geomFinite = CoursePointerMath.IsCameraGeometryFinite(
                cam.aspect, cam.fieldOfView, forward.x, forward.y, forward.z);
            // A non-positive camera aspect falls back to the screen ratio, and to 1 with no screen
            // height.
            float aspect = cam.aspect > 0f ? cam.aspect : (Screen.height > 0 ? (float)Screen.width / Screen.height : 1f);
            // The horizontal half-FOV is derived from the vertical one. For example, 60° vertical
            // at 16:9 gives about 44.6°.
            float halfFov = Mathf.Atan(Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad) * aspect);
            Vector2 fwd = PlaneMapping.WorldPositionToPlane(forward);
            // A camera looking straight along the plane normal has no planar forward, so its yaw
            // falls back to the ship heading.
            float cameraYaw = fwd.sqrMagnitude > 1e-8f ? Mathf.Atan2(fwd.y, fwd.x) : heading;
            return new SteeringContext(true, heading, omega, cameraYaw, halfFov, omegaMax, geomFinite);
        }

        /// <summary>
        /// Aggregate action state into local intent scalars
        /// WITHOUT emitting. Testable in isolation — caller seeds then
        /// asserts on the cached fields.
        /// </summary>
        internal void ReadPilotInput(FlightInputSample sample, float dt)
        {
            var steering = ResolveSteeringContext();
            ReadPilotInput(sample, dt, in steering);
        }

        /// <summary>
        /// Core of the input read: thrust/strafe/brake scalars, then the yaw source
        /// (keyboard wheel, touch pad or mouse aim) and the resulting yaw command.
        /// No-op while the game menu is open; the Alt cursor mode neutralizes intent.
        /// </summary>
        internal void ReadPilotInput(FlightInputSample sample, float dt, in SteeringContext steering)
        {
            if (gameMenuOpen)
                return;

            // While Alt is held, intent is zeroed every frame but the steering context is still
            // recorded, so the HUD and the exit resync see the current heading.
            if (cursorModeHeld)
            {
                lastSteeringContext = steering;
                NeutralizeCursorMotion();
                return;
            }

            // Returning from the cursor mode or the menu re-anchors the aim on the current heading.
            if (resumeAimResyncPending && steering.HasState)
            {
                attitudeController.SnapToHeading(steering.HeadingRad);
                lastAimYawRad = attitudeController.AimYawRad;
                resumeAimResyncPending = false;
            }

            // The first mouse delta after a capture is the OS pointer warp, not steering.
            var (mouseDeltaX, stillSwallowing) =
                CursorCapturePolicy.FilterFirstMouseDelta(sample.MouseDeltaXPx, swallowFirstMouseDelta);
            swallowFirstMouseDelta = stillSwallowing;
            // The sample is rebuilt with the filtered mouse delta so every later branch sees the
            // swallowed value.
            sample = new FlightInputSample(
                sample.Thrust, sample.StrafeX, sample.Brake, mouseDeltaX,
                sample.KeyboardYawAxis, sample.TouchYawFraction, sample.TouchYawHeld, sample.TouchBrake);

            lastRawThrust = sample.Thrust;
            lastRawStrafeX = sample.StrafeX;
            // Brake maps to strafe-Y -1; with no brake it is 0. There is no positive value.
            lastRawStrafeY = sample.Brake ? -1f : 0f;

            bool stunned = IsStunned;
            bool yawBlocked = flightControlsLocked || yawLocks.YawFullyLocked || stunned;
            if (yawBlocked)
            {
                _yawBlockedFrames++;
                // The yaw-block log fires on the first blocked frame and then every 120 frames, to
                // keep the console quiet.
                if (_yawBlockedFrames == 1 || _yawBlockedFrames % 120 == 0)
                {
                    Debug.Log(
                        $"[PilotInputController] yaw заблокирован: flightLock={flightControlsLocked} " +
                        $"fullLock={yawLocks.YawFullyLocked} stun={stunned} " +
                        $"count={_yawBlockedFrames} frame={Time.frameCount}");
                }
            }
            else
            {
                _yawBlockedFrames = 0;
            }

            float keyboardYaw = yawBlocked ? 0f : sample.KeyboardYawAxis;
            // Mouse delta is dropped for yaw blocks, mouse suppression, a capture that is wanted
            // but not engaged, and synthetic touch mouse.
            float mouseDelta = yawBlocked || yawLocks.MouseSuppressed || mouseSteeringSuppressedByCapture ||
                               TouchInputHub.SyntheticMouseActive
                ? 0f
                : sample.MouseDeltaXPx;
            // A non-finite touch fraction counts as not held, so it can neither own yaw nor reach
            // the wheel.
            bool touchYawHeld = !yawBlocked && sample.TouchYawHeld &&
                                !float.IsNaN(sample.TouchYawFraction) &&
                                !float.IsInfinity(sample.TouchYawFraction);
            touchBrakeHeld = sample.TouchBrake;
            lastSteeringContext = steering;

            var yawOwner = yawArbiter.Step(keyboardYaw != 0f, touchYawHeld);
            bool keyboardOwnsYaw = yawOwner == ALRALOR.Input.YawOwner.Keyboard;
            bool touchOwnsYaw = yawOwner == ALRALOR.Input.YawOwner.Touch;
            if (touchOwnsYaw)
                steeringWheel.ApplyTouchYaw(sample.TouchYawFraction);
            else if (keyboardOwnsYaw)
                steeringWheel.ApplyKeyboardYaw(keyboardYaw, dt);

            // Releasing touch resets the wheel at once, while releasing Q/E lets it spring back.
            // Each fires only on its true-to-false edge, and not while the keyboard (or touch)
            // still owns yaw.
            if (touchYawHeldLastFrame && !touchYawHeld && !keyboardOwnsYaw)
                steeringWheel.ResetImmediate();
            else if (qeHeldLastFrame && !keyboardOwnsYaw && !touchOwnsYaw)
                steeringWheel.ReleaseToSpring(SteeringSource.Keyboard);
            qeHeldLastFrame = keyboardOwnsYaw;
            touchYawHeldLastFrame = touchYawHeld;

            // A block springs the wheel back before Tick, so it decays instead of holding its last
            // deflection.
            if (yawBlocked)
                steeringWheel.ReleaseToSpring();
            steeringWheel.Tick(dt);

            float yawCommand = 0f;
            var yawKind = ALRALOR.Shared.Physics.YawCommandKind.TorqueFraction;
            lastMouseYawActive = false;
            if (yawBlocked)
            {
                if (steering.HasState)
                    attitudeController.SnapToHeading(steering.HeadingRad);
                yawCommand = 0f;
            }
            else if (keyboardOwnsYaw || touchOwnsYaw || yawLocks.MouseSuppressed ||
                     mouseSteeringSuppressedByCapture ||
                     (steeringWheel.Value != 0f && mouseDelta == 0f))
            {
                // Held torque from the wheel; the aim follows the nose.
                if (steering.HasState)
                    attitudeController.SnapToHeading(steering.HeadingRad);
                yawCommand = steeringWheel.Value;
            }
            else if (!steering.HasState)
            {
                yawCommand = 0f;
            }
            else
            {
                // Mouse aim: the attitude controller settles the ship onto the aim heading.
                if (steeringWheel.Value != 0f)
                    steeringWheel.ResetImmediate();
                lastAimYawRad = attitudeController.Step(
                    mouseDelta, steering.HeadingRad, steering.CameraYawRad,
                    steering.HalfFovRad, steering.MaxAngularSpeedRadPerSec, dt);
                yawKind = ALRALOR.Shared.Physics.YawCommandKind.HeadingTarget;
                lastMouseYawActive = mouseDelta != 0f &&
                                     attitudeController.Params.MouseYawRadPerPx != 0f &&
                                     attitudeController.Params.MouseSensitivityX != 0f;
            }

            if (steering.HasState)
            {
                lastSteeringSample = attitudeController.Sample(
                    steering.HeadingRad,
                    steering.AngularVelocityRadPerSec,
                    yawKind == ALRALOR.Shared.Physics.YawCommandKind.HeadingTarget ? lastAimYawRad : yawCommand);
            }
            lastYawKind = yawKind;
            lastRawYaw = yawCommand;
            (lastRawThrust, lastRawStrafeX, lastRawYaw, lastRawStrafeY) = ApplyFlightLock(
                flightControlsLocked, lastRawThrust, lastRawStrafeX, lastRawYaw, lastRawStrafeY);
        }

        /// <summary>Steering measurement line per frame (CSV: t, heading, aim, error, ω,
        /// yaw input, edge) when <c>logSteeringTelemetry</c> is on.</summary>
        private void LogSteeringTelemetry()
        {
            if (!logSteeringTelemetry || !lastSteeringContext.HasState)
                return;

            Debug.Log(
                "[Steering] " +
                $"{Time.time:F3}," +
                $"{lastSteeringContext.HeadingRad * Mathf.Rad2Deg:F2}," +
                $"{lastSteeringSample.AimYawRad * Mathf.Rad2Deg:F2}," +
                $"{lastSteeringSample.ErrorRad * Mathf.Rad2Deg:F2}," +
                $"{lastSteeringSample.AngularVelocityRadPerSec * Mathf.Rad2Deg:F2}," +
                $"{lastSteeringSample.YawInput:F3}," +
                $"{(lastSteeringSample.EdgeActive ? 1 : 0)}");
        }

        /// <summary>
        /// The game menu's latch: while the menu is open the Flight ActionMap
        /// is disabled and ReadPilotInput short-circuits.
        /// </summary>
        private bool gameMenuOpen;

        /// <summary>Launch-owned hardware pointer: while a launch is in progress the
        /// cursor is released like an open menu.</summary>
        private static bool LaunchOwnsCursor =>
            GameLaunchCoordinator.ResolveOwner()?.IsLaunchInProgress == true;

        /// <summary>Drive the cursor-capture state machine from the CURRENT controller state.
        /// Called every frame so capture is re-asserted after a focus steal; writes happen
        /// only when the decision changes the effective lock state.</summary>
        private void SyncCursorCapture()
        {
            SyncCursorCaptureCore(
                isActiveAndEnabled,
                Cursor.lockState == CursorLockMode.Locked,
                GameFieldClickedThisFrame() && !TouchInputHub.MouseActionsBlocked);
        }

        /// <summary>A player click on the game field this frame.</summary>
        private static bool GameFieldClickedThisFrame()
        {
            var mouse = Mouse.current;
            return mouse != null && (mouse.leftButton.wasPressedThisFrame ||
                                     mouse.rightButton.wasPressedThisFrame ||
                                     mouse.middleButton.wasPressedThisFrame);
        }

        /// <summary>Seam for the capture-decision tests — the same body the per-frame call runs,
        /// driven with a forced <see cref="Internal_PointerLockPlatformOverrideForTests"/>.</summary>
        internal void SyncCursorCaptureCore(bool controllerActive, bool engagedNow, bool playerClickedGameField)
        {
            bool overlay = gameMenuOpen || LaunchOwnsCursor;
            bool wanted = CursorCapturePolicy.ShouldCapture(
                PlatformSupportsPointerLock, controllerActive,
                flightControlsLocked, cursorModeHeld, yawLocks.YawFullyLocked, overlay, touchModeActive);
            Internal_LastCaptureWantedForTests = wanted;

            // Losing capture that was engaged counts as focus loss and clears the steering state.
            var (lostCapture, engaged) =
                CursorCapturePolicy.StepCaptureTracking(captureWasEngaged, wanted, engagedNow);
            if (lostCapture) HandleFocusLoss();
            // A fresh engage arms the swallow for the OS pointer warp that follows.
            if (engagedNow && !captureWasEngaged) swallowFirstMouseDelta = true;

            // The deferred relock is consumed after one reacquire attempt, and cancelled
            // once capture is no longer wanted or already engaged.
            bool relockDue = relockAfterCursorModeDue && wanted && !engagedNow;
            if (!wanted || engagedNow)
                relockAfterCursorModeDue = false;

            switch (CursorCapturePolicy.ResolveLockWrite(wanted, engagedNow, playerClickedGameField, relockDue))
            {
                case CursorLockWrite.Request:
                    Cursor.lockState = CursorLockMode.Locked;
                    Internal_CaptureRequestCountForTests++;
                    relockAfterCursorModeDue = false;
                    break;
                case CursorLockWrite.Release:
                    Cursor.lockState = CursorLockMode.None;
                    break;
            }

            Cursor.visible = CursorCapturePolicy.SystemCursorVisible(
                PlatformSupportsPointerLock, controllerActive,
                flightControlsLocked, cursorModeHeld, yawLocks.YawFullyLocked,
                engagedNow, overlay);
            mouseSteeringSuppressedByCapture = CursorCapturePolicy.MouseSteeringSuppressed(
                PlatformSupportsPointerLock, wanted, engagedNow);
            // The engaged state is stored last so the next frame's lost and fresh edges compare
            // against this frame's result.
            captureWasEngaged = engaged;
        }

        internal bool Internal_LastCaptureWantedForTests { get; private set; }
        internal int Internal_CaptureRequestCountForTests { get; private set; }

        private void OnDisable()
        {
            HandleDisable();
        }

        internal void HandleDisable()
        {
            if (inputActions != null)
            {
                var flight = inputActions.FindActionMap("Flight", throwIfNotFound: true);
                flight.Disable();
            }
            if (ActivePilot == this)
            {
                ActivePilot = null;
                ActivePilotChanged?.Invoke();
            }
            if (networkBootstrap != null)
            {
                networkBootstrap.SessionReset -= OnSessionReset;
                networkBootstrap.SectorChanged -= OnSectorChanged;
            }
            BindBodyResponseSession(null);
            ReleaseYawLock(YawLockOwner.CursorMode);
            cursorModeHeld = false;
            if (virtualCursorWasActive)
            {
                virtualCursorWasActive = false;
                PublishCursorPointer(false);
            }
            ReleaseYawLock(YawLockOwner.CameraOrbit);
            orbitChordWasHeld = false;
            ReleaseYawLock(YawLockOwner.TouchMode);
            touchModeActive = false;
            steeringWheel.ResetImmediate();
            qeHeldLastFrame = false;
            ResetTouchYawState();
            // Hand the pointer back — a disabled controller must never leave the game
            // holding the cursor (menus, next system, Play Mode exit).
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            captureWasEngaged = false;
            mouseSteeringSuppressedByCapture = false;
            virtualCursorWasActive = false;
        }

        private void OnDestroy()
        {
            if (toggleFaAction != null)
            {
                toggleFaAction.performed -= OnToggleFaPerformed;
            }
            if (toggleCameraAction != null)
            {
                toggleCameraAction.performed -= OnToggleCameraReserved;
            }
            if (pauseAction != null)
            {
                pauseAction.performed -= OnPauseReserved;
            }
            if (tabAction != null)
            {
                tabAction.performed -= OnTabReserved;
            }
            if (targetLockAction != null)
            {
                targetLockAction.performed -= OnTargetLockReserved;
            }
            if (hailAction != null)
            {
                hailAction.performed -= OnHailReserved;
            }
            if (mapAction != null)
            {
                mapAction.performed -= OnMapReserved;
            }
            if (contractsAction != null)
            {
                contractsAction.performed -= OnContractsReserved;
            }
            if (contextAction != null)
            {
                contextAction.performed -= OnContextActionReserved;
            }

            if (networkBootstrap != null)
            {
                networkBootstrap.LocalSnapshotForReconcile -= OnLocalSnapshotForReconcile;
                networkBootstrap.LocalStunStateChanged -= PublishStunIfChanged;
                networkBootstrap.LocalFlightAssistSnapshot -= OnFlightAssistSnapshot;
            }

            if (predictionEngine != null)
            {
                predictionEngine.OnReconcile -= OnPredictionReconcileEvent;
            }

            if (ownsInputActionsInstance && inputActions != null)
            {
                // Destroy is used in play mode and DestroyImmediate in edit mode, since deferred
                // destruction does not run outside play mode.
                if (Application.isPlaying)
                    Destroy(inputActions);
                else
                    DestroyImmediate(inputActions);
                ownsInputActionsInstance = false;
            }
        }

        private void Update()
        {
            if (thrustAction == null)
            {
                // Awake bailed out early (no inputActions). Inert.
                return;
            }

            // networkBootstrap was resolved in Awake (assigned ref or
            // FindFirstObjectByType fallback). If still null the
            // emit path has no transport to write to: remain inert.
            if (networkBootstrap == null)
            {
                return;
            }

            var networkConfig = networkBootstrap.Config;
            if (networkConfig == null)
            {
                return;
            }

            // Lock tokens are updated before the capture sync, so capture is decided from this
            // frame's Alt, orbit and touch state.
            UpdateYawLockGlue();
            SyncCursorCapture();

            // When server authority or local prediction is off, the controller still runs the lock
            // and cursor glue but never reads intent or emits.
            if (!networkConfig.UseServerAuthority || !networkConfig.EnableLocalPrediction)
            {
                return;
            }

            // The freeze is computed before the readiness early-return, so the engine is frozen
            // even on frames that do not emit.
            var frozen = UpdatePredictionFreeze(
                networkBootstrap.IsEnvironmentReady, networkBootstrap.PlayerSession);

            // Bootstrap environment not ready: drop intent locally and
            // do not emit. Reset accumulator so the first ready frame
            // does not flush a backlog of stale ticks.
            if (!networkBootstrap.IsEnvironmentReady)
            {
                inputAccumulator = 0f;
                return;
            }

            var frame = FrameClock.Current;
            // Intent is read once per frame. Every tick emitted in this frame reuses these cached
            // scalars, so several ticks in one frame carry the same intent.
            ReadPilotInput(inputDriver.Read(), frame.DeltaTime);
            LogSteeringTelemetry();

            // Emit gate: need a transport and a resolved local client id.
            var transport = networkBootstrap.Transport;
            if (transport == null) return;
            var resolver = networkBootstrap.Resolver;
            if (resolver == null) return;
            // No emit happens without a resolved client id, and the accumulator is not advanced
            // here, so it resumes from its old remainder once the id appears.
            uint? localId = resolver.LocalClientId;
            if (localId == null) return;

            // Long-stall recovery: a frame longer than MaxAccumulatorSec
            // (alt-tab, heavy GC pause, debugger break) flushes only ONE tick.
            if (frame.DeltaTime > MaxAccumulatorSec)
            {
                Debug.LogWarning(
                    $"[PilotInputController] Iter 6 long-stall recovery: " +
                    $"frame={frame.DeltaTime:F3}s exceeded {MaxAccumulatorSec:F1}s cap " +
                    $"(deltaTime={frame.DeltaTime:F3}s). Возможен alt-tab, GC " +
                    $"pause или debugger break. Reset к одному tick'у.");
            }

            // Advance the accumulator and emit one wire frame per completed
            // 30 Hz interval; each tick gets its own render segment start,
            // backed off from the last tick boundary of this frame.
            inputAccumulator = AdvanceInputAccumulator(
                frame.DeltaTime,
                InputTickIntervalS,
                out var emitTickCount,
                inputAccumulator);
            double nowMs = frame.NowMs;
            // The boundary must come from the remainder that AdvanceInputAccumulator just
            // returned, not from the value before it; otherwise the segment starts would be off by
            // a whole frame.
            double lastTickBoundaryMs = ComputeLastTickBoundaryMs(nowMs, inputAccumulator);
            for (var i = 0; i < emitTickCount; i++)
            {
                var thisTickSegmentStart = ComputeRenderSegmentStartMs(
                    lastTickBoundaryMs, i, emitTickCount, InputTickIntervalS);
                EmitInputTick(
                    transport,
                    networkBootstrap.Telemetry,
                    clientId: localId.Value,
                    renderSegmentStartMs: thisTickSegmentStart,
                    frozen: frozen);
            }

            // Wired AFTER the emit loop so the prediction observations of this
            // frame land in the same flush pass.
            telemetryExporter?.CaptureFrame(nowMs);
        }

        /// <summary>Aim cursor screen position: the aim heading projected onto the screen
        /// X axis relative to the camera yaw (clamped to the half-FOV); Y is the screen
        /// middle. Screen centre while the aim is inactive.</summary>
        public Vector2 AimScreenPosition
        {
            get
            {
                float midX = Screen.width * 0.5f;
                float midY = Screen.height * 0.5f;
                float halfFov = lastSteeringContext.HalfFovRad;
                // The aim pointer is centred when the aim is inactive or there is no FOV, for
                // example with no render camera.
                if (!AimActive || halfFov <= 0f)
                    return new Vector2(midX, midY);
                float deltaRad = Mathf.DeltaAngle(
                        lastSteeringContext.CameraYawRad * Mathf.Rad2Deg,
                        attitudeController.AimYawRad * Mathf.Rad2Deg)
                    * Mathf.Deg2Rad;
                deltaRad = Mathf.Clamp(deltaRad, -halfFov, halfFov);
                // The projection is perspective-correct: tan of the offset over tan of the
                // half-FOV. For example, an offset equal to the half-FOV lands on the screen edge.
                float x = midX + Mathf.Tan(deltaRad) / Mathf.Tan(halfFov) * midX;
                return new Vector2(Mathf.Clamp(x, 0f, Screen.width), midY);
            }
        }

        /// <summary>HUD edge tint for mouse aim — true while the attitude controller
        /// reports the aim at its edge.</summary>
        public bool AimEdgeActive =>
            AimActive && attitudeController.EdgeActive;

        /// <summary>Aim mode is active whenever the steering context is known and
        /// neither the yaw lock nor the flight-controls lock holds.</summary>
        public bool AimActive =>
            lastSteeringContext.HasState && !yawLocks.YawFullyLocked && !flightControlsLocked;

        private bool DesiredCourseSuppressedByMode =>
            yawLocks.IsHeldBy(YawLockOwner.CameraOrbit) ||
            IsStunned;

        /// <summary>True while the pilot is manually orbiting the camera
        /// (middle mouse button or Shift).</summary>
        public bool ManualCameraLookActive => yawLocks.IsHeldBy(YawLockOwner.CameraOrbit);

        /// <summary>Plane-heading azimuth of the desired course (rad): the mouse aim
        /// heading under rate-settle steering, otherwise the heading the ship settles
        /// on when its turn stops.</summary>
        public bool TryGetDesiredCourseAzimuth(out float azimuthRad) =>
            TryResolveDesiredCourseAzimuth(out azimuthRad);

        /// <summary>Viewport pixels of the desired course; screen center when it cannot be resolved.</summary>
        public Vector2 DesiredCourseScreenPosition
        {
            get
            {
                if (!TryResolveDesiredCourse(out var pointer, out _, out _))
                    return new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
                return pointer;
            }
        }

        public bool DesiredCourseActive =>
            TryResolveDesiredCourse(out _, out _, out _);

        /// <summary>True while the desired-course pointer sits at the usable-FOV edge.</summary>
        public bool DesiredCourseEdgeActive =>
            TryResolveDesiredCourse(out _, out var atEdge, out _) && atEdge;

        /// <summary>0..1 proximity of the desired-course pointer to the usable-FOV edge.</summary>
        public float DesiredCourseEdgeFactor
        {
            get
            {
                TryResolveDesiredCourse(out _, out _, out var factor);
                return factor;
            }
        }

        /// <summary>Whether the desired-course marker should be shown: while the pilot
        /// steers (wheel or mouse), or while the course diverges from the ship's nose
        /// by more than <c>courseMatchDeadzoneDeg</c>.</summary>
        public bool DesiredCourseWant
        {
            get
            {
                if (!AimActive || DesiredCourseSuppressedByMode) return false;
                if (steeringWheel.Value != 0f || lastMouseYawActive)
                    return true;
                return TryResolveDesiredCourseAzimuth(out float heading) &&
                       CoursePointerMath.CourseDivergesFromNose(
                           heading, lastSteeringContext.HeadingRad, courseMatchDeadzoneDeg * Mathf.Deg2Rad);
            }
        }

        [SerializeField]
        [Tooltip("Транзиент шеврона (§6.1): при какой малой ошибке курс↔нос считать «совпал» и гасить метку, градусы. Больше — раньше гаснет; меньше — держится дольше.")]
        private float courseMatchDeadzoneDeg = 2f;

        private bool TryResolveDesiredCourseAzimuth(out float courseAzimuthRad)
        {
            courseAzimuthRad = 0f;
            if (!AimActive || DesiredCourseSuppressedByMode)
                return false;
            if (!lastSteeringContext.CameraGeometryValid)
                return false;

            if (lastYawKind == ALRALOR.Shared.Physics.YawCommandKind.HeadingTarget)
            {
                float aim = attitudeController.AimYawRad;
                if (float.IsNaN(aim) || float.IsInfinity(aim))
                    return false;
                courseAzimuthRad = aim;
                return true;
            }

            // Without a ship binding the stop time is 0, and the settle azimuth is based on that.
            float yawStopTimeS = shipBinding != null ? shipBinding.YawStopTimeS : 0f;
            float settle = CoursePointerMath.SettleAzimuthRad(
                lastSteeringContext.HeadingRad, lastSteeringContext.AngularVelocityRadPerSec, yawStopTimeS);
            if (float.IsNaN(settle) || float.IsInfinity(settle))
                return false;
            courseAzimuthRad = settle;
            return true;
        }

        private bool TryResolveDesiredCourse(
            out Vector2 screenPos,
            out bool atEdge,
            out float edgeFactor)
        {
            float midX = Screen.width * 0.5f;
            float midY = Screen.height * 0.5f;
            screenPos = new Vector2(midX, midY);
            atEdge = false;
            edgeFactor = 0f;
            if (!AimActive || DesiredCourseSuppressedByMode)
                return false;

            var geometry = lastSteeringContext;
            if (!geometry.CameraGeometryValid)
                return false;

            if (lastYawKind == ALRALOR.Shared.Physics.YawCommandKind.HeadingTarget)
            {
                // Mouse steering: the course pointer is the aim cursor.
                var pointer = AimScreenPosition;
                if (float.IsNaN(pointer.x) || float.IsInfinity(pointer.x) ||
                    float.IsNaN(pointer.y) || float.IsInfinity(pointer.y))
                    return false;
                screenPos = pointer;
                atEdge = AimEdgeActive;
                edgeFactor = MouseEdgeFactor();
                return true;
            }

            float yawStopTimeS = shipBinding != null ? shipBinding.YawStopTimeS : 0f;
            float courseAzimuthRad = CoursePointerMath.SettleAzimuthRad(
                geometry.HeadingRad, geometry.AngularVelocityRadPerSec, yawStopTimeS);
            var projection = CoursePointerMath.ProjectAzimuthToScreenX(
                courseAzimuthRad, geometry.CameraYawRad, geometry.HalfFovRad,
                Screen.width * 0.5f,
                0.9f);
            if (!projection.Valid)
                return false;
            screenPos = new Vector2(projection.ScreenX, midY);
            atEdge = projection.AtEdge;
            edgeFactor = projection.EdgeFactor;
            return true;
        }

        /// <summary>HUD-only mouse edge factor (0..1): the aim offset from the camera yaw
        /// relative to 90% of the half-FOV.</summary>
        private float MouseEdgeFactor()
        {
            float halfFov = lastSteeringContext.HalfFovRad;
            if (!(halfFov > 0f))
                return 0f;

            float deltaRad = Mathf.DeltaAngle(
                    lastSteeringContext.CameraYawRad * Mathf.Rad2Deg,
                    attitudeController.AimYawRad * Mathf.Rad2Deg)
                * Mathf.Deg2Rad;
            // The HUD edge uses 90% of the half-FOV as the usable span. For example, with a 30°
            // half-FOV, an offset of 27° gives a factor of 1.
            float usable = halfFov * 0.9f;
            if (!(usable > 0f) || float.IsNaN(deltaRad) || float.IsInfinity(deltaRad))
                return 0f;
            return Mathf.Clamp01(Mathf.Abs(deltaRad) / usable);
        }

        /// <summary>Per-frame device glue for the yaw-lock tokens: touch mode, the Alt
        /// free-cursor mode, the camera-orbit chord (middle mouse button or left Shift)
        /// and the virtual cursor.</summary>
        private void UpdateYawLockGlue()
        {
            UpdateTouchModeToken(TouchInputHub.DeviceMode == InputDeviceMode.Touch);

            bool mousingAllowed = !TouchInputHub.MouseActionsBlocked;
            UpdateCursorModeToken(
                Keyboard.current != null && Keyboard.current.leftAltKey.isPressed);

            // Orbit-camera-look chord: middle mouse button (only while mouse actions
            // are allowed) or left Shift.
            bool orbitHeld =
                (mousingAllowed && Mouse.current != null && Mouse.current.middleButton.isPressed) ||
                (Keyboard.current != null && Keyboard.current.leftShiftKey.isPressed);
            UpdateCameraOrbitToken(orbitHeld);

            var virtualCursorWanted = CursorCapturePolicy.VirtualCursorWanted(
                cursorModeHeld, yawLocks.YawFullyLocked, flightControlsLocked);
            Vector2 pointerPos = mousingAllowed && Mouse.current != null
                ? Mouse.current.position.ReadValue()
                : new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
            UpdateVirtualCursor(
                virtualCursorWanted, pointerPos.x, pointerPos.y,
                Screen.width, Screen.height);
        }

        /// <summary>Virtual cursor: on an activity change it is re-centred and the mode is
        /// published; while active it follows the pointer position directly.</summary>
        internal void UpdateVirtualCursor(
            bool active, float pointerX, float pointerY, float viewportW, float viewportH)
        {
            // The cursor re-centres only on an activity edge; while active it snaps straight to
            // the pointer position.
            if (active != virtualCursorWasActive)
            {
                virtualCursorWasActive = active;
                virtualCursor.ResetToCenter(viewportW, viewportH);
                PublishCursorPointer(active);
            }
            if (active)
                virtualCursor.SnapTo(pointerX, pointerY);
        }

        /// <summary>Publish the cursor mode to the touch hub — only from the active pilot
        /// (or when none is active), so another controller cannot clobber it.</summary>
        private void PublishCursorPointer(bool active)
        {
            // Publishes only when this is the active pilot or none is active, so an inactive
            // controller does not overwrite the hub.
            if (ActivePilot == null || ActivePilot == this)
                TouchInputHub.PublishCursorPointer(active);
        }

        /// <summary>The virtual cursor's screen position (bottom-left origin) and whether
        /// it is being driven.</summary>
        public Vector2 VirtualCursorScreenPosition => new Vector2(virtualCursor.X, virtualCursor.Y);
        public bool VirtualCursorActive => virtualCursorWasActive;

        /// <summary>True while mouse steering is suppressed because the wanted capture is
        /// not engaged — the UI shows a capture hint.</summary>
        public bool MouseCaptureHintWanted => mouseSteeringSuppressedByCapture;

        internal void UpdateCursorModeToken(bool held)
        {
            // Only edges act; repeated calls with the same state do nothing, so the per-frame glue
            // can call this freely.
            if (held == cursorModeHeld)
                return;

            cursorModeHeld = held;
            NeutralizeCursorMotion();
            // Returning to normal flight after an Alt cursor session resumes against the
            // CURRENT aim; the resync happens at the top of ReadPilotInput.
            resumeAimResyncPending = true;
            // The Alt entry move is a non-delta OS cursor move; swallow it like an acquire.
            swallowFirstMouseDelta = true;

            if (held)
            {
                AcquireYawLock(YawLockOwner.CursorMode);
            }
            else
            {
                ReleaseYawLock(YawLockOwner.CursorMode);
                // Release arms the one-shot relock consumed by SyncCursorCaptureCore.
                relockAfterCursorModeDue = true;
            }
        }

        /// <summary>Any cursor-mode toggle is a regime change — intent scalars and the
        /// wheel/aim state are zeroed so the frame emits a neutral intent.</summary>
        private void NeutralizeCursorMotion()
        {
            lastRawThrust = lastRawStrafeX = lastRawStrafeY = lastRawYaw = 0f;
            lastYawKind = ALRALOR.Shared.Physics.YawCommandKind.TorqueFraction;
            lastMouseYawActive = false;
            if (lastSteeringContext.HasState)
                attitudeController.SnapToHeading(lastSteeringContext.HeadingRad);
            lastAimYawRad = attitudeController.AimYawRad;
            steeringWheel.ResetImmediate();
            qeHeldLastFrame = false;
            ResetTouchYawState();
        }

        internal void UpdateTouchModeToken(bool touchMode)
        {
            if (touchMode == touchModeActive)
                return;

            touchModeActive = touchMode;
            if (touchMode)
                AcquireYawLock(YawLockOwner.TouchMode);
            else
                ReleaseYawLock(YawLockOwner.TouchMode);
            PublishFaDisplayIfChanged(true);
        }

        internal void UpdateCameraOrbitToken(bool held)
        {
            if (held == orbitChordWasHeld)
                return;

            orbitChordWasHeld = held;
            if (held)
                AcquireYawLock(YawLockOwner.CameraOrbit);
            else
                ReleaseYawLock(YawLockOwner.CameraOrbit);
        }

        /// <summary>
        /// Unity window focus changes arrive as OnApplicationFocus, not as
        /// input actions.
        /// </summary>
        private void OnApplicationFocus(bool hasFocus)
        {
            if (!hasFocus)
            {
                HandleFocusLoss();
                return;
            }

            HandleFocusRegain();
        }

        /// <summary>
        /// Regain swallows the first mouse delta so the regain warp is not steering.
        /// Testable seam.
        /// </summary>
        internal void HandleFocusRegain()
        {
            swallowFirstMouseDelta = true;
        }

        /// <summary>
        /// Focus loss: swallow the next mouse delta, snap the aim to the predicted
        /// heading, clear the steering wheel and touch yaw state, and drop the
        /// cursor-mode and camera-orbit tokens.
        /// </summary>
        internal void HandleFocusLoss()
        {
            swallowFirstMouseDelta = true;
            SnapAimToPredictedHeading();
            steeringWheel.ResetImmediate();
            qeHeldLastFrame = false;
            ResetTouchYawState();
            Debug.Log(
                $"[PilotInputController] FocusLoss: cursorTok={yawLocks.IsHeldBy(YawLockOwner.CursorMode)} " +
                $"orbitTok={yawLocks.IsHeldBy(YawLockOwner.CameraOrbit)} " +
                $"fullLock={yawLocks.YawFullyLocked} flightLock={flightControlsLocked} " +
                $"stun={(shipBinding != null ? shipBinding.StunTimeLeftS : 0f):F2} " +
                $"frame={Time.frameCount}");
            // The relock armed by releasing cursor mode is cancelled right after, so focus loss
            // never re-grabs the pointer by itself.
            UpdateCursorModeToken(false);
            relockAfterCursorModeDue = false;
            UpdateCameraOrbitToken(false);
        }

        private void SnapAimToPredictedHeading()
        {
            if (predictionEngine == null || !predictionEngine.IsInitialized)
                return;
            attitudeController.SnapToHeading(
                predictionEngine.GetAuthoritativePredictedState().Rotation);
        }

        private void OnPredictionReconcileEvent(ReconcileEvent evt)
        {
            if (evt.Kind == ReconcileEventKind.ReconcileTeleport)
                SnapAimToPredictedHeading();
        }

        /// <summary>
        /// Advance the frame–input accumulator and return the remainder; <paramref name="tickCount"/>
        /// is the number of completed intervals (one emit each). Past the long-stall cap
        /// (<c>deltaTime</c> &gt; <see cref="MaxAccumulatorSec"/>) it emits one tick and
        /// resets the accumulator. Invalid inputs yield zero ticks and a zero remainder.
        /// </summary>
        internal static float AdvanceInputAccumulator(
            float deltaTime, float interval, out int tickCount, float accumulator = 0f)
        {
            // Invalid input (non-positive or non-finite interval, negative or non-finite delta or
            // accumulator) yields zero ticks and a zero remainder, so one corrupt frame time
            // cannot poison later frames or spin the drain loop.
            tickCount = 0;
            if (interval <= 0f || !float.IsFinite(interval) ||
                !float.IsFinite(deltaTime) || deltaTime < 0f ||
                !float.IsFinite(accumulator) || accumulator < 0f)
            {
                return 0f;
            }
            // The stall cap is checked before summing: a frame longer than 2 s emits exactly one
            // tick and drops the remainder. For example, a 5 s freeze gives one tick, not 150.
            if (deltaTime > MaxAccumulatorSec)
            {
                tickCount = 1;
                return 0f;
            }
            // The sum is taken in double so that repeated subtraction of a 1/30 interval does not
            // drift. For example, a remainder of 0.02 s plus a frame of 0.05 s gives 0.07 s, which
            // drains two ticks and leaves about 0.0033 s.
            var sum = (double)accumulator + (double)deltaTime;
            // The loop ends because interval is proven positive and finite above and the sum is at
            // most 2 s plus the carried remainder.
            while (sum >= interval)
            {
                sum -= interval;
                tickCount++;
            }
            return (float)sum;
        }

        /// <summary>
        /// Render segment start of tick <paramref name="tickIndex"/> (0..N-1) within one
        /// frame: the last tick boundary backed off by the whole intervals of the newer
        /// ticks. Returns the boundary unchanged for a single tick or invalid input.
        /// </summary>
        internal static double ComputeRenderSegmentStartMs(
            double lastTickBoundaryMs, int tickIndex, int tickCount, float intervalS)
        {
            // One tick, an out-of-range index, or a non-finite or non-positive input returns the
            // boundary unchanged, so a single-tick frame never shifts its start.
            if (tickCount <= 1 || tickIndex < 0 || tickIndex >= tickCount || intervalS <= 0f ||
                double.IsNaN(lastTickBoundaryMs) || double.IsInfinity(lastTickBoundaryMs) ||
                !float.IsFinite(intervalS))
            {
                return lastTickBoundaryMs;
            }
            // The newest tick (index N-1) sits on the last boundary and each older tick steps back
            // one whole interval. For example, with N=3 at 1/30 s, index 0 starts about 66.7 ms
            // before the boundary.
            int stepsBack = tickCount - 1 - tickIndex;
            return lastTickBoundaryMs - stepsBack * intervalS * 1000d;
        }

        /// <summary>
        /// Last completed tick boundary of this frame: frame-now backed off by the
        /// accumulator remainder. Returns frame-now for a zero or invalid remainder.
        /// </summary>
        internal static double ComputeLastTickBoundaryMs(
            double frameNowMs, float accumulatorRemainderS)
        {
            // A zero remainder means the frame ended exactly on a boundary, so frame-now is
            // returned as is; a non-finite value does the same.
            if (accumulatorRemainderS <= 0f || !float.IsFinite(accumulatorRemainderS) ||
                double.IsNaN(frameNowMs) || double.IsInfinity(frameNowMs))
            {
                return frameNowMs;
            }
            // The remainder that has not yet formed a full tick lies after the last boundary. For
            // example, now=1000 ms with a remainder of 0.01 s gives a boundary at 990 ms.
            return frameNowMs - accumulatorRemainderS * 1000d;
        }

        /// <summary>
        /// Construct the native prediction engine bound to the
        /// shared ShipConfigBinding provider, clocked by the render frame clock.
        /// </summary>
        internal PredictionEngine CreatePredictionEngine(IPhysicsConfigProvider provider)
        {
            return new PredictionEngine(
                provider,
                () => FrameClock.Current.NowMs,
                () => BodyResponseClock());
        }

        /// <summary>Current body-response selection; the player selection by default.</summary>
        public ShipBodyResponseSelection BodyResponseSelection =>
            responseSelectionOverride ?? ShipBodyResponseSelection.Player;

        /// <summary>Test control for the body-response selection.</summary>
        internal void Internal_SetBodyResponseSelectionForTests(ShipBodyResponseSelection selection)
        {
            responseSelectionOverride = selection;
        }

        /// <summary>Read the client-local body-response value for one frame. Only the
        /// acceleration mode produces a value; a mode revision change resets the filter.</summary>
        public ShipBodyResponseFrame ReadBodyResponse(
            int frame, float deltaS)
        {
            // Modes other than acceleration return the default frame and skip all context
            // synchronization.
            if (BodyResponseSelection.Mode != ShipBodyResponseMode.Acceleration)
                return default;
            SynchronizeBodyResponseContext();
            // A revision change of the selection resets the filter once, then records the new
            // revision so the reset does not repeat.
            if (responseModeRevision != BodyResponseSelection.Revision)
            {
                bodyResponse?.Reset();
                responseModeRevision = BodyResponseSelection.Revision;
            }
            var engine = predictionEngine;
            // Docked, an invalid stun state or a stun revokes the captured acceleration before
            // evaluation, so the body response reads no stale value.
            if (responseDockLocked || !HasValidStunState || IsStunned) engine?.RevokeFlightAcceleration();
            return (bodyResponse ?? (bodyResponse = new ShipBodyResponse())).Evaluate(
                frame,
                BodyResponseClock(),
                deltaS,
                InputTickIntervalS,
                engine?.FlightAccelerationGeneration ?? 0L,
                engine?.LatestFlightAcceleration,
                VisualYawActivity,
                BodyResponseSelection.Mode);
        }

        /// <summary>
        /// Overlay freeze decision — pure function, testable in isolation; called by
        /// UpdatePredictionFreeze. Prediction is frozen until the first snapshot has
        /// been received, and afterwards while the authoritative location is an overlay
        /// (docked at a station).
        /// </summary>
        internal static bool ComputePredictionFrozen(
            LocationState? locationState, bool hasReceivedSnapshot)
        {
            // Before the first snapshot prediction always stays frozen, whatever location is
            // reported.
            if (!hasReceivedSnapshot) return true;
            // Undocking too: the server ignores (and never acks) flight input under its docking
            // lock, so inputs buffered then would be replayed onto the undock exit pose.
            return locationState is LocationState.Docked or LocationState.Undocking;
        }

        /// <summary>
        /// Apply the input-environment freeze for this frame and return it, so
        /// send/prediction agree on it.
        /// </summary>
        internal bool UpdatePredictionFreeze(
            bool environmentReady,
            ALRALOR.Network.Session.PlayerSessionStore session)
        {
            if (predictionEngine?.CapturesFlightAcceleration == true)
                BindBodyResponseSession(session);
            bool frozen = !environmentReady ||
                ComputePredictionFrozen(session?.LocationState, session?.HasReceivedSnapshot ?? false);
            predictionEngine?.SetFrozen(frozen);
            return frozen;
        }

        private void BindBodyResponseSession(ALRALOR.Network.Session.PlayerSessionStore session)
        {
            // Binding the same session again is a no-op, so calling this every frame cannot stack
            // duplicate Changed handlers.
            if (ReferenceEquals(responseSession, session))
                return;
            if (responseSession != null)
                responseSession.Changed -= OnBodyResponseSessionChanged;
            responseSession = session;
            // The dock latch is cleared on rebind so the new session's first docked state counts
            // as a rising edge and resets the filter.
            responseDockLocked = false;
            if (responseSession != null)
                responseSession.Changed += OnBodyResponseSessionChanged;
            OnBodyResponseSessionChanged();
        }

        private void OnBodyResponseSessionChanged()
        {
            var session = responseSession;
            // Until a snapshot and a known location have arrived, the dock state stays unchanged
            // rather than being guessed.
            if (session == null || !session.HasReceivedSnapshot || !session.HasKnownLocationState)
                return;
            var dockLocked = ComputePredictionFrozen(
                session.LocationState, hasReceivedSnapshot: true);
            // Only the undocked-to-docked edge resets; staying docked does not reset again on
            // every change.
            if (dockLocked && !responseDockLocked)
            {
                predictionEngine?.ResetFlightAcceleration();
                bodyResponse?.Reset();
            }
            responseDockLocked = dockLocked;
        }

        internal void ObserveBodyResponseContext(
            ControlContextProto? context, int boundSector,
            uint? boundEntity = null, string? boundHull = null, uint? boundClient = null)
        {
            // The key combines the server context with the locally bound sector, entity, hull and
            // client. Any change in it resets the captured acceleration and the filter. The first
            // observation only records the key.
            var key = (context?.SessionGeneration, context?.Version ?? 0UL,
                context?.ShipInstanceId, boundEntity ?? context?.EntityId,
                context?.HullId ?? boundHull, context?.SectorId ?? boundSector,
                boundSector, (boundEntity, boundHull, boundClient));
            // A null key before the first observation is not treated as a change, so the first
            // context never resets.
            if (responseContext.HasValue && responseContext.Value != key)
            {
                predictionEngine?.ResetFlightAcceleration();
                bodyResponse?.Reset();
            }
            responseContext = key;
        }

        private void SynchronizeBodyResponseContext()
        {
            // When the engine instance changes, the old engine's acceleration is reset and the
            // filter is cleared, so samples from two engines never mix.
            if (!ReferenceEquals(responseEngine, predictionEngine))
            {
                responseEngine?.ResetFlightAcceleration();
                responseEngine = predictionEngine;
                bodyResponse?.Reset();
            }
            if (predictionEngine?.CapturesFlightAcceleration != true) return;
            var bootstrap = networkBootstrap;
            if (bootstrap != null)
            {
                var resolver = bootstrap.Resolver;
                ObserveBodyResponseContext(
                    bootstrap.LocalControlContext, bootstrap.CurrentSectorId,
                    resolver?.LocalEntityId, resolver?.HullId, resolver?.LocalClientId);
                BindBodyResponseSession(bootstrap.PlayerSession);
            }
        }

        /// <summary>
        /// Apply one emitted intent to the local prediction engine. Flight acceleration
        /// is captured only while not docked, the stun state is valid and the ship is
        /// not stunned; otherwise it is revoked.
        /// </summary>
        internal void ApplyLocalPrediction(
            in ALRALOR.Network.Input.IntentFrame intent, double renderSegmentStartMs, ulong contextVersion)
        {
            // The context is synchronized first so that an engine swap or a context change resets
            // the filter before this tick's acceleration is recorded.
            SynchronizeBodyResponseContext();
            if (predictionEngine == null)
                return;
            // Acceleration is always captured when the engine does not capture flight acceleration
            // at all. Otherwise it is captured only when undocked, with a valid stun state and not
            // stunned.
            bool captureAcceleration = !predictionEngine.CapturesFlightAcceleration ||
                                       (!responseDockLocked && HasValidStunState && !IsStunned);
            // Revoking before ApplyInput clears any acceleration that was captured earlier and
            // would otherwise outlive the dock or stun.
            if (!captureAcceleration)
                predictionEngine.RevokeFlightAcceleration();
            predictionEngine.ApplyInput(
                in intent, InputTickIntervalS, renderSegmentStartMs, contextVersion, captureAcceleration);
        }

        /// <summary>
        /// Emit one input tick: reserve a sequence (only if the prediction engine can
        /// apply it), send the <see cref="PlayerInputProto"/>, and — unless frozen —
        /// advance the local prediction with the same intent.
        /// </summary>
        private void EmitInputTick(
            WebSocketTransport transport,
            global::ALRALOR.Network.NetworkTelemetry telemetry,
            uint clientId,
            double renderSegmentStartMs,
            bool frozen)
        {
            // Peek the next sequence, ask the prediction engine whether it
            // can apply that sequence, and only then reserve it, so
            // unappliable frames do not consume sequence range.
            if (transport.IsSimulationStopped)
                return;
            // The order is peek, then ask the engine, then reserve. Reserving first would burn a
            // sequence number the prediction could never apply and leave a gap in the stream.
            if (!transport.TryPeekNextInputSequence(out var peekedSequence))
                return;
            if (predictionEngine != null && !predictionEngine.CanApplySequence(peekedSequence))
                return;
            // From here on the sequence is consumed; it is sent even when the prediction is
            // frozen.
            var sequence = transport.NextInputSequence();   // RESERVE NOW
            var timestampMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

            // FA confirmation latch: stamp the requested FA against the sequence
            // number it is about to ride.
            faTracker.OnInputFrameSent(sequence);
            PublishFaDisplayIfChanged();

            // Diagnostic: the first tick always, and every 30 ticks (~1s)
            // when verbose diagnostics are on.
            if (sequence == 1 || (verboseDiagnostics && sequence % 30 == 1))
            {
                Debug.Log(
                    $"[PilotInputController] EmitInputTick seq={sequence} " +
                    $"thrust={lastRawThrust:F2} strafeX={lastRawStrafeX:F2} " +
                    $"strafeY={lastRawStrafeY:F2} yaw={lastRawYaw:F2} " +
                    $"FA={currentFlightAssist}");
            }

            var intent = new ALRALOR.Network.Input.IntentFrame(
                sequence,
                timestampMs,
                lastRawThrust,
                lastRawStrafeX,
                lastRawStrafeY,
                lastRawYaw,
                currentFlightAssist,
                InputTickIntervalS,
                lastYawKind,
                lastAimYawRad);

            // Mouse aim sends a heading target; held torque sends the torque fraction.
            var controlState = new ControlStateProto
            {
                Thrust = lastRawThrust,
                StrafeX = lastRawStrafeX,
                StrafeY = lastRawStrafeY,
            };
            // Only one yaw field is set per frame: under rate-settle a heading target, otherwise a
            // torque fraction.
            if (lastYawKind == ALRALOR.Shared.Physics.YawCommandKind.HeadingTarget)
                controlState.HeadingTargetRad = lastAimYawRad;
            else
                controlState.TorqueFraction = lastRawYaw;
            var frame = new InputFrameProto
            {
                SequenceNumber = sequence,
                TimestampMs = (ulong)timestampMs,
                ControlState = controlState,
                FlightAssist = currentFlightAssist,
            };

            var inputProto = new PlayerInputProto { ClientId = clientId };
            inputProto.Inputs.Add(frame);
            transport.SendInput(inputProto);
            telemetry?.OnInputSent(sequence);

            // When frozen, the frame is still sent, but local prediction does not advance, so the
            // client does not simulate motion while docked or in transit.
            if (!frozen)
            {
                // The F2 schedule is synced before ApplyInput so the engine integrates this tick
                // with the current schedule.
                SyncF2Schedule();
                ApplyLocalPrediction(in intent, renderSegmentStartMs,
                    transport.ControlContext?.Version ?? 0UL);
            }
        }

        // INTERNAL-SURFACE (test seam) — reset the input accumulator.
        internal void Internal_ResetInputAccumulator()
        {
            inputAccumulator = 0f;
        }

        // INTERNAL-SURFACE (test seam) — test seeds the intent fields
        // directly; yaw is clamped to -1..1.
        internal void Internal_InjectInputForTests(
            float thrust, float strafeX, float strafeY, float yaw, bool flightAssist)
        {
            lastRawThrust = thrust;
            lastRawStrafeX = strafeX;
            lastRawStrafeY = strafeY;
            lastRawYaw = Mathf.Clamp(yaw, -1f, 1f);
            currentFlightAssist = flightAssist;
        }

        // INTERNAL-SURFACE (test seam) — drive the accumulator through the same
        // AdvanceInputAccumulator decision the runtime ticks per frame. Returns the
        // emit count.
        internal int Internal_InvokeAccumulatorTickForTests(float deltaTime)
        {
            inputAccumulator = AdvanceInputAccumulator(
                deltaTime, InputTickIntervalS, out var count, inputAccumulator);
            return count;
        }

        // Read-only accumulator for tests only.
        internal float Internal_InputAccumulator => inputAccumulator;

        // Tests read aggregated state directly instead of replicating
        // Update() body.
        internal float Internal_LastRawThrust => lastRawThrust;
        internal float Internal_LastRawStrafeX => lastRawStrafeX;
        internal float Internal_LastRawStrafeY => lastRawStrafeY;

        /// <summary>Signed raw yaw-command scalar of the last aggregation (-1..1) — the
        /// value EmitInputTick sends as the torque fraction.</summary>
        internal float Internal_LastRawYaw => lastRawYaw;

        /// <summary>Current own-ship yaw lock state.</summary>
        internal bool Internal_YawInputLocked => yawLocks.YawFullyLocked;

        /// <summary>Install the input driver seam: tests inject their own.</summary>
        internal void Internal_SetInputDriverForTests(IFlightInputDriver driver)
        {
            inputDriver = driver;
        }

        /// <summary>Read one sample from the installed driver and aggregate it with the
        /// given steering context.</summary>
        internal void Internal_PumpInputForTests(float dt, in SteeringContext steering)
        {
            ReadPilotInput(inputDriver.Read(), dt, in steering);
        }

        /// <summary>Yaw-input lock — held while a transition overlay is active.</summary>
        public void SetYawInputLocked(bool locked)
        {
            if (locked)
                AcquireYawLock(YawLockOwner.EmoteRadial);
            else
                ReleaseYawLock(YawLockOwner.EmoteRadial);
        }

        /// <summary>Acquire a steering-permission token.</summary>
        public void AcquireYawLock(YawLockOwner owner)
        {
            yawLocks.Acquire(owner);
        }

        /// <summary>Release a steering-permission token. The unlock edge
        /// snaps the aim to the predicted heading so unlocking cannot resume from a stale aim.</summary>
        public void ReleaseYawLock(YawLockOwner owner)
        {
            bool previous = yawLocks.YawFullyLocked;
            yawLocks.Release(owner);
            // Only the edge from fully locked to unlocked snaps the aim. Releasing one token while
            // another still holds does nothing.
            if (previous && !yawLocks.YawFullyLocked)
                SnapAimToPredictedHeading();
        }

        // -- Flight-controls lock (modal overlay coordination).
        // While set, ReadPilotInput zeroes all intent scalars.

        /// <summary>True while modal-overlay coordination has the controller
        /// suppressing all movement emission. Toggled externally.</summary>
        private bool flightControlsLocked;

        /// <summary>Flight-controls lock — overlays (navigation map, projects panel)
        /// freeze the ship while open. Locking snaps the aim and clears the wheel;
        /// both edges re-run the cursor capture decision.</summary>
        public void SetFlightControlsLocked(bool locked)
        {
            if (flightControlsLocked == locked)
                return;

            flightControlsLocked = locked;
            if (locked)
            {
                SnapAimToPredictedHeading();
                steeringWheel.ResetImmediate();
                qeHeldLastFrame = false;
                ResetTouchYawState();
            }
            SyncCursorCapture();
        }

        /// <summary>Hardware cursor-capture platform derivation: pointer lock is
        /// supported on WebGL only (or as forced by the test override).</summary>
        private static bool PlatformSupportsPointerLock =>
            Internal_PointerLockPlatformOverrideForTests
            ?? Application.platform == RuntimePlatform.WebGLPlayer;

        /// <summary>
        /// Steering tuning from the config, with the mouse sensitivity the keybindings screen saved
        /// (ControlsJsonStore) in place of the config's.
        /// </summary>
        private void ApplyControlsSettings()
        {
            var attitude = FlightControlsConfigExtensions.ToAttitudeParams(controlsConfig);
            var wheel = FlightControlsConfigExtensions.ToSteeringWheelParams(controlsConfig);
            var saved = new ALRALOR.UI.Menu.ControlsJsonStore(null).Load();
            if (saved != null)
            {
                attitude = new AttitudeControllerParams(attitude.MouseYawRadPerPx, saved.SensitivityX, attitude.MaxMouseDeltaPx);
                wheel = new SteeringWheelParams(wheel.WheelReturnRate, wheel.WheelSafetyReturnRate, wheel.KeyboardYawRate,
                    wheel.MouseDeadzonePx, wheel.MouseMaxDistPx, saved.SensitivityX, wheel.MaxMouseDeltaPx);
            }
            attitudeController.SetParams(attitude);
            steeringWheel.SetParams(wheel);
        }

        /// <summary>Game menu open/close: opening zeroes intent and disables the Flight
        /// action map; closing re-enables it and re-anchors the aim on the next read.</summary>
        public void SetGameMenuOpen(bool open)
        {
            bool wasOpen = gameMenuOpen;
            gameMenuOpen = open;

            if (open)
            {
                // Zero every intent scalar immediately so the ticks
                // during the open menu emit a CLEAN zero frame.
                lastRawThrust = lastRawStrafeX = lastRawStrafeY = lastRawYaw = 0f;
                lastYawKind = ALRALOR.Shared.Physics.YawCommandKind.TorqueFraction;
                lastMouseYawActive = false;
                // Snap to predicted heading — whatever stale yaw the aim
                // loop was driving evaporates.
                if (predictionEngine != null && predictionEngine.IsInitialized)
                {
                    SnapAimToPredictedHeading();
                }
                else if (lastSteeringContext.HasState)
                {
                    attitudeController.SnapToHeading(lastSteeringContext.HeadingRad);
                }
                lastAimYawRad = attitudeController.AimYawRad;
                steeringWheel.ResetImmediate();
                qeHeldLastFrame = false;
                ResetTouchYawState();
            }
            else if (wasOpen)
            {
                resumeAimResyncPending = true;
                // The keybindings screen may have changed the mouse sensitivity meanwhile.
                ApplyControlsSettings();
            }

            // Enable/disable the Flight action map — single switch for ALL
            // flight input (thrust/strafe/yaw/brake).
            if (inputActions != null)
            {
                var flight = inputActions.FindActionMap("Flight", throwIfNotFound: true);
                if (open) flight.Disable();
                else if (isActiveAndEnabled) flight.Enable();
            }
            SyncCursorCapture();
        }

        internal static (float thrust, float strafeX, float yaw, float strafeY)
            ApplyFlightLock(bool locked, float thrust, float strafeX, float yaw, float strafeY)
        {
            if (!locked)
                return (thrust, strafeX, yaw, strafeY);
            return (0f, 0f, 0f, 0f);
        }

        private void OnToggleCameraReserved(InputAction.CallbackContext _)
        {
            // Reserved — camera toggle deferred.
        }

        private void OnPauseReserved(InputAction.CallbackContext _)
        {
            // Event lets UI/GameMenu toggle the pause menu.
            PauseRequested?.Invoke();
        }

        /// <summary>Test surface: simulate user pressing Esc without
        /// going through Unity's input system. Invokes the same Pause
        /// callback the InputAction binding fires.</summary>
        internal void Internal_InvokePauseActionForTests() => OnPauseReserved(default);

        /// <summary>Fires when the pilot presses Tab. Without a subscriber the keypress
        /// is a harmless no-op.</summary>
        public event Action TargetCycleRequested;

        private void OnTabReserved(InputAction.CallbackContext _)
        {
            TargetCycleRequested?.Invoke();
        }

        /// <summary>Reserved — target-lock UX deferred; the action is wired to a no-op.</summary>
        private void OnTargetLockReserved(InputAction.CallbackContext _)
        {
            // Reserved — target-lock UX deferred.
        }

        /// <summary>Reserved — hailing UX deferred; the action is wired to a no-op.</summary>
        private void OnHailReserved(InputAction.CallbackContext _)
        {
            // Reserved — hailing UX deferred.
        }

        /// <summary>Reserved — map open/close UX deferred.</summary>
        private void OnMapReserved(InputAction.CallbackContext _)
        {
            // Reserved — map UX deferred.
        }

        /// <summary>The Contracts action opens the projects UI via <c>ProjectsRequested</c>.</summary>
        private void OnContractsReserved(InputAction.CallbackContext _)
        {
            ProjectsRequested?.Invoke();
        }

        /// <summary>Fires when the pilot presses the ContextAction key. Subscribe to drive
        /// station/ship interaction verbs; without a subscriber the keypress is a no-op.</summary>
        public event Action ContextActionPerformed;

        private void OnContextActionReserved(InputAction.CallbackContext _)
        {
            RequestContextAction();
        }

        /// <summary>Contextual clickable entry for visible controls. It
        /// dispatches the same subscriber contract as the keyboard binding.</summary>
        public void RequestContextAction()
        {
            ContextActionPerformed?.Invoke();
        }

        // -- FA toggle --

        private void OnToggleFaPerformed(InputAction.CallbackContext _)
        {
            RequestToggleFlightAssist();
        }

        /// <summary>
        /// FA toggle: flips currentFlightAssist, forwards it through the bootstrap sink,
        /// notes the toggle in the confirmation tracker and publishes the display state.
        /// The FA bool also rides the next emitted input frame.
        /// </summary>
        public void RequestToggleFlightAssist()
        {
            currentFlightAssist = ToggleFaAndPropagate(
                currentFlightAssist,
                sink: new BootstrapFlightAssistSink(networkBootstrap));
            faTracker.OnToggle();
            FlightAssistChanged?.Invoke(currentFlightAssist);
            PublishFaDisplayIfChanged();
        }

        /// <summary>Confirmation-echo ingest (NetworkBootstrap.LocalFlightAssistSnapshot):
        /// every authoritative FA value from the server.</summary>
        private void OnFlightAssistSnapshot(bool enabled, ulong lastProcessedSequence)
        {
            faTracker.OnSnapshot(enabled, lastProcessedSequence);
            PublishFaDisplayIfChanged();
        }

        /// <summary>Publish the FA display state when it changed (or when forced).</summary>
        private void PublishFaDisplayIfChanged(bool force = false)
        {
            var fa = faTracker.Display(IsStunned);
            // The first call always publishes; after that only changes publish unless forced.
            if (!force && faDisplayPublished && fa == lastFaDisplay)
                return;
            faDisplayPublished = true;
            lastFaDisplay = fa;
            FaDisplayChanged?.Invoke(fa);
        }

        /// <summary>Test surface: drive the snapshot-echo rule exactly as a server echo does.</summary>
        internal void Internal_OnFlightAssistSnapshotForTests(
            bool enabled, ulong lastProcessedSequence) =>
            OnFlightAssistSnapshot(enabled, lastProcessedSequence);

        /// <summary>Test surface: drive the sent-frame side of the FA tracker.</summary>
        internal void Internal_OnInputFrameSentForTests(ulong sequence)
        {
            faTracker.OnInputFrameSent(sequence);
            PublishFaDisplayIfChanged();
        }

        // INTERNAL-SURFACE (test seam) — drive the same touch-mode edge logic
        // the per-frame glue runs.
        internal void Internal_SetTouchModeForTests(bool touchMode)
        {
            UpdateTouchModeToken(touchMode);
        }

        // INTERNAL-SURFACE (test seam) — bypass the input system, drive a single
        // FA toggle. Returns the resulting currentFlightAssist.
        internal bool Internal_InvokeToggleFaForTests()
        {
            RequestToggleFlightAssist();
            return currentFlightAssist;
        }

        /// <summary>
        /// Whether the native prediction engine is created: only when server
        /// authority is explicitly enabled.
        /// </summary>
        public static bool ShouldCreatePredictionEngine(bool? useServerAuthority) =>
            useServerAuthority == true;

        /// <summary>
        /// Toggle the FA value and forward the new value to the sink (if any).
        /// Returns the new value.
        /// </summary>
        public static bool ToggleFaAndPropagate(bool current, IFlightAssistSink sink)
        {
            bool newValue = !current;
            if (sink != null)
            {
                sink.SetFlightAssist(newValue);
            }
            return newValue;
        }

        internal ALRALOR.Input.AttitudeController Internal_AttitudeController => attitudeController;

        /// <summary>The keyboard turn wheel — read surface for tests.</summary>
        internal ALRALOR.Input.SteeringWheelModel Internal_SteeringWheel => steeringWheel;

        /// <summary>Test read surface for the steering lock registry.</summary>
        internal YawLockRegistry Internal_YawLocks => yawLocks;
        internal ALRALOR.Shared.Physics.YawCommandKind Internal_LastYawKind => lastYawKind;
        internal float Internal_LastAimYawRad => lastAimYawRad;

        /// <summary>Test surface: force the stun state and publish it.</summary>
        internal void Internal_SetStunForTests(bool active)
        {
            testStunOverride = active;
            PublishStunIfChanged();
        }

        /// <summary>Test surface: drive the capture-driven mouse steering suppression directly.</summary>
        internal void Internal_SetMouseCaptureSuppressionForTests(bool suppressed)
        {
            mouseSteeringSuppressedByCapture = suppressed;
        }

        // INTERNAL-SURFACE (test seam) — inject a prediction engine without a Unity scene.
        internal void Internal_SetPredictionEngineForTests(PredictionEngine engine)
        {
            predictionEngine = engine;
        }

        // INTERNAL-SURFACE (test seam) — bind an EditMode-built ShipConfigBinding
        // without the Unity Awake lifecycle.
        internal void Internal_BindShipConfigForTests(ShipConfigBinding binding)
        {
            shipBinding = binding;
        }

        internal bool Internal_CurrentFlightAssist => currentFlightAssist;

        // INTERNAL-SURFACE (test seam) — frame-input constants
        // exposed for tests without surfacing const fields as public.
        internal static float Internal_InputTickIntervalS => InputTickIntervalS;
        internal static float Internal_MaxAccumulatorSec => MaxAccumulatorSec;

        // -- Internals --

        /// <summary>
        /// Push the F2 flight schedule into the prediction engine when its revision
        /// or the control-context F2 presence changed. No-op without an engine or
        /// a bootstrap.
        /// </summary>
        private void SyncF2Schedule()
        {
            if (predictionEngine == null || networkBootstrap == null)
                return;
            var ingest = networkBootstrap.F2Flight;
            var inContext = networkBootstrap.LocalControlContext?.F2 != null;
            // The engine is pushed only when the schedule revision or F2 presence in the context
            // changed. The -1 sentinel from InvalidateF2Sync forces the next push.
            if (ingest.ScheduleRevision == f2ScheduleRevision &&
                f2ContextInEngine == inContext) return;
            f2ScheduleRevision = ingest.ScheduleRevision;
            f2ContextInEngine = inContext;
            // Without F2 in the control context the engine gets a null schedule, even when the
            // ingest holds one.
            predictionEngine.SetF2Schedule(inContext ? ingest.Schedule : null, inContext);
        }

        private void InvalidateF2Sync()
        {
            f2ScheduleRevision = -1;
            f2ContextInEngine = false;
        }

        private void OnLocalSnapshotForReconcile(
            Vector2 position,
            Vector2 velocity,
            float rotation,
            float angularVelocity,
            ulong lastProcessedSeq,
            long serverTimestampMs)
        {
            // Snapshots are ignored without an engine or until the environment is ready, so
            // reconcile never runs against a scene that is still loading.
            if (predictionEngine == null || networkBootstrap?.IsEnvironmentReady != true) return;

            // Pull current values from ShipConfigBinding before any reconcile step.
            shipBinding.RefreshAuthoritativeState();

            // Keep the binding's C' in sync: prefer the server-stamped value, fall back
            // to the resolver's.
            var bootstrap = networkBootstrap;
            if (bootstrap != null)
            {
                float cPrime = bootstrap.CurrentSpeedOfLightMps;
                // A non-positive server value falls back to the resolver's; when both are missing,
                // 0 is set.
                float localCPrime = cPrime > 0f
                    ? cPrime
                    : bootstrap.Resolver?.CPrimeMps ?? 0f;
                shipBinding.SetCPrime(localCPrime);
            }

            var serverState = new PredictedState
            {
                Position = position,
                Velocity = velocity,
                Rotation = rotation,
                AngularVelocity = angularVelocity,
            };

            // Freeze BEFORE reconcile so Initialize/Reconcile see the current freeze state.
            predictionEngine.SetFrozen(ComputePredictionFrozen(
                networkBootstrap?.PlayerSession?.LocationState,
                networkBootstrap?.PlayerSession?.HasReceivedSnapshot
                    ?? false));
            SyncF2Schedule();

            if (!predictionEngine.IsInitialized)
            {
                Debug.Log(
                    $"[PilotInputController] First reconcile → Initialize: " +
                    $"pos=({position.x:F2},{position.y:F2}) " +
                    $"vel=({velocity.x:F2},{velocity.y:F2}) " +
                    $"rot={rotation:F3} " +
                    $"lastSeq={lastProcessedSeq} serverTs={serverTimestampMs}");
                // The first snapshot seeds the engine instead of reconciling; the return skips a
                // reconcile against the state it was just seeded with.
                predictionEngine.Initialize(in serverState);
                // Aim mode starts LOCKED to the server's reported heading, so the
                // first reveal carries zero error.
                attitudeController.SnapToHeading(rotation);
                return;
            }

            predictionEngine.Reconcile(
                in serverState,
                lastProcessedSeq,
                serverTimestampMs,
                networkBootstrap?.LocalSnapshotTick ?? 0UL,
                networkBootstrap?.LocalControlContext?.Version ?? 0UL);
        }

        private void OnSessionReset()
        {
            // Drop predicted kinetics; the new session's snapshot re-initializes them.
            predictionEngine?.ClearForReset();
            // The body-response context is session-scoped.
            responseContext = null; responseDockLocked = false; bodyResponse?.Reset();
            InvalidateF2Sync();
            // Reset the input accumulator so the next session's first emit does not
            // flush a backlog of ticks.
            Internal_ResetInputAccumulator();
            // The C' latch is session-scoped too.
            if (shipBinding != null) shipBinding.ResetCPrime();
            steeringWheel.ResetImmediate();
            qeHeldLastFrame = false;
            ResetTouchYawState();
            faTracker.Reset();
            PublishFaDisplayIfChanged();
        }

        /// <summary>
        /// Clear the touch yaw source arbitration and the touch yaw/brake latches.
        /// </summary>
        private void ResetTouchYawState()
        {
            yawArbiter.Reset();
            touchYawHeldLastFrame = false;
            touchBrakeHeld = false;
        }

        /// <summary>
        /// Publish the stun state when it (or its validity) changed; a stun or an
        /// invalid stun state revokes the captured flight acceleration.
        /// </summary>
        private void PublishStunIfChanged()
        {
            bool stunned = IsStunned;
            bool validState = HasValidStunState;
            // Validity is tracked as well as the stun flag, so a change to an invalid stun state
            // alone still republishes and revokes acceleration.
            if (hasPublishedStun && stunned == lastPublishedStun &&
                validState == lastPublishedStunValidity)
                return;
            hasPublishedStun = true;
            lastPublishedStun = stunned;
            lastPublishedStunValidity = validState;
            if (stunned || !validState) predictionEngine?.RevokeFlightAcceleration();
            StunChanged?.Invoke(stunned);
            PublishFaDisplayIfChanged();
        }

        /// <summary>
        /// Sector change: carry the predicted state through a pending seamless portal
        /// if the engine accepts it; otherwise clear the prediction and wait for the
        /// first snapshot of the new sector.
        /// </summary>
        private void OnSectorChanged(int newSectorId)
        {
            SeamlessPortalContext? snap =
                networkBootstrap != null ? networkBootstrap.PendingSeamlessPortal : null;
            // The predicted state is carried through the portal only when a pending portal exists
            // and the engine accepts it. Otherwise prediction is cleared and waits for the new
            // sector's first snapshot.
            bool via = snap is {} sp
                && predictionEngine != null
                && predictionEngine.TryApplySeamlessPortal(
                    sp.SrcGatePlanePos, sp.SrcGateRotationDeg,
                    sp.DstGatePlanePos, sp.DstGateRotationDeg);
            if (!via)
            {
                predictionEngine?.ClearForReset();
                InvalidateF2Sync();
                Internal_ResetInputAccumulator();
            }
            // The body-response context and the C' latch are reset on every sector change,
            // including a seamless one.
            responseContext = null; bodyResponse?.Reset();
            if (shipBinding != null) shipBinding.ResetCPrime();
        }

        internal void Internal_InvokeSectorChangedForTests(int newSectorId) => OnSectorChanged(newSectorId);
        internal void Internal_InvokeSessionResetForTests() => OnSessionReset();
    }
}
