using ALRALOR.Network.Signals;

namespace ALRALOR.Network.Docking
{
    /// <summary>
    /// Single owner of the Enter meaning inside a station's zone, and of the two
    /// refusal reason strings (not_in_dock_zone / speed_too_high). Refusals are
    /// reported as PlayerActionEvent.ActionRejected.
    /// </summary>
    public static class DockingInteraction
    {
        /// <summary>
        /// Request kind carried in the ActionRejected event that TryRefusalEvent builds.
        /// </summary>
        public const uint DockRequestKind = 8u;

        // Exact reason strings the web Ship Computer recognizes.
        public const string NotInDockZoneReason = "not_in_dock_zone";
        /// <summary>
        /// These strings leave the client as rejection reasons, so changing them changes what the
        /// receiving side sees.
        /// </summary>
        public const string SpeedTooHighReason = "speed_too_high";

        /// <summary>
        /// The action Enter resolves to inside a station zone. A visible restoration
        /// action is tried first and takes precedence over docking.
        /// </summary>
        public static DockingContextAction ResolveContextAction(
            DockingUiState state, bool restorationActionVisible = false)
        {
            // A visible restoration action takes over Enter in every docking state, including
            // Docked.
            if (restorationActionVisible)
            {
                return DockingContextAction.RequestRestorationInspect;
            }

            switch (state)
            {
                case DockingUiState.Ready:
                    return DockingContextAction.RequestDock;
                case DockingUiState.Docked:
                    return DockingContextAction.RequestUndock;
                // Pending, Farewell and Hidden states map to no action, so a repeated Enter while
                // a request is held sends nothing new.
                default:
                    return DockingContextAction.None;
            }
        }

        /// <summary>
        /// The exact refusal reason (machine-readable) for a state in which Enter is
        /// refused, else empty. Pure: no event-loop involvement, so it is testable.
        /// </summary>
        public static string RefusalReason(DockingUiState state)
        {
            switch (state)
            {
                case DockingUiState.Approach:
                    return NotInDockZoneReason;
                case DockingUiState.NotReady:
                    return SpeedTooHighReason;
                // Only Approach and NotReady count as refusals. Every other state yields empty,
                // which means nothing to reject.
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Builds the rejection event for a refusal state, or returns
        /// false when the state is not a refusal state (nothing to reject).
        /// </summary>
        public static bool TryRefusalEvent(DockingUiState state, out PlayerActionEvent refusal)
        {
            var reason = RefusalReason(state);
            if (string.IsNullOrEmpty(reason))
            {
                // On false the out value is default and must not be sent.
                refusal = default;
                return false;
            }

            refusal = PlayerActionEvent.ActionRejected(DockRequestKind, reason);
            return true;
        }
    }
}
