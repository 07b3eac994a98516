/*
 * Maps an integer tick to seconds as anchor time plus the tick offset times a fixed step,
 * rejecting bad inputs at construction and unrepresentable results on each call.
 */
using System;

namespace ALRALOR.Shared;

/// <summary>
/// Immutable tick-to-time law. The time of a tick is computed from the anchor on its own
/// integer grid, never accumulated from one step to the next.
/// </summary>
public sealed class SimulationTimeBinding
{
    public ulong AnchorTick { get; }
    public double AnchorTimeSeconds { get; }
    public double StepDurationSeconds { get; }
    public SimulationTimeBinding(ulong anchorTick, double anchorTimeSeconds, double stepDurationSeconds)
    {
        if (!Finite(anchorTimeSeconds) || anchorTimeSeconds < 0) { throw new ArgumentOutOfRangeException(nameof(anchorTimeSeconds)); }
        if (!Finite(stepDurationSeconds) || stepDurationSeconds <= 0) { throw new ArgumentOutOfRangeException(nameof(stepDurationSeconds)); }
        // Anchor ticks above 281474976710655 are refused, with the parameter named anchorTick.
        if (anchorTick > 281474976710655UL) { throw new ArgumentOutOfRangeException(nameof(anchorTick)); }
        AnchorTick = anchorTick; AnchorTimeSeconds = anchorTimeSeconds; StepDurationSeconds = stepDurationSeconds;
    }
    public double GetTime(ulong tick)
    {
        SimulationTickRange.RequireAbsolute(tick);
        if (tick < AnchorTick) { throw new ArgumentOutOfRangeException(nameof(tick)); }
        long delta = checked((long)(tick - AnchorTick));
        // The anchor tick returns here directly, because the checks below would reject it: its
        // result would equal AnchorTimeSeconds.
        if (delta == 0) { return AnchorTimeSeconds; }
        double advance = delta * StepDurationSeconds;
        double result = AnchorTimeSeconds + advance;
        // Example: anchor tick 100 at 10 s with step 0.25, tick 104 gives delta 4, result 11.0 and
        // lastStepEnd 10.75.
        double lastStepEnd = AnchorTimeSeconds + (delta - 1) * StepDurationSeconds;
        // Requiring the result to lie above the previous step's time catches overflow to infinity
        // and steps lost to rounding at large magnitudes; each is reported under the name tick.
        if (!Finite(advance) || !Finite(result) || !Finite(lastStepEnd) || result <= AnchorTimeSeconds || result <= lastStepEnd)
        {
            throw new ArgumentOutOfRangeException(nameof(tick));
        }
        return result;
    }
    private static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
}
