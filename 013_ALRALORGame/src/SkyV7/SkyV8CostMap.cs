using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ALRALOR.Game.SkyV7
{
    /// <summary>
    /// Cost features of one march step on one tile: Area is the share of a cube face the step's
    /// region covers, March the marching work (steps times the share of the region's rays that
    /// the cost probe saw still marching; 0 for passes that do not march).
    /// </summary>
    public readonly struct SkyV8CostFeature
    {
        public readonly double Area;
        public readonly double March;
        public SkyV8CostFeature(double area, double march) { Area = area; March = march; }
    }

    /// <summary>
    /// Map of marching cost read back from the GPU cost probe: per march range and face a
    /// rows x rows grid of counters (rays still marching per cell). It prices steps by the visited
    /// share of their region and names, per kind, the busiest cell as the calibration peak.
    /// </summary>
    public sealed class SkyV8CostMap
    {
        public sealed class Peak
        {
            public SkyV8MarchStep Step;
            public int X, Y, First, Visits, TileIndex;
        }

        readonly int size, tileSize, rows;
        readonly Dictionary<string, uint[][]> planes = new Dictionary<string, uint[][]>();
        readonly Dictionary<string, Peak> peaks = new Dictionary<string, Peak>();
        readonly Dictionary<string, uint> maxima = new Dictionary<string, uint>();

        public SkyV8CostMap(int size, int tileSize, int rows)
        {
            if (size <= 0 || tileSize <= 0 || size % tileSize != 0 || rows <= 0)
                throw new ArgumentException("Invalid cost map geometry");
            this.size = size; this.tileSize = tileSize; this.rows = rows;
        }

        /// <summary>Passes whose cost depends on how far rays march (gas and galaxy marching).</summary>
        public static bool MarchPass(string pass) => pass == "KGAS" || pass == "KGAL";

        /// <summary>Cost kind of a step: the pass, galaxy passes per galaxy ("KGAL/1").</summary>
        public static string Kind(SkyV8MarchStep step)
        {
            if (string.IsNullOrEmpty(step.Pass)) throw new ArgumentException("March step without pass");
            return step.Pass == "KGAL" || step.Pass == "GAL"
                ? step.Pass + "/" + step.Galaxy.ToString(CultureInfo.InvariantCulture)
                : step.Pass;
        }

        /// <summary>One probed range: kind plus the first step and step count.</summary>
        public static string Range(SkyV8MarchStep step)
            => Kind(step) + "#" + step.First.ToString(CultureInfo.InvariantCulture)
               + "+" + step.Count.ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// GPU readback rows run bottom-up; the map keeps them top-down, so the rows of each
        /// width-wide block are reversed.
        /// </summary>
        public static uint[] OrderReadback(uint[] counters, int width)
        {
            if (counters == null || width <= 0 || counters.Length % width != 0)
                throw new ArgumentException("Invalid cost readback");
            int height = counters.Length / width;
            var ordered = new uint[counters.Length];
            for (int y = 0; y < height; y++)
                Array.Copy(counters, (height - 1 - y) * width, ordered, y * width, width);
            return ordered;
        }

        public int PlaneCount
        {
            get
            {
                int count = 0;
                foreach (var faces in planes.Values)
                    foreach (var plane in faces) if (plane != null) count++;
                return count;
            }
        }

        public IReadOnlyDictionary<string, Peak> Peaks => peaks;

        public void Add(SkyV8MarchStep step, int face, uint[] counters)
        {
            if (!MarchPass(step.Pass) || face < 0 || face > 5 || counters == null || counters.Length != rows * rows)
                throw new ArgumentException("Invalid cost plane");
            string range = Range(step), kind = Kind(step);
            if (!planes.TryGetValue(range, out var faces)) planes[range] = faces = new uint[6][];
            faces[face] = (uint[])counters.Clone();
            maxima.TryGetValue(kind, out uint max);
            bool hasPeak = peaks.ContainsKey(kind);
            for (int i = 0; i < counters.Length; i++)
            {
                // The first busiest cell of a kind wins, so equal counters keep the earlier peak.
                if (hasPeak && counters[i] <= max) continue;
                max = counters[i]; hasPeak = true;
                int x = (i % rows) * size / rows, y = (i / rows) * size / rows;
                int across = size / tileSize;
                peaks[kind] = new Peak
                {
                    Step = step, X = x, Y = y, First = step.First, Visits = (int)counters[i],
                    TileIndex = face * across * across + (y / tileSize) * across + x / tileSize,
                };
            }
            maxima[kind] = max;
        }

        /// <summary>
        /// Area is the region's share of the face (the whole face without a region); March is the
        /// step count times the share of cells under the region that the probe saw marching.
        /// </summary>
        public SkyV8CostFeature Feature(SkyV8MarchStep step, int tile)
        {
            int edge = step.RegionEdge > 0 ? Math.Min(step.RegionEdge, size) : size;
            double area = (double)edge * edge / ((double)size * size);
            if (!MarchPass(step.Pass) || step.Count <= 0) return new SkyV8CostFeature(area, 0);
            int across = size / tileSize;
            int face = Math.Max(0, Math.Min(5, tile / (across * across)));
            int within = tile % (across * across);
            int x0 = step.RegionEdge > 0 ? step.RegionX : (within % across) * tileSize;
            int y0 = step.RegionEdge > 0 ? step.RegionY : (within / across) * tileSize;
            string kind = Kind(step);
            long cells = 0, visited = 0;
            foreach (var pair in planes)
            {
                if (!pair.Key.StartsWith(kind + "#", StringComparison.Ordinal)) continue;
                var plane = pair.Value[face];
                if (plane == null) continue;
                for (int r = 0; r < rows; r++)
                    for (int c = 0; c < rows; c++)
                    {
                        int px = c * size / rows, py = r * size / rows;
                        if (px < x0 || px >= x0 + edge || py < y0 || py >= y0 + edge) continue;
                        cells++;
                        if (plane[r * rows + c] > 0) visited++;
                    }
            }
            // Without probe data every ray counts as marching, the dearest assumption.
            double share = cells == 0 ? 1 : (double)visited / cells;
            return new SkyV8CostFeature(area, step.Count * share * area);
        }

        public string Evidence()
        {
            var text = new StringBuilder("range\tface\tcells\tvisited\tmax\n");
            foreach (var pair in planes)
                for (int face = 0; face < 6; face++)
                {
                    var plane = pair.Value[face];
                    if (plane == null) continue;
                    int visited = 0; uint max = 0;
                    foreach (uint value in plane) { if (value > 0) visited++; if (value > max) max = value; }
                    text.Append(pair.Key).Append('\t').Append(face).Append('\t').Append(plane.Length)
                        .Append('\t').Append(visited).Append('\t').Append(max).Append('\n');
                }
            return text.ToString();
        }
    }

    /// <summary>A frozen packet plan for the diagnostic cadence run (SkyV7UnityBackend.DiagnosticCadence).</summary>
    public static class SkyV8CadencePlan
    {
        public struct Draw
        {
            public int Tile;
            public SkyV8MarchStep Step;
        }

        public sealed class Packet
        {
            /// <summary>Frames to wait before the packet in paced mode.</summary>
            public int Gap;
            public Draw[] Draws = Array.Empty<Draw>();
        }
    }

    /// <summary>Pixel footprint of a traced march part, in 8-pixel blocks.</summary>
    public readonly struct SkyV8MarchShape
    {
        public readonly int Width, Height;
        public SkyV8MarchShape(int width, int height) { Width = width; Height = height; }
    }

    /// <summary>Wrap flags of the march ray trace (uTraceWrap).</summary>
    public static class SkyV8WrapTrace
    {
        public static int Bit(bool galaxy, SkyV8MarchShape shape, bool radial)
            => (galaxy ? 1 : 0) | (radial ? 2 : 0) | (shape.Width != shape.Height ? 4 : 0);
    }
}
