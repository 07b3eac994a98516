using NUnit.Framework;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.Math;

namespace ALRALOR.Shared.Tests.ECS;

// Тесты ECS-компонента ActiveContractComponent — snapshot активного контракта.
// Проверяем default-значения полей (ContractId/CargoTypeId/Deposit и т. д.) для регресса
// на случай если recreate выключит assignment по умолчанию.
[TestFixture]
public class ActiveContractComponentTests
{
    [Test]
    public void ActiveContract_Defaults_AllZeroAndEmptyStrings()
    {
        // Регресс-набор: default каждого поля как сейчас.
        // Если кто-то поменяет instance initializer — упадёт здесь, не на anchor-тесте.
        var contract = new ActiveContractComponent();

        Assert.That(contract.ContractId, Is.EqualTo(0u));
        Assert.That(contract.Type, Is.EqualTo(string.Empty));
        Assert.That(contract.Origin, Is.EqualTo(StationAddress.None));
        Assert.That(contract.Destination, Is.EqualTo(StationAddress.None));
        // Equality with None alone does not prove the flag; IsNone is checked separately so a None
        // with a broken IsNone still fails.
        Assert.That(contract.Origin.IsNone, Is.True);
        Assert.That(contract.CargoTypeId, Is.EqualTo(string.Empty));
        Assert.That(contract.ScuTotal, Is.EqualTo(0f));
        // Reward and Deposit are long, so the expected values are 0L rather than an int literal.
        Assert.That(contract.Reward, Is.EqualTo(0L));
        Assert.That(contract.Deposit, Is.EqualTo(0L));
        // Deadline and accepted time are compared as double 0.0, matching their
        // game-time-in-seconds fields.
        Assert.That(contract.DeadlineGameTimeS, Is.EqualTo(0.0));
        Assert.That(contract.AcceptedAtGameTimeS, Is.EqualTo(0.0));
        Assert.That(contract.Level, Is.EqualTo(string.Empty));
    }

    #region PR-5 FTUE 10.4a — дополнительные поля `IsFtueStarter` и `Deposit`

    [Test]
    public void ActiveContract_IsFtueStarter_DefaultFalse()
    {
        var contract = new ActiveContractComponent();

        // The message records that IsFtueStarter is meant to be copied from
        // ContractCard.IsFtueStarter, so false must be the resting default.
        Assert.That(contract.IsFtueStarter, Is.False,
            "IsFtueStarter копируется из ContractCard.IsFtueStarter в PR-5; default = false.");
    }

    [Test]
    public void ActiveContract_Deposit_DefaultZero()
    {
        // Reward is set to a nonzero value to show Deposit does not follow Reward on construction
        // and stays 0.
        var contract = new ActiveContractComponent { Reward = 380L };

        Assert.That(contract.Deposit, Is.EqualTo(0L));
    }

    #endregion
}
