// NebulaVolume.cs — volumetric emission-absorption march through the nebula region
using System;

namespace ALRALOR.Shared.Sky.V5.Generation;

using Math = System.Math;

/// <summary>Volumetric emission-absorption march through the nebula region.</summary>
internal sealed class NebulaVolume
{
    /// <summary>
    /// _P supplies the sheets, front, centre and palette, and _S supplies the density, Micro scale,
    /// porosity and phase offset that scale or shift most of the noise lookups below.
    /// </summary>
    private readonly NebulaRegion _P;
    private readonly NebulaSector _S;
    /// <summary>
    /// The dust noise uses a seed derived from the same NoiseSeed by XOR, so dust lanes come from a
    /// separate field that still repeats for a given region seed.
    /// </summary>
    private readonly PerlinNoise3 _nz, _nzDust;
    public NebulaVolume(NebulaRegion region, NebulaSector sector)
    { _P = region; _S = sector; _nz = new PerlinNoise3(region.NoiseSeed); _nzDust = new PerlinNoise3(region.NoiseSeed ^ 23130UL); }

    // ---------------------------- smoothstep helpers ------------------------
    internal static double SmD(double x, double e0, double e1)
    { double t = (x - e0) / (e1 - e0); if (t < 0) t = 0; else if (t > 1) t = 1; return t * t * (3.0 - 2.0 * t); }
    /// <summary>
    /// Float twin of SmD: it clamps the normalised position to [0,1] and applies 3t²−2t³, so
    /// SmF(0.15, -0.12, 0.42) gives t = 0.27/0.54 = 0.5 and returns 0.5; reversed edges give a
    /// falling ramp.
    /// </summary>
    internal static float SmF(float x, double e0, double e1)
    {
        float t = (x - (float)e0) / (float)(e1 - e0);
        t = (float)PerlinNoise3.Clip01(t);
        return t * t * (3f - 2f * t);
    }
    private static double Dot(double x, double y, double z, SkyVec3 v) => x * v.X + y * v.Y + z * v.Z;

    /// <summary>
    /// Returns the signed offset of a point from a noise-displaced sheet surface: the point's
    /// coordinate along the sheet normal plus Amplitude times the noise, with zero on the surface;
    /// qu and qv return its in-plane position along the long and cross axes for SheetEmit.
    /// </summary>
    private double SheetS(NebulaSheet sh, float px, float py, float pz,
        out double qu, out double qv)
    {
        double dx = px - sh.Center.X, dy = py - sh.Center.Y, dz = pz - sh.Center.Z;
        qu = Dot(dx, dy, dz, sh.LongAxis);
        qv = Dot(dx, dy, dz, sh.CrossAxis);
        double pn = Dot(dx, dy, dz, sh.Normal);
        double f = sh.Frequency;
        var ph = sh.Phase;
        // The cross axis is sampled at 2.6 times the frequency versus 0.70 along the long axis, so
        // the warped features come out elongated along qu.
        var a = _nz.Warp(NoiseCoords.F64, new NoisePoint(qu * f * 0.70, qv * f * 2.6, pn * f * 0.80), 0.6, 0.55, 2, ph.X, ph.Y, ph.Z);
        float big = _nz.Fbm(NoiseCoords.F64, a, 1.0, 5, 0.55, 2.03, ph.X, ph.Y, ph.Z);
        double mi = _S.Micro;
        // Ridged detail is offset by 35% of the warped point, and Micro scales only the in-plane
        // axes, not the normal.
        var b = new NoisePoint(qu * f * 0.9 * mi + 0.35 * a.X, qv * f * 5.0 * mi + 0.35 * a.Y, pn * f * 1.5 + 0.3 * a.Z);
        var pp = _S.Phase + ph;
        float rid = _nz.Ridged(NoiseCoords.F64, b, 1.0, 3, 0.55, 2.07, pp.X, pp.Y, pp.Z);
        float amp = (float)sh.Amplitude;
        return pn + amp * (big + 0.3f * rid - 0.15f);
    }
    /// <summary>Adds the emission of a sheet point at (qu, qv), weighted by
    /// <paramref name="scale"/>, to the running colour.</summary>
    private void SheetEmit(NebulaSheet sh, double qu, double qv, double scale,
        ref float er, ref float eg, ref float eb)
    {
        var ph = sh.Phase;
        var nz = _nz;
        float mo = nz.Fbm(NoiseCoords.F64, new NoisePoint(qu * 1.2, qv * 1.2, ph.X),
            1.0, 3, 0.5, 2.03);
        // Reversed edges make the envelope 1 where |qu| plus mottle is at most 0.75 and 0 from
        // 1.45 on; for qu = 1.1 and mo = 0, t = 0.5, giving 0.5.
        double cloud = SmD(Math.Abs(qu) + 0.35f * mo, 1.45, 0.75);

        // ---- H-alpha lobe edges ----
        float me = nz.Fbm(NoiseCoords.F64, new NoisePoint(qu * 1.4, ph.Y, ph.Z),
            1.0, 3, 0.5, 2.03);
        float ml = nz.Fbm(NoiseCoords.F64, new NoisePoint(qu * 7.0 * _S.Micro, qv * 2.0, ph.X + _S.Phase.X),
            1.0, 3, 0.5, 2.03);
        // f is positive on the side where qv lies below the noisy lobe edge at Edge and grows with
        // depth past it.
        double f = (float)sh.Edge + 0.14f * me + 0.035f * ml - qv;
        // sf rises from 0 at f = -0.004 to 1 at f = 0.012, a sharp edge; e then decays inward with
        // scale 0.05, so at f = 0.05 it is exp(-1) ≈ 0.37.
        double sf = SmD(f, -0.004, 0.012);
        double pos = f > 0 ? f : 0f;
        double e = sf * Math.Exp(-pos / 0.05);
        float mm = nz.Fbm(NoiseCoords.F64, new NoisePoint(qu * 2.6, qv * 3.4, ph.Y + _S.Phase.Y),
            1.0, 3, 0.5, 2.03);
        // SmF clamps to [0,1], so the mottle factor lies in [0, 1.8].
        float moo = 1.8f * MathF.Pow(SmF(mm, -0.12, 0.42), 1.5f);
        // The H-alpha term decays more slowly (0.28) than the oxygen term, is mottled, and fades
        // out between f = 0.4 and f = 1.1.
        double d = sf * Math.Exp(-pos / 0.28) * moo * SmD(f, 1.1, 0.4);

        var p = _P.Palette;
        double pf = 2.2 * cloud * sh.Brightness * _S.Density;
        // Results are added onto er/eg/eb, so the caller's running colour accumulates across
        // calls.
        er = (float)(er + (e * p.NebulaOxygen.X * 1.15 + d * p.NebulaHalpha.X * 1.0) * pf * scale);
        eg = (float)(eg + (e * p.NebulaOxygen.Y * 1.15 + d * p.NebulaHalpha.Y * 1.0) * pf * scale);
        eb = (float)(eb + (e * p.NebulaOxygen.Z * 1.15 + d * p.NebulaHalpha.Z * 1.0) * pf * scale);
    }

    /// <summary>Direct emission of the shell-shock caustic sheets along a ray (additive).</summary>
    public void RenderShockVeil(float dx, float dy, float dz, out float er, out float eg, out float eb)
    {
        // Zeroed first, so sheets the ray misses add nothing.
        er = eg = eb = 0f;
        foreach (var sh in _P.Sheets)
        {
            float denom = dx * (float)sh.Normal.X + dy * (float)sh.Normal.Y + dz * (float)sh.Normal.Z;
            double dUnit = sh.Center.Dot(sh.Normal);
            double spread = sh.Amplitude * 1.25 + 0.05;
            // a and b are the ray distances where the ray meets the slab |normal offset| ≤ spread
            // around each sheet plane, taking the ray to start at the origin.
            float a = (float)(dUnit - spread) / denom;
            float b = (float)(dUnit + spread) / denom;
            // The slab interval is clipped to the same 0.4–3.4 distance window for every sheet.
            float s0 = ClipF(MathF.Min(a, b), 0.4f, 3.4f);
            float s1 = ClipF(MathF.Max(a, b), 0.4f, 3.4f);
            // The negated comparison also skips the sheet when the interval is NaN.
            if (!(s1 - s0 > 1e-4f)) continue;
            // N intervals give N+1 samples, endpoints included.
            const int N = 88;
            float h = (s1 - s0) / N;
            double pS = 0, pU = 0, pV = 0;
            for (int i = 0; i <= N; i++)
            {
                float s = s0 + h * i;
                float px = dx * s, py = dy * s, pz = dz * s;
                double ss = SheetS(sh, px, py, pz, out double qu, out double qv);
                if (i > 0)
                {
                    // A sign change between consecutive samples marks a crossing of the sheet
                    // surface; Sign maps NaN to 2, which never equals the sign of a number.
                    if (Sign(ss) != Sign(pS))
                    {
                        // zero-crossing -> emit at the interpolated point (laminar sheet)
                        double fr = pS / (pS - ss);
                        double u = pU + (qu - pU) * fr, v = pV + (qv - pV) * fr;
                        // The weight falls with the slope of ss along the ray, so grazing
                        // crossings glow more; the 4e-4 floor caps it at 0.0177/0.02 = 0.885 when
                        // the slope is zero.
                        double scale = 0.0177 / Math.Sqrt(((ss - pS) / h) * ((ss - pS) / h) + 4e-4);
                        SheetEmit(sh, u, v, scale, ref er, ref eg, ref eb);
                    }
                    // Samples within 0.09 of the surface add a Gaussian halo weighted by the step
                    // length, independent of any crossing.
                    if (Math.Abs(ss) < 0.09) SheetEmit(sh, qu, qv, Math.Exp(-(ss * ss) / 8e-4) * h * 0.06, ref er, ref eg, ref eb);
                }
                // The previous sample must be kept for the next interval's crossing test and
                // interpolation.
                pS = ss; pU = qu; pV = qv;
            }
        }
    }
    private static int Sign(double v) => v > 0 ? 1 : (v < 0 ? -1 : (v == 0 ? 0 : 2));
    private static float ClipF(float v, float lo, float hi) => MathF.Min(MathF.Max(v, lo), hi);

    // density, ionisation driver, mottle at a point (in-region). `cheap` skips the secondary warp and fine octaves.
    private double DensA(double px, double py, double pz, bool cheap,
        out double delta, out float fb)
    {
        // Evaluates the front's density at a point and returns it; delta is the signed depth past
        // the displaced front (positive on the emitting side), and fb is the mottle noise reused
        // by the caller for tinting. Cheap mode, used for shadow rays, drops the secondary warp,
        // keeps two ridged octaves and replaces fb with half the cell noise.
        var f = _P.Front;
        var c = _P.Center;
        double mi = _S.Micro;
        var ph = f.Phase;
        var bp = _S.Phase; // per-sector signature offset

        double dx = px - c.X, dy = py - c.Y, dz = pz - c.Z;
        double pn = Dot(dx, dy, dz, f.Normal);
        double pa = Dot(dx, dy, dz, f.AxisA);
        double pb = Dot(dx, dy, dz, f.AxisB);

        var warp = _nz.Warp(NoiseCoords.F64, new NoisePoint(pa * 1.1, pb * 1.1, pn * 0.35), 0.8, 0.5, 2, ph.X, ph.Y, ph.Z);
        float big = _nz.Fbm(NoiseCoords.F64, warp, 1.0, 3, 0.5, 2.03, ph.X, ph.Y, ph.Z);
        float cell = _nz.Ridged(NoiseCoords.F64, new NoisePoint(warp.X * 3.0 * mi, warp.Y * 3.0 * mi, warp.Z * 3.0 * mi),
            1.0, cheap ? 2 : 5, 0.55, 2.25, bp.X, bp.Y, bp.Z);

        // The filament term is squared-off positive noise with a Gaussian falloff across AxisB: at
        // pb = 0.45 it is scaled by exp(-1).
        var m = new NoisePoint(pa * 3.2, pb * 1.4, pn * 1.2);
        if (!cheap) m = _nz.Warp(NoiseCoords.F64, m, 1.3, 0.25, 2, ph.X * .5, ph.Y * .5, ph.Z * .5);
        float poly = _nz.Fbm(NoiseCoords.F64, new NoisePoint(m.X + ph.Y, m.Y, m.Z + ph.Z), 1.0, 3, 0.5, 2.03);
        double pol = MathF.Pow(poly > 0 ? poly : 0, 2.2f);
        double ex = pb / 0.45;
        double ring = pol * Math.Exp(-(ex * ex));

        double shell = (float)f.Amplitude * (big + 0.6f * cell - 0.25f);
        // The filaments displace the surface used for delta, but ptr uses the shell alone, so they
        // do not move the front fade below.
        double pS = shell + f.Amplitude * 5.0 * ring;
        delta = pS - pn;
        double ptr = shell - pn;
        double pR2 = dx * dx + dy * dy + dz * dz;

        float fth = 0.55f + 0.35f * big;
        float pHi = fth + 0.25f, pLo = fth - 0.2f;
        // ft runs from 0 at ptr = pHi to 1 at ptr = pLo, then gets the same smoothstep shaping as
        // SmD; the radial factor is 1 inside r² ≈ 0.7 and 0 beyond 1.8, before the noise scaling
        // of r².
        double ft = (ptr - pHi) / (pLo - pHi);
        ft = ft < 0 ? 0 : (ft > 1 ? 1 : ft);
        double front = SmD(pR2 * (1f + 0.4f * big), 1.8, 0.7) * (ft * ft * (3.0 - 2.0 * ft));

        // background mottle
        if (cheap) { fb = cell * 0.5f; }
        else
        {
            float ms = (float)mi;
            var mm = new NoisePoint((float)px * 3.2f * ms + bp.X, (float)py * 3.2f * ms + bp.Y, (float)pz * 3.2f * ms + bp.Z);
            fb = _nz.Fbm(NoiseCoords.F64, mm, 1.0, 6, 0.56, 2.03);
        }
        float mottle = 0.6f + 1.1f * fb + (float)_S.Porosity;
        // The density is zero where delta ≤ 0 and reaches full strength 0.012 past the front;
        // negative mottle is clamped to zero.
        return SmD(delta, 0.0, 0.012) * (mottle > 0 ? mottle : 0) * front * _S.Density;
    }

    /// <summary>Marches the ionisation front along a ray: line emission, continuum emission
    /// and per-channel transmittance. Local light sources add to the ionisation.</summary>
    public void RenderIonizationFront(float dx, float dy, float dz, float jit,
        float[] eLines, float[] eCont, float[] tr)
    {
        // Reset first, so an early return reports no emission and full transmittance.
        eLines[0] = eLines[1] = eLines[2] = 0f;
        eCont[0] = eCont[1] = eCont[2] = 0f;
        tr[0] = tr[1] = tr[2] = 1f;
        var f = _P.Front;
        var c = _P.Center;
        var cc = f.ClusterCenter;
        float pB = dx * (float)c.X + dy * (float)c.Y + dz * (float)c.Z;
        // Ray-sphere discriminant around Center with radius² 1.8225, taking the ray from the
        // origin with a unit direction; a miss or NaN returns early.
        float pD = pB * pB - (float)c.Dot(c) + 1.8225f;
        if (!(pD > 0f)) return;
        float pSq = MathF.Sqrt(pD);
        // Marching starts no closer than 0.4, matching the sheets' near limit.
        float s0 = MathF.Max(pB - pSq, 0.4f);
        float s1 = pB + pSq;
        const int N = 112;
        float h = (s1 - s0) / N;
        var p = _P.Palette;
        var oxC = p.NebulaOxygen; var haC = p.NebulaHalpha; var duC = p.Dust; var ionC = p.NebulaHaze;
        var amC = p.Ambient * 0.5 + duC * 0.12;
        float er = 0, eg = 0, eb = 0, dr = 0, dg = 0, db = 0;
        float trR = 1, trG = 1, trB = 1;
        var sources = f.Sources;
        var shadowSteps = ShadowSteps;

        for (int i = 0; i < N; i++)
        {
            // jit shifts every sample by the same fraction of a step.
            float s = s0 + h * (i + jit);
            float px = dx * s, py = dy * s, pz = dz * s;
            double den = DensA(px, py, pz, false, out double delta, out float fb);

            // accumulated local-source ionisation at this sample
            double exWgt = 0;
            double ux = cc.X - px, uy = cc.Y - py, uz = cc.Z - pz;
            double exD2 = ux * ux + uy * uy + uz * uz;
            double exInv = 1.0 / Math.Sqrt(exD2);
            // Cluster falloff: 1 at the cluster centre and 0.5 at distance 0.4, where d² = 0.16.
            double exDf = 0.16 / (0.16 + exD2);
            foreach (var src in sources)
            {
                double sx = px - src.Position.X, sy = py - src.Position.Y, sz = pz - src.Position.Z;
                double sd2 = sx * sx + sy * sy + sz * sz;
                // Each source adds Weight at its position and half that where d² equals Radius.
                exWgt += src.Weight * src.Radius / (src.Radius + sd2);
            }
            double sum = 0;
            // The shadow march runs only where density is significant; otherwise sum stays 0 and
            // the sample is unshadowed.
            if (den > 1e-3)
            {
                // optical depth toward the cluster centre
                double st = 0;
                foreach (double so in shadowSteps)
                {
                    double ns = DensA(px + ux * exInv * so, py + uy * exInv * so, pz + uz * exInv * so,
                        true, out _, out _);
                    // Optical depth toward the cluster: each segment's length times the density at
                    // its far end, scaled by the same 34 used for sig.
                    sum += ns * (so - st) * 34.0;
                    st = so;
                }
            }
            double delPos = delta > 0 ? delta : 0;
            // Cluster light is shadowed and depth-attenuated, while local sources are only
            // depth-attenuated.
            double ion = exDf * Math.Exp(-sum) * Math.Exp(-delPos * 7.0) + exWgt * Math.Exp(-delPos * 12.0);
            float warm = 0.35f + 1.2f * fb;
            double iV = warm > 0.05f ? warm : 0.05f;
            // The oxygen layer is thinner than H-alpha: at delPos = 0.018, gO = 0.37·iV and gH =
            // 0.67·iV.
            double gO = Math.Exp(-delPos / 0.018) * iV;
            double gH = Math.Exp(-delPos / 0.045) * iV;
            double sig = den * 34.0 * SmD(delta, 0.01, 0.07);

            // dust: cavity wall
            double pdx = px - c.X, pdy = py - c.Y, pdz = pz - c.Z;
            double radT = pdx * pdx + pdy * pdy + pdz * pdz;
            float wall = 0.55f + 0.8f * fb;
            // Reversed edges place the wall glow on the near side: 1 for delta ≤ -0.25 and 0 from
            // 0.02, limited radially to r² ≤ 1.8.
            double dwall = SmD(delta, 0.02, -0.25) * SmD(radT, 1.8, 0.6)
                * (exDf + 0.5 * exWgt) * (wall > 0 ? wall : 0);
            double jO = den * ion * gO;
            double jH = den * ion * gH;
            var sc = sig * ion;
            float qf = 0.25f + 0.9f * (fb + 0.4f);
            float brite = qf < 0.1f ? 0.1f : (qf > 1.6f ? 1.6f : qf);
            var jD = sig * brite;

            // emission: [OIII] and H-alpha lines plus the dust-wall glow
            double em0 = jO * oxC.X * 110 + jH * haC.X * 80 + dwall * (0.6 * ionC.X + 0.3 * oxC.X) * 0.35;
            double em1 = jO * oxC.Y * 110 + jH * haC.Y * 80 + dwall * (0.6 * ionC.Y + 0.3 * oxC.Y) * 0.35;
            double em2 = jO * oxC.Z * 110 + jH * haC.Z * 80 + dwall * (0.6 * ionC.Z + 0.3 * oxC.Z) * 0.35;
            // Continuum: the ionised dust colour plus an ambient term driven by extinction and
            // mottle brightness.
            var pr0 = sc * duC.X * 0.6 + jD * amC.X * 0.55;
            var pr1 = sc * duC.Y * 0.6 + jD * amC.Y * 0.55;
            var pr2 = sc * duC.Z * 0.6 + jD * amC.Z * 0.55;

            // Front-to-back compositing: each sample is dimmed by the transmittance from the
            // samples before it, and only then is the transmittance reduced, so this order must
            // hold.
            er = (float)(er + trR * em0 * h); eg = (float)(eg + trG * em1 * h); eb = (float)(eb + trB * em2 * h);
            dr = (float)(dr + trR * pr0 * h); dg = (float)(dg + trG * pr1 * h); db = (float)(db + trB * pr2 * h);
            trR = (float)(trR * Math.Exp(-sig * Red[0] * h));
            trG = (float)(trG * Math.Exp(-sig * Red[1] * h));
            trB = (float)(trB * Math.Exp(-sig * Red[2] * h));
            // Every eighth step the march stops once all channels fall to 4e-3 or below; NaN also
            // stops it.
            if ((i % 8) == 7 && !(MathF.Max(trR, MathF.Max(trG, trB)) > 4e-3f)) break;
        }
        eLines[0] = er; eLines[1] = eg; eLines[2] = eb;
        eCont[0] = dr; eCont[1] = dg; eCont[2] = db;
        tr[0] = trR; tr[1] = trG; tr[2] = trB;
    }

    /// <summary>Foreground lane dust along a ray: per-channel transmittance and scattered light.</summary>
    public void ForegroundDust(float dx, float dy, float dz, float[] tf, float[] scat)
    {
        // Six samples on a shell at distances from 0.983 to 1.317 times 1.6 (about 1.57 to 2.11)
        // build the optical depth tauP.
        float tauP = 0;
        double mi = _S.Micro;
        var ph = _S.Phase;
        for (int i = 0; i < 6; i++)
        {
            float dd = (float)(0.95 + 0.4 * (i + 0.5) / 6.0);
            float px = dx * dd * 1.6f, py = dy * dd * 1.6f, pz = dz * dd * 1.6f;
            var a = _nzDust.Warp(NoiseCoords.F32StrongOffset, new NoisePoint(px, py, pz), 0.9, 0.55, 2,
                ph.X * 0.02, ph.Y * 0.02, ph.Z * 0.02);
            float lane = _nzDust.Ridged(NoiseCoords.F32StrongOffset, a, 1.4 * mi, 4, 0.55, 2.07, ph.X, ph.Y, ph.Z);
            float mottle = SmF(_nzDust.Fbm(NoiseCoords.F32, a, 0.7, 3, 0.5, 2.03), -0.05, 0.35);
            // Raising lane to 3.2 narrows the ridges into thin lanes before the mottle gates them.
            tauP += MathF.Pow(lane, 3.2f) * mottle * 0.43333334f;
        }
        // Per-channel extinction makes blue fall fastest and red slowest.
        for (int i = 0; i < 3; i++) tf[i] = MathF.Exp(-tauP * Red[i]);
        float trN = (tf[0] + tf[1] + tf[2]) / 3f;
        var c = _P.Palette.Dust;
        float ex = 1f - trN;
        // The scattered light is the mean absorbed fraction times the dust colour, with a small
        // fixed gain.
        scat[0] = (float)(ex * c.X * 0.012);
        scat[1] = (float)(ex * c.Y * 0.012);
        scat[2] = (float)(ex * c.Z * 0.012);
    }

    // per-channel extinction and shadow-ray sample distances
    private static readonly float[] Red = new float[] { 0.78f, 1.0f, 1.28f };
    /// <summary>
    /// Distances must ascend, because each shadow segment's length is the difference from the
    /// previous entry.
    /// </summary>
    private static readonly double[] ShadowSteps = new double[] { 0.020, 0.050, 0.100, 0.200 };
}

/// <summary>
/// Bit-exact mirror of the <c>numpy.random</c> stream (PCG64 bit generator + SeedSequence,
/// ziggurat standard normal, Lemire 32-bit uniform ints, Fisher-Yates permutation).
/// </summary>
internal sealed class NumpyRandom
{
    // ---- PCG64: state/increment as hi:lo uint64 pairs, 128-bit LCG, XSL-RR output ----
    private const ulong MulHi = 2549297995355413924UL;   // PCG64 default multiplier
    /// <summary>
    /// MulHi:MulLo are the high and low halves of one 128-bit multiplier.
    /// </summary>
    private const ulong MulLo = 4865540595714422341UL;
    /// <summary>
    /// The increment is made odd in the constructor.
    /// </summary>
    private ulong _stateHi, _stateLo, _incHi, _incLo;

    // ---- buffered 32-bit half of the 64-bit stream (Lemire ints only) ----
    private bool _hasUInt32;
    /// <summary>
    /// NextUInt32 returns the low half of a 64-bit draw and buffers the high half for its next
    /// call; NextUInt64 neither uses nor clears this buffer.
    /// </summary>
    private uint _bufferedUInt32;

    public NumpyRandom(ulong seed)
    {
        // four 64-bit state words from SeedSequence(seed)
        ulong[] key = SeedSequenceState64(seed, 4);
        // PCG64 seeding: inc = (initseq << 1) | 1; state = 0; step; state += initstate; step
        ulong initseq0 = key[2], initseq1 = key[3];
        // key[2]:key[3] is shifted left by one bit across the halves, carrying bit 63 of the low
        // word into the high word, and bit 0 is set.
        _incHi = (initseq0 << 1) | (initseq1 >> 63);
        _incLo = (initseq1 << 1) | 1UL;
        _stateHi = 0; _stateLo = 0;
        // Step, add the initial state, then step again; this order fixes the whole stream.
        Step();
        Add128(ref _stateHi, ref _stateLo, key[0], key[1]);
        Step();
    }

    public ulong NextUInt64()
    {
        // XSL-RR output of the new state: rotate(hi ^ lo, hi >> 58)
        Step();
        ulong value = _stateHi ^ _stateLo;
        // The top six bits of the new state give a right-rotation of 0–63; `(-rot) & 63` keeps the
        // left shift in range.
        int rot = (int)(_stateHi >> 58);
        return (value >> rot) | (value << ((-rot) & 63));
    }

    public uint NextUInt32()
    {
        if (_hasUInt32)
        {
            _hasUInt32 = false;
            return _bufferedUInt32;
        }

        ulong next64 = NextUInt64();
        _hasUInt32 = true;
        _bufferedUInt32 = (uint)(next64 >> 32);
        return (uint)(next64 & uint.MaxValue);
    }

    /// <summary>
    /// The top 53 bits scaled by 2^-53 give a double in [0,1).
    /// </summary>
    public double NextDouble() => (NextUInt64() >> 11) * (1.0 / 9007199254740992.0);

    public double Uniform(double low, double high) => low + (high - low) * NextDouble();

    public double Normal(double loc, double scale) => loc + scale * StandardNormal();

    /// <summary>random.choice(count) for a 1-D int array: one Lemire-bounded draw in [0,count).</summary>
    public int ChooseIndex(int count)
    {
        if (count < 1) throw new ArgumentOutOfRangeException(nameof(count));
        // The bound is inclusive, so count 1 returns 0 without drawing.
        return (int)BoundedLemire32((uint)(count - 1));
    }

    // np.random.permutation(n) == Fisher-Yates from the last element down, over uint32 indices.
    public int[] Permutation(int n)
    {
        var x = new int[n];
        for (int i = 0; i < n; ++i) x[i] = i;
        // j lies in [0,i]; n of 0 or 1 draws nothing.
        for (int i = n - 1; i > 0; --i)
        {
            int j = (int)RandomInterval((uint)i);
            int t = x[i]; x[i] = x[j]; x[j] = t;
        }
        return x;
    }

    /// <summary>
    /// Returns a value in [0,rng]: it multiplies a 32-bit draw by rng+1, takes the high 32 bits,
    /// and redraws while the low 32 bits fall below 2^32 mod (rng+1). For rng = 2 the threshold is
    /// 1, so only a low part of 0 is redrawn.
    /// </summary>
    private uint BoundedLemire32(uint rng)
    {
        if (rng == 0u) return 0u;
        if (rng == 0xFFFFFFFFu) return NextUInt32();
        uint rngExc = rng + 1u;
        ulong m = (ulong)NextUInt32() * rngExc;
        uint left = (uint)(m & 0xFFFFFFFFUL);
        if (left < rngExc)
        {
            // Since 0xFFFFFFFF − rng equals 2^32 − rngExc, the remainder equals 2^32 mod rngExc.
            uint threshold = (0xFFFFFFFF - rng) % rngExc;   // uint32 wraparound, == C
            while (left < threshold)
            {
                m = (ulong)NextUInt32() * rngExc;
                left = (uint)(m & 0xFFFFFFFFUL);
            }
        }
        return (uint)(m >> 32);
    }

    private uint RandomInterval(uint max)
    {
        if (max == 0u) return 0u;
        uint mask = max, value;
        // The bit smear gives the smallest all-ones mask ≥ max: for max = 5 the mask is 7, and
        // draws of 6 or 7 are redrawn.
        mask |= mask >> 1; mask |= mask >> 2; mask |= mask >> 4; mask |= mask >> 8; mask |= mask >> 16;
        do { value = NextUInt32() & mask; } while (value > max);
        return value;
    }

    // ---- ziggurat standard normal over 256-layer tables ----
    private double StandardNormal()
    {
        for (;;)
        {
            ulong r = NextUInt64();
            // Low eight bits pick the layer, the next bit the sign, and the next 52 bits the
            // magnitude.
            int idx = (int)(r & 0xFF);
            r >>= 8;
            bool sign = (r & 1) != 0;
            ulong rabs = (r >> 1) & 0x000FFFFFFFFFFFFFUL;
            double x = rabs * Ziggurat.Wi[idx];
            if (sign) x = -x;
            // Values inside the layer's rectangle are accepted without evaluating the density.
            if (rabs < Ziggurat.Ki[idx]) return x;
            if (idx == 0)                                          // the tail beyond R
            {
                double xx, yy;
                do
                {
                    xx = -Ziggurat.InvR * Log1P(-NextDouble());
                    yy = -Log1P(-NextDouble());
                } while (!((yy + yy) > xx * xx));
                // Tail samples take their sign from a separate bit of rabs.
                return ((rabs >> 8) & 0x1) == 0 ? Ziggurat.R + xx : -(Ziggurat.R + xx);
            }
            // Wedge test: a uniform height between the layer's bounds is compared with the
            // unnormalised density.
            if (((Ziggurat.Fi[idx - 1] - Ziggurat.Fi[idx]) * NextDouble() + Ziggurat.Fi[idx])
                < Math.Exp(-0.5 * x * x)) return x;                // wedge rejection sample
        }
    }

    // log1p by the compensated form log(u) * x / (u - 1), used by the tail sampler
    private static double Log1P(double x)
    {
        double u = 1.0 + x;
        // When 1+x rounds to exactly 1, x itself is returned.
        return u == 1.0 ? x : Math.Log(u) * x / (u - 1.0);
    }

    // ---- PCG64 128-bit LCG ----
    private void Step()
    {
        // state = state·multiplier + increment, mod 2^128.
        Mul128(_stateHi, _stateLo, MulHi, MulLo, out ulong hi, out ulong lo);
        Add128(ref hi, ref lo, _incHi, _incLo);
        _stateHi = hi; _stateLo = lo;
    }

    private static void Add128(ref ulong hi, ref ulong lo, ulong bHi, ulong bLo)
    {
        ulong newLo = lo + bLo;
        hi = hi + bHi + (newLo < lo ? 1UL : 0UL);
        lo = newLo;
    }

    private static void Mul128(ulong aHi, ulong aLo, ulong bHi, ulong bLo, out ulong hi, out ulong lo)
    {
        MulFull64(aLo, bLo, out ulong carryHi, out lo);
        // The cross products need only their low 64 bits, and aHi·bHi is dropped, because those
        // bits lie at or above 2^128.
        hi = carryHi + (aHi * bLo) + (aLo * bHi);
    }

    private static void MulFull64(ulong a, ulong b, out ulong hi, out ulong lo)
    {
        const ulong Mask = 0xFFFFFFFFUL;
        ulong aLo = a & Mask, aHi = a >> 32, bLo = b & Mask, bHi = b >> 32;
        ulong ll = aLo * bLo, lh = aLo * bHi, hl = aHi * bLo, hh = aHi * bHi;
        // mid stays below 2^34, and its carry above 32 bits is added into hi.
        ulong mid = (ll >> 32) + (lh & Mask) + (hl & Mask);
        lo = (mid << 32) | (ll & Mask);
        hi = hh + (lh >> 32) + (hl >> 32) + (mid >> 32);
    }

    // ---- numpy.random.SeedSequence(seed).generate_state(words64) over uint32 words ----
    internal static ulong[] SeedSequenceState64(ulong seed, int words64)
    {
        const uint InitA = 0x43B0D7E5u, MultA = 0x931E8875u;
        const uint InitB = 0x8B51F9DDu, MultB = 0x58F38DEDu;
        const uint MixMultL = 0xCA01F9DDu, MixMultR = 0x4973F715u, XShift = 16u;

        uint Mix(uint x, uint y)
        {
            uint r = MixMultL * x - MixMultR * y;
            return r ^ (r >> (int)XShift);
        }

        // The seed is split into 32-bit words, low word first; zero gives one zero word.
        uint[] entropy = seed == 0UL ? new uint[] { 0u }
            : (seed >> 32) == 0UL ? new uint[] { (uint)seed }
            : new uint[] { (uint)seed, (uint)(seed >> 32) };

        uint hashConst = InitA;
        // Every call mutates the captured hashConst, so the results depend on call order.
        uint HashMix(uint value)
        {
            value ^= hashConst;
            hashConst *= MultA;
            value *= hashConst;
            value ^= value >> (int)XShift;
            return value;
        }

        // pool_init: hashmix of the entropy (zero-padded to the pool size), then mix across
        var pool = new uint[4];
        // Pool slots beyond the entropy are hashed from zero.
        for (int i = 0; i < 4; ++i) pool[i] = HashMix(i < entropy.Length ? entropy[i] : 0u);
        for (int s = 0; s < 4; ++s)
            for (int d = 0; d < 4; ++d)
                if (s != d) pool[d] = Mix(pool[d], HashMix(pool[s]));
        // generate_state: a second independent hash stream (B)
        uint hashConstB = InitB;
        // Two 32-bit words per 64-bit output, reading the pool cyclically.
        int count = words64 * 2;
        var state = new uint[count];
        for (int i = 0; i < count; ++i)
        {
            uint v = pool[i % 4];
            v ^= hashConstB;
            hashConstB *= MultB;
            v *= hashConstB;
            v ^= v >> (int)XShift;
            state[i] = v;
        }

        var words = new ulong[words64];
        // Each even-indexed word becomes the low half.
        for (int i = 0; i < words64; ++i) words[i] = (ulong)state[2 * i] | ((ulong)state[2 * i + 1] << 32);
        return words;
    }

    /// <summary>
    /// The 256-layer standard-normal ziggurat tables, built once at type initialisation.
    /// </summary>
    private static class Ziggurat
    {
        public const double R = 3.65415288536100916959E0;
        /// <summary>
        /// InvR is the reciprocal of R.
        /// </summary>
        public const double InvR = 2.73661237329758344369E-1;
        public static readonly ulong[] Ki;
        public static readonly double[] Wi, Fi;

        static Ziggurat()
        {
            Ki = new ulong[256];
            Wi = new double[256];
            Fi = new double[256];
            // layers built downward from the tail edge R
            double v = 4.928673233974655e-3 / Math.Exp(-0.5 * R * R), dn = R, tn = dn;
            // 4.503599627370496e15 is 2^52, matching the 52-bit rabs magnitude.
            Ki[0] = (ulong)(dn / v * 4.503599627370496e15);
            // The loop fills only Ki[2]..Ki[255], so layer 1 never fast-accepts.
            Ki[1] = 0UL;
            Wi[0] = v / 4.503599627370496e15;
            Wi[255] = dn / 4.503599627370496e15;
            Fi[0] = 1.0;
            Fi[255] = Math.Exp(-0.5 * R * R);
            for (int i = 254; i >= 1; --i)
            {
                // Each next layer edge comes from the equal-area condition using the previous
                // edge.
                dn = Math.Sqrt(-2.0 * Math.Log(4.928673233974655e-3 / dn + Math.Exp(-0.5 * dn * dn)));
                Ki[i + 1] = (ulong)(dn / tn * 4.503599627370496e15);
                tn = dn;
                Fi[i] = Math.Exp(-0.5 * dn * dn);
                Wi[i] = dn / 4.503599627370496e15;
            }
        }
    }
}
