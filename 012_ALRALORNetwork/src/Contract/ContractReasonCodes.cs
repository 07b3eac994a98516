/*
 * String reason codes for contract actions, kept as constants so that every place comparing a code
 * uses the same literal.
 */
namespace ALRALOR.Network.Contract
{
    /// <summary>
    /// These are plain const strings, so callers compare them as exact, case-sensitive matches.
    /// </summary>
    public static class ContractReasonCodes
    {
        public const string WrongDestination = "wrong_destination";
        public const string AlreadyHaveActiveContract = "already_have_active_contract";
        public const string ContractNotFound = "contract_not_found";
        public const string CargoDoesNotFit = "cargo_does_not_fit";
        public const string CargoMissing = "cargo_missing";
        public const string ClassLocked = "class_locked";
        public const string NotOnStation = "not_on_station";
        public const string NoActiveContract = "no_active_contract";
        public const string NoMatchingActiveContract = "no_matching_active_contract";
    }
}
