/*
 * Tests for a ship's passive heat contact with the hangar while docked. The ship's temperature
 * relaxes toward 300 K when a hangar interval is settled, and it must match a fine-step reference
 * integration. The tests cover how an interval opens on docking and closes on undocking, and that
 * a settle touches only the ship energy fields. They also check that the store refuses a flight
 * step while an interval is still open. Most cases build state through `At` and `Seeded` from one
 * production profile without a cooler, so every expected temperature follows from the same
 * capacity and conductance.
 */
using System;
using NUnit.Framework;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.PowerThermal;
using ALRALOR.Shared.PowerThermal.Flight;
using ALRALOR.Shared.Tests.ECS;
using ALRALOR.Shared.Tests.PowerThermal.F2Fixture;
using s = ALRALOR.Shared.Tests.PowerThermal.F2Fixture.F2SyntheticFlightProfiles;

namespace ALRALOR.Shared.Tests.PowerThermal
{
    /// <summary>
    /// Each test seeds its own store and state, so no test depends on another's side effects or on
    /// run order.
    /// </summary>
    public class F2ShipLifecycleTests
    {
        /// <summary>
        /// One fixed runtime key for every seeded store; `StoreTransitions` derives a second key
        /// from its session generation.
        /// </summary>
        static readonly F2RuntimeKey Key = new("session-d", "ship-d");
        /// <summary>
        /// The cooler is off so that the only heat path is hangar contact, which keeps `Oracle`'s
        /// single linear equation valid.
        /// </summary>
        static readonly s.ProductionOptions Po = new() { WithCooler = false };

        static F2FlightProfile Profile() => F2SyntheticFlightProfiles.ProductionFlight(Po);
        /// <summary>
        /// Heat capacity in J per K: a temperature is total ship energy divided by this value, e.g.
        /// 500 K is 1e11 J.
        /// </summary>
        static double C => 200e6;
        /// <summary>
        /// Builds a fresh initial governor state at the given ship temperature. It reuses the
        /// profile's fuel and charge so that only temperature and the sub-joule remainder differ
        /// between cases.
        /// </summary>
        static GovernorStateV03 At(double temperatureK, double remainderJ = 0)
        {
            var state = s.InitialState(Profile().Governor, new s.Options { FuelKg = Po.FuelKg, ChargeJ = Po.ChargeJ, ShipTemperatureK = temperatureK });
            state.shipEnergyRemainderJ = remainderJ;
            return state;
        }
        /// <summary>
        /// Temperature counts the pending remainder as well as the stored energy, so a settle that
        /// folds the remainder in does not look like a jump.
        /// </summary>
        static double T(GovernorStateV03 s) => (s.shipEnergyJ + s.shipEnergyRemainderJ) / C;
        /// <summary>
        /// Canonical JSON of the encoded state gives a bit-exact comparison of every field at once.
        /// </summary>
        static string Json(GovernorStateV03 s) => F2ShipCheckpointV1.CanonicalJson(GovernorSchemaV03.Encode(s));

        // a) Пассивный контакт, монотонно к T_h.
        [Test]
        public void ContactPowerAndAnalytic()
        {
            var profile = Profile();
            // Contact power is linear in the gap to 300 K at 10,000 W per K: (500 − 300) × 10,000
            // = 2e6 W, and (400 − 300) × 10,000 = 1e6 W.
            Assert.That(F2ShipLifecycle.ContactPowerW(profile, 500), Is.EqualTo(2e6), "500 K → 2 МВт");
            Assert.That(F2ShipLifecycle.ContactPowerW(profile, 400), Is.EqualTo(1e6), "400 K → 1 МВт");
            Assert.That(F2ShipLifecycle.ContactPowerW(profile, 300), Is.EqualTo(0), "300 K → 0");
            // One start above and one below 300 K; each series of growing intervals is settled
            // from the same start, so the results must approach 300 K without crossing it.
            foreach (double t0 in new[] { 500.0, 100.0 })
            {
                double previous = t0;
                foreach (double t in new[] { 1.0, 10.0, 60.0, 600.0, 3600.0, 86400.0, 864000.0 })
                {
                    double temperature = T(F2ShipLifecycle.Settle(At(t0), profile, t));
                    if (t0 > 300)
                        Assert.That(temperature, Is.LessThanOrEqualTo(previous).And.GreaterThanOrEqualTo(300), "горячий монотонно к T_h, не ниже");
                    else
                        Assert.That(temperature, Is.GreaterThanOrEqualTo(previous).And.LessThanOrEqualTo(300), "холодный монотонно к T_h, не выше");
                    previous = temperature;
                }
            }
            // Ten years is far beyond the 20,000 s time constant (C / 10,000), so energy must land
            // exactly on 300 × C = 6e10 J and not overflow.
            Assert.That(F2ShipLifecycle.Settle(At(500, 0), profile, 86400.0 * 365.25 * 10).shipEnergyJ, Is.EqualTo(C * 300), "10 лет — ровно равновесие, без переполнения");
            Assert.That(T(F2ShipLifecycle.Settle(At(300), profile, 3600)), Is.EqualTo(300), "T₀ = T_h — без изменения");
            (double temperatureK, double contactPowerW) projected = F2ShipLifecycle.Project(At(500), profile, 0, 0);
            Assert.That(projected.temperatureK, Is.EqualTo(500));
            Assert.That(projected.contactPowerW, Is.EqualTo(2e6));
        }

        /// <summary>
        /// Reference solution by classic fourth-order Runge–Kutta on dU/dt = −G(U/C − Th), using
        /// the same constants as the profile.
        /// </summary>
        static double Oracle(double u0, double seconds)
        {
            const double G = 10_000, Th = 300, C = 200e6;
            double F(double x) => -G * (x / C - Th);
            double h = 1e-3, x = u0;
            // The step count is rounded from seconds / h, so 3600 s gives 3,600,000 steps of 1 ms.
            for (long i = (long)System.Math.Round(seconds / h); i > 0; i--)
            {
                double k1 = F(x), k2 = F(x + h / 2 * k1), k3 = F(x + h / 2 * k2), k4 = F(x + h * k3);
                x += h / 6 * (k1 + 2 * k2 + 2 * k3 + k4);
            }
            return x;
        }

        // b) Сверка с оракулом мелкого шага, полугрупповое свойство, интервалы 1 ч и 24 ч.
        [TestCase(3600.0)]
        [TestCase(86400.0)]
        public void OracleAndSemigroup(double seconds)
        {
            var profile = Profile();
            foreach (double t0 in new[] { 500.0, 150.0 })
            {
                var state = At(t0);
                double lazy = F2ShipLifecycle.Settle(state, profile, seconds).shipEnergyJ;
                double reference = Oracle(state.shipEnergyJ, seconds);
                // Relative error against the oracle must stay within 1e-9 for both the cooling and
                // the warming start.
                Assert.That(System.Math.Abs(lazy - reference) / System.Math.Abs(reference), Is.LessThanOrEqualTo(1e-9), $"оракул мелкого шага, T₀ = {t0}");
                var parts = state;
                // The fractions sum to exactly 1 (0.1 + 0.25 + 0.05 + 0.3 + 0.3), so chained
                // settles must agree with one settle of the whole interval to 1e-12.
                foreach (double fraction in new[] { 0.1, 0.25, 0.05, 0.3, 0.3 })
                    parts = F2ShipLifecycle.Settle(parts, profile, seconds * fraction);
                Assert.That(System.Math.Abs(parts.shipEnergyJ - lazy) / lazy, Is.LessThanOrEqualTo(1e-12), "разбиение интервала = один интервал");
            }
        }

        // c) Нулевой интервал и часы назад не меняют остаток.
        [Test]
        public void ZeroAndBackwardClock()
        {
            var profile = Profile();
            var state = At(450, 1.25e-6);
            // The start carries a non-zero remainder, so this shows that a zero interval does not
            // even fold the remainder into energy.
            Assert.That(Json(F2ShipLifecycle.Settle(state, profile, 0)), Is.EqualTo(Json(state)), "Δt = 0 — бит-в-бит, и остаток тоже");
            Assert.That(F2ShipLifecycle.IntervalSeconds(1000, 999), Is.EqualTo(0), "часы назад на 1 мс");
            Assert.That(F2ShipLifecycle.IntervalSeconds(1000, 1000 - 365L * 86400 * 1000), Is.EqualTo(0), "часы назад на год");
            // Interval seconds is (now − anchor) / 1000, clamped at zero when now is earlier:
            // (3500 − 1000) / 1000 = 2.5.
            Assert.That(F2ShipLifecycle.IntervalSeconds(1000, 3500), Is.EqualTo(2.5));
            // Часы пошли назад между входом в док и закрытием: нет ресурса, нет отрицательного времени.
            var store = Seeded(state);
            var before = Json(store.Snapshot(Key));
            store.EnterHangar(Key, 10_000);
            // Settling still reports a closed interval and clears the anchor even though it
            // credits no energy.
            Assert.That(store.SettleHangar(Key, 9_000), Is.True, "интервал закрыт");
            Assert.That(Json(store.Snapshot(Key)), Is.EqualTo(before), "now < anchor — ни ресурса, ни отрицательного времени");
            Assert.That(store.LifecycleState(Key).HangarAnchorUnixMs, Is.Null);
        }

        // d) Узел B и узел C до и после закрытия интервала побитово равны
        [Test]
        public void OnlyShipNodeChanges()
        {
            var profile = Profile();
            // A non-zero remainder and a set latch make sure a settle changes only the two energy
            // fields and not the latch.
            var state = At(480, 3.5);
            state.modeLatches.shipColdProtection = true;
            var next = F2ShipLifecycle.Settle(state, profile, 1800);
            Assert.That(next.shipEnergyJ, Is.Not.EqualTo(state.shipEnergyJ));
            // After a settle the remainder is folded into energy and left at zero.
            Assert.That(next.shipEnergyRemainderJ, Is.EqualTo(0));
            // Банки, вода, заряд, ресурсы, защёлки, модули, такт и RNG не меняются и побитово.
            next.shipEnergyJ = state.shipEnergyJ;
            next.shipEnergyRemainderJ = state.shipEnergyRemainderJ;
            Assert.That(Json(next), Is.EqualTo(Json(state)), "банки, вода, заряд, ресурсы, защёлки, модули, такт и RNG — без изменений");
            // Закрытие интервала не затрагивает ни узел B, ни Durability узла C побитово.
            var hot = Seeded(At(480)); var before = F2ShipCheckpointV1.CanonicalJson(hot.AdapterState(Key).ToTree());
            var durabilityBefore = hot.DurabilityState(Key).Encode();
            // A 30-minute hangar interval from 0 ms to 1,800,000 ms, matching the 1800 s settle
            // above.
            hot.EnterHangar(Key, 0); hot.SettleHangar(Key, 30 * 60 * 1000);
            Assert.That(F2ShipCheckpointV1.CanonicalJson(hot.AdapterState(Key).ToTree()), Is.EqualTo(before), "защёлка B не меняется");
            Assert.That(hot.DurabilityState(Key).Encode(), Is.EqualTo(durabilityBefore), "узел C не меняется");
        }

        // e) Матрица выбора, в том числе повтор в той же миллисекунде.
        [Test]
        public void ReconcileMatrix()
        {
            // The arguments are docking lock, alive and anchor. Open needs lock, alive and no
            // anchor; Settle needs alive, no lock and an anchor; every other combination does
            // nothing.
            Assert.That(F2ShipLifecycle.Decide(true, true, null), Is.EqualTo(F2HangarAction.Open), "замок есть, отметки нет — открыть");
            Assert.That(F2ShipLifecycle.Decide(true, true, 5), Is.EqualTo(F2HangarAction.None), "замок и отметка — ничего");
            Assert.That(F2ShipLifecycle.Decide(false, true, 5), Is.EqualTo(F2HangarAction.Settle), "замка нет, отметка есть — закрыть");
            Assert.That(F2ShipLifecycle.Decide(false, true, null), Is.EqualTo(F2HangarAction.None), "нет ни того, ни другого — ничего");
            Assert.That(F2ShipLifecycle.Decide(true, false, null), Is.EqualTo(F2HangarAction.None), "погибший в доке не открывает");
            Assert.That(F2ShipLifecycle.Decide(false, false, 5), Is.EqualTo(F2HangarAction.None), "погибший не закрывает до живой сущности");
            var store = Seeded(At(450));
            var adapter = F2GameAdapterTests.World(F2GameAdapterTests.Options(store), 1 / 30f);
            var ship = F2GameAdapterTests.Ship(adapter, new(0, 0), 1);
            // Docking alone changes nothing; the interval opens only when `Reconcile` observes the
            // lock.
            ship.AddDockingLock();
            // Отметка берёт часы первого же осмотра; ревизия растёт только на переходе.
            Assert.That(store.Reconcile(Key, ship, 1_000), Is.EqualTo(F2HangarAction.Open));
            var revision = store.StateVersion(Key);
            Assert.That(store.Reconcile(Key, ship, 1_000), Is.EqualTo(F2HangarAction.None), "повтор в том же now — без изменений");
            Assert.That(store.Reconcile(Key, ship, 9_000), Is.EqualTo(F2HangarAction.None), "в доке отметка не сдвигается");
            Assert.That(store.StateVersion(Key), Is.EqualTo(revision));
            Assert.That(store.LifecycleState(Key).HangarAnchorUnixMs, Is.EqualTo(1_000));
            ship.RemoveDockingLock();
            Assert.That(store.Reconcile(Key, ship, 61_000), Is.EqualTo(F2HangarAction.Settle));
            // Undocking at 61,000 ms against the 1,000 ms anchor must credit exactly one 60 s
            // interval.
            Assert.That(T(store.Snapshot(Key)), Is.EqualTo(T(F2ShipLifecycle.Settle(At(450), s.ProductionFlight(Po), 60))), "закрытие — один интервал от отметки");
            Assert.That(store.Reconcile(Key, ship, 61_000), Is.EqualTo(F2HangarAction.None), "повтор закрытия ничего не начисляет");
        }

        // f) Переходы стора, отказ шага при открытом интервале, снятие поколения
        [Test]
        public void StoreTransitions()
        {
            var store = Seeded(At(450));
            var r0 = store.StateVersion(Key);
            // The anchor is set once; a second entry keeps 100 and does not bump the revision.
            Assert.That(store.EnterHangar(Key, 100), Is.True);
            Assert.That(store.EnterHangar(Key, 200), Is.False, "открытый интервал не сдвигается");
            Assert.That(store.StateVersion(Key), Is.EqualTo(r0 + 1), "ревизия растёт на переходе");
            var checkpoint = store.Checkpoint(Key);
            Assert.That(checkpoint.Lifecycle.HangarAnchorUnixMs, Is.EqualTo(100), "checkpoint несёт отметку");
            // Mutating the checkpoint must not reach the store, so a checkpoint is a detached
            // copy.
            checkpoint.Lifecycle.HangarAnchorUnixMs = 1;
            Assert.That(store.LifecycleState(Key).HangarAnchorUnixMs, Is.EqualTo(100), "checkpoint — копия");
            var world = F2GameAdapterTests.World(F2GameAdapterTests.Options(store), 1 / 30f);
            var ship = F2GameAdapterTests.Ship(world, new(0, 0), 1);
            store.Bind(world, ship, Key);
            ship.SetLastPilotInput(1, 0, 0, 0);
            // With the interval still open, the first world step is refused before anything
            // commits: the tick, world clock, current step and transition tick all stay at zero.
            var refusal = Assert.Catch<F2FlightRefusalException>(() => world.Execute());
            Assert.That(refusal!.Code, Is.EqualTo("HANGAR_CONTACT_UNSETTLED"));
            Assert.That(store.Tick(Key), Is.EqualTo(0), "такт не зафиксирован");
            Assert.That(world.Clock.Tick, Is.Zero, "отказ оставляет начальный tick0");
            Assert.That(world.CurrentStep, Is.Null, "первый шаг ещё не исполнен");
            Assert.That(store.TransitionWorldTick, Is.Zero);
            Assert.That(() => store.Remove(Key), Throws.InvalidOperationException, "связанную запись удалить нельзя");
            Assert.That(() => store.RemoveGeneration(Key.SessionGeneration), Throws.InvalidOperationException, "поколение со связанной записью — отказ");
            Assert.That(store.Contains(Key), Is.True, "отказ без удаления");
            // Closing at the same 100 ms as the anchor credits a zero interval but unblocks the
            // step.
            Assert.That(store.SettleHangar(Key, 100), Is.True);
            var r1 = store.StateVersion(Key);
            world.Execute();
            Assert.That(store.Tick(Key), Is.EqualTo(1), "после закрытия интервала такт идёт");
            Assert.That(world.Clock.Tick, Is.EqualTo(1UL));
            Assert.That(world.CurrentStep!.Tick, Is.EqualTo(1UL));
            Assert.That(store.TransitionWorldTick, Is.EqualTo(1UL));
            Assert.That(store.StateVersion(Key), Is.EqualTo(r1 + 1), "ревизия растёт на такте");
            // Вторая запись поколения снимается одним вызовом
            var other = new F2RuntimeKey(Key.SessionGeneration, "ship-e");
            // Seeding a second ship of the same generation from the first ship's checkpoint must
            // reproduce it exactly; a repeat seed for that key throws.
            store.SeedFromCheckpoint(other, s.ProductionFlight(Po), store.Checkpoint(Key));
            Assert.That(() => store.SeedFromCheckpoint(other, s.ProductionFlight(Po), store.Checkpoint(Key)), Throws.InvalidOperationException, "повторный засев");
            Assert.That(F2ShipCheckpointV1.CanonicalJson(store.Checkpoint(other).ToTree()), Is.EqualTo(F2ShipCheckpointV1.CanonicalJson(store.Checkpoint(Key).ToTree())));
            store.Unbind(ship);
            // Once the ship is unbound, one call removes both records of the generation and
            // returns their count.
            Assert.That(store.RemoveGeneration(Key.SessionGeneration), Is.EqualTo(2));
            Assert.That(store.Contains(Key) || store.Contains(other), Is.False);
        }

        /// <summary>
        /// Runs the state through the fixture's durability builder, which may adjust it by ref, and
        /// then seeds the store under `Key` with the production profile.
        /// </summary>
        static F2ShipRuntimeStore Seeded(GovernorStateV03 governor)
        {
            var store = new F2ShipRuntimeStore();
            var state = governor;
            var durability = F2SyntheticFlightProfiles.Durable(Profile(), ref state);
            store.Seed(Key, Profile(), state, null, durability);
            return store;
        }
    }
}
