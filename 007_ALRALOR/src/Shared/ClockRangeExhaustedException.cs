using System;

namespace ALRALOR.Shared;

/// <summary>The clock has reached SimulationTickRange.Stop: no further step can be prepared.</summary>
public sealed class ClockRangeExhaustedException : InvalidOperationException
{
    public ClockRangeExhaustedException() : base("ClockRangeExhausted") { }
}
