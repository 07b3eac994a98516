/*
 * Runs ship entities in a GameWorld with an F2 runtime store attached and checks that world ticks,
 * store ticks, entity kinematics and mass stay in step. The helpers have to be used in order:
 * build a store, seed it under KeyA, create a world with Options(store) at Dt, spawn a ship, bind
 * it, then call world.Execute once per tick. Refusal tests capture the entity, store and clock
 * right before a failing Execute and check that nothing moved. The parity section turns each world
 * tick into an F2ParityRow and requires exact agreement with F2ParityTrace replays and with the
 * JSON vectors stored in the repository. Those JSON files are rewritten when U2_F2_WRITE_PARITY is
 * "1".
 */
using NUnit.Framework;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.ECS.Serialization;
using ALRALOR.Shared.ECS.Systems;
using ALRALOR.Shared.Math;
using ALRALOR.Shared.Physics;
using ALRALOR.Shared.PowerThermal;
using ALRALOR.Shared.PowerThermal.Flight;
using ALRALOR.Shared.Tests.Helpers;
using ALRALOR.Shared.Tests.PowerThermal.F2Fixture;
using ALRALOR.Shared.Ships;

namespace ALRALOR.Shared.Tests.ECS
{
    /// <summary>
    /// Связка GameWorld ↔ F2.
    ///
    /// Инварианты, которые здесь закреплены:
    ///  1. Мир без <see cref="F2GameAdapterOptions"/> не знает F2 вовсе: ни одна сущность
    ///     не получает компонентов, ни одна не связана со стором, полёт идёт прежним путём.
    ///  2. Сценарий 30 Гц побуждает ФАКТИЧЕСКУЮ сущность: тяга расходует топливо и заряд
    ///     стора и МЕНЯЕТ скорость/позицию самой сущности.
    ///  3. Несвязанный путь идёт прежним кодом: его состояние совпадает с состоянием
    ///     такой же сущности в мире без F2 через те же такты.
    ///  4. Нештатный Δt мира отказывает раньше любого шага; store.Tick == такты мира.
    ///  5. Bind отказывает без экземпляра и разрешает ровно одну сущность; повторный Seed — отказ.
    ///  6. Пришвартованный держит привязку, но НЕ тикает.
    /// </summary>
    [TestFixture]
    [Category("Integration")]
    public class F2GameAdapterTests
    {
        /// <summary>
        /// Every helper and test here uses this one key. Snapshot reads the store through KeyA
        /// whatever entity it is given, so the parity generators rely on exactly one ship being
        /// bound.
        /// </summary>
        internal static readonly F2RuntimeKey KeyA = new F2RuntimeKey("session-a", "ship-a");

        /// <summary>
        /// World step used by every adapter world in this class.
        /// InvalidCadenceIsRefusedBeforeAnyMovement shows that an adapter world accepts exactly
        /// 1f/30f: half of it and 0.033334f both throw. The value is also written into each parity
        /// vector as deltaTime.
        /// </summary>
        internal const float Dt = 1f / 30f;
        /// <summary>
        /// Goes into LocationConfig.CPrime_mps for every world made by World and is written into
        /// each parity vector as cPrime, so recorded vectors carry the c′ they were produced under.
        /// </summary>
        internal const float CPrime = 5000f;

        /// <summary>
        /// The three paths are relative to the repository root and are joined with
        /// SectorTestPaths.RepoRoot() or passed to NumericReferenceEnvironment.Resolve. Only the
        /// file-based tests read them, and only the Recorded* tests write them.
        /// </summary>
        internal const string ParityRelativePath =
            "src/clients/unity/Assets/_Project/Tests/EditMode/F2FlightStepParityVectors.json";
        internal const string ParityProductionRelativePath =
            "src/clients/unity/Assets/_Project/Tests/EditMode/F2FlightStepParityProductionVectors.json";
        internal const string ParityWearRelativePath =
            "src/clients/unity/Assets/_Project/Tests/EditMode/F2FlightStepParityWearVectors.json";

        /// <summary>
        /// Tolerance passed to CompareAnchored when a stored JSON vector is replayed. Vectors
        /// generated in-process are always compared with tolerance 0, so only file-based checks get
        /// any slack.
        /// </summary>
        private const double F2UnityParityUlps = 4d;

        /// <summary>
        /// IncludeFields is required because F2ParityVectors, F2ParityRow and F2ParityTtx carry
        /// their data in public fields, which the reflection tests reach with GetField. Using the
        /// same options for reading and writing keeps serialize-and-compare checks byte-stable.
        /// </summary>
        private static readonly JsonSerializerOptions ParityJson = new()
        {
            IncludeFields = true,
            WriteIndented = true
        };

        /// <summary>
        /// The tests compare entity mass and inertia against Config().Hull.DryMass_t and
        /// Config().Geometry from separate calls, so they rely on this factory giving the same
        /// values every time.
        /// </summary>
        internal static ShipConfig Config() =>
            TestShipConfigFactory.CreateTestShip("test_ship", "Test Ship", 20f, 80f, 40f, 60f,
                10f, 200f, 80f, 0.5f, 18f, 13f);

        /// <summary>
        /// A non-null return passed to World is what makes a world F2-aware; World(null) gives the
        /// plain world, which refuses Bind.
        /// </summary>
        internal static F2GameAdapterOptions Options(F2ShipRuntimeStore store) =>
            new(store, F2SyntheticFlightProfiles.Environment(), "Normal");

        /// <summary>
        /// With non-null options the GameWorld constructor checks dt and throws ArgumentException
        /// before any entity exists; with null options any dt is accepted.
        /// </summary>
        internal static GameWorld World(F2GameAdapterOptions options, float dt = Dt) =>
            new(new LocationConfig { CPrime_mps = CPrime }, dt,
                f2Adapter: options);

        /// <summary>
        /// Spawns a ship that can be bound: the session handler attaches the runtime components the
        /// F2 path reads, and only after that is CargoMassSystem.Refresh run on the entity. A
        /// config may be passed in so a test can later change that same object.
        /// </summary>
        internal static GameEntity Ship(GameWorld world, Vector2 position,
                                        int playerId = 1, ShipConfig config = null)
        {
            config ??= Config();
            GameEntity e = EntityFactory.CreateShip(world.Context, config, position, 0.25f, playerId);
            // Теневой код читает только рантайм-компоненты (масса, грузовой отсек).
            new SessionLifecycleSystem(world.Context).OnConnectionAccepted(e, "Pilot", config, 1000.0);
            CargoMassSystem.Refresh(e);
            return e;
        }

        /// <summary>
        /// Сид: флаг генератора задаётся восстановленным состоянием
        /// (<see cref="F2AdapterStateV1.GeneratorLatched"/>), стартовые запасы — профилем.
        /// </summary>
        internal static void Seed(F2ShipRuntimeStore store) => Seed(store, KeyA);

        /// <summary>
        /// Builds the profile from o (null uses the profile defaults), starts adapter state at that
        /// profile's revision and sets the generator flag before seeding. Seed must come before
        /// Bind, and a second Seed for the same key throws InvalidOperationException.
        /// </summary>
        internal static void Seed(F2ShipRuntimeStore store, F2RuntimeKey key,
                                  F2SyntheticFlightProfiles.Options o = null,
                                  bool generatorLatched = false)
        {
            var profile = F2SyntheticFlightProfiles.Flight(o);
            var state = F2AdapterStateV1.Initial(profile.Revision);
            state.GeneratorLatched = generatorLatched;
            store.Seed(key, profile, F2SyntheticFlightProfiles.InitialState(profile.Governor, o), state);
        }

        /// <summary>
        /// Single throws if the snapshot has no "fuel-main" entry or has more than one, so a
        /// profile change that renames the tank fails here first.
        /// </summary>
        private static double Fuel(F2ShipRuntimeStore store, F2RuntimeKey key) =>
            store.Snapshot(key).resourceMassKg.Single(x => x.id == "fuel-main").massKg;

        /// <summary>
        /// Scenario by world tick: 0–59 raw forward thrust with assist off, 60–119 assist on with
        /// thrust and yaw, 120–179 heading only, 180–239 reverse, 240 full input plus a collision
        /// stun, 270 onward assist off and zero input.
        /// </summary>
        internal static void Drive(GameEntity e, int tick)
        {
            if (tick < 60)
            {
                e.ReplaceFlightAssist(false);
                e.SetLastPilotInput(1f, 0f, 0f, 0f);               // тяга вперёд
                return;
            }
            if (tick < 120)
            {
                e.ReplaceFlightAssist(true);
                e.SetLastPilotInput(0.4f, 0.6f, 0f, -0.7f);        // полётка: тяга + курс
                return;
            }
            if (tick < 180)
            {
                e.SetLastPilotHeading(0.2f, 0f, 0f, 2f);           // только курс
                return;
            }
            if (tick < 240)
            {
                e.SetLastPilotInput(0f, 0f, -1f, 0f);              // реверс
                return;
            }
            if (tick == 240)
            {
                e.SetLastPilotInput(1f, 1f, 0f, 1f);
                e.AddCollisionStun(0.5f, 1000f);
                return;
            }
            // Ticks 241–269 match no branch, so the entity keeps the input set at tick 240 while
            // the stun from that tick is active.
            if (tick >= 270)
            {
                e.ReplaceFlightAssist(false);                      // накат без тяги
                e.SetLastPilotInput(0f, 0f, 0f, 0f);
            }
        }

        /// <summary>
        /// Speeds are checked within 1 m/s after 30 coasting ticks: 4500 m/s is kept unchanged, and
        /// 4995 m/s is brought down to 4950.
        /// </summary>
        [TestCase(4500f, 4500f)]
        [TestCase(4995f, 4950f)]
        public void Release0301_F2World_CoastsAboveOldCapAndClampsAt4950(
            float initialSpeed, float expectedSpeed)
        {
            var store = new F2ShipRuntimeStore();
            Seed(store, KeyA);
            // This matched test is about the real architectural ceiling. Public MVP0
            // still has the asteroid field, which intentionally has a lower field-wide
            // integrity cap; remove that third-party field here without changing c′.
            LocationConfig location = WorldContentTestData.LoadLocation("mvp0.json");
            location.BoundaryMode = BoundaryMode.Hard;
            location.AsteroidField = null;
            // The F2 options are passed straight to the constructor because this world uses the
            // mvp0 location, not the World helper.
            GameWorld world = new(location, Dt, f2Adapter: Options(store));
            try
            {
                GameEntity ship = Ship(world, Vector2.Zero);
                // Bind comes before the momentum is computed, so ship.mass.Mass_kg below is
                // already the mass the F2 path publishes for the bound entity.
                store.Bind(world, ship, KeyA);
                // Assist off and zero input leave the step itself as the only source of change
                // over the 30 ticks.
                ship.ReplaceFlightAssist(false);
                var direction = new Vector2(initialSpeed, 0f);
                ship.ReplaceVelocity(direction, 0f);
                // Velocity and momentum are both replaced so they agree under the same c′ the
                // world uses; setting only one would start the step from a mismatched state.
                var p = RelativisticMath.VelocityToMomentum(
                    direction, ship.mass.Mass_kg, world.SpeedOfLight);
                ship.ReplaceMomentum(p, 0f);
                ship.SetLastPilotInput(0f, 0f, 0f, 0f);

                // 30 ticks of 1/30 s is one second of flight, and store.Tick must count exactly
                // those 30 ticks.
                for (int i = 0; i < 30; i++) world.Execute();

                Assert.That(ship.velocity.Linear.Magnitude, Is.EqualTo(expectedSpeed).Within(1f));
                Assert.That(store.Tick(KeyA), Is.EqualTo(30));
                TestContext.Out.WriteLine(
                    $"F2 c′={world.SpeedOfLight}: {initialSpeed} → {ship.velocity.Linear.Magnitude}");
            }
            finally
            {
                // Runs even when an assertion fails, so this world's entities are not left behind.
                world.Context.DestroyAllEntities();
            }
        }

        // ---------------- 2: сценарий 30 Гц, побуждается фактическая сущность ----------------

        [Test]
        public void SyntheticThirtyHzChangesActualEntity()
        {
            var store = new F2ShipRuntimeStore();
            // Seeded without a generator, so the fall in charge checked at the end cannot be
            // offset by a generator.
            Seed(store, KeyA, new F2SyntheticFlightProfiles.Options { WithGenerator = false });
            GameWorld world = World(Options(store), Dt);
            GameEntity bound = Ship(world, new Vector2(0f, 0f));
            // An unbound entity in the same F2 world; it must behave exactly like referenceTwin,
            // which lives in a world without F2.
            GameEntity twin = Ship(world, new Vector2(50000f, 0f), 2);   // несвязанная сущность того же мира

            // Контроль: та же физика в мире без F2.
            GameWorld referenceWorld = World(null, Dt);
            GameEntity referenceTwin = Ship(referenceWorld, new Vector2(50000f, 0f), 2);

            store.Bind(world, bound, KeyA);

            // Bind already publishes mass. The assertion message calls the 120 kg above dry hull
            // mass fuel.
            Assert.That(bound.mass.Mass_kg, Is.EqualTo(Config().Hull.DryMass_t * 1000f + 120f),
                "масса = сухая + топливо");

            double fuelStart = Fuel(store, KeyA);
            double fuelAfterThrust = 0, fuelBeforeCoast = 0;

            // All three entities get the same driver each tick, so any difference between twin and
            // referenceTwin can only come from the F2 world.
            for (int tick = 0; tick < 300; tick++)
            {
                Drive(bound, tick);
                Drive(twin, tick);
                Drive(referenceTwin, tick);

                // Read at tick 270 before Execute: Drive has just set zero input, so every later
                // tick is coasting and final fuel must equal this value.
                if (tick == 270) fuelBeforeCoast = Fuel(store, KeyA);

                world.Execute();
                referenceWorld.Execute();

                // After Execute of tick 59 all 60 forward-thrust ticks have run.
                if (tick == 59) fuelAfterThrust = Fuel(store, KeyA);  // 60 тактов тяги пройдены

                // Exactly one store tick per world tick; a skipped or doubled store tick fails
                // here at once.
                Assert.That(store.Tick(KeyA), Is.EqualTo(tick + 1), "один kernel tick на тик мира");

                GovernorStateV03 s = store.Snapshot(KeyA);
                Assert.That(double.IsFinite(s.shipEnergyJ) && double.IsFinite(s.electricalChargeJ),
                    Is.True);

                // Mass is recomputed from dry-plus-cargo mass, current fuel and hull geometry. The
                // entity, and the serializer snapshot taken from it, must hold exactly this value,
                // so no other system writes mass for a bound ship.
                F2FlightMass.Compute(CargoMassSystem.DryPlusCargoKg(bound), Fuel(store, KeyA),
                    Config().Geometry.Length_m, Config().Geometry.Width_m,
                    out float mass, out float inertia);
                Assert.That(bound.mass.Mass_kg, Is.EqualTo(mass), "один владелец массы");
                Assert.That(bound.mass.Inertia_kgm2, Is.EqualTo(inertia));
                Assert.That(EntitySerializer.ToSnapshot(bound).Mass.MassKg,
                    Is.EqualTo(mass), "снапшот видит новую массу");

                // Exact float equality: the unbound path in the F2 world must give bit-identical X
                // position and angular velocity to the same ship in the plain world.
                Assert.That(twin.transform2D.Position.X, Is.EqualTo(referenceTwin.transform2D.Position.X),
                    "несвязанный путь прежний");
                Assert.That(twin.velocity.Angular, Is.EqualTo(referenceTwin.velocity.Angular));
            }

            Assert.That(fuelAfterThrust, Is.LessThan(fuelStart),
                "тяга тратит топливо");
            Assert.That(Fuel(store, KeyA), Is.EqualTo(fuelBeforeCoast),
                "накат без тяги не тратит топливо");
            // Charge is compared with the default seed charge; the seed used Options with only
            // WithGenerator changed, so its starting charge is that default.
            Assert.That(store.Snapshot(KeyA).electricalChargeJ, Is.LessThan(new F2SyntheticFlightProfiles.Options().ChargeJ),
                "электрика расходует заряд");

            Assert.That(bound.transform2D.Position.X, Is.Not.EqualTo(0f),
                "корабль реально летит");
            Assert.That(bound.velocity.Linear.Magnitude, Is.GreaterThan(0f));
        }

        // ---------------- 4: аномалия Δt отказывает до шага ----------------

        [Test]
        public void InvalidCadenceIsRefusedBeforeAnyMovement()
        {
            // Both constructor calls throw before returning, so no world with a bad cadence exists
            // to be stepped. 0.033334f is close to 1/30 but not equal to 1f/30f and is still
            // refused.
            var store = new F2ShipRuntimeStore();
            Assert.Throws<ArgumentException>(() => World(Options(store), Dt / 2f),
                "dt 1/60 с adapter");
            Assert.Throws<ArgumentException>(() => World(Options(store), 0.033334f),
                "dt рядом с 1/30, но не штатный 1f/30f");
            Assert.DoesNotThrow(() => World(null, Dt / 2f), "мир без adapter — прежний контракт");
        }

        // ---------------- 1: дефолтный путь мира F2 насквозь не видит ----------------

        [Test]
        public void DefaultWorldNeverActivatesF2()
        {
            // The null-options world exposes no adapter at all.
            GameWorld world = World(null);
            Assert.That(world.F2Adapter, Is.Null);

            GameEntity player = world.CreatePlayerEntity(1, Config());
            new SessionLifecycleSystem(world.Context).OnConnectionAccepted(player, "Pilot", Config(), 1000.0);
            player.SetLastPilotInput(1f, 0f, 0f, 0.5f);

            // 30 тиков мира с командами: ни один компонент F2 не появляется ни на одной сущности.
            for (int i = 0; i < 30; i++) world.Execute();

            // After 30 commanded ticks no entity in the context has gained PowerThermalRuntime,
            // while the player still moves through the ordinary flight path.
            Assert.That(world.Context.GetEntities().Any(e => e.hasPowerThermalRuntime), Is.False);
            Assert.That(player.transform2D.Position.X, Is.Not.EqualTo(0f),
                "обычный полёт работает прежним путём");

            var store = new F2ShipRuntimeStore();
            Seed(store, KeyA);
            // Seeding the store succeeds, but Bind against an adapter-less world throws
            // InvalidOperationException and leaves both the entity and the key unbound.
            Assert.Throws<InvalidOperationException>(() => store.Bind(world, player, KeyA),
                "мир без adapter не связывается");
            Assert.That(player.hasPowerThermalRuntime, Is.False);
            Assert.That(store.IsBound(KeyA), Is.False);
        }

        // ---------------- 5: порядок и единственность привязки ----------------

        [Test]
        public void BindingNeedsExistingInstanceAndIsExclusive()
        {
            var store = new F2ShipRuntimeStore();
            GameWorld world = World(Options(store), Dt);
            GameEntity a = Ship(world, new Vector2(0f, 0f));
            GameEntity b = Ship(world, new Vector2(500f, 0f), 2);

            // Bind before Seed throws KeyNotFoundException, so a key is never created lazily by
            // binding.
            Assert.Throws<KeyNotFoundException>(() => store.Bind(world, a, KeyA), "ленивого refill нет");

            Seed(store, KeyA);
            Assert.Throws<InvalidOperationException>(() => Seed(store, KeyA), "повторный seed");

            // After the first successful Bind, binding a second entity to the same key throws
            // InvalidOperationException, and that entity gets no runtime component.
            store.Bind(world, a, KeyA);
            Assert.Throws<InvalidOperationException>(() => store.Bind(world, b, KeyA), "второй активный binding");
            Assert.That(b.hasPowerThermalRuntime, Is.False);
        }

        // ---------------- 5: commit в порядке и только по фактическому исходу ----------------

        [Test]
        public void StoreCommitIsOrderedAndNeverSpendsTwice()
        {
            var store = new F2ShipRuntimeStore();
            Seed(store, KeyA);
            GameWorld world = World(Options(store), Dt);
            GameEntity ship = Ship(world, Vector2.Zero);
            store.Bind(world, ship, KeyA);

            ship.SetLastPilotInput(1f, 0f, 0f, 0f);
            // One thrust tick moves the store from tick 0 to 1; `after` is the state that the
            // refused commits below must leave untouched.
            world.Execute();                                  // такт 0
            GovernorStateV03 after = store.Snapshot(KeyA);

            // A candidate whose tickIndex repeats the committed tick 0 is refused.
            var stale = store.Snapshot(KeyA);
            stale.tickIndex = 1;
            Assert.Throws<F2FlightRefusalException>(
                () => store.Commit(KeyA, 0, store.StateVersion(KeyA), stale), "дубль такта 0");

            // A candidate with tickIndex 3 submitted at index 2 is refused as out of order.
            var future = store.Snapshot(KeyA);
            future.tickIndex = 3;
            Assert.Throws<F2FlightRefusalException>(
                () => store.Commit(KeyA, 2, store.StateVersion(KeyA), future), "кандидат не по порядку");

            // Serializing both snapshots to JSON serves as a deep equality check that neither
            // refused commit changed the stored state.
            Assert.That(JsonSerializer.Serialize(store.Snapshot(KeyA)),
                        Is.EqualTo(JsonSerializer.Serialize(after)));
        }

        [Test]
        public void StepRefusalInsideWorldLeavesEntityStoreAndTickUnchanged()
        {
            var store = new F2ShipRuntimeStore();
            Seed(store, KeyA);
            GameWorld world = World(Options(store), Dt);
            GameEntity ship = Ship(world, Vector2.Zero);
            store.Bind(world, ship, KeyA);

            ship.SetLastPilotInput(1f, 0f, 0f, 0.5f);
            // Ten normal ticks build up ticks, thrust, heading and rotation, so an unchanged state
            // after the refusal is not just the zero starting state.
            for (int i = 0; i < 10; i++) world.Execute();              // есть такты, тяга, курс, вращение
            Assert.That(ship.velocity.Linear.Magnitude, Is.GreaterThan(0f));

            // Вход с NaN ловится валидацией ДО шага: ни движения, ни такта, ни команды.
            ship.SetLastPilotInput(1f, 0f, 0f, float.NaN);
            // Every value is copied out before the failing Execute, including the command scalars,
            // so the checks afterwards compare against values and not against a component
            // reference.
            Vector2 pose = ship.transform2D.Position;
            float rotation = ship.transform2D.Rotation;
            Vector2 linearV = ship.velocity.Linear;
            float angularV = ship.velocity.Angular;
            Vector2 linearP = ship.momentum.Linear;
            float angularP = ship.momentum.Angular;
            int turnDir = ship.turnDir.Value;
            float mass = ship.mass.Mass_kg;
            float inertia = ship.mass.Inertia_kgm2;
            ControlStateComponent command = ship.controlState;
            float thrust = command.Thrust;
            float strafeX = command.Strafe_X;
            float strafeY = command.Strafe_Y;
            float yaw = command.Yaw_Input;
            string snapshot = JsonSerializer.Serialize(store.Snapshot(KeyA));
            double tick = store.Tick(KeyA);
            ResolvedShipEffort lastEffort = store.LastEffort(KeyA);

            // Refusal must reach the caller as F2FlightRefusalException with code
            // NON_FINITE_INPUT. Each later check proves that no position, velocity, momentum,
            // mass, command, store snapshot, tick or last effort changed.
            var refusal = Assert.Throws<F2FlightRefusalException>(() => world.Execute());
            Assert.That(refusal!.Code, Is.EqualTo("NON_FINITE_INPUT"));
            Assert.That(ship.transform2D.Position.X, Is.EqualTo(pose.X), "нет номинального движения");
            Assert.That(ship.transform2D.Position.Y, Is.EqualTo(pose.Y));
            Assert.That(ship.transform2D.Rotation, Is.EqualTo(rotation));
            Assert.That(ship.velocity.Linear.X, Is.EqualTo(linearV.X));
            Assert.That(ship.velocity.Linear.Y, Is.EqualTo(linearV.Y));
            Assert.That(ship.velocity.Angular, Is.EqualTo(angularV));
            Assert.That(ship.momentum.Linear.X, Is.EqualTo(linearP.X));
            Assert.That(ship.momentum.Linear.Y, Is.EqualTo(linearP.Y));
            Assert.That(ship.momentum.Angular, Is.EqualTo(angularP));
            Assert.That(ship.turnDir.Value, Is.EqualTo(turnDir));
            Assert.That(ship.mass.Mass_kg, Is.EqualTo(mass));
            Assert.That(ship.mass.Inertia_kgm2, Is.EqualTo(inertia));
            Assert.That(ship.controlState.Thrust, Is.EqualTo(thrust), "команда двигателям не опубликована");
            Assert.That(ship.controlState.Strafe_X, Is.EqualTo(strafeX));
            Assert.That(ship.controlState.Strafe_Y, Is.EqualTo(strafeY));
            Assert.That(ship.controlState.Yaw_Input, Is.EqualTo(yaw));
            Assert.That(JsonSerializer.Serialize(store.Snapshot(KeyA)), Is.EqualTo(snapshot),
                "snapshot store не изменился");
            Assert.That(store.Tick(KeyA), Is.EqualTo(tick), "такт не засчитан");
            Assert.That(store.LastEffort(KeyA), Is.EqualTo(lastEffort), "усилие прошлого такта не перезаписано");
        }

        [TestCase(false)]
        [TestCase(true)]
        public void RefusedStepDoesNotPublishPendingMassChange(bool nonFiniteGeometry)
        {
            // Two ways of making the next step fail. A NaN hull length is written into the same
            // config object the ship was built from. Alternatively, cargo is added and a NaN yaw
            // input is set. In both cases the assertions expect NON_FINITE_INPUT, and the mass
            // change waiting from the cargo must not be published.
            var store = new F2ShipRuntimeStore();
            Seed(store, KeyA);
            GameWorld world = World(Options(store), Dt);
            ShipConfig config = Config();
            GameEntity ship = Ship(world, Vector2.Zero, 1, config);
            store.Bind(world, ship, KeyA);

            ship.SetLastPilotInput(1f, 0f, 0f, 0.5f);
            for (int n = 0; n < 10; n++) world.Execute();

            if (nonFiniteGeometry)
            {
                config.Geometry.Length_m = float.NaN;
            }
            else
            {
                // Adding cargo raises dry-plus-cargo mass before the step runs; the refused step
                // must not publish the new mass or inertia.
                ship.cargoHold.Bay.Contents["iron_ore"] = 4f;          // груз меняет массу до шага
                ship.SetLastPilotInput(1f, 0f, 0f, float.NaN);
            }

            float mass = ship.mass.Mass_kg;
            float inertia = ship.mass.Inertia_kgm2;
            Vector2 linear = ship.momentum.Linear;
            float angular = ship.momentum.Angular;
            double tick = store.Tick(KeyA);
            // The world clock, the last completed step context and the store's transition tick are
            // captured so the refusal can be shown not to count as an executed step.
            ulong worldTick = world.Clock.Tick;
            SimulationStepContext completedStep = world.CurrentStep;
            ulong transitionTick = store.TransitionWorldTick;

            var refusal = Assert.Throws<F2FlightRefusalException>(() => world.Execute());
            Assert.That(refusal!.Code, Is.EqualTo("NON_FINITE_INPUT"));
            Assert.That(ship.mass.Mass_kg, Is.EqualTo(mass), "масса не опубликована до шага");
            Assert.That(ship.mass.Inertia_kgm2, Is.EqualTo(inertia));
            Assert.That(ship.momentum.Linear.X, Is.EqualTo(linear.X));
            Assert.That(ship.momentum.Linear.Y, Is.EqualTo(linear.Y));
            Assert.That(ship.momentum.Angular, Is.EqualTo(angular));
            Assert.That(store.Tick(KeyA), Is.EqualTo(tick));
            Assert.That(world.Clock.Tick, Is.EqualTo(worldTick), "отказ не продвигает общие часы");
            Assert.That(world.CurrentStep, Is.SameAs(completedStep), "отказ не считается исполненным шагом");
            Assert.That(store.TransitionWorldTick, Is.EqualTo(transitionTick));

            // A second Execute on the same bad input is refused the same way and still leaves the
            // clock, CurrentStep and transition tick unchanged, so refusals do not pile up partial
            // progress.
            var repeated = Assert.Throws<F2FlightRefusalException>(() => world.Execute());
            Assert.That(repeated!.Code, Is.EqualTo("NON_FINITE_INPUT"));
            Assert.That(world.Clock.Tick, Is.EqualTo(worldTick));
            Assert.That(world.CurrentStep, Is.SameAs(completedStep));
            Assert.That(store.TransitionWorldTick, Is.EqualTo(transitionTick));

            // Only the cargo case can recover: zero input clears the NaN. The NaN geometry stays
            // in the config, so that case stops after the repeated refusal.
            if (!nonFiniteGeometry)
            {
                ship.SetLastPilotInput(0f, 0f, 0f, 0f);
                // The first step that succeeds advances the world clock, CurrentStep and store
                // tick by one each, and only now is mass published including the 4 units of
                // iron_ore.
                world.Execute();
                Assert.That(world.Clock.Tick, Is.EqualTo(worldTick + 1));
                Assert.That(world.CurrentStep.Tick, Is.EqualTo(worldTick + 1));
                Assert.That(store.Tick(KeyA), Is.EqualTo(tick + 1));

                F2FlightMass.Compute(CargoMassSystem.DryPlusCargoKg(ship), store.ResourceMassKg(KeyA),
                    config.Geometry.Length_m, config.Geometry.Width_m,
                    out float m, out float i);
                Assert.That(CargoMassSystem.DryPlusCargoKg(ship), Is.GreaterThan(config.Hull.DryMass_t * 1000f));
                Assert.That(ship.mass.Mass_kg, Is.EqualTo(m));
                Assert.That(ship.mass.Inertia_kgm2, Is.EqualTo(i));
            }
        }

        [Test]
        public void DockedBindingIsKeptWithoutFlightStep()
        {
            var store = new F2ShipRuntimeStore();
            Seed(store, KeyA);
            GameWorld world = World(Options(store), Dt);
            GameEntity ship = Ship(world, Vector2.Zero);
            store.Bind(world, ship, KeyA);

            // With a docking lock and forward thrust for 10 ticks the store tick stays at 0, yet
            // the entity keeps its runtime component, so the binding stays in place while docked.
            ship.AddDockingLock();
            ship.SetLastPilotInput(1f, 0f, 0f, 0f);
            for (int i = 0; i < 10; i++) world.Execute();

            Assert.That(store.Tick(KeyA), Is.EqualTo(0), "пришвартованный не тикает (lifecycle ангара вне среза)");
            Assert.That(ship.hasPowerThermalRuntime, Is.True);           // привязка на месте
        }

        /// <summary>
        /// Production scenario: 0–29 assist off with thrust and yaw, 30–59 assist on, 60–89 heading
        /// only, 90 onward assist off with full input on every axis.
        /// </summary>
        private static void DriveProduction(GameEntity e, int tick)
        {
            if (tick < 30)
            {
                e.ReplaceFlightAssist(false);
                e.SetLastPilotInput(1f, 0f, 0f, 0.5f);
                return;
            }
            if (tick < 60)
            {
                e.ReplaceFlightAssist(true);
                e.SetLastPilotInput(0f, 0.6f, 0f, -0.7f);          // полётка: тяга + курс
                return;
            }
            if (tick < 90)
            {
                e.SetLastPilotHeading(0.3f, 0f, 0f, 2f);           // только курс
                return;
            }

            e.ReplaceFlightAssist(false);
            e.SetLastPilotInput(1f, 1f, 0f, 1f);
        }

        /// <summary>
        /// Shorter form of Drive for the 90-tick parity vector: 0–19 thrust, 20–39 assist, 40–59
        /// heading, 60–74 reverse, 75 full input plus stun, 76–79 keep the tick-75 input, 80 onward
        /// coast.
        /// </summary>
        private static void DriveParity(GameEntity e, int tick)
        {
            if (tick < 20) { e.ReplaceFlightAssist(false); e.SetLastPilotInput(1f, 0f, 0f, 0.5f); }
            else if (tick < 40) { e.ReplaceFlightAssist(true); e.SetLastPilotInput(0f, 0.6f, 0f, -0.7f); }
            else if (tick < 60) { e.SetLastPilotHeading(0.3f, 0f, 0f, 2f); }
            else if (tick < 75) { e.SetLastPilotInput(0f, 0f, -1f, 0f); }
            else if (tick == 75) { e.SetLastPilotInput(1f, 1f, 0f, 1f); e.AddCollisionStun(0.2f, 1000f); }
            else if (tick >= 80) { e.ReplaceFlightAssist(false); e.SetLastPilotInput(0f, 0f, 0f, 0f); }
        }

        // Строка паритетного вектора: выход одного мирового такта (кинематика, масса, стор).
        private static F2ParityRow Snapshot(GameEntity e, F2ShipRuntimeStore store,
                                            int tick, string wearModule = null)
        {
            // The row is filled by F2ParityTrace.WriteOutput from the entity's pose, momentum,
            // velocity and mass and from the store's snapshot, effort, actual energy and adapter
            // state for KeyA.
            var row = new F2ParityRow { tick = tick };
            // An entity without a turnDir component is recorded with TurnDir 1.
            var state = new ShipKinematicState
            {
                Position = e.transform2D.Position, Rotation = e.transform2D.Rotation,
                TurnDir = e.hasTurnDir ? e.turnDir.Value : 1,
                LinearMomentum = e.momentum.Linear, AngularMomentum = e.momentum.Angular,
                LinearVelocity = e.velocity.Linear, AngularVelocity = e.velocity.Angular
            };
            // Durability state is written only when a wear module is named. Before any step has
            // run there is no step evidence, so the effort branch falls back to default; this is
            // the case for the tick −1 row.
            F2ParityTrace.WriteOutput(row, state, e.mass.Mass_kg, e.mass.Inertia_kgm2,
                store.Snapshot(KeyA), store.LastEffort(KeyA), store.LastActualJ(KeyA),
                store.AdapterState(KeyA),
                wearModule != null ? store.DurabilityState(KeyA) : null, wearModule,
                store.LastStepEvidence(KeyA)?.EffortBranch ?? default);
            return row;
        }

        /// <summary>
        /// Default parity vector: non-production seed, and the shortage count is thrown away.
        /// </summary>
        internal static F2ParityVectors GenerateEcsVectors(int ticks = 90)
            => GenerateEcsVectors(ticks, false, out _);

        /// <summary>
        /// Builds a vector by actually stepping the world. opt is used only on the production path:
        /// no cooler, 1.6 kg fuel and 1.7e6 J charge, and the same fuel and charge are recorded in
        /// the header. The non-production path uses the standard Seed.
        /// </summary>
        internal static F2ParityVectors GenerateEcsVectors(int ticks, bool production,
                                                           out int shortageTicks)
        {
            var store = new F2ShipRuntimeStore();
            var opt = new F2SyntheticFlightProfiles.ProductionOptions
            {
                WithCooler = false,
                FuelKg = 1.6,
                ChargeJ = 1.7e6
            };
            if (production)
            {
                var profile = F2SyntheticFlightProfiles.ProductionFlight(opt, 0.9, 1.0, 0.0);
                store.Seed(KeyA, profile, F2SyntheticFlightProfiles.ProductionState(profile.Governor, opt));
            }
            else
            {
                Seed(store, KeyA);
            }
            GameWorld world = World(Options(store));
            GameEntity ship = Ship(world, new Vector2(100f, -50f));
            store.Bind(world, ship, KeyA);

            // Row for tick −1 holds the bound state before any step, together with the pilot input
            // read from the entity at that point.
            var row = Snapshot(ship, store, -1);
            F2ParityTrace.WriteInput(row, F2FlightSystem.Pilot(ship));
            // fuelKg and chargeJ stay null outside production, so a recorded non-production vector
            // carries no seed amounts. withGenerator is always written as true.
            var vectors = new F2ParityVectors
            {
                source = production
                    ? "F2GameAdapterTests.GenerateEcsVectors(production): GameWorld + F2FlightSystem, synthetic production profile (latch 0.90/1.00, fuel 1.6 kg, charge 1.7 MJ), dt 1/30, c' 5000"
                    : "F2GameAdapterTests.GenerateEcsVectors: GameWorld + F2FlightSystem, synthetic profile, dt 1/30, c' 5000",
                instanceId = KeyA.ShipInstanceId, withGenerator = true,
                production = production,
                fuelKg = production ? F2ParityTrace.N(opt.FuelKg) : null,
                chargeJ = production ? F2ParityTrace.N(opt.ChargeJ) : null,
                cPrime = F2ParityTrace.N(CPrime), deltaTime = F2ParityTrace.N(Dt),
                ttx = F2ParityTrace.Ttx(F2FlightSystem.Ttx(ship)), initial = row
            };

            var rows = new List<F2ParityRow>();
            shortageTicks = 0;
            for (int tick = 0; tick < ticks; tick++)
            {
                if (production) DriveProduction(ship, tick);
                else DriveParity(ship, tick);

                // Pilot input is read before Execute, so each row pairs the input that tick
                // consumed with the state it produced; replays depend on this pairing.
                var input = F2FlightSystem.Pilot(ship);
                world.Execute();
                // такт дефицита: закон вычислялся дважды
                if (store.LastStepEvidence(KeyA).LawEvaluations == 2) shortageTicks++;

                var row2 = Snapshot(ship, store, tick);
                F2ParityTrace.WriteInput(row2, input);
                rows.Add(row2);
            }
            vectors.rows = rows.ToArray();
            return vectors;
        }

        [Test]
        public void EcsRouteEqualsDirectSharedStepExactly()
        {
            // Both replays, plain and anchored, must match with tolerance 0, so the world path and
            // the direct shared step give bit-identical rows. The scenario is required to include
            // FA:ERR rows (lost) and heading rows, so those branches are exercised.
            F2ParityVectors vectors = GenerateEcsVectors(90);
            // сценарий обязан покрывать FA:ERR и подруливание курса
            Assert.That(vectors.rows.Any(r => r.lost), Is.True, "сценарий покрывает FA:ERR");
            Assert.That(vectors.rows.Any(r => r.heading), Is.True, "сценарий покрывает курс");

            F2ParityRow[] replay = F2ParityTrace.Replay(vectors);
            Assert.That(F2ParityTrace.Compare(vectors.rows, replay, 0), Is.Empty);
            Assert.That(F2ParityTrace.CompareAnchored(vectors, F2ParityTrace.ReplayAnchored(vectors), 0), Is.Empty);

            // 120 production ticks must switch the latch both on and off, pass through shortage
            // ticks and drain fuel below 1e-6 kg by the last row, and still replay exactly.
            F2ParityVectors production = GenerateEcsVectors(120, true, out int shortage);
            Assert.That(production.rows.Any(r => r.latched) && production.rows.Any(r => !r.latched),
                        Is.True, "защёлка включается и выключается");
            Assert.That(shortage, Is.GreaterThan(0), "сценарий проходит такты дефицита");
            Assert.That(F2ParityTrace.D(production.rows.Last().fuelKg), Is.LessThan(1e-6),
                        "хвост бака израсходован");
            Assert.That(F2ParityTrace.Compare(production.rows, F2ParityTrace.Replay(production), 0),
                        Is.Empty);
            Assert.That(F2ParityTrace.CompareAnchored(production, F2ParityTrace.ReplayAnchored(production), 0),
                        Is.Empty);
        }

        [Category("LeftOut")]
        [TestCase("thrustForwardN")]
        [TestCase("thrustReverseN")]
        [TestCase("thrustLateralN")]
        [TestCase("yawAccel")]
        public void AnchoredUnityBoundDetectsSmallModelDeviation(string field)
        {
            // The stored vector must first pass at the ULP bound. Then a single TTX field, named
            // by the test case, is scaled by 1.00001 in a copy made by JSON round-trip, and the
            // replay must break the bound. This shows the bound is tight enough to catch a
            // relative change of 1e-5.
            F2ParityVectors vectors = JsonSerializer.Deserialize<F2ParityVectors>(
                File.ReadAllText(Path.Combine(SectorTestPaths.RepoRoot(), ParityRelativePath)), ParityJson);
            Assert.That(F2ParityTrace.CompareAnchored(vectors,
                            F2ParityTrace.ReplayAnchored(vectors), F2UnityParityUlps), Is.Empty,
                "исходный вектор проходит");

            var perturbed = JsonSerializer.Deserialize<F2ParityVectors>(
                JsonSerializer.Serialize(vectors, ParityJson), ParityJson);
            // The name comes from the TestCase and must exactly match a public field of
            // F2ParityTtx. TTX values are stored as strings: F parses them and N writes them back.
            FieldInfo ttx = typeof(F2ParityTtx).GetField(field);
            ttx.SetValue(perturbed.ttx, F2ParityTrace.N(
                F2ParityTrace.F((string)ttx.GetValue(perturbed.ttx)) * 1.00001f));
            Assert.That(F2ParityTrace.CompareAnchored(vectors,
                            F2ParityTrace.ReplayAnchored(perturbed), F2UnityParityUlps), Is.Not.Empty);
        }

        [Category("LeftOut")]
        [Test]
        public void ForceScaleByEffortBranch()
        {
            // For every row in all three stored vectors, the branch flags from the anchored replay
            // must match the recorded ones, and the force and torque scales must follow the
            // branch. A terminal tick uses the larger of the nominal value and the amount needed
            // to cancel the previous row's motion in one dt; any other tick uses the nominal
            // value.
            int lateral = 0;
            int yaw = 0;
            int nominal = 0;
            foreach (string path in new[] { ParityRelativePath, ParityProductionRelativePath, ParityWearRelativePath })
            {
                F2ParityVectors vectors = JsonSerializer.Deserialize<F2ParityVectors>(
                    File.ReadAllText(Path.Combine(SectorTestPaths.RepoRoot(), path)), ParityJson);
                F2FlightTtx ttx = F2ParityTrace.Ttx(vectors.ttx);
                double dt = F2ParityTrace.F(vectors.deltaTime);
                // forceNominal is the largest of the three nominal thrusts. torqueNominal is yaw
                // acceleration times the torque inertia, computed in double.
                double forceNominal = System.Math.Max(ttx.Nominal.ThrustForwardN,
                    System.Math.Max(ttx.Nominal.ThrustReverseN, ttx.Nominal.ThrustLateralN));
                double torqueNominal = (double)ttx.Nominal.YawAccelRadPerSec2 * ttx.Nominal.YawTorqueInertiaKgm2;
                F2ParityRow[] replay = F2ParityTrace.ReplayAnchored(vectors);
                for (int i = 0; i < vectors.rows.Length; i++)
                {
                    F2ParityRow e = vectors.rows[i];
                    // The scale for a row depends on the state before it: the previous row, or
                    // vectors.initial (tick −1) for the first row.
                    F2ParityRow p = i == 0 ? vectors.initial : vectors.rows[i - 1];
                    Assert.That((replay[i].lateralTerminal, replay[i].yawTerminal),
                        Is.EqualTo((e.lateralTerminal, e.yawTerminal)),
                        $"{path} tick {e.tick}: ветка вектора = ветка шага");
                    // Speed is the magnitude of the previous row's velocity. Example: mass 1000
                    // kg, speed 3 m/s, dt 1/30 gives 1000·3·30 = 90000 N, which replaces the
                    // nominal value on a lateral-terminal tick only when it is larger.
                    double speed = System.Math.Sqrt(F2ParityTrace.D(p.velX) * F2ParityTrace.D(p.velX)
                                                    + F2ParityTrace.D(p.velY) * F2ParityTrace.D(p.velY));
                    Assert.That(F2ParityTrace.ForceScale(e, p, forceNominal, dt),
                        Is.EqualTo(e.lateralTerminal
                            ? System.Math.Max(forceNominal, F2ParityTrace.D(p.massKg) * speed / dt)
                            : forceNominal),
                        "масштаб силы");
                    Assert.That(F2ParityTrace.TorqueScale(e, p, torqueNominal, dt),
                        Is.EqualTo(e.yawTerminal
                            ? System.Math.Max(torqueNominal,
                                F2ParityTrace.D(p.inertiaKgm2) * System.Math.Abs(F2ParityTrace.D(p.omega)) / dt)
                            : torqueNominal),
                        "масштаб момента");
                    lateral += e.lateralTerminal ? 1 : 0;
                    yaw += e.yawTerminal ? 1 : 0;
                    nominal += e.lateralTerminal || e.yawTerminal ? 0 : 1;
                }
            }
            // Counts over all files; each branch must occur at least once, or the stored vectors
            // would not cover the scaling being checked.
            TestContext.WriteLine($"тактов: боковой терминал {lateral}, терминал момента {yaw}, номинал {nominal}");
            Assert.That(lateral, Is.GreaterThan(0), "векторы содержат такт терминального бокового гашения");
            Assert.That(yaw, Is.GreaterThan(0), "векторы содержат такт терминальной доли момента");

            // The direct law calls check both outcomes of each flag without the stored files. For
            // scale: cancelling 0.1 m/s on 1000 kg within one Dt needs 3000 N, inside the 20000 N
            // lateral thrust, while 20 m/s would need 600000 N. The first call is expected to
            // report terminal and the second nominal.
            var shipParams = new ShipParams
            {
                MassKg = 1000f, InertiaKgm2 = 1000f,
                ThrustForwardN = 20000f, ThrustReverseN = 20000f, ThrustLateralN = 20000f,
                YawAccelRadPerSec2 = 1f, YawTorqueInertiaKgm2 = 1000f, YawOmegaMaxRadPerSec = 1f,
                YawStopTimeS = 0.5f, YawCourseEpsRad = 0.01f, YawAntipodeEpsRad = 0.02f
            };
            var assist = new FlightAssistParams
            {
                SpeedLimitForwardMps = 100f, SpeedLimitReverseMps = 50f, SpeedLimitLateralMps = 50f,
                CrewGLimitLinearG = 3f, ComfortableBrakingTimeS = 3.5f, EmergencyBrakingTimeS = 0.2f,
                ComfortableLateralDampingAccelMps2 = 10f, CoastDeadzoneMps = 0.5f
            };
            var control = new ShipControl { YawKind = YawCommandKind.TorqueFraction };
            FlightAssistLaw.Apply(in control, new Vector2(0f, 0.1f), 0f, in shipParams, in assist, Dt, true,
                out bool small);
            FlightAssistLaw.Apply(in control, new Vector2(0f, 20f), 0f, in shipParams, in assist, Dt, true,
                out bool large);
            Assert.That((small, large), Is.EqualTo((true, false)), "боковое гашение: терминал / номинал");

            // The first two calls differ only in the first float argument (0.01 vs 0.9) and are
            // expected to report terminal and not terminal. The third passes torque fraction 1,
            // zero for that argument and a false flag, and is expected to report no terminal
            // branch.
            YawCommand yawCommand = YawCommand.Torque(0f);
            YawControlLaw.Compute(in yawCommand, 0.01f, 0f, 1, 1f, 1f, 0.5f, 0.01f, 0.02f, Dt, false, true,
                out bool brakeSmall);
            yawCommand = YawCommand.Torque(0f);
            YawControlLaw.Compute(in yawCommand, 0.9f, 0f, 1, 1f, 1f, 0.5f, 0.01f, 0.02f, Dt, false, true,
                out bool brakeLarge);
            yawCommand = YawCommand.Torque(1f);
            YawControlLaw.Compute(in yawCommand, 0f, 0f, 1, 1f, 1f, 0.5f, 0.01f, 0.02f, Dt, false, false,
                out bool rudder);
            Assert.That((brakeSmall, brakeLarge, rudder), Is.EqualTo((true, false, false)),
                "доля момента: терминал / насыщение / руль");
        }

        [Category("LeftOut")]
        [TestCase(false)]
        [TestCase(true)]
        public void RecordedParityVectorsMatchEcsRoute(bool production)
        {
            // U2_F2_WRITE_PARITY=1 переписывает эталон под текущий выход шага.
            bool writeParity = System.Environment.GetEnvironmentVariable(
                                  "U2_F2_WRITE_PARITY") == "1";
            string parityPath = NumericReferenceEnvironment.Resolve(SectorTestPaths.RepoRoot(),
                                  production ? ParityProductionRelativePath : ParityRelativePath,
                                  writeParity);
            F2ParityVectors generated = production
                                            ? GenerateEcsVectors(120, true, out _)
                                            : GenerateEcsVectors(90);
            if (writeParity)
            {
                // CRLF is replaced with LF and a final newline is added, so the written file is
                // the same on every platform.
                File.WriteAllText(parityPath, JsonSerializer.Serialize(generated, ParityJson).Replace(
                                      "\r\n", "\n") + "\n");
            }

            F2ParityVectors recorded = JsonSerializer.Deserialize<F2ParityVectors>(
                File.ReadAllText(parityPath), ParityJson);
            // The header is checked field by field before the rows, so a change in TTX, seed flags
            // or the initial row shows up separately from drift in the rows.
            Assert.That(JsonSerializer.Serialize(recorded.ttx, ParityJson),
                        Is.EqualTo(JsonSerializer.Serialize(generated.ttx, ParityJson)));
            Assert.That(recorded.withGenerator, Is.EqualTo(generated.withGenerator));
            Assert.That(recorded.production, Is.EqualTo(generated.production));
            Assert.That(recorded.fuelKg, Is.EqualTo(generated.fuelKg));
            Assert.That(recorded.chargeJ, Is.EqualTo(generated.chargeJ));
            Assert.That(
                F2ParityTrace.Compare(
                    new[] { recorded.initial },
                    new[] { generated.initial }, 0),
                Is.Empty);

            // The rows are compared twice: by Compare at tolerance 0, and as the exact serialized
            // text. Equal values with different text encodings still fail the second check.
            Assert.That(F2ParityTrace.Compare(recorded.rows, generated.rows, 0), Is.Empty,
                        "вектор Unity устарел: U2_F2_WRITE_PARITY=1");
            Assert.That(JsonSerializer.Serialize(recorded.rows, ParityJson),
                        Is.EqualTo(JsonSerializer.Serialize(generated.rows, ParityJson)),
                        "вектор бит-в-бит");
        }

        // ---------------- сегментированный вектор износа ----------------

        internal static F2ParityVectors GenerateWearVectors(int ticks = 120)
        {
            // The header is filled before the profile exists because WearOptions reads the wear
            // settings from it, so the recorded parameters are exactly the ones the profile is
            // built with.
            var options = new F2SyntheticFlightProfiles.ProductionOptions
            {
                WithCooler = false
            };
            var vectors = new F2ParityVectors
            {
                source = "F2GameAdapterTests.GenerateWearVectors: GameWorld + F2FlightSystem, synthetic production profile, test-fixture wear on march only, dt 1/30, c' 5000",
                instanceId = KeyA.ShipInstanceId,
                withGenerator = true,
                production = true,
                fuelKg = F2ParityTrace.N(options.FuelKg),
                chargeJ = F2ParityTrace.N(options.ChargeJ),
                wear = true,
                wearModule = "prop-forward",
                wearPerEquivalentS = F2ParityTrace.N(0.02),
                tauFailS = F2ParityTrace.N(1.0),
                tauRestartS = F2ParityTrace.N(0.5),
                startR = F2ParityTrace.N(0.005),
                cPrime = F2ParityTrace.N(CPrime),
                deltaTime = F2ParityTrace.N(Dt)
            };

            F2FlightProfile profile = F2SyntheticFlightProfiles.ProductionFlight(options, 0.9, 1.0, 0.0,
                                                                                 F2ParityTrace.WearOptions(vectors));
            GovernorStateV03 state = F2SyntheticFlightProfiles.ProductionState(profile.Governor, options);
            // The forward propulsion module starts at durability 0.005, the same value written
            // into the header as startR.
            state.moduleStateById.Single(m => m.id == "prop-forward").durabilityR = 0.005;

            var store = new F2ShipRuntimeStore();
            store.Seed(KeyA, profile, state);
            GameWorld world = World(Options(store));
            GameEntity ship = Ship(world, new Vector2(100f, -50f));
            store.Bind(world, ship, KeyA);

            // TTX and the initial row are taken after Bind, so they describe the bound entity the
            // steps will act on.
            vectors.ttx = F2ParityTrace.Ttx(F2FlightSystem.Ttx(ship));
            vectors.initial = Snapshot(ship, store, -1, "prop-forward");
            F2ParityTrace.WriteInput(vectors.initial, F2FlightSystem.Pilot(ship));

            var rows = new List<F2ParityRow>();
            bool stopped = false;
            for (int tick = 0; tick < ticks; tick++)
            {
                // Each tick sets assist off and full forward thrust, with yaw +0.3 for the first
                // 60 ticks and −0.3 afterwards, so the forward module wears under steady load.
                ship.ReplaceFlightAssist(false);
                ship.SetLastPilotInput(1f, 0f, 0f, tick < 60 ? 0.3f : -0.3f);   // тяга + устойчивый курс

                var input = F2FlightSystem.Pilot(ship);
                world.Execute();

                var row = Snapshot(ship, store, tick, "prop-forward");
                F2ParityTrace.WriteInput(row, input);
                // On the first tick the module reports EmergencyStopped, exactly one restart
                // intent is submitted, with sequence 1 and control version 1, and it must be
                // queued. The stopped flag keeps later stopped ticks from submitting it again, and
                // the row records the intent for replays.
                if (!stopped && store.DurabilityState(KeyA).Module("prop-forward").Durability
                    == F2DurabilityStatus.EmergencyStopped)
                {
                    stopped = true;
                    // после аварийной остановки — одно намерение перезапуска
                    F2RestartIntentResult result = store.SubmitRestart(new F2ModuleRestartIntent
                    {
                        SessionGeneration = KeyA.SessionGeneration,
                        ShipInstanceId = KeyA.ShipInstanceId,
                        ControlVersion = 1,
                        ModuleId = "prop-forward",
                        Sequence = 1
                    }, KeyA, 1, out F2NotRestartableReason _);
                    Assert.That(result, Is.EqualTo(F2RestartIntentResult.Queued));
                    row.restartModule = "prop-forward";
                    row.restartSequence = 1;
                }
                rows.Add(row);
            }
            vectors.rows = rows.ToArray();
            return vectors;
        }

        [Test]
        public void WearSegmentsEcsRouteEqualsDirectSharedStepExactly()
        {
            // The vector must cover durability going below zero, an emergency stop, exactly one
            // restart intent and a Started attempt result. After the first stop tick, a Running
            // row with positive forward actual must follow. Both replays must then match exactly.
            F2ParityVectors v = GenerateWearVectors(120);
            int stopped = (int)F2DurabilityStatus.EmergencyStopped;
            Assert.That(v.rows.Any(r => F2ParityTrace.D(r.wearR) < 0), Is.True, "износ переходит через ноль");
            Assert.That(v.rows.Any(r => r.wearStatus == stopped), Is.True, "аварийная остановка");
            Assert.That(v.rows.Count(r => r.restartSequence > 0), Is.EqualTo(1), "одно намерение RESTART");
            Assert.That(v.rows.Any(r => r.wearLastResult == (int)F2AttemptResult.Started), Is.True,
                "попытка перезапуска успешна");
            int stop = v.rows.First(r => r.wearStatus == stopped).tick;
            Assert.That(v.rows.Any(r => r.tick > stop && r.wearStatus == (int)F2DurabilityStatus.Running
                                        && F2ParityTrace.D(r.actualForward) > 0),
                Is.True, "после перезапуска марш снова работает");
            Assert.That(F2ParityTrace.Compare(v.rows, F2ParityTrace.Replay(v), 0), Is.Empty);
            Assert.That(F2ParityTrace.CompareAnchored(v, F2ParityTrace.ReplayAnchored(v), 0), Is.Empty);
        }

        [TestCase("wearStatus")]
        [TestCase("wearDraws")]
        [TestCase("wearNextAttempt")]
        [TestCase("restartSequence")]
        public void WearCompareSeesDiscreteNodeState(string field)
        {
            // The anchored replay first passes within the ULP bound. Then one discrete field in
            // replay row 40 is raised by 1, as int or long according to the field's type. Both
            // comparers must report "discrete fields differ", so discrete state gets no ULP
            // tolerance.
            F2ParityVectors v = GenerateWearVectors(120);
            F2ParityRow[] replay = F2ParityTrace.ReplayAnchored(v);
            Assert.That(F2ParityTrace.CompareAnchored(v, replay, F2UnityParityUlps), Is.Empty);

            // Row 40 lies inside the 120 generated rows; the row is changed in place in the replay
            // array that is then compared.
            F2ParityRow row = replay[40];
            FieldInfo info = typeof(F2ParityRow).GetField(field);
            if (info.FieldType == typeof(int))
                info.SetValue(row, (int)info.GetValue(row) + 1);
            else
                info.SetValue(row, (long)info.GetValue(row) + 1L);

            Assert.That(F2ParityTrace.CompareAnchored(v, replay, F2UnityParityUlps),
                Has.Some.Contains("discrete fields differ"));
            Assert.That(F2ParityTrace.Compare(v.rows, replay, 0),
                Has.Some.Contains("discrete fields differ"));
        }

        [Category("LeftOut")]
        [Test]
        public void AnchoredUnityBoundDetectsWearDeviation()
        {
            // Same bound check as the TTX case, but the change is a 1.00001 factor on
            // wearPerEquivalentS in double, applied to a round-tripped copy.
            F2ParityVectors v = JsonSerializer.Deserialize<F2ParityVectors>(
                File.ReadAllText(Path.Combine(SectorTestPaths.RepoRoot(), ParityWearRelativePath)), ParityJson);
            Assert.That(F2ParityTrace.CompareAnchored(v, F2ParityTrace.ReplayAnchored(v), F2UnityParityUlps),
                Is.Empty, "исходный вектор проходит");

            var perturbed = JsonSerializer.Deserialize<F2ParityVectors>(
                JsonSerializer.Serialize(v, ParityJson), ParityJson);
            perturbed.wearPerEquivalentS = F2ParityTrace.N(F2ParityTrace.D(v.wearPerEquivalentS) * 1.00001);
            Assert.That(F2ParityTrace.CompareAnchored(v, F2ParityTrace.ReplayAnchored(perturbed), F2UnityParityUlps),
                Is.Not.Empty);
        }

        [Category("LeftOut")]
        [Test]
        public void RecordedWearVectorsMatchEcsRoute()
        {
            // The wear test compares the whole serialized object, header and source text included,
            // not just the rows, so any change to the generator's text also makes the stored file
            // stale.
            bool writeParity = System.Environment.GetEnvironmentVariable(
                                    "U2_F2_WRITE_PARITY") == "1";
            string parityPath = NumericReferenceEnvironment.Resolve(SectorTestPaths.RepoRoot(),
                ParityWearRelativePath, writeParity);
            F2ParityVectors generated = GenerateWearVectors(120);

            if (writeParity)
            {
                File.WriteAllText(parityPath, JsonSerializer.Serialize(generated, ParityJson).Replace(
                                     "\r\n", "\n") + "\n");
            }

            F2ParityVectors recorded = JsonSerializer.Deserialize<F2ParityVectors>(
                File.ReadAllText(parityPath), ParityJson);
            Assert.That(JsonSerializer.Serialize(recorded, ParityJson),
                Is.EqualTo(JsonSerializer.Serialize(generated, ParityJson)),
                "вектор износа устарел: U2_F2_WRITE_PARITY=1");
        }
    }
}
