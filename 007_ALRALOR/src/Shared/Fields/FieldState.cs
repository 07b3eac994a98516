namespace ALRALOR.Shared.Fields;

public readonly partial struct FieldState
{
    /// <summary>
    /// A null shape is inferred as CompiledField does: strip when a strip delta is set, annulus for a
    /// positive inner radius, ellipse for a positive minor axis, else circle. A null q0 is rebuilt
    /// from the edge: 0 for an annulus or strip, otherwise 1 − edge/outer.
    /// </summary>
    public FieldState(int index, double x, double y, double vx, double vy, double inner, double outer, double edge, double value,
        FieldFamily family, FieldShapeKind? shape = null, double semiAxisBM = 0d, double rotationRadians = 0d,
        double? edgeStartQ0 = null, double stripDeltaXM = 0d, double stripDeltaYM = 0d)
    {
        Index = index; X = x; Y = y; Vx = vx; Vy = vy; Inner = inner; Outer = outer; Edge = edge; Value = value; Family = family;
        Shape = shape ?? (stripDeltaXM != 0d || stripDeltaYM != 0d ? FieldShapeKind.Strip : inner > 0d ? FieldShapeKind.Annulus
            : semiAxisBM > 0d ? FieldShapeKind.Ellipse : FieldShapeKind.Circle);
        SemiAxisBM = semiAxisBM; RotationRadians = rotationRadians;
        EdgeStartQ0 = edgeStartQ0 ?? (Shape == FieldShapeKind.Annulus || Shape == FieldShapeKind.Strip ? 0d : 1d - edge / outer);
        StripDeltaXM = stripDeltaXM; StripDeltaYM = stripDeltaYM;
    }
}
