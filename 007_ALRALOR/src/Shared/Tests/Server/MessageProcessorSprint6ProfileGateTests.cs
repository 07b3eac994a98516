/*
 * These NUnit tests check the profile gate in MessageProcessor. Outside the personal profile, five
 * sprint-6 client commands must be stopped before routing, and GatePreviewAck plus non-project
 * SelectTarget must pass. Inside the personal profile, all six must reach their handlers. Each
 * test builds a processor over a fresh server, connection manager, world and capturing logger from
 * Setup. It registers an accepted client linked to a player entity, then pushes serialized
 * messages through Send, which queues and then dispatches them. Outcomes are judged by counting
 * log lines that contain marker substrings and by reading player entity components; rejection
 * records must also be throttled and must not quote the message payload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Google.Protobuf;
using NUnit.Framework;
using ALRALOR.Server.Network;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.Network;
using ALRALOR.Shared.Proto;
using ALRALOR.Shared.Tests.Helpers;

namespace ALRALOR.Shared.Tests.Server;

/// <summary>
/// Setup rebuilds every field before each test, so log line counts and world entities start empty
/// each time and the tests do not depend on each other's order.
/// </summary>
[TestFixture]
public class MessageProcessorSprint6ProfileGateTests
{
    // команды спринта 6
    private static readonly ClientMessageProto.MessageOneofCase[] Sprint6Messages =
    {
        ClientMessageProto.MessageOneofCase.SetCurrentProject,
        ClientMessageProto.MessageOneofCase.ContributeToProject,
        ClientMessageProto.MessageOneofCase.LaunchProject,
        ClientMessageProto.MessageOneofCase.GatePreviewAck,
        ClientMessageProto.MessageOneofCase.SelectTarget,
        ClientMessageProto.MessageOneofCase.InspectObject,
    };

    // GatePreviewAck профильным гейтом не отсекается: вне личного профиля
    // он обязан дойти до своего обработчика.
    private static readonly ClientMessageProto.MessageOneofCase[] ProfileGatedMessages = Sprint6Messages
        .Where(kind => kind != ClientMessageProto.MessageOneofCase.GatePreviewAck)
        .ToArray();

    /// <summary>
    /// SetupPlayer registers a restoration project under this id, so project lookups in
    /// SetCurrentProject, ContributeToProject, LaunchProject and project-kind SelectTarget succeed.
    /// </summary>
    private const int KnownProjectId = 7;

    /// <summary>
    /// The tests treat this text as the router's default-branch record: a count of zero means the
    /// message was either stopped earlier or handled by a named case.
    /// </summary>
    private const string RouterReachedMarker = "Unknown message type";
    /// <summary>
    /// The profile gate writes this record when it stops a command; it is the only evidence that
    /// tells a gate rejection apart from a message that never arrived.
    /// </summary>
    private const string ProfileRejectedMarker = "Команда спринта 6 отклонена";
    /// <summary>
    /// The handlers write the next four markers, so finding one proves that dispatch reached that
    /// handler and was not stopped at the gate.
    /// </summary>
    private const string InspectHandlerMarker = "InspectObject отклонён";
    private const string GatePreviewAckHandlerMarker = "GatePreviewAck отклонён";
    private const string ContributeHandlerMarker = "requestKind=11";
    private const string LaunchHandlerMarker = "requestKind=12";

    /// <summary>
    /// These are assigned in Setup before any test runs, which is why they are declared with null!.
    /// </summary>
    private UdpServer _udpServer = null!;
    private ConnectionManager _connectionManager = null!;
    private GameWorld _gameWorld = null!;
    private CapturingLogger<MessageProcessor> _logger = null!;

    [SetUp]
    public void Setup()
    {
        _udpServer = new UdpServer(0, new CapturingLogger<UdpServer>(), IPAddress.Loopback);
        _connectionManager = new ConnectionManager(new CapturingLogger<ConnectionManager>(), null, null);
        _gameWorld = new GameWorld(5000f, 1f / 60f, enableCollisions: true);
        _logger = new CapturingLogger<MessageProcessor>();
    }

    [TearDown]
    public void TearDown()
    {
        _udpServer.Dispose();
        // Both the server and the world are released here so that the next test's Setup starts
        // from nothing.
        _gameWorld.TearDown();
    }

    /// <summary>
    /// Only the profile flag differs between tests; every other constructor argument stays fixed so
    /// that any difference in outcome comes from the gate.
    /// </summary>
    private MessageProcessor CreateProcessor(bool isPersonalProfile)
    {
        return new MessageProcessor(
            _logger, _connectionManager, _gameWorld, _udpServer,
            allowRestart: false,
            inboundQueueCapacity: 4096,
            worldManager: null,
            false, // freeFlyCheatActive
            isPersonalProfile: isPersonalProfile);
    }

    /// <summary>
    /// Callers pass distinct ports so that each test case uses its own endpoint.
    /// </summary>
    private (GameEntity Entity, IPEndPoint Endpoint) SetupPlayer(int port)
    {
        var endpoint = new IPEndPoint(IPAddress.Parse("127.0.0.1"), port);
        // The entity is created before the connection is registered so that its creationIndex is
        // available for the EntityId link below.
        var entity = _gameWorld.CreatePlayerEntity(clientId: 1);
        // проект с известным id,
        // чтобы SetCurrentProject и SelectTarget(TargetKindProject) не отсекались на поиске
        // проекта.
        entity.AddRestorationProjects(
            new System.Collections.Generic.List<RestorationProjectEntry>
            {
                RestorationTestData.PlayerEntry(KnownProjectId, "test_object", RestorationObjectKind.Station, 0,
                    System.Array.Empty<RestorationRequirementEntry>()),
            },
            currentProjectId: 0);
        // UpdateClient creates the connection record for the endpoint, and setting IsAccepted
        // marks it as past the handshake; the handshake test relies on the opposite case, where no
        // such record exists.
        var client = _connectionManager.UpdateClient(endpoint);
        client.IsAccepted = true;
        // Storing creationIndex + 1 links this connection to the entity created above, so handler
        // effects such as setting a target land on that entity.
        client.EntityId = (uint)(entity.creationIndex + 1);
        return (entity, endpoint);
    }

    /// <summary>Сообщение спринта 6 с параметрами, валидными для обработчика.</summary>
    private static ClientMessageProto BuildSprint6Message(ClientMessageProto.MessageOneofCase kind) =>
        kind switch
        {
            ClientMessageProto.MessageOneofCase.SetCurrentProject => new ClientMessageProto
            {
                SetCurrentProject = new SetCurrentProjectRequestProto { ProjectId = KnownProjectId },
            },
            ClientMessageProto.MessageOneofCase.ContributeToProject => new ClientMessageProto
            {
                ContributeToProject = new ContributeToProjectRequestProto
                {
                    ProjectId = KnownProjectId,
                    ResourceId = "credits",
                    Amount = 100,
                },
            },
            ClientMessageProto.MessageOneofCase.LaunchProject => new ClientMessageProto
            {
                LaunchProject = new LaunchProjectRequestProto { ProjectId = KnownProjectId },
            },
            ClientMessageProto.MessageOneofCase.GatePreviewAck => new ClientMessageProto
            {
                GatePreviewAck = new GatePreviewAcknowledgeProto { JumpPointId = 1, DestinationSectorId = 2 },
            },
            ClientMessageProto.MessageOneofCase.SelectTarget => new ClientMessageProto
            {
                SelectTarget = new SelectTargetRequestProto
                {
                    Kind = TargetKindProto.TargetKindProject,
                    ProjectId = KnownProjectId,
                },
            },
            ClientMessageProto.MessageOneofCase.InspectObject => new ClientMessageProto
            {
                InspectObject = new InspectObjectRequestProto { LogicalObjectId = "gate_severny_north" },
            },
            _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "тег не входит в перечень команд спринта 6"),
        };

    /// <summary>
    /// Доводит сообщение до диспетчеризации: ProcessMessage ставит его в очередь,
    /// а обработчики исполняются в UpdateAsync.
    /// </summary>
    private async Task Send(MessageProcessor processor, IPEndPoint endpoint, ClientMessageProto message)
    {
        // Serializing to protobuf bytes makes the processor parse the message exactly as it would
        // parse a datagram from the network.
        var data = message.ToByteArray();
        await processor.ProcessMessage(data, endpoint);
        // Handlers run only inside UpdateAsync, so without this call every log count would stay at
        // zero. Because each Send drains the queue, no more than one message waits in the queue at
        // a time.
        await processor.UpdateAsync();
    }

    /// <summary>
    /// This runs once for each of the five gated kinds; GatePreviewAck is left out because it has
    /// its own test below.
    /// </summary>
    [Test]
    public async Task Sprint6Message_OutsidePersonalProfile_DoesNotReachRouter(
        [ValueSource(nameof(ProfileGatedMessages))] ClientMessageProto.MessageOneofCase kind)
    {
        // Вне личного профиля гейт отсекает команду.
        var processor = CreateProcessor(isPersonalProfile: false);
        // Adding the enum value to the base port gives each case its own port, for example base +
        // 3 for one kind and base + 5 for another.
        var (entity, endpoint) = SetupPlayer(13100 + (int)kind);

        await Send(processor, endpoint, BuildSprint6Message(kind));

        // Сам-гард записал отказ — иначе причину нельзя отличить от «сообщение не доехало»
        Assert.That(_logger.CountLinesContaining(ProfileRejectedMarker), Is.EqualTo(1),
            $"тег {kind}: отказ обязан быть записан гардом маршрутизатора. Лог: {_logger.Dump()}");
        // ...и switch его не увидел: отсечение стоит до маршрутизатора
        Assert.That(_logger.CountLinesContaining(RouterReachedMarker), Is.EqualTo(0),
            $"тег {kind}: switch НЕ достигнут — отсечение стоит до него. Лог: {_logger.Dump()}");
        // ...и состояние игрока не изменилось: ни цели, ни грязного флага сессии
        Assert.That(entity.hasCurrentTarget, Is.False, $"тег {kind}: состояние игрока не изменилось");
        // The session-dirty flag must stay unset, showing that no handler ran that would change
        // the player's state.
        Assert.That(entity.hasIsPlayerSessionDirty, Is.False, $"тег {kind}: сессия не помечена грязной");
    }

    /// <summary>
    /// GatePreviewAck is exempt from the gate. Here no preview is pending, so the handler refuses,
    /// and that refusal record is the proof that the handler was reached.
    /// </summary>
    [Test]
    public async Task GatePreviewAck_OutsidePersonalProfile_ReachesItsHandler()
    {
        var processor = CreateProcessor(isPersonalProfile: false);
        var (_, endpoint) = SetupPlayer(13500);

        await Send(processor, endpoint, BuildSprint6Message(ClientMessageProto.MessageOneofCase.GatePreviewAck));

        Assert.That(_logger.CountLinesContaining(ProfileRejectedMarker), Is.Zero,
            $"профильного отказа нет — тег 13 открыт вне personal. Лог: {_logger.Dump()}");
        Assert.That(_logger.CountLinesContaining(GatePreviewAckHandlerMarker), Is.EqualTo(1),
            $"обработчик подтверждения достигнут. Лог: {_logger.Dump()}");
        Assert.That(_logger.CountLinesContaining(RouterReachedMarker), Is.Zero,
            $"до ветки default дело не дошло. Лог: {_logger.Dump()}");
    }

    /// <summary>
    /// These two kinds show that the SelectTarget gate looks at the requested Kind: only project
    /// targets are gated, so contract and none targets must pass even outside the personal profile.
    /// </summary>
    [TestCase(TargetKindProto.TargetKindContract)]
    [TestCase(TargetKindProto.TargetKindNone)]
    public async Task SelectTargetContractOrNone_OutsidePersonalProfile_PassesGate(TargetKindProto kind)
    {
        var processor = CreateProcessor(isPersonalProfile: false);
        // An active contract with id 42 is added because the handler rejects a contract target
        // that does not point to an existing contract.
        var (entity, endpoint) = SetupPlayer(13400 + (int)kind);
        // цель нового вида обязана указывать на реальный договор — иначе обработчик отказывает
        entity.AddActiveContract(contractId: 42, type: "cargo",
            origin: new StationAddress(0, 1), destination: new StationAddress(0, 2),
            cargoTypeId: "potable_water", scuTotal: 4f, reward: 380, deposit: 0,
            0d, 0d, "E", false);

        await Send(processor, endpoint, new ClientMessageProto
        {
            SelectTarget = new SelectTargetRequestProto { Kind = kind, ContractId = 42 },
        });

        Assert.That(_logger.CountLinesContaining(ProfileRejectedMarker), Is.Zero,
            $"вид {kind}: профильного отказа нет. Лог: {_logger.Dump()}");
        Assert.That(entity.hasCurrentTarget, Is.True,
            $"вид {kind}: обработчик достигнут и сменил цель");
        // The cast compares the proto kind with the component kind by their numeric values, which
        // assumes the two enums use the same numbers.
        Assert.That(entity.currentTarget.Kind, Is.EqualTo((TargetKind)kind));
        // ProjectId stays zero because the request carried only a ContractId, so no project became
        // the target.
        Assert.That(entity.currentTarget.ProjectId, Is.Zero, "проект целью не стал");
    }

    /// <summary>
    /// All six kinds run here, including GatePreviewAck, because in the personal profile no command
    /// may be refused by the gate.
    /// </summary>
    [Test]
    public async Task Sprint6Message_InsidePersonalProfile_ReachesRouter(
        [ValueSource(nameof(Sprint6Messages))] ClientMessageProto.MessageOneofCase kind)
    {
        // В личном профиле команды спринта 6 обязаны дойти до своих обработчиков.
        var processor = CreateProcessor(isPersonalProfile: true);
        var (entity, endpoint) = SetupPlayer(13200 + (int)kind);

        await Send(processor, endpoint, BuildSprint6Message(kind));

        Assert.That(_logger.CountLinesContaining(ProfileRejectedMarker), Is.EqualTo(0),
            $"тег {kind}: в личном профиле профильного отказа быть не должно. Лог: {_logger.Dump()}");

        // The evidence differs by kind: some handlers change entity state, while others only write
        // a record that proves they were reached.
        switch (kind)
        {
            // Both commands name project 7, so in either case a successful handler leaves a
            // current target pointing at KnownProjectId.
            case ClientMessageProto.MessageOneofCase.SetCurrentProject:
            case ClientMessageProto.MessageOneofCase.SelectTarget:
                // команда меняет состояние игрока — наблюдаемое поведение в личном профиле
                Assert.That(entity.hasCurrentTarget, Is.True,
                    $"тег {kind}: в личном профиле команда меняет состояние");
                Assert.That(entity.currentTarget.ProjectId, Is.EqualTo(KnownProjectId));
                break;
            // The inspect handler rejects the sample object id, and its rejection record is the
            // proof that the handler ran.
            case ClientMessageProto.MessageOneofCase.InspectObject:
                // запись обработчика тега 14 — пруф достижения
                Assert.That(_logger.CountLinesContaining(InspectHandlerMarker), Is.EqualTo(1),
                    $"тег {kind}: обработчик осмотра достигнут. Лог: {_logger.Dump()}");
                Assert.That(_logger.CountLinesContaining(RouterReachedMarker), Is.EqualTo(0),
                    $"тег {kind}: до ветки default дело не дошло. Лог: {_logger.Dump()}");
                break;
            // The handler's record carrying the marker for this request kind proves that dispatch
            // reached the contribution handler.
            case ClientMessageProto.MessageOneofCase.ContributeToProject:
                // запись обработчика вклада (requestKind=11) — пруф достижения
                Assert.That(_logger.CountLinesContaining(ContributeHandlerMarker), Is.EqualTo(1),
                    $"тег {kind}: обработчик вклада достигнут. Лог: {_logger.Dump()}");
                Assert.That(_logger.CountLinesContaining(RouterReachedMarker), Is.Zero);
                break;
            // Likewise, the launch handler's record with its own request-kind marker proves that
            // it was reached.
            case ClientMessageProto.MessageOneofCase.LaunchProject:
                // запись обработчика запуска (requestKind=12) — пруф достижения
                Assert.That(_logger.CountLinesContaining(LaunchHandlerMarker), Is.EqualTo(1),
                    $"тег {kind}: обработчик запуска достигнут. Лог: {_logger.Dump()}");
                Assert.That(_logger.CountLinesContaining(RouterReachedMarker), Is.Zero);
                break;
            // In the personal profile GatePreviewAck behaves the same as outside it: with no
            // pending preview, the handler refuses.
            case ClientMessageProto.MessageOneofCase.GatePreviewAck:
                // без идущего предъявления обработчик отказывает;
                // запись этого отказа и есть пруф достижения switch'а.
                Assert.That(_logger.CountLinesContaining(GatePreviewAckHandlerMarker), Is.EqualTo(1),
                    $"тег {kind}: обработчик подтверждения достигнут. Лог: {_logger.Dump()}");
                Assert.That(_logger.CountLinesContaining(RouterReachedMarker), Is.EqualTo(0),
                    $"тег {kind}: до ветки default дело не дошло. Лог: {_logger.Dump()}");
                break;
            // Failing here forces anyone who adds a kind to Sprint6Messages to add an evidence
            // branch for it at the same time.
            default:
                // каждый кейс спринта обязан иметь ветку с наблюдаемым обработчиком
                Assert.Fail($"тег {kind}: у кейса нет ветки с наблюдаемым обработчика — добавь её вместе с тегом");
                break;
        }
    }

    /// <summary>
    /// Trace: the first rejection is recorded at once (count 1); after 99 more, for a total of 100,
    /// the count is still 1; after 901 more, for a total of 1001, it becomes 2. This matches one
    /// record for the first rejection and then one more at the 1001st.
    /// </summary>
    [Test]
    public async Task AcknowledgeRejectionRecord_IsThrottled()
    {
        // тот же вектор, что и у отказа гейта: без порога сотня подтверждений
        // дала бы сотню строк лога. Первый отказ должен быть виден сразу.
        var processor = CreateProcessor(isPersonalProfile: true);
        var (_, endpoint) = SetupPlayer(13303);
        // The same message object is sent every time, so each call is an identical rejected
        // acknowledgement and only the throttle decides how many records appear.
        var message = BuildSprint6Message(ClientMessageProto.MessageOneofCase.GatePreviewAck);

        await Send(processor, endpoint, message);
        Assert.That(_logger.CountLinesContaining(GatePreviewAckHandlerMarker), Is.EqualTo(1),
            $"первый отказ виден сразу, до порога троттлинга. Лог: {_logger.Dump()}");

        for (var i = 0; i < 99; i++)
        {
            await Send(processor, endpoint, message);
        }

        Assert.That(_logger.CountLinesContaining(GatePreviewAckHandlerMarker), Is.EqualTo(1),
            $"сто непринятых подтверждений — одна запись (первая). Лог: {_logger.Dump()}");

        for (var i = 0; i < 901; i++)
        {
            await Send(processor, endpoint, message);
        }

        Assert.That(_logger.CountLinesContaining(GatePreviewAckHandlerMarker), Is.EqualTo(2),
            $"1001-й отказ обязан дать следующую периодическую запись. Лог: {_logger.Dump()}");
        Assert.That(_logger.CountLinesContaining(RouterReachedMarker), Is.Zero);
    }

    /// <summary>
    /// No connection is registered for this endpoint, so the handler must refuse before creating
    /// any player entity or connection record.
    /// </summary>
    [Test]
    public async Task GatePreviewAck_BeforeHandshake_IsRejectedWithoutSideEffects()
    {
        // до рукопожатия обработчик НЕ создаёт entity игрока:
        // гейт предъявления обязан отработать раньше, а состояния мира он не выдаёт.
        var processor = CreateProcessor(isPersonalProfile: true);
        var endpoint = new IPEndPoint(IPAddress.Parse("127.0.0.1"), 13304);
        // The entity count is taken before sending so that any entity the handler created would
        // show up as growth.
        var entitiesBefore = _gameWorld.GetAllEntities().Length;

        // This checks the starting assumption: no record for the endpoint exists before the send.
        Assert.That(_connectionManager.GetClient(endpoint), Is.Null, "guard: рукопожатия не было");

        await Send(processor, endpoint,
            BuildSprint6Message(ClientMessageProto.MessageOneofCase.GatePreviewAck));

        Assert.That(_logger.CountLinesContaining(GatePreviewAckHandlerMarker), Is.EqualTo(1),
            $"ровно одна запись отказа обработчика. Лог: {_logger.Dump()}");
        // Single also requires exactly one matching line, and the reason text must say that the
        // connection could not be resolved.
        Assert.That(
            _logger.Lines.Single(l => l.Contains(GatePreviewAckHandlerMarker)),
            Does.Contain("unresolved_client"),
            "причина отказа — соединение не резолвится");
        // The refusal must not create a connection record as a side effect of looking up an
        // unknown endpoint.
        Assert.That(_connectionManager.GetClient(endpoint), Is.Null,
            "отказ не заводит запись о соединении для неизвестного endpoint");
        Assert.That(_gameWorld.GetAllEntities().Length, Is.EqualTo(entitiesBefore),
            "entity игрока не создана — число entity мира не выросло");
        Assert.That(_logger.CountLinesContaining(RouterReachedMarker), Is.Zero,
            $"до ветки default дело не дошло. Лог: {_logger.Dump()}");
        Assert.That(_logger.CountLinesContaining(ProfileRejectedMarker), Is.Zero,
            "в личном профиле профильного отказа нет");
    }

    /// <summary>
    /// A unique canary string is sent as the object id, so its presence in the record would show
    /// that the payload was copied into the log.
    /// </summary>
    [Test]
    public async Task ProfileRejectionRecord_DoesNotQuoteMessagePayload()
    {
        // content-free: в запись идёт только вид тега, не содержимое сообщения
        const string Canary = "kanareyka-osmotra-obyekta-9f3c";
        var processor = CreateProcessor(isPersonalProfile: false);
        var (_, endpoint) = SetupPlayer(13301);

        await Send(processor, endpoint, new ClientMessageProto
        {
            InspectObject = new InspectObjectRequestProto { LogicalObjectId = Canary },
        });

        // Single throws unless there is exactly one gate rejection line, so this also confirms
        // that a single send gives a single record.
        var rejection = _logger.Lines.Single(l => l.Contains(ProfileRejectedMarker));
        Assert.That(rejection, Does.Not.Contain(Canary), "запись отказа процитировала содержимое сообщения");
        // The record must still name the message kind and the client, while leaving out the
        // payload.
        Assert.That(rejection, Does.Contain("InspectObject"), "вид тега в записи нужен");
        Assert.That(rejection, Does.Contain("clientId="), "идентификатор клиента в записи нужен");
    }

    /// <summary>
    /// One hundred identical project-target SelectTarget messages outside the personal profile must
    /// produce only the first rejection record, within the throttle limit.
    /// </summary>
    [Test]
    public async Task ProfileRejectionRecord_IsThrottled_NotOnePerMessage()
    {
        // без троттлинга сто отказов дали бы сто строк лога
        const int Attempts = 100;
        var processor = CreateProcessor(isPersonalProfile: false);
        var (_, endpoint) = SetupPlayer(13302);
        // Project-kind SelectTarget is used because it is among the gated kinds, so each of the
        // 100 sends is stopped at the gate.
        var message = BuildSprint6Message(ClientMessageProto.MessageOneofCase.SelectTarget);

        for (var i = 0; i < Attempts; i++)
        {
            await Send(processor, endpoint, message);
        }

        Assert.That(_logger.CountLinesContaining(ProfileRejectedMarker), Is.EqualTo(1),
            $"сто отказов — одна запись (первая). Лог: {_logger.Dump()}");
    }
}
