using ALRALOR.Shared.Config;

namespace ALRALOR.Network.World
{
    /// <summary>
    /// The one-shot launch show of a restored gate, timed from the frame its launch was observed:
    /// a short blackout, then the warm-up, then done. A gate that is already Ready for the player
    /// skips the warm-up.
    /// </summary>
    public static class GateLaunchPhaseModel
    {
        public const double BlackoutSeconds = 0.6;
        public const double WarmingSeconds = 2.4;

        public static GateLaunchPhase Evaluate(double elapsedS, GateReadinessState readiness)
        {
            // A clock that went backwards or broke still shows the start of the launch.
            if (double.IsNaN(elapsedS) || elapsedS < BlackoutSeconds) return GateLaunchPhase.Blackout;
            if (readiness == GateReadinessState.Ready || double.IsInfinity(elapsedS)) return GateLaunchPhase.Completed;
            return elapsedS < BlackoutSeconds + WarmingSeconds ? GateLaunchPhase.Warming : GateLaunchPhase.Completed;
        }

        /// <summary>
        /// A launch is the same gate going from not working (wrecked or inactive) to an active,
        /// operational gate between two consecutive sector-config frames.
        /// </summary>
        public static bool IsObservedLaunch(in JumpGateSnapshot previous, in JumpGateSnapshot current)
        {
            if (previous.Id != current.Id) return false;
            bool wasWorking = previous.IsActive && previous.Condition == GateCondition.operational;
            bool isWorking = current.IsActive && current.Condition == GateCondition.operational;
            return !wasWorking && isWorking;
        }
    }
}
