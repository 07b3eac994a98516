/*
 * Exercises ContractGenerationSystemStub.GenerateForStation, which either fills a player entity's
 * AvailableContracts component with cards for a station or removes it. Each test builds a player
 * through CreatePlayer, which can set a tutorial flag and an active contract. It then calls
 * GenerateForStation with a station id and a timestamp, and checks the resulting pool, the session
 * dirty marker and the Aurora docking flag. Cards are matched field by field through
 * AssertRegularCard, or by the Shape tuple, which leaves out ContractId so that pools generated at
 * different moments can still be compared. Setup wires every test to a fresh GameContext for
 * sector 1, and TearDown clears it.
 */
using System.Collections.Generic;
using System.Linq;
using ALRALOR.Server.Config;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.ECS.Systems;
using ALRALOR.Shared.Tests.Helpers;
using NUnit.Framework;

namespace ALRALOR.Shared.Tests.ECS
{
    [TestFixture]
    public class ContractGenerationSystemStubTests
    {
        // Время события в этом тестовом контуре (мс). Точное значение для проверок
        // GeneratedAtMs/LastRefreshAtMs; on-wire таймстампы теперь ResolvedPhysicsTime (RFC3339).
        private const double ServerNowMs = 1000.0;

        /// <summary>
        /// Both fields are reassigned in Setup before every test, so the null-forgiving
        /// initializers are never read.
        /// </summary>
        private GameContext _context = null!;
        private ContractGenerationSystemStub _stub = null!;

        // Станция Перекрёстка адресом секторной сетки: (1,1) Аврора, (1,2) ЦУС-88, (1,3) ProfitShare.
        private static ALRALOR.Shared.ECS.Components.StationAddress P(int stationId) => SectorAddressTestFixture.Perekrestok(stationId);

        [SetUp]
        public void Setup()
        {
            // The resolver is built over this same context, so the stub and the players created in
            // each test share one entity world.
            _context = new GameContext();
            // Мост секторной сетки: станции тестового сидовского сектора 1 — дефолтный якорь.
            var sectorAddressResolver = SectorAddressTestFixture.WithSector(_context, sectorId: 1);
            // LoadDefault supplies the offer catalog that every card expectation in the tests
            // below is written against, including counts, cargo types and rewards.
            _stub = new ContractGenerationSystemStub(
                sectorAddressResolver,
                ContractOfferCatalogLoader.LoadDefault());
        }

        [TearDown]
        public void TearDown()
        {
            // Destroys the entities this test created in its context; the next Setup then builds a
            // new context anyway.
            _context.DestroyAllEntities();
        }

        /// <summary>Игок в состоянии OnStationScreen c произвольными флагами/контрактом (положения с матрицы).</summary>
        private GameEntity CreatePlayer(bool inFtue, StationAddress? activeContractDest)
        {
            // The entity gets no components except the two optional ones, so any pool, dirty
            // marker or docking flag seen later was added by GenerateForStation or seeded by the
            // test itself.
            var entity = _context.CreateEntity();
            if (inFtue)
            {
                entity.AddIsInFtue();
            }
            if (activeContractDest.HasValue)
            {
                // The active contract always starts at station 1 and is marked as the tutorial
                // starter; only its destination varies, and the early-defer tests rely on
                // generating at exactly that destination.
                entity.AddActiveContract(
                    contractId: 42u, type: "cargo", origin: P(1), destination: activeContractDest.Value,
                    cargoTypeId: "potable_water", scuTotal: 4f,
                    reward: 380, deposit: 0, deadlineGameTimeS: 0.0, acceptedAtGameTimeS: 0.0,
                    level: "E", isFtueStarter: true);
            }
            return entity;
        }

        [Test]
        public void GenerateForStation_FtueExclusive_AuroraOnly_MatchesCanonicalLiteral()
        {
            // A tutorial player with no active contract, docking at station 1, must receive
            // exactly one card, the tutorial starter, with every field pinned to a fixed value
            // except its id.
            var entity = CreatePlayer(inFtue: true, activeContractDest: null);

            _stub.GenerateForStation(entity, 1, ServerNowMs);

            Assert.That(entity.hasAvailableContracts, Is.True);
            Assert.That(entity.availableContracts.Station, Is.EqualTo(P(1)));
            Assert.That(entity.availableContracts.GeneratedAtMs, Is.EqualTo(ServerNowMs));
            Assert.That(entity.availableContracts.LastRefreshAtMs, Is.EqualTo(ServerNowMs));
            Assert.That(entity.availableContracts.Cards.Count, Is.EqualTo(1));

            var card = entity.availableContracts.Cards[0];
            Assert.That(card.Type, Is.EqualTo("cargo"));
            Assert.That(card.Origin, Is.EqualTo(P(1)));
            Assert.That(card.Destination, Is.EqualTo(P(2)));
            Assert.That(card.CargoTypeId, Is.EqualTo("potable_water"));
            Assert.That(card.ScuTotal, Is.EqualTo(4f));
            Assert.That(card.Reward, Is.EqualTo(380L));
            Assert.That(card.Deposit, Is.EqualTo(0L));
            Assert.That(card.Level, Is.EqualTo("E"));
            Assert.That(card.IsClassLocked, Is.False);
            Assert.That(card.IsFtueStarter, Is.True);
            Assert.That(card.DeadlineGameTimeS, Is.EqualTo(0.0), "Срока нет — на проводе поля нет.");
            // The id is not a fixed number; only zero is ruled out, which is the same rule the
            // invariant tests apply to every pool.
            Assert.That(card.ContractId, Is.Not.EqualTo(0u));
        }

        [Test]
        public void GenerateForStation_EarlyDefer_FtueDeliveryAtDestination_NoComponent()
        {
            // A tutorial player whose active contract is bound for station 2 generates at station
            // 2. The stub must then add no pool component at all, rather than an empty one.
            var entity = CreatePlayer(inFtue: true, activeContractDest: P(2));

            _stub.GenerateForStation(entity, 2, ServerNowMs);

            Assert.That(entity.hasAvailableContracts, Is.False);
        }

        [Test]
        public void GenerateForStation_RegularPool_Aurora_ThreeFixedCards()
        {
            var entity = CreatePlayer(inFtue: false, activeContractDest: null);

            // A player without the tutorial flag gets the regular pool. Cards are checked by
            // index, so the test also fixes the order in which the stub emits them.
            _stub.GenerateForStation(entity, 1, ServerNowMs);

            Assert.That(entity.hasAvailableContracts, Is.True);
            Assert.That(entity.availableContracts.Station, Is.EqualTo(P(1)));
            Assert.That(entity.availableContracts.GeneratedAtMs, Is.EqualTo(ServerNowMs));
            // dirty-marker выдачи пула (filtered view): свежий пул — новый снимок
            Assert.That(entity.hasIsPlayerSessionDirty, Is.True);
            var cards = entity.availableContracts.Cards;
            // Контракты-доставки Sheet 1 (баланс экономики).
            Assert.That(cards.Count, Is.EqualTo(3));
            // i-я карточка Перекрёстка — i-я от Авроры: офсет 0.
            AssertRegularCard(cards[0], cargo: "iron_ore", origin: 1, dest: 2, reward: 180, deadlineS: 1 * 600.0 + 1.0);
            // Every regular card expects a deadline of 1 * 600.0 + 1.0, which is 601.0 seconds;
            // AssertRegularCard compares it within a 1e-6 tolerance.
            AssertRegularCard(cards[1], cargo: "hydrogen_fuel", origin: 1, dest: 3, reward: 150, deadlineS: 1 * 600.0 + 1.0);
            AssertRegularCard(cards[2], cargo: "potable_water", origin: 1, dest: 3, reward: 180, deadlineS: 1 * 600.0 + 1.0);
        }

        [Test]
        public void GenerateForStation_RegularPool_Tiangong88_TwoSteelPlateCards()
        {
            var entity = CreatePlayer(inFtue: false, activeContractDest: null);

            // Station 2 yields two cards with the same cargo. They differ only in destination (1
            // and 3) and reward (180 and 230), in that order.
            _stub.GenerateForStation(entity, 2, ServerNowMs);

            Assert.That(entity.hasAvailableContracts, Is.True);
            Assert.That(entity.availableContracts.Station, Is.EqualTo(P(2)));
            Assert.That(entity.hasIsPlayerSessionDirty, Is.True);
            var cards = entity.availableContracts.Cards;
            Assert.That(cards.Count, Is.EqualTo(2));
            // ЦУС-88: станционный шаблон steel_plate→Аврора/ProfitShare (Sheet 1).
            AssertRegularCard(cards[0], cargo: "steel_plate", origin: 2, dest: 1, reward: 180, deadlineS: 1 * 600.0 + 1.0);
            AssertRegularCard(cards[1], cargo: "steel_plate", origin: 2, dest: 3, reward: 230, deadlineS: 1 * 600.0 + 1.0);
        }

        [Test]
        public void GenerateForStation_RegularPool_ProfitShare_TwoTradeManifestCards()
        {
            var entity = CreatePlayer(inFtue: false, activeContractDest: null);

            // Station 3 follows the same pattern as station 2: one cargo type, two destinations (1
            // and 2), and rewards of 190 and 170.
            _stub.GenerateForStation(entity, 3, ServerNowMs);

            Assert.That(entity.hasAvailableContracts, Is.True);
            Assert.That(entity.availableContracts.Station, Is.EqualTo(P(3)));
            Assert.That(entity.hasIsPlayerSessionDirty, Is.True);
            var cards = entity.availableContracts.Cards;
            Assert.That(cards.Count, Is.EqualTo(2));
            // ProfitShare: станционный шаблон trade_manifest→Аврора/ЦУС-88 (Sheet 1).
            AssertRegularCard(cards[0], cargo: "trade_manifest", origin: 3, dest: 1, reward: 190, deadlineS: 1 * 600.0 + 1.0);
            AssertRegularCard(cards[1], cargo: "trade_manifest", origin: 3, dest: 2, reward: 170, deadlineS: 1 * 600.0 + 1.0);
        }

        [TestCase(2)]
        [TestCase(3)]
        public void GenerateForStation_FtuePlayerOffPath_GetsSameRegularCardsAsPlayerWithoutLabel(int stationId)
        {
            // The two players differ only in the tutorial flag, so any difference between their
            // pools can come only from that flag.
            var withLabel = CreatePlayer(inFtue: true, activeContractDest: null);
            var withoutLabel = CreatePlayer(inFtue: false, activeContractDest: null);

            _stub.GenerateForStation(withLabel, stationId, ServerNowMs);
            _stub.GenerateForStation(withoutLabel, stationId, ServerNowMs);

            Assert.Multiple(() =>
            {
                Assert.That(withLabel.availableContracts.Station, Is.EqualTo(P(stationId)));
                Assert.That(withLabel.availableContracts.Cards, Is.Not.Empty, "тупика нет: обычные заказы есть");
                // ТИ не про обычные заказы станции (§6.4): во FTUE смена станции обычная,
                // состав пула — как у игрока без метки.
                Assert.That(withLabel.availableContracts.Cards.Select(Shape),
                    Is.EqualTo(withoutLabel.availableContracts.Cards.Select(Shape)),
                    "состав тот же, что у игрока без метки");
                // Generating away from station 1 must not set the docking flag, even for a
                // tutorial player.
                Assert.That(withLabel.hasIsPlayerSessionDirty, Is.True);
                Assert.That(withLabel.hasFtueAuroraDocked, Is.False, "признак ставит только стыковка с Авророй");
            });
        }

        [Test]
        public void GenerateForStation_FtueAurora_FirstDockingTutorialOnly_RepeatedAddsRegularCards()
        {
            var player = CreatePlayer(inFtue: true, activeContractDest: null);
            var withoutLabel = CreatePlayer(inFtue: false, activeContractDest: null);
            // The comparison player and the tutorial player's second call both use 2000.0, which
            // differs from the first call's 1000.0.
            var nextGenerationNowMs = 2000.0; // другой момент: свежий ContractId каждой выдачи (replay-слой)

            // The comparison pool is generated first. Shape ignores ids, so neither the call order
            // nor the timestamp affects the later comparison.
            _stub.GenerateForStation(withoutLabel, 1, nextGenerationNowMs); // обычный состав станции для сравнения
            _stub.GenerateForStation(player, 1, ServerNowMs);

            Assert.Multiple(() =>
            {
                Assert.That(player.availableContracts.Cards.Single().IsFtueStarter, Is.True,
                    "первая стыковка — только учебная карточка");
                Assert.That(player.hasFtueAuroraDocked, Is.True,
                    "первая стыковка с Авророй ставит признак");
                Assert.That(withoutLabel.hasFtueAuroraDocked, Is.False,
                    "без метки обучения признак не ставится");
            });

            // Повторная стыковка (признак FtueAuroraDocked уже стоит):
            // учебная карточка — та же сущность; к ней добавляются обычные заказы станции.
            _stub.GenerateForStation(player, 1, nextGenerationNowMs);

            // The first call has already set the docking flag. The second pool therefore holds the
            // starter card at index 0, followed by the regular cards, and Skip(1) isolates the
            // regular part for comparison.
            var cards = player.availableContracts.Cards;
            Assert.Multiple(() =>
            {
                Assert.That(cards[0].IsFtueStarter, Is.True, "учебная карточка на месте и первая");
                Assert.That(cards.Count(card => card.IsFtueStarter), Is.EqualTo(1),
                    "учебная карточка не дублируется");
                Assert.That(cards.Skip(1).Select(Shape),
                    Is.EqualTo(withoutLabel.availableContracts.Cards.Select(Shape)),
                    "повторная стыковка — обычные заказы того же состава, что у игрока без метки");
                // Uniqueness is checked across the combined pool, so the starter card's id must
                // not collide with any regular card's id.
                Assert.That(cards.Select(card => card.ContractId), Is.Unique);
                Assert.That(cards.Select(card => card.ContractId), Has.None.EqualTo(0u));
            });
        }

        /// <summary>
        /// Shape keeps origin, destination, cargo, reward, deadline and the starter flag. It drops
        /// ContractId, Type, ScuTotal, Deposit, Level and IsClassLocked, so two pools with
        /// different ids but identical routes and terms compare equal.
        /// </summary>
        private static (StationAddress Origin, StationAddress Destination, string CargoTypeId,
                long Reward, double DeadlineGameTimeS, bool IsFtueStarter) Shape(ContractCard card) =>
            (card.Origin, card.Destination, card.CargoTypeId, card.Reward, card.DeadlineGameTimeS, card.IsFtueStarter);

        [TestCase(1)]
        [TestCase(2)]
        [TestCase(3)]
        public void GenerateForStation_RegularPool_Invariants_IdsAndCargoAndVolume(int stationId)
        {
            // First throws if the loaded world content has no station with this id, which fails
            // the test before generation. Each card's cargo must appear in that station's produced
            // list.
            var produced = WorldContentTestData.LoadPerekrestok().Sector.Stations
                .First(s => s.Id == stationId).ProducedCargoIds;
            var entity = CreatePlayer(inFtue: false, activeContractDest: null);

            _stub.GenerateForStation(entity, stationId, ServerNowMs);

            var cards = entity.availableContracts.Cards;
            // ≥1 карточка на станцию (stub-минимум; полный min-3 §6.1 отложен).
            Assert.That(cards.Count, Is.GreaterThanOrEqualTo(1),
                "≥1 карточка на станцию (stub-минимум; полный min-3 §6.1 отложен — U2-s4vw)");

            // The ids are materialized once and reused by both the uniqueness check and the
            // non-zero check.
            var ids = cards.Select(c => c.ContractId).ToList();
            Assert.That(ids, Is.Unique, "ContractId различны внутри пула");
            Assert.That(ids, Has.None.EqualTo(0u), "ContractId ≠ 0 (sentinel)");

            foreach (var card in cards)
            {
                Assert.That(produced, Contains.Item(card.CargoTypeId),
                    $"груз {card.CargoTypeId} обязан быть в ProducedCargoIds станции {stationId}");
                // A card whose origin equals its destination would be a delivery to the same
                // station, so every card must point somewhere else.
                Assert.That(card.Destination, Is.Not.EqualTo(card.Origin), "dest != origin");
                Assert.That(card.ScuTotal, Is.LessThanOrEqualTo(PlayerSessionTestFixture.StrizhBayCapacityScu),
                    "объём ≤ вместимость трюма Стрижа (6 SCU)");
            }
        }

        /// <summary>Проверяет карточку регулярного заказа (Sheet 1 контракт-доставка): то, что на проводе не wildcard.</summary>
        private static void AssertRegularCard(ContractCard card, string cargo, int origin, int dest, long reward, double deadlineS)
        {
            // These fields are the same for every regular card: cargo type, 4 SCU, zero deposit,
            // level E, not class-locked, and not a starter. Only cargo, endpoints, reward and
            // deadline vary per call.
            Assert.That(card.Type, Is.EqualTo("cargo"));
            Assert.That(card.CargoTypeId, Is.EqualTo(cargo));
            Assert.That(card.Origin, Is.EqualTo(P(origin)));
            Assert.That(card.Destination, Is.EqualTo(P(dest)));
            Assert.That(card.ScuTotal, Is.EqualTo(4f));
            Assert.That(card.Reward, Is.EqualTo(reward));
            Assert.That(card.Deposit, Is.EqualTo(0L));
            Assert.That(card.Level, Is.EqualTo("E"));
            Assert.That(card.IsClassLocked, Is.False);
            Assert.That(card.IsFtueStarter, Is.False, "regular-карточка не FTUE-стартовая");
            // The tolerance absorbs floating-point rounding in a deadline that the stub computes
            // rather than copies.
            Assert.That(card.DeadlineGameTimeS, Is.EqualTo(deadlineS).Within(1e-6));
        }

        [Test]
        public void GenerateForStation_DoubleGeneration_RemovesExistingThenCreates()
        {
            var entity = CreatePlayer(inFtue: true, activeContractDest: null);

            // A stale pool is seeded at station 1 with id 7 and time 500.0. After generating at
            // 2000.0, the pool must carry the new time and a single card whose id is not 7. This
            // shows the pool is replaced, not appended to.
            var stale = new ContractCard { ContractId = 7, Type = "cargo" };
            entity.AddAvailableContracts(P(1), new List<ContractCard> { stale }, 500.0, 500.0);

            _stub.GenerateForStation(entity, 1, 2000.0);

            Assert.That(entity.hasAvailableContracts, Is.True);
            Assert.That(entity.availableContracts.GeneratedAtMs, Is.EqualTo(2000.0));
            Assert.That(entity.availableContracts.Cards.Count, Is.EqualTo(1));
            Assert.That(entity.availableContracts.Cards[0].ContractId, Is.Not.EqualTo(7u));
        }

        [Test]
        public void GenerateForStation_EarlyDefer_RemovesExistingStalePool()
        {
            // Ранний отказ (FTUE-доставка в destination, §7.18 абзац 1) снимает уже заполненный пул:
            // иначе на условиях грида (в ProfitShare до принятия) висел бы stale-пул, а одновременный
            // prune §7.6 clause (b) чистил бы currentStation — два разных адреса на проводе одной сущности.
            var entity = CreatePlayer(inFtue: true, activeContractDest: P(2));

            // The stale pool is seeded at station 1 while generation happens at station 2. Removal
            // therefore does not depend on the stale pool's station matching the current one.
            var stale = new ContractCard { ContractId = 9, Type = "cargo" };
            entity.AddAvailableContracts(P(1), new List<ContractCard> { stale }, 500.0, 500.0);

            _stub.GenerateForStation(entity, 2, ServerNowMs);

            Assert.That(entity.hasAvailableContracts, Is.False, "early-defer должен снять stale-пул на destination FTUE-станции");
            // Removing the pool must still raise the dirty marker, even though no new pool is
            // added.
            Assert.That(entity.hasIsPlayerSessionDirty, Is.True, "снятие stale-пула эмитится через dirty-marker (пустой available_contracts)");
        }

        [Test]
        public void GenerateForStation_FtueRegenerated_DifferentTime_FreshContractId()
        {
            var entity = CreatePlayer(inFtue: true, activeContractDest: null);

            _stub.GenerateForStation(entity, 1, ServerNowMs);
            // The id is read out before the second call, because regeneration replaces the whole
            // pool component.
            uint firstId = entity.availableContracts.Cards[0].ContractId;

            _stub.GenerateForStation(entity, 1, 2000.0);
            uint secondId = entity.availableContracts.Cards[0].ContractId;

            // Both ids must be non-zero, and they must differ from each other; calls at 1000.0 and
            // then 2000.0 must not reuse an id.
            Assert.That(firstId, Is.Not.EqualTo(0u));
            Assert.That(secondId, Is.Not.EqualTo(0u));
            Assert.That(secondId, Is.Not.EqualTo(firstId), "регенерация в другой момент даёт свежий ненулевой id");
        }

        [Test]
        public void GenerateForStation_AllKnownStations_CargoTypesWithinAllowedSet()
        {
            // Each tuple is (sector, station, tutorial flag). The sector 3 entry checks that the
            // stub also resolves a station outside the default sector.
            foreach (var (sectorNumber, stationId, inFtue) in new[]
            {
                (1, 1, true), (1, 1, false), (1, 2, false), (1, 3, false), (3, 1, false),
            })
            {
                // Each iteration builds its own context and stub wired to that sector. The finally
                // block destroys the entities even when an assertion throws and ends the loop
                // early.
                var context = new GameContext();
                try
                {
                    var sectorAddressResolver = SectorAddressTestFixture.WithSector(context, sectorNumber);
                    var stub = new ContractGenerationSystemStub(
                        sectorAddressResolver,
                        ContractOfferCatalogLoader.LoadDefault());

                    var player = context.CreateEntity();
                    if (inFtue)
                    {
                        player.AddIsInFtue();
                    }

                    stub.GenerateForStation(player, stationId, ServerNowMs);

                    // Checking for at least one card here also guards the inner loop, which would
                    // otherwise pass vacuously on an empty pool.
                    Assert.That(player.availableContracts.Cards, Is.Not.Empty,
                        $"({sectorNumber},{stationId}) inFtue={inFtue}: известный адрес обязан нести карточки");

                    foreach (var card in player.availableContracts.Cards)
                    {
                        // Cargo is checked against the global allowed set from CargoBayInvariants
                        // rather than a station's produced list, which is why this check also
                        // covers the sector 3 station.
                        Assert.That(CargoBayInvariants.AllowedCargoTypeIds, Does.Contain(card.CargoTypeId),
                            $"({sectorNumber},{stationId}): груз '{card.CargoTypeId}' обязан входить " +
                            $"в AllowedCargoTypeIds (cargo_catalog v0.4 §4)");
                        // The capacity comes from PlayerSessionTestFixture. Every card must fit an
                        // empty bay, whether it is the tutorial starter or a regular card.
                        Assert.That(card.ScuTotal, Is.LessThanOrEqualTo(PlayerSessionTestFixture.StrizhBayCapacityScu),
                            $"({sectorNumber},{stationId}): карточка обязана влезать в пустой трюм Стрижа");
                    }
                }
                finally
                {
                    context.DestroyAllEntities();
                }
            }
        }
    }
}
