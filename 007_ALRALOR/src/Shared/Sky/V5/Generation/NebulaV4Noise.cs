/*
 * Deterministic 3D value noise built from integer lattice hashes, layered into fractal sums and
 * combined into four nebula texture fields. VNoise hashes the eight lattice corners around a
 * point, maps each hash to [0,1) and blends them with smoothstep weights, and Octaves sums copies
 * of it at doubling frequency and halving amplitude. NebulaTex warps the sample point with three
 * offset low-octave sums, then derives form, filament, lane and field values from the warped
 * point. Nothing is stored between calls, so equal inputs give equal outputs.
 */
using System;

namespace ALRALOR.Shared.Sky.V5.Generation;

using Math = System.Math;

/// <summary>Value-noise helpers for the V4 nebula texture fields.</summary>
internal static class NebulaV4Noise
{
    /// <summary>
    /// Integer mixer: alternating xor-shifts and multiplies spread the input bits across the
    /// output.
    /// </summary>
    static uint HashU(uint x)
    {
        x ^= x >> 16; x *= 0x7feb352d;
        x ^= x >> 15; x *= 0x846ca68b;
        x ^= x >> 16; return x;
    }

    /// <summary>
    /// Each axis is scaled by its own odd constant and mixed in turn, so each axis contributes
    /// differently to the corner hash.
    /// </summary>
    static uint Hash3I(int x, int y, int z)
    {
        uint h = HashU((uint)(x * unchecked((int)0x9E3779B9)));
        h = HashU(h ^ (uint)(y * unchecked((int)0x85EBCA6B)));
        h ^= (uint)(z * unchecked((int)0xC2B2AE35));
        return HashU(h);
    }

    // Low 24 bits → [0,1).
    static float U2F(uint h) => (h & 0xFFFFFFu) / 16777216f;  // 2^24

    static float Lerp(float a, float b, float t) => a + (b - a) * t;

    internal static float VNoise(float px, float py, float pz)
    {
        // Floor rather than truncation keeps the fraction in [0,1) for negatives: px=-0.3 gives
        // cell -1 and fx=0.7.
        var ix = (float)Math.Floor(px); var iy = (float)Math.Floor(py); var iz = (float)Math.Floor(pz);
        var fx = px - ix; var fy = py - iy; var fz = pz - iz;
        // Smoothstep weights have zero slope at cell faces, which hides lattice seams.
        var u = fx * fx * (3f - 2f * fx);
        var v = fy * fy * (3f - 2f * fy);
        var w = fz * fz * (3f - 2f * fz);
        var xi = (int)ix; var yi = (int)iy; var zi = (int)iz;
        var c000 = U2F(Hash3I(xi,     yi,     zi    ));
        var c100 = U2F(Hash3I(xi + 1, yi,     zi    ));
        var c010 = U2F(Hash3I(xi,     yi + 1, zi    ));
        var c110 = U2F(Hash3I(xi + 1, yi + 1, zi    ));
        var c001 = U2F(Hash3I(xi,     yi,     zi + 1));
        var c101 = U2F(Hash3I(xi + 1, yi,     zi + 1));
        var c011 = U2F(Hash3I(xi,     yi + 1, zi + 1));
        var c111 = U2F(Hash3I(xi + 1, yi + 1, zi + 1));
        var x00 = Lerp(c000, c100, u); var x10 = Lerp(c010, c110, u);
        var x01 = Lerp(c001, c101, u); var x11 = Lerp(c011, c111, u);
        var y0 = Lerp(x00, x10, v); var y1 = Lerp(x01, x11, v);
        return Lerp(y0, y1, w);
    }

    /// <summary>
    /// Amplitudes 0.5, 0.25, ... keep the sum below 1, so five octaves stay under 0.96875 and three
    /// under 0.875.
    /// </summary>
    static float Octaves(float px, float py, float pz, int count)
    {
        var sum = 0f; var amp = 0.5f;
        for (var i = 0; i < count; i++)
        {
            sum += amp * VNoise(px, py, pz);
            px *= 2f; py *= 2f; pz *= 2f; amp *= 0.5f;
        }
        return sum;
    }

    internal static float Fbm(float x, float y, float z) => Octaves(x, y, z, 5);
    internal static float FbmLow(float x, float y, float z) => Octaves(x, y, z, 3);
    /// <summary>
    /// Peaks at 1 where v=0.5 and falls to 0 at v=0 or v=1.
    /// </summary>
    internal static float Ridge(float v) => 1f - Math.Abs(2f * v - 1f);

    internal static void NebulaTex(float px, float py, float pz,
        out float form, out float fil, out float lane, out float field)
    {
        var qx = FbmLow(px,             py,             pz            );
        var qy = FbmLow(px + 5.2f,      py + 1.3f,      pz + 2.7f     );
        var qz = FbmLow(px + 9.1f,      py + 4.4f,      pz + 7.8f     );
        // Each low sum is in [0,0.875), so the warp offset per axis lies within [-1.45, 1.09).
        var cx = px + 2.9f * (qx - 0.5f); var cy = py + 2.9f * (qy - 0.5f); var cz = pz + 2.9f * (qz - 0.5f);
        form = Fbm(cx, cy, cz);
        var ffx = cx * 2.05f;
        var ffy = cy * 2.05f;
        var ffz = cz * 2.05f;
        var acc = 0f; var w = 0.5f; var tot = 0f;
        for (var o = 0; o < 3; o++)
        {
            var r = Ridge(VNoise(ffx, ffy, ffz));
            r *= r;
            acc += w * r; tot += w;
            ffx = ffx * 2.17f + 3.1f; ffy = ffy * 2.17f + 1.7f; ffz = ffz * 2.17f + 5.3f;
            w *= 0.52f;
        }
        // Divides by the total weight 0.5+0.26+0.1352=0.8952, so fil stays in [0,1].
        fil = acc / Math.Max(tot, 1e-5f);
        var spx = cx * 3.1f + 11.3f; var spy = cy * 3.1f + 2.4f; var spz = cz * 3.1f + 7.9f;
        var r1 = Ridge(VNoise(spx, spy, spz));
        var r2 = Ridge(VNoise(spx * 2.11f, spy * 2.11f, spz * 2.11f));
        // Squaring after the 65/35 ridge blend keeps lanes thin: a blend of 0.5 becomes 0.25.
        lane = Sat(r1 * 0.65f + r2 * 0.35f);
        lane *= lane;
        // field reuses the qx and qz warp sums, so it equals ClusterField evaluated at the same
        // input point.
        field = Sat(0.5f * (qx + qz));
    }

    /// <summary>Low-frequency positional density field.</summary>
    internal static float ClusterField(float px, float py, float pz)
    {
        var a = FbmLow(px,        py,        pz);
        var b = FbmLow(px + 9.1f, py + 4.4f, pz + 7.8f);
        return Sat(0.5f * (a + b));
    }

    internal static float Sat(float v) => v < 0f ? 0f : v > 1f ? 1f : v;
}
