/*
 * Exercises the server's per-connection fleet handling end to end: each test feeds protobuf client
 * messages from one loopback endpoint through a real MessageProcessor backed by a GameWorld and
 * UdpServer, then inspects the world entities and the ClientConnection. Ship catalog and fixed
 * presets are static registries, so they are loaded in SetUp and reset in TearDown to keep tests
 * independent. Fleet switches, contract requests and gate readiness only advance when a test calls
 * the matching Tick or Dispatch method with a time value. Many checks send messages carrying an
 * old control context to show that stale or replayed messages have no effect.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Entitas;
using Google.Protobuf;
using NUnit.Framework;
using Microsoft.Extensions.Logging.Abstractions;
using ALRALOR.Server;
using ALRALOR.Server.Config;
using ALRALOR.Server.Network;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.Network;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.ECS.Systems;
using ALRALOR.Shared.Personal;
using ALRALOR.Shared.Proto;

using ALRALOR.Shared.Ships;

namespace ALRALOR.Shared.Tests.Server;

[TestFixture]
public sealed class F1FleetNetworkTests
{
    /// <summary>
    /// Recreated for every test in SetUp; several tests replace _processor with one built with
    /// extra options before connecting.
    /// </summary>
    private UdpServer _udp = null!;
    private ConnectionManager _connections = null!;
    private GameWorld _world = null!;
    private MessageProcessor _processor = null!;
    /// <summary>
    /// Every message in these tests arrives from this one endpoint, so the processor and
    /// ConnectionManager key the single test client by it.
    /// </summary>
    private readonly IPEndPoint _endpoint = new(IPAddress.Loopback, 23234);

    [SetUp]
    public void SetUp()
    {
        // Both loaders fill static registries that later code reads during admission; TearDown
        // resets them again.
        ShipCatalogLoader.LoadDirectory(
            Path.Combine(AppContext.BaseDirectory, "Tests", "Fixtures", "Ships"));
        FixedShipPresetLoader.LoadFromFile(Path.Combine(AppContext.BaseDirectory, "configs", "ship-presets", "f1.json"));
        _udp = new UdpServer(0, NullLogger<UdpServer>.Instance, IPAddress.Loopback);
        _connections = new ConnectionManager(NullLogger<ConnectionManager>.Instance);
        _world = new GameWorld(5000f, 1f / 60f);
        _processor = new MessageProcessor(
            NullLogger<MessageProcessor>.Instance,
            _connections,
            _world,
            _udp);
    }

    [TearDown]
    public void TearDown()
    {
        _udp.Dispose();
        // The world is built anew in SetUp, but its entities are destroyed here as well before the
        // static registries are cleared.
        _world.Context.DestroyAllEntities();
        ShipCatalog.Reset();
        FixedShipPresets.Reset();
    }

    /// <summary>
    /// Processing alone is not enough for the assertions: UpdateAsync runs after each message so
    /// that queued work is applied before the test inspects state.
    /// </summary>
    private async Task Send(ClientMessageProto message)
    {
        await _processor.ProcessMessage(message.ToByteArray(), _endpoint);
        await _processor.UpdateAsync();
    }

    /// <summary>
    /// Sends the handshake and returns whatever client is registered for the endpoint; the
    /// null-forgiving operator hides that this is null when admission fails, as the write-failure
    /// test relies on.
    /// </summary>
    private async Task<ClientConnection> Connect()
    {
        await Send(new ClientMessageProto
        {
            ConnectionRequest = new ConnectionRequestProto
            {
                PlayerName = "Pilot",
                ProtocolVersion = 31u,
                Version = "0.28.0",
            },
        });
        // Only the client object is returned; tests look up its entity at EntityId minus one
        // throughout.
        return _connections.GetClient(_endpoint)!;
    }

    /// <summary>
    /// Each case pairs a fleet index with the hull expected there and its mass and cargo capacity,
    /// e.g. index 1 must admit "severin_mir" at 201 200 kg with 24 SCU.
    /// </summary>
    [TestCase("severin_mir", 1, 201_200f, 24f)]
    [TestCase("diesel_pony", 2, 47_900f, 12f)]
    public async Task SavedNonDefaultAdmission_UsesHullCapacityHealthAndLoadedTtx(
        string hull,
        int index,
        float mass,
        float capacity)
    {
        // Loaded again inside the test, and the finally block resets both registries even when an
        // assertion throws.
        ShipCatalogLoader.LoadDirectory(
            Path.Combine(AppContext.BaseDirectory, "Tests", "Fixtures", "Ships"));
        FixedShipPresetLoader.LoadFromFile(Path.Combine(AppContext.BaseDirectory, "configs", "ship-presets", "f1.json"));
        try
        {
            var fleet = OwnedFleetData.Starter("personal:primary");
            // The chosen ship is made active and given cargo, 411 HP and flight assist off, so
            // admission must restore these saved values rather than starter defaults.
            var state = fleet.Ships[index];
            fleet.ActiveShipInstanceId = state.ShipInstanceId;
            state.Cargo["iron_ore"] = 2f;
            state.Health = 411f;
            state.FlightAssistEnabled = false;
            // The seed provider supplies 123 credits, matching the wallet assertion, together with
            // the prepared fleet; its other arguments are not checked here.
            _processor = new MessageProcessor(
                NullLogger<MessageProcessor>.Instance,
                _connections,
                _world,
                _udp,
                playerSessionSeedProvider: () => new(123, 0, 0, true, new()
                {
                    Cargo = new()
                    {
                        ["iron_ore"] = 2f,
                    },
                }, fleet));

            var connection = await Connect();
            // Connection entity ids are one higher than the id passed to GetEntityById.
            var pilot = _world.GetEntityById((int)connection.EntityId!.Value - 1)!;
            Assert.That(pilot.shipConfig!.Config.Meta.Id, Is.EqualTo(hull));
            Assert.That(pilot.cargoHold!.Bay.CapacityScu, Is.EqualTo(capacity));
            Assert.That(pilot.health!.Current_HP, Is.EqualTo(411f));
            Assert.That(pilot.flightAssist!.Enabled, Is.False);
            Assert.That(pilot.mass!.Mass_kg, Is.EqualTo(mass).Within(0.01f));
            // Mass must match in both the entity component and the connection's control context,
            // so the TTX sent to the client comes from the loaded hull.
            Assert.That(connection.ControlContext!.ShipTtx.MassKg, Is.EqualTo(mass).Within(0.01f));
            Assert.That(pilot.wallet!.CreditsBalance, Is.EqualTo(123L));
            // Max health of both non-primary ships is checked no matter which one is active.
            Assert.That(pilot.ownedFleet!.State.Ships[1].MaxHealth, Is.EqualTo(3_000f));
            Assert.That(pilot.ownedFleet!.State.Ships[2].MaxHealth, Is.EqualTo(900f));
        }
        finally
        {
            ShipCatalog.Reset();
            FixedShipPresets.Reset();
        }
    }

    [Test]
    public async Task Handshake_CreatesThreeStableInstancesAndControlContext()
    {
        var connection = await Connect();
        var pilot = _world.GetEntityById((int)connection.EntityId!.Value - 1)!;
        // A fresh handshake yields a three-ship fleet whose active instance becomes the control
        // context's ship with version 1.
        Assert.That(pilot.ownedFleet!.State.Ships.Count, Is.EqualTo(3));
        Assert.That(connection.ControlContext!.ShipInstanceId,
            Is.EqualTo(pilot.ownedFleet!.State.ActiveShipInstanceId));
        Assert.That(connection.ControlContext.Version, Is.EqualTo(1UL));
    }

    [Test]
    public async Task SwitchRetryAndOldInput_CannotDuplicateShipOrControlNewShip()
    {
        var connection = await Connect();
        // Cloned before the switch so later messages carry the pre-switch context, as a delayed or
        // retried client would.
        var oldContext = connection.ControlContext!.Clone();
        var oldEntity = _world.GetEntityById((int)connection.EntityId!.Value - 1)!;
        var request = new ClientMessageProto
        {
            ControlContext = oldContext,
            FleetSwitch = new FleetSwitchRequestProto
            {
                RequestId = 1UL,
                ShipInstanceId = oldEntity.ownedFleet!.State.Ships[1].ShipInstanceId,
            },
        };

        await Send(request);
        // The switch is only carried out by this tick; afterwards the context version has moved
        // from 1 to 2.
        _processor.TickFleetSwitches(2000d);
        uint? newId = connection.EntityId;
        Assert.That(connection.ControlContext!.Version, Is.EqualTo(2UL));

        // Same RequestId sent again with the old context; the entity id must not change, so no
        // second ship is spawned.
        await Send(request);
        _processor.TickFleetSwitches(2100d);
        Assert.That(connection.EntityId, Is.EqualTo(newId));
        // Input stamped with the old context must be dropped: sequence 999 is never recorded and
        // the new ship's thrust stays zero.
        await Send(new ClientMessageProto
        {
            ControlContext = oldContext,
            PlayerInput = new PlayerInputProto
            {
                ClientId = connection.ClientId,
                Inputs =
                {
                    new InputFrameProto
                    {
                        SequenceNumber = 999UL,
                        ControlState = new ControlStateProto { Thrust = 1f }
                    }
                }
            },
        });
        Assert.That(connection.LastProcessedSequence, Is.Zero);
        Assert.That(_world.GetEntityById((int)newId!.Value - 1)!.controlState!.Thrust,
            Is.Zero);
    }

    [Test]
    public async Task PreparedSwitch_RejectsTargetThatMovedAfterRequest()
    {
        var connection = await Connect();
        var entity = _world.GetEntityById((int)connection.EntityId!.Value - 1)!;
        var source = connection.ControlContext!.Clone();
        var target = entity.ownedFleet!.State.Ships[1];
        // The pose's first argument equals ExpectedSectorId 1 when the request is sent and is
        // changed to 2 before the tick, which the server must report as target_changed.
        target.Pose = new PersonalShipPose(1, 0, 0, 0, 0, 0, 0, false, 0);
        var request = new ClientMessageProto
        {
            ControlContext = source,
            FleetSwitch = new FleetSwitchRequestProto
            {
                RequestId = 1UL,
                ShipInstanceId = target.ShipInstanceId,
                ExpectedSectorId = 1,
            },
        };
        await Send(request);
        target.Pose = new PersonalShipPose(2, 0, 0, 0, 0, 0, 0, false, 0);

        _processor.TickFleetSwitches(2000d);

        Assert.That(connection.LastFleetResult?.Success, Is.False);
        Assert.That(connection.LastFleetResult?.Reason, Is.EqualTo("target_changed"));
        // A rejected switch leaves the connection on the exact source context.
        Assert.That(connection.ControlContext, Is.EqualTo(source));

        // Resending the same request reports the same reason instead of retrying.
        await Send(request);
        Assert.That(connection.LastFleetResult?.Reason, Is.EqualTo("target_changed"));
    }

    [TestCase(false)]
    [TestCase(true)]
    public async Task SnapshotMtuGuard_CountsControlContextBeforeSending(bool oversized)
    {
        var connection = await Connect();
        if (oversized)
            connection.ControlContext!.ShipInstanceId = new string('x', 1400);
        var loop = new NetworkGameLoop(
            NullLogger<NetworkGameLoop>.Instance, _world, _udp, _connections, _processor);
        var sent = new List<byte[]>();
        // Captures the bytes that would be sent instead of writing to the socket.
        loop.SnapshotSendHookForTest = (data, _) =>
        {
            sent.Add(data);
            return Task.CompletedTask;
        };

        await loop.FlushFilteredSnapshotsForTest();

        Assert.That(sent.Count, Is.EqualTo(oversized ? 0 : 1),
            "oversized UDP envelope must be dropped including its control metadata");
        if (!oversized)
        {
            // The sent envelope must carry the ordinary form of the context, the same data the MTU
            // guard measured.
            Assert.That(ServerMessageProto.Parser.ParseFrom(sent[0]).ControlContext,
                Is.EqualTo(ControlContextWire.Ordinary(connection.ControlContext!)),
                "wire envelope must include exactly the ordinary context triple measured by MTU guard");
        }
    }
    [TestCase(false)]
    [TestCase(true)]
    public async Task Handover_DropsQueuedAndReplayedSemanticRequestsAndOldReadinessAck(bool crossSector)
    {
        // Two-sector setup; with crossSector the switch target lies in sector 2, otherwise in
        // sector 1.
        var manager = new GameWorldManager(
            ALRALOR.Shared.Tests.Helpers.GalaxyTestFixtures.TwinManifest(1),
            ALRALOR.Shared.Tests.Helpers.GalaxyTestFixtures.TwinSectorConfigs(),
            1f / 30f);
        try
        {
            // Built on the manager's start world so entities can move between worlds during
            // handover.
            _processor = new MessageProcessor(
                NullLogger<MessageProcessor>.Instance,
                _connections,
                manager.StartWorld,
                _udp,
                worldManager: manager,
                allowRestart: true);
            var connection = await Connect();
            var entity = manager.GetWorld(1).GetEntityById((int)connection.EntityId!.Value - 1)!;
            // Contract 42, its cargo, and current project 7 are the state that stale requests
            // below try to alter.
            entity.AddActiveContract(
                42,
                "cargo",
                new StationAddress(1, 1),
                new StationAddress(1, 2),
                "iron_ore",
                2f,
                50,
                0,
                100d,
                1d,
                "E",
                false);
            entity.cargoHold!.Bay.Contents["iron_ore"] = 2f;
            entity.AddRestorationProjects(
                [
                    new RestorationProjectEntry(
                        7,
                        "gate:1:2",
                        new Dictionary<string, string>(),
                        RestorationObjectKind.Gate,
                        1,
                        [new RestorationRequirementEntry("credits", 100, 37, true)]),
                ],
                7);
            entity.ReplaceCurrentTarget(TargetKind.Project, 7, 0u);
            var oldContext = connection.ControlContext!.Clone();
            int toSector = crossSector ? 2 : 1;
            var target = entity.ownedFleet!.State.Ships[1];
            var gate = manager.GetWorld(toSector).LocationConfig.Sector.JumpPoints[0];
            // Places the target ship 50 units along the gate's front normal so it stands in front
            // of that jump point.
            var position = gate.Position +
                ALRALOR.Shared.Physics.GateGeometry.FrontNormal(gate.Rotation_deg) * 50f;
            target.Pose = new PersonalShipPose(toSector, position.X, position.Y, 0, 0, 0, 0, false, 0);

            // Queued with the old context before the switch; after the switch and dispatch
            // contract 42 is still active, so the queued abandon was dropped.
            await Send(new ClientMessageProto { ControlContext = oldContext, AbandonContract = new() { ContractId = 42 } });
            await Send(new ClientMessageProto
            {
                ControlContext = oldContext,
                FleetSwitch = new FleetSwitchRequestProto { RequestId = 1, ShipInstanceId = target.ShipInstanceId },
            });
            _processor.TickFleetSwitches(2000d);
            _processor.DispatchContractRequests(2000d);
            // The replacement entity is looked up in the target sector's world, which is sector 2
            // in the cross-sector case.
            var replacement = manager.GetWorld(toSector).GetEntityById((int)connection.EntityId!.Value - 1)!;
            Assert.That(replacement.activeContract.ContractId, Is.EqualTo(42));

            int ackCount = 0;
            // Counts acks that reach subscribers; none of the three replays with the old context
            // may get through.
            _processor.OnClientAck += (_, _) => ackCount++;
            await Send(new ClientMessageProto { ControlContext = oldContext, AbandonContract = new() { ContractId = 42 } });
            await Send(new ClientMessageProto { ControlContext = oldContext, SetCurrentProject = new() { ProjectId = 0 } });
            await Send(new ClientMessageProto { ControlContext = oldContext, Ack = new() { LastReceivedTick = 999 } });
            _processor.DispatchContractRequests(3000d);
            Assert.That(replacement.activeContract.ContractId, Is.EqualTo(42));
            Assert.That(replacement.restorationProjects.CurrentProjectId, Is.EqualTo(7));
            Assert.That(replacement.currentTarget.ProjectId, Is.EqualTo(7));
            Assert.That(ackCount, Is.Zero);

            // Two readiness ticks, at 10 000 and 13 000, come before any preview ack is sent.
            _processor.TickGateReadiness(10_000d);
            _processor.TickGateReadiness(13_000d);
            var preview = new GatePreviewAcknowledgeProto
            {
                JumpPointId = gate.JumpPointId,
                DestinationSectorId = gate.DestinationSectorIdOrNull,
            };
            // A preview ack carrying the old context must not mark the replacement ready; the same
            // ack with the current context does.
            await Send(new ClientMessageProto { ControlContext = oldContext, GatePreviewAck = preview });
            _processor.TickGateReadiness(13_001d);
            Assert.That(_processor.GateReadinessForTest!.IsReady(replacement, gate.JumpPointId), Is.False);
            await Send(new ClientMessageProto { ControlContext = connection.ControlContext!.Clone(), GatePreviewAck = preview });
            _processor.TickGateReadiness(13_002d);
            Assert.That(_processor.GateReadinessForTest!.IsReady(replacement, gate.JumpPointId), Is.True);
            await Send(new ClientMessageProto
            {
                ControlContext = connection.ControlContext!.Clone(),
                Ack = new ClientAckProto { LastReceivedTick = 10UL },
            });
            // Only the ack with the current context reaches OnClientAck, bringing the count to
            // exactly one.
            Assert.That(ackCount, Is.EqualTo(1));
        }
        finally
        {
            manager.TearDown();
        }
    }

    [Test]
    public async Task PendingHandover_WaitsForActualRespawnAndCapturesRespawnedSource()
    {
        var connection = await Connect();
        var oldEntity = _world.GetEntityById((int)connection.EntityId!.Value - 1)!;
        string primary = oldEntity.ownedFleet!.State.ActiveShipInstanceId;
        // With the active ship at zero HP the switch cannot be carried out yet.
        oldEntity.ReplaceHealth(0f, oldEntity.health!.Max_HP);
        var old = connection.ControlContext!.Clone();
        await Send(new ClientMessageProto
        {
            ControlContext = old,
            FleetSwitch = new FleetSwitchRequestProto
            {
                RequestId = 1UL,
                ShipInstanceId = oldEntity.ownedFleet.State.Ships[1].ShipInstanceId,
            },
        });
        // The tick leaves the request pending: context unchanged and no fleet result.
        _processor.TickFleetSwitches(2000d);
        Assert.That(connection.ControlContext, Is.EqualTo(old));
        Assert.That(connection.LastFleetResult, Is.Null);
        // Running DeathSystem respawns the ship, after which the next tick completes the switch.
        new DeathSystem(_world.Context, _world.LocationConfig).Execute();
        Assert.That(oldEntity.health!.Current_HP, Is.GreaterThan(0f));
        _processor.TickFleetSwitches(2100d);
        Assert.That(connection.LastFleetResult!.Success, Is.True);
        // The stored record of the primary ship is taken from the respawned entity: full health
        // and zero velocity.
        var frozenA = _world.GetEntityById((int)connection.EntityId!.Value - 1)!
            .ownedFleet!.State.Ship(primary);
        Assert.That(frozenA.Health, Is.EqualTo(frozenA.MaxHealth));
        Assert.That(frozenA.Pose!.VelocityX, Is.Zero);
        Assert.That(connection.ControlContext.Version, Is.EqualTo(old.Version + 1));
        // Exactly one player-owned entity remains, so the handover replaced the ship instead of
        // adding one.
        Assert.That(_world.Context.GetEntities(GameMatcher.PlayerOwned), Has.Length.EqualTo(1));
    }

    [Test]
    public async Task FirstFleetWriteFailure_DoesNotLeaveAcceptedGhostForHandshakeRetry()
    {
        // FailedWrite makes the first fleet commit throw, so admission must roll back.
        _processor = new MessageProcessor(
            NullLogger<MessageProcessor>.Instance,
            _connections,
            _world,
            _udp,
            allowRestart: true,
            contractProgressStore: new FailedWrite());
        int publishedContexts = 0;
        _processor.ControlContextChanged += _ => publishedContexts++;

        // After the failed write no client is registered and no player entity is left behind.
        await Connect();
        Assert.That(_connections.GetClient(_endpoint), Is.Null);
        Assert.That(_world.Context.GetEntities().Any(entity => entity.hasPlayerOwned), Is.False);

        // A retried handshake fails the same way, and no control context is ever published to
        // subscribers.
        await Connect();
        Assert.That(_connections.GetClient(_endpoint), Is.Null);
        Assert.That(_world.Context.GetEntities().Any(entity => entity.hasPlayerOwned), Is.False);
        Assert.That(publishedContexts, Is.Zero);
    }
    [Test]
    public async Task ThreeSputnikCycle_WithOrderOnA_KeepsCargoDamageVelocityAndPilotContextIndependent()
    {
        var connection = await Connect();
        GameEntity Active() =>
            _world.GetEntityById((int)connection.EntityId!.Value - 1)!;
        var first = Active();
        // The starter active ship carries a black_box contract; it is removed, with component 32
        // and all cargo, so that only this test's state is tracked.
        Assert.That(first.activeContract.CargoTypeId, Is.EqualTo("black_box"));
        first.RemoveActiveContract();
        first.RemoveComponent(32);
        first.cargoHold!.Bay.Contents.Clear();
        first.ownedFleet!.State.Ship(first.ownedFleet.State.ActiveShipInstanceId)
            .Cargo.Clear();
        // Instance ids of all three ships, taken in fleet order, for the cycle below.
        string primary = first.ownedFleet.State.ActiveShipInstanceId;
        string second = first.ownedFleet.State.Ships[1].ShipInstanceId;
        string third = first.ownedFleet.State.Ships[2].ShipInstanceId;
        var guid = first.pilotIdentity!.SessionGuid;
        // State on ship A: iron ore, 777 HP, velocity 8 on X, and contract 42 carried by A.
        first.cargoHold.Bay.Contents["iron_ore"] = 2f;
        first.ReplaceHealth(777f, first.health!.Max_HP);
        first.ReplaceVelocity(new ALRALOR.Shared.Math.Vector2(8, 0), 0.2f);
        first.AddActiveContract(42, "cargo", new StationAddress(0, 1), new StationAddress(0, 2),
            "iron_ore", 2, 20, 0, 1000, 0, "E", false);
        ulong requestId = 0;
        // Cycles second, third, then back to primary; each step must keep the session guid, A as
        // contract carrier, and one player entity.
        foreach (var target in new[] { second, third, primary })
        {
            await Send(new ClientMessageProto
            {
                ControlContext = connection.ControlContext!.Clone(),
                FleetSwitch = new FleetSwitchRequestProto
                {
                    RequestId = ++requestId,
                    ShipInstanceId = target,
                },
            });
            // Tick times grow per request: 2000, 3000, then 4000.
            _processor.TickFleetSwitches(1000ul + 1000ul * requestId);
            Assert.That(Active().pilotIdentity!.SessionGuid, Is.EqualTo(guid));
            Assert.That(Active().activeContract.CarrierShipInstanceId, Is.EqualTo(primary));
            Assert.That(_world.Context.GetEntities()
                .Count(entity => entity.hasPlayerOwned), Is.EqualTo(1));
            // Each non-primary ship gets its own cargo and health while active, to show it is
            // stored on that ship alone.
            if (target == second)
            {
                Active().cargoHold!.Bay.Contents["potable_water"] = 1f;
                Active().ReplaceHealth(555f, Active().health!.Max_HP);
            }
            if (target == third)
            {
                Active().cargoHold!.Bay.Contents["trade_manifest"] = 1f;
                Active().ReplaceHealth(444f, Active().health!.Max_HP);
            }
        }
        // Back on A, its own health, velocity and cargo must be restored without picking up the
        // other ships' changes.
        Assert.That(Active().health!.Current_HP, Is.EqualTo(777f));
        Assert.That(Active().velocity!.Linear.X, Is.EqualTo(8f));
        Assert.That(Active().cargoHold!.Bay.Contents.Keys,
            Is.EqualTo(new[] { "iron_ore" }));
        Assert.That(Active().ownedFleet!.State.Ship(second).Health, Is.EqualTo(555f));
        Assert.That(Active().ownedFleet!.State.Ship(third).Health, Is.EqualTo(444f));
    }

    [Test]
    public async Task PublicDisconnect_DeletesFleetAndRejectsLateOldSessionMessages()
    {
        var connection = await Connect();
        var old = connection.ControlContext!.Clone();
        _world.GetEntityById((int)connection.EntityId!.Value - 1)!
            .cargoHold!.Bay.Contents["iron_ore"] = 2f;
        var loop = new NetworkGameLoop(
            NullLogger<NetworkGameLoop>.Instance, _world, _udp, _connections, _processor);

        // Disconnecting twice must be harmless; afterwards the endpoint has no client.
        loop.HandleClientDisconnect(_endpoint);
        loop.HandleClientDisconnect(_endpoint);
        Assert.That(_connections.GetClient(_endpoint), Is.Null);

        // Reconnecting starts a new session generation with a fresh starter fleet: one black_box
        // and its contract, not the iron ore set before.
        var restarted = await Connect();
        Assert.That(restarted.SessionGeneration, Is.Not.EqualTo(connection.SessionGeneration));
        var pilot = _world.GetEntityById((int)restarted.EntityId!.Value - 1)!;
        Assert.That(pilot.cargoHold!.Bay.Contents.Keys, Is.EqualTo(new[] { "black_box" }));
        Assert.That(pilot.cargoHold.Bay.Contents["black_box"], Is.EqualTo(1));
        Assert.That(pilot.activeContract.CargoTypeId, Is.EqualTo("black_box"));

        // A switch carrying the previous session's context must be rejected, leaving the new
        // context at version 1.
        await Send(new ClientMessageProto
        {
            ControlContext = old,
            FleetSwitch = new FleetSwitchRequestProto { RequestId = 77, ShipInstanceId = old.ShipInstanceId },
        });
        _processor.TickFleetSwitches(3000d);
        Assert.That(restarted.ControlContext!.Version, Is.EqualTo(1UL));
    }

    /// <summary>
    /// Contract progress store whose every commit throws IOException, used to make admission fail.
    /// </summary>
    private sealed class FailedWrite : IContractProgressStore
    {
        public void CommitContractProgress(ContractProgressSnapshot snapshot) =>
            throw new IOException("full");
    }
}
