/*
 * Runs one issued F2 ship through real world ticks and checks power, fuel and mass invariants
 * after each tick. Start builds a runtime store, a world with the given environment and the ship,
 * with optional edits to state, durability, adapter and profile. Tick can apply a pilot action,
 * then runs World.Execute once under the stopwatch and calls Check, which compares the step
 * evidence and the fuel and charge from before and after the tick. Failed checks go to Violation,
 * which counts every failure but keeps a limited number of messages. Tick also tracks generator
 * latch changes and samples a row every SampleEvery ticks. Run repeats Tick, and receipts read
 * Ticks, Rows, Violations, ViolationCount and Clock as their baselines.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using ALRALOR.Shared.Tests.ECS;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.ECS.Systems;
using ALRALOR.Shared.Math;
using ALRALOR.Shared.Physics;
using ALRALOR.Shared.PowerThermal;
using ALRALOR.Shared.PowerThermal.Flight;

namespace ALRALOR.Shared.Tests.PowerThermal.Qualification;

/// <summary>Один прогон F2-профиля на реальных тиках мира: та же
/// цепочка систем, что в игре. Execute один раз в тик.</summary>
internal sealed class F2QualificationRun
{
    /// <summary>
    /// Row times, the per-tick port limit and the α indicator all use this step.
    /// </summary>
    public const double Dt = 1d / 30d;

    public GameWorld World = null!;
    public F2ShipRuntimeStore Store = null!;
    public F2RealProfileIssue.Issued Ship = null!;
    public string PresetId = "";
    public int PresetRevision;
    public string HullId = "";
    public string Sha256 = "";
    public double EnvironmentK;
    public int Ticks;
    public readonly Stopwatch Clock = new();
    public readonly List<string> Violations = new();
    public readonly List<Dictionary<string, object>> Rows = new();
    /// <summary>
    /// With Dt = 1/30 s, the default gives one row per simulated second; 300 ticks give 10 rows.
    /// </summary>
    public int SampleEvery = 30;
    public const int MaxViolationMessages = 50;

    public int ViolationCount { get; private set; }

    /// <summary>
    /// The count grows on every call, but a message is kept only below the limit, tagged with the
    /// tick just run.
    /// </summary>
    public void Violation(string what) { ViolationCount++; if (Violations.Count < MaxViolationMessages) Violations.Add("tick " + Ticks + ": " + what); }

    private ShipParams? _nominal;
    /// <summary>Паспорт для аналитического следа: сборка по сухой массе
    /// корпуса.</summary>
    public ShipParams Nominal =>
        _nominal ??= ShipParamsBuilder.Build(Ship.Config, Ship.Config.Hull.DryMass_t * 1000f, 1f);
    /// <summary>
    /// Each entry holds the tick number after the change, the new latch state and the state of
    /// charge from before that tick.
    /// </summary>
    public readonly List<(int tick, bool on, double soc)> LatchEvents = new();
    public double FuelUsedKg;
    public double PropulsionFuelKg;
    public double GeneratorFuelKg;
    public double GeneratedJ;
    public double AlphaFuelSumKg;
    public int LatchOn;
    public int LatchOff;
    /// <summary>
    /// Start sets this to the issued ship's latch state, so a ship issued already latched does not
    /// record an event on its first tick.
    /// </summary>
    bool _latched;

    public F2RuntimeKey Key => Ship.Key;
    public GameEntity Entity => Ship.Entity;
    public GovernorProfileV03 Governor => Ship.Package.Flight.GovernorUnsafe;
    public double CapacityJ => Governor.electrical.storage.capacityJ.value;
    public GovernorStateV03 State => Store.Snapshot(Key);
    public double TemperatureK => (State.shipEnergyJ + State.shipEnergyRemainderJ) / Governor.ship.heatCapacityJPerK.value;
    /// <summary>
    /// Single throws unless the state has exactly one resource entry.
    /// </summary>
    public double FuelKg => State.resourceMassKg.Single().massKg;
    public double Soc => State.electricalChargeJ / CapacityJ;
    public bool Latched => Store.AdapterState(Key).GeneratorLatched;
    public F2FlightStepResult Last => Store.LastStepEvidence(Key);
    public double MsPerTick => Ticks == 0 ? 0 : Clock.Elapsed.TotalMilliseconds / Ticks;

    /// <summary>
    /// The entry tuple is read as preset id, preset revision, hull id and SHA-256, in that order;
    /// the runtime key pairs "qualification" with the hull id.
    /// </summary>
    public static F2QualificationRun Start(
        F2ShipProfileCatalog catalog, (string, int, string, string) entry, double environmentK,
        Func<GovernorStateV03, GovernorStateV03>? edit = null, string requestedMode = "Normal",
        bool latched = false, uint seed = 20261025,
        Func<F2ModuleDurabilityStateV1, F2ModuleDurabilityStateV1>? editDurability = null,
        Func<F2AdapterStateV1, F2AdapterStateV1>? editAdapter = null,
        Func<F2FlightProfile, F2FlightProfile>? editProfile = null,
        double externalHeatingW = 0, double externalCoolingW = 0)
    {
        var r = new F2QualificationRun
        {
            PresetId = entry.Item1, PresetRevision = entry.Item2, HullId = entry.Item3,
            Sha256 = entry.Item4, EnvironmentK = environmentK,
            Store = new(),
        };
        var environment = new GovernorEnvironmentV03
        {
            temperatureK = environmentK, externalHeatingW = externalHeatingW, externalCoolingW = externalCoolingW,
        };
        r.World = F2RealProfileIssue.World(r.Store, environment, requestedMode, 5000f);
        r.Ship = F2RealProfileIssue.Issue(r.World, r.Store, catalog, entry.Item1, entry.Item2,
            entry.Item3, new F2RuntimeKey("qualification", entry.Item3), seed, Vector2.Zero,
            1, edit, latched, editDurability, editAdapter, editProfile);
        r._latched = r.Latched;
        return r;
    }

    /// <summary>Один реальный тик: Execute один раз, затем проверка
    /// инвариантов и учёт защёлки генератора.</summary>
    public void Tick(Action<GameEntity>? pilot = null)
    {
        // The pilot acts before the fuel and charge are read and before Execute, so its input
        // takes effect in this tick.
        if (pilot != null) pilot(Entity);
        double fuel0 = FuelKg, q0 = State.electricalChargeJ;
        // Only Execute is timed; Check and row sampling stay outside the stopwatch, which adds up
        // over all ticks.
        Clock.Start();
        World.Execute();
        Clock.Stop();
        // Ticks grows before Check, so messages, latch events and row times use the number of the
        // tick just run, starting at 1.
        Ticks++;
        Check(fuel0, q0);
        bool on = Latched;
        if (on != _latched) LatchEvents.Add((Ticks, on, q0 / CapacityJ));
        if (on && !_latched) LatchOn++;
        if (!on && _latched) LatchOff++;
        _latched = on;
        // Sampling happens after the increment, so rows fall on ticks 30, 60 and so on with the
        // default.
        if (Ticks % SampleEvery == 0) Rows.Add(Row());
    }

    /// <summary>
    /// until is tested after each tick, so at least one tick runs when ticks &gt; 0; zero or a
    /// negative count runs nothing.
    /// </summary>
    public void Run(int ticks, Action<GameEntity>? pilot = null, Func<bool>? until = null)
    {
        for (int i = 0; i < ticks; i++)
        {
            Tick(pilot);
            if (until != null && until()) return;
        }
    }

    public Dictionary<string, object> Row() => new()
    {
        ["t_s"] = Ticks * Dt,
        ["temperatureK"] = TemperatureK,
        ["soc"] = Soc,
        ["fuelKg"] = FuelKg,
        ["latched"] = Latched,
        ["speedMps"] = (double)Entity.velocity.Linear.Magnitude,
        ["posX"] = (double)Entity.transform2D.Position.X,
        ["posY"] = (double)Entity.transform2D.Position.Y,
        ["headingRad"] = (double)Entity.transform2D.Rotation,
        ["reasons"] = State.lastLimitingReasons.Select(r => r.id + ":" + r.reason).ToArray(),
    };

    /// <summary>Каждый тик: истина электрического ответа истекшего вызова,
    /// связка топливного ledger с массой, порт ресурса; нарушения — в
    /// Violations.</summary>
    void Check(double fuel0, double charge0)
    {
        // Evidence from the step that Execute just finished.
        var r = Last;
        void Expect(bool ok, string what) { if (!ok) Violation(what); }
        // истина решения: доступ к движителям
        foreach (var g in r.Grants)
        {
            // Single throws if a granted module has a missing or duplicate demand, actual or limit
            // entry; the tick then ends with an exception, not a recorded violation.
            double demanded = r.DemandJ.Single(x => x.id == g.moduleId).energyJ;
            double actual = r.ActualJ.Single(x => x.id == g.moduleId).energyJ;
            double cap = r.Limits.Single(x => x.moduleId == g.moduleId).capacityJ;
            Expect(0 <= actual && actual <= g.grantedJ && g.grantedJ <= demanded && demanded <= cap,
                $"{g.moduleId} 0 ≤ actual ≤ grant ≤ спрос ≤ предел");
        }
        Expect(r.Governor.trace.electricalDispatchCount == 1, "одна dispatch");
        Expect(r.LawEvaluations <= 2, "не более двух расчётов законов");

        // soc here is the charge in joules, not a fraction, so it is compared with CapacityJ.
        double fuel = FuelKg, soc = State.electricalChargeJ;
        Expect(fuel >= 0, "запас ≥ 0");
        Expect(soc >= 0 && soc <= CapacityJ, "заряд в [0, ёмкость]");
        Expect(fuel <= fuel0, "без пополнения топлива");
        float expectedMass = CargoMassSystem.DryPlusCargoKg(Entity) + (float)fuel;
        // The float comparison is exact, so any rounding difference in mass counts as a violation.
        Expect(Entity.mass.Mass_kg == expectedMass, "масса = F1 + топливо + груз");
        // ledger: расход движителей и генератора = убыль запаса.
        double propulsionKg = r.Governor.packages.Where(p => r.Grants.Any(g => g.moduleId == p.moduleId))
            .SelectMany(p => p.resourceKg).Sum(x => x.massKg);
        // These are ledger entries on the first resource node owned by "source:" ids, negated so
        // that withdrawals count as positive mass.
        double generatorKg = r.Governor.ledger.entries.Where(e =>
            e.nodeId == "resource:" + Governor.resources[0].id && e.ownerId.StartsWith("source:", StringComparison.Ordinal))
            .Sum(e => -e.massKg);
        double expected = fuel0 - fuel;
        // The tolerance scales with the starting fuel: 5000 kg allows 5e-6 kg, and anything under
        // 1 kg allows 1e-9 kg.
        Expect(System.Math.Abs(expected - propulsionKg - generatorKg) <= 1e-9 * System.Math.Max(1, fuel0),
            "расход = движители + генератор");
        // A port of 3 kg/s allows about 0.1 kg per tick at Dt = 1/30 s, plus a tiny slack.
        Expect(expected <= Governor.resources[0].maxFlowKgPerS.value * Dt * (1 + 1e-12) + 1e-15,
            "расход ≤ порта");
        // Totals are added even on ticks that recorded violations.
        FuelUsedKg += expected;
        AlphaFuelSumKg += AlphaFuelKg(r.Effort);
        PropulsionFuelKg += propulsionKg;
        GeneratorFuelKg += generatorKg;

        double generator = r.Governor.packages.Sum(p => p.electricJ);
        // Charge gained plus the electric energy of all packages, floored at zero for each tick:
        // 100 J of charge gained and 50 J from packages adds 150 J.
        GeneratedJ += System.Math.Max(0, soc - charge0 + generator);
    }

    /// <summary>α-индикатор: Σ топливо канала × усилие канала × Δt по
    /// каналам march/retro/strafe/turn.</summary>
    public double AlphaFuelKg(ResolvedShipEffort e)
    {
        // Positive body thrust is charged to march and negative thrust to retro; for example, -200
        // N with a retro factor of 0.001 gives 0.2/30 kg. Turn divides torque by yaw acceleration
        // times inertia, uses both turn factors and adds nothing when that product is not
        // positive.
        var fuel = Ship.Package.ChannelFuel;
        var n = Nominal;
        double yaw = (double)n.YawAccelRadPerSec2 * n.YawTorqueInertiaKgm2;
        return Dt * (
            fuel["march"].Item1 * (e.BodyThrustN > 0 ? e.BodyThrustN : 0) +
            fuel["retro"].Item1 * (e.BodyThrustN < 0 ? -e.BodyThrustN : 0) +
            fuel["strafe"].Item1 * System.Math.Abs(e.BodyStrafeN) +
            fuel["turn"].Item1 * fuel["turn"].Item2 * (yaw > 0 ? System.Math.Abs(e.TorqueNm) / yaw : 0));
    }
}
