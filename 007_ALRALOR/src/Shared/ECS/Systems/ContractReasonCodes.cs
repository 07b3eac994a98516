namespace ALRALOR.Shared.ECS.Systems
{
    /// <summary>
    /// Request kinds and reason strings of the client errors the contract systems send; the client
    /// (ALRALOR.Network.Contract.ContractReasonCodes) matches the strings character for character.
    /// </summary>
    public static class ContractReasonCodes
    {
        public const uint RequestKindAccept = 5;
        public const uint RequestKindAbandon = 6;
        public const uint RequestKindDeliver = 7;

        public const string AlreadyHaveActiveContract = "already_have_active_contract";
        public const string NotOnStation = "not_on_station";
        public const string ContractNotFound = "contract_not_found";
        public const string ClassLocked = "class_locked";
        public const string CargoDoesNotFit = "cargo_does_not_fit";
        public const string NoActiveContract = "no_active_contract";
        public const string NoMatchingActiveContract = "no_matching_active_contract";
    }
}
