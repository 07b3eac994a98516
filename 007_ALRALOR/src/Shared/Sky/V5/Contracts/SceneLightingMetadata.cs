namespace ALRALOR.Shared.Sky.V5.Contracts;

/// <summary>
/// Plain holder: intensity and shadow strength are stored without range checks.
/// </summary>
public sealed class SceneLightingMetadata
{
    public SceneLightingMetadata(
        string primaryCelestialObjectId,
        double primaryIntensity,
        SkyColor ambientColor,
        double shadowStrength)
    {
        // Null is normalised to "" so callers can test for no primary object with one string
        // comparison.
        PrimaryCelestialObjectId = primaryCelestialObjectId ?? string.Empty;
        PrimaryIntensity = primaryIntensity;
        AmbientColor = ambientColor;
        ShadowStrength = shadowStrength;
    }

    /// <summary>"" when there is no primary celestial object.</summary>
    public string PrimaryCelestialObjectId { get; }
    public double PrimaryIntensity { get; }
    public SkyColor AmbientColor { get; }
    public double ShadowStrength { get; }

    /// <summary>Optional three-direction ambient lighting; null when absent.</summary>
    public AmbientTrilight? AmbientTrilight { get; init; }

    /// <summary>Colour-grading profile name; defaults to empty, which is
    /// treated as a known profile (see SkyColorGradingProfiles).</summary>
    public string ColorGrading { get; init; } = string.Empty;

    /// <summary>Explicit shadow-fill colour; null when not authored.</summary>
    public SkyColor? ShadowFill { get; init; }
}
