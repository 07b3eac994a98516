/*
 * Drives a flight-menu ship transfer through the shared FleetPreparationState held by the bound
 * NetworkBootstrap. Begin checks the ship and starts the state. In dedicated-sky mode it also
 * reserves a fleet sky on the current SkyRecipeStoreHost and asks the server for the target
 * sector's recipe, which OnFleetSkyPreparationReceived feeds into that host. Update either waits
 * for the ordinary sector sky or runs TickFleetSky until the host's fence completes, and then Send
 * issues the switch. After commit, TryCompletePresentation waits for snapshot, pose, visual,
 * camera snap and applied environment before marking the state ready, while OnStateChanged resets
 * presentation tracking and manages sky leases.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using ALRALOR.Network;
using ALRALOR.Network.World;
using ALRALOR.Game.SkyV7;
using ALRALOR.Shared.Proto;
using ALRALOR.Shared.Sky.V7.Runtime;

namespace ALRALOR.Game
{
    // Application-facing lifecycle for an explicit flight-menu ship transfer.
    //
    // With a dedicated fleet sky, the target sector's sky is prepared first and
    // the switch is sent only once its fence has closed.
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(1000)]
    public sealed class FleetPreparationController : MonoBehaviour, IFleetPreparationDriver
    {
        /// <summary>
        /// Looked up in the scene by Bind when it is not assigned in the inspector.
        /// </summary>
        [SerializeField] private NetworkBootstrap networkBootstrap;
        [SerializeField] private SectorSkyboxController sectorSky;

        /// <summary>
        /// Set only after registration with the bootstrap succeeds; State dereferences it, so most
        /// entry points return early while it is null.
        /// </summary>
        private NetworkBootstrap boundBootstrap;
        /// <summary>
        /// Lease on sectorSky for leasedSector; disposed when it is replaced or released.
        /// </summary>
        private IDisposable environmentLease;
        /// <summary>
        /// Host captured at Begin together with fleetSkyOperation and fleetSkySector; a zero
        /// operation means no fleet sky is held, and responses are then ignored.
        /// </summary>
        private SkyRecipeStoreHost fleetSky;
        private long fleetSkyOperation;
        private int fleetSkySector;
        private int leasedSector;
        /// <summary>
        /// Blocks a second Send while a switch is being awaited; Send clears it only if the
        /// operation is unchanged.
        /// </summary>
        private bool sendInProgress;
        /// <summary>
        /// Makes the commit handling in OnStateChanged run once per Begin.
        /// </summary>
        private bool observedCommit;
        /// <summary>
        /// Operation and confirmed-context version last seen by OnStateChanged; a change restarts
        /// the presentation clock and drops the camera snap request.
        /// </summary>
        private long presentationOperation;
        private ulong presentationVersion;
        private bool presentationClockStarted;
        private double presentationWaitStarted;
        private ShipVisualBinding visualBinding;
        private CameraFollow requestedCamera;
        private long cameraRequest;
        /// <summary>
        /// Start of the current wait, used for the handshake timeout and the fleet-sky deadline;
        /// reset by Begin, Retry, Send, commit and a lease taken after commit.
        /// </summary>
        private double waitStarted;
        /// <summary>
        /// Overall limit for dedicated-sky preparation, counted from waitStarted.
        /// </summary>
        private const double FleetSkyDeadlineSeconds = 60.0;

        private FleetPreparationState State
        {
            get { return boundBootstrap.FleetPreparation; }
        }

        private static double Now
        {
            // Real time since startup ignores Time.timeScale, so the timeouts keep running while
            // the game is paused.
            get { return Time.realtimeSinceStartupAsDouble; }
        }

        private void OnEnable()
        {
            Bind();
        }

        private void Bind()
        {
            // Idempotent, so OnEnable, Begin and every Update can call it.
            if (boundBootstrap != null) return;
            if (networkBootstrap == null) networkBootstrap = FindFirstObjectByType<NetworkBootstrap>();
            // If the bootstrap refuses registration, the controller stays unbound and Update tries
            // again on each frame.
            if (networkBootstrap == null || !networkBootstrap.RegisterFleetPreparationDriver(this)) return;

            boundBootstrap = networkBootstrap;
            State.Changed += OnStateChanged;
            boundBootstrap.FleetSkyPreparationReceived += OnFleetSkyPreparationReceived;
        }

        private void OnDisable()
        {
            // Runs before the bound check, so a held lease and fleet sky are released even when
            // binding never succeeded.
            ReleaseEnvironment();
            if (boundBootstrap == null) return;
            // Handlers are removed before Reset, so OnStateChanged does not react to this reset.
            State.Changed -= OnStateChanged;
            boundBootstrap.FleetSkyPreparationReceived -= OnFleetSkyPreparationReceived;
            State.Reset(string.Empty);
            boundBootstrap.UnregisterFleetPreparationDriver(this);
            boundBootstrap = null;
        }

        /// <summary>
        /// Returns false only when nothing was started; a start whose environment fails at once
        /// still returns true, because the error lives in State for the overlay.
        /// </summary>
        public bool Begin(string shipInstanceId)
        {
            Bind();
            if (boundBootstrap == null || boundBootstrap.Transport?.ControlContext == null) return false;

            // A missing session or an unknown instance id gives a null ship and a false result.
            var ship = boundBootstrap.PlayerSession?.Fleet.FirstOrDefault(candidate => candidate.ShipInstanceId == shipInstanceId);
            if (ship == null) return false;

            var source = boundBootstrap.Transport.ControlContext;
            bool started = boundBootstrap.FleetSkyPreparationEnabled
                ? State.BeginDedicatedSky(source, ship)
                : State.Begin(source, ship);
            if (!started) return false;

            // Per-operation flags start fresh for each transfer.
            sendInProgress = false;
            observedCommit = false;
            waitStarted = Now;
            if (State.UsesDedicatedSky)
            {
                // Operation and sector are captured so that later callbacks act only on this
                // transfer.
                fleetSky = SkyRecipeStoreHost.Current;
                fleetSkyOperation = State.OperationId;
                fleetSkySector = State.TargetSectorId;
                // A missing host or a refused reservation records an environment error instead of
                // requesting a recipe.
                if (fleetSky == null || !fleetSky.ReserveFleetSky(State, fleetSkySector))
                {
                    State.FailEnvironment(fleetSkyOperation, "Подготовка неба с текущим окружением недоступна.");
                    return true;
                }
                // Not awaited; RequestFleetSky puts a refusal or an exception into State itself.
                _ = RequestFleetSky(boundBootstrap, fleetSkyOperation, State.TargetShipId, fleetSkySector);
            }
            return true;
        }

        public void Cancel()
        {
            if (boundBootstrap == null) return;
            long operation = State.OperationId;
            // When this returns true, the cancel waits on the fleet sky: host work is paused, and
            // the cancel finishes only after the GPU fence settles.
            bool sourceAssumptionNeeded = State.RequestFleetCancel(operation);
            if (sourceAssumptionNeeded)
            {
                fleetSky?.PauseFleetSky(operation);
                FinishFleetCancel(operation);
                return;
            }

            State.Cancel(operation);
        }

        private void FinishFleetCancel(long operation)
        {
            // While the fence is pending nothing happens here; TickFleetSky calls this again on
            // each frame while FleetCancelPending holds.
            if (fleetSky != null && fleetSky.FleetSkyFence(operation) == SkyEntryFenceState.Pending) return;
            State.Cancel(operation);
        }

        public void Retry()
        {
            // In dedicated mode nothing is retried before a switch request exists, because
            // TickFleetSky owns that phase.
            if (boundBootstrap == null || (State.UsesDedicatedSky && State.RequestId == 0UL)) return;
            bool retryAssumption = State.Error == FleetPreparationError.UnknownConfirmation;
            if (retryAssumption)
            {
                // The ship id is read before Cancel so that Begin restarts with the same ship; an
                // unknown confirmation always restarts from scratch.
                var shipId = State.TargetShipId;
                if (State.Cancel(State.OperationId)) Begin(shipId);
                return;
            }

            // An ordinary retry restarts the timers, drops the camera request, renews the lease
            // and resends through the transport only when a request exists that is not committed.
            if (!State.Retry(State.OperationId)) return;
            waitStarted = Now;
            presentationClockStarted = false;
            cameraRequest = 0L;
            RenewEnvironment();
            if (State.RequestId != 0UL && !State.IsCommitted) _ = Send(true);
        }

        private void Update()
        {
            Bind();
            // Nothing is tracked without an overlay or in the Idle stage.
            if (boundBootstrap == null || !State.HasOverlay || State.Stage == FleetPreparationStage.Idle) return;
            if (sectorSky == null) sectorSky = FindFirstObjectByType<SectorSkyboxController>();
            EnsureEnvironment();

            // Pre-send phase: no request id yet and no commit.
            if (State.RequestId == 0UL && !State.IsCommitted)
            {
                if (State.UsesDedicatedSky)
                {
                    TickFleetSky();
                    return;
                }
                // In non-dedicated mode the switch is sent once the regular sector sky is ready,
                // and an earlier environment error is first cleared by Retry.
                if (sectorSky != null && sectorSky.IsSkyReady(State.TargetSectorId))
                {
                    if (State.Error == FleetPreparationError.Environment) State.Retry(State.OperationId);
                    if (!sendInProgress) _ = Send(false);
                }
                else
                {
                    var error = sectorSky != null
                        ? sectorSky.GetSectorSkyLoadError(State.TargetSectorId)
                        : "Подготовка окружения недоступна.";
                    // An empty error means the sky is still loading, so only a reported load error
                    // fails the step.
                    if (!string.IsNullOrEmpty(error))
                        State.FailEnvironment(State.OperationId, error);
                }
                return;
            }

            var config = boundBootstrap.Config;
            // Post-send timeout in milliseconds, counted from Send; with a HandshakeTimeoutMs of
            // 5000, confirmation fails 5 s after sending, and only once because
            // UnknownConfirmation is excluded.
            if (!State.IsCommitted && State.Error != FleetPreparationError.UnknownConfirmation && config != null &&
                (Now - waitStarted) * 1000.0 >= config.HandshakeTimeoutMs)
            {
                State.FailConfirmation(State.OperationId);
            }
            TryCompletePresentation();
        }

        private async Task RequestFleetSky(
            NetworkBootstrap bootstrap, long operation, string ship, int sector)
        {
            try
            {
                // A true result ends the call; a false result or an exception falls through to an
                // environment error.
                if (await bootstrap.RequestFleetSkyPreparation((ulong)operation, ship, sector)) return;
            }
            catch (Exception) { }
            // The await can finish after OnDisable or a rebind, so the error is written only while
            // the same bootstrap is still bound.
            if (boundBootstrap == bootstrap)
                State.FailEnvironment(operation, "Сервер не принял запрос подготовки окружения.");
        }

        private void OnFleetSkyPreparationReceived(FleetSkyPrepareResponseProto response)
        {
            long operation = fleetSkyOperation;
            // Ignores responses for another operation, after a request id exists, after an error,
            // during a cancel, or when the control context has moved on.
            if (operation == 0L || (long)response.RequestId != operation ||
                State.RequestId != 0UL || State.Error != FleetPreparationError.None ||
                State.FleetCancelPending ||
                !State.MatchesSource(operation, boundBootstrap.Transport?.ControlContext)) return;
            if (!string.IsNullOrEmpty(response.Reason))
            {
                // Known server reason codes map to source-changed or target-changed messages; any
                // other non-empty reason gets a generic message.
                State.FailEnvironment(operation, response.Reason switch
                {
                    "stale_context" or "source_unavailable" => "Текущий борт или его сектор изменились.",
                    "target_unavailable" or "target_changed" => "Выбранный борт или его сектор изменились.",
                    _ => "Сервер не предоставил рецепт окружения выбранного сектора.",
                });
                return;
            }
            // The response must name the target ship and carry input, and the host must accept the
            // mapped input.
            if (fleetSky == null || response.ShipInstanceId != State.TargetShipId || response.Input == null ||
                !fleetSky.AcceptFleetSky(operation, SectorConfigMapper.MapSkySectorInput(response.Input)))
            {
                State.FailEnvironment(operation, "Рецепт окружения выбранного сектора не прошёл проверку.");
                return;
            }
            // Recording the input against the live context lets TickFleetSky move on to the full
            // sky.
            State.ObserveFleetSkyInput(operation, boundBootstrap.Transport?.ControlContext);
        }

        /// <summary>
        /// Runs once per frame; the checks are ordered so that a pending cancel, a running send or
        /// an existing error stop it before any timeout or readiness test.
        /// </summary>
        private void TickFleetSky()
        {
            long operation = State.OperationId;
            if (State.FleetCancelPending)
            {
                FinishFleetCancel(operation);
                return;
            }
            if (sendInProgress || State.Error != FleetPreparationError.None) return;
            var liveContext = boundBootstrap.Transport?.ControlContext;
            if (!State.MatchesSource(operation, liveContext))
            {
                FailFleetSky(operation, "stale-context",
                    "Текущий борт или его сектор изменились.");
                return;
            }
            // The 60-second deadline stops applying once the full target sky has been observed, so
            // a slow fence after that cannot trigger it.
            if (Now - waitStarted >= FleetSkyDeadlineSeconds && !State.HasFullTargetSky)
            {
                FailFleetSky(operation, "preparation-timeout",
                    "Полное окружение сектора не подготовлено за 60 секунд.");
                return;
            }

            // Waiting for the recipe uses the shorter handshake timeout from the config.
            if (!State.HasTargetSkyInput)
            {
                var config = boundBootstrap.Config;
                if (config != null && (Now - waitStarted) * 1000.0 >= config.HandshakeTimeoutMs)
                    FailFleetSky(operation, "recipe-timeout",
                        "Сервер не подтвердил рецепт окружения выбранного сектора.");
                return;
            }

            // A missing host counts as a failure, with its own reason code.
            string failure = fleetSky != null ? fleetSky.FleetSkyFailure(operation) : "runtime-unavailable";
            if (!string.IsNullOrEmpty(failure))
            {
                FailFleetSky(operation, failure, "Не удалось подготовить полное окружение выбранного сектора.");
                return;
            }

            // False means the full sky is not held yet, so the next frame tries again.
            if (fleetSky == null || !fleetSky.HoldFullFleetSky(operation)) return;
            if (!State.HasFullTargetSky)
            {
                // The first observation of the full sky is logged with the elapsed seconds, and
                // host work is paused so that the fence can settle.
                if (!State.ObserveFullFleetSky(operation, liveContext)) return;
                Debug.Log(
                    $"[SkyV7] fleet-target-ready operation={operation} sector={State.TargetSectorId} seconds={Now - waitStarted:F3}");
                fleetSky.PauseFleetSky(operation);
            }
            // The switch is sent only after the fence completes; Send sets sendInProgress before
            // its first await, so later frames stop at the sendInProgress check.
            var fence = fleetSky.FleetSkyFence(operation);
            if (fence == SkyEntryFenceState.Completed)
                Send(false);
            else if (fence == SkyEntryFenceState.Failed)
                FailFleetSky(operation, "gpu-retirement-failed",
                    "Ошибка при завершении графических команд подготовки.");
        }

        /// <summary>
        /// Pauses host work, logs the reason code and puts the user-facing message into State.
        /// </summary>
        private void FailFleetSky(long operation, string reason, string message)
        {
            fleetSky?.PauseFleetSky(operation);
            Debug.LogWarning("[SkyV7] fleet-preparation-failed " +
                $"operation={operation} sector={State.TargetSectorId} reason={reason}");
            State.FailEnvironment(operation, message);
        }

        /// <summary>
        /// Callback given to SwitchOwnedShip with a ticket; it re-checks the source context, the
        /// target ship's sector and the held full sky right before MarkSent records the ticket.
        /// </summary>
        private bool AuthorizeFleetSend(long operation, ulong ticket)
        {
            var liveContext = boundBootstrap.Transport?.ControlContext;
            var ship = boundBootstrap.PlayerSession?.Fleet.FirstOrDefault(
                candidate => candidate.ShipInstanceId == State.TargetShipId);
            if (!State.MatchesSource(operation, liveContext) ||
                ship?.SectorId != State.TargetSectorId ||
                fleetSky == null || !fleetSky.HoldFullFleetSky(operation))
            {
                State.FailEnvironment(operation, "Контекст пересадки или готовое окружение изменились.");
                return false;
            }
            return State.MarkSent(operation, ticket);
        }

        private void LateUpdate()
        {
            // Runs again after Update so that poses and camera changes made later in the same
            // frame count before the next frame.
            TryCompletePresentation();
        }

        internal static bool SectorEnvironmentApplied(SectorSkyboxController sky, int sectorId)
        {
            // Null-safe helper used by TryCompletePresentation.
            return sky != null && sky.IsSectorViewApplied(sectorId);
        }

        private void TryCompletePresentation()
        {
            // Presentation starts only after the switch is committed.
            if (boundBootstrap == null || !State.IsCommitted || State.Stage == FleetPreparationStage.Idle) return;

            var confirmed = State.ConfirmedContext;
            if (confirmed == null || sectorSky == null) return;
            var transport = boundBootstrap.Transport;
            if (transport == null ||
                !State.ObserveEnvironment(State.OperationId, EnvironmentContextToken.Active(transport.Generation, confirmed), transport.ActiveEnvironment))
                return;
            // Dedicated mode requires the full sky, the other mode the ordinary sky; while it is
            // not ready the presentation clock stays stopped.
            if (!(State.UsesDedicatedSky
                ? sectorSky.IsFullSkyReady(confirmed.SectorId)
                : sectorSky.IsSkyReady(confirmed.SectorId)))
            {
                presentationClockStarted = false;
                // Only an explicit build or load failure fails the presentation; an empty string
                // means keep waiting.
                string error = State.UsesDedicatedSky
                    ? sectorSky.IsSkyBuildFailed(confirmed.SectorId)
                        ? "Не удалось восстановить полный вид подтверждённого сектора."
                        : string.Empty
                    : sectorSky.GetSectorSkyLoadError(confirmed.SectorId);
                if (!string.IsNullOrEmpty(error)) State.FailPresentation(State.OperationId, error);
                return;
            }

            // The presentation timeout counts from the first frame on which the confirmed sector's
            // sky is ready.
            if (!presentationClockStarted)
            {
                presentationClockStarted = true;
                presentationWaitStarted = Now;
            }

            // The snapshot, the local root pose and the player session must all refer to the
            // confirmed ship and context.
            bool worldSnapshotReady = State.HasSnapshot && boundBootstrap.HasLocalShipState &&
                FleetPreparationState.SameContext(confirmed, boundBootstrap.AppliedLocalSnapshotContext);
            bool playerLocationReady = boundBootstrap.PlayerSession?.HasReceivedSnapshot == true &&
                boundBootstrap.PlayerSession.ActiveShipInstanceId == confirmed.ShipInstanceId;
            bool localTransformReady = worldSnapshotReady && boundBootstrap.LocalRootPoseRevision > 0L &&
                boundBootstrap.AppliedLocalRoot == transform &&
                FleetPreparationState.SameContext(confirmed, boundBootstrap.AppliedLocalRootContext);

            // Found lazily, including inactive children, and refreshed on each call before its
            // readiness check.
            if (visualBinding == null) visualBinding = GetComponentInChildren<ShipVisualBinding>(true);
            visualBinding?.Refresh();
            bool visualReady = visualBinding != null && visualBinding.IsReadyFor(confirmed.HullId);
            if (localTransformReady && visualReady)
            {
                // Keep one snap request alive. If the camera is rebound, replace
                // and reconfirm the request for the new camera.
                var activeCamera = visualBinding.BoundCamera;
                if (requestedCamera != activeCamera || cameraRequest == 0L)
                {
                    requestedCamera = activeCamera;
                    cameraRequest = activeCamera.RequestFleetSnap(visualBinding.CameraPivot);
                }
                bool environmentApplied = State.UsesDedicatedSky
                    ? sectorSky.IsSectorPresentationApplied(confirmed.SectorId)
                    : SectorEnvironmentApplied(sectorSky, confirmed.SectorId);
                // Ready only when location, camera snap for this request and pivot, and applied
                // environment hold in the same pass.
                if (playerLocationReady && activeCamera.HasAppliedFleetSnap(cameraRequest, visualBinding.CameraPivot) && environmentApplied)
                {
                    State.MarkReady(State.OperationId, confirmed);
                    return;
                }
            }

            var config = boundBootstrap.Config;
            // Uses InitialConnectMaxWaitMs; the message names the first unmet condition in the
            // order snapshot, location, transform, visual, then camera or environment.
            if (config != null && (Now - presentationWaitStarted) * 1000.0 >= config.InitialConnectMaxWaitMs)
            {
                State.FailPresentation(State.OperationId,
                    !worldSnapshotReady
                        ? "Корабль выбран. Ожидается его актуальный снимок."
                        : !playerLocationReady
                            ? "Корабль выбран. Ожидается его актуальный контекст локации."
                            : !localTransformReady
                                ? "Корабль выбран. Ожидается применение его положения."
                                : !visualReady
                                    ? "Корабль выбран. Модель или камера ещё не подготовлены."
                                    : "Корабль выбран. Камера или окружение ещё не применены. Повторите подготовку.");
            }
        }

        private async Task Send(bool retry)
        {
            // Bootstrap, state and operation are captured before awaiting, so late results are
            // checked against the operation that sent them.
            var bootstrap = boundBootstrap;
            if (bootstrap == null) return;
            var preparation = State;
            long operation = preparation.OperationId;
            sendInProgress = true;
            waitStarted = Now;
            try
            {
                // A retry goes through the transport, dedicated mode passes AuthorizeFleetSend as
                // a gate, and the plain mode switches directly.
                var switching = retry
                    ? bootstrap.Transport.RetryFleetSwitch()
                    : preparation.UsesDedicatedSky
                        ? bootstrap.SwitchOwnedShip(
                            preparation.TargetShipId, preparation.TargetSectorId,
                            ticket => AuthorizeFleetSend(operation, ticket))
                        : bootstrap.SwitchOwnedShip(
                            preparation.TargetShipId);
                // The plain path marks the send with the transport's last request id; the
                // dedicated path marks it inside AuthorizeFleetSend.
                if (!retry && !preparation.UsesDedicatedSky)
                    preparation.MarkSent(operation, bootstrap.Transport.LastFleetSwitchRequestId);
                // A false result counts only for the same operation: a retry fails confirmation,
                // an existing request is rejected as not sent, and otherwise the environment step
                // fails.
                if (!await switching && preparation.OperationId == operation)
                {
                    if (retry) preparation.FailConfirmation(operation);
                    else if (preparation.RequestId != 0UL) preparation.Reject(operation, preparation.RequestId, "not_sent");
                    else preparation.FailEnvironment(operation, "Пересадку не удалось отправить.");
                }
            }
            catch (Exception)
            {
                if (preparation.RequestId != 0UL) preparation.FailConfirmation(operation);
                else preparation.FailEnvironment(operation, "Пересадку не удалось отправить.");
            }
            finally
            {
                // A newer operation keeps its own flag, because the flag is cleared only for the
                // same operation.
                if (preparation.OperationId == operation) sendInProgress = false;
            }
        }

        private void OnStateChanged()
        {
            // Zero stands for no confirmed context.
            ulong presentationContextVersion = State.ConfirmedContext?.Version ?? 0UL;
            // Confirmation and local presentation can resolve in either order.
            if (presentationOperation != State.OperationId || presentationVersion != presentationContextVersion)
            {
                presentationOperation = State.OperationId;
                presentationVersion = presentationContextVersion;
                presentationClockStarted = false;
                requestedCamera = null;
                cameraRequest = 0;
            }
            // At commit the fleet sky is confirmed if it was prepared for the target sector, and
            // released otherwise.
            if (State.IsCommitted && !observedCommit)
            {
                observedCommit = true;
                waitStarted = Now;
                if (fleetSky != null && fleetSkySector == State.TargetSectorId)
                    fleetSky.ConfirmFleetSky(fleetSkyOperation);
                else
                    ReleaseFleetSky();
            }
            if (State.Error == FleetPreparationError.UnknownConfirmation)
                ReleaseFleetSky();
            // The sector lease follows the overlay: released when it is hidden or idle, and
            // ensured otherwise.
            if (!State.HasOverlay || State.Stage == FleetPreparationStage.Idle)
                ReleaseEnvironment();
            else
                EnsureEnvironment();
        }

        private void EnsureEnvironment()
        {
            // In dedicated mode no lease is taken before commit, because the fleet sky covers that
            // phase.
            if (State.UsesDedicatedSky && !State.IsCommitted) return;
            if (sectorSky == null) sectorSky = FindFirstObjectByType<SectorSkyboxController>();
            if (sectorSky == null || leasedSector == State.TargetSectorId) return;
            // The new lease is taken before the old one is disposed, so no gap exists when the
            // sector changes.
            var next = sectorSky.AcquireSectorSkyLease(State.TargetSectorId);
            environmentLease?.Dispose();
            environmentLease = next;
            leasedSector = State.TargetSectorId;
            // After commit, a new lease restarts the confirmation wait.
            if (State.IsCommitted) waitStarted = Now;
        }

        private void RenewEnvironment()
        {
            // Clearing the sector forces EnsureEnvironment to take a new lease even for the same
            // sector.
            leasedSector = 0;
            EnsureEnvironment();
        }

        private void ReleaseFleetSky()
        {
            // Tells the host to end the operation before the handle and its keys are cleared.
            if (fleetSky != null) fleetSky.EndFleetSky(fleetSkyOperation);
            fleetSky = null;
            fleetSkyOperation = 0L;
            fleetSkySector = 0;
        }

        private void ReleaseEnvironment()
        {
            // Drops the fleet sky and the sector lease together.
            ReleaseFleetSky();
            environmentLease?.Dispose();
            environmentLease = null;
            leasedSector = 0;
        }
    }
}
