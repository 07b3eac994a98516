/*
 * Defines the data shapes that a power and thermal governor reads and writes on each tick, with a
 * few helpers around them. A tick input bundles a profile, the prior state, a requested mode,
 * module requests and the environment. A tick result returns a new state along with work packages,
 * a ledger, decisions and a trace. GovernorSeqV03 gives ordinal sorting and single-match lookups
 * over read-only lists without LINQ, and GovernorTolerancesV03 holds version tags and a
 * conservation tolerance formula. GovernorTypedCopyV03 builds deep copies of state and ledger
 * records, so a copy can be changed without touching its source.
 */
namespace ALRALOR.Shared.PowerThermal;

using System;
using System.Collections.Generic;
using System.Text.Json;

/// <summary>
/// Sequence helpers that index the list directly in plain loops; none of them changes the source
/// list.
/// </summary>
internal static class GovernorSeqV03 {
    /// <summary>
    /// Returns a new array sorted by key using insertion sort with string.CompareOrdinal, so order
    /// follows UTF-16 code units and not culture. For keys "b", "A", "a" the result is "A", "a",
    /// "b", because 'A' is 65 and 'a' is 97. Each key is computed once and kept in a parallel keys
    /// array. Cost grows with the square of the count, and an empty list yields an empty array.
    /// </summary>
    internal static T[] SortOrdinal<T>(IReadOnlyList<T> source, Func<T, string> key) {
        var items = new T[source.Count];
        var keys = new string[source.Count];
        for (int i = 0; i < items.Length; i++) {
            var item = source[i];
            var itemKey = key(item);
            // hole is the slot the new item will fill; each larger key before it shifts one place
            // right until a key not greater than itemKey is reached.
            int hole = i;
            // The strict > 0 test stops at an equal key, so items with the same key keep their
            // input order, which makes the sort stable. CompareOrdinal ranks a null key before any
            // non-null string.
            while (hole > 0 && string.CompareOrdinal(keys[hole - 1], itemKey) > 0) {
                items[hole] = items[hole - 1];
                keys[hole] = keys[hole - 1];
                hole--;
            }
            items[hole] = item;
            keys[hole] = itemKey;
        }
        return items;
    }

    /// <summary>
    /// Scans the whole list even after a match so that a second match is still caught. Throws
    /// InvalidOperationException when no element, or more than one element, satisfies predicate;
    /// otherwise returns the one match.
    /// </summary>
    internal static T Single<T>(IReadOnlyList<T> source, Func<T, bool> predicate) {
        T found = default!;
        bool haveFound = false;
        for (int i = 0; i < source.Count; i++) {
            if (predicate(source[i])) {
                if (haveFound) throw new InvalidOperationException("Sequence contains more than one matching element");
                found = source[i];
                haveFound = true;
            }
        }
        // found holds a real element only when haveFound is true, so this check comes before the
        // return.
        if (!haveFound) throw new InvalidOperationException("Sequence contains no matching element");
        return found;
    }

    /// <summary>
    /// Stops at the first match and returns it. With no match it returns default(T), which is null
    /// for reference types and zero or false for value types, so a match equal to default can't be
    /// told apart from no match.
    /// </summary>
    internal static T? FirstOrDefault<T>(IReadOnlyList<T> source, Func<T, bool> predicate) {
        for (int i = 0; i < source.Count; i++) {
            if (predicate(source[i])) return source[i];
        }
        return default;
    }
}

/// <summary>
/// Per-module record held in GovernorStateV03.moduleStateById. Property names are lowercase, so
/// System.Text.Json, used without a naming policy, writes them unchanged as JSON keys. Module in
/// GovernorTypedCopyV03 copies every property here, including a new stopReasons array.
/// </summary>
public sealed class GovernorModuleStateV03
{
    /// <summary>
    /// = default! leaves a reference property null until a deserializer or a caller assigns it; the
    /// ! only silences nullability warnings.
    /// </summary>
    public string id { get; set; } = default!;
    public double durabilityR { get; set; }
    public bool firstNegativeCrossing { get; set; }
    public double emergencyExposureSeconds { get; set; }
    public double cooldownUntilTick { get; set; }
    public bool restartAuthorized { get; set; }
    public bool durabilityStopped { get; set; }
    public bool thermalStopped { get; set; }
    public string[] stopReasons { get; set; } = default!;
}

/// <summary>
/// Whole governor state carried from one tick to the next. Keyed collections are arrays of records
/// with an id field rather than dictionaries, so element order is whatever the producer wrote.
/// State in GovernorTypedCopyV03 copies every property listed here, so a new property must also be
/// added there or copies will leave it at its default.
/// </summary>
public sealed class GovernorStateV03
{
    public string version { get; set; } = default!;
    public string governorVersion { get; set; } = default!;
    public string profileId { get; set; } = default!;
    public string profileRevision { get; set; } = default!;
    /// <summary>
    /// Counters such as tickIndex and serviceReceiptSequence are doubles, so whole numbers stay
    /// exact only up to GovernorTolerancesV03.MaxSafeInteger.
    /// </summary>
    public double tickIndex { get; set; }
    public string effectiveMode { get; set; } = default!;
    public string requestedMode { get; set; } = default!;
    /// <summary>
    /// Nullable: null means no temperature is set, which is distinct from 0 K.
    /// </summary>
    public double? quietEntryTemperatureK { get; set; }
    public double? quietHoldTemperatureK { get; set; }
    public GovernorStateModeLatchesV03 modeLatches { get; set; } = default!;
    public GovernorStateStageLatchesV03[] stageLatches { get; set; } = default!;
    public GovernorStateBankLatchesV03[] bankLatches { get; set; } = default!;
    public string[] selectedStageIds { get; set; } = default!;
    public string? previousTransitionDirection { get; set; }
    public GovernorStateSurfaceDeploymentByIdV03[] surfaceDeploymentById { get; set; } = default!;
    public double shipEnergyJ { get; set; }
    public double shipEnergyRemainderJ { get; set; }
    public EnergyAmountV03[] bufferEnergyJByBank { get; set; } = default!;
    public GovernorStateWaterEnthalpyJByTankV03[] waterEnthalpyJByTank { get; set; } = default!;
    public double electricalChargeJ { get; set; }
    public ResourceAmountV03[] resourceMassKg { get; set; } = default!;
    public GovernorModuleStateV03[] moduleStateById { get; set; } = default!;
    public GovernorStateFailureChecksV03 failureChecks { get; set; } = default!;
    public GovernorStateRngV03 rng { get; set; } = default!;
    public GovernorStateCumulativeServiceInputsV03 cumulativeServiceInputs { get; set; } = default!;
    public double serviceReceiptSequence { get; set; }
    public GovernorStateLastLimitingReasonsV03[] lastLimitingReasons { get; set; } = default!;
}

public sealed class GovernorStateModeLatchesV03
{
    public bool shipColdProtection { get; set; }
    public bool quietColdCooling { get; set; }
}

public sealed class GovernorStateStageLatchesV03
{
    public string id { get; set; } = default!;
    public bool active { get; set; }
}

/// <summary>
/// direction is nullable; BankLatch carries a null through to the copy unchanged.
/// </summary>
public sealed class GovernorStateBankLatchesV03
{
    public string id { get; set; } = default!;
    public string? direction { get; set; }
}

public sealed class GovernorStateSurfaceDeploymentByIdV03
{
    public string id { get; set; } = default!;
    public bool deployed { get; set; }
}

/// <summary>
/// Shared shape for per-bank buffer energy in state and per-bank pickup in work packages; Energy
/// copies both of its fields.
/// </summary>
public sealed class EnergyAmountV03
{
    public string id { get; set; } = default!;
    public double energyJ { get; set; }
}

public sealed class GovernorStateWaterEnthalpyJByTankV03
{
    public string id { get; set; } = default!;
    public double enthalpyJ { get; set; }
    public string phase { get; set; } = default!;
}

/// <summary>
/// Reused for stock, fuel totals, package consumption, reservations and water exchange input, so a
/// change here affects each of those records.
/// </summary>
public sealed class ResourceAmountV03
{
    public string id { get; set; } = default!;
    public double massKg { get; set; }
}

public sealed class GovernorStateFailureChecksV03
{
    public double emergencyExposureSeconds { get; set; }
    public double nextCheckIndex { get; set; }
    public double actualCheckCount { get; set; }
    public string boundaryPolicy { get; set; } = default!;
}

/// <summary>
/// seed and state are doubles, so any value above MaxSafeInteger would lose precision when held
/// here.
/// </summary>
public sealed class GovernorStateRngV03
{
    public string algorithm { get; set; } = default!;
    public double seed { get; set; }
    public double state { get; set; }
}

public sealed class GovernorStateCumulativeServiceInputsV03
{
    public double electricalJ { get; set; }
    public ResourceAmountV03[] fuelKgByResource { get; set; } = default!;
    public GovernorStateCumulativeServiceInputsRepairByModuleV03[] repairByModule { get; set; } = default!;
}

public sealed class GovernorStateCumulativeServiceInputsRepairByModuleV03
{
    public string id { get; set; } = default!;
    public double durabilityDeltaR { get; set; }
}

public sealed class GovernorStateLastLimitingReasonsV03
{
    public string id { get; set; } = default!;
    public string reason { get; set; } = default!;
}

/// <summary>
/// Wraps the governor state under governor with phase counters. TryCopy has no case for this
/// wrapper and returns false for it, so copying it means calling State on the nested governor.
/// </summary>
public sealed class ShipModelStateV02
{
    public string modelVersion { get; set; } = default!;
    public string stateVersion { get; set; } = default!;
    public double phaseIndex { get; set; }
    public double phaseElapsedTicks { get; set; }
    public GovernorStateV03 governor { get; set; } = default!;
}

public sealed class ModuleRequestV03
{
    public string id { get; set; } = default!;
    public double requestedW { get; set; }
}

public sealed class GovernorEnvironmentV03
{
    public double temperatureK { get; set; }
    public double externalHeatingW { get; set; }
    public double externalCoolingW { get; set; }
}

/// <summary>
/// Everything one tick consumes. Of its parts, only the state and the request array have copy cases
/// in TryCopy.
/// </summary>
public sealed class GovernorTickInputV03
{
    public GovernorProfileV03 profile { get; set; } = default!;
    public GovernorStateV03 state { get; set; } = default!;
    public string requestedMode { get; set; } = default!;
    public ModuleRequestV03[] requests { get; set; } = default!;
    public GovernorEnvironmentV03 environment { get; set; } = default!;
}

public sealed class GovernorAnnouncedAvailabilityV03
{
    public double factor { get; set; }
    public string reason { get; set; } = default!;
}

/// <summary>
/// Work for one module and stage: useful output, energy pickups from the ship and per bank,
/// electric and resource draw, heat, and outward paths. OutwardPathV03 is the same type that the
/// ledger's outward list uses.
/// </summary>
public sealed class WorkPackageV03
{
    public string id { get; set; } = default!;
    public string moduleId { get; set; } = default!;
    public string stage { get; set; } = default!;
    public double usefulOutputJ { get; set; }
    public double pickupShipJ { get; set; }
    public EnergyAmountV03[] pickupByBank { get; set; } = default!;
    public double electricJ { get; set; }
    public ResourceAmountV03[] resourceKg { get; set; } = default!;
    public double hostHeatJ { get; set; }
    public double exportedAuxHeatJ { get; set; }
    public OutwardPathV03[] outward { get; set; } = default!;
}

public sealed class OutwardPathV03
{
    public string id { get; set; } = default!;
    public string ownerId { get; set; } = default!;
    public string kind { get; set; } = default!;
    public double energyJ { get; set; }
    public double irJ { get; set; }
    public double emJ { get; set; }
}

/// <summary>
/// One entry shape holds both an energy amount and a resource mass. Entry copies all eight
/// properties, whatever the kind.
/// </summary>
public sealed class GovernorLedgerEntryV03
{
    public string id { get; set; } = default!;
    public string ownerId { get; set; } = default!;
    public string kind { get; set; } = default!;
    public string nodeId { get; set; } = default!;
    public string counterpartyId { get; set; } = default!;
    public double energyJ { get; set; }
    public string resourceId { get; set; } = default!;
    public double massKg { get; set; }
}

/// <summary>
/// Energy residual and throughput sit side by side here, and each resources record pairs a mass
/// residual with a mass throughput.
/// </summary>
public sealed class GovernorLedgerV03
{
    public GovernorLedgerEntryV03[] entries { get; set; } = default!;
    public OutwardPathV03[] outward { get; set; } = default!;
    public double energyResidualJ { get; set; }
    public double energyThroughputJ { get; set; }
    public GovernorLedgerResourcesV03[] resources { get; set; } = default!;
}

public sealed class GovernorLedgerResourcesV03
{
    public string id { get; set; } = default!;
    public double residualKg { get; set; }
    public double throughputKg { get; set; }
}

public sealed class GovernorDecisionV03
{
    public string id { get; set; } = default!;
    public string moduleId { get; set; } = default!;
    public string stage { get; set; } = default!;
    public string reason { get; set; } = default!;
    public double requestedJ { get; set; }
    public double actualJ { get; set; }
}

/// <summary>
/// Counts are stored as doubles like the other counters in these records; allocations lists each
/// bank-to-consumer energy move for this call.
/// </summary>
public sealed class GovernorAllocationTraceV03
{
    public string id { get; set; } = default!;
    public string stage { get; set; } = default!;
    public string pass { get; set; } = default!;
    public string direction { get; set; } = default!;
    public double consumerCount { get; set; }
    public double bankCount { get; set; }
    public double compatibilityChecks { get; set; }
    public double allocationVisits { get; set; }
    public GovernorAllocationTraceAllocationsV03[] allocations { get; set; } = default!;
}

public sealed class GovernorAllocationTraceAllocationsV03
{
    public string bankId { get; set; } = default!;
    public string consumerId { get; set; } = default!;
    public double energyJ { get; set; }
}

/// <summary>
/// Tick-wide totals beside the per-call allocatorCalls, which carry their own compatibilityChecks
/// and allocationVisits.
/// </summary>
public sealed class GovernorTickTraceV03
{
    public double tickIndex { get; set; }
    public string[] stages { get; set; } = default!;
    public string[] executionOrder { get; set; } = default!;
    public GovernorAllocationTraceV03[] allocatorCalls { get; set; } = default!;
    public double compatibilityChecks { get; set; }
    public double allocationVisits { get; set; }
    public double electricalDispatchCount { get; set; }
    public double actualFailureChecks { get; set; }
}

public sealed class GovernorTickResultV03
{
    public GovernorStateV03 state { get; set; } = default!;
    public WorkPackageV03[] packages { get; set; } = default!;
    public GovernorLedgerV03 ledger { get; set; } = default!;
    public GovernorDecisionV03[] decisions { get; set; } = default!;
    public GovernorTickTraceV03 trace { get; set; } = default!;
}

public sealed class GovernorRefusalV03
{
    public string path { get; set; } = default!;
    public string code { get; set; } = default!;
    public string message { get; set; } = default!;
}

/// <summary>
/// Version tags and numeric limits shared by the governor records.
/// </summary>
public static class GovernorTolerancesV03
{
    public const string Version = "ship-thermal-governor/0.3";
    public const string ProfileVersion = "governor-profile/0.3";
    public const string StateVersion = "ship-state/2.1";
    public const string ModelVersion = "ship-fitting-ship-model-0.2";
    public const double NumberEpsilon = 0.0000000000000002220446049250313080847263336181640625;
    /// <summary>
    /// Largest integer that a double holds with every smaller integer also exact; counters stored
    /// as doubles in these records stay exact only up to this value.
    /// </summary>
    public const double MaxSafeInteger = 9007199254740991;
    /// <summary>
    /// Returns an allowed conservation error that grows with throughput. It is a fixed floor plus a
    /// relative part, so small flows get the floor and large flows get the proportional term.
    /// </summary>
    public static double Conservation(double throughput, bool mass = false)
    {
        // NaN, infinities and negative throughput throw ArgumentOutOfRangeException; zero is
        // allowed and returns just the floor.
        if (double.IsNaN(throughput) || double.IsInfinity(throughput) || throughput < 0) throw new ArgumentOutOfRangeException(nameof(throughput));
        // The floor is 1e-6 for energy or 1e-12 for mass, plus 1e-10 per unit of throughput.
        // Throughput 1,000,000 gives 0.000001 + 0.0001 = 0.000101; with mass true and throughput
        // 10 it gives 1e-12 + 1e-9 = 1.001e-9.
        return (mass ? 0.000000000001 : 0.000001) + 0.0000000001 * throughput;
    }
}

/// <summary>
/// Builds deep copies: each nested object and array is new, while strings are shared because they
/// are immutable.
/// </summary>
internal static class GovernorTypedCopyV03
{
    /// <summary>
    /// Element types that TryCopy has a single-object case for; each of the eighteen listed has
    /// one.
    /// </summary>
    internal static readonly Type[] Types = new[] {typeof(GovernorStateV03), typeof(GovernorModuleStateV03), typeof(GovernorStateModeLatchesV03), typeof(GovernorStateStageLatchesV03), typeof(GovernorStateBankLatchesV03), typeof(GovernorStateSurfaceDeploymentByIdV03), typeof(EnergyAmountV03), typeof(GovernorStateWaterEnthalpyJByTankV03), typeof(ResourceAmountV03), typeof(GovernorStateFailureChecksV03), typeof(GovernorStateRngV03), typeof(GovernorStateCumulativeServiceInputsV03), typeof(GovernorStateCumulativeServiceInputsRepairByModuleV03), typeof(GovernorStateLastLimitingReasonsV03), typeof(ResourceLedgerV03), typeof(ResourceReservationV03), typeof(GovernorLedgerEntryV03), typeof(ModuleRequestV03)};

    /// <summary>
    /// Returns true with a deep copy when value's runtime type is handled; otherwise it returns
    /// false and leaves copy null.
    /// </summary>
    internal static bool TryCopy(object value, Type declared, out object copy) {
        copy = null;
        // The type must equal declared exactly, so a null value or a mismatch between value and
        // declared gives false before any case is tried. With every class sealed, case order can't
        // pick the wrong branch.
        if (value == null || value.GetType() != declared) return false;
        switch (value) {
            case GovernorStateV03 v: copy = State(v); return true;
            case GovernorModuleStateV03 v: copy = Module(v); return true;
            case GovernorStateFailureChecksV03 v: copy = FailureChecks(v); return true;
            case GovernorStateRngV03 v: copy = Rng(v); return true;
            case EnergyAmountV03 v: copy = Energy(v); return true;
            case ResourceAmountV03 v: copy = Resource(v); return true;
            case ResourceLedgerV03 v: copy = Ledger(v); return true;
            case GovernorLedgerEntryV03 v: copy = Entry(v); return true;
            case GovernorStateModeLatchesV03 v: copy = ModeLatches(v); return true;
            case GovernorStateStageLatchesV03 v: copy = StageLatch(v); return true;
            case GovernorStateBankLatchesV03 v: copy = BankLatch(v); return true;
            case GovernorStateSurfaceDeploymentByIdV03 v: copy = Surface(v); return true;
            case GovernorStateWaterEnthalpyJByTankV03 v: copy = Water(v); return true;
            case GovernorStateCumulativeServiceInputsV03 v: copy = Cumulative(v); return true;
            case GovernorStateCumulativeServiceInputsRepairByModuleV03 v: copy = Repair(v); return true;
            case GovernorStateLastLimitingReasonsV03 v: copy = LastReason(v); return true;
            case ResourceReservationV03 v: copy = Reservation(v); return true;
            case ModuleRequestV03 v: copy = Request(v); return true;
            // Only these five array types have cases; any other array, such as a stage latch
            // array, falls through to false.
            case ModuleRequestV03[] v: copy = Array(v, Request); return true;
            case EnergyAmountV03[] v: copy = Array(v, Energy); return true;
            case ResourceAmountV03[] v: copy = Array(v, Resource); return true;
            case GovernorStateWaterEnthalpyJByTankV03[] v: copy = Array(v, Water); return true;
            case GovernorModuleStateV03[] v: copy = Array(v, Module); return true;
            default: return false;
        }
    }

    /// <summary>
    /// Copies each element with copy into a new array of the same length. A null source gives null,
    /// and null elements stay null.
    /// </summary>
    private static T[] Array<T>(T[] source, Func<T, T> copy) where T : class {
        if (source == null) return null;
        var result = new T[source.Length];
        for (int i = 0; i < source.Length; i++) result[i] = source[i] == null ? null : copy(source[i]);
        return result;
    }

    /// <summary>
    /// Copies only the array; the string elements are shared, which is enough because strings can't
    /// be changed.
    /// </summary>
    private static string[] Strings(string[] source) {
        if (source == null) return null;
        var result = new string[source.Length];
        System.Array.Copy(source, result, source.Length);
        return result;
    }

    /// <summary>
    /// s must not be null. Nested single objects are null-checked one by one, and arrays go through
    /// Array or Strings, which pass a null through, so a partly filled state copies without
    /// throwing.
    /// </summary>
    internal static GovernorStateV03 State(GovernorStateV03 s) => new GovernorStateV03 {
        version = s.version, governorVersion = s.governorVersion, profileId = s.profileId, profileRevision = s.profileRevision,
        tickIndex = s.tickIndex, effectiveMode = s.effectiveMode, requestedMode = s.requestedMode,
        quietEntryTemperatureK = s.quietEntryTemperatureK, quietHoldTemperatureK = s.quietHoldTemperatureK,
        modeLatches = s.modeLatches == null ? null : ModeLatches(s.modeLatches),
        stageLatches = Array(s.stageLatches, StageLatch), bankLatches = Array(s.bankLatches, BankLatch),
        selectedStageIds = Strings(s.selectedStageIds), previousTransitionDirection = s.previousTransitionDirection,
        surfaceDeploymentById = Array(s.surfaceDeploymentById, Surface), shipEnergyJ = s.shipEnergyJ,
        shipEnergyRemainderJ = s.shipEnergyRemainderJ, bufferEnergyJByBank = Array(s.bufferEnergyJByBank, Energy),
        waterEnthalpyJByTank = Array(s.waterEnthalpyJByTank, Water), electricalChargeJ = s.electricalChargeJ,
        resourceMassKg = Array(s.resourceMassKg, Resource), moduleStateById = Array(s.moduleStateById, Module),
        failureChecks = s.failureChecks == null ? null : FailureChecks(s.failureChecks),
        rng = s.rng == null ? null : Rng(s.rng),
        cumulativeServiceInputs = s.cumulativeServiceInputs == null ? null : Cumulative(s.cumulativeServiceInputs),
        serviceReceiptSequence = s.serviceReceiptSequence,
        lastLimitingReasons = Array(s.lastLimitingReasons, LastReason)
    };
    private static GovernorStateModeLatchesV03 ModeLatches(GovernorStateModeLatchesV03 x) => new GovernorStateModeLatchesV03 {shipColdProtection = x.shipColdProtection, quietColdCooling = x.quietColdCooling};
    private static GovernorStateStageLatchesV03 StageLatch(GovernorStateStageLatchesV03 x) => new GovernorStateStageLatchesV03 {id = x.id, active = x.active};
    private static GovernorStateBankLatchesV03 BankLatch(GovernorStateBankLatchesV03 x) => new GovernorStateBankLatchesV03 {id = x.id, direction = x.direction};
    private static GovernorStateSurfaceDeploymentByIdV03 Surface(GovernorStateSurfaceDeploymentByIdV03 x) => new GovernorStateSurfaceDeploymentByIdV03 {id = x.id, deployed = x.deployed};
    /// <summary>
    /// Copies both nested arrays, including per-module repair records, so changing the copy's
    /// totals leaves the source untouched.
    /// </summary>
    private static GovernorStateCumulativeServiceInputsV03 Cumulative(GovernorStateCumulativeServiceInputsV03 x) => new GovernorStateCumulativeServiceInputsV03 {electricalJ = x.electricalJ, fuelKgByResource = Array(x.fuelKgByResource, Resource), repairByModule = Array(x.repairByModule, Repair)};
    private static GovernorStateCumulativeServiceInputsRepairByModuleV03 Repair(GovernorStateCumulativeServiceInputsRepairByModuleV03 x) => new GovernorStateCumulativeServiceInputsRepairByModuleV03 {id = x.id, durabilityDeltaR = x.durabilityDeltaR};
    private static GovernorStateLastLimitingReasonsV03 LastReason(GovernorStateLastLimitingReasonsV03 x) => new GovernorStateLastLimitingReasonsV03 {id = x.id, reason = x.reason};
    private static ModuleRequestV03 Request(ModuleRequestV03 r) => new ModuleRequestV03 { id = r.id, requestedW = r.requestedW };
    /// <summary>
    /// Rebuilds the reservation's resource list so the copy owns its own array.
    /// </summary>
    private static ResourceReservationV03 Reservation(ResourceReservationV03 r) => new ResourceReservationV03 { ownerId = r.ownerId, resources = Array(r.resources, Resource) };
    /// <summary>
    /// m must not be null; stopReasons becomes a new array holding the same strings.
    /// </summary>
    internal static GovernorModuleStateV03 Module(GovernorModuleStateV03 m) => new GovernorModuleStateV03 {
        id = m.id, durabilityR = m.durabilityR, firstNegativeCrossing = m.firstNegativeCrossing,
        emergencyExposureSeconds = m.emergencyExposureSeconds, cooldownUntilTick = m.cooldownUntilTick,
        restartAuthorized = m.restartAuthorized, durabilityStopped = m.durabilityStopped,
        thermalStopped = m.thermalStopped, stopReasons = Strings(m.stopReasons)
    };
    private static GovernorStateFailureChecksV03 FailureChecks(GovernorStateFailureChecksV03 f) => new GovernorStateFailureChecksV03 {
        emergencyExposureSeconds = f.emergencyExposureSeconds, nextCheckIndex = f.nextCheckIndex,
        actualCheckCount = f.actualCheckCount, boundaryPolicy = f.boundaryPolicy
    };
    private static GovernorStateRngV03 Rng(GovernorStateRngV03 r) => new GovernorStateRngV03 {
        algorithm = r.algorithm, seed = r.seed, state = r.state
    };
    private static EnergyAmountV03 Energy(EnergyAmountV03 e) => new EnergyAmountV03 { id = e.id, energyJ = e.energyJ };
    private static ResourceAmountV03 Resource(ResourceAmountV03 r) => new ResourceAmountV03 { id = r.id, massKg = r.massKg };
    private static GovernorStateWaterEnthalpyJByTankV03 Water(GovernorStateWaterEnthalpyJByTankV03 w) => new GovernorStateWaterEnthalpyJByTankV03 { id = w.id, enthalpyJ = w.enthalpyJ, phase = w.phase };
    /// <summary>
    /// Copies the original stock and each reservation through Reservation, which in turn copies
    /// each resource list.
    /// </summary>
    private static ResourceLedgerV03 Ledger(ResourceLedgerV03 l) => new ResourceLedgerV03 { originalStock = Array(l.originalStock, Resource), reservations = Array(l.reservations, Reservation) };
    private static GovernorLedgerEntryV03 Entry(GovernorLedgerEntryV03 e) => new GovernorLedgerEntryV03 {
        id = e.id, ownerId = e.ownerId, kind = e.kind, nodeId = e.nodeId, counterpartyId = e.counterpartyId,
        energyJ = e.energyJ, resourceId = e.resourceId, massKg = e.massKg
    };
}

/// <summary>
/// Water tank state without an id; GovernorStateWaterEnthalpyJByTankV03 carries the same two fields
/// plus id.
/// </summary>
public sealed class WaterStateV03 { public double enthalpyJ { get; set; } public string phase { get; set; } = default!; }
public sealed class WaterEnvelopeV03 { public double minTemperatureK { get; set; } public double maxTemperatureK { get; set; } }
public sealed class WaterReadingV03 { public double temperatureK { get; set; } public string phase { get; set; } = default!; public double liquidFraction { get; set; } }
/// <summary>
/// Everything one water exchange needs: tank profile, available resources, current water state,
/// temperature envelope, protection flag, ship temperature, duration and requested energy, plus ids
/// for the ledger entries it produces.
/// </summary>
public sealed class WaterExchangeInputV03 {
    public WaterTankProfileV03 profile { get; set; } = default!;
    public ResourceAmountV03[] resources { get; set; } = default!;
    public WaterStateV03 state { get; set; } = default!;
    public WaterEnvelopeV03 envelope { get; set; } = default!;
    public bool protectionActive { get; set; }
    public double shipTemperatureK { get; set; }
    public double seconds { get; set; }
    public double requestedJ { get; set; }
    public string id { get; set; } = default!;
    public string ownerId { get; set; } = default!;
    public string shipNodeId { get; set; } = default!;
}
/// <summary>
/// Result of one exchange: the new water state, the updated protection flag, the energy exchanged
/// and the ledger entries that record it.
/// </summary>
public sealed class WaterExchangeResultV03 { public WaterStateV03 state { get; set; } = default!; public bool protectionActive { get; set; } public double exchangeJ { get; set; } public GovernorLedgerEntryV03[] entries { get; set; } = default!; }
