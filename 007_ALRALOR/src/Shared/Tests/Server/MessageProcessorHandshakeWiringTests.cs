/*
 * Drives a real MessageProcessor with a serialized connection request and checks which components
 * the accepted player's entity ends up with. Setup gives each test a fresh UDP server, connection
 * manager, game world and processor, and TearDown disposes the server and tears down the world.
 * Every handshake is sent through ProcessMessage and then settled with UpdateAsync before anything
 * is inspected. A direct call to the sector-0 lifecycle shows the base fan-out, which sets the
 * handshake test's contract and cargo assertions apart as coming from the handshake path.
 */
namespace ALRALOR.Shared.Tests.Server;

using Google.Protobuf;
using NUnit.Framework;
using ALRALOR.Server.Network;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.Network;
using ALRALOR.Shared.Proto;
using ALRALOR.Shared.Tests.Helpers;

[TestFixture]
public class MessageProcessorHandshakeWiringTests
{
    private UdpServer _udpServer = null!;
    private ConnectionManager _connectionManager = null!;
    private GameWorld _gameWorld = null!;
    private MessageProcessor _processor = null!;

    [SetUp]
    public void Setup()
    {
        // Port 0 lets the operating system pick a free loopback port, so no fixed port has to be
        // available.
        _udpServer = new UdpServer(0, Microsoft.Extensions.Logging.Abstractions.NullLogger<UdpServer>.Instance, System.Net.IPAddress.Loopback);
        _connectionManager = new ConnectionManager(Microsoft.Extensions.Logging.Abstractions.NullLogger<ConnectionManager>.Instance);
        _gameWorld = new GameWorld(5000f, 1f / 60f);

        // The tests enqueue at most two messages, well under the inbound capacity of 4096.
        _processor = new MessageProcessor(
            Microsoft.Extensions.Logging.Abstractions.NullLogger<MessageProcessor>.Instance,
            _connectionManager,
            _gameWorld,
            _udpServer,
            allowRestart: false,
            inboundQueueCapacity: 4096,
            worldManager: null,
            gatesAllOpen: false,
            isPersonalProfile: false);
    }

    [TearDown]
    public void TearDown()
    {
        _udpServer.Dispose();
        _gameWorld.TearDown();
    }

    [Test]
    public async Task MessageProcessor_OnHandshake_InvokesSessionLifecycleFanOut()
    {
        var endpoint = new System.Net.IPEndPoint(System.Net.IPAddress.Parse("127.0.0.1"), 12345);

        // PlayerName is the one request field whose value is traced onto the entity, through
        // PilotIdentity below.
        var handshake = new ClientMessageProto
        {
            ConnectionRequest = new ConnectionRequestProto
            {
                PlayerName = "TestPilot",
                Version = "0.14.0",
                ProtocolVersion = 31u,
                TransportType = "websocket"
            }
        };
        byte[] data = handshake.ToByteArray();

        await _processor.ProcessMessage(data, endpoint);

        // UpdateAsync нужен для прогона fan-out SessionLifecycle.
        await _processor.UpdateAsync();

        // The client is looked up by the same endpoint the bytes were processed from.
        var connection = _connectionManager.GetClient(endpoint);
        Assert.That(connection, Is.Not.Null, "Connection must be accepted after handshake");
        Assert.That(connection!.IsAccepted, Is.True);
        Assert.That(connection.EntityId, Is.Not.Null, "EntityId must be assigned after CreatePlayerEntity");

        // CreatePlayerEntity использует _nextEntityId++ как индекс в GameWorld.Entities,
        // поэтому EntityId.Value = idx+1. Пересчитываем индекс для проверок.
        int playerIdx = (int)connection.EntityId!.Value - 1;
        // Example: an EntityId of 1 maps to index 0 in the world.
        var entity = _gameWorld.GetEntityById(playerIdx);
        Assert.That(entity, Is.Not.Null, "Player entity must exist post-handshake");

        // Фан-аут: каждый компонент на месте после вызова SessionLifecycle.
        Assert.That(entity!.hasWallet, Is.True, "SessionLifecycle fan-out: Wallet");
        Assert.That(entity.hasCargoHold, Is.True, "SessionLifecycle fan-out: CargoHold");
        Assert.That(entity.hasLocationContext, Is.True, "SessionLifecycle fan-out: LocationContext");
        Assert.That(entity.hasIsInFtue, Is.True, "SessionLifecycle fan-out: IsInFtue tag");
        Assert.That(entity.hasPilotIdentity, Is.True, "SessionLifecycle fan-out: PilotIdentity");
        Assert.That(entity.pilotIdentity.PilotName, Is.EqualTo("TestPilot"),
            "PilotName must be propagated from ConnectionRequestProto");
        Assert.That(entity.locationContext.State, Is.EqualTo(LocationState.InFlight),
            "Initial LocationContext.State should be InFlight (player_session §4.4)");
        Assert.That(entity.hasIsPlayerSessionDirty, Is.True,
            "SessionLifecycle initial fan-out must mark entity dirty for PR-5b emitter");

        // Unlike the base fan-out in the next test, the handshake path also leaves an active
        // contract for black_box with 1 unit already in the cargo bay, while the offer pool stays
        // absent.
        Assert.That(entity.hasActiveContract, Is.True);
        Assert.That(entity.activeContract.CargoTypeId, Is.EqualTo("black_box"));
        Assert.That(entity.cargoHold.Bay.Contents["black_box"], Is.EqualTo(1f));
        Assert.That(entity.hasAvailableContracts, Is.False);
    }

    [Test]
    public void SessionLifecycle_BaseFanOut_HasNoContractOrOfferPool()
    {
        // Базовый вызов OnConnectionAccepted оснащает сущность только
        // кошельком и пустым cargoHold.
        var entity = _gameWorld.CreatePlayerEntity(clientId: 999, shipConfig: null);

        // Sector 0's lifecycle is called directly on an entity created without a ship config,
        // bypassing ProcessMessage, so only what OnConnectionAccepted itself adds is observed. The
        // entity's own shipConfig is passed back in.
        _processor.SystemsForSector(0).Lifecycle.OnConnectionAccepted(entity, "BasePilot",
            entity.shipConfig.Config, serverNowMs: 1000.0);

        Assert.That(entity.hasWallet, Is.True);
        // Zero credits, an empty bay and no contract or offers form the baseline that the
        // handshake test's contract assertions are compared against.
        Assert.That(entity.wallet.CreditsBalance, Is.Zero);
        Assert.That(entity.cargoHold.Bay.Contents, Is.Empty);
        Assert.That(entity.hasActiveContract, Is.False);
        Assert.That(entity.hasAvailableContracts, Is.False);
    }

    [Test]
    public async Task MessageProcessor_OnDoubleHandshake_DoesNotDuplicateLifecycleFanOut()
    {
        // Reconnect: клиент переподключается с тем же эндпоинтом — сервер
        // не пересоздаёт кошелёк и не сбрасывает счётчики.
        var endpoint = new System.Net.IPEndPoint(System.Net.IPAddress.Parse("127.0.0.1"), 12346);

        var handshake = new ClientMessageProto
        {
            ConnectionRequest = new ConnectionRequestProto
            {
                PlayerName = "ReconnectPilot",
                Version = "0.14.0",
                ProtocolVersion = 31u,
                TransportType = "websocket"
            }
        };
        // The same byte array is sent twice from the same endpoint, so the second send is an exact
        // repeat of the first request.
        byte[] bytes = handshake.ToByteArray();

        await _processor.ProcessMessage(bytes, endpoint);
        await _processor.UpdateAsync();   // прогнать отложенный CreatePlayerEntity+fan-out

        var connection = _connectionManager.GetClient(endpoint);
        var entity = _gameWorld.GetEntityById((int)connection!.EntityId!.Value - 1);
        Assert.That(entity, Is.Not.Null);
        Assert.That(entity!.hasWallet, Is.True, "1st handshake: Wallet created");

        // Имитируем домен: игрок заработал кредиты и завершил N контрактов.
        entity.ReplaceWallet(creditsBalance: 500, creditsReservedDeposit: 0, contractsCompletedTotal: 3);
        // Clearing the dirty flag makes the final dirty assertion meaningful: without it, the flag
        // left by the first handshake would satisfy the check even if the repeat set nothing.
        entity.RemoveIsPlayerSessionDirty();

        // Повторный handshake с тем же endpoint.
        await _processor.ProcessMessage(bytes, endpoint);
        // The entity reference held from the first pass is what gets checked afterwards, so the
        // wallet values must survive on that same entity.
        await _processor.UpdateAsync();

        // Wallet не создался заново — баланс и счётчики сохранены.
        Assert.That(entity.wallet.CreditsBalance, Is.EqualTo(500L),
            "Re-handshake must not reset wallet balance");
        // Both 500 and 3 were written after the first handshake, so a recreated wallet would show
        // the zero balance that the base fan-out produces.
        Assert.That(entity.wallet.ContractsCompletedTotal, Is.EqualTo(3),
            "Re-handshake must not reset contracts counter");
        // Re-handshake помечает сессию dirty, чтобы клиент получил стартовый
        // SessionState сразу по факту подключения.
        Assert.That(entity.hasIsPlayerSessionDirty, Is.True,
            "Re-handshake помечает сессию dirty для немедленного resync-снапшота (И1 PR A2)");
    }
}
