/*
 * Receives client datagrams, queues them, and applies them on the game update, for either a single
 * world or a multi-sector world manager. ProcessMessage only counts and enqueues a closure.
 * UpdateAsync drains the queue, parses each message and routes it to a handler. Many handlers only
 * record work in per-client dictionaries (fleet switches, ship services, insurance, contract
 * requests), and the matching Tick or Dispatch method acts on it later. Each connection's
 * ControlContext (session generation, version, ship instance) is the shared key: messages carrying
 * an older context are refused, and a newly published context triggers a resend of the context
 * config, sky inputs and F2 descriptor.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Google.Protobuf;
using Microsoft.Extensions.Logging;
using ALRALOR.Server.Sky;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.Math;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.ECS.Systems;
using ALRALOR.Shared.ECS.Serialization;
using ALRALOR.Shared.Network;
using ALRALOR.Shared.Personal;
using ALRALOR.Shared.Fields;
using ALRALOR.Shared.Proto;
using ALRALOR.Shared.Restoration;
using ALRALOR.Shared.Physics;
using ALRALOR.Shared.Ships;
using ALRALOR.Shared.PowerThermal.Flight;

namespace ALRALOR.Server.Network
{
    public partial class MessageProcessor : IClientErrorSink
    {
        /// <summary>
        /// When false, QueueFleetSwitch still records the request id but answers it at once with
        /// "fleet_switch_disabled" instead of queuing a switch.
        /// </summary>
        private readonly bool _fleetSwitchEnabled;
        /// <summary>
        /// Set only in the personal profile (the constructor stores null otherwise), so
        /// CaptureNavigation and the navigation persist step do nothing in other profiles.
        /// </summary>
        private readonly IPersonalNavigationStore _navigationStore;
        /// <summary>
        /// Raised with the client id as the last step of PublishControlContext, after the
        /// connection already holds the new context, TTX version and F2 descriptor.
        /// </summary>
        public event Action<uint>? ControlContextChanged;
        /// <summary>
        /// Supplies the current simulation tick for F2 bindings and checkpoint schedules; when
        /// unset, tick 0 is used in both places.
        /// </summary>
        internal Func<ulong>? CurrentTickProvider { get; set; }
        /// <summary>
        /// At most one pending switch per client: a newer accepted request overwrites the older
        /// one. Remote is a copy of the control context taken at queue time, and TickFleetSwitches
        /// compares it with the live context to detect that the context moved on.
        /// </summary>
        private readonly Dictionary<uint, (FleetSwitchRequestProto Request, ControlContextProto Remote)> _pendingFleetSwitches = new();
        /// <summary>
        /// Assigned only by WireSkyCatalog. While null, SendSkyInputs sends nothing and fleet sky
        /// preparation answers "sky_unavailable".
        /// </summary>
        private SkyCatalog? _skyCatalog;

        /// <summary>
        /// Reported to the client in ConnectionAccepted.
        /// </summary>
        public const uint PROTOCOL_VERSION = 31u;
        public const int DefaultInboundQueueCapacity = 4096;
        private readonly ILogger<MessageProcessor> _logger;
        private readonly ConnectionManager _connectionManager;
        private readonly GameWorld _gameWorld;
        private readonly UdpServer _server;
        private readonly bool _allowRestart;
        private readonly bool _isPersonalProfile;
        private readonly RestorationCatalog? _restorationCatalog;
        private readonly RestorationProjectsInitializer? _restorationProjectsInitializer;
        private readonly IObjectDiscoveryStore _objectDiscoveryStore;
        private readonly IRestorationProgressStore _restorationProgressStore;
        /// <summary>
        /// Number of closures in _messageQueue, including disconnects. It is raised on enqueue and
        /// lowered when UpdateAsync dequeues. Interlocked access is used because ProcessMessage can
        /// run on receive threads while the update loop drains.
        /// </summary>
        private int _inboundDepth;
        /// <summary>
        /// Running count of messages dropped because the queue was full. It throttles the warning
        /// to the 1st, 1001st, 2001st drop and so on.
        /// </summary>
        private long _inboundDropped;
        /// <summary>
        /// Clamped to at least 1 by the constructor, so a zero or negative setting still admits one
        /// queued message.
        /// </summary>
        private readonly int _inboundQueueCapacity;
        private readonly GameWorldManager? _worldManager;
        private readonly RuntimeStationDirectory _stationDirectory;
        private readonly ContractOfferCatalog _offerCatalog;
        /// <summary>
        /// Fixed contract id given to the starter parcel card built by MakeStarterParcelCard.
        /// </summary>
        private const uint StarterParcelContractId = 4294967295u;
        private readonly RuntimeRouteQuery _routes;
        private readonly PersonalContractOfferPolicy? _personalOffers;
        private readonly WorldSessionSystems _startSystems;
        /// <summary>
        /// Built in the constructor and shared with gate readiness and migration. SendContextConfig
        /// consumes its per-client re-arm flag to force a config resend.
        /// </summary>
        private readonly WorldSnapshotInitialSyncGate _gate;
        /// <summary>
        /// Migration and gate readiness exist only when a world manager is supplied; with a single
        /// world they stay null and their Tick calls do nothing.
        /// </summary>
        private readonly SectorMigrationSystem? _migration;
        private readonly GateReadinessSystem? _gateReadiness;
        /// <summary>
        /// Stored from the constructor argument; the code shown here does not read it.
        /// </summary>
        private readonly bool _gateReadinessRequiresClientAck;
        private readonly bool _personalProfile;
        private readonly Func<PlayerSessionSeed?>? _playerSessionSeedProvider;
        private readonly Func<ALRALOR.Shared.Paint.LivingPaintShipState>? _shipWearStateProvider;
        private readonly SessionShipWearStore? _publicWearState;
        private readonly IPersonalShipPoseStore? _shipPoseStore;
        private readonly Action<GameEntity>? _contractRewardDurableMoment;
        private readonly IContractProgressStore? _contractProgressStore;

        /// <summary>
        /// Identifies one control context by session generation, version and active ship.
        /// Record-struct equality compares all three, so a change in any of them counts as a new
        /// context that needs a fresh config.
        /// </summary>
        private readonly record struct ContextConfigStamp(string SessionGeneration, ulong Version, string ShipInstanceId);

        /// <summary>
        /// Per client, the dynamic field checkpoint schedule started when a config was last sent,
        /// tagged with that config's stamp. SendDynamicFieldCheckpoints skips a client whose
        /// current context no longer matches the tag.
        /// </summary>
        private readonly Dictionary<uint, (ContextConfigStamp Stamp, DynamicFieldCheckpointSchedule Schedule)> _fieldCheckpoints = new();
        /// <summary>
        /// Stamp of the last context config the transport accepted for each client. An equal stamp
        /// makes SendContextConfig return false without sending.
        /// </summary>
        private readonly Dictionary<uint, ContextConfigStamp> _lastContextConfig = new();
        /// <summary>
        /// Send attempts for the current stamp, capped at 3. A different stamp restarts the count
        /// at 0, and RearmContextConfig clears it.
        /// </summary>
        private readonly Dictionary<uint, (ContextConfigStamp Stamp, int Attempts)> _contextConfigAttempts = new();

        private readonly Action<GameWorld, GameEntity>? _livingPaintShipBinder;

        /// <summary>
        /// Runs the external binder first. Then, only for player-owned entities whose owner has a
        /// live connection, it binds the public wear store under that client's id and session
        /// generation. Other entities get only the external binder.
        /// </summary>
        private void BindLivingPaintShip(GameWorld world, GameEntity entity)
        {
            _livingPaintShipBinder?.Invoke(world, entity);
            var connection = entity.hasPlayerOwned
                ? _connectionManager.GetClient((uint)entity.playerOwned.PlayerId)
                : null;
            if (connection != null) _publicWearState?.Bind(world, entity, connection.ClientId, connection.SessionGeneration);
        }

        /// <summary>
        /// Builds or restores the player's fleet and syncs it with the spawned entity. The order
        /// matters: fleet data is settled first, then admitted to F2 and captured. The context
        /// config is preflighted before anything is published, so a validation failure throws
        /// before the client sees a new context.
        /// </summary>
        private void InitializeOwnedFleet(ALRALOR.Shared.Network.ClientConnection connection, GameWorld world, GameEntity entity, double serverNowMs)
        {
            // The carried fleet comes from the session seed. It is null when there is no provider,
            // no seed, or no fleet in the seed, and then a starter fleet is created.
            var carried = _playerSessionSeedProvider?.Invoke()?.Fleet;
            // A carried fleet is cloned before it is attached, so the entity does not hold the
            // seed's own instance. A new fleet is keyed by the session generation plus ":primary".
            var fleet = carried?.Clone() ?? OwnedFleetData.Starter(connection.SessionGeneration + ":primary");
            entity.AddOwnedFleet(fleet);
            var active = fleet.Ship(fleet.ActiveShipInstanceId);
            // For a new fleet, the active ship record takes the spawned entity's cargo, health and
            // bay capacity, so the two agree before the entity is overwritten from the ship below.
            // A carried fleet keeps its saved values.
            if (carried == null)
            {
                active.Cargo = new Dictionary<string, float>(entity.cargoHold.Bay.Contents);
                active.Health = entity.health.Current_HP; active.MaxHealth = entity.health.Max_HP; active.CapacityScu = entity.cargoHold.Bay.CapacityScu;
            }
            // An active contract or confiscated cargo with no carrier ship is attached to the
            // active ship, so later switches know which hull carries them.
            if (entity.hasActiveContract && string.IsNullOrEmpty(entity.activeContract.CarrierShipInstanceId)) entity.activeContract.CarrierShipInstanceId = active.ShipInstanceId;
            foreach (var confiscated in entity.cargoHold.Bay.ForConfiscation) if (string.IsNullOrEmpty(confiscated.CarrierShipInstanceId)) confiscated.CarrierShipInstanceId = active.ShipInstanceId;
            // The entity now takes its state from the active ship: health, flight assist, turn
            // direction and cargo. For a carried fleet this restores the saved values.
            // CargoMassSystem.Refresh recomputes mass after the cargo dictionary is replaced.
            entity.ReplaceHealth(active.Health, active.MaxHealth); entity.ReplaceFlightAssist(active.FlightAssistEnabled); entity.ReplaceTurnDir(active.TurnDirection);
            entity.cargoHold.Bay.Contents = new Dictionary<string, float>(active.Cargo); CargoMassSystem.Refresh(entity);
            // A saved collision stun is reapplied only when positive and when the entity is not
            // already stunned.
            if (active.CollisionStunSeconds > 0f && !entity.hasCollisionStun) entity.AddCollisionStun(active.CollisionStunSeconds, active.CollisionEnergyJ);
            var inheritedSectorId = connection.SectorId;
            // The welcome station is the first station flagged SuppressWelcomeDuringFtue, or else
            // the first station of any kind. It is null when the world has no stations.
            var welcomeStation = world.Context.GetEntities(GameMatcher.StationConfig).FirstOrDefault(value => value.stationConfig.SuppressWelcomeDuringFtue)
                ?? world.Context.GetEntities(GameMatcher.StationConfig).FirstOrDefault();
            // Non-active ships with no pose are parked. With a welcome station they dock at it;
            // without one they line up along X at 50 m per ship number relative to 16. For
            // example, ship number 18 is placed 100 m right of the player and number 14 is placed
            // 100 m left.
            foreach (var retained in fleet.Ships.Where(value => value.Pose == null && value != active))
                retained.Pose = welcomeStation == null
                    ? new PersonalShipPose(inheritedSectorId, entity.transform2D.Position.X + 50 * (retained.Number - 16), entity.transform2D.Position.Y, 0, 0, 0, 0, false, 0)
                    : new PersonalShipPose(inheritedSectorId, welcomeStation.transform2D.Position.X, welcomeStation.transform2D.Position.Y, 0, 0, 0, 0, true, welcomeStation.stationConfig.Id);
            // Admission is told whether the fleet was carried, so a restored fleet is treated
            // differently from a new one.
            F2FleetAdmission.Admit(world, entity, fleet, connection.SessionGeneration, carried != null, (long)serverNowMs);
            // A new fleet on an F2-enabled entity starts with empty retired-ship and
            // service-ledger collections.
            if (carried == null && entity.hasPowerThermalRuntime) { fleet.RetiredShips = new(); fleet.ServiceLedger = new(); }
            FleetActivation.CaptureActive(entity, inheritedSectorId);
            // Preflight validates the environment and builds the config without sending it; a
            // FieldValidationException here stops initialization before publication.
            PreflightContextConfig(connection, world, entity, inheritedSectorId,
                connection.EntityId.GetValueOrDefault());
            // The contract progress snapshot is committed without a publish callback.
            if (_contractProgressStore != null)
                ContractProgressCommit.Commit(_contractProgressStore, ContractProgressSnapshot.Capture(entity), publish: null);
            BindLivingPaintShip(world, entity);
            // Publication comes last, so the client's new control context describes a fully
            // initialized fleet.
            PublishControlContext(connection, entity);
        }

        /// <summary>
        /// Builds the wire control context from the fleet's active ship. It proposes a TTX version
        /// one above the connection's current version without storing it, and the checked addition
        /// throws on overflow. The version defaults to the fleet's ControlVersion unless one is
        /// passed in.
        /// </summary>
        internal ControlContextProto BuildControlContext(
            ALRALOR.Shared.Network.ClientConnection connection,
            GameEntity entity,
            ALRALOR.Shared.ECS.GameWorld world,
            int sectorId,
            uint entityId,
            ulong? version = null)
        {
            var fleet = entity.ownedFleet.State;
            var active = fleet.Ship(fleet.ActiveShipInstanceId);
            var ttx = BuildShipTtx(entity, entity.shipConfig.Config);
            ttx.TtxVersion = checked(connection.ShipTtxVersion + 1);
            return new ControlContextProto
            {
                SessionGeneration = connection.SessionGeneration,
                Version = version ?? fleet.ControlVersion,
                ShipInstanceId = active.ShipInstanceId,
                EntityId = entityId,
                SectorId = sectorId,
                HullId = active.HullId,
                PresetId = active.PresetId,
                PresetRevision = active.PresetRevision,
                ShipTtx = ttx,
                ClientId = connection.ClientId,
                CPrimeMps = world.SpeedOfLight,
            };
        }

        /// <summary>
        /// Checks that a control context could be delivered before it is adopted. For an F2 entity
        /// it first validates the world environment against the profile's governor. It then builds
        /// the context config and discards it, so any ArgumentException during the build surfaces
        /// as FieldValidationException with no state changed.
        /// </summary>
        internal void PreflightContextConfig(
            ALRALOR.Shared.Network.ClientConnection connection,
            GameWorld world,
            GameEntity entity,
            int sectorId,
            uint entityId,
            ulong? version = null)
        {
            if (entity.hasPowerThermalRuntime)
            {
                var runtime = entity.powerThermalRuntime;
                // The runtime key picks the F2 profile whose governor the sector environment must
                // satisfy.
                world.Environment.ValidateForProfile(runtime.Store.Profile(runtime.Key).Governor);
            }
            BuildContextConfig(world, BuildControlContext(connection, entity, world, sectorId, entityId, version));
        }

        /// <summary>
        /// Makes the entity's current fleet state the connection's control context. Entities
        /// without a fleet are left alone.
        /// </summary>
        internal void PublishControlContext(ALRALOR.Shared.Network.ClientConnection connection, GameEntity entity)
        {
            if (!entity.hasOwnedFleet) return;
            var world = ResolveWorld(connection);
            var control = BuildControlContext(
                connection,
                entity,
                world,
                connection.SectorId,
                connection.EntityId.GetValueOrDefault());
            // Building the config here throws FieldValidationException before any connection field
            // is changed.
            BuildContextConfig(world, control);
            // The F2 binding is stamped with the current tick; for entities without F2 the result
            // is null and control.F2 stays unset.
            var f2 = F2ContextBindingWire.Build(entity, world.F2Adapter, CurrentTickProvider?.Invoke() ?? 0);
            control.F2 = f2?.Binding;
            // Storing the TTX version means the next BuildControlContext proposes one higher.
            connection.ShipTtxVersion = control.ShipTtx.TtxVersion;
            // LastProcessedSequence is reset to 0 so HandlePlayerInput accepts the first input
            // batch under the new context whatever its sequence number.
            connection.ControlContext = control; connection.F2Descriptor = f2?.Descriptor; connection.LastProcessedSequence = 0;
            ControlContextChanged?.Invoke(connection.ClientId);
        }

        /// <summary>
        /// Gate applied to every message except connection requests and clients without a control
        /// context. It returns false when the message must not be handled, and in that case it
        /// resends the context config (which SendContextConfig deduplicates by stamp).
        /// </summary>
        private bool ValidateControlContext(ClientMessageProto message, IPEndPoint endpoint)
        {
            if (message.MessageCase == ClientMessageProto.MessageOneofCase.ConnectionRequest) return true;
            var connection = _connectionManager.GetClient(endpoint);
            if (connection?.ControlContext == null) return true;
            // A repeated fleet-switch request id is answered from the stored result, and the
            // config is resent so the client can catch up. The message itself goes no further.
            if (message.FleetSwitch?.RequestId == connection.LastFleetRequestId)
            {
                if (connection.LastFleetResult != null) SendFleetResult(connection, connection.LastFleetResult);
                SendContextConfig(connection);
                return false;
            }
            var context = message.ControlContext;
            // The message's context must match the connection's generation, version and ship
            // exactly; a missing context counts as a mismatch.
            bool valid = context != null
                && context.SessionGeneration == connection.SessionGeneration
                && context.Version == connection.ControlContext.Version
                && context.ShipInstanceId == connection.ControlContext.ShipInstanceId;
            if (!valid) SendContextConfig(connection);
            return valid;
        }

        /// <summary>
        /// Accepts a fleet switch request for later execution by TickFleetSwitches. Requests from
        /// unaccepted clients or clients without a context are ignored.
        /// </summary>
        private void QueueFleetSwitch(FleetSwitchRequestProto request, IPEndPoint endpoint)
        {
            var connection = _connectionManager.GetClient(endpoint);
            if (connection?.IsAccepted != true || connection.ControlContext == null) return;
            // Request ids must be nonzero and strictly increasing. For example, after id 5, a
            // request with id 5 or 3 is ignored here.
            if (request.RequestId == 0 || request.RequestId <= connection.LastFleetRequestId) return;
            // The id is recorded and the old result cleared before the outcome is known, so a
            // repeat of this id (caught in ValidateControlContext) gets no stale answer.
            connection.LastFleetRequestId = request.RequestId; connection.LastFleetResult = null;
            if (!_fleetSwitchEnabled)
            {
                connection.LastFleetResult = new() { RequestId = request.RequestId, Success = false, Reason = "fleet_switch_disabled" };
                SendFleetResult(connection, connection.LastFleetResult);
                return;
            }
            var current = connection.ControlContext;
            // Takes the ordinary form of the current context and copies SectorId and EntityId onto
            // it explicitly. The pending entry can then be compared field by field with the live
            // context at tick time.
            var remote = ControlContextWire.Ordinary(current)!;
            remote.SectorId = current.SectorId;
            remote.EntityId = current.EntityId;
            _pendingFleetSwitches[connection.ClientId] = (request.Clone(), remote);
        }

        /// <summary>
        /// Runs queued fleet switches. It iterates a ToArray copy because entries are removed
        /// inside the loop. Entries for gone or unaccepted clients, or clients without a fleet
        /// entity, are discarded. A dead ship or one that is docking or undocking is skipped and
        /// keeps its entry for a later tick.
        /// </summary>
        public void TickFleetSwitches(double serverNowMs)
        {
            foreach (var entry in _pendingFleetSwitches.ToArray())
            {
                var connection = _connectionManager.GetClient(entry.Key);
                if (connection?.IsAccepted != true || !connection.EntityId.HasValue)
                { _pendingFleetSwitches.Remove(entry.Key); continue; }
                // Connection entity ids are creation index plus one, so one is subtracted here;
                // the checked cast throws if the id exceeds int.
                var source = ResolveWorld(connection).GetEntityById(checked((int)connection.EntityId.Value) - 1);
                if (source?.hasOwnedFleet != true)
                { _pendingFleetSwitches.Remove(entry.Key); continue; }
                if (source.health.Current_HP <= 0
                    || source.locationContext.State == LocationState.Docking
                    || source.locationContext.State == LocationState.Undocking) continue;
                var (request, remote) = entry.Value; var current = connection.ControlContext;
                var result = new FleetSwitchResultProto { RequestId = request.RequestId };
                // ExpectedSectorId of zero skips the staleness checks. Any other value requires
                // that the context is unchanged since queuing and that the target ship still has a
                // pose in that sector; a negative value always yields "target_changed".
                if (request.ExpectedSectorId != 0)
                {
                    string? refusal = null;
                    if (current == null
                        || remote.SessionGeneration != current.SessionGeneration
                        || remote.Version != current.Version
                        || remote.ShipInstanceId != current.ShipInstanceId
                        || remote.SectorId != current.SectorId
                        || remote.EntityId != current.EntityId)
                        refusal = "stale_context";
                    else if (request.ExpectedSectorId < 0
                        || !source.ownedFleet.State.Ships.Exists(ship => ship.ShipInstanceId == request.ShipInstanceId && ship.Pose?.SectorId == request.ExpectedSectorId))
                        refusal = "target_changed";
                    // A refusal removes the entry, records the result for replay, and sends it.
                    if (refusal != null)
                    { result.Reason = refusal; _pendingFleetSwitches.Remove(entry.Key); connection.LastFleetResult = result; SendFleetResult(connection, result); continue; }
                }
                var contextChanged = false;
                try
                {
                    // The old creation index and systems are captured before the switch, because
                    // the switch may replace the controlled entity and move the client to another
                    // sector.
                    var previousEntityId = source.creationIndex;
                    var previousSystems = ResolveSystems(connection);
                    EnsureF2DescriptorBeforeSwitch(connection, source, request.ShipInstanceId);
                    // FleetActivation resolves each sector's world, with the single world as
                    // fallback. The callback preflights the target context config inside the
                    // switch, so a failing environment throws before the switch completes.
                    var target = new FleetActivation(id => _worldManager?.GetWorld(id) ?? _gameWorld, _contractProgressStore,
                        F2FleetBinding.FromSource(source),
                        (targetWorld, entity) =>
                        {
                            var targetState = entity.ownedFleet.State;
                            var targetActive = targetState.Ship(targetState.ActiveShipInstanceId);
                            PreflightContextConfig(
                                connection,
                                targetWorld,
                                entity,
                                targetActive.Pose!.SectorId,
                                checked((uint)(entity.creationIndex + 1)));
                        })
                        .Switch(source, connection.SectorId, request.ShipInstanceId, serverNowMs);
                    // When a different entity is now controlled, the client's state in the old
                    // sector is torn down: docking, snapshot cadence, queued contract requests and
                    // migration. The connection is then pointed at the new entity and sector
                    // before anything is published.
                    if (!ReferenceEquals(source, target))
                    {
                        previousSystems.Docking.OnClientDisconnected(connection.ClientId);
                        previousSystems.Cadence.OnEntityRemoved(previousEntityId);
                        _perClientContractQueue.Remove(connection.ClientId);
                        _migration?.OnClientDisconnect(connection.ClientId); connection.EntityId = checked((uint)(target.creationIndex + 1));
                        connection.SectorId = target.ownedFleet.State.Ship(target.ownedFleet.State.ActiveShipInstanceId).Pose!.SectorId;
                        // Re-arming makes the next SendContextConfig clear the stored stamps, so
                        // the new sector's config is sent with a fresh attempt count.
                        _gate.RearmForSectorChange(connection.ClientId);
                        PublishControlContext(connection, target); contextChanged = true;
                        BindLivingPaintShip(ResolveWorld(connection), target);
                        // The contracts lifecycle of the new sector sees the target's location
                        // state.
                        ResolveSystems(connection).ContractsLifecycle.OnLocationStateChanged(target, serverNowMs);
                        target.MarkPlayerSessionDirty();
                    }
                    result.Success = true;
                }
                catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or InvalidOperationException or F2AdmissionRefusedException or FieldValidationException)
                {
                    // Known failures are mapped to reasons: environment validation gives
                    // "environment_invalid" and is logged; IO or access errors give "save_failed";
                    // InvalidOperation and F2 admission refusals give "ship_unavailable". Other
                    // exceptions are not caught here.
                    result.Reason = ex is FieldValidationException ? "environment_invalid"
                        : ex is System.IO.IOException or UnauthorizedAccessException ? "save_failed" : "ship_unavailable";
                    if (ex is FieldValidationException)
                        _logger.LogWarning(ex, "Context admission refused for client {ClientId}", connection.ClientId);
                }
                // Success and caught failure both end the same way: the entry is removed, the
                // result is stored for replay, and it is sent.
                _pendingFleetSwitches.Remove(entry.Key); connection.LastFleetResult = result; SendFleetResult(connection, result);
                // Config and sky inputs are resent only when the controlled entity changed. The
                // descriptor goes out on every success, and SendF2Descriptor skips a package whose
                // hash was already sent.
                if (contextChanged && result.Success) SendContextConfig(connection);
                if (contextChanged && result.Success) SendSkyInputs(connection);
                if (result.Success) SendF2Descriptor(connection);
            }
        }

        /// <summary>
        /// Advances F2 lifecycle once per sector that has session systems, using the single world
        /// when there is no manager.
        /// </summary>
        public void TickF2Lifecycle(double serverNowMs)
        {
            foreach (var sectorId in _worldSystems.Keys)
                F2FleetAdmission.TickLifecycle(_worldManager?.GetWorld(sectorId) ?? _gameWorld, (long)serverNowMs);
        }

        /// <summary>
        /// Releases the session generation from the F2 store. The entity's runtime store is
        /// preferred; otherwise the world adapter's store is used; with neither, nothing happens.
        /// An InvalidOperationException from the release is logged instead of thrown.
        /// </summary>
        internal void ReleaseF2Generation(ALRALOR.Shared.Network.ClientConnection connection, GameWorld world, GameEntity? entity)
        {
            var store = entity != null && entity.hasPowerThermalRuntime
                ? entity.powerThermalRuntime.Store
                : world.F2Adapter?.Store;
            if (store == null) return;
            try { F2FleetAdmission.Release(store, entity, connection.SessionGeneration); }
            catch (InvalidOperationException ex) { _logger.LogError(ex, "F2: поколение сеанса {ClientId} не снято", connection.ClientId); }
        }

        private void SendFleetResult(ALRALOR.Shared.Network.ClientConnection connection, FleetSwitchResultProto result)
            => _server.SendAsync(new ServerMessageProto { FleetSwitchResult = result }.ToByteArray(), connection.Endpoint);

        /// <summary>
        /// Before a switch, makes sure a descriptor exists for the target ship under the same
        /// session generation. Entities without F2 are skipped.
        /// </summary>
        private void EnsureF2DescriptorBeforeSwitch(ALRALOR.Shared.Network.ClientConnection connection, GameEntity source, string targetShipInstanceId)
        {
            if (!source.hasPowerThermalRuntime) return;
            var runtime = source.powerThermalRuntime;
            F2ContextBindingWire.EnsureDescriptor(runtime.Store,
                new F2RuntimeKey(runtime.Key.SessionGeneration, targetShipInstanceId),
                ResolveWorld(connection).F2Adapter);
        }

        /// <summary>
        /// True when any hosted world has an F2 package source; with no manager only the single
        /// world is checked.
        /// </summary>
        private bool HostsF2Protocol()
            => _worldManager == null
                ? _gameWorld.F2Adapter?.PackageSource != null
                : _worldManager.Worlds.Values.Any(world => world.F2Adapter?.PackageSource != null);

        /// <summary>
        /// Sends the connection's F2 descriptor package once per distinct SHA-256, keyed by its hex
        /// string. An oversize package is logged and not recorded as sent, so it is checked again
        /// on later calls.
        /// </summary>
        internal void SendF2Descriptor(ALRALOR.Shared.Network.ClientConnection connection)
        {
            var package = connection.F2Descriptor;
            if (package == null) return;
            var sha = Convert.ToHexString(package.Sha256);
            if (connection.F2SentDescriptorShas.Contains(sha)) return;
            var envelope = F2ShipDescriptorWire.Message(package);
            // The size is measured with the ordinary control context attached, and the limit is
            // 65536 bytes. The context is cleared again before the bytes are produced.
            envelope.ControlContext = ControlContextWire.Ordinary(connection.ControlContext);
            if (envelope.CalculateSize() > 65536)
            {
                _logger.LogError("F2: описание {Profile}@{Revision} ({Size} Б с контекстом) больше предела надёжного канала {Limit} Б — не отправлено клиенту {ClientId}", package.ProfileId, package.Revision, envelope.CalculateSize(), 65536, connection.ClientId);
                return;
            }
            connection.F2SentDescriptorShas.Add(sha);
            envelope.ControlContext = null;
            _server.SendAsync(envelope.ToByteArray(), connection.Endpoint);
        }

        /// <summary>
        /// Hands a client's F2 restart intent to F2RestartWire and sends back its result.
        /// Unaccepted clients, clients without a context, and messages missing the intent or the
        /// envelope are ignored.
        /// </summary>
        private void HandleF2RestartIntent(F2RestartIntentProto intent, ControlContextProto envelope, IPEndPoint endpoint, int messageBytes)
        {
            var connection = _connectionManager.GetClient(endpoint);
            if (connection?.IsAccepted != true || connection.ControlContext == null || envelope == null || intent == null) return;
            // messageBytes is the length of the whole received datagram, so the 65536-byte limit
            // applies to the raw message.
            if (messageBytes > 65536)
            {
                _logger.LogWarning("F2: намерение RESTART клиента {ClientId} в сообщении {Size} Б больше предела надёжного канала {Limit} Б — не исполняется", connection.ClientId, messageBytes, 65536);
                return;
            }
            // A connection without an entity id passes a null entity to Submit.
            var entity = connection.EntityId is { } id ? ResolveWorld(connection).GetEntityById(checked((int)id) - 1) : null;
            var result = F2RestartWire.Submit(entity, envelope, connection.ControlContext, intent, connection.F2Descriptor);
            _server.SendAsync(new ServerMessageProto { F2RestartResult = result }.ToByteArray(), connection.Endpoint);
        }

        /// <summary>
        /// Sends the context config for the connection's current control context and returns true
        /// only when the transport accepted a new one. A re-arm first clears the stored stamps. An
        /// equal last-sent stamp suppresses the send, and each stamp gets at most 3 attempts. For
        /// example: if the first three sends fail, the attempt count goes 1, 2, 3, and the fourth
        /// call returns false until the stamp changes or a re-arm clears it.
        /// </summary>
        internal bool SendContextConfig(ALRALOR.Shared.Network.ClientConnection connection)
        {
            var control = connection.ControlContext;
            if (control == null) return false;
            // Сектор клиента изменился (gate re-arm): конфиг уходит заново, даже при том же штампе.
            if (_gate.ConsumeRearm(connection.ClientId)) RearmContextConfig(connection.ClientId);
            var stamp = new ContextConfigStamp(control.SessionGeneration, control.Version, control.ShipInstanceId);
            if (_lastContextConfig.TryGetValue(connection.ClientId, out var lastStamp) && lastStamp == stamp) return false;
            var attempts = _contextConfigAttempts.TryGetValue(connection.ClientId, out var current) && current.Stamp == stamp ? current.Attempts : 0;
            if (attempts >= 3) return false;
            // The attempt is counted before the send, so a failed send still uses one of the three
            // tries.
            _contextConfigAttempts[connection.ClientId] = (stamp, attempts + 1);
            var envelope = BuildContextConfig(ResolveWorld(connection), control);
            // On a refused send, _lastContextConfig is left untouched, so the next call tries
            // again.
            if (!_server.TrySendPreparedControl(envelope.ToByteArray(), connection.Endpoint)) return false;
            _lastContextConfig[connection.ClientId] = stamp;
            var world = ResolveWorld(connection);
            // After a successful send, a new checkpoint schedule starts at the current tick and is
            // tagged with the stamp that was just delivered.
            var schedule = new DynamicFieldCheckpointSchedule(world.Environment, world.TimeBinding);
            schedule.Start(CurrentTickProvider?.Invoke() ?? 0);
            _fieldCheckpoints[connection.ClientId] = (stamp, schedule);
            return true;
        }

        /// <summary>
        /// Builds the context config message from the gate's sector snapshot, or from a minimal
        /// snapshot holding only the sector id when the gate returns none. Any ArgumentException
        /// raised while building becomes a FieldValidationException naming that sector's context
        /// config.
        /// </summary>
        internal ServerMessageProto BuildContextConfig(GameWorld world, ControlContextProto control)
        {
            try
            {
                var sectorConfig = _gate.BuildSectorConfigSnapshot(world.Context) ?? new SectorConfigProto { SectorId = control.SectorId };
                return ContextEnvironmentWire.Build(
                    control,
                    sectorConfig,
                    EntitySerializer.ToProto(world.LocationConfig),
                    world.TimeBinding,
                    world.Environment);
            }
            catch (ArgumentException ex)
            {
                throw new FieldValidationException($"sector[{control.SectorId}].context_config", ex.Message);
            }
        }

        /// <summary>
        /// True when the last delivered config stamp equals the connection's current context; false
        /// with no context or no delivered config.
        /// </summary>
        internal bool HasQueuedContextConfig(ALRALOR.Shared.Network.ClientConnection connection)
            => connection.ControlContext != null
                && _lastContextConfig.TryGetValue(connection.ClientId, out var stamp)
                && stamp == new ContextConfigStamp(
                    connection.ControlContext.SessionGeneration,
                    connection.ControlContext.Version,
                    connection.ControlContext.ShipInstanceId);

        /// <summary>
        /// Drops the delivered stamp, the attempt count and the checkpoint schedule together, so
        /// the next SendContextConfig starts from scratch.
        /// </summary>
        private void RearmContextConfig(uint clientId)
        {
            _fieldCheckpoints.Remove(clientId);
            _lastContextConfig.Remove(clientId);
            _contextConfigAttempts.Remove(clientId);
        }

        /// <summary>
        /// Sends due dynamic field checkpoints. The client must be accepted, must have a delivered
        /// config matching its current context, and must have a schedule tagged with that same
        /// stamp. Sends are unreliable and awaited one connection at a time.
        /// </summary>
        internal async Task SendDynamicFieldCheckpoints(ulong tick)
        {
            foreach (var connection in _connectionManager.GetAllConnections())
            {
                if (!connection.IsAccepted
                    || connection.ControlContext == null
                    || !HasQueuedContextConfig(connection)
                    || !_fieldCheckpoints.TryGetValue(connection.ClientId, out var state))
                    continue;
                var control = connection.ControlContext;
                if (state.Stamp != new ContextConfigStamp(
                    control.SessionGeneration,
                    control.Version,
                    control.ShipInstanceId))
                    continue;
                // The schedule decides whether a checkpoint is due at this tick; nothing is sent
                // otherwise.
                if (state.Schedule.TryBuild(control, tick, out var checkpoint))
                    await _server.SendAsync(checkpoint.ToByteArray(), connection.Endpoint,
                        OutboundKind.FieldCheckpoint, reliable: false);
            }
        }

        /// <summary>
        /// Ship-service confirms waiting for TickShipServices, per client, in arrival order.
        /// </summary>
        private readonly Dictionary<uint, List<ShipServiceConfirm>> _pendingShipServices = new();
        /// <summary>
        /// Last published service result per client, kept by Publish.
        /// </summary>
        private readonly Dictionary<uint, ShipServiceResult> _lastShipServiceResults = new();
        /// <summary>
        /// Validated insurance requests waiting for TickFleetInsurance, per client.
        /// </summary>
        private readonly Dictionary<uint, List<FleetInsuranceRequestProto>> _pendingInsurance = new();
        public event Action<ALRALOR.Shared.Network.ClientConnection, ShipServiceResult>? ShipServiceResultReady;
        internal ShipServiceResult? LastShipServiceResult(uint clientId) => _lastShipServiceResults.GetValueOrDefault(clientId);
        internal int PendingShipServiceCount(uint clientId) => _pendingShipServices.GetValueOrDefault(clientId)?.Count ?? 0;

        /// <summary>
        /// Bundle of everything a ship-service quote needs, filled by ResolveShipService once all
        /// of its checks pass.
        /// </summary>
        private sealed class ShipServiceContext
        {
            public GameWorld World = null!;
            public GameEntity Entity = null!;
            public F2StationServiceCatalog Catalog = null!;
            public F2ShipRuntimeStore Store = null!;
            public F2RuntimeKey Key;
            public F2FlightProfile Profile = null!;
            public StationAddress Station;
            public F2StationServiceEntry Entry = null!;
            public OwnedShipData Active = null!;
        }

        /// <summary>
        /// Resolves the docked F2 ship and station for a service. It returns null with a reason,
        /// checking in this order: "stale_context" for an unaccepted client or one without context
        /// or entity; "f2_disabled" when the catalog, entity, F2 runtime or fleet is missing;
        /// "stale_context" for a dead ship; "not_docked"; and "no_service".
        /// </summary>
        private ShipServiceContext? ResolveShipService(ALRALOR.Shared.Network.ClientConnection connection, out string reason)
        {
            reason = string.Empty;
            if (!connection.IsAccepted || connection.ControlContext == null || connection.EntityId is not { } entityId)
            { reason = "stale_context"; return null; }
            var world = ResolveWorld(connection); var entity = world.GetEntityById(checked((int)entityId) - 1);
            var catalog = world.F2Adapter?.ServiceCatalog; if (catalog == null || entity == null
                || !entity.hasPowerThermalRuntime || !entity.hasOwnedFleet)
            { reason = "f2_disabled"; return null; }
            if (entity.health.Current_HP <= 0) { reason = "stale_context"; return null; }
            var runtime = entity.powerThermalRuntime; var fleet = entity.ownedFleet.State;
            var c = new ShipServiceContext { World = world, Entity = entity, Catalog = catalog,
                Store = runtime.Store, Key = runtime.Key, Profile = runtime.Store.Profile(runtime.Key),
                Active = fleet.Ship(fleet.ActiveShipInstanceId) };
            // Docking needs both a docking lock and the Docked location state; docking or
            // undocking does not qualify.
            if (!entity.hasDockingLock || !entity.hasLocationContext
                || entity.locationContext.State != LocationState.Docked)
            { reason = "not_docked"; return null; }
            // The station address pairs the connection's sector with the station the entity is
            // docked at.
            c.Station = new StationAddress(connection.SectorId, entity.locationContext.StationIdOrZero);
            c.Entry = catalog.Resolve(c.Station);
            // The station must have a catalog entry and appear in the directory without a pending
            // restoration.
            if (c.Entry == null
                || !_stationDirectory.CaptureStations().Any(s => s.Address == c.Station && !s.IsRestorationPending))
            { reason = "no_service"; return null; }
            return c;
        }

        /// <summary>
        /// Checks that a message envelope matches the connection. Note that the generation is
        /// compared with the connection's own SessionGeneration, while version and ship come from
        /// its control context.
        /// </summary>
        private static bool ContextMatches(ALRALOR.Shared.Network.ClientConnection connection, ControlContextProto? envelope)
            => envelope != null && connection.ControlContext != null
               && envelope.SessionGeneration == connection.SessionGeneration
               && envelope.Version == connection.ControlContext.Version
               && envelope.ShipInstanceId == connection.ControlContext.ShipInstanceId;

        /// <summary>
        /// Builds a quote from the resolved context and the ship's F2 checkpoint. Free credits are
        /// the balance minus the reserved contract deposit; for example, 1000 balance with 300
        /// reserved gives 700.
        /// </summary>
        private ALRALOR.Shared.Personal.F2ServiceQuote BuildQuote(ALRALOR.Shared.Network.ClientConnection connection,
            ShipServiceContext c, F2ServiceKind kind, IReadOnlyList<string> repairItems, ulong operationNumber)
        {
            var entity = c.Entity;
            return ALRALOR.Shared.Personal.F2ServiceQuote.Build(new()
            {
                Catalog = c.Catalog, Station = c.Entry, Profile = c.Profile,
                ShipClass = c.Catalog.ShipClass(c.Active.HullId), Checkpoint = c.Store.Checkpoint(c.Key),
                Health = entity.health.Current_HP, MaxHealth = entity.health.Max_HP,
                FreeCredits = entity.wallet.CreditsBalance - entity.wallet.CreditsReservedDeposit,
                OperationNumber = operationNumber, Kind = kind, RepairItems = repairItems,
                SectorId = c.Station.SectorId, StationId = c.Station.StationId,
                ShipInstanceId = c.Active.ShipInstanceId, ControlVersion = connection.ControlContext!.Version
            });
        }

        /// <summary>
        /// Quotes a service for the next ledger operation. That is the ledger's high-water mark
        /// plus one, and 1 when the fleet has no ledger. An unresolvable ship yields a refused
        /// quote carrying the resolver's reason.
        /// </summary>
        internal ALRALOR.Shared.Personal.F2ServiceQuote BuildShipServiceQuote(ALRALOR.Shared.Network.ClientConnection connection,
            F2ServiceKind kind, IReadOnlyList<string>? repairItems = null)
        {
            var c = ResolveShipService(connection, out var refusal);
            if (c == null) return ALRALOR.Shared.Personal.F2ServiceQuote.Refused(kind, refusal);
            var operationNumber = (c.Entity.ownedFleet.State.ServiceLedger?.HighWater ?? 0UL) + 1;
            return BuildQuote(connection, c, kind, repairItems ?? Array.Empty<string>(), operationNumber);
        }

        /// <summary>
        /// Returns true and republishes a result only when the ledger classifies this operation
        /// number and digest as a duplicate. Any other decision, or a missing entity or ledger,
        /// returns false so the caller handles the request normally.
        /// </summary>
        internal bool TryReplayShipService(ALRALOR.Shared.Network.ClientConnection connection,
            ulong requestId, ulong operationNumber, string digest, out ShipServiceResult result)
        {
            result = null!;
            var entity = connection.EntityId is { } id ? ResolveWorld(connection).GetEntityById(checked((int)id) - 1) : null;
            var ledger = entity?.hasOwnedFleet == true ? entity.ownedFleet.State.ServiceLedger : null;
            if (ledger == null || ledger.Decide(operationNumber, digest, out var receipt) != F2ServiceLedgerDecision.Duplicate)
                return false;
            // The replayed result reports the wallet balance as it is now, together with the
            // stored receipt.
            result = new ShipServiceResult { RequestId = requestId, OperationNumber = operationNumber,
                Status = ShipServiceStatus.Duplicate, Receipt = receipt, CreditsAfter = entity!.wallet.CreditsBalance };
            Publish(connection, result); return true;
        }

        /// <summary>
        /// Records the result as the client's last, raises ShipServiceResultReady, then sends it.
        /// Receipt lines and any fresh quote go along with it.
        /// </summary>
        private void Publish(ALRALOR.Shared.Network.ClientConnection connection, ShipServiceResult result)
        {
            _lastShipServiceResults[connection.ClientId] = result;
            ShipServiceResultReady?.Invoke(connection, result);
            var message = new ShipServiceResultProto { RequestId = result.RequestId, OperationNumber = result.OperationNumber,
                Status = (ShipServiceStatusProto)result.Status, Reason = result.Reason, CreditsAfter = result.CreditsAfter,
                FreshQuote = result.FreshQuote == null ? null : ServiceQuoteWire(result.RequestId, result.FreshQuote) };
            if (result.Receipt != null)
            {
                message.Receipt = new ShipServiceReceiptProto { TotalCredits = result.Receipt.TotalCredits };
                message.Receipt.Lines.AddRange(result.Receipt.Lines.Select(l => new ShipServiceLineProto { ItemId = l.Item, Unit = l.Unit, Units = l.Units, Credits = l.Credits }));
            }
            SendServiceWire(connection, new ServerMessageProto { ShipServiceResult = message });
        }

        /// <summary>
        /// Queues a service confirm. A duplicate is replayed first, so it is answered even if the
        /// context has since changed. A stale context is refused at once; otherwise the confirm
        /// waits for TickShipServices.
        /// </summary>
        internal void QueueShipServiceConfirm(ALRALOR.Shared.Network.ClientConnection connection, ShipServiceConfirm confirm)
        {
            ArgumentNullException.ThrowIfNull(confirm);
            if (TryReplayShipService(connection, confirm.RequestId, confirm.OperationNumber, confirm.QuoteDigest, out _)) return;
            if (!ContextMatches(connection, confirm.Context))
            { Publish(connection, Refusal(confirm, "stale_context")); return; }
            if (!_pendingShipServices.TryGetValue(connection.ClientId, out var list))
                _pendingShipServices[connection.ClientId] = list = new();
            list.Add(confirm);
        }

        private static ShipServiceResult Refusal(ShipServiceConfirm confirm, string reason,
            ALRALOR.Shared.Personal.F2ServiceQuote? fresh = null)
            => new() { RequestId = confirm.RequestId, OperationNumber= confirm.OperationNumber,
                Status = ShipServiceStatus.Refused, Reason = reason, FreshQuote = fresh };

        /// <summary>
        /// Runs queued service confirms. Each client's bucket is removed before it runs, so
        /// confirms added while it runs wait for the next tick. Confirms of clients without a
        /// connection are dropped. Each confirm is executed in order and its result published.
        /// </summary>
        public void TickShipServices(double serverNowMs)
        {
            foreach (var bucket in _pendingShipServices.ToArray())
            {
                _pendingShipServices.Remove(bucket.Key);
                var connection = _connectionManager.GetClient(bucket.Key);
                if (connection == null) continue;
                foreach (var confirm in bucket.Value)
                    Publish(connection, ExecuteShipService(connection, confirm, (long)serverNowMs));
            }
        }

        /// <summary>
        /// Converts a quote to wire form. The hex digest becomes raw bytes, and a null catalog
        /// revision or ship id becomes an empty string.
        /// </summary>
        internal static ShipServiceQuoteProto ServiceQuoteWire(ulong requestId, ALRALOR.Shared.Personal.F2ServiceQuote quote)
        {
            var wire = new ShipServiceQuoteProto { RequestId = requestId, Ok = quote.Ok, Reason = quote.Reason,
                OperationNumber = quote.OperationNumber, CatalogRevision = quote.CatalogRevision ?? string.Empty,
                SectorId = quote.SectorId, StationId = quote.StationId, ShipInstanceId = quote.ShipInstanceId ?? string.Empty,
                Kind = (ShipServiceKindProto)quote.Kind, TotalCredits = quote.TotalCredits,
                FreeCredits = quote.FreeCredits, Partial = quote.Partial,
                Digest = Google.Protobuf.ByteString.CopyFrom(Convert.FromHexString(quote.Digest)) };
            wire.Lines.AddRange(quote.Lines.Select(l => new ShipServiceLineProto { ItemId = l.ItemId, Unit = l.Unit,
                Units = l.Units, Before = l.Before, After = l.After, Credits = l.Credits }));
            return wire;
        }

        /// <summary>
        /// Sends a service message with the ordinary context attached. Over 65536 bytes, it is
        /// replaced by a refusal with reason "message_too_big" that keeps the request id and
        /// operation number. If even that does not fit, nothing is sent.
        /// </summary>
        internal void SendServiceWire(ALRALOR.Shared.Network.ClientConnection connection, ServerMessageProto message)
        {
            message.ControlContext = ControlContextWire.Ordinary(connection.ControlContext);
            if (message.CalculateSize() > 65536)
            {
                _logger.LogWarning("F2: сообщение услуги превышает предел {Limit}", 65536);
                var requestId = message.ShipServiceQuote?.RequestId ?? message.ShipServiceResult?.RequestId ?? 0UL;
                var operationNumber = message.ShipServiceQuote?.OperationNumber ?? message.ShipServiceResult?.OperationNumber ?? 0UL;
                message = new ServerMessageProto { ControlContext = message.ControlContext,
                    ShipServiceResult = new ShipServiceResultProto { RequestId = requestId, OperationNumber = operationNumber,
                        Status = ShipServiceStatusProto.ShipServiceStatusRefused, Reason = "message_too_big" }};
            }
            if (message.CalculateSize() <= 65536)
                _server.SendAsync(message.ToByteArray(), connection.Endpoint);
        }

        /// <summary>
        /// Returns true when the message carries a service confirm or quote request; such a message
        /// is consumed even when the client is not accepted. A confirm takes precedence over a
        /// quote request.
        /// </summary>
        private bool TryHandleShipServiceWire(ClientMessageProto message, IPEndPoint endpoint)
        {
            if (message.ShipServiceConfirm == null && message.ShipServiceQuoteRequest == null) return false;
            var connection = _connectionManager.GetClient(endpoint);
            if (connection?.IsAccepted != true) return true;
            if (message.ShipServiceConfirm is { } confirm)
                QueueShipServiceConfirm(connection, new ShipServiceConfirm { RequestId = confirm.RequestId,
                    OperationNumber = confirm.OperationNumber, QuoteDigest = Convert.ToHexString(confirm.QuoteDigest.ToByteArray()).ToLowerInvariant(),
                    Kind = (F2ServiceKind)confirm.Kind, RepairItems = confirm.RepairItems.ToArray(), Context = message.ControlContext?.Clone() });
            else
            {
                var request = message.ShipServiceQuoteRequest;
                // A quote request with a mismatched context gets a "stale_context" refusal instead
                // of a computed quote.
                var quote = ContextMatches(connection, message.ControlContext)
                    ? BuildShipServiceQuote(connection, (F2ServiceKind)request.Kind, request.RepairItems.ToArray())
                    : ALRALOR.Shared.Personal.F2ServiceQuote.Refused((F2ServiceKind)request.Kind, "stale_context");
                SendServiceWire(connection, new ServerMessageProto { ShipServiceQuote = ServiceQuoteWire(request.RequestId, quote) });
            }
            return true;
        }

        /// <summary>
        /// Picks where an insured replacement ship appears. It uses the last docked station if that
        /// station is active. Otherwise it takes the start world's first station that is active in
        /// the start sector, preferring the SuppressWelcomeDuringFtue one and then the lowest id.
        /// It returns null when none qualifies. The pose is docked at the station's position.
        /// </summary>
        private PersonalShipPose? ResolveInsurancePlacement(GameEntity player)
        {
            var stations = _stationDirectory.CaptureStations().Where(s => !s.IsRestorationPending).ToArray();
            var last = player.hasPilotIdentity ? player.pilotIdentity.LastDock : null;
            var current = last == null ? null
                : stations.FirstOrDefault(s => s.Address.SectorId == last.SectorId && s.Address.StationId == last.StationId);
            if (current == null)
            {
                var fallbackWorld = _worldManager?.StartWorld ?? _gameWorld;
                var startingSectorId = fallbackWorld.LocationConfig.Sector?.SectorId ?? 0;
                var fallback = fallbackWorld.Context.GetEntities(GameMatcher.StationConfig)
                    .OrderByDescending(s => s.stationConfig.SuppressWelcomeDuringFtue)
                    .ThenBy(s => s.stationConfig.Id)
                    .FirstOrDefault(s => stations.Any(entry => entry.Address.SectorId == startingSectorId
                        && entry.Address.StationId == s.stationConfig.Id));
                if (fallback == null) return null;
                current = stations.Single(s => s.Address.SectorId == startingSectorId && s.Address.StationId == fallback.stationConfig.Id);
            }
            return new(current.Address.SectorId, current.Position.X, current.Position.Y, 0, 0, 0, 0, true, current.Address.StationId);
        }

        /// <summary>
        /// Insurance preview for F2 entities whose adapter has a service catalog. It is null
        /// without either, or when no placement station exists.
        /// </summary>
        private ALRALOR.Shared.Proto.InsurancePreviewProto? BuildInsurancePreview(GameEntity player, F2GameAdapterOptions? options)
        {
            if (!player.hasPowerThermalRuntime || options?.ServiceCatalog == null) return null;
            var placement = ResolveInsurancePlacement(player);
            if (placement == null) return null;
            return new ALRALOR.Shared.Proto.InsurancePreviewProto
            {
                PlacementSectorId = placement.SectorId,
                PlacementStationId = placement.StationId,
                FuelFloor = new ALRALOR.Shared.Proto.ServiceRatioProto
                {
                    Num = options.ServiceCatalog.FuelFloorNum,
                    Den = options.ServiceCatalog.FuelFloorDen
                }
            };
        }

        /// <summary>
        /// Builds a successful insurance result from a retirement receipt. The new ship number is
        /// the highest starter preset number, plus the receipt's index among retired ships, plus
        /// one. For example, with starter numbers up to 3, the first retired record gives ship 4
        /// and the second gives 5.
        /// </summary>
        private static FleetInsuranceResultProto InsuranceReceipt(OwnedFleetData fleet, F2RetirementReceiptV1 receipt)
        {
            var result = new FleetInsuranceResultProto { OperationId = receipt.OperationId, Success = true,
                RetiredShipInstanceId = receipt.RetiredShipInstanceId, NewShipInstanceId = receipt.ReplacementShipInstanceId,
                NewShipNumber = ALRALOR.Shared.Ships.FixedShipPresets.CreateStarter("insurance").Max(s => s.Number)
                    + fleet.RetiredShips.FindIndex(r => r.Receipt.OperationId == receipt.OperationId) + 1,
                ControlChanged = receipt.WasActive };
            result.Settled.AddRange(receipt.Settled.Select(s => new FleetInsuranceSettlementProto { ContractId = s.ContractId, Outcome = s.Outcome }));
            return result;
        }

        /// <summary>
        /// A successful result that changed control carries a full copy of the new context; any
        /// other result carries the ordinary form. Over the size limit, a bare "message_too_big"
        /// result replaces it. Config and descriptor are resent only when the final result
        /// succeeded with control changed.
        /// </summary>
        private void SendInsuranceResult(ALRALOR.Shared.Network.ClientConnection connection, FleetInsuranceResultProto result)
        {
            var envelope = new ServerMessageProto { FleetInsuranceResult = result,
                ControlContext = result.Success && result.ControlChanged ? connection.ControlContext?.Clone() : ControlContextWire.Ordinary(connection.ControlContext) };
            if (envelope.CalculateSize() > 65536)
            {
                _logger.LogWarning("F2: итог страховки превышает предел надёжного канала");
                result = new FleetInsuranceResultProto { OperationId = result.OperationId, Reason = "message_too_big" };
                envelope.FleetInsuranceResult = result;
                envelope.ControlContext = ControlContextWire.Ordinary(connection.ControlContext);
            }
            _server.SendAsync(envelope.ToByteArray(), connection.Endpoint);
            if (result.Success && result.ControlChanged) { SendContextConfig(connection); SendF2Descriptor(connection); }
        }

        /// <summary>
        /// Replays a completed insurance operation by finding a retired ship whose receipt has the
        /// same operation id. It returns false when there is no entity, fleet or match.
        /// </summary>
        private bool TryReplayInsurance(ALRALOR.Shared.Network.ClientConnection connection, FleetInsuranceRequestProto request)
        {
            if (!connection.EntityId.HasValue) return false;
            var entity = ResolveWorld(connection).GetEntityById(checked((int)connection.EntityId.Value) - 1);
            var fleet = entity?.hasOwnedFleet == true ? entity.ownedFleet.State : null;
            var retired = fleet?.RetiredShips?.FirstOrDefault(r => r.Receipt.OperationId == request.OperationId);
            if (retired == null) return false;
            SendInsuranceResult(connection, InsuranceReceipt(fleet!, retired.Receipt));
            return true;
        }

        /// <summary>
        /// Handles an insurance request and returns true whenever one is present. A known operation
        /// id is replayed before any validation. A new id must be exactly 32 hex digits and arrive
        /// with a matching context, or it is refused; valid requests are queued.
        /// </summary>
        private bool TryHandleInsuranceWire(ClientMessageProto message, IPEndPoint endpoint)
        {
            if (message.FleetInsuranceRequest == null) return false;
            var connection = _connectionManager.GetClient(endpoint);
            if (connection?.IsAccepted != true) return true;
            var request = message.FleetInsuranceRequest;
            if (TryReplayInsurance(connection, request)) return true;
            string? reason = request.OperationId.Length == 32 && request.OperationId.All(Uri.IsHexDigit)
                ? (ContextMatches(connection, message.ControlContext) ? null : "stale_context") : "invalid_operation";
            if (reason != null) { SendInsuranceResult(connection, new() { OperationId = request.OperationId, Reason = reason }); return true; }
            if (!_pendingInsurance.TryGetValue(connection.ClientId, out var pending)) _pendingInsurance[connection.ClientId] = pending = new();
            pending.Add(request.Clone());
            return true;
        }

        /// <summary>
        /// Runs queued insurance requests. A missing client or entity discards the bucket. Docking
        /// or undocking postpones it with the bucket kept. Otherwise the bucket is removed and each
        /// request runs, with a replay check first so a repeat of an operation earlier in the same
        /// batch is answered from its receipt.
        /// </summary>
        public void TickFleetInsurance(double serverNowMs)
        {
            foreach (var bucket in _pendingInsurance.ToArray())
            {
                var connection = _connectionManager.GetClient(bucket.Key);
                if (connection?.IsAccepted != true || !connection.EntityId.HasValue) { _pendingInsurance.Remove(bucket.Key); continue; }
                var entity = ResolveWorld(connection).GetEntityById(checked((int)connection.EntityId.Value) - 1);
                if (entity == null) { _pendingInsurance.Remove(bucket.Key); continue; }
                if (entity.hasLocationContext && entity.locationContext.State is LocationState.Docking or LocationState.Undocking) continue;
                _pendingInsurance.Remove(bucket.Key);
                foreach (var request in bucket.Value)
                    if (!TryReplayInsurance(connection, request)) ExecuteInsurance(connection, request, (long)serverNowMs);
            }
        }

        /// <summary>
        /// Stamps the F2 store of each world that has an adapter with the tick that later
        /// transition facts are attributed to.
        /// </summary>
        public void SetF2TransitionTick(ulong tick)
        {
            if (_worldManager != null)
            {
                foreach (var world in _worldManager.Worlds.Values)
                    if (world.F2Adapter != null) world.F2Adapter.Store.TransitionWorldTick = tick;
            }
            else if (_gameWorld.F2Adapter != null) _gameWorld.F2Adapter.Store.TransitionWorldTick = tick;
        }

        /// <summary>
        /// Sends F2 transition facts for each accepted client whose control context has an F2
        /// binding. Facts for the entity's runtime key are drained from the store and packed into
        /// envelopes under the current context; each send is awaited in turn.
        /// </summary>
        public async Task FlushF2Transitions()
        {
            foreach (var connection in _connectionManager.GetAllConnections().Where(c =>
                         c.IsAccepted && c.EntityId.HasValue && c.ControlContext?.F2 != null))
            {
                var world = ResolveWorld(connection);
                var entity = world.GetEntityById(checked((int)connection.EntityId!.Value) - 1);
                if (entity?.hasPowerThermalRuntime != true || world.F2Adapter == null) continue;
                var key = entity.powerThermalRuntime.Key;
                var facts = world.F2Adapter.Store.DrainTransitions(key);
                foreach (var envelope in F2TransitionWire.Pack(connection.ControlContext!, key.ShipInstanceId,
                             facts))
                    await _server.SendAsync(envelope.ToByteArray(), connection.Endpoint);
            }
        }

        /// <summary>
        /// Records the current navigation target into the navigation store. With no target, null is
        /// captured. A target that is no longer valid is captured as kind None. A contract needs
        /// the matching active, non-failed contract; a project needs to be targetable and present
        /// in the catalog, and is stored by world object key.
        /// </summary>
        internal void CaptureNavigation(GameEntity entity)
        {
            if (_navigationStore == null) return;
            PersonalNavigationState? captured = null;
            if (entity.hasCurrentTarget)
            {
                var current = entity.currentTarget;
                captured = new PersonalNavigationState(PersonalNavigationKind.None, 0, null);
                if (current.Kind == TargetKind.Contract && entity.hasActiveContract
                    && entity.activeContract.ContractId == current.ContractId
                    && entity.activeContract.State != ContractLifecycleState.Failed)
                    captured = new PersonalNavigationState(PersonalNavigationKind.Contract, current.ContractId, null);
                if (current.Kind == TargetKind.Project && entity.hasRestorationProjects
                    && entity.restorationProjects.CanBeTarget(current.ProjectId)
                    && (_restorationCatalog?.TryGetByProjectId(current.ProjectId, out var record) ?? false))
                    captured = new PersonalNavigationState(PersonalNavigationKind.Project, 0, record.WorldObjectKey.ToString());
            }
            _navigationStore.CaptureNavigation(captured);
        }

        /// <summary>
        /// Restores the saved navigation target in the personal profile, and only when the entity
        /// has no target yet. The target is first set to None and then replaced only if the saved
        /// contract or project is still valid. The entity is marked dirty even when only None
        /// results.
        /// </summary>
        private void RestoreNavigation(GameEntity entity)
        {
            if (!_isPersonalProfile || entity.hasCurrentTarget) return;
            var saved = _playerSessionSeedProvider?.Invoke()?.NavigationTarget;
            if (saved == null) return;
            entity.ReplaceCurrentTarget(TargetKind.None, 0, 0);
            if (saved.Kind == PersonalNavigationKind.Contract && entity.hasActiveContract
                && entity.activeContract.ContractId == saved.ContractId
                && entity.activeContract.State != ContractLifecycleState.Failed)
                entity.ReplaceCurrentTarget(TargetKind.Contract, 0, saved.ContractId);
            if (saved.Kind == PersonalNavigationKind.Project && WorldObjectKey.TryParse(saved.ProjectKey, out var key)
                && (_restorationCatalog?.TryGetByWorldObjectKey(key, out var record) ?? false)
                && entity.hasRestorationProjects && entity.restorationProjects.CanBeTarget(record.ProjectId))
                entity.ReplaceCurrentTarget(TargetKind.Project, record.ProjectId, 0);
            entity.MarkPlayerSessionDirty();
        }

        internal Action<uint, ServerMessageProto>? SkyInputsHookForTest { get; set; }

        /// <summary>
        /// Sorted sector ids used for demo sky inputs; empty unless WireSkyCatalog recognises the
        /// demo galaxy.
        /// </summary>
        private int[] _demoSkySectors = Array.Empty<int>();

        /// <summary>
        /// Connects the sky catalog to the gate. Demo sky sectors are set only for one particular
        /// galaxy id with exactly four sectors, all enabled and all loaded. The gate gets a
        /// per-sector sky binding and each sector's speed of light.
        /// </summary>
        private void WireSkyCatalog(SkyCatalog? catalog, GameWorldManager manager)
        {
            if (catalog == null) return;
            _skyCatalog = catalog;
            var galaxy = manager.Manifest;
            if (galaxy.GalaxyId == "nachalo" && galaxy.Sectors.Length == 4
                && manager.Worlds.Count == 4
                && galaxy.Sectors.All(entry => entry.Enabled && manager.Worlds.ContainsKey(entry.SectorId)))
                _demoSkySectors = manager.Worlds.Keys.OrderBy(id => id).ToArray();
            _gate.SkyBindingForSector = sectorId => SkyWire.BindingFor(catalog, sectorId);
            _gate.SectorCPrimeMps = manager.Worlds.ToDictionary(pair => pair.Key, pair => pair.Value.SpeedOfLight);
        }

        /// <summary>
        /// Sends the sky inputs for the client's sector, except on relay endpoints that apply an
        /// MTU cap or when the catalog yields no payload.
        /// </summary>
        internal void SendSkyInputs(ALRALOR.Shared.Network.ClientConnection connection)
        {
            if (_skyCatalog == null || WebSocketRelay.ShouldApplyMtuCap(connection.Endpoint)) return;
            var payload = SkyWire.BuildInputsMessage(_skyCatalog, connection.SectorId);
            if (payload == null) return;
            _server.SendAsync(payload.ToByteArray(), connection.Endpoint);
            SkyInputsHookForTest?.Invoke(connection.ClientId, payload);
        }

        /// <summary>
        /// Sends demo sky inputs unreliably on the control channel, only when the context's sector
        /// equals the connection's sector and the endpoint is not MTU-capped. If the envelope
        /// exceeds 65536 bytes, the input list is cleared and the envelope is still sent.
        /// </summary>
        private void SendDemoSkyInputs(ALRALOR.Shared.Network.ClientConnection connection)
        {
            if (WebSocketRelay.ShouldApplyMtuCap(connection.Endpoint)
                || connection.ControlContext is not { } control
                || control.SectorId != connection.SectorId)
                return;
            var envelope = new ServerMessageProto
            {
                ControlContext = ControlContextWire.Ordinary(control),
                DemoSkyInputs = SkyWire.BuildDemoInputs(_skyCatalog, connection.SectorId, _demoSkySectors)
            };
            if (envelope.CalculateSize() > 65536)
                envelope.DemoSkyInputs.Inputs.Clear();
            _server.SendAsync(envelope.ToByteArray(), connection.Endpoint, OutboundKind.Control, reliable: false);
        }

        /// <summary>
        /// Answers a fleet sky prepare request, only for accepted clients that negotiated the
        /// feature and hold a context. The response always carries the request id; its reason is
        /// empty on success. It is dropped if it cannot be made to fit the size limit.
        /// </summary>
        private void HandleFleetSkyPrepare(
            FleetSkyPrepareRequestProto request,
            ControlContextProto? sourceContext,
            IPEndPoint endpoint)
        {
            var connection = _connectionManager.GetClient(endpoint);
            if (connection?.IsAccepted != true
                || !connection.FleetSkyPrepareNegotiated
                || connection.ControlContext is not { } currentContext)
                return;

            var response = new FleetSkyPrepareResponseProto { RequestId = request.RequestId };
            response.Reason = ResolveFleetSkyPreparation(request, sourceContext, connection, currentContext, response);
            var envelope = new ServerMessageProto
            {
                ControlContext = ControlContextWire.Ordinary(currentContext),
                FleetSkyPrepare = response
            };
            if (FitFleetSkyPreparationEnvelope(envelope))
                _server.TrySendPreparedControl(envelope.ToByteArray(), endpoint);
        }

        /// <summary>
        /// Checks a sky preparation request and fills the response's ship id and sky input on
        /// success, returning "" in that case. Checks run in order: context, request fields, source
        /// ship state, fleet version, target ship, target sector, sky data. The first failure's
        /// reason is returned.
        /// </summary>
        private string ResolveFleetSkyPreparation(
            FleetSkyPrepareRequestProto request,
            ControlContextProto? sourceContext,
            ALRALOR.Shared.Network.ClientConnection connection,
            ControlContextProto currentContext,
            FleetSkyPrepareResponseProto response)
        {
            if (sourceContext == null
                || sourceContext.SessionGeneration != currentContext.SessionGeneration
                || sourceContext.Version != currentContext.Version
                || sourceContext.ShipInstanceId != currentContext.ShipInstanceId)
                return "stale_context";
            // A request id of 0, a non-positive expected sector, or an empty ship id is rejected
            // as "invalid_request".
            if (request.RequestId == 0 || request.ExpectedSectorId <= 0 || string.IsNullOrEmpty(request.ShipInstanceId))
                return "invalid_request";

            // The source entity is looked up only when the context's sector is the sector the
            // connection is in.
            var source = currentContext.SectorId == connection.SectorId && connection.EntityId.HasValue
                ? ResolveWorld(connection).GetEntityById(checked((int)connection.EntityId.Value) - 1)
                : null;
            if (source?.hasOwnedFleet != true
                || !source.hasLocationContext
                || !source.hasHealth
                || source.health.Current_HP <= 0
                || source.locationContext.State is LocationState.Docking or LocationState.Undocking)
                return "source_unavailable";
            var fleet = source.ownedFleet.State;
            // The fleet itself must still match the context; a fleet that moved to another active
            // ship or version is stale even if the envelope matched.
            if (fleet.ActiveShipInstanceId != currentContext.ShipInstanceId
                || fleet.ControlVersion != currentContext.Version)
                return "stale_context";

            var target = fleet.Ships.Find(ship => ship.ShipInstanceId == request.ShipInstanceId);
            var pose = target?.Pose;
            // The target must be a different ship from the active one, with a finite saved pose.
            if (pose == null || !pose.IsFinite || target!.ShipInstanceId == fleet.ActiveShipInstanceId)
                return "target_unavailable";
            if (pose.SectorId != request.ExpectedSectorId) return "target_changed";
            if (_worldManager == null
                || !_worldManager.Worlds.ContainsKey(pose.SectorId)
                || _skyCatalog == null
                || SkyWire.InputForSector(_skyCatalog, pose.SectorId) is not { } skyInput)
                return "sky_unavailable";

            response.ShipInstanceId = target.ShipInstanceId;
            response.Input = skyInput;
            return string.Empty;
        }

        /// <summary>
        /// Returns true when the envelope fits in 65536 bytes. Otherwise it strips the sky input
        /// and ship id, sets the reason to "response_too_large", and returns whether the smaller
        /// envelope fits. The envelope is changed in place.
        /// </summary>
        internal static bool FitFleetSkyPreparationEnvelope(ServerMessageProto envelope)
        {
            if (envelope.CalculateSize() <= 65536) return true;
            envelope.FleetSkyPrepare!.Input = null;
            envelope.FleetSkyPrepare.ShipInstanceId = string.Empty;
            envelope.FleetSkyPrepare.Reason = "response_too_large";
            return envelope.CalculateSize() <= 65536;
        }

        public event Action<RestorationCatalogEntry>? RestorationProjectLaunched;
        public event Action<uint, ulong>? OnClientAck;
        public event Action<IPEndPoint>? OnClientDisconnect;
        public ContractAcceptSystem AcceptSystem => _startSystems.Accept;
        public ContractAbandonSystem AbandonSystem => _startSystems.Abandon;
        public ContractCompleteSystem CompleteSystem => _startSystems.Complete;
        public DockingSystem Docking => _startSystems.Docking;
        internal AvailableContractsLifecycleSystem ContractsLifecycle => _startSystems.ContractsLifecycle;

        public PlayerSessionSnapshotCadenceSystem Cadence => _startSystems.Cadence;

        public WorldSnapshotInitialSyncGate Gate => _gate;

        public StationProximityEmissionSystem ProximityEmission => _startSystems.ProximityEmission;

        /// <summary>
        /// Closures queued by ProcessMessage and EnqueueDisconnect, run in order by UpdateAsync.
        /// </summary>
        private readonly ConcurrentQueue<Func<Task>> _messageQueue = new();

        /// <summary>
        /// Per-sector session systems keyed by sector id. With a single world there is one entry,
        /// keyed by its sector id or 0 when it has none.
        /// </summary>
        private readonly Dictionary<int, WorldSessionSystems> _worldSystems = new();

        public bool IsPersonalProfile => _personalProfile;

        /// <summary>
        /// Wires services and stores according to the profile. The personal profile keeps
        /// navigation and pose stores and builds restoration and contract offer helpers; other
        /// profiles use a shared public wear store. A world manager adds per-sector systems, gate
        /// readiness and migration.
        /// </summary>
        public MessageProcessor(
            ILogger<MessageProcessor> logger,
            ConnectionManager connectionManager,
            GameWorld gameWorld,
            UdpServer server,
            bool allowRestart = false,
            int inboundQueueCapacity = DefaultInboundQueueCapacity,
            GameWorldManager? worldManager = null,
            bool gatesAllOpen = false,
            bool isPersonalProfile = false,
            RestorationCatalog? restorationCatalog = null,
            IObjectDiscoveryStore? objectDiscoveryStore = null,
            Func<PlayerSessionSeed?>? playerSessionSeedProvider = null,
            Action<GameEntity>? contractRewardDurableMoment = null,
            IRestorationProgressStore? restorationProgressStore = null,
            IContractProgressStore? contractProgressStore = null,
            bool gateReadinessRequiresClientAck = true,
            ContractOfferCatalog? contractOfferCatalog = null,
            Func<ALRALOR.Shared.Paint.LivingPaintShipState>? shipWearStateProvider = null,
            Action<GameWorld, GameEntity>? livingPaintShipBinder = null,
            IPersonalShipPoseStore? shipPoseStore = null,
            bool fleetSwitchEnabled = true,
            IPersonalNavigationStore? navigationStore = null,
            SkyCatalog? skyCatalog = null)
        {
            _logger = logger;
            _connectionManager = connectionManager;
            _gameWorld = gameWorld;
            _server = server;
            _allowRestart = allowRestart;
            _fleetSwitchEnabled = fleetSwitchEnabled;
            _isPersonalProfile = isPersonalProfile;
            // Outside the personal profile the navigation store is dropped, even if one was
            // supplied.
            _navigationStore = isPersonalProfile ? navigationStore : null;
            _inboundQueueCapacity = Math.Max(1, inboundQueueCapacity);
            _personalProfile = isPersonalProfile;
            _gateReadinessRequiresClientAck = gateReadinessRequiresClientAck;
            _playerSessionSeedProvider = playerSessionSeedProvider;
            _shipWearStateProvider = shipWearStateProvider;
            _livingPaintShipBinder = livingPaintShipBinder;
            // With no external wear provider in a non-personal profile, one public wear store is
            // created and registered as the living-paint contact sink of the start world and every
            // managed world.
            if (!isPersonalProfile && shipWearStateProvider == null)
            {
                _publicWearState = new SessionShipWearStore();
                gameWorld.SetDefaultLivingPaintContactSink(_publicWearState);
                if (worldManager != null) foreach (var world in worldManager.Worlds.Values) world.SetDefaultLivingPaintContactSink(_publicWearState);
            }
            _shipPoseStore = isPersonalProfile ? shipPoseStore : null;
            _contractRewardDurableMoment = contractRewardDurableMoment;
            _contractProgressStore = contractProgressStore;
            _restorationCatalog = restorationCatalog;
            // Missing discovery and progress stores fall back to in-memory stores.
            _objectDiscoveryStore = objectDiscoveryStore ?? new InMemoryObjectDiscoveryStore();
            _restorationProgressStore = restorationProgressStore ?? new InMemoryRestorationProgressStore();
            // The restoration initializer exists only in the personal profile with a catalog.
            _restorationProjectsInitializer = isPersonalProfile && restorationCatalog != null
                ? new RestorationProjectsInitializer(restorationCatalog, _objectDiscoveryStore, _restorationProgressStore)
                : null;
            _worldManager = worldManager;
            _stationDirectory = new RuntimeStationDirectory(gameWorld, worldManager, restorationCatalog);
            _offerCatalog = contractOfferCatalog ?? ALRALOR.Server.Config.ContractOfferCatalogLoader.LoadDefault();
            _routes = new RuntimeRouteQuery(gameWorld, worldManager, _stationDirectory, gatesAllOpen);
            _personalOffers = isPersonalProfile
                ? new PersonalContractOfferPolicy(
                    _offerCatalog,
                    _stationDirectory.CaptureStations,
                    (player, origin, destination) => _routes.FindStationRoute(player, origin, destination)?.DistanceMeters,
                    new ContractOfferIdAllocator())
                : null;

            // The start world of the manager must be the very instance passed as gameWorld;
            // otherwise construction fails with ArgumentException.
            if (worldManager != null && !ReferenceEquals(gameWorld, worldManager.StartWorld))
                throw new ArgumentException(
                    "gameWorld must be the start-sector world of the GameWorldManager.",
                    nameof(gameWorld));

            // Server disconnects go through the same queue as messages, so they are handled in
            // order on the update loop.
            _server.ClientDisconnected += EnqueueDisconnect;

            // Lets the transport look up a client's current control context by endpoint.
            _server.ControlContextProvider = endpoint => _connectionManager.GetClient(endpoint)?.ControlContext;

            _gate = new WorldSnapshotInitialSyncGate();
            // Each sector's environment hash comes from its world, or from the single world when
            // there is no manager.
            _gate.EnvironmentRefForSector = sectorId => (worldManager?.GetWorld(sectorId) ?? gameWorld).Environment.Sha256;
            if (worldManager != null)
            {
                foreach (var pair in worldManager.Worlds)
                    _worldSystems[pair.Key] = CreateWorldSystems(pair.Value, gatesAllOpen);

                // The start sector's systems back the public Accept, Docking and other properties.
                _startSystems = _worldSystems[worldManager.StartSectorId];

                // Sector names keyed by sector id, each copy including the native-locale name.
                var destNamesByLocale = new Dictionary<int, IReadOnlyDictionary<string, string>>();
                foreach (var entry in worldManager.Manifest.Sectors)
                    destNamesByLocale[entry.SectorId] = NativeNameMap.CopyWithNative(entry.NameByLocale, entry.NativeLocale);

                _gate.DestinationSectorNamesByLocale = destNamesByLocale;
                _gate.RegionNamesByLocale = NativeNameMap.CopyWithNative(worldManager.Manifest.NameByLocale, worldManager.Manifest.NativeLocale);
                _gate.ProjectAllRoutesOperational = gatesAllOpen;
                WireSkyCatalog(skyCatalog, worldManager);

                // Gate readiness warm-up lasts 2400 ms in the personal profile and 2000 ms
                // otherwise.
                _gateReadiness = new GateReadinessSystem(
                    logger, worldManager, connectionManager, gatesAllOpen,
                    _gate, DispatchSectorPreview,
                    warmupDurationMs: isPersonalProfile ? 2400 : 2000,
                    previewContextProvider: clientId => connectionManager.GetClient(clientId)?.ControlContext);

                // Migration only moves clients once the readiness system reports them ready.
                _migration = new SectorMigrationSystem(
                    logger, worldManager, connectionManager, this, server, _gate, gatesAllOpen,
                    readinessGate: _gateReadiness.IsReady);
            }
            else
            {
                _startSystems = CreateWorldSystems(gameWorld);
                _worldSystems[gameWorld.LocationConfig.Sector?.SectorId ?? 0] = _startSystems;
            }
        }

        /// <summary>
        /// Advances migration. Then, when any binder, pose store or public wear store exists, it
        /// rebinds living paint and captures the active ship for each accepted client with a live
        /// entity. Pose capture additionally needs a pose store and an entity with transform and
        /// velocity.
        /// </summary>
        public void TickSectorMigration(double serverNowMs)
        {
            _migration?.Tick(serverNowMs);

            if (_livingPaintShipBinder == null && _shipPoseStore == null && _publicWearState == null) return;
            foreach (var connection in _connectionManager.GetAllConnections())
            {
                if (!connection.IsAccepted) continue;
                if (!connection.EntityId.HasValue) continue;
                var world = ResolveWorld(connection);
                var entity = world.GetEntityById((int)connection.EntityId.Value - 1);
                if (entity == null) continue;
                BindLivingPaintShip(world, entity);
                if (_shipPoseStore == null || !entity.hasTransform2D || !entity.hasVelocity) continue;
                FleetActivation.CaptureActive(entity, connection.SectorId);
                // A store that can capture whole fleet ships takes the active ship with the
                // control version; other stores take a single pose.
                if (_shipPoseStore is IPersonalFleetCaptureStore capture && entity.hasOwnedFleet)
                    capture.CaptureShip(entity.ownedFleet.State.Ship(entity.ownedFleet.State.ActiveShipInstanceId),
                        entity.ownedFleet.State.ControlVersion);
                else _shipPoseStore.CapturePose(CaptureShipPose(connection.SectorId, entity));
            }
        }

        /// <summary>
        /// Persists navigation and ship pose before a player entity is destroyed. Navigation is
        /// written first, and a failure there is logged without stopping the pose write. Pose
        /// failures are logged as well, so disconnect handling continues.
        /// </summary>
        internal void PersistShipPoseBeforeDestroy(ALRALOR.Shared.Network.ClientConnection connection, GameEntity entity)
        {
            CaptureNavigation(entity);
            try { _navigationStore?.PersistNavigation(); }
            catch (Exception ex) { _logger.LogError(ex, "Навигация Personal при отключении не записана"); }
            if (_shipPoseStore == null || !entity.hasTransform2D || !entity.hasVelocity) return;
            try
            {
                FleetActivation.CaptureActive(entity, connection.SectorId);
                if (_shipPoseStore is IPersonalFleetCaptureStore capture && entity.hasOwnedFleet)
                    capture.CaptureShip(entity.ownedFleet.State.Ship(entity.ownedFleet.State.ActiveShipInstanceId),
                        entity.ownedFleet.State.ControlVersion);
                else
                    _shipPoseStore.CapturePose(CaptureShipPose(connection.SectorId, entity));
                _shipPoseStore.PersistPose();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Поза корабля при отключении не записана: clientId={ClientId}",
                    connection.ClientId);
            }
        }

        /// <summary>
        /// Snapshot of position, heading and velocities. The pose counts as docked only when the
        /// location state is not InFlight and a nonzero station id is set; otherwise the station id
        /// is 0.
        /// </summary>
        private static PersonalShipPose CaptureShipPose(int sectorId, GameEntity entity)
        {
            var position = entity.transform2D.Position;
            var velocity = entity.velocity.Linear;
            var docked = entity.hasLocationContext
                && entity.locationContext.State != LocationState.InFlight
                && entity.locationContext.StationIdOrZero != 0;
            return new PersonalShipPose(
                sectorId,
                position.X,
                position.Y,
                entity.transform2D.Rotation,
                velocity.X,
                velocity.Y,
                entity.velocity.Angular,
                docked,
                docked ? entity.locationContext.StationIdOrZero : 0);
        }

        /// <summary>
        /// Chooses the pose to restore from the pose store, falling back to the seed fleet's active
        /// ship. It returns null, so the ship spawns at the start station, when the pose is
        /// non-finite, its sector is not loaded, or it lies outside the sector bounds.
        /// </summary>
        private PersonalShipPose? ResolveRestorePose()
        {
            var saved = _playerSessionSeedProvider?.Invoke()?.Fleet;
            var pose = _shipPoseStore?.GetRestorePose()
                ?? (saved == null ? null : saved.Ship(saved.ActiveShipInstanceId).Pose);
            if (pose == null || !pose.IsFinite) return null;

            GameWorld? world = null;
            // With a manager, any loaded sector qualifies; without one, the pose must be in the
            // single world's sector, with 0 standing for a world without a sector.
            if (_worldManager != null) _worldManager.Worlds.TryGetValue(pose.SectorId, out world);
            else if ((_gameWorld.LocationConfig.Sector?.SectorId ?? 0) == pose.SectorId) world = _gameWorld;
            if (world == null)
            {
                _logger.LogWarning(
                    "Сохранённая поза корабля в неизвестном секторе {SectorId} — появление у стартовой станции",
                    pose.SectorId);
                return null;
            }
            if (!SectorConfigValidator.IsWithinBounds(new Vector2(pose.X, pose.Y), world.LocationConfig))
            {
                _logger.LogWarning(
                    "Сохранённая поза корабля вне границы сектора {SectorId} — появление у стартовой станции",
                    pose.SectorId);
                return null;
            }
            return pose;
        }

        /// <summary>
        /// Places the restored ship. Docked poses stand at their station. Otherwise the ship goes
        /// to the nearest free point. If that point, or the requested point, is inside a gate
        /// aperture, the ship is set in front of the gate and at rest. Remaining velocity is capped
        /// and cleared near gates.
        /// </summary>
        private void ApplyRestoredPose(GameWorld world, GameEntity entity, PersonalShipPose pose)
        {
            var shipRadius = entity.shipConfig.Config.Geometry.CollisionRadius_m;
            if (pose.Docked)
            {
                ApplyStandingAtStation(world, entity, pose, shipRadius);
                return;
            }

            var requested = new Vector2(pose.X, pose.Y);
            var notInside = world.FindNearestFreePosition(requested, shipRadius, entity);
            Vector2 position;
            float heading;
            if (TryPlaceBeforeGateAperture(world, entity, requested, shipRadius, out position, out heading)
                || TryPlaceBeforeGateAperture(world, entity, notInside, shipRadius, out position, out heading))
            {
                SetPose(world, entity, position, heading, Vector2.Zero, 0.0f);
                return;
            }
            var velocity = new Vector2(pose.VelocityX, pose.VelocityY);
            var angular = pose.AngularVelocity;
            var speed = velocity.Magnitude;
            // Speed is capped at 99% of the world's speed of light. For example, with c = 1000 m/s
            // a saved speed of 1500 m/s is scaled to 990 m/s, keeping its direction.
            var safetyMax = 0.99f * world.SpeedOfLight;
            if (speed > safetyMax && speed > 1.0e-6f)
            {
                velocity *= safetyMax / speed;
                speed = safetyMax;
            }
            // A ship restored within a gate's approach zone starts at rest, so it does not drift
            // into the gate on the first tick.
            if (IsInGateApproachZone(world, notInside, speed, shipRadius))
            {
                velocity = Vector2.Zero;
                angular = 0.0f;
            }
            SetPose(world, entity, notInside, pose.Heading, velocity, angular);
        }

        /// <summary>
        /// Sets transform and velocity, then recomputes momentum so physics stays consistent.
        /// Linear momentum comes from the relativistic conversion at the world's c; angular
        /// momentum is angular speed times inertia.
        /// </summary>
        private static void SetPose(GameWorld world, GameEntity entity, Vector2 position, float heading,
            Vector2 velocity, float angular)
        {
            entity.ReplaceTransform2D(position, heading);
            entity.ReplaceVelocity(velocity, angular);
            entity.ReplaceMomentum(
                RelativisticMath.VelocityToMomentum(velocity, entity.mass.Mass_kg, world.SpeedOfLight),
                angular * entity.mass.Inertia_kgm2);
        }

        /// <summary>
        /// Restores a docked pose as a ship standing near its station, at rest and facing it. The
        /// distance from the station is clamped between the summed collision radii and the larger
        /// of that sum and 80% of the dock radius. If the station is missing, the ship is just
        /// stopped at the nearest free point.
        /// </summary>
        private void ApplyStandingAtStation(GameWorld world, GameEntity entity, PersonalShipPose pose,
            float shipRadius)
        {
            var requested = new Vector2(pose.X, pose.Y);
            GameEntity? station = null;
            foreach (var candidate in world.Context.GetEntities(GameMatcher.AllOf(GameMatcher.StationConfig, GameMatcher.ShipConfig)))
                if (candidate.stationConfig.Id == pose.StationId) { station = candidate; break; }
            if (station == null)
            {
                _logger.LogWarning(
                    "Станция {StationId} сохранённой стоянки не найдена в секторе {SectorId} — корабль остановлен на месте",
                    pose.StationId, pose.SectorId);
                SetPose(world, entity, world.FindNearestFreePosition(requested, shipRadius, entity), pose.Heading,
                    Vector2.Zero, 0.0f);
                return;
            }

            var anchor = station.stationConfig;
            var relative = requested - anchor.Position;
            var current = relative.Magnitude;
            // A point within 1 mm of the station centre has no usable direction, so the station's
            // rotation angle supplies one.
            var direction = current > 0.001f
                ? relative / current
                : new Vector2(MathF.Sin(anchor.Rotation_deg * MathF.PI / 180.0f),
                    MathF.Cos(anchor.Rotation_deg * MathF.PI / 180.0f));
            // Without a dock radius, the undock exit distance is used instead.
            var dockRadius = anchor.DockRadius_m > 0.0f ? anchor.DockRadius_m : anchor.UndockExitDistance_m;
            var stationRadius = station.shipConfig.Config.Geometry.CollisionRadius_m + shipRadius;
            var maximum = MathF.Max(stationRadius, dockRadius * StandingAtStationMaxDockRadiusShare);
            // Example: station radius 100 m plus ship 20 m gives 120 m; a dock radius of 500 m
            // gives a 400 m maximum. A saved distance of 50 m becomes 120 m, and 600 m becomes 400
            // m.
            var clamped = anchor.Position + direction * Math.Clamp(current, stationRadius, maximum);
            var position = world.FindNearestFreePosition(clamped, shipRadius, entity);
            var toStation = anchor.Position - position;
            // Heading is the angle of the vector from the ship to the station, so the ship faces
            // it.
            SetPose(world, entity, position, MathF.Atan2(toStation.Y, toStation.X), Vector2.Zero, 0.0f);
        }

        private const float StandingAtStationMaxDockRadiusShare = 0.8f;

        private const float GateApproachZoneMax_m = 2000.0f;
        private const float GateFrontRestoreMargin_m = 5.0f;
        private const int GateFrontRestoreAttempts = 8;

        /// <summary>
        /// Finds the first gate whose aperture contains the point: depth within one ship radius of
        /// the gate line, and lateral offset within half the gap plus two column radii plus the
        /// ship radius. It places the ship in front of the gate, facing it, centred laterally
        /// within the gap. It returns false when no gate matches.
        /// </summary>
        private static bool TryPlaceBeforeGateAperture(
            GameWorld world,
            GameEntity entity,
            Vector2 point,
            float shipRadius,
            out Vector2 position,
            out float heading)
        {
            foreach (var gate in world.Context.GetEntities(GameMatcher.JumpPoint))
            {
                var jump = gate.jumpPoint;
                if (MathF.Abs(GateTransitPredicate.SignedDepth(jump.Position, jump.Rotation_deg, point)) >= shipRadius)
                    continue;
                var lateral = GateTransitPredicate.LateralOffset(jump.Position, jump.Rotation_deg, point);
                var gapWidth = GateGeometry.GapWidth_m(jump.Caliber);
                var throatRadius = gapWidth * 0.5f + 2.0f * GateGeometry.ColumnCollisionRadius_m(jump.Caliber) + shipRadius;
                if (MathF.Abs(lateral) > throatRadius)
                    continue;
                var normal = GateGeometry.FrontNormal(jump.Rotation_deg);
                var tangent = GateGeometry.LineDirection(jump.Rotation_deg);
                // The lateral clamp keeps the whole hull inside the gap; when the gap is narrower
                // than the ship, the limit is 0 and the ship is centred.
                var lateralLimit = MathF.Max(0.0f, gapWidth * 0.5f - shipRadius);
                var restoredLateral = Math.Clamp(lateral, -lateralLimit, lateralLimit);
                heading = MathF.Atan2(-normal.Y, -normal.X);
                // Up to 8 placements are tried, moving outward each time. For example, with a 20 m
                // ship the depths are 25, 75, 125 m and so on, each step adding 2 × (20 + 5) m.
                var depth = shipRadius + GateFrontRestoreMargin_m;
                position = point;
                for (var i = 0; i < GateFrontRestoreAttempts; i++)
                {
                    var aligned = jump.Position + tangent * restoredLateral + normal * depth;
                    position = world.FindNearestFreePosition(aligned, shipRadius, entity);
                    var actualDepth = GateTransitPredicate.SignedDepth(jump.Position, jump.Rotation_deg, position);
                    var actualLateral = GateTransitPredicate.LateralOffset(jump.Position, jump.Rotation_deg, position);
                    // A candidate is accepted once the free position is fully in front of the gate
                    // and fits the aperture.
                    if (actualDepth >= shipRadius && GateTransitPredicate.FitsAperture(actualLateral, shipRadius, gapWidth))
                        return true;
                    depth += 2.0f * (shipRadius + GateFrontRestoreMargin_m);
                }
                // When no attempt fits, the method still returns true with the last free position
                // tried.
                return true;
            }
            position = point; heading = 0.0f;
            return false;
        }

        /// <summary>
        /// True when the position lies within a check radius of the nearest point on any gate's
        /// opening. The radius is the larger of column side plus ship radius and 5.4 s of travel,
        /// capped at 2000 m. For example, at 100 m/s with a 60 m side radius it is 540 m; at 1000
        /// m/s it is 2000 m.
        /// </summary>
        private static bool IsInGateApproachZone(
            GameWorld world,
            Vector2 position,
            float speed,
            float shipRadius)
        {
            const float checkRadiusSeconds = 5.4f;
            foreach (var gate in world.Context.GetEntities(GameMatcher.JumpPoint))
            {
                var jump = gate.jumpPoint;
                var halfGap = GateGeometry.GapWidth_m(jump.Caliber) * 0.5f;
                // Clamping the lateral offset to the half-gap measures distance to the opening
                // segment rather than only to the gate centre.
                var lateralOffset = Math.Clamp(
                    GateTransitPredicate.LateralOffset(jump.Position, jump.Rotation_deg, position),
                    -halfGap,
                    halfGap);
                var axisPoint = jump.Position
                    + GateGeometry.LineDirection(jump.Rotation_deg) * lateralOffset;
                var distance = (position - axisPoint).Magnitude;
                var sideRadius = GateGeometry.ColumnSide_m(jump.Caliber) + shipRadius;
                var checkRadius = MathF.Min(
                    GateApproachZoneMax_m,
                    MathF.Max(sideRadius, speed * checkRadiusSeconds));
                if (distance <= checkRadius)
                    return true;
            }
            return false;
        }

        public void TickGateReadiness(double serverNowMs)
        {
            _gateReadiness?.Tick(serverNowMs);
        }

        // Диагностический доступ к пробуди gate-готовности (в проде used only by tests).
        internal GateReadinessSystem? GateReadinessForTest => _gateReadiness;

        /// <summary>
        /// Sends a prepared sector preview to the client; an unknown client id is logged and the
        /// bytes are dropped.
        /// </summary>
        internal void DispatchSectorPreview(uint clientId, byte[] bytes)
        {
            var connection = _connectionManager.GetClient(clientId);
            if (connection == null)
            {
                _logger.LogWarning("SectorPreview dropped: connection not found for clientId={ClientId}",
                    clientId);
                return;
            }
            _server.SendAsync(bytes, connection.Endpoint);
        }

        /// <summary>
        /// Clears all per-client state held here for a client that is gone: migration, context
        /// config stamps and schedule, wear binding, pending fleet switch and queued contract
        /// requests.
        /// </summary>
        public void OnConnectionCleanup(uint clientId)
        {
            _migration?.OnClientDisconnect(clientId);
            RearmContextConfig(clientId);
            _publicWearState?.Remove(clientId);
            _pendingFleetSwitches.Remove(clientId);
            _perClientContractQueue.Remove(clientId);
        }

        // Диагностический доступ к пробуди миграции (в проде used only by tests).
        internal SectorMigrationSystem? MigrationForTest => _migration;

        /// <summary>
        /// Builds one sector's session systems around a shared address resolver and contract
        /// lifecycle. Snapshot cadence sends reliably and drops snapshots for unknown clients;
        /// proximity events do the same unreliably. Wear state comes from the external provider,
        /// the public store, or nowhere.
        /// </summary>
        private WorldSessionSystems CreateWorldSystems(GameWorld world, bool gatesAllOpen = false)
        {
            var sectorAddressResolver = new SectorAddressResolver(world.Context);
            var lifecycle = new ContractLifecycleSystem(
                world.Context, sectorAddressResolver, this, _contractProgressStore);
            var accept = new ContractAcceptSystem(
                this, sectorAddressResolver, lifecycle, _isPersonalProfile, _personalOffers);
            var abandon = new ContractAbandonSystem(this, lifecycle);
            var generation = new ContractGenerationSystemStub(sectorAddressResolver, _offerCatalog, _personalOffers);
            var complete = new ContractCompleteSystem(
                this, generation, sectorAddressResolver, _contractRewardDurableMoment, lifecycle);
            var contractsLifecycle = new AvailableContractsLifecycleSystem(
                generation, sectorAddressResolver);
            var navigationResolver = new NavigationTargetResolver(
                world, _worldManager, _restorationCatalog, gatesAllOpen,
                _routes, _isPersonalProfile);
            var docking = new DockingSystem(
                world.Context,
                contractsLifecycle,
                this,
                lifecycle,
                navigationResolver.Resolve);
            var sessionLifecycle = new SessionLifecycleSystem(
                world.Context, _playerSessionSeedProvider);
            var cadence = new PlayerSessionSnapshotCadenceSystem(
                (clientId, bytes) => {
                    var connection = _connectionManager.GetClient(clientId);
                    if (connection == null)
                    {
                        _logger.LogWarning("PlayerSessionSnapshot dropped: connection not found for clientId={ClientId}",
                            clientId);
                        return;
                    }
                    _server.SendAsync(bytes, connection.Endpoint, OutboundKind.SessionSnapshot, reliable: true);
                },
                _stationDirectory.CreateSnapshot,
                _shipWearStateProvider != null ? (_ => _shipWearStateProvider()) : _publicWearState == null ? null : (player => _publicWearState.Get(player)),
                (player, destination) => _routes.FindExitHint(player, world.LocationConfig.Sector?.SectorId ?? 0, destination),
                world.F2Adapter,
                player => BuildInsurancePreview(player, world.F2Adapter));
            var proximityEmission = new StationProximityEmissionSystem(
                (clientId, bytes) => {
                    var connection = _connectionManager.GetClient(clientId);
                    if (connection == null)
                    {
                        _logger.LogWarning("StationProximityEvent dropped: connection not found for clientId={ClientId}",
                            clientId);
                        return Task.CompletedTask;
                    }
                    _server.SendAsync(bytes, connection.Endpoint);
                    return Task.CompletedTask;
                });
            return new WorldSessionSystems(
                world, accept, abandon, complete, contractsLifecycle, docking,
                sessionLifecycle, cadence, proximityEmission, lifecycle);
        }

        /// <summary>
        /// A connection with sector 0 belongs to the start world; with no manager every connection
        /// uses the single world.
        /// </summary>
        internal GameWorld ResolveWorld(ALRALOR.Shared.Network.ClientConnection connection)
        {
            if (_worldManager == null) return _gameWorld;
            return connection.SectorId != 0
                ? _worldManager.GetWorld(connection.SectorId)
                : _worldManager.StartWorld;
        }

        /// <summary>
        /// Same mapping as ResolveWorld, but returns the sector's systems; an unloaded sector makes
        /// SystemsForSector throw.
        /// </summary>
        internal WorldSessionSystems ResolveSystems(ALRALOR.Shared.Network.ClientConnection connection)
        {
            if (_worldManager == null) return _startSystems;
            var sectorId = connection.SectorId == 0 ? _worldManager.StartSectorId : connection.SectorId;
            return SystemsForSector(sectorId);
        }

        /// <summary>
        /// Throws ArgumentException listing the loaded sector ids when the sector has no systems.
        /// </summary>
        internal WorldSessionSystems SystemsForSector(int sectorId)
        {
            if (!_worldSystems.TryGetValue(sectorId, out var systems))
                throw new ArgumentException(
                    $"Sector {sectorId} has no world systems (loaded: {string.Join(", ", _worldSystems.Keys)}).",
                    nameof(sectorId));
            return systems;
        }

        /// <summary>
        /// Before each sector's lifecycle tick, every player fleet in that sector records its
        /// active ship, so contract checks see current ship data.
        /// </summary>
        public void TickContractLifecycle(double serverNowMs)
        {
            foreach (var (id, systems) in _worldSystems)
            {
                foreach (var entity in (_worldManager?.GetWorld(id) ?? _gameWorld).Context.GetEntities(GameMatcher.PlayerOwned))
                    if (entity.hasOwnedFleet) FleetActivation.CaptureActive(entity, id);
                systems.ContractLifecycle.Tick(serverNowMs);
            }
        }

        public void TickDocking(double serverNowMs)
        {
            foreach (var systems in _worldSystems.Values)
                systems.Docking.Tick(serverNowMs);
        }

        /// <summary>
        /// Lock that makes stopping and enqueuing mutually exclusive: once the stop flag is set
        /// under it, no message or disconnect can still slip into the queue.
        /// </summary>
        private readonly object _gameplayStopGate = new();
        private volatile bool _gameplayStopped;

        /// <summary>
        /// After this call ProcessMessage and EnqueueDisconnect queue nothing more, and UpdateAsync
        /// stops draining.
        /// </summary>
        internal void StopGameplayForClockRange()
        {
            lock (_gameplayStopGate) _gameplayStopped = true;
        }

        public Task ProcessMessage(byte[] data, IPEndPoint endpoint)
        {
            lock (_gameplayStopGate)
                return _gameplayStopped ? Task.CompletedTask : EnqueueGameplayMessage(data, endpoint);
        }

        /// <summary>
        /// Counts the message against the capacity before queuing. If over capacity it undoes the
        /// count and drops the message. Parsing is deferred into the closure, so malformed data is
        /// caught and logged during UpdateAsync rather than on the receive path.
        /// </summary>
        private Task EnqueueGameplayMessage(byte[] data, IPEndPoint endpoint)
        {
            if (Interlocked.Increment(ref _inboundDepth) > _inboundQueueCapacity)
            {
                Interlocked.Decrement(ref _inboundDepth);
                long dropped = Interlocked.Increment(ref _inboundDropped);
                // Logs the 1st, 1001st, 2001st drop and so on, so a flood produces a bounded
                // number of warnings.
                if (dropped % 1000 == 1)
                    _logger.LogWarning("Inbound queue full (cap={Cap}); dropped {N} messages",
                            _inboundQueueCapacity, dropped);
                return Task.CompletedTask;
            }
            _messageQueue.Enqueue(async () =>
            {
                try
                {
                    ClientMessageProto message = ClientMessageProto.Parser.ParseFrom(data);
                    // Outside the personal profile, project and inspection commands are refused.
                    // Target selection is let through only for contract or None targets.
                    if (!_isPersonalProfile
                        && PersonalProfileGatedMessages.Contains(message.MessageCase)
                        && !IsOpenOutsidePersonalProfile(message))
                    {
                        RejectMessageOutsidePersonalProfile(message.MessageCase, endpoint);
                        return;
                    }
                    // Insurance, ship service and fleet sky messages check their own context, so
                    // they are handled before the general context gate.
                    if (TryHandleInsuranceWire(message, endpoint)) return;
                    if (TryHandleShipServiceWire(message, endpoint)) return;
                    if (message.FleetSkyPrepare != null)
                    {
                        HandleFleetSkyPrepare(message.FleetSkyPrepare, message.ControlContext, endpoint);
                        return;
                    }
                    // A stale context ends handling here; ValidateControlContext has already
                    // resent the config.
                    if (!ValidateControlContext(message, endpoint)) return;
                    switch (message.MessageCase)
                    {
                        case ClientMessageProto.MessageOneofCase.ConnectionRequest:
                            await HandleConnectionRequest(message.ConnectionRequest, endpoint);
                            break;

                        case ClientMessageProto.MessageOneofCase.FleetSwitch:
                            QueueFleetSwitch(message.FleetSwitch, endpoint);
                            break;

                        case ClientMessageProto.MessageOneofCase.F2RestartIntent:
                            HandleF2RestartIntent(message.F2RestartIntent, message.ControlContext, endpoint, data.Length);
                            break;

                        case ClientMessageProto.MessageOneofCase.PlayerInput:
                            HandlePlayerInput(message.PlayerInput, endpoint);
                            break;

                        case ClientMessageProto.MessageOneofCase.RestartGame:
                            // Regeneration requires an accepted client and the restart flag, and
                            // acts on the client's own sector world.
                            ALRALOR.Shared.Network.ClientConnection? client = _connectionManager.GetClient(endpoint);
                            if (client == null || !client.IsAccepted)
                            {
                                _logger.LogWarning("RestartGame from unaccepted client: {Endpoint}", endpoint);
                                break;
                            }
                            if (!_allowRestart)
                            {
                                _logger.LogWarning("RestartGame rejected (U2_ALLOW_RESTART disabled): {Endpoint}", endpoint);
                                break;
                            }
                            _logger.LogInformation("World regeneration requested by {Endpoint}", endpoint);
                            ResolveWorld(client).RegenerateWorld();
                            break;

                        case ClientMessageProto.MessageOneofCase.Ack:
                            HandleClientAck(message.Ack, endpoint);
                            break;

                        case ClientMessageProto.MessageOneofCase.AcceptContract:
                            HandleAcceptContractRequest(message.AcceptContract, endpoint);
                            break;

                        case ClientMessageProto.MessageOneofCase.DockRequest:
                            HandleDockRequest(message.DockRequest, endpoint);
                            break;

                        case ClientMessageProto.MessageOneofCase.UndockRequest:
                            HandleUndockRequest(endpoint);
                            break;

                        case ClientMessageProto.MessageOneofCase.AbandonContract:
                            HandleAbandonContractRequest(message.AbandonContract, endpoint);
                            break;

                        case ClientMessageProto.MessageOneofCase.DeliverContract:
                            HandleDeliverContractRequest(message.DeliverContract, endpoint);
                            break;

                        case ClientMessageProto.MessageOneofCase.CloseContract:
                            HandleCloseContractRequest(message.CloseContract, endpoint);
                            break;

                        case ClientMessageProto.MessageOneofCase.SelectTarget:
                            HandleSelectTargetRequest(message.SelectTarget, endpoint);
                            break;

                        case ClientMessageProto.MessageOneofCase.SetCurrentProject:
                            HandleSetCurrentProjectRequest(message.SetCurrentProject, endpoint);
                            break;

                        case ClientMessageProto.MessageOneofCase.ContributeToProject:
                            HandleContributeToProjectRequest(message.ContributeToProject, endpoint);
                            break;

                        case ClientMessageProto.MessageOneofCase.LaunchProject:
                            HandleLaunchProjectRequest(message.LaunchProject, endpoint);
                            break;

                        case ClientMessageProto.MessageOneofCase.InspectObject:
                            HandleInspectObjectRequest(message.InspectObject, endpoint);
                            break;

                        case ClientMessageProto.MessageOneofCase.GatePreviewAck:
                            HandleGatePreviewAcknowledge(message.GatePreviewAck, endpoint);
                            break;

                        default:
                            _logger.LogWarning("Unknown message type from {Endpoint}", endpoint);
                            break;
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error processing message from {Endpoint}", endpoint);
                }
            });
            return Task.CompletedTask;
        }

        /// <summary>
        /// SelectTarget with a contract or None target stays open in every profile; all other gated
        /// messages do not.
        /// </summary>
        private static bool IsOpenOutsidePersonalProfile(ClientMessageProto message)
        {
            if (message.MessageCase != ClientMessageProto.MessageOneofCase.SelectTarget) return false;
            var kind = message.SelectTarget.Kind;
            return kind == TargetKindProto.TargetKindContract || kind == TargetKindProto.TargetKindNone;
        }

        private static readonly HashSet<ClientMessageProto.MessageOneofCase> PersonalProfileGatedMessages = new()
        {
            ClientMessageProto.MessageOneofCase.SetCurrentProject,
            ClientMessageProto.MessageOneofCase.ContributeToProject,
            ClientMessageProto.MessageOneofCase.LaunchProject,
            ClientMessageProto.MessageOneofCase.SelectTarget,
            ClientMessageProto.MessageOneofCase.InspectObject
        };

        // Диагностический счётчик отказов.
        private const long ProfileGateRejectionLogEvery = 1000;
        private long _profileGateRejections;

        /// <summary>
        /// Counts every refusal but logs only the 1st, 1001st, 2001st and so on.
        /// </summary>
        private void RejectMessageOutsidePersonalProfile(
            ClientMessageProto.MessageOneofCase messageCase, IPEndPoint endpoint)
        {
            var rejections = Interlocked.Increment(ref _profileGateRejections);
            if (rejections % ProfileGateRejectionLogEvery != 1) return;
            var clientId = _connectionManager.GetClient(endpoint)?.ClientId ?? 0;
            _logger.LogWarning(
                "Команда спринта 6 отклонена (профиль не personal): тег={MessageCase}, clientId={ClientId}, всего отказов={N}",
                messageCase, clientId, rejections);
        }

        /// <summary>
        /// Passes a gate preview acknowledgement to gate readiness. Refusals are counted and logged
        /// on the 1st and every 1000th; clients without a galaxy manager are refused with
        /// "no_galaxy".
        /// </summary>
        private void HandleGatePreviewAcknowledge(GatePreviewAcknowledgeProto request, IPEndPoint endpoint)
        {
            var connection = _connectionManager.GetClient(endpoint);
            void Reject(string reason)
            {
                var rejections = Interlocked.Increment(ref _gatePreviewAckRejections);
                if (rejections % GatePreviewAckRejectionLogEvery == 1)
                    _logger.LogWarning(
                        "GatePreviewAck отклонён ({Reason}): clientId={ClientId}, jumpPointId={JumpPointId}, destinationSectorId={DestinationSectorId}, всего отказов={N}",
                        reason, connection?.ClientId ?? 0u, request.JumpPointId, request.DestinationSectorId, rejections);
            }

            if (connection == null || !connection.IsAccepted)
            {
                Reject("unresolved_client");
                return;
            }
            connection.UpdateLastSeen();
            if (_gateReadiness == null)
            {
                Reject("no_galaxy");
                return;
            }
            if (!_gateReadiness.TryAcknowledgePreview(connection, request.JumpPointId, request.DestinationSectorId, out var reason))
            {
                Reject(reason);
                return;
            }
            _logger.LogDebug("GatePreviewAck принят: clientId={ClientId}, jumpPointId={JumpPointId}, destinationSectorId={DestinationSectorId}",
                connection.ClientId, request.JumpPointId, request.DestinationSectorId);
        }

        public void EnqueueDisconnect(IPEndPoint endpoint)
        {
            lock (_gameplayStopGate) if (!_gameplayStopped) EnqueueGameplayDisconnect(endpoint);
        }

        /// <summary>
        /// Disconnects skip the capacity check, so they are not dropped when the queue is full, but
        /// they still count toward the depth.
        /// </summary>
        private void EnqueueGameplayDisconnect(IPEndPoint endpoint)
        {
            Interlocked.Increment(ref _inboundDepth);
            _messageQueue.Enqueue(() =>
            {
                try
                {
                    OnClientDisconnect?.Invoke(endpoint);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error processing disconnect for {Endpoint}", endpoint);
                }
                return Task.CompletedTask;
            });
        }

        /// <summary>
        /// Drains the queue until empty, including items added while draining, and awaits each
        /// closure before taking the next. The depth is lowered as each item is dequeued.
        /// </summary>
        public async Task UpdateAsync()
        {
            if (_gameplayStopped) return;
            while (_messageQueue.TryDequeue(out var item))
            {
                Interlocked.Decrement(ref _inboundDepth);
                await item();
            }
        }

        internal int InboundQueueDepth => Volatile.Read(ref _inboundDepth);
        internal long InboundDroppedCount => Volatile.Read(ref _inboundDropped);

        /// <summary>
        /// Builds the starter parcel contract card with no deposit. The deadline is game time in
        /// seconds plus the parcel minutes; for example, at 120000 ms with 10 minutes it is 120 +
        /// 600 = 720 s.
        /// </summary>
        private static ContractCard MakeStarterParcelCard(StarterParcelConfig parcel, double serverNowMs)
        {
            return new ContractCard
            {
                ContractId = StarterParcelContractId,
                Type = "cargo",
                Origin = parcel.Origin,
                Destination = parcel.Destination,
                CargoTypeId = parcel.CargoTypeId,
                ScuTotal = parcel.Scu,
                Reward = parcel.Reward,
                Deposit = 0L,
                DeadlineGameTimeS = (serverNowMs * 0.001) + parcel.DeadlineMinutes * 60.0,
                Level = "E",
                IsClassLocked = false,
                IsFtueStarter = false,
                AuthorName = string.Empty
            };
        }



        /// <summary>
        /// Applies a batch of input frames to the client's entity after checking client id, tick
        /// and sequence ranges, and skipping entities under a docking lock. The acknowledgement
        /// event fires before the entity lookup, so ticks are acknowledged even when the input is
        /// not applied.
        /// </summary>
        private void HandlePlayerInput(PlayerInputProto input, IPEndPoint endpoint)
        {
            var connection = _connectionManager.GetClient(endpoint);
            if (connection == null || !connection.IsAccepted)
            {
                _logger.LogWarning("Input from unaccepted client: {Endpoint}", endpoint);
                return;
            }

            connection.UpdateLastSeen();

            if (input.ClientId != connection.ClientId)
            {
                _logger.LogWarning("Client ID mismatch: expected {Expected}, got {Actual}",
                    connection.ClientId, input.ClientId);
                return;
            }

            // Ticks and sequence numbers above fixed ceilings reject the whole batch.
            if (input.LastAppliedTick > 281474976710654UL) return;
            if (input.Inputs.Any(frame => frame.SequenceNumber > 281474976710655UL)) return;
            OnClientAck?.Invoke(connection.ClientId, input.LastAppliedTick);

            var creationIndex = checked((int)connection.EntityId!.Value) - 1;
            var entity = ResolveWorld(connection).GetEntityById(creationIndex);

            if (entity == null)
            {
                _logger.LogWarning("Entity {EntityId} (creationIndex={CreationIndex}) not found for input",
                    connection.EntityId, creationIndex);
                return;
            }

            if (entity.hasDockingLock)
            {
                _logger.LogTrace("Input ignored for entity {EntityId}: DockingLock (парковка)", connection.EntityId);
                return;
            }
            if (input.Inputs.Count == 0) return;
            // With a control context, a batch whose last frame is not newer than the last
            // processed one is a repeat and is ignored.
            if (connection.ControlContext != null
                && input.Inputs[^1].SequenceNumber <= connection.LastProcessedSequence)
                return;

            EntitySerializer.ApplyPlayerInput(entity, input);
            var latestInput = input.Inputs[^1];
            // Only the last frame's sequence is stored; the next batch must end beyond it.
            connection.LastProcessedSequence = latestInput.SequenceNumber;
            _logger.LogTrace("Applied input batch for entity {EntityId}: frames={Count}, lastSeq={Sequence}, thrust={Thrust}, FA={FA}",
                connection.EntityId, input.Inputs.Count, latestInput.SequenceNumber,
                latestInput.ControlState.Thrust, latestInput.FlightAssist);
        }

        /// <summary>
        /// Computes ship parameters from live mass and inertia when the entity has mass, otherwise
        /// from the config alone, and maps them with flight assist parameters to the wire form.
        /// </summary>
        internal static ShipTtxProto BuildShipTtx(GameEntity? entity, ShipConfig shipConfig)
        {
            var shipParams = entity != null && entity.hasMass
                ? ShipParamsBuilder.Build(shipConfig, entity.mass.Mass_kg, entity.mass.Inertia_kgm2)
                : ShipParamsBuilder.FromShipConfig(shipConfig);
            var flightAssistParams = ShipParamsBuilder.BuildFlightAssist(shipConfig);
            return ALRALOR.Shared.Network.ShipTtxMapper.ToProto(in shipParams, in flightAssistParams);
        }

        /// <summary>
        /// Increments the connection's TTX version before building, so each update carries a new
        /// version. It also stores the increment, unlike BuildControlContext.
        /// </summary>
        internal static ServerMessageProto BuildShipTtxUpdateMessage(
            ALRALOR.Shared.Network.ClientConnection connection,
            GameEntity? entity,
            ShipConfig shipConfig)
        {
            var shipTtx = BuildShipTtx(entity, shipConfig);
            shipTtx.TtxVersion = ++connection.ShipTtxVersion;

            return new ServerMessageProto
            {
                ShipTtxUpdate = new ShipTtxUpdateProto
                {
                    EntityId = connection.EntityId.GetValueOrDefault(),
                    ShipTtx = shipTtx
                }
            };
        }

        /// <summary>
        /// Sends ConnectionAccepted with protocol version, hull and, when a ship config exists, TTX
        /// at version 1 with the connection reset to match. It then sends the context config, sky
        /// inputs and, when negotiated and the context sector matches, demo sky inputs. Connections
        /// without an entity id get nothing.
        /// </summary>
        private async Task SendConnectionAcceptedAsync(ALRALOR.Shared.Network.ClientConnection connection, IPEndPoint endpoint, bool demoSkyNegotiated, bool isRetry = false)
        {
            if (!connection.EntityId.HasValue)
            {
                _logger.LogWarning("Cannot send acceptance for ClientId={ClientId}: missing EntityId",
                    connection.ClientId);
                return;
            }

            var world = ResolveWorld(connection);
            var creationIndex = checked((int)connection.EntityId.Value) - 1;
            var entity = world.GetEntityById(creationIndex);
            var shipConfig = entity?.hasShipConfig == true ? entity.shipConfig.Config : null;

            // Entities without a ship config report a fallback hull id.
            string hullId = shipConfig?.Meta.Id ?? "default_fighter";

            var accepted = new ConnectionAcceptedProto
            {
                ClientId = connection.ClientId,
                EntityId = connection.EntityId.Value,
                ServerTimeMs = (ulong)DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                CPrimeMps = world.SpeedOfLight,
                ProtocolVersion = PROTOCOL_VERSION,
                HullId = hullId,
                FleetSkyPrepare = connection.FleetSkyPrepareNegotiated,
                DemoSkyInputs = demoSkyNegotiated && connection.ControlContext is { } control
                    && control.SectorId == connection.SectorId
            };

            if (shipConfig != null)
            {
                accepted.ShipTtx = BuildShipTtx(entity, shipConfig);
                connection.ShipTtxVersion = 1;
                accepted.ShipTtx.TtxVersion = connection.ShipTtxVersion;
            }
            else
            {
                _logger.LogWarning(
                    "ConnectionAccepted без ShipConfig (ClientId={ClientId}, EntityId={EntityId}): ТТХ не отправлены, клиент останется на дефолтном профиле physics.json — предсказание разойдётся с сервером.",
                    connection.ClientId, connection.EntityId);
            }

            var envelope = new ServerMessageProto
            {
                ConnectionAccepted = accepted,
                ControlContext = connection.ControlContext?.Clone()
            };

            var data = envelope.ToByteArray();
            await _server.SendAsync(data, endpoint);
            SendContextConfig(connection);
            SendSkyInputs(connection);
            if (accepted.DemoSkyInputs) SendDemoSkyInputs(connection);

            if (isRetry)
                _logger.LogInformation("Re-sent connection accepted to {Endpoint}: ClientId={ClientId}, EntityId={EntityId}",
                    endpoint, connection.ClientId, connection.EntityId);
            else
                _logger.LogInformation("Connection accepted: ClientId={ClientId}, EntityId={EntityId}", connection.ClientId, connection.EntityId);
        }

        /// <summary>
        /// Disconnect messages carry client id 0 and the reason text.
        /// </summary>
        private async Task SendDisconnectAsync(IPEndPoint endpoint, string reason)
        {
            var disconnect = new DisconnectProto
            {
                ClientId = 0,
                Reason = reason
            };

            var envelope = new ServerMessageProto
            {
                Disconnect = disconnect
            };

            var data = envelope.ToByteArray();
            await _server.SendAsync(data, endpoint);
            _logger.LogInformation("Sent disconnect to {Endpoint}: {Reason}", endpoint, reason);
        }

        /// <summary>
        /// Acknowledged ticks above the fixed ceiling are ignored; unknown endpoints are ignored
        /// without logging.
        /// </summary>
        private void HandleClientAck(ClientAckProto ack, IPEndPoint endpoint)
        {
            var connection = _connectionManager.GetClient(endpoint);
            if (connection == null)
            {
                return;
            }

            if (ack.LastReceivedTick > 281474976710654UL) return;
            OnClientAck?.Invoke(connection.ClientId, ack.LastReceivedTick);
        }

        /// <summary>
        /// Returns null, with connection possibly set, when the client is unknown, not accepted,
        /// without an entity id, or its entity is not found.
        /// </summary>
        private GameEntity? ResolvePlayerEntity(IPEndPoint endpoint, out ALRALOR.Shared.Network.ClientConnection? connection)
        {
            connection = _connectionManager.GetClient(endpoint);
            if (connection == null || !connection.IsAccepted || !connection.EntityId.HasValue)
                return null;

            var creationIndex = checked((int)connection.EntityId.Value) - 1;
            return ResolveWorld(connection).GetEntityById(creationIndex);
        }

        /// <summary>
        /// Contract requests are only queued here; DispatchContractRequests applies them in order
        /// on the next dispatch.
        /// </summary>
        private void HandleAcceptContractRequest(AcceptContractRequestProto request, IPEndPoint endpoint)
        {
            var entity = ResolvePlayerEntity(endpoint, out var connection);
            if (entity == null || connection == null)
            {
                _logger.LogWarning("AcceptContract from unresolved endpoint {Endpoint}", endpoint);
                return;
            }
            connection.UpdateLastSeen();

            EnqueueContractRequest(connection.ClientId, new ContractRequest(
                ContractRequestKind.Accept, entity, request.ContractId, (int)request.StationId));
            _logger.LogTrace("Enqueued AcceptContract for clientId={ClientId} entity {EntityId}: contractId={ContractId}, stationId={StationId}",
                connection.ClientId, connection.EntityId, request.ContractId, request.StationId);
        }

        private void HandleAbandonContractRequest(AbandonContractRequestProto request, IPEndPoint endpoint)
        {
            var entity = ResolvePlayerEntity(endpoint, out var connection);
            if (entity == null || connection == null)
            {
                _logger.LogWarning("AbandonContract from unresolved endpoint {Endpoint}", endpoint);
                return;
            }
            connection.UpdateLastSeen();

            EnqueueContractRequest(connection.ClientId, new ContractRequest(
                ContractRequestKind.Abandon, entity, request.ContractId, 0));
            _logger.LogTrace("Enqueued AbandonContract for clientId={ClientId} entity {EntityId}: contractId={ContractId}",
                connection.ClientId, connection.EntityId, request.ContractId);
        }

        private void HandleCloseContractRequest(CloseContractRequestProto request, IPEndPoint endpoint)
        {
            var entity = ResolvePlayerEntity(endpoint, out var connection);
            if (entity == null || connection == null) return;
            connection.UpdateLastSeen();
            EnqueueContractRequest(connection.ClientId, new ContractRequest(
                ContractRequestKind.Close, entity, request.ContractId, 0));
        }

        private void HandleDeliverContractRequest(DeliverContractRequestProto request, IPEndPoint endpoint)
        {
            var entity = ResolvePlayerEntity(endpoint, out var connection);
            if (entity == null || connection == null)
            {
                _logger.LogWarning("DeliverContract from unresolved endpoint {Endpoint}", endpoint);
                return;
            }
            connection.UpdateLastSeen();

            EnqueueContractRequest(connection.ClientId, new ContractRequest(
                ContractRequestKind.Deliver, entity, request.ContractId, 0));
            _logger.LogTrace("Enqueued DeliverContract for clientId={ClientId} entity {EntityId}: contractId={ContractId}",
                connection.ClientId, connection.EntityId, request.ContractId);
        }

        /// <summary>
        /// Docking requests go to the docking system of the client's current sector.
        /// </summary>
        private void HandleDockRequest(DockRequestProto request, IPEndPoint endpoint)
        {
            var entity = ResolvePlayerEntity(endpoint, out var connection);
            if (entity == null || connection == null)
            {
                _logger.LogWarning("DockRequest from unresolved endpoint {Endpoint}", endpoint);
                return;
            }
            connection.UpdateLastSeen();

            ResolveSystems(connection).Docking.EnqueueDockRequest(connection.ClientId, entity, (int)request.StationId);
            _logger.LogTrace("Enqueued DockRequest for clientId={ClientId} entity {EntityId}: stationId={StationId}",
                connection.ClientId, connection.EntityId, request.StationId);
        }

        private void HandleUndockRequest(IPEndPoint endpoint)
        {
            var entity = ResolvePlayerEntity(endpoint, out var connection);
            if (entity == null || connection == null)
            {
                _logger.LogWarning("UndockRequest from unresolved endpoint {Endpoint}", endpoint);
                return;
            }
            connection.UpdateLastSeen();

            ResolveSystems(connection).Docking.EnqueueUndockRequest(connection.ClientId, entity);
            _logger.LogTrace("Enqueued UndockRequest for clientId={ClientId} entity {EntityId}",
                connection.ClientId, connection.EntityId);
        }

        /// <summary>
        /// Sets the player's navigation target. A project target must be targetable and a contract
        /// target must be the active contract. Refusals are counted and logged on the 1st and every
        /// 1000th.
        /// </summary>
        private void HandleSelectTargetRequest(SelectTargetRequestProto request, IPEndPoint endpoint)
        {
            ALRALOR.Shared.Network.ClientConnection? connection;
            void Reject(string reason)
            {
                var rejections = Interlocked.Increment(ref _selectTargetRejections);
                if (rejections % SelectTargetRejectionLogEvery == 1)
                    _logger.LogWarning(
                        "SelectTarget rejected ({Reason}): clientId={ClientId}, kind={Kind}, projectId={ProjectId}, contractId={ContractId}, всего отказов={N}",
                        reason, connection!.ClientId, request.Kind, request.ProjectId, request.ContractId, rejections);
            }

            var entity = ResolvePlayerEntity(endpoint, out connection);
            if (entity == null || connection == null)
            {
                _logger.LogWarning("SelectTarget from unresolved endpoint {Endpoint}", endpoint);
                return;
            }
            connection.UpdateLastSeen();

            TargetKind targetKind;
            int targetProjectId;
            uint targetContractId;
            switch (request.Kind)
            {
                case TargetKindProto.TargetKindNone:
                    targetKind = TargetKind.None;
                    targetProjectId = 0;
                    targetContractId = 0;
                    break;
                case TargetKindProto.TargetKindProject:
                    if (!entity.hasRestorationProjects || !entity.restorationProjects.CanBeTarget(request.ProjectId))
                    {
                        Reject("проект не найден или завершён");
                        return;
                    }
                    targetKind = TargetKind.Project;
                    targetProjectId = request.ProjectId;
                    targetContractId = 0;
                    break;
                case TargetKindProto.TargetKindContract:
                    if (!entity.hasActiveContract || entity.activeContract.ContractId != request.ContractId)
                    {
                        Reject("заказ не активен у игрока");
                        return;
                    }
                    targetKind = TargetKind.Contract;
                    targetProjectId = 0;
                    targetContractId = request.ContractId;
                    break;
                default:
                    Reject("неизвестный вид цели");
                    return;
            }

            entity.ReplaceCurrentTarget(targetKind, targetProjectId, targetContractId);
            entity.MarkPlayerSessionDirty();
            _logger.LogTrace(
                "SelectTarget accepted for clientId={ClientId}: kind={Kind}, projectId={ProjectId}, contractId={ContractId}",
                connection.ClientId, targetKind, targetProjectId, targetContractId);
        }

        // Диагностический счётчик отказов.
        private const long SelectTargetRejectionLogEvery = 1000;
        private long _selectTargetRejections;
        private const long GatePreviewAckRejectionLogEvery = 1000;
        private long _gatePreviewAckRejections;

        /// <summary>
        /// Project id 0 clears the current project and invalidates a project target pointing at the
        /// old one. Any other id must be targetable, and becomes both the current project and the
        /// navigation target.
        /// </summary>
        private void HandleSetCurrentProjectRequest(SetCurrentProjectRequestProto request, IPEndPoint endpoint)
        {
            var entity = ResolvePlayerEntity(endpoint, out var connection);
            if (entity == null || connection == null)
            {
                _logger.LogWarning("SetCurrentProject from unresolved endpoint {Endpoint}", endpoint);
                return;
            }
            connection.UpdateLastSeen();

            if (!entity.hasRestorationProjects)
            {
                _logger.LogWarning("SetCurrentProject отклонён (состояния проектов у игрока нет): clientId={ClientId}, projectId={ProjectId}",
                    connection.ClientId, request.ProjectId);
                return;
            }

            var projects = entity.restorationProjects;
            if (request.ProjectId == 0)
            {
                var previous = projects.CurrentProjectId;
                projects.CurrentProjectId = 0;
                if (previous != 0) entity.InvalidateCurrentTarget(TargetKind.Project, previous, 0u);
                entity.MarkPlayerSessionDirty();
                _logger.LogTrace("SetCurrentProject: текущий проект снят у clientId={ClientId} (был {ProjectId})",
                    connection.ClientId, previous);
                return;
            }

            if (!projects.CanBeTarget(request.ProjectId))
            {
                _logger.LogWarning("SetCurrentProject отклонён (проект не известен игроку или завершён): clientId={ClientId}, projectId={ProjectId}",
                    connection.ClientId, request.ProjectId);
                return;
            }

            projects.CurrentProjectId = request.ProjectId;
            entity.ReplaceCurrentTarget(TargetKind.Project, request.ProjectId, 0u);
            entity.MarkPlayerSessionDirty();
            _logger.LogTrace("SetCurrentProject принят: clientId={ClientId}, projectId={ProjectId}",
                connection.ClientId, request.ProjectId);
        }

        /// <summary>
        /// Contributes wallet credits to an on-site project. The applied amount is the least of the
        /// request, the free credits and the remaining requirement. For example, request 500, free
        /// 300, remaining 200 gives 200. The store commit happens before the entity changes.
        /// </summary>
        private void HandleContributeToProjectRequest(ContributeToProjectRequestProto request, IPEndPoint endpoint)
        {
            var entity = ResolvePlayerEntity(endpoint, out var connection);
            if (entity == null || connection == null)
            {
                _logger.LogWarning("ContributeToProject from unresolved endpoint {Endpoint}", endpoint);
                return;
            }
            connection.UpdateLastSeen();

            if (!TryResolveOnsiteProject(entity, connection, request.ProjectId, 11,
                    out var project, out var record))
                return;

            // A zero or negative amount is refused before anything else about the project is
            // checked.
            if (request.Amount <= 0)
            {
                SendClientError(entity, 11, "invalid_amount", "Contribution amount must be positive.");
                return;
            }

            if (project.ResolveState() != RestorationProjectState.Available)
            {
                SendClientError(entity, 11, "project_not_available", "Project does not accept contributions.");
                return;
            }

            var requirement = project.Requirements.Find(req => string.Equals(req.ResourceId, request.ResourceId, StringComparison.Ordinal));
            if (requirement == null || !requirement.AvailableInDemo)
            {
                SendClientError(entity, 11, "resource_unavailable", "Requested resource cannot be contributed.");
                return;
            }

            // Only a requirement for "credits" can be paid, and only from an entity with a wallet.
            if (!string.Equals(requirement.ResourceId, "credits", StringComparison.Ordinal) || !entity.hasWallet)
            {
                SendClientError(entity, 11, "resource_unavailable", "Only wallet credits are supported.");
                return;
            }

            var wallet = entity.wallet;
            var freeCredits = wallet.CreditsBalance - wallet.CreditsReservedDeposit;
            var remaining = requirement.Required - requirement.Contributed;
            var applied = Math.Min(request.Amount, Math.Min(freeCredits, remaining));
            if (applied <= 0)
            {
                SendClientError(entity, 11, "insufficient_credits", "No free credits are available.");
                return;
            }

            // Один глок store'a — и строка прогресса, и остаток кошелька в одной транзакции:
            // прогресс никогда не разойдётся с деньгами (крах между двумя перезаписями файла).
            // Кошелёк домешивается в копию файла и только после его сохранения ложится в ECS-сущность.
            var updatedBalance = checked(wallet.CreditsBalance - applied);
            try
            {
                _restorationProgressStore.CommitCreditContribution(
                    record.WorldObjectKey, applied, updatedBalance);
            }
            catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
            {
                _logger.LogError(ex,
                    "ContributeToProject: save failed for projectId={ProjectId}, clientId={ClientId}",
                    request.ProjectId, connection.ClientId);
                SendClientError(entity, 11, "save_failed", "Progress could not be saved.");
                return;
            }

            // The in-memory requirement, wallet and dirty flag change only after the store
            // accepted the commit.
            requirement.Contributed += applied;
            entity.ReplaceWallet(updatedBalance, wallet.CreditsReservedDeposit, wallet.ContractsCompletedTotal);
            entity.MarkPlayerSessionDirty();
            _logger.LogInformation("ContributeToProject accepted: clientId={ClientId}, projectId={ProjectId}, amount={Amount}",
                connection.ClientId, request.ProjectId, applied);
        }

        /// <summary>
        /// Launches a ready project. The object is activated in the world (gate pair or station),
        /// the project is completed, targets are cleaned up, and clients in affected sectors are
        /// re-armed. Unlike contributions, this does not require being in the sector or in range.
        /// </summary>
        private void HandleLaunchProjectRequest(LaunchProjectRequestProto request, IPEndPoint endpoint)
        {
            var entity = ResolvePlayerEntity(endpoint, out var connection);
            if (entity == null || connection == null)
            {
                _logger.LogWarning("LaunchProject from unresolved endpoint {Endpoint}", endpoint);
                return;
            }
            connection.UpdateLastSeen();

            if (!TryResolveKnownProject(entity, request.ProjectId, 12, out var project, out var record))
                return;

            if (project.ResolveState() != RestorationProjectState.Ready)
            {
                SendClientError(entity, 12, "not_ready", "Project requirements are not complete.");
                return;
            }

            // Сначала запись, потом мир и состояние игрока: упавший save не оставляет ни
            // зажжённого гейта, ни пропавшего из UI проекта — только проект, который можно запустить повторно.
            try
            {
                _restorationProgressStore.Complete(record.WorldObjectKey, GateCondition.operational);
            }
            catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
            {
                _logger.LogError(ex,
                    "LaunchProject: save failed for projectId={ProjectId}, clientId={ClientId}",
                    request.ProjectId, connection.ClientId);
                SendClientError(entity, 12, "save_failed", "Progress could not be saved.");
                return;
            }

            // The affected sectors start with the project's own; a gate pair adds the sectors it
            // connects.
            var map = new HashSet<int> { record.SectorId };
            // Without a manager, world changes apply only when the project lies in the single
            // world's sector.
            var isStartSector = record.SectorId == (_gameWorld.LocationConfig.Sector?.SectorId ?? 0);
            switch (record.ObjectKind)
            {
                case RestorationObjectKind.Gate:
                    if (_worldManager != null)
                        map.UnionWith(_worldManager.ActivateGatePair(record.WorldObjectKey));
                    else if (isStartSector)
                        _gameWorld.ActivateGate(record.WorldObjectKey.LocalId);
                    break;
                case RestorationObjectKind.Station:
                    if (_worldManager != null)
                        _worldManager.MaterializeStation(record.WorldObjectKey);
                    else if (isStartSector)
                        _gameWorld.MaterializeStation(record.WorldObjectKey.LocalId);
                    break;
            }

            project.IsCompleted = true;

            var state = entity.restorationProjects;
            // A current project that is no longer targetable, including this one, is cleared.
            if (state.CurrentProjectId != 0 && !state.CanBeTarget(state.CurrentProjectId))
                state.CurrentProjectId = 0;

            // If the navigation target was this project, it is replaced by the default target.
            if (entity.InvalidateCurrentTarget(TargetKind.Project, request.ProjectId, 0u))
                DefaultNavigationTarget.Apply(entity, _isPersonalProfile);

            entity.MarkPlayerSessionDirty();
            // Every accepted client in an affected sector gets its context config resent, so gate
            // and station changes reach them.
            foreach (var connection2 in _connectionManager.GetAllConnections())
                if (connection2.IsAccepted && map.Contains(connection2.SectorId))
                    _gate.RearmForSectorChange(connection2.ClientId);
            RestorationProjectLaunched?.Invoke(record);
            _logger.LogInformation("LaunchProject accepted: clientId={ClientId}, projectId={ProjectId}, object={ObjectKey}",
                connection.ClientId, request.ProjectId, record.WorldObjectKey);
        }

        /// <summary>
        /// Finds the player's entry and the catalog record for a project; otherwise it sends
        /// "unknown_project" with the caller's request kind and returns false.
        /// </summary>
        private bool TryResolveKnownProject(
            GameEntity entity,
            int projectId,
            uint requestKind,
            out RestorationProjectEntry project,
            out RestorationCatalogEntry record)
        {
            project = null!;
            record = null!;
            if (!entity.hasRestorationProjects || (project = entity.restorationProjects.Find(projectId)) == null
                || _restorationCatalog == null
                || !_restorationCatalog.TryGetByProjectId(projectId, out record))
            {
                SendClientError(entity, requestKind, "unknown_project", "Project is not known to this player.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Adds to TryResolveKnownProject the rule that the player must be in the project's sector
        /// and within its interaction range. Each failure sends its own error.
        /// </summary>
        private bool TryResolveOnsiteProject(
            GameEntity entity,
            ALRALOR.Shared.Network.ClientConnection connection,
            int projectId,
            uint requestKind,
            out RestorationProjectEntry project,
            out RestorationCatalogEntry record)
        {
            if (!TryResolveKnownProject(entity, projectId, requestKind, out project, out record))
                return false;

            var currentSectorId = ResolveWorld(connection).LocationConfig.Sector?.SectorId ?? 0;
            if (record.SectorId != currentSectorId)
            {
                SendClientError(entity, requestKind, "wrong_sector", "Project object is in another sector.");
                return false;
            }

            if (!entity.hasTransform2D || !IsWithinInteractionRange(entity, record))
            {
                SendClientError(entity, requestKind, "out_of_range", "Move closer to the project object.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Marks an object as discovered and adds its project to the player. The id may be a
        /// logical id or a world object key. The object must be in the player's sector and in
        /// range. Discovery is stored before the player state changes. An already tracked object is
        /// reported again without writing.
        /// </summary>
        private void HandleInspectObjectRequest(InspectObjectRequestProto request, IPEndPoint endpoint)
        {
            var entity = ResolvePlayerEntity(endpoint, out var connection);
            if (entity == null || connection == null)
            {
                _logger.LogWarning("InspectObject from unresolved endpoint {Endpoint}", endpoint);
                return;
            }
            connection.UpdateLastSeen();

            var requestedId = request.LogicalObjectId ?? string.Empty;
            RestorationCatalogEntry? record = null;
            if (_restorationCatalog == null || (!_restorationCatalog.TryGetByLogicalObjectId(requestedId, out record)
                && (!WorldObjectKey.TryParse(requestedId, out var worldObjectKey)
                    || !_restorationCatalog.TryGetByWorldObjectKey(worldObjectKey, out record))))
            {
                SendInspectRejection(connection, requestedId, "unknown_object");
                return;
            }

            var currentSectorId = ResolveWorld(connection).LocationConfig.Sector?.SectorId ?? 0;
            if (record.SectorId != currentSectorId)
            {
                SendInspectRejection(connection, requestedId, "wrong_sector");
                return;
            }

            if (!entity.hasTransform2D || !IsWithinInteractionRange(entity, record))
            {
                SendInspectRejection(connection, requestedId, "out_of_range");
                return;
            }

            var alreadyTracked = entity.hasRestorationProjects
                && entity.restorationProjects.FindByLogicalObjectId(record.LogicalObjectId) != null;
            if (!alreadyTracked)
            {
                // Локальное «обнаружен» (R-OBJ-006): один источник истины в файле
                // discovery, независимый от рестарта — без сохранения инспекция не
                // считается принятой, состояние игрока не меняется.
                try
                {
                    _objectDiscoveryStore.MarkDiscovered(record.LogicalObjectId);
                }
                catch (Exception ex) when (ex is System.IO.IOException
                    or UnauthorizedAccessException)
                {
                    _logger.LogError(ex,
                        "InspectObject: отказ записи признака «обнаружен» для '{LogicalObjectId}' (clientId={ClientId})",
                        record.LogicalObjectId, connection.ClientId);
                    SendInspectRejection(connection, requestedId, "save_failed");
                    return;
                }

                if (!entity.hasRestorationProjects)
                    entity.AddRestorationProjects(new List<RestorationProjectEntry>(), 0);
                var state = entity.restorationProjects;
                state.Projects.Add(RestorationProjectsInitializer.CreatePlayerEntry(record));
                // The project list is kept sorted by project id after each insert.
                state.Projects.Sort((a, b) => a.ProjectId.CompareTo(b.ProjectId));
                entity.MarkPlayerSessionDirty();
                _logger.LogInformation(
                    "InspectObject: игрок clientId={ClientId} открыл проект {ProjectId} ('{LogicalObjectId}')",
                    connection.ClientId, record.ProjectId, record.LogicalObjectId);
            }

            var result = new InspectObjectResultProto
            {
                Success = true,
                LogicalObjectId = record.LogicalObjectId,
                RejectReason = string.Empty,
                ObjectKind = (RestorationObjectKindProto)record.ObjectKind,
                DiscoveredProjectId = record.ProjectId
            };
            foreach (var pair in record.NameByLocale)
                result.NameByLocale[pair.Key] = pair.Value;
            SendInspectResult(connection, result);
        }

        /// <summary>
        /// Compares squared distances, so no square root is taken; a point exactly at the range
        /// counts as inside.
        /// </summary>
        private static bool IsWithinInteractionRange(GameEntity entity, RestorationCatalogEntry record)
        {
            var position = entity.transform2D.Position;
            var dx = position.X - record.Position.X;
            var dy = position.Y - record.Position.Y;
            var range = record.InteractionRange_m;
            return dx * dx + dy * dy <= range * range;
        }

        /// <summary>
        /// Logs the refusal and sends an unsuccessful result carrying the requested id and reason.
        /// </summary>
        private void SendInspectRejection(
            ALRALOR.Shared.Network.ClientConnection connection, string logicalObjectId, string rejectReason)
        {
            _logger.LogWarning(
                "InspectObject отклонён ({Reason}): clientId={ClientId}, logicalObjectId='{LogicalObjectId}'",
                rejectReason, connection.ClientId, logicalObjectId);
            SendInspectResult(connection, new InspectObjectResultProto
            {
                Success = false,
                LogicalObjectId = logicalObjectId,
                RejectReason = rejectReason,
                ObjectKind = RestorationObjectKindProto.RestorationObjectKindUnspecified,
                DiscoveredProjectId = 0
            });
        }

        private void SendInspectResult(ALRALOR.Shared.Network.ClientConnection connection, InspectObjectResultProto result)
        {
            var data = new ServerMessageProto { InspectObjectResult = result }.ToByteArray();
            _server.SendAsync(data, connection.Endpoint);
        }

        /// <summary>
        /// Contract requests per client, in arrival order, awaiting DispatchContractRequests.
        /// </summary>
        private readonly Dictionary<uint, Queue<ContractRequest>> _perClientContractQueue = new();

        private void EnqueueContractRequest(uint clientId, ContractRequest req)
        {
            if (!_perClientContractQueue.TryGetValue(clientId, out var queue))
            {
                queue = new Queue<ContractRequest>();
                _perClientContractQueue[clientId] = queue;
            }
            queue.Enqueue(req);
        }

        /// <summary>
        /// Applies each client's queued contract requests in order using the client's current
        /// sector systems. Requests of clients with no connection are logged and discarded. Empty
        /// queues stay in the dictionary.
        /// </summary>
        public void DispatchContractRequests(double serverNowMs)
        {
            foreach (var kv in _perClientContractQueue)
            {
                var queue = kv.Value;
                if (queue.Count == 0) continue;
                var systems = _worldManager == null ? _startSystems : ResolveSystemsForClientOrNull(kv.Key);
                if (systems == null)
                {
                    _logger.LogWarning("Contract requests dropped: connection not found for clientId={ClientId} ({Count} pending)",
                        kv.Key, queue.Count);
                    queue.Clear();
                    continue;
                }
                while (queue.TryDequeue(out var req))
                {
                    switch (req.Kind)
                    {
                        case ContractRequestKind.Accept:
                            systems.Accept.ProcessSingle(req.Entity, req.ContractId, req.StationId, serverNowMs);
                            break;
                        case ContractRequestKind.Abandon:
                            systems.Abandon.ProcessSingle(req.Entity, req.ContractId);
                            break;
                        case ContractRequestKind.Deliver:
                            systems.Complete.ProcessSingle(req.Entity, req.ContractId, serverNowMs);
                            break;
                        case ContractRequestKind.Close:
                            systems.ContractLifecycle.Close(req.Entity, req.ContractId, serverNowMs);
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Null when the client has no connection, which makes the dispatcher drop its queue.
        /// </summary>
        private WorldSessionSystems? ResolveSystemsForClientOrNull(uint clientId)
        {
            var connection = _connectionManager.GetClient(clientId);
            return connection != null ? ResolveSystems(connection) : null;
        }

        public int PerClientContractQueueCount(uint clientId)
        {
            return _perClientContractQueue.TryGetValue(clientId, out var q) ? q.Count : 0;
        }

        internal void EnqueueContractRequestForTest(uint clientId, ContractRequestKind kind, GameEntity entity, uint contractId, int stationId = 0)
        {
            EnqueueContractRequest(clientId, new ContractRequest(kind, entity, contractId, stationId));
        }

        /// <summary>
        /// Sends an error to the owner of a player entity. It is dropped with a warning when the
        /// entity has no owner or the owner has no connection. A null detail is sent as an empty
        /// string.
        /// </summary>
        public void SendClientError(GameEntity playerEntity, uint requestKind, string reason, string detail)
        {
            if (!playerEntity.hasPlayerOwned)
            {
                _logger.LogWarning("ClientError dropped: entity has no PlayerOwned (reason={Reason})", reason);
                return;
            }
            var clientId = (uint)playerEntity.playerOwned.PlayerId;
            var connection = _connectionManager.GetClient(clientId);
            if (connection == null)
            {
                _logger.LogWarning("ClientError dropped: connection not found for clientId={ClientId} (reason={Reason})",
                    clientId, reason);
                return;
            }
            var envelope = new ServerMessageProto
            {
                ClientError = new ClientErrorProto
                {
                    RequestKind = requestKind,
                    Reason = reason,
                    Detail = detail ?? string.Empty
                }
            };
            var data = envelope.ToByteArray();
            _server.SendAsync(data, connection.Endpoint);
            _logger.LogInformation("Sent ClientError to clientId={ClientId}: reason={Reason}, requestKind={Kind}",
                clientId, reason, requestKind);
        }
    }
}
