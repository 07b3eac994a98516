/*
 * Checks that completing a contract while the player carries the IsInFtue marker finishes
 * everything in one Execute call. In one call the reward is credited, the contract is cleared, the
 * marker is removed and an available-contracts pool for the docked station is built. Setup creates
 * a fresh GameContext before each test. The helper then builds a player docked at station 2 with
 * contract 42 and its full load in the hold. Each test enqueues one completion request and runs
 * the system once. The last test drops the marker and expects no pool. TearDown destroys every
 * entity so no state carries between tests.
 */
using System.Linq;
using NUnit.Framework;
using ALRALOR.Server.Config;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.ECS.Systems;
using ALRALOR.Shared.Tests.Helpers;

namespace ALRALOR.Shared.Tests.ECS
{
    /// <summary>
    /// Тесты PR-5a: синхронная генерация пула вывода в самом PendingFtueComplete-тике.
    /// Fixture §13.1: Аврора(1)→Тяньгун(2), контракт 42, potable_water 4 SCU/380 cr, stub-пул.
    /// </summary>
    [TestFixture]
    public class FtueCompleteImmediatePoolTests
    {
        private const int Tiangong88StationId = 2;
        /// <summary>
        /// One fixed server time is used for docking, OnDocked and the request, so every timestamp
        /// in a test agrees.
        /// </summary>
        private const double ServerNowMs = 1000.0;

        /// <summary>
        /// The null-forgiving initialisers are acceptable because NUnit runs Setup before each
        /// test, replacing all three fields.
        /// </summary>
        private GameContext _context = null!;
        private RecordingClientErrorSink _sink = null!;
        private ContractCompleteSystem _system = null!;

        [SetUp]
        public void Setup()
        {
            _context = new GameContext();
            _sink = new RecordingClientErrorSink();
            // The same resolver is shared by the generation stub and the system, so pool addresses
            // can be compared with Perekrestok(n) values.
            var resolver = SectorAddressTestFixture.WithSector(_context, 1);
            // The default offer catalog is what makes Tiangong's pool the two steel_plate cards
            // the first test expects.
            _system = new ContractCompleteSystem(
                _sink,
                new ContractGenerationSystemStub(resolver, ContractOfferCatalogLoader.LoadDefault()),
                resolver);
        }

        [TearDown]
        public void TearDown()
        {
            _context.DestroyAllEntities();
        }

        /// <summary>
        /// Игрок docked на Тяньгуне (2) с active контрактом 42 (potable_water 4 SCU/380 cr, целиком
        /// в грузовом отсеке). <paramref name="isFtueStarter"/> — флаг starter (PR-5a), независим от
        /// гейта <paramref name="inFtue"/>.
        /// </summary>
        private GameEntity CreatePlayerWithActiveContract(
            uint contractId = 42,
            int destinationStationId = Tiangong88StationId,
            string cargoTypeId = "potable_water",
            float scuTotal = 4f,
            long reward = 380,
            bool isFtueStarter = true,
            bool inFtue = true,
            long creditsBalance = 0,
            int contractsCompletedTotal = 0)
        {
            var entity = _context.CreateEntity();
            entity.AddWallet(creditsBalance, 0, contractsCompletedTotal);
            // Capacity 6 fits the default 4 SCU load. Contents maps the cargo id to exactly
            // scuTotal, so the whole contract amount is aboard.
            entity.AddCargoHold(new CargoBay
            {
                CapacityScu = 6f,
                Contents =
                {
                    [cargoTypeId] = scuTotal,
                },
            });
            // Docking at destinationStationId, which defaults to 2, puts the player at the
            // contract's destination.
            entity.AddLocationContext(LocationState.Docked, destinationStationId, ServerNowMs);
            entity.AddPilotIdentity("Test Pilot", System.Guid.NewGuid());
            // The marker is controlled by inFtue independently of isFtueStarter. This lets the
            // last test keep the starter flag while having no marker.
            if (inFtue)
            {
                entity.AddIsInFtue();
            }

            entity.AddActiveContract(
                contractId,
                type: "cargo",
                origin: SectorAddressTestFixture.Perekrestok(1),
                destination: SectorAddressTestFixture.Perekrestok(destinationStationId),
                cargoTypeId: cargoTypeId,
                scuTotal: scuTotal,
                reward: reward,
                deposit: 0,
                deadlineGameTimeS: 900,
                acceptedAtGameTimeS: 0,
                level: "E",
                isFtueStarter: isFtueStarter);

            // Эмулируем уже выполненный PickUp+Deliver+Dock: груз в трюме, destination == Тяньгун.
            var lifecycle = new ContractLifecycleSystem(_context, new SectorAddressResolver(_context), _sink);
            // OnDocked is run here so the contract reaches completion already processed for this
            // dock, as the comment above describes.
            lifecycle.OnDocked(entity, ServerNowMs);
            return entity;
        }

        // ---------------------------------------------------------------------
        // §13.1(2) — флаг IsInFtue → один атомарный тик Complete + синхронный пул:
        // regular = immediate(Тяньгун), ошибок клиенту нет (RecordingClientErrorSink пуст).
        // ---------------------------------------------------------------------
        [Test]
        public void FtueComplete_ImmediatePool_SameTick_StationId2_RegularPoolPopulated()
        {
            var entity = CreatePlayerWithActiveContract(isFtueStarter: true, inFtue: true);
            // EnqueueRequest only queues the request. No state changes until Execute runs.
            _system.EnqueueRequest(entity, contractId: 42, ServerNowMs);

            _system.Execute();

            // A count of 0 means no error was sent to this player's client.
            Assert.That(_sink.CountFor(entity), Is.EqualTo(0));
            // Поведение флага FTUE (§2.2 п.2): RemoveIsInFtue в том же Execute, что и reward-credit.
            Assert.That(entity.hasIsInFtue, Is.False, "FTUE flag removed atomically");
            Assert.That(entity.hasActiveContract, Is.False);
            // The counter starts at 0 by default, so one completion gives 1.
            Assert.That(entity.wallet.ContractsCompletedTotal, Is.EqualTo(1));
            // Starting from 0, a 380 reward leaves the balance at 380.
            Assert.That(entity.wallet.CreditsBalance, Is.EqualTo(380L), "reward credited (initial balance 0)");
            // Критерий закрытия: immediate-пул непуст в том же тике.
            Assert.That(entity.hasAvailableContracts, Is.True, "immediate pool generated same tick");
            Assert.That(entity.availableContracts.Station, Is.EqualTo(SectorAddressTestFixture.Perekrestok(2)));
            var cards = entity.availableContracts.Cards;
            // Two cards are expected, one for each steel_plate route checked below.
            Assert.That(cards.Count, Is.EqualTo(2), "regular pool Тяньгуна непуст (мини-таблица И1/A3)");
            Assert.That(
                cards.All(c => c.CargoTypeId == "steel_plate"),
                Is.True,
                "Тяньгун производит только steel_plate (ProducedCargoIds)");
            // EquivalentTo ignores order, so the cards may come in either route order.
            Assert.That(
                cards.Select(c => c.Destination),
                Is.EquivalentTo(new[]
                {
                    SectorAddressTestFixture.Perekrestok(1),
                    SectorAddressTestFixture.Perekrestok(3),
                }),
                "маршруты steel_plate: Аврора(1) и Profit Share(3)");
            // Zero is treated as an invalid id here, so every generated card must have a real id.
            Assert.That(cards.All(c => c.ContractId != 0u), Is.True, "ContractId ненулевые");
        }

        // ---------------------------------------------------------------------
        // §13.1(2) — атомарность: после обработки комплита в том же тике
        // состояние уже целевое: FTUE снят, пул создан, сессия помечена dirty.
        // ---------------------------------------------------------------------
        [Test]
        public void FtueComplete_Atomic_NoIntermediateTickWithoutPool()
        {
            var entity = CreatePlayerWithActiveContract(isFtueStarter: true, inFtue: true);
            _system.EnqueueRequest(entity, contractId: 42, ServerNowMs);

            _system.Execute();

            Assert.That(entity.hasIsInFtue, Is.False, "FTUE снят в том же тике");
            Assert.That(entity.hasAvailableContracts, Is.True, "пул создан в том же тике");
            // Besides removing the marker and creating the pool, the same Execute must flag the
            // player session as dirty.
            Assert.That(entity.hasIsPlayerSessionDirty, Is.True, "dirty-marker для PR-5b cadence");
        }

        // ---------------------------------------------------------------------
        // Вторая+ -доставка — hook §6.4.1 не входит (FTUE пройден):
        // immediate-пул не создаётся.
        // ---------------------------------------------------------------------
        [Test]
        public void FtueComplete_SecondContract_NotInFtue_HookDoesNotGenerate()
        {
            // A completed total of 1 with no marker represents a player past the FTUE, even though
            // the contract still carries the starter flag.
            var entity = CreatePlayerWithActiveContract(isFtueStarter: true, inFtue: false, contractsCompletedTotal: 1);
            _system.EnqueueRequest(entity, contractId: 42, ServerNowMs);

            _system.Execute();

            // Hook не входит; ошибок клиенту нет.
            Assert.That(_sink.CountFor(entity), Is.EqualTo(0));
            // Completion still goes through without the marker: the contract is removed and the
            // reward paid.
            Assert.That(entity.hasActiveContract, Is.False, "Complete-транзакция завершена");
            Assert.That(entity.wallet.CreditsBalance, Is.EqualTo(380L), "reward credited (0 + 380)");
            // Without the marker no pool is generated, so the hook depends on IsInFtue and not on
            // the starter flag.
            Assert.That(entity.hasAvailableContracts, Is.False, "hook §6.4.1 не входит вне FTUE");
        }
    }
}
