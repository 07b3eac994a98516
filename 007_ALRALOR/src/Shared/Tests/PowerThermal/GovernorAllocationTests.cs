/*
 * Builds allocation inputs from named fixtures and checks what GovernorAllocationV03.Allocate
 * returns. One test pins the energy split for the default fixture. The other reverses the order of
 * banks, consumers and resources and requires an identical result, including its work counters,
 * with those counters kept under size-based bounds.
 */
using System;
using System.Linq;
using System.Text.Json;
using NUnit.Framework;
using ALRALOR.Shared.PowerThermal;

namespace ALRALOR.Shared.Tests.PowerThermal;

public class GovernorAllocationTests
{
    /// <summary>
    /// Converts the fixture's watt ratings into joules for one thirtieth of a second by dividing by
    /// 30. For example, 3000 W gives 100 J. Demand is fixed at 1,000,000 J.
    /// </summary>
    internal static AllocationInputV03 Input(string id = "T07")
    {
        var i = GovernorFixtureV03.Input(id);
        return new AllocationInputV03
        {
            demandJ = 1_000_000,
            banks = [.. i.profile.banks.Select(b => new AllocationBankV03 { profile = b, availableJ = b.outputW.value / 30d })],
            consumers = [.. i.profile.modules.Select(m => new AllocationConsumerV03 { id = m.id, capJ = m.capW.value / 30d, resourceId = m.resourceId, massKgPerJ = m.massKgPerJ.value, compatibleBankIds = m.compatibleBankIds })],
            resources = i.state.resourceMassKg
        };
    }

    [Category("LeftOut")]
    [Test]
    public void SharedPortAllocates200400400kJ()
        => Assert.That(GovernorAllocationV03.Allocate(Input()).allocations.Select(x => x.energyJ), Is.EqualTo(new[] { 200000d, 400000d, 400000d }));

    [Category("LeftOut")]
    [TestCase("T06"), TestCase("T07"), TestCase("T39")]
    public void PermutationsPreserveActualAllocationAndCounters(string id)
    {
        var i = Input(id);
        var expected = GovernorAllocationV03.Allocate(i);
        // The arrays are reversed in place, so the second Allocate call sees the same data in the
        // opposite order.
        Array.Reverse(i.banks); Array.Reverse(i.consumers); Array.Reverse(i.resources);
        var actual = GovernorAllocationV03.Allocate(i);
        // Comparing the JSON text covers every serialized field, including the counters, not just
        // the energy values.
        Assert.That(JsonSerializer.Serialize(actual), Is.EqualTo(JsonSerializer.Serialize(expected)));
        Assert.That(actual.compatibilityChecks, Is.LessThanOrEqualTo(i.banks.Length * i.consumers.Length));
        // For example, with 2 banks and 3 consumers the limit is 18 + 4 + 6 = 28 visits.
        Assert.That(actual.allocationVisits, Is.LessThanOrEqualTo(3 * i.banks.Length * i.consumers.Length + 2 * i.banks.Length + 2 * i.consumers.Length));
    }
}
