/*
 * Decides when sky GPU work counts as finished and meters how much GPU and CPU time each frame may
 * spend on it. SkyV7CompletionPolicy ranks a job's pending, fault, timing and over-budget flags
 * into one result. SkyV7FrameBudget keeps a per-frame GPU limit and a CPU deadline four units
 * after BeginFrame on the injected clock, and Reserve fails until BeginFrame has accepted a frame.
 * A frame that spends more than 4 under a limit above 4 counts as high, and a following frame with
 * a limit of 4 or less starts fully blocked.
 */
using System;
using System.Collections.Generic;
using ALRALOR.Shared.Sky.V7.Runtime;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;
namespace ALRALOR.Game.SkyV7
{
    public static class SkyV7CompletionPolicy
    {
        /// <summary>
        /// Order matters: a fault is reported only once the GPU is no longer pending, and
        /// over-budget only once timing has arrived.
        /// </summary>
        public static SkyV7GpuCompletion Resolve(
            bool gpuPending,
            bool completionFault,
            bool timingPending,
            bool overBudget)
        {
            if (gpuPending) return SkyV7GpuCompletion.Pending;
            if (completionFault) return SkyV7GpuCompletion.Failed;
            if (timingPending) return SkyV7GpuCompletion.Pending;
            return overBudget ? SkyV7GpuCompletion.Failed : SkyV7GpuCompletion.Complete;
        }
    }

    public sealed class SkyV7FrameBudget
    {
        readonly Func<double> now;
        int highPending;
        /// <summary>
        /// -1 means no frame has begun, so Reserve refuses.
        /// </summary>
        int frame = -1;
        /// <summary>
        /// Starts at -2 so that highReservedFrame + 1 matches no valid frame id before a real high
        /// reservation.
        /// </summary>
        int highReservedFrame = -2;
        int coveredFrame = -1;
        double limit;
        double used;
        double deadline;
        (ALRALOR.Shared.Sky.V7.Cells.SkyCellPolicy Policy, IReadOnlyList<int> Cells)? coveredDemo;
        Func<bool> confirmOpaque;
        public SkyV7FrameBudget(Func<double> now)
        {
            this.now = now ?? throw new ArgumentNullException(nameof(now));
        }
        public int FrameId => frame;
        internal bool CoveredEntry => coveredFrame == frame && frame >= 0 && limit > 4d;
        internal bool AllowsStartupRecording(int cell, int generation)
        {
            // Needs a covered entry this frame, exactly four demo sectors, an in-range cell (the
            // uint cast also rejects negatives), a Building owner of the same generation, an
            // opacity check that does not return false (a missing check passes), and the owner's
            // sector among the four.
            if (!CoveredEntry || coveredDemo is not { } covered
                || covered.Cells.Count != 4
                || (uint)cell >= (uint)covered.Policy.Cells.Count) return false;
            var owner = covered.Policy.Cells[cell];
            if (owner.Generation != generation || owner.State != ALRALOR.Shared.Sky.V7.Cells.SkyCellState.Building
                || confirmOpaque?.Invoke() == false) return false;
            for (int index = 0; index < covered.Cells.Count; index++)
                if (covered.Cells[index] == owner.Sector) return true;
            return false;
        }
        internal void SetCoveredEntry(int frameId, bool held,
            (ALRALOR.Shared.Sky.V7.Cells.SkyCellPolicy, IReadOnlyList<int>)? confirmedDemo = null,
            Func<bool> confirmOpaque = null)
        {
            // Granted only for the current frame with a limit above 4; otherwise the demo and
            // callback are dropped too.
            coveredFrame = held && frameId == frame && limit > 4d ? frameId : -1;
            coveredDemo = coveredFrame < 0 ? null : confirmedDemo;
            this.confirmOpaque = coveredDemo is null ? null : confirmOpaque;
        }
        internal double MappedPortionLimit(SkyV8WorkRegulator regulator)
        {
            if (!CoveredEntry) return regulator.PortionUnits;
            return regulator.Allowance;
        }
        public double Limit => limit;
        public double Remaining => Math.Max(0d, limit - used);
        public double CpuRemaining => Math.Max(0d, deadline - now());
        public static bool Positive(double value) => value > 0d && !double.IsNaN(value) && !double.IsInfinity(value);
        public bool BeginFrame(int id, double gpuMs)
        {
            if (id < 0 || id < frame || !Positive(gpuMs)
                || gpuMs > 12d) return false;
            // A repeated id only tightens the limit and returns false.
            if (id == frame)
            {
                limit = Math.Min(limit, gpuMs);
                if (limit <= 4d && (highPending > 0 || id == highReservedFrame + 1)) Block();
                return false;
            }
            frame = id; limit = gpuMs;
            // Example: frame 10 with limit 8 reserves 5, so highReservedFrame is 10;
            // BeginFrame(11, 3) then starts with used 3 and Remaining 0.
            used = gpuMs <= 4d && (highPending > 0 || id == highReservedFrame + 1) ? gpuMs : 0d;
            deadline = now() + 4d; return true;
        }
        public bool Reserve(double gpuMs, double cpuMs)
        {
            // A NaN or non-positive GPU cost claims the whole limit, so it succeeds only while
            // nothing is used.
            double gpu = Positive(gpuMs) ? gpuMs : limit;
            double cpu = Positive(cpuMs) ? cpuMs : 0.1;
            // The negated comparison also fails when the clock returns NaN.
            if (frame < 0 || gpu > Remaining || !(now() + cpu <= deadline)) return false;
            used += gpu;
            if (limit > 4d && used > 4d) highReservedFrame = frame;
            return true;
        }
        internal (int Frame, double Used, int HighReservedFrame) AdmissionCheckpoint
            => (frame, used, highReservedFrame);
        internal void RestoreDeferredAdmission((int Frame, double Used, int HighReservedFrame) previous)
        {
            // Only the current admission may roll back; an older await cannot reopen a spent frame.
            if (frame != previous.Frame) return;
            used = previous.Used;
            highReservedFrame = previous.HighReservedFrame;
            if (limit <= 4d && (highPending > 0 || frame == highReservedFrame + 1))
                Block();
        }
        /// <summary>
        /// The returned flag must be passed to Completed so highPending stays balanced.
        /// </summary>
        internal bool Submitted() { bool high = limit > 4d; if (high) highPending++; return high; }
        internal void Completed(bool high) { if (high) highPending--; }
        /// <summary>
        /// Makes Remaining zero for the rest of the frame.
        /// </summary>
        internal void Block() { used = Math.Max(used, limit); }
        internal bool ReserveExclusive() => used == 0d && Reserve(double.NaN, 0.1);
    }
}
