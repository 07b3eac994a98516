/*
 * Asynchronous contracts: a validator that maps a raw ticket to a validation result, and a store
 * that reports whether a jti was newly consumed, already consumed, or unreachable.
 */
namespace ALRALOR.ServerPerimeter;

public interface ISessionTicketValidator
{
    ValueTask<SessionTicketValidationResult> ValidateAsync(
        string rawTicket,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// Хранилище погашения jti: однократное использование тикета.
/// </summary>
public interface ISessionTicketConsumptionStore
{
    ValueTask<SessionTicketConsumptionOutcome> TryConsumeAsync(
        string jti,
        DateTimeOffset retainUntil,
        CancellationToken cancellationToken = default);
}
