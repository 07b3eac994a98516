using System;

namespace ALRALOR.Input
{
    /// <summary>
    /// Pure FA indicator state. Effective states: Err &gt; Pending &gt; On/Off.
    /// </summary>
    public static class FaDisplayModel
    {
        public static FaDisplayState Resolve(
            bool toggleAwaitingSequence,
            bool hasPendingSequence,
            bool hasConfirmed,
            bool confirmedValue,
            bool stunned)
        {
            if (stunned) return FaDisplayState.Err;
            // Also Pending before any snapshot, so the indicator never shows an unconfirmed
            // default Off.
            if (toggleAwaitingSequence || hasPendingSequence || !hasConfirmed) return FaDisplayState.Pending;
            return confirmedValue ? FaDisplayState.On : FaDisplayState.Off;
        }
    }

    /// <summary>
    /// Client-side FA confirmation tracking. <see cref="OnToggle"/> marks intent;
    /// <see cref="OnInputFrameSent"/> binds the first command sequence sent afterwards as the
    /// pending sequence. Confirmation waits for a snapshot
    /// with <c>lastProcessedSequence &gt;= pendingSequence</c>, clearing the Pending override.
    /// </summary>
    public sealed class FaConfirmationTracker
    {
        private bool awaitingSequence;
        private bool hasPending;
        private ulong pendingSequence;
        private bool hasConfirmed;
        private bool confirmedValue;

        /// <summary>
        /// Counts as pending before any frame is bound too, so the indicator does not flash back to
        /// its old value.
        /// </summary>
        public bool HasPending => awaitingSequence || hasPending;
        public ulong PendingSequence => pendingSequence;
        public bool HasConfirmed => hasConfirmed;
        public bool ConfirmedValue => confirmedValue;

        /// <summary>Player pressed the FA key; await the next registered command frame.</summary>
        public void OnToggle()
        {
            // A repeated toggle discards the earlier pending sequence and waits for a fresh frame.
            awaitingSequence = true;
            hasPending = false;
        }

        /// <summary>
        /// A new client command frame was registered/sent. The first such frame after an
        /// un-bound toggle becomes the pending sequence (one sequence per FA toggle).
        /// </summary>
        public void OnInputFrameSent(ulong sequence)
        {
            // Only the first frame after a toggle binds; later frames leave the pending sequence
            // alone.
            if (!awaitingSequence) return;
            awaitingSequence = false;
            hasPending = true;
            pendingSequence = sequence;
        }

        /// <summary>Authoritative ship snapshot arrived.</summary>
        public void OnSnapshot(bool enabled, ulong lastProcessedSequence)
        {
            // The displayed value always follows the latest snapshot; only the Pending override
            // waits for the sequence.
            hasConfirmed = true;
            confirmedValue = enabled;
            if (hasPending && lastProcessedSequence >= pendingSequence)
                hasPending = false;
        }

        public void Reset()
        {
            awaitingSequence = false;
            hasPending = false;
            pendingSequence = 0;
            hasConfirmed = false;
            confirmedValue = false;
        }

        /// <summary>Display state from current tracking plus projected ship state.</summary>
        public FaDisplayState Display(bool stunned)
        {
            return FaDisplayModel.Resolve(
                awaitingSequence,
                hasPending,
                hasConfirmed,
                confirmedValue,
                stunned);
        }
    }
}
