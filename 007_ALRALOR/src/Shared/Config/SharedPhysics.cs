using System;
using System.IO;
using System.Text.Json;
using ALRALOR.Shared.Ships;

namespace ALRALOR.Shared.Config
{
    /// <summary>
    /// Fallback ship of the shared flight model (the Strizh stub), read from physics.json, which is
    /// embedded in this assembly so the server and the client find the same file. It is used while
    /// no catalog ship is registered. JSON keys are snake_case.
    /// </summary>
    public static class SharedPhysics
    {
        /// <summary>
        /// Must equal the manifest name of the embedded file, or Load throws.
        /// </summary>
        public const string ResourceName = "ALRALOR.Shared.Config.physics.json";

        /// <summary>
        /// Loads once, on the first access to Data. The default Lazy mode is thread-safe and caches
        /// an exception from Load, so a missing or broken resource fails the same way on every
        /// later access.
        /// </summary>
        private static readonly Lazy<SharedPhysicsData> LazyData = new Lazy<SharedPhysicsData>(Load);

        public static SharedPhysicsData Data => LazyData.Value;

        /// <summary>A new config on every call, so callers may change it. Thrust in MN is the
        /// acceleration times the dry mass.</summary>
        public static ShipConfig ToShipConfig()
        {
            var d = Data;
            var p = d.Physics;
            var fa = d.Flight_assist;
            float dryMass_t = d.Hull.Dry_mass_t;
            return new ShipConfig
            {
                Meta = new ShipMeta { Id = d.Meta.Id, Name = d.Meta.Name, Manufacturer = d.Meta.Manufacturer, Version = d.Meta.Version },
                Classification = new ShipClassification { Size = d.Classification.Size, Type = d.Classification.Type },
                Geometry = new ShipGeometry { Length_m = d.Geometry.Length_m, Width_m = d.Geometry.Width_m, Height_m = d.Geometry.Height_m },
                Hull = new ShipHull
                {
                    DryMass_t = dryMass_t,
                    MaxCargoMass_t = d.Hull.Max_cargo_mass_t,
                    BayCapacityScu = d.Hull.Bay_capacity_scu,
                    Hull_HP = d.Hull.Hull_hp
                },
                Propulsion = new ShipPropulsion
                {
                    ThrustForce_MN = new ThrustForce
                    {
                        Forward = p.Forward_accel_mps2 * dryMass_t / 1000f,
                        Reverse = p.Reverse_accel_mps2 * dryMass_t / 1000f,
                        Lateral = p.Strafe_accel_mps2 * dryMass_t / 1000f
                    },
                    AccelerationAtDryMass_mps2 = new Acceleration
                    {
                        Forward = p.Forward_accel_mps2,
                        Reverse = p.Reverse_accel_mps2,
                        Lateral = p.Strafe_accel_mps2
                    },
                    AngularAcceleration_dps2 = new AngularAcceleration
                    {
                        Pitch = p.Pitch_accel_dps2,
                        Yaw = p.Yaw_accel_dps2,
                        Roll = p.Roll_accel_dps2
                    }
                },
                FlightAssist = new FlightAssist
                {
                    ComfortableBrakingTime_s = fa.Comfortable_braking_time_s,
                    EmergencyBrakingTime_s = fa.Emergency_braking_time_s,
                    ComfortableAngularStopTime_s = fa.Comfortable_angular_stop_time_s,
                    ComfortableLateralDampingAccel_mps2 = fa.Comfortable_lateral_damping_accel_mps2,
                    CrewGLimit = new CrewGLimit { Linear_g = fa.Crew_g_limit_linear_g },
                    SpeedLimits_mps = new SpeedLimits
                    {
                        Forward = fa.Speed_forward_mps,
                        Reverse = fa.Speed_reverse_mps,
                        Lateral = fa.Speed_lateral_mps,
                        Vertical = fa.Speed_vertical_mps
                    },
                    AngularSpeedLimits_dps = new AngularSpeedLimits
                    {
                        Pitch = fa.Pitch_speed_max_dps,
                        Yaw = fa.Yaw_speed_max_dps,
                        Roll = fa.Roll_speed_max_dps
                    },
                    CoastDeadzone_mps = fa.Coast_deadzone_mps,
                    YawCourseEpsilon_deg = fa.Yaw_course_epsilon_deg,
                    YawAntipodeEpsilon_deg = fa.Yaw_antipode_epsilon_deg
                },
                Media = new ShipMedia { Sprite = new SpriteInfo { Name = d.Meta.Id } }
            };
        }

        private static SharedPhysicsData Load()
        {
            using Stream stream = typeof(SharedPhysics).Assembly.GetManifestResourceStream(ResourceName)
                ?? throw new InvalidOperationException("physics.json не встроен в сборку: " + ResourceName);
            using var reader = new StreamReader(stream);
            // Case-insensitive matching lets snake_case keys such as "dry_mass_t" bind to the
            // underscored property names. Missing keys keep their defaults of 0 or "". A JSON null
            // document yields null and throws below.
            return JsonSerializer.Deserialize<SharedPhysicsData>(reader.ReadToEnd(),
                       new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                   ?? throw new InvalidOperationException("physics.json пуст.");
        }
    }

    public sealed class SharedPhysicsData
    {
        /// <summary>
        /// Each section starts as a new instance, so a section missing from the file reads as zeros
        /// and empty strings rather than null.
        /// </summary>
        public SharedMetaValues Meta { get; set; } = new();
        public SharedClassificationValues Classification { get; set; } = new();
        public SharedGeometryValues Geometry { get; set; } = new();
        public SharedHullValues Hull { get; set; } = new();
        public SharedPhysicsValues Physics { get; set; } = new();
        /// <summary>
        /// Binds the "flight_assist" key, whose values feed the FlightAssist block of the ship
        /// config.
        /// </summary>
        public SharedFlightAssistValues Flight_assist { get; set; } = new();
    }

    public sealed class SharedMetaValues
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Manufacturer { get; set; } = "";
        public string Version { get; set; } = "";
    }

    public sealed class SharedClassificationValues
    {
        public string Size { get; set; } = "";
        public string Type { get; set; } = "";
    }

    public sealed class SharedGeometryValues
    {
        public float Length_m { get; set; }
        public float Width_m { get; set; }
        public float Height_m { get; set; }
    }

    public sealed class SharedHullValues
    {
        public float Dry_mass_t { get; set; }
        public float Max_cargo_mass_t { get; set; }
        public float Bay_capacity_scu { get; set; }
        public float Hull_hp { get; set; }
    }

    public sealed class SharedPhysicsValues
    {
        public float Forward_accel_mps2 { get; set; }
        public float Reverse_accel_mps2 { get; set; }
        public float Strafe_accel_mps2 { get; set; }
        /// <summary>
        /// Angular values are in degrees per second squared, and they are copied unscaled by mass.
        /// </summary>
        public float Pitch_accel_dps2 { get; set; }
        public float Yaw_accel_dps2 { get; set; }
        public float Roll_accel_dps2 { get; set; }
    }

    public sealed class SharedFlightAssistValues
    {
        public float Comfortable_braking_time_s { get; set; }
        public float Emergency_braking_time_s { get; set; }
        public float Comfortable_angular_stop_time_s { get; set; }
        public float Comfortable_lateral_damping_accel_mps2 { get; set; }
        public float Crew_g_limit_linear_g { get; set; }
        public float Coast_deadzone_mps { get; set; }
        public float Speed_forward_mps { get; set; }
        public float Speed_reverse_mps { get; set; }
        public float Speed_lateral_mps { get; set; }
        public float Speed_vertical_mps { get; set; }
        public float Pitch_speed_max_dps { get; set; }
        public float Yaw_speed_max_dps { get; set; }
        public float Roll_speed_max_dps { get; set; }
        public float Yaw_course_epsilon_deg { get; set; }
        public float Yaw_antipode_epsilon_deg { get; set; }
    }
}
