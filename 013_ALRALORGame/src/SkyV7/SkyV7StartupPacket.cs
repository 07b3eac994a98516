/*
 * Tracks which recordings one startup packet may take. The packet is bound to the stage it opened
 * with and counts recorded portions, and for stage 1 it allows only tiles below the end of the
 * opening tile's row. Phase maps the active, authorized and GPU-pending flags to a startup phase.
 * Being a struct, Recorded must be called on the stored value, not a copy.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace ALRALOR.Game.SkyV7 {
    internal struct SkyV7StartupPacket {
        internal const int VolumeLayers = 16, FaintDraws = 32;
        internal const int MaximumCommandBytes = 131072;
        internal readonly int Stage;
        readonly int rowEnd;
        public int Portions { get; private set; }
        internal SkyV7StartupPacket(int stage,int tile,int tilesPerRow) {
            // Example: tile 5 with 4 tiles per row gives rowEnd 8, so only stage-1 tiles below 8
            // are allowed.
            Stage = stage; rowEnd = (tile/tilesPerRow+1)*tilesPerRow; Portions = 0;
        }
        internal static SkyV7StartupPhase Phase(bool active,bool authorized,bool gpuPending) =>
            !active ? SkyV7StartupPhase.Stock : authorized ? SkyV7StartupPhase.Record :
            gpuPending ? SkyV7StartupPhase.Drain : SkyV7StartupPhase.RestartStock;
        internal bool CanRecord(int stage,int tile) {
            bool result;
            switch (Stage) {
            case 1: result = stage == 1 && tile < rowEnd; break;
            // Stage 2 opens with one stage-2 portion, then takes stage-3 portions, 33 in total.
            case 2: result = (Portions == 0 ? stage == 2 : stage == 3) && Portions < FaintDraws + 1; break;
            case 3: result = stage == 3 && Portions < FaintDraws; break;
            case 4: result = stage == 4 && Portions == 0; break;
            // Stages other than 1 to 4 accept up to 16 portions of their own stage.
            default: result = stage == Stage && Portions < VolumeLayers; break;
            }
            return result;
        }
        internal void Recorded() => ++Portions;
    }
}
