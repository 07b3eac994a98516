namespace ALRALOR.Network.Contract
{
    /// <summary>
    /// Pure translation of a server contract reject reason into player-facing toast text
    /// (UI_REQUIREMENTS §7.5.1 errors "shown immediately"); the client never decides acceptance itself.
    /// </summary>
    public static class ContractRejection
    {
        /// <summary>Opaque internal detail must never reach a player-visible surface: every reason
        /// outside the known list below translates to this neutral text instead of being echoed.</summary>
        public const string GenericMessage = "Request rejected by server";

        public static string ToToast(string reason)
        {
            // Matching is exact and case-sensitive. Null or unknown reasons take the generic text.
            switch (reason)
            {
                case "wrong_destination":
                    return "Wrong destination station — deliver cargo at its destination";
                case "already_have_active_contract":
                    return "You already have an active contract";
                case "contract_not_found":
                    return "This contract is no longer available";
                case "cargo_does_not_fit":
                    return "The cargo does not fit in your hold";
                case "cargo_missing":
                    return "The contract cargo is missing from your hold";
                case "class_locked":
                    return "This contract is unavailable for your ship class";
                case "not_on_station":
                    return "This action is available only while docked";
                case "no_active_contract":
                case "no_matching_active_contract":
                    return "No active contract";
                default:
                    return GenericMessage;
            }
        }
    }
}
