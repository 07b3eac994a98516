/*
 * Builds ordered lists of march steps for sky rendering and tracks a native volume fill.
 * WholeRegions gives one step per whole pass, while Create splits kernel passes into chunks of at
 * most quantum steps and flags the first chunk of each part to reset. DecodeTraceWords rebuilds
 * sixteen 32-bit words from 32 readback values that each carry 16 bits. SkyV8NativeFieldPlan
 * chooses a volume mode, then hands out tile regions slice by slice until its grid is complete;
 * Reset must come before Take.
 */
namespace ALRALOR.Game.SkyV7 {
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    /// <summary>Exact current-renderer reference schedule for tiled marching.</summary>
    public static class SkyV8MarchPlan {
        /// <summary>
        /// Returns 1 only when the tile is covered, the background cache is on, the prepared face
        /// matches and the plan starts with BG, so the caller skips that step; otherwise it returns
        /// 0. plan[0] is read only if the earlier tests pass.
        /// </summary>
        internal static int FirstTilePass(
            SkyV8MarchStep[] plan, bool covered, bool backgroundCacheEnabled,
            int face, int preparedFace)
        {
            return covered && backgroundCacheEnabled && preparedFace == face &&
                plan[0].Pass == "BG" ? 1 : 0;
        }

        /// <summary>The current renderer decomposed into whole-region work.</summary>
        public static SkyV8MarchStep[] WholeRegions(int galaxies) {
            // The order is fixed: background, gas, one GAL per galaxy index from 0, then compose
            // and ATT. For example, galaxies = 2 gives 6 steps, and zero or negative galaxies add
            // no GAL step.
            var steps = new List<SkyV8MarchStep>();
            steps.Add(new SkyV8MarchStep { Pass = "BG" });
            steps.Add(new SkyV8MarchStep { Pass = "GAS" });
            for (var g = 0; g < galaxies; g++)
                steps.Add(new SkyV8MarchStep { Pass = "GAL", Galaxy = g });
            steps.Add(new SkyV8MarchStep { Pass = "COMPOSE" });
            steps.Add(new SkyV8MarchStep { Pass = "ATT" });
            return steps.ToArray();
        }

        public static uint[] DecodeTraceWords(float[] halves) {
            // Every value must be a whole number in 0..65535 so that it fits 16 bits exactly.
            if (halves == null || halves.Length != 32)
                throw new InvalidDataException("Trace readback shape");
            foreach (var half in halves)
                if (float.IsNaN(half) ||
                    float.IsInfinity(half) ||
                    half < 0f ||
                    half > ushort.MaxValue ||
                    half != MathF.Floor(half))
                    throw new InvalidDataException("Trace readback lost integer bits");
            // Each channel spans 8 inputs, with four low halves followed by four high halves; for
            // example, channel 1 lane 2 ORs halves[10] with halves[14] shifted left by 16 into
            // words[6].
            var words = new uint[16];
            for (var channel = 0; channel < 4; channel++)
                for (var lane = 0; lane < 4; lane++)
                    words[4 * channel + lane] =
                        (uint)halves[8 * channel + lane] |
                        ((uint)halves[8 * channel + 4 + lane] << 16);
            return words;
        }

        /// <summary>Checked order shared by reference and tiled rendering.</summary>
        public static SkyV8MarchStep[] Create(
            string dna, int sheets, int[] galaxySteps, bool[] elliptical, int quantum
        ) {
            // A quantum of 0 disables planning and returns null. A quantum of -1 means unlimited,
            // so Split emits one chunk per part.
            if (quantum == 0) return null;
            if (quantum == -1) quantum = int.MaxValue;
            if (quantum != 1 && quantum != 2 && quantum != 4 && quantum != 8 &&
                quantum != 16 && quantum != int.MaxValue)
                throw new ArgumentOutOfRangeException(nameof(quantum));
            if (sheets < 0 || sheets > 8 || galaxySteps.Length != elliptical.Length)
                throw new ArgumentException("Invalid march layout");
            var result = new List<SkyV8MarchStep>();
            void Add(string pass, int first = 0, int count = 0, int part = 0,
                     int half = 0, int galaxy = 0, bool reset = false) =>
                result.Add(new SkyV8MarchStep {
                    Pass = pass, First = first, Count = count, Part = part,
                    Half = half, Galaxy = galaxy, Reset = reset
                });
            // Chunks [0,total) into runs of quantum, and the last run holds the remainder; with
            // total 89 and quantum 16 this gives five runs of 16 and one of 9 starting at 80. A
            // total of zero or less adds nothing.
            void Split(string pass, int total, int part, int half, int galaxy, bool reset) {
                for (var first = 0; first < total; first += quantum)
                    Add(pass, first, Math.Min(quantum, total - first), part, half, galaxy,
                        reset && first == 0);
            }
            Add("BG");
            // Only DNA_SHOCKVEIL uses sheets (0..8) as its gas part count; the other DNA values
            // use one part. DNA_FRONT marches 112 steps and the rest march 89.
            var gas = dna == "DNA_SHOCKVEIL" ? sheets : 1;
            var steps = dna == "DNA_FRONT" ? 112 : 89;
            if (dna == "DNA_FRONT" || dna == "DNA_SHOCKVEIL" || dna == "DNA_SERPENT") {
                for (var part = 0; part < gas; ++part)
                    Split("KGAS", steps, part, 0, 0, part == 0);
                // With sheets 0 under shockveil no KGAS step exists, so the pack step carries the
                // reset instead.
                Add("KGAS_PACK", reset: gas == 0);
            } else Add("GAS");
            // At most the first two galaxies are planned. A non-elliptical galaxy gets KGAL chunks
            // for 4 stages × 2 halves, with reset only on stage 0 half 0, then a pack step; with
            // 20 steps and quantum 8 that is 24 KGAL steps.
            for (var part = 0; part < Math.Min(2, galaxySteps.Length); ++part) {
                if (elliptical[part]) Add("GAL", galaxy: part);
                else {
                    if (galaxySteps[part] < 1) throw new ArgumentException("Invalid galaxy steps");
                    for (var stage = 0; stage < 4; ++stage)
                        for (var half = 0; half < 2; ++half)
                            Split("KGAL", galaxySteps[part], stage, half, part,
                                stage == 0 && half == 0);
                    Add("KGAL_PACK", galaxy: part);
                }
            }
            Add("COMPOSE");
            Add("ATT");
            return result.ToArray();
        }
    }

    public sealed class SkyV8NativeFieldPlan {
        public const int Grid = 128;
        public const int Stage = 5, StageCount = 6;
        public const long Bytes = 20971520L;

        public const string AcceptedPerekrestokInput =
            "47e7adf1ed4cae6e11388ab5b34f9dca4b91bd401d19681e8d0feb5ca1043c16";
        /// <summary>
        /// Requires size 1024 or 2048 and all three flags set.
        /// </summary>
        public static bool Enabled(int size, bool requested, bool current, bool front) =>
            (size == 1024 || size == 2048) && requested && current && front;
        /// <summary>
        /// At size 1024 only Field96 can result, either chosen explicitly or picked by Auto with
        /// the accepted hash. At 2048 Field96 is refused, explicit modes pass through, and Auto
        /// picks Density128 for the accepted hash and Field128 otherwise.
        /// </summary>
        public static SkyV8VolumeMode Select(
            SkyV8VolumeMode mode, int size, bool current, bool front, string inputHash
        ) {
            if (!Enabled(size, mode != SkyV8VolumeMode.Off, current, front))
                return SkyV8VolumeMode.Off;
            if (size == 1024) return (mode == SkyV8VolumeMode.Auto &&
                    inputHash == AcceptedPerekrestokInput) ||
                    mode == SkyV8VolumeMode.Field96
                ? SkyV8VolumeMode.Field96
                : SkyV8VolumeMode.Off;
            if (mode == SkyV8VolumeMode.Field96) return SkyV8VolumeMode.Off;
            if (mode != SkyV8VolumeMode.Auto) return mode;
            return inputHash == AcceptedPerekrestokInput
                ? SkyV8VolumeMode.Density128 : SkyV8VolumeMode.Field128;
        }
        /// <summary>
        /// Null maps to Auto. Matching is case-sensitive, and any other string throws.
        /// </summary>
        public static SkyV8VolumeMode Parse(string value) => value switch {
            null => SkyV8VolumeMode.Auto,
            "auto" => SkyV8VolumeMode.Auto,
            "off" => SkyV8VolumeMode.Off,
            "field128" => SkyV8VolumeMode.Field128,
            "field96" => SkyV8VolumeMode.Field96,
            "density128" => SkyV8VolumeMode.Density128,
            _ => throw new ArgumentException($"Unknown native volume mode: {value}")
        };
        public static int GridFor(SkyV8VolumeMode mode) => mode == SkyV8VolumeMode.Field96
            ? 96 : Grid;
        public static string CacheTag(SkyV8VolumeMode mode) =>
            "native-volume96-128-9d489708-slices-v4:" + mode;
        /// <summary>
        /// Maps true to Auto and false to Off, so the tag suffix is the mode name.
        /// </summary>
        public static string CacheTag(bool enabled) => CacheTag(enabled
            ? SkyV8VolumeMode.Auto : SkyV8VolumeMode.Off);

        public struct Region {
            public int X, Y, Edge, Slice;
        }

        private readonly SkyV7NativeTilePartition regions = new SkyV7NativeTilePartition();
        private bool enabled;
        /// <summary>
        /// Both properties start at Grid, so a new instance reports Done before any Reset.
        /// </summary>
        public int Resolution { get; private set; } = Grid;
        public int Slice { get; private set; } = Grid;
        /// <summary>
        /// Reports 0 when disabled even though Slice then equals the grid.
        /// </summary>
        public int CompletedSlices => enabled ? Slice : 0;
        public bool Done => Slice == Resolution;

        /// <summary>
        /// A disabled plan sets Slice to the grid, so it is Done at once and the tile partition is
        /// not reset.
        /// </summary>
        public void Reset(bool enabled, int grid = Grid) {
            if (grid != 96 && grid != Grid)
                throw new ArgumentOutOfRangeException(nameof(grid));
            this.enabled = enabled;
            Resolution = grid;
            Slice = enabled ? 0 : grid;
            if (enabled) regions.Reset(grid);
        }
        /// <summary>
        /// Returns 0 once done instead of querying the partition.
        /// </summary>
        public int PeekEdge(int maximum) => Done ? 0 : regions.PeekEdge(maximum);
        public Region Take(int maximum) {
            if (Done) throw new InvalidOperationException("FIELD complete");
            var tile = regions.Take(maximum);
            var result = new Region {
                X = tile.X, Y = tile.Y, Edge = tile.Edge, Slice = Slice
            };
            // Once a slice's tiles are used up, this advances Slice and refills the partition for
            // the next slice. After the last slice it stops, so with grid 96 Slice reaches 96 and
            // Done becomes true.
            if (regions.Empty && ++Slice < Resolution) regions.Reset(Resolution);
            return result;
        }
    }
}
