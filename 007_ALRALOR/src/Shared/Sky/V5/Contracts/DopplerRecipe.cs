using System;
using System.Collections.Generic;

namespace ALRALOR.Shared.Sky.V5.Contracts;

/// <summary>One knot of a Doppler colour-shift curve: log2 of the Doppler
/// factor, per-channel colour multipliers and a gain.</summary>
public sealed record DopplerKnot(
    double Log2D,
    double Red,
    double Green,
    double Blue,
    double Gain);

public sealed class DopplerRecipe
{
    /// <summary>
    /// Upper bound on knot count enforced by IsValid; construction itself accepts any number.
    /// </summary>
    public const int MaxKnots = 32;

    public DopplerRecipe(string id, int version, bool rollback, IEnumerable<DopplerKnot>? knots = null)
    {
        Id = id ?? string.Empty;
        Version = version;
        Rollback = rollback;
        // The list is copied; the knot records themselves are immutable, so the recipe can't
        // change after construction.
        Knots = new List<DopplerKnot>(knots ?? []).AsReadOnly();
    }

    public string Id { get; }
    public int Version { get; }
    public bool Rollback { get; }
    public IReadOnlyList<DopplerKnot> Knots { get; }

    public static readonly DopplerRecipe Default = new("default", 1, false);

    /// <summary>The fallback id is exactly "default"/v1 and must be knotless;
    /// every other recipe carries 3..32 knots spanning -6..6 with strictly
    /// increasing Log2D and non-decreasing gain, and its knot at Log2D = 0
    /// must be exactly neutral.</summary>
    public bool IsValid()
    {
        if (string.IsNullOrWhiteSpace(Id) || Id.Length > 64 || Version < 1)
        {
            return false;
        }
        // the fallback id "default" is reserved for exactly version 1 and carries no knots.
        if (Id == "default")
        {
            return Version == 1 && Knots.Count == 0;
        }
        // The first and last knots must sit exactly on -6 and 6; a null end knot fails the
        // comparison.
        if (Knots.Count is < 3 or > MaxKnots || Knots[0]?.Log2D != -6 || Knots[^1]?.Log2D != 6)
        {
            return false;
        }

        var neutralFound = false;
        // Starting below -6 lets the first knot at -6 pass the strict-increase test.
        var previousLog = -7d; // strictly increasing => unique
        // Zero start plus the Gain <= 0 test means the first gain must be positive.
        var previousGain = 0d;
        foreach (var knot in Knots)
        {
            if (knot == null || knot.Log2D <= previousLog || knot.Log2D > 6
                || knot.Gain <= 0 || knot.Gain < previousGain || knot.Gain > 64
                || knot.Red <= 0 || knot.Red > 16 || knot.Green <= 0 || knot.Green > 16
                || knot.Blue <= 0 || knot.Blue > 16)
            {
                return false;
            }
            // Exact floating-point comparison: a knot at 1e-12 is not treated as neutral.
            if (knot.Log2D == 0)
            {
                // With strictly increasing Log2D at most one knot can hit 0, so this assignment is
                // final.
                neutralFound = knot.Red == 1 && knot.Green == 1 && knot.Blue == 1 && knot.Gain == 1;
            }
            previousLog = knot.Log2D;
            previousGain = knot.Gain;
        }
        return neutralFound;
    }
}
