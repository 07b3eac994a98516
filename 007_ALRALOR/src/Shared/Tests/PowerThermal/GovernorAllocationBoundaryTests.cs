/*
 * Boundary tests for the power-thermal allocation code, each built on the "T07" fixture from
 * GovernorAllocationTests. They check culture-independent number and id canonicalization, equal
 * per-consumer energy when one bank is split into two half-size banks, exact work counters as bank
 * and consumer counts grow, and that committing actual fuel use never drives the reserved ledger
 * balance negative.
 */
using NUnit.Framework;
using System;
using System.Globalization;
using System.Linq;
using ALRALOR.Shared.PowerThermal;
namespace ALRALOR.Shared.Tests.PowerThermal;
public class GovernorAllocationBoundaryTests
{
    [Category("LeftOut")]
    [TestCase("en-US")][TestCase("ru-RU")][TestCase("tr-TR")]
    public void FingerprintsUseJsNumberFormattingAndOrdinalIds(string culture)
    {
        // The process culture is global state, so it is saved here and restored in the finally
        // block even when an assertion throws.
        var previous=CultureInfo.CurrentCulture;
        try
        {
            // ru-RU uses a comma decimal separator and tr-TR has unusual letter casing, so
            // culture-sensitive formatting or comparison would fail under one of them.
            CultureInfo.CurrentCulture=CultureInfo.GetCultureInfo(culture);
            // Expected strings use exponent form at 1e21 and below 1e-6, and plain digits in
            // between, as with 1e20.
            foreach(var p in new[]{ (0.0,"0"),(1e-7,"1e-7"),(0.000001,"0.000001"),(1e20,"100000000000000000000"),(1e21,"1e+21"),(-1.5e-8,"-1.5e-8"),(1000000000000000100.0,"1000000000000000100") })
                Assert.That(GovernorCanonicalV03.Number(p.Item1), Is.EqualTo(p.Item2));
            // An ordinal comparison puts "Z" (0x5A) before "a" (0x61). A case-insensitive or
            // culture-aware comparison would not.
            Assert.That(GovernorCanonicalV03.Lexical("Z","a"), Is.LessThan(0));
            Assert.That(GovernorAllocationV03.Allocate(GovernorAllocationTests.Input("T07")).allocations.Select(x=>x.energyJ), Is.EqualTo(new[]{ 200000.0,400000.0,400000.0 }));
        }
        finally
        {
            CultureInfo.CurrentCulture=previous;
        }
    }
    [Category("LeftOut")]
    [Test] public void SplitAndMergedEquivalentBanksPreservePerConsumerActualEnergy()
    {
        // The split input starts as a round trip of the merged one. Its first bank and a second
        // bank built from it each keep half the energy.
        var merged = GovernorAllocationTests.Input("T07"); var split = GovernorFixtureV03.RoundTrip(merged);
        var bankB = GovernorFixtureV03.RoundTrip(split.banks[0]); bankB.profile.id = "bank-b"; bankB.profile.memberIds = new[]{ "physical-b" };
        split.banks[0].availableJ/=2; bankB.availableJ/=2; split.banks=new[]{ split.banks[0], bankB };
        foreach(var c in split.consumers) c.compatibleBankIds=new[]{ "bank-a", "bank-b" };
        var splitResult = GovernorAllocationV03.Allocate(split); var mergedResult=GovernorAllocationV03.Allocate(merged);
        // Floating-point summation differs between one bank and two, hence the 1e-9 tolerance.
        foreach(var c in merged.consumers) Assert.That(splitResult.allocations.Where(x=>x.consumerId==c.id).Sum(x=>x.energyJ), Is.EqualTo(mergedResult.allocations.Where(x=>x.consumerId==c.id).Sum(x=>x.energyJ)).Within(1e-9));
    }
    [Category("LeftOut")]
    [TestCase(1)][TestCase(4)][TestCase(16)][TestCase(64)] public void ActualCountersAreBoundedByBanksTimesConsumers(int n)
    {
        var profile=GovernorAllocationTests.Input("T07").banks[0].profile;
        // Twice as many consumers as banks. For n=4 that is 8 consumers, 32 compatibility checks
        // and 3·4·8+8+16=120 visits.
        var ids=Enumerable.Range(0,2*n).Select(i=>"consumer-"+i.ToString("D3")).ToArray();
        var bankIds=Enumerable.Range(0,n).Select(i=>"bank-"+i.ToString("D3")).ToArray();
        // Distinct conductances (i+1) give each bank a different profile. Demand equals the total
        // available energy, n banks × 1 J.
        var result=GovernorAllocationV03.Allocate(new AllocationInputV03{demandJ=n,resources=Array.Empty<ResourceAmountV03>(),banks=bankIds.Select((id,i)=>{ var p=GovernorFixtureV03.RoundTrip(profile); p.id=id;p.memberIds=new[]{"physical-"+i};p.compatibleModuleIds=ids;p.conductanceWPerK.value=i+1; return new AllocationBankV03{profile=p,availableJ=1}; }).ToArray(),consumers=ids.Select(id=>new AllocationConsumerV03{id=id,capJ=n,resourceId=null,massKgPerJ=0,compatibleBankIds=bankIds}).ToArray()});
        Assert.That(result.compatibilityChecks,Is.EqualTo(n*ids.Length));
        Assert.That(result.allocationVisits,Is.EqualTo(3*n*ids.Length+2*n+2*ids.Length));
    }
    [Category("LeftOut")]
    [Test] public void ConservativeFractionalReservationsCommitBothNaturalMassSummations()
    {
        for(int denominator=1;denominator<=40;denominator++)
        {
            var input=GovernorAllocationTests.Input("T07");
            // Fuel mass and consumer rates and caps use denominators 97, 31 and 13, which give
            // values that binary doubles cannot store exactly.
            input.resources=new[]{ new ResourceAmountV03{id="fuel",massKg=denominator/97.0} };
            for(int i=0;i<input.consumers.Length;i++){input.consumers[i].resourceId="fuel";input.consumers[i].massKgPerJ=(i+1)/31.0;input.consumers[i].capJ=(i+1)*7/13.0;}
            var result=GovernorAllocationV03.Allocate(input);
            var ledger=GovernorResourceLedgerV03.Create(input.resources);
            foreach(var reservation in result.reservations) ledger=GovernorResourceLedgerV03.Reserve(ledger,reservation.ownerId,reservation.resources);
            foreach(var perBank in new[]{false,true})
            {
                // Actual use is computed two ways: summing per-allocation mass, or multiplying
                // summed energy by the rate. The two can round differently.
                var use=input.consumers.Select(c=>new ResourceReservationV03{ownerId=c.id,resources=new[]{new ResourceAmountV03{id="fuel",massKg=perBank ? result.allocations.Where(a=>a.consumerId==c.id).Sum(a=>a.energyJ*c.massKgPerJ) : result.allocations.Where(a=>a.consumerId==c.id).Sum(a=>a.energyJ)*c.massKgPerJ}}}).ToArray();
                // Either rounding order must leave the single fuel balance at zero or above after
                // the reservations are committed.
                Assert.That(GovernorResourceLedgerV03.Commit(ledger,use).balances.Single().massKg,Is.GreaterThanOrEqualTo(0));
            }
        }
    }
}
