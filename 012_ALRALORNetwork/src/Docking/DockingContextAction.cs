namespace ALRALOR.Network.Docking
{
    /// <summary>
    /// The station action selected for the current docking UI.
    /// </summary>
    public enum DockingContextAction
    {
        /// <summary>
        /// None means no station action is offered.
        /// </summary>
        None = 0,
        RequestDock = 1,
        RequestUndock = 2,
        RequestRestorationInspect = 3,
    }
}
