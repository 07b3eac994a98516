namespace ALRALOR.Shared.Tests.Helpers
{
    using ALRALOR.Shared.Config;
    using ALRALOR.Shared.ECS;
    using ALRALOR.Shared.ECS.Components;

    /// <summary>
    /// Адресные канон-константы идентификатора сектора для тестов учёта секторной границы.
    /// </summary>
    public static class SectorAddressTestFixture
    {
        /// <summary>Идентификатор сектора Перекрёстка (канон-константа 1).</summary>
        public const int PerekrestokSectorId = 1;

        /// <summary>Идентификатор сектора Тяня (канон-константа 3).</summary>
        public const int TianyaSectorId = 3;

        /// <summary>Идентификатор сектора мира Мостового.</summary>
        public const int BridgeportSectorId = 4;

        /// <summary>
        /// Резольвер, готовый к использованию: создаёт тестовый сектор с заданным идентификатором, если
        /// в контексте ещё нет ни одного конфига сектора.
        /// </summary>
        public static SectorAddressResolver WithSector(GameContext context, int sectorId = PerekrestokSectorId)
        {
            // A sector is created only when the context has none; an existing sector config is
            // kept and the sectorId argument is then ignored.
            if (context.GetEntities(GameMatcher.SectorConfig).Length == 0)
            {
                // Collision radius 100000 and fade start 10000 keep test ships well inside the
                // soft boundary.
                context.CreateEntity().AddSectorConfig(
                    sectorId,
                    $"TestSector{sectorId}",
                    radius_m: 100000f,
                    BoundaryMode.RadialSoft,
                    boundaryActivationDistance_m: 10000f,
                    boundaryMaxReturnAccel_mps2: 200f,
                    boundaryCurveExponent: 2.0f);
            }

            // The resolver is built after the sector config exists, so it always has at least one
            // sector to resolve against.
            return new SectorAddressResolver(context);
        }

        /// <summary>Адрес станции Перекрёстка по ID из <see cref="Shared.Config.StationIds.Perekrestok"/>.</summary>
        public static StationAddress Perekrestok(int stationId) => new StationAddress(PerekrestokSectorId, stationId);

        /// <summary>Адрес станции Тяня по ID из <see cref="Shared.Config.StationIds.Tianya"/>.</summary>
        public static StationAddress Tianya(int stationId) => new StationAddress(TianyaSectorId, stationId);

        /// <summary>Адрес станции сектора мира Мостового по канон-константе <see cref="BridgeportSectorId"/>.</summary>
        public static StationAddress Bridgeport(int stationId) => new StationAddress(BridgeportSectorId, stationId);
    }
}
