/*
 * Creates asteroid entities on a GameContext, each with transform, velocity, momentum, mass,
 * asteroid and health components, and derives mass from a solid sphere of the given radius and
 * density. GenerateField returns no entities when no field is configured. Otherwise it seeds one
 * Random from the config seed and either scatters config.Count asteroids over the world rectangle
 * outside a central exclusion circle, or hands off to GenerateClusteredField when populations or
 * resolved clusters exist. Both paths roll radius, speed, heading and type through
 * SpawnAsteroidWithRolledAttributes from that same Random, so the same seed and the same draw
 * order reproduce the same field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.Math;

namespace ALRALOR.Shared.ECS
{
    /// <summary>
    /// Фабрика астероидов для создания астероидов в игровом мире
    /// </summary>
    public static class AsteroidFactory
    {
        /// <summary>
        /// Создает астероид с указанными параметрами
        /// </summary>
        public static GameEntity CreateAsteroid(
            GameContext context,
            Vector2 position,
            Vector2 velocity,
            float radius_m,
            float density_kgm3 = 2500f,
            int asteroidType = 0,
            AsteroidSurface? surface = null)
        {
            // Validation runs before CreateEntity, so anything raised there happens before the
            // context gains an entity.
            if (surface != null)
            {
                AsteroidSurface.Validate(surface.Value);
            }

            GameEntity entity = context.CreateEntity();
            entity.AddTransform2D(position, 0f);
            entity.AddVelocity(velocity, 0f);

            // Solid-sphere mass (4/3)πr³ρ: r = 10 m at 2500 kg/m³ gives about 1.047e7 kg.
            float mass_kg = (4f / 3f) * MathF.PI * radius_m * radius_m * radius_m * density_kgm3;
            // Solid-sphere moment of inertia 0.4·m·r²: for the 10 m example this is about 4.19e8
            // kg·m².
            float momentOfInertia_kg_m2 = 0.4f * mass_kg * radius_m * radius_m;

            // Linear momentum is velocity times mass, and angular momentum is 0 to match the zero
            // angular velocity set above.
            entity.AddMomentum(velocity * mass_kg, 0f);
            entity.AddMass(mass_kg, momentOfInertia_kg_m2);
            entity.AddAsteroid(radius_m, asteroidType, surface);

            // Health scales linearly with radius and starts full: a 10 m asteroid gets 1000 of
            // 1000.
            float hp = radius_m * 100f;
            entity.AddHealth(hp, hp);

            return entity;
        }

        /// <summary>
        /// Генерирует астероидное поле согласно конфигурации
        /// </summary>
        public static GameEntity[] GenerateField(GameContext context, LocationConfig location)
        {
            if (location.AsteroidField == null)
            {
                return Array.Empty<GameEntity>();
            }

            AsteroidFieldConfig config = location.AsteroidField;
            IReadOnlyList<AsteroidClusterConfig> clusters = AsteroidAreaConfig.ResolveClusters(location);
            // The clustered path is taken when Populations is set, even if no clusters resolve, or
            // when at least one cluster exists.
            bool clustered = config.Populations != null || (clusters != null && clusters.Count > 0);
            Random random = new Random(config.Seed);
            Vector2? spawnExclusionCenter = null;
            // Margin is spawn zone plus the largest asteroid radius plus 50 m, e.g. 500 + 30 + 50
            // = 580 m. It is 0 when there is no spawn zone.
            float spawnExclusionRadius = location.SpawnZoneRadius_m > 0f
                ? location.SpawnZoneRadius_m + config.MaxRadius_m + 50f
                : 0f;
            // The exclusion centre is only set when a station with SuppressWelcomeDuringFtue
            // exists and the radius is positive. Only the clustered path uses it; the uniform path
            // excludes around the origin instead.
            StationConfigData? station = location.Sector?.Stations?.FirstOrDefault(s => s.SuppressWelcomeDuringFtue);
            if (station != null && spawnExclusionRadius > 0f)
            {
                spawnExclusionCenter = station.Position;
            }
            if (clustered)
            {
                return GenerateClusteredField(context, config, clusters!, random, spawnExclusionCenter, spawnExclusionRadius);
            }

            List<GameEntity> spawned = new List<GameEntity>(config.Count);

            float halfWidth = location.WorldWidth_m / 2f;
            float halfHeight = location.WorldHeight_m / 2f;

            for (int i = 0; i < config.Count; i++)
            {
                float x;
                float y;

                // Генерируем позицию вне exclusion зоны
                do
                {
                    // NextDouble in [0,1) maps to [-1,1) and is scaled by half the extent, so
                    // positions cover a world centred on the origin.
                    x = (float)(random.NextDouble() * 2.0 - 1.0) * halfWidth;
                    y = (float)(random.NextDouble() * 2.0 - 1.0) * halfHeight;
                }
                while (IsInExclusionZone(x, y, config.ExclusionZoneRadius_m));

                Vector2 position = new Vector2(x, y);
                GameEntity asteroid = SpawnAsteroidWithRolledAttributes(
                    context,
                    config,
                    random,
                    position,
                    config.Surface);
                spawned.Add(asteroid);
            }

            return spawned.ToArray();
        }

        private static GameEntity[] GenerateClusteredField(
            GameContext context,
            AsteroidFieldConfig config,
            IReadOnlyList<AsteroidClusterConfig> clusters,
            Random random,
            Vector2? spawnExclusionCenter,
            float spawnExclusionRadius)
        {
            // Comparing squared distances avoids a square root per attempt.
            float spawnExclusionRadiusSquared = spawnExclusionRadius * spawnExclusionRadius;
            List<GameEntity> spawned = new List<GameEntity>(clusters.Sum(c => c.Count));
            for (int clusterIndex = 0; clusterIndex < clusters.Count; clusterIndex++)
            {
                AsteroidClusterConfig cluster = clusters[clusterIndex];

                for (int i = 0; i < cluster.Count; i++)
                {
                    Vector2 position = default;
                    // After 64 rejected samples the last sampled position is kept, even if it lies
                    // inside the spawn exclusion zone.
                    const int MaxSpawnAttempts = 64;

                    for (int attempt = 0; attempt < MaxSpawnAttempts; attempt++)
                    {
                        // Uniform areal density: sqrt(u) gives equal point density per circle area.
                        float distanceFactor = MathF.Sqrt((float)random.NextDouble());
                        // The heading is uniform over [0, 2π), independent of distance.
                        float angle = (float)random.NextDouble() * MathF.PI * 2f;
                        float distance = cluster.Radius_m * distanceFactor;
                        position = cluster.Center + new Vector2(
                            MathF.Cos(angle) * distance,
                            MathF.Sin(angle) * distance);

                        // With no exclusion centre the first sample is accepted.
                        if (!spawnExclusionCenter.HasValue)
                            break;

                        float dx = position.X - spawnExclusionCenter.Value.X;
                        float dy = position.Y - spawnExclusionCenter.Value.Y;
                        if (dx * dx + dy * dy >= spawnExclusionRadiusSquared)
                            break;
                    }
                    GameEntity asteroid = SpawnAsteroidWithRolledAttributes(
                        context,
                        config,
                        random,
                        position,
                        config.Populations == null ? config.Surface : config.Populations[clusterIndex].Surface);
                    spawned.Add(asteroid);
                }
            }

            return spawned.ToArray();
        }

        private static GameEntity SpawnAsteroidWithRolledAttributes(
            GameContext context,
            AsteroidFieldConfig config,
            Random random,
            Vector2 position,
            AsteroidSurface? surface)
        {
            // Radius is uniform in [MinRadius_m, MaxRadius_m).
            float radius = config.MinRadius_m + (float)random.NextDouble() * (config.MaxRadius_m - config.MinRadius_m);
            float speed;
            // The skewed distribution applies only when the median lies strictly between 0 and
            // MaxSpeed_mps; otherwise speed is uniform in [min, max).
            if (config.MedianSpeed_mps > 0f && config.MedianSpeed_mps < config.MaxSpeed_mps)
            {
                // Power-law distribution whose median equals the configured median speed
                float t = (float)random.NextDouble(); // [0, 1]
                float range = config.MaxSpeed_mps - config.MinSpeed_mps;
                // Clamping the median 0.1 inside the bounds keeps medianNorm in (0,1), so both
                // logs stay finite. Example: min 0, max 100, median 20 gives medianNorm 0.2 and
                // gamma ≈ 2.32, and t = 0.5 maps back to speed 20.
                float median = MathF.Max(config.MinSpeed_mps + 0.1f, MathF.Min(config.MaxSpeed_mps - 0.1f, config.MedianSpeed_mps));
                float medianNorm = (median - config.MinSpeed_mps) / range;
                // Solve for gamma: (0.5)^gamma = medianNorm
                float gamma = MathF.Log(medianNorm) / MathF.Log(0.5f);
                speed = config.MinSpeed_mps + range * MathF.Pow(t, gamma);
            }
            else
            {
                speed = config.MinSpeed_mps + (float)random.NextDouble() * (config.MaxSpeed_mps - config.MinSpeed_mps);
            }
            // Direction of travel is drawn separately from position, so drift does not depend on
            // where an asteroid sits.
            float angle = (float)random.NextDouble() * MathF.PI * 2f;
            Vector2 velocity = new Vector2(
                MathF.Cos(angle) * speed,
                MathF.Sin(angle) * speed);
            // Type is 0, 1 or 2.
            int type = random.Next(3);

            return CreateAsteroid(context, position, velocity, radius, config.Density_kgm3, type, surface);
        }

        /// <summary>
        /// Проверяет, находится ли точка в exclusion зоне
        /// </summary>
        private static bool IsInExclusionZone(float x, float y, float exclusionRadius)
        {
            // Distance is measured from the world origin, not from any station.
            float distanceSquared = x * x + y * y;
            return distanceSquared < exclusionRadius * exclusionRadius;
        }
    }
}
