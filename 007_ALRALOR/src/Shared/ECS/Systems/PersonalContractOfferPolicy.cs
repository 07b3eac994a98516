/*
 * Builds per-player contract offers for one origin station and issues their IDs. Plan first keeps
 * catalog templates leaving the origin whose destination the injected distance function can reach.
 * It then adds one priced template for each other captured, non-restoring station not yet covered,
 * with reward and deadline rounded to catalog steps. NextId draws from a shared
 * ContractOfferIdAllocator, skipping the player's active contract ID and IDs held by cargo
 * awaiting confiscation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.Personal;

namespace ALRALOR.Shared.ECS.Systems
{
    public sealed class PersonalContractOfferPolicy
    {
        ContractOfferCatalog _catalog;
        Func<IReadOnlyList<RuntimeStationEntry>> _captureStations;
        Func<GameEntity, StationAddress, StationAddress, double?> _distance;
        ContractOfferIdAllocator _ids;

        public PersonalContractOfferPolicy(ContractOfferCatalog catalog, Func<IReadOnlyList<RuntimeStationEntry>> captureStations,
            Func<GameEntity, StationAddress, StationAddress, double?> distance, ContractOfferIdAllocator ids)
        {
            _catalog = catalog;
            _captureStations = captureStations;
            _distance = distance;
            _ids = ids;
        }

        /// <summary>
        /// Loops until the allocator yields an ID that no confiscation item uses; once IDs run out
        /// the allocator throws, which ends the loop.
        /// </summary>
        public uint NextId(GameEntity player)
        {
            uint id;
            do
            {
                id = _ids.Next(player.hasActiveContract
                    ? player.activeContract.ContractId
                    : 0);
            } while (player.hasCargoHold && player.cargoHold.Bay.ForConfiscation.Any(item => item.ContractId == id));
            return id;
        }

        public bool IsEligible(GameEntity player, StationAddress origin, StationAddress destination)
            => origin != destination && _distance(player, origin, destination) != null;

        public IReadOnlyList<ContractOfferTemplate> Plan(GameEntity player, StationAddress origin)
        {
            // SingleOrDefault here and Single below throw if the catalog lists the origin or the
            // cargo type more than once; Single also throws when no rate matches.
            var profile = _catalog.StationProfiles.SingleOrDefault(entry => entry.Address == origin);
            var stations = _captureStations();
            // Offers exist only when the origin has a profile and is itself a captured station not
            // pending restoration; otherwise an empty list is returned.
            if (profile == null || !stations.Any(entry => entry.Address == origin && !entry.IsRestorationPending))
                return Array.Empty<ContractOfferTemplate>();
            var templates = _catalog.Templates.Where(template => template.Origin == origin
                && IsEligible(player, origin, template.Destination)).ToList();
            var filled = new HashSet<StationAddress>(templates.Select(template => template.Destination));
            var rate = _catalog.CargoRates.Single(entry => entry.CargoTypeId == profile.CargoTypeId);
            foreach (var item in stations.Where(entry => !entry.IsRestorationPending && entry.Address != origin)
                .OrderBy(entry => entry.Address.SectorId).ThenBy(entry => entry.Address.StationId))
            {
                if (filled.Contains(item.Address)) continue;
                var nominal = _distance(player, origin, item.Address);
                // A null, negative, NaN or infinite distance gives no offer for that station.
                if (nominal == null || nominal.Value < 0 || double.IsNaN(nominal.Value) || double.IsInfinity(nominal.Value)) continue;
                // Distance is in metres and divided by 1000; the cargo term is CardScu priced by
                // volume plus CardScu times tonnes-per-SCU priced by mass.
                var transport = (_catalog.VolumeRate * _catalog.CardScu
                    + _catalog.MassRate * _catalog.CardScu * rate.TonnesPerScu)
                    * (nominal.Value / 1000d) * rate.Coefficient * _catalog.RouteCoefficient;
                var timeMinutes = nominal.Value / _catalog.CruiseSpeedMetersPerSecond / 60d
                    * _catalog.TimeMargin + _catalog.FixedMinutes;
                // Reward rounds down and deadline rounds up to their steps: transport 1234 with
                // step 100 gives 1200, and 7.3 minutes with a 5-minute step gives 10.
                var reward = System.Math.Floor(transport / _catalog.RewardStep) * _catalog.RewardStep;
                var deadline = System.Math.Ceiling(timeMinutes / _catalog.DeadlineStepMinutes)
                    * _catalog.DeadlineStepMinutes;
                // Values that would not fit the long and int fields, or a non-positive deadline,
                // drop the station.
                if (reward < 0 || reward >= long.MaxValue || deadline <= 0 || deadline >= int.MaxValue) continue;
                templates.Add(new ContractOfferTemplate
                {
                    OriginSectorId = origin.SectorId,
                    OriginStationId = origin.StationId,
                    DestinationSectorId = item.Address.SectorId,
                    DestinationStationId = item.Address.StationId,
                    CargoTypeId = profile.CargoTypeId,
                    Reward = (long)reward,
                    DeadlineMinutes = (int)deadline,
                });
                filled.Add(item.Address);
            }
            return templates;
        }
    }

    public sealed class ContractOfferIdAllocator
    {
        uint _last;
        public ContractOfferIdAllocator(uint lastIssued = 0) => _last = lastIssued;

        /// <summary>
        /// _last is incremented before it is returned, so the first ID is lastIssued + 1 and the
        /// default reserved value 0 never collides; uint.MaxValue can still be issued once, after
        /// which every call throws.
        /// </summary>
        public uint Next(uint reservedActiveId = 0)
        {
            do
            {
                if (_last == uint.MaxValue)
                    throw new InvalidOperationException("Исчерпаны ID предложений контрактов.");
                _last++;
            } while (_last == reservedActiveId);
            return _last;
        }
    }
}
