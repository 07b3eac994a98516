namespace ALRALOR.Shared;

/// <summary>
/// One prepared simulation step: the tick it ends on and the time binding it was built on. Every
/// world executing the step shares this one object.
/// </summary>
public sealed class SimulationStepContext
{
    public ulong Tick { get; }
    public SimulationTimeBinding Binding { get; }

    /// <summary>The step samples at its end time, the time of Tick.</summary>
    public double TimeSeconds { get; }

    /// <summary>The tick after this step (at most SimulationTickRange.Max).</summary>
    public ulong LookAheadTick => SimulationTickRange.AddLookAhead(Tick, 1UL);

    internal SimulationStepContext(ulong tick, SimulationTimeBinding binding)
    {
        Tick = SimulationTickRange.RequireWorld(tick);
        Binding = binding;
        TimeSeconds = binding.GetTime(tick);
    }
}
