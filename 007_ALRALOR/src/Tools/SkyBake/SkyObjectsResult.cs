using System.Buffers;
using ALRALOR.Shared.Sky.V5.Generation;

namespace ALRALOR.Tools.SkyBake;

// Итог выпечки объектов неба: путь к данным, список файлов и их объём.
public sealed class SkyObjectsResult {
    public required string DataPath { get; init; }
    public required System.Collections.Generic.IReadOnlyList<string> Files { get; init; }
    public required long DataBytes { get; init; }
}
