/*
 * Holds the float planes of one packing variant for six cube faces, with the plane layout and face
 * size.
 */
using ALRALOR.Shared.Sky.V5.Generation;

namespace ALRALOR.Tools.SkyBake;

public sealed class SkySpeedPackData
{
    public required BraraRoPackingVariant Variant { get; init; }
    public BraraRoPlaneLayout Layout { get; init; }
    public required int FaceSize { get; init; }

    /// <summary>По шесть граней; грань — массив плоскостей float.</summary>
    public required float[][][] Faces { get; init; }
}
