/*
 * Carries one sector's visual recipe along with the sector and region file paths and their SHA-256
 * strings, and defines the exception type for recipe errors.
 */
using ALRALOR.Shared.Sky.V5.Contracts;

namespace ALRALOR.Tools.SkyBake;

public sealed class SkySectorRecipeFile {
    public int SectorId { get; }
    public string SectorKey { get; }
    public string RegionId { get; }
    public SectorVisualRecipe Recipe { get; }
    public string SectorPath { get; }
    public string RegionPath { get; }
    /// <summary>
    /// Both hash strings are stored exactly as passed to the constructor; nothing here computes or
    /// checks them.
    /// </summary>
    public string SectorFileSha256 { get; }
    public string RegionFileSha256 { get; }

    /// <summary>
    /// Optional per-sector route azimuth in degrees.
    /// </summary>
    public double? RouteAzimuthDegrees { get; init; }

    /// <summary>
    /// Internal, so only this assembly creates instances; RouteAzimuthDegrees can be set only in an
    /// object initializer.
    /// </summary>
    internal SkySectorRecipeFile(
        int sectorId, string sectorKey, string regionId,
        SectorVisualRecipe recipe, string sectorPath, string regionPath,
        string sectorSha, string regionSha) {
        SectorId = sectorId;
        SectorKey = sectorKey;
        RegionId = regionId;
        Recipe = recipe;
        SectorPath = sectorPath;
        RegionPath = regionPath;
        SectorFileSha256 = sectorSha;
        RegionFileSha256 = regionSha;
    }
}

public sealed class SkyRecipeException : Exception {
    /// <summary>
    /// The inner exception defaults to null when none is given.
    /// </summary>
    public SkyRecipeException(string message, Exception? inner = null) : base(message, inner) { }
}
