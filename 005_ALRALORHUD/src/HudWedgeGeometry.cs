/*
 * Builds 2D polygons for HUD wedges and chevrons, expands them outward by a fixed distance and
 * splits them into index triangles by ear clipping. Wedge makes a four-point quad along a
 * base-to-tip axis. Chevron builds one arm with Wedge, cuts it at x = 0 and mirrors it. Offset and
 * Triangulate both read the winding from SignedArea, so either winding order works for them. The
 * call counters are static and count calls from every caller.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ALRALOR.HUD
{
    /// <summary>
    /// Pure vector geometry primitives for the SVG-authored weapon firing-solution
    /// cluster. No Unity scene or rendering dependency: these compute the 2D
    /// vertices of wedges, chevrons and outward offset outlines, and triangulate them.
    /// </summary>
    public static class HudWedgeGeometry
    {
        /// <summary>
        /// Maximum miter ratio before a convex corner is beveled into two
        /// offset points rather than mitered.
        /// </summary>
        public const float DefaultMiterLimit = 4.0f;

        /// <summary>Number of <see cref="Offset"/> calls, for tests.</summary>
        internal static int Internal_OffsetCallCount { get; private set; }

        /// <summary>Number of <see cref="Triangulate"/> calls, for tests.</summary>
        internal static int Internal_TriangulateCallCount { get; private set; }

        /// <summary>A base/tip wedge as four convex outline vertices.</summary>
        public static Vector2[] Wedge(Vector2 basePoint, Vector2 tipPoint, float baseWidth, float tipWidth)
        {
            // The normal is the axis turned 90° counter-clockwise at unit length. Base (0,0), tip
            // (0,10), widths 4 and 2 give (−2,0), (−1,10), (1,10), (2,0). A negative width is
            // clamped to 0, which shrinks that end to a single point.
            Vector2 axis = tipPoint - basePoint;
            float length = axis.magnitude;
            // Degenerate length: fall back to a fixed normal so that no
            // non-finite value survives.
            Vector2 normal = length > 1e-6f ? new Vector2(-axis.y, axis.x) / length : Vector2.up;
            float baseHalf = Mathf.Max(0.0f, baseWidth) * 0.5f;
            float tipHalf = Mathf.Max(0.0f, tipWidth) * 0.5f;
            return new[]
            {
                basePoint + normal * baseHalf,
                tipPoint + normal * tipHalf,
                tipPoint - normal * tipHalf,
                basePoint - normal * baseHalf
            };
        }

        /// <summary>A convergent zigzag: closed chevron through apex, ends, back.</summary>
        public static Vector2[] Chevron(float apexY, float halfWidth, float endsY, float baseWidth, float tipWidth)
        {
            // The right arm runs from the apex (0, apexY) to (halfWidth, endsY). Its base corners
            // are replaced by the points where its long edges cross x = 0, and the arm is mirrored
            // for the left side. This gives six points with both arms joined on the axis.
            var outer = Wedge(new Vector2(0.0f, apexY), new Vector2(halfWidth, endsY), baseWidth, tipWidth);
            // Extends the line through the arm's two corners, which may reach past the segment
            // itself.
            var near = AxisCrossing(outer[1], outer[0]);
            var far = AxisCrossing(outer[2], outer[3]);
            return new[] { near, outer[1], outer[2], far, Mirror(outer[2]), Mirror(outer[1]) };
        }

        /// <summary>
        /// Distance to the infinite line through a and b, not the clamped segment. Point (0,3)
        /// against (−1,0)–(1,0) gives |cross| 6 / length 2 = 3. A near-zero line length falls back
        /// to the distance from a.
        /// </summary>
        public static float DistanceToLine(Vector2 point, Vector2 a, Vector2 b)
        {
            var segment = b - a;
            float length = segment.magnitude;
            return length < 1e-6f ? Vector2.Distance(point, a) : Mathf.Abs(Cross(segment, point - a)) / length;
        }

        /// <summary>
        /// Outward fixed-distance offset of a vertex polygon's outline. Vertices
        /// move along the angle bisector (miter); convex corners whose miter ratio
        /// exceeds <paramref name="miterLimit"/>, and corners with opposing edge
        /// normals, are rebuilt as two offset points.
        /// </summary>
        public static Vector2[] Offset(
            IReadOnlyList<Vector2> polygon, float distance, float miterLimit = DefaultMiterLimit)
        {
            // Counted even when the input is returned unchanged.
            Internal_OffsetCallCount++;

            int count = polygon.Count;
            var result = new List<Vector2>(count + 4);
            // Fewer than three points, a distance of zero or less, or NaN (the negated test is
            // true for NaN) returns an unchanged copy.
            if (count < 3 || !(distance > 0.0f))
            {
                for (int index = 0; index < count; index++) result.Add(polygon[index]);
                return result.ToArray();
            }

            // The sign makes OutwardNormal point away from the interior for either winding.
            float orientation = SignedArea(polygon) >= 0.0f ? 1.0f : -1.0f;
            for (int index = 0; index < count; index++)
            {
                Vector2 previous = polygon[(index + count - 1) % count];
                Vector2 vertex = polygon[index];
                Vector2 next = polygon[(index + 1) % count];
                Vector2 normalBefore = OutwardNormal(previous, vertex, orientation);
                Vector2 normalAfter = OutwardNormal(vertex, next, orientation);
                // The sum of the two unit normals has length 2·cos(half the angle between them).
                // Moving the vertex by bisector · 2d / |bisector|² places it where both offset
                // edges meet. A square corner gives bisector (1,1), lengthSquared 2, and a move of
                // (d,d).
                Vector2 bisector = normalBefore + normalAfter;
                float lengthSquared = bisector.sqrMagnitude;
                bool convex = Cross(vertex - previous, next - vertex) * orientation > 0.0f;
                // Convex corners whose miter ratio 2/|bisector| exceeds the limit are split into
                // two points; limit 4 means interior angles under about 29°. Near-opposite normals
                // split at any corner. Each split adds one vertex to the output.
                if ((convex && (lengthSquared < 1e-8f ||
                                2.0f / Mathf.Sqrt(lengthSquared) > miterLimit)) || lengthSquared < 1e-8f)
                {
                    result.Add(vertex + normalBefore * distance);
                    result.Add(vertex + normalAfter * distance);
                    continue;
                }

                result.Add(vertex + bisector * (2.0f * distance / lengthSquared));
            }

            return result.ToArray();
        }

        /// <summary>
        /// Ear-clipping triangulation returning indices into the polygon.
        /// </summary>
        public static List<int> Triangulate(IReadOnlyList<Vector2> polygon)
        {
            // Ear clipping: finds a strictly convex corner with no other remaining vertex strictly
            // inside its triangle, emits it in polygon order, removes its vertex and scans again.
            // A simple polygon of n points yields n − 2 triangles, as a flat index list whose
            // length is a multiple of 3.
            Internal_TriangulateCallCount++;

            var triangles = new List<int>();
            int count = polygon.Count;
            if (count < 3) return triangles;
            float orientation = SignedArea(polygon) >= 0.0f ? 1.0f : -1.0f;
            var remaining = new List<int>(count);
            for (int index = 0; index < count; index++) remaining.Add(index);
            // Limits the loop. If no ear is found, it stops with the triangles found so far.
            int guard = count * count + 8;
            while (remaining.Count > 3 && guard-- > 0)
            {
                bool clipped = false;
                for (int corner = 0; corner < remaining.Count; corner++)
                {
                    int i0 = remaining[(corner + remaining.Count - 1) % remaining.Count];
                    int i1 = remaining[corner];
                    int i2 = remaining[(corner + 1) % remaining.Count];
                    Vector2 a = polygon[i0], b = polygon[i1], c = polygon[i2];
                    // Reflex and collinear corners are never clipped as ears.
                    if (Cross(b - a, c - b) * orientation <= 1e-7f) continue;
                    bool blocked = false;
                    for (int other = 0; other < remaining.Count; other++)
                    {
                        int candidate = remaining[other];
                        if (candidate == i0 || candidate == i1 || candidate == i2) continue;
                        // Vertices lying exactly on the candidate triangle's edges do not block
                        // it.
                        if (StrictlyInside(polygon[candidate], a, b, c, orientation)) { blocked = true; break; }
                    }

                    if (blocked) continue;
                    triangles.Add(i0);
                    triangles.Add(i1);
                    triangles.Add(i2);
                    // Breaking after removal restarts the scan from the first corner of the
                    // shorter list.
                    remaining.RemoveAt(corner);
                    clipped = true;
                    break;
                }

                if (!clipped) break;
            }

            // The last three indices become the final triangle only if clipping got down to
            // exactly three.
            if (remaining.Count == 3)
            {
                triangles.Add(remaining[0]);
                triangles.Add(remaining[1]);
                triangles.Add(remaining[2]);
            }

            return triangles;
        }

        /// <summary>
        /// Shoelace formula, positive for counter-clockwise order with y up. For
        /// (0,0),(1,0),(1,1),(0,1): 0 + 1 + 1 + 0 = 2, halved to 1.
        /// </summary>
        public static float SignedArea(IReadOnlyList<Vector2> polygon)
        {
            float area = 0.0f;
            for (int index = 0; index < polygon.Count; index++)
            {
                Vector2 a = polygon[index];
                Vector2 b = polygon[(index + 1) % polygon.Count];
                area += a.x * b.y - b.x * a.y;
            }

            return area * 0.5f;
        }

        /// <summary>Tight bounds spanning a set of polygons.</summary>
        public static Rect Bounds(IEnumerable<Vector2[]> polygons)
        {
            // The first point sets both corners, so points that are all positive are not pulled
            // toward the origin. No points at all gives Rect.zero.
            bool any = false;
            var minimum = Vector2.zero;
            var maximum = Vector2.zero;
            foreach (Vector2[] polygon in polygons)
            {
                foreach (Vector2 point in polygon)
                {
                    if (!any) { minimum = maximum = point; any = true; continue; }
                    minimum = Vector2.Min(minimum, point);
                    maximum = Vector2.Max(maximum, point);
                }
            }

            return any ? Rect.MinMaxRect(minimum.x, minimum.y, maximum.x, maximum.y) : Rect.zero;
        }

        /// <summary>
        /// Where the infinite line through p and q meets x = 0. Example: p (2,5), q (−2,1) gives t
        /// = 0.5 and y = 3. A near-vertical line returns p's y.
        /// </summary>
        private static Vector2 AxisCrossing(Vector2 p, Vector2 q)
        {
            float dx = q.x - p.x;
            if (Mathf.Abs(dx) < 1e-6f) return new Vector2(0.0f, p.y);
            float t = -p.x / dx;
            return new Vector2(0.0f, p.y + t * (q.y - p.y));
        }

        private static Vector2 Mirror(Vector2 p) => new Vector2(-p.x, p.y);

        /// <summary>
        /// The segment turned clockwise at unit length, which points outward for a positive-area
        /// polygon; orientation flips it otherwise. A zero-length edge gives a zero vector.
        /// </summary>
        private static Vector2 OutwardNormal(Vector2 a, Vector2 b, float orientation)
        {
            var segment = b - a;
            float length = segment.magnitude;
            return length < 1e-6f ? Vector2.zero : new Vector2(segment.y, -segment.x) / length * orientation;
        }

        private static float Cross(Vector2 a, Vector2 b) => a.x * b.y - a.y * b.x;

        /// <summary>
        /// True only when p is more than 1e-6 to the interior side of all three edges.
        /// </summary>
        private static bool StrictlyInside(Vector2 p, Vector2 a, Vector2 b, Vector2 c, float orientation)
        {
            return Cross(b - a, p - a) * orientation > 1e-6f &&
                   Cross(c - b, p - b) * orientation > 1e-6f &&
                   Cross(a - c, p - c) * orientation > 1e-6f;
        }
    }
}
