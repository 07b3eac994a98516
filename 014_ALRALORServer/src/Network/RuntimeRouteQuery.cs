/*
 * Computes travel distance and the gate path between positions that may lie in different sectors,
 * searching outward breadth-first across jump point links. FindStationRoute and FindExitHint look
 * up station positions in the directory snapshot and hand off to Find; FindExitHint reduces the
 * route to the first gate to take and the distance left after reaching it. Without a world manager
 * only the single world's own sector resolves, and Find returns null for any cross-sector request.
 */
namespace ALRALOR.Server.Network;

using Entitas;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.ECS.Serialization;
using ALRALOR.Shared.Math;
using ALRALOR.Shared.Physics;

internal sealed class RuntimeRouteQuery
{
    private readonly GameWorld _singleWorld;
    private readonly GameWorldManager _worlds;
    private readonly RuntimeStationDirectory _stations;
    /// <summary>
    /// Passed to GateRouteGuard.IsRouteOpen for every gate examined.
    /// </summary>
    private readonly bool _gatesAllOpen;

    public RuntimeRouteQuery(
        GameWorld singleWorld,
        GameWorldManager worlds,
        RuntimeStationDirectory stations,
        bool gatesAllOpen)
    {
        _singleWorld = singleWorld;
        _worlds = worlds;
        _stations = stations;
        _gatesAllOpen = gatesAllOpen;
    }

    public RuntimeRoute FindStationRoute(
        GameEntity player,
        StationAddress origin,
        StationAddress destination)
    {
        // Identical addresses give no route at all rather than a zero-length one.
        if (origin == destination)
        {
            return null;
        }

        var entries = _stations.CaptureStations();
        // Stations awaiting restoration count as absent; SingleOrDefault throws if two usable
        // entries share an address.
        var originEntry = entries.SingleOrDefault(
            entry => entry.Address == origin && !entry.IsRestorationPending);
        var destinationEntry = entries.SingleOrDefault(
            entry => entry.Address == destination && !entry.IsRestorationPending);
        return originEntry is null || destinationEntry is null ? null
            : Find(
                player,
                origin.SectorId,
                originEntry.Position,
                destination.SectorId,
                destinationEntry.Position);
    }

    public RuntimeRoute Find(
        GameEntity player,
        int originSector,
        Vector2 origin,
        int destinationSector,
        Vector2 destination)
    {
        if (!Finite(origin) || !Finite(destination)
            || FindWorld(originSector) is null
            || FindWorld(destinationSector) is null)
        {
            return null;
        }

        // A same-sector route is a straight line with no exit gate and no edges, and it needs no
        // ship config.
        if (originSector == destinationSector)
        {
            return new RuntimeRoute(
                Distance(origin, destination),
                null,
                Array.Empty<GalaxyEdge>());
        }

        if (_worlds is null || !player.hasShipConfig)
        {
            return null;
        }

        // The ship's collision radius must be finite and positive; it is tested against each
        // gate's aperture below.
        float collisionRadius = player.shipConfig.Config.Geometry.CollisionRadius_m;
        if (!float.IsFinite(collisionRadius) || collisionRadius <= 0f)
        {
            return null;
        }

        // Sectors are marked when first enqueued and never revisited, so the route returned has
        // the fewest gate hops, not necessarily the shortest distance.
        var seen = new HashSet<int> { originSector };
        var queue = new Queue<(
            int Sector,
            Vector2 Arrival,
            double Distance,
            Vector2? FirstExit,
            GalaxyEdge[] Edges)>();
        queue.Enqueue((originSector, origin, 0, null, Array.Empty<GalaxyEdge>()));
        while (queue.TryDequeue(out var state))
        {
            if (FindWorld(state.Sector) is not { } world)
            {
                continue;
            }

            // Jump point ids that appear more than once in a sector are skipped entirely; the rest
            // are ordered by id, so ties between equal-hop routes resolve the same way each time.
            var gates = world.Context
                .GetEntities(GameMatcher.JumpPoint)
                .GroupBy(entity => entity.jumpPoint.JumpPointId)
                .Where(group => group.Count() == 1)
                .Select(group => group.Single())
                .Where(entity => entity.hasJumpPoint)
                .OrderBy(entity => entity.jumpPoint.JumpPointId);
            foreach (var gateEntity in gates)
            {
                var gate = gateEntity.jumpPoint;
                // Skips gates with a non-finite position, an undefined caliber, or a gap too
                // narrow for the ship's radius.
                if (!Finite(gate.Position)
                    || !Enum.IsDefined(typeof(GateCaliber), gate.Caliber)
                    || !GateTransitPredicate.FitsAperture(
                        0f,
                        collisionRadius,
                        GateGeometry.GapWidth_m(gate.Caliber)))
                {
                    continue;
                }

                if (!GateRouteGuard.IsRouteOpen(
                        gate, _gatesAllOpen, _worlds.Router, state.Sector, out var edge)
                    || seen.Contains(edge.ToSectorId))
                {
                    continue;
                }

                var destinationWorld = FindWorld(edge.ToSectorId);
                // The linked gate must exist exactly once in the target sector with a finite
                // position, or the edge is unusable.
                GameEntity[] pairList = destinationWorld?
                    .Context.GetEntities(GameMatcher.JumpPoint)
                    .Where(entity => entity.jumpPoint.JumpPointId == edge.ToJumpPointId)
                    .ToArray();
                if (pairList?.Length != 1 || !Finite(pairList[0].jumpPoint.Position))
                {
                    continue;
                }

                var arrival = pairList[0].jumpPoint.Position;
                // The jump itself adds no distance. Example: arriving at (0,0) and leaving by a
                // gate at (30,40) adds 50 m, and the next leg is measured from the paired gate's
                // position.
                var distance = state.Distance + Distance(state.Arrival, gate.Position);
                var firstExit = state.FirstExit ?? gate.Position;
                var edges = state.Edges.Append(edge).ToArray();
                // The destination is tested as each edge is discovered, before queueing, so the
                // search stops at the first hop that reaches it.
                if (edge.ToSectorId == destinationSector)
                {
                    return new RuntimeRoute(
                        distance + Distance(arrival, destination), firstExit, edges);
                }

                _ = seen.Add(edge.ToSectorId);
                queue.Enqueue((edge.ToSectorId, arrival, distance, firstExit, edges));
            }
        }

        return null;
    }

    public ContractRouteHint? FindExitHint(
        GameEntity player,
        int playerSector,
        StationAddress destination)
    {
        if (destination.SectorId == playerSector)
        {
            return null;
        }

        var destinationEntry = _stations.CaptureStations().SingleOrDefault(
            entry => entry.Address == destination && !entry.IsRestorationPending);
        if (destinationEntry is null)
        {
            return null;
        }

        // A missing or non-finite player position falls back to the origin.
        var playerPosition = player.hasTransform2D
            && Finite(player.transform2D.Position)
                ? player.transform2D.Position
                : Vector2.Zero;
        var route = Find(
            player, playerSector, playerPosition, destination.SectorId, destinationEntry.Position);
        if (route?.FirstExit is not { } firstExit || route.Edges.Count == 0)
        {
            return null;
        }

        // Distance left after the first exit, clamped at zero. Example: a 500 m route with a 120 m
        // first leg gives 380.
        var distance = route.DistanceMeters - Distance(playerPosition, firstExit);
        return new ContractRouteHint(
            route.Edges[0].FromJumpPointId,
            (float)Math.Max(0, distance));
    }

    private GameWorld FindWorld(int sector)
    {
        if (_worlds is null)
        {
            return _singleWorld.LocationConfig.Sector?.SectorId == sector
                ? _singleWorld : null;
        }

        return _worlds.Worlds.TryGetValue(sector, out var world) ? world : null;
    }

    private static bool Finite(Vector2 point)
        => float.IsFinite(point.X) && float.IsFinite(point.Y);

    /// <summary>
    /// Computed in double so large coordinate differences keep precision before the square root.
    /// </summary>
    private static double Distance(Vector2 from, Vector2 to)
    {
        double dx = (double)to.X - from.X;
        double dy = (double)to.Y - from.Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }
}
