/*
 * Holds the wear node of a flight snapshot: per-module wear state, a RESTART queue and a damage
 * queue, together with the policy and profile identity and the intent high-water mark. Initial
 * builds the node from a profile and the governor state, then runs Validate. Validate first runs
 * the profile-free checks, then the checks against the profile. Encode turns the node into a tree
 * through ToTree and writes it as JSON with keys sorted by ordinal order. Decode parses text and
 * rebuilds the node through FromTree, which enforces a closed field set and strict types but does
 * not call Validate, so callers must validate decoded state themselves.
 */
using System.Text;
using System.Text.Json.Nodes;

namespace ALRALOR.Shared.PowerThermal.Flight;

using Math = System.Math;

/// <summary>Закрытая версия узла износа в снимке: явные модули, состояние RNG и очереди.</summary>
public sealed class F2ModuleDurabilityStateV1
{
    /// <summary>
    /// Compared exactly in ValidateWithoutProfile, and any other value is refused as
    /// DURABILITY_REVISION_MISMATCH rather than INVALID_DURABILITY_STATE.
    /// </summary>
    public const string CurrentVersion = "f2-durability-state/1";
    /// <summary>
    /// Numeric values of each enum's members, so a cast such as (F2DurabilityStatus)99 is caught by
    /// ValidateWithoutProfile even though the field's type allows it.
    /// </summary>
    private static readonly HashSet<int> DefinedStatus = Defined(typeof(F2DurabilityStatus));
    private static readonly HashSet<int> DefinedCause = Defined(typeof(F2DurabilityCause));
    private static readonly HashSet<int> DefinedLatch = Defined(typeof(F2ThermalLatch));
    private static readonly HashSet<int> DefinedAttempt = Defined(typeof(F2AttemptResult));
    /// <summary>
    /// 2^53−1 is the largest integer a double holds exactly, and ToTree writes ticks and counters
    /// as doubles, so this bound keeps them exact across encode and decode.
    /// </summary>
    private const double MaxSafeInteger = 9_007_199_254_740_991d;
    /// <summary>
    /// Exact key set for Closed, so a missing or extra key is rejected, and it must match the keys
    /// ToTree writes.
    /// </summary>
    private static readonly string[] TopFields =
    [
        "version", "policyVersion", "profileId", "profileRevision", "intentHighWater", "modules", "pendingRestart",
        "pendingDamage",
    ];
    /// <summary>
    /// The 14 keys of each module object, held to the same exact-match rule and mirrored by the
    /// module dictionary in ToTree.
    /// </summary>
    private static readonly string[] ModuleFields =
    [
        "moduleId", "r", "operationEquivalentS", "failureAccumulatorS", "durability", "cause", "thermalLatch",
        "thermalReadyTick", "restartArmed", "nextAttemptTick", "rngState", "rngDraws", "lastAttemptTick",
        "lastAttemptResult",
    ];
    /// <summary>
    /// Keys of one pending damage entry.
    /// </summary>
    private static readonly string[] DamageFields = ["moduleId", "deltaR"];

    /// <summary>Версия узла; модули по возрастанию id в детерминированном снимке.</summary>
    public string Version { get; set; }
    /// <summary>Версия политики износа.</summary>
    public string PolicyVersion { get; set; }
    /// <summary>Id профиля износа.</summary>
    public string ProfileId { get; set; }
    /// <summary>Ревизия профиля износа.</summary>
    public string ProfileRevision { get; set; }
    /// <summary>Последний обработанный порядковый номер intent.</summary>
    public long IntentHighWater { get; set; }
    /// <summary>Состояния модулей.</summary>
    public F2ModuleWearStateV1[] Modules { get; set; } = Array.Empty<F2ModuleWearStateV1>();
    /// <summary>Очередь RESTART: известные модули по возрастанию id без повторов.</summary>
    public string[] PendingRestart { get; set; } = Array.Empty<string>();
    /// <summary>Очередь повреждений: известные модули и ΔR &gt; 0.</summary>
    public F2PendingDamageV1[] PendingDamage { get; set; } = Array.Empty<F2PendingDamageV1>();

    /// <summary>
    /// Returns the first module whose id matches by ordinal equality, or null when none matches.
    /// </summary>
    public F2ModuleWearStateV1? Module(string moduleId) => Modules.FirstOrDefault(m => m.ModuleId == moduleId);

    /// <summary>Глубокая копия без общих ссылок с живым состоянием.</summary>
    public F2ModuleDurabilityStateV1 Copy() => new()
    {
        Version = Version,
        PolicyVersion = PolicyVersion,
        ProfileId = ProfileId,
        ProfileRevision = ProfileRevision,
        IntentHighWater = IntentHighWater,
        Modules = Modules?.Select(m => m?.Copy()).ToArray()!,
        PendingRestart = PendingRestart?.ToArray()!,
        PendingDamage = PendingDamage?.Select(d => d?.Copy()).ToArray()!,
    };

    /// <summary>Начальное состояние узла из состояния ядра: r из ядра, vital без отказного состояния, состояние RNG из сида и id модуля.</summary>
    public static F2ModuleDurabilityStateV1 Initial(F2FlightProfile profile, GovernorStateV03 governor, uint durabilitySeed)
    {
        // Both inputs are needed: the profile supplies module ids and emergency depth, and the
        // governor supplies r.
        if (profile is null || governor is null)
            throw new F2FlightRefusalException("INVALID_DURABILITY_STATE", "профиль и начальное состояние ядра обязательны");
        var profileData = profile.Durability;
        var modules = profileData.Modules.Select(module =>
        {
            // Each profile module must have a governor entry with the same id, and governor
            // entries not in the profile are ignored.
            var wear = governor.moduleStateById.FirstOrDefault(x => x.id == module.ModuleId)
                ?? throw new F2FlightRefusalException("INVALID_DURABILITY_STATE", "нет состояния ядра модуля " + module.ModuleId);
            // A vital module's r is clamped at −e and it stays Running: with e = 0.2, a governor r
            // of −0.5 becomes −0.2.
            var r = module.IsVital ? Math.Max(-module.EmergencyDepthFraction, wear.durabilityR) : wear.durabilityR;
            // A non-vital module at or below −e starts Inoperable with cause Wear and r pinned to
            // −e. With e = 0.2 and r = −0.35, R becomes −0.2, which meets the Inoperable ⇔ r ≤ −e
            // rule in Validate.
            var restartInoperable = !module.IsVital && r <= -module.EmergencyDepthFraction;
            return new F2ModuleWearStateV1
            {
                ModuleId = module.ModuleId,
                R = restartInoperable ? -module.EmergencyDepthFraction : r,
                Durability = restartInoperable ? F2DurabilityStatus.Inoperable : F2DurabilityStatus.Running,
                Cause = restartInoperable ? F2DurabilityCause.Wear : F2DurabilityCause.None,
                RngState = F2DurabilityRng.ModuleSeed(durabilitySeed, module.ModuleId),
            };
        }).ToArray();
        var result = new F2ModuleDurabilityStateV1
        {
            Version = CurrentVersion,
            PolicyVersion = profileData.PolicyVersion,
            ProfileId = profile.ProfileId,
            ProfileRevision = profile.Revision,
            Modules = modules,
        };
        // The profile's module order must already be ascending by id, and governor r must be
        // finite and at most 1, or this call throws.
        result.Validate(profile);
        return result;
    }

    /// <summary>
    /// Shared refusal code for structural and range faults, while identity mismatches use
    /// DURABILITY_REVISION_MISMATCH.
    /// </summary>
    private static F2FlightRefusalException Invalid(string message) => new("INVALID_DURABILITY_STATE", message);
    /// <summary>
    /// Boxed enum values are converted to int, so the sets hold the same numbers that the int casts
    /// in ValidateWithoutProfile produce.
    /// </summary>
    private static HashSet<int> Defined(Type type) => new(Enum.GetValues(type).Cast<object>().Select(Convert.ToInt32));

    /// <summary>Самодостаточная проверка инвариантов без профиля; конфигурация и совместимость с ним проверяются в Validate(profile).</summary>
    public void ValidateWithoutProfile()
    {
        // Accepts longs widened to double: the value must lie in [0, 2^53−1].
        bool Tick(double t) => t >= 0d && t <= MaxSafeInteger;
        bool Finite(double x) => !double.IsNaN(x) && !double.IsInfinity(x);
        if (Version != CurrentVersion
            || PolicyVersion != "u2-durability/adr0066-production/1"
            || string.IsNullOrEmpty(ProfileId)
            || string.IsNullOrEmpty(ProfileRevision))
            throw new F2FlightRefusalException("DURABILITY_REVISION_MISMATCH", "узел износа другой версии или политики, без профиля или revision");
        if (!Tick(IntentHighWater)) throw Invalid("intentHighWater вне safe integer");
        // Runs after the identity checks, so an unknown version is reported as a mismatch even
        // when fields are also missing.
        if (Modules is null || PendingRestart is null || PendingDamage is null || Modules.Any(m => m is null || string.IsNullOrEmpty(m.ModuleId)))
            throw Invalid("поля узла обязательны");
        var ids = Modules.Select(m => m.ModuleId).ToArray();
        // Comparing with the distinct, ordinally sorted copy rejects both disorder and duplicates:
        // ["b","a"] and ["a","a"] both fail.
        if (!ids.SequenceEqual(ids.Distinct(StringComparer.Ordinal).OrderBy(x => x, StringComparer.Ordinal)))
            throw Invalid("модули узла — по возрастанию id, без повторов");
        foreach (var module in Modules)
        {
            var id = module.ModuleId;
            // Only the upper bound is checked here, and the lower bound −e needs the profile and
            // is checked in Validate.
            if (!Finite(module.R) || module.R > 1d) throw Invalid(id + ": r вне [−e, 1]");
            if (!Finite(module.OperationEquivalentS) || module.OperationEquivalentS < 0d) throw Invalid(id + ": наработка обязана быть ≥ 0");
            // The upper bound tau_fail also comes from the profile and is checked in Validate.
            if (!Finite(module.FailureAccumulatorS) || module.FailureAccumulatorS < 0d) throw Invalid(id + ": отсчёт к проверке вне [0, tau_fail)");
            if (!DefinedStatus.Contains((int)module.Durability) || !DefinedCause.Contains((int)module.Cause)
                || !DefinedLatch.Contains((int)module.ThermalLatch) || !DefinedAttempt.Contains((int)module.LastAttemptResult))
                throw Invalid(id + ": значение вне перечисления");
            if (!Tick(module.ThermalReadyTick) || !Tick(module.NextAttemptTick) || !Tick(module.LastAttemptTick) || !Tick(module.RngDraws))
                throw Invalid(id + ": тики и счётчики обязаны быть safe integer ≥ 0");
            // A xorshift32 generator whose state is zero never leaves zero.
            if (module.RngState == 0u)
                throw Invalid(id + ": состояние RNG xorshift32 обязано быть ненулевым");
            if (module.RestartArmed && module.Durability != F2DurabilityStatus.EmergencyStopped)
                throw Invalid(id + ": взвод RESTART только у EmergencyStopped");
            if (module.Durability == F2DurabilityStatus.EmergencyStopped && module.R >= 0d)
                throw Invalid(id + ": аварийная остановка только при r < 0");
            // Running and cause None go together: any other status must carry a cause, and a
            // Running module must carry none.
            if ((module.Durability == F2DurabilityStatus.Running) != (module.Cause == F2DurabilityCause.None))
                throw Invalid(id + ": причина есть ровно у остановленного модуля");
        }
        var known = new HashSet<string>(ids, StringComparer.Ordinal);
        // Checks the restart queue for duplicates, null or unknown ids, and ordinal order, in that
        // sequence.
        if (PendingRestart.Distinct(StringComparer.Ordinal).Count() != PendingRestart.Length
            || PendingRestart.Any(x => x is null || !known.Contains(x))
            || !PendingRestart.SequenceEqual(PendingRestart.OrderBy(x => x, StringComparer.Ordinal)))
            throw Invalid("очередь RESTART: известные модули, по возрастанию, без повторов");
        // Each damage entry needs a known module and a finite ΔR above zero; several entries for
        // one module are not rejected.
        foreach (var damage in PendingDamage)
            if (damage is null || damage.ModuleId is null || !known.Contains(damage.ModuleId) || !Finite(damage.DeltaR) || damage.DeltaR <= 0d)
                throw Invalid("очередь повреждений: известный модуль и ΔR > 0");
    }

    /// <summary>Валидация совместимости с профилем: идентичность совпадения, полный набор модулей и инварианты критических.</summary>
    public void Validate(F2FlightProfile profile)
    {
        // Running this first guarantees non-null, sorted, unique modules before the profile
        // comparisons below.
        ValidateWithoutProfile();
        var revision = profile?.Durability ?? throw Invalid("профиль обязателен");
        if (PolicyVersion != revision.PolicyVersion || ProfileId != profile!.ProfileId || ProfileRevision != profile.Revision)
            throw new F2FlightRefusalException("DURABILITY_REVISION_MISMATCH", "узел износа создан для другой версии, политики, профиля или revision");
        // The id sequences must be equal element by element, so the profile must list the same
        // modules in the same ascending order.
        if (!Modules.Select(m => m.ModuleId).SequenceEqual(revision.Modules.Select(m => m.ModuleId)))
            throw Invalid("модули узла обязаны совпадать с разделом durability, по возрастанию id");
        foreach (var module in Modules)
        {
            var profileModule = revision.Module(module.ModuleId);
            var emergency = profileModule.EmergencyDepthFraction;
            var id = module.ModuleId;
            // Completes the range [−e, 1] that ValidateWithoutProfile bounded only from above.
            if (module.R < -emergency) throw Invalid(id + ": r вне [−e, 1]");
            // With tau_fail = 10, an accumulator of 9.99 passes and 10 is refused.
            if (module.FailureAccumulatorS >= revision.TauFailS) throw Invalid(id + ": отсчёт к проверке вне [0, tau_fail)");
            if (profileModule.IsVital)
            {
                // Vital modules may never stop, carry a cause or be armed for RESTART.
                if (module.Durability != F2DurabilityStatus.Running || module.Cause != F2DurabilityCause.None || module.RestartArmed)
                    throw Invalid(id + ": vital всегда Running без причины и взвода");
            }
            else if ((module.Durability == F2DurabilityStatus.Inoperable) != (module.R <= -emergency))
                throw Invalid(id + ": Inoperable ⇔ r ≤ −e");
        }
    }

    public string Encode()
    {
        var builder = new StringBuilder();
        // The text is produced from the same tree that ToTree returns, so the encoded form and the
        // tree share one field list.
        Write(builder, ToTree());
        return builder.ToString();
    }

    /// <summary>Дерево снимка ADR-0061: канонизатор сам сортирует ключи по кодовым единицам.</summary>
    public object ToTree() => new Dictionary<string, object?>
    {
        ["version"] = Version,
        ["policyVersion"] = PolicyVersion,
        ["profileId"] = ProfileId,
        ["profileRevision"] = ProfileRevision,
        ["intentHighWater"] = (double)IntentHighWater,
        ["modules"] = Modules.Select(m => (object?)new Dictionary<string, object?>
        {
            // Enums are written by member name, and integers become doubles; a RngState of
            // 4294967295 is still exact.
            ["moduleId"] = m.ModuleId,
            ["r"] = m.R,
            ["operationEquivalentS"] = m.OperationEquivalentS,
            ["failureAccumulatorS"] = m.FailureAccumulatorS,
            ["durability"] = m.Durability.ToString(),
            ["cause"] = m.Cause.ToString(),
            ["thermalLatch"] = m.ThermalLatch.ToString(),
            ["thermalReadyTick"] = (double)m.ThermalReadyTick,
            ["restartArmed"] = m.RestartArmed,
            ["nextAttemptTick"] = (double)m.NextAttemptTick,
            ["rngState"] = (double)m.RngState,
            ["rngDraws"] = (double)m.RngDraws,
            ["lastAttemptTick"] = (double)m.LastAttemptTick,
            ["lastAttemptResult"] = m.LastAttemptResult.ToString(),
        }).ToArray(),
        ["pendingRestart"] = PendingRestart.Cast<object?>().ToArray(),
        ["pendingDamage"] = PendingDamage.Select(x => (object?)new Dictionary<string, object?> { ["moduleId"] = x.ModuleId, ["deltaR"] = x.DeltaR }).ToArray(),
    };

    /// <summary>
    /// Writes dictionaries with ordinally sorted keys and lists in order, and hands scalars and key
    /// strings to GovernorCanonicalV03.Json.
    /// </summary>
    private static void Write(StringBuilder b, object? v)
    {
        if (v is IDictionary<string, object?> dictionary)
        {
            b.Append('{');
            var first = true;
            // Sorting makes the output independent of dictionary insertion order, so equal states
            // encode to identical text.
            foreach (var key in dictionary.Keys.OrderBy(x => x, StringComparer.Ordinal))
            {
                if (!first) b.Append(',');
                first = false;
                b.Append(GovernorCanonicalV03.Json(key)).Append(':');
                Write(b, dictionary[key]);
            }
            b.Append('}');
        }
        else if (v is IList<object?> list)
        {
            // The arrays ToTree builds are object?[], which implement IList<object?> and so reach
            // this branch.
            b.Append('[');
            for (var i = 0; i < list.Count; i++)
            {
                if (i > 0) b.Append(',');
                Write(b, list[i]);
            }
            b.Append(']');
        }
        else b.Append(GovernorCanonicalV03.Json(v));
    }

    public static F2ModuleDurabilityStateV1 Decode(string text)
    {
        object? raw;
        // Parse faults other than refusals are rewrapped as INVALID_DURABILITY_STATE, and refusals
        // pass through unchanged.
        try { raw = F2JsonTree.Parse(text); }
        catch (Exception exception) when (exception is not F2FlightRefusalException)
        {
            throw Invalid("узел износа не JSON: " + exception.Message);
        }
        return FromTree(raw);
    }

    /// <summary>Каноническое дерево: закрытый набор полей на всех уровнях.</summary>
    public static F2ModuleDurabilityStateV1 FromTree(object? raw)
    {
        // Every level uses Closed, so the top object, each module and each damage entry must have
        // exactly their listed keys.
        var o = Closed(raw, TopFields, "durabilityState");
        return new F2ModuleDurabilityStateV1
        {
            Version = Str(o, "version"),
            PolicyVersion = Str(o, "policyVersion"),
            ProfileId = Str(o, "profileId"),
            ProfileRevision = Str(o, "profileRevision"),
            IntentHighWater = Int(o, "intentHighWater"),
            Modules = Arr(o, "modules").Select(x =>
            {
                // Property initializers run in order, so a module's first bad field determines the
                // refusal message.
                var m = Closed(x, ModuleFields, "modules[]");
                return new F2ModuleWearStateV1
                {
                    ModuleId = Str(m, "moduleId"),
                    R = Num(m, "r"),
                    OperationEquivalentS = Num(m, "operationEquivalentS"),
                    FailureAccumulatorS = Num(m, "failureAccumulatorS"),
                    Durability = En<F2DurabilityStatus>(m, "durability"),
                    Cause = En<F2DurabilityCause>(m, "cause"),
                    ThermalLatch = En<F2ThermalLatch>(m, "thermalLatch"),
                    ThermalReadyTick = Int(m, "thermalReadyTick"),
                    RestartArmed = m["restartArmed"] is bool b ? b : throw Invalid("restartArmed обязан быть bool"),
                    NextAttemptTick = Int(m, "nextAttemptTick"),
                    RngState = (uint)Int(m, "rngState", 4_294_967_295d),
                    RngDraws = Int(m, "rngDraws"),
                    LastAttemptTick = Int(m, "lastAttemptTick"),
                    LastAttemptResult = En<F2AttemptResult>(m, "lastAttemptResult"),
                };
            }).ToArray(),
            PendingRestart = Arr(o, "pendingRestart").Select(x => x as string ?? throw Invalid("pendingRestart — строки")).ToArray(),
            PendingDamage = Arr(o, "pendingDamage").Select(x =>
            {
                // Each damage entry is decoded with its own closed key set and strict types.
                var d = Closed(x, DamageFields, "pendingDamage[]");
                return new F2PendingDamageV1 { ModuleId = Str(d, "moduleId"), DeltaR = Num(d, "deltaR") };
            }).ToArray(),
        };
    }

    /// <summary>
    /// Equal count plus presence of every listed key means the key set is exact: three expected
    /// keys with one misspelled fail ContainsKey.
    /// </summary>
    private static IDictionary<string, object?> Closed(object? raw, string[] fields, string path)
    {
        if (raw is not IDictionary<string, object?> o)
            throw Invalid(path + " обязан быть объектом");
        if (o.Count != fields.Length || fields.Any(f => !o.ContainsKey(f)))
            throw Invalid(path + ": закрытый набор полей " + string.Join(",", fields));
        return o;
    }

    /// <summary>
    /// Null and non-string values are both refused.
    /// </summary>
    private static string Str(IDictionary<string, object?> o, string key)
        => o[key] as string ?? throw Invalid(key + " обязан быть строкой");

    /// <summary>
    /// Only a double is accepted, so the parser must produce numbers as double, and NaN or infinity
    /// is refused.
    /// </summary>
    private static double Num(IDictionary<string, object?> o, string key)
    {
        if (o[key] is double value && !double.IsNaN(value) && !double.IsInfinity(value))
            return value;
        throw Invalid(key + " обязан быть конечным числом");
    }

    /// <summary>
    /// Refuses negatives, fractions and values above max: 3.5, −1 and 2^53 all fail. RngState
    /// passes 4294967295 as max, so its cast to uint does not wrap.
    /// </summary>
    private static long Int(IDictionary<string, object?> o, string key, double max = MaxSafeInteger)
    {
        var value = Num(o, key);
        if (value < 0d || value > max || Math.Truncate(value) != value)
            throw Invalid(key + " обязан быть целым в [0, " + max.ToString(System.Globalization.CultureInfo.InvariantCulture) + "]");
        return (long)value;
    }

    /// <summary>
    /// The extra checks refuse what TryParse would otherwise accept: IsDefined drops undefined
    /// values and combined names, and int.TryParse drops numeric text such as "2".
    /// </summary>
    private static T En<T>(IDictionary<string, object?> o, string key) where T : struct
    {
        if (!Enum.TryParse<T>(Str(o, key), false, out var value) || !Enum.IsDefined(typeof(T), value)
            || int.TryParse(Str(o, key), out _))
            throw Invalid(key + ": значение вне перечисления");
        return value;
    }

    /// <summary>
    /// The parser must produce JSON arrays as object?[], and any other list type is refused.
    /// </summary>
    private static object?[] Arr(IDictionary<string, object?> o, string key)
        => o[key] as object?[] ?? throw Invalid(key + " обязан быть массивом");
}
