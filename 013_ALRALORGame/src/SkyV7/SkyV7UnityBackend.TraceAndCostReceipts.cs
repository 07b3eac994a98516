using System;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace ALRALOR.Game.SkyV7
{
    // The members of SkyV7UnityBackend that its other parts use and none of them declares: the
    // march-trace inputs and the cost receipts of the mapped march.
    public sealed partial class SkyV7UnityBackend
    {
        /// <summary>Light tint of the recipe that the reference sampler of the march trace applies.</summary>
        private float[] tint => recipe?.v4?.lightTint ?? new[] { 1f, 1f, 1f };

        /// <summary>
        /// Reference CPU sampler of the v8 kernel for the march trace. It is a native library of
        /// the sky tools that this repository does not hold; the trace reports that instead of
        /// writing rows.
        /// </summary>
        private static class Native
        {
            internal static void v8_sample(Vector4[] texels, int count, int format, int px, int py,
                int width, int height, int face, int slice, int mip, float[] lightTint, uint kernel,
                int schema, out float r, out float g, out float b, out float depth)
                => throw new NotSupportedException("v8 reference sampler (native sky tools) is not available");
        }

        /// <summary>One traced pixel of the bounded march probe and the targets it reads back.</summary>
        private struct TraceDispatch
        {
            public int x, y, px, py, ox, oy, face;
            public RenderTexture[] trace;
            public UnityEngine.Rendering.RenderTargetIdentifier[] targets;
            public RenderTexture readable;
        }

        private struct TraceBuffers
        {
            public StreamWriter file;
        }

        private sealed partial class NativeCommands
        {
            /// <summary>
            /// Receipts of the cost-map packets: a probe packet prices one probe portion, a
            /// calibration packet calibrates its kind (a seed draws twice), a mapped packet feeds
            /// the cost model and the work regulator. Other frames are not cost receipts.
            /// </summary>
            bool CostReceipt(int frame, double ms, bool owned, double quota)
            {
                if (mapProbeReceipts.TryGetValue(frame, out int portions))
                {
                    mapProbeReceipts.Remove(frame);
                    if (SkyV7FrameBudget.Positive(ms) && portions > 0) mapProbeMs = ms / portions;
                    window.CompleteTiming(frame, ms);
                    return true;
                }
                if (calibrations.TryGetValue(frame, out var calibration))
                {
                    calibrations.Remove(frame);
                    if (SkyV7FrameBudget.Positive(ms))
                    {
                        double measured = calibration.Seed ? ms / 2 : ms;
                        costModel.Calibrate(calibration.Kind, calibration.Feature, measured);
                        double units = costModel.Units(calibration.Kind, calibration.Feature);
                        if (!calibration.Control && SkyV7FrameBudget.Positive(units))
                            workRegulator.InitializeCalibration(units, measured);
                    }
                    var s = calibration.Step;
                    calibrationRows.Add(string.Join("\t", frame, s.Pass, calibration.Tile, s.RegionX, s.RegionY,
                        s.RegionEdge, s.Part, s.Half, s.First, s.Count,
                        calibration.Feature.Area.ToString("R", CultureInfo.InvariantCulture),
                        calibration.Feature.March.ToString("R", CultureInfo.InvariantCulture),
                        ms.ToString("R", CultureInfo.InvariantCulture)));
                    window.CompleteTiming(frame, ms);
                    return true;
                }
                if (mappedPredictions.TryGetValue(frame, out var prediction))
                {
                    mappedPredictions.Remove(frame);
                    costModel.ObservePacket(prediction.Ms, ms, 1, owned, prediction.Ms, quota);
                    workRegulator.Complete(frame, ms, Time.frameCount);
                    admissionRows.Add(string.Join("\t", frame, prediction.Pass, prediction.Units.ToString("R", CultureInfo.InvariantCulture),
                        prediction.Ms.ToString("R", CultureInfo.InvariantCulture), ms.ToString("R", CultureInfo.InvariantCulture),
                        quota.ToString("R", CultureInfo.InvariantCulture), owned ? "owned-gpu" : "portable",
                        prediction.Allowance.ToString("R", CultureInfo.InvariantCulture),
                        workRegulator.MsPerUnit.ToString("R", CultureInfo.InvariantCulture), workRegulator.GrowthHoldUntil));
                    window.CompleteTiming(frame, ms);
                    return true;
                }
                return false;
            }
        }
    }

    /// <summary>Number format of the sky diagnostics rows.</summary>
    internal static class SkyV7Result
    {
        internal static readonly CultureInfo Fmt = CultureInfo.InvariantCulture;
    }

    /// <summary>Version of the generated kernel's parameter layout, as the reference sampler reads it.</summary>
    internal static class SkyV7EngineCompiler
    {
        internal const int Schema = 8;
    }
}
