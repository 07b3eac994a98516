/*
 * Evaluates a sector's galaxies as six additive generator weights per sky direction. Create
 * validates each component and builds one Galaxy per entry, whose constructor fixes a
 * tangent-plane basis, an angular cap and shape parameters drawn from the component's seed.
 * Evaluate clears the caller's span and lets each galaxy add into it when the direction falls
 * inside its cap: ellipticals use a closed-form profile and other kinds the disc path, where March
 * integrates Emit's emission and absorption along a line of sight. RestColor and Attenuate then
 * work on the filled weights.
 */
using System;
using System.Collections.Generic;
using ALRALOR.Shared.Sky.V5.Contracts;
namespace ALRALOR.Shared.Sky.V5.Generation
{
    using Math = System.Math;
    /// <summary>
    /// Brightness field of the galaxies of a sector, evaluated per direction. Each direction accumulates six
    /// generator weights; RestColor turns them into colour and Attenuate scales them by dust transmission.
    /// Create returns null when there are no galaxies: callers own the null check.
    /// </summary>
    public sealed partial class GalaxyField
    {
        public const int WeightCount = 6;

        /// <summary>Finest angular detail (radians) resolved by the disc noise; feature scales are floored relative to it.</summary>
        public const double MinDetailRadians = Math.PI / 2048;

        /// <summary>
        /// Window fades between 0.8 and this radius; the x²+y² ≥ 1.5625 test in Add is this value
        /// squared.
        /// </summary>
        internal const double Extent = 1.25; // no field anywhere beyond this x rayleigh
        internal readonly Galaxy[] _galaxies;

        GalaxyField(Galaxy[] galaxies) => _galaxies = galaxies;

        /// <summary>Returns null for a null or empty list.</summary>
        public static GalaxyField Create(IReadOnlyList<GalaxyComponent> galaxies)
        {
            // Callers must handle a null result; a null or invalid entry in a non-empty list
            // throws instead.
            if (galaxies == null || galaxies.Count == 0)
                return null;
            var g = new Galaxy[galaxies.Count];
            for (int i = 0; i < g.Length; i++)
            {
                GalaxyComponent orphan = galaxies[i] ?? throw new System.ArgumentException("Null galaxy.", nameof(galaxies));
                if (!orphan.IsValid())
                    throw new System.ArgumentException("Invalid galaxy component.", nameof(galaxies));
                g[i] = new Galaxy(orphan);
            }
            return new GalaxyField(g);
        }

        /// <summary>Coarse test whether a direction lies within margin of any galaxy's cap.</summary>
        public bool Near(double dx, double dy, double dz, double margin)
        {
            foreach (Galaxy g in _galaxies)
                if (g.Near(dx, dy, dz, margin))
                    return true;
            return false;
        }

        /// <summary>Clears w and adds the generator weights of every galaxy for a direction.</summary>
        public void Evaluate(double dx, double dy, double dz, Span<double> w)
        {
            for (int i = 0; i < 6; i++)
                w[i] = 0.0;
            foreach (Galaxy g in _galaxies)
                g.Add(dx, dy, dz, w);
        }

        /// <summary>Rest-frame colour = Σ w[i]·GeneratorRest[i].</summary>
        public static void RestColor(ReadOnlySpan<double> w, Span<double> rgb)
        {
            double[] cube = SkySpectral.GeneratorRest;
            for (int c = 0; c < 3; c++)
            {
                double v = 0.0;
                for (int i = 0; i < 6; i++)
                    v += w[i] * cube[i * 3 + c];
                rgb[c] = v;
            }
        }

        /// <summary>Scales each weight by its luminance-weighted transmission
        /// t = (u·T)/u0, clamped into [0, max(T)].</summary>
        public static void Attenuate(Span<double> w, float tr, float tg, float tb)
        {
            double[] cube = SkySpectral.GeneratorRest;
            double[] lum = SkySpectral.Lum;
            for (int i = 0; i < 6; i++)
            {
                if (w[i] == 0.0)
                    continue;
                // u is the generator's rest colour times the luminance weights, and t averages the
                // three transmissions weighted by u: equal u with transmissions 1, 0.5 and 0 gives
                // t = 0.5.
                double ur = cube[i * 3] * lum[0], ug = cube[i * 3 + 1] * lum[1], ub = cube[i * 3 + 2] * lum[2], u0 = ur + ug + ub;
                double t = (ur * tr + ug * tg + ub * tb) / u0;
                double tmax = Math.Max(tr, Math.Max(tg, tb));
                w[i] *= t < 0.0 ? 0.0 : (t > tmax ? tmax : t);
            }
        }

        /// <summary>
        /// Each table's six entries sum to 1, so the amount given to Accumulate is the total weight
        /// added.
        /// </summary>
        internal static readonly double[] BulgeColour = { 0, 0, 0, 0.62, 0.38, 0 };
        internal static readonly double[] OldDiscColour = { 0, 0, 0, 0.30, 0.55, 0.15 };
        internal static readonly double[] YoungColour = { 0, 0, 0, 0, 0.32, 0.68 };
        internal static readonly double[] KnotColour = { 0.40, 0, 0.08, 0, 0.12, 0.40 };
        internal static readonly double[] EllipticalColour = { 0, 0, 0, 0.70, 0.30, 0 };

        /// <summary>
        /// Cubic step that is 0 at or below e0 and 1 at or above e1; SmoothStep(0.8, 1.25, 1.025)
        /// returns 0.5.
        /// </summary>
        static double SmoothStep(double e0, double e1, double v)
        {
            double t = (v - e0) / (e1 - e0);
            t = t < 0.0 ? 0.0 : (t > 1.0 ? 1.0 : t);
            return t * t * (3.0 - 2.0 * t);
        }

        static double Window(double r) => 1.0 - SmoothStep(0.8, Extent, r);

        static double Blob(double q) => q > 0.0 ? 25.0 * q * q : 0.0;

        /// <summary>
        /// Smooth, always positive form of max(x, 0): x = 0 gives 0.05, x = 1 about 1.0025, and x =
        /// -1 about 0.0025.
        /// </summary>
        static double SoftPositive(double x) => 0.5 * (x + Math.Sqrt(x * x + 0.01));

        static double Sech2(double t)
        {
            double a = Math.Abs(t);
            if (a > 20.0)
                return 0.0;
            double c = Math.Cosh(a);
            return 1.0 / (c * c);
        }

        static void Accumulate(Span<double> w, double[] colour, double amount)
        {
            if (amount == 0.0)
                return;
            for (int i = 0; i < 6; i++)
                w[i] += colour[i] * amount;
        }

        /// <summary>One galaxy: plane basis, shape parameters drawn from its seed, and the per-direction evaluation.</summary>
        internal sealed partial class Galaxy
        {
            internal readonly GalaxyKind _kind;
            /// <summary>
            /// _c is the unit centre direction; _a and _b span its tangent plane, with _a turned
            /// from a reference axis by the position angle.
            /// </summary>
            internal readonly SkyVec3 _c, _a, _b; // plane basis
            /// <summary>
            /// Tangent of half the angular size, and the cap half-angle that reaches Extent times
            /// that radius in the tangent plane.
            /// </summary>
            internal readonly double _tanR, _capAngle, _cosCap;
            internal readonly double _cosI, _sinI, _brightness; // cosI · sinI · brightness
            internal readonly PerlinNoise3 _noise;
            internal readonly double _fLo, _fMid, _fHi;
            internal readonly int _oLo, _oMid, _oHi;
            internal readonly int _arms, _steps;
            internal readonly double _pitchCot, _phase0, _warp, _laneShift;
            internal readonly double _veinWidth, _windCore, _coreSoft2;
            /// <summary>
            /// Lengths are in galaxy-radius units; the Elliptical branch leaves _hR, _hz, _hzd,
            /// _disc, _knotAmp and _kappa0 at zero, and AddElliptical reads none of them.
            /// </summary>
            internal readonly double _hR, _hz, _hzd, _rb, _rn, _q0, _elong, _bulge, _nucleus, _disc, _armContrast, _knotAmp, _knotThr, _kappa0;

            public Galaxy(GalaxyComponent g)
            {
                _kind = g.Kind;
                _c = new SkyVec3(g.Direction.X, g.Direction.Y, g.Direction.Z).Normalized();
                // Uses the X axis when the centre lies within about 8° of ±Y, so projecting up
                // onto the tangent plane never nears zero length.
                SkyVec3 up = Math.Abs(_c.Y) < 0.99 ? new SkyVec3(0, 1, 0) : new SkyVec3(1, 0, 0);
                SkyVec3 u = (up - _c * _c.Dot(up)).Normalized();
                SkyVec3 v = _c.Cross(u);
                double pa = NebulaRecipeDerivation.Radians(g.PositionAngleDegrees);
                _a = u * Math.Cos(pa) + v * Math.Sin(pa);
                _b = _c.Cross(_a);
                // Half the angular size: 9° gives r = 0.0785 rad, _tanR ≈ 0.0787 and a cap of
                // about 5.6°.
                double r = NebulaRecipeDerivation.Radians(g.AngularSizeDegrees / 2.0);
                _tanR = Math.Tan(r);
                _capAngle = Math.Atan(_tanR * Extent);
                _cosCap = Math.Cos(_capAngle);
                double rInc = NebulaRecipeDerivation.Radians(g.InclinationDegrees);
                _cosI = Math.Cos(rInc);
                _sinI = Math.Sin(rInc);
                _brightness = g.Brightness;
                // Noise and shape seeds are hashed separately from the component seed, so shape
                // draws do not alter the noise pattern.
                _noise = new PerlinNoise3(NebulaRecipeDerivation.HashSeed(g.Seed, "galaxy-noise"));
                // Finest detail as a fraction of the radius: r = 0.0785 gives f0 ≈ 0.0195 and fbms
                // ≈ 20.5, the frequency cap for all noise.
                double f0 = MinDetailRadians / r, fbms = 0.4 / f0;
                var R = new NumpyRandom(NebulaRecipeDerivation.HashSeed(g.Seed, "galaxy-shape"));
                // Both arm draws are always taken, which keeps later draws in place; 2, 3 and 4
                // arms occur with chances 0.65, 0.1925 and 0.1575.
                double armDraw1 = R.Uniform(0, 1.0);
                double armDraw2 = R.Uniform(0, 1.0);
                _arms = armDraw1 < 0.65 ? 2 : armDraw2 < 0.55 ? 3 : 4;
                _pitchCot = 1.0 / Math.Tan(NebulaRecipeDerivation.Radians(R.Uniform(11, 20)));
                _phase0 = R.Uniform(0, 2 * Math.PI);
                _warp = R.Uniform(0.8, 1.5);
                _laneShift = R.Uniform(0.55, 0.85);
                _armContrast = R.Uniform(2.0, 3.0);
                _knotThr = R.Uniform(0.12, 0.24);
                _q0 = R.Uniform(0.55, 0.8);
                // No draws follow this switch, so the differing draw counts per kind shift
                // nothing; any kind other than Spiral or Irregular takes the default branch.
                switch (_kind)
                {
                    case GalaxyKind.Spiral:
                        _hR = R.Uniform(0.26, 0.34);
                        // With f0 = 0.0195 the floors give _hz = 0.04 and _hzd = max(0.016,
                        // 0.0098) = 0.016.
                        _hz = Math.Max(0.04, 0.6 * f0);
                        _hzd = Math.Max(0.40 * _hz, 0.5 * f0);
                        _rb = Math.Max(R.Uniform(0.07, 0.11), 1.5 * f0);
                        _rn = Math.Max(0.018, 1.5 * f0);
                        _bulge = 1.1 * R.Uniform(0.8, Extent);
                        _nucleus = 1.6;
                        _disc = 0.2;
                        _knotAmp = 0.035;
                        // Sech2(Z/_hzd) integrates to 2·_hzd over Z, so the face-on dust depth
                        // through the midplane is this 2–3 draw times Emit's radial and lane
                        // factors.
                        _kappa0 = R.Uniform(2.0, 3.0) / (2.0 * _hzd);
                        _elong = 1.0;
                        break;
                    case GalaxyKind.Irregular:
                        _hR = R.Uniform(0.32, 0.45);
                        _hz = Math.Max(0.07, 0.6 * f0);
                        _hzd = Math.Max(0.6 * _hz, 0.5 * f0);
                        _rb = Math.Max(0.12, 1.5 * f0);
                        _rn = Math.Max(0.04, 1.5 * f0);
                        _bulge = 0.12;
                        _nucleus = 0.15;
                        _disc = 0.22;
                        _knotAmp = 0.03;
                        _kappa0 = R.Uniform(0.3, 0.6) / (2.0 * _hzd);
                        _elong = R.Uniform(1.4, 2.0);
                        break;
                    default: // Elliptical
                        _rb = Math.Max(R.Uniform(0.08, 0.13), 1.5 * f0);
                        _rn = Math.Max(0.02, 1.5 * f0);
                        _bulge = 0.9 * R.Uniform(0.8, 1.2);
                        _nucleus = 0.8;
                        _elong = 1.0;
                        break;
                }
                // With fbms = 20.5, both 4.5·2.03 and 4.5·2.03² fit, so _oMid = 3, while 11·2.03 =
                // 22.3 does not, so _oHi = 1.
                _fLo = Math.Min(1.6, fbms);
                _fMid = Math.Min(4.5, fbms);
                _fHi = Math.Min(11.0, fbms);
                _oLo = Octaves(_fLo, fbms, 2); // fBm octave count, capped at max
                _oMid = Octaves(_fMid, fbms, 3);
                _oHi = Octaves(_fHi, fbms, 2);
                // Keeps the spiral's log(r + _windCore) finite at the centre; f0 = 0.0195, 2 arms
                // and a cotangent of 3.73 give 0.139.
                _windCore = Math.Max(0.05, 6.0 * f0 * _arms * _pitchCot / (2.0 * Math.PI));
                double coreF = Math.Max(0.02, f0); // core softening radius
                _coreSoft2 = coreF * coreF;
                _veinWidth = Math.Max(0.18, 2.0 * f0 * 1.5 * _fMid); // width of the dust-lane vein
                // A span estimate divided by a step size sets the march step count, clamped to
                // 16–128: 30°, _hz 0.04 and _hzd 0.016 give ds ≈ 0.554, h ≈ 0.0062 and about 90
                // steps.
                double ds = 2.5; // march depth
                if (_cosI > 1e-6)
                    ds = Math.Min(ds, 12.0 * _hz / _cosI);
                if (_sinI > 1e-6)
                    ds = Math.Min(ds, (2.5) / _sinI);
                double h = 0.03; // march step
                if (_cosI > 1e-6 && _hzd > 0.0)
                    h = Math.Min(h, _hzd / 3.0 / _cosI);
                int steps = (int)Math.Ceiling(ds / h);
                _steps = steps < 16 ? 16 : steps > 128 ? 128 : steps;
            }

            static int Octaves(double f, double limit, int max)
            {
                int o = 1;
                while (o < max && f * Math.Pow(2.03, o) <= limit)
                    o++;
                return o;
            }

            /// <summary>
            /// Uses the raw dot product, so the direction is taken as unit length; capping the
            /// angle at π lets a large margin accept every direction.
            /// </summary>
            public bool Near(double dx, double dy, double dz, double margin) =>
                dx * _c.X + dy * _c.Y + dz * _c.Z >= Math.Cos(Math.Min(_capAngle + margin, Math.PI));

            // Projects the direction onto the galaxy plane and evaluates the disc or the elliptical profile.
            public void Add(double dx, double dy, double dz, Span<double> w)
            {
                double c = dx * _c.X + dy * _c.Y + dz * _c.Z;
                if (c < _cosCap)
                    return;
                // _capAngle stays under 90°, so directions that pass have c > 0; dividing by c and
                // _tanR gives tangent-plane coordinates with radius 1 at half the angular size.
                double x = (dx * _a.X + dy * _a.Y + dz * _a.Z) / c / _tanR;
                double y = (dx * _b.X + dy * _b.Y + dz * _b.Z) / c / _tanR;
                if (x * x + y * y >= 1.5625)
                    return; // no field anywhere beyond this x rayleigh
                if (_kind == GalaxyKind.Elliptical)
                    AddElliptical(x, y, w);
                else
                    AddDisc(x, y, w);
            }

            void AddElliptical(double x, double y, Span<double> w)
            {
                // Apparent axis ratio at inclination i: 1 face-on and _q0 edge-on; i = 60° with
                // _q0 = 0.6 gives about 0.72, which stretches y.
                double inc = Math.Sqrt(_cosI * _cosI + _q0 * _q0 * _sinI * _sinI);
                double r2 = x * x + (y / inc) * (y / inc);
                double window = Window(Math.Sqrt(r2));
                if (window <= 0.0)
                    return;
                // At the centre the density is _bulge + _nucleus; _rb and _rn set the width of
                // each core.
                double density = _bulge * Math.Pow(1.0 + r2 / (_rb * _rb), -1.5) + _nucleus * Math.Pow(1.0 + r2 / (_rn * _rn), -2.0);
                Accumulate(w, EllipticalColour, density * window * _brightness);
            }

            // Marches the line of sight from s0 to s1, adding emission times transmittance into acc;
            // returns the remaining transmittance.
            double March(double x, double y, double s0, double s1, double T, Span<double> acc, Span<double> em)
            {
                if (!(s1 > s0))
                    return T;
                double ds = (s1 - s0) / _steps;
                for (int i = 0; i < _steps; i++)
                {
                    double t = s0 + (i + 0.5) * ds;
                    // Rotates the sky-plane point (x, y) at depth t by the inclination into the
                    // galaxy frame; face-on, Y = y and Z = t, so the march crosses the disc's
                    // thickness.
                    double X = x, Y = y * _cosI + t * _sinI, Z = -y * _sinI + t * _cosI;
                    double tau = Emit(X, Y, Z, em);
                    double fade = Math.Exp(-tau * ds);
                    // Exact integral of e^(-tau·s) over the step, which tends to ds as tau → 0;
                    // tau = 10 and ds = 0.01 give a fade of 0.905 and a solid of 0.0095.
                    double solid = tau > 1e-9 ? (1.0 - fade) / tau : ds;
                    for (int k = 0; k < 6; k++)
                        acc[k] += em[k] * T * solid;
                    T *= fade;
                }
                return T;
            }

            // Disc emission at a point in the galaxy frame (old disc, young arms, H-II knots) written to em;
            // returns the dust absorption coefficient there.
            double Emit(double X, double Y, double Z, Span<double> em)
            {
                for (int i = 0; i < 6; i++)
                    em[i] = 0.0;
                double r = Math.Sqrt(X * X + Y * Y);
                double rs = Math.Sqrt(X * X + Y * Y + _coreSoft2);
                if (r >= 2.0)
                    return 0.0; // disc beyond the 1.25 window: no warp, noise or em sampled out there
                // Noise is sampled in the disc plane at Z = 0, so every height shares one pattern
                // and vertical shape comes only from the sech² layers.
                NoisePoint p = new NoisePoint(X, Y, 0.0);
                double warp = _noise.Fbm(NoiseCoords.F64, in p, _fLo, _oLo, 0.5, 2.03, 0.0, 0.0, 0.0);
                double bend = _noise.Fbm(NoiseCoords.F64, in p, _fMid, _oMid, 0.5, 2.03, 0.0, 0.0, 31.7);
                double turb = _noise.Fbm(NoiseCoords.F64, in p, _fHi, _oHi, 0.5, 2.03, 0.0, 0.0, 63.1);
                double spur = _noise.Fbm(NoiseCoords.F64, in p, _fMid, _oMid, 0.5, 2.03, 0.0, 0.0, 95.3);
                double h0 = _noise.Fbm(NoiseCoords.F64, in p, _fMid, _oMid, 0.5, 2.03, 0.0, 0.0, 127.9);
                double zOfs = Z / _hz;
                // vOld and vDust each integrate to 1 over Z, so thickness changes leave column
                // emission unchanged; idx relies on _kappa0 for its normalisation.
                double vOld = Sech2(zOfs) / (2.0 * _hz);
                double vDust = Sech2(Z / (0.55 * _hz)) / (1.1 * _hz);
                double idx = Sech2(Z / _hzd);
                if (_kind == GalaxyKind.Spiral)
                {
                    double win = Window(r);
                    double rb = Math.Exp(-rs / _hR) * win;
                    // Constant arg traces a logarithmic spiral with _arms arms; the warp and bend
                    // noise bend the arms by shifting the phase.
                    double arg = _arms * (Math.Atan2(Y, X) - Math.Log(r + _windCore) * _pitchCot) + _phase0 + _warp * warp + 0.6 * bend;
                    // Raised cosine in [0, 1] sharpened by the 2.2 power: 0 between arms and
                    // 0.5^2.2 ≈ 0.22 at quarter phase.
                    double spiral = Math.Pow(0.5 + 0.5 * Math.Cos(arg), 2.2);
                    double innerFade = SmoothStep(0.06, 0.22, r);
                    double starsFav = 0.3 + 1.4 * SmoothStep(-0.2, 0.3, h0);
                    double armStr = SoftPositive(0.55 + 0.9 * bend);
                    double vOldZ = _disc * rb * (0.45 + 0.55 * spiral * innerFade) * vOld;
                    double vArmZ = _disc * rb * spiral * innerFade * _armContrast * armStr * starsFav * vDust;
                    double vKnotZ = _knotAmp * Math.Pow(rb, 0.6) * spiral * spiral * innerFade * starsFav * Blob(turb + 0.3 * bend - _knotThr) * vDust;
                    // Dust-lane phase, offset by _laneShift radians from the arm crest and
                    // narrowed by the 4th power.
                    double phase = Math.Pow(0.5 + 0.5 * Math.Cos(arg + _laneShift), 4.0);
                    double long_ = _noise.Fbm(NoiseCoords.F64, in p, _fMid, _oMid, 0.5, 2.03, 0.0, 0.0, 171.1) / _veinWidth;
                    // Thin veins form where the noise crosses zero: noise equal to _veinWidth
                    // gives e^-1 ≈ 0.37, and there are none inside r = 0.05.
                    double vein = Math.Exp(-long_ * long_) * SmoothStep(0.05, 0.2, r);
                    double idxZ = _kappa0 * Math.Exp(-rs / (1.1 * _hR)) * win * (0.25 + 1.6 * phase * innerFade * SoftPositive(0.5 + 1.2 * spur) + 1.6 * vein) * idx;
                    Accumulate(em, OldDiscColour, vOldZ);
                    Accumulate(em, YoungColour, vArmZ);
                    Accumulate(em, KnotColour, vKnotZ);
                    return idxZ;
                }
                else
                {
                    // Non-spiral radius: noise offsets X and Y, _elong stretches Y, and the warp
                    // field scales the result by 1 + 0.45·_warp·warp.
                    double rz = X + 0.3 * h0;
                    double rw = Y * _elong + 0.3 * _noise.Fbm(NoiseCoords.F64, in p, _fLo, _oLo, 0.5, 2.03, 0.0, 0.0, 151.3);
                    double rq = Math.Sqrt(rz * rz + rw * rw + _coreSoft2) * (1.0 + 0.45 * _warp * warp);
                    double win = Window(rq * 1.15);
                    double rb = Math.Exp(-SoftPositive(rq) / _hR) * win;
                    double starsFav = SmoothStep(-0.08, 0.45, bend) * (0.6 + 0.8 * SoftPositive(turb));
                    double vOldZ = _disc * rb * (0.35 + 0.3 * starsFav) * vOld;
                    double vArmZ = _disc * rb * starsFav * _armContrast * vDust;
                    double vKnotZ = _knotAmp * Math.Pow(rb, 0.6) * starsFav * Blob(turb + 0.4 * bend - _knotThr - 0.08) * vDust;
                    double idxZ = _kappa0 * rb * SmoothStep(0.05, 0.45, spur) * idx;
                    Accumulate(em, OldDiscColour, vOldZ);
                    Accumulate(em, YoungColour, vArmZ);
                    Accumulate(em, KnotColour, vKnotZ);
                    return idxZ;
                }
            }
        }
    }
}
