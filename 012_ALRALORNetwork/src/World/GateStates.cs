/*
 * Gate enums for haze detail, launch phase, readiness, semaphore lighting and preview window mode,
 * each numbered from zero.
 */
namespace ALRALOR.Network.World
{
    /// <summary>
    /// Numbers rise as detail falls, from Full to Off.
    /// </summary>
    public enum GateHazeLod
    {
        Full = 0,
        Reduced = 1,
        Off = 2,
    }

    public enum GateLaunchPhase
    {
        None = 0,
        Blackout = 1,
        Warming = 2,
        Completed = 3,
    }

    public enum GateReadinessState
    {
        Cold = 0,
        Warming = 1,
        Ready = 2,
    }

    public enum GateSemaphoreState
    {
        Lit = 0,
        Warming = 1,
        Dimmed = 2,
        FaultPulse = 3,
    }

    public enum GateWindowMode
    {
        Off = 0,
        SkyboxOnly = 1,
        FullPreview = 2,
    }
}
