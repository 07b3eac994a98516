/*
 * Measures frame times in debug players outside the Editor and logs one summary per window.
 * FrameTimeStats collects unscaled frame deltas in milliseconds until their summed time reaches
 * the window, then summarizes and clears them. Summarize sorts a copy, counts frames over the
 * long-frame limit and gets median and P95 from Percentile. FrameTimeLogger creates a hidden
 * persistent object after the first scene loads, and its Update feeds the stats and logs each
 * summary.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ALRALOR.Game
{
    /// <summary>Frame-time report for one window of <see cref="Time.unscaledDeltaTime"/> samples.</summary>
    public readonly struct FrameTimeSummary
    {
        /// <summary>
        /// Immutable result: count, actual window length, median and P95 in milliseconds, and the
        /// number of long frames.
        /// </summary>
        public FrameTimeSummary(int frames, double windowSeconds, double medianMs, double p95Ms, int longFrames)
        {
            Frames = frames;
            WindowSeconds = windowSeconds;
            MedianMs = medianMs;
            P95Ms = p95Ms;
            LongFrames = longFrames;
        }
        public int Frames { get; }
        public double WindowSeconds { get; }
        public double MedianMs { get; }
        public double P95Ms { get; }
        public int LongFrames { get; }
        /// <summary>
        /// Logs with fixed decimals, and the long-frame label comes from the constant.
        /// </summary>
        public override string ToString() =>
            $"frames={Frames} window={WindowSeconds:0.0}s median={MedianMs:0.00}ms p95={P95Ms:0.00}ms " +
            $">{FrameTimeStats.LongFrameMs:0}ms={LongFrames}";
    }

    public sealed class FrameTimeStats
    {
        public const double DefaultWindowSeconds = 60.0;
        public const double LongFrameMs = 50.0;

        /// <summary>
        /// Presized so that a typical window fills without reallocating.
        /// </summary>
        private readonly List<double> frameMs = new List<double>(8192);
        private double elapsedSeconds;

        public FrameTimeStats(double windowSeconds = DefaultWindowSeconds)
        {
            // Written as a negation so that NaN is rejected along with zero and negative values.
            if (!(windowSeconds > 0.0)) throw new ArgumentOutOfRangeException(nameof(windowSeconds));
            WindowSeconds = windowSeconds;
        }

        public double WindowSeconds { get; }
        public int Count => frameMs.Count;

        /// <summary>Records a nonnegative delta and returns a summary at most once per window.</summary>
        public bool Add(double deltaSeconds, out FrameTimeSummary summary)
        {
            summary = default;
            // Invalid deltas are dropped without counting toward the window.
            if (double.IsNaN(deltaSeconds) || double.IsInfinity(deltaSeconds) || deltaSeconds < 0.0) return false;
            frameMs.Add(deltaSeconds * 1000.0);
            elapsedSeconds += deltaSeconds;
            // The window closes on the first frame that reaches it, so the reported length can
            // slightly exceed WindowSeconds.
            if (elapsedSeconds < WindowSeconds) return false;
            summary = Summarize(frameMs, elapsedSeconds);
            frameMs.Clear();
            elapsedSeconds = 0.0;
            return true;
        }

        /// <summary>Median and P95 by linear interpolation between neighbouring ranks.</summary>
        public static FrameTimeSummary Summarize(IReadOnlyList<double> framesMs, double windowSeconds)
        {
            int count = framesMs.Count;
            // An empty list gives zeros rather than an exception.
            if (count == 0) return new FrameTimeSummary(0, windowSeconds, 0.0, 0.0, 0);
            var sorted = new double[count];
            int longFrames = 0;
            for (int i = 0; i < count; i++)
            {
                sorted[i] = framesMs[i];
                // Only frames strictly over 50 ms count as long.
                if (framesMs[i] > LongFrameMs) longFrames++;
            }
            Array.Sort(sorted);
            return new FrameTimeSummary(
                count, windowSeconds, Percentile(sorted, 0.5), Percentile(sorted, 0.95), longFrames);
        }

        public static double Percentile(double[] sorted, double q)
        {
            if (sorted.Length == 0) return 0.0;
            if (q <= 0.0) return sorted[0];
            if (q >= 1.0) return sorted[sorted.Length - 1];
            // For sorted [10, 20, 30, 40] and q 0.95, rank is 2.85, so the result is 30 + 10 ×
            // 0.85 = 38.5; q 0.5 gives rank 1.5 and 25.
            double rank = q * (sorted.Length - 1);
            int lower = (int)Math.Floor(rank);
            // Keeps the index in range for a single-element array, where rank is 0 and both
            // neighbours are element 0.
            int upper = Math.Min(lower + 1, sorted.Length - 1);
            double fraction = rank - lower;
            return sorted[lower] + (sorted[upper] - sorted[lower]) * fraction;
        }
    }

    /// <summary>Lightweight diagnostic lifecycle, present only in a debug Player.</summary>
    public sealed class FrameTimeLogger : MonoBehaviour
    {
        private const string LogPrefix = "[FrameTime]";
        private readonly FrameTimeStats stats = new FrameTimeStats();

        // Keep the Editor observer silent.
        public static bool ShouldRun(bool isDebugBuild, bool isEditor) => isDebugBuild && !isEditor;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Bootstrap()
        {
            if (!ShouldRun(Debug.isDebugBuild, Application.isEditor)) return;
            // Hidden from the hierarchy and not saved; DontDestroyOnLoad keeps it across scene
            // loads.
            var go = new GameObject("FrameTimeLogger") { hideFlags = HideFlags.HideAndDontSave };
            DontDestroyOnLoad(go);
            go.AddComponent<FrameTimeLogger>();
            Debug.Log($"{LogPrefix} счётчик кадра включён: окно {FrameTimeStats.DefaultWindowSeconds:0} с, " +
                $"порог долгого кадра {FrameTimeStats.LongFrameMs:0} мс.");
        }

        private void Update()
        {
            // Unscaled delta keeps measuring real frame time when timeScale changes.
            if (stats.Add(Time.unscaledDeltaTime, out FrameTimeSummary summary))
                Debug.Log($"{LogPrefix} {summary}");
        }
    }
}
