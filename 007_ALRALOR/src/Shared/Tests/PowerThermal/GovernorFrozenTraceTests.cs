/*
 * Replays recorded scenarios from a JSON handoff file through the kernel and compares the recorded
 * ticks against their rows. Each scenario is stepped from tick zero up to its highest recorded
 * tick. Scripted events are applied before each step, and each result's state becomes the next
 * input, so ticks without a row still advance the state. A second test sweeps signed
 * external-cooling cases for the late-capture scenario, running one step per case.
 */
using System.Linq;
using System.Text.Json;
using NUnit.Framework;
using ALRALOR.Shared.PowerThermal;
namespace ALRALOR.Shared.Tests.PowerThermal;
public class GovernorFrozenTraceTests
{
    [Category("LeftOut")]
    [TestCase("shared-port-proportional")][TestCase("quiet-debt-recovery-repeat")][TestCase("power-fuel-shortage")]
    [TestCase("t22-temperature-dependent-h2")][TestCase("t24-quiet-emergency-source")]
    [TestCase("t38-shared-resource-order")]
    [TestCase("checkpoint-before-failure")][TestCase("checkpoint-before-restart")][TestCase("checkpoint-before-hysteresis")]
    [TestCase("t24-stopped-generator-protection")][TestCase("t24-source-loss-late-capture")]
    [TestCase("t34-sub-ulp-json-continuation")]
    public void AllRetainedFrozenTraceProjectionsAreReplayed(string scenario)
    {
        var scenarios = GovernorFixtureV03.Json("handoff/representative-traces.json").GetProperty("scenarios");
        var traceScenario = scenarios.EnumerateArray().Single(x => x.GetProperty("id").GetString() == scenario);
        // Rows are keyed by tick. ToDictionary throws if a scenario records the same tick twice,
        // and ticks missing from the map are stepped but not checked.
        var rows = traceScenario.GetProperty("rows").EnumerateArray().ToDictionary(x => x.GetProperty("tick").GetInt32());
        var input = GovernorReplayV03.TraceInput(scenario);
        // Only two scenarios pick their own expert id for events; every other scenario uses T01.
        var expertId = scenario == "quiet-debt-recovery-repeat" ? "T25" : scenario == "power-fuel-shortage" ? "T08" : "T01";
        for (var tick = 0; tick <= rows.Keys.Max(); tick++)
        {
            GovernorReplayV03.Events(input, expertId, tick);
            var result = GovernorKernelV03.ExecuteWithDiagnostics(input, 30);
            if (rows.TryGetValue(tick, out var row))
            {
                // This one scenario goes through its own comparison instead of the generic trace
                // check.
                if (scenario == "shared-port-proportional")
                {
                    GovernorReplayV03.CheckCorrectedColdT07(row, input, result);
                }
                else
                {
                    // The scenario/tick text passed with the row reads, for example,
                    // "power-fuel-shortage/3".
                    GovernorReplayV03.CheckTrace(row, input, result, scenario + "/" + tick);
                }
            }
            // Carrying the result state forward makes the replay cumulative; without it every tick
            // would start again from the initial trace state.
            input.state = result.Result.state;
        }
    }

    [Category("LeftOut")]
    [Test]
    public void SourceHeatSignedSweepSelectsLateCaptureOnlyForPositiveNetHeat()
    {
        var traceScenario = GovernorFixtureV03.Json("handoff/representative-traces.json").GetProperty("scenarios").EnumerateArray().Single(x => x.GetProperty("id").GetString() == "t24-source-loss-late-capture");
        foreach (var signedCase in traceScenario.GetProperty("signedExchangeCases").EnumerateArray())
        {
            // Each case gets a fresh input, so one case's cooling override cannot leak into the
            // next.
            var input = GovernorReplayV03.TraceInput("t24-source-loss-late-capture");
            input.environment.externalCoolingW = signedCase.GetProperty("externalCoolingW").GetDouble();
            var result = GovernorKernelV03.Step(input);
            GovernorReplayV03.CheckLate(signedCase, input, result, signedCase.GetProperty("sign").GetString());
        }
    }
}
