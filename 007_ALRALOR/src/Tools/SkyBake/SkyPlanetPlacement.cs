/*
 * Chooses where a planet sits on the horizon, using a baked sky cube cross. HorizonProfile reads
 * downsampled luminance, averages it into 2° azimuth bins inside a low elevation band, and smooths
 * the result around the circle. Place then scans elevations in tenths of a degree for one where
 * the disc and ring stay inside the camera frame and off the ship band. Next it marks bins as
 * taken when they are bright or near the star or a galaxy. Finally it puts the planet at the
 * centre of the free bin farthest from any taken one. Dir, RotateYaw and Angle share one
 * convention: Y up, and azimuth measured from +Z toward +X.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using ALRALOR.Shared.Sky.V5.Contracts;
using ALRALOR.Shared.Sky.V5.Generation;

namespace ALRALOR.Tools.SkyBake;

// Где на этой земле можно положить планету.
//
// Профиль яркости пояса у горизонта считается по бинам 2°, и планета встаёт в самое
// глубокое тёмное окно — вдали от звезды и галактик, в рамке игровой камеры и не
// на полосе корабля.
public static class SkyPlanetPlacement {
    /// <summary>
    /// HorizonProfile averages only over this elevation band, in degrees; pixels outside it add
    /// nothing to any bin.
    /// </summary>
    public const double BandMinDeg = -5;
    public const double BandMaxDeg = 20;
    /// <summary>
    /// Bin width in degrees. The 180 bins in HorizonProfile and the 179 cap in Bin hold only for
    /// 2°, so all three must change together.
    /// </summary>
    public const double BinDeg = 2;
    /// <summary>
    /// HorizonProfile turns this into a half-width of Math.Round(10 / 4) = 2 bins (2.5 rounds to
    /// even), giving a 5-bin or 10° window. Place also divides its tenth-of-a-degree steps by this
    /// value to get degrees.
    /// </summary>
    public const double SmoothDeg = 10;
    public const double StarExclusionDeg = 35; // from the star
    public const double GalaxyExclusionDeg = 20; // from a galaxy
    /// <summary>
    /// Share of the profile's range above its minimum at which a bin counts as bright: with min 0.1
    /// and max 1.1 the threshold is 0.4.
    /// </summary>
    public const double BrightShare = 0.3;

    /// <summary>
    /// This factor is passed to the EXR reader, and the 4×3 cross check below applies to the size
    /// the reader returns.
    /// </summary>
    private const int DownsampleFactor = 16;

    // 180 бинов по 2° азимута, от 0° по кругу; пиксели вне пояса элевации
    // [BandMinDeg, BandMaxDeg] не считаются.
    public static double[] HorizonProfile(string cubeExrPath) {
        var luminanceAvg = ExrFile.ReadDownsampledLuminance(cubeExrPath, DownsampleFactor, out var w, out var h);
        var face = w / 4;
        // The image must be four square cells wide and three tall: 256×192 gives face 64, while
        // 256×200 throws.
        if (face * 4 != w || face * 3 != h)
            throw new SkyRecipeException($"{cubeExrPath}: not a 4×3 cube cross.");

        const int Bins = 180;
        var sum = new double[Bins];
        var n = new int[Bins];
        for (var py = 0; py < h; py++)
        for (var px = 0; px < w; px++) {
            // Cells outside the cross return -1 and are skipped.
            var idx = SkyCubeLayout.FaceAt(px / face, py / face);
            if (idx < 0) continue;
            // Sampling at +0.5 takes the direction through the middle of the pixel.
            var dir = FaceDirection(idx, face, py % face + 0.5, px % face + 0.5);
            // The clamp keeps Asin from returning NaN when rounding pushes Y slightly past ±1.
            var elevation = Math.Asin(Math.Clamp(dir.Y, -1, 1)) * 180 / Math.PI;
            if (elevation is < BandMinDeg or > BandMaxDeg) continue;
            // Azimuth is atan2(X, Z), the same as in Dir: +Z is 0° and +X is 90°.
            var bin = Bin(Math.Atan2(dir.X, dir.Z) * 180 / Math.PI);
            sum[bin] += luminanceAvg[py * w + px];
            n[bin]++;
        }
        var mean = new double[Bins];
        // A bin that no pixel reached gets 0, so it reads as dark.
        for (var i = 0; i < Bins; i++) mean[i] = n[i] > 0 ? sum[i] / n[i] : 0;
        var half = (int)Math.Round(SmoothDeg / 4);
        var smoothed = new double[Bins];
        for (var i = 0; i < Bins; i++) {
            var s = 0.0;
            for (var j = -half; j <= half; j++)
                s += mean[(i + j + Bins) % Bins];
            smoothed[i] = s / (2 * half + 1);
        }
        return smoothed;
    }

    // Направление пикселя грани в мировых осях.
    public static SkyVec3 FaceDirection(int face, int size, double row, double col) {
        // Pixel coordinates in [0, size] map to [-1, 1]. Each case inverts OnFace in
        // SkyPreviewCube: face 0 gives (1, -v, -u), and OnFace maps that back to (u, v).
        var u = col / size * 2 - 1;
        var v = row / size * 2 - 1;
        var d = face switch {
            0 => new SkyVec3(1, -v, -u),
            1 => new SkyVec3(-1, -v, u),
            2 => new SkyVec3(u, 1, v),
            3 => new SkyVec3(u, -1, -v),
            4 => new SkyVec3(u, -v, 1),
            _ => new SkyVec3(-u, -v, -1),
        };
        // A point on the cube face has length up to √3, so it is normalized.
        return d.Normalized();
    }

    public static PlanetPlacement Place(SkySectorRecipeFile file, string cubeExrPath)
        => Place(file, HorizonProfile(cubeExrPath));

    public static PlanetPlacement Place(SkySectorRecipeFile file, double[] profile) {
        ArgumentNullException.ThrowIfNull(file);
        var recipe = file.Recipe;
        // SingleOrDefault throws when the recipe holds more than one planet; a recipe with none
        // reaches the exception below.
        var planet = recipe.CelestialObjects.SingleOrDefault(o => o.Archetype == CelestialArchetype.Planet)
            ?? throw new SkyRecipeException($"{file.SectorKey}: no planet in the recipe.");
        // The star is the lighting's primary object; Single throws unless exactly one object has
        // that id.
        var star = Unit(recipe.CelestialObjects.Single(o => o.Id == recipe.Lighting.PrimaryCelestialObjectId).Direction);

        var contract = NebulaRecipeBinding.ToGeneratorInput(recipe);
        var region = NebulaRecipeDerivation.DeriveRegion(contract.Region);
        var sector = NebulaRecipeBinding.DeriveSector(contract, region);
        // The nebula axis and every galaxy direction go through the same CubeDirectionOf call,
        // with the derived region and sector, before any angle is measured.
        var nebula = NebulaCubeBaker.CubeDirectionOf(region, sector, region.Axis).Normalized();
        var galaxies = recipe.Galaxies.Select(g =>
            NebulaCubeBaker.CubeDirectionOf(region, sector, new SkyVec3(g.Direction.X, g.Direction.Y, g.Direction.Z))
                .Normalized()).ToList();

        // Multiplying by 180/π converts the angular radius from radians to degrees.
        var r = planet.AngularRadius * 180 / Math.PI;
        // This is the planet's azimuth in the recipe; the ring normal is later yawed by how far
        // the chosen azimuth moves from it.
        var oldAz = Math.Atan2(Unit(planet.Direction).X, Unit(planet.Direction).Z) * 180 / Math.PI;
        var ring = planet.Planet.Rings.FirstOrDefault();

        // Steps are tenths of a degree, so tenths = -35 gives el = -3.5°. The frame test checks
        // the larger of disc radius and ring extent against ±29° (30° minus the 1° margin). The
        // ship test uses only the disc, which must lie above -6.5° or below -19.1°.
        bool Fits(int tenths) {
            var el = tenths / SmoothDeg;
            var ringExtent = ring == null ? 0.0
                : ring.OuterRadius * r * Math.Abs(Unit(ring.Normal).Dot(Dir(oldAz, el)));
            var extent = Math.Max(r, ringExtent);
            var vertical = el + extent <= 30 - FrameMarginDeg && el - extent >= -30 + FrameMarginDeg;
            var clear = el - r >= ShipTopDeg + ShipClearanceDeg || el + r <= ShipBottomDeg - ShipClearanceDeg;
            return vertical && clear;
        }

        // От нуля: вниз, пока помещается весь диск с кольцом, иначе вверх до первого такого места.
        int start;
        // Example: a 3° disc with no ring fits at 0. The loop walks down until el - 3 would drop
        // below -6.5, stopping at start = -35 (-3.5°). The search goes upward, to at most 30.0°,
        // only when 0 fails.
        if (Fits(0)) { start = 0; while (start - 1 >= -300 && Fits(start - 1)) start--; }
        else {
            start = 1;
            while (start <= 300 && !Fits(start)) start++;
            // No elevation from 0.1° to 30.0° fits.
            if (start > 300) throw new SkyRecipeException($"{file.SectorKey}: the planet does not fit the game camera frame.");
        }
        var elevation = start / SmoothDeg;

        var allowed = new List<string>();
        // Lists every maximal run of fitting elevations in [-30°, 30°] as "a…b°"; a run starts
        // where the previous step does not fit. The list is only reported and does not change the
        // chosen elevation.
        for (var tenths = -300; tenths <= 300; tenths++)
            if (Fits(tenths) && (tenths <= -300 || !Fits(tenths - 1))) {
                var end = tenths;
                while (end + 1 <= 300 && Fits(end + 1)) end++;
                allowed.Add(FormattableString.Invariant($"{tenths / SmoothDeg:0.0}…{end / SmoothDeg:0.0}°"));
            }

        var count = profile.Length;
        // A flat profile makes the threshold equal the minimum, so every bin is taken and the
        // no-window exception fires. An empty profile makes Min throw.
        var threshold = profile.Min() + BrightShare * (profile.Max() - profile.Min());
        var taken = new bool[count];
        for (var i = 0; i < count; i++) {
            // Star and galaxy distances are measured at the bin centre and the chosen elevation,
            // not at 0°.
            var d = Dir((i + 0.5) * BinDeg, elevation);
            taken[i] = profile[i] >= threshold
                || Angle(d, star) < StarExclusionDeg
                || galaxies.Any(g => Angle(d, g) < GalaxyExclusionDeg);
        }

        // Самое глубокое окно: свободный бин, дальше всех от занятых.
        var bestCenter = -1;
        var bestDepth = -1.0;
        // Depth is the distance in degrees to the nearest taken bin on either side. Example: with
        // bins 10..20 free and bins 9 and 21 taken, bin 15 has depth 6 × 2 = 12°. Depth stays
        // infinite when no bin is taken, and the strict > keeps the lowest index on ties.
        for (var i = 0; i < count; i++) {
            if (taken[i]) continue;
            var depth = double.PositiveInfinity;
            for (var step = 1; step <= count / 2; step++)
                if (taken[(i + step) % count] || taken[(i - step + count) % count]) {
                    depth = step * BinDeg;
                    break;
                }
            if (depth > bestDepth) {
                bestDepth = depth;
                bestCenter = i;
            }
        }
        if (bestCenter < 0) throw new SkyRecipeException($"{file.SectorKey}: no dark window on the horizon.");

        // Counts the free run through the centre, first forward including the centre, then
        // backward. When every bin is free, both loops run fully (2·count - 1), which the Math.Min
        // below caps.
        var width = 0;
        for (var step = 0; step < count && !taken[(bestCenter + step) % count]; step++) width++;
        for (var step = 1; step < count && !taken[(bestCenter - step + count) % count]; step++) width++;

        // Bin centres fall in (0°, 360°); the result reports them in (-180°, 180°].
        var azimuth = (bestCenter + 0.5) * BinDeg;
        var direction = Dir(azimuth, elevation);
        // Yawing the ring normal by the azimuth change keeps it in the same relation to the
        // planet's direction, since RotateYaw(Dir(a, e), d) equals Dir(a + d, e).
        var ringNormal = ring == null
            ? (SkyVec3?)null
            : RotateYaw(Unit(ring.Normal), azimuth - oldAz);

        return new PlanetPlacement {
            SectorKey = file.SectorKey,
            AzimuthDeg = azimuth > 180 ? azimuth - 360 : azimuth,
            ElevationDeg = elevation,
            Direction = direction,
            RingNormal = ringNormal,
            WindowWidthDeg = Math.Min(width, count) * BinDeg,
            NebulaDistanceDeg = Angle(direction, nebula),
            StarDistanceDeg = Angle(direction, star),
            AllowedElevations = string.Join(" ∪ ", allowed),
            Profile = profile,
        };
    }

    // Y вверх; азимут отсчитывается от +Z к +X.
    public static SkyVec3 Dir(double azimuthDeg, double elevationDeg) {
        // Dir(90, 0) = (1, 0, 0) and Dir(0, 90) = (0, 1, 0).
        var a = azimuthDeg * Math.PI / 180;
        var e = elevationDeg * Math.PI / 180;
        return new SkyVec3(Math.Cos(e) * Math.Sin(a), Math.Sin(e), Math.Cos(e) * Math.Cos(a));
    }

    public static SkyVec3 RotateYaw(SkyVec3 v, double degrees) {
        var a = degrees * Math.PI / 180;
        var c = Math.Cos(a);
        var s = Math.Sin(a);
        // Rotates about Y in the same sense as azimuth: (0, 0, 1) turned by 90° gives (1, 0, 0).
        return new SkyVec3(v.X * c + v.Z * s, v.Y, -v.X * s + v.Z * c);
    }

    /// <summary>
    /// The clamp keeps Acos defined when rounding puts the dot product just past ±1; the result is
    /// in degrees.
    /// </summary>
    public static double Angle(SkyVec3 a, SkyVec3 b)
        => Math.Acos(Math.Clamp(a.Normalized().Dot(b.Normalized()), -1, 1)) * 180 / Math.PI;

    /// <summary>
    /// Wraps negative azimuths into [0, 360) before dividing: -90° becomes 270°, which is bin 135.
    /// </summary>
    private static int Bin(double azimuthDeg) => Math.Min((int)((azimuthDeg % 360 + 360) % 360 / BinDeg), 179);

    private static SkyVec3 Unit(SkyDirection d) => new SkyVec3(d.X, d.Y, d.Z).Normalized();

    // Половина вертикального угла обзора игровой камеры.
    public const double HalfVerticalFovDeg = 30;
    // Поле от края кадра игровой камеры.
    public const double FrameMarginDeg = 1;
    // Полоса корабля в кадре по элевации.
    public const double ShipTopDeg = -7;
    public const double ShipBottomDeg = -18.6;
    // Зазор между диском планеты и полосой корабля.
    public const double ShipClearanceDeg = 0.5;

    /// <summary>
    /// Prints the table row, then the direction and ring normal in round-trip "R" format with
    /// invariant culture, or "—" when there is no ring.
    /// </summary>
    public static string Describe(PlanetPlacement p) => string.Join(Environment.NewLine,
        p.TableRow(),
        $"  direction: [{string.Join(", ", new[] { p.Direction.X, p.Direction.Y, p.Direction.Z }.Select(v => v.ToString("R", CultureInfo.InvariantCulture)))}]",
        "  ring normal: " + (p.RingNormal is { } n
            ? "[" + string.Join(", ", new[] { n.X, n.Y, n.Z }.Select(v => v.ToString("R", CultureInfo.InvariantCulture))) + "]"
            : "—"));
}
