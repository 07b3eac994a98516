/*
 * Computes a station service quote (fuel, charge or repair) from one input bundle and returns
 * either an accepted quote with a SHA-256 digest or a refusal with a reason code. Build checks the
 * required inputs and copies the identity fields into a base quote through Refused. It then
 * dispatches on Kind. Fuel and Charge work out how many whole units fit and pass them to Single.
 * Single either buys them all, buys the largest affordable part, or refuses with the full price.
 * Repair prices each damaged item and refuses outright if the total exceeds the free credits.
 * Accept sums the lines and hashes CanonicalString.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.PowerThermal;
using ALRALOR.Shared.PowerThermal.Flight;

namespace ALRALOR.Shared.Personal
{
    using Math = System.Math;
    // Предложение услуги станции: quote — чистая функция от каталога станции,
    // профиля полёта, checkpoint'а корабля и свободных кредитов; пересчёт
    // даёт тот же digest бит в бит. Если денег не хватает, каталог может
    // разрешить докупку части, иначе — отказ с полной ценой.
    public sealed class F2ServiceQuoteInput
    {
        /// <summary>
        /// Catalog, Profile and Checkpoint are required by Build and throw ArgumentException when
        /// missing. A null Station is not an exception and yields a "no_service" refusal.
        /// </summary>
        public F2StationServiceCatalog Catalog { get; set; }

        public F2StationServiceEntry Station { get; set; }

        public F2FlightProfile Profile { get; set; }

        public F2ShipServiceClass ShipClass { get; set; }

        public F2ShipCheckpointV1 Checkpoint { get; set; }

        /// <summary>
        /// Health and MaxHealth price only the hull repair line. A MaxHealth of zero or less means
        /// the hull is never quoted.
        /// </summary>
        public float Health { get; set; }

        public float MaxHealth { get; set; }

        /// <summary>
        /// The credit limit that decides full purchase, partial purchase or insufficient_funds. It
        /// is copied onto every quote, refusals included.
        /// </summary>
        public long FreeCredits { get; set; }

        public ulong OperationNumber { get; set; }

        public F2ServiceKind Kind { get; set; }

        public int SectorId { get; set; }

        public int StationId { get; set; }

        public string ShipInstanceId { get; set; }

        public ulong ControlVersion { get; set; }

        /// <summary>
        /// Module ids and "hull" to repair. An empty list, or a null one, repairs every damaged
        /// item. Any unknown or null id refuses the whole quote.
        /// </summary>
        public IReadOnlyList<string> RepairItems { get; set; } = Array.Empty<string>();
    }

    public sealed class F2ServiceQuoteLine
    {
        // id ресурса | "charge" | "hull" | id модуля.
        public string ItemId { get; set; }

        // "kg" | "MJ".
        public string Unit { get; set; }

        /// <summary>
        /// Whole kg or MJ. For repair lines it is the basis mass rounded up, not the share actually
        /// repaired.
        /// </summary>
        public ulong Units { get; set; }

        // Состояние позиции до/после услуги.
        public double Before { get; set; }

        public double After { get; set; }

        /// <summary>
        /// The price after the catalog's rounding rule. TotalCredits is the checked sum of these.
        /// </summary>
        public long Credits { get; set; }
    }

    public sealed class F2ServiceQuote
    {
        public const string HullItem = "hull";

        public const string DigestPrefix = "f2-service-quote/1";
        private const double JoulesPerMegajoule = 1e6;

        /// <summary>
        /// True only after Accept. Every refusal path goes through Refuse, which sets it false.
        /// </summary>
        public bool Ok { get; private set; }

        public string Reason { get; private set; } = string.Empty;

        public ulong OperationNumber { get; private set; }

        public string CatalogRevision { get; private set; }

        public int SectorId { get; private set; }

        public int StationId { get; private set; }

        public string ShipInstanceId { get; private set; }

        public ulong ControlVersion { get; private set; }

        public F2ServiceKind Kind { get; private set; }

        /// <summary>
        /// Also filled on insufficient_funds refusals, so the caller can show the price that was
        /// not affordable.
        /// </summary>
        public IReadOnlyList<F2ServiceQuoteLine> Lines { get; private set; } = Array.Empty<F2ServiceQuoteLine>();

        public long TotalCredits { get; private set; }

        public long FreeCredits { get; private set; }

        // Куплена лишь часть запроса — докупка на оставшиеся кредиты.
        public bool Partial { get; private set; }

        /// <summary>
        /// Empty on every refusal. It is set only by Accept, from CanonicalString.
        /// </summary>
        public string Digest { get; private set; } = string.Empty;

        /// <summary>
        /// Instances come only from Build and Refused.
        /// </summary>
        private F2ServiceQuote()
        {
        }

        public static F2ServiceQuote Build(F2ServiceQuoteInput input)
        {
            if (input == null)
            {
                throw new ArgumentNullException(nameof(input));
            }

            if (input.Catalog == null
                || input.Profile == null
                || input.Checkpoint == null
                || string.IsNullOrEmpty(input.ShipInstanceId))
            {
                throw new ArgumentException("quote требует каталог, профиль полёта, checkpoint и экземпляр", nameof(input));
            }

            // Starts as a refusal carrying the input's identity fields. The kind-specific methods
            // then either Refuse or Accept on this same instance.
            F2ServiceQuote quote = Refused(input.Kind, string.Empty, input);
            if (input.Station == null || !input.Station.OffersAnything)
            {
                return quote.Refuse("no_service");
            }

            switch (input.Kind)
            {
                case F2ServiceKind.Fuel:
                    return quote.Fuel(input);
                case F2ServiceKind.Charge:
                    return quote.Charge(input);
                case F2ServiceKind.Repair:
                    return quote.Repair(input);
                default:
                    // An enum value outside the three kinds is a programming error, not a refusal.
                    throw new ArgumentOutOfRangeException(nameof(input), "вид услуги вне перечисления");
            }
        }

        // Отказ выбором предложения: цена не задана, вычислять нечего.
        public static F2ServiceQuote Refused(F2ServiceKind kind, string reason, F2ServiceQuoteInput input = null)
        {
            // A public entry point for refusals decided before any pricing. With a null input,
            // only Kind and Reason are set.
            F2ServiceQuote quote = new F2ServiceQuote
            {
                Kind = kind,
                Reason = reason ?? string.Empty,
            };
            if (input != null)
            {
                quote.OperationNumber = input.OperationNumber;
                // The null-conditional is there because Refused can be called with an input that
                // has no catalog.
                quote.CatalogRevision = input.Catalog?.CatalogRevision;
                quote.SectorId = input.SectorId;
                quote.StationId = input.StationId;
                quote.ShipInstanceId = input.ShipInstanceId;
                quote.ControlVersion = input.ControlVersion;
                quote.FreeCredits = input.FreeCredits;
            }

            return quote;
        }

        /// <summary>
        /// Leaves Lines and TotalCredits as they are, so callers that set them before refusing keep
        /// that price on the quote.
        /// </summary>
        private F2ServiceQuote Refuse(string reason)
        {
            Ok = false;
            Reason = reason;
            Digest = string.Empty;
            return this;
        }

        /// <summary>
        /// The checked sum throws OverflowException instead of wrapping on huge line prices.
        /// </summary>
        private F2ServiceQuote Accept(List<F2ServiceQuoteLine> lines, bool partial)
        {
            Lines = lines;
            TotalCredits = 0;
            foreach (F2ServiceQuoteLine line in lines)
            {
                TotalCredits = checked(TotalCredits + line.Credits);
            }

            Partial = partial;
            Ok = true;
            Reason = string.Empty;
            Digest = ComputeDigest();
            return this;
        }

        // Дозаправка первого ресурса профиля до ёмкости бака.
        private F2ServiceQuote Fuel(F2ServiceQuoteInput input)
        {
            GovernorProfileV03 profile = input.Profile.GovernorUnsafe;
            // Only the first resource of the profile is refuelled.
            GovernorProfileResourcesV03 resource = profile.resources[0];
            if (!input.Station.OffersFuel(resource.species))
            {
                return Refuse("incompatible_fuel");
            }

            F2ServiceTariff tariff = input.Catalog.FuelTariff(resource.species)
                ?? throw new InvalidOperationException("каталог не содержит тариф вида " + resource.species);
            // Single throws if the checkpoint does not have exactly one mass entry with this
            // resource id.
            double mass = input.Checkpoint.Governor.resourceMassKg.Single(x => x.id == resource.id).massKg;

            // Свободный объём бака, округлённый вниз до целых кг.
            long freeUnits = (long)Math.Floor(Math.Max(0.0, resource.capacityKg.value - mass));
            // Example: capacity 120.0 kg and mass 37.6 give a floor of 82.4, so 82 units, with
            // After = 37.6 + 82·1.0 = 119.6.
            return Single(input, tariff, freeUnits, resource.id, "kg", mass, 1.0);
        }

        // Дозаряд электрохранилища до ёмкости, целыми мегаджоулями.
        private F2ServiceQuote Charge(F2ServiceQuoteInput input)
        {
            if (!input.Station.ChargeElectric)
            {
                return Refuse("no_charge_service");
            }

            double capacity = input.Profile.GovernorUnsafe.electrical.storage.capacityJ.value;
            double charge = input.Checkpoint.Governor.electricalChargeJ;
            // Example: capacity 5e7 J and charge 1.25e7 J give 3.75e7 / 1e6 = 37.5, so 37 MJ, with
            // After = 1.25e7 + 37·1e6 = 4.95e7 J.
            long freeUnits = (long)Math.Floor(Math.Max(0.0, capacity - charge) / JoulesPerMegajoule);
            return Single(input, input.Catalog.ChargeTariff, freeUnits, "charge", "MJ", charge, JoulesPerMegajoule);
        }

        // Услуга с одной позицией: покупка целиком; иначе, если каталог
        // разрешает, докупка наибольшего числа единиц на свободные кредиты;
        // иначе отказ с полной ценой.
        private F2ServiceQuote Single(F2ServiceQuoteInput input, F2ServiceTariff tariff, long freeUnits, string item, string unit, double before, double perUnitValue)
        {
            // A full tank or store, or a negative free amount clamped to 0 by the callers, is not
            // a purchase.
            if (freeUnits <= 0)
            {
                return Refuse("nothing_to_do");
            }

            long units = freeUnits;
            long cost = Round(input.Catalog, tariff.Price(units));
            // Kept for RefuseFullCost, so a refusal shows the price of the whole request, not of a
            // partial one.
            long fullPrice = cost;
            bool partial = false;
            if (cost > input.FreeCredits)
            {
                // With partial purchase disabled, or no positive credits, there is nothing to
                // scale down.
                if (input.Catalog.Partial == F2PartialPurchase.FullOnly || input.FreeCredits <= 0)
                {
                    return RefuseFullCost();
                }

                // First estimate from the tariff ratio, using integer division. For example, 300
                // credits at 7 credits per 1 unit gives 42 units. It is capped at the free volume.
                units = Math.Min(freeUnits, checked(input.FreeCredits * tariff.PerUnits) / tariff.Credits);
                // The estimate ignores how Price and catalog rounding actually behave, so it steps
                // down until the rounded real price fits the credits.
                while (units > 0 && Round(input.Catalog, tariff.Price(units)) > input.FreeCredits)
                {
                    units--;
                }

                if (units <= 0)
                {
                    return RefuseFullCost();
                }

                cost = Round(input.Catalog, tariff.Price(units));
                partial = true;
            }

            F2ServiceQuoteLine line = new F2ServiceQuoteLine
            {
                ItemId = item,
                Unit = unit,
                Units = (ulong)units,
                Before = before,
                After = before + (units * perUnitValue),
                Credits = cost,
            };

            // A local function, so it sees freeUnits, fullPrice, item, unit and before. The
            // refusal line describes the full request.
            F2ServiceQuote RefuseFullCost()
            {
                Lines = new List<F2ServiceQuoteLine>
                {
                    new F2ServiceQuoteLine
                    {
                        ItemId = item,
                        Unit = unit,
                        Units = (ulong)freeUnits,
                        Before = before,
                        After = before + (freeUnits * perUnitValue),
                        Credits = fullPrice,
                    },
                };
                TotalCredits = fullPrice;
                return Refuse("insufficient_funds");
            }

            return Accept(new List<F2ServiceQuoteLine> { line }, partial);
        }

        // Ремонт модулей и корпуса по базе ремонта профиля; пустой список
        // позиций означает ремонт всего повреждённого. При нехватке
        // кредитов — полный отказ.
        private F2ServiceQuote Repair(F2ServiceQuoteInput input)
        {
            if (input.Station.RepairTier == null)
            {
                return Refuse("no_service");
            }

            if (input.ShipClass == null || !input.Station.RepairTier.Accepts(input.ShipClass))
            {
                return Refuse("repair_tier_too_low");
            }

            // The repair basis is looked up by the profile's id and revision. A missing basis is
            // reported as "no_service".
            F2RepairBasis basis = input.Catalog.RepairBasis(input.Profile.ProfileId, input.Profile.Revision);
            if (basis == null)
            {
                return Refuse("no_service");
            }

            IReadOnlyList<string> wanted = input.RepairItems ?? Array.Empty<string>();
            // Only module ids present in the checkpoint plus "hull" are valid repair items,
            // compared ordinally.
            HashSet<string> known = new HashSet<string>(
                input.Checkpoint.Durability.Modules.Select(m => m.ModuleId),
                StringComparer.Ordinal)
            {
                HullItem,
            };
            if (wanted.Any(item => item == null || !known.Contains(item)))
            {
                return Refuse("invalid_item");
            }

            bool Wanted(string item)
            {
                return wanted.Count == 0 || wanted.Contains(item, StringComparer.Ordinal);
            }

            List<F2ServiceQuoteLine> lines = new List<F2ServiceQuoteLine>();
            foreach (F2ModuleWearStateV1 module in input.Checkpoint.Durability.Modules)
            {
                // Written as !(R < 1) so a module at or above 1 is skipped, and so is an R of NaN.
                if (!(module.R < 1) || !Wanted(module.ModuleId))
                {
                    continue;
                }

                double? massKg = basis.ModuleMassKg(module.ModuleId);

                // Модуля нет в базе ремонта — пропускается.
                if (massKg == null)
                {
                    continue;
                }

                // The fraction of the module mass that is billed, which depends on its wear value
                // R.
                double share = Share(module.R);
                lines.Add(new F2ServiceQuoteLine
                {
                    ItemId = module.ModuleId,
                    Unit = "kg",
                    Units = (ulong)Math.Ceiling(massKg.Value),
                    Before = module.R,
                    After = 1.0,
                    Credits = Round(input.Catalog, RepairPrice(input.Catalog.RepairTariff, share, massKg.Value)),
                });
            }

            if (input.MaxHealth > 0
                && input.Health < input.MaxHealth
                && Wanted(HullItem))
            {
                // The hull ratio is floored at 0. Before and After on this line hold raw health
                // values, not the ratio.
                double hullRatio = Math.Max(0.0f, input.Health / input.MaxHealth);
                double share = Share(hullRatio);
                double hullMass = basis.HullMassKg;
                lines.Add(new F2ServiceQuoteLine
                {
                    ItemId = HullItem,
                    Unit = "kg",
                    Units = (ulong)Math.Ceiling(hullMass),
                    Before = input.Health,
                    After = input.MaxHealth,
                    Credits = Round(input.Catalog, RepairPrice(input.Catalog.RepairTariff, share, hullMass)),
                });
            }

            if (lines.Count == 0)
            {
                return Refuse("nothing_to_do");
            }

            long total = 0;
            foreach (F2ServiceQuoteLine line in lines)
            {
                total = checked(total + line.Credits);
            }

            // Repair has no partial mode: the priced lines are kept on the quote and the whole
            // request is refused.
            if (total > input.FreeCredits)
            {
                Lines = lines;
                TotalCredits = total;
                return Refuse("insufficient_funds");
            }

            return Accept(lines, false);
        }

        // Доля массы к ремонту: при r >= 0 — 0.5·(1 − r), иначе
        // 0.5·(1 + |r|), но не выше 0.8.
        public static double Share(double r)
        {
            // Example: r = 0.6 gives 0.5·0.4 = 0.2, and r = 1 gives 0.
            if (r >= 0)
            {
                return 0.5 * (1.0 - r);
            }

            // Example: r = -0.4 gives 0.7, while r = -1 gives 1.0, capped to 0.8.
            return Math.Min(0.5 * (1.0 + Math.Abs(r)), 0.8);
        }

        public static long RepairPrice(F2ServiceTariff tariff, double share, double massKg)
        {
            // Computed in decimal, then rounded up. Example: share 0.2, mass 150 kg, 3 credits per
            // 1 unit gives 90. A share of 0.2001 gives 90.045, which becomes 91.
            return (long)Math.Ceiling((decimal)share * (decimal)massKg * (decimal)tariff.Credits / tariff.PerUnits);
        }

        // Округление вверх до десятков — только при правиле CeilTo10.
        public static long Round(F2StationServiceCatalog catalog, long credits)
        {
            if (catalog.Rounding != F2PriceRounding.CeilTo10)
            {
                return credits;
            }

            // Example: 123 becomes 130, 120 stays 120 and 0 stays 0. Checked arithmetic throws on
            // overflow near long.MaxValue.
            return checked((credits + 9L) / 10L * 10L);
        }

        // Канонический состав для digest и отладки.
        public string CanonicalString()
        {
            StringBuilder builder = new StringBuilder();
            // The order of fields and the '|' separators determine the digest, so any change to
            // them changes every digest.
            builder.Append(DigestPrefix)
                .Append('|').Append(CatalogRevision)
                .Append('|').Append(SectorId)
                .Append('|').Append(StationId)
                .Append('|').Append(ShipInstanceId)
                .Append('|').Append(ControlVersion)
                .Append('|').Append(Kind)
                .Append('|').Append(OperationNumber);
            foreach (F2ServiceQuoteLine line in Lines)
            {
                builder.Append('|').Append(line.ItemId)
                    .Append('|').Append(line.Unit)
                    .Append('|').Append(line.Units)
                    .Append('|').Append(line.Credits);
            }

            // Before — исходными битами double в hex, без округления.
            foreach (F2ServiceQuoteLine line in Lines)
            {
                // Before is written as its IEEE-754 bit pattern in 16 lowercase hex digits, so
                // float formatting cannot change the digest. After is not part of the string.
                builder.Append('|').Append(line.ItemId)
                    .Append('|').Append(BitConverter.DoubleToInt64Bits(line.Before).ToString("x16", CultureInfo.InvariantCulture));
            }

            return builder.ToString();
        }

        private string ComputeDigest()
        {
            // Hashes the UTF-8 bytes of the canonical string.
            return F2ShipProfileCatalog.Sha256(Encoding.UTF8.GetBytes(CanonicalString()));
        }
    }
}
