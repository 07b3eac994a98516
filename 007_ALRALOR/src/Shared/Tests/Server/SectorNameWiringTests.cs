/*
 * Checks that locale-keyed region, sector, station and jump-gate names from a region manifest
 * reach the client inside the sector config of the context_config message. Setup builds a loopback
 * UDP server, a connection manager, a two-sector world manager from a twin fixture manifest, a
 * message processor and a network game loop. The capture helper taps outbound datagrams, sends a
 * connection request, drives one update and one snapshot flush, then returns the first sector
 * config after checking that it came before any snapshot. One test instead loads a real galaxy
 * file and calls the message gate directly. The legacy test rebuilds the stack around a single
 * world with no manifest.
 */
using System.Net;
using System.Net.Sockets;
using Google.Protobuf;
using Microsoft.Extensions.Logging.Abstractions;
using NUnit.Framework;
using ALRALOR.Server;
using ALRALOR.Server.Network;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.Network;
using ALRALOR.Shared.Proto;
using ALRALOR.Shared.Tests.Helpers;

namespace ALRALOR.Shared.Tests.Server;

/// <summary>
/// Проводка карт имён до клиента: regionNameByLocale, nameByLocale сектора и
/// destinationNameByLocale ворот из манифеста региона обязаны доехать в
/// <see cref="SectorConfigProto"/> внутри context_config, до первого snapshot.
/// Без манифеста карты остаются пустыми, а скаляр name заполняется как прежде.
/// </summary>
[TestFixture]
public class SectorNameWiringTests
{
    /// <summary>
    /// Each constant is distinct, so an assert can tell which manifest entry reached which wire
    /// field. Sector 2 is authored under zh, which shows that a non-en native locale still lands
    /// under the ru key.
    /// </summary>
    private const string NativeRegionName = "Twin Frontier";
    private const string NativeSector1Name = "Twin Alpha";
    private const string NativeSector2Name = "测试贝塔";
    /// <summary>
    /// These are rebuilt before every test; the legacy test replaces the network fields with its
    /// own stack.
    /// </summary>
    private UdpServer _udp;
    private ConnectionManager _cm;
    private GameWorldManager _manager;
    private MessageProcessor _processor;
    private NetworkGameLoop _loop;

    [SetUp]
    public void Setup()
    {
        // Port 0 on loopback lets the OS choose a free port. Outbound traffic is read through
        // OutboundTap, not received on a socket.
        _udp = new UdpServer(port: 0, NullLogger<UdpServer>.Instance, listenAddress: IPAddress.Loopback);
        _cm = new ConnectionManager(NullLogger<ConnectionManager>.Instance, null, null);
        // Карты имён задаются здесь явно — под assert, а не под предположением
        // «так случайно вышло».
        GalaxyConfig manifest = GalaxyTestFixtures.TwinManifest();
        // Only en and zh entries are set here, yet the tests expect these same values under ru.
        // That confirms the authored native-locale name is what gets copied into the ru key.
        manifest.NameByLocale["en"] = NativeRegionName;
        manifest.NativeLocale = "en";
        manifest.Sectors[0].NameByLocale["en"] = NativeSector1Name;
        manifest.Sectors[0].NativeLocale = "en";
        manifest.Sectors[1].NameByLocale["zh"] = NativeSector2Name;
        manifest.Sectors[1].NativeLocale = "zh";
        // Each step is 1/30 s, matching the 30 Hz send and physics rates given to the loop below.
        _manager = new GameWorldManager(
            manifest,
            GalaxyTestFixtures.TwinSectorConfigs(),
            deltaTime: 1f / 30f,
            enableCollisions: false);
        // Passing worldManager is the manifest-aware path; the legacy test builds the processor
        // without it and expects empty maps.
        _processor = new MessageProcessor(
            NullLogger<MessageProcessor>.Instance,
            _cm,
            _manager.StartWorld,
            _udp,
            worldManager: _manager);
        _loop = new NetworkGameLoop(
            NullLogger<NetworkGameLoop>.Instance,
            _manager.StartWorld,
            _udp,
            _cm,
            _processor,
            sendRate: 30f,
            physicsRate: 30f,
            manager: _manager);
    }

    [TearDown]
    public void TearDown()
    {
        // The UDP server is disposed first, then the manager tears down its worlds.
        _udp.Dispose();
        _manager.TearDown();
    }

    /// <summary>
    /// Builds the connection request that every capture sends as raw protobuf bytes.
    /// </summary>
    private static ClientMessageProto ConnReq() => new()
    {
        ConnectionRequest = new ConnectionRequestProto
        {
            PlayerName = "TestPilot",
            Version = "0.25.0",
            ProtocolVersion = 31,
            TransportType = "websocket",
        },
    };

    /// <summary>
    /// Runs one connect cycle against the given port and returns the sector config the client would
    /// receive. It fails the test if no context_config was sent, or if it arrived after a snapshot.
    /// </summary>
    private async Task<SectorConfigProto> ConnectAndCaptureSectorConfig(int port)
    {
        var endpoint = new IPEndPoint(IPAddress.Loopback, port);
        var messages = new List<ServerMessageProto>();
        // The tap replaces any earlier one and keeps only datagrams addressed to this endpoint,
        // parsing each one as a ServerMessageProto in send order.
        _udp.OutboundTap = (bytes, sentEndpoint) =>
        {
            if (sentEndpoint.Equals(endpoint))
            {
                messages.Add(ServerMessageProto.Parser.ParseFrom(bytes));
            }
        };

        // No real socket stands behind this endpoint; the processor only uses it as the client's
        // address.
        await _processor.ProcessMessage(ConnReq().ToByteArray(), endpoint);
        // UpdateAsync runs after ProcessMessage to act on the received request, and the flush then
        // emits a snapshot whose position can be compared with context_config.
        await _processor.UpdateAsync();

        await _loop.FlushFilteredSnapshotsForTest();

        // FindIndex returns -1 when nothing matches, so the first assert catches a missing
        // context_config. If no snapshot arrived, -1 is not greater than a non-negative index, so
        // the second assert fails too.
        int contextIndex = messages.FindIndex(message => message.ContextConfig != null);
        int snapshotIndex = messages.FindIndex(message => message.WorldSnapshot != null);
        Assert.That(contextIndex, Is.GreaterThanOrEqualTo(0), "guard: клиенту ушёл context_config");
        Assert.That(snapshotIndex, Is.GreaterThan(contextIndex), "context_config обязан прийти до первого snapshot");
        // Only the first context_config is inspected.
        var config = messages[contextIndex].ContextConfig.SectorConfig;
        Assert.That(config, Is.Not.Null, "guard: context_config несёт sector_config");
        return config;
    }

    [Test]
    public async Task RegionName_FromManifest_ReachesClientInSectorConfig()
    {
        // Канонический ключ — «ru» независимо от нативной локали манифеста.
        var config = await ConnectAndCaptureSectorConfig(port: 52401);

        Assert.That(config.RegionNameByLocale.ContainsKey("ru"), Is.True,
            "имя региона обязано доехать до клиента: строка проводки в конструкторе MessageProcessor — единственный её источник");
        Assert.That(config.RegionNameByLocale["ru"], Is.EqualTo(NativeRegionName),
            "имя региона едет ИЗ МАНИФЕСТА, а не откуда-то ещё");
    }

    [Test]
    public async Task OwnSectorName_FromManifest_ReachesClientInSectorConfig()
    {
        var config = await ConnectAndCaptureSectorConfig(port: 52402);

        // Sector 1 is the fixture's start sector, so its own name is the one expected here.
        Assert.That(config.SectorId, Is.EqualTo(1), "guard: стартовый сектор фикстуры");
        Assert.That(config.NameByLocale.ContainsKey("ru"), Is.True,
            "имя своего сектора обязано доехать до клиента");
        Assert.That(config.NameByLocale["ru"], Is.EqualTo(NativeSector1Name));
        // Скалярное name остается — карта добавлена рядом, а не заменила его.
        Assert.That(config.Name, Is.Not.Empty,
            "скаляр name сохранён — карта имён аддитивна, а не заменяет его");
    }

    [Test]
    public async Task DestinationSectorName_FromManifest_ReachesClientOnJumpPoint()
    {
        var config = await ConnectAndCaptureSectorConfig(port: 52403);

        // Single throws unless exactly one gate leads to sector 2, so a missing or duplicated gate
        // fails before the name checks run.
        var gate = config.JumpPoints.Single(jp => jp.DestinationSectorId == 2);
        Assert.That(gate.DestinationNameByLocale.ContainsKey("ru"), Is.True,
            "имя соседа обязано доехать на воротах: в конфиг ворот оно не входит, сервер обогащает его из манифеста региона");
        Assert.That(gate.DestinationNameByLocale["ru"], Is.EqualTo(NativeSector2Name));
    }

    [Test]
    public async Task AllThreeNames_RideTheSameSectorConfig()
    {
        // Один SectorConfigProto обязан нести все три имени.
        var config = await ConnectAndCaptureSectorConfig(port: 52404);
        var gate = config.JumpPoints.Single(jp => jp.DestinationSectorId == 2);

        // Assert.Multiple reports every mismatch together instead of stopping at the first one.
        Assert.Multiple(() =>
        {
            Assert.That(config.NameByLocale["ru"], Is.EqualTo(NativeSector1Name));
            Assert.That(config.RegionNameByLocale["ru"], Is.EqualTo(NativeRegionName));
            Assert.That(gate.DestinationNameByLocale["ru"], Is.EqualTo(NativeSector2Name));
        });
    }

    [Test]
    public async Task PlayerFacingAlias_ForRegionSectorStationAndGate_ReachesClientFromAuthoredLocale()
    {
        var config = await ConnectAndCaptureSectorConfig(port: 52406);
        var gate = config.JumpPoints.Single(jp => jp.DestinationSectorId == 2);
        // Station 2 and its name are not set in Setup, so this value comes from the fixture's own
        // data.
        var station = config.Stations.Single(st => st.Id == 2);

        Assert.Multiple(() =>
        {
            Assert.That(config.RegionNameByLocale["ru"], Is.EqualTo(NativeRegionName));
            Assert.That(config.NameByLocale["ru"], Is.EqualTo(NativeSector1Name));
            Assert.That(gate.DestinationNameByLocale["ru"], Is.EqualTo(NativeSector2Name));
            // Sign text is the destination name with an arrow and a space in front.
            Assert.That(gate.SignTextByLocale["ru"], Is.EqualTo($"→ {NativeSector2Name}"));
            Assert.That(station.NameByLocale["ru"], Is.EqualTo("天工 · TG-808"));
        });
    }

    /// <summary>
    /// Боевой <c>nachalo.json</c> загружается с диска через продовый
    /// <c>UdpServer</c>/<c>MessageProcessor</c>/<c>MessageGate</c>: имена региона, всех четырёх
    /// секторов, их станций и табличек ворот обязаны дойти до wire-конфига.
    /// </summary>
    [Test]
    public void ActualFrontierOne_ApprovedNativeNamesReachTheClientWireInAllFourSectors()
    {
        // Файл загружается из configs/galaxy/nachalo.json рядом со сборкой.
        string galaxyPath = Path.Combine(AppContext.BaseDirectory, "configs", "galaxy", "nachalo.json");
        // No game loop or connection is used here; each world's context goes straight to the
        // gate's builder.
        GameWorldManager manager = GameWorldManager.LoadFromFile(galaxyPath);
        // The using statement disposes the UDP server, and the finally block below tears down the
        // manager.
        using var udp = new UdpServer(port: 0, NullLogger<UdpServer>.Instance, listenAddress: IPAddress.Loopback);
        var connections = new ConnectionManager(NullLogger<ConnectionManager>.Instance, null, null);
        var processor = new MessageProcessor(
            NullLogger<MessageProcessor>.Instance,
            connections,
            manager.StartWorld,
            udp,
            worldManager: manager);
        try
        {
            // Проверяется ИМЕННО бортовой провод, а не готовый доменный контекст.
            foreach (var (sectorId, expected) in new Dictionary<int,
                (string Sector, Dictionary<int, string> Stations)>
            {
                [1] = ("Crossroads", new()
                {
                    [1] = "Аврора",
                    [2] = "天工 · TG-808",
                    [3] = "Profit Share",
                }),
                [2] = ("Северный", new()
                {
                    [1] = "Вахта",
                }),
                [3] = ("天涯-Tianya", new()
                {
                    [1] = "开物 · KW-1668",
                    [2] = "匠心 · JX-668",
                }),
                [4] = ("Bridgeport", new()
                {
                    [1] = "The Ledger",
                    [2] = "The Manifest",
                }),
            })
            {
                var worldContext = manager.GetWorld(sectorId).Context;
                var wire = processor.Gate.BuildSectorConfigSnapshot(worldContext);
                // The assert throws on null, so wire is known to be non-null from here on.
                Assert.That(wire, Is.Not.Null, $"sector {sectorId} должен иметь wire config");
                Assert.Multiple(() =>
                {
                    // All four sectors must carry the same region name.
                    Assert.That(wire!.RegionNameByLocale["ru"], Is.EqualTo("Frontier One"));
                    Assert.That(wire.NameByLocale["ru"], Is.EqualTo(expected.Sector));
                    foreach (var station in expected.Stations)
                    {
                        // Single fails if a station id is missing or repeated, and the message
                        // tags the failure with the sector and station ids.
                        Assert.That(wire.Stations.Single(item => item.Id == station.Key)
                                .NameByLocale["ru"], Is.EqualTo(station.Value),
                            $"station:{sectorId}:{station.Key}");
                    }
                });
            }

            var crossroadsWire = processor.Gate.BuildSectorConfigSnapshot(manager.GetWorld(1).Context)!;
            var tianyaWire = processor.Gate.BuildSectorConfigSnapshot(manager.GetWorld(3).Context)!;
            Assert.Multiple(() =>
            {
                // Crossroads gate 2 and Tianya gate 1 show each other's names, so sign text is
                // checked in both directions.
                Assert.That(crossroadsWire.JumpPoints.Single(gate => gate.JumpPointId == 2)
                    .SignTextByLocale["ru"], Is.EqualTo("→ 天涯-Tianya"));
                Assert.That(tianyaWire.JumpPoints.Single(gate => gate.JumpPointId == 1)
                    .SignTextByLocale["ru"], Is.EqualTo("→ Crossroads"));
            });
        }
        finally
        {
            manager.TearDown();
        }
    }

    [Test]
    public async Task LegacyWithoutManifest_MapsAreEmpty_ScalarNameSurvives()
    {
        // Секторная конфигурация без манифеста: карта пустая, а не собрана «как получится».
        _udp.Dispose();
        _manager.TearDown();
        _udp = new UdpServer(port: 0, NullLogger<UdpServer>.Instance, listenAddress: IPAddress.Loopback);
        _cm = new ConnectionManager(NullLogger<ConnectionManager>.Instance, null, null);
        // Одиночный мир без манифеста и без GameWorldManager.
        var legacyWorld = new GameWorld(WorldContentTestData.LoadPerekrestok());
        _processor = new MessageProcessor(
            NullLogger<MessageProcessor>.Instance,
            _cm,
            legacyWorld,
            _udp);
        _loop = new NetworkGameLoop(
            NullLogger<NetworkGameLoop>.Instance,
            legacyWorld,
            _udp,
            _cm,
            _processor,
            sendRate: 30f,
            physicsRate: 30f);
        try
        {
            var config = await ConnectAndCaptureSectorConfig(port: 52405);

            // Empty maps mean that without a manifest nothing is filled in from other sources.
            Assert.That(config.NameByLocale, Is.Empty, "нет манифеста — нет карты имён секторов");
            Assert.That(config.RegionNameByLocale, Is.Empty, "нет манифеста — нет имени региона");
            Assert.That(config.Name, Is.Not.Empty, "скаляр name заполняется как прежде");
        }
        finally
        {
            // No manager owns this world, so the test tears it down itself.
            legacyWorld.TearDown();
        }
    }
}
