/*
 * Checks that GovernorKernelV03.Step runs its fixed stage list, makes one electrical dispatch,
 * advances the tick and leaves its input unchanged. It then runs each synthetic fixture for ten
 * chained steps, auditing energy conservation and non-negative resource mass at every step.
 */
using System.Text.Json;
using System.Linq;
using NUnit.Framework;
using ALRALOR.Shared.PowerThermal;

namespace ALRALOR.Shared.Tests.PowerThermal;

public class GovernorKernelReplayTests
{
    [Category("LeftOut")]
    [Test]
    public void KernelRunsFixedStagesAndSingleDispatchWithoutMutatingInput()
    {
        var input = GovernorFixtureV03.Input("T22");
        // Serializing before and after the step compares the whole input by value, so any change
        // to a serialized field fails the test.
        var before = JsonSerializer.Serialize(input);
        var result = GovernorKernelV03.Step(input);
        Assert.That(result.trace.stages, Is.EqualTo(new[] { "0", "1", "2", "3", "4", "5Q", "6", "7", "8", "9" }));
        Assert.That(result.trace.electricalDispatchCount, Is.EqualTo(1));
        Assert.That(result.state.tickIndex, Is.EqualTo(input.state.tickIndex + 1));
        Assert.That(JsonSerializer.Serialize(input), Is.EqualTo(before));
    }

    [Category("LeftOut")]
    [TestCase("T20")][TestCase("T21")][TestCase("T22")][TestCase("T23")][TestCase("T24")]
    [TestCase("T25")][TestCase("T26")][TestCase("T27")][TestCase("T28")][TestCase("T29")]
    [TestCase("T30")][TestCase("T38")]
    public void SyntheticKernelAuditsConservationAndFiniteActuals(string id)
    {
        var input = GovernorFixtureV03.Input(id);
        for (var tick = 0; tick < 10; tick++)
        {
            var result = GovernorKernelV03.Step(input);
            // The allowed residual comes from GovernorTolerancesV03.Conservation applied to the
            // step's energy throughput; the id/tick message names the failing step.
            Assert.That(System.Math.Abs(result.ledger.energyResidualJ), Is.LessThanOrEqualTo(GovernorTolerancesV03.Conservation(result.ledger.energyThroughputJ)), id + "/" + tick);
            Assert.That(result.state.resourceMassKg.All(x => x.massKg >= 0d), Is.True);
            // Each step starts from the previous result's state, so the audit covers ten
            // consecutive ticks rather than ten copies of the first one.
            input.state = result.state;
        }
    }
}
