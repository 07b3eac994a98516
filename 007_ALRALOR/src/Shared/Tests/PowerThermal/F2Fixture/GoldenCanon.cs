/*
 * Turns flight step results and states into canonical text of "name=value" lines, hashes that text
 * with SHA-256, and runs golden scenarios to produce or check those hashes. Value renders any
 * value deterministically: floats and doubles by bit pattern, enums by type name and number,
 * dictionaries by sorted key, and other objects by their public members in ordinal name order.
 * F2GoldenRunner.Run replays a scenario step by step. It decodes the context and the boundary
 * states from the step records and sends steps through an F2ReplayChain while replay mode is open.
 * It yields an entry for each step, plus a finish entry whenever a chain closes. Compare checks
 * each entry's digest against 64-character slices of the expected string and stops a scenario at
 * its first mismatch; HashesAll builds that expected data.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using ALRALOR.Shared.Physics;
using ALRALOR.Shared.PowerThermal;
using ALRALOR.Shared.PowerThermal.Flight;

namespace ALRALOR.Shared.Tests.PowerThermal.F2Fixture
{
    /// <summary>Канон эталона: каждое поле шага выговаривается по одной таблице <see cref="Step"/>,
    /// хэш — sha256 канонического текста.</summary>
    public static class F2GoldenCanon
    {
        public const string FieldListVersion = "f2-golden-step/1";

        /// <summary>Поля шага и их порядок — тот же, что в <see cref="Step"/>.</summary>
        public static readonly string[] StepFields =
        {
            "next.shipInstanceId", "next.kinematics", "next.massKg", "next.inertiaKgm2",
            "next.governor", "next.adapter", "next.durability",
            "effort", "commandThrust", "commandStrafeX", "commandStrafeY", "commandYawInput",
            "alphaEffRadPerSec2", "startMassKg", "grants", "actualJ", "workJ", "limits", "demandJ",
            "reservations", "lawEvaluations", "probeEffort", "governorTick",
        };

        /// <summary>
        /// Writes one line per name in StepFields, in that order; adding, removing or reordering a
        /// line changes every step hash.
        /// </summary>
        public static string Step(F2FlightStepResult r)
        {
            var b = new StringBuilder();
            void Put(string name, string value)
            {
                b.Append(name).Append('=').Append(value).Append('\n');
            }

            Put("next.shipInstanceId", Value(r.Next.ShipInstanceId));
            Put("next.kinematics", Value(r.Next.Kinematics));
            Put("next.massKg", Value(r.Next.MassKg));
            Put("next.inertiaKgm2", Value(r.Next.InertiaKgm2));
            // The governor is taken from a fork of Next, the same way State and F2GoldenCodec.Node
            // read it.
            Put("next.governor", Value(r.Next.Fork().Governor));
            Put("next.adapter", Value(r.Next.Adapter));
            Put("next.durability", Value(r.Next.Durability));
            Put("effort", Value(r.Effort));
            Put("commandThrust", Value(r.CommandThrust));
            Put("commandStrafeX", Value(r.CommandStrafeX));
            Put("commandStrafeY", Value(r.CommandStrafeY));
            Put("commandYawInput", Value(r.CommandYawInput));
            Put("alphaEffRadPerSec2", Value(r.AlphaEffRadPerSec2));
            Put("startMassKg", Value(r.StartMassKg));
            Put("grants", Value(r.Grants));
            Put("actualJ", Value(r.ActualJ));
            Put("workJ", Value(r.WorkJ));
            Put("limits", Value(r.Limits));
            Put("demandJ", Value(r.DemandJ));
            Put("reservations", Value(r.Reservations));
            Put("lawEvaluations", Value(r.LawEvaluations));
            Put("probeEffort", Value(r.ProbeEffort));
            Put("governorTick", Value(r.Governor));
            return b.ToString();
        }

        /// <summary>
        /// Finish lines carry the prefix "finish", for example "finish.massKg=f…".
        /// </summary>
        public static string Finish(F2FlightState s) => State("finish", s);

        public static string State(string prefix, F2FlightState s)
        {
            // A null state becomes the single line "finish=null" (or whatever the prefix is).
            if (s == null) return prefix + "=null\n";
            return prefix + ".shipInstanceId=" + Value(s.ShipInstanceId) + "\n" +
                prefix + ".kinematics=" + Value(s.Kinematics) + "\n" +
                prefix + ".massKg=" + Value(s.MassKg) + "\n" +
                prefix + ".inertiaKgm2=" + Value(s.InertiaKgm2) + "\n" +
                prefix + ".governor=" + Value(s.Fork().Governor) + "\n" +
                prefix + ".adapter=" + Value(s.Adapter) + "\n" +
                prefix + ".durability=" + Value(s.Durability) + "\n";
        }

        /// <summary>
        /// Lowercase hex of the 32-byte digest, always 64 characters; Compare slices the expected
        /// hash string on that width.
        /// </summary>
        public static string Sha256(string text)
        {
            using var sha = SHA256.Create();
            return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(text))
                .Select(x => x.ToString("x2", CultureInfo.InvariantCulture)));
        }

        /// <summary>Детерминированное выговаривание значения канона: float и double — битами,
        /// словарь — по отсортированному ключу, запись — по имени поля, массив — по порядку.</summary>
        public static string Value(object v) => Value(v, 0);

        /// <summary>
        /// Nesting deeper than 40 levels throws. The order of type tests matters: string and
        /// IDictionary come before IEnumerable, because both also implement IEnumerable.
        /// </summary>
        private static string Value(object v, int depth)
        {
            if (depth > 40) throw new InvalidOperationException("канон: слишком глубокое вложение");
            if (v == null) return "null";
            if (v is string s) return GovernorCanonicalV03.Json(s);
            if (v is bool b) return b ? "true" : "false";
            // Float bits in decimal after "f"; 1.0f gives "f1065353216".
            if (v is float f) return "f" + BitConverter.SingleToInt32Bits(f).ToString(CultureInfo.InvariantCulture);
            // Double bits in decimal after "d"; 1.0 gives "d4607182418800017408".
            if (v is double d) return "d" + BitConverter.DoubleToInt64Bits(d).ToString(CultureInfo.InvariantCulture);
            // An enum is written as its type name plus its numeric value; a member with value 2 of
            // an enum type Mode gives "Mode:2".
            if (v is Enum e) return e.GetType().Name + ":" + Convert.ToInt64(e, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
            // Integer types get an "i" prefix, so 5 becomes "i5" whatever its width.
            if (v is int || v is long || v is uint || v is ulong || v is short || v is ushort || v is byte || v is sbyte)
                return "i" + Convert.ToString(v, CultureInfo.InvariantCulture);
            // Keys are compared by their invariant string form and sorted ordinally. The value is
            // fetched through Key, which finds the original key object. Two keys with the same
            // string form both resolve to the first one found.
            if (v is IDictionary map)
                return "{" + string.Join(",", map.Keys.Cast<object>().Select(k => Convert.ToString(k, CultureInfo.InvariantCulture)).OrderBy(k => k, StringComparer.Ordinal)
                    .Select(k => GovernorCanonicalV03.Json(k) + ":" + Value(map[Key(map, k)], depth + 1))) + "}";
            // Any other sequence keeps its enumeration order, and each element is rendered
            // recursively.
            if (v is IEnumerable list)
                return "[" + string.Join(",", list.Cast<object>().Select(x => Value(x, depth + 1))) + "]";

            // Any other object is rendered from its public instance fields and, for reference
            // types only, its readable non-indexed properties. Members are sorted by name and
            // written as name:value, without quotes around the name. An exception thrown by a
            // property getter propagates to the caller.
            var t = v.GetType();
            var members = new List<KeyValuePair<string, object>>();
            foreach (var p in t.GetFields(BindingFlags.Instance | BindingFlags.Public))
                members.Add(new KeyValuePair<string, object>(p.Name, p.GetValue(v)));
            if (!t.IsValueType)
                foreach (var p in t.GetProperties(BindingFlags.Instance | BindingFlags.Public))
                    if (p.CanRead && p.GetIndexParameters().Length == 0)
                        members.Add(new KeyValuePair<string, object>(p.Name, p.GetValue(v)));
            return "{" + string.Join(",", members.OrderBy(m => m.Key, StringComparer.Ordinal)
                .Select(m => m.Key + ":" + Value(m.Value, depth + 1))) + "}";
        }

        /// <summary>
        /// Does a linear search over the keys for each lookup, so rendering a dictionary costs time
        /// quadratic in its size.
        /// </summary>
        private static object Key(IDictionary map, string text)
            => map.Keys.Cast<object>().First(k => Convert.ToString(k, CultureInfo.InvariantCulture) == text);
    }

    /// <summary>
    /// A record of the run: a non-null Result marks a step entry, and otherwise Finish holds the
    /// state at which a replay chain closed.
    /// </summary>
    public sealed class F2GoldenEntry
    {
        /// <summary>
        /// Index into scenario.steps; the finish entry written at the end of a run uses
        /// steps.Length.
        /// </summary>
        public int Step;
        public F2FlightStepResult Result;   // null — финишная запись
        public F2FlightState Finish;        // состояние при закрытии цепочки

        /// <summary>
        /// Recomputed on every access; Hashes reads it only once per entry.
        /// </summary>
        public string Canonical
            => Result != null ? F2GoldenCanon.Step(Result) : F2GoldenCanon.Finish(Finish);
    }

    /// <summary>Прогон сценариев эталона поверх <see cref="F2FlightStep.Step"/>. На якоре replay шаг идёт
    /// через <see cref="F2ReplayChain"/>; хэши считаются по всем полям канонической строки шага.</summary>
    public static class F2GoldenRunner
    {
        /// <returns>расхождения; записей прогнано — по сумме сценариев эталона.</returns>
        public static List<string> Compare(F2GoldenCorpus corpus, F2GoldenHashes golden, out int entries)
        {
            var report = new List<string>();
            var cache = new Dictionary<string, F2FlightProfile>(StringComparer.Ordinal);
            entries = 0;
            // Scenario names must match in the same order; otherwise the report has a single line,
            // nothing is run, and entries stays 0.
            if (!golden.scenarios.Select(s => s.name).SequenceEqual(corpus.scenarios.Select(s => s.name)))
            {
                report.Add("состав сценариев эталона ≠ корпуса");
                return report;
            }
            foreach (F2GoldenScenario scenario in corpus.scenarios)
            {
                // Single throws when the golden data holds no scenario, or more than one, with
                // this name.
                F2GoldenScenarioHashes expected = golden.scenarios.Single(s => s.name == scenario.name);
                F2FlightProfile profile = Profile(corpus, scenario, cache);
                int written = 0;
                bool stopped = false;
                foreach (F2GoldenEntry e in Run(scenario, profile))
                {
                    string canonical = e.Canonical;
                    // Entry n is checked against characters 64n to 64n+64. For example, a
                    // 128-character string covers two entries, and a third entry is compared with
                    // "—", which never equals a digest and so counts as a mismatch.
                    string actual = written * 64 + 64 <= expected.hashes.Length
                        ? expected.hashes.Substring(written * 64, 64) : "—";
                    if (F2GoldenCanon.Sha256(canonical) != actual)
                    {
                        // Full text exists only for finish entries and entries flagged ev; for any
                        // other entry Diff gets null.
                        F2GoldenFull full = expected.full?.FirstOrDefault(f => f.entry == written);
                        report.Add($"{scenario.name} запись {written} (шаг {e.Step}): {Diff(full?.text, canonical)}");
                        // Only the first mismatch per scenario is reported. written is not
                        // incremented, so entries counts only matching entries, and the count
                        // check below is skipped.
                        stopped = true;
                        break;
                    }
                    written++;
                }
                entries += written;
                // Reached when a run produces fewer entries than expected; extra entries already
                // fail at "—".
                if (!stopped && written * 64 != expected.hashes.Length)
                    report.Add($"{scenario.name}: записей {written} ≠ эталон {expected.hashes.Length / 64}");
            }
            return report;
        }

        /// <summary>Все хэши эталона. Полные строки сохраняются на финишных записях и на шагах,
        /// помеченных ev.</summary>
        public static F2GoldenScenarioHashes[] HashesAll(F2GoldenCorpus corpus)
        {
            // One cache is shared by all scenarios, so each package is parsed only once.
            var cache = new Dictionary<string, F2FlightProfile>(StringComparer.Ordinal);
            return corpus.scenarios.Select(s => Hashes(s, Run(s, Profile(corpus, s, cache)).ToList())).ToArray();
        }

        public static F2GoldenScenarioHashes Hashes(F2GoldenScenario scenario, List<F2GoldenEntry> entries)
        {
            // текст шага вычисляется ОДИН раз: он же и хэшируется, и (на источниках) льётся целиком
            var texts = entries.Select(e => e.Canonical).ToList();
            var full = new List<F2GoldenFull>();
            for (int i = 0; i < entries.Count; i++)
                if (entries[i].Result == null || scenario.steps[entries[i].Step].ev)
                    full.Add(new F2GoldenFull { entry = i, text = texts[i] });
            return new F2GoldenScenarioHashes
            {
                name = scenario.name,
                hashes = string.Concat(texts.Select(F2GoldenCanon.Sha256)),
                full = full.ToArray(),
            };
        }

        /// <summary>Расхождение в терминах полей шага: имена полей, чьи строки в двух канонах различаются.</summary>
        public static string Diff(string expected, string actual)
        {
            // Null means no full expected text was stored for this entry.
            if (expected == null) return "хэш отличается (полной строки на этой записи нет)";
            string[] a = expected.Split('\n'), b = actual.Split('\n');
            // A field name is the text before the first '='. For each name, the first line
            // starting with that name plus '=' is compared in both texts. A name found in only one
            // text compares against null and is listed. For example, if only the mass line
            // differs, the result is "поля: next.massKg".
            var names = a.Concat(b).Select(l => l.Split('=')[0]).Distinct()
                .Where(n => n.Length > 0);
            return "поля: " + string.Join(", ", names.Where(n =>
                a.FirstOrDefault(l => l.StartsWith(n + "=", StringComparison.Ordinal)) !=
                b.FirstOrDefault(l => l.StartsWith(n + "=", StringComparison.Ordinal))));
        }

        /// <summary>parity-сценарий — профиль вектора; иначе — разобранный пакет, кэшированный по ключу.</summary>
        public static F2FlightProfile Profile(F2GoldenCorpus corpus, F2GoldenScenario scenario,
            Dictionary<string, F2FlightProfile> cache)
        {
            // Parity scenarios build a fresh profile from their vectors and do not use the cache.
            if (scenario.hasParity) return F2ParityTrace.Profile(scenario.parity);
            if (!cache.TryGetValue(scenario.package, out F2FlightProfile profile))
            {
                // Single throws when the package key is missing or duplicated; only the Flight
                // part of the parsed qualification package is kept.
                F2GoldenPackage p = corpus.packages.Single(x => x.key == scenario.package);
                profile = F2ShipProfilePackage.Parse(F2JsonTree.Parse(p.text), F2ProfileUse.Qualification).Flight;
                cache[scenario.package] = profile;
            }
            return profile;
        }

        /// <summary>Прогон сценария от нулевого состояния. Контекст и состояние сохраняют прежнее значение,
        /// если шаг их не несёт; шаг с режимом границы декодирует новое состояние, а режим replay открывает
        /// цепочку <see cref="F2ReplayChain"/>, которая закрывается финишной записью.</summary>
        public static IEnumerable<F2GoldenEntry> Run(F2GoldenScenario scenario, F2FlightProfile profile)
        {
            // An iterator: nothing runs until it is enumerated, exceptions appear during
            // enumeration, and each new enumeration restarts from a null state.
            F2FlightStepInput context = null;
            F2FlightState state = null;
            F2ReplayChain chain = null;
            for (int k = 0; k < scenario.steps.Length; k++)
            {
                F2GoldenStep step = scenario.steps[k];
                // A step without context cells keeps the previous context.
                if (step.c != null && step.c.Length > 0)
                    context = F2GoldenCodec.Context(step.c, profile);
                if (!string.IsNullOrEmpty(step.mode))
                {
                    // A new boundary first closes any open chain, yielding its finish entry under
                    // the current step index, before the new state is decoded.
                    if (chain != null)
                    {
                        yield return new F2GoldenEntry { Step = k, Finish = chain.Finish() };
                        chain = null;
                    }
                    state = Decode(step, profile, context);
                    if (step.mode == "replay") chain = F2ReplayChain.Begin(profile, state);
                }
                // So the first step must carry both context cells and a boundary mode, or the run
                // throws.
                if (context == null || state == null)
                    throw new InvalidOperationException($"{scenario.name}: шаг {k} без C или S");
                var input = new F2FlightStepInput
                {
                    Profile = profile,
                    State = chain != null ? chain.Current : state,
                    ExpectedShipInstanceId = context.ExpectedShipInstanceId,
                    Pilot = F2GoldenCodec.Pilot(step.p),
                    Ttx = context.Ttx,
                    CPrime = context.CPrime,
                    DeltaTime = context.DeltaTime,
                    Environment = context.Environment,
                    RequestedMode = context.RequestedMode,
                };
                F2FlightStepResult r = chain != null ? chain.Step(input) : F2FlightStep.Step(input);
                yield return new F2GoldenEntry { Step = k, Result = r };
                // Without a new boundary, the next step starts from this step's resulting state.
                state = r.Next;
            }
            // A chain still open when the steps run out is closed with a finish entry indexed
            // steps.Length.
            if (chain != null) // конец прогона — финишная запись цепочки
                yield return new F2GoldenEntry { Step = scenario.steps.Length, Finish = chain.Finish() };
        }

        public static F2FlightState Decode(F2GoldenStep step, F2FlightProfile profile, F2FlightStepInput context)
        {
            // Duplicate field names make ToDictionary throw; a missing massKg, inertiaKgm2 or
            // shipInstanceId throws KeyNotFoundException.
            var f = step.s.ToDictionary(x => x.name, x => x.bits, StringComparer.Ordinal);
            var kin = F1TerminalLaw.Decode<ShipKinematicState>(step.s, "kin");
            float mass = Bits(f["massKg"]), inertia = Bits(f["inertiaKgm2"]);
            string id = f["shipInstanceId"];
            object node = F2JsonTree.Parse(step.node);
            // In plain mode, governor, adapter and durability come from the checkpoint JSON, and
            // kinematics, mass, inertia and id come from the state cells.
            if (step.mode == "plain")
            {
                F2ShipCheckpointV1 cp = F2ShipCheckpointV1.Read(node, profile);
                return new F2FlightState
                {
                    ShipInstanceId = id, Kinematics = kin, MassKg = mass, InertiaKgm2 = inertia,
                    Adapter = cp.Adapter, Durability = cp.Durability, Governor = cp.Governor,
                };
            }
            // Any mode other than plain, anchor or replay throws a FormatException; anchor and
            // replay both decode through F2OwnerAnchor.Read with the context's base mass,
            // environment and requested mode.
            if (step.mode != "anchor" && step.mode != "replay")
                throw new FormatException("режим границы: " + step.mode);
            return F2OwnerAnchor.Read(id, 1, 1, 1, 1, kin, mass, inertia,
                context.Ttx.BaseMassKg, context.Environment, context.RequestedMode, true,
                node, profile).ToFlightState();
        }

        /// <summary>
        /// Same 32-bit reinterpretation as the float reader in F2GoldenCodec.Context.
        /// </summary>
        private static float Bits(string bits)
            => BitConverter.Int32BitsToSingle(int.Parse(bits, CultureInfo.InvariantCulture));
    }
}
