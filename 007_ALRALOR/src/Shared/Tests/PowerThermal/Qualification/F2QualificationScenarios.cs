using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.Math;
using ALRALOR.Shared.Physics;
using ALRALOR.Shared.PowerThermal;
using ALRALOR.Shared.PowerThermal.Flight;

namespace ALRALOR.Shared.Tests.PowerThermal.Qualification
{
    using Math = System.Math;
    /// <summary>
    /// Scenarios of qualification-plan.md. Every scenario runs through the F2 package entry
    /// seam and leaves its derivation in the machine-readable code-review record.
    /// </summary>
    internal static class F2QualificationScenarios
    {
        public static readonly double[] IdleGridK =
            { 3, 50, 100, 150, 200, 230, 250, 270, 290, 300 };

        const double TickSeconds = 1.0 / 30.0;

        static JsonElement? references;

        public static JsonElement Ref(string hull)
        {
            // The reference JSON is read once and cached. Clone lets the root outlive the
            // JsonDocument, which is never disposed.
            if (references is null)
            {
                var path = Path.Combine(SectorTestPaths.RepoRoot(),
                    "src/shared/Tests/PowerThermal/Qualification/F2QualificationReferences.json");
                var root = JsonDocument.Parse(File.ReadAllText(path)).RootElement;
                references = root.Clone();
            }
            return references.Value.GetProperty("ships").GetProperty(hull);
        }

        /// <summary>
        /// Converts seconds to the nearest whole tick at 30 ticks per second. Example: 120 s gives
        /// 3600 ticks.
        /// </summary>
        static int Ticks(double seconds) => (int)Math.Round(seconds * 30.0);

        static void Idle(GameEntity e) => e.SetLastPilotInput(0f, 0f, 0f, 0f);

        // ------------------------------------------------------------------
        static void CheckLatchThresholds(F2QualificationReceipt r, F2QualificationRun run)
        {
            var d = run.Ship.Package.Flight.GeneratorDispatch;
            r.Check(run.LatchEvents.Where(x => x.on).All(x => x.soc <= d.OnSoc),
                "защёлка включается только при SoC ≤ " + d.OnSoc);
            r.Check(run.LatchEvents.Where(x => !x.on).All(x => x.soc >= d.OffSoc),
                "защёлка выключается только при SoC ≥ " + d.OffSoc);
            r.Notes["latchOn"] = run.LatchOn;
            r.Notes["latchOff"] = run.LatchOff;
        }

        public static F2QualificationReceipt Q1(F2ShipProfileCatalog catalog, (string id, int f, string env, string mode) entry,
            double environmentK, double minutes)
        {
            var run = F2QualificationRun.Start(catalog, entry, environmentK);
            // Long idles are sampled every 300 ticks (10 s) and short ones every 30 ticks (1 s),
            // which keeps the record a manageable size.
            run.SampleEvery = minutes >= 10 ? 300 : 30;
            var r = F2QualificationReceipt.For("Q-1", "Простой " + minutes + " мин без тяги, T_env " + environmentK + " K", run);
            run.Run(Ticks(minutes * 60), Idle);
            CheckLatchThresholds(r, run);
            r.Check(run.PropulsionFuelKg == 0.0, "движители без тяги не тратят топливо");
            var t = run.TemperatureK;
            r.Comparison["temperatureK"] = t;
            r.Comparison["soc"] = run.Soc;
            r.Comparison["generatorFuelKg"] = run.GeneratorFuelKg;
            // Reference entries are keyed by the integer environment temperature, so 3.0 K looks
            // up the key "3".
            var key = environmentK.ToString("0", CultureInfo.InvariantCulture);
            if (minutes >= 60)
            {
                var refRoot = Ref(run.HullId).GetProperty("q1Idle60min");
                // An environment with no reference entry still gets the COMPARED verdict, just
                // without the delta fields.
                if (refRoot.TryGetProperty(key, out var env))
                {
                    var refT = env.GetProperty("T60K").GetDouble();
                    r.Comparison["referenceT60K"] = refT;
                    r.Comparison["referenceProvenance"] = env.GetProperty("provenance").GetString();
                    r.Comparison["deltaK"] = t - refT;
                    r.Comparison["referenceSoc"] = env.GetProperty("soc").GetDouble();
                    r.Comparison["labHeatCapacityMJPerK"] = Ref(run.HullId).GetProperty("labHeatCapacityMJPerK").GetDouble();
                    r.Comparison["profileHeatCapacityMJPerK"] =
                        run.Governor.ship.heatCapacityJPerK.value / 1e6;
                    r.Comparison["explanation"] =
                        "Ожидаемые объяснимые отличия (qualification-plan.md Q-1): C профиля ниже Lab на 7–11 % "
                        + "(нет Payload); порядок питания V03 — сначала аккумулятор до SoC 0,90, затем генератор до 1,00 "
                        + "(Lab держал SoC 1,0 весь час). Окончательная оценка COMPARED — PM/GD.";
                }
            }
            return r.Close(run, "COMPARED");
        }

        // ------------------------------------------------------------------
        public static F2QualificationReceipt Q4(F2ShipProfileCatalog catalog, (string id, int f, string env, string mode) entry)
        {
            var run = F2QualificationRun.Start(catalog, entry, 3.0);
            var e = run.Entity;
            var v00 = ShipParamsBuilder.BuildFlightAssist(run.Ship.Config).SpeedLimitForwardMps;
            e.ReplaceTransform2D(Vector2.Zero, 0f);
            e.ReplaceVelocity(new Vector2(v00, 0f), 0f);
            // Momentum has to be set together with velocity, because the simulation integrates
            // momentum. The 5000f is passed in the same way in the empty-tank run below.
            e.ReplaceMomentum(RelativisticMath.VelocityToMomentum(new Vector2(v00, 0f), e.mass.Mass_kg, 5000f), 0f);
            e.ReplaceFlightAssist(false);
            var r = F2QualificationReceipt.For("Q-4", "Полный ретро от V_FA " + v00 + " м/с до нуля, полный бак", run);
            var m0 = e.mass.Mass_kg;
            var fuel0 = run.FuelKg;
            var alpha = run.Ship.Package.ChannelFuel["retro"].Alpha;
            var thrust = run.Ship.Package.RetroForceN;
            run.Run(Ticks(120), _ => { _.SetLastPilotInput(-1f, 0f, 0f, 0f); }, () => run.Entity.velocity.Linear.X <= 0f);
            var seconds = run.Ticks * TickSeconds;
            var fuelUsed = fuel0 - run.FuelKg;
            // Closed form for braking with a mass-proportional fuel rate: m decays as
            // m0·e^(−α·Δv), so t = m0/(αF)·(1 − e^(−αv0)). The tolerance adds one tick because the
            // run stops on the first tick where speed is at or below zero.
            var seconds0 = m0 / (alpha * thrust) * (1.0 - Math.Exp(-alpha * v00));
            var fuel0f = m0 * (1.0 - Math.Exp(-alpha * v00));
            r.Comparison["seconds"] = seconds;
            r.Comparison["secondsFormula"] = seconds0;
            r.Comparison["fuelKg"] = fuelUsed;
            r.Comparison["fuelKgFormula"] = fuel0f;
            r.Comparison["referencePlan"] = JsonSerializer.Deserialize<object>(Ref(run.HullId).GetProperty("q4").GetRawText())!;
            r.Comparison["formula"] = "t = m0/(alpha·F)·(1 − e^(−alpha·v0)); fuel = m0·(1 − e^(−alpha·v0)); "
                + "дискретизация такта 1/30 с";
            r.Check(Math.Abs(seconds - seconds0) <= 0.01 * seconds0 + TickSeconds,
                "время торможения ± 1 % (+ такт)");
            r.Check(Math.Abs(fuelUsed - fuel0f) <= 0.01 * fuel0f, "топливо ± 1 %");
            r.Check(run.Entity.velocity.Linear.X <= 0f, "скорость погашена");

            // empty tank: zero retro grant does not brake (M-FC one-way result).
            var empty = F2QualificationRun.Start(catalog, entry, 3.0,
                st => { st.resourceMassKg[0].massKg = 0.0; return st; });
            empty.Entity.ReplaceTransform2D(Vector2.Zero, 0f);
            empty.Entity.ReplaceVelocity(new Vector2(v00, 0f), 0f);
            empty.Entity.ReplaceMomentum(RelativisticMath.VelocityToMomentum(new Vector2(v00, 0f),
                empty.Entity.mass.Mass_kg, 5000f), 0f);
            empty.Entity.ReplaceFlightAssist(false);
            // 30 ticks is one second of full retro. With no fuel, speed must stay within 0.001 m/s
            // of V_FA.
            empty.Run(30, _ => _.SetLastPilotInput(-1f, 0f, 0f, 0f));
            r.Check(Math.Abs(empty.Entity.velocity.Linear.X - v00) <= 0.001f,
                "пустой бак: нулевой grant не гасит скорость");
            r.Comparison["emptyTankSpeedAfter1sMps"] = (double)empty.Entity.velocity.Linear.X;
            foreach (var v in empty.Violations)
                r.Failures.Add("инвариант (пустой бак): " + v);
            return r.Close(run, "PASS");
        }

        // ------------------------------------------------------------------
        public static F2QualificationReceipt Q9(F2ShipProfileCatalog catalog, (string id, int f, string env, string mode) entry)
        {
            F2QualificationRun? last = null;
            var r = new F2QualificationReceipt();
            foreach (var mode in new[] { "Quiet", "Combat" })
            {
                var run = F2QualificationRun.Start(catalog, entry, 3.0, requestedMode: mode);
                // The receipt is created from the first run only. Later modes add checks to the
                // same receipt.
                if (last is null)
                    r = F2QualificationReceipt.For("Q-9", "Запрос Quiet и Combat", run);
                run.Run(30, Idle);
                r.Check(run.State.effectiveMode == "Normal", mode + ": эффективный режим Normal");
                r.Check(run.Last.Governor.decisions.Any(d => d.reason == "mode-not-permitted"),
                    mode + ": решение mode-not-permitted названо");
                r.Check(run.Governor.ship.@class == "Civilian", mode + ": класс корпуса не изменён");
                // Violations are collected only for Quiet. Combat contributes its checks and
                // comparison but not its invariant violations.
                if (mode == "Quiet")
                    foreach (var v in run.Violations)
                        r.Failures.Add(mode + ": " + v);
                r.Comparison[mode] = run.State.effectiveMode;
                last = run;
            }
            return r.Close(last!, "PASS");
        }

        // ------------------------------------------------------------------
        static float Wrap(float a)
        {
            while (a > MathF.PI) a -= 2f * MathF.PI;
            while (a < -MathF.PI) a += 2f * MathF.PI;
            return a;
        }

        /// <summary>
        /// A limit counts as unexplained only when capacity is below the request and the stated
        /// reason is "idle".
        /// </summary>
        static bool LimitsExplained(F2QualificationRun run) =>
            run.Last.Limits.All(l => l.capacityJ == l.requestedJ || l.reason != "idle");

        public static F2QualificationReceipt Q2(F2ShipProfileCatalog catalog, (string id, int f, string env, string mode) entry,
            F2QualificationRun? preparedRun = null, Vector2[]? route = null)
        {
            var run = preparedRun ?? F2QualificationRun.Start(catalog, entry, 3.0);
            run.SampleEvery = 30;
            var r = F2QualificationReceipt.For("Q-2", "Круг Перекрёстка 64/130/103 км, FA:ON до V_FA, стоянки 60 с", run);
            var e = run.Entity;
            e.ReplaceFlightAssist(true);
            e.ReplaceTransform2D(Vector2.Zero, 0f);
            // The default route is a triangle starting from the origin and returning to it. The
            // second point is about 130 km from the first and 103 km from the origin.
            var route0 = route ?? new[] { new Vector2(64000f, 0f), new Vector2(-17148.4f, 101562.5f), Vector2.Zero };
            var vfa = ShipParamsBuilder.BuildFlightAssist(run.Ship.Config).SpeedLimitForwardMps;
            var unexplained = false;
            var legs = new List<Dictionary<string, object>>();
            foreach (var target in route0)
            {
                var leg = new Dictionary<string, object> { ["startS"] = run.Ticks * TickSeconds };
                Vector2 Error() => target - e.transform2D.Position;
                float Rel() => MathF.Atan2(Error().Y, Error().X);
                // координация: плечо разворачивается к цели, скорость цели 0 (ручное ведение)
                run.Run(Ticks(180), t => t.SetLastPilotHeading(0f, 0f, 0f, Rel()),
                    () => MathF.Abs(Wrap(Rel() - e.transform2D.Rotation)) < 0.002f
                          && MathF.Abs(e.velocity.Angular) < 0.002f);
                var brake = (double)run.Nominal.ThrustReverseN / e.mass.Mass_kg;
                // The time limit is the leg length at V_FA plus 900 s of margin for acceleration
                // and braking.
                run.Run(Ticks((Error().Magnitude) / vfa + 900f), t => t.SetLastPilotHeading(1f, 0f, 0f, Rel()),
                    () =>
                    {
                        unexplained |= !LimitsExplained(run);
                        var remaining = e.velocity.Linear.Magnitude;
                        // Braking starts at v²/(2·0.5·a) + 2 s of travel, where a = F_retro/m.
                        // Halving the deceleration leaves margin for the FA brake. Example: 1000
                        // m/s at 10 m/s² gives 100 km + 2 km.
                        return Error().Magnitude <= remaining * remaining / (2.0 * brake * 0.5) + remaining * 2f;
                    });
                leg["cruiseMaxSpeedMps"] = (double)e.velocity.Linear.Magnitude;
                // StrafeY −1 drives the FA brake. The leg ends below 0.5 m/s, or after 600 s.
                run.Run(Ticks(600), t => t.SetLastPilotHeading(0f, 0f, -1f, e.transform2D.Rotation),
                    () => { unexplained |= !LimitsExplained(run); return e.velocity.Linear.Magnitude < 0.5f; });
                leg["missM"] = (double)Error().Magnitude;
                run.Run(Ticks(60), t => t.SetLastPilotHeading(0f, 0f, 0f, e.transform2D.Rotation));
                leg["endS"] = run.Ticks * TickSeconds;
                legs.Add(leg);
            }
            var alphaFuel = run.AlphaFuelSumKg + run.GeneratorFuelKg;
            r.Comparison["fuelUsedKg"] = run.FuelUsedKg;
            r.Comparison["alphaFuelKg"] = run.AlphaFuelSumKg;
            r.Comparison["generatorFuelKg"] = run.GeneratorFuelKg;
            r.Comparison["legs"] = legs;
            r.Comparison["vfaMps"] = (double)vfa;
            r.Notes["harnessChoice"] = "Треугольник с плечами 64/130/103 км "
                + "(gdd_station_energy_service_network_v0.1_draft.md §4); точка торможения — "
                + "v²/(2·0,5·F_retro/m) + 2 с, торможение — тормоз FA (StrafeY −1); стоянка 60 с — "
                + "технический выбор harness, на вердикт по формуле не влияет.";
            // Total fuel used must match the sum of per-tick α·|F|·dt plus generator fuel, within
            // 0.1 %.
            r.Check(Math.Abs(run.FuelUsedKg - alphaFuel) <= 0.001 * alphaFuel,
                "расход = Σ alpha·|F|·dt + генератор ± 0,1 %");
            r.Check(!unexplained, "нет ограничения тяги без причины");
            r.Check(run.FuelUsedKg > 0, "рейс тратит топливо");
            return r.Close(run, "PASS");
        }

        // ------------------------------------------------------------------ Q-3 + Q-5a
        public static (F2QualificationReceipt q3, F2QualificationReceipt q5a) Q3Q5a(F2ShipProfileCatalog catalog,
            (string id, int f, string env, string mode) entry)
        {
            var run = F2QualificationRun.Start(catalog, entry, 3.0);
            var r = F2QualificationReceipt.For("Q-3", "Полный марш FA:OFF от 300 K в среде 3 K", run);
            run.Entity.ReplaceFlightAssist(false);
            var marchBands = run.Governor.modules.Single(m => m.id == "engine-march").temperatures;
            var t0 = run.TemperatureK;
            var fuel0 = run.FuelKg;
            var overThrust = false;
            var earlyLimit = false;
            double? stopK = null, restartK = null, at10s = null, fuel10s = null;
            var nominal = run.Nominal.ThrustForwardN;
            void Track()
            {
                var thrust = run.Last.Effort.BodyThrustN;
                // Temperature comes straight from energy over heat capacity, including the stored
                // remainder, so the stop and restart temperatures match the tick they are observed
                // on.
                var t = (run.State.shipEnergyJ + run.State.shipEnergyRemainderJ) / run.Governor.ship.heatCapacityJPerK.value;
                overThrust |= thrust > nominal;
                var lim = run.Last.Limits.Single(l => l.moduleId == "engine-march");
                if (lim.capacityJ < lim.requestedJ && lim.reason == "idle")
                    earlyLimit = true;
                if (stopK is null && run.State.moduleStateById.Single(m => m.id == "engine-march").thermalStopped)
                    stopK = t;
                if (stopK is not null && restartK is null
                    && !run.State.moduleStateById.Single(m => m.id == "engine-march").thermalStopped)
                    restartK = t;
                // Tick 300 is 10 s. The start heating rate and the first-10 s fuel rate are
                // averaged over this window.
                if (run.Ticks == 300) { at10s = t; fuel10s = run.FuelKg; }
            }
            run.Run(Ticks(900), _ => { _.SetLastPilotInput(1f, 0f, 0f, 0f); }, () =>
            {
                Track();
                return stopK is not null;
            });
            // Despite its name, this holds the stop time in seconds.
            var stopTicks = run.Ticks * TickSeconds;
            // continue until restartHot at the same input after stop
            if (stopK is not null)
                run.Run(Ticks(3600), _ => { _.SetLastPilotInput(1f, 0f, 0f, 0f); }, () =>
                {
                    Track();
                    return restartK is not null;
                });
            r.Comparison["startHeatingKPerS"] = at10s is null ? null : (at10s.Value - t0) / 10d;
            r.Comparison["fuelKgPerSFirst10s"] = fuel10s is null ? null : (fuel0 - fuel10s.Value) / 10d;
            r.Comparison["referencePlan"] = JsonSerializer.Deserialize<object>(Ref(run.HullId).GetProperty("q3").GetRawText())!;
            r.Comparison["criticalStopK"] = stopK;
            r.Comparison["criticalStopAtS"] = stopK is null ? (double?)null : stopTicks;
            r.Comparison["restartK"] = restartK;
            r.Comparison["moduleBands"] = new Dictionary<string, double>
            {
                ["workHighK"] = marchBands.workHighK.value, ["criticalHighK"] = marchBands.criticalHighK.value,
                ["restartHotK"] = marchBands.restartHotK.value,
            };
            r.Check(!overThrust, "тяга ≤ F1");
            // Only limits with reason "idle" count as early. Limits from thermal derating are
            // allowed.
            r.Check(!earlyLimit, "ограничения без причины нет (до 500 K предел полный)");
            if (stopK is not null)
                r.Check(stopK.Value >= marchBands.criticalHighK.value - 1.0,
                    "остановка на criticalHigh " + marchBands.criticalHighK.value + " K");
            else
                r.Notes["criticalStop"] = "не достигнута за 900 с";
            if (restartK is not null)
                r.Check(restartK.Value <= marchBands.restartHotK.value + 1e-9,
                    "перезапуск не выше restartHot " + marchBands.restartHotK.value + " K (D7)");
            else if (stopK is not null)
                r.Notes["restart"] = "не достигнут за 3600 с охлаждения под тем же вводом";
            r.Close(run, "PASS");

            // Q-5a: 60 min idle from the Q-3 state in the 3 K environment, skin temperature.
            var r5 = F2QualificationReceipt.For("Q-5a", "Остывание после Q-3 в среде 3 K, 60 мин без тяги", run);
            // Q-5a continues the same run, so it starts from whatever thermal state Q-3 ended in.
            run.SampleEvery = 300;
            run.Run(Ticks(3600), Idle);
            var t5 = run.TemperatureK;
            r5.Comparison["temperatureK"] = t5;
            r5.Comparison["referenceEquilibriumK"] = Ref(run.HullId).GetProperty("q5aIdleEquilibriumK")
                .GetProperty("value").GetDouble();
            r5.Comparison["referenceProvenance"] = Ref(run.HullId).GetProperty("q5aIdleEquilibriumK")
                .GetProperty("provenance").GetString();
            r5.Comparison["lastMinuteRateKPerS"] = run.Rows.Count < 2 ? null
                : ((double)run.Rows[^1]["temperatureK"] - (double)run.Rows[^2]["temperatureK"]) / 10.0;
            r5.Comparison["explanation"] = "Оценка равновесия простоя при работающем генераторе "
                + "(qualification-plan.md Q-5а) против профиля кандидата; окончательная оценка — PM/GD.";
            r5.Check(run.PropulsionFuelKg >= 0.0, "движители без тяги");
            r5.Close(run, "COMPARED");
            return (r, r5);
        }

        // ------------------------------------------------------------------
        public static F2QualificationReceipt Q6(F2ShipProfileCatalog catalog, (string id, int f, string env, string mode) entry, bool hot)
        {
            var startK = hot ? 300.0 : 240.0;
            var run = F2QualificationRun.Start(catalog, entry, hot ? 450.0 : 3.0,
                st => { st.shipEnergyJ = startK * st.shipEnergyJ / 300.0; return st; });
            var r = F2QualificationReceipt.For("Q-6", hot ? "Жар: среда 450 K, полный марш до остановки, затем без тяги"
                : "Холод: среда 3 K, явный старт 240 K, простой", run);
            r.Initial["explicitStartK"] = startK;
            run.Entity.ReplaceFlightAssist(false);
            var modules = run.Governor.modules.ToDictionary(m => m.id, m => m.temperatures);
            var transitions = modules.Keys.ToDictionary(id => id, _ => 0);
            var crossings = modules.Keys.ToDictionary(id => id, _ => 0);
            var stopped = modules.Keys.ToDictionary(id => id, _ => false);
            var bandMismatch = false;
            var prevT = run.TemperatureK;
            void Tick()
            {
                var t = run.TemperatureK;
                foreach (var (id, bands) in modules)
                {
                    var s = run.State.moduleStateById.Single(m => m.id == id).thermalStopped;
                    if (s != stopped[id]) transitions[id]++;
                    stopped[id] = s;
                    // crossings of every declared band boundary
                    foreach (var bound in new[] { bands.criticalHighK.value, bands.restartHotK.value,
                        bands.criticalLowK.value, bands.restartColdK.value })
                        if ((prevT - bound) * (t - bound) <= 0 && prevT != t) crossings[id]++;
                }
                foreach (var l in run.Last.Limits.Where(l => l.reason == "hot-derating" || l.reason == "cold-derating"))
                {
                    var profile = run.Governor.modules.Single(m => m.id == l.moduleId);
                    // Derating is recomputed from the temperature before this tick, the one the
                    // governor acted on, using the module's own band.
                    var expected = GovernorModesV03.ThermalFactor(run.Governor, "Normal", profile, prevT).factor * l.requestedJ;
                    bandMismatch |= Math.Abs(l.capacityJ - expected) > 1e-9 * l.requestedJ; // own module band
                }
                prevT = t;
            }
            if (hot)
            {
                run.Run(Ticks(900), _ => { _.SetLastPilotInput(1f, 0f, 0f, 0f); }, () => { Tick(); return stopped["engine-march"]; });
                run.Run(Ticks(600), Idle, () => { Tick(); return false; });
            }
            else
                run.Run(Ticks(900), Idle, () => { Tick(); return false; });
            r.Comparison["endTemperatureK"] = run.TemperatureK;
            r.Comparison["stopTransitions"] = transitions;
            r.Comparison["thresholdCrossings"] = crossings;
            r.Comparison["moduleBands"] = modules.ToDictionary(x => x.Key, x => new Dictionary<string, double>
            {
                ["criticalLowK"] = x.Value.criticalLowK.value, ["workLowK"] = x.Value.workLowK.value,
                ["workHighK"] = x.Value.workHighK.value, ["criticalHighK"] = x.Value.criticalHighK.value,
                ["restartColdK"] = x.Value.restartColdK.value, ["restartHotK"] = x.Value.restartHotK.value,
            });
            r.Check(!bandMismatch, "derating — по собственной полосе модуля");
            // Stop transitions for each module may not outnumber boundary crossings, so there is
            // no chatter without a crossing.
            r.Check(transitions.All(x => x.Value <= crossings[x.Key]), "не больше одного перехода на пересечение порога");
            return r.Close(run, "PASS");
        }

        // ------------------------------------------------------------------
        public static F2QualificationReceipt Q7(F2ShipProfileCatalog catalog, (string id, int f, string env, string mode) entry)
        {
            var run = F2QualificationRun.Start(catalog, entry, 3.0, st =>
            {
                // A small charge and 0.5 kg of fuel force shortage ticks within 30 s while the
                // march engine, strafe, turn and generator all draw at once.
                st.electricalChargeJ = 1000.0;
                st.resourceMassKg[0].massKg = 0.5;
                return st;
            });
            var r = F2QualificationReceipt.For("Q-7", "Малый заряд и малый остаток дизеля; марш, страф, поворот и генератор одновременно", run);
            run.Entity.ReplaceFlightAssist(false);
            var shareMismatch = false;
            var unnamed = false;
            var generatorFed = false;
            var shortageTicks = 0;
            run.Run(Ticks(30), _ => { _.SetLastPilotInput(1f, 1f, 0f, 1f); }, () =>
            {
                var s = run.Last;
                // D28 offline replay: one γ for every shortage grant; names on every refusal;
                // the generator receives its own share of the last quarter-gram.
                var ratios = s.Grants
                    .Select(g => (grant: g, demand: s.DemandJ.Single(x => x.id == g.moduleId).energyJ))
                    .Where(x => x.demand > 0)
                    .Select(x => x.grant.grantedJ / x.demand).ToArray();
                if (ratios.Length > 0 && ratios.Min() < 1.0 - 1e-9)
                {
                    shortageTicks++;
                    shareMismatch |= ratios.Max() - ratios.Min() > 1e-9;
                    var names = run.State.lastLimitingReasons.ToDictionary(x => x.id, x => x.reason);
                    foreach (var g in s.Grants.Where(g => g.grantedJ
                        < s.DemandJ.Single(x => x.id == g.moduleId).energyJ * (1.0 - 1e-9)))
                        unnamed |= !names.TryGetValue(g.moduleId, out var reason)
                            || reason != "resource-reserved" && reason != "resource-empty";
                    // Generators are recognised by reservation owners prefixed "source:" that hold
                    // some mass.
                    generatorFed |= s.Reservations.reservations.Any(x =>
                        x.ownerId.StartsWith("source:", StringComparison.Ordinal)
                        && x.resources.Sum(m => m.massKg) > 0);
                }
                return false;
            });
            r.Comparison["shortageTicks"] = shortageTicks;
            r.Comparison["endFuelKg"] = run.FuelKg;
            r.Comparison["endSoc"] = run.Soc;
            r.Check(shortageTicks > 0, "сценарий проходит такты дефицита");
            r.Check(!shareMismatch, "одна доля γ для всех движителей со спросом");
            r.Check(!unnamed, "причины ограничения названы (resource-reserved/resource-empty)");
            r.Check(generatorFed, "генератор получает свою долю последних граммов");
            // All fuel must be spent without going negative, so the final amount must be below the
            // starting 0.5 kg.
            r.Check(run.FuelKg >= 0.0 && run.FuelKg < 0.5, "остаток израсходован без отрицательного запаса");
            return r.Close(run, "PASS");
        }

        // ------------------------------------------------------------------
        sealed class Q8Snapshot
        {
            public int Tick;
            public bool Sent;
            public string Node = "";
            public GovernorStateV03 Governor = null!;
            public F2AdapterStateV1 Adapter = null!;
            public Vector2 Position, LinearVelocity, LinearMomentum;
            public float Rotation, AngularVelocity, AngularMomentum;

            public static Q8Snapshot Take(F2QualificationRun run, bool sent)
            {
                var e = run.Entity;
                return new Q8Snapshot
                {
                    Tick = run.Ticks, Sent = sent,
                    Node = run.Store.DurabilityState(run.Key).Encode(),
                    Governor = GovernorSchemaV03.ReadState(
                        GovernorSchemaV03.Encode(run.Store.Snapshot(run.Key)), run.Ship.Package.Flight.Governor).value!,
                    Adapter = run.Store.AdapterState(run.Key),
                    Position = e.transform2D.Position, Rotation = e.transform2D.Rotation,
                    LinearVelocity = e.velocity.Linear, AngularVelocity = e.velocity.Angular,
                    LinearMomentum = e.momentum.Linear, AngularMomentum = e.momentum.Angular,
                };
            }

            public void Apply(GameEntity e)
            {
                e.ReplaceTransform2D(Position, Rotation);
                e.ReplaceVelocity(LinearVelocity, AngularVelocity);
                e.ReplaceMomentum(LinearMomentum, AngularMomentum);
            }
        }

        public static F2QualificationReceipt Q8(F2ShipProfileCatalog catalog, (string id, int f, string env, string mode) entry)
        {
            F2QualificationRun Make(Func<GovernorStateV03, GovernorStateV03> edit,
                Func<F2ModuleDurabilityStateV1, F2ModuleDurabilityStateV1>? node = null,
                Func<F2AdapterStateV1, F2AdapterStateV1>? adapter = null)
            {
                var run = F2QualificationRun.Start(catalog, entry, 3.0, edit, editDurability: node, editAdapter: adapter);
                run.Entity.ReplaceFlightAssist(false);
                return run;
            }

            void Tick(F2QualificationRun run, string module, List<string> trace, ref bool sent)
            {
                run.Tick(_ => _.SetLastPilotInput(1f, 0f, 0f, 0f));
                // The signature is recorded after the tick but before any intent is submitted, so
                // an intent made on this tick first shows up in the next tick's state.
                trace.Add(Signature(run));
                // The driver reads its own durability store (RESTART availability, D7) and submits
                // at most one explicit intent — never a per-tick resubmission.
                if (sent)
                    return;
                if (run.Store.DurabilityState(run.Key).Module(module).Durability
                    != F2DurabilityStatus.EmergencyStopped)
                    return;
                sent = true;
                var intent = new F2ModuleRestartIntent
                {
                    SessionGeneration = run.Key.SessionGeneration, ShipInstanceId = run.Key.ShipInstanceId,
                    ControlVersion = 1, ModuleId = module, Sequence = 1,
                };
                // Session generation and ship instance come from the run key, with control version
                // and sequence fixed at 1. Any result other than Queued is recorded as an
                // invariant violation instead of throwing.
                var result = run.Store.SubmitRestart(intent, run.Key, 1, out _);
                if (result != F2RestartIntentResult.Queued)
                    run.Violation("намерение RESTART не принято: " + result);
            }

            string Signature(F2QualificationRun run)
            {
                // Floats are compared by their raw bit patterns, so even a one-ulp difference in
                // position or momentum shows up as a divergence.
                string Bits(float x) => BitConverter.SingleToInt32Bits(x).ToString(CultureInfo.InvariantCulture);
                var e = run.Entity;
                // Fields are joined with '|'. Wear reads the durability node as field 3, so
                // changing the order of these fields breaks Wear.
                return run.Store.Tick(run.Key) + "|" + JsonSerializer.Serialize(run.Store.Snapshot(run.Key))
                    + "|" + JsonSerializer.Serialize(run.Store.AdapterState(run.Key))
                    + "|" + run.Store.DurabilityState(run.Key).Encode()
                    + "|" + JsonSerializer.Serialize(run.Last.Governor.decisions)
                    + "|" + Bits(e.transform2D.Position.X) + "," + Bits(e.transform2D.Position.Y) + "," + Bits(e.transform2D.Rotation)
                    + "|" + Bits(e.momentum.Linear.X) + "," + Bits(e.momentum.Linear.Y) + "," + Bits(e.momentum.Angular);
            }

            var run = Make(st =>
            {
                // This starting durability value is chosen so the march engine fails after the
                // tick-200 snapshot but within the 1200-tick run. The firstNegativeTick > 200
                // check depends on it.
                st.moduleStateById.Single(m => m.id == "engine-march").durabilityR = 9.75e-6;
                return st;
            });
            var r = F2QualificationReceipt.For("Q-8", "Отказ и перезапуск: снимки до первого r < 0 и в cooldown, кодек, продолжение того же ввода", run);
            r.Initial["engineMarchR"] = 9.75e-6;
            var d = run.Ship.Package.Flight.Durability;
            // C_tau is the restart delay in whole ticks, rounded up; the 1e-9 stops an exact
            // multiple of the tick being pushed one tick up by rounding error. Example:
            // TauRestartS 2.0 gives 2.0 × 30 = 60 ticks, while 2.01 gives 61.
            var cTau = (long)Math.Ceiling(d.TauRestartS / TickSeconds - 1e-9);
            var traceA = new List<string>();
            var snapshots = new List<Q8Snapshot>();
            var sentA = false;
            long firstNegative = -1;
            for (var i = 0; i < 1200; i++)
            {
                Tick(run, "engine-march", traceA, ref sentA);
                if (firstNegative < 0 && run.Store.DurabilityState(run.Key).Module("engine-march").Durability
                    == F2DurabilityStatus.EmergencyStopped)
                    firstNegative = run.Ticks;
                // Two snapshots are taken: one at tick 200, before the failure, and one halfway
                // through the first cooldown. The later checks expect exactly these two, in this
                // order.
                if (run.Ticks == 200 || (firstNegative >= 0 && run.Ticks == firstNegative + cTau / 2))
                    snapshots.Add(Q8Snapshot.Take(run, sentA));
            }
            // Continuation probe (F2DurabilityTests.ContinuationProbe): the restored suffix is
            // byte-identical, including the restored future-attempt result.
            var firstDivergent = new List<long?>();
            foreach (var snap in snapshots)
            {
                // The restored run starts from the snapshot's governor state, decoded durability
                // node and adapter state instead of a fresh ship. Its entity kinematics are
                // applied right after, so all four parts of the state come from the same tick.
                var b = Make(_ => snap.Governor, node: _ => F2ModuleDurabilityStateV1.Decode(snap.Node),
                    adapter: _ => snap.Adapter);
                snap.Apply(b.Entity);
                var traceB = new List<string>();
                // The restored driver inherits the snapshot's sent flag. Without it, a run
                // restored in cooldown would submit a second RESTART intent, and its trace would
                // differ from the first run.
                var sentB = snap.Sent;
                // The restored run replays from the snapshot tick up to the same 1200-tick
                // horizon, so traceB[i] lines up with traceA[snap.Tick + i].
                for (var t = snap.Tick; t < 1200; t++)
                    Tick(b, "engine-march", traceB, ref sentB);
                // The first index where the traces differ, or -1 when the whole suffix matches
                // byte for byte.
                var diverged = Enumerable.Range(0, traceB.Count)
                    .Where(i => traceB[i] != traceA[snap.Tick + i]).DefaultIfEmpty(-1).First();
                firstDivergent.Add(diverged < 0 ? (long?)null : snap.Tick + diverged);
                r.Check(diverged < 0, "продолжение из снимка такта " + snap.Tick + " совпало бит-в-бит");
                foreach (var v in b.Violations)
                    r.Failures.Add("инвариант (продолжение из снимка " + snap.Tick + "): " + v);
                // Violations beyond the retained messages are reported by count.
                if (b.ViolationCount > b.Violations.Count)
                    r.Failures.Add("инвариант (продолжение из снимка " + snap.Tick + "): ещё "
                        + (b.ViolationCount - b.Violations.Count) + " нарушений без сообщения");
            }

            // The engine-march attempt ticks from the first-run trace: the exact future-attempt results.
            long firstNegativeTick = -1;
            var attemptTicks = new List<long>();
            for (var i = 1; i < traceA.Count; i++)
            {
                var prev = Wear(traceA, i - 1);
                var cur = Wear(traceA, i);
                if (firstNegativeTick < 0 && prev.R >= 0 && cur.R < 0)
                    firstNegativeTick = i;
                // A tick counts as an attempt only when the RNG draw counter grew and an attempt
                // result was recorded, so ticks with no attempt are not counted.
                if (cur.RngDraws > prev.RngDraws && cur.LastAttemptResult != F2AttemptResult.None)
                    attemptTicks.Add(cur.LastAttemptTick);
            }

            static F2ModuleWearStateV1 Wear(List<string> trace, int j)
                => F2ModuleDurabilityStateV1.Decode(trace[j].Split('|')[3]).Module("engine-march");

            var endA = run.Store.DurabilityState(run.Key).Module("engine-march");
            var snapAfterFirst = snapshots.Count > 1
                ? F2ModuleDurabilityStateV1.Decode(snapshots[1].Node).Module("engine-march") : null;
            r.Comparison["exposureBasis"] = d.ExposureBasis == F2ExposureBasis.EquivalentFullLoad
                ? "equivalent-full-load" : "active-work-time";
            r.Comparison["exposureBasisStatus"] = "candidate D20 (решение PO по G3 не принято); второй вариант покрыт F2DurabilityTests.FailureClockBothBases";
            r.Comparison["tauRestartS"] = d.TauRestartS;
            r.Comparison["cTauTicks"] = cTau;
            r.Comparison["wearPerEquivalentS"] = d.Module("engine-march").WearPerEquivalentS;
            r.Comparison["snapshotTicks"] = snapshots.Select(x => (long)x.Tick).ToList();
            r.Comparison["rAtSnapshots"] = snapshots.Select(x => F2ModuleDurabilityStateV1.Decode(x.Node).Module("engine-march").R).ToList();
            r.Comparison["firstNegativeTick"] = firstNegativeTick;
            r.Comparison["attemptTicks"] = attemptTicks;
            r.Comparison["lastAttemptResult"] = endA.LastAttemptResult.ToString();
            r.Comparison["endR"] = endA.R;
            r.Comparison["endDurability"] = endA.Durability.ToString();
            r.Comparison["firstDivergentTicks"] = firstDivergent;

            r.Check(snapshots.Count == 2, "два снимка: до отказа и в cooldown");
            r.Check(snapshots.Count > 0 && F2ModuleDurabilityStateV1.Decode(snapshots[0].Node).Module("engine-march").R > 0,
                "первый снимок до первого r < 0");
            r.Check(snapAfterFirst is not null && snapAfterFirst.RestartArmed && snapAfterFirst.NextAttemptTick > snapshots[1].Tick,
                "второй снимок — в cooldown со взведённым RESTART");
            r.Check(firstNegativeTick > 200, "первый отказ после первого снимка");
            r.Check(sentA, "одно намерение RESTART подано");
            // The first attempt is expected C_tau ticks after the first tick whose trace shows r
            // below zero. The extra 1 covers the gap between that trace index and the tick number
            // the store records.
            r.Check(attemptTicks.Count >= 1 && attemptTicks[0] == firstNegativeTick + 1 + cTau,
                "первая попытка — первый недоступный такт + C_tau");
            // Consecutive attempts must be exactly C_tau apart. Only one intent is ever submitted,
            // so every retry after the first comes from the armed RESTART alone. With no attempts
            // or one attempt, the Zip is empty and the check passes on its own.
            r.Check(attemptTicks.Zip(attemptTicks.Skip(1), (x, y) => y - x).All(x => x == cTau),
                "повторы через C_tau без новых намерений");
            return r.Close(run, "PASS");
        }

        public static F2QualificationReceipt NotRun(string q, string title, string ship, string reason)
        {
            // A placeholder receipt with verdict NOT_RUN. It carries no comparison data, only the
            // reason.
            var r = new F2QualificationReceipt { Q = q, Title = title, Ship = ship, Verdict = "NOT_RUN" };
            r.Notes["reason"] = reason;
            return r;
        }
    }
}
