/*
 * Tests that two heaters split the cold-protection residual in proportion to their capW caps. A
 * second heater is cloned from the fixture's heater with RoundTrip. Its module state and a zero
 * repair entry are registered under the new id. The step then runs with a 0.5 J deficit and an
 * empty bank.
 */
using System;
using System.Linq;
using ALRALOR.Shared.PowerThermal;
using NUnit.Framework;

namespace ALRALOR.Shared.Tests.PowerThermal;

public class GovernorHeaterShareTests
{
    [Category("LeftOut")]
    [Test]
    public void MultipleHeatersShareOnlyResidualInProportionToAvailablePower()
    {
        var input = GovernorFixtureV03.Input("T14");
        var first = input.profile.modules.Single(m => m.id == "heater");
        var second = GovernorFixtureV03.RoundTrip(first);
        first.capW.value = 10;
        second.id = "heater-b";
        second.capW.value = 20;
        input.profile.modules = input.profile.modules.Append(second).ToArray();
        // The existing heater's state is copied under the new id, so every profile module has
        // matching state and repair entries.
        var firstState = GovernorFixtureV03.RoundTrip(input.state.moduleStateById.Single(m => m.id == "heater"));
        firstState.id = second.id;
        input.state.moduleStateById = input.state.moduleStateById.Append(firstState).ToArray();
        input.state.cumulativeServiceInputs.repairByModule = input.state.cumulativeServiceInputs.repairByModule.Append(new GovernorStateCumulativeServiceInputsRepairByModuleV03 { id = second.id, durabilityDeltaR = 0 }).ToArray();
        input.state.modeLatches.shipColdProtection = true;
        input.state.shipEnergyJ = input.profile.modes.coldOffK.value * input.profile.ship.heatCapacityJPerK.value - .5;
        input.state.bufferEnergyJByBank[0].energyJ = 0;
        var heaters = GovernorKernelV03.Step(input).packages.Where(p => p.moduleId.StartsWith("heater", StringComparison.Ordinal)).ToArray();
        Assert.That(heaters.Length, Is.EqualTo(2), "actual.Length");
        // Caps of 10 and 20 W give shares of 10/30 and 20/30 of the 0.5 J residual, which is 1/6 J
        // and 1/3 J; electric input must sum to 0.5 J.
        Assert.That(heaters[0].usefulOutputJ, Is.EqualTo(1d / 6).Within(1e-12), "actual[0].usefulOutputJ");
        Assert.That(heaters[1].usefulOutputJ, Is.EqualTo(1d / 3).Within(1e-12), "actual[1].usefulOutputJ");
        Assert.That(heaters.Sum(p => p.electricJ), Is.EqualTo(.5).Within(1e-12), "actual.Sum(p => p.electricJ)");
    }
}
