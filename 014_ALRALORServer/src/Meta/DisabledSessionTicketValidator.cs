using ALRALOR.ServerPerimeter;

namespace ALRALOR.Server.Meta;

/// <summary>
/// The validator for a server that declares no signing keys: it accepts
/// <b>no</b> session ticket at all and rejects every one with
/// <see cref="SessionTicketRejectionReason.ValidatorDisabled"/>.
/// </summary>
internal sealed class DisabledSessionTicketValidator : ISessionTicketValidator
{
    private static readonly SessionTicketValidationResult DisabledResult =
        SessionTicketValidationResult.Rejected(SessionTicketRejectionReason.ValidatorDisabled);

    private DisabledSessionTicketValidator()
    {
    }

    public static DisabledSessionTicketValidator Instance { get; } = new();

    public ValueTask<SessionTicketValidationResult> ValidateAsync(string rawTicket, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return ValueTask.FromResult(DisabledResult);
    }
}
