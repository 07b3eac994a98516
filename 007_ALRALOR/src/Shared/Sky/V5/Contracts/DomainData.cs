namespace ALRALOR.Shared.Sky.V5.Contracts;

/// <summary>
/// Bounds on the constellation request the composition pipeline derives from a seed.
/// Nothing here reads access, trip or budget state: the same seed must build the same
/// request everywhere, so the limits are fixed rather than negotiated.
/// </summary>
public sealed class ConstellationLayout
{
    public int GroupCount { get; }
    public int MinStars { get; }
    public int MaxStars { get; }
    public double MagnitudeLimit { get; }
    public double MinSpacingDegrees { get; }
    public double MaxSpacingDegrees { get; }
    public double MinGroupSeparationDegrees { get; }
    public ConstellationFigures Figures { get; }

    public ConstellationLayout(
        int groupCount,
        int minStars,
        int maxStars,
        double magnitudeLimit,
        double minSpacingDegrees,
        double maxSpacingDegrees,
        double minGroupSeparationDegrees,
        ConstellationFigures figures)
    {
        // The constructor stores values unchecked; IsValid has to be called before the layout is
        // used.
        GroupCount = groupCount;
        MinStars = minStars;
        MaxStars = maxStars;
        MagnitudeLimit = magnitudeLimit;
        MinSpacingDegrees = minSpacingDegrees;
        MaxSpacingDegrees = maxSpacingDegrees;
        MinGroupSeparationDegrees = minGroupSeparationDegrees;
        Figures = figures;
    }

    /// <summary>Named figures exist and nothing unnamed is present.</summary>
    public bool IsStructurallyValid()
    {
        // Rejects an empty set and any bit outside All, so a cast integer carrying stray flags
        // fails.
        return Figures != ConstellationFigures.None
            && (Figures & ~ConstellationFigures.All) == ConstellationFigures.None;
    }

    public bool IsValid()
    {
        // Each group holds 4 to 12 stars with MinStars no greater than MaxStars; a 4..9 request
        // passes and a 3..9 request fails.
        return IsStructurallyValid()
            && GroupCount >= 1
            && GroupCount <= 200
            && MinStars >= 4
            && MaxStars <= 12
            && MinStars <= MaxStars
            && double.IsFinite(MagnitudeLimit)
            && MagnitudeLimit > 0.0
            && MagnitudeLimit < 9.0
            && double.IsFinite(MinSpacingDegrees)
            && double.IsFinite(MaxSpacingDegrees)
            && MinSpacingDegrees > 0.0
            && MinSpacingDegrees <= MaxSpacingDegrees
            && MaxSpacingDegrees <= 20.0
            && double.IsFinite(MinGroupSeparationDegrees)
            && MinGroupSeparationDegrees >= 0.0
            && MinGroupSeparationDegrees <= 60.0;
    }

    /// <summary>
    /// The standard seed derivation.
    /// </summary>
    public static readonly ConstellationLayout Default = new ConstellationLayout(
        groupCount: 46,
        minStars: 4,
        maxStars: 9,
        magnitudeLimit: 5.0,
        minSpacingDegrees: 2.5,
        maxSpacingDegrees: 6.0,
        minGroupSeparationDegrees: 14.0,
        figures: ConstellationFigures.All);
}

/// <summary>
/// Speed-driven deep-sky parameters. Speed is the only value that may reach a renderer;
/// these remain domain inputs resolved before the adapter boundary.
/// </summary>
public sealed class BraraRoParameters
{
    /// <summary>
    /// Highest floor glow the ambient model accepts.
    /// </summary>
    public const double MaxFloorGlow = 0.25;

    public double ColdDustShare { get; }
    public double FloorGlow { get; }
    public double FloorGlowWarmAddition { get; }
    public double GlowThreshold { get; }
    public double GlowWeight { get; }
    public bool GlowInWebGl { get; }
    public int WebGlComponentDivisor { get; }

    public BraraRoParameters(
        double coldDustShare,
        double floorGlow,
        double floorGlowWarmAddition,
        double glowThreshold,
        double glowWeight,
        bool glowInWebGl,
        int webGlComponentDivisor)
    {
        // Values are stored unchecked; IsValid carries every range rule.
        ColdDustShare = coldDustShare;
        FloorGlow = floorGlow;
        FloorGlowWarmAddition = floorGlowWarmAddition;
        GlowThreshold = glowThreshold;
        GlowWeight = glowWeight;
        GlowInWebGl = glowInWebGl;
        WebGlComponentDivisor = webGlComponentDivisor;
    }

    /// <summary>Copies with the named fields replaced, for building alternative profiles.</summary>
    public BraraRoParameters With(
        double? coldDustShare = null,
        double? floorGlow = null,
        double? floorGlowWarmAddition = null,
        double? glowThreshold = null,
        double? glowWeight = null,
        bool? glowInWebGl = null,
        int? webGlComponentDivisor = null)
    {
        // Every unnamed argument falls back to the current value, so With() with no arguments
        // returns an equal copy.
        return new BraraRoParameters(
            coldDustShare ?? ColdDustShare,
            floorGlow ?? FloorGlow,
            floorGlowWarmAddition ?? FloorGlowWarmAddition,
            glowThreshold ?? GlowThreshold,
            glowWeight ?? GlowWeight,
            glowInWebGl ?? GlowInWebGl,
            webGlComponentDivisor ?? WebGlComponentDivisor);
    }

    /// <summary>
    /// Finite and inside the accepted bounds.
    /// </summary>
    public bool IsValid()
    {
        // InRange fails on NaN and infinity, so a non-finite value can never pass through its
        // bounds check.
        return InRange(ColdDustShare, 0.0, 1.0)
            && InRange(FloorGlow, 0.0, MaxFloorGlow)
            && InRange(FloorGlowWarmAddition, 0.0, 1.0)
            && double.IsFinite(GlowThreshold) && GlowThreshold > 0.0 && GlowThreshold <= 1e6
            && InRange(GlowWeight, 0.0, 1.0)
            && WebGlComponentDivisor is 1 or 2 or 4;
    }

    private static bool InRange(double v, double lo, double hi)
    {
        return double.IsFinite(v) && v >= lo && v <= hi;
    }

    /// <summary>
    /// Default sets floor glow to 0 with a warm addition of 0.0775, both inside their accepted
    /// bounds.
    /// </summary>
    public static readonly BraraRoParameters Default = new BraraRoParameters(
        coldDustShare: 1.0,
        floorGlow: 0.0,
        floorGlowWarmAddition: 0.0775,
        glowThreshold: 45.0,
        glowWeight: 0.20,
        glowInWebGl: true,
        webGlComponentDivisor: 1);
}
