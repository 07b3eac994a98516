/*
 * Checks that the world directory inside each owner's session snapshot names stations from every
 * sector, using live runtime state. Most tests build a two-sector GameWorldManager with
 * restoration objects removed and connect a MessageProcessor to a loopback UdpServer. Each binds a
 * UDP client's endpoint to a docked player entity, makes the sector's cadence emit, and decodes
 * the datagram the client receives. The snapshot is then formatted as protobuf JSON and read
 * through NativeStationName. The last two tests call RuntimeStationDirectory directly, with no
 * networking, and every test calls TearDown in a finally block so it runs even when an assertion
 * throws.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json;
using Google.Protobuf;
using Google.Protobuf.Collections;
using Microsoft.Extensions.Logging.Abstractions;
using NUnit.Framework;
using ALRALOR.Server;
using ALRALOR.Server.Network;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.ECS.Systems;
using ALRALOR.Shared.Network;
using ALRALOR.Shared.Personal;
using ALRALOR.Shared.Proto;
using ALRALOR.Shared.Restoration;
using ALRALOR.Shared.Tests.Helpers;

namespace ALRALOR.Shared.Tests.Server;

[TestFixture]
public class WorldDirectorySnapshotTests
{
    /// <summary>
    /// Runs once with the player in each sector, so the directory must list both worlds whichever
    /// sector's cadence builds the snapshot.
    /// </summary>
    [TestCase(1)]
    [TestCase(2)]
    public async Task ColdOwnerSnapshot_WithoutContractOrOffers_ContainsNativeNamesOfBothWorlds(int playerSector)
    {
        var configs = GalaxyTestFixtures.TwinSectorConfigs();
        // Removes every restoration object so that only the station data edited below shapes the
        // directory.
        foreach (var config in configs.Values)
            config.Sector.RestorationObjects = Array.Empty<RestorationObjectData>();
        configs[1].Sector.Stations[0].NameByLocale = new Dictionary<string, string>
        {
            ["ru"] = "Аврора",
            ["en"] = "Aurora"
        };
        configs[1].Sector.Stations[0].NativeLocale = "ru";
        // Sector 2's station has no ru key at all, yet the helper reads ru, so this case passes
        // only if the snapshot carries the zh native name under that key.
        configs[2].Sector.Stations[0].NameByLocale = new Dictionary<string, string>
        {
            ["zh"] = "开物 · KW-1668",
            ["en"] = "Kaiwu · KW-1668"
        };
        configs[2].Sector.Stations[0].NativeLocale = "zh";
        var worlds = new GameWorldManager(GalaxyTestFixtures.TwinManifest(), configs, 1f / 30f);
        try
        {
            // Port 0 lets the OS choose free ports for both the client and the server socket.
            using var client = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            using var udp = new UdpServer(0, NullLogger<UdpServer>.Instance, IPAddress.Loopback);
            var connections = new ConnectionManager(NullLogger<ConnectionManager>.Instance);
            var processor = new MessageProcessor(
                NullLogger<MessageProcessor>.Instance,
                connections,
                worlds.StartWorld,
                udp,
                worldManager: worlds);
            // Docked at local station 1 of the player's own sector with no contract cards, so the
            // snapshot is cold: the assertions below require no active and no available contracts.
            var player = PlayerSessionTestFixture.CreateDockedPlayerWithCards(
                worlds.Worlds[playerSector].Context,
                new StationAddress(playerSector, 1),
                new List<ContractCard>());
            player.AddPlayerOwned(1);
            // Registers the client's real bound endpoint, marks it accepted and points it at the
            // player's sector and entity; EntityId is the player's creationIndex plus one.
            var connection = connections.UpdateClient((IPEndPoint)client.Client.LocalEndPoint!);
            connection.IsAccepted = true;
            connection.SectorId = playerSector;
            connection.EntityId = (uint)player.creationIndex + 1;

            var snapshot = await ReceiveSnapshot(processor, playerSector, player, client, 1000d);

            Assert.That(snapshot.ActiveContract, Is.Null);
            Assert.That(snapshot.AvailableContracts, Is.Empty);
            // JsonFormatter writes proto field names in lowerCamelCase, which is why the lookups
            // use worldDirectory, sectorId and stationId.
            using var json = JsonDocument.Parse(JsonFormatter.Default.Format(snapshot));
            Assert.That(NativeStationName(json, 1, 1), Is.EqualTo("Аврора"));
            // Both sectors have a station with local ID 1, so each entry must be told apart by the
            // sector and station pair together.
            Assert.That(
                NativeStationName(json, 2, 1),
                Is.EqualTo("开物 · KW-1668"),
                "The same local ID in another sector must carry its own live native name.");
        }
        finally
        {
            worlds.TearDown();
        }
    }

    /// <summary>
    /// The first snapshot at 1000 ms is a baseline; sector 2's station is then renamed on its live
    /// component, and the snapshot at 6000 ms must already show the new name although the player
    /// stays in sector 1.
    /// </summary>
    [Test]
    public async Task RemoteRuntimeNameChanged_KeepalivePublishesTheLiveNameWithoutVisit()
    {
        var configs = GalaxyTestFixtures.TwinSectorConfigs();
        foreach (var config in configs.Values)
            config.Sector.RestorationObjects = Array.Empty<RestorationObjectData>();
        var worlds = new GameWorldManager(GalaxyTestFixtures.TwinManifest(), configs, 1f / 30f);
        try
        {
            using var client = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            using var udp = new UdpServer(0, NullLogger<UdpServer>.Instance, IPAddress.Loopback);
            var connections = new ConnectionManager(NullLogger<ConnectionManager>.Instance);
            var processor = new MessageProcessor(
                NullLogger<MessageProcessor>.Instance,
                connections,
                worlds.StartWorld,
                udp,
                worldManager: worlds);
            var player = PlayerSessionTestFixture.CreateDockedPlayerWithCards(
                worlds.StartWorld.Context,
                new StationAddress(1, 1),
                new List<ContractCard>());
            player.AddPlayerOwned(1);
            var connection = connections.UpdateClient((IPEndPoint)client.Client.LocalEndPoint!);
            connection.IsAccepted = true;
            connection.SectorId = 1;
            connection.EntityId = (uint)player.creationIndex + 1;
            await ReceiveSnapshot(processor, 1, player, client, 1000d);

            // Edits the ECS component, not configs, so the expected name exists only in runtime
            // state.
            var remote = worlds.Worlds[2].Context.GetEntities(GameMatcher.StationConfig).Single(
                entity => entity.stationConfig.Id == 1);
            remote.stationConfig.NameByLocale = new Dictionary<string, string>
            {
                ["ru"] = "The Manifest",
                ["en"] = "The Manifest"
            };

            // The second emit is 5000 ms after the first; ReceiveSnapshot asserts that the cadence
            // does emit at this time.
            var snapshot = await ReceiveSnapshot(processor, 1, player, client, 6000d);
            using var json = JsonDocument.Parse(JsonFormatter.Default.Format(snapshot));
            Assert.That(
                NativeStationName(json, 2, 1),
                Is.EqualTo("The Manifest"),
                "Display metadata must observe runtime changes, not reread authored config or wait for a visit.");
        }
        finally
        {
            worlds.TearDown();
        }
    }

    /// <summary>
    /// With false, station 2:2 starts pending and is materialized mid-test; with true, it is passed
    /// as completed at construction. Both paths must end with the same live station and the same
    /// snapshot results.
    /// </summary>
    [TestCase(false)]
    [TestCase(true)]
    public async Task RestorationMaterialization_UsesStableCatalogJoin_WithoutLeakingHiddenProject(
        bool restoredAtBoot)
    {
        var configs = GalaxyTestFixtures.TwinSectorConfigs();
        foreach (var config in configs.Values)
            config.Sector.RestorationObjects = Array.Empty<RestorationObjectData>();
        var stationData = configs[2].Sector.Stations[1];
        stationData.NameByLocale = new Dictionary<string, string> { ["en"] = "The Manifest" };
        stationData.NativeLocale = "en";
        // Object 901 targets station 2:2, is not known from the start and sits at that station's
        // own position.
        var remote = RestorationTestData.ObjectData(
            901,
            "remote_logistics_station",
            "station:2:2",
            RestorationObjectKind.Station,
            knownFromStart: false,
            jumpPointIdOrZero: 0,
            position: stationData.Position,
            interactionRange_m: 5000f);
        configs[2].Sector.RestorationObjects = new[] { remote };
        // The catalog is built after object 901 is attached to sector 2, so it holds the link from
        // 901 to station 2:2 that the join needs later.
        var catalog = RestorationCatalog.Build(configs.Values.Select(config => config.Sector));
        var restored = restoredAtBoot
            ? new[] { WorldObjectKey.Station(2, 2) }
            : Array.Empty<WorldObjectKey>();
        var worlds = new GameWorldManager(
            GalaxyTestFixtures.TwinManifest(),
            configs,
            1f / 30f,
            completedRestorationObjects: restored);
        try
        {
            using var clientA = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            using var clientB = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            using var udp = new UdpServer(0, NullLogger<UdpServer>.Instance, IPAddress.Loopback);
            var connections = new ConnectionManager(NullLogger<ConnectionManager>.Instance);
            var processor = new MessageProcessor(
                NullLogger<MessageProcessor>.Instance,
                connections,
                worlds.StartWorld,
                udp,
                restorationCatalog: catalog,
                worldManager: worlds);
            // Both players dock at 1:1 with different owner values; only player A receives project
            // 901, so player B is the outsider.
            var playerA = PlayerSessionTestFixture.CreateDockedPlayerWithCards(
                worlds.StartWorld.Context,
                new StationAddress(1, 1),
                new List<ContractCard>());
            var playerB = PlayerSessionTestFixture.CreateDockedPlayerWithCards(
                worlds.StartWorld.Context,
                new StationAddress(1, 1),
                new List<ContractCard>());
            playerA.AddPlayerOwned(1);
            playerB.AddPlayerOwned(2);
            // Player A's entry for 901 in sector 2 becomes the current project; its completion
            // flag starts equal to restoredAtBoot and is set true after materialization in the
            // pending branch.
            var known = RestorationTestData.PlayerEntry(
                901,
                "remote_logistics_station",
                RestorationObjectKind.Station,
                2);
            known.IsCompleted = restoredAtBoot;
            playerA.AddRestorationProjects(new List<RestorationProjectEntry> { known }, currentProjectId: 901);
            foreach (var (testClient, entity) in new[] { (clientA, playerA), (clientB, playerB) })
            {
                var connection = connections.UpdateClient((IPEndPoint)testClient.Client.LocalEndPoint!);
                connection.IsAccepted = true;
                connection.SectorId = 1;
                connection.EntityId = (uint)entity.creationIndex + 1;
            }

            // Only while 2:2 is pending: B's snapshot must hold no restoration projects, no
            // logical ID and not the station's future name.
            if (!restoredAtBoot)
            {
                var hidden = await ReceiveSnapshot(processor, 1, playerB, clientB, 1000d);
                Assert.That(hidden.RestorationProjects, Is.Empty);
                Assert.That(
                    JsonFormatter.Default.Format(hidden),
                    Does.Not.Contain("remote_logistics_station"));
                Assert.That(
                    JsonFormatter.Default.Format(hidden),
                    Does.Not.Contain("The Manifest"),
                    "A pending object must not reveal its future operational station name.");

                // MaterializeStation must report success for the pending station built from
                // stationData.
                Assert.That(
                    SectorInitializationSystem.MaterializeStation(worlds.Worlds[2].Context, stationData),
                    Is.True);
                known.IsCompleted = true;
            }

            // Both branches reach this point with 2:2 live. The component's logical ID is empty,
            // so a logicalObjectId in A's snapshot can only come from the catalog.
            var live = worlds.Worlds[2].Context.GetEntities(GameMatcher.StationConfig).Single(
                entity => entity.stationConfig.Id == 2).stationConfig;
            Assert.That(live.IsRestorationPending, Is.False);
            Assert.That(
                live.RestorationLogicalObjectId,
                Is.Empty,
                "The live component clears this field: only the stable catalog can supply the join.");

            // At 6000 ms each client receives its own snapshot, and the two must agree on the
            // public name.
            var snapshotA = await ReceiveSnapshot(processor, 1, playerA, clientA, 6000d);
            var snapshotB = await ReceiveSnapshot(processor, 1, playerB, clientB, 6000d);
            using var jsonA = JsonDocument.Parse(JsonFormatter.Default.Format(snapshotA));
            using var jsonB = JsonDocument.Parse(JsonFormatter.Default.Format(snapshotB));
            Assert.That(NativeStationName(jsonA, 2, 2), Is.EqualTo("The Manifest"));
            Assert.That(
                NativeStationName(jsonB, 2, 2),
                Is.EqualTo("The Manifest"),
                "An operational station has a public name even when another player restored it.");
            // Finds A's directory entry for 2:2 so its catalog-joined logicalObjectId can be
            // checked.
            var joined = jsonA.RootElement
                .GetProperty("worldDirectory")
                .GetProperty("stations")
                .EnumerateArray()
                .Single(entry =>
                    entry.GetProperty("sectorId").GetUInt32() == 2 &&
                    entry.GetProperty("stationId").GetUInt32() == 2);
            Assert.That(
                joined.GetProperty("logicalObjectId").GetString(),
                Is.EqualTo("remote_logistics_station"));
            // B sees the public name, but the logical ID must be absent from B's whole snapshot.
            Assert.That(
                JsonFormatter.Default.Format(snapshotB),
                Does.Not.Contain("remote_logistics_station"),
                "Public station names do not expose another owner's undiscovered project identity.");
        }
        finally
        {
            worlds.TearDown();
        }
    }

    /// <summary>
    /// Gives sector 2's station 2 a bad local ID. For 0 and -1 the ID is invalid, so the count for
    /// 2:1 stays 1. For 1 it duplicates sector 2's existing station 1, so the expected count is 0.
    /// </summary>
    [TestCase(0)]
    [TestCase(-1)]
    [TestCase(1)]
    public void CorruptOrDuplicateLocalId_DoesNotAliasAnotherGlobalStation(int badId)
    {
        var configs = GalaxyTestFixtures.TwinSectorConfigs();
        foreach (var config in configs.Values)
            config.Sector.RestorationObjects = Array.Empty<RestorationObjectData>();
        var worlds = new GameWorldManager(GalaxyTestFixtures.TwinManifest(), configs, 1f / 30f);
        try
        {
            // Built directly from StartWorld and the manager, with no processor or sockets.
            var directory = new RuntimeStationDirectory(worlds.StartWorld, worlds);
            var bad = worlds.Worlds[2].Context.GetEntities(GameMatcher.StationConfig).Single(
                entity => entity.stationConfig.Id == 2).stationConfig;
            bad.Id = badId;
            bad.NameByLocale = new Dictionary<string, string> { ["ru"] = "Corrupt station" };

            // CreateSnapshot receives a new, empty entity from the start world.
            var reservation = worlds.StartWorld.Context.CreateEntity();
            var snapshot = directory.CreateSnapshot(reservation);
            // The bad station's name must not appear under any locale in any entry.
            Assert.That(
                snapshot.Stations.Any(station => station.NameByLocale.Values.Contains("Corrupt station")),
                Is.False);
            // Sector 1's station 1 shares the duplicated local ID, yet it must still appear
            // exactly once.
            Assert.That(
                snapshot.Stations.Count(station => station.SectorId == 1 && station.StationId == 1),
                Is.EqualTo(1),
                "Rejecting a remote bad address must not remove a different sector's valid local ID.");
            Assert.That(
                snapshot.Stations.Count(station => station.SectorId == 2 && station.StationId == 1),
                Is.EqualTo(badId == 1 ? 0 : 1),
                "A duplicate pair is ambiguous: neither identity may win by enumeration order.");
        }
        finally
        {
            worlds.TearDown();
        }
    }

    /// <summary>
    /// CaptureStations must return copies: a capture made before the edit keeps "Before", while a
    /// fresh capture shows "After".
    /// </summary>
    [Test]
    public void CapturedStationMetadata_DoesNotChangeWhenLiveCollectionsAreUpdated()
    {
        var configs = GalaxyTestFixtures.TwinSectorConfigs();
        foreach (var config in configs.Values)
            config.Sector.RestorationObjects = Array.Empty<RestorationObjectData>();
        var worlds = new GameWorldManager(GalaxyTestFixtures.TwinManifest(), configs, 1f / 30f);
        try
        {
            var directory = new RuntimeStationDirectory(worlds.StartWorld, worlds);
            var station = worlds.Worlds[2].Context.GetEntities(GameMatcher.StationConfig).Single(
                entity => entity.stationConfig.Id == 1).stationConfig;
            // Edits the live dictionary in place rather than replacing it, so only a copy made at
            // capture time can keep the old value.
            station.NameByLocale["ru"] = "Before";
            var before = directory.CaptureStations().Single(
                runtime => runtime.Address == new StationAddress(2, 1));
            station.NameByLocale["ru"] = "After";
            Assert.That(before.NameByLocale["ru"], Is.EqualTo("Before"));
            Assert.That(
                directory.CaptureStations().Single(
                    runtime => runtime.Address == new StationAddress(2, 1)).NameByLocale["ru"],
                Is.EqualTo("After"));
        }
        finally
        {
            worlds.TearDown();
        }
    }

    /// <summary>
    /// Forces one emission for the player at the given clock time and returns the decoded snapshot,
    /// failing the test if nothing arrives.
    /// </summary>
    private static async Task<PlayerSessionSnapshotProto> ReceiveSnapshot(
        MessageProcessor processor,
        int sectorId,
        GameEntity player,
        UdpClient client,
        double nowMs)
    {
        // The three-second token makes ReceiveAsync throw instead of hanging when no datagram
        // arrives.
        using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(3));
        // EmitForPlayer must return true; a false result fails the test before any wait begins.
        Assert.That(
            processor.SystemsForSector(sectorId).Cadence.EmitForPlayer(player, nowMs),
            Is.True);
        var received = await client.ReceiveAsync(deadline.Token);
        // The whole datagram is parsed as one ServerMessageProto, and its snapshot field must be
        // set.
        var message = ServerMessageProto.Parser.ParseFrom(received.Buffer);
        Assert.That(message.PlayerSessionSnapshot, Is.Not.Null,
            "The production owner cadence must emit its own lane.");
        return message.PlayerSessionSnapshot!;
    }

    /// <summary>
    /// Returns the ru name of the entry for the sector and station pair; Single throws when the
    /// pair appears zero or several times, so a duplicate entry also fails the test.
    /// </summary>
    private static string NativeStationName(JsonDocument json, uint sectorId, uint stationId)
    {
        var directory = json.RootElement;
        Assert.That(
            directory.TryGetProperty("worldDirectory", out var directoryElement),
            Is.True,
            "Cold player snapshot must contain the shared world directory even without a contract or offers.");
        var entry = directoryElement.GetProperty("stations").EnumerateArray().Single(identity =>
            identity.GetProperty("sectorId").GetUInt32() == sectorId &&
            identity.GetProperty("stationId").GetUInt32() == stationId);
        // GetProperty throws if the entry has no ru key, so a missing name is a failure, not a
        // null.
        return entry.GetProperty("nameByLocale").GetProperty("ru").GetString()!;
    }
}
