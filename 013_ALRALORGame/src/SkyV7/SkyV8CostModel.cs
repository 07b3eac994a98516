/*
 * Predicts, fits and audits GPU cost for sky march steps using three cooperating classes.
 * SkyV8CostModel keeps a linear price per cost kind (draw overhead, area rate, march-step rate),
 * which Calibrate trains. It scales that price by a feedback Scale learned from whole packets in
 * ObservePacket and by a per-pass tail bound from ObservePass. Fit and FitHybridSlice then shrink
 * a step's count or region edge until it fits a share of the quota. SkyV8HybridMarch uses the
 * model in SelectRegion, then turns a GAS or GAL pass into a cursor over its canonical steps
 * ending in a PACK step, walked in order by Peek and Advance. SkyV8DrawEvidence separately tallies
 * recorded draws and checks that dyadic regions of three passes tile each face without overlap.
 */
using System;
using System.Collections.Generic;

namespace ALRALOR.Game.SkyV7 {
    /// <summary>Mapped scalar cost predictor only; pass choices and packets remain owned by SkySubstrateV7.</summary>
    public sealed class SkyV8CostModel {
        // Existing shaders map logarithmic pixel counts to 0..1.  Effective
        // size changes shifts every map value, so mapped features cannot use one
        // additive predictor across those paths.  Owned evidence partitions the
        // predictor per pass, tail bound, and feature kind.
        public const int OwnedEvidencePackets = 30;
        /// <summary>
        /// Set once OwnedEvidencePackets consecutive owned packets run under their admission
        /// prediction; it lowers MinimumScale from .5 to .2 until a non-owned packet calls
        /// ResetOwnedEvidence.
        /// </summary>
        private bool ownedFloorUnlocked;

        /// <summary>
        /// Linear price per cost kind: Draw is fixed overhead in ms, Area is ms per unit of feature
        /// area, and Step is ms per unit of MarchWork. BaseArea and BaseMs hold the last setup
        /// sample, so a later setup at another area can fit a two-point line. Area and Step start
        /// as NaN, which Knows treats as untrained.
        /// </summary>
        private sealed class Rate { public double Draw; public double BaseArea, BaseMs; public double Area = double.NaN, Step = double.NaN; }
        /// <summary>
        /// Rolling window of the latest 32 measured-to-predicted ratios for one pass; Next is the
        /// ring write index and Count saturates at 32.
        /// </summary>
        private sealed class Tail { public readonly double[] Samples = new double[32]; public int Count, Next; public double Bound;
            /// <summary>
            /// Recomputes Bound from a sorted copy of the filled samples as the larger of the
            /// maximum and 1.15 times the 95th percentile element. With 20 samples the percentile
            /// index is ceil(19) - 1 = 18, so Bound = max(a[19], 1.15 * a[18]). With one sample
            /// both terms read a[0], giving 1.15 times it.
            /// </summary>
            public void Add(double ratio) { Samples[Next] = ratio; Next = (Next + 1) % Samples.Length; Count = Math.Min(Count + 1, Samples.Length); var a = new double[Count]; Array.Copy(Samples, a, Count); Array.Sort(a); Bound = Math.Max(a[Count - 1], 1.15 * a[(int)Math.Ceiling(.95 * Count) - 1]); }
        }
        /// <summary>
        /// Per-pass tail windows, created on the first valid observation and read by step.Pass in
        /// Predict(step, feature).
        /// </summary>
        private readonly Dictionary<string, Tail> tails = new Dictionary<string, Tail>();
        /// <summary>
        /// Records how far a pass ran relative to its unscaled prediction. Empty pass names and
        /// non-positive prediction, time or ratio are dropped without touching any window.
        /// </summary>
        public void ObservePass(string pass, double unscaledPrediction, double gpuMs) {
            if (string.IsNullOrEmpty(pass) || !SkyV7FrameBudget.Positive(unscaledPrediction)
                || !SkyV7FrameBudget.Positive(gpuMs)) return;
            double ratio = gpuMs / unscaledPrediction;
            if (!SkyV7FrameBudget.Positive(ratio)) return;
            if (!tails.TryGetValue(pass, out var tail)) tails[pass] = tail = new Tail();
            tail.Add(ratio);
        }
        /// <summary>
        /// Predict(kind) already multiplies by Scale, so the product equals the base price times
        /// max(Scale, tail.Bound): a pass whose tail ratio exceeds the feedback scale is priced at
        /// its tail. With Scale 1 and Bound 1.3, a 2 ms base price becomes 2.6 ms; with Bound 0.8
        /// it stays 2 ms. Passes with no tail use Scale alone.
        /// </summary>
        public double Predict(SkyV8MarchStep step, SkyV8CostFeature feature)
            => Predict(SkyV8CostMap.Kind(step), feature)
            * (tails.TryGetValue(step.Pass, out var tail) ? Math.Max(1, tail.Bound / Scale) : 1);

        /// <summary>Fixed edge for a trained reprobe.</summary>
        public static int CalibrationEdge(string pass, double quota)
            => pass == "GAS" || pass == "GAL" || !(quota > 4) ? 64 : 128;

        /// <summary>
        /// Trained linear prices keyed by cost kind; Calibrate fills them and Knows, Units and
        /// Predict read them.
        /// </summary>
        private readonly Dictionary<string, Rate> rates = new Dictionary<string, Rate>();
        /// <summary>
        /// Multiplier learned from packet feedback; it starts at 1 and ObservePacket keeps it
        /// within [MinimumScale, 2].
        /// </summary>
        public double Scale { get; private set; } = 1;
        public int FeedbackCount { get; private set; }
        public int OwnedUnderPredictionStreak { get; private set; }
        public int OwnedFloorUnlocks { get; private set; }
        public double MinimumScale => ownedFloorUnlocked ? .2 : .5;
        /// <summary>
        /// Drops the relaxed floor and the streak, and lifts Scale back to at least .5 so it again
        /// respects the locked MinimumScale. ObservePacket calls this for every packet that is not
        /// owned evidence, including invalid ones.
        /// </summary>
        public void ResetOwnedEvidence() {
            ownedFloorUnlocked = false;
            OwnedUnderPredictionStreak = 0;
            Scale = Math.Max(.5, Scale);
        }

        /// <summary>
        /// Example: a KGAS feature with Area .0625 and March 10 gives 10 * max(1, .25 / .0625) = 40
        /// units of march work. At Area .25 or more the march count is used unchanged, and other
        /// kinds use March as is.
        /// </summary>
        private static double MarchWork(string kind, SkyV8CostFeature f)
            // The fitted normal-channel coefficient is local to the calibrated
            // reprobe viewport, where the integration border fills the quad.  Full
            // frame normals have unilluminated outside pixels, and 4/8-region
            // tiles add a border without adding to that central amortized area.
            => (kind == "KGAS" || kind.StartsWith("KGAL/")) && f.Area > 0
            ? f.March * Math.Max(1.0, .25 / f.Area) : f.March;

        /// <summary>
        /// Trains a kind's price from one timed probe. A probe with March 0 is a setup probe and
        /// must come first; a probe with March above 0 assigns whatever time the setup line leaves
        /// over to the step rate. Non-positive time or area, or a negative March, throws.
        /// </summary>
        public void Calibrate(string kind, SkyV8CostFeature feature, double ms) {
            if (!SkyV7FrameBudget.Positive(ms) || !SkyV7FrameBudget.Positive(feature.Area)
                || feature.March < 0) throw new ArgumentException("Invalid cost calibration");

            // The first successful calibration of any kind fixes the unit that Units divides by;
            // later calls never change it, since ms is positive.
            if (UnitReference == 0) UnitReference = ms;
            if (!rates.TryGetValue(kind, out var rate)) rates[kind] = rate = new Rate();
            if (feature.March == 0) {
                // Two setup sizes fit a line through the previous and current samples. Example: a
                // base of area 1 at 2 ms, then area 4 at 5 ms, gives Area (5 - 2) / (4 - 1) = 1 ms
                // and Draw 5 - 4 = 1 ms. Both are clamped at 0, so a faster larger probe cannot
                // yield a negative rate, and the 1e-9 guard avoids dividing by a near-zero area
                // difference.
                if (rate.BaseArea > 0 && Math.Abs(rate.BaseArea - feature.Area) > 1e-9) {
                    rate.Area = Math.Max(0, (ms - rate.BaseMs) / (feature.Area - rate.BaseArea));
                    rate.Draw = Math.Max(0, ms - rate.Area * feature.Area);
                } else {
                    // With one sample, or a repeat of the same area, all time is charged to area
                    // and overhead is zero.
                    rate.Area = ms / feature.Area;
                    rate.Draw = 0;
                }
                // The current sample becomes the base for the next setup fit.
                rate.BaseArea = feature.Area;
                rate.BaseMs = ms;
                return;
            }

            // Two sizes are needed to separate draw overhead from area scan.  A
            // marching calibration after setup therefore has an empty march probe
            // and falls back to the whole setup time instead of inventing a rate.
            if (double.IsNaN(rate.Area)) throw new InvalidOperationException("Setup calibration required before march");
            // Time left after removing the setup line's share. Example: Draw 1, Area rate 1, area
            // 4 and 9 ms measured leave 4 ms, so with 8 units of march work Step is .5 ms. If the
            // remainder is zero or negative, the whole measured time is used instead, which keeps
            // Step positive.
            double rem = ms - rate.Draw - rate.Area * feature.Area;
            rate.Step = (rem > 0 ? rem : ms) / MarchWork(kind, feature);
        }

        /// <summary>
        /// A kind is priced only when its setup rate exists and, for a feature that marches, its
        /// step rate as well.
        /// </summary>
        public bool Knows(string kind, SkyV8CostFeature f)
            => rates.TryGetValue(kind, out var r) && !double.IsNaN(r.Area)
            && (f.March == 0 || !double.IsNaN(r.Step));

        public double UnitReference { get; private set; }
        /// <summary>
        /// Unscaled price as a multiple of UnitReference, so it ignores feedback Scale and the pass
        /// tail; NaN when the kind is untrained or no reference exists yet.
        /// </summary>
        public double Units(string kind, SkyV8CostFeature f) {
            if (!Knows(kind, f) || UnitReference <= 0) return double.NaN;
            var r = rates[kind];
            return (r.Draw + r.Area * f.Area + (f.March > 0 ? r.Step * MarchWork(kind, f) : 0)) / UnitReference;
        }
        public double Units(SkyV8MarchStep step, SkyV8CostFeature f) => Units(SkyV8CostMap.Kind(step), f);

        /// <summary>
        /// Linear price times the feedback Scale; NaN for untrained kinds.
        /// </summary>
        public double Predict(string kind, SkyV8CostFeature f) {
            if (!Knows(kind, f)) return double.NaN;
            var r = rates[kind];
            return Scale * (r.Draw + r.Area * f.Area + (f.March > 0 ? r.Step * MarchWork(kind, f) : 0));
        }

        /// <summary>
        /// Shrinks a step until its tail-aware price fits the pass budget, first by cutting Count
        /// and then by halving RegionEdge for spatial passes. A NaN price is never greater than the
        /// limit, so an untrained step comes back unchanged.
        /// </summary>
        public SkyV8MarchStep Fit(SkyV8CostMap map, SkyV8MarchStep step, int tile, double quota) {
            double Price(SkyV8MarchStep s) => Predict(s, map.Feature(s, tile));
            SkyV8CostMap.Kind(step);
            // Spatial passes may use 85% of the quota, others half. Example: a 4 ms quota gives
            // 3.4 ms for BG and 2 ms for a non-spatial pass.
            double limit = (SkyV8MarchCosts.Spatial(step.Pass) ? .85 : .5) * quota;
            if (step.Count > 0 && Price(step) > limit) {
                int n = step.Count;
                // Tries power-of-two counts downward, never above the original count. If even one
                // step is too expensive, Count is left at 1 and the region halving below takes
                // over.
                foreach (int count in new[] { 32, 16, 8, 4, 2, 1 }) {
                    step.Count = Math.Min(count, n);
                    if (Price(step) <= limit) return step;
                }
            }
            // Halves the region edge while the price still exceeds the limit, stopping at 64 for
            // GAS and GAL and at 1 for other spatial passes; non-spatial passes skip this loop.
            for (; SkyV8MarchCosts.Spatial(step.Pass) && step.RegionEdge
                > (step.Pass == "GAS" || step.Pass == "GAL" ? 64 : 1) && Price(step) > limit;
                step.RegionEdge /= 2) { }
            return step;
        }
        /// <summary>
        /// Binary search for the largest count from 1 to the step's count whose price, added to the
        /// time already used, passes FitsPacket; Count becomes 0 when even one step does not fit.
        /// It relies on price rising with count. Example: with Count 10 and counts up to 6 fitting,
        /// it probes 5 (fits), 8 (no), 6 (fits) and 7 (no), giving 6.
        /// </summary>
        public SkyV8MarchStep FitHybridSlice(SkyV8CostMap map, SkyV8MarchStep step,
            int tile, double quota, double used = 0) {
            if (step.Count <= 0) return step;
            int lo = 1, hi = step.Count, n = 0;
            SkyV8CostMap.Kind(step);
            while (lo <= hi) {
                int m = lo + (hi - lo) / 2;
                var t = step;
                t.Count = m;
                double p = Predict(t, map.Feature(t, tile));
                if (FitsPacket(used, p, quota)) { n = m; lo = m + 1; } else hi = m - 1;
            }
            step.Count = n;
            return step;
        }

        /// <summary>Diagnostic proof that direct rates can price LOD/integral pressure differences.</summary>
        public double[] Coefficients(string kind) { var r = rates[kind]; return new[] { r.Draw, r.Area, r.Step }; }

        /// <summary>
        /// Feeds back one packet's measured time against its scaled prediction, with issueScale
        /// divided out of the prediction first. Owned packets that stayed within quota also track
        /// how often they ran under their admission prediction, which can unlock the lower scale
        /// floor.
        /// </summary>
        public void ObservePacket(double prediction, double gpuMs, double issueScale = 1,
            bool owned = false, double admissionPrediction = double.NaN, double quota = double.NaN) {
            bool valid = SkyV7FrameBudget.Positive(prediction) && SkyV7FrameBudget.Positive(gpuMs)
                && SkyV7FrameBudget.Positive(issueScale);
            bool ownedEvidence = owned && valid && SkyV7FrameBudget.Positive(admissionPrediction)
                && SkyV7FrameBudget.Positive(quota) && gpuMs <= quota;
            // A packet that is not owned evidence relocks the floor whether it is valid or not,
            // because this runs before the validity return.
            if (!ownedEvidence) ResetOwnedEvidence();
            if (!valid) return;
            if (ownedEvidence) {
                // Counts consecutive owned under-predictions, capped at OwnedEvidencePackets; an
                // owned packet at or above its admission prediction restarts the count.
                OwnedUnderPredictionStreak = gpuMs < admissionPrediction
                    ? Math.Min(OwnedEvidencePackets, OwnedUnderPredictionStreak + 1) : 0;
                // The unlock happens once per run of evidence, and OwnedFloorUnlocks counts how
                // many runs reached it.
                if (!ownedFloorUnlocked && OwnedUnderPredictionStreak == OwnedEvidencePackets) {
                    ownedFloorUnlocked = true;
                    OwnedFloorUnlocks++;
                }
            }
            // Ratio of measured time to the prediction with issueScale removed. Example: a 2 ms
            // prediction at issueScale 2 means a 1 ms base, so 1.5 ms measured gives 1.5, then
            // clamped into [MinimumScale, 2].
            double observed = gpuMs / (prediction / issueScale);
            observed = Math.Max(MinimumScale, Math.Min(2, observed));
            // Fast 10% blend, then liveness-preserving L2Watchdog-scale step limits.
            double next = .9 * Scale + .1 * observed;
            // The blended value may move Scale by at most 5% per packet. Example: Scale 1 and
            // observed 2 blend to 1.1 but are capped at 1.05; observed .2 blends to .92 and is
            // held at .95.
            Scale = Math.Max(MinimumScale, Math.Min(2, Math.Max(.95 * Scale, Math.Min(1.05 * Scale, next))));
            FeedbackCount++;
            if (!SkyV7FrameBudget.Positive(Scale)) throw new InvalidOperationException("Invalid mapped feedback scale");
        }

        /// <summary>
        /// A packet accepts the next price only if it passes SkyV7FrameBudget.Positive and the
        /// running total stays within 85% of the quota; FitHybridSlice and SelectRegion use this
        /// check.
        /// </summary>
        public static bool FitsPacket(double used, double next, double quota)
            => SkyV7FrameBudget.Positive(next) && used + next <= .85 * quota;
    }

    /// <summary>Audit-only geometry/overlap census for the exact direct draw.</summary>
    public sealed class SkyV8DrawEvidence {
        /// <summary>
        /// Per-bucket tallies of draws, logical region pixels, viewport pixels and coverage faults.
        /// </summary>
        private sealed class Totals {
            public long Draws, Pixels, ViewportPixels, Repeats, Overlaps;
        }

        /// <summary>
        /// Coverage of one pass on one face. Written holds the packed keys of recorded regions;
        /// Parents holds the keys of every dyadic ancestor of those regions, so a later larger
        /// region can see that it contains earlier work.
        /// </summary>
        private sealed class Coverage {
            public long Pixels;
            public readonly HashSet<ulong> Written = new HashSet<ulong>();
            public readonly HashSet<ulong> Parents = new HashSet<ulong>();
        }

        private readonly int size, tile;
        /// <summary>
        /// Keyed by pass, face, galaxy, region edge and step count, matching the columns that ToTsv
        /// writes.
        /// </summary>
        private readonly Dictionary<(string, int, int, int, int), Totals> totals =
            new Dictionary<(string, int, int, int, int), Totals>();
        private readonly Dictionary<(string, int), Coverage> coverage =
            new Dictionary<(string, int), Coverage>();

        public long TotalPixels { get; private set; }
        public long TotalViewportPixels { get; private set; }
        public long ExactRepeats { get; private set; }
        public long Overlaps { get; private set; }

        /// <summary>
        /// Size and tile must be powers of two with tile dividing size. Capping size at 32768 keeps
        /// the y and edge fields packed by Key within 16 bits each.
        /// </summary>
        public SkyV8DrawEvidence(int size, int tile) {
            if (size < tile || size > 32768 || tile < 1 || size % tile != 0
                || (size & (size - 1)) != 0 || (tile & (tile - 1)) != 0)
                throw new ArgumentException("Invalid evidence grid");
            this.size = size; this.tile = tile;
        }

        /// <summary>
        /// Packs x into the high 32 bits, y into bits 16 to 31 and edge into the low 16 bits; under
        /// the constructor's size limit, distinct regions get distinct keys.
        /// </summary>
        private static ulong Key(int x, int y, int edge) => ((ulong)(uint)x << 32) | ((ulong)(uint)y << 16) | (uint)edge;
        public void Record(int tileIndex, SkyV8MarchStep step) {
            // tileIndex enumerates per * per tiles per face: tileY is the face number and
            // tileLocal the tile within it. Example: size 256 and tile 64 give per 4, so index 21
            // is face 1, local tile 5, at column 1 and row 1.
            int per = size / tile, tileY = tileIndex / (per * per), tileLocal = tileIndex % (per * per);
            // Accepts six faces, numbered 0 through 5.
            if (tileIndex < 0 || tileY > 5) throw new ArgumentOutOfRangeException(nameof(tileIndex));
            // A zero region edge means the whole tile.
            int edge = step.RegionEdge > 0 ? step.RegionEdge : tile;
            int x = tileLocal % per * tile + step.RegionX, y = tileLocal / per * tile + step.RegionY;
            // The overlap checks below assume power-of-two regions aligned to their own edge in
            // face coordinates.
            if ((edge & (edge - 1)) != 0 || x % edge != 0 || y % edge != 0)
                throw new ArgumentException("Evidence expects dyadic regions");
            // The viewport call also throws when the region extends outside its parent tile.
            var v = SkyV8MarchViewport.For(step, tileLocal % per * tile, tileLocal / per * tile, tile);
            var key = (step.Pass, tileY, step.Galaxy, edge, step.Count);
            if (!totals.TryGetValue(key, out var total)) totals[key] = total = new Totals();
            total.Draws++; total.Pixels += (long)edge * edge;
            total.ViewportPixels += (long)v.Edge * v.Edge;
            TotalPixels += (long)edge * edge; TotalViewportPixels += (long)v.Edge * v.Edge;
            // Only BG, ATT and COMPOSE are checked for coverage; other passes are tallied and
            // nothing more.
            if (step.Pass != "BG" && step.Pass != "ATT" && step.Pass != "COMPOSE") return;

            var coverageKey = (step.Pass, tileY);
            if (!coverage.TryGetValue(coverageKey, out var owned)) coverage[coverageKey] = owned = new Coverage();
            ulong self = Key(x, y, edge);
            // A repeat is the same region written again. An overlap is a repeat, a region
            // containing an earlier one (its key is in Parents), or a region inside an earlier one
            // (one of its ancestors is in Written).
            bool repeat = owned.Written.Contains(self), overlap = repeat || owned.Parents.Contains(self);
            // Walks every enclosing dyadic square up to the face size. Example: with size 256,
            // edge 64 at (64, 0) visits the 128 square at (0, 0) and the 256 square at (0, 0).
            for (int parent = edge * 2; parent <= size; parent *= 2) {
                ulong ancestor = Key(x / parent * parent, y / parent * parent, parent);
                overlap |= owned.Written.Contains(ancestor);
                owned.Parents.Add(ancestor);
            }
            owned.Written.Add(self); owned.Pixels += (long)edge * edge;
            if (repeat) { total.Repeats++; ExactRepeats++; }
            if (overlap) { total.Overlaps++; Overlaps++; }
        }

        /// <summary>
        /// True only when no overlap was ever recorded and each of BG, ATT and COMPOSE covered each
        /// of the six faces with exactly size * size pixels. Since regions stay inside the face and
        /// do not overlap, that total means the face is fully tiled.
        /// </summary>
        public bool CompleteCoverage {
            get {
                if (Overlaps != 0) return false;
                foreach (string pass in new[] { "BG", "ATT", "COMPOSE" })
                    for (int tileY = 0; tileY < 6; tileY++)
                        if (!coverage.TryGetValue((pass, tileY), out var owned)
                            || owned.Pixels != (long)size * size) return false;
                return true;
            }
        }

        /// <summary>
        /// Tab-separated report with a header row, then one row per tally bucket in dictionary
        /// enumeration order.
        /// </summary>
        public string ToTsv() {
            var s = new System.Text.StringBuilder("pass\tface\tgalaxy\tedge\tsteps\tdraws\tlogicalPixels\tviewportPixels\texactRepeats\toverlaps\n");
            foreach (var row in totals) {
                var k = row.Key; var value = row.Value;
                s.Append(k.Item1).Append('\t').Append(k.Item2).Append('\t').Append(k.Item3).Append('\t')
                    .Append(k.Item4).Append('\t').Append(k.Item5).Append('\t').Append(value.Draws).Append('\t')
                    .Append(value.Pixels).Append('\t').Append(value.ViewportPixels).Append('\t')
                    .Append(value.Repeats).Append('\t').Append(value.Overlaps).Append('\n');
            }
            return s.ToString();
        }
    }

    /// <summary>Broker-owned bounded continuation inside one fixed-artifact hybrid.</summary>
    public sealed class SkyV8HybridMarch {
        /// <summary>
        /// The canonical KGAS or KGAL steps and their PACK steps, in canonical order; null when
        /// inactive.
        /// </summary>
        private SkyV8MarchStep[] plan;
        private SkyV8MarchStep region;
        /// <summary>
        /// at indexes the current plan entry, and offset counts how many steps of it have already
        /// been issued.
        /// </summary>
        private int at, offset;
        public bool Active => plan != null;
        internal int At => at;
        internal int Offset => offset;
        public void Reset() { plan = null; at = offset = 0; region = default; }

        /// <summary>
        /// A hybrid needs a GAS or GAL pass whose matching K step appears in the canonical list;
        /// for GAL that step must also share the galaxy.
        /// </summary>
        public static bool CanBegin(SkyV8MarchStep[] canonical, SkyV8MarchStep whole) {
            string kind = whole.Pass == "GAS" ? "KGAS" : whole.Pass == "GAL" ? "KGAL" : "";
            if (kind.Length == 0 || canonical == null) return false;
            foreach (var step in canonical)
                if (step.Pass == kind && (kind == "KGAS" || step.Galaxy == whole.Galaxy)) return true;
            return false;
        }

        // A normal complete pass stays coarse. Only when no complete artifact
        // prefix fits this packet may an existing nested region name the fixed
        // region ladder for a GAS or same-galaxy GAL complete+PACK artifact.
        public static SkyV8MarchStep SelectRegion(SkyV8MarchStep[] canonical, SkyV8CostMap map,
            SkyV8CostModel model, SkyV8MarchStep step, int tile, double quota,
            out bool continuation) {
            // Ordinary count and edge fitting comes first. A continuation is chosen only if a
            // hybrid can begin and the fitted step still cannot fit an empty packet.
            var fit = model.Fit(map, step, tile, quota);
            string kind = SkyV8CostMap.Kind(step);
            continuation = CanBegin(canonical, step)
                && !SkyV8CostModel.FitsPacket(0, model.Predict(fit,
                    map.Feature(fit, tile)), quota);
            if (!continuation) return fit;
            // Each matching march candidate is placed at the step's region and priced with its
            // march count set equal to its area. If that price exceeds 85% of the quota, the
            // returned step's edge becomes 64. The returned step is the unfitted input, not fit.
            foreach (var candidate in canonical)
                if (SkyV8CostMap.MarchPass(candidate.Pass) && SkyV8CostMap.Kind(candidate) == kind) {
                    var t = candidate;
                    t.RegionX = step.RegionX; t.RegionY = step.RegionY;
                    t.RegionEdge = step.RegionEdge;
                    var feature = map.Feature(t, tile);
                    var fixedRegion = new SkyV8CostFeature(feature.Area,
                        feature.March > 0 ? feature.Area : 0);
                    if (model.Predict(t, fixedRegion) > .85 * quota) step.RegionEdge = 64;
                }
            return step;
        }

        /// <summary>
        /// Starts a cursor for one region. Throws if a hybrid is already active, no matching
        /// canonical K step exists, or the region edge is below 64.
        /// </summary>
        public void Begin(SkyV8MarchStep[] canonical, SkyV8MarchStep whole) {
            if (Active || !CanBegin(canonical, whole) || whole.RegionEdge < 64)
                throw new InvalidOperationException("Invalid hybrid region");
            string kind = whole.Pass == "GAS" ? "KGAS" : "KGAL", packKind = kind + "_PACK";
            var plan = new List<SkyV8MarchStep>();
            int i = 0;
            for (; i < canonical.Length; i++)
                if ((canonical[i].Pass == kind || canonical[i].Pass == packKind)
                    && (kind == "KGAS" || canonical[i].Galaxy == whole.Galaxy)) plan.Add(canonical[i]);
            // The last selected step must be the PACK, so walking the plan ends with packing.
            if (plan.Count == 0 || plan[plan.Count - 1].Pass != packKind)
                throw new InvalidOperationException("Hybrid PACK missing");
            region = whole; this.plan = plan.ToArray(); at = offset = 0;
        }

        public SkyV8MarchStep Peek {
            get {
                if (!Active) throw new InvalidOperationException("Hybrid not active");
                // Applies the partial offset: First moves past issued steps, Count shrinks, and
                // Reset survives only while no step of this entry has been issued. Region fields
                // come from the step given to Begin. Example: an entry with First 0 and Count 10
                // reads First 4, Count 6 after 4 are issued.
                var step = plan[at];
                step.First += offset; step.Count -= offset;
                step.Reset &= offset == 0;
                step.RegionX = region.RegionX; step.RegionY = region.RegionY;
                step.RegionEdge = region.RegionEdge;
                return step;
            }
        }

        /// <summary>
        /// The issued step must match Peek in every identity field and issue between 0 and the
        /// remaining count; zero is allowed only when the entry itself has no steps left.
        /// </summary>
        public void Advance(SkyV8MarchStep issued) {
            var step = Peek;
            if (issued.Pass != step.Pass || issued.Part != step.Part || issued.Half != step.Half
                || issued.Galaxy != step.Galaxy || issued.First != step.First
                || issued.RegionX != step.RegionX || issued.RegionY != step.RegionY
                || issued.RegionEdge != step.RegionEdge || issued.Reset != step.Reset
                || issued.Count < 0 || issued.Count > step.Count
                || (step.Count > 0 && issued.Count == 0)) throw new InvalidOperationException("Hybrid cursor mismatch");
            offset += issued.Count;
            // A finished entry moves the cursor to the next entry with offset 0; finishing the
            // last entry resets the cursor, so Active becomes false.
            if (step.Count == issued.Count) {
                at++; offset = 0;
                if (at == plan.Length) Reset();
            }
        }
    }
}
