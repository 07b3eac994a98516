using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using ALRALOR.Shared.Sky.V5.Contracts;

namespace ALRALOR.Shared.Sky.V5.Generation
{
    using Math = System.Math;
    /// <summary>Lowest-residual nonnegative fit of a colour against a spectrum basis.
    ///
    /// <para>Every subset of the basis columns is tried. A subset counts only when all of its
    /// coefficients are nonnegative, and the one with the lowest residual wins. The all-zero
    /// fallback keeps every texel defined.</para>
    /// </summary>
    public static class SpectralDecomposition
    {
        // Every nonempty subset of the three basis columns, tried in this order.
        private static readonly int[][] Subsets = new[] {
            new[] { 0, 1, 2 }, new[] { 0, 1 }, new[] { 0, 2 }, new[] { 1, 2 },
            new[] { 0 }, new[] { 1 }, new[] { 2 },
        };

        // Built once, on first use. The sampled solver fits the continuum and the rest solver
        // fits the lines. The matrix is the sampled basis, and FitBodies re-expands through it.
        internal static readonly Lazy<(Nnls3 Sampled, Nnls3 RestSolver, double[] Matrix)> Solvers = new(() =>
        {
            // SkySpectral.Rest is read as six columns of three channels. Columns 0..2 feed the
            // rest (line) basis and columns 3..5 the sampled (continuum) basis, each transposed
            // into row-major channel-by-column order.
            double[] rest = SkySpectral.Rest;
            double[] sampled = new double[9], inv = new double[9];
            for (int sp = 0; sp < 3; sp++)
            {
                for (int ch = 0; ch < 3; ch++)
                {
                    // Row-major 3x3: the entry for channel ch and basis column sp sits at ch * 3 +
                    // sp, the layout Nnls3 and FitBodies index with.
                    sampled[ch * 3 + sp] = rest[(3 + sp) * 3 + ch];
                    inv[ch * 3 + sp] = rest[sp * 3 + ch];
                }
            }
            return (new Nnls3(sampled), new Nnls3(inv), sampled);
        });

        /// <summary>Replaces a colour, in place, with its nonnegative fit against the sampled
        /// basis, re-expanded through the basis columns.</summary>
        internal static void FitBodies(float[] rgb)
        {
            (Nnls3 sampled, Nnls3 _, double[] matrix) = Solvers.Value;
            // A fit of 0 in every slot re-expands to black, so a colour with no feasible subset
            // comes back as zero.
            Span<double> coef = stackalloc double[3];
            sampled.Solve(rgb[0], rgb[1], rgb[2], coef);
            for (int c = 0; c < 3; c++)
            {
                // The result is the matrix times the coefficients, so any part of the colour
                // outside the nonnegative cone of the basis is dropped.
                rgb[c] = (float)(coef[0] * matrix[c * 3] + coef[1] * matrix[c * 3 + 1] + coef[2] * matrix[c * 3 + 2]);
            }
        }

        /// <summary>Splits one texel's light into six coefficients. Slots 0..2 hold the line
        /// fit against the rest basis, and slots 3..5 hold the continuum fit against the
        /// sampled basis.</summary>
        public static void Decompose(float lr, float lg, float lb, float cr, float cg, float cb, Span<float> coef)
        {
            // The checks run before any solve, so a damaged texel throws an ArgumentException that
            // names the channel; the baker rewraps it with the face and texel.
            Finite(lr, nameof(lr));
            Finite(lg, nameof(lg));
            Finite(lb, nameof(lb));
            Finite(cr, nameof(cr));
            Finite(cg, nameof(cg));
            Finite(cb, nameof(cb));
            (Nnls3 sampled, Nnls3 rest, _) = Solvers.Value;
            Span<double> continuum = stackalloc double[3];
            Span<double> lines = stackalloc double[3];
            sampled.Solve(cr, cg, cb, continuum);
            rest.Solve(lr, lg, lb, lines);
            for (int c = 0; c < 3; c++)
            {
                // Slot order is fixed: the readers of the 12-float component layout take lines at
                // 0..2 and continuum at 3..5.
                coef[c] = (float)lines[c];
                coef[3 + c] = (float)continuum[c];
            }
        }

        private static void Finite(float value, string name)
        {
            if (!float.IsFinite(value))
                throw new ArgumentException(FormattableString.Invariant($"Texel light {name} = {value} is non-finite: the texel is damaged."), name);
        }

        public sealed class Nnls3
        {
            internal readonly double[] _m;
            internal readonly double[][] _pinv;

            public Nnls3(double[] columnsMatrix)
            {
                // The matrix is cloned, so later changes to the caller's array leave the cached
                // pseudo-inverses and residuals consistent.
                _m = (double[])columnsMatrix.Clone();
                _pinv = new double[Subsets.Length][];
                // One pseudo-inverse per subset is computed once here, so Solve costs only seven
                // small products per call.
                for (int k = 0; k < Subsets.Length; k++) _pinv[k] = PseudoInverse(_m, Subsets[k]);
            }

            public void Solve(double r, double g, double b, Span<double> best)
            {
                if (!double.IsFinite(r) || !double.IsFinite(g) || !double.IsFinite(b))
                    throw new ArgumentException(FormattableString.Invariant($"Colour ({r}, {g}, {b}) is non-finite."));
                // The zero answer stands until a feasible subset improves on it. If none
                // qualifies, best stays all zero.
                best[0] = best[1] = best[2] = 0;
                double bestRes = double.PositiveInfinity;
                Span<double> c = stackalloc double[3];
                for (int k = 0; k < Subsets.Length; k++)
                {
                    var sub = Subsets[k];
                    var pinv = _pinv[k];
                    bool feasible = true;
                    for (int s = 0; s < sub.Length; s++)
                    {
                        // This is the unconstrained least-squares coefficient for this subset;
                        // only the first sub.Length entries of c are meaningful.
                        c[s] = pinv[3 * s] * r + pinv[3 * s + 1] * g + pinv[3 * s + 2] * b;
                        // A small negative tolerance accepts round-off just below zero. The
                        // negated comparison also marks NaN as infeasible.
                        if (!(c[s] >= -1e-12)) feasible = false;
                    }
                    // The residual is computed even for infeasible subsets, but only feasible ones
                    // can win.
                    double res = 0;
                    for (int ch = 0; ch < 3; ch++)
                    {
                        double dot = 0;
                        for (int s = 0; s < sub.Length; s++) dot += c[s] * _m[ch * 3 + sub[s]];
                        double o = ch == 0 ? r : ch == 1 ? g : b;
                        double d = o - dot;
                        res += d * d;
                    }
                    // A later subset must beat the best by more than 1e-30, so on a tie the
                    // earlier, larger subset in Subsets order is kept.
                    if (feasible && res < bestRes - 1e-30)
                    {
                        best[0] = best[1] = best[2] = 0;
                        // Coefficients inside the tolerance band are clamped to 0, so no returned
                        // coefficient is negative.
                        for (int s = 0; s < sub.Length; s++) best[sub[s]] = c[s] > 0 ? c[s] : 0; bestRes = res;
                    }
                }
            }

            // Pinv = (M^T M)^-1 M^T for the active columns.
            private static double[] PseudoInverse(double[] m, int[] sub)
            {
                int k = sub.Length;
                // Gram matrix M^T M of the active columns only, k by k with k from 1 to 3.
                var gram = new double[k * k];
                for (int a = 0; a < k; a++)
                    for (int b = 0; b < k; b++)
                    {
                        double s = 0;
                        for (int ch = 0; ch < 3; ch++) s += m[ch * 3 + sub[a]] * m[ch * 3 + sub[b]];
                        gram[a * k + b] = s;
                    }
                // A subset whose columns are linearly dependent makes this Gram matrix singular;
                // its behaviour then rests on Linear3.Solve.
                var inv = Invert(gram, k);
                var pinv = new double[k * 3];
                for (int a = 0; a < k; a++)
                    for (int ch = 0; ch < 3; ch++)
                    {
                        double s = 0;
                        for (int b = 0; b < k; b++) s += inv[a * k + b] * m[ch * 3 + sub[b]];
                        pinv[a * 3 + ch] = s;
                    }
                return pinv;
            }

            // Inverts column by column through the 3x3 solver. Rows and columns unused by a
            // smaller matrix are padded with the identity.
            private static double[] Invert(double[] a, int k)
            {
                var e = new double[k * k];
                for (int col = 0; col < k; col++)
                {
                    var x = new double[3];
                    var b = new double[9];
                    for (int d = 0; d < 3; d++) b[d * 3 + d] = 1;
                    // The k by k block goes in the top-left of an identity 3x3. The padded rows
                    // stay decoupled, so the first k solution entries are the inverse column.
                    // Example: for k = 1 the system is diag(g, 1, 1) and gives 1/g.
                    for (int row = 0; row < k; row++) for (int j = 0; j < k; j++) b[row * 3 + j] = a[row * k + j];
                    x[col] = 1;
                    var sol = Linear3.Solve(b, x);
                    // The solution is written as column col of the inverse, at e[j * k + col].
                    for (int j = 0; j < k; j++) e[j * k + col] = sol[j];
                }
                return e;
            }
        }
    }

    /// <summary>A baked sky cube. Each face holds linear colour at 3 floats per texel and
    /// 12 component floats per texel: the six spectral coefficients, the floor fraction and
    /// luminance, the starlight colour and the star temperature weight.</summary>
    public sealed class SpectralSkyCube
    {
        public int Size { get; }
        public IReadOnlyList<float[]> Colour { get; }
        public IReadOnlyList<float[]> Components { get; }
        public StarCatalog Stars { get; }

        public SpectralSkyCube(int size, IReadOnlyList<float[]> colour, IReadOnlyList<float[]> components, StarCatalog stars)
        {
            // Every face is checked against size, so Sample can index the face arrays without
            // bounds checks of its own.
            if (size < 1) throw new ArgumentOutOfRangeException(nameof(size));
            if (colour == null || colour.Count != 6) throw new ArgumentException("Six colour faces expected.", nameof(colour));
            if (components == null || components.Count != 6) throw new ArgumentException("Six component faces expected.", nameof(components));
            for (int f = 0; f < 6; f++)
            {
                if (colour[f].Length != size * size * 3) throw new ArgumentException("Colour face size mismatch.", nameof(colour));
                if (components[f].Length != size * size * 12) throw new ArgumentException("Component face size mismatch.", nameof(components));
            }
            Size = size;
            Colour = colour;
            Components = components;
            Stars = stars;
        }

        public void Sample(double x, double y, double z, Span<float> texel)
        {
            DirToFace(x, y, z, out int f, out double u, out double v);
            int n = Size;
            // This maps u, v in [-1, 1] to texel centres. Example: n = 4, u = -1 gives fx = -0.5,
            // which clamps to texel 0 with tx = 0.
            double fx = (u + 1) / 2 * n - 0.5, fy = (v + 1) / 2 * n - 0.5;
            // x0 and y0 are capped at n - 2 so the right and lower neighbours exist; this needs
            // Size of at least 2.
            int x0 = Clamp((int)Math.Floor(fx), 0, n - 2), y0 = Clamp((int)Math.Floor(fy), 0, n - 2);
            // Clamping the weights makes samples past the edge centres take the edge texel instead
            // of extrapolating.
            double tx = Clamp01(fx - x0), ty = Clamp01(fy - y0);
            float[] comp = Components[f];
            int i00 = (y0 * n + x0) * 12, i10 = i00 + 12, i01 = i00 + n * 12, i11 = i01 + 12;
            for (int k = 0; k < 12; k++)
            {
                // Only the 12 component floats are interpolated; the Colour faces are not sampled
                // here.
                texel[k] = (float)(
                    ((comp[i00 + k] * (1 - tx) + comp[i10 + k] * tx) * (1 - ty))
                    + ((comp[i01 + k] * (1 - tx) + comp[i11 + k] * tx) * ty));
            }
        }

        public static void DirToFace(double x, double y, double z, out int face, out double u, out double v)
        {
            double ax = Math.Abs(x), ay = Math.Abs(y), az = Math.Abs(z);
            // On a tie the x face wins over y and y over z, so every direction maps to exactly one
            // face. The zero vector divides by zero.
            if (ax >= ay && ax >= az)
            {
                face = x > 0 ? 0 : 1;
                // The signs fix the face orientation, and they have to match the u, v convention
                // the faces were baked with.
                u = face == 0 ? -z / ax : z / ax;
                v = -y / ax;
            }
            else if (ay >= az)
            {
                face = y > 0 ? 2 : 3;
                u = x / ay;
                v = face == 2 ? z / ay : -z / ay;
            }
            else
            {
                face = z > 0 ? 4 : 5;
                u = face == 4 ? x / az : -x / az;
                v = -y / az;
            }
        }

        private static int Clamp(int v, int lo, int hi) => v < lo ? lo : v > hi ? hi : v;

        private static double Clamp01(double v) => v < 0 ? 0 : v > 1 ? 1 : v;
    }

    public static class SpectralSkyBaker
    {
        /// <summary>Bakes the cube without galaxies. A maxDegreeOfParallelism of -1 leaves
        /// the parallelism unbounded.</summary>
        public static SpectralSkyCube Bake(NebulaRegion region, NebulaSector sector, int size, int maxDegreeOfParallelism = -1)
            => Bake(region, sector, null, size, maxDegreeOfParallelism);

        /// <summary>Bakes the nebula faces with their spectral decomposition, adds the galaxy
        /// components, then builds the star catalogue and adds the starlight.</summary>
        public static SpectralSkyCube Bake(NebulaRegion region, NebulaSector sector, System.Collections.Generic.IReadOnlyList<ALRALOR.Shared.Sky.V5.Contracts.GalaxyComponent>? galaxies, int size, int maxDegreeOfParallelism = -1)
        {
            if (region == null) throw new ArgumentNullException(nameof(region));
            if (sector == null) throw new ArgumentNullException(nameof(sector));
            // A null galaxy list is passed straight to GalaxyField.Create; the shorter overload
            // always passes null.
            var field = GalaxyField.Create(galaxies);
            var inputs = new StarCatalogInputs(size);
            var colour = new float[6][];
            var components = new float[6][];
            var pOptions = new ParallelOptions { MaxDegreeOfParallelism = maxDegreeOfParallelism };
            for (int f = 0; f < 6; f++)
            {
                // The nebula pass fills these buffers and BuildCatalog reads them afterwards, so
                // they must be allocated before BakeFace.
                inputs.Attenuation[f] = new float[size * size * 3];
                inputs.Band[f] = new float[size * size];
                var split = new NebulaCubeBaker.SplitOutputs(size);
                colour[f] = NebulaCubeBaker.BakeFace(region, sector, field, f, size, inputs.Attenuation[f], inputs.Band[f], split, maxDegreeOfParallelism);
                // Parallel over rows: the decomposition is per texel, with no shared state.
                var comp = new float[size * size * 12];
                // The same options bound both this loop and BakeFace, so -1 means unbounded in
                // both.
                Parallel.For(0, size, pOptions, row =>
                {
                    Span<float> ec = stackalloc float[6];
                    for (int x = 0; x < size; x++)
                    {
                        int idx = row * size + x, o = 3 * idx;
                        // The ArgumentException is rewrapped as InvalidDataException so a failure
                        // reports the face and texel coordinates.
                        try { SpectralDecomposition.Decompose(split.Lines[o], split.Lines[o + 1], split.Lines[o + 2],
                            split.Continuum[o], split.Continuum[o + 1], split.Continuum[o + 2], ec); }
                        catch (ArgumentException ex) { throw new InvalidDataException($"Sky face {f}, texel (x {x}, y {row}): {ex.Message}", ex); }
                        // The galaxy components are added after the decomposition.
                        for (int c = 0; c < 6; c++) comp[idx * 12 + c] = ec[c] + split.Galaxy[idx * 6 + c];
                        // The floor fraction and luminance follow the six coefficients.
                        comp[idx * 12 + 6] = (float)split.FloorFraction[idx];
                        // Slots 8..11 are left zero here; the starlight pass below fills them.
                        comp[idx * 12 + 7] = (float)split.FloorLuminance[idx];
                    }
                });
                components[f] = comp;
            }
            // Nebula, then starlight: the catalogue is built from the attenuation and band
            // inputs that the pass above filled.
            var stars = SectorSkyBaker.BuildCatalog(region, sector, inputs);
            // The star colours and temperature weights depend on the catalogue alone, so they
            // are resolved once for all six faces.
            var colors = StarBaker.StarColors(stars);
            // Temperature weights are derived from the already-resolved colours, so this must
            // follow StarColors.
            var temperatures = StarBaker.TemperatureWeights(stars, colors);
            for (int f = 0; f < 6; f++)
            {
                var star = StarBaker.BakeFace(stars, colors, f, size);
                var temperature = StarBaker.BakeFace(stars, temperatures, f, size);
                var faceColour = colour[f];
                var faceComponents = components[f];
                for (int i = 0; i < size * size; i++)
                {
                    for (int k = 0; k < 3; k++)
                    {
                        // Starlight is added to the baked colour but stored as its own components,
                        // so the nebula colour cannot be recovered from Colour alone.
                        faceColour[3 * i + k] += star[3 * i + k];
                        faceComponents[i * 12 + 8 + k] = star[3 * i + k];
                    }
                    // Only the green channel of the temperature face is kept, as the single weight
                    // in slot 11.
                    faceComponents[i * 12 + 11] = temperature[3 * i + 1];
                }
                // The per-face inputs are consumed; release them.
                inputs.Attenuation[f] = null!;
                // Once this face's starlight is added, its nebula inputs are no longer read, so
                // dropping them lets the memory be reclaimed during the loop.
                inputs.Band[f] = null!;
            }
            return new SpectralSkyCube(size, colour, components, stars);
        }
    }
}
