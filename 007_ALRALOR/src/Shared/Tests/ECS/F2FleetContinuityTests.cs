/*
 * Integration tests for switching a pilot between ships of one owned fleet. Each ship instance
 * keeps its own F2 runtime state (tick, fuel, charge, RNG, durability, generator latch) in one
 * shared F2ShipRuntimeStore, keyed by session generation and ship instance. SetUp builds two
 * worlds over that store, seeds two instances with different values and binds the pilot in world A
 * to the first. Tests move control with FleetActivation.Switch and fly with Fly, then compare
 * serialized snapshots to show that inactive instances stay frozen. Failure cases check that the
 * source stays enabled and bound and that control is not published.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Entitas;
using NUnit.Framework;
using ALRALOR.Server.Config;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.ECS.Systems;
using ALRALOR.Shared.Math;
using ALRALOR.Shared.Paint;
using ALRALOR.Shared.Personal;
using ALRALOR.Shared.PowerThermal;
using ALRALOR.Shared.PowerThermal.Flight;
using ALRALOR.Shared.Ships;
using ALRALOR.Shared.Tests.Helpers;
using ALRALOR.Shared.Tests.PowerThermal.F2Fixture;

namespace ALRALOR.Shared.Tests.ECS;
using Server = ALRALOR.Server;

/// <summary>Непрерывность F2-флота: экземпляры одного F1 хранят независимые состояния, тикает только активный.</summary>
[TestFixture, Category("Integration")]
public sealed class F2FleetContinuityTests
{
    /// <summary>
    /// Contract progress store whose commit always throws IOException, so a Switch that commits
    /// progress fails at that step and the tests can check what is rolled back.
    /// </summary>
    private sealed class FailingStore : IContractProgressStore
    {
        public void CommitContractProgress(ContractProgressSnapshot snapshot) =>
            throw new System.IO.IOException("full");
    }

    /// <summary>
    /// KeyA uses the session id as its ship instance id, so switching to Session returns to the
    /// starter ship; KeyB is the second hull with the ":18" suffix.
    /// </summary>
    private static readonly F2RuntimeKey KeyA = new("session:one", "session:one");
    private static readonly F2RuntimeKey KeyB = new("session:one", "session:one:18");
    private const string Session = "session:one";
    /// <summary>
    /// Must match KeyB.ShipInstanceId so that Switch(..., ShipB, ...) resolves to the KeyB runtime.
    /// </summary>
    private const string ShipB = Session + ":18";

    /// <summary>
    /// Keeps the last committed snapshot, so tests can inspect exactly what a successful switch or
    /// contract collection would write.
    /// </summary>
    private sealed class RecordingStore : IContractProgressStore
    {
        public ContractProgressSnapshot? Last;
        public int Commits;

        public void CommitContractProgress(ContractProgressSnapshot snapshot)
        {
            Last = snapshot;
            Commits++;
        }
    }

    /// <summary>
    /// Discards client errors; it only fills the ContractLifecycleSystem constructor argument.
    /// </summary>
    private sealed class Errors : IClientErrorSink
    {
        public void SendClientError(GameEntity player, uint requestKind, string reasonCode, string detail)
        {
        }
    }

    /// <summary>
    /// Shared by both worlds through the same adapter options, so a ship instance's state survives
    /// moving from one world to the other.
    /// </summary>
    private F2ShipRuntimeStore _store = null!;
    private GameWorld _a = null!;
    private GameWorld _b = null!;
    private GameEntity _pilot = null!;

    [SetUp]
    public void SetUp()
    {
        // Catalog and preset loads are global; TearDown resets both so that tests do not leak
        // content into each other.
        Server.Config.ShipCatalogLoader.LoadDirectory(WorldContentTestSetup.DiscoveryRoot);
        FixedShipPresetLoader.LoadFromFile(System.IO.Path.Combine(AppContext.BaseDirectory, "configs", "ship-presets", "f1.json"));
        _store = new F2ShipRuntimeStore();
        // Both worlds get this one options object and therefore the same store.
        var options = F2GameAdapterTests.Options(_store);
        _a = new GameWorld(GalaxyTestFixtures.TwinSector(1, 2, 1), f2Adapter: options);
        _b = new GameWorld(GalaxyTestFixtures.TwinSector(2, 1, 1), f2Adapter: options);
        _pilot = _a.CreatePlayerEntity(1);
        new SessionLifecycleSystem(_a.Context).OnConnectionAccepted(_pilot, "Pilot", _pilot.shipConfig.Config, 1000);
        _pilot.AddOwnedFleet(OwnedFleetData.Starter(Session));
        // Records the active ship's current state into the fleet data before the second hull is
        // edited below.
        FleetActivation.CaptureActive(_pilot, 1);
        // второй борт: своя поза и неполная обшивка
        _pilot.ownedFleet!.State.Ship(ShipB).Pose = new PersonalShipPose(2, 20, 30, 1f, 4, 5, 0.2f, false);
        _pilot.ownedFleet.State.Ship(ShipB).Health = 550f;
        _pilot.ownedFleet.State.Ship(ShipB).MaxHealth = _pilot.health.Max_HP;
        // The values differ between instances so that later checks can tell them apart: A has 120
        // kg fuel, RNG seed 11 and a latched generator; B has 40 kg fuel, 900000 J charge and seed
        // 22.
        F2GameAdapterTests.Seed(_store, KeyA, new F2SyntheticFlightProfiles.Options { FuelKg = 120.0, RngSeed = 11 }, generatorLatched: true);
        F2GameAdapterTests.Seed(_store, KeyB, new F2SyntheticFlightProfiles.Options { FuelKg = 40.0, ChargeJ = 900_000.0, RngSeed = 22 });
        // Only A gets a live binding; B exists in the store only as data until a switch binds it.
        _store.Bind(_a, _pilot, KeyA);
    }

    [TearDown]
    public void TearDown()
    {
        _a.Context.DestroyAllEntities();
        _b.Context.DestroyAllEntities();
        ShipCatalog.Reset();
        FixedShipPresets.Reset();
    }

    /// <summary>
    /// Whole snapshots are compared as JSON strings, so any changed field, such as tick, RNG or
    /// resources, breaks equality.
    /// </summary>
    private static string Json(object value) => System.Text.Json.JsonSerializer.Serialize(value);

    /// <summary>
    /// Single throws if the snapshot has no "fuel-main" entry or more than one.
    /// </summary>
    private double Fuel(F2RuntimeKey key) =>
        _store.Snapshot(key).resourceMassKg.Single(x => x.id == "fuel-main").massKg;

    /// <summary>
    /// World id 1 resolves to _a and every other id resolves to _b; the binding always uses the
    /// shared store.
    /// </summary>
    private FleetActivation Activation(IContractProgressStore? store = null) =>
        new(
            id => id == 1 ? _a : _b,
            store,
            new F2FleetBinding(_store, Session));

    /// <summary>
    /// Input is set once and then held; each Execute advances the bound instance by one tick, so 30
    /// calls give tick 30.0.
    /// </summary>
    private static void Fly(GameWorld world, GameEntity ship, int ticks)
    {
        ship.SetLastPilotInput(1f, 0f, 0f, 0.3f);
        for (var i = 0; i < ticks; i++)
        {
            world.Execute();
        }
    }

    [Test]
    public void SwitchRollbackAndInactiveFreeze()
    {
        var guid = _pilot.pilotIdentity!.SessionGuid;
        // А работает и изнашивается
        _store.QueueDamage(KeyA, "prop-reverse", 1.5);
        Fly(_a, _pilot, 30);
        Assert.That(_store.Tick(KeyA), Is.EqualTo(30.0));
        Assert.That(Fuel(KeyA), Is.LessThan(120.0));
        // The restart intent is queued while A is still active, but the assertions at the end show
        // that it is applied only on A's first tick after the return.
        Assert.That(_store.SubmitRestart(new F2ModuleRestartIntent { SessionGeneration = KeyA.SessionGeneration, ShipInstanceId = KeyA.ShipInstanceId, ControlVersion = 1, ModuleId = "prop-reverse", Sequence = 1 }, KeyA, 1, out _), Is.EqualTo(F2RestartIntentResult.Queued));
        // Freezes are taken after all of A's activity, so any later change to A can only come from
        // ticking while inactive.
        var frozenA = Json(_store.Snapshot(KeyA));
        var frozenDurabilityA = _store.DurabilityState(KeyA).Encode();

        // A → B
        var cmdB = Activation().Switch(_pilot, 1, ShipB, 2000);
        Assert.Multiple(() =>
        {
            Assert.That(_pilot.isEnabled, Is.False);
            Assert.That(_store.IsBound(KeyA), Is.False, "источник стал данными");
            Assert.That(cmdB.powerThermalRuntime.Key, Is.EqualTo(KeyB));
            Assert.That(cmdB.pilotIdentity.SessionGuid, Is.EqualTo(guid));
            Assert.That(cmdB.ownedFleet.State.ControlVersion, Is.EqualTo(2), "новый control context");
            // The target mass is dry plus cargo plus B's seeded 40 kg of fuel, and it must already
            // be set on the returned entity.
            Assert.That(cmdB.mass.Mass_kg, Is.EqualTo(CargoMassSystem.DryPlusCargoKg(cmdB) + 40.0f), "масса цели с запасами до публикации");
            Assert.That(_store.Tick(KeyB), Is.EqualTo(0.0), "B продолжает свой seed, а не A");
        });
        Fly(_b, cmdB, 20);
        // Executing world A while the pilot is disabled there must not tick or spend anything for
        // KeyA.
        _a.Execute();
        Assert.That(_store.Tick(KeyB), Is.EqualTo(20.0));
        Assert.That(Json(_store.Snapshot(KeyA)), Is.EqualTo(frozenA), "неактивный A не тикает и не тратит");
        Assert.That(_store.DurabilityState(KeyA).Encode(), Is.EqualTo(frozenDurabilityA), "узел износа A заморожен: очередь, cooldown, RNG");

        // B → A
        var back = Activation().Switch(cmdB, 2, Session, 3000);
        Assert.That(back.powerThermalRuntime.Key, Is.EqualTo(KeyA));
        Assert.That(Json(_store.Snapshot(KeyA)), Is.EqualTo(frozenA), "возврат продолжает тот же tick/RNG/заряд/запас");
        Assert.That(back.pilotIdentity.SessionGuid, Is.EqualTo(guid));

        Fly(_a, back, 1);
        // 30 ticks before the switch plus 1 after it gives 31, so A resumed from its own tick
        // count instead of restarting or taking B's 20.
        Assert.That(_store.Tick(KeyA), Is.EqualTo(31.0));
        Assert.That(_store.Snapshot(KeyB).rng.seed, Is.EqualTo(22u), "состояния экземпляров независимы");
        Assert.That(_store.AdapterState(KeyA).GeneratorLatched, Is.True, "защёлка A пережила A→B→A и такты");
        Assert.That(_store.AdapterState(KeyB).GeneratorLatched, Is.False, "защёлка B своя");
        var reverse = _store.DurabilityState(KeyA).Module("prop-reverse");
        Assert.That(reverse.Durability, Is.EqualTo(F2DurabilityStatus.EmergencyStopped), "авария A пережила A→B→A");
        Assert.That(reverse.RestartArmed, Is.True, "намерение применено первым тактом после возврата");
        // Zero RNG draws shows that the restart was only armed, with no attempt rolled while the
        // cooldown runs.
        Assert.That(reverse.RngDraws, Is.EqualTo(0), "cooldown ещё идёт: попытки не было");
        Assert.That(_store.DurabilityState(KeyB).Modules.All(m => m.Durability == F2DurabilityStatus.Running), Is.True, "узел B свой");
    }

    [Test]
    public void ThrownCommitKeepsSourceAndBothStates()
    {
        // Five ticks give A a state that differs from its seed, so the freeze checks are
        // meaningful.
        Fly(_a, _pilot, 5);
        var frozenA = Json(_store.Snapshot(KeyA));
        var beforeB = Json(_store.Snapshot(KeyB));
        var failing = Activation(new FailingStore());
        Assert.Throws<System.IO.IOException>(() => failing.Switch(_pilot, 1, ShipB, 2000));
        Assert.Multiple(() =>
        {
            Assert.That(_pilot.isEnabled, Is.True);
            Assert.That(_pilot.hasPowerThermalRuntime, Is.True);
            Assert.That(_store.IsBound(KeyA), Is.True);
            // The candidate's binding to KeyB is created and then torn down when the commit
            // throws, leaving no player entity in _b.
            Assert.That(_store.IsBound(KeyB), Is.False, "кандидат уничтожен вместе с binding");
            Assert.That(_b.Context.GetEntities(GameMatcher.PlayerOwned), Is.Empty);
            Assert.That(Json(_store.Snapshot(KeyA)), Is.EqualTo(frozenA));
            Assert.That(Json(_store.Snapshot(KeyB)), Is.EqualTo(beforeB));
            Assert.That(_pilot.ownedFleet!.State.ControlVersion, Is.EqualTo(1));
        });
    }

    [Test]
    public void SwitchCandidateCarriesF2OfAllShips()
    {
        // A third instance is seeded but never bound or flown; the committed fleet must still
        // carry its F2 node.
        var shipP = new F2RuntimeKey(Session, Session + ":19");
        F2GameAdapterTests.Seed(
            _store, shipP,
            new F2SyntheticFlightProfiles.Options { FuelKg = 10.0, RngSeed = 33 });
        Fly(_a, _pilot, 3);
        // The capture records tick 3; two more ticks then make it stale, so the switch must take
        // tick 5 from the store instead of this capture.
        FleetActivation.CaptureActive(_pilot, 1);
        Assert.That(_pilot.ownedFleet!.State.Ship(KeyA.ShipInstanceId).F2!.Read(_store.Profile(KeyA)).Governor.tickIndex, Is.EqualTo(3));
        Fly(_a, _pilot, 2);

        var recording = new RecordingStore();
        Activation(recording).Switch(_pilot, 1, ShipB, 2000);

        var fleet = recording.Last!.Fleet!;
        foreach (var key in new[] { KeyA, KeyB, shipP })
        {
            Assert.That(
                fleet.Ship(key.ShipInstanceId).F2!.CanonicalJson(),
                Is.EqualTo(Node(_store, key)),
                $"f2 {key.ShipInstanceId} = запись store");
        }
        Assert.That(
            fleet.Ship(KeyA.ShipInstanceId).F2!.Read(_store.Profile(KeyA)).Governor.tickIndex, Is.EqualTo(5),
            "узел источника обновлён по версии записи, а не взят из прежнего захвата");
    }

    /// <summary>
    /// The expected value is built from the store checkpoint in the same canonical JSON form as the
    /// committed node.
    /// </summary>
    private static string Node(F2ShipRuntimeStore store, F2RuntimeKey key) =>
        F2ShipCheckpointData.From(store.Checkpoint(key)).CanonicalJson();

    [Test]
    public void MissingInstanceIsRefusedWithoutLazyRefill()
    {
        // A fresh empty store holds neither KeyA nor KeyB, so the switch has no runtime for the
        // target.
        var store = new F2ShipRuntimeStore();
        var lonely = new FleetActivation(
            id => id == 1 ? _a : _b,
            null,
            new F2FleetBinding(store, Session));
        // Any exception type is accepted here; the other assertions require that nothing was
        // created or seeded.
        Assert.Catch<Exception>(() => lonely.Switch(_pilot, 1, ShipB, 2000));
        Assert.That(_pilot.isEnabled, Is.True);
        Assert.That(_b.Context.GetEntities(GameMatcher.PlayerOwned), Is.Empty, "кандидат не создавался");
        Assert.That(store.Contains(KeyB), Is.False, "отказ не засеял ресурс");
    }

    [Test]
    public void BoundSourceWithoutRouteBindingIsRefusedBeforeMaterialization()
    {
        var frozenA = Json(_store.Snapshot(KeyA));
        var frozenB = Json(_store.Snapshot(KeyB));
        // The first route has no binding at all; the second binds to a different empty store where
        // KeyA is not bound, so in both cases the source binding cannot be found through the
        // route.
        var routes = new[]
        {
            new FleetActivation(id => id == 1 ? _a : _b, null, null, null),
            new FleetActivation(id => id == 1 ? _a : _b, null, new F2FleetBinding(new F2ShipRuntimeStore(), Session))
        };
        foreach (var route in routes)
        {
            Assert.Throws<InvalidOperationException>(() => route.Switch(_pilot, 1, ShipB, 2000));
            Assert.Multiple(() =>
            {
                Assert.That(_pilot.isEnabled, Is.True);
                Assert.That(_pilot.powerThermalRuntime!.Key, Is.EqualTo(KeyA), "binding не снят");
                Assert.That(_b.Context.GetEntities(GameMatcher.PlayerOwned), Is.Empty, "кандидат не создавался");
                Assert.That(_store.IsBound(KeyB), Is.False);
                Assert.That(Json(_store.Snapshot(KeyA)), Is.EqualTo(frozenA));
                Assert.That(Json(_store.Snapshot(KeyB)), Is.EqualTo(frozenB));
                Assert.That(_pilot.ownedFleet!.State.ControlVersion, Is.EqualTo(1));
            });
        }
    }

    [Test]
    public void SecondActiveBindingOfOneInstanceIsRefused()
    {
        // кандидат B получил живое тело другой сущности через общее хранилище
        var intruder = F2GameAdapterTests.Ship(_b, new Vector2(5000, 0), 9);
        _store.Bind(_b, intruder, KeyB);
        Assert.Throws<InvalidOperationException>(() => Activation().Switch(_pilot, 1, ShipB, 2000));
        Assert.That(_pilot.isEnabled, Is.True);
        // Counting without the intruder checks that no candidate entity was left behind.
        Assert.That(_b.Context.GetEntities(GameMatcher.PlayerOwned).Count(e => e != intruder), Is.EqualTo(0));
    }

    [Test]
    public void PersonalSaveCarriesF2OnlyAsCheckpointNode()
    {
        // Only OwnedShipData may expose an F2-like property, and only the one named "F2"; the
        // other two types may have none.
        var f2Like = new Dictionary<Type, string[]>
        {
            [typeof(OwnedShipData)] = new[] { "F2" },
            [typeof(OwnedFleetData)] = Array.Empty<string>(),
            [typeof(ContractProgressSnapshot)] = Array.Empty<string>()
        };
        foreach (var (type, names) in f2Like)
        {
            foreach (var property in type.GetProperties())
            {
                Assert.That(
                    !(property.Name.Contains("Governor") || property.Name.Contains("F2") || property.Name.Contains("PowerThermal"))
                    || names.Contains(property.Name),
                    Is.True,
                    $"{type.Name}.{property.Name}");
                // F2ShipCheckpointData, the type of OwnedShipData.F2, must therefore live outside
                // the PowerThermal namespaces for this loop to pass.
                Assert.That(
                    (property.PropertyType.Namespace?.StartsWith("ALRALOR.Shared.PowerThermal") == true) || property.PropertyType == typeof(F2ShipRuntimeStore),
                    Is.False,
                    $"{type.Name}.{property.Name}: runtime-тип в сохранении");
            }
        }

        Assert.That(
            typeof(OwnedShipData).GetProperty("F2")!.PropertyType, Is.EqualTo(typeof(F2ShipCheckpointData)));
    }

    [Test]
    public void RetiredCarrierIsNeverAtStation()
    {
        // The retired hull carries exactly the 2 steel_plate that the contract below asks for, so
        // only its retired status can stop delivery on docking.
        var pose = new PersonalShipPose(1, 0f, 0f, 0f, 0f, 0f, 0f, true, 2);
        _pilot.ownedFleet!.State.RetiredShips = new List<RetiredShipData>
        {
            new()
            {
                Receipt = new F2RetirementReceiptV1 { OperationId = "op", RetiredShipInstanceId = "old-pony" },
                Ship = new OwnedShipData
                {
                    ShipInstanceId = "old-pony",
                    Pose = pose,
                    Cargo = new Dictionary<string, float> { ["steel_plate"] = 2f, ["iron_ore"] = 1f }
                }
            }
        };
        _pilot.cargoHold.Bay.ForConfiscation.Add(new ContractCargoForConfiscation
        {
            ContractId = 5,
            CarrierShipInstanceId = "old-pony",
            CargoTypeId = "iron_ore",
            ScuTotal = 1f
        });
        // Entitas throws when a component is added twice, so an existing contract is removed
        // first.
        if (_pilot.hasActiveContract)
        {
            _pilot.RemoveActiveContract();
        }
        _pilot.AddActiveContract(42, "cargo", new StationAddress(1, 1), new StationAddress(1, 2), "steel_plate", 2f, 300, 0, 1000, 0, "E", false);
        _pilot.activeContract!.CarrierShipInstanceId = "old-pony";
        _pilot.activeContract.RemainingGameTimeS = 1000;
        var lifecycle = new ContractLifecycleSystem(_a.Context, new SectorAddressResolver(_a.Context), new Errors(), new RecordingStore());
        // Docking must not throw even though the contract's carrier is a retired ship.
        Assert.DoesNotThrow(() => lifecycle.OnDocked(_pilot, 5000));
        Assert.That(_pilot.activeContract.State, Is.EqualTo(ContractLifecycleState.Accepted), "прибытие ничего не сдаёт");
        Assert.That(_pilot.cargoHold.Bay.ForConfiscation.Single().CarrierShipInstanceId, Is.EqualTo("old-pony"), "и не конфискует");
    }

    [Test]
    public void UndockSwitchFailureKeepsLifecycleTransition()
    {
        var before = _store.Snapshot(KeyA);
        // Opens a hangar anchor at 1000 ms; the failed switch at 61000 ms settles 61000 − 1000 =
        // 60000 ms, which is 60.0 s, matching the Settle call below.
        _store.EnterHangar(KeyA, 1000);
        var version = _store.StateVersion(KeyA);
        Assert.Throws<System.IO.IOException>(() => Activation(new FailingStore()).Switch(_pilot, 1, ShipB, 61000));
        // The expected energy is computed analytically from the pre-hangar snapshot over those 60
        // s.
        var expected = F2ShipLifecycle.Settle(before, _store.Profile(KeyA), 60.0).shipEnergyJ;
        Assert.Multiple(() =>
        {
            Assert.That(_store.LifecycleState(KeyA).HangarAnchorUnixMs, Is.Null, "отметка закрыта и не открыта снова");
            Assert.That(_store.Snapshot(KeyA).shipEnergyJ, Is.EqualTo(expected), "контакт учтён один раз аналитикой");
            // The settlement survives the thrown commit and bumps the version, so the source's
            // hangar transition is kept even though the switch rolled back.
            Assert.That(_store.StateVersion(KeyA), Is.GreaterThan(version), "версия выросла — фоновая запись увидит переход");
            Assert.That(_pilot.isEnabled && _store.IsBound(KeyA), Is.True, "источник активен и связан");
            Assert.That(_store.IsBound(KeyB), Is.False);
            Assert.That(_b.Context.GetEntities(GameMatcher.PlayerOwned), Is.Empty, "цель уничтожена");
            Assert.That(_pilot.ownedFleet!.State.ControlVersion, Is.EqualTo(1), "управление не опубликовано");
        });

        Fly(_a, _pilot, 1);
        // A normal tick proves that the closed anchor leaves no pending hangar contact to block
        // the source.
        Assert.That(_store.Tick(KeyA), Is.EqualTo(1.0), "такт источника без HANGAR_CONTACT_UNSETTLED");
        var afterTick = _store.Snapshot(KeyA).shipEnergyJ;
        // The retry at 120000 ms succeeds; the source energy is unchanged because the anchor is
        // already closed and the earlier settlement is not applied again.
        var cmdB = Activation(new RecordingStore()).Switch(_pilot, 1, ShipB, 120000);
        Assert.That(_store.Snapshot(KeyA).shipEnergyJ, Is.EqualTo(afterTick), "повтор: сверка источника без изменений (Δt учтён)");
        Assert.That(cmdB.powerThermalRuntime.Key, Is.EqualTo(KeyB));
    }

    [Test]
    public void NormalizedCandidateReachesDiskAndEcs()
    {
        // Both paths run: with a store the committed file is checked too, and with null only ECS
        // and Capture are checked.
        foreach (var withStore in new[] { true, false })
        {
            _pilot.ownedFleet!.State.RetiredShips = new List<RetiredShipData>
            {
                new()
                {
                    Receipt = new F2RetirementReceiptV1 { OperationId = "op-" + withStore, RetiredShipInstanceId = "old-pony" },
                    Ship = new OwnedShipData
                    {
                        ShipInstanceId = "old-pony",
                        Cargo = new Dictionary<string, float> { ["iron_ore"] = 1f }
                    }
                }
            };
            if (_pilot.hasActiveContract)
            {
                _pilot.RemoveActiveContract();
            }
            _pilot.AddActiveContract(42, "cargo", new StationAddress(1, 1), new StationAddress(1, 2), "steel_plate", 2f, 300, 0, 1000, 0, "E", false);
            _pilot.activeContract!.CarrierShipInstanceId = "old-pony";
            _pilot.activeContract.State = ContractLifecycleState.Delivered;
            var credits = _pilot.wallet.CreditsBalance;
            var recording = withStore ? new RecordingStore() : null;
            var lifecycle = new ContractLifecycleSystem(_a.Context, new SectorAddressResolver(_a.Context), new Errors(), recording);
            // The contract is already Delivered, so Collect pays the reward of 300 given in
            // AddActiveContract.
            Assert.That(lifecycle.Collect(_pilot, 42, 5000), Is.True);
            Assert.That(_pilot.wallet.CreditsBalance, Is.EqualTo(credits + 300), "награда один раз");
            Assert.That(_pilot.ownedFleet.State.RetiredShips!.Single().Ship, Is.Null, "ECS: снимок сжат");
            Assert.That(ContractProgressSnapshot.Capture(_pilot).Fleet!.RetiredShips!.Single().Ship, Is.Null, "новый Capture: снимок сжат");
            if (recording != null)
            {
                Assert.That(recording.Last!.Fleet!.RetiredShips!.Single().Ship, Is.Null, "файл: снимок сжат");
                // "op-" + true gives "op-True", so the receipt from this iteration is the one that
                // was kept while the ship snapshot was dropped.
                Assert.That(recording.Last.Fleet.RetiredShips![0].Receipt.OperationId, Is.EqualTo("op-True"), "receipt остаётся");
            }
        }
    }
}
