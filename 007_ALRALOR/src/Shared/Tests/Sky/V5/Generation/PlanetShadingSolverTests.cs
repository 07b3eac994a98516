/*
 * Turns a solved planet shading into one string, so two solves can be compared by string equality.
 * Scalar fields, seed bytes and the members of each collection go in a fixed order into one flat
 * number list. That list is written out and followed by the named parts, the storm, moon and
 * crater counts, and whether a ring exists.
 */
using System.Globalization;
using System.Text;
using ALRALOR.Shared.Sky.V5.Contracts;
using ALRALOR.Shared.Sky.V5.Generation;

namespace ALRALOR.Shared.Tests.Sky.V5.Generation;

/// <summary>Text form of a solved planet shading, for comparing two solves.</summary>
internal static class PlanetShadingSolverTests
{
    /// <summary>
    /// Every number of the shading, ';'-separated in round-trip form, then '|' and the named
    /// parts (shader class, rocky look, spot style), so equal shadings give equal text.
    /// </summary>
    internal static string Fingerprint(PlanetShading s)
    {
        var numbers = new List<double> { s.InsideLimb, s.BandFrequency, s.BandWarp, s.BandContrast, s.AmbientLight, s.LimbDarkening };
        numbers.AddRange(s.SeedBytes);
        foreach (var c in s.SurfaceColors) numbers.AddRange(new[] { c.R, c.G, c.B });
        foreach (var t in s.Storms) numbers.AddRange(new[] { t.CenterX, t.CenterY, t.Radius, t.Strength, t.RotationCos, t.RotationSin });
        foreach (var m in s.Moons) numbers.AddRange(new[] { m.OffsetX, m.OffsetY, m.RadiusScale, m.Phase, m.Color.R, m.Color.G, m.Color.B });
        foreach (var c in s.Craters) numbers.AddRange(new[] { c.Center.X, c.Center.Y, c.Center.Z, c.Radius, c.Depth, c.Ejecta });
        if (s.Spot is { } p)
            numbers.AddRange(new[] { p.Center.X, p.Center.Y, p.Center.Z, p.SemiMajor, p.Elongation, p.Color.R, p.Color.G, p.Color.B, p.Contrast, p.SwirlPhase, p.Wake });
        if (s.Ring is { } r)
        {
            numbers.AddRange(new[] { r.DensityProfile, r.MaterialProfile, r.ZoneDensity, r.Color.R, r.Color.G, r.Color.B, r.ColorAlpha });
            numbers.AddRange(r.GapCenters);
            numbers.AddRange(r.GapWidths);
        }
        // Writing each double with "R" and the invariant culture keeps the value exact and the
        // decimal point fixed, so any difference in the text means a difference in a value.
        var text = new StringBuilder(string.Join(";", numbers.Select(n => n.ToString("R", CultureInfo.InvariantCulture))));
        // The counts tell apart flat lists of equal length: 42 numbers could be seven storms of
        // six values each or six moons of seven.
        text.Append('|').Append(s.ShaderClass).Append(';').Append(s.RockyLook).Append(';').Append(s.Spot?.Style.ToString() ?? "none")
            .Append(';').Append(s.Storms.Count).Append(';').Append(s.Moons.Count).Append(';').Append(s.Craters.Count).Append(';').Append(s.Ring is not null);
        return text.ToString();
    }
}
