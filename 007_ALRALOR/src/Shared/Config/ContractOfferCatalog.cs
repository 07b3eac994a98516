/*
 * Defines the configuration for contract offers and checks it before use. The configuration holds
 * cargo rates, per-station profiles, fixed offer templates, an optional starter parcel and the
 * scalar pricing and deadline parameters. Validate checks internal consistency against a set of
 * allowed cargo type ids, either fully or, with structureOnly, only shape, references and
 * uniqueness without numeric ranges. ValidateStarterParcelWorld and ValidateStationCoverage then
 * compare the catalog with the world; ValidateStationCoverage reads StationProfiles without a null
 * check, which Validate supplies. Every failure is an ArgumentException. DesignMap converts design
 * kilometres and angles into vectors and degrees.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ALRALOR.Shared.ECS.Components;
namespace ALRALOR.Shared.Config
{
    public sealed class ContractOfferCatalog
    {
        public int SchemaVersion { get; set; }
        public ContractCargoRate[] CargoRates { get; set; } = Array.Empty<ContractCargoRate>();
        public StationContractProfile[] StationProfiles { get; set; } = Array.Empty<StationContractProfile>();
        public ContractOfferTemplate[] Templates { get; set; } = Array.Empty<ContractOfferTemplate>();
        public StarterParcelConfig? StarterParcel { get; set; }
        public float CardScu { get; set; }
        public double VolumeRate { get; set; }
        public double MassRate { get; set; }
        public double RouteCoefficient { get; set; }
        public double CruiseSpeedMetersPerSecond { get; set; }
        public double TimeMargin { get; set; }
        public double FixedMinutes { get; set; }
        public int RewardStep { get; set; }
        public int DeadlineStepMinutes { get; set; }

        /// <summary>
        /// Throws on the first failing group of rules, in this order: scalar parameters, presence
        /// of the record arrays, cargo rates, station profiles, starter parcel, templates.
        /// structureOnly turns off only the positivity checks.
        /// </summary>
        public void Validate(IReadOnlyCollection<string> allowedCargoTypeIds,
            bool structureOnly = false)
        {
            if (allowedCargoTypeIds == null)
                throw new ArgumentNullException(nameof(allowedCargoTypeIds));
            // By precedence this reads SchemaVersion != 1 || (!structureOnly && (...)), so a wrong
            // schema version fails even in structure-only mode.
            if (SchemaVersion != 1 || !structureOnly &&
                (!Positive(CardScu) || !Positive(VolumeRate) || !Positive(MassRate)
                || !Positive(RouteCoefficient) || !Positive(CruiseSpeedMetersPerSecond)
                || !Positive(TimeMargin) || !Positive(FixedMinutes)
                || RewardStep <= 0 || DeadlineStepMinutes <= 0))
            {
                throw new ArgumentException("Каталог контрактов: неверные параметры расчёта.");
            }
            // Null arrays and null entries are rejected here, before the later lambdas dereference
            // them.
            if (CargoRates == null || StationProfiles == null || Templates == null ||
                CargoRates.Any(rate => rate == null) ||
                StationProfiles.Any(profile => profile == null) ||
                Templates.Any(template => template == null))
            {
                throw new ArgumentException(
                    "Каталог контрактов: отсутствует обязательный набор записей.");
            }
            // The rate ids must equal the allowed ids as a set under ordinal comparison, so a
            // missing rate and a rate for an unlisted cargo both fail. SetEquals ignores
            // duplicates, so the GroupBy check is what catches a cargo listed twice.
            var rateIds = new HashSet<string>(
                CargoRates.Select(rate => rate.CargoTypeId), StringComparer.Ordinal);
            if (!rateIds.SetEquals(allowedCargoTypeIds)
                || CargoRates.GroupBy(rate => rate.CargoTypeId).Any(group => group.Count() != 1)
                || (!structureOnly && CargoRates.Any(rate => !Positive(rate.TonnesPerScu)
                    || !Positive(rate.Coefficient))))
            {
                throw new ArgumentException(
                    "Каталог контрактов: требуется один тариф для каждого разрешённого груза.");
            }
            // Sector 0 is valid but station 0 is not (see ValidAddress); each address may have at
            // most one profile.
            if (StationProfiles.Any(profile => !ValidAddress(profile.SectorId,
                    profile.StationId) || !allowedCargoTypeIds.Contains(
                profile.CargoTypeId))
                || StationProfiles.GroupBy(profile => profile.Address).Any(group =>
                    group.Count() != 1))
                throw new ArgumentException(
                    "Каталог контрактов: неверный или повторный профиль станции.");

            // The starter parcel is optional, and when present its endpoints are not required to
            // have station profiles, unlike template endpoints.
            StarterParcelConfig? parcel = StarterParcel;
            if (parcel != null
                && (!ValidAddress(parcel.OriginSectorId, parcel.OriginStationId)
                || !ValidAddress(parcel.DestinationSectorId, parcel.DestinationStationId)
                || parcel.Origin == parcel.Destination
                || !allowedCargoTypeIds.Contains(parcel.CargoTypeId)
                || (!structureOnly && (!Positive(parcel.Scu) || !Positive(parcel.Reward)
                    || !Positive(parcel.DeadlineMinutes)))))
            {
                throw new ArgumentException(
                    "Стартовая посылка: неверный адрес, груз, объём, награда или срок.");
            }

            // Templates may only connect two different addresses that both have a station profile.
            // With structureOnly, Reward and DeadlineMinutes may be zero or negative; otherwise
            // both must be above zero. At most one template may exist per origin, destination and
            // cargo triple.
            var addresses = new HashSet<StationAddress>(StationProfiles.Select(
                profile => profile.Address));
            if (Templates.Any(template => !(addresses.Contains(template.Origin)
                    && addresses.Contains(template.Destination)
                    && template.Origin != template.Destination
                    && (structureOnly || (template.Reward > 0
                    && template.DeadlineMinutes > 0)))
                    || !allowedCargoTypeIds.Contains(template.CargoTypeId))
                || Templates.GroupBy(template => (template.Origin, template.Destination,
                    template.CargoTypeId)).Any(group => group.Count() != 1))
            {
                throw new ArgumentException(
                    "Каталог контрактов: неверный или повторный шаблон.");
            }
        }

        /// <summary>
        /// Checks the starter parcel against the world: its destination must be an active station,
        /// while its origin sector must be absent from the manifest sector ids. Does nothing when
        /// there is no parcel.
        /// </summary>
        public void ValidateStarterParcelWorld(
            IEnumerable<StationAddress> activeStations,
            IEnumerable<int> manifestSectorIds)
        {
            StarterParcelConfig? parcel = StarterParcel;
            if (parcel == null)
                return;
            if (!activeStations.Contains(parcel.Destination))
            {
                throw new ArgumentException(
                    $"Стартовая посылка: назначение {parcel.Destination} " +
                    "не является действующей станцией мира.");
            }
            if (manifestSectorIds.Contains(parcel.OriginSectorId))
            {
                throw new ArgumentException(
                    $"Стартовая посылка: сектор отправителя {parcel.OriginSectorId} " +
                    "присутствует в манифесте галактики.");
            }
        }

        /// <summary>
        /// Every given station must have a profile; profiles for stations not in the list are
        /// allowed. Missing addresses are deduplicated and all listed in one message.
        /// </summary>
        public void ValidateStationCoverage(IEnumerable<StationAddress> stations)
        {
            var profiles = new HashSet<StationAddress>(StationProfiles.Select(
                profile => profile.Address));
            StationAddress[] missing = stations.Where(address =>
                !profiles.Contains(address)).Distinct().ToArray();
            if (missing.Length != 0)
                throw new ArgumentException(
                    "Каталог контрактов: нет профилей станций " +
                    string.Join(", ", missing));
        }

        /// <summary>
        /// Rejects zero, negatives, NaN and both infinities; float and long arguments are widened
        /// to double.
        /// </summary>
        private static bool Positive(double value)
        {
            return value > 0d && !double.IsNaN(value) && !double.IsInfinity(value);
        }

        /// <summary>
        /// A sector of 0 passes, but a station id must be at least 1.
        /// </summary>
        private static bool ValidAddress(int sector, int station)
        {
            return sector >= 0 && station > 0;
        }
    }

    public sealed class ContractCargoRate
    {
        public string CargoTypeId { get; set; } = string.Empty;
        public double TonnesPerScu { get; set; }
        public double Coefficient { get; set; }
    }

    public sealed class StationContractProfile
    {
        public int SectorId { get; set; }
        public int StationId { get; set; }
        public StationAddress Address => new StationAddress(SectorId, StationId);
        public string CargoTypeId { get; set; } = string.Empty;
    }

    public sealed class ContractOfferTemplate
    {
        public int OriginSectorId { get; set; }
        public int OriginStationId { get; set; }
        public int DestinationSectorId { get; set; }
        public int DestinationStationId { get; set; }
        public StationAddress Origin => new StationAddress(
            OriginSectorId, OriginStationId);
        public StationAddress Destination => new StationAddress(
            DestinationSectorId, DestinationStationId);
        public string CargoTypeId { get; set; } = string.Empty;
        public long Reward { get; set; }
        public int DeadlineMinutes { get; set; }
    }

    public sealed class StarterParcelConfig
    {
        public int OriginSectorId { get; set; }
        public int OriginStationId { get; set; }
        public StationAddress Origin => new StationAddress(
            OriginSectorId, OriginStationId);
        public int DestinationSectorId { get; set; }
        public int DestinationStationId { get; set; }
        public StationAddress Destination => new StationAddress(
            DestinationSectorId, DestinationStationId);
        public string CargoTypeId { get; set; } = string.Empty;
        public float Scu { get; set; }
        public long Reward { get; set; }
        public double DeadlineMinutes { get; set; }
    }
    public static class DesignMap
    {
        public const double MetersPerKm = 1000.0;
        /// <summary>
        /// Swaps axes: the first component receives north and the second east, both in metres, e.g.
        /// Km(2, 3) gives (3000, 2000).
        /// </summary>
        public static Math.Vector2 Km(double eastKm, double northKm)
            => new Math.Vector2(
                (float)(northKm * MetersPerKm),
                (float)(eastKm * MetersPerKm));
        /// <summary>
        /// Returns 90 minus the input, wrapped into [0, 360). C# % keeps the dividend's sign, so
        /// negatives are shifted up: Deg(180) gives -90 then 270, Deg(0) gives 90, Deg(-30) gives
        /// 120.
        /// </summary>
        public static float Deg(double designDeg)
        {
            double normalized = (90.0 - designDeg) % 360.0;
            if (normalized < 0.0)
                normalized += 360.0;
            // Rounding to float can turn a value just under 360 into 360f, which is mapped to 0 to
            // keep the range half-open.
            float value = (float)normalized;
            return value >= 360f ? 0f : value;
        }
        /// <summary>
        /// Atan2 gives the angle counter-clockwise from the east axis; after Deg, due north (0, 1)
        /// yields 0 and due east (1, 0) yields 90.
        /// </summary>
        public static float DirectionDeg(double east, double north)
            => Deg(System.Math.Atan2(north, east) * 180.0 / System.Math.PI);
    }
}
