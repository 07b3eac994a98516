/*
 * Checks the predicted destination context. Rows from a CSV fixture replay the gate mapping: the
 * source velocity is rotated into the destination frame and clamped below the destination's c'.
 * The mapped velocity is then passed to PredictedDestinationRelativisticContext.Create, and its
 * beta, gamma and axis are compared with stored values. A second test shows the destination
 * context follows only its own inputs, not a source RelativisticViewContext. A reflection test
 * pins the type's public static surface to one Create with fixed parameter names, while
 * GateVectors, Parse and FixturePath locate and decode the fixture rows.
 */
using System.Globalization;
using ALRALOR.Shared.Math;
using ALRALOR.Shared.Sky.V5.Adapters;
using ALRALOR.Shared.Sky.V5.Contracts;
using ALRALOR.Shared.Sky.V5.Relativity;

namespace ALRALOR.Shared.Tests.Sky.V5.Relativity;

[TestFixture]
public sealed class PredictedDestinationRelativisticContextTests
{
    /// <summary>
    /// Yields one case per line not starting with '#', and names each case after its first column.
    /// The columns map by position onto GateVector's twelve fields, so a line with fewer than
    /// twelve fields throws an index error.
    /// </summary>
    public static IEnumerable<TestCaseData> GateVectors()
    {
        foreach (var line in File.ReadLines(FixturePath()).Where(value => !value.StartsWith('#')))
        {
            var c = line.Split(',');
            yield return new TestCaseData(new GateVector(
                c[0], Parse(c[1]), Parse(c[2]), Parse(c[3]), Parse(c[4]), Parse(c[5]),
                Parse(c[6]), Parse(c[7]), Parse(c[8]), Parse(c[9]), Parse(c[10]), Parse(c[11])))
                .SetName($"Gate_destination_{c[0]}");
        }
    }

    [Category("LeftOut")]
    [TestCaseSource(nameof(GateVectors))]
    public void GateFixtures_EncodeServerMappingBeforeDestinationFactory(GateVector golden)
    {
        var source = (float)golden.ThetaSourceDegrees * MathF.PI / 180f;
        var destination = (float)golden.ThetaDestinationDegrees * MathF.PI / 180f;
        // The rotation angle is destination minus source plus a half turn. For example, both
        // angles at 0° give π, which turns (vx, vy) into (−vx, −vy).
        var relative = destination + MathF.PI - source;
        var sourceVx = (float)golden.SourceVelocityX;
        var sourceVy = (float)golden.SourceVelocityY;
        var mappedDirectionX = (MathF.Cos(relative) * sourceVx) - (MathF.Sin(relative) * sourceVy);
        var mappedDirectionY = (MathF.Sin(relative) * sourceVx) + (MathF.Cos(relative) * sourceVy);
        var mappedLength = MathF.Sqrt((mappedDirectionX * mappedDirectionX) + (mappedDirectionY * mappedDirectionY));
        // Speeds above 99% of the destination c' are scaled down onto that cap, keeping their
        // direction. With c' = 1000 the cap is 990, so a mapped length of 1200 scales by 0.825,
        // while shorter vectors keep scale 1.
        var cap = 0.99f * (float)golden.CPrimeDestination;
        var scale = mappedLength > cap ? cap / mappedLength : 1f;
        var mappedX = mappedDirectionX * scale;
        var mappedY = mappedDirectionY * scale;
        // These checks confirm the fixture's stored mapped velocity matches the recomputation, so
        // the later assertions exercise Create rather than the mapping.
        Assert.Multiple(() =>
        {
            Assert.That(mappedX, Is.EqualTo(golden.MappedVelocityX).Within(1E-9));
            Assert.That(mappedY, Is.EqualTo(golden.MappedVelocityY).Within(1E-9));
        });

        // Create receives the stored mapped velocity narrowed to float, not the recomputed one.
        // The remaining arguments are fixed values.
        var actual = PredictedDestinationRelativisticContext.Create(
            "sector:destination",
            golden.CPrimeDestination,
            new Vector3((float)golden.MappedVelocityX, (float)golden.MappedVelocityY, 0f),
            "relativistic-transform-v1",
            "radiance-v1",
            SkyQualityProfile.StandaloneFull,
            new SkyAnimationTime(new AnimationVersion("sky-animation-v1"), 8.0),
            99,
            "GatePreviewCamera");
        Assert.Multiple(() =>
        {
            Assert.That(actual.Beta, Is.EqualTo(golden.Beta).Within(8E-8));
            Assert.That(actual.Gamma, Is.EqualTo(golden.Gamma).Within(5E-6));
            Assert.That(actual.VelocityAxis.X, Is.EqualTo(golden.AxisX).Within(8E-8));
            Assert.That(actual.VelocityAxis.Y, Is.EqualTo(golden.AxisY).Within(8E-8));
            Assert.That(actual.CPrime, Is.EqualTo(golden.CPrimeDestination));
            Assert.That(actual.SectorKey, Is.EqualTo("sector:destination"));
        });
    }

    [Test]
    public void DestinationBoundary_DerivesFromDestinationInputsInsteadOfSourceContext()
    {
        var source = RelativisticViewContext.Create(
            "sector:source", 1000.0, new Vector3(800f, 0f, 0f),
            "relativistic-transform-v1",
            "radiance-v1",
            SkyQualityProfile.WebGLLight,
            new SkyAnimationTime(new AnimationVersion("sky-animation-v1"), 1.0),
            5,
            "MainCamera");
        var destination = PredictedDestinationRelativisticContext.Create(
            "sector:destination", 2000.0, new Vector3(0f, -990f, 0f),
            "relativistic-transform-v1",
            "radiance-v1",
            SkyQualityProfile.WebGLLight,
            source.AnimationTime,
            5,
            "GatePreviewCamera");

        Assert.Multiple(() =>
        {
            // The speed is 990 and c' is 2000, giving beta 0.495, and gamma = 1 / sqrt(1 − 0.495²)
            // ≈ 1.15089. The source's 800 / 1000 gives 0.8, so any value carried over from the
            // source context would fail these checks.
            Assert.That(destination.Beta, Is.EqualTo(0.495).Within(1E-12));
            Assert.That(destination.Gamma, Is.EqualTo(1.1508897299203376).Within(1E-12));
            Assert.That(destination.VelocityAxis.X, Is.Zero);
            Assert.That(destination.VelocityAxis.Y, Is.EqualTo(-1.0));
            Assert.That(destination.Beta, Is.Not.EqualTo(source.Beta));
            Assert.That(destination.VelocityAxis, Is.Not.EqualTo(source.VelocityAxis));
        });
    }

    [Test]
    public void DestinationBoundary_ExposesOnlyFactoryInputsAndNoGateMappingHelper()
    {
        // Only public static methods declared on the type itself are collected, which excludes
        // inherited statics such as object.ReferenceEquals.
        var methods = typeof(PredictedDestinationRelativisticContext)
            .GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)
            .Where(method => method.DeclaringType == typeof(PredictedDestinationRelativisticContext))
            .ToArray();

        Assert.Multiple(() =>
        {
            Assert.That(methods.Select(method => method.Name), Is.EqualTo(new[] { "Create" }));
            // Parameter names and their order must match exactly, so renaming, reordering or
            // adding a parameter fails this assertion.
            Assert.That(methods[0].GetParameters().Select(parameter => parameter.Name), Is.EqualTo(new[]
            {
                "sectorKey", "cPrimeDestination", "mappedClampedDestinationVelocity",
                "transformVersion", "radianceVersion", "qualityProfile", "animationTime",
                "frameId", "cameraId",
            }));
        });
    }

    /// <summary>
    /// Invariant culture keeps '.' as the decimal separator on any machine locale, and
    /// NumberStyles.Float also accepts exponents such as 1E-3.
    /// </summary>
    private static double Parse(string value) =>
        double.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture);

    private static string FixturePath()
    {
        // Walks from the test output directory up through each parent until the fixture path
        // exists beneath it. Reaching the root without a match ends the loop and falls through to
        // the exception.
        for (var directory = new DirectoryInfo(TestContext.CurrentContext.TestDirectory);
             directory is not null;
             directory = directory.Parent)
        {
            var candidate = Path.Combine(
                directory.FullName,
                "src",
                "Shared",
                "Tests",
                "Fixtures",
                "sky-v5-relativity",
                "gate-destination-vectors-v1.csv");
            if (File.Exists(candidate)) return candidate;
        }
        throw new DirectoryNotFoundException("Sky v5 Gate destination fixture was not found.");
    }

    /// <summary>
    /// Field order must match the CSV column order that GateVectors relies on.
    /// </summary>
    public sealed record GateVector(
        string Name,
        double ThetaSourceDegrees,
        double ThetaDestinationDegrees,
        double SourceVelocityX,
        double SourceVelocityY,
        double CPrimeDestination,
        double MappedVelocityX,
        double MappedVelocityY,
        double Beta,
        double Gamma,
        double AxisX,
        double AxisY);
}
