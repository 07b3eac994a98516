/*
 * Collects sky cost samples keyed by frame number, and keeps a separate count of submitted frames.
 * FormatAndReset reduces the samples to a sum, a maximum, a 95th percentile and a count of frames
 * over quota. It writes them with the phase and three memory readings into one invariant-culture
 * log line, then clears both the samples and the count so the next window starts empty.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ALRALOR.Game.SkyV7
{
    /// <summary>Accumulates per-frame sky costs and formats them as one diagnostic line.</summary>
    public sealed class SkyBudgetDiagnosticWindow
    {
        /// <summary>
        /// Maps a frame number to its running cost total and the tightest quota reported for it.
        /// Only frames with at least one accepted price appear here, so frames with no cost never
        /// enter the percentile.
        /// </summary>
        readonly Dictionary<int, FramePrice> prices = new Dictionary<int, FramePrice>();
        /// <summary>
        /// Counted apart from prices, so this can be larger than the number of priced frames.
        /// </summary>
        int frames;
        /// <summary>Records one submitted frame.</summary>
        public void RecordFrame() => frames++;
        /// <summary>Records a positive price; repeated reports for the same frame are summed and keep the smallest quota.</summary>
        public void RecordPrice(int frame, double milliseconds, double quota)
        {
            // Zero, negative, NaN and infinite values are dropped without trace, so neither the
            // sum nor the over-quota count can be poisoned.
            if (milliseconds <= 0d || double.IsNaN(milliseconds) || double.IsInfinity(milliseconds) ||
                quota <= 0d || double.IsNaN(quota) || double.IsInfinity(quota)) return;
            // The first report creates the entry with its own quota, so Math.Min on the next line
            // always has a real starting value.
            if (!prices.TryGetValue(frame, out var value)) prices.Add(frame, value = new FramePrice { Quota = quota });
            value.Sum += milliseconds; value.Quota = Math.Min(value.Quota, quota);
        }
        /// <summary>Finalizes by frame, rather than by callback, so same-frame work shares one budget.</summary>
        public string FormatAndReset(bool flight, string timer, long? systemUsedMemory, long? gfxUsedMemory,
            long? totalReservedMemory)
        {
            var values = prices.Values.Select(value => value.Sum).OrderBy(value => value).ToArray();
            double sum = values.Sum();
            double max = values.Length == 0 ? 0d : values[values.Length - 1];
            // Nearest-rank percentile on the ascending array. With 10 frames the index is
            // ceil(9.5) - 1 = 9, which is the maximum; with 40 frames it is 38 - 1 = 37.
            double p95 = values.Length == 0 ? 0d : values[Math.Max(0, (int)Math.Ceiling(values.Length * 0.95) - 1)];
            // Each frame is compared with its own smallest recorded quota, not with the quotaMs
            // printed below, which depends only on the flight flag.
            int over = prices.Values.Count(value => value.Sum > value.Quota);
            var line = string.Format(CultureInfo.InvariantCulture,
                "[SkyBudgetDiag] phase={0} quotaMs={1} frames={2} skyMsSum={3:F3} skyMsMax={4:F3} " +
                "skyMsP95={5:F3} overQuotaFrames={6} timer={7} systemUsedMemoryBytes={8} gfxUsedMemoryBytes={9} " +
                "totalReservedMemoryBytes={10}",
                flight ? "flight" : "outside-flight", flight ? 4 : 12,
                frames, sum, max, p95, over,
                string.IsNullOrWhiteSpace(timer) ? "unavailable" : timer,
                MemoryValue(systemUsedMemory), MemoryValue(gfxUsedMemory), MemoryValue(totalReservedMemory));
            // Clearing here makes every call cover only what was recorded since the previous call.
            frames = 0; prices.Clear();
            return line;
        }
        /// <summary>
        /// Null or negative readings print as UNKNOWN, so a missing reading is told apart from
        /// zero.
        /// </summary>
        static string MemoryValue(long? value) =>
            !value.HasValue || value.Value < 0 ? "UNKNOWN" : value.Value.ToString(CultureInfo.InvariantCulture);

        sealed class FramePrice
        {
            public double Sum;
            public double Quota;
        }
    }
}
