/*
 * Holds the sky, equator and ground ambient colours with a validity check, plus the colour-grading
 * profile names that IsKnown accepts.
 */
namespace ALRALOR.Shared.Sky.V5.Contracts;

/// <summary>
/// Three-direction ambient lighting colours: sky / equator / ground.
/// </summary>
public sealed class AmbientTrilight
{
    public AmbientTrilight(SkyColor sky, SkyColor equator, SkyColor ground)
    {
        Sky = sky;
        Equator = equator;
        Ground = ground;
    }

    public SkyColor Sky { get; }
    public SkyColor Equator { get; }
    public SkyColor Ground { get; }

    public bool IsValid()
    {
        foreach (var color in new[] { Sky, Equator, Ground })
        {
            // Zero channels pass. A colour fails only if it is not finite or has a negative
            // channel, and the first such colour stops the check.
            if (!color.IsFinite || color.R < 0 || color.G < 0 || color.B < 0)
            {
                return false;
            }
        }

        return true;
    }
}

public static class SkyColorGradingProfiles
{
    public const string WarmHorizon = "WarmHorizon";
    public const string None = "None";

    /// <summary>
    /// Null or empty counts as known. The == match is ordinal and case-sensitive, so "warmhorizon"
    /// is rejected.
    /// </summary>
    public static bool IsKnown(string? profile) =>
        string.IsNullOrEmpty(profile) || profile == WarmHorizon || profile == None;
}
