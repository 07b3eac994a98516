/*
 * Tests the Перекрёсток asteroid field at three levels: the authored config, the world GameWorld
 * builds from it, and the per-player snapshot EntitySerializer filters from that world. Each world
 * test loads the config, builds a GameWorld, and keeps only entities whose hasAsteroid flag is
 * set. It then checks counts, placement, velocity, or clearance from a player created afterwards.
 * The last test skips GameWorld and calls AsteroidFactory.GenerateField on a bare GameContext with
 * a cluster-free location, so the uniform fallback path is covered too.
 */
using System.Linq;
using NUnit.Framework;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.ECS.Serialization;
using ALRALOR.Shared.Math;

namespace ALRALOR.Shared.Tests.ECS
{
    /// <summary>
    /// Asteroids of the Перекрёсток sector. perekrestok.json authors the field
    /// as two clusters (Аврора + металлическое поле) that together hold 42
    /// static 5-50 m objects at 2500 kg/m³. A field without clusters
    /// (Clusters == null) keeps the uniform-over-box placement.
    /// The field is seeded, so asteroid positions are the same on every run.
    /// </summary>
    [TestFixture]
    public class SectorPerekrestokAsteroidTests
    {
        // Cluster centers and radii mirror perekrestok.json;
        // a drift in the json breaks the tests.
        private static readonly Vector2 AuroraCenter = DesignMap.Km(4, 16);
        /// <summary>
        /// The two cluster counts are 18 + 24 = 42, which must equal TotalCount; the sum test below
        /// checks this split against the json.
        /// </summary>
        private static readonly Vector2 BeltCenter = DesignMap.Km(-4.5, 3);
        private const float AuroraRadius = 2400f;
        private const int AuroraCount = 18;
        private const float BeltRadius = 4300f;
        private const int BeltCount = 24;
        private const int TotalCount = 42;
        private const float SpawnZoneRadius = 1500f;
        // max asteroid radius; the exclusion margin (SpawnZone + MaxRadius)
        // guarantees no asteroid SURFACE reaches the zone
        private const float MaxRadius = 50f;
        private const float SpawnExclusionBuffer = 50f;
        /// <summary>
        /// The surface rule needs centres at least 1550 m from the Aurora centre; the extra 50 m
        /// buffer gives 1600. Combined with AuroraRadius 2400, every Aurora asteroid centre must
        /// fall in the ring from 1600 to 2401 m.
        /// </summary>
        private const float SpawnExclusionRadius = SpawnZoneRadius + MaxRadius + SpawnExclusionBuffer; // == 1600

        [Test]
        public void SectorPerekrestok_AsteroidField_HasTwoClusters_Summing42()
        {
            var config = WorldContentTestData.LoadPerekrestok();
            Assert.That(config.AsteroidField, Is.Not.Null, "AsteroidField должен быть задан (root cause U2-a273)");
            Assert.That(config.AsteroidField!.Clusters, Is.Not.Null, "Clusters должны быть заданы");
            Assert.That(config.AsteroidField.Clusters!.Count, Is.EqualTo(2), "Два кластера: Аврора + металлическое поле");

            // Sums the authored per-cluster counts from config, not the generated entities; the
            // spawned total is checked separately in the GameWorld test.
            var totalFromClusters = config.AsteroidField.Clusters!.Sum(c => c.Count);
            Assert.That(totalFromClusters, Is.EqualTo(TotalCount), "Суммарный Count кластеров == 42");

            // The index order is part of the contract: cluster 0 is Aurora and cluster 1 is the
            // belt. Swapping them in the json fails these asserts, and the cap test also mutates
            // Clusters[0].
            var aurora = config.AsteroidField.Clusters[0];
            Assert.That(aurora.Center.X, Is.EqualTo(AuroraCenter.X).Within(0.01f));
            Assert.That(aurora.Center.Y, Is.EqualTo(AuroraCenter.Y).Within(0.01f));
            Assert.That(aurora.Radius_m, Is.EqualTo(AuroraRadius).Within(0.01f));
            Assert.That(aurora.Count, Is.EqualTo(AuroraCount));

            var belt = config.AsteroidField.Clusters[1];
            Assert.That(belt.Center.X, Is.EqualTo(BeltCenter.X).Within(0.01f));
            Assert.That(belt.Center.Y, Is.EqualTo(BeltCenter.Y).Within(0.01f));
            Assert.That(belt.Radius_m, Is.EqualTo(BeltRadius).Within(0.01f));
            Assert.That(belt.Count, Is.EqualTo(BeltCount));
        }

        [Test]
        public void SectorPerekrestok_AsteroidField_ParamsMatchSpec()
        {
            var config = WorldContentTestData.LoadPerekrestok();
            var field = config.AsteroidField!;

            // Exact float equality works here because 5, 50 and 2500 are exactly representable; no
            // tolerance is needed.
            Assert.That(field.MinRadius_m, Is.EqualTo(5.0f));
            Assert.That(field.MaxRadius_m, Is.EqualTo(50.0f));
            Assert.That(field.Density_kgm3, Is.EqualTo(2500.0f));
            // Статичные: MaxSpeed=0 — инвариант spawn-safety
            Assert.That(field.MinSpeed_mps, Is.EqualTo(0.0f), "Статичное поле: MinSpeed=0");
            Assert.That(field.MaxSpeed_mps, Is.EqualTo(0.0f), "Статичное поле: MaxSpeed=0 (spawn-safety инвариант)");
            Assert.That(field.MedianSpeed_mps, Is.EqualTo(0.0f), "Статичное поле: MedianSpeed=0");
            // A fixed seed is what lets the determinism test compare two independently built
            // worlds position by position.
            Assert.That(field.Seed, Is.EqualTo(42), "Seed совпадает с лорной зоной §5.4");
        }

        [Test]
        public void GameWorld_SectorPerekrestok_SpawnsExactly42Asteroids()
        {
            // Exclusion только сдвигает позицию (re-roll), а не удаляет
            // астероид — Count=42 гарантирован генератором, а не совпадением сида.
            var world = new GameWorld(WorldContentTestData.LoadPerekrestok());
            // Only entities with the asteroid component are counted, so players or other world
            // entities never affect the total.
            var asteroids = world.GetAllEntities().Where(e => e.hasAsteroid).ToArray();
            Assert.That(
                asteroids.Length,
                Is.EqualTo(TotalCount),
                "Exclusion только сдвигает позицию (re-roll), а не удаляет астероид");
        }

        [Test]
        public void GameWorld_SectorPerekrestok_EveryAsteroidInsideACluster()
        {
            // Центр каждого астероида лежит внутри круга одного из кластеров.
            var world = new GameWorld(WorldContentTestData.LoadPerekrestok());
            foreach (var a in world.GetAllEntities().Where(e => e.hasAsteroid).ToArray())
            {
                var p = a.transform2D.Position;
                // The 1 m slack absorbs float rounding for asteroids generated right at the
                // cluster edge. For example, a centre 2400.5 m from Aurora still passes.
                var inAurora = (p - AuroraCenter).Magnitude <= (AuroraRadius + 1f);
                // An asteroid passes if it lies in either circle; the test does not check which
                // cluster produced it.
                var inBelt = (p - BeltCenter).Magnitude <= (BeltRadius + 1f);
                Assert.That(
                    inAurora || inBelt,
                    Is.True,
                    $"Астероид на {p.X:F0},{p.Y:F0} вне обоих кластеров (локализация нарушена)");
            }
        }

        [Test]
        public void GameWorld_SectorPerekrestok_NoAsteroidInsideSpawnExclusion()
        {
            // The 1 m eps lets a centre land at, say, 1599.4 m from Aurora, which is rounding at
            // the 1600 m boundary, without failing.
            const float eps = 1f;
            var world = new GameWorld(WorldContentTestData.LoadPerekrestok());
            foreach (var a in world.GetAllEntities().Where(e => e.hasAsteroid).ToArray())
            {
                // Тестируется ЦЕНТР астероида (инвариант сгенерированной геометрии).
                var dist = (a.transform2D.Position - AuroraCenter).Magnitude;
                Assert.That(
                    dist,
                    Is.GreaterThanOrEqualTo(SpawnExclusionRadius - eps),
                    $"Центр астероида на {dist:F0} м от Авроры — внутри exclusion-margin ({SpawnExclusionRadius:F0} м)");
            }
        }

        [Test]
        [TestCase(0u)]
        [TestCase(1u)]
        [TestCase(2u)]
        [TestCase(3u)]
        [TestCase(4u)]
        public void GameWorld_SectorPerekrestok_PlayerSpawnsClearOfAsteroids(uint clientId)
        {
            var world = new GameWorld(WorldContentTestData.LoadPerekrestok());
            // The player is created after the field already exists, so this checks that spawn
            // placement avoids asteroids already generated, for each of the five client ids.
            var player = world.CreatePlayerEntity(clientId);
            var playerPos = player.transform2D.Position;
            var playerRadius = player.shipConfig.Config.Geometry.CollisionRadius_m;
            var asteroids = world.GetAllEntities().Where(e => e.hasAsteroid).ToArray();

            Assert.That(asteroids, Is.Not.Empty);
            foreach (var a in asteroids)
            {
                var ap = a.transform2D.Position;
                var dist = (ap - playerPos).Magnitude;
                // Two circles overlap when the centre distance is at most the sum of their radii.
                // For a 50 m asteroid, the player centre must be more than playerRadius + 50 away,
                // and the assert uses a strict greater-than.
                var minClearance = playerRadius + a.asteroid.Radius_m;
                Assert.That(
                    dist,
                    Is.GreaterThan(minClearance),
                    $"clientId={clientId}: игрок спавнится в перекрытии с астероидом " +
                    $"(dist {dist:F1} <= clearance {minClearance:F1})");
            }
        }

        [Test]
        public void GameWorld_SectorPerekrestok_AllAsteroidsAreStatic()
        {
            // Root-cause fix: MaxSpeed=0 → ни один астероид не дрейфует,
            // spawn-safety — инвариант сгенерированного поля, не случайность сида.
            const float eps = 0.0001f;
            var world = new GameWorld(WorldContentTestData.LoadPerekrestok());
            var asteroids = world.GetAllEntities().Where(e => e.hasAsteroid).ToArray();

            // Without this guard, an empty field would pass the loop below vacuously.
            Assert.That(asteroids, Is.Not.Empty, "Поле не должно быть пустым");
            foreach (var a in asteroids)
            {
                // The eps of 0.0001 m/s is tolerance for float noise only; any real drift speed
                // fails.
                Assert.That(
                    a.velocity.Linear.Magnitude,
                    Is.LessThanOrEqualTo(eps),
                    $"Астероид на {a.transform2D.Position.X:F0},{a.transform2D.Position.Y:F0} " +
                    $"имеет ненулевую скорость {a.velocity.Linear.Magnitude:F4} м/с — " +
                    "статика нарушена (дрейф эродирует spawn-safety, регресс U2-a273)");
            }
        }

        [Test]
        public void FilteredSnapshot_ForAuroraPlayer_RespectsMaxAsteroidsCap()
        {
            // 80 на первом кластере для ёмкости: 80 > 30 (cap) → cull реально
            // срезает ровно до 30 ближайших.
            var location = WorldContentTestData.LoadPerekrestok();
            // Raising cluster 0 from 18 to 80 makes the generated total 80 + 24 = 104, well above
            // the cap. The filter then has more candidates than it may send.
            location.AsteroidField!.Clusters![0].Count = 80;
            var world = new GameWorld(location);
            var player = world.CreatePlayerEntity(0);

            // The player's position is passed as the snapshot viewpoint, and
            // location.MaxAsteroidsPerSnapshot is passed as the limit that the asserted count must
            // reach exactly.
            var snapshot = EntitySerializer.CreateFilteredSnapshot(
                world.Context, 1, 0, location, player.transform2D.Position, null, location.MaxAsteroidsPerSnapshot);

            Assert.That(
                snapshot.Asteroids.Count,
                Is.EqualTo(location.MaxAsteroidsPerSnapshot),
                "AOI/MTU cull срезает ровно до 30 астероидов (cull активен)");
        }

        [Test]
        public void FilteredSnapshot_ForAuroraPlayer_SeesWholeSparseAuroraField()
        {
            var location = WorldContentTestData.LoadPerekrestok();
            var world = new GameWorld(location);
            var player = world.CreatePlayerEntity(0);

            // The stock config is used here, so the Aurora cluster keeps its authored 18
            // asteroids.
            var snapshot = EntitySerializer.CreateFilteredSnapshot(
                world.Context, 1, 0, location, player.transform2D.Position, null, location.MaxAsteroidsPerSnapshot);

            // Кластер Авроры укладывается под cap — игрок у Авроры видит всё редкое поле.
            Assert.That(
                snapshot.Asteroids.Count,
                Is.EqualTo(AuroraCount),
                "игрок у Авроры видит всё редкое поле вокруг станции");
        }

        [Test]
        public void GameWorld_SectorPerekrestok_DeterministicAsteroidPositions()
        {
            // Both worlds are built from separately loaded configs with the same seed.
            var world1 = new GameWorld(WorldContentTestData.LoadPerekrestok());
            var pos1 = world1.GetAllEntities()
                .Where(e => e.hasAsteroid)
                .Select(e => e.transform2D.Position)
                .ToArray();

            var world2 = new GameWorld(WorldContentTestData.LoadPerekrestok());
            var pos2 = world2.GetAllEntities()
                .Where(e => e.hasAsteroid)
                .Select(e => e.transform2D.Position)
                .ToArray();

            Assert.That(pos1.Length, Is.EqualTo(pos2.Length));
            // The comparison is element-wise in enumeration order, so it also requires
            // GetAllEntities to yield asteroids in the same order in both worlds.
            for (var i = 0; i < pos1.Length; i++)
            {
                Assert.That(pos1[i].X, Is.EqualTo(pos2[i].X).Within(0.001f));
                Assert.That(pos1[i].Y, Is.EqualTo(pos2[i].Y).Within(0.001f));
            }
        }

        [Test]
        public void GenerateField_ClustersNull_UsesUniformOverBox_Unchanged()
        {
            // Регресс §3.4: поле без кластеров → uniform-over-box —
            // поведение asteroidplayground не меняется.
            var context = new GameContext();
            // asteroidplayground.json is used because its field has no Clusters. Count is set to
            // 100 directly on the field, since there are no cluster counts to sum.
            var location = WorldContentTestData.LoadLocation("asteroidplayground.json");
            location.AsteroidField!.Count = 100;
            Assert.That(location.AsteroidField.Clusters, Is.Null);

            // The factory is called directly on a bare GameContext, so no player or other world
            // entities are created alongside the field.
            var asteroids = AsteroidFactory.GenerateField(context, location);

            Assert.That(asteroids.Length, Is.EqualTo(100));
            // Все спавнят вне exclusion-zone игрока.
            var exclusion = location.AsteroidField.ExclusionZoneRadius_m;
            Assert.That(
                asteroids.All(a => a.transform2D.Position.Magnitude >= exclusion),
                Is.True);

            // No GameWorld owns this context, so the test removes the entities it generated
            // itself.
            context.DestroyAllEntities();
        }
    }
}
