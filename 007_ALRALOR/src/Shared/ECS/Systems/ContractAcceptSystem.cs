/*
 * Checks queued contract-accept requests against the player's current state and, when every check
 * passes, hands the chosen card to the lifecycle system's Accept. Requests carry the station id
 * and server time and are processed in arrival order by Execute. A rejection sends error code 5
 * with a reason key and returns early. Only the ineligible-route case also changes the entity, by
 * dropping that card from the pool. After a successful accept, the card leaves the pool, a default
 * navigation target is applied and the player session is marked dirty. Checks run in a fixed
 * order, so the first failing one decides the reason the client receives.
 */
using System;
using System.Collections.Generic;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.Personal;

namespace ALRALOR.Shared.ECS.Systems
{
    /// <summary>
    /// ContractAcceptSystem.
    ///
    /// Drains queued accept requests → for each pending request:
    ///   1. Validate preconditions (no active contract, player docked at the station,
    ///      card in the available pool, not class locked, cargo fits remaining bay volume)
    ///   2. Delegate acceptance to ContractLifecycleSystem
    ///   3. Remove card from player.available_contracts.cards
    /// </summary>
    public sealed class ContractAcceptSystem : Entitas.IExecuteSystem, Entitas.ISystem
    {
        /// <summary>
        /// Slack added to the bay capacity so float rounding in summed volumes does not reject a
        /// load that exactly fills the bay. For example, 6 SCU held plus a 4 SCU card in a 10 SCU
        /// bay passes even if the sum comes out as 10.0004.
        /// </summary>
        private const float VolumeTolerance = 0.001f;
        /// <summary>
        /// Every rejection uses this one code, and the reason string passed with it tells the cases
        /// apart.
        /// </summary>
        private const uint InvalidStateErrorCode = 5u;
        private readonly IClientErrorSink _errorSink;
        private readonly SectorAddressResolver _addressResolver;
        private readonly ContractLifecycleSystem _contracts;
        private readonly bool _isPersonalProfile;
        private readonly PersonalContractOfferPolicy _offers;
        private readonly Queue<(GameEntity entity, uint contractId, int stationId, double serverNowMs)> _inputQueue = new Queue<(GameEntity, uint, int, double)>();

        public ContractAcceptSystem(
            IClientErrorSink errorSink,
            SectorAddressResolver addressResolver,
            ContractLifecycleSystem contracts = null,
            bool isPersonalProfile = false,
            PersonalContractOfferPolicy offers = null)
        {
            _errorSink = errorSink;
            _contracts = contracts ?? new ContractLifecycleSystem(
                null, addressResolver, errorSink, null);
            // The resolver is required, and a null argument throws ArgumentNullException here.
            _addressResolver = addressResolver ?? throw new ArgumentNullException(nameof(addressResolver));
            _isPersonalProfile = isPersonalProfile;
            _offers = offers;
        }

        public void EnqueueRequest(GameEntity playerEntity, uint contractId, int stationId, double serverNowMs)
        {
            _inputQueue.Enqueue((playerEntity, contractId, stationId, serverNowMs));
        }

        /// <summary>Remove queued requests for an entity.</summary>
        public void RemoveRequestsForEntity(GameEntity playerEntity)
        {
            // Rebuilds the queue without this entity's entries and keeps the order of the others.
            var tmp = new Queue<(GameEntity entity, uint contractId, int stationId, double serverNowMs)>();
            while (_inputQueue.Count > 0)
            {
                var item = _inputQueue.Dequeue();
                if (item.entity != playerEntity)
                {
                    tmp.Enqueue(item);
                }
            }
            while (tmp.Count > 0)
            {
                _inputQueue.Enqueue(tmp.Dequeue());
            }
        }

        public int QueueCount => _inputQueue.Count;

        public void Execute()
        {
            while (_inputQueue.Count > 0)
            {
                var (entity, contractId, stationId, serverNowMs) = _inputQueue.Dequeue();
                ProcessSingle(entity, contractId, stationId, serverNowMs);
            }
        }

        /// <summary>Single-entry path.</summary>
        public void ProcessSingle(GameEntity entity, uint contractId, int stationId, double serverNowMs)
        {
            // Step 1: one-at-a-time guard.
            if (entity.hasActiveContract)
            {
                // The message includes the id of the contract the player already holds.
                _errorSink.SendClientError(entity, InvalidStateErrorCode, "already_have_active_contract",
                    $"Already have ActiveContract with id={entity.activeContract.ContractId}");
                return;
            }

            // Step 2: location precondition. Player must be Docked at this station.
            if (!entity.hasLocationContext ||
                entity.locationContext.State != LocationState.Docked ||
                entity.locationContext.StationIdOrZero != stationId)
            {
                // Reached when the entity has no location context, is not in the Docked state, or
                // is docked at a station id other than the requested one.
                _errorSink.SendClientError(entity, InvalidStateErrorCode, "not_on_station",
                    $"Player not docked at station {stationId}");
                return;
            }

            // The address of the player's current station is used to confirm that the available
            // pool was built for this station and not one visited earlier.
            StationAddress oldAddress = _addressResolver.PlayerAddress(entity);

            if (!entity.hasAvailableContracts)
            {
                _errorSink.SendClientError(entity, InvalidStateErrorCode, "contract_not_found",
                    "No AvailableContracts component on entity");
                return;
            }

            // A pool generated at another station is treated as if the contract did not exist.
            if (entity.availableContracts.Station != oldAddress)
            {
                _errorSink.SendClientError(entity, InvalidStateErrorCode, "contract_not_found",
                    $"Available pool belongs to {entity.availableContracts.Station}, player at {oldAddress}");
                return;
            }

            var cards = entity.availableContracts.Cards;
            ContractCard chosen = null;
            int chosenIdx = -1;
            // Linear scan for the first card with the requested id, keeping its index so that
            // exact slot can be removed later.
            for (int i = 0; i < cards.Count; i++)
            {
                if (cards[i].ContractId == contractId)
                {
                    chosen = cards[i];
                    chosenIdx = i;
                    break;
                }
            }

            if (chosen == null)
            {
                _errorSink.SendClientError(entity, InvalidStateErrorCode, "contract_not_found",
                    $"Contract id={contractId} not in available pool");
                return;
            }

            // Step 3: class compatibility check.
            if (chosen.IsClassLocked)
            {
                _errorSink.SendClientError(entity, InvalidStateErrorCode, "class_locked",
                    $"Card {contractId} requires larger ship class");
                return;
            }

            // Step 4: cargo volume gate. Sum existing cargo + required SCU <= bay capacity.
            var hold = entity.cargoHold.Bay;
            // Current usage is the sum of every per-cargo volume in the bay's contents.
            float usedVolume = 0f;
            foreach (var kvp in hold.Contents)
            {
                usedVolume += kvp.Value;
            }
            // Example: 8 SCU held plus a 4 SCU card is 12, which exceeds a 10 SCU bay plus 0.001,
            // so the request is rejected.
            if (usedVolume + chosen.ScuTotal > hold.CapacityScu + VolumeTolerance)
            {
                _errorSink.SendClientError(entity, InvalidStateErrorCode, "cargo_does_not_fit",
                    $"Required {chosen.ScuTotal} SCU + current {usedVolume} SCU > bay capacity {hold.CapacityScu}");
                return;
            }

            // The route check runs only when an offer policy was supplied, and starter cards are
            // exempt from it.
            if (_offers != null && !chosen.IsFtueStarter &&
                !_offers.IsEligible(entity, chosen.Origin, chosen.Destination))
            {
                // An ineligible card is removed from the pool, and the session is marked dirty
                // because the pool changed.
                cards.RemoveAt(chosenIdx);
                entity.MarkPlayerSessionDirty();
                _errorSink.SendClientError(entity, InvalidStateErrorCode, "contract_not_found",
                    "The offered route is no longer available");
                return;
            }

            // Step 5: initialize lifecycle state.
            if (!_contracts.Accept(entity, chosen, serverNowMs))
            {
                // When Accept fails, the card stays in the pool and nothing else here changes.
                return;
            }
            // Step 6: remove the accepted card from the pool.
            cards.RemoveAt(chosenIdx);

            // Set default navigation target on accept.
            DefaultNavigationTarget.Apply(entity, _isPersonalProfile);
            // One dirty mark covers both the pool removal and the navigation change above.
            entity.MarkPlayerSessionDirty();
        }
    }
}
