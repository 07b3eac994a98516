/*
 * Hands out a per-frame time limit in milliseconds. ForFrame gives the 12 ms covered limit, and
 * records the frame, only while the budget is open, covered and pending; otherwise it gives 4 ms.
 * Close is one-way. After any boost, CanReveal needs Close, a later frame and retired.
 */
namespace ALRALOR.Shared.Sky.V7.Delivery;

/// <summary>Covered entry is boost-only; closing ends boosting.</summary>
public sealed class SkyNeighbourEntryBudget
{
    public const double FlightLimitMs = 4.0, CoveredLimitMs = 12.0;
    public int LastBoostedFrame { get; private set; } = -1;
    public bool Closed { get; private set; }
    SkyV7Binding? lastBinding;
    int lastPacketCount;
    public static bool WaitForDemoSet(bool hasCapacity, bool acknowledgedPending, int verifiedSectors) => hasCapacity && (acknowledgedPending || verifiedSectors == 4);
    public double ForFrame(int frame, bool covered, bool currentPending)
    {
        if (Closed || !covered || !currentPending) return FlightLimitMs;
        LastBoostedFrame = frame; return CoveredLimitMs;
    }
    public void Close() => Closed = true;
    public bool CanReveal(int frame, bool retired)
        => LastBoostedFrame < 0 || ((Closed && frame > LastBoostedFrame) && retired);
    // Progress is a new verified binding or newly confirmed packets.
    public bool RecordProgress(SkyV7Binding? verifiedBinding, int confirmedPackets)
    {
        var bindingProgress = verifiedBinding is not null && !Equals(lastBinding, verifiedBinding);
        if (bindingProgress) lastBinding = verifiedBinding;
        var packetProgress = confirmedPackets > lastPacketCount;
        // The count is overwritten even when it falls, so 5, then 3, then 4 counts the step to 4
        // as progress, because 4 is compared against 3 and not against 5.
        lastPacketCount = confirmedPackets;
        return bindingProgress || packetProgress;
    }
}
