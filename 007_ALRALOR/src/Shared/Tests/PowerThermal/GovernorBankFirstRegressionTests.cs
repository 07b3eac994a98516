/*
 * Checks that, with cold protection latched, one kernel step covers the ship's heat deficit from
 * the first buffer bank before the heater. The heater then supplies only what the bank leaves, at
 * one electric joule per useful joule.
 */
using System.Linq;
using NUnit.Framework;
using ALRALOR.Shared.PowerThermal;

namespace ALRALOR.Shared.Tests.PowerThermal;

public class GovernorBankFirstRegressionTests
{
    [Category("LeftOut")]
    [TestCase(0.125, 500.0, 0.0)]
    [TestCase(0.5, 500.0, 0.5 - 1.0 / 3.0)]
    [TestCase(0.5, 0.0, 0.5)]
    public void HeaterOnlyPaysResidualAfterAvailableBank(double deficit, double stock, double expectedHeater)
    {
        var i = GovernorFixtureV03.Input("T14");
        i.state.modeLatches.shipColdProtection = true;
        // Places the ship exactly deficit joules below its cold-off energy. With deficit 0.5 and
        // 500 J stocked, the test expects the bank to give 1/3 J and the heater the remaining 1/6
        // J.
        i.state.shipEnergyJ = i.profile.modes.coldOffK.value * i.profile.ship.heatCapacityJPerK.value - deficit;
        i.state.bufferEnergyJByBank[0].energyJ = stock;
        var r = GovernorKernelV03.Step(i);
        var heater = r.packages.Where(p => p.moduleId == "heater").Sum(p => p.usefulOutputJ);
        var electric = r.packages.Where(p => p.moduleId == "heater").Sum(p => p.electricJ);
        var bank = stock - r.state.bufferEnergyJByBank[0].energyJ;
        Assert.That(heater, Is.EqualTo(expectedHeater).Within(1e-12));
        Assert.That(electric, Is.EqualTo(heater));
        Assert.That(bank + heater, Is.EqualTo(deficit).Within(1e-10));
        Assert.That(System.Math.Abs(r.ledger.energyResidualJ), Is.LessThanOrEqualTo(GovernorTolerancesV03.Conservation(r.ledger.energyThroughputJ)));
        // Step must leave the caller's input bank stock untouched.
        Assert.That(i.state.bufferEnergyJByBank[0].energyJ, Is.EqualTo(stock));
    }
}
