/*
 * Checks that a new WalletComponent starts with zero balance, reserved deposit and
 * completed-contract count, and that WalletInvariants.AssertValid throws InvalidOperationException
 * for each broken rule but accepts a consistent wallet.
 */
using System;
using NUnit.Framework;
using ALRALOR.Shared.ECS.Components;

namespace ALRALOR.Shared.Tests.ECS;

/// <summary>
/// ADR-0050: warden WalletComponent — defaults + AssertValid local invariants.
/// Persist round-trip / apply-loop / events covered в Network-side integration tests.
/// </summary>
[TestFixture]
public class WalletComponentTests
{
    [Test]
    public void Wallet_Defaults_AllZero()
    {
        var wallet = new WalletComponent();
        Assert.That(wallet.CreditsBalance, Is.EqualTo(0L));
        Assert.That(wallet.CreditsReservedDeposit, Is.EqualTo(0L));
        Assert.That(wallet.ContractsCompletedTotal, Is.EqualTo(0));
    }

    [Test]
    public void Wallet_AssertValid_NegativeBalance_Throws()
    {
        var wallet = new WalletComponent { CreditsBalance = -1 };
        Assert.Throws<InvalidOperationException>(() => WalletInvariants.AssertValid(wallet));
    }

    [Test]
    public void Wallet_AssertValid_NegativeReservedDeposit_Throws()
    {
        // A positive balance keeps this case apart from the negative-balance failure.
        var wallet = new WalletComponent { CreditsBalance = 100, CreditsReservedDeposit = -1 };
        Assert.Throws<InvalidOperationException>(() => WalletInvariants.AssertValid(wallet));
    }

    [Test]
    public void Wallet_AssertValid_ReservedExceedsBalance_Throws()
    {
        // Both values are non-negative, so only the reserve-above-balance rule (200 > 100) can
        // throw here.
        var wallet = new WalletComponent { CreditsBalance = 100, CreditsReservedDeposit = 200 };
        Assert.Throws<InvalidOperationException>(() => WalletInvariants.AssertValid(wallet));
    }

    [Test]
    public void Wallet_AssertValid_NegativeContractsCompleted_Throws()
    {
        // Balance and reserve keep their zero defaults, so the negative count is the only field
        // that differs.
        var wallet = new WalletComponent { ContractsCompletedTotal = -1 };
        Assert.Throws<InvalidOperationException>(() => WalletInvariants.AssertValid(wallet));
    }

    [Test]
    public void Wallet_AssertValid_HappyPath_NoThrow()
    {
        // 200 reserved out of 1000 with 5 contracts satisfies every rule the failing cases above
        // break.
        var wallet = new WalletComponent
        {
            CreditsBalance = 1000,
            CreditsReservedDeposit = 200,
            ContractsCompletedTotal = 5
        };
        Assert.DoesNotThrow(() => WalletInvariants.AssertValid(wallet));
    }
}
