/*
 * Checks the spectral sky tables and the split of line and continuum colours into non-negative
 * basis weights. The first fixture compares the rest colours with the full Doppler table, the CIE
 * 1931 matching functions and line bases rebuilt by direct summation. In collectible load
 * contexts, it also checks that reading the rest tables or the solvers leaves the `Data` table
 * unbuilt. The second fixture builds 3×3 mixing matrices from the rest basis and compares
 * `SpectralDecomposition.Decompose` with a coordinate-descent non-negative least-squares oracle,
 * on both synthetic mixes and baked sky faces. It also bounds how far baked cubes stray from the
 * generator colour.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Numerics;
using System.Runtime.Loader;
using System.Text.Json;
using NUnit.Framework;
using ALRALOR.Shared.Sky.V5.Contracts;
using ALRALOR.Shared.Sky.V5.Generation;
using ALRALOR.Tools.SkyBake;

namespace ALRALOR.Shared.Tests.Sky.V5.Generation;

using Math = System.Math;

/// <summary>Б-002: a resolved 27×9 decomposition basis, its Doppler table and CIE via CMF₃₁ — correctness by independent oracles.</summary>
[TestFixture]
public sealed class SkySpectralCieTests
{
    // The client/generator rest tables are self-contained — building them must
    // not initialize the 6001×9 `Table`. Each accessor runs in a fresh load context where
    // Data is cold by construction.
    [TestCase("Rest")]
    [TestCase("GeneratorRest")]
    [TestCase("RestWeights1500")]
    [TestCase("RestWeights2000")]
    [TestCase("RestWeights3000")]
    [TestCase("Solvers")]
    public void ColdRestColoursAndSolvers_DoNotInitializeFullDopplerTable(string accessor)
    {
        // Each accessor gets its own collectible context, so `SkySpectral` statics start unbuilt
        // there no matter what other tests have already read in the default context.
        var context = new AssemblyLoadContext("cold-spectral-" + accessor, isCollectible: true);
        try
        {
            // Loading the same assembly path into the new context gives a second copy of the
            // types, whose static fields are separate from the copies used by the other tests.
            var assembly = context.LoadFromAssemblyPath(typeof(SkySpectral).Assembly.Location);
            var spectral = assembly.GetType(typeof(SkySpectral).FullName!, throwOnError: true)!;
            // `Data` is non-public, so it is read by reflection. Its `IsValueCreated` property,
            // also read by reflection, shows whether the full table has been built.
            var full = spectral.GetField("Data", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!
                .GetValue(null)!;
            bool Created() => (bool)full.GetType().GetProperty("IsValueCreated")!.GetValue(full)!;
            // This guard is needed: if the table were already built, the final assertion would
            // pass without proving anything.
            Assert.That(Created(), Is.False, "test requires cold full-table state");

            if (accessor == "Solvers")
            {
                // Reading `Value` on `Solvers` forces the solver setup to run, so the check covers
                // solver construction and not just field access.
                var solvers = assembly.GetType(typeof(SpectralDecomposition).FullName!, throwOnError: true)!
                    .GetField("Solvers", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!
                    .GetValue(null)!;
                Assert.That(solvers.GetType().GetProperty("Value")!.GetValue(solvers), Is.Not.Null);
            }
            else
            {
                // The `RestWeights*` accessors return one triple. The others return 27 values:
                // nine groups of three channels.
                var colours = (double[])spectral.GetProperty(accessor)!.GetValue(null)!;
                Assert.That(colours.Length,
                    Is.EqualTo(accessor.StartsWith("RestWeights", StringComparison.Ordinal) ? 3 : 27));
                Assert.That(colours.All(double.IsFinite), Is.True);
            }

            Assert.That(Created(), Is.False, accessor + " must not initialize the 6001x9 Doppler table");
        }
        finally
        {
            // Unloading the collectible context lets its copy of the assembly be collected once
            // nothing references it.
            context.Unload();
        }
    }

    [Test]
    public void Rest_IsBitwiseTheNearestRowOfTheFullDopplerTable()
    {
        var rest = SkySpectral.Rest;
        var generatorRest = SkySpectral.GeneratorRest;
        var grid = SkySpectral.DGrid;
        // The loop finds the grid entry whose D is closest to 1. Because the comparison is strict,
        // a tie keeps the lower index.
        var nearest = 0;
        for (var i = 1; i < grid.Length; i++)
        {
            if (Math.Abs(grid[i] - 1d) < Math.Abs(grid[nearest] - 1d))
            {
                nearest = i;
            }
        }

        // `Table` is row-major, with `rest.Length` doubles per grid row, so row `nearest` starts
        // at `nearest * rest.Length`. The values are compared as raw bits, which demands exact
        // equality.
        var full = SkySpectral.Table;
        for (var i = 0; i < rest.Length; i++)
        {
            Assert.That(
                BitConverter.DoubleToInt64Bits(rest[i]),
                Is.EqualTo(BitConverter.DoubleToInt64Bits(full[nearest * rest.Length + i])),
                $"rest channel {i}");
            // Only channels 9 and up (groups 3 to 8) must match between the two rest tables. The
            // first nine channels, the three line groups, may differ.
            if (i >= 9)
            {
                Assert.That(BitConverter.DoubleToInt64Bits(generatorRest[i]),
                    Is.EqualTo(BitConverter.DoubleToInt64Bits(rest[i])),
                    $"generator body channel {i}");
            }
        }
    }

    /// <summary>
    /// Luminance of a linear RGB triple, weighted by `SkySpectral.Lum`.
    /// </summary>
    private static double Y(ReadOnlySpan<double> rgb)
        => rgb[0] * SkySpectral.Lum[0] + rgb[1] * SkySpectral.Lum[1] + rgb[2] * SkySpectral.Lum[2];

    // ---------------- the CIE data ----------------

    [Category("LeftOut")]
    [Test]
    public void CieTable_MatchesTheValidationOfTheCieDataset()
    {
        var v = CieCmf1931.Values;
        // The values are flattened as x̄, ȳ, z̄ per nanometre from 360 to 830 inclusive, giving
        // 471 rows.
        Assert.That(v.Length, Is.EqualTo(3 * 471));

        var sums = new double[3];
        for (var i = 0; i < v.Length; i++)
        {
            // `i % 3` picks the component: 0 is x̄, 1 is ȳ, 2 is z̄.
            sums[i % 3] += v[i];
        }

        Assert.That(sums[0], Is.EqualTo(106.865469489595).Within(1e-9), "Σ x̄");
        Assert.That(sums[1], Is.EqualTo(106.8569171011719).Within(1e-9), "Σ ȳ");
        Assert.That(sums[2], Is.EqualTo(106.892251278636).Within(1e-9), "Σ z̄");

        // The row offset is (nm − 360) × 3; for 479 nm that is 119 × 3 = 357.
        const int row = (479 - 360) * 3; // 479 nm
        Assert.That(new[] { v[row], v[row + 1], v[row + 2] },
            Is.EqualTo(new[] { 0.1042979, 0.1334528, 0.8566193 }));
    }

    [Test]
    public void CieCmf_InterpolatesLinearlyBetweenNanometres_AndIsZeroOutsideTheTable()
    {
        var v = CieCmf1931.Values;
        const int row = (656 - 360) * 3;
        // 656.3 nm lies in row 656 with fraction 0.3, so each component is 0.7 × row 656 plus 0.3
        // × row 657, which sits three values later.
        SkySpectral.CieCmf(656.3, out var x, out var y, out var z);
        Assert.That(x, Is.EqualTo(v[row] * 0.7 + v[row + 3] * 0.3).Within(1e-15));
        Assert.That(y, Is.EqualTo(v[row + 1] * 0.7 + v[row + 4] * 0.3).Within(1e-15));
        Assert.That(z, Is.EqualTo(v[row + 2] * 0.7 + v[row + 5] * 0.3).Within(1e-15));

        // Exactly 830 nm returns the last row unchanged, without reading past the end.
        SkySpectral.CieCmf(830, out x, out y, out z);
        Assert.That((x, y, z), Is.EqualTo((v[^3], v[^2], v[^1])));
        // Inputs below 360, above 830, or NaN must all give zeros.
        foreach (var nm in new[] { 359.99, 830.01, 150.0, 2000.0, double.NaN })
        {
            SkySpectral.CieCmf(nm, out x, out y, out z);
            Assert.That((x, y, z), Is.EqualTo((0.0, 0.0, 0.0)), $"{nm} нм");
        }
    }

    [Test]
    public void Halpha_OnePercentBlueShift_MultipliesYBarAsTheCieTable()
    {
        SkySpectral.CieCmf(656.3, out _, out var y0, out _);
        // 649.737 = 656.3 × 0.99, which is a 1% blue shift of Hα.
        SkySpectral.CieCmf(649.737, out _, out var y1, out _);
        Assert.That(y1 / y0, Is.EqualTo(1.431).Within(0.002));
    }

    // ---------------- the basis is the CIE of the group ----------------

    [TestCase(0, 1.0 / 0.99)]
    [TestCase(0, 1.0339)]
    [TestCase(0, 0.9672)]
    [TestCase(1, 1.0871)]
    [TestCase(1, 0.9199)]
    [TestCase(2, 1.0339)]
    [TestCase(2, 0.7338)]
    public void LineBasis_IsTheCieSpectrumOfTheGroupShiftedToLambdaOverD(int group, double D)
    {
        // direct summation into linear RGB (a different path from the one in the code)
        void Direct(int l, double m, Span<double> rgb)
        {
            // Each group is stored as (wavelength in nm, weight) pairs, so the loop steps by 2.
            var lines = SkySpectral.LineGroups[l];
            var x = 0.0; var y = 0.0; var z = 0.0;
            for (var k = 0; k < lines.Length; k += 2)
            {
                // The shifted wavelength is λ / D; for example, D = 1/0.99 moves 656.3 nm to
                // 649.737 nm.
                var nm = lines[k] / m;
                var i = (int)Math.Floor(nm);
                var h = nm - i;
                // Lines whose shifted wavelength falls outside [360, 830) are skipped. The bound
                // `i >= 830` also keeps the read at `at + 5` inside the table.
                if (i < 360 || i >= 830)
                {
                    continue;
                }

                var v = CieCmf1931.Values;
                var at = 3 * (i - 360);
                x += lines[k + 1] * (v[at] + (v[at + 3] - v[at]) * h);
                y += lines[k + 1] * (v[at + 1] + (v[at + 4] - v[at + 1]) * h);
                z += lines[k + 1] * (v[at + 2] + (v[at + 5] - v[at + 2]) * h);
            }

            // After summation, the XYZ totals are scaled by D⁴.
            var shift = m * m * m * m;
            SkySpectral.XyzToLinearRgb(x * shift, y * shift, z * shift, rgb);
        }

        Span<double> spectrum = stackalloc double[3];
        Span<double> basis = stackalloc double[3];
        Span<double> at = stackalloc double[3];
        Direct(group, 1, spectrum);
        Direct(group, D, basis);
        // Both spectra are divided by the luminance of the unshifted group, so at D = 1 the
        // expected basis has Y = 1.
        var norm = Y(spectrum);
        // `GridPosition` returns a grid index and fraction. `BasisAt` interpolates the stored
        // basis there; the result is compared with the direct sum.
        SkySpectral.GridPosition(D, out var i0, out var h0);
        SkySpectral.BasisAt(group, i0, h0, at);
        for (var c = 0; c < 3; c++)
        {
            // The tolerance is 0.2% relative. The floor of 1e-3 on the magnitude gives near-zero
            // channels an absolute tolerance of 2e-6.
            Assert.That(at[c], Is.EqualTo(basis[c] / norm).Within(2e-3 * Math.Max(Math.Abs(basis[c] / norm), 1e-3)),
                $"группа {group}, D {D}, канал {c}");
        }
    }

    [Test]
    public void LineBases_HaveUnitLuminanceAtRest()
    {
        var rest = SkySpectral.Rest;
        for (var k = 0; k < 3; k++)
        {
            // The triple for line group `LinesRed + k` starts at `(LinesRed + k) * 3` in `Rest`.
            Assert.That(Y(new ReadOnlySpan<double>(rest, (SkySpectral.LinesRed + k) * 3, 3)),
                Is.EqualTo(1d).Within(1e-12), $"линии {k}");
        }
    }

    [Category("LeftOut")]
    [Test]
    public void GeneratorRest_IsThePrototypeRestPalette_AndTheBodiesAreTheSpeedRest()
    {
        // Each entry of `spectral_tables.rest` becomes one RGB triple of the reference palette.
        var reference = LookdevReference.Params.GetProperty("spectral_tables")
            .GetProperty("rest").EnumerateArray().Select(LookdevReference.Doubles).ToArray();
        // The first six groups are compared with a relative tolerance of 1e-12, plus 1e-15 so zero
        // entries still pass.
        for (var k = 0; k < 6; k++)
        for (var c = 0; c < 3; c++)
        {
            Assert.That(SkySpectral.GeneratorRest[k * 3 + c],
                Is.EqualTo(reference[k][c]).Within(1e-12 * Math.Abs(reference[k][c]) + 1e-15),
                $"основа {k}, канал {c}");
        }

        // Channels 9 to 26 must equal the client rest table exactly.
        for (var i = 9; i < 27; i++)
        {
            Assert.That(SkySpectral.GeneratorRest[i], Is.EqualTo(SkySpectral.Rest[i]), $"тела: {i}");
        }
    }

    [Test]
    public void SpeedRestLines_AreCieColours_NotTheGeneratorPalette()
    {
        // This is the red chromaticity of the first group: r / (r + g + b) over channels 0 to 2.
        static double Red(double[] t) => t[0] / (t[0] + t[1] + t[2]);
        var rest = SkySpectral.Rest;
        var generatorRest = SkySpectral.GeneratorRest;
        Assert.That(Math.Abs(Red(rest) - Red(generatorRest)), Is.GreaterThan(0.001));
    }
}

/// <summary>Б-002: the decomposition — zero oracles: mixes whose basis solution is known exactly.</summary>
[TestFixture]
public sealed class SpectralDecompositionOracleTests
{
    private const int C = 12;

    // the mixes as fed to the client — of the resolved basis
    private static readonly double[] Bodies = Bases(3);
    /// <summary>
    /// `Lines` uses rest groups 0 to 2, and `Bodies` uses groups 3 to 5.
    /// </summary>
    private static readonly double[] Lines = Bases(0);

    /// <summary>
    /// Entry `m[c * 3 + k]` is channel c of basis group `first + k`: rows are channels and columns
    /// are groups, so `Mix` computes M·w.
    /// </summary>
    private static double[] Bases(int first)
    {
        var basis = SkySpectral.Rest;
        var m = new double[9];
        for (var c = 0; c < 3; c++)
        for (var k = 0; k < 3; k++)
        {
            m[c * 3 + k] = basis[(first + k) * 3 + c];
        }

        return m;
    }

    // the non-negative least-squares optimum, found independently of the code
    internal static double[] NearestMix(double[] m, ReadOnlySpan<double> c)
    {
        // This builds the normal equations, Gram = MᵀM and rhs = Mᵀc, which the descent below
        // minimises over w ≥ 0.
        var gram = new double[9];
        var rhs = new double[3];
        for (var a = 0; a < 3; a++)
        {
            for (var b = 0; b < 3; b++)
            for (var k = 0; k < 3; k++)
            {
                gram[a * 3 + b] += m[k * 3 + a] * m[k * 3 + b];
            }

            for (var k = 0; k < 3; k++)
            {
                rhs[a] += m[k * 3 + a] * c[k];
            }
        }

        var w = new double[3];
        // projected coordinate descent
        for (var pass = 0; pass < 1000000; pass++)
        {
            // Each pass moves every weight to its one-coordinate minimiser, clamped at zero. The
            // loop stops once the largest change is at most 1e-15 of the weight sum, an all-zero w
            // included, or after a million passes. Each step divides by the Gram diagonal.
            var shift = 0d;
            var sum = 0d;
            for (var i = 0; i < 3; i++)
            {
                var g = gram[i * 3 + 0] * w[0] + gram[i * 3 + 1] * w[1] + gram[i * 3 + 2] * w[2] - rhs[i];
                var next = Math.Max(0, w[i] - g / gram[i * 3 + i]);
                shift = Math.Max(shift, Math.Abs(next - w[i]));
                w[i] = next;
                sum += next;
            }

            if (shift <= 1e-15 * sum)
            {
                break;
            }
        }

        return w;
    }

    private static double[] Mix(double[] m, ReadOnlySpan<double> w)
    {
        var s = new double[3];
        for (var c = 0; c < 3; c++)
        for (var k = 0; k < 3; k++)
        {
            s[c] += m[c * 3 + k] * w[k];
        }

        return s;
    }

    private static float[] Decompose(ReadOnlySpan<double> l, ReadOnlySpan<double> c)
    {
        // The coefficient layout is: the first three are line weights, the next three are body
        // weights.
        var coefficients = new float[6];
        SpectralDecomposition.Decompose(
            (float)l[0], (float)l[1], (float)l[2], (float)c[0], (float)c[1], (float)c[2], coefficients);
        return coefficients;
    }

    [Test]
    public void KnownMixesOfBodiesAndLines_AreRecoveredExactly()
    {
        // The fixed seed 11 makes the 300 trials repeatable.
        var random = new Random(11);
        for (var trial = 0; trial < 300; trial++)
        {
            var wl = new double[3];
            var wb = new double[3];
            for (var k = 0; k < 3; k++)
            {
                // Each weight is zero with probability 1/4, so the non-negativity bound is
                // exercised; otherwise it is uniform in [0, 0.01).
                wl[k] = random.Next(4) == 0 ? 0 : random.NextDouble() * 0.01;
                wb[k] = random.Next(4) == 0 ? 0 : random.NextDouble() * 0.01;
            }

            var line = Mix(Lines, wl);
            var body = Mix(Bodies, wb);
            for (var c = 0; c < 3; c++)
            {
                // Rounding to float makes the exact mix equal the input `Decompose` receives after
                // its own float cast.
                line[c] = (float)line[c];
                body[c] = (float)body[c];
            }

            var coef = Decompose(line, body);
            var sl = wl[0] + wl[1] + wl[2];
            var sb = wb[0] + wb[1] + wb[2];
            for (var k = 0; k < 3; k++)
            {
                // The tolerance scales with the group's weight sum: 1e-5 relative plus 1e-12
                // absolute.
                Assert.That(coef[k], Is.EqualTo(wl[k]).Within(1e-5 * sl + 1e-12), $"случай {trial}, линии {k}");
                Assert.That(coef[3 + k], Is.EqualTo(wb[k]).Within(1e-5 * sb + 1e-12), $"случай {trial}, тело {k}");
            }
        }
    }

    // ---------------- a real sky ----------------

    [Test]
    public void EveryTexelOfARealSky_IsTheNearestNonNegativeMix_FoundByAnotherMethod()
    {
        var region = NebulaRecipeDerivation.DeriveRegion(new NebulaRegionRecipe(
            0xCA, NebulaDna.PeriodicDustShells, NebulaPaletteCatalog.IndigoDust, null, null, null));
        var sector = NebulaRecipeDerivation.DeriveSector(region, 0);

        var texels = 0;
        var withLines = 0;
        var outsideBodies = 0;
        Span<double> lines = stackalloc double[3];
        Span<double> continuum = stackalloc double[3];
        for (var face = 0; face < 6; face++)
        {
            // A 32×32 split output holds separate `Lines` and `Continuum` RGB arrays, indexed `p *
            // 3 + c`.
            var split = new NebulaCubeBaker.SplitOutputs(32);
            NebulaCubeBaker.BakeFace(region, sector, face, 32, null, null, split, -1);
            for (var p = 0; p < 32 * 32; p++)
            {
                for (var c = 0; c < 3; c++)
                {
                    lines[c] = split.Lines[p * 3 + c];
                    continuum[c] = split.Continuum[p * 3 + c];
                }

                var coef = Decompose(lines, continuum);
                var nl = NearestMix(Lines, lines);
                var nb = NearestMix(Bodies, continuum);
                var sl = nl[0] + nl[1] + nl[2];
                var sb = nb[0] + nb[1] + nb[2];
                for (var k = 0; k < 3; k++)
                {
                    // The client coefficients must match the independent least-squares optimum for
                    // each group to 1e-5 of its weight sum.
                    Assert.That(coef[k], Is.EqualTo(nl[k]).Within(1e-5 * sl + 1e-11),
                        $"грань {face}, тексель {p}, линии {k}");
                    Assert.That(coef[3 + k], Is.EqualTo(nb[k]).Within(1e-5 * sb + 1e-11),
                        $"грань {face}, тексель {p}, тело {k}");
                }

                // The residual is the L1 distance from the continuum to its best body mix. Above
                // 1e-3 of the continuum's L1 norm, the texel counts as lying outside the body
                // mixes.
                var projection = Mix(Bodies, nb);
                var left = 0d;
                for (var c = 0; c < 3; c++)
                {
                    left += Math.Abs(projection[c] - continuum[c]);
                }

                if (left > 1e-3 * (Math.Abs(continuum[0]) + Math.Abs(continuum[1]) + Math.Abs(continuum[2])))
                {
                    outsideBodies++;
                }

                // A texel counts as gas when the oracle's line weights sum to more than zero.
                if (sl > 0)
                {
                    withLines++;
                }

                texels++;
            }
        }

        TestContext.Out.WriteLine($"текселей {texels}, со светом линий {withLines}, непрерывный свет вне смеси тел — {outsideBodies}");
        // Six faces of 1024 texels make 6144, so each count must exceed 614. This keeps both the
        // line path and the projection path exercised.
        Assert.That(withLines, Is.GreaterThan(texels / 10), "в небе есть газ");
        Assert.That(outsideBodies, Is.GreaterThan(texels / 10),
            "в небе есть непрерывный свет вне смеси тел — проверяется проекция");
    }

    [TestCase("reference", 0.0892)]
    [TestCase("perekrestok", 0.0254, Category = "LeftOut")]
    [TestCase("severny", 0.0752)]
    [TestCase("tianya", 0.0387, Category = "LeftOut")]
    [TestCase("bridgeport", 0.1279, Category = "LeftOut")]
    public void DeviationFromTheGeneratorColour_StaysWithinThe0_27_13Measurement(string sky, double measured)
    {
        SpectralSkyCube cube;
        if (sky == "reference")
        {
            var region = NebulaRecipeDerivation.DeriveRegion(new NebulaRegionRecipe(
                0xCA, NebulaDna.PeriodicDustShells, NebulaPaletteCatalog.IndigoDust, null, null, null));
            // The reference sky is baked at 64; the recipe skies below are baked at 32, with their
            // galaxies.
            cube = SpectralSkyBaker.Bake(region, NebulaRecipeDerivation.DeriveSector(region, 0), 64);
        }
        else
        {
            var binding = SkyRecipeJson.Load(Path.Combine(RecipeDir, sky + ".json")).Recipe;
            var recipe = NebulaRecipeBinding.ToGeneratorInput(binding);
            var region = NebulaRecipeDerivation.DeriveRegion(recipe.Region);
            cube = SpectralSkyBaker.Bake(
                region, NebulaRecipeBinding.DeriveSector(recipe, region), recipe.Galaxies, 32);
        }

        var report = BraraRoVerification.Check(cube.Components, cube.Colour, cube.Components);
        TestContext.Out.WriteLine(FormattableString.Invariant(
            $"{sky}: отклонение от цвета генератора {report.RestErrorWeighted:P2} (взвешено), {report.RestErrorMean:P2} (среднее)"));
        // The weighted rest error may exceed the recorded measurement by at most 0.005.
        Assert.That(report.RestErrorWeighted, Is.LessThanOrEqualTo(measured + 5e-3));
    }

    /// <summary>
    /// The recipe JSON files are resolved under the test output directory.
    /// </summary>
    private static readonly string RecipeDir = Path.Combine(AppContext.BaseDirectory, "configs", "sky", "nachalo");
}
