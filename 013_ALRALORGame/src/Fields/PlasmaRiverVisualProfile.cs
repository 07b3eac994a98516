/*
 * Fixes mesh segment counts for a full or reduced quality level, along with shared halo and strand
 * constants and a mode-to-transport-factor mapping.
 */
namespace ALRALOR.Game.Fields
{
    /// <summary>Explicit R9 mesh/material configuration; Unity forwards supplied values only.</summary>
    public readonly struct PlasmaRiverVisualProfile
    {
        public const string Revision = "0.4.0";
        public const string HaloRevision = "0.5.1";
        public const float HaloStrength = 0.90f;
        public const int HaloFullCells = 128;
        public const int HaloLowCells = 64;
        public const int ArcStrands = 5;
        public const int CrossSegments = 6;

        public readonly int ArcSegments;
        public readonly int BodySegments;
        public readonly int BodyCrossSegments;
        public readonly int FilamentSegments;

        /// <summary>
        /// Only these two mode strings give 10; any other string, including null, gives 1, so the
        /// result always matches a factor TransportPhase accepts.
        /// </summary>
        public static float TransportFactorFor(string mode)
        {
            return mode == "fire-v05" || mode == "ring-config" ? 10f : 1f;
        }

        public PlasmaRiverVisualProfile(bool full)
        {
            // Full quality reuses HaloLowCells (64) for arc segments, and every reduced count is
            // half its full value.
            ArcSegments = full ? HaloLowCells : 32;
            BodySegments = full ? 512 : 256;
            BodyCrossSegments = full ? 48 : 24;
            FilamentSegments = full ? 768 : 384;
        }
    }
}
