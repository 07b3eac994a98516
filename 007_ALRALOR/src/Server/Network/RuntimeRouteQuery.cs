/*
 * Computes a travel route between two points or stations, possibly in different sectors, by a
 * breadth-first search over jump-point links, without moving anything. FindStationRoute and
 * FindExitHint look up station positions in the station directory and then call Find. Find walks
 * sectors in fewest-jump order and adds up straight-line legs. FindExitHint reduces the result to
 * the first jump point and the distance left after it.
 */
using Entitas;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.ECS.Serialization;
using ALRALOR.Shared.Math;
using ALRALOR.Shared.Physics;

namespace ALRALOR.Server.Network;

/// <summary>Immutable exact route computed from one runtime transport snapshot.</summary>
internal sealed record RuntimeRoute(double DistanceMeters,Vector2? FirstExit,
    IReadOnlyList<GalaxyEdge> Edges);

/// <summary>Computes a transition-safe route without executing it.</summary>
internal sealed class RuntimeRouteQuery
{
    /// <summary>
    /// Used as the only world when no world manager is given, and only if its configured sector id
    /// matches the requested sector.
    /// </summary>
    private readonly GameWorld _singleWorld;
    private readonly GameWorldManager? _worlds;
    private readonly RuntimeStationDirectory _stations;
    private readonly bool _gatesAllOpen;
    public RuntimeRouteQuery(GameWorld singleWorld,GameWorldManager? worlds,RuntimeStationDirectory stations,bool gatesAllOpen=false)
    {
        _singleWorld=singleWorld; _worlds=worlds; _stations=stations; _gatesAllOpen=gatesAllOpen;
    }

    public RuntimeRoute? FindStationRoute(GameEntity player,StationAddress origin,StationAddress destination)
    {
        // The same address gives no route rather than a zero-length one; entries awaiting
        // restoration count as absent, and SingleOrDefault throws if two such entries share an
        // address.
        if(origin==destination) return null;
        var entries=_stations.CaptureStations();
        var originEntry=entries.SingleOrDefault(entry=>entry.Address==origin && !entry.IsRestorationPending);
        var destinationEntry=entries.SingleOrDefault(entry=>entry.Address==destination && !entry.IsRestorationPending);
        return originEntry!=null && destinationEntry!=null
            ? Find(player,origin.SectorId,originEntry.Position,destination.SectorId,destinationEntry.Position)
            : null;
    }

    public RuntimeRoute? Find(GameEntity player,int originSector,Vector2 origin,int destinationSector,Vector2 destination)
    {
        if(!Finite(origin)||!Finite(destination)||FindWorld(originSector)==null||FindWorld(destinationSector)==null)return null;
        // Within one sector the route is a straight line: (0,0) to (3,4) gives 5 m, with no exit
        // and no edges.
        if(originSector==destinationSector)
            return new(Distance(origin,destination),null,Array.Empty<GalaxyEdge>());
        // Crossing sectors needs the world manager's router, and the ship's collision radius for
        // the aperture checks.
        if(_worlds==null||!player.hasShipConfig)return null;
        var radius=player.shipConfig.Config.Geometry.CollisionRadius_m;
        if(!float.IsFinite(radius)||radius<=0f)return null;
        // A sector is marked visited when it is enqueued, so it is entered once, through the first
        // edge that reaches it.
        var visited=new HashSet<int>{originSector};
        var queue=new Queue<(int Sector,Vector2 Position,double Distance,Vector2? FirstExit,GalaxyEdge[] Edges)>();
        queue.Enqueue((originSector,origin,0,null,Array.Empty<GalaxyEdge>()));
        while(queue.TryDequeue(out var item))
        {
            var source=FindWorld(item.Sector); if(source==null)continue;
            // Jump point ids shared by several entities are ignored; ordering by id makes the
            // search, and so the chosen route, deterministic.
            foreach(var entity in source.Context.GetEntities(GameMatcher.JumpPoint).GroupBy(entity=>entity.jumpPoint.JumpPointId)
                .Where(group=>group.Count()==1).Select(group=>group.Single()).OrderBy(entity=>entity.jumpPoint.JumpPointId))
            {
                var outboundJump=entity.jumpPoint;
                // Skips a jump point with a non-finite position, an unknown caliber, a gap the
                // ship cannot fit, a closed route, or a target sector already reached.
                if(!Finite(outboundJump.Position)||!Enum.IsDefined(typeof(GateCaliber),outboundJump.Caliber)||
                   !GateTransitPredicate.FitsAperture(0f,radius,GateGeometry.GapWidth_m(outboundJump.Caliber))||
                   !GateRouteGuard.IsRouteOpen(outboundJump,_gatesAllOpen,_worlds.Router,item.Sector,out var edge)||
                   visited.Contains(edge.ToSectorId))continue;
                var target=FindWorld(edge.ToSectorId);
                var arrivals=target?.Context.GetEntities(GameMatcher.JumpPoint)
                    .Where(candidate=>candidate.jumpPoint.JumpPointId==edge.ToJumpPointId).ToArray();
                // The link must land on exactly one arrival jump point with a finite position.
                if(arrivals==null||arrivals.Length!=1||!Finite(arrivals[0].jumpPoint.Position))continue;
                var arrival=arrivals[0].jumpPoint.Position;
                // Start (0,0) with the jump at (3,4) adds 5; arriving at (1,1) with the
                // destination at (4,5) adds 5 more, for 10 in total.
                var distance=item.Distance+Distance(item.Position,outboundJump.Position);
                var firstExit=item.FirstExit??outboundJump.Position;
                var edges=item.Edges.Append(edge).ToArray();
                // Returns on first discovery, so the route has the fewest jumps but not
                // necessarily the shortest distance.
                if(edge.ToSectorId==destinationSector)return new(distance+Distance(arrival,destination),firstExit,edges);
                visited.Add(edge.ToSectorId);
                queue.Enqueue((edge.ToSectorId,arrival,distance,firstExit,edges));
            }
        }
        return null;
    }

    public ContractRouteHint? FindExitHint(GameEntity player,int playerSector,StationAddress destination)
    {
        if(destination.SectorId==playerSector)return null;
        var entry=_stations.CaptureStations().SingleOrDefault(candidate=>candidate.Address==destination&&!candidate.IsRestorationPending);
        if(entry==null)return null;
        // Without a finite transform the player is taken to be at the origin.
        var start=player.hasTransform2D&&Finite(player.transform2D.Position)?player.transform2D.Position:Vector2.Zero;
        var route=Find(player,playerSector,start,destination.SectorId,entry.Position);
        // Same-sector or missing routes have no exit and give no hint.
        if(route?.FirstExit is not {} first||route.Edges.Count==0)return null;
        var firstStretch=Distance(start,first);
        // With a total of 10 and a first stretch of 5, 5 remains; the value is clamped at zero
        // before narrowing to float.
        var remaining=route.DistanceMeters-firstStretch;
        return new ContractRouteHint(route.Edges[0].FromJumpPointId,(float)Math.Max(0,remaining));
    }

    private GameWorld? FindWorld(int sector)
        =>_worlds==null?_singleWorld.LocationConfig.Sector?.SectorId==sector ? _singleWorld : null
         :_worlds.Worlds.TryGetValue(sector,out var world) ? world : null;
    private static bool Finite(Vector2 point)=>float.IsFinite(point.X)&&float.IsFinite(point.Y);
    private static double Distance(Vector2 from,Vector2 to)
    {var dx=(double)to.X-from.X;var dy=(double)to.Y-from.Y;return Math.Sqrt(dx*dx+dy*dy);}
}
