using ALRALOR.Network.Session;
using ALRALOR.Network.World;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.Proto;

namespace ALRALOR.Network.Station
{
    /// <summary>
    /// The client-side station-address derivations: the player's own harbor address, the
    /// readers that lift a wire contract's origin/destination into an address, and the read-side
    /// display resolution. Pure — no Unity, no session singleton.
    /// </summary>
    public static class StationAddressBinding
    {
        /// <summary>The player's own harbor address: the home system (the parked render snapshot's
        /// <c>CurrentSectorId</c>, 0 without a snapshot) + the session's station id (0 without a
        /// session). Neither input is fabricated.</summary>
        public static StationAddress PlayerAddress(RenderSnapshotStore render, PlayerSessionStore session)
        {
            // Without a render snapshot the home sector is 0, and without a session the station id
            // is 0; no other value is substituted.
            var home = render != null ? render.CurrentSectorId : 0;
            return StationAddressDirectory.PlayerAddress(home, session != null ? session.StationIdOrZero : 0u);
        }

        public static StationAddress Origin(ActiveContractProto contract)
            => contract == null ? StationAddress.None : FromWire(contract.OriginSectorId, contract.OriginStationId);

        public static StationAddress Destination(ActiveContractProto contract)
            => contract == null ? StationAddress.None : FromWire(contract.DestinationSectorId, contract.DestinationStationId);

        public static StationAddress Origin(ContractCardProto card)
            => card == null ? StationAddress.None : FromWire(card.OriginSectorId, card.OriginStationId);

        public static StationAddress Destination(ContractCardProto card)
            => card == null ? StationAddress.None : FromWire(card.DestinationSectorId, card.DestinationStationId);

        /// <summary>
        /// The uint wire ids are cast to int without checks, so values above int.MaxValue become
        /// negative.
        /// </summary>
        private static StationAddress FromWire(uint sectorId, uint stationId)
            => new StationAddress((int)sectorId, (int)stationId);

        /// <summary>Display-name resolution for an address against the parked render snapshot's
        /// stations and jump gates. Empty without a render snapshot.</summary>
        public static string ResolveDisplayName(RenderSnapshotStore render, StationAddress address)
        {
            if (render == null) return string.Empty;
            return StationAddressDirectory.ResolveDisplayName(
                render.PeekStationSnapshots(), render.PeekJumpGates(), render.CurrentSectorId, address);
        }

        /// <summary>Resolution via the session's parked <c>WorldDirectory</c> together with the
        /// render snapshot's stations and jump gates.</summary>
        public static string ResolveDisplayName(PlayerSessionStore session, RenderSnapshotStore render,
            StationAddress address)
        {
            // Unlike the overload above, a null render does not short-circuit: null stations and
            // gates with sector 0 are passed on to the directory.
            return StationAddressDirectory.ResolveDisplayName(
                session?.WorldDirectory, render?.PeekStationSnapshots(), render?.PeekJumpGates(),
                render?.CurrentSectorId ?? 0, address);
        }
    }
}
