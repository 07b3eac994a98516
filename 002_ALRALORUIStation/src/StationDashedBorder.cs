/*
 * Draws a dashed outline around a UI Toolkit element with rounded corners, painted through
 * generateVisualContent. The constructor tags the element, listens for style resolution to read
 * the custom --station-dash-color, and hooks Draw; Dispose undoes both hooks. Draw lays out the
 * perimeter as four straight edges and four quarter arcs, running clockwise from just after the
 * top-left corner. It then sizes the dashes and gaps from the top border width and fills each dash
 * as a band between the outer path and a path inset by the stroke.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace ALRALOR.UI.Station
{
    /// <summary>
    /// Draws one continuous dash pattern around a rounded border while leaving the box itself transparent.
    /// </summary>
    internal sealed class StationDashedBorder : System.IDisposable
    {
        /// <summary>
        /// If the resolved style lacks this property, hasColor stays false and Draw paints nothing.
        /// </summary>
        private static readonly CustomStyleProperty<Color> StrokeColor = new CustomStyleProperty<Color>("--station-dash-color");
        private readonly VisualElement owner;
        private Color color;
        private bool hasColor;

        public StationDashedBorder(VisualElement owner)
        {
            this.owner = owner;
            owner.AddToClassList("station-action--dashed");
            owner.RegisterCallback<CustomStyleResolvedEvent>(OnStyleResolved);
            owner.generateVisualContent += Draw;
        }

        public void Dispose()
        {
            owner.UnregisterCallback<CustomStyleResolvedEvent>(OnStyleResolved);
            owner.generateVisualContent -= Draw;
        }

        private void OnStyleResolved(CustomStyleResolvedEvent evt)
        {
            // Repainting here makes Draw run again with the newly resolved color.
            hasColor = owner.customStyle.TryGetValue(StrokeColor, out color);
            owner.MarkDirtyRepaint();
        }

        private void Draw(MeshGenerationContext context)
        {
            float width = owner.layout.width;
            float height = owner.layout.height;
            float stroke = owner.resolvedStyle.borderTopWidth;
            float radius = owner.resolvedStyle.borderTopLeftRadius;
            // Requiring the radius to exceed the stroke keeps the inner arc radius (radius minus
            // inset) above zero.
            if (!hasColor || width <= 0f || height <= 0f || stroke <= 0f || radius <= stroke)
                return;

            // The radius is limited to half the shorter side so straight edge lengths are not
            // negative; a 40×20 box with radius 15 gets radius 10, which gives a top edge of 20
            // and side edges of 0.
            radius = Mathf.Min(radius, Mathf.Min(width, height) * 0.5f);
            // UI Toolkit y grows downward, so Vector2.up points into the box on the top edge. Each
            // arc starts at the angle where the previous line ends; for example, -π/2 is the top
            // of the top-right corner.
            var edges = new[]
            {
                Edge.Line(new Vector2(radius, 0f), Vector2.right, Vector2.up, width - 2f * radius),
                Edge.Arc(new Vector2(width - radius, radius), -Mathf.PI / 2f, radius),
                Edge.Line(new Vector2(width, radius), Vector2.up, Vector2.left, height - 2f * radius),
                Edge.Arc(new Vector2(width - radius, height - radius), 0f, radius),
                Edge.Line(new Vector2(width - radius, height), Vector2.left, Vector2.down, width - 2f * radius),
                Edge.Arc(new Vector2(radius, height - radius), Mathf.PI / 2f, radius),
                Edge.Line(new Vector2(0f, height - radius), Vector2.down, Vector2.right, height - 2f * radius),
                Edge.Arc(new Vector2(radius, radius), Mathf.PI, radius)
            };
            float length = 0f;
            foreach (var edge in edges)
                length += edge.Length;

            // Truncating to an int only affects the size checks and spacing arithmetic; dashes are
            // still drawn along the full float length.
            int path = (int)length;
            float preferredOn = 3f * stroke;
            float preferredOff = 2f * stroke;
            // A perimeter too short for two preferred dashes gets one solid band all the way
            // round.
            if (path <= 2f * preferredOn)
            {
                FillDash(context.painter2D, edges, 0f, length, stroke);
                return;
            }
            // A short perimeter gets two dashes, at 30% and 20% of the path; for example, stroke 4
            // and path 36 give dash 10.8 and gap 7.2, with dashes starting at 0 and 18.
            if (path <= 2f * (preferredOn + preferredOff))
            {
                preferredOn = path * 0.3f;
                preferredOff = path * 0.2f;
            }
            else
            {
                // "even" spaces the given number of dash/gap pairs exactly, and "fit" spaces one
                // more dash. Whichever gap is closer to the preferred one is used, unless fit is
                // not positive. For example, stroke 2 and path 95 give 9 pairs, even 4.56 and fit
                // 3.5; fit is nearer 4, so there are ten 6-long dashes 9.5 apart.
                int pairs = Mathf.FloorToInt(path / (preferredOn + preferredOff));
                float even = (path - preferredOn * pairs) / pairs;
                float fit = (path - preferredOn * (pairs + 1)) / (pairs + 1);
                preferredOff = fit <= 0f || Mathf.Abs(even - preferredOff) < Mathf.Abs(fit - preferredOff) ? even : fit;
            }

            // The last dash is clipped at the perimeter length, so it never wraps past the start.
            for (float travel = 0f; travel < length; travel += preferredOn + preferredOff)
                FillDash(context.painter2D, edges, travel, Mathf.Min(travel + preferredOn, length), stroke);
        }

        /// <summary>
        /// Traces the outer side forward, crosses to the inner side at the end distance, traces the
        /// inner side backward, and closes, giving a single fillable band.
        /// </summary>
        private void FillDash(Painter2D painter, Edge[] edges, float start, float end, float thickness)
        {
            painter.fillColor = color;
            painter.BeginPath();
            painter.MoveTo(PointAt(edges, start, 0f));
            Append(painter, edges, start, end, 0f, false);
            painter.LineTo(PointAt(edges, end, thickness));
            Append(painter, edges, start, end, thickness, true);
            painter.ClosePath();
            painter.Fill(FillRule.NonZero);
        }

        /// <summary>
        /// Distances past the total length clamp to the end of the last edge.
        /// </summary>
        private static Vector2 PointAt(Edge[] edges, float distance, float inset)
        {
            foreach (var edge in edges)
            {
                if (distance <= edge.Length) return edge.Point(distance, inset);
                distance -= edge.Length;
            }
            var last = edges[edges.Length - 1];
            return last.Point(last.Length, inset);
        }

        /// <summary>Copies a continuous range so Painter2D does not connect separated dashes.</summary>
        private static void Append(Painter2D painter, Edge[] edges, float start, float end, float inset, bool reverse)
        {
            float edgeStart = 0f;
            if (reverse) foreach (var edge in edges) edgeStart += edge.Length;
            for (int index = 0; index < edges.Length; index++)
            {
                var edge = edges[reverse ? edges.Length - 1 - index : index];
                if (reverse) edgeStart -= edge.Length;
                float from = Mathf.Max(start - edgeStart, 0f);
                float to = Mathf.Min(end - edgeStart, edge.Length);
                if (to > from) edge.Append(painter, reverse ? to : from, reverse ? from : to, inset);
                if (!reverse) edgeStart += edge.Length;
            }
        }

        /// <summary>
        /// A zero radius marks a straight edge, where origin is its start point. Otherwise origin
        /// is the arc center, angle is the start angle, and Length is a quarter circumference.
        /// </summary>
        private readonly struct Edge
        {
            private readonly Vector2 origin, direction, inward;
            private readonly float angle, radius;
            public readonly float Length;
            private Edge(Vector2 origin, Vector2 direction, Vector2 inward, float angle, float radius, float length)
            { this.origin = origin; this.direction = direction; this.inward = inward; this.angle = angle; this.radius = radius; Length = length; }
            public static Edge Line(Vector2 start, Vector2 direction, Vector2 inward, float length) => new Edge(start, direction, inward, 0f, 0f, length);
            public static Edge Arc(Vector2 center, float angle, float radius) => new Edge(center, Vector2.zero, Vector2.zero, angle, radius, Mathf.PI * radius * 0.5f);
            public Vector2 Point(float distance, float inset)
            {
                if (radius == 0f) return origin + direction * distance + inward * inset;
                // Moving a distance along the arc advances the angle by distance/radius radians,
                // and the inset shrinks the radius toward the center.
                float a = angle + distance / radius;
                return origin + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * (radius - inset);
            }
            public void Append(Painter2D painter, float from, float to, float inset)
            {
                // A line only needs its end point, because the path already sits at the segment's
                // start.
                if (radius == 0f) { painter.LineTo(Point(to, inset)); return; }
                // An increasing angle sweeps clockwise on screen with y downward, so the reverse
                // pass, where to is below from, sweeps counter-clockwise.
                painter.Arc(origin, radius - inset,
                    new Angle((angle + from / radius) * Mathf.Rad2Deg), new Angle((angle + to / radius) * Mathf.Rad2Deg),
                    to > from ? ArcDirection.Clockwise : ArcDirection.CounterClockwise);
            }
        }
    }
}
