/*
 * Keeps a docked player's contract offers in step with server time and station. Refreshing drops
 * expired non-starter cards and regenerates the list when it runs empty, while a location change
 * decides between refreshing, regenerating or clearing the offers. The generation stub reconciles,
 * checks templates and generates offers, and the address resolver supplies the station address
 * that the offers must match.
 */
using System;
using ALRALOR.Shared.ECS.Components;

namespace ALRALOR.Shared.ECS.Systems
{
    /// <summary>
    /// Deterministic application-service lifecycle stub for docked contract offers.
    /// It owns server time, expiry checks, and station-keyed regeneration triggers.
    /// </summary>
    public sealed class AvailableContractsLifecycleSystem
    {
        private readonly ContractGenerationSystemStub _generationStub;
        private readonly SectorAddressResolver _addressResolver;

        public AvailableContractsLifecycleSystem(
            ContractGenerationSystemStub generationStub,
            SectorAddressResolver addressResolver)
        {
            _generationStub = generationStub;
            _addressResolver = addressResolver ?? throw new ArgumentNullException(nameof(addressResolver));
        }

        internal ContractGenerationSystemStub GenerationStub => _generationStub;

        public void RefreshExpiredOffers(GameEntity playerEntity, double serverNowMs)
        {
            // Does nothing unless the player is docked and holds offers keyed to the station the
            // resolver reports for them.
            if (!playerEntity.hasLocationContext ||
                playerEntity.locationContext.State != LocationState.Docked ||
                !playerEntity.hasAvailableContracts ||
                playerEntity.availableContracts.Station != _addressResolver.PlayerAddress(playerEntity))
                return;

            _generationStub.ReconcileLiveOffers(playerEntity, serverNowMs);
            var offers = playerEntity.availableContracts;
            // serverNowMs is converted to seconds to compare with DeadlineGameTimeS; at 90 000 ms,
            // a card due at 90 s is removed, and FTUE starter cards are never removed here.
            int removed = offers.Cards.RemoveAll(card =>
                !card.IsFtueStarter &&
                card.DeadlineGameTimeS <= serverNowMs * 0.001d);
            // Regenerates only when no cards remain, no contract is active and the station has
            // templates; it returns straight away, without updating LastRefreshAtMs or marking the
            // session here.
            if (offers.Cards.Count == 0 &&
                !playerEntity.hasActiveContract &&
                _generationStub.HasOfferTemplates(playerEntity, playerEntity.locationContext.StationIdOrZero))
            {
                _generationStub.GenerateForStation(
                    playerEntity,
                    playerEntity.locationContext.StationIdOrZero,
                    serverNowMs);
                return;
            }
            // When nothing expired, the refresh time and dirty flag are left untouched.
            if (removed == 0)
                return;

            offers.LastRefreshAtMs = serverNowMs;
            playerEntity.MarkPlayerSessionDirty();
        }

        public void OnLocationStateChanged(GameEntity playerEntity, double serverNowMs)
        {
            if (!playerEntity.hasLocationContext)
                return;

            var location = playerEntity.locationContext;
            if (location.State == LocationState.Docked)
            {
                StationAddress station = _addressResolver.PlayerAddress(playerEntity);
                // Existing offers for this station are refreshed, except for an FTUE player whose
                // active contract ends at this station; in that case, or when offers are missing
                // or belong to another station, they are generated fresh.
                if (!(playerEntity.hasIsInFtue &&
                      playerEntity.hasActiveContract &&
                      station == playerEntity.activeContract.Destination) &&
                    playerEntity.hasAvailableContracts &&
                    playerEntity.availableContracts.Station == station)
                {
                    RefreshExpiredOffers(playerEntity, serverNowMs);
                    return;
                }
                _generationStub.GenerateForStation(playerEntity, location.StationIdOrZero, serverNowMs);
                return;
            }

            // Offers are dropped on undocking or in flight, and the session is marked dirty only
            // if there was something to remove.
            if (location.State == LocationState.Undocking || location.State == LocationState.InFlight)
            {
                if (playerEntity.hasAvailableContracts)
                {
                    playerEntity.RemoveAvailableContracts();
                    playerEntity.MarkPlayerSessionDirty();
                }
            }
        }
    }
}
