/*
 * Exercises individual governor primitives: the resource ledger's reserve and commit, buffer bank
 * transfers, compensated energy integration and a water tank exchange. The ledger and buffer
 * operations return new state, and the tests assert that the inputs keep their original values.
 */
using System;
using System.Linq;
using System.Text.Json;
using NUnit.Framework;
using ALRALOR.Shared.PowerThermal;

namespace ALRALOR.Shared.Tests.PowerThermal;

public class GovernorPrimitiveTests
{
    [Test]
    public void ResourcesReserveButConsumeOnlyActualWork()
    {
        var stock = GovernorResourceLedgerV03.Create([new() { id = "fuel", massKg = 2 }]);
        var reserved = GovernorResourceLedgerV03.Reserve(stock, "motor", [new() { id = "fuel", massKg = 1.0 }]);
        // Of the 1.0 kg reserved, only the 0.25 kg committed is consumed, so 2 − 0.25 leaves 1.75.
        var committed = GovernorResourceLedgerV03.Commit(reserved, [new() { ownerId = "motor", resources = [new() { id = "fuel", massKg = 0.25 }] }]);
        Assert.That(committed.balances.Single().massKg, Is.EqualTo(1.75));
        Assert.That(stock.originalStock.Single().massKg, Is.EqualTo(2));
        // A further 2.0 kg on top of the 1.0 kg already reserved exceeds the 2 kg stock.
        Assert.Throws<ArgumentOutOfRangeException>(() => GovernorResourceLedgerV03.Reserve(reserved, "other", [new() { id = "fuel", massKg = 2.0 }]));
        // Committing 1.1 kg exceeds the 1.0 kg the owner reserved.
        Assert.Throws<ArgumentOutOfRangeException>(() => GovernorResourceLedgerV03.Commit(reserved, [new() { ownerId = "motor", resources = [new() { id = "fuel", massKg = 1.1 }] }]));
    }

    [Category("LeftOut")]
    [Test]
    public void BufferNoPassiveFlowAndSharedBudget()
    {
        var bank = GovernorFixtureV03.Input("T07").profile.banks.Single();
        // The step is one thirtieth of a second, matching the /30 used for joule budgets in the
        // allocation tests.
        var tx = GovernorBufferBankV03.Create(bank, 100, 0.03333333333333333);
        Assert.That(tx.energyJ, Is.EqualTo(100));
        var transfer = new BufferTransferV03 { id = "flow", ownerId = "owner", otherNodeId = "ship", direction = "out", energyJ = 1, otherTemperatureK = 200 };
        var next = GovernorBufferBankV03.Transfer(tx, transfer);
        Assert.That(next.energyJ, Is.EqualTo(99));
        Assert.That(tx.energyJ, Is.EqualTo(100));
        // The recorded entries must net to zero, so one joule out is matched by one joule in
        // elsewhere.
        Assert.That(next.entries.Sum(x => x.energyJ), Is.Zero);
        transfer.energyJ = 1_000_000_000;
        // The transfer object is reused with its energy raised, and the call is checked against
        // the original 100 J bank.
        Assert.Throws<ArgumentOutOfRangeException>(() => GovernorBufferBankV03.Transfer(tx, transfer));
    }

    [Test]
    public void CompensatedSubUlpHeatIsNotLost()
    {
        double u = 4e11, r = 0;
        // At 4e11 the double spacing is 2^-14, about 6.1e-5, so adding 1e-5 directly would round
        // away each time. The remainder carries what the energy value cannot hold.
        for (int i = 0; i < 10; i++) { var c = GovernorIntegratorV03.IntegrateCompensated("ship", u, r, 9.999999999999999e-06); u = c.energyJ; r = c.remainderJ; }
        // Ten steps of about 1e-5 should add 1e-4 in total once energy and remainder are summed.
        Assert.That(u - 4e11 + r, Is.EqualTo(0.0001).Within(1e-19));
    }

    [Category("LeftOut")]
    [Test]
    public void SignedWaterExchangeHonorsIndependentFrostLatch()
    {
        var i = GovernorFixtureV03.Input("T02");
        var tank = i.profile.waterTanks.Single();
        var s = i.state.waterEnthalpyJByTank.Single();
        // With protection active and the ship at 200 K, the test expects a negative request of −1
        // J to yield no exchange.
        var r = GovernorWaterTankV03.Exchange(new WaterExchangeInputV03 { profile = tank, resources = i.state.resourceMassKg, state = new WaterStateV03 { enthalpyJ = s.enthalpyJ, phase = s.phase }, envelope = new WaterEnvelopeV03 { minTemperatureK = 1, maxTemperatureK = 1000 }, protectionActive = true, shipTemperatureK = 200, seconds = 0.03333333333333333, requestedJ = -1, id = "x", ownerId = "w", shipNodeId = "ship" }).exchangeJ;
        Assert.That(r, Is.Zero);
    }
}
