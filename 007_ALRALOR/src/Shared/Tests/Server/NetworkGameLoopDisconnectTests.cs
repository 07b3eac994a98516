using System.Net;
using System.Threading.Tasks;
using Google.Protobuf;
using NUnit.Framework;
using ALRALOR.Server.Network;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.Network;
using ALRALOR.Shared.Proto;
using Microsoft.Extensions.Logging.Abstractions;

namespace ALRALOR.Shared.Tests.Server;

/// <summary>
/// Регрессия: явный disconnect должен СРАЗУ удалять соединение и
/// освобождать его отображаемое имя, а не ждать heartbeat-timeout.
///
/// Эти тесты процессорные: реальный <see cref="UdpServer"/> (не запущен — только очередь),
/// реальные <see cref="ConnectionManager"/>, <see cref="GameWorld"/>,
/// <see cref="MessageProcessor"/> и <see cref="NetworkGameLoop"/>. Тестируемый путь —
/// MessageProcessor-drain и доступный internal <c>CleanupConnection</c>.
/// </summary>
[TestFixture]
public class NetworkGameLoopDisconnectTests
{
    private UdpServer _udp = null!;
    private ConnectionManager _cm = null!;
    private GameWorld _world = null!;
    private MessageProcessor _processor = null!;
    private NetworkGameLoop _loop = null!;

    [SetUp]
    public void Setup()
    {
        // Port 0 and no start: the server is used only for its disconnect queue, so tests do not
        // bind a fixed port.
        _udp = new UdpServer(0, NullLogger<UdpServer>.Instance, IPAddress.Loopback);
        _cm = new ConnectionManager(NullLogger<ConnectionManager>.Instance, null, null);
        _world = new GameWorld(5000f, 1f / 60f, enableCollisions: true);
        _processor = new MessageProcessor(
            NullLogger<MessageProcessor>.Instance,
            _cm,
            _world,
            _udp,
            allowRestart: false,
            inboundQueueCapacity: 4096,
            worldManager: null,
            gatesAllOpen: false);
        _loop = new NetworkGameLoop(
            NullLogger<NetworkGameLoop>.Instance,
            _world,
            _udp,
            _cm,
            _processor,
            sendRate: 30f,
            physicsRate: 30f,
            manager: null);
    }

    [TearDown]
    public void TearDown()
    {
        _udp.Dispose();
        // The world is torn down after every test, so entities do not carry over between fixtures
        // that reuse ids.
        _world.TearDown();
    }

    private static ClientMessageProto ConnReq() => new()
    {
        ConnectionRequest = new ConnectionRequestProto
        {
            PlayerName = "TestPilot",
            Version = "0.15.0",
            ProtocolVersion = 31u,
            TransportType = "websocket",
        },
    };

    /// <summary>
    /// The request only enters the queue. UpdateAsync performs the handshake, after which the
    /// connection must be accepted and own an entity.
    /// </summary>
    private async Task<ClientConnection> AcceptAsync(IPEndPoint endpoint)
    {
        await _processor.ProcessMessage(ConnReq().ToByteArray(), endpoint);
        await _processor.UpdateAsync();

        var conn = _cm.GetClient(endpoint);
        Assert.That(conn, Is.Not.Null, "handshake должен принять соединение");
        Assert.That(conn!.IsAccepted, Is.True);
        Assert.That(conn.EntityId, Is.Not.Null);
        return conn;
    }

    private bool EntityAlive(ClientConnection conn)
    {
        // A connection without an EntityId has no entity to check, so it counts as dead.
        if (!conn.EntityId.HasValue) return false;
        // The world lookup is offset by one from conn.EntityId, so an EntityId of 5 is looked up
        // as 4. The check reports alive only while GetEntityById returns non-null.
        return _world.GetEntityById((int)conn.EntityId.Value - 1) != null;
    }

    // ---------- UdpServer: только запись в очередь, без удаления ----------

    [Test]
    public async Task Enqueue_DoesNotRemoveConnection_UntilDrain()
    {
        // Each test uses its own loopback port, so the endpoints never collide within a fixture.
        var ep = new IPEndPoint(IPAddress.Loopback, 50001);
        var conn = await AcceptAsync(ep);

        // EnqueueDisconnect — только запись в очередь.
        _udp.EnqueueDisconnect(ep);

        // EnqueueDisconnect only writes to the queue. The connection and entity must still exist
        // until UpdateAsync drains it.
        Assert.That(_cm.GetClient(ep), Is.Not.Null, "до drain соединение остаётся");
        Assert.That(EntityAlive(conn), Is.True, "до drain entity жива");

        // После drain — удалено.
        await _processor.UpdateAsync();
        Assert.That(_cm.GetClient(ep), Is.Null, "после drain соединение снято");
    }

    // ---------- Общий путь удаления соединения и сущности ----------

    [Test]
    public async Task Drain_RemovesAcceptedWsConnectionAndEntity()
    {
        var ep = new IPEndPoint(IPAddress.Loopback, 50002);
        var conn = await AcceptAsync(ep);
        Assert.That(EntityAlive(conn), Is.True);

        _udp.EnqueueDisconnect(ep);
        await _processor.UpdateAsync();

        // Общий CleanupConnection: убрал соединение из ConnectionManager и уничтожил entity.
        Assert.That(_cm.GetClient(ep), Is.Null, "соединение снято");
        Assert.That(EntityAlive(conn), Is.False, "entity уничтожена");
    }

    [Test]
    public async Task CleanupConnection_SharedPath_DestroysEntity()
    {
        // Общий CleanupConnection должен уничтожать entity.
        var ep = new IPEndPoint(IPAddress.Loopback, 50003);
        var conn = await AcceptAsync(ep);

        // Снимаем соединение из менеджера и дёргаем ОБЩИЙ CleanupConnection.
        var removed = _cm.RemoveConnection(ep);
        Assert.That(removed, Is.Not.Null);
        _loop.CleanupConnection(removed!);

        Assert.That(EntityAlive(conn), Is.False, "общий CleanupConnection уничтожает entity");
    }

    // ---------- Идемпотентность и неизвестный endpoint ----------

    [Test]
    public async Task DoubleDisconnect_IsIdempotent()
    {
        var ep = new IPEndPoint(IPAddress.Loopback, 50004);
        var conn = await AcceptAsync(ep);

        // Дважды в очередь: повторный disconnect уже снятого endpoint не должен бросать.
        _udp.EnqueueDisconnect(ep);
        // The second entry reaches an endpoint the first entry already removed. The drain must
        // treat it as unknown and not throw.
        _udp.EnqueueDisconnect(ep);
        Assert.DoesNotThrowAsync(async () => await _processor.UpdateAsync(),
            "повторный disconnect того же endpoint не должен бросать");

        Assert.That(_cm.GetClient(ep), Is.Null);
        Assert.That(EntityAlive(conn), Is.False);
    }

    [Test]
    public void UnknownEndpointInQueue_IsNoOp()
    {
        // This port is used by no other test. It is never registered, so the queued disconnect
        // hits an unknown endpoint.
        var ep = new IPEndPoint(IPAddress.Loopback, 59999);

        _udp.EnqueueDisconnect(ep);
        Assert.DoesNotThrowAsync(async () => await _processor.UpdateAsync(),
            "неизвестный endpoint должен быть no-op");
    }

    // ---------- FIFO ConnectionRequest→disconnect в одном drain-батче ----------

    /// <summary>
    /// Два сообщения одного клиента в ОДНОМ drain-батче: ConnectionRequest (создание) →
    /// disconnectedEndpoint (удаление). Без FIFO-обработки в порядке записи
    /// (CreateConnection сначала) disconnect отработал бы ДО создания (no-op на unknown) и
    /// ClientConnection осталось бы в ConnectionManager как призрак до heartbeat-timeout.
    /// </summary>
    [Test]
    public async Task QueuedConnectionRequest_ThenDisconnect_ProcessedInOrder_NoGhost()
    {
        // The ConnectionRequest and the disconnect sit in the same queue and are drained in one
        // call. The disconnect only removes the connection if the drain handles them in the order
        // they were written. If the disconnect ran first, it would be a no-op on an unknown
        // endpoint, and the connection created afterwards would stay until heartbeat-timeout.
        var ep = new IPEndPoint(IPAddress.Loopback, 50010);

        // Запись В ОЧЕРЕДЬ: сначала ConnectionRequest, затем disconnect.
        await _processor.ProcessMessage(ConnReq().ToByteArray(), ep);
        _udp.EnqueueDisconnect(ep);

        // Один drain: FIFO — create сначала, потом disconnect → CleanupConnection удаляет
        // созданное соединение. Никакого призрака.
        await _processor.UpdateAsync();

        Assert.That(_cm.GetClient(ep), Is.Null,
            "после FIFO-обработки (create → disconnect) соединение снято");

        // Повторный drain не воскрешает призрака.
        await _processor.UpdateAsync();
        Assert.That(_cm.GetClient(ep), Is.Null, "ghost не воскрешается на следующем тике");
    }

    // ---------- Кросс-endpoint изоляция ClientConnection ----------

    /// <summary>
    /// ConnectionRequest endpoint A и disconnect неизвестного endpoint B в ОДНОМ drain-батче.
    /// Disconnect для неизвестного endpoint — no-op и не трогает ClientConnection других
    /// endpoint (A создаётся и остаётся жив).
    /// </summary>
    [Test]
    public async Task CrossEndpoint_ConnReqA_DisconnectB_DoNotInterfere()
    {
        var epA = new IPEndPoint(IPAddress.Loopback, 50020);
        var epB = new IPEndPoint(IPAddress.Loopback, 50021);

        // A's ConnectionRequest goes through the queue, not AcceptAsync. Only after the shared
        // drain does A exist, so B's disconnect runs in the same batch.
        await _processor.ProcessMessage(ConnReq().ToByteArray(), epA);
        _udp.EnqueueDisconnect(epB); // unknown endpoint
        await _processor.UpdateAsync();

        var connA = _cm.GetClient(epA);
        Assert.That(connA, Is.Not.Null, "A создан и не затронут disconnect'ом B");
        Assert.That(EntityAlive(connA!), Is.True, "entity A жива");

        // B was never registered, so the disconnect must not create an entry for it.
        Assert.That(_cm.GetClient(epB), Is.Null, "B (неизвестный) — no-op");
    }

    /// <summary>
    /// Disconnect неподтверждённого (unaccepted) соединения должен снимать его без исключений.
    /// </summary>
    [Test]
    public void Disconnect_UnacceptedConnection_RemovedSafely_NoThrow()
    {
        var ep = new IPEndPoint(IPAddress.Loopback, 50022);
        // Регистрируем unaccepted connection через UpdateClient.
        _cm.UpdateClient(ep);
        Assert.That(_cm.GetClient(ep), Is.Not.Null); // unaccepted connection
        _udp.EnqueueDisconnect(ep);
        Assert.DoesNotThrowAsync(async () => await _processor.UpdateAsync(),
            "disconnect unaccepted-соединения не должен бросать");
        // Проверяем что unaccepted connection удалён.
        Assert.That(_cm.GetClient(ep), Is.Null, "unaccepted соединение снято");
    }
}
