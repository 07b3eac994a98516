/*
 * Holds six RGB float cube faces, each with a mip chain, and renders byte RGB previews: the 4×3
 * cross at one exact mip level, a perspective camera frame, and an equirectangular panorama. Frame
 * and Panorama turn each pixel into a direction and find its face and face coordinates. They then
 * pick a mip level from the pixel's footprint and sample trilinearly. Every output byte goes
 * through SkyDisplay.ScreenByte, and rows render in parallel, each writing only its own slice.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using ALRALOR.Shared.Sky.V5.Generation;

namespace ALRALOR.Tools.SkyBake;

// Шесть граней в памяти с цепочкой mip-уровней: развёртка крестом, кадр камеры
// и панорама с трилинейной выборкой.
public sealed class SkyPreviewCube {
    /// <summary>
    /// Level k is read as (Size &gt;&gt; k)² pixels of three floats, row-major.
    /// </summary>
    private readonly System.Collections.Generic.IReadOnlyList<float[]>[] _levels;  // [face][mip], mip 0 — полный
    public int Size { get; }

    public SkyPreviewCube(System.Collections.Generic.IReadOnlyList<float[]> faces, int size) {
        if (faces == null || faces.Count != 6) throw new ArgumentException("Six faces expected.", nameof(faces));
        Size = size;
        _levels = new IReadOnlyList<float[]>[faces.Count];
        for (var f = 0; f < faces.Count; f++) _levels[f] = CubeMips.Build(faces[f], size);
    }

    /// <summary>
    /// The count comes from face 0.
    /// </summary>
    public int LevelCount => _levels[0].Count;

    // Развёрнутый крест 4 × 3 ячеек в ячейках `cell`.
    public byte[] Unfold(int cell, out int width, out int height) {
        // Finds the level whose side equals cell: Size 512 with cell 128 gives level 2, while cell
        // 100 stops at 64 and throws.
        var level = 0;
        while (Size >> level > cell) level++;
        if ((Size >> level) != cell) throw new ArgumentOutOfRangeException(nameof(cell), "Cell must be Size / 2^k.");
        width = 4 * cell;
        height = 3 * cell;
        var rgb = new byte[width * height * 3];
        for (var i = 0; i < rgb.Length; i++) rgb[i] = 32;   // пусто — тёмный серый, не чёрный
        foreach (var (face, colCell, rowCell) in SkyCubeLayout.CrossCells) {
            var faceData = _levels[face][level];
            for (var y = 0; y < cell; y++)
            for (var x = 0; x < cell; x++)
            for (var c = 0; c < 3; c++) {
                var value = SkyDisplay.ScreenByte(faceData[(y * cell + x) * 3 + c]);
                // A face's cell starts at (colCell·cell, rowCell·cell) in the cross, and each
                // pixel takes three bytes.
                rgb[((rowCell * cell + y) * width + colCell * cell + x) * 3 + c] = value;
            }
        }
        return rgb;
    }

    // Кадр камеры: перспектива с вертикальным углом обзора vfov, уровень mip по шагу пикселя.
    public byte[] Frame(SkyVec3 forward, SkyVec3 up, int width, int height, double vfovDegrees) {
        var f = forward.Normalized();
        // u is recomputed from f and r, so the three axes stay orthogonal even when up is not
        // perpendicular to forward.
        var r = up.Cross(f).Normalized();      // вправо: +X при up = +Y и forward = +Z
        var u = f.Cross(r);
        // Tangent of half the vertical field of view: vfov 60° gives t ≈ 0.577.
        var t = Math.Tan(vfovDegrees * Math.PI / 360);
        var rgb = new byte[width * height * 3];
        Parallel.For(0, height, y => {
            Span<double> rgbBuffer = stackalloc double[3];
            for (var x = 0; x < width; x++) {
                SkyVec3 ray(double px, double py) =>
                    f + r * (((px + 0.5) / width * 2 - 1) * t * width / height) + u * (-((py + 0.5) / height * 2 - 1) * t);
                var d = ray(x, y);
                SpectralSkyCube.DirToFace(d.X, d.Y, d.Z, out var face, out var fu, out var fv);
                // Шаг к соседним пикселям на грани задаёт уровень mip.
                var stepU = OnFace(face, ray(x + 1, y));
                var stepV = OnFace(face, ray(x, y + 1));
                var stretch = Math.Max(Math.Max(Math.Abs(stepU.u - fu), Math.Abs(stepU.v - fv)),
                    Math.Max(Math.Abs(stepV.u - fu), Math.Abs(stepV.v - fv)));
                // Face coordinates span 2 across Size texels, so stretch · Size / 2 is texels per
                // screen pixel. Example: Size 1024 and stretch 0.004 give about 2.05 texels, so
                // lod ≈ 1.03.
                var lod = Math.Log2(stretch * Size / 2);
                Trilinear(face, fu, fv, lod, rgbBuffer);
                var p = (y * width + x) * 3;
                for (var c = 0; c < 3; c++) rgb[p + c] = SkyDisplay.ScreenByte((float)rgbBuffer[c]);
            }
        });
        return rgb;
    }

    public byte[] Panorama(int width, int height) {
        // Один уровень mip на весь кадр — по шагу пикселя по азимуту на экваторе.
        var rgb = new byte[width * height * 3];
        // Divides the azimuth step per pixel by the angle of one texel at a face centre. Width
        // 2048 and Size 1024 give 0.00307 / 0.00153 = 2 texels, so lod is 1. The 1e-9 floor keeps
        // Log2 finite.
        var lod = Math.Log2(Math.Max(2 * Math.PI / width / (Math.PI / 2 / Size), 1e-9));
        Parallel.For(0, height, y => {
            Span<double> rgbBuffer = stackalloc double[3];
            // Elevation runs from +90° at the top row to -90° at the bottom, and azimuth from
            // -180° at the left edge to +180° at the right. The axes match SkyPlanetPlacement.Dir.
            var ay = Math.PI / 2 - (y + 0.5) / height * Math.PI;
            for (var x = 0; x < width; x++) {
                var az = -Math.PI + (x + 0.5) / width * 2 * Math.PI;
                var cos = Math.Cos(ay);
                SpectralSkyCube.DirToFace(Math.Sin(az) * cos, Math.Sin(ay), Math.Cos(az) * cos,
                    out var face, out var u, out var v);
                Trilinear(face, u, v, lod, rgbBuffer);
                var p = (y * width + x) * 3;
                for (var c = 0; c < 3; c++) rgb[p + c] = SkyDisplay.ScreenByte((float)rgbBuffer[c]);
            }
        });
        return rgb;
    }

    // Координаты (u, v) направления на заданной грани.
    private static (double u, double v) OnFace(int face, SkyVec3 d) => face switch {
        0 => (-d.Z / d.X, -d.Y / d.X),
        1 => (d.Z / -d.X, -d.Y / -d.X),
        2 => (d.X / d.Y, d.Z / d.Y),
        3 => (d.X / -d.Y, -d.Z / -d.Y),
        4 => (d.X / d.Z, -d.Y / d.Z),
        _ => (-d.X / -d.Z, -d.Y / -d.Z),
    };

    // Билинейная выборка на двух соседних уровнях mip, между ними — смешивание по дробной части lod.
    private void Trilinear(int face, double u, double v, double lod, Span<double> rgb) {
        var top = LevelCount - 1;
        // Clamps lod into [0, top]; the negated test also sends NaN to 0.
        lod = !(lod > 0) ? 0 : (lod > top ? top : lod);
        var low = (int)Math.Floor(lod);
        var high = Math.Min(low + 1, top);
        // lod 1.25 mixes 75% of level 1 with 25% of level 2; at the top level, low and high are
        // the same level.
        var frac = lod - low;
        Span<double> lowSample = stackalloc double[3];
        Span<double> highSample = stackalloc double[3];
        Bilinear(face, low, u, v, lowSample);
        Bilinear(face, high, u, v, highSample);
        for (var c = 0; c < 3; c++) rgb[c] = lowSample[c] * (1 - frac) + highSample[c] * frac;
    }

    private void Bilinear(int face, int level, double u, double v, Span<double> rgb) {
        var n = Size >> level;
        int Cx(int x) => x < 0 ? 0 : (x > n - 1 ? n - 1 : x);
        var data = _levels[face][level];
        // Maps u in [-1, 1] to texel space with texel centres at integer + 0.5: n = 4 and u = 0
        // give 1.5, which blends texels 1 and 2 equally.
        var lxD = (u + 1) / 2 * n - 0.5;
        var lyD = (v + 1) / 2 * n - 0.5;
        var x0 = (int)Math.Floor(lxD);
        var y0 = (int)Math.Floor(lyD);
        var fx = lxD - x0;
        var fy = lyD - y0;
        // Indices clamp at the face edge, so samples never reach a neighbouring face. With n = 4,
        // u = -1 gives -0.5, and both taps land on texel 0.
        var x1 = Cx(x0);
        var x2 = Cx(x0 + 1);
        var y1 = Cx(y0);
        var y2 = Cx(y0 + 1);
        for (var c = 0; c < 3; c++) {
            var aBlend = data[(y1 * n + x1) * 3 + c] * (1 - fx) + data[(y1 * n + x2) * 3 + c] * fx;
            var bBlend = data[(y2 * n + x1) * 3 + c] * (1 - fx) + data[(y2 * n + x2) * 3 + c] * fx;
            rgb[c] = aBlend * (1 - fy) + bBlend * fy;
        }
    }
}
