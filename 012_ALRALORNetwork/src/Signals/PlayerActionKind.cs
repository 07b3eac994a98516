/*
 * Kinds of player action event, from docking and contract steps to F2 notices and server job stage
 * frames.
 */
namespace ALRALOR.Network.Signals
{
    public enum PlayerActionKind
    {
        /// <summary>
        /// None is 0, the value of an unset field; every other member has a fixed number, so adding
        /// members does not shift existing ones.
        /// </summary>
        None = 0,
        DockReady = 1,
        Docked = 2,
        Undocked = 3,
        ContractAccepted = 4,
        ContractPayout = 5,
        FtueDone = 6,
        ProjectContribution = 7,
        ProjectLaunched = 8,
        ContractFailed = 9,
        ActionRejected = 10,
        DockBrakePrompt = 11,
        Collision = 12,
        WorldEntered = 13,
        ContractAcceptRequested = 14,
        DockRequested = 15,
        DockingStarted = 16,
        UndockRequested = 17,
        CommZoneLeft = 18,
        F2Transition = 19,
        F2ServiceApplied = 20,
        F2InsuranceApplied = 21,
        F2FuelLow = 22,
        F2EnergyLow = 23,
        UndockComplete = 24,
        /// <summary>Server stage frames of the scan, remediation, project-stall and restoration-decay
        /// jobs; the action/event strip shows their reason code.</summary>
        ScanStageFrame = 25,
        RemediationStageFrame = 26,
        ProjectStallCutoffFrame = 27,
        RestorationDecayStageFrame = 28,
    }
}
