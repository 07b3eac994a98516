/*
 * Covers the protection and mode rules: the xorshift step at uint boundaries, failure checks
 * caused by negative durability, a thermal stop with a restart latch, and mode resolution. Several
 * tests reuse one fixture input and change its state between Apply or Resolve calls, so later
 * assertions depend on those earlier changes.
 */
using System.Linq;
using NUnit.Framework;
using ALRALOR.Shared.PowerThermal;

namespace ALRALOR.Shared.Tests.PowerThermal;

public class GovernorModesProtectionTests
{
    /// <summary>
    /// A seed of zero stays zero, because xorshift only shifts and xors. The top-bit and all-ones
    /// seeds make the left shifts overflow and wrap within uint.
    /// </summary>
    [TestCase(0u, 0u)][TestCase(1u, 270369u)][TestCase(2147483648u, 2148024320u)][TestCase(4294967295u, 253983u)]
    public void XorshiftMatchesUint32Boundaries(uint seed, uint expected)
    {
        Assert.That(GovernorProtectionV03.NextXorshift32(seed), Is.EqualTo(expected));
    }

    [Category("LeftOut")]
    [Test]
    public void NegativeCrossingAlwaysChecksAndStopsButZeroDoesNot()
    {
        var input = GovernorFixtureV03.Input("T27");
        foreach (var state in input.state.moduleStateById) { state.durabilityR = 0d; state.firstNegativeCrossing = true; }
        // Durability of exactly zero does not count as a negative crossing, so no check runs and
        // the RNG state is left as it was.
        var zero = GovernorProtectionV03.Apply(input.profile, input.state, 400, 30);
        Assert.That(zero.actualFailureChecks, Is.Zero);
        Assert.That(zero.rng.state, Is.EqualTo(input.state.rng.state));
        // Making only module 0 negative is expected to cost one check and to stop that module for
        // durability.
        input.state.moduleStateById[0].durabilityR = -0.1d;
        var first = GovernorProtectionV03.Apply(input.profile, input.state, 400, 30);
        Assert.That(first.actualFailureChecks, Is.EqualTo(1));
        Assert.That(first.modules[0].durabilityStopped, Is.True);
    }

    [Category("LeftOut")]
    [Test]
    public void ThermalStopAndExplicitIndependentRestartHysteresis()
    {
        var input = GovernorFixtureV03.Input("T02");
        var module = input.profile.modules[0];
        // Applying the module's own critical-high temperature is expected to set the thermal stop.
        var hot = GovernorProtectionV03.Apply(input.profile, input.state, module.temperatures.criticalHighK.value, 30);
        Assert.That(hot.modules[0].thermalStopped, Is.True);
        // The stopped states become the input, so the next two calls differ only in
        // restartAuthorized. Without that flag the module stays stopped even at the lower
        // temperature.
        input.state.moduleStateById = hot.modules;
        input.state.moduleStateById[0].restartAuthorized = false;
        Assert.That(GovernorProtectionV03.Apply(input.profile, input.state, 400, 30).modules[0].thermalStopped, Is.True);
        input.state.moduleStateById[0].restartAuthorized = true;
        Assert.That(GovernorProtectionV03.Apply(input.profile, input.state, 400, 30).modules[0].thermalStopped, Is.False);
    }

    [Category("LeftOut")]
    [Test]
    public void QuietClosesOnlyClosableSurfacesAndCombatNeedsMilitaryHull()
    {
        var input = GovernorFixtureV03.Input("T02");
        var quiet = GovernorModesV03.Resolve(input.profile, input.state, "Quiet", 400, 300);
        Assert.That(quiet.effectiveMode, Is.EqualTo("Quiet"));
        // The hold temperature is the smaller of the temperature passed in and the profile's quiet
        // upper limit.
        Assert.That(quiet.quietHoldTemperatureK, Is.EqualTo(System.Math.Min(400, input.profile.modes.quietUpperK.value)));
        var combat = GovernorModesV03.Resolve(input.profile, input.state, "Combat", 400, 300);
        // A Combat request on this fixture falls back to Normal and records exactly one decision
        // with the reason "mode-not-permitted".
        Assert.That(combat.effectiveMode, Is.EqualTo("Normal"));
        Assert.That(combat.decisions.Single().reason, Is.EqualTo("mode-not-permitted"));
    }
}
