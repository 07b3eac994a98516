/*
 * Defines the serpentine veil shape, derives it from a recipe, and renders it. SerpentDerivation
 * builds one sheet frame plus along-axis bend and curl parameters on the "region.serpent" stream.
 * NebulaSerpentVolume does its setup once in the constructor: head position, bend direction, curl
 * centers and colors. Render then marches each view ray through the sheet's slab, calling SheetS
 * at each sample. At sign changes of that field, and near zero, it adds emission from SheetEmit.
 * SheetS relies on Local, which maps points into sheet coordinates, swirls them around the curl
 * centers and measures them from the bent spine given by Curve.
 */
using System;
using ALRALOR.Shared.Sky.V5.Contracts;

namespace ALRALOR.Shared.Sky.V5.Generation;

using Math = System.Math;

/// <summary>
/// Serpentine veil shape record: the kinked sheet plus along-axis bend and curl
/// parameters (reference derive.py SerpentShape).
/// </summary>
public sealed record SerpentShape(
    NebulaSheet Sheet,
    double HalfLength,
    double BendAmplitude,
    double BendHalfWaves,
    double CurlTurns,
    double CurlRadius);

internal static class SerpentDerivation
{
    /// <summary>Geometry of the serpentine veil: a single sheet drawn on its own per-region rng stream.</summary>
    public static SerpentShape Derive(NebulaRegionRecipe recipe, SkyVec3 h, SkyVec3 e1, SkyVec3 e2, double rCut)
    {
        // Using a separate stream keeps the region stream in NebulaRecipeDerivation the same
        // whatever this derivation draws.
        var r = NebulaRecipeDerivation.RngFor(recipe.NebulaSeed, "region.serpent");
        NebulaShape? shape = recipe.Shape;
        // The angle is drawn even when overridden, so later draws keep their stream positions.
        double edgeAngle = r.Uniform(-0.35, 0.35);
        if (shape?.EdgeAngleDegrees is { } ea)
        {
            edgeAngle = NebulaRecipeDerivation.Radians(ea);
        }

        // Both in-plane axes turn about h by the edge angle; the normal is then tilted 66°–78°
        // about fwd in a random direction, and cCross completes the frame.
        SkyVec3 fwd = NebulaRecipeDerivation.Rot(e1, h, edgeAngle);
        SkyVec3 right = NebulaRecipeDerivation.Rot(e2, h, edgeAngle);
        double beta = NebulaRecipeDerivation.Radians(r.Uniform(66.0, 78.0));
        double nSign = r.ChooseIndex(2) == 0 ? -1.0 : 1.0;
        SkyVec3 n = NebulaRecipeDerivation.Rot(right, fwd, beta * nSign);
        n /= n.Norm();
        SkyVec3 cCross = n.Cross(fwd);
        cCross /= cCross.Norm();

        // Unlike the ShockVeil sheets, this center is not jittered and sits exactly at distance
        // rCut along the axis.
        SkyVec3 center = h * rCut;
        double thickness = r.Uniform(0.10, 0.14);
        double frequency = r.Uniform(1.4, 2.0);
        double bend = r.Uniform(-0.02, 0.06);
        var phaseOffset = new SkyVec3(r.Uniform(0.0, 100.0), r.Uniform(0.0, 100.0), r.Uniform(0.0, 100.0));
        var streakSheet = new NebulaSheet(n, fwd, cCross, center, thickness, frequency, 1.0, bend, phaseOffset);

        // For example, rCut 1.6 and a 45° draw give a half length of 1.6.
        double halfLength = rCut * Math.Tan(NebulaRecipeDerivation.Radians(r.Uniform(40.0, 50.0)));
        double bendAmplitude = r.Uniform(0.08, 0.12);
        if (shape?.BendAmplitude is { } ba)
        {
            bendAmplitude = ba;
        }

        // The sign flip happens after the override, so an override and a drawn value bend the same
        // way.
        bendAmplitude = -bendAmplitude;
        double bendHalfWaves = r.Uniform(1.6, 2.2);
        if (shape?.BendHalfWaves is { } bw)
        {
            bendHalfWaves = bw;
        }

        // The draw of 0.75–1.1 is in turns and is converted to radians.
        double curlTurns = r.Uniform(0.75, 1.1) * 2.0 * Math.PI;
        // Scaling by rCut / 1.6 gives a radius of 0.15–0.21 at the default distance, and scales it
        // with other distances.
        double curlRadius = r.Uniform(0.15, 0.21) * rCut / 1.6;

        // The stored bend is the signed amplitude times the full length; for example, 0.1 with
        // half length 1.6 gives −0.32.
        return new SerpentShape(streakSheet, halfLength, bendAmplitude * 2.0 * halfLength, bendHalfWaves, curlTurns, curlRadius);
    }
}

/// <summary>
/// Serpentine veil renderer: one kinked along-axis sheet with curl folds (reference
/// render/serpent.py); no cloud, no caustic.
/// </summary>
internal sealed class NebulaSerpentVolume
{
    internal readonly NebulaRegion _P;
    internal readonly NebulaSector _S;
    internal readonly PerlinNoise3 _nz;
    internal readonly SerpentShape _g;
    internal readonly double _uHead;
    /// <summary>
    /// The head point is (_uHead, _vHead) in sheet coordinates relative to the center, and tau
    /// counts from 0 at the head toward 1 at the far end.
    /// </summary>
    internal readonly double _vHead;
    internal readonly double _dir;
    internal readonly double _len;
    /// <summary>
    /// These hold the curl centers and their signed strengths, one entry per bend half-wave plus
    /// one at the tail.
    /// </summary>
    internal readonly double[] _cu;
    internal readonly double[] _cv;
    internal readonly double[] _cs;
    internal readonly C3 _o3;
    internal readonly C3 _ha;
    internal readonly C3 _gold;
    /// <summary>
    /// The normalized star direction; all three stay 0 when no star is given, which Render treats
    /// as unlit.
    /// </summary>
    internal readonly float _sx;
    internal readonly float _sy;
    internal readonly float _sz;

    public NebulaSerpentVolume(NebulaRegion region, NebulaSector sector, SkyVec3? star, double temperature)
    {
        _P = region;
        _S = sector;
        _g = region.Serpent ?? throw new ArgumentException("Region has no serpentine veil.", nameof(region));
        _nz = new PerlinNoise3(region.NoiseSeed);
        NebulaSheet s = _g.Sheet;
        _len = 2.0 * _g.HalfLength;
        _uHead = _g.HalfLength;
        _vHead = 0.0;
        if (star is { } st)
        {
            SkyVec3 b = st / st.Norm();
            double den = b.Dot(s.Normal);
            // tt is where the ray from the origin along b meets the sheet plane; a near-parallel
            // direction uses 1e-6 as the divisor.
            double tt = s.Center.Dot(s.Normal) / (Math.Abs(den) > 1e-6 ? den : 1e-6);
            if (tt > 0.0)
            {
                // The star's line of sight pierces the sheet plane: move the head there if it lies near the sheet.
                SkyVec3 off = (b * tt) - s.Center;
                double u = off.Dot(s.LongAxis);
                double v = off.Dot(s.CrossAxis);
                // The head moves only when that hit lies within 3 half lengths along the sheet and
                // 2 across it; otherwise the default head is kept.
                if (Math.Abs(u) < 3.0 * _g.HalfLength && Math.Abs(v) < 2.0 * _g.HalfLength)
                {
                    _uHead = u;
                    _vHead = v;
                }
            }

            _sx = (float)b.X;
            _sy = (float)b.Y;
            _sz = (float)b.Z;
        }

        // With the default head at +HalfLength, _dir is −1, so the spine runs toward −u and tau
        // reaches 1 at u = −HalfLength.
        _dir = _uHead >= 0.0 ? -1.0 : 1.0;
        // Adding 0.05 lets values just under an integer count up, so 1.8 gives 1 and 1.96 gives 2.
        int nk = (int)Math.Floor(_g.BendHalfWaves + 0.05);
        _cu = new double[nk + 1];
        _cv = new double[nk + 1];
        _cs = new double[nk + 1];
        for (int k = 0; k <= nk; k++)
        {
            // Interior centers sit at half-wave midpoints, capped at 0.92 of the length, and the
            // last center is at the tail; with 1.8 half-waves the centers are at 0.278 and 1.0,
            // with strengths +0.75 and −1.0.
            double ta = k < nk ? Math.Min((k + 0.5) / _g.BendHalfWaves, 0.92) : 1.0;
            double u = _uHead + (_dir * ta * _len);
            _cu[k] = u;
            // Curve subtracts the sheet edge, so adding it back places each center on the bent
            // spine itself; Curve needs _dir and _len, which are set above.
            _cv[k] = Curve(u) + s.Edge;
            _cs[k] = ((k % 2 == 0) ? 1 : -1) * (k < nk ? 0.75 : 1.0);
        }

        NebulaPalette pal = region.Palette;
        double[] rest = SkySpectral.GeneratorRest;
        C3 bc = new C3((float)rest[3], (float)rest[4], (float)rest[5]).Max0;
        C3 rc = new C3((float)rest[6], (float)rest[7], (float)rest[8]).Max0;
        // Two spectral triples are each scaled to unit luma and mixed 0.8 to 0.2; the result is
        // then rescaled to match the luma of the palette's oxygen color.
        C3 lineRaw = (bc * (0.8f / MathF.Max(bc.Luma, 1e-6f))) + (rc * (0.2f / MathF.Max(rc.Luma, 1e-6f)));
        _o3 = lineRaw * (new C3(pal.NebulaOxygen).Luma / MathF.Max(lineRaw.Luma, 1e-6f));
        _ha = new C3(pal.NebulaHalpha);
        C3 gc = NebulaV4Volume.StarColor(temperature);
        // The star color is normalized to unit luma, so it sets hue only; brightness comes from
        // the gain in SheetEmit.
        _gold = gc * (1.0f / MathF.Max(gc.Luma, 1e-6f));
    }

    /// <summary>Cross-axis offset of the bent spine at along-axis position <paramref name="u"/>.</summary>
    private double Curve(double u)
    {
        double t = (u - _uHead) * _dir / _len;
        // At the head t is 0, so the sine is 0 and the spine starts at _vHead.
        return _vHead - _g.Sheet.Edge + (_g.BendAmplitude * Math.Sin(Math.PI * _g.BendHalfWaves * t));
    }

    /// <summary>Sheet-local coordinates of an offset from the sheet center, with the curl folds applied.</summary>
    private void Local(double rx, double ry, double rz, out double qu, out double qv, out double qn, out double tau)
    {
        NebulaSheet s = _g.Sheet;
        qu = (rx * s.LongAxis.X) + (ry * s.LongAxis.Y) + (rz * s.LongAxis.Z);
        qv = (rx * s.CrossAxis.X) + (ry * s.CrossAxis.Y) + (rz * s.CrossAxis.Z);
        qn = (rx * s.Normal.X) + (ry * s.Normal.Y) + (rz * s.Normal.Z);
        // Each curl center within 3 radii rotates (qu, qv) about itself by an angle that falls off
        // as exp(−d²/r²); at one radius the angle is about 37% of CurlTurns × strength.
        double r2 = _g.CurlRadius * _g.CurlRadius;
        for (int k = 0; k < _cu.Length; k++)
        {
            double du = qu - _cu[k];
            double dv = qv - _cv[k];
            double d2 = (du * du) + (dv * dv);
            if (d2 > 9.0 * r2)
            {
                continue;
            }

            // Centers are applied one after another, so each later center sees coordinates already
            // swirled by the earlier ones.
            double angle = _g.CurlTurns * _cs[k] * Math.Exp(-d2 / r2);
            double c = Math.Cos(angle);
            double sn = Math.Sin(angle);
            qu = _cu[k] + (du * c) - (dv * sn);
            qv = _cv[k] + (du * sn) + (dv * c);
        }

        // tau uses the swirled along position; Curve is evaluated before the head offset is
        // removed because it expects an absolute u.
        tau = (qu - _uHead) * _dir / _len;
        qv -= Curve(qu);
        qu -= _uHead;
    }

    /// <summary>Signed distance-like field of the warped sheet at a point.</summary>
    private double SheetS(float px, float py, float pz, out double qu, out double qv, out double tau)
    {
        NebulaSheet s = _g.Sheet;
        Local(px - s.Center.X, py - s.Center.Y, pz - s.Center.Z, out qu, out qv, out double qn, out tau);
        double freq = s.Frequency;
        SkyVec3 phase = s.Phase;
        // The scales stretch the noise about 3.7 times more across the sheet than along it, giving
        // streaks along the long axis.
        var p = new NoisePoint(qu * freq * 0.7, qv * freq * 2.6, qn * freq * 0.8);
        p = _nz.Warp(NoiseCoords.F64, in p, 0.6, 0.55, 2, phase.X, phase.Y, phase.Z);
        float body = _nz.Fbm(NoiseCoords.F64, in p, 1.0, 5, 0.55, 2.03, phase.X, phase.Y, phase.Z);
        double micro = _S.Micro;
        var rp = new NoisePoint(
            (qu * freq * 0.9 * micro) + (0.35 * p.X),
            (qv * freq * 5.0 * micro) + (0.35 * p.Y),
            (qn * freq * 1.5) + (0.3 * p.Z));
        SkyVec3 ridgePhase = _S.Phase + phase;
        float ridge = _nz.Ridged(NoiseCoords.F64, in rp, 1.0, 3, 0.55, 2.07, ridgePhase.X, ridgePhase.Y, ridgePhase.Z);
        // The zero set of this value is the noise-displaced sheet surface, and the sign shows
        // which side of it the point lies on.
        return qn + ((float)s.Amplitude * (body + (0.3f * ridge) - 0.15f));
    }

    /// <summary>Emission of the sheet at a local point, accumulated into line and continuum colors.</summary>
    private void SheetEmit(double qu, double qv, double tau, double scale, float starLit, ref C3 lines, ref C3 cont)
    {
        NebulaSheet s = _g.Sheet;
        SkyVec3 phase = s.Phase;
        var p = new NoisePoint(qu * 1.2, qv * 1.2, phase.X);
        float tipNoise = _nz.Fbm(NoiseCoords.F32, in p, 1.0, 3, 0.5, 2.03, 0.0, 0.0, 0.0);
        // along measures distance from mid-length, shortened by 0.3 on the head half; taper
        // combines a noise-nudged falloff on along with a cutoff near tau = 0.
        double along = (Math.Abs(tau - 0.5) * _len) - (tau < 0.5 ? 0.3 : 0.0);
        double half = _g.HalfLength;
        double taper = NebulaVolume.SmD(along + (0.35f * tipNoise), half + 0.2, half - 0.45);
        taper *= NebulaVolume.SmD(tau, -0.03, 0.05);

        p = new NoisePoint(qu * 1.4, phase.Y, phase.Z);
        float edgeWave = _nz.Fbm(NoiseCoords.F32, in p, 1.0, 3, 0.5, 2.03, 0.0, 0.0, 0.0);
        p = new NoisePoint(qu * 7.0 * _S.Micro, qv * 2.0, phase.X + _S.Phase.X);
        float edgeFine = _nz.Fbm(NoiseCoords.F32, in p, 1.0, 3, 0.5, 2.03, 0.0, 0.0, 0.0);
        // depth is positive while qv lies inside the noise-wobbled edge line, and grows with
        // distance inward.
        double depth = (float)s.Edge + (0.07f * edgeWave) + (0.035f * edgeFine) - qv;
        double inside = NebulaVolume.SmD(depth, -0.004, 0.012);
        double depthPos = depth > 0.0 ? depth : 0.0;
        // rim is a thin edge layer decaying over 0.05; fill below decays over 0.28 and is shaped
        // by the clump mask.
        double rim = inside * Math.Exp(-depthPos / 0.05);

        p = new NoisePoint(qu * 2.6, qv * 3.4, phase.Y + _S.Phase.Y);
        float clump = _nz.Fbm(NoiseCoords.F32, in p, 1.0, 3, 0.5, 2.03, 0.0, 0.0, 0.0);
        float clumpMask = 1.8f * MathF.Pow(NebulaVolume.SmF(clump, -0.12, 0.42), 1.5f);
        double fill = inside * Math.Exp(-depthPos / 0.28) * clumpMask * NebulaVolume.SmD(depth, 1.1, 0.4);

        float gain = (float)(2.2 * taper * s.Brightness * _S.Density * scale);
        // Rim light goes to the oxygen color at 1.15 × gain and fill light to H-alpha; the
        // continuum takes the star color with a base of 0.12 plus up to 0.9 of starlight.
        lines = lines + (_o3 * (float)(rim * 1.15 * gain)) + (_ha * (float)(fill * gain));
        cont = cont + (_gold * (float)(fill * gain * (0.12 + (0.9 * starLit))));
    }

    /// <summary>March the view ray through the sheet slab and write line/continuum emission.</summary>
    public void Render(float dx, float dy, float dz, float[] eLines, float[] eCont)
    {
        var lines = new C3(0f, 0f, 0f);
        var cont = new C3(0f, 0f, 0f);
        NebulaSheet s = _g.Sheet;
        float starAngle = MathF.Acos(V4.Clamp((dx * _sx) + (dy * _sy) + (dz * _sz), -1f, 1f));
        // starLit is 1/(1 + (angle/0.3)²): 1 when looking straight at the star, 0.5 at 0.3 rad,
        // and 0 when there is no star.
        float starLit = _sx == 0f && _sy == 0f && _sz == 0f ? 0f : 1f / (1f + (starAngle / 0.3f * (starAngle / 0.3f)));
        float dn = (dx * (float)s.Normal.X) + (dy * (float)s.Normal.Y) + (dz * (float)s.Normal.Z);
        double planeDist = s.Center.Dot(s.Normal);
        double slab = (s.Amplitude * 1.25) + 0.05;
        // These are the ray distances to the two planes offset by ±slab from the sheet plane; both
        // ends are then clamped to the range 0.4–4.5.
        float t0 = (float)(planeDist - slab) / dn;
        float t1 = (float)(planeDist + slab) / dn;
        float tNear = MathF.Min(MathF.Max(MathF.Min(t0, t1), 0.4f), 4.5f);
        float tFar = MathF.Min(MathF.Max(MathF.Max(t0, t1), 0.4f), 4.5f);
        // When the clamped interval is empty, no sample is taken and the outputs are all zero.
        if (tFar - tNear > 0.0001f)
        {
            const int steps = 88;
            // 88 steps give 89 samples; the first sample only primes the previous-value fields.
            float dt = (tFar - tNear) / steps;
            double prevField = 0.0;
            double prevU = 0.0;
            double prevV = 0.0;
            double prevTau = 0.0;
            for (int i = 0; i <= steps; i++)
            {
                float t = tNear + (dt * i);
                double field = SheetS(dx * t, dy * t, dz * t, out double u, out double v, out double tau);
                if (i > 0)
                {
                    // Math.Sign(0) is 0, so a sample landing exactly on zero also counts as a
                    // crossing.
                    if (Math.Sign(field) != Math.Sign(prevField))
                    {
                        // frac places the crossing by linear interpolation; the weight 0.0177 /
                        // sqrt(slope² + 0.0004) peaks at 0.885 for a flat field and shrinks for
                        // steep crossings.
                        double frac = prevField / (prevField - field);
                        double slope = (field - prevField) / dt;
                        double weight = 0.0177 / Math.Sqrt((slope * slope) + 0.0004);
                        SheetEmit(
                            prevU + ((u - prevU) * frac),
                            prevV + ((v - prevV) * frac),
                            prevTau + ((tau - prevTau) * frac),
                            weight,
                            starLit,
                            ref lines,
                            ref cont);
                    }

                    if (Math.Abs(field) < 0.09)
                    {
                        // This adds a thin glow near the surface; for example, a field of 0.02
                        // gives a factor of exp(−0.5), about 0.61, before dt × 0.06.
                        SheetEmit(u, v, tau, Math.Exp(-(field * field) / 0.0008) * dt * 0.06, starLit, ref lines, ref cont);
                    }
                }

                prevField = field;
                prevU = u;
                prevV = v;
                prevTau = tau;
            }
        }

        // Both output arrays are overwritten, not added to, and need at least three elements.
        eLines[0] = lines.R;
        eLines[1] = lines.G;
        eLines[2] = lines.B;
        eCont[0] = cont.R;
        eCont[1] = cont.G;
        eCont[2] = cont.B;
    }
}
