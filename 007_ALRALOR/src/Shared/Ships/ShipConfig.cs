/*
 * Plain data model of a ship config: identity, classification, footprint, hull, propulsion,
 * flight-assist tuning and media, plus factory presets for large static structures. Every section
 * except AssemblyProfile starts as a fresh object, so code can read Meta, Hull or FlightAssist of
 * a config built with new without null checks.
 */
using System;

namespace ALRALOR.Shared.Ships;

public class ShipConfig
{
    /// <summary>
    /// Has no initializer, so this is null unless set, unlike the sections below.
    /// </summary>
    public ShipAssemblyProfileReference AssemblyProfile { get; set; }
    public ShipMeta Meta { get; set; } = new();
    public ShipClassification Classification { get; set; } = new();
    public ShipGeometry Geometry { get; set; } = new();
    public ShipHull Hull { get; set; } = new();
    public ShipPropulsion Propulsion { get; set; } = new();
    public FlightAssist FlightAssist { get; set; } = new();
    public ShipMedia Media { get; set; } = new();

    /// <summary>
    /// Builds a station-sized config from a footprint. Only Meta, Classification, Geometry and Hull
    /// are set, height and hull figures are zero, and Propulsion, FlightAssist and Media keep their
    /// defaults.
    /// </summary>
    public static ShipConfig StationLargePreset(float lengthM, float widthM)
        => new ShipConfig {
            Meta = new ShipMeta {
                Id = "station_large_preset",
                Name = "Station (Large)",
                Manufacturer = "n/a",
                Version = "mvp-1a-pr-2b"
            },
            Classification = new ShipClassification { Size = "capital", Type = "station" },
            Geometry = new ShipGeometry { Length_m = lengthM, Width_m = widthM, Height_m = 0f },
            Hull = new ShipHull { DryMass_t = 0f, MaxCargoMass_t = 0f, Hull_HP = 0f }
        };

    /// <summary>
    /// Same shape as StationLargePreset, differing only in its id, name and platform type.
    /// </summary>
    public static ShipConfig AbandonedPlatformPreset(float lengthM, float widthM)
        => new ShipConfig {
            Meta = new ShipMeta {
                Id = "abandoned_platform_preset",
                Name = "Abandoned Platform",
                Manufacturer = "n/a",
                Version = "mvp-1a-pr-2b"
            },
            Classification = new ShipClassification { Size = "capital", Type = "platform" },
            Geometry = new ShipGeometry { Length_m = lengthM, Width_m = widthM, Height_m = 0f },
            Hull = new ShipHull { DryMass_t = 0f, MaxCargoMass_t = 0f, Hull_HP = 0f }
        };

    /// <summary>
    /// Same shape again, with its own meta and a decoration type.
    /// </summary>
    public static ShipConfig CargoDecorationPreset(float lengthM, float widthM)
        => new ShipConfig {
            Meta = new ShipMeta {
                Id = "cargo_transport_preset",
                Name = "Cargo Transport (Decoration)",
                Manufacturer = "n/a",
                Version = "decorations-2026-06-09"
            },
            Classification = new ShipClassification { Size = "capital", Type = "decoration" },
            Geometry = new ShipGeometry { Length_m = lengthM, Width_m = widthM, Height_m = 0f },
            Hull = new ShipHull { DryMass_t = 0f, MaxCargoMass_t = 0f, Hull_HP = 0f }
        };

    /// <summary>
    /// Same shape for a gate column; the caller's length and width still set the collision radius.
    /// </summary>
    public static ShipConfig GateColumnPreset(float lengthM, float widthM)
        => new ShipConfig {
            Meta = new ShipMeta {
                Id = "gate_column_preset",
                Name = "Gate Column",
                Manufacturer = "n/a",
                Version = "i2-pr-3b"
            },
            Classification = new ShipClassification { Size = "capital", Type = "gate_column" },
            Geometry = new ShipGeometry { Length_m = lengthM, Width_m = widthM, Height_m = 0f },
            Hull = new ShipHull { DryMass_t = 0f, MaxCargoMass_t = 0f, Hull_HP = 0f }
        };
}

/// <summary>
/// Names an assembly profile by id and revision; both default to empty strings.
/// </summary>
public sealed class ShipAssemblyProfileReference
{
    public string ProfileId { get; set; } = "";
    public string ProfileRevision { get; set; } = "";
}

/// <summary>
/// Identity strings default to empty, so a new config has a blank Id and ShipCatalog.Register
/// rejects it until Meta.Id is set.
/// </summary>
public class ShipMeta
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Manufacturer { get; set; } = "";
    public string Version { get; set; } = "0.8.7";
}

/// <summary>
/// These defaults describe a light fighter when a config leaves classification unset.
/// </summary>
public class ShipClassification
{
    public string Size { get; set; } = "light";
    public string Type { get; set; } = "fighter";
}

// Горизонтальный контур корабля — Длина (Length_m, ось шага/перед-зад)
// x Ширина (Width_m, ось крена/борт-борт). Вертикальный размер (Height_m) —
// декоративный, для коллизионного радиуса НЕ используется.
public class ShipGeometry
{
    public float Length_m { get; set; } // ось X, шаг (перед-зад)
    public float Width_m { get; set; }  // ось Z, крен (борт-борт)
    public float Height_m { get; set; } // декоративная, для коллизии не используется

    /// <summary>
    /// Radius of the circle through the four corners of the length-by-width rectangle, which is
    /// half its diagonal. Length 30 and width 40 give sqrt(900 + 1600) / 2 = 25.
    /// </summary>
    public float CollisionRadius_m => MathF.Sqrt(
        Length_m * Length_m + Width_m * Width_m) / 2f;
}

public class ShipHull
{
    public float DryMass_t { get; set; }       // Сухая масса
    public float MaxCargoMass_t { get; set; }  // Макс. масса груза
    /// <summary>
    /// Copied into a starter ship's CapacityScu by FixedShipPresets.CreateStarter.
    /// </summary>
    public float BayCapacityScu { get; set; }
    /// <summary>
    /// Also seeds both Health and MaxHealth of starter ships.
    /// </summary>
    public float Hull_HP { get; set; }         // Прочность корпуса
}

/// <summary>
/// Thrust, dry-mass acceleration and angular acceleration, each split per axis; all values start at
/// zero.
/// </summary>
public class ShipPropulsion
{
    public ThrustForce ThrustForce_MN { get; set; } = new();
    public Acceleration AccelerationAtDryMass_mps2 { get; set; } = new();
    public AngularAcceleration AngularAcceleration_dps2 { get; set; } = new();
}

public class ThrustForce
{
    public float Forward { get; set; }
    public float Reverse { get; set; }
    public float Lateral { get; set; }
}

public class Acceleration
{
    public float Forward { get; set; }
    public float Reverse { get; set; }
    public float Lateral { get; set; }
}

public class AngularAcceleration
{
    public float Pitch { get; set; }  // тангаж (вверх-вниз)
    public float Yaw { get; set; }    // рыскание (лево-право)
    public float Roll { get; set; }   // крен (поворот влево-вправо)
}

/// <summary>
/// Flight-assist tuning with nonzero defaults, while the nested speed-limit groups stay at zero
/// until a config sets them.
/// </summary>
public class FlightAssist
{
    public float ComfortableBrakingTime_s { get; set; } = 3.5f;
    public float EmergencyBrakingTime_s { get; set; } = 0.2f;
    public float ComfortableAngularStopTime_s { get; set; } = 1.0f;
    public float ComfortableLateralDampingAccel_mps2 { get; set; } = 20f;
    public CrewGLimit CrewGLimit { get; set; } = new();
    public SpeedLimits SpeedLimits_mps { get; set; } = new();
    public AngularSpeedLimits AngularSpeedLimits_dps { get; set; } = new();
    public float CoastDeadzone_mps { get; set; } = 1.5f;
    public float YawCourseEpsilon_deg { get; set; } = 0.5f;
    public float YawAntipodeEpsilon_deg { get; set; } = 1.0f;
}

public class CrewGLimit { public float Linear_g { get; set; } = 10.0f; }

public class SpeedLimits
{
    public float Forward { get; set; }
    public float Reverse { get; set; }
    public float Lateral { get; set; }
    public float Vertical { get; set; }
}

public class AngularSpeedLimits
{
    public float Pitch { get; set; }
    public float Yaw { get; set; }
    public float Roll { get; set; }
}

public class LinearSpeedMax
{
    public float Forward { get; set; }
    public float Reverse { get; set; }
    public float Lateral { get; set; }
    public float Vertical { get; set; }
}

public class AngularSpeedMax
{
    public float Pitch { get; set; }
    public float Yaw { get; set; }
    public float Roll { get; set; }
}

/// <summary>
/// The sprite name defaults to empty rather than null.
/// </summary>
public class ShipMedia { public SpriteInfo Sprite { get; set; } = new(); }
public class SpriteInfo { public string Name { get; set; } = ""; }
