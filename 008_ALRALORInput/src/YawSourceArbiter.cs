namespace ALRALOR.Input
{
    /// <summary>
    /// Deterministic single-owner yaw-source arbiter (keyboard vs touch). Pure float/bool, no Unity.
    /// One stable owner per frame; release falls back to the other holder or none.
    /// </summary>
    public sealed class YawSourceArbiter
    {
        private bool keyboardHeldLast;
        private bool touchHeldLast;

        public YawOwner Owner { get; private set; }

        /// <summary>
        /// Advances one frame with the current hold flags and returns the resolved owner.
        /// A rising edge of a source takes ownership; the owner keeps it while its source is held
        /// and otherwise falls back to the other holder.
        /// </summary>
        public YawOwner Step(bool keyboardHeld, bool touchHeld)
        {
            // Only a rising edge takes ownership, so a key held through a touch press does not
            // steal ownership back.
            bool keyboardRisingEdge = keyboardHeld && !keyboardHeldLast;
            bool touchRisingEdge = touchHeld && !touchHeldLast;

            keyboardHeldLast = keyboardHeld;
            touchHeldLast = touchHeld;

            // Touch wins a simultaneous press.
            if (touchRisingEdge) Owner = YawOwner.Touch;
            else if (keyboardRisingEdge) Owner = YawOwner.Keyboard;

            // Release handoff.
            if (Owner == YawOwner.Keyboard && !keyboardHeld)
                Owner = touchHeld ? YawOwner.Touch : YawOwner.None;
            else if (Owner == YawOwner.Touch && !touchHeld)
                Owner = keyboardHeld ? YawOwner.Keyboard : YawOwner.None;
            else if (Owner == YawOwner.None)
                Owner = touchHeld ? YawOwner.Touch : (keyboardHeld ? YawOwner.Keyboard : YawOwner.None);

            return Owner;
        }

        public void Reset()
        {
            keyboardHeldLast = false;
            touchHeldLast = false;
            Owner = YawOwner.None;
        }
    }
}
