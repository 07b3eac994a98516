/*
 * Checks that a station address still waiting for restoration is left out of the runtime station
 * directory's snapshot for every owner, and appears exactly once for each owner after the station
 * is materialized. The test builds twin sector configs, a restoration catalog and a world manager,
 * then queries the directory before and after materialization.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Entitas;
using NUnit.Framework;
using ALRALOR.Server;
using ALRALOR.Server.Network;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.ECS.Systems;
using ALRALOR.Shared.Personal;
using ALRALOR.Shared.Restoration;
using ALRALOR.Shared.Tests.Helpers;

namespace ALRALOR.Shared.Tests.Server
{
    [TestFixture]
    public class WorldDirectoryPrivacyTests
    {
        [Test]
        public void PendingStationAddress_IsAbsentForBothOwners_UntilActualMaterialization()
        {
            var configs = GalaxyTestFixtures.TwinSectorConfigs();
            // Clearing every sector's restoration objects leaves object 901 as the only one, so no
            // other pending station can skew the results.
            foreach (var config in configs.Values)
                config.Sector.RestorationObjects = Array.Empty<RestorationObjectData>();

            var station = configs[2].Sector.Stations[1];
            // Object 901 is tied to "station:2:2" at the second station's position in sector 2,
            // which makes that station pending.
            configs[2].Sector.RestorationObjects = new[]
            {
                RestorationTestData.ObjectData(901, "remote_logistics_station", "station:2:2", RestorationObjectKind.Station,
                    false, 0, station.Position, 5000f, Array.Empty<ProjectRequirementData>())
            };

            // The catalog is built after the override so that it contains object 901.
            var catalog = RestorationCatalog.Build(configs.Values.Select(config => config.Sector));
            var worlds = new GameWorldManager(GalaxyTestFixtures.TwinManifest(1), configs, 1f / 30f, false, false,
                Array.Empty<WorldObjectKey>(), null, null, null);
            try
            {
                var directory = new RuntimeStationDirectory(worlds.StartWorld, worlds, catalog);

                var knownOwner = worlds.StartWorld.Context.CreateEntity();
                // knownOwner holds a project for object 901 and otherOwner holds none, so both
                // cases are covered.
                knownOwner.AddRestorationProjects(new List<RestorationProjectEntry>
                {
                    RestorationTestData.PlayerEntry(901, "remote_logistics_station", RestorationObjectKind.Station, 2,
                        Array.Empty<RestorationRequirementEntry>())
                }, 901);
                var otherOwner = worlds.StartWorld.Context.CreateEntity();

                // This precondition keeps the first loop from passing just because the station
                // never existed.
                Assert.That(worlds.Worlds[2].Context.GetEntities(GameMatcher.StationConfig)
                    .Single(entity => entity.stationConfig.Id == 2).stationConfig.IsRestorationPending, Is.True);

                foreach (var owner in new[] { knownOwner, otherOwner })
                {
                    Assert.That(directory.CreateSnapshot(owner).Stations.Any(entry => entry.SectorId == 2 && entry.StationId == 2),
                        Is.False, "Pending адрес не становится рабочей станцией даже при известном проекте.");
                }

                Assert.That(SectorInitializationSystem.MaterializeStation(worlds.Worlds[2].Context, station), Is.True);

                foreach (var owner in new[] { knownOwner, otherOwner })
                {
                    // Counting exactly one entry also rules out a duplicate entry after
                    // materialization.
                    Assert.That(directory.CreateSnapshot(owner).Stations.Count(entry => entry.SectorId == 2 && entry.StationId == 2),
                        Is.EqualTo(1), "Рабочий адрес публикуется обоим владельцам до посещения сектора.");
                }
            }
            finally
            {
                // TearDown sits in finally so that the worlds are released even when an assertion
                // fails.
                worlds.TearDown();
            }
        }
    }
}
