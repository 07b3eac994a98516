/*
 * Replaces a fleet ship with a new ship of the same preset through the insurance path. Each failed
 * guard or refused step sends a result with a reason code and stops. The replacement and its
 * retirement receipt are built on a candidate captured from the entity. Runtime state for the new
 * ship is then seeded in the store. If the retired ship was the active one, a fleet activation
 * recreates the player entity and the connection is moved onto it. Otherwise the contract progress
 * is committed and the old ship's runtime state is dropped. A save or admission failure removes
 * the seeded state again.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Extensions.Logging;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.Personal;
using ALRALOR.Shared.PowerThermal.Flight;

namespace ALRALOR.Server.Network
{
    public partial class MessageProcessor
    {
        /// <summary>
        /// Страховая замена разбитого борта: новый борт того же пресета ставится на место
        /// списанного у станции размещения с топливом не ниже страхового минимума, контракты
        /// списанного борта рассчитываются; замена активного борта переносит управление.
        /// </summary>
        internal void ExecuteInsurance(ALRALOR.Shared.Network.ClientConnection connection,
            ALRALOR.Shared.Proto.FleetInsuranceRequestProto request, long nowMs)
        {
            var world = ResolveWorld(connection);
            // EntityId stores creationIndex + 1, so EntityId 5 maps to entity index 4, and a null
            // EntityId means there is no entity.
            var entity = connection.EntityId is { } id ? world.GetEntityById(checked((int)id) - 1) : null;
            var options = world.F2Adapter;
            // A missing fleet, power-thermal runtime, adapter or service catalog all produce the
            // same f2_disabled result.
            if (entity?.hasOwnedFleet != true || !entity.hasPowerThermalRuntime || options?.ServiceCatalog == null)
            {
                SendInsuranceResult(connection, new() { OperationId = request.OperationId, Reason = "f2_disabled" });
                return;
            }
            var fleet = entity.ownedFleet.State;
            var old = fleet.Ships.FirstOrDefault(ship => ship.ShipInstanceId == request.RetireShipInstanceId);
            if (old == null)
            {
                SendInsuranceResult(connection, new() { OperationId = request.OperationId, Reason = "ship_unavailable" });
                return;
            }
            // Replaceability is checked before placement, so a ship that fails both checks reports
            // not_replaceable.
            if (!PonyInsuranceTransaction.CanReplace(old))
            {
                SendInsuranceResult(connection, new() { OperationId = request.OperationId, Reason = "not_replaceable" });
                return;
            }
            var placement = ResolveInsurancePlacement(entity);
            if (placement == null)
            {
                SendInsuranceResult(connection, new() { OperationId = request.OperationId, Reason = "no_placement" });
                return;
            }

            // The replacement steps work on this candidate. Their changes reach the entity only
            // through ReplaceRetired or through the apply callback passed to Commit.
            var candidate = FleetActivation.CaptureCandidate(entity, connection.SectorId);
            F2RetirementReceiptV1 receipt;
            OwnedShipData replacement;
            F2ShipProfilePackage package;
            try
            {
                var retiring = candidate.Fleet.Ship(old.ShipInstanceId);
                package = options.FleetProfiles?.Invoke(new OwnedShipData
                    { PresetId = old.PresetId, PresetRevision = old.PresetRevision, HullId = old.HullId })?.Package;
                // The insurance fuel minimum is passed as a numerator and denominator pair.
                replacement = PonyInsuranceTransaction.BuildReplacement(candidate.Fleet, retiring, package,
                    options.ProfileUse, placement, options.ServiceCatalog.FuelFloorNum, options.ServiceCatalog.FuelFloorDen, nowMs);
                receipt = F2FleetRetirement.ReplaceShip(candidate, old.ShipInstanceId, replacement, request.OperationId, nowMs);
            }
            catch (Exception ex) when (ex is InvalidOperationException or F2FlightRefusalException)
            {
                // A "not_replaceable" message is passed on as is; any other refusal here is
                // reported as profile_unavailable.
                SendInsuranceResult(connection, new() { OperationId = request.OperationId, Reason = ex.Message == "not_replaceable" ? "not_replaceable" : "profile_unavailable" });
                return;
            }

            // Состояние нового борта засевается в store до активации (ленивого refill нет); при
            // отказе сохранения оно снимается, и store остаётся прежним.
            var store = entity.powerThermalRuntime.Store;
            var generation = entity.powerThermalRuntime.Key.SessionGeneration;
            var oldKey = new F2RuntimeKey(generation, old.ShipInstanceId);
            // The old and new keys share the session generation and differ only by ship instance
            // id.
            var newKey = new F2RuntimeKey(generation, replacement.ShipInstanceId);
            // The new ship's state must be in the store before activation because nothing refills
            // it later.
            store.SeedFromCheckpoint(newKey, package.Flight, replacement.F2.Read(package.Flight));
            try
            {
                if (receipt.WasActive)
                {
                    // The systems and entity index are captured first, because after
                    // ReplaceRetired the connection resolves to the new entity.
                    var previousSystems = ResolveSystems(connection);
                    var previousEntityId = entity.creationIndex;
                    // Замена активного борта — та же активация, что у пересадки: сущность пересоздаётся.
                    var target = new FleetActivation(sector => _worldManager?.GetWorld(sector) ?? _gameWorld, _contractProgressStore,
                        F2FleetBinding.FromSource(entity))
                        .ReplaceRetired(entity, candidate, nowMs);
                    // Per-client state tied to the old entity (docking, snapshot cadence, contract
                    // queue, migration) is cleared before the connection is pointed at the new
                    // entity.
                    previousSystems.Docking.OnClientDisconnected(connection.ClientId);
                    previousSystems.Cadence.OnEntityRemoved(previousEntityId);
                    _perClientContractQueue.Remove(connection.ClientId);
                    _migration?.OnClientDisconnect(connection.ClientId);
                    connection.EntityId = checked((uint)(target.creationIndex + 1));
                    // The sector comes from the new active ship's pose, so later ResolveWorld
                    // calls go to the world where the new entity lives.
                    connection.SectorId = target.ownedFleet.State.Ship(target.ownedFleet.State.ActiveShipInstanceId).Pose!.SectorId;
                    // Rearming makes the client receive the full context and the first sector sync
                    // again for the new entity.
                    _gate.RearmForSectorChange(connection.ClientId);
                    PublishControlContext(connection, target);
                    BindLivingPaintShip(ResolveWorld(connection), target);
                    target.MarkPlayerSessionDirty();
                }
                else
                {
                    // Расчёт контрактов списанного борта входит в снимок: он публикуется целиком.
                    ContractProgressCommit.Commit(_contractProgressStore, candidate, next => next.Apply(entity, nowMs));
                    // The old runtime state is dropped only after the commit returns without
                    // throwing.
                    store.Remove(oldKey);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Removing the seeded key leaves the store as it was before this request.
                store.Remove(newKey);
                SendInsuranceResult(connection, new() { OperationId = request.OperationId, Reason = "save_failed" });
                return;
            }
            catch (Exception ex) when (ex is InvalidOperationException or F2AdmissionRefusedException)
            {
                store.Remove(newKey);
                _logger.LogWarning(ex, "Insurance {Operation} refused for client {ClientId}", request.OperationId, connection.ClientId);
                SendInsuranceResult(connection, new() { OperationId = request.OperationId, Reason = "ship_unavailable" });
                return;
            }
            // The entity is looked up again because activation may have replaced it; if none is
            // found, the candidate fleet is reported instead.
            var stored = ResolveWorld(connection).GetEntityById(checked((int)connection.EntityId!.Value) - 1);
            SendInsuranceResult(connection, InsuranceReceipt(stored?.ownedFleet.State ?? candidate.Fleet, receipt));
        }
    }
}
