using ALRALOR.Shared.Config;
using ALRALOR.Shared.Math;

namespace ALRALOR.Shared.Physics;

/// <summary>
/// Jump-gate geometry. A gate at rotation θ faces along its front normal (cos θ, sin θ); its
/// transit line runs along (−sin θ, cos θ). Two square columns stand on the line, symmetric about
/// the gate position, with a clear gap D between their collision circles.
/// </summary>
public static class GateGeometry
{
    private const float Deg2Rad = MathF.PI / 180f;

    /// <summary>Calibre S is the measured placed model (gap 339 m, column side 60 m); each larger calibre doubles it.</summary>
    private const float GapS_m = 339f;
    private const float ColumnSideS_m = 60f;

    public static Vector2 FrontNormal(float rotDeg)
    {
        float r = rotDeg * Deg2Rad;
        return new Vector2(MathF.Cos(r), MathF.Sin(r));
    }

    public static Vector2 LineDirection(float rotDeg)
    {
        float r = rotDeg * Deg2Rad;
        return new Vector2(-MathF.Sin(r), MathF.Cos(r));
    }

    /// <summary>Clear gap between the columns, metres.</summary>
    public static float GapWidth_m(GateCaliber caliber) => GapS_m * Scale(caliber);

    /// <summary>Side of a square column, metres; 0 for an unknown calibre (no columns).</summary>
    public static float ColumnSide_m(GateCaliber caliber) => ColumnSideS_m * Scale(caliber);

    /// <summary>Collision radius of a column: half the diagonal of its square.</summary>
    public static float ColumnCollisionRadius_m(GateCaliber caliber)
    {
        float side = ColumnSide_m(caliber);
        return MathF.Sqrt(side * side + side * side) / 2f;
    }

    /// <summary>Centre of the column on side −1 or +1 of the line.</summary>
    public static Vector2 ColumnCenter(Vector2 gatePosition, float entryRotDeg, GateCaliber caliber, int side)
    {
        float offset = GapWidth_m(caliber) * 0.5f + ColumnCollisionRadius_m(caliber);
        return gatePosition + LineDirection(entryRotDeg) * (MathF.Sign(side) * offset);
    }

    private static float Scale(GateCaliber caliber) => caliber switch
    {
        GateCaliber.S => 1f,
        GateCaliber.M => 2f,
        GateCaliber.L => 4f,
        GateCaliber.XL => 8f,
        _ => 0f,
    };
}
