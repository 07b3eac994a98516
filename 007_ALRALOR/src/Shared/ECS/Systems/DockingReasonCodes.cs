namespace ALRALOR.Shared.ECS.Systems
{
    /// <summary>
    /// Reason strings and request kinds of the client errors DockingSystem sends and of the dock-not-ready
    /// events StationProximitySystem emits; the client matches them character for character.
    /// </summary>
    public static class DockingReasonCodes
    {
        public const uint RequestKindDock = 8;
        public const uint RequestKindUndock = 9;

        public const string UnknownStation = "unknown_station";
        public const string InvalidState = "invalid_state";
        public const string NotInDockZone = "not_in_dock_zone";
        public const string SpeedTooHigh = "speed_too_high";
        public const string NotDocked = "not_docked";
    }
}
