using System.Collections.ObjectModel;
using ALRALOR.Shared.Sky.V5.Contracts;

namespace ALRALOR.Shared.Sky.V5.Generation;

using Math = System.Math;

/// <summary>One authored ring of a planet, with its material resolved.</summary>
public sealed record PlanetRingInput(RingMaterialProfile Material, double Opacity);

public sealed record PlanetStormShading(double CenterX, double CenterY, double Radius, double Strength, double RotationCos, double RotationSin);

public sealed record PlanetMoonShading(double OffsetX, double OffsetY, double RadiusScale, double Phase, SkyColor Color);

public sealed record PlanetCraterShading(SkyVec3 Center, double Radius, double Depth, double Ejecta);

/// <summary>The great spot of a gas giant, in the disk frame (Y up the pole, Z toward the viewer).</summary>
public sealed record PlanetSpotShading(PlanetSpotStyle Style, SkyVec3 Center, double SemiMajor, double Elongation,
    SkyColor Color, double Contrast, double SwirlPhase, double Wake);

/// <summary>Shader parameters of a planet's ring system.</summary>
public sealed record PlanetRingShading(double DensityProfile, double MaterialProfile, double ZoneDensity, SkyColor Color,
    double ColorAlpha, IReadOnlyList<double> GapCenters, IReadOnlyList<double> GapWidths);

/// <summary>The v4 planet shader parameters of one planet, solved from its profile, seed, rings and light.</summary>
public sealed class PlanetShading
{
    public PlanetShaderClass ShaderClass { get; init; }
    public double InsideLimb { get; init; }
    public IReadOnlyList<double> SeedBytes { get; init; } = Array.Empty<double>();
    public IReadOnlyList<SkyColor> SurfaceColors { get; init; } = Array.Empty<SkyColor>();
    public double BandFrequency { get; init; }
    public double BandWarp { get; init; }
    public double BandContrast { get; init; }
    public double AmbientLight { get; init; }
    public double LimbDarkening { get; init; }
    public IReadOnlyList<PlanetStormShading> Storms { get; init; } = Array.Empty<PlanetStormShading>();
    public IReadOnlyList<PlanetMoonShading> Moons { get; init; } = Array.Empty<PlanetMoonShading>();
    public IReadOnlyList<PlanetCraterShading> Craters { get; init; } = Array.Empty<PlanetCraterShading>();
    public PlanetRockyLook RockyLook { get; init; }
    public PlanetSpotShading? Spot { get; init; }
    public PlanetRingShading? Ring { get; init; }
}

/// <summary>
/// Deterministic solver of the planet shader parameters: the same profile, seed, rings and disk-frame
/// light always give the same shading, another seed another pattern.
/// </summary>
public static class PlanetShadingSolver
{
    public const int MaxStorms = 3, MaxMoons = 2, MaxCraters = 12;

    public static PlanetShading Solve(PlanetSurfaceProfile profile, ulong seed, IReadOnlyList<PlanetRingInput> rings, SkyVec3 diskLight)
    {
        if (profile is null) throw new ArgumentNullException(nameof(profile));
        rings ??= Array.Empty<PlanetRingInput>();
        // All random draws below come from this one stream in a fixed order. Adding, removing or
        // reordering a draw changes every later value for the same seed.
        var rng = new CelestialRandom(seed ^ 0x5348_4144_494E_4731UL);
        // A zero-length light falls back to +Z, toward the viewer.
        SkyVec3 light = diskLight.Norm() > 1e-9 ? diskLight.Normalized() : new SkyVec3(0, 0, 1);

        PlanetShaderClass shader = profile.MaterialClass switch
        {
            PlanetMaterialClass.GasGiant => PlanetShaderClass.GasGiant,
            PlanetMaterialClass.CloudIce => PlanetShaderClass.CloudIce,
            _ => PlanetShaderClass.RockyDust,
        };
        bool rocky = shader == PlanetShaderClass.RockyDust;

        var seedBytes = new double[4];
        // These are the four lowest bytes of the seed, each 0..255. Example: seed 0x0102 gives [2,
        // 1, 0, 0].
        for (int i = 0; i < 4; i++) seedBytes[i] = (seed >> (8 * i)) & 0xFF;

        var storms = new List<PlanetStormShading>();
        // The authored count is capped at MaxStorms; a zero or negative count adds none.
        for (int i = 0; i < Math.Min(profile.StormCount, MaxStorms); i++)
        {
            double angle = rng.Range(0, 2 * Math.PI);
            storms.Add(new PlanetStormShading(rng.Range(-0.6, 0.6), rng.Range(-0.6, 0.6), rng.Range(0.05, 0.14),
                rng.Range(0.4, 1.0), Math.Cos(angle), Math.Sin(angle)));
        }

        var craters = new List<PlanetCraterShading>();
        for (int i = 0; i < Math.Min(profile.CraterCount, MaxCraters); i++)
        {
            // A uniform z in [−1, 1] with a uniform azimuth gives a point uniformly distributed on
            // the unit sphere. r is the circle radius at height z.
            double z = rng.Range(-1, 1), phi = rng.Range(0, 2 * Math.PI), r = Math.Sqrt(1 - z * z);
            craters.Add(new PlanetCraterShading(new SkyVec3(r * Math.Cos(phi), r * Math.Sin(phi), z),
                rng.Range(0.04, 0.16), rng.Range(0.3, 0.8), rng.Range(0.0, 1.0)));
        }

        PlanetSpotShading? spot = null;
        if (profile.GreatSpot != PlanetSpotStyle.None)
        {
            // Southern, on the lit side: toward the light's azimuth at a low southern latitude.
            double azimuth = Math.Atan2(light.X, light.Z) + rng.Range(-0.25, 0.25);
            double latitude = -rng.Range(0.12, 0.35);
            var center = new SkyVec3(Math.Cos(latitude) * Math.Sin(azimuth), Math.Sin(latitude), Math.Cos(latitude) * Math.Cos(azimuth));
            // The spot must face the light with a cosine above 0.45; otherwise it is re-placed.
            if (center.Dot(light) <= 0.45)
            {
                // A light high above the pole: lean the spot toward it, staying southern.
                var lit = new SkyVec3(light.X, Math.Min(light.Y, 0) - 0.05, light.Z);
                // Y is forced to at most −0.05, so the spot stays southern. The fixed fallback
                // covers a light pointing straight up the pole.
                center = lit.Norm() > 1e-9 ? lit.Normalized() : new SkyVec3(0, -0.05, 1).Normalized();
            }
            SkyColor colour = profile.GreatSpot == PlanetSpotStyle.Rust
                ? new SkyColor(0.42, 0.14, 0.06)
                : new SkyColor(0.78, 0.72, 0.58);
            spot = new PlanetSpotShading(profile.GreatSpot, center, rng.Range(0.10, 0.16), rng.Range(1.5, 2.2), colour,
                rng.Range(0.5, 0.8), rng.Range(0, 2 * Math.PI), rng.Range(0.2, 0.6));
        }

        var moons = new List<PlanetMoonShading>();
        // For a draw in [0, 1), scaling by MaxMoons + 1 and truncating gives 0, 1 or 2 moons.
        int moonCount = (int)(rng.Next01() * (MaxMoons + 1));
        for (int i = 0; i < moonCount; i++)
        {
            double side = rng.Next01() < 0.5 ? -1 : 1;
            double y = rng.Range(-0.5, 0.5);
            // Moons keep clear of the spot's height.
            if (spot != null && Math.Abs(y - spot.Center.Y) < 0.3) y = spot.Center.Y + (y >= spot.Center.Y ? 0.3 : -0.3);
            double grey = rng.Range(0.35, 0.6);
            moons.Add(new PlanetMoonShading(side * rng.Range(1.4, 2.2), y, rng.Range(0.08, 0.16), rng.Range(0, 1),
                new SkyColor(grey, grey * 0.97, grey * 0.93)));
        }

        PlanetRingShading? ring = null;
        if (rings.Count > 0)
        {
            // Only the first authored ring shapes the shading; further rings are not used.
            PlanetRingInput first = rings[0];
            double g0 = rng.Range(0.35, 0.55), g1 = rng.Range(0.65, 0.85);
            ring = new PlanetRingShading(first.Material.DensityProfile, first.Material.MaterialProfile,
                rng.Range(0.5, 0.9), first.Material.Color, Math.Clamp(first.Opacity, 0, 1),
                new[] { g0, g1 }, new[] { rng.Range(0.02, 0.05), rng.Range(0.01, 0.03) });
        }

        return new PlanetShading
        {
            ShaderClass = shader,
            InsideLimb = shader == PlanetShaderClass.GasGiant ? 0.985 : shader == PlanetShaderClass.CloudIce ? 0.99 : 1.0,
            SeedBytes = seedBytes,
            SurfaceColors = profile.Palette,
            BandFrequency = profile.BandFrequency,
            BandWarp = profile.BandWarp,
            BandContrast = profile.BandContrast,
            AmbientLight = rocky ? 0.03 : 0.05,
            LimbDarkening = rocky ? 0.2 : 0.45,
            Storms = new ReadOnlyCollection<PlanetStormShading>(storms),
            Moons = new ReadOnlyCollection<PlanetMoonShading>(moons),
            Craters = new ReadOnlyCollection<PlanetCraterShading>(craters),
            RockyLook = rocky ? profile.RockyLook : PlanetRockyLook.V4,
            Spot = spot,
            Ring = ring,
        };
    }
}

public static partial class CelestialObjectsGenerator
{
    /// <summary>
    /// The star's colour, brightest channel 1: the appearance's authored colour when it has one,
    /// else the blackbody key-light colour of its temperature.
    /// </summary>
    public static SkyColor StarColor(CelestialObject o, out bool authored)
    {
        if (o is null) throw new ArgumentNullException(nameof(o));
        authored = o.Appearance?.AuthoredColor is not null;
        if (!authored) return KeyLightColor(o.Emission.TemperatureKelvin);
        SkyColor c = o.Appearance!.AuthoredColor!.Value;
        // This scales the colour so its brightest channel is 1. Example: (0.5, 0.25, 0) becomes
        // (1, 0.5, 0).
        double max = Math.Max(c.R, Math.Max(c.G, c.B));
        return new SkyColor(c.R / max, c.G / max, c.B / max);
    }
}
