/*
 * Serializes sector configuration messages and a few network messages with Google.Protobuf, parses
 * them back, and asserts that each field survives the round trip. Each test builds a source
 * message, calls ToByteArray, hands the bytes to the type's static Parser.ParseFrom, and compares
 * the parsed copy against the literals it was built from. The tests share no state apart from two
 * float tolerance constants, so they can run in any order. Several tests leave fields unset on
 * purpose to pin proto3 defaults: unset scalars come back as zero, repeated and map fields come
 * back as empty collections, and unset message fields come back as null.
 */
#nullable enable

using System.IO;
using Google.Protobuf;
using NUnit.Framework;
using ALRALOR.Shared.Proto;

namespace ALRALOR.Shared.Tests.Proto
{
    /// <summary>
    ///     Round-trip-тесты sector proto-контрактов §Phase 1.5 / Phase 3.1c: <see cref="SectorConfigProto" />,
    ///     <see cref="StationConfigProto" />, <see cref="NaturalZoneProto" />, <see cref="AbandonedPlatformProto" />,
    ///     <see cref="JumpPointProto" />, per-sector <see cref="RadialBoundaryConfigProto" />,
    ///     <see cref="DecorationProto" /> и <see cref="SectorMigrationProto" /> (Sector Zones & Locales Fix Phase 3.1c.1).
    ///     Все поля в baseline как нестатические — паттерн <c>new Message { ... }.ToByteArray()</c> уместен. Edge-кейсы
    ///     (NaN,
    ///     пустой payload, чужая версия, oneof) живут в
    ///     <see cref="SectorProtoRoundTripEdgeCaseTests" />.
    /// </summary>
    [TestFixture]
    public class SectorProtoRoundTripTests
    {
        /// <summary>
        /// Tight absolute tolerance for small values such as angles, exponents and density hints. A
        /// float is written to the wire as its exact 32-bit pattern, so a correct round trip
        /// produces a zero difference, and this window only catches a lost or retyped field.
        /// </summary>
        private const float FloatTolerance = 1e-6f;

        /// <summary>Looser tolerance для float f32 формата protoc (float rel. precision ~1e-7).</summary>
        private const float CoarseFloatTolerance = 1e-3f;

        // ============================================================
        // RadialBoundaryConfigProto standalone round-trip
        // ============================================================

        [Test]
        public void RadialBoundaryConfigProto_RoundTrip_PerekrestokBaseline()
        {
            // Every field is set to a nonzero value so that each one is actually written. A proto3
            // scalar equal to zero is omitted from the bytes, and its assertion would pass even if
            // the field were missing from the schema.
            RadialBoundaryConfigProto src = new()
            {
                RadiusM = 100_000f,
                ActivationDistanceM = 10_000f,
                MaxReturnAccelMps2 = 200f,
                CurveExponent = 2.0f,
            };

            // ToByteArray produces the wire encoding. ParseFrom on the next line builds a fresh
            // instance, so the assertions see only what travelled through the bytes.
            byte[] bytes = src.ToByteArray();
            RadialBoundaryConfigProto dst = RadialBoundaryConfigProto.Parser.ParseFrom(bytes);

            // Large magnitudes use the coarse 1e-3 tolerance. The next float above 100000 is
            // 100000.0078125, so a 1e-3 window still admits only the exact value and acts as an
            // exact comparison.
            Assert.That(dst.RadiusM, Is.EqualTo(100_000f).Within(CoarseFloatTolerance));
            Assert.That(dst.ActivationDistanceM, Is.EqualTo(10_000f).Within(CoarseFloatTolerance));
            Assert.That(dst.MaxReturnAccelMps2, Is.EqualTo(200f).Within(CoarseFloatTolerance));
            // The exponent 2.0 is small and exactly representable, so the tight tolerance applies
            // here.
            Assert.That(dst.CurveExponent, Is.EqualTo(2.0f).Within(FloatTolerance));
        }

        // ============================================================
        // StationConfigProto round-trip
        // ============================================================

        [Test]
        public void StationConfigProto_RoundTrip_AuroraData()
        {
            // Covers every field kind in one message: scalars, a nested Vector2Proto, string
            // fields, a locale map and a repeated cargo list.
            var src = new StationConfigProto
            {
                Id = 1,
                Position = new Vector2Proto { X = 10_000f, Y = 60_000f },
                RotationDeg = 0f,
                Specialization = 0,
                DockRadiusM = 200f,
                VisualProfile = "aurora_profile_v1",
                ShipConfigRef = "station_aurora_v1",
                CommunicationZoneRadiusM = 5_000f,
                DockSpeedThresholdMps = 5f, // Пороги скорости, шагом перенесённые из Unity Inspector
            };
            // The indexer inserts a key or overwrites an existing one. The three keys mix
            // Cyrillic, CJK and Latin text, which exercises UTF-8 string encoding across scripts.
            src.NameByLocale["ru"] = "Аврора";
            src.NameByLocale["zh"] = "极光";
            src.NameByLocale["en"] = "Aurora";
            // Add appends in call order. The repeated field keeps this order through encoding and
            // parsing, and the assertion below compares positions.
            src.ProducedCargoIds.Add("iron_ore");
            src.ProducedCargoIds.Add("hydrogen_fuel");
            src.ProducedCargoIds.Add("potable_water");

            byte[] bytes = src.ToByteArray();
            StationConfigProto dst = StationConfigProto.Parser.ParseFrom(bytes);

            Assert.That(dst.Id, Is.EqualTo(1));
            Assert.That(dst.Position.X, Is.EqualTo(10_000f).Within(CoarseFloatTolerance));
            Assert.That(dst.Position.Y, Is.EqualTo(60_000f).Within(CoarseFloatTolerance));
            // RotationDeg and Specialization were set to zero, which proto3 does not encode. These
            // two checks therefore pass through the parsed default, not through transmitted bytes.
            Assert.That(dst.RotationDeg, Is.EqualTo(0f).Within(FloatTolerance));
            Assert.That(dst.Specialization, Is.EqualTo(0));
            Assert.That(dst.DockRadiusM, Is.EqualTo(200f).Within(CoarseFloatTolerance));
            Assert.That(dst.VisualProfile, Is.EqualTo("aurora_profile_v1"));
            Assert.That(dst.ShipConfigRef, Is.EqualTo("station_aurora_v1"));
            // NUnit's EqualTo on two collections compares them element by element in order. A
            // reordered, truncated or extended list fails this check.
            Assert.That(dst.ProducedCargoIds, Is.EqualTo(new[] { "iron_ore", "hydrogen_fuel", "potable_water" }));
            Assert.That(dst.CommunicationZoneRadiusM, Is.EqualTo(5_000f).Within(CoarseFloatTolerance));
            Assert.That(dst.DockSpeedThresholdMps, Is.EqualTo(5f).Within(FloatTolerance));
        }

        /// <summary>
        ///     Пороги дока (comm-зона + скорость) переживают protobuf round-trip. Поля живут
        ///     протоконтракту со старших номеров (тег 10/11) и заполняются сервером из SectorConfig.SO,
        ///     а затем перекладываются в runtime-модель
        ///     <c>Station.Create</c> (вариант B). Если свойство потеряется —
        ///     пороги молча упадут в 0.
        /// </summary>
        [Test]
        public void StationConfigProto_RoundTrip_DockThresholds()
        {
            // Only Id and the two thresholds are set, so a failure here points at these fields
            // alone rather than at neighbours in the full-station test.
            var src = new StationConfigProto
            {
                Id = 2,
                CommunicationZoneRadiusM = 5_000f,
                DockSpeedThresholdMps = 5f,
            };

            StationConfigProto dst = StationConfigProto.Parser.ParseFrom(src.ToByteArray());

            // The optional message argument is shown only on failure and names the tag the field
            // is expected to use.
            Assert.That(dst.CommunicationZoneRadiusM, Is.EqualTo(5_000f).Within(CoarseFloatTolerance),
                "comm-зона обязана переживать round-trip (тег 10)");
            Assert.That(dst.DockSpeedThresholdMps, Is.EqualTo(5f).Within(FloatTolerance),
                "порог скорости обязан переживать round-trip (тег 11)");
        }

        /// <summary>
        ///     Неустановленные пороги дока парсятся в proto3 default (0), что сервер
        ///     расценивает как «значение не пришло» и применяет fail-fast дефолт
        ///     (<c>Station.DefaultComm/DockThreshold</c>).
        /// </summary>
        [Test]
        public void StationConfigProto_DockThresholds_DefaultZero_WhenUnset()
        {
            // Only Id is set, so both thresholds are absent from the bytes. The parsed message
            // reports proto3's 0 and knows nothing of any fallback applied later.
            StationConfigProto dst = StationConfigProto.Parser.ParseFrom(
                new StationConfigProto { Id = 3 }.ToByteArray());

            // Plain EqualTo with no tolerance is sound here because the proto3 default is exactly
            // 0f.
            Assert.That(dst.CommunicationZoneRadiusM, Is.EqualTo(0f),
                "unset comm-зона → proto3 default 0");
            Assert.That(dst.DockSpeedThresholdMps, Is.EqualTo(0f),
                "unset порог скорости → proto3 default 0");
        }

        [Test]
        public void StationConfigProto_NameByLocale_PreservesAllThreeKeys()
        {
            // This test fills the map with Add instead of the indexer. MapField.Add throws if the
            // key already exists, so the keys here must be distinct.
            var src = new StationConfigProto { Id = 1 };
            src.NameByLocale.Add("ru", "Аврора");
            src.NameByLocale.Add("zh", "极光");
            src.NameByLocale.Add("en", "Aurora");

            StationConfigProto dst = StationConfigProto.Parser.ParseFrom(src.ToByteArray());

            // Checking Count first catches extra or lost entries. The lookups then match by key,
            // so the test does not depend on the order of map entries on the wire.
            Assert.That(dst.NameByLocale.Count, Is.EqualTo(3));
            Assert.That(dst.NameByLocale["ru"], Is.EqualTo("Аврора"));
            Assert.That(dst.NameByLocale["zh"], Is.EqualTo("极光"));
            Assert.That(dst.NameByLocale["en"], Is.EqualTo("Aurora"));
        }

        // ============================================================
        // NaturalZoneProto round-trip — Sector Zones & Locales Fix Phase 3.1c.1.
        // ============================================================

        [Test]
        public void NaturalZoneProto_RoundTrip_AsteroidField()
        {
            // ZoneType 0 and VisibilityRangeM 0 are proto3 defaults and never reach the wire. This
            // case checks them only through defaults; the cold-fog case sets both to nonzero
            // values.
            NaturalZoneProto src = new()
            {
                ZoneId = 1,
                ZoneType = 0, // AsteroidField
                Center = new Vector2Proto { X = -25_000f, Y = 10_000f },
                RadiusM = 8_000f,
                VisibilityRangeM = 0f,
                Seed = 12345,
                DensityHint = 0.4f,
            };

            byte[] bytes = src.ToByteArray();
            NaturalZoneProto dst = NaturalZoneProto.Parser.ParseFrom(bytes);

            Assert.That(dst.ZoneId, Is.EqualTo(1));
            Assert.That(dst.ZoneType, Is.EqualTo(0));
            Assert.That(dst.Center.X, Is.EqualTo(-25_000f).Within(CoarseFloatTolerance));
            Assert.That(dst.Center.Y, Is.EqualTo(10_000f).Within(CoarseFloatTolerance));
            Assert.That(dst.RadiusM, Is.EqualTo(8_000f).Within(CoarseFloatTolerance));
            Assert.That(dst.VisibilityRangeM, Is.EqualTo(0f).Within(FloatTolerance));
            // Seed is an integer field, so it is compared exactly with no tolerance.
            Assert.That(dst.Seed, Is.EqualTo(12345));
            // 0.4 has no exact binary form, but the same float bit pattern is written and read
            // back. That is why even the 1e-6 window holds.
            Assert.That(dst.DensityHint, Is.EqualTo(0.4f).Within(FloatTolerance));
        }

        [Test]
        public void NaturalZoneProto_RoundTrip_ColdFog()
        {
            // Sets the fields the asteroid case left at zero, ZoneType 1 and a 500 m visibility
            // range, so both are actually encoded and read back.
            NaturalZoneProto src = new()
            {
                ZoneId = 2,
                ZoneType = 1, // ColdFogBelt
                Center = new Vector2Proto { X = 30_000f, Y = -10_000f },
                RadiusM = 12_000f,
                VisibilityRangeM = 500f,
                Seed = 67890,
                DensityHint = 0.7f,
            };

            NaturalZoneProto dst = NaturalZoneProto.Parser.ParseFrom(src.ToByteArray());

            Assert.That(dst.ZoneType, Is.EqualTo(1));
            Assert.That(dst.VisibilityRangeM, Is.EqualTo(500f).Within(CoarseFloatTolerance));
            Assert.That(dst.DensityHint, Is.EqualTo(0.7f).Within(FloatTolerance));
        }

        // ============================================================
        // AbandonedPlatformProto round-trip.
        // ============================================================

        [Test]
        public void AbandonedPlatformProto_RoundTrip_AllFields()
        {
            // Position.X is 0 and is therefore omitted inside the nested vector; its assertion
            // below passes through the default. Y at 40000 and the other fields are nonzero and do
            // travel.
            var src = new AbandonedPlatformProto
            {
                Position = new Vector2Proto { X = 0f, Y = 40_000f },
                RotationDeg = 45f,
                SizeM = 250f,
                ShipConfigRef = "abandoned_platform_v1",
            };

            AbandonedPlatformProto dst = AbandonedPlatformProto.Parser.ParseFrom(src.ToByteArray());

            Assert.That(dst.Position.X, Is.EqualTo(0f).Within(FloatTolerance));
            Assert.That(dst.Position.Y, Is.EqualTo(40_000f).Within(CoarseFloatTolerance));
            // A 45-degree rotation is small and exact, so the tight tolerance applies.
            Assert.That(dst.RotationDeg, Is.EqualTo(45f).Within(FloatTolerance));
            Assert.That(dst.SizeM, Is.EqualTo(250f).Within(CoarseFloatTolerance));
            Assert.That(dst.ShipConfigRef, Is.EqualTo("abandoned_platform_v1"));
        }

        // ============================================================
        // JumpPointProto round-trip — per-instance activation threshold (Model v2.1).
        // ============================================================

        [Test]
        public void JumpPointProto_RoundTrip_AllFields()
        {
            // DestinationSectorId 0 and IsActive false are both proto3 defaults. Neither is
            // encoded, and their assertions below hold through parsing defaults alone.
            var src = new JumpPointProto
            {
                JumpPointId = 1,
                DestinationSectorId = 0, // claudedocs/sector_definitions.md §5.1 Северный → На космодром.
                Position = new Vector2Proto { X = 95_000f, Y = 0f },
                BeaconVisibilityRangeM = 5_000f,
                ActivationRangeM = 500f,
                IsActive = false, // §5.1 Северный — закрыт.
            };
            // Fills the sign-text map through the indexer with one entry per script: Cyrillic, CJK
            // and Latin.
            src.SignTextByLocale["ru"] = "К звёздам Тельца";
            src.SignTextByLocale["zh"] = "前往金牛座";
            src.SignTextByLocale["en"] = "To Taurus";

            JumpPointProto dst = JumpPointProto.Parser.ParseFrom(src.ToByteArray());

            Assert.That(dst.JumpPointId, Is.EqualTo(1));
            Assert.That(dst.DestinationSectorId, Is.EqualTo(0));
            Assert.That(dst.Position.X, Is.EqualTo(95_000f).Within(CoarseFloatTolerance));
            Assert.That(dst.BeaconVisibilityRangeM, Is.EqualTo(5_000f).Within(CoarseFloatTolerance));
            Assert.That(dst.ActivationRangeM, Is.EqualTo(500f).Within(CoarseFloatTolerance));
            Assert.That(dst.IsActive, Is.False);
            // Only the map's size is checked here. Per-key values are verified in the dedicated
            // sign-text test further down.
            Assert.That(dst.SignTextByLocale.Count, Is.EqualTo(3));
        }

        /// <summary>
        ///     V20 gate-презентация (теги 8..11) переживает proto round-trip: угол выхода,
        ///     иконка, статус, map с + названием зоны назначения по BCP-47.
        ///     Сервер заполняет эти поля из <c>DestinationSectorConfigData</c> в
        ///     ProtoBootstrapApplier.
        /// </summary>
        [Test]
        public void JumpPointProto_RoundTrip_GateFieldsV20()
        {
            // Each presentation field gets a nonzero value so it is really encoded: 270 degrees,
            // caliber 1 and condition 2. Position is left unset.
            var src = new JumpPointProto
            {
                JumpPointId = 1,
                DestinationSectorId = 2,
                RotationDeg = 270f,
                Caliber = 1,
                Condition = 2,
                IsActive = true,
            };
            // DestinationNameByLocale is a separate map from SignTextByLocale. Filling only this
            // one shows its entries travel independently.
            src.DestinationNameByLocale["ru"] = "Северный";
            src.DestinationNameByLocale["zh"] = "北域";
            src.DestinationNameByLocale["en"] = "Severny";

            JumpPointProto dst = JumpPointProto.Parser.ParseFrom(src.ToByteArray());

            Assert.That(dst.RotationDeg, Is.EqualTo(270f).Within(FloatTolerance), "тег 8");
            Assert.That(dst.Caliber, Is.EqualTo(1), "тег 9");
            Assert.That(dst.Condition, Is.EqualTo(2), "тег 10");
            Assert.That(dst.DestinationNameByLocale.Count, Is.EqualTo(3), "тег 11 (map)");
            Assert.That(dst.DestinationNameByLocale["ru"], Is.EqualTo("Северный"));
            Assert.That(dst.DestinationNameByLocale["zh"], Is.EqualTo("北域"));
            Assert.That(dst.DestinationNameByLocale["en"], Is.EqualTo("Severny"));
        }

        /// <summary>
        ///     Unset V20-поля → proto3-defaults (0f / 0 / 0 / пустой map) — ровно то,
        ///     что Unity-прокладка читает как «значение не пришло».
        /// </summary>
        [Test]
        public void JumpPointProto_GateFieldsV20_DefaultsWhenUnset()
        {
            // Only JumpPointId is set, so all four presentation fields are absent from the bytes.
            // The map parses as an empty, non-null collection, which is why Count can be read
            // without a null check.
            JumpPointProto dst = JumpPointProto.Parser.ParseFrom(
                new JumpPointProto { JumpPointId = 2 }.ToByteArray());

            Assert.That(dst.RotationDeg, Is.EqualTo(0f));
            Assert.That(dst.Caliber, Is.EqualTo(0));
            Assert.That(dst.Condition, Is.EqualTo(0));
            Assert.That(dst.DestinationNameByLocale.Count, Is.EqualTo(0));
        }

        [Test]
        public void JumpPointProto_SignTextByLocale_PreservesAllThreeKeys()
        {
            var src = new JumpPointProto { JumpPointId = 1 };
            src.SignTextByLocale["ru"] = "Куда-то";
            src.SignTextByLocale["zh"] = "某处";
            src.SignTextByLocale["en"] = "Somewhere";

            // If a key is missing after parsing, the map indexer throws KeyNotFoundException, so a
            // lost entry surfaces as an exception rather than as a failed assertion.
            JumpPointProto dst = JumpPointProto.Parser.ParseFrom(src.ToByteArray());

            Assert.That(dst.SignTextByLocale["ru"], Is.EqualTo("Куда-то"));
            Assert.That(dst.SignTextByLocale["zh"], Is.EqualTo("某处"));
            Assert.That(dst.SignTextByLocale["en"], Is.EqualTo("Somewhere"));
        }

        // ============================================================
        // SectorConfigProto composite round-trip — всё вместе.
        // ============================================================

        [Test]
        public void SectorConfigProto_RoundTrip_FullPerekrestok()
        {
            // Nests a boundary and a platform message and fills three repeated lists, so one
            // serialized sector exercises nested, repeated and scalar fields together.
            var src = new SectorConfigProto
            {
                SectorId = 1,
                Name = "Перекрёсток",
                RadiusM = 100_000f,
                Boundary = new RadialBoundaryConfigProto
                {
                    RadiusM = 100_000f,
                    ActivationDistanceM = 10_000f,
                    MaxReturnAccelMps2 = 200f,
                    CurveExponent = 2.0f,
                },
                Platform = new AbandonedPlatformProto
                {
                    Position = new Vector2Proto { X = 0f, Y = 40_000f },
                    RotationDeg = 0f,
                    SizeM = 250f,
                    ShipConfigRef = "abandoned_platform_v1",
                },
                SchemaVersion = 1,
            };
            // The child messages carry only ids and refs. Their own fields are covered by the
            // per-type tests above; here only list membership and order matter.
            src.Stations.Add(new StationConfigProto { Id = 1, ShipConfigRef = "station_aurora_v1" });
            src.Stations.Add(new StationConfigProto { Id = 2, ShipConfigRef = "station_tiangong88_v1" });
            src.Stations.Add(new StationConfigProto { Id = 3, ShipConfigRef = "station_profitshare_v1" });
            src.Zones.Add(new NaturalZoneProto { ZoneId = 1, ZoneType = 0 });
            src.Zones.Add(new NaturalZoneProto { ZoneId = 2, ZoneType = 1 });
            src.JumpPoints.Add(new JumpPointProto { JumpPointId = 1 });
            src.JumpPoints.Add(new JumpPointProto { JumpPointId = 2 });
            src.JumpPoints.Add(new JumpPointProto { JumpPointId = 3 });

            // The whole sector, nested children included, is encoded into one byte array.
            byte[] bytes = src.ToByteArray();
            SectorConfigProto dst = SectorConfigProto.Parser.ParseFrom(bytes);

            Assert.That(dst.SectorId, Is.EqualTo(1));
            Assert.That(dst.Name, Is.EqualTo("Перекрёсток"));
            Assert.That(dst.RadiusM, Is.EqualTo(100_000f).Within(CoarseFloatTolerance));
            // Boundary is a message field, so it is null if it did not come through. Asserting
            // Is.Not.Null first turns that case into an assertion failure instead of a
            // NullReferenceException on the next line.
            Assert.That(dst.Boundary, Is.Not.Null);
            Assert.That(dst.Boundary.RadiusM, Is.EqualTo(100_000f).Within(CoarseFloatTolerance));

            Assert.That(dst.Stations.Count, Is.EqualTo(3));
            // Index 0 is checked against the first station added, which shows that repeated
            // message order is kept.
            Assert.That(dst.Stations[0].ShipConfigRef, Is.EqualTo("station_aurora_v1"));
            Assert.That(dst.Zones.Count, Is.EqualTo(2));
            // Index 1 is the second zone added, which was the only one given ZoneType 1, so this
            // confirms both order and contents.
            Assert.That(dst.Zones[1].ZoneType, Is.EqualTo(1)); // ColdFogBelt
            Assert.That(dst.Platform, Is.Not.Null);
            Assert.That(dst.Platform.ShipConfigRef, Is.EqualTo("abandoned_platform_v1"));
            Assert.That(dst.JumpPoints.Count, Is.EqualTo(3));
            Assert.That(dst.SchemaVersion, Is.EqualTo(1));
        }

        [Test]
        public void SectorConfigProto_RoundTrip_WithoutPlatform()
        {
            var src = new SectorConfigProto
            {
                SectorId = 2,
                Name = "Other Sector",
                RadiusM = 50_000f,
                SchemaVersion = 1,
            };

            SectorConfigProto dst = SectorConfigProto.Parser.ParseFrom(src.ToByteArray());
            // A message-typed field that was never assigned is not written. After parsing, the C#
            // property returns null rather than an empty instance.
            Assert.That(dst.Platform, Is.Null, "Platform не set ⇒ после round-trip остаётся null (message-type presence по умолчанию).");
            Assert.That(dst.SectorId, Is.EqualTo(2));
        }

        [Test]
        public void SectorConfigProto_SchemaVersionEquals1_PostRoundTrip()
        {
            // Minimal message holding only the id and the version, so SchemaVersion is checked
            // without any other payload present.
            var src = new SectorConfigProto { SectorId = 1, SchemaVersion = 1 };
            SectorConfigProto dst = SectorConfigProto.Parser.ParseFrom(src.ToByteArray());
            Assert.That(dst.SchemaVersion, Is.EqualTo(1));
        }

        // ============================================================
        // T4 (Cargo Decoration Test) — DecorationProto round-trip.
        // ============================================================

        [Test]
        public void DecorationProto_RoundTrip_AllFields()
        {
            // All fields are nonzero so every one reaches the wire, including the rotation and
            // size.
            DecorationProto src = new()
            {
                DecorationId = 2,
                Position = new Vector2Proto { X = 10_000f, Y = 92_000f },
                RotationDeg = 30f,
                VisualProfile = "cargo_massive_transport",
                ShipConfigRef = "cargo_transport_preset",
                SizeM = 180f,
            };

            DecorationProto dst = DecorationProto.Parser.ParseFrom(src.ToByteArray());

            Assert.That(dst.DecorationId, Is.EqualTo(2));
            Assert.That(dst.Position.X, Is.EqualTo(10_000f).Within(CoarseFloatTolerance));
            Assert.That(dst.Position.Y, Is.EqualTo(92_000f).Within(CoarseFloatTolerance));
            Assert.That(dst.RotationDeg, Is.EqualTo(30f).Within(FloatTolerance));
            Assert.That(dst.VisualProfile, Is.EqualTo("cargo_massive_transport"));
            Assert.That(dst.ShipConfigRef, Is.EqualTo("cargo_transport_preset"));
            Assert.That(dst.SizeM, Is.EqualTo(180f).Within(CoarseFloatTolerance));
        }

        [Test]
        public void SectorConfigProto_RoundTrip_WithTwoDecorations()
        {
            // The two decorations share ShipConfigRef but differ in id and Y. The index assertions
            // below therefore confirm order as well as count.
            var src = new SectorConfigProto { SectorId = 1, SchemaVersion = 2 };
            src.Decorations.Add(new DecorationProto
            {
                DecorationId = 1,
                Position = new Vector2Proto { X = 10_000f, Y = 52_000f },
                ShipConfigRef = "cargo_transport_preset",
            });
            src.Decorations.Add(new DecorationProto
            {
                DecorationId = 2,
                Position = new Vector2Proto { X = 10_000f, Y = 92_000f },
                ShipConfigRef = "cargo_transport_preset",
            });

            SectorConfigProto dst = SectorConfigProto.Parser.ParseFrom(src.ToByteArray());
            Assert.That(dst.Decorations.Count, Is.EqualTo(2));
            Assert.That(dst.Decorations[0].DecorationId, Is.EqualTo(1));
            Assert.That(dst.Decorations[1].DecorationId, Is.EqualTo(2));
            Assert.That(dst.Decorations[1].Position.Y, Is.EqualTo(92_000f).Within(CoarseFloatTolerance));
            Assert.That(dst.SchemaVersion, Is.EqualTo(2));
        }

        [Test]
        public void SectorConfigProto_RoundTrip_WithoutDecorations_EmptyList()
        {
            // No decoration is added, so the repeated field parses as an empty list; repeated
            // fields are never null.
            var src = new SectorConfigProto { SectorId = 2, SchemaVersion = 2 };
            SectorConfigProto dst = SectorConfigProto.Parser.ParseFrom(src.ToByteArray());
            Assert.That(dst.Decorations.Count, Is.EqualTo(0));
        }

        // ============================================================
        // Sector Zones & Locales Fix Phase 3.1c.1 — SectorMigrationProto +
        // ServerMessageProto.sector_migration + WorldSnapshotProto.sector_id.
        // ============================================================

        [Test]
        public void SectorMigrationProto_RoundTrip_AllFields()
        {
            // Every field is nonzero, so all four are encoded.
            var src = new SectorMigrationProto
            {
                FromSectorId = 1, // Перекрёсток
                ToSectorId = 2,   // §5.2 Цинь.
                JumpPointId = 1,
                NewEntityId = 7,
            };
            SectorMigrationProto dst = SectorMigrationProto.Parser.ParseFrom(src.ToByteArray());
            Assert.That(dst.FromSectorId, Is.EqualTo(1));
            Assert.That(dst.ToSectorId, Is.EqualTo(2));
            Assert.That(dst.JumpPointId, Is.EqualTo(1));
            // NewEntityId is a uint, so the expected value uses the u suffix to match its type.
            Assert.That(dst.NewEntityId, Is.EqualTo(7u),
                "тег 4: новый local entity id");
        }

        /// <summary>
        ///     Sector Zones & Locales Fix Phase 3.1c.2 — <see cref="SectorMigrationProto.NewEntityId" />
        ///     по умолчанию 0 (неустановленный тег). Unity-сторона (<c>HandleSectorMigration</c>) трактует
        ///     ноль как «локал unknown» (сервер задеплоен до Phase 3.1c.2) и использует dynamic-mapping
        ///     через <c>jumpPointId</c>.
        /// </summary>
        [Test]
        public void SectorMigrationProto_NewEntityId_DefaultZeroWhenUnset()
        {
            // NewEntityId is left unset, so after parsing it reads 0.
            var src = new SectorMigrationProto { FromSectorId = 1, ToSectorId = 2 };
            uint dst = SectorMigrationProto.Parser.ParseFrom(src.ToByteArray()).NewEntityId;
            Assert.That(dst, Is.EqualTo(0u));
        }

        [Test]
        public void ServerMessageProto_SectorMigration_OneofCase()
        {
            // Assigning SectorMigration in the initializer also selects it as the oneof case.
            // Setting another member of the same oneof would clear it.
            var src = new ServerMessageProto
            {
                SectorMigration = new SectorMigrationProto
                {
                    FromSectorId = 1,
                    ToSectorId = 2,
                    JumpPointId = 1,
                },
            };
            ServerMessageProto dst = ServerMessageProto.Parser.ParseFrom(src.ToByteArray());
            // MessageCase is rebuilt from the field number found in the bytes. Matching
            // SectorMigration proves the nested message was encoded under the oneof.
            Assert.That(dst.MessageCase, Is.EqualTo(ServerMessageProto.MessageOneofCase.SectorMigration),
                "тег 8 oneof ServerMessageProto");
            // Reads through the selected oneof member to confirm that its payload arrived along
            // with its case.
            Assert.That(dst.SectorMigration.ToSectorId, Is.EqualTo(2));
        }

        [Test]
        public void WorldSnapshotProto_SectorId_RoundTripAndDefault()
        {
            // SectorId 2 is nonzero, so it is written alongside Tick.
            var src = new WorldSnapshotProto { Tick = 5, SectorId = 2 };
            WorldSnapshotProto dst = WorldSnapshotProto.Parser.ParseFrom(src.ToByteArray());
            Assert.That(dst.SectorId, Is.EqualTo(2),
                "тег 8 WorldSnapshotProto");

            // Legacy backward-compatible default: SectorId не заполнено → 0.
            // Unity-сторона трактует как «сектор неизвестный».
            var legacy = new WorldSnapshotProto { Tick = 6 };
            // A snapshot built without SectorId stands for bytes from a sender that never sets it;
            // proto3 parses the absent field as 0.
            int sectorId = WorldSnapshotProto.Parser.ParseFrom(legacy.ToByteArray()).SectorId;
            Assert.That(sectorId, Is.EqualTo(0), "legacy.SectorId");
        }
    }
}
