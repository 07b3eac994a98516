namespace ALRALOR.Network.Signals
{
    using System;
    using System.Threading.Tasks;
    using ALRALOR.Network.Contract;

    /// The accept send composition (W1-10.ACT-02, REQ-14): the action event
    /// precedes the contract-state event, so the plan tracker and the UI see
    /// the request before the resulting snapshot. 0.22.B.2 lifts this out of
    /// ContractHandler.OnAccept to the shared PlayerActionEventHub: the
    /// mission board (Маршруты и задачи) sends the identical request and the
    /// 0.22.A plan tracker subscribes to the same action stream, so the seam
    /// moves one layer up while the wire behavior is unchanged.
    public static class ContractAcceptSignal
    {
        /// <summary>
        /// Must match ActionRejectionText.KindName, where kind 5 is "accept".
        /// </summary>
        public const uint AcceptRequestKind = 5u;

        /// ActionRejection reason for a request that could not be sent at all
        /// — disconnected, or a serialize/send fault (shared with
        /// ActionRejectionText.NotSentReason via the literal).
        public const string NotSentReason = "not_sent";

        /// Sends the request and publishes the optimistic accept hint on
        /// success. A send that can produce no rejection (disconnected, or a
        /// fault) is reported through the hub instead of an optimistic
        /// publish—the toast can never show delivery vocabulary for a request
        /// that did not leave. `send` returns the ack future (null/faulted/
        /// non-ack ⇒ failure).
        public static async Task<bool> SendAsync(
            uint contractId,
            Func<Task<bool>> send,
            PlayerActionEventHub hub)
        {
            Task<bool> ack;
            try
            {
                // A throwing send and a null future are treated the same way, as a request that
                // never left.
                ack = send();
            }
            catch (Exception)
            {
                ack = null;
            }

            // A future that is already done and failed is reported right away, before the
            // optimistic accept event, so the plan tracker never sees a request that did not go.
            if (ack == null || ack.IsCompleted && (ack.IsFaulted || ack.IsCanceled || ack.Result == false))
            {
                hub.Publish(PlayerActionEvent.ActionRejected(AcceptRequestKind, NotSentReason));
                if (ack != null && ack.IsFaulted)
                {
                    // Consume the faulted task's exception so it can never surface as an
                    // unobserved TaskScheduler.UnobservedTaskException.
                    _ = ack.Exception;
                }

                return false;
            }

            // The accept event is published before awaiting the ack, to keep action-before-state
            // ordering; a later failure follows it as a rejection.
            hub.Publish(PlayerActionEvent.ContractAcceptRequested(contractId));
            bool accepted;
            try
            {
                // ConfigureAwait(true) resumes on the captured context, which keeps the hub
                // publish below on the caller's thread.
                accepted = await ack.ConfigureAwait(true);
            }
            catch (Exception)
            {
                // The caller is fire-and-forget; a send/faulted future must
                // surface as a failed accept, not an unobserved faulted task.
                accepted = false;
            }

            if (accepted == false)
            {
                hub.Publish(PlayerActionEvent.ActionRejected(AcceptRequestKind, NotSentReason));
            }

            return accepted;
        }
    }
}
