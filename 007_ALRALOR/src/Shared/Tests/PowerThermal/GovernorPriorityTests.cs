/*
 * Puts the ship just below cold-off, by 1e-9 K times the heat capacity, with cold protection
 * latched. The bank alone can cover that deficit, so the test expects the step to draw from the
 * bank and use no heater output.
 */
using System.Linq;
using NUnit.Framework;
using ALRALOR.Shared.PowerThermal;

namespace ALRALOR.Shared.Tests.PowerThermal;

public class GovernorPriorityTests
{
    [Category("LeftOut")]
    [Test]
    public void ColdProtectionUsesAvailableBankBeforeElectricalHeater()
    {
        var i = GovernorFixtureV03.Input("T14");
        i.state.modeLatches.shipColdProtection = true;
        i.state.shipEnergyJ = (i.profile.modes.coldOffK.value - 1e-9) * i.profile.ship.heatCapacityJPerK.value;
        var r = GovernorKernelV03.Step(i);
        var heater = r.packages.Where(p => p.moduleId == "heater").Sum(p => p.usefulOutputJ);
        var bank = i.state.bufferEnergyJByBank[0].energyJ - r.state.bufferEnergyJByBank[0].energyJ;
        Assert.That(heater, Is.Zero, "spec v0.3 §6 stage1 requires B before electrical heater when bank alone covers this deficit");
        Assert.That(bank, Is.GreaterThan(0));
    }
}
