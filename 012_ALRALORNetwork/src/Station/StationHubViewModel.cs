/*
 * Turns one snapshot of player and station state into the text the docked hub screen shows. Build
 * is a pure function with no state: the caller fills StationHubInput and gets a StationHubView of
 * ready strings. Without a snapshot, every field is a placeholder and the view is flagged as
 * loading. Otherwise it formats credits, cargo totals and name-sorted cargo lines, and the active
 * contract summary. The contracts button label gains a count of 1 only when
 * ContractDeliveryGate.CanDeliverAt accepts the current address for the active destination.
 * Helpers turn NaN, infinite or negative numbers into zero instead of printing them.
 */
namespace ALRALOR.Network.Station
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using ALRALOR.Network.Contract;
    using ALRALOR.Shared.ECS.Components;

    /// The hub's contracts button and the contracts screen share one delivery
    /// gate: a pending delivery is counted only where
    /// ContractDeliveryGate allows it at the current address, so the button never
    /// signals a delivery the contracts screen would not offer there.
    public readonly struct StationHubInput
    {
        public readonly bool HasSnapshot;
        public readonly string StationName;
        public readonly long CreditsBalance;
        public readonly float CargoCapacityScu;
        public readonly float CargoUsedScu;
        /// <summary>
        /// Cargo name to amount in SCU; null or empty produces no cargo lines.
        /// </summary>
        public readonly IReadOnlyDictionary<string, float> CargoContents;
        public readonly bool HasActiveContract;
        public readonly string ActiveDestinationName;
        public readonly long ActiveReward;
        /// <summary>
        /// Game-time seconds; a value of 0 or below means the contract has no deadline and no time
        /// is shown.
        /// </summary>
        public readonly double ActiveDeadlineGameTimeS;
        public readonly double ActiveAcceptedAtGameTimeS;
        /// <summary>
        /// ActiveDestination and CurrentAddress are the pair passed to ContractDeliveryGate to
        /// decide the button count.
        /// </summary>
        public readonly StationAddress ActiveDestination;
        public readonly StationAddress CurrentAddress;

        public StationHubInput(
            bool hasSnapshot,
            string stationName,
            long creditsBalance,
            float cargoCapacityScu,
            float cargoUsedScu,
            IReadOnlyDictionary<string, float> cargoContents,
            bool hasActiveContract,
            string activeDestinationName,
            long activeReward,
            double activeDeadlineGameTimeS,
            double activeAcceptedAtGameTimeS,
            StationAddress activeDestination,
            StationAddress currentAddress)
        {
            this.HasSnapshot = hasSnapshot;
            this.StationName = stationName;
            this.CreditsBalance = creditsBalance;
            this.CargoCapacityScu = cargoCapacityScu;
            this.CargoUsedScu = cargoUsedScu;
            this.CargoContents = cargoContents;
            this.HasActiveContract = hasActiveContract;
            this.ActiveDestinationName = activeDestinationName;
            this.ActiveReward = activeReward;
            this.ActiveDeadlineGameTimeS = activeDeadlineGameTimeS;
            this.ActiveAcceptedAtGameTimeS = activeAcceptedAtGameTimeS;
            this.ActiveDestination = activeDestination;
            this.CurrentAddress = currentAddress;
        }
    }

    public readonly struct StationHubView
    {
        public readonly bool Loading;
        public readonly string StationName;
        /// <summary>
        /// Build fills this with ClockPlaceholder in both the loading and the loaded case.
        /// </summary>
        public readonly string StationClock;
        public readonly string CreditsText;
        public readonly string CargoSummary;
        /// <summary>
        /// Never null when produced by Build: either the shared empty list or a new sorted list.
        /// </summary>
        public readonly IReadOnlyList<string> CargoLines;
        public readonly bool HasActiveContract;
        public readonly string ActiveContractText;
        public readonly string ContractsButtonLabel;

        public StationHubView(
            bool loading,
            string stationName,
            string stationClock,
            string creditsText,
            string cargoSummary,
            IReadOnlyList<string> cargoLines,
            bool hasActiveContract,
            string activeContractText,
            string contractsButtonLabel)
        {
            this.Loading = loading;
            this.StationName = stationName;
            this.StationClock = stationClock;
            this.CreditsText = creditsText;
            this.CargoSummary = cargoSummary;
            this.CargoLines = cargoLines;
            this.HasActiveContract = hasActiveContract;
            this.ActiveContractText = activeContractText;
            this.ContractsButtonLabel = contractsButtonLabel;
        }
    }

    public static class StationHubViewModel
    {
        public const string Dash = "—";
        public const string ClockPlaceholder = "--:--";
        public const string FreeLabel = "Свободен";
        public const string ContractsLabel = "Контракты";

        /// <summary>
        /// Group separator is a no-break space, so 1234567 renders as "1 234 567" without a line
        /// break inside the number; "N0" gives no decimals.
        /// </summary>
        private static readonly NumberFormatInfo CreditsFormat = new NumberFormatInfo
        {
            NumberGroupSeparator = "\u00A0",
            NumberDecimalDigits = 0,
        };

        /// <summary>
        /// One shared empty array is returned for every empty case, so no list is allocated when
        /// there is no cargo.
        /// </summary>
        private static readonly IReadOnlyList<string> NoCargo = new string[] { };

        public static StationHubView Build(StationHubInput input)
        {
            if (!input.HasSnapshot)
            {
                return new StationHubView(
                    loading: true,
                    stationName: Dash,
                    stationClock: ClockPlaceholder,
                    creditsText: Dash,
                    cargoSummary: Dash,
                    cargoLines: NoCargo,
                    hasActiveContract: false,
                    activeContractText: FreeLabel,
                    contractsButtonLabel: ContractsLabel);
            }

            // Null and empty names both show as the dash, matching the loading placeholder.
            var stationName = string.IsNullOrEmpty(input.StationName) ? Dash : input.StationName;
            var creditsText = FormatCredits(input.CreditsBalance) + " кр.";
            var capacity = input.CargoCapacityScu;
            var used = input.CargoUsedScu;

            // Free space is clamped at zero for an overloaded hold (the server holds to
            // cargo_capacity, but the view never shows a negative free value).
            var free = capacity - used;
            // For example, capacity 50 with 62.5 used gives "62.5 / 50 SCU · свободно 0".
            if (free < 0f)
            {
                free = 0f;
            }

            var cargoSummary = FormatScu(used) + " / " + FormatScu(capacity) + " SCU · свободно " + FormatScu(free);
            var cargoLines = BuildCargoLines(input.CargoContents);
            var activeContractText = input.HasActiveContract ? BuildActiveContractText(input) : FreeLabel;

            // The button signals "there is a delivery RIGHT HERE", through the exact
            // gate the contracts screen applies per row: same build expression, so
            // nothing differing from what the screen then draws is ever signaled.
            // Off-station the address match stands.
            var deliveryHere = input.HasActiveContract
                && ContractDeliveryGate.CanDeliverAt(input.CurrentAddress, input.ActiveDestination);
            // Only one active contract is carried in the input, so the count is 0 or 1.
            var pendingCount = deliveryHere ? 1 : 0;
            var contractsButtonLabel = pendingCount > 0
                ? string.Format("{0} ({1})", ContractsLabel, pendingCount)
                : ContractsLabel;

            return new StationHubView(
                loading: false,
                stationName: stationName,
                stationClock: ClockPlaceholder,
                creditsText: creditsText,
                cargoSummary: cargoSummary,
                cargoLines: cargoLines,
                hasActiveContract: input.HasActiveContract,
                activeContractText: activeContractText,
                contractsButtonLabel: contractsButtonLabel);
        }

        // Name-sorted lines; each is a fact about the cargo itself ("<name> · <factual scu>"),
        // so no line can claim a number the data could contradict.
        private static IReadOnlyList<string> BuildCargoLines(IReadOnlyDictionary<string, float> contents)
        {
            if (contents == null || contents.Count == 0)
            {
                return NoCargo;
            }

            var names = new List<string>(contents.Keys);
            // An ordinal sort is culture-independent, so line order does not change with the
            // device locale.
            names.Sort(StringComparer.Ordinal);

            var lines = new List<string>(names.Count);
            foreach (var name in names)
            {
                // For example, {"ore": 12, "ice": 2.5} gives "ice · 2.5 SCU" then "ore · 12 SCU".
                lines.Add(name + " · " + FormatScu(contents[name]) + " SCU");
            }

            return lines;
        }

        private static string BuildActiveContractText(StationHubInput input)
        {
            var destination = string.IsNullOrEmpty(input.ActiveDestinationName) ? Dash : input.ActiveDestinationName;
            var reward = FormatCredits(input.ActiveReward) + " кр.";
            // Without a deadline the text ends after the reward, so no duration part is shown.
            if (input.ActiveDeadlineGameTimeS <= 0d)
            {
                // Reconstructed without a deadline: no countdown claim.
                return "→ " + destination + " · " + reward;
            }

            // Deadline minus acceptance time; for example, 1500 s and 900 s give 600 s, formatted
            // as "10:00".
            var remaining = input.ActiveDeadlineGameTimeS - input.ActiveAcceptedAtGameTimeS;
            return "→ " + destination + " · " + reward + " · " + FormatDuration(remaining);
        }

        private static string FormatCredits(long value)
        {
            // Credits are a long, so very large balances still format without overflow; a negative
            // balance keeps the format's minus sign.
            return value.ToString("N0", CreditsFormat);
        }

        private static string FormatScu(float scu)
        {
            if (float.IsNaN(scu) || float.IsInfinity(scu))
            {
                scu = 0f;
            }

            // Invariant culture keeps the decimal point a dot in every locale; "0.#" drops a
            // trailing zero, so 3.0 gives "3" and 2.5 gives "2.5".
            return scu.ToString("0.#", CultureInfo.InvariantCulture);
        }

        // mm:ss, no colour cues—verifiably factual, never "срочно!".
        private static string FormatDuration(double seconds)
        {
            // A negative, NaN or infinite duration is shown as "0:00" rather than as a bogus time.
            if (seconds < 0d || double.IsNaN(seconds) || double.IsInfinity(seconds))
            {
                seconds = 0d;
            }

            // The cast truncates fractional seconds and minutes are not wrapped into hours: 125.9
            // gives "2:05" and 3725 gives "62:05".
            var total = (int)seconds;
            var minutes = total / 60;
            var rest = total % 60;
            return string.Format("{0}:{1:00}", minutes, rest);
        }
    }
}
