/*
 * Builds the ContractsScreenInput the contracts screen renders, reading the restored contract,
 * offer and cargo values from the session and the player position and server clock from the render
 * store. Each offer card and the active contract get their origin and destination display names
 * through StationAddressBinding, so the screen never resolves stations itself.
 */
using System.Collections.Generic;
using ALRALOR.Network.Session;
using ALRALOR.Network.Station;
using ALRALOR.Network.World;
using ALRALOR.Shared.Proto;

namespace ALRALOR.Network.Contract
{
    /// <summary>
    /// Pure assembly of the ContractsScreenInput snapshot from the session's restored values and the
    /// current render snapshot. Free cargo space is hull capacity minus used space, floored at zero;
    /// it is only an advisory capacity gate, acceptance and delivery are decided server-side.
    /// No Unity types; directly testable.
    /// </summary>
    public static class ContractsScreenBinding
    {
        public static ContractsScreenInput BuildInput(PlayerSessionStore session, RenderSnapshotStore render)
        {
            // Without a session nothing has been restored yet, so the default struct stands in for
            // the whole input.
            if (session == null)
            {
                return default;
            }

            ActiveContractProto active = session.ActiveContract;
            // Sized to the offer count so filling it never regrows the list; offers keep the
            // session's order.
            var offers = new List<ContractCardInput>(session.AvailableContracts.Count);
            foreach (ContractCardProto card in session.AvailableContracts)
            {
                offers.Add(new ContractCardInput(card.ContractId, card.Level, card.CargoTypeId,
                    card.ScuTotal,
                    StationAddressBinding.ResolveDisplayName(
                        session, render, StationAddressBinding.Origin(card)),
                    StationAddressBinding.ResolveDisplayName(
                        session, render, StationAddressBinding.Destination(card)),
                    card.Reward, card.IsClassLocked, card.AuthorName, card.DeadlineGameTimeS));
            }

            // With no active contract, each active field falls back to zero, an empty string or
            // false, and the lifecycle falls back to Accepted. Free cargo is floored, so capacity
            // 10 with 12 used gives 0 rather than -2. A null render store passes a null snapshot
            // time.
            return new ContractsScreenInput(
                session.HasReceivedSnapshot,
                active != null,
                active?.ContractId ?? 0u,
                active?.Level ?? string.Empty,
                active?.CargoTypeId ?? string.Empty,
                active?.ScuTotal ?? 0f,
                StationAddressBinding.ResolveDisplayName(
                    session, render, StationAddressBinding.Origin(active)),
                StationAddressBinding.ResolveDisplayName(
                    session, render, StationAddressBinding.Destination(active)),
                StationAddressBinding.Destination(active),
                active?.Reward ?? 0L,
                active?.DeadlineGameTimeS ?? 0.0,
                active?.AcceptedAtGameTimeS ?? 0.0,
                active?.IsFtueStarter ?? false,
                StationAddressBinding.PlayerAddress(render, session),
                offers,
                cargoAvailableScu: System.Math.Max(
                    0f, session.CargoHold.CapacityScu - session.CargoHold.UsedScu),
                cargoCapacityScu: session.CargoHold.CapacityScu,
                activeLifecycleState: active?.LifecycleState
                    ?? ContractLifecycleStateProto.ContractLifecycleStateAccepted,
                serverSnapshotTimeMs: render?.ServerSnapshotTimeMs);
        }
    }
}
