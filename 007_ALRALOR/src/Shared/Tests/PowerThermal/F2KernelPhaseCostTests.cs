/*
 * Measures the per-phase cost of one F2 kernel step on CoreCLR, using the "flight_strizh" world
 * from the golden input corpus. It writes one JSON line per phase and then a summary line, and it
 * checks that the summed phase means come to between 0.5 and 2 times the mean of the full step.
 */
using System.Text.Json;
using NUnit.Framework;
using ALRALOR.Shared.Tests.PowerThermal.F2Fixture;

namespace ALRALOR.Shared.Tests.PowerThermal;

[TestFixture, NonParallelizable]
public sealed class F2KernelPhaseCostTests
{
    [Category("LeftOut")]
    [Test]
    public void CoreClrKernelPhaseReceipt()
    {
        var corpus = JsonSerializer.Deserialize<F2GoldenCorpus>(F2GoldenStepStreamTests.ReadGz("inputs.json.gz.bytes"), F2GoldenStepStreamTests.Json)!;
        var world = F2KernelPhaseCost.FromCorpus(corpus, "flight_strizh");
        // Runs 200 warm-up iterations and then 1000 measured ones; the current thread's allocation
        // counter supplies the kilobytes for each phase.
        var rows = F2KernelPhaseCost.Measure(world, null, warmup: 200, n: 1000, GC.GetAllocatedBytesForCurrentThread);
        foreach (var row in rows)
            TestContext.WriteLine(FormattableString.Invariant($"{{\"phase\":\"{row.Name}\",\"us\":{row.MeanUs:0.0},\"kb\":{row.Kb:0.0}}}"));
        var step = rows.Single(r => r.Name == "step").MeanUs;
        // Only the wear, kernel and output phase rows are added up, so the "step" row is never
        // counted inside its own sum.
        var phases = rows.Where(r => r.Name.StartsWith("wear.") || r.Name == "kernel.begin" || r.Name.StartsWith("kernel.dispatch") || r.Name == "kernel.settle" || r.Name.StartsWith("output.")).Sum(r => r.MeanUs);
        TestContext.WriteLine(FormattableString.Invariant($"{{\"runtime\":\"{F2GoldenStepStreamTests.Runtime()}\",\"stepUs\":{step:0.0},\"phasesSumUs\":{phases:0.0},\"ratio\":{phases / step:0.00}}}"));
        Assert.That(step, Is.GreaterThan(0));
        Assert.That(phases / step, Is.InRange(0.5, 2.0), "сумма фаз — порядок полного шага");
    }
}
