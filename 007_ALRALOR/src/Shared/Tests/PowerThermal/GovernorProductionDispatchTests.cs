/*
 * NUnit tests that drive a propulsion tick through its phases: begin with a policy, dispatch one
 * demand per limit, then settle with grants paid back in full. They check fuel reservations,
 * shares under scarcity, cooler remainders, charging limits, thermal limits, sub-representable
 * fuel carry and phase ordering. Most tests build a fresh input with Input, run Dispatched and
 * Settled, and read reservations, grants, packages and the fuel mass left in state. Legacy and
 * Production policies are compared on the same input to show that the public Step follows the
 * legacy path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using NUnit.Framework;
using ALRALOR.Shared.PowerThermal;
using ALRALOR.Shared.Tests.PowerThermal.F2Fixture;
using M = ALRALOR.Shared.Tests.PowerThermal.F2Fixture.F2SyntheticFlightProfiles;
using GM = ALRALOR.Shared.PowerThermal.GovernorModesV03;
using K = ALRALOR.Shared.PowerThermal.GovernorKernelV03;
using TD = ALRALOR.Shared.PowerThermal.ProductionDispatchPolicyV03;

namespace ALRALOR.Shared.Tests.PowerThermal
{
    using Math = System.Math;
    /// <summary>Обязательные инварианты авторитетной production-развязки топлива и расхода.</summary>
    public class GovernorProductionDispatchTests
    {
        /// <summary>
        /// One tick lasts 1/30 s, so every expected energy is a power times Dt (300000 W becomes
        /// 10000 J per tick) and every expected flow is a rate times Dt.
        /// </summary>
        private const double Dt = 1.0 / 30.0;
        /// <summary>
        /// Logical ids of the four propulsion channels, mapped through o.Id before use; the order
        /// here fixes the channel order passed to BeginPropulsionTick.
        /// </summary>
        private static readonly string[] Logical = { "prop-forward", "prop-reverse", "prop-lateral", "prop-yaw" };

        // ---------------------------------------------------------- helpers

        private static string Json(object value) => JsonSerializer.Serialize(value);

        /// <summary>
        /// Builds the channel list for BeginPropulsionTick by passing each logical id through o.Id,
        /// keeping the Logical order.
        /// </summary>
        private static string[] Channels(M.ProductionOptions o) => Logical.Select(o.Id).ToArray();

        /// <summary>
        /// Assembles a Normal-mode tick input from the options: avionics at its rated power,
        /// sensors at a fixed 300000 W, and optionally the four propulsion modules, a cooler and
        /// the generator request.
        /// </summary>
        private static GovernorTickInputV03 Input(M.ProductionOptions o, bool latch = false,
            double coolerW = 0.0, bool propulsion = true)
        {
            var profile = M.ProductionGovernor(o);
            var requests = new List<ModuleRequestV03>
            {
                new ModuleRequestV03 { id = o.Id("svc-avionics"), requestedW = M.RatedW("svc-avionics") },
                new ModuleRequestV03 { id = o.Id("svc-sensors"), requestedW = 300000.0 },
            };
            // With propulsion false only the service modules make requests, so the propulsion
            // channels still exist but request nothing.
            if (propulsion)
            {
                requests.AddRange(Logical.Select(id => new ModuleRequestV03
                {
                    id = o.Id(id),
                    requestedW = M.RatedW(id),
                }));
            }
            // A cooler request is added only for a positive wattage, so the default 0 leaves the
            // cooler out of the tick.
            if (coolerW > 0.0) requests.Add(new ModuleRequestV03 { id = o.Id("h2-cooler"), requestedW = coolerW });
            // The latch is a request on the generator module equal to the first source's
            // maxOutputW; the source tests treat its absence as the generator being off.
            if (latch)
            {
                requests.Add(new ModuleRequestV03
                {
                    id = o.Id("generator"),
                    requestedW = profile.electrical.sources[0].maxOutputW.value,
                });
            }
            return new GovernorTickInputV03
            {
                profile = profile,
                state = M.ProductionState(profile, o),
                requestedMode = "Normal",
                requests = requests.ToArray(),
                environment = M.Environment(),
            };
        }

        /// <summary>
        /// Begins a tick and dispatches one demand per limit, in Limits order; a null demand
        /// requests each limit's full capacityJ. The tick comes back unsettled so callers can read
        /// Limits, Grants and ReservationEvidence before settling.
        /// </summary>
        private static K.PropulsionTickV03 Dispatched(GovernorTickInputV03 input, M.ProductionOptions o,
            TD policy, Func<GovernorPropulsionLimitV03, double> demand = null)
        {
            var tick = K.BeginPropulsionTick(input, Channels(o), policy);
            tick.Dispatch(tick.Limits.Select(l => new EnergyAmountV03
            {
                id = l.moduleId,
                energyJ = demand == null ? l.capacityJ : demand(l),
            }).ToArray());
            return tick;
        }

        /// <summary>
        /// Settles by reporting every grant as fully used, so the settled energy equals exactly
        /// what dispatch granted.
        /// </summary>
        private static GovernorTickResultV03 Settled(K.PropulsionTickV03 tick) =>
            tick.Settle(tick.Grants.Select(g => new EnergyAmountV03 { id = g.moduleId, energyJ = g.grantedJ }).ToArray());

        /// <summary>
        /// Sums reserved mass across all resources of every reservation with this owner; owners are
        /// "module:&lt;id&gt;" or "source:&lt;id&gt;", and an unknown owner gives 0.
        /// </summary>
        private static double Reserved(K.PropulsionTickV03 tick, string owner) =>
            tick.ReservationEvidence.reservations.Where(x => x.ownerId == owner).SelectMany(x => x.resources).Sum(x => x.massKg);

        /// <summary>
        /// Single throws if fuel-main is absent or listed twice, which makes either case fail the
        /// test.
        /// </summary>
        private static double Fuel(GovernorStateV03 s) =>
            s.resourceMassKg.Single(x => x.id == "fuel-main").massKg;

        /// <summary>
        /// Returns null when the module produced no package, so callers use ?. where a module may
        /// get nothing.
        /// </summary>
        private static WorkPackageV03 Package(GovernorTickResultV03 r, string id) =>
            r.packages.FirstOrDefault(x => x.moduleId == id);

        /// <summary>
        /// Energy generated this tick is the change in stored charge plus the electric energy
        /// delivered to packages; for example, charge up by 33333.33 J with load L delivered gives
        /// L + 33333.33.
        /// </summary>
        private static double Generated(GovernorTickInputV03 input, GovernorTickResultV03 r) =>
            r.state.electricalChargeJ - input.state.electricalChargeJ + r.packages.Sum(x => x.electricJ);

        private static ResourceAmountV03 Amount(string id, double kg) =>
            new ResourceAmountV03 { id = id, massKg = kg };

        // ----------------------------------------------------- legacy

        [Test]
        public void LegacyContextNeverUsesProductionBranch()
        {
            // Scarce fuel, a small charge, the latch and a cooler together create conditions in
            // which the production path gives a different result from Step.
            var o = new M.ProductionOptions { FuelKg = 0.01, ChargeJ = 5000.0 };
            var input = Input(o, latch: true, coolerW: 500000.0);
            // JSON snapshot of the input, compared at the end to show that none of the runs
            // mutated it.
            string before = Json(input);
            var step = K.Step(input);
            Assert.That(Json(K.ExecuteWithDiagnostics(input, 30).Result), Is.EqualTo(Json(step)));
            Assert.That(Json(Settled(Dispatched(input, o, TD.Legacy))), Is.EqualTo(Json(step)),
                "typed legacy = public Step");
            // The production result must differ from Step here, so Step cannot be running the
            // production branch.
            Assert.That(Json(Settled(Dispatched(input, o, TD.Production))), Is.Not.EqualTo(Json(step)),
                "production-ветка в public Step недостижима");
            Assert.That(Json(input), Is.EqualTo(before));
        }

        // ----------------------------------------------------- 16. доля

        [Test]
        public void FuelShareIsIdOrderInvariant()
        {
            // Runs the same options twice with the latch set: once with 120 kg of fuel as a
            // reference, then with the scarce amount. For each owner it returns scarce reservation
            // divided by reference reservation; a zero reference gives an infinite or NaN share.
            Dictionary<string, double> Shares(M.ProductionOptions o)
            {
                var full = new M.ProductionOptions { FuelKg = 120.0, Rename = o.Rename, WithCooler = false };
                var shareTick = Dispatched(Input(full, latch: true), full, TD.Production);
                Settled(shareTick);
                var scarce = Dispatched(Input(o, latch: true), o, TD.Production);
                Assert.That(Fuel(Settled(scarce).state), Is.GreaterThanOrEqualTo(0),
                    "без отрицательного запаса");
                // The module owners go through o.Id, but the source owner is the fixed
                // "source:generator-source" even when the generator is renamed.
                var owners = new Dictionary<string, string>
                {
                    ["forward"] = "module:" + o.Id("prop-forward"),
                    ["reverse"] = "module:" + o.Id("prop-reverse"),
                    ["source"] = "source:generator-source",
                };
                Assert.That(owners.Values.Sum(x => Reserved(scarce, x)), Is.LessThanOrEqualTo(o.FuelKg),
                    "резерв не превышает остаток");
                return owners.ToDictionary(x => x.Key, x => Reserved(scarce, x.Value) / Reserved(shareTick, x.Value));
            }

            // With 0.020 kg of fuel the forward share must be below 1, and reverse and the
            // generator source must get the same share within 1e-12.
            var a = Shares(new M.ProductionOptions { FuelKg = 0.020, WithCooler = false });
            Assert.That(a["forward"], Is.LessThan(1.0), "дефицит");
            Assert.That(a["reverse"], Is.EqualTo(a["forward"]).Within(1e-12), "одна доля γ");
            Assert.That(a["source"], Is.EqualTo(a["forward"]).Within(1e-12), "генератор — та же доля");

            // Перестановка внутренних id не меняет долю.
            var permutedOptions = new M.ProductionOptions
            {
                FuelKg = 0.020,
                WithCooler = false,
                Rename = new Dictionary<string, string>
                {
                    ["prop-forward"] = "z-forward", ["prop-reverse"] = "a-reverse", ["generator"] = "m-generator",
                },
            };
            // Renaming ids so that their sort order changes must leave every share unchanged.
            var b = Shares(permutedOptions);
            foreach (var key in a.Keys) Assert.That(b[key], Is.EqualTo(a[key]).Within(1e-12), "перестановка id: " + key);

            // The flow cap is 0.3 kg/s, so one tick may reserve at most 0.3 × (1/30) = 0.01 kg.
            // The sum over the three owners must land in (0.01·(1−1e-12), 0.01], meaning the cap
            // is reached but never exceeded.
            var flow = new M.ProductionOptions { FuelKg = 120.0, MaxFlowKgPerS = 0.3, WithCooler = false };
            var flowTick = Dispatched(Input(flow, latch: true), flow, TD.Production);
            Settled(flowTick);
            Assert.That(new[] { "module:prop-forward", "module:prop-reverse", "source:generator-source" }
                .Sum(x => Reserved(flowTick, x)),
                Is.LessThanOrEqualTo(0.3 * Dt).And.GreaterThan(0.3 * Dt * (1.0 - 1e-12)), "поток ≤ порта");
        }

        // ----------------------------------------------------- 17. охладители

        [Test]
        public void CoolersGetOnlyUnreservedRemainder()
        {
            // The 120 kg run measures each owner's reservation when fuel does not bind; these
            // become the full amounts for the tight run.
            var enough = new M.ProductionOptions { FuelKg = 120.0 };
            var full = Dispatched(Input(enough, latch: true, coolerW: 500000.0), enough, TD.Production);
            Settled(full);
            string[] propIds = { "module:prop-forward", "module:prop-reverse", "source:generator-source" };
            double propFull = propIds.Sum(x => Reserved(full, x));
            double cooler = Reserved(full, "module:h2-cooler");
            Assert.That(cooler, Is.GreaterThan(0));

            // Топлива ровно на группу и четверть охладителя.
            var tight = new M.ProductionOptions { FuelKg = propFull + 0.25 * cooler };
            // The fuel covers the propulsion group exactly plus a quarter of the cooler's full
            // reservation. The group must keep its full amounts and the cooler must get exactly
            // the remaining 0.25 × cooler.
            var tick = Dispatched(Input(tight, latch: true, coolerW: 500000.0), tight, TD.Production);
            var result = Settled(tick);
            foreach (string k in propIds)
            {
                Assert.That(Reserved(tick, k), Is.EqualTo(Reserved(full, k)).Within(1e-15),
                    k + " получает полную долю");
            }
            Assert.That(Reserved(tick, "module:h2-cooler"), Is.EqualTo(0.25 * cooler).Within(1e-12),
                "охладителю — только остаток");
            Assert.That(Fuel(result.state), Is.GreaterThanOrEqualTo(0));
            // Total fuel drawn after settling may not exceed what was reserved, with 1e-12 slack
            // for rounding.
            Assert.That(tight.FuelKg - Fuel(result.state), Is.LessThanOrEqualTo(propFull + 0.25 * cooler + 1e-12));
        }

        // ---------------------------------------------------- 18. ёмкость

        /// <summary>vital получает всё, остальные — одну общую долю.</summary>
        [Test]
        public void VitalFirstThenOneShare()
        {
            // Zero fuel and only 2000 J of charge make electrical energy the scarce resource.
            // Avionics must be fully served, while lateral, yaw and sensors must all get the same
            // fraction between 0 and 1.
            var scarce = new M.ProductionOptions { FuelKg = 0.0, ChargeJ = 2000.0, WithCooler = false };
            var plain = RunVariant(scarce);
            Assert.That(plain.vital, Is.EqualTo(1.0).Within(1e-12), "vital — полностью");
            Assert.That(plain.lateral, Is.LessThan(1.0).And.GreaterThan(0.0));
            Assert.That(plain.yaw, Is.EqualTo(plain.lateral).Within(1e-12), "остальным одна доля");
            Assert.That(plain.sensors, Is.EqualTo(plain.lateral).Within(1e-12));

            // Те же эффективные ёмкости при переименовании: вывод совпадает с точностью до перестановки.
            var renamed = new M.ProductionOptions
            {
                FuelKg = 0.0, ChargeJ = 2000.0, WithCooler = false,
                Rename = new Dictionary<string, string>
                {
                    ["svc-avionics"] = "zz-avionics", ["prop-lateral"] = "aa-lateral", ["svc-sensors"] = "mm-sensors",
                },
            };
            // Renamed ids must give the same fractions, so the split does not depend on id order.
            var permuted = RunVariant(renamed);
            Assert.That(permuted.vital, Is.EqualTo(plain.vital).Within(1e-12));
            Assert.That(permuted.lateral, Is.EqualTo(plain.lateral).Within(1e-12), "перестановка id");
            Assert.That(permuted.sensors, Is.EqualTo(plain.sensors).Within(1e-12));

            // With ample fuel but zero charge, prop-forward must still be granted its full
            // capacity.
            var fuelScarce = new M.ProductionOptions { FuelKg = 120.0, ChargeJ = 0.0, WithCooler = false };
            var fuelTick = Dispatched(Input(fuelScarce), fuelScarce, TD.Production);
            Assert.That(fuelTick.Grants.Single(g => g.moduleId == "prop-forward").grantedJ,
                Is.EqualTo(fuelTick.Limits.Single(l => l.moduleId == "prop-forward").capacityJ));
        }

        /// <summary>
        /// Returns delivered fractions: avionics and sensors as useful output over requested energy
        /// per tick (sensors count 0 when they get no package), lateral and yaw as grant over
        /// capacity.
        /// </summary>
        private static (double vital, double lateral, double yaw, double sensors) RunVariant(M.ProductionOptions o)
        {
            var input = Input(o);
            var tick = Dispatched(input, o, TD.Production);
            var result = Settled(tick);
            return (Package(result, o.Id("svc-avionics")).usefulOutputJ / (M.RatedW("svc-avionics") * Dt),
                Grant(tick, "prop-lateral"), Grant(tick, "prop-yaw"),
                (Package(result, o.Id("svc-sensors"))?.usefulOutputJ ?? 0.0) / (300000.0 * Dt));

            // The local Grant reads the ids through the enclosing options, so it follows any
            // rename.
            double Grant(K.PropulsionTickV03 t, string id) =>
                t.Grants.Single(g => g.moduleId == o.Id(id)).grantedJ / t.Limits.Single(l => l.moduleId == o.Id(id)).capacityJ;
        }

        // --------------------------------------------------- 19 + 22. источник

        /// <summary>Заряд и расход одного источника в пределах порта и ёмкости.</summary>
        [Test]
        public void ExplicitSourceChargesWithinPortAndCapacity()
        {
            // Electric demand per tick from the two service modules; propulsion asks for nothing
            // in this test, so this is the whole load.
            double load = (M.RatedW("svc-avionics") + 300000.0) * Dt;
            const double port = 1e6 * Dt;                             // 33333,33 Дж

            // Runs one tick at the given stored charge with zero propulsion demand, so generation
            // can only cover service load and battery charging. The input is returned through the
            // out parameter for later comparisons.
            GovernorTickResultV03 ChargeState(double charge, bool latch, out GovernorTickInputV03 input)
            {
                var o = new M.ProductionOptions { ChargeJ = charge, WithCooler = false };
                input = Input(o, latch: latch);
                return Settled(Dispatched(input, o, TD.Production, _ => 0.0)); // propulsion запрашивает 0
            }

            // Середина запаса: нагрузка и зарядка в пределах порта.
            var mid = ChargeState(1.0e6, latch: true, out var midInput);
            Assert.That(Generated(midInput, mid), Is.EqualTo(load + port).Within(1e-6),
                "нагрузка + зарядка в пределах maxChargeW");
            Assert.That(mid.state.electricalChargeJ, Is.EqualTo(1.0e6 + port).Within(1e-6));
            // Расход = выработка/(fuelJPerKg·η).
            Assert.That(Fuel(midInput.state) - Fuel(mid.state),
                Is.EqualTo((load + port) / (4.3e7 * 0.4)).Within(1e-12), "топливо = выработка/(fuelJPerKg·η)");
            Assert.That(mid.ledger.energyResidualJ, Is.LessThan(1e-3), "ledger замкнут");

            // Почти полная батарея: зарядка не превышает ёмкости хранилища.
            var top = ChargeState(1.999e6, latch: true, out var topInput);
            Assert.That(top.state.electricalChargeJ, Is.EqualTo(2.0e6), "не выше ёмкости");
            Assert.That(Generated(topInput, top), Is.EqualTo(load + 1000.0).Within(1e-6));

            // Полная батарея: выработка только под нагрузку.
            var full = ChargeState(2.0e6, latch: true, out var fullInput);
            Assert.That(Generated(fullInput, full), Is.EqualTo(load).Within(1e-6),
                "полная батарея: выработка = нагрузка");

            // Без защёлки выработки нет — и расхода нет: хранилище чисто обслуживает нагрузку.
            var off = ChargeState(1.0e6, latch: false, out var offInput);
            Assert.That(off.state.electricalChargeJ, Is.EqualTo(1.0e6 - load).Within(1e-6),
                "без защёлки — legacy: хранилище первым");
            Assert.That(Fuel(off.state), Is.EqualTo(Fuel(offInput.state)), "генератор не работал");
        }

        // ---------------------------------------------------- 20. тепловой пол

        [Test]
        public void HotGeneratorLimitedByAvailablePower()
        {
            // Zero charge and a ship temperature of 690 K put the generator in a derated band, so
            // the sensors depend on its reduced output.
            var o = new M.ProductionOptions
            {
                ChargeJ = 0.0,
                ShipTemperatureK = 690.0,
                WithCooler = false,
            };
            var input = Input(o, latch: true);
            var generator = input.profile.modules.Single(m => m.id == "generator");
            // The thermal factor for the generator at 690 K must lie strictly between 0 and 1;
            // available is 3e6 scaled by that factor and by Dt.
            double thermalFactor = GM.ThermalFactor(input.profile, "Normal", generator, 690.0).factor;
            Assert.That(thermalFactor, Is.GreaterThan(0).And.LessThan(1), "горячая полоса генератора");
            double available = 3e6 * thermalFactor * Dt;
            var tick = Dispatched(input, o, TD.Production, _ => 0.0);
            var result = Settled(tick);

            // The sensors' useful output must equal their request scaled by the same thermal
            // factor.
            Assert.That(Package(result, "svc-sensors").usefulOutputJ,
                Is.EqualTo(300000.0 * thermalFactor * Dt).Within(1e-9), "нагрузка в пределе — полностью");
            // Выработка ограничена доступной мощностью и суммой нагрузки и зарядки.
            double loadJ = result.packages.Sum(x => x.electricJ);
            // With zero propulsion demand, generation must be the smaller of the available energy
            // and load plus one port of charging.
            Assert.That(Generated(input, result),
                Is.EqualTo(Math.Min(available, loadJ + 1e6 * Dt)).Within(1e-6));

            // Полный спрос: выработка не выше доступной мощности.
            var heavy = Settled(Dispatched(input, o, TD.Production, null));
            Assert.That(Generated(input, heavy), Is.LessThanOrEqualTo(available + 1e-6));

            // Legacy Step этот предел не соблюдает.
            var old = K.Step(input); // явный legacy-контекст
            // The legacy Step on the same input must generate more than available, showing that
            // only the production path applies the thermal limit.
            Assert.That(Generated(input, old), Is.GreaterThan(available + 1.0));
        }

        // ------------------------------------ 21. remainder/carry-вычет

        [Test]
        public void LargeTankSmallConsumptionCommits()
        {
            // 24000 kg of fuel with capacity raised to 30000 kg. Over 300 ticks, prop-forward
            // demands k × 0.00073 energy units while all other channels demand 0.
            var o = new M.ProductionOptions { FuelKg = 24000.0, WithCooler = false };
            for (int k = 1; k <= 300; k++)
            {
                var input = Input(o);
                input.profile.resources[0].capacityKg = M.S(30000.0, "kg");
                double demandKg = k * 0.00073;
                var tick = Dispatched(input, o, TD.Production,
                    l => l.moduleId == "prop-forward" ? demandKg : 0.0);
                var result = Settled(tick);
                // Each small draw on the large tank must still lower the stored mass, by more than
                // 0 and by no more than the forward and generator reservations.
                double used = input.state.resourceMassKg.Single().massKg - Fuel(result.state);
                Assert.That(used, Is.GreaterThan(0).And.LessThanOrEqualTo(
                    Reserved(tick, "module:prop-forward") + Reserved(tick, "source:generator-source")),
                    "k=" + k);
            }
        }

        [Test]
        public void MicroConsumptionCarryKeepsPayment()
        {
            // Carries the fuel mass and the carry forward across 600 ticks by hand, feeding each
            // tick's result into the next input. Near 24000 kg, adjacent doubles differ by 2^-38
            // kg (about 3.6e-12), so a smaller debit cannot change the stored mass.
            var o = new M.ProductionOptions { FuelKg = 24000.0, WithCooler = false };
            double fuelKg = 24000.0;
            double carry = 0.0;
            double totalDebit = 0.0;
            double totalConsumed = 0.0;
            int deferredTicks = 0;
            int carryDebitTicks = 0;
            for (int k = 0; k < 600; k++)
            {
                var input = Input(o);
                input.profile.resources[0].capacityKg = M.S(30000.0, "kg");
                input.state.resourceMassKg[0].massKg = fuelKg;
                // Demand cycles through seven values with k % 7, so tick sizes vary within each
                // seven-tick period.
                double demandKg = (1.5e-12 + k % 7 * 1e-13) / 2.5e-07;
                // A carry is passed only when positive; otherwise the tick starts with an empty
                // carry array.
                var carryIn = carry > 0.0
                    ? new[] { new ResourceAmountV03 { id = "fuel-main", massKg = carry } }
                    : Array.Empty<ResourceAmountV03>();
                var tick = K.BeginPropulsionTick(input, Channels(o), TD.Production, carryIn);
                tick.Dispatch(tick.Limits.Select(l => new EnergyAmountV03
                {
                    id = l.moduleId,
                    energyJ = l.moduleId == "prop-forward" ? demandKg : 0.0,
                }).ToArray());
                var result = Settled(tick);
                double consumed = result.packages.Sum(p => p.resourceKg
                    .Where(x => x.id == "fuel-main").Sum(x => x.massKg));
                // Fixture check: each tick must consume some fuel, and only prop-forward may carry
                // fuel mass.
                Assert.That(consumed, Is.GreaterThan(0), "фикстура: работа с расходом, k=" + k);
                Assert.That(result.packages.All(p => p.moduleId == "prop-forward"
                    || p.resourceKg.All(x => x.massKg == 0.0)), Is.True,
                    "фикстура: топливо тратит только forward (генератор не работает)");
                double debit = fuelKg - Fuel(result.state);
                double carryOut = tick.ResourceCarryOut.Where(x => x.id == "fuel-main").Sum(x => x.massKg);
                // Каждый такт ведётся ровно: списанное с перенесённым + новый перенос = рассчитанный расход.
                Assert.That(debit + (carryOut - carry), Is.EqualTo(consumed).Within(1e-24), "k=" + k);
                // The outgoing carry must stay non-negative and below 7.4e-12 kg.
                Assert.That(carryOut, Is.GreaterThanOrEqualTo(0).And.LessThan(7.4e-12), "перенос ограничен шагом представления");
                // A zero debit marks a tick whose consumption was entirely deferred into the
                // carry.
                if (debit == 0.0) deferredTicks++;
                // A debit larger than this tick's consumption means an earlier carry was paid off
                // in this tick.
                if (carry > 0.0 && debit > consumed) carryDebitTicks++; // перенос списан в этот такт
                totalDebit += debit;
                totalConsumed += consumed;
                fuelKg = Fuel(result.state);
                carry = carryOut;
            }
            Assert.That(deferredTicks, Is.GreaterThan(0), "серия воспроизводит непредставимый расход");
            Assert.That(carryDebitTicks, Is.GreaterThan(0), "перенос списывается, когда становится представимым");
            // Over the whole run, everything debited plus the final carry must equal everything
            // consumed, and the fuel drop from 24000 kg must equal the debits.
            Assert.That(totalDebit + carry, Is.EqualTo(totalConsumed).Within(1e-21),
                "сумма списаний + перенос = сумма расхода");
            Assert.That(24000.0 - fuelKg, Is.EqualTo(totalDebit).Within(1e-21));
        }

        // ------------------------------------------------ деградируемый carry-вход

        [Test]
        public void ResourceCapNeverExceedsReservation()
        {
            // Fuel rises from 0.001 × 1.0137 kg at k = 1 to 0.001 × 6.48 kg at k = 400, while
            // prop-forward demands its full capacity and all other channels demand 0.
            int limited = 0;
            for (int k = 1; k <= 400; k++)
            {
                var o = new M.ProductionOptions { FuelKg = 0.001 * (1.0 + k * 0.0137), WithCooler = false };
                var input = Input(o);
                var tick = Dispatched(input, o, TD.Production,
                    l => l.moduleId == "prop-forward" ? l.capacityJ : 0.0);
                var forward = tick.Grants.Single(g => g.moduleId == "prop-forward");
                // Counts ticks where forward got less than it asked; the closing assertion
                // requires all 400 ticks to be limited by the fuel reservation.
                if (forward.grantedJ < forward.requestedJ) limited++;
                GovernorTickResultV03 result = null;
                // Settling the full grant must not be refused, and the fuel charged to forward
                // must stay within its reservation.
                Assert.DoesNotThrow(() => result = Settled(tick), "k=" + k + ": полный grant оплачивается в пределах резерва");
                double used = Package(result, "prop-forward")?.resourceKg.Sum(x => x.massKg) ?? 0.0;
                Assert.That(used, Is.LessThanOrEqualTo(Reserved(tick, "module:prop-forward")), "k=" + k);
            }
            Assert.That(limited, Is.EqualTo(400), "фикстура: каждый такт ограничен резервом топлива");
        }

        [Test]
        public void ResourceCarryInputIsValidated()
        {
            // Each Begin call must be refused by BeginPropulsionTick with a
            // GovernorTickRefusalException.
            var o = new M.ProductionOptions { WithCooler = false };
            void Begin(TD policy, ResourceAmountV03[] carry, string label) =>
                Assert.Throws<GovernorTickRefusalException>(() =>
                    K.BeginPropulsionTick(Input(o), Channels(o), policy, carry), label);

            // Under Legacy any carry is refused, even a small valid one.
            Begin(TD.Legacy, new[] { Amount("fuel-main", 1e-12) }, "legacy без переноса");
            Begin(TD.Production, new[] { Amount("ghost", 1e-12) }, "неизвестный ресурс");
            Begin(TD.Production, new[] { Amount("fuel-main", 1e-12), Amount("fuel-main", 1e-12) }, "повтор");
            // Negative, NaN, infinite and oversized (1e9 kg) carries are each refused under
            // Production.
            foreach (var bad in new[] { -1e-15, double.NaN, double.PositiveInfinity, 1e9 })
                Begin(TD.Production, new[] { Amount("fuel-main", bad) }, "значение " + bad);

            // Корректный перенос принимается.
            Assert.DoesNotThrow(() =>
                K.BeginPropulsionTick(Input(o), Channels(o), TD.Production,
                    new[] { Amount("fuel-main", 1e-12) }));
        }

        // ------------------------------------------------- одноразовые фазы

        [Test]
        public void PhasesAreSingleUseAndOrdered()
        {
            // Default options with the latch set; the reference tick dispatches half of each
            // capacity and gives the grants that the retried dispatch must match.
            var o = new M.ProductionOptions();
            var input = Input(o, latch: true);
            string before = Json(input);
            var reference = Dispatched(input, o, TD.Production, l => l.capacityJ * 0.5);

            var tick = K.BeginPropulsionTick(input, Channels(o), TD.Production);
            // Settle before Dispatch is refused.
            Assert.Throws<GovernorTickRefusalException>(() => tick.Settle(Array.Empty<EnergyAmountV03>()),
                "settle до dispatch");
            // Набор спроса строго по внутренним id limits; ни один отказ не выполняет dispatch.
            void Dispatch(EnergyAmountV03[] demand, string label) =>
                Assert.Throws<GovernorTickRefusalException>(() => tick.Dispatch(demand), label);
            // Each malformed demand set is refused: an unknown id, a repeated id, a missing id, a
            // negative, NaN or infinite value, or a demand above capacity × 1.000001 + 1.
            Dispatch(Demand().Concat(new[] { new EnergyAmountV03 { id = "prop-ghost", energyJ = 0.0 } }).ToArray(),
                "неизвестный id");
            Dispatch(Demand().Concat(new[] { new EnergyAmountV03 { id = "prop-yaw", energyJ = 0.0 } }).ToArray(), "повтор");
            Dispatch(Demand().Where(x => x.id != "prop-lateral").ToArray(), "пропуск");
            foreach (double bad in new[] { -1e-9, double.NaN, double.PositiveInfinity })
                Dispatch(Demand().Select(x => x.id == "prop-forward"
                    ? new EnergyAmountV03 { id = x.id, energyJ = bad } : x).ToArray(), "значение " + bad);
            Dispatch(tick.Limits.Select(l => new EnergyAmountV03 { id = l.moduleId, energyJ = l.capacityJ * 1.000001 + 1.0 }).ToArray(),
                "спрос выше предела");
            // After all the refusals Grants is still empty, so a refused dispatch leaves no
            // partial grants behind.
            Assert.That(tick.Grants, Is.Empty, "отказ не выполнил dispatch");

            // Успешный dispatch даёт тот же grant; повторный — отказ.
            string grants = Json(tick.Dispatch(Demand()));
            Assert.That(grants, Is.EqualTo(Json(reference.Grants)), "после отказов — тот же dispatch");
            Assert.Throws<GovernorTickRefusalException>(() => tick.Dispatch(Demand()), "повторный dispatch");
            var result = Settled(tick);
            // The settled trace must record exactly one electrical dispatch for the tick.
            Assert.That(result.trace.electricalDispatchCount, Is.EqualTo(1), "одна dispatch на такт");

            // Commit: один; повтор и операции после него — отказ.
            Assert.Throws<GovernorTickRefusalException>(() => Settled(tick), "повторный commit");
            Assert.Throws<GovernorTickRefusalException>(() => tick.Dispatch(Demand()), "dispatch после commit");

            Assert.That(Json(input), Is.EqualTo(before), "вход не изменён");

            // Demand rebuilds half-capacity demands from tick.Limits on each call, so every
            // attempt sends a full, correctly ordered set of ids.
            EnergyAmountV03[] Demand() =>
                tick.Limits.Select(l => new EnergyAmountV03 { id = l.moduleId, energyJ = l.capacityJ * 0.5 }).ToArray();
        }
    }
}
