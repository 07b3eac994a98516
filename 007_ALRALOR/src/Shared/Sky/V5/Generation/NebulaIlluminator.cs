/*
 * Holds one nebula light source: a cube-space direction and a kelvin temperature.
 */
using ALRALOR.Shared.Sky.V5.Contracts;

namespace ALRALOR.Shared.Sky.V5.Generation;

public sealed record NebulaIlluminator(
    SkyVec3 CubeDirection,
    double TemperatureKelvin);
