/*
 * Settings for one bake: output and optional preview folders, cube face size, parallelism, and
 * preview frame and unfold sizes, with defaults for unset values.
 */
namespace ALRALOR.Tools.SkyBake;

public sealed class SkyBakeOptions
{
    public required string OutputDirectory { get; init; }
    public string? PreviewDirectory { get; init; }
    public int FaceSize { get; init; } = 2048;
    public int MaxDegreeOfParallelism { get; init; } = -1;
    public int FrameWidth { get; init; } = 1920;
    public int FrameHeight { get; init; } = 1080;
    public double FrameVerticalFovDegrees { get; init; } = 60;
    public int UnfoldCellSize { get; init; } = 512;
}
