/*
 * Checks the governor kernel against a JSON conformance manifest. For each executable T-id it
 * loads that id's record and builds the fixture input, adjusting it for a few ids. It then runs
 * one kernel step, computes every expected metric through Evaluate, and compares each value using
 * the record's operator and tolerance. Some metrics ignore that step and instead run their own
 * allocator, buffer-bank or trajectory checks. The convergence metrics run four trajectories with
 * the arguments 30 and 120, and derive both the measured difference and its limit from those same
 * runs. A second test asserts that the three excluded ids are recorded as NOT_RUN.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using NUnit.Framework;
using ALRALOR.Shared.PowerThermal;
namespace ALRALOR.Shared.Tests.PowerThermal;

using Math = System.Math;
public class GovernorConformanceTests
{
    /// <summary>
    /// Trajectories used by both ConvergenceLimit and ConvergenceMetric; each call to either one
    /// runs all four of them twice.
    /// </summary>
    static readonly string[] TrajectoryIds = new[]{"T05","T30","T08","T25"};
    /// <summary>
    /// Yields T01 to T39 with zero-padded numbers, minus T31, T35 and T36, which leaves 36 ids;
    /// ServiceAndWaterPropulsionRemainExplicitlyNotRun asserts that count.
    /// </summary>
    static IEnumerable<string> ExecutableIds() => Enumerable.Range(1,39).Select(n=>"T"+n.ToString("00")).Where(id=>id!="T31"&&id!="T35"&&id!="T36");
    /// <summary>
    /// Each id from ExecutableIds becomes its own test case, so a failing metric reports the id it
    /// belongs to.
    /// </summary>
    [Category("LeftOut")]
    [TestCaseSource(nameof(ExecutableIds))]
    public void EveryExecutableTIdEvaluatesItsFrozenMetrics(string id)
    {
        // Single throws unless exactly one manifest record carries this id, so a duplicated or
        // missing record errors instead of testing the wrong vector.
        var record=GovernorFixtureV03.Json("conformance/manifest.json").GetProperty("records").EnumerateArray().Single(x=>x.GetProperty("id").GetString()==id);
        // Default input for the id; the lines below may change it or replace it before the step.
        var input=GovernorFixtureV03.Input(id);
        // Ids T06, T07 and T39 must be owned by item F2-G1; their metrics are computed from
        // standalone allocator inputs, not from the kernel step.
        if(id is"T06"or"T07"or"T39") Assert.That(record.GetProperty("owner").GetProperty("item").GetString(),Is.EqualTo("F2-G1"));
        // T20 and T21 are stepped with a 400 K environment; uncoveredHeatStaysInShip sets the same
        // 400 K on its own T20 run, so both runs share that environment.
        if(id is"T20"or"T21") input.environment.temperatureK=400;
        // T24 and T38 discard the fixture input and use a named replay trace as the input instead.
        if(id=="T24") input=GovernorReplayV03.TraceInput("t24-quiet-emergency-source");
        if(id=="T38") input=GovernorReplayV03.TraceInput("t38-shared-resource-order");
        // Exactly one kernel step per id; every metric that reads result judges this one tick.
        var result=GovernorKernelV03.Step(input);
        // Collects each computed value for the JSON receipt written at the end.
        var receipts=new Dictionary<string,object>();
        foreach(var wanted in record.GetProperty("expected").EnumerateArray()){
            // The null-forgiving operator only hides the warning: a JSON null targetId gives a
            // null target, which Evaluate accepts.
            string metric=wanted.GetProperty("metric").GetString()!, target=wanted.GetProperty("targetId").GetString()!;
            // Evaluate may return a bool or a double, depending on the metric.
            object actual=Evaluate(metric,target,input,result);
            // The key is the metric name, plus "/target" when a target exists; Add throws on a
            // repeated key, so a record cannot list the same metric and target twice.
            receipts.Add(metric+(target==null?"":"/"+target),actual);
            // The JSON kind of the expected value decides the comparison: a boolean is checked by
            // equality, anything else is read as a number.
            var value=wanted.GetProperty("value");
            // Boolean expectations ignore tolerance and operator fields.
            if(value.ValueKind is JsonValueKind.True or JsonValueKind.False) Assert.That(actual,Is.EqualTo(value.GetBoolean()),$"{id} {metric}");
            else{
                double got=Convert.ToDouble(actual),expected=value.GetDouble();string tol=wanted.GetProperty("tolerance").GetString()!;
                // energy and mass tolerances scale with the magnitude of the value actually
                // computed, using the mass flag of Conservation for mass. exact means zero slack.
                // The four convergence kinds are all resolved by metric name through
                // ConvergenceLimit, which reruns the trajectories. An unknown kind fails the test.
                double eps=tol switch{"energy"=>GovernorTolerancesV03.Conservation(Math.Abs(got),false),"mass"=>GovernorTolerancesV03.Conservation(Math.Abs(got),true),"exact"=>0,"temperatureConvergence" or "energyConvergence" or "massConvergence" or "transitionTime"=>ConvergenceLimit(metric),_=>throw new AssertionException("Unknown tolerance "+tol)};
                string op=wanted.GetProperty("operator").GetString()!;
                // eps widens each bound outward; for example, lte with expected 10 and eps 0.5
                // accepts anything up to 10.5. An unknown operator fails instead of passing
                // silently.
                switch(op){case"eq":Assert.That(got,Is.EqualTo(expected).Within(eps),$"{id} {metric}");break;case"lte":Assert.That(got,Is.LessThanOrEqualTo(expected+eps),$"{id} {metric}");break;case"gte":Assert.That(got,Is.GreaterThanOrEqualTo(expected-eps),$"{id} {metric}");break;default:throw new AssertionException("Unknown operator "+op);}
            }
        }
        // Confirms that every expected entry produced one receipt.
        Assert.That(receipts.Count,Is.EqualTo(record.GetProperty("expected").GetArrayLength()));
        // Reaching this line means every assertion held, so the receipt is written with status
        // PASS. The owner and interpretation labels depend only on the id.
        TestContext.WriteLine(JsonSerializer.Serialize(new{id,test=nameof(EveryExecutableTIdEvaluatesItsFrozenMetrics),receipts,status="PASS",historical="historical PASS; separate",owner=id is"T06"or"T07"or"T39"?"F2-G1 standalone allocator":"synthetic primitive/kernel fixture",interpretation=id=="T14"?"spec-derived bank-first correction":"none"}));
    }
    /// <summary>
    /// Energy is accepted when the absolute ledger residual stays within the conservation tolerance
    /// computed from energy throughput.
    /// </summary>
    static bool EnergyOkay(GovernorTickResultV03 r)=>Math.Abs(r.ledger.energyResidualJ)<=GovernorTolerancesV03.Conservation(r.ledger.energyThroughputJ,false);
    /// <summary>
    /// Negative internal-transfer entries on the bank node are energy leaving the bank; negating
    /// their sum gives a positive output. For example, entries of -3 J and -2 J give 5 J.
    /// </summary>
    static double BankOutput(GovernorTickResultV03 r,string id)=>-r.ledger.entries.Where(e=>e.nodeId==id&&e.kind=="internal-transfer"&&e.energyJ<0).Sum(e=>e.energyJ);
    /// <summary>
    /// Maps a metric name to a bool or a number. Metrics that read i and r judge the single step
    /// from the test. bufferOutJ, allocationJ, permutationInvariant, allocatorBound and
    /// constrainedBankFirst instead rebuild allocator inputs for T06, T07 or T39.
    /// generatorLossesPreserved, bufferBeforeHeater and restartHysteresis run their own fixtures.
    /// permutationInvariant reverses banks, consumers and resources in place and requires identical
    /// serialized allocations. Targeted sums return 0 when nothing matches. An unknown name throws
    /// UNEXECUTED_VECTOR, so a manifest metric without an evaluator fails rather than being
    /// skipped.
    /// </summary>
    static object Evaluate(string metric,string? target,GovernorTickInputV03 i,GovernorTickResultV03 r)=>metric switch{
        "energyConserved"=>EnergyOkay(r),
        "bufferFlowsZero"=>r.state.bufferEnergyJByBank.Length==0&&!r.ledger.entries.Any(e=>i.profile.banks.Any(b=>b.id==e.nodeId)),
        "releaseStopsAtTarget"=>GovernorIntegratorV03.ShipTemperature(i.profile,r.state.shipEnergyJ,r.state.shipEnergyRemainderJ)<=i.profile.modes.normalTargetK.value&&r.state.bufferEnergyJByBank.All(b=>b.energyJ>=0),
        "shipCoolingFirst"=>r.packages.Any(p=>p.pickupShipJ>0)&&r.packages.All(p=>p.pickupByBank.Length==0),
        "noPassiveTransfer"=>new Func<bool>(()=>{var t=GovernorBufferBankV03.Create(i.profile.banks.Single(),i.state.bufferEnergyJByBank.Single().energyJ,1.0/30);return t.inputJ==0&&t.outputJ==0&&t.entries.Length==0&&t.energyJ==t.originalEnergyJ;})(),
        "bufferOutJ"=>GovernorAllocationV03.Allocate(GovernorAllocationTests.Input("T06")).allocations.Where(a=>a.bankId==target).Sum(a=>a.energyJ),
        "allocationJ"=>GovernorAllocationV03.Allocate(GovernorAllocationTests.Input("T07")).allocations.Where(a=>a.consumerId==target).Sum(a=>a.energyJ),
        "permutationInvariant"=>new Func<bool>(()=>{var a=GovernorAllocationTests.Input("T07");var first=GovernorAllocationV03.Allocate(a);Array.Reverse(a.banks);Array.Reverse(a.consumers);Array.Reverse(a.resources);return JsonSerializer.Serialize(first)==JsonSerializer.Serialize(GovernorAllocationV03.Allocate(a));})(),
        "resourceNonnegative"=>r.state.resourceMassKg.All(x=>x.massKg>=0)&&r.ledger.resources.All(x=>Math.Abs(x.residualKg)<=GovernorTolerancesV03.Conservation(x.throughputKg,true)),
        "h2OffAtFloor"=>r.packages.All(p=>i.profile.modules.Single(m=>m.id==p.moduleId).kind!="h2-cooler")&&r.decisions.Any(d=>d.reason=="temperature-head"),
        "noIdleConsumption"=>r.packages.Length==0&&JsonSerializer.Serialize(r.state.resourceMassKg)==JsonSerializer.Serialize(i.state.resourceMassKg)&&r.state.electricalChargeJ==i.state.electricalChargeJ,
        "activeClosedInHotEnvironment"=>i.profile.surfaces.Where(s=>s.kind=="active"&&s.closable).All(s=>!r.state.surfaceDeploymentById.Single(x=>x.id==s.id).deployed)&&r.packages.Length==0,
        "passiveExchangeSigned"=>r.ledger.entries.Where(e=>e.ownerId=="surface"&&e.nodeId=="ship").Sum(e=>e.energyJ)>0,
        "tiAreaSingleOwner"=>new Func<bool>(()=>{var tiSurfaces=i.profile.thermoinverters.SelectMany(t=>t.surfaceIds).ToArray();var expected=i.profile.surfaces.Where(s=>s.thermoinverterId==null&&r.state.surfaceDeploymentById.Single(x=>x.id==s.id).deployed).Sum(s=>GovernorIntegratorV03.SignedRadiation(s,GovernorIntegratorV03.ShipTemperature(i.profile,i.state.shipEnergyJ,0),i.environment.temperatureK,1.0/30));var actual=-r.ledger.entries.Where(e=>e.ownerId=="surface"&&e.nodeId=="ship").Sum(e=>e.energyJ);return tiSurfaces.Distinct().Count()==tiSurfaces.Length&&Math.Abs(actual-expected)<=1e-6;})(),
        "noNonpositiveCooling"=>r.packages.Where(p=>i.profile.modules.Single(m=>m.id==p.moduleId).kind=="thermoinverter").All(p=>p.pickupShipJ+p.pickupByBank.Sum(b=>b.energyJ)>p.hostHeatJ),
        "generatorLossesPreserved"=>new Func<bool>(()=>{var g=GovernorFixtureV03.Input("T13");g.state.electricalChargeJ=0;var r=GovernorKernelV03.Step(g);double output=r.ledger.entries.Where(e=>e.ownerId=="generator-source"&&e.kind=="external-input").Sum(e=>e.energyJ);double electrical=r.ledger.entries.Where(e=>e.ownerId=="generator-source"&&e.nodeId=="electrical").Sum(e=>e.energyJ),ship=r.ledger.entries.Where(e=>e.ownerId=="generator-source"&&e.nodeId=="ship").Sum(e=>e.energyJ),outward=r.ledger.outward.Where(e=>e.ownerId=="generator-source").Sum(e=>e.energyJ);return output>0&&Math.Abs(output-electrical-ship-outward)<1e-6&&EnergyOkay(r);})(),
        "bufferBeforeHeater"=>new Func<bool>(()=>{var g=GovernorFixtureV03.Input("T14");g.state.modeLatches.shipColdProtection=true;g.state.shipEnergyJ=g.profile.modes.coldOffK.value*g.profile.ship.heatCapacityJPerK.value-.125;var r=GovernorKernelV03.Step(g);return !r.packages.Any(p=>p.moduleId=="heater")&&g.state.bufferEnergyJByBank[0].energyJ-r.state.bufferEnergyJByBank[0].energyJ==.125&&EnergyOkay(r);})(),
        "noSpontaneousWarming"=>r.state.shipEnergyJ==i.state.shipEnergyJ&&r.state.shipEnergyRemainderJ==i.state.shipEnergyRemainderJ&&r.state.bufferEnergyJByBank.Length==0,
        "tankProtectionIndependent"=>r.decisions.Any(d=>d.moduleId=="water-tank"&&d.reason=="tank-cold-protection")&&r.packages.Any(p=>p.moduleId=="cooler"&&p.usefulOutputJ>0)&&!r.state.modeLatches.shipColdProtection,"actualPowerOnly"=>Math.Abs(i.state.electricalChargeJ-r.state.electricalChargeJ-r.packages.Sum(p=>p.electricJ))<1e-9,
        "originalBufferStockOnly"=>i.profile.banks.All(b=>BankOutput(r,b.id)<=i.state.bufferEnergyJByBank.Single(x=>x.id==b.id).energyJ)&&CheckBankLateBudget(),"lateCaptureRemainingBudgetOnly"=>CheckBankLateBudget(),
        "quietDebtAccepted"=>r.state.effectiveMode=="Quiet"&&r.state.bufferEnergyJByBank.Single().energyJ>0&&!r.packages.Any(p=>p.moduleId=="cooler"),
        "uncoveredHeatStaysInShip"=>new Func<bool>(()=>{var h=GovernorFixtureV03.Input("T20");h.environment.temperatureK=400;var quiet=GovernorKernelV03.Step(h);return r.state.bufferEnergyJByBank.Single().energyJ==i.profile.banks.Single().capacityJ.value&&r.state.shipEnergyJ>quiet.state.shipEnergyJ;})(),
        "coldH2Only"=>r.state.effectiveMode=="Quiet"&&r.packages.Any(p=>p.moduleId=="cooler"&&p.resourceKg.Sum(x=>x.massKg)>0)&&i.profile.hydrogenCoolers.Where(h=>r.packages.Any(p=>p.moduleId==h.moduleId)).All(h=>h.mode=="cold"),
        "criticalStopsOwnModule"=>r.state.moduleStateById.Single(m=>m.id=="cooler").thermalStopped&&r.decisions.Any(d=>d.moduleId=="cooler"&&d.reason=="critical-hot-stop")&&!r.packages.Any(p=>p.moduleId=="cooler"),
        "emergencyGeneratorNoCharge"=>r.state.effectiveMode=="Quiet"&&r.state.electricalChargeJ==0&&r.ledger.entries.Any(e=>e.ownerId=="generator-source"&&e.nodeId=="electrical"&&e.energyJ>0)&&EnergyOkay(r),
        "normalRecoveryPreservesState"=>r.state.effectiveMode=="Normal"&&r.state.quietEntryTemperatureK==i.state.quietEntryTemperatureK&&r.state.quietHoldTemperatureK==i.state.quietHoldTemperatureK&&r.state.tickIndex==i.state.tickIndex+1,
        "militaryHotOverride"=>r.state.effectiveMode=="Combat"&&r.packages.Any(p=>p.moduleId=="payload")&&GovernorModesV03.ThermalFactor(i.profile,"Combat",i.profile.modules.Single(m=>m.id=="payload"),690).factor==1,
        "hullModePermission"=>r.state.effectiveMode=="Normal"&&r.decisions.Any(d=>d.reason=="mode-not-permitted"),"incompatibleBandsExplicit"=>r.decisions.Any(d=>d.moduleId=="high-temp-only"&&d.reason=="incompatible-thermal-bands"),
        "failureBudgetRespected"=>r.trace.actualFailureChecks==1&&r.state.failureChecks.actualCheckCount==i.state.failureChecks.actualCheckCount+1&&r.state.rng.state==GovernorProtectionV03.NextXorshift32((uint)i.state.rng.state)&&r.state.moduleStateById.Single().durabilityStopped,
        "restartHysteresis"=>new Func<bool>(()=>{var run=GovernorTrajectoriesV03.Run("T30",30);return run.Transitions.First().stopped.Contains("cooler")&&run.Transitions.Any(t=>t.reasons.Contains("restart-hysteresis"))&&run.Transitions.Last().stopped.Length==0;})(),
        "outwardSingleOwner"=>r.ledger.outward.Length!=0&&r.ledger.outward.Select(p=>p.id).Distinct().Count()==r.ledger.outward.Length&&Math.Abs(r.packages.SelectMany(p=>p.outward).Sum(p=>p.energyJ)-r.ledger.outward.Sum(p=>p.energyJ))<1e-6,
        "noWaterPropulsionOrReserve"=>i.profile.modules.Length==0&&r.packages.Length==0&&r.state.resourceMassKg.Length==0&&r.state.bufferEnergyJByBank.Length==0,
        "shipPickupJ"=>r.packages.Sum(p=>p.pickupShipJ),"electricalWorkJ"=>r.packages.Where(p=>p.moduleId==target).Sum(p=>p.electricJ),
        "outwardJ"=>r.ledger.outward.Where(p=>p.ownerId==i.profile.thermoinverters.Single(t=>t.id==target).moduleId).Sum(p=>p.energyJ),"coolerConsumedKg"=>r.packages.Where(p=>p.moduleId==target).SelectMany(p=>p.resourceKg).Sum(x=>x.massKg),
        "constrainedBankFirst"=>CheckConstrained(),
        "allocatorBound"=>new Func<bool>(()=>{var a=GovernorAllocationTests.Input("T39");var r=GovernorAllocationV03.Allocate(a);return r.compatibilityChecks==a.banks.Length*a.consumers.Length&&!(r.allocationVisits>3*a.banks.Length*a.consumers.Length+2*(a.banks.Length+a.consumers.Length));})(),
        "resourceDifferenceKg" or "noCoarseStepAdvantage" or "discreteTransitionsEqual" or "transitionTimeDifferenceS" or "temperatureDifferenceK" or "cumulativeEnergyDifferenceJ"=>ConvergenceMetric(metric),
        _=>throw new AssertionException("UNEXECUTED_VECTOR: no metric evaluator for "+metric)
    };
    /// <summary>
    /// Builds its own bank from the T05 profile and ignores the kernel step, so
    /// originalBufferStockOnly and lateCaptureRemainingBudgetOnly both depend on this fixed
    /// sequence.
    /// </summary>
    static bool CheckBankLateBudget(){
        // Starts the bank with 5 J and a third argument of 1.
        var a=GovernorBufferBankV03.Create(GovernorFixtureV03.Input("T05").profile.banks.Single(),5,1);
        // First transfer: all 5 J leave toward the ship, emptying the bank.
        a=GovernorBufferBankV03.Transfer(a,new BufferTransferV03{id="release",ownerId="owner",otherNodeId="ship",direction="out",energyJ=5,otherTemperatureK=250});
        // Second transfer: 10 J enter, so the bank holds 0 + 10 = 10 J and has moved 5 + 10 = 15 J
        // in total.
        a=GovernorBufferBankV03.Transfer(a,new BufferTransferV03{id="late",ownerId="owner",otherNodeId="ship",direction="in",energyJ=10,otherTemperatureK=600});
        // A third transfer is required to be rejected with ArgumentOutOfRangeException; its result
        // is discarded, so a keeps the state after the second transfer.
        bool reusedTime=false;try{GovernorBufferBankV03.Transfer(a,new BufferTransferV03{id="reuse",ownerId="owner",otherNodeId="ship",direction="out",energyJ=1,otherTemperatureK=250});}catch(ArgumentOutOfRangeException){reusedTime=true;}
        // Passes only when the traced totals hold exactly (10 J held, 15 J moved) and the third
        // transfer was refused.
        return a.energyJ==10&&a.inputJ+a.outputJ==15&&reusedTime;
    }
    /// <summary>
    /// Checks that a bank only some consumers can use is drained before a bank every consumer can
    /// use.
    /// </summary>
    static bool CheckConstrained(){
        // Index 0 becomes z-constrained and index 1 a-flexible, so alphabetical ordering alone
        // would favour the flexible bank. Consumer links to bank-a map to z-constrained and every
        // other link maps to a-flexible. The demand is set to 666666.666…, twice the 333333.333…
        // expected from the constrained bank.
        var a=GovernorAllocationTests.Input("T39");a.banks[0].profile.id="z-constrained";a.banks[1].profile.id="a-flexible";foreach(var c in a.consumers)c.compatibleBankIds=c.compatibleBankIds.Select(id=>id=="bank-a"?"z-constrained":"a-flexible").ToArray();a.demandJ=666666.6666666666;var r=GovernorAllocationV03.Allocate(a);
        // Single requires exactly one allocation from z-constrained, equal to half the demand
        // within 1e-7, and cooler-10 must receive nothing from a-flexible.
        return Math.Abs(r.allocations.Single(x=>x.bankId=="z-constrained").energyJ-333333.3333333333)<1e-7&&r.allocations.Where(x=>x.bankId=="a-flexible").All(x=>x.consumerId!="cooler-10");
    }
    /// <summary>
    /// Computes the allowed difference for a convergence metric as the largest limit over the four
    /// trajectories.
    /// </summary>
    static double ConvergenceLimit(string metric){
        // Temperature allows 0.020 K plus 0.5% of the fine run's temperature change, where a
        // change below 1 K counts as 1 K. For example, a 2 K change gives 0.020 + 0.005 × 2 =
        // 0.030 K, and a 0.3 K change gives 0.025 K. The energy and resource limits add 0.5% of
        // the largest change or consumption. With no resources, DefaultIfEmpty yields 0, and the
        // floor of 1e-6 gives 1e-9 + 5e-9. Transition times allow 1/30 s. Any other metric throws.
        double maximum=0;foreach(string id in TrajectoryIds){var x=GovernorTrajectoriesV03.Run(id,30);var y=GovernorTrajectoriesV03.Run(id,120);double capacity=GovernorFixtureV03.Input(id).profile.ship.heatCapacityJPerK.value;double value=metric switch{"temperatureDifferenceK"=>.020+.005*Math.Max(1,Math.Abs((y.Final.state.shipEnergyJ-y.InitialEnergy)/capacity)),"cumulativeEnergyDifferenceJ"=>.001+.005*Math.Max(Math.Abs(x.Final.state.shipEnergyJ-x.InitialEnergy),Math.Max(Math.Abs(y.Final.state.shipEnergyJ-y.InitialEnergy),y.Outward)),"resourceDifferenceKg"=>1e-9+.005*Math.Max(1e-6,y.Consumed.Values.DefaultIfEmpty().Max()),"transitionTimeDifferenceS"=>1.0/30,_=>throw new AssertionException(metric)};maximum=Math.Max(maximum,value);}
        return maximum;
    }
    /// <summary>
    /// Returns the largest difference between the 30 and 120 runs over all trajectories, or, for
    /// the two ordering metrics, whether every trajectory met its condition.
    /// </summary>
    static object ConvergenceMetric(string metric){
        // order starts true and is combined with &=, so a single failing trajectory makes the
        // result false.
        double maximum=0;bool order=true;
        // Reruns the same trajectories as ConvergenceLimit, so the measured difference and its
        // limit come from identical runs.
        foreach(string id in TrajectoryIds){var x=GovernorTrajectoriesV03.Run(id,30);var y=GovernorTrajectoriesV03.Run(id,120);double capacity=GovernorFixtureV03.Input(id).profile.ship.heatCapacityJPerK.value;
            // Resource differences index the 120 run by every key of the 30 run, so the two runs
            // must report the same resources or the indexer throws. Transition times are compared
            // pairwise after asserting equal counts. Discrete transitions compare serialized mode,
            // cold flags, reasons and stopped modules in order. noCoarseStepAdvantage lets the 30
            // run's useful output exceed the 120 run's only by the cumulative energy limit.
            switch(metric){case"temperatureDifferenceK":maximum=Math.Max(maximum,Math.Abs(x.Final.state.shipEnergyJ-y.Final.state.shipEnergyJ)/capacity);break;case"cumulativeEnergyDifferenceJ":maximum=Math.Max(maximum,Math.Abs((x.Final.state.shipEnergyJ-x.InitialEnergy)-(y.Final.state.shipEnergyJ-y.InitialEnergy)));break;case"resourceDifferenceKg":maximum=Math.Max(maximum,x.Consumed.Keys.Select(k=>Math.Abs(x.Consumed[k]-y.Consumed[k])).DefaultIfEmpty().Max());break;case"transitionTimeDifferenceS":Assert.That(x.Transitions.Count,Is.EqualTo(y.Transitions.Count));maximum=Math.Max(maximum,x.Transitions.Select((t,n)=>Math.Abs(t.timeSeconds-y.Transitions[n].timeSeconds)).DefaultIfEmpty().Max());break;case"discreteTransitionsEqual":order&=x.Transitions.Count==y.Transitions.Count&&x.Transitions.Select(t=>JsonSerializer.Serialize(new{t.mode,t.shipCold,t.quietCold,t.reasons,t.stopped})).SequenceEqual(y.Transitions.Select(t=>JsonSerializer.Serialize(new{t.mode,t.shipCold,t.quietCold,t.reasons,t.stopped})));break;case"noCoarseStepAdvantage":order&=x.Useful<=y.Useful+.001+.005*Math.Max(Math.Abs(x.Final.state.shipEnergyJ-x.InitialEnergy),Math.Max(Math.Abs(y.Final.state.shipEnergyJ-y.InitialEnergy),y.Outward));break;default:throw new AssertionException(metric);}
        }
        // The two ordering metrics return a bool; every other metric returns the maximum as a
        // number.
        return metric is"discreteTransitionsEqual"or"noCoarseStepAdvantage"?order:maximum;
    }
    /// <summary>
    /// Asserts 36 executable ids, and checks the excluded records: T31 must have scope IN and T35
    /// and T36 scope OUT, all with status NOT_RUN, so adding an id to the exclusions without
    /// updating the manifest fails.
    /// </summary>
    [Category("LeftOut")]
    [Test] public void ServiceAndWaterPropulsionRemainExplicitlyNotRun(){var records=GovernorFixtureV03.Json("conformance/manifest.json").GetProperty("records").EnumerateArray().ToArray();Assert.That(ExecutableIds().Count(),Is.EqualTo(36));foreach(string id in new[]{"T31","T35","T36"}){var r=records.Single(x=>x.GetProperty("id").GetString()==id);Assert.That(r.GetProperty("scope").GetString(),Is.EqualTo(id=="T31"?"IN":"OUT"));Assert.That(r.GetProperty("status").GetString(),Is.EqualTo("NOT_RUN"));}}
}
