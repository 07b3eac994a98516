/*
 * Checks that the world-content loader turns the perekrestok sector file into typed data, and that
 * ShipConfig's station presets size their collision radius correctly. Each sector test loads its
 * own config through WorldContentTestData and reads fixed values: three stations by array index,
 * one natural zone, the platform, and three jump points found by id. Two regression tests load
 * mvp0.json instead and require the sector-only fields to stay null there. The preset tests call
 * the ShipConfig factories directly, with no file involved.
 */
using System;
using System.Linq;
using NUnit.Framework;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.Ships;

namespace ALRALOR.Shared.Tests.Config
{
    /// <summary>
    /// Core-фикстура для <see cref="LocationConfig"/> SectorWorldDto-расширения.
    ///   Тесты положения/зон/границ/платформы/прыжковых точек парсят
    ///   perekrestok-конфиг и обращаются к:
    ///     * <c>config.Sector!.Stations</c> — DTO с 3 станциями-обитаемыми;
    ///     * <c>config.Sector!.Zones</c> — DTO с 1 природной зоной;
    ///     * <c>config.Sector!.Platform</c> — DTO с заброшенной платформой;
    ///     * <c>config.Sector!.JumpPoints</c> — DTO с 3 прыжковыми точками.
    /// </summary>
    [TestFixture]
    public class LocationConfigSectorTests
    {
        // ─────────────── Положение станций — perekrestok.json ───────────────

        [Test]
        public void SectorPerekrestok_Stations_HasExactly3Entries_WithCanonicalPositions()
        {
            // A fresh config is loaded in each test, so no test relies on state left by another.
            var config = WorldContentTestData.LoadPerekrestok();

            // 3 станции — Аврора (+16 000, +4 000); Тянь-гун (−4 000, +14 000);
            // Распадок Profit (−10 000, −13 000) (sector-tech §4.1).
            Assert.That(config.Sector, Is.Not.Null, "Sector DTO должен быть заполнен");
            // Once the not-null assertion above passes, the null-forgiving operator is safe
            // because a failed Assert.That throws and stops the test before this line.
            Assert.That(config.Sector!.Stations, Is.Not.Null);
            // The count is checked before indexing so that a shorter array fails here with a
            // message, rather than with an index exception at Stations[2].
            Assert.That(config.Sector.Stations.Length, Is.EqualTo(3),
                        "Перекрёсток содержит 3 обитаемые станции");

            // Порядок в JSON — Аврора, Тянь-гун, Profit; станции берутся по индексу.
            StationConfigData aurora = config.Sector.Stations[0];
            // Positions are compared with a 0.01 tolerance because they are floats parsed from
            // JSON, where exact equality could fail on rounding.
            Assert.That(aurora.Id,                 Is.EqualTo(1));
            Assert.That(aurora.Position.X,         Is.EqualTo(+16_000f).Within(0.01f));
            Assert.That(aurora.Position.Y,         Is.EqualTo(+4_000f).Within(0.01f));
            Assert.That(aurora.NameByLocale,       Is.Not.Null);
            // ContainsKey is asserted first so that a missing "ru" entry fails as an assertion
            // with a clear result, rather than at the lookup on the next line.
            Assert.That(aurora.NameByLocale.ContainsKey("ru"), Is.True);
            Assert.That(aurora.NameByLocale["ru"], Is.EqualTo("Аврора"));

            StationConfigData tiangong = config.Sector.Stations[1];
            Assert.That(tiangong.Id,               Is.EqualTo(2));
            Assert.That(tiangong.Position.X,       Is.EqualTo(-4_000f).Within(0.01f));
            Assert.That(tiangong.Position.Y,       Is.EqualTo(+14_000f).Within(0.01f));
            // The "ru" check does not cover the lookup below, which keys the map by NativeLocale,
            // so an absent native-locale entry would fail at that lookup instead.
            Assert.That(tiangong.NameByLocale.ContainsKey("ru"), Is.True);
            // «天工» — имя на родной локали станции.
            Assert.That(tiangong.NameByLocale[tiangong.NativeLocale],
                        Is.EqualTo("天工 · TG-808"));

            // Only Id and position are checked for the third station; its names and specialization
            // are not asserted anywhere in this fixture.
            StationConfigData profit = config.Sector.Stations[2];
            Assert.That(profit.Id,                 Is.EqualTo(3));
            Assert.That(profit.Position.X,         Is.EqualTo(-10_000f).Within(0.01f));
            Assert.That(profit.Position.Y,         Is.EqualTo(-13_000f).Within(0.01f));
        }

        /// <summary>
        /// Aurora is read as Stations[0], so this test also depends on the JSON order checked in
        /// the test above.
        /// </summary>
        [Test]
        public void SectorPerekrestok_Aurora_Specialization_Mining_AND_ProducedCargoIds_ContainsIronOreHydrogenWater()
        {
            // sector-tech §5.3: Аврора — Mining (топливо/добыча). ProducedCargoIds
            // содержит iron_ore + hydrogen_fuel/potable_water.
            StationConfigData aurora = WorldContentTestData.LoadPerekrestok().Sector!.Stations[0];

            Assert.That(aurora.Specialization, Is.EqualTo(StationSpecialization.Mining),
                        "Аврора — Mining (топливо/добыча) per sector-tech §5.3");
            // The not-null check runs before Contains.Item so that a missing list is reported as
            // such, not as a missing item.
            Assert.That(aurora.ProducedCargoIds, Is.Not.Null);
            // Contains.Item only requires each id to be present, so extra cargo ids or a different
            // order still pass.
            Assert.That(aurora.ProducedCargoIds, Contains.Item("iron_ore"));
            Assert.That(aurora.ProducedCargoIds, Contains.Item("hydrogen_fuel"));
            Assert.That(aurora.ProducedCargoIds, Contains.Item("potable_water"));
        }

        // ─────────────── SectorConfigData.GodMode — perekrestok.json ───────────────

        [Test]
        public void SectorPerekrestok_GodModeIsTrue()
        {
            // sector-tech §5.2 — в секторе действует политика «без урона».
            LocationConfig config = WorldContentTestData.LoadPerekrestok();

            // The no-damage flag is read from LocationConfig itself, not from config.Sector.
            Assert.That(config.GodMode, Is.True,
                        "Sector-wide no-damage policy per ADR-0028 и sector-tech §5.2");
        }

        // ─────────────── Радиальная стенка — perekrestok.json ───────────────

        [Test]
        public void SectorPerekrestok_RadialSoftWall_Radius40km_ActivationDist4km_MaxAccel200_Exponent2()
        {
            // Radiusный SoftWall — BoundaryMode.RadialSoft, Radius_m=40000f,
            // ActivationDistance_m=4000f, MaxReturnAccel_mps2=200f, CurveExponent=2.0f.
            LocationConfig config = WorldContentTestData.LoadPerekrestok();

            Assert.That(config.RadialSoftWall, Is.Not.Null);
            Assert.That(config.RadialSoftWall!.Radius_m,
                        Is.EqualTo(40_000f).Within(0.01f));
            Assert.That(config.RadialSoftWall.ActivationDistance_m,
                        Is.EqualTo(4_000f).Within(0.01f));
            Assert.That(config.RadialSoftWall.MaxReturnAccel_mps2,
                        Is.EqualTo(200f).Within(0.01f));
            Assert.That(config.RadialSoftWall.CurveExponent,
                        Is.EqualTo(2.0f).Within(0.01f));
            // The boundary mode is asserted with the wall parameters so that a filled
            // RadialSoftWall block cannot pass while the config still selects a different boundary
            // mode.
            Assert.That(config.BoundaryMode, Is.EqualTo(BoundaryMode.RadialSoft));
        }

        // ─────────────── Природная зона — perekrestok.json ───────────────

        [Test]
        public void SectorPerekrestok_NaturalZones_HasExactly1Entry_MetalField()
        {
            // Перекрёсток содержит одну природную зону — металлическое поле:
            // AsteroidField (Radius=4300, Center=(+3000, −4500), Seed=42).
            LocationConfig config = WorldContentTestData.LoadPerekrestok();

            Assert.That(config.Sector!.Zones, Is.Not.Null);
            // Exactly one zone is required, so adding a second zone to the file breaks this test
            // on purpose.
            Assert.That(config.Sector.Zones.Length, Is.EqualTo(1),
                        "Перекрёсток содержит одну природную зону — металлическое поле");

            NaturalZoneData asteroidField = config.Sector.Zones[0];
            Assert.That(asteroidField.ZoneType, Is.EqualTo(NaturalZoneType.AsteroidField));
            Assert.That(asteroidField.Center.X, Is.EqualTo(+3_000f).Within(0.01f));
            Assert.That(asteroidField.Center.Y, Is.EqualTo(-4_500f).Within(0.01f));
            // Seed is an integer and is compared exactly; only the float fields get a tolerance.
            Assert.That(asteroidField.Seed,     Is.EqualTo(42));
            Assert.That(asteroidField.Radius_m, Is.EqualTo(4_300f).Within(0.01f));
        }

        // ─────────────── Заброшенная платформа — perekrestok.json ───────────────

        [Test]
        public void SectorPerekrestok_Platform_PositionFromSpec_Size1000m()
        {
            // Заброшенная платформа: Position = (+6_447.214, +9_894.427),
            // размер 1000 м.
            LocationConfig config = WorldContentTestData.LoadPerekrestok();

            // Platform is nullable, so it is asserted non-null before the null-forgiving access
            // below.
            Assert.That(config.Sector!.Platform, Is.Not.Null);
            Assert.That(config.Sector.Platform!.Position.X, Is.EqualTo(+6_447.214f).Within(0.01f));
            Assert.That(config.Sector.Platform.Position.Y, Is.EqualTo(+9_894.427f).Within(0.01f));
            // Only the size is checked here; the collision radius that a 1000 m size implies is
            // covered by the AbandonedPlatformPreset test at the end of the fixture.
            Assert.That(config.Sector.Platform.Size_m,        Is.EqualTo(1_000f).Within(0.01f));
        }

        // ─────────────── Прыжковые точки — perekrestok.json ───────────────

        [Test]
        public void SectorPerekrestok_JumpPoints_HasExactly3Entries_WithI2GateData_AndMultilocaleSignText()
        {
            // 3 прыжковые точки на границе перекрёстка; у каждой заполнены
            // данные ворот; табличка подписи — ru+zh+en как минимум.
            LocationConfig config = WorldContentTestData.LoadPerekrestok();

            Assert.That(config.Sector!.JumpPoints, Is.Not.Null);
            Assert.That(config.Sector.JumpPoints.Length, Is.EqualTo(3),
                        "Перекрёсток содержит 3 прыжковые точки на границе");

            // The locale and invariant checks run on every gate before the per-id checks, so a
            // broken fourth-locale or state rule on any gate is caught even if its id is not
            // looked up below.
            foreach (JumpPointData jp in config.Sector.JumpPoints)
            {
                Assert.That(jp.SignTextByLocale, Is.Not.Null);
                // At least these three locales must be present; extra locales are allowed.
                Assert.That(jp.SignTextByLocale.ContainsKey("ru"), Is.True,
                            "SignTextByLocale обязан содержать локаль 'ru'");
                Assert.That(jp.SignTextByLocale.ContainsKey("zh"), Is.True,
                            "SignTextByLocale обязан содержать локаль 'zh'");
                Assert.That(jp.SignTextByLocale.ContainsKey("en"), Is.True,
                            "SignTextByLocale обязан содержать локаль 'en'");

                // Инвариант I-2: condition == operational ⟺ isActive.
                Assert.That(jp.Condition == GateCondition.operational, Is.EqualTo(jp.IsActive),
                            $"Инвариант condition⟺isActive нарушен на воротах {jp.JumpPointId}");
            }

            // jp1 — Северный: DestinationSectorId=2, DestinationJumpPointId=1;
            // Rotation=180.0; Caliber=S, Condition=operational, IsActive=true.
            JumpPointData jp1 = Enumerable.Single(config.Sector.JumpPoints,
                                                  j => j.JumpPointId == 1);
            // Enumerable.Single throws if no gate or more than one gate has this id, so a missing
            // or duplicated JumpPointId fails the test here.
            Assert.That(jp1.DestinationSectorIdOrNull,    Is.EqualTo(2));
            Assert.That(jp1.DestinationJumpPointIdOrNull, Is.EqualTo(1));
            // The three gates sit at 180, 300 and 60 degrees, which puts them 120 degrees apart.
            Assert.That(jp1.Rotation_deg,                 Is.EqualTo(180f).Within(0.01f));
            Assert.That(jp1.Caliber,                      Is.EqualTo(GateCaliber.S));
            Assert.That(jp1.Condition,                    Is.EqualTo(GateCondition.operational));
            Assert.That(jp1.IsActive,                     Is.True);
            // Only the "ru" sign text is checked by exact value; the "zh" and "en" texts are
            // checked only for presence.
            Assert.That(jp1.SignTextByLocale["ru"],       Is.EqualTo("→ Северный"));

            // jp2 — Rotation=300.0: DestinationSectorId=3, Caliber=M.
            JumpPointData jp2 = Enumerable.Single(config.Sector.JumpPoints,
                                                  j => j.JumpPointId == 2);
            // The *OrNull names suggest nullable ids; Is.EqualTo(2) fails if the value is null.
            Assert.That(jp2.DestinationSectorIdOrNull,    Is.EqualTo(3));
            // All three gates lead to jump point 1 of their destination sector, and only the
            // destination sector id differs.
            Assert.That(jp2.DestinationJumpPointIdOrNull, Is.EqualTo(1));
            Assert.That(jp2.Rotation_deg,                 Is.EqualTo(300f).Within(0.01f));
            Assert.That(jp2.Caliber,                      Is.EqualTo(GateCaliber.M));
            Assert.That(jp2.Condition,                    Is.EqualTo(GateCondition.operational));
            Assert.That(jp2.IsActive,                     Is.True);
            Assert.That(jp2.SignTextByLocale["ru"],       Is.EqualTo("→ Тянья"));

            // jp3 — Rotation=60.0: DestinationSectorId=4, Caliber=M.
            JumpPointData jp3 = Enumerable.Single(config.Sector.JumpPoints,
                                                  j => j.JumpPointId == 3);
            // This gate is the only one in the file whose Russian sign text is a Latin-script
            // name.
            Assert.That(jp3.DestinationSectorIdOrNull,    Is.EqualTo(4));
            Assert.That(jp3.DestinationJumpPointIdOrNull, Is.EqualTo(1));
            Assert.That(jp3.Rotation_deg,                 Is.EqualTo(60f).Within(0.01f));
            Assert.That(jp3.Caliber,                      Is.EqualTo(GateCaliber.M));
            Assert.That(jp3.Condition,                    Is.EqualTo(GateCondition.operational));
            Assert.That(jp3.IsActive,                     Is.True);
            Assert.That(jp3.SignTextByLocale["ru"],       Is.EqualTo("→ Bridgeport"));
        }

        // ─────────────── Регрессия MVP-0 — БАГ-ТЕСТЫ ───────────────

        [Test]
        public void Mvp0Sandbox_Sector_IsNull_RegressionGuard()
        {
            // MVP-0 sandbox НЕ использует production-sector поле; если кто-то
            // случайно навесит sector= на mvp0-JSON — тест-регрессия ломается.
            LocationConfig config = WorldContentTestData.LoadLocation("mvp0.json");

            // mvp0.json is loaded by file name rather than through the perekrestok helper, which
            // keeps these regression cases apart from the sector file.
            Assert.That(config.Sector, Is.Null,
                        "MVP-0 sandbox не использует sector DTO (баг-сценарий — случайно навесить sector на mvp0)");
        }

        /// <summary>
        /// This test pairs with the one above: mvp0 must have neither a sector DTO nor a radial
        /// wall block.
        /// </summary>
        [Test]
        public void Mvp0Sandbox_RadialSoftWall_IsNull_RegressionGuard()
        {
            // MVP-0 sandbox — квадратный SoftWall (BoundaryMode.SoftWall);
            // регрессия: ошибочно включить круговой Radialный SoftWall.
            LocationConfig config = WorldContentTestData.LoadLocation("mvp0.json");

            // Only the absence of RadialSoftWall is checked here; the BoundaryMode of mvp0 is not
            // asserted.
            Assert.That(config.RadialSoftWall, Is.Null,
                        "MVP-0 sandbox использует квадратный SoftWall, а не круговой Radial");
        }

        // ─────────────── ShipConfig preset'ы — StationGeometry ───────────────

        [Test]
        public void ShipConfig_StationLargePreset_100x100_CollisionRadius_Approx70_7m()
        {
            // StationLargePreset(100, 100) → CollisionRadius = 0.5·√(100²+100²) ≈ 70.7 m
            var preset = ShipConfig.StationLargePreset(100f, 100f);
            Assert.That(preset, Is.Not.Null);
            // The preset is expected to keep the given length and width unchanged.
            Assert.That(preset.Geometry.Length_m, Is.EqualTo(100f).Within(0.01f));
            Assert.That(preset.Geometry.Width_m,  Is.EqualTo(100f).Within(0.01f));
            // The expected value is half the diagonal: √(100² + 100²) = √20000 ≈ 141.42, and half
            // of that is ≈ 70.71. The 0.05 tolerance allows for float rounding in that result.
            Assert.That(preset.Geometry.CollisionRadius_m,
                        Is.EqualTo(70.71f).Within(0.05f));
        }

        /// <summary>
        /// This test follows the same rule at ten times the size, so the expected radius also grows
        /// tenfold.
        /// </summary>
        [Test]
        public void ShipConfig_AbandonedPlatformPreset_1000x1000_CollisionRadius_Approx707m()
        {
            // AbandonedPlatformPreset(1000, 1000) → CollisionRadius ≈ 707.1 m
            var preset = ShipConfig.AbandonedPlatformPreset(1000f, 1000f);
            Assert.That(preset, Is.Not.Null);
            Assert.That(preset.Geometry.Length_m, Is.EqualTo(1000f).Within(0.01f));
            Assert.That(preset.Geometry.Width_m,  Is.EqualTo(1000f).Within(0.01f));
            // The expected value is half the diagonal: √(1000² + 1000²) ≈ 1414.21, and half of
            // that is ≈ 707.11. This is within the 0.5 tolerance of 707.1.
            Assert.That(preset.Geometry.CollisionRadius_m,
                        Is.EqualTo(707.1f).Within(0.5f));
        }
    }
}
