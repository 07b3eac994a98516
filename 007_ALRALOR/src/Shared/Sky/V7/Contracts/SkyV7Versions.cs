/*
 * Four integer constants, one for each versioned part of the V7 sky.
 */
namespace ALRALOR.Shared.Sky.V7.Contracts;

public static class SkyV7Versions
{
    public const int Schema = 1;
    public const int Generator = 2;
    public const int SpeedSet = 1;
    public const int StarAlgorithm = 1;
}
