/*
 * Checks FieldPathSampler.Query, which writes into a caller buffer the stretches [StartU, EndU] of
 * a segment from a to b that lie inside a field's support, and returns how many it wrote. Each
 * test builds a dataset with the FieldModelTests helpers or EnvironmentDataset.Create, queries one
 * segment at a given time, and compares the count and u values with hand-worked geometry. The
 * cases cover clipping at the segment ends, annulus holes, tangency, zero-length segments, a field
 * that moves over time, and very large or very small scales.
 */
using NUnit.Framework;
using ALRALOR.Shared.Fields;
using ALRALOR.Shared.Math;

namespace ALRALOR.Shared.Tests.Fields
{
    public class FieldPathTests
    {
        /// <summary>
        /// The expected values match a radius-100 disk at the origin, with u = (x - a) / (b - a).
        /// For -200 to 200, the crossing at x = -100 gives 100/400 = 0.25. The reversed segment
        /// gets the same numbers because the disk is symmetric. From 0 to 200 the start is inside,
        /// so StartU is clipped to 0.
        /// </summary>
        [TestCase(-200, 200, 0.25, 0.75)]
        [TestCase(200, -200, 0.25, 0.75)]
        [TestCase(0, 200, 0, 0.5)]
        [TestCase(0, 50, 0, 1)]
        [TestCase(-100, 100, 0, 1)]
        public void CircleCrossingsAndClippedEndpoints(double a, double b, double start, double end)
        {
            var buffer = new FieldPathInterval[2];
            // The buffer has room for two intervals, but a disk crossed by a line gives at most
            // one.
            Assert.That(FieldPathSampler.Query(FieldModelTests.Dataset(FieldModelTests.Circle("field", "thermal", 100, .9)), new((float)a, 0), new((float)b, 0), 0, buffer), Is.EqualTo(1));
            Assert.That(buffer[0].StartU, Is.EqualTo(start).Within(1e-9));
            Assert.That(buffer[0].EndU, Is.EqualTo(end).Within(1e-9));
            Assert.That(buffer[0].FieldId, Is.EqualTo("field"));
        }

        [TestCase(false), TestCase(true)]
        public void AnnulusSubtractsInnerDiskInSegmentOrder(bool reverse)
        {
            var shell = FieldModelTests.Circle("field", "thermal", 100, .9);
            shell.Shape = new AnnulusShape(100, 200);
            shell.EdgeStartQ0 = null;
            shell.EdgeWidthM = 10;
            var buffer = new FieldPathInterval[2];
            var a = new Vector2(-300, 0);
            var b = new Vector2(300, 0);
            // Either way, the 600 m segment meets the outer edge at x = ±200 (u = 1/6 and 5/6) and
            // the hole at x = ±100 (u = 1/3 and 2/3). The two ring pieces must come back in
            // ascending u whichever end the segment starts from.
            Assert.That(FieldPathSampler.Query(FieldModelTests.Dataset(shell), reverse ? b : a, reverse ? a : b, 0, buffer), Is.EqualTo(2));
            Assert.That(buffer[0].StartU, Is.EqualTo(1 / 6d).Within(1e-9));
            Assert.That(buffer[0].EndU, Is.EqualTo(1 / 3d).Within(1e-9));
            Assert.That(buffer[1].StartU, Is.EqualTo(2 / 3d).Within(1e-9));
            Assert.That(buffer[1].EndU, Is.EqualTo(5 / 6d).Within(1e-9));
        }

        [Test]
        public void TangentOuterDiskIsEmptyAndInnerTangencyDoesNotSplitSupport()
        {
            var shell = FieldModelTests.Circle("field", "thermal", 100, .9);
            shell.Shape = new AnnulusShape(100, 200);
            shell.EdgeStartQ0 = null;
            shell.EdgeWidthM = 10;
            var data = FieldModelTests.Dataset(shell);
            var buffer = new FieldPathInterval[2];
            // The line y = 200 only touches the outer circle, and touching alone gives no
            // interval.
            Assert.That(FieldPathSampler.Query(data, new(-300, 200), new(300, 200), 0, buffer), Is.Zero);
            Assert.That(FieldPathSampler.Query(data, new(-300, 100), new(300, 100), 0, buffer), Is.EqualTo(1));
            // Along y = 100 the outer chord has half-length sqrt(200² - 100²) = sqrt(30000) ≈
            // 173.2, so u = (300 ∓ 173.2) / 600. Grazing the hole at this height must not cut the
            // chord in two.
            Assert.That(buffer[0].StartU, Is.EqualTo((300 - System.Math.Sqrt(30000)) / 600).Within(1e-9));
            Assert.That(buffer[0].EndU, Is.EqualTo((300 + System.Math.Sqrt(30000)) / 600).Within(1e-9));
            // A line tangent to a plain disk also yields nothing.
            Assert.That(FieldPathSampler.Query(FieldModelTests.Dataset(FieldModelTests.Circle("field", "thermal", 100, .9)), new(-200, 100), new(200, 100), 0, buffer), Is.Zero);
        }

        /// <summary>
        /// When a equals b, points at 0 and 95 lie inside and return the full range [0, 1]. A point
        /// exactly on the radius (100) counts as outside, as does 101.
        /// </summary>
        [TestCase(0, 1), TestCase(95, 1), TestCase(100, 0), TestCase(101, 0)]
        public void DegeneratePathReportsWholeParameterRangeOnlyInsideSupport(float x, int expected)
        {
            var buffer = new FieldPathInterval[2];
            var point = new Vector2(x, 0);
            Assert.That(FieldPathSampler.Query(FieldModelTests.Dataset(FieldModelTests.Circle("field", "thermal", 100, .9)), point, point, 0, buffer), Is.EqualTo(expected));
            if (expected > 0)
            {
                Assert.That(buffer[0].StartU, Is.Zero);
                Assert.That(buffer[0].EndU, Is.EqualTo(1));
            }
        }

        [Test]
        public void PathUsesFrozenPoseAndIgnoresPayloadAmplitude()
        {
            var field = FieldModelTests.Circle("field", "thermal", 100, .9);
            field.Drift = new HarmonicTranslation(100, 120, 0, 0, 60, 0);
            var data = EnvironmentDataset.Create(300, 0, 0, new[] { FieldModelTests.Thermal("thermal", 0) }, new[] { field });
            var buffer = new FieldPathInterval[2];
            // The query at time 30 only matches a support that has been moved along +x from the
            // origin. The thermal definition built with 0 still yields an interval, so the path
            // result does not depend on it.
            Assert.That(FieldPathSampler.Query(data, new(-200, 0), new(200, 0), 30, buffer), Is.EqualTo(1));
            Assert.That(buffer[0].StartU, Is.EqualTo(.5).Within(1e-9));
            Assert.That(buffer[0].EndU, Is.EqualTo(1).Within(1e-9));
            // At time 0 the same field gives nothing far out at x = 1100 to 1200.
            Assert.That(FieldPathSampler.Query(data, new(1100, 0), new(1200, 0), 0, buffer), Is.Zero);
            // With no fields and a zero-length buffer, the result is 0 and nothing is written.
            Assert.That(FieldPathSampler.Query(EnvironmentDataset.Create(300, 0, 0, System.Array.Empty<FieldDefinition>(), System.Array.Empty<FieldInstance>()), Vector2.Zero, Vector2.One, 0, System.Array.Empty<FieldPathInterval>()), Is.Zero);
        }

        [Test]
        public void LargeFinitePathHasFinitePositiveOrderedIntervals()
        {
            // The segment ends are floats, so ±2e20 is only approximately representable. That is
            // why the tolerance below is looser than 1e-9.
            var data = EnvironmentDataset.Create(300, 0, 0, new[] { FieldModelTests.Thermal("thermal", 40) }, new[] { FieldModelTests.Circle("field", "thermal", 1e20, .9) });
            var buffer = new FieldPathInterval[2];
            Assert.That(FieldPathSampler.Query(data, new(-2e20f, 0), new(2e20f, 0), 0, buffer), Is.EqualTo(1));
            Assert.That(buffer[0].StartU, Is.EqualTo(.25).Within(1e-7));
            Assert.That(buffer[0].EndU, Is.EqualTo(.75).Within(1e-7));
        }

        [Test]
        public void SmallRadiusCircleRetainsRepresentableClippedSupport()
        {
            // A radius of 1e-200 fits in a double but not in a float, so this checks that the
            // support survives in double arithmetic.
            var data = EnvironmentDataset.Create(300, 0, 0, new[] { FieldModelTests.Thermal("thermal", 0) }, new[] { FieldModelTests.Circle("field", "thermal", 1e-200, 0) });
            Assert.That(FieldGeometrySampler.Sample(data, 0, new EnvironmentQuery(Vector2.Zero, 0)).Weight01, Is.EqualTo(1));
            var buffer = new FieldPathInterval[2];
            Assert.That(FieldPathSampler.Query(data, Vector2.Zero, new(1, 0), 0, buffer), Is.EqualTo(1));
            Assert.That(buffer[0].StartU, Is.Zero);
            // An absolute tolerance would accept any tiny value, so EndU is compared as a ratio to
            // the radius.
            Assert.That(buffer[0].EndU / 1e-200, Is.EqualTo(1).Within(1e-12));
            // This guards against the interval collapsing to zero width at this scale.
            Assert.That(buffer[0].EndU, Is.GreaterThan(buffer[0].StartU));
        }

        [TestCase(1e-100), TestCase(2e-200)]
        public void SmallRadiusAnnulusRetainsInnerHoleAndOuterSupport(double outer)
        {
            var field = FieldModelTests.Circle("field", "thermal", 100, .9);
            // The segment starts at the centre, inside the hole. Support should therefore run from
            // the inner radius to the outer radius, both at extreme small magnitudes.
            field.Shape = new AnnulusShape(1e-200, outer);
            field.EdgeStartQ0 = null;
            field.EdgeWidthM = 1e-201;
            var data = EnvironmentDataset.Create(300, 0, 0, new[] { FieldModelTests.Thermal("thermal", 0) }, new[] { field });
            var buffer = new FieldPathInterval[2];
            Assert.That(FieldPathSampler.Query(data, Vector2.Zero, new(1, 0), 0, buffer), Is.EqualTo(1));
            Assert.That(buffer[0].StartU / 1e-200, Is.EqualTo(1).Within(1e-12));
            Assert.That(buffer[0].EndU / outer, Is.EqualTo(1).Within(1e-12));
            Assert.That(buffer[0].EndU, Is.GreaterThan(buffer[0].StartU));
        }
    }
}
