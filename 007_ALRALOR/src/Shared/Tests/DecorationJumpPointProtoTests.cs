/*
 * Round-trips one DecorationProto and one JumpPointProto through ToByteArray and each type's
 * static Parser, then checks that the parsed copy equals the original. Equals compares every field
 * (floats bitwise), the map contents and the unknown fields, so the single EqualTo assertion
 * covers all fields; the later asserts spot-check a few values.
 */
using Google.Protobuf;
using NUnit.Framework;
using ALRALOR.Shared.Proto;

namespace ALRALOR.Shared.Tests
{
    [TestFixture]
    public class DecorationJumpPointProtoTests
    {
        [Test]
        public void DecorationProto_Roundtrip_ReturnsEqual()
        {
            // Arrange
            var original = new DecorationProto
            {
                DecorationId = 123,
                Position = new Vector2Proto { X = 4000f, Y = -3500f },
                RotationDeg = 45f,
                VisualProfile = "Resources/Decorations/Sun",
                ShipConfigRef = "Data/Ship/flagship",
                SizeM = 500f,
            };

            // Act: serialize and deserialize
            var data = original.ToByteArray();
            // Every field here is nonzero or non-empty, so each one is actually written. A zero or
            // empty field would be skipped on write and would still read back as its default.
            var deserialized = DecorationProto.Parser.ParseFrom(data);

            // Assert
            Assert.That(deserialized, Is.EqualTo(original));
            Assert.That(deserialized.DecorationId, Is.EqualTo(123));
            Assert.That(deserialized.VisualProfile, Is.EqualTo("Resources/Decorations/Sun"));
            Assert.That(deserialized.ShipConfigRef, Is.EqualTo("Data/Ship/flagship"));
            Assert.That(deserialized.SizeM, Is.EqualTo(500f));
        }

        [Test]
        public void JumpPointProto_Roundtrip_ReturnsEqual()
        {
            // Arrange
            var original = new JumpPointProto
            {
                JumpPointId = 1,
                DestinationSectorId = 1628269206,
                Position = new Vector2Proto { X = -18235.6f, Y = 30112.8f },
                BeaconVisibilityRangeM = 4000f,
                ActivationRangeM = 200f,
                IsActive = true,
                RotationDeg = 90f,
                Caliber = 0,
                Condition = 100,
                DestinationJumpPointId = 2        };
            // Map entries are written as nested key/value messages, one per entry. The non-ASCII
            // values check that strings survive UTF-8 encoding and decoding.
            original.SignTextByLocale["ru"] = "Врата к Сириусу";
            original.SignTextByLocale["en"] = "To Sirius";
            original.DestinationNameByLocale["ru"] = "Сектор I-01-Сол-Сириус";
            original.DestinationNameByLocale["en"] = "Sol-Sirius Transition";

            // Act: serialize and deserialize
            var data = original.ToByteArray();
            // Caliber is 0, so it is left out of the bytes. The parsed copy still matches because
            // an absent int field reads back as 0.
            var deserialized = JumpPointProto.Parser.ParseFrom(data);

            // Assert
            Assert.That(deserialized, Is.EqualTo(original));
            Assert.That(deserialized.JumpPointId, Is.EqualTo(1));
            Assert.That(deserialized.DestinationSectorId, Is.EqualTo(1628269206));
            Assert.That(deserialized.IsActive, Is.True);
            Assert.That(deserialized.SignTextByLocale["ru"], Is.EqualTo("Врата к Сириусу"));
            Assert.That(deserialized.SignTextByLocale["en"], Is.EqualTo("To Sirius"));
            Assert.That(deserialized.DestinationNameByLocale["ru"], Is.EqualTo("Сектор I-01-Сол-Сириус"));
            Assert.That(deserialized.DestinationNameByLocale["en"], Is.EqualTo("Sol-Sirius Transition"));
        }
    }
}
