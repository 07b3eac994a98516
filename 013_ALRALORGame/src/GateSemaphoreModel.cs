namespace ALRALOR.Network.World
{
    /// <summary>
    /// The light a gate shows. A wrecked, inactive gate with a known destination pulses its fault;
    /// any other gate that is not working is dimmed; a working gate is lit (the default). For the
    /// own ship the readiness of the jump and a just-observed launch refine a lit gate: a launch
    /// goes dark, then warms; a jump not yet ready warms or stays dim.
    /// </summary>
    public static class GateSemaphoreModel
    {
        public static GateSemaphoreState Evaluate(in JumpGateSnapshot gate)
        {
            if (GateFaultPulseModel.ShouldFaultPulse(gate.Condition, gate.IsActive, gate.DestinationSectorId))
                return GateSemaphoreState.FaultPulse;
            if (!gate.IsActive || gate.Condition != ALRALOR.Shared.Config.GateCondition.operational)
                return GateSemaphoreState.Dimmed;
            return GateSemaphoreState.Lit;
        }

        public static GateSemaphoreState EvaluateWithLaunch(in JumpGateSnapshot gate,
            GateReadinessState readiness, GateLaunchPhase launchPhase)
        {
            var state = Evaluate(in gate);
            if (state != GateSemaphoreState.Lit) return state;
            switch (launchPhase)
            {
                case GateLaunchPhase.Blackout: return GateSemaphoreState.Dimmed;
                case GateLaunchPhase.Warming: return GateSemaphoreState.Warming;
            }
            switch (readiness)
            {
                case GateReadinessState.Ready: return GateSemaphoreState.Lit;
                case GateReadinessState.Warming: return GateSemaphoreState.Warming;
                default: return GateSemaphoreState.Dimmed;
            }
        }
    }
}
