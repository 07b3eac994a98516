/*
 * Immutable snapshot of one ready prepared cell: its key, cell index, cell and GPU generations,
 * resource object and view parts. Access and source code compare these fields to decide whether a
 * view is still current.
 */
using System;

namespace ALRALOR.Game.SkyV7 {
    public sealed class SkyV7ReadyCell<TKey, TResource> where TKey : IEquatable<TKey> where TResource : class {
        public TKey Key { get; }
        public int Cell { get; }
        public int CellGeneration { get; }
        public long GpuGeneration { get; }
        public TResource Resource { get; }
        public SkyV7ViewParts Parts { get; }

        public SkyV7ReadyCell(TKey key, int cell, int cellGeneration, long gpuGeneration, TResource resource, SkyV7ViewParts parts) {
            Key = key;
            Cell = cell;
            CellGeneration = cellGeneration;
            GpuGeneration = gpuGeneration;
            Resource = resource;
            Parts = parts;
        }
    }
}
