/*
 * Turns a player's current navigation target into a checked destination, either a point in the
 * player's own sector or the first exit of a route toward another sector. Resolve first takes the
 * target sector and position from a restoration project or from the active contract's station, and
 * it rejects non-finite positions. It then compares the target sector with this world's sector.
 * Targets in other sectors go through the route query, which by default is built over a station
 * directory for the same world, manager and catalog. Any check that fails yields null, never a
 * partial result.
 */
namespace ALRALOR.Server.Network;

using System.Linq;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.Math;
using ALRALOR.Shared.Restoration;

/// <summary>Серверная интерпретация цели навигации в адрес проверенного назначения.</summary>
internal sealed class NavigationTargetResolver
{
    private readonly GameWorld _world;
    private readonly GameWorldManager? _manager;
    private readonly RestorationCatalog? _catalog;
    private readonly RuntimeRouteQuery _routes;
    private readonly bool _allowProjectTargets;

    public NavigationTargetResolver(GameWorld world, GameWorldManager? manager, RestorationCatalog? catalog,
        bool gatesAllOpen, RuntimeRouteQuery? routes = null, bool allowProjectTargets = false)
    {
        _world = world;
        _manager = manager;
        _catalog = catalog;
        _allowProjectTargets = allowProjectTargets;
        // The gatesAllOpen flag only has an effect when no route query is passed in, because it is
        // used only by the default query built here.
        _routes = routes ?? new RuntimeRouteQuery(world, manager, new RuntimeStationDirectory(world, manager, catalog), gatesAllOpen);
    }

    public NavigationTargetResolution? Resolve(GameEntity player)
    {
        if (!player.hasCurrentTarget)
        {
            return null;
        }

        int destinationSector;
        Vector2 destination;
        switch (player.currentTarget.Kind)
        {
            // A project target needs the opt-in flag, the player's own project list allowing it,
            // and a catalog entry; if any guard fails, the case does not match and the default
            // case returns null.
            case TargetKind.Project when _allowProjectTargets && player.hasRestorationProjects
                && player.restorationProjects.CanBeTarget(player.currentTarget.ProjectId)
                && _catalog != null && _catalog.TryGetByProjectId(player.currentTarget.ProjectId, out var project):
                destinationSector = project.SectorId;
                destination = project.Position;
                break;
            // A contract target counts only while it names the player's active contract; the
            // station is then looked up by id in the ECS context of the destination sector's
            // world.
            case TargetKind.Contract when player.hasActiveContract
                && player.activeContract.ContractId == player.currentTarget.ContractId:
                var address = (StationAddress)player.activeContract.Destination;
                destinationSector = address.SectorId;
                var world = FindWorld(destinationSector);
                var station = world?.Context.GetEntities(GameMatcher.StationConfig)
                    .FirstOrDefault(entity => entity.stationConfig.Id == address.StationId);
                if (station == null)
                {
                    return null;
                }
                destination = station.stationConfig.Position;
                break;
            default:
                return null;
        }
        // A NaN or infinite coordinate in either axis makes the target unusable.
        if (!IsFinite(destination))
        {
            return null;
        }
        var sourceSector = new SectorAddressResolver(_world.Context).SectorId;
        if (destinationSector == sourceSector)
        {
            return new NavigationTargetResolution(player.currentTarget, sourceSector, destination);
        }
        // Routing starts from the player's position, or from the origin when the entity has no
        // transform. A route with no first exit or no edges is treated as unreachable.
        var route = _routes.Find(player, sourceSector, player.hasTransform2D ? player.transform2D.Position : Vector2.Zero,
            destinationSector, destination);
        if (route?.FirstExit is not { } firstExit || route.Edges.Count == 0)
        {
            return null;
        }
        // Across sectors the player is steered to the first exit, together with the jump point
        // that the first edge leaves from.
        return new NavigationTargetResolution(player.currentTarget, sourceSector, firstExit,
            route.Edges[0].FromJumpPointId);
    }

    /// <summary>
    /// Returns this world when its sector matches; otherwise returns the manager's world for that
    /// sector, or null when there is no manager or no match.
    /// </summary>
    private GameWorld? FindWorld(int sectorId)
    {
        if (new SectorAddressResolver(_world.Context).SectorId == sectorId)
        {
            return _world;
        }
        return _manager is not null && _manager.Worlds.TryGetValue(sectorId, out var world) ? world : null;
    }

    private static bool IsFinite(Vector2 point) =>
        !float.IsNaN(point.X) && !float.IsInfinity(point.X) && !float.IsNaN(point.Y) && !float.IsInfinity(point.Y);
}
