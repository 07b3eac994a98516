using System.Text.Json;
using ALRALOR.Shared.Sky.V5.Generation;

namespace ALRALOR.Tools.SkyBake;

/// <summary>
/// A named channel of the pack check: fills the per-face buffers from a spectral cube and
/// optionally writes extra information about itself.
/// </summary>
public sealed record SkyPackCheckCase(string Name,
	Action<SpectralSkyCube, float[][]> Fill, Action<Utf8JsonWriter>? WriteInfo = null);
