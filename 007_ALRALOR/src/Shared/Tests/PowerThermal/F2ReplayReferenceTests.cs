using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ALRALOR.Server.Config;
using ALRALOR.Shared.Config;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using NUnit.Framework;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.ECS.Systems;
using ALRALOR.Shared.PowerThermal;
using ALRALOR.Shared.PowerThermal.Flight;
using ALRALOR.Shared.Tests.PowerThermal.Qualification;
using ALRALOR.Shared.Tests.Server;
using ALRALOR.Shared.Network;
using ALRALOR.Shared.Physics;
using ALRALOR.Shared.Ships;
using Vector2 = ALRALOR.Shared.Math.Vector2;

namespace ALRALOR.Shared.Tests.PowerThermal;

/// <summary>Спецификация референсного эталона шага (`.local/power-thermal-spec-2.md` §
/// «Верификация и эталон») записывается в рабочий коммит. Reference applies the running
/// `F2FlightStep` to the tick N logged state and compares it bit-for-bit with the recorded value —
/// no parallel formulas. S — полное побитовое сравнение перед шагом: состояние (периодические
/// якоря) и повторная сборка входа шага (изменение — S (§Входы шага и Границы сегментов)).
/// C — только те поля входа шага, что сравнивает <see cref="F2FlightStepInput.ToTree"/>
/// (sourceHash, encodingVersion) плюс DeltaTime: вывод у секундного С' в 2-м знаке, точные
/// значения дают ложные границы на каждом тике со слабоизменяющимся уровнем
/// (`.local/drafts/pt-model-verification-run8-2026-10-23-w3.md`, 3.2). Пост-шаговое сравнение
/// (Next) выполняется всегда и не даёт права новому сегменту менять общее состояние или вход.
/// Границы берутся только по P, C и S.</summary>
[TestFixture]
[NonParallelizable]
public sealed class F2ReplayReferenceTests
{
    [SetUp]
    public void SetUp()
    {
        ShipCatalogLoader.LoadDirectory(WorldContentTestSetup.DiscoveryRoot);
        FixedShipPresetLoader.LoadFromFile(
            Path.Combine(AppContext.BaseDirectory, "configs", "ship-presets", "f1.json"));
    }

    [TearDown]
    public void TearDown()
    {
        F2FlightSystem.StepRecorderForTests = null;
        ShipCatalog.Reset();
        FixedShipPresets.Reset();
    }

    /// <summary>
    /// The comparison uses the raw bit pattern, not the value, so 0f ("0") and -0f ("-2147483648")
    /// differ, and so do NaNs with different payloads. 1f becomes "1065353216". Any such difference
    /// becomes a boundary or a replay mismatch.
    /// </summary>
    private static string B(float v) => BitConverter.SingleToInt32Bits(v).ToString();

    /// <summary>
    /// This is the double counterpart of B. Environment values and Announced factors are compared
    /// by their 64-bit pattern, so no tolerance is applied.
    /// </summary>
    private static string D(double v) => BitConverter.DoubleToInt64Bits(v).ToString();

    /// <summary>Bit-for-bit state of an advanced flight state (governor store according to
    /// <see cref="GovernorStateV03.Digest"/>, adapter, durability, kinematics, mass, inertia, TURN_DIR).</summary>
    internal static string StateBits(F2FlightState s)
    {
        ShipKinematicState k = s.Kinematics;
        string governor = F2ShipCheckpointV1.CanonicalJson(GovernorSchemaV03.Encode(s.PeekGovernor));
        string adapter = F2ShipCheckpointV1.CanonicalJson(s.Adapter.ToTree());
        string durability = s.Durability.Encode();
        // The field order and the "|" separators are part of every recorded S and Next. Changing
        // them is harmless within one run, but S and Next must always come from this same
        // function.
        return governor + "|" + adapter + "|" + durability + "|" + string.Join(",",
        [
            B(k.Position.X), B(k.Position.Y), B(k.Rotation),
            B(k.LinearMomentum.X), B(k.LinearMomentum.Y), B(k.AngularMomentum),
            B(k.LinearVelocity.X), B(k.LinearVelocity.Y), B(k.AngularVelocity),
            B(s.MassKg), B(s.InertiaKgm2),
        ]) + "|" + YawControlLaw.NormalizeTurnDir(k.TurnDir);
    }

    /// <summary>One tick of the log: step input, step result, start states.</summary>
    internal sealed class Rec
    {
        public double Tick;
        public F2FlightStepInput Input = default!;
        public F2FlightStepResult Result = default!;
        public string C = "";
        public string S = "";
        public string Next = "";
        public F2LifecycleStateV1 Lifecycle;
        public long Revision;
    }

    /// <summary>Входные данные шага (§«Входы шага»): их изменение меняет сегмент;
    /// прямое Adapter-override сборкой не перехватывается и его рефакторы правят список здесь же.
    /// Поля состояния двигателя и памяти CACHE независимо от ScopeId входят в <c>digest</c>
    /// состояния и проходят сравнением S, тику записи предшествует сравнение S (§Границы
    /// сегментов). Поля С' и горизонта, не входящие в <see cref="F2FlightStepInput.ToTree"/>
    /// записи (drafts/pt-model-f2-freeze-3.md §A.1.8), сравниваются здесь независимо.
    /// Список перебирает <see cref="StepInputPartitionIsExhaustive"/>: новый член
    /// типа входа, отнесённый только к P, C или S, не попадает в перечень — «только S» в наборе
    /// логов пропустить нельзя, поэтому тест проваливается и заставляет отнести его явно.</summary>
    internal static readonly (string Name, Func<F2FlightStepInput, string> Get)[] CFields =
    [
        ("profileId", i => i.Profile.ProfileId),
        ("profileRevision", i => i.Profile.Revision),
        ("ExpectedShipInstanceId", i => i.ExpectedShipInstanceId),
        ("DeltaTime", i => B(i.DeltaTime)),
        ("CPrime", i => B(i.CPrime)),
        ("Nominal.ThrustForwardN", i => B(i.Ttx.Nominal.ThrustForwardN)),
        ("Nominal.ThrustReverseN", i => B(i.Ttx.Nominal.ThrustReverseN)),
        ("Nominal.ThrustLateralN", i => B(i.Ttx.Nominal.ThrustLateralN)),
        ("Nominal.YawAccelRadPerSec2", i => B(i.Ttx.Nominal.YawAccelRadPerSec2)),
        ("Nominal.YawTorqueInertiaKgm2", i => B(i.Ttx.Nominal.YawTorqueInertiaKgm2)),
        ("Nominal.YawOmegaMaxRadPerSec", i => B(i.Ttx.Nominal.YawOmegaMaxRadPerSec)),
        ("Nominal.YawStopTimeS", i => B(i.Ttx.Nominal.YawStopTimeS)),
        ("Nominal.YawCourseEpsRad", i => B(i.Ttx.Nominal.YawCourseEpsRad)),
        ("Nominal.YawAntipodeEpsRad", i => B(i.Ttx.Nominal.YawAntipodeEpsRad)),
        ("Assist.SpeedLimitForwardMps", i => B(i.Ttx.Assist.SpeedLimitForwardMps)),
        ("Assist.SpeedLimitReverseMps", i => B(i.Ttx.Assist.SpeedLimitReverseMps)),
        ("Assist.SpeedLimitLateralMps", i => B(i.Ttx.Assist.SpeedLimitLateralMps)),
        ("Assist.CrewGLimitLinearG", i => B(i.Ttx.Assist.CrewGLimitLinearG)),
        ("Assist.ComfortableBrakingTimeS", i => B(i.Ttx.Assist.ComfortableBrakingTimeS)),
        ("Assist.EmergencyBrakingTimeS", i => B(i.Ttx.Assist.EmergencyBrakingTimeS)),
        ("Assist.ComfortableLateralDampingAccelMps2",
            i => B(i.Ttx.Assist.ComfortableLateralDampingAccelMps2)),
        ("Assist.CoastDeadzoneMps", i => B(i.Ttx.Assist.CoastDeadzoneMps)),
        ("Ttx.BaseMassKg", i => B(i.Ttx.BaseMassKg)),
        ("Ttx.LengthM", i => B(i.Ttx.LengthM)),
        ("Ttx.WidthM", i => B(i.Ttx.WidthM)),
        ("Environment.temperatureK", i => D(i.Environment.temperatureK)),
        ("Environment.externalHeatingW", i => D(i.Environment.externalHeatingW)),
        ("Environment.externalCoolingW", i => D(i.Environment.externalCoolingW)),
        ("RequestedMode", i => i.RequestedMode),
        // §F2-I0.14.3: входное намерение — порядковое сравнение по ключу.
        ("Announced", i => i.Announced == null ? ""
            : string.Join(",", i.Announced.OrderBy(a => a.Key, StringComparer.Ordinal)
                .Select(a => a.Key + "=" + D(a.Value.factor)))),
    ];

    /// <summary>§Входы шага: сравнивает эталон (F2ShipCheckpointV1 §2.1): состояние СУ и параметры
    /// полёта; короткое измерение D_TR1 покрывает упрощённый ttx.</summary>
    internal static Func<F2FlightStepInput, string> CompareC =
        i => string.Join(";", CFields.Select(f => f.Get(i)));

    /// <summary>Суммарное EED состояния (сумма массивов по складам).</summary>
    internal static double eed(F2FlightState s)
        => s.PeekGovernor.resourceMassKg.Sum(x => x.massKg);

    /// <summary>Записывает лог рейса: <paramref name="beforeTick"/> вызывается до
    /// <c>World.Execute()</c> такта (правки записей Store и USE реплеем не воспроизводятся).</summary>
    internal static List<Rec> Record(F2QualificationRun run, int ticks,
        Action<int, F2QualificationRun> beforeTick)
    {
        var log = new List<Rec>();
        F2FlightSystem.StepRecorderForTests = (entity, input, result) =>
        {
            // The recorder fires for every entity the system steps. Only this run's entity is
            // kept, compared by reference.
            if (!ReferenceEquals(entity, run.Entity)) return;
            log.Add(Capture(entity, input, result));
        };
        try
        {
            for (int t = 0; t < ticks; t++)
            {
                // This runs before Execute, so anything set here is already part of that tick's
                // step input. With one step per tick, the log index equals t, which is why tests
                // expect boundaries at index 500 for t == 500.
                beforeTick(t, run);
                run.World.Execute();
            }
        }
        finally
        {
            // The hook is static, and it is cleared even when a tick throws, so a failed run
            // cannot leak recordings into later tests. This is also why the fixture is
            // NonParallelizable.
            F2FlightSystem.StepRecorderForTests = null;
        }
        return log;
    }

    internal static Rec Capture(GameEntity entity, F2FlightStepInput input, F2FlightStepResult result)
    {
        // Lifecycle and Revision are read from the Store while the step callback runs. Revision is
        // kept for assertions only and never feeds Boundaries.
        var runtime = entity.powerThermalRuntime;
        // S and Next are turned into strings at capture time. Later mutation of the state objects
        // cannot change what was recorded.
        return new Rec
        {
            Tick = input.State.Tick,
            Input = input, Result = result,
            C = CompareC(input),
            S = StateBits(input.State),
            Next = StateBits(result.Next),
            Lifecycle = runtime.Store.Checkpoint(runtime.Key).Lifecycle,
            Revision = runtime.Store.StateVersion(runtime.Key),
        };
    }

    /// <summary>Границы по P/C/S (§Конструирование сегментов): разрыв тактов → skip, иначе C, затем S.
    /// Ревизии и выводы шага границ не порождают.
    /// <paramref name="compareState"/> — S не строится по состоянию выводов (анализ ложных границ 2.3).
    /// Разрыв времени без входного шага при скачке состояния — реконструкция, отдельный класс
    /// проверки; в записанном логе у границы времени всегда есть истинный вход (план 7.3.3).</summary>
    internal static List<(int index, string reason)> Boundaries(List<Rec> log,
        bool compareState = true)
    {
        // Index 0 is never a boundary, because it is always the start of the first interval. Logs
        // with zero or one record give an empty list.
        var result = new List<(int, string)>();
        for (int i = 1; i < log.Count; i++)
        {
            // Tick gaps are tested first and skip the C and S checks. A resume after a pause
            // therefore reports "skip" even when the inputs or state also changed, and each index
            // carries exactly one reason.
            if (log[i].Tick != log[i - 1].Tick + 1)
                { result.Add((i, "skip")); continue; }
            // A C change suppresses the S check at the same index, so reason "S" only ever appears
            // when every CFields value is unchanged.
            if (log[i].C != log[i - 1].C)
            {
                // The reason text uses the CFields names. Tests match on "Ttx.BaseMassKg" and
                // "ExpectedShipInstanceId", so renaming an entry breaks them.
                var changed = CFields
                    .Where(f => f.Get(log[i].Input) != f.Get(log[i - 1].Input))
                    .Select(f => f.Name);
                result.Add((i, "C:" + string.Join(",", changed)));
                continue;
            }
            // S of tick t is compared with Next of tick t−1. Continuous burn, where mass changes
            // every tick, still yields no boundary. A change made outside the step does yield one.
            if (compareState && log[i].S != log[i - 1].Next)
                result.Add((i, "S"));
        }
        return result;
    }

    /// <summary>Transportable boundary (F2ShipCheckpointV1, here readable in-process): seed = the
    /// first step input of the interval, body tree of its state, lifecycle of the first record;
    /// replayed by the *recorded* pilot inputs of the interval with bit-for-bit
    /// comparison after every tick (including the adapter's memory CACHE and engine body states).
    /// Returns the number of agreeing ticks; the failure text goes to <paramref name="failure"/>
    /// (null if the interval agrees).</summary>
    internal static int ReplayInterval(List<Rec> log, int a, int b, out string? failure)
    {
        failure = null;
        // The log must be non-empty and a must be a valid index. With an empty log, ReplayAll
        // still calls this with a = 0, and reading log[0] throws.
        Rec first = log[a];
        F2FlightState start = first.Input.State;
        // `.Governor.Fork()` — изолированная копия прямого состояния: `Adapter.Copy()` копирует только
        // CACHE, а GovernorEffectiveVector читает масштаб СУ из `governor.fuelMassKg`; без изолированного
        // кадра каждый `Next.Adapter.Copy()` хвостом мутировал тот же объект `start.Governor`.
        var seed = new F2ShipCheckpointV1
        {
            ProfileId = first.Input.Profile.ProfileId,
            ProfileRevision = first.Input.Profile.Revision,
            Governor = start.Fork().Governor,
            Adapter = start.Adapter.Copy(),
            Durability = start.Durability.Copy(),
            Lifecycle = first.Lifecycle,
        };
        // The start state is rebuilt from seed.ToTree() plus the listed kinematics, mass and
        // inertia. Anything the checkpoint tree does not carry does not reach the replay, and it
        // shows up as a mismatch on the first tick.
        F2FlightState state = F2OwnerAnchor.Read(first.Input.ExpectedShipInstanceId, 1UL,
            (uint)first.Tick, 1UL, 1U, start.Kinematics, start.MassKg, start.InertiaKgm2,
            first.Input.Ttx.BaseMassKg, first.Input.Environment, first.Input.RequestedMode, true,
            seed.ToTree(), first.Input.Profile).ToFlightState();
        for (int i = a; i < b; i++)
        {
            Rec rec = log[i];
            // Внутри интервала меняется только ввод пилота; остальные входы берутся с первой записи.
            var result = F2FlightStep.Step(new F2FlightStepInput
            {
                Profile = first.Input.Profile,
                State = state, ExpectedShipInstanceId = first.Input.ExpectedShipInstanceId,
                Pilot = rec.Input.Pilot, Ttx = first.Input.Ttx,
                CPrime = first.Input.CPrime,
                DeltaTime = first.Input.DeltaTime, Environment = first.Input.Environment,
                RequestedMode = first.Input.RequestedMode,
            });
            // Each tick is checked against its own recorded Next, not against the next record's S.
            // So the last record of the interval is verified too, and a corrupted S inside the
            // interval cannot hide a mismatch.
            if (StateBits(result.Next) != rec.Next)
            {
                failure = "tick " + rec.Tick + " (интервал с " + first.Tick
                    + "): Next не равен записанному";
                // This is the number of agreeing ticks before the first mismatch. The rest of the
                // interval is not replayed, so one failure per interval is the most ReplayAll can
                // report.
                return i - a;
            }
            // The chain continues from the replayed state, not the recorded one. A divergence
            // therefore cannot be masked by resetting to the log on the following tick.
            state = result.Next;
        }
        return b - a;
    }

    /// <summary>All intervals of the log; returns (VerifiedCount, lengths, failures).</summary>
    internal static (int verified, List<int> lengths, List<string> failures) ReplayAll(
        List<Rec> log, List<(int index, string reason)> boundaries)
    {
        // Boundary indexes are ascending because Boundaries produces them in loop order. Cuts are
        // therefore [0, b1, b2, …], and the last interval ends at log.Count.
        var cuts = new[] { 0 }.Concat(boundaries.Select(x => x.index)).ToList();
        var lengths = new List<int>();
        var failures = new List<string>();
        int verified = 0;
        for (int i = 0; i < cuts.Count; i++)
        {
            int a = cuts[i];
            int b = i + 1 < cuts.Count ? cuts[i + 1] : log.Count;
            // When every interval agrees, the verified counts add up to log.Count, which the tests
            // assert.
            verified += ReplayInterval(log, a, b, out string? failure);
            lengths.Add(b - a);
            if (failure != null) failures.Add(failure);
        }
        return (verified, lengths, failures);
    }

    /// <summary>Recorded start state of the test rig.</summary>
    internal static F2QualificationRun Start(string hullId = "diesel_pony")
    {
        var catalog = F2ShipProfilePackageTests.Catalog();
        var entry = F2ShipProfilePackageTests.Entries().First(e => e.Hull == hullId);
        string path = Path.Combine(F2ShipProfilePackageTests.ProfilesDir, entry.Path);
        string hash = F2ShipProfileCatalog.Sha256(File.ReadAllBytes(path));
        return F2QualificationRun.Start(catalog,
            (entry.PresetId, entry.Revision, entry.Hull, hash),
            environmentK: 300);
    }

    /// <summary>Flight program: full forward with a turn → coast without input → forward +
    /// strafe + opposite turn → coast → full reverse with a turn. Every phase changes inputs
    /// (§Границы сегментов).</summary>
    internal static void Fly(int t, F2QualificationRun run)
    {
        // This is a 240-tick cycle in 30-tick phases. For example, t = 100 gives phase 3.33, which
        // is forward plus strafe. Pilot input is not in CFields, so none of these switches is a
        // boundary.
        double phase = t / 30.0 % 8.0;
        if (phase < 2.0) run.Entity.SetLastPilotInput(1f, 0f, 0f, 0.3f);
        else if (phase < 3.0) run.Entity.SetLastPilotInput(0f, 0f, 0f, 0f);
        else if (phase < 5.0) run.Entity.SetLastPilotInput(0.5f, -0.5f, 0.5f, -0.4f);
        else if (phase < 6.0) run.Entity.SetLastPilotInput(0f, 0f, 0f, 0f);
        else run.Entity.SetLastPilotInput(-1f, 0f, 0f, 0.2f);
    }

    /// <summary>Программа наката: разгон со сдвигом → накат без ввода при выключенном FA →
    /// полтяги вперёд с FA.</summary>
    internal static void Coast(int t, F2QualificationRun run)
    {
        // Coasting covers phases 1 to 3, which is ticks 30 to 119 of every 240.
        // FlightAssistEnabled travels in the pilot input, so toggling it here must not cut the
        // log.
        double phase = t / 30.0 % 8.0;
        bool coasting = phase >= 1.0 && phase < 4.0;
        run.Entity.flightAssist.Enabled = !coasting;
        if (phase < 1.0) run.Entity.SetLastPilotInput(1f, 0.7f, 0f, 0f);
        else if (coasting) run.Entity.SetLastPilotInput(0f, 0f, 0f, 0f);
        else run.Entity.SetLastPilotInput(0.5f, 0f, 0f, 0f);
    }

    /// <summary>Авторитетная правка складов через Store: снимок, правка, коммит со следующим тактом.</summary>
    internal static void EditStores(F2QualificationRun r, Action<GovernorStateV03> edit)
    {
        GovernorStateV03 governor = r.Store.Snapshot(r.Key);
        // The tick is read before the edit so the commit uses the pre-edit base tick, even if the
        // edit touches tickIndex.
        double tick = governor.tickIndex;
        edit(governor);
        // Advancing tickIndex by one makes the next recorded step's Tick jump. That is why edits
        // made this way appear as a "skip" boundary, which
        // AnchorPlusStepInputsReproducesAnchorsWithinInterval expects at editTick.
        governor.tickIndex = tick + 1;
        r.Store.Commit(r.Key, tick, r.Store.StateVersion(r.Key), governor);
    }

    /// <summary>
    /// A missing array counts as zero energy.
    /// </summary>
    private static double Sum(EnergyAmountV03[]? amounts)
        => amounts == null ? 0 : amounts.Sum(a => a.energyJ);

    /// <summary>Шаг упёрся в ограничение или выдал меньше запрошенного.</summary>
    private static bool Shortage(F2FlightStepResult r)
    {
        // Shortfalls below one part in a million are ignored. With 1000 J requested, 999.999 J is
        // not a shortage, but 999.99 J is.
        if (r.Limits != null && r.Limits.Any(l => l.capacityJ < l.requestedJ * 0.999999))
            return true;
        // A grant with no matching demand entry is compared against 0, so it never counts as a
        // shortage.
        return r.DemandJ != null && r.Grants != null
            && r.Grants.Any(g => g.grantedJ
                < (r.DemandJ.FirstOrDefault(d => d.id == g.moduleId)?.energyJ ?? 0) * 0.999999);
    }

    /// <summary>Любого непустого потока записей достаточно для проверки интервалов (0.1): проверяются
    /// только записанные питанием входы шага и состояния; провал CACHE в памяти пересчитывается
    /// распознаванием D при переходе к содержащей его точке.</summary>
    [TestCase("diesel_pony")]
    [TestCase("severin_mir")]
    [TestCase("strizh")]
    public void FuelBurnIntervalHasNoFalseBoundaries(string hull)
    {
        F2QualificationRun run = Start(hull);
        double fuel0 = run.FuelKg;
        List<Rec> log = Record(run, 1000, Fly);
        var boundaries = Boundaries(log);
        var (verified, lengths, failures) = ReplayAll(log, boundaries);
        TestContext.WriteLine($"ticks={log.Count} boundaries=[{string.Join(", ", boundaries.Select(x => $"{x.index}:{x.reason}"))}] " +
            $"verified={verified} fuel {fuel0} → {run.FuelKg}");
        Assert.That(run.FuelKg, Is.LessThan(fuel0), "топливо расходовалось");
        Assert.That(log.Select(r => r.Result.Next.MassKg).Distinct().Count(), Is.GreaterThan(100),
            "масса менялась по тактам");
        // Mass changed on more than 100 ticks, yet there must be no boundary. Fuel burn is carried
        // by S(t) == Next(t−1), not by a C field.
        Assert.That(boundaries, Is.Empty, "ложных границ нет");
        Assert.That(failures, Is.Empty);
        Assert.That(verified, Is.EqualTo(1000));
    }

    /// <summary>Записанный вход шага меняется между тактами (F2ShipCheckpointV1, поля С',
    /// ttx вне набора записи): это новый сегмент; каждый участок без границ
    /// воспроизводится бит-в-бит (§Конструирование сегментов, §Границы сегментов).</summary>
    [Test]
    public void CargoChangedBeforeStepIsBoundaryByBaseMass()
    {
        // Mass renders once per tick: the state of a second jump in the same tick is mirrored
        // on the *next* tick's input.
        List<Rec> log = Record(Start(), 1000, (t, run) =>
        {
            Fly(t, run);
            if (t == 500)
            {
                var cargo = new CargoBay
                {
                    CapacityScu = 100f,
                    Contents = new() { ["iron_ore"] = 3f },
                };
                // Entitas Add throws when the component already exists, so the cargo hold is
                // replaced when present.
                if (run.Entity.hasCargoHold) run.Entity.ReplaceCargoHold(cargo);
                else run.Entity.AddCargoHold(cargo);
            }
        });
        var boundaries = Boundaries(log);
        var (verified, lengths, failures) = ReplayAll(log, boundaries);
        TestContext.WriteLine($"boundaries=[{string.Join(", ", boundaries.Select(x => $"{x.index}:{x.reason}"))}] " +
            $"lengths=[{string.Join(",", lengths)}] verified={verified}");
        Assert.That(boundaries.Count, Is.EqualTo(1));
        Assert.That(boundaries[0].index, Is.EqualTo(500));
        // Cargo reaches the step only through Ttx.BaseMassKg, so the boundary must be reported as
        // a C change of that field.
        Assert.That(boundaries[0].reason, Does.Contain("Ttx.BaseMassKg"));
        Assert.That(failures, Is.Empty);
        // With the single cut at 500, the intervals are 500 and 500 ticks long.
        Assert.That(lengths.All(l => l >= 90), Is.True, "интервалы ≥ 90 тактов");
        Assert.That(verified, Is.EqualTo(1000));
    }

    /// <summary>Обратная проверка: состояние — тоже дополнительный сегмент. Авторитетная правка
    /// Store при неизменном входе даёт S-границу на такте
    /// события, подмена выводов и ревизии границ не дают. Restart зависит
    /// только от состояния: ремонтная граница — S на такте SubmitRestart.</summary>
    [TestCase("collision")]
    [TestCase("restart")]
    public void StateOnlyChangeIsBoundary(string what)
    {
        F2QualificationRun run = Start();
        F2DurabilityProfile profile = run.Store.Profile(run.Key).Durability;
        // The first non-vital module is used, so the queued damage cannot hit a vital module.
        F2ModuleDurabilityProfile module = profile.Modules.First(m => !m.IsVital);
        const int eventTick = 500;
        List<Rec> log = Record(run, 1000, (t, r) =>
        {
            Fly(t, r);
            if (what == "collision" && t == eventTick)
            {
                // Authoritative velocity jumps outside the step: state changes, input does not.
                r.Entity.ReplaceVelocity(r.Entity.velocity.Linear * 0.5f,
                    r.Entity.velocity.Angular * 0.5f);
            }
            if (what == "restart" && t == 300)
            {
                // Restart depends on state: damage is queued deep into the crash branch. The RESTART
                // intent enters at tick 500, through Store, by the governed path.
                double current = r.Store.DurabilityState(r.Key).Module(module.ModuleId).R;
                r.Store.QueueDamage(r.Key, module.ModuleId,
                    current + module.EmergencyDepthFraction / 2);
            }
            if (what == "restart" && t == eventTick)
            {
                Assert.That(r.Store.SubmitRestart(new F2ModuleRestartIntent
                {
                    SessionGeneration = r.Key.SessionGeneration,
                    ShipInstanceId = r.Key.ShipInstanceId, ControlVersion = 1,
                    ModuleId = module.ModuleId, Sequence = 1,
                }, r.Key, 1, out var reason), Is.EqualTo(F2RestartIntentResult.Queued),
                    "RESTART поставлен");
            }
        });
        var boundaries = Boundaries(log);
        var (verified, lengths, failures) = ReplayAll(log, boundaries);
        TestContext.WriteLine($"{what}: boundaries=[{string.Join(", ", boundaries.Select(x => $"{x.index}:{x.reason}"))}] " +
            $"lengths=[{string.Join(",", lengths)}] verified={verified}");
        // Only the presence of an S boundary at the event tick is required. The restart case may
        // add further S boundaries, and the next assert only requires that all boundaries are S.
        Assert.That(boundaries.Any(b => b.index == eventTick && b.reason == "S"), Is.True,
            "граница по S на такте события");
        Assert.That(boundaries.All(b => b.reason == "S"), Is.True, "C не менялся");
        Assert.That(failures, Is.Empty);
        Assert.That(verified, Is.EqualTo(1000));
    }

    /// <summary>Авторитетный шаг входит в общее побитовое сравнение (§Журнал эталона).
    /// Обратная проверка: правка одних выводов и ревизий — то, что делала подмена — границ не даёт.</summary>
    [Test]
    public void DetectionIgnoresRevisionAndPostState()
    {
        F2QualificationRun run = Start();
        List<Rec> log = Record(run, 300, Fly);
        // The revision must grow every tick. Otherwise the check that revisions create no boundary
        // would prove nothing.
        Assert.That(Enumerable.Range(1, log.Count - 1).All(i => log[i].Revision > log[i - 1].Revision),
            Is.True, "ревизия растёт каждый такт");
        Assert.That(log.Select(r => r.Next).Distinct().Count(), Is.EqualTo(log.Count),
            "пост-состояние меняется каждый такт");
        Assert.That(log.Select(r => r.Result.Effort.BodyThrustN).Distinct().Count(), Is.GreaterThan(2),
            "усилие меняется");
        Assert.That(Boundaries(log), Is.Empty, "ни ревизия, ни выводы шага — не граница");
        // Контроль: тот же набор записей с иной ревизией и выводами шага границ не даёт.
        var rng = new Random(5);
        var shuffled = log.Select(r => r.Result).OrderBy(_ => rng.Next()).ToList();
        var forged = log.Select((r, i) => new Rec
        {
            Tick = r.Tick, Input = r.Input, C = r.C, S = r.S, Next = r.Next, Lifecycle = r.Lifecycle,
            Revision = rng.Next(), Result = shuffled[i],
        }).ToList();
        Assert.That(Boundaries(forged), Is.Empty, "подмена ревизий и выводов шага границ не даёт");
    }

    /// <summary>F2ShipCheckpointV1, §Границы сегментов: готовый интервал не перезаписывается — любое расхождение
    /// записанного интервала и записанного состояния считается повреждением записи,
    /// а не границей на такте входа. Обращение проверки: запись одного интервала
    /// с подменёнными состояниями входов воспроизводится; одна подменённая запись ловится на своём такте.</summary>
    [Test]
    public void NoAuthoritativeSubstitutionInsideInterval()
    {
        F2QualificationRun run = Start();
        List<Rec> log = Record(run, 300, Fly);
        Assert.That(Boundaries(log), Is.Empty);
        var forged = log.ToList();
        for (int i = 0; i < forged.Count; i++)
        {
            // Record 0 keeps its own state because ReplayInterval seeds from it.
            if (i == 0) continue;
            var r = forged[i];
            // Each input of the interval gets the previous record's state: the replay seeds
            // from the first state only, so the rest must not matter.
            forged[i] = new Rec
            {
                Tick = r.Tick, C = r.C, S = r.S, Next = r.Next, Lifecycle = r.Lifecycle,
                Revision = r.Revision, Result = r.Result,
                Input = new F2FlightStepInput
                {
                    Profile = r.Input.Profile, State = log[i - 1].Input.State,
                ExpectedShipInstanceId = r.Input.ExpectedShipInstanceId,
                                Pilot = r.Input.Pilot, Ttx = r.Input.Ttx,
                    CPrime = r.Input.CPrime,
                    DeltaTime = r.Input.DeltaTime, Environment = r.Input.Environment,
                                    RequestedMode = r.Input.RequestedMode,
                },
            };
        }
        // Replay takes its state only from the first record, so substituting the states of later
        // inputs must leave all ticks agreeing.
        Assert.That(ReplayInterval(forged, 0, forged.Count, out string? failure), Is.EqualTo(forged.Count),
            failure);
        var broken = log.ToList();
        // Record 150 gets tick 151's Next, so replay must agree on records 0 to 149 and stop at
        // 150. Revision is left at 0, which replay never reads.
        broken[150] = new Rec
        {
            Tick = log[150].Tick, Input = log[150].Input, Result = log[150].Result,
            C = log[150].C, S = log[150].S, Next = log[151].Next, Lifecycle = log[150].Lifecycle,
        };
        Assert.That(ReplayInterval(broken, 0, broken.Count, out string? caught), Is.EqualTo(150),
            "контроль: расхождение ловится на своём такте");
        Assert.That(caught, Is.Not.Null);
    }

    /// <summary>Правка запаса на такте 100 — единственная граница; исчерпание топлива, заряда и
    /// дефицит мощности внутри интервала воспроизводятся из якоря и входов шага без новых границ.</summary>
    [TestCase("fuelout")]
    [TestCase("chargeout")]
    [TestCase("coast")]
    [TestCase("deficit")]
    public void AnchorPlusStepInputsReproducesAnchorsWithinInterval(string scenario)
    {
        const int editTick = 100;
        // 1100 ticks with one cut at 100 leave a 1000-tick second interval. Together the intervals
        // give the ≥ 900 verified ticks and the ≥ 90 length asserted below.
        List<Rec> log = Record(Start(), 1100, (t, r) =>
        {
            if (scenario == "coast") Coast(t, r);
            else Fly(t, r);
            if (t != editTick) return;
            if (scenario == "fuelout")
                EditStores(r, g =>
                {
                    // Fuel is clamped to at most 0.01 kg per store, so it runs out inside the
                    // following interval rather than at the edit.
                    foreach (var q in g.resourceMassKg) q.massKg = System.Math.Min(q.massKg, 0.01);
                });
            if (scenario == "chargeout")
                EditStores(r, g =>
                {
                    foreach (var q in g.resourceMassKg) q.massKg = 0;
                    // Charge drops to 0.0001 of its value with no fuel left, so the remaining
                    // charge is spent inside the interval.
                    g.electricalChargeJ *= 0.0001;
                });
            if (scenario == "deficit")
                EditStores(r, g =>
                {
                    foreach (var q in g.resourceMassKg) q.massKg = System.Math.Min(q.massKg, 0.08);
                });
        });
        var boundaries = Boundaries(log);
        var (verified, lengths, failures) = ReplayAll(log, boundaries);
        // FindIndex returns −1 when the stores never empty. The fuelout assert then fails, because
        // −1 is not greater than editTick.
        int emptyAt = log.FindIndex(x => eed(x.Result.Next) <= 1e-6);
        int shortage = log.Count(x => Shortage(x.Result));
        var coastRecs = log.Where(x => !x.Input.Pilot.FlightAssistEnabled && x.Input.Pilot.Raw.Thrust == 0f
            && x.Input.Pilot.Raw.StrafeX == 0f && x.Input.Pilot.Raw.StrafeY == 0f
            && x.Input.Pilot.Raw.YawInput == 0f).ToList();
        // This guards a log shorter than editTick + 1, where the edited state was never stepped.
        double chargeAfterEdit = log.Count > editTick
            ? log[editTick].Input.State.PeekGovernor.electricalChargeJ : 0;
        double chargeEnd = log.Last().Result.Next.PeekGovernor.electricalChargeJ;
        TestContext.WriteLine($"{scenario}: ticks={log.Count} boundaries=[{string.Join(", ", boundaries.Select(x => $"{x.index}:{x.reason}"))}] " +
            $"lengths=[{string.Join(",", lengths)}] " +
            $"verified={verified} emptyAt={emptyAt} shortage={shortage} coast={coastRecs.Count} " +
            $"coastWorked={coastRecs.Count(x => Sum(x.Result.ActualJ) != 0)} charge {chargeAfterEdit} → {chargeEnd} " +
            $"fuelEnd={eed(log.Last().Result.Next)}");
        Assert.That(failures, Is.Empty, "бит-в-бит внутри каждого интервала");
        Assert.That(lengths.All(l => l >= 90), Is.True, "интервалы ≥ 90 тактов");
        Assert.That(verified, Is.EqualTo(log.Count));
        Assert.That(verified, Is.GreaterThanOrEqualTo(900), "проверено ≥ 900 тактов");
        if (scenario == "coast")
        {
            Assert.That(boundaries, Is.Empty, "переключение FA и ввод — P, не граница");
            Assert.That(coastRecs.Count, Is.GreaterThan(300), "накат шёл");
            Assert.That(coastRecs.All(x => Sum(x.Result.ActualJ) == 0), Is.True, "накат — работа каналов 0");
            return;
        }
        // There is exactly one boundary, at the edit tick, with reason skip. Running out of fuel
        // or charge, or hitting a deficit, must not add one.
        Assert.That(boundaries.Select(b => (b.index, b.reason)).ToArray(),
            Is.EqualTo(new[] { (editTick, "skip") }), "единственная граница — правка запаса");
        if (scenario == "fuelout")
            Assert.That(emptyAt, Is.GreaterThan(editTick), "топливо кончилось внутри интервала (не граница)");
        if (scenario == "chargeout")
            Assert.That(chargeEnd, Is.LessThan(chargeAfterEdit * 0.05), "заряд израсходован внутри интервала");
        if (scenario == "deficit")
            Assert.That(shortage, Is.GreaterThan(30), "дефицит внутри интервала");
    }

    /// <summary>Защёлка генератора в полосе гистерезиса — часть состояния якоря: интервал,
    /// начатый с включённой защёлкой внутри полосы, воспроизводится бит-в-бит.</summary>
    [Test]
    public void GeneratorLatchInHysteresisBandIsAnchorState()
    {
        F2QualificationRun run = Start();
        F2GeneratorDispatch dispatch = run.Store.Profile(run.Key).GeneratorDispatch;
        Assert.That(dispatch, Is.Not.Null, "у кандидата есть генератор с гистерезисом");
        // The midpoint of the two thresholds: with OnSoc 0.2 and OffSoc 0.8, the band value is
        // 0.5. The InRange assert below relies on OnSoc < OffSoc.
        double band = (dispatch.OnSoc + dispatch.OffSoc) / 2;
        double Soc(F2FlightState s) => s.PeekGovernor.electricalChargeJ / run.CapacityJ;
        List<Rec> log = Record(run, 1100, (t, r) =>
        {
            Fly(t, r);
            // Setting the charge to half of OnSoc puts it below the switch-on level, so the latch
            // is set before the second edit.
            if (t == 100)
                EditStores(r, g => g.electricalChargeJ = r.CapacityJ * dispatch.OnSoc * 0.5);
            // The second edit moves the charge into the band while the latch is set. The interval
            // from tick 200 therefore starts latched inside the band.
            if (t == 200)
                EditStores(r, g => g.electricalChargeJ = r.CapacityJ * band);
        });
        var boundaries = Boundaries(log);
        var (verified, lengths, failures) = ReplayAll(log, boundaries);
        // The log index equals the tick here, so this is the first step after the second edit.
        F2FlightState start = log[200].Input.State;
        int latchedInBand = log.Skip(200).Count(x => x.Input.State.Adapter.GeneratorLatched
            && Soc(x.Input.State) > dispatch.OnSoc && Soc(x.Input.State) < dispatch.OffSoc);
        TestContext.WriteLine($"on={dispatch.OnSoc} off={dispatch.OffSoc} boundaries=[{string.Join(", ", boundaries.Select(x => $"{x.index}:{x.reason}"))}] " +
            $"lengths=[{string.Join(",", lengths)}] " +
            $"verified={verified} start latched={start.Adapter.GeneratorLatched} soc={Soc(start)} latchedInBand={latchedInBand}");
        Assert.That(start.Adapter.GeneratorLatched, Is.True, "интервал начинается с включённой защёлкой");
        Assert.That(Soc(start), Is.InRange(dispatch.OnSoc, dispatch.OffSoc), "заряд в полосе гистерезиса");
        Assert.That(latchedInBand, Is.GreaterThan(30), "защёлка держит генератор в полосе");
        Assert.That(boundaries.Select(b => b.index).ToArray(), Is.EqualTo(new[] { 100, 200 }),
            "границы — только правки заряда");
        Assert.That(failures, Is.Empty, "бит-в-бит внутри каждого интервала");
        Assert.That(lengths.All(l => l >= 90), Is.True);
        Assert.That(verified, Is.EqualTo(log.Count));
        Assert.That(verified, Is.GreaterThanOrEqualTo(900));
    }

    /// <summary>Записывает шаги собственного корабля клиента через сетевой стенд: такт сервера
    /// и состояние локации на каждом такте.</summary>
    private static async Task<(List<Rec> log, List<int> ticks, List<LocationState> states)> RecordNetwork(
        F2NetworkTraceHarness.Options o)
    {
        var log = new List<Rec>();
        var serverTicks = new List<int>();
        var states = new List<LocationState>();
        var pending = new List<(GameEntity entity, Rec rec)>();
        // Steps are buffered because the owning entity is only known in AfterTick. Steps of other
        // entities are dropped when pending is cleared.
        F2FlightSystem.StepRecorderForTests = (entity, input, result) =>
            pending.Add((entity, Capture(entity, input, result)));
        var after = o.AfterTick;
        o.AfterTick = (tick, s, c) =>
        {
            GameEntity own = s.Entity(c);
            foreach (var p in pending.Where(p => ReferenceEquals(p.entity, own)))
            {
                log.Add(p.rec);
                serverTicks.Add(tick);
            }
            pending.Clear();
            // One state is recorded per AfterTick call, whether or not a step was recorded.
            // Indexes into states are therefore not log indexes, and states[i] is read as tick i +
            // 1.
            states.Add(own.locationContext.State);
            // The caller's callback runs after this tick's steps have been collected, so it sees
            // the log up to the current tick.
            after?.Invoke(tick, s, c);
        };
        try
        {
            await F2NetworkTraceHarness.Record(o);
        }
        finally
        {
            F2FlightSystem.StepRecorderForTests = null;
        }
        return (log, serverTicks, states);
    }

    /// <summary>
    /// Boundary indexes are mapped to server ticks through the list that runs parallel to the log.
    /// </summary>
    private static string Describe(List<Rec> log, List<int> serverTicks,
        List<(int index, string reason)> boundaries, List<int> lengths, int verified)
        => $"steps={log.Count} boundaries=[{string.Join(", ", boundaries.Select(b => $"{b.index}@t{serverTicks[b.index]}:{b.reason}"))}] " +
            $"lengths=[{string.Join(",", lengths)}] verified={verified}";

    /// <summary>
    /// Index must be at least 1, because it compares with the previous record.
    /// </summary>
    private static string[] ChangedC(List<Rec> log, int index)
        => CFields.Where(f => f.Get(log[index].Input) != f.Get(log[index - 1].Input))
            .Select(f => f.Name).ToArray();

    private static void AssertIntervals(List<int> lengths, List<string> failures, int verified, int steps)
    {
        Assert.That(failures, Is.Empty, "бит-в-бит внутри каждого интервала");
        Assert.That(lengths.All(l => l >= 90), Is.True, "интервалы ≥ 90 тактов");
        Assert.That(verified, Is.EqualTo(steps));
        Assert.That(verified, Is.GreaterThanOrEqualTo(900), "проверено ≥ 900 тактов");
    }

    [Test]
    [Category("Integration")]
    public async Task BoundaryByStepInputsOnSwitch()
    {
        string? home = null;
        var (log, ticks, _) = await RecordNetwork(new F2NetworkTraceHarness.Options
        {
            Name = "switch",
            Ticks = 1000,
            Scenario = async (tick, s, c, now) =>
            {
                if (tick == 300)
                {
                    home = c.ControlContext.ShipInstanceId;
                    await s.RequestSwitch(c, 1u, s.OtherShip(c));
                }
                else if (tick == 301 && s.Entity(c).hasDockingLock)
                {
                    s.Processor.SystemsForSector(c.SectorId).Docking.EnqueueUndockRequest(c.ClientId, s.Entity(c));
                }
                else if (tick == 600)
                {
                    await s.RequestSwitch(c, 2u, home!);
                }
            },
        });
        var boundaries = Boundaries(log);
        var (verified, lengths, failures) = ReplayAll(log, boundaries);
        TestContext.WriteLine(Describe(log, ticks, boundaries, lengths, verified));
        var ships = log.Select(r => r.Input.ExpectedShipInstanceId).ToList();
        var changes = Enumerable.Range(1, log.Count - 1).Where(i => ships[i] != ships[i - 1]).ToList();
        // Exactly two instance changes are expected, one away and one back.
        Assert.That(changes.Count, Is.EqualTo(2), "A→B и B→A");
        foreach (int i in changes)
        {
            Assert.That(boundaries.Any(b => b.index == i), Is.True, "граница на смене борта, t" + ticks[i]);
            Assert.That(ChangedC(log, i), Does.Contain("ExpectedShipInstanceId"), "C: другой экземпляр");
        }
        AssertIntervals(lengths, failures, verified, log.Count);
    }

    [Test]
    [Category("Integration")]
    public async Task BoundaryByStepInputsOnGate()
    {
        var (log, ticks, _) = await RecordNetwork(new F2NetworkTraceHarness.Options
        {
            Name = "gate",
            Ticks = 1000,
            Scenario = (tick, s, c, now) =>
            {
                if (tick == 500)
                    s.FlyThroughGate(s.Entity(c), F2ProtocolStack.Now() + 60000);
                return Task.CompletedTask;
            },
        });
        var boundaries = Boundaries(log);
        var (verified, lengths, failures) = ReplayAll(log, boundaries);
        TestContext.WriteLine(Describe(log, ticks, boundaries, lengths, verified));
        Assert.That(boundaries.Count, Is.EqualTo(1), "одна граница — Ворота");
        Assert.That(ticks[boundaries[0].index], Is.EqualTo(500), "на такте Ворот");
        // The gate moves the ship outside the step while the inputs stay the same, so the only
        // boundary is an S boundary.
        Assert.That(boundaries[0].reason, Is.EqualTo("S"), "перенос через Ворота — S(t) ≠ Next(t−1)");
        AssertIntervals(lengths, failures, verified, log.Count);
    }

    /// <summary>Сценарий дока: груз снят на такте 1, перенос к станции на 300, запрос дока на 400,
    /// вылет на 700; пилот не вводит ничего с 290 по 800.</summary>
    private static F2NetworkTraceHarness.Options DockOptions() => new F2NetworkTraceHarness.Options
    {
        Name = "dock",
        Ticks = 1300,
        Maneuver = seq =>
        {
            // Pilot input is zero from 290 to 800, covering the move, the dock and the undock, so
            // pilot changes cannot be mistaken for the cause of the boundaries around docking.
            if (seq >= 290 && seq < 800) return (0f, 0f, 0f, 0f, true);
            var (thrust, strafeX, strafeY, yaw) = F2NetworkTraceHarness.Maneuver(seq);
            return (thrust, strafeX, strafeY, yaw, true);
        },
        Scenario = (tick, s, c, now) =>
        {
            GameEntity ship = s.Entity(c);
            StationConfigData station = s.Manager.GetWorld(c.SectorId).LocationConfig.Sector.Stations.First();
            if (tick == 1)
            {
                Assert.That(ship.activeContract.CargoTypeId, Is.EqualTo("black_box"));
                Assert.That(ship.cargoHold.Bay.Contents["black_box"], Is.EqualTo(1));
                ship.RemoveActiveContract();
                ship.cargoHold.Bay.Contents.Clear();
                ship.ownedFleet.State.Ship(ship.ownedFleet.State.ActiveShipInstanceId).Cargo.Clear();
                ship.RemoveComponent(32);
                CargoMassSystem.Refresh(ship);
                Assert.That(ship.cargoHold.Bay.Contents, Is.Empty);
            }
            if (tick == 300)
            {
                // The ship is moved and stopped outside the step. BoundaryByStepInputsOnDock
                // expects an S boundary at this tick.
                ship.ReplaceTransform2D(station.Position, ship.transform2D.Rotation);
                ship.ReplaceVelocity(Vector2.Zero, 0f);
                ship.ReplaceMomentum(Vector2.Zero, 0f);
            }
            if (tick == 400)
                s.Processor.SystemsForSector(c.SectorId).Docking.EnqueueDockRequest(c.ClientId, ship, station.Id);
            if (tick == 700)
                s.Processor.SystemsForSector(c.SectorId).Docking.EnqueueUndockRequest(c.ClientId, ship);
            return Task.CompletedTask;
        },
    };

    [Test]
    [Category("Integration")]
    public async Task BoundaryByStepInputsOnDock()
    {
        var (log, ticks, states) = await RecordNetwork(DockOptions());
        var boundaries = Boundaries(log);
        var (verified, lengths, failures) = ReplayAll(log, boundaries);
        // FindIndex gives a states index, and + 1 turns it into the server tick.
        int lockFrom = states.FindIndex(x => x != default) + 1;
        string described = Describe(log, ticks, boundaries, lengths, verified);
        TestContext.WriteLine(described + $" lockFrom=t{lockFrom} states=[{string.Join(",", states
            .Select((x, i) => (x, i))
            .Where(p => p.i == 0 || states[p.i - 1] != p.x)
            .Select(p => $"t{p.i + 1}:{p.x}"))}]");
        Assert.That(lockFrom, Is.EqualTo(400), "замок с запроса дока");
        // Exactly one boundary may follow the lock, which is where steps resume after undocking.
        int resume = boundaries.Single(b => ticks[b.index] > lockFrom).index;
        Assert.That(ticks[resume - 1], Is.EqualTo(lockFrom), "поток шагов обрывается на входе в док");
        // A gap of more than 60 ticks shows that no steps were recorded while docked.
        Assert.That(ticks[resume], Is.GreaterThan(lockFrom + 60), "в доке шагов нет");
        Assert.That(boundaries.Any(b => ticks[b.index] == 300 && b.reason == "S"), Is.True,
            "перенос к станции — граница по S");
        AssertIntervals(lengths, failures, verified, log.Count);
    }

    [Test]
    [Category("Integration")]
    public async Task BoundaryByStepInputsOnUndock()
    {
        var (log, ticks, states) = await RecordNetwork(DockOptions());
        var boundaries = Boundaries(log);
        var (verified, lengths, failures) = ReplayAll(log, boundaries);
        TestContext.WriteLine(Describe(log, ticks, boundaries, lengths, verified));
        int inFlightAgain = Enumerable.Range(1, states.Count - 1)
            .First(i => states[i] == default && states[i - 1] != default) + 1;
        var resume = boundaries.Single(b => ticks[b.index] > 400);
        Assert.That(ticks[resume.index], Is.EqualTo(inFlightAgain + 1),
            "шаги возобновляются со следующего такта после снятия замка");
        Assert.That(log[resume.index].Input.Ttx.BaseMassKg,
            Is.EqualTo(log[resume.index - 1].Input.Ttx.BaseMassKg),
            "сценарий вылета не включает погрузку или выгрузку");
        // Boundaries checks the state's Tick, not the server tick. Whether the pause shows as a
        // skip or an S boundary depends on whether the state tick advanced while docked.
        Assert.That(resume.reason, Is.AnyOf("S", "skip"), "граница по входам шага");
        AssertIntervals(lengths, failures, verified, log.Count);
    }

    [Test]
    [Category("Integration")]
    public async Task BoundaryByStepInputsOnReconnect()
    {
        var (log, ticks, _) = await RecordNetwork(new F2NetworkTraceHarness.Options
        {
            Name = "reconnect",
            Ticks = 1000,
            ReconnectAtTick = 500,
        });
        var boundaries = Boundaries(log);
        var (verified, lengths, failures) = ReplayAll(log, boundaries);
        TestContext.WriteLine(Describe(log, ticks, boundaries, lengths, verified));
        // The new session is the only boundary, and it must come from ExpectedShipInstanceId
        // changing in C.
        Assert.That(boundaries.Count, Is.EqualTo(1), "одна граница — новый сеанс");
        Assert.That(ticks[boundaries[0].index], Is.EqualTo(500));
        Assert.That(ChangedC(log, boundaries[0].index), Does.Contain("ExpectedShipInstanceId"),
            "новый сеанс — новый экземпляр (C)");
        AssertIntervals(lengths, failures, verified, log.Count);
    }

    /// <summary>§Входы шага: неописанный вход — не граница, а ошибка записи; каждое свойство и поле
    /// типа входов эталона относится ровно к одному классу — авторитетное состояние,
    /// врождённая конфигурация сборки или место правила. Забыв обновить перечень,
    /// тестовый прогон упадёт.</summary>
    [Test]
    public void StepInputPartitionIsExhaustive()
    {
        // The ShipParams and FlightAssistParams names below are derived from the CFields names
        // after the "Nominal." or "Assist." prefix. Those suffixes must equal the member names
        // exactly, or both asserts fail.
        var known = new HashSet<string>
        {
            "F2FlightStepInput.Pilot",
            "F2PilotInput.Raw",
            "F2PilotInput.FlightAssistEnabled",
            "F2PilotInput.ControlLost",
            "ShipControl.ControlLost",
            "ShipControl.Thrust",
            "ShipControl.StrafeX",
            "ShipControl.StrafeY",
            "ShipControl.YawKind",
            "ShipControl.YawInput",
            "ShipControl.YawHeadingRad",
            "F2FlightStepInput.State",
            "F2FlightStepInput.Profile",
            "F2FlightStepInput.ExpectedShipInstanceId",
            "F2FlightStepInput.Ttx",
            "F2FlightStepInput.CPrime",
            "F2FlightStepInput.DeltaTime",
            "F2FlightStepInput.Environment",
            "F2FlightStepInput.RequestedMode",
            "F2FlightStepInput.Announced",
            "F2FlightTtx.Nominal",
            "F2FlightTtx.Assist",
            "F2FlightTtx.BaseMassKg",
            "F2FlightTtx.LengthM",
            "F2FlightTtx.WidthM",
        };
        // Поля Nominal/Assist, сравниваемые в CFields, — члены ShipParams и FlightAssistParams.
        foreach (var f in CFields.Where(f => f.Name.StartsWith("Nominal.") || f.Name.StartsWith("Assist.")))
            known.Add((f.Name.StartsWith("Nominal.") ? "ShipParams." : "FlightAssistParams.")
                + f.Name.Substring(f.Name.IndexOf('.') + 1));
        // These ShipParams members have no Nominal entry in CFields, so they are registered by
        // hand. Dropping either line makes the first assert fail.
        known.Add("ShipParams.MassKg");
        known.Add("ShipParams.InertiaKgm2");
        // The Environment.* names in CFields use a different prefix from the type name, so they
        // are not derived and are listed here.
        foreach (string name in new[] { "temperatureK", "externalHeatingW", "externalCoolingW" })
            known.Add("GovernorEnvironmentV03." + name);

        var actual = new HashSet<string>();
        // Only public instance properties and fields are enumerated. Static, private and
        // inherited-but-hidden members are not checked.
        void Members(Type t)
        {
            foreach (var p in t.GetProperties(BindingFlags.Instance | BindingFlags.Public))
                actual.Add(t.Name + "." + p.Name);
            foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public))
                actual.Add(t.Name + "." + f.Name);
        }
        // A new nested type inside the step input is only checked once it is added to this array.
        // Until then its members escape the partition check.
        foreach (Type t in new[] { typeof(F2FlightStepInput), typeof(F2FlightTtx), typeof(F2PilotInput),
            typeof(ShipControl), typeof(ShipParams), typeof(FlightAssistParams),
            typeof(GovernorEnvironmentV03) })
            Members(t);
        // Both directions are asserted. An unclassified new member fails here, and a stale entry
        // for a removed member fails on the next assert.
        Assert.That(actual.Except(known), Is.Empty,
            "новый член входа шага не отнесён ни к P, ни к C, ни к S");
        Assert.That(known.Except(actual), Is.Empty, "устаревшая запись перечня");
    }
}
