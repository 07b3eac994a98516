/*
 * Applies per-tick thermal and durability protection to module states, and keeps a resource
 * reservation ledger. Apply walks module states in ordinal id order and copies each one. It
 * decides stops and restarts from the temperature t and emits a decision for each stop or blocked
 * restart. One xorshift32 state and one shared exposure accumulator run through all modules, so
 * that order fixes which random draw each module gets. The ledger side validates stock, adds each
 * reservation by re-checking the whole ledger, and commits consumption into balances, entries and
 * an audit.
 */
#pragma warning restore CS8669
using System;
using System.Collections.Generic;
using System.Linq;
namespace ALRALOR.Shared.PowerThermal;

using Math = System.Math;
/// <summary>
/// The profile and result records are plain settable property bags. Numeric settings arrive as
/// SiValueV03, and the protection code reads only their value.
/// </summary>
public sealed class GovernorProfileElectricalLoadsV03 { public string id { get; set; } public string moduleId { get; set; } public SiValueV03 standbyW { get; set; } public SiValueV03 maxInputW { get; set; } }
public sealed class GovernorProfileResourcesV03 { public string id { get; set; } public string species { get; set; } public SiValueV03 capacityKg { get; set; } public SiValueV03 maxFlowKgPerS { get; set; } }
public sealed class GovernorProfileThermoinvertersV03 { public string id { get; set; } public string moduleId { get; set; } public string[] surfaceIds { get; set; } public SiValueV03 cop { get; set; } public SiValueV03 maxColdSideW { get; set; } public SiValueV03 maxHotTemperatureK { get; set; } public SiValueV03 auxHostHeatFraction { get; set; } }
public sealed class GovernorProfileHydrogenCoolersV03 { public string id { get; set; } public string moduleId { get; set; } public string resourceId { get; set; } public string mode { get; set; } public SiValueV03 floorK { get; set; } public GovernorProfileHydrogenCoolersSpecificExportByTemperatureV03[] specificExportByTemperature { get; set; } }
public sealed class GovernorProfileHydrogenCoolersSpecificExportByTemperatureV03 { public SiValueV03 temperatureK { get; set; } public SiValueV03 specificEnergyJPerKg { get; set; } }
public sealed class GovernorProfileModesV03 { public string[] allowed { get; set; } public SiValueV03 normalTargetK { get; set; } public SiValueV03 coldOnK { get; set; } public SiValueV03 coldOffK { get; set; } public SiValueV03 quietOnK { get; set; } public SiValueV03 quietOffK { get; set; } public SiValueV03 quietUpperK { get; set; } public SiValueV03 coldMarginK { get; set; } public SiValueV03 hotMarginK { get; set; } public SiValueV03 separationK { get; set; } public string[] vitalModuleIds { get; set; } public SiValueV03 vitalMinK { get; set; } public SiValueV03 vitalMaxK { get; set; } public SiValueV03 quietEmergencyChargeFraction { get; set; } }
public sealed class GovernorProfileFailurePolicyV03 { public string rngAlgorithm { get; set; } public string firstNegativePolicy { get; set; } public SiValueV03 checkIntervalSeconds { get; set; } public SiValueV03 probabilityPerCheck { get; set; } public string restartPolicy { get; set; } }
public sealed class GovernorProfileNumericalV03 { public SiValueV03 maxTickDeltaK { get; set; } public SiValueV03 minEnvironmentK { get; set; } public SiValueV03 maxEnvironmentK { get; set; } public SiValueV03 maxExternalHeatingW { get; set; } public SiValueV03 maxExternalCoolingW { get; set; } }
public sealed class SiValueV03 { public double value { get; set; } public string unit { get; set; } public string kind { get; set; } public string? sourceRef { get; set; } public double[]? candidateRange { get; set; } public string? derivation { get; set; } }
public sealed class GovernorPropulsionGrantV03 { public string moduleId { get; set; } public double requestedJ { get; set; } public double grantedJ { get; set; } public string reason { get; set; } }
public sealed class GovernorPropulsionLimitV03 { public string moduleId { get; set; } public double requestedJ { get; set; } public double capacityJ { get; set; } public string reason { get; set; } }
public sealed class ProtectionResultV03 { public GovernorModuleStateV03[] modules { get; set; } public GovernorStateFailureChecksV03 failureChecks { get; set; } public GovernorStateRngV03 rng { get; set; } public GovernorDecisionV03[] decisions { get; set; } public int actualFailureChecks { get; set; } }
public static class GovernorProtectionV03 {
    /// <summary>
    /// Rounds halves up, as JavaScript's Math.round does, so 2.5 gives 3 where Math.Round's default
    /// to-even rule gives 2. Here it is only applied to positive cooldown lengths.
    /// </summary>
    private static double RoundPositiveLikeJavaScript(double value) { double floor = Math.Floor(value); return value - floor >= 0.5 ? floor + 1.0 : floor; }
    /// <summary>
    /// One xorshift32 step with shifts 13, 17 and 5. The result is both the new state and the raw
    /// draw, which callers divide by 2^32 to get a value in [0, 1).
    /// </summary>
    public static uint NextXorshift32(uint state) { uint x = state ^ (state << 13); x = x ^ (x >> 17); return x ^ (x << 5); }
    /// <summary>
    /// Reports without evaluating anything. Each module's existing stop reasons become one decision
    /// apiece, deduplicated and ordinally sorted. Failure checks and RNG are copied unchanged, and
    /// zero checks are counted.
    /// </summary>
    internal static ProtectionResultV03 ApplyExternal(GovernorStateV03 s) {
        var decisions = new List<GovernorDecisionV03>();
        var modules = new List<GovernorModuleStateV03>();
        foreach (var previous in s.moduleStateById.OrderBy(x=>x.id, StringComparer.Ordinal)) {
            var next = GovernorSchemaV03.Copy(previous);
            var distinctReasons = next.stopReasons.Distinct(StringComparer.Ordinal).OrderBy(x=>x, StringComparer.Ordinal);
            foreach (var reason in distinctReasons) decisions.Add(new GovernorDecisionV03 { id = "protection:" + next.id + ":" + reason, moduleId = next.id, stage = "0", reason = reason, requestedJ = 0, actualJ = 0 });
            modules.Add(next);
        }
        return new ProtectionResultV03 { modules = modules.ToArray(), failureChecks = GovernorSchemaV03.Copy(s.failureChecks), rng = GovernorSchemaV03.Copy(s.rng), decisions = decisions.ToArray(), actualFailureChecks = 0 };
    }
    /// <summary>
    /// t is compared against each module's kelvin thresholds. tickHz makes each tick 1/tickHz
    /// seconds for exposure, and sets cooldown lengths in ticks.
    /// </summary>
    public static ProtectionResultV03 Apply(GovernorProfileV03 p, GovernorStateV03 s, double t, int tickHz) {
        // The checked cast throws OverflowException if the stored RNG state doesn't fit a uint.
        // exposure is one accumulator shared by all modules, separate from each module's own
        // exposure seconds.
        uint rng = checked((uint)s.rng.state); int checks = 0; double exposure = s.failureChecks.emergencyExposureSeconds; double actual = s.failureChecks.actualCheckCount;
        var decisions = new List<GovernorDecisionV03>();
        void emit(string reason, ModuleProfileV03 m) { decisions.Add(new GovernorDecisionV03 { id = "protection:" + m.id + ":" + reason, moduleId = m.id, stage = "0", reason = reason, requestedJ = 0, actualJ = 0 }); }
        var modules = new List<GovernorModuleStateV03>();
        foreach (var previous in s.moduleStateById.OrderBy(x=>x.id, StringComparer.Ordinal)) {
            // Single throws unless the profile has exactly one module with this id. Copy leaves
            // the input state untouched.
            var m = p.modules.Single(x=>x.id==previous.id); var next = GovernorSchemaV03.Copy(previous);
            bool tempOk = t >= m.temperatures.restartColdK.value && t <= m.temperatures.restartHotK.value;
            // Restart needs authorization, a passed cooldown tick and t inside the inclusive
            // restart band, checked in that order, so only the first blocking reason is emitted. A
            // restart removes just the two critical stop reasons.
            if (next.thermalStopped) {
                if (!next.restartAuthorized) emit("restart-unauthorized", m);
                else if (s.tickIndex < next.cooldownUntilTick) emit("cooldown", m);
                else if (!tempOk) emit("restart-hysteresis", m);
                else { next.thermalStopped = false; next.stopReasons = next.stopReasons.Where(x=>x!="critical-hot-stop"&&x!="critical-cold-stop").ToArray(); }
            }
            // This runs after the restart step, so a module restarted this tick is stopped again
            // at once if t is still critical. Hot is tested before cold, so one tick adds at most
            // one of the two.
            if (!next.thermalStopped && t >= m.temperatures.criticalHighK.value) { next.thermalStopped = true; next.stopReasons = next.stopReasons.Concat(new[]{"critical-hot-stop"}).Distinct(StringComparer.Ordinal).ToArray(); emit("critical-hot-stop", m); }
            else if (!next.thermalStopped && t <= m.temperatures.criticalLowK.value) { next.thermalStopped = true; next.stopReasons = next.stopReasons.Concat(new[]{"critical-cold-stop"}).Distinct(StringComparer.Ordinal).ToArray(); emit("critical-cold-stop", m); }
            // A durability restart passes the same three gates and then one random check, which
            // always consumes a draw and counts as a check.
            if (next.durabilityStopped) {
                if (!next.restartAuthorized) emit("restart-unauthorized", m);
                else if (s.tickIndex < next.cooldownUntilTick) emit("cooldown", m);
                else if (!tempOk) emit("restart-hysteresis", m);
                else {
                    rng = NextXorshift32(rng); checks++; actual++;
                    // The recovery chance drops as durability goes negative: R = -0.3 gives 0.7, R
                    // >= 0 gives 1, and R <= -1 gives 0. A draw in [0, 1) always passes at 1 and
                    // never at 0.
                    double p_recovery = Math.Max(0.0, Math.Min(1.0, 1.0 - Math.Max(0.0, -next.durabilityR)));
                    if (((double)rng / 4294967296.0) < p_recovery) { next.durabilityStopped = false; next.stopReasons = next.stopReasons.Where(x=>x!="durability-failure").ToArray(); }
                    else emit("durability-failure", m);
                }
            }
            else if (next.durabilityR < 0.0) {
                // Each tick below zero adds 1/tickHz seconds to this module's exposure and to the
                // shared accumulator. Only the shared one decides when a check is due.
                double ex = next.emergencyExposureSeconds + 1.0 / tickHz; exposure += 1.0 / tickHz;
                bool first = next.firstNegativeCrossing; double interval = p.failurePolicy.checkIntervalSeconds.value;
                // The epsilon absorbs summing error. At tickHz 10 and interval 1, ten additions of
                // 0.1 give 0.9999999999999999, which would otherwise miss the check.
                bool shouldEvaluate = first || exposure + 2.220446049250313e-16 >= interval;
                // The first-crossing flag clears whether or not a check runs, so the forced
                // failure applies only on the tick it is seen.
                next.firstNegativeCrossing = false; next.emergencyExposureSeconds = ex;
                if (shouldEvaluate) {
                    rng = NextXorshift32(rng); checks++; actual++;
                    // On a first crossing the module fails regardless of the draw, but the draw
                    // still advances the RNG and is counted.
                    bool sampled = first || ((double)rng / 4294967296.0) < p.failurePolicy.probabilityPerCheck.value;
                    // Cooldown is the check interval in ticks, with a minimum of one. An interval
                    // of 2.5 s at 3 Hz gives 7.5, rounded to 8, so a restart is allowed from
                    // tickIndex + 8.
                    if (sampled) { next.durabilityStopped = true; next.cooldownUntilTick = s.tickIndex + Math.Max(1.0, RoundPositiveLikeJavaScript(interval * tickHz)); next.stopReasons = next.stopReasons.Concat(new[]{"durability-failure"}).Distinct(StringComparer.Ordinal).ToArray(); emit("durability-failure", m); }
                    // Each evaluation spends one interval of exposure, including the forced first
                    // one, and exposure never goes below zero. The remainder carries over to later
                    // modules and ticks.
                    exposure = Math.Max(0.0, exposure - interval);
                }
            }
            modules.Add(next);
        }
        // nextCheckIndex is one past the running check total. Seed and algorithm carry over, and
        // only the state advances.
        return new ProtectionResultV03 { modules = modules.ToArray(), failureChecks = new GovernorStateFailureChecksV03 { emergencyExposureSeconds = exposure, nextCheckIndex = actual + 1.0, actualCheckCount = actual, boundaryPolicy = "accumulated-exposure" }, rng = new GovernorStateRngV03 { algorithm = s.rng.algorithm, seed = s.rng.seed, state = rng }, decisions = decisions.ToArray(), actualFailureChecks = checks };
    }
}
public sealed class ResourceReservationV03 { public string ownerId { get; set; } public ResourceAmountV03[] resources { get; set; } }
public sealed class ResourceLedgerV03 { public ResourceAmountV03[] originalStock { get; set; } public ResourceReservationV03[] reservations { get; set; } }
public sealed class ResourceCommitV03 { public ResourceAmountV03[] balances { get; set; } public ResourceReservationV03[] consumed { get; set; } public ResourceLedgerV03 reservationEvidence { get; set; } public GovernorLedgerEntryV03[] entries { get; set; } public ConservationAuditV03 accounting { get; set; } }
/// <summary>
/// Each operation builds new objects and revalidates everything, so a call that throws leaves the
/// passed ledger as it was.
/// </summary>
public static class GovernorResourceLedgerV03 {
    private static string[] Ids<T>(IReadOnlyList<T> values, Func<T,string> id) { var r=new string[values.Count]; for(int i=0;i<r.Length;i++) r[i]=id(values[i]); return r; }
    /// <summary>
    /// Throws on duplicate ids or a non-finite or negative mass, then returns a copy sorted by ordinal id.
    /// </summary>
    private static ResourceAmountV03[] Amounts(IEnumerable<ResourceAmountV03> values){ var a=values.ToArray(); GovernorConservationV03.UniqueIds(Ids(a,x=>x.id)); return GovernorSeqV03.SortOrdinal(a,x=>x.id).Select(x=>new ResourceAmountV03{id=x.id,massKg=GovernorConservationV03.Finite(x.massKg,"resource mass",0d)}).ToArray(); }
    public static ResourceLedgerV03 Create(IEnumerable<ResourceAmountV03> stock)=>new(){originalStock=Amounts(stock),reservations=Array.Empty<ResourceReservationV03>()};
    /// <summary>
    /// Rebuilds and validates a ledger: it rejects duplicate owners, resources that are not in
    /// stock, and any remainder that is not finite or is negative (over-reservation).
    /// </summary>
    private static ResourceLedgerV03 Snapshot(ResourceLedgerV03 ledger){ var stock=Amounts(ledger.originalStock); GovernorConservationV03.UniqueIds(Ids(ledger.reservations,x=>x.ownerId)); var res=GovernorSeqV03.SortOrdinal(ledger.reservations,x=>x.ownerId).Select(x=>new ResourceReservationV03{ownerId=x.ownerId,resources=Amounts(x.resources)}).ToArray(); var map=new Dictionary<string,double>(StringComparer.Ordinal); foreach(var r in stock)map.Add(r.id,r.massKg); foreach(var res0 in res)foreach(var a in res0.resources){if(!map.ContainsKey(a.id))throw new ArgumentOutOfRangeException("unknown resource");map[a.id]=GovernorConservationV03.Finite(map[a.id]-a.massKg,"over reservation",0d);} return new ResourceLedgerV03{originalStock=stock,reservations=res}; }
    /// <summary>
    /// The owner id must pass StableId. The new reservation is appended and Snapshot rechecks the
    /// whole ledger, so a duplicate owner, an unknown resource or a total above stock throws. For
    /// example, stock of 10 kg with 6 kg reserved accepts 4 kg more but rejects 5.
    /// </summary>
    public static ResourceLedgerV03 Reserve(ResourceLedgerV03 ledger,string ownerId,IEnumerable<ResourceAmountV03> resources){GovernorConservationV03.StableId(ownerId);var reservations=new ResourceReservationV03[ledger.reservations.Length+1];Array.Copy(ledger.reservations,reservations,ledger.reservations.Length);reservations[^1]=new(){ownerId=ownerId,resources=resources.ToArray()};return Snapshot(new(){originalStock=ledger.originalStock,reservations=reservations});}
    /// <summary>
    /// Consumption is checked against that owner's own reservation only. Balances are original
    /// stock minus consumption, so unconsumed reservations leave them unchanged. For example, with
    /// stock 10 kg, owner A reserves 4 and consumes 3: the balance is 7, there is one -3 kg entry
    /// to "consumed", and the audit gets a node delta of -3. Duplicate or unknown owners,
    /// unreserved resources or over-consumption throw.
    /// </summary>
    public static ResourceCommitV03 Commit(ResourceLedgerV03 ledger,IEnumerable<ResourceReservationV03> consumption){ var base_=Snapshot(ledger); var c=GovernorSeqV03.SortOrdinal(consumption.ToArray(),x=>x.ownerId); GovernorConservationV03.UniqueIds(Ids(c,x=>x.ownerId)); var bal=new Dictionary<string,double>(StringComparer.Ordinal); foreach(var r in base_.originalStock)bal.Add(r.id,r.massKg); var res=new Dictionary<string,Dictionary<string,double>>(StringComparer.Ordinal); foreach(var r in base_.reservations){var d=new Dictionary<string,double>(StringComparer.Ordinal);foreach(var a in r.resources)d.Add(a.id,a.massKg);res.Add(r.ownerId,d);} var consumed=new List<ResourceReservationV03>();var entries=new List<GovernorLedgerEntryV03>(); foreach(var r in c){ if(!res.TryGetValue(r.ownerId,out var avail))throw new ArgumentOutOfRangeException("unknown owner"); var xs=Amounts(r.resources); foreach(var x in xs){ if(!avail.TryGetValue(x.id,out var q)||x.massKg>q)throw new ArgumentOutOfRangeException("unreserved consumption"); bal[x.id]=GovernorConservationV03.Finite(bal[x.id]-x.massKg,"negative balance",0d); entries.Add(new(){id=GovernorCanonicalV03.Json(new object[]{r.ownerId,x.id}),ownerId=r.ownerId,kind="external-output",nodeId="resource:"+x.id,counterpartyId="consumed",energyJ=0,resourceId=x.id,massKg=-x.massKg}); } consumed.Add(new(){ownerId=r.ownerId,resources=xs});} var nodes=new NodeChangeV03[base_.originalStock.Length]; for(int i=0;i<nodes.Length;i++){var res2=base_.originalStock[i];nodes[i]=new(){nodeId="resource:"+res2.id,energyDeltaJ=0,resources=new[]{new ResourceChangeV03{id=res2.id,deltaKg=bal[res2.id]-res2.massKg}}};} var audit=GovernorConservationV03.Audit(entries,nodes); var final=new List<ResourceAmountV03>();foreach(var kv in bal)final.Add(new(){id=kv.Key,massKg=kv.Value}); return new(){balances=Amounts(final),consumed=consumed.ToArray(),reservationEvidence=base_,entries=entries.ToArray(),accounting=audit}; }
}
