/*
 * NUnit tests that pin down how the flight step trusts a state carrying proof of verification.
 * SetUp loads the global ship catalogs and picks the "diesel_pony/start" anchor fixture, and
 * TearDown resets those catalogs. Unverified builds a state from a fresh store snapshot, and Step
 * runs F2FlightStep.Step with one fixed pilot command. TreeEqual and KinBits compare results bit
 * for bit. Together they show that copies share nothing and that the trusted and fully checked
 * chains agree. A state edited, assigned or repaired outside a committed step is checked in full
 * again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NUnit.Framework;
using ALRALOR.Server.Config;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.ECS.Systems;
using ALRALOR.Shared.PowerThermal;
using ALRALOR.Shared.PowerThermal.Flight;
using ALRALOR.Shared.Physics;
using ALRALOR.Shared.Ships;
using ALRALOR.Shared.Tests.Network;

namespace ALRALOR.Shared.Tests.PowerThermal;

/// <summary>
/// Доверенный режим шага: копии схемы ядра не делят изменяемых объектов с образцом, проверенный
/// профиль не выдаётся наружу, доверенная цепочка шагов совпадает с полностью проверенной, а
/// выданное, присвоенное или изменённое мимо шага состояние проверяется заново.
/// </summary>
[TestFixture]
public sealed class F2StepTrustTests
{
    /// <summary>
    /// One control tick of 1/30 s, so the 60 and 90 step loops below cover 2 s and 3 s of flight.
    /// </summary>
    private const double ControlStepSeconds = 1d / 30d;
    /// <summary>
    /// Replaced in every SetUp, so each test starts from a freshly built fixture store, entity and
    /// world.
    /// </summary>
    private Network.F2AnchorFixtures.Fixture _f = null!;
    /// <summary>
    /// The profile whose internal governor, GovernorUnsafe, serves as the reference instance in
    /// every proof check below.
    /// </summary>
    private F2FlightProfile _profile = null!;

    [SetUp]
    public void SetUp()
    {
        // Catalogs are filled before the fixtures are enumerated, and First throws if no fixture
        // has that name.
        ShipCatalogLoader.LoadDirectory(WorldContentTestSetup.DiscoveryRoot);
        FixedShipPresetLoader.LoadFromFile(Path.Combine(AppContext.BaseDirectory, "configs", "ship-presets", "f1.json"), null);
        _f = Network.F2AnchorFixtures.All().First(x => x.Name == "diesel_pony/start");
        _profile = _f.Store.Profile(_f.Key);
    }

    [TearDown]
    public void TearDown()
    {
        // Both catalogs are static, so they are reset here to keep one test's loaded content out
        // of the next SetUp.
        ShipCatalog.Reset();
        FixedShipPresets.Reset();
    }

    /// <summary>
    /// Состояние без доказательства проверки: ядро — свежий снимок хранилища, кинематика нулевая.
    /// </summary>
    private F2FlightState Unverified() => new()
    {
        ShipInstanceId = _f.Key.ShipInstanceId,
        Governor = _f.Store.Snapshot(_f.Key),
        Kinematics = default,
        MassKg = _f.Entity.mass.Mass_kg,
        InertiaKgm2 = _f.Entity.mass.Inertia_kgm2,
        Adapter = _f.Store.AdapterState(_f.Key),
        Durability = _f.Store.DurabilityState(_f.Key),
    };

    /// <summary>
    /// Every call uses the same profile, pilot command, environment and mode, so two equal input
    /// states should give bitwise equal outputs. Ttx is derived from the passed state's mass and
    /// inertia, not from the entity's.
    /// </summary>
    private F2FlightStepResult Step(F2FlightState state) => F2FlightStep.Step(new F2FlightStepInput
    {
        Profile = _profile,
        State = state,
        ExpectedShipInstanceId = _f.Key.ShipInstanceId,
        Pilot = F2FlightInputs.Pilot(1f, 0f, 0f, YawCommandKind.TorqueFraction, 0.2f, true, false),
        Ttx = F2FlightInputs.Ttx(_f.Entity.shipConfig.Config, state.MassKg, state.InertiaKgm2,
            CargoMassSystem.DryPlusCargoKg(_f.Entity)),
        CPrime = _f.World.SpeedOfLight,
        DeltaTime = (float)ControlStepSeconds,
        Environment = _f.World.F2Adapter.Environment,
        RequestedMode = "Normal",
    });

    /// <summary>
    /// Равенство деревьев: одна форма, числа сравниваются побитно.
    /// </summary>
    private static bool TreeEqual(object? a, object? b)
    {
        // Two nulls are equal, and a single null makes the trees unequal.
        if (a is null || b is null) return a is null && b is null;
        if (a is double x && b is double y)
        {
            // Compared by bits: NaN equals NaN with the same payload, while 0.0 and -0.0 compare
            // unequal.
            return BitConverter.DoubleToInt64Bits(x) == BitConverter.DoubleToInt64Bits(y);
        }
        // Strings and booleans are the only leaves compared by value besides doubles.
        if (a is string || a is bool) return a.Equals(b);
        if (a is IDictionary<string, object?> da && b is IDictionary<string, object?> db)
        {
            // SequenceEqual compares keys in order, so the same keys in a different order make the
            // trees unequal.
            return da.Keys.SequenceEqual(db.Keys) && da.Keys.All(key => TreeEqual(da[key], db[key]));
        }
        if (a is IList la && b is IList lb)
        {
            // Lists must match in length and element by element at each index.
            return la.Count == lb.Count && Enumerable.Range(0, la.Count).All(i => TreeEqual(la[i], lb[i]));
        }
        // Any other leaf type, an int included, makes the trees compare unequal even if the values
        // match.
        return false;
    }

    /// <summary>
    /// Floats are turned into their int bit patterns and joined, so string equality is a bitwise
    /// check whose failure message shows the differing field; TurnDir is appended after the bar.
    /// </summary>
    private static string KinBits(ShipKinematicState k) => string.Join(",",
        new[] { k.Position.X, k.Position.Y, k.Rotation, k.LinearMomentum.X, k.LinearMomentum.Y,
            k.AngularMomentum, k.LinearVelocity.X, k.LinearVelocity.Y, k.AngularVelocity }
            .Select(BitConverter.SingleToInt32Bits))
        + "|" + k.TurnDir;

    // Обёртки ради читаемых имён во всех сообщениях проверки; действуют как прямой вызов.
    private static object? Tree(object? value) => GovernorSchemaV03.Encode(value);

    /// <summary>
    /// Closes a non-public static generic method of GovernorSchemaV03 over the sample's runtime
    /// type. A missing method surfaces as a NullReferenceException, and an exception thrown inside
    /// arrives wrapped in TargetInvocationException.
    /// </summary>
    private static object? CopyRuntime(string method, object? sample) =>
        typeof(GovernorSchemaV03)
            .GetMethod(method, System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)!
            .MakeGenericMethod(sample!.GetType())
            .Invoke(null, new[] { sample });

    /// <summary>
    /// Глубокий обход по публичным свойствам и элементам массивов: ни один ссылочный объект, кроме
    /// строк, не должен быть общим у образца и его копии.
    /// </summary>
    private static void AssertNoSharedMutable(object? a, object? b, string path)
    {
        // Recursion stops at nulls, strings and value types. If only one side is null, nothing is
        // asserted.
        if (a is null || b is null || a is string || a.GetType().IsValueType) return;
        Assert.That(ReferenceEquals(a, b), Is.False, $"{path}: общий изменяемый объект");
        if (a is Array arrayA)
        {
            // The copy is assumed to hold an array at the same path, and its indices are walked
            // using the sample's length.
            var arrayB = (Array)b;
            for (var i = 0; i < arrayA.Length; i++) AssertNoSharedMutable(arrayA.GetValue(i), arrayB.GetValue(i), $"{path}[{i}]");
            return;
        }
        // Only public instance properties without indexers are walked. Fields are not visited.
        foreach (var prop in a.GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
            .Where(p => p.GetIndexParameters().Length == 0))
        {
            AssertNoSharedMutable(prop.GetValue(a), prop.GetValue(b), $"{path}.{prop.Name}");
        }
    }

    [Test]
    public void CopyEqualsTreeCopyAndSharesNothing()
    {
        // Samples come from one step on an unverified state: output governor, next-state governor,
        // profile copy, and the work, reservation, grant and limit results.
        var result = Step(Unverified());
        foreach (var sample in new object?[] { result.Governor, result.Next.Governor,
            _profile.Governor, result.WorkJ, result.Reservations, result.Grants, result.Limits })
        {
            var fast = CopyRuntime("Copy", sample);
            var tree = CopyRuntime("CopyViaTree", sample);
            // Быстрая копия должна совпадать с копией через дерево.
            Assert.That(TreeEqual(GovernorSchemaV03.Encode(fast), GovernorSchemaV03.Encode(tree)), Is.True, $"{sample!.GetType().Name}: та же копия");
            // Checked separately because an equal encoding need not imply the same runtime type.
            Assert.That(fast!.GetType(), Is.EqualTo(tree!.GetType()));
            // Sharing is checked only between the sample and the fast copy.
            AssertNoSharedMutable(sample, fast, sample.GetType().Name);
        }
    }

    [Test]
    public void ValidatedProfileIsNeverHandedOutOrChanged()
    {
        // Encoded before anything else, so later edits and steps are compared against this tree.
        var before = Tree(_profile.GovernorUnsafe);
        var handed = _profile.Governor;
        Assert.That(ReferenceEquals(handed, _profile.GovernorUnsafe), Is.False, "наружу — только копия");
        // Two reads must give two distinct objects.
        Assert.That(ReferenceEquals(handed, _profile.Governor), Is.False, "каждый вызов — новая копия");
        // Editing the handed copy must not reach the internal instance.
        handed.modules[0].capW.value = 1;
        handed.numerical.maxTickDeltaK.value = 1e-9;
        var state = Unverified();
        // Each step feeds its Next back in, 60 ticks in all.
        for (var i = 0; i < 60; i++) state = Step(state).Next;
        Assert.That(TreeEqual(Tree(_profile.GovernorUnsafe), before), Is.True,
            "ни правка выданной копии, ни 60 шагов не меняют проверенный экземпляр");
        // Every public property typed GovernorProfileV03 is probed, so a property added later is
        // covered too.
        foreach (var m in typeof(F2FlightProfile).GetMembers(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
        {
            if (m is System.Reflection.PropertyInfo p && p.PropertyType == typeof(GovernorProfileV03))
                Assert.That(ReferenceEquals(p.GetValue(_profile), _profile.GovernorUnsafe), Is.False, $"{p.Name} отдаёт проверенный экземпляр");
        }
    }

    [Test]
    public void TrustedChainEqualsFullyCheckedChain()
    {
        var trusted = Unverified();
        // Both chains start from equal unverified states. Only the full chain loses its proof each
        // tick, through the copy below.
        var full = Unverified();
        for (var i = 0; i < 90; i++)
        {
            var t = Step(trusted);
            var f = Step(full);
            // Governor output, kinematics and mass are compared bitwise every tick, so the first
            // diverging tick is named in the message.
            Assert.That(TreeEqual(GovernorSchemaV03.Encode(t.Governor), GovernorSchemaV03.Encode(f.Governor)), Is.True, $"такт {i}: итог ядра");
            Assert.That(KinBits(t.Next.Kinematics), Is.EqualTo(KinBits(f.Next.Kinematics)), $"такт {i}: кинематика");
            Assert.That(BitConverter.SingleToInt32Bits(t.Next.MassKg), Is.EqualTo(BitConverter.SingleToInt32Bits(f.Next.MassKg)));
            trusted = t.Next;
            full = f.Next;
            // Копия снимает доказательство: вторая цепочка каждый такт проходит полную проверку.
            full.Governor = GovernorSchemaV03.Copy(full.Governor);
        }
    }

    [Test]
    public void HandedOutStateIsFullyChecked()
    {
        // A Next from a checked step, then edited in place.
        var state = Step(Unverified()).Next;
        // Writing NaN into the handed state must make the next step throw.
        state.Governor.shipEnergyJ = double.NaN;
        Assert.That(() => Step(state), Throws.InstanceOf<Exception>(), "испорченное выданное состояние отказано");
    }

    [Test]
    public void TrustedPathStillChecksTickInputs()
    {
        // Недопустимая окружающая среда: такт должен быть отказан и на доверенном пути.
        var environment = new GovernorEnvironmentV03
        {
            temperatureK = 1e9,
            externalHeatingW = 0,
            externalCoolingW = 0,
        };
        // State and Ttx are left unset here and filled in below, so that one input object serves
        // both runs.
        var input = new F2FlightStepInput
        {
            Profile = _profile,
            ExpectedShipInstanceId = _f.Key.ShipInstanceId,
            Pilot = F2FlightInputs.Pilot(0f, 0f, 0f, YawCommandKind.TorqueFraction, 0f, true, false),
            CPrime = _f.World.SpeedOfLight,
            DeltaTime = (float)ControlStepSeconds,
            Environment = environment,
            RequestedMode = "Normal",
        };

        // Выход проверенного шага несёт доказательство — так идёт доверенный путь.
        var verified = Step(Unverified()).Next;
        input.State = verified;
        // Ttx is computed from the verified state and kept unchanged for the second run.
        input.Ttx = F2FlightInputs.Ttx(_f.Entity.shipConfig.Config, verified.MassKg, verified.InertiaKgm2,
            CargoMassSystem.DryPlusCargoKg(_f.Entity));
        var trusted = Assert.Throws<GovernorTickRefusalException>(() => F2FlightStep.Step(input))!;
        // The proof is still present after the refusal, which shows the first run started on the
        // trusted path.
        Assert.That(verified.VerifiedFor(_profile.GovernorUnsafe), Is.Not.Null, "шёл доверенный путь");

        // Тот же вход на состоянии без доказательства проходит полную проверку.
        input.State = Unverified();
        // Only State differs from the trusted run.
        var full = Assert.Throws<GovernorTickRefusalException>(() => F2FlightStep.Step(input))!;

        // Error path and code pairs must match in the same order.
        Assert.That(trusted.errors.Select(e => e.path + ":" + e.code),
            Is.EqualTo(full.errors.Select(e => e.path + ":" + e.code)),
            "те же отказы, что у полной проверки");
        // The environment's refusal must be among the errors.
        Assert.That(trusted.errors.Select(e => e.code), Does.Contain("INADMISSIBLE_TICK"));
    }

    [Test]
    public void AssignedStateIsFullyChecked()
    {
        var state = Step(Unverified()).Next;
        var snapshot = _f.Store.Snapshot(_f.Key);
        // The snapshot's tick index is copied from the state before the charge is set to -1 and
        // the whole snapshot is assigned.
        snapshot.tickIndex = state.Tick;
        snapshot.electricalChargeJ = -1;
        state.Governor = snapshot;
        // An assigned governor must not inherit the step's proof.
        Assert.That(() => Step(state), Throws.InstanceOf<Exception>(), "присвоенное недопустимое состояние отказано");
    }

    [Test]
    public void AnchorStateIsVerifiedUntilHandedOut()
    {
        // The anchor is read with the fixture's tree and the same profile that the proof checks
        // use.
        var anchor = F2OwnerAnchor.Read(_f.Key.ShipInstanceId, 1, 1, 1, 1, default,
            _f.Entity.mass.Mass_kg, _f.Entity.mass.Inertia_kgm2, CargoMassSystem.DryPlusCargoKg(_f.Entity),
            _f.World.F2Adapter.Environment, "Normal", true,
            _f.Tree(), _profile);
        var state = anchor.ToFlightState();
        // Fresh from the anchor, the state carries proof for the profile instance.
        Assert.That(state.VerifiedFor(_profile.GovernorUnsafe), Is.Not.Null, "узел якоря — доказанное состояние");
        state.Governor.electricalChargeJ = -1;
        // Editing the governor in place removes the proof, and the next step throws.
        Assert.That(state.VerifiedFor(_profile.GovernorUnsafe), Is.Null, "выданное наружу — без доказательства");
        Assert.That(() => Step(state), Throws.InstanceOf<Exception>());
    }

    [Test]
    public void StoreVerifiedOnlyAfterCommittedStep()
    {
        var store = _f.Store;
        var key = _f.Key;
        // A freshly seeded store holds no proof.
        Assert.That(store.GovernorVerified(key), Is.False, "засев — без доказательства");

        var expected = store.StateVersion(key);
        var expectedTick = store.Tick(key);
        var state = Unverified();
        state.Governor = store.Snapshot(key);
        // Commits with the tick and state version read beforehand.
        store.CommitStep(key, expectedTick, expected, Step(state));
        Assert.That(store.GovernorVerified(key), Is.True, "проверенный вывод шага");

        // Ремонт меняет состояние мимо шага и снимает доказательство.
        var nonVital = _profile.Durability.Modules.First(m => !m.IsVital).ModuleId;
        store.ApplyRepair(key, nonVital, 1);
        Assert.That(store.GovernorVerified(key), Is.False, "ремонт снимает доказательство");

        // Следующий зафиксированный шаг возвращает доказательство.
        store.CommitStep(key, store.Tick(key), store.StateVersion(key), Step(Unverified()));
        Assert.That(store.GovernorVerified(key), Is.True);

        // Сверка ангара тоже снимает его.
        Assert.That(store.EnterHangar(key, 1_761_500_000_000), Is.True);
        // The settle time is 60_000 after the entry time, and both calls must report success.
        Assert.That(store.SettleHangar(key, 1_761_500_060_000), Is.True);
        Assert.That(store.GovernorVerified(key), Is.False, "сверка ангара снимает доказательство");
    }
}
