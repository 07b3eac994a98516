/*
 * Holds where one planet sits in a sector's sky: its direction as azimuth and elevation and as a
 * vector, an optional ring normal, the window width, its angular distances to the nebula and to
 * stars, the allowed elevations as text and a list of profile values. TableRow prints the scalar
 * part as one Markdown table row.
 */
using ALRALOR.Shared.Sky.V5.Generation;

namespace ALRALOR.Tools.SkyBake;

public sealed class PlanetPlacement
{
    public required string SectorKey { get; init; }
    public required double AzimuthDeg { get; init; }
    public required double ElevationDeg { get; init; }
    public required SkyVec3 Direction { get; init; }
    public SkyVec3? RingNormal { get; init; }
    public required double WindowWidthDeg { get; init; }
    /// <summary>Отстояние туманности от планеты на окне, градусов.</summary>
    public required double NebulaDistanceDeg { get; init; }
    /// <summary>Отстояние от планеты до звёзд, градусов.</summary>
    public required double StarDistanceDeg { get; init; }
    public required string AllowedElevations { get; init; }
    public required IReadOnlyList<double> Profile { get; init; }

    /// <summary>
    /// Invariant formatting keeps the decimal separator a period on any machine culture. Azimuth
    /// and elevation get one decimal, while window width and both distances are rounded to whole
    /// degrees. Direction, RingNormal and Profile do not appear in the row.
    /// </summary>
    public string TableRow() => FormattableString.Invariant(
        $"| {SectorKey} | {AzimuthDeg:0.0}° | {ElevationDeg:0.0}° | {AllowedElevations} | {WindowWidthDeg:0}° | {NebulaDistanceDeg:0}° | {StarDistanceDeg:0}° |");
}
