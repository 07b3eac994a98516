/*
 * Checks the ship checkpoint codec and its initializer. Fresh and Rich build samples from one
 * production profile. Json and RoundTrip push a sample through canonical JSON text and back
 * through Read, with equal strings standing for equal checkpoints. CorruptForms supplies
 * single-rule edits that are applied to two separately parsed trees, so the verdict of Read can be
 * compared with ReferenceRead, which checks the parts one by one. The remaining tests mutate
 * copies, flight states and anchors and compare against a JSON snapshot taken before.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using NUnit.Framework;
using ALRALOR.Shared.PowerThermal;
using ALRALOR.Shared.PowerThermal.Flight;
using ALRALOR.Shared.Tests.PowerThermal.F2Fixture;

namespace ALRALOR.Shared.Tests.PowerThermal
{
    /// <summary>
    /// Канонический checkpoint корабля F. приложение 7, спецификация 12.2, 12.3:
    /// образ памяти грузится только целиком; повреждённый образ не гасится значениями
    /// по умолчанию.
    /// </summary>
    public class F2ShipCheckpointTests
    {
        /// <summary>
        /// Instance id passed to the initializer by Fresh; its derived seed is pinned by
        /// SeedVectorPrimary.
        /// </summary>
        private const string InstanceId = "personal:primary";
        /// <summary>
        /// Recorded InstanceSeed(InstanceId). It is a literal rather than a computed value, so any
        /// change to seed derivation fails InitializerFromProfileAndSeedVector even if the Fnv
        /// helper is changed to match.
        /// </summary>
        private const uint SeedVectorPrimary = 1557722321u;

        /// <summary>
        /// Shared by Profile and Fresh, so the fuel and charge in the initial governor state come
        /// from the same options the profile was built with.
        /// </summary>
        private static readonly F2SyntheticFlightProfiles.ProductionOptions Po =
            new F2SyntheticFlightProfiles.ProductionOptions { WithCooler = false };

        /// <summary>
        /// Each call builds a new profile from the same fixed arguments; d is handed to
        /// ProductionFlight as is, null included.
        /// </summary>
        private static F2FlightProfile Profile(F2SyntheticFlightProfiles.DurabilityOptions d = null)
            => F2SyntheticFlightProfiles.ProductionFlight(Po, 0.9, 1.0, 0.0, d);

        /// <summary>
        /// Create derives a seed itself and passes it to the lambda, which builds the initial
        /// governor state with that seed as RngSeed. As InitializerFromProfileAndSeedVector shows,
        /// docked true records now as the hangar anchor, while false leaves the anchor null.
        /// </summary>
        private static F2ShipCheckpointV1 Fresh(F2FlightProfile profile, bool docked = false,
            long now = 1761000000000L)
        {
            return F2ShipCheckpointInitializer.Create(profile, seed =>
                F2SyntheticFlightProfiles.InitialState(profile.Governor, new F2SyntheticFlightProfiles.Options
                {
                    FuelKg = Po.FuelKg,
                    ChargeJ = Po.ChargeJ,
                    RngSeed = seed,
                }), InstanceId, docked, now);
        }

        /// <summary>
        /// Tests compare checkpoints by this string, so bit-level differences in any member show up
        /// as string differences.
        /// </summary>
        private static string Json(F2ShipCheckpointV1 c)
            => F2ShipCheckpointV1.CanonicalJson(c.ToTree());

        /// <summary>
        /// Goes through text and F2JsonTree.Parse rather than handing the tree over, so number
        /// formatting and parsing are part of what is checked.
        /// </summary>
        private static F2ShipCheckpointV1 RoundTrip(F2ShipCheckpointV1 c, F2FlightProfile profile)
            => F2ShipCheckpointV1.Read(F2JsonTree.Parse(Json(c)), profile);

        /// <summary>
        /// A missing key throws KeyNotFoundException and a non-object value throws
        /// InvalidCastException, so a wrong path fails loudly instead of editing nothing.
        /// </summary>
        internal static Dictionary<string, object> Member(Dictionary<string, object> t, string key)
            => (Dictionary<string, object>)t[key];

        /// <summary>
        /// Always indexes into the governor member; for example, Element(t, "resourceMassKg", 0) is
        /// the first resource entry of the governor.
        /// </summary>
        internal static Dictionary<string, object> Element(Dictionary<string, object> t, string array, int i)
            => (Dictionary<string, object>)((object[])Member(t, "governor")[array])[i];

        /// <summary>
        /// Docked sample whose values would change under a lossy codec: a negative remainder with
        /// 17 significant digits, an rng state just under the uint maximum, subnormal
        /// double.Epsilon, double.MaxValue, negative zero, an anchor of 2^53−1 (the largest integer
        /// below which every integer is exact in a double), one queued damage entry and a
        /// high-water of 3.
        /// </summary>
        private static F2ShipCheckpointV1 Rich(F2FlightProfile profile)
        {
            var c = Fresh(profile, true);
            c.Governor.shipEnergyRemainderJ = -1.2345678901234567e-7;
            c.Governor.tickIndex = 4096.0;
            c.Governor.rng.state = 0xFFFFFFFE;
            c.Governor.cumulativeServiceInputs.electricalJ = double.Epsilon;
            c.Adapter.GeneratorLatched = true;
            c.Adapter.ResourceCarryKg = new[]
            {
                new ResourceAmountV03 { id = "fuel-main", massKg = double.Epsilon },
            };
            // The wear values set here survive the QueueDamage reassignment below, which
            // RoundTripIsBitExact confirms by reading them back, so the new durability state
            // carries them.
            var wear = c.Durability.Module(F2SyntheticFlightProfiles.Forward);
            wear.OperationEquivalentS = double.MaxValue;
            wear.FailureAccumulatorS = -0.0;
            wear.RngDraws = 7;
            // QueueDamage returns the state and does not change c in place, so the result must be
            // assigned back; the 0.25 reappears as the single PendingDamage entry.
            c.Durability = F2ModuleDurability.QueueDamage(c.Durability, profile.Durability,
                F2SyntheticFlightProfiles.Forward, 0.25);
            c.Durability.IntentHighWater = 3;
            c.Lifecycle.HangarAnchorUnixMs = 9007199254740991L;
            return c;
        }

        [Test]
        public void RoundTripIsBitExact()
        {
            var profile = Profile();
            var c = Rich(profile);
            // Validate runs first so the round trip is checked on a checkpoint the model itself
            // accepts.
            c.Validate(profile);
            var back = RoundTrip(c, profile);
            Assert.That(Json(back), Is.EqualTo(Json(c)), "decode(encode(x)) — тот же канонический JSON");
            // значения, сравнение с допуском их бы не отличило:
            var sign = BitConverter.DoubleToInt64Bits(back.Durability.Module(
                F2SyntheticFlightProfiles.Forward).FailureAccumulatorS);
            Assert.That(sign, Is.EqualTo(BitConverter.DoubleToInt64Bits(-0.0)), "−0 сохраняется");
            Assert.That(back.Adapter.ResourceCarryKg[0].massKg, Is.EqualTo(double.Epsilon),
                "субнормальное");
            Assert.That(back.Durability.Module(F2SyntheticFlightProfiles.Forward)
                .OperationEquivalentS, Is.EqualTo(double.MaxValue));
            Assert.That(back.Governor.shipEnergyRemainderJ, Is.EqualTo(-1.2345678901234567e-7),
                "ненулевой остаток энергии");
            Assert.That(back.Governor.cumulativeServiceInputs.electricalJ,
                Is.EqualTo(double.Epsilon));
            Assert.That(
                back.Durability.PendingDamage.Single().DeltaR,
                Is.EqualTo(0.25), "очередь повреждений C");
            Assert.That(back.Durability.IntentHighWater, Is.EqualTo(3), "high-water намерений C");
            Assert.That(back.Lifecycle.HangarAnchorUnixMs, Is.EqualTo(9007199254740991L));
            Assert.That(back.Adapter.GeneratorLatched, Is.True);
            Assert.That(back.Governor.rng.state, Is.EqualTo((double)0xfffffffe));
            // Compares the governor through its own schema encoder as well, so the governor round
            // trip does not depend on the wrapper's serialization alone.
            Assert.That(
                F2ShipCheckpointV1.CanonicalJson(
                    GovernorSchemaV03.Encode(back.Governor)),
                Is.EqualTo(F2ShipCheckpointV1.CanonicalJson(GovernorSchemaV03.Encode(c.Governor))));
        }

        [Test]
        public void ClosedSetAndCrossChecks()
        {
            var profile = Profile();
            var c = Fresh(profile);

            // Each call parses a new tree from c, so edits never accumulate between assertions.
            // Assert.Catch fails the test unless Read throws F2FlightRefusalException or a
            // subtype, and the code of that refusal is returned.
            string Code(Action<Dictionary<string, object>> edit)
            {
                var tree = (Dictionary<string, object>)F2JsonTree.Parse(Json(c));
                edit(tree);
                return Assert.Catch<F2FlightRefusalException>(() => F2ShipCheckpointV1.Read(tree, profile))!.Code;
            }

            Assert.That(Code(t => t["extra"] = 1.0), Is.EqualTo("INVALID_CHECKPOINT"), "лишнее поле");
            Assert.That(Code(t => t.Remove("lifecycle")), Is.EqualTo("INVALID_CHECKPOINT"), "пропущенный член");
            Assert.That(Code(t => t["version"] = "f2-ship-checkpoint/2"), Is.EqualTo("INVALID_CHECKPOINT"), "будущая версия узла");

            // PROFILE_MISMATCH — узел создан на другом профиле: revision согласована
            // повсюду (верх, ядро, C и adapter 12.3), ловится сверкой профиля (9.4)
            Assert.That(Code(t =>
            {
                // All four revisions are changed together, so the node agrees with itself but
                // names another revision; the result is PROFILE_MISMATCH.
                t["profileRevision"] = "other";
                foreach (var member in new[] { "governor", "adapter", "durability" })
                    Member(t, member)["profileRevision"] = "other";
            }), Is.EqualTo("PROFILE_MISMATCH"), "чужая revision согласованного узла");

            // Changing one revision at a time yields MEMBERS_MISMATCH even when the top-level
            // value also differs from the profile, so member agreement takes precedence over the
            // profile comparison.
            Assert.That(Code(t => t["profileRevision"] = "other"), Is.EqualTo("MEMBERS_MISMATCH"), "revision верха расходится с членами");
            Assert.That(Code(t => Member(t, "adapter")["profileRevision"] = "other"), Is.EqualTo("MEMBERS_MISMATCH"), "revision adapter");
            Assert.That(Code(t => Member(t, "durability")["profileRevision"] = "other"), Is.EqualTo("MEMBERS_MISMATCH"), "revision узла C");
            Assert.That(Code(t => Member(t, "governor")["profileRevision"] = "other"), Is.EqualTo("MEMBERS_MISMATCH"), "revision ядра");
            // Version strings of adapter and durability are refused with their own codes, not
            // PROFILE_MISMATCH.
            Assert.That(Code(t => Member(t, "adapter")["version"] = "broken"), Is.EqualTo("ADAPTER_STATE_MISMATCH"), "версия adapter — правило без профиля");
            Assert.That(Code(t => Member(t, "durability")["version"] = "broken"),
                Is.EqualTo("DURABILITY_REVISION_MISMATCH"), "версия узла C — правило без профиля");
            Assert.That(Code(t => Member(t, "governor")["shipEnergyJ"] = -1.0), Is.EqualTo("INVALID_STATE"), "ядро проходит ReadState");
            // The hangar anchor must be a non-negative whole number: both -1.0 and 1.5 are
            // refused.
            Assert.That(Code(t => Member(t, "lifecycle")["hangarAnchorUnixMs"] = -1.0),
                Is.EqualTo("INVALID_LIFECYCLE_STATE"), "отрицательная отметка");
            Assert.That(Code(t => Member(t, "lifecycle")["hangarAnchorUnixMs"] = 1.5),
                Is.EqualTo("INVALID_LIFECYCLE_STATE"), "дробная отметка");
            Assert.That(Code(t => Member(t, "lifecycle")["clockPolicyVersion"] = "f2-clock/standby/1"),
                Is.EqualTo("INVALID_LIFECYCLE_STATE"), "неизвестная политика часов");
            // The governor's Forward module claims a durability stop that the durability node does
            // not record. Either code is accepted because the governor reader may reject the state
            // before the cross-check runs.
            Assert.That(Code(t =>
            {
                var modules = (object[])Member(t, "governor")["moduleStateById"];
                var fwd = (Dictionary<string, object>)modules.Single(m =>
                    (string)((Dictionary<string, object>)m)["id"] == F2SyntheticFlightProfiles.Forward);
                fwd["durabilityStopped"] = true;
            }), Is.EqualTo("DURABILITY_PROJECTION_MISMATCH").Or.EqualTo("INVALID_STATE"),
                "проекция износа в ядре");

            // Built from different arguments but with the same revision; its acceptance at the end
            // shows that the profile match does not reject this checkpoint.
            var other = F2SyntheticFlightProfiles.ProductionFlight(
                new F2SyntheticFlightProfiles.ProductionOptions { WithCooler = false },
                0.9, 1.0, 0.0,
                new F2SyntheticFlightProfiles.DurabilityOptions());
            // c.ToTree() is passed without going through text, so this refusal comes from the
            // revision comparison alone.
            var ex = Assert.Catch<F2FlightRefusalException>(() =>
                F2ShipCheckpointV1.Read(c.ToTree(), F2SyntheticFlightProfiles.Flight(
                    new F2SyntheticFlightProfiles.Options { Revision = "rev-other" })))!;
            Assert.That(ex.Code, Is.EqualTo("PROFILE_MISMATCH"), "узел другого профиля");
            Assert.That(() => F2ShipCheckpointV1.Read(c.ToTree(), other), Throws.Nothing, "та же revision — принимается");
        }

        [Test]
        public void ProjectionMismatchIsRefused()
        {
            var profile = Profile();
            // Unlike ClosedSetAndCrossChecks, the mismatch is built in memory and caught by
            // Validate, not by Read.
            var c = Fresh(profile);
            c.Durability = F2ModuleDurability.QueueDamage(c.Durability, profile.Durability,
                F2SyntheticFlightProfiles.Forward, 1.5);
            var wear = c.Durability.Module(F2SyntheticFlightProfiles.Forward);
            // Only the durability node is moved into an emergency stop caused by damage; the
            // governor module is left as Fresh made it, which is the mismatch being refused.
            wear.Durability = F2DurabilityStatus.EmergencyStopped;
            wear.Cause = F2DurabilityCause.Damage;
            wear.R = -0.5;
            var ex = Assert.Catch<F2FlightRefusalException>(() => c.Validate(profile))!;
            Assert.That(ex.Code, Is.EqualTo("DURABILITY_PROJECTION_MISMATCH"), "узел C в аварии, ядро — нет");
        }

        [Test]
        public void DeepCopyIsolation()
        {
            var c = Rich(Profile());
            // Gives the RESTART queue an entry so that the mutation of PendingRestart[0] below has
            // an index 0 to write to.
            c.Durability.PendingRestart = new[] { F2SyntheticFlightProfiles.Forward };
            var before = Json(c);
            foreach (var (name, mutate) in new (string, Action<F2ShipCheckpointV1>)[]
            {
                ("ядро: ресурс", x => x.Governor.resourceMassKg[0].massKg = 1.0),
                ("ядро: rng", x => x.Governor.rng.state = 5.0),
                ("ядро: модуль", x => x.Governor.moduleStateById[0].durabilityR = 0.5),
                ("ядро: защёлки режимов", x => x.Governor.modeLatches.shipColdProtection = true),
                ("ядро: услуги", x => x.Governor.cumulativeServiceInputs.electricalJ = 9.0),
                ("adapter: защёлка", x => x.Adapter.GeneratorLatched = false),
                ("adapter: перенос", x => x.Adapter.ResourceCarryKg[0].massKg = 1.0),
                ("C: модуль", x => x.Durability.Modules[0].R = 0.1),
                ("C: очередь RESTART", x => x.Durability.PendingRestart[0] = "x"),
                ("C: очередь повреждений", x => x.Durability.PendingDamage[0].DeltaR = 9.0),
                ("lifecycle: отметка", x => x.Lifecycle.HangarAnchorUnixMs = 1L),
            })
            {
                // A new Copy is taken for every entry, so mutations never stack. The list reaches
                // nested arrays and objects of all members, so any copy that shares one of them
                // with c changes Json(c).
                var copy = c.Copy();
                mutate(copy);
                Assert.That(Json(c), Is.EqualTo(before), $"мутация копии не меняет оригинал: {name}");
            }
        }

        [Test]
        public void InitializerFromProfileAndSeedVector()
        {
            // Independent 32-bit FNV-1a over UTF-8 bytes (XOR each byte, then multiply), used to
            // check the formula of InstanceSeed without calling it.
            static uint Fnv(string text)
            {
                uint h = 2166136261u;
                foreach (var b in Encoding.UTF8.GetBytes(text))
                {
                    h = (h ^ b) * 16777619u;
                }
                return h;
            }

            Assert.That(F2ShipCheckpointInitializer.InstanceSeed(InstanceId),
                Is.EqualTo(Fnv("f2-instance-seed/1|personal:primary")));
            // The id contains ä, which is two bytes in UTF-8, so hashing UTF-16 chars or dropping
            // non-ASCII text would give a different seed.
            Assert.That(F2ShipCheckpointInitializer.InstanceSeed("ship-ä"),
                Is.EqualTo(Fnv("f2-instance-seed/1|ship-ä")), "UTF-8");
            // записанное значение — регрессия против случайного изменения, формулу
            // выше переписать проще, чем осознать удар по каждому сохранению
            Assert.That(F2ShipCheckpointInitializer.InstanceSeed(InstanceId),
                Is.EqualTo(SeedVectorPrimary), "записанный вектор seed");

            var profile = Profile();
            // a and b use identical arguments and must produce identical JSON. other differs only
            // in now, so once its anchor is set to 1000 it must equal a, which shows that now
            // affects nothing else.
            var a = Fresh(profile, docked: true, now: 1000L);
            var b = Fresh(profile, docked: true, now: 1000L);
            var other = Fresh(profile, docked: true, now: 2000L);
            var flying = Fresh(profile, docked: false, now: 2000L);
            Assert.That(Json(a), Is.EqualTo(Json(b)), "повтор по тому же экземпляру — бит-в-бит");
            Assert.That(a.Lifecycle.HangarAnchorUnixMs, Is.EqualTo(1000L));
            Assert.That(flying.Lifecycle.HangarAnchorUnixMs, Is.Null, "в полёте интервала нет");
            other.Lifecycle.HangarAnchorUnixMs = 1000L;
            Assert.That(Json(other), Is.EqualTo(Json(a)), "другой now — различается только отметка");
            // The governor rng seed is the instance seed. Below, each durability module stream is
            // ModuleSeed(instance seed, module id), compared in profile module order.
            Assert.That(a.Governor.rng.seed, Is.EqualTo((double)F2ShipCheckpointInitializer.InstanceSeed(InstanceId)));
            Assert.That(a.Adapter.GeneratorLatched, Is.False);
            Assert.That(a.Lifecycle.ClockPolicyVersion, Is.EqualTo(F2LifecycleStateV1.ContactOnlyPolicy));
            Assert.That(
                a.Durability.Modules.Select(m => m.RngState),
                Is.EqualTo(profile.Durability.Modules.Select(m =>
                    F2DurabilityRng.ModuleSeed(F2ShipCheckpointInitializer.InstanceSeed(InstanceId), m.ModuleId))),
                "потоки C — от seed экземпляра");
        }

        [Test]
        public void InitializerTakesStartingSetFromPackageData()
        {
            // Runs every catalog entry through the package overload of Create, using a separate
            // instance id per revision.
            var catalog = F2ShipProfilePackageTests.Catalog();
            foreach (var (slug, index, revision, _) in F2ShipProfilePackageTests.Entries())
            {
                var package = catalog.Resolve(slug, index, revision, F2ProfileUse.Qualification);
                var checkpoint = F2ShipCheckpointInitializer.Create(package, $"personal:primary:{revision}", false, 0);
                // значения набора — из данных пакета, не из константы исходника
                Assert.That(checkpoint.Governor.shipEnergyJ,
                    Is.EqualTo(package.InitialShipEnergyJ), $"{revision}: U из данных");
                Assert.That(checkpoint.Governor.electricalChargeJ,
                    Is.EqualTo(package.InitialChargeJ), $"{revision}: заряд из данных");
                Assert.That(checkpoint.Governor.resourceMassKg.Single().massKg,
                    Is.EqualTo(package.InitialFuelKg), $"{revision}: топливо из данных");
                // A fresh checkpoint starts at tick 0, with every governor module at R = 1 and
                // every durability module Running.
                Assert.That(checkpoint.Governor.tickIndex, Is.EqualTo(0));
                Assert.That(checkpoint.Governor.moduleStateById
                    .All(m => m.durabilityR == 1.0), Is.True, $"{revision}: R = 1");
                Assert.That(checkpoint.Durability.Modules
                    .All(m => m.Durability == F2DurabilityStatus.Running), Is.True);
                // перед писателем и читателем — один смысл (9.1)
                var back = F2ShipCheckpointV1.Read(F2JsonTree.Parse(Json(checkpoint)), package.Flight);
                Assert.That(Json(back), Is.EqualTo(Json(checkpoint)), $"{revision}: кодек на реальном профиле");
            }
        }

        // ---- сравнение вердикта с эталонным читателем -------
        //
        // Эталон собирает узел по частям: проверка без профиля, сверка профиля,
        // ядро, adapter, узел C и жизненный цикл читаются по отдельности.

        private static F2ShipCheckpointV1 ReferenceRead(object tree, F2FlightProfile profile)
        {
            // Checks that need no profile run first, then id and revision against the profile,
            // then the governor against GovernorUnsafe, then adapter and durability via FromTree
            // plus Validate, and finally lifecycle via FromTree.
            F2ShipCheckpointV1.ValidateWithoutProfile(tree);
            var root = (IDictionary<string, object>)tree;
            var profileId = (string)root["profileId"];
            var revision = (string)root["profileRevision"];
            if (profileId != profile.ProfileId || revision != profile.Revision)
            {
                throw new F2FlightRefusalException("PROFILE_MISMATCH",
                    $"checkpoint другого профиля: {profileId}@{revision}");
            }
            var governor = GovernorSchemaV03.ReadStateValidatedProfile(root["governor"], profile.GovernorUnsafe);
            if (!governor.ok)
            {
                // All errors are joined as path:code with ';', and Outcome compares messages, so
                // Read must refuse with the same code and text.
                throw new F2FlightRefusalException("INVALID_STATE",
                    string.Join(";", governor.errors.Select(x => $"{x.path}:{x.code}")));
            }
            var adapter = F2AdapterStateV1.FromTree(root["adapter"]);
            var durability = F2ModuleDurabilityStateV1.FromTree(root["durability"]);
            adapter.Validate(profile);
            durability.Validate(profile);
            return new F2ShipCheckpointV1
            {
                ProfileId = profileId,
                ProfileRevision = revision,
                Governor = governor.value,
                Adapter = adapter,
                Durability = durability,
                Lifecycle = F2LifecycleStateV1.FromTree(root["lifecycle"]),
            };
        }

        /// <summary>
        /// Folds success and every exception into one string that includes the message. Non-refusal
        /// exceptions are caught by type name, so a crash in either reader becomes a compared
        /// verdict instead of aborting the loop.
        /// </summary>
        private static string Outcome(Func<F2ShipCheckpointV1> read)
        {
            try { return "ok:" + Json(read()); }
            catch (F2FlightRefusalException ex) { return $"refused:{ex.Code}:{ex.Message}"; }
            catch (Exception ex) { return $"refused:{ex.GetType().Name}:{ex.Message}"; }
        }

        /// <summary>
        /// The first form leaves the tree untouched as a control; each later form breaks one rule
        /// of the top level, the governor (alone or against the profile), adapter, durability,
        /// lifecycle, or the wear projection.
        /// </summary>
        internal static IEnumerable<(string, Action<Dictionary<string, object>>)> CorruptForms()
        {
            yield return ("годный", t => { });
            yield return ("лишнее поле верха", t => t["extra"] = 1.0);
            yield return ("нет члена", t => t.Remove("lifecycle"));
            yield return ("версия узла", t => t["version"] = "f2-ship-checkpoint/2");
            yield return ("revision верха", t => t["profileRevision"] = "other");
            yield return ("узел другого профиля", t =>
            {
                t["profileRevision"] = "other";
                foreach (var member in new[] { "governor", "adapter", "durability" })
                    Member(t, member)["profileRevision"] = "other";
            });
            yield return ("ядро: отрицательная энергия", t => Member(t, "governor")["shipEnergyJ"] = -1.0);
            yield return ("ядро: NaN", t => Member(t, "governor")["electricalChargeJ"] = double.NaN);
            yield return ("ядро: дробный такт", t => Member(t, "governor")["tickIndex"] = 1.5);
            yield return ("ядро: лишнее поле", t => Member(t, "governor")["extra"] = 1.0);
            yield return ("ядро: нет поля", t => Member(t, "governor").Remove("rng"));
            // связь с профилем: безопасный читатель эталона отвергает то же
            // самое, что и прочие проверки ядра
            yield return ("ядро против профиля: заряд выше ёмкости",
                t => Member(t, "governor")["electricalChargeJ"] = 1e30);
            yield return ("ядро против профиля: запас выше ёмкости",
                t => Element(t, "resourceMassKg", 0)["massKg"] = 1e30);
            yield return ("ядро против профиля: режим вне разрешённых",
                t => Member(t, "governor")["effectiveMode"] = "Combat");
            yield return ("ядро против профиля: чужой модуль",
                t => Element(t, "moduleStateById", 0)["id"] = "module-x");
            yield return ("ядро против профиля: чужой ресурс",
                t => Element(t, "resourceMassKg", 0)["id"] = "resource-x");
            yield return ("adapter: версия", t => Member(t, "adapter")["version"] = "broken");
            yield return ("adapter: защёлка не bool", t => Member(t, "adapter")["generatorLatched"] = 1.0);
            yield return ("износ: версия", t => Member(t, "durability")["version"] = "broken");
            yield return ("жизненный цикл: отметка", t => Member(t, "lifecycle")["hangarAnchorUnixMs"] = -1.0);
            yield return ("проекция износа", t =>
            {
                Element(t, "moduleStateById", 0)["durabilityStopped"] = true;
            });
        }

        [Test]
        public void CorruptAnchorCorpusSameVerdict()
        {
            var profile = Profile();
            // Fresh flying, Rich docked and Fresh docked cover both anchor states and the edge
            // values of Rich.
            F2ShipCheckpointV1[] samples =
            {
                Fresh(profile), Rich(profile), Fresh(profile, docked: true),
            };
            foreach (var sample in samples)
            {
                foreach (var (form, edit) in CorruptForms())
                {
                    // Each reader gets its own parsed tree, so one reader cannot see changes the
                    // other makes to its input.
                    var tree = (Dictionary<string, object>)F2JsonTree.Parse(Json(sample));
                    var referenceTree = (Dictionary<string, object>)F2JsonTree.Parse(Json(sample));
                    edit(tree);
                    edit(referenceTree);
                    var expected = Outcome(() => ReferenceRead(referenceTree, profile));
                    var actual = Outcome(() => F2ShipCheckpointV1.Read(tree, profile));
                    Assert.That(actual, Is.EqualTo(expected), form);
                    // Every form other than the control must be refused, so the two readers cannot
                    // agree simply by both accepting a corrupt tree.
                    if (form != "годный")
                    {
                        Assert.That(actual, Does.StartWith("refused:"), $"{form}: порча отвергается");
                    }
                }
            }
        }

        [Test]
        public void CanonicalCheckpointLazyEqualsEager()
        {
            // строка канонического узла по требованию — те же байты, что при приёме
            var profile = Profile();
            foreach (var sample in new[]
            {
                Fresh(profile), Rich(profile), Fresh(profile, docked: true),
            })
            {
                // Canonical string produced by the ordinary read path, used as the expected value
                // for the anchor's lazily built string.
                var eager = Json(F2ShipCheckpointV1.Read(F2JsonTree.Parse(Json(sample)), profile));
                // The anchor receives its own parse of the sample text, so it shares no tree with
                // the eager read.
                var anchor = F2OwnerAnchor.Read(
                    InstanceId, 1, 1, 1, 1, default,
                    1000f, 2000f, 900f,
                    F2SyntheticFlightProfiles.Environment(),
                    "Normal", true,
                    F2JsonTree.Parse(Json(sample)), profile);
                // изменения состояния и копии после приёма не трогают строку
                var state = anchor.ToFlightState();
                state.Adapter.GeneratorLatched = !state.Adapter.GeneratorLatched;
                state.Durability.IntentHighWater += 5;
                state.Durability.Modules[0].R = 0.125;
                state.Governor.shipEnergyJ += 1.0;
                // Whatever Checkpoint returns is mutated across every member, so a
                // CanonicalCheckpoint built from shared state after these edits would no longer
                // equal eager.
                var all = anchor.Checkpoint();
                all.Governor.tickIndex += 7;
                all.Governor.electricalChargeJ = 0.0;
                all.Adapter.ResourceCarryKg = Array.Empty<ResourceAmountV03>();
                all.Durability.Modules[0].RngDraws += 3;
                all.Lifecycle.HangarAnchorUnixMs = 1;
                Assert.That(anchor.CanonicalCheckpoint, Is.EqualTo(eager),
                    "строка по требованию = строка при приёме");
                // SameAs requires the same string instance on both reads, so the string is built
                // once and then reused.
                Assert.That(anchor.CanonicalCheckpoint, Is.SameAs(anchor.CanonicalCheckpoint),
                    "строится один раз");
            }
        }
    }
}
