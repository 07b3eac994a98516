namespace ALRALOR.Shared.ECS.Components
{
    /// <summary>Readiness of a gate for one pilot.</summary>
    public enum GateReadinessState
    {
        Cold,
        Warming,
        Ready,
    }

    /// <summary>A pilot's readiness at one gate, advanced by GateReadinessSystem.</summary>
    public sealed class GateReadinessEntry
    {
        public GateReadinessState State;
        public double WarmingStartedMs;
        public bool PreviewDispatched;
        public bool PreviewAcknowledged;
    }
}
