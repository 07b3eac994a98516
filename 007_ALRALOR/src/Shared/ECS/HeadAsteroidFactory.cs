/*
 * Builds asteroid entities for a location's asteroid field. GenerateField reads the field config
 * and seeds one Random with its Seed. It then either scatters Count asteroids across the world
 * rectangle, avoiding a circle at the origin, or passes the work to GenerateClusteredField, which
 * places each cluster's asteroids inside that cluster's disc. Both paths roll radius, speed,
 * heading and type in SpawnAsteroidWithRolledAttributes, which calls CreateAsteroid to attach the
 * components. All draws come from that one Random in a fixed order, so the same seed and config
 * give the same field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.Math;

namespace ALRALOR.Shared.ECS;

/// <summary>
/// Фабрика головных астероидов — создаёт entity с компонентами Transform2D, Velocity, Mass, Momentum, Asteroid, Health.
/// Радиусы, плотности, скорости и кластеры задаются данными из <see cref="AsteroidFieldConfig"/>.
/// </summary>
internal static class HeadAsteroidFactory
{
    /// <summary>
    /// Создаёт головной астероид в заданной позиции с заданной скоростью и радиусом
    /// </summary>
    public static GameEntity CreateAsteroid(GameContext context, Vector2 position, Vector2 velocity, float radius_m,
        float density_kgm3 = 2500f, int asteroidType = 0)
    {
        var entity = context.CreateEntity();

        entity.AddTransform2D(position, 0f);

        entity.AddVelocity(velocity, 0f);

        // Масса сферы m = (4/3)πr³·ρ и её момент инерции I = (2/5)mr² (сплошной шар).
        float mass_kg = 4.1887903f * radius_m * radius_m * radius_m * density_kgm3;
        // Example: radius 2 m at 2500 kg/m³ gives 4.18879·8·2500 ≈ 83 776 kg, and inertia 0.4·83
        // 776·4 ≈ 134 041 kg·m².
        float inertia_kgm2 = 0.4f * mass_kg * radius_m * radius_m;
        // Linear momentum is velocity times mass, and angular momentum is zero to match the zero
        // angular velocity set above.
        entity.AddMomentum(velocity * mass_kg, 0f);
        entity.AddMass(mass_kg, inertia_kgm2);

        entity.AddAsteroid(radius_m, asteroidType, null);

        // HP: 100 HP на 1 метр радиуса.
        float startHealth = radius_m * 100f;
        // Current and maximum health start equal, so a 2 m asteroid starts at 200 of 200.
        entity.AddHealth(startHealth, startHealth);

        return entity;
    }

    /// <summary>
    /// Создаёт головные астероиды со случайными позициями, скоростями и радиусами
    /// согласно параметрам поля астероидов локации. Возвращает массив созданных entity.
    /// </summary>
    /// <param name="context">Игровой контекст</param>
    /// <param name="location">Конфиг локации, из AsteroidField берутся диапазоны и seed</param>
    /// <returns>Массив созданных GameEntity</returns>
    public static GameEntity[] GenerateField(GameContext context, LocationConfig location)
    {
        // A location without a field yields an empty array before any Random is created.
        if (location.AsteroidField == null) return Array.Empty<GameEntity>();

        AsteroidFieldConfig config = location.AsteroidField;
        bool hasClusters = config.Clusters is { Count: > 0 };
        var random = new Random(config.Seed);

        // Зона исключения вокруг станции с подавленным приветствием (FTUE),
        // если у локации задан радиус зоны спавна.
        Vector2? spawnExclusionCenter = null;
        // The zone is padded by the largest possible asteroid radius plus 50 m, so a spawn zone of
        // 1000 m with MaxRadius_m 30 gives 1080 m.
        float spawnExclusionRadius = location.SpawnZoneRadius_m > 0f
            ? location.SpawnZoneRadius_m + config.MaxRadius_m + 50f
            : 0f;
        StationConfigData? welcomeStation = location.Sector?.Stations?
            .FirstOrDefault(s => s.SuppressWelcomeDuringFtue);
        // A center is set only if some station has the flag and the radius is positive. Only the
        // clustered path reads it.
        if (welcomeStation != null && spawnExclusionRadius > 0f)
            spawnExclusionCenter = welcomeStation.Position;

        if (hasClusters)
            return GenerateClusteredField(context, config, random, spawnExclusionCenter, spawnExclusionRadius);

        var result = new List<GameEntity>(config.Count);
        float halfWidth = location.WorldWidth_m / 2f;
        float halfHeight = location.WorldHeight_m / 2f;

        for (int i = 0; i < config.Count; i++)
        {
            float x, y;
            // This is rejection sampling with no attempt cap. ExclusionZoneRadius_m must leave
            // part of the rectangle uncovered, or the loop never ends.
            do
            {
                // NextDouble in [0,1) maps to [-1,1), which places points in a rectangle centred
                // on the origin.
                x = (float)(random.NextDouble() * 2d - 1d) * halfWidth;
                y = (float)(random.NextDouble() * 2d - 1d) * halfHeight;
            }
            while (IsInExclusionZone(x, y, config.ExclusionZoneRadius_m));

            var pos = new Vector2(x, y);
            GameEntity entity = SpawnAsteroidWithRolledAttributes(context, config, random, pos);
            result.Add(entity);
        }

        GameEntity[] arr = new GameEntity[result.Count];
        int j = 0;
        foreach (var e in result) { arr[j] = e; j++; }
        return arr;
    }

    private static GameEntity[] GenerateClusteredField(
        GameContext context,
        AsteroidFieldConfig config,
        Random random,
        Vector2? spawnExclusionCenter,
        float spawnExclusionRadius)
    {
        float spawnExclusionRadiusSq = spawnExclusionRadius * spawnExclusionRadius;
        List<AsteroidClusterConfig> clusters = config.Clusters!;
        // The list capacity is the total count over all clusters.
        var result = new List<GameEntity>(clusters.Sum(c => c.Count));

        foreach (AsteroidClusterConfig cluster in clusters)
        {
            for (int i = 0; i < cluster.Count; i++)
            {
                Vector2 pos = default;
                // There are at most 64 tries. If every try lands inside the exclusion circle, the
                // last position is used anyway.
                for (int attempt = 0; attempt < 64; attempt++)
                {
                    // Taking the square root of the uniform draw spreads points evenly by area
                    // over the disc instead of bunching them at the center.
                    float r = MathF.Sqrt((float)random.NextDouble()) * cluster.Radius_m;
                    float angle = (float)random.NextDouble() * 2f * MathF.PI;
                    pos = cluster.Center + new Vector2(MathF.Cos(angle) * r, MathF.Sin(angle) * r);

                    if (!spawnExclusionCenter.HasValue)
                        break;

                    float dx = pos.X - spawnExclusionCenter.Value.X;
                    float dy = pos.Y - spawnExclusionCenter.Value.Y;
                    if (dx * dx + dy * dy >= spawnExclusionRadiusSq)
                        break;
                }

                GameEntity entity = SpawnAsteroidWithRolledAttributes(context, config, random, pos);
                result.Add(entity);
            }
        }

        GameEntity[] arr = new GameEntity[result.Count];
        int j = 0;
        foreach (var e in result) { arr[j] = e; j++; }
        return arr;
    }

    private static GameEntity SpawnAsteroidWithRolledAttributes(GameContext context, AsteroidFieldConfig config, Random random, Vector2 position)
    {
        float radius = config.MinRadius_m + (float)random.NextDouble() * (config.MaxRadius_m - config.MinRadius_m);

        float speed;
        // A skewed draw is used only when the median lies strictly between 0 and MaxSpeed_mps.
        // Otherwise speed is uniform between min and max.
        if (config.MedianSpeed_mps > 0f && config.MedianSpeed_mps < config.MaxSpeed_mps)
        {
            // Скос: распределение вероятностей такое, что медиана попадает в MedianSpeed_mps
            float minSpeed = config.MinSpeed_mps;
            float maxSpeed = config.MaxSpeed_mps;
            float medianSpeed = config.MedianSpeed_mps;
            // Clamping the median 0.1 inside the range keeps the log argument in (0,1), so power
            // stays positive and finite.
            medianSpeed = MathF.Max(minSpeed + 0.1f, MathF.Min(maxSpeed - 0.1f, medianSpeed));
            // Example: min 0, max 10, median 2.5 gives ratio 0.25 and power 2, so speed = 10·u²,
            // and u = 0.5 yields the median 2.5.
            float power = MathF.Log((medianSpeed - minSpeed) / (maxSpeed - minSpeed)) / MathF.Log(0.5f);
            float u = (float)random.NextDouble();
            speed = minSpeed + (maxSpeed - minSpeed) * MathF.Pow(u, power);
        }
        else
        {
            speed = config.MinSpeed_mps + (float)random.NextDouble() * (config.MaxSpeed_mps - config.MinSpeed_mps);
        }

        float angle = (float)random.NextDouble() * 2f * MathF.PI;
        var velocity = new Vector2(MathF.Cos(angle) * speed, MathF.Sin(angle) * speed);
        // Next(3) returns 0, 1 or 2, which is passed as asteroidType.
        int caseType = random.Next(3);
        return CreateAsteroid(context, position, velocity, radius, config.Density_kgm3, caseType);
    }

    private static bool IsInExclusionZone(float x, float y, float exclusionRadius)
    {
        // Comparing squared distances avoids a square root. The strict "<" lets points exactly on
        // the circle pass.
        return x * x + y * y < exclusionRadius * exclusionRadius;
    }
}
