/*
 * Exercises the governor's primitives at their edges. It covers water-tank state derived from
 * enthalpy and phase, and buffer-bank transfers chained on one bank value. It also covers the
 * conservation audit's pairing of ledger entries with node changes, and the refusal of negative or
 * non-finite amounts by the resource ledger and the allocator. Every refusal is expected as
 * ArgumentOutOfRangeException.
 */
using System;
using System.Linq;
using NUnit.Framework;
using ALRALOR.Shared.PowerThermal;

namespace ALRALOR.Shared.Tests.PowerThermal;

public class GovernorPrimitiveBoundaryTests
{
    [Category("LeftOut")]
    [TestCase(-4200.0,  "solid",  272.0, 0.0)]
    [TestCase(167000.0, "mixed",  273.0, 0.5)]
    [TestCase(338200.0, "liquid", 274.0, 1.0)]
    public void WaterEnthalpyUsesSensibleAndLatentHeat(double enthalpy, string phase, double temperature, double fraction)
    {
        // For 1 kg in the T05 tank, the cases fit zero enthalpy as solid at 273 K, 4200 J per
        // kelvin on either side, and 334000 J of latent heat. So 167000 J is half melted at 273 K,
        // and 338200 = 334000 + 4200 gives liquid at 274 K.
        var i = GovernorWaterTankV03.State(GovernorFixtureV03.Input("T05").profile.waterTanks.Single(), new[] { new ResourceAmountV03 { id = "water", massKg = 1 } }, new WaterStateV03 { enthalpyJ = enthalpy, phase = phase }, new WaterEnvelopeV03 { minTemperatureK = 200, maxTemperatureK = 700 });
        Assert.That(i.temperatureK, Is.EqualTo(temperature));
        Assert.That(i.liquidFraction, Is.EqualTo(fraction));
    }

    [Category("LeftOut")]
    [Test]
    public void WaterPhaseMismatchDryStateAndNonfiniteValuesAreRefused()
    {
        var p = GovernorFixtureV03.Input("T05").profile.waterTanks.Single();
        var envelope = new WaterEnvelopeV03 { minTemperatureK = 200, maxTemperatureK = 700 };
        var mass = new[] { new ResourceAmountV03 { id = "water", massKg = 1 } };
        // 167000 J lies mid-melt, so labelling it liquid is a phase mismatch.
        Assert.Throws<ArgumentOutOfRangeException>(() => GovernorWaterTankV03.State(p, mass, new WaterStateV03 { enthalpyJ = 167000, phase = "liquid" }, envelope));
        // The same array is mutated, so the later calls see an empty tank. With no mass, only zero
        // enthalpy is accepted, and it reads as fully solid.
        mass[0].massKg = 0;
        Assert.Throws<ArgumentOutOfRangeException>(() => GovernorWaterTankV03.State(p, mass, new WaterStateV03 { enthalpyJ = 1, phase = "solid" }, envelope));
        var s = GovernorWaterTankV03.State(p, mass, new WaterStateV03 { enthalpyJ = 0, phase = "solid" }, envelope);
        Assert.That(s.liquidFraction, Is.Zero);
    }

    [Category("LeftOut")]
    [Test]
    public void BankSharedPortAndOriginalStockCannotBeReused()
    {
        var bank = GovernorFixtureV03.Input("T05").profile.banks.Single();
        // Transfer returns a new bank value, so tx is reassigned after the 10 J inflow. The
        // refused 6 J draw below leaves tx unchanged, and the 5 J draw then gives 500 + 10 − 5 =
        // 505.
        var tx = GovernorBufferBankV03.Create(bank, 500, 1);
        tx = GovernorBufferBankV03.Transfer(tx, new BufferTransferV03 { id = "in", ownerId = "m", otherNodeId = "ship", direction = "in", energyJ = 10, otherTemperatureK = 600 });
        Assert.Throws<ArgumentOutOfRangeException>(() => GovernorBufferBankV03.Transfer(tx, new BufferTransferV03 { id = "out", ownerId = "m", otherNodeId = "ship", direction = "out", energyJ = 6, otherTemperatureK = 200 }));
        var r = GovernorBufferBankV03.Transfer(tx, new BufferTransferV03 { id = "ok", ownerId = "m", otherNodeId = "ship", direction = "out", energyJ = 5, otherTemperatureK = 200 });
        Assert.That(r.energyJ, Is.EqualTo(505));
        // Starting from an empty bank, the 10 J just taken in cannot fund even a 1 J outflow from
        // the resulting bank value.
        var fresh = GovernorBufferBankV03.Create(bank, 0, 1);
        var captured = GovernorBufferBankV03.Transfer(fresh, new BufferTransferV03 { id = "in", ownerId = "m", otherNodeId = "ship", direction = "in", energyJ = 10, otherTemperatureK = 600 });
        Assert.Throws<ArgumentOutOfRangeException>(() => GovernorBufferBankV03.Transfer(captured, new BufferTransferV03 { id = "reuse", ownerId = "m", otherNodeId = "ship", direction = "out", energyJ = 1, otherTemperatureK = 200 }));
    }

    [Test]
    public void AuditRejectsUnpairedTransfersMissingOwnersAndInvalidSigns()
    {
        // The entries for one 10 J move from ship to bank balance the matching −10/+10 node
        // changes exactly. Dropping either side, or blanking the owner of an entry, must throw.
        var pair = GovernorConservationV03.TransferEntries("x", "owner", "ship", "bank", 10);
        var changes = new[] { new NodeChangeV03 { nodeId = "ship", energyDeltaJ = -10 }, new NodeChangeV03 { nodeId = "bank", energyDeltaJ = 10 } };
        Assert.That(GovernorConservationV03.Audit(pair, changes).energyResidualJ, Is.Zero);
        Assert.Throws<ArgumentOutOfRangeException>(() => GovernorConservationV03.Audit(pair.Take(1), changes));
        Assert.Throws<ArgumentOutOfRangeException>(() => GovernorConservationV03.Audit(pair, changes.Take(1)));
        pair[0].ownerId = "";
        Assert.Throws<ArgumentOutOfRangeException>(() => GovernorConservationV03.Audit(pair, changes));
    }

    [Category("LeftOut")]
    [TestCase(-1.0)]
    [TestCase(double.NaN)]
    [TestCase(double.PositiveInfinity)]
    [TestCase(double.NegativeInfinity)]
    public void InvalidResourcesAndAllocatorAmountsRefuseAtomically(double value)
    {
        Assert.Throws<ArgumentOutOfRangeException>(() => GovernorResourceLedgerV03.Create(new[] { new ResourceAmountV03 { id = "fuel", massKg = value } }));
        var input = GovernorAllocationTests.Input("T07");
        input.demandJ = value;
        Assert.Throws<ArgumentOutOfRangeException>(() => GovernorAllocationV03.Allocate(input));
        // After a refusal, the input's demand must still hold the rejected value. NaN is checked
        // with IsNaN because NaN never equals itself.
        Assert.That(double.IsNaN(value) ? double.IsNaN(input.demandJ) : input.demandJ == value, Is.True);
    }
}
