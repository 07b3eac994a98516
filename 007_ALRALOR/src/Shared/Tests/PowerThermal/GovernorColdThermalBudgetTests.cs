/*
 * Tests that run GovernorKernelV03.Step once on a GovernorFixtureV03 input and check how cold
 * protection stage one spends buffer-bank energy against later thermal grants. Some tests edit the
 * fixture's profile or state before the step. The assertions read the ledger, the packages, the
 * allocator trace and the returned state.
 */
using System;
using System.Linq;
using ALRALOR.Shared.PowerThermal;
using NUnit.Framework;

namespace ALRALOR.Shared.Tests.PowerThermal;

using Math = System.Math;

public class GovernorColdThermalBudgetTests
{
    /// <summary>
    /// For each fixture id, positive "internal-transfer" ledger entries on node "ship" must sum to
    /// the given value. No packages may be made and the "final" allocator pass must grant nothing.
    /// Stage "1" must be selected, and the energy residual must stay inside the conservation
    /// tolerance, which scales with throughput.
    /// </summary>
    [Category("LeftOut")]
    [TestCase("T06", 666666.6666666666)]
    [TestCase("T07", 1000000d)]
    [TestCase("T39", 666666.6666666666)]
    public void ColdStageOneConsumesBankBudgetBeforeLaterThermalGrants(string id, double expectedShipTransfer)
    {
        var input = GovernorFixtureV03.Input(id);
        var result = GovernorKernelV03.Step(input);
        Assert.That(result.ledger.entries.Where(e => e.kind == "internal-transfer" && e.nodeId == "ship" && e.energyJ > 0).Sum(e => e.energyJ), Is.EqualTo(expectedShipTransfer).Within(1e-6), "shipInput");
        Assert.That(result.packages, Is.Empty, "r.packages");
        Assert.That(result.trace.allocatorCalls.Where(c => c.pass == "final").SelectMany(c => c.allocations), Is.Empty, "r.trace.allocatorCalls.Where(c => c.pass == \"final\").SelectMany(c => c.allocations)");
        Assert.That(result.state.selectedStageIds, Does.Contain("1"), "r.state.selectedStageIds");
        Assert.That(Math.Abs(result.ledger.energyResidualJ), Is.LessThanOrEqualTo(GovernorTolerancesV03.Conservation(result.ledger.energyThroughputJ)), "System.Math.Abs(r.ledger.energyResidualJ)");
    }

    [Category("LeftOut")]
    [TestCase(0.05)]
    [TestCase(0.125)]
    public void StageOneAndAllocatorCannotSpendTheSameOriginalStock(double stock)
    {
        var input = GovernorFixtureV03.Input("T14");
        var cooler = input.profile.modules.Single(m => m.id == "cooler");
        // The cooler loses its kind, per-joule costs and resource link, and the hydrogen coolers
        // are cleared, so the later assertion that the cooler gets no package tests stock sharing
        // alone.
        cooler.kind = "ordinary";
        cooler.massKgPerJ.value = 0;
        cooler.electricJPerJ.value = 0;
        cooler.auxHeatJPerJ.value = 0;
        cooler.resourceId = null;
        input.profile.hydrogenCoolers = Array.Empty<GovernorProfileHydrogenCoolersV03>();
        input.state.modeLatches.shipColdProtection = true;
        // The ship starts 0.5 J below coldOffK times heat capacity, so the cold deficit to cover
        // is 0.5 J.
        input.state.shipEnergyJ = input.profile.modes.coldOffK.value * input.profile.ship.heatCapacityJPerK.value - .5;
        input.state.bufferEnergyJByBank[0].energyJ = stock;
        input.requests[0].requestedW = 100;
        var result = GovernorKernelV03.Step(input);
        // The bank must be drained to zero and the heater must supply only what is left: stock
        // 0.05 gives 0.45 J, and stock 0.125 gives 0.375 J.
        Assert.That(result.state.bufferEnergyJByBank[0].energyJ, Is.Zero.Within(1e-12), "r.state.bufferEnergyJByBank[0].energyJ");
        Assert.That(result.packages.Any(p => p.moduleId == "cooler"), Is.False, "r.packages.Any(p => p.moduleId == \"cooler\")");
        Assert.That(result.packages.Single(p => p.moduleId == "heater").usefulOutputJ, Is.EqualTo(.5 - stock).Within(1e-10), "r.packages.Single(p => p.moduleId == \"heater\").usefulOutputJ");
    }

    [Category("LeftOut")]
    [Test]
    public void WarmKernelRetainsThePhysicalTwoHundredFourHundredFourHundredDistribution()
    {
        var input = GovernorFixtureV03.Input("T07");
        // Ship energy is 400 times heat capacity, so the ship sits at 400 in the profile's
        // temperature unit.
        input.state.shipEnergyJ = 400 * input.profile.ship.heatCapacityJPerK.value;
        var result = GovernorKernelV03.Step(input);
        // The expected outputs are compared in package order, and the latch must be cleared at
        // this temperature.
        Assert.That(result.packages.Select(p => p.usefulOutputJ), Is.EqualTo(new[] { 200000d, 400000d, 400000d }), "r.packages.Select(p => p.usefulOutputJ)");
        Assert.That(result.state.modeLatches.shipColdProtection, Is.False, "r.state.modeLatches.shipColdProtection");
    }
}
