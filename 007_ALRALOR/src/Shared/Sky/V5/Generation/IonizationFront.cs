/*
 * Immutable positional records with value equality hold an ionization front's vectors, amplitude
 * and read-only list of weighted, sized light sources.
 */
using System.Collections.Generic;

namespace ALRALOR.Shared.Sky.V5.Generation;

public sealed record NebulaLightSource(
    SkyVec3 Position,
    double Weight,
    double Radius);

public sealed record IonizationFrontShape(
    SkyVec3 Normal,
    SkyVec3 AxisA,
    SkyVec3 AxisB,
    double Amplitude,
    SkyVec3 Phase,
    SkyVec3 ClusterCenter,
    IReadOnlyList<NebulaLightSource> Sources);
