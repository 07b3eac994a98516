using UnityEngine;

namespace ALRALOR.Game
{
    /// <summary>
    /// Детерминированная математика опорного меша неба: вынесена в чистые статики без состояния,
    /// чтобы формулы были воспроизводимы в EditMode-тестах. Никакой зависимости от камеры и GameObject-а:
    /// компонент держит кэш камеры и transform, статики считают.
    /// </summary>
    public static class SkyAnchorMath
    {
        /// <summary>
        /// Мировая позиция опорного меша неба: ровно на заданной дистанции в направлении <paramref name="worldDirection"/>
        /// от позиции камеры плюс добавка по вертикали в долях диаметра шара. Если направление нулевое (<c>sqrMagnitude</c> ≈ 0),
        /// вместо него берётся <c>Vector3.forward</c>. Порядок шагов детерминирован:
        /// сначала позиция камеры, затем сдвиг по дистанции и затем добавка по вертикали.
        /// </summary>
        public static Vector3 ComputeBodyPosition(Vector3 cameraPosition, Vector3 worldDirection, float distance, float sphereDiameter, float verticalOffsetInDiameters)
        {
            // Directions with a squared length at or below Epsilon fall back to forward, so
            // normalizing never divides by near-zero.
            Vector3 direction = worldDirection.sqrMagnitude > Mathf.Epsilon ? worldDirection.normalized : Vector3.forward;
            // The height is diameter times the fraction. A diameter of 200 and a fraction of 0.5
            // lift the body by 100.
            Vector3 verticalOffset = Vector3.up * (sphereDiameter * verticalOffsetInDiameters);
            return cameraPosition + direction * distance + verticalOffset;
        }

        /// <summary>
        /// Кватернион поворота опорного меша: меш направляется так, чтобы смотреть против направления
        /// (-<paramref name="worldDirection"/>), то есть на камеру. Ось «вверх» фиксирована глобальной <c>Vector3.up</c> для детерминизма.
        /// Нулевое направление падает обратно на <c>Vector3.forward</c>.
        /// </summary>
        public static Quaternion ComputeBillboardRotation(Vector3 worldDirection)
        {
            Vector3 direction = worldDirection.sqrMagnitude > Mathf.Epsilon ? worldDirection.normalized : Vector3.forward;
            Vector3 inward = -direction;
            // Using a fixed world up keeps the roll independent of camera orientation. A direction
            // parallel to up would make LookRotation degenerate.
            return Quaternion.LookRotation(inward, Vector3.up);
        }
    }
}
