using System;

namespace ALRALOR.Game.SkyV7 {
    // Serial GPU upper bounds are budgets, not measurements of batches.
    // Counts are powers of two so several phases cannot multiply combinatorially.
    public sealed class SkyV7N1BatchBudget {
        /// <summary>
        /// Five samples are kept per level; 256 is both the largest count and the starting issue
        /// ceiling.
        /// </summary>
        public const int Repeats = 5, MaximumCount = 256;
        const int Levels = 9;
        /// <summary>
        /// Nine levels cover counts 1, 2, 4 up to 256; each level holds a ring of the latest five
        /// costs.
        /// </summary>
        readonly double[,] costs = new double[Levels, Repeats];
        readonly int[] counts = new int[Levels];
        readonly double[] sorted = new double[Repeats];
        int lastIssued = MaximumCount;
        readonly int[] growth = new int[Levels];

        /// <summary>
        /// Only exact powers of two up to 256 map to a level; anything else returns -1 and callers
        /// treat it as invalid.
        /// </summary>
        static int Index(int count) {
            for (int i = 0; i < Levels; i++) if (count == 1 << i) return i;
            return -1;
        }

        // Finite sentinel checks avoid recursive float predicates in IL2CPP.
        public static bool Positive(double value) {
            return value > 0d && !double.IsInfinity(value) && !double.IsNaN(value);
        }

        public void Reset() {
            Array.Clear(costs, 0, costs.Length); Array.Clear(counts, 0, counts.Length);
            Array.Clear(growth, 0, growth.Length); lastIssued = MaximumCount;
        }

        public bool HasMeasurement(int count) {
            return Index(count) >= 0 && counts[Index(count)] > 0;
        }

        public void RecordIssue(int count) {
            // Shrinking the issued count clears growth for every level at or above the new count,
            // so growing again needs five fresh samples per level.
            if (count < lastIssued)
                for (int level = 0; level < Levels; level++)
                    if (1 << level >= count) growth[level] = 0;
            lastIssued = count;
        }

        public bool Observe(int count, double backgroundMs, double loadedMs) {
            int level = Index(count); double subtracted = loadedMs - backgroundMs;
            // Any invalid count or non-positive, infinite or NaN timing clears all history rather
            // than keeping partial data.
            if (level < 0 || !Positive(backgroundMs) || !Positive(loadedMs) || !Positive(subtracted)) {
                Reset();
                return false;
            }
            // Same-context whisker subtraction cancels the OS fixed driver floor.
            return ObserveUpperBound(count, subtracted);
        }

        public bool ObserveUpperBound(int count, double gpuMs) {
            int level = Index(count);
            if (level < 0 || !Positive(gpuMs)) { Reset(); return false; }
            // Writes wrap at five, so the sixth sample overwrites the first.
            costs[level, counts[level] % Repeats] = gpuMs;
            counts[level]++; growth[level]++;
            return true;
        }

        public double MedianMs(int count) {
            int level = Index(count);
            // Before the ring fills, only the samples written so far are used; an unknown count or
            // no samples gives NaN.
            int n = level < 0 ? 0 : Math.Min(counts[level], Repeats);
            if (n == 0) return double.NaN;
            for (int i = 0; i < n; i++) sorted[i] = costs[level, i];
            Array.Sort(sorted, 0, n);
            // For four samples the median is the mean of the two middle values.
            return n % 2 == 1 ? sorted[n / 2] : (sorted[n / 2 - 1] + sorted[n / 2]) / 2.0;
        }

        // Upper bound for N adapters: the highest measured per-adapter cost
        // with a 50% margin, plus a fixed load.
        public double PredictedMs(int count) {
            double rate = 0d;
            for (int level = 0; level < Levels; level++)
                for (int i = 0; i < Math.Min(counts[level], Repeats); i++)
                    rate = Math.Max(rate, costs[level, i] / (1 << level));
            // With no samples the prediction is infinite, so Choose stops at 1. Example: rate 2,
            // count 4 gives 2*4*1.5+0.05 = 12.05 ms.
            return rate == 0d ? double.PositiveInfinity : rate * count * 1.5 + 0.05;
        }

        // Grows by powers of two while each level has a full set of samples
        // and the predicted cost stays inside the budget.
        public int Choose(double budgetMs, int remaining) {
            if (!Positive(budgetMs)) return 1;
            // The budget is capped at 12 ms whatever the caller passes.
            double limit = Math.Min(12d, budgetMs);
            double single = PredictedMs(1);
            // Zero means even a single unit is predicted over the limit; an infinite prediction is
            // not Positive, so an unmeasured budget still allows 1.
            if (Positive(single) && single > limit) return 0;
            int chosen = 1;
            for (int level = 0; level < Levels - 1 && growth[level] >= Repeats; level++) {
                // Shift binds looser than addition, so this is 1 << (level + 1): level 0 tries 2.
                int candidate = 1 << level + 1;
                // Growth is at most double the last issued count, and never beyond what remains.
                if (candidate > remaining || candidate > lastIssued * 2 || PredictedMs(candidate) > limit) break;
                chosen = candidate;
            }
            return chosen;
        }
    }
}
