/*
 * Tests the starter parcel that a public-profile handshake grants: a one-unit black_box cargo
 * contract to sector 1, station 1 with a 59,940 s term. Every test calls Start, which builds a
 * real galaxy, UDP server, connection manager and message processor. TearDown disposes these and
 * resets the static ship catalogs, so Start must run before any helper. Helpers pass protobuf
 * client messages straight into the processor for one loopback endpoint, then drive contract,
 * gate, migration and fleet ticks by hand with explicit times. Assertions read the player's
 * contract slot, cargo bay, wallet and fleet through the connection's sector and entity id.
 */
using System.Net;
using System.IO;
using Google.Protobuf;
using Microsoft.Extensions.Logging.Abstractions;
using NUnit.Framework;
using ALRALOR.Server;
using ALRALOR.Server.Config;
using ALRALOR.Server.Network;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.Math;
using ALRALOR.Shared.Network;
using ALRALOR.Shared.Personal;
using ALRALOR.Shared.Proto;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.ECS.Serialization;
using ALRALOR.Shared.ECS.Systems;
using ALRALOR.Shared.Physics;
using ALRALOR.Shared.Ships;

namespace ALRALOR.Shared.Tests.Server;

[TestFixture]
public sealed class AuroraStarterParcelTests
{
    /// <summary>
    /// This is only a lookup key for ConnectionManager and MessageProcessor. Send hands bytes to
    /// ProcessMessage directly, so nothing travels to this port, and the UdpServer itself binds
    /// port 0.
    /// </summary>
    private readonly IPEndPoint _endpoint = new IPEndPoint(IPAddress.Loopback, 23485);
    private GameWorldManager _worlds;
    private UdpServer _udp;
    private ConnectionManager _connections;
    private MessageProcessor _processor;
    private NetworkGameLoop _loop;
    private ClientConnection _connection;

    /// <summary>
    /// Resolves the player from the connection's sector and EntityId minus one. It is valid only
    /// after Connect has set _connection, and it follows the connection into the new sector after
    /// Transit.
    /// </summary>
    private GameEntity Player => _worlds.GetWorld(_connection.SectorId)
        .GetEntityById((int)_connection.EntityId.Value - 1);
    /// <summary>
    /// This is the lifecycle system of the sector the player is in now, so Dock and Tick act on the
    /// right world after a gate transit.
    /// </summary>
    private ContractLifecycleSystem Lifecycle => _processor.SystemsForSector(_connection.SectorId).ContractLifecycle;
    /// <summary>
    /// Wall-clock Unix milliseconds as a double. Lifecycle calls use the same millisecond scale, as
    /// the expiry test shows by multiplying term seconds by 1000.
    /// </summary>
    private static double Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    /// <summary>
    /// The starter parcel term in game seconds: 59,940 s is 16 h 39 min. It is compared with
    /// RemainingGameTimeS and with the deadline minus the accept time.
    /// </summary>
    private const double StarterParcelTermS = 59_940;

    /// <summary>
    /// Builds a fresh server stack. personal switches the processor to the personal profile, and a
    /// non-null seed is returned on every provider call, which lets tests restore a saved wallet
    /// and contract slot.
    /// </summary>
    private void Start(bool personal = false, PlayerSessionSeed seed = null)
    {
        // These loaders fill static state, which TearDown resets, so every test starts from the
        // same ship catalogs and presets.
        ShipCatalogLoader.LoadDirectory(WorldContentTestSetup.DiscoveryRoot);
        FixedShipPresetLoader.LoadFromFile(Path.Combine(AppContext.BaseDirectory, "configs", "ship-presets", "f1.json"));
        // The galaxy uses a fixed step of 1/30 s, matching the 30 Hz physics and send rates given
        // to the game loop.
        _worlds = GameWorldManager.LoadFromFile(
            Path.Combine(AppContext.BaseDirectory, "configs", "galaxy", "nachalo.json"),
            1f / 30f);
        _udp = new UdpServer(0, NullLogger<UdpServer>.Instance, IPAddress.Loopback);
        _connections = new ConnectionManager(NullLogger<ConnectionManager>.Instance);
        // gatesAllOpen is set so the jump points Transit picks can be used by a fresh player.
        _processor = new MessageProcessor(
            NullLogger<MessageProcessor>.Instance,
            _connections,
            _worlds.StartWorld,
            _udp,
            worldManager: _worlds,
            gatesAllOpen: true,
            isPersonalProfile: personal,
            playerSessionSeedProvider: seed is null ? null : () => seed);
        _loop = new NetworkGameLoop(
            NullLogger<NetworkGameLoop>.Instance,
            _worlds.StartWorld,
            _udp,
            _connections,
            _processor,
            sendRate: 30f,
            physicsRate: 30f,
            manager: _worlds);
    }

    [TearDown]
    public void TearDown()
    {
        // Null-conditional calls let teardown run even when a test failed before Start finished.
        _udp?.Dispose();
        _worlds?.TearDown();
        ShipCatalog.Reset();
        FixedShipPresets.Reset();
    }

    /// <summary>
    /// Processes one client message for the fixed endpoint, then runs UpdateAsync so its effects
    /// apply before the caller asserts. Contract requests still wait for DispatchContractRequests.
    /// </summary>
    private async Task Send(ClientMessageProto message)
    {
        await _processor.ProcessMessage(message.ToByteArray(), _endpoint);
        await _processor.UpdateAsync();
    }

    /// <summary>
    /// Handshake for the fixed endpoint. A second call on a live connection is a re-handshake, and
    /// a call after a disconnect opens a new session. _connection is fetched again each time, so
    /// later helpers use the current session.
    /// </summary>
    private async Task Connect()
    {
        await Send(new ClientMessageProto
        {
            ConnectionRequest = new ConnectionRequestProto
            {
                PlayerName = "ParcelPilot",
                Version = "0.30.5",
                ProtocolVersion = 31,
                TransportType = "websocket"
            }
        });
        _connection = _connections.GetClient(_endpoint);
        Assert.That(_connection.IsAccepted, Is.True);
    }

    /// <summary>
    /// Full expectation for a freshly granted parcel. Its origin (5, 1) lies in a sector absent
    /// from the manifest, and its destination is sector 1, station 1. It pays 180 with zero
    /// deposit, is not an FTUE starter and is already accepted. One black_box sits in the bay, the
    /// wallet is empty, the contract is the current target and no market cards are offered.
    /// </summary>
    private void AssertParcel()
    {
        Assert.That(Player.hasActiveContract, Is.True,
            "Новый вход в общий мир должен выдавать посылку.");
        var slot = Player.activeContract;
        Assert.Multiple(() =>
        {
            Assert.That(slot.ContractId, Is.Not.Zero);
            Assert.That(slot.Type, Is.EqualTo("cargo"));
            Assert.That(slot.CargoTypeId, Is.EqualTo("black_box"));
            Assert.That(slot.ScuTotal, Is.EqualTo(1f));
            Assert.That(slot.Origin, Is.EqualTo(new StationAddress(5, 1)));
            Assert.That(_worlds.Manifest.Sectors.Any(sector => sector.SectorId == slot.Origin.SectorId), Is.False);
            Assert.That(slot.Destination, Is.EqualTo(new StationAddress(1, 1)));
            Assert.That(slot.Reward, Is.EqualTo(180));
            Assert.That(slot.Deposit, Is.Zero);
            Assert.That(slot.IsFtueStarter, Is.False);
            Assert.That(slot.State, Is.EqualTo(ContractLifecycleState.Accepted));
            // Both the countdown and the deadline minus the accept time equal the full term, so no
            // game time has passed at grant.
            Assert.That(slot.RemainingGameTimeS, Is.EqualTo(StarterParcelTermS).Within(.01));
            Assert.That(slot.DeadlineGameTimeS - slot.AcceptedAtGameTimeS,
                Is.EqualTo(StarterParcelTermS).Within(.01));
            Assert.That(Player.cargoHold.Bay.Contents.Single(),
                Is.EqualTo(new KeyValuePair<string, float>("black_box", 1f)));
            Assert.That(Player.wallet.CreditsBalance, Is.Zero);
            Assert.That(Player.wallet.CreditsReservedDeposit, Is.Zero);
            Assert.That(Player.currentTarget.Kind, Is.EqualTo(TargetKind.Contract));
            Assert.That(Player.currentTarget.ContractId, Is.EqualTo(slot.ContractId));
            Assert.That(Player.hasAvailableContracts, Is.False);
        });

        AssertFleetCargo();
    }

    /// <summary>
    /// Fleet and bay must agree: the active ship's cargo mirrors the bay. While a contract exists,
    /// the ship recorded as carrier holds exactly one black_box, even when another ship is active.
    /// </summary>
    private void AssertFleetCargo()
    {
        var fleet = Player.ownedFleet.State;
        Assert.That(fleet.Ship(fleet.ActiveShipInstanceId).Cargo,
            Is.EquivalentTo(Player.cargoHold.Bay.Contents));
        if (Player.hasActiveContract)
            Assert.That(fleet.Ship(Player.activeContract.CarrierShipInstanceId).Cargo
                .GetValueOrDefault("black_box"), Is.EqualTo(1));
    }

    /// <summary>
    /// Docks at a station in the current sector, then notifies the lifecycle with the same time,
    /// which is where delivery and confiscation happen. Pass now to keep the call on a test's own
    /// clock.
    /// </summary>
    private void Dock(int station = 1, double? now = null)
    {
        Player.ReplaceLocationContext(LocationState.Docked, station, now ?? Now, null);
        Lifecycle.OnDocked(Player, now ?? Now);
    }

    /// <summary>
    /// Docks at station 1 of the current sector and collects. It reaches payment only when the
    /// player is already in the destination sector, as right after Connect.
    /// </summary>
    private async Task Pay()
    {
        Assert.That(Player.hasActiveContract, Is.True);
        var id = Player.activeContract.ContractId;
        Dock(1);
        await Collect(id);
        Assert.That(Player.hasActiveContract, Is.False);
    }

    /// <summary>
    /// Queues a deliver request through the normal message path, then dispatches queued contract
    /// requests at the current time, so the collection is applied before returning.
    /// </summary>
    private async Task Collect(uint id)
    {
        await Send(new ClientMessageProto
        {
            ControlContext = _connection.ControlContext.Clone(),
            DeliverContract = new DeliverContractRequestProto { ContractId = id }
        });
        _processor.DispatchContractRequests(Now);
    }

    [Test]
    public async Task PublicHandshake_GrantsOneParcelAndTargetsAurora_BeforeFleetAndFirstSnapshot()
    {
        Start();

        await Connect();

        AssertParcel();
        // The snapshot is built straight after the handshake. The parcel, its cargo and its target
        // must therefore already be in the first session state, and EmitForPlayer must report true
        // for this player.
        var snapshot = PlayerSessionSerializer.CreatePlayerSessionSnapshot(Player);
        Assert.That(_processor.Cadence.EmitForPlayer(Player, Now), Is.True);
        Assert.That(snapshot!.ActiveContract.CargoTypeId, Is.EqualTo("black_box"));
        Assert.That(snapshot.CargoHold.Bay.Contents["black_box"], Is.EqualTo(1));
        Assert.That(snapshot.CurrentTarget.ContractId, Is.EqualTo(Player.activeContract.ContractId));
    }

    [Test]
    public async Task ParcelId_IsOutsideAllSharedMarketIds()
    {
        Start();

        await Connect();

        // With uint.MaxValue - 1 as the largest market id, the only uint32 that passes is
        // uint.MaxValue, which the round-trip test asserts exactly.
        ulong greatestMarketId = (ulong)uint.MaxValue - 1;
        Assert.That((ulong)Player.activeContract.ContractId, Is.GreaterThan(greatestMarketId),
            "ID посылки должен быть вне всего диапазона рыночной формулы");
    }

    [Test]
    public async Task DelayedParcelAbandon_AfterMarketAccept_DoesNotCancelNewOrder()
    {
        Start();
        await Connect();
        var parcelId = Player.activeContract.ContractId;
        // Docking at station 2 and firing the location change fills the market cards. The same
        // fixed time is reused for every dispatch below, so all steps see one clock.
        Player.ReplaceLocationContext(LocationState.Docked, 2, Now, null);
        _processor.SystemsForSector(1).ContractsLifecycle.OnLocationStateChanged(
            Player, 2_147_483_649d);
        // The test relies on the first market card having id 1; this assert stops it early if card
        // generation yields another id.
        var card = Player.availableContracts.Cards.First();
        Assert.That(card.IsFtueStarter, Is.False);
        Assert.That(card.ContractId, Is.EqualTo(1),
            "предусловие воспроизведения старой коллизии");

        var abandonParcel = new ClientMessageProto
        {
            ControlContext = _connection.ControlContext.Clone(),
            AbandonContract = new AbandonContractRequestProto { ContractId = parcelId }
        };
        // The first abandon drops the parcel: the slot is cleared and the black_box leaves the
        // bay.
        await Send(abandonParcel);
        _processor.DispatchContractRequests(2_147_483_649d);
        Assert.That(Player.hasActiveContract, Is.False);
        Assert.That(Player.cargoHold.Bay.Contents, Is.Empty);

        // The market order is accepted at station 2, where the player is docked.
        await Send(new ClientMessageProto
        {
            ControlContext = _connection.ControlContext.Clone(),
            AcceptContract = new AcceptContractRequestProto
            {
                ContractId = card.ContractId,
                StationId = 2
            }
        });
        _processor.DispatchContractRequests(2_147_483_649d);
        Assert.That(Player.hasActiveContract, Is.True);
        Assert.That(Player.activeContract.ContractId, Is.EqualTo(card.ContractId));
        Assert.That(_connection.ControlContext, Is.EqualTo(abandonParcel.ControlContext),
            "отказ и принятие заказа не меняют контекст корабля");
        var cargo = new Dictionary<string, float>(Player.cargoHold.Bay.Contents);
        var deadline = Player.activeContract.DeadlineGameTimeS;

        // Replaying the identical abandon, which still names the parcel id, must leave the market
        // order untouched: same id, state and deadline, with the same cargo in the bay and in the
        // active ship.
        await Send(abandonParcel);
        _processor.DispatchContractRequests(2_147_483_649d);
        Assert.That(Player.hasActiveContract, Is.True,
            "повторный отказ от посылки не должен отменять рыночный заказ");
        Assert.That(Player.activeContract.ContractId, Is.EqualTo(card.ContractId));
        Assert.That(Player.activeContract.State, Is.EqualTo(ContractLifecycleState.Accepted));
        Assert.That(Player.activeContract.DeadlineGameTimeS, Is.EqualTo(deadline));
        Assert.That(Player.cargoHold.Bay.Contents, Is.EquivalentTo(cargo));
        Assert.That(Player.ownedFleet.State.Ship(Player.ownedFleet.State.ActiveShipInstanceId)
            .Cargo, Is.EquivalentTo(cargo));
    }

    [Test]
    public async Task ParcelId_RoundTripsSnapshotTargetAndAbandonAtUInt32Boundary()
    {
        Start();
        await Connect();

        // Serializing and reparsing the snapshot shows the parcel id survives protobuf encoding at
        // uint.MaxValue, both on the contract and on the target.
        var snapshot = PlayerSessionSnapshotProto.Parser.ParseFrom(
            PlayerSessionSerializer.CreatePlayerSessionSnapshot(Player)!.ToByteArray());
        Assert.That(snapshot.ActiveContract.ContractId, Is.EqualTo(uint.MaxValue));
        Assert.That(snapshot.CurrentTarget.ContractId, Is.EqualTo(uint.MaxValue));

        var request = new ClientMessageProto
        {
            ControlContext = _connection.ControlContext.Clone(),
            AbandonContract = new AbandonContractRequestProto { ContractId = snapshot.ActiveContract.ContractId }
        };
        // The request is round-tripped too before being sent for real, so the full value reaches
        // the abandon handler.
        Assert.That(ClientMessageProto.Parser.ParseFrom(request.ToByteArray()).AbandonContract.ContractId,
            Is.EqualTo(uint.MaxValue));

        await Send(request);
        _processor.DispatchContractRequests(Now);

        Assert.That(Player.hasActiveContract, Is.False,
            "полный uint32 доходит через настоящий обработчик запроса");
    }

    [TestCase(ContractLifecycleState.Accepted)]
    [TestCase(ContractLifecycleState.Delivered)]
    [TestCase(ContractLifecycleState.Failed)]
    public async Task PublicSeededOccupiedSlot_IsNotOverwritten(ContractLifecycleState state)
    {
        // A seeded public session whose slot is already occupied: id 743, two iron_ore and 321 s
        // left. In each case the stored state must survive the handshake without a parcel
        // replacing it.
        var session = new ContractSessionData
        {
            Cargo = new Dictionary<string, float> { ["iron_ore"] = 2f },
            Slot = new ContractSlotData
            {
                ContractId = 743,
                Type = "cargo",
                OriginSectorId = 1,
                OriginStationId = 2,
                DestinationSectorId = 1,
                DestinationStationId = 3,
                CargoTypeId = "iron_ore",
                ScuTotal = 2f,
                Reward = 230,
                RemainingGameTimeS = 321,
                State = state,
                Level = "E"
            }
        };
        // The seed's 87 must appear as the wallet balance after connecting.
        Start(seed: new PlayerSessionSeed(87, 0, 4, false, session));

        await Connect();

        Assert.Multiple(() =>
        {
            Assert.That(Player.activeContract.ContractId, Is.EqualTo(743));
            Assert.That(Player.activeContract.State, Is.EqualTo(state));
            Assert.That(Player.activeContract.RemainingGameTimeS, Is.EqualTo(321));
            Assert.That(Player.cargoHold.Bay.Contents, Is.EquivalentTo(session.Cargo));
            Assert.That(Player.wallet.CreditsBalance, Is.EqualTo(87));
        });
    }

    [Test]
    public async Task LiveHandshake_DoesNotDuplicateParcel_OrGrantAgainAfterPayment()
    {
        Start();
        await Connect();
        AssertParcel();
        var id = Player.activeContract.ContractId;
        var deadline = Player.activeContract.DeadlineGameTimeS;

        // A second handshake on the live connection must keep the same parcel id and deadline.
        // After payment, a further handshake grants nothing and leaves the 180 reward in the
        // wallet.
        await Connect();
        Assert.That(Player.activeContract.ContractId, Is.EqualTo(id));
        Assert.That(Player.activeContract.DeadlineGameTimeS, Is.EqualTo(deadline));
        AssertFleetCargo();

        await Pay();
        await Connect();
        Assert.That(Player.hasActiveContract, Is.False);
        Assert.That(Player.cargoHold.Bay.Contents, Is.Empty);
        Assert.That(Player.wallet.CreditsBalance, Is.EqualTo(180));
    }

    [Test]
    public async Task ClosedConnection_NewHandshakeGetsFreshParcelAndZeroWallet()
    {
        Start();
        await Connect();
        AssertParcel();
        await Pay();
        var generation = _connection.SessionGeneration;

        // The disconnect is queued on the UDP server and applied by UpdateAsync, which removes the
        // client, so the next Connect starts a new session.
        _udp.EnqueueDisconnect(_endpoint);
        await _processor.UpdateAsync();
        Assert.That(_connections.GetClient(_endpoint), Is.Null);

        await Connect();
        // The new session gets a fresh parcel and, through AssertParcel, a zero balance, even
        // though the previous session earned 180.
        AssertParcel();
        Assert.That(_connection.SessionGeneration, Is.Not.EqualTo(generation));
    }

    [Test]
    public async Task FullTrip_WrongSectorDoesNotUnload_AuroraUnloadsAndPaysExactlyOnce()
    {
        Start();
        await Connect();
        AssertParcel();
        var id = Player.activeContract.ContractId;

        // The first trip goes from sector 1 to sector 2. Docking at station 1 there must not
        // deliver, because the destination is in sector 1.
        await Transit(); // from initial Aurora into core Hide.
        Dock(1);
        Assert.That(Player.activeContract.State, Is.EqualTo(ContractLifecycleState.Accepted));
        Assert.That(Player.cargoHold.Bay.Contents["black_box"], Is.EqualTo(1));

        // The player is set in flight before the return trip. Back in sector 1, station 1 matches
        // the destination, so docking unloads the cargo and marks the contract Delivered.
        Player.ReplaceLocationContext(LocationState.InFlight, 0, Now, null);
        await Transit(); // now from core Hide into Aurora; destination matches.
        Dock(1);
        Assert.That(Player.activeContract.State, Is.EqualTo(ContractLifecycleState.Delivered));
        Assert.That(Player.cargoHold.Bay.Contents, Is.Empty);

        // Ticking 900,000 ms (15 minutes) later and docking again must change neither the
        // Delivered state nor the remaining time.
        var remaining = Player.activeContract.RemainingGameTimeS;
        Lifecycle.Tick(Now + 900000);
        Dock(1);
        Assert.That(Player.activeContract.State, Is.EqualTo(ContractLifecycleState.Delivered));
        Assert.That(Player.activeContract.RemainingGameTimeS, Is.EqualTo(remaining));

        // Collecting twice pays once, because the second request finds no slot. Balance stays 180
        // and completed total 1. Afterwards the player is out of FTUE and gets market cards with
        // no FTUE or black_box work.
        await Collect(id);
        Assert.That(Player.hasActiveContract, Is.False);
        await Collect(id);
        Assert.That(Player.wallet.CreditsBalance, Is.EqualTo(180));
        Assert.That(Player.wallet.ContractsCompletedTotal, Is.EqualTo(1));
        Assert.That(Player.hasIsInFtue, Is.False);
        Assert.That(Player.availableContracts.Cards, Is.Not.Empty);
        Assert.That(Player.availableContracts.Cards.Any(card =>
            card.IsFtueStarter || card.CargoTypeId == "black_box"), Is.False);
    }

    [Test]
    public async Task Expiry_FailedSlotPersistsUntilClosed_ConfiscationAtStationCostsNothing()
    {
        Start();
        await Connect();
        AssertParcel();
        var id = Player.activeContract.ContractId;
        // One second past the term, in milliseconds: LastClockTimeMs + (59,940 + 1) × 1000 =
        // LastClockTimeMs + 59,941,000.
        var expiredAt = Player.activeContract.LastClockTimeMs +
                        (StarterParcelTermS + 1) * 1000;

        // This tick fails the contract and moves the cargo into ForConfiscation.
        Lifecycle.Tick(expiredAt);

        Assert.That(Player.activeContract.State, Is.EqualTo(ContractLifecycleState.Failed));
        Assert.That(Player.cargoHold.Bay.ForConfiscation, Has.Count.EqualTo(1));

        // The saveable slot remains until the player chooses Close.
        await Connect();
        Assert.That(Player.activeContract.State, Is.EqualTo(ContractLifecycleState.Failed));
        // Docking at the failure time confiscates the cargo and empties both bay lists. The Failed
        // slot still stays until Close, and the wallet ends at zero, so confiscation costs
        // nothing.
        Dock(1, expiredAt);
        Assert.That(Player.cargoHold.Bay.Contents, Is.Empty);
        Assert.That(Player.cargoHold.Bay.ForConfiscation, Is.Empty);
        Assert.That(Player.hasActiveContract, Is.True);

        Assert.That(Lifecycle.Close(Player, id, expiredAt), Is.True);
        Assert.That(Player.hasActiveContract, Is.False);
        Assert.That(Player.wallet.CreditsBalance, Is.Zero);
    }

    [Test]
    public async Task StarterParcel_DoesNotExpireAfterOldTenMinuteTermNorAfterSixteenHoursOnline()
    {
        Start();
        await Connect();
        AssertParcel();
        // Ticks are measured from the parcel's last clock time: first 601,000 ms (ten minutes and
        // one second), then 16 h = 57,600,000 ms.
        var startedAt = Player.activeContract.LastClockTimeMs;

        // Ten game minutes was the old term; the starter parcel outlives it.
        Lifecycle.Tick(startedAt + 601000);
        Assert.That(Player.activeContract.State, Is.EqualTo(ContractLifecycleState.Accepted),
            "Прежний срок 10 минут больше не действует.");
        Assert.That(Player.cargoHold.Bay.Contents["black_box"], Is.EqualTo(1));
        Assert.That(Player.cargoHold.Bay.ForConfiscation, Is.Empty);

        // At 16 h the countdown should read 59,940 − 57,600 = 2,340 s, within one second, so game
        // seconds track clock milliseconds one to one.
        Lifecycle.Tick(startedAt + 16 * 3600 * 1000d);
        Assert.That(Player.activeContract.State, Is.EqualTo(ContractLifecycleState.Accepted),
            "Шестнадцать часов в сети (срок 16 ч 39 мин) не должны проваливать посылку.");
        Assert.That(Player.activeContract.RemainingGameTimeS,
            Is.EqualTo(StarterParcelTermS - 16 * 3600).Within(1));
        Assert.That(Player.cargoHold.Bay.Contents["black_box"], Is.EqualTo(1));
        Assert.That(Player.cargoHold.Bay.ForConfiscation, Is.Empty);
    }

    [TestCase("accepted")]
    [TestCase("paid")]
    [TestCase("abandoned")]
    public async Task GateTransit_PreservesParcelOrEmptySlot_AndNeverGrants(string state)
    {
        // The three cases reach the gate with a live parcel, a paid-off slot or an abandoned one.
        // Only the first may cross carrying anything, and no case may grant a new parcel.
        Start();
        await Connect();
        AssertParcel();
        var id = Player.activeContract.ContractId;
        var carrier = Player.activeContract.CarrierShipInstanceId;
        var remaining = Player.activeContract.RemainingGameTimeS;

        if (state == "paid")
            await Pay();
        if (state == "abandoned")
        {
            // The abandon happens while docked at station 2, then the player is set in flight
            // before the gate.
            Dock(2);
            Assert.That(Lifecycle.Abandon(Player, id, Now), Is.True);
        }
        Player.ReplaceLocationContext(LocationState.InFlight, 0, Now, null);

        await Transit();

        Assert.That(_connection.SectorId, Is.EqualTo(2));
        if (state == "accepted")
        {
            Assert.That(Player.activeContract.ContractId, Is.EqualTo(id));
            Assert.That(Player.activeContract.CarrierShipInstanceId, Is.EqualTo(carrier));
            // The remaining time must match exactly, since no lifecycle tick runs during Transit.
            Assert.That(Player.activeContract.RemainingGameTimeS, Is.EqualTo(remaining));
            AssertFleetCargo();
        }
        else
        {
            Assert.That(Player.hasActiveContract, Is.False);
            Assert.That(Player.cargoHold.Bay.Contents, Is.Empty);
        }
    }

    /// <summary>
    /// Moves the player through the real gate path. From sector 1 it picks the jump point to sector
    /// 2; from any other sector it picks the one to sector 1.
    /// </summary>
    private async Task Transit()
    {
        var source = _connection.SectorId;
        var gate = _worlds.GetWorld(source).LocationConfig.Sector.JumpPoints
            .First(point => point.DestinationSectorIdOrNull == (source == 1 ? 2 : 1));
        // The ship is placed 50 units along the gate's front normal, in front of the gate.
        var front = gate.Position + GateGeometry.FrontNormal(gate.Rotation_deg) * 50f;
        Player.ReplaceTransform2D(front, 0);
        // Readiness is ticked at 1000 minus the warmup, the ack is sent, then readiness is ticked
        // at 1000, so exactly the warmup passes after the ack. With a 400 ms warmup, the ticks
        // fall at 600 and 1000.
        _processor.TickGateReadiness(1000 - _processor.GateReadinessForTest.WarmupDurationMsForTest);
        await Send(new ClientMessageProto
        {
            ControlContext = _connection.ControlContext.Clone(),
            GatePreviewAck = new GatePreviewAcknowledgeProto
            {
                JumpPointId = gate.JumpPointId,
                DestinationSectorId = gate.DestinationSectorIdOrNull
            }
        });
        _processor.TickGateReadiness(1000);
        Assert.That(Player.gateReadiness.ByJumpPointId[gate.JumpPointId].State,
            Is.EqualTo(GateReadinessState.Ready));
        // A velocity of 300 against the front normal points the ship into the gate. The first
        // migration tick sees it in front; it is then put 25 units behind the gate before the
        // second tick, which must change the connection's sector.
        Player.ReplaceVelocity(GateGeometry.FrontNormal(gate.Rotation_deg) * -300f, 0f);
        _processor.TickSectorMigration(1000);
        Player.ReplaceTransform2D(gate.Position - GateGeometry.FrontNormal(gate.Rotation_deg) * 25f, 0f);
        _processor.TickSectorMigration(1000);
        Assert.That(_connection.SectorId, Is.Not.EqualTo(source));
    }

    [Test]
    public async Task ShipSwitchAndReturn_PreservesSingleCarrierAndCargo()
    {
        Start();
        await Connect();
        AssertParcel();
        var primary = Player.ownedFleet.State.ActiveShipInstanceId;
        // Ships[1] is the switch target, and its pose is set before switching.
        var other = Player.ownedFleet.State.Ships[1];
        other.Pose = new PersonalShipPose(1, 100, 100, 0, 2, 0, 0, false, 0);
        var id = Player.activeContract.ContractId;

        // Request 1 switches to the other ship and request 2 switches back to the primary. After
        // each, the parcel's carrier stays the primary ship and the whole fleet holds exactly one
        // black_box.
        var request = 1u;
        while (request <= 2)
        {
            await Send(new ClientMessageProto
            {
                ControlContext = _connection.ControlContext.Clone(),
                FleetSwitch = new FleetSwitchRequestProto
                {
                    RequestId = request,
                    ShipInstanceId = request == 1 ? other.ShipInstanceId : primary
                }
            });
            _processor.TickFleetSwitches(Now);

            Assert.That(_connection.LastFleetResult!.Success, Is.True);
            Assert.That(Player.activeContract.ContractId, Is.EqualTo(id));
            Assert.That(Player.activeContract.CarrierShipInstanceId,
                Is.EqualTo(primary));
            AssertFleetCargo();
            Assert.That(Player.ownedFleet.State.Ships.Sum(ship =>
                ship.Cargo.GetValueOrDefault("black_box")), Is.EqualTo(1));
            request++;
        }

        Assert.That(Player.cargoHold.Bay.Contents["black_box"], Is.EqualTo(1));
    }

    [Test]
    public async Task PersonalNewGame_HasEmptySlotAndOriginalTutorial()
    {
        // A personal profile without a seed starts with no contract. Docking at station 1 and
        // firing the location change then offers one FTUE starter card of potable_water instead of
        // a parcel.
        Start(personal: true);

        await Connect();

        Assert.That(Player.hasActiveContract, Is.False);
        Assert.That(Player.cargoHold.Bay.Contents, Is.Empty);
        Dock(1);
        _processor.SystemsForSector(1).ContractsLifecycle.OnLocationStateChanged(
            Player, Now);
        Assert.That(Player.availableContracts.Cards.Single().IsFtueStarter, Is.True);
        Assert.That(Player.availableContracts.Cards.Single().CargoTypeId, Is.EqualTo("potable_water"));
    }

    [TestCase(ContractLifecycleState.Accepted)]
    [TestCase(ContractLifecycleState.Delivered)]
    [TestCase(ContractLifecycleState.Failed)]
    public async Task PersonalRestore_PreservesSlotCargoMoneyAndDeadline(ContractLifecycleState state)
    {
        // The same seeded slot as the public case, now on the personal profile. Here the seed's 4
        // must also appear as ContractsCompletedTotal.
        var session = new ContractSessionData
        {
            Cargo = new Dictionary<string, float> { ["iron_ore"] = 2f },
            Slot = new ContractSlotData
            {
                ContractId = 743, Type = "cargo",
                OriginSectorId = 1, OriginStationId = 2, DestinationSectorId = 1, DestinationStationId = 3,
                CargoTypeId = "iron_ore", ScuTotal = 2f, Reward = 230, RemainingGameTimeS = 321,
                State = state, Level = "E"
            }
        };
        Start(personal: true, seed: new PlayerSessionSeed(87, 0, 4, false, session));

        await Connect();

        Assert.That(Player.activeContract.ContractId, Is.EqualTo(743));
        Assert.That(Player.activeContract.State, Is.EqualTo(state));
        Assert.That(Player.activeContract.RemainingGameTimeS, Is.EqualTo(321));
        Assert.That(Player.cargoHold.Bay.Contents, Is.EquivalentTo(session.Cargo));
        Assert.That(Player.wallet.CreditsBalance, Is.EqualTo(87));
        Assert.That(Player.wallet.ContractsCompletedTotal, Is.EqualTo(4));
    }
}
