using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Threading.Tasks;
using Google.Protobuf;
using Microsoft.Extensions.Logging.Abstractions;
using NUnit.Framework;
using ALRALOR.Server;
using ALRALOR.Server.Config;
using ALRALOR.Server.Network;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.ECS.Systems;
using ALRALOR.Shared.Math;
using ALRALOR.Shared.Network;
using ALRALOR.Shared.Personal;
using ALRALOR.Shared.Physics;
using ALRALOR.Shared.PowerThermal.Flight;
using ALRALOR.Shared.Proto;
using ALRALOR.Shared.Ships;
using ALRALOR.Shared.Tests.ECS;
using ALRALOR.Shared.Tests.Helpers;
using ALRALOR.Shared.Tests.PowerThermal.F2Fixture;

namespace ALRALOR.Shared.Tests.Server
{
    // C1 по-настоящему — через реальный маршрут Ворот и реальные потоки их dereplication. Перенос ссылается на
    // живой экземпляр: ровно одна entity runtime у key, store по-прежнему его держит (обе границы истории —
    // принадлежность и physical-mismatch — остаются изолированными), сброса нет, eligibility не вычисляется
    // транзитом на чужом супертике, а возврат после аварии заново берёт Flight Safety и записывает исход.
    [TestFixture]
    [Category("Integration")]
    public sealed class F2GateContinuityTests
    {
        private const double NowMs = 1000d;

        // Выход на Ворота idle-судна (−50 м к новому сектору), как в ConnectionLifecycleGalaxyTests.
        private static readonly Vector2 GatePos = WorldContentTestData.LoadPerekrestok().Sector.JumpPoints[0]
            .Position;

        private static readonly float GateRotDeg = WorldContentTestData.LoadPerekrestok().Sector.JumpPoints[0]
            .Rotation_deg;

        private UdpServer _udp;
        private ConnectionManager _cm;
        private GameWorldManager _manager;
        private MessageProcessor _processor;
        private F2ShipRuntimeStore _store;

        private void CreateStack(bool withF2)
        {
            ShipCatalogLoader.LoadDirectory(WorldContentTestSetup.DiscoveryRoot);
            FixedShipPresetLoader.LoadFromFile(Path.Combine(AppContext.BaseDirectory, "configs", "ship-presets",
                "f1.json"));
            _store = new F2ShipRuntimeStore();
            _udp = new UdpServer(0, NullLogger<UdpServer>.Instance, IPAddress.Loopback);
            _cm = new ConnectionManager(NullLogger<ConnectionManager>.Instance);
            _manager = new GameWorldManager(GalaxyTestFixtures.TwinManifest(1),
                GalaxyTestFixtures.TwinSectorConfigs(), 1f / 30f,
                f2Adapter: withF2 ? F2GameAdapterTests.Options(_store) : null);
            _processor = new MessageProcessor(
                NullLogger<MessageProcessor>.Instance, _cm, _manager.StartWorld, _udp, false, 4096, _manager, false,
                false, null, null, null, null, null, null, true, null, null, null, null, true, null, null);
        }

        [TearDown]
        public void TearDown()
        {
            _udp.Dispose();
            _manager.TearDown();
            ShipCatalog.Reset();
            FixedShipPresets.Reset();
        }

        private async Task<ClientConnection> AcceptAsync(int port)
        {
            var endpoint = new IPEndPoint(IPAddress.Loopback, port);
            var request = new ClientMessageProto
            {
                ConnectionRequest = new ConnectionRequestProto
                {
                    PlayerName = "TestPilot", Version = "0.20.0", ProtocolVersion = 31, TransportType = "websocket"
                }
            };
            await _processor.ProcessMessage(request.ToByteArray(), endpoint);
            await _processor.UpdateAsync();
            return _cm.GetClient(endpoint);
        }

        /// <summary>
        /// Client entity ids are one-based in the connection, while the world lookup here takes the
        /// id minus one; for example, EntityId 1 reads world entity 0.
        /// </summary>
        private GameEntity EntityIn(int sector, ClientConnection c) =>
            _manager.GetWorld(sector).GetEntityById((int)c.EntityId.Value - 1);

        // Через фактический контракт: к себе по входной нормали gate-и встречная поверхность превращается в
        // движение через gate — окружность candidate, потом сегмент, как в lifecycle-тестах. Повторные passive
        // по inside-состоянию не считаются прибытием (конфигурация политики такса).
        private void FlyThroughGate(GameEntity entity, float omega = 0f)
        {
            entity.ReplaceTransform2D(AtGateDepth(50f), entity.transform2D.Rotation);
            // The readiness tick is run twice, first at NowMs minus the warmup duration and then
            // at NowMs, so the whole warmup window has elapsed before the ship approaches the
            // gate.
            _processor.TickGateReadiness(NowMs - _processor.GateReadinessForTest.WarmupDurationMsForTest);
            _processor.TickGateReadiness(NowMs);
            // The velocity points against the gate front normal at 300 units per second, so the
            // ship moves from the 50 m approach depth towards and through the gate plane.
            entity.ReplaceVelocity(GateGeometry.FrontNormal(GateRotDeg) * -300f, omega);
            if (omega != 0f)
            {
                // Angular momentum is set to omega times the current inertia so that momentum and
                // velocity agree before the migration; otherwise the transfer would carry a
                // mismatched L.
                entity.ReplaceMomentum(entity.momentum.Linear, omega * entity.mass.Inertia_kgm2);
            }

            // The first migration tick records the ship at the approach position as a candidate,
            // and the second, after the move to depth −25, sees the crossing; a single tick at
            // either position would not count as an arrival.
            _processor.TickSectorMigration(NowMs);
            entity.ReplaceTransform2D(AtGateDepth(-25f), entity.transform2D.Rotation);
            _processor.TickSectorMigration(NowMs);
        }

        /// <summary>
        /// Depth is measured along the front normal from the gate position: positive values lie on
        /// the approach side, negative values beyond it.
        /// </summary>
        private static Vector2 AtGateDepth(float depth) =>
            GatePos + GateGeometry.FrontNormal(GateRotDeg) * depth;

        private static string Json(object value) => JsonSerializer.Serialize(value);

        [Test]
        public async Task SameInstanceAcrossNewEntity()
        {
            CreateStack(true);
            ClientConnection connection = await AcceptAsync(53101);
            GameEntity ship = EntityIn(1, connection);
            var key = new F2RuntimeKey(connection.SessionGeneration, ship.ownedFleet.State.ActiveShipInstanceId);
            // Превращение в генераторном режиме, модуль сломан, принято намерение — накопленное состояние
            // должно пережить степень и применить намерение уже в мире назначения.
            F2GameAdapterTests.Seed(
                _store, key, new F2SyntheticFlightProfiles.Options { FuelKg = 80.0, RngSeed = 5 },
                generatorLatched: true);
            _store.Bind(_manager.GetWorld(1), ship, key);
            _store.QueueDamage(key, "prop-reverse", 1.5);
            ship.SetLastPilotInput(1f, 0f, 0f, 0.2f);
            for (var step = 0; step < 12; step++)
            {
                _manager.GetWorld(1).Execute();
            }

            // Twelve executions of world 1 produce exactly twelve store ticks, one per world step;
            // the count after the gate is checked against this baseline.
            Assert.That(_store.Tick(key), Is.EqualTo(12));
            Assert.That(_store.SubmitRestart(new F2ModuleRestartIntent
                {
                    SessionGeneration = key.SessionGeneration, ShipInstanceId = key.ShipInstanceId,
                    ControlVersion = 1, ModuleId = "prop-reverse", Sequence = 1
                }, key, 1, out _),
                Is.EqualTo(F2RestartIntentResult.Queued), "намерение принято до Ворот");

            // The durability state and the snapshot are captured after the intent is queued, so
            // the post-gate comparison proves the transfer itself neither ticked nor reset
            // anything.
            string durabilityBefore = _store.DurabilityState(key).Encode();
            string before = Json(_store.Snapshot(key));
            float mass = ship.mass.Mass_kg;
            ControlContextProto contextBefore = connection.ControlContext.Clone();

            FlyThroughGate(ship);

            Assert.That(connection.SectorId, Is.EqualTo(2), "существующий маршрут Ворот сработал");
            GameEntity migrated = EntityIn(2, connection);
            Assert.Multiple(() =>
            {
                // Старая entity отключена, новая несёт тот же key: ровно одна runtime у key.
                Assert.That(ship.isEnabled, Is.False);
                // After migration the key is the same, so the store instance follows the ship
                // rather than being recreated for the new entity.
                Assert.That(migrated.powerThermalRuntime.Key, Is.EqualTo(key), "тот же экземпляр на новой entity");
                Assert.That(_store.IsBound(key), Is.True);
                Assert.That(Json(_store.Snapshot(key)), Is.EqualTo(before),
                    "без такта governor и без сброса ресурса");
                Assert.That(_store.DurabilityState(key).Encode(), Is.EqualTo(durabilityBefore),
                    "узел износа переехал без изменений");
                // Топливо — в массе доменом, а не фиксированным феном; восстановление стоит после него.
                Assert.That(migrated.mass.Mass_kg, Is.EqualTo(mass), "масса с запасами переехала");
                // Новый control-context: команды, направленные старой entity, не найдут цели.
                Assert.That(connection.ControlContext.Version, Is.EqualTo(contextBefore.Version + 1),
                    "новый control context");
            });

            // Дальше мир назначения продолжает тот же runtime: следующий тик, следующий сбор снимка тем же
            // путём, applied-сигнал в ledger, никакого второго набора профилей.
            _manager.GetWorld(2).Execute();
            // One execute in the destination world advances the tick from 12 to 13, which shows
            // the gate neither skipped a step nor ticked twice.
            Assert.That(_store.Tick(key), Is.EqualTo(13), "мир назначения продолжает тот же tick");
            Assert.That(_store.Snapshot(key).rng.seed, Is.EqualTo(5));
            // Защёлку генератора снимает только убывший запас, не Ворота.
            Assert.That(_store.AdapterState(key).GeneratorLatched, Is.True,
                "защёлка генератора пережила Ворота");
            // Авария пережила перенос; интент применён, не забыт.
            F2ModuleWearStateV1 reverse = _store.DurabilityState(key).Module("prop-reverse");
            Assert.That(reverse.Durability, Is.EqualTo(F2DurabilityStatus.EmergencyStopped),
                "авария пережила Ворота");
            // RestartArmed becomes true only when the destination world applies the intent queued
            // in sector 1, so the intent survived the gate rather than being dropped.
            Assert.That(reverse.RestartArmed, Is.True, "намерение применено в мире назначения");
        }

        [Test]
        public async Task RotatingFuelledShipKeepsOmegaAcrossGate()
        {
            // I1-регрессия: масса с запасами — шасси + груз + топливо одним доменным методом, поэтому вращающийся
            // зачехлённый корабль с топливом переносит ω и L через восстановление из полного inertia(state).
            CreateStack(true);
            ClientConnection connection = await AcceptAsync(53103);
            GameEntity ship = EntityIn(1, connection);
            var key = new F2RuntimeKey(connection.SessionGeneration, ship.ownedFleet.State.ActiveShipInstanceId);
            F2GameAdapterTests.Seed(
                _store, key, new F2SyntheticFlightProfiles.Options { FuelKg = 80.0 },
                generatorLatched: false);
            _store.Bind(_manager.GetWorld(1), ship, key);
            // Mass here is dry plus cargo plus the seeded 80 kg of fuel; the same figure has to
            // come back after migration, or the rebuilt inertia will differ.
            Assert.That(ship.mass.Mass_kg, Is.EqualTo(CargoMassSystem.DryPlusCargoKg(ship) + 80f),
                "топливо в массе");
            float inertia = ship.mass.Inertia_kgm2;

            FlyThroughGate(ship, omega: 0.2f);

            Assert.That(connection.SectorId, Is.EqualTo(2));
            GameEntity migrated = EntityIn(2, connection);
            Assert.Multiple(() =>
            {
                Assert.That(migrated.mass.Inertia_kgm2, Is.EqualTo(inertia), "инерция с запасами");
                Assert.That(migrated.velocity.Angular, Is.EqualTo(0.2f));
                Assert.That(migrated.momentum.Angular, Is.EqualTo(0.2f * inertia),
                    "L = ω·I после восстановления массы");
                Assert.That(migrated.momentum.Angular / migrated.mass.Inertia_kgm2, Is.EqualTo(0.2f).Within(1e-7f));
            });
        }

        private async Task RequestSwitch(ClientConnection connection, uint requestId, string instanceId,
            double nowMs)
        {
            var request = new ClientMessageProto
            {
                ControlContext = connection.ControlContext.Clone(),
                FleetSwitch = new FleetSwitchRequestProto
                {
                    RequestId = requestId, ShipInstanceId = instanceId
                }
            };
            await _processor.ProcessMessage(request.ToByteArray(), connection.Endpoint);
            await _processor.UpdateAsync();
            // Fleet switches are only applied when this tick runs; processing the message alone
            // queues the request without switching ships.
            _processor.TickFleetSwitches(nowMs);
        }

        // Судно 2 — бессистемное снаряжённое шасси дальше по флоту: FleetSwitchFlow требует снаряжение,
        // когда кандидат не idle, и снимает его уже после атомарного переключения.
        private (F2RuntimeKey keyA, F2RuntimeKey keyB, string idA, string idB) PrepareSecondShip(
            ClientConnection connection, GameEntity ship)
        {
            var data = ship.ownedFleet.State;
            string idA = data.ActiveShipInstanceId;
            string idB = data.Ships[1].ShipInstanceId;
            // The second ship is given a pose away from the active one, so it counts as a separate
            // candidate for the switch.
            data.Ships[1].Pose = new PersonalShipPose(1, 3000f, -2000f, 0f, 0f, 0f, 0f, false, 0);
            return (new F2RuntimeKey(connection.SessionGeneration, idA),
                new F2RuntimeKey(connection.SessionGeneration, idB), idA, idB);
        }

        [Test]
        public async Task FleetSwitchNetworkRouteCarriesBindingAToBToA()
        {
            CreateStack(true);
            ClientConnection connection = await AcceptAsync(53104);
            GameEntity ship = EntityIn(1, connection);
            (F2RuntimeKey keyA, F2RuntimeKey keyB, string idA, string idB) = PrepareSecondShip(connection, ship);
            F2GameAdapterTests.Seed(_store, keyA, new F2SyntheticFlightProfiles.Options { RngSeed = 31 },
                generatorLatched: false);
            F2GameAdapterTests.Seed(_store, keyB,
                new F2SyntheticFlightProfiles.Options { FuelKg = 40.0, RngSeed = 32 }, generatorLatched: false);
            _store.Bind(_manager.GetWorld(1), ship, keyA);
            ship.SetLastPilotInput(1f, 0f, 0f, 0.2f);
            for (var step = 0; step < 5; step++)
            {
                _manager.GetWorld(1).Execute();
            }

            // A's snapshot is frozen before the switch, so any tick or heat read on the inactive
            // ship while B is active would show up as a difference.
            string frozenA = Json(_store.Snapshot(keyA));

            // A → B сетевым маршрутом контрактов.
            await RequestSwitch(connection, 1, idB, 2000);
            Assert.That(connection.LastFleetResult!.Success, Is.True, connection.LastFleetResult!.Reason);
            // After the switch the connection's entity id points at B's new entity in the same
            // sector 1.
            GameEntity shipB = EntityIn(1, connection);
            Assert.Multiple(() =>
            {
                Assert.That(ship.isEnabled, Is.False);
                Assert.That(shipB.powerThermalRuntime.Key, Is.EqualTo(keyB), "binding перенесён на цель");
                Assert.That(_store.IsBound(keyA), Is.False);
            });

            // B тикает на свои такты, неактивный A не трогается ни шагом мира, ни чтением нагрева.
            for (var step = 0; step < 3; step++)
            {
                _manager.GetWorld(1).Execute();
            }

            // B starts from its own seeded tick of zero, so three world steps give exactly 3; A's
            // ticks are not shared with B.
            Assert.That(_store.Tick(keyB), Is.EqualTo(3));
            Assert.That(Json(_store.Snapshot(keyA)), Is.EqualTo(frozenA), "неактивный A не тикает");

            // B → A обратно: дом сконструирован заново по инварианту store и несёт свою историю.
            await RequestSwitch(connection, 2, idA, 3000);
            Assert.That(connection.LastFleetResult!.Success, Is.True, connection.LastFleetResult!.Reason);
            Assert.That(EntityIn(1, connection).powerThermalRuntime.Key, Is.EqualTo(keyA),
                "возврат восстанавливает binding A");
            _manager.GetWorld(1).Execute();
            // A resumes at its own count: 5 ticks before the switch plus this one step gives 6,
            // while B stays at 3.
            Assert.That(_store.Tick(keyA), Is.EqualTo(6), "A продолжает свой tick");
            Assert.That(_store.Tick(keyB), Is.EqualTo(3));
        }

        [Test]
        public async Task FleetSwitchWithoutPreparedTargetStateIsRefused()
        {
            // Активный образец — снаряжённое шасси; кандидат A2 (idle, курсор 1) стоимостей не имеет: для субров
            // он заведомо не снаряжение, для центра затребовал бы F1 — скрипт отказывает раньше переключения.
            CreateStack(true);
            ClientConnection connection = await AcceptAsync(53105);
            GameEntity ship = EntityIn(1, connection);
            (F2RuntimeKey keyA, F2RuntimeKey keyB, _, string idB) = PrepareSecondShip(connection, ship);
            // Only A is seeded, so B has no prepared state in the store and the switch must be
            // refused before anything is moved.
            F2GameAdapterTests.Seed(_store, keyA, null, generatorLatched: false);
            _store.Bind(_manager.GetWorld(1), ship, keyA);

            await RequestSwitch(connection, 1, idB, 2000);

            Assert.Multiple(() =>
            {
                Assert.That(connection.LastFleetResult!.Success, Is.False);
                Assert.That(connection.LastFleetResult!.Reason, Is.EqualTo("ship_unavailable"));
                Assert.That(ship.isEnabled, Is.True);
                Assert.That(ship.powerThermalRuntime.Key, Is.EqualTo(keyA));
                Assert.That(_store.IsBound(keyA), Is.True);
                // A refused switch must not create state for the target on demand; B stays absent
                // from the store.
                Assert.That(_store.Contains(keyB), Is.False, "ленивого refill нет");
                Assert.That(EntityIn(1, connection), Is.SameAs(ship));
            });
        }

        [Test]
        public async Task DestinationWithoutSameStoreKeepsShipAndBinding()
        {
            // Режим тестового сервера без «Степи»: мира назначения нет. Корабль с binding на свой же store —
            // путь значения выигрывает корректному пути внутри store (reconcile не выполняется), но перевести
            // в новый мир нельзя: корабль остаётся здесь, binding не снят молча.
            CreateStack(false);
            ClientConnection connection = await AcceptAsync(53102);
            GameEntity ship = EntityIn(1, connection);
            var storeOther = new F2ShipRuntimeStore();
            var key = new F2RuntimeKey(connection.SessionGeneration, ship.ownedFleet.State.ActiveShipInstanceId);
            F2GameAdapterTests.Seed(storeOther, key, null, generatorLatched: false);
            // The binding points at storeOther, which neither world knows, so the transfer has no
            // matching store at the destination.
            ship.AddPowerThermalRuntime(storeOther, key);

            FlyThroughGate(ship);

            // The refused transfer leaves the connection in sector 1 with the same entity enabled,
            // so the ship and its binding stay together.
            Assert.That(connection.SectorId, Is.EqualTo(1), "переход не выполнен");
            Assert.That(ship.isEnabled, Is.True);
            Assert.That(ship.powerThermalRuntime.Key, Is.EqualTo(key), "binding не снят молча");
            // No entity in world 2 may carry a power-thermal runtime, which shows that no partial
            // copy was created at the destination.
            Assert.That(_manager.GetWorld(2).Context.GetEntities().Any(e => e.hasPowerThermalRuntime), Is.False);
        }
    }
}
