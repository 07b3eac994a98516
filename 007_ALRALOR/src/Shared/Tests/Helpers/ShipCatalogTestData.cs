/*
 * Supplies one fixed reference ship configuration and a comparer that checks one ShipConfig
 * against another field by field with NUnit assertions. CanonStrizh builds a new object graph on
 * every call, so callers share no state through it. AssertEqual takes an expected and an actual
 * config. It reads each of the values CanonStrizh sets and gives every check a label, so a failure
 * names the field that differs.
 */
using NUnit.Framework;
using ALRALOR.Shared.Ships;

namespace ALRALOR.Shared.Tests.Helpers
{
    public static class ShipCatalogTestData
    {
        /// <summary>
        /// Because the method is expression-bodied, each call constructs a new ShipConfig with new
        /// nested objects. The propulsion numbers agree with force = mass × acceleration in tonnes
        /// and meganewtons: 2.95 MN over 50 t is 2.95e6 N / 50e3 kg = 59 m/s², and likewise 1.18 MN
        /// gives 23.6 and 0.74 MN gives 14.8. If a thrust or the dry mass changes without the
        /// matching acceleration, the two sections disagree.
        /// </summary>
        public static ShipConfig CanonStrizh() => new ShipConfig
        {
            Meta = new ShipMeta
            {
                Id = "strizh",
                Name = "Стриж",
                Manufacturer = "Русский производитель",
                Version = "0.8.7"
            },
            Classification = new ShipClassification
            {
                Size = "light",
                Type = "civilian"
            },
            Geometry = new ShipGeometry
            {
                Length_m = 27.148f,
                Width_m = 12.0207f,
                Height_m = 5.3135f
            },
            Hull = new ShipHull
            {
                DryMass_t = 50f,
                MaxCargoMass_t = 0f,
                BayCapacityScu = 6f,
                Hull_HP = 1000f
            },
            Propulsion = new ShipPropulsion
            {
                ThrustForce_MN = new ThrustForce
                {
                    Forward = 2.95f,
                    Reverse = 1.18f,
                    Lateral = 0.74f
                },
                AccelerationAtDryMass_mps2 = new Acceleration
                {
                    Forward = 59f,
                    Reverse = 23.6f,
                    Lateral = 14.8f
                },
                AngularAcceleration_dps2 = new AngularAcceleration
                {
                    Pitch = 48f,
                    Yaw = 48f,
                    Roll = 48f
                }
            },
            FlightAssist = new FlightAssist
            {
                ComfortableBrakingTime_s = 3.5f,
                EmergencyBrakingTime_s = 0.2f,
                ComfortableAngularStopTime_s = 1.0f,
                CoastDeadzone_mps = 1.5f,
                CrewGLimit = new CrewGLimit
                {
                    Linear_g = 6.0f
                },
                SpeedLimits_mps = new SpeedLimits
                {
                    Forward = 250f,
                    Reverse = 180f,
                    Lateral = 220f,
                    Vertical = 220f
                },
                AngularSpeedLimits_dps = new AngularSpeedLimits
                {
                    Pitch = 48f,
                    Yaw = 48f,
                    Roll = 48f
                }
            },
            Media = new ShipMedia
            {
                Sprite = new SpriteInfo
                {
                    Name = "strizh"
                }
            }
        };

        /// <summary>
        /// Compares 35 values in a fixed order, from meta through flight assist to the sprite name.
        /// Each check uses Is.EqualTo with no Within tolerance, so floats must match exactly. The
        /// first mismatch throws and ends the method unless the caller wraps it in Assert.Multiple.
        /// Every nested section of both arguments is dereferenced without a null check. A missing
        /// section therefore shows up as a NullReferenceException rather than as an assertion
        /// message.
        /// </summary>
        public static void AssertEqual(ShipConfig expected, ShipConfig actual)
        {
            // The third argument is the failure message. Each check passes a short dotted label
            // naming the field, so the report points at the value that differs.
            Assert.That(actual.Meta.Id, Is.EqualTo(expected.Meta.Id), "meta.id");
            Assert.That(actual.Meta.Name, Is.EqualTo(expected.Meta.Name), "meta.name");
            Assert.That(actual.Meta.Manufacturer, Is.EqualTo(expected.Meta.Manufacturer), "meta.manufacturer");
            Assert.That(actual.Meta.Version, Is.EqualTo(expected.Meta.Version), "meta.version");
            Assert.That(actual.Classification.Size, Is.EqualTo(expected.Classification.Size), "classification.size");
            Assert.That(actual.Classification.Type, Is.EqualTo(expected.Classification.Type), "classification.type");
            Assert.That(actual.Geometry.Length_m, Is.EqualTo(expected.Geometry.Length_m), "geometry.length_m");
            Assert.That(actual.Geometry.Width_m, Is.EqualTo(expected.Geometry.Width_m), "geometry.width_m");
            Assert.That(actual.Geometry.Height_m, Is.EqualTo(expected.Geometry.Height_m), "geometry.height_m");
            Assert.That(actual.Hull.DryMass_t, Is.EqualTo(expected.Hull.DryMass_t), "hull.dryMass_t");
            Assert.That(actual.Hull.MaxCargoMass_t, Is.EqualTo(expected.Hull.MaxCargoMass_t), "hull.maxCargoMass_t");
            Assert.That(actual.Hull.BayCapacityScu, Is.EqualTo(expected.Hull.BayCapacityScu), "hull.bayCapacityScu");
            Assert.That(actual.Hull.Hull_HP, Is.EqualTo(expected.Hull.Hull_HP), "hull.hull_HP");
            // ap and ep are only shorthand for the two propulsion sections. The checks keep the
            // same actual-then-expected argument order as the rest.
            var ap = actual.Propulsion;
            var ep = expected.Propulsion;
            Assert.That(ap.ThrustForce_MN.Forward, Is.EqualTo(ep.ThrustForce_MN.Forward), "thrust.forward");
            Assert.That(ap.ThrustForce_MN.Reverse, Is.EqualTo(ep.ThrustForce_MN.Reverse), "thrust.reverse");
            Assert.That(ap.ThrustForce_MN.Lateral, Is.EqualTo(ep.ThrustForce_MN.Lateral), "thrust.lateral");
            Assert.That(ap.AccelerationAtDryMass_mps2.Forward, Is.EqualTo(ep.AccelerationAtDryMass_mps2.Forward), "accel.forward");
            Assert.That(ap.AccelerationAtDryMass_mps2.Reverse, Is.EqualTo(ep.AccelerationAtDryMass_mps2.Reverse), "accel.reverse");
            Assert.That(ap.AccelerationAtDryMass_mps2.Lateral, Is.EqualTo(ep.AccelerationAtDryMass_mps2.Lateral), "accel.lateral");
            Assert.That(ap.AngularAcceleration_dps2.Pitch, Is.EqualTo(ep.AngularAcceleration_dps2.Pitch), "angAccel.pitch");
            Assert.That(ap.AngularAcceleration_dps2.Yaw, Is.EqualTo(ep.AngularAcceleration_dps2.Yaw), "angAccel.yaw");
            Assert.That(ap.AngularAcceleration_dps2.Roll, Is.EqualTo(ep.AngularAcceleration_dps2.Roll), "angAccel.roll");
            // Same shorthand for flight assist. The labels here are abbreviated, for example
            // fa.brakingTime for ComfortableBrakingTime_s, so search by property name when tracing
            // a failure.
            var af = actual.FlightAssist;
            var ef = expected.FlightAssist;
            Assert.That(af.ComfortableBrakingTime_s, Is.EqualTo(ef.ComfortableBrakingTime_s), "fa.brakingTime");
            Assert.That(af.EmergencyBrakingTime_s, Is.EqualTo(ef.EmergencyBrakingTime_s), "fa.emergencyBrakingTime");
            Assert.That(af.ComfortableAngularStopTime_s, Is.EqualTo(ef.ComfortableAngularStopTime_s), "fa.angularStopTime");
            Assert.That(af.CoastDeadzone_mps, Is.EqualTo(ef.CoastDeadzone_mps), "fa.coastDeadzone");
            // CrewGLimit is compared only through Linear_g, the one value CanonStrizh sets on it.
            Assert.That(af.CrewGLimit.Linear_g, Is.EqualTo(ef.CrewGLimit.Linear_g), "fa.crewGLimit");
            Assert.That(af.SpeedLimits_mps.Forward, Is.EqualTo(ef.SpeedLimits_mps.Forward), "fa.speed.forward");
            Assert.That(af.SpeedLimits_mps.Reverse, Is.EqualTo(ef.SpeedLimits_mps.Reverse), "fa.speed.reverse");
            Assert.That(af.SpeedLimits_mps.Lateral, Is.EqualTo(ef.SpeedLimits_mps.Lateral), "fa.speed.lateral");
            Assert.That(af.SpeedLimits_mps.Vertical, Is.EqualTo(ef.SpeedLimits_mps.Vertical), "fa.speed.vertical");
            Assert.That(af.AngularSpeedLimits_dps.Pitch, Is.EqualTo(ef.AngularSpeedLimits_dps.Pitch), "fa.angSpeed.pitch");
            Assert.That(af.AngularSpeedLimits_dps.Yaw, Is.EqualTo(ef.AngularSpeedLimits_dps.Yaw), "fa.angSpeed.yaw");
            Assert.That(af.AngularSpeedLimits_dps.Roll, Is.EqualTo(ef.AngularSpeedLimits_dps.Roll), "fa.angSpeed.roll");
            // Only the sprite name is checked under Media. Any further value added to CanonStrizh
            // also needs its own line in this method, or differences in it pass unnoticed.
            Assert.That(actual.Media.Sprite.Name, Is.EqualTo(expected.Media.Sprite.Name), "media.sprite.name");
        }
    }
}
