/*
 * Immutable holder for sky composition settings: a version string (null stored as empty) plus
 * exposure, background weight and accent limit, kept without range checks.
 */
namespace ALRALOR.Shared.Sky.V5.Contracts;

public sealed class SkyCompositionMetadata
{
    public SkyCompositionMetadata(
        string version,
        double exposure,
        double backgroundWeight,
        double accentLimit)
    {
        Version = version ?? string.Empty;
        Exposure = exposure;
        BackgroundWeight = backgroundWeight;
        AccentLimit = accentLimit;
    }

    public string Version { get; }
    public double Exposure { get; }
    public double BackgroundWeight { get; }
    public double AccentLimit { get; }
}
