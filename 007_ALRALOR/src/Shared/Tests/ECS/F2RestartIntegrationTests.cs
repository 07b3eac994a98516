/*
 * Integration tests that drive the wear and restart layer through the game loop at a fixed 30 Hz
 * step. Each test seeds an F2ShipRuntimeStore with a flight profile, a core state and usually a
 * matching wear node, binds a ship entity to it and runs World.Execute. The tests then read the
 * wear node, the core projection and the last step evidence back from the store. Restart intents,
 * damage and repairs go through the store, and every commit is checked against the StateVersion
 * and tick it was computed from. Several tests call F2FlightStep.Step directly as a pure function
 * to show that forks, replays and stale commits never reroll or lose events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using NUnit.Framework;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.ECS.Systems;
using ALRALOR.Shared.Math;
using ALRALOR.Shared.Personal;
using ALRALOR.Shared.Physics;
using ALRALOR.Shared.PowerThermal;
using ALRALOR.Shared.PowerThermal.Flight;
using ALRALOR.Shared.Tests.PowerThermal.F2Fixture;
using static ALRALOR.Shared.Tests.PowerThermal.F2Fixture.F2SyntheticFlightProfiles;

namespace ALRALOR.Shared.Tests.ECS
{
    /// <summary>Мост износа/перезапуска в игровом пути: полный тракт намерение → пред-тик → такт мира,
    /// единый ровный 30 Гц шаг (`World.Execute`), такты из хранилища. Узел износа несёт жизненный цикл модулей,
    /// броски и очередь намерений; закон отказов ядра (`rng`, `failureChecks`) в игровом пути не исполняется.</summary>
    [TestFixture, Category("Integration")]
    public class F2RestartIntegrationTests
    {
        /// <summary>
        /// Single runtime key shared by every rig; Submit and the store accessors all address this
        /// session generation and ship pair.
        /// </summary>
        private static readonly F2RuntimeKey Key = new F2RuntimeKey("session-c", "ship-c");
        /// <summary>
        /// Forward propulsion channel id, the module most tests wear, damage, stop or restart.
        /// </summary>
        private const string Fwd = "prop-forward";

        /// <summary>
        /// Holds one seeded store, its world and bound ship; the helpers read everything back
        /// through Store by Key rather than keeping copies.
        /// </summary>
        private sealed class Rig
        {
            public F2ShipRuntimeStore Store;
            public GameWorld World;
            public GameEntity Ship;
            public F2FlightProfile Profile;
            /// <summary>
            /// Re-reads the module record from the store's current wear state on every call, so
            /// assertions see the latest committed tick.
            /// </summary>
            public F2ModuleWearStateV1 M(string id = Fwd) => Store.DurabilityState(Key).Module(id);
            /// <summary>
            /// Evidence recorded for the most recently committed step, used to check per-channel
            /// work and body thrust.
            /// </summary>
            public F2FlightStepResult Last => Store.LastStepEvidence(Key);
            /// <summary>
            /// Sums the energy of all work entries for the channel; zero means the channel did no
            /// work in the last committed step.
            /// </summary>
            public double Work(string id = Fwd) =>
                Last.WorkJ.Where(x => x.id == id).Sum(x => x.energyJ);
        }

        /// <summary>Собирает мир и хранилище с узлом износа: `durabilityR` прямого канала задаётся в состоянии ядра,
        /// узел выводится из него (`Durable`); правка узла проецируется обратно в состояние ядра.</summary>
        private static Rig Make(DurabilityOptions durability, double fwdR = 1.0,
            double shipTemperatureK = 300.0, Func<F2ModuleDurabilityStateV1, F2ModuleDurabilityStateV1> edit = null)
        {
            // No cooler, and a configurable ship temperature so the thermal test can start the
            // ship hot.
            var opt = new ProductionOptions { WithCooler = false, ShipTemperatureK = shipTemperatureK, ChargeJ = 2.0e6 };
            var profile = ProductionFlight(opt, onSoc: 0.9, durability: durability);
            var baseState = ProductionState(profile.Governor, opt);
            // Sets the forward channel's core durability before the node is derived, so the node's
            // R starts at fwdR.
            baseState.moduleStateById.Single(m => m.id == Fwd).durabilityR = fwdR;
            // Derives the wear node from the core state; baseState is passed by ref because
            // derivation can update it.
            var node = Durable(profile, ref baseState);
            // An edited node is projected back into the core state so the pair handed to Seed
            // stays consistent; SeedRefusesMismatchedProjection shows Seed rejects an inconsistent
            // pair.
            if (edit != null) { node = edit(node); baseState = F2ModuleDurability.Project(node, baseState); }
            var store = new F2ShipRuntimeStore();
            store.Seed(Key, profile, baseState, null, node);
            // World step of 1/30 s; every World.Execute advances one tick.
            var world = F2GameAdapterTests.World(F2GameAdapterTests.Options(store), 1.0f / 30);
            var ship = F2GameAdapterTests.Ship(world, new Vector2(100, -50), 1, null);
            // Binding links the entity to the key so world passes advance this record;
            // WorkVersusWaiting shows that unbinding freezes the tick and wear counts.
            store.Bind(world, ship, Key);
            ship.ReplaceFlightAssist(false);
            return new Rig { Store = store, World = world, Ship = ship, Profile = profile };
        }

        /// <summary>
        /// Sets a wear rate only for the forward channel plus the restart time constant; with
        /// tauRestart 1.0 and 30 Hz, retries fall 30 ticks apart.
        /// </summary>
        private static DurabilityOptions Wear(double w, double tauRestart = 1.0) => new DurabilityOptions
        {
            WearById = { [Fwd] = w }, TauRestartS = tauRestart,
        };

        /// <summary>
        /// Sends an intent whose context matches Key and whose ControlVersion equals the expected
        /// 7, so only sequence handling and module state decide the result; the reason is
        /// discarded.
        /// </summary>
        private static F2RestartIntentResult Submit(Rig rig, long sequence, string module = Fwd) =>
            rig.Store.SubmitRestart(new F2ModuleRestartIntent
            {
                SessionGeneration = Key.SessionGeneration, ShipInstanceId = Key.ShipInstanceId,
                ControlVersion = 7, ModuleId = module, Sequence = sequence,
            }, Key, 7, out _);

        // ---- износ от работы до первого отказа, полный путь ----------------

        [Test]
        public void WearToFirstFailureAtThirtyHz()
        {
            // Low starting R and a high wear rate let the first failure happen within the 60-tick
            // budget.
            var rig = Make(Wear(0.5), fwdR: 0.05);
            // Core snapshot taken before any world pass, used as the baseline proving RNG and
            // failure checks stay untouched.
            var calibrationTick = rig.Store.Snapshot(Key); // состояние ядра до первого прохода мира
            rig.Ship.SetLastPilotInput(1f, 0f, 0f, 0f);

            int failedTick = -1;
            // Stops at the first tick that reports EmergencyStopped, at most 60 ticks (2 s).
            for (int tick = 0; tick < 60 && failedTick < 0; tick++)
            {
                rig.World.Execute();
                // Checked on every tick, including the failure tick, so the channel still did work
                // in the tick where it wore out.
                Assert.That(rig.Work(), Is.GreaterThan(0), $"тяга работает до отказа, такт {tick}");
                if (rig.M().Durability == F2DurabilityStatus.EmergencyStopped) failedTick = tick;
            }
            // Greater than zero means at least one full working tick preceded the failure.
            Assert.That(failedTick, Is.GreaterThan(0), "износ от работы дошёл до первого отказа");

            var m = rig.M();
            // A wear failure is deterministic and must not consume a draw.
            Assert.That((m.Cause, m.RngDraws), Is.EqualTo((F2DurabilityCause.Wear, 0L)), "первый отказ — износ, без броска");
            double r = m.R;
            // One extra pass shows the stop takes effect from the next tick onward.
            rig.World.Execute();
            Assert.That(rig.Work(), Is.EqualTo(0), "со следующего такта канала нет");
            Assert.That(rig.Last.Effort.BodyThrustN, Is.EqualTo(0f), "нет тяги этого канала");
            Assert.That(rig.M().R, Is.EqualTo(r), "остановленный модуль не изнашивается");

            // обратная проекция узла в состояние ядра; legacy-поля нейтральны
            var boundState = rig.Store.Snapshot(Key);
            // The core sees the stop and the frozen R through the projection, and the core's own
            // restart fields stay at neutral values.
            var gm = boundState.moduleStateById.Single(x => x.id == Fwd);
            Assert.That((gm.durabilityStopped, gm.durabilityR, gm.restartAuthorized, gm.firstNegativeCrossing, gm.cooldownUntilTick),
                Is.EqualTo((true, r, false, false, 0.0)),
                "ядро видит проекцию узла; legacy-поля нейтральны");
            // Compared as JSON text so the whole RNG and failure-check structures must match field
            // for field.
            Assert.That(JsonSerializer.Serialize(boundState.rng), Is.EqualTo(JsonSerializer.Serialize(calibrationTick.rng)), "RNG ядра не тянется");
            Assert.That(JsonSerializer.Serialize(boundState.failureChecks), Is.EqualTo(JsonSerializer.Serialize(calibrationTick.failureChecks)), "failureChecks ядра не меняются");
            Assert.That(rig.Last.Governor.trace.actualFailureChecks, Is.EqualTo(0));
        }

        /// <summary>
        /// Runs the same scenario with core failure probability 1 and 0 and expects identical
        /// fingerprints.
        /// </summary>
        [Test]
        public void LegacyFailureLawNeverRunsInGame()
        {
            // исход не зависит от вероятности отказа по закону ядра
            string Run(double probability)
            {
                var o = new ProductionOptions { WithCooler = false, ChargeJ = 2.0e6 };
                var profile = ProductionGovernor(o);
                // A probability of 1 with a one-tick check interval would fail a module on every
                // check if the core law ran.
                profile.failurePolicy.probabilityPerCheck = S(probability, "1");
                profile.failurePolicy.checkIntervalSeconds = S(1.0 / 30, "s");
                // Builds the profile explicitly so the high probability policy sits alongside a
                // durability section with a small wear rate.
                var profileWithDurability = F2FlightProfile.Create(profile, "test",
                    new F2PropulsionChannel(Fwd, RatedW(Fwd)),
                    new F2PropulsionChannel("prop-reverse", RatedW("prop-reverse")),
                    new F2PropulsionChannel("prop-lateral", RatedW("prop-lateral")),
                    new F2PropulsionChannel("prop-yaw", RatedW("prop-yaw")),
                    new[] { "fuel-main" },
                    new ModuleRequestV03[]
                    {
                        new ModuleRequestV03 { id = "svc-avionics", requestedW = RatedW("svc-avionics") },
                    },
                    Durability(profile, Wear(0.001)));
                var state = ProductionState(profileWithDurability.Governor, o);
                foreach (var m in state.moduleStateById)
                    m.durabilityR = m.id == "svc-avionics" ? 1.0 : -0.4; // ресурс исчерпан у всех модулей, кроме авионики
                var store = new F2ShipRuntimeStore();
                store.Seed(Key, profileWithDurability, state, null, null);
                var world = F2GameAdapterTests.World(F2GameAdapterTests.Options(store), 1.0f / 30);
                var ship = F2GameAdapterTests.Ship(world, new Vector2(100, -50), 1, null);
                store.Bind(world, ship, Key);
                ship.ReplaceFlightAssist(false);
                ship.SetLastPilotInput(1f, 0.5f, 0f, 0.3f);
                // 90 ticks at 30 Hz is 3 s of model time, about 90 core check intervals.
                for (int i = 0; i < 90; i++) world.Execute(); // 3 с модельного времени
                var boundState = store.Snapshot(Key);
                Assert.That(boundState.failureChecks.actualCheckCount, Is.EqualTo(0), "проверок ядра нет");
                // Fingerprint joins the encoded wear state, resource masses and final position;
                // identical strings mean the probability changed nothing observable.
                return store.DurabilityState(Key).Encode()
                    + JsonSerializer.Serialize(boundState.resourceMassKg)
                    + ship.transform2D.Position.ToString();
            }

            Assert.That(Run(1.0), Is.EqualTo(Run(0.0)), "legacy-закон отказов ядра в игровом пути не исполняется");
        }

        // ---- одно намерение — все повторы ---------------------------------

        [Test]
        public void OneIntentDrivesRetries()
        {
            // Zero wear keeps R from changing by work, so only damage and restart attempts move
            // the module.
            var rig = Make(Wear(0, tauRestart: 1.0), fwdR: 0.5);

            // повреждение от удара, затем одно намерение
            rig.Store.QueueDamage(Key, Fwd, 1.4);
            rig.World.Execute();
            Assert.That(rig.M().Durability, Is.EqualTo(F2DurabilityStatus.EmergencyStopped), "повреждение — первый отказ");
            Assert.That(Submit(rig, 1), Is.EqualTo(F2RestartIntentResult.Queued));
            // The same sequence number a second time is reported as Duplicate.
            Assert.That(Submit(rig, 1), Is.EqualTo(F2RestartIntentResult.Duplicate));

            // тяга вперёд; такт снимается перед каждым проходом мира
            rig.Ship.SetLastPilotInput(1f, 0f, 0f, 0f);
            var attempts = new List<double>();
            long lastDraws = 0;
            // Runs until the module reports Running, capped at 1200 ticks (40 s).
            for (int i = 0; i < 1200 && rig.M().Durability != F2DurabilityStatus.Running; i++)
            {
                // Tick read before the pass, so each recorded attempt carries the tick in which it
                // ran.
                double before = rig.Store.Tick(Key);
                rig.World.Execute();
                // A new draw marks an attempt; the loop detects attempts only through RngDraws
                // growth.
                if (rig.M().RngDraws > lastDraws)
                {
                    attempts.Add(before);
                    lastDraws = rig.M().RngDraws;
                    if (rig.M().Durability == F2DurabilityStatus.Running)
                        Assert.That(rig.Work(), Is.GreaterThan(0), "запуск в pre-tick: канал работает в том же такте");
                }
            }
            Assert.That(rig.M().Durability, Is.EqualTo(F2DurabilityStatus.Running), "цепочка повторов дошла до запуска одним намерением");
            Assert.That(attempts.Count, Is.GreaterThanOrEqualTo(2), "цепочка проходит хотя бы одну неудачную попытку");
            // Draw count equals attempt count, so each attempt costs exactly one draw.
            Assert.That(lastDraws, Is.EqualTo(attempts.Count), "один бросок на попытку");
            // Gaps between attempt ticks: for example attempts at ticks 10, 40 and 70 give 30 and
            // 30, matching tau 1.0 s times 30 Hz.
            Assert.That(attempts.Zip(attempts.Skip(1), (a, b) => b - a), Is.All.EqualTo(30.0),
                "повторы через C_tau = 30 тактов без новых намерений");

            // A further pass confirms the channel keeps working after the restart.
            rig.World.Execute();
            Assert.That(rig.Work(), Is.GreaterThan(0), "тяга вернулась");
        }

        [Test]
        public void WorkVersusWaiting()
        {
            // Small wear rate so 30 ticks of thrust give a measurable operation time.
            var rig = Make(Wear(w: 0.001, tauRestart: 1.0));
            rig.Ship.SetLastPilotInput(1f, 0f, 0f, 0f);
            for (int i = 0; i < 30; i++) rig.World.Execute();
            var worked = rig.M();
            Assert.That(worked.OperationEquivalentS, Is.GreaterThan(0));

            rig.Ship.SetLastPilotInput(0f, 0f, 0f, 0f);
            for (int i = 0; i < 30; i++) rig.World.Execute();
            // Zero input for 30 ticks must leave operation time and R exactly as they were.
            Assert.That(rig.M().OperationEquivalentS, Is.EqualTo(worked.OperationEquivalentS), "накат не изнашивает");
            Assert.That(rig.M().R, Is.EqualTo(worked.R));

            // неактивный борт: счётчик такта и RNG не ходят
            string frozen = rig.Store.DurabilityState(Key).Encode();
            double tick = rig.Store.Tick(Key);
            rig.Store.Unbind(rig.Ship);
            for (int i = 0; i < 30; i++) rig.World.Execute();
            Assert.That(rig.Store.Tick(Key), Is.EqualTo(tick));
            Assert.That(rig.Store.DurabilityState(Key).Encode(), Is.EqualTo(frozen), "неактивный борт: отсчёты и RNG стоят");
        }

        [Test]
        public void ThermalStopDuringEmergencyRestart()
        {
            // слабый мотор, жаркая среда: стоп по теплу, попытка запуска не случается
            var rig = Make(Wear(0.0), fwdR: -0.30, shipTemperatureK: 700.5, edit: d =>
            {
                var f = d.Module(Fwd);
                f.Durability = F2DurabilityStatus.EmergencyStopped;
                f.Cause = F2DurabilityCause.Wear;
                f.RestartArmed = true;
                f.NextAttemptTick = 5;
                return d;
            });
            rig.World.Execute();
            // Checked after the first pass: the latch already cuts avionics in the same tick.
            Assert.That(rig.Work("svc-avionics"), Is.EqualTo(0), "защёлка pre-tick действует в том же такте (vital тоже под тепловой защитой)");
            // 19 more passes, 20 ticks in total, well past NextAttemptTick 5.
            for (int i = 0; i < 19; i++) rig.World.Execute();

            var m = rig.M();
            Assert.That(m.ThermalLatch, Is.EqualTo(F2ThermalLatch.Hot));
            Assert.That(m.RestartArmed, Is.False, "gate снял взвод");
            // No draw means no attempt happened while the gate was closed.
            Assert.That(m.RngDraws, Is.EqualTo(0), "попытки при закрытом gate не было");
            Assert.That(m.Durability, Is.EqualTo(F2DurabilityStatus.EmergencyStopped));
        }

        /// <summary>Шаг ядра без записи в хранилище — как чистая функция входа.</summary>
        private static F2FlightStepInput Input(Rig rig) => new F2FlightStepInput
        {
            Profile = rig.Store.Profile(Key),
            State = new F2FlightState
            {
                ShipInstanceId = Key.ShipInstanceId, Governor = rig.Store.Snapshot(Key),
                Adapter = rig.Store.AdapterState(Key), Durability = rig.Store.DurabilityState(Key),
                MassKg = rig.Ship.mass.Mass_kg, InertiaKgm2 = rig.Ship.mass.Inertia_kgm2,
                Kinematics = new ShipKinematicState
                {
                    Position = rig.Ship.transform2D.Position, Rotation = rig.Ship.transform2D.Rotation, TurnDir = 1,
                },
            },
            ExpectedShipInstanceId = Key.ShipInstanceId, Pilot = F2FlightSystem.Pilot(rig.Ship),
            Ttx = F2FlightSystem.Ttx(rig.Ship), CPrime = 5000, DeltaTime = 1.0f / 30,
            Environment = F2SyntheticFlightProfiles.Environment(), RequestedMode = "Normal",
        };

        [Test]
        public void ForkAndReplayDoNotReroll()
        {
            // Armed without a NextAttemptTick; the test expects the very next step to make an
            // attempt.
            var rig = Make(Wear(0.0), fwdR: -0.5, edit: d =>
            {
                var f = d.Module(Fwd);
                f.Durability = F2DurabilityStatus.EmergencyStopped;
                f.Cause = F2DurabilityCause.Wear;
                f.RestartArmed = true;
                return d;
            });
            string before = rig.Store.DurabilityState(Key).Encode();

            // попытка случается в форке и в узле одним способом
            var input = Input(rig);
            // Version captured before stepping; CommitStep compares it to refuse steps computed
            // from an older state.
            long v0 = rig.Store.StateVersion(Key);
            // Steps a forked copy of the state; the fields are copied one by one so only State
            // differs from the plain input.
            var a = F2FlightStep.Step(new F2FlightStepInput
            {
                Profile = input.Profile, State = input.State.Fork(), ExpectedShipInstanceId = input.ExpectedShipInstanceId,
                Pilot = input.Pilot, Ttx = input.Ttx, CPrime = input.CPrime, DeltaTime = input.DeltaTime,
                Environment = input.Environment, RequestedMode = input.RequestedMode,
            });
            var b = F2FlightStep.Step(input);
            // Fork and original produce the same encoded node, so the draw is fixed by the state,
            // not by the run.
            Assert.That(a.Next.Durability.Encode(), Is.EqualTo(b.Next.Durability.Encode()), "fork и повтор того же такта — тот же бросок");
            Assert.That(a.Next.Durability.Module(Fwd).RngDraws, Is.EqualTo(1), "попытка была");
            Assert.That(rig.Store.DurabilityState(Key).Encode(), Is.EqualTo(before), "чистый шаг store не меняет");

            // Commits the forked result at the tick and version it was computed from.
            rig.Store.CommitStep(Key, input.State.Governor.tickIndex, v0, a);
            string committed = rig.Store.DurabilityState(Key).Encode();
            // The second result for the same tick and old version is refused with
            // OUT_OF_ORDER_COMMIT.
            Assert.That(() => rig.Store.CommitStep(Key, input.State.Governor.tickIndex, v0, b),
                Throws.InstanceOf<F2FlightRefusalException>().With.Property("Code").EqualTo("OUT_OF_ORDER_COMMIT"),
                "повтор такта отказан");
            Assert.That(rig.Store.DurabilityState(Key).Encode(), Is.EqualTo(committed), "отказ не переигрывает бросок");

            // намерение после фиксации такта; его дубль ничего не меняет
            Assert.That(Submit(rig, 3), Is.Not.EqualTo(F2RestartIntentResult.StaleContext));
            string afterIntent = rig.Store.DurabilityState(Key).Encode();
            Assert.That(Submit(rig, 3), Is.EqualTo(F2RestartIntentResult.Duplicate));
            Assert.That(rig.Store.DurabilityState(Key).Encode(), Is.EqualTo(afterIntent), "дубль намерения ничего не меняет");

            // чужое поколение и устаревшая версия управления отказаны; состояние не трогается
            F2NotRestartableReason reason;
            // Intent from a different session generation with a fresh sequence, checked against
            // Key.
            var stale = rig.Store.SubmitRestart(new F2ModuleRestartIntent
            {
                SessionGeneration = "old", ShipInstanceId = Key.ShipInstanceId, ControlVersion = 7, ModuleId = Fwd, Sequence = 9,
            }, Key, 7, out reason);
            // Correct context but ControlVersion 6 where 7 is expected.
            var staleVersion = rig.Store.SubmitRestart(new F2ModuleRestartIntent
            {
                SessionGeneration = Key.SessionGeneration, ShipInstanceId = Key.ShipInstanceId, ControlVersion = 6, ModuleId = Fwd, Sequence = 9,
            }, Key, 7, out reason);
            Assert.That((stale, staleVersion), Is.EqualTo((F2RestartIntentResult.StaleContext, F2RestartIntentResult.StaleContext)),
                "чужое поколение и версия управления отказаны");
            Assert.That(rig.Store.DurabilityState(Key).Encode(), Is.EqualTo(afterIntent));

            // шаг, посчитанный до нового намерения, при фиксации отказан
            var snapshot = Input(rig);
            long vSnap = rig.Store.StateVersion(Key);
            var c = F2FlightStep.Step(snapshot);
            // A new sequence makes the intent count as a change, so the stored version moves.
            Assert.That(Submit(rig, 4), Is.Not.EqualTo(F2RestartIntentResult.Duplicate));
            string withIntent = rig.Store.DurabilityState(Key).Encode();
            Assert.That(() => rig.Store.CommitStep(Key, snapshot.State.Governor.tickIndex, vSnap, c),
                Throws.InstanceOf<F2FlightRefusalException>().With.Property("Code").EqualTo("OUT_OF_ORDER_COMMIT"),
                "устаревший узел отказан");
            Assert.That(rig.Store.DurabilityState(Key).Encode(), Is.EqualTo(withIntent));
            // Mutating a fork of the snapshot must not reach the snapshot itself.
            snapshot.State.Fork().Durability.Module(Fwd).RngDraws = 99; // форк не делит состояние со снимком
            Assert.That(snapshot.State.Durability.Module(Fwd).RngDraws, Is.Not.EqualTo(99));
        }

        [Test]
        public void SeedRefusesMismatchedProjection()
        {
            var o = new ProductionOptions { WithCooler = false };
            var profile = F2SyntheticFlightProfiles.ProductionFlight(o, onSoc: 0.9);
            var governor = ProductionState(profile.Governor, o);
            // Node derived from the governor, so the pair starts consistent.
            var node = Durable(profile, ref governor);
            // узел расходится с проекцией в ядре: мост отвергает несогласованную пару
            node.Module(Fwd).ThermalLatch = F2ThermalLatch.Hot;

            var store = new F2ShipRuntimeStore();
            Assert.That(() => store.Seed(Key, profile, governor, null, node),
                Throws.InstanceOf<F2FlightRefusalException>().With.Property("Code")
                    .EqualTo("DURABILITY_PROJECTION_MISMATCH"));
            // After the refusal the key is absent, so the failed Seed left no partial record.
            Assert.That(store.Contains(Key), Is.False, "частичной регистрации нет");

            // A freshly derived node matches the governor again and is accepted.
            var consistent = Durable(profile, ref governor);
            Assert.That(() => store.Seed(Key, profile, governor, null, consistent), Throws.Nothing, "согласованная пара принимается");
        }

        // ---- мир без износа работает как до слоя износа --------------------

        [Test]
        public void DefaultWorldHasNoDurability()
        {
            // Plain GameWorld with no store, checking the flight path runs without any F2 layer
            // attached.
            var world = new GameWorld(new LocationConfig { CPrime_mps = 5000f }, 1.0f / 30, false);
            var ship = F2GameAdapterTests.Ship(world, new Vector2(0f, 0f), 1, null);
            ship.SetLastPilotInput(1f, 0f, 0f, 0f);
            for (int i = 0; i < 10; i++) world.Execute();
            // обычный мир: F2 не подключён, износа у борта нет
            Assert.That(world.F2Adapter, Is.Null, "обычный мир без F2");
            Assert.That(ship.hasPowerThermalRuntime, Is.False, "нет узла износа и очереди намерений");
        }

        /// <summary>Намерение с контекстом записи прошлого поколения сеанса или другого борта для текущего
        /// контекста не актуально и отказывается; ни одна из записей не меняется.</summary>
        [Test]
        public void ExistingRecordOfAnotherContextIsStale()
        {
            // Module stopped by damage with negative R and not armed, giving a restartable target.
            var rig = Make(Wear(0.0), fwdR: -0.5, edit: d =>
            {
                var f = d.Module(Fwd);
                f.Durability = F2DurabilityStatus.EmergencyStopped;
                f.Cause = F2DurabilityCause.Damage;
                return d;
            });
            // запись чужого контекста в том же реестре: другое поколение сеанса или чужой борт
            var old = new F2RuntimeKey("session-old", Key.ShipInstanceId);
            var otherShip = new F2RuntimeKey(Key.SessionGeneration, "ship-other");
            var gov = rig.Store.Snapshot(Key);
            // Seeds two more keys with copies of Key's core state and wear node, so only the
            // context differs.
            foreach (var same in new[] { old, otherShip })
                rig.Store.Seed(same, rig.Profile, gov, null, rig.Store.DurabilityState(Key));
            // Encoded state of all three records, to prove a stale intent changes none of them.
            var before = new[] { Key, old, otherShip }.Select(k => rig.Store.DurabilityState(k).Encode()).ToArray();

            // чужая запись — контекст отказан, состояние не трогается; своя запись проходит проверку контекста
            F2NotRestartableReason reason;
            // The intent carries the target's context but is always submitted against Key with
            // expected version 7.
            F2RestartIntentResult Send(F2RuntimeKey target) => rig.Store.SubmitRestart(new F2ModuleRestartIntent
            {
                SessionGeneration = target.SessionGeneration, ShipInstanceId = target.ShipInstanceId,
                ControlVersion = 7, ModuleId = Fwd, Sequence = 5,
            }, Key, 7, out reason);
            Assert.That(Send(old), Is.EqualTo(F2RestartIntentResult.StaleContext), "запись прошлого поколения сеанса");
            Assert.That(Send(otherShip), Is.EqualTo(F2RestartIntentResult.StaleContext), "запись другого борта");
            Assert.That(new[] { Key, old, otherShip }.Select(k => rig.Store.DurabilityState(k).Encode()), Is.EqualTo(before), "ни одна запись не изменилась");
            // Submitted last, after the stale attempts, so those refusals did not consume sequence
            // 5.
            Assert.That(Send(Key), Is.EqualTo(F2RestartIntentResult.Queued), "текущий контекст принимается");
        }

        // ---- рубеж совладания: отставший такт не глотает события и ремонт ---

        [Test]
        public void StaleCommitKeepsDamageRepairAndIntent()
        {
            // Zero wear so the only change between Step and CommitStep is the queued damage.
            var rig = Make(Wear(0.0));
            rig.Ship.SetLastPilotInput(1f, 0f, 0f, 0f);
            var input = Input(rig);
            long version = rig.Store.StateVersion(Key);
            // Step computed before the damage is queued.
            var step = F2FlightStep.Step(input);

            // событие во время вычисления: такт отказан, событие не потеряно
            rig.Store.QueueDamage(Key, Fwd, 0.5);
            Assert.That(() => rig.Store.CommitStep(Key, input.State.Governor.tickIndex, version, step),
                Throws.InstanceOf<F2FlightRefusalException>().With.Property("Code").EqualTo("OUT_OF_ORDER_COMMIT"));
            // The refused commit leaves the queued damage in place, still pending with its 0.5.
            Assert.That(rig.Store.DurabilityState(Key).PendingDamage.Single().DeltaR, Is.EqualTo(0.5), "повреждение не потеряно");
            // The tick stays at the step's input tick, so the refused step was not applied.
            Assert.That(rig.Store.Tick(Key), Is.EqualTo(input.State.Governor.tickIndex), "такт не зафиксирован");

            // то же с ремонтом: отвергнутый такт не отменяет и не меняет ремонт
            var repairRig = Make(Wear(0.0), fwdR: -0.6);
            var repairInput = Input(repairRig);
            long repairVersion = repairRig.Store.StateVersion(Key);
            var repairStep = F2FlightStep.Step(repairInput);
            repairRig.Store.ApplyRepair(Key, Fwd, 1.0);
            Assert.That(() => repairRig.Store.CommitStep(Key, repairInput.State.Governor.tickIndex, repairVersion, repairStep),
                Throws.InstanceOf<F2FlightRefusalException>().With.Property("Code").EqualTo("OUT_OF_ORDER_COMMIT"));
            // Repair survives the refused commit in the wear node.
            Assert.That(repairRig.Store.DurabilityState(Key).Module(Fwd).R, Is.EqualTo(1.0), "ремонт не отменён");
            // The core projection also keeps the repaired R.
            Assert.That(repairRig.Store.Snapshot(Key).moduleStateById.Single(m => m.id == Fwd).durabilityR, Is.EqualTo(1.0),
                "проекция ремонта в ядре цела");
        }

        // ---- каждый писатель реестра двигает StateVersion -------------------

        [Test]
        public void EveryWriterMovesStateVersion()
        {
            // Module stopped by damage so a restart intent is accepted and queues.
            var rig = Make(Wear(0.0), fwdR: -0.5, edit: d =>
            {
                var f = d.Module(Fwd);
                f.Durability = F2DurabilityStatus.EmergencyStopped;
                f.Cause = F2DurabilityCause.Damage;
                return d;
            });
            long v = rig.Store.StateVersion(Key);
            // Asserts the version rose strictly and moves the baseline, so each writer must move
            // it on its own.
            void Moved(string what)
            {
                var now = rig.Store.StateVersion(Key);
                Assert.That(now, Is.GreaterThan(v), what);
                v = now;
            }

            Assert.That(Submit(rig, 1), Is.EqualTo(F2RestartIntentResult.Queued)); Moved("SubmitRestart");
            Assert.That(Submit(rig, 1), Is.EqualTo(F2RestartIntentResult.Duplicate));
            // A duplicate intent must leave the version exactly where it was.
            Assert.That(rig.Store.StateVersion(Key), Is.EqualTo(v), "дубль намерения ничего не меняет");

            rig.Store.QueueDamage(Key, "prop-lateral", 0.1); Moved("QueueDamage");
            rig.Store.ApplyRepair(Key, "prop-lateral", 1.0); Moved("ApplyRepair");

            // One world pass commits a step, which counts as a writer.
            rig.World.Execute(); // такт мира фиксирует состояние
            Moved("CommitStep (такт мира)");

            // внешний писатель состояния — тот же рубеж
            var s = rig.Store.Snapshot(Key);
            // External commit of the core state for the next tick, passing the previous tick and
            // current version as its expected context.
            s.tickIndex += 1;
            rig.Store.Commit(Key, s.tickIndex - 1, v, s);
            Moved("Commit");
        }
    }
}
