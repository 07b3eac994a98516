/*
 * Replays a fixture vector through the kernel at a chosen stepping rate. Before every tick it
 * applies the vector's scheduled events and feeds each step's state into the next. It totals
 * useful and outward energy and per-resource consumption, and records a compressed list of state
 * transitions. Receipts are cached by vector id and rate.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Linq;
using NUnit.Framework;
using System.Security.Cryptography;
using ALRALOR.Shared.PowerThermal;
namespace ALRALOR.Shared.Tests.PowerThermal;
sealed class GovernorRunReceiptV03{public int Hz;public double InitialEnergy;public double Useful;public double Outward;public Dictionary<string,double> Consumed=new();public List<GovernorTransitionV03> Transitions=new();public GovernorTickResultV03? Final;}
sealed class GovernorTransitionV03{public double timeSeconds{get;set;}public string mode{get;set;}="";public bool shipCold{get;set;}public bool quietCold{get;set;}public string[] reasons{get;set;}=Array.Empty<string>();public string[] stopped{get;set;}=Array.Empty<string>();}
static class GovernorTrajectoriesV03
{
    /// <summary>
    /// Static and shared across all callers, so a repeated id and rate returns the same receipt
    /// instance rather than a new run.
    /// </summary>
    static readonly Dictionary<string,GovernorRunReceiptV03> Cache=new();
    internal static GovernorRunReceiptV03 Run(string id,int hz)
    {
        var key=id+"/"+hz;if(Cache.TryGetValue(key,out var known))return known;
        // Integer division: at 60 Hz scale is 2, a rate below 30 gives 0, and 45 Hz truncates to
        // 1.
        var input=GovernorFixtureV03.Input(id);var initialEnergy=input.state.shipEnergyJ;var scale=hz/30;
        // Tick counters are expressed at the stepping rate, so scale every counter before stepping.
        input.state.tickIndex*=scale;foreach(var id2 in input.state.moduleStateById)id2.cooldownUntilTick*=scale;
        // Initial masses are captured before any step so consumption can be computed as initial
        // minus final mass per resource id.
        var initialResources=input.state.resourceMassKg.ToDictionary(x=>x.id,x=>x.massKg);
        var receipt=new GovernorRunReceiptV03{Hz=hz,InitialEnergy=initialEnergy};
        // Duration is given in 30 Hz ticks and is multiplied by the same scale, so at 60 Hz a
        // 300-tick vector runs 600 steps.
        var vector=GovernorReplayV03.Vector(id);var ticks=vector.GetProperty("durationTicks").GetInt32()*scale;string previous="";
        for(var i=0;i<ticks;i++)
        {
            GovernorReplayV03.Events(input,id,i,hz);
            var data=GovernorKernelV03.StepWithClock(input,hz);receipt.Useful+=data.packages.Sum(p=>p.usefulOutputJ);receipt.Outward+=data.ledger.outward.Sum(p=>p.energyJ);
            // tickIndex has already advanced, so subtracting one and dividing by hz gives the time
            // at the start of the tick just stepped.
            var transition=new GovernorTransitionV03{timeSeconds=(data.state.tickIndex-1)/(double)hz,mode=data.state.effectiveMode,shipCold=data.state.modeLatches.shipColdProtection,quietCold=data.state.modeLatches.quietColdCooling,reasons=data.decisions.Select(x=>x.reason).ToArray(),stopped=data.state.moduleStateById.Where(x=>x.durabilityStopped||x.thermalStopped).Select(x=>x.id).ToArray()};
            // The signature leaves out timeSeconds, so a transition is recorded only when mode,
            // latches, reasons or the stopped set change. The first tick is always recorded
            // because previous starts empty.
            var signature=JsonSerializer.Serialize(new{transition.mode,transition.shipCold,transition.quietCold,transition.reasons,transition.stopped});
            if(signature!=previous){receipt.Transitions.Add(transition);previous=signature;}input.state=data.state;receipt.Final=data;
        }receipt.Consumed=receipt.Final!.state.resourceMassKg.ToDictionary(x=>x.id,x=>initialResources[x.id]-x.massKg);Cache[key]=receipt;return receipt;
    }
}
