/*
 * Pins failure-check boundaries of GovernorProtectionV03.Apply, using fixture inputs that each
 * test changes in place between calls, so the order of those changes matters. One test checks
 * exposure at the edge of a check and the cooldown tick that follows. The other checks how many
 * RNG draws several modules consume and the order of the returned modules.
 */
using System.Linq;
using NUnit.Framework;
using ALRALOR.Shared.PowerThermal;

namespace ALRALOR.Shared.Tests.PowerThermal;

public class GovernorFailureBoundaryTests
{
    [Category("LeftOut")]
    [Test]
    public void ExposureBoundaryAndPositiveHalfCooldownUseFrozenRounding()
    {
        var input = GovernorFixtureV03.Input("T29");
        input.state.moduleStateById[0].firstNegativeCrossing = false;
        // An exposure of 29/30, copied into module 0's own counter, is expected to yield exactly
        // one actual check.
        input.state.failureChecks.emergencyExposureSeconds = 29d / 30d;
        input.state.moduleStateById[0].emergencyExposureSeconds = input.state.failureChecks.emergencyExposureSeconds;
        var due = GovernorProtectionV03.Apply(input.profile, input.state, 400, 30);
        Assert.That(due.actualFailureChecks, Is.EqualTo(1));
        Assert.That(due.failureChecks.actualCheckCount, Is.EqualTo(1));
        // The same input is reused for the second Apply: the interval changes, the crossing flag
        // is restored and exposure is reset. The expected cooldown ends two ticks past the current
        // tick.
        input.profile.failurePolicy.checkIntervalSeconds.value = 0.05d;
        input.state.moduleStateById[0].firstNegativeCrossing = true;
        input.state.failureChecks.emergencyExposureSeconds = 0;
        Assert.That(GovernorProtectionV03.Apply(input.profile, input.state, 400, 30).modules[0].cooldownUntilTick, Is.EqualTo(input.state.tickIndex + 2));
    }

    [Category("LeftOut")]
    [Test]
    public void OrdinalMultipleModulesConsumeRngOnlyAtActualCheckPoints()
    {
        var input = GovernorFixtureV03.Input("T26");
        foreach (var state in input.state.moduleStateById) { state.durabilityR = -0.1d; state.firstNegativeCrossing = true; }
        // Reversing the module array shows that the output comes back in ordinal id order whatever
        // the input order.
        System.Array.Reverse(input.state.moduleStateById);
        var actual = GovernorProtectionV03.Apply(input.profile, input.state, 400, 30);
        var seed = (uint)input.state.rng.state;
        // The expected RNG state is the input seed advanced once per module, so each module with a
        // negative crossing consumes exactly one draw.
        for (var i = 0; i < input.state.moduleStateById.Length; i++) seed = GovernorProtectionV03.NextXorshift32(seed);
        Assert.That(actual.rng.state, Is.EqualTo((double)seed));
        Assert.That(actual.actualFailureChecks, Is.EqualTo(input.state.moduleStateById.Length));
        Assert.That(actual.modules.Select(x => x.id), Is.Ordered.Using<string>(System.StringComparer.Ordinal));
    }
}
