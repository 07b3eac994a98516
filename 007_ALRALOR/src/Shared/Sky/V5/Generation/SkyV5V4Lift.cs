/*
 * StarSurfaceMode skips 1, so only 0 and 2 are named; NoiseCoords and V4Mask stay internal, and
 * V4Mask is seven plain float fields.
 */
using System.Diagnostics.CodeAnalysis;
using ALRALOR.Shared.Math;
using ALRALOR.Shared.Sky.V5.Contracts;

namespace ALRALOR.Shared.Sky.V5.Generation;

public enum StarSurfaceMode : byte
{
    None = 0,
    Procedural = 2
}

internal enum NoiseCoords : byte
{
    F32,
    F32StrongOffset,
    F64
}

internal struct V4Mask
{
    public float Density;
    public float Emission;
    public float Silhouette;
    public float Broad;
    public float Outer;
    public float Interior;
    public float Halo;
}
