/*
 * Timings, peak memory and written paths from one bake, with preview paths kept separate from the
 * package files.
 */
namespace ALRALOR.Tools.SkyBake;

public sealed class SkyBakeResult
{
    public required string ManifestPath { get; init; }
    public required IReadOnlyList<string> Files { get; init; }
    public required IReadOnlyList<string> Previews { get; init; }
    public required double BakeSeconds { get; init; }
    public required double TotalSeconds { get; init; }
    public required long PeakWorkingSetBytes { get; init; }
}
