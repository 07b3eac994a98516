/*
 * Ends spawn protection and, at the moment it ends, pushes the freed entity out of any ship or
 * asteroid it overlaps. Execute counts down every SpawnProtection timer by the fixed step. When at
 * least one timer will reach zero this tick, BuildSpatialGrids first buckets unprotected ships and
 * all asteroids into 100 m cells. Each expiring entity is then checked against the 3x3 cells
 * around its own through CheckAndAccumulatePush. It is moved along the summed push direction and
 * given a small velocity kick, and only then loses its protection. The grids are refilled only on
 * such ticks and are read only inside that same Execute call.
 */
using System;
using System.Collections.Generic;
using Entitas;
using ALRALOR.Shared.Math;

namespace ALRALOR.Shared.ECS.Systems
{
    /// <summary>
    /// Обработка Spawn Protection для избежания телепортного кемпинга.
    ///
    /// Система выполняется в FixedUpdate (64 Hz):
    /// 1. Обновляет таймер SpawnProtectionComponent
    /// 2. При остатке 0: проверяет, не в коллизии ли корабль
    /// 3. Если в коллизии — выталкивает и применяет импульс
    ///
    /// Оптимизация: Используется Spatial Hash Grid для O(1) проверки коллизий вместо O(N²).
    /// Сетка пересоздается только когда какой-то корабль выходит из защиты.
    /// </summary>
    public class SpawnProtectionSystem : IExecuteSystem
    {
        /// <summary>
        /// Cell edge in world units; only obstacles whose centres fall in the 3x3 block of cells
        /// around the freed entity are considered.
        /// </summary>
        private const float GridCellSize = 100f; // Размер ячейки сетки (100м)

        private readonly GameContext _context;
        private readonly float _deltaTime;
        /// <summary>
        /// Half the world width and height, passed to ToroidalWrapSystem.GetToroidalDelta when
        /// _useToroidal is set.
        /// </summary>
        private readonly float _halfWidth;
        private readonly float _halfHeight;
        private readonly bool _useToroidal;

        // Spatial hash grid: cellKey -> list of entities
        private readonly Dictionary<(int, int), List<GameEntity>> _asteroidGrid = new();
        /// <summary>
        /// Both grids persist between calls but are cleared and refilled only on ticks where some
        /// protection expires; in between, their contents are stale and not read.
        /// </summary>
        private readonly Dictionary<(int, int), List<GameEntity>> _shipGrid = new();

        public SpawnProtectionSystem(GameContext context, float deltaTime, float worldWidth, float worldHeight, bool useToroidal = false)
        {
            _context = context;
            _deltaTime = deltaTime;
            _halfWidth = worldWidth / 2f;
            _halfHeight = worldHeight / 2f;
            _useToroidal = useToroidal;
        }

        public void Execute()
        {
            var entities = _context.GetEntities(GameMatcher.SpawnProtection);
            if (entities.Length == 0) return;

            // Check if any entity will unstuck this frame, if so, rebuild grids
            int unstuckCount = 0;
            // The first pass only predicts expiries, so the full scan of ships and asteroids is
            // paid only on ticks that will use the grids.
            foreach (var entity in entities)
            {
                // Example at 64 Hz: TimeLeft_s 0.01 minus a step of 0.015625 gives about -0.0056,
                // so the entity counts as expiring.
                float newTime = entity.spawnProtection.TimeLeft_s - _deltaTime;
                if (newTime <= 0)
                {
                    unstuckCount++;
                }
            }

            if (unstuckCount > 0)
            {
                BuildSpatialGrids();
            }

            foreach (var entity in entities)
            {
                float newTime = entity.spawnProtection.TimeLeft_s - _deltaTime;

                if (newTime <= 0)
                {
                    // Push-out runs before removal, and the grid was built while every expiring
                    // entity was still protected, so entities freed in the same tick never push
                    // against each other.
                    UnstuckEntityOptimized(entity);
                    entity.RemoveSpawnProtection();
                }
                else
                {
                    entity.ReplaceSpawnProtection(newTime);
                }
            }
        }

        private void BuildSpatialGrids()
        {
            _asteroidGrid.Clear();
            _shipGrid.Clear();

            // Build grid for ships (excluding those with SpawnProtection)
            var ships = _context.GetEntities(GameMatcher
                .AllOf(GameMatcher.Transform2D, GameMatcher.Mass, GameMatcher.ShipConfig));

            foreach (var ship in ships)
            {
                // Protected ships, including those being freed this tick, are left out so they
                // never act as obstacles.
                if (ship.hasSpawnProtection) continue;

                var pos = ship.transform2D.Position;
                var cellKey = GetCellKey(pos);

                if (!_shipGrid.TryGetValue(cellKey, out var list))
                {
                    list = new List<GameEntity>(4);
                    _shipGrid[cellKey] = list;
                }
                list.Add(ship);
            }

            // Build grid for asteroids
            var asteroids = _context.GetEntities(GameMatcher
                .AllOf(GameMatcher.Transform2D, GameMatcher.Asteroid));

            foreach (var asteroid in asteroids)
            {
                var pos = asteroid.transform2D.Position;
                var cellKey = GetCellKey(pos);

                if (!_asteroidGrid.TryGetValue(cellKey, out var list))
                {
                    list = new List<GameEntity>(8);
                    _asteroidGrid[cellKey] = list;
                }
                list.Add(asteroid);
            }
        }

        private static (int, int) GetCellKey(Vector2 pos)
        {
            // Floor rather than a plain cast, so negative coordinates land in the right cell: x =
            // -50 gives -0.5, which floors to -1, whereas truncation would give 0 and merge two
            // cells.
            int x = (int)MathF.Floor(pos.X / GridCellSize);
            int y = (int)MathF.Floor(pos.Y / GridCellSize);
            return (x, y);
        }

        private void UnstuckEntityOptimized(GameEntity entity)
        {
            // An entity missing any of these components still loses its protection in Execute, but
            // it is not moved.
            if (!entity.hasTransform2D || !entity.hasMass || !entity.hasVelocity) return;

            var pos = entity.transform2D.Position;
            float radius = GetEntityRadius(entity);
            var cellKey = GetCellKey(pos);

            // Упрощенная реализация: накопление векторов выталкивания
            Vector2 pushVector = Vector2.Zero;
            // The deepest single overlap sets how far to move, while pushVector only sets the
            // direction.
            float maxOverlap = 0f;

            // Проверяем только 9 соседних ячеек (3x3) вместо всего мира
            for (int dx = -1; dx <= 1; dx++)
            {
                for (int dy = -1; dy <= 1; dy++)
                {
                    var neighborKey = (cellKey.Item1 + dx, cellKey.Item2 + dy);

                    // Проверяем корабли в соседней ячейке
                    if (_shipGrid.TryGetValue(neighborKey, out var ships))
                    {
                        foreach (var other in ships)
                        {
                            // Skips the entity itself if it is in a grid, as a protected asteroid
                            // would be in the asteroid grid.
                            if (other == entity) continue;

                            var otherPos = other.transform2D.Position;
                            float otherRadius = other.shipConfig.Config.Geometry.CollisionRadius_m;

                            CheckAndAccumulatePush(pos, radius, otherPos, otherRadius, ref pushVector, ref maxOverlap);
                        }
                    }

                    // Проверяем астероиды в соседней ячейке
                    if (_asteroidGrid.TryGetValue(neighborKey, out var asteroids))
                    {
                        foreach (var other in asteroids)
                        {
                            if (other == entity) continue;

                            var otherPos = other.transform2D.Position;
                            float otherRadius = other.asteroid.Radius_m;

                            CheckAndAccumulatePush(pos, radius, otherPos, otherRadius, ref pushVector, ref maxOverlap);
                        }
                    }
                }
            }

            // Выталкивание с учетом списка препятствий
            if (maxOverlap > 0f && pushVector.Magnitude > 0.001f)
            {
                // Reached only when some overlap exists and the summed pushes did not cancel out.
                // Example: a ship of radius 10 at (0,0) and an asteroid of radius 5 at (12,0) give
                // an overlap of 3 and a pushVector of (-3,0). The ship moves to (-4,0), which is 3
                // plus the 1 m margin, and its velocity gains (-5,0).
                var pushDir = pushVector.Normalized;
                var newPos = pos + pushDir * (maxOverlap + 1f); // +1м запас
                entity.ReplaceTransform2D(newPos, entity.transform2D.Rotation);

                // Отскок
                var currentVel = entity.velocity.Linear;
                // A fixed 5-unit speed is added along the push direction, regardless of mass or
                // overlap depth.
                var bounceImpulse = pushDir * 5f;
                var bouncedVel = currentVel + bounceImpulse;

                entity.ReplaceVelocity(bouncedVel, entity.velocity.Angular);
                if (entity.hasMomentum)
                {
                    float mass = entity.mass.Mass_kg;
                    // Momentum is rebuilt from the new velocity so the two components agree: mass
                    // 100 and velocity (-5,0) give (-500,0).
                    entity.ReplaceMomentum(bouncedVel * mass, entity.momentum.Angular);
                }
            }
        }

        /// <summary>
        /// Adds one obstacle's contribution, the unit vector from the obstacle to pos scaled by the
        /// overlap depth, so deeper contacts dominate the summed direction.
        /// </summary>
        private void CheckAndAccumulatePush(Vector2 pos, float radius, Vector2 otherPos, float otherRadius, ref Vector2 pushVector, ref float maxOverlap)
        {
            float dx, dy;
            if (_useToroidal)
            {
                // GetToroidalDelta returns to minus from along the shortest wrapped path, so it is
                // negated here to point from the obstacle towards pos.
                var delta = ToroidalWrapSystem.GetToroidalDelta(pos, otherPos, _halfWidth, _halfHeight);
                dx = -delta.X;
                dy = -delta.Y;
            }
            else
            {
                dx = pos.X - otherPos.X;
                dy = pos.Y - otherPos.Y;
            }

            float dist2 = dx * dx + dy * dy;
            float minDist = radius + otherRadius;

            // Squared distances are compared so non-touching pairs need no square root.
            // Near-coincident centres (dist2 at most 0.0001) are skipped, since they give no
            // usable direction and would divide by almost zero.
            if (dist2 < minDist * minDist && dist2 > 0.0001f)
            {
                float dist = MathF.Sqrt(dist2);
                float overlap = minDist - dist;

                if (overlap > maxOverlap)
                {
                    maxOverlap = overlap;
                }

                // Вектор выталкивания (направление от другого к нам)
                var dirFromOther = new Vector2(dx / dist, dy / dist);

                // Взвешиваем по величине наложения для "локального" выталкивания
                pushVector = pushVector + dirFromOther * overlap;
            }
        }

        /// <summary>
        /// A ship collision radius takes precedence over an asteroid radius; any other entity
        /// counts as radius 1.
        /// </summary>
        private static float GetEntityRadius(GameEntity entity)
        {
            if (entity.hasShipConfig)
            {
                return entity.shipConfig.Config.Geometry.CollisionRadius_m;
            }
            if (entity.hasAsteroid)
            {
                return entity.asteroid.Radius_m;
            }
            return 1f;
        }
    }
}
