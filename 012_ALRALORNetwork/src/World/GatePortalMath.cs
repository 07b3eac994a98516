using UnityEngine;

namespace ALRALOR.Network.World
{
    /// <summary>
    /// 0.29.6 / U2-ytus.3: математика телепорта через ворота. Чистая логика без Unity-состояния —
    /// угловая разница и трансформация точек плоскости движения (только 2D).
    /// </summary>
    public static class GatePortalMath
    {
        /// <summary>
        /// Угловая разница: поворот ворот назначения минус поворот ворот источника плюс π
        /// (градусы на входе, радианы на выходе, без нормализации).
        /// </summary>
        public static float DeltaRad(float srcGateRotationDeg, float dstGateRotationDeg)
        {
            var src = srcGateRotationDeg * Mathf.PI / 180f;
            // Adding π makes the ship leave the destination gate facing away from it; for example
            // source 0° and destination 90° give 3π/2.
            return dstGateRotationDeg * Mathf.PI / 180f + Mathf.PI - src;
        }

        /// <summary>
        /// Поворот точки плоскости на угол (радианы, положительный — против часовой).
        /// </summary>
        public static Vector2 Rotate(Vector2 v, float angleRad)
        {
            var cos = Mathf.Cos(angleRad);
            var sin = Mathf.Sin(angleRad);
            return new Vector2(v.x * cos - v.y * sin, v.x * sin + v.y * cos);
        }

        /// <summary>
        /// Трансформация точки: поворот смещения от ворот источника на delta плюс позиция
        /// ворот назначения.
        /// </summary>
        public static Vector2 TransformPoint(Vector2 planePoint, Vector2 srcGatePos, Vector2 dstGatePos, float deltaRad)
        {
            // The offset from the source gate is rotated and then placed on the destination gate,
            // so the distance to the gate is kept.
            return dstGatePos + Rotate(planePoint - srcGatePos, deltaRad);
        }

        /// <summary>
        /// Yaw корабля после перехода: исходный yaw плюс delta.
        /// </summary>
        public static float TransformYaw(float yawRad, float deltaRad)
        {
            // The result is not wrapped and may exceed 2π.
            return yawRad + deltaRad;
        }
    }
}
