using System.Net;
using Google.Protobuf;
using Microsoft.Extensions.Logging.Abstractions;
using NUnit.Framework;
using ALRALOR.Server.Network;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.Network;
using ALRALOR.Shared.Proto;

namespace ALRALOR.Shared.Tests.Server;

/// <summary>
/// MessageProcessor имеет ограниченный inbound-канал для lossy-сообщений
/// (Move/PlayerInput/RestartGame). Поведение полное: при cap'е дропаются
/// только lossy; disconnect от accepted-клиента пробивается в обход cap'а
/// и продолжает выдаваться консьюмеру. Эти тесты покрывают публичный
/// контракт UpdateAsync через ProcessMessage + EnqueueDisconnect.
/// </summary>
[TestFixture]
public class MessageProcessorInboundQueueTests
{
    private UdpServer _udpServer = null!;
    private ConnectionManager _connectionManager = null!;
    private GameWorld _gameWorld = null!;

    [SetUp]
    public void Setup()
    {
        // Port 0 on loopback lets the OS choose a free port, so tests never collide on a fixed
        // socket.
        _udpServer = new UdpServer(0, NullLogger<UdpServer>.Instance, IPAddress.Loopback);
        _connectionManager = new ConnectionManager(NullLogger<ConnectionManager>.Instance);
        _gameWorld = new GameWorld();
    }

    [TearDown]
    public void TearDown()
    {
        _udpServer.Dispose();
        // The game world is torn down after every test, so entities created by CreatePlayerEntity
        // do not carry over into the next one.
        _gameWorld.TearDown();
    }

    /// <summary>
    /// Every test builds its own processor, so the depth and dropped counters always start at 0.
    /// </summary>
    private MessageProcessor CreateProcessor(int inboundQueueCapacity)
    {
        return new MessageProcessor(
            NullLogger<MessageProcessor>.Instance,
            _connectionManager,
            _gameWorld,
            _udpServer,
            inboundQueueCapacity: inboundQueueCapacity);
    }

    /// <summary>
    /// The same payload is used throughout, and ClientId = 1 is kept equal to the id passed to
    /// CreatePlayerEntity(1u).
    /// </summary>
    private static byte[] LossyMessageBytes()
    {
        // PlayerInputProto с минимальным valid clientId — попадает в _predictionCmdChannel
        // внутри Process<T>, считается lossy.
        return new ClientMessageProto { PlayerInput = new PlayerInputProto { ClientId = 1 } }.ToByteArray();
    }

    [Test]
    public async Task InboundQueue_OverCap_DropsExcess_DepthStaysAtCap()
    {
        var processor = CreateProcessor(inboundQueueCapacity: 2);
        // Each test uses its own endpoint port. The ConnectionManager is rebuilt in Setup anyway,
        // so the ports only keep the endpoints distinct.
        var endpoint = new IPEndPoint(IPAddress.Parse("127.0.0.1"), 34567);

        // Each message beyond the cap should raise the dropped counter by exactly one. Seven sends
        // against a cap of 2 should give depth 2 and dropped 5.
        const int over = 5;
        for (var i = 0; i < 2 + over; i++)
        {
            await processor.ProcessMessage(LossyMessageBytes(), endpoint);
        }

        Assert.That(processor.InboundQueueDepth, Is.EqualTo(2),
            "Глубина inbound-очереди не должна превышать cap.");
        Assert.That(processor.InboundDroppedCount, Is.EqualTo(over),
            $"При заливке cap+{over} должно дропнуться ровно {over}.");
    }

    [Test]
    public async Task InboundQueue_UnderCap_NoLoss()
    {
        var processor = CreateProcessor(inboundQueueCapacity: 4);
        var endpoint = new IPEndPoint(IPAddress.Parse("127.0.0.1"), 34568);

        // Filling exactly to the cap, 4 of 4, must not drop anything. A drop here would mean the
        // check rejects at cap - 1.
        for (var i = 0; i < 4; i++)
        {
            await processor.ProcessMessage(LossyMessageBytes(), endpoint);
        }

        Assert.That(processor.InboundDroppedCount, Is.EqualTo(0),
            "Под cap потерь быть не должно.");
        Assert.That(processor.InboundQueueDepth, Is.EqualTo(4));
    }

    [Test]
    public async Task InboundQueue_FullLossy_DisconnectStillDelivered()
    {
        // Bypass-канал: при полной lossy-полосе disconnect от accepted-клиента
        // всё равно доезжает до консьюмера. Lossy-сообщения сверх cap'а дропаются.
        var processor = CreateProcessor(inboundQueueCapacity: 2);
        var endpoint = new IPEndPoint(IPAddress.Parse("127.0.0.1"), 34569);

        // Подготовка accepted-клиента, чтобы disconnect не был отфильтрован.
        var entity = _gameWorld.CreatePlayerEntity(1u);
        // The connection must be accepted and tied to a live entity. Without that, the disconnect
        // may be filtered and OnClientDisconnect would not fire, so the delivery assertion would
        // fail for the wrong reason.
        var connection = _connectionManager.UpdateClient(endpoint);
        connection.IsAccepted = true;
        // The entity id is set to creationIndex + 1, so the value is offset by one from the
        // creation index. The three tests that build an accepted client keep this same offset.
        connection.EntityId = (uint)entity.creationIndex + 1;

        var disconnected = new System.Collections.Generic.List<IPEndPoint>();
        processor.OnClientDisconnect += ep => disconnected.Add(ep);

        // Заполняем lossy-полосу.
        await processor.ProcessMessage(LossyMessageBytes(), endpoint);
        await processor.ProcessMessage(LossyMessageBytes(), endpoint);
        Assert.That(processor.InboundQueueDepth, Is.EqualTo(2), "Lossy-полоса должна быть заполнена до cap.");

        // Ставим disconnect — bypass-канал, минует cap lossy-канала.
        processor.EnqueueDisconnect(endpoint);

        // Бомбардируем дальше — все течат в lossy → дропаются при полном cap.
        await processor.ProcessMessage(LossyMessageBytes(), endpoint);
        await processor.ProcessMessage(LossyMessageBytes(), endpoint);

        // A single UpdateAsync call is enough to drain everything queued, both the lossy messages
        // and the disconnect.
        await processor.UpdateAsync();

        // Disconnect должен выдаться в обход cap'а.
        Assert.That(disconnected, Does.Contain(endpoint),
            "EnqueueDisconnect accepted-клиента должен пройти в обход cap (U2-oudg reliable).");
        // Four lossy messages are sent against a cap of 2. The dropped count of 2 shows that the
        // disconnect queued between them did not take a lossy slot.
        Assert.That(processor.InboundDroppedCount, Is.EqualTo(2),
            "Lossy-сообщения сверх cap должны дропнуться, не затрагивая reliable disconnect.");
        // Depth returns to 0 after UpdateAsync. This means both the lossy lane and the bypassed
        // disconnect were fully drained.
        Assert.That(processor.InboundQueueDepth, Is.EqualTo(0));
    }

    [Test]
    public async Task MixedFlow_AfterFullDrain_DepthIsZero_DespiteDrops()
    {
        // Smoke test: дренаж обеспечивает depth=0 после UpdateAsync, даже когда
        // в drop-окне накопился DroppedCount > 0 (он не инкрементит depth).
        var processor = CreateProcessor(inboundQueueCapacity: 2);
        var endpoint = new IPEndPoint(IPAddress.Parse("127.0.0.1"), 34570);

        var entity = _gameWorld.CreatePlayerEntity(1u);
        var connection = _connectionManager.UpdateClient(endpoint);
        connection.IsAccepted = true;
        connection.EntityId = (uint)entity.creationIndex + 1;

        // 2 lossy заполняют cap
        await processor.ProcessMessage(LossyMessageBytes(), endpoint);
        await processor.ProcessMessage(LossyMessageBytes(), endpoint);
        // ещё 1 lossy дропается
        await processor.ProcessMessage(LossyMessageBytes(), endpoint);
        // disconnect через bypass-канал
        processor.EnqueueDisconnect(endpoint);
        // и ещё 1 lossy дропается
        await processor.ProcessMessage(LossyMessageBytes(), endpoint);

        // Two lossy messages are admitted and one disconnect goes through the bypass, so depth is
        // 2 + 1 = 3. The two dropped lossy messages add nothing to depth and only raise the
        // dropped counter.
        Assert.That(processor.InboundQueueDepth, Is.EqualTo(3),
            "Дропнутые lossy-сообщения не должны увеличивать depth; disconnect bypass — должен.");
        Assert.That(processor.InboundDroppedCount, Is.EqualTo(2),
            "Ровно 2 lossy дропнуты.");

        await processor.UpdateAsync();

        Assert.That(processor.InboundQueueDepth, Is.EqualTo(0),
            "После полного дренажа depth обязан вернуться к 0, несмотря на дропы.");
    }

    /// <summary>
    /// The limit check runs before the depth is incremented, so with cap 3 the third message is
    /// still admitted (depth 2 -&gt; 3) and only the fourth is dropped (depth stays 3, dropped goes
    /// 0 -&gt; 1).
    /// </summary>
    [Test]
    public async Task DropTriggers_ExactlyAtDepthEqualsCap()
    {
        // Boundary: ProcessMessage использует >= проверку. depth == cap → drop,
        // depth == cap-1 → accept и инкремент до cap.
        var processor = CreateProcessor(inboundQueueCapacity: 3);
        var endpoint = new IPEndPoint(IPAddress.Parse("127.0.0.1"), 34571);

        await processor.ProcessMessage(LossyMessageBytes(), endpoint);
        await processor.ProcessMessage(LossyMessageBytes(), endpoint);
        Assert.That(processor.InboundQueueDepth, Is.EqualTo(2));
        Assert.That(processor.InboundDroppedCount, Is.EqualTo(0),
            "На depth < cap дропов быть не должно.");

        await processor.ProcessMessage(LossyMessageBytes(), endpoint);
        Assert.That(processor.InboundQueueDepth, Is.EqualTo(3),
            "Сообщение, доводящее до depth==cap, ещё принимается (>= проверяется ДО инкремента).");
        Assert.That(processor.InboundDroppedCount, Is.EqualTo(0));

        await processor.ProcessMessage(LossyMessageBytes(), endpoint);
        Assert.That(processor.InboundQueueDepth, Is.EqualTo(3),
            "depth не превышает cap.");
        Assert.That(processor.InboundDroppedCount, Is.EqualTo(1),
            "Сообщение при depth==cap (>=) должно дропнуться.");
    }

    [Test]
    public async Task ExtremeCapOne_AdmitsOneLossy_BypassesDisconnect()
    {
        // cap=1 — самый жёсткий. Lossy-канал вмещает ровно одно
        // сообщение; сверх — дроп. Disconnect (через bypass) при этом всё равно попадает
        // в OnClientDisconnect. Это финальный smoke необходимости bypass'а — без него
        // dropped disconnect был бы невозможен при cap=1.
        var processor = CreateProcessor(inboundQueueCapacity: 1);
        // With cap 1, a single lossy message fills the lane. This is the tightest case for showing
        // that the disconnect does not depend on a free slot.
        var endpoint = new IPEndPoint(IPAddress.Parse("127.0.0.1"), 34572);

        var entity = _gameWorld.CreatePlayerEntity(1u);
        var connection = _connectionManager.UpdateClient(endpoint);
        connection.IsAccepted = true;
        connection.EntityId = (uint)entity.creationIndex + 1;

        var disconnected = new System.Collections.Generic.List<IPEndPoint>();
        processor.OnClientDisconnect += ep => disconnected.Add(ep);

        // 2 lossy: первое проходит, второе дропается
        await processor.ProcessMessage(LossyMessageBytes(), endpoint);
        await processor.ProcessMessage(LossyMessageBytes(), endpoint);

        // One message is admitted (depth 1) and the second is dropped (dropped 1), before the
        // disconnect is queued.
        Assert.That(processor.InboundQueueDepth, Is.EqualTo(1), "cap=1 вмещает ровно одно lossy.");
        Assert.That(processor.InboundDroppedCount, Is.EqualTo(1), "Второе lossy при cap=1 дропнуто.");

        // Disconnect должен пройти в обход cap
        processor.EnqueueDisconnect(endpoint);
        await processor.UpdateAsync();

        Assert.That(disconnected, Does.Contain(endpoint),
            "Disconnect должен пройти bypass'ом даже при cap=1 и полной lossy-полосе.");
        // After the drain, depth is 0 even though the lane was full when the disconnect was
        // enqueued.
        Assert.That(processor.InboundQueueDepth, Is.EqualTo(0));
    }

    [Test]
    public async Task RestartGame_Unaccepted_DrainsCleanly_AsLossyMessage()
    {
        // RestartGame от unaccepted — должен попасть в _playerInputsAllClients,
        // дренироваться, и быть молча проигнорирован консьюмером без исключений.
        // Эта проверка Process<T>-ветки с обязательным gate A1 (break для не-Connect/Authentication).
        var processor = CreateProcessor(inboundQueueCapacity: 4);
        var endpoint = new IPEndPoint(IPAddress.Parse("127.0.0.1"), 34573);

        // An empty RestartGame payload is enough here. The endpoint is never registered with the
        // ConnectionManager, so the sender stays unaccepted.
        var bytes = new ClientMessageProto { RestartGame = new RestartGameProto() }.ToByteArray();

        // The message from the unaccepted client still counts toward depth. Admission to the queue
        // happens before any acceptance check.
        await processor.ProcessMessage(bytes, endpoint);
        Assert.That(processor.InboundQueueDepth, Is.EqualTo(1));

        // UpdateAsync не должен упасть — внутри gate A1 для unaccepted делает break.
        Assert.DoesNotThrowAsync(async () => await processor.UpdateAsync(),
            "RestartGame от unaccepted клиента должен дренироваться без исключения (gate A1 → break).");
        // The message was consumed, not dropped. Depth falls to 0 while the dropped counter stays
        // at 0.
        Assert.That(processor.InboundQueueDepth, Is.EqualTo(0));
        Assert.That(processor.InboundDroppedCount, Is.EqualTo(0));
    }
}
