using System;
using System.Linq;

namespace ALRALOR.Shared.Sky.V5.Contracts;

using Math = System.Math;

/// <summary>
/// Parameters for the shaped stellar disc. Radius-related values are in solar
/// radii; Brightness is in solar-luminosity-order units. MaxRadiance caps the
/// emitted radiance. One immutable parameter set per star row; non-finite or
/// negative numbers and non-positive authored colour channels are rejected.
/// </summary>
public sealed class StarAppearance
{
    /// <summary>
    /// Kept equal to the MaxRadiance default, so an unedited star is treated as uncapped.
    /// </summary>
    public const double NoRadianceCap = 1000.0;
    /// <summary>
    /// Must match the length of Values() and the highest index read in FromValues; change all three
    /// together.
    /// </summary>
    public const int ValueCount = 20;

    public double Brightness { get; init; } = 6.0;
    public double LimbDarkening { get; init; } = 0.85;
    public double CoronaIntensity { get; init; } = 0.3;
    public double CoronaOuterRadius { get; init; } = 3.0;
    public double CoronaIrregularity { get; init; }
    public double HaloIntensity { get; init; } = 0.5;
    public double HaloRadius { get; init; } = 10.0;
    public double MaxRadiance { get; init; } = 1000.0;
    public double CoreWhite { get; init; }
    public double SurfaceStrength { get; init; }
    public double SurfaceScale { get; init; } = 6.0;
    public double SurfaceOctaves { get; init; } = 3.0;
    public double GranulationContrast { get; init; } = 0.25;
    public double LaneStrength { get; init; } = 0.7;
    public double CellScale { get; init; } = 1.5;
    public double CellContrast { get; init; }
    public double SpotAmount { get; init; }
    public double SpotScale { get; init; } = 2.0;
    public double FaculaeAmount { get; init; }
    public double Seed { get; init; }

    public static readonly StarAppearance Default = new();

    /// <summary>Authored colour anchor carried per row; null when the row has none.</summary>
    public SkyColor? AuthoredColor { get; init; }

    /// <summary>
    /// Order here is the serialization order FromValues reads back; reordering silently swaps
    /// fields.
    /// </summary>
    public double[] Values() =>
    [
        Brightness, LimbDarkening, CoronaIntensity, CoronaOuterRadius,
        CoronaIrregularity, HaloIntensity, HaloRadius, MaxRadiance, CoreWhite,
        SurfaceStrength, SurfaceScale, SurfaceOctaves, GranulationContrast,
        LaneStrength, CellScale, CellContrast, SpotAmount, SpotScale,
        FaculaeAmount, Seed,
    ];

    /// <summary>
    /// Expects at least ValueCount entries; a shorter array throws IndexOutOfRangeException and
    /// extra entries are ignored. No validation runs here, so call IsValid afterwards.
    /// </summary>
    public static StarAppearance FromValues(double[] v, SkyColor? authoredColor) => new()
    {
        Brightness = v[0], LimbDarkening = v[1], CoronaIntensity = v[2],
        CoronaOuterRadius = v[3], CoronaIrregularity = v[4], HaloIntensity = v[5],
        HaloRadius = v[6], MaxRadiance = v[7], CoreWhite = v[8],
        SurfaceStrength = v[9], SurfaceScale = v[10], SurfaceOctaves = v[11],
        GranulationContrast = v[12], LaneStrength = v[13], CellScale = v[14],
        CellContrast = v[15], SpotAmount = v[16], SpotScale = v[17],
        FaculaeAmount = v[18], Seed = v[19], AuthoredColor = authoredColor,
    };

    /// <summary>
    /// Seed is also checked for being non-negative and finite, so it can't carry a signed value.
    /// </summary>
    public bool IsValid()
    {
        foreach (var value in Values())
        {
            if (!double.IsFinite(value) || value < 0)
            {
                return false;
            }
        }
        // corona/halo must reach at least 1 solar radius; octaves must lie in 1..3.
        if (CoronaOuterRadius < 1.0 || HaloRadius < 1.0 ||
            SurfaceOctaves < 1.0 || SurfaceOctaves > 3.0)
        {
            return false;
        }
        // a non-finite, negative or all-zero AuthoredColor is rejected.
        if (AuthoredColor is { } color && (!color.IsFinite || color.R < 0
            || color.G < 0 || color.B < 0 || Math.Max(color.R, Math.Max(color.G, color.B)) <= 0))
        {
            return false;
        }
        return true;
    }
}
