/*
 * Creates a new ship checkpoint from a factory profile and defines the checkpoint node with its
 * tree form. Create derives a nonzero seed from the instance id and has the initial-state callback
 * build a governor seeded with it. It then builds the durability node, projects that node onto the
 * governor, adds a fresh adapter and lifecycle, and validates the result against the profile.
 * F2ShipCheckpointV1 copies its members, writes them as a string-keyed tree and reads a tree back.
 * Rules checks the closed field set, version, profile ids, governor, adapter and durability rules
 * and the durability projection; Read adds the profile's bounds. CanonicalJson writes such trees
 * with sorted keys and invariant numbers.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;

namespace ALRALOR.Shared.PowerThermal.Flight;

// F2 — единственный участок, который создаёт Milestone-A checkpoint из заводского профиля:
// канонический seed экземпляра, ядро с проекцией узла износа, начальный адаптер, валидация
// внутри профиля. Чтение и замена выполняются уже над результатом этого участка.
public static class F2ShipCheckpointInitializer
{
    /// <summary>
    /// Hashed in front of the instance id, so any change to it changes every derived seed.
    /// </summary>
    public const string SeedPrefix = "f2-instance-seed/1|";

    public static uint InstanceSeed(string shipInstanceId)
    {
        if (string.IsNullOrEmpty(shipInstanceId))
            throw new F2FlightRefusalException("INVALID_CHECKPOINT",
                "seed экземпляра требует ShipInstanceId");
        // FNV-1a over prefix plus id. A hash of 0 is replaced by 1, so the seed is never zero and
        // both hash values 0 and 1 give seed 1.
        uint seed = F2DurabilityRng.Fnv1a32(SeedPrefix + shipInstanceId);
        return seed == 0u ? 1u : seed;
    }

    public static F2ShipCheckpointV1 Create(
        F2ShipProfilePackage package, string shipInstanceId, bool docked, long nowUnixMs)
    {
        if (package == null)
            throw new F2FlightRefusalException("INVALID_CHECKPOINT",
                "initializer требует пакет профиля");
        return Create(package.Flight, package.InitialState, shipInstanceId, docked, nowUnixMs);
    }

    public static F2ShipCheckpointV1 Create(
        F2FlightProfile profile, Func<uint, GovernorStateV03> initialState,
        string shipInstanceId, bool docked, long nowUnixMs)
    {
        if (profile == null || initialState == null)
            throw new F2FlightRefusalException("INVALID_CHECKPOINT",
                "initializer требует профиль и стартовое состояние");
        // The timestamp is checked only when docked, because only then does it become the
        // lifecycle anchor.
        if (docked && nowUnixMs < 0)
            throw new F2FlightRefusalException("INVALID_CHECKPOINT",
                "отметка ангара отрицательна");
        uint seed = InstanceSeed(shipInstanceId);
        GovernorStateV03 governor = initialState(seed);
        // The callback must seed its state with exactly this seed; a null state, a null rng or any
        // other seed is refused.
        if (governor == null || governor.rng == null || governor.rng.seed != seed)
            throw new F2FlightRefusalException("INVALID_CHECKPOINT",
                "стартовое состояние не засеяно seed экземпляра");
        F2ModuleDurabilityStateV1 durability = F2ModuleDurabilityStateV1.Initial(
            profile, governor, seed);
        var created = new F2ShipCheckpointV1
        {
            ProfileId = profile.ProfileId,
            ProfileRevision = profile.Revision,
            Governor = F2ModuleDurability.Project(durability, governor),
            Adapter = F2AdapterStateV1.Initial(profile.Revision),
            Durability = durability,
        };
        created.Lifecycle = F2LifecycleStateV1.Initial(docked ? nowUnixMs : (long?)null);
        // Validation goes through ToTree and Read, so a freshly created checkpoint meets the same
        // checks as a loaded one, and a profile mismatch throws here.
        created.Validate(profile);
        return created;
    }
}

// F2 — Milestone-A checkpoint экземпляра: закрытый объект ядра + адаптера + внутренний узел
// износа + состояния жизненного цикла. Проверенный checkpoint — единственный
// вход инициализатора, обычного шага, отложенной подготовки и перепрогона.
public sealed class F2ShipCheckpointV1
{
    public const string CurrentVersion = "f2-ship-checkpoint/1";
    /// <summary>
    /// Rules accepts a tree only with exactly these seven keys; ToTree writes the same set.
    /// </summary>
    private static readonly string[] TopFields =
    {
        "version", "profileId", "profileRevision", "governor", "adapter", "durability",
        "lifecycle",
    };

    public string ProfileId { get; set; } = "";
    public string ProfileRevision { get; set; } = "";
    /// <summary>
    /// Copy and ToTree call methods on Adapter, Durability and Lifecycle, so these must be set
    /// before either is used.
    /// </summary>
    public GovernorStateV03 Governor { get; set; } = null!;
    public F2AdapterStateV1 Adapter { get; set; } = null!;
    public F2ModuleDurabilityStateV1 Durability { get; set; } = null!;
    public F2LifecycleStateV1 Lifecycle { get; set; } = null!;

    /// <summary>
    /// Each member is copied through its own Copy method rather than shared.
    /// </summary>
    public F2ShipCheckpointV1 Copy() => new F2ShipCheckpointV1
    {
        ProfileId = ProfileId,
        ProfileRevision = ProfileRevision,
        Governor = GovernorSchemaV03.Copy(Governor),
        Adapter = Adapter.Copy(),
        Durability = Durability.Copy(),
        Lifecycle = Lifecycle.Copy(),
    };

    public object ToTree() => new System.Collections.Generic.Dictionary<string, object?>
    {
        ["version"] = CurrentVersion,
        ["profileId"] = ProfileId,
        ["profileRevision"] = ProfileRevision,
        ["governor"] = GovernorSchemaV03.Encode(Governor),
        ["adapter"] = Adapter.ToTree(),
        ["durability"] = Durability.ToTree(),
        ["lifecycle"] = Lifecycle.ToTree(),
    };

    /// <summary>Материал без профиля: закрытость полей, проекция ядра на узел износа, адаптер
    /// и ядро внутри своих собственных правил. Профильные границы — в <see cref="Read"/>.</summary>
    public static void ValidateWithoutProfile(object? tree) => Rules(tree);

    private static F2ShipCheckpointV1 Rules(object? tree)
    {
        // A count of seven with every listed key present means no field is missing and none is
        // extra: a tree with an added eighth key is refused.
        if (!(tree is System.Collections.Generic.IDictionary<string, object?> o) ||
            o.Count != TopFields.Length || !System.Linq.Enumerable.All(TopFields, o.ContainsKey))
            throw Invalid("закрытый набор полей " + string.Join(",", TopFields));
        if (!(o["version"] is string version) || version != CurrentVersion)
            throw Invalid("версия checkpoint");
        // IsNullOrWhiteSpace also refuses ids made only of spaces.
        if (!(o["profileId"] is string profileId) || string.IsNullOrWhiteSpace(profileId) ||
            !(o["profileRevision"] is string revision) || string.IsNullOrWhiteSpace(revision))
            throw Invalid("profileId/profileRevision — непустые строки");
        // Governor errors are joined as path:code pairs separated by semicolons.
        GovernorValidationResult<GovernorStateV03> governorResult =
            GovernorSchemaV03.ReadStateWithoutProfile(o["governor"]);
        if (!governorResult.ok)
            throw new F2FlightRefusalException("INVALID_STATE",
                string.Join(";", governorResult.errors.Select(x => x.path + ":" + x.code)));
        GovernorStateV03 governor = governorResult.value!;
        var adapter = F2AdapterStateV1.FromTree(o["adapter"]);
        // Adapter and durability are checked against their own profile-free rules; lifecycle is
        // only parsed here.
        adapter.ValidateWithoutProfile();
        var durability = F2ModuleDurabilityStateV1.FromTree(o["durability"]);
        durability.ValidateWithoutProfile();
        var lifecycle = F2LifecycleStateV1.FromTree(o["lifecycle"]);
        // All members must name the checkpoint's profile; for the adapter only the revision is
        // compared.
        if (governor.profileId != profileId || governor.profileRevision != revision ||
            durability.ProfileId != profileId || durability.ProfileRevision != revision ||
            adapter.ProfileRevision != revision)
            throw new F2FlightRefusalException("MEMBERS_MISMATCH",
                "члены checkpoint разных профилей");
        if (!F2ModuleDurability.ProjectionMatches(durability, governor))
            throw new F2FlightRefusalException("DURABILITY_PROJECTION_MISMATCH",
                "состояние ядра не совпадает с проекцией узла износа");
        return new F2ShipCheckpointV1
        {
            ProfileId = profileId,
            ProfileRevision = revision,
            Governor = governor,
            Adapter = adapter,
            Durability = durability,
            Lifecycle = lifecycle,
        };
    }

    /// <summary>Проверенный checkpoint для обычного владельца: правила и профильные границы
    /// каждой дорожки прочитанного состояния внутри profile-known ядра и всего узла.</summary>
    public static F2ShipCheckpointV1 Read(object? tree, F2FlightProfile profile)
    {
        if (profile == null)
            throw Invalid("профиль обязателен");
        // Profile-free rules run first, then the checks that need this profile.
        var checkpoint = Rules(tree);
        // Both id and revision must match; the message names the checkpoint's pair as id@revision.
        if (checkpoint.ProfileId != profile.ProfileId ||
            checkpoint.ProfileRevision != profile.Revision)
            throw new F2FlightRefusalException("PROFILE_MISMATCH",
                "checkpoint другого профиля: " + checkpoint.ProfileId + "@" +
                checkpoint.ProfileRevision);
        GovernorValidationResult<GovernorStateV03> bounded =
            GovernorSchemaV03.StateAgainstValidatedProfile(
                checkpoint.Governor, profile.GovernorUnsafe);
        if (!bounded.ok)
            throw new F2FlightRefusalException("INVALID_STATE",
                string.Join(";", bounded.errors.Select(x => x.path + ":" + x.code)));
        checkpoint.Adapter.Validate(profile);
        checkpoint.Durability.Validate(profile);
        // The bounded result value replaces the governor read by Rules, so the caller gets the
        // profile-checked state.
        checkpoint.Governor = bounded.value;
        return checkpoint;
    }

    /// <summary>
    /// Throws on any failure; the checkpoint read back is discarded and this object is left
    /// unchanged.
    /// </summary>
    public void Validate(F2FlightProfile profile) => Read(ToTree(), profile);

    public static string CanonicalJson(object? tree)
    {
        var b = new StringBuilder();
        Write(b, tree);
        return b.ToString();
    }

    /// <summary>
    /// Only null, string, bool, double, string-keyed dictionaries and lists are written. Any other
    /// type, such as an int or long, reaches the default case and throws, so numbers in a tree must
    /// be doubles.
    /// </summary>
    private static void Write(StringBuilder b, object? v)
    {
        switch (v)
        {
            case null:
                b.Append("null"); break;
            case string s:
                b.Append(GovernorCanonicalV03.Json(s)); break;
            case bool bo:
                b.Append(bo ? "true" : "false"); break;
            case double d:
                b.Append(Number(d)); break;
            case System.Collections.Generic.IDictionary<string, object?> map:
                b.Append('{');
                var first = true;
                // Ordinal key order makes the output independent of dictionary insertion order.
                // Uppercase sorts first, so key Zeta comes before alpha.
                foreach (string key in map.Keys.OrderBy(x => x, StringComparer.Ordinal))
                {
                    if (!first) b.Append(',');
                    first = false;
                    b.Append(GovernorCanonicalV03.Json(key)).Append(':');
                    Write(b, map[key]);
                }
                b.Append('}');
                break;
            case System.Collections.IList list:
                b.Append('[');
                for (int i = 0; i < list.Count; i++)
                {
                    if (i > 0) b.Append(',');
                    Write(b, list[i]);
                }
                b.Append(']');
                break;
            default:
                throw Invalid("неканонический тип дерева " + v.GetType().Name);
        }
    }

    public static string Number(double d)
    {
        if (double.IsNaN(d) || double.IsInfinity(d))
            throw Invalid("нечисловое значение в checkpoint");
        // Zero is split by sign bit: DoubleToInt64Bits of -0.0 is negative and gives -0, while
        // +0.0 gives 0.
        if (d == 0.0)
            return System.BitConverter.DoubleToInt64Bits(d) >= 0 ? "0" : "-0";
        // Round-trip format with invariant culture, so 0.1 is written as 0.1 regardless of locale.
        return d.ToString("R", CultureInfo.InvariantCulture);
    }

    private static F2FlightRefusalException Invalid(string message)
        => new F2FlightRefusalException("INVALID_CHECKPOINT", message);
}
