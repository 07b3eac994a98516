/*
 * Declares the contracts between the sky game code and its GPU, storage, guard and calibration
 * backends, plus the enums and small data types they pass around; only SkyV8MarchStep.Shape holds
 * any logic. ISkyV7NativeDevice is the central device contract, and several one- or two-member
 * interfaces each describe one further capability beside it. A device's CreateJob returns
 * ISkyV7JobCommands, whose TrySubmit issues tickets that Poll checks and Retire takes back, and
 * EndJob gives the commands back to the device.
 */
using System;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Rendering;
using ALRALOR.Shared.Sky.V7.Runtime;
using ALRALOR.Shared.Sky.V7.Derivation;
using ALRALOR.Shared.Sky.V7.Identity;

namespace ALRALOR.Game.SkyV7
{
    public static class SkyV7MeasureBuild
    {
        /// <summary>
        /// As const fields, these values are compiled into every assembly that reads them, so a
        /// change takes effect only after those callers are rebuilt.
        /// </summary>
        public const bool Enabled = false;
        public const bool Development = false;
    }

    public enum SkyV8VolumeMode
    {
        Auto,
        Off,
        Field128,
        Density128,
        Field96,
    }

    public enum SkyV7KernelVariant
    {
        Current,
        BaselineV7,
        ReferenceV8,
    }

    /// <summary>
    /// Open takes a key, a look and engine parameters, and the same key string is then passed to
    /// Warm, Touch, Prewarm, CreateJob, Close and the two cost methods, which return milliseconds.
    /// </summary>
    public interface ISkyV7NativeDevice
    {
        bool Supported { get; }
        bool ResourcesLost { get; }
        bool HasPendingWork { get; }

        void Pump();
        double PrewarmGpuCostMs(string key);
        double TouchGpuCostMs(string key);
        bool Allocate(int size, SkyCellFormat format);
        /// <summary>
        /// The false default is bound where a call is compiled against this interface, so a call
        /// made through an implementing class uses that class's own default instead.
        /// </summary>
        void Release(bool keepPrograms = false);
        int PreparePrograms();
        bool Open(string key, string look, SkyV7EngineParams parameters);
        void Close(string key);
        void Warm(string key, int size, int tile);
        void Touch(string key, int cell);
        int Prewarm(string key, int cell);
        /// <summary>
        /// EndJob takes the ISkyV7JobCommands this returns, so each job has one call that opens it
        /// and one that ends it on the device.
        /// </summary>
        ISkyV7JobCommands CreateJob(string key, int cell, int generation, SkyV7FrameBudget budget);
        void EndJob(ISkyV7JobCommands commands);
        SkyResourceTally Tally(SkyResourceKind kind);
    }

    public interface ISkyV7NativeGpuCoverage
    {
        SkyV7GpuPriceCoverage GpuPriceCoverage { get; }
    }

    public interface ISkyV7DeferredSubmission { bool DeferredWithoutGpuWork { get; } }

    public interface ISkyV7NativeProgramDevice
    {
        string NativeProgramKey(SkyV7EngineParams parameters);
        bool NativeEntryFenceFailed { get; }
        bool OpenWarmRecipe(string key, string look, SkyV7EngineParams parameters);
    }

    public interface ISkyV7ResidentNativeDevice
    {
        int ResidentCellCapacity { get; }
        bool CanReplaceCell(int cell);
    }

    public interface ISkyV7NativeFailureDiagnostics
    {
        string EngineFailureReason(string key);
    }

    public interface ISkyV7JobCommands
    {
        bool HasNext { get; }
        double Progress { get; }
        double GpuCostMs { get; }
        double CpuCostMs { get; }

        /// <summary>
        /// Following the Try pattern, the ticket is used only when this returns true; the same long
        /// then goes to Poll, which answers with a SkyV7GpuCompletion, and to Retire.
        /// </summary>
        bool TrySubmit(out long ticket);
        SkyV7GpuCompletion Poll(long ticket);
        void Retire(long ticket);
    }

    /// <summary>
    /// Begin and End both take a CommandBuffer to bracket the timed commands, and TryRead gives
    /// milliseconds and a block count when it returns true.
    /// </summary>
    internal interface ISkyV7OwnedGpuTimer : IDisposable
    {
        void Begin(CommandBuffer commands);
        void End(CommandBuffer commands);
        bool TryRead(out double ms, out int blocks);
    }

    internal interface ISkyV7UnsubmittedWork
    {
        void CancelUnsubmitted();
    }

    public interface ISkyV7CoveredCacheGpu
    {
        /// <summary>
        /// The reader arrives as a Task, so this can return job commands before the disk read has
        /// finished.
        /// </summary>
        ISkyV7JobCommands LoadCovered(int cell, int size, Task<SkyV7DiskReader> reader, SkyV7FrameBudget budget);
    }

    public interface ISkyV7JobProgressDiagnostics
    {
        string Diagnostic { get; }
    }

    public interface ISkyV7JobDiagnostics
    {
        string FailureReason { get; }
        void ReportFailure(string reason);
    }

    public interface ISkyV7HostBackend
    {
        SkyV7FrameBudget Budget { get; }
        void BeginFrame(
            int frameId,
            double gpuMs
        );
        void SetEntryPhase(bool enteringGame, bool worldEntryHold);
        int PreparePrograms();
        void Pump();
    }

    internal interface ISkyV7WarmRecipeStorage
    {
        Task<string[]> Read(string scope);
        Task<bool> Merge(string scope, string identity, string record);
    }

    public interface ISkyV7NativeCellResources<TResource> where TResource : class
    {
        TResource ReadCell(int cell);
        bool IsAlive(TResource resource);
    }

    public interface ISkyV7NativeStarAttenuation<TResource> where TResource : class
    {
        TResource ReadStarAttenuation(int cell);
    }

    /// <summary>
    /// The IEquatable constraint lets implementations compare keys through Equals(TKey) without
    /// boxing value-type keys; TryRetain hands out an IDisposable pin when it succeeds.
    /// </summary>
    public interface ISkyV7PreparedViewAccess<TKey, TResource>
        where TKey : IEquatable<TKey>
        where TResource : class
    {
        SkyV7InputHash InputHashOf(TKey key);
        int GeneratorVersionOf(TKey key);
        bool TryReadReady(int sectorId, out SkyV7ReadyCell<TKey, TResource> cell);
        bool IsResourceAlive(SkyV7ReadyCell<TKey, TResource> cell);
        bool TryRetain(SkyV7ReadyCell<TKey, TResource> cell, out IDisposable pin);
    }

    public interface ISkyV7NativePersistence
    {
        void ConfigureDemoWorkingSet(int sectors);
        bool PrimeRead(string key, SkyV7EngineParams parameters);
        SkyEngineStatus OpenCached(string key, string look, SkyV7EngineParams parameters);
        void BeginFrame(SkyV7FrameBudget budget);
        void Ready(string key, int cell);
        void AbortCacheWork();
        bool PendingGpuCommands { get; }
        bool DiskCacheAvailable { get; }
        SkyV7CacheIoMetrics CacheIo { get; }
        bool HasStored(string key);
    }

    public enum SkyV7LaunchGuardCause
    {
        None,
        PreviousDeath,
        WeeklyBlock,
        Storage,
        GraphicsLost,
    }

    public interface ISkyV7LaunchGuardStore
    {
        /// <summary>
        /// The update delegate receives a SkyV7GuardRecovery, and its type parameter sets what
        /// Transaction returns, so one store call can yield any result type.
        /// </summary>
        T Transaction<T>(string stamp, Func<SkyV7GuardRecovery, T> update);
        System.Collections.Generic.IReadOnlyList<SkyV7GuardArm> ReadArms(string stamp);
        void Arm(SkyV7GuardArm arm);
        void Remove(SkyV7GuardArm arm);
    }

    /// <summary>
    /// Unknown is zero, so a default SkyV7OwnerState is Unknown, neither Alive nor Dead.
    /// </summary>
    public enum SkyV7OwnerState
    {
        Unknown,
        Alive,
        Dead,
    }

    public interface ISkyV7OwnerProbe
    {
        bool TryCurrent(out int processId, out long startTicks);
        SkyV7OwnerState Check(int processId, long startTicks);
    }

    internal enum SkyV7StartupPhase
    {
        Stock,
        Record,
        Drain,
        RestartStock,
    }

    /// <summary>
    /// Shares names with SkyV7LaunchGuardCause but not their numbers: GraphicsLost is 1 here and 4
    /// there, WeeklyBlock 3 here and 2 there, so a cast between the two changes the meaning.
    /// </summary>
    public enum SkyV7PlainSkyCause
    {
        None,
        GraphicsLost,
        GuardR36,
        WeeklyBlock,
        Storage,
        NotSupported,
        BuildFailed,
        EntryTimeout,
    }

    internal interface ISkyV7WebGlTextureBridge : IDisposable
    {
        bool TryGetReadyCell(
            int cell,
            int size,
            SkyCellFormat format,
            out SkyV7WebGlCellTextures textures,
            out long generation
        );
        /// <summary>
        /// Takes back the same cell, textures and generation that TryGetReadyCell gave out.
        /// </summary>
        bool IsAlive(
            int cell,
            SkyV7WebGlCellTextures textures,
            long generation
        );
    }

    /// <summary>
    /// Serializable with public fields, so Unity can serialize each step's fields; Shape is a
    /// property and is left out of that.
    /// </summary>
    [Serializable]
    public struct SkyV8MarchStep
    {
        public string Pass;
        public int First;
        public int Count;
        public int Part;
        public int Half;
        public int Galaxy;
        public int RegionX;
        public int RegionY;
        public int RegionEdge;
        public bool Reset;
        /// <summary>Footprint the march ray trace gives one traced part: one 8-pixel block.</summary>
        public SkyV8MarchShape Shape => new SkyV8MarchShape(1, 1);
    }

    public enum SkyV7ProbeState { Pending, Sample, Failed }

    public interface ISkyV7CalibrationDevice : IDisposable
    {
        void Poll();
        bool Failed { get; }
        bool Pending { get; }
        bool Prepare(SkyV7FrameBudget budget);
        bool BaselineReady(int stage);
        void Background(int frame, int stage);
        void Submit(int frame, int stage, bool measured);
        bool ReadSample(out double gpuMs);
    }

    public interface ISkyV7CalibrationProbe : IDisposable
    {
        SkyV7ProbeState Step(SkyV7FrameBudget budget, out double gpuMs);
    }

    public interface ISkyV7CalibrationRetiree
    {
        bool HasPendingGpuWork { get; }
        void ReleaseCells();
    }

    public enum SkyV7GpuCompletion { Pending, Complete, Failed, Discarded }

    public enum SkyV7PrimeState
    {
        Abstained,
        Known,
        Waiting,
        Failed,
        TimedOut,
    }

    public interface ISkyV7CapabilityStore
    {
        bool ReadCapable(string profile);
        void WriteCapable(string profile);
    }

    public interface ISkyV7ProfileCache
    {
        SkyV7ProfileRecord Read(string key);
        void Write(SkyV7ProfileRecord record);
    }

    /// <summary>
    /// Each part is its own bit, so parts combine with bitwise or.
    /// </summary>
    [Flags]
    public enum SkyV7ViewParts
    {
        Background = 1,
        Stars = 2,
        Mips = 4,
        GpuComplete = 8,
        /// <summary>
        /// Complete is 1 | 2 | 4 | 8 = 15; a view with only Background and Stars is 3, so it does
        /// not match Complete until Mips and GpuComplete are also set.
        /// </summary>
        Complete = Background | Stars | Mips | GpuComplete,
    }
}
