/*
 * Counts GPU price requests per counters object and exposes them as an immutable snapshot tagged
 * with that object's epoch.
 */
using System.Security.Cryptography;
using System.Threading;
using ALRALOR.Shared.Sky.V7.Contracts;

namespace ALRALOR.Game.SkyV7;

public readonly struct SkyV7GpuPriceCoverage
{
    public readonly long Epoch, Recorded, Real, Missing, Pending;
    /// <summary>
    /// Each counters object takes its epoch from a shared Interlocked counter that starts at 1. A
    /// default coverage, with epoch 0, therefore reads as unavailable.
    /// </summary>
    public bool Available => Epoch != 0;
    public SkyV7GpuPriceCoverage(long epoch, long recorded, long real, long missing, long pending)
    {
        Epoch = epoch; Recorded = recorded; Real = real; Missing = missing; Pending = pending;
    }
}

internal sealed class SkyV7GpuPriceCounters
{
    private static long serial;
    private readonly long epoch = Interlocked.Increment(ref serial);
    private long recorded, real, missing, pending;
    /// <summary>
    /// Record adds one pending item, and Resolve moves one item from pending to real or missing.
    /// This keeps recorded equal to real + missing + pending.
    /// </summary>
    public void Record() { recorded++; pending++; }
    public void Resolve(bool genuine) { if (genuine) real++; else missing++; pending--; }
    public SkyV7GpuPriceCoverage Snapshot => new(epoch, recorded, real, missing, pending);
}
