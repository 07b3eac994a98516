using ALRALOR.Network.Session;

namespace ALRALOR.Network.Docking
{
    public sealed class DockingUiStateMachine
    {
        public void RequestDock(double nowMs)
        {
            // A repeated press keeps the first timestamp, so spamming Enter cannot extend the 3000
            // ms timeout.
            if (!pendingDockAtMs.HasValue)
            {
                pendingDockAtMs = nowMs;
            }
        }

        public void RequestUndock(double nowMs)
        {
            if (!pendingUndockAtMs.HasValue)
            {
                pendingUndockAtMs = nowMs;
            }
        }

        // The server rejected the dock, so clear the pending request immediately instead of
        // holding the ship behind the PendingDock wall for the full timeout.
        public void NotifyDockRejected()
        {
            pendingDockAtMs = null;
        }

        // The server rejected the undock, so clear the pending request immediately instead
        // of holding the ship behind the PendingUndock wall for the full timeout.
        public void NotifyUndockRejected()
        {
            pendingUndockAtMs = null;
        }

        public bool IsDockPending => pendingDockAtMs.HasValue;
        public bool IsUndockPending => pendingUndockAtMs.HasValue;

        // True from the first InFlight snapshot after an undock-to-flight exit until the
        // farewell duration elapses. Reads only the captured deadline and the clock, so
        // calling it never expires or consumes anything.
        public bool IsFarewellActive(double nowMs) => nowMs < farewellUntilMs;

        public DockingUiState Evaluate(LocationState location, DockingProximityLevel level,
                                        double nowMs, bool hasReceivedSnapshot)
        {
            // Timeouts are applied before state is derived, so a request that expires this frame
            // is no longer shown as pending.
            ExpirePendings(nowMs);

            // Arm the farewell only off a real InFlight snapshot. The gate runs before
            // prevLocation is overwritten, so it reads the exact prev -> current edge.
            if (hasReceivedSnapshot && DockingSequenceTrigger.ExitsUndockToFlight(prevLocation, location))
            {
                farewellUntilMs = nowMs + FarewellDurationMs;
            }
            // Reset sets prevLocation to InFlight, so the first call after a reset cannot arm a
            // farewell.
            prevLocation = location;

            switch (location)
            {
                case LocationState.Docking:
                    // The server has moved on; a still-held local request no longer
                    // describes what the arriving ship is doing.
                    pendingDockAtMs = null;
                    pendingUndockAtMs = null;
                    return DockingUiState.Parking;
                // A held dock request is settled by reaching Docked. An undock request survives
                // until the server moves on.
                case LocationState.Docked:
                    pendingDockAtMs = null;
                    // A held undock request shows as pending; otherwise the server's Docked state.
                    return pendingUndockAtMs.HasValue
                        ? DockingUiState.PendingUndock
                        : DockingUiState.Docked;
                case LocationState.Undocking:
                    pendingUndockAtMs = null;
                    pendingDockAtMs = null;
                    return DockingUiState.Takeoff;
                default:
                    // In open flight an undock request no longer applies and is dropped.
                    pendingUndockAtMs = null;
                    // A still-held dock request is where the ship currently is.
                    if (pendingDockAtMs.HasValue)
                    {
                        return DockingUiState.PendingDock;
                    }
                    // A farewell, once earned, outranks the zone-derived states but
                    // yields to a held dock request.
                    if (nowMs < farewellUntilMs)
                    {
                        return DockingUiState.Farewell;
                    }
                    // Pre-snapshot InFlight carries no validated UI state: never leak
                    // docking chrome from not-yet-verified data.
                    if (!hasReceivedSnapshot)
                    {
                        return DockingUiState.Hidden;
                    }
                    // Live zone-derived affordances during open-space flight.
                    return FromLevel(level);
            }
        }

        private static DockingUiState FromLevel(DockingProximityLevel level)
        {
            switch (level)
            {
                case DockingProximityLevel.Ready:
                    return DockingUiState.Ready;
                case DockingProximityLevel.SlowDown:
                    return DockingUiState.NotReady;
                case DockingProximityLevel.Approach:
                    return DockingUiState.Approach;
                case DockingProximityLevel.Far:
                default:
                    return DockingUiState.Hidden;
            }
        }

        private void ExpirePendings(double nowMs)
        {
            // The limit is strict: a request exactly 3000 ms old is still pending.
            if (pendingDockAtMs.HasValue && nowMs - pendingDockAtMs.Value > PendingTimeoutMs)
            {
                pendingDockAtMs = null;
            }
            if (pendingUndockAtMs.HasValue && nowMs - pendingUndockAtMs.Value > PendingTimeoutMs)
            {
                pendingUndockAtMs = null;
            }
        }

        public void Reset()
        {
            pendingDockAtMs = null;
            pendingUndockAtMs = null;
            // A deadline of zero ends any farewell at once for non-negative clocks.
            farewellUntilMs = 0;
            prevLocation = LocationState.InFlight;
        }

        // A pending request the server has not answered within this time is dropped.
        public const double PendingTimeoutMs = 3000;

        // Brief open-space farewell: a fixed wall-clock window, not an opacity formula.
        public const double FarewellDurationMs = 3000;

        private double? pendingDockAtMs;
        private double? pendingUndockAtMs;
        private double farewellUntilMs;
        private LocationState prevLocation;
    }
}
