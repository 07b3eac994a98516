using System;
using System.Collections.Generic;
using ALRALOR.Shared.Sky.V5.Contracts;

namespace ALRALOR.Shared.Sky.V5.Generation;

/// <summary>
/// Sampler for the smooth procedural <b>nebula backdrop</b>.
///
/// The backdrop colour and transmittance are built from 3-D fractal-noise fields (fBm, ridged and
/// domain-warped) sampled along one source direction, together with the region's axis and galactic
/// band plane. The noise generator and the per-region axis constants are created once in the
/// constructor, so each call to <see cref="Sample"/> only evaluates the per-direction terms.
/// </summary>
internal sealed class NebulaSkyBackground
{
    private readonly NebulaRegion _P;
    private readonly PerlinNoise3 _nz;
    private readonly float _hx, _hy, _hz, _bx, _by, _bz;

    public NebulaSkyBackground(NebulaRegion region)
    {
        _P = region;
        _nz = new PerlinNoise3(region.NoiseSeed ^ 182UL);
        _hx = (float)region.Axis.X;
        _hy = (float)region.Axis.Y;
        _hz = (float)region.Axis.Z;
        _bx = (float)region.BandNormal.X;
        _by = (float)region.BandNormal.Y;
        _bz = (float)region.BandNormal.Z;
    }

    /// <summary>
    /// Build the backdrop colour <paramref name="bgOut"/> and transmittance <paramref name="tb"/>
    /// for one source direction (and its galactic <paramref name="band"/> weight).
    /// </summary>
    public void Sample(float dx, float dy, float dz, float[] bgOut, out float tb, out float band)
    {
        // Copied to a local so the many noise calls below read one field load instead of repeated
        // member access.
        PerlinNoise3 nz = _nz;
        var p = new NoisePoint(dx, dy, dz);
        IReadOnlyList<SkyVec3> cols = _P.Palette.Anchors;
        float a = NebulaVolume.SmF(nz.Fbm(NoiseCoords.F32, in p, 0.9, 5, 0.55, 2.03, 0, 0, 0), -0.35, 0.35);
        float ac = NebulaVolume.SmF(nz.Fbm(NoiseCoords.F32, in p, 0.7, 4, 0.5, 2.03, 3.1, 7.7, 1.9), -0.25, 0.45);
        float contrast = 0.5f + 1.0f * NebulaVolume.SmF(nz.Fbm(NoiseCoords.F32, in p, 1.6, 5, 0.5, 2.03, 9, 2, 5), -0.5, 0.5);
        float dot = dx * _hx + dy * _hy + dz * _hz;
        // Weight is 1 when the direction lies on the region axis and falls off with angle;
        // opposite the axis (dot = -1) it is exp(-2/0.35), about 0.003.
        float aniso = MathF.Exp(-(1 - dot) / 0.35f);
        float micro = MathF.Max(0.5f + 0.8f * nz.Fbm(NoiseCoords.F32, in p, 1.7, 4, 0.5, 2.03, 1, 4, 8), 0);
        float bdot = (dx * _bx + dy * _by + dz * _bz);
        // Gaussian in distance from the band plane: bdot = 0.16 gives exp(-0.5), about 0.61, so
        // the band stays a narrow strip.
        float banded = MathF.Exp(-(bdot * bdot) / 0.0512f);
        band = banded;
        float pr = MathF.Pow(nz.Ridged(NoiseCoords.F32, in p, 3, 4, 0.55, 2.07, 2, 2, 2), 2.5f) * NebulaVolume.SmF(nz.Fbm(NoiseCoords.F32, in p, 1.5, 3, 0.5, 2.03, 0, 0, 0), -0.1, 0.4);
        NoisePoint q = nz.Warp(NoiseCoords.F32, in p, 1.2, 0.35, 2, 4, 1, 6);
        float pr2 = MathF.Pow(nz.Ridged(NoiseCoords.F32, in q, 2.4, 5, 0.55, 2.07, 7, 3, 1), 3.0f) * NebulaVolume.SmF(nz.Fbm(NoiseCoords.F32, in q, 1.1, 3, 0.5, 2.03, 2, 9, 4), -0.15, 0.35);
        // Beer-Lambert style transmittance; the ridged dust pr only counts inside the band, while
        // the warped dust pr2 is always present and is thickened by up to 3.6x on the band.
        tb = MathF.Exp(-(banded * pr * 3f + pr2 * (1.6f + 2f * banded)));
        float hazeF = NebulaVolume.SmF(nz.Fbm(NoiseCoords.F32, in p, 2.2, 5, 0.5, 2.03, 5, 5, 5), -0.2, 0.5) * (0.5f + 0.5f * banded) + 0.6f * banded;
        float hazeK = (0.006f * banded + 0.0025f * hazeF) * (0.6f + 0.4f * micro);
        float scatK = 0.010f * aniso * micro;
        // Never dims the backdrop below 35% even where transmittance reaches zero.
        float bgscale = 0.35f + 0.65f * tb;
        float w1 = 1f - a;
        float w2 = 1f - 0.75f * ac;
        float w3 = 0.75f * ac;
        SkyVec3 hz = _P.Palette.NebulaHaze;
        SkyVec3 bend = _P.Palette.Band;
        for (int i = 0; i < 3; i++)
        {
            // Blends anchors 0 and 1 by a, then mixes in anchor 2 by up to 75%; the palette needs
            // at least three anchors.
            double s = cols[0][i] * w1 + cols[1][i] * a;
            s = s * w2 + cols[2][i] * w3;
            s *= contrast;
            s += hz[i] * scatK;
            // bgOut must hold at least three elements; only indices 0 to 2 are written.
            bgOut[i] = (float)((s * 0.33 + bend[i] * hazeK) * bgscale);
        }
    }
}
