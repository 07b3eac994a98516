/*
 * Checks that the typed validator of governor states and tick inputs gives exactly the same
 * verdict as the tree path, which encodes a state and reads it back against a profile. Valid
 * builds the state corpus from fixture inputs, their stepped results and sampled steps of the
 * golden scenarios. ValidCorpusSameVerdictAndValue feeds that corpus in unchanged, and
 * CorruptCorpusSameRefusals feeds it in after single and multiple corruptions. Slots flattens an
 * object graph by reflection into settable cells, and Corruptions supplies replacement values for
 * each cell type. AssertSameVerdict compares both passes on the ok flag, the ordered error list
 * and the value.
 */
using System.Linq;

using System.Reflection;

using NUnit.Framework;

using ALRALOR.Shared.PowerThermal;

using ALRALOR.Shared.PowerThermal.Flight;

using ALRALOR.Shared.Tests.PowerThermal.F2Fixture;



namespace ALRALOR.Shared.Tests.PowerThermal;

using Math = System.Math;



/// <summary>

/// Эталон — проверка по дереву (кодирование и чтение с проверкой). Типизированный проход обязан

/// вернуть те же пути, коды, тексты, порядок и то же значение — иначе это уже другой валидатор,

/// а не перенос.

/// </summary>

public class F2TypedValidationTests

{

    /// <summary>
    /// Binding flags for Slots: only public instance properties become cells, so nonpublic members
    /// are never corrupted.
    /// </summary>
    private const BindingFlags Public = BindingFlags.Instance | BindingFlags.Public;



    /// <summary>

    /// Годные состояния: входы T01..T39 (кроме T31, T35, T36) и результаты их шага, а также

    /// каждый 25-й шаг и финиш каждого сценария.

    /// </summary>

    private static List<(string Name, GovernorStateV03 State, GovernorProfileV03 Profile)> Valid()

    {

        var list = new List<(string Name, GovernorStateV03 State, GovernorProfileV03 Profile)>();



        // The two-digit format gives ids "T01" to "T39", for example n = 7 gives "T07". Each
        // remaining id adds two entries, the input state and the state after one kernel step, and
        // both are paired with the input's profile.
        foreach (var id in Enumerable.Range(1, 39).Select(n => "T" + n.ToString("00"))

                                     .Where(id => id != "T31" && id != "T35" && id != "T36"))

        {

            var input = GovernorFixtureV03.Input(id);

            list.Add((id + " вход", input.state, input.profile));

            list.Add((id + " результат", GovernorKernelV03.Step(input).state, input.profile));

        }



        // The scenario corpus is read from the gzip resource with the stream tests' JSON options,
        // and one cache is passed to Profile for all scenarios.
        var corpus = System.Text.Json.JsonSerializer.Deserialize<F2GoldenCorpus>(F2GoldenStepStreamTests.ReadGz("inputs.json.gz.bytes"), F2GoldenStepStreamTests.Json)!;

        var cache = new Dictionary<string, F2FlightProfile>(StringComparer.Ordinal);



        foreach (var scenario in corpus.scenarios)

        {

            var profile = F2GoldenRunner.Profile(corpus, scenario, cache);

            var step = 0;



            // step counts per scenario, so entries 0, 25, 50 and so on are kept, plus every entry
            // without a Result. Such an entry is read from Finish instead of Result.Next.
            foreach (var entry in F2GoldenRunner.Run(scenario, profile))

                if (step++ % 25 == 0 || entry.Result is null)

                {

                    var fork = (entry.Result is null ? entry.Finish! : entry.Result.Next).Fork();

                    // The governor profile for scenario entries is pulled out of the flight
                    // profile by Gov rather than taken from a fixture.
                    list.Add((scenario.name + " " + entry.Step, fork.Governor, Gov(profile)));

                }

        }



        return list;

    }



    private static GovernorProfileV03 Gov(F2FlightProfile p)

    {

        // GovernorUnsafe is a nonpublic instance property, so it is found by reflection. If it is
        // renamed, GetProperty returns null and the next call throws.
        var prop = typeof(F2FlightProfile).GetProperty("GovernorUnsafe", BindingFlags.Instance | BindingFlags.NonPublic)!;

        return (GovernorProfileV03)prop.GetValue(p)!;

    }



    private static void AssertSameVerdict<T>(

        GovernorValidationResult<T> tree, GovernorValidationResult<T> typed, string label)

    {

        // Errors are compared as ordered sequences of "path|code|message" strings, so the typed
        // pass must report the same refusals in the same order, not merely the same set.
        Assert.That(typed.ok, Is.EqualTo(tree.ok), label + ": ok");

        Assert.That(typed.errors.Select(e => e.path + "|" + e.code + "|" + e.message),

                    Is.EqualTo(tree.errors.Select(e => e.path + "|" + e.code + "|" + e.message)),

                    label + ": отказы");



        // The value is compared only when the reference accepts. On refusal the typed result must
        // carry no value at all.
        if (tree.ok)

            F2TypedCopyTests.AssertSame(tree.value!, typed.value!, label + ": значение");

        else

            Assert.That(typed.value, Is.Null, label);

    }



    /// <summary>
    /// The reference verdict: the state is encoded and then read back with validation against the
    /// profile.
    /// </summary>
    private static GovernorValidationResult<GovernorStateV03> Tree(GovernorStateV03 s, GovernorProfileV03 p) =>

        GovernorSchemaV03.ReadStateValidatedProfile(GovernorSchemaV03.Encode(s), p);



[Category("LeftOut")]
    [Test]

    public void ValidCorpusSameVerdictAndValue()

    {

        int ok = 0;



        foreach (var (name, state, profile) in Valid())

        {

            var tree = Tree(state, profile);

            // The reference must accept every corpus state first, since two passes refusing alike
            // would otherwise pass without showing the corpus is valid.
            Assert.That(tree.ok, Is.True, name + ": эталон обязан принять годное");



            AssertSameVerdict(tree, GovernorSchemaV03.ValidateStateTyped(state, profile), name);

            ok++;

        }



        // такт целиком

        var tick = SyntheticTick();



        // One synthetic tick is also compared as a whole through the two tick-input validators.
        AssertSameVerdict(TickTree(tick), TickTyped(tick), "такт");



        TestContext.WriteLine("годных состояний: " + ok);

        // Valid yields 72 fixture entries (39 ids minus 3, times two), so passing 250 needs
        // entries from the scenarios too.
        Assert.That(ok, Is.GreaterThan(250));

    }



[Category("LeftOut")]
    [Test]

    public void CorruptCorpusSameRefusals()

    {

        // Counts each error code seen in reference refusals, for the coverage check below.
        var codes = new Dictionary<string, int>(StringComparer.Ordinal);

        int refused = 0, runs = 0, multi = 0;



        // Only fixture entries and entries whose name ends in " 0" are corrupted. ToList builds
        // the corpus once.
        foreach (var (name, state, profile) in Valid().Where(v => v.Name.StartsWith("T", StringComparison.Ordinal)

                                                                || v.Name.EndsWith(" 0", StringComparison.Ordinal)).ToList())

        {

            var tree0 = GovernorSchemaV03.CopyReflective(state);

            // The slot count comes from an untouched copy. Each corruption then works on a fresh
            // copy, so index i names the same cell every time even though an earlier change could
            // resize an array and shift later indexes.
            int slotCount = Slots(tree0).Count;



            for (int i = 0; i < slotCount; i++)

                foreach (var corrupt in Corruptions(Slots(GovernorSchemaV03.CopyReflective(state))[i].Type))

                {

                    var mutated = GovernorSchemaV03.CopyReflective(state);

                    var slot = Slots(mutated)[i];

                    // The new value is computed from the current one, which the bool flip and the
                    // array resizes need.
                    slot.Set(corrupt(slot.Get()));



                    var tree = Tree(mutated, profile);



                    AssertSameVerdict(tree, GovernorSchemaV03.ValidateStateTyped(mutated, profile), name + " место " + i);

                    runs++;



                    if (!tree.ok)

                    {

                        refused++;



                        foreach (var e in tree.errors)

                            codes[e.code] = codes.TryGetValue(e.code, out var c) ? c + 1 : 1;

                    }

                }



            // A null state is compared too, so both passes must refuse it with identical errors.
            AssertSameVerdict(Tree(null!, profile), GovernorSchemaV03.ValidateStateTyped(null!, profile), name + " null");



            // несколько порч сразу — в одном состоянии встречаются выбросы по разным полям

            var rng = new Random(name.Aggregate(17, (h, ch) => h * 31 + ch) & int.MaxValue);



            // The seed is a multiply-by-31 hash of the name, masked to be non-negative, so each
            // name gets its own repeatable sequence; for "AB" it is (17*31+65)*31+66 = 18418. Each
            // of the 60 runs applies 2 to 7 corruptions.
            for (int run = 0; run < 60; run++)

            {

                var mutated = GovernorSchemaV03.CopyReflective(state);

                int n = 2 + rng.Next(6);



                for (int k = 0; k < n; k++)

                {

                    // Slots are rebuilt after every corruption because the previous one may have
                    // nulled or resized a branch, which changes the cell list.
                    var slots = Slots(mutated);

                    var slot = slots[rng.Next(slots.Count)];

                    var corruptions = Corruptions(slot.Type).ToArray();

                    slot.Set(corruptions[rng.Next(corruptions.Length)](slot.Get()));

                }



                AssertSameVerdict(Tree(mutated, profile), GovernorSchemaV03.ValidateStateTyped(mutated, profile), name + " несколько порч " + run);

                multi++;

            }

        }



        // Logs totals and per-code counts in ordinal key order, followed by a check that every
        // listed rule code occurred.
        TestContext.WriteLine("порченых: " + runs + ", отклонено: " + refused + ", с несколькими порчами: " + multi

            + "; коды: " + string.Join(", ", codes.OrderBy(x => x.Key, StringComparer.Ordinal).Select(x => x.Key + "=" + x.Value)));



        // каждое правило действительно встречается в работе — иначе корпус не проверил бы ветку

        Assert.That(codes.Keys, Is.SupersetOf(new[]

        {

            "INVALID_NUMBER", "INVALID_TYPE", "UNKNOWN_VERSION", "DUPLICATE_ID",

            "STATE_ID_MISMATCH", "MISSING_FIELD", "DANGLING_REFERENCE",

        }), "корпус порчи покрывает каждое правило");



        // и такт целиком: порча разных полей тоже обязана идти по эталону

        int tickRefused = 0;

        // This tick is used only to count cells and read their types.
        var base_ = SyntheticTick();



        // форма без профиля и состояния — портится только вход шага

        var wrap = Shape(base_);

        // Shape drops profile and state, so the cells cover only requestedMode, requests and
        // environment.
        int wrapSlots = Slots(wrap).Count;



        for (int i = 0; i < wrapSlots; i++)

            foreach (var corrupt in Corruptions(Slots(Shape(base_))[i].Type))

            {

                // Each corruption starts from a new tick. Shape shares t's arrays and objects, so
                // element changes land in t, and a fresh t keeps them from carrying over to the
                // next case.
                var t = SyntheticTick();

                var shape = Shape(t);



                var slots = Slots(shape);

                var slot = slots[i];

                slot.Set(corrupt(slot.Get()));



                // The tick is reassembled from t's profile and state plus shape's step inputs,
                // because property-level replacements exist only on shape.
                var tick = new GovernorTickInputV03

                {

                    profile = t.profile, state = t.state,

                    requestedMode = shape.requestedMode, requests = shape.requests, environment = shape.environment,

                };



                var tree = TickTree(tick);

                AssertSameVerdict(tree, TickTyped(tick), "такт место " + i);

                if (!tree.ok) tickRefused++;

            }



        // Seed 5 makes the 300 multi-corruption ticks repeatable, and each tick gets 2 to 5
        // corruptions.
        var rng2 = new Random(5);



        for (int run = 0; run < 300; run++)

        {

            var t = SyntheticTick();

            var shape = Shape(t);



            for (int k = 0, n = 2 + rng2.Next(4); k < n; k++)

            {

                var slots = Slots(shape);

                var slot = slots[rng2.Next(slots.Count)];

                var corruptions = Corruptions(slot.Type).ToArray();

                slot.Set(corruptions[rng2.Next(corruptions.Length)](slot.Get()));

            }



            var tick = new GovernorTickInputV03

            {

                profile = t.profile, state = t.state,

                requestedMode = shape.requestedMode, requests = shape.requests, environment = shape.environment,

            };



            AssertSameVerdict(TickTree(tick), TickTyped(tick), "такт, несколько порч " + run);

        }



        TestContext.WriteLine("порченых тактов отклонено: " + tickRefused);

        // Minimum refusal counts show the corruptions reach the validation branches rather than
        // mostly passing.
        Assert.That(refused, Is.GreaterThan(1000));

        Assert.That(tickRefused, Is.GreaterThan(20));

    }



    /// <summary>
    /// 13 values, among them NaN, both infinities, negative zero and very large magnitudes. Each
    /// one replaces a double cell regardless of its old value.
    /// </summary>
    private static readonly double[] BadNumbers =

    {

        double.NaN, double.PositiveInfinity, double.NegativeInfinity,

        -1, -1e-300, 0, 0.5, 1.5, 2, 1e300, 4_294_967_296d, 9_007_199_254_740_992d, -0.0,

    };



    /// <summary>
    /// 14 replacements for string cells, the first of them null.
    /// </summary>
    private static readonly string[] BadStrings =

    {

        null!, "", " ", "-bad", "bad id", "Unknown", "Quiet", "Combat", "solid", "in", "warming",

        "renamed-id", "0", "durability-failure",

    };



    /// <summary>
    /// One cell: its declared type plus closures that read and write it in place.
    /// </summary>
    private sealed class Slot

    {

        public Type Type = null!;

        public Action<object> Set = null!;

        public Func<object> Get = null!;

    }



    /// <summary>
    /// Walks the graph depth-first. Every array element and every public writable instance property
    /// becomes a cell, listed before its children, so indexes stay fixed for a given shape.
    /// </summary>
    private static List<Slot> Slots(object root)

    {

        var slots = new List<Slot>();



        void Walk(object v)

        {

            if (v is Array a)

            {

                var e = a.GetType().GetElementType()!;



                for (int i = 0; i < a.Length; i++)

                {

                    int index = i;

                    // index is copied so each closure keeps its own position rather than the loop
                    // variable's final value.
                    slots.Add(new Slot { Type = e, Set = x => a.SetValue(x, index), Get = () => a.GetValue(index)! });



                    // Array elements are walked into unless they are null or strings. Properties
                    // below also skip value types.
                    if (a.GetValue(i) is { } item && item is not string)

                        Walk(item);

                }



                return;

            }



            foreach (var prop in v.GetType().GetProperties(Public).Where(p => p.CanWrite))

            {

                slots.Add(new Slot { Type = prop.PropertyType, Set = x => prop.SetValue(v, x), Get = () => prop.GetValue(v)! });



                if (prop.GetValue(v) is { } item && item is not string && !item.GetType().IsValueType)

                    Walk(item);

            }

        }



        Walk(root);

        return slots;

    }



    /// <summary>Способы, которыми ячейка такого типа портится: то, что противно схеме, и то, что ей безразлично.</summary>

    private static IEnumerable<Func<object, object>> Corruptions(Type t)

    {

        // double cells get one constant-returning function per entry in BadNumbers.
        if (t == typeof(double))

            return BadNumbers.Select<double, Func<object, object>>(n => _ => n);



        // Nullable doubles get five replacements, null among them.
        if (t == typeof(double?))

            return new double?[] { null, double.NaN, -1, 0, double.Epsilon }.Select<double?, Func<object, object>>(n => _ => n);



        if (t == typeof(string))

            return BadStrings.Select<string, Func<object, object>>(s => _ => s);



        // bool has a single corruption, the negation of the current value.
        if (t == typeof(bool))

            return new Func<object, object>[] { x => !(bool)x };



        if (t.IsArray)

        {

            var e = t.GetElementType()!;



            // Arrays get five corruptions: null, empty, one shorter, one longer, and one longer
            // with a trailing default element. A null current array is treated as empty.
            return new Func<object, object>[]

            {

                _ => null!,

                _ => Array.CreateInstance(e, 0),

                x => Resize((Array)x ?? Array.CreateInstance(e, 0), -1, e),

                x => Resize((Array)x ?? Array.CreateInstance(e, 0), +1, e),

                x => WithNull((Array)x ?? Array.CreateInstance(e, 0), e),

            };

        }



        // Any other type can only be replaced by null.
        return new Func<object, object>[] { _ => null! };

    }



    private static Array Resize(Array a, int delta, Type e)

    {

        // For example, length 3 with delta -1 keeps 2 elements. Length 2 with +1 copies both and
        // fills index 2 from element 0. Length 0 with +1 gives one null.
        int n = Math.Max(0, a.Length + delta);

        var r = Array.CreateInstance(e, n);



        for (int i = 0; i < n; i++)

            r.SetValue(i < a.Length ? a.GetValue(i) : a.Length == 0 ? null : CopyAs(a.GetValue(0)!, e), i);



        return r;

    }



    private static Array WithNull(Array a, Type e)

    {

        var r = Array.CreateInstance(e, a.Length + 1);

        // Array.Copy leaves the last position at the element type's default, which is null for
        // reference elements.
        Array.Copy(a, r, a.Length);

        return r;

    }



    private static object CopyAs(object value, Type t)

    {

        // Resolved by reflection as a nonpublic static generic method and closed over the element
        // type e.
        var m = typeof(GovernorSchemaV03).GetMethod("CopyReflective",

            BindingFlags.NonPublic | BindingFlags.Static)!.MakeGenericMethod(t);



        return m.Invoke(null, new[] { value })!;

    }



    // форма такта без профиля и состояния — только вход шага

    private static GovernorTickInputV03 Shape(GovernorTickInputV03 t) => new()

    {

        requestedMode = t.requestedMode, requests = t.requests, environment = t.environment,

    };



    /// <summary>
    /// Builds a tick from the synthetic governor profile and its initial state, requesting Normal
    /// mode with five modules, each asking for its rated power.
    /// </summary>
    private static GovernorTickInputV03 SyntheticTick()

    {

        var profile = F2SyntheticFlightProfiles.Governor();



        var requests = new[] { "svc-avionics", "prop-forward", "prop-reverse", "prop-lateral", "prop-yaw" }

            .Select(id => new ModuleRequestV03 { id = id, requestedW = F2SyntheticFlightProfiles.RatedW(id) })

            .ToArray();



        return new GovernorTickInputV03

        {

            profile = profile,

            state = F2SyntheticFlightProfiles.InitialState(profile),

            requestedMode = "Normal",

            requests = requests,

            environment = F2SyntheticFlightProfiles.Environment(),

        };

    }



    /// <summary>
    /// Reference tick verdict, which takes the tick's five parts as separate arguments.
    /// </summary>
    private static GovernorValidationResult<GovernorTickInputV03> TickTree(GovernorTickInputV03 t) =>

        GovernorSchemaV03.ValidateTickInputTrusted(t.profile, t.state, t.requestedMode, t.requests, t.environment);



    /// <summary>
    /// Typed tick verdict, called with the same arguments so the results can be compared directly.
    /// </summary>
    private static GovernorValidationResult<GovernorTickInputV03> TickTyped(GovernorTickInputV03 t) =>

        GovernorSchemaV03.ValidateTickInputTrustedTyped(t.profile, t.state, t.requestedMode, t.requests, t.environment);

}
