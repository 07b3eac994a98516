/*
 * Two helpers size native GPU work. SkyV7NativeWorkBudget keeps the last eight
 * milliseconds-per-unit samples and uses their maximum with a 10% margin and a 0.05 ms overhead.
 * Allowance uses this to turn a frame budget into units, Predict turns units into time, and
 * TileEdge picks a tile edge from a unit count. SkyV7NativeTilePartition holds a stack of square
 * regions and splits them into quadrants, or into a 3x3 grid for edge 96, whenever Take asks for
 * smaller tiles.
 */
using System;
using UnityEngine;

namespace ALRALOR.Game.SkyV7 {
    public sealed class SkyV7NativeWorkBudget {
        readonly double[] recent = new double[8];
        int count;
        int at;
        double lastUnits;
        double lastIssued = double.PositiveInfinity;
        int tileEdges;
        public void RecordIssue(double units) => lastIssued = units;
        /// <summary>
        /// Powers of two up to 128 are already single bits 0 to 7, and 96 gets bit 8, so tileEdges
        /// acts as a set of seen edges.
        /// </summary>
        static int TileEdgeBit(int edge) => edge == 96 ? 1 << 8 : edge;
        public bool KnowsTileEdge(int edge) => edge > 0 && (tileEdges & TileEdgeBit(edge)) != 0;
        public void ObserveTileEdge(int edge) => tileEdges |= TileEdgeBit(edge);
        public bool Measured => count != 0;
        /// <summary>
        /// Maximum of the stored samples, so a single slow sample dominates until it rotates out of
        /// the ring.
        /// </summary>
        double UnitBound { get { double max = 0; for (int i = 0; i < count; i++) max = Math.Max(max,recent[i]); return max; } }
        public double Allowance(double budget) {
            if (!Measured) return double.NaN;
            if (!SkyV7FrameBudget.Positive(budget)) return 0;
            // Growth is capped at twice the smaller of the last observed and last issued units;
            // lastIssued starts infinite, so at first only lastUnits counts. Example: max sample
            // 0.5 ms/unit, budget 4 and lastUnits 3 give min(6, 3.95/0.55 ≈ 7.18) = 6.
            return Math.Max(0,Math.Min(Math.Min(lastUnits,lastIssued)*2,(Math.Min(12,budget)-.05)/(UnitBound*1.1)));
        }
        public double Predict(double units) { if (!Measured) return double.NaN; return units * UnitBound * 1.1 + .05; }
        public void Observe(double units,double ms,bool replace = false) {
            if (replace) { count = at = 0; lastUnits = 0; }
            // A non-positive sample wipes all samples and known tile edges, so Measured turns
            // false.
            if (!SkyV7FrameBudget.Positive(units) || !SkyV7FrameBudget.Positive(ms)) { count = at = tileEdges = 0; lastUnits = 0; return; }
            recent[at] = ms/units; at = (at+1) % recent.Length; count = Math.Min(count+1,recent.Length); lastUnits = units;
        }
        public int TileEdge(double units) {
            if (double.IsNaN(units)) return 32;
            if (units < (double)4/4096) return 0;
            int edge = 1; const double backgroundSquare = 1024;
            while (edge < 128 && (double)edge*edge*4/backgroundSquare <= units) edge *= 2;
            return edge;
        }
    }

    public sealed class SkyV7NativeTilePartition {
        public struct Region { public int X,Y,Edge; }
        readonly Region[] pending = new Region[32];
        int count;
        public bool Empty => count == 0;
        internal int Taken { get; private set; }
        internal void ResetTaken() => Taken = 0;
        public void Reset(int edge) {
            // Only 96 or a power of two from 1 to 128 is accepted, and the single root region sits
            // at the origin.
            if (edge < 1 || edge > 128 || (edge != 96 && (edge & (edge - 1)) != 0)) throw new ArgumentOutOfRangeException(nameof(edge));
            count = 1; pending[0] = new Region { Edge = edge }; ResetTaken();
        }
        public Region Peek => Empty ? default : pending[count-1];
        internal static int ChildEdge(int edge) => edge == 96 ? 32 : edge/2;
        public int PeekEdge(int maximum) {
            if (Empty || maximum < 1) return 0;
            int edge = pending[count-1].Edge;
            while (edge > maximum) edge = ChildEdge(edge);
            return edge;
        }
        public Region Take(int edge) {
            if (edge < 1 || Empty) throw new InvalidOperationException("Нет разрешённой области TILE");
            Region region = pending[--count];
            // Each split keeps the lower-left child and pushes the siblings so that they pop in
            // row order; for quadrants this is (c,0), (0,c), then (c,c). Each level leaves at most
            // three siblings pending (eight at 96), so the deepest split, 96 down to 1, uses 23 of
            // the 32 slots.
            while (region.Edge > edge) {
                int child = ChildEdge(region.Edge);
                if (region.Edge == 96) {
                    for (int dy = 2; dy >= 0; dy--) for (int dx = 2; dx >= 0; dx--)
                        if (dx != 0 || dy != 0) pending[count++] = new Region { X=region.X+dx*child,Y=region.Y+dy*child,Edge=child };
                    region.Edge = child;
                } else {
                    pending[count++] = new Region { X=region.X+child,Y=region.Y+child,Edge=child };
                    pending[count++] = new Region { X=region.X,Y=region.Y+child,Edge=child };
                    pending[count++] = new Region { X=region.X+child,Y=region.Y,Edge=child };
                    region.Edge = child;
                }
            }
            Taken++;
            return region;
        }
    }
}
