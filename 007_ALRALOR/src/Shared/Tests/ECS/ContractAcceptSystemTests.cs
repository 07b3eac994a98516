/*
 * Exercises ContractAcceptSystem's accept pipeline. Each test builds a docked player session in a
 * fresh GameContext, enqueues one accept request, calls Execute once, then inspects the player's
 * components and the errors captured by the recording sink. The cases cover four areas: which
 * navigation target is chosen after acceptance, which rejection reason wins when several apply,
 * how bay volume is checked when cargo types mix, and that nothing changes on failure. They also
 * check how card fields and the server clock are copied into the active contract. Setup supplies a
 * shared non-personal system, while the target-selection tests construct their own so they can set
 * the profile flag.
 */
using NUnit.Framework;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.ECS.Serialization;
using ALRALOR.Shared.ECS.Systems;
using ALRALOR.Shared.Tests.Helpers;

namespace ALRALOR.Shared.Tests.ECS;

[TestFixture]
public class ContractAcceptSystemTests
{
    /// <summary>
    /// Station id sent with every request. It has to match the station the fixture docks the player
    /// at, because sending 100 instead yields NotOnStation.
    /// </summary>
    private const int StationId = 1;
    /// <summary>
    /// Server clock in milliseconds, used both when the player is created and when the request is
    /// stamped. The timestamp tests replace it with epoch-scale values.
    /// </summary>
    private const double ServerNowMs = 1000.0;
    /// <summary>
    /// Expression-bodied property, so each access asks the fixture for the address again.
    /// </summary>
    private static StationAddress StationAddr => SectorAddressTestFixture.Perekrestok(1);

    /// <summary>
    /// All three fields are assigned in Setup before every test; the null-forgiving initialisers
    /// only satisfy nullable analysis until then.
    /// </summary>
    private GameContext _context = null!;
    /// <summary>
    /// Captures errors per player so tests can read CountFor and LastFor without any client
    /// transport.
    /// </summary>
    private RecordingClientErrorSink _sink = null!;
    private ContractAcceptSystem _system = null!;

    /// <summary>
    /// The cases show the rule: the target becomes Project only for a personal profile whose
    /// current project id is nonzero and present in the restoration list. For example, (true, 7,
    /// false) falls back to Contract because project 7 was never added. A non-personal profile
    /// always gets Contract.
    /// </summary>
    [TestCase(true, 0, false, TargetKind.Contract)]
    [TestCase(true, 7, true, TargetKind.Project)]
    [TestCase(true, 7, false, TargetKind.Contract)]
    [TestCase(false, 0, false, TargetKind.Contract)]
    [TestCase(false, 7, true, TargetKind.Contract)]
    public void Accept_DefaultNavigationTarget_IsContract_PersonalPrefersKnownCurrentProject(
        bool personal, int currentProjectId, bool known, TargetKind expected)
    {
        // Starter card 42 goes from station 1 to station 2, so acceptance succeeds in every case
        // and only the target choice varies.
        var card = PlayerSessionTestFixture.MakeFtueStarterCard(42u, StationAddr, SectorAddressTestFixture.Perekrestok(2), 901.0);
        var player = PlayerSessionTestFixture.CreateDockedPlayerWithCards(_context, StationAddr, new List<ContractCard> { card }, inFtue: true, serverNowMs: ServerNowMs, credits: 0, bayContents: null);
        // Clears any target the fixture set, so the assertions reflect only what acceptance
        // picked.
        player.ReplaceCurrentTarget(TargetKind.None);

        // The known flag decides whether project 7 exists in the list. The current id is passed as
        // 0 here and set afterwards, so a current id with no matching entry can be tested.
        player.AddRestorationProjects(known
            ? new List<RestorationProjectEntry> { RestorationTestData.PlayerEntry(7, "test_object", RestorationObjectKind.Station, 0, Array.Empty<RestorationRequirementEntry>()) }
            : new List<RestorationProjectEntry>(), 0);
        player.restorationProjects.CurrentProjectId = currentProjectId;

        // A local system is used instead of _system because the profile flag is a constructor
        // argument.
        var system = new ContractAcceptSystem(_sink, new SectorAddressResolver(_context), isPersonalProfile: personal);
        system.EnqueueRequest(player, contractId: 42u, stationId: StationId, serverNowMs: ServerNowMs);

        system.Execute();

        Assert.That(player.hasActiveContract, Is.True);
        Assert.That(player.currentTarget.Kind, Is.EqualTo(expected));
        // Whichever id the chosen kind does not use must be zero, so no stale project or contract
        // id survives in the target.
        Assert.That(player.currentTarget.ProjectId, Is.EqualTo(expected == TargetKind.Project ? 7 : 0));
        Assert.That(player.currentTarget.ContractId, Is.EqualTo(expected == TargetKind.Contract ? 42u : 0u));

        // The serialized snapshot must carry the same target. The kinds are compared as ints
        // because the snapshot's enum type may differ from TargetKind.
        var snap = PlayerSessionSerializer.CreatePlayerSessionSnapshot(player);
        Assert.That((int)snap.CurrentTarget.Kind, Is.EqualTo((int)expected));
        Assert.That(snap.CurrentTarget.ContractId, Is.EqualTo(player.currentTarget.ContractId));
        Assert.That(player.hasIsPlayerSessionDirty, Is.True);
    }

    /// <summary>
    /// A completed current project loses priority and the new contract becomes the target, while an
    /// incomplete one keeps the Project target.
    /// </summary>
    [TestCase(true, TargetKind.Contract)]
    [TestCase(false, TargetKind.Project)]
    public void Accept_CurrentProjectCompleted_TargetIsContract_IncompleteKeepsPriority(bool completed, TargetKind expected)
    {
        var card = PlayerSessionTestFixture.MakeFtueStarterCard(42u, StationAddr, SectorAddressTestFixture.Perekrestok(2), 901.0);
        var player = PlayerSessionTestFixture.CreateDockedPlayerWithCards(_context, StationAddr, new List<ContractCard> { card }, inFtue: true, serverNowMs: ServerNowMs, credits: 0, bayContents: null);
        player.ReplaceCurrentTarget(TargetKind.None);
        var project = RestorationTestData.PlayerEntry(7, "test_object", RestorationObjectKind.Station, 0, Array.Empty<RestorationRequirementEntry>());
        project.IsCompleted = completed;
        // Here the current project id 7 is passed straight to AddRestorationProjects rather than
        // assigned afterwards.
        player.AddRestorationProjects(new List<RestorationProjectEntry> { project }, 7);

        var system = new ContractAcceptSystem(_sink, new SectorAddressResolver(_context), isPersonalProfile: true);
        system.EnqueueRequest(player, contractId: 42u, stationId: StationId, serverNowMs: ServerNowMs);
        system.Execute();

        Assert.That(player.hasActiveContract, Is.True, "предусловие: заказ принят");
        Assert.That(player.currentTarget.Kind, Is.EqualTo(expected));
        Assert.That(player.currentTarget.ProjectId, Is.EqualTo(expected == TargetKind.Project ? 7 : 0));
        Assert.That(player.currentTarget.ContractId, Is.EqualTo(expected == TargetKind.Contract ? 42u : 0u));
    }

    [Test]
    public void Accept_WithUnfinishedCurrentProject_TargetStaysProject()
    {
        var card = PlayerSessionTestFixture.MakeFtueStarterCard(42u, StationAddr, SectorAddressTestFixture.Perekrestok(2), 901.0);
        var player = PlayerSessionTestFixture.CreateDockedPlayerWithCards(_context, StationAddr, new List<ContractCard> { card }, inFtue: true, serverNowMs: ServerNowMs, credits: 0, bayContents: null);
        // The player already targets project 7 explicitly before accepting, and the incomplete
        // current project keeps that target in place.
        player.ReplaceCurrentTarget(TargetKind.Project, 7);
        player.AddRestorationProjects(new List<RestorationProjectEntry> { RestorationTestData.PlayerEntry(7, "test_object", RestorationObjectKind.Station, 0, Array.Empty<RestorationRequirementEntry>()) }, 7);

        var system = new ContractAcceptSystem(_sink, new SectorAddressResolver(_context), isPersonalProfile: true);
        system.EnqueueRequest(player, contractId: 42u, stationId: StationId, serverNowMs: ServerNowMs);
        system.Execute();

        Assert.That(player.hasActiveContract, Is.True, "предусловие: заказ принят");
        Assert.That(player.currentTarget.Kind, Is.EqualTo(TargetKind.Project));
        Assert.That(player.currentTarget.ProjectId, Is.EqualTo(7));
    }

    [Test]
    public void RejectedAccept_PreservesExplicitNavigationTarget()
    {
        // An empty pool makes the accept fail, which shows that a rejected request leaves the
        // existing target untouched.
        var player = PlayerSessionTestFixture.CreateDockedPlayerWithCards(_context, StationAddr, new List<ContractCard>(), inFtue: true, serverNowMs: ServerNowMs, credits: 0, bayContents: null);
        player.ReplaceCurrentTarget(TargetKind.Project, 7);

        var system = new ContractAcceptSystem(_sink, new SectorAddressResolver(_context), isPersonalProfile: true);
        system.EnqueueRequest(player, contractId: 42u, stationId: StationId, serverNowMs: ServerNowMs);
        system.Execute();

        Assert.That(player.hasActiveContract, Is.False);
        Assert.That(player.currentTarget.Kind, Is.EqualTo(TargetKind.Project));
        Assert.That(player.currentTarget.ProjectId, Is.EqualTo(7));
    }

    /// <summary>
    /// NUnit runs this before each test regardless of where it is declared, so the tests above it
    /// also get a fresh context and sink.
    /// </summary>
    [SetUp]
    public void Setup()
    {
        _context = new GameContext();
        _sink = new RecordingClientErrorSink();
        // The shared system resolves addresses through WithSector for sector 1, unlike the tests
        // above that build a SectorAddressResolver directly.
        _system = new ContractAcceptSystem(_sink, SectorAddressTestFixture.WithSector(_context, 1), isPersonalProfile: false);
    }

    [TearDown]
    public void TearDown()
    {
        // Removes every entity a test created so none carry into the next test.
        _context.DestroyAllEntities();
    }

    [Test]
    public void ContractAccept_FtueStarter_HappyPath_AllInvariantsHold()
    {
        // The expectations below come from the fixture's starter card: cargo type "cargo",
        // potable_water, 4 SCU, reward 380.
        var card = PlayerSessionTestFixture.MakeFtueStarterCard(42u, origin: StationAddr, destination: SectorAddressTestFixture.Perekrestok(2), deadlineGameTimeS: 901.0);

        var player = PlayerSessionTestFixture.CreateDockedPlayerWithCards(_context, StationAddr, new List<ContractCard> { card }, inFtue: true, serverNowMs: ServerNowMs, credits: 0, bayContents: null);
        
        _system.EnqueueRequest(player, contractId: 42u, stationId: StationId, serverNowMs: ServerNowMs);
        _system.Execute();

        Assert.That(_sink.CountFor(player), Is.EqualTo(0), "No error expected on happy path");
        Assert.That(player.availableContracts.Cards, Is.Empty, "Card removed from pool");
        Assert.That(player.hasActiveContract, Is.True);
        
        var ac = player.activeContract;
        Assert.That(ac.ContractId, Is.EqualTo(42u));
        Assert.That(ac.Type, Is.EqualTo("cargo"));
        Assert.That(ac.CargoTypeId, Is.EqualTo("potable_water"));
        Assert.That(ac.ScuTotal, Is.EqualTo(4.0f).Within(1e-6f));
        Assert.That(ac.Reward, Is.EqualTo(380L));
        Assert.That(ac.Destination, Is.EqualTo(SectorAddressTestFixture.Perekrestok(2)));
        Assert.That(ac.IsFtueStarter, Is.True, "AC-5-14: IsFtueStarter must be copied");
        // Acceptance loads the card's full 4 SCU into the bay immediately rather than leaving the
        // load for later.
        Assert.That(player.cargoHold.Bay.Contents["potable_water"], Is.EqualTo(4.0f).Within(1e-6f));
        Assert.That(player.hasIsInFtue, Is.True, "§3.6 — IsInFtue stays after Accept");
        Assert.That(player.hasIsPlayerSessionDirty, Is.True, "Dirty marker set");
    }

    [Test]
    public void ContractAccept_AlreadyHaveActive_EmitsReasonAndKeepsState()
    {
        var card = PlayerSessionTestFixture.MakeFtueStarterCard(42u);

        var player = PlayerSessionTestFixture.CreateDockedPlayerWithCards(_context, StationAddr, new List<ContractCard> { card }, inFtue: true, serverNowMs: ServerNowMs, credits: 0, bayContents: null);
        // An existing contract 99 sits next to pool card 42. The rejection must leave both the
        // contract and the pool as they were.
        player.AddActiveContract(contractId: 99u, type: "cargo", origin: StationAddress.None, destination: StationAddress.None, cargoTypeId: "potable_water", scuTotal: 4f, reward: 100L, deposit: 0L, deadlineGameTimeS: 0.0, acceptedAtGameTimeS: 0.0, level: "E", isFtueStarter: false);

        _system.EnqueueRequest(player, contractId: 42u, stationId: StationId, serverNowMs: ServerNowMs);
        _system.Execute();

        var err = _sink.LastFor(player);
        Assert.That(err, Is.Not.Null);
        Assert.That(err!.Reason, Is.EqualTo(ContractReasonCodes.AlreadyHaveActiveContract));
        Assert.That(err.RequestKind, Is.EqualTo(ContractReasonCodes.RequestKindAccept));
        Assert.That(player.activeContract.ContractId, Is.EqualTo(99u), "Existing contract unchanged");
        Assert.That(player.availableContracts.Cards.Count, Is.EqualTo(1), "Pool unchanged");
    }

    [Test]
    public void ContractAccept_NotDocked_EmitsNotOnStation()
    {
        var card = PlayerSessionTestFixture.MakeFtueStarterCard(42u);

        var player = PlayerSessionTestFixture.CreateDockedPlayerWithCards(_context, StationAddr, new List<ContractCard> { card }, inFtue: true, serverNowMs: ServerNowMs, credits: 0, bayContents: null);
        // Switching to InFlight with station 0 makes the request fail the docking check even
        // though its station id is correct.
        DockingTrigger.SetState(player, LocationState.InFlight, stationIdOrZero: 0, serverNowMs: ServerNowMs);

        _system.EnqueueRequest(player, contractId: 42u, stationId: StationId, serverNowMs: ServerNowMs);
        _system.Execute();

        Assert.That(_sink.LastFor(player)?.Reason, Is.EqualTo(ContractReasonCodes.NotOnStation));
    }

    [Test]
    public void ContractAccept_DockedButWrongStationId_EmitsNotOnStation()
    {
        var card = PlayerSessionTestFixture.MakeFtueStarterCard(42u);

        var player = PlayerSessionTestFixture.CreateDockedPlayerWithCards(_context, StationAddr, new List<ContractCard> { card }, inFtue: true, serverNowMs: ServerNowMs, credits: 0, bayContents: null);
        
        _system.EnqueueRequest(player, contractId: 42u, stationId: 100, serverNowMs: ServerNowMs);
        _system.Execute();

        Assert.That(_sink.LastFor(player)?.Reason, Is.EqualTo(ContractReasonCodes.NotOnStation));
    }

    [Test]
    public void ContractAccept_EmptyPool_EmitsContractNotFound()
    {
        var player = PlayerSessionTestFixture.CreateDockedPlayerWithCards(_context, StationAddr, new List<ContractCard>(), inFtue: true, serverNowMs: ServerNowMs, credits: 0, bayContents: null);
        
        _system.EnqueueRequest(player, contractId: 42u, stationId: StationId, serverNowMs: ServerNowMs);
        _system.Execute();

        Assert.That(_sink.LastFor(player)?.Reason, Is.EqualTo(ContractReasonCodes.ContractNotFound));
    }

    [Test]
    public void ContractAccept_ClassLocked_TakesPriorityOverCargoDoesNotFit()
    {
        // AC-5-18 precedence: card.IsClassLocked == true AND total mixed space would exceed free bay capacity.
        // Even though 64 SCU > 6 SCU free bay, class_locked MUST take priority over cargo_does_not_fit.
        var card = PlayerSessionTestFixture.MakeFtueStarterCard(99u);
        // 64 SCU far exceeds the 6 SCU bay, so two rejection reasons apply together, and the test
        // checks which one wins.
        card.ScuTotal = 64f;
        card.IsClassLocked = true;
        card.IsFtueStarter = false;

        var player = PlayerSessionTestFixture.CreateDockedPlayerWithCards(_context, StationAddr, new List<ContractCard> { card }, inFtue: true, serverNowMs: ServerNowMs, credits: 0, bayContents: null);

        _system.EnqueueRequest(player, contractId: 99u, stationId: StationId, serverNowMs: ServerNowMs);
        _system.Execute();

        Assert.That(_sink.LastFor(player)?.Reason, Is.EqualTo(ContractReasonCodes.ClassLocked),
            "class_locked must take priority even when 64 SCU > 6 SCU bay");
    }

    [Test]
    public void ContractAccept_VolOverflowAtMix_EmitsCargoDoesNotFit()
    {
        var card = PlayerSessionTestFixture.MakeFtueStarterCard(42u);
        // A different cargo type from the water already in the bay forces the mixed-volume check.
        card.CargoTypeId = "iron_ore";
        card.ScuTotal = 4f;
        card.IsFtueStarter = false; // isolate the bay volume path: 4 + 4 = 8 > 6 SCU bay -> "cargo_does_not_fit"

        // The bay already holds 4 SCU of water, leaving 2 SCU free in a 6 SCU bay.
        var player = PlayerSessionTestFixture.CreateDockedPlayerWithCards(_context, StationAddr, new List<ContractCard> { card }, inFtue: true, serverNowMs: ServerNowMs, credits: 0, bayContents: new Dictionary<string, float> { ["potable_water"] = 4f });

        _system.EnqueueRequest(player, contractId: 42u, stationId: StationId, serverNowMs: ServerNowMs);
        _system.Execute();

        Assert.That(_sink.LastFor(player)?.Reason, Is.EqualTo(ContractReasonCodes.CargoDoesNotFit), "4 + 4 = 8 > 6 SCU bay capacity");
    }

    [Test]
    public void ContractAccept_MixingAllowedBelowCapacity_NoError()
    {
        var card = PlayerSessionTestFixture.MakeFtueStarterCard(42u);
        card.CargoTypeId = "iron_ore";
        card.ScuTotal = 2f;
        card.IsFtueStarter = false;

        // 4 SCU of water plus 2 SCU of ore equals exactly 6, so a total equal to capacity is
        // accepted and the comparison is inclusive.
        var player = PlayerSessionTestFixture.CreateDockedPlayerWithCards(_context, StationAddr, new List<ContractCard> { card }, inFtue: true, serverNowMs: ServerNowMs, credits: 0, bayContents: new Dictionary<string, float> { ["potable_water"] = 4f });

        _system.EnqueueRequest(player, contractId: 42u, stationId: StationId, serverNowMs: ServerNowMs);
        _system.Execute();

        Assert.That(_sink.CountFor(player), Is.EqualTo(0), "No error expected (4+2=6 ≤ 6)");
        Assert.That(player.cargoHold.Bay.Contents["potable_water"], Is.EqualTo(4.0f).Within(1e-6f));
        // Both cargo types must sit side by side in the bay, so mixing adds a new entry and leaves
        // the existing one as it was.
        Assert.That(player.cargoHold.Bay.Contents["iron_ore"], Is.EqualTo(2.0f).Within(1e-6f));
    }

    [Test]
    public void ContractAccept_TransactionAtomicity_RollbackOnFailure()
    {
        var card = PlayerSessionTestFixture.MakeFtueStarterCard(42u);
        // The card is otherwise valid, so the class lock is the only reason for rejection.
        card.IsClassLocked = true; // Fails validation, thus transaction rolled back.
        const int initialCardCount = 1;
        // An empty dictionary instead of null makes the later emptiness check on Bay.Contents
        // meaningful.
        var player = PlayerSessionTestFixture.CreateDockedPlayerWithCards(_context, StationAddr, new List<ContractCard> { card }, inFtue: true, serverNowMs: ServerNowMs, credits: 0, bayContents: new Dictionary<string, float>());

        _system.EnqueueRequest(player, contractId: 42u, stationId: StationId, serverNowMs: ServerNowMs);
        _system.Execute();

        Assert.That(player.availableContracts.Cards.Count, Is.EqualTo(initialCardCount),
            "Card NOT removed on validation failure");
        Assert.That(player.hasActiveContract, Is.False,
            "ActiveContract NOT created on validation failure");
        Assert.That(player.cargoHold.Bay.Contents, Is.Empty,
            "Bay.Contents NOT mutated on validation failure");
        // The dirty marker stays off, so a failed accept gives no reason to persist the session.
        Assert.That(player.hasIsPlayerSessionDirty, Is.False,
            "Dirty marker NOT set on validation failure");
    }

    [TestCase(true)]
    [TestCase(false)]
    public void ContractAccept_CopiesIsFtueStarterFromCard_BothCases(bool ftueStarter)
    {
        var card = PlayerSessionTestFixture.MakeFtueStarterCard(42u);
        // Both flag values are tested so a hard-coded true from the starter card cannot pass.
        card.IsFtueStarter = ftueStarter;

        var player = PlayerSessionTestFixture.CreateDockedPlayerWithCards(_context, StationAddr, new List<ContractCard> { card }, inFtue: true, serverNowMs: ServerNowMs, credits: 0, bayContents: null);
        
        _system.EnqueueRequest(player, contractId: 42u, stationId: StationId, serverNowMs: ServerNowMs);
        _system.Execute();

        Assert.That(player.hasActiveContract, Is.True);
        Assert.That(player.activeContract.IsFtueStarter, Is.EqualTo(ftueStarter));
    }

    [Test]
    public void ContractAccept_AcceptedAtGameTimeS_IsSecondsNotMilliseconds()
    {
        // The deadline is epoch-scale so the card stays valid at the large clock value used below.
        var card = PlayerSessionTestFixture.MakeFtueStarterCard(42u, origin: StationAddr, destination: SectorAddressTestFixture.Perekrestok(2), deadlineGameTimeS: 1_800_000_900.0);
        var player = PlayerSessionTestFixture.CreateDockedPlayerWithCards(_context, StationAddr, new List<ContractCard> { card }, inFtue: true, serverNowMs: ServerNowMs, credits: 0, bayContents: null);

        // 1_800_000_000_123 ms divided by 1000 gives 1_800_000_000.123 s. The bounds of 1e9 and
        // 2e10 separate seconds from an unconverted millisecond value.
        const double nowMsExpectingEpoch = 1800_000_000_123.0;
        _system.EnqueueRequest(player, contractId: 42u, stationId: StationId, serverNowMs: nowMsExpectingEpoch);
        _system.Execute();

        Assert.That(player.hasActiveContract, Is.True);
        var acceptedAt = player.activeContract.AcceptedAtGameTimeS;

        Assert.That(acceptedAt, Is.LessThan(2E10),
            $"AcceptedAtGameTimeS={acceptedAt:E3} looks like milliseconds (spec: seconds)");
        Assert.That(acceptedAt, Is.GreaterThan(1e9),
            $"AcceptedAtGameTimeS={acceptedAt:E3} too small (spec: Unix epoch seconds)");
        Assert.That(acceptedAt, Is.EqualTo(1800_000_000.123).Within(1e-6));
    }

    [Test]
    public void ContractAccept_DockWaitPattern_StampsAcceptTimeNotDockTime()
    {
        // The player docks at 1_799_998_200 s, which is 1800 s before the accept request.
        var oldDockMs = 1_799_998_200_000.0;
        var oldDockS = oldDockMs * 0.001;

        var card = PlayerSessionTestFixture.MakeFtueStarterCard(
            42u,
            origin: StationAddr,
            destination: SectorAddressTestFixture.Perekrestok(2),
            deadlineGameTimeS: 1_800_000_900.0);

        var player = PlayerSessionTestFixture.CreateDockedPlayerWithCards(
            _context, StationAddr, new List<ContractCard> { card },
            inFtue: true, serverNowMs: oldDockMs, credits: 0, bayContents: null);

        // The accept happens at 1_800_000_000 s. A stamp taken from dock time would fall 1800 s
        // short and fail the 1740 s (29 minute) check.
        const double nowMsAt30Min = 1_800_000_000_000.0;
        _system.EnqueueRequest(player, contractId: 42u, stationId: StationId, serverNowMs: nowMsAt30Min);
        _system.Execute();

        Assert.That(player.hasActiveContract, Is.True);
        var acceptedAt = player.activeContract.AcceptedAtGameTimeS;

        Assert.That(acceptedAt - oldDockS, Is.GreaterThan(29.0 * 60.0),
            $"acceptedAt={acceptedAt:F1} слишком близко к oldDock={oldDockS:F1} " +
            "(ожидается stamp текущего времени, а не dock time)");

        var nowS = nowMsAt30Min / 1000.0;
        // Acceptance must be stamped with the request's clock, converted to seconds, within a 5
        // second tolerance.
        Assert.That(acceptedAt, Is.EqualTo(nowS).Within(5.0),
            $"acceptedAt={acceptedAt:F1} должен совпадать с now={nowS:F1} в пределах 5 секунд");
    }
}
