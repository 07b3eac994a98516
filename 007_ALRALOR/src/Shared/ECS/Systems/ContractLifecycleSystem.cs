/*
 * Moves a player's single contract slot through accept, delivery, collect, abandon, expiry and
 * close, and keeps the cargo it carries and its saved record in step. Each change captures a
 * ContractProgressSnapshot from the entity, edits that copy, and hands it to
 * ContractProgressCommit.Commit with a callback that applies it to the entity. IO and access
 * failures during a save become a "save_failed" client error and are not rethrown. Tick runs once
 * per player that has a cargo hold and a wallet: it advances the deadline clock, re-runs the
 * docked evaluation, and checkpoints an active contract at most every 5000 ms per entity. Cargo
 * marked for confiscation waits in the session until its carrier ship is at a station.
 */
using System;
using System.Collections.Generic;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.Personal;

namespace ALRALOR.Shared.ECS.Systems
{
    public sealed class ContractLifecycleSystem
    {
        /// <summary>
        /// Remaining seconds written into an FTUE starter's slot at accept. AdvanceClock never
        /// counts this value down.
        /// </summary>
        public const double FtueStarterPersistedRemainingS = 900;
        /// <summary>
        /// Float slack for cargo amounts. Delivery accepts a hold amount as low as ScuTotal minus
        /// 0.001, and Decrement drops any entry whose remainder is at most 0.001.
        /// </summary>
        private const float Tolerance = 0.001f;
        private readonly GameContext _context;
        private readonly SectorAddressResolver _address;
        private readonly IClientErrorSink _errors;
        /// <summary>
        /// Null when the three-argument constructor is used. Tick then skips its periodic
        /// checkpoints.
        /// </summary>
        private readonly IContractProgressStore _store;
        /// <summary>
        /// The time passed to the latest Tick. Abandon falls back to it when no time is given.
        /// </summary>
        private double _serverNowMs;
        /// <summary>
        /// Maps an entity creationIndex to the server time of its last successful checkpoint.
        /// </summary>
        private readonly Dictionary<int, double> _lastCheckpoint = new Dictionary<int, double>();

        public ContractLifecycleSystem(
            GameContext context,
            SectorAddressResolver address,
            IClientErrorSink errors)
            : this(context, address, errors, null)
        {
        }

        public ContractLifecycleSystem(
            GameContext context,
            SectorAddressResolver address,
            IClientErrorSink errors,
            IContractProgressStore store)
        {
            _context = context;
            _address = address;
            _errors = errors;
            _store = store;
        }

        /// <summary>
        /// Per-tick driver. AdvanceClock runs before OnDocked, so a contract whose time ran out
        /// this tick is failed before delivery is checked, and the delivery check needs
        /// RemainingGameTimeS &gt; 0.
        /// </summary>
        public void Tick(double serverNowMs)
        {
            _serverNowMs = serverNowMs;
            if (_context == null) { return; }

            // The query matches every cargo-hold entity. Players without a wallet are skipped
            // below.
            var groups = _context.GetEntities(GameMatcher.CargoHold);
            for (int i = 0; i < groups.Length; i++)
            {
                var player = groups[i];
                if (!player.hasWallet) { continue; }
                AdvanceClock(player, serverNowMs);
                OnDocked(player, serverNowMs);
                if (_store != null && player.hasActiveContract)
                {
                    int entityId = player.creationIndex;
                    double last;
                    // The first tick with no entry saves at once. Otherwise a save needs 5000 ms
                    // since the last one: with last = 10000, a tick at 14999 skips and a tick at
                    // 15000 saves.
                    if (!_lastCheckpoint.TryGetValue(entityId, out last) || serverNowMs - last >= 5000d)
                    {
                        // Persists without applying anything to the entity, since the snapshot was
                        // just captured from it. Request kind 0 sends no client error. On failure
                        // the timestamp is left unchanged, so the next tick tries again.
                        if (Save(player, ContractProgressSnapshot.Capture(player), 0u))
                        {
                            _lastCheckpoint[entityId] = serverNowMs;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Settles any expiry that elapsed up to the disconnect, writes a final record, and forgets
        /// the checkpoint timer so the player's first tick after a reconnect saves at once.
        /// </summary>
        public void OnDisconnected(GameEntity player, double serverNowMs)
        {
            AdvanceClock(player, serverNowMs);
            if (player.hasWallet && player.hasCargoHold)
            {
                Save(player, ContractProgressSnapshot.Capture(player), 0u);
            }
            _lastCheckpoint.Remove(player.creationIndex);
        }

        /// <summary>
        /// Also called from every Tick and from CanUndock. It applies pending confiscations,
        /// re-pins the last dock, and detects delivery. It commits with request kind 8 only when
        /// one of these changed the snapshot.
        /// </summary>
        public void OnDocked(GameEntity player, double serverNowMs)
        {
            if (!player.hasWallet || !player.hasCargoHold) { return; }
            AdvanceClock(player, serverNowMs);
            var next = ContractProgressSnapshot.Capture(player);
            // Confiscate edits the snapshot in place. Its result is the starting value of the
            // change flag.
            bool changed = Confiscate(next, player);

            if (player.hasPowerThermalRuntime &&
                player.hasLocationContext &&
                player.locationContext.State == LocationState.Docked &&
                _address != null)
            {
                var address = _address.PlayerAddress(player);
                var previousDock = next.Session.LastDock;
                if (previousDock == null ||
                    previousDock.SectorId != address.SectorId ||
                    previousDock.StationId != address.StationId)
                {
                    // The record must never be left staler than the ship's
                    // actual station: this re-pins the pilot's respawn dock
                    // to the ship's current station. Mark it save-dirty on a
                    // genuine move so the fresh record is persisted (the cadence
                    // checkpoints it within ~5s regardless).
                    next.Session.LastDock = new PilotLastDock
                    {
                        SectorId = address.SectorId,
                        StationId = address.StationId
                    };
                    changed = true;
                }
            }

            // Only an accepted contract with time left can be delivered, so a contract that
            // reached zero time is never delivered here.
            var slot = next.Session.Slot;
            if (slot != null &&
                slot.State == ContractLifecycleState.Accepted &&
                slot.RemainingGameTimeS > 0 &&
                _address != null)
            {
                // Delivery is evaluated against the station of the carrying ship.
                var carrierStation = next.StationFor(slot.CarrierShipInstanceId, player, _address);
                // Example: ScuTotal 10 and 9.9995 in the carrier's hold. Since 9.9995 >= 9.999
                // this counts as delivered, and Decrement's remainder of -0.0005 removes the
                // entry.
                if (carrierStation.HasValue &&
                    carrierStation.Value == new StationAddress(
                        slot.DestinationSectorId, slot.DestinationStationId))
                {
                    // CargoFor returns the carrier's cargo dictionary inside the snapshot, so
                    // Decrement edits the snapshot that is committed below.
                    var cargo = next.CargoFor(slot.CarrierShipInstanceId);
                    float amount;
                    if (cargo.TryGetValue(slot.CargoTypeId, out amount) &&
                        amount >= slot.ScuTotal - Tolerance)
                    {
                        Decrement(cargo, slot.CargoTypeId, slot.ScuTotal);
                        slot.State = ContractLifecycleState.Delivered;
                        changed = true;
                    }
                }
            }

            // If the commit fails, the player gets a kind 8 "save_failed" error.
            if (changed)
            {
                Commit(player, next, 8u, serverNowMs);
            }
        }

        /// <summary>
        /// Replaces Session.Slot with a new Accepted slot built from the card. It also loads the
        /// card's cargo into session cargo and commits with request kind 5.
        /// </summary>
        public bool Accept(GameEntity player, ContractCard card, double serverNowMs)
        {
            // FTUE starter: valid past the ambient deadline.
            // Nothing else relaxes: a past non-starter card is still not found.
            if (!card.IsFtueStarter && card.DeadlineGameTimeS <= serverNowMs / 1000.0)
            {
                return Reject(player, 5u, "contract_not_found", string.Empty);
            }
            var next = ContractProgressSnapshot.Capture(player);
            // Example: deadline 1200 s and now 1000000 ms (1000 s) give 200 s remaining. An FTUE
            // starter always gets 900 s.
            double remainingS = card.IsFtueStarter
                ? FtueStarterPersistedRemainingS
                : System.Math.Max(0, card.DeadlineGameTimeS - (serverNowMs / 1000.0));
            // The carrier is the fleet's active ship at accept, or an empty string when the
            // snapshot has no fleet.
            next.Session.Slot = new ContractSlotData
            {
                ContractId = card.ContractId,
                Type = card.Type,
                CarrierShipInstanceId = next.Fleet?.ActiveShipInstanceId ?? string.Empty,
                OriginSectorId = card.Origin.SectorId,
                OriginStationId = card.Origin.StationId,
                DestinationSectorId = card.Destination.SectorId,
                DestinationStationId = card.Destination.StationId,
                CargoTypeId = card.CargoTypeId,
                ScuTotal = card.ScuTotal,
                Reward = card.Reward,
                Deposit = card.Deposit,
                Level = card.Level,
                IsFtueStarter = card.IsFtueStarter,
                AcceptedAtGameTimeS = serverNowMs / 1000.0,
                RemainingGameTimeS = remainingS,
                State = ContractLifecycleState.Accepted
            };
            // When the cargo type is absent, TryGetValue leaves current at 0, so the entry is
            // created with ScuTotal.
            float current;
            next.Session.Cargo.TryGetValue(card.CargoTypeId, out current);
            next.Session.Cargo[card.CargoTypeId] = current + card.ScuTotal;
            return Commit(player, next, 5u, serverNowMs);
        }

        /// <summary>
        /// Returns true unless contract cargo work still blocks departure. When blocked it sends a
        /// kind 9 "save_failed" error. DockingSystem calls this on the undock request and again on
        /// each Undocking tick until it passes, so the error repeats while the block lasts.
        /// </summary>
        public bool CanUndock(GameEntity player, double serverNowMs)
        {
            // Give an elapsed delivery/failure one chance to reach its durable
            // outcome before the ordinary save barrier below.
            OnDocked(player, serverNowMs);
            string activeShip = player.hasOwnedFleet
                ? player.ownedFleet.State.ActiveShipInstanceId
                : null;
            // True when there is no fleet or no contract, or when the contract's carrier is the
            // current active ship. Expiry and arrival only block undocking for the carrying ship.
            bool carrierSettled = !player.hasOwnedFleet ||
                !player.hasActiveContract ||
                player.activeContract.CarrierShipInstanceId == activeShip;
            // Blocks on queued confiscation for the active ship. With no fleet, any queued item
            // blocks.
            bool hasConfiscation = player.hasCargoHold && player.cargoHold.Bay.ForConfiscation.Exists(
                item => activeShip == null || item.CarrierShipInstanceId == activeShip);
            bool expiredAtStation = carrierSettled && player.hasActiveContract &&
                player.activeContract.State == ContractLifecycleState.Accepted &&
                player.activeContract.RemainingGameTimeS <= 0;
            // OnDocked has just run, so a contract that is still Accepted while the player stands
            // at its destination means the delivery was not committed.
            bool arrivedNeedsPersistedDelivery = carrierSettled &&
                player.hasActiveContract &&
                player.activeContract.State == ContractLifecycleState.Accepted &&
                _address != null &&
                _address.PlayerAddress(player) == player.activeContract.Destination;
            if (!hasConfiscation && !expiredAtStation && !arrivedNeedsPersistedDelivery)
            {
                return true;
            }
            return Reject(player, 9u, "save_failed",
                "Contract cargo processing must complete before undocking.");
        }

        /// <summary>
        /// Pays the reward and clears the slot, then drops the contract as navigation target only
        /// if the commit succeeded.
        /// </summary>
        public bool Collect(GameEntity player, uint contractId, double serverNowMs)
        {
            if (!Matches(player, contractId, 7u)) { return false; }
            if (player.activeContract.State != ContractLifecycleState.Delivered)
            {
                return Reject(player, 7u, "contract_not_delivered",
                    "Contract cargo has not been delivered.");
            }
            var next = ContractProgressSnapshot.Capture(player);
            // Collect settles the reward and clears the slot.
            next.CreditsBalance = checked(next.CreditsBalance + next.Session.Slot.Reward);
            next.ContractsCompletedTotal = checked(next.ContractsCompletedTotal + 1);
            // Any collect marks FTUE as completed, not only a starter.
            next.FtueCompleted = true;
            next.Session.Slot = null;
            if (!Commit(player, next, 7u, serverNowMs)) { return false; }
            player.InvalidateCurrentTarget(TargetKind.Contract, 0, contractId);
            return true;
        }

        /// <summary>
        /// Drops an accepted, non-starter contract. Its cargo is queued as Abandoned and taken at
        /// once if the carrier is at a station.
        /// </summary>
        public bool Abandon(GameEntity player, uint contractId, double? serverNowMs = null)
        {
            if (!Matches(player, contractId, 6u)) { return false; }
            if (player.activeContract.State != ContractLifecycleState.Accepted)
            {
                return Reject(player, 6u, "contract_not_active",
                    "Only an accepted contract can be abandoned.");
            }
            // FTUE: the starter is never abandoned — never the penalty path.
            if (player.activeContract.IsFtueStarter)
            {
                return Reject(player, 6u, "ftue_starter_cannot_be_abandoned",
                    string.Empty);
            }
            var next = ContractProgressSnapshot.Capture(player);
            // Must run before the slot is cleared, because MarkForConfiscation reads the slot.
            MarkForConfiscation(next.Session, ContractConfiscationReason.Abandoned);
            next.Session.Slot = null;
            Confiscate(next, player);
            // The time comes from the explicit argument, else the last Tick time when positive,
            // else the contract's LastClockTimeMs.
            double committedNowMs = serverNowMs ??
                (_serverNowMs > 0f ? _serverNowMs : player.activeContract.LastClockTimeMs);
            if (!Commit(player, next, 6u, committedNowMs)) { return false; }
            player.InvalidateCurrentTarget(TargetKind.Contract, 0, contractId);
            return true;
        }

        /// <summary>
        /// Clears a Failed slot. The expired cargo was already queued when AdvanceClock failed the
        /// contract, and Confiscate here takes it if the carrier is at a station.
        /// </summary>
        public bool Close(GameEntity player, uint contractId, double serverNowMs)
        {
            if (!Matches(player, contractId, 16u)) { return false; }
            if (player.activeContract.State != ContractLifecycleState.Failed)
            {
                return Reject(player, 16u, "contract_not_failed",
                    "Only a failed contract can be closed.");
            }
            var next = ContractProgressSnapshot.Capture(player);
            next.Session.Slot = null;
            Confiscate(next, player);
            if (!Commit(player, next, 16u, serverNowMs)) { return false; }
            player.InvalidateCurrentTarget(TargetKind.Contract, 0, contractId);
            return true;
        }

        /// <summary>
        /// Counts an accepted, non-starter contract's remaining time down by wall time elapsed.
        /// Example: 120 s remaining, LastClockTimeMs 50000, now 80000 gives delta 30 s, remaining
        /// 90 s, clock 80000 and deadline 80 + 90 = 170 s. A time earlier than the clock gives
        /// delta 0 and never moves the clock back.
        /// </summary>
        private void AdvanceClock(GameEntity player, double serverNowMs)
        {
            if (!player.hasActiveContract || !player.hasCargoHold || !player.hasWallet) { return; }
            var contract = player.activeContract;
            if (contract.State != ContractLifecycleState.Accepted) { return; }
            if (contract.IsFtueStarter)
            {
                // The deadline countdown never runs on the starter.
                return;
            }
            double deltaS = System.Math.Max(0, (serverNowMs - contract.LastClockTimeMs) / 1000.0);
            contract.RemainingGameTimeS = System.Math.Max(0, contract.RemainingGameTimeS - deltaS);
            contract.LastClockTimeMs = System.Math.Max(serverNowMs, contract.LastClockTimeMs);
            contract.DeadlineGameTimeS = (serverNowMs / 1000.0) + contract.RemainingGameTimeS;
            if (contract.RemainingGameTimeS > 0) { return; }

            // At zero remaining, the contract's cargo is queued as Expired and the slot is set to
            // Failed in one commit. Kind 0 means a save failure sends no client error.
            var next = ContractProgressSnapshot.Capture(player);
            MarkForConfiscation(next.Session, ContractConfiscationReason.Expired);
            next.Session.Slot.State = ContractLifecycleState.Failed;
            Confiscate(next, player);
            uint previousId = contract.ContractId;
            if (Commit(player, next, 0u, serverNowMs))
            {
                player.InvalidateCurrentTarget(TargetKind.Contract, 0, previousId);
            }
        }

        /// <summary>
        /// Persists the snapshot and applies it to the entity through Apply with the given time.
        /// Only IOException and UnauthorizedAccessException are caught; other exceptions propagate.
        /// Request kind 0 marks background work that reports no client error.
        /// </summary>
        private bool Commit(
            GameEntity player,
            ContractProgressSnapshot next,
            uint requestKind,
            double serverNowMs)
        {
            try
            {
                ContractProgressCommit.Commit(
                    _store,
                    next,
                    n => n.Apply(player, serverNowMs),
                    null);
                return true;
            }
            catch (Exception ex) when (ex is System.IO.IOException || ex is UnauthorizedAccessException)
            {
                if (requestKind != 0)
                {
                    _errors.SendClientError(player, requestKind, "save_failed",
                        "Contract progress could not be saved.");
                }
                return false;
            }
        }

        /// <summary>
        /// Same error handling as Commit, but it passes no apply callback, so only the stored
        /// record changes.
        /// </summary>
        private bool Save(GameEntity player, ContractProgressSnapshot next, uint requestKind)
        {
            try
            {
                ContractProgressCommit.Commit(_store, next, null, null);
                return true;
            }
            catch (Exception ex) when (ex is System.IO.IOException || ex is UnauthorizedAccessException)
            {
                if (requestKind != 0)
                {
                    _errors.SendClientError(player, requestKind, "save_failed",
                        "Contract progress could not be saved.");
                }
                return false;
            }
        }

        /// <summary>
        /// Abandon (kind 6) gets its own reason string; the other kinds share "no_active_contract".
        /// </summary>
        private bool Matches(GameEntity player, uint contractId, uint requestKind)
        {
            if (player.hasActiveContract && player.activeContract.ContractId == contractId) { return true; }
            return Reject(player, requestKind,
                requestKind == 6 ? "no_matching_active_contract" : "no_active_contract",
                "No matching contract.");
        }

        private bool Reject(GameEntity player, uint requestKind, string reason, string detail)
        {
            _errors.SendClientError(player, requestKind, reason, detail);
            return false;
        }

        /// <summary>
        /// Docked and Undocking count as at a station. Docking and InFlight do not.
        /// </summary>
        private static bool IsAtStation(GameEntity player)
        {
            return player.hasLocationContext &&
                (player.locationContext.State == LocationState.Docked ||
                 player.locationContext.State == LocationState.Undocking);
        }

        /// <summary>
        /// Adds at most one queued item per contract id and carrier pair. It reads the current
        /// slot, so the slot must not be null.
        /// </summary>
        private static void MarkForConfiscation(ContractSessionData session,
            ContractConfiscationReason reason)
        {
            var slot = session.Slot;
            if (session.ForConfiscation.Exists(
                item => item.ContractId == slot.ContractId &&
                        item.CarrierShipInstanceId == slot.CarrierShipInstanceId))
            {
                return;
            }
            session.ForConfiscation.Add(new ContractCargoForConfiscation
            {
                ContractId = slot.ContractId,
                CargoTypeId = slot.CargoTypeId,
                CarrierShipInstanceId = slot.CarrierShipInstanceId,
                ScuTotal = slot.ScuTotal,
                Reason = reason
            });
        }

        /// <summary>
        /// Iterates a ToArray copy because matched items are removed from the list during the loop.
        /// </summary>
        private bool Confiscate(ContractProgressSnapshot snapshot, GameEntity player)
        {
            bool changed = false;
            foreach (var item in snapshot.Session.ForConfiscation.ToArray())
            {
                // Confiscation remains carrier-anchored. For an owned ship, slight dock
                // ambiguity until its next save is acceptable; do not
                // add a new dock timestamp to the contract record.
                bool atCarrierStation = snapshot.Fleet != null &&
                    item.CarrierShipInstanceId != snapshot.Fleet.ActiveShipInstanceId
                    ? !snapshot.Fleet.IsRetired(item.CarrierShipInstanceId)
                        && snapshot.Fleet.Ship(item.CarrierShipInstanceId).Pose?.Docked == true
                    : IsAtStation(player);
                if (atCarrierStation)
                {
                    Decrement(snapshot.CargoFor(item.CarrierShipInstanceId),
                        item.CargoTypeId, item.ScuTotal);
                    snapshot.Session.ForConfiscation.Remove(item);
                    changed = true;
                }
            }
            return changed;
        }

        /// <summary>
        /// A missing cargo type is a no-op. Example: 5 minus 5 leaves 0, which is at most 0.001, so
        /// the entry is removed; 5 minus 3 stores 2.
        /// </summary>
        private static void Decrement(Dictionary<string, float> cargo, string type, float amount)
        {
            float current;
            if (!cargo.TryGetValue(type, out current)) { return; }
            float remaining = current - amount;
            if (remaining <= Tolerance)
                cargo.Remove(type);
            else
                cargo[type] = remaining;
        }
    }
}
