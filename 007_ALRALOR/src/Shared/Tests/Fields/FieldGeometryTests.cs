/*
 * Checks the radial weight profile of circle and annulus fields, their behaviour at extreme
 * scales, and the geometry and drift rules that EnvironmentDataset.Create refuses. Each test
 * builds a dataset through the FieldModelTests builders. It then samples instance 0 at one point
 * and time with FieldGeometrySampler, and in some cases with EnvironmentSource or FieldPathSampler
 * as well. Weights are compared with hand-traced values, while invalid inputs must throw
 * FieldValidationException when the dataset is created.
 */
using NUnit.Framework;
using ALRALOR.Shared.Fields;
using ALRALOR.Shared.Math;

namespace ALRALOR.Shared.Tests.Fields;

public class FieldGeometryTests
{
    /// <summary>
    /// With radius 100 and an edge start fraction of 0.9, the weight holds at 1 out to 90 m and
    /// reaches 0 at 100 m. At 95 m, the middle of that 10 m band, the expected weight is 0.5.
    /// </summary>
    [TestCase(0.0, 1.0), TestCase(90.0, 1.0), TestCase(95.0, 0.5), TestCase(100.0, 0.0), TestCase(101.0, 0.0)]
    public void CircleInnerSmoothstepMatchesPhysicalSupport(double r, double weight)
    {
        var point = FieldGeometrySampler.Sample(
            FieldModelTests.Dataset(FieldModelTests.Circle("field", "thermal", 100, .9)),
            0,
            new EnvironmentQuery(new Vector2((float)r, 0f), 0));

        Assert.That(point.Weight01, Is.EqualTo(weight).Within(1e-9));
        Assert.That(point.Geometry.OuterRadiusM, Is.EqualTo(100));
    }

    [TestCase(99.0, 0.0), TestCase(100.0, 0.0), TestCase(105.0, 0.5), TestCase(110.0, 1.0), TestCase(150.0, 1.0), TestCase(190.0, 1.0), TestCase(195.0, 0.5), TestCase(200.0, 0.0), TestCase(201.0, 0.0)]
    public void AnnulusHasTwoSmoothEdges(double r, double weight)
    {
        FieldInstance instance = FieldModelTests.Circle("field", "thermal", 100, .9);
        instance.Shape = new AnnulusShape(100, 200);
        // Clearing EdgeStartQ0 and setting EdgeWidthM gives each ring boundary an absolute 10 m
        // fade. The weight rises from 100 to 110 m and falls from 190 to 200 m, so 105 and 195 are
        // the halfway points.
        instance.EdgeStartQ0 = null;
        instance.EdgeWidthM = 10;
        FieldContribution point = FieldGeometrySampler.Sample(
            FieldModelTests.Dataset(instance),
            0,
            new EnvironmentQuery(new Vector2((float)r, 0f), 0));

        Assert.That(point.Weight01, Is.EqualTo(weight).Within(1e-9));
        Assert.That(point.Geometry.InnerRadiusM, Is.EqualTo(100));
    }

    [Test]
    public void MaximalWidthsRemainValidAndSmoothEndpointsHaveZeroSlope()
    {
        // An edge start fraction of 0 spreads the fade over the whole radius, yet the exact centre
        // must still weigh 1.
        Assert.That(FieldGeometrySampler.Sample(
            EnvironmentDataset.Create(300, 0, 0,
                [FieldModelTests.Thermal("thermal", 40)],
                [FieldModelTests.Circle("field", "thermal", 100, 0)]),
            0,
            new EnvironmentQuery(Vector2.Zero, 0)).Weight01, Is.EqualTo(1));

        // A 50 m edge on a 100 m thick ring makes both fades meet at 150 m, where the weight must
        // still reach 1.
        FieldInstance annulus = FieldModelTests.Circle("field", "thermal", 100, .9);
        annulus.Shape = new AnnulusShape(100, 200);
        annulus.EdgeStartQ0 = null;
        annulus.EdgeWidthM = 50;
        Assert.That(FieldGeometrySampler.Sample(
            EnvironmentDataset.Create(300, 0, 0,
                [FieldModelTests.Thermal("thermal", 40)],
                [annulus]),
            0,
            new EnvironmentQuery(new Vector2(150, 0), 0)).Weight01, Is.EqualTo(1));

        EnvironmentDataset data = FieldModelTests.Dataset(FieldModelTests.Circle("field", "thermal", 100, .9));
        // Each ratio is a finite-difference slope over a 0.001 m step just inside one end of the
        // 90–100 m band. A linear ramp across 10 m would give 0.0001 / 0.001 = 0.1, far above the
        // 1e-4 limit, so the curve must flatten at both ends.
        double inner = FieldGeometrySampler.Sample(data, 0, new EnvironmentQuery(new Vector2(99.999f, 0), 0)).Weight01;
        double outer = FieldGeometrySampler.Sample(data, 0, new EnvironmentQuery(new Vector2(90.001f, 0), 0)).Weight01;
        Assert.That(inner / .001, Is.LessThan(.0001));
        Assert.That((1 - outer) / .001, Is.LessThan(.0001));
    }

    [Test]
    public void LargeFiniteCoordinatesAvoidFloatSquaredDistanceOverflow()
    {
        FieldInstance instance = FieldModelTests.Circle("field", "thermal", 1e20, .9);
        instance.BaseCenter = new Vector2(1e20f, 1e20f);
        EnvironmentDataset data = EnvironmentDataset.Create(300, 0, 0, [FieldModelTests.Thermal("thermal", 40)], [instance]);

        // A query at the centre is at distance zero and must weigh 1 even with a 1e20 radius.
        Assert.That(
            FieldGeometrySampler.Sample(data, 0, new EnvironmentQuery(instance.BaseCenter, 0)).Weight01,
            Is.EqualTo(1));
        // Each component of the offset from (1e20,1e20) to (-1e20,-1e20) is 2e20, and its square,
        // 4e40, exceeds float's range of about 3.4e38. The true distance of about 2.83e20 lies
        // beyond the 1e20 radius, so the weight must be 0.
        Assert.That(
            FieldGeometrySampler.Sample(
                data,
                0,
                new EnvironmentQuery(new Vector2(-1e20f, -1e20f), 0)).Weight01,
            Is.Zero);
    }

    [TestCase("zero-radius"), TestCase("reversed-ring"), TestCase("zero-inner"), TestCase("wide")]
    [TestCase("zero-width"), TestCase("nan-width"), TestCase("infinite-radius")]
    [TestCase("unknown-shape"), TestCase("null-shape")]
    [TestCase("unknown-drift"), TestCase("null-drift")]
    [TestCase("foreign-direction"), TestCase("extents"), TestCase("infinite-center")]
    [TestCase("negative-amplitude"), TestCase("zero-period"), TestCase("invalid-phase")]
    [TestCase("infinite-drift")]
    public void InvalidGeometryOrDriftIsRejected(string mutation)
    {
        // Each case changes one property of an otherwise valid instance, so the expected throw is
        // tied to that single rule.
        FieldInstance instance = FieldModelTests.Circle("field", "thermal", 100, .9);
        FieldDefinition definition = FieldModelTests.Thermal("thermal", 40);
        switch (mutation)
        {
            case "zero-radius": instance.Shape = new CircleShape(0); break;
            case "reversed-ring": instance.Shape = new AnnulusShape(200, 100); break;
            case "zero-inner": instance.Shape = new AnnulusShape(0, 100); break;
            // Edge start fractions of -0.01, 1 and NaN must all be refused; a fraction of 1 would
            // leave a fade band of zero width.
            case "wide": instance.EdgeStartQ0 = -.01; break;
            case "zero-width": instance.EdgeStartQ0 = 1; break;
            case "nan-width": instance.EdgeStartQ0 = double.NaN; break;
            case "infinite-radius": instance.Shape = new CircleShape(double.PositiveInfinity); break;
            case "unknown-shape": instance.Shape = new ForeignShape(); break;
            case "null-shape": instance.Shape = null; break;
            case "unknown-drift": instance.Drift = new ForeignDrift(); break;
            case "null-drift": instance.Drift = null; break;
            // The instance belongs to a thermal definition, and giving it a winding sign must be
            // refused.
            case "foreign-direction": instance.WindingSign = 1; break;
            // Centre and radius are each representable as floats, but the field's reach,
            // float.MaxValue plus float.MaxValue, is not.
            case "extents": instance.BaseCenter = new Vector2(float.MaxValue, 0); instance.Shape = new CircleShape(float.MaxValue); break;
            case "infinite-center": instance.BaseCenter = new Vector2(float.PositiveInfinity, 0); break;
            // Per the case names, these four HarmonicTranslation cases are a negative amplitude, a
            // zero period, a phase equal to Tau and an infinite fourth argument.
            case "negative-amplitude": instance.Drift = new HarmonicTranslation(-1, 1, 0, 0, 1, 0); break;
            case "zero-period": instance.Drift = new HarmonicTranslation(0, 0, 0, 0, 1, 0); break;
            case "invalid-phase": instance.Drift = new HarmonicTranslation(0, 1, System.Math.Tau, 0, 1, 0); break;
            case "infinite-drift": instance.Drift = new HarmonicTranslation(0, 1, 0, double.PositiveInfinity, 1, 0); break;
        }
        // The refusal comes from EnvironmentDataset.Create itself, before any sampling.
        Assert.Throws<FieldValidationException>(() => EnvironmentDataset.Create(300, 0, 0, [definition], [instance]));
    }

    [Test]
    public void MetricWidthMustFitItsInstance()
    {
        // Two 10 m edges need 20 m, but this ring is only 10 m thick. The valid circle listed
        // beside it shows that one bad instance fails the whole dataset.
        FieldInstance ring = FieldModelTests.Circle("ring", "thermal", 100, .9);
        ring.Shape = new AnnulusShape(100, 110);
        ring.EdgeStartQ0 = null;
        ring.EdgeWidthM = 10;
        Assert.Throws<FieldValidationException>(() => EnvironmentDataset.Create(300, 0, 0,
            [FieldModelTests.Thermal("thermal", 40)],
            [FieldModelTests.Circle("field", "thermal", 100, .9), ring]));
    }

    [TestCase(false, 0.5, 320.0), TestCase(true, 1.0, 340.0)]
    public void SmallHarmonicOffsetKeepsRepresentablePointWeight(bool annulus, double weight, double temperature)
    {
        FieldInstance instance = FieldModelTests.Circle("field", "thermal", 100, .9);
        // Squaring values near 1e-200 underflows double to 0 (1e-400 → 0). The expected weights
        // hold only if the sampler keeps such tiny distances apart from zero.
        instance.Shape = annulus ? new AnnulusShape(1e-200, 3e-200) : new CircleShape(2e-200);
        instance.EdgeStartQ0 = annulus ? null : 0;
        instance.EdgeWidthM = annulus ? 1e-200 : null;
        // With period 4 and query time 1, the expected values imply an offset equal to the
        // amplitude. The circle centre lands 1e-200 away, half its 2e-200 radius, giving weight
        // 0.5 and temperature 300 + 0.5·40 = 320. The ring centre lands 2e-200 away, where both
        // 1e-200 edges end, giving weight 1 and 300 + 40 = 340.
        instance.Drift = new HarmonicTranslation(annulus ? 2e-200 : 1e-200, 4, 0, 0, 1, 0);
        EnvironmentDataset data = EnvironmentDataset.Create(300, 0, 0, [FieldModelTests.Thermal("thermal", 40)], [instance]);
        EnvironmentQuery query = new(Vector2.Zero, 1);
        // Buffer provided by the caller, sized for this dataset's single field.
        FieldContribution[] contributions = new FieldContribution[1];

        Assert.That(
            FieldGeometrySampler.Sample(data, 0, query).Weight01,
            Is.EqualTo(weight).Within(1e-9));
        EnvironmentSample sample = new EnvironmentSource(data).Query(query, contributions);
        Assert.That(sample.ContributionCount, Is.EqualTo(1));
        Assert.That(sample.TemperatureK, Is.EqualTo(temperature).Within(1e-9));
    }

    [TestCase(1.0), TestCase(2.0)]
    public void SmallHarmonicCircleBoundaryAndOutsideRemainInactive(double amplitudeInRadii)
    {
        FieldInstance instance = FieldModelTests.Circle("field", "thermal", 1e-200, 0);
        // Under the same offset, the centre lands one radius (on the boundary) or two radii from
        // the origin, and both positions must weigh 0.
        instance.Drift = new HarmonicTranslation(amplitudeInRadii * 1e-200, 4, 0, 0, 1, 0);
        EnvironmentDataset data = EnvironmentDataset.Create(
            300,
            0,
            0,
            [FieldModelTests.Thermal("thermal", 40)],
            [instance]);
        EnvironmentQuery query = new(Vector2.Zero, 1);
        EnvironmentSample sample = new EnvironmentSource(data).Query(query, new FieldContribution[1]);
        // A zero-length path at time 1 must yield no intervals from its two-slot buffer, in
        // agreement with the point sampler.
        int intervals = FieldPathSampler.Query(data, Vector2.Zero, Vector2.Zero, 1, new FieldPathInterval[2]);

        Assert.Multiple(() =>
        {
            Assert.That(
                FieldGeometrySampler.Sample(data, 0, query).Weight01,
                Is.Zero);
            // An inactive field must leave the base temperature at 300 and add no contribution.
            Assert.That(sample.TemperatureK, Is.EqualTo(300));
            Assert.That(sample.ContributionCount, Is.Zero);
            Assert.That(intervals, Is.Zero);
        });
    }

    /// <summary>
    /// Subclasses the validator does not recognise, used by the unknown-shape and unknown-drift
    /// cases.
    /// </summary>
    sealed class ForeignShape : FieldShape;
    sealed class ForeignDrift : FieldDrift;
}
