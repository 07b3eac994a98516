/*
 * Identifies a prepared sky cell by its input hash, generator version, cell size and cell format.
 * Two keys match only when all four fields are equal. Equals, the == and != operators and
 * GetHashCode all use the same four fields, so equal keys always hash alike and can serve as
 * dictionary or set keys.
 */
using System;
using ALRALOR.Shared.Sky.V7.Identity;

namespace ALRALOR.Shared.Sky.V7.Runtime
{
    public readonly struct SkyPreparedKey : IEquatable<SkyPreparedKey>
    {
        public readonly SkyV7InputHash Input;
        public readonly int GeneratorVersion;
        public readonly int Size;
        public readonly SkyCellFormat Format;

        public SkyPreparedKey(SkyV7InputHash input, int generatorVersion, int size, SkyCellFormat format)
        {
            Input = input;
            GeneratorVersion = generatorVersion;
            Size = size;
            Format = format;
        }

        public bool Equals(SkyPreparedKey other) =>
            Input == other.Input && GeneratorVersion == other.GeneratorVersion && Size == other.Size && Format == other.Format;

        public override bool Equals(object obj) => obj is SkyPreparedKey other && Equals(other);

        public override int GetHashCode() => HashCode.Combine(Input, GeneratorVersion, Size, Format);

        public static bool operator ==(SkyPreparedKey a, SkyPreparedKey b) => a.Equals(b);

        public static bool operator !=(SkyPreparedKey a, SkyPreparedKey b) => !a.Equals(b);
    }
}
