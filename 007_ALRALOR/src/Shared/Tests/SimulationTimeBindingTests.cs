/*
 * NUnit tests that pin down SimulationTimeBinding: exact times for binary-exact steps,
 * independence from call order, the parameter name each rejected input reports, and GetTime at the
 * unsigned 32-bit boundary, at double overflow, at rounding collapse and for ticks above the
 * accepted range. Several tests call GetTime again after a rejection to show that the binding
 * still answers.
 */
using System;
using ALRALOR.Shared;
using NUnit.Framework;

namespace ALRALOR.Shared.Tests;

public class SimulationTimeBindingTests
{
    /// <summary>
    /// With step 0.25, ticks 100, 101 and 104 map exactly to 10, 10.25 and 11, so plain equality is
    /// used.
    /// </summary>
    [TestCase(100UL, 10.0)]
    [TestCase(101UL, 10.25)]
    [TestCase(104UL, 11.0)]
    public void ExplicitAnchorAndNextReplayTickHaveBinaryExactTimes(ulong tick, double expected)
    {
        var server = new SimulationTimeBinding(100, 10, 0.25);
        var client = new SimulationTimeBinding(100, 10, 0.25);
        Assert.That(server.GetTime(tick), Is.EqualTo(expected));
        Assert.That(client.GetTime(tick), Is.EqualTo(expected));
        Assert.That(server.AnchorTick, Is.EqualTo(100));
        Assert.That(server.AnchorTimeSeconds, Is.EqualTo(10));
        Assert.That(server.StepDurationSeconds, Is.EqualTo(.25));
    }

    /// <summary>
    /// Calls alternate between two bindings and revisit earlier ticks; the repeated equal answer
    /// for tick 104 shows that GetTime keeps no position.
    /// </summary>
    [Test]
    public void ReorderedAndInterleavedCallsDoNotAdvanceOrMutateBinding()
    {
        var first = new SimulationTimeBinding(100, 10, 0.25);
        var second = new SimulationTimeBinding(7, 20, 0.5);
        Assert.That(first.GetTime(104), Is.EqualTo(11));
        Assert.That(second.GetTime(8), Is.EqualTo(20.5));
        Assert.That(first.GetTime(101), Is.EqualTo(10.25));
        Assert.That(second.GetTime(7), Is.EqualTo(20));
        Assert.That(first.GetTime(104), Is.EqualTo(11));
        Assert.That(first.GetTime(100), Is.EqualTo(10));
    }

    [TestCase(double.NaN)]
    [TestCase(double.PositiveInfinity)]
    [TestCase(double.NegativeInfinity)]
    [TestCase(-1.0)]
    public void InvalidAnchorTimeNamesParameter(double value)
    {
        var error = Assert.Throws<ArgumentOutOfRangeException>(() => { _ = new SimulationTimeBinding(100, value, 0.25); });
        Assert.That(error!.ParamName, Is.EqualTo("anchorTimeSeconds"));
    }

    [TestCase(double.NaN)]
    [TestCase(double.PositiveInfinity)]
    [TestCase(double.NegativeInfinity)]
    [TestCase(0.0)]
    [TestCase(-1.0)]
    public void InvalidStepDurationNamesParameter(double value)
    {
        var error = Assert.Throws<ArgumentOutOfRangeException>(() => { _ = new SimulationTimeBinding(100, 10, value); });
        Assert.That(error!.ParamName, Is.EqualTo("stepDurationSeconds"));
    }

    /// <summary>
    /// Tick 99 against anchor 100 must throw rather than wrap the unsigned difference into a huge
    /// delta.
    /// </summary>
    [Test]
    public void EarlierTickIsRefusedWithoutUnsignedWrap()
    {
        var binding = new SimulationTimeBinding(100, 10, 0.25);
        var error = Assert.Throws<ArgumentOutOfRangeException>(() => binding.GetTime(99));
        Assert.That(error!.ParamName, Is.EqualTo("tick"));
        Assert.That(binding.GetTime(101), Is.EqualTo(10.25));
    }

    [Test]
    public void UIntBoundaryUsesWidenedDeltaAndDoesNotInventRollover()
    {
        var nearEnd = new SimulationTimeBinding(uint.MaxValue - 2, 10, 0.25);
        Assert.That(nearEnd.GetTime(uint.MaxValue), Is.EqualTo(10.5));
        Assert.That(Assert.Throws<ArgumentOutOfRangeException>(() => nearEnd.GetTime(0))!.ParamName, Is.EqualTo("tick"));
        // uint.MaxValue is 4294967295, and 4294967295 times 0.25 is 1073741823.75.
        Assert.That(new SimulationTimeBinding(0, 0, .25).GetTime(uint.MaxValue), Is.EqualTo(1073741823.75));
    }

    [Test]
    public void AnchorAtUIntMaxDoesNotComputeUnavailableNextTick()
    {
        // A step of double.MaxValue would overflow for the next tick, but the anchor tick itself
        // returns 10 through the delta-zero path.
        var binding = new SimulationTimeBinding(uint.MaxValue, 10, double.MaxValue);
        Assert.That(binding.GetTime(uint.MaxValue), Is.EqualTo(10));
    }

    /// <summary>
    /// In the first case 2 × double.MaxValue overflows the advance; in the second, MaxValue +
    /// MaxValue overflows the sum.
    /// </summary>
    [TestCase(0.0, double.MaxValue, 2UL)]
    [TestCase(double.MaxValue, double.MaxValue, 1UL)]
    public void ProductOrResultOverflowIsAddressedToTick(double anchorTime, double duration, ulong tick)
    {
        var binding = new SimulationTimeBinding(0, anchorTime, duration);
        var error = Assert.Throws<ArgumentOutOfRangeException>(() => binding.GetTime(tick));
        Assert.That(error!.ParamName, Is.EqualTo("tick"));
        Assert.That(binding.GetTime(0), Is.EqualTo(anchorTime));
    }

    [Test]
    public void MaximumFiniteRepresentableAdvanceIsAllowed()
    {
        // An advance of double.MaxValue added to 0 stays finite, so this extreme is still
        // accepted.
        Assert.That(new SimulationTimeBinding(0, 0, double.MaxValue).GetTime(1), Is.EqualTo(double.MaxValue));
    }

    [Test]
    public void CollapsedAnchorAndPreviousStepsAreRefusedIndependently()
    {
        // At this magnitude adjacent doubles are 2 apart, so anchor + 1 rounds back to the anchor.
        const double anchor = 9007199254740992;
        var binding = new SimulationTimeBinding(0, anchor, 1);
        // Tick 1 gives a result equal to the anchor and is refused. Tick 2 gives anchor + 2, above
        // lastStepEnd, which rounds to the anchor. For tick 4, anchor + 3 rounds up to anchor + 4,
        // equal to the result, so it is refused.
        Assert.That(Assert.Throws<ArgumentOutOfRangeException>(() => binding.GetTime(1))!.ParamName, Is.EqualTo("tick"));
        Assert.That(binding.GetTime(2), Is.EqualTo(9007199254740994d));
        Assert.That(Assert.Throws<ArgumentOutOfRangeException>(() => binding.GetTime(4))!.ParamName, Is.EqualTo("tick"));
        Assert.That(binding.GetTime(2), Is.EqualTo(9007199254740994d));
    }

    [Test]
    public void SmallestPositiveDurationRetainsRepresentableTimes()
    {
        // Integer multiples of double.Epsilon stay exact here, so the ratios come back as whole
        // numbers.
        var binding = new SimulationTimeBinding(0, 0, double.Epsilon);
        Assert.That(binding.GetTime(1), Is.EqualTo(double.Epsilon));
        Assert.That(binding.GetTime(2) / double.Epsilon, Is.EqualTo(2));
        Assert.That(binding.GetTime(uint.MaxValue) / double.Epsilon, Is.EqualTo(4294967295d));
    }

    [Test]
    public void NonbinaryDurationIsComputedFromAnchorRatherThanAccumulated()
    {
        const double duration = 1d / 30;
        var binding = new SimulationTimeBinding(100, 10, duration);
        // The loop only calls GetTime; the final value must still equal the direct formula 10 +
        // 900 × duration, showing no drift from earlier calls.
        for (ulong tick = 101; tick <= 1000; tick++) { binding.GetTime(tick); }
        Assert.That(binding.GetTime(1000), Is.EqualTo(10 + 900 * duration));
        Assert.That(binding.GetTime(1000), Is.EqualTo(40).Within(1e-9));
        Assert.That(binding.GetTime(101), Is.EqualTo(10 + duration).Within(1e-9));
    }

    [TestCase(281474976710656UL)]
    [TestCase(18446744073709551615UL)]
    public void OutsideG2IsRejectedWithoutNarrowing(ulong tick)
    {
        // 281474976710656 is one above the constructor limit; both values are refused as an
        // anchor, and GetTime throws for them too.
        Assert.That(Assert.Throws<ArgumentOutOfRangeException>(() => new SimulationTimeBinding(tick, 0, .25))!.ParamName, Is.EqualTo("anchorTick"));
        Assert.Throws<ArgumentOutOfRangeException>(() => new SimulationTimeBinding(0, 0, 0.25).GetTime(tick));
    }

    [TestCase(4294967296UL)]
    [TestCase(34359738368UL)]
    [TestCase(281474976710655UL)]
    public void WideTickUsesExactIntegerDelta(ulong tick)
    {
        // An anchor one below the tick gives delta 1 even past 32 bits, so the time is 10.25; the
        // second assert checks that a wide delta converts to double exactly.
        var binding = new SimulationTimeBinding(tick - 1, 10, 0.25);
        Assert.That(binding.GetTime(tick), Is.EqualTo(10.25));
        Assert.That(new SimulationTimeBinding(0, 0, 1d / 30).GetTime(tick), Is.EqualTo(tick * (1d / 30)));
    }
}
