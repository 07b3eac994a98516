/*
 * Splits a contract card's destination name into a station part and a sector part for display.
 * Resolve picks the destination sector id from the session, using the active contract for an
 * active row and otherwise the matching available contract. It then asks two directories for that
 * sector's name. Split strips the first candidate name that appears as a "sector · " prefix.
 */
using ALRALOR.Network.Contract;
using ALRALOR.Network.Session;
using ALRALOR.Network.Station;
using ALRALOR.Network.World;
using ALRALOR.Shared.Proto;

namespace ALRALOR.UI.Station
{
    public readonly struct StationFirstDestination
    {
        public readonly string Station;
        public readonly string Sector;

        public StationFirstDestination(string station, string sector)
        {
            Station = station;
            Sector = sector;
        }

        public bool HasSector => !string.IsNullOrEmpty(Sector);

        /// <summary>
        /// Empty when there is no sector, so it can be appended to the station name
        /// unconditionally.
        /// </summary>
        public string SectorSuffix => HasSector ? StationCardDestination.Separator + Sector : string.Empty;
    }

    public static class StationCardDestination
    {
        internal const string Separator = " · ";

        public static StationFirstDestination Resolve(PlayerSessionStore session, RenderSnapshotStore render, ContractCardRow row)
        {
            // The id is -1 when there is no session or no contract matches, and the name lookups
            // receive that value as is.
            int sectorId = DestinationSectorId(session, row);
            // Candidates are tried in order: world directory, then jump gates, then the literal
            // text, which matches only if the name itself begins with it.
            return Split(row.DestinationName,
                StationAddressDirectory.ResolveSectorName(session?.WorldDirectory, sectorId),
                StationAddressDirectory.ResolveSectorName(render?.PeekJumpGates(), sectorId),
                "another sector");
        }

        public static StationFirstDestination Split(string displayName, params string[] sectorNames)
        {
            string name = displayName ?? string.Empty;
            foreach (string sector in sectorNames)
            {
                if (string.IsNullOrEmpty(sector))
                {
                    continue;
                }
                string prefix = sector + Separator;
                // Example: "Vega · Port" with sector "Vega" yields station "Port". The strict
                // length check leaves a name equal to the bare prefix unsplit.
                if (name.Length > prefix.Length
                    && name.StartsWith(prefix, System.StringComparison.Ordinal))
                {
                    return new StationFirstDestination(name.Substring(prefix.Length), sector);
                }
            }
            // No candidate matched, so the whole name is the station and the sector is empty.
            return new StationFirstDestination(name, string.Empty);
        }

        private static int DestinationSectorId(PlayerSessionStore session, ContractCardRow row)
        {
            if (session == null)
            {
                return -1;
            }
            // An active row is resolved from the session's active contract instead of the
            // available list.
            if (row.IsActive)
            {
                return session.ActiveContract == null
                    ? -1 : (int)session.ActiveContract.DestinationSectorId;
            }
            foreach (ContractCardProto card in session.AvailableContracts)
            {
                if (card.ContractId == row.ContractId)
                {
                    return (int)card.DestinationSectorId;
                }
            }
            return -1;
        }
    }
}
