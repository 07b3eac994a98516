/*
 * Drives a real server stack (UDP server, connection manager, world manager, message processor and
 * game loop) against an in-memory Personal document, and checks how each owned ship's runtime
 * state in F2ShipRuntimeStore is seeded at admission, settled across hangar contact intervals,
 * left unchanged while inactive in flight, and captured back on disconnect. Each test calls
 * CreateStack, usually writes a saved fleet with SaveFleet, connects through a real connection
 * request, then advances time with Tick, which runs the processor hooks in a fixed order around
 * GameWorldManager.Execute. Times are passed explicitly as Unix milliseconds, so every
 * dock-to-exit interval is known exactly. AssertSettledOnce compares a state with a single Settle
 * call over that interval and with a closed-form cooling curve. MemoryPersonal counts commits and
 * captures and can be made to fail commits, which exercises the rollback paths.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Entitas;
using Google.Protobuf;
using Microsoft.Extensions.Logging.Abstractions;
using NUnit.Framework;
using ALRALOR.Server;
using ALRALOR.Server.Config;
using ALRALOR.Server.Network;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.Math;
using ALRALOR.Shared.Network;
using ALRALOR.Shared.PowerThermal;
using ALRALOR.Shared.PowerThermal.Flight;
using ALRALOR.Shared.Personal;
using ALRALOR.Shared.Physics;
using ALRALOR.Shared.Ships;
using ALRALOR.Shared.Proto;
using ALRALOR.Shared.Tests.Helpers;
using ALRALOR.Shared.Tests.PowerThermal;

namespace ALRALOR.Shared.Tests.Server
{
    using F2Fixture = ALRALOR.Shared.Tests.PowerThermal.F2Fixture;
    // ADR-0041: жизненный цикл экземпляра корабля на игровом
    // сервере — засев поколения при входе, маршруты переноса, переключение,
    // отключение, повторный вход. Подключение настоящее (протокол
    // CONNECTION_REQUEST), захват — настоящий захват Personal, адаптер работает
    // на синтетическом профиле через засев F2FleetShipSource.
    // Тактовый путь: GameWorldManager.Execute (ECS) → TickGateReadiness →
    // TickSectorMigration → TickDocking → TickFleetSwitches → TickF2Lifecycle.
    [TestFixture, Category("Integration")]
    public sealed class F2PersonalLifecycleIntegrationTests
    {
        /// <summary>
        /// Rebuilt by CreateStack in every test; nullable because TearDown runs even when a test
        /// fails before the stack exists, and it disposes only what was created.
        /// </summary>
        private UdpServer? _udp;
        private ConnectionManager? _cm;
        private GameWorldManager? _manager;
        private MessageProcessor? _processor;
        private NetworkGameLoop? _loop;
        private F2ShipRuntimeStore? _store;
        private MemoryPersonal? _personal;
        // Отметки, ушедшие в документ при сохранении, по экземплярам.
        private readonly Dictionary<string, F2ShipCheckpointV1> _saved = new Dictionary<string, F2ShipCheckpointV1>();

        /// <summary>
        /// Instance ids of the starter fleet: Primary is the active ship and the other two are the
        /// ids SaveFleet treats as always docked and always flying; later code calls fleet.Ship
        /// with them, so OwnedFleetData.Starter(Primary) must produce them.
        /// </summary>
        private const string Primary = "pilot:primary";
        private const string DockedMir = "pilot:primary:18";
        private const string FlyingPony = "pilot:primary:19";
        /// <summary>
        /// Incremented on every Connect, so each connection arrives from a loopback endpoint no
        /// earlier connection used, and a reconnect is seen as a new client with a new session
        /// generation.
        /// </summary>
        private int _port = 55100;

        // Горячий корпус: 500 K, в ангаре он остывает.
        private static readonly F2Fixture.F2SyntheticFlightProfiles.Options Hot =
            new() { ShipTemperatureK = 500.0, FuelKg = 80.0 };

        /// <summary>
        /// One profile shared by the server-side Source and by every Settle, Create and Project
        /// call in the assertions, so expected values are computed with the same parameters the
        /// server uses.
        /// </summary>
        private static readonly F2FlightProfile Flight = F2Fixture.F2SyntheticFlightProfiles.Flight(Hot);

        /// <summary>
        /// Default ship source for the adapter: each seed yields an initial governor state with the
        /// same 500 K hull and 80 kg fuel as Hot, differing only in RngSeed.
        /// </summary>
        private static readonly F2FleetShipSource Source = new(
            Flight,
            seed => F2Fixture.F2SyntheticFlightProfiles.InitialState(Flight.Governor,
                new F2Fixture.F2SyntheticFlightProfiles.Options
                {
                    ShipTemperatureK = 500.0, FuelKg = 80.0, RngSeed = seed,
                }));

        /// <summary>
        /// Position and rotation of the sector's first jump point; FlyThroughGate places the ship
        /// relative to these.
        /// </summary>
        private static readonly Vector2 GatePos =
            WorldContentTestData.LoadPerekrestok().Sector.JumpPoints[0].Position;
        private static readonly float GateRotDeg =
            WorldContentTestData.LoadPerekrestok().Sector.JumpPoints[0].Rotation_deg;

        // Документ Personal в памяти.
        private sealed class MemoryPersonal : IContractProgressStore, IPersonalShipPoseStore, IPersonalFleetCaptureStore
        {
            /// <summary>
            /// The saved fleet document: SaveFleet writes it, a successful commit replaces it with
            /// a clone, and CaptureShip overwrites one ship entry in place.
            /// </summary>
            public OwnedFleetData? Fleet;
            public bool FtueCompleted = true;
            /// <summary>
            /// Number of upcoming commits that throw; each failing call decrements it before
            /// throwing, so a value of 1 fails exactly the next commit and lets the one after it
            /// succeed.
            /// </summary>
            public int FailCommits;
            public int Commits;
            public int Captures;
            public ContractSessionData? Session;
            /// <summary>
            /// Seed handed to the server at admission; it passes clones of Session and Fleet rather
            /// than the stored objects, and carries FtueCompleted.
            /// </summary>
            public PlayerSessionSeed Seed() => new(0, 0, 0, FtueCompleted, Session?.Clone(), Fleet?.Clone());

            public void CommitContractProgress(ContractProgressSnapshot snapshot)
            {
                // The throw happens before Fleet, Session or Commits are touched, so a failed
                // commit leaves the document and the counter as they were;
                // FailedAdmissionLeavesNoGeneration relies on Commits staying zero.
                if (FailCommits > 0)
                {
                    FailCommits--;
                    throw new System.IO.IOException("запись Personal отказала (тест)");
                }
                Fleet = snapshot.Fleet?.Clone();
                Session = snapshot.Session?.Clone();
                Commits++;
            }

            /// <summary>
            /// Restore pose is the pose stored on the active ship's fleet entry, or null when no
            /// fleet was saved.
            /// </summary>
            public PersonalShipPose? GetRestorePose() => Fleet?.Ship(Fleet.ActiveShipInstanceId).Pose;

            /// <summary>
            /// Pose capture does nothing here; poses reach the document only through fleet commits
            /// and CaptureShip.
            /// </summary>
            public void CapturePose(PersonalShipPose pose) { }
            public void PersistPose() { }

            /// <summary>
            /// Background ship capture: replaces the fleet entry with the same instance id by a
            /// clone and counts the call; controlVersion is not used. Tests read the document after
            /// ticks to see what these captures carried.
            /// </summary>
            public void CaptureShip(OwnedShipData ship, ulong controlVersion)
            {
                if (Fleet is null) return;
                int i = Fleet.Ships.FindIndex(s => s.ShipInstanceId == ship.ShipInstanceId);
                Fleet.Ships[i] = ship.Clone();
                Captures++;
            }
        }

        [TearDown]
        public void TearDown()
        {
            // Static ship catalog and preset registries are reset because CreateStack loads them
            // into shared state that would otherwise carry into the next test.
            _udp?.Dispose();
            _manager?.TearDown();
            ShipCatalog.Reset();
            FixedShipPresets.Reset();
        }

        /// <summary>
        /// Builds the whole stack; the profiles selector picks a ship source per owned ship and
        /// defaults to Source for every ship. With personal false no MemoryPersonal exists, so the
        /// processor gets no seed factory and null stores, which is the public-session case.
        /// </summary>
        private void CreateStack(bool personal,
            Func<OwnedShipData, F2FleetShipSource>? profiles = null)
        {
            ShipCatalogLoader.LoadDirectory(WorldContentTestSetup.DiscoveryRoot);
            FixedShipPresetLoader.LoadFromFile(
                System.IO.Path.Combine(AppContext.BaseDirectory, "configs", "ship-presets", "f1.json"));
            _store = new F2ShipRuntimeStore();
            var adapter = new F2GameAdapterOptions(_store, F2Fixture.F2SyntheticFlightProfiles.Environment(),
                "Normal",
                profiles ?? (_ => Source));
            // Port 0 on loopback lets the socket take any free port; clients are simulated through
            // ProcessMessage, not real sockets.
            _udp = new UdpServer(0, NullLogger<UdpServer>.Instance, IPAddress.Loopback);
            _cm = new ConnectionManager(NullLogger<ConnectionManager>.Instance);
            // Two-sector galaxy stepping at 1/30 s; the gate test moves the client from sector 1
            // to sector 2.
            _manager = new GameWorldManager(GalaxyTestFixtures.TwinManifest(),
                GalaxyTestFixtures.TwinSectorConfigs(), deltaTime: 1f / 30f,
                f2Adapter: adapter);
            _personal = personal ? new MemoryPersonal() : null;
            // _personal fills several store slots and the seed factory only when personal is true;
            // with personal false every one of those arguments is null.
            _processor = new MessageProcessor(NullLogger<MessageProcessor>.Instance, _cm,
                _manager.StartWorld, _udp, false, 4096,
                _manager, false,
                personal, null, null,
                _personal is null ? null : () => _personal.Seed(),
                null, null, _personal, false, null, null, null,
                _personal, true, null, null);
            // Only HandleClientDisconnect is used on the loop; ticks are driven manually through
            // Tick instead of its own timing.
            _loop = new NetworkGameLoop(NullLogger<NetworkGameLoop>.Instance, _manager.StartWorld,
                _udp, _cm, _processor, sendRate: 30f, physicsRate: 30f, manager: _manager);
        }

        /// <summary>
        /// The sector 1 station flagged SuppressWelcomeDuringFtue; First throws if the sector has
        /// none, so every docking and pose here depends on that station existing.
        /// </summary>
        private StationConfigData Aurora => _manager!.GetWorld(1).LocationConfig.Sector.Stations
            .First(s => s.SuppressWelcomeDuringFtue);
        private static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        // Документ: флот и по экземпляру отметка. Стоят в доке все, кроме Пони и
        // (при activeDocked == false) активного борта.
        private void SaveFleet(long anchorMs, bool activeDocked = true)
        {
            // Builds the document from the starter fleet; each ship gets a pose and a freshly
            // created checkpoint anchored at anchorMs.
            var fleet = OwnedFleetData.Starter(Primary);
            StationConfigData aurora = Aurora;
            foreach (OwnedShipData owned in fleet.Ships)
            {
                // FlyingPony is always in flight; Primary is in flight only when activeDocked is
                // false; DockedMir is always docked.
                bool activeInFlight = owned.ShipInstanceId == FlyingPony
                    || (!activeDocked && owned.ShipInstanceId == Primary);
                // In-flight pose sits at an offset of (+3000, −2000) from the station with Docked
                // false and station 0; docked pose is at the station with its id.
                owned.Pose = activeInFlight
                    ? new PersonalShipPose(1, aurora.Position.X + 3000f, aurora.Position.Y - 2000f, 0f, 0f, 0f, 0f, false, 0)
                    : new PersonalShipPose(1, aurora.Position.X, aurora.Position.Y,
                        0f, 0f, 0f, 0f, true, aurora.Id);
                // Only Primary, and only when docked, gets a checkpoint created as docked;
                // DockedMir's checkpoint is created undocked although its pose is docked, which is
                // why the switch test sees DockedMir's anchor set only at the switch time.
                var ownerDocked = owned.ShipInstanceId == Primary && activeDocked;
                F2ShipCheckpointV1 checkpoint = F2ShipCheckpointInitializer.Create(
                    Flight, Source.InitialState, owned.ShipInstanceId, ownerDocked, anchorMs);
                // Keeps the checkpoint object so tests can compare stored nodes and governor
                // states with what was saved.
                _saved[owned.ShipInstanceId] = checkpoint;
                owned.F2 = F2ShipCheckpointData.From(checkpoint);
            }
            // Списанных бортов нет.
            fleet.RetiredShips = new List<RetiredShipData>();
            _personal!.Fleet = fleet;
        }

        private async Task<(ClientConnection? c, GameEntity? ship)> Connect()
        {
            var endpoint = new IPEndPoint(IPAddress.Loopback, _port++);
            // Sends a serialized connection request exactly as a client would; UpdateAsync then
            // processes the queued work, during which admission seeds the generation or rejects
            // the client.
            await _processor!.ProcessMessage(new ClientMessageProto
            {
                ConnectionRequest = new ConnectionRequestProto
                {
                    PlayerName = "Pilot",
                    Version = "0.28.0",
                    ProtocolVersion = 31,
                    TransportType = "websocket",
                },
            }.ToByteArray(), endpoint);
            await _processor.UpdateAsync();
            // Null when admission was rejected; the failure tests assert on this.
            ClientConnection? c = _cm!.GetClient(endpoint);
            return (c, c is null ? null : Entity(c));
        }

        /// <summary>
        /// EntityId is one more than the id GetEntityById takes, hence the subtraction; the world
        /// is looked up by the client's current sector, so this follows sector migration and ship
        /// switches.
        /// </summary>
        private GameEntity? Entity(ClientConnection c) =>
            _manager!.GetWorld(c.SectorId).GetEntityById((int)c.EntityId!.Value - 1);

        /// <summary>
        /// Runtime entries are keyed by session generation plus instance id, so a key built from an
        /// old connection does not reach entries seeded for a new one.
        /// </summary>
        private static F2RuntimeKey Key(ClientConnection c, string id) => new(c.SessionGeneration, id);

        // Один серверный такт.
        private void Tick(long now)
        {
            // Fixed hook order around the ECS step: contracts, world execute, gate readiness,
            // migration, docking, fleet switches, then the per-ship lifecycle.
            // UndockAndSwitchSameTick relies on lock release and a queued switch happening within
            // one call.
            _processor!.TickContractLifecycle(now);
            _manager!.Execute();
            _processor.TickGateReadiness(now);
            _processor.TickSectorMigration(now);
            _processor.TickDocking(now);
            _processor.TickFleetSwitches(now);
            _processor.TickF2Lifecycle(now);
        }

        // Стыковка: первый такт ставит замок, через 3 с корабль стоит в доке.
        private long Dock(ClientConnection c, GameEntity ship, long now)
        {
            // Queues a dock request at Aurora; the first tick only sets the docking lock, and the
            // tick 3000 ms later finds the ship docked. The returned time is the tick where the
            // lock appeared, which DockContactUndock shows is the hangar anchor.
            _processor!.SystemsForSector(c.SectorId).Docking.EnqueueDockRequest(c.ClientId, ship, Aurora.Id);
            Tick(now);
            Assert.That(ship.hasDockingLock, Is.True, "стыковка началась");
            Tick(now + 3000);
            Assert.That(ship.locationContext.State, Is.EqualTo(LocationState.Docked));
            return now;
        }

        // Отстыковка: после такта корабль в состоянии Undocking.
        private void BeginUndock(ClientConnection c, GameEntity ship, long now)
        {
            // One tick moves the ship to Undocking; callers tick again 3000 ms later, e.g.
            // BeginUndock at open + 60000 and exit at open + 63000, when the lock is released.
            _processor!.SystemsForSector(c.SectorId).Docking.EnqueueUndockRequest(c.ClientId, ship);
            Tick(now);
            Assert.That(ship.locationContext.State, Is.EqualTo(LocationState.Undocking));
        }

        private async Task RequestSwitch(ClientConnection c, uint requestId, string instanceId)
        {
            // The request carries a copy of the client's current control context with the request
            // id and target instance; processing only queues it, and the switch is applied by the
            // next TickFleetSwitches, either directly or inside Tick.
            var message = new ClientMessageProto
            {
                ControlContext = c.ControlContext!.Clone(),
                FleetSwitch = new FleetSwitchRequestProto
                {
                    RequestId = requestId,
                    ShipInstanceId = instanceId,
                },
            };
            await _processor!.ProcessMessage(message.ToByteArray(), c.Endpoint);
            await _processor.UpdateAsync();
        }

        /// <summary>
        /// Total hull energy: whole joules plus the separate remainder, so comparisons see the full
        /// value even when part of it sits in the remainder.
        /// </summary>
        private static double U(GovernorStateV03 s) => s.shipEnergyJ + s.shipEnergyRemainderJ;

        /// <summary>
        /// Closed-form cooling toward a 300 K hangar with conductance 10000: U(t) = C·300 + (U0 −
        /// C·300)·exp(−10000·t / C). At t = 0 it returns u0; as t grows it approaches C·300, a hull
        /// at 300 K.
        /// </summary>
        private static double Analytic(double u0, double dtS)
        {
            double cap = F2Fixture.F2SyntheticFlightProfiles
                .Governor(Hot).ship.heatCapacityJPerK.value;
            const double envK = 300.0, g = 10000.0;
            return cap * envK + (u0 - cap * envK) * System.Math.Exp(-g * dtS / cap);
        }

        /// <summary>
        /// Requires the state after to equal one Settle of before over dtMs exactly, with the
        /// remainder cleared, within 1e-9 relative of the analytic curve and below the starting
        /// energy. Settling the same span twice or in pieces would generally not reproduce the
        /// single-call value bit for bit. dtMs is converted to seconds, e.g. 123000 ms becomes 123
        /// s.
        /// </summary>
        private static void AssertSettledOnce(GovernorStateV03 before, GovernorStateV03 after,
            long dtMs, string because)
        {
            GovernorStateV03 expected = F2ShipLifecycle.Settle(before, Flight, dtMs / 1000.0);
            Assert.That(after.shipEnergyJ, Is.EqualTo(expected.shipEnergyJ),
                because + ": один интервал, бит-в-бит");
            Assert.That(after.shipEnergyRemainderJ, Is.EqualTo(0),
                because + ": остаток закрыт");
            Assert.That(after.shipEnergyJ, Is.EqualTo(Analytic(U(before), dtMs / 1000.0)).Within(1e-9 * after.shipEnergyJ),
                because + ": аналитика");
            Assert.That(U(after), Is.LessThan(U(before)), because + ": горячий корпус остыл");
        }

        // Каноническая форма узла по ключу.
        private string Node(F2RuntimeKey key) =>
            F2ShipCheckpointData.From(_store!.Checkpoint(key)).CanonicalJson();

        // -----------------------------------------------------------------
        // Вход и отключение.
        // -----------------------------------------------------------------

        // Вход после сохранения в доке: интервал закрывается при входе, до первого
        // такта полёта; корабль появляется в полёте у станции.
        [Test]
        public async Task AdmissionAfterDockedSaveSettlesBeforeFirstStep()
        {
            CreateStack(personal: true);
            // The saved docked state is anchored one hour before admission, so admission must
            // settle about 3,600,000 ms of hangar contact.
            long anchor = Now() - 3600_000;
            SaveFleet(anchor, activeDocked: true);
            // before and after bracket the admission; the server reads its own clock inside that
            // window, so the exact settle time is found afterwards.
            long before = Now();
            (ClientConnection? c, GameEntity? ship) = await Connect();
            long after = Now();
            Assert.That(c, Is.Not.Null, "вход принят");
            F2RuntimeKey key = Key(c!, Primary);
            Assert.Multiple(() =>
            {
                // Spawn rule: the ship was saved docked but appears in flight near the station
                // without a docking lock.
                Assert.That(ship!.hasDockingLock, Is.False,
                    "правило появления: в полёте у станции");
                Assert.That(ship.locationContext.State, Is.EqualTo(LocationState.InFlight));
                Assert.That(_store!.IsBound(key), Is.True);
                // Binding closed the interval: the anchor is cleared and no flight tick has run
                // yet.
                Assert.That(_store.LifecycleState(key).HangarAnchorUnixMs, Is.Null,
                    "интервал закрыт при Bind");
                Assert.That(_store.Tick(key), Is.EqualTo(0), "до первого такта полёта");
            });
            GovernorStateV03 settled = _store.Snapshot(key);
            // Момент входа ищется перебором всех миллисекунд в границах [before, after].
            long[] matches = Enumerable.Range(0, (int)(after - before) + 1)
                .Select(i => before + i)
                .Where(m => F2ShipLifecycle.Settle(_saved[Primary].Governor,
                    Flight, (m - anchor) / 1000.0).shipEnergyJ == settled.shipEnergyJ)
                .ToArray();
            Assert.That(matches, Is.Not.Empty, "T = аналитика от отметки до now входа");
            // matches[0] − anchor is the settled span, roughly 3,600,000 ms, checked as a single
            // interval.
            AssertSettledOnce(_saved[Primary].Governor, settled, matches[0] - anchor,
                "вход после выхода в доке");
            // Неактивные не тронуты: узел — байты документа до входа.
            Assert.That(Node(Key(c!, DockedMir)),
                Is.EqualTo(F2ShipCheckpointData.From(_saved[DockedMir]).CanonicalJson()));
            Assert.That(Node(Key(c!, FlyingPony)),
                Is.EqualTo(F2ShipCheckpointData.From(_saved[FlyingPony]).CanonicalJson()));
            // The commit made during admission already wrote the closed anchor into the document.
            Assert.That(_personal!.Fleet!.Ship(Primary).F2!.CanonicalJson(), Is.EqualTo(Node(key)),
                "начальная запись входа несёт закрытую отметку");
            // The first flight tick would fail if hangar contact were still unsettled; it succeeds
            // and advances the tick to 1.
            Assert.DoesNotThrow(() => Tick(after + 100), "первый такт полёта без HANGAR_CONTACT_UNSETTLED");
            Assert.That(_store.Tick(key), Is.EqualTo(1));
            // Отключение снимает поколение и захватывает узел.
            string atExit = Node(key);
            // Disconnect removes every entry of the generation and captures the node into the
            // document.
            _loop!.HandleClientDisconnect(c!.Endpoint);
            Assert.That(_store.Keys(c.SessionGeneration), Is.Empty,
                "отключение сняло поколение");
            Assert.That(_personal.Fleet!.Ship(Primary).F2!.CanonicalJson(), Is.EqualTo(atExit),
                "захват при отключении несёт узел");
            // Повторный вход: тот же документ, второго начисления нет.
            (ClientConnection? again, GameEntity? _) = await Connect();
            Assert.That(Node(Key(again!, Primary)), Is.EqualTo(atExit),
                "повторный вход: узел без изменений, второго начисления нет");
        }

        // Долгая стоянка в доке с вводом пилота: меняется только энергия корпуса
        // (пассивный обмен с ангаром).
        [Test]
        public async Task DockIsPassiveHeatExchangeOnly()
        {
            CreateStack(personal: true);
            // Anchor one second before admission keeps the admission settlement tiny; the interval
            // under test opens at the later dock.
            SaveFleet(Now() - 1000, activeDocked: true);
            (ClientConnection? c, GameEntity? ship) = await Connect();
            F2RuntimeKey key = Key(c!, Primary);
            // Ticks start one second after the current time so they come after the admission that
            // just happened.
            long spawn = Now() + 1000;
            Tick(spawn);
            long open = Dock(c!, ship!, spawn + 100);
            GovernorStateV03 atOpen = _store!.Snapshot(key);
            // Durability and adapter state are serialized at dock time for byte comparison after
            // an hour docked.
            string wearAtOpen = _store.DurabilityState(key).Encode();
            string adapterAtOpen = System.Text.Json.JsonSerializer.Serialize(_store.AdapterState(key));
            // Full pilot input is held while docked to show input does not drive the ship's state
            // in the hangar.
            ship!.SetLastPilotInput(1.0f, 1.0f, 0f, 1.0f); // пилот управляет, корабль стоит
            // 90 ticks 40 s apart, the last at open + 3,563,100 ms, all before the undock request
            // at open + 3,600,000 ms.
            for (int i = 0; i < 90; i++) Tick(open + 3100 + i * 40000);
            ship.SetLastPilotInput(0f, 0f, 0f, 0f);
            BeginUndock(c!, ship, open + 3600_000);
            long exit = open + 3603_000;
            Tick(exit);
            Assert.That(ship.hasDockingLock, Is.False);
            GovernorStateV03 after = _store.Snapshot(key);
            Assert.That(U(after), Is.LessThan(U(atOpen)), "контакт ангара остудил корпус");
            // Copy of the final state with hull energy set back to the dock-time values, so the
            // serialized comparison covers every other field.
            GovernorStateV03 withoutHull = _store.Snapshot(key);
            withoutHull.shipEnergyJ = atOpen.shipEnergyJ;
            withoutHull.shipEnergyRemainderJ = atOpen.shipEnergyRemainderJ;
            Assert.Multiple(() =>
            {
                Assert.That(after.electricalChargeJ, Is.EqualTo(atOpen.electricalChargeJ),
                    "заряд не тратится");
                Assert.That(System.Text.Json.JsonSerializer.Serialize(after.resourceMassKg),
                    Is.EqualTo(System.Text.Json.JsonSerializer.Serialize(atOpen.resourceMassKg)),
                    "топливо не тратится");
                // Docked ticks do not advance the flight tick index.
                Assert.That(after.tickIndex, Is.EqualTo(atOpen.tickIndex), "в доке такта нет");
                Assert.That(System.Text.Json.JsonSerializer.Serialize(withoutHull),
                    Is.EqualTo(System.Text.Json.JsonSerializer.Serialize(atOpen)),
                    "кроме энергии корпуса не изменилось ничего: банки, вода, ресурсы, RNG, защёлки");
                Assert.That(_store.DurabilityState(key).Encode(), Is.EqualTo(wearAtOpen),
                    "ни износа, ни бросков RNG модулей");
                Assert.That(System.Text.Json.JsonSerializer.Serialize(_store.AdapterState(key)),
                    Is.EqualTo(adapterAtOpen), "защёлка B не меняется");
                // The clock policy recorded for the instance is compared verbatim.
                Assert.That(_store.LifecycleState(key).ClockPolicyVersion,
                    Is.EqualTo("f2-clock/contact-only/1"));
            });
        }

        // Интервал открывается со стыковкой, закрывается в такте снятия замка,
        // контакт начисляется один раз.
        [Test]
        public async Task DockContactUndock()
        {
            CreateStack(personal: true);
            SaveFleet(Now() - 1000, activeDocked: true);
            (ClientConnection? c, GameEntity? ship) = await Connect();
            F2RuntimeKey key = Key(c!, Primary);
            long spawn = Now() + 1000;
            Tick(spawn);
            long open = Dock(c!, ship!, spawn + 100);
            // Anchor equals the tick where the lock appeared, not the tick 3 s later when the ship
            // reached Docked.
            Assert.That(_store!.LifecycleState(key).HangarAnchorUnixMs, Is.EqualTo(open),
                "интервал открыт в тике появления замка");
            GovernorStateV03 atOpen = _store.Snapshot(key);
            // 30 ticks 33 ms apart while docked; neither tick index nor hull energy changes
            // because contact is settled only on exit.
            for (int i = 0; i < 30; i++) Tick(open + 3100 + i * 33);
            Assert.That(_store.Tick(key), Is.EqualTo(atOpen.tickIndex),
                "в доке такта полёта нет");
            Assert.That(U(_store.Snapshot(key)), Is.EqualTo(U(atOpen)),
                "контакт ленивый: до вылета не начисляется");
            (double temperatureK, double power) = F2ShipLifecycle.Project(_store.Snapshot(key), Flight,
                open, open + 60_000);
            Assert.That(power, Is.EqualTo(10000.0 *
                    (temperatureK - 300.0)).Within(1e-6), "показ P = G·(T − T_h) без мутации");
            Assert.That(_store.LifecycleState(key).HangarAnchorUnixMs, Is.EqualTo(open),
                "показ интервал не закрывает");
            // During Undocking the lock still holds, so the anchor stays open.
            BeginUndock(c!, ship!, open + 120_000);
            Assert.That(_store.LifecycleState(key).HangarAnchorUnixMs, Is.EqualTo(open),
                "в отстыковке замок держит интервал");
            // Lock is released at exit, so the settled span is 123,000 ms, one Settle of 123 s.
            long exit = open + 123_000;
            Tick(exit);
            Assert.That(ship!.hasDockingLock, Is.False);
            Assert.That(_store.LifecycleState(key).HangarAnchorUnixMs, Is.Null,
                "интервал закрыт в тике снятия замка");
            AssertSettledOnce(atOpen, _store.Snapshot(key), exit - open, "стыковка → вылет");
            Assert.DoesNotThrow(() => Tick(exit + 33));
            // The following tick is the first flight tick after exit, raising the index by one.
            Assert.That(_store.Tick(key), Is.EqualTo(atOpen.tickIndex + 1),
                "первый такт полёта после вылета");
        }

        // -----------------------------------------------------------------
        // Переключение из дока и из полёта.
        // -----------------------------------------------------------------

        // Переключение в доке; при отказе записи остаётся исходный борт и контекст.
        [TestCase(false)]
        [TestCase(true)]
        public async Task SwitchFromDockAndFlight(bool writeFails)
        {
            CreateStack(personal: true);
            SaveFleet(Now() - 1000, activeDocked: true);
            (ClientConnection? c, GameEntity? ship) = await Connect();
            F2RuntimeKey source = Key(c!, Primary);
            F2RuntimeKey target = Key(c!, DockedMir);
            F2RuntimeKey flyer = Key(c!, FlyingPony);
            long t0 = Now() + 1000;
            Tick(t0);
            long open = Dock(c!, ship!, t0 + 100);
            // Target node, state version and control context are recorded before the switch so the
            // failing case can show nothing changed.
            string targetBefore = Node(target);
            long targetVersion = _store!.StateVersion(target);
            ControlContextProto context = c!.ControlContext!.Clone();
            // Makes the switch's commit the one that throws.
            if (writeFails) _personal!.FailCommits = 1;
            long at = open + 10000;

            await RequestSwitch(c!, 1, DockedMir);
            // Only the switch hook runs, at dock time plus 10 s, so the result reflects the switch
            // alone.
            _processor!.TickFleetSwitches(at);

            if (writeFails)
            {
                Assert.Multiple(() =>
                {
                    // On a failed commit the client stays on the source entity, bound and still
                    // accruing dock contact; the target stays unbound with node and version
                    // unchanged, and the context version is kept.
                    Assert.That(c!.LastFleetResult!.Success, Is.False);
                    Assert.That(c.LastFleetResult.Reason, Is.EqualTo("save_failed"));
                    Assert.That(ReferenceEquals(Entity(c), ship), Is.True, "источник активен");
                    Assert.That(_store.IsBound(source), Is.True, "источник связан");
                    Assert.That(_store.LifecycleState(source).HangarAnchorUnixMs, Is.EqualTo(open),
                        "контакт источника в доке продолжается");
                    Assert.That(_store.IsBound(target), Is.False, "цель не связана");
                    Assert.That(Node(target), Is.EqualTo(targetBefore),
                        "запись цели без сверки до commit — не тронута");
                    Assert.That(_store.StateVersion(target), Is.EqualTo(targetVersion));
                    Assert.That(c.ControlContext!.Version, Is.EqualTo(context.Version));
                });
                return;
            }

            // After a successful switch the client's entity is the newly materialized target.
            GameEntity? target2 = Entity(c!);
            Assert.Multiple(() =>
            {
                Assert.That(c!.LastFleetResult!.Success, Is.True);
                Assert.That(target2!.hasDockingLock, Is.True,
                    "цель материализована в доке");
                Assert.That(_store.IsBound(target), Is.True);
                // The target was saved without an anchor, so reconciliation after the commit opens
                // one at the switch time.
                Assert.That(_store.LifecycleState(target).HangarAnchorUnixMs, Is.EqualTo(at),
                    "цель без отметки получила её сверкой после commit");
                Assert.That(_store.IsBound(source), Is.False);
                // The now inactive source keeps its dock anchor: contact continues for docked
                // ships that are not active.
                Assert.That(_store.LifecycleState(source).HangarAnchorUnixMs, Is.EqualTo(open),
                    "источник в доке: контакт идёт и у неактивного");
            });
            // The next tick's background capture writes the target's anchor into the document.
            Tick(at + 33);
            Assert.That(_personal!.Fleet!.Ship(DockedMir).F2!.Read(Flight).Lifecycle.HangarAnchorUnixMs,
                Is.EqualTo(at), "отметку цели фоновый захват довёл до документа");
            // Вылет на цели, затем пересадка на Пони в полёте.
            BeginUndock(c!, target2!, at + 60000);
            Tick(at + 63000);
            Assert.That(_store.LifecycleState(target).HangarAnchorUnixMs, Is.Null);
            await RequestSwitch(c!, 2, FlyingPony);
            Tick(at + 63033);
            Assert.That(c!.LastFleetResult!.Success, Is.True);
            // Snapshot of the target once it is inactive in flight; 10 ticks flying the other ship
            // must leave it byte-identical.
            string frozen = Node(target);
            Entity(c!)!.SetLastPilotInput(1.0f, 0f, 0f, 0.2f);
            for (int i = 1; i <= 10; i++) Tick(at + 63033 + i * 33);
            Assert.That(_store.Tick(flyer), Is.GreaterThan(0), "Пони летает");
            Assert.That(Node(target), Is.EqualTo(frozen),
                "источник в полёте заморожен: ни такта, ни контакта");
        }

        // Вылет и пересадка в одном такте; A→B→A учитывает контакт ровно один раз.
        [Test]
        public async Task UndockAndSwitchSameTick()
        {
            CreateStack(personal: true);
            SaveFleet(Now() - 1000, activeDocked: true);
            (ClientConnection? c, GameEntity? ship) = await Connect();
            F2RuntimeKey source = Key(c!, Primary);
            F2RuntimeKey flyer = Key(c!, FlyingPony);
            long t0 = Now() + 1000;
            Tick(t0);
            long open = Dock(c!, ship!, t0 + 100);
            GovernorStateV03 atOpen = _store!.Snapshot(source);
            BeginUndock(c!, ship!, open + 60000);
            long exit = open + 63000;

            // The switch is queued before the exit tick, so lock release and the switch are
            // applied in the same Tick call.
            await RequestSwitch(c!, 1, FlyingPony);
            Tick(exit);

            Assert.That(c!.LastFleetResult!.Success, Is.True);
            Assert.That(_store.IsBound(source), Is.False);
            Assert.That(_store.LifecycleState(source).HangarAnchorUnixMs, Is.Null,
                "у A нет отметки");
            // The source settles exactly once over 63,000 ms even though it becomes inactive in
            // that tick.
            AssertSettledOnce(atOpen, _store.Snapshot(source), exit - open,
                "вылет и пересадка в одном тике");

            string closed = Node(source);
            Entity(c!)!.SetLastPilotInput(1.0f, 0f, 0f, 0.2f);
            // 20 ticks on the other ship, which had no flight ticks before, so its count is
            // exactly 20.
            for (int i = 1; i <= 20; i++) Tick(exit + i * 33);
            Assert.That(_store.Tick(flyer), Is.EqualTo(20), "N тактов на Пони");
            await RequestSwitch(c!, 2, Primary);
            // 693 ms is 21 × 33, just past the last flight tick, plus 60 s; the source's node must
            // not change over that inactive flight time.
            Tick(exit + 693 + 60000);
            Assert.That(c!.LastFleetResult!.Success, Is.True);
            Assert.That(Node(source), Is.EqualTo(closed),
                "T A равна значению после закрытия: без времени неактивного полёта");
        }

        // Отказ записи при пересадке в такте вылета: закрытый интервал не
        // откатывается, повтор пересадки не начисляет контакт заново.
        [Test]
        public async Task UndockSwitchWriteFailureRetry()
        {
            CreateStack(personal: true);
            SaveFleet(Now() - 1000, activeDocked: true);
            (ClientConnection? c, GameEntity? ship) = await Connect();
            F2RuntimeKey source = Key(c!, Primary);
            F2RuntimeKey flyer = Key(c!, FlyingPony);
            long t0 = Now() + 1000;
            Tick(t0);
            long open = Dock(c!, ship!, t0 + 100);
            GovernorStateV03 atOpen = _store!.Snapshot(source);
            BeginUndock(c!, ship!, open + 60000);
            long exit = open + 63000;
            // Context and state version are recorded so the failure can be checked against them.
            ControlContextProto context = c!.ControlContext!.Clone();
            long version = _store.StateVersion(source);
            _personal!.FailCommits = 1;

            await RequestSwitch(c!, 1, FlyingPony);
            // In the exit tick the source interval closes first, then the switch commit fails.
            Tick(exit);

            Assert.Multiple(() =>
            {
                Assert.That(c!.LastFleetResult!.Success, Is.False);
                Assert.That(c.LastFleetResult.Reason, Is.EqualTo("save_failed"));
                Assert.That(ReferenceEquals(Entity(c), ship!), Is.True, "источник активен");
                Assert.That(_store.IsBound(source), Is.True, "источник связан");
                // Closing the interval is not rolled back by the failed commit, and the state
                // version has moved past the recorded one.
                Assert.That(_store.LifecycleState(source).HangarAnchorUnixMs, Is.Null,
                    "отметка закрыта и не откатывается");
                Assert.That(_store.StateVersion(source), Is.GreaterThan(version),
                    "версия записи выросла");
                Assert.That(_store.IsBound(flyer), Is.False, "цель не связана");
                // Only one player-owned entity remains in sector 1 after the failed switch.
                Assert.That(_manager!.GetWorld(1).Context
                    .GetEntities(GameMatcher.PlayerOwned).Length, Is.EqualTo(1),
                    "сущность цели уничтожена");
                Assert.That(ship!.ownedFleet.State.ActiveShipInstanceId, Is.EqualTo(Primary));
                Assert.That(c.ControlContext!.Version, Is.EqualTo(context.Version));
                Assert.That(c.ControlContext.ShipInstanceId, Is.EqualTo(Primary));
            });
            AssertSettledOnce(atOpen, _store.Snapshot(source), exit - open, "закрытие до candidate");
            // The next tick advances the source's flight tick by exactly one without the unsettled
            // contact error.
            double tickAfterError = _store.Tick(source);
            Assert.DoesNotThrow(() => Tick(exit + 33), "следующий такт без HANGAR_CONTACT_UNSETTLED");
            Assert.That(_store.Tick(source), Is.EqualTo(tickAfterError + 1));
            // Фоновый захват после отказа документа несёт закрытую отметку.
            Tick(exit + 66);
            Assert.That(_personal.Fleet!.Ship(Primary).F2!.Read(Flight).Lifecycle.HangarAnchorUnixMs,
                Is.Null, "фоновый захват несёт закрытую отметку");

            string beforeRetry = Node(source);
            // The retry calls only the switch hook; reconciling the source again leaves its node
            // unchanged.
            await RequestSwitch(c!, 2, FlyingPony);
            _processor!.TickFleetSwitches(exit + 99);
            Assert.That(c!.LastFleetResult!.Success, Is.True, "повтор пересадки успешен");
            Assert.That(Node(source), Is.EqualTo(beforeRetry),
                "сверка источника при повторе — без изменений");
            // Switching back completes A→B→A with the node still equal to the one after the single
            // settlement.
            await RequestSwitch(c!, 3, Primary);
            _processor.TickFleetSwitches(exit + 132);
            Assert.That(c!.LastFleetResult!.Success, Is.True);
            Assert.That(Node(source), Is.EqualTo(beforeRetry),
                "A→B→A: контакт учтён ровно один раз");
        }

        // -----------------------------------------------------------------
        // Штатный маршрут Ворот и повторный вход.
        // -----------------------------------------------------------------

        // Пролёт через первые Ворота Перекрёстка.
        private void FlyThroughGate(GameEntity entity, long now)
        {
            // Front normal of the gate; the ship starts 50 units in front of it.
            Vector2 front = GateGeometry.FrontNormal(GateRotDeg);
            entity.ReplaceTransform2D(GatePos + front * 50f, entity.transform2D.Rotation);
            // A readiness tick one warm-up duration earlier, then one at now, so the gate's
            // warm-up has elapsed by now.
            _processor!.TickGateReadiness(now - _processor.GateReadinessForTest.WarmupDurationMsForTest);
            _processor.TickGateReadiness(now);                          // готовность Ворот
            // Velocity of 300 along the negative normal points the ship at the gate before the
            // first migration check.
            entity.ReplaceVelocity(front * -300f, angular: 0f);     // движение к Воротам
            _processor.TickSectorMigration(now);
            // Moves the ship 25 units past the gate plane; the second migration tick moves it into
            // the target sector.
            entity.ReplaceTransform2D(GatePos + front * -25f, entity.transform2D.Rotation);
            _processor.TickSectorMigration(now);                        // перенос в сектор цели
        }

        [Test]
        public async Task GateAndReconnect()
        {
            CreateStack(personal: true);
            // Primary is saved in flight, so the test flies without docking and no hangar interval
            // is involved.
            SaveFleet(Now() - 1000, activeDocked: false);
            (ClientConnection? c, GameEntity? ship) = await Connect();
            F2RuntimeKey key = Key(c!, Primary);
            long t0 = Now() + 1000;
            ship!.SetLastPilotInput(1.0f, 0f, 0f, 0.2f);
            // Five flight ticks with throttle input bring the tick count to 5.
            for (int i = 0; i < 5; i++) Tick(t0 + i * 33);
            ship.SetLastPilotInput(0f, 0f, 0f, 0f);
            string before = Node(key);

            // The gate crossing happens 60 s later, yet the node must not change: no tick and no
            // contact across the transfer.
            FlyThroughGate(ship, t0 + 60000);
            Assert.That(c!.SectorId, Is.EqualTo(2), "штатный маршрут Ворот сработал");
            Assert.That(Node(key), Is.EqualTo(before), "Ворота: ни такта, ни контакта");
            Tick(t0 + 60100);
            // One tick in the destination world continues the same counter, from 5 to 6.
            Assert.That(_store!.Tick(key), Is.EqualTo(6), "мир назначения продолжает тот же такт");
            string atExit = Node(key);

            // Отключение: поколение старого соединения снято.
            _loop!.HandleClientDisconnect(c!.Endpoint);
            Assert.That(_store.Keys(c.SessionGeneration), Is.Empty);

            // Повторный вход: три записи в целевом мире, тот же узел.
            (ClientConnection? again, GameEntity? ship2) = await Connect();
            Assert.That(again!.SectorId, Is.EqualTo(2), "вход в сектор выхода");
            Assert.That(_store.Keys(again.SessionGeneration).Count, Is.EqualTo(3),
                "засев один раз на борт");
            Assert.That(Node(Key(again, Primary)), Is.EqualTo(atExit), "тот же узел");

            // Повторный засев того же поколения отвергается и живое поколение не трогает.
            string live = Node(Key(again, Primary));
            // Admitting the live generation a second time throws InvalidOperationException and
            // must leave its entries, binding, runtime component and node intact.
            Assert.Throws<InvalidOperationException>(() =>
                F2FleetAdmission.Admit(_manager!.GetWorld(2), ship2!, ship2!.ownedFleet.State,
                    again.SessionGeneration, saved: true,
                    nowUnixMs: Now()),
                "повторный засев поколения запрещён");
            Assert.Multiple(() =>
            {
                Assert.That(_store.Keys(again.SessionGeneration).Count, Is.EqualTo(3),
                    "отказ повторного засева не трогает живое поколение");
                Assert.That(_store.IsBound(Key(again, Primary)), Is.True, "binding живого борта цел");
                Assert.That(ship2!.hasPowerThermalRuntime, Is.True);
                Assert.That(Node(Key(again, Primary)), Is.EqualTo(live));
            });
        }

        // Без сохранения: парк засеивается свежим состоянием.
        [Test]
        public async Task PublicSessionIsFresh()
        {
            // No Personal document, so admission seeds the whole fleet from the default source.
            CreateStack(personal: false);
            (ClientConnection? c, GameEntity? ship) = await Connect();
            Assert.That(_store!.Keys(c!.SessionGeneration).Count, Is.EqualTo(3),
                "Public: парк без сохранения засеян");
            string gen = c.SessionGeneration;
            foreach (OwnedShipData owned in ship!.ownedFleet.State.Ships)
            {
                // Expected governor for each ship comes straight from its own seed; only the
                // governor is compared, so the docked flag and zero time of this checkpoint do not
                // matter.
                var fresh = F2ShipCheckpointInitializer.Create(Flight, Source.InitialState,
                    owned.ShipInstanceId, docked: false, nowUnixMs: 0);
                Assert.That(
                    System.Text.Json.JsonSerializer.Serialize(_store.Snapshot(Key(c, owned.ShipInstanceId))),
                    Is.EqualTo(System.Text.Json.JsonSerializer.Serialize(fresh.Governor)),
                    owned.ShipInstanceId + ": свежее ядро своего seed");
                // The active ship's docked state comes from its lock, the others' from their pose;
                // only docked ships have an anchor.
                bool docked = owned.ShipInstanceId == ship.ownedFleet.State.ActiveShipInstanceId
                    ? ship.hasDockingLock
                    : owned.Pose.Docked;
                Assert.That(_store.LifecycleState(Key(c, owned.ShipInstanceId)).HangarAnchorUnixMs.HasValue,
                    Is.EqualTo(docked), owned.ShipInstanceId + ": отметка только у стоящего в доке");
            }
            // Полёт, разрыв, повторный вход.
            ship.SetLastPilotInput(1.0f, 0f, 0f, 0.2f);
            long t0 = Now() + 1000;
            for (int i = 0; i < 3; i++) Tick(t0 + i * 33);
            _loop!.HandleClientDisconnect(c.Endpoint);
            // Disconnect removes the generation, and nothing else remains in the store.
            Assert.That(_store.Keys(gen), Is.Empty, "ALRALOR-enpca.6.13: отключение сняло поколение");
            Assert.That(_store.Count, Is.Zero);
            (ClientConnection? again, GameEntity? _) = await Connect();
            // The reconnect gets a new generation, and its active ship starts at tick 0.
            Assert.That(again!.SessionGeneration, Is.Not.EqualTo(gen));
            Assert.That(_store.Tick(Key(again, again.ControlContext!.ShipInstanceId)),
                Is.EqualTo(0), "новый вход — свежий экземпляр");
        }

        // Настоящие пакеты профилей: засев разрешён только пакетом квалификации.
        [TestCase(F2ProfileUse.Qualification)]
        [TestCase(F2ProfileUse.Persistence)]
        public async Task RealPackagesSeedOnlyWithRuntimeUse(F2ProfileUse use)
        {
            // Real profile packages from the default directory; each ship resolves by preset,
            // preset revision, hull and the use under test.
            F2ShipProfileCatalog catalog = F2ShipProfileLoader.LoadFromDirectory(
                F2ShipProfileLoader.DefaultDirectory());
            CreateStack(personal: false, ship => F2FleetShipSource.From(catalog.Resolve(
                ship.PresetId, ship.PresetRevision, ship.HullId, use)));
            (ClientConnection? c, GameEntity? ship) = await Connect();
            // A source resolved for persistence use rejects admission, leaving no client and an
            // empty store.
            if (use == F2ProfileUse.Persistence)
            {
                // Засев пакетом проверки сохранения запрещён: вход отвергнут.
                Assert.That(c, Is.Null, "засев пакетом проверки сохранения запрещён");
                Assert.That(_store!.Count, Is.Zero);
                return;
            }
            Assert.That(_store!.Keys(c!.SessionGeneration).Count, Is.EqualTo(3));
            foreach (OwnedShipData owned in ship!.ownedFleet.State.Ships)
            {
                // Each seeded ship carries the profile resolved for its own preset, revision and
                // hull.
                Assert.That(_store.Profile(Key(c, owned.ShipInstanceId)).ProfileId,
                    Is.EqualTo(catalog.Resolve(owned.PresetId, owned.PresetRevision, owned.HullId, use).ProfileId),
                    owned.HullId + ": профиль своего пресета");
            }
            // Такт полёта на настоящих профилях проходит без исключений.
            Assert.DoesNotThrow(() => Tick(Now() + 1000));
        }

        // -----------------------------------------------------------------
        // Неудачный вход не оставляет поколения.
        // -----------------------------------------------------------------

        [TestCase("missing")]
        [TestCase("foreign")]
        [TestCase("write")]
        public async Task FailedAdmissionLeavesNoGeneration(string failure)
        {
            CreateStack(personal: true);
            SaveFleet(Now() - 1000, activeDocked: true);
            // This is the same object the document holds, so edits below change the saved document
            // directly.
            OwnedFleetData fleet = _personal!.Fleet!;
            // The original Pony node is kept so the fault can be undone before the second
            // connection.
            F2ShipCheckpointData node = fleet.Ship(FlyingPony).F2!;
            switch (failure)
            {
                case "missing":
                    fleet.Ship(FlyingPony).F2 = null;
                    break;
                case "foreign":
                {
                    // Copy of the node tree with profileRevision replaced, giving a node that does
                    // not match the profile in use.
                    IDictionary<string, object?> tree = (IDictionary<string, object?>)node.Tree();
                    tree["profileRevision"] = "other-revision";
                    fleet.Ship(FlyingPony).F2 = new F2ShipCheckpointData(tree);
                    break;
                }
                case "write":
                    // The admission commit fails once; the next one succeeds.
                    _personal.FailCommits = 1;
                    break;
            }
            // Each fault rejects admission with no entries, bound instances or commits left
            // behind.
            Assert.That((await Connect()).c, Is.Null, "вход отказан");
            Assert.That(_store!.Count, Is.Zero,
                "ни записей поколения, ни связанного экземпляра");
            Assert.That(_personal.Commits, Is.Zero, "запись не состоялась");
            if (failure == "missing")
            {
                // A missing node is not created by the rejected admission.
                Assert.That(_personal.Fleet!.Ship(FlyingPony).F2, Is.Null, "узел не досоздан");
            }
            // После устранения причины новое соединение проходит.
            fleet.Ship(FlyingPony).F2 = node;
            Assert.That((await Connect()).c, Is.Not.Null, "после устранения причины вход проходит");
            // Exactly three entries, so the rejected attempt left nothing next to the new
            // generation.
            Assert.That(_store.Count, Is.EqualTo(3));
        }

        // Закрытие интервала при вылете доходит до документа при отключении
        // без единого такта полёта.
        [Test]
        public async Task UndockSettlementReachesDiskWithoutFlightTick()
        {
            CreateStack(personal: true);
            SaveFleet(Now() - 1000, activeDocked: true);
            (ClientConnection? c, GameEntity? ship) = await Connect();
            F2RuntimeKey key = Key(c!, Primary);
            long spawn = Now() + 1000;
            Tick(spawn);
            long open = Dock(c!, ship!, spawn + 100);
            GovernorStateV03 atOpen = _store!.Snapshot(key);
            BeginUndock(c!, ship!, open + 60000);
            long exit = open + 63000;
            // This tick releases the lock and closes the interval; no flight tick follows before
            // the disconnect.
            Tick(exit); // такт, в котором замок снят и интервал закрыт
            Assert.That(_store.LifecycleState(key).HangarAnchorUnixMs, Is.Null,
                "предусловие: интервал закрыт в тике вылета");
            AssertSettledOnce(atOpen, _store.Snapshot(key), exit - open, "вылет");
            string settled = Node(key);

            // The disconnect capture must already carry the settled node even though no flight
            // tick ran after exit.
            _loop!.HandleClientDisconnect(c!.Endpoint);
            Assert.That(_personal!.Fleet!.Ship(Primary).F2!.CanonicalJson(), Is.EqualTo(settled),
                "захват при отключении — узел после закрытия интервала");
            (ClientConnection? again, GameEntity? _) = await Connect();
            Assert.That(Node(Key(again!, Primary)), Is.EqualTo(settled),
                "повторный вход: тот же узел, контакт учтён один раз");
        }

        // Замена борта-перевозчика учебного заказа снимает заказ без награды,
        // и Аврора предлагает его снова.
        [Test]
        public async Task FtueStarterReofferedAtAuroraAfterReplacement()
        {
            CreateStack(personal: true);
            SaveFleet(Now() - 1000, activeDocked: true);
            StationConfigData aurora = Aurora;
            // DockedMir holds 4 units of cargo and is the carrier of an accepted FTUE starter
            // contract, and the FTUE is marked unfinished.
            _personal!.Fleet!.Ship(DockedMir).Cargo = new Dictionary<string, float> { ["potable_water"] = 4f };
            _personal.FtueCompleted = false;
            _personal.Session = new ContractSessionData
            {
                Cargo = new Dictionary<string, float> { ["potable_water"] = 4f },
                Slot = new ContractSlotData
                {
                    CarrierShipInstanceId = DockedMir,
                    ContractId = 77,
                    Type = "cargo",
                    OriginSectorId = 1,
                    OriginStationId = aurora.Id,
                    DestinationSectorId = 1,
                    DestinationStationId = 2,
                    CargoTypeId = "potable_water",
                    ScuTotal = 4f,
                    Reward = 380,
                    Level = "E",
                    IsFtueStarter = true,
                    State = ContractLifecycleState.Accepted,
                },
            };
            (ClientConnection? c, GameEntity? ship) = await Connect();
            Assert.That(ship!.hasIsInFtue && ship.hasActiveContract && ship.activeContract.IsFtueStarter, Is.True,
                "предусловие: учебный заказ взят");
            // Balance before replacement, to show no reward is paid.
            long wallet = ship.wallet.CreditsBalance;
            ContractProgressSnapshot snapshot = ContractProgressSnapshot.Capture(ship);
            OwnedShipData old = snapshot.Fleet!.Ship(DockedMir);
            // Replacement keeps the old ship's number, hull, preset, capacity and pose under a new
            // instance id, with full health and a fresh docked checkpoint.
            var replacement = new OwnedShipData
            {
                ShipInstanceId = "pilot:primary:mir-2",
                Number = old.Number,
                HullId = old.HullId,
                PresetId = old.PresetId,
                PresetRevision = old.PresetRevision,
                CapacityScu = old.CapacityScu,
                Health = old.MaxHealth,
                MaxHealth = old.MaxHealth,
                Pose = old.Pose,
                F2 = F2ShipCheckpointData.From(F2ShipCheckpointInitializer.Create(
                    Flight, Source.InitialState, "pilot:primary:mir-2", true, Now())),
            };
            // Replacing the carrier settles its cargo; the single outcome must be a reoffer of the
            // FTUE starter.
            var receipt = F2FleetRetirement.ReplaceShip(snapshot, DockedMir, replacement, "op-ftue", Now());
            Assert.That(receipt.Settled.Single().Outcome, Is.EqualTo(F2SettledCargoV1.FtueStarterReoffered));
            long now = Now();
            // Commit writes the changed snapshot to Personal and applies it to the live ship,
            // which drops the contract slot.
            ContractProgressCommit.Commit(_personal, snapshot, next => next.Apply(ship, now));
            Assert.That(ship.hasActiveContract, Is.False, "слот учебного заказа снят");
            Assert.That(ship.wallet.CreditsBalance, Is.EqualTo(wallet), "награды нет");
            // Docking at Aurora afterwards must list the FTUE starter among available contracts
            // again.
            long t0 = Now() + 1000;
            Tick(t0);
            Dock(c!, ship, t0 + 100);
            Assert.That(ship.locationContext.StationIdOrZero, Is.EqualTo(aurora.Id),
                "предусловие: стыковка с Авророй");
            Assert.That(ship.hasAvailableContracts && ship.availableContracts.Cards.Any(card => card.IsFtueStarter),
                Is.True, "учебный заказ снова предлагается на Авроре");
        }
    }
}
