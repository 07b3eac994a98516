/*
 * Turns a loosely typed tree of string-keyed dictionaries, object[] lists, doubles, bools and
 * strings into a ship profile package, and throws an F2FlightRefusalException with a code on the
 * first violation. Parse checks the top-level keys, the version and whether the status allows the
 * requested use, then reads the governor profile through GovernorSchemaV03. It then binds the four
 * propulsion channels, service loads, generator dispatch, hangar contact, response delay, mass
 * ledger and initial state. In runtime mode it also checks ranges and cross-totals, builds an
 * F2FlightProfile and trial-builds a governor state. ReadDefinition skips those runtime checks and
 * instead validates bindings and reads the declared wear rates; CheckTtx later compares assembly
 * thrust and mass with the stored values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ALRALOR.Shared.PowerThermal.Governor;

namespace ALRALOR.Shared.PowerThermal.Flight
{
    using Math = System.Math;
    /// <summary>
    /// П5: пакет данных борт‑профиля, управляемый канал A,
    /// включая внешнюю профильную плату: датчик/привод — внешнее для governor.
    /// Пакет и профиль — независимые квалификационные проверки; multi-source
    /// пакетом принципиально недостижим.
    /// </summary>
    public sealed class F2ShipProfilePackage
    {
        /// <summary>
        /// The supported version must carry acceptedDecision and may use status "accepted-data".
        /// The historical version must not carry acceptedDecision, and that status is not accepted
        /// for it.
        /// </summary>
        public const string SupportedPackageVersion = "u2-f2-ship-profiles/0.5";
        public const string HistoricalPackageVersion = "u2-f2-ship-profiles/0.2";

        /// <summary>
        /// Any root key outside this set is refused before anything else is read. Being listed does
        /// not make a key required: required keys are enforced later through Field.
        /// </summary>
        static readonly HashSet<string> TopLevel = new HashSet<string>(new[] {
            "packageVersion","date","status","runtimeAuthorization","qualificationStatus","ship","sources",
            "provenanceRule","massLedger","flightBinding","powerBinding","adapterInputs","governorProfile",
            "initialState","corrections","validation","provenanceCounts","durability","acceptedDecision"}, StringComparer.Ordinal);
        /// <summary>
        /// Each pair links a key under flightBinding.channels to a governor module id. Every one of
        /// the four channels must be present in the package, and the loop in Parse visits them in
        /// this order.
        /// </summary>
        static readonly (string ChannelMode, string ModuleId)[] ChannelModules =
        {
            ("march", "engine-march"), ("retro", "engine-retro"),
            ("strafe", "engine-strafe"), ("turn", "engine-turn"),
        };

        public F2ProfileUse Use { get; private set; }
        public string PackageVersion { get; private set; }
        public string Status { get; private set; }
        public bool RuntimeAuthorization { get; private set; }
        public string QualificationStatus { get; private set; }
        public string HullId { get; private set; }
        public F2FlightProfile Flight { get; private set; }
        /// <summary>
        /// Narrowed from the double ledger total, and CheckTtx compares it to the assembly value
        /// with exact float equality.
        /// </summary>
        public float FlightDryMassKg { get; private set; }
        /// <summary>
        /// The three forces come from each channel's ratedForceN, narrowed to float; the turn
        /// channel's force is kept only in ChannelFuel.
        /// </summary>
        public float MarchForceN { get; private set; }
        public float RetroForceN { get; private set; }
        public float StrafeForceN { get; private set; }
        public F2HangarContact HangarContact { get; private set; }
        /// <summary>
        /// The initial values are read as given from initialState; only InitialShipEnergyJ is
        /// cross-checked, and only in runtime mode, against heat capacity times temperature.
        /// </summary>
        public double InitialTemperatureK { get; private set; }
        public double InitialShipEnergyJ { get; private set; }
        public double InitialChargeJ { get; private set; }
        public double InitialFuelKg { get; private set; }
        public double InitialCargoMassKg { get; private set; }
        /// <summary>
        /// Maps each governor module id to its starting durabilityR from
        /// initialState.moduleDurabilityR; InitialState looks up every module id here.
        /// </summary>
        Dictionary<string, double> durability;
        /// <summary>
        /// Per channel key, holds alphaKgPerNs paired with the declared ratedForceN. It is filled
        /// in both runtime and definition mode.
        /// </summary>
        readonly Dictionary<string, (double Alpha, double ForceN)> channelFuel = new Dictionary<string, (double, double)>(StringComparer.Ordinal);
        public IReadOnlyDictionary<string, (double Alpha, double ForceN)> ChannelFuel => channelFuel;
        /// <summary>
        /// Holds the shell instance id plus every ledger instance id, each with its dryMassKg. A
        /// repeated id, including one equal to the shell id, is refused while it is filled.
        /// </summary>
        readonly Dictionary<string, double> ledgerDryMassKg = new Dictionary<string, double>(StringComparer.Ordinal);
        /// <summary>Реестровые сухие массы по id (оболочка + экземпляры).</summary>
        public IReadOnlyDictionary<string, double> LedgerDryMassKg => ledgerDryMassKg;
        /// <summary>Строгое чтение определения пакета без runtime-проверок.</summary>
        internal static F2ShipProfilePackage ReadDefinition(object raw, F2ProfileUse use = F2ProfileUse.Qualification)
        { return Parse(raw, use, runtime: false); }
        /// <summary>
        /// ShellInstanceId comes from the mass ledger; ProfileId and Revision are copied from the
        /// governor profile.
        /// </summary>
        public string ShellInstanceId { get; private set; }
        public string ProfileId { get; private set; }
        public string Revision { get; private set; }
        /// <summary>
        /// Set only by the definition-mode parse; the runtime parse leaves it null.
        /// </summary>
        internal IReadOnlyDictionary<string, double> DeclaredDurabilityModules { get; private set; }

        /// <summary>
        /// Only builds the exception; each caller writes throw, so the refusal code and message
        /// travel together.
        /// </summary>
        static F2FlightRefusalException Refuse(string code, string message) =>
            new F2FlightRefusalException(code, message);
        /// <summary>
        /// Only a string-keyed dictionary passes. The path goes into the message, so a refusal
        /// names where in the package the wrong type was found.
        /// </summary>
        static IDictionary<string, object> Obj(object raw, string path)
        {
            if (raw is IDictionary<string, object> d) return d;
            throw Refuse("INVALID_PROFILE", path + " обязан быть объектом");
        }
        static object Field(IDictionary<string, object> o, string key, string path)
        {
            // A missing key and a key present with a null value are refused the same way.
            if (!o.TryGetValue(key, out var v) || v == null)
                throw Refuse("INVALID_PROFILE", path + "." + key + " отсутствует");
            return v;
        }
        static string Text(IDictionary<string, object> o, string key, string path)
        {
            // An empty or whitespace-only string is refused just like a non-string value.
            if (Field(o, key, path) is string s && !string.IsNullOrWhiteSpace(s)) return s;
            throw Refuse("INVALID_PROFILE", path + "." + key + " обязан быть строкой");
        }
        static double Number(IDictionary<string, object> o, string key, string path)
        {
            var v = Field(o, key, path);
            // A number may also be wrapped as an object with a "value" field. For example, {"x":
            // {"value": 2.5}} yields 2.5, and a missing "value" is refused under the path ending
            // in .x.
            if (v is IDictionary<string, object> wrapped)
                v = Field(wrapped, "value", path + "." + key);
            // Only a boxed double passes, so a boxed int or long is refused even when it is
            // finite; NaN and both infinities are refused too.
            if (v is double d && !double.IsNaN(d) && !double.IsInfinity(d)) return d;
            throw Refuse("INVALID_PROFILE", path + "." + key + " обязан быть конечным числом");
        }
        static IDictionary<string, object> OptionalObject(IDictionary<string, object> o, string key, string path) =>
            !o.TryGetValue(key, out var value) ? null : Obj(value, path + "." + key);
        static void ReadOptionalNumbers(IDictionary<string, object> o, string path, params string[] keys)
        {
            // Checks only: each listed key that is present must be a finite number, plain or
            // wrapped, and the value is discarded. Absent keys are fine.
            foreach (var key in keys) if (o.ContainsKey(key)) Number(o, key, path);
        }
        static void ReadOptionalText(IDictionary<string, object> o, string path, params string[] keys)
        {
            // A present key holding null fails the string type test and is refused. An empty
            // string passes here, unlike in Text.
            foreach (var key in keys) if (o.TryGetValue(key, out var value) && !(value is string))
                throw Refuse("INVALID_PROFILE", path + "." + key + " обязан быть строкой");
        }
        /// <summary>
        /// Validates the optional sections for type only and stores nothing from them; it runs
        /// after the authorization check and before the governor profile is read.
        /// </summary>
        static void ReadOptionalMetadata(IDictionary<string, object> root)
        {
            ReadOptionalText(root, "package", "date", "provenanceRule");
            // Every key under sources is checked, so every value there must be a string.
            if (OptionalObject(root, "sources", "package") is { } sources) ReadOptionalText(sources, "sources", System.Linq.Enumerable.ToArray(sources.Keys));
            if (OptionalObject(root, "powerBinding", "package") is { } power)
            {
                if (OptionalObject(power, "generator", "powerBinding") is { } generator)
                    ReadOptionalNumbers(generator, "powerBinding.generator", "ratedOutputBeforePathW", "generatorEfficiency", "pathEfficiency", "exportFraction");
                ReadOptionalNumbers(power, "powerBinding", "batteryStoredJ");
                ReadOptionalText(power, "powerBinding", "tankPassport");
            }
            if (OptionalObject(root, "corrections", "package") is { } corrections)
                ReadCorrections(corrections);
            if (OptionalObject(root, "validation", "package") is { } validation)
                ReadOptionalNumbers(validation, "validation", "maxTickDeltaK", "admissibleLimitK", "minThresholdGapK");
            if (OptionalObject(root, "provenanceCounts", "package") is { } counts)
            {
                ReadOptionalNumbers(counts, "provenanceCounts", "source", "derivation", "candidate");
                ReadOptionalText(counts, "provenanceCounts", "governorClass", "scope");
            }
        }
        /// <summary>
        /// Each listed correction field is optional, but any field that is present must have the
        /// stated type.
        /// </summary>
        static void ReadCorrections(IDictionary<string, object> corrections)
        {
            if (OptionalObject(corrections, "F02", "corrections") is { } f02)
                ReadOptionalNumbers(f02, "corrections.F02", "correctedAreaM2", "correctedK", "labEmissivity", "labK", "labStoredAreaM2", "oldPhysicsV2K");
            if (OptionalObject(corrections, "F03", "corrections") is { } f03)
            {
                ReadOptionalNumbers(f03, "corrections.F03", "builtinAreaM2", "builtinEmissivity", "builtinK", "hullK", "labHullK", "shipKIfBuiltinIncluded", "shipKLab032", "shipKOld025", "shipKProfile");
                // If present, included must be a real bool; a string such as "true" is refused.
                if (f03.TryGetValue("included", out var included) && !(included is bool))
                    throw Refuse("INVALID_PROFILE", "corrections.F03.included обязан быть bool");
            }
            if (corrections.TryGetValue("F04", out var modules))
            {
                // F04 must be an object array, and each row must be an object whose listed fields,
                // when present, are strings or finite numbers.
                if (!(modules is object[] rows)) throw Refuse("INVALID_PROFILE", "corrections.F04 обязан быть списком");
                for (var i = 0; i < rows.Length; i++)
                {
                    var path = $"corrections.F04[{i}]"; var row = Obj(rows[i], path);
                    ReadOptionalText(row, path, "instanceId", "passport", "note");
                    ReadOptionalNumbers(row, path, "massKg", "cLabSteelMixJPerK", "cBomJPerK", "deltaJPerK");
                }
            }
            if (OptionalObject(corrections, "F05", "corrections") is { } f05)
                ReadOptionalNumbers(f05, "corrections.F05", "dieselPeakRealisticKgPerS", "dieselPortSumKgPerS", "storageMaxChargeW", "storageMaxDischargeW");
            if (OptionalObject(corrections, "F08", "corrections") is { } f08)
                ReadOptionalNumbers(f08, "corrections.F08", "chemicalW", "exhaustW", "fuelAtBusLimitKgPerS", "hostW", "oldBusW", "ratedBeforePathW", "uncorrectedV3BusW", "uncorrectedV3FuelKgPerS");
            ReadOptionalText(corrections, "corrections", "M6");
        }

        /// <summary>
        /// The public entry always parses in runtime mode, with every range and consistency check
        /// applied.
        /// </summary>
        public static F2ShipProfilePackage Parse(object raw, F2ProfileUse use) =>
            Parse(raw, use, runtime: true);

        static F2ShipProfilePackage Parse(object raw, F2ProfileUse use, bool runtime)
        {
            // Only these three use values are accepted, so any other value cast to F2ProfileUse is
            // refused up front.
            if (use != F2ProfileUse.Qualification && use != F2ProfileUse.Runtime && use != F2ProfileUse.Persistence)
                throw Refuse("PROFILE_NOT_AUTHORIZED", "разрешение на использование обязательно");
            var root = Obj(raw, "package");
            foreach (var key in root.Keys) if (!TopLevel.Contains(key))
                throw Refuse("INVALID_PROFILE", "неизвестное поле пакета: " + key);
            // These four fields are required for every use. runtimeAuthorization must be a real
            // bool, not a string or number.
            var package = new F2ShipProfilePackage
            {
                Use = use,
                PackageVersion = Text(root, "packageVersion", "package"),
                Status = Text(root, "status", "package"),
                QualificationStatus = Text(root, "qualificationStatus", "package"),
                RuntimeAuthorization = Field(root, "runtimeAuthorization", "package") is bool ra
                    ? ra : throw Refuse("INVALID_PROFILE", "runtimeAuthorization обязан быть bool"),
            };
            if (package.PackageVersion != SupportedPackageVersion
                && package.PackageVersion != HistoricalPackageVersion)
                throw Refuse("INVALID_PROFILE", "неподдерживаемая версия пакета " + package.PackageVersion);
            if (package.PackageVersion == SupportedPackageVersion)
                Text(root, "acceptedDecision", "package");
            else if (root.ContainsKey("acceptedDecision"))
                throw Refuse("INVALID_PROFILE", "acceptedDecision не входит в исторический пакет0.2");
            // Runtime use requires status "approved", runtimeAuthorization true and qualification
            // "PASS". Other uses accept "candidate" or "approved", plus "accepted-data" only at
            // the supported version. For example, a historical package with status "accepted-data"
            // is refused for Qualification, and an approved one with authorization false is
            // refused for Runtime.
            var consumableAccepted =
                use == F2ProfileUse.Runtime
                    ? package.Status == "approved" && package.RuntimeAuthorization
                        && package.QualificationStatus == "PASS"
                    : package.Status == "candidate" || package.Status == "approved"
                        || (package.PackageVersion == SupportedPackageVersion && package.Status == "accepted-data");
            if (!consumableAccepted)
                throw Refuse("PROFILE_NOT_AUTHORIZED",
                    "профиль status=" + package.Status + ", runtimeAuthorization=" + package.RuntimeAuthorization +
                    ", qualification=" + package.QualificationStatus + " не допущен для " + use);
            ReadOptionalMetadata(root);

            // Runtime mode uses the full ReadProfile; definition mode uses ReadProfileStructure.
            // Both return a result with ok, errors and value.
            var governorRead = runtime
                ? GovernorSchemaV03.ReadProfile(Field(root, "governorProfile", "package"))
                : GovernorSchemaV03.ReadProfileStructure(Field(root, "governorProfile", "package"));
            if (!governorRead.ok)
                throw Refuse("INVALID_PROFILE",
                    string.Join(";", governorRead.errors.Select(x => x.path + ":" + x.code)));
            var profile = governorRead.value;
            package.ProfileId = profile.id;
            package.Revision = profile.revision;
            // A fuel source is one with both resourceId and fuelJPerKg set. Zero such sources is
            // allowed, but then no generator dispatch is built.
            var sources = profile.electrical.sources.Where(s => s.resourceId != null && s.fuelJPerKg != null).ToArray();
            if (sources.Length > 1)
                throw Refuse("UNSUPPORTED_MULTI_SOURCE", "допускается ровно один топливный источник");
            // Exactly one resource is required; InitialState depends on this by reading
            // resources[0].
            if (profile.resources.Length != 1)
                throw Refuse("UNSUPPORTED_MULTI_RESOURCE", "пакет 0.1 описывает ровно один массовый ресурс");
            var ship = Obj(Field(root, "ship", "package"), "ship");
            package.HullId = Text(ship, "u2HullId", "ship");
            var bindingObj = Obj(Obj(Field(root, "flightBinding", "package"), "flightBinding"), "flightBinding");
            var channels = Obj(Field(bindingObj, "channels", "flightBinding"), "flightBinding.channels");
            var vital = new HashSet<string>(profile.modes.vitalModuleIds, StringComparer.Ordinal);
            var moduleChannels = new Dictionary<string, F2PropulsionChannel>(StringComparer.Ordinal);
            var declaredForce = new Dictionary<string, double>(StringComparer.Ordinal);
            // For each channel, the channel object must exist. In runtime mode, if the governor
            // has a module with the mapped id, ratedUsefulW must equal both its requestCapW and
            // its capW exactly; if no such module exists, that check is skipped.
            foreach (var (channel, moduleId) in ChannelModules)
            {
                var chan = Obj(Field(channels, channel, "flightBinding.channels"), "flightBinding.channels." + channel);
                var module = profile.modules.FirstOrDefault(x => x.id == moduleId);
                var rated = Number(chan, "ratedUsefulW", "flightBinding.channels." + channel);
                if (runtime && module != null && (rated != module.requestCapW.value || rated != module.capW.value))
                    throw Refuse("INVALID_PROFILE", "ratedUsefulW канала " + channel + " не равен requestCapW/capW модуля");
                // A propulsion module listed as vital is refused, so thrust never runs under vital
                // protection.
                if (vital.Contains(moduleId))
                    throw Refuse("UNSUPPORTED_VITAL_PROPULSION", "канал движителя " + moduleId + " в vitalModuleIds дал бы защищённую тягу");
                moduleChannels[channel] = new F2PropulsionChannel(moduleId, rated);
                declaredForce[channel] = Number(chan, "ratedForceN", "flightBinding.channels." + channel);
                package.channelFuel[channel] = (Number(chan, "alphaKgPerNs", "flightBinding.channels." + channel), declaredForce[channel]);
            }
            // Collects a standby request for each load whose module has no activePanelV1. Such a
            // load must sit on a vital module, or it is refused.
            var nonVital = new List<ModuleRequestV03>();
            // Sorting by id with ordinal comparison fixes the order of the requests, whatever
            // order the profile lists the loads in.
            foreach (var load in profile.electrical.loads.OrderBy(x => x.id, StringComparer.Ordinal))
            {
                var module = profile.modules.Any(m => m.id == load.moduleId && m.activePanelV1 != null);
                if (module) continue;
                if (!vital.Contains(load.moduleId))
                    throw Refuse("UNSUPPORTED_NONVITAL_SERVICE_LOAD",
                        "нагрузка " + load.id + " не vital: Background-политика в схеме не выражена");
                nonVital.Add(new ModuleRequestV03 { id = load.moduleId, requestedW = load.standbyW.value });
            }
            var adapterInputs = Obj(Field(root, "adapterInputs", "package"), "adapterInputs");
            F2GeneratorDispatch dispatch = null;
            // generatorDispatch is required and read only when there is exactly one fuel source.
            // Its three SOC values are passed unchecked to F2GeneratorDispatch along with that
            // source's module id.
            if (sources.Length == 1)
            {
                var plain = Obj(Field(adapterInputs, "generatorDispatch", "adapterInputs"), "adapterInputs.generatorDispatch");
                dispatch = new F2GeneratorDispatch(
                    sources[0].moduleId,
                    Number(plain, "sourceOnSoc", "generatorDispatch"),
                    Number(plain, "sourceOffSoc", "generatorDispatch"),
                    Number(plain, "backgroundSocFloor", "generatorDispatch"));
            }
            var contactObj = Obj(Field(adapterInputs, "hangarContact", "adapterInputs"), "adapterInputs.hangarContact");
            package.HangarContact = new F2HangarContact(
                Number(contactObj, "temperatureK", "hangarContact"),
                Number(contactObj, "conductanceWPerK", "hangarContact"));
            // In runtime mode the hangar temperature must be above 0 K and the conductance at
            // least 0; definition mode stores them unchecked.
            if (runtime && (!(package.HangarContact.TemperatureK > 0) || package.HangarContact.ConductanceWPerK < 0))
                throw Refuse("INVALID_PROFILE", "hangarContact вне допустимых значений");
            // The delay stays 0 when responseDelay is absent or null, and also in definition mode,
            // where the value is only type-checked.
            var responseDelayTicks = 0;
            if (adapterInputs.TryGetValue("responseDelay", out var delayRaw) && delayRaw != null)
            {
                // The value is multiplied by 30 to get ticks, and the limits are 0 to 45 ticks,
                // that is 0 to 1.5 s. For example, 0.5 gives 15 ticks, 0.51 gives 15.3 and is
                // refused as not whole, and 1.6 gives 48 and is refused.
                var delaySeconds = Number(adapterInputs, "responseDelay", "adapterInputs") * 30.0;
                if (runtime && (double.IsNaN(delaySeconds) || double.IsInfinity(delaySeconds)
                                || delaySeconds < 0 || delaySeconds > 45.0
                                || Math.Abs(delaySeconds - Math.Round(delaySeconds)) > 1e-9))
                    throw Refuse("INVALID_PROFILE",
                        "adapterInputs.responseDelay: τ обязана быть целым числом тактов в 0…"
                        + "45"
                        + " (0…1,5 с)");
                if (runtime)
                    responseDelayTicks = (int)Math.Round(delaySeconds);
            }
            var ledger = Obj(Field(root, "massLedger", "package"), "massLedger");
            var totals = Obj(Field(ledger, "totals", "massLedger"), "massLedger.totals");
            // Historical packages use totals.flightDryMassKg as given. At the supported version it
            // is only compared against, then replaced by the ledger sum.
            var ttDryMass = Number(totals, "flightDryMassKg", "massLedger.totals");
            if (package.PackageVersion == SupportedPackageVersion)
            {
                // F2(g): итоги согласованы — оболочка + экземпляры = totals.
                var shell = Obj(Field(ledger, "shell", "massLedger"), "massLedger.shell");
                var sumMass = Number(shell, "dryMassKg", "massLedger.shell");
                var sumC = Number(shell, "heatCapacityJPerK", "massLedger.shell");
                if (runtime && (sumMass < 0 || sumC < 0)) throw Refuse("INVALID_PROFILE", "отрицательная масса/C оболочки");
                var instances = Field(ledger, "instances", "massLedger") as object[]
                    ?? throw Refuse("INVALID_PROFILE", "massLedger.instances обязан быть списком");
                // Within this sum an instance id may appear once; a second appearance would count
                // its mass twice.
                var seen = new HashSet<string>(StringComparer.Ordinal);
                foreach (var item in instances)
                {
                    var instance = Obj(item, "massLedger.instances");
                    if (!seen.Add(Text(instance, "instanceId", "massLedger.instances")))
                        throw Refuse("INVALID_PROFILE", "один экземпляр посчитан в массе дважды");
                    var mass = Number(instance, "dryMassKg", "massLedger.instances");
                    var heat = Number(instance, "heatCapacityJPerK", "massLedger.instances");
                    if (runtime && (mass < 0 || heat < 0)) throw Refuse("INVALID_PROFILE", "отрицательная масса/C экземпляра");
                    sumMass += mass; sumC += heat;
                }
                // In runtime mode the mass sum must match the totals within a relative 1e-9, and
                // the heat-capacity sum must match the governor ship's heat capacity the same way.
                // For example, shell 1000 plus instances 200 and 50 gives 1250; a total of 1250.01
                // is refused because 0.01 > 1.25e-6.
                if (runtime && (!(sumMass > 0) || !(sumC > 0) || Math.Abs(sumMass - ttDryMass) > 1e-9 * sumMass
                    || Math.Abs(sumC - profile.ship.heatCapacityJPerK.value) > 1e-9 * sumC))
                    throw Refuse("INVALID_PROFILE", "агрегаты массы/C не равны оболочке и установленному составу");
                // The sum replaces the total even in definition mode, where the match was not
                // checked.
                ttDryMass = sumMass; // сухая масса полёта (кг)
            }
            package.FlightDryMassKg = (float)ttDryMass;
            package.MarchForceN = (float)declaredForce["march"];
            package.RetroForceN = (float)declaredForce["retro"];
            package.StrafeForceN = (float)declaredForce["strafe"];
            // An absent durability section leaves null, which is passed on to F2DurabilityProfile
            // in either mode.
            root.TryGetValue("durability", out var durabilitySection);
            if (runtime)
            {
                // Carries the thrust and mass values already narrowed to float, together with the
                // ship heat capacity, into the flight profile.
                var assemblyTtx = new F2AssemblyTtx(
                    package.HullId, profile.id, profile.revision,
                    package.FlightDryMassKg, profile.ship.heatCapacityJPerK.value,
                    package.MarchForceN, package.RetroForceN, package.StrafeForceN);
                package.Flight = F2FlightProfile.Create(
                    profile, "package:" + package.PackageVersion + "/" + package.HullId + "/" + profile.revision + " (status " + package.Status + ")",
                    moduleChannels["march"], moduleChannels["retro"], moduleChannels["strafe"], moduleChannels["turn"],
                    profile.resources.Select(r => r.id), nonVital,
                    F2DurabilityProfile.Parse(durabilitySection, profile),
                    dispatch, package.HangarContact, assemblyTtx,
                    responseDelayTicks);
            }
            else
            {
                // Definition mode builds no flight profile: it checks the same channel, resource,
                // load and dispatch bindings and keeps only the declared module wear rates.
                F2FlightProfile.ValidateBindings(profile, moduleChannels.Values.ToArray(),
                    profile.resources.Select(resource => resource.id).ToArray(), nonVital, dispatch);
                package.DeclaredDurabilityModules = F2DurabilityProfile.ReadModuleWearRates(durabilitySection, profile);
            }
            // This second ledger pass runs at both versions, so historical packages also need a
            // shell with instanceId and an instances list.
            var shellLedger = Obj(Field(ledger, "shell", "massLedger"), "massLedger.shell");
            package.ShellInstanceId = Text(shellLedger, "instanceId", "massLedger.shell");
            package.ledgerDryMassKg[package.ShellInstanceId] = Number(shellLedger, "dryMassKg", "massLedger.shell");
            var instancesLedger = Field(ledger, "instances", "massLedger") as object[]
                ?? throw Refuse("INVALID_PROFILE", "massLedger.instances обязан быть списком");
            for (var i = 0; i < instancesLedger.Length; i++)
            {
                var path = "massLedger.instances[" + i + "]";
                var instance = Obj(instancesLedger[i], path);
                var id = Text(instance, "instanceId", path);
                // The map already holds the shell id, so an instance reusing the shell's id is
                // refused here as well.
                if (package.ledgerDryMassKg.ContainsKey(id)) throw Refuse("INVALID_PROFILE", path + ": повтор instanceId " + id);
                var mass = Number(instance, "dryMassKg", path);
                // Only negative mass is refused here, and only in runtime mode; zero is allowed.
                if (runtime && mass < 0) throw Refuse("INVALID_PROFILE", path + ".dryMassKg обязан быть ≥ 0");
                package.ledgerDryMassKg[id] = mass;
            }
            var initial = Obj(Field(root, "initialState", "package"), "initialState");
            package.InitialTemperatureK = Number(initial, "temperatureK", "initialState");
            package.InitialShipEnergyJ = Number(initial, "shipEnergyJ", "initialState");
            package.InitialChargeJ = Number(initial, "electricalChargeJ", "initialState");
            package.InitialFuelKg = Number(initial, "fuelKg", "initialState");
            package.InitialCargoMassKg = Number(initial, "cargoMassKg", "initialState");
            // The ship energy is measured from 0 K, so it must equal C times T within a relative
            // 1e-9. For example, with C = 2e6 J/K and T = 300 K it must be 6e8 J within 0.6 J; if
            // C·T is 0, only an exact 0 passes.
            var atZero = profile.ship.heatCapacityJPerK.value * package.InitialTemperatureK;
            if (runtime && Math.Abs(package.InitialShipEnergyJ - atZero) > 1e-9 * Math.Abs(atZero))
                throw Refuse("INVALID_PROFILE",
                    "initialState.shipEnergyJ ≠ C·T (нулевая точка ядра 0 K)");
            // Every governor module needs an entry, because Number refuses a missing key; the loop
            // below refuses keys that name no module.
            var durabilityRaw = Obj(Field(initial, "moduleDurabilityR", "initialState"), "initialState.moduleDurabilityR");
            package.durability = profile.modules.ToDictionary(
                m => m.id, m => Number(durabilityRaw, m.id, "initialState.moduleDurabilityR"), StringComparer.Ordinal);
            foreach (var id in durabilityRaw.Keys)
                if (!package.durability.ContainsKey(id))
                    throw Refuse("INVALID_PROFILE", "initialState.moduleDurabilityR: неизвестный модуль " + id);
            // Runtime mode builds a governor state with seed 1 only to check it; the result is
            // discarded and callers build their own with InitialState.
            if (runtime) package.InitialState(rngSeed: 1);
            return package;
        }

        /// <summary>Начальное состояние governor: без тумблеров и протеза расхода.</summary>
        public GovernorStateV03 InitialState(uint rngSeed)
        {
            // A xorshift32 generator seeded with 0 stays at 0 forever, so a zero seed is refused.
            if (rngSeed == 0)
                throw Refuse("INVALID_STATE", "seed RNG xorshift32 обязан быть ненулевым");
            // Reads the governor profile from Flight, which only the runtime parse sets.
            var profile = Flight.GovernorUnsafe;
            // Module ids are sorted with ordinal comparison, so the module states and repair rows
            // come out in a stable order.
            var moduleIds = profile.modules.Select(x => x.id).OrderBy(x => x, StringComparer.Ordinal).ToArray();
            var resource = profile.resources[0].id;
            // The state starts in Normal mode at tick 0, with no latches, stages or stop reasons,
            // empty bank buffers, zero cumulative service inputs and the RNG state equal to the
            // seed. A surface starts deployed unless its module has an activePanelV1.
            var state = new GovernorStateV03
            {
                version = "ship-state/2.1",
                governorVersion = "ship-thermal-governor/0.3",
                profileId = profile.id,
                profileRevision = profile.revision,
                tickIndex = 0,
                effectiveMode = "Normal",
                requestedMode = "Normal",
                quietEntryTemperatureK = null,
                quietHoldTemperatureK = null,
                modeLatches = new GovernorStateModeLatchesV03(),
                stageLatches = Array.Empty<GovernorStateStageLatchesV03>(),
                bankLatches = profile.banks.OrderBy(x => x.id, StringComparer.Ordinal)
                    .Select(x => new GovernorStateBankLatchesV03 { id = x.id, direction = "none" }).ToArray(),
                selectedStageIds = Array.Empty<string>(),
                previousTransitionDirection = "none",
                surfaceDeploymentById = profile.surfaces.OrderBy(x => x.id, StringComparer.Ordinal)
                    .Select(x => new GovernorStateSurfaceDeploymentByIdV03
                        { id = x.id, deployed = !profile.modules.Any(m => m.id == x.moduleId && m.activePanelV1 != null) }).ToArray(),
                shipEnergyJ = InitialShipEnergyJ,
                shipEnergyRemainderJ = 0,
                bufferEnergyJByBank = profile.banks.OrderBy(x => x.id, StringComparer.Ordinal)
                    .Select(x => new EnergyAmountV03 { id = x.id, energyJ = 0 }).ToArray(),
                waterEnthalpyJByTank = Array.Empty<GovernorStateWaterEnthalpyJByTankV03>(),
                electricalChargeJ = InitialChargeJ,
                resourceMassKg = new[] { new ResourceAmountV03 { id = resource, massKg = InitialFuelKg } },
                moduleStateById = moduleIds.Select(id => new GovernorModuleStateV03
                {
                    id = id,
                    durabilityR = durability[id],
                    restartAuthorized = true,
                    stopReasons = Array.Empty<string>(),
                }).ToArray(),
                failureChecks = new GovernorStateFailureChecksV03
                {
                    emergencyExposureSeconds = 0,
                    nextCheckIndex = 1,
                    actualCheckCount = 0,
                    boundaryPolicy = "accumulated-exposure",
                },
                rng = new GovernorStateRngV03
                {
                    algorithm = "xorshift32/1",
                    seed = rngSeed,
                    state = rngSeed,
                },
                cumulativeServiceInputs = new GovernorStateCumulativeServiceInputsV03
                {
                    electricalJ = 0,
                    fuelKgByResource = new[] { new ResourceAmountV03 { id = resource, massKg = 0 } },
                    repairByModule = moduleIds.Select(id => new GovernorStateCumulativeServiceInputsRepairByModuleV03
                    { id = id, durabilityDeltaR = 0 }).ToArray(),
                },
                serviceReceiptSequence = 0,
                lastLimitingReasons = Array.Empty<GovernorStateLastLimitingReasonsV03>(),
            };
            // The built state is encoded and read back against the profile, so the schema rules
            // apply to it, and the read-back value is returned rather than the object built above.
            var read = GovernorSchemaV03.ReadState(GovernorSchemaV03.Encode(state), profile);
            if (!read.ok)
                throw Refuse("INVALID_PROFILE", "initialState: " +
                    string.Join(";", read.errors.Select(x => x.path + ":" + x.code)));
            return read.value;
        }

        /// <summary>
        /// Сверка ТТХ сборки (тяга по каналам и сухая масса) с пакетом.
        /// Несовпадение сборки/профиля — refusal.
        /// </summary>
        public void CheckTtx(float forwardN, float reverseN, float lateralN, float dryMassKg)
        {
            // Every mismatch is collected before refusing, so one refusal lists all four
            // differences.
            var errors = new List<string>();
            // Exact float equality is used with no tolerance. The "R" invariant format prints
            // values that parse back to the same float; for example, march 1200 against 1200.5
            // adds "march 1200≠1200.5".
            if (MarchForceN != forwardN)
                errors.Add("march " + MarchForceN.ToString("R", CultureInfo.InvariantCulture) + "≠" + forwardN.ToString("R", CultureInfo.InvariantCulture));
            if (RetroForceN != reverseN)
                errors.Add("retro " + RetroForceN.ToString("R", CultureInfo.InvariantCulture) + "≠" + reverseN.ToString("R", CultureInfo.InvariantCulture));
            if (StrafeForceN != lateralN)
                errors.Add("strafe " + StrafeForceN.ToString("R", CultureInfo.InvariantCulture) + "≠" + lateralN.ToString("R", CultureInfo.InvariantCulture));
            if (FlightDryMassKg != dryMassKg)
                errors.Add("flightDryMassKg " + FlightDryMassKg.ToString("R", CultureInfo.InvariantCulture) + "≠" + dryMassKg.ToString("R", CultureInfo.InvariantCulture));
            if (errors.Count != 0)
                throw Refuse("PROFILE_TTX_MISMATCH", HullId + ": " + string.Join("; ", errors));
        }
    }
}
