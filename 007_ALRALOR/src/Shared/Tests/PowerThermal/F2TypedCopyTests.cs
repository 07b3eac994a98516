/*
 * Checks that the typed copy GovernorSchemaV03.Copy produces the same value as CopyReflective,
 * compared bit by bit, and that the copy shares no object with its source. Values come from three
 * places: the fixture tick inputs and results, every step of the golden corpus, and random object
 * graphs built from the listed types. AssertSame compares two graphs recursively, Walk collects
 * the reference objects in a graph, and Random builds graphs through reflection. All three see
 * only public instance properties.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Text.Json;
using NUnit.Framework;
using ALRALOR.Shared.PowerThermal;
using ALRALOR.Shared.PowerThermal.Flight;
using ALRALOR.Shared.Tests.PowerThermal.F2Fixture;

namespace ALRALOR.Shared.Tests.PowerThermal;

/// <summary>
/// Типизированный путь <see cref="GovernorSchemaV03.Copy{T}"/> обязан совпасть
/// с отражательным путём <c>CopyReflective</c> на всяком объекте схемы:
/// из эталонных тиков, из золотого корпуса шагов и из случайных графов.
/// Значения сравниваются побитово: в схеме есть <c>double?</c> и вложенные
/// объекты, и типизированная копия обязана перенести скаляр побитово.
/// </summary>
public class F2TypedCopyTests
{
    /// <summary>
    /// The comparer, the graph walker and the generator all read only public instance properties,
    /// so state that is not public is never built or compared.
    /// </summary>
    private const BindingFlags Public = BindingFlags.Instance | BindingFlags.Public;
    /// <summary>
    /// These values catch copies that use == instead of copying bits: NaN never equals itself under
    /// ==, and -0.0 == 0.0 is true even though their bits differ.
    /// </summary>
    private static readonly double[] Specials =
        { double.NaN, double.PositiveInfinity, double.NegativeInfinity, -0.0, 0.0, double.Epsilon, double.MaxValue, double.MinValue, 1e-300, 1d / 3d };

    // Открытый обобщённый метод сверки — закрывается типом из списка.
    private static readonly MethodInfo CheckOf = typeof(F2TypedCopyTests).GetMethod(
        nameof(AssertTypedEqualsReflective), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!;

    /// <summary>
    /// Recursion order: nulls first, then the exact runtime type, then leaf values (string, double,
    /// bool), then arrays element by element, and any other object property by property. The path
    /// grows as it goes, for example "T05 input.Prop[2].Value".
    /// </summary>
    internal static void AssertSame(object? expected, object? actual, string path)
    {
        if (expected == null || actual == null)
        {
            // The check passes when both sides are null and fails when only one side is null.
            Assert.That(actual == null, Is.EqualTo(expected == null), path + ": null");
            return;
        }
        // Тип копии обязан быть точно тем, что у источника.
        Assert.That(actual.GetType(), Is.EqualTo(expected.GetType()), path + ": тип");
        // A boxed double? that has a value arrives here as a plain double, so it takes the double
        // case. A null double? was already handled above.
        switch (expected)
        {
            case string s:
                Assert.That((string)actual, Is.EqualTo(s), path);
                return;
            case double d:
                // Comparing the 64-bit patterns makes NaN equal to itself, and makes 0.0 (all bits
                // zero) differ from -0.0 (sign bit set).
                Assert.That(BitConverter.DoubleToInt64Bits((double)actual), Is.EqualTo(BitConverter.DoubleToInt64Bits(d)), path);
                return;
            case bool b:
                Assert.That((bool)actual, Is.EqualTo(b), path);
                return;
            case Array a:
                Assert.That(((Array)actual).Length, Is.EqualTo(a.Length), path + ": длина");
                for (int i = 0; i < a.Length; i++)
                    AssertSame(a.GetValue(i), ((Array)actual).GetValue(i), path + "[" + i + "]");
                return;
        }
        // Any other object is compared through its public instance properties, and the path gets
        // ".Name" added.
        foreach (var p in expected.GetType().GetProperties(Public))
            AssertSame(p.GetValue(expected), p.GetValue(actual), path + "." + p.Name);
    }

    /// <summary>
    /// Gathers every reachable reference object by identity, so two equal but separate objects are
    /// both kept. Strings and value types are skipped, so equal strings never count as sharing.
    /// When Add returns false the walk stops, which also ends cycles.
    /// </summary>
    private static HashSet<object> Walk(object? root)
    {
        var seen = new HashSet<object>(ReferenceEqualityComparer.Instance);
        void Go(object? v)
        {
            if (v == null || v is string || v.GetType().IsValueType || !seen.Add(v)) return;
            if (v is Array arr) { foreach (var e in arr) Go(e); return; }
            foreach (var p in v.GetType().GetProperties(Public)) Go(p.GetValue(v));
        }
        Go(root);
        return seen;
    }

    private static void AssertTypedEqualsReflective<T>(T value, string label)
    {
        T typed = GovernorSchemaV03.Copy(value);
        AssertSame(GovernorSchemaV03.CopyReflective(value), typed, label);
        AssertSame(value, typed, label + " (источник)");   // копия не перезаписала вход
        // чужого объекта в графе копии быть не должно
        var graph = Walk(value);
        // Intersects the copy's graph with the source's graph by reference and names the types of
        // any shared objects.
        Assert.That(Walk(typed).Where(graph.Contains).Select(x => x.GetType().Name).Distinct(),
            Is.Empty, label + ": копия делит объекты с источником");
    }

    // Произвольный граф по типу: сравнительный контроль типозависимого пути не
    // может опираться на покрытие фикстуры (класс без фикстур — слепое пятно).
    private static object? Random(Type t, System.Random rng, bool full, int depth = 0)
    {
        // Unless full, one string in six is null.
        if (t == typeof(string)) return full || rng.Next(6) != 0 ? "s" + rng.Next(1000) : null;
        // Full mode gives finite values in [1, 1e6+1). Otherwise one value in three is a special
        // and the rest lie in [-5e8, 5e8).
        if (t == typeof(double)) return full
                ? 1.0 + rng.NextDouble() * 1e6
                : rng.Next(3) == 0 ? Specials[rng.Next(Specials.Length)] : (rng.NextDouble() - 0.5) * 1e9;
        // double? reuses the double generator. Unless full, one value in three is null.
        if (t == typeof(double?)) return full || rng.Next(3) != 0 ? (object?)(double)Random(typeof(double), rng, full, depth)! : (double?)null;
        if (t == typeof(bool)) return full || rng.Next(2) == 0;
        if (t.IsArray)
        {
            // Full arrays have 1 to 3 elements and are never empty. Otherwise arrays have 0 to 3
            // elements, and each element is null with chance 1 in 8.
            var n = full ? 1 + rng.Next(3) : rng.Next(4);
            var arr = Array.CreateInstance(t.GetElementType()!, n);
            for (var i = 0; i < n; i++) arr.SetValue(!full && rng.Next(8) == 0 ? null : Random(t.GetElementType()!, rng, full, depth + 1), i);
            return arr;
        }
        // The root object (depth 0) is never null, which is why callers can apply ! to it. Nested
        // objects are null one time in ten.
        if (!full && depth > 0 && rng.Next(10) == 0) return null;   // null в графе — тот же путь копии
        // Needs a public parameterless constructor. Properties without a setter keep their default
        // values.
        var o = Activator.CreateInstance(t)!;
        foreach (var p in t.GetProperties(Public).Where(p => p.CanWrite))
            p.SetValue(o, Random(p.PropertyType, rng, full, depth + 1));
        return o;
    }

    /// <summary>
    /// Closes the generic check over t, so Copy&lt;T&gt; runs with the listed type itself and not
    /// with object.
    /// </summary>
    private static void CheckAs(Type t, object? value, string label) =>
        CheckOf.MakeGenericMethod(t).Invoke(null, new[] { value, label });

    [Category("LeftOut")]
    [Test]
    public void TypedCopyEqualsReflectionCopy()
    {
        // Counted once for each input, once for each result trio, once for each corpus step and
        // once for each random round.
        int count = 0;
        // 1) состояние входа и результата каждого эталонного сценария
        foreach (var name in Enumerable.Range(1, 39).Select(n => "T" + n.ToString("00")))
        {
            var spec = GovernorFixtureV03.Input(name);
            AssertTypedEqualsReflective(spec.state, name + " вход");
            count++;
            if (name is "T31" or "T35" or "T36") continue;   // провалы — сток/ошибка, state нет
            var result = GovernorKernelV03.Step(spec);
            AssertTypedEqualsReflective(result.state, name + " результат");
            // FirstOrDefault gives null when the ledger is empty, so a null value goes through the
            // same check.
            AssertTypedEqualsReflective(result.ledger.entries.FirstOrDefault(), name + " запись ledger");
            count++;
        }
        // 2) каждый шаг золотого корпуса: состояние после Fork, резервы, работа и
        //    перенос сверяются с отражательной копией
        var corpus = System.Text.Json.JsonSerializer.Deserialize<F2GoldenCorpus>(
            F2GoldenStepStreamTests.ReadGz("inputs.json.gz.bytes"), F2GoldenStepStreamTests.Json)!;
        // One ordinal cache is shared by every scenario and passed to F2GoldenRunner.Profile.
        var cache = new Dictionary<string, ALRALOR.Shared.PowerThermal.Flight.F2FlightProfile>(StringComparer.Ordinal);
        foreach (var scenario in corpus.scenarios)
            foreach (var entry in F2GoldenRunner.Run(scenario,
                F2GoldenRunner.Profile(corpus, scenario, cache)))
            {
                // A step without Result falls back to Finish. The Governor that gets checked is
                // the one taken from the Fork.
                var forked = (entry.Result != null ? entry.Result.Next : entry.Finish)!.Fork();
                AssertTypedEqualsReflective(forked.Governor, scenario.name + " шаг " + entry.Step);
                if (entry.Result != null)
                {
                    AssertTypedEqualsReflective(entry.Result.Reservations, scenario.name + " резервы " + entry.Step);
                    AssertTypedEqualsReflective(entry.Result.WorkJ, scenario.name + " работа " + entry.Step);
                    // перенос между окнами — поверхность схемы наравне с Governor
                    AssertTypedEqualsReflective(entry.Result.Next.Adapter.ResourceCarryKg, scenario.name + " перенос " + entry.Step);
                }
                count++;
            }
        // 3) случайные графы по тем же объектам (покрытие классов фикстуры не гарантированно)
        var rng = new System.Random(20261027);
        // A fixed seed makes any failure repeat. Each round checks one random GovernorStateV03,
        // plus every listed type and an array of it.
        for (int i = 0; i < 1000; i++)
        {
            AssertTypedEqualsReflective((GovernorStateV03)Random(typeof(GovernorStateV03), rng, false)!, "случайное " + i);
            foreach (var t in GovernorTypedCopyV03.Types)
            {
                CheckAs(t, Random(t, rng, false), "случайный " + t.Name + " " + i);
                // Random arrays may be empty or hold null elements, so those shapes of the copy
                // are covered too.
                CheckAs(t.MakeArrayType(), Random(t.MakeArrayType(), rng, false), "случайный " + t.Name + "[] " + i);
            }
            count++;
        }
        TestContext.WriteLine("сверено значений: " + count);
        // The fixtures add at most 39 + 36 and the random rounds add 1000, so the golden corpus
        // has to supply more than 4925 steps.
        Assert.That(count, Is.GreaterThan(6000));
    }

    [Test]
    public void TypedCopySharesNoReferences()
    {
        // копия не должна делить ни одного объекта с источником — проверяем ПОЛНЫМ графом
        var rng = new System.Random(7);
        foreach (var t in GovernorTypedCopyV03.Types)
            for (int i = 0; i < 20; i++)
            {
                // Full mode leaves nothing null or empty, so a shared reference cannot go unseen
                // behind a missing value.
                var value = Random(t, rng, true)!;
                Assert.That(GovernorTypedCopyV03.TryCopy(value, t, out var copy), Is.True, t.Name + ": типизированная копия");
                var graph = Walk(value);
                Assert.That(Walk(copy).Where(graph.Contains).Select(x => x.GetType().Name).Distinct(),
                    Is.Empty, t.Name + ": копия делит объекты с источником");
                // перезапись полей копии не должна задеть источник: он остаётся
                // равным отражательной копии, снятой до изменения
                var reflective = typeof(GovernorSchemaV03).GetMethod(nameof(GovernorSchemaV03.CopyReflective),
                    BindingFlags.NonPublic | BindingFlags.Static)!.MakeGenericMethod(t).Invoke(null, new[] { value })!;
                // Every writable double in the copy's non-array objects is set to -1.5. Full
                // values are at least 1, so if anything were shared, the source would change and
                // no longer match the snapshot taken before.
                foreach (var o in Walk(copy).Where(o => o is not Array))
                    foreach (var p in o.GetType().GetProperties(Public).Where(p => p.CanWrite && p.PropertyType == typeof(double)))
                        p.SetValue(o, -1.5);
                AssertSame(reflective, value, t.Name + ": источник после изменения копии");
            }
    }

    [Test]
    public void TypedCopyCoversEveryProperty()
    {
        // каждое свойство каждого типа из списка обязано переноситься копией
        var rng = new System.Random(11);
        foreach (var t in GovernorTypedCopyV03.Types)
        {
            var value = Random(t, rng, true)!;
            Assert.That(GovernorTypedCopyV03.TryCopy(value, t, out var copy), Is.True, t.Name);
            foreach (var p in t.GetProperties(Public))
            {
                // Random fills only writable properties, so a read-only property would hold its
                // default on both sides and go unnoticed. It is therefore required to be writable.
                Assert.That(p.CanWrite, Is.True, t.Name + "." + p.Name + ": свойство только для чтения — копия его не перенесёт");
                AssertSame(p.GetValue(value), p.GetValue(copy), t.Name + "." + p.Name);
            }
        }
        // каждый ссылочный тип свойства обязан быть в списке типизированных копий
        var listed = new HashSet<Type>(GovernorTypedCopyV03.Types);
        foreach (var t in GovernorTypedCopyV03.Types)
            foreach (var p in t.GetProperties(Public))
            {
                // For an array property the element type is checked. Value types, double? and
                // string are excluded because they need no listed copier.
                var inner = p.PropertyType.IsArray ? p.PropertyType.GetElementType()! : p.PropertyType;
                if (inner.IsClass && inner != typeof(string))
                    Assert.That(listed.Contains(inner), Is.True, t.Name + "." + p.Name + ": тип " + inner.Name + " не в списке типизированных копий");
            }
    }
}
