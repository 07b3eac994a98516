/*
 * Defines service kinds, ledger decisions and snake_case reason strings for ship services. Kind
 * values 1 to 3 equal ShipServiceKindProto's numbers, and both enums start at 1, so a zero default
 * names no member.
 */
namespace ALRALOR.Shared.Personal;

public enum F2ServiceKind
{
    Fuel = 1,
    Charge = 2,
    Repair = 3
}

public enum F2ServiceLedgerDecision
{
    Execute = 1,
    Duplicate = 2,
    Conflict = 3,
    Expired = 4,
    Unknown = 5
}

public static class F2ServiceReason
{
    public const string NoService = "no_service";
    public const string IncompatibleFuel = "incompatible_fuel";
    public const string NoChargeService = "no_charge_service";
    public const string RepairTierTooLow = "repair_tier_too_low";
    public const string NothingToDo = "nothing_to_do";
    public const string InsufficientFunds = "insufficient_funds";
    public const string InvalidItem = "invalid_item";
}
