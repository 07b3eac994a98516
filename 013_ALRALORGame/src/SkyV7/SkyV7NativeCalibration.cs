/*
 * Holds the data for a GPU-timing calibration of the native sky renderer. The probe drives a
 * device one frame at a time: it prepares the device, submits five unmeasured warm-up passes, then
 * measures five stages and reports their summed GPU milliseconds. A baseline record is checked
 * against a fixed workload and engine versions before it becomes a CalibrationBaseline. The
 * retirement queue keeps releasing calibration owners until none of them has GPU work in flight.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using ALRALOR.Shared.Sky.V7.Cells;
using ALRALOR.Shared.Sky.V7.Contracts;
using ALRALOR.Shared.Sky.V7.Derivation;
using ALRALOR.Shared.Sky.V7.Serialization;
using UnityEngine;
using UnityEngine.Rendering;

namespace ALRALOR.Game.SkyV7
{
    /// <summary>
    /// A serializable baseline record. Resolve turns it into a usable baseline only when every
    /// field passes validation.
    /// </summary>
    [System.Serializable]
    public sealed class SkyV7NativeCalibrationBaseline
    {
        public string Api = "", Revision = "", Workload = "", Evidence = "", Scheduler = "";
        public int ProbeVersion, GeneratorVersion, FullSize, Portions;
        public bool Qualified;
        public double ReferenceMs, GpuSumMs, BudgetMs, PortionOverhead;

        /// <summary>
        /// Returns null unless this record matches the running API exactly and meets every numeric
        /// limit. For example, BudgetMs of 12 passes and 12.5 fails, and PortionOverhead of 0.9
        /// fails because it is below 1. The check also requires version 2 for probe and generator,
        /// a full size of 2048 and the current workload id.
        /// </summary>
        public CalibrationBaseline Resolve(string api)
        {
            if (!Qualified || api is not ("Direct3D11" or "Direct3D12") || Api != api ||
                string.IsNullOrWhiteSpace(Revision) || string.IsNullOrWhiteSpace(Evidence) ||
                string.IsNullOrWhiteSpace(Scheduler) || Workload != SkyV7NativeCalibrationWorkload.Id ||
                ProbeVersion != 2 || GeneratorVersion != 2 || FullSize != 2048 ||
                !SkyV7FrameBudget.Positive(ReferenceMs) || !SkyV7FrameBudget.Positive(GpuSumMs) ||
                Portions <= 0 || !SkyV7FrameBudget.Positive(BudgetMs) || BudgetMs > 12d ||
                !SkyV7FrameBudget.Positive(PortionOverhead) || PortionOverhead < 1d)
            {
                return null;
            }
            // Only the five numeric measurements are copied over; the identity strings exist for
            // validation and are dropped here.
            return new CalibrationBaseline { ReferenceMs = ReferenceMs, GpuSumMs = GpuSumMs, Portions = Portions,
                BudgetMs = BudgetMs, PortionOverhead = PortionOverhead };
        }
    }

    public static class SkyV7NativeCalibrationWorkload
    {
        const string InputBase64 = "AQAAAAIAAAABAAAAAQAAAAIBAAIAAAAFAAAAQW1iZXLKAAAAAAAAAAHKAAAAAAAAAAAAAAAAAAAAAQGamZmZmZk5wAFmZmZmZmYUwAAAAAAB4gm83XIb6z/2WEKs2ZzKP3wAejL8TN+/AAAAAACUsUABAAAAAia1DYqQIus/blc8m2DCuj8TP2A63KDgPwAAAAAAABRAMzMzMzNzR0BmZmZmZnZmQAAAAAAAAPA//sUYaWcC9dwuuCicwibv1wAAAAAAAPA/mpmZmZmZuT8CAAAACwAAAHBsYW5ldDptYWluCHwQi7J63Oi/lPKKuL8EmT/einuM2iHkv6IL6lvmdME/MgAAAAQAAABub25lAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAABAAAABza3ktYW5pbWF0aW9uLXYxAAAAAAAAAAAAAAAAAAAAAAEPAAAAZ2FzLWdpYW50OmFtYmVyAQAAAAAAAAB7FK5H4XqEPwEAAAAIAAAAZHVzdC1pY2X2KFyPwvX6P5ZDi2zn+wtATjxewgTEuz8PdQNBVQDvP6sOK3G/h8w/zczMzMzM7D8AAAgAAABzdW46bWFpbgHiCbzdchvrP/ZYQqzZnMo/fAB6MvxM37+4HoXrUbieP2QAAAALAAAAcmFkaWFuY2UtdjEAAAAAAJSxQAAAAAAAAPA/FK5H4XoU3j+4HoXrUbi+PwAAAAAAAPA/EAAAAHNreS1hbmltYXRpb24tdjEAAAAAAAAAAAAAAAAAAAAAAAABAAAAAAAACEAzMzMzMzPjP83MzMzMzNw/zczMzMzMBEAAAAAAAAAAAM3MzMzMzOQ/AAAAAAAAFkAAAAAAAADwPwAAAAAAAAAAAAAAAAAAAAAAAAAAAAAYQAAAAAAAAAhAAAAAAAAA0D9mZmZmZmbmPwAAAAAAAPg/AAAAAAAAAAAAAAAAAAAAAAAAAAAAAABAAAAAAAAAAAAAAAAAAAAAAAEAAAAAAADwPxSuR+F6FN4/uB6F61G4vj8IAAAAc3VuOm1haW4EAAAAbm9uZQ==";

        public const string InputSha256 = "6c017af062f95a8b0413ef15a6c31539f9531e901ba0c644851353ea0aee836d";

        /// <summary>
        /// Resolve rejects any baseline whose Workload differs from this id, so changing the
        /// embedded input requires a new id and new baseline records.
        /// </summary>
        public const string Id = "perekrestok-cube128-shadow160-z80-tile0-bright-faint16384-mips-v1";

        /// <summary>
        /// Each call decodes the embedded payload again and returns a fresh SkyV7Input.
        /// </summary>
        public static SkyV7Input Input() => SkyV7InputCodec.Deserialize(Convert.FromBase64String(InputBase64));
    }

    /// <summary>
    /// Tracks objects that still own calibration cells and releases them until their GPU work has
    /// drained.
    /// </summary>
    public sealed class SkyV7CalibrationRetirementQueue
    {
        readonly List<ISkyV7CalibrationRetiree> owners = new();
        public bool Pending => owners.Count != 0;
        public bool Faulted { get; private set; }
        /// <summary>
        /// Duplicate registrations are ignored, so an owner is released once per Pump.
        /// </summary>
        public void Track(ISkyV7CalibrationRetiree owner) { if (!owners.Contains(owner)) owners.Add(owner); }
        /// <summary>
        /// Once any owner throws, Faulted stays true and later Pumps do nothing. The remaining
        /// owners stay tracked, so Pending stays true.
        /// </summary>
        public void Pump()
        {
            if (Faulted) return;
            // The loop walks backwards so that RemoveAt does not shift an owner that has not yet
            // been visited. An owner is dropped only after ReleaseCells has run and it no longer
            // reports pending GPU work.
            for (var i = owners.Count - 1; i >= 0; i--)
                try { owners[i].ReleaseCells(); if (!owners[i].HasPendingGpuWork) owners.RemoveAt(i); }
                catch { Faulted = true; break; }
        }
    }

    /// <summary>
    /// Runs a state machine that advances at most once per frame id. The steps are prepare, then
    /// warm-ups 0 to 4, then measured stages 0 to 4, which repeat after each reported sum.
    /// </summary>
    public sealed class SkyV7NativeCalibrationProbe : ISkyV7CalibrationProbe
    {
        ISkyV7CalibrationDevice device;
        /// <summary>
        /// awaitingSample is set after a measured submit and cleared once that submit's sample has
        /// been read and accepted.
        /// </summary>
        bool prepared, awaitingSample;
        int warm, stage, lastFrame = -1;
        /// <summary>
        /// issuedBudget holds the frame limit in force when the measured pass was submitted; a
        /// sample larger than it counts as failure.
        /// </summary>
        double sum, issuedBudget;

        public SkyV7NativeCalibrationProbe(ISkyV7CalibrationDevice device)
        {
            this.device = device ?? throw new ArgumentNullException(nameof(device));
        }

        /// <summary>
        /// Returns Sample only when a fifth stage completes; gpuMs is then the sum of five samples
        /// and is NaN on every other return. Negative frame ids and repeated calls for the same
        /// frame return Pending without touching the device.
        /// </summary>
        public SkyV7ProbeState Step(SkyV7FrameBudget budget, out double gpuMs)
        {
            gpuMs = double.NaN;
            // Dispose clears the device, so after any failure every later Step returns Failed.
            if (device == null) return SkyV7ProbeState.Failed;
            if (budget.FrameId < 0 || budget.FrameId == lastFrame) return SkyV7ProbeState.Pending;
            lastFrame = budget.FrameId;
            try
            {
                device.Poll();
                if (device.Failed) return Fail();
                if (device.Pending) return SkyV7ProbeState.Pending;
                // When a sample is accepted but fewer than five stages have finished, control
                // falls through so the same frame can issue the next stage.
                if (awaitingSample)
                {
                    if (!device.ReadSample(out var sample)) return SkyV7ProbeState.Pending;
                    // Example: with a 4 ms limit at issue, a 4.5 ms or zero sample disposes the
                    // probe and fails it.
                    if (!SkyV7FrameBudget.Positive(sample) || sample > issuedBudget) return Fail();
                    awaitingSample = false;
                    sum += sample;
                    // With five stages, the stage counter runs 1, 2, 3, 4, 5 after each accepted
                    // sample. At 5 the sum is reported and both the stage and the sum reset for
                    // the next round.
                    if (++stage == 5)
                    {
                        gpuMs = sum; stage = 0; sum = 0d;
                        return SkyV7ProbeState.Sample;
                    }
                }
                // Every device action below needs exclusive use of this frame's budget; when that
                // is not granted, the probe waits for a later frame.
                if (!budget.ReserveExclusive()) return SkyV7ProbeState.Pending;
                // Preparation uses a whole reserved frame. If Prepare returns false, it is tried
                // again on the next reserved frame.
                if (!prepared) { prepared = device.Prepare(budget); return SkyV7ProbeState.Pending; }
                // Warm-up passes only run before the first round of measurement; warm stays at 5
                // afterwards.
                if (warm < 5)
                {
                    device.Submit(budget.FrameId, warm++, measured: false); return SkyV7ProbeState.Pending;
                }
                // Until the device reports a baseline ready for the current stage, each reserved
                // frame runs background work instead of a measured pass.
                if (!device.BaselineReady(stage)) device.Background(budget.FrameId, stage);
                else
                {
                    issuedBudget = budget.Limit;
                    device.Submit(budget.FrameId, stage, measured: true);
                    awaitingSample = true;
                }
                return SkyV7ProbeState.Pending;
            }
            catch { return Fail(); }
        }

        SkyV7ProbeState Fail() { Dispose(); return SkyV7ProbeState.Failed; }
        /// <summary>
        /// The device reference is cleared before disposal, so a second Dispose is a no-op and
        /// exceptions from the device are swallowed.
        /// </summary>
        public void Dispose()
        {
            var current = device;
            device = null;
            try { current?.Dispose(); } catch { }
        }
    }
}
