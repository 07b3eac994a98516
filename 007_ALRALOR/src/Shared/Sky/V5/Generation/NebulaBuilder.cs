/*
 * Immutable positional records hold a nebula palette of named vectors plus a read-only anchor
 * list, and a sheet's frame and shape values.
 */
using System.Collections.Generic;

namespace ALRALOR.Shared.Sky.V5.Generation;

public sealed record NebulaPalette(
    SkyVec3 NebulaHalpha,
    SkyVec3 NebulaOxygen,
    SkyVec3 NebulaHaze,
    SkyVec3 Dust,
    SkyVec3 Band,
    SkyVec3 Ambient,
    IReadOnlyList<SkyVec3> Anchors);

/// <summary>
/// Values are stored as given; the record itself neither validates nor normalizes them.
/// </summary>
public sealed record NebulaSheet(
    SkyVec3 Normal,
    SkyVec3 LongAxis,
    SkyVec3 CrossAxis,
    SkyVec3 Center,
    double Amplitude,
    double Frequency,
    double Brightness,
    double Edge,
    SkyVec3 Phase);
