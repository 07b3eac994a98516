/*
 * Sends the docked contract commands (accept, deliver, abandon, close and route target) over the
 * bootstrap's transport and tracks at most one pending request at a time. SetSource subscribes to
 * the player session's change, error and rejection events. Accept, Deliver, Abandon and Close each
 * check guards and rebuild the contracts screen view model so the action matches what the screen
 * offers, then hand a send delegate to Send. Send marks the request pending. The pending state is
 * cleared by a matching snapshot change, a matching rejection, a failed send, or a source change.
 * Accept failures leave refusal text that AcceptRefusalFor returns for that contract.
 */
using System;
using System.Threading.Tasks;
using ALRALOR.Network;
using ALRALOR.Network.Contract;
using ALRALOR.Network.Session;
using ALRALOR.Network.Signals;
using ALRALOR.Shared.Proto;
namespace ALRALOR.UI.Station
{
    /// <summary>Sends docked contract commands, keeping one request pending at a time.</summary>
    internal sealed class StationContractActions : System.IDisposable
    {
        /// <summary>
        /// The session is the bootstrap's PlayerSession as captured at SetSource, so both are
        /// replaced together.
        /// </summary>
        private NetworkBootstrap bootstrap; private PlayerSessionStore session;
        /// <summary>
        /// A pendingRequestKind of 0 means nothing is pending, and a refusedContractId of 0 means
        /// no refusal is stored; ClearPending and ClearRefusal reset them to those values.
        /// </summary>
        private uint pendingRequestKind, pendingContractId, refusedContractId;
        /// <summary>
        /// pendingAttemptId goes up once per Send, so an older send that finishes late can see that
        /// a newer request has replaced it.
        /// </summary>
        private ulong pendingAttemptId; private string refusalText = string.Empty;
        public bool AcceptPending => pendingRequestKind == (uint)ClientRequestKind.AcceptContract;
        public bool IsPending => pendingRequestKind != 0;
        /// <summary>
        /// Raised when a request becomes pending and when Send or a matching rejection clears it.
        /// </summary>
        public event Action Changed;

        public void SetSource(NetworkBootstrap source)
        {
            // Returns early when both the bootstrap and its session are unchanged, so repeated
            // calls keep the pending state and do not subscribe twice.
            var next = source?.PlayerSession; if (ReferenceEquals(bootstrap, source) && ReferenceEquals(session, next)) return;
            // Handlers come off the old session before the fields change, and pending and refusal
            // state are dropped because they belonged to the old session.
            Unwire(); bootstrap = source; session = next; ClearPending(); ClearRefusal(); if (session is null) return;
            session.Changed += OnSessionChanged; session.ErrorReceived += OnErrorReceived; session.RequestRejected += OnRequestRejected;
        }
        /// <summary>
        /// Only the refused contract gets its text back; an id of 0 never matches.
        /// </summary>
        public string AcceptRefusalFor(uint contractId) => contractId != 0 && contractId == refusedContractId ? refusalText : string.Empty;

        /// <summary>Accepts only the exact contract visible as a current docked offer.</summary>
        public void Accept(uint contractId)
        {
            if (IsPending || session is null || !session.HasReceivedSnapshot || session.LocationState != LocationState.Docked || bootstrap?.Transport is null) return;
            // The cards come from the same view model the screen builds, so only an offer
            // currently shown with CanAccept can be sent.
            var rows = ContractsScreenViewModel.Build(ContractsScreenBinding.BuildInput(session, bootstrap.RenderStore));
            foreach (var row in rows.Cards)
                if (row.ContractId == contractId && row.CanAccept)
                {
                    // The transport and station id are copied into locals now, so the delegate
                    // sends to them even if SetSource swaps the bootstrap later.
                    ClearRefusal(); var transport = bootstrap.Transport; uint stationId = session.StationIdOrZero;
                    // The returned task is not awaited; Send records the pending state before its
                    // first await, so IsPending is already true when Accept returns.
                    Send((uint)ClientRequestKind.AcceptContract, contractId, () => ContractAcceptSignal.SendAsync(contractId, () => transport.SendAcceptContract(contractId, stationId), PlayerActionEventHub.Shared)); return;
                }
        }
        /// <summary>
        /// Deliver, Abandon and Close share a pattern: CanActOn requires the id to be the session's
        /// active contract, then the matching view-model flag must allow the action.
        /// </summary>
        public void Deliver(uint contractId)
        {
            if (!CanActOn(contractId)) return; var rows = ContractsScreenViewModel.Build(ContractsScreenBinding.BuildInput(session, bootstrap.RenderStore));
            if (!rows.CanDeliver) return; var transport = bootstrap.Transport;
            Send((uint)ClientRequestKind.DeliverContract, contractId, () => transport.SendDeliverContract(contractId));
        }
        public void Abandon(uint contractId)
        {
            if (!CanActOn(contractId)) return; var rows = ContractsScreenViewModel.Build(ContractsScreenBinding.BuildInput(session, bootstrap.RenderStore));
            if (!rows.CanAbandon) return; var transport = bootstrap.Transport;
            Send((uint)ClientRequestKind.AbandonContract, contractId, () => transport.SendAbandonContract(contractId));
        }
        public void Close(uint contractId)
        {
            if (!CanActOn(contractId)) return; var rows = ContractsScreenViewModel.Build(ContractsScreenBinding.BuildInput(session, bootstrap.RenderStore));
            if (!rows.CanClose) return; var transport = bootstrap.Transport;
            Send((uint)ClientRequestKind.CloseContract, contractId, () => transport.SendCloseContract(contractId));
        }
        /// <summary>Allows target selection only for the active contract that is not already the flight target.</summary>
        public bool CanRoute(uint contractId)
        {
            if (contractId == 0 || session is null || !session.HasReceivedSnapshot) return false;
            var contract = session.ActiveContract;
            if (contract?.ContractId == contractId && contract.LifecycleState == ContractLifecycleStateProto.ContractLifecycleStateAccepted)
                return !IsFlightTarget(session, contractId);
            return false;
        }
        /// <summary>
        /// Routing sends directly and never sets the pending state, so it can run while another
        /// request is pending.
        /// </summary>
        public void Route(uint contractId) { var transport = bootstrap?.Transport; if (CanRoute(contractId) && transport is not null) transport.SendSelectContractTarget(contractId); }
        /// <summary>
        /// Returns false when the store is null or has no snapshot yet, so callers can pass any
        /// store.
        /// </summary>
        public static bool IsFlightTarget(PlayerSessionStore source, uint contractId)
        {
            var target = source is not null && source.HasReceivedSnapshot ? source.CurrentTarget : null;
            return contractId != 0 && target is not null && target.Kind == TargetKindProto.TargetKindContract && target.ContractId == contractId;
        }
        private bool CanActOn(uint contractId) => !IsPending && session is not null && session.HasReceivedSnapshot && bootstrap?.Transport is not null &&
            session.ActiveContract?.ContractId == contractId;

        /// <summary>
        /// Send marks the request pending and waits for the send delegate. If the send succeeds,
        /// the request stays pending until a session event resolves it. For example, if attempt 3
        /// returns false and is still the pending attempt, it is cleared; if it was an accept, the
        /// contract also gets the "not_sent" refusal text.
        /// </summary>
        private async Task Send(uint kind, uint contractId, Func<Task<bool>> send)
        {
            pendingRequestKind = kind; pendingContractId = contractId; var attempt = ++pendingAttemptId; Changed?.Invoke();
            // A thrown exception is logged by type name only and then handled the same way as a
            // false result.
            try { if (await send()) return; UnityEngine.Debug.LogWarning($"[StationContract] not-sent kind={kind} contract={contractId} attempt={attempt}"); }
            catch (Exception error) { UnityEngine.Debug.LogWarning($"[StationContract] send-failed kind={kind} contract={contractId} attempt={attempt}: {error.GetType().Name}"); }
            // Nothing is cleared if a session event already cleared the request, or if a newer
            // Send has begun and bumped the attempt number.
            if (!IsPending || attempt != pendingAttemptId) return;
            if (kind == (uint)ClientRequestKind.AcceptContract) Refuse(contractId, ActionRejectionText.ForReason("not_sent"));
            ClearPending(); Changed?.Invoke();
        }
        private void ClearPending() { pendingRequestKind = 0; pendingContractId = 0; }
        private void Refuse(uint contractId, string text) { refusedContractId = contractId; refusalText = text; }
        private void ClearRefusal() { refusedContractId = 0; refusalText = string.Empty; }

        /// <summary>
        /// An accept error stores refusal text for the pending contract. The request stays pending
        /// here and is cleared by a later snapshot change or rejection.
        /// </summary>
        private void OnErrorReceived(ClientErrorProto error)
        {
            if (error is not null && AcceptPending && error.RequestKind == (uint)ClientRequestKind.AcceptContract)
                Refuse(pendingContractId, ActionRejectionText.ForReason(error.Reason));
        }
        /// <summary>
        /// The completion test depends on the request kind. An accept completes once any active
        /// contract exists. For the other kinds, the request completes if the active contract is no
        /// longer the pending id. Abandon and deliver also complete when the contract leaves
        /// Accepted, and close when it leaves Delivered. For example, a pending close of contract 7
        /// stays pending while 7 is still Delivered, and clears once 7 is gone.
        /// </summary>
        private void OnSessionChanged()
        {
            // Without a snapshot, no stored refusal still applies.
            if (session is null || !session.HasReceivedSnapshot) ClearRefusal();
            if (!IsPending) return;
            bool inactive = session is null || !session.HasReceivedSnapshot;
            bool completed = AcceptPending ? session?.ActiveContract is not null :
                (!(session?.ActiveContract?.ContractId == pendingContractId) || (pendingRequestKind == (uint)ClientRequestKind.AbandonContract && session.ActiveContract.LifecycleState != ContractLifecycleStateProto.ContractLifecycleStateAccepted) ||
                    (pendingRequestKind == (uint)ClientRequestKind.DeliverContract && session.ActiveContract.LifecycleState != ContractLifecycleStateProto.ContractLifecycleStateAccepted) ||
                    (pendingRequestKind == (uint)ClientRequestKind.CloseContract && session.ActiveContract.LifecycleState != ContractLifecycleStateProto.ContractLifecycleStateDelivered));
            if (inactive || completed) ClearPending();
        }
        /// <summary>
        /// A rejection for another kind leaves the current request pending.
        /// </summary>
        private void OnRequestRejected(uint kind)
        { if (!IsPending || kind != pendingRequestKind) return; ClearPending(); Changed?.Invoke(); }
        private void Unwire()
        {
            if (session is null) return;
            // Setting session to null lets a later Unwire or Dispose return early without removing
            // the handlers twice.
            session.Changed -= OnSessionChanged; session.ErrorReceived -= OnErrorReceived; session.RequestRejected -= OnRequestRejected; session = null;
        }
        /// <summary>
        /// Nulling Changed drops every subscriber, so no handler is called after disposal.
        /// </summary>
        public void Dispose() { Unwire(); bootstrap = null; ClearPending(); ClearRefusal(); Changed = null; }

    }
}
