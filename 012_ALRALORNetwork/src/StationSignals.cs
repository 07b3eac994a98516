/*
 * Station comms and voice signal enums, each with explicit numbering starting at zero.
 */
namespace ALRALOR.Network
{
    public enum StationCommsSignal
    {
        Prewarm = 0,
        Approach = 1,
        Leave = 2,
    }

    public enum StationVoiceSignal
    {
        CommsZoneEntered = 0,
        CommsZoneLeft = 1,
        DockReady = 2,
    }
}
