using System;
using System.Threading.Tasks;

namespace ALRALOR.Shared.Sky.V5.Generation
{
    using Math = System.Math;
    public static partial class SkySpectral
    {
        /// <summary>Grid point i of the geometric D grid.</summary>
        static double GridD(int i) => GridMin * Math.Pow(GridMax / GridMin, i / (double)(GridCount - 1));

        /// <summary>The grid index nearest D = 1.</summary>
        static int RestIndex()
        {
            // This inverts GridD at D = 1 and rounds. The rest row is the grid point nearest 1,
            // not necessarily exactly 1.
            double pos = Math.Log(1.0 / GridMin) / Math.Log(GridMax / GridMin) * (GridCount - 1);
            return (int)Math.Round(pos);
        }

        /// <summary>Luminance of a line group at rest, the divisor of its basis.</summary>
        static double LineNorm(int group, bool cie)
        {
            Span<double> rgb = stackalloc double[3];
            // The norm is taken at D = 1, so each line basis has unit luminance at rest and varies
            // away from it.
            LineRgb(group, 1.0, cie, rgb);
            return rgb[0] * Lum[0] + rgb[1] * Lum[1] + rgb[2] * Lum[2];
        }

        /// <summary>Line basis of a group at D, unit luminance at rest.</summary>
        static void LineBasis(int group, double D, double norm, bool cie, Span<double> rgb)
        {
            LineRgb(group, D, cie, rgb);
            for (int c = 0; c < 3; c++) rgb[c] /= norm;
        }

        static Tables Build()
        {
            var t = new Tables
            {
                DGrid = new double[GridCount],
                LogDGrid = new double[GridCount],
                Table = new double[GridCount * BasisCount * 3],
            };
            for (int i = 0; i < GridCount; i++)
            {
                t.DGrid[i] = GridD(i);
                t.LogDGrid[i] = Math.Log(t.DGrid[i]);
            }
            var norms = new double[3];
            // Norms are computed once per group, so every grid row is divided by the same rest
            // luminance.
            for (int g = 0; g < 3; g++) norms[g] = LineNorm(g, cie: true);
            Span<double> rgb = stackalloc double[3];
            for (int i = 0; i < GridCount; i++)
            {
                for (int g = 0; g < 3; g++)
                {
                    LineBasis(g, t.DGrid[i], norms[g], true, rgb);
                    // Layout is (row · BasisCount + basis) · 3 + channel. Line groups occupy bases
                    // 0..2, and blackbodies start at basis 3.
                    for (int c = 0; c < 3; c++) t.Table[(i * BasisCount + g) * 3 + c] = rgb[c];
                }
            }
            var filler = new BlackbodyBasisFiller { Source = t, table = t.Table };
            // There is one parallel iteration per body temperature.
            Parallel.For(0, BodyTemperatures.Length, filler.Fill);
            return t;
        }

        /// <summary>The rest row (D nearest 1) alone, by the arithmetic of <see cref="Build"/>,
        /// without building the full table.</summary>
        static RestColours BuildRest()
        {
            // This uses the grid D, not exactly 1, so the rest row matches row RestIndex of the
            // full table.
            double d = GridD(RestIndex());
            var rest = new double[BasisCount * 3];
            var generator = new double[BasisCount * 3];
            Span<double> rgb = stackalloc double[3];
            for (int g = 0; g < 3; g++)
            {
                LineBasis(g, d, LineNorm(g, cie: true), true, rgb);
                for (int c = 0; c < 3; c++) rest[g * 3 + c] = rgb[c];
                // The generator row uses exactly D = 1 and the non-CIE norm, unlike the rest row
                // above.
                LineBasis(g, 1.0, LineNorm(g, cie: false), false, rgb);
                for (int c = 0; c < 3; c++) generator[g * 3 + c] = rgb[c];
            }
            for (int j = 0; j < BodyTemperatures.Length; j++)
            {
                double T = BodyTemperatures[j];
                BlackbodyRgb(T, rgb);
                // Both rows divide by the blackbody's luminance at its own temperature, while the
                // colour is taken at T · d.
                double lm = rgb[0] * Lum[0] + rgb[1] * Lum[1] + rgb[2] * Lum[2];
                BlackbodyRgb(T * d, rgb);
                for (int c = 0; c < 3; c++)
                {
                    rest[(3 + j) * 3 + c] = rgb[c] / lm;
                    generator[(3 + j) * 3 + c] = rgb[c] / lm;
                }
            }
            return new RestColours
            {
                Rest = rest,
                GeneratorRest = generator,
                W15 = RestWeights(rest, Bb1500),
                W20 = RestWeights(rest, Bb2000),
                W30 = RestWeights(rest, Bb3000),
            };
        }
    }
}
