/*
 * Builds one display row for a contract card. The caller passes in the formatted lines and the
 * flags already worked out, and the card's own fields are copied from the input, with cargo amount
 * and reward turned into text here.
 */
using ALRALOR.Shared.Config;
using ALRALOR.Shared.Proto;

namespace ALRALOR.Network.Contract
{
    public readonly partial struct ContractCardRow
    {
        /// <summary>
        /// The formatted lines and acceptance verdict of one card; the card's own fields (level,
        /// cargo, names, reward, deadline, required SCU) are copied from its input.
        /// </summary>
        public ContractCardRow(uint contractId, string headerLine, string routeLine, string termsLine,
            string authorLine, bool canAccept, ContractCardInput card, bool fitsCargoBay, bool isActive,
            ContractAcceptanceBlock acceptanceBlock, ContractLifecycleStateProto lifecycleState,
            float? cargoAvailableScu)
        {
            ContractId = contractId;
            HeaderLine = headerLine;
            RouteLine = routeLine;
            TermsLine = termsLine;
            AuthorLine = authorLine;
            CanAccept = canAccept;
            // A null or empty level shows as a dash, so the level column is never blank.
            Level = string.IsNullOrEmpty(card.Level) ? "—" : card.Level;
            CargoTypeId = card.CargoTypeId;
            // ScuTotal is used twice: as formatted text here, and as the raw RequiredScu next to
            // CargoAvailableScu.
            CargoText = ContractFormat.Scu(card.ScuTotal);
            // The display name is looked up by cargo type id, and CargoTypeId keeps the raw id.
            CargoDisplayName = ResourceDisplayCatalog.GetName(card.CargoTypeId);
            OriginName = card.OriginName;
            DestinationName = card.DestinationName;
            Reward = card.Reward;
            PaymentText = ContractFormat.Credits(card.Reward);
            DeadlineGameTimeS = card.DeadlineGameTimeS;
            FitsCargoBay = fitsCargoBay;
            IsActive = isActive;
            AcceptanceBlock = acceptanceBlock;
            LifecycleState = lifecycleState;
            RequiredScu = card.ScuTotal;
            CargoAvailableScu = cargoAvailableScu;
        }
    }
}
