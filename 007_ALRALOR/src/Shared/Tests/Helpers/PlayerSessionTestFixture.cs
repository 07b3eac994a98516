namespace ALRALOR.Shared.Tests.Helpers
{
    using System;
    using System.Collections.Generic;
    using Entitas;
    using ALRALOR.Shared.ECS;
    using ALRALOR.Shared.ECS.Components;
    using ALRALOR.Shared.Ships;

    /// <summary>
    /// Тестовая фикстура серверных структурных хендлеров сессии игрока.
    /// </summary>
    public static class PlayerSessionTestFixture
    {
        /// <summary>Эталонный трюм Стрижа для тестов вместимости.</summary>
        public const float StrizhBayCapacityScu = 6;

        /// <summary>Конфиг «Стрижа» с заданной вместимостью трюма.</summary>
        public static ShipConfig CreateStrizhConfig(float bayCapacityScu = StrizhBayCapacityScu)
        {
            // The 6 SCU default matches the cargo hold that CreateDockedPlayerWithCards gives
            // docked players.
            var config = TestShipConfigFactory.CreateTestShip(
                "strizh",
                "Strizh",
                dryMass_t: 55f,
                forwardAccel_mps2: 80f,
                reverseAccel_mps2: 40f,
                lateralAccel_mps2: 60f,
                maxCargoMass_t: 10f,
                yawAccel_dps2: 200f,
                yawSpeedMax_dps: 80f,
                angularStopTime_s: 0.5f,
                length_m: 18f,
                width_m: 13f);
            // Only bay capacity varies per test; the other stats stay fixed so capacity tests
            // differ in one value.
            config.Hull.BayCapacityScu = bayCapacityScu;
            return config;
        }

        /// <summary>Голая player-сущность без модуля сессии — опциональные структурные хендлеры должны пропускаться.</summary>
        public static GameEntity CreateBarePlayerEntity(GameContext context)
            => context.CreateEntity();

        /// <summary>
        /// Player-сущность, пристыкованная к станции: кошелёк с заданным балансом, грузовой отсек на 6 SCU,
        /// кэш каталога станции с переданными карточками, личность игрока.
        /// Флаг FTUE выставляется по <paramref name="inFtue"/>.
        /// </summary>
        /// <param name="context">Игровой контекст тестового сервера.</param>
        /// <param name="station">Станция, к которой пристыкован игрок; ключ каталога карточек.</param>
        /// <param name="cards">Карточки каталога станции.</param>
        /// <param name="inFtue">Игрок в FTUE (драйвер стартового сценария) или уже после него.</param>
        /// <param name="serverNowMs">Момент захода: передаётся в контекст локации и кэш каталога.</param>
        /// <param name="credits">Стартовый баланс, если тест его задаёт.</param>
        /// <param name="bayContents">Содержимое грузового отсека по идентификатору груза.</param>
        public static GameEntity CreateDockedPlayerWithCards(
            GameContext context,
            StationAddress station,
            List<ContractCard> cards,
            bool inFtue = true,
            double serverNowMs = 1000.0,
            long credits = 0,
            Dictionary<string, float> bayContents = null)
        {
            var e = context.CreateEntity();
            e.AddWallet(credits, 0, 0);
            // Capacity here is a fixed 6 SCU and does not follow CreateStrizhConfig; a null
            // bayContents gets a fresh empty dictionary, so callers never share one hold.
            e.AddCargoHold(new CargoBay { CapacityScu = 6f, Contents = bayContents ?? new Dictionary<string, float>() });
            // The location context keys on station.StationId alone, while the contract cache keeps
            // the full sector-and-station address.
            e.AddLocationContext(LocationState.Docked, station.StationId, serverNowMs);
            // The same serverNowMs is passed for both timestamps of the catalog cache, so the
            // cards count as fetched at the moment of docking.
            e.AddAvailableContracts(station, cards, serverNowMs, serverNowMs);
            // A new Guid per call keeps two test pilots distinct even though they share the
            // display name.
            e.AddPilotIdentity("Test Pilot", System.Guid.NewGuid());
            // IsInFtue is added only when requested; with inFtue false the entity has no flag at
            // all rather than a false one.
            if (inFtue)
            {
                e.AddIsInFtue();
            }

            return e;
        }

        /// <summary>
        /// Карточка стартового FTUE-рейса: вода 4 SCU, награда 380, без залога и без блокировки по классу.
        /// </summary>
        /// <param name="contractId">ID карточки в каталоге.</param>
        /// <param name="deadlineGameTimeS">Дедлайн FTUE-карточки в секундах игрового времени.</param>
        /// <param name="origin">Адрес клиента, по умолчанию сектор 1 / станция 1.</param>
        /// <param name="destination">Адрес получателя, по умолчанию сектор 1 / станция 2.</param>
        public static ContractCard MakeFtueStarterCard(
            uint contractId = 42u,
            StationAddress? origin = null,
            StationAddress? destination = null,
            double deadlineGameTimeS = 901.0)
            => new ContractCard
            {
                ContractId = contractId,
                Type = "cargo",
                Origin = origin ?? SectorAddressTestFixture.Perekrestok(1),
                Destination = destination ?? SectorAddressTestFixture.Perekrestok(2),
                CargoTypeId = "potable_water",
                ScuTotal = 4f,
                Reward = 380,
                Deposit = 0,
                DeadlineGameTimeS = deadlineGameTimeS,
                Level = "E",
                IsClassLocked = false,
                IsFtueStarter = true,
                AuthorName = "Test Author",
            };
    }
}
