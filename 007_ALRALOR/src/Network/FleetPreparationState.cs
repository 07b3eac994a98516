/*
 * Tracks one switch to another fleet ship as a staged operation. Begin moves from Idle to
 * PreparingEnvironment, MarkSent moves to Connecting with a request id, and MarkCommitted stores
 * the server's confirmed context. After that, a snapshot and a ready environment allow MarkReady.
 * Every mutator takes an operation id, and Clear increments OperationId, so callbacks from a
 * replaced or finished operation fail IsCurrent. Dedicated-sky mode also keeps the source context
 * and needs target sky input and then full sky before sending. Errors are held apart from the
 * stage.
 */
using System;
using ALRALOR.Shared.Proto;

namespace ALRALOR.Network
{
    public sealed class FleetPreparationState
    {
        /// <summary>
        /// A committed context must have a Version above this value.
        /// </summary>
        private ulong initialVersion;
        /// <summary>
        /// Set only in dedicated-sky mode. MatchesSource and the sky observations compare against
        /// it.
        /// </summary>
        private ControlContextProto source;
        /// <summary>
        /// Set once the server confirms the switch; its presence is what IsCommitted means.
        /// </summary>
        private ControlContextProto confirmed;
        private PreparedEnvironment environment;
        private EnvironmentContextToken environmentToken;
        public event Action Changed;

        public long OperationId { get; private set; }
        public string SessionGeneration { get; private set; } = string.Empty;
        public string TargetShipId { get; private set; } = string.Empty;
        public int TargetSectorId { get; private set; }
        public bool UsesDedicatedSky { get; private set; }
        public bool HasTargetSkyInput { get; private set; }
        public bool HasFullTargetSky { get; private set; }
        public bool FleetCancelPending { get; private set; }
        /// <summary>
        /// True only for dedicated sky while the overlay blocks exit and the registered cover
        /// callback reports true.
        /// </summary>
        public bool HasOpaqueFleetCover
            => UsesDedicatedSky && BlocksFlightExit && fleetCover?.Invoke() == true;
        private Func<bool> fleetCover;
        public ulong RequestId { get; private set; }
        public FleetPreparationStage Stage { get; private set; }
        public FleetPreparationError Error { get; private set; }
        public string ErrorMessage { get; private set; } = string.Empty;
        public bool IsCommitted => confirmed != null;
        public bool HasSnapshot { get; private set; }
        public ulong SnapshotTick { get; private set; }
        public bool HasOverlay => Stage != FleetPreparationStage.Idle;
        public bool BlocksFlightExit => HasOverlay && Stage != FleetPreparationStage.Ready;
        /// <summary>
        /// Cancelling is allowed before anything is sent, or after a rejection, but never once
        /// committed.
        /// </summary>
        public bool CanCancel => HasOverlay && !IsCommitted && (RequestId == 0 || Error == FleetPreparationError.Rejected);
        /// <summary>
        /// Returns a clone, so callers cannot change the stored context.
        /// </summary>
        public ControlContextProto ConfirmedContext => confirmed?.Clone();
        public bool Begin(ControlContextProto current, FleetShipProto target)
            => BeginCore(current, target, false);

        public bool BeginDedicatedSky(ControlContextProto current, FleetShipProto target)
            => BeginCore(current, target, true);

        private bool BeginCore(ControlContextProto current, FleetShipProto target, bool dedicatedSky)
        {
            // Rejects switching to the current ship. Dedicated sky also needs an entity, a version
            // and a positive sector. A new switch can replace a Ready overlay but not one still in
            // progress.
            if (current == null || target == null
                || string.IsNullOrEmpty(current.SessionGeneration)
                || string.IsNullOrEmpty(target.ShipInstanceId) || target.ShipInstanceId == current.ShipInstanceId
                || (dedicatedSky && (current.EntityId == 0 || current.Version == 0 || target.SectorId <= 0))
                || (HasOverlay && Stage != FleetPreparationStage.Ready))
                return false;
            // Clear increments OperationId, so ids held for the previous operation go stale.
            // Callers read the new id from OperationId.
            Clear();
            SessionGeneration = current.SessionGeneration;
            initialVersion = current.Version;
            UsesDedicatedSky = dedicatedSky;
            source = dedicatedSky ? current.Clone() : null;
            TargetShipId = target.ShipInstanceId;
            TargetSectorId = target.SectorId;
            Stage = FleetPreparationStage.PreparingEnvironment;
            Changed?.Invoke();
            return true;
        }

        /// <summary>Adopt a flight already committed by another Controller.
        /// Never interpret entry into the target SessionGeneration as a new initial version.</summary>
        public bool AdoptCommitted(ControlContextProto context)
        {
            if (context == null || context.EntityId == 0 || context.Version == 0
                || string.IsNullOrEmpty(context.ShipInstanceId) || string.IsNullOrEmpty(context.SessionGeneration))
                return false;
            // Adopting the same context again succeeds without clearing, so the current
            // OperationId stays valid.
            if (SameContext(confirmed, context)) return true;
            Clear();
            SessionGeneration = context.SessionGeneration;
            // The adopted version is treated as newer than the starting version.
            initialVersion = context.Version - 1;
            TargetShipId = context.ShipInstanceId;
            TargetSectorId = context.SectorId;
            confirmed = context.Clone();
            // Goes straight to Connecting with no request id. CanCancel is false because the
            // context is already confirmed.
            Stage = FleetPreparationStage.Connecting;
            Changed?.Invoke();
            return true;
        }

        public void SetFleetCover(long operation, Func<bool> coversWorld)
        {
            // Cover only matters for the current dedicated-sky operation.
            if (!IsCurrent(operation) || !UsesDedicatedSky) return;
            fleetCover = coversWorld;
        }

        public bool RequestFleetCancel(long operation)
        {
            // Cancel can be requested only before a request is sent.
            if (!IsCurrent(operation) || !UsesDedicatedSky || RequestId != 0 || !CanCancel) return false;
            // Repeated requests succeed, but Changed fires only the first time.
            if (!FleetCancelPending)
            {
                FleetCancelPending = true;
                Changed?.Invoke();
            }
            return true;
        }

        public bool ObserveFleetSkyInput(long operation, ControlContextProto current)
        {
            // Sky input counts only for the matching source context, with no cancel pending,
            // nothing sent and no error.
            if (!MatchesSource(operation, current) || !UsesDedicatedSky || FleetCancelPending || RequestId != 0
                || Error != FleetPreparationError.None)
                return false;
            if (!HasTargetSkyInput)
            {
                HasTargetSkyInput = true;
                Changed?.Invoke();
            }
            return true;
        }

        public bool ObserveFullFleetSky(long operation, ControlContextProto current)
        {
            // Needs sky input first. No Changed fires here; MarkSent is the step that reads this
            // flag.
            if (!MatchesSource(operation, current) || !HasTargetSkyInput || FleetCancelPending || RequestId != 0
                || Error != FleetPreparationError.None)
                return false;
            HasFullTargetSky = true;
            return true;
        }

        public bool MatchesSource(long operation, ControlContextProto current)
            => IsCurrent(operation) && SameContext(source, current);

        public bool MarkSent(long operation, ulong requestId)
        {
            // Sends once per operation, only with no error. Dedicated sky also needs full sky and
            // no pending cancel.
            if (!IsCurrent(operation) || RequestId != 0 || requestId == 0 || Error != FleetPreparationError.None
                || (UsesDedicatedSky && (!HasFullTargetSky || FleetCancelPending))) return false;
            RequestId = requestId;
            Stage = FleetPreparationStage.Connecting;
            Changed?.Invoke();
            return true;
        }

        public bool MarkCommitted(long operation, ulong requestId, ControlContextProto context)
        {
            // Accepts only the reply to this request, for the same generation and target ship,
            // with a version above the starting one and a real entity.
            if (!IsCurrent(operation) || RequestId == 0 || RequestId != requestId || context == null
                || context.SessionGeneration != SessionGeneration || context.ShipInstanceId != TargetShipId
                || context.Version <= initialVersion || context.EntityId == 0)
                return false;
            // A duplicate commit succeeds only when it is identical to the stored one.
            if (confirmed != null) return SameContext(confirmed, context);
            confirmed = context.Clone();
            TargetSectorId = context.SectorId;
            Stage = FleetPreparationStage.Connecting;
            ClearError();
            Changed?.Invoke();
            return true;
        }

        public bool AdvanceCommittedContext(long operation, ControlContextProto context)
        {
            if (!IsCurrent(operation) || confirmed == null || context == null
                || context.SessionGeneration != SessionGeneration || context.ShipInstanceId != TargetShipId
                || context.Version <= confirmed.Version || context.EntityId == 0)
                return false;
            // A newer version discards the snapshot and environment, so MarkReady waits for fresh
            // ones.
            confirmed = context.Clone();
            TargetSectorId = context.SectorId;
            HasSnapshot = false;
            SnapshotTick = 0;
            environment = null;
            environmentToken = null;
            Stage = FleetPreparationStage.Connecting;
            ClearError();
            Changed?.Invoke();
            return true;
        }

        public bool ObserveSnapshot(long operation, ControlContextProto context, ulong tick)
        {
            if (!IsCurrent(operation) || !SameContext(confirmed, context)) return false;
            // Snapshot ticks never move backward, though an equal tick is accepted. Changed fires
            // only for the first snapshot.
            if (HasSnapshot && tick < SnapshotTick) return false;
            bool changed = !HasSnapshot;
            HasSnapshot = true;
            SnapshotTick = tick;
            if (changed) Changed?.Invoke();
            return true;
        }

        public bool ObserveEnvironment(long operation, EnvironmentContextToken token, PreparedEnvironment prepared)
        {
            // Preview tokens are refused, and the token must come from the confirmed context.
            if (!IsCurrent(operation) || confirmed == null || token == null || token.IsPreview
                || !SameContext(confirmed, token.SourceContext)
                || !EnvironmentReadiness.IsReady(token, prepared, true))
                return false;
            environment = prepared;
            environmentToken = token;
            return true;
        }

        public bool MarkReady(long operation, ControlContextProto context)
        {
            // Ready needs a snapshot, the confirmed context, and a stored environment that is
            // still ready.
            if (!IsCurrent(operation) || !HasSnapshot || !SameContext(confirmed, context)
                || !EnvironmentReadiness.IsReady(environmentToken, environment, true))
                return false;
            Stage = FleetPreparationStage.Ready;
            ClearError();
            Changed?.Invoke();
            return true;
        }

        public bool Reject(long operation, ulong requestId, string reason)
        {
            // A rejection counts only for the sent request and only before commit.
            if (!IsCurrent(operation) || IsCommitted || RequestId == 0 || requestId != RequestId) return false;
            SetError(FleetPreparationError.Rejected, reason);
            return true;
        }

        public void FailConfirmation(long operation)
        {
            // An unknown-confirmation error never overwrites a rejection.
            if (IsCurrent(operation) && RequestId != 0 && !IsCommitted
                && Error != FleetPreparationError.Rejected)
                SetError(FleetPreparationError.UnknownConfirmation,
                    "Подтверждение не получено. Управление могло измениться. Повторите запрос.");
        }

        /// <summary>
        /// Environment failures are recorded only before sending.
        /// </summary>
        public void FailEnvironment(long operation, string reason)
        { if (IsCurrent(operation) && RequestId == 0) SetError(FleetPreparationError.Environment, reason); }

        public void FailPresentation(long operation, string reason)
        { if (IsCurrent(operation) && IsCommitted) SetError(FleetPreparationError.Presentation, reason); }

        public bool Retry(long operation)
        {
            // A rejection cannot be retried; it has to be cancelled.
            if (!IsCurrent(operation) || Error == FleetPreparationError.Rejected) return false;
            ClearError();
            Changed?.Invoke();
            return true;
        }

        public bool Cancel(long operation)
        {
            if (!IsCurrent(operation) || !CanCancel) return false;
            // Reset keeps the generation but clears everything else and increments OperationId.
            Reset(SessionGeneration);
            return true;
        }

        public bool Dismiss(long operation)
        {
            if (!IsCurrent(operation) || Stage != FleetPreparationStage.Ready) return false;
            Reset(SessionGeneration);
            return true;
        }

        public void Reset(string sessionGeneration)
        {
            Clear();
            SessionGeneration = sessionGeneration ?? string.Empty;
            Changed?.Invoke();
        }

        /// <summary>
        /// Two contexts match only when all five identity fields agree. A null on either side never
        /// matches.
        /// </summary>
        public static bool SameContext(ControlContextProto a, ControlContextProto b)
            => a != null && b != null && a.SessionGeneration == b.SessionGeneration
                && a.Version == b.Version && a.ShipInstanceId == b.ShipInstanceId
                && a.EntityId == b.EntityId && a.SectorId == b.SectorId;
        /// <summary>
        /// Always false while Idle, so no operation id is accepted between operations.
        /// </summary>
        private bool IsCurrent(long operation) => HasOverlay && operation == OperationId;
        private void SetError(FleetPreparationError error, string reason)
        { if (Error == error && ErrorMessage == reason) return; Error = error; ErrorMessage = reason; Changed?.Invoke(); }
        /// <summary>
        /// Fires no event; callers raise Changed themselves.
        /// </summary>
        private void ClearError() { Error = FleetPreparationError.None; ErrorMessage = string.Empty; }
        private void Clear()
        {
            // Incrementing here invalidates every outstanding operation id.
            OperationId++; Stage = FleetPreparationStage.Idle;
            fleetCover = null;
            FleetCancelPending = false;
            UsesDedicatedSky = false; HasTargetSkyInput = false; HasFullTargetSky = false;
            source = null;
            TargetShipId = string.Empty; TargetSectorId = 0; RequestId = 0;
            confirmed = null; HasSnapshot = false; SnapshotTick = 0; environment = null; environmentToken = null; ClearError();
        }
    }
}
