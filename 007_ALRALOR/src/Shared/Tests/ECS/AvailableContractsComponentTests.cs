/*
 * Checks that AvailableContractsComponent and ContractCard start out with empty, zero or false
 * values instead of nulls. It also checks that a ContractCard built with an object initializer
 * reads back the values that were set.
 */
using NUnit.Framework;
using ALRALOR.Shared.ECS.Components;

namespace ALRALOR.Shared.Tests.ECS;

[TestFixture]
public class AvailableContractsComponentTests
{
    [Test]
    public void AvailableContracts_Defaults_EmptyCardsList()
    {
        var component = new AvailableContractsComponent();

        // Cards must be a ready, empty collection, so code can count or add to it without a null
        // check.
        Assert.That(component.Cards, Is.Not.Null);
        Assert.That(component.Cards.Count, Is.EqualTo(0));
        // Station defaults to StationAddress.None, and both millisecond timestamps default to 0.0.
        Assert.That(component.Station, Is.EqualTo(StationAddress.None));
        Assert.That(component.GeneratedAtMs, Is.EqualTo(0.0));
        Assert.That(component.LastRefreshAtMs, Is.EqualTo(0.0));
    }

    [Test]
    public void ContractCard_Defaults_AllFlagsFalse()
    {
        var card = new ContractCard();

        Assert.That(card.IsClassLocked, Is.False);
        Assert.That(card.IsFtueStarter, Is.False);
    }

    [Test]
    public void ContractCard_AuthorName_DefaultEmptyString()
    {
        var card = new ContractCard();

        // Text fields default to string.Empty rather than null, so comparing or displaying them
        // needs no null handling.
        Assert.That(card.AuthorName, Is.EqualTo(string.Empty));
        Assert.That(card.Type, Is.EqualTo(string.Empty));
        Assert.That(card.CargoTypeId, Is.EqualTo(string.Empty));
        Assert.That(card.Level, Is.EqualTo(string.Empty));
    }

    [Test]
    public void ContractCard_RequiredFields_CanBeSet()
    {
        var card = new ContractCard
        {
            ContractId = 1u,
            Type = "cargo",
            Origin = new StationAddress(1, 1),
            Destination = new StationAddress(1, 2),
            CargoTypeId = "potable_water",
            ScuTotal = 4f,
            Reward = 380L,
            Deposit = 0L,
            DeadlineGameTimeS = 900.0,
            Level = "E",
            IsClassLocked = false,
            IsFtueStarter = true,
            AuthorName = "Аврора-диспетчер"
        };

        // Only some of the initialised properties are read back. Type, Deposit, DeadlineGameTimeS,
        // Level, IsClassLocked and AuthorName are set but not asserted.
        Assert.That(card.ContractId, Is.EqualTo(1u));
        Assert.That(card.IsFtueStarter, Is.True);
        Assert.That(card.ScuTotal, Is.EqualTo(4.0f));
        Assert.That(card.CargoTypeId, Is.EqualTo("potable_water"));
        Assert.That(card.Reward, Is.EqualTo(380L));
        // StationAddress is compared by value: a freshly built StationAddress(1, 1) must equal the
        // one stored in the card.
        Assert.That(card.Origin, Is.EqualTo(new StationAddress(1, 1)));
        Assert.That(card.Destination, Is.EqualTo(new StationAddress(1, 2)));
    }
}
