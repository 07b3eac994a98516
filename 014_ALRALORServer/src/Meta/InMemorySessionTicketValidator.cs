using System.Security.Cryptography;
using ALRALOR.ServerPerimeter;

namespace ALRALOR.Server.Meta;

/// <summary>
/// In-memory валидатор session-тикетов.
/// </summary>
/// <remarks>
/// Порядок проверок фиксирован: формат, issuer, подпись, claims, срок жизни,
/// окно времени и однократное потребление.
/// </remarks>
internal sealed class InMemorySessionTicketValidator : ISessionTicketValidator
{
    private readonly SessionTicketValidationOptions _options;
    private readonly ISessionTicketConsumptionStore _consumptionStore;
    private readonly TimeProvider _timeProvider;
    private readonly byte[] _signingKey;

    public InMemorySessionTicketValidator(
        SessionTicketValidationOptions options,
        ISessionTicketConsumptionStore consumptionStore,
        TimeProvider? timeProvider = null)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(consumptionStore);
        // Options are validated once here, so ValidateAsync can rely on every range below
        // (positive lifetime, skew within policy bounds).
        options.Validate();
        _options = options;
        _consumptionStore = consumptionStore;
        _timeProvider = timeProvider ?? TimeProvider.System;
        // Копия ключа: последующее обнуление источника вызывающей стороной
        // не должно менять поведение валидатора.
        _signingKey = options.SigningKey.ToArray();
    }

    /// <inheritdoc />
    public async ValueTask<SessionTicketValidationResult> ValidateAsync(
        string? rawTicket,
        CancellationToken cancellationToken = default)
    {
        // A cancelled token throws here rather than returning a rejection result.
        cancellationToken.ThrowIfCancellationRequested();

        // 1. Пустой/слишком длинный тикет (длина — ДО декодирования).
        if (rawTicket == null
            || rawTicket.Length > _options.MaxRawTicketLength
            || string.IsNullOrWhiteSpace(rawTicket))
        {
            // The length limit is checked before the whitespace scan, so an oversized ticket costs
            // one comparison and is never scanned.
            return Reject(SessionTicketRejectionReason.Malformed);
        }

        // 2. Структурный разбор: регистр/хвост/длина поля;
        //    сигнатура/issuer ещё НЕ проверяются.
        if (!SessionTicketCodec.TryDecodeStructure(
                rawTicket, _options.MaxRawTicketLength, out SessionTicketEnvelope? envelope)
            || envelope == null)
        {
            return Reject(SessionTicketRejectionReason.Malformed);
        }

        // 3. issuer — сравнение ДО подписи.
        if (!string.Equals(envelope.Issuer, _options.Issuer, StringComparison.Ordinal))
        {
            // Ordinal comparison: issuers that differ only in case or culture-equivalent form are
            // rejected.
            return Reject(SessionTicketRejectionReason.UnknownIssuer);
        }

        // 4. Подпись — константное время; ложь → BadSignature.
        if (!SessionTicketCodec.VerifySignature(envelope, _signingKey))
        {
            return Reject(SessionTicketRejectionReason.SignatureInvalid);
        }

        // 5–6. Claims читаются только после подписи: тикет от доверенного,
        //      но сбойного issuer'а не порождает принципал.
        if (!SessionTicketCodec.TryReadClaims(envelope, out SessionTicketPrincipal? principal)
            || principal == null)
        {
            return Reject(SessionTicketRejectionReason.Malformed);
        }

        // 5b. Жёсткий потолок lifetime: тикет, чей срок жизни превышает
        //     настроенный MaxTicketLifetime, отвергается (а не обрезается до
        //     потолка).
        if (principal.ExpiresAt - principal.IssuedAt > _options.MaxTicketLifetime)
        {
            // Lifetime is measured from the ticket's own claims. With the 60 s default, a ticket
            // issued at 12:00:00 and expiring at 12:01:01 is rejected even if it is still in date.
            return Reject(SessionTicketRejectionReason.Malformed);
        }

        // 7. Expired с симметричным clock-skew.
        DateTimeOffset nowRead = _timeProvider.GetUtcNow();
        // The skew widens both ends of the window. With the 30 s default and a window of
        // 12:00:00–12:01:00, the ticket is accepted from 11:59:30 up to, but not including,
        // 12:01:30.
        if (nowRead < principal.IssuedAt - _options.ClockSkew
            || nowRead >= principal.ExpiresAt + _options.ClockSkew)
        {
            return Reject(SessionTicketRejectionReason.Expired);
        }

        // 8. Однократное потребление: TTL под-слоя — ExpiresAt + MaxAllowedClockSkew.
        DateTimeOffset subLayerTtl = principal.ExpiresAt
            + SessionTicketPolicy.MaxAllowedClockSkew;
        // Consumption is the final step, so only tickets that pass every earlier check ever take a
        // store slot or mark a JTI as used.
        SessionTicketConsumptionOutcome outcome = await _consumptionStore
            .TryConsumeAsync(principal.Jti, subLayerTtl, cancellationToken)
            .ConfigureAwait(false);
        // Only Consumed produces a principal. Any other outcome, including values added to the
        // enum later, becomes a rejection.
        return outcome switch
        {
            SessionTicketConsumptionOutcome.Consumed =>
                SessionTicketValidationResult.Success(principal),
            SessionTicketConsumptionOutcome.AlreadyConsumed =>
                Reject(SessionTicketRejectionReason.Replayed),
            _ =>
                // Любой неизвестный исход — безопасный отказ.
                Reject(SessionTicketRejectionReason.MetaUnavailable),
        };
    }

    private static SessionTicketValidationResult Reject(
        SessionTicketRejectionReason reason) =>
        SessionTicketValidationResult.Rejected(reason);
}
