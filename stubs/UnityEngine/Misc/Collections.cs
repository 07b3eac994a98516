// Stand-in for Unity.Collections (NativeArray over a managed array) and Unity.Profiling / UnityEngine.Profiling
// (recorders that record nothing).
using System.Collections;

namespace Unity.Collections
{
    public enum Allocator { Invalid = 0, None = 1, Temp = 2, TempJob = 3, Persistent = 4, AudioKernel = 5 }
    public enum NativeArrayOptions { UninitializedMemory = 0, ClearMemory = 1 }

    public struct NativeArray<T> : IDisposable, IEnumerable<T>, IEquatable<NativeArray<T>> where T : struct
    {
        T[] m_Array;
        public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory) => m_Array = new T[length];
        public NativeArray(T[] array, Allocator allocator) => m_Array = allocator == Allocator.None ? array : (T[])array.Clone();
        public NativeArray(NativeArray<T> array, Allocator allocator) => m_Array = array.ToArray();
        public int Length => m_Array?.Length ?? 0;
        public bool IsCreated => m_Array != null;
        public T this[int index] { get => m_Array[index]; set => m_Array[index] = value; }
        /// <summary>
        /// Only this copy of the struct drops its array, so other copies keep IsCreated true and
        /// can still index the shared array, unlike Unity, where disposing frees the native memory
        /// for every copy.
        /// </summary>
        public void Dispose() => m_Array = null;
        public T[] ToArray() => m_Array == null ? Array.Empty<T>() : (T[])m_Array.Clone();
        public void CopyTo(T[] array) => Array.Copy(m_Array, array, Length);
        public void CopyTo(NativeArray<T> array) => Array.Copy(m_Array, array.m_Array, Length);
        public void CopyFrom(T[] array) => Array.Copy(array, m_Array, Length);
        public void CopyFrom(NativeArray<T> array) => Array.Copy(array.m_Array, m_Array, Length);
        public static void Copy(NativeArray<T> src, NativeArray<T> dst) => Array.Copy(src.m_Array, dst.m_Array, src.Length);
        public static void Copy(NativeArray<T> src, int srcIndex, NativeArray<T> dst, int dstIndex, int length) => Array.Copy(src.m_Array, srcIndex, dst.m_Array, dstIndex, length);
        public static void Copy(T[] src, NativeArray<T> dst) => Array.Copy(src, dst.m_Array, src.Length);
        public static void Copy(NativeArray<T> src, T[] dst) => Array.Copy(src.m_Array, dst, src.Length);
        /// <summary>
        /// The sub-array is a new copy in this stub, so writes to it do not reach the parent,
        /// unlike Unity, where GetSubArray returns a view on the same memory.
        /// </summary>
        public NativeArray<T> GetSubArray(int start, int length) => new NativeArray<T>(m_Array.AsSpan(start, length).ToArray(), Allocator.None);
        /// <summary>
        /// The result is a copy of the reinterpreted data rather than a view on the same memory as
        /// in Unity, and expectedTypeSize is ignored.
        /// </summary>
        public NativeArray<U> Reinterpret<U>(int expectedTypeSize = 0) where U : struct
            => new NativeArray<U>(System.Runtime.InteropServices.MemoryMarshal.Cast<T, U>(m_Array.AsSpan()).ToArray(), Allocator.None);
        public Span<T> AsSpan() => m_Array.AsSpan();
        public ReadOnlySpan<T> AsReadOnlySpan() => m_Array;
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)(m_Array ?? Array.Empty<T>())).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public bool Equals(NativeArray<T> other) => ReferenceEquals(m_Array, other.m_Array);
        public override bool Equals(object obj) => obj is NativeArray<T> o && Equals(o);
        public override int GetHashCode() => m_Array?.GetHashCode() ?? 0;
        public static bool operator ==(NativeArray<T> a, NativeArray<T> b) => a.Equals(b);
        public static bool operator !=(NativeArray<T> a, NativeArray<T> b) => !a.Equals(b);
    }
}

namespace Unity.Collections.LowLevel.Unsafe
{
    public static class NativeArrayUnsafeUtility
    {
        /// <summary>
        /// Both pointer getters give null in this stub, unlike Unity, which returns the address of
        /// the array's native buffer.
        /// </summary>
        public static unsafe void* GetUnsafePtr<T>(this NativeArray<T> array) where T : struct => null;
        public static unsafe void* GetUnsafeReadOnlyPtr<T>(this NativeArray<T> array) where T : struct => null;
    }
    public static class UnsafeUtility
    {
        public static int SizeOf<T>() where T : struct => System.Runtime.InteropServices.Marshal.SizeOf<T>();
    }
}

namespace Unity.Profiling
{
    public readonly struct ProfilerCategory
    {
        readonly string m_Name;
        public ProfilerCategory(string name) => m_Name = name;
        public string Name => m_Name;
        public static ProfilerCategory Render => new ProfilerCategory("Render");
        public static ProfilerCategory Scripts => new ProfilerCategory("Scripts");
        public static ProfilerCategory Memory => new ProfilerCategory("Memory");
        public static ProfilerCategory Internal => new ProfilerCategory("Internal");
        public static ProfilerCategory Gui => new ProfilerCategory("GUI");
    }
    [Flags]
    public enum ProfilerRecorderOptions
    {
        None = 0, StartImmediately = 1, KeepAliveDuringDomainReload = 2, CollectOnlyOnCurrentThread = 4,
        WrapAroundWhenCapacityReached = 8, SumAllSamplesInFrame = 16, GpuRecorder = 64, Default = 24,
    }
    public struct ProfilerRecorderSample
    {
        public long Value { get; set; }
        public long Count { get; set; }
    }
    // No profiler here: recorders start but hold no samples (Valid is false, as for an unknown marker).
    public struct ProfilerRecorder : IDisposable
    {
        public bool Valid => false;
        public bool IsRunning { get; private set; }
        public int Count => 0;
        public int Capacity { get; private set; }
        public long CurrentValue => 0;
        public double CurrentValueAsDouble => 0;
        public long LastValue => 0;
        public ProfilerRecorder(ProfilerCategory category, string statName, int capacity = 1, ProfilerRecorderOptions options = ProfilerRecorderOptions.Default)
        { Capacity = capacity; IsRunning = (options & ProfilerRecorderOptions.StartImmediately) != 0; }
        public ProfilerRecorder(string categoryName, string statName, int capacity = 1, ProfilerRecorderOptions options = ProfilerRecorderOptions.Default)
            : this(new ProfilerCategory(categoryName), statName, capacity, options) { }
        public static ProfilerRecorder StartNew(ProfilerCategory category, string statName, int capacity = 1, ProfilerRecorderOptions options = ProfilerRecorderOptions.Default)
            => new ProfilerRecorder(category, statName, capacity, options | ProfilerRecorderOptions.StartImmediately);
        public void Start() => IsRunning = true;
        public void Stop() => IsRunning = false;
        public void Reset() { }
        public ProfilerRecorderSample GetSample(int index) => default;
        public void CopyTo(List<ProfilerRecorderSample> outSamples, bool reset = false) => outSamples.Clear();
        public unsafe int CopyTo(ProfilerRecorderSample* dest, int destSize, bool reset = false) => 0;
        public ProfilerRecorderSample[] ToArray() => Array.Empty<ProfilerRecorderSample>();
        public void Dispose() => IsRunning = false;
    }
    public readonly struct ProfilerMarker
    {
        public ProfilerMarker(string name) { }
        public ProfilerMarker(ProfilerCategory category, string name) { }
        public void Begin() { }
        public void Begin(UnityEngine.Object contextUnityObject) { }
        public void End() { }
        public AutoScope Auto() => default;
        public readonly struct AutoScope : IDisposable { public void Dispose() { } }
    }
}

namespace UnityEngine.Profiling
{
    public class Sampler
    {
        public bool isValid => true;
        public string name { get; protected set; }
    }
    public sealed class CustomSampler : Sampler
    {
        public static CustomSampler Create(string name, bool collectGpuData = false) => new CustomSampler { name = name };
        public void Begin() { }
        public void Begin(Object targetObject) { }
        public void End() { }
    }
    public static class Profiler
    {
        public static bool enabled { get; set; }
        public static void BeginSample(string name) { }
        public static void BeginSample(string name, Object targetObject) { }
        public static void EndSample() { }
        public static long GetAllocatedMemoryForGraphicsDriver() => 0;
        /// <summary>
        /// These three figures are the managed heap size reported by GC.GetTotalMemory, not the
        /// engine's native allocator totals that Unity reports.
        /// </summary>
        public static long GetTotalAllocatedMemoryLong() => GC.GetTotalMemory(false);
        public static long GetTotalReservedMemoryLong() => GC.GetTotalMemory(false);
        public static long GetMonoUsedSizeLong() => GC.GetTotalMemory(false);
    }
}
