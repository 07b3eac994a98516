/*
 * Lets gate logic ask whether a sector's full sky is ready or has failed, and admit or revoke
 * plain sky for each gate episode.
 */
using ALRALOR.Network.World;

namespace ALRALOR.Game
{
    public interface IGatePlainSkySource
    {
        bool PlainSkyExitApplies { get; }
        bool IsFullSkyReady(int sectorId);
        bool IsPlainSkyAdmitted(GatePreparationState episode);
        bool IsSkyBuildFailed(int sectorId);
        void AdmitPlainSky(GatePreparationState episode);
        void RevokePlainSky(GatePreparationState episode);
    }
}
