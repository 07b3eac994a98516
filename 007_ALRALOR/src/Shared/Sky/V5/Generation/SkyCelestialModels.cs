/*
 * A generator version tag and small byte-backed planet-look enums. Some start at 0 with a default
 * entry, others at 1; PlanetMaterialClass and PlanetShaderClass share the names GasGiant and
 * CloudIce but with different numbers (1 and 2 versus 0 and 1).
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ALRALOR.Shared.Sky.V5.Generation;

public static class SkyCelestialVersions
{
    public const string Generator = "sky-celestial-v3";
}

public enum PlanetArtDirection : byte
{
    None = 0,
    CrossroadsAmberRing = 1
}

public enum PlanetMaterialClass : byte
{
    GasGiant = 1,
    CloudIce = 2,
    RockyCratered = 3
}

public enum PlanetRingStyle : byte
{
    Dust = 1,
    Ice = 2
}

public enum PlanetSpotStyle : byte
{
    None = 0,
    Rust = 1,
    Cream = 2
}

public enum PlanetRockyLook : byte
{
    V4 = 0,
    Lunar = 1
}

public enum PlanetShaderClass : byte
{
    GasGiant = 0,
    CloudIce = 1,
    HazyMethane = 2,
    RockyDust = 3
}

public enum SectorAmbientMode : byte
{
    Flat = 0,
    Trilight = 1
}
