/*
 * Declares an enum of eight keys, valued zero through seven in listed order.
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
