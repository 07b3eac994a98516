/*
 * Checks that ContractAbandonSystem, after a request is queued with EnqueueRequest and then
 * Execute runs, removes the requesting entity's active contract and that contract's cargo, sets
 * the session dirty marker, and leaves the FTUE flag, the completion counter and the offered cards
 * unchanged. Each test builds its entities in a fresh GameContext. A missing or mismatched
 * contract id must produce a reason code in the recording sink for that entity, and the contract
 * is then left unchanged.
 */
using System;
using System.Collections.Generic;
using NUnit.Framework;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.ECS.Systems;
using ALRALOR.Shared.Tests.Helpers;

namespace ALRALOR.Shared.Tests.ECS
{
    [TestFixture]
    public class ContractAbandonSystemTests
    {
        /// <summary>
        /// Used as both the docked station and the contract origin; the destination is sector 2, so
        /// the two ends differ.
        /// </summary>
        private const int StationId = 1;
        /// <summary>
        /// A fixed server time stamps the location, the offer list and the contract, so no test
        /// depends on a real clock.
        /// </summary>
        private const double ServerNowMs = 1000d;

        /// <summary>
        /// The context, sink and system are rebuilt in Setup before each test, so no queued request
        /// or entity carries over between tests.
        /// </summary>
        private GameContext _context = null!;
        private RecordingClientErrorSink _sink = null!;
        private ContractAbandonSystem _system = null!;

        [SetUp]
        public void Setup()
        {
            _context = new GameContext();
            _sink = new RecordingClientErrorSink();
            _system = new ContractAbandonSystem(_sink);
        }

        [TearDown]
        public void TearDown()
        {
            // Destroys the entities this test created.
            _context.DestroyAllEntities();
        }

        /// <summary>
        /// Builds a docked player whose bay holds exactly the contract's cargo, 4 SCU in a 6 SCU
        /// bay by default. The offer list is empty unless cards are passed, so a card returned to
        /// the pool would show up as a non-empty list.
        /// </summary>
        private GameEntity CreatePlayerWithActiveContract(
            uint contractId = 42,
            string cargoTypeId = "potable_water",
            float scuTotal = 4f,
            bool inFtue = true,
            Dictionary<string, float>? bayContents = null,
            List<ContractCard>? availableCards = null)
        {
            var entity = _context.CreateEntity();
            // All wallet counters start at zero, so any increment on abandon would show as a
            // nonzero ContractsCompletedTotal.
            entity.AddWallet(creditsBalance: 0, creditsReservedDeposit: 0, contractsCompletedTotal: 0);
            entity.AddCargoHold(new CargoBay
            {
                CapacityScu = 6f,
                Contents = bayContents ?? new Dictionary<string, float> { { cargoTypeId, scuTotal } }
            });
            entity.AddLocationContext(LocationState.Docked, StationId, ServerNowMs);
            entity.AddAvailableContracts(
                SectorAddressTestFixture.Perekrestok(StationId),
                availableCards ?? new List<ContractCard>(),
                generatedAtMs: ServerNowMs,
                lastRefreshAtMs: ServerNowMs);
            entity.AddPilotIdentity("Test Pilot", Guid.NewGuid());
            if (inFtue) entity.AddIsInFtue();
            // The contract's cargo type and amount match the bay contents, so removing the
            // contract's amount leaves zero of that cargo.
            entity.AddActiveContract(
                contractId,
                "cargo",
                SectorAddressTestFixture.Perekrestok(StationId),
                SectorAddressTestFixture.Perekrestok(2),
                cargoTypeId,
                scuTotal,
                380L, 0L, 0.0, 0.0, "E", false);
            return entity;
        }

        [Test]
        public void ContractAbandon_HappyPath_AllInvariantsHold()
        {
            var player = CreatePlayerWithActiveContract();
            // Enqueueing alone changes nothing; the request takes effect only when Execute runs.
            _system.EnqueueRequest(player, 42);
            _system.Execute();

            Assert.That(_sink.CountFor(player), Is.EqualTo(0));
            Assert.That(player.cargoHold.Bay.Contents, Is.Empty, "Cargo decrement removed key via tolerance");
            Assert.That(player.availableContracts.Cards, Is.Empty, "§6.5 п.2 — карточка НЕ возвращается в пул (защита от DoS-цикла)");
            Assert.That(player.hasIsInFtue, Is.True, "§6.5 п.4 — IsInFtue остаётся");
            Assert.That(player.wallet.ContractsCompletedTotal, Is.EqualTo(0), "§6.5 п.3 — counter НЕ инкрементируется");
            Assert.That(player.hasActiveContract, Is.False);
        }

        [Test]
        public void ContractAbandon_NoActive_EmitsReason()
        {
            // The entity has no ActiveContract component, so the lookup fails whatever id is sent.
            var player = _context.CreateEntity();
            player.AddWallet(0, 0, 0);
            player.AddCargoHold(new CargoBay { CapacityScu = 6f, Contents = new Dictionary<string, float>() });
            player.AddLocationContext(LocationState.Docked, StationId, ServerNowMs);

            _system.EnqueueRequest(player, 42);
            _system.Execute();

            // LastFor may return null, so the ?. lets the assertion report a failure instead of
            // throwing.
            var err = _sink.LastFor(player);
            Assert.That(err?.Reason, Is.EqualTo(ContractReasonCodes.NoMatchingActiveContract));
            Assert.That(err?.RequestKind, Is.EqualTo(ContractReasonCodes.RequestKindAbandon));
        }

        [Test]
        public void ContractAbandon_WrongContractId_EmitsReason()
        {
            var player = CreatePlayerWithActiveContract(contractId: 42);
            // The request names contract 99 while the entity holds 42, so the ids do not match.
            _system.EnqueueRequest(player, 99);
            _system.Execute();
            Assert.That(_sink.LastFor(player)?.Reason, Is.EqualTo(ContractReasonCodes.NoMatchingActiveContract));
            Assert.That(player.activeContract.ContractId, Is.EqualTo(42u), "Original contract preserved");
        }

        [Test]
        public void ContractAbandon_CrossPlayerSenderMismatch_AffectsOnlyOwnEntity()
        {
            var playerA = CreatePlayerWithActiveContract(contractId: 42);
            // Both players hold the same contract id, so only the target entity can tell which
            // contract to remove.
            var playerB = CreatePlayerWithActiveContract(contractId: 42);

            _system.EnqueueRequest(playerA, 42);
            _system.Execute();

            Assert.That(playerA.hasActiveContract, Is.False, "Entity A's ActiveContract removed");
            Assert.That(playerB.hasActiveContract, Is.True, "Entity B's ActiveContract preserved (system used resolved entity only)");
            Assert.That(playerB.activeContract.ContractId, Is.EqualTo(42u));
        }

        [Test]
        public void ContractAbandon_DirtyMarkerSetAndEntityStateValid()
        {
            var player = CreatePlayerWithActiveContract(contractId: 42);
            _system.EnqueueRequest(player, 42);
            _system.Execute();

            Assert.That(player.hasActiveContract, Is.False);
            Assert.That(player.cargoHold.Bay.Contents.Count, Is.EqualTo(0));
            Assert.That(player.hasIsInFtue, Is.True, "FTUE preserved during Abandon");
            Assert.That(player.wallet.ContractsCompletedTotal, Is.EqualTo(0));
            Assert.That(player.hasIsPlayerSessionDirty, Is.True, "Dirty marker set for PR-5b cadence");
        }
    }
}
