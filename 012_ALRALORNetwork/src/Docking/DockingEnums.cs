/*
 * Docking enums for button colour, proximity level, proximity phase and approach advice, each with
 * explicit numbers and a zero member as the default.
 */
namespace ALRALOR.Network.Docking
{
    public enum DockingButtonColorKind
    {
        None = 0,
        Green = 1,
        Amber = 2,
        Red = 3,
    }

    /// <summary>
    /// The numbers rise from Far to Ready, so comparing them orders levels by closeness.
    /// </summary>
    public enum DockingProximityLevel
    {
        Far = 0,
        Approach = 1,
        SlowDown = 2,
        Ready = 3,
    }

    public enum ProximityPhase
    {
        None = 0,
        WelcomeOnly = 1,
        Approach = 2,
        DockNotReady = 3,
        DockReady = 4,
    }

    public enum StationApproachAdvice
    {
        None = 0,
        BrakeNow = 1,
        BrakeNowFaOn = 2,
        FaOnForApproach = 3,
        FaOffForFasterFlight = 4,
    }
}
