/*
 * The states the docking UI moves through, from Hidden through docking and docked to takeoff and
 * farewell.
 */
#nullable enable

namespace ALRALOR.Network.Docking
{
    /// <summary>
    /// States of the docking UI.
    /// </summary>
    public enum DockingUiState
    {
        /// <summary>
        /// Hidden is 0, so an unset value reads as hidden.
        /// </summary>
        Hidden = 0,
        Approach = 1,
        NotReady = 2,
        Ready = 3,
        PendingDock = 4,
        Parking = 5,
        Docked = 6,
        PendingUndock = 7,
        Takeoff = 8,
        Farewell = 9,
    }
}
