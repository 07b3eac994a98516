/*
 * Three platform values, numbered from Windows at 0 to Linux at 2.
 */
namespace ALRALOR.Server.Personal;

public enum PersonalPlatform
{
    Windows,
    MacOS,
    Linux
}
