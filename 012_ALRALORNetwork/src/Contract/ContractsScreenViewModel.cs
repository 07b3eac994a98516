/*
 * Turns a server contract snapshot into what the contracts screen shows: a loading state, the
 * active-contract text, which of deliver, abandon and close are enabled, and one row per offered
 * card. Build is the entry point. It fills the active text through BuildActiveText and the rows
 * through BuildCardRows, which calls BuildRow for each card; BuildRow then uses
 * ResolveAcceptanceBlock and IsOfferExpired to decide whether a card can be accepted.
 * SortAndFilter is a separate pass over rows that have already been built. No state is shared
 * except the empty NoRows array.
 */
#nullable enable

using System;
using System.Collections.Generic;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.PowerThermal.Flight;
using ALRALOR.Shared.Proto;

namespace ALRALOR.Network.Contract
{
    /// <summary>
    /// Contracts-screen input built from the server contract snapshot.
    /// </summary>
    public readonly struct ContractsScreenInput
    {
        /// <summary>
        /// Optional arguments left out mean unknown cargo limits, an Accepted lifecycle, and no
        /// snapshot clock, which turns off offer-expiry checks.
        /// </summary>
        public ContractsScreenInput(
            bool hasSnapshot,
            bool hasActiveContract,
            uint activeContractId,
            string activeLevel,
            string activeCargoTypeId,
            float activeScuTotal,
            string activeOriginName,
            string activeDestinationName,
            StationAddress activeDestination,
            long activeReward,
            double activeDeadlineGameTimeS,
            double activeAcceptedAtGameTimeS,
            bool activeIsFtueStarter,
            StationAddress currentAddress,
            IReadOnlyList<ContractCardInput> cards,
            float? cargoAvailableScu = null,
            float? cargoCapacityScu = null,
            ContractLifecycleStateProto activeLifecycleState = ContractLifecycleStateProto.ContractLifecycleStateAccepted,
            double? serverSnapshotTimeMs = null)
        {
            HasSnapshot = hasSnapshot;
            HasActiveContract = hasActiveContract;
            ActiveContractId = activeContractId;
            ActiveLevel = activeLevel;
            ActiveCargoTypeId = activeCargoTypeId;
            ActiveScuTotal = activeScuTotal;
            ActiveOriginName = activeOriginName;
            ActiveDestinationName = activeDestinationName;
            ActiveDestination = activeDestination;
            ActiveReward = activeReward;
            ActiveDeadlineGameTimeS = activeDeadlineGameTimeS;
            ActiveAcceptedAtGameTimeS = activeAcceptedAtGameTimeS;
            ActiveIsFtueStarter = activeIsFtueStarter;
            CurrentAddress = currentAddress;
            Cards = cards;
            CargoAvailableScu = cargoAvailableScu;
            CargoCapacityScu = cargoCapacityScu;
            ActiveLifecycleState = activeLifecycleState;
            ServerSnapshotTimeMs = serverSnapshotTimeMs;
        }

        /// <summary>
        /// When false, Build returns the loading view and ignores every other field.
        /// </summary>
        public readonly bool HasSnapshot;
        public readonly bool HasActiveContract;
        public readonly uint ActiveContractId;
        public readonly string ActiveLevel;
        public readonly string ActiveCargoTypeId;
        public readonly float ActiveScuTotal;
        public readonly string ActiveOriginName;
        public readonly string ActiveDestinationName;
        public readonly StationAddress ActiveDestination;
        public readonly long ActiveReward;
        /// <summary>
        /// Build subtracts this from ActiveDeadlineGameTimeS to get the time-limit text shown for
        /// an accepted contract.
        /// </summary>
        public readonly double ActiveDeadlineGameTimeS;
        public readonly double ActiveAcceptedAtGameTimeS;
        public readonly bool ActiveIsFtueStarter;
        public readonly StationAddress CurrentAddress;
        /// <summary>
        /// May be null; BuildCardRows treats null and empty alike and returns NoRows.
        /// </summary>
        public readonly IReadOnlyList<ContractCardInput> Cards;
        /// <summary>
        /// Free space, checked against each card's SCU to find the CargoOccupied block; null skips
        /// that check.
        /// </summary>
        public readonly float? CargoAvailableScu;
        /// <summary>
        /// Total capacity, which decides FitsCargoBay; null counts every card as fitting.
        /// </summary>
        public readonly float? CargoCapacityScu;
        public readonly ContractLifecycleStateProto ActiveLifecycleState;
        /// <summary>
        /// Milliseconds, while deadlines are in seconds; IsOfferExpired multiplies this by 0.001
        /// before comparing.
        /// </summary>
        public readonly double? ServerSnapshotTimeMs;
    }

    /// <summary>
    /// One offered contract. Build also wraps the active contract in this struct so that it can
    /// reuse BuildRow.
    /// </summary>
    public readonly struct ContractCardInput
    {
        public ContractCardInput(
            uint contractId,
            string level,
            string cargoTypeId,
            float scuTotal,
            string originName,
            string destinationName,
            long reward,
            bool isClassLocked,
            string authorName,
            double deadlineGameTimeS = 0d)
        {
            ContractId = contractId;
            Level = level;
            CargoTypeId = cargoTypeId;
            ScuTotal = scuTotal;
            OriginName = originName;
            DestinationName = destinationName;
            Reward = reward;
            IsClassLocked = isClassLocked;
            AuthorName = authorName;
            DeadlineGameTimeS = deadlineGameTimeS;
        }

        public readonly uint ContractId;
        public readonly string Level;
        public readonly string CargoTypeId;
        public readonly float ScuTotal;
        public readonly string OriginName;
        public readonly string DestinationName;
        public readonly long Reward;
        public readonly bool IsClassLocked;
        public readonly string AuthorName;
        /// <summary>Offer expiry (game-time seconds); 0 = no expiry.</summary>
        public readonly double DeadlineGameTimeS;
    }

    /// <summary>
    /// The finished screen state, with every label already formatted and every button flag already
    /// resolved.
    /// </summary>
    public readonly struct ContractsScreenView
    {
        public ContractsScreenView(
            bool loading,
            bool hasActiveContract,
            string activeContractText,
            bool canDeliver,
            bool canAbandon,
            bool isPoolEmpty,
            string emptyPoolText,
            IReadOnlyList<ContractCardRow> cards,
            ContractCardRow? activeCard = null,
            bool canClose = false)
        {
            Loading = loading;
            HasActiveContract = hasActiveContract;
            ActiveContractText = activeContractText;
            CanDeliver = canDeliver;
            CanAbandon = canAbandon;
            CanClose = canClose;
            IsPoolEmpty = isPoolEmpty;
            EmptyPoolText = emptyPoolText;
            Cards = cards;
            ActiveCard = activeCard;
        }

        public readonly bool Loading;
        public readonly bool HasActiveContract;
        public readonly string ActiveContractText;
        public readonly bool CanDeliver;
        public readonly bool CanAbandon;
        public readonly bool CanClose;
        /// <summary>
        /// Counts only the pool rows; the active card is not included.
        /// </summary>
        public readonly bool IsPoolEmpty;
        public readonly string EmptyPoolText;
        public readonly IReadOnlyList<ContractCardRow> Cards;
        /// <summary>
        /// Null whenever there is no active contract.
        /// </summary>
        public readonly ContractCardRow? ActiveCard;
    }

    public readonly partial struct ContractCardRow
    {
        public readonly uint ContractId;
        public readonly string HeaderLine;
        public readonly string RouteLine;
        public readonly string TermsLine;
        public readonly string AuthorLine;
        public readonly bool CanAccept;
        public readonly string Level;
        public readonly string CargoTypeId;
        public readonly string CargoText;
        public readonly string CargoDisplayName;
        public readonly string OriginName;
        public readonly string DestinationName;
        public readonly long Reward;
        public readonly string PaymentText;
        public readonly double DeadlineGameTimeS;
        /// <summary>
        /// SortAndFilter drops rows with this set to false when onlyFitting is true.
        /// </summary>
        public readonly bool FitsCargoBay;
        public readonly bool IsActive;
        /// <summary>
        /// The first blocking rule that ResolveAcceptanceBlock found, or None.
        /// </summary>
        public readonly ContractAcceptanceBlock AcceptanceBlock;
        public readonly ContractLifecycleStateProto LifecycleState;
        public readonly float RequiredScu;
        public readonly float? CargoAvailableScu;
    }

    /// <summary>
    /// ResolveAcceptanceBlock checks these in a fixed order and returns the first that applies:
    /// ActiveContract, then CargoCapacity, then ClassLocked, then CargoOccupied.
    /// </summary>
    public enum ContractAcceptanceBlock
    {
        None,
        ActiveContract,
        CargoCapacity,
        ClassLocked,
        /// <summary>Free cargo space is smaller than the required SCU.</summary>
        CargoOccupied,
    }

    public static class ContractsScreenViewModel
    {
        /// <summary>
        /// Used both as the active-contract text and as the empty-pool text while no snapshot has
        /// arrived.
        /// </summary>
        public const string LoadingLabel = "Loading…";
        public const string FreeLabel = "No active contract";
        public const string EmptyPoolLabel = "No available contracts";
        public const string TitleLabel = "CONTRACTS";

        /// <summary>
        /// Compares the trip estimate's UsedKg with the fuel on board. For example, UsedKg 120 with
        /// currentKg 100 gives the not-enough text, while 100 against 100 counts as enough; the
        /// refuel suffix appears only in the enough case.
        /// </summary>
        public static string TripReserveText(
            double currentKg,
            F2TripReserve estimate,
            bool destinationRefuel = false)
        {
            return estimate.UsedKg > currentKg
                ? "Fuel: not enough for this run"
                : "Fuel: enough · " + (destinationRefuel
                    ? "refuel at destination"
                    : "no refuel at destination");
        }

        public static ContractsScreenView Build(ContractsScreenInput input)
        {
            // Until the first snapshot arrives, every action is disabled and the pool is reported
            // as empty, with the loading label in its place.
            if (!input.HasSnapshot)
            {
                return new ContractsScreenView(
                    loading: true,
                    hasActiveContract: false,
                    activeContractText: LoadingLabel,
                    canDeliver: false,
                    canAbandon: false,
                    isPoolEmpty: true,
                    emptyPoolText: LoadingLabel,
                    cards: NoRows,
                    activeCard: null,
                    canClose: false);
            }

            string activeText = input.HasActiveContract
                ? BuildActiveText(input)
                : FreeLabel;
            // Deliver is enabled only once the server marks the active contract Delivered.
            bool canDeliver = input.HasActiveContract
                && input.ActiveLifecycleState == ContractLifecycleStateProto.ContractLifecycleStateDelivered;
            // Abandon needs the Accepted state and is never offered for the FTUE starter contract.
            bool canAbandon = input.HasActiveContract
                && !input.ActiveIsFtueStarter
                && input.ActiveLifecycleState == ContractLifecycleStateProto.ContractLifecycleStateAccepted;
            // Close is offered only for a Failed contract.
            bool canClose = input.HasActiveContract
                && input.ActiveLifecycleState == ContractLifecycleStateProto.ContractLifecycleStateFailed;
            IReadOnlyList<ContractCardRow> rows = BuildCardRows(input);
            bool isEmpty = rows.Count == 0;

            // The active card passes hasActiveContract true, so its block is ActiveContract and
            // CanAccept is false; with null cargo and no clock it always fits and never expires.
            return new ContractsScreenView(
                loading: false,
                hasActiveContract: input.HasActiveContract,
                activeContractText: activeText,
                canDeliver: canDeliver,
                canAbandon: canAbandon,
                canClose: canClose,
                isPoolEmpty: isEmpty,
                emptyPoolText: EmptyPoolLabel,
                cards: rows,
                activeCard: input.HasActiveContract
                    ? BuildRow(new ContractCardInput(
                        input.ActiveContractId,
                        input.ActiveLevel,
                        input.ActiveCargoTypeId,
                        input.ActiveScuTotal,
                        input.ActiveOriginName,
                        input.ActiveDestinationName,
                        input.ActiveReward,
                        isClassLocked: false,
                        authorName: string.Empty,
                        deadlineGameTimeS: input.ActiveDeadlineGameTimeS),
                        hasActiveContract: true,
                        cargoAvailableScu: null,
                        cargoCapacityScu: null,
                        isActive: true,
                        lifecycleState: input.ActiveLifecycleState)
                    : (ContractCardRow?)null);
        }

        private static string BuildActiveText(ContractsScreenInput input)
        {
            // An empty level is shown as a dash, so the header always reads "[x] ...".
            string level = string.IsNullOrEmpty(input.ActiveLevel) ? "—" : input.ActiveLevel;
            string cargoName = ResourceDisplayCatalog.GetName(input.ActiveCargoTypeId);
            string head = "[" + level + "] " + cargoName
                          + " · " + ContractFormat.Scu(input.ActiveScuTotal);
            string route = ContractFormat.Route(
                input.ActiveOriginName,
                input.ActiveDestinationName);
            string terms = ContractFormat.Credits(input.ActiveReward);
            // The time limit is added only while the contract is Accepted and has a deadline. For
            // example, a deadline of 1800 with an accepted-at time of 600 gives 1200 seconds for
            // ContractFormat.Duration to format.
            if (input.ActiveLifecycleState == ContractLifecycleStateProto.ContractLifecycleStateAccepted
                && !ContractFormat.IsDeadlineAbsent(input.ActiveDeadlineGameTimeS))
            {
                terms += " · " + ContractFormat.Duration(
                    input.ActiveDeadlineGameTimeS - input.ActiveAcceptedAtGameTimeS);
            }

            // Header, route and terms become three lines of one label.
            return head + "\n" + route + "\n" + terms;
        }

        private static IReadOnlyList<ContractCardRow> BuildCardRows(ContractsScreenInput input)
        {
            IReadOnlyList<ContractCardInput>? cards = input.Cards;
            if (cards is null || cards.Count == 0)
            {
                return NoRows;
            }

            // Rows keep the order of the snapshot cards; sorting happens only in SortAndFilter.
            var rows = new List<ContractCardRow>(cards.Count);
            foreach (ContractCardInput card in cards)
            {
                // Every card is judged against the same snapshot-wide active flag, cargo figures
                // and clock.
                rows.Add(BuildRow(
                    card,
                    input.HasActiveContract,
                    input.CargoAvailableScu,
                    input.CargoCapacityScu,
                    serverSnapshotTimeMs: input.ServerSnapshotTimeMs));
            }

            return rows;
        }

        private static ContractCardRow BuildRow(
            ContractCardInput card,
            bool hasActiveContract,
            float? cargoAvailableScu,
            float? cargoCapacityScu,
            bool isActive = false,
            ContractLifecycleStateProto lifecycleState =
                ContractLifecycleStateProto.ContractLifecycleStateAccepted,
            double? serverSnapshotTimeMs = null)
        {
            string level = string.IsNullOrEmpty(card.Level) ? "—" : card.Level;
            string cargoName = ResourceDisplayCatalog.GetName(card.CargoTypeId);
            string head = "[" + level + "] " + cargoName
                          + " · " + ContractFormat.Scu(card.ScuTotal);
            string route = ContractFormat.Route(card.OriginName, card.DestinationName);
            string terms = ContractFormat.Credits(card.Reward);
            // Author lines always carry the prefix, with a dash standing in when the name is
            // empty.
            string author = "Client: " + ContractFormat.NameOrDash(card.AuthorName);
            // Only total capacity decides fit. For example, capacity 48 with a 64 SCU card gives
            // false, which becomes the CargoCapacity block.
            bool fits = !cargoCapacityScu.HasValue
                        || card.ScuTotal <= cargoCapacityScu.Value;
            ContractAcceptanceBlock acceptanceBlock = ResolveAcceptanceBlock(
                hasActiveContract,
                fits,
                card.IsClassLocked,
                cargoAvailableScu,
                card.ScuTotal);

            // Expiry is checked apart from the block, so an expired offer can have AcceptanceBlock
            // None and still have CanAccept false.
            bool canAccept = acceptanceBlock == ContractAcceptanceBlock.None
                             && !IsOfferExpired(
                                 card.DeadlineGameTimeS,
                                 serverSnapshotTimeMs);

            return new ContractCardRow(
                card.ContractId,
                head,
                route,
                terms,
                author,
                canAccept,
                card,
                fits,
                isActive,
                acceptanceBlock,
                lifecycleState,
                cargoAvailableScu);
        }

        /// <summary>
        /// An offer without a deadline or without a snapshot clock is never
        /// considered expired.
        /// </summary>
        public static bool IsOfferExpired(
            double deadlineGameTimeS,
            double? serverSnapshotTimeMs)
        {
            // Converts the clock to seconds and treats a deadline that has been reached as
            // expired. For example, deadline 3600 against 3,600,000 ms gives 3600 s, so the offer
            // is expired; a deadline of 0 or below never expires.
            return deadlineGameTimeS > 0d
                   && serverSnapshotTimeMs.HasValue
                   && deadlineGameTimeS <= serverSnapshotTimeMs.Value * 0.001;
        }

        private static ContractAcceptanceBlock ResolveAcceptanceBlock(
            bool hasActiveContract,
            bool fits,
            bool isClassLocked,
            float? cargoAvailableScu,
            float requiredScu)
        {
            // An active contract blocks every offer before any cargo or class check runs.
            if (hasActiveContract)
            {
                return ContractAcceptanceBlock.ActiveContract;
            }

            if (!fits)
            {
                return ContractAcceptanceBlock.CargoCapacity;
            }

            if (isClassLocked)
            {
                return ContractAcceptanceBlock.ClassLocked;
            }

            // Reached only after the card fits total capacity. For example, 10 SCU free against 16
            // required gives CargoOccupied.
            if (cargoAvailableScu.HasValue
                && requiredScu > cargoAvailableScu.Value)
            {
                return ContractAcceptanceBlock.CargoOccupied;
            }

            return ContractAcceptanceBlock.None;
        }

        /// <summary>
        /// Returns a new list and leaves the input untouched. Deadline sorts earliest first,
        /// Distance sorts nearest first with unknown distances last, and any other key sorts by
        /// highest reward first. Ties fall back to ascending ContractId, so the order is the same
        /// on every call even though List.Sort is not stable.
        /// </summary>
        public static IReadOnlyList<ContractCardRow> SortAndFilter(
            IReadOnlyList<ContractCardRow> cards,
            bool onlyFitting,
            ContractSortKey sort,
            Func<uint, float?>? distance = null)
        {
            var result = new List<ContractCardRow>(cards.Count);
            foreach (ContractCardRow card in cards)
            {
                if (!onlyFitting || card.FitsCargoBay)
                {
                    result.Add(card);
                }
            }

            result.Sort((left, right) =>
            {
                int comparison = sort == ContractSortKey.Deadline
                    ? left.DeadlineGameTimeS.CompareTo(right.DeadlineGameTimeS)
                    : sort == ContractSortKey.Distance
                        ? CompareDistance(distance?.Invoke(left.ContractId),
                            distance?.Invoke(right.ContractId))
                        : right.Reward.CompareTo(left.Reward);
                // With no distance delegate, every distance is null and compares equal, so
                // Distance sorting falls back to ContractId order alone.
                return comparison == 0
                    ? left.ContractId.CompareTo(right.ContractId)
                    : comparison;
            });
            return result;
        }

        /// <summary>
        /// Two known distances compare by value; a known distance comes before an unknown one, and
        /// two unknown distances are equal.
        /// </summary>
        private static int CompareDistance(float? left, float? right)
        {
            if (left.HasValue && right.HasValue)
            {
                return left.Value.CompareTo(right.Value);
            }
            return left.HasValue ? -1 : right.HasValue ? 1 : 0;
        }

        /// <summary>
        /// One shared empty array, returned by every no-snapshot or no-card path.
        /// </summary>
        private static readonly IReadOnlyList<ContractCardRow> NoRows
            = new ContractCardRow[0];
    }

    /// <summary>
    /// Payment is also what any value other than Deadline or Distance sorts by.
    /// </summary>
    public enum ContractSortKey { Payment, Deadline, Distance }
}
