/*
 * Status codes for ticket checks: rejection reasons, with None for success, and the three outcomes
 * of consuming a jti.
 */
namespace ALRALOR.ServerPerimeter;

/// <summary>
/// Причины отказа в проверке тикета.
/// </summary>
public enum SessionTicketRejectionReason
{
    None = 0,
    Malformed = 1,
    Expired = 2,
    Replayed = 3,
    UnknownIssuer = 4,
    SignatureInvalid = 5,
    ValidatorDisabled = 6,
    MetaUnavailable = 7,
}

public enum SessionTicketConsumptionOutcome
{
    Consumed = 0,
    AlreadyConsumed = 1,
    StoreUnavailable = 2,
}
