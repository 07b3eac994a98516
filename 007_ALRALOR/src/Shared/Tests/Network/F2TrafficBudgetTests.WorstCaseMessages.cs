/*
 * Builds deliberately oversized protobuf messages so the traffic budget tests can measure
 * upper-bound wire sizes. Each builder fills its fields with extreme values, such as MaxValue and
 * MinValue numbers, long strings and many list entries, so that no field is left at a zero
 * default. The sector-based builders try every sector in the shipped galaxy config and keep the
 * largest result. Two padding helpers binary-search a filler length until the message plus an
 * ordinary control context is exactly a requested byte size. Every builder creates its own
 * GameContext or GameWorldManager and destroys it in a finally block, so no state carries over
 * between calls.
 */
using System.Net;
using Google.Protobuf;
using NUnit.Framework;
using ALRALOR.Server;
using ALRALOR.Server.Config;
using ALRALOR.Server.Network;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.ECS.Serialization;
using ALRALOR.Shared.ECS.Systems;
using ALRALOR.Shared.Math;
using ALRALOR.Shared.Network;
using ALRALOR.Shared.Personal;
using ALRALOR.Shared.Paint;
using ALRALOR.Shared.Proto;
using ALRALOR.Shared.Restoration;
using ALRALOR.Shared.Ships;
using ALRALOR.Shared.Tests.ECS;
using ALRALOR.Shared.Tests.Helpers;

namespace ALRALOR.Shared.Tests.Network;

public sealed partial class F2TrafficBudgetTests
{
    /// <summary>
    /// Both messages come from one filtered snapshot. The first gets the start world's sector
    /// config attached and the second does not. Each is a clone, so both outlive the context and
    /// manager destroyed in finally.
    /// </summary>
    private static (ServerMessageProto BeforeAck, ServerMessageProto AfterAck) WorstWorldMessages(int shipCount)
    {
        // Declared outside try so the finally block can destroy entities and tear down the manager
        // even when loading throws partway through.
        var context = new GameContext();
        GameWorldManager? manager = null;
        try
        {
            var perekrestok = WorldContentTestData.LoadPerekrestok();
            // The location config is changed in place, and the same object is later serialized
            // into LocationConfig, so the enlarged radius is what ends up in the payload.
            perekrestok.ViewRadius_m = 100_000f;
            var ship = ShipCatalog.ResolveDefault();
            // Every ship gets extreme non-zero position, velocity, control, health and stun
            // values, plus a negative turn direction, so none of these fields can drop out as a
            // default.
            for (var i = 0; i < shipCount; i++)
            {
                var entity = EntityFactory.CreateShip(
                    context,
                    ship,
                    new Vector2(float.MaxValue, float.MinValue),
                    float.MaxValue,
                    0);
                entity.ReplaceVelocity(new Vector2(float.MaxValue, float.MinValue), float.MaxValue);
                entity.ReplaceControlState(float.MaxValue, float.MaxValue, float.MinValue, float.MaxValue);
                entity.ReplaceHealth(float.MaxValue, float.MaxValue);
                entity.ReplaceTurnDir(-1);
                entity.AddCollisionStun(float.MaxValue, float.MaxValue);
            }
            // Asteroid positions step along the diagonal: (1,-1) for i = 0 up to (30,-30) for i =
            // 29, so each asteroid has its own non-zero position.
            for (var i = 0; i < 30; i++)
            {
                var asteroid = AsteroidFactory.CreateAsteroid(
                    context,
                    new Vector2(i + 1, -(i + 1)),
                    new Vector2(float.MaxValue, float.MinValue),
                    float.MaxValue,
                    float.MaxValue,
                    int.MaxValue,
                    null);
                // Only rotation and angular speed are replaced. Position and linear velocity are
                // read back from what the factory stored.
                asteroid.ReplaceTransform2D(asteroid.transform2D.Position, float.MaxValue);
                asteroid.ReplaceVelocity(asteroid.velocity.Linear, float.MaxValue);
            }
            // The selector lambda returns uint.MaxValue for every entity it is asked about.
            var fullData = EntitySerializer.CreateFilteredSnapshot(
                context,
                uint.MaxValue,
                0xFFFF_FFFF_FFFEUL,
                perekrestok,
                Vector2.Zero,
                _ => uint.MaxValue,
                30);
            fullData.SectorId = int.MaxValue;
            fullData.LocationConfig = EntitySerializer.ToProto(perekrestok);
            // Ids are rewritten to count down from the top of the uint range: i = 0 gives
            // 4294967295 and i = 1 gives 4294967294. Every id stays large and distinct.
            for (var i = 0; i < fullData.Entities.Count; i++)
            {
                fullData.Entities[i].EntityId = unchecked((uint)(-1 - i));
                fullData.Entities[i].LastProcessedSequence = uint.MaxValue;
            }

            // Asteroid ids use the same scheme on their own, so the first asteroid and the first
            // entity both carry uint.MaxValue.
            for (var i = 0; i < fullData.Asteroids.Count; i++)
                fullData.Asteroids[i].EntityId = unchecked((uint)(-1 - i));
            // The galaxy manager is loaded only to produce a production-shaped sector config. The
            // snapshot itself was built from the separate local context above.
            var nachalo = Path.Combine(AppContext.BaseDirectory, "configs", "galaxy", "nachalo.json");
            manager = GameWorldManager.LoadFromFile(nachalo, 1f / 30f);
            var initialSyncGate = ProductionInitialSyncGate(manager, nachalo);

            // Cloning keeps the two messages independent, so setting SectorConfig here does not
            // leak into the second message.
            var reliableSnapshot = fullData.Clone();
            reliableSnapshot.SectorConfig = initialSyncGate.BuildSectorConfigSnapshot(manager.StartWorld.Context);
            var payloadSnapshot = fullData.Clone();

            return (new ServerMessageProto { WorldSnapshot = reliableSnapshot },
                new ServerMessageProto { WorldSnapshot = payloadSnapshot });
        }
        finally
        {
            // The null-conditional is needed because manager stays null if anything throws before
            // LoadFromFile returns.
            manager?.TearDown();
            context.DestroyAllEntities();
        }
    }

    /// <summary>
    /// Returns the encoded size of the message with the given control context attached. With withF2
    /// false this is just CalculateSize. With withF2 true it is the length of the data that
    /// F2FlightWire.Place produces after placing the owner blocks. The assertion makes the
    /// measurement fail unless placement split the blocks into a companion.
    /// </summary>
    private static int FinalWorldBytes(ServerMessageProto message, ControlContextProto context, bool withF2)
    {
        // Works on a clone so that attaching ControlContext does not change the caller's message
        // between repeated measurements.
        var candidate = message.Clone();
        candidate.ControlContext = context.Clone();
        if (!withF2) return candidate.CalculateSize();

        // A throwaway connection with a loopback endpoint and its own clone of the context. It is
        // passed to Place as the delta cursor.
        var deltaCursor = new ClientConnection(uint.MaxValue, new IPEndPoint(IPAddress.Loopback, ushort.MaxValue))
        {
            ControlContext = context.Clone(),
        };
        var placement = F2FlightWire.Place(
            candidate,
            new F2OwnerBlocks { Flight = HudFlight(), Readout = WorstReadout(16) },
            deltaCursor,
            candidate.WorldSnapshot.Tick);
        Assert.That(placement.Companion, Is.Not.Null,
            "baseline 0.30 больше 1200 Б: F2 обязан уйти в companion");
        return placement.Data.Length;
    }

    /// <summary>
    /// Builds a player session snapshot from a bare player entity with every session component
    /// filled in. These include wallet, cargo, target, location, active and available contracts, a
    /// starter fleet with F2 runtime, gate readiness, restoration projects and a 64-stamp paint
    /// state.
    /// </summary>
    private static ServerMessageProto WorstPlayerSessionMessage()
    {
        var context = new GameContext();
        GameWorldManager? manager = null;
        try
        {
            var entity = PlayerSessionTestFixture.CreateBarePlayerEntity(context);
            entity.AddPlayerOwned(int.MaxValue);
            new SessionLifecycleSystem(context).OnConnectionAccepted(
                entity, new string('P', 64),
                PlayerSessionTestFixture.CreateStrizhConfig(bayCapacityScu: 6f), double.MaxValue);
            entity.ReplaceWallet(long.MaxValue, long.MaxValue, int.MaxValue);
            // The bay is edited directly, resized to 6 and emptied, then given three entries of 1
            // each. ReplaceCargoHold then re-applies that same bay object through the component
            // API.
            entity.cargoHold.Bay.CapacityScu = 6f;
            entity.cargoHold.Bay.Contents.Clear();
            entity.cargoHold.Bay.Contents["potable_water"] = 1f;
            entity.cargoHold.Bay.Contents["trade_manifest"] = 1f;
            entity.cargoHold.Bay.Contents["floppy_disks"] = 1f;
            entity.ReplaceCargoHold(entity.cargoHold.Bay);
            entity.AddCurrentTarget(TargetKind.Contract, 0, uint.MaxValue);
            entity.ReplaceLocationContext(
                LocationState.InFlight,
                0,
                double.MaxValue,
                new NavigationTargetResolution(
                    entity.currentTarget,
                    int.MaxValue,
                    new Vector2(float.MaxValue, float.MinValue),
                    int.MaxValue));
            entity.AddActiveContract(
                uint.MaxValue,
                "cargo",
                new StationAddress(int.MaxValue, int.MaxValue),
                new StationAddress(int.MaxValue - 1, int.MaxValue - 1),
                "worst_cargo",
                float.MaxValue,
                long.MaxValue,
                long.MaxValue,
                double.MaxValue,
                8.988465674311579E+307,
                "E",
                true);
            // Six cards with descending ids and addresses. For index 0 the id is uint.MaxValue,
            // the origin is int.MaxValue and the destination is int.MaxValue - 1. For index 5
            // these are uint.MaxValue - 5, int.MaxValue - 5 and int.MaxValue - 6, so no two cards
            // share values.
            var cards = Enumerable.Range(0, 6)
                .Select(index =>
                {
                    var card = PlayerSessionTestFixture.MakeFtueStarterCard(
                        uint.MaxValue - unchecked((uint)index),
                        new StationAddress(int.MaxValue - index, int.MaxValue - index),
                        new StationAddress(int.MaxValue - index - 1, int.MaxValue - index - 1),
                        double.MaxValue);
                    card.ScuTotal = float.MaxValue;
                    card.Reward = long.MaxValue;
                    card.Deposit = long.MaxValue;
                    card.AuthorName = new string('A', 64);
                    return card;
                })
                .ToList();
            entity.AddAvailableContracts(
                new StationAddress(int.MaxValue, int.MaxValue),
                cards,
                double.MaxValue,
                double.MaxValue);
            var fleet = OwnedFleetData.Starter(new string('s', 32));
            // The first starter ship is made active. The same ship is later used for the paint
            // state's hull id.
            fleet.ActiveShipInstanceId = fleet.Ships[0].ShipInstanceId;
            foreach (var (ship, index) in fleet.Ships.Select(static (ship, index) => (ship, index)))
            {
                ship.Number = int.MaxValue - index;
                ship.PresetRevision = int.MaxValue;
                ship.CapacityScu = float.MaxValue;
                ship.Health = float.MaxValue;
                ship.MaxHealth = float.MaxValue;
                ship.Pose = new PersonalShipPose(
                    int.MaxValue - index,
                    float.MaxValue,
                    float.MinValue,
                    float.MaxValue,
                    float.MaxValue,
                    float.MinValue,
                    float.MaxValue,
                    true,
                    int.MaxValue - index);
                // Each ship's cargo maps every allowed cargo type id to float.MaxValue, keyed with
                // ordinal comparison.
                ship.Cargo = CargoBayInvariants.AllowedCargoTypeIds.ToDictionary(
                    cargoId => cargoId,
                    _ => float.MaxValue,
                    StringComparer.Ordinal);
            }
            entity.AddOwnedFleet(fleet);
            // One runtime entry is seeded per fleet ship under the same session string. The active
            // ship's key passed below therefore matches a seeded entry.
            var runtimeStore = new F2ShipRuntimeStore();
            foreach (var ship in fleet.Ships)
                F2GameAdapterTests.Seed(runtimeStore, new F2RuntimeKey("receipt-session", ship.ShipInstanceId));
            entity.AddPowerThermalRuntime(runtimeStore, new F2RuntimeKey("receipt-session", fleet.ActiveShipInstanceId));
            var f2Options = F2GameAdapterTests.Options(runtimeStore);

            entity.AddGateReadiness(new Dictionary<int, GateReadinessEntry>
            {
                [int.MaxValue] = new GateReadinessEntry { State = GateReadinessState.Ready },
                [int.MaxValue - 1] = new GateReadinessEntry { State = GateReadinessState.Warming },
            });
            var restorationCatalog = RestorationTestData.CombatCatalog();
            // Each catalog entry is copied into a session entry, with the name map copied into a
            // new dictionary. The requirement's Required value fills two consecutive arguments.
            var restorationProjects = restorationCatalog.All.Select(entry => new RestorationProjectEntry(
                entry.ProjectId,
                entry.LogicalObjectId,
                new Dictionary<string, string>(entry.NameByLocale),
                entry.ObjectKind,
                entry.SectorId,
                entry.Requirements.Select(requirement => new RestorationRequirementEntry(
                    requirement.ResourceId,
                    requirement.Required,
                    requirement.Required,
                    requirement.AvailableInDemo)).ToList(),
                entry.WorldObjectKey,
                entry.InteractionRange_m)).ToList();
            entity.AddRestorationProjects(
                restorationProjects,
                restorationProjects.Max(project => project.ProjectId));
            // The manager is loaded only now, because the station directory needs its start world.
            // The directory snapshot is then taken for the fully populated entity.
            manager = GameWorldManager.LoadFromFile(
                Path.Combine(AppContext.BaseDirectory, "configs", "galaxy", "nachalo.json"),
                1f / 30f);
            var directory = new RuntimeStationDirectory(
                manager.StartWorld,
                manager,
                restorationCatalog);
            var directorySnapshot = directory.CreateSnapshot(entity);
            // 64 wear stamps with every byte, ushort and uint field at its maximum. Sequences
            // descend from ulong.MaxValue: index 0 gives ulong.MaxValue and index 63 gives
            // ulong.MaxValue - 63.
            var livingPaint = new LivingPaintShipState(
                fleet.ActiveShipInstanceId,
                fleet.Ships[0].HullId,
                ulong.MaxValue,
                ulong.MaxValue,
                Enumerable.Range(0, 64)
                    .Select(index => new CanonicalWearStamp(
                        sequence: ulong.MaxValue - (uint)index,
                        coordinate: new QuantizedWearCoordinate(ushort.MaxValue, ushort.MaxValue),
                        kind: WearMarkKind.Scratch,
                        angularSize: byte.MaxValue,
                        severity: byte.MaxValue,
                        tangent: ushort.MaxValue,
                        seed: uint.MaxValue))
                    .ToArray());
            var sessionSnapshot = PlayerSessionSerializer.CreatePlayerSessionSnapshot(
                entity,
                directorySnapshot,
                livingPaint,
                _ => new ContractRouteHint(int.MaxValue, float.MaxValue),
                f2Options,
                faultGeneration: long.MaxValue,
                insurance: new InsurancePreviewProto
                {
                    PlacementSectorId = int.MaxValue,
                    PlacementStationId = int.MaxValue,
                    FuelFloor = new ServiceRatioProto
                    {
                        Num = long.MaxValue,
                        Den = long.MaxValue,
                    },
                });
            var reliable = new ServerMessageProto { PlayerSessionSnapshot = sessionSnapshot };
            return reliable;
        }
        finally
        {
            manager?.TearDown();
            context.DestroyAllEntities();
        }
    }

    /// <summary>
    /// Builds a sector preview for every sector the galaxy loads and returns the one with the
    /// largest encoded size. Ties keep whichever sector was enumerated first, since
    /// OrderByDescending is stable.
    /// </summary>
    private static ServerMessageProto WorstSectorPreviewMessage()
    {
        var galaxyPath = Path.Combine(AppContext.BaseDirectory, "configs", "galaxy", "nachalo.json");
        var manager = GameWorldManager.LoadFromFile(galaxyPath, 1f / 30f);
        try
        {
            var initialSyncGate = ProductionInitialSyncGate(manager, galaxyPath);
            var candidates = from sectorId in manager.Worlds.Keys
                let world = manager.GetWorld(sectorId)
                select new ServerMessageProto
                {
                    SectorPreview = new SectorPreviewProto
                    {
                        SectorId = sectorId,
                        ViaJumpPointId = int.MaxValue,
                        Config = initialSyncGate.BuildSectorConfigSnapshot(world.Context),
                    },
                };
            // The query is lazy. This line runs GetWorld and BuildSectorConfigSnapshot for all
            // sectors, and it must stay inside try so that happens before TearDown. First throws
            // if the galaxy has no worlds.
            return candidates.OrderByDescending(message => message.CalculateSize()).First();
        }
        finally
        {
            manager.TearDown();
        }
    }

    /// <summary>
    /// Configures the initial sync gate the way the server does. It uses native-inclusive sector
    /// and region names from the manifest, sky bindings from the galaxy's sky catalog, every route
    /// projected as operational, and each world's speed of light keyed by sector id.
    /// </summary>
    private static WorldSnapshotInitialSyncGate ProductionInitialSyncGate(GameWorldManager manager, string galaxyPath)
    {
        var skyCatalog = ALRALOR.Server.Sky.SkyCatalog.LoadForGalaxy(
            WorldContentRoot.FromEnvironment(),
            manager.Manifest,
            manager.Router,
            _ => { });
        return new WorldSnapshotInitialSyncGate
        {
            DestinationSectorNamesByLocale = manager.Manifest.Sectors.ToDictionary(
                entry => entry.SectorId,
                entry => (IReadOnlyDictionary<string, string>)NativeNameMap.CopyWithNative(entry.NameByLocale, entry.NativeLocale)),
            RegionNamesByLocale = NativeNameMap.CopyWithNative(
                manager.Manifest.NameByLocale,
                manager.Manifest.NativeLocale),
            ProjectAllRoutesOperational = true,
            SkyBindingForSector = sectorId =>
                ALRALOR.Server.Sky.SkyWire.BindingFor(skyCatalog, sectorId),
            SectorCPrimeMps = manager.Worlds.ToDictionary(
                pair => pair.Key,
                pair => pair.Value.SpeedOfLight),
        };
    }

    /// <summary>
    /// Builds a player input message with the largest id arguments and extreme control values, then
    /// attaches a clone of the given context. LastAppliedTick is set to one below the second
    /// argument of the factory call.
    /// </summary>
    private static ClientMessageProto WorstInputMessage(ControlContextProto context)
    {
        var message = EntitySerializer.CreatePlayerInputMessage(
            uint.MaxValue,
            281_474_976_710_655ul,
            ulong.MaxValue,
            new ControlStateProto
            {
                Thrust = float.MaxValue,
                StrafeX = float.MaxValue,
                StrafeY = float.MinValue,
                HeadingTargetRad = float.MaxValue,
            },
            flightAssist: true);
        message.ControlContext = context.Clone();
        message.PlayerInput.LastAppliedTick = 281_474_976_710_654ul;
        return message;
    }

    /// <summary>
    /// Builds the context environment message for every sector and returns the largest one together
    /// with its sector id.
    /// </summary>
    private static (int SectorId, ServerMessageProto Message) WorstContextConfigMessage(
        ControlContextProto fullContext)
    {
        var galaxyPath = Path.Combine(AppContext.BaseDirectory, "configs", "galaxy", "nachalo.json");
        var manager = GameWorldManager.LoadFromFile(galaxyPath, 1f / 30f);
        try
        {
            var initialSyncGate = ProductionInitialSyncGate(manager, galaxyPath);
            var candidates = from sectorId in manager.Worlds.Keys
                let world = manager.GetWorld(sectorId)
                let sectorContext = fullContext.Clone()
                let _ = sectorContext.SectorId = sectorId
                let message = ContextEnvironmentWire.Build(
                    sectorContext,
                    initialSyncGate.BuildSectorConfigSnapshot(world.Context),
                    EntitySerializer.ToProto(world.LocationConfig),
                    world.TimeBinding,
                    world.Environment)
                select new { sectorId, message };
            // Enumeration happens here, inside try, while the manager's worlds are still alive.
            var selected = candidates.OrderByDescending(candidate => candidate.message.CalculateSize()).First();
            return (selected.sectorId, selected.message);
        }
        finally
        {
            manager.TearDown();
        }
    }

    /// <summary>
    /// Binary-searches a padding length over 0..targetBytes so that the message plus the ordinary
    /// control context encodes to exactly targetBytes. It returns the bytes without the control
    /// context, so the array is shorter than targetBytes by the context's share. For example, with
    /// a target of 1200 the first try is padding 600. If that encodes to 650, the search moves to
    /// 601..1200.
    /// </summary>
    private static byte[] ReliablePayloadForFinalSize(
        bool skyInputs,
        int targetBytes,
        ControlContextProto context)
    {
        var candidateContext = ControlContextWire.Ordinary(context);
        var low = 0;
        var high = targetBytes;
        // Encoded size only grows with padding, but length prefixes grow by whole bytes, for
        // example when a field passes 127 bytes. Some targets can therefore never be hit exactly.
        while (low <= high)
        {
            var padding = low + ((high - low) / 2);
            var candidate = ReliableMessageWithPadding(skyInputs, padding);
            candidate.ControlContext = candidateContext.Clone();
            var size = candidate.CalculateSize();
            if (size == targetBytes)
            {
                // The context is counted in the size check but removed before serializing, so
                // callers get only the payload part.
                candidate.ControlContext = null;
                return candidate.ToByteArray();
            }

            if (size < targetBytes) low = padding + 1;
            else high = padding - 1;
        }

        // Reached when no padding hits the target exactly. This includes a target below the fixed
        // overhead, where padding 0 is already too large and high drops to -1.
        throw new InvalidOperationException($"Не удалось собрать protobuf ровно {targetBytes} Б");
    }

    /// <summary>
    /// Two payload shapes with fixed maximum-value headers. Sky inputs carry padding as zero-filled
    /// input bytes under one binding. The session snapshot carries padding as a pilot name of 'x'
    /// characters.
    /// </summary>
    private static ServerMessageProto ReliableMessageWithPadding(bool skyInputs, int padding)
    {
        if (skyInputs)
        {
            var skyMessage = new SkyInputsProto
            {
                SectorId = int.MaxValue,
            };
            skyMessage.Inputs.Add(new SkySectorInputProto
            {
                Binding = new SkyBindingProto
                {
                    SectorId = int.MaxValue,
                    RecipeKey = "worst",
                    CatalogRevision = new string('f', 64),
                    SchemaVersion = int.MaxValue,
                    InputHash = ByteString.CopyFrom(new byte[32]),
                },
                Input = ByteString.CopyFrom(new byte[padding]),
            });
            return new ServerMessageProto { SkyInputs = skyMessage };
        }

        return new ServerMessageProto
        {
            PlayerSessionSnapshot = new PlayerSessionSnapshotProto
            {
                PilotName = new string('x', padding),
                SchemaVersion = uint.MaxValue,
            },
        };
    }

    /// <summary>
    /// Same exact-size search as ReliablePayloadForFinalSize, but the padding goes into the HullId
    /// of a single snapshot entity. Its tick and entity id are both uint.MaxValue.
    /// </summary>
    private static byte[] LossySnapshotPayloadForFinalSize(int targetBytes, ControlContextProto context)
    {
        var candidateContext = ControlContextWire.Ordinary(context);
        var low = 0;
        var high = targetBytes;
        while (low <= high)
        {
            var padding = low + ((high - low) / 2);
            var candidateSnapshotProto = new WorldSnapshotProto { Tick = uint.MaxValue };
            candidateSnapshotProto.Entities.Add(new EntitySnapshotProto
            {
                EntityId = uint.MaxValue,
                HullId = new string('x', padding),
            });
            var candidate = new ServerMessageProto
            {
                WorldSnapshot = candidateSnapshotProto,
                ControlContext = candidateContext.Clone(),
            };
            var size = candidate.CalculateSize();
            if (size == targetBytes)
            {
                // Removed after sizing so the returned bytes hold only the snapshot portion of the
                // measured total.
                candidate.ControlContext = null;
                return candidate.ToByteArray();
            }

            if (size < targetBytes) low = padding + 1;
            else high = padding - 1;
        }

        throw new InvalidOperationException($"Не удалось собрать snapshot ровно {targetBytes} Б");
    }
}
