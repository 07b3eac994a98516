using NUnit.Framework;
using ALRALOR.Shared.Fields;
using ALRALOR.Shared.Math;
using ALRALOR.Shared.PowerThermal;
using ALRALOR.Shared.Tests.Fields;
using System.Text.Json;

namespace ALRALOR.Shared.Tests.PowerThermal;

public class FieldEnvironmentAdapterTests
{
    [Test]
    public void AdapterCreatesIndependentDtosAndPreservesExternalPower()
    {
        // A radius-100 circle, so the query at x = 95 falls inside it.
        var source = new EnvironmentSource(FieldModelTests.Dataset(
            FieldModelTests.Circle("field", "thermal", 100, .9)));
        // One slot matches the single field instance.
        var buffer = new FieldContribution[1];
        var sample = source.Query(new(new(95, 0), 0), buffer);

        var one = FieldEnvironmentAdapter.Create(sample);
        var two = FieldEnvironmentAdapter.Create(sample);
        Assert.That(one.temperatureK, Is.EqualTo(320));
        Assert.That(one.externalHeatingW, Is.EqualTo(2));
        Assert.That(one.externalCoolingW, Is.EqualTo(3));
        // Mutating one DTO must leave the second DTO and the sample untouched.
        one.temperatureK = 1;
        one.externalHeatingW = 999;
        Assert.That(two.temperatureK, Is.EqualTo(320));
        Assert.That(two.externalHeatingW, Is.EqualTo(2));
        Assert.That(sample.TemperatureK, Is.EqualTo(320));
    }

    [Category("LeftOut")]
    [TestCase(false)]
    [TestCase(true)]
    public void VariableThermalMatchesManualGovernorAndReplaysAfterAnchor(bool drifting)
    {
        var field = FieldModelTests.Circle("field", "thermal", 100, .9);
        if (drifting)
            field.Drift = new HarmonicTranslation(100, 120, 0, 50, 60, 0);
        var temperature = FieldModelTests.Thermal("thermal", 40);
        var environment = EnvironmentDataset.Create(300, 2, 3,
            new[] { temperature }, new[] { field });
        var source = new EnvironmentSource(environment);
        var buffer = new FieldContribution[1];
        var input = GovernorFixtureV03.Input("T22");
        var manual = GovernorFixtureV03.RoundTrip(input);
        var original = JsonSerializer.Serialize(input);
        // The static case walks x inward across the radius-100 circle over time. The drifting case
        // holds x at 95 and lets the drift move the field.
        double[] times = drifting ? [0, 15, 30, 60, 120] : [0, 1, 2, 3, 4];
        float[] x = drifting ? [95, 95, 95, 95, 95] : [101, 100, 95, 90, 0];
        double[] temperatures = drifting
            ? [320, 340, 340, 320, 320] : [300, 300, 320, 340, 340];
        GovernorTickInputV03 anchor = null;
        var results = new GovernorTickResultV03[times.Length];
        for (var n = 0; n < times.Length; n++)
        {
            // The anchor is copied before index 2 is stepped, so the replay below must reproduce
            // results[2] onward from that same starting state.
            if (n == 2) anchor = GovernorFixtureV03.RoundTrip(input);
            var sample = source.Query(new(new(x[n], 0), times[n]), buffer);
            Assert.That(sample.TemperatureK, Is.EqualTo(temperatures[n]).Within(1e-9));
            input.environment = FieldEnvironmentAdapter.Create(sample);
            manual.environment = new() { temperatureK = temperatures[n], externalHeatingW = 2,
                externalCoolingW = 3 };
            // Step must not mutate its input; the serialized snapshot is compared after the call.
            var before = JsonSerializer.Serialize(input);
            var actual = GovernorKernelV03.Step(input);
            var expectedResult = GovernorKernelV03.Step(manual);
            Assert.That(JsonSerializer.Serialize(input),
                Is.EqualTo(before));
            GovernorReplayV03.EqualProjection(
                JsonSerializer.SerializeToElement(expectedResult), actual,
                "manual/" + n);
            Assert.That(System.Math.Abs(actual.ledger.energyResidualJ),
                Is.LessThanOrEqualTo(GovernorTolerancesV03.Conservation(actual.ledger.energyThroughputJ)));
            results[n] = actual;
            // Each chain advances from its own result, so a divergence at one tick carries into
            // the next comparison rather than being masked.
            input.state = actual.state;
            manual.state = expectedResult.state;
        }
        for (var n = 2; n < times.Length; n++)
        {
            var sample = source.Query(new(new(x[n], 0), times[n]), buffer);
            anchor.environment = FieldEnvironmentAdapter.Create(sample);
            var replay = GovernorKernelV03.Step(anchor);
            Assert.That(JsonSerializer.Serialize(replay),
                Is.EqualTo(JsonSerializer.Serialize(results[n])),
                "anchor replay/" + n);
            // The replay feeds its own state forward. Matching serialized output at every index
            // means the kernel depends only on state and environment, not on elapsed history.
            anchor.state = replay.state;
        }
        // A fresh fixture must still serialize as it did before the loop, so mutating input and
        // anchor cannot leak into the shared fixture.
        Assert.That(JsonSerializer.Serialize(GovernorFixtureV03.Input("T22")),
            Is.EqualTo(original));
    }

    [Category("LeftOut")]
    [Test]
    public void ActiveWindRefusesThermalCouplingButInactiveAndZeroWindAreSupported()
    {
        var wind = new FieldDefinition("wind", FieldFamily.SolarWind,
            new SolarWindPayload(4));
        var active = new FieldInstance("ring", "wind", Vector2.Zero,
            new AnnulusShape(100, 200), new StaticDrift(), -1, null, 10, null);
        var source = new EnvironmentSource(EnvironmentDataset.Create(300, 2, 3,
            new[] { wind }, new[] { active }));
        var buffer = new FieldContribution[1];
        var state = GovernorFixtureV03.Input("T22");
        var before = JsonSerializer.Serialize(state);
        var sample = source.Query(new(new(105, 0), 0), buffer);
        // Refusal happens while building the DTO, before any governor state is touched.
        var error = Assert.Throws<FieldValidationException>(() =>
            FieldEnvironmentAdapter.Create(sample));
        Assert.That(error!.Reason, Is.EqualTo("UnsupportedSolarThermalCoupling"));
        Assert.That(error.Path, Does.Contain("solarWind"));
        Assert.That(JsonSerializer.Serialize(state), Is.EqualTo(before));

        // The origin lies inside the annulus hole (inner radius 100), so no wind applies and the
        // ambient 300 K comes through.
        Assert.That(FieldEnvironmentAdapter.Create(source.Query(new EnvironmentQuery(Vector2.Zero, 0), buffer)).temperatureK,
            Is.EqualTo(300));
        ((SolarWindPayload)wind.Payload).Strength = 0;
        source = new(EnvironmentDataset.Create(300, 2, 3,
            new[] { wind }, new[] { active }));
        Assert.That(FieldEnvironmentAdapter.Create(source.Query(new EnvironmentQuery(new Vector2(150, 0), 0), buffer)).temperatureK,
            Is.EqualTo(300));

        var resistance = new FieldDefinition("resistance",
            FieldFamily.ResistiveMedium, new ResistancePayload(8));
        source = new(EnvironmentDataset.Create(300, 2, 3, new[] { resistance },
            new[] { FieldModelTests.Circle("field", "resistance", 100, .9) }));
        Assert.That(FieldEnvironmentAdapter.Create(source.Query(new EnvironmentQuery(Vector2.Zero, 0), buffer)).temperatureK,
            Is.EqualTo(300));
    }

    [Category("LeftOut")]
    [Test]
    public void PassiveFamiliesDoNotActivateDownstream()
    {
        var dust = new FieldDefinition("drag", FieldFamily.ResistiveMedium,
            new ResistancePayload(8));
        var source = new EnvironmentSource(EnvironmentDataset.Create(300, 2, 3,
            new[] { dust }, new[] { FieldModelTests.Circle("field", "drag", 100, .9) }));
        var sample = source.Query(new(new(95, 0), 0), new FieldContribution[1]);
        var actual = GovernorFixtureV03.Input("T22");
        var expected = GovernorFixtureV03.RoundTrip(actual);
        actual.environment = FieldEnvironmentAdapter.Create(sample);
        expected.environment = new() { temperatureK = 300, externalHeatingW = 2,
            externalCoolingW = 3 };
        // A passive family must step identically to a hand-built environment carrying only the
        // ambient values.
        Assert.That(JsonSerializer.Serialize(GovernorKernelV03.Step(actual)),
            Is.EqualTo(JsonSerializer.Serialize(GovernorKernelV03.Step(expected))));
    }

    [Category("LeftOut")]
    [Test]
    public void DustAndStormDoNotChangeGovernorProjection()
    {
        var dust = new FieldDefinition("dust", FieldFamily.Dust,
            new DustPayload());
        var storm = new FieldDefinition("em", FieldFamily.EmStorm,
            new EmStormPayload());
        var fields = new[]
            {
                new FieldInstance("a", "dust", Vector2.Zero,
                    new CircleShape(100), new StaticDrift(), null, .5, null,
                    new DustInstancePayload(2)),
                new FieldInstance("b", "em", Vector2.Zero,
                    new EllipseShape(100, 50, 0), new StaticDrift(), null, .5, null,
                    new EmStormInstancePayload(20))
            };
        var source = new EnvironmentSource(EnvironmentDataset.Create(300, 2, 3,
            new[] { dust, storm }, fields));
        // The buffer holds two contributions because both instances overlap the origin.
        var sample = source.Query(new(Vector2.Zero, 0),
            new FieldContribution[2]);
        var actual = GovernorFixtureV03.Input("T22");
        var expected = GovernorFixtureV03.RoundTrip(actual);
        actual.environment = FieldEnvironmentAdapter.Create(sample);
        expected.environment = new() { temperatureK = 300, externalHeatingW = 2,
            externalCoolingW = 3 };
        Assert.That(JsonSerializer.Serialize(GovernorKernelV03.Step(actual)),
            Is.EqualTo(JsonSerializer.Serialize(GovernorKernelV03.Step(expected))));
    }

    [Category("LeftOut")]
    [TestCase(99, 0, 0)]
    [TestCase(801, 0, 0)]
    [TestCase(300, 101, 0)]
    [TestCase(300, 0, 101)]
    public void ExistingGovernorEnvelopeRefusalDoesNotCommitNextState(
        double temperature, double heating, double cooling)
    {
        // Each case pushes one value past the governor's admissible envelope and keeps the others
        // in range.
        var sample = new ConstantEnvironmentSource(temperature, heating,
            cooling).Query(new(Vector2.Zero, 0), Array.Empty<FieldContribution>());
        var input = GovernorFixtureV03.Input("T22");
        input.environment = FieldEnvironmentAdapter.Create(sample);
        var before = JsonSerializer.Serialize(input);
        var error = Assert.Throws<GovernorTickRefusalException>(() =>
            GovernorKernelV03.Step(input));
        Assert.That(error!.errors,
            Has.Some.Matches<GovernorRefusalV03>(x => x.path == "tick.environment" && x.code == "INADMISSIBLE_TICK"));
        // A refused tick must not commit any next state into the input.
        Assert.That(JsonSerializer.Serialize(input), Is.EqualTo(before));
    }

    [Test]
    public void DefaultSampleCannotProduceApplicableEnvironment()
    {
        // A default sample carries no valid environment and must be rejected rather than mapped to
        // zeros.
        Assert.Throws<FieldValidationException>(() =>
            FieldEnvironmentAdapter.Create(default));
    }

    [Category("LeftOut")]
    [Test]
    public void AdapterAndKernelAllocationsAreMeasuredSeparatelyFromSampler()
    {
        var sample = new ConstantEnvironmentSource(300, 2, 3).Query(
            new(Vector2.Zero, 0), Array.Empty<FieldContribution>());
        // The warm-up keeps one-time costs out of the measured window.
        for (var i = 0; i < 100; i++) FieldEnvironmentAdapter.Create(sample);
        var before = GC.GetAllocatedBytesForCurrentThread();
        var total = 0.0;
        for (var i = 0; i < 10000; i++)
            total += FieldEnvironmentAdapter.Create(sample).temperatureK;
        var dtoBytes = GC.GetAllocatedBytesForCurrentThread() - before;

        var input = GovernorFixtureV03.Input("T22");
        input.environment = FieldEnvironmentAdapter.Create(sample);
        // One unmeasured step, for the same reason, before the kernel window.
        GovernorKernelV03.Step(input);
        before = GC.GetAllocatedBytesForCurrentThread();
        for (var i = 0; i < 10; i++)
            input.state = GovernorKernelV03.Step(input).state;
        var kernelBytes = GC.GetAllocatedBytesForCurrentThread() - before;
        TestContext.WriteLine($"F2 DTO /10000: {dtoBytes} B; " +
            $"F2 kernel /10: {kernelBytes} B");
        Assert.That(dtoBytes, Is.GreaterThan(0));
        Assert.That(kernelBytes, Is.GreaterThan(0));
        // 10000 calls × 300 K = 3,000,000. This also keeps the results in use.
        Assert.That(total, Is.EqualTo(3000000));
    }
}
