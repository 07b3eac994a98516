/*
 * Declares the sky V7 cache contracts. A GPU cache warms to a size, starts per-cell loads and
 * saves from tasks that yield a disk reader or writer, and reports a resource tally, faults and
 * pending uploads. A save is pumped under a frame budget until complete or aborted, and a load
 * reports pending or failed storage. A metrics interface exposes upload wall time.
 */
using System;
using System.Threading.Tasks;
using ALRALOR.Shared.Sky.V7;
using ALRALOR.Shared.Sky.V7.Runtime;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;

namespace ALRALOR.Game.SkyV7
{
    /// <summary>
    /// Test/diagnostic bench selector for the Doppler components.
    /// </summary>
    internal enum DopplerBenchComponent
    {
        All,
        NoTint,
        NoBackgroundColor,
        NoStarColor,
        ClearStars
    }

    public interface ISkyV7CacheLoad : ISkyV7JobCommands, IDisposable
    {
        bool StorageFailed { get; }
        bool Pending { get; }
    }

    public interface ISkyV7CacheSave : IDisposable
    {
        bool Complete { get; }
        bool GpuPending { get; }
        void Pump(SkyV7FrameBudget budget);
        void Abort();
    }

    public interface ISkyV7CacheGpu : IDisposable
    {
        void Warm(int size);
        ISkyV7JobCommands Load(int cell, int size, Task<SkyV7DiskReader> reader);
        ISkyV7CacheSave Save(int cell, int size, Task<SkyV7DiskWriter> writer);
        SkyResourceTally Tally { get; }
        bool Faulted { get; }
        bool UploadPending { get; }
    }

    public interface ISkyV7CacheUploadMetrics { double UploadWallMs { get; } }
}
