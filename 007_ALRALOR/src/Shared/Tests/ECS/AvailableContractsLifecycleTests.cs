/*
 * Exercises AvailableContractsLifecycleSystem against a sector built from test world content,
 * through its two entry points: OnLocationStateChanged, which builds or removes a player's
 * contract-card pool on docking transitions, and RefreshExpiredOffers, which drops expired cards
 * and rebuilds a pool that has become empty. Each test gets a fresh GameContext and system from
 * Setup. It puts a player entity into a location state with DockingTrigger.SetState, then calls
 * the system with the same time. Assertions read the availableContracts component, whether it is
 * the same instance, and the IsPlayerSessionDirty marker, which signals that a new snapshot must
 * be sent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Entitas;
using NUnit.Framework;
using ALRALOR.Server.Config;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.ECS.Systems;
using ALRALOR.Shared.Tests.Helpers;

namespace ALRALOR.Shared.Tests.ECS
{
    /// <summary>
    /// Тесты <see cref="AvailableContractsLifecycleSystem"/>:
    /// - истечение срока карточек в <see cref="AvailableContractsLifecycleSystem.RefreshExpiredOffers"/>,
    /// - генерация / перегенерация пула заказов при docked-переходах в
    ///   <see cref="AvailableContractsLifecycleSystem.OnLocationStateChanged"/>.
    /// </summary>
    [TestFixture]
    public class AvailableContractsLifecycleTests
    {
        /// <summary>
        /// Recreated in Setup before every test, so no entity or pool carries over between cases;
        /// null! only satisfies nullable analysis until Setup runs.
        /// </summary>
        private GameContext _context = null!;
        private AvailableContractsLifecycleSystem _lifecycle = null!;

        /// <summary>
        /// Every station address in these tests comes from this helper, so equality checks on
        /// Station and Destination compare addresses built the same way.
        /// </summary>
        private static StationAddress P(int stationId) => SectorAddressTestFixture.Perekrestok(stationId);

        [SetUp]
        public void Setup()
        {
            _context = new GameContext();
            // Loads the test sector into the context; the Aurora test later finds station 1 among
            // the StationConfig entities created here.
            SectorInitializationSystem.Initialize(_context, WorldContentTestData.LoadPerekrestok(), null);

            SectorAddressResolver addresses = new SectorAddressResolver(_context);
            var loader = ContractOfferCatalogLoader.LoadDefault(null);
            // The stub generator and the lifecycle system share one resolver instance over the
            // same context.
            ContractGenerationSystemStub generator = new ContractGenerationSystemStub(addresses, loader, null);

            _lifecycle = new AvailableContractsLifecycleSystem(generator, addresses);
        }

        [TearDown]
        public void TearDown() => _context.DestroyAllEntities();

        /// <summary>
        /// Создаёт игрока без пула заказов. <paramref name="inFtue"/> — маркер FTUE;
        /// <paramref name="activeContractDest"/> — станция назначения, если нужен активный контракт.
        /// </summary>
        private GameEntity CreatePlayer(bool inFtue, StationAddress? activeContractDest)
        {
            GameEntity player = _context.CreateEntity();
            if (inFtue)
                player.AddIsInFtue();
            if (activeContractDest != null)
            {
                // Active contract from station 1 to the given destination; tests passing P(2) and
                // then docking at station 2 rely on this to hit the at-destination FTUE case.
                player.AddActiveContract(42, "cargo", P(1), activeContractDest.Value, "potable_water", 4f, 380L, 0L, 0.0, 0.0, "E", true);
            }

            return player;
        }

        // ------------------------------------------------------------ истечение срока

        [TestCase(true, 9999)]
        [TestCase(false, 9999)]
        public void RefreshExpiredOffers_StationWithoutOffers_PreservesEmptyPoolWithoutDirtyChurn(
            bool ftue,
            int stationId)
        {
            GameEntity player = CreatePlayer(ftue, null);
            // Station 9999 yields no offers, so generation produces a pool with zero cards at 1000
            // ms.
            DockingTrigger.SetState(player, LocationState.Docked, stationId, 1000.0);
            _lifecycle.OnLocationStateChanged(player, 1000.0); // генерация — у станции нет предложений

            AvailableContractsComponent emptyPool = player.availableContracts;
            Assert.That(emptyPool.Cards, Is.Empty);

            // Generation set the dirty marker; clearing it lets the assertions below see only what
            // the refresh calls did.
            player.RemoveIsPlayerSessionDirty();
            _lifecycle.RefreshExpiredOffers(player, 100000.0);
            _lifecycle.RefreshExpiredOffers(player, 200000.0);

            // Same instance plus GeneratedAtMs still 1000 shows that an empty pool is neither
            // replaced nor regenerated by later refreshes.
            Assert.That(player.availableContracts, Is.SameAs(emptyPool));
            Assert.That(player.availableContracts.GeneratedAtMs, Is.EqualTo(1000.0));
            Assert.That(player.hasIsPlayerSessionDirty, Is.False);
        }

        [Test]
        public void RefreshExpiredOffers_TutorialOfferAfterAnHour_KeepsSameCardAndId()
        {
            GameEntity player = CreatePlayer(inFtue: true, null);
            DockingTrigger.SetState(player, LocationState.Docked, 1, 1000.0);
            _lifecycle.OnLocationStateChanged(player, 1000.0);

            AvailableContractsComponent pool = player.availableContracts;
            ContractCard offer = pool.Cards.Single();
            Assert.That(
                offer.IsFtueStarter,
                Is.True,
                "Предусловие: учебная карточка Авроры.");

            player.RemoveIsPlayerSessionDirty();
            // 901000 and 3601000 ms are 900 s and 3600 s after docking at 1000 ms; the starter
            // card's deadline of 0 is kept as no deadline, so it survives both refreshes
            // untouched.
            _lifecycle.RefreshExpiredOffers(player, 901000.0);
            _lifecycle.RefreshExpiredOffers(player, 3601000.0);

            Assert.Multiple(() =>
            {
                Assert.That(player.availableContracts, Is.SameAs(pool));
                Assert.That(pool.Cards.Single(), Is.SameAs(offer));
                Assert.That(pool.Cards.Single().ContractId, Is.EqualTo(offer.ContractId));
                Assert.That(pool.Cards.Single().DeadlineGameTimeS, Is.EqualTo(0.0));
                Assert.That(
                    player.hasIsPlayerSessionDirty,
                    Is.False,
                    "Ничего не изменилось — снимок не рассылается.");
            });
        }

        /// <summary>
        /// Unlike the tutorial card, a regular card with deadline 0 or below must count as expired,
        /// not as "no deadline".
        /// </summary>
        [TestCase(0.0)]          // граничное: ровно истёк
        [TestCase(-5.0)]         // ниже нуля
        public void RefreshExpiredOffers_RegularOfferWithZeroOrNegativeDeadline_IsStillRemoved(double deadline)
        {
            GameEntity player = CreatePlayer(inFtue: false, null);
            DockingTrigger.SetState(player, LocationState.Docked, 1, 1000.0);

            // Обычный (не учебный) заказ с нулевым или отрицательным сроком должен уходить.
            ContractCard regular = new ContractCard
            {
                ContractId = 77,
                Type = "cargo",
                Origin = P(1),
                Destination = P(2),
                CargoTypeId = "potable_water",
                ScuTotal = 4f,
                Reward = 380,
                DeadlineGameTimeS = deadline,
                Level = "E",
                IsFtueStarter = false
            };
            // Builds the pool directly instead of calling OnLocationStateChanged, so the card's
            // deadline is exactly the test value.
            player.AddAvailableContracts(P(1), new List<ContractCard> { regular }, 1000.0, 1000.0);

            // At 2000 ms a deadline of 0.0 or -5.0 has already passed, so card 77 must be gone.
            _lifecycle.RefreshExpiredOffers(player, 2000.0);

            Assert.That(
                player.availableContracts.Cards.Select(card => card.ContractId),
                Has.None.EqualTo(77u),
                "Обычная карточка с нулевым сроком не становится «без срока».");
        }

        // ------------------------------------------------------------ генерация от станции

        /// <summary>
        /// FTUE-игрок вне Авроры получает обычные заказы; когда все они истекают,
        /// пул пересоздаётся свежими обычными заказами.
        /// </summary>
        [Test]
        public void RefreshExpiredOffers_FtuePlayerOffPath_EmptyPoolIsRegenerated()
        {
            GameEntity player = CreatePlayer(inFtue: true, null);
            // Station 2 is off the FTUE path, so even an FTUE player receives regular cards here.
            DockingTrigger.SetState(player, LocationState.Docked, 2, 1000.0);
            _lifecycle.OnLocationStateChanged(player, 1000.0);
            Assert.That(player.availableContracts.Cards, Is.Not.Empty, "предусловие: вне Авроры обычные заказы");

            // Late enough that all generated cards expire; the emptied pool is then rebuilt at
            // this same time.
            _lifecycle.RefreshExpiredOffers(player, 3600000.0);

            Assert.Multiple(() =>
            {
                Assert.That(player.availableContracts.Station, Is.EqualTo(P(2)));
                Assert.That(player.availableContracts.GeneratedAtMs, Is.EqualTo(3600000.0), "пул пересоздан");
                Assert.That(player.availableContracts.Cards, Is.Not.Empty);
                // 3600.0 is the refresh time of 3600000 ms expressed in seconds, the unit
                // DeadlineGameTimeS is compared in, so every new card must end after the refresh.
                Assert.That(
                    player.availableContracts.Cards.All(card => !card.IsFtueStarter
                        && card.DeadlineGameTimeS > 3600.0),
                    Is.True,
                    "свежие обычные заказы");
            });
        }

        /// <summary>
        /// У игрока нет <see cref="AvailableContractsComponent"/>: RefreshExpiredOffers —
        /// no-op, компонент не появляется и маркер session-dirty не выпускается.
        /// </summary>
        [Test]
        public void RefreshExpiredOffers_NoPool_DoesNotGenerateOrMarkDirty()
        {
            GameEntity player = CreatePlayer(inFtue: true, null);
            DockingTrigger.SetState(player, LocationState.Docked, 1, 1000.0);

            // Refresh only works on an existing pool; without one it must neither create the
            // component nor set the dirty marker.
            _lifecycle.RefreshExpiredOffers(player, 100000.0);

            Assert.That(player.hasAvailableContracts, Is.False);
            Assert.That(player.hasIsPlayerSessionDirty, Is.False);
        }

        // ------------------------------------------------------------ docked-переход

        [Test]
        public void OnLocationStateChanged_Docked_GeneratesPoolAndMarksDirty()
        {
            GameEntity player = CreatePlayer(inFtue: true, null);
            DockingTrigger.SetState(player, LocationState.Docked, 1, 1000.0);

            // First docked transition at station 1 creates the pool and marks the session dirty so
            // the new pool is sent.
            _lifecycle.OnLocationStateChanged(player, 1000.0);

            Assert.That(player.hasAvailableContracts, Is.True);
            Assert.That(player.availableContracts.Station, Is.EqualTo(P(1)));
            Assert.That(player.hasIsPlayerSessionDirty, Is.True);
        }

        [TestCase(LocationState.Undocking)]
        [TestCase(LocationState.InFlight)]
        public void OnLocationStateChanged_TerminalState_RemovesPoolAndMarksDirty(LocationState terminal)
        {
            GameEntity player = CreatePlayer(inFtue: false, null);
            // An empty pool is enough; the terminal branch removes the component whatever its
            // contents.
            player.AddAvailableContracts(P(1), new List<ContractCard>(), 0.0, 0.0);

            // Station id 0 accompanies the non-docked states, where no station applies.
            DockingTrigger.SetState(player, terminal, 0, 2000.0);
            _lifecycle.OnLocationStateChanged(player, 2000.0);

            Assert.That(player.hasAvailableContracts, Is.False);
            Assert.That(player.hasIsPlayerSessionDirty, Is.True);
        }

        /// <summary>
        /// FTUE + стартовая Аврора (stationId=1, не destination): станционный провайдер
        /// отдаёт единственный учебный заказ на воду
        /// (<c>potable_water</c>, 4 SCU, 380 aUEC) с доставкой на станцию 2.
        /// </summary>
        [Test]
        public void OnLocationStateChanged_DockedAtRealAurora_FtueCanonicalCard()
        {
            // Takes station 1 from the loaded sector instead of hard-coding it, so the test
            // follows the real station config.
            GameEntity aurora = _context.GetEntities(GameMatcher.StationConfig)
                .First(s => s.stationConfig.Id == 1);

            GameEntity player = CreatePlayer(inFtue: true, null);
            DockingTrigger.SetState(player, LocationState.Docked, aurora.stationConfig.Id, 1000.0);

            _lifecycle.OnLocationStateChanged(player, 1000.0);

            Assert.That(player.hasAvailableContracts, Is.True);
            Assert.That(player.availableContracts.Cards.Count, Is.EqualTo(1));

            ContractCard card = player.availableContracts.Cards[0];
            Assert.That(card.CargoTypeId, Is.EqualTo("potable_water"));
            Assert.That(card.ScuTotal, Is.EqualTo(4.0f));
            Assert.That(card.Reward, Is.EqualTo(380L));
            Assert.That(card.Destination, Is.EqualTo(P(2)));
            Assert.That(card.IsFtueStarter, Is.True);
        }

        /// <summary>
        /// Активный FTUE-контракт с назначением в текущей станции: пул
        /// при docked-переходе не генерируется.
        /// </summary>
        [Test]
        public void OnLocationStateChanged_DockedAtDestination_FtueDeferred_NoPool()
        {
            // The active contract targets station 2, the same station docked at below.
            GameEntity player = CreatePlayer(inFtue: true, P(2));

            DockingTrigger.SetState(player, LocationState.Docked, 2, 2000.0);
            // Docked at the contract's destination, generation is deferred and no component is
            // added.
            _lifecycle.OnLocationStateChanged(player, 2000.0);

            Assert.That(player.hasAvailableContracts, Is.False);
        }

        // ------------------------------------------------------------ вырожденные входы

        /// <summary>
        /// terminal-ветка без компонента: прямое обращение к <c>player.availableContracts</c> бросало бы
        /// исключение — переход должен пройти без эффекта.
        /// </summary>
        [TestCase(LocationState.Undocking)]
        [TestCase(LocationState.InFlight)]
        public void OnLocationStateChanged_TerminalWithoutComponent_NoThrow_NoDirty(LocationState terminal)
        {
            GameEntity entity = CreatePlayer(inFtue: false, null);
            Assert.That(entity.hasAvailableContracts, Is.False, "precondition: пула нет");

            DockingTrigger.SetState(entity, terminal, 0, 2000.0);

            // The terminal branch must check for the component before reading it; otherwise this
            // call throws.
            Assert.DoesNotThrow(() => _lifecycle.OnLocationStateChanged(entity, 2000.0));
            Assert.That(entity.hasAvailableContracts, Is.False);
            Assert.That(
                entity.hasIsPlayerSessionDirty,
                Is.False,
                "no-op без компонента не должен эмитить dirty-marker");
        }

        /// <summary>
        /// Реконнект в ту же docked-станцию не должен освежать пул offers:
        /// повторный вызов с тем же state и stationId сохраняет GeneratedAtMs.
        /// </summary>
        [Test]
        public void OnLocationStateChanged_ReconnectSameDockedState_PreservesExistingPool()
        {
            GameEntity player = CreatePlayer(inFtue: true, null);
            DockingTrigger.SetState(player, LocationState.Docked, 1, 1000.0);

            // First transition generates the pool stamped with 1000 ms.
            _lifecycle.OnLocationStateChanged(player, 1000.0);
            Assert.That(player.hasAvailableContracts, Is.True);
            Assert.That(player.availableContracts.GeneratedAtMs, Is.EqualTo(1000.0));

            // Реконнект в ту же docked-станцию и с тем же state — не освежаем.
            _lifecycle.OnLocationStateChanged(player, 5000.0);

            // The repeat call at 5000 ms with unchanged state and station keeps the original
            // GeneratedAtMs, so a reconnect does not refresh offers.
            Assert.That(player.availableContracts.GeneratedAtMs, Is.EqualTo(1000.0));
        }

        [Test]
        public void OnLocationStateChanged_EarlyDeferOverridesReconnectGuard_RemovesSameStationStalePool()
        {
            GameEntity player = CreatePlayer(inFtue: true, P(2));
            // A pool already exists for station 2, which is what the reconnect guard would
            // normally preserve.
            player.AddAvailableContracts(P(2), new List<ContractCard>(), 500.0, 500.0);

            DockingTrigger.SetState(player, LocationState.Docked, 2, 2000.0);
            // The FTUE delivery deferral is checked before the reconnect guard, so the stale
            // same-station pool is removed instead of kept.
            _lifecycle.OnLocationStateChanged(player, 2000.0);

            Assert.That(
                player.hasAvailableContracts,
                Is.False,
                "early-defer снимает same-station stale-пул; reconnect-guard не сохраняет при FTUE-доставке");
        }
    }
}
