using System;

namespace ALRALOR.Shared;

/// <summary>
/// Checked range of simulation ticks. Ticks are 48-bit: Max = 2^48 − 1 is the last absolute
/// tick (a look-ahead may reach it), Stop = Max − 1 is the last tick a world may execute.
/// </summary>
public static class SimulationTickRange
{
    public const ulong Max = 281474976710655UL;
    public const ulong Stop = Max - 1UL;

    /// <summary>A world tick: at most Stop.</summary>
    public static ulong RequireWorld(ulong tick)
    {
        if (tick > Stop) throw new ArgumentOutOfRangeException(nameof(tick));
        return tick;
    }

    /// <summary>Any tick of the range, a look-ahead included: at most Max.</summary>
    public static ulong RequireAbsolute(ulong tick)
    {
        if (tick > Max) throw new ArgumentOutOfRangeException(nameof(tick));
        return tick;
    }

    public static ulong AddWorld(ulong tick, ulong offset)
    {
        RequireWorld(tick);
        if (offset > Stop - tick) throw new ArgumentOutOfRangeException(nameof(offset));
        return tick + offset;
    }

    public static ulong AddLookAhead(ulong tick, ulong offset)
    {
        RequireAbsolute(tick);
        if (offset > Max - tick) throw new ArgumentOutOfRangeException(nameof(offset));
        return tick + offset;
    }

    /// <summary>Next input sequence number; sequences share the tick range and end at Max.</summary>
    public static ulong NextSequence(ulong sequence)
    {
        if (sequence >= Max) throw new ArgumentOutOfRangeException(nameof(sequence));
        return sequence + 1UL;
    }
}
