/*
 * Runs one fixed-length governor tick for a ship thermal and electrical model and returns the next
 * state together with a ledger, an audit, decisions and a trace. Input is validated first, and
 * then one TickContext carries all mutable tick state: ship energy as a compensated pair, per-bank
 * transactions, remaining resource stock and flow, reservations, plans and ledger entries. The
 * phases must run in a fixed order: PreparePlans, then ReserveAndDispatch, then PerformActualWork,
 * then Commit, because each phase reads fields the previous one set. Step runs all four phases at
 * once. The propulsion path plans first, lets the caller choose demand in
 * PropulsionTickV03.Dispatch, and then finishes in Settle.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ALRALOR.Shared.PowerThermal.Flight;

namespace ALRALOR.Shared.PowerThermal
{
    using Math = System.Math;
    public static class GovernorKernelV03
    {
        /// <summary>
        /// 2^53 − 1. Every integer up to this value has an exact double representation, which is
        /// what the tick and counter checks rely on.
        /// </summary>
        private const double MaxSafeInteger = 9007199254740991d;

        /// <summary>
        /// Uses the 30 Hz clock, so each tick covers 1/30 s of simulated time.
        /// </summary>
        public static GovernorTickResultV03 Step(GovernorTickInputV03 input) { return StepWithClock(input, 30); }
        internal static GovernorTickResultV03 StepWithClock(GovernorTickInputV03 input, int tickHz)
        { return ExecuteWithDiagnostics(input, tickHz).Result; }
        /// <summary>
        /// Accepts only 30 or 120 Hz and throws ArgumentOutOfRangeException for any other rate. A
        /// failed schema check throws one refusal exception carrying every error. It uses the
        /// default Legacy dispatch and protection policies with no announced availability. It
        /// returns the committed result together with the resource reservation evidence that Commit
        /// stored.
        /// </summary>
        internal static GovernorKernelExecutionV03 ExecuteWithDiagnostics(GovernorTickInputV03 input, int tickHz)
        {
            switch (tickHz)
            {
                case 30: case 120: break;
                default: throw new ArgumentOutOfRangeException(nameof(tickHz));
            }
            var validation = GovernorSchemaV03.ValidateTickInput(input); if (!validation.ok) throw new GovernorTickRefusalException(validation.errors);
            var context = new TickContext(validation.value, tickHz);
            // The order is required. PreparePlans fills the plans and the preliminary bank
            // allocation. ReserveAndDispatch creates the resource ledger and sets storageCap and
            // allocatedByModule, which PerformActualWork reads. Commit then needs the waterStates
            // and the electricity total that PerformActualWork produced.
            context.PreparePlans(); context.ReserveAndDispatch(); context.PerformActualWork();
            return new GovernorKernelExecutionV03(context.Commit(), context.ReservationEvidence);
        }
        /// <summary>
        /// Checks that the clocks the tick will write stay exact whole numbers: the next tick
        /// index, each module's cooldownUntilTick and the failure-check counters. It collects every
        /// failure before throwing, so one refusal reports all of them. The TickContext constructor
        /// calls it right after protection is applied.
        /// </summary>
        private static void ValidateDerivedClocks(GovernorStateV03 state, ProtectionResultV03 protection)
        {
            var errors = new List<GovernorRefusalV03>();
            if (!IsSafeInteger(state.tickIndex + 1d)) errors.Add(Refusal("state.tickIndex", "INADMISSIBLE_TICK", "Следующий tick обязан оставаться конечным safe integer"));
            if (protection.modules.Any(module => !IsSafeInteger(module.cooldownUntilTick))) errors.Add(Refusal("profile.failurePolicy.checkIntervalSeconds", "INADMISSIBLE_TICK", "Производный cooldown обязан оставаться конечным safe integer"));
            if (!IsSafeInteger(protection.failureChecks.actualCheckCount) || !IsSafeInteger(protection.failureChecks.nextCheckIndex)) errors.Add(Refusal("state.failureChecks", "INADMISSIBLE_TICK", "Производные индексы проверок обязаны оставаться конечными safe integers"));
            if (errors.Count != 0) throw new GovernorTickRefusalException(errors);
        }
        /// <summary>
        /// Adds projections in enumeration order, so the same sequence always gives the same
        /// floating-point total.
        /// </summary>
        private static double Sum<T>(IEnumerable<T> values, Func<T, double> project) { double total = 0d; foreach (var value in values) total += project(value); return total; }
        /// <summary>
        /// With no arguments the result is +∞. A NaN argument makes the result NaN, because
        /// Math.Min returns NaN when either operand is NaN.
        /// </summary>
        private static double Min(params double[] values) { double result = double.PositiveInfinity; foreach (double value in values) result = Math.Min(result, value); return result; }
        /// <summary>
        /// True only when requested exceeds actual by more than the absolute tolerance plus 1e-10
        /// of the larger magnitude. For example, with an absolute tolerance of 1e-6, actual
        /// 999.9999995 against requested 1000 differs by 5e-7, which is under 1.1e-6, so the result
        /// is false. Actual 999.99 differs by 0.01, so the result is true.
        /// </summary>
        private static bool MateriallyLess(double actual, double requested, double absolute) { return requested - actual > absolute + 1e-10 * Math.Max(Math.Abs(actual), Math.Abs(requested)); }
        /// <summary>
        /// Exactly four kinds count as cooling. They take heat from the ship or from banks and get
        /// an outward path in EmitPlan.
        /// </summary>
        private static bool IsCooling(string kind) { return kind == "active-radiator" || kind == "thermoinverter" || kind == "h2-cooler" || kind == "water-cooler"; }
        /// <summary>
        /// Heaters go to stage "1", hydrogen and water coolers to stage "6", and every other kind,
        /// including radiators, thermoinverters and ordinary modules, to stage "4".
        /// </summary>
        private static string ModuleStage(string kind) { if (kind == "heater") return "1"; return kind == "h2-cooler" || kind == "water-cooler" ? "6" : "4"; }

        /// <summary>
        /// Validates the raw tick input and then runs the shared propulsion setup. When no
        /// arguments are given, the protection policy is Legacy and there is no carry and no
        /// announced availability.
        /// </summary>
        internal static PropulsionTickV03 BeginPropulsionTick(GovernorTickInputV03 input, IReadOnlyCollection<string> propulsionModuleIds, ProductionDispatchPolicyV03 policy, IReadOnlyList<ResourceAmountV03> resourceCarryKg = null, GovernorProtectionPolicyV03 protection = GovernorProtectionPolicyV03.Legacy, IReadOnlyDictionary<string, GovernorAnnouncedAvailabilityV03> announced = null)
        { return BeginPropulsionTickChecked(GovernorSchemaV03.ValidateTickInput(input), propulsionModuleIds, policy, resourceCarryKg, protection, announced); }
        /// <summary>
        /// Same setup as BeginPropulsionTick, except that validation starts from an already typed
        /// profile, state, mode, request array and environment.
        /// </summary>
        internal static PropulsionTickV03 BeginPropulsionTickTrusted(GovernorProfileV03 validatedProfile, GovernorStateV03 verifiedState, string requestedMode, ModuleRequestV03[] requests, GovernorEnvironmentV03 environment, IReadOnlyCollection<string> propulsionModuleIds, ProductionDispatchPolicyV03 policy, IReadOnlyList<ResourceAmountV03> resourceCarryKg = null, GovernorProtectionPolicyV03 protection = GovernorProtectionPolicyV03.Legacy, IReadOnlyDictionary<string, GovernorAnnouncedAvailabilityV03> announced = null)
        { return BeginPropulsionTickChecked(GovernorSchemaV03.ValidateTickInputTrustedTyped(validatedProfile, verifiedState, requestedMode, requests, environment), propulsionModuleIds, policy, resourceCarryKg, protection, announced); }
        /// <summary>
        /// Refuses the tick when the schema check failed. It also refuses when the channel list is
        /// empty or repeated, when a channel is not an ordinary module with no compatible banks,
        /// when carry is given outside the Production policy, or when a carry line is unknown,
        /// repeated, non-finite, negative or larger than its stock. If nothing is refused, it
        /// builds a 30 Hz context, loads the carry before planning and returns a handle whose
        /// limits come from each channel's planned desiredJ.
        /// </summary>
        private static PropulsionTickV03 BeginPropulsionTickChecked(GovernorValidationResult<GovernorTickInputV03> check, IReadOnlyCollection<string> propulsionModuleIds, ProductionDispatchPolicyV03 policy, IReadOnlyList<ResourceAmountV03> resourceCarryKg, GovernorProtectionPolicyV03 protection, IReadOnlyDictionary<string, GovernorAnnouncedAvailabilityV03> announced = null)
        {
            if (!check.ok) throw new GovernorTickRefusalException(check.errors);
            // A null channel list becomes empty and is then refused. Duplicates show up as a count
            // mismatch: ["a","a"] gives 1 unique id against a length of 2.
            var ids = (propulsionModuleIds ?? Array.Empty<string>()).ToArray(); var errors = new List<GovernorRefusalV03>(); var unique = new HashSet<string>(StringComparer.Ordinal);
            foreach (var id in ids) unique.Add(id);
            if (ids.Length == 0 || unique.Count != ids.Length) errors.Add(Refusal("propulsion", "INVALID_PROPULSION_CHANNEL", "Каналы движителей обязаны быть непустыми и уникальными"));
            var modules = check.value.profile.modules;
            foreach (var id in ids)
            {
                // Linear search in which the first module with a matching id wins. A missing id
                // leaves module null and is refused below.
                ModuleProfileV03 module = null; foreach (var candidate in modules) if (candidate.id == id) { module = candidate; break; }
                if (module == null || module.kind != "ordinary" || module.compatibleBankIds.Length != 0) errors.Add(Refusal("propulsion." + id, "INVALID_PROPULSION_CHANNEL", "Канал обязан ссылаться на ordinary-модуль без банков"));
            }
            var carry = (resourceCarryKg ?? Array.Empty<ResourceAmountV03>()).ToArray();
            if (carry.Length != 0 && policy != ProductionDispatchPolicyV03.Production) errors.Add(Refusal("resourceCarry", "INVALID_RESOURCE_CARRY", "Перенос расхода существует только в production-политике"));
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var item in carry)
            {
                ResourceAmountV03 stock = null;
                if (item != null) foreach (var r in check.value.state.resourceMassKg) if (r.id == item.id) { stock = r; break; }
                // A null item or an unknown resource leaves stock null, which refuses the line
                // before seen.Add or item.id is reached. The second occurrence of an id fails
                // seen.Add. For example, a stock of 10 kg with 12 kg of carry is refused.
                if (stock == null || !seen.Add(item.id) || double.IsNaN(item.massKg) || double.IsInfinity(item.massKg) || item.massKg < 0d || item.massKg > stock.massKg) errors.Add(Refusal("resourceCarry." + item?.id, "INVALID_RESOURCE_CARRY", "Перенос обязан ссылаться на ресурс один раз, быть конечным, ≥ 0 и не больше запаса"));
            }
            if (errors.Count != 0) throw new GovernorTickRefusalException(errors);
            // The propulsion path always runs at 30 Hz, whatever the standalone entry points
            // allow.
            var context = new TickContext(check.value, 30, policy, protection, announced);
            context.UseResourceCarry(carry); context.PreparePlans();
            return new PropulsionTickV03(context, ids, context.PropulsionLimits(ids));
        }
        private static GovernorRefusalV03 Refusal(string path, string code, string message) { return new GovernorRefusalV03 { path = path, code = code, message = message }; }
        /// <summary>
        /// Also requires the value to be non-negative. For example, 1.5, −1, NaN, ∞ and 2^53 are
        /// all rejected, while 0 and 2^53 − 1 pass.
        /// </summary>
        internal static bool IsSafeInteger(double value) { return !double.IsNaN(value) && !double.IsInfinity(value) && value >= 0d && value <= MaxSafeInteger && Math.Truncate(value) == value; }

        /// <summary>
        /// Holds every piece of mutable state for one tick. The collections below are filled across
        /// the phases and published only in Commit.
        /// </summary>
        private sealed class TickContext
        {
            /// <summary>
            /// seconds is 1/hz. initialTemperature is the ship temperature at the start of the
            /// tick, and planning, gating and radiation all use it, while Temperature() tracks the
            /// ship as energy moves.
            /// </summary>
            private readonly GovernorTickInputV03 tick; private readonly GovernorProfileV03 profile; private readonly GovernorStateV03 state; private readonly int tickHz; private readonly double seconds; private readonly double initialTemperature;
            /// <summary>
            /// Stages "0" and "9" start active, so their latches are set every tick. Every other
            /// stage becomes active only when some transfer or work touches it.
            /// </summary>
            private readonly HashSet<string> activeStages = new HashSet<string>(new[] { "0", "9" }, StringComparer.Ordinal);
            private readonly List<ModulePlan> plans = new List<ModulePlan>(); private readonly List<GovernorDecisionV03> decisions = new List<GovernorDecisionV03>();
            /// <summary>
            /// After each bank transfer, the returned transaction is stored back under the bank id.
            /// Later reads therefore see the input, output and conductance budget already used this
            /// tick.
            /// </summary>
            private readonly Dictionary<string, BufferTransactionV03> transactions = new Dictionary<string, BufferTransactionV03>(StringComparer.Ordinal); private readonly List<GovernorAllocationTraceV03> allocatorCalls = new List<GovernorAllocationTraceV03>(); private readonly List<string> execution = new List<string>();
            /// <summary>
            /// resourceRemaining and flowRemaining are the stock and per-tick flow budgets that
            /// Reserve draws down. sourceReservations holds the fuel mass per source id.
            /// allocatedByModule holds the final-pass bank grants that RealizePlan draws from.
            /// </summary>
            private readonly Dictionary<string, double> resourceRemaining = new Dictionary<string, double>(StringComparer.Ordinal); private readonly Dictionary<string, double> flowRemaining = new Dictionary<string, double>(StringComparer.Ordinal); private readonly Dictionary<string, Reservation> sourceReservations = new Dictionary<string, Reservation>(StringComparer.Ordinal); private readonly Dictionary<string, List<EnergyAmountV03>> allocatedByModule = new Dictionary<string, List<EnergyAmountV03>>(StringComparer.Ordinal);
            private readonly List<WorkPackageV03> packages = new List<WorkPackageV03>(); private readonly List<OutwardPathV03> outward = new List<OutwardPathV03>(); private readonly List<GovernorLedgerEntryV03> entries = new List<GovernorLedgerEntryV03>();
            public EnergyAmountV03[] WorkEvidence { get; private set; } = Array.Empty<EnergyAmountV03>();
            public ResourceLedgerV03 ReservationEvidence { get; private set; }
            private readonly bool production; private readonly IReadOnlyDictionary<string, GovernorAnnouncedAvailabilityV03> announced;
            /// <summary>
            /// carryIn is the mass per resource the caller carries into this tick. carryReserved is
            /// how much of it Reserve actually secured.
            /// </summary>
            private readonly Dictionary<string, double> carryIn = new Dictionary<string, double>(StringComparer.Ordinal);
            private readonly Dictionary<string, double> carryReserved = new Dictionary<string, double>(StringComparer.Ordinal);
            public ResourceAmountV03[] ResourceCarryOut { get; private set; } = Array.Empty<ResourceAmountV03>();

            /// <summary>
            /// Resolves everything that stays fixed for the tick, in this order: the temperature
            /// snapshot, the mode, protection, the derived-clock check, lookup tables, the
            /// common-band check, the initial decisions and one buffer transaction per bank.
            /// ToDictionary throws on a repeated module or request id.
            /// </summary>
            public TickContext(GovernorTickInputV03 input, int hz, ProductionDispatchPolicyV03 policy = ProductionDispatchPolicyV03.Legacy, GovernorProtectionPolicyV03 protectionPolicy = GovernorProtectionPolicyV03.Legacy, IReadOnlyDictionary<string, GovernorAnnouncedAvailabilityV03> announced = null)
            {
                this.announced = announced;
                production = policy == ProductionDispatchPolicyV03.Production;
                tick = input; profile = input.profile; state = input.state; tickHz = hz; seconds = 1d / hz;
                execution.Add("stage-0-snapshot"); initialTemperature = GovernorIntegratorV03.ShipTemperature(profile, state.shipEnergyJ, state.shipEnergyRemainderJ);
                mode = GovernorModesV03.Resolve(profile, state, tick.requestedMode, initialTemperature, tick.environment.temperatureK);
                // ExternalAvailability takes module availability from the state alone. Otherwise
                // protection also uses the profile, the initial temperature and the tick rate.
                protection = protectionPolicy == GovernorProtectionPolicyV03.ExternalAvailability ? GovernorProtectionV03.ApplyExternal(state) : GovernorProtectionV03.Apply(profile, state, initialTemperature, hz);
                ValidateDerivedClocks(state, protection);
                protectedById = protection.modules.ToDictionary(m => m.id, StringComparer.Ordinal);
                requested = tick.requests.ToDictionary(r => r.id, r => r.requestedW, StringComparer.Ordinal);
                // Only strictly positive requests take part in the critical-band check, so a
                // module requesting 0 W cannot break band compatibility.
                requestedIds = new HashSet<string>(tick.requests.Where(r => r.requestedW > 0d).Select(r => r.id), StringComparer.Ordinal);
                commonCriticalBand = GovernorModesV03.HasCommonCriticalBand(profile, requestedIds);
                decisions.AddRange(mode.decisions); decisions.AddRange(protection.decisions);
                // When no common band exists, every requested module gets a zero-energy stage-0
                // decision in ordinal id order. PreparePlans later zeroes their work unless the
                // module is the first vital id.
                if (!commonCriticalBand) foreach (var m in profile.modules.Where(x => requestedIds.Contains(x.id)).OrderBy(x => x.id, StringComparer.Ordinal)) decisions.Add(new GovernorDecisionV03 { id = "compatibility:" + m.id + ":incompatible-thermal-bands", moduleId = m.id, stage = "0", reason = "incompatible-thermal-bands", requestedJ = 0d, actualJ = 0d });
                // Single throws when a profile bank is missing from the state or listed there
                // twice.
                foreach (var bank in profile.banks) transactions[bank.id] = GovernorBufferBankV03.Create(bank, state.bufferEnergyJByBank.Single(x => x.id == bank.id).energyJ, seconds);
                shipEnergy = state.shipEnergyJ; shipRemainder = state.shipEnergyRemainderJ;
            }
            private readonly ModeResolutionV03 mode; private readonly ProtectionResultV03 protection; private readonly Dictionary<string, GovernorModuleStateV03> protectedById; private readonly Dictionary<string, double> requested; private readonly HashSet<string> requestedIds;
            private readonly bool commonCriticalBand;
            /// <summary>
            /// storageCap is set by Dispatch. hostHeat collects module aux heat sent to the ship in
            /// EmitPlan. electricalWantedActual is the electricity the realized plans use, and
            /// Commit must cover it from storage or sources.
            /// </summary>
            private int dispatchCount; private int entrySequence; private double shipEnergy, shipRemainder, storageCap, hostHeat, electricalWantedActual;
            private ResourceLedgerV03 resourceLedger; private GovernorStateWaterEnthalpyJByTankV03[] waterStates;
            /// <summary>
            /// A module with no request entry counts as requesting 0 W.
            /// </summary>
            private double Request(string id) { return requested.TryGetValue(id, out var r) ? r : 0d; }
            private double Temperature() { return GovernorIntegratorV03.ShipTemperature(profile, shipEnergy, shipRemainder); }
            /// <summary>
            /// Above and Below compare the compensated ship energy with a target energy, namely a
            /// temperature times the heat capacity. For example, with 1000 J/K and a 300 K target
            /// the target is 300000 J. At 300500 J, Above gives 500 and Below gives 0.
            /// </summary>
            private double Above(double target) { return Math.Max(0d, shipEnergy - target + shipRemainder); }
            private double Below(double target) { return Math.Max(0d, target - shipEnergy - shipRemainder); }
            /// <summary>
            /// A positive delta warms the ship. The integrator keeps a remainder so that many small
            /// deltas do not lose precision against a large total.
            /// </summary>
            private void ApplyDelta(double delta) { var c = GovernorIntegratorV03.IntegrateCompensated("ship", shipEnergy, shipRemainder, delta); shipEnergy = c.energyJ; shipRemainder = c.remainderJ; }
            /// <summary>
            /// The five-digit sequence prefix makes the ordinal sort in Commit keep creation order.
            /// For example, the eighth entry gets "00007:label".
            /// </summary>
            private string NextId(string label) { return (entrySequence++).ToString("D5", CultureInfo.InvariantCulture) + ":" + label; }
            /// <summary>
            /// An entry counts as external input only when neither energy nor mass is negative.
            /// Otherwise it is an external output.
            /// </summary>
            private static GovernorLedgerEntryV03 External(string id, string owner, string node, string other, double energy, string resource = null, double mass = 0d) { return new GovernorLedgerEntryV03 { id = id, ownerId = owner, kind = energy >= 0d && mass >= 0d ? "external-input" : "external-output", nodeId = node, counterpartyId = other, energyJ = energy, resourceId = resource, massKg = mass }; }
            /// <summary>
            /// A module with no hydrogen cooler uses its own minimum source temperature. A cooler
            /// uses its floor, raised to quietOffK in Quiet mode when that value is higher.
            /// </summary>
            private double SourceFloor(ModulePlan p) { var cooler = profile.hydrogenCoolers.FirstOrDefault(x => x.moduleId == p.module.id); if (cooler == null) return p.module.minSourceTemperatureK.value; return mode.effectiveMode == "Quiet" ? Math.Max(cooler.floorK.value, profile.modes.quietOffK.value) : cooler.floorK.value; }
            /// <summary>
            /// A module with no hydrogen cooler uses a fixed mass per joule. For a cooler, the
            /// specific export energy is interpolated linearly on the curve and clamped at both
            /// ends, and mass per useful joule is (1 + electric + exported aux) / specific. For
            /// example, points (20 K, 100) and (40 K, 300) at 30 K give 200 J/kg, and with electric
            /// 0.2 and export 0.3 the result is 1.5/200 = 0.0075 kg/J.
            /// </summary>
            private double MassRate(ModuleProfileV03 m, double temperature)
            {
                var cooler = profile.hydrogenCoolers.FirstOrDefault(x => x.moduleId == m.id); if (cooler == null) return m.massKgPerJ.value;
                var curve = cooler.specificExportByTemperature; double specific = curve[curve.Length - 1].specificEnergyJPerKg.value;
                if (temperature <= curve[0].temperatureK.value) specific = curve[0].specificEnergyJPerKg.value;
                else if (temperature < curve[curve.Length - 1].temperatureK.value) for (int i = 1; i < curve.Length; i++) { var right = curve[i]; var left = curve[i - 1]; if (!(temperature > right.temperatureK.value)) { double f = (temperature - left.temperatureK.value) / (right.temperatureK.value - left.temperatureK.value); specific = left.specificEnergyJPerKg.value + f * (right.specificEnergyJPerKg.value - left.specificEnergyJPerKg.value); break; } }
                double exportRatio = m.auxHeatDestination == "export" ? m.auxHeatJPerJ.value : 0d;
                return (1d + m.electricJPerJ.value + exportRatio) / specific;
            }

            /// <summary>
            /// Moves ship heat into banks in ordinal id order until wanted is covered, and returns
            /// the amount actually captured. A bank is skipped when it already gave out energy this
            /// tick or when it is not colder than the ship. Each acceptance is the smallest of the
            /// remaining amount, the capacity room, the input and shared rate budgets and the
            /// conductance head. Because each capture cools the ship, the next bank sees a smaller
            /// temperature difference.
            /// </summary>
            private double Capture(string stage, double wanted, string owner)
            {
                double remaining = Math.Max(0d, wanted);
                foreach (var bank in profile.banks.OrderBy(x => x.id, StringComparer.Ordinal))
                {
                    if (remaining <= 0d) break; var transaction = transactions[bank.id]; if (transaction.outputJ > 0d) continue;
                    // The bank temperature comes from its start-of-tick energy, not its updated
                    // energy, so the temperature difference stays fixed for each bank within the
                    // tick.
                    double temperature = Temperature(), delta = temperature - GovernorBufferBankV03.Temperature(bank, transaction.originalEnergyJ); if (delta <= 0d) continue;
                    // The head is the unused conductance budget (W/K × seconds) times the
                    // temperature difference. For example, 30 W/K at 30 Hz gives 1 J/K, and a 5 K
                    // difference allows 5 J.
                    double head = Math.Max(0d, bank.conductanceWPerK.value * seconds - transaction.conductanceUsedJPerK) * delta;
                    double accepted = Min(remaining, bank.capacityJ.value - transaction.energyJ, bank.inputW.value * seconds - transaction.inputJ, bank.sharedW.value * seconds - transaction.inputJ - transaction.outputJ, head); if (accepted <= 0d) continue;
                    transactions[bank.id] = GovernorBufferBankV03.Transfer(transaction, new BufferTransferV03 { id = stage + ":" + bank.id + ":" + owner, ownerId = owner, otherNodeId = "ship", direction = "in", energyJ = accepted, otherTemperatureK = temperature }); ApplyDelta(-accepted); remaining -= accepted; activeStages.Add(stage);
                }
                return wanted - remaining;
            }

            /// <summary>
            /// Mirror of Capture. It warms the ship toward a target temperature using banks warmer
            /// than the ship, skips any bank that took input this tick, and draws at most the
            /// bank's start-of-tick energy minus what it has already given out. The governor owns
            /// these transfers, and each one raises the ship temperature seen by the next bank.
            /// </summary>
            private void Release(string stage, double target)
            {
                double released_required = Below(target * profile.ship.heatCapacityJPerK.value);
                foreach (var bank in profile.banks.OrderBy(x => x.id, StringComparer.Ordinal))
                {
                    if (released_required <= 0d) break; var transaction = transactions[bank.id]; if (transaction.inputJ > 0d) continue;
                    double temperature = Temperature(), delta = GovernorBufferBankV03.Temperature(bank, transaction.originalEnergyJ) - temperature; if (delta <= 0d) continue;
                    double head = Math.Max(0d, bank.conductanceWPerK.value * seconds - transaction.conductanceUsedJPerK) * delta;
                    double released = Min(released_required, transaction.originalEnergyJ - transaction.outputJ, bank.outputW.value * seconds - transaction.outputJ, bank.sharedW.value * seconds - transaction.inputJ - transaction.outputJ, head); if (released <= 0d) continue;
                    transactions[bank.id] = GovernorBufferBankV03.Transfer(transaction, new BufferTransferV03 { id = stage + ":" + bank.id + ":ship-release", ownerId = "governor", otherNodeId = "ship", direction = "out", energyJ = released, otherTemperatureK = temperature }); ApplyDelta(released); released_required -= released; activeStages.Add(stage);
                }
            }

            /// <summary>
            /// Adds up the module's surfaces' signed radiation over one second at the start-of-tick
            /// temperature. The sum must beat the pump power grown by the worst fuel-source
            /// overhead, (1/efficiency − 1) × host fraction. For example, efficiency 0.4 and host
            /// fraction 0.5 give 0.75, so a 100 W pump needs more than 175 W of surface. Sources
            /// with no fuel value add no overhead.
            /// </summary>
            private bool PaidPanelNetPositive(ModuleProfileV03 module)
            {
                double surface = 0d;
                foreach (var item in profile.surfaces) if (item.moduleId == module.id) surface += GovernorIntegratorV03.SignedRadiation(item, initialTemperature, tick.environment.temperatureK, 1d);
                double fuelOverhead = 0d; foreach (var source in profile.electrical.sources) if (source.fuelJPerKg != null) fuelOverhead = Math.Max(fuelOverhead, (1d / source.efficiency.value - 1d) * source.hostHeatFraction.value);
                return surface > module.activePanelV1.pumpPowerW.value * (1d + fuelOverhead);
            }

            /// <summary>
            /// Returns −1 for a surface not tied to an active-panel plan, which ApplyEnvironment
            /// then treats as passive. It returns 0 in Quiet mode or when the environment is not
            /// colder than the ship. Otherwise the duty is the fraction of pump energy realized.
            /// For example, a 60 W pump at 30 Hz needs 2 J, so 1 J of actual work gives a duty of
            /// 0.5.
            /// </summary>
            private double PaidSurfaceDuty(SurfaceProfileV03 surface)
            {
                if (surface.moduleId == null) return -1d; ModulePlan plan = null; foreach (var item in plans) if (item.module.id == surface.moduleId && item.module.activePanelV1 != null) { plan = item; break; } if (plan == null) return -1d;
                if (mode.effectiveMode == "Quiet" || tick.environment.temperatureK >= initialTemperature) return 0d;
                var protectedModule = protectedById[plan.module.id]; double request;
                // An explicit zero request, a stop or a zero thermal factor keeps the stored
                // deployment as full or none. A module with no request entry does not take this
                // branch.
                if ((requested.TryGetValue(plan.module.id, out request) && request == 0d) || protectedModule.durabilityStopped || protectedModule.thermalStopped || GovernorModesV03.ThermalFactor(profile, mode.effectiveMode, plan.module, initialTemperature).factor == 0d)
                { foreach (var item in state.surfaceDeploymentById) if (item.id == surface.id) return item.deployed ? 1d : 0d; return 0d; }
                return Math.Min(1d, plan.actualJ / (plan.module.activePanelV1.pumpPowerW.value * seconds));
            }

            /// <summary>
            /// Plans are returned sorted by ordinal module id. Ids with no plan, such as generator
            /// modules, are dropped silently.
            /// </summary>
            private ModulePlan[] ChannelPlans(IEnumerable<string> ids) { var set = new HashSet<string>(ids, StringComparer.Ordinal); var selected = new List<ModulePlan>(); foreach (var p in plans) if (set.Contains(p.module.id)) selected.Add(p); return GovernorSeqV03.SortOrdinal(selected, p => p.module.id); }
            /// <summary>
            /// The capacity shown is the planned desiredJ, and it becomes the upper bound that
            /// PropulsionTickV03.Dispatch checks demand against.
            /// </summary>
            public GovernorPropulsionLimitV03[] PropulsionLimits(IEnumerable<string> ids) { var selected = ChannelPlans(ids); var result = new GovernorPropulsionLimitV03[selected.Length]; for (int i = 0; i < selected.Length; i++) { var p = selected[i]; result[i] = new GovernorPropulsionLimitV03 { moduleId = p.module.id, requestedJ = p.requestedJ, capacityJ = p.desiredJ, reason = p.reason }; } return result; }
            /// <summary>
            /// The grant is resourceCappedJ after dispatch, which already includes power, resource
            /// and reservation limits.
            /// </summary>
            public GovernorPropulsionGrantV03[] PropulsionGrants(IEnumerable<string> ids) { var selected = ChannelPlans(ids); var result = new GovernorPropulsionGrantV03[selected.Length]; for (int i = 0; i < selected.Length; i++) { var p = selected[i]; result[i] = new GovernorPropulsionGrantV03 { moduleId = p.module.id, requestedJ = p.requestedJ, grantedJ = p.resourceCappedJ, reason = p.reason }; } return result; }
            /// <summary>
            /// Lowers each named plan to the caller's demand and resets both caps to it, so that
            /// ReserveAndDispatch recomputes them from that level. In Production the demand also
            /// replaces requestedJ, so decisions report it. Plans not named stay unchanged.
            /// </summary>
            public void ApplyDemand(IReadOnlyDictionary<string, double> demand) { foreach (var p in plans) if (demand.TryGetValue(p.module.id, out var wanted)) { p.desiredJ = Math.Min(p.desiredJ, wanted); p.powerCappedJ = p.desiredJ; p.resourceCappedJ = p.desiredJ; if (production) p.requestedJ = wanted; } }
            /// <summary>
            /// Builds cause flags for the HUD. Each plan gets its reason, plus "power-limited" when
            /// the power cap falls materially below desired and "resource-reserved" when the
            /// resource cap falls below the power cap. Each electrical source gets resource and
            /// mode causes and a capacity ratio, which is NaN when its maximum output is not
            /// positive.
            /// </summary>
            public F2HudDispatchEvidence ObserveHud()
            {
                var evidence = new F2HudDispatchEvidence(); var modules = new List<F2HudDispatchModule>();
                foreach (var p in plans)
                {
                    ushort causes = F2HudCodec.Cause(p.reason);
                    if (MateriallyLess(p.powerCappedJ, p.desiredJ, 1e-6)) causes |= F2HudCodec.Cause("power-limited");
                    if (MateriallyLess(p.resourceCappedJ, p.powerCappedJ, 1e-6)) causes |= F2HudCodec.Cause("resource-reserved");
                    modules.Add(new F2HudDispatchModule { Id = p.module.id, Causes = causes });
                    // Resource reservation and stage-6 bank limits may leave a
                    // positive useful grant, so the HUD must consume the
                    // governor's realized electric commitment rather than the
                    // stage-1/2 power cap.  This keeps the guarded readout on
                    // the authoritative SC-21 demand/source path.
                    evidence.ElectricRequestedJ += p.desiredJ * p.module.electricJPerJ.value;
                    // deliveredElectricCapJ is set only by Dispatch, so a HUD read before dispatch
                    // reports zero granted electricity.
                    evidence.ElectricGrantedJ += p.deliveredElectricCapJ;
                }
                foreach (var source in profile.electrical.sources)
                {
                    // A source that does not burn fuel has no resource limit, so only power
                    // availability caps it.
                    double resource = double.MaxValue;
                    if (source.resourceId != null && source.fuelJPerKg != null)
                    {
                        sourceReservations.TryGetValue(source.id, out var reserved); resourceRemaining.TryGetValue(source.resourceId, out var remaining); flowRemaining.TryGetValue(source.resourceId, out var flow);
                        // The energy the fuel can yield is the reserved mass plus the smaller of
                        // the leftover stock and flow, times fuel energy and efficiency. For
                        // example, 0.1 kg reserved, 0.5 kg of stock and 0.2 kg of flow give 0.3
                        // kg, and at 1e6 J/kg and 0.4 efficiency that is 120000 J.
                        resource = ((reserved?.massKg ?? 0d) + Math.Max(0d, Math.Min(remaining, flow))) * source.fuelJPerKg.value * source.efficiency.value;
                    }
                    double wanted = SourcePowerJ(source), granted = SourceAvailable(source) && QuietSourceAllowed() ? Math.Min(wanted, resource) : 0d;
                    ushort causes = 0;
                    // A source that has no usable fuel at all is marked empty. When some fuel
                    // remains but too little for its power, it is marked reserved.
                    if (resource + 1e-6 < wanted) causes |= F2HudCodec.Cause(resource <= 0d ? "resource-empty" : "resource-reserved");
                    if (!QuietSourceAllowed()) causes |= F2HudCodec.Cause("mode-not-permitted");
                    modules.Add(new F2HudDispatchModule { Id = source.moduleId, Causes = causes, CapacityRatio = source.maxOutputW.value <= 0d ? double.NaN : granted / (source.maxOutputW.value * seconds) });
                }
                evidence.Modules = modules.ToArray();
                return evidence;
            }
            /// <summary>
            /// Realizes every plan before emitting any, so that all bank transfers and ship pickups
            /// are in place before packages and electricity totals are built. Next, water tanks
            /// exchange heat with the ship in ordinal id order. Last, unless the mode is Quiet or
            /// the cold-protection latch is set, banks release heat as stage "7" when the ship is
            /// below the normal target.
            /// </summary>
            public void PerformActualWork()
            {
                foreach (var p in plans) RealizePlan(p); foreach (var p in plans) EmitPlan(p); execution.Add("actual-work-packages");
                waterStates = GovernorSchemaV03.Copy(state.waterEnthalpyJByTank);
                foreach (var tank in GovernorSeqV03.SortOrdinal(profile.waterTanks, x => x.id))
                {
                    int index = Array.FindIndex(waterStates, x => x.id == tank.id); var old = waterStates[index];
                    // Tank heat capacity is the tank resource's mass times its specific heat.
                    // Single throws when the resource is missing or listed twice.
                    double capacity = GovernorSeqV03.Single(state.resourceMassKg, x => x.id == tank.resourceId).massKg * tank.heatCapacityJPerKgK.value;
                    // The requested protection is the enthalpy still needed to reach
                    // protectionOffK, measured from the reference temperature. For example, 100 kg
                    // at 4000 J/kgK gives 400000 J/K, and 7 K above reference needs 2.8e6 J, so an
                    // enthalpy of 2.0e6 requests 0.8e6 J.
                    double requestedProtection = Math.Max(0d, capacity * (tank.protectionOffK.value - tank.referenceTemperatureK.value) - old.enthalpyJ);
                    // Protection switches on when enthalpy is at or below the protectionOnK level.
                    // The exchange id includes the tick index, which keeps ledger ids distinct
                    // across ticks.
                    var transaction = GovernorWaterTankV03.Exchange(new WaterExchangeInputV03 { profile = tank, resources = state.resourceMassKg, state = new WaterStateV03 { enthalpyJ = old.enthalpyJ, phase = old.phase }, envelope = new WaterEnvelopeV03 { minTemperatureK = profile.numerical.minEnvironmentK.value, maxTemperatureK = profile.numerical.maxEnvironmentK.value }, protectionActive = old.enthalpyJ <= capacity * (tank.protectionOnK.value - tank.referenceTemperatureK.value), shipTemperatureK = Temperature(), seconds = seconds, requestedJ = requestedProtection, id = "1:water:" + tank.id + ":" + GovernorCanonicalV03.Number(state.tickIndex), ownerId = tank.id, shipNodeId = "ship" });
                    waterStates[index] = new GovernorStateWaterEnthalpyJByTankV03 { id = tank.id, enthalpyJ = transaction.state.enthalpyJ, phase = transaction.state.phase };
                    // A positive exchange takes heat out of the ship, so it is applied with a
                    // negative sign.
                    ApplyDelta(-transaction.exchangeJ); entries.AddRange(transaction.entries);
                    if (transaction.protectionActive) { activeStages.Add("1"); decisions.Add(new GovernorDecisionV03 { id = "tank:" + tank.id + ":protection", moduleId = tank.id, stage = "1", reason = "tank-cold-protection", requestedJ = requestedProtection, actualJ = transaction.exchangeJ }); }
                }
                if (mode.effectiveMode != "Quiet" && !mode.shipColdProtection && Temperature() < profile.modes.normalTargetK.value) Release("7", profile.modes.normalTargetK.value);
            }
            /// <summary>
            /// Sets actualJ per module kind. An active panel realizes its resource cap with no
            /// direct ship transfer, because its cooling enters through surface duty in
            /// ApplyEnvironment. A heater warms the ship no further than coldOffK. A cooler takes
            /// heat first from the ship above its floor and then from its granted banks. An
            /// ordinary module with banks draws only from granted banks. Anything else realizes its
            /// resource cap as is.
            /// </summary>
            private void RealizePlan(ModulePlan p)
            {
                var m = p.module;
                if (m.activePanelV1 != null) { p.actualJ = p.resourceCappedJ; if (p.actualJ > 0d) activeStages.Add(p.stage); return; }
                if (m.kind == "heater")
                {
                    // For example, a 5000 J heater cap, 1000 J/K, coldOffK 290 and ship energy
                    // 289000 J leave a 1000 J deficit, so the heater adds 1000 J.
                    p.actualJ = Math.Min(p.resourceCappedJ, Below(profile.modes.coldOffK.value * profile.ship.heatCapacityJPerK.value)); ApplyDelta(p.actualJ); if (p.actualJ > 0d) activeStages.Add("1");
                }
                else if (IsCooling(m.kind))
                {
                    // The ship pickup stops at the floor temperature. For example, a 10 J cap with
                    // only 4 J above the floor takes 4 J from the ship and leaves 6 J to draw from
                    // bank allocations.
                    double floor = SourceFloor(p); p.pickupShipJ = Math.Min(p.resourceCappedJ, Above(floor * profile.ship.heatCapacityJPerK.value)); ApplyDelta(-p.pickupShipJ); double needed = p.resourceCappedJ - p.pickupShipJ;
                    if (allocatedByModule.TryGetValue(m.id, out var allocated)) foreach (var item in allocated)
                        {
                            if (needed <= 0d) break; var transaction = transactions[item.id]; double moved = Math.Min(item.energyJ, needed); if (moved <= 0d) continue;
                            // When a bank transfer throws ArgumentOutOfRangeException, the plan is
                            // marked temperature-head, the bank's transaction stays unchanged and
                            // the loop tries the next allocation.
                            try { transactions[item.id] = GovernorBufferBankV03.Transfer(transaction, new BufferTransferV03 { id = "6:" + item.id + ":" + m.id, ownerId = m.id, otherNodeId = "module:" + m.id, direction = "out", energyJ = moved, otherTemperatureK = floor }); p.pickupByBank.Add(new EnergyAmountV03 { id = item.id, energyJ = moved }); needed -= moved; }
                            catch (ArgumentOutOfRangeException) { p.reason = "temperature-head"; }
                        }
                    p.actualJ = p.pickupShipJ + Sum(p.pickupByBank, x => x.energyJ); if (p.actualJ > 0d) activeStages.Add(p.stage);
                }
                else if (m.kind == "ordinary" && m.compatibleBankIds.Length != 0)
                {
                    double needed = p.resourceCappedJ; if (allocatedByModule.TryGetValue(m.id, out var allocated)) foreach (var item in allocated)
                        {
                            if (needed <= 0d) break; var transaction = transactions[item.id]; double moved = Math.Min(item.energyJ, needed); if (moved <= 0d) continue; transactions[item.id] = GovernorBufferBankV03.Transfer(transaction, new BufferTransferV03 { id = "4:" + item.id + ":" + m.id, ownerId = m.id, otherNodeId = "module:" + m.id, direction = "out", energyJ = moved, otherTemperatureK = m.minSourceTemperatureK.value }); p.pickupByBank.Add(new EnergyAmountV03 { id = item.id, energyJ = moved }); needed -= moved;
                        }
                    // A draw that falls materially short of the resource cap is marked
                    // shared-port-limited, because the final allocation gave the module less bank
                    // energy than planned.
                    p.actualJ = Sum(p.pickupByBank, x => x.energyJ); if (MateriallyLess(p.actualJ, p.resourceCappedJ, 1e-6)) p.reason = "shared-port-limited"; if (p.actualJ > 0d) activeStages.Add(p.stage);
                }
                else { p.actualJ = p.resourceCappedJ; if (p.actualJ > 0d) activeStages.Add(p.stage); }
            }
            /// <summary>
            /// Turns a realized plan into electricity use, aux heat, resource mass, an optional
            /// outward path, a work package and a decision. For example, 100 J of useful work with
            /// electric 0.5 and 0.2 exported aux gives 50 J of electricity, 20 J exported and a 170
            /// J outward path for a cooling module.
            /// </summary>
            private void EmitPlan(ModulePlan p)
            {
                var m = p.module; double electric = p.actualJ * m.electricJPerJ.value; electricalWantedActual += electric;
                // For an active panel, all pump electricity becomes ship host heat. Other modules
                // send their aux heat either to the ship or to export according to
                // auxHeatDestination.
                double aux = m.activePanelV1 != null ? electric : p.actualJ * m.auxHeatJPerJ.value * (m.auxHeatDestination == "ship" ? 1d : 0d);
                double exported = p.actualJ * m.auxHeatJPerJ.value * (m.auxHeatDestination == "export" ? 1d : 0d); hostHeat += aux;
                var resources = m.resourceId == null || p.massKgPerUsefulJ == 0d ? Array.Empty<ResourceAmountV03>() : new[] { new ResourceAmountV03 { id = m.resourceId, massKg = p.actualJ * p.massKgPerUsefulJ } };
                // Only non-panel cooling modules get an outward path. Hydrogen and water coolers
                // carry the heat away in a working body, and the rest radiate it.
                double directOutward = m.activePanelV1 == null && IsCooling(m.kind) ? p.actualJ + electric + exported : 0d;
                var package_outward = directOutward > 0d ? new[] { new OutwardPathV03 { id = "outward:" + m.id + ":" + GovernorCanonicalV03.Number(state.tickIndex), ownerId = m.id, kind = m.kind == "h2-cooler" || m.kind == "water-cooler" ? "working-body" : "radiation", energyJ = directOutward, irJ = directOutward, emJ = 0d } } : Array.Empty<OutwardPathV03>(); outward.AddRange(package_outward);
                if (p.actualJ > 0d) packages.Add(new WorkPackageV03 { id = "package:" + m.id + ":" + GovernorCanonicalV03.Number(state.tickIndex), moduleId = m.id, stage = p.stage, usefulOutputJ = p.actualJ, pickupShipJ = p.pickupShipJ, pickupByBank = GovernorSeqV03.SortOrdinal(p.pickupByBank, x => x.id), electricJ = electric, resourceKg = resources, hostHeatJ = aux, exportedAuxHeatJ = exported, outward = package_outward });
                // Idle modules that requested nothing leave no decision, which keeps the decision
                // list to modules that either wanted work or were limited.
                if (p.requestedJ > 0d || p.reason != "idle") decisions.Add(new GovernorDecisionV03 { id = "module:" + m.id + ":" + p.reason, moduleId = m.id, stage = p.stage, reason = p.reason, requestedJ = p.requestedJ, actualJ = p.actualJ });
            }
            /// <summary>
            /// Covers the electricity that storage does not supply, using sources in ordinal id
            /// order until the need is met. Unavailable sources, and all sources when Quiet mode
            /// forbids them, are skipped. Throws when more than 1e-9 J stays unmet, because
            /// dispatch promised more than the sources can finally deliver.
            /// </summary>
            private Dictionary<string, SourceActual> ProduceSources(double storageUsed)
            {
                double sourceNeed = Math.Max(0d, electricalWantedActual - storageUsed); var results = new Dictionary<string, SourceActual>(StringComparer.Ordinal);
                foreach (var source in GovernorSeqV03.SortOrdinal(profile.electrical.sources, x => x.id))
                {
                    if (sourceNeed <= 0d) break; if (!SourceAvailable(source) || !QuietSourceAllowed()) continue;
                    double generated = Min(sourceNeed, source.maxOutputW.value * seconds, FuelCap(source));
                    // For example, 400 J generated at 1000 J/kg and 0.4 efficiency burns 1 kg.
                    // That gives 1000 J of fuel energy, a 600 J loss, 150 J of host heat at a 0.25
                    // host fraction and 450 J of exhaust. A source with no fuel value has no loss.
                    double fuel = source.fuelJPerKg == null ? 0d : generated / (source.fuelJPerKg.value * source.efficiency.value);
                    // In Production, the fuel burned cannot exceed what was reserved for the
                    // source. Loss is then measured from that clamped fuel.
                    if (production && source.fuelJPerKg != null) fuel = Math.Min(fuel, ReservedFuel(source));
                    double loss = (source.fuelJPerKg == null ? generated : fuel * source.fuelJPerKg.value) - generated, host = loss * source.hostHeatFraction.value, exhaust = loss - host;
                    OutwardPathV03 path = exhaust <= 0d ? null : new OutwardPathV03 { id = "outward:" + source.id + ":" + GovernorCanonicalV03.Number(state.tickIndex), ownerId = source.id, kind = "source-exhaust", energyJ = exhaust, irJ = exhaust, emJ = 0d };
                    results[source.id] = new SourceActual { generatedJ = generated, fuelKg = fuel, hostHeatJ = host, exhaustJ = exhaust, outwardPath = path };
                    if (path != null) outward.Add(path); sourceNeed -= generated;
                }
                execution.Add("actual-source-losses");
                if (sourceNeed > 1e-9) throw new ArgumentOutOfRangeException("electrical dispatch exceeded final source cap");
                return results;
            }

            /// <summary>
            /// Checks whether debiting every reservation from the starting balances in double
            /// arithmetic reproduces each resource's total within tolerance, and if so returns the
            /// input unchanged. Otherwise it rebuilds each line, ordered by owner and then resource
            /// id, so that each debit is exactly the representable difference between successive
            /// balances. Any mass that could not be debited is added to shortfall per resource.
            /// </summary>
            private List<ResourceReservationV03> RepresentableConsumption(List<ResourceReservationV03> consumed, Dictionary<string, double> shortfall)
            {
                var start = new Dictionary<string, double>(StringComparer.Ordinal);
                foreach (var r in state.resourceMassKg) start.Add(r.id, r.massKg);
                var ideal = new Dictionary<string, double>(start, StringComparer.Ordinal); var consumption = new Dictionary<string, double>(StringComparer.Ordinal); var ordered = GovernorSeqV03.SortOrdinal(consumed, x => x.ownerId);
                foreach (var reservation in ordered) foreach (var entry in reservation.resources) { ideal[entry.id] -= entry.massKg; consumption[entry.id] = (consumption.TryGetValue(entry.id, out var old) ? old : 0d) + Math.Abs(entry.massKg); }
                // Both sides of the check use the conservation tolerance minus its zero-amount
                // floor, so only the part that grows with the consumed amount is allowed.
                bool represented = true; foreach (var item in consumption) if (!(Math.Abs(ideal[item.Key] - start[item.Key] + item.Value) <= GovernorTolerancesV03.Conservation(item.Value, true) - GovernorTolerancesV03.Conservation(0d, true))) { represented = false; break; }
                if (represented) return consumed;
                var remaining = new Dictionary<string, double>(start, StringComparer.Ordinal); var output = new List<ResourceReservationV03>();
                // When rounding makes a debit larger than requested, the next balance moves one
                // ulp upward, and this works the same way for positive and negative values. For
                // example, a debit that rounds from 1e-17 up to a full ulp of the balance is
                // shaved back, and the difference becomes a shortfall.
                foreach (var reservation in ordered)
                { var line = new List<ResourceAmountV03>(); foreach (var entry in GovernorSeqV03.SortOrdinal(reservation.resources, x => x.id)) { double value = remaining[entry.id], next = value - entry.massKg; if (value - next > entry.massKg) next = BitConverter.Int64BitsToDouble(BitConverter.DoubleToInt64Bits(next) + (next >= 0d ? 1L : -1L)); double actual = Math.Max(0d, value - next); remaining[entry.id] = value - actual; line.Add(new ResourceAmountV03 { id = entry.id, massKg = actual }); double missing; shortfall[entry.id] = (shortfall.TryGetValue(entry.id, out missing) ? missing : 0d) + (entry.massKg - actual); } output.Add(new ResourceReservationV03 { ownerId = reservation.ownerId, resources = line.ToArray() }); }
                return output;
            }

            /// <summary>
            /// A source with no reservation has no fuel to burn.
            /// </summary>
            private double ReservedFuel(GovernorProfileElectricalSourcesV03 s) { return sourceReservations.TryGetValue(s.id, out var value) ? value.massKg : 0d; }

            /// <summary>
            /// Picks the first source in ordinal id order that burns fuel, has a positive request
            /// on its module and is available. Returns null whenever Quiet mode forbids sources.
            /// </summary>
            private GovernorProfileElectricalSourcesV03 ChargingSource()
            {
                if (!QuietSourceAllowed()) return null;
                foreach (var source in GovernorSeqV03.SortOrdinal(profile.electrical.sources, x => x.id))
                    if (source.resourceId != null && source.fuelJPerKg != null && Request(source.moduleId) > 0d && SourceAvailable(source)) return source;
                return null;
            }

            /// <summary>
            /// Runs the charging source to cover the load and to charge storage. Generation is the
            /// smallest of source power, fuel cap and load plus charge room, and storage covers any
            /// load left over. For example, a 300 J load with 200 J of charge room and 450 J of
            /// power charges 150 J, while 250 J of power draws 50 J from storage. Throws when
            /// storage cannot cover that remainder.
            /// </summary>
            private Dictionary<string, SourceActual> ProduceCharging(GovernorProfileElectricalSourcesV03 source, out double charge)
            {
                double wanted = electricalWantedActual; double maxCharge = Math.Max(0d, Math.Min(profile.electrical.storage.maxChargeW.value * seconds, profile.electrical.storage.capacityJ.value - state.electricalChargeJ));
                double generated = Min(SourcePowerJ(source), FuelCap(source), wanted + maxCharge); double directNeed = Math.Max(0d, wanted - generated); if (directNeed > storageCap + 1e-9) throw new ArgumentOutOfRangeException("electrical dispatch exceeded final source cap"); directNeed = Math.Min(directNeed, storageCap);
                double fuel = Math.Min(generated / (source.fuelJPerKg.value * source.efficiency.value), ReservedFuel(source)); double fuelEnergy = fuel * source.fuelJPerKg.value; double loss = Math.Max(0d, fuelEnergy - generated), host = loss * source.hostHeatFraction.value, exhaust = loss - host;
                OutwardPathV03 path = exhaust <= 0d ? null : new OutwardPathV03 { id = "outward:" + source.id + ":" + GovernorCanonicalV03.Number(state.tickIndex), ownerId = source.id, kind = "source-exhaust", energyJ = exhaust, irJ = exhaust, emJ = 0d };
                var results = new Dictionary<string, SourceActual>(StringComparer.Ordinal); if (generated > 0d) { results[source.id] = new SourceActual { generatedJ = generated, fuelKg = fuel, hostHeatJ = host, exhaustJ = exhaust, outwardPath = path }; if (path != null) outward.Add(path); }
                execution.Add("actual-source-losses");
                // The new charge is capped at storage capacity after adding the surplus and
                // subtracting the storage draw.
                charge = Math.Min(profile.electrical.storage.capacityJ.value, GovernorIntegratorV03.Integrate("electrical", state.electricalChargeJ, Math.Max(0d, generated - wanted) - directNeed));
                return results;
            }

            /// <summary>
            /// Applies late heat. This covers external heating and cooling, radiation from passive
            /// and paid surfaces, module aux heat and source host heat. The net change goes to the
            /// ship, and stage "8" then captures any positive net heat above the release
            /// temperature. After that, all work, bank and environment ledger entries are appended.
            /// </summary>
            private void ApplyEnvironment(Dictionary<string, SourceActual> actual)
            {
                double external = tick.environment.externalHeatingW * seconds; double radiation = 0d;
                var deploymentById = new Dictionary<string, bool>(StringComparer.Ordinal);
                foreach (var d in mode.surfaceDeploymentById) deploymentById.Add(d.id, d.deployed);
                foreach (var surface in profile.surfaces)
                {
                    double duty = PaidSurfaceDuty(surface);
                    // Thermoinverter surfaces and stowed passive surfaces add nothing. A passive
                    // surface must appear in the mode's deployment list, because the indexer
                    // throws otherwise.
                    if (surface.thermoinverterId != null || (duty < 0d && !deploymentById[surface.id])) continue;
                    // A paid surface's deployment follows its duty, and the write goes into the
                    // mode's list, which Commit stores as the next state.
                    if (duty >= 0d) { deploymentById[surface.id] = duty > 0d; foreach (var item in mode.surfaceDeploymentById) if (item.id == surface.id) item.deployed = duty > 0d; }
                    radiation += GovernorIntegratorV03.SignedRadiation(surface, initialTemperature, tick.environment.temperatureK, seconds) * (duty < 0d ? 1d : duty);
                }
                // Positive signed radiation is heat leaving the ship, so the net works out to
                // external + host + source host − cooling − radiation.
                double coolingInput = tick.environment.externalCoolingW * seconds, activeVacuumLoss = Math.Max(0d, -radiation), gain = Math.Max(0d, radiation), hostSum = Sum(actual.Values, x => x.hostHeatJ);
                // For example, 100 J of external heat, 30 J of module host heat, 20 J of source
                // host heat, 10 J of cooling and 60 J radiated give a net of 80 J. If the ship is
                // then 50 J above the release level, 50 J is captured.
                double rawLateHeat = external + hostHeat + hostSum + activeVacuumLoss - (coolingInput + gain), net = rawLateHeat;
                ApplyDelta(net); execution.Add("environment-outward");
                double releaseTemperature = mode.effectiveMode == "Quiet" && mode.quietHoldTemperatureK.HasValue ? mode.quietHoldTemperatureK.Value : profile.modes.normalTargetK.value;
                double plannedLateCapture = Math.Min(Math.Max(0d, net), Above(releaseTemperature * profile.ship.heatCapacityJPerK.value));
                Capture("8", plannedLateCapture, "late-heat"); execution.Add("stage-8-late-capture");
                AppendWorkEntries(); foreach (var item in transactions.Values) entries.AddRange(item.entries);
                if (external > 0d) entries.Add(External(NextId("environment-heating"), "environment", "ship", "environment", external));
                if (coolingInput > 0d) entries.Add(External(NextId("environment-cooling"), "environment", "ship", "environment", -coolingInput));
                if (radiation != 0d) entries.Add(External(NextId("passive-radiation"), "surface", "ship", "space", -radiation));
            }

            /// <summary>
            /// Writes each plan's energy flows as ledger entries, in plan order, so their NextId
            /// prefixes follow that order. These are the ship pickup, electricity, panel pump heat,
            /// aux heat to the ship or to export, the outward path, useful work for ordinary
            /// modules and heater output. A panel stops after its pump-heat entry.
            /// </summary>
            private void AppendWorkEntries()
            {
                foreach (var p in plans)
                {
                    var m = p.module; string node = "module:" + m.id;
                    if (p.pickupShipJ > 0d) entries.AddRange(GovernorConservationV03.TransferEntries(NextId("ship-pickup:" + m.id), m.id, "ship", node, p.pickupShipJ));
                    double electric = p.actualJ * m.electricJPerJ.value; if (electric > 0d) entries.AddRange(GovernorConservationV03.TransferEntries(NextId("electric:" + m.id), m.id, "electrical", node, electric));
                    if (m.activePanelV1 != null)
                    { if (electric > 0d) entries.AddRange(GovernorConservationV03.TransferEntries(NextId("panel-pump-host:" + m.id), m.id, node, "ship", electric)); continue; }
                    double aux = p.actualJ * m.auxHeatJPerJ.value * (m.auxHeatDestination == "ship" ? 1d : 0d), exported = p.actualJ * m.auxHeatJPerJ.value * (m.auxHeatDestination == "export" ? 1d : 0d);
                    if (aux > 0d) { entries.Add(External(NextId("aux-input:" + m.id), m.id, node, "operation", aux)); entries.AddRange(GovernorConservationV03.TransferEntries(NextId("aux-host:" + m.id), m.id, node, "ship", aux)); }
                    // Exported aux heat gets only an input entry, because it leaves the module
                    // through the outward path entry below.
                    if (exported > 0d) entries.Add(External(NextId("aux-input:" + m.id), m.id, node, "operation", exported));
                    // Uses the module's first package and that package's first outward path.
                    // EmitPlan adds at most one package per module in a tick.
                    OutwardPathV03 path = null; foreach (var item in packages) if (item.moduleId == m.id) { path = item.outward.Length == 0 ? null : item.outward[0]; break; }
                    if (path != null) entries.Add(External(NextId("outward:" + m.id), m.id, node, path.id, -path.energyJ));
                    if (m.kind == "ordinary") { double bank = Sum(p.pickupByBank, x => x.energyJ); if (bank > 0d) entries.Add(External(NextId("bank-work:" + m.id), m.id, node, "useful-work", -bank)); if (electric > 0d) entries.Add(External(NextId("electric-work:" + m.id), m.id, node, "useful-work", -electric)); }
                    if (m.kind == "heater" && p.actualJ > 0d) entries.AddRange(GovernorConservationV03.TransferEntries(NextId("heater:" + m.id), m.id, node, "ship", p.actualJ));
                }
            }

            /// <summary>
            /// Builds reservations from the resources actually used, covering module mass and
            /// source fuel, along with each source's fuel, generation, host heat and exhaust
            /// entries. In Production it also charges the reserved carry, makes the debits
            /// representable and derives the carry left over. The reservations are then committed
            /// to the ledger, and the returned entries are renumbered with NextId.
            /// </summary>
            private ResourceCommitV03 CommitResourceUse(Dictionary<string, SourceActual> actual)
            {
                var reservations = new List<ResourceReservationV03>();
                foreach (var p in plans) if (p.module.resourceId != null && p.massKgPerUsefulJ != 0d && p.actualJ != 0d) reservations.Add(new ResourceReservationV03 { ownerId = "module:" + p.module.id, resources = new[] { new ResourceAmountV03 { id = p.module.resourceId, massKg = p.actualJ * p.massKgPerUsefulJ } } });
                foreach (var s in profile.electrical.sources) if (actual.TryGetValue(s.id, out var a) && s.resourceId != null && a.fuelKg != 0d)
                    {
                        reservations.Add(new ResourceReservationV03 { ownerId = "source:" + s.id, resources = new[] { new ResourceAmountV03 { id = s.resourceId, massKg = a.fuelKg } } }); string node = "module:" + s.moduleId;
                        // A source that does not burn fuel records its generated energy as the
                        // input instead.
                        double fuelEnergy = s.fuelJPerKg != null ? a.fuelKg * s.fuelJPerKg.value : a.generatedJ; entries.Add(External(NextId("fuel-energy:" + s.id), s.id, node, "resource:" + s.resourceId, fuelEnergy, null, 0d));
                        if (a.generatedJ > 0d) entries.AddRange(GovernorConservationV03.TransferEntries(NextId("generation:" + s.id), s.id, node, "electrical", a.generatedJ));
                        if (a.hostHeatJ > 0d) entries.AddRange(GovernorConservationV03.TransferEntries(NextId("source-host:" + s.id), s.id, node, "ship", a.hostHeatJ));
                        if (a.outwardPath != null) entries.Add(External(NextId("source-exhaust:" + s.id), s.id, node, a.outwardPath.id, -a.exhaustJ));
                    }
                if (production)
                {
                    var carryLines = new List<KeyValuePair<string, double>>(); foreach (var pair in carryReserved) if (pair.Value > 0d) carryLines.Add(pair);
                    foreach (var pair in GovernorSeqV03.SortOrdinal(carryLines, x => x.Key)) reservations.Add(new ResourceReservationV03 { ownerId = CarryOwner(pair.Key), resources = new[] { new ResourceAmountV03 { id = pair.Key, massKg = pair.Value } } });
                    var shortfalls = new Dictionary<string, double>(StringComparer.Ordinal); reservations = RepresentableConsumption(reservations, shortfalls);
                    var carryAfter = new Dictionary<string, double>(StringComparer.Ordinal);
                    // Carry out is the carry that could not be reserved plus any rounding
                    // shortfall. For example, 2 kg carried in with 1.5 kg reserved leaves 0.5 kg.
                    // Only positive remainders are kept, in ordinal order.
                    foreach (var pair in carryIn) { carryAfter[pair.Key] = pair.Value - (carryReserved.TryGetValue(pair.Key, out var reserved) ? reserved : 0d); }
                    foreach (var pair in shortfalls) { carryAfter[pair.Key] = (carryAfter.TryGetValue(pair.Key, out var value) ? value : 0d) + pair.Value; }
                    var remainders = new List<KeyValuePair<string, double>>(); foreach (var pair in carryAfter) if (pair.Value > 0d) remainders.Add(pair);
                    var orderedRemainders = GovernorSeqV03.SortOrdinal(remainders, x => x.Key); var carryLine = new ResourceAmountV03[orderedRemainders.Length];
                    for (int i = 0; i < orderedRemainders.Length; i++) carryLine[i] = new ResourceAmountV03 { id = orderedRemainders[i].Key, massKg = orderedRemainders[i].Value };
                    ResourceCarryOut = carryLine;
                }
                var commit = GovernorResourceLedgerV03.Commit(resourceLedger, reservations); ReservationEvidence = commit.reservationEvidence; foreach (var entry in commit.entries) { var copy = GovernorSchemaV03.Copy(entry); copy.id = NextId("resource:" + entry.ownerId + ":" + entry.resourceId); entries.Add(copy); }
                return commit;
            }

            private static OutwardPathV03 CopyPath(OutwardPathV03 p) { return new OutwardPathV03 { id = p.id, ownerId = p.ownerId, kind = p.kind, energyJ = p.energyJ, irJ = p.irJ, emJ = p.emJ }; }

            /// <summary>
            /// Produces electricity, applies the environment, commits resources and then assembles
            /// the next state. The next state includes the mode, latches, bank directions,
            /// energies, charge, balances, protection state and the last limiting reasons. A
            /// conservation audit checks the ledger against the node deltas. All output lists are
            /// sorted by id, so results are identical for identical input.
            /// </summary>
            public GovernorTickResultV03 Commit()
            {
                Dictionary<string, SourceActual> actual; double chargeResult;
                var chargingSource = production ? ChargingSource() : null;
                if (chargingSource != null) actual = ProduceCharging(chargingSource, out chargeResult);
                else { double storageUsed = Math.Min(electricalWantedActual, storageCap); actual = ProduceSources(storageUsed); chargeResult = GovernorIntegratorV03.Integrate("electrical", state.electricalChargeJ, -storageUsed); }
                ApplyEnvironment(actual); var commit = CommitResourceUse(actual);
                var banks = GovernorSeqV03.SortOrdinal(profile.banks, x => x.id); var bufferEnergy = new EnergyAmountV03[banks.Length];
                for (int i = 0; i < banks.Length; i++) bufferEnergy[i] = new EnergyAmountV03 { id = banks[i].id, energyJ = transactions[banks[i].id].energyJ };
                // The ship delta includes the change in the remainder, so that compensated steps
                // are not lost from the audit.
                double shipDelta = GovernorConservationV03.Finite(shipEnergy - state.shipEnergyJ + (shipRemainder - state.shipEnergyRemainderJ), "authoritative ship tick energy delta", double.NegativeInfinity);
                var eventDirection = new Dictionary<string, string>(StringComparer.Ordinal); var declaredIds = new HashSet<string>(StringComparer.Ordinal);
                foreach (var module in profile.modules) declaredIds.Add(module.id);
                // Decisions are added in the order mode, protection, compatibility, module plans
                // and then tanks, and the last non-idle reason for a declared module wins. Tank
                // decisions count only when a tank id matches a module id.
                foreach (var decision in decisions) if (declaredIds.Contains(decision.moduleId) && decision.reason != "idle") eventDirection[decision.moduleId] = decision.reason;
                var next = GovernorSchemaV03.Copy(state); next.tickIndex = state.tickIndex + 1d; next.effectiveMode = mode.effectiveMode; next.requestedMode = tick.requestedMode; next.quietEntryTemperatureK = mode.quietEntryTemperatureK; next.quietHoldTemperatureK = mode.quietHoldTemperatureK; next.modeLatches = new GovernorStateModeLatchesV03 { shipColdProtection = mode.shipColdProtection, quietColdCooling = mode.quietColdCooling };
                var stages = GovernorSchemaV03.Stages; var selected = new List<string>(); var latches = new GovernorStateStageLatchesV03[stages.Length];
                // Every schema stage gets a latch, and the selected ids keep schema order, not
                // activation order.
                for (int i = 0; i < stages.Length; i++) { latches[i] = new GovernorStateStageLatchesV03 { id = (string)stages[i], active = activeStages.Contains((string)stages[i]) }; if (activeStages.Contains((string)stages[i])) selected.Add((string)stages[i]); }
                next.stageLatches = latches;
                var bankLatches = new GovernorStateBankLatchesV03[bufferEnergy.Length];
                // A bank that took any input this tick is recorded as "in". Capture and Release
                // each skip banks already moving in the other direction, so this precedence rarely
                // applies.
                for (int i = 0; i < bufferEnergy.Length; i++) { var transaction = transactions[bufferEnergy[i].id]; bankLatches[i] = new GovernorStateBankLatchesV03 { id = bufferEnergy[i].id, direction = transaction.inputJ > 0d ? "in" : (transaction.outputJ > 0d ? "out" : "none") }; }
                next.bankLatches = bankLatches; next.selectedStageIds = selected.ToArray(); next.previousTransitionDirection = shipDelta > 0d ? "warming" : (shipDelta < 0d ? "cooling" : "none"); next.surfaceDeploymentById = mode.surfaceDeploymentById; next.shipEnergyJ = shipEnergy; next.shipEnergyRemainderJ = shipRemainder; next.bufferEnergyJByBank = bufferEnergy;
                next.waterEnthalpyJByTank = waterStates;
                next.electricalChargeJ = chargeResult; next.resourceMassKg = commit.balances; next.moduleStateById = protection.modules; next.failureChecks = protection.failureChecks; next.rng = protection.rng;
                var changedEntries = GovernorSeqV03.SortOrdinal(new List<KeyValuePair<string, string>>(eventDirection), pair => pair.Key); var reasons = new GovernorStateLastLimitingReasonsV03[changedEntries.Length];
                for (int i = 0; i < changedEntries.Length; i++) reasons[i] = new GovernorStateLastLimitingReasonsV03 { id = changedEntries[i].Key, reason = changedEntries[i].Value };
                next.lastLimitingReasons = reasons;
                var nodeDeltas = new Dictionary<string, double>(StringComparer.Ordinal) { { "ship", shipDelta }, { "electrical", next.electricalChargeJ - state.electricalChargeJ } };
                foreach (var item in bufferEnergy) { string id = item.id; nodeDeltas[id] = item.energyJ - state.bufferEnergyJByBank.Single(x => x.id == id).energyJ; }
                foreach (var item in waterStates) { string id = item.id; nodeDeltas[id] = item.enthalpyJ - state.waterEnthalpyJByTank.Single(x => x.id == id).enthalpyJ; }
                // Nodes that appear only in entries, such as module nodes, get an expected change
                // of zero, so their entries must net out in the audit.
                foreach (var entry in entries) if (!nodeDeltas.ContainsKey(entry.nodeId)) nodeDeltas[entry.nodeId] = 0d;
                var oldResources = new Dictionary<string, double>(StringComparer.Ordinal); foreach (var item in next.resourceMassKg) { string id = item.id; oldResources.Add(id, item.massKg - state.resourceMassKg.Single(x => x.id == id).massKg); }
                var deltas = GovernorSeqV03.SortOrdinal(new List<KeyValuePair<string, double>>(nodeDeltas), x => x.Key); var changes = new NodeChangeV03[deltas.Length];
                // Substring(9) strips the nine-character "resource:" prefix to find the resource's
                // mass change. For example, "resource:h2" looks up "h2".
                for (int i = 0; i < deltas.Length; i++) { var d = deltas[i]; changes[i] = new NodeChangeV03 { nodeId = d.Key, energyDeltaJ = d.Value, resources = d.Key.StartsWith("resource:", StringComparison.Ordinal) ? new[] { new ResourceChangeV03 { id = d.Key.Substring(9), deltaKg = oldResources.TryGetValue(d.Key.Substring(9), out var value) ? value : 0d } } : Array.Empty<ResourceChangeV03>() }; }
                var audit = GovernorConservationV03.Audit(entries, changes);
                // Work evidence lists each module package's useful output and one line per
                // electrical source, set to 0 when that source did not run.
                var work = new List<EnergyAmountV03>(); foreach (var p in packages) work.Add(new EnergyAmountV03 { id = p.moduleId, energyJ = p.usefulOutputJ }); foreach (var s in profile.electrical.sources) { actual.TryGetValue(s.id, out var a); work.Add(new EnergyAmountV03 { id = s.moduleId, energyJ = a != null ? a.generatedJ : 0d }); } WorkEvidence = GovernorSeqV03.SortOrdinal(work, x => x.id); execution.Add("stage-9-commit");
                var orderedOutward = GovernorSeqV03.SortOrdinal(outward, x => x.id); for (int i = 0; i < orderedOutward.Length; i++) orderedOutward[i] = CopyPath(orderedOutward[i]);
                var orderedStages = new string[stages.Length]; for (int i = 0; i < stages.Length; i++) orderedStages[i] = (string)stages[i];
                return new GovernorTickResultV03 { state = next, packages = GovernorSeqV03.SortOrdinal(packages, x => x.moduleId), ledger = new GovernorLedgerV03 { entries = GovernorSeqV03.SortOrdinal(entries, x => x.id), outward = orderedOutward, energyResidualJ = audit.energyResidualJ, energyThroughputJ = audit.energyThroughputJ, resources = audit.resources }, decisions = GovernorSeqV03.SortOrdinal(decisions, x => x.id), trace = new GovernorTickTraceV03 { tickIndex = state.tickIndex, stages = orderedStages, executionOrder = execution.ToArray(), allocatorCalls = allocatorCalls.ToArray(), compatibilityChecks = Sum(allocatorCalls, x => x.compatibilityChecks), allocationVisits = Sum(allocatorCalls, x => x.allocationVisits), electricalDispatchCount = dispatchCount, actualFailureChecks = protection.actualFailureChecks } };
            }
            /// <summary>
            /// Builds one plan per non-generator module in ordinal id order. A plan starts from the
            /// request clamped to requestCap and capW, then passes through stops, band
            /// compatibility and thermal factors, and then mode and temperature gates, where a
            /// later gate overrides the reason of an earlier one. Afterwards, cold protection
            /// releases bank heat and scales heaters to the deficit. Quiet mode captures heat above
            /// the hold temperature, and the preliminary stage-6 allocation runs.
            /// </summary>
            public void PreparePlans()
            {
                // Only the first vital id is exempt from zeroing when the requested modules share
                // no critical band.
                var vitalIds = profile.modes.vitalModuleIds; string vitalLead = vitalIds != null && vitalIds.Length != 0 ? vitalIds[0] : null;
                foreach (var m in GovernorSeqV03.SortOrdinal(profile.modules, x => x.id))
                {
                    if (m.kind == "generator") continue;
                    string stage = ModuleStage(m.kind);
                    // A panel requests its explicit value, or its pump power when it has none.
                    // Under cold protection a heater asks for its full requestCap. For example,
                    // 1200 W clamped to a 1000 W requestCap at 30 Hz gives 33.33 J, and a 600 W
                    // capW limits desired to 20 J.
                    double requestedJ = Math.Min(m.activePanelV1 != null ? (requested.TryGetValue(m.id, out var panelRequest) ? panelRequest : m.activePanelV1.pumpPowerW.value) : (m.kind == "heater" && mode.shipColdProtection ? m.requestCapW.value : Request(m.id)), m.requestCapW.value) * seconds;
                    var protectedModule = protectedById[m.id]; double desired = Math.Min(requestedJ, m.capW.value * seconds); string reason = "idle";
                    // With announced availability, the protection stop flags are not consulted,
                    // and the announced factor scales desired work instead, with its reason kept
                    // only when the factor is below 1.
                    if (announced != null)
                    {
                        var availability = Announced(m.id);
                        if (!commonCriticalBand && m.id != vitalLead) { desired = 0d; reason = "incompatible-thermal-bands"; }
                        else { desired *= availability.factor; if (availability.factor < 1d) reason = availability.reason; }
                    }
                    else if (protectedModule.durabilityStopped) { desired = 0d; reason = "durability-failure"; }
                    else if (protectedModule.thermalStopped) { desired = 0d; reason = Array.IndexOf(protectedModule.stopReasons, "critical-cold-stop") >= 0 ? "critical-cold-stop" : "critical-hot-stop"; }
                    else if (!commonCriticalBand && m.id != vitalLead) { desired = 0d; reason = "incompatible-thermal-bands"; }
                    else { var thermal = GovernorModesV03.ThermalFactor(profile, mode.effectiveMode, m, initialTemperature); desired *= thermal.factor; if (thermal.factor < 1d) reason = thermal.reason; }
                    var cooler = HydrogenCooler(m.id);
                    // In Quiet mode, radiators, thermoinverters and ordinary-mode hydrogen coolers
                    // are zeroed. A cold-mode cooler runs in Quiet only while the quiet
                    // cold-cooling latch is set.
                    if (mode.effectiveMode == "Quiet" && (m.kind == "active-radiator" || m.kind == "thermoinverter" || cooler?.mode == "ordinary")) { desired = 0d; reason = "quiet-hot-path-forbidden"; }
                    if (mode.effectiveMode == "Quiet" && cooler?.mode == "cold" && !mode.quietColdCooling) { desired = 0d; reason = "temperature-head"; }
                    if (mode.shipColdProtection && IsCooling(m.kind)) { desired = 0d; reason = "ship-cold-protection"; }
                    // An ordinary-mode hydrogen cooler at or below its floor has no temperature
                    // head left to work with.
                    if (cooler?.mode == "ordinary" && initialTemperature <= cooler.floorK.value) { desired = 0d; reason = "temperature-head"; }
                    if (m.kind == "active-radiator" && tick.environment.temperatureK >= initialTemperature) { desired = 0d; reason = "nonpositive-net-cooling"; }
                    // An active panel that passed every earlier gate still needs the ship at or
                    // above its minimum source temperature and a positive paid net cooling.
                    if (m.activePanelV1 != null && desired > 0d)
                    {
                        if (initialTemperature < m.minSourceTemperatureK.value) { desired = 0d; reason = "temperature-head"; }
                        else if (!PaidPanelNetPositive(m)) { desired = 0d; reason = "nonpositive-net-cooling"; }
                    }
                    plans.Add(new ModulePlan { module = m, stage = stage, requestedJ = requestedJ, desiredJ = desired, powerCappedJ = desired, resourceCappedJ = desired, reason = reason, massKgPerUsefulJ = MassRate(m, initialTemperature) });
                }
                if (mode.shipColdProtection)
                {
                    // Bank heat is released first, so the heater scaling below sees the smaller
                    // deficit that remains.
                    Release("1", profile.modes.coldOffK.value);
                    double deficit = Below(profile.modes.coldOffK.value * profile.ship.heatCapacityJPerK.value);
                    var heaters = new List<ModulePlan>(); foreach (var p in plans) if (p.module.kind == "heater") heaters.Add(p);
                    double total = 0d; foreach (var p in heaters) total += p.desiredJ;
                    // Heaters are scaled together so that their combined output meets the
                    // remaining deficit. For example, a 300 J deficit against 200 J and 400 J of
                    // desire gives a scale of 0.5. With no heater desire the scale is 0.
                    double scale = total == 0d ? 0d : Math.Min(1d, deficit / total);
                    foreach (var p in heaters) { p.desiredJ = p.desiredJ * scale; p.powerCappedJ = p.desiredJ; p.resourceCappedJ = p.desiredJ; }
                }
                // In Quiet mode with a hold temperature, heat above the hold level is captured
                // into banks before any work is planned.
                if (mode.effectiveMode == "Quiet" && mode.quietHoldTemperatureK.HasValue) Capture("5Q", Above(mode.quietHoldTemperatureK.Value * profile.ship.heatCapacityJPerK.value), "quiet-debt");
                Allocate("preliminary"); execution.Add("preliminary-stages-1-7");
            }
            private GovernorProfileHydrogenCoolersV03 HydrogenCooler(string moduleId) { foreach (var cooler in profile.hydrogenCoolers) if (cooler.moduleId == moduleId) return cooler; return null; }
            /// <summary>
            /// Maximum output times the availability factor for one tick. The factor is the
            /// announced factor when availability is announced, otherwise the module's thermal
            /// factor, and 1 when the source's module is not declared.
            /// </summary>
            private double SourcePowerJ(GovernorProfileElectricalSourcesV03 s) { ModuleProfileV03 m = null; foreach (var c in profile.modules) if (c.id == s.moduleId) { m = c; break; } double factor = announced != null ? Announced(s.moduleId).factor : (m == null ? 1d : GovernorModesV03.ThermalFactor(profile, mode.effectiveMode, m, initialTemperature).factor); return s.maxOutputW.value * factor * seconds; }

            /// <summary>
            /// Used in Production. For each resource in ordinal order, it reserves for ordinary
            /// modules and fuel-burning sources at one common scale. The scale starts at min(stock,
            /// flow) divided by total demand and then steps down one ulp at a time, up to 64 times,
            /// until subtracting the amounts in sequence fits both budgets. After 64 tries it drops
            /// to 0. For example, 10 kg of stock, 8 kg of flow and wants of [6, 6] give a scale of
            /// 2/3, so 4 kg each.
            /// </summary>
            private void ReserveSharedResources(double preliminaryElectric)
            {
                var ordinary = new List<ModulePlan>();
                foreach (var p in plans) if (p.module.kind == "ordinary" && p.module.resourceId != null) ordinary.Add(p); var ordinaryArray = ordinary.ToArray();
                var sources = new List<GovernorProfileElectricalSourcesV03>();
                foreach (var s in profile.electrical.sources) if (s.resourceId != null && s.fuelJPerKg != null) sources.Add(s);
                var orderedSources = GovernorSeqV03.SortOrdinal(sources, x => x.id); var wantedBySource = new Dictionary<string, double>(StringComparer.Ordinal);
                // A source wants the fuel for the larger of its own request and the whole
                // preliminary electric load, capped by its power.
                foreach (var s in orderedSources) { bool available = SourceAvailable(s); double powerCap = available ? SourcePowerJ(s) : 0d, request = available ? Math.Min(Request(s.moduleId), s.maxOutputW.value) * seconds : 0d; wantedBySource[s.id] = Math.Min(powerCap, Math.Max(request, preliminaryElectric)) / (s.fuelJPerKg.value * s.efficiency.value); }
                var resourceIds = new HashSet<string>(StringComparer.Ordinal); var ids = new List<string>(); foreach (var p in ordinaryArray) if (resourceIds.Add(p.module.resourceId)) ids.Add(p.module.resourceId); foreach (var s in orderedSources) if (resourceIds.Add(s.resourceId)) ids.Add(s.resourceId);
                foreach (var resourceId in GovernorSeqV03.SortOrdinal(ids, x => x))
                {
                    var values = new List<double>(); foreach (var p in ordinaryArray) if (p.module.resourceId == resourceId) values.Add(p.desiredJ * p.massKgPerUsefulJ); foreach (var s in orderedSources) if (s.resourceId == resourceId) values.Add(wantedBySource[s.id]); var wanted = values.ToArray();
                    resourceRemaining.TryGetValue(resourceId, out var stock); flowRemaining.TryGetValue(resourceId, out var flow); double demand = 0d; foreach (var value in wanted) demand += value; double shape = demand <= 0d ? 1d : Math.Min(1d, Math.Min(stock, flow) / demand);
                    // The sequential check exists because rounded scaled amounts can add up to
                    // slightly more than the limit even when the scale computed exactly.
                    int tries = 0; while (shape > 0d && !FitsSequentially(wanted, shape, stock, flow)) { shape = tries < 64 ? NextDown(shape) : 0d; tries++; }
                    foreach (var p in ordinaryArray) if (p.module.resourceId == resourceId) p.reservedMassKg = Reserve("module:" + p.module.id, resourceId, p.desiredJ * p.massKgPerUsefulJ * shape);
                    foreach (var s in orderedSources) if (s.resourceId == resourceId) sourceReservations[s.id] = new Reservation { resourceId = resourceId, massKg = Reserve("source:" + s.id, resourceId, wantedBySource[s.id] * shape) };
                }
            }
            /// <summary>
            /// Subtracts each scaled amount from both budgets in order and fails at the first
            /// amount that exceeds either budget.
            /// </summary>
            private static bool FitsSequentially(double[] wanted, double gamma, double remaining, double flow)
            { foreach (double raw in wanted) { double amount = raw * gamma; if (amount > remaining || amount > flow) return false; remaining -= amount; flow -= amount; } return true; }
            /// <summary>
            /// Steps a positive double down to the next smaller value, and returns 0 at or below
            /// the smallest positive double.
            /// </summary>
            private static double NextDown(double value) { return value <= double.Epsilon ? 0d : BitConverter.Int64BitsToDouble(BitConverter.DoubleToInt64Bits(value) - 1L); }

            /// <summary>
            /// Serves vital modules first, scaled down only when electricity is short, and shares
            /// the rest among the other modules in proportion to their demand. For example, 100 J
            /// of supply with 60 J of vital and 80 J of other demand gives a vital scale of 1 and
            /// 0.5 for the rest. Zero demand gives a scale of 1.
            /// </summary>
            private Dictionary<ModulePlan, double> ProductionElectricShares(double electrical)
            {
                var vital = new HashSet<string>(profile.modes.vitalModuleIds ?? Array.Empty<string>(), StringComparer.Ordinal); double vitalDemand = 0d, generalDemand = 0d;
                foreach (var p in plans) if (vital.Contains(p.module.id)) vitalDemand += p.desiredJ * p.module.electricJPerJ.value;
                double vitalScale = vitalDemand <= 0d ? 1d : Math.Min(1d, electrical / vitalDemand); double remaining = Math.Max(0d, electrical - vitalDemand * vitalScale);
                foreach (var p in plans) if (!vital.Contains(p.module.id)) generalDemand += p.desiredJ * p.module.electricJPerJ.value;
                double generalScale = generalDemand <= 0d ? 1d : Math.Min(1d, remaining / generalDemand); var result = new Dictionary<ModulePlan, double>();
                foreach (var p in plans) result.Add(p, vital.Contains(p.module.id) ? vitalScale : generalScale); return result;
            }
            private static string CarryOwner(string resourceId) { return "carry:" + resourceId; }

            /// <summary>
            /// Carry lines have already been checked as unique and non-negative, so each resource
            /// gets exactly one entry.
            /// </summary>
            public void UseResourceCarry(IEnumerable<ResourceAmountV03> carry) { foreach (var r in carry) carryIn[r.id] = r.massKg; }
/// <summary>
/// Each named plan is lowered to the work the caller reports, so RealizePlan realizes no more than
/// was actually done.
/// </summary>
public void SettlePropulsion(IReadOnlyDictionary<string, double> actual) { foreach (var p in plans) if (actual.TryGetValue(p.module.id, out var value)) p.resourceCappedJ = Math.Min(p.resourceCappedJ, value); }
            /// <summary>
            /// Builds a fresh resource ledger from the state balances and resets the stock and flow
            /// budgets. Then it reserves resources by policy: in Production the carry comes first
            /// and shared resources follow, while Legacy reserves greedily. Non-ordinary modules
            /// reserve from what is left, and electricity and banks are dispatched last.
            /// Reservation order decides who gets scarce mass.
            /// </summary>
            public void ReserveAndDispatch()
            {
                var resourceLines = new ResourceAmountV03[state.resourceMassKg.Length];
                for (int i = 0; i < resourceLines.Length; i++) resourceLines[i] = new ResourceAmountV03 { id = state.resourceMassKg[i].id, massKg = state.resourceMassKg[i].massKg };
                resourceLedger = GovernorResourceLedgerV03.Create(resourceLines);
                foreach (var r in resourceLines) resourceRemaining[r.id] = r.massKg;
                // A resource with no profile entry has no flow budget, so Reserve grants nothing
                // from it.
                foreach (var r in profile.resources) flowRemaining[r.id] = r.maxFlowKgPerS.value * seconds;
                double preliminaryElectric = 0d; foreach (var p in plans) preliminaryElectric += p.desiredJ * p.module.electricJPerJ.value;
                if (production)
                {
                    var carryLines = new List<KeyValuePair<string, double>>(); foreach (var pair in carryIn) if (pair.Value > 0d) carryLines.Add(pair);
                    foreach (var pair in GovernorSeqV03.SortOrdinal(carryLines, x => x.Key)) carryReserved[pair.Key] = Reserve(CarryOwner(pair.Key), pair.Key, pair.Value);
                    ReserveSharedResources(preliminaryElectric);
                }
                else ReserveLegacy(preliminaryElectric);
                ReserveRemainder(); Dispatch();
            }
            /// <summary>
            /// Ordinary modules reserve their full desired mass first-come in plan order. Fuel
            /// sources then reserve in ordinal order enough fuel for their request or the whole
            /// preliminary load, capped at maximum output.
            /// </summary>
            private void ReserveLegacy(double preliminaryElectric)
            {
                foreach (var p in plans.Where(x => x.module.kind == "ordinary" && x.module.resourceId != null)) p.reservedMassKg = Reserve("module:" + p.module.id, p.module.resourceId, p.desiredJ * p.massKgPerUsefulJ);
                foreach (var s in profile.electrical.sources.OrderBy(x => x.id, StringComparer.Ordinal)) if (s.resourceId != null && s.fuelJPerKg != null)
                    { bool available = SourceAvailable(s); double powerCap = available ? Math.Min(s.maxOutputW.value * seconds, Math.Max(Math.Min(Request(s.moduleId), s.maxOutputW.value) * seconds, preliminaryElectric)) : 0d; double value = Reserve("source:" + s.id, s.resourceId, powerCap / (s.fuelJPerKg.value * s.efficiency.value)); sourceReservations[s.id] = new Reservation { resourceId = s.resourceId, massKg = value }; }
            }
            /// <summary>
            /// Groups the resource-using non-ordinary modules with positive desire by resource, and
            /// scales each group in proportion to the stock and flow left. A member is marked
            /// resource-reserved when that limit is materially short or when an ordinary module or
            /// source requesting the same resource also competes for it.
            /// </summary>
            private void ReserveRemainder()
            {
                var byResource = new Dictionary<string, List<ModulePlan>>(StringComparer.Ordinal);
                foreach (var p in plans) if (p.module.resourceId != null && p.module.kind != "ordinary" && p.desiredJ > 0d) { if (!byResource.TryGetValue(p.module.resourceId, out var list)) byResource[p.module.resourceId] = list = new List<ModulePlan>(); list.Add(p); }
                foreach (var item in byResource)
                { string resource = item.Key; double total = 0d; foreach (var p in item.Value) total += p.desiredJ * p.massKgPerUsefulJ; resourceRemaining.TryGetValue(resource, out var stock); flowRemaining.TryGetValue(resource, out var flow); double limit = Math.Min(stock, flow); double scale = total == 0d ? 1d : Math.Min(1d, limit / total); bool contended = false; foreach (var p in plans) contended |= p.module.kind == "ordinary" && p.module.resourceId == resource && p.requestedJ > 0d; if (!contended) foreach (var s in profile.electrical.sources) contended |= s.resourceId == resource && Request(s.moduleId) > 0d; foreach (var p in GovernorSeqV03.SortOrdinal(item.Value, x => x.module.id)) { p.reservedMassKg = Reserve("module:" + p.module.id, resource, p.desiredJ * p.massKgPerUsefulJ * scale); if (MateriallyLess(limit, total, 1e-12) || contended) p.reason = "resource-reserved"; } }
            }
            /// <summary>
            /// Sets the storage cap as the smaller of the charge and the discharge rate for one
            /// tick. It adds each available, Quiet-permitted source's capability, limited by its
            /// fuel cap. Production sizes sources with their availability factor, while Legacy uses
            /// maximum output. It then converts each plan's electricity and reserved mass into its
            /// power and resource caps, runs the final stage-6 allocation and records the grants
            /// per consumer.
            /// </summary>
            private void Dispatch()
            {
                dispatchCount++; execution.Add("electrical-dispatch"); storageCap = Math.Min(state.electricalChargeJ, profile.electrical.storage.maxDischargeW.value * seconds);
                double sourceCapability = 0d; foreach (var source in profile.electrical.sources) sourceCapability += SourceAvailable(source) ? (QuietSourceAllowed() ? Math.Min(production ? SourcePowerJ(source) : source.maxOutputW.value * seconds, FuelCap(source)) : 0d) : 0d;
                double remainingElectric = storageCap + sourceCapability;
                Dictionary<ModulePlan, double> electricShares = production ? ProductionElectricShares(remainingElectric) : null;
                foreach (var p in plans)
                {
                    double electricWanted = p.desiredJ * p.module.electricJPerJ.value; double delivered;
                    // Legacy hands out electricity greedily in plan order, while Production
                    // applies the vital-first shares. For example, 100 J of desire at 0.5 J/J
                    // wants 50 J, and 30 J delivered caps the plan at 60 J with reason
                    // power-limited.
                    if (electricShares != null) delivered = electricWanted * electricShares[p]; else { delivered = Math.Min(electricWanted, remainingElectric); remainingElectric -= delivered; }
                    p.deliveredElectricCapJ = delivered;
                    if (p.module.electricJPerJ.value > 0d) { p.powerCappedJ = Math.Min(p.desiredJ, delivered / p.module.electricJPerJ.value); if (MateriallyLess(p.powerCappedJ, p.desiredJ, 1e-6)) p.reason = "power-limited"; }
                    // In Production the resource cap is stepped down up to 64 ulps until its mass
                    // no longer exceeds the reservation. "resource-empty" applies only when almost
                    // no stock is left and the plan still desired work.
                    if (p.module.resourceId != null && p.massKgPerUsefulJ > 0d) { p.resourceCappedJ = Math.Min(p.powerCappedJ, p.reservedMassKg / p.massKgPerUsefulJ); if (production) { for (int i = 0; i < 64 && p.resourceCappedJ * p.massKgPerUsefulJ > p.reservedMassKg; i++) p.resourceCappedJ = NextDown(p.resourceCappedJ); } resourceRemaining.TryGetValue(p.module.resourceId, out var stock); if (p.reason != "resource-reserved" && stock <= 1e-12 && p.desiredJ > 0d) p.reason = "resource-empty"; else if (MateriallyLess(p.resourceCappedJ, p.powerCappedJ, 1e-6)) p.reason = "resource-reserved"; }
                    else p.resourceCappedJ = p.powerCappedJ;
                }
                var corrected = Allocate("final"); execution.Add("final-stages-1-7");
                foreach (var item in corrected.allocations) { if (!allocatedByModule.TryGetValue(item.consumerId, out var list)) allocatedByModule[item.consumerId] = list = new List<EnergyAmountV03>(); list.Add(new EnergyAmountV03 { id = item.bankId, energyJ = item.energyJ }); }
            }
            /// <summary>
            /// Consumers are plans with compatible banks. They are capped at desiredJ on the
            /// preliminary pass and at resourceCappedJ on the final pass. A bank offers nothing
            /// once it has taken input this tick. Otherwise it offers its remaining start energy,
            /// limited by its rates and by the conductance budget times its temperature above the
            /// lowest source floor among its consumers. For example, 10 W/K at 30 Hz with a 50 K
            /// head gives 16.7 J.
            /// </summary>
            private AllocationResultV03 Allocate(string pass)
            {
                var consumers = new List<AllocationConsumerV03>(); foreach (var p in plans) if (p.module.compatibleBankIds.Length != 0) consumers.Add(new AllocationConsumerV03 { id = p.module.id, capJ = pass == "preliminary" ? p.desiredJ : p.resourceCappedJ, resourceId = null, massKgPerJ = 0d, compatibleBankIds = p.module.compatibleBankIds });
                var consumerArray = consumers.ToArray();
                // A bank with no compatible consumer gets a floor of double.MaxValue, which makes
                // its head and its offer zero.
                var banks = GovernorSeqV03.SortOrdinal(profile.banks, x => x.id).Select(b => { var transaction = transactions[b.id]; var required = consumerArray.Where(c => c.compatibleBankIds.Contains(b.id)).Select(c => plans.Single(p => p.module.id == c.id).module.minSourceTemperatureK.value).ToArray(); double temperature = GovernorBufferBankV03.Temperature(b, transaction.originalEnergyJ); double floor = required.Length == 0 ? double.MaxValue : required.Min(); double head = transaction.inputJ > 0d ? 0d : Math.Max(0d, Min(Math.Max(0d, transaction.originalEnergyJ - transaction.outputJ), b.outputW.value * seconds, b.sharedW.value * seconds, Math.Max(0d, b.conductanceWPerK.value * seconds - transaction.conductanceUsedJPerK) * Math.Max(0d, temperature - floor))); double available = Min(head, Math.Max(0d, b.outputW.value * seconds - transaction.outputJ), Math.Max(0d, b.sharedW.value * seconds - transaction.inputJ - transaction.outputJ)); return new AllocationBankV03 { profile = b, availableJ = available }; }).ToArray();
                double demand = 0d; foreach (var c in consumers) demand += c.capJ;
                var result = GovernorAllocationV03.Allocate(new AllocationInputV03 { demandJ = demand, banks = banks, consumers = consumerArray, resources = Array.Empty<ResourceAmountV03>() });
                var copy = new GovernorAllocationTraceAllocationsV03[result.allocations.Length]; for (int i = 0; i < copy.Length; i++) copy[i] = new GovernorAllocationTraceAllocationsV03 { bankId = result.allocations[i].bankId, consumerId = result.allocations[i].consumerId, energyJ = result.allocations[i].energyJ };
                // Every call is traced with its counts and a separate copy of the allocation
                // lines, and Commit sums the counts into the tick trace.
                allocatorCalls.Add(new GovernorAllocationTraceV03 { id = "stage-6:" + pass, stage = "6", pass = pass, direction = "out", consumerCount = consumerArray.Length, bankCount = banks.Length, compatibilityChecks = result.compatibilityChecks, allocationVisits = result.allocationVisits, allocations = copy }); return result;
            }
            /// <summary>
            /// Grants the smallest of wanted, remaining flow and remaining stock, never negative.
            /// It draws both budgets down and records the grant in the ledger. An unknown resource
            /// grants 0.
            /// </summary>
            private double Reserve(string owner, string resource, double wanted) { resourceRemaining.TryGetValue(resource, out var remainingValue); flowRemaining.TryGetValue(resource, out var flow); double value = Math.Max(0d, Min(wanted, flow, remainingValue)); resourceRemaining[resource] = GovernorConservationV03.Finite(remainingValue - value, "reservation remainder", 0d); flowRemaining[resource] = GovernorConservationV03.Finite(flow - value, "flow reservation remainder", 0d); resourceLedger = GovernorResourceLedgerV03.Reserve(resourceLedger, owner, new ResourceAmountV03[] { new ResourceAmountV03 { id = resource, massKg = value } }); return value; }
            /// <summary>
            /// With announced availability, any positive factor makes a source available. Otherwise
            /// a durability or thermal stop on its module makes it unavailable.
            /// </summary>
            private bool SourceAvailable(GovernorProfileElectricalSourcesV03 s) { if (announced != null) return Announced(s.moduleId).factor > 0d; var m = protectedById[s.moduleId]; return !m.durabilityStopped && !m.thermalStopped; }
            private GovernorAnnouncedAvailabilityV03 Announced(string moduleId)
            { return announced != null && announced.TryGetValue(moduleId, out var value) && value != null ? value : FullAvailability; }
            /// <summary>
            /// Default for a module with no announced entry or a null entry: full availability with
            /// an idle reason.
            /// </summary>
            private static readonly GovernorAnnouncedAvailabilityV03 FullAvailability = new GovernorAnnouncedAvailabilityV03 { factor = 1d, reason = "idle" };
            /// <summary>
            /// Outside Quiet mode, sources are always allowed. In Quiet mode they run only while
            /// the charge fraction is below the emergency fraction. For example, 50 J of 1000 J is
            /// 0.05, which is allowed under a 0.1 threshold.
            /// </summary>
            private bool QuietSourceAllowed() { return mode.effectiveMode != "Quiet" || state.electricalChargeJ / profile.electrical.storage.capacityJ.value < profile.modes.quietEmergencyChargeFraction.value; }
            /// <summary>
            /// A source without a resource is unlimited. A resource source with no reservation or
            /// no fuel value gets 0. Otherwise the cap is the reserved mass times fuel energy and
            /// efficiency.
            /// </summary>
            private double FuelCap(GovernorProfileElectricalSourcesV03 s) { sourceReservations.TryGetValue(s.id, out var reservation); return reservation == null || s.fuelJPerKg == null ? (s.resourceId == null ? double.MaxValue : 0d) : reservation.massKg * s.fuelJPerKg.value * s.efficiency.value; }
        }
        /// <summary>
        /// In Dispatch each cap is the minimum of the one before it: desired, then power-capped,
        /// then resource-capped. actualJ is what RealizePlan achieved, and pickupByBank lists the
        /// bank energy drawn by this module.
        /// </summary>
        private sealed class ModulePlan { public ModuleProfileV03 module; public string stage, reason; public double requestedJ, desiredJ, powerCappedJ, resourceCappedJ, deliveredElectricCapJ, massKgPerUsefulJ, reservedMassKg, pickupShipJ, actualJ; public List<EnergyAmountV03> pickupByBank = new List<EnergyAmountV03>(); }
        private sealed class Reservation { public string resourceId; public double massKg; }
        private sealed class SourceActual { public double generatedJ, fuelKg, hostHeatJ, exhaustJ; public OutwardPathV03 outwardPath; }

        /// <summary>
        /// A single-use handle for a propulsion tick. Dispatch may succeed once, and only then
        /// Settle may succeed once. Limits are fixed when the handle is built, and the evidence
        /// properties are filled only after a successful Settle.
        /// </summary>
        internal sealed class PropulsionTickV03
        {
            private readonly TickContext context; private readonly string[] ids; private bool dispatched; private bool consumed;
            public EnergyAmountV03[] WorkEvidence { get; private set; } = Array.Empty<EnergyAmountV03>();
            public ResourceAmountV03[] ResourceCarryOut { get; private set; } = Array.Empty<ResourceAmountV03>();
            internal PropulsionTickV03(object context, string[] ids, GovernorPropulsionLimitV03[] limits)
            { this.context = (TickContext)context; this.ids = ids; Limits = limits; Grants = Array.Empty<GovernorPropulsionGrantV03>(); }
            public GovernorPropulsionLimitV03[] Limits { get; }
            internal F2HudDispatchEvidence ObserveHud() { return context.ObserveHud(); }
            public GovernorPropulsionGrantV03[] Grants { get; private set; }
            public ResourceLedgerV03 ReservationEvidence { get; private set; }
            /// <summary>
            /// Refuses a repeat dispatch or a dispatch after settlement. It also refuses demand
            /// that is unknown, repeated, non-finite, negative, above the channel's limit, or that
            /// leaves a channel unnamed. Accepted demand is applied to the plans, resources and
            /// electricity are reserved and dispatched, and the grants are stored for Settle.
            /// </summary>
            public GovernorPropulsionGrantV03[] Dispatch(IReadOnlyList<EnergyAmountV03> demand)
            {
                var errors = new List<GovernorRefusalV03>();
                if (dispatched || consumed) errors.Add(Refusal("propulsion", "PROPULSION_ALREADY_DISPATCHED", "Dispatch такта уже выполнен"));
                var bounds = new Dictionary<string, double>(StringComparer.Ordinal); foreach (var limit in Limits) bounds.Add(limit.moduleId, limit.capacityJ);
                var values = Read(demand, bounds, "INVALID_DEMAND", "Спрос обязан быть в [0, предел]", errors);
                if (errors.Count != 0) throw new GovernorTickRefusalException(errors);
                // dispatched is set only after every check passes, so a refused call can be
                // retried with corrected demand.
                dispatched = true; context.ApplyDemand(values); context.ReserveAndDispatch(); Grants = context.PropulsionGrants(ids);
                return Grants;
            }
            /// <summary>
            /// Refuses a repeat settlement or a settlement before dispatch. It then requires every
            /// granted channel to report actual work between 0 and its grant. Next it caps the
            /// plans to that work, performs the actual work, commits the tick and stores the
            /// ledger, work and carry evidence.
            /// </summary>
            public GovernorTickResultV03 Settle(IReadOnlyList<EnergyAmountV03> actual)
            {
                var errors = new List<GovernorRefusalV03>();
                if (consumed) errors.Add(Refusal("propulsion", "PROPULSION_ALREADY_SETTLED", "Такт движителей уже завершён"));
                else if (!dispatched) errors.Add(Refusal("propulsion", "PROPULSION_NOT_DISPATCHED", "Settlement до dispatch запрещён"));
                var bounds = new Dictionary<string, double>(StringComparer.Ordinal); foreach (var grant in Grants) bounds.Add(grant.moduleId, grant.grantedJ);
                var values = Read(actual, bounds, "INVALID_SETTLEMENT", "Фактическая работа обязана быть в [0, grant]", errors);
                if (errors.Count != 0) throw new GovernorTickRefusalException(errors);
                consumed = true; context.SettlePropulsion(values); context.PerformActualWork();
                var result = context.Commit();
                ReservationEvidence = GovernorSchemaV03.Copy(context.ReservationEvidence); WorkEvidence = GovernorSchemaV03.Copy(context.WorkEvidence); ResourceCarryOut = GovernorSchemaV03.Copy(context.ResourceCarryOut);
                return result;
            }
            /// <summary>
            /// Checks each entry in order: a null or unknown id, then a repeated id, then a value
            /// outside [0, bound]. A channel never accepted is refused as missing unless its path
            /// already has an error. For example, with bounds {a: 10}, an entry "a" = 12 gets the
            /// supplied code only, with no extra missing error.
            /// </summary>
            private Dictionary<string, double> Read(IReadOnlyList<EnergyAmountV03> values, Dictionary<string, double> bounds, string code, string message, List<GovernorRefusalV03> errors)
            {
                var result = new Dictionary<string, double>(StringComparer.Ordinal);
                foreach (var item in values ?? Array.Empty<EnergyAmountV03>())
                {
                    if (item == null || !bounds.TryGetValue(item.id ?? string.Empty, out var bound)) errors.Add(Refusal("propulsion." + item?.id, "UNKNOWN_PROPULSION_CHANNEL", "Неизвестный канал"));
                    else if (result.ContainsKey(item.id)) errors.Add(Refusal("propulsion." + item.id, "DUPLICATE_ID", "Канал повторён"));
                    else if (double.IsNaN(item.energyJ) || double.IsInfinity(item.energyJ) || item.energyJ < 0d || item.energyJ > bound) errors.Add(Refusal("propulsion." + item.id, code, message));
                    else result[item.id] = item.energyJ;
                }
                foreach (var id in bounds.Keys)
                {
                    if (result.ContainsKey(id)) continue;
                    string path = "propulsion." + id; bool reported = false; foreach (var error in errors) reported |= error.path == path;
                    if (!reported) errors.Add(Refusal(path, "MISSING_PROPULSION_CHANNEL", "Обязан быть назван каждый канал"));
                }
                return result;
            }
        }
    }
}
