/*
 * A NebulaFamily record holds one palette as hex color strings plus numeric weights, and
 * NebulaPaletteCatalog fixes named families into two versioned lists. Lookups take a version and
 * an exact family name. Families throws for an unknown version, TryGet reports false for an
 * unknown version or name, and Get converts that false into an exception. Names are scoped to
 * their version, so a v1 family is not found under version 2.
 */
namespace ALRALOR.Shared.Sky.V5.Contracts;

/// <summary>One nebula palette family: anchor colors, emission tints, dust and star density.</summary>
public sealed record NebulaFamily(
    string Name,
    IReadOnlyList<string> Anchor,
    string NebulaHalpha,
    string NebulaOxygen,
    string NebulaHaze,
    string Dust,
    string Band,
    double HotFraction,
    double StarDensity,
    double Saturation,
    string Ambient);

/// <summary>Versioned catalogue of nebula palette families.</summary>
public static class NebulaPaletteCatalog
{
    /// <summary>
    /// Current has the value 1, the same as Version1, so code asking for Families(Current) receives
    /// the v1 list.
    /// </summary>
    public const int Version1 = 1;
    public const int Current = 1;
    public const int Version2 = 2;

    // The pinned v1 families remain the planned default.
    public static readonly NebulaFamily IndigoDust = new NebulaFamily(
        Name: "IndigoDust",
        Anchor: new[] { "#0f0d2b", "#1d1238", "#0b1630" },
        NebulaHalpha: "#d0629c",
        NebulaOxygen: "#6d8cf0",
        NebulaHaze: "#6c58b0",
        Dust: "#4a3658",
        Band: "#b0a2c8",
        HotFraction: 0.14,
        StarDensity: 1.0,
        Saturation: 1.00,
        Ambient: "#16142e");

    /// <summary>
    /// Second and last member of the v1 list below; order in the list is the order TryGet scans.
    /// </summary>
    public static readonly NebulaFamily PetrolNight = new NebulaFamily(
        Name: "PetrolNight",
        Anchor: new[] { "#06191d", "#0a2428", "#0b1820" },
        NebulaHalpha: "#86b4a2",
        NebulaOxygen: "#4fb6c4",
        NebulaHaze: "#3f7d7c",
        Dust: "#26383a",
        Band: "#9fb8b0",
        HotFraction: 0.30,
        StarDensity: 0.85,
        Saturation: 0.78,
        Ambient: "#0c1e22");

    /// <summary>The v1 catalogue.</summary>
    private static readonly IReadOnlyList<NebulaFamily> V1 = new[]
    {
        IndigoDust,
        PetrolNight
    };

    // Each family is internally consistent: the band and both emission temperatures sit
    // in one tonal place rather than mixing unrelated colors.
    public static readonly NebulaFamily Amber = new NebulaFamily(
        Name: "Amber",
        Anchor: new[] { "#221a0e", "#2a2112", "#1e180e" },
        NebulaHalpha: "#e8a07a",
        NebulaOxygen: "#e8c890",
        NebulaHaze: "#5a4a28",
        Dust: "#8a6a40",
        Band: "#d4c098",
        HotFraction: 0.10,
        StarDensity: 1.0,
        Saturation: 0.85,
        Ambient: "#261e12");

    /// <summary>
    /// Like the other v2 families, Azure is reachable only by passing Version2.
    /// </summary>
    public static readonly NebulaFamily Azure = new NebulaFamily(
        Name: "Azure",
        Anchor: new[] { "#08122a", "#0c1a36", "#071028" },
        NebulaHalpha: "#5a9cf0",
        NebulaOxygen: "#6cc0ff",
        NebulaHaze: "#4a78c8",
        Dust: "#24345e",
        Band: "#a8bcd8",
        HotFraction: 0.35,
        StarDensity: 1.3,
        Saturation: 1.05,
        Ambient: "#0c1630");

    public static readonly NebulaFamily Crimson = new NebulaFamily(
        Name: "Crimson",
        Anchor: new[] { "#16060a", "#200a10", "#12070c" },
        NebulaHalpha: "#e04a4a",
        NebulaOxygen: "#f09a7a",
        NebulaHaze: "#8a2a3a",
        Dust: "#4a2026",
        Band: "#d0a0a0",
        HotFraction: 0.06,
        StarDensity: 0.6,
        Saturation: 0.95,
        Ambient: "#1a0a0e");

    public static readonly NebulaFamily Emerald = new NebulaFamily(
        Name: "Emerald",
        Anchor: new[] { "#06180e", "#0a2214", "#08160f" },
        NebulaHalpha: "#5ad08a",
        NebulaOxygen: "#a0f0c8",
        NebulaHaze: "#2f8a5c",
        Dust: "#203a2a",
        Band: "#a8c8b0",
        HotFraction: 0.22,
        StarDensity: 0.85,
        Saturation: 0.9,
        Ambient: "#0a1e14");

    /// <summary>The v2 catalogue: Amber, Azure, Crimson and Emerald.</summary>
    private static readonly IReadOnlyList<NebulaFamily> V2 = new[]
    {
        Amber,
        Azure,
        Crimson,
        Emerald
    };

    public static bool IsKnownVersion(int version)
    {
        // Only 1 and 2 are known; 0, negatives and 3 or higher all return false.
        return version == Version1 || version == Version2;
    }

    /// <summary>Families of a known version. Unknown versions throw rather than guess.</summary>
    public static IReadOnlyList<NebulaFamily> Families(int version)
    {
        // The Version2 arm is listed first, but order does not matter because the arms are
        // distinct constants; any other value throws ArgumentOutOfRangeException carrying the
        // rejected version.
        return version switch
        {
            Version2 => V2,
            Version1 => V1,
            _ => throw new ArgumentOutOfRangeException(
                nameof(version), version, "Unknown nebula palette catalog version.")
        };
    }

    /// <summary>
    /// Selects a family by stable identity within the families of the requested version.
    /// </summary>
    public static bool TryGet(int version, string familyId, out NebulaFamily family)
    {
        // An out parameter must be assigned on every path, so it starts as null with the nullable
        // warning suppressed; callers must check the return value before reading it.
        family = null!;
        // The version check runs before Families, so an unknown version yields false instead of
        // the exception Families would throw.
        if (!IsKnownVersion(version) || familyId == null)
            return false;

        // Linear scan in list order, and the first matching name wins.
        foreach (var candidate in Families(version))
        {
            // Ordinal comparison is case-sensitive: TryGet(2, "Amber", …) succeeds, while "amber"
            // fails, and so does "Amber" under version 1.
            if (string.Equals(candidate.Name, familyId, StringComparison.Ordinal))
            {
                family = candidate;
                return true;
            }
        }

        return false;
    }

    /// <summary>Family by identity, throwing on an unknown id.</summary>
    public static NebulaFamily Get(int version, string familyId)
    {
        // Reuses TryGet and reports the rejected id in the exception, including a null id or an id
        // that exists only in another version.
        if (!TryGet(version, familyId, out var family))
            throw new ArgumentOutOfRangeException(nameof(familyId), familyId,
                "Unknown nebula family.");
        return family;
    }
}
