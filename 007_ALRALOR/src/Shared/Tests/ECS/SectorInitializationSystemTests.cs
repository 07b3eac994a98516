/*
 * Tests the one-time sector bootstrap. Each test builds a fresh GameContext, loads a location
 * config from shared test data and passes it to SectorInitializationSystem.Initialize. It then
 * queries the context by component matcher to check which entities were created and which
 * components they carry. Most tests use the Perekrestok location and assert exact counts, ids and
 * field values taken from that data, so editing that data means editing these expectations. The
 * remaining tests cover a config with no sector block, a second call on the same context,
 * dock-parameter validation at boot, and the placement of column obstacles beside each gate,
 * checked against GateGeometry.
 */
using System;
using System.Linq;
using NUnit.Framework;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.ECS.Systems;
using ALRALOR.Shared.Math;
using ALRALOR.Shared.Physics;

namespace ALRALOR.Shared.Tests.ECS
{
    /// <summary>
    /// Тесты <see cref="SectorInitializationSystem.Initialize"/> — one-time инициализация
    /// <see cref="SectorConfigComponent"/>, станций, природной зоны (<see cref="NaturalZoneType"/>, информ.),
    /// заброшенной платформы, прыжковых точек, декораций и парных колонн-гермопатрубков у ворот.
    /// </summary>
    [TestFixture]
    public class SectorInitializationSystemTests
    {
        /// <summary>
        /// Setup assigns this before every test; the null-forgiving initializer only satisfies
        /// nullable analysis, because NUnit runs SetUp before each test body.
        /// </summary>
        private GameContext _context = null!;

        /// <summary>
        /// A new context per test keeps the singleton and count assertions independent; a shared
        /// context would make the second Initialize in any test hit the double-call exception.
        /// </summary>
        [SetUp]
        public void Setup()
        {
            _context = new GameContext();
        }

        [TearDown]
        public void TearDown()
        {
            // Removes the entities Initialize created before the context is dropped; the next
            // Setup builds a fresh context.
            _context.DestroyAllEntities();
        }

        // ============================================================
        // Тест 1 — SectorConfigComponent singleton
        // ============================================================
        [Test]
        public void SectorInit_CreatesSingletonComponent()
        {
            // Every expected value below (id 1, name, 40 km radius, soft radial boundary) must
            // match the Perekrestok data this loads.
            LocationConfig config = WorldContentTestData.LoadPerekrestok();
            SectorInitializationSystem.Initialize(_context, config);

            // Matching on SectorConfig must return exactly one entity, because the sector settings
            // are held as a singleton; a count of 0 or of 2 both fail here.
            GameEntity[] sectorEntities = _context.GetEntities(GameMatcher.SectorConfig);
            Assert.That(sectorEntities.Length, Is.EqualTo(1), "SectorConfig должен быть singleton — exactly 1 entity после Initialize.");

            SectorConfigComponent sc = sectorEntities[0].sectorConfig;
            Assert.That(sc.SectorId, Is.EqualTo(1));
            Assert.That(sc.Name, Is.EqualTo("Crossroads"));
            // Exact float equality works because these are whole numbers that a float stores
            // exactly.
            Assert.That(sc.Radius_m, Is.EqualTo(40_000f));
            Assert.That(sc.BoundaryMode, Is.EqualTo(BoundaryMode.RadialSoft));
            // Only the copying of these boundary numbers from the config is checked; how the
            // boundary later uses them is not exercised here.
            Assert.That(sc.BoundaryActivationDistance_m, Is.EqualTo(4_000f));
            Assert.That(sc.BoundaryMaxReturnAccel_mps2, Is.EqualTo(200f));
            Assert.That(sc.BoundaryCurveExponent, Is.EqualTo(2f));
        }

        // ============================================================
        // Тест 2 — 3 physics-станции
        // ============================================================
        [Test]
        public void SectorInit_CreatesExactly3Stations()
        {
            LocationConfig config = WorldContentTestData.LoadPerekrestok();
            SectorInitializationSystem.Initialize(_context, config);

            // Stations are found by their StationConfig component, whatever other components they
            // carry.
            GameEntity[] stations = _context.GetEntities(GameMatcher.StationConfig);
            Assert.That(stations.Length, Is.EqualTo(3), "Crossroads имеет ровно 3 станции (Аврора, 天工 · TG-808, Profit Share).");

            // Ids are sorted before the comparison, so the check does not depend on the order in
            // which the context returns entities.
            int[] ids = stations.Select(s => s.stationConfig.Id).OrderBy(i => i).ToArray();
            Assert.That(ids, Is.EqualTo(new[] { 1, 2, 3 }));

            // Each station must carry the full physical set (transform, velocity, momentum, mass,
            // ship config, health) plus the Stationary tag, so it is an immovable body rather than
            // a pure data marker.
            foreach (GameEntity s in stations)
            {
                Assert.That(s.hasTransform2D, Is.True, "Station должна иметь Transform2D.");
                Assert.That(s.hasVelocity, Is.True, "Station должна иметь Velocity.");
                // Zero vectors are checked as a magnitude below 1e-6 rather than by equality,
                // which accepts tiny float noise in either component.
                Assert.That(s.velocity.Linear.Magnitude, Is.LessThan(1e-6f), "Station velocity = (0,0).");
                Assert.That(s.hasMomentum, Is.True, "Station должна иметь Momentum.");
                Assert.That(s.momentum.Linear.Magnitude, Is.LessThan(1e-6f), "Station momentum = (0,0).");
                Assert.That(s.hasMass, Is.True, "Station должна иметь Mass.");
                // The same exact 1e15 kg figure is expected for stations, the platform,
                // decorations and gate columns alike.
                Assert.That(s.mass.Mass_kg, Is.EqualTo(1e15f), "Station mass = 10^15 kg (infinite mass).");
                Assert.That(s.hasShipConfig, Is.True, "Station должна иметь ShipConfig.");
                Assert.That(s.shipConfig.Config.Classification.Type, Is.EqualTo("station"));
                Assert.That(s.hasHealth, Is.True, "Station должна иметь Health.");
                // Current and Max HP are both 1,000,000, so a station starts at full health.
                Assert.That(s.health.Current_HP, Is.EqualTo(1_000_000f));
                Assert.That(s.health.Max_HP, Is.EqualTo(1_000_000f));
                Assert.That(s.hasStationary, Is.True, "Station должна иметь StationaryEntity tag.");
            }
        }

        // ============================================================
        // Тест 3 — 1 природная зона (informational)
        // ============================================================
        [Test]
        public void SectorInit_CreatesExactly1Zone()
        {
            LocationConfig config = WorldContentTestData.LoadPerekrestok();
            SectorInitializationSystem.Initialize(_context, config);

            // The zone is selected only by its NaturalZone component.
            GameEntity[] zones = _context.GetEntities(GameMatcher.NaturalZone);
            Assert.That(zones.Length, Is.EqualTo(1), "Перекрёсток имеет ровно 1 природную зону.");

            // Sorting the zone types keeps the array comparison order-free; this matters once the
            // data holds more than one zone.
            NaturalZoneType[] types = zones.Select(z => z.naturalZone.ZoneType)
                .OrderBy(t => t).ToArray();
            Assert.That(types, Is.EqualTo(new[] { NaturalZoneType.AsteroidField }));

            // Зона — чистые данные (информ. маркер на клиенте): без Transform2D/Mass/Stationary
            // = без AOI-вклада и без collision.
            foreach (GameEntity z in zones)
            {
                // Without Transform2D, Mass or Stationary, a zone stays out of any matcher that
                // requires one of these components.
                Assert.That(z.hasTransform2D, Is.False, "Zone не имеет Transform2D (только metadata, AOI на клиенте).");
                Assert.That(z.hasMass, Is.False, "Zone не имеет Mass.");
                Assert.That(z.hasStationary, Is.False, "Zone не имеет StationaryEntity (нет collision).");
            }
        }

        // ============================================================
        // Тест 4 — 1 заброшенная платформа
        // ============================================================
        [Test]
        public void SectorInit_CreatesExactly1Platform()
        {
            LocationConfig config = WorldContentTestData.LoadPerekrestok();
            SectorInitializationSystem.Initialize(_context, config);

            GameEntity[] platforms = _context.GetEntities(GameMatcher.AbandonedPlatform);
            Assert.That(platforms.Length, Is.EqualTo(1), "Перекрёсток имеет ровно 1 заброшенную платформу.");

            // Indexing [0] relies on the count assertion above, which stops the test before an
            // empty array could be read.
            GameEntity p = platforms[0];
            Assert.That(p.hasTransform2D, Is.True);
            Assert.That(p.hasVelocity, Is.True);
            Assert.That(p.velocity.Linear.Magnitude, Is.LessThan(1e-6f));
            Assert.That(p.hasMomentum, Is.True);
            Assert.That(p.hasMass, Is.True);
            Assert.That(p.mass.Mass_kg, Is.EqualTo(1e15f), "Platform mass = 10^15 kg.");
            Assert.That(p.hasShipConfig, Is.True);
            // The classification type separates this entity from stations ("station"), decorations
            // ("decoration") and gate columns ("gate_column"), which share the ShipConfig
            // component.
            Assert.That(p.shipConfig.Config.Classification.Type, Is.EqualTo("platform"));
            Assert.That(p.hasHealth, Is.True, "Platform должна иметь финитный Health (GodMode-protected).");
            // Unlike the stations, the platform's health has no exact value pinned here; it only
            // has to be positive.
            Assert.That(p.health.Current_HP, Is.GreaterThan(0f));
            Assert.That(p.hasStationary, Is.True);

            // Позиция платформы в координатах сектора.
            Assert.That(p.abandonedPlatform.Position.X, Is.EqualTo(+6_447.214f).Within(1e-2f));
            // Both coordinates are read from the AbandonedPlatform component rather than from
            // Transform2D; the 0.01 m tolerance absorbs float rounding of the three-decimal
            // expected values.
            Assert.That(p.abandonedPlatform.Position.Y, Is.EqualTo(+9_894.427f).Within(1e-2f));
        }

        // ============================================================
        // Тест 5 — 3 прыжковые точки (IsActive, направления, калибр, состояние)
        // ============================================================
        [Test]
        public void SectorInit_CreatesExactly3JumpPoints()
        {
            LocationConfig config = WorldContentTestData.LoadPerekrestok();
            SectorInitializationSystem.Initialize(_context, config);

            GameEntity[] jps = _context.GetEntities(GameMatcher.JumpPoint);
            Assert.That(jps.Length, Is.EqualTo(3), "Перекрёсток имеет ровно 3 прыжковые точки.");

            // As with the stations, ids are sorted so the comparison ignores entity order.
            int[] ids = jps.Select(j => j.jumpPoint.JumpPointId).OrderBy(i => i).ToArray();
            Assert.That(ids, Is.EqualTo(new[] { 1, 2, 3 }));

            // Прыжковые точки — чистые данные маяка без физ-тела.
            foreach (GameEntity jp in jps)
            {
                // Jump points are markers without a physical body; the solid parts of each gate
                // are the separate column entities checked in the last two tests.
                Assert.That(jp.hasTransform2D, Is.False, "JumpPoint без physics shape (только метка).");
                Assert.That(jp.hasMass, Is.False);
                Assert.That(jp.hasStationary, Is.False);
            }

            // Single throws if an id is missing or repeated, so each lookup also fails loudly on
            // bad data instead of picking an arbitrary entity.
            JumpPointComponent jp1 = jps.Single(j => j.jumpPoint.JumpPointId == 1).jumpPoint;
            Assert.That(jp1.IsActive, Is.True, "Ворота №1 (→ Северный) проходимы.");
            // All three gates have a destination: sectors 2, 3 and 4 respectively, each time
            // arriving at jump point 1 there.
            Assert.That(jp1.DestinationSectorIdOrNull, Is.EqualTo(2));
            Assert.That(jp1.DestinationJumpPointIdOrNull, Is.EqualTo(1));
            // The three rotations, 180, 300 and 60 degrees, are spaced evenly 120 degrees apart.
            Assert.That(jp1.Rotation_deg, Is.EqualTo(180f).Within(1e-2f));
            // Gate 1 is caliber S and the other two are M; gate 1's caliber feeds GateGeometry in
            // the column-placement test below.
            Assert.That(jp1.Caliber, Is.EqualTo(GateCaliber.S));
            Assert.That(jp1.Condition, Is.EqualTo(GateCondition.operational));

            JumpPointComponent jp2 = jps.Single(j => j.jumpPoint.JumpPointId == 2).jumpPoint;
            Assert.That(jp2.IsActive, Is.True, "Ворота №2 (→ Тянья) проходимы.");
            Assert.That(jp2.DestinationSectorIdOrNull, Is.EqualTo(3));
            Assert.That(jp2.DestinationJumpPointIdOrNull, Is.EqualTo(1));
            Assert.That(jp2.Rotation_deg, Is.EqualTo(300f).Within(1e-2f));
            Assert.That(jp2.Caliber, Is.EqualTo(GateCaliber.M));
            Assert.That(jp2.Condition, Is.EqualTo(GateCondition.operational));

            JumpPointComponent jp3 = jps.Single(j => j.jumpPoint.JumpPointId == 3).jumpPoint;
            Assert.That(jp3.IsActive, Is.True, "Ворота №3 (→ Bridgeport) проходимы.");
            Assert.That(jp3.DestinationSectorIdOrNull, Is.EqualTo(4));
            Assert.That(jp3.DestinationJumpPointIdOrNull, Is.EqualTo(1));
            Assert.That(jp3.Rotation_deg, Is.EqualTo(60f).Within(1e-2f));
            Assert.That(jp3.Caliber, Is.EqualTo(GateCaliber.M));
            Assert.That(jp3.Condition, Is.EqualTo(GateCondition.operational));
        }

        // ============================================================
        // Тест 6 — 2 декорации-грузовика Decoration
        // ============================================================
        [Test]
        public void SectorInit_CreatesExactly2Decorations()
        {
            LocationConfig config = WorldContentTestData.LoadPerekrestok();
            SectorInitializationSystem.Initialize(_context, config);

            GameEntity[] decorations = _context.GetEntities(GameMatcher.Decoration);
            Assert.That(decorations.Length, Is.EqualTo(2), "Перекрёсток имеет ровно 2 декорации-грузовика.");
            // Decoration ids are sorted for an order-free comparison.
            Assert.That(decorations.Select(d => d.decoration.Id).OrderBy(i => i).ToArray(), Is.EqualTo(new[] { 1, 2 }));

            foreach (GameEntity d in decorations)
            {
                Assert.That(d.hasTransform2D, Is.True);
                Assert.That(d.hasVelocity, Is.True);
                Assert.That(d.velocity.Linear.Magnitude, Is.LessThan(1e-6f), "Decoration velocity = (0,0).");
                Assert.That(d.hasMomentum, Is.True);
                Assert.That(d.hasMass, Is.True);
                Assert.That(d.mass.Mass_kg, Is.EqualTo(1e15f), "Decoration mass = 10^15 kg (infinite).");
                Assert.That(d.hasShipConfig, Is.True);
                // Both trucks share the same ship preset id and visual profile, so only their
                // positions tell them apart.
                Assert.That(d.shipConfig.Config.Classification.Type, Is.EqualTo("decoration"));
                Assert.That(d.shipConfig.Config.Meta.Id, Is.EqualTo("cargo_transport_preset"));
                Assert.That(d.hasHealth, Is.True, "Decoration должна иметь финитный Health (GodMode-protected).");
                Assert.That(d.health.Current_HP, Is.GreaterThan(0f));
                Assert.That(d.hasStationary, Is.True, "Decoration должна иметь StationaryEntity tag (исключение из dynamic snapshot).");
                Assert.That(d.decoration.VisualProfile, Is.EqualTo("cargo_massive_transport"));
            }

            // Keying positions by decoration id lets each truck be checked individually;
            // ToDictionary would throw on a duplicate id, which the sorted-id check above already
            // excludes.
            var byId = decorations.ToDictionary(d => d.decoration.Id, d => d.decoration.Position);
            // Near 8,000 the float spacing is about 0.0005 m, so a 0.001 m tolerance is enough.
            Assert.That(byId[1].X, Is.EqualTo(+8_000f).Within(1e-3f));
            Assert.That(byId[1].Y, Is.EqualTo(+4_000f).Within(1e-3f));
            // Near 27,463 the float spacing is about 0.002 m (2^-9), so this coordinate needs the
            // wider 0.01 m tolerance.
            Assert.That(byId[2].X, Is.EqualTo(+27_463f).Within(1e-2f));
            Assert.That(byId[2].Y, Is.EqualTo(+1_788f).Within(1e-2f));
        }

        // ============================================================
        // Тест 7 — Mvp0Sandbox skip (sandbox без sector-блока)
        // ============================================================
        [Test]
        public void SectorInit_SkipsForMvp0Sandbox()
        {
            // Загрузка Mvp0Sandbox-конфига.
            LocationConfig config = WorldContentTestData.LoadLocation("mvp0.json");
            // If the sandbox data ever gained a sector block, the zero-count assertions below
            // would prove nothing, so the test fails here first.
            Assert.That(config.Sector, Is.Null, "Pre-condition: Mvp0Sandbox.Sector должен быть null.");

            // No-op: конфиг без sector-блока — ни станция, ни зона, ни платформа, ни портал, ни декорация не созданы.
            SectorInitializationSystem.Initialize(_context, config);

            // Every entity kind must be zero, so Initialize must create nothing at all when Sector
            // is null, not a partial set.
            Assert.That(_context.GetEntities(GameMatcher.SectorConfig).Length, Is.EqualTo(0));
            Assert.That(_context.GetEntities(GameMatcher.StationConfig).Length, Is.EqualTo(0));
            Assert.That(_context.GetEntities(GameMatcher.NaturalZone).Length, Is.EqualTo(0));
            Assert.That(_context.GetEntities(GameMatcher.AbandonedPlatform).Length, Is.EqualTo(0));
            Assert.That(_context.GetEntities(GameMatcher.JumpPoint).Length, Is.EqualTo(0));
            Assert.That(_context.GetEntities(GameMatcher.Decoration).Length, Is.EqualTo(0));
        }

        // ============================================================
        // Тест 8 — Идемпотентность (двойной Initialize бросает exception)
        // ============================================================
        [Test]
        public void SectorInit_Idempotent_ThrowsOnDoubleCall()
        {
            LocationConfig config = WorldContentTestData.LoadPerekrestok();
            // The first call succeeds and leaves the SectorConfig singleton in place; the second
            // call on the same context must throw InvalidOperationException rather than add a
            // second sector.
            SectorInitializationSystem.Initialize(_context, config);

            // Повторная инициализация на той же GameContext должна бросить — "SectorConfig entity
            // already exists" (sector-tech §7.1).
            Assert.Throws<InvalidOperationException>(
                () => SectorInitializationSystem.Initialize(_context, config),
                "Повторный вызов Initialize должен бросать InvalidOperationException (sector-tech §7.1).");
        }

        // ============================================================
        // Тест 9 — валидация dock-параметров на boot
        // ============================================================
        [Test]
        public void SectorInit_DockableStationWithZeroDockingDuration_Throws()
        {
            LocationConfig config = WorldContentTestData.LoadPerekrestok();
            // Only the first station's docking duration is zeroed; its dock radius stays as
            // loaded, so docking is still reachable and boot validation must reject the config.
            config.Sector!.Stations[0].DockingDuration_s = 0f;

            // The expected exception type here is ArgumentException, unlike the
            // InvalidOperationException of the double-call test.
            Assert.Throws<ArgumentException>(
                () => SectorInitializationSystem.Initialize(_context, config),
                "Нулевая DockingDuration_s при достижимом докинге — ArgumentException на boot.");
        }

        /// <summary>
        /// Counterpart of the previous test: with a zero dock radius the station has no dock zone,
        /// and its other zero dock parameters must then pass without validation.
        /// </summary>
        [Test]
        public void SectorInit_PlaceholderStationWithZeroDockRadius_DoesNotThrow()
        {
            LocationConfig config = WorldContentTestData.LoadPerekrestok();
            StationConfigData station = config.Sector!.Stations[0];
            station.DockRadius_m = 0f;
            station.DockingDuration_s = 0f;
            station.UndockingDuration_s = 0f;
            station.UndockExitDistance_m = 0f;
            // All five dock values are zeroed together, which shows that a zero radius exempts the
            // station even when every other dock parameter is invalid on its own.
            station.UndockExitSpeed_mps = 0f;

            Assert.DoesNotThrow(
                () => SectorInitializationSystem.Initialize(_context, config),
                "Placeholder-станция без dock-зоны не валидируется (докинг недостижим).");
        }

        // ============================================================
        // Тест 10 — гермопатрубки: две колонны-препятствия на ворота, Stationary
        // ============================================================

        /// <summary>Сущности колонн-препятствий (ShipConfig type == <c>gate_column</c>).</summary>
        private GameEntity[] GateColumns()
            => _context.GetEntities(GameMatcher.ShipConfig).Where(e => e.shipConfig.Config.Classification.Type == "gate_column").ToArray();

        /// <summary>
        /// Each gate must get two separate column entities, found by ShipConfig type "gate_column"
        /// through the GateColumns helper; three gates give six, one body per column rather than a
        /// single enclosing shape.
        /// </summary>
        [Test]
        public void SectorInit_CreatesTwoColumnsPerGate_ShipDerivedStationary()
        {
            LocationConfig config = WorldContentTestData.LoadPerekrestok();

            SectorInitializationSystem.Initialize(_context, config);

            GameEntity[] columns = GateColumns();
            Assert.That(columns.Length, Is.EqualTo(6), "3 ворот Перекрёстка × 2 колонны (per-column, не огибающая).");
            foreach (GameEntity c in columns)
            {
                // Columns get the same immovable-body component set as stations and decorations.
                Assert.That(c.hasTransform2D, Is.True);
                Assert.That(c.hasVelocity, Is.True);
                Assert.That(c.hasMomentum, Is.True);
                Assert.That(c.hasMass, Is.True);
                Assert.That(c.mass.Mass_kg, Is.EqualTo(1e15f), "infinite-mass препятствие (ADR-0028)");
                Assert.That(c.hasHealth, Is.True, "финитный Health (GodMode-protected)");
                Assert.That(c.hasStationary, Is.True, "Stationary: вне dynamic snapshot и PhysicsSystem");
                // The columns must be entities separate from the gate's JumpPoint marker.
                Assert.That(c.hasJumpPoint, Is.False, "колонна — препятствие, не маяк");
            }
        }

        /// <summary>
        /// Gate 1's columns are compared with positions computed by GateGeometry from the same gate
        /// data, so this test follows changes to the geometry formulas instead of pinning
        /// coordinates.
        /// </summary>
        [Test]
        public void SectorInit_GateColumns_FlankGapSymmetrically()
        {
            LocationConfig config = WorldContentTestData.LoadPerekrestok();
            SectorInitializationSystem.Initialize(_context, config);

            // У ворот №1 ждём ровно две колонны по обе стороны оси.
            JumpPointData gate = config.Sector!.JumpPoints![0]; // ворота №1, калибр S
            // Side values -1 and +1 select the two columns on opposite sides of the gate axis,
            // computed from the gate's position, rotation and caliber.
            Vector2 left = GateGeometry.ColumnCenter(gate.Position, gate.Rotation_deg, gate.Caliber, -1);
            Vector2 right = GateGeometry.ColumnCenter(gate.Position, gate.Rotation_deg, gate.Caliber, +1);
            // Columns within 1,000 m of gate 1 are taken as its pair; this relies on every other
            // gate's columns lying farther away than that.
            Vector2[] near = GateColumns().Where(c => (c.transform2D.Position - gate.Position).Magnitude < 1_000f)
                .Select(c => c.transform2D.Position).OrderBy(p => p.X).ToArray();
            // A count other than two means either a missing column or a column from another gate
            // falling inside the 1,000 m radius.
            Assert.That(near.Length, Is.EqualTo(2), "у ворот №1 ровно две колонны");
            // Колонны смещены поперёк оси ворот; между ними — зазор калибра (GapWidth_m(Caliber)).
            Vector2[] expected = new[] { left, right }.OrderBy(p => p.X).ToArray();
            for (int i = 0; i < 2; i++)
            {
                // Each sorted actual position is compared with the sorted expected one at the same
                // index, within 0.01 m per coordinate.
                Assert.That(near[i].X, Is.EqualTo(expected[i].X).Within(1e-2f));
                Assert.That(near[i].Y, Is.EqualTo(expected[i].Y).Within(1e-2f));
            }
            // Centre-to-centre distance minus two collision radii is the free gap between the
            // column surfaces, and it must equal GapWidth_m for the caliber; for instance, centres
            // 100 m apart with 20 m radii leave a 60 m gap.
            Assert.That((near[1] - near[0]).Magnitude - (2f * GateGeometry.ColumnCollisionRadius_m(gate.Caliber)),
                Is.EqualTo(GateGeometry.GapWidth_m(gate.Caliber)).Within(1e-2f));
        }
    }
}
