/*
 * Turns a station-shell snapshot (StationShellInput) into the display strings of StationShellView
 * and one StationSectionView per catalog section. Build fills the header, ship and resource
 * fields, then calls BuildSections, which uses SectionData for each row's meta text. Without a
 * snapshot most fields show "--". The fuel, charge and integrity fields depend on the F2 readout
 * state. The remaining helpers handle formatting: station initials for the emblem, the
 * region/sector eyebrow, credits with space-grouped thousands, and SCU amounts with at most one
 * decimal.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ALRALOR.Network.F2;
using ALRALOR.Shared.Proto;
using ALRALOR.Shared.Ships;

namespace ALRALOR.UI.Station
{
    /// <summary>
    /// Raw shell state fed to StationShellViewModel.Build. RegionName and HullId are normalised to
    /// empty, while SectorName and StationName may stay null because Eyebrow and OrPlaceholder
    /// accept null.
    /// </summary>
    public readonly struct StationShellInput
    {
        public readonly bool HasSnapshot;
        public readonly string SectorName;
        public readonly string RegionName;
        public readonly string HullId;
        public readonly string StationName;
        public readonly long CreditsBalance;
        public readonly float CargoUsedScu;
        public readonly float CargoCapacityScu;
        public readonly int ContractOfferCount;
        /// <summary>
        /// Null means the count is unknown, and the Projects row then shows "--" rather than "0
        /// objects".
        /// </summary>
        public readonly int? ProjectObjectCount;
        public readonly StationSectionKey ActiveSection;
        public readonly bool IsOpenSpace;
        public readonly bool HasActiveContract;
        public readonly F2ShipReadoutModel F2;
        public readonly StationServicesProto Services;
        /// <summary>
        /// Read only when F2 is bound to a readout; null then shows "--".
        /// </summary>
        public readonly int? Integrity;

        public StationShellInput(
            bool hasSnapshot,
            string sectorName,
            string stationName,
            long creditsBalance,
            float cargoUsedScu,
            float cargoCapacityScu,
            int contractOfferCount,
            int? projectObjectCount,
            StationSectionKey activeSection,
            string regionName = "",
            string hullId = "",
            bool isOpenSpace = false,
            bool hasActiveContract = false,
            F2ShipReadoutModel f2 = null,
            StationServicesProto services = null,
            int? integrity = null)
        {
            HasSnapshot = hasSnapshot;
            SectorName = sectorName;
            RegionName = regionName ?? string.Empty;
            HullId = hullId ?? string.Empty;
            StationName = stationName;
            CreditsBalance = creditsBalance;
            CargoUsedScu = cargoUsedScu;
            CargoCapacityScu = cargoCapacityScu;
            ContractOfferCount = contractOfferCount;
            ProjectObjectCount = projectObjectCount;
            ActiveSection = activeSection;
            IsOpenSpace = isOpenSpace;
            HasActiveContract = hasActiveContract;
            F2 = f2;
            Services = services;
            Integrity = integrity;
        }
    }

    /// <summary>
    /// One row of the section list; IsSoon and NoService are never both true, as BuildSections
    /// derives them from opposite values of servicesReady.
    /// </summary>
    public readonly struct StationSectionView
    {
        public readonly StationSectionKey Key;
        public readonly string Title;
        public readonly string Meta;
        public readonly bool IsActive;
        public readonly bool IsSoon;

        public StationSectionView(
            StationSectionKey key,
            string title,
            string meta,
            bool isActive,
            bool isSoon,
            bool noService = false)
        {
            Key = key;
            Title = title;
            Meta = meta;
            IsActive = isActive;
            IsSoon = isSoon;
            NoService = noService;
        }

        public readonly bool NoService;
    }

    public readonly struct StationShellView
    {
        public readonly string StationEmblem;
        public readonly string StationEyebrow;
        public readonly string StationName;
        public readonly string StationNote;
        public readonly string ShipName;
        public readonly string ShipNote;
        public readonly string Fuel;
        public readonly string Charge;
        public readonly string Integrity;
        public readonly string Cargo;
        public readonly string Balance;
        public readonly IReadOnlyList<StationSectionView> Sections;

        public StationShellView(
            string stationEmblem,
            string stationEyebrow,
            string stationName,
            string stationNote,
            string shipName,
            string shipNote,
            string fuel,
            string charge,
            string integrity,
            string cargo,
            string balance,
            IReadOnlyList<StationSectionView> sections)
        {
            StationEmblem = stationEmblem;
            StationEyebrow = stationEyebrow;
            StationName = stationName;
            StationNote = stationNote;
            ShipName = shipName;
            ShipNote = shipNote;
            Fuel = fuel;
            Charge = charge;
            Integrity = integrity;
            Cargo = cargo;
            Balance = balance;
            Sections = sections;
        }
    }

    /// <summary>
    /// Stateless formatter; every method is a pure function of its arguments.
    /// </summary>
    public static class StationShellViewModel
    {
        public const string Placeholder = "--";
        public const string CreditsSuffix = " cr";
        public const string ScuSuffix = " SCU";
        public const string FuelPlaceholder = "68%";
        public const string ChargePlaceholder = "71%";
        public const string IntegrityPlaceholder = "92%";
        /// <summary>
        /// A fresh NumberFormatInfo, so apart from these two settings it uses invariant defaults,
        /// not the current culture.
        /// </summary>
        private static readonly NumberFormatInfo CreditsFormat = new NumberFormatInfo
        {
            NumberGroupSeparator = " ",
            NumberDecimalDigits = 0,
        };

        public static StationShellView Build(StationShellInput input)
        {
            bool hasSnapshot = input.HasSnapshot;
            string stationName = hasSnapshot
                ? (input.IsOpenSpace ? "OPEN SPACE" : OrPlaceholder(input.StationName))
                : Placeholder;
            string eyebrow = hasSnapshot
                ? Eyebrow(input.RegionName, input.SectorName)
                : Placeholder;
            // Stays default when there is no snapshot, because TryResolve is then skipped by the
            // &&.
            ShipPresentation ship = default;
            bool hasShip = hasSnapshot && ShipPresentationCatalog.TryResolve(input.HullId, out ship);
            string shipName = hasShip ? ship.ShortName : string.Empty;
            // An unknown or empty HullId leaves both ship strings empty instead of "--", which
            // hides the ship block.
            string shipNote = hasShip ? "Size " + ship.Size + " · " + ship.Class : string.Empty;
            string cargo = hasSnapshot
                ? FormatScu(input.CargoUsedScu) + " / " + FormatScu(input.CargoCapacityScu) + ScuSuffix
                : Placeholder;
            string balance = hasSnapshot
                ? FormatCredits(input.CreditsBalance) + CreditsSuffix
                : Placeholder;
            // A bound readout shows its fraction only in the Snapshot state and "--" in any other
            // bound state; an unbound readout shows "--" once a snapshot exists and the fixed
            // FuelPlaceholder before one.
            string fuel = input.F2 is { State: not F2ReadoutState.Unbound }
                ? (input.F2.State == F2ReadoutState.Snapshot
                    ? F2ShipReadoutModel.Percent(input.F2.FuelFraction)
                    : Placeholder)
                : (hasSnapshot ? Placeholder : FuelPlaceholder);
            string charge = input.F2 is { State: not F2ReadoutState.Unbound }
                ? (input.F2.State == F2ReadoutState.Snapshot
                    ? F2ShipReadoutModel.Percent(input.F2.EnergyFraction)
                    : Placeholder)
                : (hasSnapshot ? Placeholder : ChargePlaceholder);
            // Unlike fuel and charge, integrity ignores the F2 state once bound and shows
            // Input.Integrity whenever it has a value, e.g. 87 gives "87%".
            string integrity = input.F2 is { State: not F2ReadoutState.Unbound }
                ? (input.Integrity.HasValue
                    ? input.Integrity.Value.ToString() + "%"
                    : Placeholder)
                : (hasSnapshot ? Placeholder : IntegrityPlaceholder);

            return new StationShellView(
                input.IsOpenSpace && hasSnapshot ? "◎" : Initials(stationName),
                eyebrow,
                stationName,
                input.IsOpenSpace && hasSnapshot ? "no station in range" : Placeholder,
                shipName,
                shipNote,
                fuel,
                charge,
                integrity,
                cargo,
                balance,
                BuildSections(input));
        }

        public static IReadOnlyList<StationSectionView> BuildSections(StationShellInput input)
        {
            IReadOnlyList<StationSectionDefinition> definitions = StationSectionCatalog.Sections;
            var views = new List<StationSectionView>(definitions.Count);
            foreach (StationSectionDefinition definition in definitions)
            {
                // Only the FuelCharge and Repair rows take their availability from live services,
                // and only while F2 is bound; every other row uses the catalog's static flag.
                bool servicesReady = input.F2 is { State: not F2ReadoutState.Unbound }
                    && (definition.Key == StationSectionKey.FuelCharge
                        || definition.Key == StationSectionKey.Repair);
                bool available = servicesReady
                    ? StationSectionCatalog.Available(
                        definition.Key,
                        input.F2,
                        input.Services,
                        !input.IsOpenSpace)
                    : definition.IsAvailable;
                // An unavailable service row gets the no-service label, not the soon badge; any
                // other unavailable row is marked soon.
                bool soon = !available && !servicesReady;
                bool noService = servicesReady && !available;
                string meta = noService
                    ? "⃠ no service dock"
                    : servicesReady
                        ? "Services"
                        : SectionData(definition.Key, input);
                views.Add(new StationSectionView(
                    definition.Key,
                    input.IsOpenSpace && definition.Key == StationSectionKey.StationStatus
                        ? "FLEET"
                        : definition.Title,
                    meta,
                    available && definition.Key == input.ActiveSection,
                    soon,
                    noService));
            }
            return views;
        }

        private static string SectionData(StationSectionKey key, StationShellInput input)
        {
            switch (key)
            {
                case StationSectionKey.Contracts:
                    // In open space the row shows whether a contract is running ("0" or "1 in
                    // progress"); when docked it shows the offer count, e.g. 3 gives "3 offers".
                    return input.IsOpenSpace
                        ? (input.HasSnapshot
                            ? (input.HasActiveContract ? "1 in progress" : "0 in progress")
                            : Placeholder)
                        : (input.HasSnapshot
                            ? Plural(input.ContractOfferCount, "offer", "offers")
                            : Placeholder);
                case StationSectionKey.Fleet:
                    return input.HasSnapshot ? "Owned ships" : Placeholder;
                case StationSectionKey.Projects:
                    return input.HasSnapshot && input.ProjectObjectCount.HasValue
                        ? Plural(input.ProjectObjectCount.Value, "object", "objects")
                        : Placeholder;
                default:
                    // Any section without its own case, whether available or not, gets "SOON" as
                    // meta.
                    return "SOON";
            }
        }

        private static string Plural(int count, string one, string many)
        {
            // Negative counts are clamped, so -2 gives "0 offers"; only exactly 1 takes the
            // singular.
            if (count < 0)
            {
                count = 0;
            }
            return count.ToString(CultureInfo.InvariantCulture) + " " + (count == 1 ? one : many);
        }

        private static string Eyebrow(string regionName, string sectorName)
        {
            // Whitespace-only names count as missing, so " Rim " and "Kel" give "RIM · KEL", while
            // a blank region with "Kel" gives just "KEL".
            string region = string.IsNullOrWhiteSpace(regionName)
                ? string.Empty
                : regionName.Trim();
            string sector = string.IsNullOrWhiteSpace(sectorName)
                ? string.Empty
                : sectorName.Trim();
            if (region.Length == 0 && sector.Length == 0)
            {
                return Placeholder;
            }
            if (region.Length == 0)
            {
                return sector.ToUpperInvariant();
            }
            if (sector.Length == 0)
            {
                return region.ToUpperInvariant();
            }
            return (region + " · " + sector).ToUpperInvariant();
        }

        internal static string Initials(string stationName)
        {
            // Catches the "--" that Build passes when there is no snapshot, so it is not read as a
            // name.
            if (string.IsNullOrEmpty(stationName) || stationName == Placeholder)
            {
                return Placeholder;
            }

            string[] parts = stationName.Split(
                new[] { ' ' },
                StringSplitOptions.RemoveEmptyEntries);
            var alphanumeric = new List<string>(parts.Length);
            var latin = new List<string>(parts.Length);
            foreach (string part in parts)
            {
                string letters = LettersAndDigits(part);
                if (letters.Length == 0)
                {
                    continue;
                }
                alphanumeric.Add(letters);
                if (ContainsLatinLetter(letters))
                {
                    latin.Add(letters);
                }
            }

            // Words with an ASCII letter win, so "Station Alpha 7" gives "SA" and "Station 7" also
            // gives "SA", because "7" has no Latin letter. A name with no Latin letters at all,
            // such as "Станция 7", falls back to all words and gives "С7".
            List<string> preferred = latin.Count > 0 ? latin : alphanumeric;
            if (preferred.Count == 0)
            {
                return Placeholder;
            }

            string first = preferred[0];
            if (preferred.Count > 1)
            {
                // Two or more words give the first letter of each of the first two, e.g. "Port
                // Arcadia" gives "PA".
                return (first.Substring(0, 1) + preferred[1].Substring(0, 1)).ToUpperInvariant();
            }
            // One word gives its first two characters, e.g. "Nova" gives "NO"; a single character
            // stays as it is.
            return (first.Length >= 2 ? first.Substring(0, 2) : first).ToUpperInvariant();
        }

        private static string LettersAndDigits(string segment)
        {
            // The output can only shrink, so a buffer of the segment's length is enough; "A-7."
            // gives "A7", and a segment of punctuation only gives empty and is skipped by
            // Initials.
            var chars = new char[segment.Length];
            int count = 0;
            foreach (char value in segment)
            {
                if (char.IsLetterOrDigit(value))
                {
                    chars[count++] = value;
                }
            }
            return count == 0 ? string.Empty : new string(chars, 0, count);
        }

        private static bool ContainsLatinLetter(string segment)
        {
            foreach (char value in segment)
            {
                // Only ASCII letters count; accented or Cyrillic letters do not make a word
                // "Latin".
                if ((value >= 'A' && value <= 'Z') || (value >= 'a' && value <= 'z'))
                {
                    return true;
                }
            }
            return false;
        }

        private static string OrPlaceholder(string value)
        {
            return string.IsNullOrEmpty(value) ? Placeholder : value;
        }

        private static string FormatCredits(long value)
        {
            // "N0" with the space separator turns 1234567 into "1 234 567"; negatives keep the
            // default "-" sign.
            return value.ToString("N0", CreditsFormat);
        }

        public static string PayoutDelta(long credits)
        {
            // Zero or a loss gives an empty string rather than a signed amount; 1500 gives "+1 500
            // cr".
            if (credits <= 0)
            {
                return string.Empty;
            }
            return "+" + FormatCredits(credits) + CreditsSuffix;
        }

        private static string FormatScu(float scu)
        {
            // NaN or infinite input becomes 0 instead of printing "NaN" or "∞" in the cargo line.
            if (float.IsNaN(scu) || float.IsInfinity(scu))
            {
                scu = 0f;
            }
            // At most one decimal and no trailing zero, so 12.34 gives "12.3" and 40 gives "40",
            // making the cargo line "12.3 / 40 SCU".
            return scu.ToString("0.#", CultureInfo.InvariantCulture);
        }
    }
}
