using UnityEngine;

namespace ALRALOR.Network.World
{
    /// <summary>
    /// 0.23.8 / bd U2-9hpe: размер-бакет packed-префаба астероида по его естественному
    /// радиусу. Пороги: маленький <c>0 → 15 м</c> (бакет 0), средний <c>15 → 30 м</c>
    /// (бакет 1), большой <c>≥ 30 м</c> (бакет 2).
    /// Чистая логика без Unity: проверяется EditMode-тестами.
    /// </summary>
    public static class AsteroidPrefabBucket
    {
        /// <summary>Индекс прогретого small-префаба (0 м – 15 м).</summary>
        public const int Small = 0;
        /// <summary>Индекс прогретого medium-префаба (15 м – 30 м).</summary>
        public const int Medium = 1;
        /// <summary>Индекс прогретого large-префаба (≥ 30 м).</summary>
        public const int Large = 2;

        /// <summary>Верхняя граница малого бакета, метры: 0 → 15 м.</summary>
        public const float SmallMaxRadiusM = 15f;

        /// <summary>Верхняя граница среднего бакета, метры: 15 → 30 м.</summary>
        public const float MediumMaxRadiusM = 30f;

        /// <summary>
        /// Префаб-бакет по естественному радиусу (метры). Границы включаются вверх:
        /// 15 м попадает в медиум, 30 м — в большой.
        /// </summary>
        public static int FromRadius(float radiusM)
        {
            // The lower bound of each bucket is inclusive: 15 gives Medium and 30 gives Large.
            // Negative and NaN radii fall through to Small.
            if (radiusM >= MediumMaxRadiusM)
                return Large;
            if (radiusM >= SmallMaxRadiusM)
                return Medium;
            return Small;
        }
    }
}
