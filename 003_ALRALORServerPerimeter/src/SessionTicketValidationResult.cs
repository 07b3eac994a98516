/*
 * Immutable result of a ticket check that carries either a principal or a rejection reason, never
 * both. The private constructor is reachable only through Success and Rejected, which refuse a
 * null principal and a None reason. IsValid is true exactly when Reason is None.
 */
using System.Diagnostics.CodeAnalysis;

namespace ALRALOR.ServerPerimeter;

/// <summary>
/// Результат проверки тикета: принципал при успехе или причина отказа.
/// </summary>
public sealed class SessionTicketValidationResult
{
    private SessionTicketValidationResult(
        SessionTicketPrincipal? principal,
        SessionTicketRejectionReason reason)
    {
        Principal = principal;
        Reason = reason;
    }

    public SessionTicketPrincipal? Principal { get; }

    public SessionTicketRejectionReason Reason { get; }

    /// <summary>
    /// The attribute lets callers read Principal without a null check once IsValid has returned
    /// true.
    /// </summary>
    [MemberNotNullWhen(true, nameof(Principal))]
    public bool IsValid => Principal is not null;

    public static SessionTicketValidationResult Success(SessionTicketPrincipal principal)
    {
        ArgumentNullException.ThrowIfNull(principal);
        return new SessionTicketValidationResult(principal, SessionTicketRejectionReason.None);
    }

    public static SessionTicketValidationResult Rejected(SessionTicketRejectionReason reason)
    {
        // Refusing None keeps a rejected result from looking like a success by its Reason alone.
        if (reason == SessionTicketRejectionReason.None)
        {
            throw new ArgumentOutOfRangeException(
                nameof(reason),
                "Отказ обязан нести причину: None зарезервировано за успехом.");
        }

        return new SessionTicketValidationResult(null, reason);
    }

    public override string ToString()
    {
        return IsValid
            ? $"SessionTicketValidationResult(valid, {Principal})"
            : $"SessionTicketValidationResult(rejected, {Reason})";
    }
}
