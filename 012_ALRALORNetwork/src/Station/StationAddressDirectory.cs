/*
 * Turns a station address (sector id plus station id) into a human-readable label. With a world
 * directory, it looks up sector and station entries and picks each name from a locale map. If more
 * than one entry matches an address or sector, it gives an empty name rather than choosing one.
 * Without a directory, it falls back to snapshot data: stations in the current sector are named
 * from the station list, stations elsewhere get the sector name from a jump-gate destination and a
 * "station #id" label.
 */
namespace ALRALOR.Network.Station
{
    using System.Collections.Generic;
    using ALRALOR.Network.Contract;
    using ALRALOR.Network.World;
    using ALRALOR.Shared.ECS.Components;
    using ALRALOR.Shared.Proto;

    public static class StationAddressDirectory
    {
        public const string UnknownSectorLabel = "another sector";

        private const string Separator = " · ";

        public static string ResolveDisplayName(
            WorldDirectoryProto directory,
            IEnumerable<StationSnapshot> stations,
            IEnumerable<JumpGateSnapshot> gates,
            int currentSectorId,
            StationAddress address)
        {
            // Station id 0 or below, or a negative sector, yields an empty label instead of any
            // placeholder text.
            if (address.StationId <= 0 || address.SectorId < 0)
            {
                return string.Empty;
            }

            if (directory == null)
            {
                // Without a directory, the snapshot overload below decides the label, so no locale
                // map is consulted.
                return ResolveDisplayName(stations, gates, currentSectorId, address);
            }

            var duplicate = false;
            WorldStationIdentityProto station = null;
            // Scans the whole list rather than stopping at the first hit, so a second entry with
            // the same pair is detected.
            foreach (var item in directory.Stations)
            {
                if ((int)item.SectorId != address.SectorId || (int)item.StationId != address.StationId) continue;
                if (station != null) duplicate = true;
                station = item;
            }

            var sector = ResolveSectorName(directory, address.SectorId);
            if (string.IsNullOrEmpty(sector)) sector = UnknownSectorLabel;
            // A duplicate or missing station falls through to "Unknown station"; for example, an
            // unlisted station 12 in an unlisted sector 3 gives "another sector · Unknown
            // station".
            var name = duplicate || station == null ? string.Empty : NativeName(station.NameByLocale);
            return sector + Separator + (string.IsNullOrEmpty(name) ? "Unknown station" : name);
        }

        public static string ResolveSectorName(WorldDirectoryProto directory, int sectorId)
        {
            if (directory == null || sectorId < 0)
            {
                return string.Empty;
            }

            WorldSectorIdentityProto sector = null;
            foreach (var item in directory.Sectors)
            {
                if ((int)item.SectorId != sectorId) continue;
                // A second entry for the same sector id makes the sector ambiguous; the caller
                // then shows UnknownSectorLabel.
                if (sector != null) return string.Empty;
                sector = item;
            }

            return sector == null ? string.Empty : NativeName(sector.NameByLocale);
        }

        public static string ResolveProjectStationName(
            WorldDirectoryProto directory,
            string logicalObjectId,
            int sectorId)
        {
            if (directory == null || string.IsNullOrEmpty(logicalObjectId) || sectorId < 0)
            {
                return string.Empty;
            }

            WorldStationIdentityProto station = null;
            foreach (var item in directory.Stations)
            {
                if (item.LogicalObjectId != logicalObjectId || (int)item.SectorId != sectorId) continue;
                // Entries whose id is 0 or cannot fit an int address are skipped, so they can
                // never be the single match.
                if (item.StationId == 0 || item.StationId > int.MaxValue) continue;
                if (station != null) return string.Empty;
                station = item;
            }

            if (station == null) return string.Empty;
            // The second pass counts every entry sharing the found (sector, station) pair,
            // whatever its logical id; any other holder of that pair makes the name ambiguous and
            // empty.
            var matches = 0;
            foreach (var item in directory.Stations)
            {
                if (item.SectorId == station.SectorId && item.StationId == station.StationId) matches++;
            }

            return matches == 1 ? NativeName(station.NameByLocale) : string.Empty;
        }

        private static string NativeName(IDictionary<string, string> names)
        {
            // The order is "ru", then "native", then "en". Empty "ru" or "native" values fall
            // through, but an "en" value is returned even when empty.
            if (names.TryGetValue("ru", out var native) && !string.IsNullOrEmpty(native)) return native;
            if (names.TryGetValue("native", out native) && !string.IsNullOrEmpty(native)) return native;
            return names.TryGetValue("en", out var fallback) ? fallback : string.Empty;
        }

        public static StationAddress PlayerAddress(int currentSectorId, uint dockedStationId)
        {
            // A docked id above int.MaxValue wraps to a negative station id, which both
            // ResolveDisplayName overloads turn into an empty label.
            return new StationAddress(currentSectorId, (int)dockedStationId);
        }

        public static string ResolveSectorName(IEnumerable<JumpGateSnapshot> gates, int sectorId)
        {
            // Unlike the directory overload, sector 0 counts as no sector here. The first gate
            // whose destination matches and has a non-empty name wins.
            if (sectorId <= 0 || gates == null)
            {
                return string.Empty;
            }

            foreach (var gate in gates)
            {
                if (gate.DestinationSectorId == sectorId && !string.IsNullOrEmpty(gate.DestinationName))
                {
                    return gate.DestinationName;
                }
            }

            return string.Empty;
        }

        public static string ResolveDisplayName(
            IEnumerable<StationSnapshot> stations,
            IEnumerable<JumpGateSnapshot> gates,
            int currentSectorId,
            StationAddress address)
        {
            if (!address.HasStation)
            {
                return string.Empty;
            }

            if (address.StationId < 0)
            {
                return string.Empty;
            }

            // In the current sector the snapshot name is used alone, with no sector prefix; an
            // unknown id gives an empty string.
            if (address.SectorId == currentSectorId)
            {
                return StationDirectory.ResolveName(stations, (uint)address.StationId);
            }

            var sector = ResolveSectorName(gates, address.SectorId);
            if (string.IsNullOrEmpty(sector))
            {
                sector = UnknownSectorLabel;
            }

            // For example, sector 4 reached by a gate named "Outer Belt" with station 7 gives
            // "Outer Belt · station #7".
            return sector + Separator + StationLabel(address.StationId);
        }

        private static string StationLabel(int stationId)
        {
            return "station #" + stationId.ToString();
        }
    }
}
