/*
 * Builds galaxy and sector configurations in memory for tests. The twin manifest lists sectors 1
 * and 2 as enabled and sector 3 as disabled. Each sector config starts from the Perekrestok
 * content, with its first jump point pointed at another sector. TwinSectorConfigs pairs sectors 1
 * and 2 so that each one's first jump point leads to jump point 1 of the other. Wreck then marks a
 * chosen jump point of a config as wrecked and inactive.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ALRALOR.Shared.Config;

namespace ALRALOR.Shared.Tests.Helpers
{
    /// <summary>
    /// Общие наборы данных для Шаг 5.2 (в т.ч. SectorTransitionTests и ServerIntegrationTests).
    /// </summary>
    internal static class GalaxyTestFixtures
    {
        internal const string TwinRegionNameRu = "Тест-двойка";
        internal const string TwinSector1NameRu = "Тест-альфа";
        internal const string TwinSector2NameRu = "Тест-бета";
        internal const string TwinSector3NameRu = "Тест-гамма";

        /// <summary>Манифест с двумя активными и одним отключённым (вариант B).</summary>
        internal static GalaxyConfig TwinManifest(int startSectorId = 1)
        {
            // Each call builds a new config object. startSectorId is not validated here, so a test
            // can even point the start at the disabled sector 3.
            return new GalaxyConfig
            {
                SchemaVersion = 1,
                GalaxyId = "test-twin",
                NameByLocale = new Dictionary<string, string> { ["ru"] = TwinRegionNameRu },
                NativeLocale = "ru",
                StartSectorId = startSectorId,
                Sectors = new[]
                {
                    new GalaxySectorEntry
                    {
                        // Ids 1 and 2 match the keys returned by TwinSectorConfigs; sector 3 gets
                        // no sector config there.
                        SectorId = 1,
                        File = "sectors/twin-alpha.json",
                        Enabled = true,
                        NameByLocale = new Dictionary<string, string> { ["ru"] = TwinSector1NameRu },
                        NativeLocale = "ru",
                    },
                    new GalaxySectorEntry
                    {
                        SectorId = 2,
                        File = "sectors/twin-beta.json",
                        Enabled = true,
                        NameByLocale = new Dictionary<string, string> { ["ru"] = TwinSector2NameRu },
                        NativeLocale = "ru",
                    },
                    new GalaxySectorEntry
                    {
                        SectorId = 3,
                        File = "sectors/twin-gamma.json",
                        Enabled = false,
                        NameByLocale = new Dictionary<string, string> { ["ru"] = TwinSector3NameRu },
                        NativeLocale = "ru",
                    },
                },
            };
        }

        internal static LocationConfig TwinSector(int sectorId = 1, int jp1DestSectorId = 2, int jp1DestJumpPointId = 1)
        {
            // Starts from the Perekrestok content, drops its asteroid field and renames the
            // sector: for example, sectorId 2 gives "Twin 2".
            LocationConfig c = WorldContentTestData.LoadPerekrestok();
            c.AsteroidField = null;
            c.Sector.SectorId = sectorId;
            c.Sector.Name = $"Twin {sectorId}";
            // JP#1 — выход через jump-точку; остальные JP остаются как в Перекрестке (для расчёта пути).
            c.Sector.JumpPoints[0].DestinationSectorIdOrNull = jp1DestSectorId;
            // Only index 0 is changed, so JumpPoints must hold at least one entry. With the
            // defaults, sector 1's first jump point targets jump point 1 in sector 2.
            c.Sector.JumpPoints[0].DestinationJumpPointIdOrNull = jp1DestJumpPointId;
            return c;
        }

        internal static Dictionary<int, LocationConfig> TwinSectorConfigs()
        {
            // Sector 1 JP#1 leads to sector 2 JP#1 and back again, so a ship can cross between the
            // two enabled sectors in either direction.
            return new Dictionary<int, LocationConfig>
            {
                [1] = TwinSector(1, 2, 1),
                [2] = TwinSector(2, 1, 1),
            };
        }

        /// <summary>
        /// Built under the test output directory, so twin.json must be present in
        /// Tests/Fixtures/galaxy next to the built test assembly.
        /// </summary>
        internal static string FixtureManifestPath => Path.Combine(AppContext.BaseDirectory, "Tests", "Fixtures", "galaxy", "twin.json");

        internal static void Wreck(LocationConfig config, int jpIndex = 0)
        {
            // Changes the given config in place. The default index 0 is the jump point that
            // TwinSector rewires; an index out of range throws.
            JumpPointData jp = config.Sector.JumpPoints[jpIndex];
            jp.Condition = GateCondition.wrecked;
            jp.IsActive = false;
        }
    }
}
