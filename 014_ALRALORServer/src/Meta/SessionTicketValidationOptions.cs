using ALRALOR.ServerPerimeter;

namespace ALRALOR.Server.Meta;

/// <summary>
/// Опции валидации session-тикетов: политический выбор
/// сервера, в общий контракт периметра не входят.
/// </summary>
internal sealed class SessionTicketValidationOptions
{
    /// <summary>Обязательный: ожидаемый доверенный issuer.</summary>
    public required string Issuer { get; init; }

    /// <summary>
    /// Обязательный: ключ симметричной MAC, длина ограничена
    /// <c>SessionTicketPolicy</c>.
    /// </summary>
    public required ReadOnlyMemory<byte> SigningKey { get; init; }

    /// <summary>
    /// Допустимое расхождение часов. В пределах
    /// <c>[0 с; SessionTicketPolicy.MaxAllowedClockSkew]</c>.
    /// По умолчанию — 30 секунд.
    /// </summary>
    public TimeSpan ClockSkew { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Верхняя граница встроенного в тикет срока жизни
    /// (<c>ExpiresAt - IssuedAt</c>): больше — отказ. В пределах
    /// <c>(0 с; SessionTicketPolicy.MaxAllowedTicketLifetime]</c>. По умолчанию
    /// — 60 секунд.
    /// </summary>
    public TimeSpan MaxTicketLifetime { get; init; } = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Жёсткая граница длины сырого тикета в символах,
    /// проверяется ДО декодирования. В пределах
    /// <c>(0; SessionTicketPolicy.MaxAllowedRawTicketLength]</c>. По
    /// умолчанию — 4096.
    /// </summary>
    public int MaxRawTicketLength { get; init; } = 4096;

    /// <summary>
    /// Проверяет опции и их взаимосогласованность. Пороги ключа берутся из
    /// <c>SessionTicketPolicy</c>.
    /// </summary>
    public void Validate()
    {
        // A whitespace-only Issuer is rejected here because the validator compares issuers
        // ordinally, and such a value would still be compared as given.
        if (string.IsNullOrWhiteSpace(Issuer))
        {
            throw new ArgumentException("Issuer обязателен и не может быть пустым.", nameof(Issuer));
        }

        // Key length is measured in bytes of the copied memory, and both bounds come from
        // SessionTicketPolicy.
        if (SigningKey.Length < SessionTicketPolicy.MinSigningKeyBytes)
        {
            throw new ArgumentException(
                $"SigningKey короче {SessionTicketPolicy.MinSigningKeyBytes} байт — " +
                "подпись тикета ненадёжна.", nameof(SigningKey));
        }

        if (SigningKey.Length > SessionTicketPolicy.MaxAllowedSigningKeyBytes)
        {
            throw new ArgumentException(
                $"SigningKey длиннее {SessionTicketPolicy.MaxAllowedSigningKeyBytes} " +
                "байт: стойкости сверх блока хэша " +
                "это не добавляет (RFC 2104 §3), а сворачивание длинного ключа " +
                "оплачивается на каждой валидации билета.", nameof(SigningKey));
        }

        // Zero skew is allowed and gives an exact window [IssuedAt; ExpiresAt).
        if (ClockSkew < TimeSpan.Zero
            || ClockSkew > SessionTicketPolicy.MaxAllowedClockSkew)
        {
            throw new ArgumentException(
                $"ClockSkew обязан лежать в [0; {SessionTicketPolicy.MaxAllowedClockSkew}].",
                nameof(ClockSkew));
        }

        // A zero or negative lifetime is rejected because the lifetime check would then turn away
        // every ticket.
        if (MaxTicketLifetime <= TimeSpan.Zero
            || MaxTicketLifetime > SessionTicketPolicy.MaxAllowedTicketLifetime)
        {
            throw new ArgumentException(
                $"MaxTicketLifetime обязан лежать в (0; {SessionTicketPolicy.MaxAllowedTicketLifetime}].",
                nameof(MaxTicketLifetime));
        }

        // This bound is also passed to the codec, so it limits both the raw string and the
        // structural decode.
        if (MaxRawTicketLength <= 0
            || MaxRawTicketLength > SessionTicketPolicy.MaxAllowedRawTicketLength)
        {
            throw new ArgumentException(
                $"MaxRawTicketLength обязан лежать в (0; {SessionTicketPolicy.MaxAllowedRawTicketLength}].",
                nameof(MaxRawTicketLength));
        }
    }

    /// <summary>
    /// Диагностический вывод БЕЗ <c>SigningKey</c>: интерполяция опций в логе
    /// никогда не несёт материал ключа.
    /// </summary>
    public override string ToString() =>
        $"SessionTicketValidationOptions(issuer={Issuer}, skew={ClockSkew}, " +
        $"maxLifetime={MaxTicketLifetime}, maxRawLength={MaxRawTicketLength})";
}
