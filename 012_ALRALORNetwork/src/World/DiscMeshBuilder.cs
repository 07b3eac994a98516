using System;
using UnityEngine;

namespace ALRALOR.Network.World
{
    /// <summary>
    /// 0.33.7 / bd U2-pjw0: плоский диск в локальной плоскости XY — центр плюс кольцо из
    /// segments вершин. Геометрия строится один раз при создании view-объекта, дальше меш
    /// только переиспользуется.
    /// </summary>
    public static class DiscMeshBuilder
    {
        /// <summary>
        /// The ring has 48 vertices, so the mesh has 49 vertices and 48 triangles.
        /// </summary>
        public const int DefaultSegments = 48;

        /// <summary>
        /// Строит вершины, треугольники и uv для диска в локальной плоскости XY
        /// (radiusM метров по x/y, z=0).
        /// </summary>
        public static void Build(float radiusM, int segments,
            out Vector3[] vertices, out int[] triangles, out Vector2[] uv)
        {
            // Fewer than 3 segments cannot enclose an area; a NaN or non-positive radius is also
            // rejected.
            if (segments < 3)
                throw new ArgumentOutOfRangeException(nameof(segments), segments, "Диску нужно минимум 3 сегмента.");
            if (!(radiusM > 0f))
                throw new ArgumentOutOfRangeException(nameof(radiusM), radiusM, "Радиус диска обязан быть положительным.");

            // Index 0 is the centre, and indices 1..segments are the ring, starting on +X and
            // going counter-clockwise.
            vertices = new Vector3[segments + 1];
            uv = new Vector2[segments + 1];
            triangles = new int[segments * 3];

            vertices[0] = Vector3.zero;
            uv[0] = new Vector2(0.5f, 0.5f);

            for (var i = 0; i < segments; i++)
            {
                var angle = 2f * Mathf.PI * i / segments;
                var cos = Mathf.Cos(angle);
                var sin = Mathf.Sin(angle);
                vertices[i + 1] = new Vector3(cos * radiusM, sin * radiusM, 0f);
                // UV maps the disc onto the unit square inscribed circle with its centre at (0.5,
                // 0.5).
                uv[i + 1] = new Vector2(0.5f + 0.5f * cos, 0.5f + 0.5f * sin);
            }

            for (var i = 0; i < segments; i++)
            {
                // The modulo closes the ring: the last triangle links back to vertex 1.
                var next = (i + 1) % segments;
                triangles[i * 3] = 0;
                triangles[i * 3 + 1] = i + 1;
                // Порядок обхода: центр → i+1 → next+1.
                triangles[i * 3 + 2] = next + 1;
            }
        }

        public static Mesh CreateMesh(float radiusM, int segments = DefaultSegments)
        {
            Build(radiusM, segments, out var vertices, out var triangles, out var uv);
            var mesh = new Mesh
            {
                name = "GateWindowDisc",
                vertices = vertices,
                uv = uv,
                triangles = triangles,
            };
            // Normals are computed from the triangle winding, so reversing the order flips the
            // disc face.
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
