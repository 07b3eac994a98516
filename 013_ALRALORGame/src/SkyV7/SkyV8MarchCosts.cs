/*
 * Learns per-kind cost rates from whole packets and uses them to size counts and edges. Observe
 * splits one packet's GPU time across its charges, bumps a per-pass epoch and stores recent
 * ms-per-unit samples, which Predict turns into a pessimistic price from the worst sample. The
 * fitting methods halve edges or drop counts against that price, and evict samples that are too
 * many epochs old so a stale price can be retimed. SkyV8MarchCharge is the record each charged
 * unit carries into Observe.
 */
using System;
using System.Collections.Generic;

namespace ALRALOR.Game.SkyV7 {
    /// <summary>One fixed direct-draw unit charged during an observed packet.</summary>
    public readonly struct SkyV8MarchCharge {
        public readonly string Kind;
        public readonly double Units;
        public readonly double Prediction;
        public readonly bool Reprobe;
        public SkyV8MarchCharge(string kind, double units, double prediction,
            bool reprobe = false) { Kind = kind; Units = units; Prediction = prediction; Reprobe = reprobe; }
    }

    /// <summary>Broker-owned pass-granular cost state; no artist/controller tuning fields.</summary>
    public sealed class SkyV8MarchCosts {
        public const int MaximumPacketPortions = 256;
        // Diagnostic-only residency knobs: lazy hybrid defaults do not carry them.
        public const int RegionTiles = 4;
        /// <summary>
        /// Groups tiles into 4 by 4 blocks, keyed by pass, face, block column, block row and
        /// galaxy. Example: tilesAcross 8 and tile 75 give face 1 and local tile 11, at column 3
        /// and row 1, so block 0:0.
        /// </summary>
        public static string RegionKey(string pass, int tile, int tilesAcross, int galaxy)
            => $"{pass}~{tile / (tilesAcross * tilesAcross)}:"
            + $"{tile % (tilesAcross * tilesAcross) % tilesAcross / RegionTiles}:"
            + $"{tile % (tilesAcross * tilesAcross) / tilesAcross / RegionTiles}:{galaxy}";
        public static string SizedRegionKey(string key, int edge) => $"{key}@{edge}";
        private static string PriorKey(string key) {
            int edge = key.IndexOf('@');
            return Pass(key) + (edge < 0 ? "" : key.Substring(edge));
        }
        /// <summary>
        /// Halves the edge while the price for up to 8 steps exceeds the limit. If the edge being
        /// rejected has samples at least 64 pass epochs old, they are evicted and that edge is kept
        /// so it can be retimed.
        /// </summary>
        public int FitGalEdge(string key, int maximum, int steps, double limit) {
            int edge = maximum;
            for (; edge > 1 && Predict(SizedRegionKey(key, edge), Math.Min(8, steps)) > limit; edge /= 2) {
                string sized = SizedRegionKey(key, edge);
                if (epochs.TryGetValue(Pass(key), out var epoch) && ages.TryGetValue(sized, out var age)
                    && epoch - age >= 64) { samples.Remove(sized); break; }
            }
            return edge;
        }
        public int AdaptiveCount(string key, int remaining, double limit) {
            if (epochs.TryGetValue(Pass(key), out var epoch) && ages.TryGetValue(key, out var age)
                && epoch - age >= 64) samples.Remove(key);
            // An unknown (NaN) price is not greater than the limit, so all remaining steps are
            // returned.
            if (!(Predict(key, remaining) > limit)) return remaining;
            foreach (int count in new[] { 32, 16, 8, 4, 2, 1 }) {
                int n = Math.Min(count, remaining);
                if (Predict(key, n) <= limit) return n;
            }
            return 1;
        }
        public double PredictAdaptive(string key, int count, double limit) {
            double direct = Predict(key, count);
            if (SkyV7FrameBudget.Positive(direct)) return direct;
            if (!samples.TryGetValue(PriorKey(key), out var q) || q.Count == 0) return double.NaN;
            // Timed small polls train the median; 1.25x median plus 30 us.
            var list = new List<double>(q);
            list.Sort();
            // Uses the median of the prior samples, scaled by count with the same 1.25 and .03
            // margins, and rejects the result when it is over the limit. Example: samples .1, .2
            // and .4 with count 3 give .2 * 3 * 1.25 + .03 = .78.
            double prior = list[list.Count / 2] * count * 1.25 + .03;
            return prior <= limit ? prior : double.NaN;
        }

        /// <summary>Diagnostic divider capping normal and tiled integration portions.</summary>
        public static int DiagnosticPortionLimit(int ordinal, int every) {
            if (every < 0) throw new ArgumentOutOfRangeException(nameof(every));
            return every > 0 && ordinal % every == 0 ? 1 : MaximumPacketPortions;
        }
        /// <summary>
        /// Budgets of 4 ms or less allow 3 portions and others 256. When every is positive, every
        /// every-th ordinal is further capped to 1.
        /// </summary>
        public static int PacketPortionLimit(double budgetMs, int ordinal = 0, int every = 0) {
            if (!SkyV7FrameBudget.Positive(budgetMs)) throw new ArgumentOutOfRangeException(nameof(budgetMs));
            return Math.Min(budgetMs <= 4 ? 3 : MaximumPacketPortions,
                DiagnosticPortionLimit(ordinal, every));
        }

        public static bool Spatial(string pass) => pass == "BG" || pass == "COMPOSE" || pass == "ATT"
            || pass == "GAS" || pass == "GAL";
        public static string Key(string pass, int edge) => Spatial(pass) ? $"{pass}@{edge}" : pass;
        public int FitEdge(string pass, int maximum, double limit) {
            int edge = maximum;
            // Uses the same halving as FitGalEdge with one step per price, a staleness limit of 8
            // epochs and a floor of edge 1.
            for (; Predict(Key(pass, edge), 1) > limit; edge /= 2) {
                // A keyed cost is only for that exact edge.  Evicting it lets
                // minimum restore the start and the smaller direct atom fit.
                string sized = Key(pass, edge);
                if (epochs.TryGetValue(pass, out var epoch) && ages.TryGetValue(sized, out var age)
                    && epoch - age >= 8) { samples.Remove(sized); break; }
                if (edge == 1) break;
            }
            return edge;
        }
        public static bool RetryMinimum(double price, double limit, int issued, int pending)
            => price > limit && issued == 0 && pending == 0;
        private static string Pass(string key) => key.Split('@', '~')[0];

        private readonly Dictionary<string, int> epochs = new Dictionary<string, int>();
        private readonly Dictionary<string, int> ages = new Dictionary<string, int>();
        private readonly Dictionary<string, Queue<double>> samples = new Dictionary<string, Queue<double>>();

        /// <summary>
        /// Pessimistic price: the worst of up to 8 stored per-unit samples times units, plus 25%
        /// and a .03 ms margin. Example: a worst sample of .1 with 4 units gives .53.
        /// </summary>
        public double Predict(string kind, double units) {
            if (!samples.TryGetValue(kind, out var q) || q.Count == 0) return double.NaN;
            double worst = 0;
            foreach (double sample in q) worst = Math.Max(worst, sample);
            return worst * units * 1.25 + .03;
        }

        private void Add(string kind, double per) {
            if (!SkyV7FrameBudget.Positive(per)) return;
            if (!samples.TryGetValue(kind, out var q)) samples[kind] = q = new Queue<double>();
            q.Enqueue(per);
            if (q.Count > 8) q.Dequeue();
            // Stamps the sample with its pass's current epoch. The indexer relies on Observe
            // having incremented that epoch before any Add.
            ages[kind] = epochs[Pass(kind)];
        }

        public void Observe(IReadOnlyList<SkyV8MarchCharge> work, double gpuMs) {
            // A non-positive time cannot be attributed to any charge, so every charged kind loses
            // its samples.
            if (!SkyV7FrameBudget.Positive(gpuMs)) {
                foreach (var w in work) samples.Remove(w.Kind);
                return;
            }
            var passes = new HashSet<string>();
            var byKind = new Dictionary<string, List<SkyV8MarchCharge>>();
            double executionPrediction = 0;
            foreach (var w in work) {
                passes.Add(Pass(w.Kind));
                executionPrediction += w.Prediction;
                if (!byKind.TryGetValue(w.Kind, out var q)) byKind[w.Kind] = q = new List<SkyV8MarchCharge>();
                q.Add(w);
            }
            foreach (string pass in passes) {
                epochs.TryGetValue(pass, out var epoch);
                epochs[pass] = epoch + 1;
            }
            foreach (var kv in byKind) {
                string kind = kv.Key;
                double units = 0, best = double.PositiveInfinity;
                foreach (var w in kv.Value) {
                    units += w.Units;
                    best = Math.Min(best, w.Units);
                    // A reprobe charge discards older samples before this packet retrains the
                    // kind.
                    if (w.Reprobe) samples.Remove(kind);
                }
                // Region keys learn from their smallest charge and, when alone in the packet, also
                // train the prior. Other kinds train only when alone in the packet; in a mixed
                // packet that ran over its total prediction, they are evicted instead.
                if (kind.IndexOf('~') >= 0) {
                    // k starts and k/200 fractions change state but not draw
                    // shape, so one timed pixel unit trains the whole pass.
                    Add(kind, gpuMs / best);
                    if (byKind.Count == 1) Add(PriorKey(kind), gpuMs / units);
                }
                else if (byKind.Count == 1) Add(kind, gpuMs / units);
                else if (gpuMs > executionPrediction) samples.Remove(kind);
            }
        }
    }
}
