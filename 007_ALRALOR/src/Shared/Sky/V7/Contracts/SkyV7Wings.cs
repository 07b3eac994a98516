namespace ALRALOR.Shared.Sky.V7.Contracts
{
    /// <summary>
    /// The travel wings — independent quantities, never swapped (ARCHITECTURE.md §7.7.2).
    /// </summary>
    public sealed record SkyV7Wings(
        double LobeSeparation,   // opposite lobes at ±axis/2
        double Gain,             // the longitudinal convergence
        double FormScale,        // the axial reach of the form
        double TiltDegrees);     // tilt about Y only, within ±45
}
