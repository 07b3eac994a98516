using System.Collections.Generic;
using System.Linq;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.ECS.Systems;

namespace ALRALOR.Shared.Personal
{
    /// <summary>
    /// The complete contract-progress state that must change together.
    ///
    /// <para>
    /// Save, cargo restore, acceptance, delivery, confiscation, boot recovery,
    /// and interior purchase are applications of this one value rather than
    /// independently mutable holders and store methods.
    /// </para>
    /// </summary>
    public sealed class ContractProgressSnapshot
    {
        public long CreditsBalance { get; set; }

        public long CreditsReservedDeposit { get; set; }

        public int ContractsCompletedTotal { get; set; }

        public bool FtueCompleted { get; set; }

        public ContractSessionData Session { get; set; } = new();

        /// <summary>
        /// The schema-5 fleet and its pending cargo moved into the session's live fields.
        /// Capture mirrors them into the named ship after the move;
        /// apply mirrors the active ship back into both session fields immediately before the existing restore path.
        /// Null means the holder answered before any navigation state existed.
        /// </summary>
        public OwnedFleetData Fleet { get; set; }

        public static ContractProgressSnapshot Capture(GameEntity player)
        {
            var snapshot = new ContractProgressSnapshot
            {
                CreditsBalance = player.wallet.CreditsBalance,
                CreditsReservedDeposit = player.wallet.CreditsReservedDeposit,
                ContractsCompletedTotal = player.wallet.ContractsCompletedTotal,
                FtueCompleted = !player.hasIsInFtue,
                Session = new ContractSessionData
                {
                    LastDock = player.hasPilotIdentity
                        ? player.pilotIdentity.LastDock?.Clone() : null,
                    Slot = player.hasActiveContract ? CaptureSlot(player.activeContract) : null,
                    Cargo = new Dictionary<string, float>(player.cargoHold.Bay.Contents),
                    ForConfiscation = player.cargoHold.Bay.ForConfiscation.Select(item => item.Clone()).ToList(),
                },
            };
            if (player.hasOwnedFleet)
            {
                snapshot.Fleet = player.ownedFleet.State.Clone();
                // All ships are filled, not only the active one, so parked ships' live checkpoints
                // are captured too.
                F2FleetCapture.Fill(snapshot.Fleet, player, activeOnly: false);
                // The active ship's bay is set to the same dictionary instance as Session.Cargo,
                // so the two cannot disagree in the captured value.
                snapshot.Fleet.Ship(snapshot.Fleet.ActiveShipInstanceId).Cargo = snapshot.Session.Cargo;
            }
            return snapshot;
        }

        /// <summary>Apply the schema's compaction invariant before a snapshot becomes durable.</summary>
        public ContractProgressSnapshot Normalize()
        {
            F2FleetRetirement.Compact(Fleet, Session);
            return this;
        }

        public bool IsNormalized => F2FleetRetirement.IsNormalized(Fleet, Session);

        public void Apply(GameEntity player, double serverNowMs)
        {
            player.ReplaceWallet(CreditsBalance, CreditsReservedDeposit, ContractsCompletedTotal);
            if (Fleet is not null)
            {
                // A clone is published so that later changes to this snapshot do not reach the
                // live entity.
                var state = Fleet.Clone();
                if (player.hasOwnedFleet) player.ownedFleet.State = state;
                else player.AddOwnedFleet(state);
                // The session cargo is rebuilt from the active ship before restore, so the
                // player's bay reflects the fleet rather than a stale session copy.
                Session.Cargo = new Dictionary<string, float>(
                    state.Ship(state.ActiveShipInstanceId).Cargo);
            }

            ContractSessionRestore.Restore(Session, player, serverNowMs);
            // Only completion is applied; a snapshot never puts a player back into FTUE.
            if (FtueCompleted && player.hasIsInFtue)
                player.RemoveIsInFtue();

            player.MarkPlayerSessionDirty();
        }

        /// <summary>
        /// The carrier's own declared cargo bay (not the single world player's bay,
        /// and not the pending session copy which tracks only the active ship).
        /// An unknown carrier yields an empty bay.
        /// </summary>
        public Dictionary<string, float> CargoFor(string carrier)
        {
            // Without a fleet there is one ship only, and its cargo lives in the session.
            if (Fleet is null)
                return Session.Cargo;
            return Fleet.CarrierShip(carrier)?.Cargo ?? new Dictionary<string, float>();
        }

        /// <summary>
        /// The sector/station a carrier is docked at right now,
        /// resolved from the ship's own durable pose (F2) or the single player (active/legacy),
        /// null when it is not at a station.
        /// </summary>
        public StationAddress? StationFor(string carrier, GameEntity player, SectorAddressResolver address)
        {
            if (Fleet is not null && carrier != Fleet.ActiveShipInstanceId)
            {
                // A retired carrier is never docked anywhere.
                if (Fleet.IsRetired(carrier))
                    return null;
                var pose = Fleet.Ship(carrier).Pose;
                return pose?.Docked == true
                    ? new StationAddress(pose.SectorId, pose.StationId)
                    : null;
            }
            // Both the active ship and a player without a fleet resolve through the single player
            // entity; the Undocking state still counts as being at the station.
            return player.hasLocationContext && player.locationContext.State is LocationState.Docked or LocationState.Undocking
                ? address?.PlayerAddress(player)
                : null;
        }

        static ContractSlotData CaptureSlot(ActiveContractComponent contract)
        {
            return new ContractSlotData
            {
                ContractId = contract.ContractId,
                Type = contract.Type,
                CarrierShipInstanceId = contract.CarrierShipInstanceId,
                OriginSectorId = contract.Origin.SectorId,
                OriginStationId = contract.Origin.StationId,
                DestinationSectorId = contract.Destination.SectorId,
                DestinationStationId = contract.Destination.StationId,
                CargoTypeId = contract.CargoTypeId,
                ScuTotal = contract.ScuTotal,
                Reward = contract.Reward,
                Deposit = contract.Deposit,
                AcceptedAtGameTimeS = contract.AcceptedAtGameTimeS,
                Level = contract.Level,
                IsFtueStarter = contract.IsFtueStarter,
                State = contract.State,
                RemainingGameTimeS = contract.RemainingGameTimeS,
            };
        }
    }
}
