/*
 * Tracks what one startup packet may still record: a fixed stage, a row end used by stage 1, and a
 * count of recorded portions. Phase maps the active, authorized and GPU-pending flags to Stock,
 * Record, Drain or RestartStock, in that order of precedence.
 */
namespace ALRALOR.Game.SkyV7 {
    internal struct SkyV7StartupPacket {
        internal const int VolumeLayers = 16, FaintDraws = 32, MaximumCommandBytes = 128 * 1024;
        internal readonly int Stage;
        readonly int rowEnd;
        public int Portions { get; private set; }

        internal SkyV7StartupPacket(int stage, int tile, int tilesPerRow) {
            Stage = stage;
            // rowEnd is the first tile index past the tile's row. For example, tile 10 with 4 per
            // row gives (2 + 1) × 4 = 12.
            rowEnd = (tile / tilesPerRow + 1) * tilesPerRow;
            Portions = 0;
        }

        internal static SkyV7StartupPhase Phase(bool active, bool authorized, bool gpuPending) {
            return !active ? SkyV7StartupPhase.Stock : authorized ? SkyV7StartupPhase.Record
                : gpuPending ? SkyV7StartupPhase.Drain : SkyV7StartupPhase.RestartStock;
        }

        internal bool CanRecord(int stage, int tile) {
            switch (Stage) {
                case 1: return stage == 1 && tile < rowEnd;
                // A stage-2 packet records one stage-2 portion, then stage-3 portions while
                // Portions ≤ 32. That allows 33 in total, one more than a stage-3 packet.
                case 2: return (Portions == 0 ? stage == 2 : stage == 3) && Portions <= FaintDraws;
                case 3: return stage == 3 && Portions < FaintDraws;
                case 4: return stage == 4 && Portions == 0;
                default: return stage == Stage && Portions < VolumeLayers;
            }
        }

        internal void Recorded() { Portions++; }
    }
}
