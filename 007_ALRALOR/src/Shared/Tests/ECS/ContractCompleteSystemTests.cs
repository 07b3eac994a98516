/*
 * Tests the flow that completes a cargo contract. A helper builds a player entity docked at
 * station 2 with a wallet, a cargo hold, a pilot identity, an optional FTUE flag and an active
 * contract. Most tests run the lifecycle system's OnDocked on that player, then queue completion
 * requests and call Execute, or call ProcessSingle directly. They then check the recording error
 * sink, the wallet counters, the cargo bay, the FTUE flag and the session-dirty marker. Setup
 * gives each test a new context, sink and systems, and TearDown destroys the entities.
 */
using System;
using System.Collections.Generic;
using NUnit.Framework;
using ALRALOR.Server.Config;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.ECS.Systems;
using ALRALOR.Shared.Tests.Helpers;

namespace ALRALOR.Shared.Tests.ECS;

[TestFixture]
public class ContractCompleteSystemTests
{
    private GameContext _context;
    /// <summary>
    /// Records every rejection per entity; tests read it through CountFor and LastFor to check how
    /// many errors were emitted and which reason came last.
    /// </summary>
    private RecordingClientErrorSink _sink;
    private ContractCompleteSystem _system;
    /// <summary>
    /// Used only to call OnDocked on the player before a completion request is processed.
    /// </summary>
    private ContractLifecycleSystem _contracts;

    /// <summary>
    /// Default contract destination and docking station, so a player built with the defaults is
    /// docked at the right place.
    /// </summary>
    private const int StationId = 2;
    /// <summary>
    /// Fixed timestamp passed to every docking, enqueue and processing call.
    /// </summary>
    private const double ServerNowMs = 1000.0;

    [SetUp]
    public void Setup()
    {
        _context = new GameContext();
        _sink = new RecordingClientErrorSink();
        // One resolver, built from this context, is passed to both the lifecycle system and the
        // completion system.
        var addressResolver = SectorAddressTestFixture.WithSector(_context);
        _contracts = new ContractLifecycleSystem(_context, addressResolver, _sink);
        _system = new ContractCompleteSystem(
            _sink,
            new ContractGenerationSystemStub(addressResolver, ContractOfferCatalogLoader.LoadDefault()),
            addressResolver);
    }

    [TearDown]
    public void TearDown()
    {
        _context.DestroyAllEntities();
    }

    /// <summary>
    /// With the defaults, the player holds contract 42 for 4 SCU of potable_water worth 380, in a
    /// 6-SCU bay, docked at StationId, with the FTUE flag set. Pass bayContents to make the bay
    /// hold a different amount than the contract requires.
    /// </summary>
    private GameEntity CreatePlayerWithActiveContract(
        uint contractId = 42u,
        int destinationStationId = StationId,
        string cargoTypeId = "potable_water",
        float scuTotal = 4f,
        long reward = 380L,
        bool isFtueStarter = true,
        bool inFtue = true,
        Dictionary<string, float>? bayContents = null,
        long creditsBalance = 0L,
        int contractsCompletedTotal = 0)
    {
        var entity = _context.CreateEntity();
        entity.AddWallet(creditsBalance, 0L, contractsCompletedTotal);
        entity.AddCargoHold(new CargoBay
        {
            CapacityScu = 6f,
            Contents = bayContents ?? new Dictionary<string, float> { [cargoTypeId] = scuTotal }
        });
        entity.AddLocationContext(LocationState.Docked, destinationStationId, ServerNowMs);
        entity.AddPilotIdentity("Test Pilot", Guid.NewGuid());
        if (inFtue) entity.AddIsInFtue();
        // The origin is Perekrestok(1) and the destination is Perekrestok(destinationStationId),
        // so docking at another station does not match the destination.
        entity.AddActiveContract(
            contractId,
            "cargo",
            SectorAddressTestFixture.Perekrestok(1),
            SectorAddressTestFixture.Perekrestok(destinationStationId),
            cargoTypeId,
            scuTotal,
            reward,
            0L,
            900.0,
            0.0,
            "E",
            isFtueStarter);
        return entity;
    }

    [Test]
    public void ContractComplete_HappyPath_FtueStarter_AllInvariantsHold()
    {
        var player = CreatePlayerWithActiveContract(contractId: 42u);

        // OnDocked runs before the request is queued, matching the order a real docking takes.
        _contracts.OnDocked(player, ServerNowMs);
        _system.EnqueueRequest(player, 42u, ServerNowMs);
        _system.Execute();

        Assert.That(_sink.CountFor(player), Is.EqualTo(0));
        // The bay held 4 SCU and the contract takes 4, so the key is removed rather than left at
        // zero.
        Assert.That(player.cargoHold.Bay.Contents, Is.Empty, "potable_water key removed via tolerance");
        // Worked example: a balance of 0 plus the reward of 380 gives 380.
        Assert.That(player.wallet.CreditsBalance, Is.EqualTo(380L));
        Assert.That(player.wallet.ContractsCompletedTotal, Is.EqualTo(1));
        Assert.That(player.hasIsInFtue, Is.False, "FTUE flag removed atomically");
        Assert.That(player.hasActiveContract, Is.False);
        Assert.That(player.hasIsPlayerSessionDirty, Is.True);
    }

    [Test]
    public void ContractComplete_Success_InvokesDurableMomentAfterWalletAndFtueUpdate()
    {
        // The callback's own assertions check that the wallet and FTUE updates are already applied
        // when it is invoked. Capturing the entity then proves it was called with this player.
        GameEntity? captured = null;
        var addressResolver = SectorAddressTestFixture.WithSector(_context);
        var system = new ContractCompleteSystem(
            _sink,
            new ContractGenerationSystemStub(addressResolver, ContractOfferCatalogLoader.LoadDefault()),
            addressResolver,
            durableMoment: entity =>
            {
                Assert.That(entity.wallet.CreditsBalance, Is.EqualTo(380L));
                Assert.That(entity.wallet.ContractsCompletedTotal, Is.EqualTo(1));
                Assert.That(entity.hasIsInFtue, Is.False);
                captured = entity;
            });
        var player = CreatePlayerWithActiveContract(contractId: 42u);

        _contracts.OnDocked(player, ServerNowMs);
        // ProcessSingle handles one request directly, without the queue and Execute.
        system.ProcessSingle(player, 42u, ServerNowMs);

        Assert.That(captured, Is.SameAs(player));
    }

    [Test]
    public void ContractComplete_RejectedRequest_DoesNotInvokeDurableMoment()
    {
        var calls = 0;
        var addressResolver = SectorAddressTestFixture.WithSector(_context);
        var system = new ContractCompleteSystem(
            _sink,
            new ContractGenerationSystemStub(addressResolver, ContractOfferCatalogLoader.LoadDefault()),
            addressResolver,
            durableMoment: _ => calls++);
        var player = CreatePlayerWithActiveContract(contractId: 42u);

        // Id 999 does not match active contract 42, so the request is rejected and the callback
        // count must stay zero.
        system.ProcessSingle(player, 999u, ServerNowMs);

        Assert.That(calls, Is.Zero);
    }

    [Test]
    public void ContractComplete_NoActive_EmitsReason()
    {
        // This entity is built by hand, with no active contract and no pilot identity.
        var entity = _context.CreateEntity();
        entity.AddWallet(0L, 0L, 0);
        entity.AddCargoHold(new CargoBay { CapacityScu = 6f, Contents = new Dictionary<string, float>() });
        entity.AddLocationContext(LocationState.Docked, StationId, ServerNowMs);
        // intentionally NO AddActiveContract

        _system.EnqueueRequest(entity, 42u, ServerNowMs);
        _system.Execute();

        var err = _sink.LastFor(entity);
        Assert.That(err?.Reason, Is.EqualTo(ContractReasonCodes.NoActiveContract));
        Assert.That(err?.RequestKind, Is.EqualTo(ContractReasonCodes.RequestKindDeliver));
    }

    [Test]
    public void ContractComplete_DoubleClick_FtueAndCounterIncrementOnce()
    {
        var player = CreatePlayerWithActiveContract(contractId: 42u);
        _contracts.OnDocked(player, ServerNowMs);
        // Both requests are processed in one Execute. The first completes the contract and removes
        // ActiveContract. The second then finds no contract, which gives exactly one
        // NoActiveContract error and no second reward.
        _system.EnqueueRequest(player, 42u, ServerNowMs);
        _system.EnqueueRequest(player, 42u, ServerNowMs);

        _system.Execute();

        Assert.That(player.wallet.ContractsCompletedTotal, Is.EqualTo(1), "Counter incremented exactly once");
        Assert.That(player.wallet.CreditsBalance, Is.EqualTo(380L), "Reward credited exactly once");
        Assert.That(player.hasIsInFtue, Is.False, "FTUE flag removed exactly once (idempotent)");
        Assert.That(_sink.CountFor(player), Is.EqualTo(1));
        Assert.That(_sink.LastFor(player)?.Reason, Is.EqualTo(ContractReasonCodes.NoActiveContract));
    }

    [Test]
    public void ContractComplete_StaleContractId_EmitsNoActiveContract()
    {
        var player = CreatePlayerWithActiveContract(contractId: 42u);

        // Id 99 does not match contract 42. OnDocked is not called here, yet the mismatch alone is
        // enough for rejection.
        _system.EnqueueRequest(player, 99u, ServerNowMs);
        _system.Execute();

        var err = _sink.LastFor(player);
        Assert.That(err, Is.Not.Null, "Error must be emitted for stale contract_id");
        Assert.That(err!.Reason, Is.EqualTo(ContractReasonCodes.NoActiveContract));
        Assert.That(err.RequestKind, Is.EqualTo(ContractReasonCodes.RequestKindDeliver));

        // Cargo MUST NOT be touched — trigger guard fired before drain.
        Assert.That(player.hasActiveContract, Is.True, "ActiveContract must survive stale-id request");
        Assert.That(player.activeContract.ContractId, Is.EqualTo(42u));
        Assert.That(player.cargoHold.Bay.Contents.ContainsKey("potable_water"), Is.True,
            "Bay must not be decremented");
        Assert.That(player.cargoHold.Bay.Contents["potable_water"], Is.EqualTo(4.0f).Within(1e-6f));
        Assert.That(player.wallet.CreditsBalance, Is.EqualTo(0L), "Wallet must not be credited");
        Assert.That(player.wallet.ContractsCompletedTotal, Is.EqualTo(0), "Counter must not be incremented");
        Assert.That(player.hasIsInFtue, Is.True, "IsInFtue must survive stale-id request");
        Assert.That(player.hasIsPlayerSessionDirty, Is.False, "Dirty marker must not be set on rejected request");
    }

    [Test]
    public void ContractComplete_BeforeUnloadAtWrongStation_EmitsNotDelivered()
    {
        var player = CreatePlayerWithActiveContract(contractId: 42u);
        // Docks the player at station 99 while the contract's destination is station 2, so
        // delivery is refused and the bay keeps its 4 SCU.
        DockingTrigger.SetState(player, LocationState.Docked, stationIdOrZero: 99, serverNowMs: ServerNowMs);
        _contracts.OnDocked(player, ServerNowMs);

        _system.EnqueueRequest(player, 42u, ServerNowMs);
        _system.Execute();

        Assert.That(_sink.LastFor(player)?.Reason, Is.EqualTo("contract_not_delivered"));
        Assert.That(player.cargoHold.Bay.Contents["potable_water"], Is.EqualTo(4f));
        Assert.That(player.wallet.CreditsBalance, Is.Zero);
    }

    [Test]
    public void ContractComplete_InFlightBeforeUnload_EmitsNotDelivered()
    {
        var player = CreatePlayerWithActiveContract(contractId: 42u);
        // A player in flight is not at any station, so the request is rejected with the same
        // not-delivered reason.
        DockingTrigger.SetState(player, LocationState.InFlight, serverNowMs: ServerNowMs);

        _system.EnqueueRequest(player, 42u, ServerNowMs);
        _system.Execute();

        Assert.That(_sink.LastFor(player)?.Reason, Is.EqualTo("contract_not_delivered"));
    }

    [Test]
    public void ContractComplete_CargoMissing_EmitsReason()
    {
        // The bay holds 3.9 SCU against a required 4. The shortfall of 0.1 exceeds the 1e-3
        // tolerance, so the request is rejected and the bay is unchanged.
        var player = CreatePlayerWithActiveContract(
            contractId: 42u,
            bayContents: new Dictionary<string, float> { ["potable_water"] = 3.9f });
        _contracts.OnDocked(player, ServerNowMs);

        _system.EnqueueRequest(player, 42u, ServerNowMs);
        _system.Execute();

        Assert.That(_sink.LastFor(player)?.Reason, Is.EqualTo("contract_not_delivered"));
        Assert.That(player.cargoHold.Bay.Contents["potable_water"], Is.EqualTo(3.9f));
        Assert.That(player.wallet.CreditsBalance, Is.Zero);
    }

    [Test]
    public void ContractComplete_FloatTolerance_CleansDictionaryEntry()
    {
        // An exact match: 4.0 minus 4 leaves 0, and the entry must disappear.
        var player = CreatePlayerWithActiveContract(
            contractId: 42u,
            bayContents: new Dictionary<string, float> { ["potable_water"] = 4.0f });
        _contracts.OnDocked(player, ServerNowMs);

        _system.EnqueueRequest(player, 42u, ServerNowMs);
        _system.Execute();

        Assert.That(player.cargoHold.Bay.Contents.ContainsKey("potable_water"), Is.False,
            "Float-tolerance ≤1e-3 must remove dictionary key");
    }

    [Test]
    public void ContractComplete_FloatTolerance_BoundaryBelowTolerance_RemovesKey()
    {
        // Worked example: 4.0009 minus 4 leaves about 0.0009, which is within the 1e-3 tolerance.
        // The key is removed, and no error is emitted for the leftover float dust.
        var player = CreatePlayerWithActiveContract(
            contractId: 42u,
            bayContents: new Dictionary<string, float> { ["potable_water"] = 4.0009f });
        _contracts.OnDocked(player, ServerNowMs);

        _system.EnqueueRequest(player, 42u, ServerNowMs);
        _system.Execute();

        Assert.That(_sink.CountFor(player), Is.EqualTo(0));
        Assert.That(
            player.cargoHold.Bay.Contents.ContainsKey("potable_water"),
            Is.False,
            "Residual 0.0009 ≤ 1e-3 → key removed");
    }

    [Test]
    public void ContractComplete_AtomicRemoveIsInFtue()
    {
        // Checks that the FTUE flag removal, the reward, the completion counter and the dirty
        // marker all land together in one successful completion.
        var player = CreatePlayerWithActiveContract(contractId: 42u);
        _contracts.OnDocked(player, ServerNowMs);

        _system.EnqueueRequest(player, 42u, ServerNowMs);
        _system.Execute();

        Assert.That(player.hasIsInFtue, Is.False);
        Assert.That(player.wallet.CreditsBalance, Is.EqualTo(380L));
        Assert.That(player.wallet.ContractsCompletedTotal, Is.EqualTo(1));
        Assert.That(player.hasIsPlayerSessionDirty, Is.True);
    }

    [Test]
    public void ContractComplete_SecondContract_NoIsInFtue_NoThrow()
    {
        // The contract is still marked as an FTUE starter, but the entity has no IsInFtue
        // component. Completion must not throw when it tries to remove a flag that is absent.
        var player = CreatePlayerWithActiveContract(
            contractId: 42u,
            isFtueStarter: true,
            inFtue: false,
            creditsBalance: 380L,
            contractsCompletedTotal: 1);
        _contracts.OnDocked(player, ServerNowMs);

        _system.EnqueueRequest(player, 42u, ServerNowMs);

        Assert.DoesNotThrow(() => _system.Execute());
        Assert.That(player.wallet.ContractsCompletedTotal, Is.EqualTo(2), "Counter incremented from 1 to 2");
        // Worked example: the starting balance of 380 plus the reward of 380 gives 760, and the
        // counter goes from 1 to 2.
        Assert.That(player.wallet.CreditsBalance, Is.EqualTo(760L), "Second reward credited (380 + 380)");
        Assert.That(player.hasIsInFtue, Is.False, "No FTUE flag (was not there)");
    }
}
