/*
 * Predicts the local ship's motion on the client and keeps a separate smoothed track for drawing
 * it. ApplyInput stores each intent frame in the InputFrameBuffer and steps three states through
 * ShipIntegrator with that frame: the authoritative prediction, an input-only copy and a visual
 * target. It then opens a render segment from the pose drawn now to that target, and
 * GetVisualState samples the segment with Hermite curves at a given time. Reconcile replaces the
 * prediction with a server snapshot, acknowledges inputs the server has applied and replays the
 * rest; it then either snaps the render track past a teleport threshold or leaves the gap for
 * later segments, reporting each step through OnReconcile. An optional F2 schedule scales thrust
 * and yaw per frame tick, positions wrap in a toroidal world, and Initialize or a first Reconcile
 * must run before ApplyInput advances any state.
 */
using System;
using ALRALOR.Network.Input;
using ALRALOR.Network.World;
using ALRALOR.Physics.Prediction;
using ALRALOR.Physics.Smoothing;
using ALRALOR.Shared.PowerThermal.Flight;
using ALRALOR.Shared.Physics;
using ALRALOR.Shared;
using UnityEngine;

namespace ALRALOR.Physics.Prediction
{
    /// <summary>
    /// Client-side prediction engine that predicts the local player's ship movement
    /// using the same shared physics code as the server for deterministic results.
    /// </summary>
    public sealed class PredictionEngine : IPredictionDiagnostics
    {
        /// <summary>
        /// Read on every integration step and every momentum rebuild, so changes in mass, thrust or
        /// c′ from the provider take effect on the next step without reinitialising.
        /// </summary>
        private readonly IPhysicsConfigProvider _physicsConfig;
        /// <summary>
        /// Holds intent frames that the server has not yet acknowledged, each labelled with a
        /// context version; Reconcile replays them on top of each snapshot and then acknowledges
        /// them.
        /// </summary>
        private readonly InputFrameBuffer _inputBuffer;
        /// <summary>
        /// Authoritative prediction: the last accepted server snapshot plus every replayed and live
        /// input since. The render track is pulled toward it but never written back into it.
        /// </summary>
        private PredictedState _predictedState;
        private bool _isInitialized = false;
        /// <summary>
        /// Once a reconcile has happened, Reconcile drops any snapshot whose server timestamp is
        /// not strictly newer than this one.
        /// </summary>
        private long _lastReconcileServerTimestampMs = 0;
        private bool _hasReconciled = false;

        /// <summary>
        /// Running sum and count of the raw prediction error at each reconcile, in metres;
        /// GetDiagnostics averages them and then clears both.
        /// </summary>
        private float _correctionAccumulator = 0;
        private int _correctionSamples = 0;

        /// <summary>
        /// World size used for wrapping when the topology is toroidal; wrapped positions lie within
        /// plus or minus half the size on each axis.
        /// </summary>
        private bool _isToroidal = false;
        private float _worldWidth = 100000f;
        private float _worldHeight = 100000f;

        /// <summary>
        /// While set, ApplyInput returns without integrating, Reconcile discards replayable inputs,
        /// and sampling holds the render target pose with zero velocity.
        /// </summary>
        private bool _frozen;
        /// <summary>
        /// Per-channel multipliers applied to the nominal forward, reverse and lateral thrust and
        /// to the yaw acceleration for one step. None has all factors at 1 and Active false, so
        /// IntegratePhysics leaves the parameters untouched and does not count the step as scaled.
        /// </summary>
        private readonly struct F2ChannelScale
        {
            public readonly float Forward;
            public readonly float Reverse;
            public readonly float Lateral;
            public readonly float Yaw;
            public readonly bool Active;
            public F2ChannelScale(float forward, float reverse, float lateral, float yaw, bool active = true)
            { Forward = forward; Reverse = reverse; Lateral = lateral; Yaw = yaw; Active = active; }
            public static readonly F2ChannelScale None = new(1f, 1f, 1f, 1f, false);
        }

        /// <summary>
        /// Extra output of one integration step for flight-acceleration capture: the unscaled ship
        /// parameters, the c′ baseline of the resulting state (0 when any input was invalid) and
        /// whether stun took control away.
        /// </summary>
        private struct AccelerationStepMetadata
        {
            public ShipParams Nominal;
            public float BaselineCPrime;
            public bool ControlLost;
        }

        /// <summary>
        /// _f2SnapshotTick and _f2AckSequence pair the newest accepted world snapshot tick with the
        /// input sequence it acknowledged, and F2FrameTick derives later ticks from that pair.
        /// _f2ContextVersion is the context label whose buffered inputs survive a reconcile.
        /// </summary>
        private F2FlightSchedule _f2Schedule;
        private bool _f2Context;
        private ulong _f2SnapshotTick;
        private ulong _f2AckSequence;
        private ulong _f2ContextVersion;

        /// <summary>
        /// The drawn pose moves from _renderFromState to _renderToState, starting at
        /// _renderSegmentStartMs, over separate position and rotation durations; _renderedState
        /// caches the most recent sample.
        /// </summary>
        private PredictedState _renderFromState;
        private PredictedState _renderToState;
        private PredictedState _renderedState;
        private double _renderSegmentStartMs;
        private float _renderPositionDurationMs;
        private float _renderRotationDurationMs;
        private RenderSegmentMode _renderSegmentMode;
        /// <summary>
        /// False means the segment start time is not fixed yet; ComputeRenderedAt anchors it at the
        /// first sampling time, so elapsed time starts at zero.
        /// </summary>
        private bool _renderSegmentHasTimeAnchor;
        /// <summary>
        /// In Idle mode, true extrapolates from the segment pose with its own velocity; false holds
        /// the target pose still.
        /// </summary>
        private bool _renderIdleContinues;

        /// <summary>
        /// ShouldBlockBackwardVisualPull treats Thrust below −0.01 or StrafeY below −0.5 as the
        /// pilot asking to move backwards, and a backward pull is then allowed.
        /// </summary>
        private const float PilotReverseThreshold = 0.01f;

        private const float PilotBrakeThreshold = 0.5f;

        /// <summary>
        /// The anti-reversal clamp only engages when the drawn speed is above 0.5 m/s and the
        /// correction points against the motion with a dot product below −0.25, which is an angle
        /// above about 104°.
        /// </summary>
        private const float AntiReversalSpeedMpsThreshold = 0.5f;

        private const float AntiReversalDotThreshold = -0.25f;

        /// <summary>
        /// Floor for segment durations; SampleRenderedSegment treats any duration at or below it as
        /// zero and goes straight to extrapolation.
        /// </summary>
        private const float MinSegmentDurationMs = 0.001f;

        /// <summary>
        /// Visual target errors of up to 1 mm are snapped to the prediction instead of eased.
        /// </summary>
        private const float PosSnapThresholdM = 0.001f;

        /// <summary>
        /// Step length used in replay when a buffered frame carries no positive DeltaTime.
        /// </summary>
        private const float DefaultDtSec = 1f / 60f;

        /// <summary>
        /// Largest input sequence that CanApplySequence accepts.
        /// </summary>
        private const ulong MaxAbsoluteSequence = 281474976710655ul;

        /// <summary>
        /// Upper bound on world ticks; CanApplySequence rejects sequences whose derived tick would
        /// pass it.
        /// </summary>
        private const ulong MaxWorldTick = 281474976710654ul;

        /// <summary>
        /// Diagnostics track stepped with the same inputs but without flight assist. It is set at
        /// Initialize or at a first Reconcile and is not reset by later reconciles, so it shows
        /// where raw input alone would lead.
        /// </summary>
        private PredictedState _inputOnlyState;
        /// <summary>
        /// A non-null clock turns flight-acceleration capture on; it is read once after each live
        /// step to timestamp the published sample, in seconds.
        /// </summary>
        private readonly Func<double> _accelerationClock;
        /// <summary>
        /// Counts live ApplyInput steps taken while capture is on and stamps each published sample;
        /// it advances even when a step publishes nothing.
        /// </summary>
        private long _ordinaryStep;
        /// <summary>
        /// c′ of the last committed state, or 0 when that state was not valid. A live step
        /// publishes only when its own baseline equals this value, so a change of c′ between steps
        /// suppresses one sample.
        /// </summary>
        private float _flightAccelerationBaselineCPrime;
        private readonly Func<double> _renderClock;
        /// <summary>
        /// Velocity change per second over the last live step, or zero when that value was not
        /// finite or the engine is frozen or reset.
        /// </summary>
        private Vector2 _lastStepAccelerationMps2;

        /// <summary>
        /// Position and rotation easing rates plus the teleport threshold used by
        /// StepVisualTargetTowardsPredicted and Reconcile.
        /// </summary>
        private CorrectionConfig _correctionConfig = CorrectionConfig.Default;

        /// <summary>
        /// Raised once per live ApplyInput, twice when the anti-reversal clamp fires, and once per
        /// accepted Reconcile. Each subscriber is called separately and its exceptions are logged.
        /// </summary>
        public event Action<ReconcileEvent> OnReconcile;
        /// <summary>
        /// Counts every IntegratePhysics call, including the input-only and visual-target steps, so
        /// one live ApplyInput adds three.
        /// </summary>
        internal int NominalIntegrations { get; private set; }

        public PredictionEngine(IPhysicsConfigProvider configProvider)
            : this(configProvider, null)
        {
        }

        /// <summary>
        /// Optional render vclock. With a non-null <paramref name="renderClock"/> (e.g.
        /// <c>NetworkedClockSource.CurrentServerTimeMs</c>, whose time advances continuously under
        /// the rate-based server clock) the render vtime is sampled from it. With no clock the
        /// realtime clock drives the default path.
        /// </summary>
        public PredictionEngine(IPhysicsConfigProvider configProvider, Func<double> renderClock)
            : this(configProvider, renderClock, null)
        {
        }

        internal PredictionEngine(
            IPhysicsConfigProvider configProvider,
            Func<double> renderClock,
            Func<double> accelerationClock)
        {
            // A config provider is mandatory; the clocks may be null and fall back as described
            // for RenderTimeMs and CapturesFlightAcceleration.
            _physicsConfig = configProvider ?? throw new ArgumentNullException(nameof(configProvider));
            _renderClock = renderClock;
            _accelerationClock = accelerationClock;
            // The buffer is created with 64; Initialize, ClearForReset and Reconcile drive its
            // Reset and Acknowledge.
            _inputBuffer = new InputFrameBuffer(64);
            _isInitialized = false;
        }

        public bool IsInitialized => _isInitialized;

        public AppliedPropulsionSample AppliedPropulsion { get; private set; }
        public ulong AppliedPropulsionVersion { get; private set; }
        /// <summary>
        /// Mass and inertia last used to rebuild momentum. They start as NaN, which compares
        /// unequal to any value, so the first valid configuration always triggers a rebuild.
        /// </summary>
        private float momentumMassKg = float.NaN;
        private float momentumInertiaKgm2 = float.NaN;

        /// <summary>
        /// Each state stores momentum next to velocity, so a change in the configured mass or
        /// inertia would leave them out of step. When either value changed and both are finite and
        /// positive, this rebuilds the momentum of all five tracked states from their velocities.
        /// </summary>
        private void RefreshMassRepresentation()
        {
            if (!_isInitialized)
            {
                return;
            }

            float mass = _physicsConfig.MassKg;
            float inertia = _physicsConfig.InertiaKgm2;
            if (float.IsFinite(mass) && mass > 0f &&
                float.IsFinite(inertia) && inertia > 0f &&
                (mass != momentumMassKg || inertia != momentumInertiaKgm2))
            {
                // fromSnapshot false leaves the flight-acceleration baseline alone; only snapshot
                // states reset it.
                ReconstructMomentum(ref _predictedState, false);
                ReconstructMomentum(ref _inputOnlyState, false);
                ReconstructMomentum(ref _renderFromState, false);
                ReconstructMomentum(ref _renderToState, false);
                ReconstructMomentum(ref _renderedState, false);
                momentumMassKg = mass;
                momentumInertiaKgm2 = inertia;
            }
        }

        /// <summary>
        /// Capture follows solely from whether an acceleration clock was injected through the
        /// internal constructor.
        /// </summary>
        internal bool CapturesFlightAcceleration => _accelerationClock != null;
        /// <summary>
        /// Bumped by ResetFlightAcceleration on init, reset, portal and teleport, so a consumer can
        /// tell samples taken before a discontinuity from those taken after it.
        /// </summary>
        internal long FlightAccelerationGeneration { get; private set; }
        internal FlightAccelerationSample? LatestFlightAcceleration { get; private set; }
        /// <summary>
        /// Reads as zero until the engine is initialised, whatever the field still holds from
        /// before a reset.
        /// </summary>
        public Vector2 LastStepAccelerationMps2 => _isInitialized
            ? _lastStepAccelerationMps2
            : Vector2.zero;

        public InputFrameBuffer InputBuffer => _inputBuffer;

        /// <summary>
        /// Diagnostics view of the render segment and the input-only track, read by telemetry
        /// without going through the public API.
        /// </summary>
        PredictedState IPredictionDiagnostics.RenderFromState => _renderFromState;
        PredictedState IPredictionDiagnostics.RenderToState => _renderToState;
        double IPredictionDiagnostics.RenderSegmentStartMs => _renderSegmentStartMs;
        float IPredictionDiagnostics.RenderPositionDurationMs => _renderPositionDurationMs;
        RenderSegmentMode IPredictionDiagnostics.RenderSegmentMode => _renderSegmentMode;
        int IPredictionDiagnostics.InputQueueLen => _inputBuffer.Count;
        PredictedState IPredictionDiagnostics.InputOnlyState => _inputOnlyState;

        /// <summary>
        /// Does nothing without an acceleration clock; otherwise it starts a new generation and
        /// drops the latest sample.
        /// </summary>
        internal void ResetFlightAcceleration()
        {
            if (!CapturesFlightAcceleration)
            {
                return;
            }

            FlightAccelerationGeneration++;
            RevokeFlightAcceleration();
        }

        internal void RevokeFlightAcceleration()
        {
            LatestFlightAcceleration = null;
        }

        /// <summary>
        /// A non-finite initial state is ignored, and the engine keeps its previous state apart
        /// from AppliedPropulsion being cleared.
        /// </summary>
        public void Initialize(in PredictedState initial)
        {
            AppliedPropulsion = default;
            if (!IsFiniteState(initial))
            {
                return;
            }

            PredictedState anchored = initial;
            // The turn direction comes from the configured seat anchor, not from the supplied
            // state.
            anchored.TurnDir = YawControlLaw.NormalizeTurnDir(_physicsConfig.TurnDirAnchor);
            _predictedState = anchored;
            // fromSnapshot true also records this state's c′ baseline, so the first live step can
            // publish an acceleration sample.
            ReconstructMomentum(ref _predictedState, fromSnapshot: true);
            _isInitialized = true;
            ResetFlightAcceleration();
            _lastStepAccelerationMps2 = Vector2.zero;
            AppliedPropulsion = default;
            // The render track starts idle at the initial pose with no time anchor; the first
            // sample fixes its start time.
            StartRenderedContinuation(anchored, 0, hasTimeAnchor: false);
            _inputOnlyState = anchored;
            ReconstructMomentum(ref _inputOnlyState, fromSnapshot: false);

            // Pending inputs and reconcile history belong to the previous session and are
            // discarded, so the next Reconcile passes the timestamp check.
            _inputBuffer.Reset();
            _correctionAccumulator = 0;
            _correctionSamples = 0;
            _lastReconcileServerTimestampMs = 0;
            _hasReconciled = false;
        }

        public void SetCorrectionConfig(in CorrectionConfig config)
        {
            _correctionConfig = config;
        }

        /// <summary>
        /// Returns the engine to the uninitialised state and clears the render track, the input
        /// buffer and the F2 tick and ack data. ResetF2 runs with keepContext, so _f2Context
        /// survives while the schedule is dropped. _predictedState is not cleared, so
        /// GetAuthoritativePredictedState still returns its last value.
        /// </summary>
        public void ClearForReset()
        {
            _isInitialized = false;
            _flightAccelerationBaselineCPrime = 0;
            ResetFlightAcceleration();
            _lastStepAccelerationMps2 = Vector2.zero;
            AppliedPropulsion = default;
            _inputBuffer.Reset();
            _correctionAccumulator = 0;
            _correctionSamples = 0;
            _lastReconcileServerTimestampMs = 0;
            _hasReconciled = false;
            _frozen = false;
            ResetF2(keepContext: true);
            _renderFromState = default;
            _renderToState = default;
            _renderedState = default;
            _renderSegmentStartMs = 0;
            _renderPositionDurationMs = 0;
            _renderRotationDurationMs = 0;
            _renderSegmentMode = RenderSegmentMode.Idle;
            _renderSegmentHasTimeAnchor = false;
            _renderIdleContinues = false;
            _inputOnlyState = default;
        }

        /// <summary>
        /// Moves every tracked state through the gate pair as one rigid transform: positions are
        /// mapped from gate to gate, and velocity, momentum and yaw are rotated by the angle
        /// difference between the gates. All five results are computed first and committed only if
        /// all are finite, so on a false return the engine is unchanged.
        /// </summary>
        public bool TryApplySeamlessPortal(Vector2 srcGatePlanePos, float srcGateRotationDeg, Vector2 dstGatePlanePos, float dstGateRotationDeg)
        {
            if (!_isInitialized)
            {
                return false;
            }

            float deltaRad = GatePortalMath.DeltaRad(srcGateRotationDeg, dstGateRotationDeg);
            PredictedState portalPredicted = PortalTransformState(_predictedState, srcGatePlanePos, dstGatePlanePos, deltaRad);
            PredictedState portalRenderFrom = PortalTransformState(_renderFromState, srcGatePlanePos, dstGatePlanePos, deltaRad);
            PredictedState portalRenderTo = PortalTransformState(_renderToState, srcGatePlanePos, dstGatePlanePos, deltaRad);
            PredictedState portalRendered = PortalTransformState(_renderedState, srcGatePlanePos, dstGatePlanePos, deltaRad);
            PredictedState portalInputOnly = PortalTransformState(_inputOnlyState, srcGatePlanePos, dstGatePlanePos, deltaRad);
            if (!IsFiniteState(portalPredicted) ||
                !IsFiniteState(portalRenderFrom) ||
                !IsFiniteState(portalRenderTo) ||
                !IsFiniteState(portalRendered) ||
                !IsFiniteState(portalInputOnly))
            {
                return false;
            }

            _predictedState = portalPredicted;

            _renderFromState = portalRenderFrom;
            _renderToState = portalRenderTo;
            _renderedState = portalRendered;
            _inputOnlyState = portalInputOnly;
            // Acceleration samples across the jump would mix two frames of reference, so a new
            // generation starts.
            ResetFlightAcceleration();
            _lastStepAccelerationMps2 = Vector2.zero;
            AppliedPropulsion = default;

            // Keep _inputBuffer and sequences intact; exact continuity is already preserved by the pure rigid transform.
            return true;
        }

        /// <summary>
        /// Angular velocity, angular momentum and turn direction are unchanged by a rotation in the
        /// plane and are copied through from s.
        /// </summary>
        private static PredictedState PortalTransformState(in PredictedState s, Vector2 srcGatePos, Vector2 dstGatePos, float deltaRad)
        {
            PredictedState r = s;
            r.Position = GatePortalMath.TransformPoint(s.Position, srcGatePos, dstGatePos, deltaRad);
            r.Velocity = GatePortalMath.Rotate(s.Velocity, deltaRad);
            r.LinearMomentum = GatePortalMath.Rotate(s.LinearMomentum, deltaRad);
            r.Rotation = GatePortalMath.TransformYaw(s.Rotation, deltaRad);
            return r;
        }

        /// <summary>
        /// Existing states are not rewrapped here; the new size applies at the next integration,
        /// sample or distance calculation.
        /// </summary>
        public void SetTopology(bool isToroidal, float worldWidth = 100000f, float worldHeight = 100000f)
        {
            _isToroidal = isToroidal;
            _worldWidth = worldWidth;
            _worldHeight = worldHeight;
        }

        /// <summary>
        /// On an actual change, the render track restarts idle from the last sampled pose.
        /// Unfreezing hands it the predicted velocities and lets it extrapolate; freezing makes
        /// sampling hold the pose with zero velocity.
        /// </summary>
        public void SetFrozen(bool frozen)
        {
            if (frozen != _frozen && _isInitialized)
            {
                PredictedState continuation = _renderedState;
                if (!frozen)
                {
                    continuation.Velocity = _predictedState.Velocity;
                    continuation.AngularVelocity = _predictedState.AngularVelocity;
                }

                StartRenderedContinuation(continuation, startTimeMs: 0, hasTimeAnchor: false,
                    continueIdle: !frozen);
            }

            _frozen = frozen;
            if (frozen)
            {
                _lastStepAccelerationMps2 = Vector2.zero;
                AppliedPropulsion = default;
            }
        }

        /// <summary>
        /// Samples RenderTimeMs for the segment start time and uses context version 0.
        /// </summary>
        public PredictedState ApplyInput(in IntentFrame frame, float deltaTime)
        {
            return ApplyInput(in frame, deltaTime, RenderTimeMs);
        }

        /// <summary>
        /// Context version 0 labels the buffered frame as belonging to no particular context.
        /// </summary>
        public PredictedState ApplyInput(in IntentFrame frame, float deltaTime, double nowMs)
        {
            return ApplyInput(in frame, deltaTime, nowMs, 0, true);
        }

        public PredictedState ApplyInput(in IntentFrame frame, float deltaTime, double nowMs, ulong contextVersion)
        {
            return ApplyInput(in frame, deltaTime, nowMs, contextVersion, true);
        }

        /// <summary>
        /// allowFlightAcceleration false still steps and commits the c′ baseline but suppresses
        /// publishing a sample for this step.
        /// </summary>
        internal PredictedState ApplyInput(
            in IntentFrame frame,
            float deltaTime,
            double nowMs,
            ulong contextVersion,
            bool allowFlightAcceleration)
        {
            // The sequence must lie in the absolute range that SimulationTickRange accepts.
            SimulationTickRange.RequireAbsolute(frame.Sequence);
            // An already-represented or outside-schedule unlabelled input is inert.
            if (!CanApplySequence(frame.Sequence))
            {
                return _predictedState;
            }

            // Picks up a mass or inertia change before this step integrates with the new values.
            RefreshMassRepresentation();

            if (!_isInitialized)
            {
                return default;
            }
            // A non-positive or non-finite deltaTime, or any non-finite axis, drops the frame
            // without buffering it.
            if (!IsFiniteInput(frame, deltaTime))
            {
                AppliedPropulsion = default;
                return _predictedState;
            }

            // Frozen input is not buffered, so it is never replayed after a later Reconcile
            // either.
            if (_frozen)
            {
                _lastStepAccelerationMps2 = Vector2.zero;
                AppliedPropulsion = default;
                return _predictedState;
            }

            // The saved copy carries the caller's deltaTime, so a replay after Reconcile
            // integrates over the same step length as the live step did.
            var inputToSave = new IntentFrame(
                frame.Sequence,
                frame.TimestampMs,
                frame.Thrust,
                frame.StrafeX,
                frame.StrafeY,
                frame.YawInput,
                frame.FlightAssist,
                deltaTime,
                frame.YawKind,
                frame.YawHeadingRad);
            _inputBuffer.Push(ref inputToSave, contextVersion);
            // The scale is looked up from this frame's own sequence and shared by the three
            // integrations below.
            var f2Scale = F2ScaleFor(inputToSave.Sequence);

            // Samples the current segment at nowMs first, so the new segment starts where the ship
            // is drawn now and not where the old segment was meant to end.
            ComputeRenderedAt(nowMs);

            // Velocity and heading before the step, used for the finite-difference acceleration
            // and its split along the heading.
            Vector2 acceptedVelocity = _predictedState.Velocity;
            float acceptedHeading = _predictedState.Rotation;
            bool captureAcceleration = CapturesFlightAcceleration;
            var metadata = default(AccelerationStepMetadata);
            AppliedPropulsion = IntegratePhysics(
                ref _predictedState,
                inputToSave,
                deltaTime,
                true,
                f2Scale,
                captureAcceleration,
                out metadata);
            double completedStepAtS = captureAcceleration
                ? _accelerationClock()
                : 0;
            AppliedPropulsionVersion++;
            // Finite-difference acceleration: a velocity going from (10, 0) to (10.5, 0) over 1/60
            // s gives (30, 0) m/s². A non-finite result is stored as zero.
            Vector2 acceleration = (_predictedState.Velocity - acceptedVelocity) / deltaTime;
            _lastStepAccelerationMps2 = float.IsFinite(acceleration.x)
                && float.IsFinite(acceleration.y)
                ? acceleration
                : Vector2.zero;
            if (captureAcceleration)
            {
                long step = ++_ordinaryStep;
                float baselineCPrime = metadata.BaselineCPrime;
                // A new sample needs this step's baseline to be positive and equal to the
                // committed one. A match with a non-finite acceleration stores 0, so the next step
                // cannot match either; otherwise this step's baseline is committed.
                bool baselineMatchesCommittedStep = baselineCPrime > 0f
                    && baselineCPrime == _flightAccelerationBaselineCPrime;
                bool finiteAcceleration = IsFiniteVec2(acceleration);
                _flightAccelerationBaselineCPrime =
                    baselineMatchesCommittedStep && !finiteAcceleration
                        ? 0f
                        : baselineCPrime;
                // Stun revokes the latest sample instead of publishing a new one.
                if (metadata.ControlLost)
                {
                    RevokeFlightAcceleration();
                }
                else if (allowFlightAcceleration &&
                    baselineMatchesCommittedStep &&
                    finiteAcceleration)
                {
                    PublishFlightAcceleration(
                        step,
                        acceptedHeading,
                        acceptedVelocity,
                        acceleration,
                        completedStepAtS,
                        metadata);
                }
            }
            // The input-only track steps without flight assist and without acceleration capture.
            IntegratePhysics(ref _inputOnlyState, inputToSave, deltaTime, false, f2Scale);

            // The segment lasts one step in milliseconds, floored at MinSegmentDurationMs; a step
            // of 1/60 s gives about 16.67 ms.
            float segmentDurationMs = Mathf.Max(deltaTime * 1000f, MinSegmentDurationMs);
            // Sampling updates velocity but not momentum, so the drawn pose has its momentum
            // rebuilt before it is stepped with the same input, flight assist on.
            PredictedState visualTarget = _renderedState;
            ReconstructMomentum(ref visualTarget);
            IntegratePhysics(ref visualTarget, inputToSave, deltaTime, true, f2Scale);
            // The target before easing, kept for measuring the applied correction and for the
            // anti-reversal check.
            PredictedState idealVisualTarget = visualTarget;
            StepVisualTargetTowardsPredicted(ref visualTarget, deltaTime);
            _renderFromState = _renderedState;
            _renderToState = visualTarget;

            bool antiReversalClamped = false;
            // If easing would drag the drawn ship against its direction of travel while the pilot
            // is not reversing, the target keeps its uncorrected position; rotation and velocity
            // keep their correction.
            if (ShouldBlockBackwardVisualPull(idealVisualTarget.Position, visualTarget.Position, inputToSave))
            {
                _renderToState.Position = idealVisualTarget.Position;
                antiReversalClamped = true;
            }

            // The new segment is anchored at nowMs, and position and rotation both span one step.
            _renderSegmentStartMs = nowMs;
            _renderPositionDurationMs = segmentDurationMs;
            _renderRotationDurationMs = segmentDurationMs;
            _renderSegmentMode = RenderSegmentMode.ApplyInput;
            _renderSegmentHasTimeAnchor = true;
            _renderIdleContinues = false;

            // Debt is what remains between the segment end and the prediction; applied correction
            // is how far easing moved the target from the uneased one, which is 0 when the clamp
            // fired.
            float applyInputCorrectionDebtM = ToroidalDistance(_renderToState.Position, _predictedState.Position);
            float applyInputPositionCorrectionM = ToroidalDistance(idealVisualTarget.Position, _renderToState.Position);
            EmitReconcileEvent(
                ReconcileEventKind.ApplyInputRebase,
                nowMs,
                ToroidalDistance(_renderedState.Position, _predictedState.Position),
                antiReversalClamped: antiReversalClamped,
                teleportSnap: false,
                correctionDebtMAfterEvent: applyInputCorrectionDebtM,
                appliedPositionCorrectionM: applyInputPositionCorrectionM);
            if (antiReversalClamped)
            {
                EmitReconcileEvent(
                    ReconcileEventKind.AntiReversalClamp,
                    nowMs,
                    ToroidalDistance(_renderedState.Position, _predictedState.Position),
                    antiReversalClamped: true,
                    teleportSnap: false,
                    correctionDebtMAfterEvent: ToroidalDistance(_renderToState.Position, _predictedState.Position),
                    appliedPositionCorrectionM: applyInputPositionCorrectionM);
            }

            return _predictedState;
        }

        /// <summary>
        /// Builds one event and calls each subscriber separately, so one that throws is logged with
        /// Debug.LogException and the rest still run. Nothing is built when there are no
        /// subscribers.
        /// </summary>
        private void EmitReconcileEvent(
            ReconcileEventKind kind,
            double timeMs,
            float preReconcileErrorM,
            bool antiReversalClamped,
            bool teleportSnap,
            float correctionDebtMAfterEvent,
            float appliedPositionCorrectionM = 0)
        {
            // Copies the delegate into a local, so subscribing or unsubscribing during dispatch
            // does not change this round.
            var handler = OnReconcile;
            if (handler == null)
            {
                return;
            }

            var evt = new ReconcileEvent(
                kind,
                timeMs,
                preReconcileErrorM,
                antiReversalClamped,
                teleportSnap,
                correctionDebtMAfterEvent,
                appliedPositionCorrectionM);
            var subscribers = handler.GetInvocationList();
            for (int i = 0; i < subscribers.Length; i++)
            {
                try
                {
                    ((Action<ReconcileEvent>)subscribers[i])(evt);
                }
                catch (Exception exception)
                {
                    Debug.LogException(exception);
                }
            }
        }

        public void Reconcile(in PredictedState serverState, ulong lastProcessedSequence, long serverTimestampMs)
        {
            // Samples RenderTimeMs and disables the F2 tick and context handling.
            Reconcile(serverState, lastProcessedSequence, serverTimestampMs, RenderTimeMs);
        }

        public void Reconcile(in PredictedState serverState, ulong lastProcessedSequence, long serverTimestampMs, double nowMs)
        {
            // Snapshot tick 0 and context 0 skip the stale-snapshot check, the tick and ack update
            // and the context filtering.
            Reconcile(in serverState, lastProcessedSequence, serverTimestampMs, nowMs, 0, 0);
        }

        public void Reconcile(
            in PredictedState serverState,
            ulong lastProcessedSequence,
            long serverTimestampMs,
            ulong snapshotTick,
            ulong contextVersion)
        {
            Reconcile(in serverState, lastProcessedSequence, serverTimestampMs, RenderTimeMs, snapshotTick, contextVersion);
        }

        /// <summary>
        /// Test-injectable render vclock. When unset, the render clock or
        /// <see cref="NowMs"/> (realtime) is sampled; a unit test overrides this to make
        /// <see cref="GetVisualState()"/> deterministic without any timing wait.
        /// </summary>
        internal Func<double> ClockForTests { get; set; }

        /// <summary>
        /// Time source order: the test clock, then the render clock, then the wall clock in
        /// milliseconds.
        /// </summary>
        internal double RenderTimeMs => ClockForTests?.Invoke()
            ?? _renderClock?.Invoke()
            ?? NowMs();

        public bool IsFrozen => _frozen;

        public void Reconcile(
            in PredictedState serverState,
            ulong lastProcessedSequence,
            long serverTimestampMs,
            double nowMs,
            ulong snapshotTick,
            ulong contextVersion)
        {
            // Both values must lie in the ranges that SimulationTickRange checks.
            SimulationTickRange.RequireWorld(snapshotTick);
            SimulationTickRange.RequireAbsolute(lastProcessedSequence);
            // Older world snapshots are ignored wholesale before their acknowledgement
            // can touch the buffer, age residents, or move the render target.
            if (snapshotTick != 0 && _f2SnapshotTick != 0 &&
                snapshotTick <= _f2SnapshotTick)
            {
                return;
            }

            // Only a range check: for each unacknowledged input, the future tick (snapshot tick
            // plus the input's distance past the acknowledgement) is computed and discarded, so an
            // out-of-range value shows up inside SimulationTickRange.AddWorld or the checked
            // subtraction before any state changes. Inputs from another context are skipped when
            // the context is about to change.
            var unacked = _inputBuffer.GetUnacked(lastProcessedSequence);
            var labels = _inputBuffer.GetUnackedLabels(lastProcessedSequence);
            for (int index = 0; index < unacked.Count; index++)
            {
                // Recovery of an already-aged input needs no second schedule aging.
                if (_f2Context && contextVersion != 0 && contextVersion != _f2ContextVersion &&
                    labels[index] != contextVersion)
                {
                    continue;
                }
                if (snapshotTick != 0)
                {
                    // checked makes a sequence difference that underflows throw OverflowException
                    // instead of wrapping around.
                    SimulationTickRange.AddWorld(snapshotTick, checked(unacked[index].Sequence - lastProcessedSequence));
                }
            }

            // A seamless handover changes mass while preserved inputs remain.
            RefreshMassRepresentation();

            // Stale or duplicate snapshots, whose timestamp is not newer, are dropped after the
            // range checks and the mass refresh, leaving the predicted state unchanged. The first
            // reconcile after Initialize passes because _hasReconciled was cleared there.
            if (_isInitialized && _hasReconciled && serverTimestampMs <= _lastReconcileServerTimestampMs)
            {
                return;
            }

            // A non-finite snapshot is ignored outright, even on first contact.
            if (!IsFiniteState(serverState))
            {
                return;
            }

            float preReconcileErrorM = 0f;
            // First contact without Initialize: the render track and the input-only track start at
            // the snapshot, and the error stays 0.
            if (!_isInitialized)
            {
                StartRenderedContinuation(serverState, 0, hasTimeAnchor: false, continueIdle: false);
                _inputOnlyState = serverState;
                ReconstructMomentum(ref _inputOnlyState);
            }
            else
            {
                // Otherwise the error is measured twice: the raw prediction miss feeds the
                // diagnostics average, and the miss of the drawn pose goes into the event.
                ComputeRenderedAt(nowMs);
                float uncorrected = ToroidalDistance(_predictedState.Position, serverState.Position);
                _correctionAccumulator += uncorrected;
                _correctionSamples++;
                preReconcileErrorM = ToroidalDistance(_renderedState.Position, serverState.Position);
            }

            // The snapshot becomes the new base, with its momentum rebuilt from its velocities and
            // the flight-acceleration baseline reset to it.
            _predictedState = serverState;
            ReconstructMomentum(ref _predictedState, fromSnapshot: true);
            // A turn direction belongs to the local player's seat, never to the telemetry
            // stream; re-anchor it on every epoch, server or replacement.
            _predictedState.TurnDir = YawControlLaw.NormalizeTurnDir(_physicsConfig.TurnDirAnchor);
            _isInitialized = true;
            _lastReconcileServerTimestampMs = serverTimestampMs;
            _hasReconciled = true;
            // A snapshot with tick 0 leaves the tick and ack pair that F2FrameTick uses untouched.
            if (snapshotTick != 0)
            {
                _f2SnapshotTick = snapshotTick;
                _f2AckSequence = lastProcessedSequence;
            }
            // In F2 context, a new context version drops buffered inputs labelled with any other
            // context before replay.
            if (_f2Context && contextVersion != 0 && contextVersion != _f2ContextVersion)
            {
                _inputBuffer.RemoveOtherContexts(contextVersion);
                _f2ContextVersion = contextVersion;
            }

            // Collected before Acknowledge removes them; these are the inputs the server had not
            // yet applied when it produced the snapshot.
            var toReplay = _inputBuffer.GetUnacked(lastProcessedSequence);

            _inputBuffer.Acknowledge(lastProcessedSequence);

            // Replays on top of the snapshot in buffer order, each step scaled at its own frame
            // tick. Replay publishes no acceleration samples and fires no events; a frozen engine
            // discards the inputs instead.
            if (!_frozen)
            {
                for (int i = 0; i < toReplay.Count; i++)
                {
                    var replay = toReplay[i];
                    float stepDelta = replay.DeltaTime > 0f ? replay.DeltaTime : DefaultDtSec;
                    var f2Scale = F2ScaleFor(replay.Sequence);
                    var metadata = default(AccelerationStepMetadata);
                    AppliedPropulsion = IntegratePhysics(
                        ref _predictedState,
                        replay,
                        stepDelta,
                        true,
                        f2Scale,
                        CapturesFlightAcceleration,
                        out metadata);
                    // Each replayed step's baseline becomes the committed one, so the next live
                    // step compares against the end of the replay.
                    if (CapturesFlightAcceleration)
                    {
                        _flightAccelerationBaselineCPrime = metadata.BaselineCPrime;
                    }
                    AppliedPropulsionVersion++;
                }
            }
            else
            {
                _inputBuffer.Reset();
            }

            // An idle track that is extrapolating restarts from its current sampled pose with the
            // corrected velocities, so it keeps moving at the new speed instead of the old one.
            if (_renderSegmentMode == RenderSegmentMode.Idle && _renderIdleContinues && !_frozen)
            {
                var visualAtServer = SampleRenderedSegment(nowMs);
                visualAtServer.Velocity = _predictedState.Velocity;
                visualAtServer.AngularVelocity = _predictedState.AngularVelocity;
                StartRenderedContinuation(visualAtServer, nowMs, hasTimeAnchor: true, continueIdle: true);
            }

            // Beyond TeleportThresholdM (500 m by default) the render track jumps to the
            // prediction and the acceleration history restarts. Otherwise the remaining gap is
            // left for later ApplyInput segments to close.
            if (ToroidalDistance(_renderedState.Position, _predictedState.Position) > _correctionConfig.TeleportThresholdM)
            {
                StartRenderedContinuation(_predictedState, nowMs, hasTimeAnchor: true, continueIdle: false);
                ResetFlightAcceleration();
                _lastStepAccelerationMps2 = Vector2.zero;
                AppliedPropulsion = default;
                EmitReconcileEvent(
                    ReconcileEventKind.ReconcileTeleport,
                    nowMs,
                    preReconcileErrorM,
                    antiReversalClamped: false,
                    teleportSnap: true,
                    correctionDebtMAfterEvent: 0f,
                    appliedPositionCorrectionM: 0f);
            }
            else
            {
                // Reported as debt; nothing is corrected at reconcile time, so the applied
                // correction is 0.
                float reconcileDebt = ToroidalDistance(_renderedState.Position, _predictedState.Position);
                EmitReconcileEvent(
                    ReconcileEventKind.ReconcileOrdinary,
                    nowMs,
                    preReconcileErrorM,
                    antiReversalClamped: false,
                    teleportSnap: false,
                    correctionDebtMAfterEvent: reconcileDebt,
                    appliedPositionCorrectionM: 0f);
            }
        }

        public F2FlightSchedule F2Schedule => _f2Schedule;
        public bool F2Context => _f2Context;

        /// <summary>F2-context integration steps the engine could not scale for lack of a schedule
        /// (a handover's teardown-to-console gap). Read-only detection for callers and tests.</summary>
        public int StepsWithoutF2Schedule { get; private set; }
        public bool HasF2Schedule => _f2Schedule != null;

        /// <summary>Live steps the schedule actually scaled (tests).</summary>
        public int F2ScaledSteps { get; private set; }

        /// <summary>
        /// Replaces the schedule and the context flag without touching the tick and ack pair. A
        /// null schedule in F2 context makes steps run unscaled and counts them in
        /// StepsWithoutF2Schedule.
        /// </summary>
        public void SetF2Schedule(F2FlightSchedule schedule, bool f2Context)
        {
            _f2Schedule = schedule;
            _f2Context = f2Context;
        }

        /// <summary>
        /// After a reconcile that carried a tick, only sequences past the acknowledged one pass,
        /// and only while their derived tick stays within MaxWorldTick. For example, ack 100 at
        /// tick 5000 accepts 101 through 100 + (MaxWorldTick − 5000). Before such a reconcile, any
        /// sequence within the cap passes unless a schedule's base tick has reached MaxWorldTick.
        /// </summary>
        public bool CanApplySequence(ulong sequence)
        {
            if (sequence > MaxAbsoluteSequence)
            {
                return false;
            }
            if (_hasReconciled && _f2SnapshotTick != 0)
            {
                // Written as a subtraction so the check itself cannot overflow the way snapshot
                // tick plus distance could.
                return sequence > _f2AckSequence &&
                    sequence - _f2AckSequence <=
                        MaxWorldTick - _f2SnapshotTick;
            }
            return _f2Schedule == null ||
                _f2Schedule.BaseTick < MaxWorldTick;
        }

        /// <summary>The exact cached server tick of a labelled sequence. Zero is
        /// "schedule unavailable". Schedule-less sequences age one tick from the last
        /// represented tick. O(1), no allocation.</summary>
        public ulong F2FrameTick(ulong sequence)
        {
            // The sequence must lie in the absolute range that SimulationTickRange accepts.
            SimulationTickRange.RequireAbsolute(sequence);
            // Before a reconcile that carried a tick, every sequence maps to the tick after the
            // schedule's base tick.
            if (!_hasReconciled || _f2SnapshotTick == 0)
            {
                return _f2Schedule == null ?
                    0 : SimulationTickRange.AddWorld(_f2Schedule.BaseTick, 1);
            }
            // Acknowledged sequences share the snapshot tick, and later ones count up from it: ack
            // 100 at tick 5000 puts sequence 103 at tick 5003.
            if (sequence <= _f2AckSequence)
            {
                return _f2SnapshotTick;
            }
            return SimulationTickRange.AddWorld(
                _f2SnapshotTick,
                checked(sequence - _f2AckSequence));
        }

        /// <summary>
        /// Reads the availability of the four power channels at the frame's tick. Without a
        /// schedule it returns the inactive scale and, in F2 context, counts the unscaled step.
        /// </summary>
        private F2ChannelScale F2ScaleFor(ulong sequence)
        {
            if (_f2Schedule == null)
            {
                if (_f2Context)
                {
                    StepsWithoutF2Schedule++;
                }
                return F2ChannelScale.None;
            }
            ulong frameTick = F2FrameTick(sequence);
            return new F2ChannelScale(
                _f2Schedule.AvailabilityAt(frameTick, (int)F2GenericChannel.PowerForward),
                _f2Schedule.AvailabilityAt(frameTick, (int)F2GenericChannel.PowerReverse),
                _f2Schedule.AvailabilityAt(frameTick, (int)F2GenericChannel.PowerLateral),
                _f2Schedule.AvailabilityAt(frameTick, (int)F2GenericChannel.PowerYaw));
        }

        /// <summary>
        /// keepContext true preserves _f2Context; the schedule, the tick and ack pair and the
        /// context version are always cleared.
        /// </summary>
        private void ResetF2(bool keepContext = false)
        {
            _f2Schedule = null;
            if (!keepContext)
            {
                _f2Context = false;
            }
            _f2SnapshotTick = 0;
            _f2AckSequence = 0;
            _f2ContextVersion = 0;
        }

        public PredictedState GetVisualState()
        {
            if (!_isInitialized)
            {
                return default;
            }

            return GetVisualState(RenderTimeMs);
        }

        public PredictedState GetVisualState(double nowMs)
        {
            if (!_isInitialized)
            {
                return default;
            }

            // Sampling also fixes the segment start time if it has not been anchored yet.
            ComputeRenderedAt(nowMs);
            return _renderedState;
        }

        /// <summary>
        /// Returns the raw prediction with no initialisation check, so after ClearForReset it still
        /// holds the last value.
        /// </summary>
        public PredictedState GetAuthoritativePredictedState()
        {
            return _predictedState;
        }

        /// <summary>
        /// Advances the cached _renderedState to currentTimeMs and discards the sampled value.
        /// </summary>
        public void TickVisual(double currentTimeMs)
        {
            if (!_isInitialized)
            {
                return;
            }

            GetVisualState(currentTimeMs);
        }

        /// <summary>
        /// Reading resets the accumulators, so each call reports only the reconciles since the
        /// previous call; errors of 0.2 m and 0.4 m give AvgErrorM 0.3 and a sample count of 2.
        /// </summary>
        public PredictionDiagnostics GetDiagnostics()
        {
            int sampleCount = _correctionSamples;
            float avgError = _correctionSamples > 0 ? _correctionAccumulator / _correctionSamples : 0f;

            var diag = new PredictionDiagnostics
            {
                AvgErrorM = avgError,
                InputQueueLen = _inputBuffer.Count,
                ReconcileSampleCount = sampleCount,
            };

            _correctionAccumulator = 0;
            _correctionSamples = 0;

            return diag;
        }

        /// <summary>
        /// Same step without acceleration capture; the metadata is produced and thrown away.
        /// </summary>
        private AppliedPropulsionSample IntegratePhysics(
            ref PredictedState state,
            in IntentFrame input,
            float dt,
            bool applyFa,
            in F2ChannelScale f2Scale)
        {
            var ignored = default(AccelerationStepMetadata);
            return IntegratePhysics(ref state, in input, dt, applyFa, in f2Scale,
                false, out ignored);
        }

        /// <summary>
        /// Converts the state to shared kinematic types, builds the control input and the ship
        /// parameters, applies F2 scaling and flight assist, and steps ShipIntegrator once. It then
        /// copies the result back, wraps it in a toroidal world and reports how much propulsion was
        /// actually applied.
        /// </summary>
        private AppliedPropulsionSample IntegratePhysics(
            ref PredictedState state,
            in IntentFrame input,
            float dt,
            bool applyFa,
            in F2ChannelScale f2Scale,
            bool captureAcceleration,
            out AccelerationStepMetadata acceleration)
        {
            acceleration = default;
            // Counted before any validity check, so rejected steps are counted too.
            NominalIntegrations++;
            var shipState = new ShipKinematicState
            {
                Position = new ALRALOR.Shared.Math.Vector2(state.Position.x, state.Position.y),
                Rotation = state.Rotation,
                LinearMomentum = new ALRALOR.Shared.Math.Vector2(state.LinearMomentum.x, state.LinearMomentum.y),
                AngularMomentum = state.AngularMomentum,
                TurnDir = state.TurnDir,
            };

            // Any remaining stun time marks control as lost for the whole step.
            float stunTimeLeft = _physicsConfig.StunTimeLeftS;
            var controlInput = new ShipControl
            {
                Thrust = Mathf.Clamp(input.Thrust, -1f, 1f),
                StrafeX = Mathf.Clamp(input.StrafeX, -1f, 1f),
                StrafeY = Mathf.Clamp(input.StrafeY, -1f, 1f),
                YawKind = input.YawKind,
                YawInput = Mathf.Clamp(input.YawInput, -1f, 1f),
                YawHeadingRad = input.YawHeadingRad,
                ControlLost = stunTimeLeft > 0f,
            };

            // Nominal parameters are captured before F2 scaling, so the published nominal
            // accelerations ignore the schedule.
            var shipParams = BuildShipParams();
            if (captureAcceleration)
            {
                acceleration.Nominal = shipParams;
            }
            if (f2Scale.Active)
            {
                shipParams.ThrustForwardN *= f2Scale.Forward;
                shipParams.ThrustReverseN *= f2Scale.Reverse;
                shipParams.ThrustLateralN *= f2Scale.Lateral;
                shipParams.YawAccelRadPerSec2 *= f2Scale.Yaw;
                F2ScaledSteps++;
            }

            // With flight assist on, stun zeroes the linear commands. Otherwise, when the
            // configuration reports valid flight-assist data, Thrust and StrafeX are taken from
            // FlightAssistLaw's result.
            if (applyFa)
            {
                if (controlInput.ControlLost)
                {
                    controlInput.Thrust = 0f;
                    controlInput.StrafeX = 0f;
                    controlInput.StrafeY = 0f;
                }
                else if (_physicsConfig.HasValidFlightAssistTtx)
                {
                    var faParams = BuildFlightAssistParams();
                    var linear = FlightAssistLaw.Apply(
                        ref controlInput,
                        new ALRALOR.Shared.Math.Vector2(state.Velocity.x, state.Velocity.y),
                        state.Rotation,
                        ref shipParams,
                        ref faParams,
                        dt,
                        input.FlightAssist);

                    controlInput.Thrust = linear.Thrust;
                    controlInput.StrafeX = linear.StrafeX;
                }
            }

            // Angular momentum before the step, used to measure how much of the requested yaw
            // impulse was delivered.
            float angularMomentumBefore = shipState.AngularMomentum;
            float routineCPrime = _physicsConfig.CPrimeMps;
            ShipIntegrator.Step(ref shipState, ref controlInput, ref shipParams, routineCPrime, dt);

            state.Position = new Vector2(shipState.Position.X, shipState.Position.Y);
            state.Rotation = shipState.Rotation;
            state.Velocity = new Vector2(shipState.LinearVelocity.X, shipState.LinearVelocity.Y);
            state.AngularVelocity = shipState.AngularVelocity;
            state.LinearMomentum = new Vector2(shipState.LinearMomentum.X, shipState.LinearMomentum.Y);
            state.AngularMomentum = shipState.AngularMomentum;
            // Anchored server-side; carried through so a prediction never silently flips it.
            state.TurnDir = shipState.TurnDir;

            // One add or subtract per axis brings back positions that overshot the edge by less
            // than one world width; WrapPosition uses a modulo for larger offsets.
            if (_isToroidal)
            {
                float halfW = _worldWidth * 0.5f;
                float halfH = _worldHeight * 0.5f;
                if (state.Position.x > halfW)
                {
                    state.Position.x -= _worldWidth;
                }
                else if (state.Position.x < -halfW)
                {
                    state.Position.x += _worldWidth;
                }

                if (state.Position.y > halfH)
                {
                    state.Position.y -= _worldHeight;
                }
                else if (state.Position.y < -halfH)
                {
                    state.Position.y += _worldHeight;
                }
            }

            // The baseline is only computed for a positive finite dt; otherwise it stays 0 and
            // blocks publication.
            if (captureAcceleration)
            {
                acceleration.ControlLost = controlInput.ControlLost;
                if (float.IsFinite(dt) && dt > 0f)
                {
                    acceleration.BaselineCPrime = FlightAccelerationBaselineCPrime(
                        state,
                        shipParams.MassKg,
                        shipParams.InertiaKgm2,
                        routineCPrime);
                }
            }

            // The yaw impulse that full yaw acceleration would deliver in dt: dt 0.02 s at 1
            // rad/s² with 1e6 kg·m² gives 2e4.
            float intendedYawMomentum = dt * shipParams.YawAccelRadPerSec2 * shipParams.YawTorqueInertiaKgm2;
            // Any invalid configuration, step or result yields the default sample: all zeros with
            // IsValid false.
            if (!float.IsFinite(routineCPrime) || routineCPrime <= 0f ||
                !float.IsFinite(shipParams.MassKg) || shipParams.MassKg <= 0f ||
                !float.IsFinite(shipParams.InertiaKgm2) ||
                !float.IsFinite(dt) || dt <= 0f ||
                !float.IsFinite(intendedYawMomentum) ||
                !IsFiniteState(state))
            {
                return default;
            }
            // The fraction of that impulse actually gained: a rise of 1e4 against 2e4 gives 0.5.
            // It is negative when momentum fell, and AppliedPropulsionSample clamps it to [−1, 1].
            float yawFraction = intendedYawMomentum > 0f
                ? (shipState.AngularMomentum - angularMomentumBefore) / intendedYawMomentum
                : 0f;
            // The longitudinal command counts only if the engine in its direction has thrust, so
            // Thrust 0.7 with zero forward thrust reports 0; a Thrust of 0 selects the reverse
            // engine but reports 0 anyway.
            float longitudeCommand = (controlInput.Thrust > 0f ? shipParams.ThrustForwardN : shipParams.ThrustReverseN) > 0f
                ? controlInput.Thrust
                : 0f;
            // Lateral only reports StrafeX, and only when lateral thrust exists.
            float sidewaysEngaged = shipParams.ThrustLateralN > 0f ? controlInput.StrafeX : 0f;
            return new AppliedPropulsionSample(longitudeCommand, sidewaysEngaged, yawFraction);
        }

        /// <summary>
        /// Splits the step's acceleration into components along the entry heading (cos, sin) and
        /// across it (−sin, cos): heading 0 with acceleration (3, 4) gives 3 and 4. Nominal
        /// accelerations are thrust over mass per engine; mass is positive here because a matching
        /// positive baseline requires it.
        /// </summary>
        private void PublishFlightAcceleration(
            long step,
            float entryHeading,
            Vector2 entryVelocity,
            Vector2 acceleration,
            double completedAtS,
            in AccelerationStepMetadata metadata)
        {
            if (!float.IsFinite(entryHeading) || !IsFiniteVec2(entryVelocity) ||
                double.IsNaN(completedAtS) || double.IsInfinity(completedAtS)) return;
            float cos = Mathf.Cos(entryHeading); float sin = Mathf.Sin(entryHeading);
            float longitudinal = Vector2.Dot(acceleration, new Vector2(cos, sin));
            float lateral = Vector2.Dot(acceleration, new Vector2(-sin, cos));
            if (!float.IsFinite(longitudinal) || !float.IsFinite(lateral)) return;
            var p = metadata.Nominal;
            LatestFlightAcceleration = new FlightAccelerationSample(
                FlightAccelerationGeneration,
                step,
                completedAtS,
                longitudinal,
                lateral,
                Mathf.Abs(p.ThrustForwardN) / p.MassKg,
                Mathf.Abs(p.ThrustReverseN) / p.MassKg,
                Mathf.Abs(p.ThrustLateralN) / p.MassKg);
        }

        /// <summary>
        /// Reverse thrust is made non-negative with Abs; every other value passes through as the
        /// provider gives it.
        /// </summary>
        private ShipParams BuildShipParams()
        {
            return new ShipParams
            {
                MassKg = _physicsConfig.MassKg,
                InertiaKgm2 = _physicsConfig.InertiaKgm2,
                ThrustForwardN = _physicsConfig.ThrustForwardN,
                ThrustReverseN = Mathf.Abs(_physicsConfig.ThrustReverseN),
                ThrustLateralN = _physicsConfig.ThrustLateralN,
                YawAccelRadPerSec2 = _physicsConfig.AngularAccelRadPerSec2,
                YawTorqueInertiaKgm2 = _physicsConfig.YawTorqueInertiaKgm2,
                YawOmegaMaxRadPerSec = _physicsConfig.YawOmegaMaxRadPerSec,
                YawStopTimeS = _physicsConfig.YawStopTimeS,
                YawCourseEpsRad = _physicsConfig.YawCourseEpsRad,
                YawAntipodeEpsRad = _physicsConfig.YawAntipodeEpsRad
            };
        }

        /// <summary>
        /// Limits and braking times fed to FlightAssistLaw; the provider's defaults are large
        /// enough that the speed and g limits do not bind.
        /// </summary>
        private FlightAssistParams BuildFlightAssistParams()
        {
            return new FlightAssistParams
            {
                SpeedLimitForwardMps = _physicsConfig.SpeedLimitForwardMps,
                SpeedLimitReverseMps = _physicsConfig.SpeedLimitReverseMps,
                SpeedLimitLateralMps = _physicsConfig.SpeedLimitLateralMps,
                CrewGLimitLinearG = _physicsConfig.CrewGLimitLinearG,
                ComfortableBrakingTimeS = _physicsConfig.ComfortableBrakingTimeS,
                EmergencyBrakingTimeS = _physicsConfig.EmergencyBrakingTimeS,
                ComfortableLateralDampingAccelMps2 = _physicsConfig.ComfortableLateralDampingAccelMps2,
                CoastDeadzoneMps = _physicsConfig.CoastDeadzoneMps,
            };
        }

        /// <summary>
        /// Re-derive the momentum representation from the state's velocities and the body:
        /// <c>L = ω·I</c> and <c>p = mγ(v)·v</c> with the body's own refreshed
        /// <c>c′</c>.
        /// </summary>
        private void ReconstructMomentum(ref PredictedState state, bool fromSnapshot = false)
        {
            var velocity = new ALRALOR.Shared.Math.Vector2(state.Velocity.x, state.Velocity.y);
            float mass = _physicsConfig.MassKg;
            float cPrime = _physicsConfig.CPrimeMps;
            var momentum = RelativisticMath.VelocityToMomentum(velocity, mass, cPrime);
            state.LinearMomentum = new Vector2(momentum.X, momentum.Y);

            float inertia = _physicsConfig.InertiaKgm2;
            state.AngularMomentum = state.AngularVelocity * inertia;

            // Only states built from snapshots reset the flight-acceleration baseline; rebuilding
            // render copies or the input-only copy leaves it alone.
            if (fromSnapshot && CapturesFlightAcceleration)
            {
                _flightAccelerationBaselineCPrime =
                    FlightAccelerationBaselineCPrime(state, mass, inertia, cPrime);
            }
        }

        /// <summary>
        /// Returns c′ when c′ and mass are finite and positive and inertia, the state and its
        /// angular momentum are finite; otherwise 0, which never matches in ApplyInput and so
        /// blocks publication.
        /// </summary>
        private static float FlightAccelerationBaselineCPrime(
            in PredictedState state,
            float mass,
            float inertia,
            float cPrime)
        {
            return float.IsFinite(cPrime) && cPrime > 0f &&
                float.IsFinite(mass) && mass > 0f &&
                float.IsFinite(inertia) &&
                IsFiniteState(state) && float.IsFinite(state.AngularMomentum)
                ? cPrime
                : 0f;
        }

        /// <summary>
        /// Establish (or extend) the render segment evaluated at <paramref name="nowMs"/>.
        /// </summary>
        private void ComputeRenderedAt(double nowMs)
        {
            // The first sample after an unanchored start fixes the segment start to now, so
            // elapsed time begins at zero.
            if (!_renderSegmentHasTimeAnchor)
            {
                _renderSegmentStartMs = nowMs;
                _renderSegmentHasTimeAnchor = true;
            }

            _renderedState = SampleRenderedSegment(nowMs);
        }

        /// <summary>
        /// Collapses the segment to a single pose: from, to and rendered all equal it, both
        /// durations are zero and the mode is Idle. continueIdle chooses between extrapolating with
        /// the pose's own velocity and holding it still.
        /// </summary>
        private void StartRenderedContinuation(
            in PredictedState state,
            double startTimeMs,
            bool hasTimeAnchor,
            bool continueIdle = false)
        {
            _renderedState = state;
            _renderFromState = state;
            _renderToState = state;
            _renderSegmentStartMs = startTimeMs;
            _renderPositionDurationMs = 0;
            _renderRotationDurationMs = 0;
            _renderSegmentMode = RenderSegmentMode.Idle;
            _renderSegmentHasTimeAnchor = hasTimeAnchor;
            _renderIdleContinues = continueIdle;
        }

        /// <summary>
        /// Pure sampler: evaluates the current render segment at <paramref name="nowMs"/>.
        /// </summary>
        internal PredictedState SampleRenderedSegment(double nowMs)
        {
            PredictedState current = _renderedState;
            // Frozen: the target pose is held with zero velocities, whatever time is asked for.
            if (_frozen)
            {
                current.Position = _renderToState.Position;
                current.Rotation = _renderToState.Rotation;
                current.Velocity = Vector2.zero;
                current.AngularVelocity = 0;
                return current;
            }

            // Idle and holding: the pose stays at the target, but the velocities come from the
            // prediction, so consumers still see the ship's motion.
            if (_renderSegmentMode == RenderSegmentMode.Idle && !_renderIdleContinues)
            {
                current.Position = _renderToState.Position;
                current.Rotation = _renderToState.Rotation;
                current.Velocity = _predictedState.Velocity;
                current.AngularVelocity = _predictedState.AngularVelocity;
                return current;
            }

            // An unanchored segment is sampled at zero elapsed time.
            float deltaTimeMs = _renderSegmentHasTimeAnchor
                ? (float)(nowMs - _renderSegmentStartMs)
                : 0f;

            // A time before the segment start back-extrapolates linearly from the start pose: −10
            // ms at 20 m/s places the ship 0.2 m behind it.
            if (deltaTimeMs < 0)
            {
                current.Position = WrapPosition(_renderFromState.Position
                    + (_renderFromState.Velocity * (deltaTimeMs / 1000f)));
                current.Rotation = NormalizeAngleRad(_renderFromState.Rotation
                    + (_renderFromState.AngularVelocity * (deltaTimeMs / 1000f)));
                current.Velocity = _renderFromState.Velocity;
                current.AngularVelocity = _renderFromState.AngularVelocity;
                return current;
            }

            // A duration at or below the floor counts as zero, so an Idle segment extrapolates
            // from its end pose at once.
            float posSeg = _renderPositionDurationMs <= MinSegmentDurationMs ? 0f : _renderPositionDurationMs;

            // Past the segment end, the pose extrapolates from the end state: 5 ms past the end at
            // (30, 0) m/s adds 0.15 m.
            if (deltaTimeMs >= posSeg)
            {
                float dt = (deltaTimeMs - posSeg) / 1000f;
                current.Position = _renderToState.Position + (_renderToState.Velocity * dt);
                current.Velocity = _renderToState.Velocity;
            }
            else
            {
                // The duration in seconds, floored at 1 ms. durationToUse is 1 for segments of at
                // least 1 ms and scales the tangents down for shorter ones: 0.5 ms gives 0.5.
                float duration = Mathf.Max(_renderPositionDurationMs / 1000f, 0.001f);
                float durationToUse = (_renderPositionDurationMs / 1000f) / duration;

                // The end point is moved to the copy nearest the start, so the curve takes the
                // short way across a wrap seam instead of crossing the whole world.
                Vector2 adjustedToPosition = AdjustTargetPositionForToroidal(_renderFromState.Position, _renderToState.Position);

                var curve = HermiteSpline.CreateHermiteCurve(
                    _renderFromState.Position,
                    _renderFromState.Velocity * durationToUse,
                    adjustedToPosition,
                    _renderToState.Velocity * durationToUse,
                    duration,
                    _renderSegmentStartMs);

                // t lies in [0, 1) here, because elapsed time is non-negative and below the
                // duration.
                float t = deltaTimeMs / _renderPositionDurationMs;

                current.Position = HermiteSpline.EvaluateHermite(curve, t);
                current.Velocity = HermiteSpline.EvaluateHermiteDerivative(curve, t) / durationToUse;
            }

            // The curve may run past the seam toward the adjusted end point, so the result is
            // wrapped back into range.
            if (_isToroidal)
            {
                current.Position = WrapPosition(current.Position);
            }

            // Rotation follows the same three cases as position, with its own duration and angle
            // normalisation.
            float rotSeg = _renderRotationDurationMs <= MinSegmentDurationMs ? 0f : _renderRotationDurationMs;

            if (deltaTimeMs >= rotSeg)
            {
                float dt = (deltaTimeMs - rotSeg) / 1000f;
                current.Rotation = NormalizeAngleRad(_renderToState.Rotation + (_renderToState.AngularVelocity * dt));
                current.AngularVelocity = _renderToState.AngularVelocity;
            }
            else
            {
                float duration = Mathf.Max(_renderRotationDurationMs / 1000f, 0.001f);
                float durationToUse = (_renderRotationDurationMs / 1000f) / duration;

                var curve = HermiteSpline.CreateRotationCurve(
                    _renderFromState.Rotation,
                    _renderFromState.AngularVelocity * durationToUse,
                    _renderToState.Rotation,
                    _renderToState.AngularVelocity * durationToUse,
                    duration,
                    _renderSegmentStartMs);

                float t = deltaTimeMs / _renderRotationDurationMs;

                current.Rotation = HermiteSpline.EvaluateRotationHermite(curve, t);
                current.AngularVelocity = HermiteSpline.EvaluateRotationHermiteDerivative(curve, t) / durationToUse;
            }

            return current;
        }

        /// <summary>
        /// Eases a one-step visual target toward the prediction. Past the teleport threshold it
        /// jumps; above 1 mm the gap shrinks by min(PosCorrectionSpeed·dt, MaxPosCorrectionPerStep,
        /// gap) metres; otherwise it snaps. With the defaults (speed 1, cap 5) and dt 1/60 s, a 2 m
        /// gap shrinks by about 0.0167 m.
        /// </summary>
        private void StepVisualTargetTowardsPredicted(ref PredictedState visualTarget, float dt)
        {
            float positionDiff = ToroidalDistance(visualTarget.Position, _predictedState.Position);

            if (positionDiff > _correctionConfig.TeleportThresholdM)
            {
                visualTarget.Position = _predictedState.Position;
            }
            else if (positionDiff > PosSnapThresholdM)
            {
                float maxStepFraction = Mathf.Max(_correctionConfig.PosCorrectionSpeed, 0.001f) * dt;
                // A cap of zero or less means no per-step limit.
                float leakCap = _correctionConfig.MaxPosCorrectionPerStep > 0f
                    ? _correctionConfig.MaxPosCorrectionPerStep
                    : float.PositiveInfinity;
                float stepCap = Mathf.Min(maxStepFraction, leakCap, positionDiff);
                float posLerpT = positionDiff > 0f ? Mathf.Clamp01(stepCap / positionDiff) : 1f;
                visualTarget.Position = LerpToroidalPosition(
                    visualTarget.Position,
                    _predictedState.Position,
                    posLerpT);
            }
            else
            {
                visualTarget.Position = _predictedState.Position;
            }

            float rotationDiff = Mathf.Abs(NormalizeAngleRad(_predictedState.Rotation - visualTarget.Rotation));
            if (rotationDiff > 0.0001f)
            {
                if (_correctionConfig.RotSettleTimeMs <= 0f)
                {
                    visualTarget.Rotation = _predictedState.Rotation;
                }
                else
                {
                    float timeS = Mathf.Max(_correctionConfig.RotSettleTimeMs / 1000f, 0.001f);
                    // rotLerpT = 1 − e^(−dt/τ). With τ = 2 s and dt = 1/60 s, about 0.0083 of the
                    // angle gap closes per step, so the error decays exponentially.
                    float rotLerpT = Mathf.Clamp01(1f - Mathf.Exp(-dt / timeS));
                    visualTarget.Rotation = LerpAngle(visualTarget.Rotation, _predictedState.Rotation, rotLerpT);
                }
            }
            else
            {
                visualTarget.Rotation = _predictedState.Rotation;
            }

            // Velocities always come from the prediction, so the segment's end tangents match the
            // predicted motion.
            visualTarget.Velocity = _predictedState.Velocity;
            visualTarget.AngularVelocity = _predictedState.AngularVelocity;
        }

        /// <summary>
        /// Length of the shortest wrapped offset, or plain Euclidean distance in an open world.
        /// </summary>
        private float ToroidalDistance(Vector2 a, Vector2 b)
        {
            Vector2 d = ToroidalDelta(a, b);
            return Mathf.Sqrt((d.x * d.x) + (d.y * d.y));
        }

        /// <summary>
        /// Moves along the shortest wrapped offset and rewraps once; in an open world this is
        /// ordinary Vector2.Lerp.
        /// </summary>
        private Vector2 LerpToroidalPosition(Vector2 from, Vector2 to, float t)
        {
            if (!_isToroidal)
            {
                return Vector2.Lerp(from, to, t);
            }

            float halfW = _worldWidth * 0.5f;
            float halfH = _worldHeight * 0.5f;
            Vector2 delta = ToroidalDelta(from, to);

            Vector2 result = from + (delta * t);
            if (result.x > halfW)
            {
                result.x -= _worldWidth;
            }
            else if (result.x < -halfW)
            {
                result.x += _worldWidth;
            }

            if (result.y > halfH)
            {
                result.y -= _worldHeight;
            }
            else if (result.y < -halfH)
            {
                result.y += _worldHeight;
            }

            return result;
        }

        /// <summary>
        /// Returns the copy of to that lies nearest to from across the seams, which can lie outside
        /// the wrapped range.
        /// </summary>
        private Vector2 AdjustTargetPositionForToroidal(Vector2 from, Vector2 to)
        {
            if (!_isToroidal)
            {
                return to;
            }

            Vector2 delta = ToroidalDelta(from, to);
            return from + delta;
        }

        /// <summary>
        /// C# % keeps the sign of the dividend. With width 100000, x = 130000 becomes 30000, and x
        /// = −70000 stays −70000 and then wraps to 30000.
        /// </summary>
        private Vector2 WrapPosition(Vector2 position)
        {
            if (!_isToroidal)
            {
                return position;
            }

            float halfW = _worldWidth * 0.5f;
            float halfH = _worldHeight * 0.5f;
            position.x %= _worldWidth;
            position.y %= _worldHeight;
            if (position.x > halfW)
            {
                position.x -= _worldWidth;
            }
            else if (position.x < -halfW)
            {
                position.x += _worldWidth;
            }

            if (position.y > halfH)
            {
                position.y -= _worldHeight;
            }
            else if (position.y < -halfH)
            {
                position.y += _worldHeight;
            }

            return position;
        }

        /// <summary>
        /// Shortest offset per axis: with width 100000, going from x = 49000 to x = −49000 gives
        /// −98000, which wraps to +2000.
        /// </summary>
        private Vector2 ToroidalDelta(Vector2 from, Vector2 to)
        {
            float dx = to.x - from.x;
            float dy = to.y - from.y;

            if (_isToroidal)
            {
                float halfW = _worldWidth * 0.5f;
                float halfH = _worldHeight * 0.5f;
                if (dx > halfW)
                {
                    dx -= _worldWidth;
                }
                else if (dx < -halfW)
                {
                    dx += _worldWidth;
                }

                if (dy > halfH)
                {
                    dy -= _worldHeight;
                }
                else if (dy < -halfH)
                {
                    dy += _worldHeight;
                }
            }

            return new Vector2(dx, dy);
        }

        /// <summary>
        /// True when the wrapped correction is longer than about 1 mm, the drawn speed is above the
        /// threshold, the pilot is not reversing, and the correction's direction has a dot product
        /// below −0.25 with the drawn velocity.
        /// </summary>
        private bool ShouldBlockBackwardVisualPull(Vector2 fromPosition, Vector2 toPosition, in IntentFrame intent)
        {
            Vector2 toroidalDelta = ToroidalDelta(fromPosition, toPosition);
            if (toroidalDelta.sqrMagnitude <= 1.0000001e-6f)
            {
                return false;
            }

            Vector2 speedDir = _renderedState.Velocity;
            float speed = speedDir.magnitude;
            if (speed <= AntiReversalSpeedMpsThreshold)
            {
                return false;
            }

            bool pilotReversing = intent.Thrust < -PilotReverseThreshold ||
                                  intent.StrafeY < -PilotBrakeThreshold;
            if (pilotReversing)
            {
                return false;
            }

            Vector2 speedUnit = speedDir / speed;
            Vector2 deltaUnit = toroidalDelta.normalized;
            float dot = (speedUnit.x * deltaUnit.x) + (speedUnit.y * deltaUnit.y);
            return dot < AntiReversalDotThreshold;
        }


        private static float NormalizeAngleRad(float angle)
        {
            return ALRALOR.Shared.Math.HermiteSpline.NormalizeAngleRad(angle);
        }

        private static float LerpAngle(float a, float b, float t)
        {
            return NormalizeAngleRad(ALRALOR.Shared.Math.HermiteSpline.LerpAngleRad(a, b, t));
        }

        /// <summary>
        /// DateTime ticks are 100 ns each, so dividing by 10000 yields milliseconds on the DateTime
        /// tick scale.
        /// </summary>
        private static double NowMs()
        {
            return DateTime.UtcNow.Ticks / 10000.0;
        }

        /// <summary>
        /// Angular momentum is not checked here; FlightAccelerationBaselineCPrime checks it
        /// separately.
        /// </summary>
        private static bool IsFiniteState(in PredictedState state)
        {
            return IsFiniteVec2(state.Position) &&
                   IsFiniteVec2(state.Velocity) &&
                   IsFiniteVec2(state.LinearMomentum) &&
                   float.IsFinite(state.Rotation) &&
                   float.IsFinite(state.AngularVelocity);
        }

        /// <summary>
        /// Checks the deltaTime argument for finite and positive, and the frame's own DeltaTime for
        /// finite only.
        /// </summary>
        private static bool IsFiniteInput(in IntentFrame frame, float deltaTime)
        {
            return float.IsFinite(deltaTime) &&
                deltaTime > 0f &&
                float.IsFinite(frame.Thrust) &&
                float.IsFinite(frame.StrafeX) &&
                float.IsFinite(frame.StrafeY) &&
                float.IsFinite(frame.YawInput) &&
                float.IsFinite(frame.YawHeadingRad) &&
                float.IsFinite(frame.DeltaTime);
        }

        private static bool IsFiniteVec2(UnityEngine.Vector2 value)
        {
            return float.IsFinite(value.x) && float.IsFinite(value.y);
        }
    }
}
