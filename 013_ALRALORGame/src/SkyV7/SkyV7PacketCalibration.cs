/*
 * Times sky render packets on the GPU and decides which measurement becomes a packet's price. An
 * optional wrapper owns a GPU timer and disables it on the first exception. The owned timer uses a
 * profiler recorder on non-Metal devices. SkyV7PacketPrice holds each frame's price until an owned
 * GPU reading or a portable frame delta settles it. The render packet queue runs each packet only
 * in the frame it was issued for and only while its owner still allows it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using ALRALOR.Shared.Sky.V7.Cells;
using ALRALOR.Shared.Sky.V7.Contracts;
using ALRALOR.Shared.Sky.V7.Serialization;
using ALRALOR.Shared.Sky.V7.Identity;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Profiling;
using Unity.Profiling;

namespace ALRALOR.Game.SkyV7
{
    /// <summary>
    /// Turns every timer exception into a disabled state whose reason is kept in Note; after that,
    /// Begin, End and TryRead do nothing and TryRead returns false.
    /// </summary>
    sealed class SkyV7OptionalGpuTimer : ISkyV7OwnedGpuTimer
    {
        ISkyV7OwnedGpuTimer timer;
        public bool Available => timer != null;
        public bool HasReceipt { get; private set; }
        public string Note { get; private set; } = "disabled";

        public SkyV7OptionalGpuTimer(Func<ISkyV7OwnedGpuTimer> create)
        {
            try { timer = create(); if (timer != null) Note = timer.GetType().Name; }
            catch (Exception exception) { Disable(exception.Message); }
        }

        void Disable(string reason)
        {
            Note = "telemetry unavailable: " + reason;
            try { timer?.Dispose(); } catch { }
            timer = null;
        }

        public void Begin(CommandBuffer commands)
        {
            HasReceipt = false;
            try { timer?.Begin(commands); }
            catch (Exception exception) { Disable(exception.Message); }
        }

        public void End(CommandBuffer commands)
        {
            try { timer?.End(commands); }
            catch (Exception exception) { Disable(exception.Message); }
        }

        /// <summary>
        /// Returns true only when the timer read succeeded, reported at least one block and gave a
        /// positive time. HasReceipt is set separately and can be true even when no usable price
        /// was produced.
        /// </summary>
        public bool TryRead(out double ms, out int blocks)
        {
            ms = double.NaN; blocks = 0;
            try
            {
                var exact = timer != null && timer.TryRead(out ms, out blocks);
                // A receipt means the GPU reported something for this packet, whether an exact
                // read, some blocks, or an owned recorder sample with a nonzero count.
                HasReceipt = exact || blocks > 0 || timer is SkyV7OwnedGpuTimer own && own.HasReceipt;
                var trustworthy = exact && blocks > 0 && SkyV7FrameBudget.Positive(ms);
                if (trustworthy) Note = timer.GetType().Name;
                else if (HasReceipt) Note = "owned receipt has no positive GPU price";
                return trustworthy;
            }
            catch (Exception exception) { Disable(exception.Message); return false; }
        }

        public void AbandonPending()
        {
            // Only the note changes; the timer is not disposed and may still deliver its reading
            // later.
            if (timer != null) Note = "receipt pending at GPU completion; timer remains alive";
        }

        public void Dispose()
        {
            try { timer?.Dispose(); } catch { }
            timer = null;
        }
    }

    internal sealed class SkyV7OwnedGpuTimer : ISkyV7OwnedGpuTimer
    {
        internal bool HasReceipt { get; private set; }
        static int nextName;
        readonly CustomSampler sampler;
        ProfilerRecorder recorder;
        readonly List<ProfilerRecorderSample> samples = new(RecorderCapacity);

        internal const int RecorderCapacity = 32;
        internal const ProfilerRecorderOptions RecorderOptions = ProfilerRecorderOptions.StartImmediately |
            ProfilerRecorderOptions.WrapAroundWhenCapacityReached | ProfilerRecorderOptions.SumAllSamplesInFrame |
            ProfilerRecorderOptions.GpuRecorder;

        /// <summary>
        /// Throws when the measurement policy disallows an owned timer. The optional wrapper
        /// catches that and disables itself.
        /// </summary>
        public static ISkyV7OwnedGpuTimer Create()
        {
            var metal = SystemInfo.graphicsDeviceType == GraphicsDeviceType.Metal;
            if (!SkyV7MeasurePolicy.OwnedGpuTimerAllowed(false, false, metal))
                throw new NotSupportedException("Owned GPU timer unavailable in non-Development measurement Player");
            return Select(metal, () => new SkyV7MetalGpuTimer(), () => new SkyV7OwnedGpuTimer());
        }

        internal static ISkyV7OwnedGpuTimer Select(bool metal,
            Func<ISkyV7OwnedGpuTimer> native, Func<ISkyV7OwnedGpuTimer> profiler)
        {
            if (!metal) return profiler();
            return native();
        }

        SkyV7OwnedGpuTimer()
        {
            if (!SystemInfo.supportsGpuRecorder)
                throw new NotSupportedException("Owned GPU timer unsupported on " + SystemInfo.graphicsDeviceType);
            // Each instance gets its own marker name, such as SkyV7.Packet.1, so that its recorder
            // sees only its own samples.
            var name = "SkyV7.Packet." + Interlocked.Increment(ref nextName);
            sampler = CustomSampler.Create(name, true);
            if (sampler == null || !sampler.isValid) throw new NotSupportedException("Owned GPU sampler unavailable");
            // The recorder keeps the last 32 per-frame GPU sums for that marker, wrapping when
            // full; a recorder that is not valid is disposed before the constructor throws.
            recorder = new ProfilerRecorder(ProfilerCategory.Scripts, name, RecorderCapacity, RecorderOptions);
            if (!recorder.Valid) { recorder.Dispose(); throw new NotSupportedException("Owned GPU recorder unavailable"); }
        }

        public void Begin(CommandBuffer commands)
        {
            HasReceipt = false;
            // Clearing the recorder at each Begin makes later reads reflect only samples gathered
            // since this packet started.
            recorder.Reset();
            recorder.Start();
            commands.BeginSample(sampler);
        }

        public void End(CommandBuffer commands) => commands.EndSample(sampler);

        public bool TryRead(out double ms, out int blocks)
        {
            samples.Clear();
            recorder.CopyTo(samples, false);
            // HasReceipt counts any sample with a nonzero count, even when its value cannot be
            // used as a price.
            HasReceipt = HasAnyReceipt(samples);
            return TryReadLatest(samples, out ms, out blocks);
        }

        internal static bool HasAnyReceipt(IReadOnlyList<ProfilerRecorderSample> history)
        {
            for (var i = history.Count - 1; i >= 0; i--)
                if (history[i].Count > 0L) return true;
            return false;
        }

        // Completed nonpositive markers are never reported as cost.
        internal static bool TryReadLatest(IReadOnlyList<ProfilerRecorderSample> samples, out double ms, out int blocks)
        {
            ms = double.NaN; blocks = 0;
            for (var i = samples.Count - 1; i >= 0; i--)
            {
                var item = samples[i];
                if (item.Count <= 0 || item.Value <= 0) continue;
                ms = item.Value / 1000000.0;
                blocks = (int)item.Count;
                return true;
            }
            return false;
        }

        public void Dispose() => recorder.Dispose();
    }

    /// <summary>
    /// Settles one price per frame. When an owned reading is expected it is preferred, and the
    /// portable frame delta is used as the fallback.
    /// </summary>
    public sealed class SkyV7PacketPrice
    {
        readonly Dictionary<int, PendingPrice> pending = new();
        public event Action<int, int, double, double, double, string> Ready;
        public int Pending => pending.Count;

        /// <summary>
        /// Dictionary.Add throws when the frame is already pending, so a frame must be settled or
        /// discarded before it can be registered again.
        /// </summary>
        public void Register(int frame, int stage, double units, double budget, bool own) =>
            pending.Add(frame, new PendingPrice { Stage = stage, Units = units, Budget = budget, OwnPending = own });
        public bool IsPending(int frame) => pending.ContainsKey(frame);
        public void Discard(int frame) => pending.Remove(frame);
        public void Clear() => pending.Clear();
        public void Portable(int frame, double ms)
        {
            if (!pending.TryGetValue(frame, out var p)) return;
            p.HasPortable = true; p.Portable = ms;
            // When no owned reading is expected, the portable value settles the price at once;
            // otherwise it is stored for Owned to fall back on.
            if (!p.OwnPending) Emit(frame, p, ms, "portable-frame-delta");
        }
        public void Owned(int frame, double ms)
        {
            // Applies only while an owned reading is still awaited, so a second owned reading for
            // the same frame is ignored.
            if (!pending.TryGetValue(frame, out var p) || !p.OwnPending) return;
            p.OwnPending = false;
            if (SkyV7FrameBudget.Positive(ms)) Emit(frame, p, ms, "owned-gpu");
            else if (p.HasPortable) Emit(frame, p, p.Portable, "portable-frame-delta");
        }
        void Emit(int frame, PendingPrice p, double ms, string source)
        {
            // The entry is removed before Ready fires, so handlers see the frame as settled and
            // may register it again.
            pending.Remove(frame);
            Ready?.Invoke(frame, p.Stage, p.Units, p.Budget, ms, source);
        }
        sealed class PendingPrice
        {
            public int Stage;
            public double Units, Budget, Portable;
            public bool OwnPending, HasPortable;
        }
    }

    public sealed class SkyV7RenderFrameMissedException : InvalidOperationException
    {
        public SkyV7RenderFrameMissedException(int issued, int rendered) :
            base("Sky render packet missed its budget frame: " + issued + " -> " + rendered) { }
    }
    sealed class SkyV7CoveredRenderRevokedException : InvalidOperationException
    {
        public SkyV7CoveredRenderRevokedException(Exception inner = null) :
            base("Covered sky packet lost its owner before execution", inner) { }
    }
    public sealed class SkyV7RenderPacketQueue<T>
    {
        readonly Queue<(int Frame, T Value, Action Issued, Action<Exception> Failed, Func<bool> Allowed)> pending = new();
        public int Count => pending.Count;
        public void Enqueue(int frame, T value, Action issued, Action<Exception> failed, Func<bool> allowed = null) =>
            pending.Enqueue((frame, value, issued, failed, allowed));
        /// <summary>
        /// Only items present at the start are processed, so packets enqueued by callbacks during
        /// the flush wait for the next one. Each item is either executed and reported through
        /// Issued or reported through Failed, and in both cases it is removed.
        /// </summary>
        public void Flush(int frame, Action<T> execute)
        {
            int count = pending.Count;
            while (count-- > 0)
            {
                var item = pending.Dequeue();
                try
                {
                    // A packet issued for a different frame is not run and is not requeued; its
                    // Failed callback receives the missed-frame exception.
                    if (item.Frame != frame) throw new SkyV7RenderFrameMissedException(item.Frame, frame);
                    if (item.Allowed != null)
                    {
                        bool current;
                        // The allow check runs at execution time, and any exception it throws is
                        // wrapped as a revoked-owner failure.
                        try { current = item.Allowed(); } catch (Exception exception) { throw new SkyV7CoveredRenderRevokedException(exception); }
                        if (!current) throw new SkyV7CoveredRenderRevokedException();
                    }
                    // Issued runs only after execute returns; an exception from either one is
                    // passed to Failed instead.
                    execute(item.Value); item.Issued();
                } catch (Exception exception) { item.Failed(exception); }
            }
        }
    }
}
