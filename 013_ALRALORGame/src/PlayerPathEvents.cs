/*
 * Names milestones of a player's path as fixed snake_case strings: menu, world entry, ship
 * control, contracts, projects, sector change, sky load start, ready and failure, gate
 * acknowledgement and target marker. Also defines a three-way preview rendering outcome.
 */
namespace ALRALOR.Game
{
    public enum PreviewRenderResult
    {
        Rendered,
        EmptyView,
        Failed,
    }

    public static class PlayerPathEvents
    {
        public const string MenuShown = "menu_shown";
        public const string WorldEntered = "world_entered";
        public const string ShipControllable = "ship_controllable";
        public const string ContractAccepted = "contract_accepted";
        public const string ContractPayout = "contract_payout";
        public const string ProjectContribution = "project_contribution";
        public const string SectorChanged = "sector_changed";
        public const string SkyLoadStarted = "sky_load_started";
        public const string SkyReady = "sky_ready";
        public const string SkyFailed = "sky_failed";
        public const string GateAckSent = "gate_ack_sent";
        public const string TargetMarker = "target_marker";
    }
}
