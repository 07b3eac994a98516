/*
 * Eight station section keys numbered zero to seven; Fleet, zero, is the default.
 */
namespace ALRALOR.UI.Station
{
    public enum StationSectionKey
    {
        Fleet,
        Storage,
        Exchange,
        Contracts,
        Projects,
        Production,
        FuelCharge,
        Repair
    }
}
