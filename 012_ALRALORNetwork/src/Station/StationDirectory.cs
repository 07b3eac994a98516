namespace ALRALOR.Network.Station
{
    using System.Collections.Generic;
    using ALRALOR.Network.World;

    // Known docking targets enumerated over the current sector only;
    // stations in other sectors are reachable only through their jump gates.
    public static class StationDirectory
    {
        /// <summary>
        /// Zero is treated as "no station" and returns empty. A snapshot with a null name also
        /// gives empty, never null.
        /// </summary>
        public static string ResolveName(IEnumerable<StationSnapshot> stations, uint id)
        {
            if (id == 0 || stations == null)
            {
                return string.Empty;
            }

            foreach (var station in stations)
            {
                if (station.Id == id)
                {
                    return station.Name ?? string.Empty;
                }
            }

            return string.Empty;
        }
    }
}
