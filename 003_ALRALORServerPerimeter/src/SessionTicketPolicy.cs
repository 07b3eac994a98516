namespace ALRALOR.ServerPerimeter;

/// <summary>
/// Константы политики проверки тикетов (<c>solution-architecture.md § 11.2</c>), с технически
/// обоснованными верхними границами.
/// </summary>
public static class SessionTicketPolicy
{
    /// <summary>
    /// Signing keys must be between 32 and 128 bytes long.
    /// </summary>
    public static readonly int MinSigningKeyBytes = 32;
    public static readonly int MaxAllowedSigningKeyBytes = 128;
    public static readonly TimeSpan MaxAllowedClockSkew = TimeSpan.FromSeconds(30);
    /// <summary>
    /// A ticket may live for at most 60 seconds.
    /// </summary>
    public static readonly TimeSpan MaxAllowedTicketLifetime = TimeSpan.FromSeconds(60);
    /// <summary>
    /// The raw ticket may be at most 4096 characters long.
    /// </summary>
    public static readonly int MaxAllowedRawTicketLength = 4 * 1024;

    /// <summary>Верхняя граница длины jti.</summary>
    public static readonly int MaxJtiLength = 128;
}

/// <summary>
/// Проверенная идентичность из тикета: учётная запись, реалм, позывной, jti и срок действия.
/// </summary>
public sealed record SessionTicketPrincipal(
    string AccountId,
    string RealmId,
    string Callsign,
    string Jti,
    DateTimeOffset IssuedAt,
    DateTimeOffset ExpiresAt)
{
    /// <summary>
    /// Only the account and the realm are printed; the callsign and the jti stay out of log text.
    /// </summary>
    public override string ToString()
    {
        return $"SessionTicketPrincipal(account={AccountId}, realm={RealmId})";
    }
}
