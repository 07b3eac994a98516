using System;

namespace ALRALOR.Shared;

/// <summary>
/// World clock: the last committed tick and the tick-to-time law, anchored at tick 0 and time 0
/// with a 1/30 s step. PrepareNextStep does not advance the clock; Commit does.
/// </summary>
public sealed class SimulationClock
{
    public const double StepDurationSeconds = 1d / 30d;

    public ulong Tick { get; private set; }
    public SimulationTimeBinding Binding { get; }

    public SimulationClock() : this(0UL) { }

    public SimulationClock(ulong tick)
    {
        // A clock may rest on Stop but not on Max: a step from Max would leave the range.
        if (tick > SimulationTickRange.Stop) throw new ArgumentOutOfRangeException(nameof(tick));
        Tick = tick;
        Binding = new SimulationTimeBinding(0UL, 0d, StepDurationSeconds);
    }

    public SimulationStepContext PrepareNextStep()
    {
        if (Tick >= SimulationTickRange.Stop) throw new ClockRangeExhaustedException();
        return new SimulationStepContext(Tick + 1UL, Binding);
    }

    /// <summary>Commits a step prepared on this clock for the next tick; anything else is refused.</summary>
    public void Commit(SimulationStepContext step)
    {
        if (step == null) throw new ArgumentNullException(nameof(step));
        if (!ReferenceEquals(step.Binding, Binding) || Tick >= SimulationTickRange.Stop || step.Tick != Tick + 1UL)
            throw new InvalidOperationException("Шаг не является следующим шагом этих часов.");
        Tick = step.Tick;
    }
}
