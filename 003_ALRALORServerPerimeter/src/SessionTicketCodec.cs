/*
 * Parses and checks signed session tickets of the form segment.payload.signature, each part strict
 * unpadded base64url, using only .NET primitives. TryDecodeStructure splits and decodes the raw
 * string into a SessionTicketEnvelope that keeps the issuer text, payload bytes, signature and the
 * exact signed bytes. VerifySignature recomputes an HMAC-SHA256 over those signed bytes, and
 * TryReadClaims turns the JSON payload into a SessionTicketPrincipal. Both take an envelope from
 * TryDecodeStructure, and neither checks the other's result, so a caller needs both to trust a
 * ticket. No member throws on bad input; each returns false instead.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ALRALOR.ServerPerimeter;

/// <summary>
/// Кодек формата <c>{base64url(segment)}.{base64url(payload)}.{base64url(hmac(segment+'.'+payload))}</c> —
/// общий контракт авторизации проекта (<c>contracts/checkpoints.md</c>).
/// Никаких библиотек: только примитивы .NET.
/// </summary>
public static class SessionTicketCodec
{
    /// <summary>
    /// Имена полей полезной нагрузки: сокращения
    /// <c>acc</c>, <c>rlm</c>, <c>cs</c>, <c>jti</c>, <c>iat</c>, <c>exp</c>.
    /// </summary>
    private const string FieldAccountId = "acc";
    private const string FieldRealmId = "rlm";
    private const string FieldCallsign = "cs";
    private const string FieldJti = "jti";
    private const string FieldIssuedAt = "iat";
    private const string FieldExpiresAt = "exp";

    /// <summary>После <c>split(".", 4)</c> тикет обязан состоять ровно из 3 частей.</summary>
    private const int SegmentCount = 3;

    /// <summary>
    /// Допустимый диапазон Unix-секунд: диапазон <see cref="DateTimeOffset"/>, суженный с обеих
    /// сторон на допустимый сдвиг часов.
    /// </summary>
    private static readonly long MinAllowedUnixSeconds =
        DateTimeOffset.MinValue.ToUnixTimeSeconds()
        + (long)SessionTicketPolicy.MaxAllowedClockSkew.TotalSeconds;

    /// <summary>
    /// With the 30-second skew the bounds are -62135596770 and 253402300769 seconds. Checking
    /// against them also keeps DateTimeOffset.FromUnixTimeSeconds from throwing, which
    /// TryReadClaims would not catch because it catches only JsonException.
    /// </summary>
    private static readonly long MaxAllowedUnixSeconds =
        DateTimeOffset.MaxValue.ToUnixTimeSeconds()
        - (long)SessionTicketPolicy.MaxAllowedClockSkew.TotalSeconds;

    /// <summary>
    /// Структурный разбор без секретов: отделяет подписанный отрезок от полезной нагрузки и подписи,
    /// декодирует base64url. Тикет режется не более чем на 4 части; всё, что не даёт ровно 3 части,
    /// отвергается.
    /// </summary>
    public static bool TryDecodeStructure(
        string rawTicket,
        int maxRawLength,
        out SessionTicketEnvelope? envelope)
    {
        envelope = null;
        if (rawTicket is null)
        {
            return false;
        }

        // The null check comes first so Length is safe to read. A negative maxRawLength rejects
        // every ticket.
        if (rawTicket.Length > maxRawLength)
        {
            return false;
        }

        // The split yields at most four pieces. So 'a.b.c' gives three and passes, 'a.b' gives
        // two, and 'a.b.c.d.e' gives four, with the last piece being 'd.e'; both of those fail the
        // count check.
        string[] segments = rawTicket.Split('.', Math.Max(SegmentCount + 1, SegmentCount + 1));
        if (segments.Length != SegmentCount)
        {
            return false;
        }

        // An empty segment fails here, so '..x' and a payload that decodes to nothing are rejected
        // before any JSON is read.
        if (!TryFromBase64Url(segments[0], out byte[]? origin)
            || !TryFromBase64Url(segments[1], out byte[]? payload)
            || !TryFromBase64Url(segments[2], out byte[]? signature))
        {
            return false;
        }

        string issuer;
        try
        {
            // A strict decoder throws on invalid UTF-8 instead of substituting replacement
            // characters, so a garbled issuer is rejected rather than silently altered.
            issuer = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true).GetString(origin);
        }
        catch (DecoderFallbackException)
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(issuer))
        {
            return false;
        }

        // SignedBytes is rebuilt from the received text of the first two segments rather than from
        // the decoded bytes, so the MAC covers exactly what was sent. Those segments passed the
        // canonical base64url check, so they are ASCII and the UTF-8 bytes match the characters
        // one to one.
        envelope = new SessionTicketEnvelope
        {
            Issuer = issuer,
            PayloadBytes = payload,
            Signature = signature,
            SignedBytes = Encoding.UTF8.GetBytes(string.Concat(segments[0], ".", segments[1])),
        };

        return true;
    }

    public static bool TryReadClaims(
        SessionTicketEnvelope envelope,
        out SessionTicketPrincipal? principal)
    {
        principal = null;
        try
        {
            using JsonDocument doc = JsonDocument.Parse(envelope.PayloadBytes);
            JsonElement root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            // All six fields are required. The first missing, mistyped or blank field stops the
            // chain and leaves principal null.
            if (!TryReadString(root, FieldAccountId, out string accountId)
                || !TryReadString(root, FieldRealmId, out string realmId)
                || !TryReadString(root, FieldCallsign, out string callsign)
                || !TryReadString(root, FieldJti, out string jti)
                || !TryReadUnixSeconds(root, FieldIssuedAt, out DateTimeOffset issuedAt)
                || !TryReadUnixSeconds(root, FieldExpiresAt, out DateTimeOffset expiresAt))
            {
                return false;
            }

            // Equal times are refused too: iat 1000 with exp 1000 fails. The check does not
            // compare either time with the current clock.
            if (expiresAt <= issuedAt)
            {
                return false;
            }

            // The length is counted in UTF-16 characters, so a jti of 129 characters is rejected.
            if (jti.Length > SessionTicketPolicy.MaxJtiLength)
            {
                return false;
            }

            principal = new SessionTicketPrincipal(
                accountId,
                realmId,
                callsign,
                jti,
                issuedAt,
                expiresAt);
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Absent properties, JSON null, numbers and strings that are empty or whitespace-only all
    /// return false, with value left empty.
    /// </summary>
    private static bool TryReadString(JsonElement root, string field, out string value)
    {
        value = string.Empty;
        if (!root.TryGetProperty(field, out JsonElement element)
            || element.ValueKind != JsonValueKind.String)
        {
            return false;
        }

        string? text = element.GetString();
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        value = text;
        return true;
    }

    private static bool TryReadUnixSeconds(JsonElement root, string field, out DateTimeOffset value)
    {
        value = default;
        // TryGetInt64 fails for fractions such as 1.5 and for values beyond long, so only
        // whole-second integers are accepted.
        if (!root.TryGetProperty(field, out JsonElement element)
            || element.ValueKind != JsonValueKind.Number
            || !element.TryGetInt64(out long seconds))
        {
            return false;
        }

        if (seconds < MinAllowedUnixSeconds || seconds > MaxAllowedUnixSeconds)
        {
            return false;
        }

        value = DateTimeOffset.FromUnixTimeSeconds(seconds);
        return true;
    }

    public static bool VerifySignature(SessionTicketEnvelope envelope, ReadOnlySpan<byte> signingKey)
    {
        // FixedTimeEquals returns false when the lengths differ, so a truncated or over-long
        // signature fails without any separate length check.
        byte[] expected = Sign(envelope.SignedBytes, signingKey);
        return CryptographicOperations.FixedTimeEquals(expected, envelope.Signature);
    }

    /// <summary>
    /// <see cref="HMACSHA256.HashData(ReadOnlySpan{byte}, ReadOnlySpan{byte}, Span{byte})"/> заполняет 32
    /// байта выходного буфера — фиксированную длину HMAC-SHA256.
    /// </summary>
    private static byte[] Sign(ReadOnlySpan<byte> data, ReadOnlySpan<byte> signingKey)
    {
        byte[] mac = new byte[HMACSHA256.HashSizeInBytes];
        HMACSHA256.HashData(signingKey, data, mac);
        return mac;
    }

    /// <summary>
    /// Strips padding and maps the alphabet to URL-safe form. In this file it serves only the
    /// canonical round-trip check in TryFromBase64Url.
    /// </summary>
    private static string ToBase64Url(ReadOnlySpan<byte> bytes)
    {
        return Convert.ToBase64String(bytes)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
    }

    /// <summary>
    /// Строгое декодирование base64url без паддинга: декодированный отрезок сверяется обратным
    /// кодированием, чтобы отбросить неканонические биты-хвосты.
    /// </summary>
    private static bool TryFromBase64Url(string segment, out byte[] bytes)
    {
        bytes = Array.Empty<byte>();
        if (segment.Length == 0)
        {
            return false;
        }

        // Pads up to a multiple of four. A 6-character segment needs (4 - 2) % 4 = 2 '='
        // characters, giving 8 chars. A 5-character segment gets 3, which Convert rejects as
        // invalid.
        int paddingNeeded = (4 - (segment.Length % 4)) % 4;
        char[] standard = new char[segment.Length + paddingNeeded];
        for (int i = 0; i < segment.Length; i++)
        {
            switch (segment[i])
            {
                case '-':
                    standard[i] = '+';
                    break;
                case '_':
                    standard[i] = '/';
                    break;
                default:
                    standard[i] = segment[i];
                    break;
            }
        }

        for (int i = segment.Length; i < standard.Length; i++)
        {
            standard[i] = '=';
        }

        // The buffer holds three bytes per four chars, for example 6 for 8 chars. Padding makes
        // fewer bytes actually written, here 4.
        byte[] decoded = new byte[(standard.Length / 4) * 3];
        if (!Convert.TryFromBase64Chars(standard, decoded, out int written))
        {
            return false;
        }

        // Copies only when padding left unused tail bytes in the buffer.
        byte[] candidate = written == decoded.Length ? decoded : decoded.AsSpan(0, written).ToArray();

        // Отбросить неканонические биты-хвосты: перекодирование обязано воспроизвести
        // ровно исходный текст.
        if (!string.Equals(ToBase64Url(candidate), segment, StringComparison.Ordinal))
        {
            return false;
        }

        bytes = candidate;
        return true;
    }
}

/// <summary>Подписанный, но еще не разобранный тикет: отрезки остаются побайтно исходными.</summary>
public sealed class SessionTicketEnvelope
{
    /// <summary>Origin (iss) — только здесь: в полезной нагрузке его нет и читаться не должно.</summary>
    public required string Issuer { get; init; }

    public required byte[] PayloadBytes { get; init; }
    public required byte[] Signature { get; init; }

    /// <summary>Байты, идущие под подпись: UTF-8 отрезка сегмента + '.' + отрезка payload.</summary>
    public required byte[] SignedBytes { get; init; }
}
