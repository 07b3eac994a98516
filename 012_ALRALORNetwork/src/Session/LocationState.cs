#nullable enable

namespace ALRALOR.Network.Session
{
    /// <summary>
    /// Player physical presence.
    /// </summary>
    public enum LocationState
    {
        /// <summary>
        /// Docking and Undocking are the transition states between flight and docked.
        /// </summary>
        InFlight = 0,
        Docking = 1,
        Docked = 2,
        Undocking = 3,
    }
}
