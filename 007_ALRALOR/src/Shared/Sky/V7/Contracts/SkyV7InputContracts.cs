/*
 * SkyV7Look choices and the string codes reported for V7 input problems.
 */
using System.Text.Json;
using ALRALOR.Shared.Math;

namespace ALRALOR.Shared.Sky.V7.Contracts;

/// <summary>
/// Starts at 1, so a default 0 look names no member.
/// </summary>
public enum SkyV7Look : byte
{
    Archetype = 1,
    BipolarWings = 2
}

/// <summary>
/// Every code carries the SKY_V7_ prefix, so UnknownSchemaVersion here reads
/// SKY_V7_UNKNOWN_SCHEMA_VERSION while the like-named SkyValidationCodes constant is
/// UNKNOWN_SCHEMA_VERSION; matching must use the full string from the owning class.
/// </summary>
public static class SkyV7InputCodes
{
    public const string UnknownSchemaVersion = "SKY_V7_UNKNOWN_SCHEMA_VERSION";
    public const string UnknownGeneratorVersion = "SKY_V7_UNKNOWN_GENERATOR_VERSION";
    public const string UnknownSpeedSetVersion = "SKY_V7_UNKNOWN_SPEED_SET_VERSION";
    public const string UnknownStarAlgorithmVersion = "SKY_V7_UNKNOWN_STAR_ALGORITHM_VERSION";
    public const string NonFiniteNumber = "SKY_V7_NON_FINITE_NUMBER";
    public const string InvalidCount = "SKY_V7_INVALID_COUNT";
    public const string TruncatedRecord = "SKY_V7_TRUNCATED_RECORD";
    public const string TrailingBytes = "SKY_V7_TRAILING_BYTES";
    public const string RecordTooLarge = "SKY_V7_RECORD_TOO_LARGE";
    public const string NonUnitDirection = "SKY_V7_NON_UNIT_DIRECTION";
    public const string NonCanonicalRecord = "SKY_V7_NON_CANONICAL_RECORD";
    public const string InvalidText = "SKY_V7_INVALID_TEXT";
    public const string UnknownNebulaDna = "SKY_V7_UNKNOWN_NEBULA_DNA";
    public const string InvalidLook = "SKY_V7_INVALID_LOOK";
    public const string UnknownPalette = "SKY_V7_UNKNOWN_PALETTE";
    public const string InvalidShape = "SKY_V7_INVALID_SHAPE";
    public const string InvalidIlluminator = "SKY_V7_INVALID_ILLUMINATOR";
    public const string InvalidGalaxies = "SKY_V7_INVALID_GALAXIES";
    public const string InvalidStars = "SKY_V7_INVALID_STARS";
    public const string InvalidPrimaryCelestial = "SKY_V7_INVALID_PRIMARY_CELESTIAL";
    public const string UnknownSpeedSet = "SKY_V7_UNKNOWN_SPEED_SET";
}
