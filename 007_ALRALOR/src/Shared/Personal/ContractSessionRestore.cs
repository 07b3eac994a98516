using System;
using System.Collections.Generic;
using System.Linq;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.ECS.Systems;

namespace ALRALOR.Shared.Personal
{
    /// <summary>
    /// Apply a personal session to the active schema-5 player entity.
    ///
    /// <para>
    /// This is a pure entity mutation;
    /// it never creates, publishes, caches, or exposes a current holder.
    /// The frames that actually changed are observed only through the generic replication boundary.
    /// </para>
    /// </summary>
    public static class ContractSessionRestore
    {
        public static void Restore(this ContractSessionData session, GameEntity player, double serverNowMs)
        {
            if (player.hasPilotIdentity)
                player.pilotIdentity.LastDock = session.LastDock?.Clone();

            var bay = new CargoBay
            {
                CapacityScu = player.cargoHold.Bay.CapacityScu,
                Contents = new Dictionary<string, float>(session.Cargo),
                ForConfiscation = session.ForConfiscation.Select(item => item.Clone()).ToList(),
            };
            CargoBayInvariants.AssertValid(bay);
            player.ReplaceCargoHold(bay);
            CargoMassSystem.Refresh(player);

            if (player.hasActiveContract)
                player.RemoveActiveContract();
            if (session.Slot is null)
                return;
            var slot = session.Slot;
            player.AddActiveContract(
                slot.ContractId,
                slot.Type,
                new StationAddress(slot.OriginSectorId, slot.OriginStationId),
                new StationAddress(slot.DestinationSectorId, slot.DestinationStationId),
                slot.CargoTypeId,
                slot.ScuTotal,
                slot.Reward,
                slot.Deposit,
                slot.IsFtueStarter ? 0.0 : serverNowMs * 0.001 + slot.RemainingGameTimeS,
                slot.AcceptedAtGameTimeS,
                slot.Level,
                slot.IsFtueStarter);
            // These fields are not parameters of AddActiveContract, so they are set right after
            // it.
            player.activeContract.CarrierShipInstanceId = slot.CarrierShipInstanceId;
            player.activeContract.State = slot.State;
            player.activeContract.RemainingGameTimeS = slot.RemainingGameTimeS;
            // The contract clock restarts from the restore time, so the time spent offline is not
            // subtracted from RemainingGameTimeS.
            player.activeContract.LastClockTimeMs = serverNowMs;
        }
    }
}
