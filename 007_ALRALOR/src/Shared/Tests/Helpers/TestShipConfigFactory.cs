/*
 * Builds a test ShipConfig from a few adjustable parameters and fills every other value with fixed
 * numbers. Thrust forces are derived from the given dry mass and accelerations, so the force and
 * acceleration sections stay consistent. Each call returns a new instance.
 */
using ALRALOR.Shared.Ships;

namespace ALRALOR.Shared.Tests.Helpers
{
    /// <summary>
    /// Every parameter of CreateTestShip has a default, so a test overrides only the values it
    /// varies and gets the rest unchanged.
    /// </summary>
    public static class TestShipConfigFactory
    {
        /// <summary>
        /// Создаёт конфиг корабля со всеми параметрами инерции.
        /// </summary>
        public static ShipConfig CreateTestShip(
            string id = "test_ship",
            string name = "Test Ship",
            float dryMass_t = 55f,
            float forwardAccel_mps2 = 80f,
            float reverseAccel_mps2 = 40f,
            float lateralAccel_mps2 = 60f,
            float maxCargoMass_t = 10f,
            float yawAccel_dps2 = 200f,
            float yawSpeedMax_dps = 80f,
            float angularStopTime_s = 0.5f,
            float length_m = 18f,
            float width_m = 13f)
        {
            // Tonnes times m/s² gives kilonewtons, so dividing by 1000 yields meganewtons. With
            // the defaults, 80 × 55 / 1000 = 4.4 MN forward, 40 × 55 / 1000 = 2.2 MN reverse and
            // 60 × 55 / 1000 = 3.3 MN lateral. maxCargoMass_t does not enter the sum, so the given
            // accelerations hold at dry mass, which matches the AccelerationAtDryMass_mps2 field
            // they are stored in. A zero dryMass_t gives zero forces.
            float forwardForce_MN = forwardAccel_mps2 * dryMass_t / 1000.0f;
            float reverseForce_MN = reverseAccel_mps2 * dryMass_t / 1000.0f;
            float lateralForce_MN = lateralAccel_mps2 * dryMass_t / 1000.0f;

            // Values that are not parameters are fixed: height 5 m, hull 5500 HP, pitch 180 and
            // roll 220 deg/s², the four speed limits and the 11 g crew limit. BayCapacityScu,
            // EmergencyBrakingTime_s and CoastDeadzone_mps are never assigned and keep whatever
            // defaults their types give them.
            return new ShipConfig
            {
                Meta = new ShipMeta
                {
                    Id = id,
                    Name = name,
                    Manufacturer = "Test Manufacturer",
                    Version = "0.8.7"
                },
                Classification = new ShipClassification
                {
                    Size = "light",
                    Type = "fighter"
                },
                Geometry = new ShipGeometry
                {
                    Length_m = length_m,
                    Width_m = width_m,
                    Height_m = 5.0f
                },
                Hull = new ShipHull
                {
                    DryMass_t = dryMass_t,
                    MaxCargoMass_t = maxCargoMass_t,
                    Hull_HP = 5500f
                },
                Propulsion = new ShipPropulsion
                {
                    ThrustForce_MN = new ThrustForce
                    {
                        Forward = forwardForce_MN,
                        Reverse = reverseForce_MN,
                        Lateral = lateralForce_MN
                    },
                    AccelerationAtDryMass_mps2 = new Acceleration
                    {
                        Forward = forwardAccel_mps2,
                        Reverse = reverseAccel_mps2,
                        Lateral = lateralAccel_mps2
                    },
                    AngularAcceleration_dps2 = new AngularAcceleration
                    {
                        Pitch = 180f,
                        Yaw = yawAccel_dps2,
                        Roll = 220f
                    }
                },
                FlightAssist = new FlightAssist
                {
                    ComfortableBrakingTime_s = 1.5f,
                    ComfortableAngularStopTime_s = angularStopTime_s,
                    CrewGLimit = new CrewGLimit { Linear_g = 11f },
                    SpeedLimits_mps = new SpeedLimits
                    {
                        Forward = 260f,
                        Reverse = 140f,
                        Lateral = 220f,
                        Vertical = 220f
                    },
                    AngularSpeedLimits_dps = new AngularSpeedLimits
                    {
                        Pitch = 90f,
                        Yaw = yawSpeedMax_dps,
                        Roll = 140f
                    }
                },
                Media = new ShipMedia
                {
                    Sprite = new SpriteInfo { Name = "test_sprite" }
                }
            };
        }
    }
}
