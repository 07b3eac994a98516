/*
 * Gives a sky recipe a content identity: the recipe is serialized to canonical bytes by
 * SkyV7InputCodec and hashed together with a fixed domain string through SkyHashing.Compute. The
 * digest is kept as text, and ToBytes and TryFromBytes convert it to and from a 32-byte binary
 * form for transport. Equality and hashing compare that text ordinally, so two hashes match only
 * when their characters are identical. A default instance has a null Value; it compares equal only
 * to another default instance and cannot be converted to bytes.
 */
using System;
using ALRALOR.Shared.Sky.V5.Identity;
using ALRALOR.Shared.Sky.V7.Contracts;
using ALRALOR.Shared.Sky.V7.Serialization;

namespace ALRALOR.Shared.Sky.V7.Identity
{
    /// <summary>Content identity for one complete recipe; explicitly not the seed.</summary>
    public readonly struct SkyV7InputHash : IEquatable<SkyV7InputHash>
    {
        /// <summary>
        /// Passed as the domain argument on every compute, so the same bytes hashed under a
        /// different domain string give a different identity.
        /// </summary>
        const string Domain = "ALRALOR.SKY.V7.INPUT\0";
        public const int ByteLength = 32;

        public string Value { get; }

        SkyV7InputHash(string value) { Value = value; }

        public static SkyV7InputHash Of(SkyV7Input input)
        {
            return FromCanonicalBytes(SkyV7InputCodec.Serialize(input));
        }

        public static SkyV7InputHash FromCanonicalBytes(byte[] canonicalBytes)
        {
            if (canonicalBytes == null) throw new ArgumentNullException(nameof(canonicalBytes));
            return new SkyV7InputHash(SkyHashing.Compute(Domain, canonicalBytes));
        }

        /// <summary>Lossless binary transport form; works in net472 without TryParse(ReadOnlySpan).</summary>
        public byte[] ToBytes()
        {
            // ToBytes needs exactly 64 characters, two per output byte; a default instance or any
            // other length throws here.
            if (Value == null || Value.Length != 64) throw new InvalidOperationException("Sky v7 input hash is empty.");
            var bytes = new byte[ByteLength];
            // Each pair of characters becomes one byte, high nibble first: for the pair "3f", (3
            // << 4) | 15 gives 63.
            for (int i = 0; i < ByteLength; i++) bytes[i] = (byte)((HexDigit(Value[i * 2]) << 4) | HexDigit(Value[i * 2 + 1]));
            return bytes;
        }

        public static bool TryFromBytes(byte[] bytes, out SkyV7InputHash hash)
        {
            // The out value is assigned before the checks, so on a false return the caller
            // receives a default hash with a null Value.
            hash = default(SkyV7InputHash);
            if (bytes == null || bytes.Length != ByteLength) return false;
            char[] text = new char[64];
            for (int i = 0; i < ByteLength; i++)
            {
                // The high nibble goes first and then the low nibble, both in lowercase, so byte
                // 0xA7 becomes "a7", mirroring ToBytes.
                text[i * 2] = "0123456789abcdef"[bytes[i] >> 4];
                text[i * 2 + 1] = "0123456789abcdef"[bytes[i] & 15];
            }
            hash = new SkyV7InputHash(new string(text));
            return true;
        }

        static int HexDigit(char c) { return c >= '0' && c <= '9' ? c - '0' : c - 'a' + 10; }

        public bool Equals(SkyV7InputHash other) { return string.Equals(Value, other.Value, StringComparison.Ordinal); }
        public override bool Equals(object obj) { return obj is SkyV7InputHash other && Equals(other); }
        /// <summary>
        /// A null Value hashes like the empty string, so default instances still produce a stable
        /// hash code.
        /// </summary>
        public override int GetHashCode() { return StringComparer.Ordinal.GetHashCode(Value ?? string.Empty); }
        public static bool operator ==(SkyV7InputHash left, SkyV7InputHash right) { return left.Equals(right); }
        public static bool operator !=(SkyV7InputHash left, SkyV7InputHash right) { return !left.Equals(right); }
        public override string ToString() { return Value; }
    }
}
