/*
 * Holds several server-side data shapes and one resolver: an immutable contract request, a bundle
 * of one world with its systems, request and reply records for a ship service, and a resolver that
 * turns a player's navigation target into a point to steer toward. The resolver reads the target
 * kind and finds the destination sector and final position from a station, a restoration catalog
 * entry or the active contract's destination. It then rejects positions that are not finite. If
 * the destination is in the player's sector it returns that position, and otherwise it asks the
 * route query for the first exit toward the destination.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.ECS.Archetypes;
using ALRALOR.Shared.ECS.Systems;

namespace ALRALOR.Server.Network
{
    /// <summary>
    /// Immutable value pairing a request kind with the entity it concerns and the contract and
    /// station ids; only the constructor sets the fields.
    /// </summary>
    public readonly struct ContractRequest
    {
        public readonly ContractRequestKind Kind;
        public readonly GameEntity Entity;
        public readonly uint ContractId;
        public readonly int StationId;

        public ContractRequest(ContractRequestKind kind, GameEntity entity, uint contractId, int stationId)
        {
            Kind = kind;
            Entity = entity;
            ContractId = contractId;
            StationId = stationId;
        }
    }

    /// <summary>
    /// Ties one GameWorld to the systems built for it; every property is get-only and fixed at
    /// construction.
    /// </summary>
    internal sealed class WorldSessionSystems
    {
        public GameWorld World
        {
            get;
        }

        public ContractAcceptSystem Accept
        {
            get;
        }

        public ContractAbandonSystem Abandon
        {
            get;
        }

        public ContractCompleteSystem Complete
        {
            get;
        }

        public ContractLifecycleSystem ContractLifecycle
        {
            get;
        }

        public AvailableContractsLifecycleSystem ContractsLifecycle
        {
            get;
        }

        public DockingSystem Docking
        {
            get;
        }

        public SessionLifecycleSystem Lifecycle
        {
            get;
        }

        public PlayerSessionSnapshotCadenceSystem Cadence
        {
            get;
        }

        public StationProximityEmissionSystem ProximityEmission
        {
            get;
        }

        /// <summary>
        /// The parameter order differs from the property order, with contractLifecycle last, so
        /// positional callers must follow this list.
        /// </summary>
        public WorldSessionSystems(
            GameWorld world,
            ContractAcceptSystem accept,
            ContractAbandonSystem abandon,
            ContractCompleteSystem complete,
            AvailableContractsLifecycleSystem contractsLifecycle,
            DockingSystem docking,
            SessionLifecycleSystem lifecycle,
            PlayerSessionSnapshotCadenceSystem cadence,
            StationProximityEmissionSystem proximityEmission,
            ContractLifecycleSystem contractLifecycle)
        {
            World = world;
            Accept = accept;
            Abandon = abandon;
            Complete = complete;
            ContractLifecycle = contractLifecycle;
            ContractsLifecycle = contractsLifecycle;
            Docking = docking;
            Lifecycle = lifecycle;
            Cadence = cadence;
            ProximityEmission = proximityEmission;
        }
    }

    /// <summary>
    /// QuoteDigest and RepairItems default to empty values rather than null, so readers can use
    /// them without null checks.
    /// </summary>
    public sealed class ShipServiceConfirm
    {
        public ulong RequestId { get; init; }

        public ulong OperationNumber { get; init; }

        public ALRALOR.Shared.Personal.F2ServiceKind Kind { get; init; }

        public ALRALOR.Shared.Proto.ControlContextProto? Context { get; init; }

        public string QuoteDigest { get; init; } = string.Empty;

        public IReadOnlyList<string> RepairItems { get; init; } = Array.Empty<string>();
    }

    /// <summary>
    /// Receipt and FreshQuote may be null, while Reason defaults to an empty string.
    /// </summary>
    public sealed class ShipServiceResult
    {
        public ulong RequestId { get; init; }

        public ulong OperationNumber { get; init; }

        public ShipServiceStatus Status { get; init; }

        public ALRALOR.Shared.Personal.F2ServiceReceiptV1? Receipt { get; init; }

        public long CreditsAfter { get; init; }

        public ALRALOR.Shared.Personal.F2ServiceQuote? FreshQuote { get; init; }

        public string Reason { get; init; } = string.Empty;
    }

    internal sealed class NavigationTargetResolver
    {
        private readonly GameWorld _world;
        private readonly GameWorldManager? _manager;
        private readonly ALRALOR.Shared.Restoration.RestorationCatalog? _catalog;
        private readonly RuntimeRouteQuery _routes;
        private readonly bool _allowProjectTargets;

        /// <summary>
        /// A route query is built over a RuntimeStationDirectory from the same world, manager and
        /// catalog only when none is passed, and gatesAllOpen is used only in that case.
        /// </summary>
        public NavigationTargetResolver(GameWorld world, GameWorldManager? manager, ALRALOR.Shared.Restoration.RestorationCatalog? catalog, bool gatesAllOpen, RuntimeRouteQuery? routes = null, bool allowProjectTargets = false)
        {
            _world = world;
            _manager = manager;
            _catalog = catalog;
            _allowProjectTargets = allowProjectTargets;
            _routes = routes ?? new RuntimeRouteQuery(world, manager, new RuntimeStationDirectory(world, manager, catalog), gatesAllOpen);
        }

        /// <summary>
        /// Returns null when there is no target, the kind is unrecognised, the station or catalog
        /// entry is missing, the position is not finite or no usable route exists.
        /// </summary>
        public NavigationTargetResolution? Resolve(GameEntity player)
        {
            if (!player.hasCurrentTarget)
            {
                return null;
            }

            var kind = player.currentTarget.Kind;
            
            int destinationSectorId;
            ALRALOR.Shared.Math.Vector2 finalPosition;
            if (kind == Shared.ECS.Components.TargetKind.Station)
            {
                var address = player.currentTarget.Station;
                destinationSectorId = address.SectorId;
                var targetWorld = FindWorld(destinationSectorId);
                // Takes the first station whose config id matches; if no world exists for the
                // sector, targetWorld is null and so is station.
                var station = targetWorld?.Context.GetEntities(GameMatcher.StationConfig).FirstOrDefault(e => e.stationConfig.Id == address.StationId);
                if (station == null) return null;
                finalPosition = station.stationConfig.Position;
            }
            else if (kind == Shared.ECS.Components.TargetKind.Project)
            {
                // Project targets need the resolver built with allowProjectTargets, the player's
                // restoration projects allowing this id as a target, and a catalog entry for it.
                if (!_allowProjectTargets || !player.hasRestorationProjects ||
                    !player.restorationProjects.CanBeTarget(player.currentTarget.ProjectId) ||
                    _catalog is null || !_catalog.TryGetByProjectId(player.currentTarget.ProjectId, out var entry))
                {
                    return null;
                }

                destinationSectorId = entry.SectorId;
                finalPosition = entry.Position;
            }
            else if (kind == Shared.ECS.Components.TargetKind.Contract)
            {
                // A contract target counts only while it names the player's current active
                // contract, so a target left over from an earlier contract resolves to null.
                if (!player.hasActiveContract || player.activeContract.ContractId != player.currentTarget.ContractId)
                {
                    return null;
                }

                var address = player.activeContract.Destination;
                destinationSectorId = address.SectorId;
                var targetWorld = FindWorld(destinationSectorId);
                var station = targetWorld?.Context.GetEntities(GameMatcher.StationConfig).FirstOrDefault(e => e.stationConfig.Id == address.StationId);
                if (station == null) return null;
                finalPosition = station.stationConfig.Position; // Always a station for contracts
            }
            else
            {
                return null;
            }

            // Rejects NaN or infinite coordinates before they reach the comparison or the route
            // search.
            if (!IsFinite(finalPosition))
            {
                return null;
            }

            // The player's sector is taken to be the sector of the world this resolver was built
            // for.
            var currentSectorId = new Shared.ECS.SectorAddressResolver(_world.Context).SectorId;
            if (destinationSectorId == currentSectorId)
            {
                // Same-sector case: the final position is the steering point and no jump point id
                // is given.
                return new NavigationTargetResolution(player.currentTarget, currentSectorId, finalPosition, null);
            }

            // A player without a Transform2D is routed as if standing at the origin.
            var route = _routes.Find(player, currentSectorId, player.hasTransform2D ? player.transform2D.Position : Shared.Math.Vector2.Zero, destinationSectorId, finalPosition);
            // Requires both a first exit and at least one edge; the first edge's FromJumpPointId
            // is reported with the exit position.
            if (route?.FirstExit is not { } firstExit || route.Edges.Count == 0)
            {
                return null;
            }

            return new NavigationTargetResolution(player.currentTarget, currentSectorId, firstExit, route.Edges[0].FromJumpPointId);
        }

        /// <summary>
        /// Matches this resolver's own world without needing the manager, and looks up other
        /// sectors in the manager's Worlds; returns null when there is no manager or the sector is
        /// unknown.
        /// </summary>
        private GameWorld? FindWorld(int sectorId)
        {
            if (new Shared.ECS.SectorAddressResolver(_world.Context).SectorId == sectorId)
            {
                return _world;
            }

            return _manager is not null && _manager.Worlds.TryGetValue(sectorId, out var world)
                ? world
                : null;
        }

        /// <summary>
        /// Each coordinate must be neither NaN nor positive or negative infinity.
        /// </summary>
        private static bool IsFinite(Shared.Math.Vector2 point) =>
            !float.IsNaN(point.X) &&
            !float.IsInfinity(point.X) &&
            !float.IsNaN(point.Y) &&
            !float.IsInfinity(point.Y);
    }
}
