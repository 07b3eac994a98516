using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ALRALOR.Shared.PowerThermal.Flight
{
    using Math = System.Math;
    /// <summary>
    /// Immutable durability section bound to one governor profile. The constructor is private, so
    /// instances come only from Create, Parse or Rebind, and all of them run the full validation in
    /// Create. Module rows are held once as an ordinal-sorted array and once as an id lookup built
    /// from that same array.
    /// </summary>
    public sealed class F2DurabilityProfile
    {
        /// <summary>
        /// ValidateModuleBindings compares the policy version to this constant with exact string
        /// equality, and any other value is refused.
        /// </summary>
        public const string PolicyVersionV1 = "u2-durability/adr0066-production/1";
        /// <summary>
        /// This tick rate sets the default for RestartCooldownTicks, and Create uses it as the
        /// floor for both tau values: one tick is 1/30 s.
        /// </summary>
        public const int TickHz = 30;

        /// <summary>
        /// These are closed key sets, and Closed refuses any key outside the matching set. Presence
        /// is checked separately through Required. Number objects may also carry candidateRange and
        /// derivation. Enum objects have no unit or candidateRange.
        /// </summary>
        private static readonly HashSet<string> SectionFields = new HashSet<string>(StringComparer.Ordinal)
        { "policyVersion", "tauFailS", "tauRestartS", "exposureBasis", "modules" };
        private static readonly HashSet<string> ModuleFields = new HashSet<string>(StringComparer.Ordinal)
        { "moduleId", "class", "emergencyDepthFraction", "wearPerEquivalentS", "overrunWearMultiplierAtCritical" };
        private static readonly HashSet<string> NumberFields = new HashSet<string>(StringComparer.Ordinal)
        { "value", "unit", "kind", "sourceRef", "candidateRange", "derivation" };
        private static readonly HashSet<string> EnumFields = new HashSet<string>(StringComparer.Ordinal)
        { "value", "kind", "sourceRef", "derivation" };

        /// <summary>
        /// The array is sorted by ordinal ModuleId in Create, so Modules lists rows in a stable
        /// order whatever order the input used.
        /// </summary>
        private readonly F2ModuleDurabilityProfile[] modules;
        private readonly Dictionary<string, F2ModuleDurabilityProfile> byId;

        public string PolicyVersion { get; }
        public double TauFailS { get; }
        public double TauRestartS { get; }
        public F2ExposureBasis ExposureBasis { get; }
        public IReadOnlyList<F2ModuleDurabilityProfile> Modules => modules;
        public long RestartCooldownTicks => CooldownTicks(TickHz);

        /// <summary>
        /// The cooldown is rounded up to whole ticks. Subtracting 1e-9 first keeps a product that
        /// floating-point rounding lifts a hair above an integer from gaining an extra tick.
        /// Example: 2.0 s at 30 Hz gives 60 - 1e-9, which rounds up to 60. 2.01 s gives about 60.3,
        /// which rounds up to 61.
        /// </summary>
        public long CooldownTicks(int tickHz)
        {
            return (long)Math.Ceiling(TauRestartS * tickHz - 1e-9);
        }

        private F2DurabilityProfile(string policyVersion, double tauFailS, double tauRestartS,
            F2ExposureBasis basis, F2ModuleDurabilityProfile[] modules)
        {
            PolicyVersion = policyVersion;
            TauFailS = tauFailS;
            TauRestartS = tauRestartS;
            ExposureBasis = basis;
            this.modules = modules;
            // ValidateModuleBindings has already refused duplicate ids, so ToDictionary cannot hit
            // a duplicate key here.
            byId = modules.ToDictionary(x => x.ModuleId, StringComparer.Ordinal);
        }

        /// <summary>
        /// Unlike Contains, this lookup never returns null. A null or unknown id ends in a refusal
        /// exception.
        /// </summary>
        public F2ModuleDurabilityProfile Module(string moduleId)
        {
            if (moduleId != null && byId.TryGetValue(moduleId, out var p)) return p;
            throw Refuse("INVALID_DURABILITY_DATA", "модуль " + moduleId + " отсутствует в разделе durability");
        }

        public bool Contains(string moduleId) => moduleId != null && byId.ContainsKey(moduleId);

        /// <summary>
        /// Copies every module's settings into fresh data rows and runs them through Create against
        /// another governor. Nominal work and thermal bands are then taken from the new governor,
        /// and every check runs again. The call throws if the new governor's module set or vital
        /// list no longer matches these rows.
        /// </summary>
        internal F2DurabilityProfile Rebind(GovernorProfileV03 governor)
        {
            return Create(governor, PolicyVersion, TauFailS, TauRestartS, ExposureBasis,
                modules.Select(m => new F2ModuleDurabilityData
                {
                    ModuleId = m.ModuleId, Class = m.Class,
                    EmergencyDepthFraction = m.EmergencyDepthFraction,
                    WearPerEquivalentS = m.WearPerEquivalentS,
                    OverrunWearMultiplierAtCritical = m.OverrunWearMultiplierAtCritical
                }));
        }

        private static F2FlightRefusalException Refuse(string code, string message)
        {
            return new F2FlightRefusalException(code, message);
        }

        /// <summary>
        /// Rejects NaN and both infinities, so every range check below can assume an ordinary
        /// number.
        /// </summary>
        private static bool Finite(double x) => !double.IsNaN(x) && !double.IsInfinity(x);

        /// <summary>
        /// Checks run in this order: binding checks (policy, basis, module coverage, class) first,
        /// then the two tau values, then each module's numbers. A bad policy version is therefore
        /// reported before a bad tau.
        /// </summary>
        public static F2DurabilityProfile Create(GovernorProfileV03 governor, string policyVersion,
            double tauFailS, double tauRestartS, F2ExposureBasis basis,
            IEnumerable<F2ModuleDurabilityData> moduleData)
        {
            var bindings = ValidateModuleBindings(governor, policyVersion, basis, moduleData);
            // Setting the floor at one tick means neither tau can be shorter than a single 30 Hz
            // step.
            const double MinTau = 1.0 / TickHz;
            if (!Finite(tauFailS) || tauFailS < MinTau)
                throw Refuse("INVALID_DURABILITY_DATA", "tauFailS обязан быть конечным и ≥ 1/30 с");
            if (!Finite(tauRestartS) || tauRestartS < MinTau)
                throw Refuse("INVALID_DURABILITY_DATA", "tauRestartS обязан быть конечным и ≥ 1/30 с");
            var built = new List<F2ModuleDurabilityProfile>();
            foreach (var (p, nominal, bands) in bindings)
            {
                // The nominal value is the useful-work figure chosen per module kind in
                // ValidateModuleBindings, and it must be strictly positive. The following checks
                // allow wear of exactly 0 and a multiplier of exactly 1. No upper bound is checked
                // for emergencyDepthFraction.
                if (!Finite(nominal) || nominal <= 0)
                    throw Refuse("INVALID_DURABILITY_DATA", "номинал " + p.ModuleId + " обязан быть положительным");
                if (!Finite(p.EmergencyDepthFraction) || p.EmergencyDepthFraction <= 0)
                    throw Refuse("INVALID_DURABILITY_DATA", "emergencyDepthFraction " + p.ModuleId + " обязан быть > 0");
                if (!Finite(p.WearPerEquivalentS) || p.WearPerEquivalentS < 0)
                    throw Refuse("INVALID_DURABILITY_DATA", "wearPerEquivalentS " + p.ModuleId + " обязан быть конечным и ≥ 0");
                if (!Finite(p.OverrunWearMultiplierAtCritical) || p.OverrunWearMultiplierAtCritical < 1)
                    throw Refuse("INVALID_DURABILITY_DATA", "overrunWearMultiplierAtCritical " + p.ModuleId + " обязан быть ≥ 1");
                built.Add(new F2ModuleDurabilityProfile(p, nominal, bands));
            }
            return new F2DurabilityProfile(policyVersion, tauFailS, tauRestartS, basis,
                built.OrderBy(x => x.ModuleId, StringComparer.Ordinal).ToArray());
        }

        public static F2DurabilityProfile Parse(object raw, GovernorProfileV03 governor)
        {
            var (version, failS, restartS, basis, rows) = ReadDefinition(raw);
            return Create(governor, version, failS, restartS, basis, rows);
        }

        /// <summary>
        /// Runs only ReadDefinition and the binding checks. The tau checks and the per-module range
        /// checks from Create are skipped, so the wear rates are returned exactly as read, keyed by
        /// ordinal module id.
        /// </summary>
        internal static IReadOnlyDictionary<string, double> ReadModuleWearRates(
            object raw, GovernorProfileV03 governor)
        {
            var (version, _, _, basis, rows) = ReadDefinition(raw);
            return ValidateModuleBindings(governor, version, basis, rows)
                .ToDictionary(binding => binding.profile.ModuleId,
                    binding => binding.profile.WearPerEquivalentS, StringComparer.Ordinal);
        }

        /// <summary>
        /// Each returned tuple pairs a data row with its nominal work in watts and that module's
        /// temperature bands. The section must cover every governor module exactly once and name no
        /// module the governor lacks.
        /// </summary>
        private static List<(F2ModuleDurabilityData profile, double nominal, ThermalBandsV03 bands)>
            ValidateModuleBindings(GovernorProfileV03 governor, string policyVersion,
                F2ExposureBasis basis, IEnumerable<F2ModuleDurabilityData> moduleData)
        {
            if (governor == null) throw Refuse("INVALID_DURABILITY_DATA", "governor-профиль обязателен");
            if (policyVersion == null) throw Refuse("DURABILITY_DATA_MISSING", "policyVersion отсутствует");
            if (policyVersion != PolicyVersionV1)
                throw Refuse("INVALID_DURABILITY_DATA", "неподдерживаемая политика износа " + policyVersion);
            if (basis != F2ExposureBasis.EquivalentFullLoad && basis != F2ExposureBasis.ActiveWorkTime)
                throw Refuse("INVALID_DURABILITY_DATA", "exposureBasis вне перечисления");
            // The input is materialized once, so a lazy sequence is not enumerated twice and a
            // null sequence counts as a missing section.
            var rows = (moduleData ?? throw Refuse("DURABILITY_DATA_MISSING", "modules отсутствует")).ToArray();
            var vital = new HashSet<string>(governor.modes.vitalModuleIds, StringComparer.Ordinal);
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var built = new List<(F2ModuleDurabilityData, double, ThermalBandsV03)>();
            foreach (var p in rows)
            {
                if (p == null || string.IsNullOrWhiteSpace(p.ModuleId))
                    throw Refuse("DURABILITY_DATA_MISSING", "moduleId отсутствует");
                if (!seen.Add(p.ModuleId))
                    throw Refuse("INVALID_DURABILITY_DATA", "модуль " + p.ModuleId + " повторён");
                // The == operator on strings is ordinal, which matches the ordinal sets used for
                // seen and vital.
                var m = governor.modules.FirstOrDefault(x => x.id == p.ModuleId);
                if (m == null)
                    throw Refuse("INVALID_DURABILITY_DATA", "модуль " + p.ModuleId + " отсутствует в governorProfile");
                double work;
                // An active panel wins over kind, and its pump power is used even for modules of
                // the generator or ordinary kind. Example: a generator with activePanelV1 takes
                // pumpPowerW and never reaches the single-source check.
                if (m.activePanelV1 != null) work = m.activePanelV1.pumpPowerW.value;
                else if (m.kind == "ordinary") work = m.capW.value;
                else if (m.kind == "generator")
                {
                    var sources = governor.electrical.sources.Where(s => s.moduleId == m.id).ToArray();
                    if (sources.Length != 1)
                        throw Refuse("INVALID_DURABILITY_DATA", "генератор " + m.id + " обязан иметь ровно один источник");
                    work = sources[0].maxOutputW.value;
                }
                else
                    throw Refuse("UNSUPPORTED_DURABILITY_KIND",
                        "вид модуля " + m.kind + " (" + m.id + ") не имеет определения полезной работы для износа");
                if (p.Class != F2DurabilityClass.RepairableActive && p.Class != F2DurabilityClass.Vital)
                    throw Refuse("INVALID_DURABILITY_DATA", "класс " + p.ModuleId + " вне перечисления");
                // The check runs in both directions. A Vital row must be listed in vitalModuleIds,
                // and a listed module must not be RepairableActive.
                if ((p.Class == F2DurabilityClass.Vital) != vital.Contains(m.id))
                    throw Refuse("INVALID_DURABILITY_DATA", "класс vital обязан совпадать с vitalModuleIds: " + m.id);
                built.Add((p, work, m.temperatures));
            }
            // Governor modules with no row are collected and sorted by ordinal id, so the refusal
            // message is the same from run to run.
            var missing = governor.modules.Select(x => x.id).Where(id => !seen.Contains(id))
                .OrderBy(x => x, StringComparer.Ordinal).ToArray();
            if (missing.Length != 0)
                throw Refuse("DURABILITY_DATA_MISSING",
                    "раздел durability не покрывает модули: " + string.Join(",", missing));
            return built;
        }

        /// <summary>
        /// The raw tree must use IDictionary&lt;string, object&gt; for objects, IList&lt;object&gt;
        /// for arrays and boxed double for numbers. A number boxed as int or long fails the double
        /// checks in Number.
        /// </summary>
        private static (string version, double failS, double restartS, F2ExposureBasis basis,
            List<F2ModuleDurabilityData> rows) ReadDefinition(object raw)
        {
            if (raw == null) throw Refuse("DURABILITY_DATA_MISSING", "раздел durability отсутствует");
            var section = Obj(raw, "durability");
            Closed(section, SectionFields, "durability");
            // This step only requires a non-blank string. The exact version match happens later,
            // in ValidateModuleBindings.
            var version = Required(section, "policyVersion", "durability") as string;
            if (version == null || string.IsNullOrWhiteSpace(version))
                throw Refuse("INVALID_DURABILITY_DATA", "durability.policyVersion обязан быть строкой");
            var chartFailS = Number(section, "tauFailS", "s", "durability");
            var chartRestartS = Number(section, "tauRestartS", "s", "durability");
            // Only the two exposure-basis spellings below are mapped. Any other non-blank text is
            // refused here, before the enum value is checked again in ValidateModuleBindings.
            var basisText = Enum(section, "exposureBasis", "durability");
            F2ExposureBasis basis;
            if (basisText == "equivalent-full-load") basis = F2ExposureBasis.EquivalentFullLoad;
            else if (basisText == "active-work-time") basis = F2ExposureBasis.ActiveWorkTime;
            else throw Refuse("INVALID_DURABILITY_DATA", "exposureBasis вне перечисления: " + basisText);
            if (!(Required(section, "modules", "durability") is IList<object> mods))
                throw Refuse("INVALID_DURABILITY_DATA", "durability.modules обязан быть массивом");
            var rows = new List<F2ModuleDurabilityData>();
            for (int i = 0; i < mods.Count; i++)
            {
                // The indexed path makes refusal messages point at the offending row, for example
                // durability.modules[2].class.
                var path = "durability.modules[" + i + "]";
                var row = Obj(mods[i], path);
                Closed(row, ModuleFields, path);
                if (!(Required(row, "moduleId", path) is string id) || string.IsNullOrWhiteSpace(id))
                    throw Refuse("INVALID_DURABILITY_DATA", path + ".moduleId обязан быть строкой");
                var cls = Enum(row, "class", path);
                rows.Add(new F2ModuleDurabilityData
                {
                    ModuleId = id,
                    Class = cls == "repairable-active" ? F2DurabilityClass.RepairableActive
                        : cls == "vital" ? F2DurabilityClass.Vital
                        : throw Refuse("INVALID_DURABILITY_DATA", path + ".class не поддержан: " + cls),
                    EmergencyDepthFraction = Number(row, "emergencyDepthFraction", "1", path),
                    WearPerEquivalentS = Number(row, "wearPerEquivalentS", "1/s", path),
                    OverrunWearMultiplierAtCritical = Number(row, "overrunWearMultiplierAtCritical", "1", path)
                });
            }
            return (version, chartFailS, chartRestartS, basis, rows);
        }

        private static IDictionary<string, object> Obj(object raw, string path)
        {
            if (raw is IDictionary<string, object> o) return o;
            throw Refuse("INVALID_DURABILITY_DATA", path + " обязан быть объектом");
        }

        /// <summary>
        /// Only unknown keys are checked here. A key from the allowed set may still be missing, and
        /// Required catches that.
        /// </summary>
        private static void Closed(IDictionary<string, object> o, HashSet<string> allowed, string path)
        {
            foreach (var key in o.Keys) if (!allowed.Contains(key))
                throw Refuse("INVALID_DURABILITY_DATA", "неизвестное поле " + path + "." + key);
        }

        /// <summary>
        /// A key that is present but null counts as missing and yields DURABILITY_DATA_MISSING. A
        /// value of the wrong type yields INVALID_DURABILITY_DATA from the caller.
        /// </summary>
        private static object Required(IDictionary<string, object> o, string key, string path)
        {
            if (!o.TryGetValue(key, out var v) || v == null)
                throw Refuse("DURABILITY_DATA_MISSING", path + "." + key + " отсутствует");
            return v;
        }

        /// <summary>
        /// kind and sourceRef must be non-blank strings. derivation is optional, but if it is
        /// present it must be a string. An explicit null derivation is refused, because null is not
        /// a string.
        /// </summary>
        private static void Provenance(IDictionary<string, object> o, string path)
        {
            foreach (var key in new[] { "kind", "sourceRef" })
            {
                var text = Required(o, key, path) as string;
                if (text == null || string.IsNullOrWhiteSpace(text))
                    throw Refuse("INVALID_DURABILITY_DATA", path + "." + key + " обязан быть непустой строкой");
            }
            if (o.TryGetValue("derivation", out var d) && !(d is string))
                throw Refuse("INVALID_DURABILITY_DATA", path + ".derivation обязан быть строкой");
        }

        /// <summary>
        /// Checks run in this order: object shape, closed keys, provenance, exact unit, optional
        /// candidateRange, then value. The range must be exactly two finite doubles, but the code
        /// checks neither that value lies inside it nor that the pair is ordered.
        /// </summary>
        private static double Number(IDictionary<string, object> parent, string key, string unit, string path)
        {
            var p = path + "." + key;
            var o = Obj(Required(parent, key, path), p);
            Closed(o, NumberFields, p);
            Provenance(o, p);
            var u = Required(o, "unit", p) as string;
            if (u == null || u != unit)
                throw Refuse("INVALID_DURABILITY_DATA", p + ".unit обязан быть " + unit);
            if (o.TryGetValue("candidateRange", out var r) &&
                (!(r is IList<object> range) || range.Count != 2 || !range.All(x => x is double n && Finite(n))))
                throw Refuse("INVALID_DURABILITY_DATA", p + ".candidateRange обязан быть парой конечных чисел");
            var v = Required(o, "value", p);
            if (v is double d && Finite(d)) return d;
            throw Refuse("INVALID_DURABILITY_DATA", p + ".value обязан быть конечным числом");
        }

        /// <summary>
        /// Returns the raw enum text without checking it against any list. The callers map it to
        /// enum members and refuse unknown text.
        /// </summary>
        private static string Enum(IDictionary<string, object> parent, string key, string path)
        {
            var p = path + "." + key;
            var o = Obj(Required(parent, key, path), p);
            Closed(o, EnumFields, p);
            Provenance(o, p);
            if (Required(o, "value", p) is string s && !string.IsNullOrWhiteSpace(s)) return s;
            throw Refuse("INVALID_DURABILITY_DATA", p + ".value обязан быть строкой перечисления");
        }
    }

    /// <summary>
    /// Deterministic per-module random streams: a module's seed depends only on the instance seed
    /// and the module id's UTF-8 bytes.
    /// </summary>
    public static class F2DurabilityRng
    {
        // FNV-1a 32 бит: offset basis 2166136261 (0x811C9DC5), prime 16777619 (0x01000193).
        public const uint FnvOffset = 2166136261u;
        public const uint FnvPrime = 16777619u;

        /// <summary>
        /// A null id hashes the same as an empty string, which returns FnvOffset unchanged. The
        /// multiplication depends on uint arithmetic wrapping modulo 2^32, as it does in an
        /// unchecked context.
        /// </summary>
        public static uint Fnv1a32(string text)
        {
            uint h = FnvOffset;
            foreach (byte b in Encoding.UTF8.GetBytes(text ?? string.Empty))
            {
                h ^= b;
                h *= FnvPrime;
            }
            return h;
        }

        /// <summary>
        /// The id hash is XORed with the instance seed, so each module gets its own stream from one
        /// shared seed. A zero result is replaced by 1, so the state this method hands out is never
        /// zero.
        /// </summary>
        public static uint ModuleSeed(uint instanceSeed, string moduleId)
        {
            uint s = Fnv1a32(moduleId) ^ instanceSeed;
            return s == 0 ? 1u : s;
        }

        /// <summary>
        /// Advances the caller's state in place, so repeated calls walk one stream. Dividing by
        /// 2^32 maps the state into [0, 1). Example: a state of 2147483648 yields 0.5.
        /// </summary>
        public static double Draw(ref uint state)
        {
            state = GovernorProtectionV03.NextXorshift32(state);
            return state / 4294967296.0;
        }
    }
}
