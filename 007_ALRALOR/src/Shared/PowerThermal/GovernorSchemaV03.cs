/*
 * Checks governor profiles, ship states and tick inputs, first as raw trees of dictionaries,
 * lists, strings, doubles and bools, then as decoded typed objects. Declarative rules built from
 * small combinators walk the raw tree and append refusals, each a path, a code and a message, to a
 * shared list instead of throwing, so one pass reports many problems. Cross-field and physics
 * checks (ProfilePhysics, StateLocal, StateAgainstProfile, TickAgainstProfile) run only once
 * structure produced no refusals, because Decode casts assume the validated shape. Encode, Decode
 * and the Copy helpers convert between typed objects and trees, and a second set of typed helpers
 * repeats the state and tick checks on in-memory objects without building a tree.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace ALRALOR.Shared.PowerThermal
{
    using Math = System.Math;
    public static class GovernorSchemaV03
    {
        /// <summary>
        /// A rule receives the refusal list, the raw value and the dotted path of that value;
        /// nested rules extend the path, e.g. "profile.modules[2].capW.value".
        /// </summary>
        private delegate void Rule(List<GovernorRefusalV03> c, object v, string p);
        /// <summary>
        /// Marker list type: numberRule and si test `c is ProfileStructureErrors` and then skip
        /// min/max ranges, the MaxSafe bound and candidateRange bounds, while finiteness and
        /// integrality are still enforced.
        /// </summary>
        private sealed class ProfileStructureErrors : List<GovernorRefusalV03> {}

        /// <summary>
        /// 2^53 − 1, the largest integer below which every integer is exactly representable as a
        /// double; integer-flagged numbers beyond it in magnitude are refused.
        /// </summary>
        private const double MaxSafe = 9007199254740991;
        /// <summary>
        /// Held as object[] so enumRule can test boxed raw values with Contains, which uses Equals
        /// and therefore compares strings by value.
        /// </summary>
        private static readonly object[] Modes = new object[] { "Normal", "Quiet", "Combat" };
        internal static readonly object[] Stages = new object[] { "0", "1", "2", "3", "4", "5Q", "6", "7", "8", "9" };
        /// <summary>
        /// Allowed reason codes for module stopReasons and lastLimitingReasons entries in the
        /// state.
        /// </summary>
        private static readonly object[] Reasons = new object[] { "idle", "resource-empty", "resource-reserved", "power-limited", "input-port-limited", "output-port-limited", "shared-port-limited", "capacity-limited", "temperature-head", "hot-derating", "cold-derating", "mode-not-permitted", "quiet-hot-path-forbidden", "ship-cold-protection", "tank-cold-protection", "critical-hot-stop", "critical-cold-stop", "durability-failure", "restart-hysteresis", "restart-unauthorized", "cooldown", "incompatible-thermal-bands", "nonpositive-net-cooling" };
        /// <summary>
        /// Refuses non-strings as well as empty or whitespace-only strings, all with INVALID_TYPE.
        /// </summary>
        private static readonly Rule textRule = (c, v, p) => { var s = v as string; if (s == null || string.IsNullOrWhiteSpace(s)) Bad(c, p, "INVALID_TYPE"); };
        /// <summary>
        /// An id starts with an ASCII letter or digit, followed by letters, digits, '.', '_', ':',
        /// '/' or '-'; e.g. "bank-1/a" passes while "-x", "" and anything containing whitespace or
        /// a newline fail.
        /// </summary>
        private static readonly Regex IdPattern = new Regex("^[A-Za-z0-9][A-Za-z0-9._:/-]*$");
        private static readonly Rule idRule = (c, v, p) => { var s = v as string; if (s == null || !IdPattern.IsMatch(s)) Bad(c, p, "INVALID_TYPE"); };
        /// <summary>
        /// Matches any boxed true or false; a string "true" or a number is refused.
        /// </summary>
        private static readonly Rule flagRule = enumRule(new object[] { true, false });
        /// <summary>
        /// In listRule, a non-dictionary entry is used as its own id, so a repeated id string in
        /// such a list gives DUPLICATE_ID.
        /// </summary>
        private static readonly Rule idsRule = listRule(idRule, true);
        /// <summary>
        /// Only positivity and units are checked here; the ordering of the six thresholds is
        /// checked in ProfilePhysics.
        /// </summary>
        private static readonly Rule bandsRule = objectRule(D(
            ("criticalLowK", positive("K")),
            ("workLowK", positive("K")),
            ("workHighK", positive("K")),
            ("criticalHighK", positive("K")),
            ("restartColdK", positive("K")),
            ("restartHotK", positive("K"))));
        /// <summary>
        /// Map points carry no id, so uniqueness is off; energy may be zero, and the point order
        /// and endpoints are checked in ProfilePhysics.
        /// </summary>
        private static readonly Rule mapRule = listRule(objectRule(D(
            ("energyJ", si("J", 0)),
            ("temperatureK", positive("K")))), false);
        /// <summary>
        /// Shared by buffers and banks; banks add memberIds through Merge.
        /// </summary>
        private static readonly Dictionary<string, Rule> bufferFields = D(
            ("id", idRule),
            ("capacityJ", positive("J")),
            ("temperatureByEnergy", mapRule),
            ("inputW", si("W", 0)),
            ("outputW", si("W", 0)),
            ("sharedW", si("W", 0)),
            ("conductanceWPerK", si("W/K", 0)),
            ("compatibleModuleIds", idsRule));
        /// <summary>
        /// The second dictionary lists optional fields: activePanelV1 may be absent, but when
        /// present it must hold exactly the panel version and a positive pumpPowerW.
        /// </summary>
        private static readonly Rule moduleRule = objectRule(D(
            ("id", idRule),
            ("kind", enumRule(new object[] { "ordinary", "generator", "heater", "active-radiator", "thermoinverter", "h2-cooler", "water-cooler" })),
            ("temperatures", bandsRule),
            ("requestCapW", si("W", 0)),
            ("capW", si("W", 0)),
            ("minSourceTemperatureK", positive("K")),
            ("electricJPerJ", si("1", 0)),
            ("massKgPerJ", si("kg/J", 0)),
            ("auxHeatJPerJ", si("1", 0)),
            ("standbyHeatW", si("W", 0)),
            ("auxHeatDestination", enumRule(new object[] { "ship", "export" })),
            ("resourceId", nullable(idRule)),
            ("compatibleBankIds", idsRule)),
            D(
            ("activePanelV1", objectRule(D(
                ("version", enumRule(new object[] { "paid-active-panel/1" })),
                ("pumpPowerW", positive("W")))))));
        /// <summary>
        /// Root profile schema: every listed key is required and unknown keys are refused. Ids are
        /// unique only within each list here; uniqueness across lists is left to ProfilePhysics.
        /// Efficiency and emissivity run from double.Epsilon to 1, so zero is refused, which keeps
        /// the division by efficiency in MaxTickDeltaK away from zero.
        /// </summary>
        private static readonly Rule profileRule = objectRule(D(
            ("version", version("governor-profile/0.3")),
            ("governorVersion", version("ship-thermal-governor/0.3")),
            ("id", idRule),
            ("revision", textRule),
            ("ship", objectRule(D(("id", idRule), ("class", enumRule(new object[] { "Civilian", "Industrial", "Sport", "Military", "Stealth" })), ("heatCapacityJPerK", positive("J/K")), ("temperatures", bandsRule)))),
            ("buffers", listRule(objectRule(bufferFields), true)),
            ("banks", listRule(objectRule(Merge(bufferFields, D(("memberIds", idsRule)))), true)),
            ("electrical", objectRule(D(
                ("storage", objectRule(D(("capacityJ", si("J", 0)), ("maxChargeW", si("W", 0)), ("maxDischargeW", si("W", 0))))),
                ("sources", listRule(objectRule(D(("id", idRule), ("moduleId", idRule), ("maxOutputW", si("W", 0)), ("efficiency", si("1", double.Epsilon, 1)), ("hostHeatFraction", si("1", 0, 1)), ("resourceId", nullable(idRule)), ("fuelJPerKg", nullable(positive("J/kg"))))), true)),
                ("loads", listRule(objectRule(D(("id", idRule), ("moduleId", idRule), ("standbyW", si("W", 0)), ("maxInputW", si("W", 0)))), true))))),
            ("resources", listRule(objectRule(D(("id", idRule), ("species", enumRule(new object[] { "H2", "water", "diesel" })), ("capacityKg", si("kg", 0)), ("maxFlowKgPerS", si("kg/s", 0)))), true)),
            ("modules", listRule(moduleRule, true)),
            ("surfaces", listRule(objectRule(D(("id", idRule), ("moduleId", nullable(idRule)), ("kind", enumRule(new object[] { "hull", "passive", "active" })), ("areaM2", positive("m2")), ("emissivity", si("1", double.Epsilon, 1)), ("closable", flagRule), ("thermoinverterId", nullable(idRule)))), true)),
            ("thermoinverters", listRule(objectRule(D(("id", idRule), ("moduleId", idRule), ("surfaceIds", idsRule), ("cop", positive("1")), ("maxColdSideW", si("W", 0)), ("maxHotTemperatureK", positive("K")), ("auxHostHeatFraction", si("1", 0, 1)))), true)),
            ("hydrogenCoolers", listRule(objectRule(D(("id", idRule), ("moduleId", idRule), ("resourceId", idRule), ("mode", enumRule(new object[] { "ordinary", "cold" })), ("floorK", positive("K")), ("specificExportByTemperature", listRule(objectRule(D(("temperatureK", positive("K")), ("specificEnergyJPerKg", positive("J/kg")))), false)))), true)),
            ("waterTanks", listRule(objectRule(D(("id", idRule), ("resourceId", idRule), ("heatCapacityJPerKgK", positive("J/(kg*K)")), ("latentHeatJPerKg", positive("J/kg")), ("referenceTemperatureK", positive("K")), ("freezeK", positive("K")), ("protectionOnK", positive("K")), ("protectionOffK", positive("K")), ("conductanceWPerK", si("W/K", 0)), ("exchangeCapW", si("W", 0)), ("heaterCapW", si("W", 0)))), true)),
            ("modes", objectRule(D(
                ("allowed", listRule(enumRule(Modes), true)),
                ("normalTargetK", positive("K")),
                ("coldOnK", positive("K")),
                ("coldOffK", positive("K")),
                ("quietOnK", positive("K")),
                ("quietOffK", positive("K")),
                ("quietUpperK", positive("K")),
                ("coldMarginK", si("K", 0)),
                ("hotMarginK", si("K", 0)),
                ("separationK", positive("K")),
                ("vitalModuleIds", idsRule),
                ("vitalMinK", positive("K")),
                ("vitalMaxK", positive("K")),
                ("quietEmergencyChargeFraction", si("1", 0, 1))))),
            ("failurePolicy", objectRule(D(
                ("rngAlgorithm", version("xorshift32/1")),
                ("firstNegativePolicy", enumRule(new object[] { "check-on-first-negative-crossing" })),
                ("checkIntervalSeconds", positive("s")),
                ("probabilityPerCheck", si("1", 0, 1)),
                ("restartPolicy", enumRule(new object[] { "explicit-authorization-and-hysteresis" }))))),
            ("numerical", objectRule(D(
                ("maxTickDeltaK", positive("K")),
                ("minEnvironmentK", positive("K")),
                ("maxEnvironmentK", positive("K")),
                ("maxExternalHeatingW", si("W", 0)),
                ("maxExternalCoolingW", si("W", 0)))))));

        /// <summary>
        /// State values are bare doubles checked with numberRule, not SI objects. durabilityR may
        /// be negative but not above 1. The rng seed and state are integers from 1 to
        /// uint.MaxValue, excluding zero, which is a fixed point of xorshift.
        /// </summary>
        private static readonly Rule stateRule = objectRule(D(
            ("version", version("ship-state/2.1")),
            ("governorVersion", version("ship-thermal-governor/0.3")),
            ("profileId", idRule),
            ("profileRevision", textRule),
            ("tickIndex", numberRule(0, MaxSafe, true)),
            ("effectiveMode", enumRule(Modes)),
            ("requestedMode", enumRule(Modes)),
            ("quietEntryTemperatureK", nullable(numberRule(double.Epsilon, double.MaxValue))),
            ("quietHoldTemperatureK", nullable(numberRule(double.Epsilon, double.MaxValue))),
            ("modeLatches", objectRule(D(("shipColdProtection", flagRule), ("quietColdCooling", flagRule)))),
            ("stageLatches", listRule(objectRule(D(("id", enumRule(Stages)), ("active", flagRule))), true)),
            ("bankLatches", listRule(objectRule(D(("id", idRule), ("direction", enumRule(new object[] { "none", "in", "out" })))), true)),
            ("selectedStageIds", listRule(enumRule(Stages), true)),
            ("previousTransitionDirection", enumRule(new object[] { "none", "warming", "cooling" })),
            ("surfaceDeploymentById", listRule(objectRule(D(("id", idRule), ("deployed", flagRule))), true)),
            ("shipEnergyJ", numberRule(0, double.MaxValue)),
            ("shipEnergyRemainderJ", numberRule(double.MinValue, double.MaxValue)),
            ("bufferEnergyJByBank", listRule(objectRule(D(("id", idRule), ("energyJ", numberRule(0, double.MaxValue)))), true)),
            ("waterEnthalpyJByTank", listRule(objectRule(D(("id", idRule), ("enthalpyJ", numberRule(double.MinValue, double.MaxValue)), ("phase", enumRule(new object[] { "solid", "mixed", "liquid" })))), true)),
            ("electricalChargeJ", numberRule(0, double.MaxValue)),
            ("resourceMassKg", listRule(objectRule(D(("id", idRule), ("massKg", numberRule(0, double.MaxValue)))), true)),
            ("moduleStateById", listRule(objectRule(D(("id", idRule), ("durabilityR", numberRule(double.MinValue, 1)), ("firstNegativeCrossing", flagRule), ("emergencyExposureSeconds", numberRule(0, double.MaxValue)), ("cooldownUntilTick", numberRule(0, MaxSafe, true)), ("restartAuthorized", flagRule), ("durabilityStopped", flagRule), ("thermalStopped", flagRule), ("stopReasons", listRule(enumRule(Reasons), true)))), true)),
            ("failureChecks", objectRule(D(("emergencyExposureSeconds", numberRule(0, double.MaxValue)), ("nextCheckIndex", numberRule(1, MaxSafe, true)), ("actualCheckCount", numberRule(0, MaxSafe, true)), ("boundaryPolicy", enumRule(new object[] { "accumulated-exposure" }))))),
            ("rng", objectRule(D(("algorithm", version("xorshift32/1")), ("seed", numberRule(1, uint.MaxValue, true)), ("state", numberRule(1, uint.MaxValue, true))))),
            ("cumulativeServiceInputs", objectRule(D(("electricalJ", numberRule(0, double.MaxValue)), ("fuelKgByResource", listRule(objectRule(D(("id", idRule), ("massKg", numberRule(0, double.MaxValue)))), true)), ("repairByModule", listRule(objectRule(D(("id", idRule), ("durabilityDeltaR", numberRule(0, double.MaxValue)))), true))))),
            ("serviceReceiptSequence", numberRule(0, MaxSafe, true)),
            ("lastLimitingReasons", listRule(objectRule(D(("id", idRule), ("reason", enumRule(Reasons)))), true))));

        /// <summary>
        /// Typed counterparts of the literal arrays inside stateRule, used by StateRulesTyped
        /// through Enum.
        /// </summary>
        private static readonly object[] Directions = new object[] { "none", "in", "out" };
        private static readonly object[] Transitions = new object[] { "none", "warming", "cooling" };
        private static readonly object[] Phases = new object[] { "solid", "mixed", "liquid" };
        private static readonly object[] BoundaryPolicies = new object[] { "accumulated-exposure" };

        /// <summary>
        /// Sums worst-case heat flows in watts: modules at capW scaled by (1 + electricJPerJ +
        /// auxHeatJPerJ) plus standby heat, generator waste heat
        /// maxOutput/efficiency·hostHeatFraction, surface radiation, bank throughput, water tank
        /// exchange and heater power, and both external limits. The sum is multiplied by 1/30 and
        /// divided by ship heat capacity; e.g. 3000 W total with 1e4 J/K gives 3000/30/1e4 = 0.01
        /// K.
        /// </summary>
        public static double MaxTickDeltaK(GovernorProfileV03 p)
        {
            var hostLoad = p.modules.Sum(x => x.capW.value * (1 + x.electricJPerJ.value + x.auxHeatJPerJ.value) + x.standbyHeatW.value);
            var genHeat = p.electrical.sources.Sum(x => x.maxOutputW.value / x.efficiency.value * x.hostHeatFraction.value);
            // Stefan–Boltzmann radiation σ·ε·A·T⁴ at the hotter of ship critical high and max
            // environment; e.g. ε 0.9, A 10 m², T 400 K gives about 13,064 W.
            var radiate = p.surfaces.Sum(x => 5.670374419e-8 * x.emissivity.value * x.areaM2.value * Math.Pow(Math.Max(p.ship.temperatures.criticalHighK.value, p.numerical.maxEnvironmentK.value), 4));
            var bankOut = p.banks.Sum(x => Math.Max(x.inputW.value, x.outputW.value));
            var water = p.waterTanks.Sum(x => x.exchangeCapW.value + x.heaterCapW.value);
            // Heating and cooling limits are added together, so both directions count toward the
            // single bound.
            return (hostLoad + genHeat + radiate + bankOut + water + p.numerical.maxExternalHeatingW.value + p.numerical.maxExternalCoolingW.value) * (1.0 / 30.0) / p.ship.heatCapacityJPerK.value;
        }

        /// <summary>
        /// Structure comes first; decoding and ProfilePhysics run only when it is clean, since
        /// Decode would throw on a mismatched tree. On success Result decodes the raw tree again
        /// for the returned value.
        /// </summary>
        public static GovernorValidationResult<GovernorProfileV03> ReadProfile(object raw)
        {
            var refs = new List<GovernorRefusalV03>();
            profileRule(refs, raw, "profile");
            if (refs.Count == 0) ProfilePhysics(refs, (GovernorProfileV03)Decode(raw, typeof(GovernorProfileV03)));
            return Result<GovernorProfileV03>(raw, refs);
        }

        /// <summary>
        /// Same path as ReadProfile, but the ProfileStructureErrors list relaxes numeric ranges,
        /// and runtime: false skips the ordering and tick-bound physics while keeping id,
        /// reference, bank membership, mode and provenance checks.
        /// </summary>
        internal static GovernorValidationResult<GovernorProfileV03> ReadProfileStructure(object raw)
        {
            var refs = new ProfileStructureErrors();
            profileRule(refs, raw, "profile");
            if (refs.Count == 0) ProfilePhysics(refs, (GovernorProfileV03)Decode(raw, typeof(GovernorProfileV03)), runtime: false);
            return Result<GovernorProfileV03>(raw, refs);
        }

        /// <summary>
        /// The typed profile is encoded and fully revalidated, so a profile object changed after an
        /// earlier check is judged again. Its refusals are merged into the state result, and
        /// profile matching runs only when both the profile and the state are clean.
        /// </summary>
        public static GovernorValidationResult<GovernorStateV03> ReadState(object raw, GovernorProfileV03 profile)
        {
            var pr = ReadProfile(Encode(profile));
            var refs = StateRules(raw);
            if (!pr.ok) refs.AddRange(pr.errors);
            else if (refs.Count == 0) StateAgainstProfile(refs, (GovernorStateV03)Decode(raw, typeof(GovernorStateV03)), pr.value);
            return Result<GovernorStateV03>(raw, refs);
        }

        /// <summary>
        /// Structure plus StateLocal only; nothing is compared against a profile.
        /// </summary>
        public static GovernorValidationResult<GovernorStateV03> ReadStateWithoutProfile(object raw)
            => Result<GovernorStateV03>(raw, StateRules(raw));

        /// <summary>
        /// Decodes and runs StateLocal only on a clean structure, matching the ordering used for
        /// profiles.
        /// </summary>
        private static List<GovernorRefusalV03> StateRules(object raw)
        {
            var refs = new List<GovernorRefusalV03>();
            stateRule(refs, raw, "state");
            if (refs.Count == 0) StateLocal(refs, (GovernorStateV03)Decode(raw, typeof(GovernorStateV03)));
            return refs;
        }

        /// <summary>
        /// tickShapeRule gives profile and state empty rules, so it only requires the two keys; the
        /// profile is then fully checked by ReadProfile and the state structurally by stateRule.
        /// Decoding, StatePhysics and TickAgainstProfile run only when every part is clean.
        /// </summary>
        public static GovernorValidationResult<GovernorTickInputV03> ReadTickInput(object raw)
        {
            var refs = new List<GovernorRefusalV03>();
            tickShapeRule(refs, raw, "tick");
            var d = raw as IDictionary<string, object>;
            // A non-dictionary tick already drew INVALID_TYPE from tickShapeRule, and there are no
            // profile or state keys to read.
            if (d == null) return Result<GovernorTickInputV03>(raw, refs);
            // Missing keys leave null here; MISSING_FIELD was already recorded, and the null
            // profile and state add INVALID_TYPE refusals of their own.
            d.TryGetValue("profile", out var profileRaw);
            d.TryGetValue("state", out var stateRaw);
            var profile = ReadProfile(profileRaw);
            if (!profile.ok) refs.AddRange(profile.errors);
            stateRule(refs, stateRaw, "state");
            if (refs.Count == 0 && profile.ok)
            {
                var input = (GovernorTickInputV03)Decode(raw, typeof(GovernorTickInputV03));
                StatePhysics(refs, input.state, profile.value);
                TickAgainstProfile(refs, input, profile.value);
            }
            return Result<GovernorTickInputV03>(raw, refs);
        }

        private static Rule tickShapeRuleCache;
        /// <summary>
        /// Built on first use and reused. The two empty rules keep profile and state required keys
        /// while leaving their content to the dedicated readers.
        /// </summary>
        private static Rule tickShapeRule => tickShapeRuleCache ?? (tickShapeRuleCache = objectRule(D(
            ("profile", (Rule)((cc, v, p) => { })),
            ("state", (Rule)((cc, v, p) => { })),
            ("requestedMode", enumRule(Modes)),
            ("requests", listRule(objectRule(D(("id", idRule), ("requestedW", numberRule(0, double.MaxValue)))), true)),
            ("environment", objectRule(D(("temperatureK", numberRule(double.Epsilon, double.MaxValue)), ("externalHeatingW", numberRule(0, double.MaxValue)), ("externalCoolingW", numberRule(0, double.MaxValue))))))));
        /// <summary>
        /// Each request id must name a profile module and must not exceed its requestCapW; e.g.
        /// requestCapW 500 with requestedW 600 gives INVALID_NUMBER at "tick.requests.&lt;id&gt;".
        /// The environment must also fit the profile limits.
        /// </summary>
        private static void TickAgainstProfile(List<GovernorRefusalV03> c, GovernorTickInputV03 t, GovernorProfileV03 profile)
        {
            foreach (var r in t.requests)
            {
                var m = profile.modules.FirstOrDefault(x => x.id == r.id);
                if (m == null) Bad(c, "tick.requests." + r.id, "DANGLING_REFERENCE");
                else if (r.requestedW > m.requestCapW.value) Bad(c, "tick.requests." + r.id, "INVALID_NUMBER");
            }
            var e = t.environment;
            if (!EnvironmentFitsProfile(profile, e)) Bad(c, "tick.environment", "INADMISSIBLE_TICK");
        }

        /// <summary>
        /// Null gives false. Temperature must be finite and positive, heating and cooling finite
        /// and non-negative, and all three within the profile's numerical limits; e.g. with
        /// minEnvironmentK 3, a temperature of 2.7 K fails.
        /// </summary>
        public static bool EnvironmentFitsProfile(GovernorProfileV03 profile, GovernorEnvironmentV03 environment)
        {
            var numerical = profile.numerical;
            return environment != null && double.IsFinite(environment.temperatureK) && environment.temperatureK > 0 &&
                double.IsFinite(environment.externalHeatingW) && environment.externalHeatingW >= 0 &&
                double.IsFinite(environment.externalCoolingW) && environment.externalCoolingW >= 0 &&
                environment.temperatureK >= numerical.minEnvironmentK.value && environment.temperatureK <= numerical.maxEnvironmentK.value &&
                environment.externalHeatingW <= numerical.maxExternalHeatingW.value && environment.externalCoolingW <= numerical.maxExternalCoolingW.value;
        }

        /// <summary>
        /// Only the tick-specific parts are encoded and shape-checked. Profile and state are
        /// encoded as null, which the empty shape rules accept. The profile object is attached as
        /// given, while the state goes through Copy.
        /// </summary>
        internal static GovernorValidationResult<GovernorTickInputV03> ValidateTickInputTrusted(
            GovernorProfileV03 validatedProfile,
            GovernorStateV03 verifiedState,
            string requestedMode,
            ModuleRequestV03[] requests,
            GovernorEnvironmentV03 environment)
        {
            var refs = new List<GovernorRefusalV03>();
            // Encoding then decoding makes the returned requests and environment new objects built
            // by Decode rather than the caller's instances.
            var raw = Encode(new GovernorTickInputV03 { requestedMode = requestedMode, requests = requests, environment = environment });
            tickShapeRule(refs, raw, "tick");
            GovernorTickInputV03 input = null;
            if (refs.Count == 0)
            {
                input = (GovernorTickInputV03)Decode(raw, typeof(GovernorTickInputV03));
                input.profile = validatedProfile;
                input.state = Copy(verifiedState);
                TickAgainstProfile(refs, input, validatedProfile);
            }
            // A value is returned only when there are no refusals, so callers cannot act on a
            // partly valid tick.
            return new GovernorValidationResult<GovernorTickInputV03>
            {
                ok = refs.Count == 0,
                value = refs.Count == 0 ? input : null,
                errors = refs.ToArray(),
            };
        }

        /// <summary>
        /// Unlike ReadState, the profile is not revalidated; callers pass one that has already
        /// passed ReadProfile.
        /// </summary>
        internal static GovernorValidationResult<GovernorStateV03> ReadStateValidatedProfile(object raw, GovernorProfileV03 validatedProfile)
        {
            var refs = StateRules(raw);
            if (refs.Count == 0) StateAgainstProfile(refs, (GovernorStateV03)Decode(raw, typeof(GovernorStateV03)), validatedProfile);
            return Result<GovernorStateV03>(raw, refs);
        }

        /// <summary>
        /// Runs only profile matching, with no structural or StateLocal checks, and returns the
        /// same decoded instance on success.
        /// </summary>
        internal static GovernorValidationResult<GovernorStateV03> StateAgainstValidatedProfile(GovernorStateV03 decoded, GovernorProfileV03 validatedProfile)
        {
            var refs = new List<GovernorRefusalV03>();
            StateAgainstProfile(refs, decoded, validatedProfile);
            return new GovernorValidationResult<GovernorStateV03> { ok = refs.Count == 0, value = refs.Count == 0 ? decoded : null, errors = refs.ToArray() };
        }

        /// <summary>
        /// Round-trips a typed input through Encode, so it faces exactly the raw-input checks,
        /// including full profile revalidation.
        /// </summary>
        public static GovernorValidationResult<GovernorTickInputV03> ValidateTickInput(GovernorTickInputV03 input)
            => ReadTickInput(Encode(input));

        /// <summary>
        /// A null id is an absent optional reference and passes; matching is ordinal and scans ids
        /// on each call.
        /// </summary>
        private static void Reference(List<GovernorRefusalV03> c, IEnumerable<string> ids, string id, string path)
        { if (id != null && !ids.Contains(id, StringComparer.Ordinal)) Bad(c, path, "DANGLING_REFERENCE"); }

        /// <summary>
        /// Comparing two Sorted strings tests equal id multisets regardless of order; e.g.
        /// {"b","a"} and {"a","b"} both give "a\nb". IdPattern excludes newlines, so the join
        /// cannot merge ids.
        /// </summary>
        private static string Sorted(IEnumerable<string> ids) => string.Join("\n", ids.OrderBy(x => x, StringComparer.Ordinal));

        /// <summary>
        /// Cross-field profile checks on the decoded object. With runtime false, numeric orderings,
        /// map shapes, bank sums and tick bounds are skipped, while structural references and
        /// memberships are still checked.
        /// </summary>
        private static void ProfilePhysics(List<GovernorRefusalV03> c, GovernorProfileV03 p, bool runtime = true)
        {
            var mods = p.modules.Select(x => x.id).ToArray(); var banks = p.banks.Select(x => x.id).ToArray(); var resources = p.resources.Select(x => x.id).ToArray();
            // Ids must be unique across every entity kind; e.g. a module and a surface both named
            // "x" pass the per-list check but produce one DUPLICATE_ID at "profile".
            var ids = new[] { p.ship.id }.Concat(mods).Concat(p.buffers.Select(x => x.id)).Concat(banks).Concat(resources)
                .Concat(p.surfaces.Select(x => x.id)).Concat(p.thermoinverters.Select(x => x.id)).Concat(p.hydrogenCoolers.Select(x => x.id)).Concat(p.waterTanks.Select(x => x.id))
                .Concat(p.electrical.loads.Select(x => x.id)).Concat(p.electrical.sources.Select(x => x.id)).ToArray();
            if (ids.Distinct(StringComparer.Ordinal).Count() != ids.Length) Bad(c, "profile", "DUPLICATE_ID");
            // Collects every threshold temperature for the later smallest-gap computation.
            var temps = new List<double>();
            var tempValues = new[] { p.ship.temperatures }.Concat(p.modules.Select(x => x.temperatures));
            int tempIndex = 0;
            foreach (var t in tempValues)
            {
                double cl = t.criticalLowK.value, wl = t.workLowK.value, wh = t.workHighK.value, ch = t.criticalHighK.value;
                // Requires criticalLow < workLow < workHigh < criticalHigh and criticalLow <
                // restartCold < restartHot < criticalHigh; e.g. 200/250/320/380 with restart
                // 260/340 passes, while restartHot 390 fails. Index 0 is the ship, then modules in
                // order.
                if (runtime && !(cl < wl && wl < wh && wh < ch && cl < t.restartColdK.value && t.restartColdK.value < t.restartHotK.value && t.restartHotK.value < ch))
                    Bad(c, "profile.temperatures[" + tempIndex + "]", "INVALID_THERMAL_BANDS");
                tempIndex++;
                temps.AddRange(new[] { cl, wl, wh, ch, t.restartColdK.value, t.restartHotK.value });
            }
            // Buffers and banks share the temperature-map check and the module-reference check.
            foreach (var b in p.buffers.Select(x => (x.id, capacity: x.capacityJ, map: x.temperatureByEnergy, mods: x.compatibleModuleIds))
                .Concat(p.banks.Select(x => (x.id, capacity: x.capacityJ, map: x.temperatureByEnergy, mods: x.compatibleModuleIds))))
            {
                var map = b.map;
                // A map needs at least two points, must start at energy 0, end exactly at
                // capacity, stay within capacity, rise strictly in energy and never fall in
                // temperature; e.g. capacity 1000 with (0,250),(500,280),(1000,280) passes.
                if (runtime && (map.Length < 2 || map[0].energyJ.value != 0 || map[map.Length - 1].energyJ.value != b.capacity.value || map.Where((x, i) => x.energyJ.value > b.capacity.value || i > 0 && (x.energyJ.value <= map[i - 1].energyJ.value || x.temperatureK.value < map[i - 1].temperatureK.value)).Any()))
                    Bad(c, "profile." + b.id + ".temperatureByEnergy", "INVALID_TEMPERATURE_MAP");
                foreach (var id in b.mods) Reference(c, mods, id, "profile." + b.id + ".compatibleModuleIds");
            }
            // Tracks which buffers belong to a bank; a second claim on a buffer is refused, and
            // the count check after the loop requires every buffer to be claimed.
            var members = new HashSet<string>(StringComparer.Ordinal);
            foreach (var b in p.banks)
            {
                var parts = b.memberIds.Select(id => p.buffers.FirstOrDefault(x => x.id == id)).ToArray();
                // An empty or unknown member list is refused once, and the rest of that bank's
                // checks are skipped, since parts would contain nulls.
                if (parts.Length == 0 || parts.Any(x => x == null)) Bad(c, "profile." + b.id + ".memberIds", "INCOMPATIBLE_BANK");
                else
                {
                    foreach (var m in parts)
                    {
                        if (!members.Add(m.id)) Bad(c, "profile." + b.id, "INCOMPATIBLE_BANK");
                        // Member maps are compared after dividing energy by capacity, so a 500 J
                        // buffer point (250, 280) matches a 1000 J bank point (500, 280). By
                        // operator precedence, the compatible-module set comparison runs even when
                        // runtime is false.
                        if (runtime && (m.temperatureByEnergy.Length != b.temperatureByEnergy.Length || !m.temperatureByEnergy.Select(x => (x.energyJ.value / m.capacityJ.value, x.temperatureK.value)).SequenceEqual(b.temperatureByEnergy.Select(x => (x.energyJ.value / b.capacityJ.value, x.temperatureK.value))))
                            || Sorted(m.compatibleModuleIds) != Sorted(b.compatibleModuleIds)) Bad(c, "profile." + b.id + ".memberIds", "INCOMPATIBLE_BANK");
                    }
                    // Fields are read by property name through reflection. Bank capacity must
                    // equal the member sum exactly, while rates may not exceed it; e.g. members
                    // with inputW 100 and 200 allow a bank inputW up to 300.
                    if (runtime) foreach (var field in new[] { "capacityJ", "inputW", "outputW", "sharedW", "conductanceWPerK" })
                    {
                        var sum = parts.Sum(x => ((SiValueV03)typeof(BufferPhysicalV03).GetProperty(field).GetValue(x)).value);
                        var actual = ((SiValueV03)typeof(BufferBankProfileV03).GetProperty(field).GetValue(b)).value;
                        if (double.IsInfinity(sum) || (field != "capacityJ" ? actual > sum : actual != sum)) Bad(c, "profile." + b.id + "." + field, "INCOMPATIBLE_BANK");
                    }
                    // Compatibility must be mutual: every module a bank lists must list the bank
                    // back. The module loop below checks the reverse direction.
                    foreach (var id in b.compatibleModuleIds)
                    {
                        var m = p.modules.FirstOrDefault(x => x.id == id);
                        if (m == null || !m.compatibleBankIds.Contains(b.id)) Bad(c, "profile." + b.id, "INCOMPATIBLE_BANK");
                    }
                }
            }
            // Every buffer must be claimed by some bank.
            if (members.Count != p.buffers.Length) Bad(c, "profile.banks", "INCOMPATIBLE_BANK");
            foreach (var m in p.modules)
            {
                Reference(c, resources, m.resourceId, "profile." + m.id + ".resourceId");
                // A module that consumes mass per joule must name a resource.
                if (runtime && m.massKgPerJ.value > 0 && m.resourceId == null) Bad(c, "profile." + m.id + ".resourceId", "DANGLING_REFERENCE");
                foreach (var id in m.compatibleBankIds)
                {
                    Reference(c, banks, id, "profile." + m.id + ".compatibleBankIds");
                    var b = p.banks.FirstOrDefault(x => x.id == id);
                    if (b == null || !b.compatibleModuleIds.Contains(m.id)) Bad(c, "profile." + m.id, "INCOMPATIBLE_BANK");
                }
            }
            foreach (var m in p.modules)
            {
                // Only modules with an active panel get the panel checks below.
                if (m.activePanelV1 == null) continue;
                var surfaces = p.surfaces.Where(x => x.moduleId == m.id).ToArray();
                // A panel module must be an active radiator with no resource or banks. In runtime
                // mode its only cost is 1 J of electricity per J, and both caps equal the pump
                // power.
                if (m.kind != "active-radiator" || m.resourceId != null || m.compatibleBankIds.Length != 0 ||
                    runtime && (m.massKgPerJ.value != 0 || m.electricJPerJ.value != 1 || m.auxHeatJPerJ.value != 0 || m.standbyHeatW.value != 0 ||
                    m.capW.value != m.activePanelV1.pumpPowerW.value || m.requestCapW.value != m.activePanelV1.pumpPowerW.value))
                    Bad(c, "profile." + m.id + ".activePanelV1", "INVALID_TYPE");
                var loads = p.electrical.loads.Where(x => x.moduleId == m.id).ToArray();
                // A panel module needs exactly one electrical load with zero standby and enough
                // input for the pump.
                if (loads.Length != 1 || runtime && (loads[0].standbyW.value != 0 || loads[0].maxInputW.value < m.activePanelV1.pumpPowerW.value))
                    Bad(c, "profile." + m.id + ".activePanelV1", "INVALID_NUMBER");
                // A panel module needs at least one surface of its own; all of them must be
                // closable active surfaces with no thermoinverter, and no thermoinverter may use
                // the module or its surfaces.
                if (surfaces.Length == 0 || surfaces.Any(x => x.kind != "active" || !x.closable || x.thermoinverterId != null) ||
                    p.thermoinverters.Any(x => x.moduleId == m.id || x.surfaceIds.Any(id => surfaces.Any(s => s.id == id))))
                    Bad(c, "profile." + m.id + ".activePanelV1", "DANGLING_REFERENCE");
            }
            // Loads, sources, thermoinverters and hydrogen coolers must each point at an existing
            // module.
            foreach (var r in p.electrical.loads.Select(x => (x.id, x.moduleId)).Concat(p.electrical.sources.Select(x => (x.id, x.moduleId))).Concat(p.thermoinverters.Select(x => (x.id, x.moduleId))).Concat(p.hydrogenCoolers.Select(x => (x.id, x.moduleId)))) Reference(c, mods, r.moduleId, "profile." + r.id + ".moduleId");
            foreach (var s in p.electrical.sources)
            {
                Reference(c, resources, s.resourceId, "profile." + s.id + ".resourceId");
                // A source's resource and its fuel energy density must be both present or both
                // absent.
                if ((s.resourceId == null) != (s.fuelJPerKg == null)) Bad(c, "profile." + s.id, "DANGLING_REFERENCE");
            }
            foreach (var l in p.electrical.loads)
                if (runtime && l.standbyW.value > l.maxInputW.value) Bad(c, "profile." + l.id, "INVALID_NUMBER");
            // Each surface may be claimed by at most one thermoinverter and must name that
            // thermoinverter back; the surface loop then refuses surfaces that name a
            // thermoinverter but were never claimed.
            var heatSurfaces = new HashSet<string>(StringComparer.Ordinal);
            foreach (var h in p.thermoinverters)
            {
                if (h.surfaceIds.Length == 0) Bad(c, "profile." + h.id + ".surfaceIds", "DANGLING_REFERENCE");
                foreach (var id in h.surfaceIds)
                {
                    var surface0 = p.surfaces.FirstOrDefault(x => x.id == id);
                    if (surface0 == null || surface0.thermoinverterId != h.id || !heatSurfaces.Add(id)) Bad(c, "profile." + h.id + ".surfaceIds", "DANGLING_REFERENCE");
                }
            }
            foreach (var s in p.surfaces)
            {
                Reference(c, mods, s.moduleId, "profile." + s.id + ".moduleId");
                if (s.thermoinverterId != null && !heatSurfaces.Contains(s.id)) Bad(c, "profile." + s.id, "DANGLING_REFERENCE");
                // Only active and hull surfaces may be closable.
                if (s.kind != "active" && s.closable && s.kind != "hull") Bad(c, "profile." + s.id + ".closable", "INVALID_TYPE");
            }
            // Exactly one hull surface is required.
            if (p.surfaces.Count(x => x.kind == "hull") != 1) Bad(c, "profile.surfaces", "DANGLING_REFERENCE");
            foreach (var h in p.hydrogenCoolers)
            {
                // The cooler's resource must be H2, and its module must consume that same
                // resource. An unknown id yields null through ?. and is refused.
                if (p.resources.FirstOrDefault(x => x.id == h.resourceId)?.species != "H2" || p.modules.FirstOrDefault(x => x.id == h.moduleId)?.resourceId != h.resourceId) Bad(c, "profile." + h.id, "DANGLING_REFERENCE");
                // In ordinary mode the floor must be exactly 300 K.
                if (runtime && h.mode == "ordinary" && h.floorK.value != 300) Bad(c, "profile." + h.id + ".floorK", "INVALID_NUMBER");
                // The export curve needs at least two points, strictly rising temperature and
                // non-decreasing specific energy.
                if (runtime && (h.specificExportByTemperature.Length < 2 || h.specificExportByTemperature.Where((x, i) => i > 0 && (x.temperatureK.value <= h.specificExportByTemperature[i - 1].temperatureK.value || x.specificEnergyJPerKg.value < h.specificExportByTemperature[i - 1].specificEnergyJPerKg.value)).Any())) Bad(c, "profile." + h.id, "INVALID_TEMPERATURE_MAP");
            }
            foreach (var w in p.waterTanks)
            {
                if (p.resources.FirstOrDefault(x => x.id == w.resourceId)?.species != "water") Bad(c, "profile." + w.id + ".resourceId", "DANGLING_REFERENCE");
                // Requires freezeK ≤ protectionOnK < protectionOffK.
                if (runtime && (w.freezeK.value > w.protectionOnK.value || w.protectionOnK.value >= w.protectionOffK.value)) Bad(c, "profile." + w.id, "INVALID_THERMAL_BANDS");
                temps.AddRange(new[] { w.freezeK.value, w.protectionOnK.value, w.protectionOffK.value });
            }
            var md = p.modes;
            // Normal must always be allowed; Combat requires a Military ship and Quiet a Stealth
            // ship.
            if (!md.allowed.Contains("Normal") || md.allowed.Contains("Combat") && p.ship.@class != "Military" || md.allowed.Contains("Quiet") && p.ship.@class != "Stealth") Bad(c, "profile.modes.allowed", "INVALID_TYPE");
            // Requires coldOn < coldOff, coldOff + separation ≤ normalTarget, quietOff < quietOn ≤
            // quietUpper and vitalMin < vitalMax; e.g. coldOn 270, coldOff 280 and separation 5
            // need normalTarget ≥ 285.
            if (runtime && !(md.coldOnK.value < md.coldOffK.value && md.coldOffK.value + md.separationK.value <= md.normalTargetK.value && md.quietOffK.value < md.quietOnK.value && md.quietOnK.value <= md.quietUpperK.value && md.vitalMinK.value < md.vitalMaxK.value)) Bad(c, "profile.modes", "INVALID_THERMAL_BANDS");
            foreach (var id in md.vitalModuleIds) Reference(c, mods, id, "profile.modes.vitalModuleIds");
            // This check runs in both modes: maxTickDeltaK must carry kind "experimental".
            if (p.numerical.maxTickDeltaK.kind != "experimental") Bad(c, "profile.numerical.maxTickDeltaK.kind", "INVALID_PROVENANCE");
            if (runtime && p.numerical.minEnvironmentK.value > p.numerical.maxEnvironmentK.value) Bad(c, "profile.numerical", "INVALID_THERMAL_BANDS");
            // Everything after this point runs only in runtime mode.
            if (!runtime) return;
            temps.AddRange(new[] { md.coldOnK.value, md.coldOffK.value, md.normalTargetK.value, md.quietOnK.value, md.quietOffK.value, md.quietUpperK.value });
            // step is the smallest gap between distinct thresholds, or MaxValue with fewer than
            // two; e.g. 250, 252 and 260 give step 2, so maxDelta = min(configured, 0.5).
            var distinct = temps.Distinct().OrderBy(x => x).ToArray(); var step = distinct.Length < 2 ? double.MaxValue : distinct.Skip(1).Select((x, i) => x - distinct[i]).Min();
            var maxDelta = Math.Min(p.numerical.maxTickDeltaK.value, step / 4); var worst = MaxTickDeltaK(p);
            // The worst-case change per step must fit within maxDelta, so one step moves the ship
            // at most a quarter of the tightest threshold gap; infinite or NaN bounds are refused.
            if (double.IsInfinity(worst) || double.IsNaN(worst) || worst > maxDelta) Bad(c, "profile.numerical", "INADMISSIBLE_TICK");
            // Per map segment, max(in, out)·(1/30)·ΔT/ΔE must also fit; e.g. 3000 W across 0→1e5 J
            // rising 250→280 K gives 3000/30·30/1e5 = 0.03 K.
            foreach (var b in p.banks) for (int i = 1; i < b.temperatureByEnergy.Length; i++)
            {
                var prev = b.temperatureByEnergy[i - 1]; var next = b.temperatureByEnergy[i];
                var bound = Math.Max(b.inputW.value, b.outputW.value) * (1.0 / 30.0) * (next.temperatureK.value - prev.temperatureK.value) / (next.energyJ.value - prev.energyJ.value);
                if (double.IsInfinity(bound) || double.IsNaN(bound) || bound > maxDelta) Bad(c, "profile." + b.id, "INADMISSIBLE_TICK");
            }
        }

        private static void StatePhysics(List<GovernorRefusalV03> c, GovernorStateV03 s, GovernorProfileV03 p)
        {
            // Local consistency first, then matching against the profile; refusals from both
            // accumulate.
            StateLocal(c, s);
            StateAgainstProfile(c, s, p);
        }

        private static void StateLocal(List<GovernorRefusalV03> c, GovernorStateV03 s)
        {
            // Compares id sets within the state itself, order ignored.
            void same(IEnumerable<string> a, IEnumerable<string> b, string path) { if (Sorted(a) != Sorted(b)) Bad(c, path, "STATE_ID_MISMATCH"); }
            same(s.bankLatches.Select(x => x.id), s.bufferEnergyJByBank.Select(x => x.id), "state.bankLatches");
            same(s.cumulativeServiceInputs.fuelKgByResource.Select(x => x.id), s.resourceMassKg.Select(x => x.id), "state.cumulativeServiceInputs.fuelKgByResource");
            same(s.cumulativeServiceInputs.repairByModule.Select(x => x.id), s.moduleStateById.Select(x => x.id), "state.cumulativeServiceInputs.repairByModule");
            // Limiting reasons must name a module present in this state.
            foreach (var reason in s.lastLimitingReasons) Reference(c, s.moduleStateById.Select(m => m.id), reason.id, "state.lastLimitingReasons");
            // The remainder may not exceed max(double.Epsilon, |shipEnergyJ|·2⁻⁵²); e.g. 1e6 J
            // allows about 2.22e-10 J, and at zero energy the remainder may not be negative.
            if (Math.Abs(s.shipEnergyRemainderJ) > Math.Max(double.Epsilon, Math.Abs(s.shipEnergyJ) * 2.220446049250313E-16) || (s.shipEnergyJ == 0 && s.shipEnergyRemainderJ < 0)) Bad(c, "state.shipEnergyRemainderJ", "INVALID_NUMBER");
            // Quiet mode needs both the entry and the hold temperature recorded.
            if (s.effectiveMode == "Quiet" && (!s.quietEntryTemperatureK.HasValue || !s.quietHoldTemperatureK.HasValue)) Bad(c, "state.quietHoldTemperatureK", "MISSING_FIELD");
            // The next check index must equal actualCheckCount + 1; e.g. 3 checks done means next
            // index 4.
            if (s.failureChecks.nextCheckIndex != s.failureChecks.actualCheckCount + 1) Bad(c, "state.failureChecks", "INVALID_NUMBER");
        }

        private static void StateAgainstProfile(List<GovernorRefusalV03> c, GovernorStateV03 s, GovernorProfileV03 p)
        {
            void match(IEnumerable<string> a, IEnumerable<string> ids, string path) { if (Sorted(a) != Sorted(ids)) Bad(c, path, "STATE_ID_MISMATCH"); }
            // Both the profile id and the revision must match exactly.
            if (s.profileId != p.id || s.profileRevision != p.revision) Bad(c, "state.profileId", "STATE_ID_MISMATCH");
            match(s.bufferEnergyJByBank.Select(x => x.id), p.banks.Select(x => x.id), "state.bufferEnergyJByBank");
            match(s.bankLatches.Select(x => x.id), p.banks.Select(x => x.id), "state.bankLatches");
            match(s.waterEnthalpyJByTank.Select(x => x.id), p.waterTanks.Select(x => x.id), "state.waterEnthalpyJByTank");
            match(s.resourceMassKg.Select(x => x.id), p.resources.Select(x => x.id), "state.resourceMassKg");
            match(s.moduleStateById.Select(x => x.id), p.modules.Select(x => x.id), "state.moduleStateById");
            match(s.surfaceDeploymentById.Select(x => x.id), p.surfaces.Select(x => x.id), "state.surfaceDeploymentById");
            match(s.cumulativeServiceInputs.fuelKgByResource.Select(x => x.id), p.resources.Select(x => x.id), "state.cumulativeServiceInputs.fuelKgByResource");
            match(s.cumulativeServiceInputs.repairByModule.Select(x => x.id), p.modules.Select(x => x.id), "state.cumulativeServiceInputs.repairByModule");
            // Stored energy may not exceed bank capacity; an unknown id compares against -1, so
            // any stored value is refused there as well.
            foreach (var e in s.bufferEnergyJByBank) if (e.energyJ > (p.banks.FirstOrDefault(x => x.id == e.id)?.capacityJ.value ?? -1)) Bad(c, "state." + e.id, "INVALID_NUMBER");
            foreach (var q in s.resourceMassKg) if (q.massKg > (p.resources.FirstOrDefault(x => x.id == q.id)?.capacityKg.value ?? -1)) Bad(c, "state." + q.id, "INVALID_NUMBER");
            for (int i = 0; i < s.waterEnthalpyJByTank.Length; i++)
            {
                // Tanks or resources missing from the profile or state are skipped here, since the
                // id-set checks above already refused them.
                var q = s.waterEnthalpyJByTank[i]; var tank = p.waterTanks.FirstOrDefault(x => x.id == q.id); if (tank == null) continue;
                var material = s.resourceMassKg.FirstOrDefault(x => x.id == tank.resourceId); if (material == null) continue;
                var path = "state.waterEnthalpyJByTank[" + i + "]"; var mass = material.massKg;
                // An empty tank must hold zero enthalpy and be solid.
                if (mass == 0) { if (q.enthalpyJ != 0 || q.phase != "solid") Bad(c, path, "INVALID_NUMBER"); continue; }
                // Enthalpy is measured from the reference temperature, using one heat capacity for
                // ice and water. E.g. with m 100 kg, c 4000, Tf = Tref = 273 and L 334000:
                // freezing 0, critical 3.34e7 and minimum −1.092e8 J.
                var iceCapacity = mass * tank.heatCapacityJPerKgK.value;
                var freezingEnthalpy = iceCapacity * (tank.freezeK.value - tank.referenceTemperatureK.value);
                var criticalEnthalpy = freezingEnthalpy + mass * tank.latentHeatJPerKg.value;
                var minimumEnthalpy = -iceCapacity * tank.referenceTemperatureK.value;
                // The upper limit is sensible heat above freezing up to the highest of max
                // environment, protection-off and freeze temperature; e.g. with the values above
                // and 373 K it reaches 7.34e7 J.
                var maximumEnthalpy = criticalEnthalpy + iceCapacity * (Math.Max(p.numerical.maxEnvironmentK.value, Math.Max(tank.protectionOffK.value, tank.freezeK.value)) - tank.freezeK.value);
                if (new[] { iceCapacity, freezingEnthalpy, criticalEnthalpy, minimumEnthalpy, maximumEnthalpy }.Any(x => double.IsInfinity(x) || double.IsNaN(x)) || q.enthalpyJ < minimumEnthalpy || q.enthalpyJ > maximumEnthalpy) Bad(c, path, "INVALID_NUMBER");
                // Phase must agree with enthalpy: solid at or below freezing, mixed strictly
                // between freezing and critical, liquid at or above critical.
                if ((q.phase == "solid" && q.enthalpyJ > freezingEnthalpy) || (q.phase == "mixed" && !(freezingEnthalpy < q.enthalpyJ && q.enthalpyJ < criticalEnthalpy)) || (q.phase == "liquid" && q.enthalpyJ < criticalEnthalpy)) Bad(c, path, "INVALID_THERMAL_BANDS");
            }
            if (s.electricalChargeJ > p.electrical.storage.capacityJ.value) Bad(c, "state.electricalChargeJ", "INVALID_NUMBER");
            // The effective mode must be one the profile allows.
            if (!p.modes.allowed.Contains(s.effectiveMode)) Bad(c, "state.effectiveMode", "INVALID_TYPE");
            foreach (var r in s.lastLimitingReasons) Reference(c, p.modules.Select(m => m.id), r.id, "state.lastLimitingReasons");
        }
        /// <summary>
        /// Appends a refusal; callers vary the path and code, and the message defaults to a fixed
        /// text.
        /// </summary>
        private static void Bad(List<GovernorRefusalV03> c, string p, string code, string message = "Нарушен закрытый контракт")
            => c.Add(new GovernorRefusalV03 { path = p, code = code, message = message });
        /// <summary>
        /// Only a boxed double passes the type test, so an int or long box is refused. NaN and
        /// infinity are always refused, as is a fractional integer field. Range and MaxSafe are
        /// skipped in structure mode; e.g. 1e16 flagged integer is refused otherwise.
        /// </summary>
        private static Rule numberRule(double min = 0, double max = double.MaxValue, bool integer = false)
        {
            return (c, v, p) =>
            {
                if (!(v is double a) || double.IsNaN(a) || double.IsInfinity(a) ||
                    !(c is ProfileStructureErrors) && (a < min || a > max || integer && Math.Abs(a) > MaxSafe) ||
                    integer && Math.Truncate(a) != a) Bad(c, p, "INVALID_NUMBER");
            };
        }
        /// <summary>
        /// Compares with Equals, so a value of the wrong type never matches.
        /// </summary>
        private static Rule enumRule(object[] allowed, string code = "INVALID_TYPE")
            => (c, v, p) => { if (!allowed.Contains(v)) Bad(c, p, code); };
        /// <summary>
        /// ToDictionary throws on duplicate keys, so a misspelt repeated field name fails when the
        /// static rules are built; Merge likewise throws on overlapping keys.
        /// </summary>
        private static Dictionary<string, Rule> D(params (string, Rule)[] fields) => fields.ToDictionary(x => x.Item1, x => x.Item2, StringComparer.Ordinal);
        private static Dictionary<string, Rule> Merge(Dictionary<string, Rule> a, Dictionary<string, Rule> b) => a.Concat(b).ToDictionary(x => x.Key, x => x.Value, StringComparer.Ordinal);
        /// <summary>
        /// Unknown keys are reported first, then each required field is missing or validated, then
        /// optional fields are validated only when present.
        /// </summary>
        private static Rule objectRule(Dictionary<string, Rule> fields, Dictionary<string, Rule> optional = null)
        {
            return (c, v, p) =>
            {
                if (!(v is IDictionary<string, object> d)) { Bad(c, p, "INVALID_TYPE"); return; }
                foreach (var k in d.Keys) if (!fields.ContainsKey(k) && (optional == null || !optional.ContainsKey(k))) Bad(c, p + "." + k, "UNKNOWN_FIELD");
                foreach (var f in fields)
                {
                    if (!d.TryGetValue(f.Key, out var value)) Bad(c, p + "." + f.Key, "MISSING_FIELD");
                    else f.Value(c, value, p + "." + f.Key);
                }
                if (optional != null) foreach (var f in optional) if (d.TryGetValue(f.Key, out var value)) f.Value(c, value, p + "." + f.Key);
            };
        }
        /// <summary>
        /// Entries must come from an IList. A dictionary entry's id is its "id" value, and entries
        /// without one are skipped; any other entry is its own id, and null ids are ignored.
        /// </summary>
        private static Rule listRule(Rule entry, bool uniqueId = true)
        {
            return (c, v, p) =>
            {
                if (!(v is IList a)) { Bad(c, p, "INVALID_TYPE"); return; }
                var ids = new HashSet<object>();
                for (int i = 0; i < a.Count; i++)
                {
                    var item = a[i];
                    entry(c, item, p + "[" + i + "]");
                    object id = item;
                    // TryGetValue leaves id null and returns false when the key is absent, so such
                    // an entry takes no part in the duplicate check.
                    if (!(item is IDictionary<string, object> d) || d.TryGetValue("id", out id))
                        if (uniqueId && id != null && !ids.Add(id)) Bad(c, p + "[" + i + "]", "DUPLICATE_ID");
                }
            };
        }
        /// <summary>
        /// Null is accepted; anything else must satisfy the inner rule.
        /// </summary>
        private static Rule nullable(Rule rule) => (c, v, p) => { if (v != null) rule(c, v, p); };
        /// <summary>
        /// Exactly one accepted string; anything else is UNKNOWN_VERSION.
        /// </summary>
        private static Rule version(string value) => enumRule(new object[] { value }, "UNKNOWN_VERSION");
        /// <summary>
        /// An SI quantity needs value, the exact unit, a provenance kind and a sourceRef;
        /// derivation and candidateRange are optional. Outside structure mode, a range must be
        /// ordered and contain the value; e.g. value 5 with [1, 4] gives INVALID_PROVENANCE.
        /// </summary>
        private static Rule si(string unit, double min = 0, double max = double.MaxValue)
        {
            var number = numberRule(min, max);
            var fields = D(
                ("value", number),
                ("unit", enumRule(new object[] { unit }, "INVALID_UNIT")),
                ("kind", enumRule(new object[] { "canonical", "derived", "experimental" }, "INVALID_PROVENANCE")),
                ("sourceRef", textRule));
            return (c, v, p) =>
            {
                if (!(v is IDictionary<string, object> d)) { Bad(c, p, "INVALID_TYPE"); return; }
                foreach (var k in d.Keys) if (!fields.ContainsKey(k) && k != "derivation" && k != "candidateRange") Bad(c, p + "." + k, "UNKNOWN_FIELD");
                foreach (var f in fields) if (!d.TryGetValue(f.Key, out var value)) Bad(c, p + "." + f.Key, "MISSING_FIELD"); else f.Value(c, value, p + "." + f.Key);
                if (d.TryGetValue("derivation", out var derivation)) textRule(c, derivation, p + ".derivation");
                if (d.TryGetValue("candidateRange", out var r))
                {
                    var path = p + ".candidateRange";
                    // A range must be a list of exactly two numbers.
                    if (!(r is IList range) || range.Count != 2) Bad(c, path, "INVALID_PROVENANCE");
                    else
                    {
                        for (int i = 0; i < 2; i++) number(c, range[i], path + "[" + i + "]");
                        if (!(c is ProfileStructureErrors))
                        {
                            if (range[0] is double lo && range[1] is double hi && (lo > hi || d.TryGetValue("value", out var current) && current is double x && (x < lo || x > hi))) Bad(c, path, "INVALID_PROVENANCE");
                        }
                    }
                }
                // Derived values must explain their derivation.
                if (d.TryGetValue("kind", out var kind) && Equals(kind, "derived") && !d.ContainsKey("derivation")) Bad(c, p + ".derivation", "MISSING_FIELD");
            };
        }
        /// <summary>
        /// Zero is refused; any positive value down to the smallest subnormal passes.
        /// </summary>
        private static Rule positive(string unit) => si(unit, double.Epsilon, double.MaxValue);
        /// <summary>
        /// Primitives pass through, any non-string IEnumerable becomes an object[], and other
        /// objects become ordinal dictionaries of public instance properties.
        /// </summary>
        internal static object Encode(object value)
        {
            if (value == null || value is string || value is double || value is bool) return value;
            if (value is IEnumerable items and not string) return items.Cast<object>().Select(Encode).ToArray();
            var result = new Dictionary<string, object>(StringComparer.Ordinal);
            foreach (var property in EncodeProperties.GetOrAdd(value.GetType(), t => t.GetProperties(BindingFlags.Instance | BindingFlags.Public)))
            {
                var item = property.GetValue(value);
                // Null optional fields (SiValueV03 range and derivation, module activePanelV1) are
                // omitted, because si and objectRule would refuse an explicit null for them; other
                // nulls are written as null.
                if (!(value is SiValueV03 && (property.Name == "candidateRange" || property.Name == "derivation")) &&
                    !(value is ModuleProfileV03 && property.Name == "activePanelV1") || item != null) result.Add(property.Name, Encode(item));
            }
            return result;
        }
        /// <summary>
        /// Property lists are cached per type and shared across threads by ConcurrentDictionary.
        /// </summary>
        private static readonly ConcurrentDictionary<Type, PropertyInfo[]> EncodeProperties = new ConcurrentDictionary<Type, PropertyInfo[]>();
        private static readonly ConcurrentDictionary<Type, PropertyInfo[]> DecodeProperties = new ConcurrentDictionary<Type, PropertyInfo[]>();

        /// <summary>
        /// Relies on prior validation: primitives are returned without conversion, and the IList
        /// and IDictionary casts throw on a mismatched tree. Objects use a parameterless
        /// constructor, and keys absent from the tree leave properties at their defaults.
        /// </summary>
        private static object Decode(object raw, Type type)
        {
            if (raw == null) return null;
            var nullable = Nullable.GetUnderlyingType(type);
            if (nullable != null) return Decode(raw, nullable);
            if (type == typeof(string) || type == typeof(double) || type == typeof(bool)) return raw;
            if (type.IsArray)
            {
                var source = (IList)raw;
                var result = Array.CreateInstance(type.GetElementType(), source.Count);
                for (int i = 0; i < result.Length; i++) result.SetValue(Decode(source[i], type.GetElementType()), i);
                return result;
            }
            var value = Activator.CreateInstance(type);
            foreach (var property in DecodeProperties.GetOrAdd(type, t => t.GetProperties()))
                if (((IDictionary<string, object>)raw).TryGetValue(property.Name, out var item)) property.SetValue(value, Decode(item, property.PropertyType));
            return value;
        }

        /// <summary>
        /// A deep copy through the tree, which drops null optional fields just as Encode does.
        /// </summary>
        internal static T CopyViaTree<T>(T value) => (T)Decode(Encode(value), typeof(T));
        /// <summary>
        /// Tries the typed copier first and falls back to the reflective copy.
        /// </summary>
        internal static T Copy<T>(T value) => GovernorTypedCopyV03.TryCopy(value, typeof(T), out var copied) ? (T)copied : (T)CopyAs(value, typeof(T));
        internal static T CopyReflective<T>(T value) => (T)CopyAs(value, typeof(T));
        /// <summary>
        /// Reflective deep copy. Primitives are returned as they are. A subclass instance, a
        /// collection or a property with no getter falls back to an Encode/Decode round trip, which
        /// yields exactly the declared type.
        /// </summary>
        private static object CopyAs(object value, Type type)
        {
            if (value == null) return null;
            var nullable = Nullable.GetUnderlyingType(type);
            if (nullable != null) type = nullable;
            if (type == typeof(string) || type == typeof(double) || type == typeof(bool))
                return value is string || value is double || value is bool ? value : Decode(Encode(value), type);
            if (type.IsArray)
            {
                if (!(value is Array source) || value is string) return Decode(Encode(value), type);
                var elementType = type.GetElementType();
                var result = Array.CreateInstance(elementType, source.Length);
                int index = 0;
                foreach (var item in source) result.SetValue(CopyAs(item, elementType), index++);
                return result;
            }
            if (value.GetType() != type || value is IEnumerable || value is string || value is double || value is bool) return Decode(Encode(value), type);
            var result2 = Activator.CreateInstance(type);
            bool sourceType = value is SiValueV03;
            foreach (var property in DecodeProperties.GetOrAdd(type, t => t.GetProperties()))
            {
                var getter = property.GetGetMethod(nonPublic: true);
                if (getter == null) return Decode(Encode(value), type);
                // Static properties are not per-instance data and are not copied.
                if (getter.IsStatic) continue;
                var item = property.GetValue(value);
                // Null range and derivation are left at the value the constructor gives instead of
                // being set.
                if (sourceType && item == null && (property.Name == "candidateRange" || property.Name == "derivation")) continue;
                property.SetValue(result2, CopyAs(item, property.PropertyType));
            }
            return result2;
        }

        /// <summary>
        /// On success the value is decoded again from the raw tree; on failure it is the default.
        /// </summary>
        private static GovernorValidationResult<T> Result<T>(object raw, List<GovernorRefusalV03> c) => new GovernorValidationResult<T> { ok = c.Count == 0, value = c.Count == 0 ? (T)Decode(raw, typeof(T)) : default(T), errors = c.ToArray() };
        /// <summary>
        /// Typed counterpart of numberRule: ranges always apply, since there is no structure mode
        /// here.
        /// </summary>
        private static void Number(List<GovernorRefusalV03> c, double n, string p, double min = 0, double max = double.MaxValue, bool integer = false)
        { if (double.IsNaN(n) || double.IsInfinity(n) || n < min || n > max || (integer && (Math.Truncate(n) != n || Math.Abs(n) > MaxSafe))) Bad(c, p, "INVALID_NUMBER"); }
        /// <summary>
        /// Null is accepted; otherwise only a lower bound applies.
        /// </summary>
        private static void NullableNumber(List<GovernorRefusalV03> c, double? n, string p, double min) { if (n.HasValue) Number(c, n.Value, p, min); }
        private static void Id(List<GovernorRefusalV03> c, string s, string p) { if (s == null || !IdPattern.IsMatch(s)) Bad(c, p, "INVALID_TYPE"); }
        private static void Text(List<GovernorRefusalV03> c, string s, string p) { if (string.IsNullOrWhiteSpace(s)) Bad(c, p, "INVALID_TYPE"); }
        /// <summary>
        /// string[] literals are passed here through array covariance, and IndexOf compares with
        /// Equals.
        /// </summary>
        private static void Enum(List<GovernorRefusalV03> c, string s, object[] allowed, string p, string code = "INVALID_TYPE")
        { if (s == null || Array.IndexOf(allowed, s) < 0) Bad(c, p, code); }
        /// <summary>
        /// A null array is refused. Null entries still reach the entry callback, which reports them
        /// through Present; ids compare ordinally, null keys are skipped, and the set is created on
        /// the first id.
        /// </summary>
        private static void List<T>(List<GovernorRefusalV03> c, T[] a, string p, Action<T, string> entry, Func<T, string> id)
        {
            if (a == null) { Bad(c, p, "INVALID_TYPE"); return; }
            HashSet<string> ids = null;
            for (int i = 0; i < a.Length; i++)
            {
                var path = p + "[" + i + "]"; var item = a[i]; entry(item, path);
                var key = item == null ? null : id(item);
                if (key != null && !(ids ?? (ids = new HashSet<string>(StringComparer.Ordinal))).Add(key)) Bad(c, path, "DUPLICATE_ID");
            }
        }
        private static bool Present(List<GovernorRefusalV03> c, object o, string p) { if (o != null) return true; Bad(c, p, "INVALID_TYPE"); return false; }
        /// <summary>
        /// Mirrors stateRule for an in-memory state: unknown-field checks do not apply, and bool
        /// fields cannot hold bad values, so those are only checked for presence where they are
        /// objects. StateLocal then runs only on a clean result.
        /// </summary>
        private static List<GovernorRefusalV03> StateRulesTyped(GovernorStateV03 s)
        {
            var c = new List<GovernorRefusalV03>(); if (!Present(c, s, "state")) return c;
            Enum(c, s.version, new[] { "ship-state/2.1" }, "state.version", "UNKNOWN_VERSION");
            Enum(c, s.governorVersion, new[] { "ship-thermal-governor/0.3" }, "state.governorVersion", "UNKNOWN_VERSION");
            Id(c, s.profileId, "state.profileId"); Text(c, s.profileRevision, "state.profileRevision");
            Number(c, s.tickIndex, "state.tickIndex", 0, MaxSafe, true); Enum(c, s.effectiveMode, Modes, "state.effectiveMode"); Enum(c, s.requestedMode, Modes, "state.requestedMode");
            NullableNumber(c, s.quietEntryTemperatureK, "state.quietEntryTemperatureK", double.Epsilon); NullableNumber(c, s.quietHoldTemperatureK, "state.quietHoldTemperatureK", double.Epsilon);
            Present(c, s.modeLatches, "state.modeLatches");
            List(c, s.stageLatches, "state.stageLatches", (x, p) => { if (Present(c, x, p)) Enum(c, x.id, Stages, p + ".id"); }, x => x.id);
            List(c, s.bankLatches, "state.bankLatches", (x, p) => { if (!Present(c, x, p)) return; Id(c, x.id, p + ".id"); Enum(c, x.direction, Directions, p + ".direction"); }, x => x.id);
            List(c, s.selectedStageIds, "state.selectedStageIds", (x, p) => Enum(c, x, Stages, p), x => x);
            Enum(c, s.previousTransitionDirection, Transitions, "state.previousTransitionDirection");
            List(c, s.surfaceDeploymentById, "state.surfaceDeploymentById", (x, p) => { if (Present(c, x, p)) Id(c, x.id, p + ".id"); }, x => x.id);
            Number(c, s.shipEnergyJ, "state.shipEnergyJ"); Number(c, s.shipEnergyRemainderJ, "state.shipEnergyRemainderJ", double.MinValue);
            List(c, s.bufferEnergyJByBank, "state.bufferEnergyJByBank", (x, p) => { if (!Present(c, x, p)) return; Id(c, x.id, p + ".id"); Number(c, x.energyJ, p + ".energyJ"); }, x => x.id);
            List(c, s.waterEnthalpyJByTank, "state.waterEnthalpyJByTank", (x, p) => { if (!Present(c, x, p)) return; Id(c, x.id, p + ".id"); Number(c, x.enthalpyJ, p + ".enthalpyJ", double.MinValue); Enum(c, x.phase, Phases, p + ".phase"); }, x => x.id);
            Number(c, s.electricalChargeJ, "state.electricalChargeJ");
            List(c, s.resourceMassKg, "state.resourceMassKg", (x, p) => Resource(c, x, p, "massKg"), x => x.id);
            List(c, s.moduleStateById, "state.moduleStateById", (x, p) => { if (!Present(c, x, p)) return; Id(c, x.id, p + ".id"); Number(c, x.durabilityR, p + ".durabilityR", double.MinValue, 1); Number(c, x.emergencyExposureSeconds, p + ".emergencyExposureSeconds"); Number(c, x.cooldownUntilTick, p + ".cooldownUntilTick", 0, MaxSafe, true); List(c, x.stopReasons, p + ".stopReasons", (r, pr) => Enum(c, r, Reasons, pr), r => r); }, x => x.id);
            if (Present(c, s.failureChecks, "state.failureChecks")) { Number(c, s.failureChecks.emergencyExposureSeconds, "state.failureChecks.emergencyExposureSeconds"); Number(c, s.failureChecks.nextCheckIndex, "state.failureChecks.nextCheckIndex", 1, MaxSafe, true); Number(c, s.failureChecks.actualCheckCount, "state.failureChecks.actualCheckCount", 0, MaxSafe, true); Enum(c, s.failureChecks.boundaryPolicy, BoundaryPolicies, "state.failureChecks.boundaryPolicy"); }
            if (Present(c, s.rng, "state.rng")) { Enum(c, s.rng.algorithm, new[] { "xorshift32/1" }, "state.rng.algorithm", "UNKNOWN_VERSION"); Number(c, s.rng.seed, "state.rng.seed", 1, uint.MaxValue, true); Number(c, s.rng.state, "state.rng.state", 1, uint.MaxValue, true); }
            if (Present(c, s.cumulativeServiceInputs, "state.cumulativeServiceInputs"))
            {
                var x = s.cumulativeServiceInputs; Number(c, x.electricalJ, "state.cumulativeServiceInputs.electricalJ");
                List(c, x.fuelKgByResource, "state.cumulativeServiceInputs.fuelKgByResource", (q, p) => Resource(c, q, p, "massKg"), q => q.id);
                List(c, x.repairByModule, "state.cumulativeServiceInputs.repairByModule", (r, p) => { if (!Present(c, r, p)) return; Id(c, r.id, p + ".id"); Number(c, r.durabilityDeltaR, p + ".durabilityDeltaR"); }, r => r.id);
            }
            Number(c, s.serviceReceiptSequence, "state.serviceReceiptSequence", 0, MaxSafe, true);
            List(c, s.lastLimitingReasons, "state.lastLimitingReasons", (x, p) => { if (!Present(c, x, p)) return; Id(c, x.id, p + ".id"); Enum(c, x.reason, Reasons, p + ".reason"); }, x => x.id);
            // StateLocal dereferences the nested lists, so it runs only after every presence check
            // has passed.
            if (c.Count == 0) StateLocal(c, s); return c;
        }
        /// <summary>
        /// Shared by resourceMassKg and fuelKgByResource; field only names the path segment, while
        /// the value read is massKg.
        /// </summary>
        private static void Resource(List<GovernorRefusalV03> c, ResourceAmountV03 x, string p, string field)
        {
            if (!Present(c, x, p)) return;
            Id(c, x.id, p + ".id"); Number(c, x.massKg, p + "." + field);
        }
        /// <summary>
        /// On success it returns a copy made by GovernorTypedCopyV03.State instead of the caller's
        /// instance.
        /// </summary>
        internal static GovernorValidationResult<GovernorStateV03> ValidateStateTyped(GovernorStateV03 state, GovernorProfileV03 validatedProfile)
        {
            var c = StateRulesTyped(state); if (c.Count == 0) StateAgainstProfile(c, state, validatedProfile);
            return new GovernorValidationResult<GovernorStateV03> { ok = c.Count == 0, value = c.Count == 0 ? GovernorTypedCopyV03.State(state) : null, errors = c.ToArray() };
        }
        /// <summary>
        /// Typed mirror of tickShapeRule: temperature must be positive, heating and cooling
        /// non-negative.
        /// </summary>
        private static void TickShapeTyped(List<GovernorRefusalV03> c, string requestedMode, ModuleRequestV03[] requests, GovernorEnvironmentV03 environment)
        {
            Enum(c, requestedMode, Modes, "tick.requestedMode");
            List(c, requests, "tick.requests", (x, p) => { if (!Present(c, x, p)) return; Id(c, x.id, p + ".id"); Number(c, x.requestedW, p + ".requestedW"); }, x => x.id);
            if (Present(c, environment, "tick.environment")) { Number(c, environment.temperatureK, "tick.environment.temperatureK", double.Epsilon); Number(c, environment.externalHeatingW, "tick.environment.externalHeatingW"); Number(c, environment.externalCoolingW, "tick.environment.externalCoolingW"); }
        }
        /// <summary>
        /// Requests and environment are rebuilt field by field, so later changes to the caller's
        /// objects do not reach the validated input. The profile is attached as given, and the
        /// state goes through Copy.
        /// </summary>
        internal static GovernorValidationResult<GovernorTickInputV03> ValidateTickInputTrustedTyped(GovernorProfileV03 validatedProfile, GovernorStateV03 verifiedState, string requestedMode, ModuleRequestV03[] requests, GovernorEnvironmentV03 environment)
        {
            var c = new List<GovernorRefusalV03>(); TickShapeTyped(c, requestedMode, requests, environment); GovernorTickInputV03 input = null;
            // Building the input reads requests.Length and environment fields, so it waits until
            // the shape check has refused any null arrays or objects.
            if (c.Count == 0)
            {
                var copiedRequests = new ModuleRequestV03[requests.Length]; for (int i = 0; i < requests.Length; i++) copiedRequests[i] = new ModuleRequestV03 { id = requests[i].id, requestedW = requests[i].requestedW };
                input = new GovernorTickInputV03 { profile = validatedProfile, state = Copy(verifiedState), requestedMode = requestedMode, requests = copiedRequests, environment = new GovernorEnvironmentV03 { temperatureK = environment.temperatureK, externalHeatingW = environment.externalHeatingW, externalCoolingW = environment.externalCoolingW } };
                TickAgainstProfile(c, input, validatedProfile);
            }
            return new GovernorValidationResult<GovernorTickInputV03> { ok = c.Count == 0, value = c.Count == 0 ? input : null, errors = c.ToArray() };
        }
    }
}
