using System;
using ALRALOR.Shared.ECS.Components;

namespace ALRALOR.Shared.ECS
{
    /// <summary>
    /// Resolves station-keyed addresses from server-owned sector state.
    /// Clients must not infer authority from their current location.
    /// </summary>
    public sealed class SectorAddressResolver
    {
        private readonly GameContext _context;

        public SectorAddressResolver(GameContext context)
        {
            _context = context ?? throw new ArgumentNullException(nameof(context));
        }

        /// <summary>Current authoritative sector id, or 0 before a sector is installed.</summary>
        public int SectorId
        {
            get
            {
                // When there are several sector configs, the first entity returned wins. Which one
                // that is depends on the context's ordering.
                var sectors = _context.GetEntities(GameMatcher.SectorConfig);
                return sectors.Length == 0 ? 0 : sectors[0].sectorConfig.SectorId;
            }
        }

        public StationAddress AddressOf(int stationId) => new StationAddress(SectorId, stationId);

        public StationAddress PlayerAddress(GameEntity playerEntity)
        {
            if (playerEntity == null)
                throw new ArgumentNullException(nameof(playerEntity));

            // A player without a location context resolves to station 0 in the current sector.
            // This compares equal to any other address that also has station 0.
            int stationId = playerEntity.hasLocationContext
                ? playerEntity.locationContext.StationIdOrZero
                : 0;
            return AddressOf(stationId);
        }
    }
}
