/*
 * Checks CelestialDiskRelativity.Transform, which maps a disk given in the rest frame (center, up,
 * angular radius, temperature) to an ApparentCelestialDisk for an observer whose velocity is held
 * in RelativisticViewContext. Each test builds a context with the Context helper, which sets the
 * velocity to beta × CPrime along a normalized axis. It builds the disk through the Transform
 * helper, which derives a rest up vector from the center with RestUp. Results are compared against
 * RelativisticViewTransform for the center and Doppler, against 1/D radius scaling, against a rest
 * circle sampled point by point, and against StarTemperatureDoppler color models. The small vector
 * helpers at the end work on plain double[3] arrays.
 */
using System;
using System.Collections.Generic;
using NUnit.Framework;
using ALRALOR.Shared.Math;
using ALRALOR.Shared.Sky.V5.Adapters;
using ALRALOR.Shared.Sky.V5.Contracts;
using ALRALOR.Shared.Sky.V5.Generation;
using ALRALOR.Shared.Sky.V5.Relativity;

namespace ALRALOR.Shared.Tests.Sky.V5.Relativity
{
    /// <summary>
    /// Релятивистское преобразование небесного диска: центр, угловой радиус, видимый базис
    /// и цветовой множитель.
    /// </summary>
    [TestFixture]
    public sealed class CelestialDiskRelativityTests
    {
        /// <summary>
        /// Passed to the context as its speed constant; Context sets the speed to beta × CPrime, so
        /// beta is a fraction of it (β=0.6 gives 600).
        /// </summary>
        private const double CPrime = 1000.0;
        /// <summary>
        /// Rest angular radius in radians for every disk built here; at β=0.6 straight ahead it
        /// becomes 0.012 / 2 = 0.006.
        /// </summary>
        private const double Radius = 0.012;

        // Пять центров рядом с осью движения и вдали от неё, включая почти полюс оси.
        private static readonly double[][] Centers = new[]
        {
            new[] { 1.0, 0.0, 0.0 },
            new[] { 0.6, 0.3, 0.74 },
            new[] { 0.1, 0.05, 0.99 },
            new[] { 0.2, -0.1, -0.97 },
            new[] { -0.45, 0.8, 0.1 },
        };

        /// <summary>
        /// Expected D values match sqrt((1+β)/(1−β)): β=0.3 gives 1.3628 ahead and its reciprocal
        /// 0.7338 behind, both rounded to four places, hence the 5e-5 tolerance; β=0.6 gives
        /// exactly 2 and 0.5, so 1e-12 is enough.
        /// </summary>
        [TestCase(0.3, 1.3628, 0.7338, 5e-5)]
        [TestCase(0.6, 2.0, 0.5, 1e-12)]
        public void ControlDoppler_ForwardAndBackwardCenters_ScaleRadiusByInverseD(
            double beta,
            double forwardD,
            double backwardD,
            double tolerance)
        {
            // Motion along +z, so the centers (0,0,±1) lie exactly ahead of and behind the motion.
            RelativisticViewContext context = Context(beta, 0.0f, 0.0f, 1.0f);

            ApparentCelestialDisk forward = Transform(context, new[] { 0.0, 0.0, 1.0 });
            ApparentCelestialDisk backward = Transform(context, new[] { 0.0, 0.0, -1.0 });

            Assert.Multiple(() =>
            {
                Assert.That(forward.CenterDoppler.Value, Is.EqualTo(forwardD).Within(tolerance));
                Assert.That(backward.CenterDoppler.Value, Is.EqualTo(backwardD).Within(tolerance));
                // Угловой радиус масштабируется на 1/D:
                // впереди (D > 1) — меньше, позади (D < 1) — крупнее.
                Assert.That(
                    forward.AngularRadiusRad,
                    Is.EqualTo(Radius / forward.CenterDoppler.Value).Within(1e-15));
                Assert.That(
                    backward.AngularRadiusRad,
                    Is.EqualTo(Radius / backward.CenterDoppler.Value).Within(1e-15));
                // With Radius 0.012 and β=0.6 these are 0.006 and 0.024; the strict comparisons
                // check the direction of the scaling as well as its formula.
                Assert.That(forward.AngularRadiusRad, Is.LessThan(Radius), "впереди — меньше");
                Assert.That(backward.AngularRadiusRad, Is.GreaterThan(Radius), "позади — крупнее");
            });
        }

        /// <summary>
        /// Yields every pairing of the four speeds with the five Centers, 20 cases, each named
        /// after its speed and center index.
        /// </summary>
        public static IEnumerable<TestCaseData> MovingCases()
        {
            foreach (double beta in new[] { 0.3, 0.6, 0.9, 0.99 })
            {
                for (int i = 0; i < Centers.Length; i++)
                {
                    yield return new TestCaseData(beta, i)
                        .SetName($"beta_{beta}_center_{i}");
                }
            }
        }

        [TestCaseSource(nameof(MovingCases))]
        public void Center_IsRestToApparentOnce_AndDopplerOfRestCenter(double beta, int centerIndex)
        {
            // Oblique axis, normalized inside Context (length ≈ 0.9974), so the centers sit at
            // general angles to the motion.
            RelativisticViewContext context = Context(beta, 0.3f, -0.2f, 0.93f);

            double[] restCenter = Centers[centerIndex];
            var center = RestSpaceDirection.Create(restCenter[0], restCenter[1], restCenter[2]);
            ApparentCelestialDisk disk = Transform(context, restCenter);
            ApparentSpaceDirection once = RelativisticViewTransform.RestToApparent(context, center);

            Assert.Multiple(() =>
            {
                // Exact equality: the disk center must match a single RestToApparent of the rest
                // center bit for bit, so any second pass or renormalization inside Transform fails
                // here.
                Assert.That(disk.Center, Is.EqualTo(once), "центр — ровно один RestToApparent");
                Assert.That(
                    disk.CenterDoppler.Value,
                    Is.EqualTo(RelativisticViewTransform.DopplerFromRestDirection(context, center).Value));
                Assert.That(disk.IsRest, Is.False);
            });
        }

        [TestCaseSource(nameof(MovingCases))]
        public void SmallRestCircle_MapsToCircleOfScaledRadius_AlongApparentUp(double beta, int centerIndex)
        {
            RelativisticViewContext context = Context(beta, 0.3f, -0.2f, 0.93f);
            // Normalized locally because not every Centers entry has unit length; the center,
            // restUp and their cross product then form an orthonormal frame for sampling.
            double[] center = Normalize(Centers[centerIndex]);
            double[] restUp = RestUp(center);
            double[] restOther = Cross(center, restUp);

            ApparentCelestialDisk disk = Transform(context, Centers[centerIndex]);
            var apparentCenter = new[] { disk.Center.X, disk.Center.Y, disk.Center.Z };
            var apparentUp = new[] { disk.Up.X, disk.Up.Y, disk.Up.Z };

            // Tiny rest radius, so the expected apparent radius rho/D holds to first order; the
            // tolerance is a relative 0.1%.
            double rho = 1e-6;
            double tolerance = 1e-3;
            double expected = rho / disk.CenterDoppler.Value;

            for (int k = 0; k < 16; k++)
            {
                // Sixteen evenly spaced angles; k=0 lies exactly along restUp.
                double angle = 2.0 * System.Math.PI * k / 16.0;

                var sample = new double[3];
                for (int i = 0; i < 3; i++)
                {
                    // Point at angular distance rho from the center: cos(rho)·center plus sin(rho)
                    // times a unit tangent that turns from restUp toward restOther.
                    sample[i] = center[i] * System.Math.Cos(rho)
                        + (restUp[i] * System.Math.Cos(angle) + restOther[i] * System.Math.Sin(angle))
                            * System.Math.Sin(rho);
                }

                ApparentSpaceDirection other = RelativisticViewTransform.RestToApparent(
                    context,
                    RestSpaceDirection.Create(sample[0], sample[1], sample[2]));
                var apparentOther = new[] { other.X, other.Y, other.Z };

                // atan2 of |a×b| and a·b gives the angle between unit directions accurately even
                // at about 1e-6 rad, where acos of a dot product near 1 would lose most digits;
                // the ratio to rho/D must be 1.
                Assert.That(
                    System.Math.Atan2(Length(Cross(apparentOther, apparentCenter)), Dot(apparentOther, apparentCenter))
                        / expected,
                    Is.EqualTo(1.0).Within(tolerance),
                    $"точка {k}: круг не круглый");

                // Direction from the apparent center toward the image of the restUp sample must
                // lie within 1e-3 rad of disk.Up.
                if (k == 0)
                {
                    // Покоящийся «вверх» обязан отобразиться в видимый «вверх» — иначе базис
                    // повёрнут (и диск перевёрнут).
                    Assert.That(
                        Dot(Tangent(apparentOther, apparentCenter), apparentUp),
                        Is.GreaterThan(System.Math.Cos(1e-3)),
                        "верх покоя обязан уйти в видимый верх (базис — без поворота диска)");
                }
            }
        }

        [TestCaseSource(nameof(MovingCases))]
        public void ApparentBasis_IsOrthonormalTangent(double beta, int centerIndex)
        {
            RelativisticViewContext context = Context(beta, 0.3f, -0.2f, 0.93f);
            ApparentCelestialDisk disk = Transform(context, Centers[centerIndex]);
            var center = new[] { disk.Center.X, disk.Center.Y, disk.Center.Z };
            var up = new[] { disk.Up.X, disk.Up.Y, disk.Up.Z };

            Assert.Multiple(() =>
            {
                // Up must be a unit vector perpendicular to the apparent center, that is, tangent
                // to the sphere there, to 1e-12.
                Assert.That(Length(up), Is.EqualTo(1.0).Within(1e-12));
                Assert.That(Dot(up, center), Is.EqualTo(0.0).Within(1e-12));
            });
        }

        [Test]
        public void BetaZero_IsRestByteForByte()
        {
            // Zero velocity: Transform must report IsRest and return the inputs unchanged.
            RelativisticViewContext context = Context(0.0, 0.0f, 0.0f, 1.0f);

            foreach (double[] restCenter in Centers)
            {
                var center = RestSpaceDirection.Create(restCenter[0], restCenter[1], restCenter[2]);
                // Expected up is the same one the Transform helper builds, since both call RestUp
                // on the components of the created center.
                double[] restUp = RestUp(new[] { center.X, center.Y, center.Z });

                ApparentCelestialDisk disk = Transform(context, restCenter);

                Assert.Multiple(() =>
                {
                    // Покой — ровно литералы контракта.
                    Assert.That(disk.IsRest, Is.True);
                    Assert.That(disk.Center.X, Is.EqualTo(center.X));
                    Assert.That(disk.Center.Y, Is.EqualTo(center.Y));
                    Assert.That(disk.Center.Z, Is.EqualTo(center.Z));
                    // Radius, Doppler and the color multipliers are compared exactly, with no
                    // tolerance.
                    Assert.That(disk.AngularRadiusRad, Is.EqualTo(Radius));
                    Assert.That(disk.CenterDoppler.Value, Is.EqualTo(1.0));
                    Assert.That(disk.ColorMultiplierR, Is.EqualTo(1.0));
                    Assert.That(disk.ColorMultiplierG, Is.EqualTo(1.0));
                    Assert.That(disk.ColorMultiplierB, Is.EqualTo(1.0));
                    // Only the up components get a tolerance, 1e-15.
                    Assert.That(disk.Up.X, Is.EqualTo(restUp[0]).Within(1e-15));
                    Assert.That(disk.Up.Y, Is.EqualTo(restUp[1]).Within(1e-15));
                    Assert.That(disk.Up.Z, Is.EqualTo(restUp[2]).Within(1e-15));
                });
            }
        }

        /// <summary>
        /// Each pairing of temperature and speed is checked both ahead of and behind the motion.
        /// </summary>
        [TestCase(3000.0, 0.3)]
        [TestCase(5800.0, 0.6)]
        [TestCase(12000.0, 0.9)]
        [TestCase(30000.0, 0.99)]
        public void ColorMultiplier_IsG2aStarModel_ForForwardAndBackwardCenters(
            double temperature, double beta)
        {
            RelativisticViewContext context = Context(beta, 0.0f, 0.0f, 1.0f);
            // Rest blackbody color at the temperature; the expected color below is built from it
            // the same way as for a star of that temperature.
            StarPopulation.BlackbodyRgb(temperature, out double red, out double green, out double blue);

            foreach (double z in new[] { 1.0, -1.0 })
            {
                // Called directly with up (0,1,0), which is perpendicular to both ±z centers.
                ApparentCelestialDisk disk = CelestialDiskRelativity.Transform(
                    context,
                    RestSpaceDirection.Create(0.0, 0.0, z),
                    RestSpaceDirection.Create(0.0, 1.0, 0.0),
                    Radius,
                    temperature);

                // Ожидаемое — модель звезды: luma × ln T и доплеровский множитель центра.
                double luma = red * 0.2126 + green * 0.7152 + blue * 0.0722;
                // Expected channels come from the star model, with brightness set to luma × ln T
                // (Rec. 709 luma weights) and the disk's own center Doppler; the disk multiplier
                // times the rest channel must reproduce them.
                var expected = new double[3];
                StarTemperatureDoppler.Apply(
                    red,
                    green,
                    blue,
                    luma * System.Math.Log(temperature),
                    disk.CenterDoppler.Value,
                    expected);

                // Tolerance is 1e-9 relative to the expected value, but never below 1e-9 absolute,
                // so channels under 1 share one absolute bound.
                Assert.That(
                    disk.ColorMultiplierR * red,
                    Is.EqualTo(expected[0]).Within(1e-9 * System.Math.Max(1.0, expected[0])));
                Assert.That(
                    disk.ColorMultiplierG * green,
                    Is.EqualTo(expected[1]).Within(1e-9 * System.Math.Max(1.0, expected[1])));
                Assert.That(
                    disk.ColorMultiplierB * blue,
                    Is.EqualTo(expected[2]).Within(1e-9 * System.Math.Max(1.0, expected[2])));
            }
        }

        [TestCase(0.3)]
        [TestCase(0.9)]
        public void ColorMultiplier_ForwardBrighterAndBluer_BackwardDimmerAndRedder(double beta)
        {
            RelativisticViewContext context = Context(beta, 0.0f, 0.0f, 1.0f);
            ApparentCelestialDisk forward = Transform(context, new[] { 0.0, 0.0, 1.0 });
            ApparentCelestialDisk backward = Transform(context, new[] { 0.0, 0.0, -1.0 });

            Assert.Multiple(() =>
            {
                // D > 1: синее и ярче; D < 1: краснее и тусклее.
                Assert.That(Luminance(forward), Is.GreaterThan(1.0));
                // A blue-to-red multiplier ratio above 1 marks the shift toward blue ahead; below
                // 1 behind marks the shift toward red.
                Assert.That(forward.ColorMultiplierB / forward.ColorMultiplierR, Is.GreaterThan(1.0));
                Assert.That(Luminance(backward), Is.LessThan(1.0));
                Assert.That(backward.ColorMultiplierB / backward.ColorMultiplierR, Is.LessThan(1.0));
            });
        }

        [Test]
        public void Reflector_UsesItsOwnCenterDoppler_WithLightTemperatureOfItsStar()
        {
            RelativisticViewContext context = Context(0.6, 0.0f, 0.0f, 1.0f);

            // Отражатель позади, свет звезды 4200 К: множитель — по собственному Doppler отражателя.
            ApparentCelestialDisk planet = Transform(context, new[] { 0.1, 0.0, -0.99 }, temperature: 4200.0);

            var expected = new double[3];
            // Expected multipliers depend only on the light temperature and the reflector's own D,
            // which is below 1 because its center lies behind the motion; the comparison is exact.
            StarTemperatureDoppler.BlackbodyMultiplier(4200.0, planet.CenterDoppler.Value, expected);

            Assert.Multiple(() =>
            {
                Assert.That(planet.CenterDoppler.Value, Is.LessThan(1.0));
                Assert.That(planet.ColorMultiplierR, Is.EqualTo(expected[0]));
                Assert.That(planet.ColorMultiplierG, Is.EqualTo(expected[1]));
                Assert.That(planet.ColorMultiplierB, Is.EqualTo(expected[2]));
            });
        }

        /// <summary>
        /// Zero, negative and NaN temperatures must all produce the same result as 5500 K.
        /// </summary>
        [TestCase(0.0)]
        [TestCase(-10.0)]
        [TestCase(double.NaN)]
        public void ColorMultiplier_UnknownTemperature_UsesG2aDefaultTemperature(double temperature)
        {
            RelativisticViewContext context = Context(0.6, 0.0f, 0.0f, 1.0f);
            ApparentCelestialDisk disk = Transform(context, new[] { 0.0, 0.0, 1.0 }, temperature);
            ApparentCelestialDisk atDefault = Transform(context, new[] { 0.0, 0.0, 1.0 }, 5500.0);

            // Only the red and blue multipliers are compared.
            Assert.That(disk.ColorMultiplierR, Is.EqualTo(atDefault.ColorMultiplierR));
            Assert.That(disk.ColorMultiplierB, Is.EqualTo(atDefault.ColorMultiplierB));
        }

        [Test]
        public void InvalidInput_IsRejected()
        {
            RelativisticViewContext context = Context(0.6, 0.0f, 0.0f, 1.0f);
            var center = RestSpaceDirection.Create(0.0, 0.0, 1.0);
            var up = RestSpaceDirection.Create(0.0, 1.0, 0.0);

            Assert.Multiple(() =>
            {
                Assert.Throws<ArgumentNullException>(
                    () => CelestialDiskRelativity.Transform(null, center, up, Radius, 5800.0));
                // Up equal to the center is rejected with ArgumentException; NUnit's Assert.Throws
                // requires the exact type, so a derived exception type here would fail.
                Assert.Throws<ArgumentException>(
                    () => CelestialDiskRelativity.Transform(context, center, center, Radius, 5800.0));
                // Zero and NaN radii both count as out of range.
                Assert.Throws<ArgumentOutOfRangeException>(
                    () => CelestialDiskRelativity.Transform(context, center, up, 0.0, 5800.0));
                Assert.Throws<ArgumentOutOfRangeException>(
                    () => CelestialDiskRelativity.Transform(context, center, up, double.NaN, 5800.0));
            });
        }

        /// <summary>
        /// Builds a disk from a raw center, using an up vector derived by RestUp, the fixed Radius
        /// and a default temperature of 5800 K.
        /// </summary>
        private static ApparentCelestialDisk Transform(
            RelativisticViewContext context,
            double[] center,
            double temperature = 5800.0)
        {
            var restCenter = RestSpaceDirection.Create(center[0], center[1], center[2]);
            // Up is derived from the components that RestSpaceDirection.Create reports, so it
            // matches what the BetaZero test recomputes.
            double[] restUp = RestUp(new[] { restCenter.X, restCenter.Y, restCenter.Z });
            return CelestialDiskRelativity.Transform(
                context,
                restCenter,
                RestSpaceDirection.Create(restUp[0], restUp[1], restUp[2]),
                Radius,
                temperature);
        }

        /// <summary>
        /// Luma of the disk's multipliers applied to the 5800 K blackbody color, the same
        /// temperature the Transform helper uses by default; it is used to compare brightness ahead
        /// and behind.
        /// </summary>
        private static double Luminance(ApparentCelestialDisk disk)
        {
            StarPopulation.BlackbodyRgb(
                5800.0,
                out double red,
                out double green,
                out double blue);

            return disk.ColorMultiplierR * red * 0.2126
                + disk.ColorMultiplierG * green * 0.7152
                + disk.ColorMultiplierB * blue * 0.0722;
        }

        /// <summary>
        /// Rest up is the world y-axis projected onto the tangent plane at n, or the z-axis when n
        /// lies within about 2.6° of ±y, where projecting y leaves too little to normalize; for
        /// example, n=(1,0,0) gives (0,1,0).
        /// </summary>
        private static double[] RestUp(double[] n)
        {
            var seed = System.Math.Abs(n[1]) > 0.999
                ? new[] { 0.0, 0.0, 1.0 }
                : new[] { 0.0, 1.0, 0.0 };
            return Tangent(seed, n);
        }

        private static double[] Tangent(double[] w, double[] n)
        {
            // Gram–Schmidt step: removes the component of w along n, which is correct only for
            // unit n, then normalizes; w parallel to n would leave a zero vector and NaN
            // components.
            double cosine = Dot(w, n);
            return Normalize(new[]
            {
                w[0] - cosine * n[0],
                w[1] - cosine * n[1],
                w[2] - cosine * n[2],
            });
        }

        private static RelativisticViewContext Context(
            double beta,
            float axisX,
            float axisY,
            float axisZ)
        {
            // Axis length is computed from the float components, then the axis is scaled to
            // magnitude beta × CPrime and each component is rounded back to float for Vector3.
            double length = System.Math.Sqrt(axisX * axisX + axisY * axisY + axisZ * axisZ);
            double magnitude = beta * CPrime / length;
            // Every other argument is a fixed literal and the animation time is 0, so the tests
            // differ only in velocity.
            return RelativisticViewContext.Create(
                "sector",
                CPrime,
                new Vector3(
                    (float)(axisX * magnitude),
                    (float)(axisY * magnitude),
                    (float)(axisZ * magnitude)),
                "relativistic-transform-v1",
                "radiance-v1",
                SkyQualityProfile.StandaloneFull,
                new SkyAnimationTime(new AnimationVersion("sky-animation-v1"), 0.0),
                1L,
                "camera");
        }

        private static double Dot(double[] a, double[] b) => a[0] * b[0] + a[1] * b[1] + a[2] * b[2];

        /// <summary>
        /// Right-handed cross product; for the two orthogonal unit vectors in the circle test, the
        /// result is itself of unit length.
        /// </summary>
        private static double[] Cross(double[] a, double[] b) =>
            new[]
            {
                a[1] * b[2] - a[2] * b[1],
                a[2] * b[0] - a[0] * b[2],
                a[0] * b[1] - a[1] * b[0],
            };

        private static double Length(double[] a) => System.Math.Sqrt(Dot(a, a));

        private static double[] Normalize(double[] a)
        {
            // A zero vector gives zero length and NaN components.
            double length = Length(a);
            return new[] { a[0] / length, a[1] / length, a[2] / length };
        }
    }
}
