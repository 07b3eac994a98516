/*
 * Finds where the straight segment from a to b crosses each field's region at a given time, as
 * intervals of the segment parameter u, where u = 0 is a and u = 1 is b. Query validates the
 * input, counts intervals over all fields, checks the buffer, then fills it in dataset order with
 * the same per-field intersection. Rings can give two intervals, other shapes one, and resource
 * areas none. Crossings follow the geometric boundary, not the smoothed weight, except for a
 * zero-length segment, which falls back to a weight test at a.
 */
namespace ALRALOR.Shared.Fields;

public readonly struct FieldPathInterval { public string FieldId { get; } public double StartU { get; } public double EndU { get; } internal FieldPathInterval(string id, double start, double end) { FieldId = id; StartU = start; EndU = end; } }

public static class FieldPathSampler
{
    public static int Query(EnvironmentDataset dataset, Math.Vector2 a, Math.Vector2 b, double worldTimeSeconds, FieldPathInterval[] buffer)
    {
        FieldGeometrySampler.ValidateTime(worldTimeSeconds);
        FieldGeometrySampler.ValidatePosition(a);
        FieldGeometrySampler.ValidatePosition(b);
        EnvironmentDataset.Require(dataset != null, "dataset", "Required input");
        EnvironmentDataset.Require(buffer != null, "buffer", "Required output buffer");
        int needed = 0;
        foreach (ref readonly var field in dataset.Fields.AsSpan()) needed += Intersect(in field, a, b, worldTimeSeconds, out _, out _);
        if (buffer.Length < needed) throw new FieldBufferTooSmallException(needed);
        int position = 0;
        foreach (ref readonly var field in dataset.Fields.AsSpan())
        {
            int count = Intersect(in field, a, b, worldTimeSeconds, out var first, out var second);
            if (count > 0) buffer[position++] = first;
            if (count > 1) buffer[position++] = second;
        }
        // The returned count is exactly the number of intervals written.
        return needed;
    }

    private static int Intersect(in CompiledField field, Math.Vector2 a, Math.Vector2 b, double time, out FieldPathInterval first, out FieldPathInterval second)
    {
        first = default; second = default;
        if (field.Family == FieldFamily.ResourceArea) return 0;
        // The differences are taken in double rather than in float.
        double dx = (double)b.X - a.X, dy = (double)b.Y - a.Y;
        if (dx == 0d && dy == 0d)
        {
            if (FieldGeometrySampler.Sample(in field, new EnvironmentQuery(a, time)).Weight01 <= 0d) return 0;
            first = new FieldPathInterval(field.Id, 0d, 1d); return 1;
        }
        var g = FieldGeometrySampler.Geometry(in field, time);
        double cx = a.X - g.X, cy = a.Y - g.Y;
        if (field.Strip)
        {
            double ux = field.StripDeltaXM / field.Outer;
            double uy = field.StripDeltaYM / field.Outer;
            double s = 0d, e = 1d;
            // Clips u first to 0..outer along the strip axis, then to ±half the minor axis across
            // it. s and e start at 0 and 1, so the result never leaves the segment.
            if (!Slab(cx * ux + cy * uy, dx * ux + dy * uy, 0d, field.Outer, ref s, ref e)
                || !Slab(-cx * uy + cy * ux, -dx * uy + dy * ux, -field.Minor / 2d, field.Minor / 2d, ref s, ref e)) return 0;
            first = new FieldPathInterval(field.Id, s, e); return 1;
        }
        double r = field.Outer;
        // Maps the ellipse onto a unit circle by rotating into its frame and dividing by each
        // semi-axis. The map is linear, so the u values found there also hold for the original
        // segment.
        if (field.Shape == FieldShapeKind.Ellipse)
        {
            double cos = System.Math.Cos(field.Rotation), sin = System.Math.Sin(field.Rotation);
            double px = (cos * cx + sin * cy) / field.Outer;
            double py = (-sin * cx + cos * cy) / field.Minor;
            double qx = (cos * dx + sin * dy) / field.Outer;
            double qy = (-sin * dx + cos * dy) / field.Minor;
            cx = px; cy = py; dx = qx; dy = qy; r = 1d;
        }
        double m = FieldGeometrySampler.Hypot(dx, dy), ux2 = dx / m, uy2 = dy / m;
        // pr is the distance along the unit direction from a to the point closest to the centre,
        // and perp is the centre's perpendicular distance from the line.
        double pr = -(cx * ux2 + cy * uy2), perp = cx * uy2 - cy * ux2;
        if (!Disk(r, pr, perp, m, out double os, out double oe)) return 0;
        // The outer chord is returned whole when the field is not a ring, the line misses the
        // hole, or the hole's chord lies outside it; otherwise the hole is cut out. Example: an
        // outer chord of u 0.2..0.8 and a hole of 0.4..0.6 give 0.2..0.4 and 0.6..0.8.
        if (!field.Ring || !Disk(field.Inner, pr, perp, m, out double istart, out double iend) || iend <= os || istart >= oe)
        {
            first = new FieldPathInterval(field.Id, os, oe); return 1;
        }
        int count = 0;
        if (istart > os) { first = new FieldPathInterval(field.Id, os, istart); count++; }
        if (iend < oe)
        {
            var interval = new FieldPathInterval(field.Id, iend, oe);
            if (count == 0) first = interval; else second = interval;
            count++;
        }
        return count;
    }

    private static bool Slab(double origin, double delta, double low, double high, ref double start, ref double end)
    {
        // A segment parallel to the slab is either wholly inside or wholly outside it, and lying
        // exactly on a boundary counts as outside.
        if (delta == 0d) return origin > low && origin < high;
        double a = (low - origin) / delta, b = (high - origin) / delta;
        start = System.Math.Max(start, System.Math.Min(a, b));
        end = System.Math.Min(end, System.Math.Max(a, b));
        return end > start;
    }

    private static bool Disk(double radius, double projection, double perpendicular, double length, out double start, out double end)
    {
        double absolute = System.Math.Abs(perpendicular);
        start = end = 0d;
        if (absolute >= radius) return false;
        // The half-chord sqrt(r² − p²) is written as r·sqrt((1 − p/r)(1 + p/r)), so large radii
        // are never squared.
        double half = radius * System.Math.Sqrt((radius - absolute) / radius * (1d + absolute / radius));
        // Dividing by the segment length turns distances along the line into u, and clamping keeps
        // the chord inside the segment. Example: length 10, projection 5 and half-chord 3 give u
        // 0.2..0.8.
        start = System.Math.Max(0d, (projection - half) / length);
        end = System.Math.Min(1d, (projection + half) / length);
        return end > start;
    }
}
