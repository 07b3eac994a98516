/*
 * Drives the server MessageProcessor with real protobuf datagrams over loopback UDP and checks the
 * restoration-project handlers: inspecting objects, contributing resources, launching projects and
 * choosing the current project. Each test builds a world from sector config, a player entity bound
 * to the test client's endpoint, and recording stores. It then sends requests through Send, which
 * runs ProcessMessage and then UpdateAsync. Outcomes are read from the entity's components and
 * session snapshot, from the writes the stores recorded, and from the reply datagram the client
 * receives, or must not receive within a silence window. A last group reads server sources with
 * comments and strings masked and checks that target decisions go through CanBeTarget and
 * DefaultNavigationTarget.Apply.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Google.Protobuf;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using NUnit.Framework;
using ALRALOR.Server;
using ALRALOR.Server.Config;
using ALRALOR.Server.Network;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.ECS.Serialization;
using ALRALOR.Shared.Network;
using ALRALOR.Shared.Personal;
using ALRALOR.Shared.Proto;
using ALRALOR.Shared.Restoration;
using ALRALOR.Shared.Tests.Helpers;
using ALRALOR.Shared.ECS.Systems;

namespace ALRALOR.Shared.Tests.Server;

/// <summary>
/// Проекты восстановления через обработчик сообщений сервера: осмотр, вклад,
/// запуск и текущий проект. Все ожидания — конкретные значения состояния
/// игрока, записей хранилища и ответа клиенту, не счётчики вызовов.
/// </summary>
[TestFixture]
public class MessageProcessorRestorationProjectsTests
{
    private const string CrossroadsPlatform = "crossroads_abandoned_platform";
    private const string SevernyVahta = "severny_station_vahta";
    /// <summary>
    /// Project ids of the two Crossroads gates and the abandoned platform in the combat catalog.
    /// Tests look projects up by these ids in the player's component. The platform id is also the
    /// one an inspect result must report.
    /// </summary>
    private const int CrossroadsPlatformProjectId = 3;
    private const int CrossroadsGateTianyaProjectId = 1;
    private const int CrossroadsGateBridgeportProjectId = 2;
    /// <summary>
    /// Id of the active contract SetupPlayer gives every player. Launch and target tests check that
    /// it comes through unchanged.
    /// </summary>
    private const uint HeldContractId = 42;

    /// <summary>
    /// Upper bound for awaiting an expected reply. A slower reply cancels the receive and fails the
    /// test.
    /// </summary>
    private static readonly TimeSpan ArrivalTimeout = TimeSpan.FromSeconds(15);
    /// <summary>
    /// How long AssertNoReplyAsync listens. Any datagram arriving inside this window fails the
    /// test.
    /// </summary>
    private static readonly TimeSpan SilenceWindow = TimeSpan.FromSeconds(2);

    private UdpServer _udpServer = null!;
    private ConnectionManager _connectionManager = null!;
    private GameWorld _gameWorld = null!;
    /// <summary>
    /// Null unless UseRegionWorlds ran. When it is set, CreateProcessor passes its StartWorld and
    /// TearDown cleans up all of its worlds instead of the single _gameWorld.
    /// </summary>
    private GameWorldManager? _worldManager;
    private RestorationCatalog _catalog = null!;
    /// <summary>
    /// Recording doubles. Tests read back the discovery marks and the contribution and completion
    /// writes they captured. They also set failure exceptions on them to model a durable write that
    /// does not succeed.
    /// </summary>
    private RecordingObjectDiscoveryStore _store = null!;
    private RecordingRestorationProgressStore _progressStore = null!;
    private UdpClient _client = null!;
    /// <summary>
    /// The address the server sees as the client's source. SetupPlayer registers it with the
    /// connection manager so that replies come back to _client.
    /// </summary>
    private IPEndPoint _clientEndpoint = null!;

    /// <summary>
    /// Every test gets fresh worlds, catalog, stores and sockets. Helpers later replace _gameWorld,
    /// so tests always read the field, never a copy taken here.
    /// </summary>
    [SetUp]
    public void Setup()
    {
        // The Perekrestok sector config is loaded fresh for each test, and the world is built
        // without its asteroid field.
        var config = WorldContentTestData.LoadPerekrestok();
        config.AsteroidField = null;

        // Port 0 lets the operating system pick a free port, bound to loopback only.
        _udpServer = new UdpServer(0, NullLogger<UdpServer>.Instance, IPAddress.Loopback);
        _connectionManager = new ConnectionManager(NullLogger<ConnectionManager>.Instance);
        _gameWorld = new GameWorld(config);
        // Combat catalog shared by the initializer and the processor. Its entries supply project
        // ids, requirements and the object positions PlaceAt uses.
        _catalog = RestorationTestData.CombatCatalog();
        _store = new RecordingObjectDiscoveryStore();
        _progressStore = new RecordingRestorationProgressStore();
        // NUnit reuses one fixture instance across tests. Resetting here keeps a region setup from
        // an earlier test out of this test's CreateProcessor and TearDown.
        _worldManager = null;

        // Test client bound to a free loopback port. Its local endpoint is captured so the
        // player's connection can be keyed by it.
        _client = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        _clientEndpoint = (IPEndPoint)_client.Client.LocalEndPoint!;
    }

    /// <summary>
    /// Station address whose first component is fixed at 1. It is used only to build the endpoints
    /// of the held contract.
    /// </summary>
    private static StationAddress Addr(int stationId) => new StationAddress(1, stationId);

    [TearDown]
    public void TearDown()
    {
        _client.Dispose();
        _udpServer.Dispose();
        // Only one world source is live at teardown: the single world when no manager exists,
        // otherwise every region world. UseRegionWorlds already tore down the original single
        // world, so it is not torn down twice.
        if (_worldManager == null)
        {
            _gameWorld.TearDown();
            return;
        }
        foreach (var world in _worldManager.Worlds.Values)
            world.TearDown();
    }

    // ----- Сборка ---------------------------------------------------------------

    private MessageProcessor CreateProcessor(bool isPersonalProfile = true, ILogger<MessageProcessor>? logger = null)
        => new MessageProcessor(logger ?? NullLogger<MessageProcessor>.Instance, _connectionManager,
            _worldManager?.StartWorld ?? _gameWorld, _udpServer, worldManager: _worldManager,
            isPersonalProfile: isPersonalProfile,
            restorationCatalog: _catalog, objectDiscoveryStore: _store,
            restorationProgressStore: _progressStore,
            gateReadinessRequiresClientAck: true);

    /// <summary>
    /// Creates player entity 1 in whatever world _gameWorld points to at call time. It optionally
    /// seeds projects through RestorationProjectsInitializer, gives 5 000 credits and a held cargo
    /// contract, and binds the test client's connection to the entity. World switches must
    /// therefore happen before this call.
    /// </summary>
    private GameEntity SetupPlayer(bool withProjects = true)
    {
        var entity = _gameWorld.CreatePlayerEntity(1);
        if (withProjects)
            new RestorationProjectsInitializer(_catalog, _store, _progressStore).OnConnectionAccepted(entity);

        // Baseline balance of 5 000. Rejection tests assert it is still 5 000 to prove nothing was
        // charged.
        entity.AddWallet(5_000, 0, 0);
        entity.AddActiveContract(HeldContractId, "cargo", Addr(1), Addr(2),
            "potable_water", 4f, 380, 0, 0d, 0d, "E", false);

        var connection = _connectionManager.UpdateClient(_clientEndpoint);
        connection.IsAccepted = true;
        // EntityId is the creation index plus one, so creation index 0 maps to EntityId 1.
        // ResolveHandshakedEntity subtracts the same offset.
        connection.EntityId = (uint)(entity.creationIndex + 1);
        // The connection reports the sector id from the current world's config, so after
        // SwitchWorldToSector it reports the new id.
        connection.SectorId = _gameWorld.LocationConfig.Sector!.SectorId;
        return entity;
    }

    /// <summary>
    /// Заменяет одиночный мир мирами региона из конфигурации галактики; игрок
    /// оказывается в мире сектора <paramref name="playerSector"/>.
    /// </summary>
    private void UseRegionWorlds(int playerSector)
    {
        // The single world is torn down before it is replaced, which leaves TearDown responsible
        // only for the manager's worlds.
        _gameWorld.TearDown();
        // Galaxy config copied next to the test binaries under configs/galaxy.
        var path = Path.Combine(AppContext.BaseDirectory, "configs", "galaxy", "nachalo.json");
        _worldManager = GameWorldManager.LoadFromFile(path);
        // From here on, _gameWorld is the manager's world for playerSector, so SetupPlayer creates
        // the player there. CreateProcessor still hands the processor the manager's StartWorld.
        _gameWorld = _worldManager.GetWorld(playerSector);
    }

    /// <summary>
    /// Ставит состояние ворот одинаково в конфигурации сектора и в
    /// рантайм-компоненте.
    /// </summary>
    private static void SetGateState(GameWorld world, int gateId,
        GateCondition condition, bool active)
    {
        // Single throws if the gate id is missing or duplicated, in either the config or the
        // entity set, so a wrong id fails at once.
        var authored = world.LocationConfig.Sector!.JumpPoints
            .Single(gate => gate.JumpPointId == gateId);
        JumpPointComponent live = world.Context.GetEntities()
            .Where(entity => entity.hasJumpPoint)
            .Single(entity => entity.jumpPoint.JumpPointId == gateId)
            .jumpPoint;
        // Both copies get the same values, so code that reads either the authored config or the
        // live component sees one state.
        authored.Condition = live.Condition = condition;
        authored.IsActive = live.IsActive = active;
    }

    /// <summary>
    /// Ворота работают в ОБОИХ экземплярах: и в конфигурации сектора, и в
    /// рантайм-компоненте.
    /// </summary>
    private static void AssertGateOperational(GameWorld world, int gateId)
    {
        // A gate counts as restored only when both the authored config and the live component are
        // operational and active. Checking one copy alone could pass while the other is still
        // stale.
        var authored = world.LocationConfig.Sector!.JumpPoints
            .Single(gate => gate.JumpPointId == gateId);
        JumpPointComponent live = world.Context.GetEntities()
            .Where(entity => entity.hasJumpPoint)
            .Single(entity => entity.jumpPoint.JumpPointId == gateId)
            .jumpPoint;
        Assert.Multiple(() =>
        {
            Assert.That(authored.Condition, Is.EqualTo(GateCondition.operational));
            Assert.That(authored.IsActive, Is.True);
            Assert.That(live.Condition, Is.EqualTo(GateCondition.operational));
            Assert.That(live.IsActive, Is.True);
        });
    }

    /// <summary>
    /// Заменяет мир сервера миром Перекрёстка с другим номером сектора.
    /// </summary>
    private void SwitchWorldToSector(int sectorId)
    {
        // Only the sector id changes and the content stays Perekrestok. This lets a test stand the
        // player in sector 2, 3 or 4 and reach that sector's catalog objects at their catalog
        // positions.
        var config = WorldContentTestData.LoadPerekrestok();
        config.AsteroidField = null;
        config.Sector!.SectorId = sectorId;
        // Must run before SetupPlayer and CreateProcessor, because both use _gameWorld as it is at
        // call time.
        _gameWorld.TearDown();
        _gameWorld = new GameWorld(config);
    }

    /// <summary>Ставит корабль рядом с объектом проекта: каталог — источник координат.</summary>
    private void PlaceAt(GameEntity entity, string logicalObjectId, float offset_m = 0f)
    {
        // The catalog is the only source of positions, so an unknown logical id fails here rather
        // than leaving the ship somewhere arbitrary.
        Assert.That(_catalog.TryGetByLogicalObjectId(logicalObjectId, out var record), Is.True);
        // The offset moves the ship along X only, so it equals the distance to the object. An
        // offset of 5000 lands exactly on the interaction boundary and 5001 lands one metre past
        // it.
        entity.ReplaceTransform2D(new ALRALOR.Shared.Math.Vector2(record!.Position.X + offset_m, record.Position.Y), 0f);
    }

    /// <summary>
    /// Runs the handler and then one update before returning, so state assertions made right after
    /// Send see the processed result. Replies are read separately from _client.
    /// </summary>
    private async Task Send(MessageProcessor processor, ClientMessageProto message)
    {
        // The request is serialized exactly as a client would send it, so the processor's parsing
        // path is part of every test.
        await processor.ProcessMessage(message.ToByteArray(), _clientEndpoint);
        await processor.UpdateAsync();
    }

    private Task SendInspect(MessageProcessor processor, string logicalObjectId)
        => Send(processor, new ClientMessageProto
        {
            InspectObject = new InspectObjectRequestProto { LogicalObjectId = logicalObjectId }
        });

    private Task SendSetCurrentProject(MessageProcessor processor, int projectId)
        => Send(processor, new ClientMessageProto
        {
            SetCurrentProject = new SetCurrentProjectRequestProto { ProjectId = projectId }
        });

    private Task SendContribution(MessageProcessor processor, int projectId, string resourceId, long amount)
        => Send(processor, new ClientMessageProto
        {
            ContributeToProject = new ContributeToProjectRequestProto
            { ProjectId = projectId, ResourceId = resourceId, Amount = amount }
        });

    private Task SendLaunch(MessageProcessor processor, int projectId)
        => Send(processor, new ClientMessageProto
        {
            LaunchProject = new LaunchProjectRequestProto { ProjectId = projectId }
        });

    // ----- Приём ответов --------------------------------------------------------

    private async Task<InspectObjectResultProto> ReceiveInspectResultAsync()
    {
        // If no reply comes, the token cancels the receive after ArrivalTimeout and the test fails
        // with OperationCanceledException.
        using var cts = new CancellationTokenSource(ArrivalTimeout);
        var datagram = await _client.ReceiveAsync(cts.Token);
        var message = ServerMessageProto.Parser.ParseFrom(datagram.Buffer);
        // The first datagram must be the inspect result. Any other message sent before it fails
        // this check.
        Assert.That(message.MessageCase, Is.EqualTo(ServerMessageProto.MessageOneofCase.InspectObjectResult),
            "клиенту обязан прийти именно итог осмотра");
        return message.InspectObjectResult;
    }

    private async Task<ClientErrorProto> ReceiveClientErrorAsync()
    {
        using var cts = new CancellationTokenSource(ArrivalTimeout);
        var datagram = await _client.ReceiveAsync(cts.Token);
        var message = ServerMessageProto.Parser.ParseFrom(datagram.Buffer);
        // The first datagram must be a ClientError. Its RequestKind and Reason are what the
        // rejection tests compare.
        Assert.That(message.MessageCase, Is.EqualTo(ServerMessageProto.MessageOneofCase.ClientError));
        return message.ClientError;
    }

    /// <summary>Ни одной датаграммы за окно тишины.</summary>
    private async Task AssertNoReplyAsync()
    {
        // Silence is proven by cancellation. Reaching the catch block after SilenceWindow is the
        // passing path, and any datagram that arrives is reported with its size.
        using var cts = new CancellationTokenSource(SilenceWindow);
        try
        {
            var datagram = await _client.ReceiveAsync(cts.Token);
            Assert.Fail($"ответа быть не должно, а пришло {datagram.Buffer.Length} байт");
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Reads logical object ids, not project ids, from the session snapshot, so comparisons use ids
    /// like SevernyVahta. Going through the snapshot checks what the client would be sent.
    /// </summary>
    private static List<string> ProjectIdsOf(GameEntity entity)
        => PlayerSessionSerializer.CreatePlayerSessionSnapshot(entity)
            .RestorationProjects.Select(project => project.LogicalObjectId).ToList();

    // ----- Оплата вкладом -------------------------------------------------------

    [Test]
    public async Task Contribute_CapsByFreeWalletThenByExactRemainder_WithoutOverpay()
    {
        var processor = CreateProcessor();
        var entity = SetupPlayer();
        PlaceAt(entity, "crossroads_gate_tianya");
        // The balance is 1 500 with 600 in the second wallet slot. By this test's expectations,
        // only 900 can be contributed.
        entity.ReplaceWallet(1_500, 600, 0);

        // 900 ₵ — потолок по свободному кошельку; 600 ₵ резерва не трогаются
        await SendContribution(processor, 1, "credits", 9999);

        // Worked result: the 9 999 request is capped to 900, the balance drops from 1 500 to 600,
        // and the store records the gate key with amount 900 and the 600 left afterwards.
        var project = entity.restorationProjects.Find(CrossroadsGateTianyaProjectId)!;
        Assert.Multiple(() =>
        {
            Assert.That(project.Requirements.Single().Contributed, Is.EqualTo(900));
            Assert.That(entity.wallet.CreditsBalance, Is.EqualTo(600));
            // The store tuple is the world object key, the amount, and the balance after the
            // contribution. The Tianya gate project's key is Gate(1, 2).
            Assert.That(_progressStore.Contributions.Single(),
                Is.EqualTo((WorldObjectKey.Gate(1, 2), 900L, 600L)));
        });

        // Second round: 1 000 free credits against a requirement of 1 000 that already holds 900,
        // leaving a remainder of 100. The request is cut to 100, the balance goes from 1 000 to
        // 900, and the project becomes Ready.
        entity.ReplaceWallet(1_000, 0, 0);
        // 1 000 ₵ больше остатка в 100 ₵ — вклад закрывает ровно остаток.
        await SendContribution(processor, 1, "credits", 1_000);

        Assert.Multiple(() =>
        {
            Assert.That(project.Requirements.Single().Contributed, Is.EqualTo(1_000),
                "вклад закрывает ровно остаток и не переплачивает");
            Assert.That(entity.wallet.CreditsBalance, Is.EqualTo(900));
            Assert.That(_progressStore.Contributions.Last(),
                Is.EqualTo((WorldObjectKey.Gate(1, 2), 100L, 900L)));
            Assert.That(project.ResolveState(), Is.EqualTo(RestorationProjectState.Ready));
        });
    }

    /// <summary>
    /// Вне зоны взаимодействия — отказ, состояние не изменено.
    /// </summary>
    [Test]
    public async Task Contribute_OutsideInteractionRange_IsRejectedWithoutMutation()
    {
        var processor = CreateProcessor();
        var entity = SetupPlayer();
        // At 5001 m along X the ship is one metre past the 5 000 m boundary that the inspect tests
        // probe.
        PlaceAt(entity, "crossroads_gate_tianya", offset_m: 5001f);

        await SendContribution(processor, 1, "credits", 500);

        // The error carries the rejected request kind and a stable reason string. Nothing is
        // charged, contributed or recorded.
        var error = await ReceiveClientErrorAsync();
        Assert.Multiple(() =>
        {
            Assert.That(error.RequestKind, Is.EqualTo(11u));
            Assert.That(error.Reason, Is.EqualTo("out_of_range"));
            Assert.That(entity.restorationProjects.Find(CrossroadsGateTianyaProjectId)!
                .Requirements.Single().Contributed, Is.Zero);
            Assert.That(entity.wallet.CreditsBalance, Is.EqualTo(5_000));
            Assert.That(_progressStore.Contributions, Is.Empty);
        });
    }

    [Test]
    public async Task Contribute_WhenDurableWriteFails_ReturnsSaveFailedAndLeavesMemoryUntouched()
    {
        var processor = CreateProcessor();
        var entity = SetupPlayer();
        PlaceAt(entity, "crossroads_gate_tianya");
        // The commit fails, which models a durable write error. The handler must answer
        // save_failed and leave the in-memory contribution, the balance and the dirty flag as they
        // were, so memory never runs ahead of storage.
        _progressStore.CommitFailure = new IOException("write failed");

        await SendContribution(processor, 1, "credits", 500);

        var error = await ReceiveClientErrorAsync();
        Assert.Multiple(() =>
        {
            Assert.That(error.RequestKind, Is.EqualTo(11u));
            Assert.That(error.Reason, Is.EqualTo("save_failed"));
            Assert.That(entity.restorationProjects.Find(CrossroadsGateTianyaProjectId)!
                .Requirements.Single().Contributed, Is.Zero);
            Assert.That(entity.wallet.CreditsBalance, Is.EqualTo(5_000));
            // A clean dirty flag means no changed session state is pending after the write that
            // did not succeed.
            Assert.That(entity.hasIsPlayerSessionDirty, Is.False);
        });
    }

    // ----- Запуск ---------------------------------------------------------------

    [Test]
    public async Task Launch_BeforeReady_IsRejected_ThenReadyLaunchPersistsActivatesAndEmits()
    {
        var processor = CreateProcessor();
        var entity = SetupPlayer();
        PlaceAt(entity, "crossroads_gate_tianya");

        // Ворота выведены из строя и в конфигурации, и в рантайм-компоненте.
        var gateConfig = _gameWorld.LocationConfig.Sector!.JumpPoints
            .Single(gate => gate.JumpPointId == CrossroadsGateBridgeportProjectId);
        // The config copy and the live JumpPointComponent are set separately, as SetGateState
        // does, and a launch has to bring both back. The gate picked is local id 2, the id in the
        // project's key Gate(1, 2).
        gateConfig.Condition = GateCondition.wrecked;
        gateConfig.IsActive = false;
        var liveGate = _gameWorld.Context.GetEntities()
            .Where(gate => gate.hasJumpPoint)
            .Single(gate => gate.jumpPoint.JumpPointId == CrossroadsGateBridgeportProjectId)
            .jumpPoint;
        liveGate.Condition = GateCondition.wrecked;
        liveGate.IsActive = false;

        RestorationCatalogEntry? launched = null;
        // Captures the catalog entry the processor raises on a successful launch. It stays null
        // while launches are rejected.
        processor.RestorationProjectLaunched += entry => launched = entry;

        // The first launch, with nothing contributed, must be rejected as not_ready with no
        // completion written and no event raised.
        await SendLaunch(processor, 1);
        var error = await ReceiveClientErrorAsync();
        Assert.That(error.RequestKind, Is.EqualTo(12u));
        Assert.That(error.Reason, Is.EqualTo("not_ready"));
        Assert.That(_progressStore.Completions, Is.Empty);
        Assert.That(launched, Is.Null);

        // Полный вклад делает проект готовым к запуску.
        entity.restorationProjects.Find(1)!.Requirements.Single().Contributed = 1_000;
        // The requirement was filled directly on the component, bypassing the contribution
        // handler, so only the launch path is under test here.
        await SendLaunch(processor, 1);

        var project = entity.restorationProjects.Find(1)!;
        Assert.Multiple(() =>
        {
            Assert.That(project.IsCompleted, Is.True);
            Assert.That(project.ResolveState(), Is.EqualTo(RestorationProjectState.Completed));
            // The completion is stored under the project's gate key, together with the condition
            // the gate moves to.
            Assert.That(_progressStore.Completions.Single(),
                Is.EqualTo((WorldObjectKey.Gate(1, 2), GateCondition.operational)));
            Assert.That(liveGate.Condition, Is.EqualTo(GateCondition.operational));
            Assert.That(liveGate.IsActive, Is.True);
            Assert.That(launched, Is.Not.Null);
            Assert.That(launched!.ProjectId, Is.EqualTo(CrossroadsGateTianyaProjectId));
        });
    }

    /// <summary>
    /// Runs both at the gate and past the range boundary, so the failed-write behaviour is checked
    /// whether or not distance matters for a launch.
    /// </summary>
    [TestCase(0f)]
    [TestCase(5001f)]
    public async Task Launch_WhenDurableWriteFails_DoesNotCompleteActivateOrEmit(float offset)
    {
        var processor = CreateProcessor();
        var entity = SetupPlayer();
        PlaceAt(entity, "crossroads_gate_tianya", offset);
        var project = entity.restorationProjects.Find(1)!;
        project.Requirements.Single().Contributed = 1_000;
        var gateConfig = _gameWorld.LocationConfig.Sector!.JumpPoints
            .Single(gate => gate.JumpPointId == CrossroadsGateBridgeportProjectId);
        gateConfig.Condition = GateCondition.wrecked;
        gateConfig.IsActive = false;
        var liveGate = _gameWorld.Context.GetEntities()
            .Where(gate => gate.hasJumpPoint)
            .Single(gate => gate.jumpPoint.JumpPointId == CrossroadsGateBridgeportProjectId)
            .jumpPoint;
        liveGate.Condition = GateCondition.wrecked;
        liveGate.IsActive = false;
        // The commit fails after readiness is met. Any change made before the write would
        // therefore show up in the assertions below.
        _progressStore.CommitFailure = new IOException("write failed");
        int events = 0;
        processor.RestorationProjectLaunched += _ => events++;

        await SendLaunch(processor, 1);

        var error = await ReceiveClientErrorAsync();
        Assert.Multiple(() =>
        {
            Assert.That(error.Reason, Is.EqualTo("save_failed"));
            Assert.That(project.IsCompleted, Is.False);
            // The store's own record for the gate key must also stay incomplete, not only the
            // entity's copy.
            Assert.That(_progressStore.GetProgress(WorldObjectKey.Gate(1, 2)).Completed, Is.False);
            Assert.That(entity.wallet.CreditsBalance, Is.EqualTo(5_000));
            Assert.That(liveGate.Condition, Is.Not.EqualTo(GateCondition.operational));
            Assert.That(events, Is.Zero);
            Assert.That(entity.hasIsPlayerSessionDirty, Is.False);
        });
    }

    /// <summary>
    /// Three placements: in sector 1 at the gate, in sector 1 far from it, and in sector 2 at the
    /// gate's catalog position. The ready project must launch in all three.
    /// </summary>
    [TestCase(1, 0f)]
    [TestCase(1, 5001f)]
    [TestCase(2, 0f)]
    public async Task Launch_Ready_NearFarOrOtherSector_CompletesBothGateEndsExactlyOnce(int playerSector, float offset)
    {
        // Region worlds load before the processor and the player, so both use the manager's
        // worlds.
        UseRegionWorlds(playerSector);
        var processor = CreateProcessor();
        var entity = SetupPlayer();
        PlaceAt(entity, "crossroads_gate_tianya", offset);
        var project = entity.restorationProjects.Find(CrossroadsGateTianyaProjectId)!;
        var requirement = project.Requirements.Single();
        // Guards the numbers this test relies on: the Tianya requirement is 1 000, and the next
        // line fills it to exactly that.
        Assert.That(requirement.Required, Is.EqualTo(1_000),
            "Требование боевого каталога Tianya (решение оператора 2026-10-15).");
        requirement.Contributed = requirement.Required;
        // Оба конца ворот выведены из строя до запуска.
        SetGateState(_worldManager!.GetWorld(1), 2, GateCondition.wrecked, active: false);
        // Both ends of the gate pair are wrecked: local gate 2 in sector 1, which is the project's
        // key Gate(1, 2), and local gate 1 in sector 3. The launch must restore both worlds.
        SetGateState(_worldManager.GetWorld(3), 1, GateCondition.wrecked, active: false);
        int events = 0;
        // The handler checks the store from inside the event. The durable completion must already
        // exist when the event fires, so listeners never see a launch that was not committed.
        processor.RestorationProjectLaunched += entry =>
        {
            events++;
            Assert.That(entry.ProjectId, Is.EqualTo(project.ProjectId));
            Assert.That(_progressStore.GetProgress(entry.WorldObjectKey).Completed, Is.True,
                "Событие запуска приходит только после успешного durable completion.");
        };

        await SendLaunch(processor, project.ProjectId);

        Assert.That(project.IsCompleted, Is.True,
            "READY проект владельца запускается независимо от расстояния и текущего сектора.");
        AssertGateOperational(_worldManager!.GetWorld(1), 2);
        AssertGateOperational(_worldManager.GetWorld(3), 1);

        // A second launch of the completed project must be a no-op: still one completion and one
        // event, with the wallet, contract and requirement unchanged.
        await SendLaunch(processor, project.ProjectId);
        Assert.Multiple(() =>
        {
            Assert.That(_progressStore.Completions, Has.Count.EqualTo(1),
                "Повтор не пишет completion второй раз.");
            Assert.That(events, Is.EqualTo(1));
            Assert.That(entity.wallet.CreditsBalance, Is.EqualTo(5_000),
                "Запуск не вводит повторную оплату или новую выплату.");
            Assert.That(entity.activeContract.ContractId, Is.EqualTo(HeldContractId));
            Assert.That(requirement.Contributed, Is.EqualTo(requirement.Required));
            Assert.That(project.ResolveState(), Is.EqualTo(RestorationProjectState.Completed));
        });
    }

    /// <summary>
    /// Covers the Tianya gate project and the platform project, each with whatever requirements the
    /// catalog gives it.
    /// </summary>
    [TestCase(1)]
    [TestCase(3)]
    public async Task Launch_Remote_IncompleteOrUnavailableRequirements_IsRejected(int projectId)
    {
        var processor = CreateProcessor();
        var entity = SetupPlayer();
        var project = entity.restorationProjects.Find(projectId)!;
        // The ship is placed past the boundary, but launch readiness alone is what the expected
        // rejection depends on.
        PlaceAt(entity, project.LogicalObjectId, offset_m: 5001f);
        // Requirements available in the demo stop one unit short of Required, so 1 000 becomes
        // 999. The others are filled to Required. In both cases the test expects not_ready and no
        // side effects.
        foreach (var requirement in project.Requirements)
            requirement.Contributed = requirement.AvailableInDemo ? requirement.Required - 1 : requirement.Required;

        await SendLaunch(processor, projectId);

        var error = await ReceiveClientErrorAsync();
        Assert.Multiple(() =>
        {
            Assert.That(error.Reason, Is.EqualTo("not_ready"));
            Assert.That(project.IsCompleted, Is.False);
            Assert.That(_progressStore.Completions, Is.Empty);
            Assert.That(entity.wallet.CreditsBalance, Is.EqualTo(5_000));
            Assert.That(entity.hasIsPlayerSessionDirty, Is.False);
        });
    }

    /// <summary>
    /// В одиночном мире другого сектора ворота с тем же локальным номером не
    /// являются целью запуска: completion пишется только под ключом проекта.
    /// </summary>
    [Test]
    public async Task Launch_Remote_SingleWorldDoesNotActivateUnrelatedGateWithSameLocalId()
    {
        // Builds the single world from the Severny sector file with no region manager, so only
        // sector 2's gates exist in memory.
        _gameWorld.TearDown();
        var config = SectorConfigLoader.LoadFromFile(RestorationTestData.SectorJsonPath("severny.json"));
        config.AsteroidField = null;
        _gameWorld = new GameWorld(config);
        var processor = CreateProcessor();
        var entity = SetupPlayer();
        var project = entity.restorationProjects.Find(CrossroadsGateTianyaProjectId)!;
        project.Requirements.Single().Contributed = project.Requirements.Single().Required;
        // Preconditions: the world is sector 2, and the project targets gate 2 of sector 1. This
        // world's own gate 2 therefore shares the local id but not the key.
        Assert.That(_gameWorld.LocationConfig.Sector!.SectorId, Is.EqualTo(2));
        Assert.That(project.WorldObjectKey, Is.EqualTo(WorldObjectKey.Gate(1, 2)));
        // The same-numbered local gate is wrecked first, so any wrong activation would show up as
        // operational or active.
        SetGateState(_gameWorld, 2, GateCondition.wrecked, active: false);

        await SendLaunch(processor, project.ProjectId);

        var unrelated = _gameWorld.Context.GetEntities()
            .Where(gate => gate.hasJumpPoint)
            .Single(gate => gate.jumpPoint.JumpPointId == 2)
            .jumpPoint;
        Assert.Multiple(() =>
        {
            Assert.That(project.IsCompleted, Is.True,
                "Удалённый completion сохраняется для целевого сектора.");
            // The completion lands under Gate(1, 2) and not under Gate(2, 2).
            Assert.That(_progressStore.GetProgress(WorldObjectKey.Gate(1, 2)).Completed, Is.True);
            Assert.That(_progressStore.GetProgress(WorldObjectKey.Gate(2, 2)).Completed, Is.False);
            Assert.That(unrelated.IsActive, Is.False,
                "Совпадение local ID другого сектора не делает ворота целью запуска.");
            Assert.That(unrelated.Condition, Is.EqualTo(GateCondition.wrecked));
            Assert.That(_gameWorld.LocationConfig.Sector.JumpPoints.Single(gate => gate.JumpPointId == 2).IsActive,
                Is.False);
        });
    }

    [Test]
    public async Task Launch_Remote_ProjectKnownOnlyToOtherPlayer_IsRejected()
    {
        var processor = CreateProcessor();
        var entity = SetupPlayer();
        // Removes project 1 from the sender's list only.
        entity.restorationProjects.Projects.RemoveAll(project => project.ProjectId == CrossroadsGateTianyaProjectId);

        // A second player entity holds a ready copy of project 1. Because the connection is bound
        // to the first player, the launch must be judged against the sender's own list.
        var otherEntity = _gameWorld.CreatePlayerEntity(2);
        new RestorationProjectsInitializer(_catalog, _store, _progressStore).OnConnectionAccepted(otherEntity);
        var otherProject = otherEntity.restorationProjects.Find(CrossroadsGateTianyaProjectId)!;
        otherProject.Requirements.Single().Contributed = otherProject.Requirements.Single().Required;

        await SendLaunch(processor, CrossroadsGateTianyaProjectId);

        var error = await ReceiveClientErrorAsync();
        Assert.Multiple(() =>
        {
            Assert.That(error.Reason, Is.EqualTo("unknown_project"));
            Assert.That(otherProject.IsCompleted, Is.False);
            Assert.That(_progressStore.Completions, Is.Empty);
            Assert.That(entity.wallet.CreditsBalance, Is.EqualTo(5_000));
            Assert.That(entity.hasIsPlayerSessionDirty, Is.False);
        });
    }

    [Test]
    public async Task Launch_Remote_OutsidePersonalProfile_IgnoresEvenReadyOwnedProject()
    {
        // With the personal profile off, the launch is ignored entirely: no state change and no
        // error reply.
        var processor = CreateProcessor(isPersonalProfile: false);
        var entity = SetupPlayer();
        var project = entity.restorationProjects.Find(CrossroadsGateTianyaProjectId)!;
        project.Requirements.Single().Contributed = project.Requirements.Single().Required;

        await SendLaunch(processor, project.ProjectId);

        Assert.That(project.IsCompleted, Is.False);
        Assert.That(_progressStore.Completions, Is.Empty);
        Assert.That(entity.wallet.CreditsBalance, Is.EqualTo(5_000));
        Assert.That(entity.hasIsPlayerSessionDirty, Is.False);
        await AssertNoReplyAsync();
    }

    // ----- Вклад требует присутствия в секторе объекта ---------------------------

    [Test]
    public async Task Contribute_FromOtherSector_StillRequiresPhysicalPresence()
    {
        // The world reports sector 2 while the ship stands at the Crossroads gate's catalog
        // position. Distance passes, so only the sector check can reject the request.
        SwitchWorldToSector(2);
        var processor = CreateProcessor();
        var entity = SetupPlayer();
        PlaceAt(entity, "crossroads_gate_tianya");

        await SendContribution(processor, 1, "credits", 500);

        var error = await ReceiveClientErrorAsync();
        Assert.Multiple(() =>
        {
            Assert.That(error.Reason, Is.EqualTo("wrong_sector"));
            Assert.That(_progressStore.Contributions, Is.Empty);
            Assert.That(entity.wallet.CreditsBalance, Is.EqualTo(5_000));
            Assert.That(entity.restorationProjects.Find(1)!.Requirements.Single().Contributed, Is.Zero);
        });
    }

    // ----- Осмотр объекта -------------------------------------------------------
    //
    // Игрок открывает проекты осмотром их объектов; первое открытие — durable-момент.
    // Отказ приходит со стабильной причиной и ничего не раскрывает.

    [Test]
    public async Task Inspect_InRangeAndSameSector_OpensProjectAndAnswersWithDetails()
    {
        var processor = CreateProcessor();
        var entity = SetupPlayer();
        // The ship stands exactly at the platform's catalog position, at zero distance.
        PlaceAt(entity, CrossroadsPlatform);

        await SendInspect(processor, CrossroadsPlatform);

        var result = await ReceiveInspectResultAsync();
        // On failure the reject reason is printed, to show why an expected success was rejected.
        Assert.That(result.Success, Is.True, $"reject_reason={result.RejectReason}");
        Assert.That(result.LogicalObjectId, Is.EqualTo(CrossroadsPlatform));
        Assert.That(result.DiscoveredProjectId, Is.EqualTo(CrossroadsPlatformProjectId));
        Assert.That(result.ObjectKind, Is.EqualTo(RestorationObjectKindProto.RestorationObjectKindPlatform));
        Assert.That(result.NameByLocale["en"], Is.EqualTo("Abandoned Platform"));
        Assert.That(result.RejectReason, Is.Empty);
    }

    [Test]
    public async Task Inspect_OfUnknownObjectInOwnSector_AddsProjectToSnapshotAndMarksDiscovered()
    {
        // Sector 2 makes the SevernyVahta object local to the player. The precondition below
        // confirms it is not among the starting projects.
        SwitchWorldToSector(2);
        var processor = CreateProcessor();
        var entity = SetupPlayer();
        Assert.That(ProjectIdsOf(entity), Does.Not.Contain(SevernyVahta),
            "предусловие: до осмотра проекта Вахты в снапшоте нет");
        PlaceAt(entity, SevernyVahta);

        await SendInspect(processor, SevernyVahta);

        var result = await ReceiveInspectResultAsync();
        Assert.That(result.Success, Is.True, $"reject_reason={result.RejectReason}");
        Assert.That(ProjectIdsOf(entity), Does.Contain(SevernyVahta),
            "после осмотра проект появляется в снапшоте");
        // MarkCalls records every discovery write attempt in order, including the ones that fail,
        // as the retry tests rely on.
        Assert.That(_store.MarkCalls, Is.EqualTo(new List<string> { SevernyVahta }),
            "признак «обнаружен» уходит в хранилище ровно один раз (durable-момент)");
        Assert.That(entity.hasIsPlayerSessionDirty, Is.True,
            "открытие проекта помечает сессию грязной — иначе клиент о нём не узнает");
    }

    /// <summary>
    /// isNewDiscovery is false for the three Crossroads objects, which the player already lists at
    /// start. It is true for the objects of sectors 2 to 4, which only inspection opens.
    /// </summary>
    [TestCase(1, "crossroads_gate_tianya", false)]
    [TestCase(1, "crossroads_gate_bridgeport", false)]
    [TestCase(1, CrossroadsPlatform, false)]
    [TestCase(2, SevernyVahta, true)]
    [TestCase(2, "severny_destroyed_fuel_station", true)]
    [TestCase(2, "severny_destroyed_dock", true)]
    [TestCase(2, "severny_destroyed_l_gates", true)]
    [TestCase(3, "tianya_destroyed_l_gates", true)]
    [TestCase(4, "bridgeport_destroyed_logistics_station", true)]
    [TestCase(4, "bridgeport_destroyed_xl_gates", true)]
    public async Task Inspect_OfEveryFrontierOneObject_OpensItsExactProject(
        int sectorId,
        string logicalObjectId,
        bool isNewDiscovery)
    {
        // Each case moves the single world into the object's sector before the player and the
        // processor are created.
        SwitchWorldToSector(sectorId);
        var processor = CreateProcessor();
        var entity = SetupPlayer();
        PlaceAt(entity, logicalObjectId);

        await SendInspect(processor, logicalObjectId);

        var result = await ReceiveInspectResultAsync();
        Assert.That(result.Success, Is.True, $"reject_reason={result.RejectReason}");
        // The expected writes are one entry for the inspected id on a new discovery, and none for
        // an object the player started with.
        var expectedWrites = isNewDiscovery
            ? new List<string> { logicalObjectId }
            : new List<string>();
        Assert.That(_store.MarkCalls, Is.EqualTo(expectedWrites),
            isNewDiscovery
                ? "новая находка уходит в шов долговременности ровно один раз"
                : "известный со старта объект осматривается без повторной записи");
        Assert.That(ProjectIdsOf(entity), Does.Contain(logicalObjectId));
    }

    [Test]
    public async Task Inspect_Repeated_IsIdempotent()
    {
        SwitchWorldToSector(2);
        var processor = CreateProcessor();
        var entity = SetupPlayer();
        PlaceAt(entity, SevernyVahta);

        await SendInspect(processor, SevernyVahta);
        await ReceiveInspectResultAsync();
        int afterFirst = ProjectIdsOf(entity).Count;

        // The dirty flag is cleared between the two inspections so the second one can be shown to
        // change nothing.
        entity.RemoveIsPlayerSessionDirty();
        await SendInspect(processor, SevernyVahta);
        var second = await ReceiveInspectResultAsync();

        Assert.That(second.Success, Is.True, "повторный осмотр тоже успешен");
        Assert.That(ProjectIdsOf(entity).Count, Is.EqualTo(afterFirst),
            "второй записи о том же проекте не появляется");
        Assert.That(_store.MarkCalls.Count, Is.EqualTo(1), "второго durable-момента нет");
        Assert.That(entity.hasIsPlayerSessionDirty, Is.False, "второго изменения состояния нет");
    }

    [Test]
    public async Task Inspect_UnknownObject_IsRejectedWithoutRevealingAnything()
    {
        var processor = CreateProcessor();
        var entity = SetupPlayer();
        // Project ids taken before the request. A rejection must leave them equal.
        var before = ProjectIdsOf(entity);

        await SendInspect(processor, "no_such_object_at_all");

        var result = await ReceiveInspectResultAsync();
        // The unknown id is echoed back, and nothing else about it is revealed.
        AssertRejected(result, "unknown_object", "no_such_object_at_all");
        Assert.That(ProjectIdsOf(entity), Is.EqualTo(before), "состояние игрока не изменилось");
        Assert.That(_store.MarkCalls, Is.Empty);
    }

    [Test]
    public async Task Inspect_ObjectInAnotherSector_IsRejected()
    {
        var processor = CreateProcessor();
        var entity = SetupPlayer();
        // The processor's world is still Perekrestok, sector 1. The Severny object is therefore in
        // another sector, even though the ship stands on its catalog position.
        PlaceAt(entity, SevernyVahta);
        var before = ProjectIdsOf(entity);

        await SendInspect(processor, SevernyVahta);

        AssertRejected(await ReceiveInspectResultAsync(), "wrong_sector", SevernyVahta);
        Assert.That(ProjectIdsOf(entity), Is.EqualTo(before));
        Assert.That(_store.MarkCalls, Is.Empty);
    }

    [Test]
    public async Task Inspect_OutOfRange_IsRejected()
    {
        var processor = CreateProcessor();
        var entity = SetupPlayer();
        PlaceAt(entity, CrossroadsPlatform, offset_m: 5001f);
        var before = ProjectIdsOf(entity);

        await SendInspect(processor, CrossroadsPlatform);

        AssertRejected(await ReceiveInspectResultAsync(), "out_of_range", CrossroadsPlatform);
        Assert.That(ProjectIdsOf(entity), Is.EqualTo(before));
        Assert.That(_store.MarkCalls, Is.Empty);
    }

    /// <summary>
    /// Решение на границе: ровно на 5 000 м осмотр возможен (включительно).
    /// </summary>
    [Test]
    public async Task Inspect_ExactlyAtRangeBoundary_IsAccepted()
    {
        var processor = CreateProcessor();
        var entity = SetupPlayer();
        // Exactly 5 000 m along X. The range check is inclusive here, while 5 001 m is rejected in
        // Inspect_OutOfRange_IsRejected.
        PlaceAt(entity, CrossroadsPlatform, offset_m: 5000f);

        await SendInspect(processor, CrossroadsPlatform);

        var result = await ReceiveInspectResultAsync();
        Assert.That(result.Success, Is.True, $"reject_reason={result.RejectReason}");
    }

    [Test]
    public async Task Inspect_WhenDurableWriteFails_IsRejectedWithSaveFailed_AndRetryWrites()
    {
        SwitchWorldToSector(2);
        var processor = CreateProcessor();
        var entity = SetupPlayer();
        PlaceAt(entity, SevernyVahta);
        Assert.That(entity.hasIsPlayerSessionDirty, Is.False,
            "предусловие: до осмотра сессия не грязная");
        // The discovery write fails on the first inspect and is cleared before the retry.
        _store.MarkDiscoveredFailure = new IOException("смоделированный отказ записи файла состояния");

        await SendInspect(processor, SevernyVahta);

        AssertRejected(await ReceiveInspectResultAsync(), "save_failed", SevernyVahta);
        Assert.Multiple(() =>
        {
            Assert.That(ProjectIdsOf(entity), Does.Not.Contain(SevernyVahta),
                "отказ записи не открывает проект");
            Assert.That(entity.hasIsPlayerSessionDirty, Is.False,
                "отказ записи не помечает сессию грязной");
            Assert.That(_store.GetDiscovered(), Does.Not.Contain(SevernyVahta), "признака в хранилище нет");
        });

        // With the failure cleared, the retry writes again. The attempt that failed left no mark,
        // so this one is a fresh discovery.
        _store.MarkDiscoveredFailure = null;
        await SendInspect(processor, SevernyVahta);

        var accepted = await ReceiveInspectResultAsync();
        Assert.Multiple(() =>
        {
            Assert.That(accepted.Success, Is.True, $"reject_reason={accepted.RejectReason}");
            Assert.That(ProjectIdsOf(entity), Does.Contain(SevernyVahta), "после повтора проект в снапшоте");
            // MarkCalls logs attempts, so both the failed and the retried write appear, while
            // GetDiscovered showed no mark after the failure.
            Assert.That(_store.MarkCalls, Is.EqualTo(new List<string> { SevernyVahta, SevernyVahta }),
                "два durable-момента: отказавший и повторный");
            Assert.That(entity.hasIsPlayerSessionDirty, Is.True);
        });
    }

    [Test]
    public async Task Inspect_WhenDurableWriteFailsWithoutProjectsComponent_LeavesEntityUntouched_AndRetryCreatesIt()
    {
        SwitchWorldToSector(2);
        var processor = CreateProcessor();
        // The player starts with no restoration projects component at all. Inspection must create
        // it, and only after a successful write.
        var entity = SetupPlayer(withProjects: false);
        PlaceAt(entity, SevernyVahta);
        Assert.That(entity.hasRestorationProjects, Is.False,
            "предусловие: оснастка создала entity без компонента проектов");
        Assert.That(entity.hasIsPlayerSessionDirty, Is.False,
            "предусловие: до осмотра сессия не грязная");
        _store.MarkDiscoveredFailure = new IOException("смоделированный отказ записи файла состояния");

        await SendInspect(processor, SevernyVahta);

        AssertRejected(await ReceiveInspectResultAsync(), "save_failed", SevernyVahta);
        Assert.Multiple(() =>
        {
            Assert.That(entity.hasRestorationProjects, Is.False, "отказ записи не заводит компонент проектов");
            Assert.That(entity.hasIsPlayerSessionDirty, Is.False, "отказ записи не помечает сессию грязной");
            Assert.That(_store.GetDiscovered(), Does.Not.Contain(SevernyVahta), "признака в хранилище нет");
        });

        _store.MarkDiscoveredFailure = null;
        await SendInspect(processor, SevernyVahta);

        var accepted = await ReceiveInspectResultAsync();
        Assert.Multiple(() =>
        {
            Assert.That(accepted.Success, Is.True, $"reject_reason={accepted.RejectReason}");
            Assert.That(entity.hasRestorationProjects, Is.True, "после повтора компонент заведён");
            // The new component holds only the inspected object. The starting Crossroads projects
            // are not added on this path.
            Assert.That(ProjectIdsOf(entity), Is.EqualTo(new List<string> { SevernyVahta }),
                "компонент содержит ровно Вахту");
            Assert.That(_store.MarkCalls, Is.EqualTo(new List<string> { SevernyVahta, SevernyVahta }),
                "два durable-момента: отказавший и повторный");
            Assert.That(entity.hasIsPlayerSessionDirty, Is.True);
        });
    }

    /// <summary>
    /// A rejection echoes the requested id exactly as sent, including raw canonical keys, and
    /// discloses no name, kind or project id. The empty map, Unspecified kind and zero are the
    /// proto defaults for unset fields.
    /// </summary>
    private static void AssertRejected(InspectObjectResultProto result, string expectedReason, string logicalObjectId)
    {
        Assert.Multiple(() =>
        {
            Assert.That(result.Success, Is.False);
            Assert.That(result.RejectReason, Is.EqualTo(expectedReason));
            Assert.That(result.LogicalObjectId, Is.EqualTo(logicalObjectId));
            Assert.That(result.NameByLocale, Is.Empty, "при отказе имя объекта не раскрывается");
            Assert.That(result.ObjectKind, Is.EqualTo(RestorationObjectKindProto.RestorationObjectKindUnspecified),
                "при отказе вид объекта не раскрывается");
            Assert.That(result.DiscoveredProjectId, Is.Zero);
        });
    }

    // ----- Текущий проект игрока ------------------------------------------------
    //
    // Игрок выбирает один текущий проект — он же цель навигации. Активный заказ
    // выбором не отменяется.

    [Test]
    public async Task SetCurrentProject_KnownProject_BecomesCurrentAndTarget_ContractUntouched()
    {
        var processor = CreateProcessor();
        var entity = SetupPlayer();

        await SendSetCurrentProject(processor, 1);

        // Choosing a known project makes it current and also points the navigation target at it,
        // while the held contract stays.
        Assert.That(entity.restorationProjects.CurrentProjectId, Is.EqualTo(CrossroadsGateTianyaProjectId));
        Assert.That(entity.hasCurrentTarget, Is.True);
        Assert.That(entity.currentTarget.Kind, Is.EqualTo(TargetKind.Project));
        Assert.That(entity.currentTarget.ProjectId, Is.EqualTo(CrossroadsGateTianyaProjectId),
            "VC-13: следующая отстыковка ориентирует на объект проекта");
        Assert.That(entity.hasActiveContract, Is.True,
            "активный заказ не отменяется выбором проекта (VC-13)");
        Assert.That(entity.activeContract.ContractId, Is.EqualTo(HeldContractId));
        Assert.That(entity.hasIsPlayerSessionDirty, Is.True);
        // The snapshot carries the current project too, so the client learns the choice from the
        // same session message.
        Assert.That(PlayerSessionSerializer.CreatePlayerSessionSnapshot(entity).CurrentProjectId,
            Is.EqualTo(CrossroadsGateTianyaProjectId));
    }

    [Test]
    public async Task SetCurrentProject_Zero_ClearsCurrentAndDropsProjectTarget()
    {
        var processor = CreateProcessor();
        var entity = SetupPlayer();
        await SendSetCurrentProject(processor, 1);
        // Clearing the dirty flag isolates the second request, which must mark the session again
        // on its own.
        entity.RemoveIsPlayerSessionDirty();

        // Project id 0 means no current project. It clears the choice instead of being looked up
        // in the list.
        await SendSetCurrentProject(processor, 0);

        Assert.That(entity.restorationProjects.CurrentProjectId, Is.EqualTo(0));
        Assert.That(entity.currentTarget.Kind, Is.EqualTo(TargetKind.None),
            "цель, указывавшая на снятый проект, снимается через единую точку инвалидации");
        Assert.That(entity.currentTarget.ProjectId, Is.Zero);
        Assert.That(entity.hasActiveContract, Is.True, "заказ по-прежнему не тронут");
        Assert.That(entity.hasIsPlayerSessionDirty, Is.True);
    }

    [Test]
    public async Task SetCurrentProject_Zero_DoesNotDropContractTarget()
    {
        var processor = CreateProcessor();
        var entity = SetupPlayer();
        await SendSetCurrentProject(processor, 1);
        // The target is switched to the contract after the project was chosen, so clearing the
        // current project must leave this non-project target alone.
        entity.ReplaceCurrentTarget(TargetKind.Contract, contractId: HeldContractId);

        await SendSetCurrentProject(processor, 0);

        Assert.That(entity.restorationProjects.CurrentProjectId, Is.EqualTo(0));
        Assert.That(entity.currentTarget.Kind, Is.EqualTo(TargetKind.Contract),
            "цель-заказ снятием текущего проекта не снимается");
        Assert.That(entity.currentTarget.ContractId, Is.EqualTo(HeldContractId));
    }

    [Test]
    public async Task SetCurrentProject_UnknownProject_IsRejected_StateUnchanged()
    {
        var processor = CreateProcessor();
        var entity = SetupPlayer();
        await SendSetCurrentProject(processor, CrossroadsGateTianyaProjectId);
        entity.RemoveIsPlayerSessionDirty();

        // Проекта 4 в списке игрока нет.
        await SendSetCurrentProject(processor, 4);

        Assert.That(entity.restorationProjects.CurrentProjectId, Is.EqualTo(CrossroadsGateTianyaProjectId),
            "текущий проект не подменён");
        Assert.That(entity.currentTarget.ProjectId, Is.EqualTo(CrossroadsGateTianyaProjectId));
        Assert.That(entity.hasIsPlayerSessionDirty, Is.False,
            "отказ не меняет состояние — значит и грязной сессию не помечает");
    }

    /// <summary>
    /// Fills every requirement to its Required amount directly, making the project ready without
    /// the contribution handler and without touching the wallet.
    /// </summary>
    private static void MakeReady(RestorationProjectEntry project)
    {
        foreach (var requirement in project.Requirements)
            requirement.Contributed = requirement.Required;
    }

    /// <summary>
    /// The outcome after launch is the same whether the target was left on the current project or
    /// switched to the held contract first.
    /// </summary>
    [TestCase(false)]
    [TestCase(true)]
    public async Task Launch_OfCurrentProject_WithAcceptedContract_TargetsContract(bool contractTarget)
    {
        var processor = CreateProcessor();
        var entity = SetupPlayer();
        // The project about to be launched is made the current one.
        await SendSetCurrentProject(processor, CrossroadsGateTianyaProjectId);
        if (contractTarget)
            entity.ReplaceCurrentTarget(TargetKind.Contract, contractId: HeldContractId);
        var project = entity.restorationProjects.Find(CrossroadsGateTianyaProjectId)!;
        MakeReady(project);

        await SendLaunch(processor, CrossroadsGateTianyaProjectId);

        var snapshot = PlayerSessionSerializer.CreatePlayerSessionSnapshot(entity);
        Assert.Multiple(() =>
        {
            Assert.That(project.IsCompleted, Is.True, "предусловие: запуск принят");
            Assert.That(entity.restorationProjects.CurrentProjectId, Is.Zero,
                "запущенный проект текущим не остаётся");
            Assert.That(snapshot.CurrentProjectId, Is.Zero,
                "клиент узнаёт, что текущего проекта нет");
            Assert.That(entity.currentTarget.Kind, Is.EqualTo(TargetKind.Contract),
                "после запуска целью становится взятый заказ");
            Assert.That(entity.currentTarget.ProjectId, Is.Zero);
            Assert.That(entity.currentTarget.ContractId, Is.EqualTo(HeldContractId));
            Assert.That((int)snapshot.CurrentTarget.Kind, Is.EqualTo((int)TargetKind.Contract),
                "клиент получает цель «заказ» тем же снимком");
            Assert.That(entity.activeContract.ContractId, Is.EqualTo(HeldContractId));
            Assert.That(entity.hasIsPlayerSessionDirty, Is.True);
        });
    }

    [TestCase(false)]
    [TestCase(true)]
    public async Task Launch_OfCurrentProject_WithoutOrFailedContract_ClearsTarget(bool failedContract)
    {
        var processor = CreateProcessor();
        var entity = SetupPlayer();
        await SendSetCurrentProject(processor, CrossroadsGateTianyaProjectId);
        // A Failed contract is treated like no contract: neither leads to a contract target after
        // launch.
        if (failedContract)
            entity.activeContract.State = ContractLifecycleState.Failed;
        else
            entity.RemoveActiveContract();
        var project = entity.restorationProjects.Find(CrossroadsGateTianyaProjectId)!;
        MakeReady(project);

        await SendLaunch(processor, CrossroadsGateTianyaProjectId);

        Assert.Multiple(() =>
        {
            Assert.That(project.IsCompleted, Is.True, "предусловие: запуск принят");
            Assert.That(entity.currentTarget.Kind, Is.EqualTo(TargetKind.None));
            Assert.That(entity.currentTarget.ContractId, Is.Zero);
        });
    }

    [Test]
    public async Task Launch_OfTargetedNonCurrentX_WithUnfinishedCurrentY_TargetsY()
    {
        var processor = CreateProcessor();
        var entity = SetupPlayer();
        // Y, the current project, is the Bridgeport gate, and X, the Tianya gate, is only the
        // target. Launching X must retarget to Y, even though a contract is held.
        await SendSetCurrentProject(processor, CrossroadsGateBridgeportProjectId);
        entity.ReplaceCurrentTarget(TargetKind.Project, projectId: CrossroadsGateTianyaProjectId);
        var launched = entity.restorationProjects.Find(CrossroadsGateTianyaProjectId)!;
        MakeReady(launched);

        await SendLaunch(processor, CrossroadsGateTianyaProjectId);

        Assert.Multiple(() =>
        {
            Assert.That(launched.IsCompleted, Is.True, "предусловие: запуск принят");
            Assert.That(entity.restorationProjects.CurrentProjectId, Is.EqualTo(CrossroadsGateBridgeportProjectId));
            Assert.That(entity.currentTarget.Kind, Is.EqualTo(TargetKind.Project),
                "незавершённый текущий проект приоритетнее взятого заказа");
            Assert.That(entity.currentTarget.ProjectId, Is.EqualTo(CrossroadsGateBridgeportProjectId));
        });
    }

    /// <summary>
    /// Launching a project that is neither current nor targeted leaves both the current project and
    /// the target as they were, for project and contract targets alike.
    /// </summary>
    [TestCase(false)]
    [TestCase(true)]
    public async Task Launch_OfNonCurrentProject_KeepsCurrentAndTarget(bool contractTarget)
    {
        var processor = CreateProcessor();
        var entity = SetupPlayer();
        await SendSetCurrentProject(processor, CrossroadsGateBridgeportProjectId);
        if (contractTarget)
            entity.ReplaceCurrentTarget(TargetKind.Contract, contractId: HeldContractId);
        var launched = entity.restorationProjects.Find(CrossroadsGateTianyaProjectId)!;
        MakeReady(launched);

        await SendLaunch(processor, CrossroadsGateTianyaProjectId);

        Assert.Multiple(() =>
        {
            Assert.That(launched.IsCompleted, Is.True, "предусловие: запуск принят");
            Assert.That(entity.restorationProjects.CurrentProjectId, Is.EqualTo(CrossroadsGateBridgeportProjectId));
            Assert.That(entity.currentTarget.Kind,
                Is.EqualTo(contractTarget ? TargetKind.Contract : TargetKind.Project));
            Assert.That(entity.currentTarget.ProjectId, Is.EqualTo(contractTarget ? 0 : CrossroadsGateBridgeportProjectId));
            // Expected ids follow the target kind: a contract target carries only the contract id,
            // and a project target carries only the project id.
            Assert.That(entity.currentTarget.ContractId, Is.EqualTo(contractTarget ? HeldContractId : 0u));
        });
    }

    [Test]
    public async Task Launch_WhenDurableWriteFails_KeepsCurrentProjectAndTarget()
    {
        var processor = CreateProcessor();
        var entity = SetupPlayer();
        await SendSetCurrentProject(processor, CrossroadsGateTianyaProjectId);
        var project = entity.restorationProjects.Find(CrossroadsGateTianyaProjectId)!;
        MakeReady(project);
        // The failed commit must also leave the current project and the target as they were before
        // the launch.
        _progressStore.CommitFailure = new IOException("write failed");

        await SendLaunch(processor, CrossroadsGateTianyaProjectId);

        var error = await ReceiveClientErrorAsync();
        Assert.Multiple(() =>
        {
            Assert.That(error.Reason, Is.EqualTo("save_failed"));
            Assert.That(project.IsCompleted, Is.False);
            Assert.That(entity.restorationProjects.CurrentProjectId, Is.EqualTo(CrossroadsGateTianyaProjectId));
            Assert.That(entity.currentTarget.Kind, Is.EqualTo(TargetKind.Project));
            Assert.That(entity.currentTarget.ProjectId, Is.EqualTo(CrossroadsGateTianyaProjectId));
        });
    }

    [Test]
    public async Task SetCurrentProject_CompletedProject_IsRejected_StateAndTargetUnchanged()
    {
        // Captures log lines so the rejection can be counted and dumped on failure.
        var logger = new CapturingLogger<MessageProcessor>();
        var processor = CreateProcessor(logger: logger);
        var entity = SetupPlayer();
        await SendSetCurrentProject(processor, CrossroadsGateBridgeportProjectId);
        var completed = entity.restorationProjects.Find(CrossroadsGateTianyaProjectId)!;
        MakeReady(completed);
        // A real launch completes the project, so the completed state comes from the handler
        // rather than from setting IsCompleted by hand.
        await SendLaunch(processor, CrossroadsGateTianyaProjectId);
        Assert.That(completed.IsCompleted, Is.True, "предусловие: проект завершён настоящим запуском");
        entity.RemoveIsPlayerSessionDirty();

        await SendSetCurrentProject(processor, CrossroadsGateTianyaProjectId);

        Assert.Multiple(() =>
        {
            Assert.That(entity.restorationProjects.CurrentProjectId, Is.EqualTo(CrossroadsGateBridgeportProjectId),
                "текущий проект не подменён");
            Assert.That(entity.currentTarget.Kind, Is.EqualTo(TargetKind.Project));
            Assert.That(entity.currentTarget.ProjectId, Is.EqualTo(CrossroadsGateBridgeportProjectId));
            Assert.That(entity.hasIsPlayerSessionDirty, Is.False,
                "отказ не меняет состояние — значит и грязной сессию не помечает");
            // Exactly one matching line: the rejected request is logged once.
            Assert.That(logger.CountLinesContaining("SetCurrentProject отклонён"), Is.EqualTo(1),
                $"отказ виден в журнале. Лог: {logger.Dump()}");
        });
    }

    /// <summary>
    /// Truth table: only a listed project that is not completed can be a target. An unlisted id
    /// gives false whether or not the listed project is completed.
    /// </summary>
    [TestCase(true, false, true)]
    [TestCase(true, true, false)]
    [TestCase(false, false, false)]
    [TestCase(false, true, false)]
    public void CanBeTarget_OnlyKnownAndNotCompletedProject(bool known, bool completed, bool expected)
    {
        // The unknown case asks for id 8, one past the only listed id.
        const int listedProjectId = 7;
        var entry = RestorationTestData.PlayerEntry(listedProjectId, "test_object", RestorationObjectKind.Station, 0,
            Array.Empty<RestorationRequirementEntry>());
        entry.IsCompleted = completed;
        var projects = new RestorationProjectsComponent
        {
            Projects = new List<RestorationProjectEntry> { entry }
        };

        Assert.That(projects.CanBeTarget(known ? listedProjectId : listedProjectId + 1), Is.EqualTo(expected));
    }

    /// <summary>
    /// Каждый вход, ставящий цель-проект, решает «может ли проект быть целью»
    /// через общий признак <c>CanBeTarget</c>, а не своей проверкой
    /// <c>IsCompleted</c> или собственным вычислением состояния проекта.
    /// Цель по умолчанию ставит только общее правило.
    /// </summary>
    [Category("LeftOut")]
    [Test]
    public void TargetInputs_DecideOnlyThroughCommonPredicate_WithoutOwnCompletionCheck()
    {
        // Sources are read from the repository with comments and string literals masked, so text
        // inside them can neither satisfy nor break the checks.
        var processorCode = MaskedRepoFile("src", "server", "Network", "MessageProcessor.cs");
        var fleetCode = MaskedRepoFile("src", "shared", "ECS", "FleetActivation.cs");
        // Only CopyPilot's body is checked in the fleet file, with its copy of the completed flag
        // removed before the scan.
        var activationPath = MethodBody(fleetCode,
            "public static void CopyPilot(");
        // Перенос флага выполненности при копировании — не проверка.
        var activationCode = activationPath
            .Replace("IsCompleted = entry.IsCompleted", string.Empty);

        // Each input is a label, the code to scan, and whether that input may compute project
        // state with ResolveState.
        var inputs = new[]
        {
            ("запуск проекта", MethodBody(processorCode, "private void HandleLaunchProjectRequest("), true),
            ("прямой выбор цели", MethodBody(processorCode, "private void HandleSelectTargetRequest("), false),
            ("выбор текущего проекта", MethodBody(processorCode, "private void HandleSetCurrentProjectRequest("), false),
            ("правило цели по умолчанию", MaskedRepoFile("src", "shared", "ECS", "Systems", "DefaultNavigationTarget.cs"), false),
            ("расчёт курса", MaskedRepoFile("src", "server", "Network", "NavigationTargetResolver.cs"), false),
            ("перенос при смене сектора", activationCode, false),
        };
        Assert.Multiple(() =>
        {
            foreach (var (input, code, canComplete) in inputs)
            {
                Assert.That(code, Does.Contain(".CanBeTarget("),
                    $"{input}: решение «может ли проект быть целью» обязано идти через общий признак");
                // The lookahead exempts assignments of true, so "IsCompleted = true;" passes. A
                // read such as "if (entry.IsCompleted)" or a comparison like "IsCompleted ==
                // false" fails.
                Assert.That(Regex.IsMatch(code, @"\bIsCompleted\b(?!\s*=\s*true\s*;)"), Is.False,
                    $"{input}: своя проверка IsCompleted в обход общего признака");
                Assert.That(code, Does.Not.Contain("RestorationProjectState.Completed"),
                    $"{input}: своя проверка состояния «завершён» в обход общего признака");
                // Запуск вправе вычислять готовность своего проекта.
                if (!canComplete)
                    Assert.That(code, Does.Not.Contain("ResolveState("), $"{input}: своё вычисление состояния проекта в обход общего признака");
            }

            // Contract acceptance is checked separately. It must set the default target through
            // DefaultNavigationTarget.Apply, never set the target itself, and never mention
            // IsCompleted at all, not even in an assignment.
            var acceptCode = MaskedRepoFile("src", "shared", "ECS", "Systems", "ContractAcceptSystem.cs");
            foreach (var (input, code) in new[]
            {
                ("принятие заказа", acceptCode),
                ("запуск проекта", MethodBody(processorCode, "private void HandleLaunchProjectRequest(")),
            })
                Assert.That(code, Does.Contain("DefaultNavigationTarget.Apply("),
                    $"{input}: цель по умолчанию ставит только общее правило");
            Assert.That(acceptCode, Does.Not.Contain("ReplaceCurrentTarget("),
                "принятие заказа: своя установка цели в обход общего правила");
            Assert.That(Regex.IsMatch(acceptCode, @"\bIsCompleted\b"), Is.False,
                "принятие заказа: своя проверка IsCompleted в обход общего признака");
        });
    }

    /// <summary>
    /// Файл репозитория, в котором замаскированы комментарии и строковые литералы.
    /// </summary>
    private static string MaskedRepoFile(params string[] segments)
        => GateSourceReader.MaskCommentsAndStrings(GateSourceReader.ReadRepoFile(segments));

    /// <summary>
    /// Тело метода, следующего за сигнатурой, в замаскированном исходнике.
    /// </summary>
    private static string MethodBody(string maskedSource, string signature)
    {
        // Ordinal search for the exact signature text. A rename leaves start at -1, and the
        // assertion reports it.
        int start = maskedSource.IndexOf(signature, StringComparison.Ordinal);
        Assert.That(start, Is.GreaterThanOrEqualTo(0),
            $"сигнатура «{signature}» не найдена — метод переименован, страж обязан переехать вместе с ним");
        // BodyAfter returns a tuple, and only its first item, the body text, is used.
        return GateSourceReader.BodyAfter(maskedSource, start).Item1;
    }

    // ----- Проекты в снимке рукопожатия -----------------------------------------

    private Task Handshake(MessageProcessor processor)
        => Send(processor, new ClientMessageProto
        {
            ConnectionRequest = new ConnectionRequestProto
            {
                PlayerName = "TestPilot", Version = "0.25.0",
                ProtocolVersion = 31, TransportType = "websocket"
            }
        });

    /// <summary>
    /// Finds the entity the handshake created through the connection's EntityId, subtracting the
    /// same plus-one offset SetupPlayer adds.
    /// </summary>
    private GameEntity ResolveHandshakedEntity()
    {
        var connection = _connectionManager.GetClient(_clientEndpoint);
        Assert.That(connection, Is.Not.Null, "рукопожатие обязано завести соединение");
        Assert.That(connection!.EntityId, Is.Not.Null);
        var entity = _gameWorld.GetEntityById((int)connection.EntityId!.Value - 1);
        Assert.That(entity, Is.Not.Null, "после рукопожатия entity игрока обязана существовать");
        return entity!;
    }

    /// <summary>
    /// Личный профиль: после рукопожатия состояние проектов заводится из
    /// каталога, и игрок видит три проекта Перекрёстка.
    /// </summary>
    [Test]
    public async Task Handshake_InPersonalProfile_CreatesProjectStateFromCatalog()
    {
        // The handshake creates the player itself, so SetupPlayer is not used here.
        var processor = CreateProcessor(isPersonalProfile: true);

        await Handshake(processor);

        var entity = ResolveHandshakedEntity();
        Assert.That(entity.hasRestorationProjects, Is.True,
            "в личном профиле состояние проектов заводится тем же push-путём, что и сессия");
        Assert.That(ProjectIdsOf(entity).Count, Is.EqualTo(3), "новый Personal видит три проекта Перекрёстка");
    }

    /// <summary>
    /// Вне личного профиля состояние проектов не заводится и в снимок не попадает.
    /// </summary>
    [Test]
    public async Task Handshake_OutsidePersonalProfile_CreatesNoProjectState()
    {
        var processor = CreateProcessor(isPersonalProfile: false);

        await Handshake(processor);

        var entity = ResolveHandshakedEntity();
        Assert.That(entity.hasRestorationProjects, Is.False,
            "вне личного профиля инициализатор проектов не заводится и не вызывается");
        var snapshot = PlayerSessionSerializer.CreatePlayerSessionSnapshot(entity);
        Assert.That(snapshot.RestorationProjects, Is.Empty);
        // A missing component serializes as an empty project list and a current project of 0.
        Assert.That(snapshot.CurrentProjectId, Is.EqualTo(0));
    }

    [Test]
    public async Task OutsidePersonalProfile_NoProjectStateIsPublished_AndCommandsDoNothing()
    {
        var processor = CreateProcessor(isPersonalProfile: false);
        var entity = SetupPlayer(withProjects: false);
        PlaceAt(entity, CrossroadsPlatform);

        // All four project commands are sent in a row. Each must be ignored without creating
        // state, writing to the stores or replying.
        await SendInspect(processor, CrossroadsPlatform);
        await SendSetCurrentProject(processor, 1);
        await SendContribution(processor, 1, "credits", 500);
        await SendLaunch(processor, 1);

        Assert.That(entity.hasRestorationProjects, Is.False, "вне профиля состояние проектов не заводится");
        var snapshot = PlayerSessionSerializer.CreatePlayerSessionSnapshot(entity);
        Assert.That(snapshot.RestorationProjects, Is.Empty);
        Assert.That(snapshot.CurrentProjectId, Is.EqualTo(0));
        Assert.That(entity.hasCurrentTarget, Is.False);
        Assert.That(_store.MarkCalls, Is.Empty);
        Assert.That(_progressStore.Contributions, Is.Empty);
        Assert.That(_progressStore.Completions, Is.Empty);
        // Checked last, so a reply to any of the four requests would be caught.
        await AssertNoReplyAsync();
    }

    // ----- Канонический ключ объекта осмотра ------------------------------------

    /// <summary>
    /// Ворота осматриваются и по каноническому ключу
    /// <c>gate:&lt;сектор&gt;:&lt;local_id&gt;</c>: это тот же объект и тот же
    /// проект, что и при осмотре по id, а ответ несёт канонический id.
    /// </summary>
    [TestCase(2, "gate:2:2", "severny_destroyed_l_gates")]
    [TestCase(3, "gate:3:2", "tianya_destroyed_l_gates")]
    [TestCase(4, "gate:4:2", "bridgeport_destroyed_xl_gates")]
    public async Task Inspect_ByCanonicalGateKey_OpensTheGateProject_AndAnswersWithCanonicalId(
        int sectorId, string worldObjectKey, string logicalObjectId)
    {
        SwitchWorldToSector(sectorId);
        var processor = CreateProcessor();
        var entity = SetupPlayer();
        PlaceAt(entity, logicalObjectId);

        // The raw key is sent, but the reply and the discovery mark both use the logical id.
        await SendInspect(processor, worldObjectKey);

        var result = await ReceiveInspectResultAsync();
        Assert.Multiple(() =>
        {
            Assert.That(result.Success, Is.True, $"reject_reason={result.RejectReason}");
            Assert.That(result.LogicalObjectId, Is.EqualTo(logicalObjectId),
                "ответ несёт канонический id");
            Assert.That(result.ObjectKind, Is.EqualTo(RestorationObjectKindProto.RestorationObjectKindGate));
            Assert.That(_store.MarkCalls, Is.EqualTo(new List<string> { logicalObjectId }),
                "признак «обнаружен» пишется под тем же объектом, что и при осмотре по id");
            Assert.That(ProjectIdsOf(entity), Does.Contain(logicalObjectId));
        });
    }

    [Test]
    public async Task Inspect_ByCanonicalGateKey_InAnotherSector_IsRejected()
    {
        // The world is sector 1, so the key gate:2:2 names a gate in another sector. It is
        // rejected as wrong_sector, and the raw key is echoed back.
        var processor = CreateProcessor();
        var entity = SetupPlayer();
        PlaceAt(entity, "severny_destroyed_l_gates");
        var before = ProjectIdsOf(entity);

        await SendInspect(processor, "gate:2:2");

        AssertRejected(await ReceiveInspectResultAsync(), "wrong_sector", "gate:2:2");
        Assert.That(ProjectIdsOf(entity), Is.EqualTo(before));
        Assert.That(_store.MarkCalls, Is.Empty);
    }

    [Test]
    public async Task Inspect_ByCanonicalGateKey_OutOfRange_IsRejected()
    {
        SwitchWorldToSector(2);
        var processor = CreateProcessor();
        var entity = SetupPlayer();
        // The ship stands 5 001 m from the sector 2 gate, so the key resolves but the distance
        // check rejects it.
        PlaceAt(entity, "severny_destroyed_l_gates",
            5001f);
        var before = ProjectIdsOf(entity);

        await SendInspect(processor, "gate:2:2");

        AssertRejected(await ReceiveInspectResultAsync(), "out_of_range", "gate:2:2");
        Assert.That(ProjectIdsOf(entity), Is.EqualTo(before));
        Assert.That(_store.MarkCalls, Is.Empty);
    }

    /// <summary>
    /// A local id with no gate, a zero-padded sector, and a prefix other than gate. All three are
    /// rejected as unknown_object while the ship stands at the sector 2 gate, so neither distance
    /// nor sector can be the reason.
    /// </summary>
    [TestCase("gate:2:9")]
    [TestCase("gate:02:2")]
    [TestCase("station:2:3")]
    public async Task Inspect_ByUnknownOrNoncanonicalKey_IsRejectedWithoutRevealingAnything(string key)
    {
        SwitchWorldToSector(2);
        var processor = CreateProcessor();
        var entity = SetupPlayer();
        PlaceAt(entity, "severny_destroyed_l_gates");
        var before = ProjectIdsOf(entity);

        await SendInspect(processor, key);

        AssertRejected(await ReceiveInspectResultAsync(), "unknown_object", key);
        Assert.That(ProjectIdsOf(entity), Is.EqualTo(before));
        Assert.That(_store.MarkCalls, Is.Empty);
    }

    [Test]
    public async Task Inspect_ByCanonicalGateKey_OutsidePersonalProfile_HasNoReplyAndNoChanges()
    {
        SwitchWorldToSector(2);
        // Profile off and no projects component. The canonical key path must be ignored just like
        // the id path, with no discovery write and no reply.
        var processor = CreateProcessor(isPersonalProfile: false);
        var entity = SetupPlayer(withProjects: false);
        PlaceAt(entity, "severny_destroyed_l_gates");

        await SendInspect(processor, "gate:2:2");

        Assert.That(entity.hasRestorationProjects, Is.False);
        Assert.That(_store.MarkCalls, Is.Empty);
        await AssertNoReplyAsync();
    }
}
