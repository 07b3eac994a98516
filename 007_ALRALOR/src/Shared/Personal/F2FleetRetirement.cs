/*
 * Swaps one ship in a fleet snapshot for a replacement and settles the contract cargo tied to the
 * outgoing ship, then prunes retired ship snapshots that nothing needs. ReplaceShip mutates the
 * candidate snapshot in place. It first turns an open slot carried by the ship into a confiscation
 * entry, then converts every confiscation entry for that ship into receipt lines. After that it
 * puts the replacement at the same list index and files the old ship under RetiredShips. Compact
 * and IsNormalized apply and test one rule: a retired ship's snapshot stays only while the session
 * slot or a confiscation entry names it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.ECS.Systems;

namespace ALRALOR.Shared.Personal
{
    /// <summary>
    /// Replace insured total loss
    /// is one ship-domain operation over the complete fleet/contract snapshot:
    /// the wrecked ship becomes a sealed audited slot,
    /// its slot lifecycle is explicitly settled or re-offered,
    /// and the replacement occupies its place without becoming a second active ship.
    /// Compaction drops a retired ship's snapshot only once no cargo-recovery path names it.
    /// </summary>
    public static class F2FleetRetirement
    {
        /// <summary>
        /// A remainder at or below this is treated as emptied, absorbing float error: 5.0005 minus
        /// 5 leaves 0.0005, so the key is removed.
        /// </summary>
        const float Tolerance = 0.001f;

        public static F2RetirementReceiptV1 ReplaceShip(
            ContractProgressSnapshot candidate,
            string retireId,
            OwnedShipData replacement,
            string operationId,
            long nowUnixMs)
        {
            var fleetOrNull = candidate?.Fleet;
            if (fleetOrNull is null)
                throw new InvalidOperationException("Списание требует парк в candidate.");
            var fleet = fleetOrNull;
            if (string.IsNullOrEmpty(operationId))
                throw new InvalidOperationException("Списание требует operationId.");
            var retired = fleet.RetiredShips ?? throw new InvalidOperationException("Парк без узла списанных (schema ≤ 4): списание только при F2.");
            // A repeated operationId returns a copy of the stored receipt and changes nothing.
            // This check comes before the ship lookup because, on replay, the retired ship is no
            // longer in Ships.
            var replay = retired.FirstOrDefault(r => r.Receipt.OperationId == operationId);
            if (replay is not null)
                return replay.Receipt.Clone();
            var retiring = fleet.Ships.FirstOrDefault(s => s.ShipInstanceId == retireId)
                ?? throw new InvalidOperationException($"Списывается только выбираемый борт: {retireId}");
            if (replacement is null || string.IsNullOrEmpty(replacement.ShipInstanceId) || replacement.F2 is null)
                throw new InvalidOperationException("Новый борт обязан иметь id и полный узел f2.");
            // The new id must be unused among both live and retired ships, so receipts and carrier
            // keys never point at two ships.
            if (fleet.Ships.Any(s => s.ShipInstanceId == replacement.ShipInstanceId) || fleet.IsRetired(replacement.ShipInstanceId))
                throw new InvalidOperationException($"Id нового борта уже встречался в парке: {replacement.ShipInstanceId}");
            var wasActive = fleet.ActiveShipInstanceId == retireId;
            var settled = new List<F2SettledCargoV1>();
            var session = candidate.Session;
            var slot = session.Slot;
            var capturedSlots = new Dictionary<uint, (string State, bool Starter)>();
            // Only an undelivered slot carried by this ship is cleared; a Delivered slot or one on
            // another carrier stays.
            if (slot is not null && slot.CarrierShipInstanceId == retireId
                && slot.State != ContractLifecycleState.Delivered)
            {
                // An Accepted slot gets an Abandoned confiscation entry, unless one exists, so its
                // cargo is settled by the loop below. A Failed slot is settled only through
                // entries already present.
                if (slot.State == ContractLifecycleState.Accepted
                    && !session.ForConfiscation.Exists(item => item.ContractId == slot.ContractId
                        && item.CarrierShipInstanceId == retireId))
                {
                    session.ForConfiscation.Add(new ContractCargoForConfiscation
                    {
                        ContractId = slot.ContractId, CargoTypeId = slot.CargoTypeId,
                        CarrierShipInstanceId = retireId, ScuTotal = slot.ScuTotal,
                        Reason = ContractConfiscationReason.Abandoned,
                    });
                }
                // Stores the state name and starter flag by contract id so the loop can mark the
                // line as slot-sourced. IsKnown accepts only "Accepted" or "Failed" there.
                capturedSlots[slot.ContractId] = (slot.State.ToString(), slot.IsFtueStarter);
                session.Slot = null;
            }
            // ToArray takes a copy of the matches, so removing from the list inside the loop is
            // allowed.
            foreach (var entry in session.ForConfiscation
                .Where(item => item.CarrierShipInstanceId == retireId).ToArray())
            {
                Decrement(retiring.Cargo, entry.CargoTypeId, entry.ScuTotal);
                session.ForConfiscation.Remove(entry);
                var had = capturedSlots.TryGetValue(
                    entry.ContractId, out var capturedSlot);
                // Example: a starter slot, Accepted, 10 SCU, yields From "slot", PriorState
                // "Accepted", Outcome FtueStarterReoffered. A lone Expired entry yields From
                // "confiscation", PriorState "Expired", Outcome LostWithRetiredCarrier.
                settled.Add(new F2SettledCargoV1
                {
                    ContractId = entry.ContractId,
                    CargoTypeId = entry.CargoTypeId,
                    Scu = entry.ScuTotal,
                    From = had ? F2SettledCargoV1.FromSlot : F2SettledCargoV1.FromConfiscation,
                    PriorState = had ? capturedSlot.State : entry.Reason.ToString(),
                    Outcome = had && capturedSlot.Starter
                        ? F2SettledCargoV1.FtueStarterReoffered
                        : F2SettledCargoV1.LostWithRetiredCarrier,
                });
            }
            var receipt = new F2RetirementReceiptV1
            {
                OperationId = operationId,
                RetiredShipInstanceId = retireId,
                HullId = retiring.HullId,
                PresetId = retiring.PresetId,
                PresetRevision = retiring.PresetRevision,
                RetiredAtUnixMs = nowUnixMs,
                ReplacementShipInstanceId = replacement.ShipInstanceId,
                WasActive = wasActive,
                Settled = settled,
            };
            // The replacement takes the same index, so fleet order is kept. Cloning detaches the
            // stored ship from the caller's object.
            var position = fleet.Ships.IndexOf(retiring);
            var incoming = replacement.Clone();
            fleet.Ships[position] = incoming;
            retired.Add(new RetiredShipData { Receipt = receipt, Ship = retiring });
            // Only when the retired ship was active are the active id switched and ControlVersion
            // raised. Session cargo then shares the new ship's cargo dictionary by reference.
            if (wasActive)
            {
                fleet.ActiveShipInstanceId = incoming.ShipInstanceId;
                fleet.ControlVersion++;
                session.Cargo = incoming.Cargo;
            }
            return receipt.Clone();
        }

        /// <summary>Discard byte snapshots that no pure cargo-recovery path needs.</summary>
        public static int Compact(OwnedFleetData fleet, ContractSessionData session)
        {
            if (fleet?.RetiredShips is null)
                return 0;
            var dropped = 0;
            foreach (var retired in fleet.RetiredShips.Where(r => r.Ship is not null))
            {
                var id = retired.Receipt.RetiredShipInstanceId;
                // Matches only the retired id, so snapshots of other retired ships are judged
                // separately.
                var recoverable = session.Slot?.CarrierShipInstanceId == id
                    || session.ForConfiscation.Exists(item => item.CarrierShipInstanceId == id);
                if (!recoverable)
                {
                    retired.Ship = null;
                    dropped++;
                }
            }

            return dropped;
        }

        /// <summary>True when no compactable snapshot remains beyond the durable recovery conditions.</summary>
        public static bool IsNormalized(OwnedFleetData fleet, ContractSessionData session)
        {
            // Uses the same predicate as Compact; it is true exactly when Compact would drop
            // nothing.
            return fleet?.RetiredShips is null
                || fleet.RetiredShips.All(r => r.Ship is null
                    || session.Slot?.CarrierShipInstanceId == r.Receipt.RetiredShipInstanceId
                    || session.ForConfiscation.Exists(item => item.CarrierShipInstanceId == r.Receipt.RetiredShipInstanceId));
        }

        /// <summary>
        /// A missing cargo type is ignored, so settling cargo the bay no longer holds does nothing.
        /// </summary>
        static void Decrement(Dictionary<string, float> cargo, string type, float amount)
        {
            if (!cargo.TryGetValue(type, out var current))
                return;
            var next = current - amount;
            if (next <= Tolerance)
                cargo.Remove(type);
            else
                cargo[type] = next;
        }
    }
}
