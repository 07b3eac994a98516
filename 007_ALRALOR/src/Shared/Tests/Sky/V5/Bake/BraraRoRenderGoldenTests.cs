/*
 * Checks a rendering golden table for a relativistic sky against its generator and against
 * properties it must keep. One test rebuilds the golden and compares it with the stored CSV.
 * Others check that the cases span every β and ray kind, that β 0 and very low β reproduce the
 * rest-frame display, and that shifting recipe parameters or saturation still moves the output.
 * The remaining tests size the shared per-channel `Tolerance`. Float-level Doppler noise must use
 * under two thirds of it, while each injected `Mutation` must push a minimum number of rows
 * outside it.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using NUnit.Framework;
using ALRALOR.Shared.Sky.V5.Contracts;
using ALRALOR.Shared.Sky.V5.Generation;
using ALRALOR.Shared.Sky.V5.Relativity;
using ALRALOR.Tools.SkyBake;

namespace ALRALOR.Shared.Tests.Sky.V5.Bake
{
    using Math = System.Math;
    [TestFixture]
    public sealed partial class BraraRoRenderGoldenTests
    {
        /// <summary>
        /// The three constants make up each channel's error budget in `Tolerance`: a fixed floor, a
        /// share of the expected value, and a factor on the channel's slope.
        /// </summary>
        private const double AbsoluteTolerance = 2e-4;
        private const double RelativeTolerance = 1e-3;
        private const double LnDopplerError = 2e-5;

        /// <summary>
        /// Adds the three budgets. For example, expected 0.5 and slope 10 give 2e-4 + 5e-4 + 2e-4 =
        /// 9e-4, so channels that react strongly to the Doppler factor get a wider band.
        /// </summary>
        private static double Tolerance(double expected, double slope)
        {
            return AbsoluteTolerance + (RelativeTolerance * Math.Abs(expected)) + (LnDopplerError * slope);
        }

        /// <summary>
        /// Joins the repository root with a forward-slash relative path, with the slashes swapped
        /// for the platform separator so the same string works on every OS.
        /// </summary>
        private static string GoldenPath => Path.Combine(
            SectorTestPaths.RepoRoot(),
            "src/shared/Tests/Fixtures/sky-v5-speed/brararo-render-golden-v2.csv".Replace('/', Path.DirectorySeparatorChar));

        [Category("LeftOut")]
        [Test]
        public void Golden_IsTheFreshGeneration()
        {
            // The failure message gives the SkyBake command that writes the missing file.
            Assert.That(File.Exists(GoldenPath), Is.True,
                "Нет эталона; сгенерируй: dotnet run -c Release --project tools/SkyBake -- speed-render-golden --out src/shared/Tests/Fixtures/sky-v5-speed/brararo-render-golden-v2.csv");
            // Line endings are reduced to LF before comparing, so a CRLF checkout of the fixture
            // still matches the fresh generation.
            var golden = File.ReadAllText(GoldenPath, Encoding.UTF8).Replace("\r\n", "\n");
            BraraRoGoldenComparison.AssertRender(golden, BraraRoRenderGolden.Generate());
        }

        [Test]
        public void Cases_CoverEveryBetaWithForwardBackwardAcrossAndArbitraryRays()
        {
            // Case names carry the ray kind as a suffix, so coverage is checked through
            // `Name.Contains` for each β in `Betas`.
            var cases = BraraRoRenderGolden.Cases();

            foreach (var beta in BraraRoRenderGolden.Betas)
            {
                foreach (var kind in new[] { "-forward", "-backward", "-across", "-arbitrary" })
                {
                    Assert.That(cases.Any(c => c.Beta == beta && c.Name.Contains(kind)), Is.True,
                        $"β {beta}: {kind}");
                }
            }

            Assert.That(cases.Any(c => c.Rotation != 0 && c.Beta > 0), Is.True,
                "нужен поворот неба на скорости");
            // Exactly two distinct saturation values must appear across all cases.
            Assert.That(cases.Select(c => c.Saturation).Distinct().Count(), Is.EqualTo(2));
            Assert.That(cases.Any(c => c.Parameters.FloorGlow > 0), Is.True);
            // More than ten moving cases must take their rest ray from a different cube face than
            // the rotated apparent ray, so aberration across face seams is exercised.
            Assert.That(cases.Count(c => c.Beta > 0 && FaceOfRest(c) != FaceOfRay(c)), Is.GreaterThan(10));
        }

        [Test]
        public void RestCases_AreTheRestCubemapAtDopplerOne()
        {
            var cube = BraraRoRenderGolden.Cube();
            Span<double> rest = stackalloc double[3];
            Span<double> expected = stackalloc double[3];
            Span<double> got = stackalloc double[3];
            // Records the largest gap between the model's output and the rest display, used only
            // for the final precondition.
            var separation = 0.0;

            foreach (var c in BraraRoRenderGolden.Cases().Where(c => c.Beta == 0))
            {
                // At β 0 the Doppler factor must come out as exactly 1.0, not just close to it.
                BraraRoRenderGolden.Display(cube, c, rest, out var doppler);
                Assert.That(doppler, Is.EqualTo(1.0), c.Name);
                // Rotating the ray back by the case's sky rotation gives the rest direction whose
                // face the display must reproduce to 1e-12.
                var moved = BraraRoRenderGolden.RotateY(c.Ray, -c.Rotation);
                var face = BraraRoRenderGolden.Face(moved.X, moved.Y, moved.Z);
                BraraRoRenderGolden.RestDisplay(face, expected);
                BraraRoRenderGolden.ModelDisplay(Texel(face, Mutation.None), 1.0, c, got);
                for (var k = 0; k < 3; k++)
                {
                    Assert.That(rest[k], Is.EqualTo(expected[k]).Within(1e-12), c.Name);
                    separation = Math.Max(separation, Math.Abs(got[k] - expected[k]));
                }
            }

            // Requires the model output and the rest display to differ by more than 0.05
            // somewhere. Otherwise a render that sampled the wrong one would pass the 1e-12 check
            // unnoticed.
            Assert.That(separation, Is.GreaterThan(0.05),
                "Pre: свет покоя синтетического неба отличим от вывода модели");
        }

        /// <summary>
        /// At β 1e-4 a fixed 2e-4 slack is allowed; at β 1e-3 the bound relies only on the model's
        /// own Doppler motion.
        /// </summary>
        [TestCase(1e-4, 2e-4)]
        [TestCase(1e-3, 0.0)]
        public void LowSpeedCases_StayAtTheRestFrame(double beta, double absoluteBound)
        {
            var cube = BraraRoRenderGolden.Cube();
            Span<double> got = stackalloc double[3];
            Span<double> rest = stackalloc double[3];
            Span<double> slow = stackalloc double[3];
            Span<double> fast = stackalloc double[3];
            var checked_ = 0;

            foreach (var c in BraraRoRenderGolden.Cases().Where(c => c.Beta == beta))
            {
                BraraRoRenderGolden.Display(cube, c, got, out var doppler);
                var ray = BraraRoRenderGolden.Rest(c);
                var face = BraraRoRenderGolden.Face(ray.X, ray.Y, ray.Z);
                BraraRoRenderGolden.RestDisplay(face, rest);
                BraraRoRenderGolden.ModelDisplay(Texel(face, Mutation.None), doppler, c, slow);
                BraraRoRenderGolden.ModelDisplay(Texel(face, Mutation.None), 1.0, c, fast);
                // `motion` is the largest channel change the model shows between the case's
                // Doppler factor and 1.0. It measures how far the speed alone can move this texel.
                var motion = 0.0;
                for (var k = 0; k < 3; k++) motion = Math.Max(motion, Math.Abs(slow[k] - fast[k]));
                for (var k = 0; k < 3; k++)
                {
                    // The allowed deviation is the larger of the fixed bound and three times that
                    // motion. For example, a motion of 1e-4 at β 1e-3 gives 3e-4, plus 1e-12 for
                    // rounding.
                    Assert.That(Math.Abs(got[k] - rest[k]), Is.LessThanOrEqualTo(Math.Max(absoluteBound, 3 * motion) + 1e-12),
                        $"{c.Name} channel {k}: D {doppler:R}, rest {rest[k]:R}, frame {got[k]:R}, model motion {motion:G3}");
                }

                checked_++;
            }

            // More than twenty cases must match each low β, so a renamed or dropped β cannot empty
            // the loop and pass.
            Assert.That(checked_, Is.GreaterThan(20));
        }

        [Test]
        public void RecipeParametersAndSaturation_StillChangeTheAnchoredSkyAtSpeed()
        {
            var cube = BraraRoRenderGolden.Cube();
            // All variants are built from this one named backward case at β 0.3, so each delta
            // isolates a single changed input.
            var anchored = BraraRoRenderGolden.Cases().First(x => x.Name == "a0-r0-b0.3-backward");
            // Moves a value by 0.2 away from its side of 0.2, so 0.5 becomes 0.3 and 0.1 becomes
            // 0.3, and the result is never the original.
            double Shift(double v) => v >= 0.2 ? v - 0.2 : v + 0.2;
            Span<double> reference = stackalloc double[3];
            Span<double> got = stackalloc double[3];
            BraraRoRenderGolden.Display(cube, anchored, reference, out var _);

            var p = anchored.Parameters;
            var setups = new[]
            {
                ("_ColdDustShare", anchored with { Parameters = p.With(coldDustShare: Shift(p.ColdDustShare)) }),
                ("_FloorGlow", anchored with { Parameters = p.With(floorGlow: Shift(p.FloorGlow)) }),
                ("_Saturation", anchored with { Saturation = Shift(anchored.Saturation) }),
            };

            foreach (var (name, setup) in setups)
            {
                BraraRoRenderGolden.Display(cube, setup, got, out _);
                var delta = 0.0;
                for (var k = 0; k < 3; k++) delta = Math.Max(delta, Math.Abs(got[k] - reference[k]));
                TestContext.Out.WriteLine(FormattableString.Invariant($"{name}: {delta:G3}"));
                // Each change must move some channel by more than 1e-3, which shows the speed path
                // does not drop that input.
                Assert.That(delta, Is.GreaterThan(RelativeTolerance), name);
            }
        }

        [Test]
        public void Tonemap2_IsTheDisplayLightEncodedToSrgb()
        {
            Span<double> srgb = stackalloc double[3];
            Span<double> display = stackalloc double[3];

            // The inputs cover black, a value in the linear sRGB segment, mid values and values
            // well above 1.
            foreach (var (r, g, b) in new[]
                     {
                         (0.0, 0.0, 0.0),
                         (0.02, 0.01, 0.005),
                         (0.3, 0.5, 0.9),
                         (40.0, 20.0, 10.0),
                     })
            {
                BraraRoDisplay.Tonemap2(r, g, b, srgb, 1.134, 0.045, 5.0, 0.75);
                BraraRoDisplay.Tonemap2Display(r, g, b, display, 1.134, 0.045, 5.0, 0.75);
                for (var k = 0; k < 3; k++)
                {
                    // Exact equality requires `Tonemap2` to equal the piecewise sRGB encoding of
                    // `Tonemap2Display`'s light: linear ×12.92 up to 0.0031308, then
                    // 1.055·x^(1/2.4) − 0.055.
                    Assert.That(srgb[k], Is.EqualTo(display[k] <= 0.0031308
                            ? display[k] * 12.92
                            : (1.055 * Math.Pow(display[k], 1.0 / 2.4)) - 0.055));
                }
            }
        }

        /// <summary>
        /// Each row sets how many cases, at minimum, one mutation must push outside the tolerance
        /// for the tolerance to count as sensitive to that error.
        /// </summary>
        [TestCase(Mutation.AxisSign, 50)]
        [TestCase(Mutation.DopplerWithoutGamma, 50)]
        [TestCase(Mutation.SampleApparentRay, 10)]
        [TestCase(Mutation.DopplerFromRestRay, 50)]
        [TestCase(Mutation.AxisNotRotated, 5)]
        [TestCase(Mutation.GasDustSwapped, 100)]
        [TestCase(Mutation.StarYLnTScaledByY, 100)]
        [TestCase(Mutation.FloorChannelsSwapped, 20)]
        [TestCase(Mutation.WithoutRestAnchor, 100)]
        [TestCase(Mutation.RestCubemapByApparentRay, 10)]
        [TestCase(Mutation.AnchorByDisplayLuminance, 10)]
        public void ShaderPathWithAnError_LeavesTheTolerance(Mutation mutation, int minimumRows)
        {
            var cube = BraraRoRenderGolden.Cube();
            Span<double> golden = stackalloc double[3];
            Span<double> got = stackalloc double[3];
            Span<double> slope = stackalloc double[3];
            var outside = 0;
            var checked_ = 0;
            foreach (var c in BraraRoRenderGolden.Cases())
            {
                BraraRoRenderGolden.Display(cube, c, golden, out var doppler);
                BraraRoRenderGolden.Slope(cube, c, doppler, slope);
                // Without a mutation and with factor 1.0, `Emulate` must reproduce the golden to
                // 1e-12. The count below depends on this, since it blames every miss on the
                // mutation alone.
                Emulate(c, Mutation.None, 1.0, got);
                for (var k = 0; k < 3; k++)
                    Assert.That(got[k], Is.EqualTo(golden[k]).Within(1e-12), $"emulator without an error is the golden: {c.Name}");
                Emulate(c, mutation, 1.0, got);
                if (!Inside(golden, slope, got)) outside++;
                checked_++;
            }

            TestContext.Out.WriteLine($"{mutation}: {outside} of {checked_} rows outside the tolerance");
            Assert.That(outside, Is.GreaterThanOrEqualTo(minimumRows));
        }

        [Test]
        public void FloatLevelDopplerError_StaysWellInsideTheTolerance()
        {
            var cube = BraraRoRenderGolden.Cube();
            Span<double> golden = stackalloc double[3];
            Span<double> got = stackalloc double[3];
            Span<double> slope = stackalloc double[3];
            var worst = 0.0;
            var where = "";
            foreach (var c in BraraRoRenderGolden.Cases())
            {
                BraraRoRenderGolden.Display(cube, c, golden, out var doppler);
                BraraRoRenderGolden.Slope(cube, c, doppler, slope);
                // The factors e^(±1e-5) move ln of the Doppler factor by 1e-5, half of
                // `LnDopplerError`.
                foreach (var step in new[] { Math.Exp(1e-5), Math.Exp(-1e-5) })
                {
                    Emulate(c, Mutation.None, step, got);
                    for (var k = 0; k < 3; k++)
                    {
                        // `bar` is the share of the channel's budget that the perturbed output
                        // uses.
                        var bar = Math.Abs(got[k] - golden[k]) / Tolerance(golden[k], slope[k]);
                        if (bar > worst) { worst = bar; where = $"{c.Name} channel {k}: {golden[k]:R} -> {got[k]:R}"; }
                    }
                }
            }

            TestContext.Out.WriteLine($"worst share of the tolerance: {worst:F3} at {where}");
            // The worst share must stay under 0.67, leaving margin beyond float-level Doppler
            // error.
            Assert.That(worst, Is.LessThan(0.67));
        }

        /// <summary>
        /// A row counts as inside only when all three channels are within their own `Tolerance`.
        /// </summary>
        private static bool Inside(ReadOnlySpan<double> expected, ReadOnlySpan<double> slope, ReadOnlySpan<double> got)
        {
            for (var k = 0; k < 3; k++)
                if (Math.Abs(got[k] - expected[k]) > Tolerance(expected[k], slope[k])) return false;
            return true;
        }

        /// <summary>
        /// Face that `Rest` picks for the case's rest-frame ray.
        /// </summary>
        private static int FaceOfRest(BraraRoRenderGolden.Case c)
        {
            var r = BraraRoRenderGolden.Rest(c);
            return BraraRoRenderGolden.Face(r.X, r.Y, r.Z);
        }

        /// <summary>
        /// Face of the apparent ray after undoing the sky rotation, with no aberration applied.
        /// </summary>
        private static int FaceOfRay(BraraRoRenderGolden.Case c)
        {
            var r = BraraRoRenderGolden.RotateY(c.Ray, -c.Rotation);
            return BraraRoRenderGolden.Face(r.X, r.Y, r.Z);
        }

        /// <summary>
        /// Packs a cube face's planes into a 12-float texel: gas RGB, dust RGB, two floor values,
        /// glow RGB and the star value. Only three mutations alter this layout; every other value
        /// of `m` yields the plain texel.
        /// </summary>
        private static float[] Texel(int face, Mutation m)
        {
            var planes = BraraRoRenderGolden.FacePlanes(face);
            // `GasDustSwapped` exchanges the first two planes.
            var gas = m == Mutation.GasDustSwapped ? planes[1] : planes[0];
            var dust = m == Mutation.GasDustSwapped ? planes[0] : planes[1];
            // `FloorChannelsSwapped` exchanges the two floor values in plane 2.
            var floorNearSafe = m == Mutation.FloorChannelsSwapped ? planes[2][1] : planes[2][0];
            var floorFarSafe = m == Mutation.FloorChannelsSwapped ? planes[2][0] : planes[2][1];
            var glow = planes[3];
            // `starE` is the glow RGB weighted by `SkySpectral.Lum`. Only `StarYLnTScaledByY` uses
            // it, multiplying the star value by it.
            var starE = (glow[0] * SkySpectral.Lum[0]) + (glow[1] * SkySpectral.Lum[1]) + (glow[2] * SkySpectral.Lum[2]);
            var starY = m == Mutation.StarYLnTScaledByY ? (float)(glow[3] * starE) : glow[3];
            return new[] { gas[0], gas[1], gas[2], dust[0], dust[1], dust[2], floorNearSafe, floorFarSafe,
                glow[0], glow[1], glow[2], starY };
        }

        /// <summary>
        /// `None` leaves the path unchanged. Every other member names an error injected into the
        /// emulated render, either through `Texel` or through `Emulate`.
        /// </summary>
        public enum Mutation
        {
            None,
            AxisSign,
            DopplerWithoutGamma,
            SampleApparentRay,
            DopplerFromRestRay,
            AxisNotRotated,
            GasDustSwapped,
            StarYLnTScaledByY,
            FloorChannelsSwapped,
            WithoutRestAnchor,
            RestCubemapByApparentRay,
            AnchorByDisplayLuminance,
        }
    }
}
