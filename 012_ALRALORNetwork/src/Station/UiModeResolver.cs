namespace ALRALOR.Network.Station
{
    using ALRALOR.Network.Session;

    /// The two HUD modes (B6): the normal flight HUD and the docked station hub.
    /// Docked-ness already lives here in session state (LocationState), so the hub
    /// mode is derived from it rather than invented a second time.
    public static class UiModeResolver
    {
        /// <summary>
        /// Every location other than Docked maps to the flight HUD.
        /// </summary>
        public static UiMode Resolve(LocationState location)
        {
            return location == LocationState.Docked ? UiMode.Station : UiMode.Flight;
        }
    }
}
