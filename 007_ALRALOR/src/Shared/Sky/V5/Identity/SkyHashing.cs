/*
 * Produces lowercase hexadecimal SHA-256 digests, either of raw bytes or of a UTF-8 domain
 * separator followed directly by a payload. The separator bytes come first and the payload follows
 * with no length or delimiter added. Both entry points pass the digest to ToHex.
 */
using System;
using System.Security.Cryptography;

namespace ALRALOR.Shared.Sky.V5.Identity;

internal static class SkyHashing
{
    internal static string Compute(string domainSeparator, byte[] canonicalPayload)
    {
        var separatorBytes = System.Text.Encoding.UTF8.GetBytes(domainSeparator);
        var combined = new byte[separatorBytes.Length + canonicalPayload.Length];
        Buffer.BlockCopy(separatorBytes, 0, combined, 0, separatorBytes.Length);
        Buffer.BlockCopy(canonicalPayload, 0, combined, separatorBytes.Length, canonicalPayload.Length);
        using var sha256 = SHA256.Create();
        var hash = sha256.ComputeHash(combined);
        return ToHex(hash);
    }

    internal static string ComputeBytes(byte[] bytes)
    {
        using var sha256 = SHA256.Create();
        var hash = sha256.ComputeHash(bytes);
        return ToHex(hash);
    }

    private static string ToHex(byte[] bytes)
    {
        var chars = new char[bytes.Length * 2];
        for (var idx = 0; idx < bytes.Length; idx++)
        {
            // Emits the high nibble first, then the low nibble. Byte 0xA7 gives indices 10 and 7,
            // so "a7", and a 32-byte digest becomes 64 characters.
            chars[idx * 2] = "0123456789abcdef"[bytes[idx] >> 4];
            chars[idx * 2 + 1] = "0123456789abcdef"[bytes[idx] & 0x0F];
        }
        return new string(chars);
    }
}
