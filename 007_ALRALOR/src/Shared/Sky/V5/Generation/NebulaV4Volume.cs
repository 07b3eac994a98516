using System;
using ALRALOR.Shared.Sky.V5.Contracts;

namespace ALRALOR.Shared.Sky.V5.Generation;

using Math = System.Math;

/// <summary>
/// The v4 archetype renderer (planetary shell, reflection mist, periodic dust shells): the
/// <see cref="V4MorphologyFrame"/> mask over the <see cref="NebulaV4Noise"/> texture. Gas light is
/// written as pure line-group colours and reflected starlight as the illuminating star's colour, so
/// the spectral split recovers both. Its state is exported as is to the GPU engine (SkyV7EngineParams).
/// </summary>
internal sealed class NebulaV4Volume
{
    internal readonly NebulaRegion _P;
    internal readonly NebulaSector _S;
    internal readonly V4MorphologyFrame _f;
    internal readonly bool _mist, _shell;
    internal readonly float _sat, _detail, _porosity, _emStr, _ox, _oy, _oz, _yaw, _identity;
    internal readonly float[] _layers;
    internal readonly float _opacity;
    /// <summary>Unit-luma colours: the OIII and H-alpha line groups and the illuminating star.</summary>
    internal readonly C3 _oiiiUnit, _haUnit, _starUnit;
    /// <summary>Palette colours: void (ambient), dust, body (haze), emission (hydrogen lines) and oxygen.</summary>
    internal readonly C3 _void, _dust, _body, _emission, _oiii;
    /// <summary>Starlight: reflection colour, light and stellar tints, and the star at the oxygen luma.</summary>
    internal readonly C3 _reflection, _lightTint, _stellarTint, _star;
    internal readonly float _authoredBodyLuma, _rmPainterly, _charcoal;
    /// <summary>Unit direction of the illuminating star.</summary>
    internal readonly float _sx, _sy, _sz;
    /// <summary>Morphology axes: primary, secondary and binormal; region centre axis and its plane axes;
    /// illuminator axis and its plane axes.</summary>
    internal readonly SkyVec3 _p, _sec, _bin, _ca, _cxa, _cya, _ia, _ixa, _iya;

    public NebulaV4Volume(NebulaRegion region, NebulaSector sector, SkyVec3 primaryAxis, double illuminatorK)
    {
        _P = region ?? throw new ArgumentNullException(nameof(region));
        _S = sector ?? throw new ArgumentNullException(nameof(sector));
        V4RegionMorphology m = region.Morphology ?? throw new ArgumentException("Region has no v4 morphology.", nameof(region));
        V4SectorMorphology s = sector.Morphology ?? throw new ArgumentException("Sector has no v4 morphology.", nameof(sector));
        _f = new V4MorphologyFrame(region.Dna, m, s, primaryAxis);
        _mist = region.Dna == NebulaDna.ReflectionMist;
        _shell = region.Dna == NebulaDna.PlanetaryShell;
        _sat = (float)SkyTonemap.DisplaySaturation(region.Family);
        _detail = 1.55f * (float)Math.Clamp(s.DetailScale, 0.86, 1.14);
        _porosity = (float)s.Porosity;
        _emStr = (float)m.EmissionStrength;
        _ox = 30f + (float)s.SeedOffset.X;
        _oy = 30f + (float)s.SeedOffset.Y;
        _oz = 30f + (float)s.SeedOffset.Z;
        _yaw = (float)s.Yaw;
        _identity = (float)s.Identity;
        _layers = new float[m.LayerOpacities.Count];
        double layers = 0;
        for (int i = 0; i < _layers.Length; i++) { _layers[i] = (float)m.LayerOpacities[i]; layers += m.LayerOpacities[i]; }
        _opacity = (float)Math.Clamp(layers, 0.3, 1.5);

        double[] rest = SkySpectral.Rest;
        NebulaPalette pal = region.Palette;
        _oiiiUnit = Unit(new C3((float)rest[3], (float)rest[4], (float)rest[5]));
        _haUnit = Unit(new C3((float)rest[0], (float)rest[1], (float)rest[2]));
        _starUnit = Unit(StarColor(illuminatorK));
        _void = new C3(pal.Ambient);
        _dust = new C3(pal.Dust);
        _body = new C3(pal.NebulaHaze);
        _emission = HydrogenLines(new C3(pal.NebulaHalpha), rest);
        // Oxygen light as the serpentine veil mixes it: 80% OIII and 20% of the blue group by luma.
        _oiii = (_oiiiUnit * 0.8f + Unit(new C3((float)rest[6], (float)rest[7], (float)rest[8])) * 0.2f) * new C3(pal.NebulaOxygen).Luma;
        _authoredBodyLuma = _body.Luma;
        _reflection = _starUnit * MathF.Max(_authoredBodyLuma, 0.05f);
        _lightTint = C3.Lerp(new C3(1f, 1f, 1f), _starUnit, 0.5f);
        _stellarTint = _starUnit.Saturate(_sat).Max0;
        _star = _starUnit * _oiii.Luma;
        _rmPainterly = _mist ? 0.35f : 0f;
        _charcoal = _dust.Luma;

        SkyVec3 axis = primaryAxis.Norm() > 0 ? primaryAxis.Normalized() : m.PrimaryAxis.Normalized();
        _sx = (float)axis.X; _sy = (float)axis.Y; _sz = (float)axis.Z;
        _p = m.PrimaryAxis.Normalized();
        _sec = (m.SecondaryAxis - _p * m.SecondaryAxis.Dot(_p)).Normalized();
        _bin = _p.Cross(_sec).Normalized();
        Basis(region.Axis, out _ca, out _cxa, out _cya);
        Basis(axis, out _ia, out _ixa, out _iya);
    }

    private static void Basis(SkyVec3 v, out SkyVec3 a, out SkyVec3 x, out SkyVec3 y)
    {
        a = v.Normalized();
        SkyVec3 reference = Math.Abs(a.Y) < .92 ? new SkyVec3(0, 1, 0) : new SkyVec3(1, 0, 0);
        x = reference.Cross(a).Normalized();
        y = a.Cross(x).Normalized();
    }

    private static C3 Unit(C3 c) => c * (1f / MathF.Max(c.Luma, 1e-6f));

    /// <summary>Hydrogen light of the palette colour: its nearest non-negative mix of the red (H-alpha)
    /// and blue (H-beta, H-gamma) line groups, so the Balmer lines keep the palette's blue.</summary>
    private static C3 HydrogenLines(C3 palette, double[] rest)
    {
        double[] p = { palette.R, palette.G, palette.B };
        double aa = 0, ab = 0, bb = 0, pa = 0, pb = 0;
        for (int c = 0; c < 3; c++)
        {
            aa += rest[c] * rest[c]; ab += rest[c] * rest[6 + c]; bb += rest[6 + c] * rest[6 + c];
            pa += p[c] * rest[c]; pb += p[c] * rest[6 + c];
        }
        // The two-column least squares; a negative weight falls back to the one group alone.
        double det = aa * bb - ab * ab;
        double red = (pa * bb - pb * ab) / det, blue = (pb * aa - pa * ab) / det;
        if (red < 0) { red = 0; blue = Math.Max(pb / bb, 0); }
        else if (blue < 0) { blue = 0; red = Math.Max(pa / aa, 0); }
        C3 mix = new C3((float)(red * rest[0] + blue * rest[6]), (float)(red * rest[1] + blue * rest[7]),
            (float)(red * rest[2] + blue * rest[8]));
        return mix.Luma > 1e-6f ? mix : Unit(new C3((float)rest[0], (float)rest[1], (float)rest[2])) * palette.Luma;
    }

    /// <summary>Linear RGB of a star at temperature T (blackbody, unit luma, no negative channel).</summary>
    public static C3 StarColor(double temperature)
    {
        StarPopulation.BlackbodyRgb(temperature, out double r, out double g, out double b);
        return new C3((float)r, (float)g, (float)b).Max0;
    }

    /// <summary>Renders one view direction: line light into <paramref name="posDust"/>, continuum
    /// (reflected starlight) into <paramref name="negDust"/> and the transmittance of the sky behind.</summary>
    public void Render(float dx, float dy, float dz, float[] posDust, float[] negDust, float[] skyAbsorption)
    {
        NebulaV4Noise.NebulaTex(dx * _detail + _ox, dy * _detail + _oy, dz * _detail + _oz,
            out float form, out float fil, out float lane, out float field);
        V4Mask mask = _f.Evaluate(dx, dy, dz, form, fil, field);
        float body = mask.Silhouette * mask.Emission * _opacity * (float)_S.Density;
        C3 lines = new C3(0f, 0f, 0f), cont = new C3(0f, 0f, 0f);
        if (_shell)
        {
            // Oxygen fills the inside of the ring, hydrogen and sulphur its outer edge and halo.
            float inner = body * (1f - mask.Outer) + mask.Interior * 0.1f * _opacity;
            float outer = body * (mask.Outer + 0.15f) + mask.Halo * 0.5f * _opacity;
            lines = _oiii * (0.25f * inner) + _emission * (0.25f * outer);
            cont = _starUnit * (0.02f * body);
        }
        else if (_mist)
        {
            // The illuminating star's light scattered by the dust, thinned by the porosity.
            float scatter = (mask.Broad * 0.6f + mask.Silhouette * 0.4f) * mask.Density * _opacity * (float)_S.Density;
            cont = _reflection * (0.35f * scatter * (1f - 0.5f * V4.Sat(_porosity)) / MathF.Max(_reflection.Luma, 1e-6f));
        }
        else
        {
            lines = _emission * (0.5f * body) + _oiii * (0.15f * body);
            cont = _starUnit * (0.06f * body);
        }
        C3 l = lines.Max0, c = cont.Max0;
        posDust[0] = l.R; posDust[1] = l.G; posDust[2] = l.B;
        negDust[0] = c.R; negDust[1] = c.G; negDust[2] = c.B;
        // Dust lanes in the body dim the sky behind it, more in blue than in red.
        float tau = mask.Density * mask.Silhouette * lane * 0.9f;
        for (int k = 0; k < 3; k++) skyAbsorption[k] = MathF.Exp(-tau * Red[k]);
    }

    private static readonly float[] Red = { 0.78f, 1.0f, 1.28f };
}
