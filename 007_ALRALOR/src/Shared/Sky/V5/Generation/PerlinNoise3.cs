using System;

namespace ALRALOR.Shared.Sky.V5.Generation;

using Math = System.Math;

/// <summary>
/// Seeded improved Perlin gradient noise in 3-D (Perlin 2002), with the lattice permutation drawn by
/// <see cref="NumpyRandom.Permutation"/> from the seed. The kernel runs in float or in double by
/// <see cref="NoiseCoords"/>; fBm, ridged multifractal and domain warp are built on it.
/// </summary>
internal sealed class PerlinNoise3
{
    /// <summary>The permutation, 256 entries repeated once (512) so a lattice lookup never wraps.</summary>
    internal readonly int[] _perm;

    public PerlinNoise3(ulong seed)
    {
        int[] p = new NumpyRandom(seed).Permutation(256);
        _perm = new int[512];
        for (int i = 0; i < 512; i++) _perm[i] = p[i & 255];
    }

    public static double Clip01(double v) => v < 0.0 ? 0.0 : (v > 1.0 ? 1.0 : v);

    static float FadeF(float t) => t * t * t * (t * (t * 6f - 15f) + 10f);
    static double FadeD(double t) => t * t * t * (t * (t * 6.0 - 15.0) + 10.0);

    static float GradF(int h, float x, float y, float z)
    {
        h &= 15;
        float u = h < 8 ? x : y;
        float v = h < 4 ? y : (h == 12 || h == 14 ? x : z);
        return ((h & 1) == 0 ? u : -u) + ((h & 2) == 0 ? v : -v);
    }

    static double GradD(int h, double x, double y, double z)
    {
        h &= 15;
        double u = h < 8 ? x : y;
        double v = h < 4 ? y : (h == 12 || h == 14 ? x : z);
        return ((h & 1) == 0 ? u : -u) + ((h & 2) == 0 ? v : -v);
    }

    /// <summary>Single-precision noise at a point, about [-1, 1].</summary>
    public float PerlinF(float x, float y, float z)
    {
        float fx = MathF.Floor(x), fy = MathF.Floor(y), fz = MathF.Floor(z);
        int X = (int)fx & 255, Y = (int)fy & 255, Z = (int)fz & 255;
        x -= fx; y -= fy; z -= fz;
        float u = FadeF(x), v = FadeF(y), w = FadeF(z);
        int[] p = _perm;
        int A = p[X] + Y, AA = p[A] + Z, AB = p[A + 1] + Z;
        int B = p[X + 1] + Y, BA = p[B] + Z, BB = p[B + 1] + Z;
        float x1 = Lerp(u, GradF(p[AA], x, y, z), GradF(p[BA], x - 1f, y, z));
        float x2 = Lerp(u, GradF(p[AB], x, y - 1f, z), GradF(p[BB], x - 1f, y - 1f, z));
        float x3 = Lerp(u, GradF(p[AA + 1], x, y, z - 1f), GradF(p[BA + 1], x - 1f, y, z - 1f));
        float x4 = Lerp(u, GradF(p[AB + 1], x, y - 1f, z - 1f), GradF(p[BB + 1], x - 1f, y - 1f, z - 1f));
        return Lerp(w, Lerp(v, x1, x2), Lerp(v, x3, x4));
    }

    /// <summary>Double-precision noise at a point, about [-1, 1].</summary>
    public double PerlinD(double x, double y, double z)
    {
        double fx = Math.Floor(x), fy = Math.Floor(y), fz = Math.Floor(z);
        int X = (int)(long)fx & 255, Y = (int)(long)fy & 255, Z = (int)(long)fz & 255;
        x -= fx; y -= fy; z -= fz;
        double u = FadeD(x), v = FadeD(y), w = FadeD(z);
        int[] p = _perm;
        int A = p[X] + Y, AA = p[A] + Z, AB = p[A + 1] + Z;
        int B = p[X + 1] + Y, BA = p[B] + Z, BB = p[B + 1] + Z;
        double x1 = Lerp(u, GradD(p[AA], x, y, z), GradD(p[BA], x - 1, y, z));
        double x2 = Lerp(u, GradD(p[AB], x, y - 1, z), GradD(p[BB], x - 1, y - 1, z));
        double x3 = Lerp(u, GradD(p[AA + 1], x, y, z - 1), GradD(p[BA + 1], x - 1, y, z - 1));
        double x4 = Lerp(u, GradD(p[AB + 1], x, y - 1, z - 1), GradD(p[BB + 1], x - 1, y - 1, z - 1));
        return Lerp(w, Lerp(v, x1, x2), Lerp(v, x3, x4));
    }

    static float Lerp(float t, float a, float b) => a + t * (b - a);
    static double Lerp(double t, double a, double b) => a + t * (b - a);

    /// <summary>
    /// One octave sample at frequency f with the offset added after scaling. F32 narrows the
    /// coordinates to float; F32StrongOffset also scales the offset by the octave number, so each
    /// octave lands on another part of the lattice; F64 stays in double.
    /// </summary>
    double Sample(NoiseCoords mode, in NoisePoint p, double f, int octave, double ox, double oy, double oz)
    {
        switch (mode)
        {
            case NoiseCoords.F64:
                return PerlinD(p.X * f + ox, p.Y * f + oy, p.Z * f + oz);
            case NoiseCoords.F32StrongOffset:
            {
                float k = octave + 1;
                return PerlinF((float)(p.X * f) + (float)ox * k, (float)(p.Y * f) + (float)oy * k, (float)(p.Z * f) + (float)oz * k);
            }
            default:
                return PerlinF((float)(p.X * f + ox), (float)(p.Y * f + oy), (float)(p.Z * f + oz));
        }
    }

    /// <summary>Fractal sum of octaves, normalised by the amplitude sum (about [-1, 1]).</summary>
    public float Fbm(NoiseCoords mode, in NoisePoint p, double freq, int octaves, double gain, double lacunarity,
        double ox = 0, double oy = 0, double oz = 0)
    {
        double sum = 0, norm = 0, amp = 1, f = freq;
        for (int o = 0; o < octaves; o++)
        {
            sum += amp * Sample(mode, in p, f, o, ox, oy, oz);
            norm += amp;
            amp *= gain;
            f *= lacunarity;
        }
        return norm > 0 ? (float)(sum / norm) : 0f;
    }

    /// <summary>Ridged multifractal: octaves of (1 − |n|)², normalised, in [0, 1].</summary>
    public float Ridged(NoiseCoords mode, in NoisePoint p, double freq, int octaves, double gain, double lacunarity,
        double ox = 0, double oy = 0, double oz = 0)
    {
        double sum = 0, norm = 0, amp = 1, f = freq;
        for (int o = 0; o < octaves; o++)
        {
            double r = 1.0 - Math.Abs(Sample(mode, in p, f, o, ox, oy, oz));
            sum += amp * r * r;
            norm += amp;
            amp *= gain;
            f *= lacunarity;
        }
        return norm > 0 ? (float)Clip01(sum / norm) : 0f;
    }

    /// <summary>Domain warp: the point displaced by amp times three decorrelated fBm fields.</summary>
    public NoisePoint Warp(NoiseCoords mode, in NoisePoint p, double freq, double amp, int octaves,
        double ox = 0, double oy = 0, double oz = 0)
    {
        double wx = Fbm(mode, in p, freq, octaves, 0.5, 2.0, ox, oy, oz);
        double wy = Fbm(mode, in p, freq, octaves, 0.5, 2.0, ox + 5.2, oy + 1.3, oz + 2.8);
        double wz = Fbm(mode, in p, freq, octaves, 0.5, 2.0, ox + 1.7, oy + 9.2, oz + 4.1);
        return new NoisePoint(p.X + amp * wx, p.Y + amp * wy, p.Z + amp * wz);
    }
}
