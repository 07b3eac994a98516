/*
 * ArgumentException subtype that tags its reason message with a category string such as
 * "consistency".
 */
namespace ALRALOR.Server.Config;

public sealed class ConfigConsistencyException : ArgumentException
{
    public ConfigConsistencyException(string category, string reason)
        : base(reason)
    {
        Category = category;
    }

    public string Category { get; }
}
