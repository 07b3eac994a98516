namespace ALRALOR.Shared.Tests.ECS;

using NUnit.Framework;
using ALRALOR.Server.Config;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.ECS.Systems;
using ALRALOR.Shared.Tests.Helpers;

/// <summary>
/// docs/sdd/u2-trading-mvp-1a.cut.md §15.3 criteria 10b/10c — Edge #1
/// (CLIENT_ACCEPTANCE_CHECKLIST.md): station numbers are NOT globally unique. The same
/// delivery, delivery-reset, contract board and accept reasoning must therefore hold for
/// the SAME station number in different sectors: origin/destination and deliveries resolve
/// by the full address, never by `stationId` alone. Representatives (ADR-0005): station №1
/// of Aurora Station (sector 1) vs station №1 of Shipyard "Tianya" (sector 3) — the new
/// shipyard's static minimum offer is acceptable here (only neighbour-sector/local-catalog
/// offers are forbidden, §15.3 item 6), so no board setup depends on its content.
/// </summary>
[TestFixture]
public class GlobalStationAddressingTests
{
    private const double ServerNowMs = 1000.0;

    /// <summary>
    /// Two separate contexts, one per sector, each wired to its own resolver; the same station
    /// number 1 exists in both, which is the whole point of the fixture.
    /// </summary>
    private GameContext _perekrestok = null!;
    private GameContext _tianya = null!;
    /// <summary>
    /// The resolver decides which sector a bare station number belongs to; systems built on it see
    /// only their own sector's addresses.
    /// </summary>
    private SectorAddressResolver _perekrestokAddresses = null!;
    private SectorAddressResolver _tianyaAddresses = null!;
    private RecordingClientErrorSink _sink = null!;

    [SetUp]
    public void Setup()
    {
        _perekrestok = new GameContext();
        _tianya = new GameContext();
        // Sector 1 and sector 3 both get a station №1, so any lookup by station number alone would
        // collide between these two resolvers.
        _perekrestokAddresses = SectorAddressTestFixture.WithSector(_perekrestok, 1); // Aurora sector
        _tianyaAddresses = SectorAddressTestFixture.WithSector(_tianya, 3);
        _sink = new RecordingClientErrorSink();
    }

    [TearDown]
    public void TearDown()
    {
        _perekrestok.DestroyAllEntities();
        _tianya.DestroyAllEntities();
    }

    // --- Delivery: same station number, different sector (criterion 10b) --------------

    /// <summary>
    /// ContractCompleteSystem used to compare @docked.StationId to destination.StationId
    /// only — a pilot docked at Shipyard Tianya station №1 (3,1) with a contract ending at
    /// Aurora station №1 (1,1) would deliver cross-sector. Now the comparison is the full
    /// address and the call fails with the same contract_not_delivered the station-number
    /// skeleton emitted for actual mismatches.
    /// </summary>
    [Test]
    public void Deliver_SameStationNumberInForeignSector_RejectedAsWrongDestination()
    {
        // The complete system is built on the Tianya resolver while the contract's destination is
        // Aurora (1,1); the docked station number matches but the sector does not.
        var system = CompleteSystemFor(_tianyaAddresses);
        var player = DockedPlayerWithContract(_tianya, dockedStationId: 1,
            destination: SectorAddressTestFixture.Perekrestok(1));
        // Remaining time is set above zero so the rejection can only come from the address
        // mismatch, not from an expired deadline.
        player.activeContract.RemainingGameTimeS = 900.0;
        // Docking must be reported to the lifecycle before the complete request; otherwise the
        // request would be rejected for a different reason and the test would pass for the wrong
        // cause.
        new ContractLifecycleSystem(_tianya, _tianyaAddresses, _sink).OnDocked(player, ServerNowMs);

        // The contract id 42 matches the one DockedPlayerWithContract gives the active contract.
        system.EnqueueRequest(player, 42u, ServerNowMs);
        system.Execute();

        Assert.That(_sink.LastFor(player)?.Reason, Is.EqualTo("contract_not_delivered"),
            "станция №1 Тяньи — не станция №1 Перекрёстка");
        Assert.That(player.hasActiveContract, Is.True, "контракт не завершён");
        // The cargo amount of 4.0 comes from the bay set up in DockedPlayerWithContract; it must
        // stay unchanged after a rejection.
        Assert.That(player.cargoHold.Bay.Contents["potable_water"], Is.EqualTo(4.0f).Within(1e-6f),
            "груз остался в трюме");
        // The wallet starts at zero, so any non-zero balance would mean a reward was paid despite
        // the rejection.
        Assert.That(player.wallet.CreditsBalance, Is.EqualTo(0L), "награда не выплачена");
    }

    /// <summary>Regression at the same fixture: delivery inside the destination sector works.</summary>
    [Test]
    public void Deliver_SameStationNumberInOwnSector_Succeeds()
    {
        var system = CompleteSystemFor(_perekrestokAddresses);
        var player = DockedPlayerWithContract(_perekrestok, dockedStationId: 1,
            destination: SectorAddressTestFixture.Perekrestok(1));
        player.activeContract.RemainingGameTimeS = 900.0;
        new ContractLifecycleSystem(_perekrestok, _perekrestokAddresses, _sink).OnDocked(player, ServerNowMs);

        system.EnqueueRequest(player, 42u, ServerNowMs);
        system.Execute();

        Assert.That(_sink.CountFor(player), Is.EqualTo(0), "сдача в своём секторе без отказа");
        Assert.That(player.hasActiveContract, Is.False, "контракт завершён");
        // 380 is the rewardCredits given to the active contract in DockedPlayerWithContract, paid
        // onto a zero starting balance.
        Assert.That(player.wallet.CreditsBalance, Is.EqualTo(380L), "награда выплачена");
        Assert.That(player.wallet.ContractsCompletedTotal, Is.EqualTo(1));
    }

    // --- Accept from a neighbouring sector's pool (edge #1, criteria 4.6–4.8) ---------

    /// <summary>
    /// A player at Shipyard Tianya station №1 (3,1) delivering back to Aurora station №1
    /// (1,1) used to be able to grab the Aurora pool by number (the white list tied "same
    /// number" = same place). Now the lookup key is the full address: Tianya №1's empty
    /// pool is what the request resolves against — an Aurora card from another pool is
    /// simply not there (same outcome as an unknown id).
    /// </summary>
    [Test]
    public void Accept_PoolFromForeignSectorWithSameStationNumber_RejectedAsContractNotFound()
    {
        // The accept system resolves through the Tianya resolver, so the pool lookup key becomes
        // (3,1) even though the request carries station number 1.
        var system = new ContractAcceptSystem(_sink, _tianyaAddresses);
        var auroraCard = PlayerSessionTestFixture.MakeFtueStarterCard(
            contractId: 42u,
            origin: SectorAddressTestFixture.Perekrestok(1),
            destination: SectorAddressTestFixture.Perekrestok(2),
            deadlineGameTimeS: ServerNowMs / 1000.0 + 900.0);
        // The pool is stored under Aurora's address (1,1) inside the Tianya context, so it matches
        // the request by station number but not by sector.
        var player = PlayerSessionTestFixture.CreateDockedPlayerWithCards(
            _tianya,
            SectorAddressTestFixture.Perekrestok(1),
            new List<ContractCard> { auroraCard },
            inFtue: true,
            serverNowMs: ServerNowMs);
        // Docked at station number 1 so that only the sector differs from the pool's address.
        player.ReplaceLocationContext(LocationState.Docked, 1, ServerNowMs);

        system.EnqueueRequest(player, 42u, stationId: 1, ServerNowMs);
        system.Execute();

        Assert.That(_sink.LastFor(player)?.Reason, Is.EqualTo("contract_not_found"),
            "пул чужого сектора не отдаёт карточки");
        Assert.That(player.hasActiveContract, Is.False, "контракт не принят");
        // A rejected accept must leave the pool untouched; one card in, one card still there.
        Assert.That(player.availableContracts.Cards.Count, Is.EqualTo(1), "карточка осталась в пуле");
    }

    /// <summary>Regression: accept inside the producing sector keeps working.</summary>
    [Test]
    public void Accept_PoolFromOwnSector_Succeeds()
    {
        var system = new ContractAcceptSystem(_sink, _perekrestokAddresses);
        var card = PlayerSessionTestFixture.MakeFtueStarterCard(
            contractId: 42u,
            origin: SectorAddressTestFixture.Perekrestok(1),
            destination: SectorAddressTestFixture.Perekrestok(2),
            deadlineGameTimeS: ServerNowMs / 1000.0 + 900.0);
        var player = PlayerSessionTestFixture.CreateDockedPlayerWithCards(
            _perekrestok,
            SectorAddressTestFixture.Perekrestok(1),
            new List<ContractCard> { card },
            inFtue: true,
            serverNowMs: ServerNowMs);

        system.EnqueueRequest(player, 42u, stationId: 1, ServerNowMs);
        system.Execute();

        Assert.That(_sink.CountFor(player), Is.EqualTo(0), "приём в своём секторе без отказа");
        Assert.That(player.hasActiveContract, Is.True);
        // Comparing the whole address checks that the sector travels with the station number from
        // card to active contract.
        Assert.That(player.activeContract.Destination, Is.EqualTo(SectorAddressTestFixture.Perekrestok(2)),
            "адрес назначения скопирован из карточки целиком");
        Assert.That(player.activeContract.Origin, Is.EqualTo(SectorAddressTestFixture.Perekrestok(1)));
    }

    // --- Edge #1 applied to MVP-1A: Shipyard Tianya station №1 vs Aurora station №1 ---

    /// <summary>
    /// cut.md §15.3 item 10 — the orbital case of edge #1 is explicitly acceptable in
    /// prod-0.1 (both sides go through the full neighbour path, §7), and Shipyard "Tianya"
    /// (station №1, sector 3) carries its own STATIC MINIMUM (cut.md v0.5 §3 — offers and
    /// contract instances get the address of the generating station, not of the configured
    /// point). The full path is pool generation at the shipyard's definition (1) →
    /// AvailableContractsComponent (3,1) → accept → active contract → loading into the
    /// pilot's cargo bay. The bay CAN hold the Tianya offer (cargo_catalog v0.4 §4): the
    /// invariant assertion after loading must hold — a shipyard is never a Forbidden cell.
    /// </summary>
    [Test]
    public void Accept_TianyaShipyardStaticMinimum_FullPath_BayStaysValid()
    {
        // The board starts empty so that every card afterwards is one produced by the generation
        // below.
        var player = PlayerSessionTestFixture.CreateDockedPlayerWithCards(
            _tianya, SectorAddressTestFixture.Tianya(1), new List<ContractCard>(), inFtue: false,
            serverNowMs: ServerNowMs);
        var generation = new ContractGenerationSystemStub(_tianyaAddresses,
            ContractOfferCatalogLoader.LoadDefault());
        // Station number 1 is resolved to the shipyard (3,1) by the Tianya resolver, so the
        // generated card gets the shipyard's address.
        generation.GenerateForStation(player, stationId: 1, serverNowMs: ServerNowMs);

        // Binding assertion: the board shows the shipyard's OWN static offer — floppy
        // disks from Tianya to Aurora station №1 — and not a foreign sector's pool.
        var card = player.availableContracts.Cards[0];
        Assert.That(card.CargoTypeId, Is.EqualTo("floppy_disks"),
            "guard: карточка Верфи — дискеты (статический минимум cut'а D5)");

        var accept = new ContractAcceptSystem(_sink, _tianyaAddresses);
        accept.EnqueueRequest(player, card.ContractId, stationId: 1, ServerNowMs);
        accept.Execute();

        Assert.That(_sink.CountFor(player), Is.EqualTo(0), "приём без отказа");
        Assert.That(player.hasActiveContract, Is.True, "контракт принят");
        Assert.That(player.activeContract.CargoTypeId, Is.EqualTo("floppy_disks"));
        // Accepting loads the contract's cargo into the bay; 4.0 is the shipyard offer's
        // scu_total.
        Assert.That(player.cargoHold.Bay.Contents["floppy_disks"], Is.EqualTo(4.0f).Within(1e-6f),
            "груз в трюме");
        // The bay check runs after loading so that it sees the cargo type the shipyard's offer put
        // into the bay.
        Assert.DoesNotThrow(
            () => CargoBayInvariants.AssertValid(player.cargoHold.Bay),
            "трюм валиден: floppy_disks ∈ AllowedCargoTypeIds (cargo_catalog v0.4 §4)");
    }

    // --- Shipyard pool generation: its own offers, never Aurora's pool or FTUE by the
    //     station number alone (cut.md v0.5 §3 edge #1, criteria 4.7–4.8) --------------

    /// <summary>
    /// Pool generation for a new shipyard's station №k must not see Aurora's FTUE flag:
    /// a player with the `IsInFtue` flag gets the same pool at the shipyard as a player
    /// without it, and no FTUE starter card appears there.
    /// </summary>
    [Test]
    public void Generate_TianyaShipyard_NoFtueStarterCard()
    {
        var generation = new ContractGenerationSystemStub(_tianyaAddresses,
            ContractOfferCatalogLoader.LoadDefault());

        // Two players generated in the same context and station differ only by the FTUE flag, so
        // any difference in their boards comes from that flag.
        var player = _tianya.CreateEntity();
        player.AddIsInFtue();
        var withoutLabel = _tianya.CreateEntity();
        generation.GenerateForStation(player, stationId: 1, serverNowMs: ServerNowMs);
        generation.GenerateForStation(withoutLabel, stationId: 1, serverNowMs: ServerNowMs);

        Assert.That(player.hasAvailableContracts, Is.True);
        Assert.That(player.availableContracts.Station, Is.EqualTo(SectorAddressTestFixture.Tianya(1)),
            "пул адресован Верфи Тяньи, а не Авроре");
        Assert.That(player.availableContracts.Cards.Any(card => card.IsFtueStarter), Is.False,
            "учебной карты Авроры на Верфи нет");
        // Tuples compare by value and in order, so both boards must hold the same cards in the
        // same sequence; contract ids are left out because each generation may issue new ones.
        Assert.That(
            player.availableContracts.Cards
                .Select(card => (card.Origin, card.Destination, card.CargoTypeId, card.Reward)),
            Is.EqualTo(withoutLabel.availableContracts.Cards
                .Select(card => (card.Origin, card.Destination, card.CargoTypeId, card.Reward))),
            "собственный минимум Верфи — как у игрока без метки");
    }

    /// <summary>
    /// Binding assertion that the fix works at the OFFER level: Shipyard Tianya has its own
    /// static minimum (cut.md v0.5 §3 edge #1), and the generation for the shipyard does NOT
    /// return the Aurora pool under the same station number — it returns its own offers
    /// with its own origin/station_id/contract_ids.
    /// </summary>
    [Test]
    public void Generate_TianyaShipyard_OwnStaticMinimum_NotAuroraPool()
    {
        var generation = new ContractGenerationSystemStub(_tianyaAddresses,
            ContractOfferCatalogLoader.LoadDefault());
        var tianyaPlayer = _tianya.CreateEntity();
        generation.GenerateForStation(tianyaPlayer, stationId: 1, serverNowMs: ServerNowMs);

        var auroraGeneration = new ContractGenerationSystemStub(_perekrestokAddresses,
            ContractOfferCatalogLoader.LoadDefault());
        var perekrestokPlayer = _perekrestok.CreateEntity();
        auroraGeneration.GenerateForStation(perekrestokPlayer, stationId: 1, serverNowMs: ServerNowMs);

        // Tianya №1 carries its own single static offer (floppy_disks), the Aurora pool
        // must not arrive under the same station number (edge-#1 guard, criteria 4.7–4.8).
        Assert.That(tianyaPlayer.availableContracts.Cards.Count, Is.EqualTo(1),
            "станция №1 Тяньи несёт собственный статический минимум, не пул станции №1 Перекрёстка");
        Assert.That(tianyaPlayer.availableContracts.Cards[0].Origin,
            Is.EqualTo(SectorAddressTestFixture.Tianya(1)),
            "origin карточки Тяньи — полный адрес Верфи (3,1), не Аврора");

        // Guard: regular offers still generated on Aurora station №1 at the same time —
        // origins carry the full address of the generating station (3 cards, all routes
        // inside the sector).
        Assert.That(perekrestokPlayer.availableContracts.Cards.Count, Is.EqualTo(3),
            "guard: на Авроре Перекрёстка регулярный пул на месте (3 карточки)");
        foreach (var card in perekrestokPlayer.availableContracts.Cards)
        {
            Assert.That(card.Origin, Is.EqualTo(SectorAddressTestFixture.Perekrestok(1)),
                "origin регулярной карточки — полный адрес станции генерации");
            // Only the destination's sector is checked, because Aurora's routes may end at
            // different stations inside sector 1.
            Assert.That(card.Destination.SectorId, Is.EqualTo(SectorAddressTestFixture.PerekrestokSectorId),
                "маршруты пула Авроры не выходят за пределы Перекрёстка");
        }
    }

    /// <summary>
    /// cut.md v0.5 §3 — Shipyard Tianya has its OWN STATIC MINIMUM: floppy disks from
    /// Tianya to Aurora station №1. Binding assertion of §15.3 criterion 4: the instance
    /// card carries the address of the generating station — {"type":"cargo","origin":{3,1},
    /// "destination":{1,1},"cargo_type_id":"floppy_disks","scu_total":4,"reward":760,
    /// "deposit":0,"level":"E","is_ftue_starter":false,"contract_id":N,...}, with the
    /// deadline at 1501 s game time.
    /// </summary>
    [Test]
    public void Generate_TianyaShipyard_StaticMinimum_CardFieldsCorrect()
    {
        var generation = new ContractGenerationSystemStub(_tianyaAddresses,
            ContractOfferCatalogLoader.LoadDefault());
        var player = _tianya.CreateEntity();
        generation.GenerateForStation(player, stationId: 1, serverNowMs: ServerNowMs);

        Assert.That(player.hasAvailableContracts, Is.True);
        Assert.That(player.availableContracts.Station, Is.EqualTo(SectorAddressTestFixture.Tianya(1)));

        var cards = player.availableContracts.Cards;
        Assert.That(cards.Count, Is.GreaterThanOrEqualTo(1),
            "статический минимум: ≥1 контракт из Тяньи (условие cut'а D5)");

        var card = cards[0];
        Assert.That(card.Origin, Is.EqualTo(SectorAddressTestFixture.Tianya(1)),
            "origin — Верфь Тяньи (3,1)");
        Assert.That(card.Destination, Is.EqualTo(SectorAddressTestFixture.Perekrestok(1)),
            "destination — Аврора (1,1): обратный заказ в Перекрёсток");
        Assert.That(card.IsFtueStarter, Is.False, "карточка НЕ обучающая");
        Assert.That(card.Type, Is.EqualTo("cargo"));
        Assert.That(card.CargoTypeId, Is.EqualTo("floppy_disks"), "груз из каталога MVP-1A (инженерные данные верфи)");
        Assert.That(card.ScuTotal, Is.EqualTo(4.0f).Within(1e-6f));
        // 760 is taken as a fixed value for this route; a change to the reward formula or the
        // route breaks this line.
        Assert.That(card.Reward, Is.EqualTo(760L), "формула для маршрута ≈127 км");
        Assert.That(card.Deposit, Is.EqualTo(0L), "залог на MVP-1A не работает");
        Assert.That(card.Level, Is.EqualTo("E"));
        Assert.That(card.IsClassLocked, Is.False);
        // Zero is kept as a sentinel, so a generated card must never use it as an id.
        Assert.That(card.ContractId, Is.Not.EqualTo(0u), "ContractId ≠ 0 (sentinel)");
        // The deadline is 1.0 s plus 25 minutes: nowMs 1000 gives 1.0 s game time, plus 1500 s, so
        // 1501 s.
        Assert.That(card.DeadlineGameTimeS, Is.EqualTo(1.0 + 25 * 60.0).Within(1e-6));
    }

    /// <summary>
    /// Edge-3 acceptance: Bridgeport (4,1) has no offers. Generation at a
    /// sector-4 origin must succeed, and the board must stay EMPTY — nothing falls back to
    /// Aurora (Universe Contract Slice decision 3: no virtual offers).
    /// </summary>
    [Test]
    public void Generate_LedgerBridgeport_EmptyPool()
    {
        // A separate context for sector 4 keeps this test away from the shared fixture; the
        // finally block destroys its entities because TearDown only clears the two shared
        // contexts.
        var context = new GameContext();
        try
        {
            var generation = new ContractGenerationSystemStub(SectorAddressTestFixture.WithSector(context, 4),
                ContractOfferCatalogLoader.LoadDefault());
            var player = context.CreateEntity();
            generation.GenerateForStation(player, stationId: 1, serverNowMs: ServerNowMs);

            // An empty pool still creates the component; a missing component would be a different
            // state from an empty board.
            Assert.That(player.hasAvailableContracts, Is.True, "компонент создан (пустой пул — штатно)");
            Assert.That(player.availableContracts.Station, Is.EqualTo(SectorAddressTestFixture.Bridgeport(1)),
                "пул адресован The Ledger (4,1)");
            Assert.That(player.availableContracts.Cards, Is.Empty,
                "Bridgeport остаётся с пустой доской до U2-a63a");
        }
        finally
        {
            context.DestroyAllEntities();
        }
    }

    // --- Duplicate station numbers in AvailableContractsLifecycleSystem ---------------

    /// <summary>
    /// AvailableContractsLifecycleSystem used to decide pool ownership by `stationId`
    /// alone: a pool stored for Aurora station №1 (1,1) was reused by a pilot docked at
    /// Shipyard Tianya station №1 (3,1) — Tianya would have learned Aurora's offers. Now
    /// the pool must belong to the player's actual current address.
    /// </summary>
    [Test]
    public void Lifecycle_StalePoolFromForeignSectorWithSameStationNumber_IsRegenerated()
    {
        var lifecycle = LifecycleFor(_tianyaAddresses);
        var foreignCard = PlayerSessionTestFixture.MakeFtueStarterCard(42u,
            origin: SectorAddressTestFixture.Perekrestok(1),
            destination: SectorAddressTestFixture.Perekrestok(2),
            deadlineGameTimeS: ServerNowMs / 1000.0 + 900.0);
        // The stale pool is stored under Aurora (1,1) while the player sits in the Tianya context,
        // so ownership can only be decided correctly by full address.
        var player = PlayerSessionTestFixture.CreateDockedPlayerWithCards(
            _tianya, SectorAddressTestFixture.Perekrestok(1), new List<ContractCard> { foreignCard },
            inFtue: false, serverNowMs: ServerNowMs);
        // Docked at station number 1 so that the stored pool and the player differ only by sector.
        player.ReplaceLocationContext(LocationState.Docked, 1, ServerNowMs);

        lifecycle.OnLocationStateChanged(player, ServerNowMs);

        Assert.That(player.availableContracts.Station, Is.EqualTo(SectorAddressTestFixture.Tianya(1)),
            "пул перегенерирован под фактический адрес игрока, а не сохранён по номеру станции");
        Assert.That(player.availableContracts.Cards.Count, Is.EqualTo(1),
            "на доске — собственный статический минимум Верфи, не чужие карточки");
        Assert.That(player.availableContracts.Cards[0].Origin,
            Is.EqualTo(SectorAddressTestFixture.Tianya(1)), "карточка принадлежит Верфи Тяньи (3,1)");
        // Id 42 was the foreign card's id; a regenerated board must not carry it.
        Assert.That(player.availableContracts.Cards[0].ContractId, Is.Not.EqualTo(42u),
            "карточка чужого сектора (id 42) не осталась на доске");
    }

    /// <summary>
    /// Non-regression of the «FTUE: dock ≠ delivery» fix (Universe Contract Slice decision 4):
    /// the delivery branch compares the FULL destination ADDRESS to the dock
    /// address — docking at station №2 of sector 3 with an active contract to station №2
    /// of sector 1 is not a delivery, so the pool is preserved.
    /// </summary>
    [Test]
    public void Lifecycle_FtueDestinationInForeignSector_IsNotDelivery_PoolPreserved()
    {
        var lifecycle = LifecycleFor(_tianyaAddresses);
        // The stored card's id 77 marks the existing pool so the test can tell it apart from a
        // regenerated one.
        var foreignCard = PlayerSessionTestFixture.MakeFtueStarterCard(77u,
            origin: SectorAddressTestFixture.Tianya(2),
            destination: SectorAddressTestFixture.Tianya(1),
            deadlineGameTimeS: ServerNowMs / 1000.0 + 900.0);
        var player = PlayerSessionTestFixture.CreateDockedPlayerWithCards(
            _tianya, SectorAddressTestFixture.Tianya(2), new List<ContractCard> { foreignCard },
            inFtue: true, serverNowMs: ServerNowMs);
        // The active contract goes to (1,2) while the player docks at (3,2): same station number,
        // other sector, so this must not count as delivery.
        player.AddActiveContract(42u, "cargo", SectorAddressTestFixture.Perekrestok(1),
            SectorAddressTestFixture.Perekrestok(2), "potable_water",
            scuTotal: 4.0f, reward: 380L, deposit: 0L, deadlineGameTimeS: 0.0,
            acceptedAtGameTimeS: 0.0, level: "E", isFtueStarter: false);

        lifecycle.OnLocationStateChanged(player, ServerNowMs);

        // Station №2 of sector 3 (3,2) is not the destination station №2 of sector 1, so
        // docking there is no delivery: the pool stays and is not regenerated.
        Assert.That(player.hasAvailableContracts, Is.True,
            "станция №2 чужого сектора — не destination, пул не снимается как при доставке");
        Assert.That(player.availableContracts.Cards.Count, Is.EqualTo(1),
            "reconnect-guard сохранил уже сгенерированный пул станции (3,2)");
        // Keeping id 77 shows the pool was preserved rather than dropped and generated again.
        Assert.That(player.availableContracts.Cards[0].ContractId, Is.EqualTo(77u),
            "это тот же пул, а не свежесгенерированный пустой");
    }

    /// <summary>
    /// GenerateInternal's early exit on the «foreign-FTUE destination station» check used to
    /// compare `card.Destination.StationId == stationId` only — a player docked at sector-3
    /// station №2 while still carrying a FTUE contract with sector-1 station №2 as
    /// destination would be wrongly deferred and keep an empty pool after the cycle. Now the
    /// destination ADDRESS is compared: a different sector means a different station №2 →
    /// normal generation, and the pool belongs to Tianya (3,2).
    /// </summary>
    [Test]
    public void Generate_FtueDestinationInForeignSector_NoEarlyDefer_PoolCreated()
    {
        var generation = new ContractGenerationSystemStub(_tianyaAddresses,
            ContractOfferCatalogLoader.LoadDefault());
        var player = _tianya.CreateEntity();
        player.AddIsInFtue();
        // The FTUE flag plus an active contract toward (1,2) is the state that used to trigger the
        // early defer when matched by station number only.
        player.AddActiveContract(42u, "cargo", SectorAddressTestFixture.Perekrestok(1),
            SectorAddressTestFixture.Perekrestok(2), "potable_water",
            scuTotal: 4.0f, reward: 380L, deposit: 0L, deadlineGameTimeS: 0.0,
            acceptedAtGameTimeS: 0.0, level: "E", isFtueStarter: true);

        // Station number 2 equals the contract destination's number but resolves to sector 3 here.
        generation.GenerateForStation(player, stationId: 2, serverNowMs: ServerNowMs);

        Assert.That(player.hasAvailableContracts, Is.True,
            "ветка (1) early-defer не применяется к станции того же номера в чужом секторе");
        Assert.That(player.availableContracts.Station, Is.EqualTo(SectorAddressTestFixture.Tianya(2)),
            "пул адресован фактической станции прибытия");
    }

    /// <summary>
    /// Each complete system gets its own generation stub on the same resolver, so regeneration
    /// after completion stays in the same sector.
    /// </summary>
    private ContractCompleteSystem CompleteSystemFor(SectorAddressResolver resolver)
    {
        var generation = new ContractGenerationSystemStub(resolver,
            ContractOfferCatalogLoader.LoadDefault());
        return new ContractCompleteSystem(_sink, generation, resolver);
    }

    private static AvailableContractsLifecycleSystem LifecycleFor(SectorAddressResolver resolver)
    {
        var generation = new ContractGenerationSystemStub(resolver,
            ContractOfferCatalogLoader.LoadDefault());
        return new AvailableContractsLifecycleSystem(generation, resolver);
    }

    /// <summary>
    /// A player docked at the given station number with an active potable-water contract
    /// to the given destination address and the cargo already in the bay.
    /// </summary>
    private static GameEntity DockedPlayerWithContract(GameContext context, int dockedStationId,
        StationAddress destination)
    {
        var player = context.CreateEntity();
        player.AddWallet(0, 0, 0);
        // The bay capacity of 6 leaves room above the 4 SCU of cargo so capacity never causes a
        // rejection.
        player.AddCargoHold(new ALRALOR.Shared.ECS.Components.CargoBay
        {
            CapacityScu = 6.0f,
            Contents = new Dictionary<string, float>
            {
                ["potable_water"] = 4.0f,
            },
        });
        // Only the station number is stored here; the sector comes from whichever resolver the
        // system under test uses.
        player.AddLocationContext(LocationState.Docked, dockedStationId, ServerNowMs);
        player.AddPilotIdentity("Test Pilot", Guid.NewGuid());
        // The origin is Aurora (1,2); only the destination varies between tests, so the delivery
        // decision depends on it alone.
        player.AddActiveContract(
            contractId: 42u,
            type: "cargo",
            origin: SectorAddressTestFixture.Perekrestok(2),
            destination: destination,
            cargoTypeId: "potable_water",
            scuTotal: 4.0f,
            reward: 380L,
            deposit: 0,
            deadlineGameTimeS: 0.0,
            acceptedAtGameTimeS: 0.0,
            level: "E",
            isFtueStarter: false);
        return player;
    }
}
