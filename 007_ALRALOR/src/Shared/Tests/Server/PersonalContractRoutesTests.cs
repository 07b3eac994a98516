/*
 * Tests the contract-offer board a docked player sees on the server. Each test calls Start to load
 * the galaxy from config files and build the worlds and a MessageProcessor. Board then creates a
 * docked player and has the sector's ContractsLifecycle generate cards, which the test inspects.
 * Later steps change world state (deactivate jump points, mark stations pending, materialize
 * stations), then run RefreshExpiredOffers or Accept.ProcessSingle to check how the board
 * reconciles. FormulaFor separately recomputes each shipped template's expected reward and
 * deadline, and TearDown disposes the server and worlds after every test.
 */
using ALRALOR.Server;
using ALRALOR.Server.Config;
using ALRALOR.Server.Network;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.ECS.Systems;
using ALRALOR.Shared.Network;
using ALRALOR.Shared.Personal;
using ALRALOR.Shared.Restoration;
using ALRALOR.Shared.Tests.Helpers;
using Entitas;
using Microsoft.Extensions.Logging.Abstractions;
using NUnit.Framework;
using System.Text.Json;
using System.Linq;

namespace ALRALOR.Shared.Tests.Server;

/// <summary>
/// NUnit reuses one fixture instance for all tests by default, so the fields below carry over
/// between tests; Start overwrites them and TearDown releases them.
/// </summary>
[TestFixture]
public class PersonalContractRoutesTests
{
    /// <summary>
    /// The eight station addresses the restored-region test expects as destinations; for a given
    /// origin the expected set is this list without that origin.
    /// </summary>
    private static readonly StationAddress[] Stations =
    {
        new(1, 1),
        new(1, 2),
        new(1, 3),
        new(2, 1),
        new(3, 1),
        new(3, 2),
        new(4, 1),
        new(4, 2),
    };

    /// <summary>
    /// Null until Start runs; Board, FormulaFor and the tests dereference these fields with the
    /// null-forgiving operator, so Start must be the first call in every test.
    /// </summary>
    private GameWorldManager? _worlds;
    private UdpServer? _udp;
    private MessageProcessor? _processor;
    private RestorationCatalog? _restoration;

    /// <summary>
    /// Builds the world for one test: restored chooses between all restoration objects completed
    /// and the baseline gate conditions from the personal config; personal switches
    /// MessageProcessor between the personal and shared offer profiles.
    /// </summary>
    private void Start(bool restored = true, bool personal = true)
    {
        var galaxy = GalaxyConfigLoader.LoadFromFile(
            System.IO.Path.Combine(AppContext.BaseDirectory, "configs", "galaxy", "nachalo.json"));
        // Kept in _restoration because FormulaFor needs the same catalog to build its
        // RuntimeStationDirectory.
        var restoration = RestorationCatalog.Build(galaxy.Sectors.Select(config => config.Sector));
        _restoration = restoration;
        // The baseline gate conditions are written into the loaded jump points before
        // FromLoadedGalaxy runs, so the worlds are created with those gates already set.
        if (!restored)
        {
            using var document = JsonDocument.Parse(System.IO.File.ReadAllText(
                System.IO.Path.Combine(
                    AppContext.BaseDirectory,
                    "configs",
                    "personal",
                    "baseline-nachalo.json")));
            foreach (var condition in document.RootElement
                         .GetProperty("gateConditions")
                         .EnumerateArray())
            {
                // Both lookups below use Single, so a key matching no sector or jump point, or
                // several, throws and fails setup rather than being skipped.
                var key = WorldObjectKey.Parse(
                    condition.GetProperty("key").GetString()!);
                var sector = galaxy.Sectors.Single(config => config.Sector.SectorId == key.SectorId);
                var point = sector.Sector.JumpPoints.Single(point => point.JumpPointId == key.LocalId);
                point.Condition = Enum.Parse<GateCondition>(
                    condition.GetProperty("condition").GetString()!);
                // Only an operational gate is active; every other condition read from the file
                // leaves the jump point inactive.
                point.IsActive = point.Condition == GateCondition.operational;
            }
        }

        // With restored true, every catalog entry's key is passed as already completed; with false
        // none is, so pending stations stay pending.
        _worlds = GameWorldManager.FromLoadedGalaxy(
            galaxy,
            deltaTime: 1.0f / 30.0f,
            enableCollisions: false,
            includeDisabledSectors: false,
            completedRestorationObjects: restored
                ? restoration.All.Select(entry => entry.WorldObjectKey).ToArray()
                : Array.Empty<WorldObjectKey>());
        // Port 0 lets the OS pick a free port, and binding to loopback keeps the server local to
        // the test run.
        _udp = new UdpServer(0, NullLogger<UdpServer>.Instance,
            listenAddress: System.Net.IPAddress.Loopback);
        // The processor gets both StartWorld and the manager, so SystemsForSector can reach any
        // sector's systems used by the tests.
        _processor = new MessageProcessor(
            NullLogger<MessageProcessor>.Instance,
            new ConnectionManager(NullLogger<ConnectionManager>.Instance),
            _worlds.StartWorld,
            _udp,
            worldManager: _worlds,
            restorationCatalog: restoration,
            isPersonalProfile: personal);
    }

    [TearDown]
    public void TearDown()
    {
        // Null-conditional calls keep TearDown from throwing when Start failed before these fields
        // were set.
        _udp?.Dispose();
        _worlds?.TearDown();
    }

    /// <summary>
    /// Each call creates a new player entity, so two calls with the same station yield two
    /// independent players, which the FTUE comparisons rely on. The fixture always receives 1000.0,
    /// while now only sets the generation time for OnLocationStateChanged.
    /// </summary>
    private GameEntity Board(int sector,
        int station,
        double now = 1000.0,
        bool inFtue = false)
    {
        var player = PlayerSessionTestFixture.CreateDockedPlayerWithCards(
            _worlds!.Worlds[sector].Context,
            new StationAddress(sector, station),
            new List<ContractCard>(),
            inFtue,
            1000.0);
        player.AddShipConfig(PlayerSessionTestFixture.CreateStrizhConfig());
        // Clearing the card list first means the board the test sees comes only from
        // OnLocationStateChanged at now.
        player.RemoveAvailableContracts();
        _processor!.SystemsForSector(sector).ContractsLifecycle
            .OnLocationStateChanged(player, now);
        return player;
    }

    /// <summary>
    /// From (1,1) the board holds 8 cards for 7 other destinations, so one destination gets two
    /// cards; every other origin gets exactly one card per other station, 7 in total.
    /// </summary>
    [TestCase(1, 1, 8)]
    [TestCase(1, 2, 7)]
    [TestCase(1, 3, 7)]
    [TestCase(2, 1, 7)]
    [TestCase(3, 1, 7)]
    [TestCase(3, 2, 7)]
    [TestCase(4, 1, 7)]
    [TestCase(4, 2, 7)]
    public void RestoredRegion_EveryOriginCoversAllOtherStations(int sector, int station, int count)
    {
        Start();
        var player = Board(sector, station);
        var origin = new StationAddress(sector, station);

        // Distinct destinations must equal all other stations, so no station is missing and the
        // origin is never its own destination.
        Assert.That(
            player.availableContracts.Cards.Select(card => card.Destination).Distinct(),
            Is.EquivalentTo(Stations.Where(address => address != origin)));

        Assert.That(player.availableContracts.Cards, Has.Count.EqualTo(count));
        // Every card must start at the boarding station and carry 4 SCU.
        Assert.That(player.availableContracts.Cards.All(card =>
            card.Origin == origin && card.ScuTotal == 4), Is.True);
    }

    /// <summary>
    /// A reward or deadline of -1 disables that check, so the last two rows assert only that the
    /// trade_manifest card exists.
    /// </summary>
    [TestCase(1, 1, 3, 1, "iron_ore", 1020L, 1501.0)]
    [TestCase(3, 2, 1, 3, "steel_plate", 1140L, 1501.0)]
    [TestCase(2, 1, 1, 1, "trade_manifest", -1L, -1.0)]
    [TestCase(4, 2, 1, 1, "trade_manifest", -1L, -1.0)]
    public void AcceptedProfilesAndPhysicalDistance_AuthorTheExpectedNewCard(
        int sector,
        int station,
        int destinationSector,
        int destinationStation,
        string cargo,
        long reward,
        double deadline)
    {
        Start();
        var player = Board(sector, station);
        // SingleOrDefault throws if two cards share this destination, so each case also asserts
        // that its route has exactly one card.
        var card = player.availableContracts.Cards.SingleOrDefault(
            candidate => candidate.Destination ==
                         new StationAddress(destinationSector, destinationStation));
        Assert.That(card, Is.Not.Null,
            "Принятый PO маршрут должен присутствовать до посещения назначения.");

        Assert.That(card!.CargoTypeId, Is.EqualTo(cargo));
        // Only positive expectations are compared; see the -1 rows above.
        if (reward > 0)
            Assert.That(card.Reward, Is.EqualTo(reward));
        if (deadline > 0)
            Assert.That(card.DeadlineGameTimeS, Is.EqualTo(deadline));
    }

    [Test]
    public void FreshRegion_FiltersRemoteRetainedTemplate_AndPendingOrigins()
    {
        // With baseline gates: cards from (3,1) stay inside sector 3, (2,1) and (4,2) get no
        // cards, and (1,1) gets three, against eight in the restored region.
        Start(restored: false);
        Assert.That(
            Board(3, 1).availableContracts.Cards.All(card => card.Destination.SectorId == 3),
            Is.True,
            "Старый KW→Аврора тоже проверяет закрытый живой путь.");
        Assert.That(Board(2, 1).availableContracts.Cards, Is.Empty);
        Assert.That(Board(4, 2).availableContracts.Cards, Is.Empty);
        Assert.That(Board(1, 1).availableContracts.Cards, Has.Count.EqualTo(3));
    }

    [Test]
    public void ClosingLiveGate_ReconcilesWithoutChangingSurvivingIdsOrDeadlines()
    {
        Start();
        var player = Board(3, 1);
        var local = player.availableContracts.Cards.SingleOrDefault(
            card => card.Destination == new StationAddress(3, 2));
        Assert.That(local, Is.Not.Null);
        var beforeId = local!.ContractId;
        var beforeDeadline = local.DeadlineGameTimeS;

        // Only IsActive is flipped on every jump point in sector 3; Condition is left as loaded.
        foreach (var gate in _worlds!.Worlds[3].Context.GetEntities(
                     GameMatcher.JumpPoint))
            gate.jumpPoint.IsActive = false;
        // Reconciling at time 2000 must keep just the in-sector (3,2) card. The id and deadline
        // asserts show the surviving card is kept as it was, not regenerated.
        _processor!.SystemsForSector(3).ContractsLifecycle.RefreshExpiredOffers(player, 2000);

        Assert.That(player.availableContracts.Cards, Has.Count.EqualTo(1));
        Assert.That(player.availableContracts.Cards[0].ContractId, Is.EqualTo(beforeId));
        Assert.That(
            player.availableContracts.Cards[0].DeadlineGameTimeS,
            Is.EqualTo(beforeDeadline));
    }

    [Test]
    public void StaleCardAfterGateClosure_CannotLoadCargoOrReserveContract()
    {
        Start();
        var player = Board(3, 1);
        // The (3,1) to (1,1) card exists in the restored region; it is captured before the gates
        // close so it becomes stale.
        var retained = player.availableContracts.Cards.Single(
            card => card.Destination == new StationAddress(1, 1));
        foreach (var gate in _worlds!.Worlds[3].Context.GetEntities(
                     GameMatcher.JumpPoint))
            gate.jumpPoint.IsActive = false;

        // Accepting the stale card must fail completely: no active contract, an empty cargo bay
        // and a credit balance still at zero.
        _processor!.SystemsForSector(3).Accept.ProcessSingle(
            player, retained.ContractId, stationId: 1, serverNowMs: 1001.0);

        Assert.That(player.hasActiveContract, Is.False);
        Assert.That(player.cargoHold.Bay.Contents, Is.Empty);
        Assert.That(player.wallet.CreditsBalance, Is.Zero);
    }

    [TestCase(true)]
    [TestCase(false)]
    public void StaleCardAfterStationBecomesPending_CannotLoadCargo(bool originPending)
    {
        Start();
        var player = Board(3, 1);
        var retained = player.availableContracts.Cards.Single(
            card => card.Destination == new StationAddress(1, 1));
        // The variable is called origin in both cases, but with false it is station 1 of sector 1,
        // the card's destination, while true marks the real origin (3,1).
        var pendingSector = originPending ? 3 : 1;
        var origin = _worlds!.Worlds[pendingSector].Context.GetEntities(
                GameMatcher.StationConfig)
            .Single(entity => entity.stationConfig.Id == 1);
        origin.stationConfig.IsRestorationPending = true;

        _processor!.SystemsForSector(3).Accept.ProcessSingle(
            player, retained.ContractId, stationId: 1, serverNowMs: 1001.0);

        Assert.That(player.hasActiveContract, Is.False);
        Assert.That(player.cargoHold.Bay.Contents, Is.Empty);
        Assert.That(player.wallet.CreditsBalance, Is.Zero);
        // Unlike the gate-closure case, the failed accept must also drop the stale card from the
        // board.
        Assert.That(
            player.availableContracts.Cards.Any(card =>
                card.ContractId == retained.ContractId), Is.False);
    }

    /// <summary>
    /// Regenerating at the same timestamp of 1000.0 must allocate fresh ids, so no new card reuses
    /// the id of a card just removed.
    /// </summary>
    [Test]
    public void SameTimestampRegeneration_NeverAliasesARevokedOfferId()
    {
        Start();
        var player = Board(1, 1);
        var before = player.availableContracts.Cards.Select(card => card.ContractId).ToArray();
        player.RemoveAvailableContracts();
        _processor!.SystemsForSector(1).ContractsLifecycle
            .OnLocationStateChanged(player, 1000.0);

        Assert.That(
            player.availableContracts.Cards.Select(card => card.ContractId),
            Has.None.Matches<uint>(id => before.Contains(id)));
    }

    [Test]
    public void SharedProfile_KeepsTheOldAuthoredTemplateSubset()
    {
        // Is.EqualTo compares sequences in order, so the shared profile must reproduce the
        // template rewards for each origin in catalog order.
        Start(personal: false);
        Assert.That(
            Board(1, 1).availableContracts.Cards.Select(card => card.Reward), Is.EqualTo(TemplateRewards(1, 1)));
        Assert.That(
            Board(3, 1).availableContracts.Cards.Select(card => card.Reward), Is.EqualTo(TemplateRewards(3, 1)));
        // In the shared profile (3,1) gets one card and (3,2) none, fewer than the personal
        // restored board.
        Assert.That(Board(3, 1).availableContracts.Cards, Has.Count.EqualTo(1));
        Assert.That(Board(3, 2).availableContracts.Cards, Is.Empty);
    }

    /// <summary>
    /// Loads the default catalog on each call and keeps catalog order for templates leaving the
    /// given station.
    /// </summary>
    private static long[] TemplateRewards(int sector, int station) =>
        ContractOfferCatalogLoader.LoadDefault().Templates
            .Where(template => template.Origin == new StationAddress(sector, station))
            .Select(template => template.Reward).ToArray();

    /// <summary>
    /// Recomputes what the personal policy offers for one template. The catalog is stripped of
    /// templates and given a single station profile for the template's origin and cargo, so Plan
    /// must derive reward and deadline from route distance rather than copy the authored values.
    /// </summary>
    private (long Reward, int DeadlineMinutes) FormulaFor(
        ContractOfferTemplate template,
        GameEntity player)
    {
        var raw = ContractOfferCatalogLoader.LoadDefault();
        raw.Templates = Array.Empty<ContractOfferTemplate>();
        raw.StationProfiles = new[]
        {
            new StationContractProfile
            {
                SectorId = template.OriginSectorId,
                StationId = template.OriginStationId,
                CargoTypeId = template.CargoTypeId,
            },
        };
        // Needs _worlds and _restoration from Start, and sees the worlds in their current state.
        var stations = new RuntimeStationDirectory(
            _worlds!.StartWorld,
            _worlds,
            _restoration!);
        var routes = new RuntimeRouteQuery(
            _worlds.StartWorld,
            _worlds,
            stations,
            gatesAllOpen: false);
        // The distance delegate yields null when no station route exists, and a fresh
        // ContractOfferIdAllocator keeps these ids apart from the processor's allocator.
        var policy = new PersonalContractOfferPolicy(
            raw,
            stations.CaptureStations,
            (who, origin, destination) =>
                routes.FindStationRoute(who, origin, destination)?.DistanceMeters,
            new ContractOfferIdAllocator());
        // If the route or its offer is missing, the assertion fails with the origin and
        // destination in the message.
        var offer = policy.Plan(player, template.Origin)
            .SingleOrDefault(entry => entry.Destination == template.Destination);
        Assert.That(offer, Is.Not.Null,
            $"Путь {template.Origin} → {template.Destination} должен существовать на новой карте.");
        return (offer!.Reward, offer.DeadlineMinutes);
    }

    private static string Describe(ContractOfferTemplate template) =>
        $"{template.Origin} → {template.Destination} ({template.CargoTypeId})";

    /// <summary>
    /// Each shipped template's reward and deadline minutes must equal the formula on current route
    /// lengths; Assert.Multiple reports every mismatching template instead of stopping at the
    /// first.
    /// </summary>
    [Test]
    public void ShippedTemplates_EqualFormulaOnNewMapRouteLengths()
    {
        Start();
        // A single player boarded at (1,1) is passed to Plan for every template, whatever the
        // template's origin.
        var player = Board(1, 1);
        var templates = ContractOfferCatalogLoader.LoadDefault().Templates;
        Assert.That(templates, Is.Not.Empty);
        Assert.Multiple(() =>
        {
            foreach (var template in templates)
            {
                var (reward, deadline) = FormulaFor(template, player);
                Assert.That(template.Reward, Is.EqualTo(reward),
                    $"Сумма шаблона {Describe(template)}.");
                Assert.That(template.DeadlineMinutes, Is.EqualTo(deadline),
                    $"Срок шаблона {Describe(template)}.");
            }
        });
    }

    [TestCase(true)]
    [TestCase(false)]
    public void TemplateCards_CarryFormulaRewardAndDeadline_InBothWorlds(bool personal)
    {
        Start(personal: personal);
        var templates = ContractOfferCatalogLoader.LoadDefault().Templates;
        Assert.Multiple(() =>
        {
            // Grouping by origin boards one player per origin station and checks all of that
            // station's templates on the same board.
            foreach (var group in templates.GroupBy(f => f.Origin))
            {
                var player = Board(group.Key.SectorId, group.Key.StationId);
                foreach (var template in group)
                {
                    var (reward, deadline) = FormulaFor(template, player);
                    var card = player.availableContracts.Cards.SingleOrDefault(
                        candidate => candidate.Destination == template.Destination &&
                                     candidate.CargoTypeId == template.CargoTypeId);
                    Assert.That(card, Is.Not.Null, $"Карточка шаблона {Describe(template)}.");
                    // The null check lets Assert.Multiple go on to the next template after a
                    // missing card.
                    if (card != null)
                    {
                        Assert.That(card.Reward, Is.EqualTo(reward),
                            $"Сумма карточки {Describe(template)}.");
                        // Card deadlines are in seconds: one plus the formula minutes times 60. A
                        // 25-minute deadline gives 1 + 1500 = 1501, the value the profile test
                        // expects for iron_ore.
                        Assert.That(card.DeadlineGameTimeS,
                            Is.EqualTo(1 + deadline * 60.0),
                            $"Срок карточки {Describe(template)}.");
                    }
                }
            }
        });
    }

    /// <summary>Открывшаяся в игре станция материализуется в рантайм-overlay;
    /// живой причал догоняет её первой сверкой без стыковки, без перевыбора.</summary>
    [Test]
    public void RemoteStationMaterializes_UpdatesDockedBoardBeforeFirstVisit()
    {
        // Starts without restorations, so (1,1) begins with three cards and no (2,1) destination.
        Start(restored: false);
        var player = Board(1, 1);
        var before = player.availableContracts.Cards
            .Select(card => (card.ContractId, card.DeadlineGameTimeS))
            .ToArray();
        Assert.That(player.availableContracts.Cards.Any(
                card => card.Destination == new StationAddress(2, 1)), Is.False);

        var remote = _worlds!.Worlds[2];
        Assert.That(SectorInitializationSystem.MaterializeStation(
                remote.Context,
                remote.LocationConfig.Sector!.Stations.Single(station => station.Id == 1)),
            Is.True);
        // MaterializeStation alone does not update the board; this refresh must add exactly one
        // (2,1) card.
        _processor!.SystemsForSector(1).ContractsLifecycle.RefreshExpiredOffers(player, 2000);

        Assert.That(player.availableContracts.Cards.Count(
            card => card.Destination == new StationAddress(2, 1)), Is.EqualTo(1));
        // Take(3) assumes the new card is appended after the existing ones, whose ids and
        // deadlines must not change.
        Assert.That(
            player.availableContracts.Cards.Take(3)
                .Select(card => (card.ContractId, card.DeadlineGameTimeS)),
            Is.EqualTo(before));
    }

    /// <summary>
    /// Simulates a new docking on the same entity: clears the board and regenerates it at now,
    /// unlike Board, which creates a new player.
    /// </summary>
    private void Redock(
        GameEntity player,
        int sector,
        double now)
    {
        player.RemoveAvailableContracts();
        _processor!.SystemsForSector(sector).ContractsLifecycle
            .OnLocationStateChanged(player, now);
    }

    /// <summary>
    /// Away from the tutorial start, an FTUE-labelled player must get the same destinations, cargo
    /// and rewards, in the same order, as an unlabelled one.
    /// </summary>
    [TestCase(1, 2)]
    [TestCase(3, 1)]
    public void FtuePlayerOffPath_GetsTheSameLiveBoardAsPlayerWithoutLabel(
        int sector, int station)
    {
        Start();
        var player = Board(sector, station, inFtue: true);
        var withoutLabel = Board(sector, station, inFtue: false);
        Assert.That(player.availableContracts.Cards, Is.Not.Empty);
        Assert.That(
            player.availableContracts.Cards.Select(
                card => (card.Destination, card.CargoTypeId, card.Reward)),
            Is.EqualTo(withoutLabel.availableContracts.Cards.Select(
                card => (card.Destination, card.CargoTypeId, card.Reward))));
    }

    [Test]
    public void FtueAurora_FirstDocking_ReconcileAddsNoRegularCards()
    {
        Start(restored: false);
        // On the first FTUE docking at (1,1) in a fresh region the board holds exactly one card,
        // the tutorial starter.
        var player = Board(1, 1, inFtue: true);
        var tutorial = player.availableContracts.Cards.Single();
        Assert.That(tutorial.IsFtueStarter, Is.True,
            "предусловие: только учебная карточка");

        var remote = _worlds!.Worlds[2];
        Assert.That(SectorInitializationSystem.MaterializeStation(
                remote.Context,
                remote.LocationConfig.Sector!.Stations.Single(
                    entry => entry.Id == 1)),
            Is.True);
        // Even after a new destination opens, reconciliation must leave the board equal to the
        // single tutorial card.
        _processor!.SystemsForSector(1).ContractsLifecycle
            .RefreshExpiredOffers(player, 2000);

        Assert.That(
            player.availableContracts.Cards, Is.EqualTo(new[] { tutorial }),
            "на первой стыковке сверка не добавляет обычных заказов");
    }

    [Test]
    public void FtueAurora_RepeatedDocking_ReconcileKeepsTutorial_RegularLikeWithoutLabel()
    {
        Start(restored: false);
        var now = 1000.0;

        var player = Board(1, 1, now, inFtue: true);
        var withoutLabel = Board(1, 1, now, inFtue: false);
        // The second docking 500 later must show the tutorial plus as many regular cards as the
        // unlabelled player at the same station.
        Redock(player, sector: 1, now + 500);
        var tutorial = player.availableContracts.Cards.Single(card => card.IsFtueStarter);
        Assert.That(
            player.availableContracts.Cards.Count(card => !card.IsFtueStarter),
            Is.EqualTo(withoutLabel.availableContracts.Cards.Count),
            "предусловие: повторная стыковка — и обычные");

        var remote = _worlds!.Worlds[2];
        Assert.That(SectorInitializationSystem.MaterializeStation(
                remote.Context,
                remote.LocationConfig.Sector!.Stations.Single(entry => entry.Id == 1)),
            Is.True);
        // Both players are refreshed at the same time so their regular cards can be compared after
        // the remote station appears.
        _processor!.SystemsForSector(1).ContractsLifecycle
            .RefreshExpiredOffers(player, now + 1000);
        _processor.SystemsForSector(1).ContractsLifecycle
            .RefreshExpiredOffers(withoutLabel, now + 1000);
        AssertTutorialKeptAndRegularMatches(player, tutorial, withoutLabel);
        Assert.That(
            player.availableContracts.Cards.Any(
                card => card.Destination == new StationAddress(2, 1)), Is.True,
            "открывшееся направление добавилось");

        // Closing every sector 1 gate and refreshing again must keep the tutorial while dropping
        // all destinations outside sector 1.
        foreach (var gate in _worlds.Worlds[1].Context.GetEntities(GameMatcher.JumpPoint))
            gate.jumpPoint.IsActive = false;
        _processor.SystemsForSector(1).ContractsLifecycle
            .RefreshExpiredOffers(player, now + 2000);
        _processor.SystemsForSector(1).ContractsLifecycle
            .RefreshExpiredOffers(withoutLabel, now + 2000);
        AssertTutorialKeptAndRegularMatches(player, tutorial, withoutLabel);
        Assert.That(
            player.availableContracts.Cards.Any(card => card.Destination.SectorId != 1), Is.False,
            "закрытые Ворота убрали дальние направления");
    }

    /// <summary>
    /// Checks that exactly the original tutorial card remains and that the regular cards match the
    /// reference player as an unordered set of destination and cargo pairs.
    /// </summary>
    private static void AssertTutorialKeptAndRegularMatches(
        GameEntity player,
        ContractCard tutorial,
        GameEntity withoutLabel)
    {
        var cards = player.availableContracts.Cards;
        Assert.Multiple(() =>
        {
            Assert.That(
                cards.Where(card => card.IsFtueStarter), Is.EqualTo(new[] { tutorial }),
                "учебная карточка та же — не удалена и не пересоздана");
            Assert.That(
                cards.Where(card => !card.IsFtueStarter)
                    .Select(card => (card.Destination, card.CargoTypeId)),
                Is.EquivalentTo(withoutLabel.availableContracts.Cards.Select(
                    card => (card.Destination, card.CargoTypeId))),
                "обычные — как у игрока без метки");
        });
    }

    [Test]
    public void SharedProfile_FtueLabel_SameRules()
    {
        Start(personal: false);
        Assert.That(
            Board(1, 2, inFtue: true).availableContracts.Cards.Select(card => card.Reward),
            Is.EqualTo(Board(1, 2).availableContracts.Cards.Select(card => card.Reward)),
            "вне Авроры — обычные заказы, как без метки");

        // The remaining checks use (1,1) with the shared profile: one tutorial card on the first
        // docking, then template rewards in catalog order plus exactly one tutorial after
        // redocking at 2000.
        var player = Board(1, 1, 1000.0, inFtue: true);
        Assert.That(player.availableContracts.Cards.Single().IsFtueStarter, Is.True,
            "первая стыковка — только учебная");

        Redock(player, sector: 1, now: 2000.0);
        Assert.That(
            player.availableContracts.Cards.Where(card => !card.IsFtueStarter)
                .Select(card => card.Reward), Is.EqualTo(TemplateRewards(1, 1)),
            "повторная — учебная плюс обычные");
        Assert.That(
            player.availableContracts.Cards.Count(card => card.IsFtueStarter), Is.EqualTo(1));
    }

    /// <summary>
    /// Boards an FTUE player at (1,1), accepts its tutorial card one unit after boarding, and
    /// asserts the active contract is the tutorial before handing the player back.
    /// </summary>
    private GameEntity AcceptTutorialAtAurora(double now = 1000.0)
    {
        var player = Board(1, 1, now, inFtue: true);
        var tutorial = player.availableContracts.Cards.Single(card => card.IsFtueStarter);
        _processor!.SystemsForSector(1).Accept.ProcessSingle(
            player, tutorial.ContractId, stationId: 1, serverNowMs: now + 1);
        Assert.That(player.hasActiveContract && player.activeContract!.IsFtueStarter,
            Is.True, "предусловие: учебный заказ принят");
        return player;
    }

    [TestCase(true)]
    [TestCase(false)]
    public void FtueAurora_TutorialAccepted_RepeatedDocking_NoTutorialCard_RegularPresent(
        bool personal)
    {
        Start(restored: false, personal: personal);
        var player = AcceptTutorialAtAurora();
        // An unlabelled player boarded at the same time is the reference for the regular cards
        // after redocking.
        var withoutLabel = Board(1, 1, now: 1000.0, inFtue: false);

        Redock(player, sector: 1, now: 1500.0);
        var cards = player.availableContracts.Cards;
        Assert.Multiple(() =>
        {
            Assert.That(cards.Where(card => card.IsFtueStarter), Is.Empty,
                "учебная карточка не дублирует взятый заказ");
            Assert.That(cards, Is.Not.Empty, "обычные заказы есть");
            Assert.That(
                cards.Select(card => (card.Destination, card.CargoTypeId)),
                Is.EquivalentTo(withoutLabel.availableContracts.Cards.Select(
                    card => (card.Destination, card.CargoTypeId))),
                "обычные — как у игрока без метки");
        });

        var remote = _worlds!.Worlds[2];
        Assert.That(SectorInitializationSystem.MaterializeStation(
                remote.Context,
                remote.LocationConfig.Sector!.Stations.Single(entry => entry.Id == 1)),
            Is.True);
        // A refresh after a new station opens must not bring the accepted tutorial back as a card.
        _processor!.SystemsForSector(1).ContractsLifecycle
            .RefreshExpiredOffers(player, serverNowMs: 2000.0);

        Assert.That(player.availableContracts.Cards.Where(card => card.IsFtueStarter), Is.Empty,
            "сверка учебную карточку не возвращает");
        Assert.That(player.availableContracts.Cards, Is.Not.Empty);
    }

    [Test]
    public void FtueAurora_TutorialAccepted_FirstDockingOfNewSession_NoTutorialCard_RegularPresent()
    {
        Start(restored: false, personal: true);
        var player = AcceptTutorialAtAurora();
        // Component index 34 is removed before redocking; the board must still contain no tutorial
        // card and some regular cards.
        player.RemoveComponent(34);
        Redock(player, sector: 1, now: 1500.0);
        Assert.That(player.availableContracts.Cards.Where(card => card.IsFtueStarter), Is.Empty);
        Assert.That(player.availableContracts.Cards, Is.Not.Empty, "обычные заказы есть");
    }

    [Test]
    public void Reconcile_TutorialAccepted_RemovesStaleTutorialCard_KeepsRegular()
    {
        Start(restored: false, personal: true);
        var player = AcceptTutorialAtAurora();
        Redock(player, sector: 1, now: 1500.0);
        // Snapshot of the regular board, taken before the stale tutorial card is injected.
        var regular = player.availableContracts.Cards.ToArray();
        // A tutorial-flagged card is forced onto the board after the tutorial contract was
        // accepted; the refresh must remove it and leave exactly the snapshot.
        player.availableContracts.Cards.Add(new ContractCard
        {
            ContractId = 999999,
            Type = "cargo",
            Origin = new StationAddress(1, 1),
            Destination = new StationAddress(1, 2),
            CargoTypeId = "potable_water",
            ScuTotal = 4f,
            Reward = 380,
            Level = "E",
            IsFtueStarter = true,
            AuthorName = string.Empty,
        });
        _processor!.SystemsForSector(1).ContractsLifecycle
            .RefreshExpiredOffers(player, serverNowMs: 2000.0);
        Assert.That(player.availableContracts.Cards, Is.EqualTo(regular));
    }

    [Test]
    public void ExpiredSubset_DoesNotGetNewDeadlinesDuringUnchangedEligibility()
    {
        Start();
        var player = Board(1, 1);
        // A deadline of 1 makes the first card expired at both later refresh times.
        var expired = player.availableContracts.Cards[0];
        expired.DeadlineGameTimeS = 1;

        // Two refreshes at 2000 and 3000 with no change in which routes are eligible must not
        // reissue the expired destination and cargo pair.
        _processor!.SystemsForSector(1).ContractsLifecycle
            .RefreshExpiredOffers(player, 2000);
        _processor.SystemsForSector(1).ContractsLifecycle
            .RefreshExpiredOffers(player, 3000);

        Assert.That(
            player.availableContracts.Cards.Any(card =>
                card.Destination == expired.Destination &&
                card.CargoTypeId == expired.CargoTypeId),
            Is.False);
        // The restored (1,1) board starts with 8 cards; dropping the expired one leaves 7, so
        // nothing replaced it.
        Assert.That(player.availableContracts.Cards, Has.Count.EqualTo(7));
    }
}
