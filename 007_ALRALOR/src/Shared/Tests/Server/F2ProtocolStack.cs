/*
 * Builds a complete server stack for tests. It loads ship catalogs and presets, then builds
 * adapter options according to `mode`. It then wires a loopback UDP server, the connection
 * registry, the world manager, the message processor and the network loop. Every outbound datagram
 * is captured into `Sent`, so tests read replies per endpoint with `To` or `ToSince` rather than
 * from a socket. Clients join through `Connect`, and time advances only when a test calls `Tick`,
 * `Flush` or the gate helpers with explicit timestamps. `Wire` and `RefusePackages` are shared
 * with the descriptor callback, so changing them during a test alters later package lookups.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Google.Protobuf;
using ALRALOR.Server.Config;
using ALRALOR.Server.Network;
using ALRALOR.Server;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.Math;
using ALRALOR.Shared.Network;
using ALRALOR.Shared.Physics;
using ALRALOR.Shared.PowerThermal.Flight;
using ALRALOR.Shared.Proto;
using ALRALOR.Shared.Ships;
using ALRALOR.Shared.Tests.Helpers;
using ALRALOR.Shared.Tests.PowerThermal;
using ALRALOR.Shared.Tests.PowerThermal.F2Fixture;
using Microsoft.Extensions.Logging.Abstractions;

namespace ALRALOR.Shared.Tests.Server;

// The whole F2 backend assembled with its own UDP socket on loopback; ticks and replication are
// driven by hand, the way the integration scenarios drive them.
internal sealed class F2ProtocolStack : IDisposable
{
    /// <summary>
    /// The next port handed out by `Connect` when no endpoint is given; it starts at `firstPort`
    /// and increments per call, so the first two default clients get 56000 and 56001.
    /// </summary>
    private int _port;
    public F2ProtocolStack(
        string mode = "catalog",
        int firstPort = 56000,
        int responseDelayTicks = 0,
        ulong initialTick = 0)
    {
        _port = firstPort;
        ResponseDelayTicks = responseDelayTicks;
        // These loaders fill static catalogs that outlive this instance, which is why `Dispose`
        // resets `ShipCatalog` and `FixedShipPresets`.
        ShipCatalogLoader.LoadDirectory(WorldContentTestSetup.DiscoveryRoot);
        FixedShipPresetLoader.LoadFromFile(Path.Combine(AppContext.BaseDirectory, "configs", "ship-presets", "f1.json"));
        // Pre-fills `Wire` with one package per qualification entry, keyed by profile id and
        // revision, using the delayed flight profile when `ResponseDelayTicks` is positive.
        foreach (var identity in F2ShipProfilePackageTests.Entries())
        {
            var profile = Catalog.Resolve(
                identity.PresetId,
                identity.Revision,
                identity.Hull,
                F2ProfileUse.Qualification);
            Wire[(profile.ProfileId, profile.Revision)] = F2ShipDescriptorWire.Package(
                Delayed(profile.Flight),
                F2ProfileUse.Qualification);
        }
        // "none" yields no adapter options, "catalog" resolves descriptors through `Wire`, and any
        // other string builds options whose fleet ships are resolved from `Catalog` per preset,
        // revision and hull. The descriptor callback reads `RefusePackages` at call time and
        // returns null while it is set. On a cache miss it packages the profile as given, without
        // `Delayed`, and stores it, since the assignment expression yields the stored package.
        var options = mode switch
        {
            "none" => null,
            "catalog" => F2GameAdapterOptions.FromCatalog(
                Store,
                Catalog,
                F2ProfileUse.Qualification,
                F2SyntheticFlightProfiles.Environment(),
                "Normal",
                descriptorSource: profile => RefusePackages
                    ? null
                    : Wire.TryGetValue((profile.ProfileId, profile.Revision), out var package)
                        ? package
                        : Wire[(profile.ProfileId, profile.Revision)] = F2ShipDescriptorWire.Package(
                            profile,
                            F2ProfileUse.Qualification)),
            _ => new F2GameAdapterOptions(
                Store,
                F2SyntheticFlightProfiles.Environment(),
                "Normal",
                fleetProfiles: ship => F2FleetShipSource.From(
                    Catalog.Resolve(
                        ship.PresetId,
                        ship.PresetRevision,
                        ship.HullId,
                        F2ProfileUse.Qualification))),
        };
        // Copying `FleetProfiles` into a local before reassigning `options` matters. A lambda that
        // read `options.FleetProfiles` would see the new object and call itself endlessly.
        if (options is not null && ResponseDelayTicks > 0)
        {
            var profiles = options.FleetProfiles;
            options = new F2GameAdapterOptions(
                Store,
                options.Environment,
                options.RequestedMode,
                ship => Source(profiles(ship)),
                options.PackageSource);
        }
        // Port 0 lets the OS choose a free port. The tap parses each outgoing byte array as a
        // `ServerMessageProto` and records it with its destination.
        Udp = new UdpServer(0, NullLogger<UdpServer>.Instance, IPAddress.Loopback);
        Udp.OutboundTap = (bytes, endpoint) => Sent.Add((ServerMessageProto.Parser.ParseFrom(bytes), endpoint));
        Cm = new ConnectionManager(NullLogger<ConnectionManager>.Instance);
        // A delta time of 1/30 s matches the loop's 30 Hz send and physics rates, and the clock
        // starts at `initialTick`.
        Manager = new GameWorldManager(
            GalaxyTestFixtures.TwinManifest(), GalaxyTestFixtures.TwinSectorConfigs(),
            deltaTime: 1f / 30f, enableCollisions: false, includeDisabledSectors: false,
            f2Adapter: options,
            clock: new SimulationClock(initialTick));
        Processor = new MessageProcessor(
            NullLogger<MessageProcessor>.Instance, Cm, Manager.StartWorld, Udp,
            worldManager: Manager, gateReadinessRequiresClientAck: false);
        Loop = new NetworkGameLoop(
            NullLogger<NetworkGameLoop>.Instance, Manager.StartWorld, Udp, Cm, Processor,
            sendRate: 30f, physicsRate: 30f, Manager);
    }

    /// <summary>
    /// With a delay of 0 or less, the profile passes through unchanged.
    /// </summary>
    private F2FlightProfile Delayed(F2FlightProfile flight) =>
        ResponseDelayTicks <= 0 ? flight : flight.WithResponseDelay(ResponseDelayTicks);

    private F2FleetShipSource Source(F2FleetShipSource source) =>
        ResponseDelayTicks <= 0
            ? source
            : new F2FleetShipSource(Delayed(source.Flight), source.InitialState);

    public UdpServer Udp { get; }
    public ConnectionManager Cm { get; }
    public GameWorldManager Manager { get; }
    public MessageProcessor Processor { get; }
    public NetworkGameLoop Loop { get; }
    public F2ShipRuntimeStore Store { get; } = new();
    public F2ShipProfileCatalog Catalog { get; } = F2ShipProfilePackageTests.Catalog();
    public Dictionary<(string Profile, string Revision), F2ShipDescriptorPackage> Wire { get; } = new();
    public List<(ServerMessageProto Message, IPEndPoint Endpoint)> Sent { get; } = new();
    public bool RefusePackages { get; set; }
    public int ResponseDelayTicks { get; }

    /// <summary>
    /// The socket is disposed first, then the world is torn down, then the static catalogs are
    /// cleared.
    /// </summary>
    public void Dispose()
    {
        Udp.Dispose();
        // Static defaults leaked by any earlier default-load test must not leak further.
        Manager.TearDown();
        ShipCatalog.Reset();
        FixedShipPresets.Reset();
    }

    /// <summary>
    /// The request is processed and then drained with `UpdateAsync` before the lookup, so
    /// `GetClient` sees the connection the request created.
    /// </summary>
    public async Task<ClientConnection> Connect(string transport = "websocket", IPEndPoint endpoint = null)
    {
        endpoint ??= new IPEndPoint(IPAddress.Loopback, _port++);
        await Processor.ProcessMessage(new ClientMessageProto
        {
            ConnectionRequest = new ConnectionRequestProto
            {
                PlayerName = "Pilot",
                Version = "0.29.0",
                ProtocolVersion = 31u,
                TransportType = transport,
            },
        }.ToByteArray(), endpoint);
        await Processor.UpdateAsync();
        return Cm.GetClient(endpoint);
    }

    /// <summary>
    /// Entity ids on the connection are one above the world index, so `EntityId` 5 maps to
    /// `GetEntityById(4)`.
    /// </summary>
    public GameEntity Entity(ClientConnection c)
    {
        var world = Manager.GetWorld(c.SectorId);
        return world.GetEntityById((int)c.EntityId.Value - 1);
    }

    public F2RuntimeKey Key(ClientConnection c) => new(c.SessionGeneration, c.ControlContext.ShipInstanceId);

    public ServerMessageProto[] To(IPEndPoint endpoint) => Sent
        .Where(s => s.Endpoint.Equals(endpoint)).Select(s => s.Message).ToArray();

    /// <summary>
    /// `mark` counts all captured messages, not just this endpoint's. It is typically `Sent.Count`
    /// taken earlier, so only messages after it are filtered.
    /// </summary>
    public ServerMessageProto[] ToSince(IPEndPoint endpoint, int mark) => Sent
        .Skip(mark).Where(s => s.Endpoint.Equals(endpoint)).Select(s => s.Message).ToArray();

    public static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    // The server loop's lifecycle ticks, in their production order; explicit now keeps the
    // limb/halt windows and the switch grace deterministic.
    public void Tick(long now)
    {
        Processor.TickContractLifecycle(now);
        Manager.Execute();
        Processor.TickGateReadiness(now);
        Processor.TickSectorMigration(now);
        Processor.TickDocking(now);
        Processor.TickFleetSwitches(now);
        Processor.TickF2Lifecycle(now);
    }

    /// <summary>
    /// Snapshots reach `Sent` only when this is called, since no background loop is running.
    /// </summary>
    public Task Flush() => Loop.FlushFilteredSnapshotsForTest();

    /// <summary>
    /// Cloning keeps the request independent of later changes to the connection's control context.
    /// Unlike `Tick`, the fleet-switch tick here uses wall-clock `Now()`.
    /// </summary>
    public async Task RequestSwitch(ClientConnection c, uint requestId, string instanceId)
    {
        var request = new ClientMessageProto
        {
            ControlContext = c.ControlContext.Clone(),
            FleetSwitch = new FleetSwitchRequestProto { RequestId = requestId, ShipInstanceId = instanceId },
        };
        await Processor.ProcessMessage(request.ToByteArray(), c.Endpoint);
        await Processor.UpdateAsync();
        Processor.TickFleetSwitches(Now());
    }

    /// <summary>
    /// Returns the first fleet ship that is not the controlled one; `First` throws if the fleet
    /// holds only that ship.
    /// </summary>
    public string OtherShip(ClientConnection c) => Entity(c).ownedFleet.State.Ships
        .Select(s => s.ShipInstanceId).First(id => id != c.ControlContext.ShipInstanceId);

    // A transform put on the reference jump point's trigger: a stationary approach in front of the gate.
    private static readonly Vector2 GatePos = WorldContentTestData.LoadPerekrestok().Sector.JumpPoints[0].Position;
    private static readonly float GateRotDeg = WorldContentTestData.LoadPerekrestok().Sector.JumpPoints[0].Rotation_deg;

    /// <summary>
    /// Puts the entity `distanceM` metres along the gate's front normal, keeping its heading and
    /// zeroing velocity and momentum. For example, 100 gives `GatePos` plus 100 times the front
    /// normal.
    /// </summary>
    public void PlaceOnGateApproach(GameEntity entity, float distanceM)
    {
        var front = GateGeometry.FrontNormal(GateRotDeg);
        entity.ReplaceTransform2D(GatePos + front * distanceM, entity.transform2D.Rotation);
        entity.ReplaceVelocity(Vector2.Zero, 0);
        entity.ReplaceMomentum(Vector2.Zero, 0);
    }

    // A genuine transit: one simulated tick inside the trigger across the front-to-back plane ends
    // flight and warmup simultaneously, and the next tick off the back side migrates the ship.
    public void FlyThroughGate(GameEntity entity, long now) => FlyThroughGate(Processor, entity, now);

    /// <summary>
    /// A static form for callers that hold only a `MessageProcessor`.
    /// </summary>
    internal static void FlyThroughGate(MessageProcessor processor, GameEntity entity, long now)
    {
        var front = GateGeometry.FrontNormal(GateRotDeg);
        entity.ReplaceTransform2D(GatePos + front * 50, entity.transform2D.Rotation);
        // Ticking once at `now` minus the warmup duration and again at `now` makes exactly the
        // warmup interval elapse while the ship sits 50 m in front.
        processor.TickGateReadiness(now - processor.GateReadinessForTest.WarmupDurationMsForTest);
        processor.TickGateReadiness(now);
        // A velocity of −300 along the front normal points the ship toward the back side. The
        // second migration tick runs after the ship is moved 25 m behind the plane.
        entity.ReplaceVelocity(front * -300, 0);
        processor.TickSectorMigration(now);
        entity.ReplaceTransform2D(GatePos + front * -25, entity.transform2D.Rotation);
        processor.TickSectorMigration(now);
    }
}
