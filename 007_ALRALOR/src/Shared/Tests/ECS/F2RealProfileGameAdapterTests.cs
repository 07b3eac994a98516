using System;
using System.IO;
using System.Linq;
using NUnit.Framework;
using ALRALOR.Server.Config;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.ECS.Systems;
using ALRALOR.Shared.Math;
using ALRALOR.Shared.Paint;
using ALRALOR.Shared.Physics;
using ALRALOR.Shared.PowerThermal;
using ALRALOR.Shared.PowerThermal.Flight;
using ALRALOR.Shared.Ships;
using ALRALOR.Shared.Tests.PowerThermal;
using EntityFactory = ALRALOR.Shared.ECS.EntityFactory;

namespace ALRALOR.Shared.Tests.ECS;

/// <summary>
/// Integration tests that issue each catalog hull through the same path as the game and then drive
/// the shared GameWorld tick by tick, checking fuel use, generator hysteresis, chemical thrust
/// under an empty battery, and that a world without the adapter stays inactive.
/// </summary>
[TestFixture]
[Category("Integration")]
public sealed class F2RealProfileGameAdapterTests
{
    /// <summary>
    /// Qualification profile catalog, rebuilt in SetUp before each test, so no test depends on
    /// another test's catalog state.
    /// </summary>
    private F2ShipProfileCatalog _catalog = null!;

    [SetUp]
    public void SetUp()
    {
        // Ship and preset loaders fill static registries, and TearDown resets them, so each test
        // starts from freshly loaded content.
        ShipCatalogLoader.LoadDirectory(WorldContentTestSetup.DiscoveryRoot);
        FixedShipPresetLoader.LoadFromFile(
            Path.Combine(AppContext.BaseDirectory, "configs", "ship-presets", "f1.json"));
        _catalog = F2ShipProfilePackageTests.Catalog();
    }

    [TearDown]
    public void TearDown()
    {
        ShipCatalog.Reset();
        FixedShipPresets.Reset();
    }

    /// <summary>
    /// Vacuum environment with no external heating or cooling. Ambient temperature defaults to 3 K
    /// and can be overridden by callers.
    /// </summary>
    internal static GovernorEnvironmentV03 Space(double temperatureK = 3.0) => new()
    {
        temperatureK = temperatureK,
        externalHeatingW = 0,
        externalCoolingW = 0,
    };

    /// <summary>
    /// Single() makes the helper throw unless the snapshot holds exactly one resource mass entry,
    /// which is the diesel tank of these profiles.
    /// </summary>
    private static double Fuel(F2ShipRuntimeStore store, F2RuntimeKey key) =>
        store.Snapshot(key).resourceMassKg.Single().massKg;

    private static double Charge(F2ShipRuntimeStore store, F2RuntimeKey key) =>
        store.Snapshot(key).electricalChargeJ;

    /// <summary>
    /// Capacity is read from the package as issued, so it ignores any editProfile override given to
    /// Issue.
    /// </summary>
    private static double Capacity(F2RealProfileIssue.Issued slot) =>
        slot.Package.Flight.Governor.electrical.storage.capacityJ.value;

    /// <summary>Масса = сухая из пакета + остаток топлива + груз.</summary>
    private static void AssertMass(F2ShipRuntimeStore store, F2RealProfileIssue.Issued slot, string label)
    {
        // Exact float equality holds only if the entity's mass is recomputed as dry plus cargo
        // plus the store's current fuel each time the fuel changes.
        var expected = CargoMassSystem.DryPlusCargoKg(slot.Entity) + (float)Fuel(store, slot.Key);
        Assert.That(slot.Entity.mass.Mass_kg, Is.EqualTo(expected), $"{label}: масса = F1 + топливо + груз");
        // Dry-plus-cargo must match the package's flight dry mass, plus its initial cargo, plus
        // each bay entry converted to kilograms by KilogramsPerScu, within 1e-3 kg.
        Assert.That(CargoMassSystem.DryPlusCargoKg(slot.Entity),
            Is.EqualTo(slot.Package.FlightDryMassKg + (float)slot.Package.InitialCargoMassKg
            + slot.Entity.cargoHold.Bay.Contents.Values.Sum() * CargoBay.KilogramsPerScu).Within(1e-3f));
    }

    /// <summary>Марш, рыскание и FA-гашение тратят дизель на каждом корабле.</summary>
    [Test]
    public void ThreeShipsSpendDieselAtThirtyHz()
    {
        // Each hull gets its own player id (1, 2, 3, …), while the RNG seed stays fixed at 11.
        int seed = 1;
        foreach (var (presetId, revision, hull, _) in F2ShipProfilePackageTests.Entries())
        {
            // A fresh store and world for each hull, so the shared key name "qual-b4" never
            // collides across iterations.
            var store = new F2ShipRuntimeStore();
            var world = F2RealProfileIssue.World(store, Space());
            var key = new F2RuntimeKey("qual-b4", hull);
            var s = F2RealProfileIssue.Issue(world, store, _catalog, presetId, revision, hull, key, rngSeed: 11, position: new Vector2(0f, 0f), playerId: seed++);
            AssertMass(store, s, hull + " старт");
            var e = s.Entity;

            double fuel0 = Fuel(store, key);
            // Flight assist is off, so the forward input goes straight to the main thrust and is
            // not turned into damping.
            e.ReplaceFlightAssist(false);
            e.SetLastPilotInput(1f, 0f, 0f, 0f);
            for (int i = 0; i < 30; i++) world.Execute();
            double afterThrust = Fuel(store, key);
            Assert.That(afterThrust, Is.LessThan(fuel0), hull + ": марш тратит дизель");
            Assert.That(e.velocity.Linear.Magnitude, Is.GreaterThan(0f));
            AssertMass(store, s, hull + " после марша");

            // Only the yaw axis is held, so any extra fuel use here comes from turning. The
            // engine-turn entry must appear exactly once in the last actual energy list.
            e.SetLastPilotInput(0f, 0f, 0f, 1f);
            for (int i = 0; i < 15; i++) world.Execute();
            double afterYaw = Fuel(store, key);
            Assert.That(afterYaw, Is.LessThan(afterThrust), hull + ": рыскание тратит дизель");
            Assert.That(store.LastActualJ(key).Single(x => x.id == "engine-turn").energyJ, Is.GreaterThan(0));

            // With assist back on and zero input, the remaining velocity is damped, which still
            // has to burn diesel.
            e.ReplaceFlightAssist(true);
            e.SetLastPilotInput(0f, 0f, 0f, 0f);
            for (int i = 0; i < 30; i++) world.Execute();
            Assert.That(Fuel(store, key), Is.LessThan(afterYaw), hull + ": FA-гашение тратит дизель");
            // Ticks add up to 30 + 15 + 30 = 75 world executions, so the store advances exactly
            // one tick per Execute.
            Assert.That(store.Tick(key), Is.EqualTo(75));
            AssertMass(store, s, hull + " после FA");
        }
    }

    /// <summary>SoC ниже 0,90 — включается; дозаряд до ёмкости; выше 1,00 — выключается.</summary>
    [Test]
    public void GeneratorCycleFollowsDataThresholds()
    {
        foreach (var (presetId, revision, hull, _) in F2ShipProfilePackageTests.Entries())
        {
            // SoC ниже 0,90 — включается; заряд растёт.
            var store = new F2ShipRuntimeStore();
            var world = F2RealProfileIssue.World(store, Space());
            var key = new F2RuntimeKey("qual-b4", hull);
            // Capacity comes from the same catalog resolve that Issue performs, so the threshold
            // below matches the issued profile.
            double capacity = _catalog.Resolve(presetId, revision, hull, F2ProfileUse.Qualification)
                .Flight.Governor.electrical.storage.capacityJ.value;
            F2RealProfileIssue.Issue(world, store, _catalog, presetId, revision, hull, key, rngSeed: 5,
                position: Vector2.Zero, editState: st => { st.electricalChargeJ = 0.90 * capacity; return st; });
            Assert.That(Charge(store, key), Is.EqualTo(0.90 * capacity));
            world.Execute();
            Assert.That(store.AdapterState(key).GeneratorLatched, Is.True, $"{hull}: SoC 0,90 — включён");
            Assert.That(Charge(store, key), Is.GreaterThan(0.90 * capacity), $"{hull}: заряд растёт");

            // Выше 1,00 — выключается; дозаряд до ёмкости.
            var store2 = new F2ShipRuntimeStore();
            var world2 = F2RealProfileIssue.World(store2, Space());
            // The run starts latched and 1e3 J short of capacity. The first tick is expected to
            // fill to capacity exactly (clamped, not overshooting), and the second tick to release
            // the latch.
            var s2 = F2RealProfileIssue.Issue(world2, store2, _catalog, presetId, revision, hull, key, rngSeed: 5,
                position: Vector2.Zero, editState: st => { st.electricalChargeJ -= 1e3; return st; },
                generatorLatched: true);
            world2.Execute();
            Assert.That(Charge(store2, key), Is.EqualTo(Capacity(s2)), $"{hull}: дозаряд до ёмкости");
            world2.Execute();
            Assert.That(store2.AdapterState(key).GeneratorLatched, Is.False, $"{hull}: SoC 1,00 — выключен");
        }
    }

    /// <summary>При нулевом заряде и горячем генераторе химическая тяга остаётся полной,
    /// а vital без питания называет причину power-limited.</summary>
    [Test]
    public void ChemicalThrustIgnoresElectricDeficit()
    {
        foreach (var (presetId, revision, hull, _) in F2ShipProfilePackageTests.Entries())
        {
            var store = new F2ShipRuntimeStore();
            var world = F2RealProfileIssue.World(store, Space());
            var key = new F2RuntimeKey("qual-b4", hull);
            // Empty battery plus a hot generator whose ready tick is far beyond the single tick
            // run, so no electrical recharge can happen during the test.
            var s = F2RealProfileIssue.Issue(world, store, _catalog, presetId, revision, hull, key, rngSeed: 3,
                position: Vector2.Zero, editState: st =>
                {
                    st.electricalChargeJ = 0.0;
                    return st;
                }, editDurability: d =>
                {
                    var generator = d.Module("generator");
                    generator.ThermalLatch = F2ThermalLatch.Hot;
                    // Durability edits only reach the governor because Issue projects the edited
                    // durability back onto the state.
                    generator.ThermalReadyTick = 1_000_000;
                    return d;
                });
            s.Entity.ReplaceFlightAssist(false);
            s.Entity.SetLastPilotInput(1f, 0f, 0f, 0f);
            world.Execute();
            // Nominal thrust is built from the issued config with the dry mass converted from
            // tonnes to kilograms, the same way Issue builds its probe.
            var nominal = ShipParamsBuilder.Build(s.Config, s.Config.Hull.DryMass_t * 1000f, speedMultiplier: 1.0f);
            Assert.That(store.LastEffort(key).BodyThrustN, Is.EqualTo(nominal.ThrustForwardN),
                $"{hull}: химическая тяга полная");
            Assert.That(Charge(store, key), Is.EqualTo(0), $"{hull}: бесплатного электричества нет");
            // Hull systems must report power-limited, so an electrical deficit is surfaced even
            // though propulsion is unaffected.
            Assert.That(store.Snapshot(key).lastLimitingReasons.Any(r => r.id == "hull-systems" && r.reason == "power-limited"), Is.True,
                $"{hull}: vital без питания — причина названа");
        }
    }

    /// <summary>Универсальное правило: без f2-profile мир F2 не активирует — ни presetId, ни hasF2Profile.</summary>
    [Test]
    public void DefaultWorldNeverActivates()
    {
        // No f2Adapter argument is passed, so the world has no adapter and Issue's final Bind has
        // nothing to attach to.
        var world = new GameWorld(new LocationConfig { CPrime_mps = F2RealProfileIssue.CPrime });
        Assert.That(world.F2Adapter, Is.Null);
        var store = new F2ShipRuntimeStore();
        // Issue is expected to throw, and afterwards no entity in the context may carry a
        // PowerThermal runtime.
        Assert.Throws<System.InvalidOperationException>(() =>
            F2RealProfileIssue.Issue(world, store, _catalog, "strizh", 1, "strizh",
                new F2RuntimeKey("qual-b4", "strizh"), rngSeed: 1, position: Vector2.Zero),
            "мир без adapter не связывает");
        Assert.That(world.Context.GetEntities().Any(e => e.hasPowerThermalRuntime), Is.False);
    }
}

/// <summary>Реальный путь выпуска f2-корабля в тестовом мире.</summary>
internal static class F2RealProfileIssue
{
    internal const float CPrime = 5000f;

    /// <summary>
    /// Builds a 1,000,000 by 1,000,000 world whose adapter options always use the Qualification
    /// profile, matching the resolve inside Issue.
    /// </summary>
    internal static GameWorld World(
        F2ShipRuntimeStore store,
        GovernorEnvironmentV03 environment,
        string requestedMode = "Normal",
        float cPrime = CPrime) => new(
        new LocationConfig { CPrime_mps = cPrime, WorldWidth_m = 1_000_000f, WorldHeight_m = 1_000_000f },
        f2Adapter: new F2GameAdapterOptions(store, environment, requestedMode, profileUse: F2ProfileUse.Qualification));

    /// <summary>
    /// The steps run in this order: resolve the package, apply its TTX to the fixed preset, check
    /// the probe's thrusts and dry mass against the package, create the entity, accept the session,
    /// refresh cargo mass, build and edit the governor state, seed the store, and finally bind it
    /// to the world.
    /// </summary>
    internal static Issued Issue(
        GameWorld world,
        F2ShipRuntimeStore store,
        F2ShipProfileCatalog catalog,
        string presetId,
        int presetRevision,
        string hullId,
        F2RuntimeKey key,
        uint rngSeed,
        Vector2 position,
        int playerId = 1,
        System.Func<GovernorStateV03, GovernorStateV03>? editState = null,
        bool generatorLatched = false,
        System.Func<F2ModuleDurabilityStateV1, F2ModuleDurabilityStateV1>? editDurability = null,
        System.Func<F2AdapterStateV1, F2AdapterStateV1>? editAdapter = null,
        System.Func<F2FlightProfile, F2FlightProfile>? editProfile = null)
    {
        var package = catalog.Resolve(presetId, presetRevision, hullId, F2ProfileUse.Qualification);
        var assembly = package.Flight.AssemblyTtx.ApplyTo(FixedShipPresets.Resolve(presetId, presetRevision, hullId));
        // The probe uses the dry mass in kilograms. CheckTtx compares its forward, reverse and
        // lateral thrust with the package.
        var probe = ShipParamsBuilder.Build(assembly, assembly.Hull.DryMass_t * 1000f, speedMultiplier: 1.0f);
        package.CheckTtx(
            probe.ThrustForwardN,
            probe.ThrustReverseN,
            probe.ThrustLateralN,
            (float)(assembly.Hull.DryMass_t * 1000f));
        var entity = EntityFactory.CreateShip(world.Context, assembly, position, playerId: playerId);
        new SessionLifecycleSystem(world.Context).OnConnectionAccepted(entity, "Pilot", assembly);
        // Cargo mass is refreshed before any runtime is seeded, so the entity's starting mass
        // already includes the package's initial cargo.
        CargoMassSystem.Refresh(entity);
        // The initial governor state depends only on the package and rngSeed. editState then sees
        // and may replace it.
        var state = package.InitialState(rngSeed);
        if (editState is not null)
            state = editState(state);
        // The generatorLatched flag is applied before editAdapter, so an adapter edit can still
        // override it.
        var adapter = F2AdapterStateV1.Initial(package.Revision);
        adapter.GeneratorLatched = generatorLatched;
        if (editAdapter is not null)
            adapter = editAdapter(adapter);
        // Durability stays null unless an edit is requested. In that case it is built from the
        // already edited state and projected back onto it.
        F2ModuleDurabilityStateV1? durability = null;
        if (editDurability is not null)
        {
            durability = editDurability(F2ModuleDurabilityStateV1.Initial(package.Flight, state, rngSeed));
            state = F2ModuleDurability.Project(durability, state);
        }
        // editProfile changes only the profile seeded into the store. The returned Package keeps
        // the catalog profile.
        store.Seed(key, editProfile?.Invoke(package.Flight) ?? package.Flight, state, adapter, durability);
        store.Bind(world, entity, key);
        return new Issued
        {
            Entity = entity,
            Key = key,
            Package = package,
            Config = assembly
        };
    }

    /// <summary>
    /// Handle returned by Issue, tying the entity to its store key, resolved package and assembled
    /// ship config.
    /// </summary>
    internal sealed class Issued
    {
        public GameEntity Entity = null!;
        public F2RuntimeKey Key;
        public F2ShipProfilePackage Package = null!;
        public ShipConfig Config = null!;
    }
}
