using System;

namespace ALRALOR.Shared.Sky.V5.Generation
{
    using Math = System.Math;
    public static partial class SkySpectral
    {
        // The basis order (nine bases).
        public const int LinesRed = 0, LinesGreen = 1, LinesBlue = 2;
        /// <summary>
        /// Bases 3..8 take BodyTemperatures[basis - 3], so Bb1500 (6) reads the 1500 K entry.
        /// </summary>
        public const int Bb2500 = 3, Bb6000 = 4, Bb40000 = 5;
        public const int Bb1500 = 6, Bb2000 = 7, Bb3000 = 8;
        public const int BasisCount = 9;

        // The s-grid: 6001 values of D = T/T0 over [0.05, 20], geometric.
        public const int GridCount = 6001;
        public const double GridMin = 0.05;
        public const double GridMax = 20.0;

        /// <summary>
        /// 360 through 830 inclusive is 471 samples.
        /// </summary>
        const int LambdaCount = 471; // 360..830 nm, 1 nm steps

        /// <summary>
        /// Rec.709 luminance weights, used to normalize the blackbody bases.
        /// </summary>
        public static readonly double[] Lum = { 0.2126, 0.7152, 0.0722 };

        // sRGB primaries (D65 white), rows are r, g, b.
        static readonly double[] XyzToRgb =
        {
            3.2404542, -1.5371385, -0.4985314,
           -0.9692660,  1.8760108,  0.0415560,
            0.0556434, -0.2040259,  1.0572252,
        };

        // The narrow-line observations: each group is a list of
        // (wavelength in nm, relative weight) pairs.
        public static readonly double[][] LineGroups =
        {
            new[] { 656.3, 1.0, 658.4, 0.30, 654.8, 0.10, 671.6, 0.12, 673.1, 0.09 },
            new[] { 500.7, 1.0, 495.9, 0.33 },
            new[] { 486.1, 1.0, 434.0, 0.47, 410.2, 0.26 },
        };

        // Body temperatures T0 in Kelvin.
        public static readonly double[] BodyTemperatures = { 2500.0, 6000.0, 40000.0, 1500.0, 2000.0, 3000.0 };

        // The band grid D = T/T0: geometric, 6001 points over [0.05, 20].
        /// <summary>The band grid: 6001 values of D = T/T0 over [0.05, 20], geometric.</summary>
        public static double[] DGrid => Data.Value.DGrid;
        internal static double[] LogDGrid => Data.Value.LogDGrid;

        /// <summary>
        /// The colour bases on the grid, flattened as [grid][basis][channel].
        /// </summary>
        public static double[] Table => Data.Value.Table;

        /// <summary>The rest colours, linear RGB.</summary>
        public static double[] Rest => RestData.Value.Rest;

        /// <summary>The generator-exact rest colours, linear RGB.</summary>
        public static double[] GeneratorRest => RestData.Value.GeneratorRest;

        /// <summary>Rest-body weights.</summary>
        public static double[] RestWeights1500 => RestData.Value.W15;
        public static double[] RestWeights2000 => RestData.Value.W20;
        public static double[] RestWeights3000 => RestData.Value.W30;

        // The colour matching functions in the generator's own parametrization.
        internal static double G(double l, double mu, double s1, double s2)
        {
            double s = l < mu ? s1 : s2;
            double d = (l - mu) / s;
            return Math.Exp(-0.5 * d * d);
        }

        public static void Cmf(double l, out double x, out double y, out double z)
        {
            // BuildCmf samples this fitted form, not CieCmf, so changing it shifts every blackbody
            // basis.
            x = 1.056 * G(l, 599.8, 37.9, 31.0) + 0.362 * G(l, 442.0, 16.0, 26.7)
                - 0.065 * G(l, 501.1, 20.4, 26.2);
            y = 0.821 * G(l, 568.8, 46.9, 40.5) + 0.286 * G(l, 530.9, 16.3, 31.1);
            z = 1.217 * G(l, 437.0, 11.8, 36.0) + 0.681 * G(l, 459.0, 26.0, 13.8);
        }

        /// <summary>CIE 1931 2-degree colour matching functions.</summary>
        public static void CieCmf(double l, out double x, out double y, out double z)
            => CieCmf1931.Evaluate(l, out x, out y, out z);

        public static void XyzToLinearRgb(double x, double y, double z, Span<double> rgb)
        {
            for (int i = 0; i < 3; i++)
                rgb[i] = XyzToRgb[3 * i] * x + XyzToRgb[3 * i + 1] * y + XyzToRgb[3 * i + 2] * z;
        }

        static readonly double[] CmfTable = BuildCmf();

        // 471 wavelengths x 3 channels, CIE 1931 XYZ, for the blackbody integral.
        static double[] BuildCmf()
        {
            var t = new double[3 * LambdaCount];
            for (int i = 0; i < LambdaCount; i++)
            {
                Cmf(360.0 + i, out double x, out double y, out double z);
                t[3 * i] = x; t[3 * i + 1] = y; t[3 * i + 2] = z;
            }
            return t;
        }

        static readonly Lazy<Tables> Data = new Lazy<Tables>(Build);
        static readonly Lazy<RestColours> RestData = new(BuildRest);

        public static void BlackbodyRgb(double T, Span<double> rgb)
        {
            double X = 0, Y = 0, Z = 0;
            for (int i = 0; i < LambdaCount; i++)
            {
                // lambda in metres
                double l = (360.0 + i) * 1e-9;
                double l5 = l * l * l * l * l;
                // Planck's law with c2 = 0.014388 m·K. The constant prefactor drops out because
                // each basis is divided by its own brightness. Expm1 keeps precision when c2/(lT)
                // is small.
                double radiance = 1.0 / (l5 * Expm1(0.014388 / (l * T)));
                X += radiance * CmfTable[3 * i];
                Y += radiance * CmfTable[3 * i + 1];
                Z += radiance * CmfTable[3 * i + 2];
            }
            // The 1e-9 factor is the 1 nm sample width in metres.
            XyzToLinearRgb(X * 1e-9, Y * 1e-9, Z * 1e-9, rgb);
        }

        /// <summary>
        /// Colour of a line group with its wavelengths divided by D, scaled by D^4.
        /// </summary>
        public static void LineRgb(int group, double D, Span<double> rgb) => LineRgb(group, D, cie: true, rgb);

        static void LineRgb(int group, double D, bool cie, Span<double> rgb)
        {
            double[] lines = LineGroups[group];
            Span<double> xyz = stackalloc double[3];
            rgb[0] = rgb[1] = rgb[2] = 0.0;
            for (int k = 0; k < lines.Length; k += 2)
            {
                double x, y, z;
                // Dividing by D shifts the lines, so D = 2 moves 656.3 nm to 328.15 nm.
                if (cie) CieCmf(lines[k] / D, out x, out y, out z);
                else Cmf(lines[k] / D, out x, out y, out z);
                XyzToLinearRgb(x, y, z, xyz);
                for (int i = 0; i < 3; i++) rgb[i] += lines[k + 1] * xyz[i];
            }
            // The brightness scales as D^4, so D = 2 gives 16.
            double level = D * D * D * D;
            for (int i = 0; i < 3; i++) rgb[i] *= level;
        }

        /// <summary>Interpolation position on the s-grid: index plus fraction.</summary>
        public static void GridPosition(double D, out int i0, out double t)
        {
            double[] gld = Data.Value.LogDGrid;
            double lg = Math.Log(D);
            double pos;
            // The negated comparisons also send a NaN D to position 0.
            if (!(lg > gld[0])) pos = 0.0;
            else if (!(lg < gld[GridCount - 1])) pos = GridCount - 1;
            else
            {
                int lo = 0, hi = GridCount - 1;
                while (hi - lo > 1)
                {
                    int mid = (lo + hi) >> 1;
                    if (gld[mid] <= lg) lo = mid; else hi = mid;
                }
                // The position is linear in log D between neighbouring grid points.
                pos = 1.0 / (gld[lo + 1] - gld[lo]) * (lg - gld[lo]) + lo;
            }
            i0 = (int)Math.Floor(pos);
            if (i0 < 0) i0 = 0;
            // i0 is capped at GridCount - 2 so that i0 + 1 stays valid. At the top of the grid t
            // becomes 1.
            if (i0 > GridCount - 2) i0 = GridCount - 2;
            t = pos - i0;
        }

        /// <summary>Basis colour at grid index i0 and fraction t.</summary>
        public static void BasisAt(int basis, int i0, double t, Span<double> rgb)
        {
            double[] tab = Data.Value.Table;
            // Layout is [grid][basis][channel]. For example, i0 = 2 and basis 4 start at (2*9+4)*3
            // = 66.
            int a = (i0 * BasisCount + basis) * 3;
            int b = ((i0 + 1) * BasisCount + basis) * 3;
            for (int i = 0; i < 3; i++)
                rgb[i] = tab[a + i] * (1.0 - t) + tab[b + i] * t;
        }

        // np.expm1 semantics, including the IEEE edge cases.
        internal static double Expm1(double x)
        {
            double u = Math.Exp(x);
            // When exp rounds to 1, returning x itself keeps tiny arguments exact.
            if (u == 1.0) return x;           // tiny |x|, or +inf
            double u1 = u - 1.0;
            if (u1 == -1.0) return -1.0;      // large negative x
            if (double.IsPositiveInfinity(u)) return u;
            // Dividing by the log of the rounded exp cancels most of the rounding error in u - 1.
            return u1 * x / Math.Log(u);      // Goldberg's formula
        }

        // Solve the three rest weights.
        static double[] RestWeights(double[] rest, int body)
        {
            // Solve for the weights on the three body colours at once
            // (Gaussian elimination), with a fixed summation order so
            // every implementation rounds the same way.
            var m = new double[9];   // [row * 3 + col]; column c = body colour c
            for (int c = 0; c < 3; c++)
                for (int row = 0; row < 3; row++)
                    m[row * 3 + c] = rest[(3 + c) * 3 + row];

            var v = new[] { rest[body * 3], rest[body * 3 + 1], rest[body * 3 + 2] };
            return Linear3.Solve(m, v);
        }

        sealed class Tables
        {
            public double[] DGrid = null!;
            public double[] LogDGrid = null!;
            public double[] Table = null!;
        }

        sealed class BlackbodyBasisFiller
        {
            public Tables Source = null!;
            public double[] table = null!;

            // Fills blackbody basis 3 + j, normalized by its Lum-weighted
            // brightness at D = 1.
            internal void Fill(int j)
            {
                Span<double> bb = stackalloc double[3];
                double T = BodyTemperatures[j];
                BlackbodyRgb(T, bb);
                // The grid is divided by the brightness at D = 1, so that point has luminance 1.
                double lm = bb[0] * Lum[0] + bb[1] * Lum[1] + bb[2] * Lum[2];
                for (int i = 0; i < GridCount; i++)
                {
                    BlackbodyRgb(T * Source.DGrid[i], bb);
                    for (int c = 0; c < 3; c++)
                        table[(i * BasisCount + 3 + j) * 3 + c] = bb[c] / lm;
                }
            }
        }

        sealed class RestColours
        {
            public double[] Rest = null!;
            public double[] GeneratorRest = null!;
            public double[] W15 = null!;
            public double[] W20 = null!;
            public double[] W30 = null!;
        }
    }

    /// <summary>3x3 linear solve; same operation order in every consumer.</summary>
    internal static class Linear3
    {
        public static double[] Solve(double[] m, double[] v)
        {
            var a = (double[])m.Clone();
            var b = (double[])v.Clone();
            for (int c = 0; c < 3; c++)
            {
                // Partial pivoting. A singular matrix still divides by zero here and yields
                // infinities or NaN rather than an exception.
                int p = c;
                for (int r = c + 1; r < 3; r++)
                    if (Math.Abs(a[r * 3 + c]) > Math.Abs(a[p * 3 + c])) p = r;
                if (p != c)
                {
                    for (int k = 0; k < 3; k++) (a[c * 3 + k], a[p * 3 + k]) = (a[p * 3 + k], a[c * 3 + k]);
                    (b[c], b[p]) = (b[p], b[c]);
                }
                for (int r = c + 1; r < 3; r++)
                {
                    double g = a[r * 3 + c] / a[c * 3 + c];
                    for (int k = c; k < 3; k++) a[r * 3 + k] -= g * a[c * 3 + k];
                    b[r] -= g * b[c];
                }
            }
            for (int c = 2; c >= 0; c--)
            {
                double s = b[c];
                for (int k = c + 1; k < 3; k++) s -= a[c * 3 + k] * b[k];
                b[c] = s / a[c * 3 + c];
            }
            return b;
        }
    }
}
