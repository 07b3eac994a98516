using UnityEngine;

namespace ALRALOR.Network
{
    /// <summary>
    /// Mapping server-flat (x, y) → world-space для top-down view на horizontal plane Y=planeY.
    ///
    /// Конвенция mapping'а:
    /// <list type="number">
    /// <item>worldX = serverY</item>
    /// <item>worldY = planeY</item>
    /// <item>worldZ = serverX</item>
    /// </list>
    /// </summary>
    public static class PlaneMapping
    {
        /// <summary>
        /// (planePos.y, planeY, planePos.x) — серверная позиция (x, y) на плоскости.
        /// worldY = planeY (not planePos.y).
        /// </summary>
        public static Vector3 PlanePositionToWorld(Vector2 planePos, float planeY)
        {
            // The axes are swapped: server (3, 7) with planeY 0 maps to world (7, 0, 3).
            return new Vector3(planePos.y, planeY, planePos.x);
        }

        /// <summary>
        /// Server (x, y) → world (X=y, Y=worldPlaneY, Z=x).
        /// </summary>
        public static Vector3 PlanePositionToWorld(float serverX, float serverY, float worldPlaneY)
        {
            return new Vector3(serverY, worldPlaneY, serverX);
        }

        /// <summary>
        /// Обратное преобразование: world → server (x, y) = (worldPos.z, worldPos.x).
        /// </summary>
        public static Vector2 WorldPositionToPlane(Vector3 worldPos)
        {
            // This inverts both overloads above and drops the world Y.
            return new Vector2(worldPos.z, worldPos.x);
        }

        /// <summary>
        /// Yaw (рад) → поворот вокруг оси Y (up) в world-space.
        /// </summary>
        public static Quaternion YawToWorldRotation(float yawRad)
        {
            // Positive yaw follows Unity's left-handed rotation about up.
            return Quaternion.AngleAxis(yawRad * Mathf.Rad2Deg, Vector3.up);
        }
    }
}
