using ALRALOR.Network.Session;
using ALRALOR.Network.Station;

namespace ALRALOR.Network.Ui
{
    public readonly struct UiRootRequest
    {
        public UiRootRequest(
            UiShellPhase phase,
            LocationState location,
            bool gameMenuOpen = false,
            bool childScreenOpen = false,
            bool openSpaceOpen = false,
            bool openSpaceOnContracts = false,
            bool fleetPreparationHeld = false)
        {
            Phase = phase;
            Location = location;
            GameMenuOpen = gameMenuOpen;
            ChildScreenOpen = childScreenOpen;
            OpenSpaceOpen = openSpaceOpen;
            OpenSpaceOnContracts = openSpaceOnContracts;
            FleetPreparationHeld = fleetPreparationHeld;
        }

        public UiShellPhase Phase { get; }
        public LocationState Location { get; }
        public bool GameMenuOpen { get; }
        public bool ChildScreenOpen { get; }
        public bool OpenSpaceOpen { get; }
        /// <summary>One-shot "open on the Contracts tab" request for the Open Space shell.</summary>
        public bool OpenSpaceOnContracts { get; }
        /// <summary>Holds the management surface as the sole resident while a Fleet management
        /// commit is pending, instead of showing the flight HUD.</summary>
        public bool FleetPreparationHeld { get; }
    }

    public readonly struct UiRootPlan
    {
        public UiRootPlan(MenuScreenKind menu, WorldRootKind world, bool openSpaceOnContracts = false)
        {
            Menu = menu;
            World = world;
            OpenSpaceOnContracts = openSpaceOnContracts;
        }

        public MenuScreenKind Menu { get; }
        public WorldRootKind World { get; }
        /// <summary>True only for the Open Space shell pass the Contracts request was armed for.</summary>
        public bool OpenSpaceOnContracts { get; }

        public bool MenuRootActive => Menu != MenuScreenKind.None;
        public bool StationShellActive => World == WorldRootKind.StationShell || World == WorldRootKind.OpenSpaceShell;
        public bool FlightHudActive => World == WorldRootKind.FlightHud;
        public bool UsesUiToolkit => MenuRootActive || StationShellActive;
        public bool UsesUgui => FlightHudActive;
        public bool MixesFrameworks => UsesUiToolkit && UsesUgui;
    }

    public static class UiRootResolver
    {
        public static UiRootPlan Resolve(UiRootRequest request)
        {
            // The MainMenu phase ignores the game menu, the Open Space and Fleet flags; a child
            // screen there means the settings modal.
            if (request.Phase == UiShellPhase.MainMenu)
            {
                return new UiRootPlan(
                    request.ChildScreenOpen ? MenuScreenKind.Child : MenuScreenKind.Main,
                    WorldRootKind.None);
            }

            // Station mode wins over the Open Space flag. Open Space shows only in Flight;
            // otherwise the flight HUD is used.
            var world = UiModeResolver.Resolve(request.Location) == UiMode.Station
                ? WorldRootKind.StationShell
                : request.OpenSpaceOpen && request.Location == LocationState.InFlight
                    ? WorldRootKind.OpenSpaceShell
                    : WorldRootKind.FlightHud;
            // A held Fleet commit keeps a shell resident: the station shell when docked,
            // the Open Space shell otherwise.
            if (request.FleetPreparationHeld)
                world = request.Location == LocationState.Docked ? WorldRootKind.StationShell : WorldRootKind.OpenSpaceShell;

            // The Contracts flag rides only the Open Space shell pass.
            bool contracts = world == WorldRootKind.OpenSpaceShell && request.OpenSpaceOnContracts;
            // The Contracts flag survives whether or not the game menu is open above the shell.
            if (!request.GameMenuOpen)
                return new UiRootPlan(MenuScreenKind.None, world, contracts);

            return new UiRootPlan(
                request.ChildScreenOpen ? MenuScreenKind.Child : MenuScreenKind.GameMenu,
                world, contracts);
        }
    }
}
