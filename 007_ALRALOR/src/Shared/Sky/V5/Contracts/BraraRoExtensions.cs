/*
 * Immutable value holders for the smooth atmosphere background: a linear RGB color, single smooth
 * layers, a seeded set of those layers, and a seeded faint-star population. Constructors store
 * their arguments as given, with no range checks. Null strings become empty strings, and
 * SmoothBackground copies the supplied layers into its own read-only list, so later changes to the
 * caller's sequence do not reach it.
 */
namespace ALRALOR.Shared.Sky.V5.Contracts;

// SmoothBackgroundLayerKind: the built copy is the byte enum in SkyModels.cs.

/// <summary>Linear color in the renderer-independent sky space.</summary>
public readonly struct SkyColor : IEquatable<SkyColor>
{
    public double R { get; }
    public double G { get; }
    public double B { get; }

    public SkyColor(double r, double g, double b)
    {
        R = r;
        G = g;
        B = b;
    }

    /// <summary>
    /// False as soon as any one channel is NaN or positive or negative infinity.
    /// </summary>
    public bool IsFinite => double.IsFinite(R) && double.IsFinite(G) && double.IsFinite(B);
    /// <summary>
    /// Uses double.Equals per channel rather than ==, so two colors with NaN in the same channel
    /// still compare equal, and 0.0 equals -0.0.
    /// </summary>
    public bool Equals(SkyColor other) => R.Equals(other.R) && G.Equals(other.G) && B.Equals(other.B);
    public override bool Equals(object obj) => obj is SkyColor other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(R, G, B);
}

/// <summary>One source-traceable smooth field inside the atmosphere envelope.</summary>
public sealed class SmoothBackgroundLayer
{
    public string Id { get; }
    public SmoothBackgroundLayerKind Kind { get; }
    public SkyDirection Direction { get; }
    public double AngularRadius { get; }
    public double Intensity { get; }
    public SkyColor Color { get; }

    public SmoothBackgroundLayer(
        string id,
        SmoothBackgroundLayerKind kind,
        SkyDirection direction,
        double angularRadius,
        double intensity,
        SkyColor color)
    {
        // Null ids are normalized to empty, so Id is never null for a constructed layer.
        Id = id ?? string.Empty;
        Kind = kind;
        Direction = direction;
        AngularRadius = angularRadius;
        Intensity = intensity;
        Color = color;
    }
}

/// <summary>Deterministic intent for the remaining smooth atmosphere category.</summary>
public sealed class SmoothBackground
{
    public string ProfileId { get; }
    public ulong Seed { get; }
    public IReadOnlyList<SmoothBackgroundLayer> Layers { get; }

    public SmoothBackground(string profileId, ulong seed, IEnumerable<SmoothBackgroundLayer> layers)
    {
        ProfileId = profileId ?? string.Empty;
        Seed = seed;
        // The snapshot is taken here, at construction, not lazily.
        Layers = Copy(layers);
    }

    /// <summary>
    /// Materializes the sequence into a new List and wraps it read-only; a null sequence gives an
    /// empty list, while null elements inside it are kept as they are.
    /// </summary>
    private static IReadOnlyList<SmoothBackgroundLayer> Copy(IEnumerable<SmoothBackgroundLayer> values)
    {
        return new System.Collections.ObjectModel.ReadOnlyCollection<SmoothBackgroundLayer>(
            new List<SmoothBackgroundLayer>(values ?? Array.Empty<SmoothBackgroundLayer>()));
    }
}

/// <summary>Universal unnamed faint-star field covering the whole sphere.</summary>
public sealed class FaintStarField
{
    public ulong Seed { get; }
    public int PopulationCount { get; }
    public double MinimumMagnitude { get; }
    public double MaximumMagnitude { get; }

    public FaintStarField(
        ulong seed,
        int populationCount,
        double minimumMagnitude,
        double maximumMagnitude)
    {
        Seed = seed;
        PopulationCount = populationCount;
        MinimumMagnitude = minimumMagnitude;
        MaximumMagnitude = maximumMagnitude;
    }
}
