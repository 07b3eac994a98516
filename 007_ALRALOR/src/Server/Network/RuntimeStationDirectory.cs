/*
 * Reads station entities from the sector worlds and turns them into directory entries and a
 * per-player world directory snapshot. With a world manager it walks every managed world in
 * sector-key order; otherwise it reads only the single world given. CaptureStations builds the
 * sorted station list, and CreateSnapshot filters and serializes that list next to per-sector
 * identities. The restoration project ids bound to stations are read from the catalog once, at
 * construction. Each snapshot reveals a bound id only to a player who holds that project.
 */
namespace ALRALOR.Server.Network;

using System;
using System.Collections.Generic;
using System.Linq;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.Network;
using ALRALOR.Shared.Personal;
using ALRALOR.Shared.Proto;
using ALRALOR.Shared.Restoration;

/// <summary>Сервер ECS владеет active-станциями; клиентские каталоги могут содержать вне-AOI и pending тела.</summary>
public sealed class RuntimeStationDirectory
{
    private readonly GameWorld _singleWorld;
    private readonly GameWorldManager? _worlds;
    private readonly IReadOnlyDictionary<StationAddress, string> _projectBindings;

    public RuntimeStationDirectory(GameWorld singleWorld, GameWorldManager? worlds, RestorationCatalog? catalog = null)
    {
        _singleWorld = singleWorld ?? throw new ArgumentNullException(nameof(singleWorld));
        _worlds = worlds;
        // Only the catalog's station entries are kept, keyed by sector and local id; without a
        // catalog every station gets an empty project id. ToDictionary throws if two entries share
        // an address.
        _projectBindings = catalog is null ? new Dictionary<StationAddress, string>()
            : catalog.All.Where(entry => entry.WorldObjectKey.Kind == WorldObjectKind.Station)
                .ToDictionary(entry => new StationAddress(entry.WorldObjectKey.SectorId, entry.WorldObjectKey.LocalId), entry => entry.LogicalObjectId);
    }

    public IReadOnlyList<RuntimeStationEntry> CaptureStations()
    {
        List<RuntimeStationEntry> stations = [];
        foreach (var world in Worlds())
        {
            // A world whose location has no sector is treated as sector 0.
            var sectorId = world.LocationConfig.Sector?.SectorId ?? 0;
            foreach (var station in world.Context.GetEntities(GameMatcher.StationConfig))
            {
                var config = station.stationConfig;
                // Stations with a non-positive id, or in a negative sector, cannot form an address
                // and are skipped.
                if (config.Id <= 0 || sectorId < 0)
                {
                    continue;
                }
                var address = new StationAddress(sectorId, config.Id);
                // Cargo ids and names are copied, so the entry shares no collection with the live
                // component.
                stations.Add(new RuntimeStationEntry(address, config.Position,
                    config.IsRestorationPending, config.ProducedCargoIds.ToArray(),
                    new Dictionary<string, string>(config.NameByLocale),
                    _projectBindings.TryGetValue(address, out var project) ? project : string.Empty));
            }
        }
        // An address reported more than once is dropped entirely, not kept once. For example, if
        // two worlds both report sector 0 station 5, neither entry appears. The rest are ordered
        // by sector, then by station id.
        return stations.GroupBy(entry => entry.Address).Where(group => group.Count() == 1).Select(group => group.Single())
            .OrderBy(entry => entry.Address.SectorId).ThenBy(entry => entry.Address.StationId).ToArray();
    }

    public WorldDirectoryProto CreateSnapshot(GameEntity player)
    {
        var snapshot = new WorldDirectoryProto();
        // Holds the project ids the player has; ordinal comparison means ids must match exactly.
        var visibleProjects = player.hasRestorationProjects
            ? new HashSet<string>(player.restorationProjects.Projects.Select(entry => entry.LogicalObjectId), StringComparer.Ordinal)
            : new HashSet<string>(StringComparer.Ordinal);
        foreach (var world in Worlds())
        {
            var sectorId = world.LocationConfig.Sector?.SectorId ?? 0;
            if (sectorId < 0)
            {
                continue;
            }
            var sector = new WorldSectorIdentityProto { SectorId = checked((uint)sectorId) };
            // Sector names come from the manager's manifest, with the native name included.
            // Without a manager or a manifest entry, the location's sector name is used as the
            // Russian name.
            var manifest = _worlds?.Manifest.Sectors.FirstOrDefault(entry => entry.SectorId == sectorId);
            if (manifest is not null)
            {
                sector.NameByLocale.Add(NativeNameMap.CopyWithNative(manifest.NameByLocale, manifest.NativeLocale));
            }
            else if (!string.IsNullOrEmpty(world.LocationConfig.Sector?.Name))
            {
                sector.NameByLocale["ru"] = world.LocationConfig.Sector.Name!;
            }
            snapshot.Sectors.Add(sector);
        }

        // Stations still pending restoration are left out of the snapshot.
        foreach (var station in CaptureStations().Where(entry => !entry.IsRestorationPending))
        {
            // The bound project id is sent only when the player holds that project; otherwise the
            // field is empty.
            var proto = new WorldStationIdentityProto
            {
                SectorId = checked((uint)station.Address.SectorId),
                StationId = checked((uint)station.Address.StationId),
                LogicalObjectId = visibleProjects.Contains(station.LogicalObjectId) ? station.LogicalObjectId : string.Empty
            };
            // Services for every station come from the single world's service catalog, whichever
            // sector the station is in. With no adapter or no catalog the field stays unset.
            var services = _singleWorld.F2Adapter?.ServiceCatalog;
            if (services != null)
            {
                proto.Services = F2ServiceWire.StationServices(services, station.Address);
            }
            foreach (var name in station.NameByLocale)
            {
                proto.NameByLocale[name.Key] = name.Value;
            }
            snapshot.Stations.Add(proto);
        }
        return snapshot;
    }

    /// <summary>
    /// Manager worlds are ordered by key, so captures and snapshots list sectors in a stable order.
    /// </summary>
    private IEnumerable<GameWorld> Worlds() => _worlds is null
        ? [_singleWorld]
        : _worlds.Worlds.OrderBy(pair => pair.Key).Select(pair => pair.Value);
}
