/*
 * Defines the value types for one field sample and the sampler that produces them.
 * FieldGeometrySampler first moves a field's centre by its harmonic drift at the query time. It
 * then turns the query position's offset from that centre into a raw inside-distance ratio for the
 * field's shape, clamps it to 0..1 and smooths it. FieldContribution scales the field value by
 * that weight into the one sub-contribution matching the family. Public overloads validate time,
 * position and index, while internal overloads assume validated input and are reused by
 * EnvironmentSource and FieldPathSampler.
 */
namespace ALRALOR.Shared.Fields;

public readonly struct EnvironmentQuery { public EnvironmentQuery(Math.Vector2 position, double worldTimeSeconds) { Position = position; WorldTimeSeconds = worldTimeSeconds; } public Math.Vector2 Position { get; } public double WorldTimeSeconds { get; } }

/// <summary>
/// Shape precedence is strip, then annulus, then ellipse (positive minor axis), then circle. A
/// nonpositive minor axis makes SemiAxisBM fall back to the outer radius.
/// </summary>
public readonly struct FieldGeometry
{
    /// <summary>
    /// The centre is stored in double, and Center and End narrow it to float only when read.
    /// </summary>
    internal double X { get; }
    internal double Y { get; }
    public Math.Vector2 Center => new((float)X, (float)Y);
    public bool IsAnnulus { get; }
    public FieldShapeKind Shape { get; }
    public double SemiAxisAM => OuterRadiusM;
    public double SemiAxisBM { get; }
    public double RotationRadians { get; }
    /// <summary>
    /// For strips the sampler uses these deltas divided by the outer radius as the axis direction,
    /// and 0..outer radius as the span along that axis.
    /// </summary>
    public double StripDeltaXM { get; }
    public double StripDeltaYM { get; }
    public Math.Vector2 Start => Center;
    public Math.Vector2 End => new((float)(X + StripDeltaXM), (float)(Y + StripDeltaYM));
    /// <summary>
    /// A strip's width is stored in the minor-axis slot, and every other shape reports zero width.
    /// </summary>
    public double WidthM => Shape == FieldShapeKind.Strip ? SemiAxisBM : 0d;
    public double InnerRadiusM { get; }
    public double OuterRadiusM { get; }
    internal FieldGeometry(double x, double y, bool ring, double inner, double outer, double minor = 0d, double rotation = 0d, bool strip = false, double stripDeltaXM = 0d, double stripDeltaYM = 0d) { X = x; Y = y; IsAnnulus = ring; InnerRadiusM = inner; OuterRadiusM = outer; SemiAxisBM = minor > 0d ? minor : outer; RotationRadians = rotation; StripDeltaXM = stripDeltaXM; StripDeltaYM = stripDeltaYM; Shape = strip ? FieldShapeKind.Strip : ring ? FieldShapeKind.Annulus : minor > 0d ? FieldShapeKind.Ellipse : FieldShapeKind.Circle; }
}

/// <summary>
/// Each sub-contribution holds the family value already multiplied by the field's smoothed weight.
/// </summary>
public readonly struct ThermalContribution { public double DeltaTemperatureK { get; } internal ThermalContribution(double value) { DeltaTemperatureK = value; } }
public readonly struct WindContribution { public double Strength { get; } public Math.Vector2 Direction { get; } internal WindContribution(double strength, Math.Vector2 direction) { Strength = strength; Direction = direction; } }
public readonly struct ResistanceContribution { public double Coefficient { get; } internal ResistanceContribution(double value) { Coefficient = value; } }
public readonly struct DustContribution { public double VisualAttenuationPerKm { get; } internal DustContribution(double value) { VisualAttenuationPerKm = value; } }
public readonly struct EmStormContribution { public double PowerW { get; } internal EmStormContribution(double value) { PowerW = value; } }

public readonly struct FieldContribution
{
    public string FieldId { get; }
    public FieldFamily Family { get; }
    public FieldGeometry Geometry { get; }
    public double Weight01 { get; }
    public ThermalContribution? Thermal { get; }
    public WindContribution? Wind { get; }
    public ResistanceContribution? Resistance { get; }
    public DustContribution? Dust { get; }
    public EmStormContribution? EmStorm { get; }
    /// <summary>
    /// The family value is scaled by the weight; only the field's own family gets a sub-contribution,
    /// and none at all when the weight is not positive.
    /// </summary>
    internal FieldContribution(in CompiledField field, FieldGeometry geometry, double weight, Math.Vector2 direction)
    {
        FieldId = field.Id; Family = field.Family; Geometry = geometry; Weight01 = weight;
        // Every sub-contribution starts null, so a nonpositive weight or an unmatched family
        // leaves none of them set.
        Thermal = null; Wind = null; Resistance = null; Dust = null; EmStorm = null;
        if (weight <= 0d) return;
        double value = field.Value * weight;
        // Families without a case here get no sub-contribution even when the weight is positive.
        switch (field.Family)
        {
            case FieldFamily.Thermal: Thermal = new ThermalContribution(value); break;
            case FieldFamily.SolarWind: Wind = new WindContribution(value, direction); break;
            case FieldFamily.ResistiveMedium: Resistance = new ResistanceContribution(value); break;
            case FieldFamily.Dust: Dust = new DustContribution(value); break;
            case FieldFamily.EmStorm: EmStorm = new EmStormContribution(value); break;
        }
    }
}

public static class FieldGeometrySampler
{
    public static Fields.FieldGeometry Geometry(EnvironmentDataset dataset, int index, double worldTimeSeconds)
    {
        ValidateTime(worldTimeSeconds);
        EnvironmentDataset.Require(dataset != null, "dataset", "Required input");
        EnvironmentDataset.Require(index >= 0 && index < dataset.Count, "field.index", "Index outside dataset");
        return Geometry(dataset.Fields[index], worldTimeSeconds);
    }

    public static FieldContribution Sample(EnvironmentDataset dataset, int index, EnvironmentQuery query)
    {
        Validate(query);
        EnvironmentDataset.Require(dataset != null, "dataset", "Required input");
        EnvironmentDataset.Require(index >= 0 && index < dataset.Count, "field.index", "Index outside dataset");
        return Sample(dataset.Fields[index], query);
    }

    /// <summary>
    /// Dividing by the larger magnitude keeps the squares from overflowing or underflowing.
    /// Example: (3, 4) gives magnitude 4 and sqrt(0.5625 + 1) = 1.25, so the result is 5.
    /// </summary>
    public static double Hypot(double x, double y)
    {
        double magnitude = System.Math.Max(System.Math.Abs(x), System.Math.Abs(y));
        if (double.IsInfinity(magnitude)) return double.PositiveInfinity;
        if (magnitude == 0d) return 0d;
        return magnitude * System.Math.Sqrt((x / magnitude) * (x / magnitude) + (y / magnitude) * (y / magnitude));
    }

    internal static void ValidateTime(double time)
    {
        EnvironmentDataset.Require(EnvironmentDataset.Finite(time) && time >= 0d, "query.worldTimeSeconds", "Expected finite nonnegative time");
    }

    internal static void ValidatePosition(Math.Vector2 position) => EnvironmentDataset.Require(EnvironmentDataset.Finite(position.X) && EnvironmentDataset.Finite(position.Y), "query.position", "Expected finite Vector2");

    internal static void Validate(EnvironmentQuery query) { ValidateTime(query.WorldTimeSeconds); ValidatePosition(query.Position); }

    internal static Fields.FieldGeometry Geometry(in CompiledField field, double time)
    {
        // Time is reduced modulo the period before the sine is taken. Example: Px = 10 and time =
        // 25 give 5/10 = 0.5, so the offset is Ax·sin(π + Fx).
        double x = field.X + field.Ax * System.Math.Sin(2d * System.Math.PI * (time % field.Px / field.Px) + field.Fx);
        double y = field.Y + field.Ay * System.Math.Sin(2d * System.Math.PI * (time % field.Py / field.Py) + field.Fy);
        return new Fields.FieldGeometry(x, y, field.Ring, field.Inner, field.Outer, field.Minor, field.Rotation, field.Strip, field.StripDeltaXM, field.StripDeltaYM);
    }

    internal static FieldContribution Sample(in CompiledField field, EnvironmentQuery query) => Sample(in field, query, Geometry(in field, query.WorldTimeSeconds));
    internal static FieldContribution Sample(in CompiledField field, EnvironmentQuery query, Fields.FieldGeometry geometry)
    {
        // Resource areas always get zero weight and no direction, whatever the position.
        if (field.Family == FieldFamily.ResourceArea) return new FieldContribution(field, geometry, 0d, Math.Vector2.Zero);
        double dx = query.Position.X - geometry.X, dy = query.Position.Y - geometry.Y;
        // The radius uses the same max-scaled length as Hypot, and stays 0 when the query sits
        // exactly on the centre.
        double l = System.Math.Max(System.Math.Abs(dx), System.Math.Abs(dy));
        double radius = 0d;
        if (l > 0d) { double ux = dx / l, uy = dy / l; radius = l * System.Math.Sqrt(ux * ux + uy * uy); }
        // For a ring, the distance is to the nearer of its two boundaries, so the weight peaks
        // midway between the inner and outer radii.
        double distance = field.Ring ? System.Math.Min(radius - field.Inner, field.Outer - radius) : field.Outer - radius;
        // For non-rings, the edge band is the outer part of the radius beyond the Q0 fraction,
        // with field.Edge as the fallback when that band is not positive. Example: Outer 100, Q0
        // 0.8 and radius 90 give distance 10 over edge 20, so rawWeight is 0.5.
        double edge = field.Ring ? field.Edge : field.Outer - field.Outer * field.Q0;
        double rawWeight = distance / (edge > 0d ? edge : field.Edge);
        // The offset is rotated into the ellipse's own frame, and q is the normalized elliptic
        // radius. The weight therefore reaches 1 once q is at most Q0 and reaches 0 at the
        // boundary.
        if (field.Shape == FieldShapeKind.Ellipse)
        {
            double cos = System.Math.Cos(field.Rotation), sin = System.Math.Sin(field.Rotation);
            double lx = cos * dx + sin * dy;
            double ly = -sin * dx + cos * dy;
            double q = Hypot(lx / field.Outer, ly / field.Minor);
            rawWeight = (1d - q) / (1d - field.Q0);
        }
        // This block runs after the ellipse branch, so for strips it replaces any earlier raw
        // weight. The weight is the distance to the nearest end or side of the strip, divided by
        // the edge width.
        if (field.Strip)
        {
            double sx = field.StripDeltaXM / field.Outer, sy = field.StripDeltaYM / field.Outer;
            double along = dx * sx + dy * sy, lateral = -dx * sy + dy * sx;
            rawWeight = System.Math.Min(System.Math.Min(along, field.Outer - along), field.Minor / 2d - System.Math.Abs(lateral)) / field.Edge;
        }
        double clamped = System.Math.Max(0d, System.Math.Min(1d, rawWeight));
        // Smoothstep on the clamped value, so a raw 0.5 becomes 0.5·0.5·(3 − 1) = 0.5, and raw
        // 0.25 becomes 0.15625.
        double weight = clamped * clamped * (3d - 2d * clamped);
        var direction = Math.Vector2.Zero;
        // Wind points along the strip axis for strips. Otherwise it is the radial unit vector
        // turned 90 degrees, with Sign choosing the turn direction.
        if (weight > 0d && field.Family == FieldFamily.SolarWind)
            direction = field.Strip
            ? new Math.Vector2((float)(field.StripDeltaXM / field.Outer), (float)(field.StripDeltaYM / field.Outer))
                : new Math.Vector2((float)(field.Sign * -dy / radius), (float)(field.Sign * dx / radius));
        return new FieldContribution(field, geometry, weight, direction);
    }
}
