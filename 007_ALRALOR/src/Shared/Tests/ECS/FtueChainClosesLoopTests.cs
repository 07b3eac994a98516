using System;
using System.Collections.Generic;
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
    /// Интеграционный тест цепочки
    /// «FTUE доска → Accept FTUE-контракта → груз в трюме → undock/redock
    /// (регенерация пула) → Deliver на станции назначения → выплата вознаграждения
    /// + снятие IsInFtue + новый регулярный пул».
    ///
    /// Покрывает старт: Аврора → Перекрёсток (potable_water 4 SCU), дальше обычный цикл
    /// steel_plate на Перекрёстке.
    /// </summary>
    [TestFixture]
    public class FtueChainClosesLoopTests
    {
        GameContext _context = null!;
        RecordingClientErrorSink _sink = null!;
        ContractGenerationSystemStub _stub = null!;
        ContractAcceptSystem _accept = null!;
        ContractCompleteSystem _complete = null!;
        AvailableContractsLifecycleSystem _lifecycle = null!;
        ContractLifecycleSystem _contracts = null!;

        [SetUp]
        public void Setup()
        {
            _context = new GameContext();
            _sink = new RecordingClientErrorSink();
            // Sector content is loaded before the resolver is built, so station ids 1 to 3 used by
            // the tests can be resolved to sector addresses.
            SectorInitializationSystem.Initialize(_context, WorldContentTestData.LoadPerekrestok(), null);
            var resolver = new SectorAddressResolver(_context);
            _contracts = new ContractLifecycleSystem(_context, resolver, _sink);
            _stub = new ContractGenerationSystemStub(
                resolver,
                ContractOfferCatalogLoader.LoadDefault(null),
                null);
            _accept = new ContractAcceptSystem(_sink, resolver, null, false, null);
            // Completion is given the same generation stub as the lifecycle system, so the pool
            // that appears after payout comes from the same source as the docking boards.
            _complete = new ContractCompleteSystem(_sink, _stub, resolver, null, null);
            _lifecycle = new AvailableContractsLifecycleSystem(_stub, resolver);
        }

        [TearDown]
        public void TearDown()
        {
            _context.DestroyAllEntities();
        }

        GameEntity SpawnPlayer(bool inFtue)
        {
            var e = _context.CreateEntity();
            e.AddWallet(0, 0, 0);
            // The capacity of 6 SCU holds one 4 SCU contract load at a time.
            e.AddCargoHold(new CargoBay { CapacityScu = 6f, Contents = new Dictionary<string, float>() });
            e.AddLocationContext(LocationState.InFlight, 0, 0.0);
            e.AddPilotIdentity("Test Pilot", Guid.NewGuid());
            if (inFtue)
                e.AddIsInFtue();
            return e;
        }

        void Dock(GameEntity e, int stationId, double serverNowMs)
        {
            // Location state is set before the contract and board systems are notified, because
            // both read the docked station and entry time from it.
            DockingTrigger.SetState(e, LocationState.Docked, stationId, serverNowMs);
            _contracts.OnDocked(e, serverNowMs);
            _lifecycle.OnLocationStateChanged(e, serverNowMs);
        }

        void Undock(GameEntity e, double serverNowMs)
        {
            DockingTrigger.SetState(e, LocationState.InFlight, 0, serverNowMs);
            _lifecycle.OnLocationStateChanged(e, serverNowMs);
        }

        void Accept(GameEntity e, uint contractId, int stationId)
        {
            _accept.EnqueueRequest(e, contractId, stationId, e.locationContext.EnteredStateAtMs);
            _accept.Execute();
        }

        void Deliver(GameEntity e, uint contractId, double serverNowMs)
        {
            _complete.EnqueueRequest(e, contractId, serverNowMs);
            _complete.Execute();
        }

        /// <summary>
        /// Полный цикл учебной цепочки: единственная учебная карточка на Авроре
        /// (potable_water, цель Перекрёсток), сдача даёт +380 ₢ и снимает IsInFtue,
        /// после сдачи — регулярный пул steel_plate на станции назначения.
        /// </summary>
        [Test]
        public void FtueChain_AuroraToTiangong_ClosesLoop()
        {
            var player = SpawnPlayer(inFtue: true);

            // 1. Первая стыковка на Авроре (станция Id=1) → FTUE-доска: ровно одна карточка.
            Dock(player, stationId: 1, serverNowMs: 1000.0);

            Assert.That(player.hasAvailableContracts, Is.True);
            Assert.That(player.availableContracts.Cards.Count, Is.EqualTo(1), "FTUE-эксклюзив: одна карточка");
            var ftueCard = player.availableContracts.Cards[0];
            Assert.That(ftueCard.IsFtueStarter, Is.True);
            Assert.That(ftueCard.CargoTypeId, Is.EqualTo("potable_water"));
            Assert.That(ftueCard.Destination, Is.EqualTo(SectorAddressTestFixture.Perekrestok(2)));
            var ftueId = ftueCard.ContractId;

            // 2. Accept учебного контракта в Авроре: Active, груз в трюме, кредитов нет.
            Accept(player, ftueId, stationId: 1);
            Assert.That(_sink.CountFor(player), Is.EqualTo(0), "Accept без ClientError");
            Assert.That(player.hasActiveContract, Is.True);
            Assert.That(player.activeContract.ContractId, Is.EqualTo(ftueId));
            Assert.That(player.cargoHold.Bay.Contents["potable_water"], Is.EqualTo(4.0f).Within(1e-6f));
            Assert.That(player.wallet.CreditsBalance, Is.EqualTo(0L));

            // 3. Undock + Dock на станции назначения: доска подавлена до сдачи.
            Undock(player, serverNowMs: 2000.0);
            // Undocking must drop the board entirely; a board left over from the origin station
            // would let the player accept offers from a station they are no longer at.
            Assert.That(player.hasAvailableContracts, Is.False, "Undocking снял пул");

            Dock(player, stationId: 2, serverNowMs: 3000.0);
            // While an active delivery targets this station, docking shows no board until the
            // delivery is paid out, so the player cannot take a second contract on top of the one
            // being delivered.
            Assert.That(player.hasAvailableContracts, Is.False,
                "early-defer §6.4 ветка 1: FTUE-доставка на destination подавляет orders screen");
            Assert.That(player.hasActiveContract, Is.True, "контракт активен в перелёте");

            // 4. Deliver на станции назначения (Перекрёсток, id=2): награда + выгрузка + FTUE снят.
            Deliver(player, ftueId, serverNowMs: 3000.0);
            Assert.That(_sink.CountFor(player), Is.EqualTo(0), "Deliver без ClientError");
            Assert.That(player.hasActiveContract, Is.False, "контракт завершён");
            Assert.That(player.wallet.CreditsBalance, Is.EqualTo(380L), "reward начислен (0 → 380)");
            Assert.That(player.wallet.ContractsCompletedTotal, Is.EqualTo(1));
            Assert.That(player.hasIsInFtue, Is.False, "FTUE снят при первой сдаче");
            Assert.That(player.cargoHold.Bay.Contents, Is.Empty, "груз выгружен");

            // 5. Регулярный пул на станции назначения.
            Assert.That(player.hasAvailableContracts, Is.True, "новый регулярный пул после сдачи");
            Assert.That(player.availableContracts.Station, Is.EqualTo(SectorAddressTestFixture.Perekrestok(2)));
            var pool = player.availableContracts.Cards;
            Assert.That(pool.Count, Is.EqualTo(2), "регулярный пул Тяньгуна непуст");
            Assert.That(pool.All(c => c.CargoTypeId == "steel_plate"), Is.True);
            // Zero is excluded because it would be indistinguishable from an unset id, and reuse
            // of the tutorial id would let an old request match a new card.
            Assert.That(pool.All(c => c.ContractId != 0u && c.ContractId != ftueId), Is.True,
                "id регулярного пула ненулевые и отличны от FTUE-id");

            // 6. Регулярный контракт принимается.
            var regular = pool[0];
            Accept(player, regular.ContractId, stationId: 2);
            Assert.That(_sink.CountFor(player), Is.EqualTo(0), "второй Accept без ClientError");
            Assert.That(player.hasActiveContract, Is.True, "второй контракт принят");
            Assert.That(player.activeContract.CargoTypeId, Is.EqualTo("steel_plate"));
            // The hold capacity of 6 SCU fits one 4 SCU load but not two, so this check also
            // relies on the tutorial water having been fully unloaded on delivery.
            Assert.That(player.cargoHold.Bay.Contents["steel_plate"], Is.EqualTo(4.0f).Within(1e-6f));
        }

        [Test]
        public void FtueAurora_FirstDockingTutorialOnly_AfterUndockRepeatedDockingAddsRegular()
        {
            var player = SpawnPlayer(inFtue: true);

            Dock(player, stationId: 1, serverNowMs: 1000.0);
            Assert.That(player.availableContracts.Cards.Single().IsFtueStarter, Is.True, "первая стыковка — только учебная карточка");

            Undock(player, serverNowMs: 2000.0);
            // Redocking at the same station with the tutorial still pending keeps exactly one
            // tutorial card and adds regular offers next to it; only the very first docking shows
            // the tutorial card alone.
            Dock(player, stationId: 1, serverNowMs: 3000.0);

            var cards = player.availableContracts.Cards;
            Assert.Multiple(() =>
            {
                Assert.That(cards.Count(card => card.IsFtueStarter), Is.EqualTo(1), "учебная карточка одна");
                Assert.That(cards.Count(card => !card.IsFtueStarter), Is.GreaterThan(0), "повторная стыковка — и обычные заказы");
            });
        }

        /// <summary>
        /// Игрок с меткой обучения берёт обычный заказ вне Авроры и сдаёт его:
        /// обычная ветка выплаты снимает метку, после выплаты — обычная доска без
        /// учебной карточки, и при следующей стыковке на Авроре учебной карточки тоже нет.
        /// </summary>
        [Test]
        public void FtuePlayer_DeliversRegularContractOffPath_LabelClears_AuroraHasNoTutorialCard()
        {
            var player = SpawnPlayer(inFtue: true);

            // 1. Первая стыковка на станции id=3: выбираем обычный заказ на Перекрёсток.
            Dock(player, stationId: 3, serverNowMs: 1000.0);
            // Single fails the test if the board at station 3 has no card, or more than one card,
            // bound for the Perekrestok address with index 1, which keeps this precondition
            // unambiguous.
            var regular = player.availableContracts.Cards.Single(card => card.Destination == SectorAddressTestFixture.Perekrestok(1));
            Assert.That(regular.IsFtueStarter, Is.False, "предусловие: вне Авроры обычный заказ");

            // 2. Accept обычного контракта. Метка остаётся.
            Accept(player, regular.ContractId, stationId: 3);
            Assert.That(player.hasActiveContract, Is.True, "игрок с меткой принимает обычный заказ");

            // 3. Undock/Dock на станции назначения: до выплаты доска снята.
            Undock(player, serverNowMs: 2000.0);
            // Station 1 is the destination of the chosen order here, so the board stays suppressed
            // exactly as on the tutorial path until payout.
            Dock(player, stationId: 1, serverNowMs: 3000.0);
            Assert.That(player.hasAvailableContracts, Is.False,
                "до выплаты доска на станции назначения снята");

            // 4. Сдача на станции назначения — обычная ветка выплаты.
            Deliver(player, regular.ContractId, serverNowMs: 3000.0);
            Assert.Multiple(() =>
            {
                Assert.That(_sink.CountFor(player), Is.EqualTo(0), "сдача без отказов");
                // Payout of any contract clears the tutorial flag, not only payout of the tutorial
                // card.
                Assert.That(player.hasIsInFtue, Is.False, "сдача обычного заказа снимает метку обучения");
                Assert.That(player.availableContracts.Cards, Is.Not.Empty, "после выплаты — обычная доска");
                Assert.That(player.availableContracts.Cards.Any(card => card.IsFtueStarter), Is.False,
                    "учебной карточки на Авроре нет");
            });

            // 5. Повторная стыковка на Авроре: учебная карточка не возникает.
            Undock(player, serverNowMs: 4000.0);
            Dock(player, stationId: 1, serverNowMs: 5000.0);
            // With the flag cleared, Aurora no longer produces a tutorial card on later dockings.
            Assert.That(player.availableContracts.Cards.Any(card => card.IsFtueStarter), Is.False,
                "и при следующей стыковке учебной карточки нет");
        }

        /// <summary>
        /// Stale-id Accept после регенерации пула: ContractId меняется после Dock,
        /// Accept с устаревшим ContractId возвращает contract_not_found, а не исключение.
        /// </summary>
        [Test]
        public void FtueChain_AcceptStaleId_AfterPoolRegeneration_ContractNotFound_NoThrow()
        {
            // The player starts without the tutorial flag, so both boards are regular pools and
            // the first card is a regular offer rather than the single tutorial card.
            var player = SpawnPlayer(inFtue: false);

            // Первый Dock на Перекрёстке (id=2): генерируем стартовый пул, запоминаем stale-id.
            Dock(player, stationId: 2, serverNowMs: 1000.0);
            var staleId = player.availableContracts.Cards[0].ContractId;

            // Undock + второй Dock на той же станции → новые ContractIds.
            Undock(player, serverNowMs: 2000.0);
            // A later timestamp than the first docking is used so the regenerated pool is a
            // distinct generation; the test relies on its ids all differing from the remembered
            // one.
            Dock(player, stationId: 2, serverNowMs: 9000.0);
            var freshIds = player.availableContracts.Cards.Select(c => c.ContractId).ToList();
            Assert.That(freshIds, Has.None.EqualTo(staleId), "регенерация дала другие id");

            Assert.DoesNotThrow(() =>
            {
                // The timestamp matches the second docking, so the only stale part of this request
                // is the contract id; the rejection must come from the id lookup alone.
                _accept.EnqueueRequest(player, staleId, 2, 9000.0);
                _accept.Execute();
            });

            var err = _sink.LastFor(player);
            // The null-conditional reads let a missing error fail as an assertion mismatch instead
            // of a null reference exception.
            Assert.That(err?.Reason, Is.EqualTo(ContractReasonCodes.ContractNotFound));
            Assert.That(err?.RequestKind, Is.EqualTo(ContractReasonCodes.RequestKindAccept));
            Assert.That(player.hasActiveContract, Is.False, "stale Accept не создал контракт");
        }

        /// <summary>
        /// Deliver на неверной станции: сервер отказывает, кредиты не начислены,
        /// контракт остался Active, метка обучения не снята.
        /// </summary>
        [Test]
        public void FtueChain_DeliverAtWrongStation_WrongDestination_NoCredit()
        {
            var player = SpawnPlayer(inFtue: true);

            // Первый Dock + Accept FTUE на Авроре.
            Dock(player, stationId: 1, serverNowMs: 1000.0);
            var uid = player.availableContracts.Cards[0].ContractId;
            Accept(player, uid, stationId: 1);
            Assert.That(player.hasActiveContract, Is.True);

            // Undock + Dock НЕ на станции назначения (id=3).
            Undock(player, serverNowMs: 2000.0);
            // Station 3 is not the tutorial destination; delivery here must fail the destination
            // check.
            Dock(player, stationId: 3, serverNowMs: 3000.0);
            // Deliver на неверной станции: остался Active, кредитов нет.
            Deliver(player, uid, serverNowMs: 3000.0);
            var err = _sink.LastFor(player);
            // The reason is compared as a literal rather than through the reason code constants
            // used elsewhere in this fixture.
            Assert.That(err?.Reason, Is.EqualTo("contract_not_delivered"));
            Assert.That(err?.RequestKind, Is.EqualTo(ContractReasonCodes.RequestKindDeliver));
            Assert.That(player.wallet.CreditsBalance, Is.EqualTo(0L), "без начисления при wrong_destination");
            Assert.That(player.wallet.ContractsCompletedTotal, Is.EqualTo(0));
            Assert.That(player.hasActiveContract, Is.True, "контракт не завершён");
            // A failed delivery must leave every side effect unapplied: no credits, no completion
            // count, contract still active and the tutorial flag kept.
            Assert.That(player.hasIsInFtue, Is.True, "FTUE не снят (сдача не прошла)");
        }
    }
}
