/*
 * Loads the F2 station service catalogue and builds the context it is validated against.
 * LoadFromFile reads the raw bytes straight from disk and lets F2StationServiceCatalog.Load check
 * them against the expected SHA-256 hash. Context gathers station addresses and sector IDs from
 * the loaded sectors, along with the starter presets, their resolved loadouts and an
 * exact-revision profile lookup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.PowerThermal.Flight;

namespace ALRALOR.Server.Config;

internal static class F2StationServiceCatalogLoader
{
    public const string FileName = "station-services.json";

    public static string DefaultPath(WorldContentRoot? root = null)
        => (root ?? WorldContentRoot.FromEnvironment()).Resolve("f2-services/station-services.json");

    public static F2StationServiceCatalog LoadFromFile(string path, string expectedSha256,
        F2ProfileUse use, F2StationServiceCatalogContext context)
    {
        if (!File.Exists(path)) throw new F2FlightRefusalException("INVALID_SERVICE_CATALOG",
            "каталог услуг не найден: " + path);
        return F2StationServiceCatalog.Load(File.ReadAllBytes(path), expectedSha256, use, context);
    }

    /// <summary>Build the catalog context from already-loaded server-owned sectors.</summary>
    public static F2StationServiceCatalogContext Context(IEnumerable<LocationConfig> sectors,
        F2ShipProfileCatalog profiles, F2ProfileUse use)
    {
        ArgumentNullException.ThrowIfNull(sectors);
        ArgumentNullException.ThrowIfNull(profiles);
        // Locations without a sector section are dropped here, so the station and sector-ID
        // queries below never dereference a null sector.
        var locations = sectors.Where(s => s.Sector is not null).ToArray();
        var stations = locations.SelectMany(s => s.Sector.Stations.Select(x =>
            new StationAddress(s.Sector.SectorId, x.Id)));
        var starters = ALRALOR.Shared.Ships.FixedShipPresets.CreateStarter("catalog")
            ?? throw new F2FlightRefusalException("INVALID_SERVICE_CATALOG",
            "реестр стартовых пресетов не загружен");
        // Materialised once, so the hull IDs and the loadouts are taken from the same ship list.
        var catalogShips = starters.ToArray();
        var loadouts = catalogShips.Select(ship => profiles.Resolve(ship.PresetId, ship.PresetRevision,
            ship.HullId, use)).ToArray();
        return new F2StationServiceCatalogContext(stations,
            catalogShips.Select(ship => ship.HullId), loadouts,
            (id, revision) => profiles.ResolveExact(id, revision, F2ProfileUse.Persistence),
            locations.Select(s => s.Sector.SectorId));
    }
}
