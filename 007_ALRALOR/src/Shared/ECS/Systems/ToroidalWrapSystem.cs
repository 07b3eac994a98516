using Entitas;
using ALRALOR.Shared.Math;

namespace ALRALOR.Shared.ECS.Systems
{
    /// <summary>
    /// Обработка выхода объектов за границы мира в тороидальном пространстве.
    /// 
    /// Для игр типа Asteroids:
    /// "Выйдя за левую границу, вы появляетесь у правой,
    /// а покинув верхнюю, появляетесь у нижней."
    /// 
    /// Система работает в FixedUpdate (64 Hz).
    /// Проверяет позицию каждой сущности с Transform2D компонентом
    /// и телепортирует на противоположную сторону при выходе за границы.
    /// </summary>
    public class ToroidalWrapSystem : IExecuteSystem
    {
        private readonly GameContext _context;
        private readonly float _halfWidth;
        private readonly float _halfHeight;

        public ToroidalWrapSystem(GameContext context, float halfExtentX_m, float halfExtentY_m)
        {
            _context = context;
            _halfWidth = halfExtentX_m / 2f;
            _halfHeight = halfExtentY_m / 2f;
        }

        public void Execute()
        {
            // Обрабатываем все сущности с Transform2D (игроки, астероиды, снаряды)
            // Skip expired entities and entities with ExemptFromToroidalWrap tag.
            var entities = _context.GetEntities(Matcher<GameEntity>
                .AllOf(GameMatcher.Transform2D)
                .NoneOf(GameMatcher.Expired, GameMatcher.ExemptFromToroidalWrap));

            foreach (var entity in entities)
            {
                var pos = entity.transform2D.Position;
                var currentX = pos.X;
                var currentY = pos.Y;
                bool wasWrapped = false;

                // Проверка по оси X
                if (currentX > _halfWidth)
                {
                    currentX -= _halfWidth * 2;
                    wasWrapped = true;
                }
                else if (currentX < -_halfWidth)
                {
                    currentX += _halfWidth * 2;
                    wasWrapped = true;
                }

                // Проверка по оси Y  
                if (currentY > _halfHeight)
                {
                    currentY -= _halfHeight * 2;
                    wasWrapped = true;
                }
                else if (currentY < -_halfHeight)
                {
                    currentY += _halfHeight * 2;
                    wasWrapped = true;
                }

                // Transform2D is replaced only when a wrap happened, so untouched entities keep
                // their components unchanged.
                if (wasWrapped)
                {
                    entity.ReplaceTransform2D(
                        new Vector2(currentX, currentY),
                        entity.transform2D.Rotation);
                }
            }
        }

        /// <summary>
        /// Вычислить кратчайшее расстояние в тороидальном пространстве.
        /// Используется для расчёта дистанции между объектами.
        /// </summary>
        public static Vector2 GetToroidalDelta(Vector2 from, Vector2 to, float halfWidth, float halfHeight)
        {
            var dx = to.X - from.X;
            var dy = to.Y - from.Y;

            // Проверяем чтобы выбрать кратчайший путь через тор
            if (dx > halfWidth) dx -= halfWidth * 2;
            else if (dx < -halfWidth) dx += halfWidth * 2;

            if (dy > halfHeight) dy -= halfHeight * 2;
            else if (dy < -halfHeight) dy += halfHeight * 2;

            return new Vector2(dx, dy);
        }

        /// <summary>
        /// Быстрый расчёт квадрата расстояния в тороидальном пространстве.
        /// Используется в системе коллизий.
        /// </summary>
        public static float GetToroidalDistanceSq(Vector2 from, Vector2 to, float halfWidth, float halfHeight)
        {
            var delta = GetToroidalDelta(from, to, halfWidth, halfHeight);
            return delta.X * delta.X + delta.Y * delta.Y;
        }
    }
}
