/*
 * Rasterises SVG path strings into an in-memory RGBA buffer and turns that buffer into a Unity
 * sprite. Flatten parses path data into point lists, one per subpath. Fill scan-converts those
 * lists into a coverage mask with the non-zero winding rule, and Stroke stamps a capsule along
 * each segment into a mask. Blend then composites the mask over the shared pixels array. Calls
 * build on each other: every Fill or Stroke paints over what earlier calls drew. ToSprite copies
 * the current buffer with its rows flipped, and AlphaAt samples it in view units.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace ALRALOR.HUD
{
    /// <summary>
    /// Small Unity-safe vector stamper for the SVG-authored weapon-view clusters.
    /// Shapes are filled with supersampled, non-zero-winding scanline rows or
    /// stroked as capsules, then blended over the pixels already drawn.
    /// </summary>
    internal sealed class HudVectorCanvas
    {
        /// <summary>
        /// Sub-scanlines per pixel row, each adding at most 1/Rows coverage: a pixel fully covered
        /// on all four rows gets 4 × 0.25 = 1.
        /// </summary>
        private const int Rows = 4;
        /// <summary>
        /// Largest angle one arc segment may span, so a 90° arc becomes 9 segments.
        /// </summary>
        private const float ArcStepDegrees = 10.0f;
        /// <summary>
        /// Number of line segments each cubic Bézier is split into.
        /// </summary>
        private const int CurveSteps = 16;
        private readonly int width;
        private readonly int height;
        /// <summary>
        /// Pixels per view unit on each axis, applied to every path point before rasterising.
        /// </summary>
        private readonly float scaleX;
        private readonly float scaleY;
        /// <summary>
        /// Row-major, indexed y * width + x, with row 0 matching view y = 0; starts all zero
        /// (transparent black).
        /// </summary>
        private readonly Color[] pixels;
        /// <summary>
        /// RGB given to fully transparent pixels in ToSprite; each Blend call overwrites it with
        /// its colour.
        /// </summary>
        private Color fringe = Color.white;

        /// <summary>
        /// Example: a 256-pixel-wide canvas over a 128-unit view gives scaleX = 2.
        /// </summary>
        public HudVectorCanvas(int pixelWidth, int pixelHeight, float viewWidth, float viewHeight)
        {
            width = pixelWidth;
            height = pixelHeight;
            scaleX = pixelWidth / viewWidth;
            scaleY = pixelHeight / viewHeight;
            pixels = new Color[pixelWidth * pixelHeight];
        }

        /// <summary>
        /// Collects every ring edge in pixel space, then for each sub-scanline finds where the
        /// edges cross it and fills between crossings where the running winding number is non-zero.
        /// </summary>
        public void Fill(string path, Color color)
        {
            var edges = new List<(Vector2 A, Vector2 B)>();
            foreach (List<Vector2> ring in Flatten(path))
            {
                for (int index = 0; index < ring.Count; index++)
                {
                    Vector2 a = Scale(ring[index]);
                    // The modulo wraps the last point back to the first, so rings are closed here
                    // whether or not the path used Z.
                    Vector2 b = Scale(ring[(index + 1) % ring.Count]);
                    if (a.y == b.y) continue;  // horizontal edges define no coverage
                    edges.Add((a, b));
                }
            }

            float[] mask = new float[pixels.Length];
            var xs = new List<(float X, int Winding)>();
            for (int y = 0; y < height; y++)
            {
                for (int row = 0; row < Rows; row++)
                {
                    float yCentre = y + (row + 0.5f) / Rows;
                    xs.Clear();
                    foreach ((Vector2 a, Vector2 b) in edges)
                    {
                        // Half-open range [min, max): at a vertex shared by two edges, only the
                        // edge that starts there counts, so the crossing is not counted twice.
                        if (yCentre < Mathf.Min(a.y, b.y) || yCentre >= Mathf.Max(a.y, b.y)) continue;
                        float t = (yCentre - a.y) / (b.y - a.y);
                        // Edges running toward larger y add +1 and the others add −1; this sign is
                        // what the non-zero rule adds up.
                        xs.Add((a.x + t * (b.x - a.x), b.y > a.y ? 1 : -1));
                    }

                    // Winding is added up left to right, so the crossings must be in x order.
                    xs.Sort((left, right) => left.X.CompareTo(right.X));
                    int winding = 0;
                    // The winding after each crossing decides whether the gap up to the next
                    // crossing is inside. For a simple square, winding becomes ±1 after the left
                    // edge (filled) and returns to 0 after the right edge.
                    for (int index = 0; index + 1 < xs.Count; index++)
                    {
                        winding += xs[index].Winding;
                        if (winding != 0) AddSpan(mask, y, xs[index].X, xs[index + 1].X);
                    }
                }
            }

            Blend(mask, color);
        }

        /// <summary>
        /// Stroke width is in view units. The pixel radius averages both scales: width 2 with
        /// scales 2 and 4 gives radius 1 × 3 = 3. Flatten keeps Z as a closing point, so closed
        /// subpaths get their closing segment.
        /// </summary>
        public void Stroke(string path, float strokeWidth, Color color)
        {
            float[] mask = new float[pixels.Length];
            float radius = strokeWidth * 0.5f * (scaleX + scaleY) * 0.5f;
            foreach (List<Vector2> ring in Flatten(path, keepOpen: true))
            {
                // Only consecutive point pairs are stamped; a subpath with a single point draws
                // nothing.
                for (int index = 0; index + 1 < ring.Count; index++)
                {
                    StampCapsule(mask, Scale(ring[index]), Scale(ring[index + 1]), radius);
                }
            }

            Blend(mask, color);
        }

        /// <summary>
        /// Builds a new mipmapped, clamped, bilinear texture on every call and wraps it in a sprite
        /// with a centred pivot at 100 pixels per unit.
        /// </summary>
        public Sprite ToSprite(string name)
        {
            var texture = new Texture2D(width, height, TextureFormat.RGBA32, mipChain: true)
            {
                name = name, hideFlags = HideFlags.DontSave
            };
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;
            var oriented = new Color[pixels.Length];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    // Any pixel with zero alpha gets the fringe RGB.
                    var colour = pixels[y * width + x];
                    // Transparent pixels take the last blended colour so that
                    // bilinear filtering does not pull in a foreign RGB at edges.
                    if (colour.a <= 0.0f) colour = new Color(fringe.r, fringe.g, fringe.b, 0.0f);
                    // Unity's SetPixels puts row 0 at the bottom, so view row y goes to texture
                    // row height − 1 − y and view y = 0 ends up at the top of the sprite.
                    oriented[(height - 1 - y) * width + x] = colour;
                }
            }

            texture.SetPixels(oriented);
            // Regenerates mipmaps from the new pixels and leaves the texture readable on the CPU.
            texture.Apply(updateMipmaps: true, makeNoLongerReadable: false);
            Sprite sprite = Sprite.Create(
                texture, new Rect(0.0f, 0.0f, width, height), new Vector2(0.5f, 0.5f), 100.0f);
            sprite.name = name;
            sprite.hideFlags = HideFlags.DontSave;
            return sprite;
        }

        /// <summary>
        /// View coordinates are scaled, truncated and clamped, so points outside the view read the
        /// nearest border pixel; −0.5 truncates to 0.
        /// </summary>
        internal float AlphaAt(float viewX, float viewY)
        {
            int x = Mathf.Clamp((int)(viewX * scaleX), 0, width - 1);
            int y = Mathf.Clamp((int)(viewY * scaleY), 0, height - 1);
            return pixels[y * width + x].a;
        }

        private Vector2 Scale(Vector2 point) => new Vector2(point.x * scaleX, point.y * scaleY);

        /// <summary>
        /// Adds one sub-row's fractional coverage across a horizontal span. Example from 2.25 to
        /// 4.5: pixel 2 gets 0.75, pixel 3 gets 1 and pixel 4 gets 0.5, each divided by Rows, with
        /// the mask capped at 1.
        /// </summary>
        private void AddSpan(float[] mask, int y, float from, float to)
        {
            int first = Mathf.Max(0, Mathf.FloorToInt(from));
            // When the span ends exactly on a pixel boundary, that last pixel's span is 0 and the
            // check below skips it.
            int last = Mathf.Min(width - 1, Mathf.FloorToInt(to));
            for (int x = first; x <= last; x++)
            {
                float span = Mathf.Min(to, x + 1) - Mathf.Max(from, x);
                if (span > 0.0f) mask[y * width + x] = Mathf.Min(1.0f, mask[y * width + x] + span / Rows);
            }
        }

        /// <summary>
        /// Checks every pixel centre in the segment's bounding box, padded by radius + 1 and
        /// clipped to the canvas, against its distance to the nearest point on the segment.
        /// </summary>
        private void StampCapsule(float[] mask, Vector2 a, Vector2 b, float radius)
        {
            int left = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(a.x, b.x) - radius - 1.0f));
            int right = Mathf.Min(width - 1, Mathf.CeilToInt(Mathf.Max(a.x, b.x) + radius + 1.0f));
            int bottom = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(a.y, b.y) - radius - 1.0f));
            int top = Mathf.Min(height - 1, Mathf.CeilToInt(Mathf.Max(a.y, b.y) + radius + 1.0f));
            var segment = b - a;
            float lengthSquared = segment.sqrMagnitude;
            for (int y = bottom; y <= top; y++)
            {
                for (int x = left; x <= right; x++)
                {
                    var point = new Vector2(x + 0.5f, y + 0.5f);
                    // Projects the centre onto the segment and clamps t to 0..1, so the ends are
                    // round caps. A zero-length segment uses t = 0 and stamps a disc around a.
                    float t = lengthSquared > 0.0f ? Mathf.Clamp01(Vector2.Dot(point - a, segment) / lengthSquared) : 0.0f;
                    float distance = Vector2.Distance(point, a + segment * t);
                    // Coverage ramps linearly over one pixel: 1 at distance radius − 0.5, 0.5 at
                    // radius, 0 at radius + 0.5.
                    float coverage = Mathf.Clamp01(radius - distance + 0.5f);
                    // Keeps the maximum rather than a sum, so segments that overlap at shared
                    // joints do not darken them.
                    if (coverage > mask[y * width + x]) mask[y * width + x] = coverage;
                }
            }
        }

        /// <summary>
        /// Composites colour over the buffer with the "over" rule and stores non-premultiplied
        /// colour. Example: half coverage of white over opaque black gives oldWeight 0.5, alpha 1
        /// and RGB 0.5.
        /// </summary>
        private void Blend(float[] mask, Color color)
        {
            // Set before the loop, so even an empty mask changes the fringe colour.
            fringe = color;
            for (int index = 0; index < pixels.Length; index++)
            {
                float coverage = mask[index] * color.a;
                // Uncovered pixels are left as they are, which also keeps the division below away
                // from zero alpha.
                if (coverage <= 0.0f) continue;
                Color old = pixels[index];
                float oldWeight = old.a * (1.0f - coverage);
                float alpha = coverage + oldWeight;
                pixels[index] = new Color(
                    (color.r * coverage + old.r * oldWeight) / alpha,
                    (color.g * coverage + old.g * oldWeight) / alpha,
                    (color.b * coverage + old.b * oldWeight) / alpha,
                    alpha);
            }
        }

        /// <summary>
        /// Parses the M, L, H, V, C, S, A and Z path commands, absolute or relative, into one point
        /// list per subpath, starting with its move-to point. Number groups after a command repeat
        /// that command. The path must start with M, because the other drawing commands append to
        /// the current subpath.
        /// </summary>
        internal static List<List<Vector2>> Flatten(string path, bool keepOpen = false)
        {
            var result = new List<List<Vector2>>();
            List<Vector2> current = null;
            var point = Vector2.zero;
            var start = Vector2.zero;
            var lastCubicControl = Vector2.zero;
            char command = ' ';
            char previous = ' ';
            int index = 0;

            while (true)
            {
                SkipSeparators(path, ref index);
                if (index >= path.Length) break;
                // Without a new letter, the last command repeats with the next numbers.
                if (char.IsLetter(path[index])) command = path[index++];

                bool relative = char.IsLower(command);
                // Read before parsing, so every point of a relative command, including both cubic
                // control points, is measured from the command's start point.
                var local = relative ? point : Vector2.zero;
                char upper = char.ToUpperInvariant(command);
                switch (upper)
                {
                    case 'Z':
                        // Fill closes rings itself, so the start point is only added again for
                        // strokes.
                        if (current != null && keepOpen) current.Add(start);
                        point = start;
                        current = null;
                        break;
                    case 'M':
                        point = local + Point(path, ref index);
                        start = point;
                        current = new List<Vector2> { point };
                        result.Add(current);
                        // Coordinate pairs after a move-to are read as line-tos of the same
                        // relativity.
                        command = relative ? 'l' : 'L';
                        break;
                    case 'L':
                        point = local + Point(path, ref index);
                        current.Add(point);
                        break;
                    case 'H':
                        point.x = local.x + Number(path, ref index);
                        current.Add(point);
                        break;
                    case 'V':
                        point.y = local.y + Number(path, ref index);
                        current.Add(point);
                        break;
                    case 'C':
                    case 'S':
                        // S mirrors the previous cubic's second control point through the current
                        // point: point (10,0) and control (8,2) give (12,−2). After any other
                        // command it uses the current point.
                        bool smooth = previous == 'C' || previous == 'S';
                        Vector2 first = upper == 'S' ? (smooth ? point * 2.0f - lastCubicControl : point) : local + Point(path, ref index);
                        Vector2 second = local + Point(path, ref index);
                        Vector2 end = local + Point(path, ref index);
                        // Starts at step 1 because the curve's start point is already in the list;
                        // step 16 gives t = 1, the end point.
                        for (int step = 1; step <= CurveSteps; step++)
                        {
                            current.Add(Bezier(point, first, second, end, step / (float)CurveSteps));
                        }

                        lastCubicControl = second;
                        point = end;
                        break;
                    case 'A':
                        float rx = Number(path, ref index);
                        float ry = Number(path, ref index);
                        float rotation = Number(path, ref index);
                        bool large = Number(path, ref index) != 0.0f;
                        bool sweep = Number(path, ref index) != 0.0f;
                        Vector2 end2 = local + Point(path, ref index);
                        AddArc(current, point, end2, rx, ry, rotation, large, sweep);
                        point = end2;
                        break;
                    default:
                        throw new System.FormatException("Unsupported path command: " + command);
                }

                // Stored in upper case, so c and s also count as a preceding cubic for S.
                previous = upper;
            }

            return result;
        }

        /// <summary>
        /// Cubic Bernstein form: t = 0 returns a and t = 1 returns d.
        /// </summary>
        private static Vector2 Bezier(Vector2 a, Vector2 b, Vector2 c, Vector2 d, float t)
        {
            float inverse = 1.0f - t;
            return inverse * inverse * inverse * a + 3.0f * inverse * inverse * t * b + 3.0f * inverse * t * t * c + t * t * t * d;
        }

        /// <summary>
        /// Converts an SVG endpoint arc to centre form, then samples it. It rotates the half-chord
        /// into the ellipse's axes, enlarges the radii if they are too small, finds the centre and
        /// angles, and appends points after from, ending exactly at to.
        /// </summary>
        private static void AddArc(
            List<Vector2> shape, Vector2 from, Vector2 to, float rx, float ry, float rotation, bool large, bool sweep)
        {
            rx = Mathf.Abs(rx);
            ry = Mathf.Abs(ry);
            // A zero radius or coincident endpoints draw a straight line to the end point instead.
            if (rx <= 0.0f || ry <= 0.0f || from == to)
            {
                shape.Add(to);
                return;
            }

            float theta = rotation * Mathf.Deg2Rad;
            float cos = Mathf.Cos(theta);
            float sin = Mathf.Sin(theta);
            var half = (from - to) * 0.5f;
            // Half-chord rotated by −rotation into the ellipse frame, with the chord midpoint as
            // origin.
            var p1 = new Vector2(cos * half.x + sin * half.y, -sin * half.x + cos * half.y);
            float radiusScale = (p1.x * p1.x) / (rx * rx) + (p1.y * p1.y) / (ry * ry);
            // Radii too small to reach both endpoints are scaled up equally until they just fit:
            // radiusScale 4 doubles both.
            if (radiusScale > 1.0f) { rx *= Mathf.Sqrt(radiusScale); ry *= Mathf.Sqrt(radiusScale); }

            float numerator = rx * rx * ry * ry - rx * rx * p1.y * p1.y - ry * ry * p1.x * p1.x;
            float denominator = rx * rx * p1.y * p1.y + ry * ry * p1.x * p1.x;
            // The flags select one of the two possible centres. Max(0, …) stops a slightly
            // negative rounding error from producing NaN.
            float factor = Mathf.Sqrt(Mathf.Max(0.0f, numerator / denominator)) * (large == sweep ? -1.0f : 1.0f);
            var centre = new Vector2(factor * rx * p1.y / ry, -factor * ry * p1.x / rx);
            var midpoint = (from + to) * 0.5f;
            float start = Mathf.Atan2((p1.y - centre.y) / ry, (p1.x - centre.x) / rx);
            // The end point is at −p1 in this midpoint-centred frame.
            float sweepAngle = Mathf.Atan2((-p1.y - centre.y) / ry, (-p1.x - centre.x) / rx) - start;
            // Adds or removes a full turn so the sweep runs in the direction the sweep flag asks
            // for.
            if (sweep && sweepAngle < 0.0f) sweepAngle += Mathf.PI * 2.0f;
            if (!sweep && sweepAngle > 0.0f) sweepAngle -= Mathf.PI * 2.0f;

            // At least two segments; a 180° arc takes 18.
            int steps = Mathf.Max(2, Mathf.CeilToInt(Mathf.Abs(sweepAngle) * Mathf.Rad2Deg / ArcStepDegrees));
            for (int step = 1; step <= steps; step++)
            {
                float angle = start + sweepAngle * step / steps;
                float x = rx * Mathf.Cos(angle) + centre.x;
                float y = ry * Mathf.Sin(angle) + centre.y;
                // Rotates back by +rotation and moves the point from the midpoint frame into path
                // space.
                shape.Add(new Vector2(cos * x - sin * y + midpoint.x, sin * x + cos * y + midpoint.y));
            }

            // Replaces the last sample with the exact end point so rounding cannot leave a gap.
            shape[shape.Count - 1] = to;
        }

        private static Vector2 Point(string path, ref int index) =>
            new Vector2(Number(path, ref index), Number(path, ref index));

        /// <summary>
        /// Reads an optional sign, digits and at most one decimal point, so "0.5.5" yields 0.5 and
        /// then .5. Invariant culture keeps '.' as the decimal separator in any locale. If no
        /// number is found, float.Parse throws FormatException.
        /// </summary>
        private static float Number(string path, ref int index)
        {
            SkipSeparators(path, ref index);
            int start = index;
            if (index < path.Length && (path[index] == '-' || path[index] == '+')) index++;
            bool decimalPoint = false;
            while (index < path.Length)
            {
                char c = path[index];
                if (c == '.' && !decimalPoint) decimalPoint = true;
                else if (!char.IsDigit(c)) break;
                index++;
            }

            return float.Parse(path.Substring(start, index - start), NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Whitespace and commas both act as separators.
        /// </summary>
        private static void SkipSeparators(string path, ref int index)
        {
            while (index < path.Length && (char.IsWhiteSpace(path[index]) || path[index] == ',')) index++;
        }
    }
}
