// A caller's part of the session-ticket library (003_ALRALORServerPerimeter). The signer writes a ticket in the layout
// SessionTicketCodec reads: base64url(issuer) "." base64url(claims JSON) "." base64url(HMAC-SHA256 of the first two
// segments as written); the reader decodes it, verifies its signature and reads its claims. A copy of the ticket with
// one signature byte changed still decodes, and VerifySignature refuses it.
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ALRALOR.ServerPerimeter;

namespace ALRALOR.SessionTicket;

static class Program
{
    static int Main()
    {
        // The key the signer and the reader share, of the shortest length the policy allows.
        byte[] key = RandomNumberGenerator.GetBytes(SessionTicketPolicy.MinSigningKeyBytes);
        long issuedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var claims = new
        {
            acc = "account-7", rlm = "realm-eu", cs = "Kestrel", jti = Guid.NewGuid().ToString("N"),
            iat = issuedAt, exp = issuedAt + (long)SessionTicketPolicy.MaxAllowedTicketLifetime.TotalSeconds,
        };
        string ticket = Sign("alralor-meta", JsonSerializer.SerializeToUtf8Bytes(claims), key);
        Console.WriteLine("ticket:   " + ticket);
        SessionTicketValidationResult accepted = Read(ticket, key);
        Console.WriteLine("read:     " + accepted);

        // The same ticket with the first signature byte changed.
        int dot = ticket.LastIndexOf('.');
        byte[] signature = Base64Url.DecodeFromChars(ticket.AsSpan(dot + 1));
        signature[0] ^= 0x01;
        SessionTicketValidationResult refused = Read(ticket[..(dot + 1)] + Base64Url.EncodeToString(signature), key);
        Console.WriteLine("changed:  " + refused);
        return accepted.IsValid && refused.Reason == SessionTicketRejectionReason.SignatureInvalid ? 0 : 1;
    }

    static string Sign(string issuer, byte[] claimsJson, byte[] key)
    {
        string signed = Base64Url.EncodeToString(Encoding.UTF8.GetBytes(issuer)) + "." + Base64Url.EncodeToString(claimsJson);
        return signed + "." + Base64Url.EncodeToString(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(signed)));
    }

    // Structure, then signature, then claims: a principal is read only from a ticket whose signature holds.
    static SessionTicketValidationResult Read(string ticket, byte[] key)
    {
        if (!SessionTicketCodec.TryDecodeStructure(ticket, SessionTicketPolicy.MaxAllowedRawTicketLength, out SessionTicketEnvelope envelope))
        {
            return SessionTicketValidationResult.Rejected(SessionTicketRejectionReason.Malformed);
        }
        Console.WriteLine("issuer:   " + envelope.Issuer);
        if (!SessionTicketCodec.VerifySignature(envelope, key))
        {
            return SessionTicketValidationResult.Rejected(SessionTicketRejectionReason.SignatureInvalid);
        }
        return SessionTicketCodec.TryReadClaims(envelope, out SessionTicketPrincipal principal)
            ? SessionTicketValidationResult.Success(principal)
            : SessionTicketValidationResult.Rejected(SessionTicketRejectionReason.Malformed);
    }
}
