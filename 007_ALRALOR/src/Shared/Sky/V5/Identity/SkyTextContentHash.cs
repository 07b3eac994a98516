/*
 * Hashes text bytes with SHA-256 after dropping each CR that is directly followed by LF. As a
 * result, CRLF and LF files give the same digest, while a lone CR is kept.
 */
using System;

namespace ALRALOR.Shared.Sky.V5.Identity;

public static class SkyTextContentHash
{
    public static string Sha256(byte[] bytes)
    {
        if (bytes is null) throw new ArgumentNullException(nameof(bytes));
        var normalized = new byte[bytes.Length];
        var output = 0;
        for (var index = 0; index < bytes.Length; index++)
        {
            if (bytes[index] == (byte)'\r' && index + 1 < bytes.Length && bytes[index + 1] == (byte)'\n')
                continue;
            normalized[output++] = bytes[index];
        }
        Array.Resize(ref normalized, output);
        return SkyHashing.ComputeBytes(normalized);
    }
}
