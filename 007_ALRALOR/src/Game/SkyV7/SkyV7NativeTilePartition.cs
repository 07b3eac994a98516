/*
 * Covers a square tile of edge up to 128, either a power of two or 96, with regions no larger than
 * a requested edge, handing them out one at a time from a stack. Take pops the top region, and
 * while it is too large, pushes all children but the top-left one and keeps splitting that one. An
 * edge of 96 splits into a 3×3 grid of 32s, and any other edge into 2×2 halves. Taken counts
 * regions handed out since the last Reset.
 */
using System;

namespace ALRALOR.Game.SkyV7 {
    // Closed-form power-of-two cover: split only a real cluster residue, and
    // split a real 96 residue into nine maximum-size 32 regions.
    public sealed class SkyV7NativeTilePartition {
        internal int Taken { get; private set; }

        internal void ResetTaken() { Taken = 0; }

        public struct Region { public int X, Y, Edge; }

        /// <summary>
        /// Taking edge 1 from a fresh 96 pushes 8 + 3×5 = 23 entries; from 128 it pushes 3×7 = 21.
        /// </summary>
        readonly Region[] pending = new Region[4 * 8];
        int count;
        public bool Empty { get { return count == 0; } }

        /// <summary>
        /// &amp;&amp; binds tighter than ||, so 96 skips the power-of-two test; 0, 48 or 256 throw.
        /// </summary>
        public void Reset(int edge) {
            if (edge < 1 || edge > 128
                || edge != 96
                && (edge & (edge - 1)) != 0) throw new ArgumentOutOfRangeException("edge");
            count = 1;
            pending[0] = new Region { Edge = edge };
            ResetTaken();
        }

        public Region Peek { get { return Empty ? new Region() : pending[count - 1]; } }

        internal static int ChildEdge(int edge) {
            return edge == 96
                ? 32 : edge / 2;
        }

        /// <summary>
        /// Only computes an edge and leaves the stack unchanged. Example: top 96 with maximum 20
        /// gives 96 → 32 → 16.
        /// </summary>
        public int PeekEdge(int maximum) {
            if (Empty || maximum < 1) return 0;
            int edge = pending[count - 1].Edge;
            while (edge > maximum) edge = ChildEdge(edge);
            return edge;
        }

        public Region Take(int edge) {
            if (edge < 1 || Empty) throw new InvalidOperationException("Нет разрешённой области TILE");
            var area = pending[--count];
            while (area.Edge > edge) {
                var child = ChildEdge(area.Edge);
                if (area.Edge == 96) {
                    // Pushing in descending y and x means later pops return the eight siblings in
                    // row-major order, starting at (1,0).
                    for (int y = 2; y >= 0; y--)
                        for (int x = 2; x >= 0; x--)
                            if (x != 0 || y != 0) pending[count++] = new Region {
                                X = area.X + x * child, Y = area.Y + y * child, Edge = child
                            };
                    area.Edge = child;
                } else {
                    // Pushed in this order, the siblings pop as right, bottom-left, then
                    // bottom-right.
                    pending[count++] = new Region { X = area.X + child, Y = area.Y + child, Edge = child };
                    pending[count++] = new Region { X = area.X, Y = area.Y + child, Edge = child };
                    pending[count++] = new Region { X = area.X + child, Y = area.Y, Edge = child };
                    area.Edge = child;
                }
            }
            Taken++;
            return area;
        }
    }
}
