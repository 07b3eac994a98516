/*
 * Lists the cues passed to IActionSignalOutput. None is the default value 0. The rest name dock,
 * contract, FTUE, project, refusal, brake and collision cues.
 */
namespace ALRALOR.Game
{
    /// <summary>The audible cues that accompany a command reply.</summary>
    public enum ActionSignalCue
    {
        None,
        DockReady,
        DockRequestClick,
        DockClampStrikes,
        DockSealExhale,
        DockClampRelease,
        ContractAccepted,
        ContractPayout,
        ContractPayoutFirst,
        FtueComplete,
        ProjectContribution,
        ProjectLaunched,
        Refused,
        BrakePrompt,
        Collision,
    }
}
