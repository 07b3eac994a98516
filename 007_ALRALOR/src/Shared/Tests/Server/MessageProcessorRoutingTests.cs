/*
 * Tests a MessageProcessor that is wired to a loopback UdpServer, a ConnectionManager and a
 * GameWorld, all rebuilt before each test. Most tests feed serialized ClientMessageProto bytes
 * through ProcessMessage and then UpdateAsync. They then check that a contract or docking request
 * reached a per-client queue, or that flight input reached ControlState. Other tests skip the
 * network: they use EnqueueContractRequestForTest and DispatchContractRequests to check how
 * contract requests queued in the same dispatch interact. The last group drives the contract
 * systems directly against a recording error sink. It checks the reason string and request kind
 * that each rejected request emits.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using Google.Protobuf;
using Microsoft.Extensions.Logging.Abstractions;
using NUnit.Framework;
using ALRALOR.Server.Network;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.ECS.Systems;
using ALRALOR.Shared.Network;
using ALRALOR.Shared.Proto;
using ALRALOR.Shared.Tests.Helpers;

namespace ALRALOR.Shared.Tests.Server
{
    [TestFixture]
    public class MessageProcessorRoutingTests
    {
        /// <summary>
        /// Builds a StationAddress whose first component is fixed at 0 and whose second is the
        /// given station id. Contract origins and destinations in these tests use it, so
        /// SandboxAddr(1) and SandboxAddr(2) differ only in station id.
        /// </summary>
        private static StationAddress SandboxAddr(int stationId) => new StationAddress(0, stationId);
        /// <summary>
        /// These four fields are recreated in Setup for every test. Queues, connections and
        /// entities therefore never carry over from one test to the next.
        /// </summary>
        private UdpServer _udpServer;
        private ConnectionManager _connectionManager;
        private GameWorld _gameWorld;
        private MessageProcessor _processor;

        [SetUp]
        public void Setup()
        {
            // The server is constructed with 0 and the loopback address. Every endpoint the tests
            // register is on 127.0.0.1.
            _udpServer = new UdpServer(0, NullLogger<UdpServer>.Instance, IPAddress.Loopback);
            _connectionManager = new ConnectionManager(NullLogger<ConnectionManager>.Instance);
            _gameWorld = new GameWorld(5000f, 1f / 60f, enableCollisions: true);
            // The processor gets the same ConnectionManager and GameWorld instances that the tests
            // mutate directly. A connection flagged accepted, or an entity given components in a
            // test body, is what the processor sees. Restart is disabled, and the inbound queue
            // holds 4096 messages, far more than any test sends.
            _processor = new MessageProcessor(
                NullLogger<MessageProcessor>.Instance,
                _connectionManager,
                _gameWorld,
                _udpServer,
                allowRestart: false,
                inboundQueueCapacity: 4096);
        }

        [TearDown]
        public void TearDown()
        {
            // The UDP server is disposed before the world is torn down. Each test's socket and
            // entities are released before the next Setup builds new ones.
            _udpServer.Dispose();
            _gameWorld.TearDown();
        }

        // ========== P1: Отдельная очередь контрактных запросов в MessageProcessor ==========

        /// <summary>
        /// P1 test: MessageProcessor маршрутизирует Accept/Abandon/Deliver в per-client queue.
        /// Без Spend: assertion через собственный счётчик queue (не через ContractAcceptSystem).
        /// </summary>
        [TestCase("accept", (uint)ContractReasonCodes.RequestKindAccept)]
        [TestCase("abandon", (uint)ContractReasonCodes.RequestKindAbandon)]
        [TestCase("deliver", (uint)ContractReasonCodes.RequestKindDeliver)]
        public async Task MessageProcessor_RoutesContractMessagesToInputQueues(string kind, uint expectedTag)
        {
            // This endpoint is the one registered with UpdateClient below. ProcessMessage receives
            // the same endpoint, so the message resolves to this connection.
            var endpoint = new IPEndPoint(IPAddress.Parse("127.0.0.1"), 12345);
            var entity = _gameWorld.CreatePlayerEntity(clientId: 1);
            // UpdateClient registers the endpoint and returns its connection. The connection's
            // ClientId is the key the queue counters are read by.
            var connection = _connectionManager.UpdateClient(endpoint);
            // IsAccepted stands in for a completed handshake. The unaccepted-client docking test
            // shows that requests from a connection without this flag are not enqueued.
            connection.IsAccepted = true;
            // The connection's EntityId is the entity's creationIndex plus one. For example, an
            // entity with creationIndex 0 gets EntityId 1. Every test that routes through
            // ProcessMessage links connection and entity the same way.
            connection.EntityId = (uint)(entity.creationIndex + 1);

            var proto = new ClientMessageProto();
            // Exactly one branch of the oneof is set per case. ContractId 42 is an arbitrary id,
            // and only Accept also carries a StationId.
            switch (kind)
            {
                case "accept":  proto.AcceptContract  = new AcceptContractRequestProto  { ContractId = 42u, StationId = 1u }; break;
                case "abandon": proto.AbandonContract = new AbandonContractRequestProto { ContractId = 42u }; break;
                case "deliver": proto.DeliverContract = new DeliverContractRequestProto { ContractId = 42u }; break;
            }
            // Serializing to bytes makes the message enter the processor the same way a datagram
            // payload would.
            byte[] payload = proto.ToByteArray();

            // The message is only visible in a per-client queue after UpdateAsync has drained the
            // inbound queue. Asserting between the two calls would see zero.
            await _processor.ProcessMessage(payload, endpoint);
            await _processor.UpdateAsync();

            // The expected count is exactly one. A message enqueued twice, or routed to the wrong
            // client, would fail here.
            Assert.That(_processor.PerClientContractQueueCount(connection.ClientId), Is.EqualTo(1),
                $"Request {kind} должен быть enqueued в per-client queue для clientId={connection.ClientId}");

            // Picks the ContractReasonCodes constant again from kind and compares it with the tag
            // given in the TestCase attribute. This catches a case row that pairs a kind string
            // with the wrong constant.
            Assert.That(expectedTag, Is.EqualTo(
                kind == "accept" ? ContractReasonCodes.RequestKindAccept :
                kind == "abandon" ? ContractReasonCodes.RequestKindAbandon :
                ContractReasonCodes.RequestKindDeliver),
                "RequestKind tag matches ClientMessageProto.oneof field number");
        }

        /// <summary>
        /// P2 test: Deliver-before-Abandon priority.
        /// Если в одном тике пришли Deliver + Abandon — Deliver должен выполниться
        /// ПЕРВЫМ (иначе Abandon-system удалит ActiveContract до того, как Deliver
        /// дойдёт), контракт корректно завершится через Reward addressing.
        /// </summary>
        [Test]
        public void MessageProcessor_DeliverThenAbandon_DeliverExecutedFirstRewardApplied()
        {
            // The network is skipped here. Requests go in through the test hook keyed by client 1,
            // which matches the clientId the entity is created with.
            var entity = _gameWorld.CreatePlayerEntity(clientId: 1);
            // A starting balance of 100 plus the contract reward of 380 gives the 480 asserted
            // after dispatch.
            entity.AddWallet(creditsBalance: 100L, creditsReservedDeposit: 0L, contractsCompletedTotal: 0);
            // The hold carries 4 SCU of potable_water, equal to the contract's scuTotal of 4.
            // Deliver's cargo check can therefore pass.
            entity.AddCargoHold(new CargoBay
            {
                CapacityScu = 6f,
                Contents = new Dictionary<string, float> { { "potable_water", 4f } }
            });
            // The entity is docked at station 2, the same station id as the contract destination
            // SandboxAddr(2).
            entity.AddLocationContext(LocationState.Docked, stationId: 2, timestamp: 1000.0);
            // IsInFtue is present so the test can tell which request ran first. The assertion
            // below expects Deliver, and only Deliver, to remove it.
            entity.AddIsInFtue();
            entity.AddActiveContract(
                contractId: 42u,
                type: "cargo",
                origin: SandboxAddr(1),
                destination: SandboxAddr(2),
                cargoTypeId: "potable_water",
                scuTotal: 4f,
                reward: 380L,
                deposit: 0L,
                deadlineGameTimeS: 900.0,
                acceptedAtGameTimeS: 0.0,
                level: "E",
                isFtueStarter: true);

            // Pre-condition: hold dock so Deliver isn't rejected at state-check.
            _processor.SystemsForSector(0).ContractLifecycle.OnDocked(entity, 1000.0);

            // Deliver and Abandon both target contract 42 for the same client. If Abandon ran
            // first it would remove the contract, leaving Deliver nothing to complete, and no
            // reward would be paid.
            _processor.EnqueueContractRequestForTest(1u, ContractRequestKind.Deliver, entity, 42u, 0);
            _processor.EnqueueContractRequestForTest(1u, ContractRequestKind.Abandon, entity, 42u, 0);

            // A single dispatch runs both queued requests at game time 1000.0, the same time used
            // for the docking call above.
            _processor.DispatchContractRequests(1000.0);

            // Deliver-first: applied reward еще ДО Abandon mutation проверки.
            Assert.That(entity.wallet.CreditsBalance, Is.EqualTo(100L + 380L),
                "P2 fix: Deliver-first applied reward до Abandon cleanup");
            // The completed-contracts counter goes from 0 to 1 only if Deliver ran against the
            // still-present contract.
            Assert.That(entity.wallet.ContractsCompletedTotal, Is.EqualTo(1),
                "P2 fix: Deliver-first incremented counter до Abandon cleanup");
            // Either request removes ActiveContract, so this assertion alone does not show the
            // order.
            Assert.That(entity.hasActiveContract, Is.False,
                "ActiveContract removed (либо Deliver, либо Abandon — порядок неважен)");
            // IsInFtue being cleared is what separates the two orders. Abandon would leave it set,
            // so false here means Deliver ran first.
            Assert.That(entity.hasIsInFtue, Is.False,
                "P2 fix: Deliver атомарно снял IsInFtue (Abandon бы НЕ снял per §6.5 п.4)");
            // Delivering 4 SCU from a hold that holds 4 SCU is expected to leave the contents
            // dictionary with no entries at all, not a zero-valued key.
            Assert.That(entity.cargoHold.Bay.Contents, Is.Empty,
                "Cargo removed (Deliver декрементирует с tolerance → empty)");
        }

        /// <summary>
        /// P2 test: Abandon-before-Accept priority.
        /// Если в одном тике Abandon + Accept — Abandon должен выполниться
        /// ПЕРВЫМ (иначе Accept отклонится с already_active), а потом Accept
        /// создаст новый ActiveContract с уже-чистой сущностью (cargo reset,
        /// FTUE re-set).
        /// </summary>
        [Test]
        public void MessageProcessor_AbandonThenAccept_AcceptSucceedsAfterCleanup()
        {
            // The new offer is contract 99 from station 1 to station 2. It is the only card in the
            // entity's available pool.
            var ftueCard = PlayerSessionTestFixture.MakeFtueStarterCard(contractId: 99u, origin: SandboxAddr(1), destination: SandboxAddr(2));
            // Clearing the starter flag makes Accept follow the ordinary, non-FTUE path.
            ftueCard.IsFtueStarter = false;  // simulate non-FTUE Accept path

            var entity = _gameWorld.CreatePlayerEntity(clientId: 1);
            entity.AddWallet(creditsBalance: 0L, creditsReservedDeposit: 0L, contractsCompletedTotal: 0);
            entity.AddCargoHold(new CargoBay
            {
                CapacityScu = 6f,
                Contents = new Dictionary<string, float> { { "potable_water", 4f } }
            });
            // Docked at station 1, which is the new card's origin, so Accept's location check can
            // pass.
            entity.AddLocationContext(LocationState.Docked, stationId: 1, timestamp: 1000.0);
            entity.AddAvailableContracts(SandboxAddr(1),
                cards: new List<ContractCard> { ftueCard },
                generatedAtMs: 1000.0, lastRefreshAtMs: 1000.0);
            entity.AddPilotIdentity(pilotName: "Test Pilot", sessionGuid: System.Guid.NewGuid());
            // The old contract 42 is active. While it exists, Accept of 99 would be rejected with
            // the already-active reason.
            entity.AddActiveContract(
                contractId: 42u,
                type: "cargo",
                origin: SandboxAddr(1),
                destination: SandboxAddr(2),
                cargoTypeId: "potable_water",
                scuTotal: 4f,
                reward: 380L,
                deposit: 0L,
                deadlineGameTimeS: 0.0,
                acceptedAtGameTimeS: 0.0,
                level: "E",
                isFtueStarter: false);

            // Abandon of 42 is queued before Accept of 99. Abandon must clear the active contract
            // and cargo before Accept checks them in the same dispatch.
            _processor.EnqueueContractRequestForTest(1u, ContractRequestKind.Abandon, entity, 42u, 0);
            _processor.EnqueueContractRequestForTest(1u, ContractRequestKind.Accept, entity, 99u, 1);

            _processor.DispatchContractRequests(1000.0);

            // Abandon-first → Accept succeeds.
            Assert.That(entity.hasActiveContract, Is.True,
                "P2 fix: Accept после Abandon успешно создал новый ActiveContract");
            // The id must be 99. An id of 42 would mean Accept was rejected and Abandon never ran.
            Assert.That(entity.activeContract.ContractId, Is.EqualTo(99u),
                "P2 fix: новый ActiveContract id=99, не старый 42");
            // The pool held a single card, so removing the accepted card leaves it empty.
            Assert.That(entity.availableContracts.Cards, Is.Empty,
                "Accept удалил newCard из AvailableContracts pool");
            // The hold started with 4 SCU. The expected 4 SCU after dispatch reflects Abandon
            // clearing the hold and Accept loading the new contract's 4 SCU. The 1e-6 tolerance
            // absorbs float rounding.
            Assert.That(
                entity.cargoHold.Bay.Contents.GetValueOrDefault("potable_water", 0f),
                Is.EqualTo(4.0f).Within(1e-6f),
                "Accept перезагрузил cargo на 4 SCU после Abandon cleanup");
        }

        /// <summary>
        /// Dock and undock share one routing path. Each case sends a single request and expects one
        /// entry in the docking system's per-client queue.
        /// </summary>
        [TestCase("dock")]
        [TestCase("undock")]
        public async Task MessageProcessor_RoutesDockingMessagesToDockingQueue(string kind)
        {
            var endpoint = new IPEndPoint(IPAddress.Parse("127.0.0.1"), 12345);
            var entity = _gameWorld.CreatePlayerEntity(clientId: 1);
            var connection = _connectionManager.UpdateClient(endpoint);
            connection.IsAccepted = true;
            connection.EntityId = (uint)(entity.creationIndex + 1);

            var proto = new ClientMessageProto();
            if (kind == "dock")
                proto.DockRequest = new DockRequestProto { StationId = 1u };
            else
                proto.UndockRequest = new UndockRequestProto();

            await _processor.ProcessMessage(proto.ToByteArray(), endpoint);
            await _processor.UpdateAsync();

            // The count is read from the Docking system's own per-client queue, which is separate
            // from the contract queue counted in the earlier test.
            Assert.That(_processor.Docking.PerClientQueueCount(connection.ClientId), Is.EqualTo(1),
                $"Запрос {kind} должен быть enqueued в per-client докинг-очередь clientId={connection.ClientId}");
        }

        [TestCase("dock")]
        [TestCase("undock")]
        public async Task MessageProcessor_DockingFromUnacceptedClient_Dropped(string kind)
        {
            // A distinct port keeps this connection apart from the endpoint the other tests use.
            var endpoint = new IPEndPoint(IPAddress.Parse("127.0.0.1"), 12399);
            // The connection is registered but left unaccepted with no EntityId, so the processor
            // has no entity to attach the request to.
            var connection = _connectionManager.UpdateClient(endpoint);
            // Намеренно НЕ ставим IsAccepted / EntityId — клиент ещё не прошёл Handshake

            var proto = new ClientMessageProto();
            if (kind == "dock")
                proto.DockRequest = new DockRequestProto { StationId = 1u };
            else
                proto.UndockRequest = new UndockRequestProto();

            await _processor.ProcessMessage(proto.ToByteArray(), endpoint);
            await _processor.UpdateAsync();

            // Zero entries after a full ProcessMessage and UpdateAsync cycle shows the request was
            // dropped, not just delayed.
            Assert.That(_processor.Docking.PerClientQueueCount(connection.ClientId), Is.EqualTo(0),
                $"Запрос {kind} от unaccepted клиента должен быть отброшен без enqueue");
        }

        [Test]
        public async Task MessageProcessor_DockRequest_FullPath_TickTransitionsToDocking()
        {
            var endpoint = new IPEndPoint(IPAddress.Parse("127.0.0.1"), 12345);
            var entity = _gameWorld.CreatePlayerEntity(clientId: 1);
            var connection = _connectionManager.UpdateClient(endpoint);
            connection.IsAccepted = true;
            connection.EntityId = (uint)(entity.creationIndex + 1);

            // A station entity with id 1 must exist for the DockRequest below to name a real
            // target.
            CreateDockableStation(1);
            // Сторона сервера сама задала бы это через системы; тест задаёт напрямую.
            entity.AddLocationContext(LocationState.InFlight, 0, 0.0);
            // Marks station 1 as inside the dock zone with a dock-ready signal. Together with the
            // InFlight state, this is what the test expects the first dock transition to need.
            entity.AddStationProximity(new Dictionary<int, StationProximityState>
            {
                { 1, new StationProximityState { InsideDockZone = true, LastDockReadySignal = true } }
            });

            // StationId 1 matches both the station config and the proximity entry keyed by 1.
            var proto = new ClientMessageProto
            {
                DockRequest = new DockRequestProto { StationId = 1u }
            };
            await _processor.ProcessMessage(proto.ToByteArray(), endpoint);
            await _processor.UpdateAsync();               // очередь → ClientRequests
            _processor.Docking.Tick(1000.0);              // M-004 T1: запрос → Docking

            // All three assertions follow one Tick. They expect the state change, the lock and the
            // dirty flag to happen together.
            Assert.That(entity.locationContext.State, Is.EqualTo(LocationState.Docking),
                "Валидный DockRequest через полный сетевой путь должен дать переход T1 InFlight→Docking");
            Assert.That(entity.hasDockingLock, Is.True,
                "Переход T1 ставит DockingLock (freeze)");
            Assert.That(entity.hasIsPlayerSessionDirty, Is.True,
                "Смена состояния помечает entity dirty — снапшот уйдёт в том же тике");
        }

        // ========== M-004 T3: гейт ввода по DockingLock ==========

        [Test]
        public async Task HandlePlayerInput_DockingLock_InputIgnored()
        {
            var endpoint = new IPEndPoint(IPAddress.Parse("127.0.0.1"), 12345);
            var entity = _gameWorld.CreatePlayerEntity(clientId: 1);
            var connection = _connectionManager.UpdateClient(endpoint);
            connection.IsAccepted = true;
            connection.EntityId = (uint)(entity.creationIndex + 1);

            // The lock is added before any input arrives. The gate is therefore in force when the
            // frame is processed.
            entity.AddDockingLock();

            // The sequence is captured before the message so the test can check that an ignored
            // frame does not advance it.
            ulong sequenceBefore = connection.LastProcessedSequence;
            await _processor.ProcessMessage(BuildThrustInput(connection.ClientId).ToByteArray(), endpoint);
            await _processor.UpdateAsync();

            // Thrust stays at its initial 0 even though the frame carries 1.
            Assert.That(entity.controlState.Thrust, Is.EqualTo(0f),
                "Под DockingLock ввод не должен протекать в ControlState");
            Assert.That(connection.LastProcessedSequence, Is.EqualTo(sequenceBefore),
                "Проигнорированный ввод не подтверждается sequence-трекингом");
        }

        [Test]
        public async Task HandlePlayerInput_NoDockingLock_InputApplied()
        {
            var endpoint = new IPEndPoint(IPAddress.Parse("127.0.0.1"), 12345);
            var entity = _gameWorld.CreatePlayerEntity(clientId: 1);
            var connection = _connectionManager.UpdateClient(endpoint);
            connection.IsAccepted = true;
            connection.EntityId = (uint)(entity.creationIndex + 1);

            await _processor.ProcessMessage(BuildThrustInput(connection.ClientId).ToByteArray(), endpoint);
            await _processor.UpdateAsync();

            // This mirrors the locked test with the lock removed. Thrust 1 and sequence 7 are the
            // values BuildThrustInput puts in its single frame.
            Assert.That(entity.controlState.Thrust, Is.EqualTo(1f),
                "Без DockingLock ввод применяется (гейт различает именно замок)");
            Assert.That(connection.LastProcessedSequence, Is.EqualTo(7u),
                "Применённый ввод подтверждается sequence-трекингом");
        }

        /// <summary>
        /// Creates a station config entity in the world's context with fixed parameters, only the
        /// id varying. The dock radius is 500 m, the speed threshold is 5 m/s, and docking and
        /// undocking each last 2 s.
        /// </summary>
        private void CreateDockableStation(int id)
        {
            _gameWorld.Context.CreateEntity().AddStationConfig(
                id: id,
                nameByLocale: new Dictionary<string, string> { { "ru", "Тест-станция" } },
                position: ALRALOR.Shared.Math.Vector2.Zero,
                rotation_deg: 0f,
                specialization: StationSpecialization.Trade,
                producedCargoIds: new List<string>(),
                dockRadius_m: 500f,
                visualProfile: "",
                welcomeZoneRadius_m: 10000f,
                communicationZoneRadius_m: 5000f,
                dockSpeedThreshold_mps: 5f,
                leaveHysteresisFactor: 1.2f,
                suppressWelcomeDuringFtue: false,
                dockingDuration_s: 2f,
                undockingDuration_s: 2f,
                undockExitDistance_m: 750f,
                undockExitSpeed_mps: 0f,
                isRestorationPending: false,
                restorationProjectId: 0,
                restorationLogicalObjectId: "");
        }

        /// <summary>
        /// Builds one input frame with sequence number 7, thrust 1 and flight assist off. The
        /// no-lock test asserts that 7 becomes the connection's LastProcessedSequence.
        /// </summary>
        private static ClientMessageProto BuildThrustInput(uint clientId)
        {
            var inputProto = new PlayerInputProto { ClientId = clientId };
            inputProto.Inputs.Add(new InputFrameProto
            {
                SequenceNumber = 7,
                ControlState = new ControlStateProto { Thrust = 1f },
                FlightAssist = false
            });
            return new ClientMessageProto { PlayerInput = inputProto };
        }

        /// <summary>
        /// Checks reference identity with SameAs, not equality. Both contract systems must hold one
        /// stub object, and Docking must hold the same lifecycle instance the processor exposes.
        /// </summary>
        [Test]
        public void MessageProcessor_SingleGenerationStub_SharedBetweenCompleteAndLifecycle()
        {
            // SA-7: stub передаётся обеим системам сверху.
            Assert.That(_processor.ContractsLifecycle.GenerationStub,
                Is.SameAs(_processor.CompleteSystem.GenerationStub),
                "ContractCompleteSystem и AvailableContractsLifecycleSystem должны делить один стаб");
            Assert.That(_processor.Docking.Lifecycle, Is.SameAs(_processor.ContractsLifecycle),
                "DockingSystem должна быть подключена к тому же экземпляру lifecycle");
        }

        // ========== SystemClientErrorSink: SendClientError ==========

        /// <summary>
        /// CS-B1: Две entity с разными playerId (1 и 2), каждая со своим ClientConnection.
        /// Endpoint, резолвленный для entity A, должен быть endpoint A, а не endpoint B.
        /// Проверяем через ClientId → ConnectionManager → connection.Endpoint.
        /// </summary>
        [Test]
        public void MessageProcessor_ClientError_DeliveredToOwnerOnly()
        {
            var endpointA = new IPEndPoint(IPAddress.Parse("127.0.0.1"), 12345);
            var endpointB = new IPEndPoint(IPAddress.Parse("127.0.0.1"), 12346);

            // Two players with client ids 1 and 2, each bound to its own endpoint and connection.
            var entityA = _gameWorld.CreatePlayerEntity(clientId: 1);
            var entityB = _gameWorld.CreatePlayerEntity(clientId: 2);

            var connectionA = _connectionManager.UpdateClient(endpointA);
            connectionA.IsAccepted = true;
            connectionA.EntityId = (uint)(entityA.creationIndex + 1);

            var connectionB = _connectionManager.UpdateClient(endpointB);
            connectionB.IsAccepted = true;
            connectionB.EntityId = (uint)(entityB.creationIndex + 1);

            // CreatePlayerEntity is expected to attach PlayerOwned, with PlayerId equal to the
            // clientId passed in.
            Assert.That(entityA.hasPlayerOwned, Is.True);
            Assert.That(entityB.hasPlayerOwned, Is.True);
            Assert.That(entityA.playerOwned.PlayerId, Is.EqualTo(1));
            Assert.That(entityB.playerOwned.PlayerId, Is.EqualTo(2));

            // The entity's PlayerId is cast to uint and used as a ConnectionManager ClientId.
            // Endpoint A was registered first, and the assertion expects GetClient(1) to return
            // it.
            var resolvedConnection = _connectionManager.GetClient((uint)entityA.playerOwned.PlayerId);
            Assert.That(resolvedConnection, Is.Not.Null);
            Assert.That(resolvedConnection.Endpoint, Is.EqualTo(endpointA),
                "SendClientError должен резолвить endpoint только владельца entity");

            // The second lookup guards against both ids resolving to the same connection.
            var bResolvedConnection = _connectionManager.GetClient((uint)entityB.playerOwned.PlayerId);
            Assert.That(bResolvedConnection.Endpoint, Is.EqualTo(endpointB));
            Assert.That(bResolvedConnection.Endpoint, Is.Not.EqualTo(endpointA));
        }

        // ========== CS-A1: паритет 9 reasonCodes через прокси-триггер ==========

        [TestCaseSource(nameof(ReasonCodesMatrix))]
        public void ClientError_AllNineReasonCodes_DeliveredWithCorrectKind(
            string expectedReason, uint expectedRequestKind,
            Action<GameContext, RecordingClientErrorSink> trigger)
        {
            // Each case gets a fresh GameContext, separate from the fixture's world. Entities a
            // trigger creates do not touch the processor under test.
            var ctx = new GameContext();
            var sink = new RecordingClientErrorSink();
            try
            {
                trigger(ctx, sink);
                Assert.That(sink.Errors, Is.Not.Empty, $"Trigger must emit ClientError for {expectedReason}");
                // Only the last recorded error is checked, so any earlier errors a trigger emits
                // do not affect the result.
                var err = sink.Errors[^1];
                Assert.That(err.Reason, Is.EqualTo(expectedReason));
                Assert.That(err.RequestKind, Is.EqualTo(expectedRequestKind));
            }
            finally
            {
                // DestroyAllEntities runs in finally, so the context is emptied even when an
                // assertion fails.
                ctx.DestroyAllEntities();
            }
        }

        /// <summary>
        /// Each case pairs a reason string with a request kind and a trigger. The
        /// ContractAcceptSystem cases expect 5u, the ContractCompleteSystem cases 7u and the
        /// ContractAbandonSystem case 6u. The matrix has nine cases and eight distinct reasons,
        /// because contract_not_delivered appears twice.
        /// </summary>
        public static IEnumerable<TestCaseData> ReasonCodesMatrix()
        {
            yield return new TestCaseData("already_have_active_contract", 5u, new Action<GameContext, RecordingClientErrorSink>(
                (ctx, sink) =>
                {
                    var accept = new ContractAcceptSystem(sink, SectorAddressTestFixture.WithSector(ctx, 1));
                    var ftueCard = PlayerSessionTestFixture.MakeFtueStarterCard(contractId: 42);
                    var entity = PlayerSessionTestFixture.CreateDockedPlayerWithCards(
                        ctx, SectorAddressTestFixture.Perekrestok(1), new List<ContractCard> { ftueCard },
                        inFtue: true);
                    // The entity already holds contract 99 before it asks to accept 42, which must
                    // produce the already-active reason.
                    entity.AddActiveContract(99, "cargo", StationAddress.None, StationAddress.None,
                        "potable_water", 4f, 100L, 0L, 0.0, 0.0, "E", false);
                    accept.EnqueueRequest(entity, 42u, stationId: 1, 0.0);
                    accept.Execute();
                }));

            yield return new TestCaseData("not_on_station", 5u, new Action<GameContext, RecordingClientErrorSink>(
                (ctx, sink) =>
                {
                    var accept = new ContractAcceptSystem(sink, SectorAddressTestFixture.WithSector(ctx, 1));
                    var ftueCard = PlayerSessionTestFixture.MakeFtueStarterCard(contractId: 42);
                    var entity = PlayerSessionTestFixture.CreateDockedPlayerWithCards(
                        ctx, SectorAddressTestFixture.Perekrestok(1), new List<ContractCard> { ftueCard },
                        inFtue: true);
                    // The player is created docked and then switched to InFlight. The offer and
                    // cards stay valid, and only the location check fails.
                    DockingTrigger.SetState(entity, LocationState.InFlight);
                    accept.EnqueueRequest(entity, 42u, stationId: 1, 0.0);
                    accept.Execute();
                }));

            yield return new TestCaseData("contract_not_found", 5u, new Action<GameContext, RecordingClientErrorSink>(
                (ctx, sink) =>
                {
                    var accept = new ContractAcceptSystem(sink, SectorAddressTestFixture.WithSector(ctx, 1));
                    // The card list is empty, so contract 42 cannot be found in the pool.
                    var entity = PlayerSessionTestFixture.CreateDockedPlayerWithCards(
                        ctx, SectorAddressTestFixture.Perekrestok(1), new List<ContractCard>(),
                        inFtue: true);
                    accept.EnqueueRequest(entity, 42u, stationId: 1, 0.0);
                    accept.Execute();
                }));

            yield return new TestCaseData("class_locked", 5u, new Action<GameContext, RecordingClientErrorSink>(
                (ctx, sink) =>
                {
                    var accept = new ContractAcceptSystem(sink, SectorAddressTestFixture.WithSector(ctx, 1));
                    var lockedCard = PlayerSessionTestFixture.MakeFtueStarterCard(contractId: 99);
                    lockedCard.IsClassLocked = true;
                    lockedCard.ScuTotal = 64f; // CargoClass F, capacity 64 > max 16
                    // The only card has IsClassLocked set and a size of 64 SCU, so accepting it
                    // must fail on the class check.
                    var entity = PlayerSessionTestFixture.CreateDockedPlayerWithCards(
                        ctx, SectorAddressTestFixture.Perekrestok(1), new List<ContractCard> { lockedCard },
                        inFtue: true);
                    accept.EnqueueRequest(entity, 99u, stationId: 1, 0.0);
                    accept.Execute();
                }));

            yield return new TestCaseData("cargo_does_not_fit", 5u, new Action<GameContext, RecordingClientErrorSink>(
                (ctx, sink) =>
                {
                    var accept = new ContractAcceptSystem(sink, SectorAddressTestFixture.WithSector(ctx, 1));
                    var nonFtueCard = PlayerSessionTestFixture.MakeFtueStarterCard(contractId: 42);
                    // The card asks for iron_ore while the bay already holds 4 SCU of
                    // potable_water. The expected reason is that the cargo does not fit.
                    nonFtueCard.CargoTypeId = "iron_ore"; // non-delivery type
                    nonFtueCard.IsFtueStarter = false;
                    var entity = PlayerSessionTestFixture.CreateDockedPlayerWithCards(
                        ctx, SectorAddressTestFixture.Perekrestok(1), new List<ContractCard> { nonFtueCard },
                        inFtue: true,
                        bayContents: new Dictionary<string, float> { { "potable_water", 4f } });
                    accept.EnqueueRequest(entity, 42u, stationId: 1, 0.0);
                    accept.Execute();
                }));

            yield return new TestCaseData("contract_not_delivered", 7u, new Action<GameContext, RecordingClientErrorSink>(
                (ctx, sink) =>
                {
                    var resolver = SectorAddressTestFixture.WithSector(ctx, 1);
                    var complete = new ContractCompleteSystem(sink,
                        new ContractGenerationSystemStub(resolver, ALRALOR.Server.Config.ContractOfferCatalogLoader.LoadDefault(), personal: null), resolver);
                    var entity = ctx.CreateEntity();
                    entity.AddWallet(0L, 0L, 0);
                    entity.AddCargoHold(new CargoBay
                    {
                        CapacityScu = 6f,
                        Contents = new Dictionary<string, float> { { "potable_water", 4f } }
                    });
                    // Cargo and amount are correct, but the entity is docked at station 99 rather
                    // than station 2 of the destination, so the contract counts as not delivered.
                    entity.AddLocationContext(LocationState.Docked, stationId: 99, 0.0);
                    entity.AddActiveContract(42, "cargo", SectorAddressTestFixture.Perekrestok(1),
                        SectorAddressTestFixture.Perekrestok(2), "potable_water", 4f, 380L, 0L,
                        0.0, 0.0, "E", true);
                    complete.EnqueueRequest(entity, 42u, 0.0);
                    complete.Execute();
                }));

            yield return new TestCaseData("contract_not_delivered", 7u, new Action<GameContext, RecordingClientErrorSink>(
                (ctx, sink) =>
                {
                    var resolver = SectorAddressTestFixture.WithSector(ctx, 1);
                    var complete = new ContractCompleteSystem(sink,
                        new ContractGenerationSystemStub(resolver, ALRALOR.Server.Config.ContractOfferCatalogLoader.LoadDefault(), personal: null), resolver);
                    var entity = ctx.CreateEntity();
                    entity.AddWallet(0L, 0L, 0);
                    entity.AddCargoHold(new CargoBay
                    {
                        CapacityScu = 6f,
                        Contents = new Dictionary<string, float> { { "potable_water", 3.9f } }  // < required 4
                    });
                    entity.AddLocationContext(LocationState.Docked, stationId: 2, 0.0);
                    entity.AddActiveContract(42, "cargo", SectorAddressTestFixture.Perekrestok(1),
                        SectorAddressTestFixture.Perekrestok(2), "potable_water", 4f, 380L, 0L,
                        0.0, 0.0, "E", true);
                    complete.EnqueueRequest(entity, 42u, 0.0);
                    complete.Execute();
                }));

            yield return new TestCaseData("no_active_contract", 7u, new Action<GameContext, RecordingClientErrorSink>(
                (ctx, sink) =>
                {
                    var resolver = SectorAddressTestFixture.WithSector(ctx, 1);
                    var complete = new ContractCompleteSystem(sink,
                        new ContractGenerationSystemStub(resolver, ALRALOR.Server.Config.ContractOfferCatalogLoader.LoadDefault(), personal: null), resolver);
                    var entity = ctx.CreateEntity();
                    entity.AddWallet(0L, 0L, 0);
                    // An empty bay and no ActiveContract component. A Deliver request for 42 has
                    // nothing to complete.
                    entity.AddCargoHold(new CargoBay { CapacityScu = 6f, Contents = new Dictionary<string, float> { } });
                    entity.AddLocationContext(LocationState.Docked, stationId: 2, 0.0);
                    // No ActiveContract
                    complete.EnqueueRequest(entity, 42u, 0.0);
                    complete.Execute();
                }));

            yield return new TestCaseData("no_matching_active_contract", 6u, new Action<GameContext, RecordingClientErrorSink>(
                (ctx, sink) =>
                {
                    // ContractAbandonSystem is built with the sink only, with no resolver or
                    // generation stub.
                    var abandon = new ContractAbandonSystem(sink);
                    var entity = ctx.CreateEntity();
                    entity.AddWallet(0L, 0L, 0);
                    entity.AddCargoHold(new CargoBay { CapacityScu = 6f, Contents = new Dictionary<string, float> { } });
                    entity.AddLocationContext(LocationState.Docked, stationId: 1, 0.0);
                    // No ActiveContract; queue Abandon for unknown ContractId
                    abandon.EnqueueRequest(entity, 42u);
                    abandon.Execute();
                }));
        }
    }
}
