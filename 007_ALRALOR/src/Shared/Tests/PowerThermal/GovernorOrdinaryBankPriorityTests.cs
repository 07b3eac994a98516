/*
 * Turns the cooler into a cost-free ordinary module, removes the hydrogen coolers, and requests
 * both cooler and heater under cold protection. The test expects the bank to go to the heat
 * deficit first. The cooler gets no package, and the heater electrically supplies only the
 * remainder in a single dispatch.
 */
using System;
using System.Linq;
using NUnit.Framework;
using ALRALOR.Shared.PowerThermal;

namespace ALRALOR.Shared.Tests.PowerThermal;

public class GovernorOrdinaryBankPriorityTests
{
    [Category("LeftOut")]
    [Test]
    public void ColdProtectionReservesBankBeforeThermalOrdinaryAndHeater()
    {
        var i = GovernorFixtureV03.Input("T14");
        var c = i.profile.modules.Single(m => m.id == "cooler");
        c.kind = "ordinary"; c.massKgPerJ.value = 0; c.electricJPerJ.value = 0; c.auxHeatJPerJ.value = 0; c.resourceId = null;
        i.profile.hydrogenCoolers = Array.Empty<GovernorProfileHydrogenCoolersV03>();
        i.requests = new[] { new ModuleRequestV03 { id = "cooler", requestedW = 10 }, new ModuleRequestV03 { id = "heater", requestedW = 100 } };
        i.state.modeLatches.shipColdProtection = true;
        // Sets ship energy 0.5 J below the cold-off level. The bank is expected to give 10/30 J
        // (one third) and the heater the other 0.5 − 10/30 ≈ 0.167 J, with both amounts checked
        // below.
        var deficit = i.profile.modes.coldOffK.value * i.profile.ship.heatCapacityJPerK.value - 0.5;
        i.state.shipEnergyJ = deficit;
        var r = GovernorKernelV03.Step(i);
        Assert.That(r.packages.Any(p => p.moduleId == "cooler"), Is.False);
        Assert.That(r.packages.Single(p => p.moduleId == "heater").usefulOutputJ, Is.EqualTo(.5 - 10d / 30).Within(1e-12));
        Assert.That(r.packages.Single(p => p.moduleId == "heater").electricJ, Is.EqualTo(.5 - 10d / 30).Within(1e-12));
        Assert.That(r.trace.electricalDispatchCount, Is.EqualTo(1));
        Assert.That(i.state.bufferEnergyJByBank[0].energyJ - r.state.bufferEnergyJByBank[0].energyJ, Is.EqualTo(10d / 30).Within(1e-12));
        Assert.That(System.Math.Abs(r.ledger.energyResidualJ), Is.LessThanOrEqualTo(GovernorTolerancesV03.Conservation(r.ledger.energyThroughputJ)));
    }
}
