/*
 * Maps each docking UI state to what the docking button shows: whether it is visible, its colour,
 * whether it takes input and its hint text. The button is interactable only in Ready and Docked,
 * the two states where DockingInteraction resolves Enter to a dock or undock request. The
 * approach, pending and farewell states stay amber and inert.
 */
namespace ALRALOR.Network.Docking
{
    /// <summary>
    /// An immutable value whose fields are set once in the constructor; From returns a new or
    /// shared instance for each state rather than changing one.
    /// </summary>
    public readonly struct DockingButtonView
    {
        public bool Visible { get; }
        public DockingButtonColorKind Color { get; }
        public bool Interactable { get; }
        /// <summary>
        /// May contain a line break that splits the status text from its key prompt; it is empty
        /// when the button is hidden.
        /// </summary>
        public string HintText { get; }

        public DockingButtonView(bool visible, DockingButtonColorKind color,
                                 bool interactable, string hintText)
        {
            Visible = visible;
            Color = color;
            Interactable = interactable;
            HintText = hintText;
        }

        /// <summary>
        /// One shared hidden view with no colour and an empty hint, returned for Hidden and for
        /// every state without its own case.
        /// </summary>
        private static readonly DockingButtonView Hidden = new DockingButtonView(
            visible: false,
            color: DockingButtonColorKind.None,
            interactable: false,
            hintText: string.Empty);

        /// <summary>
        /// A pure lookup with no side effects. States the switch does not list, such as Parking and
        /// Takeoff, reach the default branch and hide the button.
        /// </summary>
        public static DockingButtonView From(DockingUiState state)
        {
            switch (state)
            {
                case DockingUiState.Approach:
                    // Far from station — prompt player to approach.
                    return new DockingButtonView(
                        visible: true,
                        color: DockingButtonColorKind.Amber,
                        interactable: false,
                        hintText: "Approach the dock");
                case DockingUiState.NotReady:
                    // Communication zone with speed > 5 m/s.
                    return new DockingButtonView(
                        visible: true,
                        color: DockingButtonColorKind.Amber,
                        interactable: false,
                        hintText: "Reduce speed to 5 m/s");
                case DockingUiState.Ready:
                    // Inside dock zone with speed ≤ 5 m/s.
                    return new DockingButtonView(
                        visible: true,
                        color: DockingButtonColorKind.Green,
                        interactable: true,
                        hintText: "Docking permitted\nPress [Enter]");
                case DockingUiState.PendingDock:
                    // Dock requested, awaiting server confirmation.
                    return new DockingButtonView(
                        visible: true,
                        color: DockingButtonColorKind.Amber,
                        interactable: false,
                        hintText: "Requesting docking…");
                case DockingUiState.Docked:
                    // Confirmed docked.
                    return new DockingButtonView(
                        visible: true,
                        color: DockingButtonColorKind.Green,
                        interactable: true,
                        hintText: "Docked\nPress [Enter] to undock");
                case DockingUiState.PendingUndock:
                    // Undock requested, awaiting server confirmation.
                    return new DockingButtonView(
                        visible: true,
                        color: DockingButtonColorKind.Amber,
                        interactable: false,
                        hintText: "Undocking…");
                // Shown after returning to open space; the text is visible and amber, but Enter
                // does nothing here.
                case DockingUiState.Farewell:
                    return new DockingButtonView(
                        visible: true,
                        color: DockingButtonColorKind.Amber,
                        interactable: false,
                        hintText: "Safe travels");
                case DockingUiState.Hidden:
                default:
                    return Hidden;
            }
        }
    }
}
