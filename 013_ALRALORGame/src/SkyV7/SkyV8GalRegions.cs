/*
 * Hands out GAL regions one at a time from a tile partition during a central pass. Begin arms it
 * once with a start step and an edge. Select takes one region and locks it until FinishPack, which
 * clears the selection and keeps Active only while the partition still holds regions.
 */
using System;

namespace ALRALOR.Game.SkyV7 {
    /// <summary>Stable one-pass GAL region viewports; it owns no cost or packet state.</summary>
    public sealed class SkyV8GalRegions {
        public bool Active { get; private set; }
        public bool Selected { get; private set; }

        /// <summary>First composite step of the active central pass.</summary>
        public int Start { get; private set; }
        // Exact current/not-yet-taken regions; the free list never saves history.
        private readonly SkyV7NativeTilePartition remaining = new SkyV7NativeTilePartition();
        private SkyV7NativeTilePartition.Region current;

        internal int Taken => remaining.Taken;
        public SkyV7NativeTilePartition.Region Peek => Selected ? current : remaining.Peek;

        public void Reset() { Active = Selected = false; Start = 0; current = default; remaining.ResetTaken(); }
        public void Begin(int start, int edge) {
            // A second Begin while active is ignored, so Start and the partition keep their first
            // values.
            if (Active) return;
            remaining.Reset(edge); Start = start; Active = true; Selected = false;
        }
        public SkyV7NativeTilePartition.Region Select(int edge) {
            if (!Active) throw new InvalidOperationException("GAL region not started");
            // Repeated Select calls before FinishPack return the same region but must ask for the
            // same edge.
            if (!Selected) { current = remaining.Take(edge); Selected = true; }
            else if (edge != current.Edge) throw new InvalidOperationException("GAL region changed before PACK");
            return current;
        }
        public bool FinishPack() {
            if (!Active || !Selected) throw new InvalidOperationException("GAL PACK without region");
            Selected = false;
            Active = !remaining.Empty;
            return Active;
        }
    }
}
