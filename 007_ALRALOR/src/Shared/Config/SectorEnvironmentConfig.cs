using System;
using ALRALOR.Shared.PowerThermal;

namespace ALRALOR.Shared.Config;

/// <summary>
/// Resolved per-sector power/thermal environment: base governor
/// temperatures + the field layer, validated and ready to replace the
/// server's default
/// <see cref="U2.Shared.Fields.FieldRegistry"/>. A null
/// <see cref="LocationConfig.Environment"/> means "server defaults" — the
/// extracted SDK components then use the OSS Dev defaults byte-identically
/// (see <see cref="U2.Shared.Fields.DevFieldDefinitions"/>).
/// </summary>
public sealed class SectorEnvironmentConfig
{
    /// <summary>
    /// Null when the sector overrides no base governor temperatures.
    /// </summary>
    public GovernorEnvironmentV03? Base { get; set; }
    public ALRALOR.Shared.Fields.FieldDefinition[]? Definitions { get; set; }
    /// <summary>
    /// Field layer to place in the sector; null when none are set.
    /// </summary>
    public ALRALOR.Shared.Fields.FieldInstance[]? Instances { get; set; }
}
