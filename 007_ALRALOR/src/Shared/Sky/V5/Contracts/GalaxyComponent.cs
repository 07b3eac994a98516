/*
 * Describes one galaxy placed in a sector's sky and checks its parameters against fixed limits.
 * IsValid needs a defined kind, a finite direction within 1e-9 of unit squared length, a bounded
 * size, inclination and position angle, and a positive brightness no greater than MaxBrightness.
 */
using System;

namespace ALRALOR.Shared.Sky.V5.Contracts;

using Math = System.Math;

public sealed class GalaxyComponent
{
    /// <summary>
    /// This per-sector limit is not checked by IsValid, which looks at one component at a time.
    /// </summary>
    public const int MaxPerSector = 2;
    public const double MinAngularSizeDegrees = 1.0, MaxAngularSizeDegrees = 20.0;
    public const double MaxBrightness = 4.0;

    public GalaxyKind Kind { get; }
    public SkyDirection Direction { get; }
    public double AngularSizeDegrees { get; }
    public double InclinationDegrees { get; }
    public double PositionAngleDegrees { get; }
    public double Brightness { get; }
    public ulong Seed { get; }

    public GalaxyComponent(GalaxyKind kind, SkyDirection direction, double angularSizeDegrees,
        double inclinationDegrees, double positionAngleDegrees, double brightness, ulong seed)
    {
        Kind = kind;
        Direction = direction;
        AngularSizeDegrees = angularSizeDegrees;
        InclinationDegrees = inclinationDegrees;
        PositionAngleDegrees = positionAngleDegrees;
        Brightness = brightness;
        Seed = seed;
    }

    public bool IsValid() =>
        Enum.IsDefined(typeof(GalaxyKind), Kind) &&
        Direction.IsFinite && Math.Abs(Direction.SquaredMagnitude - 1.0) <= 1e-9 &&
        InRange(AngularSizeDegrees, MinAngularSizeDegrees, MaxAngularSizeDegrees) &&
        InRange(InclinationDegrees, 0, 90) &&
        double.IsFinite(PositionAngleDegrees) && PositionAngleDegrees >= 0 && PositionAngleDegrees < 360 &&
        double.IsFinite(Brightness) && Brightness > 0 && Brightness <= MaxBrightness;

    /// <summary>
    /// NaN and infinity fail through IsFinite before the range tests run.
    /// </summary>
    static bool InRange(double v, double lo, double hi) => double.IsFinite(v) && v >= lo && v <= hi;
}
