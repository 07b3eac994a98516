/*
 * Immutable 3-D noise sample coordinate; the indexer maps 0 to X, 1 to Y and anything else to Z.
 */
namespace ALRALOR.Shared.Sky.V5.Generation;

/// <summary>One noise sample coordinate.</summary>
internal readonly struct NoisePoint
{
    public readonly double X, Y, Z;
    public NoisePoint(double x, double y, double z) { X = x; Y = y; Z = z; }
    public double this[int i] => i == 0 ? X : (i == 1 ? Y : Z);
}
