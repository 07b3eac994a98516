using System;

namespace ALRALOR.Game.SkyV7 {
    // One budget for draw-count-dependent GPU work that does not retain a named
    // ship identity, so bounded faint stars and volume slab layers share it.
    public sealed class SkyV7NativeWorkBudget {
        /// <summary>
        /// Eight most recent per-unit costs form a ring; count stops at eight and at marks the next
        /// write.
        /// </summary>
        readonly double[] recent = new double[8];
        int count, at;
        double lastIssued = double.PositiveInfinity, lastUnits;
        int tileEdges;

        // Issued sizes are retained across phase transitions. A 2x ramp can grow
        // the next fresh budget, but it cannot observe more work than was issued.
        public void RecordIssue(double units) {
            lastIssued = units;
        }

        // Only words parsed by V7PluginHost can be granted: catalog 32 remains a
        // 32x32 command from root tiling, while temporary tiling uses 96x96.
        static int TileEdgeBit(int edge) { return edge == 96 ? 1 << 8 : edge; }
        public bool KnowsTileEdge(int edge) { return edge > 0 && (tileEdges & TileEdgeBit(edge)) != 0; }
        public void ObserveTileEdge(int edge) { tileEdges |= TileEdgeBit(edge); }

        public bool Measured { get { return count != 0; } }
        // Grant only 1.1 times the highest unit cost from the recent window, so
        // a mixed-cost hardware sequence cannot pass a small canary. Callers
        // separately cap total devoted N and total frame time.
        double UnitBound {
            get {
                double value = 0;
                for (int i = 0; i < count; i++) value = Math.Max(value, recent[i]);
                return value;
            }
        }

        public double Allowance(double budget) {
            if (!Measured) return double.NaN;
            if (!SkyV7FrameBudget.Positive(budget)) return 0;
            // Named-ship growth is bounded by both the measured unit cost and total
            // frame headroom from the same authorized environment.
            return Math.Max(0, Math.Min(Math.Min(lastUnits, lastIssued) * 2,
                (Math.Min(12d, budget) - 0.05) / (UnitBound * 1.1)));
        }

        public double Predict(double units) {
            if (!Measured) return double.NaN;
            return units * UnitBound * 1.1 + 0.05;
        }

        // Replacement is for the first environment measurement after startup or
        // invalidation; it avoids carrying large first-frame costs into later scenes.
        public void Observe(double units, double ms, bool replace = false) {
            // Replacing clears the window and last units but keeps known tile edges.
            if (replace) { count = at = 0; lastUnits = 0; }
            // A non-positive or non-finite sample wipes the window, last units and tile edges, so
            // Measured becomes false.
            if (!SkyV7FrameBudget.Positive(units) || !SkyV7FrameBudget.Positive(ms)) { count = at = tileEdges = 0; lastUnits = 0; return; }
            recent[at] = ms / units; at = (at + 1) % recent.Length;
            count = Math.Min(count + 1, recent.Length); lastUnits = units;
        }

        public int TileEdge(double units) {
            // Unmeasured allowance (NaN) falls back to edge 32.
            if (double.IsNaN(units)) return 32;
            // Below 1/1024 unit even a one-pixel tile is unaffordable, so no edge is granted.
            if (units < 0.0009765625) return 0;
            int edge = 1;
            // Each doubling costs edge²·4/1024 units, so 16 units allow edge 64; the edge never
            // exceeds 128.
            while (edge < 128
                   && (double)edge * edge * 4d / 1024d <= units) edge <<= 1;
            return edge;
        }
    }
}
