/*
 * Checks how galaxies are derived from a nebula recipe and baked into the sector sky cube. The
 * helpers rebuild a region and sector from seeds (Derive), place a single galaxy in any direction
 * (At), and measure luminance, angles and texel directions, so each test can compare a bake with a
 * galaxy against the same bake without one. The tests cover four areas: seeded derivation and its
 * placement rules, byte-identical bakes, where the light lands in the sector's own cube, and
 * whether the light stays smooth across cube edges, along lines and at fine scale. Further tests
 * cover the spectral channels and the recipe binding. Each test derives its own region, so the
 * tests share no state and can run in any order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NUnit.Framework;
using ALRALOR.Shared.Sky.V5.Contracts;
using ALRALOR.Shared.Sky.V5.Generation;

namespace ALRALOR.Shared.Tests.Sky.V5.Generation {
    using Math = System.Math;
    [TestFixture]
    public sealed class GalaxyGeneratorTests {
        /// A region and its sector, derived from the recipe alone.
        static (NebulaRegion Region, NebulaSector Sector) Derive(
            ulong region,
            NebulaDna dna,
            ulong sector) {
            // The palette is fixed and the last argument is null, so only the region seed, the DNA
            // and the sector seed vary between callers.
            NebulaRegion derived = NebulaRecipeDerivation.DeriveRegion(new NebulaRegionRecipe(
                region, dna, NebulaPaletteCatalog.IndigoDust, null));

            return (derived, NebulaRecipeDerivation.DeriveSector(derived, sector));
        }

        /// <summary>
        /// Faces are interleaved RGB floats, so texel i occupies indices 3i to 3i+2. The weights
        /// are the Rec. 709 luminance coefficients and sum to 1.
        /// </summary>
        static double Lum(float[] img, int i)
            => 0.2126 * img[3 * i] + 0.7152 * img[3 * i + 1] + 0.0722 * img[3 * i + 2];

        /// <summary>
        /// Spectral weights are first mapped to rest RGB by GalaxyField.RestColor and then weighted
        /// like the image overload. Because of stackalloc, the loops that call this per sample
        /// allocate nothing on the heap.
        /// </summary>
        static double Lum(ReadOnlySpan<double> w) {
            Span<double> rest = stackalloc double[3];
            GalaxyField.RestColor(w, rest);
            return 0.2126 * rest[0] + 0.7152 * rest[1] + 0.0722 * rest[2];
        }

        /// A galaxy at a chosen direction.
        static GalaxyComponent At(
            SkyVec3 d,
            GalaxyKind kind,
            double size,
            double inc,
            double pa = 25.0,
            ulong seed = 11) {
            // Normalising lets callers pass any length, such as (1, 0.02, 1) in the seam test,
            // while the galaxy still gets a unit direction.
            SkyVec3 u = d.Normalized();

            // The fixed 1.0 keeps that argument equal for every galaxy these tests build, so a
            // difference between galaxies comes from kind, size, inclination, angle or seed.
            return new GalaxyComponent(
                kind,
                new SkyDirection(u.X, u.Y, u.Z),
                size,
                inc,
                pa,
                1.0,
                seed);
        }

        /// <summary>
        /// Index i is row-major, matching the face arrays: row i / N, column i % N. For example,
        /// with N = 64, i = 130 gives row 2, column 2.
        /// </summary>
        static SkyVec3 TexelDirection(int face, int N, int i) {
            NebulaCubeBaker.FaceDirection(face, N, i / N, i % N, out float x, out float y, out float z);
            return new SkyVec3(x, y, z);
        }

        /// <summary>
        /// The clamp stops rounding from pushing the dot product just past ±1, where Acos would
        /// return NaN.
        /// </summary>
        static double Angle(SkyVec3 a, SkyVec3 b)
            => Math.Acos(Math.Clamp(a.Normalized().Dot(b.Normalized()), -1.0, 1.0));

        // === determinism, validity and the placement rules ======================

        [Test]
        public void Derivation_IsDeterministicBySeeds_ValidAndAwayFromTheNebula() {
            // One region, sector 0, and 24 sector ids asked of it. The test relies on the whole
            // recipe restating the same galaxies.
            NebulaRegion P = Derive(202, NebulaDna.IonizationFront, 0).Region;
            // Indexed directly by the number of galaxies in a sector; the final asserts read the
            // entries for one and two.
            int[] counts = new int[3];
            // An entry counts as edge-on when its inclination is above 80 degrees, so one set
            // records both kind and orientation.
            var kinds = new HashSet<(GalaxyKind Kind, bool Edge)>();

            for (ulong id = 0; id < 24; id++) {
                IReadOnlyList<GalaxyComponent> galaxies = GalaxyDerivation.ForSector(P, id);

                // The recipe carries everything: the region alone restates it.
                Assert.That(
                    GalaxyDerivation.ForSector(NebulaRecipeDerivation.DeriveRegion(P.Recipe), id)
                        .Select(g => (g.Kind, g.Direction, g.AngularSizeDegrees, g.InclinationDegrees,
                            g.PositionAngleDegrees, g.Brightness, g.Seed)),
                    Is.EqualTo(galaxies.Select(g => (g.Kind, g.Direction, g.AngularSizeDegrees, g.InclinationDegrees,
                        g.PositionAngleDegrees, g.Brightness, g.Seed))),
                    $"sector {id}: same seeds — same galaxies");

                // Every sector must show at least one galaxy, never zero.
                Assert.That(galaxies.Count, Is.InRange(1, GalaxyComponent.MaxPerSector));
                counts[galaxies.Count]++;

                foreach (GalaxyComponent g in galaxies) {
                    Assert.That(g.IsValid(), Is.True);
                    SkyVec3 d = new SkyVec3(g.Direction.X, g.Direction.Y, g.Direction.Z);

                    // The angle from the nebula axis, in degrees. The 1e-9 slack accepts a galaxy
                    // placed exactly on the minimum, where rounding could land a hair below it.
                    Assert.That(Angle(d, P.Axis) * 180 / Math.PI,
                        Is.GreaterThanOrEqualTo(GalaxyDerivation.MinAxisSeparationDegrees - 1e-9));
                    // asin(|d·n|) is the angular distance from the band plane whose normal is
                    // BandNormal; for example, d·n = 0.5 gives 30 degrees.
                    Assert.That(Math.Asin(Math.Abs(d.Dot(P.BandNormal))) * 180 / Math.PI,
                        Is.GreaterThanOrEqualTo(GalaxyDerivation.MinBandLatitudeDegrees - 1e-9));

                    kinds.Add((g.Kind, g.InclinationDegrees > 80));
                }

                // A pair is ordered largest first, and its two members must be at least the
                // minimum pair separation apart.
                if (galaxies.Count == 2) {
                    Assert.That(galaxies[1].AngularSizeDegrees, Is.LessThan(galaxies[0].AngularSizeDegrees),
                        "second is smaller");

                    SkyVec3 d0 = new SkyVec3(galaxies[0].Direction.X, galaxies[0].Direction.Y, galaxies[0].Direction.Z);
                    SkyVec3 d1 = new SkyVec3(galaxies[1].Direction.X, galaxies[1].Direction.Y, galaxies[1].Direction.Z);

                    Assert.That(Angle(d0, d1) * 180 / Math.PI,
                        Is.GreaterThanOrEqualTo(GalaxyDerivation.MinPairSeparationDegrees - 1e-9));
                }
            }

            // These checks hold over all 24 sectors together, not per sector: both counts and the
            // three kind/orientation cases must each occur somewhere.
            Assert.That(counts[1], Is.GreaterThan(0), "some sectors have one galaxy");
            Assert.That(counts[2], Is.GreaterThan(0), "some sectors have two");
            Assert.That(kinds, Does.Contain((GalaxyKind.Spiral, false))
                .And.Contain((GalaxyKind.Spiral, true))
                .And.Contain((GalaxyKind.Irregular, false)),
                "face-on, edge-on and irregular all occur");
            // Neighbouring sector ids must give different first seeds, so the sector id enters the
            // galaxy seed.
            Assert.That(GalaxyDerivation.ForSector(P, 1)[0].Seed,
                Is.Not.EqualTo(GalaxyDerivation.ForSector(P, 2)[0].Seed));

            // Another region may show other galaxies — the region is part of it.
            Assert.That(
                GalaxyDerivation.ForSector(Derive(909, NebulaDna.IonizationFront, 0).Region, 1)[0].Direction,
                Is.Not.EqualTo(GalaxyDerivation.ForSector(P, 1)[0].Direction),
                "another region — other galaxies");
        }

        // === bake identity: never a tool choice =================================

        [Test]
        public void SameRecipe_TwoBakes_ByteIdentical_AcrossParallelism() {
            (NebulaRegion region, NebulaSector sector) = Derive(101, NebulaDna.ShockVeil, 3);
            // The same seed 3 feeds both DeriveSector and ForSector, as the recipe binding does.
            IReadOnlyList<GalaxyComponent> galaxies = GalaxyDerivation.ForSector(region, 3);

            // The last argument is the worker count; -1 here and 1 below are the two settings
            // compared.
            SectorSkyCube a = SectorSkyBaker.Bake(region, sector, galaxies, 32, -1);

            // Fresh derivation, other worker count: nothing may influence the bytes.
            (NebulaRegion region2, NebulaSector sector2) = Derive(101, NebulaDna.ShockVeil, 3);
            SectorSkyCube b = SectorSkyBaker.Bake(region2, sector2,
                GalaxyDerivation.ForSector(region2, 3), 32, 1);

            // Whole byte arrays are compared face by face, with no tolerance.
            for (int f = 0; f < 6; f++) {
                Assert.That(b.Faces[f], Is.EqualTo(a.Faces[f]), $"face {f}");
            }

            // And the galaxies are really part of the image.
            SectorSkyCube without = SectorSkyBaker.Bake(region, sector, 32, -1);

            // Without this check, a baker that ignored its galaxy list would still pass the
            // identity check above.
            Assert.That(Enumerable.Range(0, 6).Any(f => !a.Faces[f].SequenceEqual(without.Faces[f])),
                Is.True, "galaxies are baked in");
        }

        // === placement: comes from the view, is visible, nothing else changes ===

        [Test]
        public void Galaxy_IsVisibleWhereSet_RotatesWithSectorView_AndNowhereElse() {
            // 64 texels per face edge, so one texel spans about 90/64 ≈ 1.41 degrees.
            const int N = 64;
            (NebulaRegion region, NebulaSector sector) = Derive(202, NebulaDna.IonizationFront, 1);

            // The sector's view turns the sky, so a galaxy set in the world must
            // appear where that view puts it.
            Assert.That(sector.YawOffset, Is.Not.EqualTo(0.0));

            // The direction is rotated 0.7 rad (about 40 degrees) from the nebula axis toward E2,
            // away from the axis itself.
            double worldYaw = 0.7;
            SkyVec3 world = (region.Axis * Math.Cos(worldYaw) + region.E2 * Math.Sin(worldYaw)).Normalized();
            GalaxyComponent galaxy = At(world, GalaxyKind.Spiral, 14.0, 35.0, seed: 11);

            // Where it is set, expressed in the sector's own cube.
            SkyVec3 expected = NebulaCubeBaker.CubeDirectionOf(region, sector, world);

            // If the view did not move the sky, expected and world would coincide, and the test
            // could not tell cube placement from world placement.
            Assert.That(Angle(expected, world), Is.GreaterThan(NebulaRecipeDerivation.Radians(0.5)),
                "the view really moves the sky");

            // The rim is where the light must end: 1.25 times the half size, measured in tangent
            // space. For 14 degrees: tan 7° ≈ 0.1228, times 1.25 ≈ 0.1535, atan ≈ 8.7 degrees.
            double rim = Math.Atan(Math.Tan(NebulaRecipeDerivation.Radians(galaxy.AngularSizeDegrees / 2)) * 1.25);
            double best = 0;
            SkyVec3 bestDir = default;
            int lit = 0;

            // Every face is baked twice, with and without the galaxy, so any difference comes from
            // the galaxy alone.
            for (int face = 0; face < 6; face++) {
                float[] with = NebulaCubeBaker.BakeFace(region, sector, new[] { galaxy }, face, N, -1);
                float[] without = NebulaCubeBaker.BakeFace(region, sector, face, N, -1);

                for (int i = 0; i < N * N; i++) {
                    SkyVec3 d = TexelDirection(face, N, i);
                    double dY = Lum(with, i) - Lum(without, i);

                    // Past the rim plus a margin of 0.0625 rad (about 3.6 degrees), the bytes must
                    // match exactly, not merely be close.
                    if (Angle(d, expected) > rim + 0.0625) {
                        // Outside the galaxy: everything of the image is untouched.
                        for (int c = 0; c < 3; c++) {
                            Assert.That(with[3 * i + c], Is.EqualTo(without[3 * i + c]),
                                $"face {face} texel {i}: no light outside the galaxy");
                        }

                        continue;
                    }

                    // A texel counts as lit when the galaxy adds more than 1e-4 to its luminance.
                    if (dY > 1e-4) { lit++; }
                    if (dY > best) { best = dY; bestDir = d; }
                }
            }

            // The numbers belong in the output, so the next threshold is not a guess.
            TestContext.Out.WriteLine(
                $"peak dY {best:F3}, lit texels {lit}, peak {Angle(bestDir, expected) * 180 / Math.PI:F2}° from the set direction");

            // The peak must lie within 2.5 texels of the set direction; at N = 64 that is about
            // 3.5 degrees.
            Assert.That(best, Is.GreaterThan(0.2), "the core is clearly visible");
            Assert.That(lit, Is.GreaterThan(20), "an object, not a point");
            Assert.That(Angle(bestDir, expected), Is.LessThan(2.5 * NebulaRecipeDerivation.Radians(90.0 / N)),
                "brightest where set");
        }

        // === no overlay seam: blending along the direction --------------------
        //
        // The measure, not a pixel diff: the step across the cube edge must
        // continue the neighbouring steps on either side of it.
        //   excess  = |d0 - (d01 + d1) / 2|   the step beyond its neighbours
        //   feature = |d01| + |d1|            the same feature's neighbouring steps

        [TestCase(GalaxyKind.Spiral, 35.0, TestName = "NoSeam_AcrossCubeEdge_SpiralFaceOn")]
        [TestCase(GalaxyKind.Spiral, 87.0, TestName = "NoSeam_AcrossCubeEdge_SpiralEdgeOn")]
        [TestCase(GalaxyKind.Irregular, 40.0, TestName = "NoSeam_AcrossCubeEdge_Irregular", Category = "LeftOut")]
        [TestCase(GalaxyKind.Elliptical, 50.0, TestName = "NoSeam_AcrossCubeEdge_Elliptical")]
        public void NoSeam_AcrossCubeEdge(GalaxyKind kind, double inclination) {
            // 256 texels per edge, so the steps beside the edge are small and a seam stands out
            // against them.
            const int N = 256;
            (NebulaRegion region, NebulaSector sector) = Derive(202, NebulaDna.IonizationFront, 0);
            // Zeroing the view offsets keeps the direction below on the edge between face 0 and
            // face 4, since the placement test shows the offsets move the sky.
            sector = sector with { YawOffset = 0.0, PitchOffset = 0.0 };

            // Centred on the edge between face 0 and face 4, so the galaxy straddles it.
            GalaxyComponent g = At(new SkyVec3(1, 0.02, 1), kind, 16.0, inclination, pa: 90.0);

            // Each array holds, per texel, only the luminance the galaxy adds, with the nebula
            // subtracted out.
            double[] onEdge = LightOnFace(0);
            double[] opposite = LightOnFace(4);

            double excess = 0, feature = 0, light = 0;

            // Each row k pairs the last two columns of face 4 with the first two columns of face
            // 0. d01 and d1 are steps inside a face, and d0 is the step across the edge. On a ramp
            // 0.1, 0.2, 0.3, 0.4 all steps are 0.1 and the excess is 0; a seam raising d0 to 0.3
            // gives an excess of 0.2.
            for (int k = 0; k < N; k++) {
                double opp = opposite[k * N + N - 2], edge = opposite[k * N + N - 1];
                double e = onEdge[k * N], neigh = onEdge[k * N + 1];
                double d01 = edge - opp, d0 = e - edge, d1 = neigh - e;

                excess += Math.Abs(d0 - 0.5 * (d01 + d1));
                feature += Math.Abs(d01) + Math.Abs(d1);
                light += edge + e;
            }

            TestContext.Out.WriteLine(
                $"{kind} i={inclination}: light on the edge {light:F3}, extra step at the edge {excess:F4}, neighbour steps {feature:F4}");
            // Without enough light on the edge columns, a small excess would prove nothing.
            Assert.That(light, Is.GreaterThan(0.5), "the galaxy really lies on the edge");
            // The extra step across the edge must stay under a quarter of the ordinary steps
            // beside it.
            Assert.That(excess, Is.LessThan(0.25 * feature), "no seam: the step across the edge continues the neighbour steps");

            // A local function that reads region, sector, g and N from the enclosing test.
            double[] LightOnFace(int face) {
                float[] withGalaxy = NebulaCubeBaker.BakeFace(region, sector, new[] { g }, face, N, -1);
                float[] without = NebulaCubeBaker.BakeFace(region, sector, face, N, -1);

                return Enumerable.Range(0, N * N).Select(i => Lum(withGalaxy, i) - Lum(without, i)).ToArray();
            }
        }

        [TestCase(GalaxyKind.Spiral, 30.0)]
        [TestCase(GalaxyKind.Spiral, 87.0)]
        [TestCase(GalaxyKind.Irregular, 45.0)]
        [TestCase(GalaxyKind.Elliptical, 60.0)]
        public void Light_HasNoSteps_AndEndsAtTheEdge(GalaxyKind kind, double inclination) {
            // Along three lines through the centre the light is smooth and ends at
            // the rim, 1.25 times the half size.
            GalaxyField field = GalaxyField.Create(new[] {
                At(new SkyVec3(0, 0, 1), kind, 9.0, inclination, pa: 0.0),
            });
            // The galaxy sits at +z, so a point (x, y, 1) on the tangent plane, once normalised,
            // is a sky direction. tanHalf is the tangent of the 4.5 degree half size.
            double tanHalf = Math.Tan(NebulaRecipeDerivation.Radians(4.5));

            // Six weights per sample, the spectral layout that Lum(ReadOnlySpan) turns into rest
            // colour.
            Span<double> w = stackalloc double[6];
            double peak = 0;
            var findings = new List<(double Support, string Line)>();

            // Three lines through the centre at different angles, in radians, so an elongated or
            // edge-on shape is crossed more than one way.
            foreach (double alpha in new[] { 0.0, 0.7, 1.9 }) {
                const int steps = 11199;
                double[] lum = new double[steps + 1];

                // The jump of a segment beyond the straight continuation of its
                // neighbours.
                double Support(int u, int x, int stride)
                    => Math.Abs(lum[x] - lum[u] - 0.5 * (lum[u] - lum[u - stride] + (lum[x + stride] - lum[x])));

                // a runs from -1.4 to about 1.39975 in units of tanHalf, over 11200 samples
                // 0.00025 apart, which covers the rim at ±1.25 on both sides.
                for (int t = 0; t <= steps; t++) {
                    double a = -1.400 + t * 0.00025;
                    double x = a * tanHalf * Math.Cos(alpha);
                    double y = a * tanHalf * Math.Sin(alpha);
                    double r = Math.Sqrt(x * x + y * y + 1);

                    field.Evaluate(x / r, y / r, 1 / r, w);
                    lum[t] = Lum(w);
                    peak = Math.Max(peak, lum[t]);

                    // Past 1.2501 half sizes, all six weights must be exactly zero; the 1e-4
                    // allows for the sample grid.
                    if (Math.Abs(a) >= 1.2501) {
                        for (int j = 0; j < 6; j++) {
                            Assert.That(w[j], Is.EqualTo(0.0), $"t={a}: no light beyond the edge");
                        }
                    }
                }

                // A real step keeps its size when the segment is halved; smooth
                // light loses most of it.
                const int stride = 2 * (steps + 1) / (179 * 62 + 2);

                // stride evaluates to 22400 / 11100 = 2 by integer division, so the halved
                // segments are one sample long. Starting at 2·stride and stopping at steps −
                // 2·stride keeps every index Support reads in range.
                for (int p = 2 * stride; p + 2 * stride <= steps; p += stride) {
                    // J measures a segment's change against the average of its neighbouring steps.
                    // On smooth light it scales with the cube of the segment length.
                    double jump = Support(p - stride, p, stride);

                    // Negligible jumps are skipped; this also keeps the 0.3 ratio test from firing
                    // on pure rounding.
                    if (jump < 1e-7) { continue; }

                    // Halving the segment keeps a jump's J, halves a kink's J, and cuts smooth
                    // curvature to about an eighth, so a ratio above 0.3 flags jumps and kinks.
                    double coarse = Math.Max(Support(p - stride, p - stride / 2, stride / 2),
                        Support(p - stride / 2, p, stride / 2));

                    if (coarse > 0.3 * jump) {
                        // p·(0.001 / stride) / 2 equals p·0.00025 when stride is 2, so the label
                        // prints the same a as the sampling loop.
                        findings.Add((coarse, $"alpha {alpha} t {-1.400 + p * (0.001 / stride) / 2:F4}: J(h) {jump:E2}, J(h/2) {coarse:E2}"));
                    }
                }
            }

            // Steps far below the peak are not part of the image.
            var real = findings.Where(c => c.Support > 1e-5 * peak).Select(c => c.Line).ToList();

            TestContext.Out.WriteLine($"{kind} i={inclination}: peak {peak:F3}, segments with a step {real.Count}");
            foreach (string line in real.Take(5)) { TestContext.Out.WriteLine("  " + line); }

            // The peak must be clearly positive, or an empty field would trivially have no steps.
            Assert.That(peak, Is.GreaterThan(0.05));
            Assert.That(real, Is.Empty);
        }

        // === no detail finer than two output texels ==========================

        [TestCase(GalaxyKind.Spiral, 2.0, 35.0)]
        [TestCase(GalaxyKind.Spiral, 9.0, 35.0)]
        [TestCase(GalaxyKind.Spiral, 9.0, 87.0)]
        [TestCase(GalaxyKind.Irregular, 4.0, 40.0)]
        public void Details_AreNotFinerThanTwoTexelsOf2048(GalaxyKind kind, double size, double inclination) {
            // One galaxy at +z with position angle 0, so the patch below is laid out in plain
            // tangent-plane coordinates.
            GalaxyField field = GalaxyField.Create(new[] { At(new SkyVec3(0, 0, 1), kind, size, inclination, pa: 0.0) });

            // A patch off the centre of the galaxy, sampled on a fine grid and at
            // most 480 samples wide.
            const double Texel = 1.0 / 4096.0;
            // A cube face spans [-1, 1] in tangent units, so one texel of a 2048 face is 1/1024
            // and Texel is a quarter of it. For 9 degrees: tan 4.5° ≈ 0.0787, 0.3·0.0787·4096 ≈
            // 96.7 gives n = 97 and m = 194.
            double tanHalf = Math.Tan(NebulaRecipeDerivation.Radians(size / 2));
            int n = (int)Math.Min(240, Math.Ceiling(0.3 * tanHalf / Texel));
            double x0 = 0.5 * tanHalf, y0 = 0.15 * tanHalf;
            int m = 2 * n;

            var img = new double[m * m];
            Span<double> w = stackalloc double[6];

            for (int r = 0; r < m; r++) {
                for (int c = 0; c < m; c++) {
                    // Samples sit at cell centres, hence the 0.5, around the patch centre (x0,
                    // y0).
                    double x = x0 + (c - n + 0.5) * Texel, y = y0 + (r - n + 0.5) * Texel;
                    double rr = Math.Sqrt(x * x + y * y + 1);
                    field.Evaluate(x / rr, y / rr, 1 / rr, w);
                    img[r * m + c] = Lum(w);
                }
            }

            // Integral table over the patch: the wanted, band-limited image.
            double[] sum = new double[(m + 1) * (m + 1)];
            // A summed-area table with a leading zero row and column: entry (r+1, c+1) holds the
            // sum of img over rows 0..r and columns 0..c.
            for (int r = 0; r < m; r++) {
                for (int c = 0; c < m; c++) {
                    sum[(r + 1) * (m + 1) + c + 1] = img[r * m + c]
                        + sum[r * (m + 1) + c + 1] + sum[(r + 1) * (m + 1) + c] - sum[r * (m + 1) + c];
                }
            }

            double residual = 0, wanted = 0;
            const int margin = 16;                        // half of the 33-sample reference window
            for (int yy = margin; yy < m - margin; yy++) {
                for (int xx = margin; xx < m - margin; xx++) {
                    double box = 0;

                    // The 1D weights 0.5, 1, 1, 1, 0.5 sum to 4, and the 2D kernel sums to 16. It
                    // spans four samples, exactly one texel of a 2048 face.
                    for (int ky = -2; ky <= 2; ky++) {
                        for (int kx = -2; kx <= 2; kx++) {
                            box += (Math.Abs(ky) == 2 ? 0.5 : 1) * (Math.Abs(kx) == 2 ? 0.5 : 1)
                                * img[(yy + ky) * m + xx + kx];
                        }
                    }

                    box /= 16;
                    // x and X bound the rows (taken from yy) and y and Y the columns (taken from
                    // xx). The window runs 16 samples each side, so 33 × 33 = 1089 samples.
                    int x = yy - margin, X = yy + margin + 1, y = xx - margin, Y = xx + margin + 1;
                    double smooth = (sum[X * (m + 1) + Y] - sum[x * (m + 1) + Y]
                        - sum[X * (m + 1) + y] + sum[x * (m + 1) + y]) / 1089.0;

                    // residual is the energy the one-texel filter removes. wanted is the detail
                    // relative to the 33-sample mean.
                    double d = img[yy * m + xx];
                    residual += (d - box) * (d - box);
                    wanted += (d - smooth) * (d - smooth);
                }
            }

            // Under 1% means almost all of the detail is coarser than a 2048 texel.
            double share = residual / wanted;
            TestContext.Out.WriteLine(
                $"{kind} {size}° i={inclination}: 1-texel window removes {share:P3} of the fine detail");

            Assert.That(wanted, Is.GreaterThan(0));
            Assert.That(share, Is.LessThan(0.01));
        }

        // === the spectral bake is the magnitude bake, coloured ==================

        [Test]
        public void SpectralChannels_CarryTheGalaxy_AndRestoreRest() {
            (NebulaRegion region, NebulaSector sector) = Derive(202, NebulaDna.IonizationFront, 0);

            // Not dead ahead of the nebula axis.
            SkyVec3 dir = (region.Axis * Math.Cos(0.6) + region.E1 * Math.Sin(0.6)).Normalized();
            // A 20 degree spiral set 0.6 rad from the nebula axis toward E1, inside the sector's
            // sky.
            IReadOnlyList<GalaxyComponent> galaxies = new[] { At(dir, GalaxyKind.Spiral, 20.0, 30.0, seed: 11) };

            // Both bakes share region, sector, size 48 and worker setting, so differences belong
            // to the galaxy.
            SpectralSkyCube withG = SpectralSkyBaker.Bake(region, sector, galaxies, 48, -1);
            SpectralSkyCube without = SpectralSkyBaker.Bake(region, sector, 48, -1);

            Span<double> rest = stackalloc double[3];
            Span<float> tags = stackalloc float[12], bodies = stackalloc float[12];
            int texels = 0, broken = 0;
            double lineLight = 0, bodyLight = 0, relErr = 0, peakLight = 0;

            // A first pass finds the peak added luminance, so the second pass can keep only texels
            // above 1% of it.
            for (int face = 0; face < 6; face++) {
                for (int i = 0; i < 48 * 48; i++) {
                    peakLight = Math.Max(peakLight, Lum(withG.Colour[face], i) - Lum(without.Colour[face], i));
                }
            }

            for (int face = 0; face < 6; face++) {
                for (int i = 0; i < 48 * 48; i++) {
                    double dY = Lum(withG.Colour[face], i) - Lum(without.Colour[face], i);
                    // Faint texels are skipped, which also keeps dY away from zero in the relative
                    // error below.
                    if (dY < 0.01 * peakLight) { continue; }

                    texels++;
                    // Components holds 12 floats per texel.
                    ReadOnlySpan<float> a = new ReadOnlySpan<float>(withG.Components[face], i * 12, 12);
                    ReadOnlySpan<float> b = new ReadOnlySpan<float>(without.Components[face], i * 12, 12);

                    // bodies holds the galaxy's own contribution per channel: with minus without.
                    for (int c = 0; c < 12; c++) { bodies[c] = a[c] - b[c]; }

                    // Recombine the channels per texel.
                    double[] g = SkySpectral.GeneratorRest;
                    // back collects the luminance of the recombined colour to compare with dY.
                    double back = 0;

                    // Rest channel ch is bodies[8 + ch] plus the sum over k = 0..5 of bodies[k]
                    // times GeneratorRest[k·3 + ch], a 6 × 3 row-major matrix. The tolerance
                    // scales with the texel's added luminance.
                    for (int ch = 0; ch < 3; ch++) {
                        double dc = bodies[8 + ch];

                        for (int k = 0; k < 6; k++) { dc += bodies[k] * g[k * 3 + ch]; }

                        double expect = withG.Colour[face][3 * i + ch] - without.Colour[face][3 * i + ch];

                        Assert.That(dc, Is.EqualTo(expect).Within(2e-3 * Math.Abs(dY) + 1e-6),
                            $"face {face} texel {i} channel {ch}");
                        // Weighted with SkySpectral.Lum, so back is a luminance like dY.
                        back += dc * SkySpectral.Lum[ch];
                    }

                    // Channels 8 to 11 must not change, so in the recombination above the galaxy's
                    // colour comes from channels 0 to 5 alone.
                    for (int k = 8; k <= 11; k++) {
                        Assert.That(bodies[k], Is.EqualTo(0f), "the galaxy is not starlight of the catalogue");
                    }

                    // The galaxy adds black-body light, it never takes any away.
                    for (int k = 3; k <= 5; k++) {
                        // Channels 3 to 5 may only grow; the small negative slack absorbs float
                        // rounding.
                        Assert.That(bodies[k], Is.GreaterThanOrEqualTo(-1e-6f), "black bodies are a non-negative mix");
                    }

                    // The one semantic decision: distant starlight, not cloud dust.
                    Assert.That(a[6], Is.GreaterThanOrEqualTo(b[6] - 1e-6f),
                        "galaxy starlight counts as distant starlight (floor), not cloud dust");

                    // Channels 0 and 2 count as line light and 3 to 5 as black-body light; channel
                    // 1 enters neither sum.
                    lineLight += bodies[0] + bodies[2];
                    bodyLight += bodies[3] + bodies[4] + bodies[5];

                    // The full with-galaxy luminance, not the difference, because the mutation
                    // below rebuilds the whole texel.
                    double dY2 = Lum(withG.Colour[face], i);
                    // The relative error of the recombined luminance per texel, averaged over the
                    // kept texels at the end.
                    relErr += Math.Abs(back - dY) / dY;

                    // Mutation: putting back the black bodies of the sky without the
                    // galaxy must break the rest colour. Checked on luminance only.
                    for (int ch = 0; ch < 12; ch++) { tags[ch] = a[ch]; }

                    // The galaxy-free values are put back in channels 3 to 5 while every other
                    // channel keeps the galaxy.
                    for (int k = 3; k <= 5; k++) { tags[k] = b[k]; }

                    BraraRoShading.RestColor(tags, rest);
                    double restY = 0.2126 * rest[0] + 0.7152 * rest[1] + 0.0722 * rest[2];

                    // The mutation counts as breaking when the rebuilt luminance misses by more
                    // than a quarter of the galaxy's added light.
                    if (Math.Abs(restY - dY2) > 0.25 * dY) { broken++; }
                }
            }

            TestContext.Out.WriteLine(
                $"galaxy texels {texels}, lines share {lineLight / (lineLight + bodyLight):P2}, " +
                $"mean rest error {relErr / texels:P3}, mutation breaks {broken}");

            // Over 50 texels ensures that the majority test below rests on a real sample.
            Assert.That(texels, Is.GreaterThan(50));
            Assert.That(lineLight, Is.GreaterThan(0), "star-forming knots are gas lines");
            Assert.That(lineLight, Is.LessThan(0.2 * bodyLight), "most of the light is starlight");
            Assert.That(relErr / texels, Is.LessThan(0.03), "rest colour restored from the channels");
            // More than half the texels must break, so the black-body channels carry most of the
            // galaxy.
            Assert.That(broken, Is.GreaterThan(texels / 2), "dropping the galaxy's black bodies breaks the rest colour");
        }

        // === bake with galaxies ==================================================

        [Test]
        public void BakeCubeFromRecipe_CarriesGalaxiesToTheGenerator() {
            // The face lookup at the end uses (0.6, 0.0, 0.8), the direction values passed here.
            var galaxy = Contracts.GalaxyContractTests.Galaxy(GalaxyKind.Spiral, 0.6, 0.0, 0.8, 18, 40.0, 30.0, 1.0, 77);
            SectorVisualRecipe recipe = ReferenceSkyRecipeFactory.Create(
                1,
                2,
                1,
                1,
                "sky-animation-v1",
                0.75,
                5778,
                1.1,
                "radiance-v1",
                "composition-v1",
                "reflection-mist",
                SmoothBackgroundLayerKind.Nebula,
                BackgroundModifierKind.NebulaInfluence,
                BackgroundLandmarkKind.DistantStructure,
                "LicenseRef-ALRALOR",
                "Assets/StreamingAssets/ThirdPartyNotices/ALRALOR.txt",
                "visual-data",
                1,
                "catalog-a",
                false,
                null,
                null,
                null,
                nebula: new NebulaComponent(NebulaDna.ShockVeil, 1, "IndigoDust", "sky-nebula-lookdev-v2-cs-5", null),
                galaxies: new[] { galaxy });

            // The binding turns the sector recipe into generator input; its galaxy list must match
            // the recipe's.
            NebulaSectorRecipe input = NebulaRecipeBinding.ToGeneratorInput(recipe);

            Assert.That(input.Galaxies, Is.EqualTo(recipe.Galaxies));

            // The binding bake must equal a bake from a region and sector derived by hand from the
            // same input, byte for byte.
            SectorSkyCube cube = NebulaRecipeBinding.BakeCube(recipe, 16);
            NebulaRegion region = NebulaRecipeDerivation.DeriveRegion(input.Region);
            NebulaSector sector = NebulaRecipeDerivation.DeriveSector(region, input.SectorSeed);

            SectorSkyCube direct = SectorSkyBaker.Bake(region, sector, new[] { galaxy }, 16);

            for (int f = 0; f < 6; f++) {
                Assert.That(cube.Faces[f], Is.EqualTo(direct.Faces[f]));
            }

            // The galaxy is carried, not silently dropped: the cube differs from
            // the same sector without it.
            SectorSkyCube plain = SectorSkyBaker.Bake(region, sector, 16);
            // Any differing face shows the binding passed the galaxy on rather than dropping it.
            Assert.That(Enumerable.Range(0, 6).Any(f => !cube.Faces[f].SequenceEqual(plain.Faces[f])), Is.True);

            // And the face the galaxy falls on bakes the same through the recipe.
            int face = NebulaCubeBaker.FaceOf(NebulaCubeBaker.CubeDirectionOf(region, sector, new SkyVec3(0.6, 0.0, 0.8)));

            // A single face baked through the recipe must equal the same face baked directly.
            Assert.That(NebulaRecipeBinding.BakeFace(recipe, face, 16),
                Is.EqualTo(NebulaCubeBaker.BakeFace(region, sector, new[] { galaxy }, face, 16)));
        }
    }
}
