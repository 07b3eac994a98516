/*
 * Tests that a serialized RestartGame client message regenerates the world only when the sending
 * connection is accepted and the processor was built with allowRestart true. Each test places a
 * player ship at a known position and feeds the message through ProcessMessage for a loopback
 * endpoint. It then calls UpdateAsync before checking the ship. The rejected cases expect the
 * position unchanged. The enabled case expects the position at the origin and both linear and
 * angular momentum at zero.
 */
using System.Net;
using Google.Protobuf;
using Microsoft.Extensions.Logging.Abstractions;
using NUnit.Framework;
using ALRALOR.Server.Network;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.Math;
using ALRALOR.Shared.Network;
using ALRALOR.Shared.Proto;

namespace ALRALOR.Shared.Tests.Server;

/// <summary>
/// Гейт RestartGame: слой 1 — IsAccepted, слой 2 — флаг allowRestart,
/// плюс положительный контроль регенерации мира.
/// </summary>
[TestFixture]
public class MessageProcessorRestartGateTests
{
    /// <summary>
    /// Setup recreates these before every test, so a regeneration in one test cannot move ships in
    /// another.
    /// </summary>
    private UdpServer _udpServer = null!;
    private ConnectionManager _connectionManager = null!;
    private GameWorld _gameWorld = null!;

    [SetUp]
    public void Setup()
    {
        _udpServer = new UdpServer(0, NullLogger<UdpServer>.Instance, IPAddress.Loopback);
        _connectionManager = new ConnectionManager(NullLogger<ConnectionManager>.Instance);
        _gameWorld = new GameWorld(speedOfLight_mps: 5000f, deltaTime: 1f / 60f);
    }

    [TearDown]
    public void TearDown()
    {
        _udpServer.Dispose();
        _gameWorld.TearDown();
    }

    /// <summary>
    /// allowRestart is the only argument that varies. The world manager stays null and gates stay
    /// closed in all three tests.
    /// </summary>
    private MessageProcessor CreateProcessor(bool allowRestart)
        => new(
            NullLogger<MessageProcessor>.Instance,
            _connectionManager,
            _gameWorld,
            _udpServer,
            allowRestart,
            inboundQueueCapacity: 4096,
            worldManager: null,
            gatesAllOpen: false);

    /// <summary>
    /// Serializes a ClientMessageProto carrying an empty RestartGameProto with Google.Protobuf,
    /// producing the raw bytes ProcessMessage takes as input.
    /// </summary>
    private static byte[] RestartGameBytes()
        => new ClientMessageProto { RestartGame = new RestartGameProto() }.ToByteArray();

    /// <summary>
    /// The position is replaced with distinctive non-zero coordinates, so a regeneration, which
    /// moves the ship to the origin, is detectable.
    /// </summary>
    private GameEntity CreatePlayerWithKnownPosition(Vector2 position)
    {
        var ship = _gameWorld.CreatePlayerEntity(clientId: 1, shipConfig: null);
        ship.ReplaceTransform2D(position, 0f);
        return ship;
    }

    // Слой 1: клиент не прошёл Init/GameData. RestartGame должен игнорироваться.
    [Test]
    public async Task RestartGame_FromUnacceptedClient_DoesNotRegenerate()
    {
        var processor = CreateProcessor(allowRestart: true);
        // No connection is registered for this endpoint, so the sender has never been accepted.
        // Each test uses its own port, so endpoints never coincide.
        var endpoint = new IPEndPoint(IPAddress.Parse("127.0.0.1"), 23456);
        var knownPos = new Vector2(4321f, 8765f);
        var ship = CreatePlayerWithKnownPosition(knownPos);

        await processor.ProcessMessage(RestartGameBytes(), endpoint);
        await processor.UpdateAsync();

        // The tolerance of 1e-6 allows float comparison while still catching any movement from the
        // known coordinates.
        Assert.That(ship.transform2D.Position.X, Is.EqualTo(knownPos.X).Within(1e-6f),
            "Unaccepted RestartGame не должен регенерировать мир (слой 1 IsAccepted).");
        Assert.That(ship.transform2D.Position.Y, Is.EqualTo(knownPos.Y).Within(1e-6f));
    }

    // Слой 2: клиент прошёл handshake, но allowRestart=false.
    [Test]
    public async Task RestartGame_AcceptedClient_RestartDisabled_DoesNotRegenerate()
    {
        var processor = CreateProcessor(allowRestart: false);
        var endpoint = new IPEndPoint(IPAddress.Parse("127.0.0.1"), 23457);
        var knownPos = new Vector2(1111f, 2222f);
        var ship = CreatePlayerWithKnownPosition(knownPos);

        // Имитируем accepted-клиента: ConnectionManager.UpdateClient + IsAccepted.
        var connection = _connectionManager.UpdateClient(endpoint);
        connection.IsAccepted = true;
        // The connection's EntityId is set to the ship's creationIndex plus one. The enabled test
        // uses the same mapping to tie the connection to this ship.
        connection.EntityId = (uint)(ship.creationIndex + 1);

        await processor.ProcessMessage(RestartGameBytes(), endpoint);
        await processor.UpdateAsync();

        Assert.That(ship.transform2D.Position.X, Is.EqualTo(knownPos.X).Within(1e-6f),
            "RestartGame при U2_ALLOW_RESTART=false не должен регенерировать мир (слой 2).");
        Assert.That(ship.transform2D.Position.Y, Is.EqualTo(knownPos.Y).Within(1e-6f));
    }

    // Положительный контроль: accepted + allowRestart=true должен регенерировать.
    [Test]
    public async Task RestartGame_AcceptedClient_RestartEnabled_Regenerates()
    {
        var processor = CreateProcessor(allowRestart: true);
        var endpoint = new IPEndPoint(IPAddress.Parse("127.0.0.1"), 23458);
        var ship = CreatePlayerWithKnownPosition(new Vector2(5555f, 6666f));
        // Non-zero linear and angular momentum lets the assertions below show that regeneration
        // clears momentum as well as position.
        ship.ReplaceMomentum(new Vector2(700f, 800f), 9f);

        var connection = _connectionManager.UpdateClient(endpoint);
        connection.IsAccepted = true;
        connection.EntityId = (uint)(ship.creationIndex + 1);

        await processor.ProcessMessage(RestartGameBytes(), endpoint);
        await processor.UpdateAsync();

        // Position 5555/6666 must become exactly 0/0, within the same 1e-6 tolerance.
        Assert.That(ship.transform2D.Position.X, Is.EqualTo(0f).Within(1e-6f),
            "RestartGame при accepted + allowRestart=true должен сбросить позицию в (0,0).");
        Assert.That(ship.transform2D.Position.Y, Is.EqualTo(0f).Within(1e-6f));
        Assert.That(ship.momentum.Linear.Magnitude, Is.EqualTo(0f).Within(1e-6f),
            "RegenerateWorld должен обнулить momentum (A3).");
        Assert.That(ship.momentum.Angular, Is.EqualTo(0f).Within(1e-6f));
    }
}
