/*
 * These tests check how a field reconciliation observer compares staged field samples with its
 * compiled dataset. It recompiles from canonical bytes when the dataset is damaged, and falls back
 * to a canonical evaluator when the compiled path keeps disagreeing. Each test builds a one-field
 * runtime from DynamicFieldFixture and may corrupt it. It then calls Stage with samples, a sample
 * tick and a delivery tick, and calls BeginStep on the following tick before evaluating. Results
 * are compared per tick against the fixture's oracle, and the tests also check the diagnostic
 * codes and the RecompileCount, LastSampleTick and UsesCanonical values.
 */
using System.Reflection;
using NUnit.Framework;
using ALRALOR.Shared.Fields;

namespace ALRALOR.Shared.Tests.Fields;

[TestFixture]
public sealed class FieldReconciliationTests
{
    /// <summary>
    /// The binding has a 1/30 tick step, and the tests stage Oracle(0, 1) as the sample for tick
    /// 30, which only agrees if tick 30 maps to time 1.
    /// </summary>
    private static readonly SimulationTimeBinding Binding = new(0, 0, 1.0 / 30.0);

    /// <summary>
    /// Each case damages one characteristic of the runtime dataset, and every case is expected to
    /// be repairable by one recompile.
    /// </summary>
    [TestCase("position")]
    [TestCase("radius")]
    [TestCase("edge")]
    [TestCase("value")]
    [TestCase("amplitude")]
    [TestCase("period")]
    [TestCase("phase")]
    public void CorruptionRecompiledFromCanonicalBytes(string fault)
    {
        SectorEnvironmentRuntime runtime = DynamicFieldFixture.Runtime(1, true);
        FieldReconciliation observer = new(runtime, Binding, "");
        // The damage goes into runtime.Dataset, the dataset of the same runtime the observer was
        // built from.
        DynamicFieldFixture.Corrupt(runtime.Dataset, fault);

        // The sample is taken at tick 30 and delivered at tick 90; on failure the out reason
        // becomes the assertion message.
        Assert.That(observer.Stage(new[] { DynamicFieldFixture.Oracle(0, Binding.GetTime(30)) }, 30, 90, out var reason), Is.True, reason);
        Assert.That(observer.RecompileCount, Is.EqualTo(1));
        Assert.That(observer.LastSampleTick, Is.EqualTo(30));

        // BeginStep at 91, the tick after delivery, is where the staged result is expected to take
        // effect.
        observer.BeginStep(91);
        Assert.That(observer.UsesCanonical, Is.False, "Исправимое повреждение действительно пересобирает compiled source");
        DynamicFieldFixture.AssertState(
            FieldState.Compiled(observer.CompiledDataset, 0, Binding.GetTime(91)),
            DynamicFieldFixture.Oracle(0, Binding.GetTime(91)));

        // Checking every tick up to 799 shows the repair holds well past the single sample that
        // triggered it.
        for (ulong tick = 91; tick < 800; tick++)
        {
            DynamicFieldFixture.AssertState(observer.Evaluate(0, tick), DynamicFieldFixture.Oracle(0, Binding.GetTime(tick)));
        }
    }

    [Test]
    public void ObservationMatchesIndependentServerOracleAtQuarterHalfAndTurningPoint()
    {
        // The evaluator reads the canonical bytes and their hash from a freshly built, uncorrupted
        // runtime.
        CanonicalFieldEvaluator evaluator = new(
            DynamicFieldFixture.Runtime(1, true).CanonicalBytes,
            DynamicFieldFixture.Runtime(1, true).Sha256);

        foreach (double time in new[] { 0d, 2d, 4d, 6d, 8d, 12d })
        {
            DynamicFieldFixture.AssertState(evaluator.Evaluate(0, time), DynamicFieldFixture.Oracle(0, time));
        }

        // At time 2 the velocity is zero while X is 18, which marks the turning point of the
        // fixture's motion.
        Assert.That(evaluator.Evaluate(0, 2).Vx, Is.EqualTo(0).Within(1e-6));
        Assert.That(evaluator.Evaluate(0, 2).X, Is.EqualTo(18).Within(1e-6));
    }

    [TestCase("radius")]
    [TestCase("edge")]
    [TestCase("value")]
    [TestCase("position")]
    [TestCase("velocity")]
    public void WrongWireCharacteristicsRejected(string fault)
    {
        FieldReconciliation observer = new(DynamicFieldFixture.Runtime(1, true), Binding, "");
        FieldState oracle = DynamicFieldFixture.Oracle(0, 1);
        // The sample copies the oracle at time 1 and changes one characteristic per case:
        // positions and velocities are shifted by 1, and radius, edge and value are scaled by
        // 1.01.
        FieldState wrong = new(
            1,
            oracle.X + (fault == "position" ? 1 : 0),
            oracle.Y,
            oracle.Vx + (fault == "velocity" ? 1 : 0),
            oracle.Vy,
            oracle.Inner,
            oracle.Outer * (fault == "radius" ? 1.01 : 1),
            oracle.Edge * (fault == "edge" ? 1.01 : 1),
            oracle.Value * (fault == "value" ? 1.01 : 1),
            FieldFamily.Thermal,
            null,
            0,
            0,
            null,
            0,
            0);

        // A rejected sample leaves no sample tick and triggers no recompile.
        Assert.That(observer.Stage(new[] { wrong }, 30, 90, out _), Is.False);
        Assert.That(observer.LastSampleTick, Is.Null);
        Assert.That(observer.RecompileCount, Is.Zero);
        // Motion faults report CanonicalMotionMismatch, while shape and value faults report
        // DatasetMismatch.
        Assert.That(
            observer.LastDiagnostic!.Code,
            Is.EqualTo(fault == "position" || fault == "velocity" ? "CanonicalMotionMismatch" : "DatasetMismatch"));
    }

    [Test]
    public void WrongVelocityWithMatchingCenterAndPersistentEvaluatorFaultUsesCanonicalSource()
    {
        // Adds 1 to Vx on every call, so the compiled evaluator never agrees on velocity even
        // though the centre matches.
        FieldState Fault(EnvironmentDataset dataset, int index, double time)
        {
            FieldState state = FieldState.Compiled(dataset, index, time);
            return new FieldState(
                state.Index, state.X, state.Y, state.Vx + 1, state.Vy, state.Inner, state.Outer, state.Edge, state.Value,
                FieldFamily.Thermal, null, 0, 0, null, 0, 0);
        }

        FieldReconciliation observer = new(
            DynamicFieldFixture.Runtime(1, true), Binding, new Func<EnvironmentDataset, int, double, FieldState>(Fault), "");

        // Stage still accepts the correct sample, but after BeginStep the observer is expected to
        // route evaluation through the canonical source.
        Assert.That(observer.Stage(new[] { DynamicFieldFixture.Oracle(0, 1) }, 30, 90, out _), Is.True);
        observer.BeginStep(91);
        Assert.That(observer.UsesCanonical, Is.True);
        Assert.That(observer.LastDiagnostic!.Code, Is.EqualTo("FieldEvaluatorMismatch"));

        // Canonical evaluation must match the oracle for every tick, despite the faulty compiled
        // evaluator.
        for (ulong tick = 91; tick < 1000; tick++)
        {
            DynamicFieldFixture.AssertState(observer.Evaluate(0, tick), DynamicFieldFixture.Oracle(0, Binding.GetTime(tick)));
        }
    }

    [Test]
    public void GuardCatchesEvaluatorMatchingSampleAndCurrentButFailingNextTick()
    {
        SectorEnvironmentRuntime runtime = DynamicFieldFixture.Runtime(1, true);
        // The lambda captures this flag, and it is only set after the dataset is corrupted, so the
        // evaluator behaves normally until then.
        bool persistent = false;
        FieldReconciliation observer = new(
            runtime,
            Binding,
            new Func<EnvironmentDataset, int, double, FieldState>((EnvironmentDataset dataset, int index, double time) =>
            {
                FieldState state = FieldState.Compiled(dataset, index, time);
                // Assuming time is tick/30, the sample at time 1 and the delivery tick 90 (time 3)
                // both pass, and tick 91 is the first evaluation shifted by 1 in X.
                if (persistent && time > 3)
                {
                    return new FieldState(
                        state.Index, state.X + 1, state.Y, state.Vx, state.Vy, state.Inner, state.Outer, state.Edge, state.Value,
                        FieldFamily.Thermal, null, 0, 0, null, 0, 0);
                }

                return state;
            }),
            "");

        DynamicFieldFixture.Corrupt(runtime.Dataset, "position");
        persistent = true;

        Assert.That(observer.Stage(new[] { DynamicFieldFixture.Oracle(0, 1) }, 30, 90, out _), Is.True);
        observer.BeginStep(91);
        DynamicFieldFixture.AssertState(observer.Evaluate(0, 91), DynamicFieldFixture.Oracle(0, Binding.GetTime(91)));
        // The guard has to notice the failure at tick 91, even though the sample and current ticks
        // both matched.
        Assert.That(observer.UsesCanonical, Is.True, "Совпадение в двух точках не отключает последующий guard");
    }

    /// <summary>
    /// The delay is the number of ticks between a sample being taken and its delivery.
    /// </summary>
    [TestCase(0)]
    [TestCase(30)]
    [TestCase(60)]
    public void EveryTickThroughTurningPointAndDelayedDelivery(int delay)
    {
        SectorEnvironmentRuntime runtime = DynamicFieldFixture.Runtime(1, true);
        FieldReconciliation observer = new(runtime, Binding, "");
        DynamicFieldFixture.Corrupt(runtime.Dataset, "amplitude");

        Assert.That(observer.Stage(new[] { DynamicFieldFixture.Oracle(0, 1) }, 30, (ulong)(30 + delay), out _), Is.True);
        observer.BeginStep((ulong)(31 + delay));

        // The loop runs 108000 ticks beyond the delay, which at the 1/30 step is 3600 seconds, and
        // passes through the turning point repeatedly.
        for (ulong tick = (ulong)(31 + delay); tick <= (ulong)(108000 + delay); tick++)
        {
            if (tick == 300)
            {
                // The compiled dataset is damaged mid-run, so a later Stage must detect and repair
                // it.
                DynamicFieldFixture.Corrupt(observer.CompiledDataset, "phase");
            }

            DynamicFieldFixture.AssertState(observer.Evaluate(0, tick), DynamicFieldFixture.Oracle(0, Binding.GetTime(tick)));

            // Every 30 ticks a sample from delay ticks earlier is staged; for example, with delay
            // 30 the sample from tick 90 is delivered at tick 120.
            if (tick % 30 == 0 && tick > (ulong)(delay + 30))
            {
                ulong sample = tick - (ulong)delay;
                Assert.That(observer.Stage(new[] { DynamicFieldFixture.Oracle(0, Binding.GetTime(sample)) }, sample, tick, out _), Is.True);
                observer.BeginStep(tick + 1);
            }
        }
    }

    [Test]
    public void CanonicalBytesCorruptUsesSeparateVerifiedCopyAndDoesNotClaimRecovery()
    {
        SectorEnvironmentRuntime runtime = DynamicFieldFixture.Runtime(1, true);
        // Reflection flips one bit in the runtime's private bytes array, so the canonical bytes no
        // longer match their hash.
        FieldReconciliation observer = new(runtime, Binding, "");
        ((byte[])typeof(SectorEnvironmentRuntime)
            .GetField("bytes", BindingFlags.Instance | BindingFlags.NonPublic)!
            .GetValue(runtime)!)[0] ^= 1;

        Assert.That(observer.Stage(new[] { DynamicFieldFixture.Oracle(0, 1) }, 30, 90, out _), Is.False);
        Assert.That(observer.LastDiagnostic!.Code, Is.EqualTo("CanonicalBytesCorrupt"));

        observer.BeginStep(91);
        // Evaluation still matches the oracle after rejection, while LastSampleTick stays null, so
        // no recovery is recorded.
        DynamicFieldFixture.AssertState(observer.Evaluate(0, 91), DynamicFieldFixture.Oracle(0, Binding.GetTime(91)));
        Assert.That(observer.UsesCanonical, Is.True);
        Assert.That(observer.LastSampleTick, Is.Null);
    }

    [Test]
    public void TwoCorrectionsKeepVisualPVAndRenderSamplingIsPure()
    {
        SectorEnvironmentRuntime runtime = DynamicFieldFixture.Runtime(1, true);
        FieldReconciliation observer = new(runtime, Binding, "");
        DynamicFieldFixture.Corrupt(runtime.Dataset, "position");
        // The presentation sample is taken before any staging, as the baseline for visual
        // continuity.
        FieldState before = observer.Presentation.Sample(0, 91, 0);

        Assert.That(observer.Stage(new[] { DynamicFieldFixture.Oracle(0, 1) }, 30, 90, out _), Is.True);
        observer.BeginStep(91);
        // Applying the correction must not make the presented state jump at tick 91.
        DynamicFieldFixture.AssertState(observer.Presentation.Sample(0, 91, 0), before);
        FieldState atMiddle = observer.Presentation.Sample(0, 96, 0.5);

        DynamicFieldFixture.Corrupt(observer.CompiledDataset, "phase");
        Assert.That(observer.Stage(new[] { DynamicFieldFixture.Oracle(0, 2) }, 60, 96, out _), Is.True);
        // This state is sampled before BeginStep(97) and must equal the state sampled after it,
        // even though a second recompile happens.
        FieldState next = observer.Presentation.Sample(0, 97, 0);
        observer.BeginStep(97);
        Assert.That(observer.RecompileCount, Is.EqualTo(2));
        DynamicFieldFixture.AssertState(observer.Presentation.Sample(0, 97, 0), next);

        // Repeated render sampling must not advance CurrentTick, which stays at 97.
        for (int i = 0; i < 100; i++)
        {
            observer.Presentation.Sample(0, 98, 0.25);
        }

        Assert.That(observer.CurrentTick, Is.EqualTo(97));
        // By tick 112 the presentation has converged to the oracle.
        DynamicFieldFixture.AssertState(observer.Presentation.Sample(0, 112, 0), DynamicFieldFixture.Oracle(0, Binding.GetTime(112)));
        Assert.That(atMiddle.X, Is.Not.EqualTo(before.X));
        DynamicFieldFixture.AssertState(observer.Evaluate(0, 98), DynamicFieldFixture.Oracle(0, Binding.GetTime(98)));
    }
}
