namespace ALRALOR.Input
{
    /// <summary>
    /// Cursor lock/visibility policy.
    /// Precedence (highest first): game menu &gt; controller-active gate &gt; flight-controls lock
    /// &gt; cursor mode / yaw-fully-locked &gt; platform unsupported &gt; lock.
    /// </summary>
    public static class CursorCapturePolicy
    {
        /// <summary>
        /// True when cursor capture (lock + hidden cursor) should be desired this look frame.
        /// </summary>
        public static bool ShouldCapture(
            bool platformSupportsLock,
            bool controllerActive,
            bool flightControlsLocked,
            bool cursorModeHeld,
            bool yawFullyLocked,
            bool gameMenuOpen = false,
            bool touchMode = false)
        {
            // Touch mode also blocks capture, which the precedence summary above leaves out.
            return platformSupportsLock
                && controllerActive
                && !flightControlsLocked
                && !cursorModeHeld
                && !yawFullyLocked
                && !gameMenuOpen
                && !touchMode;
        }

        /// <summary>
        /// What to write to the cursor lock this frame: release, keep as-is, or attempt a relock.
        /// </summary>
        public static CursorLockWrite ResolveLockWrite(
            bool wantCapture,
            bool actualLocked,
            bool playerClickedGameField,
            bool relockAfterCursorMode = false)
        {
            if (!wantCapture)
                return CursorLockWrite.Release;
            // Once locked, the lock is kept without needing a new click.
            if (actualLocked)
                return CursorLockWrite.Keep;
            // Without a click or a relock request the lock is not requested, since the platform
            // may refuse a lock not triggered by the player.
            return playerClickedGameField || relockAfterCursorMode
                ? CursorLockWrite.Request
                : CursorLockWrite.Keep;
        }

        /// <summary>
        /// Whether the system cursor should be visible this frame.
        /// </summary>
        public static bool SystemCursorVisible(
            bool platformSupportsLock,
            bool controllerActive,
            bool flightControlsLocked,
            bool cursorModeHeld,
            bool yawFullyLocked,
            bool actualLocked,
            bool gameMenuOpen = false)
        {
            if (gameMenuOpen) return true;                // pause shows only the system arrow
            if (!controllerActive) return true;           // not flying
            if (flightControlsLocked) return true;        // UI / station
            if (cursorModeHeld || yawFullyLocked) return false; // pointer mode / heading hold
            // Without lock support the system cursor stays hidden even in flight, with a virtual
            // cursor shown instead.
            if (!platformSupportsLock) return false;      // no lock support: virtual cursor
            return !actualLocked;
        }

        /// <summary>
        /// True when mouse yaw steering must be suppressed because capture is wanted on a
        /// lock-capable platform but the cursor is not locked.
        /// </summary>
        public static bool MouseSteeringSuppressed(
            bool platformSupportsLock,
            bool wantCapture,
            bool actualLocked)
        {
            return platformSupportsLock && wantCapture && !actualLocked;
        }

        /// <summary>True when the visible virtual cursor should render this frame.</summary>
        public static bool VirtualCursorWanted(
            bool cursorModeHeld,
            bool yawFullyLocked,
            bool flightControlsLocked)
        {
            return (cursorModeHeld || yawFullyLocked) && !flightControlsLocked;
        }

        /// <summary>
        /// Swallows the first mouse delta after the cursor recaptures, so the
        /// release jump from the OS cursor is not applied as yaw.
        /// </summary>
        public static (float deltaPx, bool stillPending) FilterFirstMouseDelta(
            float mouseDeltaPx,
            bool swallowPending)
        {
            // At most one delta is swallowed; stillPending is always false after the call.
            if (!swallowPending) return (mouseDeltaPx, false);
            return (0f, false);
        }

        /// <summary>
        /// True only if capture WAS engaged and is still wanted, but is no longer engaged: an external
        /// unlock (Escape / focus loss).
        /// </summary>
        public static bool LockLostExternally(bool captureWasEngaged, bool wantCapture, bool engagedNow)
        {
            return captureWasEngaged && wantCapture && !engagedNow;
        }

        /// <summary>
        /// Evaluates one capture-tracking frame atomically against the PREVIOUS frame's engaged
        /// memory: returns whether an external lock-loss just happened, and the new engaged memory.
        /// </summary>
        public static (bool lockLostNow, bool engagedNow) StepCaptureTracking(
            bool engagedMemory, bool wantCapture, bool actualLocked)
        {
            // engagedNow is true only when capture is both wanted and locked. A release the game
            // itself makes is therefore never reported as an external loss next frame.
            return (LockLostExternally(engagedMemory, wantCapture, actualLocked),
                    wantCapture && actualLocked);
        }
    }
}
