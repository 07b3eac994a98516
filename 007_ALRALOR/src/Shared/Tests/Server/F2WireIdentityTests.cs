using System.Net;
using System.Net.Sockets;
using Google.Protobuf;
using Microsoft.Extensions.Logging.Abstractions;
using NUnit.Framework;
using ALRALOR.Server.Config;
using GameWorldManager = ALRALOR.Server.GameWorldManager;
using ALRALOR.Server.Network;
    using ALRALOR.Shared.Config;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.Network;
using ALRALOR.Shared.Proto;
using ALRALOR.Shared.Ships;
using ALRALOR.Shared.Tests.Helpers;
namespace ALRALOR.Shared.Tests.Server;

/// <summary>
/// F2 v0.30.1 release acceptance: the real Server sequence — <c>ConnectionRequest</c> →
/// <c>NetworkGameLoop.Update</c> (the <c>ConnectionAccepted</c> emit) → ticks + visibility flush + the
/// <c>PlayerSessionSnapshot</c> emit — captured as the datagrams the client receives. A world without an F2
/// binding carries no F2 payload in the control context, snapshots or companions, and reports 5000 m/s.
/// </summary>
[TestFixture]
[Category("Integration")]
public sealed class F2WireIdentityTests
{
    /// <summary>
    /// Fixed client port; the same number builds the endpoint the server is told about, so both
    /// must stay equal.
    /// </summary>
    private const int ClientPort = 47123;

    // Time fields and the protocol number differ between runs; they are zeroed before comparison.
    private static ServerMessageProto Normalize(ServerMessageProto message)
    {
        // The message is cloned so zeroing the time fields never alters the parsed datagram the
        // caller holds.
        var normalized = message.Clone();
        if (normalized.WorldSnapshot is { } snapshot) snapshot.TimestampMs = 0;
        if (normalized.ConnectionAccepted is { } accepted) { accepted.ServerTimeMs = 0; accepted.ProtocolVersion = 0; }
        if (normalized.PlayerSessionSnapshot?.LocationContext is { } location) location.EnteredStateAtMs = 0;
        if (normalized.StationProximityEvent is { } proximity) proximity.ServerTimeMs = 0;
        return normalized;
    }

    // The session generation is per connection; its encoded bytes are replaced with zeros.
    private static string Hex(byte[] bytes, string generation)
        => Convert.ToHexString(bytes).Replace(Convert.ToHexString(System.Text.Encoding.UTF8.GetBytes(generation)),
            Convert.ToHexString(System.Text.Encoding.UTF8.GetBytes(new string('0', generation.Length))), StringComparison.Ordinal);
    // Real Server sequence: ConnectionRequest → GameWorldManager (StartWorld) + UdpServer + MessageProcessor +
    // NetworkGameLoop.Update (ConnectionAccepted) → ticks with pilot input (WorldSnapshot/Delta/Proximity) →
    // PlayerSessionSnapshot (NetworkGameLoop.EmitPlayerSessionSnapshotsForTest) → capture every datagram
    // received by the client, returning them as a type/hex list.
    private static async Task<List<string>> Capture(float? historicalCPrime = null, ContractOfferCatalog? contractOffers = null)
    {
        // Loaders fill static catalogs; the finally block resets them so a later test starts
        // empty.
        ShipCatalogLoader.LoadDirectory(Path.Combine(AppContext.BaseDirectory, "Tests", "Fixtures", "Ships"));
        FixedShipPresetLoader.LoadFromFile(Path.Combine(AppContext.BaseDirectory, "configs", "ship-presets", "f1.json"));
        using var client = new UdpClient(new IPEndPoint(IPAddress.Loopback, ClientPort));
        // Receive throws SocketException after 500 ms with no datagram, and the drain loop below
        // treats that as the end of the capture.
        client.Client.ReceiveTimeout = 500;
        // Port 0 lets the OS choose the server port, so only the client port is fixed.
        var udp = new UdpServer(0, NullLogger<UdpServer>.Instance, IPAddress.Loopback);
        var configs = GalaxyTestFixtures.TwinSectorConfigs();
        // Overriding CPrime_mps on every sector config gives a non-default light speed, so the
        // later absence checks cannot pass just because the default value is in use.
        if (historicalCPrime.HasValue) foreach (var config in configs.Values) config.CPrime_mps = historicalCPrime.Value;
        var manager = new GameWorldManager(GalaxyTestFixtures.TwinManifest(), configs, 1f / 30f, enableCollisions: false);
        var lines = new List<string>();
        try
        {
            var cm = new ConnectionManager(NullLogger<ConnectionManager>.Instance);
            var processor = new MessageProcessor(NullLogger<MessageProcessor>.Instance, cm, manager.StartWorld, udp, false, 4096, manager, contractOfferCatalog: contractOffers);
            var loop = new NetworkGameLoop(NullLogger<NetworkGameLoop>.Instance, manager.StartWorld, udp, cm, processor, 30f, 30f, manager);
            var endpoint = new IPEndPoint(IPAddress.Loopback, ClientPort);
            // 1. ConnectionRequest turns into a pending connection; 2. the update emits the ConnectionAccepted.
            await processor.ProcessMessage(
                new ClientMessageProto { ConnectionRequest = new ConnectionRequestProto { PlayerName = "Pilot", Version = "0.28.0", ProtocolVersion = (uint)ProtocolVersion.Current, TransportType = "udp" } }.ToByteArray(),
                endpoint);
            // The pending connection from ConnectionRequest is only accepted during this update,
            // so the GetClient call below would find nothing before it.
            await processor.UpdateAsync();
            var connection = cm.GetClient(endpoint);
            // The stored EntityId is one greater than the world's entity id, so 1 is subtracted
            // before the lookup; for EntityId 8 the lookup uses id 7.
            var entity = manager.GetWorld(connection.SectorId).GetEntityById((int)connection.EntityId!.Value - 1);
            var generation = connection.SessionGeneration;
            lines.Add("ControlContext " + Hex(connection.ControlContext.ToByteArray(), generation));
            // 3. ticks with pilot input, the filtered snapshot flush and a PlayerSessionSnapshot emit per tick.
            const double arrivedAtMs = 1_761_500_000_000d;
            // Six ticks leave margin over the at-least-5 WorldSnapshot assertions in the tests.
            for (var tick = 0; tick < 6; tick++)
            {
                entity.SetLastPilotInput(1f, 0f, 0f, 0.2f);
                manager.Execute();
                await loop.FlushFilteredSnapshotsForTest();
                // Each emit is stamped 33 ms after the previous one, about one 1/30 s tick; tick 5
                // is stamped arrivedAtMs + 165.
                await loop.EmitPlayerSessionSnapshotsForTest(arrivedAtMs + tick * 33);
            }
            var remote = new IPEndPoint(IPAddress.Any, 0);
            // The loop only reads after all ticks have been sent, so it relies on the loopback
            // socket buffering every datagram until then.
            while (true)
            {
                byte[] datagram;
                try { datagram = client.Receive(ref remote); }
                catch (SocketException) { break; }
                var message = ServerMessageProto.Parser.ParseFrom(datagram);
                // The protocol number is checked here on the raw message because Normalize sets it
                // to 0 before the hex is stored.
                if (message.ConnectionAccepted is { } accepted) Assert.That(accepted.ProtocolVersion, Is.EqualTo(ProtocolVersion.Current), "the only difference is the protocol number");
                lines.Add(message.MessageCase + " " + Hex(Normalize(message).ToByteArray(), generation));
            }
        }
        finally
        {
            udp.Dispose();
            manager.TearDown();
            ShipCatalog.Reset();
            FixedShipPresets.Reset();
        }
        return lines;
    }
    // v0.30.1: in a world without F2 the connection carries control_context.C_prime_mps=5000 and so do all
    // the snapshots.
    [Test]
    public async Task Release0301_NonF2World_Transmits5000InContextAndSnapshots()
    {
        var lines = await Capture();
        // Single fails if the control context line is missing or duplicated, and Split(' ')[1]
        // works because hex contains no spaces.
        var contextHex = lines.Single(l => l.StartsWith("ControlContext ", StringComparison.Ordinal));
        // Parse the protobuf context: a non-F2 sector transmits exactly 5000.
        var context = ControlContextProto.Parser.ParseFrom(Convert.FromHexString(contextHex.Split(' ')[1]));
        Assert.That(context.CPrimeMps, Is.EqualTo(5000f));
        var messages = lines.Where(l => !l.StartsWith("ControlContext ", StringComparison.Ordinal))
            .Select(l => ServerMessageProto.Parser.ParseFrom(Convert.FromHexString(l.Split(' ')[1]))).ToList();
        Assert.That(messages.Any(m => m.ConnectionAccepted is not null), Is.True);
        // At least five of the six flushes must reach the client as full snapshots.
        Assert.That(messages.Count(m => m.WorldSnapshot is not null), Is.GreaterThanOrEqualTo(5));
        foreach (var message in messages)
        {
            if (message.ConnectionAccepted is { } accepted) Assert.That(accepted.CPrimeMps, Is.EqualTo(5000f));
            if (message.WorldSnapshot is { } snapshot) Assert.That(snapshot.SpeedOfLightMps, Is.EqualTo(5000f));
        }
    }
    // Without an F2 binding the wire transmits neither WorldSnapshot.OwnerF2Readout nor
    // WorldSnapshot.OwnerF2Flight nor an F2 context binding nor F2OwnerCompanion.
    [Test]
    public async Task NonF2World_DoesNotCarryF2Payloads()
    {
        // The guarantee holds without the starter parcel as well.
        var contractOffers = ContractOfferCatalogLoader.LoadDefault();
        // Clearing the starter parcel shows the absence of F2 data does not depend on that default
        // offer.
        contractOffers.StarterParcel = null;
        var lines = await Capture(historicalCPrime: 3000f, contractOffers);
        Assert.That(lines.Count(l => l.StartsWith("WorldSnapshot ", StringComparison.Ordinal)), Is.GreaterThanOrEqualTo(5), "world snapshots are present");
        Assert.That(lines.Any(l => l.StartsWith("PlayerSessionSnapshot ", StringComparison.Ordinal)), Is.True, "a session snapshot is present");
        var control = ControlContextProto.Parser.ParseFrom(
            Convert.FromHexString(lines.Single(l => l.StartsWith("ControlContext ", StringComparison.Ordinal)).Split(' ')[1]));
        ServerMessageProto[] messages = lines.Where(l => !l.StartsWith("ControlContext ", StringComparison.Ordinal))
            .Select(l => ServerMessageProto.Parser.ParseFrom(Convert.FromHexString(l.Split(' ')[1]))).ToArray();
        Assert.Multiple(() =>
        {
            Assert.That(control.F2, Is.Null, "the session context of a world without F2 carries no F2 binding");
            Assert.That(messages.All(message => message.WorldSnapshot?.OwnerF2Flight is null), Is.True,
                "snapshot of a world without F2 carries no F2 flight");
            Assert.That(messages.All(message => message.WorldSnapshot?.OwnerF2Readout is null), Is.True,
                "snapshot of a world without F2 carries no F2 readout");
            // F2OwnerCompanion is a repeated field, so absence is tested with IsEmpty instead of
            // null.
            Assert.That(messages.All(message => message.F2OwnerCompanion.IsEmpty), Is.True,
                "a world without F2 sends no F2 companion");
        });
    }
}
