
/*
 * Two enums whose zero defaults are the Unknown recipe state and the Unsupported platform.
 */
namespace ALRALOR.Shared.Sky.V7.Delivery;

public enum SkyV7RecipeState
{
    Unknown,
    NoSky,
    AwaitingInputs,
    Confirmed,
    NotConfirmed
}

public enum SkyClientPlatform
{
    Unsupported,
    Mac,
    Windows,
    WebGl
}
