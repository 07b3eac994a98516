namespace ALRALOR.Shared.Sky.V5.Contracts;

using Math = System.Math;

/// <summary>
/// A nebula as background-composition data.
///
/// The shape is computed per composition, not per layer, because several layers must
/// agree on one wisp and because one shape serves both legs of a matched pair. Every
/// material field of the shape validator still applies through <see cref="Dna"/>: the
/// fields here only say where the cloud is and what may differ between two builds of it.
/// </summary>
public sealed class NebulaComponent
{
    public NebulaDna Dna { get; }
    public int PaletteCatalogVersion { get; }
    public string FamilyId { get; }
    public string GeneratorVersion { get; }

    /// <summary>
    /// Null lets the generator derive the shape from <see cref="Dna"/>: one seed then
    /// fixes both. A value pins the shape even when the palette draw differs.
    /// </summary>
    public ulong? ShapeSeed { get; }

    /// <summary>
    /// Shape and Illuminator are init-only, may stay null, and are not checked by this constructor.
    /// </summary>
    public NebulaShape Shape { get; init; }
    public NebulaIlluminatorSource Illuminator { get; init; }

    public NebulaComponent(
        NebulaDna dna,
        int paletteCatalogVersion,
        string familyId,
        string generatorVersion,
        ulong? shapeSeed = null)
    {
        Dna = dna;
        PaletteCatalogVersion = paletteCatalogVersion;
        // A null family id or generator version is stored as an empty string, so these properties
        // are never null.
        FamilyId = familyId ?? string.Empty;
        GeneratorVersion = generatorVersion ?? string.Empty;
        // A null shape seed leaves the shape to be derived from Dna.
        ShapeSeed = shapeSeed;
    }
}

/// <summary>
/// Where the nebula's warm light comes from and how warm it is.
///
/// Without a source the nebula keeps its palette's hot lobe, so the field is optional
/// and a missing source is not an error.
/// </summary>
public sealed class NebulaIlluminatorSource
{
    /// <summary>Unit vector toward the source, in the same frame as every layer.</summary>
    public SkyDirection Direction { get; }

    /// <summary>Kelvin. Drives the hot lobe the way the palette's own value does.</summary>
    public double TemperatureKelvin { get; }

    public NebulaIlluminatorSource(SkyDirection direction, double temperatureKelvin)
    {
        Direction = direction;
        TemperatureKelvin = temperatureKelvin;
    }

    public bool IsValid()
    {
        // Direction must be a unit vector within 1e-9 on its squared length; a direction of length
        // 2 has squared length 4 and fails.
        return Direction.IsFinite
            && Math.Abs(Direction.SquaredMagnitude - 1.0) <= 1e-9
            && double.IsFinite(TemperatureKelvin)
            && TemperatureKelvin > 0.0;
    }
}

/// <summary>
/// Where the cloud sits and roughly what shape it takes.
///
/// Every field is optional. An absent field is drawn from the seed at composition time,
/// the same way an absent <see cref="NebulaDna.WispCount"/> is, because a request that
/// had to spell all of this out would be a new way to be wrong rather than real control.
/// Only what the field records reaches the seed: it is recorded by what it makes, not how
/// it was composed (a drawn azimuth and the same azimuth written literally leave the same
/// field behind).
/// </summary>
public sealed class NebulaShape
{
    /// <summary>-180..180. Horizon position; what makes left/right legs a matched pair.</summary>
    public double? AzimuthDegrees { get; init; }

    /// <summary>-75..75. Latitude; the label of the pair.</summary>
    public double? ElevationDegrees { get; init; }

    /// <summary>
    /// 1..3, as a multiple of the leg radius. The envelope wraps its entire far edge, so
    /// the centre must sit at least this far from the region centre; the request
    /// validator enforces that relation, not this record.
    /// </summary>
    public const double MinDistance = 1.0;
    /// <summary>
    /// Distance is a multiple of the leg radius, so 2.0 places the centre two leg radii out.
    /// </summary>
    public const double MaxDistance = 3.0;

    public double? Distance { get; init; }

    /// <summary>-180..180. Orientation of the elongation, which otherwise follows Azimuth.</summary>
    public double? EdgeAngleDegrees { get; init; }

    /// <summary>0..0.35 of the outer radius. The overall bend, 'none'/'mild'/'strong'.</summary>
    public double? BendAmplitude { get; init; }

    /// <summary>0.5..3. Number of bends across the ribbon, 'slow'/'waved'/'undulating'.</summary>
    public double? BendHalfWaves { get; init; }

    public bool IsValid()
    {
        static bool In(double? v, double lo, double hi)
        {
            // A null field counts as valid because it is drawn from the seed later; a present
            // value must be finite and inside its range.
            return v is not { } value || (double.IsFinite(value) && value >= lo && value <= hi);
        }

        // Angles include both ends, so -180 and 180 both pass even though they name the same
        // direction.
        return In(AzimuthDegrees, -180.0, 180.0)
            && In(ElevationDegrees, -75.0, 75.0)
            && In(Distance, MinDistance, MaxDistance)
            && In(EdgeAngleDegrees, -180.0, 180.0)
            && In(BendAmplitude, 0.0, 0.35)
            && In(BendHalfWaves, 0.5, 3.0);
    }
}
