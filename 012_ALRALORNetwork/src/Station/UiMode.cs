/*
 * Two modes, flight and station, with flight as zero.
 */
namespace ALRALOR.Network.Station
{
    public enum UiMode
    {
        Flight = 0,
        Station = 1,
    }
}
