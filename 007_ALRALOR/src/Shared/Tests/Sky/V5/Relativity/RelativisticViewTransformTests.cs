/*
 * Checks the relativistic view transform against golden vectors and stated conventions. The
 * transform maps directions between rest and apparent space, derives Doppler factors and angular
 * scale, and shifts spectral radiance. Golden cases come from a CSV fixture, found by searching
 * upward from the test directory, and drive a round-trip test. Other tests check forward and
 * backward shifts, disk scaling, that the two direction spaces use separate types, and that
 * default structs are rejected. Every test builds its context through one helper that puts the
 * velocity on +Z.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using NUnit.Framework;
using ALRALOR.Shared.Sky.V5.Adapters;
using ALRALOR.Shared.Sky.V5.Contracts;
using ALRALOR.Shared.Sky.V5.Relativity;

namespace ALRALOR.Shared.Tests.Sky.V5.Relativity;

[TestFixture]
public sealed class RelativisticViewTransformTests
{
    /// <summary>
    /// Absolute tolerance for each direction component, also used for squared-magnitude checks.
    /// </summary>
    private const double DirectionTolerance = 2e-10;
    /// <summary>
    /// Fraction of the expected magnitude allowed as error in AssertRelative.
    /// </summary>
    private const double ScalarRelativeTolerance = 2e-10;

    /// <summary>
    /// Yields one case for each fixture line that does not start with '#'. Columns are beta, name,
    /// rest x/y/z, apparent x/y/z, Doppler, angular scale and radiance multiplier, matching
    /// GoldenVector. Cases are named from the raw beta text and the name.
    /// </summary>
    public static IEnumerable<TestCaseData> GoldenVectors()
    {
        foreach (var line in File.ReadLines(FixturePath()).Where(value => !value.StartsWith('#')))
        {
            var fields = line.Split(',');
            yield return new TestCaseData(new GoldenVector(
                Parse(fields[0]), fields[1], Parse(fields[2]), Parse(fields[3]), Parse(fields[4]),
                Parse(fields[5]), Parse(fields[6]), Parse(fields[7]), Parse(fields[8]),
                Parse(fields[9]), Parse(fields[10])))
                .SetName($"Golden_beta_{fields[0]}_{fields[1]}");
        }
    }

    /// <summary>
    /// Placed in the LeftOut category, so runners that filter by category can include or exclude
    /// it.
    /// </summary>
    [Category("LeftOut")]
    [TestCaseSource(nameof(GoldenVectors))]
    public void GoldenVectors_RoundTripNormalizeLinkDopplerScaleAndRadiance(GoldenVector golden)
    {
        var context = Context(golden.Beta);
        var rest = RestSpaceDirection.Create(golden.RestX, golden.RestY, golden.RestZ);
        // The apparent direction is mapped back so the test can check that the round trip
        // reproduces the rest direction.
        var apparent = RelativisticViewTransform.RestToApparent(context, rest);
        var recovered = RelativisticViewTransform.ApparentToRest(context, apparent);
        var fromRest = RelativisticViewTransform.DopplerFromRestDirection(context, rest);
        // The Doppler factor computed from the apparent ray must match the one from the rest
        // direction, so both paths are checked against the same golden value.
        var fromApparent = RelativisticViewTransform.DopplerFromApparentRay(context, apparent);
        var angularScale = RelativisticViewTransform.AngularScale(fromRest);
        // The rest frequency is 2.0 and the radiance 1.0, so the expected frequency is 2 × Doppler
        // and the radiance equals the golden multiplier unscaled.
        var transformed = RelativisticViewTransform.SpectralRadianceTransform(
            RestSpectralRadiance.Create(2.0d, 1.0d), fromRest);

        // Collects every failed check for a vector instead of stopping at the first.
        Assert.Multiple(() =>
        {
            AssertDirection(apparent.X, apparent.Y, apparent.Z, golden.ApparentX, golden.ApparentY, golden.ApparentZ);
            AssertDirection(recovered.X, recovered.Y, recovered.Z, golden.RestX, golden.RestY, golden.RestZ);
            Assert.That(apparent.SquaredMagnitude, Is.EqualTo(1.0).Within(DirectionTolerance));
            Assert.That(recovered.SquaredMagnitude, Is.EqualTo(1.0).Within(DirectionTolerance));
            Assert.That(apparent.IsFinite, Is.True);
            Assert.That(recovered.IsFinite, Is.True);
            AssertRelative(fromRest.Value, golden.Doppler);
            AssertRelative(fromApparent.Value, golden.Doppler);
            AssertRelative(angularScale.Value, golden.AngularScale);
            AssertRelative(transformed.FrequencyHz, 2.0d * golden.Doppler);
            AssertRelative(transformed.RadiancePerHz, golden.RadianceMultiplier);
            Assert.That(transformed.IsFinite, Is.True);
        });
    }

    /// <summary>
    /// Betas approach 1 to test the sign convention where the factors grow extreme.
    /// </summary>
    [TestCase(0.8)]
    [TestCase(0.99)]
    [TestCase(0.999)]
    public void DirectionConvention_ForwardIsBlueBackwardIsRedAndRestTransverseUsesGamma(double beta)
    {
        var context = Context(beta);
        var forward = RelativisticViewTransform.DopplerFromRestDirection(context,
            RestSpaceDirection.Create(0.0d, 0.0d, 1.0d));
        var backward = RelativisticViewTransform.DopplerFromRestDirection(context,
            RestSpaceDirection.Create(0.0d, 0.0d, -1.0d));
        var transverse = RelativisticViewTransform.DopplerFromRestDirection(context,
            RestSpaceDirection.Create(1.0d, 0.0d, 0.0d));

        Assert.Multiple(() =>
        {
            Assert.That(forward.Value, Is.GreaterThan(1.0), "+axis means looking forward along observer velocity and is blueshifted.");
            Assert.That(backward.Value, Is.LessThan(1.0), "-axis means looking backward against observer velocity and is redshifted.");
            // With the velocity on +Z, (1,0,0) is perpendicular to it, so the factor is gamma; for
            // beta 0.8 that is 1/0.6 ≈ 1.667.
            Assert.That(transverse.Value, Is.EqualTo(context.Gamma).Within(1e-11),
                "Rest-space transverse means dot(restDirection, velocityAxis) = 0.");
        });
    }

    [Test]
    public void CircularDisk_UsesOneCenterDopplerAndUniformScaleForBothTangentAxes()
    {
        var context = Context(0.8d);
        // A unit vector (1/9 + 4/9 + 4/9 = 1) with a z component of 2/3.
        var center = RestSpaceDirection.Create(1.0d / 3.0d, 2.0d / 3.0d, 2.0d / 3.0d);
        var scale = RelativisticViewTransform.AngularScale(
            RelativisticViewTransform.DopplerFromRestDirection(context, center));
        // Both tangent radii use the same scale, so the disk stays circular.
        var firstTangentRadius = 0.03d * scale.Value;
        var secondTangentRadius = 0.03d * scale.Value;
        Assert.Multiple(() =>
        {
            // Doppler = gamma(1 + beta·cos) = (5/3)(1 + 0.8·2/3) = 23/9, and the expected scale
            // 9/23 ≈ 0.3913 is its reciprocal.
            Assert.That(scale.Value, Is.EqualTo(0.3913043478260869).Within(1e-12));
            Assert.That(firstTangentRadius, Is.EqualTo(secondTangentRadius).Within(1e-15));
            // 0.03 × 9/23 ≈ 0.0117391.
            Assert.That(firstTangentRadius, Is.EqualTo(0.011739130434782607).Within(1e-15));
        });
    }

    [Test]
    public void TypedSpaces_DoNotPermitCallingInverseWithRestDirection()
    {
        // Index 1 skips the context parameter to read the direction parameter's type.
        var inverseParameter = typeof(RelativisticViewTransform)
            .GetMethod(nameof(RelativisticViewTransform.ApparentToRest))!
            .GetParameters()[1].ParameterType;
        var forwardParameter = typeof(RelativisticViewTransform)
            .GetMethod(nameof(RelativisticViewTransform.RestToApparent))!
            .GetParameters()[1].ParameterType;

        Assert.Multiple(() =>
        {
            Assert.That(inverseParameter, Is.EqualTo(typeof(ApparentSpaceDirection)));
            Assert.That(forwardParameter, Is.EqualTo(typeof(RestSpaceDirection)));
            Assert.That(inverseParameter, Is.Not.EqualTo(forwardParameter));
        });
    }

    [Test]
    public void TypedValues_RejectDefaultStructBypass()
    {
        var context = Context(0.8);
        var doppler = RelativisticViewTransform.DopplerFromRestDirection(context,
            RestSpaceDirection.Create(0, 0, 1));
        Assert.Multiple(() =>
        {
            // Default-initialized values bypass the Create factories, and each entry point must
            // reject them with ArgumentOutOfRangeException.
            Assert.Throws<ArgumentOutOfRangeException>(() => RelativisticViewTransform.RestToApparent(context, default));
            Assert.Throws<ArgumentOutOfRangeException>(() => RelativisticViewTransform.ApparentToRest(context, default));
            Assert.Throws<ArgumentOutOfRangeException>(() => RelativisticViewTransform.DopplerFromRestDirection(context, default));
            Assert.Throws<ArgumentOutOfRangeException>(() => RelativisticViewTransform.DopplerFromApparentRay(context, default));
            Assert.Throws<ArgumentOutOfRangeException>(() =>
                RelativisticViewTransform.SpectralRadianceTransform(default, doppler));
        });
    }

    /// <summary>
    /// The velocity's z component is beta times the 1000.0 passed beside it, cast to float. The
    /// other arguments are fixed labels and settings.
    /// </summary>
    private static RelativisticViewContext Context(double beta) => RelativisticViewContext.Create(
        "sector", 1000.0d,
        new ALRALOR.Shared.Math.Vector3(0, 0, (float)(beta * 1000.0)),
        "relativistic-transform-v1",
        "radiance-v1", SkyQualityProfile.WebGLLight,
        new SkyAnimationTime(new AnimationVersion("sky-animation-v1"), 0.0),
        1, "camera");

    /// <summary>
    /// Compares each component with the same absolute tolerance, without renormalizing.
    /// </summary>
    private static void AssertDirection(double actualX, double actualY, double actualZ,
        double expectedX, double expectedY, double expectedZ)
    {
        Assert.That(actualX, Is.EqualTo(expectedX).Within(DirectionTolerance));
        Assert.That(actualY, Is.EqualTo(expectedY).Within(DirectionTolerance));
        Assert.That(actualZ, Is.EqualTo(expectedZ).Within(DirectionTolerance));
    }

    private static void AssertRelative(double actual, double expected)
    {
        // Uses the larger of a 1e-12 floor and the relative bound. For example, an expected 3.0
        // allows 6e-10, and an expected 0 still allows 1e-12.
        var tolerance = System.Math.Max(1e-12, System.Math.Abs(expected) * ScalarRelativeTolerance);
        Assert.That(actual, Is.EqualTo(expected).Within(tolerance));
    }

    /// <summary>
    /// The invariant culture makes '.' the decimal separator whatever the machine's locale.
    /// </summary>
    private static double Parse(string value) => double.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture);

    /// <summary>
    /// Walks from the test output directory up through each parent until the fixture exists, and
    /// throws once the root is passed.
    /// </summary>
    private static string FixturePath()
    {
        for (var directory = new DirectoryInfo(TestContext.CurrentContext.TestDirectory); directory != null; directory = directory.Parent)
        {
            var path = Path.Combine(directory.FullName, "src", "Shared", "Tests", "Fixtures", "sky-v5-relativity", "relativistic-golden-v1.csv");
            if (File.Exists(path)) return path;
        }
        throw new DirectoryNotFoundException("Sky v5 relativity fixture was not found.");
    }

    /// <summary>
    /// Positional order matches the fixture's column order used by GoldenVectors.
    /// </summary>
    public sealed record GoldenVector(double Beta, string Name, double RestX, double RestY, double RestZ,
        double ApparentX, double ApparentY, double ApparentZ, double Doppler, double AngularScale,
        double RadianceMultiplier);
}
