/*
 * Pairs string reason codes with a status enum whose values start at 1, so a default zero matches
 * no named status.
 */
namespace ALRALOR.Server.Network;

/// <summary>
/// The reason codes are const strings, so their values are compiled into every assembly that uses
/// them.
/// </summary>
public static class ShipServiceReason
{
    public const string F2Disabled = "f2_disabled";
    public const string StaleContext = "stale_context";
    public const string NotDocked = "not_docked";
    public const string OperationConflict = "operation_conflict";
    public const string OperationExpired = "operation_expired";
    public const string OperationUnknown = "operation_unknown";
    public const string QuoteChanged = "quote_changed";
    public const string SaveFailed = "save_failed";
}

public enum ShipServiceStatus
{
    Applied = 1,
    Duplicate = 2,
    Refused = 3
}
