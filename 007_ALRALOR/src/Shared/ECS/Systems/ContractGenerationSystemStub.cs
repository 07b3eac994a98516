/*
 * Builds and maintains the contract cards a player sees at a station, drawing templates either
 * from the whole catalog or from a per-player offer policy. GenerateForStation replaces the
 * player's pool on each call. A tutorial player arriving at the destination of the active contract
 * gets no pool. A tutorial player at the first station gets a fixed starter card, plus planned
 * offers once the bulletin is ready. Everyone else gets one card per planned template.
 * ReconcileLiveOffers adjusts an existing pool in place by dropping the starter once it is active
 * and comparing offers by destination and cargo type against the current plan. The planned keys
 * for each player are kept in a weak table written by Remember, and they are only used when a
 * personal policy is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.Personal;

namespace ALRALOR.Shared.ECS.Systems
{
    /// <summary>
    /// ContractGenerationSystemStub.
    ///
    /// Builds the available contract cards for a station:
    ///   1. Tutorial players at the first station get the starter card, plus regular offers
    ///      once the bulletin is ready
    ///   2. Everyone else gets one card per planned offer template
    ///   3. Live offers of a docked player are reconciled against the current plan
    /// </summary>
    public sealed class ContractGenerationSystemStub
    {
        /// <summary>
        /// Fixed addresses of the tutorial station that issues the starter card and of that card's
        /// destination.
        /// </summary>
        private static readonly StationAddress AuroraAddress = new StationAddress(1, 1);
        private static readonly StationAddress Tiangong88Address = new StationAddress(1, 2);
        private readonly SectorAddressResolver _addressResolver;
        private readonly ContractOfferCatalog _catalog;
        private readonly PersonalContractOfferPolicy _personal;
        // Offer keys last planned for each player.
        private readonly ConditionalWeakTable<GameEntity, EligibilityState> _eligibility
            = new ConditionalWeakTable<GameEntity, EligibilityState>();

        public ContractGenerationSystemStub(
            SectorAddressResolver addressResolver,
            ContractOfferCatalog catalog,
            PersonalContractOfferPolicy personal = null)
        {
            _addressResolver = addressResolver ?? throw new ArgumentNullException(nameof(addressResolver));
            _catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
            _personal = personal;
        }

        internal bool HasOfferTemplates(GameEntity player, int stationId)
        {
            var station = _addressResolver.AddressOf(stationId);
            // && binds tighter than ||, so this is true for a tutorial player at Aurora regardless
            // of the plan, and otherwise only when the plan has templates.
            return player.hasIsInFtue && station == AuroraAddress || Plan(player, station).Count > 0;
        }

        /// <summary>
        /// Without a personal policy, every catalog template whose origin is this station is used;
        /// otherwise the policy chooses the templates.
        /// </summary>
        private IReadOnlyList<ContractOfferTemplate> Plan(GameEntity player, StationAddress station) =>
            _personal == null
                ? _catalog.Templates.Where(template => template.Origin == station).ToArray()
                : _personal.Plan(player, station);

        public void GenerateForStation(GameEntity player, int stationId, double serverNowMs)
        {
            var stationAddress = _addressResolver.AddressOf(stationId);
            if (player.hasIsInFtue && player.hasActiveContract &&
                stationAddress == player.activeContract.Destination)
            {
                // A tutorial player docking at the active contract's destination gets no pool at
                // all, and the cached plan is forgotten.
                if (player.hasAvailableContracts)
                {
                    player.RemoveAvailableContracts();
                    player.MarkPlayerSessionDirty();
                }

                _eligibility.Remove(player);

                return;
            }

            // On every other path, the old pool is dropped and rebuilt below.
            if (player.hasAvailableContracts)
            {
                player.RemoveAvailableContracts();
            }

            if (player.hasIsInFtue && stationAddress == AuroraAddress)
            {
                var hasActiveStarter = HasActiveStarter(player);
                // The bulletin is ready on a later dock at Aurora, because the flag was already
                // set, or while the starter is active. On a first dock, only the starter card is
                // offered.
                var bulletinReady = player.hasFtueAuroraDocked || hasActiveStarter;
                if (!player.hasFtueAuroraDocked)
                {
                    player.AddFtueAuroraDocked();
                }

                var cards = new List<ContractCard>();
                if (!hasActiveStarter)
                {
                    // The starter id comes from the policy's NextId, or else from server
                    // milliseconds truncated to uint. For example, 4294967296 ms truncates to 0,
                    // and that becomes 1 below.
                    var starterContractId = _personal?.NextId(player)
                        ?? (uint)(long)serverNowMs;
                    if (starterContractId == 0)
                    {
                        starterContractId = 1;
                    }

                    cards.Add(new ContractCard
                    {
                        ContractId = starterContractId,
                        Type = "cargo",
                        Origin = AuroraAddress,
                        Destination = Tiangong88Address,
                        CargoTypeId = "potable_water",
                        ScuTotal = 4f,
                        Reward = 380,
                        Deposit = 0,
                        DeadlineGameTimeS = 0d,
                        Level = "E",
                        IsClassLocked = false,
                        IsFtueStarter = true,
                        AuthorName = string.Empty
                    });
                }

                var plan = bulletinReady
                    ? Plan(player, stationAddress)
                    : Array.Empty<ContractOfferTemplate>();
                foreach (var template in plan)
                {
                    // The index is the card's position in the list, so it counts the starter card
                    // when one is present.
                    cards.Add(MakeCard(player, template, serverNowMs, cards.Count));
                }

                player.AddAvailableContracts(stationAddress, cards, serverNowMs, serverNowMs);
                // tutorialOnly is recorded when the bulletin is not ready, so reconciliation
                // leaves the starter-only pool unchanged.
                Remember(player, plan, tutorialOnly: !bulletinReady);
                player.MarkPlayerSessionDirty();
                return;
            }

            var offers = Plan(player, stationAddress);
            var available = offers
                .Select((template, index) => MakeCard(player, template, serverNowMs, index))
                .ToList();
            player.AddAvailableContracts(stationAddress, available, serverNowMs, serverNowMs);
            Remember(player, offers);
            player.MarkPlayerSessionDirty();
        }

        // Refreshes the offers of a player who is already docked: drops the starter once it is
        //   active and adds or removes regular offers to match the current plan.
        public void ReconcileLiveOffers(GameEntity player, double serverNowMs)
        {
            // A player without a pool has nothing to reconcile.
            if (!player.hasAvailableContracts) return;
            if (HasActiveStarter(player) &&
                player.availableContracts.Cards.RemoveAll(card => card.IsFtueStarter) != 0)
            {
                // The refresh time and dirty mark are set only when a starter card was actually
                // removed.
                player.availableContracts.LastRefreshAtMs = serverNowMs;
                player.MarkPlayerSessionDirty();
            }

            // Without a personal policy, the plan is fixed by the catalog, so there is nothing
            // further to reconcile.
            if (_personal == null)
            {
                return;
            }

            var cached = _eligibility.TryGetValue(player, out var eligibility);
            if (cached && eligibility!.TutorialOnly)
            {
                return;
            }

            var available = player.availableContracts;
            var plan = Plan(player, available.Station);
            var desired = new HashSet<(StationAddress, string)>(plan.Select(Key));
            // The previously planned keys come from the cache, or, when nothing is cached, from
            // the non-starter cards currently in the pool.
            var current = cached
                ? eligibility!.Keys
                : new HashSet<(StationAddress, string)>(
                    available.Cards.Where(card => !card.IsFtueStarter)
                        .Select(card => (card.Destination, card.CargoTypeId)));
            // Removes every non-starter card whose destination and cargo pair is no longer
            // planned.
            var changed =
                available.Cards.RemoveAll(card =>
                    !card.IsFtueStarter && !desired.Contains((card.Destination, card.CargoTypeId))) != 0;
            foreach (var template in plan)
            {
                // A card is added only for templates absent from the previous plan. For example,
                // if the old plan was {A, B} and the new one is {B, C}, A is removed and C is
                // added.
                if (!current.Contains(Key(template)))
                {
                    available.Cards.Add(MakeCard(player, template, serverNowMs,
                        available.Cards.Count));
                    changed = true;
                }
            }

            // The new plan is cached even when the pool did not change.
            Remember(player, plan);
            if (!changed) return;
            available.LastRefreshAtMs = serverNowMs;
            player.MarkPlayerSessionDirty();
        }

        private void Remember(
            GameEntity player,
            IReadOnlyList<ContractOfferTemplate> plan,
            bool tutorialOnly = false)
        {
            // ConditionalWeakTable.Add throws on an existing key, so any old entry is removed
            // first. Nothing is cached when there is no personal policy.
            _eligibility.Remove(player);
            if (_personal != null)
            {
                _eligibility.Add(player,
                    new EligibilityState(new HashSet<(StationAddress, string)>(plan.Select(Key)),
                        tutorialOnly));
            }
        }

        /// <summary>
        /// The planned offer keys for one player, plus whether that pool was the starter-only
        /// tutorial pool.
        /// </summary>
        private sealed class EligibilityState
        {
            public readonly HashSet<(StationAddress, string)> Keys;
            public readonly bool TutorialOnly;

            public EligibilityState(HashSet<(StationAddress, string)> keys, bool tutorialOnly)
            {
                Keys = keys;
                TutorialOnly = tutorialOnly;
            }
        }

        private ContractCard MakeCard(
            GameEntity player,
            ContractOfferTemplate template,
            double now,
            int index)
        {
            // The deadline converts milliseconds to seconds and adds the template's minutes. For
            // example, 120000 ms and 30 minutes give 120 + 1800 = 1920 s.
            return new ContractCard
            {
                ContractId = _personal?.NextId(player) ?? LegacyRegularId(now, index),
                Type = "cargo",
                Origin = template.Origin,
                Destination = template.Destination,
                CargoTypeId = template.CargoTypeId,
                ScuTotal = _catalog.CardScu,
                Reward = template.Reward,
                Deposit = 0,
                DeadlineGameTimeS = (now * 0.001) + template.DeadlineMinutes * 60d,
                Level = "E",
                IsClassLocked = false,
                IsFtueStarter = false,
                AuthorName = string.Empty
            };
        }

        private static uint LegacyRegularId(double now, int index)
        {
            // The seed keeps the low 31 bits of the millisecond time, with 0 replaced by 1. For
            // example, 5000 ms at index 2 gives id 5002.
            var seed = (uint)(long)now & 0x7fffffffu;
            return (seed == 0 ? 1u : seed) + (uint)index;
        }

        /// <summary>
        /// True only while the player's active contract is the tutorial starter.
        /// </summary>
        private static bool HasActiveStarter(GameEntity player) =>
            player.hasActiveContract && player.activeContract.IsFtueStarter;

        /// <summary>
        /// Offers are identified by destination and cargo type. The origin is not part of the key
        /// because all offers in a plan share the station.
        /// </summary>
        private static (StationAddress, string) Key(ContractOfferTemplate template) =>
            (template.Destination, template.CargoTypeId);
    }
}
